/*
 * Holds the main window's session administration handlers: wiping the whole data store (with an
 * optional full copy of the data folder first), deleting one session's rows and stored files,
 * loading a session into a format container, renaming or merging sessions, and starting a new
 * session. Each database step opens its own connection on the path from GetDbPath through
 * Db.OpenKeyed, and the connection is disposed before the next step. The destructive handlers ask
 * through message boxes first and return before changing anything unless every prompt is answered
 * Yes. Afterwards they clear the shared deck state (_live, CCCollection, _recall, _grid and the
 * session lock) and the metadata boxes, so the UI keeps no tiles for rows that no longer exist.
 * Start Fresh calls BuildStartFreshSummary, StartFreshBackupPath and CopyDirectorySafe in that
 * order, and MaterializeFileCollection copies a file-collection payload's source files into the
 * store.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using FENVETIA.Core;
using FENVETIA.Core.Capture;          // ClipboardPayload
using FENVETIA.Core.Services;
using FENVETIA.Core.Models;
using Microsoft.Data.Sqlite;
using FENVETIA.Core.Security;
using FENVETIA.Core.Storage;
using FENVETIA.Core.Storage.Sqlite;
using FENVETIA.Core.Utils;
using FENVETIA.Core.Validation;
using FENVETIA.UI;
using FENVETIA.UI.Containers;
using FENVETIA.Core.Recall;
using System.Diagnostics;
using System.Media;
using Microsoft.Win32;
using FENVETIA.Core.Config;
using FENVETIA.UI.Models;
using FENVETIA.UI.Dialogs;
using FENVETIA.UI.Services;



namespace FENVETIA.UI
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Runs three prompts in a fixed order: a summary of what will be lost, a Yes/No/Cancel
        /// backup choice, then a final confirmation. Any answer other than the one that continues
        /// returns before any data is touched. Only after the last Yes does it stop autosave, take
        /// the optional backup, empty every table, delete the ClipboardStore folder and clear both
        /// the persisted state and the in-memory state.
        /// </summary>
        private void FreshBtn_Click(object sender, RoutedEventArgs e)
        {
            FENVETIA.Core.Utils.Logger.Log("[StartFreshBtn] ENTRY");

            // The summary is read before any prompt is shown. If the database can't be read it
            // comes back as a one-line fallback, so the dialog still opens.
            string summary = BuildStartFreshSummary();

            var step1 = KolateMessageBox.Show(
                "START FRESH will clear the ENTIRE Kolate store:\n\n" + summary + "\n" +
                "  • all files in the ClipboardStore\n" +
                "  • grid assignments, search history and checked tiles\n\n" +
                "Your activation is kept.\n\n" +
                "Continue?",
                "Start Fresh - Kolate",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            if (step1 != MessageBoxResult.Yes)
            {
                FENVETIA.Core.Utils.Logger.Log("[StartFreshBtn] Cancelled (summary)");
                return;
            }

            // ── Backup prompt — YesNoCancel ──────────────────────────────
            string backupPath = StartFreshBackupPath();
            // backupName and currentName are only used in the prompt text. They tell the user
            // which folder to rename back to restore the backup.
            string backupName = Path.GetFileName(backupPath);
            string currentName = new DirectoryInfo(FENVETIA.Core.Config.DataRoot.Path).Name;

            var backupChoice = KolateMessageBox.Show(
                "Back up the WHOLE database first?  (recommended)\n\n" +
                "Yes  =  archive a full copy as:\n" +
                "           \"" + backupName + "\"\n" +
                "           (restore later by renaming it back to \"" + currentName + "\")\n\n" +
                "No   =  clear WITHOUT a backup\n" +
                "Cancel =  abort Start Fresh",
                "Start Fresh - Back up first?",
                MessageBoxButton.YesNoCancel,
                MessageBoxImage.Question);

            if (backupChoice == MessageBoxResult.Cancel)
            {
                FENVETIA.Core.Utils.Logger.Log("[StartFreshBtn] Cancelled (backup prompt)");
                return;
            }
            // Cancel has already returned, so at this point No means "wipe without a backup" and
            // Yes means "back up first".
            bool wantsBackup = backupChoice == MessageBoxResult.Yes;

            var confirm = KolateMessageBox.Show(
                wantsBackup
                    ? "A full backup will be made first, then the store will be cleared.\n\nContinue?"
                    : "No backup will be made.\nThis cannot be undone.\n\nContinue?",
                "Start Fresh - Kolate",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            if (confirm != MessageBoxResult.Yes)
            {
                FENVETIA.Core.Utils.Logger.Log("[StartFreshBtn] Cancelled (final)");
                return;
            }

            // Everything after the final confirmation runs under this try. The steps are not
            // rolled back, so an exception part way through leaves the earlier steps done and
            // reports the error on the status strip with a red lamp.
            try
            {
                // Stop autosave so nothing fights us mid-wipe.
                if (AutoSaveToggle != null)
                    AutoSaveToggle.IsChecked = false;

                // The same database path is used for the WAL checkpoint connection and for the
                // wipe connection.
                string dbPath = GetDbPath();

                // 0) Backup FIRST — full copy if the user asked for one.
                if (wantsBackup)
                {
                    // A failed backup does not stop silently. The user is asked whether to wipe
                    // anyway, and anything but Yes returns before any table or file is deleted, so
                    // the store stays as it was.
                    try
                    {
                        // 0a) Checkpoint the WAL so the .db file alone is complete.
                        using (var ckConn = new SqliteConnection($"Data Source={dbPath};Cache=Shared"))
                        {
                            // Every connection in this file is opened through Db.OpenKeyed rather
                            // than a plain Open call before any command runs on it.
                            FENVETIA.Core.Storage.Db.OpenKeyed(ckConn);
                            using (var ckCmd = ckConn.CreateCommand())
                            {
                                ckCmd.CommandText = "PRAGMA wal_checkpoint(TRUNCATE);";
                                // A failed checkpoint is ignored. The folder copy that follows
                                // still takes the -wal and -shm files as they are, so pages not
                                // yet checkpointed travel with the backup.
                                try { ckCmd.ExecuteNonQuery(); } catch { }
                            }
                        }

                        // 0b) Copy the live DataRoot folder verbatim (db + wal + shm
                        //     + ClipboardStore + FileCollections) — sharing-tolerant.
                        CopyDirectorySafe(FENVETIA.Core.Config.DataRoot.Path, backupPath);

                        // The backup folder is a sibling of DataRoot (see StartFreshBackupPath),
                        // so copying DataRoot never copies into itself.
                        FENVETIA.Core.Utils.Logger.Log("[StartFreshBtn] Backup created: " + backupPath);
                        // This interim text is shown while the wipe runs and is replaced by the
                        // success or failure message at the end.
                        StatusStrip.Text = "Start Fresh: full backup created - clearing store…";
                    }
                    catch (Exception backupEx)
                    {
                        FENVETIA.Core.Utils.Logger.Log("[StartFreshBtn] Backup failed: " + backupEx.Message);
                        var proceed = KolateMessageBox.Show(
                            "The backup could not be completed:\n\n" + backupEx.Message +
                            "\n\nClear the store anyway, WITHOUT a backup?",
                            "Start Fresh - Backup failed",
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Warning);
                        // Declining here ends the handler with nothing deleted. A Yes drops
                        // through to the wipe as if No had been chosen at the backup prompt.
                        if (proceed != MessageBoxResult.Yes)
                        {
                            FENVETIA.Core.Utils.Logger.Log("[StartFreshBtn] Aborted after backup failure");
                            return;
                        }
                    }
                }

                // 1) Empty every table, then VACUUM (which cannot run inside a
                //    transaction) to reclaim the space.
                using (var conn = new SqliteConnection($"Data Source={dbPath}"))
                {
                    // The wipe gets its own connection, which is disposed before the
                    // ClipboardStore files are deleted below.
                    FENVETIA.Core.Storage.Db.OpenKeyed(conn);

                    // 1a) List the user tables.
                    var tables = new List<string>();
                    // Table names come from sqlite_master, leaving out SQLite's own tables whose
                    // names begin with sqlite_. The reader is drained into a list and closed
                    // before any DELETE runs on the same connection.
                    using (var listCmd = conn.CreateCommand())
                    {
                        listCmd.CommandText =
                            "SELECT name FROM sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite_%';";
                        using (var r = listCmd.ExecuteReader())
                            while (r.Read()) tables.Add(r.GetString(0));
                    }

                    foreach (var table in tables)
                    {
                        using (var delCmd = conn.CreateCommand())
                        {
                            // Table names can't be bound as parameters, so each name is wrapped in
                            // double quotes with inner quotes doubled: a table named a"b becomes
                            // "a""b". DELETE removes the rows but keeps the schema. No transaction
                            // is opened, so each DELETE commits on its own.
                            delCmd.CommandText = $"DELETE FROM \"{table.Replace("\"", "\"\"")}\";";
                            int rows = delCmd.ExecuteNonQuery();
                            FENVETIA.Core.Utils.Logger.Log($"[StartFreshBtn] Emptied table '{table}' ({rows} rows)");
                        }
                    }

                    // 1b) Reclaim disk space (outside any transaction).
                    using (var vacCmd = conn.CreateCommand())
                    {
                        // VACUUM rebuilds the database file to give back the space freed by the
                        // deletes. It can't run inside a transaction, and none is open on this
                        // connection.
                        vacCmd.CommandText = "VACUUM;";
                        vacCmd.ExecuteNonQuery();
                    }
                }

                // 2) Delete every stored file, then rebuild an empty store dir.
                string storeDir = Path.Combine(FENVETIA.Core.Config.DataRoot.Path, "ClipboardStore");
                // The recursive delete also takes the FileCollections folders that
                // MaterializeFileCollection creates under ClipboardStore. A failure is only
                // logged, and CreateDirectory then makes sure the folder exists (doing nothing if
                // it survived the delete).
                try { if (Directory.Exists(storeDir)) Directory.Delete(storeDir, true); }
                catch (Exception ioEx) { FENVETIA.Core.Utils.Logger.Log("[StartFreshBtn] Store delete: " + ioEx.Message); }
                try { Directory.CreateDirectory(storeDir); } catch { }

                // 3) Clear the persisted tile selections too.
                try { TileSelectionStore.ClearAll(); } catch { }

                // 4) Clear every bit of in-memory state the UI was showing.
                CCCollection.Clear();
                // With the database empty, the in-memory format containers, recall state and grid
                // are cleared as well, and the grid is repainted so no tile points at a deleted
                // row.
                _live.Clear();
                _recall.Clear();
                _grid.Clear();
                RepaintGrid();
                // The shortcut manager is given GridPageIndex plus one, so index 0 refreshes page
                // 1. Any failure here is ignored.
                try { _gridShortcutManager.RefreshForPage(_ui.GridPageIndex + 1); } catch { }

                // The metadata boxes and their reminder labels are blanked. Each reminder label is
                // null-checked before it is written.
                SessionBox.Text = "";
                CategoryBox.Text = "";
                TitleBox.Text = "";
                CommentsBox.Text = "";
                if (SessionReminder != null) SessionReminder.Text = "";
                if (CategoryReminder != null) CategoryReminder.Text = "";
                if (TitleReminder != null) TitleReminder.Text = "";
                if (SummaryReminder != null) SummaryReminder.Text = "";
                if (CommentsDisplay != null) CommentsDisplay.Text = "";
                // An empty path and id -1 mark that no clip is current.
                _currentClipPath = string.Empty;
                _currentClipId = -1;

                // Forget the last session so a restart doesn't try to restore it.
                _ui.LastSession = "";
                // The cleared LastSession is written out straight away, so the stored UI state
                // matches the empty store even if the app closes next.
                FENVETIA.UI.Services.PersistenceService.Save(_ui);

                // The session dropdown is reloaded from the now-empty database.
                LoadSessionDropdown("TXT");

                StatusStrip.Text = wantsBackup
                    ? "Start Fresh: store cleared - full backup archived as \"" + backupName + "\". Name a NEW session."
                    : "Start Fresh: store cleared - name a NEW session and start saving.";
                // The green lamp and status text are set only after every step above has finished
                // without throwing.
                Lamp.Background = Brushes.Green;
                FENVETIA.Core.Utils.Logger.Log("[StartFreshBtn] SUCCESS: store wiped (backup=" + wantsBackup + ")");
            }
            catch (Exception ex)
            {
                FENVETIA.Core.Utils.Logger.Log("[StartFreshBtn] ERROR: " + ex.Message);
                StatusStrip.Text = "Start fresh failed: " + ex.Message;
                Lamp.Background = Brushes.Red;
            }

            FENVETIA.Core.Utils.Logger.Log("[StartFreshBtn] EXIT");
        }

        /// <summary>
        /// Deletes one session: reads its per-format counts and file paths, asks for confirmation,
        /// deletes the files that sit inside ClipboardStore, deletes its Clips rows and vacuums,
        /// then resets the deck and releases the session lock. The finally block calls HideBusy on
        /// every exit, including the early returns that happen before ShowBusy.
        /// </summary>
        private void DelSessionBtn_Click(object sender, RoutedEventArgs e)
        {
            string sessionName = (SessionBox.Text ?? "").Trim();
            FENVETIA.Core.Utils.Logger.Log("[DelSessionBtn] ENTRY: Session=\"" + sessionName + "\"");
            FlashButton(DelSessionBtn);

            // A blank or whitespace-only session box ends here, before any database access.
            if (sessionName.Length == 0)
            {
                FENVETIA.Core.Utils.Logger.Log("[DelSessionBtn] EXIT: no session selected");
                StatusStrip.Text = "Del Session: no session is selected.";
                return;
            }

            try
            {
                string dbPath = GetDbPath();

                // ── 1) What is in the session: a per-format entry breakdown ──
                var breakdown = new List<string>();
                var filePaths = new List<string>();
                long total = 0;
                using (var conn = new SqliteConnection($"Data Source={dbPath};Cache=Shared"))
                {
                    FENVETIA.Core.Storage.Db.OpenKeyed(conn);

                    using (var cmd = conn.CreateCommand())
                    {
                        // UPPER(COALESCE(Format,'?')) groups formats regardless of case and puts
                        // NULL formats under "?". GROUP BY 1 and ORDER BY 1 refer to that first
                        // column. For example, rows txt, TXT and NULL give "?: 1 entry" and "TXT:
                        // 2 entries". The session match is an exact comparison.
                        cmd.CommandText =
                            "SELECT UPPER(COALESCE(Format,'?')), COUNT(*) FROM Clips WHERE Session = @s " +
                            "GROUP BY 1 ORDER BY 1;";
                        cmd.Parameters.AddWithValue("@s", sessionName);
                        using (var r = cmd.ExecuteReader())
                        {
                            while (r.Read())
                            {
                                long n = r.GetInt64(1);
                                total += n;
                                // The noun is built from "entr" plus "y" when n is 1 and "ies"
                                // otherwise, giving "1 entry" and "2 entries".
                                breakdown.Add($"    • {r.GetString(0)}: {n} entr{(n == 1 ? "y" : "ies")}");
                            }
                        }
                    }

                    using (var cmd = conn.CreateCommand())
                    {
                        // Both queries run before anything is deleted, so filePaths lists exactly
                        // the files of the rows that will be removed.
                        cmd.CommandText = "SELECT FullPath FROM Clips WHERE Session = @s AND FullPath IS NOT NULL;";
                        cmd.Parameters.AddWithValue("@s", sessionName);
                        using (var r = cmd.ExecuteReader())
                            while (r.Read()) if (!r.IsDBNull(0)) filePaths.Add(r.GetString(0));
                    }
                }

                // A session with no rows returns without a prompt. The finally block still calls
                // HideBusy.
                if (total == 0)
                {
                    StatusStrip.Text = "Del Session: session \"" + sessionName + "\" has no saved entries.";
                    return;
                }

                // ── 2) Explicit breakdown + confirm (destructive) ────────────
                var confirm = KolateMessageBox.Show(
                    "DELETE SESSION \"" + sessionName + "\" only?\n\n" +
                    string.Join("\n", breakdown) + "\n    ──────────────\n" +
                    $"    • TOTAL: {total} entr{(total == 1 ? "y" : "ies")}\n\n" +
                    "Every entry above and its stored files are removed.\n" +
                    "Other sessions are NOT touched.\n\n" +
                    "This cannot be undone. Continue?",
                    "Del Session - Kolate",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);
                // Any answer but Yes returns with no file or row removed.
                if (confirm != MessageBoxResult.Yes)
                {
                    FENVETIA.Core.Utils.Logger.Log("[DelSession] cancelled");
                    return;
                }

                ShowBusy("Deleting session… please wait");

                // ── 3) Remove this session's stored files (never touches others) ──
                string storeRoot = Path.GetFullPath(Path.Combine(FENVETIA.Core.Config.DataRoot.Path, "ClipboardStore"));
                int filesDeleted = 0;
                foreach (var fp in filePaths)
                {
                    try
                    {
                        string full = Path.GetFullPath(fp);
                        // Paths that don't resolve under ClipboardStore (case-insensitive prefix)
                        // are skipped and their files are left on disk. For example, a row
                        // pointing at a file in a user's own folder keeps that file.
                        if (!full.StartsWith(storeRoot, StringComparison.OrdinalIgnoreCase)) continue;
                        if (System.IO.File.Exists(full)) { System.IO.File.Delete(full); filesDeleted++; }
                        // The per-WAV entry keyed by the full path is removed even when the file
                        // was already missing.
                        TileSelectionStore.Wav.Remove(full);   // drop any persisted per-WAV choice
                    }
                    catch (Exception fileEx)
                    {
                        // A failure on one file is logged and the loop moves on to the next, so
                        // one locked file doesn't stop the rest.
                        FENVETIA.Core.Utils.Logger.Log("[DelSession] file '" + fp + "': " + fileEx.Message);
                    }
                }
                // The tile selection store is saved once, after every removal in the loop.
                TileSelectionStore.Save();

                // ── 4) Delete ONLY this session's rows + reclaim space ────────
                int removed;
                using (var conn = new SqliteConnection($"Data Source={dbPath}"))
                {
                    FENVETIA.Core.Storage.Db.OpenKeyed(conn);
                    using (var cmd = conn.CreateCommand())
                    {
                        // The same exact session match as the count query. removed holds the
                        // number of rows actually deleted, which the status message reports.
                        cmd.CommandText = "DELETE FROM Clips WHERE Session = @s;";
                        cmd.Parameters.AddWithValue("@s", sessionName);
                        removed = cmd.ExecuteNonQuery();
                    }
                    // VACUUM runs on this connection after the delete, outside any transaction, to
                    // shrink the file.
                    using (var vac = conn.CreateCommand()) { vac.CommandText = "VACUUM;"; vac.ExecuteNonQuery(); }
                }

                // 5) Clear the deleted session off the UI.
                _recall.Clear();
                SessionBox.Text = "";
                CategoryBox.Text = "";
                TitleBox.Text = "";
                CommentsBox.Text = "";
                if (SessionReminder != null) SessionReminder.Text = "";
                _currentClipPath = string.Empty;
                _currentClipId = -1;
                // The dropdown is reloaded so the deleted session no longer appears in it.
                LoadSessionDropdown("TXT");

                // Drop the open deck's containers and the session claim, so
                // the deleted session's page buttons and its working area
                // don't linger with the session cleared.
                _focusedContainer = null;
                _expandedContainer = null;
                _recall.Clear();
                _grid.Clear();
                RepaintGrid();
                CCCollection.Clear();
                _live.Clear();
                // The session lock is released, and the fields recording which session was locked
                // and which session the deck belongs to are reset. A later pick therefore starts
                // from a clean state.
                _sessionLock.UnlockSession();
                _lastLockedSession = null;
                _deckSession = string.Empty;
                FENVETIA.Core.Utils.Logger.Log("[DelSession] Deck cleared - no containers or page selectors remain; session lock released");

                // The status reports rows and files separately, because files outside
                // ClipboardStore or already missing are not counted in filesDeleted.
                StatusStrip.Text =
                    $"Del Session: \"{sessionName}\" removed - {removed} entr{(removed == 1 ? "y" : "ies")}, {filesDeleted} stored file(s). " +
                    "Pick or name another session.";
                Lamp.Background = Brushes.Green;
                FENVETIA.Core.Utils.Logger.Log($"[DelSession] '{sessionName}': {removed} rows, {filesDeleted} files");
            }
            catch (Exception ex)
            {
                FENVETIA.Core.Utils.Logger.Log("[DelSession] ERROR: " + ex.Message);
                StatusStrip.Text = "Del Session failed: " + ex.Message;
                Lamp.Background = Brushes.Red;
            }
            finally { HideBusy(); }
        }

        /// <summary>
        /// Builds the per-format entry breakdown + total shown in the Start
        /// Fresh confirmation. Returns a small line if the database can't be
        /// read, so the flow never blocks on a summary failure.
        /// </summary>
        private string BuildStartFreshSummary()
        {
            // Counts entries per format across every session, using the same grouping as the
            // per-session count in DelSessionBtn_Click. Any exception, such as a missing Clips
            // table, gives a fallback line instead of stopping the Start Fresh flow.
            try
            {
                string dbPath = GetDbPath();
                var lines = new List<string>();
                long total = 0;

                using (var conn = new SqliteConnection($"Data Source={dbPath};Cache=Shared"))
                {
                    FENVETIA.Core.Storage.Db.OpenKeyed(conn);
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText =
                            "SELECT UPPER(COALESCE(Format,'?')) AS F, COUNT(*) FROM Clips GROUP BY F ORDER BY F;";
                        using (var r = cmd.ExecuteReader())
                        {
                            while (r.Read())
                            {
                                // The IsDBNull check maps a NULL column to "?", the same label
                                // COALESCE gives a NULL format.
                                string fmt = r.IsDBNull(0) ? "?" : r.GetString(0);
                                long n = r.GetInt64(1);
                                total += n;
                                lines.Add($"    • {fmt}: {n} entr{(n == 1 ? "y" : "ies")}");
                            }
                        }
                    }
                }

                // An empty Clips table gives a single "(no saved entries)" line with no total.
                if (lines.Count == 0) return "  • (no saved entries)\n";
                string body = string.Join("\n", lines);
                // Lines come in alphabetical format order, followed by a rule and the total. For
                // example, TXT 3 and PNG 1 give "PNG: 1 entry", "TXT: 3 entries", then "TOTAL: 4
                // entries".
                return body + $"\n    ──────────────\n    • TOTAL: {total} entr{(total == 1 ? "y" : "ies")}\n";
            }
            catch (Exception ex)
            {
                FENVETIA.Core.Utils.Logger.Log("[StartFreshBtn] summary failed: " + ex.Message);
                // The fallback ends with a newline, like the normal result, so the prompt text
                // around it lines up the same way.
                return "  • (could not read entry counts)\n";
            }
        }

        // ══════════════════════════════════════════════════════════════════
        // FILE COLLECTION - materialize an external sheet into the vault
        // ══════════════════════════════════════════════════════════════════

        /// <summary>
        /// FILE COLLECTION captured a bare JSON string[] of SOURCE paths
        /// (clipboard / drag / Uri list) - paths that may later be deleted or
        /// renamed. Copy each still-existing source into a dedicated vault
        /// folder and rewrite the sheet with the copied paths, so the sheet
        /// is self-contained.
        /// </summary>
        private static FENVETIA.Core.Capture.ClipboardPayload MaterializeFileCollection(
            FENVETIA.Core.Capture.ClipboardPayload p)
        {
            // Any failure outside the per-file loop, such as bytes that are not a JSON string
            // array, is caught below and the original payload is returned unchanged.
            try
            {
                // A JSON null deserializes to null and is replaced by an empty array. An empty
                // list returns the original payload without creating a folder.
                var paths = System.Text.Json.JsonSerializer
                    .Deserialize<string[]>(p.Bytes) ?? Array.Empty<string>();
                if (paths.Length == 0) return p;

                // Each call gets its own folder under ClipboardStore/FileCollections, named FC_
                // plus the local time down to milliseconds. Start Fresh deletes these folders
                // along with the rest of ClipboardStore.
                string dest = Path.Combine(FENVETIA.Core.Config.DataRoot.Path, "ClipboardStore", "FileCollections",
                    "FC_" + DateTime.Now.ToString("yyyyMMddHHmmssfff"));
                Directory.CreateDirectory(dest);

                // stored is index-aligned with paths, so the rewritten sheet keeps the original
                // order and length. An entry that is not copied keeps its source path.
                var stored = new string[paths.Length];
                int copied = 0;
                for (int i = 0; i < paths.Length; i++)
                {
                    var src = paths[i];
                    try
                    {
                        // A source that no longer exists keeps its original path, so the sheet
                        // doesn't lose the entry.
                        if (!System.IO.File.Exists(src)) { stored[i] = src; continue; }   // already gone - keep the record
                        string name = Path.GetFileName(src);
                        string target = Path.Combine(dest, name);
                        // Suffixes start at 2 and count up until a free name is found. If
                        // report.txt is taken, the next copy becomes report_2.txt, then
                        // report_3.txt.
                        int n = 2;
                        while (System.IO.File.Exists(target))   // two members of a mixed selection can share a name
                            target = Path.Combine(dest,
                                Path.GetFileNameWithoutExtension(name) + $"_{n++}" + Path.GetExtension(name));
                        // The copy goes through MediaVault.CopyIn rather than File.Copy. The sheet
                        // then records the path inside the vault folder.
                        FENVETIA.Core.Security.MediaVault.CopyIn(src, target);
                        stored[i] = target;
                        copied++;
                    }
                    catch (Exception ex)
                    {
                        // Errors are caught per file, so one unreadable source leaves the other
                        // copies in place.
                        FENVETIA.Core.Utils.Logger.Log("[FileCollection] copy '" + src + "': " + ex.Message);
                        stored[i] = src;   // keep the original path rather than lose the record
                    }
                }
                FENVETIA.Core.Utils.Logger.Log($"[FileCollection] materialized {copied}/{paths.Length} file(s) into {dest}");

                // The new payload replaces the bytes with the JSON of the stored paths and keeps
                // the original title, summary and file path.
                var bytes = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(stored);
                return new FENVETIA.Core.Capture.ClipboardPayload(
                    bytes, "filecoll", "FILECOLLECTION", p.Title, p.Summary, p.FilePath);
            }
            catch (Exception ex)
            {
                FENVETIA.Core.Utils.Logger.Log("[FileCollection] materialize failed - saving original sheet: " + ex.Message);
                return p;
            }
        }

        /// <summary>
        /// Backup folder for a Start Fresh wipe: named after the CURRENT
        /// data folder plus a timestamp, created as a SIBLING - restorable
        /// by renaming it back.
        /// </summary>
        private static string StartFreshBackupPath()
        {
            // Builds the backup path as <parent of DataRoot>\<DataRoot folder
            // name>_<yyyyMMddHHmmss>_from Start Fresh delete operation. For a data folder named
            // Store, the result is a Store_… folder next to it.
            string root = FENVETIA.Core.Config.DataRoot.Path;
            string name = new DirectoryInfo(root).Name;   // current folder name, version included
            // Sibling of the DataRoot folder.
            string parent = Directory.GetParent(root)?.FullName ?? (Path.GetDirectoryName(root) ?? root);
            // The timestamp only goes down to seconds. Two wipes in the same second produce the
            // same folder name, and CopyDirectorySafe then overwrites the matching files there.
            string stamp = DateTime.Now.ToString("yyyyMMddHHmmss");
            return Path.Combine(parent, name + "_" + stamp + "_from Start Fresh delete operation");
        }

        /// <summary>
        /// Recursively copies <paramref name="sourceDir"/> to
        /// <paramref name="destDir"/>, opening each file with read+write share
        /// so files another process (or SQLite, for its still-open -wal/-shm or
        /// -journal) is using can still be read.
        /// </summary>
        private static void CopyDirectorySafe(string sourceDir, string destDir)
        {
            // The destination is created even when the source is empty. Directories are copied in
            // a first pass so empty subfolders appear in the copy too.
            Directory.CreateDirectory(destDir);

            foreach (var dir in Directory.GetDirectories(sourceDir, "*", SearchOption.AllDirectories))
            {
                // The relative path is the full path with the source prefix and any leading
                // separators removed. For example, source root with directory root\sub\deep gives
                // sub\deep under destDir.
                var rel = dir.Substring(sourceDir.Length).TrimStart(
                    Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                Directory.CreateDirectory(Path.Combine(destDir, rel));
            }

            foreach (var file in Directory.GetFiles(sourceDir, "*", SearchOption.AllDirectories))
            {
                // Files use the same prefix stripping. The parent folder is created again per
                // file, which does nothing when the first pass already made it.
                var rel = file.Substring(sourceDir.Length).TrimStart(
                    Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                var target = Path.Combine(destDir, rel);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);

                // FileShare.ReadWrite lets the open succeed while other handles have the file open
                // for writing. FileMode.Create truncates any file already at the target. A file
                // locked in a way that blocks reading still throws, and the exception reaches the
                // caller's backup catch.
                using (var src = new System.IO.FileStream(file, System.IO.FileMode.Open,
                    System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
                using (var dst = new System.IO.FileStream(target, System.IO.FileMode.Create,
                    System.IO.FileAccess.Write, System.IO.FileShare.None))
                    src.CopyTo(dst);
            }
        }

        /// <summary>
        /// Opens the session manager as a modal dialog owned by this window. The session loads only
        /// when the dialog returns true and has a selection. Errors are logged and shown in a
        /// message box.
        /// </summary>
        private void SessionManager_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var window = new SessionManagerWindow(_recDb);
                window.Owner = this;

                if (window.ShowDialog() == true && window.SelectedSession != null)
                {
                    var session = window.SelectedSession;
                    Logger.Log($"[MainWindow] Loading session from manager: {session.SessionName} ({session.Format})");
                    LoadSessionIntoPreview(session);
                }
            }
            catch (Exception ex)
            {
                Logger.Log("[MainWindow] ERROR opening Session Manager: " + ex.Message);
                KolateMessageBox.Show("Error opening Session Manager: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Looks up the container for the session's format in _live, keyed by the format string.
        /// The first time a format is seen, it creates the container, wires its events, and adds it
        /// to both _live and CCCollection. Every later call reuses that container and only switches
        /// its session.
        /// </summary>
        private void LoadSessionIntoPreview(SessionInfo session)
        {
            try
            {
                // Format containers are CREATED ONCE per format and REUSED across
                // sessions. The arrangement model in this app is one container per
                // format, repopulated via SetCurrentSession().
                if (!_live.TryGetValue(session.Format, out var existing))
                {
                    Logger.Log($"[MainWindow] Creating new container for format {session.Format}");
                    // The format string is matched to the ClipboardFormat enum ignoring case. An
                    // unknown name falls back to Txt for the enum value, while the _live key stays
                    // the original string.
                    var format = Enum.TryParse<FENVETIA.Core.ClipboardFormat>(session.Format, true, out var parsedFormat)
                        ? parsedFormat
                        : FENVETIA.Core.ClipboardFormat.Txt;

                    existing = new FormatContainer();
                    existing.Initialise(session.Format, session.PageCount, format);
                    existing.SetGridInfo("0", "00", "0");
                    // The event handlers are attached only when the container is created. A reused
                    // container is never subscribed twice.
                    existing.NavigationRequested += CC_NavigationRequested;
                    existing.SetRecallEngine(_recDb);
                    existing.RecallRequested += Cc_RecallRequested;
                    existing.PageLeaving += Cc_PageLeaving;
                    existing.CreateNextPageRequested += Cc_CreateNextPageRequested;
                    existing.StatusMessageRequested += CC_StatusMessageRequested;
                    existing.ExpandRequested += CC_ExpandRequested;
                    AttachFocusHandlers(existing);

                    // The container goes into both collections, the dictionary used for lookup and
                    // CCCollection, so later deck clears (which empty both) remove it completely.
                    _live[session.Format] = existing;
                    CCCollection.Add(existing);
                }

                // Switch which session's pages this container shows, then
                // reset the index and refresh the display.
                existing.SetCurrentSession(session.SessionName);

                // The page index is reset to 0 before the count and display refresh, so the
                // container opens on the first page of the newly selected session.
                existing.Index = 0;
                existing.RefreshCount();
                existing.RefreshNow();

                // The loaded container is brought to the front so it is the one visible.
                MoveCCToFront(existing);

                StatusStrip.Text = $"Loaded session: {session.SessionName} ({session.Format})";
                Logger.Log($"[MainWindow] Successfully loaded session into preview");
            }
            catch (Exception ex)
            {
                Logger.Log("[MainWindow] ERROR loading session into preview: " + ex.Message);
                KolateMessageBox.Show("Error loading session: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Gets every session across all formats, lets the editor dialog queue (old, new) name
        /// pairs, and applies them through RenameSession. It then refreshes the dropdown and
        /// selects the last target name. A null result or an empty change list returns before the
        /// busy overlay is shown.
        /// </summary>
        private void OnEditSessions(object sender, RoutedEventArgs e)
        {
            try
            {
                // Every distinct session across all clipboard formats.
                var all = _recDb.GetAllSessionsAllFormats();

                var result = SessionEditorWindow.Show(this, all);
                if (result == null || result.Changes.Count == 0)
                    return;

                ShowBusy("Updating sessions… please wait");

                // Apply every queued rename. Each rename carries an explicit
                // old name, so typing an EXISTING name merges those rows into it.
                int rows = 0;
                // mergedInto ends up as the new name of the last queued change, whether or not
                // that change was a merge. Renumbering and the later dropdown selection therefore
                // apply to it after any non-empty edit.
                string mergedInto = null;
                try
                {
                    foreach (var (oldName, newName) in result.Changes)
                    {
                        // rows adds up the counts returned by RenameSession and is reported as the
                        // number of items re-labelled.
                        rows += _recDb.RenameSession(oldName, newName);
                        mergedInto = newName;
                    }

                    // A merge appends the second session's pages after the
                    // first's; PageIndex values must run 1..N again or the two
                    // sessions collide on Prev/Next.

                    if (mergedInto != null) _recDb.RenumberSessionPages(mergedInto);
                }
                finally { HideBusy(); }

                // Reload the session list so it shows the new names.
                Logger.Log($"[EditSessions] applied {result.Changes.Count} change(s), {rows} row(s) updated");
                // The session list is refreshed before the selection search below, so the new
                // names are already in SessionBox.Items.
                ForceRefreshSessions();

                // If sessions were merged, land SELECTED on the resulting
                // session name - otherwise the dropdown keeps pointing at the
                // session that disappeared.
                try
                {
                    if (mergedInto != null)
                    {
                        _deckSession = null;                 // release before switching
                        bool sel = false;
                        for (int i = 0; i < SessionBox.Items.Count; i++)
                        {
                            object it = SessionBox.Items[i];
                            // Items may be SessionDisplayItem objects or other objects. The label
                            // is SessionName for the former and ToString for the rest (null
                            // becomes ""), compared ignoring case.
                            string lbl = it is SessionDisplayItem sdi ? sdi.SessionName : (it?.ToString() ?? "");
                            if (string.Equals(lbl, mergedInto, StringComparison.OrdinalIgnoreCase))
                            { SessionBox.SelectedIndex = i; sel = true; break; }
                        }
                        // A target missing from the refreshed dropdown is only logged, and the
                        // selection stays as the refresh left it.
                        if (!sel) Logger.Log("[EditSessions] merged session '" + mergedInto + "' not found in dropdown after refresh");
                    }
                }
                catch (Exception selEx) { Logger.Log("[EditSessions] post-merge reload: " + selEx.Message); }

                StatusStrip.Text = $"Sessions updated ({rows} item(s) re-labelled).";
            }
            catch (Exception ex)
            {
                Logger.Log($"[EditSessions] ERROR: {ex.Message}");
                StatusStrip.Text = $"Edit Sessions failed: {ex.Message}";
            }
        }

        /// <summary>
        /// Fills the new-session dialog with the active category labels (an empty list if the
        /// validator or its repository is null), three fixed importance levels and the current
        /// field values. A cancelled dialog or a blank name returns without touching the deck.
        /// </summary>
        private void OnNewSession(object? sender, RoutedEventArgs e)
        {
            try
            {
                var dlg = new NewSessionDialog { Owner = this };

                var catchoice = _metadataValidator?.CategoryRepository?.GetActiveLabels() ?? new List<string>();
                var impchoice = new List<string> { "High", "Normal", "Low" };

                // Uses the selected ComboBoxItem's content, then the box text, then "Normal". Only
                // null falls through, so an empty Text passes "" rather than "Normal".
                var curImp = (ImportanceBox.SelectedItem as ComboBoxItem)?.Content?.ToString()
                           ?? ImportanceBox.Text ?? "Normal";
                dlg.Initialize(catchoice, CategoryBox.Text ?? "", TitleBox.Text ?? "", impchoice, curImp);

                if (dlg.ShowDialog() != true) return;
                var name = (dlg.SessionName ?? "").Trim();
                if (name.Length == 0) return;

                // BeginNewSessionDeck blanks the category and title boxes and the importance, so
                // the dialog's values must be applied after it, as the following lines do.
                BeginNewSessionDeck(name);
                CategoryBox.Text = dlg.Category;
                TitleBox.Text = dlg.Title;
                SetBaseTitle(dlg.Title);
                SetImportanceSelection(dlg.Importance);
                ValidateMetadataFields();
                StatusStrip.Text = $"New session started: {name}  ({dlg.Category} • {dlg.Title} • {dlg.Importance})";
            }
            catch (Exception ex)
            {
                Logger.Log($"[NewSession] failed: {ex.Message}");
                KolateMessageBox.Show($"New Session failed: {ex.Message}", "New Session", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Resets the deck for a new session: clears the containers, recall, grid and session lock,
        /// puts the name in the session box, and blanks the metadata fields. It also saves the name
        /// as LastSession and records it as the deck's session. No database rows are written here.
        /// </summary>
        private void BeginNewSessionDeck(string name)
        {
            CCCollection.Clear();
            _live.Clear();
            _recall.Clear();
            _grid.Clear();
            RepaintGrid();
            _sessionLock.UnlockSession();
            _lastLockedSession = null;

            SessionBox.Text = name;
            CategoryBox.Text = "";
            TitleBox.Text = "";
            CommentsBox.Text = "";
            ImportanceBox.SelectedIndex = -1;

            _ui.LastSession = name;
            // LastSession is the same persisted field that Start Fresh clears. Saving it here
            // stores the new name right away.
            FENVETIA.UI.Services.PersistenceService.Save(_ui);

            // _deckSession is set only after the deck is cleared and before the dropdown reload,
            // so the reload runs with the new session already recorded.
            _deckSession = name;
            LoadSessionDropdown("TXT");
            Lamp.Background = Brushes.Green;
            StatusStrip.Text = $"New session started: {name}";
            FENVETIA.Core.Utils.Logger.Log($"[NewSession] Started '{name}'");
        }

        /// <summary>Any rows for this session name in the DB? (new-session guard)</summary>
        private bool SessionExistsInDb(string session)
        {
            // Checks for any row whose session matches ignoring case, so "Demo" finds rows saved
            // as "demo". This differs from the exact match in DelSessionBtn_Click.
            try
            {
                using var conn = new SqliteConnection($"Data Source={GetDbPath()}");
                FENVETIA.Core.Storage.Db.OpenKeyed(conn);
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "SELECT 1 FROM Clips WHERE Session = @s COLLATE NOCASE LIMIT 1;";
                cmd.Parameters.AddWithValue("@s", session);
                // ExecuteScalar returns null when LIMIT 1 finds no row, so only an existing row
                // gives true.
                return cmd.ExecuteScalar() != null;
            }
            catch (Exception ex)
            {
                Logger.Log($"[SessionGuard] existence check failed: {ex.Message}");
                // Any failure, such as an unopenable database, is logged and reported as false,
                // the same answer as "no such session".
                return false;
            }
        }
    }
}
