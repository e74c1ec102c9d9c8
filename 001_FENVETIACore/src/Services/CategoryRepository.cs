/*
 * Keeps a category vocabulary in a SQLite Categories table. Construction creates the table and
 * seeds a fixed core list with starter synonyms. Read methods return active rows in SortOrder.
 * Resolution methods map free text onto a canonical label by exact label, synonym or edit
 * distance. Write methods add user categories or soft-deactivate them. All matching goes through
 * Norm, and LabelNorm stores that normalised form under a unique index. Every public call takes
 * the same instance lock and opens its own short-lived connection, and database errors become
 * empty results, false or an Invalid outcome rather than exceptions.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using Microsoft.Data.Sqlite;
using FENVETIA.Core.Models;
using FENVETIA.Core.Storage;
using FENVETIA.Core.Utils;

namespace FENVETIA.Core.Services
{
    /// <summary>
    /// Local category authority.
    ///
    /// Owns the Categories table of the given database. Everything is LOCAL: rows are
    /// tagged Source='core' or Source='local', carry a CategoryKey, and have
    /// OriginInstanceId/VocabVersion columns.
    /// </summary>
    public sealed class CategoryRepository
    {
        /// <summary>
        /// Path of the SQLite file, fixed at construction and interpolated into the connection
        /// string by Open.
        /// </summary>
        private readonly string _dbPath;
        /// <summary>
        /// Serialises every database call made through this instance, but does not coordinate with
        /// other instances or processes using the same file. C# locks are re-entrant, which is what
        /// lets AddCategory call ResolveCanonical, and through it GetAllActive, while already
        /// holding this lock.
        /// </summary>
        private readonly object _lock = new object();

        public CategoryRepository(string dbPath)
        {
            // Only null is rejected here; any other string is handed to SQLite unchanged.
            _dbPath = dbPath ?? throw new ArgumentNullException(nameof(dbPath));
            // Runs the schema and seed script synchronously on every construction. Its errors are
            // logged, not thrown, so a repository can be constructed over a database it cannot
            // actually use.
            EnsureSchema();
        }

        /// <summary>
        /// Returns an already opened connection that the caller owns and must dispose. Each method
        /// wraps it in a using, so no connection outlives a single call.
        /// </summary>
        private SqliteConnection Open()
        {
            var conn = new SqliteConnection($"Data Source={_dbPath}");
            Db.OpenKeyed(conn);
            return conn;
        }

        // --------------------------------------------------------------------
        // Normalisation helpers
        // --------------------------------------------------------------------

        /// <summary>
        /// Canonical form used for all matching ("Suppliers " → "suppliers").
        /// </summary>
        private static string Norm(string? s) => (s ?? string.Empty).Trim().ToLowerInvariant();

        /// <summary>
        /// Machine key ("Health Care" → "health-care").
        /// </summary>
        private static string Slug(string? s)
            => Norm(s).Replace(' ', '-').Replace('/', '-');

        /// <summary>Parse the Synonyms JSON column defensively.</summary>
        private static List<string> ParseSynonyms(string? json)
        {
            // Null, empty or whitespace-only column text yields an empty list without calling the
            // serializer.
            if (string.IsNullOrWhiteSpace(json)) return new List<string>();
            // Malformed text, or JSON that is not an array of strings, throws and is caught, so
            // one corrupt Synonyms cell degrades to no synonyms instead of breaking every read.
            // The JSON literal null deserialises to null and is also mapped to an empty list.
            try { return System.Text.Json.JsonSerializer.Deserialize<List<string>>(json!) ?? new List<string>(); }
            catch { return new List<string>(); }
        }

        // --------------------------------------------------------------------
        // Schema
        // --------------------------------------------------------------------

        /// <summary>
        /// Idempotent create + core seed. No version bump, no table rebuild —
        /// safe to run against a DB that already has (or lacks) the table.
        /// </summary>
        private void EnsureSchema()
        {
            lock (_lock)
            {
                try
                {
                    using var conn = Open();
                    using var cmd = conn.CreateCommand();
                    // The script creates the table and indexes if absent, inserts the core rows,
                    // then seeds synonyms. CREATE IF NOT EXISTS leaves an existing table's columns
                    // as they are. INSERT OR IGNORE relies on the unique LabelNorm index, so
                    // re-running it on every start adds no duplicates. Core SortOrder values run
                    // from 10 to 400, below the 1000 given to local rows. Each synonym UPDATE only
                    // applies while the row still holds the default '[]', so edited synonyms are
                    // kept. The doubled quotes are verbatim-string escapes for plain JSON quotes.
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
                    // The script's statements run in order. If one throws, the statements after it
                    // do not run, whatever already ran stays, and the error is only logged.
                    cmd.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    // Only the message is logged and the caller gets no signal. If the table is
                    // unusable, each later call logs its own failure.
                    Logger.Log($"[CategoryRepository] EnsureSchema failed: {ex.Message}");
                }
            }
        }

        // --------------------------------------------------------------------
        // Read helpers
        // --------------------------------------------------------------------

        /// <summary>
        /// Active category Labels in display order. Core rows come first, since
        /// local ones are inserted with a higher SortOrder.
        /// </summary>
        public List<string> GetActiveLabels()
        {
            // Returned unchanged when the query fails, so an error looks the same as having no
            // active categories.
            var result = new List<string>();
            lock (_lock)
            {
                try
                {
                    using var conn = Open();
                    using var cmd = conn.CreateCommand();
                    // Within equal SortOrder, rows sort case-insensitively by Label. Since every
                    // local row gets 1000, local categories appear alphabetically among
                    // themselves.
                    cmd.CommandText = @"SELECT Label FROM Categories WHERE IsActive = 1
                                        ORDER BY SortOrder, Label COLLATE NOCASE;";
                    using var r = cmd.ExecuteReader();
                    while (r.Read()) result.Add(r.GetString(0));
                }
                catch (Exception ex)
                {
                    Logger.Log($"[CategoryRepository] GetActiveLabels failed: {ex.Message}");
                }
            }
            return result;
        }

        /// <summary>Active entries with full metadata.</summary>
        public List<CategoryEntry> GetAllActive()
        {
            // Empty on failure, as in GetActiveLabels, so ResolveCanonical treats a database error
            // as no match.
            var result = new List<CategoryEntry>();
            lock (_lock)
            {
                try
                {
                    using var conn = Open();
                    using var cmd = conn.CreateCommand();
                    // This column order must stay in step with the ordinal indexes in ReadEntry,
                    // so adding or reordering a column means changing both.
                    cmd.CommandText = @"SELECT Id, CategoryKey, Label, LabelNorm, Source, Synonyms,
                                               IsActive, SortOrder, CreatedAtUtc, OriginInstanceId,
                                               VocabVersion, LastModifiedUtc
                                        FROM Categories WHERE IsActive = 1
                                        ORDER BY SortOrder, Label COLLATE NOCASE;";
                    using var r = cmd.ExecuteReader();
                    while (r.Read()) result.Add(ReadEntry(r));
                }
                catch (Exception ex)
                {
                    Logger.Log($"[CategoryRepository] GetAllActive failed: {ex.Message}");
                }
            }
            return result;
        }

        /// <summary>
        /// Maps one row by ordinal positions 0 to 11. Each nullable read has a fallback: empty
        /// string, 'local', '1', 0, false or a null date. The schema declares these columns NOT
        /// NULL, so the fallbacks only matter if a stored value is NULL anyway. Synonyms go through
        /// ParseSynonyms and timestamps through ParseUtc, so neither bad JSON nor a bad date
        /// throws.
        /// </summary>
        private static CategoryEntry ReadEntry(SqliteDataReader r) => new()
        {
            Id              = r.GetInt64(0),
            CategoryKey     = r.IsDBNull(1) ? "" : r.GetString(1),
            Label           = r.IsDBNull(2) ? "" : r.GetString(2),
            LabelNorm       = r.IsDBNull(3) ? "" : r.GetString(3),
            Source          = r.IsDBNull(4) ? "local" : r.GetString(4),
            Synonyms        = ParseSynonyms(r.IsDBNull(5) ? null : r.GetString(5)),
            IsActive        = !r.IsDBNull(6) && r.GetInt64(6) != 0,
            SortOrder       = r.IsDBNull(7) ? 0 : (int)r.GetInt64(7),
            CreatedAtUtc    = ParseUtc(r.IsDBNull(8) ? null : r.GetString(8)),
            OriginInstanceId= r.IsDBNull(9) ? "" : r.GetString(9),
            VocabVersion    = r.IsDBNull(10) ? "1" : r.GetString(10),
            LastModifiedUtc = ParseUtc(r.IsDBNull(11) ? null : r.GetString(11))
        };

        private static DateTime? ParseUtc(string? s)
        {
            if (string.IsNullOrWhiteSpace(s)) return null;
            // Blank or unparseable text gives null instead of throwing. The invariant culture
            // keeps SQLite's 'YYYY-MM-DD HH:MM:SS' text from datetime('now') parsing the same
            // whatever the machine's locale.
            return DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal, out var d) ? d : null;
        }

        // --------------------------------------------------------------------
        // Local resolution
        // --------------------------------------------------------------------

        /// <summary>True if `label` matches an ACTIVE canonical label (case-insensitive).</summary>
        public bool LabelExists(string? label)
        {
            // Uses the same normalisation as the stored LabelNorm, so ' FINANCE ' matches
            // 'finance'. Only labels are checked here; a synonym such as 'money' returns false.
            var n = Norm(label);
            // Blank input short-circuits to false without touching the database.
            if (n.Length == 0) return false;
            lock (_lock)
            {
                try
                {
                    using var conn = Open();
                    using var cmd = conn.CreateCommand();
                    // Soft-deactivated rows do not count as existing here, unlike the exact-label
                    // check in AddCategory.
                    cmd.CommandText = "SELECT 1 FROM Categories WHERE LabelNorm = @n AND IsActive = 1 LIMIT 1;";
                    cmd.Parameters.AddWithValue("@n", n);
                    return cmd.ExecuteScalar() != null;
                }
                catch (Exception ex)
                {
                    Logger.Log($"[CategoryRepository] LabelExists failed: {ex.Message}");
                    // A database error reads as the label not existing.
                    return false;
                }
            }
        }

        /// <summary>
        /// Resolve an input (label OR synonym, any case) to the canonical Label.
        /// Returns null when nothing matches.
        /// </summary>
        public string? ResolveCanonical(string? input)
        {
            // Example: ' Suppliers ' normalises to 'suppliers'. That is not a label, but it is one
            // of the seeded Vendors synonyms, so the result is 'Vendors'.
            var n = Norm(input);
            if (n.Length == 0) return null;

            // Scans every active row in memory in dropdown order and returns at the first hit;
            // synonyms of deactivated rows are never considered. Within one entry the label is
            // tested before its synonyms, but an earlier entry's synonym wins over a later entry's
            // label.
            foreach (var entry in GetAllActive())
            {
                if (entry.LabelNorm == n) return entry.Label;
                foreach (var syn in entry.Synonyms)
                    if (Norm(syn) == n) return entry.Label;
            }
            return null;
        }

        /// <summary>
        /// Suggest up to `take` canonical labels within `maxDistance` edits of
        /// the input, nearest first.
        /// </summary>
        public List<string> SuggestSimilar(string? input, int maxDistance = 2, int take = 3)
        {
            // Labels are compared in normalised form but returned as stored.
            var n = Norm(input);
            var scored = new List<KeyValuePair<int, string>>();
            // Blank input returns an empty list before any database read.
            if (n.Length == 0) return new List<string>();

            // Only active labels are scored, not synonyms. Example: 'vidoe' differs from 'video'
            // in two positions, giving distance 2, which passes the default maxDistance of 2.
            foreach (var label in GetActiveLabels())
            {
                var d = Levenshtein(n, Norm(label));
                // A negative maxDistance admits nothing, since distances are never below zero.
                if (d <= maxDistance) scored.Add(new KeyValuePair<int, string>(d, label));
            }
            // Orders by distance only. List.Sort is not stable, so labels at equal distance may
            // come out in any order rather than in SortOrder.
            scored.Sort((a, b) => a.Key.CompareTo(b.Key));

            var result = new List<string>();
            // A take of zero or less yields an empty list.
            for (int i = 0; i < scored.Count && result.Count < take; i++)
                result.Add(scored[i].Value);
            return result;
        }

        // --------------------------------------------------------------------
        // Local write (custom local category)
        // --------------------------------------------------------------------

        /// <summary>
        /// Add a user-entered category into the local vocabulary. A soft-deleted
        /// label is re-enabled. If the normalised label already maps to a synonym
        /// of an existing category, returns that canonical label instead of
        /// creating a duplicate.
        /// </summary>
        public CategoryAddResult AddCategory(string? label)
        {
            // Trimmed but case-preserved: this becomes the stored Label of a new row, while norm
            // is used for every lookup.
            var trimmed = (label ?? string.Empty).Trim();
            // Whitespace-only input is rejected as Invalid before the lock is taken or any
            // connection opened.
            if (trimmed.Length == 0)
                return new CategoryAddResult { Outcome = CategoryAddOutcome.Invalid,
                                               Message = "Category name is empty." };

            var norm = Norm(trimmed);

            lock (_lock)
            {
                try
                {
                    // This one connection serves both the exact-label check and the insert;
                    // ResolveCanonical in between opens its own.
                    using var conn = Open();

                    // Already an exact label (active or soft-deleted)?
                    using (var chk = conn.CreateCommand())
                    {
                        // No IsActive filter here. An inactive row with the same LabelNorm must be
                        // found, because the unique index would otherwise make the later insert
                        // silently do nothing.
                        chk.CommandText = "SELECT Label, IsActive FROM Categories WHERE LabelNorm = @n LIMIT 1;";
                        chk.Parameters.AddWithValue("@n", norm);
                        using var r = chk.ExecuteReader();
                        if (r.Read())
                        {
                            // Reports the label as stored, so input 'FINANCE' comes back as
                            // 'Finance'.
                            var existing = r.GetString(0);
                            bool active = r.GetInt64(1) != 0;
                            if (!active)
                            {
                                r.Close();
                                using var re = conn.CreateCommand();
                                // Only IsActive and LastModifiedUtc change; the row keeps its
                                // Label, Source, Synonyms and SortOrder, so a re-enabled local row
                                // still sorts at 1000.
                                re.CommandText = @"UPDATE Categories SET IsActive = 1,
                                                       LastModifiedUtc = datetime('now') WHERE LabelNorm = @n;";
                                re.Parameters.AddWithValue("@n", norm);
                                re.ExecuteNonQuery();
                                return new CategoryAddResult { Outcome = CategoryAddOutcome.Reactivated,
                                                               CanonicalLabel = existing,
                                                               Message = $"'{existing}' was re-enabled." };
                            }
                            // An active exact match changes nothing in the table.
                            return new CategoryAddResult { Outcome = CategoryAddOutcome.AlreadyExists,
                                                           CanonicalLabel = existing,
                                                           Message = $"'{existing}' already exists." };
                        }
                    }

                    // Not an exact label — maybe a synonym of an existing canonical label?
                    var canonical = ResolveCanonical(trimmed);
                    // A synonym hit writes nothing; the caller is told to use the canonical label
                    // instead. Example: 'Suppliers' gives MappedToSynonym with 'Vendors'.
                    if (canonical != null)
                        return new CategoryAddResult { Outcome = CategoryAddOutcome.MappedToSynonym,
                                                       CanonicalLabel = canonical,
                                                       Message = $"'{trimmed}' is recorded as '{canonical}'." };

                    // Genuinely new → add as a local custom category
                    using var cmd = conn.CreateCommand();
                    // New rows get Source 'local' and SortOrder 1000, after every core row, whose
                    // highest SortOrder is 400. Synonyms, IsActive, OriginInstanceId and
                    // VocabVersion take their column defaults.
                    cmd.CommandText = @"INSERT OR IGNORE INTO Categories
                                            (CategoryKey, Label, LabelNorm, Source, SortOrder,
                                             CreatedAtUtc, LastModifiedUtc)
                                        VALUES (@key, @label, @norm, 'local', 1000,
                                                datetime('now'), datetime('now'));";
                    // Example: 'Health Care/Fitness' becomes key 'health-care-fitness'.
                    // CategoryKey has no unique index, so labels that slug alike, such as 'a b'
                    // and 'a-b', share a key.
                    cmd.Parameters.AddWithValue("@key", Slug(trimmed));
                    cmd.Parameters.AddWithValue("@label", trimmed);
                    cmd.Parameters.AddWithValue("@norm", norm);
                    int affected = cmd.ExecuteNonQuery();
                    // Zero affected rows means OR IGNORE hit the unique LabelNorm index. That
                    // happens, for example, when another connection added the same normalised
                    // label between the check above and this insert. The result then carries the
                    // input text, not the stored label.
                    if (affected == 0)
                        return new CategoryAddResult { Outcome = CategoryAddOutcome.AlreadyExists,
                                                       CanonicalLabel = trimmed,
                                                       Message = $"'{trimmed}' already exists." };

                    Logger.Log($"[CategoryRepository] Added local category '{trimmed}'.");
                    return new CategoryAddResult { Outcome = CategoryAddOutcome.Added,
                                                   CanonicalLabel = trimmed,
                                                   Message = $"'{trimmed}' added." };
                }
                catch (Exception ex)
                {
                    // Any database error becomes Invalid with a generic message; the detail goes
                    // only to the log.
                    Logger.Log($"[CategoryRepository] AddCategory('{trimmed}') failed: {ex.Message}");
                    return new CategoryAddResult { Outcome = CategoryAddOutcome.Invalid,
                                                   Message = "Could not add category (see log)." };
                }
            }
        }

        // --------------------------------------------------------------------
        // Local write (delete / deactivate)
        // --------------------------------------------------------------------

        /// <summary>True if any saved clip currently uses this label (case-insensitive, trimmed).</summary>
        public bool IsUsedInClips(string? label)
        {
            // Matches Clips.Category after SQL lower and trim, mirroring Norm on the C# side.
            // SQLite's built-in lower only folds ASCII letters, so a non-ASCII label matches only
            // where its case already agrees.
            var n = Norm(label);
            if (n.Length == 0) return false;
            lock (_lock)
            {
                try
                {
                    using var conn = Open();
                    using var cmd = conn.CreateCommand();
                    // Reads a Clips table in the same database file. If this query throws, for
                    // instance because that table is absent, the method logs and returns false.
                    cmd.CommandText = "SELECT 1 FROM Clips WHERE lower(trim(Category)) = @n LIMIT 1;";
                    cmd.Parameters.AddWithValue("@n", n);
                    return cmd.ExecuteScalar() != null;
                }
                catch (Exception ex)
                {
                    Logger.Log($"[CategoryRepository] IsUsedInClips failed: {ex.Message}");
                    return false;
                }
            }
        }

        /// <summary>
        /// Remove a user-added (Source='local') active category from the local
        /// vocabulary. Core categories are NEVER deleted or deactivated. A local
        /// category still referenced by saved clips is refused (delete blocked)
        /// to avoid silently breaking those entries. Nothing is hard-deleted —
        /// rows are soft-deactivated (IsActive=0) so the category disappears from
        /// the dropdown but the row stays.
        /// </summary>
        public CategoryDeleteResult DeactivateCategory(string? label)
        {
            // Lookups use the normalised form, but the raw label is echoed in every message below.
            var n = Norm(label);
            if (n.Length == 0)
                return new CategoryDeleteResult { Outcome = CategoryDeleteOutcome.Invalid,
                                                  Message = "Category name is empty." };

            lock (_lock)
            {
                try
                {
                    using var conn = Open();

                    // Look up the ACTIVE row: distinguishes not-found from core-protected
                    string? source = null; bool exists = false;
                    using (var chk = conn.CreateCommand())
                    {
                        // Only an active row counts, so deactivating an already inactive category
                        // reports NotFound.
                        chk.CommandText = "SELECT Source FROM Categories WHERE LabelNorm = @n AND IsActive = 1 LIMIT 1;";
                        chk.Parameters.AddWithValue("@n", n);
                        var o = chk.ExecuteScalar();
                        if (o != null) { exists = true; source = o.ToString(); }
                    }

                    if (!exists)
                        return new CategoryDeleteResult { Outcome = CategoryDeleteOutcome.NotFound,
                                                          Message = $"'{label}' is not in the category list." };

                    // Source is compared ignoring case, so 'Core' is protected too. Any other
                    // Source value, not only 'local', can be deactivated.
                    if (string.Equals(source, "core", StringComparison.OrdinalIgnoreCase))
                        return new CategoryDeleteResult { Outcome = CategoryDeleteOutcome.CoreProtected,
                                                          Message = $"'{label}' is a core category and cannot be removed." };

                    using (var use = conn.CreateCommand())
                    {
                        // Same query as IsUsedInClips, run inline on this connection while the
                        // lock is held. A failure here falls to the catch below and yields Invalid
                        // rather than false.
                        use.CommandText = "SELECT 1 FROM Clips WHERE lower(trim(Category)) = @n LIMIT 1;";
                        use.Parameters.AddWithValue("@n", n);
                        if (use.ExecuteScalar() != null)
                            return new CategoryDeleteResult { Outcome = CategoryDeleteOutcome.InUse,
                                                              Message = $"'{label}' is used by saved entries — removal refused." };
                    }

                    using var cmd = conn.CreateCommand();
                    // Soft delete: the row and its LabelNorm stay, so a later AddCategory with the
                    // same name reactivates this row instead of inserting a new one.
                    cmd.CommandText = @"UPDATE Categories SET IsActive = 0,
                                            LastModifiedUtc = datetime('now') WHERE LabelNorm = @n;";
                    cmd.Parameters.AddWithValue("@n", n);
                    cmd.ExecuteNonQuery();
                    Logger.Log($"[CategoryRepository] Deactivated local category '{label}'.");
                    return new CategoryDeleteResult { Outcome = CategoryDeleteOutcome.Deactivated,
                                                      Message = $"'{label}' removed." };
                }
                catch (Exception ex)
                {
                    Logger.Log($"[CategoryRepository] DeactivateCategory('{label}') failed: {ex.Message}");
                    return new CategoryDeleteResult { Outcome = CategoryDeleteOutcome.Invalid,
                                                      Message = "Could not remove category (see log)." };
                }
            }
        }

        // --------------------------------------------------------------------
        // Levenshtein (pure local, tiny inputs)
        // --------------------------------------------------------------------

        private static int Levenshtein(string a, string b)
        {
            // When a is empty the distance is the length of b, or 0 for null; for example ('',
            // 'ref') gives 3.
            if (string.IsNullOrEmpty(a)) return b?.Length ?? 0;
            if (string.IsNullOrEmpty(b)) return a.Length;

            // d[i, j] holds the edit distance between the first i characters of a and the first j
            // characters of b. Row and column 0 count the cost of building a prefix from nothing.
            var d = new int[a.Length + 1, b.Length + 1];
            for (int i = 0; i <= a.Length; i++) d[i, 0] = i;
            for (int j = 0; j <= b.Length; j++) d[0, j] = j;

            for (int i = 1; i <= a.Length; i++)
            {
                for (int j = 1; j <= b.Length; j++)
                {
                    // Each cell takes the cheapest of deleting from a, inserting into b, or
                    // substituting, which is free when the characters match. Example: 'musc' to
                    // 'music' ends at 1, a single insertion.
                    int cost = a[i - 1] == b[j - 1] ? 0 : 1;
                    d[i, j] = Math.Min(Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1),
                                       d[i - 1, j - 1] + cost);
                }
            }
            // The bottom-right cell is the distance between the whole strings; the table's memory
            // grows with the product of the two lengths.
            return d[a.Length, b.Length];
        }
    }
}
