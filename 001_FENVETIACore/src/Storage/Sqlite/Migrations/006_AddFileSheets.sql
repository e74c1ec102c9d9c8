-- 006: file collection sheets
CREATE TABLE IF NOT EXISTS FileSheets (
    Id         INTEGER PRIMARY KEY AUTOINCREMENT,
    Page       INTEGER NOT NULL,
    Slot       INTEGER NOT NULL,
    FilesJson  TEXT    NOT NULL,
    SavedAtUtc TEXT    NOT NULL DEFAULT (datetime('now'))
);
