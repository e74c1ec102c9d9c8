using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Data.Sqlite;
using FENVETIA.Core.Config;
using FENVETIA.Core.Storage.Sqlite;
using FENVETIA.Core.Utils;

namespace FENVETIA.Core.Services
{
    /// <summary>
    /// The periodic sweep of the Clips table. It removes rows whose file is gone (renumbering the
    /// pages of the sessions they left), and applies the retention limits to the clips saved
    /// outside any session: older than maxClipAge, past maxClipsPerFormat in their format, or past
    /// maxTotalClips overall (oldest go first). Clips filed in a session are never swept.
    /// </summary>
    public sealed class DatabaseMaintenanceService
    {
        private readonly SqliteConnection _cx;
        private readonly int _maxClipsPerFormat;
        private readonly int _maxTotalClips;
        private readonly TimeSpan _maxClipAge;

        public DatabaseMaintenanceService(SqliteConnection connection, int maxClipsPerFormat, int maxTotalClips, TimeSpan maxClipAge)
        {
            _cx = connection;
            _maxClipsPerFormat = maxClipsPerFormat;
            _maxTotalClips = maxTotalClips;
            _maxClipAge = maxClipAge;
        }

        /// <summary>Returns the number of rows removed. Errors are logged, not thrown.</summary>
        public int PerformMaintenance()
        {
            int removed = 0;
            try
            {
                var rows = new List<(long Id, string Session, string Format, string File, DateTime Created)>();
                using (var cmd = _cx.CreateCommand())
                {
                    cmd.CommandText = "SELECT Id, Session, Format, COALESCE(NULLIF(FullPath, ''), Path), CreatedAt FROM Clips ORDER BY CreatedAt DESC, Id DESC;";
                    using var r = cmd.ExecuteReader();
                    while (r.Read())
                        rows.Add((r.GetInt64(0), r.IsDBNull(1) ? "" : r.GetString(1), r.IsDBNull(2) ? "" : r.GetString(2),
                                  r.IsDBNull(3) ? "" : r.GetString(3), r.IsDBNull(4) ? DateTime.MinValue : r.GetDateTime(4)));
                }

                var db = new RecallEngineSqlite(_cx);
                var touched = new HashSet<(string, string)>();
                var perFormat = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                int kept = 0;
                DateTime cutoff = DateTime.UtcNow - _maxClipAge;
                string store = Path.GetFullPath(Path.Combine(DataRoot.Path, "ClipboardStore"));

                foreach (var c in rows)
                {
                    string file = DataRoot.FixPath(c.File);
                    bool missing = !File.Exists(file);
                    bool unfiled = string.IsNullOrWhiteSpace(c.Session);
                    int inFormat = perFormat.GetValueOrDefault(c.Format);
                    bool expired = unfiled && (c.Created < cutoff || inFormat >= _maxClipsPerFormat || kept >= _maxTotalClips);
                    if (!missing && !expired)
                    {
                        // Only unfiled clips count towards the caps they are held to.
                        if (unfiled) { perFormat[c.Format] = inFormat + 1; kept++; }
                        continue;
                    }

                    db.DeleteClipById(c.Id);
                    removed++;
                    if (!unfiled) touched.Add((c.Session, c.Format));
                    // A swept clip's own file goes too, but only a file inside the store.
                    if (!missing && Path.GetFullPath(file).StartsWith(store, StringComparison.OrdinalIgnoreCase))
                        File.Delete(file);
                }

                foreach (var (session, format) in touched)
                    db.CompactSessionPages(session, format);
                Logger.Log($"[Maintenance] checked {rows.Count} clip(s), removed {removed}");
            }
            catch (Exception ex)
            {
                Logger.Log("[Maintenance] failed: " + ex.Message);
            }
            return removed;
        }
    }
}
