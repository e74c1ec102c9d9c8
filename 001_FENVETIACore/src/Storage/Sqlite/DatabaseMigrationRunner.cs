/*
 * Brings an open store connection's schema up to date from the shipped SQL scripts and can check
 * that the result has every expected table and column. RunPendingAsync reads the versions already
 * recorded, turns foreign keys off, and hands that set to RunScripts, which applies each
 * unrecorded script in its own transaction and records it. Earlier scripts stay committed if a
 * later one fails. The method works synchronously and returns a finished task; any error comes
 * back as a failed MigrationResult with its message rather than as an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using FENVETIA.Core.Utils;

namespace FENVETIA.Core.Storage.Sqlite
{
    /// <summary>
    /// Runs the migration scripts that ship beside the program (Storage/Sqlite/Migrations/*.sql)
    /// in file-name order. A script's version is its name up to the first '_' ("005a" for
    /// 005a_GridShortcutsFormat.sql); each runs in its own transaction and is recorded in
    /// schema_migrations, the table FenvetiaDb.EnsureModernSchemaFallback also records into.
    /// </summary>
    public sealed class DatabaseMigrationRunner
    {
        private readonly SqliteConnection _cx;

        public static string ScriptsDir => Path.Combine(AppContext.BaseDirectory, "Storage", "Sqlite", "Migrations");

        public DatabaseMigrationRunner(SqliteConnection connection)
        {
            _cx = connection;
        }

        /// <summary>
        /// A missing scripts folder fails with count 0 before anything is written, so the
        /// schema_migrations table is not created in that case.
        /// </summary>
        public Task<MigrationResult> RunPendingAsync()
        {
            try
            {
                if (!Directory.Exists(ScriptsDir))
                    return Task.FromResult(new MigrationResult(false, 0, "migration scripts not found: " + ScriptsDir));

                Exec("CREATE TABLE IF NOT EXISTS schema_migrations (version TEXT PRIMARY KEY, applied_at TEXT NOT NULL DEFAULT (datetime('now')));");
                // Case-insensitive, so a recorded "005A" also counts as "005a". The set is read
                // once and is not updated while the scripts run.
                var applied = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                using (var cmd = _cx.CreateCommand())
                {
                    cmd.CommandText = "SELECT version FROM schema_migrations;";
                    using var r = cmd.ExecuteReader();
                    while (r.Read()) applied.Add(r.GetString(0));
                }

                // Scripts that rebuild a table copy rows the new foreign keys could refuse, so keys
                // are off while they run (SQLite's table-rebuild procedure) and restored after.
                bool fk;
                using (var cmd = _cx.CreateCommand())
                {
                    cmd.CommandText = "PRAGMA foreign_keys;";
                    fk = Convert.ToInt64(cmd.ExecuteScalar()) != 0;
                }
                Exec("PRAGMA foreign_keys=OFF;");
                try
                {
                    return Task.FromResult(new MigrationResult(true, RunScripts(applied)));
                }
                finally
                {
                    // Keys are turned back on only when they were on at the start, so a connection
                    // that began with them off is left off. This also runs when a script throws.
                    if (fk) Exec("PRAGMA foreign_keys=ON;");
                }
            }
            catch (Exception ex)
            {
                return Task.FromResult(new MigrationResult(false, 0, ex.Message));
            }
        }

        private int RunScripts(HashSet<string> applied)
        {
            int count = 0;
            // Ordinal order by file name: 005_x.sql, then 005a_x.sql, then 006_x.sql. A name with
            // no '_' is its own version.
            foreach (string file in Directory.GetFiles(ScriptsDir, "*.sql").OrderBy(Path.GetFileName, StringComparer.Ordinal))
            {
                string name = Path.GetFileNameWithoutExtension(file);
                string version = name.Split('_')[0];
                if (applied.Contains(version)) continue;

                using (var tx = _cx.BeginTransaction())
                {
                    try
                    {
                        // A script may hold several statements. Any error other than a duplicate
                        // column leaves this method; disposing the uncommitted transaction rolls
                        // the script back.
                        Exec(File.ReadAllText(file), tx);
                    }
                    catch (SqliteException ex) when (ex.Message.Contains("duplicate column name", StringComparison.OrdinalIgnoreCase))
                    {
                        // The column this script adds is already there (a new file gets it from
                        // the base CREATE TABLE): the change is present, so it is recorded.
                        tx.Rollback();
                        // The transaction is already rolled back, so the row is written outside
                        // any transaction. Passing tx here would fail because it is no longer
                        // pending.
                        Record(version, null);
                        Logger.Log($"DatabaseMigrationRunner: {name} already present - recorded");
                        count++;
                        continue;
                    }
                    // Recorded inside the same transaction, so a script and its version row commit
                    // together or not at all.
                    Record(version, tx);
                    tx.Commit();
                }
                Logger.Log($"DatabaseMigrationRunner: applied {name}");
                count++;
            }
            return count;
        }

        /// <summary>True when every table and column the migrations bring is present.</summary>
        public bool ValidateSchema()
        {
            var need = new Dictionary<string, string[]>
            {
                ["Clips"] = new[] { "Session", "Format", "Path", "Hash", "FullPath", "LastModifiedUtc", "PageNumber", "ItemCount", "IsPageComplete", "MaxItems" },
                ["schema_migrations"] = new[] { "version" },
                ["GridShortcuts"] = new[] { "Page", "Slot", "Format", "ClipId" },
                ["FileSheets"] = new[] { "FilesJson" },
                ["Categories"] = new[] { "CategoryKey", "Label", "LabelNorm", "Synonyms" },
            };
            // The check stops at the first table with a gap, so only that table's missing columns
            // are logged.
            foreach (var (table, columns) in need)
            {
                var have = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                using var cmd = _cx.CreateCommand();
                cmd.CommandText = "SELECT name FROM pragma_table_info($t);";
                cmd.Parameters.AddWithValue("$t", table);
                using (var r = cmd.ExecuteReader())
                    while (r.Read()) have.Add(r.GetString(0));
                var missing = columns.Where(c => !have.Contains(c)).ToList();
                if (missing.Count > 0)
                {
                    Logger.Log($"DatabaseMigrationRunner.ValidateSchema: {table} lacks {string.Join(", ", missing)}");
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// While a transaction is pending on the connection, Microsoft.Data.Sqlite requires the
        /// command to carry it. Calls made inside a transaction must therefore pass tx.
        /// </summary>
        private void Exec(string sql, SqliteTransaction tx = null)
        {
            using var cmd = _cx.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = sql;
            cmd.ExecuteNonQuery();
        }

        private void Record(string version, SqliteTransaction tx)
        {
            using var cmd = _cx.CreateCommand();
            cmd.Transaction = tx;
            // OR IGNORE lets a version that is already recorded pass without error; applied_at
            // takes its default time.
            cmd.CommandText = "INSERT OR IGNORE INTO schema_migrations(version) VALUES($v);";
            cmd.Parameters.AddWithValue("$v", version);
            cmd.ExecuteNonQuery();
        }
    }
}
