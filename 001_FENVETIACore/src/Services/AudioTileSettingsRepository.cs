/*
 * Stores per-tile audio settings as JSON in a SQLite table with one row per (session, format,
 * page, slot) key. The constructor creates the table and its unique index. Every public method
 * then opens its own connection under one shared lock, normalizes session and format the same way,
 * and logs failures instead of throwing. Save upserts through the unique index, Delete removes one
 * row, Load returns one settings object or null, and LoadForPage returns a page's settings keyed
 * by slot.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using FENVETIA.Core.Models;
using FENVETIA.Core.Storage;
using FENVETIA.Core.Utils;

namespace FENVETIA.Core.Services
{
    /// <summary>
    /// Per-tile <see cref="AudioTileSettings"/> persistence: AudioTileSettings
    /// table keyed by (Session, Format, Page, Slot).
    /// </summary>
    public sealed class AudioTileSettingsRepository
    {
        /// <summary>
        /// Database file path used to build every connection string; the constructor rejects null.
        /// </summary>
        private readonly string _dbPath;
        /// <summary>
        /// Serializes schema creation, reads and writes on this instance only; separate instances
        /// or processes are not coordinated by it.
        /// </summary>
        private readonly object _lock = new();

        public AudioTileSettingsRepository(string dbPath)
        {
            _dbPath = dbPath ?? throw new ArgumentNullException(nameof(dbPath));
            // Schema errors are logged rather than thrown, so construction still succeeds when the
            // database is unusable, and later calls then fail and log individually.
            EnsureSchema();
        }

        private SqliteConnection Open()
        {
            // The caller owns the returned connection and disposes it; each operation opens and
            // closes its own.
            var conn = new SqliteConnection($"Data Source={_dbPath}");
            Db.OpenKeyed(conn);
            return conn;
        }

        private void EnsureSchema()
        {
            lock (_lock)
            {
                try
                {
                    using var conn = Open();
                    using var cmd = conn.CreateCommand();
                    // The unique index on the four key columns is what the ON CONFLICT clause in
                    // Save targets, so it must exist before any upsert runs.
                    cmd.CommandText =
                        "CREATE TABLE IF NOT EXISTS AudioTileSettings ( " +
                        "Id INTEGER PRIMARY KEY AUTOINCREMENT, " +
                        "Session TEXT NOT NULL, " +
                        "Format TEXT NOT NULL DEFAULT 'WAV', " +
                        "Page INTEGER NOT NULL, " +
                        "Slot INTEGER NOT NULL, " +
                        "SettingsJson TEXT NOT NULL, " +
                        "SavedAtUtc TEXT NOT NULL DEFAULT (datetime('now')));" +
                        "CREATE UNIQUE INDEX IF NOT EXISTS idx_audiotilesettings_key " +
                        "ON AudioTileSettings (Session, Format, Page, Slot);";
                    cmd.ExecuteNonQuery();
                }
                catch (Exception ex) { Logger.Log("[AudioTileSettingsRepository] EnsureSchema failed: " + ex.Message); }
            }
        }

        /// <summary>
        /// Null becomes empty and surrounding whitespace is dropped, so " A " and "A" address the
        /// same row.
        /// </summary>
        private static string Norm(string s) => (s ?? string.Empty).Trim();

        /// <summary>UPSERT the settings for one (session, format, page, slot).</summary>
        public void Save(string session, string format, int page, int slot, AudioTileSettings settings)
        {
            // A null settings object is ignored without logging; removing a row goes through
            // Delete.
            if (settings == null) return;
            lock (_lock)
            {
                try
                {
                    using var conn = Open();
                    using var cmd = conn.CreateCommand();
                    cmd.CommandText =
                        "INSERT INTO AudioTileSettings (Session, Format, Page, Slot, SettingsJson, SavedAtUtc) " +
                        "VALUES (@s, @f, @p, @sl, @j, datetime('now')) " +
                        "ON CONFLICT(Session, Format, Page, Slot) DO UPDATE SET " +
                        "SettingsJson = excluded.SettingsJson, SavedAtUtc = datetime('now');";
                    cmd.Parameters.AddWithValue("@s", Norm(session));
                    // An empty or all-whitespace format is stored as "WAV", matching the column
                    // default, so "  " and "WAV" are one key. Delete, Load and LoadForPage apply
                    // the same rule so lookups match saved rows.
                    cmd.Parameters.AddWithValue("@f", Norm(format).Length == 0 ? "WAV" : Norm(format));
                    cmd.Parameters.AddWithValue("@p", page);
                    cmd.Parameters.AddWithValue("@sl", slot);
                    cmd.Parameters.AddWithValue("@j", settings.ToJson());
                    cmd.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    // The log shows the arguments as passed, before trimming or the "WAV"
                    // substitution.
                    Logger.Log($"[AudioTileSettingsRepository] Save({session}/{format}/{page}/{slot}) failed: {ex.Message}");
                }
            }
        }

        /// <summary>Remove the settings row for a tile (e.g. the slot was cleared).</summary>
        public void Delete(string session, string format, int page, int slot)
        {
            lock (_lock)
            {
                try
                {
                    using var conn = Open();
                    using var cmd = conn.CreateCommand();
                    cmd.CommandText =
                        "DELETE FROM AudioTileSettings WHERE Session=@s AND Format=@f AND Page=@p AND Slot=@sl;";
                    cmd.Parameters.AddWithValue("@s", Norm(session));
                    cmd.Parameters.AddWithValue("@f", Norm(format).Length == 0 ? "WAV" : Norm(format));
                    cmd.Parameters.AddWithValue("@p", page);
                    cmd.Parameters.AddWithValue("@sl", slot);
                    cmd.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    Logger.Log($"[AudioTileSettingsRepository] Delete({session}/{format}/{page}/{slot}) failed: {ex.Message}");
                }
            }
        }

        /// <summary>Load one tile's settings. Returns null when no row exists.</summary>
        public AudioTileSettings Load(string session, string format, int page, int slot)
        {
            lock (_lock)
            {
                try
                {
                    using var conn = Open();
                    using var cmd = conn.CreateCommand();
                    cmd.CommandText =
                        "SELECT SettingsJson FROM AudioTileSettings " +
                        "WHERE Session=@s AND Format=@f AND Page=@p AND Slot=@sl LIMIT 1;";
                    cmd.Parameters.AddWithValue("@s", Norm(session));
                    cmd.Parameters.AddWithValue("@f", Norm(format).Length == 0 ? "WAV" : Norm(format));
                    cmd.Parameters.AddWithValue("@p", page);
                    cmd.Parameters.AddWithValue("@sl", slot);
                    // ExecuteScalar yields null when no row matches, and the as-cast also gives
                    // null for a non-text value, so both cases end as a null result.
                    var json = cmd.ExecuteScalar() as string;
                    return json == null ? null : AudioTileSettings.FromJson(json);
                }
                catch (Exception ex)
                {
                    Logger.Log($"[AudioTileSettingsRepository] Load({session}/{format}/{page}/{slot}) failed: {ex.Message}");
                    // Errors also return null, so callers see a missing row and a failed read the
                    // same way.
                    return null;
                }
            }
        }

        /// <summary>Load every tile's settings for one (session, format, page), keyed by slot.</summary>
        public Dictionary<int, AudioTileSettings> LoadForPage(string session, string format, int page)
        {
            var result = new Dictionary<int, AudioTileSettings>();
            lock (_lock)
            {
                try
                {
                    using var conn = Open();
                    using var cmd = conn.CreateCommand();
                    cmd.CommandText =
                        "SELECT Slot, SettingsJson FROM AudioTileSettings " +
                        "WHERE Session=@s AND Format=@f AND Page=@p;";
                    cmd.Parameters.AddWithValue("@s", Norm(session));
                    cmd.Parameters.AddWithValue("@f", Norm(format).Length == 0 ? "WAV" : Norm(format));
                    cmd.Parameters.AddWithValue("@p", page);
                    // The page's slots are read in whatever order SQLite returns them; the
                    // dictionary key, not the order, identifies each tile.
                    using var r = cmd.ExecuteReader();
                    while (r.Read())
                    {
                        var slot = r.GetInt32(0);
                        // A NULL value is turned into an empty string before parsing, even though
                        // the column is declared NOT NULL.
                        var json = r.IsDBNull(1) ? "" : r.GetString(1);
                        // Assigning by indexer means a repeated slot would overwrite rather than
                        // throw, though the unique index allows only one row per slot.
                        result[slot] = AudioTileSettings.FromJson(json);
                    }
                }
                catch (Exception ex)
                {
                    // Because the dictionary is created outside the try, a failure partway through
                    // returns the slots already read, or an empty dictionary if nothing was read.
                    Logger.Log($"[AudioTileSettingsRepository] LoadForPage({session}/{format}/{page}) failed: {ex.Message}");
                }
            }
            return result;
        }
    }
}
