// src/FENVETIA.Core/Tagging/TagRepository.cs
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Sqlite;
using FENVETIA.Core.Utils;
using FENVETIA.Core.Storage;

namespace FENVETIA.Core.Tagging;

/// <summary>
/// Handles database operations for tags and vocabularies.
/// Supports controlled vocabularies with hierarchical tag structures.
/// </summary>
public sealed class TagRepository
{
    /// <summary>
    /// Every public method opens its own short-lived connection from this path instead of holding
    /// one open connection for the instance.
    /// </summary>
    private readonly string _dbPath;
    /// <summary>
    /// Taken only by the writing methods (vocabulary creation, tag insertion and usage counting),
    /// so writes made through this instance run one at a time; the reading methods run without it.
    /// </summary>
    private readonly object _lock = new();

    /// <summary>
    /// Table creation must come before seeding, because the seed inserts need the tables to exist.
    /// Seeding runs on every construction; on a database that is already seeded, each insert breaks
    /// a key constraint, is caught, logged and returns false, so existing rows stay as they are.
    /// </summary>
    public TagRepository(string dbPath)
    {
        _dbPath = dbPath ?? throw new ArgumentNullException(nameof(dbPath));
        InitializeTagTables();
        SeedDefaultVocabularies();
    }

    /// <summary>
    /// Creates a new tag vocabulary with specified rules and validation settings.
    /// </summary>
    public bool CreateVocabulary(string vocabularyName, string? description = null, 
                                bool isStrict = false, bool allowHierarchy = true, int maxDepth = 3)
    {
        // A null, empty or whitespace name is rejected before any connection is opened.
        if (string.IsNullOrWhiteSpace(vocabularyName)) return false;

        lock (_lock)
        {
            try
            {
                using var c = new SqliteConnection("Data Source=" + _dbPath);
                Db.OpenKeyed(c);
                
                using var cmd = c.CreateCommand();
                cmd.CommandText = @"
                        INSERT INTO TagVocabularies 
                        (VocabularyName, Description, IsStrict, AllowHierarchy, MaxDepth, CreatedAt)
                        VALUES (@vocab, @desc, @strict, @hierarchy, @depth, @created)";
                cmd.Parameters.AddWithValue("@vocab", vocabularyName);
                // A null description is sent as DBNull.Value so the column gets SQL NULL.
                cmd.Parameters.AddWithValue("@desc", (object?)description ?? System.DBNull.Value);
                // The bool flags are bound as SQLite integers 0 or 1, which GetAllVocabularies
                // reads back with GetBoolean.
                cmd.Parameters.AddWithValue("@strict", isStrict);
                cmd.Parameters.AddWithValue("@hierarchy", allowHierarchy);
                cmd.Parameters.AddWithValue("@depth", maxDepth);
                // The timestamp is bound in UTC and stored in the TEXT CreatedAt column.
                cmd.Parameters.AddWithValue("@created", DateTime.UtcNow);
                
                // If the name already exists, the primary key on VocabularyName makes this throw,
                // so control goes to the catch and the success log line is skipped.
                var result = cmd.ExecuteNonQuery();
                Logger.Log($"[TagRepository] Created vocabulary: {vocabularyName} (strict={isStrict})");
                // A single-row insert affects one row, so a normal run returns true.
                return result > 0;
            }
            catch (Exception ex)
            {
                // Every failure, a duplicate name included, ends here as false instead of being
                // thrown to the caller.
                Logger.Log($"[TagRepository] Error creating vocabulary '{vocabularyName}': {ex.Message}");
                return false;
            }
        }
    }

