/*
 * Maintenance and tool actions for the main window, all working directly against the clip store's
 * SQLite table Clips or the ExtFunctions folder under the data root. Two static heal passes strip
 * repeated leading "Page N —" prefixes from titles, one in the database rows and one in URL sheet
 * sidecar files. The cleanup handler runs a fixed sequence on one keyed connection: delete rows
 * whose file is gone, renumber pages in the affected session/format groups, repair titles that
 * hold raw RTF, backfill NULL page numbers and vacuum. Then it rebuilds the containers and reports
 * through StatusStrip and Lamp. The external-function handlers fill a dropdown from the folder's
 * runnable files and launch the chosen one with the focused clip's file as argument. Nearly every
 * handler catches its own exceptions and logs them so a failure never escapes to the window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using FENVETIA.Core;
using FENVETIA.UI.Dialogs;
using FENVETIA.UI.Services;

namespace FENVETIA.UI
{
    public partial class MainWindow
    {
        /// <summary>
        /// Rewrites Clips titles that start with one or more "Page N" segments followed by a dash,
        /// e-dash or em-dash. The regex removes the whole run of them, so "Page 3 — Page 3 — Notes"
        /// becomes "Notes" and "page 2 -- Intro" becomes "Intro". Any exception is logged and
        /// swallowed, so a failure here leaves titles unchanged without stopping the caller.
        /// </summary>
        private static void HealCompoundedPageTitles(Microsoft.Data.Sqlite.SqliteConnection cx)
        {
            try
            {
                var page = new System.Text.RegularExpressions.Regex(
                    @"^\s*(?:Page\s+\d+\s*[—–-]{1,2}\s*){1,}",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                // Fixes are collected first and written only after the reader is disposed, so the
                // SELECT is not still stepping through Clips while its rows are updated.
                var broken = new System.Collections.Generic.List<(long Id, string Title)>();

                using (var q = cx.CreateCommand())
                {
                    q.CommandText = "SELECT Id, Title FROM Clips WHERE Title IS NOT NULL AND Title <> '';";
                    using var r = q.ExecuteReader();
                    while (r.Read())
                    {
                        long id = r.GetInt64(0);
                        string title = r.GetString(1);
                        if (!page.IsMatch(title)) continue;                  // healthy title
                        // Trim drops whatever whitespace the last dash left behind; "Page 4 — "
                        // cleans to an empty string and is skipped by the next guard rather than
                        // blanking the title.
                        string cleaned = page.Replace(title, "").Trim();
                        if (cleaned.Length == 0 || cleaned == title) continue; // can't repair cleanly — leave as-is
                        broken.Add((id, cleaned));
                    }
                }

                // Each row gets its own parameterised UPDATE outside any transaction, so a failure
                // partway leaves earlier rows already repaired.
                foreach (var (id, title) in broken)
                {
                    using var u = cx.CreateCommand();
                    u.CommandText = "UPDATE Clips SET Title = $t WHERE Id = $id;";
                    u.Parameters.AddWithValue("$t", title);
                    u.Parameters.AddWithValue("$id", id);
                    u.ExecuteNonQuery();
                }

                if (broken.Count > 0)
                    FENVETIA.Core.Utils.Logger.Log($"[TitleHeal] Repaired {broken.Count} compounded page title(s)");
            }
            catch (Exception ex)
            {
                FENVETIA.Core.Utils.Logger.Log("[TitleHeal] ERROR: " + ex.Message);
            }
        }
        /// <summary>
        /// Applies the same prefix cleanup as the database pass to the Title stored in the metadata
        /// of each URL sheet, rewriting the sheet's metadata through SaveFor. The Clips table only
        /// supplies which sheets to visit.
        /// </summary>
        private static void HealCompoundedUrlSidecarTitles(Microsoft.Data.Sqlite.SqliteConnection cx)
        {
            try
            {
                var page = new System.Text.RegularExpressions.Regex(
                    @"^\s*(?:Page\s+\d+\s*[—–-]{1,2}\s*){1,}",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);

                // Collect URL sheet paths from DB
                var urlPaths = new System.Collections.Generic.List<string>();
                using (var q = cx.CreateCommand())
                {
                    // DISTINCT ensures a sheet shared by several URL rows is loaded and rewritten
                    // only once.
                    q.CommandText = "SELECT DISTINCT FullPath FROM Clips WHERE Format = 'URL' AND FullPath IS NOT NULL AND FullPath <> '';";
                    using var r = q.ExecuteReader();
                    while (r.Read()) urlPaths.Add(r.GetString(0));
                }

                int healed = 0;
                foreach (var rel in urlPaths)
                {
                    // The per-sheet try means one unreadable or unwritable sheet is logged and
                    // skipped while the remaining sheets are still processed.
                    try
                    {
                        // Stored paths pass through FixPath before the existence check; paths
                        // whose file is absent are skipped silently without logging.
                        var abs = FENVETIA.Core.Config.DataRoot.FixPath(rel);
                        if (!System.IO.File.Exists(abs)) continue;
                        var meta = FENVETIA.Core.Models.UrlSheetMeta.LoadFor(abs);
                        if (string.IsNullOrWhiteSpace(meta.Title)) continue;
                        if (!page.IsMatch(meta.Title)) continue;
                        var cleaned = page.Replace(meta.Title, "").Trim();
                        if (cleaned.Length == 0 || cleaned == meta.Title) continue;
                        FENVETIA.Core.Utils.Logger.Log($"[TitleHeal] URL sidecar '{System.IO.Path.GetFileName(abs)}': '{meta.Title}' → '{cleaned}'");
                        meta.Title = cleaned;
                        meta.SaveFor(abs);
                        healed++;
                    }
                    catch (Exception exInner)
                    {
                        FENVETIA.Core.Utils.Logger.Log("[TitleHeal] URL sidecar heal skipped one sheet: " + exInner.Message);
                    }
                }
                if (healed > 0)
                    FENVETIA.Core.Utils.Logger.Log($"[TitleHeal] Repaired {healed} URL sidecar title(s)");
            }
            catch (System.Exception ex)
            {
                FENVETIA.Core.Utils.Logger.Log("[TitleHeal] URL sidecar pass ERROR: " + ex.Message);
            }
        }

        private void DataPlotter_Click(object sender, RoutedEventArgs e)
        {
            // The plotter opens modeless with this window as owner; construction or show errors
            // are logged and shown to the user in an error box.
            try { new FENVETIA.UI.DataPlotter.UniversalDataPlotterWindow { Owner = this }.Show(); }
            catch (Exception ex)
            { FENVETIA.Core.Utils.Logger.Log("[DataPlotter] open failed: " + ex.Message);
              KolateMessageBox.Show("Could not open the Data Plotter:\n\n" + ex.Message, "Kolate",
                  MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        private void StoreProtection_Click(object sender, RoutedEventArgs e)
        {
            // The protection settings open modally; a failure here is only logged, with no message
            // to the user.
            try { new FENVETIA.UI.Dialogs.StoreProtectionWindow { Owner = this }.ShowDialog(); }
            catch (Exception ex) { FENVETIA.Core.Utils.Logger.Log("[StoreLock] settings form failed: " + ex.Message); }
        }

        /// <summary>Diagnostic method to test database content</summary>
        private void TestDbButton_Click(object sender, RoutedEventArgs e)
        {
            // The diagnostic report runs first, then the sessions panel is refreshed so it
            // reflects the same database state just reported.
            TestDatabaseContent();
            ForceRefreshSessions(); // Also refresh panel
        }

        /// <summary>
        /// Reports session counts for the TXT, HTML and URL formats and totals across all formats
        /// to both the log and a message box. Up to five TXT and three HTML session names are
        /// logged as samples. The warning icon and text depend only on the TXT count, so a store
        /// with 0 TXT and 4 HTML sessions still shows the warning.
        /// </summary>
        private void TestDatabaseContent()
        {
            try
            {
                FENVETIA.Core.Utils.Logger.Log("=== DIAGNOSTIC: Testing database content ===");
                
                // Test session listing for all formats
                var txtSessions = _recDb.GetAllSessions("TXT");
                FENVETIA.Core.Utils.Logger.Log($"DIAGNOSTIC: Found {txtSessions.Count} TXT sessions");
                
                var htmlSessions = _recDb.GetAllSessions("HTML");
                FENVETIA.Core.Utils.Logger.Log($"DIAGNOSTIC: Found {htmlSessions.Count} HTML sessions");
                
                var urlSessions = _recDb.GetAllSessions("URL");
                FENVETIA.Core.Utils.Logger.Log($"DIAGNOSTIC: Found {urlSessions.Count} URL sessions");
                
                // List all sessions across all formats
                var allSessions = _recDb.GetAllSessionsWithStats();
                // Total items is the sum of ItemCount over every session returned with stats,
                // independent of the three per-format lists above.
                var totalItems = allSessions.Sum(s => s.ItemCount);
                FENVETIA.Core.Utils.Logger.Log($"DIAGNOSTIC: Total items across all sessions = {totalItems}");
                FENVETIA.Core.Utils.Logger.Log($"DIAGNOSTIC: Total sessions found = {allSessions.Count}");
                
                // List some example sessions
                FENVETIA.Core.Utils.Logger.Log("DIAGNOSTIC: Sample TXT sessions:");
                foreach (var session in txtSessions.Take(5))
                {
                    FENVETIA.Core.Utils.Logger.Log($"  - '{session}'");
                }
                
                FENVETIA.Core.Utils.Logger.Log("DIAGNOSTIC: Sample HTML sessions:");
                foreach (var session in htmlSessions.Take(3))
                {
                    FENVETIA.Core.Utils.Logger.Log($"  - '{session}'");
                }
                
                KolateMessageBox.Show($"Database Test Results:\n" +
                    $"• TXT Sessions: {txtSessions.Count}\n" +
                    $"• HTML Sessions: {htmlSessions.Count}\n" +
                    $"• URL Sessions: {urlSessions.Count}\n" +
                    $"• Total Sessions: {allSessions.Count}\n" +
                    $"• Total Items: {totalItems}\n\n" +
                    $"Check Kolate log for detailed session lists.\n\n" +
                    $"{(txtSessions.Count == 0 ? "⚠\uFE0F NO SESSIONS FOUND - Session fix may not have worked!" : "✅ Sessions found - Session fix appears to be working!")}",
                    "Database Content Test", MessageBoxButton.OK, 
                    txtSessions.Count == 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
                    
                FENVETIA.Core.Utils.Logger.Log("=== DIAGNOSTIC: Test completed ===");
            }
            catch (System.Exception ex)
            {
                FENVETIA.Core.Utils.Logger.Log("DIAGNOSTIC ERROR: " + ex.Message);
                // The stack trace goes only to the log; the user sees just the message.
                FENVETIA.Core.Utils.Logger.Log("DIAGNOSTIC STACK: " + ex.StackTrace);
                KolateMessageBox.Show($"Database test failed:\n{ex.Message}", "Database Test Error", 
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // ── CLEANUP: remove orphaned DB rows whose file is gone ───────────────────
        // Scans every Clips row, verifies the file exists, and deletes rows whose
        // file is missing, then compacts page numbers, repairs raw-RTF titles,
        // backfills missing page numbers and vacuums the database.

        private void CleanupButton_Click(object sender, RoutedEventArgs e)
        {
            FENVETIA.Core.Utils.Logger.Log("[CleanupBtn] ENTRY: Starting cleanup operation");
            FlashButton(CleanupBtn);

            try
            {
                // checked_ counts every row examined and removed counts deleted rows; both feed
                // the final status text.
                int removed = 0, checked_ = 0;
                string dbPath = GetDbPath();
                FENVETIA.Core.Utils.Logger.Log("[CleanupBtn] Database path: " + dbPath);

                using (var cx = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + dbPath))
                {
                    // The connection must be opened through OpenKeyed before any command runs;
                    // every step below shares this one connection.
                    FENVETIA.Core.Storage.Db.OpenKeyed(cx);
                    // All rows are loaded into memory first, so the deletes, title repairs and
                    // other steps below work from this snapshot rather than from a live reader.
                    var clips = new System.Collections.Generic.List<FENVETIA.Core.Storage.Sqlite.ClipRecord>();
                    using (var cmd = cx.CreateCommand())
                    {
                        cmd.CommandText = "SELECT Id, Format, Path, FullPath, Title, Session FROM Clips";
                        using var r = cmd.ExecuteReader();
                        while (r.Read())
                            clips.Add(new FENVETIA.Core.Storage.Sqlite.ClipRecord
                            {
                                Id       = r.GetInt32(0),
                                Format   = r.GetString(1),
                                Path     = r.IsDBNull(2) ? "" : r.GetString(2),
                                FullPath = r.IsDBNull(3) ? "" : r.GetString(3),
                                Title    = r.IsDBNull(4) ? "" : r.GetString(4),
                                Session  = r.IsDBNull(5) ? "" : r.GetString(5),
                            });
                    }
                    FENVETIA.Core.Utils.Logger.Log($"[CleanupBtn] Found {clips.Count} clips to check");

                    
                    // The set holds one key per (session, format) pair that lost a row. Joining
                    // the two parts with a control character and comparing ignoring case means
                    // each group is compacted once even if many of its rows are deleted.
                    var orphaned = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
                    foreach (var c in clips)
                    {
                        checked_++;
                        // FullPath is preferred and Path is the fallback; the chosen value goes
                        // through FixPath before the file check.
                        string path = FENVETIA.Core.Config.DataRoot.FixPath(
                            string.IsNullOrEmpty(c.FullPath) ? c.Path : c.FullPath);
                        if (System.IO.File.Exists(path)) continue;  // file is fine, keep the row
                        FENVETIA.Core.Utils.Logger.Log($"[CleanupBtn] Missing file: {path}, removing record Id={c.Id}");
                        using var del = cx.CreateCommand();
                        del.CommandText = "DELETE FROM Clips WHERE Id = $id";
                        del.Parameters.AddWithValue("$id", c.Id);
                        del.ExecuteNonQuery();
                        removed++;
                        orphaned.Add(c.Session + "\u0001" + c.Format);
                    }

                    // compact page numbers so they remain sequential (1,2,3…) after removals
                    int compactedRows = 0;
                    // Compaction runs only for groups that lost a row. A failure in one group is
                    // logged and the remaining groups still run; compactedRows sums the rows
                    // renumbered.
                    foreach (var key in orphaned)
                    {
                        var parts = key.Split('\u0001');
                        try { compactedRows += _recDb.CompactSessionPages(parts[0], parts[1]); }
                        catch (Exception exInner)
                        { FENVETIA.Core.Utils.Logger.Log($"[CleanupBtn] Compaction error for '{parts[0]}'/{parts[1]}: {exInner.Message}"); }
                    }
                    if (compactedRows > 0)
                        FENVETIA.Core.Utils.Logger.Log($"[CleanupBtn] Page compaction: {compactedRows} page(s) renumbered across {orphaned.Count} group(s)");
                    FENVETIA.Core.Utils.Logger.Log($"[CleanupBtn] Cleanup complete: Checked={checked_}, Removed={removed}");
                    
                    // ALSO: fix stale titles that still contain raw RTF source (non-healthy items).
                    int titlesKept = 0;
                    // A title is treated as raw RTF when it starts with "{\rtf" or "{rtf",
                    // ignoring case. The file is read through MediaVault, turned into plain text
                    // and a title is extracted. The row is updated only when that title is
                    // non-blank, and titlesKept counts only updates that touched a row.
                    foreach (var c in clips)
                    {
                        var t = c.Title ?? "";
                        if (!t.StartsWith("{\\rtf", System.StringComparison.OrdinalIgnoreCase) &&
                            !t.StartsWith("{rtf", System.StringComparison.OrdinalIgnoreCase)) continue;
                        try
                        {
                            string path = !string.IsNullOrEmpty(c.FullPath) ? c.FullPath : c.Path;
                            if (!System.IO.File.Exists(path)) continue;
                            string rtfText = PlainTextForTitle("RTF", FENVETIA.Core.Security.MediaVault.ReadAllBytes(path));
                            string niceTitle = ExtractTitleFromText(rtfText);
                            if (string.IsNullOrWhiteSpace(niceTitle)) continue;
                            using var u = cx.CreateCommand();
                            u.CommandText = "UPDATE Clips SET Title = $t WHERE Id = $id;";
                            u.Parameters.AddWithValue("$t", niceTitle);
                            u.Parameters.AddWithValue("$id", c.Id);
                            if (u.ExecuteNonQuery() > 0) titlesKept++;
                        }
                        catch (System.Exception ex) { FENVETIA.Core.Utils.Logger.Log($"[CleanupBtn] Title repair failed for Id={c.Id}: {ex.Message}"); }
                    }

                    // Backfill PageNumber for clips whose value is NULL.
                    // Build a lookup of next page number per (format, session) from existing rows.
                    int pagesBackfilled = 0;
                    // One exception anywhere in the backfill abandons the formats not yet
                    // processed. It is logged, and the cleanup continues with VACUUM.
                    try
                    {
                        // Only these formats are backfilled; rows of any other format, such as
                        // URL, keep a NULL PageNumber.
                        foreach (var fmt in new[] { "TXT","RTF","PNG","HTML","SVG","BMP","JPEG","GIF","PDF","FILECOLLECTION" })
                        {
                            using var nq = cx.CreateCommand();
                            // Ordering by Session then CreatedAt means older clips in a session
                            // receive the lower new page numbers.
                            nq.CommandText = "SELECT Id, Session FROM Clips WHERE Format = $f AND PageNumber IS NULL ORDER BY Session, CreatedAt;";
                            nq.Parameters.AddWithValue("$f", fmt);
                            var nullRows = new System.Collections.Generic.List<(long Id, string Session)>();
                            using (var r = nq.ExecuteReader())
                                while (r.Read()) nullRows.Add((r.GetInt64(0), r.IsDBNull(1) ? "" : r.GetString(1)));
                            if (nullRows.Count == 0) continue;

                            // The dictionary is recreated for each format, so next-page counters
                            // never carry across formats. The first NULL row of a session seeds
                            // its counter from that session's current maximum page.
                            var nextByPage = new System.Collections.Generic.Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);
                            foreach (var (rid, rsession) in nullRows)
                            {
                                if (!nextByPage.TryGetValue(rsession, out int cur))
                                {
                                    using var mq = cx.CreateCommand();
                                    mq.CommandText = "SELECT COALESCE(MAX(PageNumber), 0) FROM Clips WHERE Format = $f AND Session = $s;";
                                    mq.Parameters.AddWithValue("$f", fmt);
                                    mq.Parameters.AddWithValue("$s", rsession);
                                    // COALESCE turns an empty group into 0, so a session with no
                                    // numbered pages starts at page 1. With pages 1–3 already
                                    // present, two NULL rows become pages 4 and 5.
                                    cur = Convert.ToInt32(mq.ExecuteScalar() ?? 0);
                                }
                                cur++;
                                nextByPage[rsession] = cur;
                                using var uq = cx.CreateCommand();
                                // Each backfilled row is also marked as a complete single-item
                                // page.
                                uq.CommandText = "UPDATE Clips SET PageNumber = $p, ItemCount = 1, MaxItems = 1, IsPageComplete = 1 WHERE Id = $id;";
                                uq.Parameters.AddWithValue("$p", cur); uq.Parameters.AddWithValue("$id", rid);
                                pagesBackfilled += uq.ExecuteNonQuery();
                            }
                        }
                        if (pagesBackfilled > 0)
                            FENVETIA.Core.Utils.Logger.Log($"[CleanupBtn] Backfilled PageNumber on {pagesBackfilled} row(s)");
                    }
                    catch (System.Exception ex) { FENVETIA.Core.Utils.Logger.Log("[CleanupBtn] PageNumber backfill: " + ex.Message); }

                    // Compact the DB file so deleted rows actually free space.
                    using (var vac = cx.CreateCommand()) { vac.CommandText = "VACUUM;"; try { vac.ExecuteNonQuery(); } catch(System.Exception ex){ FENVETIA.Core.Utils.Logger.Log("[CleanupBtn] VACUUM: " + ex.Message); } }
                    
            // If we made changes, clear and reload the UI
                    if (removed > 0 || titlesKept > 0)
                    {
                        FENVETIA.Core.Utils.Logger.Log("[CleanupBtn] Rebuilding UI after cleanup");
                        // The UI is rebuilt only when rows were removed or titles repaired; a run
                        // that only backfilled page numbers leaves the current containers as they
                        // are.
                        CCCollection.Clear();
                        _live.Clear();
                        BuildContainers();
                    }
                    
                    StatusStrip.Text = $"Cleanup: checked {checked_} clip(s) - {removed} orphaned row(s) removed, {titlesKept} unreadable title(s) repaired, {pagesBackfilled} page number(s) backfilled, database compacted. " +
                                        (removed == 0 && titlesKept == 0 && pagesBackfilled == 0 ? "Store is healthy." : "");
                    Lamp.Background = Brushes.Green;
                    FENVETIA.Core.Utils.Logger.Log("[CleanupBtn] SUCCESS: Cleanup completed");
                }
            }
            catch (System.Exception ex)
            {
                // Any failure not caught by an inner step, such as opening the database or the
                // initial read, ends the run here with a red lamp and the error in the status
                // strip.
                FENVETIA.Core.Utils.Logger.Log("[CleanupBtn] ERROR: " + ex.Message + "\n" + ex.StackTrace);
                StatusStrip.Text = "Cleanup failed: " + ex.Message;
                Lamp.Background = Brushes.Red;
            }
            FENVETIA.Core.Utils.Logger.Log("[CleanupBtn] EXIT");
        }
        
        // ── PRINT A4 ──────────────────────────────────────────────────────────
        // Handle Print A4 button click - print the latest clip of the focused format
        private void PrintA4_Click(object sender, RoutedEventArgs e)
        {
            // Printing needs a focused container; without one the user is told to open a format
            // page and nothing prints.
            if (_focusedContainer == null)
            {
                UI.Services.Notify.Info("Open a format page first, then use Print Page (A4).", "Print A4");
                return;
            }
            string header = "Kolate Page";
            try
            {
                var session = _focusedContainer.CurrentSessionRaw;
                var page = _focusedContainer.CurrentPageNumber;
                // Session and page are each appended only when present, for example format TXT,
                // session "Notes", page 2 yields a header ending "TXT — Notes — Page 2".
                header = $"Kolate {_focusedContainer.Format}" + (string.IsNullOrWhiteSpace(session) ? "" : " — " + session) + (page.HasValue ? $" — Page {page.Value}" : "");
            }
            catch { }
            // If reading the session or page throws, the empty catch keeps the default header and
            // printing still proceeds.
            UI.Printing.A4Printer.Print(_focusedContainer, header);
        }

        // ── MIGRATION STATUS ──────────────────────────────────────────────────

        private void OnShowMigrationStatus(object sender, RoutedEventArgs e)
        {
            try
            {
                FENVETIA.Core.Utils.Logger.Log("MainWindow: Opening Migration Status dialog");
                var migrationDialog = new FENVETIA.UI.Dialogs.MigrationStatusDialog
                {
                    Owner = this
                };
                // The dialog is modal; open failures are logged and shown in an error box.
                migrationDialog.ShowDialog();
            }
            catch (System.Exception ex)
            {
                FENVETIA.Core.Utils.Logger.Log("MainWindow: Error opening Migration Status dialog - " + ex.Message);
                KolateMessageBox.Show("Failed to open Migration Status dialog: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // ── EXTERNAL FUNCTIONS (toolbar dropdown + Run) ────────────────────────
        // Populate the dropdown from DataRoot\ExtFunctions, creating a documented
        // example when the folder is empty. Selecting a missing file rescans and
        // says plainly it isn't there.
        private void PopulateExtFunctions()
        {
            try
            {
                var dir = System.IO.Path.Combine(FENVETIA.Core.Config.DataRoot.Path, "ExtFunctions");
                // CreateDirectory does nothing if the folder exists, so the scan below can always
                // assume it is there.
                System.IO.Directory.CreateDirectory(dir);
                FENVETIA.Core.Utils.Logger.Log($"[ExtFunc] Populate ENTRY: dir='{dir}' exists={System.IO.Directory.Exists(dir)}");
                // Empty folder: seed an example script so the user has a
                // working pattern to copy.
                var example = System.IO.Path.Combine(dir, "wordcount.bat");
                // The example is written only when the folder holds no files at all; a folder
                // containing only non-runnable files gets no example and shows an empty list.
                if (!System.IO.Directory.EnumerateFiles(dir).Any())
                {
                    System.IO.File.WriteAllText(example,
@"@echo off
rem Kolate Ext Function example: line count of the focused clip's file
echo File: %1
for /f %%a in ('type %1 ^| find /c /v """"') do echo Lines: %%a
pause
");
                    FENVETIA.Core.Utils.Logger.Log($"[ExtFunc] First run - wrote example '{example}'");
                }
                var allFiles = System.IO.Directory.EnumerateFiles(dir).ToList();
                FENVETIA.Core.Utils.Logger.Log($"[ExtFunc] Raw files in folder: {allFiles.Count} -> {string.Join(", ", allFiles.Select(System.IO.Path.GetFileName))}");
                // Extensions are lower-cased before comparison, so "TOOL.EXE" qualifies; the list
                // holds bare file names sorted ignoring case.
                var valid = new[] { ".exe", ".bat", ".cmd", ".ps1", ".py" };
                var names = allFiles
                    .Where(f => valid.Contains(System.IO.Path.GetExtension(f).ToLowerInvariant()))
                    .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                    .Select(System.IO.Path.GetFileName)
                    .ToList();
                // ItemsSource cannot be set while inline Items exist, so clear
                // any stray ones before binding.
                if (ExtFuncCombo.ItemsSource == null && ExtFuncCombo.Items.Count > 0)
                {
                    FENVETIA.Core.Utils.Logger.Log($"[ExtFunc] Clearing {ExtFuncCombo.Items.Count} stray inline Items before binding");
                    ExtFuncCombo.Items.Clear();
                }
                // names is a List<string>, which the dropdown handler relies on when it casts
                // ItemsSource back to restore a selection.
                ExtFuncCombo.ItemsSource = names;
                // Each populate selects the first entry, overriding any earlier selection; callers
                // wanting to keep a selection must restore it afterwards.
                if (names.Count > 0) ExtFuncCombo.SelectedIndex = 0;
                FENVETIA.Core.Utils.Logger.Log($"[ExtFunc] Populated {names.Count} runnable(s): {string.Join(", ", names)}");
            }
            catch (Exception ex)
            {
                // Don't let a scan problem take the whole window down - log it.
                FENVETIA.Core.Utils.Logger.Log("[ExtFunc] Populate FAILED: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Runs a fresh populate every time the dropdown opens, then puts back the earlier
        /// selection if that name is still in the new list; if the file has vanished, the first
        /// entry chosen by the populate stays selected.
        /// </summary>
        private void ExtFuncCombo_DropDownOpened(object sender, EventArgs e)
        {
            // Rescan every time (catches newly dropped files this session),
            // but keep the current selection if the file still exists.
            var keep = ExtFuncCombo.SelectedItem as string;
            FENVETIA.Core.Utils.Logger.Log("[ExtFunc] DropDownOpened: keep='" + (keep ?? "(none)") + "'");
            PopulateExtFunctions();
            if (!string.IsNullOrWhiteSpace(keep))
            {
                var list = ExtFuncCombo.ItemsSource as List<string>;
                if (list != null && list.Contains(keep)) ExtFuncCombo.SelectedItem = keep;
            }
        }

        /// <summary>
        /// Launches the selected external function with the focused clip's file as its single
        /// argument. A blank selection or a vanished file only updates the status strip and rescans
        /// the folder, without launching anything.
        /// </summary>
        private void RunFuncBtn_Click(object sender, RoutedEventArgs e)
        {
            FENVETIA.Core.Utils.Logger.Log("[RunFuncBtn] ENTRY: Selected='" + (ExtFuncCombo.SelectedItem as string ?? "(none)") + "'");
            FlashButton(RunFuncBtn);

            try
            {
                var sel = ExtFuncCombo.SelectedItem as string;
                if (string.IsNullOrWhiteSpace(sel))
                {
                    FENVETIA.Core.Utils.Logger.Log("[RunFuncBtn] Nothing selected - rescanning folder");
                    StatusStrip.Text = "Ext Functions: nothing selected. Drop scripts into DataRoot\\ExtFunctions.";
                    PopulateExtFunctions();
                    return;
                }

                // The selection is a bare file name, so it is resolved again against ExtFunctions
                // at click time.
                var full = System.IO.Path.Combine(FENVETIA.Core.Config.DataRoot.Path, "ExtFunctions", sel);
                FENVETIA.Core.Utils.Logger.Log($"[RunFuncBtn] Resolved full='{full}' exists={System.IO.File.Exists(full)}");
                if (!System.IO.File.Exists(full))
                {
                    StatusStrip.Text = "Ext Functions: '" + sel + "' not found.";
                    PopulateExtFunctions();
                    return;
                }

                // focused clip's source file (CurrentFile, else CurrentPayload.FilePath).
                var arg = _focusedContainer?.CurrentFile ?? "";
                // CurrentFile is used when non-blank; otherwise the current payload's file path;
                // with no focused container the argument stays empty.
                if (string.IsNullOrWhiteSpace(arg))
                    arg = _focusedContainer?.CurrentPayload?.FilePath ?? "";
                // The focused clip file may be an encrypted media item. Pass the
                // plaintext path so the selected script receives the decrypted
                // bytes instead of raw encrypted media bytes.
                if (!string.IsNullOrWhiteSpace(arg))
                    arg = FENVETIA.Core.Security.MediaVault.PlainPath(arg);

                var ext = System.IO.Path.GetExtension(full).ToLowerInvariant();
                FENVETIA.Core.Utils.Logger.Log($"[RunFuncBtn] ext='{ext}' focused='{_focusedContainer?.Format.Tag() ?? "none"}' arg='{arg}'");
                ProcessStartInfo psi;
                switch (ext)
                {
                    case ".ps1":
                        var psExe = "powershell.exe";
                        // The script and argument are each quoted, so an empty argument is still
                        // passed as an empty quoted string to PowerShell and Python scripts.
                        psi = new ProcessStartInfo(psExe, $"-ExecutionPolicy Bypass -File \"{full}\" \"{arg}\"") { UseShellExecute = true };
                        break;
                    case ".py":
                        // If 'python' isn't on PATH, ShellExecute fails; fall back to 'py' launcher.
                        var exe = "python";
                        psi = new ProcessStartInfo(exe, $"\"{full}\" \"{arg}\"") { UseShellExecute = true };
                        break;
                    default:
                        // Executables and batch files are started directly through the shell, and
                        // the argument is added only when one exists.
                        psi = new ProcessStartInfo(full, string.IsNullOrWhiteSpace(arg) ? "" : "\"" + arg + "\"") { UseShellExecute = true };
                        break;
                }
                // Every launch, including the py retry, runs with ExtFunctions as its working
                // directory, so scripts can use relative paths to sibling files there.
                psi.WorkingDirectory = System.IO.Path.Combine(FENVETIA.Core.Config.DataRoot.Path, "ExtFunctions");
                FENVETIA.Core.Utils.Logger.Log($"[RunFuncBtn] Launching: '{psi.FileName}' {psi.Arguments} (cwd='{psi.WorkingDirectory}')");
                try
                {
                    Process.Start(psi);
                }
                catch (System.ComponentModel.Win32Exception wex) when (ext == ".py")
                {
                    FENVETIA.Core.Utils.Logger.Log($"[RunFuncBtn] 'python' not found ({wex.Message}) - retrying with 'py' launcher");
                    Process.Start(new ProcessStartInfo("py", $"\"{full}\" \"{arg}\"") { UseShellExecute = true, WorkingDirectory = psi.WorkingDirectory });
                }
                // The status names the script and, when present, just the file name of the
                // argument rather than its full path.
                StatusStrip.Text = "Ext Functions: running " + sel + (string.IsNullOrWhiteSpace(arg) ? "" : " → " + System.IO.Path.GetFileName(arg));
                FENVETIA.Core.Utils.Logger.Log($"[RunFuncBtn] SUCCESS: launched {full} arg='{arg}'");
            }
            catch (Exception ex)
            {
                FENVETIA.Core.Utils.Logger.Log("[RunFuncBtn] Run FAILED: " + ex.GetType().Name + ": " + ex.Message);
                StatusStrip.Text = "Ext Functions failed: " + ex.Message;
            }
        }
    }
}
