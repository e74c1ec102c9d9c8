using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using System.Text.Json;

namespace FENVETIA.Core.Services
{
    // =========================================================
    // FileSheetManager
    //
    // UI-agnostic owner of persisted per-slot file collections.
    // A "file sheet" is a saved set of file paths bound to one
    // (Page, Slot). Save replaces the current sheet for that slot;
    // Load returns the most recent one.
    //
    // No WPF types are referenced; this assembly stays UI-free.
    // =========================================================

    public sealed class FileSheetManager
    {
        private readonly SqliteConnection _cx;

        public FileSheetManager(SqliteConnection connection)
        {
            _cx = connection ?? throw new ArgumentNullException(nameof(connection));
        }

        public void Save(int page, int slot, string[] paths)
        {
            // A null list is stored as an empty sheet, so Load then returns an empty array rather
            // than null.
            if (paths == null) paths = Array.Empty<string>();
            // Enforce the collection cap at the data layer so no caller
            // can store an oversized collection.
            int cap = Config.FenvetiaLimits.MaxFileCollectionItems;
            // Paths past the cap are dropped from the end; with a cap of 100, a list of 120 keeps
            // its first 100.
            if (paths.Length > cap) Array.Resize(ref paths, cap);

            // The delete and the insert commit together; if either throws, disposing the
            // uncommitted transaction rolls back and the previous sheet stays.
            using var tx = _cx.BeginTransaction();

            // One current sheet per (Page, Slot): clear the previous
            // rows then insert.
            using (var del = _cx.CreateCommand())
            {
                // Microsoft.Data.Sqlite rejects commands on a connection with a pending
                // transaction unless they are given that transaction; the insert below needs the
                // same.
                del.Transaction = tx;
                del.CommandText =
                    "DELETE FROM FileSheets WHERE Page=$p AND Slot=$s;";
                del.Parameters.AddWithValue("$p", page);
                del.Parameters.AddWithValue("$s", slot);
                del.ExecuteNonQuery();
            }

            using (var ins = _cx.CreateCommand())
            {
                ins.Transaction = tx;
                ins.CommandText =
                    @"INSERT INTO FileSheets(Page,Slot,FilesJson,SavedAtUtc)
                      VALUES($p,$s,$j,datetime('now'));";
                ins.Parameters.AddWithValue("$p", page);
                ins.Parameters.AddWithValue("$s", slot);
                ins.Parameters.AddWithValue("$j",
                    JsonSerializer.Serialize(paths));
                ins.ExecuteNonQuery();
            }

            tx.Commit();
        }

        // Returns the most recently saved collection for a slot,
        // or null when no sheet exists.
        public string[]? Load(int page, int slot)
        {
            using var cmd = _cx.CreateCommand();
            cmd.CommandText =
                @"SELECT FilesJson FROM FileSheets
                    WHERE Page=$p AND Slot=$s
                    ORDER BY Id DESC
                    LIMIT 1;";
            cmd.Parameters.AddWithValue("$p", page);
            cmd.Parameters.AddWithValue("$s", slot);

            // ExecuteScalar yields null when no row matches, which becomes a null result.
            var json = cmd.ExecuteScalar() as string;
            return json is null ? null : JsonSerializer.Deserialize<string[]>(json);
        }

        public void Delete(int page, int slot)
        {
            using var cmd = _cx.CreateCommand();
            cmd.CommandText =
                "DELETE FROM FileSheets WHERE Page=$p AND Slot=$s;";
            cmd.Parameters.AddWithValue("$p", page);
            cmd.Parameters.AddWithValue("$s", slot);
            cmd.ExecuteNonQuery();
        }

        // Latest collection per slot on one page, ordered by slot.
        public List<(int Slot, string[] Paths)> GetCollectionsForPage(int page)
        {
            var result = new List<(int, string[])>();
            using var cmd = _cx.CreateCommand();
            // The correlated MAX(Id) keeps only the newest row per slot, even if older rows for
            // that slot are still present.
            cmd.CommandText =
                @"SELECT f.Slot, f.FilesJson
                    FROM FileSheets f
                    WHERE f.Page=$p
                      AND f.Id = (SELECT MAX(g.Id) FROM FileSheets g
                                  WHERE g.Page=f.Page AND g.Slot=f.Slot)
                    ORDER BY f.Slot;";
            cmd.Parameters.AddWithValue("$p", page);
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                int slot = rd.GetInt32(0);
                // A stored JSON null deserializes to null and is turned into an empty array.
                var paths = JsonSerializer.Deserialize<string[]>(rd.GetString(1))
                            ?? Array.Empty<string>();
                result.Add((slot, paths));
            }
            return result;
        }

        // File count for a slot's sheet (0 if none).
        public int GetFileCount(int page, int slot)
        {
            var paths = Load(page, slot);
            // Returns 0 both for a missing sheet and for an empty one.
            return paths?.Length ?? 0;
        }
    }
}
