using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;

namespace FENVETIA.Core.Storage.Sqlite
{
    /// <summary>
    /// Reads and writes of the Clips table over an open connection (FenvetiaDb's). Each row is one
    /// stored clip; in the paged formats it is one page of a session, numbered per session and
    /// format by PageNumber.
    /// </summary>
    public sealed class RecallEngineSqlite
    {
        private readonly SqliteConnection _cx;

        private const string Cols = @"Id, Session, Category, Title, Summary, TagsJson, Importance, Format, Ext, Path,
               FullPath, Hash, CreatedAt, PageNumber, ItemCount, IsPageComplete, MaxItems";

        public RecallEngineSqlite(SqliteConnection connection)
        {
            _cx = connection;
        }

        private SqliteCommand Cmd(string sql, params (string Name, object Value)[] args)
        {
            var cmd = _cx.CreateCommand();
            cmd.CommandText = sql;
            foreach (var (name, value) in args) cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
            return cmd;
        }

        private static ClipRecord Read(SqliteDataReader r) => new ClipRecord
        {
            Id             = r.GetInt64(0),
            Session        = r.IsDBNull(1) ? "" : r.GetString(1),
            Category       = r.IsDBNull(2) ? "" : r.GetString(2),
            Title          = r.IsDBNull(3) ? "" : r.GetString(3),
            Summary        = r.IsDBNull(4) ? "" : r.GetString(4),
            TagsJson       = r.IsDBNull(5) ? "{}" : r.GetString(5),
            Importance     = r.IsDBNull(6) ? "" : r.GetString(6),
            Format         = r.IsDBNull(7) ? "" : r.GetString(7),
            Ext            = r.IsDBNull(8) ? "" : r.GetString(8),
            Path           = r.IsDBNull(9) ? "" : r.GetString(9),
            FullPath       = r.IsDBNull(10) ? null : r.GetString(10),
            Hash           = r.IsDBNull(11) ? Array.Empty<byte>() : (byte[])r[11],
            CreatedAt      = r.IsDBNull(12) ? default : r.GetDateTime(12),
            PageNumber     = r.IsDBNull(13) ? null : r.GetInt32(13),
            ItemCount      = r.IsDBNull(14) ? null : r.GetInt32(14),
            IsPageComplete = r.IsDBNull(15) ? null : r.GetInt32(15) != 0,
            MaxItems       = r.IsDBNull(16) ? null : r.GetInt32(16),
        };

        private List<ClipRecord> List(string where, params (string, object)[] args)
        {
            var list = new List<ClipRecord>();
            using var cmd = Cmd("SELECT " + Cols + " FROM Clips " + where + ";", args);
            using var r = cmd.ExecuteReader();
            while (r.Read()) list.Add(Read(r));
            return list;
        }

        private ClipRecord One(string where, params (string, object)[] args)
        {
            var list = List(where + " LIMIT 1", args);
            return list.Count > 0 ? list[0] : null;
        }

        private List<string> Strings(string sql, params (string, object)[] args)
        {
            var list = new List<string>();
            using var cmd = Cmd(sql, args);
            using var r = cmd.ExecuteReader();
            while (r.Read()) if (!r.IsDBNull(0)) list.Add(r.GetString(0));
            return list;
        }

        private int Exec(string sql, params (string, object)[] args)
        {
            using var cmd = Cmd(sql, args);
            return cmd.ExecuteNonQuery();
        }

        // ── Reads ────────────────────────────────────────────────────────
        /// <summary>The newest clips of one format, newest first.</summary>
        public List<ClipRecord> GetRecent(string format, int limit)
            => List("WHERE Format = @f COLLATE NOCASE ORDER BY CreatedAt DESC, Id DESC LIMIT @n", ("@f", format), ("@n", limit));

        public ClipRecord GetClipByFullPath(string fullPath)
            => One("WHERE FullPath = @p COLLATE NOCASE ORDER BY Id DESC", ("@p", fullPath));

