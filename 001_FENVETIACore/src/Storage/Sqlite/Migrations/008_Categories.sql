-- 008: Categories vocabulary (labels -> category key, synonyms in-DB).
-- Keeps the existing Clips.Category TEXT column untouched.
    CREATE TABLE IF NOT EXISTS Categories (
        Id               INTEGER PRIMARY KEY AUTOINCREMENT,
        CategoryKey      TEXT    NOT NULL,
        Label            TEXT    NOT NULL,
        LabelNorm        TEXT    NOT NULL,
        Source           TEXT    NOT NULL DEFAULT 'core',
        Synonyms         TEXT    NOT NULL DEFAULT '[]',
        IsActive         INTEGER NOT NULL DEFAULT 1,
        SortOrder        INTEGER NOT NULL DEFAULT 0,
        CreatedAtUtc     TEXT    NOT NULL DEFAULT (datetime('now')),
        OriginInstanceId TEXT    NOT NULL DEFAULT '',
        VocabVersion     TEXT    NOT NULL DEFAULT '1',
        LastModifiedUtc  TEXT    NOT NULL DEFAULT (datetime('now'))
    );

    CREATE UNIQUE INDEX IF NOT EXISTS ux_categories_labelnorm ON Categories(LabelNorm);
    CREATE INDEX        IF NOT EXISTS idx_categories_key       ON Categories(CategoryKey);
    CREATE INDEX        IF NOT EXISTS idx_categories_active    ON Categories(IsActive);

    -- Canonical core vocabulary (idempotent; SortOrder leaves gaps for future inserts)
    INSERT OR IGNORE INTO Categories (CategoryKey, Label, LabelNorm, Source, SortOrder) VALUES
        ('admin',           'Admin',           'admin',           'core',  10),
        ('background',      'Background',      'background',      'core',  20),
        ('benchmarks',      'Benchmarks',      'benchmarks',      'core',  30),
        ('business',        'Business',        'business',        'core',  40),
        ('communication',   'Communication',   'communication',   'core',  50),
        ('creative',        'Creative',        'creative',        'core',  60),
        ('datasets',        'Datasets',        'datasets',        'core',  70),
        ('design',          'Design',          'design',          'core',  80),
        ('development',     'Development',     'development',     'core',  90),
        ('documentation',   'Documentation',   'documentation',   'core', 100),
        ('education',       'Education',       'education',       'core', 110),
        ('entertainment',   'Entertainment',   'entertainment',   'core', 120),
        ('finance',         'Finance',         'finance',         'core', 130),
        ('health',          'Health',          'health',          'core', 140),
        ('legal',           'Legal',           'legal',           'core', 150),
        ('media',           'Media',           'media',           'core', 160),
        ('meetings',        'Meetings',        'meetings',        'core', 170),
        ('methods',         'Methods',         'methods',         'core', 180),
        ('music',           'Music',           'music',           'core', 190),
        ('news',            'News',            'news',            'core', 200),
        ('personal',        'Personal',        'personal',        'core', 210),
        ('photos',          'Photos',          'photos',          'core', 220),
        ('productivity',    'Productivity',    'productivity',    'core', 230),
        ('reference',       'Reference',       'reference',       'core', 240),
        ('research',        'Research',        'research',        'core', 250),
        ('science',         'Science',         'science',         'core', 260),
        ('shopping',        'Shopping',        'shopping',        'core', 270),
        ('social',          'Social',          'social',          'core', 280),
        ('software',        'Software',        'software',        'core', 290),
        ('standards',       'Standards',       'standards',       'core', 300),
        ('support',         'Support',         'support',         'core', 310),
        ('technology',      'Technology',      'technology',      'core', 320),
        ('testing',         'Testing',         'testing',         'core', 330),
        ('training',        'Training',        'training',        'core', 340),
        ('travel',          'Travel',          'travel',          'core', 350),
        ('troubleshooting', 'Troubleshooting', 'troubleshooting', 'core', 360),
        ('utilities',       'Utilities',       'utilities',       'core', 370),
        ('vendors',         'Vendors',         'vendors',         'core', 380),
        ('video',           'Video',           'video',           'core', 390),
        ('work',            'Work',            'work',            'core', 400);

    -- Starter synonym map (guarded so it seeds ONCE and never clobbers user edits).
    -- Each canonical row owns the aliases that should resolve to it.
    UPDATE Categories SET Synonyms='["amusement","fun"]'                 WHERE LabelNorm='entertainment' AND Synonyms='[]';
    UPDATE Categories SET Synonyms='["movies","movie","film","films"]' WHERE LabelNorm='video'         AND Synonyms='[]';
    UPDATE Categories SET Synonyms='["songs","song","audio"]'           WHERE LabelNorm='music'         AND Synonyms='[]';
    UPDATE Categories SET Synonyms='["docs","doc"]'                       WHERE LabelNorm='documentation' AND Synonyms='[]';
    UPDATE Categories SET Synonyms='["dev","coding","programming"]'      WHERE LabelNorm='development'   AND Synonyms='[]';
    UPDATE Categories SET Synonyms='["pics","pictures","images","image"]' WHERE LabelNorm='photos'    AND Synonyms='[]';
    UPDATE Categories SET Synonyms='["fitness","medical"]'                WHERE LabelNorm='health'        AND Synonyms='[]';
    UPDATE Categories SET Synonyms='["money","banking"]'                  WHERE LabelNorm='finance'       AND Synonyms='[]';
    UPDATE Categories SET Synonyms='["shop","store"]'                     WHERE LabelNorm='shopping'      AND Synonyms='[]';
    UPDATE Categories SET Synonyms='["tech"]'                               WHERE LabelNorm='technology'    AND Synonyms='[]';
    UPDATE Categories SET Synonyms='["ref"]'                                WHERE LabelNorm='reference'     AND Synonyms='[]';
    UPDATE Categories SET Synonyms='["meeting"]'                            WHERE LabelNorm='meetings'      AND Synonyms='[]';
    UPDATE Categories SET Synonyms='["vendor","supplier","suppliers"]'   WHERE LabelNorm='vendors'       AND Synonyms='[]';
    UPDATE Categories SET Synonyms='["test","tests"]'                     WHERE LabelNorm='testing'       AND Synonyms='[]';
    UPDATE Categories SET Synonyms='["edu","learning"]'                   WHERE LabelNorm='education'     AND Synonyms='[]';

    -- Seed any distinct historical free-text Clips.Category value not already covered.
    INSERT OR IGNORE INTO Categories (CategoryKey, Label, LabelNorm, Source, SortOrder)
    SELECT DISTINCT
        lower(replace(replace(trim(Category), ' ', '-'), '/', '-')),
        trim(Category),
        lower(trim(Category)),
        'local',
        1000
    FROM Clips
    WHERE trim(Category) <> ''
      AND lower(trim(Category)) NOT IN (SELECT LabelNorm FROM Categories);
