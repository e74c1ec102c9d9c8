-- 007: Clips.LastModifiedUtc, filled from CreatedAt for existing rows.
ALTER TABLE Clips ADD COLUMN LastModifiedUtc TEXT;
UPDATE Clips SET LastModifiedUtc = CreatedAt WHERE LastModifiedUtc IS NULL;
CREATE INDEX IF NOT EXISTS idx_clips_lastmodified
    ON Clips(LastModifiedUtc);
