/*
 * Holds the Data Plotter window, which builds its controls in code: three rows of controls above a
 * scrolling PlotView, with a status line at the bottom. Every way in (OpenFile, Paste, LoadShared
 * and the static ShowWith) ends in Load. Load hands the table to the PlotView, rebuilds the
 * channel checkboxes and fit list, and resets the zoom. Keep writes the table's text (_raw) to
 * PlotterDataStore, and the Saved list is refilled from it with _syncSaved set so the refill loads
 * nothing. FitCurve fits a model to the rows in view and gives it to the PlotView, which sends
 * clicks on the curve back to ReadFit. Failures go through Fail, which sets the status line, warns
 * and logs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using FENVETIA.Core.DataPlotter;
using FENVETIA.Core.Security;
using FENVETIA.Core.Utils;
using FENVETIA.UI.DataCollation;
using FENVETIA.UI.Services;
using FENVETIA.UI.Statistics;
using static FENVETIA.UI.DataCollation.DataCollationWindow;   // Btn, Lbl

namespace FENVETIA.UI.DataPlotter;

/// <summary>
/// The Data Plotter: load a logger file or paste a table, plot its channels in separate panels or
/// one overlay (wheel = zoom, drag = zoom box, right-drag = pan, click a point = copy its row), fit
/// a curve to one channel, keep the table under a name in the shared list, and hand it on to Data
/// Collation or Statistics.
/// </summary>
public sealed class UniversalDataPlotterWindow : Window
{
    /// <summary>
    /// The plot owns the loaded table, the selected channels, the zoom and the fit; this window
    /// writes those and reads ViewStart and ViewEnd to pick the rows to fit.
    /// </summary>
    private readonly PlotView _plot = new();
    private readonly ScrollViewer _plotHost;
    private readonly TextBlock _status, _fitInfo;
    private readonly ComboBox _mode, _saved, _fitColumn, _fitModel;
    private readonly TextBox _keepName;
    private readonly WrapPanel _channels;
    private readonly Button _resetZoom;
    private string _raw = "";        // the table as text: what Keep saves
    private bool _syncSaved;         // the saved list is being refilled - do not load from it

    /// <summary>
    /// Null until a table is loaded; Keep, ToCollation, ToStatistics and FitCurve refuse to run
    /// while it is null.
    /// </summary>
    public ParsedData? CurrentData => _plot.Data;
    public string CurrentName { get; private set; } = "";

    public UniversalDataPlotterWindow()
    {
        Title = "Data Plotter";
        Width = 1200; Height = 820;
        MinWidth = 900; MinHeight = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetResourceReference(BackgroundProperty, "Kt.Surface");
        SetResourceReference(ForegroundProperty, "Kt.TextFg");
        AutomationProperties.SetAutomationId(this, "DataPlotterWindow");
        // A failure to restore or remember the window layout must not stop the window from opening.
        try { WindowLayoutPersistence.Attach(this, "data_plotter"); } catch { }

        var root = new DockPanel { Margin = new Thickness(10) };

        // ---- the table: load, keep, hand on ----
        var top = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
        top.Children.Add(Btn("Open file…", "Open a logger file (.csv .txt .tsv .m70 .dat .log)", "DpOpen", OpenFile));
        top.Children.Add(Btn("Paste table", "Plot a table copied to the clipboard (a time or X column and number columns)", "DpPaste", Paste));
        top.Children.Add(Lbl("Saved"));
        _saved = new ComboBox { MinWidth = 260, Height = 26, Margin = new Thickness(0, 0, 12, 0), ToolTip = "Tables kept here or in Statistics - choose one to plot it" };
        AutomationProperties.SetAutomationId(_saved, "DpSaved");
        // Refilling on every opening picks up tables kept in Statistics since the list was last
        // filled.
        _saved.DropDownOpened += (_, _) => RefreshSaved();
        // The _syncSaved check stops RefreshSaved's swap of ItemsSource from loading anything; a
        // cleared selection also fails the SavedDataset pattern.
        _saved.SelectionChanged += (_, _) => { if (!_syncSaved && _saved.SelectedItem is SavedDataset ds) LoadShared(ds); };
        top.Children.Add(_saved);
        _keepName = new TextBox { Width = 200, Height = 26, VerticalContentAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0), ToolTip = "The name the table is kept under" };
        AutomationProperties.SetAutomationId(_keepName, "DpKeepName");
        top.Children.Add(_keepName);
        top.Children.Add(Btn("Keep", "Keep this table under that name in the shared list (Statistics lists it too)", "DpKeep", Keep));
        top.Children.Add(Btn("Data Collation", "Add this table to the Data Collation study as a log", "DpToCollation", ToCollation));
        top.Children.Add(Btn("Statistics", "Open this table in Statistics", "DpToStatistics", ToStatistics));
        DockPanel.SetDock(top, Dock.Top);
        root.Children.Add(top);

        // ---- what to show ----
        var view = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
        _mode = new ComboBox { Width = 150, Height = 26, Margin = new Thickness(0, 0, 8, 0), ItemsSource = new[] { "Separate panels", "Overlay selected" }, SelectedIndex = 0 };
        AutomationProperties.SetAutomationId(_mode, "DpMode");
        // The chosen text itself becomes the plot's Mode, and any Y zoom is dropped because it
        // belongs to the old layout.
        _mode.SelectionChanged += (_, _) => { _plot.Mode = (string)_mode.SelectedItem; _plot.ResetYZoom(); _plot.Refresh(); };
        view.Children.Add(_mode);
        _resetZoom = Btn("Reset zoom", "Show every row at the full scale again (or double-click the plot)", "DpResetZoom", () => _plot.ResetZoom());
        // Starts disabled; OnViewChanged enables it once the plot is zoomed in X or Y.
        _resetZoom.IsEnabled = false;
        view.Children.Add(_resetZoom);
        view.Children.Add(Lbl("Channels"));
        _channels = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
        view.Children.Add(_channels);
        DockPanel.SetDock(view, Dock.Top);
        root.Children.Add(view);

        // ---- a curve through one channel ----
        var fit = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
        fit.Children.Add(Lbl("Fit"));
        _fitColumn = new ComboBox { MinWidth = 200, Height = 26, Margin = new Thickness(0, 0, 8, 0), ToolTip = "The channel to fit a curve to" };
        AutomationProperties.SetAutomationId(_fitColumn, "DpFitColumn");
        fit.Children.Add(_fitColumn);
        // The order of these items is tied to the index switch in FitCurve, so adding or moving
        // one means changing that switch as well.
        _fitModel = new ComboBox
        {
            Width = 170, Height = 26, Margin = new Thickness(0, 0, 8, 0),
            ItemsSource = new[] { "Best fit", "Linear", "Polynomial, order 2", "Polynomial, order 3", "Polynomial, order 4",
                                  "Polynomial, order 5", "Polynomial, order 6", "Exponential", "Logarithmic", "Power" },
            SelectedIndex = 0,
        };
        AutomationProperties.SetAutomationId(_fitModel, "DpFitModel");
        fit.Children.Add(_fitModel);
        fit.Children.Add(Btn("Fit", "Fit the curve to the rows in view", "DpFit", FitCurve));
        fit.Children.Add(Btn("Clear fit", "Take the curve off the plot", "DpFitClear", ClearFit));
        _fitInfo = new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap, MaxWidth = 640 };
        AutomationProperties.SetAutomationId(_fitInfo, "DpFitInfo");
        fit.Children.Add(_fitInfo);
        DockPanel.SetDock(fit, Dock.Top);
        root.Children.Add(fit);

        _status = new TextBlock { Margin = new Thickness(0, 6, 0, 0), TextWrapping = TextWrapping.Wrap };
        _status.SetResourceReference(TextBlock.ForegroundProperty, "Kt.TextDim");
        AutomationProperties.SetAutomationId(_status, "DpStatus");
        DockPanel.SetDock(_status, Dock.Bottom);
        root.Children.Add(_status);

        _plot.OnStatus = s => _status.Text = s;
        // Enabled when the X view is set (only ViewStart is checked), when any per-panel Y zoom
        // exists, or when the overlay has its own Y range.
        _plot.OnViewChanged = () => _resetZoom.IsEnabled = _plot.ViewStart != null || _plot.YZoomRanges.Count > 0 || _plot.OverlayYRange != null;
        // The plot reports a click on the curve with the x it hit, which ReadFit turns into a
        // reading.
        _plot.OnFitLineClick = ReadFit;
        AutomationProperties.SetAutomationId(_plot, "DpPlot");
        _plotHost = new ScrollViewer { Content = _plot, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // The panels share the height the window gives them, and grow past it (scrolling) when there are many.
        _plotHost.SizeChanged += (_, _) => { _plot.AvailableHeight = _plotHost.ViewportHeight; _plot.Refresh(); };
        root.Children.Add(_plotHost);

        Content = root;
        // Fills the Saved list at once so it shows entries before it is first opened.
        RefreshSaved();
        _plot.Refresh();
        // The same prompt ReportStatus gives when nothing is loaded, set directly for the first
        // view.
        _status.Text = "Load a logger file or paste a table to begin.";
    }

    /// <summary>Plot a table in the open Data Plotter (or a new one) and bring it to the front.</summary>
    public static UniversalDataPlotterWindow ShowWith(ParsedData data, string name)
    {
        // At most one plotter is reused: the first open one takes the new table and replaces what
        // it showed.
        var w = Application.Current.Windows.OfType<UniversalDataPlotterWindow>().FirstOrDefault();
        if (w == null)
        {
            w = new UniversalDataPlotterWindow();
            // An Owner must be a window that has already been shown, so the main window is used only when loaded.
            if (Application.Current.MainWindow is { IsLoaded: true } main && !ReferenceEquals(main, w)) w.Owner = main;
            w.Show();
        }
        // A minimised window would not come forward on Activate, so it is restored first.
        if (w.WindowState == WindowState.Minimized) w.WindowState = WindowState.Normal;
        // What Keep saves is the table as Statistics reads it, since no file text came with it.
        w.Load(data, name, StatisticsWindow.FromPlotter(data));
        w.Activate();
        return w;
    }

    /// <summary>Plot a table from the shared list (kept here or in Statistics).</summary>
    public void LoadShared(SavedDataset entry)
    {
        var text = PlotterDataStore.Read(entry);
        // An empty read is a failed read; the plot keeps what it shows.
        if (text.Length == 0) { Fail("That saved table could not be read."); return; }
        // The stored text becomes _raw, so keeping this table again saves the same text.
        try { Load(UniversalDataParser.ParseTextContent(text, entry.Name, "Saved table"), entry.Name, text); }
        catch (Exception ex) { Fail("The saved table could not be read: " + ex.Message); }
    }

    private void Load(ParsedData data, string name, string raw)
    {
        _plot.Data = data;
        CurrentName = name;
        _raw = raw;
        Title = "Data Plotter - " + name;
        _keepName.Text = name;
        // Must be set before the checkboxes below, which read it for their starting state.
        _plot.SelectedIndices = data.Columns.Where(c => c.PlottedDefault).Select(c => c.Index).ToList();
        // Drops any curve from the previous table, whose channel index may not exist in this one.
        ClearFit();
        _channels.Children.Clear();
        foreach (var c in data.Columns)
        {
            var cb = new CheckBox
            {
                Content = c.DisplayLabel, IsChecked = _plot.SelectedIndices.Contains(c.Index), Margin = new Thickness(0, 0, 12, 0),
                VerticalAlignment = VerticalAlignment.Center, Tag = c.Index,
                ToolTip = c.ExcludedReason.Length > 0 ? c.ExcludedReason : c.Warning.Length > 0 ? c.Warning : null,
            };
            AutomationProperties.SetAutomationId(cb, "DpChannel_" + c.Index);
            int index = c.Index;
            // The Contains check stops a duplicate index when a box is checked for a channel
            // already in the list.
            cb.Checked += (_, _) => { if (!_plot.SelectedIndices.Contains(index)) _plot.SelectedIndices.Add(index); _plot.Refresh(); };
            cb.Unchecked += (_, _) => { _plot.SelectedIndices.Remove(index); _plot.Refresh(); };
            _channels.Children.Add(cb);
        }
        _fitColumn.ItemsSource = data.Columns;
        _fitColumn.DisplayMemberPath = nameof(ColumnInfo.DisplayLabel);
        // Defaults to the first channel plotted by default, else the first column; null when the
        // table has no columns.
        _fitColumn.SelectedItem = data.Columns.FirstOrDefault(c => c.PlottedDefault) ?? data.Columns.FirstOrDefault();
        // Clears any zoom from the table before and reports the new one on the status line.
        _plot.ResetZoom();
        _plot.Refresh();
        Logger.Log($"[DataPlotter] loaded '{name}': {data.Timestamps.Count} rows, {data.Columns.Count} channel(s)");
    }

    // ---------------------------------------------------------------- loading

    private void OpenFile()
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Open a logger file",
            Filter = "Logger files (*.csv;*.txt;*.tsv;*.m70;*.dat;*.log)|*.csv;*.txt;*.tsv;*.m70;*.dat;*.log|All files (*.*)|*.*",
        };
        // ShowDialog returns a nullable bool, so only an explicit true goes on; cancelling
        // returns.
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            // Decoded here rather than by ParseFile, so the text is at hand for Keep.
            var (text, encoding) = UniversalDataParser.DecodeText(MediaVault.ReadAllBytes(dlg.FileName));
            // The full path goes to the parser, but only the file name becomes the table's name
            // and title.
            Load(UniversalDataParser.ParseTextContent(text, dlg.FileName, encoding), Path.GetFileName(dlg.FileName), text);
        }
        catch (Exception ex) { Fail("The file could not be read: " + ex.Message); }
    }

    private void Paste()
    {
        string text = "";
        // Any exception from the clipboard leaves text empty, which the next line reports as an
        // empty clipboard.
        try { text = Clipboard.ContainsText() ? Clipboard.GetText() : ""; } catch { }
        if (string.IsNullOrWhiteSpace(text)) { Fail("The clipboard holds no table. Copy cells with a time or X column and number columns, then press Paste again."); return; }
        try { Load(UniversalDataParser.ParseTextContent(text), "Pasted table", text); }
        catch (Exception ex) { Fail("The pasted table could not be read: " + ex.Message); }
    }

    // ---------------------------------------------------------------- keep and hand on

    private void RefreshSaved()
    {
        // Set before the swap and cleared in finally, so a failed store read cannot leave later
        // selections ignored.
        _syncSaved = true;
        // No entry stays selected, so choosing the same table again still raises SelectionChanged.
        try { _saved.ItemsSource = PlotterDataStore.Load(); _saved.SelectedItem = null; }
        catch (Exception ex) { Logger.Log("[DataPlotter] saved list: " + ex.Message); }
        finally { _syncSaved = false; }
    }

    private void Keep()
    {
        if (CurrentData == null) { Fail("There is no table to keep yet."); return; }
        // Saves the raw text, not the parsed table; the message uses the name Save returns, which
        // is reported as the kept name.
        var d = PlotterDataStore.Save(_keepName.Text, _raw);
        RefreshSaved();
        Notify.Success("Kept as \"" + d.Name + "\" - Statistics lists it under its shared tables.", "Data Plotter");
        Logger.Log("[DataPlotter] table kept as '" + d.Name + "'");
    }

    private void ToCollation()
    {
        if (CurrentData is not { } d) { Fail("Load a table first."); return; }
        try { DataCollationWindow.ShowWith(d, CurrentName); }
        catch (Exception ex) { Fail("Data Collation could not take this table: " + ex.Message); }
    }

    private void ToStatistics()
    {
        if (CurrentData is not { } d) { Fail("Load a table first."); return; }
        // Statistics takes its own form of the table, converted by FromPlotter.
        try { StatisticsWindow.ShowWith(StatisticsWindow.FromPlotter(d), CurrentName); }
        catch (Exception ex) { Fail("Statistics could not take this table: " + ex.Message); }
    }

    // ---------------------------------------------------------------- the curve

    /// <summary>x as the plot reads it: seconds from the first row for a time series, else the X value.</summary>
    private static double RealX(ParsedData d, DateTime t) => d.IsTimeSeries ? (t - d.Timestamps[0]).TotalSeconds : d.DecodeX(t);

    private void FitCurve()
    {
        if (CurrentData is not { } d || _fitColumn.SelectedItem is not ColumnInfo col) { Fail("Load a table and choose a channel first."); return; }
        // Only the X window limits the rows; a Y zoom does not filter them.
        var from = _plot.ViewStart ?? d.Timestamps[0];
        var to = _plot.ViewEnd ?? d.Timestamps[^1];
        var xs = new List<double>();
        var ys = new List<double>();
        // Bounded by both counts, so a column shorter than the timestamps is not indexed past its
        // end; empty and non-finite values are skipped.
        for (int i = 0; i < d.Timestamps.Count && i < col.Values.Count; i++)
            if (d.Timestamps[i] >= from && d.Timestamps[i] <= to && col.Values[i] is double v && double.IsFinite(v))
            { xs.Add(RealX(d, d.Timestamps[i])); ys.Add(v); }
        int m = _fitModel.SelectedIndex;
        // Index 0 picks the model automatically, 1 to 6 are polynomials of that order (index 1,
        // order 1, is the linear item), 7 is exponential, 8 logarithmic, and anything else power.
        var f = m switch
        {
            0 => CurveFitter.FitAuto(xs, ys),
            >= 1 and <= 6 => CurveFitter.FitPolynomial(xs, ys, m),
            7 => CurveFitter.FitExponential(xs, ys),
            8 => CurveFitter.FitLogarithmic(xs, ys),
            _ => CurveFitter.FitPower(xs, ys),
        };
        // A failed fit removes any older curve and shows the fitter's message in place of the
        // result.
        if (!f.Ok) { ClearFit(); _fitInfo.Text = f.Message; return; }
        // The curve is drawn in the fitted channel's panel, so that channel is shown.
        if (!_plot.SelectedIndices.Contains(col.Index))
            foreach (var cb in _channels.Children.OfType<CheckBox>().Where(c => c.Tag is int ix && ix == col.Index)) cb.IsChecked = true;
        _plot.Fit = f;
        _plot.FitSeriesIndex = col.Index;
        _plot.ShowFit = true;
        // Clears the reading point so a marker from an earlier curve does not show on the new one.
        _plot.EvalX = null;
        // For a time series the coefficients are per second from the first row, because RealX
        // measured x that way.
        _fitInfo.Text = $"{CurveFitter.ModelName(f)}: {f.Equation}{(d.IsTimeSeries ? " (x = seconds from the first row)" : "")}.  " +
                        $"R² {f.R2:0.####}, adjusted {f.AdjR2:0.####}, {f.N} points. Click the curve to read it at a point.";
        _plot.Refresh();
        Logger.Log($"[DataPlotter] fit {CurveFitter.ModelName(f)} to '{col.Name}': {f.N} points, R² {f.R2:0.####}");
    }

    /// <summary>A click on the curve: its value there, with the range a new reading would fall in.</summary>
    private void ReadFit(double x)
    {
        // Clicks are ignored unless a successful fit and a table are both present.
        if (_plot.Fit is not { Ok: true } f || CurrentData is not { } d) return;
        _plot.EvalX = x;
        var (lo, hi, _) = f.PredictInterval(x, _plot.FitConfidence);
        // Turns x back into what the axis shows; with a time series, x = 90 gives the first
        // timestamp plus 1 minute 30 seconds.
        string at = d.IsTimeSeries ? d.Timestamps[0].AddSeconds(x).ToString("yyyy-MM-dd HH:mm:ss") : d.XDisplayLabel + " " + UniversalDataParser.SmartNumber(x);
        _fitInfo.Text = $"At {at} the curve gives {UniversalDataParser.SmartNumber(f.Predict(x))}; " +
                        $"a new reading would lie between {UniversalDataParser.SmartNumber(lo)} and {UniversalDataParser.SmartNumber(hi)} " +
                        $"({_plot.FitConfidence:0 %} sure; certainty {f.CertaintyPercent(x, _plot.FitConfidence):0} %).";
        // Redraws so the marker at EvalX appears.
        _plot.InvalidateVisual();
    }

    private void ClearFit()
    {
        // Also called by Load and by a failed fit, so every path that drops the curve leaves no
        // reading or fit text behind.
        _plot.Fit = null;
        _plot.ShowFit = false;
        _plot.EvalX = null;
        _fitInfo.Text = "";
        _plot.InvalidateVisual();
    }

    // ---------------------------------------------------------------- small parts

    private void Fail(string s)
    {
        // Reports the failure only; the loaded table and the plot stay as they were.
        _status.Text = s;
        Notify.Warning(s, "Data Plotter");
        Logger.Log("[DataPlotter] " + s);
    }
}