        public ClipRecord GetClipByFileName(string fileName)
            => One("WHERE Path = @p COLLATE NOCASE ORDER BY Id DESC", ("@p", fileName));

        /// <summary>The session's pages of one format, in page order.</summary>
        public List<ClipRecord> GetPagesForSession(string session, string format)
            => List("WHERE Session = @s AND Format = @f COLLATE NOCASE ORDER BY PageNumber, Id", ("@s", session), ("@f", format));

        /// <summary>The session's last page of this format that is not yet full, or null.</summary>
        public ClipRecord GetIncompletePageForSession(string session, string format)
            => One("WHERE Session = @s AND Format = @f COLLATE NOCASE AND IsPageComplete = 0 ORDER BY PageNumber DESC, Id DESC", ("@s", session), ("@f", format));

        public ClipRecord GetMostRecentForSession(string session)
            => One("WHERE Session = @s ORDER BY CreatedAt DESC, Id DESC", ("@s", session));

        /// <summary>The highest page number of the session in this format; 0 when it has none.</summary>
        public int GetMaxPageNumber(string session, string format)
        {
            using var cmd = Cmd("SELECT COALESCE(MAX(PageNumber), 0) FROM Clips WHERE Session = @s AND Format = @f COLLATE NOCASE;", ("@s", session), ("@f", format));
            return Convert.ToInt32(cmd.ExecuteScalar());
        }

        /// <summary>The session of the clip stored at this path, or null.</summary>
        public string GetSessionForPath(string fullPath) => GetClipByFullPath(fullPath)?.Session;

        public List<string> GetAllSessions(string format)
            => Strings("SELECT DISTINCT Session FROM Clips WHERE Format = @f COLLATE NOCASE AND trim(Session) <> '' ORDER BY Session;", ("@f", format));

        public List<string> GetAllSessionsAllFormats()
            => Strings("SELECT DISTINCT Session FROM Clips WHERE trim(Session) <> '' ORDER BY Session;");

        /// <summary>One entry per session and format: its pages (rows), items and clip ids. A row
        /// without an item count (an unpaged clip) counts as one item.</summary>
        public List<SessionInfo> GetAllSessionsWithStats()
        {
            var map = new Dictionary<(string, string), SessionInfo>();
            var list = new List<SessionInfo>();
            using var cmd = Cmd("SELECT Session, Format, Id, ItemCount FROM Clips WHERE trim(Session) <> '' ORDER BY Session, Format, PageNumber, Id;");
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                var key = (r.GetString(0), r.GetString(1));
                if (!map.TryGetValue(key, out var info))
                {
                    info = new SessionInfo { SessionName = key.Item1, Format = key.Item2 };
                    map[key] = info;
                    list.Add(info);
                }
                info.ClipIds.Add(r.GetInt64(2));
                info.PageCount++;
                info.ItemCount += r.IsDBNull(3) ? 1 : r.GetInt32(3);
            }
            return list;
        }

        // ── Writes ───────────────────────────────────────────────────────
        /// <summary>Inserts the record and returns its new Id.</summary>
        public long InsertClip(ClipRecord c)
        {
            using var cmd = Cmd(@"
INSERT INTO Clips (Session, Category, Title, Summary, TagsJson, Importance, Format, Ext, Path, Hash, CreatedAt,
                   FullPath, LastModifiedUtc, PageNumber, ItemCount, IsPageComplete, MaxItems)
VALUES (@session, @category, @title, @summary, @tags, @importance, @format, @ext, @path, @hash, @created,
        @full, datetime('now'), @page, @items, @complete, @max);
SELECT last_insert_rowid();",
                ("@session", c.Session ?? ""), ("@category", c.Category ?? ""), ("@title", c.Title ?? ""),
                ("@summary", c.Summary ?? ""), ("@tags", c.TagsJson ?? "{}"), ("@importance", c.Importance ?? ""),
                ("@format", c.Format ?? ""), ("@ext", c.Ext ?? ""), ("@path", c.Path ?? ""),
                ("@hash", c.Hash ?? Array.Empty<byte>()), ("@created", c.CreatedAt), ("@full", c.FullPath),
                ("@page", c.PageNumber), ("@items", c.ItemCount), ("@complete", c.IsPageComplete), ("@max", c.MaxItems));
            c.Id = Convert.ToInt64(cmd.ExecuteScalar());
            return c.Id;
        }