    /// <summary>
    /// Get all available tag vocabularies.
    /// </summary>
    public List<TagVocabulary> GetAllVocabularies()
    {
        // The list is created before the try so that a failure returns whatever rows were read so
        // far, or an empty list.
        var vocabularies = new List<TagVocabulary>();
        try
        {
            using var c = new SqliteConnection("Data Source=" + _dbPath);
            Db.OpenKeyed(c);
            
            using var cmd = c.CreateCommand();
            // The IsActive test sits in the LEFT JOIN condition rather than in WHERE, so a
            // vocabulary with no active tags still appears; COUNT(t.Id) skips the NULL side and
            // gives it TagCount 0. Moving the test into WHERE would drop such vocabularies.
            cmd.CommandText = @"
                    SELECT v.VocabularyName, v.Description, v.IsStrict, v.AllowHierarchy, 
                           v.MaxDepth, v.CreatedAt, v.ValidationRules, COUNT(t.Id) as TagCount
                    FROM TagVocabularies v
                    LEFT JOIN TagEntries t ON v.VocabularyName = t.VocabularyName AND t.IsActive = 1
                    GROUP BY v.VocabularyName
                    ORDER BY v.VocabularyName";
                    
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                // Columns are looked up by name through GetOrdinal, so changing the order of the
                // SELECT list does not break this mapping.
                vocabularies.Add(new TagVocabulary
                {
                    VocabularyName = r.GetString(r.GetOrdinal("VocabularyName")),
                    Description = r.IsDBNull(r.GetOrdinal("Description")) ? null : r.GetString(r.GetOrdinal("Description")),
                    IsStrict = r.GetBoolean(r.GetOrdinal("IsStrict")),
                    AllowHierarchy = r.GetBoolean(r.GetOrdinal("AllowHierarchy")),
                    MaxDepth = r.GetInt32(r.GetOrdinal("MaxDepth")),
                    CreatedAt = r.GetDateTime(r.GetOrdinal("CreatedAt")),
                    ValidationRules = r.IsDBNull(r.GetOrdinal("ValidationRules")) ? null : r.GetString(r.GetOrdinal("ValidationRules")),
                    TagCount = r.GetInt32(r.GetOrdinal("TagCount"))
                });
            }
        }
        catch (Exception ex)
        {
            // Errors are logged and swallowed; callers cannot tell an empty table from a failed
            // query.
            Logger.Log($"[TagRepository] Error getting vocabularies: {ex.Message}");
        }
        return vocabularies;
    }

    /// <summary>
    /// Add a tag to a specific vocabulary, with optional hierarchy and validation.
    /// </summary>
    public bool AddTag(string tagName, string vocabularyName, string? description = null, 
                      string? parentTag = null, TagType tagType = TagType.General, 
                      string[]? synonyms = null)
    {
        // Both names must be non-blank; otherwise it returns false without touching the database.
        if (string.IsNullOrWhiteSpace(tagName) || string.IsNullOrWhiteSpace(vocabularyName))
            return false;

        lock (_lock)
        {
            try
            {
                using var c = new SqliteConnection("Data Source=" + _dbPath);
                Db.OpenKeyed(c);
                
                // Verify vocabulary exists
                if (!VocabularyExists(c, vocabularyName))
                {
                    Logger.Log($"[TagRepository] Vocabulary '{vocabularyName}' does not exist");
                    return false;
                }
                
                // Verify parent tag exists if specified
                if (!string.IsNullOrWhiteSpace(parentTag) && !TagExists(c, parentTag, vocabularyName))
                {
                    Logger.Log($"[TagRepository] Parent tag '{parentTag}' does not exist in vocabulary '{vocabularyName}'");
                    return false;
                }
                
                using var cmd = c.CreateCommand();
                cmd.CommandText = @"
                        INSERT INTO TagEntries 
                        (TagName, VocabularyName, ParentTag, Description, TagType, Synonyms, CreatedAt, IsActive)
                        VALUES (@tag, @vocab, @parent, @desc, @type, @synonyms, @created, 1)";
                
                cmd.Parameters.AddWithValue("@tag", tagName);
                cmd.Parameters.AddWithValue("@vocab", vocabularyName);
                cmd.Parameters.AddWithValue("@parent", (object?)parentTag ?? System.DBNull.Value);
                cmd.Parameters.AddWithValue("@desc", (object?)description ?? System.DBNull.Value);
                // The enum is stored as its integer value and cast back to TagType by the read
                // methods.
                cmd.Parameters.AddWithValue("@type", (int)tagType);
                // Synonyms are stored as one JSON array string, for example {"ecg","ekg"} becomes
                // ["ecg","ekg"]; SearchTags then matches inside that text with LIKE.
                cmd.Parameters.AddWithValue("@synonyms", synonyms != null ? System.Text.Json.JsonSerializer.Serialize(synonyms) : System.DBNull.Value);
                cmd.Parameters.AddWithValue("@created", DateTime.UtcNow);
                
                // UNIQUE(TagName, VocabularyName) makes a repeated name in the same vocabulary
                // throw, even when the existing row is inactive, and the catch then returns false.
                var result = cmd.ExecuteNonQuery();
                Logger.Log($"[TagRepository] Added tag: {vocabularyName}:{tagName}");
                return result > 0;
            }
            catch (Exception ex)
            {
                Logger.Log($"[TagRepository] Error adding tag '{tagName}': {ex.Message}");
                return false;
            }
        }
    }

    /// <summary>
    /// Get all tags from a specific vocabulary.
    /// </summary>
    public List<TagEntry> GetTagsFromVocabulary(string vocabularyName, bool includeInactive = false)
    {
        // On error the list returned holds the rows read before the failure.
        var tags = new List<TagEntry>();
        try
        {
            using var c = new SqliteConnection("Data Source=" + _dbPath);
            Db.OpenKeyed(c);
            
            using var cmd = c.CreateCommand();
            // Only a fixed filter is joined into the SQL; the vocabulary name itself is always
            // passed as a parameter.
            cmd.CommandText = @"
                    SELECT Id, TagName, VocabularyName, ParentTag, Description, TagType, 
                           Synonyms, CreatedAt, LastUsed, UsageCount, IsActive
                    FROM TagEntries 
                    WHERE VocabularyName = @vocab" + (includeInactive ? "" : " AND IsActive = 1") + @"
                    ORDER BY TagName";
            cmd.Parameters.AddWithValue("@vocab", vocabularyName);
            
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                // Nullable columns are tested with IsDBNull before reading, so NULLs become null
                // properties instead of throwing.
                tags.Add(new TagEntry
                {
                    Id = r.GetInt32(r.GetOrdinal("Id")),
                    TagName = r.GetString(r.GetOrdinal("TagName")),
                    VocabularyName = r.GetString(r.GetOrdinal("VocabularyName")),
                    ParentTag = r.IsDBNull(r.GetOrdinal("ParentTag")) ? null : r.GetString(r.GetOrdinal("ParentTag")),
                    Description = r.IsDBNull(r.GetOrdinal("Description")) ? null : r.GetString(r.GetOrdinal("Description")),
                    TagType = (TagType)r.GetInt32(r.GetOrdinal("TagType")),
                    Synonyms = r.IsDBNull(r.GetOrdinal("Synonyms")) ? null : r.GetString(r.GetOrdinal("Synonyms")),
                    CreatedAt = r.GetDateTime(r.GetOrdinal("CreatedAt")),
                    LastUsed = r.IsDBNull(r.GetOrdinal("LastUsed")) ? null : r.GetDateTime(r.GetOrdinal("LastUsed")),
                    UsageCount = r.GetInt32(r.GetOrdinal("UsageCount")),
                    IsActive = r.GetBoolean(r.GetOrdinal("IsActive"))
                });
            }
        }
        catch (Exception ex)
        {
            Logger.Log($"[TagRepository] Error getting tags from vocabulary '{vocabularyName}': {ex.Message}");
        }
        return tags;
    }

    /// <summary>
    /// Search for tags across all vocabularies.
    /// </summary>
    public List<TagEntry> SearchTags(string query, string? vocabularyName = null, int maxResults = 50)
    {
        // A blank query returns an empty list without opening a connection.
        var results = new List<TagEntry>();
        if (string.IsNullOrWhiteSpace(query)) return results;

        try
        {
            using var c = new SqliteConnection("Data Source=" + _dbPath);
            Db.OpenKeyed(c);
            
            using var cmd = c.CreateCommand();
            // Passing null searches every vocabulary; any non-null value, including an empty
            // string, adds the equality filter.
            var vocabFilter = vocabularyName != null ? " AND VocabularyName = @vocab" : "";
            
            // Results come most-used first, with ties ordered by name, and are capped at the
            // limit. A row whose Description or Synonyms is NULL can still match on another
            // column, because a NULL LIKE simply does not match.
            cmd.CommandText = @"
                    SELECT Id, TagName, VocabularyName, ParentTag, Description, TagType, 
                           Synonyms, CreatedAt, LastUsed, UsageCount, IsActive
                    FROM TagEntries 
                    WHERE IsActive = 1 AND (
                        TagName LIKE @query OR 
                        Description LIKE @query OR 
                        Synonyms LIKE @query
                    )" + vocabFilter + @"
                    ORDER BY UsageCount DESC, TagName
                    LIMIT @limit";
            
            // The query is wrapped in % for a substring match, so "rev" finds "review". SQLite
            // LIKE ignores ASCII case, and any % or _ the caller types also act as wildcards.
            cmd.Parameters.AddWithValue("@query", $"%{query}%");
            // SQLite treats a negative LIMIT as no limit, so a negative maxResults returns every
            // match.
            cmd.Parameters.AddWithValue("@limit", maxResults);
            if (vocabularyName != null)
                cmd.Parameters.AddWithValue("@vocab", vocabularyName);
            
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                results.Add(new TagEntry
                {
                    Id = r.GetInt32(r.GetOrdinal("Id")),
                    TagName = r.GetString(r.GetOrdinal("TagName")),
                    VocabularyName = r.GetString(r.GetOrdinal("VocabularyName")),
                    ParentTag = r.IsDBNull(r.GetOrdinal("ParentTag")) ? null : r.GetString(r.GetOrdinal("ParentTag")),
                    Description = r.IsDBNull(r.GetOrdinal("Description")) ? null : r.GetString(r.GetOrdinal("Description")),
                    TagType = (TagType)r.GetInt32(r.GetOrdinal("TagType")),
                    Synonyms = r.IsDBNull(r.GetOrdinal("Synonyms")) ? null : r.GetString(r.GetOrdinal("Synonyms")),
                    CreatedAt = r.GetDateTime(r.GetOrdinal("CreatedAt")),
                    LastUsed = r.IsDBNull(r.GetOrdinal("LastUsed")) ? null : r.GetDateTime(r.GetOrdinal("LastUsed")),
                    UsageCount = r.GetInt32(r.GetOrdinal("UsageCount")),
                    IsActive = r.GetBoolean(r.GetOrdinal("IsActive"))
                });
            }
        }
        catch (Exception ex)
        {
            Logger.Log($"[TagRepository] Error searching tags with query '{query}': {ex.Message}");
        }
        return results;
    }

    /// <summary>
    /// Record that a tag was used (increment usage count).
    /// </summary>
    public void RecordTagUsage(string tagName, string vocabularyName)
    {
        // Blank names are ignored silently, since the method returns nothing.
        if (string.IsNullOrWhiteSpace(tagName) || string.IsNullOrWhiteSpace(vocabularyName))
            return;

        lock (_lock)
        {
            try
            {
                using var c = new SqliteConnection("Data Source=" + _dbPath);
                Db.OpenKeyed(c);
                
                using var cmd = c.CreateCommand();
                // Only active rows are counted. If no active row matches, zero rows change and the
                // affected-row count is not checked, so nothing signals the miss.
                cmd.CommandText = @"
                        UPDATE TagEntries 
                        SET UsageCount = UsageCount + 1, LastUsed = @used
                        WHERE TagName = @tag AND VocabularyName = @vocab AND IsActive = 1";
                cmd.Parameters.AddWithValue("@tag", tagName);
                cmd.Parameters.AddWithValue("@vocab", vocabularyName);
                cmd.Parameters.AddWithValue("@used", DateTime.UtcNow);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                Logger.Log($"[TagRepository] Error recording tag usage: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Every statement uses IF NOT EXISTS, so running this again leaves existing tables and data in
    /// place. It does not take the lock. A failure is only logged, and the constructor still goes
    /// on to seed, where each insert then fails and is logged.
    /// </summary>
    private void InitializeTagTables()
    {
        try
        {
            using var c = new SqliteConnection("Data Source=" + _dbPath);
            Db.OpenKeyed(c);
            
            // Create vocabularies table
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = @"
                    CREATE TABLE IF NOT EXISTS TagVocabularies (
                        VocabularyName TEXT PRIMARY KEY,
                        Description TEXT,
                        IsStrict INTEGER DEFAULT 0,
                        AllowHierarchy INTEGER DEFAULT 1,
                        MaxDepth INTEGER DEFAULT 3,
                        CreatedAt TEXT NOT NULL,
                        ValidationRules TEXT
                    )";
                cmd.ExecuteNonQuery();
            }
            
            // Create tag entries table
            using (var cmd = c.CreateCommand())
            {
                // The composite UNIQUE constraint is what makes duplicate AddTag calls and
                // repeated seeding fail instead of inserting a second copy.
                cmd.CommandText = @"
                    CREATE TABLE IF NOT EXISTS TagEntries (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        TagName TEXT NOT NULL,
                        VocabularyName TEXT NOT NULL,
                        ParentTag TEXT,
                        Description TEXT,
                        TagType INTEGER DEFAULT 0,
                        Synonyms TEXT,
                        CreatedAt TEXT NOT NULL,
                        LastUsed TEXT,
                        UsageCount INTEGER DEFAULT 0,
                        IsActive INTEGER DEFAULT 1,
                        FOREIGN KEY (VocabularyName) REFERENCES TagVocabularies(VocabularyName),
                        UNIQUE(TagName, VocabularyName)
                    )";
                cmd.ExecuteNonQuery();
            }
            
            // Create clip-tag relationship table  
            using (var cmd = c.CreateCommand())
            {
                // The composite primary key lets a clip carry a given tag at most once; both
                // foreign keys are declared ON DELETE CASCADE.
                cmd.CommandText = @"
                    CREATE TABLE IF NOT EXISTS ClipTags (
                        ClipId INTEGER NOT NULL,
                        TagId INTEGER NOT NULL,
                        AssignedAt TEXT NOT NULL,
                        PRIMARY KEY (ClipId, TagId),
                        FOREIGN KEY (ClipId) REFERENCES Clips(Id) ON DELETE CASCADE,
                        FOREIGN KEY (TagId) REFERENCES TagEntries(Id) ON DELETE CASCADE
                    )";
                cmd.ExecuteNonQuery();
            }
            
            // Create indexes
            using (var cmd = c.CreateCommand())
            {
                // Serves the lookups by vocabulary in GetTagsFromVocabulary, VocabularyExists and
                // the optional filter in SearchTags.
                cmd.CommandText = "CREATE INDEX IF NOT EXISTS idx_tagentries_vocab ON TagEntries(VocabularyName)";
                cmd.ExecuteNonQuery();
            }
            using (var cmd = c.CreateCommand())
            {
                // Serves the equality lookups on TagName in TagExists and RecordTagUsage.
                cmd.CommandText = "CREATE INDEX IF NOT EXISTS idx_tagentries_name ON TagEntries(TagName)";
                cmd.ExecuteNonQuery();
            }
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = "CREATE INDEX IF NOT EXISTS idx_cliptags_clip ON ClipTags(ClipId)";
                cmd.ExecuteNonQuery();
            }
            
            Logger.Log("[TagRepository] Tag tables initialized successfully");
        }
        catch (Exception ex)
        {
            Logger.Log($"[TagRepository] Error initializing tag tables: {ex.Message}");
        }
    }

    /// <summary>
    /// Seeds five vocabularies, three of them strict (category, priority and status);
    /// AllowHierarchy and MaxDepth take CreateVocabulary's defaults of true and 3.
    /// </summary>
    private void SeedDefaultVocabularies()
    {
        // Create essential vocabularies
        var vocabularies = new[]
        {
            ("general", "General purpose content tags", false),
            ("category", "Content categories (replaces old category system)", true),
            ("project", "Project-specific tags", false),
            ("priority", "Priority and importance levels", true),
            ("status", "Workflow status indicators", true)
        };

        foreach (var (name, description, isStrict) in vocabularies)
        {
            // The result is ignored, so a vocabulary that already exists (false from the primary
            // key clash) does not stop seeding.
            CreateVocabulary(name, description, isStrict);
        }

        // Seed with high-ROI tags
        SeedDefaultTags();
    }

    /// <summary>
    /// Must run after the vocabularies are seeded, because AddTag rejects a vocabulary that does
    /// not exist. It seeds 30 tags across four vocabularies; "project" gets none.
    /// </summary>
    private void SeedDefaultTags()
    {
        var defaultTags = new Dictionary<string, (TagType, string[])>
        {
            ["category"] = (TagType.Category, new[] { 
                "admin", "background", "benchmarks", "datasets", "design", "documentation",
                "meetings", "methods", "reference", "research", "standards", "testing", 
                "training", "troubleshooting", "vendors"
            }),
            ["priority"] = (TagType.Priority, new[] { 
                "low", "normal", "high", "urgent", "critical" 
            }),
            ["status"] = (TagType.Status, new[] { 
                "draft", "review", "approved", "archived", "deprecated" 
            }),
            ["general"] = (TagType.General, new[] { 
                "important", "todo", "followup", "example", "template" 
            })
        };

        // The KeyValuePair is deconstructed into the vocabulary name and its (TagType, tags)
        // tuple, so every tag receives the TagType tied to its vocabulary.
        foreach (var (vocabName, (tagType, tags)) in defaultTags)
        {
            foreach (var tag in tags)
            {
                // Each call takes the lock and opens a new connection. On an already seeded
                // database it returns false from the UNIQUE constraint, and that result is
                // ignored.
                AddTag(tag, vocabName, tagType: tagType);
            }
        }
    }

    /// <summary>
    /// Runs on the caller's already open connection, with the caller holding the lock.
    /// ExecuteScalar returns null when no row matches, so any non-null result means the vocabulary
    /// exists.
    /// </summary>
    private bool VocabularyExists(SqliteConnection cx, string vocabularyName)
    {
        using var cmd = cx.CreateCommand();
        cmd.CommandText = "SELECT 1 FROM TagVocabularies WHERE VocabularyName = @vocab LIMIT 1";
        cmd.Parameters.AddWithValue("@vocab", vocabularyName);
        return cmd.ExecuteScalar() != null;
    }

    /// <summary>
    /// Only active tags count, so an inactive tag cannot serve as a parent in AddTag.
    /// </summary>
    private bool TagExists(SqliteConnection cx, string tagName, string vocabularyName)
    {
        using var cmd = cx.CreateCommand();
        cmd.CommandText = "SELECT 1 FROM TagEntries WHERE TagName = @tag AND VocabularyName = @vocab AND IsActive = 1 LIMIT 1";
        cmd.Parameters.AddWithValue("@tag", tagName);
        cmd.Parameters.AddWithValue("@vocab", vocabularyName);
        return cmd.ExecuteScalar() != null;
    }
}
