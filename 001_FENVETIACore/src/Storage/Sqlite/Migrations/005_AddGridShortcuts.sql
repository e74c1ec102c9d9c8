-- 005: grid shortcuts (page, slot, format) -> clip
CREATE TABLE IF NOT EXISTS GridShortcuts (
    Page     INTEGER NOT NULL,
    Slot     INTEGER NOT NULL,
    Format   TEXT    NOT NULL DEFAULT 'TXT',
    ClipId   INTEGER NOT NULL,
    SavedAt  TEXT    NOT NULL DEFAULT (datetime('now')),
    PRIMARY KEY (Page, Slot, Format),
    FOREIGN KEY (ClipId) REFERENCES Clips(Id) ON DELETE CASCADE
);

CREATE INDEX IF NOT EXISTS idx_gridshortcuts_clipid
    ON GridShortcuts(ClipId);
