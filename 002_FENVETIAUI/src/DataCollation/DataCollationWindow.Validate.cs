/*
 * Turns the study report into four outputs and builds the Validate page. For output, BuildReport
 * supplies an HTML fragment and, where needed, plain text: ReportPage wraps the fragment into a
 * full page for the browser and file outputs, while saving into Kolate and the clipboard hand over
 * both forms in one DataObject. The Validate page keeps its controls in fields (_valLeft,
 * _valPick, _valChart, _valSelBox, _valSelChannel) and tracks the shown dataset in _valDataset and
 * the brushed stretch in _valSel. Ticking, unticking or removing an exclusion changes the
 * Exclusion object, calls Changed, then runs RefreshValidate, which rebuilds the issue list and
 * redraws the chart while keeping its zoom.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using FENVETIA.Core.DataCollation;
using FENVETIA.Core.Utils;
using FENVETIA.UI.Services;

namespace FENVETIA.UI.DataCollation;

public sealed partial class DataCollationWindow : Window
{
    /// <summary>
    /// Wraps a report fragment into a standalone page whose title is the study name passed through
    /// Enc; the utf-8 meta tag matches the UTF-8 encoding the callers write with.
    /// </summary>
    private string ReportPage(string frag) =>
        "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>" + Enc(_study.Name) +
        "</title></head><body style=\"margin:24px\">" + frag + "</body></html>";

    private void OpenReportInBrowser()
    {
        try
        {
            // Only the HTML is needed here, so the plain-text output is discarded.
            var html = BuildReport(out var _);
            // The path depends only on the study name, so opening the report again overwrites the
            // same temp file instead of piling up copies.
            var dir = Path.Combine(Path.GetTempPath(), "Kolate", "DataCollation");
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, SafeFile(_study.Name) + ".html");
            // UTF8Encoding(true) writes a byte-order mark ahead of the page.
            File.WriteAllText(path, ReportPage(html), new UTF8Encoding(true));
            // UseShellExecute lets the shell open the .html file with the default browser; without
            // it the path would be started as a program.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            // _repInfo is guarded because it may be null when this runs.
            if (_repInfo != null) _repInfo.Text = "Opened in your browser: " + path;
            Logger.Log($"[Collation] report opened in the browser ({html.Length} chars)");
        }
        catch (Exception ex) { Fail("The report could not be opened: " + ex.Message); }
    }

    private void SaveReportFile()
    {
        var dlg = new Microsoft.Win32.SaveFileDialog { Title = "Save the report", Filter = "Web page (*.html)|*.html", FileName = SafeFile(_study.Name) + ".html", InitialDirectory = DefaultFolder() };
        // ShowDialog returns a nullable bool, so a cancelled or closed dialog leaves before any
        // report is built.
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            // The report is built inside the try, so a failure while building is reported through
            // Notify.Error just like a failed write.
            var html = BuildReport(out var _);
            File.WriteAllText(dlg.FileName, ReportPage(html), new UTF8Encoding(true));
            Notify.Success("Report saved: " + Path.GetFileName(dlg.FileName), "Data Collation");
            if (_repInfo != null) _repInfo.Text = "Saved: " + dlg.FileName;
            Logger.Log("[Collation] report file saved " + dlg.FileName);
        }
        catch (Exception ex) { Notify.Error("The report could not be saved: " + ex.Message, "Data Collation"); }
    }

    /// <summary>
    /// The report saved into Kolate as an entry of the open session, so the data and the
    /// report stay together.
    /// </summary>
    private void SaveReportIntoKolate()
    {
        try
        {
            var html = BuildReport(out var plain);
            var data = new DataObject();
            // The same DataObject shape as CopyReport: the HTML goes through MainWindow.CfHtml
            // before it is stored under the Html format, and the plain text sits beside it so a
            // receiver can pick either.
            data.SetData(DataFormats.Html, MainWindow.CfHtml(html));
            data.SetData(DataFormats.UnicodeText, plain);
            // If the application's main window is not a MainWindow, or SaveIntoKolate returns
            // false, nothing is logged and _repInfo is left unchanged; only exceptions reach Fail.
            if (System.Windows.Application.Current.MainWindow is MainWindow me && me.SaveIntoKolate(data, "data collation report"))
            {
                Logger.Log($"[Collation] report saved into Kolate ({html.Length} chars)");
                if (_repInfo != null) _repInfo.Text = "Saved into Kolate as an HTML entry of the current session.";
            }
        }
        catch (Exception ex) { Fail("The report could not be saved into Kolate: " + ex.Message); }
    }

    /// <summary>
    /// The report on the clipboard as HTML PLUS plain text: into a Word document or an
    /// e-mail it arrives formatted, and pasted into Kolate it becomes an HTML entry.
    /// </summary>
    private void CopyReport()
    {
        // The report is built outside any try, so an exception from BuildReport is not turned into
        // a notification here.
        var html = BuildReport(out var plain);
        var data = new DataObject();
        data.SetData(DataFormats.Html, MainWindow.CfHtml(html));
        data.SetData(DataFormats.UnicodeText, plain);
        // The clipboard is a shared machine resource (another program may hold it for a
        // moment): retry a few times briefly rather than throw at the user.
        for (int t = 0; t < 10; t++)
        {
            // copy: true asks the clipboard to keep the data after this program exits; a
            // successful attempt notifies and returns at once, skipping the remaining tries.
            try { System.Windows.Clipboard.SetDataObject(data, copy: true); Notify.Success("Report copied - paste it into Word, an e-mail or Kolate.", "Data Collation"); if (_repInfo != null) _repInfo.Text = "Copied."; return; }
            catch { Thread.Sleep(60); }
        }
        // Reached only after all ten attempts threw, roughly 600 ms of 60 ms waits on the UI
        // thread.
        Notify.Warning("The clipboard is busy (another program is using it). Please try again.", "Data Collation");
    }

    // ============================================================ the Validate pages

    /// <summary>
    /// Validate: the list of what the checks found (one card per finding, grouped by
    /// dataset, each ticked or not to set a range aside) on the left, the chart of the log
    /// on the right: drag across it to set a stretch aside by hand.
    /// </summary>
    private FrameworkElement BuildValidatePage()
    {
        // Falls back to the first dataset when none is chosen or the previous one has left the
        // study, so the study must hold at least one dataset.
        if (_valDataset == null || !_study.Datasets.Contains(_valDataset)) _valDataset = _study.Datasets[0];
        var g = new Grid();
        // Fixed 450-pixel issue list, a 14-pixel gap, and the chart takes the remaining width.
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(450) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // Kept in a field so RefreshValidateList can clear and refill it without rebuilding the
        // page.
        _valLeft = new StackPanel();
        AutomationProperties.SetAutomationId(_valLeft, "DcValIssues");
        var sl = Scroll(_valLeft);
        Grid.SetColumn(sl, 0);
        g.Children.Add(sl);

        var right = new DockPanel();
        var head = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
        head.Children.Add(Lbl("Log"));
        var pick = new ComboBox { MinWidth = 340, Height = 26, Margin = new Thickness(0, 0, 10, 0) };
        AutomationProperties.SetAutomationId(pick, "DcValLog");
        _valPick = pick;
        AutomationProperties.SetName(pick, "Log to show");
        // Each item carries its Dataset in Tag, so the selection handler reads the dataset back
        // directly.
        foreach (var d in _study.Datasets) pick.Items.Add(new ComboBoxItem { Content = d.Name, Tag = d });
        // The index is set before the SelectionChanged handler is attached, so this first
        // selection does not trigger a redraw; the page draws itself once at the end.
        pick.SelectedIndex = _study.Datasets.IndexOf(_valDataset);
        pick.SelectionChanged += (_, _) =>
        {
            if (pick.SelectedItem is ComboBoxItem ci && ci.Tag is Dataset d)
            {
                _valDataset = d;
                // A brushed stretch belongs to the previous dataset's timeline, so it is dropped;
                // RefreshValidateChart then collapses the selection box because _valSel is null.
                _valSel = null;
                RefreshValidateChart(false);
            }
        };
        head.Children.Add(pick);
        // The lambda reads _valChart when clicked, by which time the chart below has been created.
        head.Children.Add(Btn("Whole log", "Show the whole log again (or double-click the chart)", "DcValAll", () => _valChart?.ShowAll()));
        DockPanel.SetDock(head, Dock.Top);
        right.Children.Add(head);

        var note = Dim("Drag across the chart to set a stretch aside (a door left open, a probe that was moved …). Wheel = zoom, double-click = whole log. Hatched grey = set aside.");
        note.Margin = new Thickness(0, 0, 0, 6);
        DockPanel.SetDock(note, Dock.Top);
        right.Children.Add(note);

        // The action bar for a brushed stretch.
        _valSelBox = BuildSelectionBox();
        DockPanel.SetDock(_valSelBox, Dock.Top);
        right.Children.Add(_valSelBox);

        // In Select mode, dragging on the chart raises Selected, which OnValSelected handles to
        // fill the selection box above.
        _valChart = new TraceChart { Drag = TraceChart.DragAction.Select, EmptyText = "No channel to show" };
        AutomationProperties.SetAutomationId(_valChart, "DcValChart");
        _valChart.Selected += OnValSelected;
        var wrap = new Border { BorderThickness = new Thickness(1) };
        wrap.Child = _valChart;
        wrap.MinHeight = 300;
        wrap.SetResourceReference(Border.BorderBrushProperty, "Kt.Border");
        right.Children.Add(wrap);
        Grid.SetColumn(right, 2);
        g.Children.Add(right);

        // Both refreshes run only after every control exists: the list needs _valLeft, and the
        // chart refresh needs _valChart and _valSelChannel.
        RefreshValidateList();
        RefreshValidateChart(false);
        return g;
    }

    /// <summary>Re-run the checks (after a tick) and redraw both halves of the page.</summary>
    private void RefreshValidate()
    {
        // Runs before the list is rebuilt, because RefreshValidateList reads _result.Issues.
        EnsureAnalysed();
        RefreshValidateList();
        RefreshValidateChart(true);
    }

    /// <summary>
    /// Finds the automatic exclusions a finding produced: same check kind and channel, lying wholly
    /// inside the finding's range. For a finding on T1 from 10:00 to 11:00, an auto exclusion of
    /// that kind on T1 from 10:15 to 10:30 matches; one ending at 11:05, or any with Source "user",
    /// does not.
    /// </summary>
    private IEnumerable<Exclusion> ExclusionsOf(ValidationIssue i) =>
        i.Dataset.Exclusions.Where(e => e.Source == "auto" && e.Check == i.Kind.ToString() && e.Channel == i.Channel && e.From >= i.From && e.To <= i.To);

    private void RefreshValidateList()
    {
        // Nothing is drawn until the page exists and an analysis result is available.
        if (_valLeft == null || _result == null) return;
        _valLeft.Children.Clear();
        // Counts active exclusions of every source across all datasets; it only chooses which
        // intro text is shown.
        int total = _study.Datasets.Sum(d => d.Exclusions.Count(e => e.Active));
        _valLeft.Children.Add(H("What the checks found"));
        var intro = Dim(total == 0
            ? "Kolate checked every reading: nothing needs setting aside. Drag across the chart to set aside a stretch you know is not valid."
            : "Kolate checked every reading. Ticked = set aside: left out of every figure, but kept and listed in the report with its reason. Untick a box to keep those readings.");
        intro.Margin = new Thickness(0, 0, 0, 10);
        _valLeft.Children.Add(intro);

        int idx = 0;
        foreach (var d in _study.Datasets)
        {
            // Severity is compared as its integer value, highest first, and findings of equal
            // severity are ordered by start time.
            var issues = _result.Issues.Where(i => i.Dataset == d).OrderByDescending(i => (int)i.Severity).ThenBy(i => i.From).ToList();
            var nh = H(d.Name, 14);
            nh.Margin = new Thickness(0, 6, 0, 0);
            _valLeft.Children.Add(nh);
            // One entry per included channel, joined with " · ", showing how much of that channel
            // is set aside.
            var auto = string.Join(" · ", d.Included.Select(c => c.Display + " " + F(d.ExcludedPct(c.Key), 1) + " %"));
            var overall = Dim("Set aside: " + auto);
            overall.FontSize = 11.5;
            overall.Margin = new Thickness(0, 0, 0, 6);
            _valLeft.Children.Add(overall);
            if (issues.Count == 0) _valLeft.Children.Add(Dim("No problems found in this log."));
            // idx keeps counting across datasets, so each card's DcIssue_k automation id is unique
            // on the page.
            foreach (var iss in issues) _valLeft.Children.Add(IssueCard(iss, idx++));

            // User exclusions are listed whether active or not, so an unticked one can be ticked
            // again.
            var manual = d.Exclusions.Where(e => e.Source == "user").ToList();
            if (manual.Count > 0)
            {
                var mh = Txt("Set aside by you");
                mh.FontWeight = FontWeights.SemiBold;
                mh.Margin = new Thickness(0, 6, 0, 4);
                _valLeft.Children.Add(mh);
                // u numbers the rows within this dataset only.
                int u = 0;
                foreach (var ex in manual) _valLeft.Children.Add(UserExclusionRow(d, ex, u++));
            }
        }
    }

    /// <summary>A card for one validation finding: the explanation + a tick box for the suggested exclusion(s).</summary>
    private FrameworkElement IssueCard(ValidationIssue iss, int k)
    {
        var panel = new DockPanel();
        // severity chip
        panel.Children.Add(Chip(iss.Severity, iss.Severity == Severity.Info ? "NOTE" : iss.Severity == Severity.Fail ? "INVALID" : "CHECK"));
        // [^1] is the chip just added, docked left so the body fills the rest.
        DockPanel.SetDock(panel.Children[^1], Dock.Left);

        var body = new StackPanel();
        var t = Txt(iss.Title);
        t.FontWeight = FontWeights.SemiBold;
        body.Children.Add(t);
        var dtl = Dim(iss.Detail);
        dtl.FontSize = 12.5;
        body.Children.Add(dtl);

        if (iss.Suggestion != null)
        {
            // ONE tick sets every stretch of this finding aside
            var exs = ExclusionsOf(iss).ToList();
            // When no automatic exclusion matches yet, the tick toggles the Suggestion object
            // itself.
            if (exs.Count == 0) exs.Add(iss.Suggestion);
            // Shown ticked only when every stretch is active, so a mix of active and inactive
            // stretches appears unticked; IsChecked is set before the handlers are attached, so
            // building the card changes nothing.
            var cb = new CheckBox { Content = exs.Count == 1 ? "Set aside" : $"Set aside ({exs.Count} stretches)", IsChecked = exs.All(e => e.Active), Margin = new Thickness(0, 5, 0, 0), ToolTip = "Ticked = left out of every figure (but listed in the report). Untick to keep these readings." };
            AutomationProperties.SetAutomationId(cb, $"DcIssue_{k}_Aside");
            AutomationProperties.SetName(cb, "Set aside: " + iss.Title);
            // The refresh is queued with BeginInvoke so the list holding this checkbox is cleared
            // and rebuilt after the event returns, not while its handler is still running.
            cb.Checked += (_, _) => { foreach (var e in exs) e.Active = true; Changed(); Logger.Log("[Collation] set aside: " + iss.Title); Dispatcher.BeginInvoke(new Action(RefreshValidate)); };
            cb.Unchecked += (_, _) => { foreach (var e in exs) e.Active = false; Changed(); Logger.Log("[Collation] kept: " + iss.Title); Dispatcher.BeginInvoke(new Action(RefreshValidate)); };
            body.Children.Add(cb);
        }
        panel.Children.Add(body);

        // clicking the card shows the finding on the chart
        var btn = new Button { Content = panel, HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch, Padding = new Thickness(8, 6, 8, 6), Margin = new Thickness(0, 0, 4, 6), BorderThickness = new Thickness(1), Cursor = System.Windows.Input.Cursors.Hand, ToolTip = "Show this on the chart" };
        btn.SetResourceReference(Control.BackgroundProperty, "Kt.SurfaceAlt");
        btn.SetResourceReference(Control.BorderBrushProperty, "Kt.Border");
        btn.Template = FlatTemplate();
        AutomationProperties.SetAutomationId(btn, $"DcIssue_{k}");
        AutomationProperties.SetName(btn, SevWord(iss.Severity) + ": " + iss.Title);
        btn.Click += (_, _) => ShowOnValChart(iss.Dataset, iss.From, iss.To);
        return btn;
    }

    /// <summary>One stretch the user has set aside by hand: a remove button, a tick, and its reason and time range.</summary>
    private FrameworkElement UserExclusionRow(Dataset d, Exclusion ex, int u)
    {
        var dp = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
        // Removing deletes the Exclusion from the dataset outright instead of just deactivating
        // it, then refreshes directly.
        var rm = Btn("✕", "Remove this exclusion (the readings are used again)", $"DcUserEx_{u}_Remove", () =>
        {
            d.Exclusions.Remove(ex);
            Changed();
            Logger.Log("[Collation] user exclusion removed: " + ex.Reason);
            RefreshValidate();
        });
        rm.MinWidth = 30;
        DockPanel.SetDock(rm, Dock.Right);
        dp.Children.Add(rm);
        var cb = new CheckBox { IsChecked = ex.Active, VerticalAlignment = System.Windows.VerticalAlignment.Top, Margin = new Thickness(0, 2, 6, 0), ToolTip = "Ticked = set aside" };
        AutomationProperties.SetAutomationId(cb, $"DcUserEx_{u}_Aside");
        cb.Checked += (_, _) => { ex.Active = true; Changed(); Dispatcher.BeginInvoke(new Action(RefreshValidate)); };
        cb.Unchecked += (_, _) => { ex.Active = false; Changed(); Dispatcher.BeginInvoke(new Action(RefreshValidate)); };
        DockPanel.SetDock(cb, Dock.Left);
        dp.Children.Add(cb);
        // An empty Channel means the exclusion covers every channel; otherwise the channel's
        // display name is shown, or the raw key when the dataset has no such channel.
        var scope = ex.Channel.Length > 0 ? d.Channel(ex.Channel)?.Display ?? ex.Channel : "every channel";
        var b = new Button { HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left, Padding = new Thickness(6, 3, 6, 3), BorderThickness = new Thickness(1), Cursor = System.Windows.Input.Cursors.Hand, ToolTip = "Show this on the chart" };
        // Example: a stretch from 08:10:00 to 08:20:00 passes 600 seconds to Dur for the duration
        // text.
        b.Content = new TextBlock { Text = $"{ex.Reason} - {scope}, {ex.From:dd/MM HH:mm:ss} to {ex.To:dd/MM HH:mm:ss} ({Dur((ex.To - ex.From).TotalSeconds)})", TextWrapping = TextWrapping.Wrap };
        b.SetResourceReference(Control.BackgroundProperty, "Kt.SurfaceAlt");
        b.SetResourceReference(Control.BorderBrushProperty, "Kt.Border");
        b.SetResourceReference(Control.ForegroundProperty, "Kt.TextFg");
        b.Template = FlatTemplate();
        b.Click += (_, _) => ShowOnValChart(d, ex.From, ex.To);
        dp.Children.Add(b);
        return dp;
    }

    /// <summary>Focus the validate chart on one stretch (switching the dataset there first).</summary>
    private void ShowOnValChart(Dataset d, DateTime from, DateTime to)
    {
        if (_valChart == null) return;
        // _valDataset is assigned before the picker index changes, so the picker's
        // SelectionChanged handler sees the same dataset; the brushed selection is dropped because
        // it belongs to the old timeline.
        if (!ReferenceEquals(_valDataset, d)) { _valDataset = d; _valSel = null; if (_valPick != null) _valPick.SelectedIndex = _study.Datasets.IndexOf(d); RefreshValidateChart(false); }
        // The chart's x axis counts seconds from the first sample. If the log starts at 08:00:00,
        // a stretch from 08:10 to 08:20 becomes 600 to 1200.
        var t0 = d.Series.T[0];
        _valChart.FocusRange((from - t0).TotalSeconds, (to - t0).TotalSeconds);
    }

    /// <summary>Redraw the validate-page chart: the selected dataset's channels + its exclusions as hatched bands.</summary>
    private void RefreshValidateChart(bool keep)
    {
        if (_valChart == null || _valDataset == null) return;
        var d = _valDataset;
        // The current view, as a start and end pair, is captured before SetData replaces the data.
        var wasView = _valChart.View;
        var (traces, bands, limits) = DatasetChart(d, true, true);
        // Clock mode with the first timestamp as origin matches the seconds-from-start values that
        // ShowOnValChart passes to FocusRange.
        _valChart.SetData(traces, bands, limits, TraceChart.XKind.Clock, d.Series.T[0], keep);
        // The old view is restored only when keep is set and the view had a positive width, so a
        // tick redraws the bands without losing the user's zoom.
        if (keep && wasView.Item2 > wasView.Item1) _valChart.SetView(wasView.Item1, wasView.Item2);
        // the select-and-isolate box: a channel picker matching this dataset's channels
        if (_valSelChannel != null)
        {
            // The picker is rebuilt for each dataset; the first item's empty Tag means every
            // channel, the same empty-channel convention UserExclusionRow reads.
            _valSelChannel.Items.Clear();
            _valSelChannel.Items.Add(new ComboBoxItem { Content = "every channel", Tag = "" });
            foreach (var c in d.Included) _valSelChannel.Items.Add(new ComboBoxItem { Content = c.Display, Tag = c.Key });
            _valSelChannel.SelectedIndex = 0;
        }
        // The box is only collapsed here when there is no selection; with a selection its
        // visibility is left unchanged.
        if (_valSelBox != null && _valSel is null) _valSelBox.Visibility = Visibility.Collapsed;
    }
}
