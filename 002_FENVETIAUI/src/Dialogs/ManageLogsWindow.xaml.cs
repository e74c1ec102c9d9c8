/*
 * Backs a WPF window that works on the live session log in the data store folder and on the files
 * around it. Each current-log action first switches the Logger off. It then copies, zips or reads
 * the live file and deletes it where the action calls for it. Finally it switches logging back on
 * and writes a line recording the action. Saved files are listed from the same folder and tagged
 * with a session through a small JSON index written at save time, while the search panel scans the
 * live log line by line for a set of substrings kept as buttons and persisted to JSON. Most
 * actions end by reloading the saved-log list and rerunning the quick search, so both views match
 * the files on disk; backup copies the whole data store through a temp folder into a zip beside
 * it, restore only unpacks, and the window's size and position are saved to JSON on every move,
 * resize and close.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using FENVETIA.Core.Utils;
using FENVETIA.UI.Services;

namespace FENVETIA.UI.Dialogs;

/// <summary>
/// Manage Logs window. It offers these parts:
/// - Current-log dispositions: save as a zip, copy as a file, copy the text, delete, or archive and keep logging.
/// - Logging preferences.
/// - A substring search of the current log.
/// - A saved-log organizer.
/// - Data-store backup and restore.
/// - Media-portability audit and repair.
/// </summary>
public partial class ManageLogsWindow : Window
{
    /// <summary>
    /// The shared UI state: the two logging preference flags are read from and saved through it,
    /// and its LastSession value is the session tag written into the saved-log index.
    /// </summary>
    private readonly FENVETIA.UI.Models.UIState _ui;
    /// <summary>
    /// Its directory becomes _fenvetiaDbDir; ScanFor, ZipLogTo and the restore action all open this
    /// path directly.
    /// </summary>
    private readonly string _logPath;            // the live CIMAdb-data-store session log
    /// <summary>
    /// Folder holding the live log. Saved logs, the session index and before-restore archives are
    /// written here, and its parent folder receives backups and unpacked checkpoints.
    /// </summary>
    private readonly string _fenvetiaDbDir;
    /// <summary>
    /// Rows bound to ResultsView; ScanFor clears and refills this collection in place, so the bound
    /// grid updates without being rebound.
    /// </summary>
    private readonly ObservableCollection<GrepResultRow> _results = new();
    /// <summary>
    /// Every saved log found by the last ReloadSavedList, before any filter or sort.
    /// ApplySavedFilter derives the visible list from it, and the clear-all branch deletes from it,
    /// so files hidden by the filter are included there.
    /// </summary>
    private List<SavedLogRow> _savedAll = new();

    /// <summary>
    /// Pale red row background for patterns with no match; built once and shared by every instance
    /// of the window.
    /// </summary>
    private static readonly System.Windows.Media.Brush MissBrush =
        new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(251, 218, 218));

    /// <summary>
    /// Order matters here: InitializeComponent must come before RestoreLayout because the minimum
    /// size checked there comes from the XAML, and the quick buttons must be built before the first
    /// scan because QuickPatterns reads the patterns back from those buttons.
    /// </summary>
    public ManageLogsWindow(FENVETIA.UI.Models.UIState ui)
    {
        // A null state throws before any control is created.
        _ui = ui ?? throw new ArgumentNullException(nameof(ui));
        InitializeComponent();
        // Remembered size/position.
        RestoreLayout();
        // The save hooks are attached after RestoreLayout, so the restored size and position are
        // assigned before any hook exists; from then on every move, resize and the close rewrite
        // the layout file.
        LocationChanged += (_, _) => SaveLayout();
        SizeChanged += (_, _) => SaveLayout();
        Closed += (_, _) => SaveLayout();
        // The path is read from Logger once, so every action in this window works on the file that
        // was live when the window opened.
        _logPath = Logger.LogPath;
        _fenvetiaDbDir = Path.GetDirectoryName(_logPath)!;

        ChkAutoStart.IsChecked = _ui.LoggingAutoStart;
        ChkFromStartup.IsChecked = _ui.LoggingFromStartup;
        ResultsView.ItemsSource = _results;
        // The events list shows LogEvents.Items, to which each action below appends a line.
        EventsList.ItemsSource = LogEvents.Items;
        // Fills the saved-log organizer, applying whatever the filter controls hold at this point.
        ReloadSavedList();
        BuildQuickButtons(LoadQuickSearches());
        // Show the quick-search matches up front.
        ScanFor(QuickPatterns());
        LblStatus.Text = "Log: " + _logPath;
    }

    // ------------------------------------------------- current-log actions

    /// <summary>
    /// The user's free-text description, reduced to a filename-safe suffix (caller prepends "_").
    /// Spaces become underscores.
    /// </summary>
    private string DescSuffix()
    {
        // Traced for "  my test: run 2 ": trimming gives "my test: run 2", the invalid ':' becomes
        // '_' giving "my test_ run 2", whitespace runs become '_' giving "my_test__run_2", and
        // repeated underscores collapse with outer ones trimmed, so the result is
        // "_my_test_run_2".
        string d = (TxtDescription.Text ?? "").Trim();
        if (d.Length == 0) return "";
        foreach (char c in Path.GetInvalidFileNameChars()) d = d.Replace(c, '_');
        d = System.Text.RegularExpressions.Regex.Replace(d, @"\s+", "_");
        d = System.Text.RegularExpressions.Regex.Replace(d, @"_{2,}", "_").Trim('_');
        // Text made only of invalid characters, spaces or underscores can shrink to nothing, so
        // this second check returns "" rather than a lone underscore.
        return d.Length == 0 ? "" : "_" + d;
    }

    /// <summary>Zip of the current log to the given destination.</summary>
    private void ZipLogTo(string zipDest)
    {
        // FileMode.Create overwrites any zip already at the destination, so two saves in the same
        // second with the same description replace each other; the usings dispose the archive
        // before the stream, which writes the zip's directory before the file is closed.
        using var fs = new FileStream(zipDest, FileMode.Create);
        using var zip = new ZipArchive(fs, ZipArchiveMode.Create);
        // The entry is always named fenvetia.log, whatever the live file is called. Restore looks
        // for the first entry ending in ".log".
        zip.CreateEntryFromFile(_logPath, "fenvetia.log", CompressionLevel.Optimal);
    }

    /// <summary>
    /// One of the current-log dispositions. The log file is touched with Logger.Enabled = false,
    /// so this window's own actions do not write into the log it manages.
    /// </summary>
    private void RunLegacyAction(int choice)
    {
        // With no live file nothing happens and the logging flag is never touched.
        if (!File.Exists(_logPath)) { LblStatus.Text = "There is no current log file yet."; return; }
        // Local time to the second; with the description suffix it forms the saved name, for
        // example "CIMAdb_" + stamp + "_night_run" + ".zip".
        string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
        string suf = DescSuffix();
        // Only option 2 reads the zip checkbox; option 1 always zips and option 3 always copies
        // text.
        bool zip = ChkZip.IsChecked == true;
        // The previous flag is kept so every exit path, including the cancelled delete and the
        // catch, puts back what was there rather than forcing logging on.
        bool wasEnabled = Logger.Enabled;
        Logger.Enabled = false;                       // own actions must not scribble into the managed log
        try
        {
            switch (choice)
            {
                case 1:   // zip into the data store, then start fresh
                {
                    string zipFile = Path.Combine(_fenvetiaDbDir, "CIMAdb_" + stamp + suf + ".zip");
                    // The zip is written before the delete, so if zipping throws, control jumps to
                    // the catch and the live log is left in place.
                    ZipLogTo(zipFile);
                    File.Delete(_logPath);
                    // The index is keyed by bare file name, the same key ReloadSavedList looks up
                    // to fill the session column.
                    RecordSessionFor(Path.GetFileName(zipFile));
                    LblStatus.Text = "Log zipped as " + Path.GetFileName(zipFile) + " — fresh log started.";
                    LogEvents.Add("Log saved to the data store (" + Path.GetFileName(zipFile) + ")");
                    break;
                }
                case 2:   // copy as a FILE (for email) — a log/zip sitting in the clipboard
                {
                    // A named copy is written into the data store first because a file-drop list
                    // carries a path, not content; that copy stays on disk afterwards and shows up
                    // in the saved list.
                    string f = zip
                        ? Path.Combine(_fenvetiaDbDir, "CIMAdb_Log_" + stamp + suf + ".zip")
                        : Path.Combine(_fenvetiaDbDir, "CIMAdb_Log_" + stamp + suf + ".log");
                    if (zip) ZipLogTo(f); else File.Copy(_logPath, f, true);
                    // The clipboard holds the path of the copy just made, so the live log can be
                    // deleted right after without breaking a later paste.
                    System.Windows.Clipboard.SetFileDropList(new System.Collections.Specialized.StringCollection { f });
                    File.Delete(_logPath);
                    RecordSessionFor(Path.GetFileName(f));
                    LblStatus.Text = "Log copied to clipboard as file " + Path.GetFileName(f) + " — fresh log started.";
                    LogEvents.Add("Log copied to clipboard as a file, then deleted");
                    break;
                }
                case 3:   // copy the log TEXT, for pasting
                    // The whole log is read into memory and put on the clipboard before the
                    // delete; this option writes no file and no index entry.
                    System.Windows.Clipboard.SetText(File.ReadAllText(_logPath));
                    File.Delete(_logPath);
                    LblStatus.Text = "Log text copied to clipboard — fresh log started.";
                    LogEvents.Add("Log copied to clipboard, then deleted");
                    break;
                case 4:   // delete without saving (guarded by an explicit confirm)
                    // No is the default button, so Enter cancels; on cancel the flag is restored
                    // and the method returns before the refresh and log line below.
                    if (KolateMessageBox.Show(this, "Delete the current log without saving anything?",
                            "Manage Logs", MessageBoxButton.YesNo, MessageBoxImage.Warning,
                            MessageBoxResult.No) != MessageBoxResult.Yes)
                    { Logger.Enabled = wasEnabled; return; }
                    File.Delete(_logPath);
                    LblStatus.Text = "Log deleted — fresh log started.";
                    LogEvents.Add("Log deleted without saving");
                    break;
            }

            // Logging back on; the first line of the fresh log records what happened to the previous one.
            Logger.Enabled = wasEnabled;
            // Logging is switched back on before this call so the line can be written; it names
            // the option number and the stamp plus suffix used for the saved name.
            Logger.Log($"[DeleteLog] Fresh log started (option {choice}); previous log handled at {stamp}{suf}.");
            // Both views are refreshed because the folder contents and the live log have both
            // changed.
            ReloadSavedList();
            ScanFor(QuickPatterns());
        }
        catch (Exception ex)
        {
            // The inner try keeps a failure while restoring the flag from hiding the original
            // error; the error line is then written with logging restored.
            try { Logger.Enabled = wasEnabled; } catch { /* best effort */ }
            Logger.Log("[DeleteLog] ERROR: " + ex.Message);
            LblStatus.Text = "Action failed: " + ex.Message;
        }
    }

    /// <summary>
    /// Option 1: zip into the data store, then delete the live log.
    /// </summary>
    private void BtnAct1_Click(object sender, RoutedEventArgs e) => RunLegacyAction(1);

    /// <summary>
    /// Archive the live log to a zip and keep logging to it. The live file itself is not touched.
    /// </summary>
    private void BtnAct1b_Click(object sender, RoutedEventArgs e)
    {
        // Same guard, stamp and naming as option 1, but the live file is only read, so logging
        // carries on into the same file after the snapshot.
        if (!File.Exists(_logPath)) { LblStatus.Text = "There is no current log file yet."; return; }
        string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
        string suf = DescSuffix();
        bool wasEnabled = Logger.Enabled;
        Logger.Enabled = false;                   // the archiving must not write its own line into the archive
        try
        {
            string zipFile = Path.Combine(_fenvetiaDbDir, "CIMAdb_" + stamp + suf + ".zip");
            ZipLogTo(zipFile);                    // snapshot of everything up to this moment
            RecordSessionFor(Path.GetFileName(zipFile));
            // Logging is restored only after the zip is closed, so the line below goes into the
            // live log and not into the snapshot.
            Logger.Enabled = wasEnabled;
            Logger.Log($"[DeleteLog] Log archived as {Path.GetFileName(zipFile)} (option 1b); current log CONTINUES.");
            LblStatus.Text = "Log zipped as " + Path.GetFileName(zipFile) + " — current log continues.";
            LogEvents.Add("Log archived to the data store, log continues (" + Path.GetFileName(zipFile) + ")");
            ReloadSavedList();
        }
        catch (Exception ex)
        {
            // Unlike RunLegacyAction, no error line is written here; only the status text reports
            // the failure.
            try { Logger.Enabled = wasEnabled; } catch { /* best effort */ }
            LblStatus.Text = "Archive failed: " + ex.Message;
        }
    }

    /// <summary>
    /// The quick-search set is kept in its own small JSON list.
    /// It survives closing the window and restarting the app.
    /// </summary>
    private static string QuickSearchesPath =>
        Path.Combine(FENVETIA.Core.Config.AppPaths.AppData, "CIMAdb", "quick_searches.json");

    /// <summary>Default quick searches, used when no set has been saved.</summary>
    private static readonly string[] _defaultQuick =
        { "p1_slot_01", "p2_slot_01", "p2_slot_12", "p3_slot_01" };

    /// <summary>
    /// The saved list is trimmed, blank entries dropped and duplicates removed ignoring case,
    /// keeping the first, so ["abc", " ABC ", ""] becomes ["abc"]. An empty result, a missing file
    /// or any exception falls back to a fresh copy of the defaults, which callers may modify
    /// freely.
    /// </summary>
    private List<string> LoadQuickSearches()
    {
        try
        {
            if (File.Exists(QuickSearchesPath))
            {
                // A JSON null yields null and is replaced by an empty list; a null element becomes
                // "" and is dropped by the length filter.
                var saved = (JsonSerializer.Deserialize<List<string>>(File.ReadAllText(QuickSearchesPath)) ?? new())
                    .Select(x => (x ?? "").Trim()).Where(x => x.Length > 0)
                    .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                if (saved.Count > 0) return saved;
            }
        }
        catch (Exception ex) { Logger.Log("[ManageLogs] quick_searches load: " + ex.Message); }
        return new List<string>(_defaultQuick);
    }

    /// <summary>
    /// Writes the list as indented JSON, creating the folder first for a fresh install. Failures
    /// are only logged, so the buttons still change for this session even if the file was not
    /// written.
    /// </summary>
    private void SaveQuickSearches(List<string> patterns)
    {
        try
        {
            string dir = Path.GetDirectoryName(QuickSearchesPath)!;
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(QuickSearchesPath,
                JsonSerializer.Serialize(patterns, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex) { Logger.Log("[ManageLogs] quick_searches save: " + ex.Message); }
    }

    /// <summary>
    /// Replaces every button. Each keeps the raw pattern in Tag, which QuickPatterns and
    /// Quick_Click read back.
    /// </summary>
    private void BuildQuickButtons(List<string> patterns)
    {
        QuickWrap.Children.Clear();
        foreach (string p in patterns)
        {
            // In WPF a single underscore in button Content marks an access key, so underscores are
            // doubled to show literally; Tag keeps the unaltered text.
            var b = new Button { Content = p.Replace("_", "__"), Tag = p, Margin = new Thickness(2), Padding = new Thickness(8, 3, 8, 3),
                                 ToolTip = $"Search the current log for \"{p}\". Use Edit… to change this button set - your set is remembered." };
            b.Click += Quick_Click;
            QuickWrap.Children.Add(b);
        }
    }

    /// <summary>Edit the quick-search set (one per line) and remember it.</summary>
    private void BtnEditQuick_Click(object sender, RoutedEventArgs e)
    {
        // The editing dialog is built in code. The box is seeded from the current buttons, so it
        // shows exactly what is on screen.
        var box = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.NoWrap,
                                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                                FontFamily = new System.Windows.Media.FontFamily("Consolas"),
                                Margin = new Thickness(8),
                                Text = string.Join(Environment.NewLine, QuickPatterns()) };
        var hint = new TextBlock { Text = "One search text per line. These become the quick-search buttons and are remembered every time Manage Logs opens, until you change them again.",
                                   Margin = new Thickness(8, 0, 8, 0), TextWrapping = TextWrapping.Wrap };
        var ok = new Button { Content = "OK", Width = 80, Margin = new Thickness(4), IsDefault = true };
        var cancel = new Button { Content = "Cancel", Width = 80, Margin = new Thickness(4), IsCancel = true };
        var defaults = new Button { Content = "Restore Defaults", Width = 120, Margin = new Thickness(4),
                                    ToolTip = "Bring back the M2C sound-test set (p1_slot_01, p2_slot_01, p2_slot_12, p3_slot_01)." };
        // Restore Defaults only refills the text box; nothing is saved unless OK is pressed
        // afterwards.
        defaults.Click += (_, _) => box.Text = string.Join(Environment.NewLine, _defaultQuick);
        var buttons = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                                       Margin = new Thickness(4) };
        buttons.Children.Add(defaults); buttons.Children.Add(ok); buttons.Children.Add(cancel);
        var panel = new DockPanel();
        DockPanel.SetDock(hint, System.Windows.Controls.Dock.Top);
        DockPanel.SetDock(buttons, System.Windows.Controls.Dock.Bottom);
        // A DockPanel gives its last child the remaining space, so the box is added after the
        // docked hint and buttons to fill the middle.
        panel.Children.Add(hint); panel.Children.Add(buttons); panel.Children.Add(box);
        var dlg = new Window { Title = "Edit Quick Searches", Owner = this, Width = 420, Height = 330,
                               WindowStartupLocation = WindowStartupLocation.CenterOwner, Content = panel };
        // Cancel and Escape close through IsCancel with a result that is not true, so only OK
        // reaches the code after ShowDialog.
        ok.Click += (_, _) => { dlg.DialogResult = true; dlg.Close(); };
        if (dlg.ShowDialog() != true) return;
        // Lines split on CR or LF with empty pieces removed, then trimmed and deduplicated
        // ignoring case; clearing the box entirely falls back to the defaults.
        var list = box.Text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.Trim()).Where(x => x.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (list.Count == 0) list = new List<string>(_defaultQuick);
        SaveQuickSearches(list);
        BuildQuickButtons(list);
        // The scan runs after the buttons are rebuilt because QuickPatterns reads the new buttons.
        ScanFor(QuickPatterns());
        LblStatus.Text = $"Quick searches updated ({list.Count} button(s)) — the set is remembered.";
        LogEvents.Add($"Quick searches customized ({list.Count} entries)");
    }

    private void BtnAct2_Click(object sender, RoutedEventArgs e) => RunLegacyAction(2);
    private void BtnAct3_Click(object sender, RoutedEventArgs e) => RunLegacyAction(3);
    private void BtnAct4_Click(object sender, RoutedEventArgs e) => RunLegacyAction(4);

    /// <summary>
    /// Opens the live log with the shell's associated program; the file is neither copied nor
    /// deleted.
    /// </summary>
    private void BtnOpenLog_Click(object sender, RoutedEventArgs e)
    {
        if (!File.Exists(_logPath)) { LblStatus.Text = "The log file does not exist yet — turn LOGGING ACTIVE first."; return; }
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(_logPath) { UseShellExecute = true }); }
        catch (Exception ex) { LblStatus.Text = "Open failed: " + ex.Message; }
    }

    // ------------------------------------------------- logging preferences

    /// <summary>
    /// Arms a startup question for the next launch.
    /// Clicking never changes the running log.
    /// </summary>
    private void ChkAutoStart_Click(object sender, RoutedEventArgs e)
    {
        // The flag is saved at once through PersistenceService; the running log is not changed.
        _ui.LoggingAutoStart = ChkAutoStart.IsChecked == true;
        PersistenceService.Save(_ui);
        LblStatus.Text = _ui.LoggingAutoStart
            ? "Auto-start armed: Dratano will ask on the next launch whether logging should remain active."
            : "Auto-start disarmed: Dratano starts with LOGGING OFF as usual.";
        LogEvents.Add(_ui.LoggingAutoStart ? "Startup logging enabled" : "Startup logging disabled");
    }

    private void ChkFromStartup_Click(object sender, RoutedEventArgs e)
    {
        // Same pattern for the startup-transition flag; BtnApply_Click also writes both flags from
        // the checkboxes.
        _ui.LoggingFromStartup = ChkFromStartup.IsChecked == true;
        PersistenceService.Save(_ui);
        LblStatus.Text = _ui.LoggingFromStartup
            ? "Startup-transition logging armed: next launch logs from the earliest point and skips the prompt."
            : "Startup-transition logging disarmed: logging starts only when you turn it on (or via the prompt).";
        LogEvents.Add(_ui.LoggingFromStartup ? "Startup-transition logging enabled" : "Startup-transition logging disabled");
    }

    // ------------------------------------------------- grep Find

    /// <summary>The quick-search set, read from the (editable) buttons rather than cached, so edits
    /// take effect without a window reopen.</summary>
    private List<string> QuickPatterns() =>
        QuickWrap.Children.OfType<Button>().Select(b => (b.Tag as string) ?? (string)b.Content).ToList();

    /// <summary>
    /// Grep the CURRENT session log for each pattern.
    /// Each row shows the timestamp of the LATEST matching line, so "Missing" is decisive.
    /// </summary>
    private void ScanFor(List<string> patterns)
    {
        // One slot per pattern, null until a line matches. Later matches overwrite earlier ones,
        // so each slot ends holding the stamp of the last matching line.
        var last = new string[patterns.Count];          // ISO timestamp of the last matching line, else null
        // On a read failure the status shows the error and the method returns before clearing, so
        // the previous rows stay on screen.
        try
        {
            // A missing log file leaves every slot null, so every pattern is listed as Missing.
            if (File.Exists(_logPath))
            {
                // These sharing flags let the file open while another handle has it open for
                // writing or deletion.
                using var fs = new FileStream(_logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                using var reader = new StreamReader(fs);
                string? line;
                while ((line = reader.ReadLine()) != null)
                    for (int i = 0; i < patterns.Count; i++)
                        if (line.IndexOf(patterns[i], StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            // The stamp is everything before the first tab. A line with no tab, or
                            // one that starts with a tab, stores "", which still counts as found
                            // and later shows an empty time.
                            int tab = line.IndexOf('\t');
                            last[i] = tab > 0 ? line.Substring(0, tab) : "";
                        }
            }
        }
        catch (Exception ex) { LblStatus.Text = "Search failed: " + ex.Message; return; }

        // Rows are rebuilt in pattern order, one per pattern, even for duplicates passed in.
        _results.Clear();
        for (int i = 0; i < patterns.Count; i++)
        {
            bool found = last[i] != null;
            _results.Add(new GrepResultRow
            {
                Pattern = patterns[i],
                Found = found ? "Yes" : "Missing",
                FoundIcon = found
                    ? "pack://application:,,,/Assets/Icons/ManageLogs/found_check_circle_32.png"
                    : "pack://application:,,,/Assets/Icons/ManageLogs/missing_cross_circle_32.png",
                LastMatch = found ? FormatTime(last[i]!) : "—",
                RowBrush = found ? System.Windows.Media.Brushes.White : MissBrush   // Missing → red tint
            });
        }
    }

    /// <summary>Shows the last-match time as HH:mm:ss in local time.
    /// Log lines begin with a UTC ISO timestamp.</summary>
    private static string FormatTime(string isoUtc)
    {
        // AssumeUniversal treats a stamp without an offset as UTC and AdjustToUniversal keeps the
        // result in UTC, so ToLocalTime converts exactly once to the machine's zone.
        if (DateTime.TryParse(isoUtc, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var dt))
            return dt.ToLocalTime().ToString("HH:mm:ss");
        // If parsing fails, a string of 19 or more characters is taken to be in
        // yyyy-MM-ddTHH:mm:ss form and characters 11 to 18 are returned as the time, unconverted;
        // shorter strings, including "", come back unchanged.
        return isoUtc.Length >= 19 ? isoUtc.Substring(11, 8) : isoUtc;
    }

    /// <summary>
    /// Scans for the typed text alone, so the results grid is replaced by a single row; the quick
    /// rows come back on the next scan of the quick set.
    /// </summary>
    private void BtnRunSearch_Click(object sender, RoutedEventArgs e)
    {
        string p = (TxtSearch.Text ?? "").Trim();
        if (p.Length == 0) { LblStatus.Text = "Type something to search for first."; return; }
        ScanFor(new List<string> { p });
        LblStatus.Text = $"Search ran for \"{p}\".";
        LogEvents.Add($"Search ran for {p}");
    }

    /// <summary>
    /// Find Missing re-greps every quick-search pattern, plus any typed-in pattern.
    /// The refreshed "Found" column then shows what is missing.
    /// </summary>
    private void BtnFindMissing_Click(object sender, RoutedEventArgs e)
    {
        // The typed text is added only if no quick pattern equals it ignoring case, so it never
        // produces a duplicate row.
        var patterns = QuickPatterns();
        string typed = (TxtSearch.Text ?? "").Trim();
        if (typed.Length > 0 && !patterns.Contains(typed, StringComparer.OrdinalIgnoreCase)) patterns.Add(typed);
        ScanFor(patterns);
        // Counts rows whose Found text contains "Missing", the value ScanFor writes when a pattern
        // had no match.
        int missing = _results.Count(r => r.Found.Contains("Missing"));
        LblStatus.Text = missing == 0
            ? "Find Missing: every expected substring is present."
            : $"Find Missing: {missing} substring(s) NOT found — those rows are tinted red.";
        LogEvents.Add($"Search ran for {patterns.Count} pattern(s) (Find Missing)");
    }

    /// <summary>
    /// The button's pattern is copied into the search box first, so the search, the status text and
    /// a later Find Missing all use it.
    /// </summary>
    private void Quick_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button b)
        {
            TxtSearch.Text = (b.Tag as string) ?? (string)b.Content;
            BtnRunSearch_Click(sender, e);
        }
    }

    /// <summary>
    /// Enter in the box runs the same search as the button, and the key is marked handled so it is
    /// not processed further.
    /// </summary>
    private void TxtSearch_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Enter) { BtnRunSearch_Click(sender, e); e.Handled = true; }
    }

    // ------------------------------------------------- saved logs

    /// <summary>
    /// The description column comes from the file name: CIMAdb_(Log_)?yyyymmdd_hhmmss_&lt;description&gt;.log|zip.
    /// The session column comes from CIMAdb\logs_index.json, which is written at save time.
    /// The index is best-effort; saves without an entry show "—".
    /// </summary>
    private string IndexPath => Path.Combine(_fenvetiaDbDir, "logs_index.json");

    /// <summary>
    /// Maps saved file names to session tags. A missing file, a JSON null or an unreadable index
    /// gives an empty map.
    /// </summary>
    private Dictionary<string, string> LoadIndex()
    {
        try { if (File.Exists(IndexPath)) return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(IndexPath)) ?? new(); } catch { /* unreadable index = no extra columns */ }
        return new();
    }

    /// <summary>
    /// Reads, updates and rewrites the whole index. A null session is stored as "", which the list
    /// later shows as "—".
    /// </summary>
    private void RecordSessionFor(string fileName)
    {
        // Best-effort: the saved file carries the session tag it was written under.
        try
        {
            var idx = LoadIndex();
            idx[fileName] = _ui.LastSession ?? "";
            File.WriteAllText(IndexPath, JsonSerializer.Serialize(idx));
        }
        catch { /* index is informational */ }
    }

    /// <summary>
    /// Lists files named CIMAdb_* in the data store folder with a .log or .zip extension, excluding
    /// the live log itself and backup zips, and then reapplies the current filter and sort.
    /// </summary>
    private void ReloadSavedList()
    {
        var idx = LoadIndex();
        _savedAll = Directory.Exists(_fenvetiaDbDir)
            ? Directory.GetFiles(_fenvetiaDbDir, "CIMAdb_*.*")
                .Where(f => f.EndsWith(".log", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                .Where(f => !string.Equals(f, _logPath, StringComparison.OrdinalIgnoreCase))
                .Where(f => !Path.GetFileName(f).StartsWith("CIMAdb_backup_", StringComparison.OrdinalIgnoreCase))   // backups live in the same folder
                .Select(f =>
                {
                    var fi = new FileInfo(f);
                    string name = fi.Name;
                    // Size is bytes divided by 1,048,576 with one decimal, so a 3,670,016-byte
                    // file shows as "3.5 MB".
                    return new SavedLogRow
                    {
                        Path = f,
                        WhenUtc = fi.LastWriteTimeUtc,
                        When = fi.LastWriteTime.ToString("yyyy-MM-dd HH:mm"),
                        Description = DescOf(name),
                        Type = fi.Extension.TrimStart('.').ToLowerInvariant(),
                        Session = idx.TryGetValue(name, out var s) && !string.IsNullOrWhiteSpace(s) ? s : "—",
                        Size = $"{fi.Length / 1048576.0:0.0} MB"
                    };
                })
                .ToList()
            : new List<SavedLogRow>();
        ApplySavedFilter();
    }

    /// <summary>Description portion of a saved log name: CIMAdb_(Log_)?yyyymmdd_hhmmss_&lt;description&gt;.log|zip.</summary>
    private static string DescOf(string fileName)
    {
        // Example: "CIMAdb_Log_" + 8 digits + "_" + 6 digits + "_night_run.zip" gives "night run",
        // and a before-restore archive gives "before restore". A name without the stamp is
        // returned whole with underscores turned into spaces, and an empty description shows "(no
        // description)".
        string stem = Path.GetFileNameWithoutExtension(fileName);
        // The underscore after the time is optional, so a name ending right after the stamp still
        // matches, with an empty group.
        var m = System.Text.RegularExpressions.Regex.Match(stem, @"^CIMAdb_(?:Log_)?\d{8}_\d{6}_?(?<d>.*)$");
        string d = m.Success ? m.Groups["d"].Value : stem;
        return string.IsNullOrWhiteSpace(d) ? "(no description)" : d.Replace('_', ' ');
    }

    private void ApplySavedFilter()
    {
        // Filters and sorts a view of _savedAll without changing it, then hands the grid a new
        // list each time.
        IEnumerable<SavedLogRow> v = _savedAll;
        string desc = (TxtFilterDesc.Text ?? "").Trim();
        if (desc.Length > 0) v = v.Where(r => r.Description.IndexOf(desc, StringComparison.OrdinalIgnoreCase) >= 0);
        // The picker date carries no kind, so ToUniversalTime treats its midnight as local time
        // before comparing it with the UTC file times.
        if (DateFrom.SelectedDate is { } from) v = v.Where(r => r.WhenUtc >= from.Date.ToUniversalTime());
        // Picking the same day for From and To keeps files written from that local midnight up to,
        // but not including, the next one.
        if (DateTo.SelectedDate is { } to) v = v.Where(r => r.WhenUtc < to.Date.AddDays(1).ToUniversalTime());  // inclusive day
        // Index 1 sorts oldest first; any other index, including no selection, sorts newest first.
        v = CmbSort.SelectedIndex == 1 ? v.OrderBy(r => r.WhenUtc) : v.OrderByDescending(r => r.WhenUtc);
        SavedView.ItemsSource = v.ToList();
    }

    /// <summary>
    /// Shared handler for the description box, both date pickers and the sort box.
    /// </summary>
    private void SavedFilterChanged(object s, EventArgs e)
    {
        if (SavedView == null) return;   // fires during InitializeComponent, before the rest of the ctor ran
        ApplySavedFilter();
    }
    private void BtnReloadSaved_Click(object s, RoutedEventArgs e) => ReloadSavedList();

    /// <summary>
    /// The selected row, or null when nothing is selected; every organizer action checks it first.
    /// </summary>
    private SavedLogRow? SelSaved => SavedView.SelectedItem as SavedLogRow;

    /// <summary>
    /// Puts the file's path on the clipboard as a file-drop list so it can be pasted as a file.
    /// Logging stays on, so the log line lands in the current log.
    /// </summary>
    private void BtnCopySaved_Click(object sender, RoutedEventArgs e)
    {
        var sel = SelSaved;
        if (sel == null) { LblStatus.Text = "Select a saved log first."; return; }
        try
        {
            System.Windows.Clipboard.SetFileDropList(new System.Collections.Specialized.StringCollection { sel.Path });
            LblStatus.Text = "Copied to clipboard as file: " + Path.GetFileName(sel.Path);
            Logger.Log("[LogOrganizer] Copied saved log to clipboard: " + sel.Path);
            LogEvents.Add("Saved log copied as file (" + Path.GetFileName(sel.Path) + ")");
        }
        catch (Exception ex) { LblStatus.Text = "Copy failed: " + ex.Message; }
    }

    /// <summary>
    /// Restore a saved log as the CURRENT log. The present log is first zipped aside as
    /// CIMAdb_&lt;timestamp&gt;_before_restore.zip. The chosen log is then copied over the live log;
    /// a zip is unpacked from its .log entry.
    /// </summary>
    private void BtnRestoreSaved_Click(object sender, RoutedEventArgs e)
    {
        // The confirm defaults to No, so Enter cancels and nothing on disk changes.
        var sel = SelSaved;
        if (sel == null) { LblStatus.Text = "Select a saved log first."; return; }
        if (KolateMessageBox.Show(this,
            $"Replace the CURRENT log with:\n{Path.GetFileName(sel.Path)}\n\nThe current log is archived first (CIMAdb_<timestamp>_before_restore.zip), so nothing is lost.",
            "Manage Logs — restore", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;

        // Logging is off while the live file is archived and overwritten, so no line lands in
        // either file.
        bool wasEnabled = Logger.Enabled;
        Logger.Enabled = false;
        try
        {
            string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            // The archive is made only when a live log exists. Its name makes it appear in the
            // saved list with the description "before restore".
            if (File.Exists(_logPath))
            {
                string archive = Path.Combine(_fenvetiaDbDir, "CIMAdb_" + stamp + "_before_restore.zip");
                ZipLogTo(archive);
            }

            if (sel.Path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            {
                using var zip = System.IO.Compression.ZipFile.OpenRead(sel.Path);
                // Prefers the first entry whose name ends in .log, which matches the fenvetia.log
                // entry that ZipLogTo writes; otherwise it takes the first entry of any kind.
                var entry = zip.Entries.FirstOrDefault(en => en.Name.EndsWith(".log", StringComparison.OrdinalIgnoreCase))
                            ?? zip.Entries.FirstOrDefault();
                // An empty zip stops here. The before-restore archive already written stays, and
                // the live log is unchanged.
                if (entry == null) { LblStatus.Text = "That zip contains no log entry."; Logger.Enabled = wasEnabled; return; }
                // Overwrite true replaces the live file in place.
                entry.ExtractToFile(_logPath, true);
            }
            else
            {
                File.Copy(sel.Path, _logPath, true);
            }

            Logger.Enabled = wasEnabled;
            // Written after logging is restored, so it becomes a line in the restored log.
            Logger.Log("[LogOrganizer] Current log RESTORED from " + Path.GetFileName(sel.Path) + " (previous archived).");
            LblStatus.Text = "Current log restored from " + Path.GetFileName(sel.Path) + ".";
            LogEvents.Add("Log restored from " + Path.GetFileName(sel.Path));
            ReloadSavedList();
            ScanFor(QuickPatterns());
        }
        catch (Exception ex)
        {
            try { Logger.Enabled = wasEnabled; } catch { /* best effort */ }
            LblStatus.Text = "Restore failed: " + ex.Message;
        }
    }

    private void BtnRenameSaved_Click(object sender, RoutedEventArgs e)
    {
        var sel = SelSaved;
        if (sel == null) { LblStatus.Text = "Select a saved log first."; return; }
        // The box is seeded from the displayed description with spaces turned back into
        // underscores; "(no description)" starts empty.
        var box = new TextBox { Text = sel.Description == "(no description)" ? "" : sel.Description.Replace(' ', '_'), Height = 24, Margin = new Thickness(0, 6, 0, 10) };
        var ok = new Button { Content = "Rename", Width = 90, IsDefault = true };
        var cancel = new Button { Content = "Cancel", Width = 90, Margin = new Thickness(6, 0, 0, 0), IsCancel = true };
        var buttons = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        buttons.Children.Add(ok); buttons.Children.Add(cancel);
        var panel = new StackPanel { Margin = new Thickness(12) };
        panel.Children.Add(new TextBlock { Text = "New description for\n" + Path.GetFileName(sel.Path), TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(box);
        panel.Children.Add(buttons);
        var dlg = new Window { Title = "Rename saved log", Owner = this, Content = panel, SizeToContent = SizeToContent.WidthAndHeight,
                               MinWidth = 380, WindowStartupLocation = WindowStartupLocation.CenterOwner, ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false };
        // Setting DialogResult on a window shown with ShowDialog closes it, so this OK handler
        // needs no explicit Close.
        ok.Click += (_, _) => { dlg.DialogResult = true; };
        if (dlg.ShowDialog() != true) return;
        try
        {
            var nameNoExt = Path.GetFileNameWithoutExtension(sel.Path);
            // Keeps the CIMAdb_ prefix, the optional Log_ part and the stamp. A name without that
            // prefix keeps its whole stem, and the new description is appended after it.
            var stampPart = System.Text.RegularExpressions.Regex.Match(nameNoExt, @"^(?<p>CIMAdb_(?:Log_)?\d{8}_\d{6})");
            string prefix = stampPart.Success ? stampPart.Groups["p"].Value : nameNoExt;   // the timestamp prefix stays at the front
            string d = box.Text.Trim();
            // Same cleaning as DescSuffix: "night run" becomes "_night_run" after the prefix, and
            // an empty entry leaves just the prefix and the extension.
            foreach (char c in Path.GetInvalidFileNameChars()) d = d.Replace(c, '_');
            d = System.Text.RegularExpressions.Regex.Replace(d, @"\s+", "_");
            d = System.Text.RegularExpressions.Regex.Replace(d, @"_{2,}", "_").Trim('_');
            string newName = prefix + (d.Length == 0 ? "" : "_" + d) + Path.GetExtension(sel.Path);
            string dest = Path.Combine(_fenvetiaDbDir, newName);
            // When the name does not change, nothing is moved and the index is not rewritten; the
            // log line and status are still produced.
            if (!string.Equals(dest, sel.Path, StringComparison.OrdinalIgnoreCase))
            {
                // File.Move throws if a file with the new name already exists; the catch reports
                // it and the index stays as it was.
                File.Move(sel.Path, dest);
                var idx = LoadIndex();
                // The session tag moves to the new name only if the old name had an entry.
                if (idx.Remove(Path.GetFileName(sel.Path), out var sess)) idx[newName] = sess;
                File.WriteAllText(IndexPath, JsonSerializer.Serialize(idx));
            }
            Logger.Log("[LogOrganizer] Renamed " + Path.GetFileName(sel.Path) + " → " + newName);
            LblStatus.Text = "Renamed to " + newName + ".";
            LogEvents.Add("Saved log renamed (" + newName + ")");
            ReloadSavedList();
        }
        catch (Exception ex) { LblStatus.Text = "Rename failed: " + ex.Message; }
    }

    /// <summary>
    /// Copies the selected file to the place chosen in the save dialog, overwriting any file there;
    /// the copy in the data store is kept.
    /// </summary>
    private void BtnExportSaved_Click(object sender, RoutedEventArgs e)
    {
        var sel = SelSaved;
        if (sel == null) { LblStatus.Text = "Select a saved log first."; return; }
        var dlg = new Microsoft.Win32.SaveFileDialog { FileName = Path.GetFileName(sel.Path), Filter = "Log archives (*.zip;*.log)|*.zip;*.log|All files (*.*)|*.*" };
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            File.Copy(sel.Path, dlg.FileName, true);
            LblStatus.Text = "Exported to " + dlg.FileName + ".";
            Logger.Log("[LogOrganizer] Exported " + Path.GetFileName(sel.Path) + " → " + dlg.FileName);
            LogEvents.Add("Saved log exported (" + Path.GetFileName(dlg.FileName) + ")");
        }
        catch (Exception ex) { LblStatus.Text = "Export failed: " + ex.Message; }
    }

    /// <summary>Delete one saved log; with nothing selected, delete every listed saved log after confirming.</summary>
    private void BtnClearSaved_Click(object sender, RoutedEventArgs e)
    {
        // With a row selected, only that file is deleted after a confirm; with nothing selected,
        // the clear-all branch below runs.
        var sel = SelSaved;
        if (sel != null)
        {
            if (KolateMessageBox.Show(this, "Delete this saved log?\n\n" + Path.GetFileName(sel.Path),
                    "Manage Logs — delete", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
                return;
            try
            {
                File.Delete(sel.Path);
                Logger.Log("[LogOrganizer] Deleted saved log " + Path.GetFileName(sel.Path));
                LogEvents.Add("Saved log deleted (" + Path.GetFileName(sel.Path) + ")");
                ReloadSavedList();
                LblStatus.Text = "Saved log deleted.";
            }
            catch (Exception ex) { LblStatus.Text = "Delete failed: " + ex.Message; }
            return;
        }
        // Clear-all uses _savedAll, so every listed file is deleted whatever the description and
        // date filters show.
        if (_savedAll.Count == 0) { LblStatus.Text = "There are no saved logs to clear."; return; }
        if (KolateMessageBox.Show(this, $"Delete ALL {_savedAll.Count} saved log file(s) from the data store folder?\n(The active log is untouched.)",
                "Clear saved logs", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;
        // Each failure is logged and skipped, and n counts only the files actually deleted.
        int n = 0;
        foreach (var r in _savedAll)
        {
            try { File.Delete(r.Path); n++; } catch (Exception ex) { Logger.Log("[LogOrganizer] Clear failed for " + r.Path + ": " + ex.Message); }
        }
        Logger.Log($"[LogOrganizer] Cleared {n} saved log file(s)");
        LogEvents.Add($"Cleared {n} saved log file(s)");
        ReloadSavedList();
        LblStatus.Text = $"Cleared {n} saved log file(s).";
    }

    // ------------------------------------------------- backup & recovery

    private void BtnBackupDb_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            // The zip goes into the parent of the data store folder, so it is not inside the tree
            // being copied.
            string zip = Path.Combine(Path.GetDirectoryName(_fenvetiaDbDir)!, "CIMAdb_backup_" + stamp + ".zip");
            // Stage a COPY and zip the staging dir; files that cannot be read are skipped,
            // and the original folder is never written.
            string stage = Path.Combine(Path.GetTempPath(), "fenvetia_bk_" + stamp);
            // The staging folder name carries the same stamp; CreateDirectory does nothing if it
            // already exists.
            Directory.CreateDirectory(stage);
            // Copying into a subfolder named CIMAdb while zipping with includeBaseDirectory false
            // puts that folder at the zip root. That is the folder the restore instructions tell
            // the user to find inside the unpacked checkpoint.
            CopyDir(_fenvetiaDbDir, Path.Combine(stage, "CIMAdb"));
            // CreateFromDirectory fails on an existing file, so a zip from the same second is
            // removed first.
            if (File.Exists(zip)) File.Delete(zip);
            ZipFile.CreateFromDirectory(stage, zip, CompressionLevel.Fastest, includeBaseDirectory: false);
            // Failures to remove the temp tree are ignored, since the zip is already complete.
            try { Directory.Delete(stage, true); } catch { /* best effort: temp tree */ }
            LblStatus.Text = "Data store backed up → " + zip;
            Logger.Log("[ManageLogs] CIMAdb backup: " + zip);
            LogEvents.Add("Backup created");
        }
        catch (Exception ex) { LblStatus.Text = "Backup failed: " + ex.Message; }
    }

    /// <summary>
    /// Copy a directory tree with shared-read handles, so files still open for writing are copied too.
    /// A file that cannot be opened at all is skipped rather than aborting the copy.
    /// </summary>
    private static void CopyDir(string src, string dst)
    {
        // Recurses depth first: a folder's files are copied, then each subfolder is copied into a
        // same-named subfolder of dst.
        Directory.CreateDirectory(dst);
        foreach (var f in Directory.EnumerateFiles(src))
        {
            try
            {
                // ReadWrite and Delete sharing let a file still held open for writing or deletion
                // by another handle be read.
                using var input = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                using var output = File.Create(Path.Combine(dst, Path.GetFileName(f)));
                input.CopyTo(output);
            }
            catch { /* unreadable file: skipped */ }
        }
        foreach (var d in Directory.EnumerateDirectories(src))
            CopyDir(d, Path.Combine(dst, Path.GetFileName(d)));
    }

    /// <summary>
    /// Restore unpacks a chosen checkpoint zip beside the live store, then gives instructions.
    /// Replacing the live CIMAdb while FENVETIA runs is unsafe, so the operator does the final swap
    /// after closing FENVETIA.
    /// </summary>
    private void BtnRestoreDb_Click(object sender, RoutedEventArgs e)
    {
        // The filter defaults to backup zips and the dialog opens in the folder where backups are
        // written.
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "CIMAdb backups (CIMAdb_backup_*.zip)|CIMAdb_backup_*.zip|Zip files (*.zip)|*.zip",
            InitialDirectory = Path.GetDirectoryName(_fenvetiaDbDir)
        };
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            // Each restore unpacks into a new stamped folder beside the data store, so nothing in
            // the live store is written.
            string dest = Path.Combine(Path.GetDirectoryName(_fenvetiaDbDir)!, "CIMAdb_RESTORED_" + stamp);
            ZipFile.ExtractToDirectory(dlg.FileName, dest);
            Logger.Log("[ManageLogs] Restore checkpoint unpacked to " + dest);
            LogEvents.Add("Restore checkpoint unpacked");
            KolateMessageBox.Show(this,
                "The checkpoint was unpacked to:\n\n" + dest + "\n\n" +
                "To complete the restore SAFELY:\n" +
                "  1. Close Dratano.\n" +
                "  2. Rename the current CIMAdb folder (e.g. CIMAdb_old).\n" +
                "  3. Rename the unpacked CIMAdb folder inside the RESTORED folder to CIMAdb.\n" +
                "  4. Start Dratano.\n\n" +
                "Restoring while Dratano is running would risk half-overwritten live data, so that step stays manual.",
                "Manage Logs — restore checkpoint", MessageBoxButton.OK, MessageBoxImage.Information);
            // The unpacked folder is opened in the shell only after the instructions are
            // dismissed.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dest) { UseShellExecute = true });
        }
        catch (Exception ex) { LblStatus.Text = "Restore failed: " + ex.Message; }
    }

    /// <summary>
    /// Opens the data store folder in the shell.
    /// </summary>
    private void BtnOpenFolder_Click(object sender, RoutedEventArgs e)
    {
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(_fenvetiaDbDir) { UseShellExecute = true }); }
        catch (Exception ex) { LblStatus.Text = "Open folder failed: " + ex.Message; }
    }

    // ------------------------------------------------- media portability (persisted recorder refs)

    /// <summary>
    /// READ ONLY. Counts saved sheets whose persisted tiles point outside the data store, and shows the details.
    /// </summary>
    private void BtnAuditMedia_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The audit is read-only and its result supplies every count shown; IsClean picks
            // between the short note and the full breakdown.
            var r = Core.Services.MediaPortabilityService.AuditSheets();
            LblStatus.Text = r.Headline;
            string line = r.IsClean
                ? "Media audit: clean - all media inside the data store"
                : $"Media audit: {r.TilesOutside} tile(s) outside the data store";
            LogEvents.Add(line);

            string detail = r.Headline + "\n\n";
            if (r.IsClean)
            {
                detail += "Nothing to do. This is the state to expect from now on:\n" +
                          "copy-in on save means no new outside reference can be created.\n\n" +
                          "If this ever comes back non-zero, it means media arrived by an\n" +
                          "import or a restore of an older sheet, or was deleted from inside\n" +
                          "the data store by hand - not that repair is routine.";
            }
            else
            {
                detail += $"sheets scanned      : {r.SheetsScanned}\n" +
                          $"tiles scanned       : {r.TilesScanned}\n" +
                          $"inside the store       : {r.TilesInside}\n" +
                          $"outside, copyable   : {r.TilesOutsidePresent}\n" +
                          $"outside, MISSING    : {r.TilesOutsideMissing}\n\n";
                if (r.TilesOutsideMissing > 0)
                    detail += "The MISSING ones cannot be repaired until the files are put back\n" +
                              "or regenerated - the tile knows the path but the media is gone.\n\n";
                // Only the first 12 details are listed, so with 20 details the text ends with "...
                // and 8 more".
                detail += "First few:\n  " + string.Join("\n  ", r.Details.Take(12));
                if (r.Details.Count > 12) detail += $"\n  ... and {r.Details.Count - 12} more";
                detail += "\n\nUse 'Repair Media (one-off)' to copy the copyable ones in.";
            }

            KolateMessageBox.Show(this, detail, "Media audit", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex) { LblStatus.Text = "Audit failed: " + ex.Message; }
    }

    /// <summary>
    /// One-off sweep: copy the outside media INTO the data store and re-point every affected sheet,
    /// then audit again and report.
    /// </summary>
    private void BtnRepairMedia_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Auditing first lets a clean store return early, with no confirm and no write.
            var before = Core.Services.MediaPortabilityService.AuditSheets();
            if (before.IsClean)
            {
                LblStatus.Text = before.Headline;
                FENVETIA.UI.Services.Notify.Info(before.Headline +
                    "\n\nNothing to repair - and nothing should ever need\nrepairing again. Copy-in on save keeps it this way.",
                    "Repair media");
                return;
            }

            // The confirm quotes counts from the pre-repair audit, and the missing-media paragraph
            // is included only when that count is above zero.
            var confirm = KolateMessageBox.Show(this,
                $"{before.Headline}\n\n" +
                $"Repair will copy {before.TilesOutsidePresent} file(s) into\n" +
                "CIMAdb\\ClipboardStore\\_Portable and re-point the sheets.\n" +
                "Each sheet is backed up as .prerepair.bak first.\n" +
                "Your original files are COPIED, never moved or deleted.\n\n" +
                (before.TilesOutsideMissing > 0
                    ? $"{before.TilesOutsideMissing} tile(s) reference media that is already\n" +
                      "gone; those cannot be repaired until the files are restored.\n\n"
                    : "") + "Proceed?",
                "Repair media (one-off)", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (confirm != MessageBoxResult.Yes) { LblStatus.Text = "Repair cancelled."; return; }

            // A fresh audit follows the repair, so the report shows the state after repair next to
            // the repair's own counts.
            var r = Core.Services.MediaPortabilityService.RepairSheets();
            var after = Core.Services.MediaPortabilityService.AuditSheets();
            LblStatus.Text = $"Repair: {r.FilesCopied} copied, {r.SheetsRewritten} sheet(s) re-pointed. {after.Headline}";
            LogEvents.Add($"Media repair: {r.FilesCopied} file(s) copied into the data store");

            string detail =
                $"copied into the store  : {r.FilesCopied}\n" +
                $"sheets re-pointed   : {r.SheetsRewritten}\n" +
                $"errors              : {r.Errors.Count}\n\n" +
                "AFTER REPAIR\n" + after.Headline + "\n\n";
            if (after.IsClean)
                detail += "That is the end of it. The audit will stay at zero because every\n" +
                          "save now copies media in - you should not need to repair again.";
            else
                detail += $"{after.TilesOutsideMissing} tile(s) still point at media that is missing\n" +
                          "from disk. Put those files back (or regenerate them) and repair once\n" +
                          "more; nothing else is outstanding.";
            // At most the first 10 errors are listed.
            if (r.Errors.Count > 0)
                detail += "\n\nErrors:\n  " + string.Join("\n  ", r.Errors.Take(10));

            KolateMessageBox.Show(this, detail, "Repair media", MessageBoxButton.OK, MessageBoxImage.Information);
            ReloadSavedList();
        }
        catch (Exception ex) { LblStatus.Text = "Repair failed: " + ex.Message; }
    }

    // ------------------------------------------------- help / apply / close

    private void BtnHelp_Click(object sender, RoutedEventArgs e)
        => KolateMessageBox.Show(this,
            "CURRENT LOG ACTIONS — the proven flow: describe, choose zip, then 1-4 exactly as before (save into the " +
            "data store / copy as file / copy text / delete). Open current " +
            "log views without deleting.\n\n" +
            "LOGGING PREFERENCES — arm the startup prompt so logging can resume next launch (you are " +
            "always asked).\n\n" +
            "SEARCH / GREP — type a substring or press a quick button; Run Search checks one, Find " +
            "Missing checks them all in one pass and tints missing rows red. Times shown are the LAST " +
            "match, local time.\n\n" +
            "SAVED LOGS — every CIMAdb_*.zip/.log in the data store folder, filterable by description and " +
            "date. Copy (as file), Restore (replace current log, old one archived), Rename, Export…, Clear.\n\n" +
            "BACKUP & RECOVERY — zip the whole data store aside before a test run; Restore unpacks a " +
            "checkpoint beside the data store with safe swap instructions.\n\n" +
            "LOGGING EVENTS — what happened in this session, timestamped.",
            "Manage Logs — help", MessageBoxButton.OK, MessageBoxImage.Information);

    /// <summary>
    /// Writes both checkbox flags in a single save, then refreshes the saved list and the
    /// quick-search rows.
    /// </summary>
    private void BtnApply_Click(object sender, RoutedEventArgs e)
    {
        _ui.LoggingAutoStart = ChkAutoStart.IsChecked == true;
        _ui.LoggingFromStartup = ChkFromStartup.IsChecked == true;
        PersistenceService.Save(_ui);
        ReloadSavedList();
        ScanFor(QuickPatterns());
        LblStatus.Text = "Preferences saved; lists refreshed.";
    }

    /// <summary>
    /// Close raises Closed, which writes the layout one last time.
    /// </summary>
    private void BtnCloseWin_Click(object sender, RoutedEventArgs e) => Close();

    // ------------------------------------------------- window layout

    /// <summary>Remembered window size + position. The minimum size comes from the XAML.</summary>
    private static string LayoutPath =>
        System.IO.Path.Combine(FENVETIA.Core.Config.AppPaths.AppData, "CIMAdb", "managelogs_layout.json");

    /// <summary>One lock over every write of the layout file.</summary>
    private static readonly object _layoutLock = new();

    /// <summary>
    /// Restore the remembered rect onto the freshly made window.
    /// The position is kept only when the window's top strip would still be on screen.
    /// A remembered size below the minimum is ignored.
    /// This must run BEFORE Show().
    /// </summary>
    private void RestoreLayout()
    {
        // A missing file, a JSON null or any exception leaves the XAML size and startup location
        // unchanged.
        try
        {
            if (!File.Exists(LayoutPath)) return;
            var l = JsonSerializer.Deserialize<LayoutState>(File.ReadAllText(LayoutPath));
            if (l == null) return;

            // Width and height are each checked against the XAML minimums. A property missing from
            // the JSON keeps the LayoutState default, which is checked the same way.
            if (l.Width >= MinWidth) Width = l.Width;
            if (l.Height >= MinHeight) Height = l.Height;

            // NaN is the LayoutState default, so a file without Left or Top keeps the default
            // startup location.
            if (!double.IsNaN(l.Left) && !double.IsNaN(l.Top))
            {
                double vl = System.Windows.SystemParameters.VirtualScreenLeft;
                double vt = System.Windows.SystemParameters.VirtualScreenTop;
                double vw = System.Windows.SystemParameters.VirtualScreenWidth;
                double vh = System.Windows.SystemParameters.VirtualScreenHeight;
                // The point 120 to the right of and 40 below the saved top-left corner must lie
                // inside the virtual screen spanning all monitors. On a virtual screen running
                // from 0 to 1920, a saved Left of -2000 puts that point at -1880, so the position
                // is dropped.
                if (l.Left + 120 >= vl && l.Left + 120 <= vl + vw &&
                    l.Top + 40 >= vt && l.Top + 40 <= vt + vh)
                {
                    // Without Manual, WPF would place the window by its startup setting and ignore
                    // Left and Top.
                    WindowStartupLocation = WindowStartupLocation.Manual;
                    Left = l.Left;
                    Top = l.Top;
                }
                // else CenterOwner (the window's existing default) after all.
            }
        }
        catch { /* a bad layout file must never prevent the window opening */ }
    }

    /// <summary>
    /// Remember the rect after a move or resize, and on close. Minimized and maximized states are skipped.
    /// </summary>
    private void SaveLayout()
    {
        try
        {
            // Only the Normal state is recorded, so while minimized or maximized the file keeps
            // the last normal rect.
            if (WindowState != WindowState.Normal) return;
            var l = new LayoutState { Left = Left, Top = Top, Width = Width, Height = Height };
            // The lock is static, so writes from every instance of this window are serialised.
            lock (_layoutLock)
            {
                string? dir = System.IO.Path.GetDirectoryName(LayoutPath);
                if (!string.IsNullOrWhiteSpace(dir) && !System.IO.Directory.Exists(dir))
                    System.IO.Directory.CreateDirectory(dir);   // fresh install: the file write must create CIMAdb\
                File.WriteAllText(LayoutPath, JsonSerializer.Serialize(l));
            }
        }
        catch { /* never let layout persistence break the window */ }
    }

    /// <summary>
    /// The layout file's JSON shape. Left and Top default to NaN, meaning no remembered position,
    /// and the size defaults apply when Width or Height is absent.
    /// </summary>
    private sealed class LayoutState
    {
        public double Left { get; set; } = double.NaN;
        public double Top { get; set; } = double.NaN;
        public double Width { get; set; } = 1010;
        public double Height { get; set; } = 860;
    }
}
