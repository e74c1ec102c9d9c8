/*
 * Searches the Clips table of a SQLite clip database and labels each hit with a storage tier
 * derived from its rank in newest-first order. FindAcrossTiers runs a parameterised metadata query
 * first. Only when that returns nothing does it run an opt-in second pass, which re-reads the
 * filtered rows and scans the text of TXT clips through Security.MediaVault. Both passes open the
 * database through Db.OpenKeyed and confirm that the file is non-empty and holds a Clips table,
 * returning an empty list otherwise. A separate emergency scan bypasses the database, searching
 * .txt files under the ClipboardStore folder and producing synthetic rows with Id 0.
 */
using System.IO;
using System.Text;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using FENVETIA.Core.Config;
using FENVETIA.Core.Storage;
using System;

namespace FENVETIA.Core.Services
{
    public static class SearchService
    {
        public static List<SearchHit> FindAcrossTiers(
            string dbPath,
            string formatTag,
            string keyword,
            DateTime? fromUtc,
            DateTime? toUtc,
            string? importanceOrNull)
        {
            // This overload never falls back to scanning bodies.
            return FindAcrossTiers(dbPath, formatTag, keyword, fromUtc, toUtc, importanceOrNull, includeTxtBodyFallback: false);
        }

        public static List<SearchHit> FindAcrossTiers(
            string dbPath,
            string formatTag,
            string keyword,
            DateTime? fromUtc,
            DateTime? toUtc,
            string? importanceOrNull,
            bool includeTxtBodyFallback)
        {
            var rows = QueryByMetadata(dbPath, formatTag, keyword, fromUtc, toUtc, importanceOrNull);
            // The body pass runs only when the metadata pass found nothing, the caller opted in,
            // and the keyword is non-blank. QueryByTxtBody trims the keyword relying on this check
            // to exclude null.
            if (rows.Count > 0 || !includeTxtBodyFallback || string.IsNullOrWhiteSpace(keyword))
                return rows;

            return QueryByTxtBody(dbPath, formatTag, keyword, fromUtc, toUtc, importanceOrNull);
        }

        // ──────────────────────────────────────────────────────────
        // Probing
        // ──────────────────────────────────────────────────────────
        public static bool HasClipsTable(string dbPath)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(dbPath) || !File.Exists(dbPath))
                    return false;