        /// <summary>Updates every row stored at this path; an empty title keeps the stored one
        /// (as FenvetiaDb.UpdateClipByPath).</summary>
        public int UpdateClipByPath(string fullPath, string session, string category, string title, string summary)
            => Exec(@"UPDATE Clips SET Session = @s, Category = @c, Title = CASE WHEN @t = '' THEN Title ELSE @t END,
                      Summary = @m, LastModifiedUtc = datetime('now') WHERE FullPath = @p;",
                ("@s", session ?? ""), ("@c", category ?? ""), ("@t", title ?? ""), ("@m", summary ?? ""), ("@p", fullPath));

        public int UpdateClipById(long id, string session, string category, string title, string summary)
            => Exec(@"UPDATE Clips SET Session = @s, Category = @c, Title = @t, Summary = @m, LastModifiedUtc = datetime('now')
                      WHERE Id = @id;",
                ("@s", session ?? ""), ("@c", category ?? ""), ("@t", title ?? ""), ("@m", summary ?? ""), ("@id", id));

        /// <summary>Updates the one page row at (session, format, page). When several rows share
        /// those coordinates nothing is written and minus their count is returned.</summary>
        public int UpdatePageMetadata(string session, string format, int page, string newSession, string category, string title, string summary)
        {
            const string where = "WHERE Session = @s AND Format = @f COLLATE NOCASE AND PageNumber = @pg";
            using (var count = Cmd("SELECT COUNT(*) FROM Clips " + where + ";", ("@s", session), ("@f", format), ("@pg", page)))
            {
                int n = Convert.ToInt32(count.ExecuteScalar());
                if (n > 1) return -n;
            }
            return Exec(@"UPDATE Clips SET Session = @ns, Category = @c, Title = @t, Summary = @m, LastModifiedUtc = datetime('now') " + where + ";",
                ("@ns", newSession ?? ""), ("@c", category ?? ""), ("@t", title ?? ""), ("@m", summary ?? ""),
                ("@s", session), ("@f", format), ("@pg", page));
        }

        public bool UpdateClipTitleByFullPath(string fullPath, string title)
            => Exec("UPDATE Clips SET Title = @t, LastModifiedUtc = datetime('now') WHERE FullPath = @p;", ("@t", title ?? ""), ("@p", fullPath)) > 0;

        public bool UpdateClipPageNumberByFullPath(string fullPath, int pageNumber)
            => Exec("UPDATE Clips SET PageNumber = @n, LastModifiedUtc = datetime('now') WHERE FullPath = @p;", ("@n", pageNumber), ("@p", fullPath)) > 0;

        public int UpdatePageItemCount(long id, int itemCount, bool isComplete)
            => Exec("UPDATE Clips SET ItemCount = @n, IsPageComplete = @c, LastModifiedUtc = datetime('now') WHERE Id = @id;",
                ("@n", itemCount), ("@c", isComplete), ("@id", id));

        public int UpdatePageItemCountByPath(string fullPath, int itemCount, bool isComplete)
            => Exec("UPDATE Clips SET ItemCount = @n, IsPageComplete = @c, LastModifiedUtc = datetime('now') WHERE FullPath = @p;",
                ("@n", itemCount), ("@c", isComplete), ("@p", fullPath));

