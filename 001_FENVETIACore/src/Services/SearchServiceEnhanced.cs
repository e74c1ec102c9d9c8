/*
 * Searches clip records in a SQLite Clips table and, optionally, the files under the
 * ClipboardStore data folder, and returns ranked hits. Search first narrows rows in SQL by format,
 * session, date range and importance, then counts keyword occurrences in each enabled text field.
 * A file scan (SearchContent) reads text, RTF, HTML and JSON sidecar files and links them to
 * database rows by full path. Rows whose file matched gain a "Content" field, and scan hits with
 * no database id are appended afterwards. The merged list is ordered by match count, then by
 * newest CreatedAt, and keyword tests follow one of three modes: regex, whole word, or plain
 * case-insensitive substring.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using FENVETIA.Core.Config;
using FENVETIA.Core.Models;
using FENVETIA.Core.Security;
using FENVETIA.Core.Storage;
using Microsoft.Data.Sqlite;

namespace FENVETIA.Core.Services
{
    public static class SearchServiceEnhanced
    {
        /// <summary>
        /// Entry point, and the only public member. With a blank keyword and no date or session
        /// filter it returns an empty list at once, so a format or importance filter on its own
        /// never produces a listing.
        /// </summary>
        public static List<EnhancedSearchHit> Search(string dbPath, EnhancedSearchOptions options)
        {
            var results = new List<EnhancedSearchHit>();
            
            // Allow search when date filter is set (even with empty keyword)
            if (string.IsNullOrWhiteSpace(options.Keyword) && 
                options.FromDate == null && 
                options.ToDate == null &&
                string.IsNullOrWhiteSpace(options.CurrentSessionFilter))
                return results;

            var matchFunc = CreateMatchFunction(options);
            
            // Query database records
            var dbRows = QueryDatabase(dbPath, options);
            
            // Dedupe by file path across DB and filesystem scans. Track both ids
            // and full paths so that a DB record and a file-scan hit pointing at the
            // same on-disk file are not double-counted.
            var seenIds = new HashSet<int>();
            var seenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Collects only scan hits that carry no database id; hits with an id are used solely
            // to mark their matching database row through seenIds and seenPaths.
            var contentHits = new List<EnhancedSearchHit>();
            
            // Search file contents first (if enabled)
            if (options.SearchContent && !string.IsNullOrWhiteSpace(options.Keyword))
            {
                // The file scan must run before the row loop below, because that loop reads
                // seenIds and seenPaths to decide whether a row earned a "Content" match.
                foreach (var hit in SearchContent(dbPath, options))
                {
                    // A scanned file linked to a Clips row by path carries that row's Id; a file
                    // with no row gets a record built in SearchContent that sets no Id.
                    int hId = hit.Hit.Record.Id;
                    string hPath = hit.Hit.Record.FullPath ?? "";
                    if (hId > 0) seenIds.Add(hId);
                    if (!string.IsNullOrWhiteSpace(hPath)) seenPaths.Add(hPath);
                    
                    // Keep file-scan hits on their own only when they have no DB id
                    // (e.g. sidecar files not in DB).
                    if (hId <= 0)
                        contentHits.Add(hit);
                }
            }
            
            // Rows here have already passed the SQL filters, so this loop only decides keyword
            // matching and tallies per-field counts.
            foreach (var row in dbRows)
            {
                var record = row.Record;
                var matchedFields = new List<string>();
                int totalMatches = 0;

                // Check each enabled field
                if (options.SearchSession && !string.IsNullOrEmpty(record.Session))
                {
                    // For example, Session "test a test" with keyword "test" in plain mode counts
                    // 2, adds "Session" and raises totalMatches by 2.
                    int count = CountMatches(record.Session, options);
                    if (count > 0) { matchedFields.Add("Session"); totalMatches += count; }
                }
                if (options.SearchTitle && !string.IsNullOrEmpty(record.Title))
                {
                    int count = CountMatches(record.Title, options);
                    if (count > 0) { matchedFields.Add("Title"); totalMatches += count; }
                }
                if (options.SearchCategory && !string.IsNullOrEmpty(record.Category))
                {
                    int count = CountMatches(record.Category, options);
                    if (count > 0) { matchedFields.Add("Category"); totalMatches += count; }
                }
                if (options.SearchSummary && !string.IsNullOrEmpty(record.Summary))
                {
                    int count = CountMatches(record.Summary, options);
                    if (count > 0) { matchedFields.Add("Summary"); totalMatches += count; }
                }
                // Treat content hits as matching this row only when they line up
                // with it (by id, or by path).
                if (options.SearchContent && !string.IsNullOrWhiteSpace(options.Keyword))
                {
                    // seenPaths ignores case, so a row whose FullPath differs from the scanned
                    // path only in letter case still counts as matched.
                    bool pathOk = !string.IsNullOrWhiteSpace(record.FullPath) &&
                                  seenPaths.Contains(record.FullPath);
                    if ((record.Id > 0 && seenIds.Contains(record.Id)) || pathOk)
                    {
                        // This record already has a content hit from file scan
                        matchedFields.Add("Content");
                        // A content match always adds exactly 1, however many times the keyword
                        // appears in the file, unlike the text fields, which add their full
                        // counts.
                        totalMatches++;
                    }
                }

                bool hasMatch;
                // An empty keyword keeps every row that survived the SQL filters, giving a plain
                // date or session listing.
                if (string.IsNullOrWhiteSpace(options.Keyword))
                {
                    hasMatch = true;
                }
                else if (options.RequireAllFields)
                {
                    // Counts the enabled fields and demands that each one matched. With Title and
                    // Summary enabled and only Title matching, 1 differs from 2 and the row is
                    // dropped. An empty field is never counted, so a row with a blank enabled
                    // field cannot pass.
                    int requiredMatch = 0;
                    if (options.SearchSession) requiredMatch++;
                    if (options.SearchTitle) requiredMatch++;
                    if (options.SearchCategory) requiredMatch++;
                    if (options.SearchSummary) requiredMatch++;
                    if (options.SearchContent) requiredMatch++;
                    hasMatch = matchedFields.Count == requiredMatch;
                }
                else
                {
                    hasMatch = matchedFields.Count > 0;
                }

                // Show all records when keyword is empty (date/session filtered list)
                if (hasMatch)
                {
                    // MatchContext is drawn from Title, Summary, Session and Category only, never
                    // from file content, even when the match came from content.
                    results.Add(new EnhancedSearchHit
                    {
                        Hit = row,
                        MatchedField = string.Join(", ", matchedFields),
                        MatchContext = GetMatchContext(record, options),
                        MatchCount = totalMatches
                    });
                }
            }
            
            // Add content search hits, deduplicated - only for files NOT in the database
            if (options.SearchContent && !options.RequireAllFields && contentHits.Count > 0)
            {
                // Get existing paths from database results to avoid duplicates
                var existingPaths = new HashSet<string>(
                    results.Select(x => x.Hit.Record.FullPath ?? "")
                        .Where(p => !string.IsNullOrWhiteSpace(p)), 
                    StringComparer.OrdinalIgnoreCase);
                
                // existingPaths.Add returns false for a path already in results, so each path is
                // appended at most once. Hits with a blank path skip that check and are always
                // added. None of this runs when RequireAllFields is set.
                foreach (var hit in contentHits)
                {
                    string hitPath = hit.Hit.Record.FullPath ?? "";
                    // Only add if path is unique (not already in results)
                    if (string.IsNullOrWhiteSpace(hitPath) || existingPaths.Add(hitPath))
                    {
                        results.Add(hit);
                    }
                }
            }
            
            // For example, a row with Title 2 and Content 1 (MatchCount 3) ranks above a file-only
            // hit with MatchCount 2. Equal counts fall back to the newer CreatedAt first.
            return results.OrderByDescending(r => r.MatchCount)
                         .ThenByDescending(r => r.Hit.Record.CreatedAt)
                         .ToList();
        }

        /// <summary>
        /// Builds a yes/no predicate for the current mode, used by SearchContent to decide whether
        /// a file is worth reporting. An empty or whitespace keyword yields a predicate that
        /// accepts everything.
        /// </summary>
        private static Func<string, bool> CreateMatchFunction(EnhancedSearchOptions options)
        {
            string keyword = options.Keyword?.Trim() ?? "";
            if (string.IsNullOrEmpty(keyword))
                return _ => true;

            if (options.UseRegex)
            {
                try
                {
                    // The pattern is the trimmed keyword as given, matched without regard to case;
                    // a null or empty text never matches.
                    var regex = new Regex(keyword, RegexOptions.IgnoreCase | RegexOptions.Compiled);
                    return text => !string.IsNullOrEmpty(text) && regex.IsMatch(text);
                }
                catch
                {
                    // An invalid pattern such as "(" throws while the Regex is built, and the
                    // predicate then does a literal case-insensitive substring test instead.
                    return text => ContainsCI(text, keyword);
                }
            }
            else if (options.UseWholeWord)
            {
                // Regex.Escape makes the keyword literal and \b anchors it to word boundaries, so
                // "cat" matches "the cat." but not "category".
                string pattern = @"\b" + System.Text.RegularExpressions.Regex.Escape(keyword) + @"\b";
                try
                {
                    var regex = new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.Compiled);
                    return text => !string.IsNullOrEmpty(text) && regex.IsMatch(text);
                }
                catch
                {
                    return text => ContainsCI(text, keyword);
                }
            }
            else
            {
                return text => ContainsCI(text, keyword);
            }
        }

        /// <summary>
        /// Returns how many times the trimmed keyword occurs under the same three modes as
        /// CreateMatchFunction; any exception while building or running a regex yields 0.
        /// </summary>
        private static int CountMatches(string text, EnhancedSearchOptions options)
        {
            if (string.IsNullOrEmpty(text) || string.IsNullOrWhiteSpace(options.Keyword))
                return 0;

            string keyword = options.Keyword.Trim();
            
            if (options.UseRegex)
            {
                try
                {
                    var regex = new Regex(keyword, RegexOptions.IgnoreCase);
                    // The Regex is built anew on every call, that is, once per field of every row
                    // and once per matched file.
                    return regex.Matches(text).Count;
                }
                catch { return 0; }
            }
            else if (options.UseWholeWord)
            {
                string pattern = @"\b" + System.Text.RegularExpressions.Regex.Escape(keyword) + @"\b";
                try
                {
                    var regex = new Regex(pattern, RegexOptions.IgnoreCase);
                    return regex.Matches(text).Count;
                }
                catch { return 0; }
            }
            else
            {
                int count = 0;
                int index = 0;
                // The search resumes after each whole match, so counts do not overlap: "aa" in
                // "aaaa" counts 2, not 3.
                while ((index = text.IndexOf(keyword, index, StringComparison.OrdinalIgnoreCase)) >= 0)
                {
                    count++;
                    index += keyword.Length;
                }
                return count;
            }
        }

        /// <summary>
        /// Picks a short snippet around the keyword by plain case-insensitive substring search,
        /// whatever the mode, so in regex mode a pattern rarely appears literally and the Title is
        /// returned instead.
        /// </summary>
        private static string GetMatchContext(SearchRow record, EnhancedSearchOptions options)
        {
            // Only a null or empty keyword takes this path. A whitespace keyword trims to "",
            // IndexOf finds it at 0, and the result is the first 30 characters of the first
            // non-empty field, plus "..." when that field is longer.
            if (string.IsNullOrEmpty(options.Keyword))
                return record.Title ?? "";

            string keyword = options.Keyword.Trim();
            
            // Try to find context in each field
            var fields = new[] {
                record.Title,
                record.Summary,
                record.Session,
                record.Category
            };
            
            // Fields are tried in the order Title, Summary, Session, Category, and the first one
            // containing the keyword supplies the snippet.
            foreach (var field in fields)
            {
                if (string.IsNullOrEmpty(field)) continue;
                
                int index = field.IndexOf(keyword, StringComparison.OrdinalIgnoreCase);
                if (index >= 0)
                {
                    // Return context around match (30 chars before and after)
                    int start = Math.Max(0, index - 30);
                    // For example, a 4-character keyword at index 50 of a 120-character summary
                    // gives start 20 and end 84: 64 characters with "..." on both ends.
                    int end = Math.Min(field.Length, index + keyword.Length + 30);
                    string context = field.Substring(start, end - start);
                    if (start > 0) context = "..." + context;
                    if (end < field.Length) context = context + "...";
                    return context;
                }
            }
            
            return record.Title ?? "";
        }

        /// <summary>
        /// Returns Clips rows that pass the SQL filters, newest first, each tagged with its
        /// position and tier. A missing database file gives an empty list, and any exception ends
        /// the read, keeping the rows gathered so far.
        /// </summary>
        private static List<SearchHit> QueryDatabase(string dbPath, EnhancedSearchOptions options)
        {
            var rows = new List<SearchHit>();
            if (!File.Exists(dbPath))
                return rows;

            try
            {
                using var con = new SqliteConnection($"Data Source={dbPath}");
                Db.OpenKeyed(con);
                
                // Build parameterized WHERE clause for SQL injection safety
                string whereClause = "WHERE 1=1";
                // Only fixed SQL fragments are added to whereClause; every user value travels in a
                // SqliteParameter attached to the command once the text is built.
                var searchParams = new List<SqliteParameter>();

                // Format filter
                if (options.FormatTag != "*" && !string.IsNullOrWhiteSpace(options.FormatTag))
                {
                    // A FormatTag of "*", or a blank one, leaves the format unfiltered.
                    whereClause += " AND Format = @fmt";
                    searchParams.Add(new SqliteParameter("@fmt", options.FormatTag));
                }

                // Session filter
                if (!string.IsNullOrWhiteSpace(options.CurrentSessionFilter))
                {
                    whereClause += " AND Session = @session";
                    searchParams.Add(new SqliteParameter("@session", options.CurrentSessionFilter));
                }

                // Date range filter
                if (options.FromDate.HasValue)
                {
                    whereClause += " AND CreatedAt >= @from";
                    // Both bounds are inclusive, and each is bound as a text string in the
                    // round-trip "o" format.
                    searchParams.Add(new SqliteParameter("@from", options.FromDate.Value.ToString("o")));
                }
                if (options.ToDate.HasValue)
                {
                    whereClause += " AND CreatedAt <= @to";
                    searchParams.Add(new SqliteParameter("@to", options.ToDate.Value.ToString("o")));
                }

                // Importance filter (exact match, case-insensitive)
                if (!string.IsNullOrWhiteSpace(options.Importance))
                {
                    // Use parameterized query for SQL injection safety
                    whereClause += " AND UPPER(Importance) = UPPER(@imp)";
                    // The value is trimmed before binding, and UPPER on both sides makes the
                    // equality case-insensitive; SQLite's built-in UPPER folds only ASCII letters.
                    searchParams.Add(new SqliteParameter("@imp", options.Importance.Trim()));
                }

                // Load ALL rows with ordinals; tier computed from position
                // Sort by CreatedAt DESC for recency
                using var cmd = con.CreateCommand();
                // The SELECT column order must match the ordinals ReadRow reads (0 to 11), and the
                // same list is repeated in LoadClipPathMap.
                cmd.CommandText = $@"
                    SELECT Id, Session, Category, Title, Summary, Importance,
                           Format, Ext, Path, FullPath, CreatedAt, Hash
                    FROM Clips
                    {whereClause}
                    ORDER BY CreatedAt DESC";
                foreach (var p in searchParams) cmd.Parameters.Add(p);

                // Ordinal counts rows in this filtered, newest-first order, starting at 0, and
                // drives the tier choice below.
                int ordinal = 0;
                // Tier limits: use FenvetiaLimits.TotalGrid as template capacity (matches UI).
                int grid = FenvetiaLimits.TotalGrid;
                
                using var rd = cmd.ExecuteReader();
                while (rd.Read())
                {
                    var record = ReadRow(rd);
                    // Tier comes from position in this filtered, newest-first list, not from the
                    // clip itself, so the same clip can land in another tier under other filters.
                    // With a grid of 10, ordinals 0–9 are Active, 10–19 Archive1 and 20 onward Archive2Plus.
                    StorageTier tier = ordinal < grid ? StorageTier.Active
                                     : (ordinal < 2 * grid ? StorageTier.Archive1 : StorageTier.Archive2Plus);
                    
                    // Ordinal is stored with the hit so callers can see each row's position in the
                    // filtered list.
                    rows.Add(new SearchHit { Record = record, Tier = tier, Ordinal = ordinal });
                    ordinal++;
                }
            }
            catch { }

            return rows;
        }

        /// <summary>Search file contents in the clipboard store</summary>
        private static List<EnhancedSearchHit> SearchContent(string dbPath, EnhancedSearchOptions options)
        {
            // Scans the ClipboardStore folder for files whose readable text matches the keyword
            // and turns each into a hit. Where a file's path is known to Clips, that row's
            // metadata is used; otherwise a record is built from the file itself.
            var results = new List<EnhancedSearchHit>();
            try
            {
                // The folder sits under DataRoot.Path and is scanned through all subfolders; if it
                // does not exist, no content hits are returned.
                string searchDir = Path.Combine(FENVETIA.Core.Config.DataRoot.Path, "ClipboardStore");
                if (!Directory.Exists(searchDir)) return results;

                // Besides these extensions, WAV/MIDI sidecars and URL cell/list
                // sheets (.json) are detected below so they are findable via content search.
                var exts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                    { ".txt", ".rtf", ".html", ".htm" };
                var matchFunc = CreateMatchFunction(options);

                // Map stored file paths → clip rows so scan results get folder metadata.
                var clipByPath = LoadClipPathMap(dbPath);
                // Session filtering for files goes through their database row, so a file with no
                // row has session "" and is dropped whenever a session filter is set.
                bool filterBySession = !string.IsNullOrWhiteSpace(options.CurrentSessionFilter);
                string sessionName = options.CurrentSessionFilter ?? "";

                // Enumeration is lazy, so an error partway through the walk reaches the outer
                // catch and returns only the hits gathered up to then.
                var allFiles = Directory.EnumerateFiles(searchDir, "*.*", SearchOption.AllDirectories);
                foreach (var filePath in allFiles)
                {
                    string ext = Path.GetExtension(filePath);
                    string name = Path.GetFileName(filePath);
                    // GetDirectoryName gives the whole directory path, so the EndsWith checks
                    // below test the end of its last folder name; a folder named "myurllist" also
                    // qualifies.
                    string folderName = Path.GetDirectoryName(filePath) ?? "";

                    // .json sidecars; include UrlSheet*.json (url cells/lists) and
                    // AudioSheet*.json; include *.mid.meta.json MIDI sidecars.
                    bool isCellListSidecar =
                        ext.Equals(".json", StringComparison.OrdinalIgnoreCase) &&
                        (name.StartsWith("UrlSheet", StringComparison.OrdinalIgnoreCase) ||
                         folderName.EndsWith("urllist", StringComparison.OrdinalIgnoreCase));
                    bool isAudioListSidecar =
                        ext.Equals(".json", StringComparison.OrdinalIgnoreCase) &&
                        (name.StartsWith("AudioSheet", StringComparison.OrdinalIgnoreCase) ||
                         folderName.EndsWith("wavlist", StringComparison.OrdinalIgnoreCase));
                    bool isMidiSidecar =
                        name.EndsWith(".mid.meta.json", StringComparison.OrdinalIgnoreCase) ||
                        name.EndsWith(".midi.meta.json", StringComparison.OrdinalIgnoreCase);

                    // Anything that is neither a listed extension nor a recognised sidecar is
                    // skipped; other ".json" files and binary media are never read.
                    if (!exts.Contains(ext) &&
                        !isCellListSidecar && !isAudioListSidecar && !isMidiSidecar) continue;

                    // Errors reading or handling a single file are caught here, so one bad file is
                    // skipped without stopping the scan.
                    try
                    {
                        // Vault-aware read so encrypted clips search too.
                        string content = ReadFileContent(filePath, ext);
                        
                        // Basic keyword match for speed; regex mode uses CountMatches below.
                        if (!matchFunc(content)) continue;

                        // Metadata from the DB row (authoritative); fall back to path guesses.
                        // .mid.meta.json → match the tile file next to the sidecar.
                        SearchRow? dbRow = null;
                        // Keys are full paths compared without regard to case, so a hit links to
                        // its row only when the stored FullPath equals the enumerated path apart
                        // from case.
                        if (clipByPath.TryGetValue(filePath, out var row))
                            dbRow = row;
                        else if (isMidiSidecar)
                        {
                            // For example, "x/song.mid.meta.json" loses its 10-character
                            // ".meta.json" suffix to become "x/song.mid", the tile the sidecar
                            // describes.
                            var tileGuess = filePath.Substring(0, filePath.Length - ".meta.json".Length);
                            clipByPath.TryGetValue(tileGuess, out dbRow);
                        }

                        // Respect the currently selected Session folder in content results.
                        if (filterBySession)
                        {
                            string rowSession = dbRow?.Session ?? "";
                            if (!string.Equals(rowSession, sessionName, StringComparison.OrdinalIgnoreCase))
                                continue;
                        }

                        // Precedence is the database Format, then the sidecar kind, then the
                        // extension: an unlinked "note.htm" becomes "HTML" and an unlinked ".txt"
                        // becomes "TXT".
                        string format = dbRow?.Format ??
                            (isCellListSidecar ? "URL" :
                             isAudioListSidecar ? "WAV" :
                             isMidiSidecar ? "MIDI" :
                             ext.TrimStart('.').ToLowerInvariant() switch
                             {
                                 "rtf" => "RTF",
                                 "html" or "htm" => "HTML",
                                 _ => "TXT"
                             });

                        string matchedField = isCellListSidecar ? "URL tiles/labels" :
                                              isAudioListSidecar ? "WAV tiles/labels" :
                                              isMidiSidecar ? "MIDI tile label" :
                                              "Content";

                        // A file with no Clips row gets a record titled after its file name, dated
                        // by its last write time in UTC, with an empty hash; no Id is set, which
                        // keeps it as a standalone hit in Search.
                        var record = dbRow ?? new SearchRow
                        {
                            Title = Path.GetFileNameWithoutExtension(filePath),
                            Summary = "",
                            Category = "",
                            Session = "",
                            Importance = "",
                            Format = format,
                            Ext = ext.TrimStart('.'),
                            Path = name,
                            FullPath = filePath,
                            CreatedAt = File.GetLastWriteTimeUtc(filePath),
                            Hash = Array.Empty<byte>()
                        };

                        // The count runs on the stripped text, so RTF control words and HTML tags
                        // removed by ReadFileContent never count.
                        int matchCount = CountMatches(content, options);
                        string context = GetContentContext(content, options.Keyword ?? "");

                        // Tier is always Active for scan hits, and Ordinal is the position in scan
                        // order before sorting, not the final rank.
                        results.Add(new EnhancedSearchHit
                        {
                            Hit = new SearchHit { Record = record, Tier = StorageTier.Active, Ordinal = results.Count },
                            MatchedField = matchedField,
                            MatchContext = context,
                            MatchCount = matchCount
                        });
                    }
                    catch { }
                }
            }
            catch { }

            // The scan's own order matches Search's final order, but Search sorts again after
            // merging with database rows.
            return results.OrderByDescending(r => r.MatchCount)
                         .ThenByDescending(r => r.Hit.Record.CreatedAt)
                         .ToList();
        }

        /// <summary>
        /// Full ClipboardStore path → SearchRow for merging file scans with SQLite metadata.
        /// </summary>
        private static Dictionary<string, SearchRow> LoadClipPathMap(string dbPath)
        {
            // Keys ignore case; when two rows share a FullPath the later one read replaces the
            // earlier, and the query sets no order.
            var map = new Dictionary<string, SearchRow>(StringComparer.OrdinalIgnoreCase);
            // Without a database file the map is empty, so every scanned file gets a record built
            // from the file.
            if (!File.Exists(dbPath)) return map;

            try
            {
                using var con = new SqliteConnection($"Data Source={dbPath}");
                Db.OpenKeyed(con);
                using var cmd = con.CreateCommand();
                cmd.CommandText = @"
                    SELECT Id, Session, Category, Title, Summary, Importance,
                           Format, Ext, Path, FullPath, CreatedAt, Hash
                    FROM Clips
                    WHERE FullPath IS NOT NULL AND FullPath <> ''";
                using var rd = cmd.ExecuteReader();
                while (rd.Read())
                {
                    var row = ReadRow(rd);
                    // The SQL already drops null and empty paths; this also skips paths made only
                    // of whitespace.
                    if (string.IsNullOrWhiteSpace(row.FullPath)) continue;
                    map[row.FullPath] = row;
                }
            }
            catch { }

            return map;
        }

        /// <summary>
        /// Read searchable text from a file through the media vault; RTF and HTML
        /// markup is stripped, other extensions are returned as read.
        /// </summary>
        private static string ReadFileContent(string path, string ext)
        {
            string content = MediaVault.ReadAllText(path, System.Text.Encoding.UTF8);

            // The extension is normalised, so ".RTF", "rtf" and ".rtf" all take the RTF branch;
            // other extensions, sidecars included, come back unchanged.
            string e = ext.TrimStart('.').ToLowerInvariant();
            if (e == "rtf")
            {
                // Four passes: \par and \pard become line breaks, \'hh hex escapes become spaces
                // (the escaped character is lost), control words with optional numeric parameters
                // and all braces become spaces, then whitespace is collapsed. "{\rtf1\ansi
                // Hello\par World}" ends as "Hello World".
                content = System.Text.RegularExpressions.Regex.Replace(content, @"\\par[d]?", "\n", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                content = System.Text.RegularExpressions.Regex.Replace(content, @"\\'[0-9a-fA-F]{2}", " ");
                content = System.Text.RegularExpressions.Regex.Replace(content, @"\\[a-zA-Z]+-?\d* ?|[{}]", " ");
                content = System.Text.RegularExpressions.Regex.Replace(content, @"\s+", " ").Trim();
            }
            else if (e == "html" || e == "htm")
            {
                // Decoding happens after tag stripping, so an encoded "&lt;b&gt;" survives as the
                // text "<b>" instead of being removed as a tag.
                content = System.Text.RegularExpressions.Regex.Replace(content, @"<[^>]+>", " ");
                content = System.Text.RegularExpressions.Regex.Replace(content, @"\s+", " ").Trim();
                // Decoding runs after whitespace is collapsed, so an encoded non-breaking space
                // comes back as U+00A0 and stays in the text.
                content = System.Net.WebUtility.HtmlDecode(content);
            }
            
            return content;
        }

        /// <summary>
        /// Gives up to 40 characters either side of the first literal keyword hit. When the keyword
        /// is empty or not found literally, as often happens in regex mode, it returns the first 60
        /// characters with "..." appended, even for shorter text: "hi" becomes "hi...".
        /// </summary>
        private static string GetContentContext(string text, string keyword)
        {
            if (string.IsNullOrEmpty(keyword)) 
                return text.Substring(0, Math.Min(60, text.Length)) + "...";
            
            int index = text.IndexOf(keyword, StringComparison.OrdinalIgnoreCase);
            if (index < 0) 
                return text.Substring(0, Math.Min(60, text.Length)) + "...";
            
            // Return 40 chars before and after
            int start = Math.Max(0, index - 40);
            // For example, a 5-character keyword at index 100 of a 300-character text gives start
            // 60 and end 145: 85 characters framed by "..." on both sides.
            int end = Math.Min(text.Length, index + keyword.Length + 40);
            string context = text.Substring(start, end - start);
            
            if (start > 0) context = "..." + context;
            if (end < text.Length) context = context + "...";
            
            return context;
        }

        /// <summary>
        /// Returns false whenever either string is null or empty, so an empty needle never counts
        /// as found.
        /// </summary>
        private static bool ContainsCI(string? hay, string needle)
        {
            if (string.IsNullOrEmpty(hay) || string.IsNullOrEmpty(needle)) return false;
            return hay.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Maps one reader row by fixed ordinals matching both SELECT lists. NULL text columns
        /// become "" and a NULL Hash becomes an empty array, while Id and CreatedAt are read with
        /// no null check.
        /// </summary>
        private static SearchRow ReadRow(SqliteDataReader rd) => new SearchRow
        {
            Id = rd.GetInt32(0),
            Session = rd.IsDBNull(1) ? "" : rd.GetString(1),
            Category = rd.IsDBNull(2) ? "" : rd.GetString(2),
            Title = rd.IsDBNull(3) ? "" : rd.GetString(3),
            Summary = rd.IsDBNull(4) ? "" : rd.GetString(4),
            Importance = rd.IsDBNull(5) ? "" : rd.GetString(5),
            Format = rd.IsDBNull(6) ? "" : rd.GetString(6),
            Ext = rd.IsDBNull(7) ? "" : rd.GetString(7),
            Path = rd.IsDBNull(8) ? "" : rd.GetString(8),
            FullPath = rd.IsDBNull(9) ? "" : rd.GetString(9),
            CreatedAt = rd.GetDateTime(10),
            Hash = rd.IsDBNull(11) ? Array.Empty<byte>() : (byte[])rd[11]
        };
    }
}
