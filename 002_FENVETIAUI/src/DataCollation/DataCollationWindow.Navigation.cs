/*
 * Builds and drives the stepped Data Collation window: a header with study actions and the study
 * name, a left rail with one button per step, a Back/Next footer, and a central host that shows
 * one page at a time. GoTo is the single path between steps. It records the step, runs
 * EnsureAnalysed for the later steps, builds a fresh page with that step's builder, then restyles
 * the rail through UpdateRail. Edits call Changed or MarkUnsaved; these set the flags that
 * EnsureAnalysed and ConfirmDiscard read, and LoadStudy resets them. Opening and saving go through
 * StudyStore, and ConfirmDiscard guards new, open and close.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using FENVETIA.Core.DataCollation;

namespace FENVETIA.UI.DataCollation;

/// <summary>
/// Data Collation: bringing recordings from separate logs together in one place so
/// they can be understood as a whole, validated, compared and explained.
/// </summary>
/// <remarks>
/// Design rules:
///  - NOTHING is ever changed. Wrong or out-of-range readings are only EXCLUDED, with
///    a reason.
///  - A study is a file of its own (.kstudy).
/// </remarks>
public sealed partial class DataCollationWindow : Window
{
    /// <summary>
    /// Holds the step buttons in Steps order, followed by the footnote.
    /// </summary>
    private readonly StackPanel _rail = new();
    /// <summary>
    /// Lets UpdateRail find and restyle each step's button without walking the rail.
    /// </summary>
    private readonly Dictionary<CollationStep, Button> _railButtons = [];
    /// <summary>
    /// Its content is replaced on every GoTo, so each visit shows a newly built page.
    /// </summary>
    private readonly ContentControl _page = new();

    private Study _study = new();
    /// <summary>
    /// True means _result no longer matches the study. It starts true so the first visit to a later
    /// step runs the analysis; Changed and LoadStudy set it, and only EnsureAnalysed clears it.
    /// </summary>
    private bool _stale = true;

    // A small selection, remembered while browsing between steps.
    private readonly HashSet<string> _visSelected = [];
    private string _visTab = "time";
    private bool _visShowAside = true, _visShowEvents = true;

    readonly Dictionary<string, ToggleButton> _visTabs = new();

    public DataCollationWindow()
    {
        Title = WindowTitle;
        Width = 1360; Height = 880;
        MinWidth = 1040; MinHeight = 660;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetResourceReference(BackgroundProperty, "Kt.Surface");
        SetResourceReference(ForegroundProperty, "Kt.TextFg");
        AutomationProperties.SetAutomationId(this, "DataCollationWindow");

        // If layout persistence fails, the exception is swallowed so the window still opens at its
        // default size.
        try { Services.WindowLayoutPersistence.Attach(this, "data_collation"); } catch { }

        var root = new DockPanel { Margin = new Thickness(12) };

        // Header.
        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Top };
        {
            actions.Children.Add(Btn("New study", "Start again with an empty study", "DcNewStudy", NewStudy));
            actions.Children.Add(Btn("Open study…", "Open a study saved earlier (.kstudy) (Ctrl+O)", "DcOpenStudy", OpenStudy));
            actions.Children.Add(Btn("Save study", "Save the whole study - logs, choices, reasons - as one file (Ctrl+S)", "DcSaveStudy", () => SaveStudy(false)));
            actions.Children.Add(Btn("Save as…", "Save the study under another name", "DcSaveStudyAs", () => SaveStudy(true)));
            DockPanel.SetDock(actions, Dock.Right);
            header.Children.Add(actions);
        }

        var titleBlock = new StackPanel();
        var titleRow = new StackPanel { Orientation = Orientation.Horizontal };
        var heading = new TextBlock
        {
            Text = "Data Collation", FontSize = 22, FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 14, 0),
        };
        heading.SetResourceReference(TextBlock.ForegroundProperty, "Kt.TextHeading");
        titleRow.Children.Add(heading);

        _studyName = new TextBox
        {
            MinWidth = 320, MaxWidth = 560, FontSize = 15, Height = 30, VerticalContentAlignment = VerticalAlignment.Center,
            ToolTip = "The study's name (the report's title)",
        };
        AutomationProperties.SetAutomationId(_studyName, "DcStudyName");
        AutomationProperties.SetName(_studyName, "Study name");
        _studyName.TextChanged += (_, _) =>
        {
            // LoadStudy raises this flag while it sets the text, so loading a study does not count
            // as an unsaved edit.
            if (_loadingName) return;
            // A rename only marks the study unsaved and does not make the analysis stale, because
            // the name does not enter the analysis.
            _study.Name = _studyName.Text; MarkUnsaved();
        };
        titleRow.Children.Add(_studyName);
        titleBlock.Children.Add(titleRow);

        _subtitle = Dim("");
        _subtitle.Margin = new Thickness(0, 4, 0, 0);
        AutomationProperties.SetAutomationId(_subtitle, "DcSubtitle");
        titleBlock.Children.Add(_subtitle);

        header.Children.Add(titleBlock);
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        // Footer with navigation.
        var footer = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
        var nav = new StackPanel { Orientation = Orientation.Horizontal };
        _back = Btn("← Back", "The previous step (Ctrl+Page Up)", "DcBack", () => Move(-1));
        _back.MinWidth = 100; _back.Height = 34;
        _next = Btn("Next →", "The next step (Ctrl+Page Down)", "DcNext", () => Move(1));
        _next.MinWidth = 220; _next.Height = 34;
        _next.FontWeight = FontWeights.SemiBold;
        // The primary style is applied only when the application defines it; otherwise the button
        // keeps the style Btn gave it.
        if (Application.Current?.TryFindResource("BtnPrimary3D") is Style ps) _next.Style = ps;
        nav.Children.Add(_back); nav.Children.Add(_next);
        DockPanel.SetDock(nav, Dock.Right);
        footer.Children.Add(nav);
        _status = Dim("");
        _status.VerticalAlignment = VerticalAlignment.Center;
        AutomationProperties.SetAutomationId(_status, "DcStatus");
        footer.Children.Add(_status);
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);

        // Left rail - the steps, one click each.
        var railHost = new Border
        {
            Width = 216, Margin = new Thickness(0, 0, 14, 0), Padding = new Thickness(6),
            CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1), Child = _rail,
        };
        railHost.SetResourceReference(Border.BackgroundProperty, "Kt.SurfaceAlt");
        railHost.SetResourceReference(Border.BorderBrushProperty, "Kt.Border");

        // Rail numbers are i + 1, and UpdateRail later uses (int)step + 1 and Steps[(int)_step +
        // 1]. Each Steps entry must therefore sit at the index equal to its step's enum value.
        for (int i = 0; i < Steps.Length; i++)
        {
            var (st, title, hint) = Steps[i];
            var btn = RailButton(i + 1, st, title, hint);
            _railButtons[st] = btn;
            _rail.Children.Add(btn);
        }
        var foot = Dim("Every step can be revisited. Nothing you import is ever changed: readings are only set aside, with a reason.");
        foot.FontSize = 11.5;
        foot.Margin = new Thickness(6, 14, 4, 0);
        _rail.Children.Add(foot);

        DockPanel.SetDock(railHost, Dock.Left);
        root.Children.Add(railHost);

        // Added last so the DockPanel gives the page all the space left after the header, footer
        // and rail.
        root.Children.Add(_page);
        Content = root;

        AllowDrop = true;
        Drop += OnDrop;
        PreviewKeyDown += OnKeys;
        Closing += OnClosing;
        // Rebuild the open page on a theme switch so its canvases and charts pick
        // up the new theme (the base recolours on its own; these are drawn once).
        Services.ThemeService.ThemeChanged += OnThemeChanged;
        // Unsubscribes on close so the theme service stops calling into a closed window.
        Closed += (_, _) => Services.ThemeService.ThemeChanged -= OnThemeChanged;

        // Sets the header and rail for an empty study and opens the Import step.
        LoadStudy(new Study(), null);
    }

    private void OnThemeChanged(string theme)
    {
        // Queues the rebuild on the window's dispatcher rather than running it inside the theme
        // event.
        Dispatcher.BeginInvoke(() =>
        {
            try
            {
                // Skipped while the window is not loaded; the rebuild re-enters GoTo on the
                // current step and builds a new page.
                if (IsLoaded) GoTo(_step);
            }
            catch (Exception ex)
            {
                Core.Utils.Logger.Log($"[Collation] theme rebuild failed: {ex.Message}");
            }
        });
    }

    // ---- steps ------------------------------------------------------------

    /// <summary>One row of the step rail - a number, the step name and what it does.</summary>
    private Button RailButton(int number, CollationStep step, string title, string hint)
    {
        var grid = new Grid { Margin = new Thickness(2) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(36) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // The tags "circle", "num", "title" and "hint" are what UpdateRail looks for when it
        // recolours the row and swaps the number for a tick.
        var circle = new Border { Width = 28, Height = 28, CornerRadius = new CornerRadius(14), BorderThickness = new Thickness(1.5), VerticalAlignment = VerticalAlignment.Center, Tag = "circle" };
        var num = new TextBlock { Text = number.ToString(Inv), FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Tag = "num" };
        circle.Child = num;
        grid.Children.Add(circle);

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock { Text = title, FontSize = 14, FontWeight = FontWeights.SemiBold, Tag = "title" });
        text.Children.Add(new TextBlock { Text = hint, FontSize = 11.5, TextWrapping = TextWrapping.Wrap, Tag = "hint" });
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);

        var btn = new Button
        {
            Content = grid, HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(6, 7, 6, 7), Margin = new Thickness(0, 0, 0, 4),
            BorderThickness = new Thickness(1), Cursor = System.Windows.Input.Cursors.Hand,
            ToolTip = $"Step {number}: {title} - {hint}",
            Template = FlatTemplate(),
        };
        AutomationProperties.SetAutomationId(btn, "DcStep_" + step);
        AutomationProperties.SetName(btn, $"Step {number}: {title}");
        // Clicks go through GoTo, which still sends any step past Import back to Import while the
        // study has no logs.
        btn.Click += (_, _) => GoTo(step);
        return btn;
    }

    private void UpdateRail()
    {
        bool have = _study.Datasets.Count > 0;
        foreach (var (step, _, _) in Steps)
        {
            var btn = _railButtons[step];
            bool current = step == _step;
            // Import is always available; every other step unlocks once at least one log is in the
            // study.
            bool locked = step != CollationStep.Import && !have;   // enabled once there is a log
            btn.IsEnabled = locked ? false : true;
            btn.Opacity = locked ? 0.45 : 1;

            if (current)
            {
                btn.SetResourceReference(Control.BackgroundProperty, "Kt.Selection");
                btn.SetResourceReference(Control.BorderBrushProperty, "Kt.Accent");
            }
            else
            {
                btn.Background = Brushes.Transparent;
                btn.BorderBrush = Brushes.Transparent;
            }
            // Recolours every text and the number circle inside the row. The current step uses the
            // selection colour, hints are dimmed, and other text uses the normal colour.
            foreach (var child in Descendants((Grid)btn.Content))
            {
                if (child is TextBlock tb)
                    tb.SetResourceReference(TextBlock.ForegroundProperty, current ? "Kt.SelectionFg" : tb.Tag as string == "hint" ? "Kt.TextDim" : "Kt.TextFg");
                if (child is Border bd && bd.Tag as string == "circle")
                {
                    bd.SetResourceReference(Border.BorderBrushProperty, current ? "Kt.SelectionFg" : "Kt.Accent");
                    bd.Background = Brushes.Transparent;
                    if (bd.Child is TextBlock n)
                    {
                        // A step you have done shows a tick; the others keep their number.
                        bool done = have && step < _step;
                        n.Text = done ? "✓" : ((int)step + 1).ToString(Inv);
                    }
                }
            }
        }
        _back.IsEnabled = _step > CollationStep.Import;
        // Present is the last step, so Steps[(int)_step + 1] would run past the end; here Next
        // becomes the save action instead.
        if (_step == CollationStep.Present)
        {
            _next.Content = "Save the study";
            _next.ToolTip = "Save the whole study as one file";
        }
        else
        {
            var next = Steps[(int)_step + 1];
            _next.Content = $"Next: {next.Item2} →";
            // (int)_step + 2 is the 1-based number of the following step, since the current step's
            // number is (int)_step + 1.
            _next.ToolTip = $"Step {(int)_step + 2}: {next.Item2} - {next.Item3} (Ctrl+Page Down)";
        }
        // Keeps the automation name in step with the changing caption.
        AutomationProperties.SetName(_next, (string)_next.Content);
        // On Present, Next stays enabled even with no logs; SaveStudy then refuses and reports
        // that there is nothing to save.
        _next.IsEnabled = have || _step == CollationStep.Present;
    }

    private static IEnumerable<DependencyObject> Descendants(DependencyObject root)
    {
        // Walks the logical tree depth-first, parent before children. OfType skips logical
        // children that are not DependencyObjects, such as plain strings.
        foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
        {
            yield return child;
            foreach (var d in Descendants(child)) yield return d;
        }
    }

    private void Move(int delta)
    {
        // Going forward from the last step saves the study rather than moving.
        if (delta > 0 && _step == CollationStep.Present) { SaveStudy(false); return; }
        // Clamped to the first and last step. For example, Back on Import gives -1, which is
        // clamped to 0, so Import is simply rebuilt.
        int target = Math.Clamp((int)_step + delta, 0, Steps.Length - 1);
        GoTo((CollationStep)target);
    }

    private void GoTo(CollationStep step)
    {
        // Any later step needs at least one log, so the request is redirected to Import with a
        // status message.
        if (step > CollationStep.Import && _study.Datasets.Count == 0)
        {
            Status("Import at least one log first.");
            step = CollationStep.Import;
        }
        // Set before building, so the builders and UpdateRail see the new step; it also stays set
        // when the build fails.
        _step = step;
        FrameworkElement page;
        var oldCursor = Cursor;
        try
        {
            Cursor = Cursors.Wait;
            // Only Validate and the steps after it need the analysis; Import and Organise are
            // built without it.
            if (step >= CollationStep.Validate) EnsureAnalysed();
            page = step switch
            {
                CollationStep.Import => BuildImportPage(),
                CollationStep.Organise => BuildOrganisePage(),
                CollationStep.Validate => BuildValidatePage(),
                CollationStep.Collate => BuildCollatePage(),
                CollationStep.Analyse => BuildAnalysePage(),
                CollationStep.Visualise => BuildVisualisePage(),
                _ => BuildPresentPage(),
            };
        }
        catch (Exception ex)
        {
            Core.Utils.Logger.Log($"[Collation] page {step} failed: {ex}");
            // A failing builder is logged and replaced by a message, so the rail and footer still
            // update and navigation keeps working.
            page = new TextBlock { Text = "This step could not be shown: " + ex.Message, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(10) };
        }
        finally { Cursor = oldCursor; }
        _page.Content = page;
        UpdateRail();
        Core.Utils.Logger.Log($"[Collation] step {(int)step + 1} {step}");
    }

    // ---- state ------------------------------------------------------------

    private void LoadStudy(Study st, string? path)
    {
        _study = st;
        _path = path;
        // Clearing _result and setting _stale force a full analysis of the new study on the first
        // visit to a later step.
        _stale = true;
        _result = null;
        _unsaved = false;
        _loadingName = true; _studyName.Text = st.Name; _loadingName = false;
        UpdateHeader();
        _visSelected.Clear();
        // Resets a validation dataset selection that would otherwise point into the previous
        // study.
        _valDataset = null;
        // A study that already holds logs opens at the check of its channels; a fresh
        // study starts at the beginning.
        GoTo(st.Datasets.Count == 0 ? CollationStep.Import : CollationStep.Organise);
    }

    private void Changed()
    {
        // Used for edits that change data or choices. The next later-step visit re-runs the
        // analysis, and the study is marked unsaved.
        _stale = true;
        MarkUnsaved();
    }

    private void MarkUnsaved()
    {
        _unsaved = true;
        UpdateHeader();
    }

    private void UpdateHeader()
    {
        int nDatasets = _study.Datasets.Count;
        if (nDatasets == 0)
        {
            _subtitle.Text = "Bring logs together, check them, explain them";
        }
        else
        {
            // The span runs from the earliest first timestamp to the latest last timestamp over
            // all logs.
            var from = _study.Datasets.Min(d => d.Series.T[0]);
            var to = _study.Datasets.Max(d => d.Series.T[^1]);
            // Counts only included channels, summed over all logs; for example, 2 logs with 3 and
            // 1 included channels show "2 logs · 4 channels".
            int chans = _study.Datasets.Sum(d => d.Included.Count());
            _subtitle.Text = $"{nDatasets} log{(nDatasets == 1 ? "" : "s")} · {chans} channel{(chans == 1 ? "" : "s")} · "
                + $"{from:dd/MM/yyyy HH:mm} to {to:dd/MM/yyyy HH:mm}"
                + (_path != null ? " · " + Path.GetFileName(_path) : " · not saved yet")
                + (_unsaved ? " · unsaved changes" : "");
        }
        // The title shows the study name only once the study holds a log.
        Title = WindowTitle + (nDatasets > 0 ? " - " + _study.Name : "");
        // Refreshing the rail here keeps its locks and the Next button in step with the dataset
        // count.
        UpdateRail();
    }

    private void EnsureAnalysed()
    {
        // Returns the cached result unless an edit or a load has marked it stale.
        if (!_stale && _result != null) return;
        var sw = System.Diagnostics.Stopwatch.StartNew();

        var issues = new List<ValidationIssue>();
        foreach (var d in _study.Datasets)
        {
            // A log whose validation throws is logged and contributes no issues; the other logs
            // are still checked.
            try { issues.AddRange(DataValidator.Validate(d)); }
            catch (Exception ex) { Core.Utils.Logger.Log($"[Collation] validation of '{d.Name}' failed: {ex}"); }
        }

        // Automatic comparisons are proposed again from the data; chosen ones whose
        // channels can no longer be found are dropped.
        if (_study.ComparisonsAuto) _study.Comparisons = StudyAnalyzer.SuggestComparisons(_study);
        else _study.Comparisons.RemoveAll(c => _study.Resolve(c.A) == null || _study.Resolve(c.B) == null);

        // Only after the analysis succeeds is _stale cleared, so an exception here leaves the next
        // visit to try again.
        _result = StudyAnalyzer.Analyse(_study, issues, _wantInstrumentCheck);
        _stale = false;

        // Counts only active exclusions, for the log line.
        int excluded = _study.Datasets.Sum(d => d.Exclusions.Count(e => e.Active));
        Core.Utils.Logger.Log($"[Collation] analysed: {_study.Datasets.Count} log(s), {_result.Channels.Count} channel(s), "
            + $"{issues.Count} check(s), {excluded} set aside, {_result.Events.Count} event(s), "
            + $"{_result.Comparisons.Count} comparison(s), {_result.Findings.Count} finding(s) in {sw.ElapsedMilliseconds} ms");
    }

    // ---- saving and opening -----------------------------------------------

    private void NewStudy()
    {
        // Stops if the user cancels the save prompt or the save fails.
        if (!ConfirmDiscard()) return;
        LoadStudy(new Study(), null);
        Status("A new, empty study.");
    }

    private void OpenStudy()
    {
        if (!ConfirmDiscard()) return;
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Open a study",
            Filter = "Kolate study (*.kstudy)|*.kstudy|All files (*.*)|*.*",
            InitialDirectory = DefaultFolder(),
        };
        // ShowDialog returns a nullable bool; only an explicit true goes on to open the file.
        if (dlg.ShowDialog(this) != true) return;
        OpenStudyFile(dlg.FileName);
    }

    /// <summary>
    /// Does not itself call ConfirmDiscard, unlike OpenStudy, NewStudy and closing.
    /// </summary>
    public void OpenStudyFile(string path)
    {
        try
        {
            // If loading throws, LoadStudy is never reached, so the current study, path and
            // unsaved state stay as they were.
            var st = StudyStore.Load(path);
            LoadStudy(st, path);
            Status($"Opened {Path.GetFileName(path)}: {st.Datasets.Count} log(s).");
            Core.Utils.Logger.Log("[Collation] study opened " + path);
        }
        catch (Exception ex) { Fail("The study could not be opened: " + ex.Message); }
    }

    /// <summary>Save the study to a .kstudy file. Returns false if the dialog is cancelled.</summary>
    private bool SaveStudy(bool askName)
    {
        // An empty study is never written; returning false also makes ConfirmDiscard abort.
        if (_study.Datasets.Count == 0) { Status("There is nothing to save yet: import a log first."); return false; }

        string? path = _path;
        // Asks for a file on Save as, or when the study has never been saved.
        if (askName || path == null)
        {
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Save the study",
                Filter = "Kolate study (*.kstudy)|*.kstudy",
                FileName = SafeFile(_study.Name) + ".kstudy",
                InitialDirectory = path != null ? Path.GetDirectoryName(path) : DefaultFolder(),
            };
            if (dlg.ShowDialog(this) != true) return false;
            path = dlg.FileName;
        }

        try
        {
            StudyStore.Save(_study, path);
            // The path is stored only after a successful write, so a failed Save as keeps the
            // previous file as the target.
            _path = path;
            _unsaved = false;
            UpdateHeader();
            Services.Notify.Success("Study saved: " + Path.GetFileName(path), "Data Collation");
            Status("Saved " + path);
            Core.Utils.Logger.Log($"[Collation] study saved {path} ({new FileInfo(path).Length} bytes)");
            return true;
        }
        catch (Exception ex) { Fail("The study could not be saved: " + ex.Message); return false; }
    }

    private bool ConfirmDiscard()
    {
        // With nothing unsaved, or no logs to lose, no question is asked.
        if (!_unsaved || _study.Datasets.Count == 0) return true;
        var r = KolateMessageBox.Show($"Save the changes to “{_study.Name}” first?", "Data Collation", MessageBoxButton.YesNoCancel);
        if (r == MessageBoxResult.Cancel) return false;
        // Yes continues only if the save succeeds; a cancelled or failed save keeps the study
        // open.
        if (r == MessageBoxResult.Yes) return SaveStudy(false);
        return true;
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        // Closing is cancelled when the user picks Cancel or the save does not complete.
        if (!ConfirmDiscard()) e.Cancel = true;
    }

    private static string DefaultFolder()
    {
        try
        {
            // Creates the studies folder under Documents if needed; if that fails, Documents
            // itself is used.
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Kolate Studies");
            Directory.CreateDirectory(dir);
            return dir;
        }
        catch { return Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments); }
    }

    private static string SafeFile(string s)
    {
        // Each character invalid in a file name becomes an underscore, and the result is trimmed;
        // a null name falls back to "study". For example, "A/B: run" becomes "A_B_ run".
        string clean = string.Concat((s ?? "study").Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch)).Trim();
        // A name that is empty after trimming becomes "study", and one longer than 80 characters
        // is cut to its first 80.
        return clean.Length == 0 ? "study" : (clean.Length > 80 ? clean[..80] : clean);
    }
}