                // ReadOnly mode keeps the probe from creating a database file. Any exception from
                // opening or querying reports false.
                using var cx = new SqliteConnection($"Data Source={dbPath};Mode=ReadOnly");
                Db.OpenKeyed(cx);
                using var cmd = cx.CreateCommand();
                cmd.CommandText =
                    "SELECT 1 FROM sqlite_master WHERE type='table' AND name='Clips' LIMIT 1;";
                return cmd.ExecuteScalar() != null;
            }
            catch
            {
                return false;
            }
        }

        // ──────────────────────────────────────────────────────────
        // Internals
        // ──────────────────────────────────────────────────────────

        // Just size > 0. The header is not checked — the db is encrypted.
        // Connecting and querying is the real validation.
        private static bool FileLooksLikeSqlite(string path)
        {
            try
            {
                return File.Exists(path) && new FileInfo(path).Length > 0;
            }
            catch
            {
                return false;
            }
        }

        private static bool ClipsTableExists(SqliteConnection cx)
        {
            using var cmd = cx.CreateCommand();
            cmd.CommandText =
                "SELECT 1 FROM sqlite_master WHERE type='table' AND name='Clips' LIMIT 1;";
            return cmd.ExecuteScalar() != null;
        }

        private static bool ContainsCI(string hay, string needle)
        {
            // An empty needle returns false, so an empty keyword matches nothing here, unlike
            // string.IndexOf, which finds "" at index 0.
            if (string.IsNullOrEmpty(hay) || string.IsNullOrEmpty(needle)) return false;
            return hay.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Either marker qualifies: Ext "TXT" with any Format, or Format "txt" with any Ext, both
        /// compared ignoring case.
        /// </summary>
        private static bool IsTxt(SearchRow r)
        {
            return r.Ext.Equals("txt", StringComparison.OrdinalIgnoreCase)
                || r.Format.Equals("TXT", StringComparison.OrdinalIgnoreCase);
        }

        // Path resolution: FullPath → Path (absolute) → BaseDir\FORMAT\Path → BaseDir\Path
        private static string ResolveFullPath(SearchRow r, string dbPath)
        {
            // FullPath present and valid?
            if (!string.IsNullOrWhiteSpace(r.FullPath) && File.Exists(r.FullPath))
                return r.FullPath;

            // Path absolute?
            if (!string.IsNullOrWhiteSpace(r.Path) && Path.IsPathRooted(r.Path) && File.Exists(r.Path))
                return r.Path;

            // Relative Path → base directory.
            string? baseDir = Path.GetDirectoryName(dbPath);
            // When dbPath has no directory part, relative paths cannot be anchored, so the stored
            // FullPath comes back unchecked.
            if (string.IsNullOrWhiteSpace(baseDir))
                return r.FullPath ?? "";

            if (!string.IsNullOrWhiteSpace(r.Path))
            {
                // For a database in folder D with Format "txt" and Path "a.txt", the candidates
                // are D\TXT\a.txt and then D\a.txt; the format folder name is upper-cased.
                string fmtFolder = (r.Format ?? "").ToUpperInvariant();
                string viaFmt = Path.Combine(baseDir, fmtFolder, r.Path);
                if (File.Exists(viaFmt)) return viaFmt;

                string viaBase = Path.Combine(baseDir, r.Path);
                if (File.Exists(viaBase)) return viaBase;
            }

            // If no candidate exists, the stored FullPath is returned anyway, and the caller's
            // File.Exists check then skips the row.
            return r.FullPath ?? "";
        }

        private static SearchRow ReadRow(SqliteDataReader rd)
        {
            // Column positions must match the SELECT list used by both query methods. Id and
            // CreatedAt are read without null checks, so those columns must hold values.
            return new SearchRow
            {
                Id         = rd.GetInt32(0),
                Session    = rd.IsDBNull(1) ? "" : rd.GetString(1),
                Category   = rd.IsDBNull(2) ? "" : rd.GetString(2),
                Title      = rd.IsDBNull(3) ? "" : rd.GetString(3),
                Summary    = rd.IsDBNull(4) ? "" : rd.GetString(4),
                Importance = rd.IsDBNull(5) ? "" : rd.GetString(5),
                Format     = rd.IsDBNull(6) ? "" : rd.GetString(6),
                Ext        = rd.IsDBNull(7) ? "" : rd.GetString(7),
                Path       = rd.IsDBNull(8) ? "" : rd.GetString(8),
                FullPath   = rd.IsDBNull(9) ? "" : rd.GetString(9),
                CreatedAt  = rd.GetDateTime(10),
                Hash       = rd.IsDBNull(11) ? Array.Empty<byte>() : (byte[])rd[11]
            };
        }

        private static List<SearchHit> QueryByMetadata(
            string dbPath,
            string formatTag,
            string keyword,
            DateTime? fromUtc,
            DateTime? toUtc,
            string? importanceOrNull)
        {
            var list = new List<SearchHit>();
            if (!FileLooksLikeSqlite(dbPath)) return list;

            using var cx = new SqliteConnection($"Data Source={dbPath}");
            Db.OpenKeyed(cx);
            if (!ClipsTableExists(cx)) return list;

            // "WHERE 1=1" lets each optional filter be appended as " AND ...", and a formatTag of
            // "*" or blank adds no format filter. Each condition here must match the one that
            // binds its parameter below, or the command names a parameter with no value.
            var where = "WHERE 1=1";
            if (formatTag != "*" && !string.IsNullOrWhiteSpace(formatTag))
                where += " AND Format = $fmt";
            // Both the columns and the pattern are upper-cased, so the LIKE works as a
            // case-insensitive substring test. The pattern is bound below as "%" + trimmed keyword
            // + "%", so " inv " searches for "inv".
            if (!string.IsNullOrWhiteSpace(keyword))
                where += " AND (UPPER(Session)  LIKE UPPER($kw) OR UPPER(Category) LIKE UPPER($kw) OR UPPER(Title)    LIKE UPPER($kw) OR UPPER(Summary)  LIKE UPPER($kw))";
            // Both date bounds are inclusive, and importance compares ignoring case but as an
            // exact value.
            if (fromUtc.HasValue) where += " AND CreatedAt >= $from";
            if (toUtc.HasValue)   where += " AND CreatedAt <= $to";
            if (!string.IsNullOrWhiteSpace(importanceOrNull))
                where += " AND UPPER(Importance) = UPPER($imp)";

            using var cmd = cx.CreateCommand();
            cmd.CommandText =
                $@"SELECT Id, Session, Category, Title, Summary, Importance,
                          Format, Ext, Path, FullPath, CreatedAt, Hash
                   FROM Clips
                   {where}
                   ORDER BY CreatedAt DESC;";

            if (formatTag != "*" && !string.IsNullOrWhiteSpace(formatTag))
                cmd.Parameters.AddWithValue("$fmt", formatTag);
            if (!string.IsNullOrWhiteSpace(keyword))
                cmd.Parameters.AddWithValue("$kw", $"%{keyword.Trim()}%");
            if (fromUtc.HasValue) cmd.Parameters.AddWithValue("$from", fromUtc.Value);
            if (toUtc.HasValue)   cmd.Parameters.AddWithValue("$to",   toUtc.Value);
            if (!string.IsNullOrWhiteSpace(importanceOrNull))
                cmd.Parameters.AddWithValue("$imp", importanceOrNull.Trim());

            // i counts every returned row, so Ordinal is the zero-based rank of the hit in
            // newest-first order across the whole filtered result.
            int i = 0;
            int totalGrid = FenvetiaLimits.TotalGrid;
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                var r = ReadRow(rd);
                // The tier comes from the rank in newest-first order, not from an age. With a
                // TotalGrid of 20, ranks 0–19 are Active, 20–39 Archive1 and 40 on Archive2Plus.
                var tier = i < totalGrid   ? StorageTier.Active
                        : i < 2*totalGrid ? StorageTier.Archive1
                        :                 StorageTier.Archive2Plus;
                list.Add(new SearchHit { Record = r, Tier = tier, Ordinal = i });
                i++;
            }
            return list;
        }

        private static List<SearchHit> QueryByTxtBody(
            string dbPath,
            string formatTag,
            string keyword,
            DateTime? fromUtc,
            DateTime? toUtc,
            string? importanceOrNull)
        {
            var list = new List<SearchHit>();
            if (!FileLooksLikeSqlite(dbPath)) return list;

            using var cx = new SqliteConnection($"Data Source={dbPath}");
            Db.OpenKeyed(cx);
            if (!ClipsTableExists(cx)) return list;

            // Body fallback: metadata columns don't contain the keyword (e.g. plain TXT clip),
            // scan the text body of TXT clips.
            var where = "WHERE 1=1";
            // These are the same filters as the metadata query minus the keyword, which is tested
            // in C# below, so every row within the format, date and importance filters is read.
            if (formatTag != "*" && !string.IsNullOrWhiteSpace(formatTag))
                where += " AND Format = $fmt";
            if (fromUtc.HasValue) where += " AND CreatedAt >= $from";
            if (toUtc.HasValue)   where += " AND CreatedAt <= $to";
            if (!string.IsNullOrWhiteSpace(importanceOrNull))
                where += " AND UPPER(Importance) = UPPER($imp)";

            using var cmd = cx.CreateCommand();
            cmd.CommandText =
                $@"SELECT Id, Session, Category, Title, Summary, Importance,
                          Format, Ext, Path, FullPath, CreatedAt, Hash
                   FROM Clips
                   {where}
                   ORDER BY CreatedAt DESC;";

            if (formatTag != "*" && !string.IsNullOrWhiteSpace(formatTag))
                cmd.Parameters.AddWithValue("$fmt", formatTag);
            if (fromUtc.HasValue) cmd.Parameters.AddWithValue("$from", fromUtc.Value);
            if (toUtc.HasValue)   cmd.Parameters.AddWithValue("$to",   toUtc.Value);
            if (!string.IsNullOrWhiteSpace(importanceOrNull))
                cmd.Parameters.AddWithValue("$imp", importanceOrNull.Trim());

            // The keyword is trimmed once here; on this path FindAcrossTiers has already ruled out
            // a null or blank value.
            string kw = keyword.Trim();
            int i = 0;
            int totalGrid = FenvetiaLimits.TotalGrid;

            using var rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                var r = ReadRow(rd);
                // i grows for every row read, matched or not, so a tier reflects position among
                // all filtered rows. If only the 23rd row matches, its Ordinal is 22, and with a
                // TotalGrid of 20 its tier is Archive1.
                var tier = i < totalGrid   ? StorageTier.Active
                        : i < 2*totalGrid ? StorageTier.Archive1
                        :                 StorageTier.Archive2Plus;

                bool matched = false;

                // 1) Metadata check (quick)
                if (ContainsCI(r.Session, kw) ||
                    ContainsCI(r.Category, kw) ||
                    ContainsCI(r.Title, kw) ||
                    ContainsCI(r.Summary, kw))
                {
                    matched = true;
                }

                // 2) TXT body scan (narrow subset: TXT format only, is read via MediaVault)
                if (!matched && IsTxt(r))
                {
                    // Only TXT rows whose metadata did not match get opened. A path that resolves
                    // to an empty string or a missing file leaves the row unmatched.
                    string abs = ResolveFullPath(r, dbPath);
                    if (!string.IsNullOrWhiteSpace(abs) && File.Exists(abs))
                    {
                        try
                        {
                            using var s = Security.MediaVault.OpenRead(abs);
                            // Read the first 512 KB at most to protect against large files being loaded entirely.
                            int maxBytes = 512 * 1024;
                            // n is at most 512 KB, so the cast to int cannot overflow. A single
                            // Read fills up to n bytes, and only the bytes actually read are
                            // decoded.
                            int n = (int)Math.Min(s.Length, maxBytes);
                            var buf = new byte[n];
                            int read = s.Read(buf, 0, n);
                            string body = Encoding.UTF8.GetString(buf, 0, read);
                            if (ContainsCI(body, kw))
                                matched = true;
                        }
                        catch { /* unreadable / decrypt failure → skip */ }
                    }
                }

                if (matched)
                    list.Add(new SearchHit { Record = r, Tier = tier, Ordinal = i });
                i++;
            }

            return list;
        }

        // ──────────────────────────────────────────────────────────
        // EMERGENCY SCAN — manual body search
        // ──────────────────────────────────────────────────────────
        // Scans the ClipboardStore folder under the data root directly.
        //
        // How it works:
        // 1) Iterate the ClipboardStore folder recursively for .txt files.
        // 2) Read each file via MediaVault.OpenRead() (transparently decrypts).
        // 3) Check whether the body contains the keyword (case-insensitive).
        // 4) On a match, build a SearchHit from the file path + LastWriteTimeUtc
        //    (Record.Id = 0 marker = emergency scan, not a DB hit).
        //
        // Performance:
        // - Body read LIMITED to 512 KB per file (prevents OOM on large files).
        // - Scan ordering: newest first (LastWriteTimeUtc DESC).
        // ──────────────────────────────────────────────────────────
        public static List<SearchHit> EmergencyScanClipboardStoreTxt(string keyword)
        {
            var list = new List<SearchHit>();
            try
            {
                _ = AppPaths.AppData; // make sure static ctor has run
                string storeDir = Path.Combine(DataRoot.Path, "ClipboardStore");
                if (!Directory.Exists(storeDir)) return list;

                // Enumerate .txt files; sorted by the newest LastWriteTimeUtc first below.
                IEnumerable<string> txtFiles = Directory.EnumerateFiles(storeDir, "*.txt", SearchOption.AllDirectories);

                // Materialise into a list so we can sort by modified date.
                var withMeta = new List<(string Path, DateTime MTime)>();
                // A file whose timestamp cannot be read is left out before sorting and never
                // receives an ordinal.
                foreach (var p in txtFiles)
                {
                    try
                    {
                        var mt = File.GetLastWriteTimeUtc(p);
                        withMeta.Add((p, mt));
                    }
                    catch { /* skip file that is no longer accessible */ }
                }
                withMeta.Sort((a, b) => b.MTime.CompareTo(a.MTime)); // newest first

                int totalGrid = FenvetiaLimits.TotalGrid;
                int ordinal   = 0;

                foreach (var (path, mtime) in withMeta)
                {
                    try
                    {
                        using var s = Security.MediaVault.OpenRead(path);
                        int maxBytes = 512 * 1024;
                        int n = (int)Math.Min(s.Length, maxBytes);
                        var buf = new byte[n];
                        int read = s.Read(buf, 0, n);
                        string body = Encoding.UTF8.GetString(buf, 0, read);
                        // The keyword is used untrimmed. An empty keyword is found at index 0 of
                        // every body, so every readable file becomes a hit. A null keyword throws
                        // inside the per-file try, so each file is skipped.
                        if (body.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) < 0)
                        {
                            // The ordinal advances here before continue, and otherwise at the end
                            // of the loop. Every listed file, whether matched, unmatched or
                            // unreadable, therefore takes exactly one rank.
                            ordinal++;
                            continue;
                        }

                        // Synthetic record — Id=0 marker = emergency scan, not a row from the db.
                        var r = new SearchRow
                        {
                            Id         = 0,
                            Session    = "",
                            Category   = "",
                            Title      = System.IO.Path.GetFileNameWithoutExtension(path),
                            Summary    = "",
                            Importance = "",
                            Format     = "TXT",
                            Ext        = "txt",
                            Path       = System.IO.Path.GetFileName(path),
                            FullPath   = path,
                            CreatedAt  = mtime,
                            Hash       = Array.Empty<byte>()
                        };
                        // The tier comes from the rank among all listed .txt files, not among
                        // hits, in the same way as the database passes.
                        var tier = ordinal < totalGrid   ? StorageTier.Active
                                : ordinal < 2*totalGrid ? StorageTier.Archive1
                                :                        StorageTier.Archive2Plus;
                        list.Add(new SearchHit { Record = r, Tier = tier, Ordinal = ordinal });
                    }
                    catch { /* skip unreadable file */ }

                    ordinal++;
                }
            }
            catch { /* emergency scan never propagates exceptions */ }

            // An error while enumerating the folder is caught before any hit is added, so the
            // result is then empty.
            return list;
        }
    }
}
