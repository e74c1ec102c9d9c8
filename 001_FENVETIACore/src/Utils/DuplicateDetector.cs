/*
 * Looks for content among the newest rows of the Clips table. First it compares the SHA-1 of the
 * bytes with each stored Hash, then it tries a case-insensitive title-and-summary match. Only up
 * to the horizon count of rows, taken by descending Id, are read per call. A byte match is
 * returned before any metadata match is tried.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;

namespace FENVETIA.Core.Utils
{
    /// <summary>Порівняння з останніми записами історії: за SHA1 вмісту, інакше за назвою й описом.</summary>
    public sealed class DuplicateDetector
    {
        private readonly SqliteConnection _cx;
        /// <summary>
        /// The constructor clamps this to at least 1, so 0 or a negative horizon reads one row.
        /// </summary>
        private readonly int _horizon;

        public DuplicateDetector(SqliteConnection cx, int horizon = 50)
        { _cx = cx ?? throw new ArgumentNullException(nameof(cx)); _horizon = horizon < 1 ? 1 : horizon; }

        /// <summary>Шукає дубль серед останніх записів; повертає статус і Id знайденого запису.</summary>
        public (DuplicateStatus Status, int ClipId) Check(byte[]? bytes, string? title, string? summary)
        {
            // Null bytes return None before any query, so the title and summary are not compared
            // either.
            if (bytes is null) return (DuplicateStatus.None, -1);
            byte[] hash;
            using (var sha = SHA1.Create()) hash = sha.ComputeHash(bytes);

            var recent = new System.Collections.Generic.List<(long Id, byte[] Hash, string Title, string Summary)>();
            const string sql = @"
                    SELECT Id, Hash, Title, Summary
                      FROM Clips
                  ORDER BY Id DESC
                     LIMIT @n;";
            using (var cm = _cx.CreateCommand())
            {
                cm.CommandText = sql;
                cm.Parameters.AddWithValue("@n", _horizon);
                using (var r = cm.ExecuteReader())
                    while (r.Read()) recent.Add((r.GetInt64(0),
                        r["Hash"] as byte[] ?? Array.Empty<byte>(), r.GetString(2), r.GetString(3)));
            }

            // A SHA-1 digest is 20 bytes. Rows are ordered newest first, so the most recent match
            // wins.
            var byteHit = recent.FirstOrDefault(r => r.Hash.Length == 20 && r.Hash.SequenceEqual(hash));
            // FirstOrDefault on a tuple yields Id 0 when nothing matches, so Id > 0 is the found
            // test.
            if (byteHit.Id > 0) return (DuplicateStatus.ByteEqual, (int)byteHit.Id);
            // A null title or summary is compared as an empty string.
            var metaHit = recent.FirstOrDefault(r =>
                r.Title.Equals(title ?? "", StringComparison.OrdinalIgnoreCase) &&
                r.Summary.Equals(summary ?? "", StringComparison.OrdinalIgnoreCase));
            if (metaHit.Id > 0) return (DuplicateStatus.MetaEqual, (int)metaHit.Id);
            return (DuplicateStatus.None, -1);
        }

        /// <summary>Лише статус, без Id.</summary>
        public DuplicateStatus CheckLegacy(byte[]? bytes, string? title, string? summary)
            => Check(bytes, title, summary).Status;
    }
}
