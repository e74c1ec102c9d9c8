/*
 * Stores JSON text in a SQLite table, one row per (Session, Format, Page) key, which the unique
 * index and the upsert in Save enforce. Each call opens its own connection inside the instance
 * lock, and any error is logged and swallowed: Save then writes nothing and Load returns null. The
 * constructor creates the schema first, and the global layout is kept under the sentinel session
 * at format TXT, page 0.
 */
using System;
using FENVETIA.Core.Storage;
using FENVETIA.Core.Utils;
using Microsoft.Data.Sqlite;

namespace FENVETIA.Core.Services
{
    /// <summary>
    /// Per TextPage helydoboz (Helydoboz) persistence — layout config JSON, keyed
    /// by database session / content format (TXT/URL) and page index, so each
    /// session carries its own helydoboz set independently.
    /// </summary>
    public sealed class TextPageSettingsRepository
    {
        /// <summary>Format-global helydoboz beállítások — azonos minden session-hoz. Sentinel kulcs, nem keverendő ténylegesen létező formátumakkal.</summary>
        public const string GlobalSession = "__GLOBAL__";
        private readonly string _dbPath;
        /// <summary>
        /// Serialises schema creation, saves and loads within this instance only; two instances on
        /// the same file do not share it.
        /// </summary>
        private readonly object _lock = new();

        public TextPageSettingsRepository(string dbPath)
        {
            _dbPath = dbPath ?? throw new ArgumentNullException(nameof(dbPath));
            // Runs before any Save or Load. If it fails, the error is only logged, and later calls
            // fail and log in turn.
            EnsureSchema();
        }

        private SqliteConnection Open()
        {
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
                    // The unique index on (Session, Format, Page) is the conflict target of the
                    // upsert in Save; without it that statement would fail.
                    cmd.CommandText = @"
CREATE TABLE IF NOT EXISTS TextPageSettings (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Session TEXT NOT NULL,
    Format TEXT NOT NULL DEFAULT 'TXT',
    Page INTEGER NOT NULL,
    SettingsJson TEXT NOT NULL,
    SavedAtUtc TEXT NOT NULL DEFAULT (datetime('now'))
);
CREATE UNIQUE INDEX IF NOT EXISTS idx_textpagesettings_key
    ON TextPageSettings (Session, Format, Page);";
                    cmd.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    Logger.Log("[TextPageSettingsRepository] EnsureSchema failed: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Null becomes "" and surrounding spaces go, so " A " and "A" address the same row.
        /// </summary>
        private static string Norm(string? s) => (s ?? string.Empty).Trim();
        /// <summary>
        /// Null, "" or blank gives "TXT"; " url " gives "url". Case is kept, so "URL" and "url" are
        /// different keys.
        /// </summary>
        private static string Fmt(string? f) => Norm(f).Length == 0 ? "TXT" : Norm(f);

        public void Save(string session, string? format, int page, string json)
        {
            // A null json returns without writing, since SettingsJson is NOT NULL.
            if (json == null) return;
            lock (_lock)
            {
                try
                {
                    using var conn = Open();
                    using var cmd = conn.CreateCommand();
                    // An existing key keeps its row Id and gets new JSON and a new timestamp.
                    cmd.CommandText = @"
INSERT INTO TextPageSettings (Session, Format, Page, SettingsJson, SavedAtUtc)
VALUES (@s, @f, @p, @j, datetime('now'))
ON CONFLICT(Session, Format, Page) DO UPDATE SET
    SettingsJson = excluded.SettingsJson,
    SavedAtUtc = datetime('now');";
                    cmd.Parameters.AddWithValue("@s", Norm(session));
                    cmd.Parameters.AddWithValue("@f", Fmt(format));
                    cmd.Parameters.AddWithValue("@p", page);
                    cmd.Parameters.AddWithValue("@j", json);
                    cmd.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    Logger.Log($"[TextPageSettingsRepository] Save({session}/{format}/{page}) failed: {ex.Message}");
                }
            }
        }

        public string? Load(string session, string? format, int page)
        {
            lock (_lock)
            {
                try
                {
                    using var conn = Open();
                    using var cmd = conn.CreateCommand();
                    cmd.CommandText = @"SELECT SettingsJson FROM TextPageSettings WHERE Session=@s AND Format=@f AND Page=@p LIMIT 1;";
                    cmd.Parameters.AddWithValue("@s", Norm(session));
                    cmd.Parameters.AddWithValue("@f", Fmt(format));
                    cmd.Parameters.AddWithValue("@p", page);
                    // With no matching row, ExecuteScalar yields null, so a missing entry also
                    // reads as null.
                    return cmd.ExecuteScalar() as string;
                }
                catch (Exception ex)
                {
                    // An error also gives null, so the caller cannot tell a failed read from a key
                    // that was never saved.
                    Logger.Log($"[TextPageSettingsRepository] Load({session}/{format}/{page}) failed: {ex.Message}");
                    return null;
                }
            }
        }

        /// <summary>Format-global elrendezés mentése (minden session).</summary>
        public void SaveGlobal(string json) => Save(GlobalSession, "TXT", 0, json);

        /// <summary>Format-global elrendezés betöltése; null, ha nincs mentve.</summary>
        public string? LoadGlobal() => Load(GlobalSession, "TXT", 0);
    }
}
