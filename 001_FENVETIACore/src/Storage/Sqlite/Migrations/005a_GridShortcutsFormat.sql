-- 005a: one shortcut per format in a page slot. The table is rebuilt with Format in the primary
-- key, each row taking the format of its clip ('TXT' when the clip is gone). The copy does not
-- read an old Format column, so it runs on tables with or without one.
CREATE TABLE GridShortcuts_New (
    Page     INTEGER NOT NULL,
    Slot     INTEGER NOT NULL,
    Format   TEXT    NOT NULL,
    ClipId   INTEGER NOT NULL,
    SavedAt  TEXT    NOT NULL DEFAULT (datetime('now')),
    PRIMARY KEY (Page, Slot, Format),
    FOREIGN KEY (ClipId) REFERENCES Clips(Id) ON DELETE CASCADE
);

INSERT OR IGNORE INTO GridShortcuts_New (Page, Slot, Format, ClipId, SavedAt)
SELECT Page, Slot, COALESCE((SELECT Format FROM Clips WHERE Id = GridShortcuts.ClipId), 'TXT'), ClipId, SavedAt
  FROM GridShortcuts;

DROP TABLE GridShortcuts;
ALTER TABLE GridShortcuts_New RENAME TO GridShortcuts;

CREATE INDEX IF NOT EXISTS idx_gridshortcuts_clipid
    ON GridShortcuts(ClipId);