        /// <summary>Stores the SHA-1 of the file's new content (the hash DuplicateDetector compares).</summary>
        public int UpdateHashByFullPath(string fullPath, byte[] content)
            => Exec("UPDATE Clips SET Hash = @h, LastModifiedUtc = datetime('now') WHERE FullPath = @p;",
                ("@h", SHA1.HashData(content ?? Array.Empty<byte>())), ("@p", fullPath));

        public int DeleteClipById(long id) => Exec("DELETE FROM Clips WHERE Id = @id;", ("@id", id));

        /// <summary>Moves each row's media (its file and what describes it) so that the row
        /// current[i] then holds what the row desired[i] held. Rows keep their Id, session, format,
        /// date and page. One transaction: false, with nothing written, when a row is missing or
        /// the database refuses.</summary>
        public bool PermuteMedia(long[] current, long[] desired)
        {
            if (current == null || desired == null || current.Length != desired.Length) return false;
            string[] media = { "Category", "Title", "Summary", "TagsJson", "Importance", "Ext", "Path", "FullPath", "Hash" };
            using var tx = _cx.BeginTransaction();
            try
            {
                var taken = new List<object[]>();
                foreach (long id in desired)
                {
                    using var read = Cmd("SELECT " + string.Join(", ", media) + " FROM Clips WHERE Id = @id;", ("@id", id));
                    using var r = read.ExecuteReader();
                    if (!r.Read()) return false;
                    var values = new object[media.Length];
                    r.GetValues(values);
                    taken.Add(values);
                }
                string set = string.Join(", ", media.Select((c, k) => c + " = @v" + k));
                for (int i = 0; i < current.Length; i++)
                {
                    var args = media.Select((_, k) => ("@v" + k, taken[i][k])).Append(("@id", (object)current[i])).ToArray();
                    if (Exec("UPDATE Clips SET " + set + ", LastModifiedUtc = datetime('now') WHERE Id = @id;", args) != 1) return false;
                }
                tx.Commit();
                return true;
            }
            catch (SqliteException) { return false; }
        }

        /// <summary>Numbers the session's pages of this format 1..N again, in their current order.
        /// Returns how many rows changed number.</summary>
        public int CompactSessionPages(string session, string format)
        {
            int changed = 0;
            int n = 0;
            using var tx = _cx.BeginTransaction();
            foreach (var page in GetPagesForSession(session, format))
            {
                n++;
                if (page.PageNumber == n) continue;
                changed += Exec("UPDATE Clips SET PageNumber = @n WHERE Id = @id;", ("@n", n), ("@id", page.Id));
            }
            tx.Commit();
            return changed;
        }

        /// <summary>CompactSessionPages for every format the session holds.</summary>
        public int RenumberSessionPages(string session)
        {
            int changed = 0;
            foreach (var format in Strings("SELECT DISTINCT Format FROM Clips WHERE Session = @s;", ("@s", session)))
                changed += CompactSessionPages(session, format);
            return changed;
        }

        /// <summary>Renames a session. Renaming into an existing session merges: the moved pages
        /// are numbered after that session's last page of the same format.</summary>
        public int RenameSession(string oldName, string newName)
        {
            if (string.Equals(oldName, newName, StringComparison.Ordinal)) return 0;
            // Pages move first, while the target's rows are still the only ones named @new, so
            // every moved page is offset by the same last page number.
            using var tx = _cx.BeginTransaction();
            Exec(@"UPDATE Clips
   SET PageNumber = PageNumber + (SELECT COALESCE(MAX(c2.PageNumber), 0) FROM Clips c2
                                  WHERE c2.Session = @new AND c2.Format = Clips.Format)
 WHERE Session = @old AND PageNumber IS NOT NULL;", ("@new", newName ?? ""), ("@old", oldName ?? ""));
            int n = Exec("UPDATE Clips SET Session = @new, LastModifiedUtc = datetime('now') WHERE Session = @old;",
                ("@new", newName ?? ""), ("@old", oldName ?? ""));
            tx.Commit();
            return n;
        }
    }
}
