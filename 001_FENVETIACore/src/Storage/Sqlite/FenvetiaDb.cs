/*
 * Opens or creates fenvetia.db in the DataRoot.Path directory, brings its schema up to date, and
 * offers a few row-level helpers for the Clips table. The constructor does everything in a fixed
 * order: it turns on WAL journaling, creates the base Clips table and its indexes, runs
 * DatabaseMigrationRunner, and then always runs EnsureModernSchemaFallback.
 * EnsureModernSchemaFallback adds what is missing and records version rows in schema_migrations.
 * Dispose checkpoints the write-ahead log before it closes the connection. UpsertClipByPath tries
 * UpdateClipByPath first and inserts a URL row only when no row matched. ClipRecord is a plain
 * data shape for a Clips row, with page-capacity helpers.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using System.Linq;
using FENVETIA.Core.Models;
using FENVETIA.Core.Config;
using FENVETIA.Core.Utils;

namespace FENVETIA.Core.Storage.Sqlite
{
    /// <summary>
    /// Owns a single SqliteConnection for its whole lifetime. Each instance runs the full schema
    /// check in its constructor, so creating one has a cost and may write to the file.
    /// </summary>
    public sealed class FenvetiaDb : IDisposable
    {
        /// <summary>
        /// Shared by every instance, so two FenvetiaDb objects built on different threads never run
        /// ALTER or table-rebuild steps against the file at the same time.
        /// </summary>
        private static readonly object SchemaInitLock = new object();
        /// <summary>
        /// Set on the first Dispose call so that later calls return at once and never checkpoint a
        /// closed connection.
        /// </summary>
        private bool _disposed;
        /// <summary>
        /// Exposed so other storage code can run its own commands. The object owns the connection,
        /// and Dispose closes it.
        /// </summary>
        public SqliteConnection Connection { get; }

        /// <summary>
        /// Any exception from the schema steps leaves the constructor, so a caller never receives
        /// an instance whose schema did not finish updating.
        /// </summary>
        public FenvetiaDb()
        {
            // The directory is created before the file is opened, because SQLite can create a
            // missing file but not its missing parent folders.
            string dataDir = DataRoot.Path;
            Directory.CreateDirectory(dataDir);
            // The name is fixed, so every instance in the process points at the same database
            // file.
            string dbPath = Path.Combine(dataDir, "fenvetia.db");
            
            // Check if database file exists before opening connection
            bool dbFileExists = File.Exists(dbPath);

            // ReadWriteCreate creates fenvetia.db when it is missing. Cache=Shared lets connections in
            // this process that open the same file share one page cache.
            Connection = new SqliteConnection("Data Source=" + dbPath + ";Mode=ReadWriteCreate;Cache=Shared");
            Db.OpenKeyed(Connection);

            // dbFileExists is read before the connection opens because ReadWriteCreate would
            // create the file. Checking afterwards would always report true.
            Logger.Log($"FenvetiaDb: Connection opened to {dbPath}, Exists={dbFileExists}");

            // The lock is static, so schema creation and migration run one at a time across every
            // FenvetiaDb in the process. It does not coordinate with other processes opening the same
            // file.
            lock (SchemaInitLock)
            {
                // Set journal mode first (must be done outside transaction)
                using (SqliteCommand cmd = Connection.CreateCommand())
                {
                    // WAL lets readers keep going while a write is in progress. The database then
                    // keeps a separate write-ahead log file, which Dispose copies back into
                    // fenvetia.db.
                    cmd.CommandText = "PRAGMA journal_mode=WAL;";
                    // WAL mode is stored in the database file itself, so running this on every
                    // open does nothing after the first time.
                    cmd.ExecuteNonQuery();
                }

                // Create base tables and their indexes
                using (SqliteCommand cmd = Connection.CreateCommand())
                {
                    // On a new file this creates Clips with every column that the later ALTER
                    // steps look for, so those steps find the columns present and do nothing.
                    // CREATE TABLE IF NOT EXISTS never changes an existing Clips table, so older
                    // files rely on the steps below for new columns, and the indexes on those
                    // columns are made there, once the columns exist.
                    cmd.CommandText = @"
    CREATE TABLE IF NOT EXISTS Clips (
        Id              INTEGER PRIMARY KEY AUTOINCREMENT,
        Session         TEXT    NOT NULL,
        Category        TEXT    NOT NULL,
        Title           TEXT    NOT NULL,
        Summary         TEXT    NOT NULL,
        TagsJson        TEXT    DEFAULT '{}',
        Importance      TEXT    NOT NULL,
        Format          TEXT    NOT NULL,
        Ext             TEXT    NOT NULL,
        Path            TEXT    NOT NULL,
        Hash            BLOB    NOT NULL,
        CreatedAt       TEXT    NOT NULL,
        FullPath        TEXT,
        LastModifiedUtc TEXT,
        PageNumber      INTEGER DEFAULT 1,
        ItemCount       INTEGER DEFAULT 0,
        IsPageComplete  INTEGER DEFAULT 0,
        MaxItems        INTEGER DEFAULT 12
    );

        CREATE INDEX IF NOT EXISTS idx_clips_format_created
        ON Clips (Format, CreatedAt DESC);

    CREATE INDEX IF NOT EXISTS idx_clips_session
        ON Clips (Session);

    CREATE INDEX IF NOT EXISTS idx_clips_importance
        ON Clips (Importance);
    
    CREATE INDEX IF NOT EXISTS idx_clips_tagsjson
        ON Clips (TagsJson);
    
    CREATE INDEX IF NOT EXISTS idx_clips_session_pattern
        ON Clips(Format, Session);
";
                    // Index creation uses IF NOT EXISTS, so reopening an existing file neither
                    // fails nor rebuilds these indexes.
                    cmd.ExecuteNonQuery();
                    Logger.Log("FenvetiaDb: Base tables created/verified");


                }

                // Run migrations with error handling
                // Try modern migration system first, fallback to legacy if it fails
                try
                {
                    // The runner receives the already-open connection and uses it inside the
                    // schema lock.
                    var migrationRunner = new DatabaseMigrationRunner(Connection);
                    // The async migration is blocked on synchronously because a constructor cannot
                    // await.
                    var result = migrationRunner.RunPendingAsync().GetAwaiter().GetResult();

                    // This exception is thrown inside the same try block, so a failed result is
                    // caught by the catch below. It leads to the legacy column steps rather than
                    // out of the constructor.
                    if (!result.Success)
                    {
                        Logger.Log($"FenvetiaDb: Migration failed - {result.Error}");
                        throw new InvalidOperationException($"Database migration failed: {result.Error}");
                    }

                    // AppliedCount is used only for the log message. Zero is a normal result on a
                    // database that is already up to date.
                    if (result.AppliedCount > 0)
                    {
                        Logger.Log($"FenvetiaDb: Applied {result.AppliedCount} database migrations");
                    }
                    else
                    {
                        Logger.Log("FenvetiaDb: No pending migrations");
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log($"FenvetiaDb: Migration error - {ex.Message}");
                    Logger.Log("FenvetiaDb: Falling back to legacy migration approach");

                    // Legacy fallback - basic schema completion without migration tracking
                    if (!ColumnExists("Clips", "Hash"))
                    {
                        // The legacy path runs only after the runner failed. It checks each column
                        // so that it adds only what is missing.
                        using (SqliteCommand cmd = Connection.CreateCommand())
                        {
                            // The new column is filled with an empty blob rather than left NULL,
                            // which keeps Hash non-null for the rows that existed before.
                            cmd.CommandText = @"
            ALTER TABLE Clips ADD COLUMN Hash BLOB;
            UPDATE Clips SET Hash = X'' WHERE Hash IS NULL;
        ";
                            // Both statements run in one command. SQLite executes them in order,
                            // so the UPDATE sees the column the ALTER just added.
                            cmd.ExecuteNonQuery();
                        }
                    }

                    // FullPath is seeded from Path for existing rows, so lookups by FullPath (as
                    // in UpdateClipByPath) can match them.
                    if (!ColumnExists("Clips", "FullPath"))
                    {
                        // This runs the same way as the Hash step: add the column, then back-fill
                        // the rows.
                        using (SqliteCommand cmd = Connection.CreateCommand())
                        {
                            cmd.CommandText = @"
            ALTER TABLE Clips ADD COLUMN FullPath TEXT;
            UPDATE Clips SET FullPath = Path WHERE FullPath IS NULL;
        ";
                            cmd.ExecuteNonQuery();
                        }
                    }
                }

                // This runs whether the runner succeeded or fell back, so the tables and version
                // rows it checks exist in both cases.
                try
                {
                    Logger.Log("FenvetiaDb: Running modern schema fallback checks");
                    // Unlike the migration block, a failure here is logged and then rethrown, so
                    // the constructor fails.
                    EnsureModernSchemaFallback();
                    Logger.Log("FenvetiaDb: Modern schema fallback completed successfully");
                }
                catch (Exception ex)
                {
                    Logger.Log($"FenvetiaDb: Modern schema fallback error - {ex.Message}");
                    throw;
                }
            }
        }

        /// <summary>
        /// Looks up sqlite_master by exact name. ExecuteScalar returns null when no row matches,
        /// which gives false.
        /// </summary>
        private bool TableExists(string tableName)
        {
            using var cmd = Connection.CreateCommand();
            cmd.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name=@name;";
            cmd.Parameters.AddWithValue("@name", tableName);
            return cmd.ExecuteScalar() != null;
        }

        private bool ColumnExists(string table, string col)
        {
            using var cmd = Connection.CreateCommand();
            cmd.CommandText = "PRAGMA table_info(" + table + ");";
            using var rdr = cmd.ExecuteReader();
            while (rdr.Read())
            {
                // Returns on the first match. A table with no columns, or one that does not exist,
                // yields no rows and so returns false.
                if (string.Equals(rdr.GetString(1), col, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }




        // Helper method to get current schema version status
        public string GetSchemaVersion()
        {
            // Any failure, for example schema_migrations not existing yet, is swallowed and
            // reported as version "000".
            try
            {
                // version is TEXT, so MAX compares strings. For example '008' is greater than
                // '005a', which in turn is greater than '005'.
                using var cmd = Connection.CreateCommand();
                cmd.CommandText = @"
            SELECT MAX(version) FROM schema_migrations 
            WHERE version IS NOT NULL;";

                var maxVersion = cmd.ExecuteScalar()?.ToString();
                // The fallback applies only when ExecuteScalar itself returns null.
                return maxVersion ?? "000";
            }
            catch
            {
                return "000"; // No migration tracking
            }
        }

        // Validate schema integrity
        public bool ValidateSchema()
        {
            // A failure to build the runner or to validate is logged and turned into false, so
            // callers get a yes-or-no answer and no exception.
            try
            {
                // Each call builds a new runner on the shared connection. No runner state is kept
                // between calls.
                var migrationRunner = new DatabaseMigrationRunner(Connection);
                return migrationRunner.ValidateSchema();
            }
            catch (Exception ex)
            {
                Logger.Log($"FenvetiaDb.ValidateSchema: Error - {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Each numbered step follows the same two-part pattern. First it creates the missing table
        /// or column. Then, if the object now exists, it records the version in schema_migrations.
        /// This lets a database whose base CREATE already made the object still get its version
        /// row. The method is public, and every step checks or uses IF NOT EXISTS or OR IGNORE, so
        /// calling it again leaves the schema unchanged.
        /// </summary>
        public void EnsureModernSchemaFallback()
        {
            // These local helpers take the connection as an argument and hide the instance methods
            // of the same name inside this method.
            bool TableExists(SqliteConnection cx, string name)
            {
                using var cmd = cx.CreateCommand();
                cmd.CommandText = "SELECT 1 FROM sqlite_master WHERE type='table' AND name=$n LIMIT 1;";
                cmd.Parameters.AddWithValue("$n", name);
                return cmd.ExecuteScalar() != null;
            }

            // Unlike the instance ColumnExists, this helper skips rows whose name field is NULL
            // before it calls GetString.
            bool ColumnExists(SqliteConnection cx, string table, string column)
            {
                using var cmd = cx.CreateCommand();
                cmd.CommandText = $"PRAGMA table_info({table});";
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    if (r.IsDBNull(1)) continue;
                    if (string.Equals(r.GetString(1), column, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
                return false;
            }

            // This helper needs schema_migrations to exist, which is why that table is created
            // before any step calls it.
            bool MigrationTracked(SqliteConnection cx, string version)
            {
                using var cmd = cx.CreateCommand();
                cmd.CommandText = "SELECT 1 FROM schema_migrations WHERE version=$v LIMIT 1;";
                cmd.Parameters.AddWithValue("$v", version);
                return cmd.ExecuteScalar() != null;
            }
            // Connection is set only in the constructor, so this guard matters mainly if the
            // method is reached on a broken instance.
            if (this.Connection == null)
                throw new InvalidOperationException("FenvetiaDb.Connection is not initialized.");

            // One command object is reused for every statement below, with only CommandText
            // changing. None of these statements uses parameters, so no stale parameters carry
            // over.
            using var cmd = Connection.CreateCommand();

            // --- Migration history table ---
            cmd.CommandText = @"
                CREATE TABLE IF NOT EXISTS schema_migrations (
                    version    TEXT PRIMARY KEY,
                    applied_at TEXT NOT NULL DEFAULT (datetime('now'))
                );";
            // applied_at fills itself from datetime('now'), so the INSERTs below supply only the
            // version.
            cmd.ExecuteNonQuery();

            // --- 005: GridShortcuts ---
            if (!TableExists(Connection, "GridShortcuts"))
            {
                // A table created here already has Format in its primary key, so the rebuild step
                // below finds the column and is skipped.
                cmd.CommandText = @"
                    CREATE TABLE IF NOT EXISTS GridShortcuts (
                        Page     INTEGER NOT NULL,
                        Slot     INTEGER NOT NULL,
                        Format   TEXT    NOT NULL DEFAULT 'TXT',
                        ClipId   INTEGER NOT NULL,
                        SavedAt  TEXT    NOT NULL DEFAULT (datetime('now')),
                        PRIMARY KEY (Page, Slot, Format),
                        FOREIGN KEY (ClipId) REFERENCES Clips(Id) ON DELETE CASCADE
                    );";
                // The foreign key with ON DELETE CASCADE removes shortcut rows when their clip is
                // deleted, but only on connections where SQLite foreign key enforcement is turned
                // on.
                cmd.ExecuteNonQuery();

                cmd.CommandText = @"
                    CREATE INDEX IF NOT EXISTS idx_gridshortcuts_clipid
                        ON GridShortcuts(ClipId);";
                cmd.ExecuteNonQuery();
            }

            // The version row is written whenever the table exists, including when it was created
            // by an earlier run that never tracked it.
            if (TableExists(Connection, "GridShortcuts") && !MigrationTracked(Connection, "005"))
            {
                // INSERT OR IGNORE uses the version primary key, so a version already present is
                // left as it is.
                cmd.CommandText = "INSERT OR IGNORE INTO schema_migrations(version) VALUES('005');";
                cmd.ExecuteNonQuery();
            }

            // --- 005 format-aware migration ---
            // Ensure GridShortcuts has Format and that old PK(Page,Slot) is gone
            if (!ColumnExists(Connection, "GridShortcuts", "Format"))
            {
                // SQLite cannot change a primary key in place, so the table is copied into
                // GridShortcuts_New and renamed. The explicit transaction makes the copy, drop and
                // rename commit together. Rows whose clip no longer exists keep the default 'TXT'.
                // Since old rows were unique on (Page, Slot), adding Format keeps them unique
                // under the new key, so the copy cannot collide.
                cmd.CommandText = @"
                    BEGIN TRANSACTION;
                    
                    -- Add Format column
                    ALTER TABLE GridShortcuts ADD COLUMN Format TEXT NOT NULL DEFAULT 'TXT';
                    
                    -- Populate Format from Clips table
                    UPDATE GridShortcuts 
                    SET Format = (SELECT Format FROM Clips WHERE Id = GridShortcuts.ClipId)
                    WHERE EXISTS (SELECT 1 FROM Clips WHERE Id = GridShortcuts.ClipId);
                    
                    -- Create new table with Format in primary key
                    CREATE TABLE GridShortcuts_New (
                        Page     INTEGER NOT NULL,
                        Slot     INTEGER NOT NULL,
                        Format   TEXT    NOT NULL,
                        ClipId   INTEGER NOT NULL,
                        SavedAt  TEXT    NOT NULL DEFAULT (datetime('now')),
                        PRIMARY KEY (Page, Slot, Format),
                        FOREIGN KEY (ClipId) REFERENCES Clips(Id) ON DELETE CASCADE
                    );
                    
                    -- Copy data
                    INSERT INTO GridShortcuts_New (Page, Slot, Format, ClipId, SavedAt)
                    SELECT Page, Slot, Format, ClipId, SavedAt FROM GridShortcuts;
                    
                    -- Replace table
                    DROP TABLE GridShortcuts;
                    ALTER TABLE GridShortcuts_New RENAME TO GridShortcuts;
                    
                    -- Recreate index
                    CREATE INDEX IF NOT EXISTS idx_gridshortcuts_clipid
                        ON GridShortcuts(ClipId);
                    
                    COMMIT;";
                // Dropping the old table also drops its index, which is why the script recreates
                // idx_gridshortcuts_clipid after the rename.
                cmd.ExecuteNonQuery();
            }

            // 005a is recorded separately from 005, so a database that already had 005 still gets
            // the format change tracked.
            if (ColumnExists(Connection, "GridShortcuts", "Format") && !MigrationTracked(Connection, "005a"))
            {
                cmd.CommandText = "INSERT OR IGNORE INTO schema_migrations(version) VALUES('005a');";
                cmd.ExecuteNonQuery();
            }


            // --- 006: FileSheets ---
            if (!TableExists(Connection, "FileSheets"))
            {
                // FilesJson has no default, so every insert must supply it.
                cmd.CommandText = @"
                    CREATE TABLE IF NOT EXISTS FileSheets (
                        Id         INTEGER PRIMARY KEY AUTOINCREMENT,
                        Page       INTEGER NOT NULL,
                        Slot       INTEGER NOT NULL,
                        FilesJson  TEXT    NOT NULL,
                        SavedAtUtc TEXT    NOT NULL DEFAULT (datetime('now'))
                    );";
                cmd.ExecuteNonQuery();
            }

            // This follows the same tracking rule as 005: the version row appears as soon as the
            // table exists.
            if (TableExists(Connection, "FileSheets") && !MigrationTracked(Connection, "006"))
            {
                cmd.CommandText = "INSERT OR IGNORE INTO schema_migrations(version) VALUES('006');";
                cmd.ExecuteNonQuery();
            }


            // --- 007: Clips.LastModifiedUtc ---
            if (!ColumnExists(Connection, "Clips", "LastModifiedUtc"))
            {
                // The column is added without a default, then filled from CreatedAt so untouched
                // rows sort by their creation time. The index name matches the one made after the
                // page columns below, so IF NOT EXISTS stops a duplicate.
                cmd.CommandText = "ALTER TABLE Clips ADD COLUMN LastModifiedUtc TEXT;";
                // SQLite can add a column only with a constant default, and datetime('now') is not
                // one. The column is therefore added bare and filled in the next statement.
                cmd.ExecuteNonQuery();

                // Existing rows get their creation time. For example, a clip created at
                // '2020-01-01 10:00:00' gets that same value here until it is next updated.
                cmd.CommandText = "UPDATE Clips SET LastModifiedUtc = CreatedAt WHERE LastModifiedUtc IS NULL;";
                cmd.ExecuteNonQuery();

                cmd.CommandText = @"
                    CREATE INDEX IF NOT EXISTS idx_clips_lastmodified
                        ON Clips(LastModifiedUtc);";
                cmd.ExecuteNonQuery();
            }

            // On a new file the base CREATE already has this column, so only the version row is
            // written.
            if (ColumnExists(Connection, "Clips", "LastModifiedUtc") && !MigrationTracked(Connection, "007"))
            {
                cmd.CommandText = "INSERT OR IGNORE INTO schema_migrations(version) VALUES('007');";
                cmd.ExecuteNonQuery();
            }

            // --- Clips page columns, then the indexes on columns an older Clips table lacks ---
            foreach (var (column, type) in new[] { ("PageNumber", "INTEGER DEFAULT 1"), ("ItemCount", "INTEGER DEFAULT 0"), ("IsPageComplete", "INTEGER DEFAULT 0"), ("MaxItems", "INTEGER DEFAULT 12") })
            {
                // Each pair gives the column name and its type with default. Columns that are
                // already present are skipped, so on a new file this loop changes nothing.
                if (ColumnExists(Connection, "Clips", column)) continue;
                // Both values come from the fixed array above, so the text never contains caller
                // input.
                cmd.CommandText = $"ALTER TABLE Clips ADD COLUMN {column} {type};";
                cmd.ExecuteNonQuery();
            }
            // These indexes run after the loop because they reference columns an older Clips table
            // only gains from it. Creating them in the base block would fail on such a file. The
            // partial index covers only rows with IsPageComplete = 0.
            cmd.CommandText = @"
    CREATE INDEX IF NOT EXISTS idx_clips_lastmodified
        ON Clips (LastModifiedUtc DESC);
    
    CREATE INDEX IF NOT EXISTS idx_clips_format_session_page
        ON Clips(Format, Session, PageNumber);
    
    CREATE INDEX IF NOT EXISTS idx_clips_incomplete_pages
        ON Clips(Format, Session, IsPageComplete, PageNumber)
     WHERE IsPageComplete = 0;";
            // The first CREATE reuses the name from step 007. If that index was already made on
            // ascending LastModifiedUtc, IF NOT EXISTS keeps it and the DESC form is not applied.
            cmd.ExecuteNonQuery();


            // --- 008: Categories vocabulary (labels -> category key, synonyms in-DB) ---
            // Keeps the existing Clips.Category TEXT column untouched.
            // Built-in core vocabulary and starter synonyms are seeded here.
            cmd.CommandText = @"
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
    UPDATE Categories SET Synonyms='[""amusement"",""fun""]'                 WHERE LabelNorm='entertainment' AND Synonyms='[]';
    UPDATE Categories SET Synonyms='[""movies"",""movie"",""film"",""films""]' WHERE LabelNorm='video'         AND Synonyms='[]';
    UPDATE Categories SET Synonyms='[""songs"",""song"",""audio""]'           WHERE LabelNorm='music'         AND Synonyms='[]';
    UPDATE Categories SET Synonyms='[""docs"",""doc""]'                       WHERE LabelNorm='documentation' AND Synonyms='[]';
    UPDATE Categories SET Synonyms='[""dev"",""coding"",""programming""]'      WHERE LabelNorm='development'   AND Synonyms='[]';
    UPDATE Categories SET Synonyms='[""pics"",""pictures"",""images"",""image""]' WHERE LabelNorm='photos'    AND Synonyms='[]';
    UPDATE Categories SET Synonyms='[""fitness"",""medical""]'                WHERE LabelNorm='health'        AND Synonyms='[]';
    UPDATE Categories SET Synonyms='[""money"",""banking""]'                  WHERE LabelNorm='finance'       AND Synonyms='[]';
    UPDATE Categories SET Synonyms='[""shop"",""store""]'                     WHERE LabelNorm='shopping'      AND Synonyms='[]';
    UPDATE Categories SET Synonyms='[""tech""]'                               WHERE LabelNorm='technology'    AND Synonyms='[]';
    UPDATE Categories SET Synonyms='[""ref""]'                                WHERE LabelNorm='reference'     AND Synonyms='[]';
    UPDATE Categories SET Synonyms='[""meeting""]'                            WHERE LabelNorm='meetings'      AND Synonyms='[]';
    UPDATE Categories SET Synonyms='[""vendor"",""supplier"",""suppliers""]'   WHERE LabelNorm='vendors'       AND Synonyms='[]';
    UPDATE Categories SET Synonyms='[""test"",""tests""]'                     WHERE LabelNorm='testing'       AND Synonyms='[]';
    UPDATE Categories SET Synonyms='[""edu"",""learning""]'                   WHERE LabelNorm='education'     AND Synonyms='[]';
";
            // This block runs on every call. The unique index on LabelNorm turns a repeated core
            // row into a no-op under INSERT OR IGNORE. Each synonym UPDATE fires only while
            // Synonyms is still '[]', so edited lists are kept. In this verbatim string a doubled
            // quote becomes one quote, so the stored value reads ["tech"].
            cmd.ExecuteNonQuery();


            // The history seed runs only once per database, because the 008 version row is written
            // right after it.
            if (!MigrationTracked(Connection, "008"))
            {
                // Seed any distinct historical free-text Clips.Category value not already
                // covered by the core vocabulary. CategoryKey is a provisional machine key;
                // SortOrder 1000 keeps it after every core row.
                cmd.CommandText = @"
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
";
                // For example, the Category ' Web/Dev ' becomes key 'web-dev', Label 'Web/Dev' and
                // LabelNorm 'web/dev'. If both 'Recipes' and 'recipes' appear, DISTINCT keeps two
                // rows with the same LabelNorm. The unique index then makes INSERT OR IGNORE keep
                // one of them and drop the other.
                cmd.ExecuteNonQuery();

                // The version is recorded even when the SELECT found nothing to seed, so the step
                // is not tried again.
                cmd.CommandText = "INSERT OR IGNORE INTO schema_migrations(version) VALUES('008');";
                cmd.ExecuteNonQuery();
            }

        }
        /// <summary>
        /// Checkpoint the WAL into the main database file, then dispose the SQLite connection.
        /// </summary>
        public void Dispose()
        {
            // Setting the flag before any work means a second call does nothing, even if the first
            // call threw partway.
            if (_disposed) return;
            _disposed = true;

            // Every exception from the checkpoint or from closing the connection is swallowed, so
            // Dispose never throws.
            try
            {
                if (Connection != null)
                {
                    // The checkpoint has to run before Dispose, while the connection can still
                    // execute commands.
                    using (SqliteCommand cmd = Connection.CreateCommand())
                    {
                        // FULL copies the whole write-ahead log into the main file, so fenvetia.db
                        // holds all committed data after the connection closes.
                        cmd.CommandText = "PRAGMA wal_checkpoint(FULL);";
                        cmd.ExecuteNonQuery();
                    }

                    // After this, the Connection property still refers to the disposed object, so
                    // no other method on this instance can be used.
                    Connection.Dispose();
                }
            }
            catch
            {
                // best effort
            }
        }


        /// <summary>
        /// Returns the number of rows changed. FullPath is compared with SQLite's default binary
        /// collation, so the match is exact and case-sensitive. Every row sharing that FullPath is
        /// updated, and zero means no row matched.
        /// </summary>
        public int UpdateClipByPath(string fullPath, string session, string category, string title, string summary)
        {
            // Null, empty or whitespace-only paths are rejected before any SQL runs, so they can
            // never match or create a row.
            if (string.IsNullOrWhiteSpace(fullPath)) throw new ArgumentException("fullPath required", nameof(fullPath));
            // The stored title is kept only when the incoming title is empty. An empty summary
            // still overwrites the stored summary.
            using var cmd = Connection.CreateCommand();
            // LastModifiedUtc touch: marks rows updated by path.
            cmd.CommandText = @"
UPDATE Clips
   SET Session         = @session,
       Category        = @category,
       -- ROOT-CAUSE FIX (log 172951, defect 3): this method mirrors the URL
       -- sidecar, whose Title is deliberately NOT edited here (UPDATE PAGE
       -- owns titles via UpdateClipById). An EMPTY incoming title therefore
       -- means 'no opinion' and must PRESERVE the stored one — previously it
       -- erased the title the user had just typed, one second later.
       Title           = CASE WHEN @title = '' THEN Title ELSE @title END,
       Summary         = @summary,
       LastModifiedUtc = datetime('now')
 WHERE FullPath        = @path;";
            // Null arguments become empty strings. A null title therefore also leaves the stored
            // title unchanged.
            cmd.Parameters.AddWithValue("@session", session ?? string.Empty);
            cmd.Parameters.AddWithValue("@category", category ?? string.Empty);
            cmd.Parameters.AddWithValue("@title", title ?? string.Empty);
            cmd.Parameters.AddWithValue("@summary", summary ?? string.Empty);
            cmd.Parameters.AddWithValue("@path", fullPath);
            // ExecuteNonQuery returns the affected-row count, which UpsertClipByPath uses to
            // choose between update and insert.
            return cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Keeps at most one write per call: either the UPDATE changed rows, or a single new row is
        /// inserted.
        /// </summary>
        public void UpsertClipByPath(string fullPath, string session, string category, string title, string summary)
        {
            // Any positive count means existing rows were updated, so no insert happens.
            if (UpdateClipByPath(fullPath, session, category, title, summary) > 0) return;
            // The INSERT stamps LastModifiedUtc on the new row as well.
            using var cmd = Connection.CreateCommand();
            // Unlike the UPDATE path, an empty title is stored as-is here. The row is a URL sheet
            // (the sidecar this method mirrors), so the NOT NULL columns take URL sheet values.
            cmd.CommandText = @"
INSERT INTO Clips (Session, Category, Title, Summary, Importance, Format, Ext, Path, Hash, FullPath, CreatedAt, LastModifiedUtc)
VALUES            (@session, @category, @title, @summary, 'Normal', 'URL', @ext, @name, X'', @path, datetime('now'), datetime('now'));";
            // The leading dot is removed. For example, 'C:\clips\a.url' gives Ext 'url', and a
            // path with no extension gives ''.
            cmd.Parameters.AddWithValue("@ext", Path.GetExtension(fullPath).TrimStart('.'));
            // Path stores only the file name, such as 'a.url', while FullPath keeps the complete
            // path given.
            cmd.Parameters.AddWithValue("@name", Path.GetFileName(fullPath));
            cmd.Parameters.AddWithValue("@session", session ?? string.Empty);
            cmd.Parameters.AddWithValue("@category", category ?? string.Empty);
            cmd.Parameters.AddWithValue("@title", title ?? string.Empty);
            cmd.Parameters.AddWithValue("@summary", summary ?? string.Empty);
            cmd.Parameters.AddWithValue("@path", fullPath);
            // PageNumber, ItemCount, IsPageComplete, MaxItems and TagsJson are not listed, so the
            // new row takes their column defaults: 1, 0, 0, 12 and '{}'.
            cmd.ExecuteNonQuery();
        }

    }

    /// <summary>
    /// Plain property bag shaped like a Clips row. The string properties default to empty, so
    /// reading one that was never set does not give null, except FullPath.
    /// </summary>
    public sealed class ClipRecord
    {
        /// <summary>
        /// Holds the Clips Id. Zero means the record was not read from the table.
        /// </summary>
        public long Id { get; set; }
        public string Session { get; set; } = "";
        public string Category { get; set; } = "";
        public string Title { get; set; } = "";
        public string Summary { get; set; } = "";
        /// <summary>
        /// Matches the column default '{}', so an unset record holds an empty JSON object rather
        /// than an empty string.
        /// </summary>
        public string TagsJson { get; set; } = "{}";
        public string Importance { get; set; } = "";
        public string Format { get; set; } = "";
        public string Ext { get; set; } = "";
        public string Path { get; set; } = "";
        /// <summary>
        /// Left nullable because the column itself allows NULL.
        /// </summary>
        public string FullPath { get; set; }
        public byte[] Hash { get; set; } = Array.Empty<byte>();
        public DateTime CreatedAt { get; set; }
        /// <summary>
        /// The page fields are nullable because older rows may lack values. The helpers below read
        /// missing values differently. HasSpace treats a missing MaxItems as no limit. IsFull and
        /// AvailableSlots treat it as 0. For example, ItemCount 5 with MaxItems 12 gives HasSpace
        /// true, IsFull false and AvailableSlots 7. ItemCount 15 with MaxItems 12 gives 0 slots,
        /// not -3.
        /// </summary>
        public int? PageNumber { get; set; }
        public int? ItemCount { get; set; }
        public bool? IsPageComplete { get; set; }
        public int? MaxItems { get; set; }

        /// <summary>Check if this page has space for more items</summary>
        public bool HasSpace => (ItemCount ?? 0) < (MaxItems ?? int.MaxValue);

        /// <summary>Check if this page is full</summary>
        public bool IsFull => (ItemCount ?? 0) >= (MaxItems ?? 0);

        /// <summary>Get available slots remaining</summary>
        public int AvailableSlots => Math.Max(0, (MaxItems ?? 0) - (ItemCount ?? 0));

        public override string ToString()
        {
            // Missing values are shown as page 1 and 0 counts. For example, a TXT record in
            // session S1 with ItemCount 3 and MaxItems 12 prints 'TXT: S1 (Page 1) - 3/12 items'.
            return $"{Format}: {Session} (Page {PageNumber ?? 1}) - {ItemCount ?? 0}/{MaxItems ?? 0} items";
        }
    }
}
