/*
 * Builds the chart content and controls for two steps of the collation window: setting aside
 * stretches of one log while validating it, and drawing chosen channels when visualising.
 * DatasetChart turns one dataset into traces, horizontal reference lines and shaded bands, with
 * every x value in seconds from the dataset's first timestamp. The selection bar starts hidden.
 * OnValSelected fills it in and shows it after a drag, and ApplySelection turns the pending
 * _valSel, a reason and a channel into an Exclusion, then clears the selection. BuildVisualisePage
 * builds the visualise panel from fields that outlive each build (_visSelected, _visAxisHours,
 * _visShowAside, _visShowEvents, _visTab) and ends by calling RefreshVis.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using FENVETIA.Core.DataCollation;
using FENVETIA.Core.Utils;

namespace FENVETIA.UI.DataCollation;

/// <summary>
/// VALIDATE works one log at a time: drag a stretch of trace, say why, and it is set
/// aside - for every channel, or one you pick. VISUALISE: pick the channels, pick the
/// style, copy or save the picture.
/// </summary>
public sealed partial class DataCollationWindow
{
    private (List<TraceChart.Trace> Traces, List<TraceChart.Band> Bands, List<TraceChart.HLine> Lines)
        DatasetChart(Dataset d, bool showAside, bool events)
    {
        // Reading T[0] needs at least one sample. Each x is seconds after this first time, so a
        // sample taken 90 s later gets x = 90.
        var t0 = d.Series.T[0];
        var x = d.Series.T.Select(t => (t - t0).TotalSeconds).ToArray();
        var traces = new List<TraceChart.Trace>();
        var bands = new List<TraceChart.Band>();
        var lines = new List<TraceChart.HLine>();
        // k counts only included channels and picks the palette colour. With a palette of n
        // colours, the (n+1)th channel reuses the first colour.
        int k = 0;
        foreach (var s in d.Included)
        {
            var v = d.Raw(s.Key);
            // Channels that share a unit share a panel. A channel with no unit gets a panel keyed
            // by its own name.
            var panel = s.Unit.Length > 0 ? s.Unit : s.Name;
            traces.Add(new TraceChart.Trace
            {
                Name = s.Display, Unit = s.Unit, Panel = panel, X = x, Y = v.V,
                Colour = TraceChart.Palette[k % TraceChart.Palette.Length],
            });
            // Each optional set-point, low or high value adds a labelled horizontal line on the
            // channel's panel. Only the low and high lines are flagged as limits.
            if (s.SetPoint.HasValue)
                lines.Add(new TraceChart.HLine { Panel = panel, Y = s.SetPoint.Value, Label = "set-point " + TraceChart.Num(s.SetPoint.Value) });
            if (s.Low.HasValue)
                lines.Add(new TraceChart.HLine { Panel = panel, Y = s.Low.Value, Label = "low " + TraceChart.Num(s.Low.Value), Limit = true });
            if (s.High.HasValue)
                lines.Add(new TraceChart.HLine { Panel = panel, Y = s.High.Value, Label = "high " + TraceChart.Num(s.High.Value), Limit = true });
            k++;
        }

        if (showAside)
        {
            // What the calculation already took out - hatched.
            foreach (var e in d.Exclusions)
            {
                // An exclusion with an empty Channel covers the whole log. Otherwise its channel
                // is looked up by key.
                var ch = e.Channel.Length > 0 ? d.Channel(e.Channel) : null;
                // The pattern also matches null, so an exclusion is skipped if its channel is not
                // found or not included. Whole-log exclusions are never skipped here.
                if (e.Channel.Length > 0 && ch is not { Include: true }) continue;
                // Whole-log exclusions get an empty panel name. Channel exclusions follow the same
                // unit-else-name rule as the traces.
                var panel = ch == null ? "" : ch.Unit.Length > 0 ? ch.Unit : ch.Name;
                var x0 = (e.From - t0).TotalSeconds;
                // The right edge is pushed out by half the sample interval, and by at least 0.5 s.
                // This keeps a one-sample exclusion (From == To) visible: with Dt = 10 the band
                // gains 5 s, with Dt = 0.2 it gains 0.5 s.
                var x1 = (e.To - t0).TotalSeconds + Math.Max(d.Series.Dt * 0.5, 0.5);
                // Active exclusions are drawn hatched and strong in the aside colour. Inactive
                // ones stay as a light band labelled "kept".
                bands.Add(e.Active
                    ? new TraceChart.Band { X0 = x0, X1 = x1, Colour = TraceChart.AsideC, Hatch = true, Strong = true, Panel = panel }
                    : new TraceChart.Band { X0 = x0, X1 = x1, Colour = TraceChart.LookC, Panel = panel, Label = "kept" });
            }
        }

        // Studies with marked events shade them.
        if (events && _result != null)
            foreach (var ev in _result.Events.Where(e => e.Dataset == d))
                bands.Add(new TraceChart.Band
                {
                    X0 = (ev.Start - t0).TotalSeconds, X1 = (ev.End - t0).TotalSeconds,
                    Colour = TraceChart.LookC, Label = ev.Number.ToString(),
                });
        // Events are added only when asked for and when a result exists, and only those belonging
        // to this dataset, each labelled with its number.
        return (traces, bands, lines);
    }

    // ---- VALIDATE -------------------------------------------------------------------------------------------

    private Border BuildSelectionBox()
    {
        // One wrapping row holds the selection text, the channel picker, the reason picker and a
        // free-text box. The box is shown only for the last reason.
        var row = new WrapPanel();
        _valSelText = Txt("");
        _valSelText.VerticalAlignment = VerticalAlignment.Center;
        _valSelText.Margin = new Thickness(0, 0, 8, 0);
        row.Children.Add(_valSelText);
        row.Children.Add(Lbl("for"));
        _valSelChannel = new ComboBox { MinWidth = 160, Height = 26, Margin = new Thickness(0, 0, 8, 0) };
        AutomationProperties.SetAutomationId(_valSelChannel, "DcValSelChannel");
        AutomationProperties.SetName(_valSelChannel, "Channel to set aside");
        row.Children.Add(_valSelChannel);
        row.Children.Add(Lbl("because"));
        _valSelReason = new ComboBox { MinWidth = 230, Height = 26, Margin = new Thickness(0, 0, 8, 0) };
        AutomationProperties.SetAutomationId(_valSelReason, "DcValSelReason");
        AutomationProperties.SetName(_valSelReason, "Reason");
        foreach (var r in Reasons) _valSelReason.Items.Add(r);
        // The first reason is preselected, so a reason exists unless the last (own words) entry is
        // chosen.
        _valSelReason.SelectedIndex = 0;
        row.Children.Add(_valSelReason);
        _valSelOther = Box("", 220, "DcValSelOther", "Your reason", "Type the reason (it goes into the report)");
        _valSelOther.Visibility = Visibility.Collapsed;
        row.Children.Add(_valSelOther);
        // The last entry of Reasons is treated as "type your own". Focus is posted through the
        // dispatcher so the box has become visible before it takes focus.
        _valSelReason.SelectionChanged += (_, _) =>
        {
            bool other = _valSelReason.SelectedIndex == Reasons.Length - 1;
            _valSelOther.Visibility = other ? Visibility.Visible : Visibility.Collapsed;
            if (other) Dispatcher.BeginInvoke(() => _valSelOther.Focus());
        };

        row.Children.Add(Btn("Set aside", "Leave this stretch out of every figure (it stays in the data and is listed in the report)",
            "DcValSelApply", ApplySelection));
        // Cancel runs the same three clearing steps as a successful ApplySelection, but adds
        // nothing.
        row.Children.Add(Btn("Cancel", "Forget this selection", "DcValSelCancel", () =>
        {
            _valSel = null;
            _valSelBox.Visibility = Visibility.Collapsed;
            _valChart?.ClearMark();
        }));
        // The bar starts collapsed and only OnValSelected makes it visible.
        var b = new Border
        {
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6),
            Padding = new Thickness(10, 6, 10, 6), Margin = new Thickness(0, 0, 0, 6),
            Child = row, Visibility = Visibility.Collapsed,
        };
        // Resource references make the border and background follow the theme brushes if those
        // resources change.
        b.SetResourceReference(Border.BorderBrushProperty, "Kt.Accent");
        b.SetResourceReference(Border.BackgroundProperty, "Kt.SurfaceAlt");
        AutomationProperties.SetAutomationId(b, "DcValSelBox");
        return b;
    }

    /// <summary>
    /// a and b are seconds from the dataset's first timestamp. With a = 3600 and b = 3900, the text
    /// shows one hour and 65 minutes after t0, and Dur is given 300.
    /// </summary>
    private void OnValSelected(double a, double b)
    {
        // This returns quietly if no dataset is open or the bar has not been built.
        if (_valDataset == null || _valSelBox == null || _valSelText == null) return;
        _valSel = (a, b);
        var t0 = _valDataset.Series.T[0];
        _valSelText.Text = $"Set aside {t0.AddSeconds(a):dd/MM HH:mm:ss} to {t0.AddSeconds(b):dd/MM HH:mm:ss} ({Dur(b - a)})";
        _valSelBox.Visibility = Visibility.Visible;
    }

    private void ApplySelection()
    {
        if (_valDataset == null || _valSel == null || _valSelReason == null || _valSelChannel == null) return;
        // With the own-words entry chosen, the reason is the trimmed typed text. Otherwise it is
        // the selected item, or empty if that item is not a string.
        var reason = _valSelReason.SelectedIndex == Reasons.Length - 1
            ? (_valSelOther?.Text ?? "").Trim()   // the last reason - their own words
            : _valSelReason.SelectedItem as string ?? "";
        // A blank reason stops here, keeps the selection, and moves focus to the text box for
        // typing.
        if (reason.Length == 0)
        {
            Status("Type the reason first - it goes into the report so a reader knows why.");
            _valSelOther?.Focus();
            return;
        }
        var t0 = _valDataset.Series.T[0];
        // The channel key is the selected item's string Tag. No selection or no string Tag gives
        // "", which DatasetChart treats as every channel.
        var ch = (_valSelChannel.SelectedItem as ComboBoxItem)?.Tag as string ?? "";
        // The seconds are turned back into clock times against the same t0 that OnValSelected
        // used, so the stored range matches the text shown.
        var e = new Exclusion
        {
            From = t0.AddSeconds(_valSel.Value.Item1),
            To = t0.AddSeconds(_valSel.Value.Item2),
            Channel = ch, Reason = reason, Source = "user",
        };
        _valDataset.Exclusions.Add(e);
        _valSel = null;
        _valSelBox.Visibility = Visibility.Collapsed;
        _valChart?.ClearMark();
        // Only the typed reason is cleared. The chosen reason and channel stay for the next
        // selection.
        if (_valSelOther != null) _valSelOther.Text = "";
        Changed();
        Logger.Log($"[Collation] user exclusion added: '{reason}' {e.From:HH:mm:ss}-{e.To:HH:mm:ss} {(ch.Length == 0 ? "all channels" : ch)}");
        RefreshValidate();
        Status($"Set aside: {reason}. It is listed on the left and in the report; untick it or press ✕ to use the readings again.");
    }

    // ---- VISUALISE ------------------------------------------------------------------------------------------

    private List<(Dataset Dataset, ChannelSetup Setup, string Ref, Color Color)> AllChannels()
    {
        // i runs across every dataset, so colours continue from log to log rather than restarting
        // at each one as in DatasetChart.
        var all = new List<(Dataset, ChannelSetup, string, Color)>();
        int i = 0;
        foreach (var d in _study.Datasets)
            foreach (var s in d.Included)
                all.Add((d, s, Study.Ref(d, s), TraceChart.Palette[i++ % TraceChart.Palette.Length]));
        return all;
    }

    private FrameworkElement BuildVisualisePage()
    {
        var all = AllChannels();
        // "-" marks that the user chose to show nothing. Keys for channels that are no longer
        // included are dropped, but "-" is kept.
        _visSelected.RemoveWhere(k => k != "-" && all.All(a => a.Ref != k));
        // An empty set, on first entry or after every saved key was dropped, gets a default. With
        // several logs it is the first included channel of each; with one log it is every channel.
        if (_visSelected.Count == 0)
        {
            // First time in: one channel per log - else everything.
            if (_study.Datasets.Count > 1)
                foreach (var d in _study.Datasets)
                {
                    // A log with no included channels adds nothing.
                    var s = d.Included.FirstOrDefault();
                    if (s != null) _visSelected.Add(Study.Ref(d, s));
                }
            else
                foreach (var (_, _, r, _) in all) _visSelected.Add(r);
        }

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(280) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // ---- what to show ----
        var pick = new StackPanel();
        pick.Children.Add(H("Show", 15));
        var quick = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
        // "All" adds every channel key and then goes to the Visualise step through GoTo.
        quick.Children.Add(Btn("All", "Tick every channel", "DcVisAll", () =>
        {
            foreach (var (_, _, r, _) in AllChannels()) _visSelected.Add(r);
            GoTo(CollationStep.Visualise);
        }));
        quick.Children.Add(Btn("None", "Untick every channel", "DcVisNone", () =>
        {
            // "None" leaves "-" alone in the set, so it is not empty and the first-entry default
            // is not applied again.
            _visSelected.Clear();
            _visSelected.Add("-");
            GoTo(CollationStep.Visualise);
        }));
        pick.Children.Add(quick);
        // i numbers the checkboxes across all logs, so each automation id stays unique.
        int i = 0;
        foreach (var d in _study.Datasets)
        {
            if (_study.Datasets.Count > 1)
            {
                var name = Txt(d.ShortName);
                name.FontWeight = FontWeights.SemiBold;
                name.Margin = new Thickness(0, 6, 0, 2);
                pick.Children.Add(name);
            }
            foreach (var s in d.Included)
            {
                // The swatch colour is taken from AllChannels so the list matches the colours it
                // assigned. all is built from the same datasets and channels, so First finds a
                // match.
                var (_, _, refKey, col) = all.First(x => x.Ref == Study.Ref(d, s));
                var row = new StackPanel { Orientation = Orientation.Horizontal };
                row.Children.Add(new Border
                {
                    Width = 14, Height = 4, Background = new SolidColorBrush(col),
                    Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center,
                });
                row.Children.Add(new TextBlock { Text = s.Label, TextWrapping = TextWrapping.Wrap, MaxWidth = 230 });
                var cb = new CheckBox { Content = row, IsChecked = _visSelected.Contains(refKey), Margin = new Thickness(0, 0, 0, 4) };
                AutomationProperties.SetAutomationId(cb, "DcVisShow_" + i++);
                AutomationProperties.SetName(cb, _study.LabelOf(d, s));
                string rk = refKey;
                // Ticking removes the "-" marker. Unticking the last channel puts it back, so an
                // empty pick reads as a chosen "nothing".
                cb.Checked += (_, _) => { _visSelected.Remove("-"); _visSelected.Add(rk); RefreshVis(); };
                cb.Unchecked += (_, _) =>
                {
                    _visSelected.Remove(rk);
                    if (_visSelected.Count == 0) _visSelected.Add("-");
                    RefreshVis();
                };
                pick.Children.Add(cb);
            }
        }

        pick.Children.Add(new Border { Height = 12 });
        pick.Children.Add(H("Options", 13.5));
        // The shared GroupName keeps exactly one axis choice checked. _visAxisHours stores which
        // one.
        var axisClock = new RadioButton { Content = "Time of day (one clock)", IsChecked = !_visAxisHours,
            GroupName = "dcaxis", Margin = new Thickness(0, 0, 0, 3), ToolTip = "Every log on the same calendar clock" };
        var axisHours = new RadioButton { Content = "Hours from each log's start", IsChecked = _visAxisHours,
            GroupName = "dcaxis", Margin = new Thickness(0, 0, 0, 6), ToolTip = "Logs from different days laid over each other" };
        AutomationProperties.SetAutomationId(axisClock, "DcVisClock");
        AutomationProperties.SetAutomationId(axisHours, "DcVisHours");
        axisClock.Checked += (_, _) => { _visAxisHours = false; RefreshVis(); };
        axisHours.Checked += (_, _) => { _visAxisHours = true; RefreshVis(); };
        pick.Children.Add(axisClock);
        pick.Children.Add(axisHours);
        var asideCb = new CheckBox { Content = "Show set-aside readings (grey)", IsChecked = _visShowAside, Margin = new Thickness(0, 0, 0, 3) };
        AutomationProperties.SetAutomationId(asideCb, "DcVisAside");
        asideCb.Checked += (_, _) => { _visShowAside = true; RefreshVis(); };
        asideCb.Unchecked += (_, _) => { _visShowAside = false; RefreshVis(); };
        pick.Children.Add(asideCb);
        var evCb = new CheckBox { Content = "Shade events", IsChecked = _visShowEvents };
        AutomationProperties.SetAutomationId(evCb, "DcVisEvents");
        evCb.Checked += (_, _) => { _visShowEvents = true; RefreshVis(); };
        evCb.Unchecked += (_, _) => { _visShowEvents = false; RefreshVis(); };
        pick.Children.Add(evCb);

        var pwrap = Scroll(pick);
        Grid.SetColumn(pwrap, 0);
        grid.Children.Add(pwrap);

        // ---- the picture and its actions ----
        var right = new DockPanel();
        var tabs = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
        // The tab buttons are rebuilt each time the page is built, so the old ones are discarded
        // first.
        _visTabs.Clear();
        foreach (var (tid, tlabel, _) in VisTabs)
        {
            var t = new System.Windows.Controls.Primitives.ToggleButton
            {
                Content = tlabel, MinWidth = 110, Height = 30, Margin = new Thickness(0, 0, 4, 0),
                Padding = new Thickness(12, 0, 12, 0), IsChecked = tid == _visTab,
            };
            // The segment style is used only if the application defines it. Otherwise the default
            // toggle style stays.
            var segStyle = Application.Current?.TryFindResource("Tgl3D") as Style;
            if (segStyle != null) t.Style = segStyle;
            AutomationProperties.SetAutomationId(t, "DcVisTab_" + tid);
            string id = tid;
            // _visTab is set before the other tabs are unchecked. Their Unchecked handlers then
            // see a different current tab and do not re-check themselves.
            t.Checked += (_, _) =>
            {
                _visTab = id;
                foreach (var kv in _visTabs) if (kv.Key != id) kv.Value.IsChecked = false;
                RefreshVis();
            };
            // Unchecking the current tab directly checks it again, so one tab always stays
            // selected.
            t.Unchecked += (_, _) => { if (_visTab == id) t.IsChecked = true; };
            _visTabs[tid] = t;
            tabs.Children.Add(t);
        }
        DockPanel.SetDock(tabs, Dock.Top);
        right.Children.Add(tabs);

        var tools = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
        var btns = new StackPanel { Orientation = Orientation.Horizontal };
        btns.Children.Add(Btn("Copy picture", "Copy this picture (paste into Word, PowerPoint, an e-mail)",
            "DcVisCopy", CopyPicture));
        btns.Children.Add(Btn("Save picture…", "Save this picture as a PNG file", "DcVisSave", SavePicture));
        DockPanel.SetDock(btns, Dock.Right);
        tools.Children.Add(btns);
        _visHint = Dim("");
        _visHint.FontSize = 11.5;
        _visHint.VerticalAlignment = VerticalAlignment.Center;
        tools.Children.Add(_visHint);
        DockPanel.SetDock(tools, Dock.Bottom);
        right.Children.Add(tools);

        // The zoomable chart and the box plot are only stored in fields here, and _visHost starts
        // with no content.
        _visChart = new TraceChart { Drag = TraceChart.DragAction.Zoom };
        AutomationProperties.SetAutomationId(_visChart, "DcVisChart");
        _visBox = new BoxPlotView();
        AutomationProperties.SetAutomationId(_visBox, "DcVisBox");
        _visHost = new ContentControl();
        var host = new Border { BorderThickness = new Thickness(1), Child = _visHost };
        host.SetResourceReference(Border.BorderBrushProperty, "Kt.Border");
        right.Children.Add(host);
        Grid.SetColumn(right, 2);
        grid.Children.Add(right);

        // RefreshVis runs last, once the chart, box plot, host and hint fields all exist.
        RefreshVis();
        return grid;
    }
}
