/*
 * Builds, entirely in code, a window that analyses a pasted or opened table. It has a data box on
 * the left, a shared-tables row, and ten toggle-button tabs whose pages are built once and swapped
 * into a single ContentControl. Each edit restarts a 350 ms timer. When it fires, Analyse parses
 * the text into a StatsTable, refills every column picker while _syncCombos holds back their
 * redraws, and calls Refresh. Refresh recomputes _sum for the chosen number column and redraws
 * only the open tab; other tabs catch up when ShowTab opens them. The report tab re-runs the draw
 * methods to embed light-coloured chart images in one HTML page, and tables move to and from the
 * Data Plotter through PlotterDataStore.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using FENVETIA.Core.Statistics;
using FENVETIA.Core.Utils;
using FENVETIA.UI.DataPlotter;
using FENVETIA.UI.Services;

namespace FENVETIA.UI.Statistics;

/// <summary>
/// A separate window for basic statistics: paste or open a table, pick a number column, and read a summary,
/// a percentile table with lookups, a histogram with a normal curve, a box plot, bar and pie charts, a regression,
/// a correlation table, a moving-average trend and a report. Tables can be kept in the shared tables list and
/// opened in the Data Plotter.
/// </summary>
public sealed class StatisticsWindow : Window
{
    /// <summary>
    /// The raw table text. Paste, Open, Sample, Clear, the shared list and ShowWith all write here,
    /// and its TextChanged event is what starts each new analysis.
    /// </summary>
    private readonly TextBox _data;
    /// <summary>
    /// One-line description of the parsed table, written by Analyse; the report copies it into its
    /// header line and its plain-text version.
    /// </summary>
    private readonly TextBlock _info;
    /// <summary>
    /// Lists only the numeric columns of the current table; its selection becomes _col.
    /// </summary>
    private readonly ComboBox _column;
    /// <summary>
    /// Row holding the column picker; ShowTab collapses it on tabs that have their own pickers.
    /// </summary>
    private readonly WrapPanel _numbersRow;
    /// <summary>
    /// Single host whose Content is swapped to the page of the open tab, so hidden pages stay alive
    /// with their state.
    /// </summary>
    private readonly ContentControl _page;
    /// <summary>
    /// Created in the constructor after the pages; its Tick runs Analyse once typing has paused.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _debounce;

    // Latest analysis - the charts and the result tabs all read from these.
    private StatsColumn? _col;
    /// <summary>
    /// Recomputed by Refresh from _col on every refresh, and null whenever there is no number
    /// column; the Summary, Percentiles, Histogram and report code read it.
    /// </summary>
    private StatsSummary? _sum;

    // Percentiles tab state (lookup boxes + result labels).
    private readonly TextBox _pctIn, _rankIn;
    /// <summary>
    /// Answer labels for the two lookups; UpdateLookups blanks both when there are no numbers.
    /// </summary>
    private readonly TextBlock _pctOut, _rankOut;

    // Histogram tab state.
    private readonly Slider _bins;
    /// <summary>
    /// _binsLabel shows the bin count actually drawn plus "(auto)" when automatic; _histInfo holds
    /// the note under the chart.
    /// </summary>
    private readonly TextBlock _binsLabel, _histInfo;
    /// <summary>
    /// Turns the fitted normal curve on the histogram on or off; toggling it only redraws the
    /// histogram.
    /// </summary>
    private readonly CheckBox _normal;

    // Bar and pie tabs.
    private readonly ComboBox _barGroup, _barMeasure, _pieGroup, _pieMeasure;
    /// <summary>
    /// Notes under the bar and pie charts, naming the largest group and any rows left out of the
    /// totals.
    /// </summary>
    private readonly TextBlock _barInfo, _pieInfo;

    /// <summary>
    /// Extra bar-chart grouping choice that compares the means of all number columns. BuildGroups
    /// tests for it by string equality before it looks for a column of that name.
    /// </summary>
    private const string EachNumberColumn = "(every number column - compare their means)";
    private bool _syncCombos;   // the pickers are being refilled - do not recompute while that happens

    /// <summary>
    /// Comma-separated example with a header row and twenty data rows: three text columns (month,
    /// region, product) and three number columns.
    /// </summary>
    public const string SampleData = "Month,Region,Product,Units,Price,Sales\nJan,North,Kettle,12,24.5,294\nJan,South,Toaster,8,32,256\nJan,East,Kettle,15,24.5,367.5\nJan,West,Blender,5,58,290\nFeb,North,Toaster,11,32,352\nFeb,South,Kettle,9,24.5,220.5\nFeb,East,Blender,7,58,406\nFeb,West,Kettle,14,24.5,343\nMar,North,Blender,6,58,348\nMar,South,Toaster,13,32,416\nMar,East,Kettle,18,24.5,441\nMar,West,Toaster,10,32,320\nApr,North,Kettle,16,24.5,392\nApr,South,Blender,4,58,232\nApr,East,Toaster,12,32,384\nApr,West,Kettle,20,24.5,490\nMay,North,Toaster,9,32,288\nMay,South,Kettle,17,24.5,416.5\nMay,East,Blender,8,58,464\nMay,Central,Kettle,3,24.5,73.5\n";

    /// <summary>
    /// Replaced wholesale by each Analyse; every tab reads columns and row counts from it.
    /// </summary>
    private StatsTable _table = new();
    /// <summary>
    /// The Summary and Percentiles grids are cleared and refilled in place on each refresh rather
    /// than rebuilt.
    /// </summary>
    private readonly Grid _summaryGrid = new();
    private readonly Grid _pctGrid = new();
    /// <summary>
    /// Chart views live for the whole window; each Draw method redraws them with new data or an
    /// empty-state message.
    /// </summary>
    private readonly StatsChartView _hist = new();
    private readonly StatsChartView _bar = new();
    private readonly StatsChartView _pie = new();

    /// <summary>
    /// Lays out the left data panel, the tab buttons and all tab pages, then wires the debounce
    /// timer, opens Summary and runs a first analysis of the empty box.
    /// </summary>
    public StatisticsWindow()
    {
        Title = "Dratano Statistics";
        Width = 1300;
        Height = 800;
        MinWidth = 980;
        MinHeight = 600;
        // Centres on the owner window, which ShowWith sets to the main window when that window is
        // loaded.
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Automation ids on the window and its controls let UI automation find them by a fixed
        // name.
        AutomationProperties.SetAutomationId(this, "StatisticsWindow");

        var root = new DockPanel { Margin = new Thickness(10) };

        // ---- Left: the table ----
        var left = new DockPanel { Width = 330, Margin = new Thickness(0, 0, 10, 0) };
        var h = H("Your data");
        DockPanel.SetDock(h, Dock.Top);
        left.Children.Add(h);

        // Usage hint shown above the buttons, docked to the top under the heading.
        var hint = Dim("Paste or type a table: one value per line, or columns separated by Tab, comma or semicolon. " +
                       "A first row of names is recognised. Results update as you type.");
        hint.Margin = new Thickness(0, 2, 0, 6);
        DockPanel.SetDock(hint, Dock.Top);
        left.Children.Add(hint);

        var buttons = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
        // Each button is built by Btn, which wraps the Action in a Click handler and applies the
        // shared button style when the application defines one.
        buttons.Children.Add(Btn("Paste", "Paste a table or a list of numbers from the clipboard (replaces the data below)",
            "StatsPaste", OnPaste));
        buttons.Children.Add(Btn("Open file…", "Open a .csv, .tsv, .txt or Data Plotter .m70 file", "StatsOpen", OnOpen));
        // Loading the sample only sets the text; the TextChanged debounce then does the parsing,
        // just as it does for typed input.
        buttons.Children.Add(Btn("Sample data", "Load a small example table (sales by region) to try every tab",
            "StatsSample", () => _data.Text = SampleData));
        buttons.Children.Add(Btn("Clear", "Empty the data box", "StatsClear", () => _data.Text = ""));
        DockPanel.SetDock(buttons, Dock.Top);
        left.Children.Add(buttons);

        // The shared tables are the Data Plotter's saved list, so a table kept here also appears there and vice versa.
        var shared = BuildSharedRow();
        DockPanel.SetDock(shared, Dock.Top);
        left.Children.Add(shared);

        // Docked to the bottom before the data box is added: a DockPanel's last child fills what
        // is left, so _data must come after every docked element.
        _info = Dim("");
        _info.Margin = new Thickness(0, 6, 0, 0);
        AutomationProperties.SetAutomationId(_info, "StatsInfo");
        DockPanel.SetDock(_info, Dock.Bottom);
        left.Children.Add(_info);

        // NoWrap and a fixed-width font keep pasted columns lined up; AcceptsTab lets
        // tab-separated tables be typed as well as pasted.
        _data = new TextBox
        {
            AcceptsReturn = true,
            AcceptsTab = true,
            TextWrapping = TextWrapping.NoWrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            FontFamily = new FontFamily("Consolas"),
            FontSize = 13,
            Padding = new Thickness(4)
        };
        AutomationProperties.SetAutomationId(_data, "StatsData");
        AutomationProperties.SetName(_data, "Your data");
        left.Children.Add(_data);

        DockPanel.SetDock(left, Dock.Left);
        root.Children.Add(left);

        // ---- Right: tabs + a picker ----
        var right = new DockPanel();

        // Row of toggle buttons that act as tabs, docked above the column picker.
        var tabs = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };

        _numbersRow = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
        _numbersRow.Children.Add(Lbl("Numbers from"));
        // Filled by Analyse with the numeric StatsColumn objects themselves; their display text
        // comes from the items.
        _column = new ComboBox
        {
            MinWidth = 220,
            Margin = new Thickness(6, 0, 18, 0),
            VerticalAlignment = VerticalAlignment.Center,
            ToolTip = "The number column used by Summary, Percentiles and Histogram"
        };
        AutomationProperties.SetAutomationId(_column, "StatsColumn");
        AutomationProperties.SetName(_column, "Numbers from");
        // Picking a column recomputes _sum and redraws the open tab at once, without going through
        // the typing timer.
        _column.SelectionChanged += (_, _) =>
        {
            _col = _column.SelectedItem as StatsColumn;
            Refresh();
        };
        _numbersRow.Children.Add(_column);
        _numbersRow.Children.Add(Dim("the number column used by Summary, Percentiles and Histogram"));

        // Each tab's text is also the key into _tabs and _pages and the case label in Refresh, so
        // a renamed tab must change in all three places.
        foreach (var (text, id) in new (string Text, string Id)[]
        {
            ("Summary", "StatsTabSummary"),
            ("Percentiles", "StatsTabPercentiles"),
            ("Histogram", "StatsTabHistogram"),
            ("Box plot", "StatsTabBox"),
            ("Bar chart", "StatsTabBar"),
            ("Pie chart", "StatsTabPie"),
            ("Regression", "StatsTabRegression"),
            ("Correlation", "StatsTabCorrelation"),
            ("Trend", "StatsTabTrend"),
            ("Report", "StatsTabReport")
        })
        {
            // Plain toggle buttons serve as tabs; ShowTab and the Unchecked handler below keep
            // exactly one of them pressed.
            var t = new System.Windows.Controls.Primitives.ToggleButton
            {
                Content = text,
                MinWidth = 64,
                Height = 28,
                Margin = new Thickness(0, 0, 3, 4),
                Padding = new Thickness(9, 0, 9, 0)
            };
            // Uses the application's "Tgl3D" style when the resources define one; otherwise the
            // default toggle look stays.
            if (System.Windows.Application.Current?.TryFindResource("Tgl3D") is Style key) t.Style = key;
            AutomationProperties.SetAutomationId(t, id);
            var name = text;
            // Checking a tab runs ShowTab, which records the tab, unchecks the rest, swaps the
            // page and refreshes it.
            t.Checked += (_, _) => ShowTab(name);
            // Keep exactly one tab open.
            t.Unchecked += (_, _) => { if (_tab == name) t.IsChecked = true; };
            // Stored by display text so ShowTab and the constructor can reach any tab button by
            // name.
            _tabs[text] = t;
            tabs.Children.Add(t);
        }
        DockPanel.SetDock(tabs, Dock.Top);
        right.Children.Add(tabs);

        DockPanel.SetDock(_numbersRow, Dock.Top);
        right.Children.Add(_numbersRow);

        // Added last to the right DockPanel, so the tab page fills all space below the tabs and
        // the picker row.
        _page = new ContentControl();
        right.Children.Add(_page);

        root.Children.Add(right);
        Content = root;

        // Header strip of the Summary page: a Copy results button docked right and an explanatory
        // line filling the rest.
        var summaryBar = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
        var copyResults = Btn("Copy results", "Copy the Summary and Percentiles as a table (paste into Dratano, Word or Excel)",
                              "StatsCopyResults", CopyResults);
        DockPanel.SetDock(copyResults, Dock.Right);
        summaryBar.Children.Add(copyResults);
        summaryBar.Children.Add(Dim("Every result, with what it means in plain words."));
        var summary = new DockPanel();
        DockPanel.SetDock(summaryBar, Dock.Top);
        summary.Children.Add(summaryBar);
        // The summary grid scrolls vertically when its rows outgrow the page.
        summary.Children.Add(new ScrollViewer { Content = _summaryGrid, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        _pages["Summary"] = summary;

        // Percentiles page: an explanation, the fixed percentile table, then two free lookups.
        var pct = new StackPanel();
        pct.Children.Add(Dim("A percentile is the value below which that share of the numbers lies: the 90th percentile is " +
                             "higher than 90 % of the values. Worked out like Excel's PERCENTILE.INC (straight-line between neighbouring values)."));
        _pctGrid.Margin = new Thickness(0, 10, 0, 14);
        pct.Children.Add(_pctGrid);

        var byP = new WrapPanel { Margin = new Thickness(0, 4, 0, 4) };
        byP.Children.Add(Lbl("Percentile"));
        // Free-form percentile entry; UpdateLookups accepts 0 to 100 with or without a trailing %.
        _pctIn = Box("StatsPctInput", "Type a percentile between 0 and 100, e.g. 99");
        // Lookups update on every keystroke with no debounce; they only read the already-computed
        // _sum.
        _pctIn.TextChanged += (_, _) => UpdateLookups();
        byP.Children.Add(_pctIn);
        _pctOut = Txt("");
        _pctOut.VerticalAlignment = VerticalAlignment.Center;
        AutomationProperties.SetAutomationId(_pctOut, "StatsPctResult");
        byP.Children.Add(_pctOut);
        pct.Children.Add(byP);

        var byV = new WrapPanel { Margin = new Thickness(0, 4, 0, 4) };
        byV.Children.Add(Lbl("What percentile is the value"));
        // Reverse lookup: a value typed here is passed to StatsText.RankSentence with the current
        // numbers.
        _rankIn = Box("StatsRankInput", "Type a value to see where it stands among the numbers");
        _rankIn.TextChanged += (_, _) => UpdateLookups();
        byV.Children.Add(_rankIn);
        _rankOut = Txt("");
        _rankOut.VerticalAlignment = VerticalAlignment.Center;
        _rankOut.TextWrapping = TextWrapping.Wrap;
        _rankOut.MaxWidth = 520;
        AutomationProperties.SetAutomationId(_rankOut, "StatsRankResult");
        byV.Children.Add(_rankOut);
        pct.Children.Add(byV);
        _pages["Percentiles"] = new ScrollViewer { Content = pct, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

        var histBar = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
        _binsLabel = Lbl("Bins");
        histBar.Children.Add(_binsLabel);
        // Whole-number slider from 1 to 50 bins; snapping to ticks of 1 keeps its value an
        // integer.
        _bins = new Slider { Minimum = 1, Maximum = 50, Width = 200, IsSnapToTickEnabled = true, TickFrequency = 1,
                              VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 6, 0),
                              ToolTip = "How many bars (bins) the range of values is cut into" };
        AutomationProperties.SetAutomationId(_bins, "StatsBins");
        AutomationProperties.SetName(_bins, "Bins");
        // A user move of the slider switches automatic bins off and redraws. _syncBins is set
        // while DrawHistogram writes the slider itself, so that write does not turn auto off.
        _bins.ValueChanged += (_, _) => { if (!_syncBins) { _autoBins = false; DrawHistogram(); } };
        histBar.Children.Add(_bins);
        // Turns automatic bin choice back on; DrawHistogram then asks StatsGrouping.SuggestedBins
        // for the count and moves the slider to it.
        histBar.Children.Add(Btn("Auto", "Let Dratano choose the number of bins (Sturges' rule: 1 + log2 n, rounded to tidy bin edges)",
            "StatsAutoBins", () => { _autoBins = true; DrawHistogram(); }));
        // On by default; DrawHistogram draws the curve only when this is ticked and there are at
        // least two values.
        _normal = new CheckBox { Content = "Bell curve (normal)", IsChecked = true, VerticalAlignment = VerticalAlignment.Center,
                                 Margin = new Thickness(14, 0, 0, 0),
                                 ToolTip = "Show the normal (bell) curve with the same mean and standard deviation - how the values would look if they were 'normally' spread" };
        AutomationProperties.SetAutomationId(_normal, "StatsNormal");
        _normal.Checked += (_, _) => DrawHistogram();
        _normal.Unchecked += (_, _) => DrawHistogram();
        histBar.Children.Add(_normal);
        _histInfo = Dim("");
        AutomationProperties.SetAutomationId(_histInfo, "StatsHistInfo");
        // ChartPage stacks the bin controls above the chart and the note plus Copy and Save
        // buttons below it.
        _pages["Histogram"] = ChartPage(histBar, _hist, _histInfo, "StatsChartHist");

        var barBar = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
        // Group and measure pickers for the bar chart; Analyse fills them with column names and
        // measure texts.
        _barGroup = Combo("StatsBarGroup", "Group by", "The column whose values become the bars (text or numbers)");
        _barMeasure = Combo("StatsBarMeasure", "Bar length", "What each bar shows");
        barBar.Children.Add(Lbl("Group by")); barBar.Children.Add(_barGroup);
        barBar.Children.Add(Lbl("Bar length")); barBar.Children.Add(_barMeasure);
        // Changes made by Analyse while it refills the pickers are ignored through _syncCombos;
        // only user choices redraw.
        _barGroup.SelectionChanged += (_, _) => { if (!_syncCombos) DrawBar(); };
        _barMeasure.SelectionChanged += (_, _) => { if (!_syncCombos) DrawBar(); };
        _barInfo = Dim("");
        AutomationProperties.SetAutomationId(_barInfo, "StatsBarInfo");
        _pages["Bar chart"] = ChartPage(barBar, _bar, _barInfo, "StatsChartBar");

        var pieBar = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
        // Pie pickers work like the bar pickers but never offer the every-number-column choice.
        _pieGroup = Combo("StatsPieGroup", "Slices from", "The column whose values become the slices (text or numbers)");
        _pieMeasure = Combo("StatsPieMeasure", "Slice size", "What the size of each slice shows");
        pieBar.Children.Add(Lbl("Slices from")); pieBar.Children.Add(_pieGroup);
        pieBar.Children.Add(Lbl("Slice size")); pieBar.Children.Add(_pieMeasure);
        _pieGroup.SelectionChanged += (_, _) => { if (!_syncCombos) DrawPie(); };
        _pieMeasure.SelectionChanged += (_, _) => { if (!_syncCombos) DrawPie(); };
        _pieInfo = Dim("");
        AutomationProperties.SetAutomationId(_pieInfo, "StatsPieInfo");
        _pages["Pie chart"] = ChartPage(pieBar, _pie, _pieInfo, "StatsChartPie");

        // Must run before the first Analyse: it creates the regression pickers that
        // UpdateS22Choices fills and the report checkboxes that UpdateReportInfo reads.
        BuildS22Pages();

        // The table is re-read a little after typing stops (no keystroke lag while typing).
        _debounce = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
        _debounce.Tick += (_, _) => { _debounce.Stop(); Analyse(); };
        // Every edit stops and restarts the timer, so a burst of keystrokes ends in a single
        // Analyse.
        _data.TextChanged += (_, _) => { _debounce.Stop(); _debounce.Start(); };

        // Checking Summary fires ShowTab, which runs a first Refresh on the still-empty table.
        _tabs["Summary"].IsChecked = true;
        // Parses whatever text the box holds (empty at this point) so the info line and pickers
        // start consistent.
        Analyse();
        // Give the table box the focus when the window appears.
        Loaded += (_, _) => _data.Focus();
    }

    // ---------------------------------------------------------------- small helpers

    private static TextBlock Txt(string s)
    {
        // Wrapping body text. A resource reference rather than a fixed brush lets the foreground
        // follow a theme change.
        var t = new TextBlock { Text = s, TextWrapping = TextWrapping.Wrap };
        t.SetResourceReference(TextBlock.ForegroundProperty, "Kt.TextFg");
        return t;
    }

    /// <summary>
    /// Like Txt but with the dimmer theme brush, used for hints, notes and meanings.
    /// </summary>
    private static TextBlock Dim(string s)
    {
        var t = new TextBlock { Text = s, TextWrapping = TextWrapping.Wrap };
        t.SetResourceReference(TextBlock.ForegroundProperty, "Kt.TextDim");
        return t;
    }

    /// <summary>
    /// Section heading: larger, semi-bold, in the theme heading colour.
    /// </summary>
    private static TextBlock H(string s)
    {
        var t = new TextBlock { Text = s, FontSize = 15, FontWeight = FontWeights.SemiBold };
        t.SetResourceReference(TextBlock.ForegroundProperty, "Kt.TextHeading");
        return t;
    }

    /// <summary>
    /// Single-line label centred vertically, for the left of a picker or input in a WrapPanel row.
    /// </summary>
    private static TextBlock Lbl(string s)
    {
        var t = new TextBlock { Text = s, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0) };
        t.SetResourceReference(TextBlock.ForegroundProperty, "Kt.TextFg");
        return t;
    }

    /// <summary>
    /// Button factory shared by every toolbar. The Action runs on Click, and the "Btn3D" style is
    /// applied only when the application resources contain it.
    /// </summary>
    private static Button Btn(string text, string tip, string id, Action click)
    {
        var b = new Button
        {
            Content = text,
            MinWidth = 74,
            Height = 26,
            Margin = new Thickness(0, 0, 6, 4),
            Padding = new Thickness(10, 0, 10, 0),
            ToolTip = tip
        };
        if (System.Windows.Application.Current?.TryFindResource("Btn3D") is Style k) b.Style = k;
        AutomationProperties.SetAutomationId(b, id);
        b.Click += (_, _) => click();
        return b;
    }

    /// <summary>
    /// Small input box, 90 wide; callers widen or narrow it where needed, as the moving-average box
    /// does.
    /// </summary>
    private static TextBox Box(string id, string tip)
    {
        var t = new TextBox { Width = 90, Height = 24, Margin = new Thickness(6, 0, 10, 0),
                              VerticalContentAlignment = VerticalAlignment.Center, ToolTip = tip };
        AutomationProperties.SetAutomationId(t, id);
        return t;
    }

    /// <summary>
    /// Picker with an automation id and an accessible name, used for every group, measure and
    /// regression choice.
    /// </summary>
    private static ComboBox Combo(string id, string name, string tip)
    {
        var c = new ComboBox { MinWidth = 200, Margin = new Thickness(6, 0, 16, 0), VerticalAlignment = VerticalAlignment.Center, ToolTip = tip };
        AutomationProperties.SetAutomationId(c, id);
        AutomationProperties.SetName(c, name);
        return c;
    }

    /// <summary>Controls row on top of a chart, the note/Save/Copy row under it, and an optional side panel on the left.</summary>
    private FrameworkElement ChartPage(FrameworkElement controls, StatsChartView chart, TextBlock info, string chartId, FrameworkElement? side = null)
    {
        // Layout order matters in a DockPanel: controls on top, the button row at the bottom, an
        // optional side panel on the left, and the bordered chart added last so it fills the
        // middle.
        var page = new DockPanel();
        DockPanel.SetDock(controls, Dock.Top);
        page.Children.Add(controls);
        var below = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
        // Hands the chart to SaveChartIntoDratano, which writes a PNG and gives it to the main
        // window.
        var keepK = Btn("Save into Dratano", "Save the chart as a PNG picture entry in the current session (it goes through the clipboard, like Save CB)",
                        chartId + "Dratano", () => SaveChartIntoDratano(chart));
        DockPanel.SetDock(keepK, Dock.Right);
        // Right-docked buttons stack leftwards in the order added, so the row reads Copy chart,
        // Save PNG…, Save into Dratano from left to right.
        below.Children.Add(keepK);
        var save = Btn("Save PNG…", "Save the chart as a PNG picture", chartId + "Save", () => SavePng(chart));
        var copy = Btn("Copy chart", "Copy the chart as a picture (paste into Dratano, Word, e-mail …)", chartId + "Copy", () => CopyChart(chart));
        DockPanel.SetDock(save, Dock.Right);
        DockPanel.SetDock(copy, Dock.Right);
        below.Children.Add(save);
        below.Children.Add(copy);
        // The note is added after the right-docked buttons, so it takes the remaining width on
        // their left.
        info.VerticalAlignment = VerticalAlignment.Center;
        below.Children.Add(info);
        DockPanel.SetDock(below, Dock.Bottom);
        page.Children.Add(below);
        // Only the Regression page passes a side panel: its result table and prediction box.
        if (side != null)
        {
            DockPanel.SetDock(side, Dock.Left);
            page.Children.Add(side);
        }
        // The chart gets its automation id, not the border, so automation finds the chart view
        // itself.
        var border = new Border { BorderThickness = new Thickness(1), Child = chart };
        border.SetResourceReference(Border.BorderBrushProperty, "Kt.Border");
        AutomationProperties.SetAutomationId(chart, chartId);
        page.Children.Add(border);
        return page;
    }

    // ---------------------------------------------------------------- tabs

    private readonly Dictionary<string, System.Windows.Controls.Primitives.ToggleButton> _tabs = new();
    /// <summary>
    /// Tab pages keyed by tab text; ShowTab shows a blank page for a name with no entry.
    /// </summary>
    private readonly Dictionary<string, FrameworkElement> _pages = new();
    /// <summary>
    /// Name of the open tab. Refresh uses it to decide which page to redraw; the Unchecked handlers
    /// use it to refuse unpressing the open tab.
    /// </summary>
    private string _tab = "Summary";

    /// <summary>
    /// Opens a tab: records it, releases the other buttons, swaps in its page and redraws it with
    /// the current data.
    /// </summary>
    private void ShowTab(string name)
    {
        // Must be set before the loop: unchecking the old button fires its Unchecked handler,
        // which would re-check it if _tab still held the old name.
        _tab = name;
        foreach (var t in _tabs)
            if (t.Key != name && t.Value.IsChecked == true) t.Value.IsChecked = false;
        // Missing pages give an empty host instead of an exception.
        _page.Content = _pages.TryGetValue(name, out var page) ? page : null;
        // The "Numbers from" picker only applies to the tabs that use one number column; the others bring their own pickers.
        _numbersRow.Visibility = name == "Bar chart" || name == "Pie chart" || name == "Regression" || name == "Correlation" || name == "Report"
                                 ? Visibility.Collapsed : Visibility.Visible;
        // Pages are only redrawn while open, so opening one brings it up to date with the latest
        // analysis.
        Refresh();
    }

    // ---------------------------------------------------------------- loading data

    private void OnPaste()
    {
        // Starts null so the loop continues until a read succeeds. ContainsText false gives "",
        // which ends the loop and leads to the warning below.
        string? text = null;
        // Up to ten tries with a 50 ms pause after each failure (about half a second in all), for
        // when another program holds the clipboard.
        for (int attempt = 0; attempt < 10 && text == null; attempt++)
        {
            try { text = Clipboard.ContainsText() ? Clipboard.GetText() : ""; }
            catch { System.Threading.Thread.Sleep(50); }
        }

        // Also covers the case where all ten tries threw and text is still null.
        if (string.IsNullOrWhiteSpace(text))
        {
            Notify.Warning("The clipboard holds no text. Copy a table (for example cells in Excel, or a list of numbers) and press Paste again.", "Statistics");
            return;
        }
        // Writing the box starts the debounce timer like typing does; the old contents are
        // replaced, not appended to.
        _data.Text = text;
    }

    private void OnOpen()
    {
        // Filter lists the four data extensions first, with All files as a second choice; it
        // starts in the user's Documents folder.
        var dlg = new OpenFileDialog
        {
            Title = "Open data for Statistics",
            Filter = "Data files (*.csv;*.tsv;*.txt;*.m70)|*.csv;*.tsv;*.txt;*.m70|All files (*.*)|*.*",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
        };
        // A cancelled dialog returns false or null, and nothing changes.
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            var file = new FileInfo(dlg.FileName);
            // 20 MB is 20,971,520 bytes; anything larger is refused before any reading, keeping
            // the text box responsive.
            if (file.Length > 20 * 1024 * 1024)
            {
                Notify.Warning("This file is larger than 20 MB - too big to show in the data box. Open a smaller extract.", "Statistics");
                return;
            }
            string text;
            // .m70 files go through the Data Plotter parser and are flattened by FromPlotter.
            // Every other file is read as bytes, decoded to text by
            // UniversalDataParser.DecodeText, and its text element is used.
            if (file.Extension.Equals(".m70", StringComparison.OrdinalIgnoreCase))
                text = FromPlotter(FENVETIA.Core.DataPlotter.UniversalDataParser.ParseFile(dlg.FileName));
            else
                text = FENVETIA.Core.DataPlotter.UniversalDataParser.DecodeText(FENVETIA.Core.Security.MediaVault.ReadAllBytes(dlg.FileName)).text;
            // The parse happens later, when the debounce timer fires.
            _data.Text = text;
            Logger.Log($"[Stats] opened {dlg.FileName} ({file.Length} bytes)");
        }
        catch (Exception ex)
        {
            // Any failure in reading, parsing or decoding is logged and shown as an error, and the
            // box keeps its old text.
            Logger.Log("[Stats] open failed: " + ex.Message);
            Notify.Error("The file could not be read: " + ex.Message, "Statistics");
        }
    }

    /// <summary>Flatten a Data Plotter import into the tab-separated table this window reads (header: X label + signal names).</summary>
    public static string FromPlotter(FENVETIA.Core.DataPlotter.ParsedData d)
    {
        // Flattens a ParsedData into tab-separated rows: the header is "Time" for time series or
        // the X label otherwise, followed by each column label.
        var sb = new System.Text.StringBuilder();
        sb.Append(d.IsTimeSeries ? "Time" : d.XDisplayLabel);
        foreach (var c in d.Columns) sb.Append('\t').Append(c.DisplayLabel);
        sb.AppendLine();
        // Row count is the longest column; shorter columns and missing X values leave empty cells.
        // For example, columns of 5 and 3 values give 5 rows with the last two cells of the second
        // column blank.
        int rows = d.Columns.Count > 0 ? d.Columns.Max(c => c.Values.Count) : 0;
        for (int r = 0; r < rows; r++)
        {
            // For time series the X cell is the timestamp written as year-month-day and 24-hour
            // time. Otherwise the stored value passes through DecodeX and is written with the
            // round-trip "R" format and invariant culture, so it parses back exactly.
            sb.Append(r < d.Timestamps.Count
                ? (d.IsTimeSeries ? d.Timestamps[r].ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                                  : d.DecodeX(d.Timestamps[r]).ToString("R", CultureInfo.InvariantCulture))
                : "");
            // Null values and rows past a column's end become empty cells, which keeps every line
            // at the same number of tab separators.
            foreach (var c in d.Columns) sb.Append('\t').Append(r < c.Values.Count && c.Values[r].HasValue ? c.Values[r]!.Value.ToString("R", CultureInfo.InvariantCulture) : "");
            sb.AppendLine();
        }
        return sb.ToString();
    }

    // ---------------------------------------------------------------- analysis

    private void Analyse()
    {
        // Re-parses the whole box each time; column objects from the previous table are not
        // reused.
        _table = StatsTable.Parse(_data.Text);
        // Materialised once because it is used for the picker, the measure list, the regression
        // choices and the counts below.
        var numeric = _table.NumericColumns.ToList();

        // Previous choices are remembered by name, so after an edit the same columns stay picked
        // if they still exist.
        var keepCol = (_column.SelectedItem as StatsColumn)?.Name;
        var keepGroup = _barGroup.SelectedItem as string;
        var keepBarMs = _barMeasure.SelectedItem as string;
        var keepPieGroup = _pieGroup.SelectedItem as string;
        var keepPieMs = _pieMeasure.SelectedItem as string;

        // While true, the bar, pie and regression SelectionChanged handlers skip their redraws;
        // the finally clears it even if refilling throws.
        _syncCombos = true;
        try
        {
            _column.ItemsSource = numeric;
            _column.SelectedItem = numeric.FirstOrDefault(c => c.Name == keepCol) ?? numeric.FirstOrDefault();
            // Assigned directly as well, because SelectionChanged does not fire when the selection
            // stays the same, for example null before and after.
            _col = _column.SelectedItem as StatsColumn;

            var names = _table.Columns.Select(c => c.Name).ToList();
            var groupChoices = new List<string>(names);
            // The compare-every-column choice only makes sense with two or more number columns, so
            // it is offered only then.
            if (numeric.Count >= 2) groupChoices.Add(EachNumberColumn);
            // For number columns Units and Sales this gives: Number of rows, Sum of Units, Mean of
            // Units, Sum of Sales, Mean of Sales. BuildGroups later reads the column name back by
            // stripping the prefix.
            var measures = new List<string> { "Number of rows" };
            foreach (var c in numeric) { measures.Add("Sum of " + c.Name); measures.Add("Mean of " + c.Name); }

            // Default grouping is the first text column, falling back to the first column of any
            // kind, or null for an empty table.
            string? firstText = _table.Columns.FirstOrDefault(c => !c.IsNumeric)?.Name ?? names.FirstOrDefault();
            _barGroup.ItemsSource = groupChoices;
            // A kept choice that no longer exists in the list falls back to the default.
            _barGroup.SelectedItem = groupChoices.Contains(keepGroup ?? "") ? keepGroup : firstText;
            _barMeasure.ItemsSource = measures;
            _barMeasure.SelectedItem = measures.Contains(keepBarMs ?? "") ? keepBarMs : measures[0];
            // The pie picker offers plain column names only, without the compare-every-column
            // entry.
            _pieGroup.ItemsSource = names;
            _pieGroup.SelectedItem = names.Contains(keepPieGroup ?? "") ? keepPieGroup : firstText;
            _pieMeasure.ItemsSource = measures;
            _pieMeasure.SelectedItem = measures.Contains(keepPieMs ?? "") ? keepPieMs : measures[0];
            // Regression pickers are refilled inside the same guard, so they do not redraw
            // mid-refill either.
            UpdateS22Choices(numeric);
        }
        finally { _syncCombos = false; }

        // Parsed row count of zero covers an empty box and text with nothing usable.
        if (_table.Rows == 0)
            _info.Text = "No data yet - paste, type or open a table, or press Sample data.";
        else
        {
            // Non-numeric columns count as text columns: 6 columns with 3 numeric give "3 text
            // column(s)".
            int textCols = _table.Columns.Count - numeric.Count;
            // Row count gets a thousands separator; the delimiter and header flags come from the
            // parse.
            _info.Text = $"{_table.Rows:#,0} row(s), {_table.Columns.Count} column(s) ({_table.Delimiter}" +
                         (_table.HasHeader ? ", first row = names" : "") +
                         $"): {numeric.Count} number column(s)" +
                         (textCols > 0 ? $", {textCols} text column(s) - used as categories for the bar and pie charts." : ".");
        }

        // Redraws the open tab with the new table and pickers.
        Refresh();
    }

    private void Refresh()
    {
        // Summary of the chosen column, built from its numbers and its NotNumbers; null when no
        // number column is selected.
        _sum = _col == null ? null : StatsEngine.Describe(_col.Numbers, _col.NotNumbers);
        // Only the open tab is redrawn; the switch keys must match the tab texts in the
        // constructor.
        switch (_tab)
        {
            case "Summary": FillSummary(); break;
            case "Percentiles": FillPercentiles(); break;
            case "Histogram": DrawHistogram(); break;
            case "Bar chart": DrawBar(); break;
            case "Pie chart": DrawPie(); break;
            case "Box plot": DrawBox(); break;
            case "Regression": DrawRegression(); break;
            case "Correlation": FillCorrelation(); break;
            case "Trend": DrawTrend(); break;
            case "Report": UpdateReportInfo(); break;
        }
    }

    /// <summary>
    /// Empty-state message shared by the tabs; it tells a missing table apart from a table with no
    /// number columns.
    /// </summary>
    private string NoNumbers
    {
        get
        {
            if (_table.Rows == 0) return "No data yet - paste, type or open a table on the left, or press Sample data.";
            return "There is no column of numbers. Summary, Percentiles and Histogram need numbers; the Bar and Pie charts can count text values.";
        }
    }

    /// <summary>
    /// Rebuilds the three-column summary grid: a header row, then one row per
    /// StatsText.SummaryLines entry with its key as the value cell's automation id.
    /// </summary>
    private void FillSummary()
    {
        _summaryGrid.Children.Clear();
        _summaryGrid.RowDefinitions.Clear();
        _summaryGrid.ColumnDefinitions.Clear();
        // Clears rows, columns and children first so no earlier layout survives; the message alone
        // fills the grid.
        if (_sum == null || _col == null) { AddMessage(_summaryGrid, NoNumbers); return; }

        // Fixed widths for measure and value, with the meaning column taking the rest.
        _summaryGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(250) });
        _summaryGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(170) });
        _summaryGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        int r = 0;
        AddRow(_summaryGrid, r++, "Measure", "Value", "What it means", header: true);
        // Row indexes count up from 1 after the header; AddRow adds a RowDefinition per call, so
        // rows and definitions stay in step.
        foreach (var line in StatsText.SummaryLines(_sum, _col.Name))
            AddRow(_summaryGrid, r++, line.Measure, line.Value, line.Meaning, header: false, key: line.Key);
    }

    /// <summary>
    /// Fills the fixed percentile table and then refreshes the two lookups, since their answers
    /// depend on the same numbers.
    /// </summary>
    private void FillPercentiles()
    {
        _pctGrid.Children.Clear();
        _pctGrid.RowDefinitions.Clear();
        _pctGrid.ColumnDefinitions.Clear();
        // A summary with a count of zero has no values to rank, so the table shows the message
        // instead.
        if (_sum == null || _sum.Count == 0)
        {
            AddMessage(_pctGrid, NoNumbers);
            // Called here too so the lookup answers clear when the data disappears.
            UpdateLookups();
            return;
        }

        _pctGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(200) });
        _pctGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(170) });
        _pctGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        int r = 0;
        AddRow(_pctGrid, r++, "Percentile", "Value", "Meaning", header: true);
        // Percentiles 5, 10, 25, 50, 75, 90 and 95, taken from StandardPercentiles.
        foreach (var p in StandardPercentiles)
        {
            // Percent becomes a fraction for StatsEngine.Percentile: 90 becomes 0.9.
            double v = StatsEngine.Percentile(_sum.Sorted, p / 100.0);
            // Marks the quartiles and the median; the other percentiles get no tag.
            string tag = p == 25 ? " (lower quartile)" : (p == 50 ? " (median)" : (p == 75 ? " (upper quartile)" : ""));
            // For p = 90 the meaning reads "90 % of the values are below …, 10 % are above", and
            // the value cell's automation id is StatsVal_p90.
            AddRow(_pctGrid, r++, StatsText.Ordinal(p) + tag, StatsText.Num(v),
                   $"{p:0} % of the values are below {StatsText.Num(v)}, {100 - p:0} % are above.",
                   false, "p" + p.ToString(CultureInfo.InvariantCulture));
        }

        UpdateLookups();
    }

    /// <summary>
    /// Answers both free lookups from the current numbers; it runs on each keystroke in either box
    /// and after each percentile refill.
    /// </summary>
    private void UpdateLookups()
    {
        // Without numbers both answers are blanked rather than left stale.
        if (_sum == null || _sum.Count == 0) { _pctOut.Text = ""; _rankOut.Text = ""; return; }

        // Which value sits at a given percentile?
        var pctText = (_pctIn.Text ?? "").Trim().TrimEnd('%').Trim();
        // pctText has spaces and one trailing % removed, so " 99 % " becomes "99". It is parsed
        // with invariant culture and must lie in 0..100; 120 or text gets the prompt.
        if (pctText.Length == 0) _pctOut.Text = "";
        else if (double.TryParse(pctText, NumberStyles.Float, CultureInfo.InvariantCulture, out var pct) && pct >= 0 && pct <= 100)
            _pctOut.Text = $"The {StatsText.Ordinal(pct)} percentile is {StatsText.Num(StatsEngine.Percentile(_sum.Sorted, pct / 100.0))}.";
        else _pctOut.Text = "Type a number from 0 to 100.";

        // Which percentile has a given value?
        var rankText = (_rankIn.Text ?? "").Trim();
        // An empty value box clears its answer and ends here; the percentile answer above is
        // already set.
        if (rankText.Length == 0) { _rankOut.Text = ""; return; }
        // Uses the table's own number parser, so a value is read the same way as the data cells.
        if (StatsTable.TryNumber(rankText, out var value))
            _rankOut.Text = StatsText.RankSentence(_sum.Sorted, value);
        else
            _rankOut.Text = "Type a number.";
    }

    /// <summary>
    /// Puts a single dim message into a grid. Callers clear the grid first, so the message stands
    /// alone.
    /// </summary>
    private void AddMessage(Grid g, string text)
    {
        var t = Dim(text);
        t.FontSize = 14;
        t.Margin = new Thickness(4, 20, 4, 4);
        AutomationProperties.SetAutomationId(t, "StatsEmptyMessage");
        g.Children.Add(t);
    }

    /// <summary>
    /// Adds one row to a three-column grid: a border spanning all columns for the row line or
    /// header shading, then the three text cells.
    /// </summary>
    private static void AddRow(Grid g, int row, string a, string b, string c, bool header, string key = "")
    {
        // Auto height lets wrapped meanings grow the row.
        g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // The bottom line is added before the texts, so it is drawn beneath them.
        var line = new Border { BorderThickness = new Thickness(0, 0, 0, 1) };
        line.SetResourceReference(Border.BorderBrushProperty, "Kt.Grid.Lines");
        if (header) line.SetResourceReference(Border.BackgroundProperty, "Kt.Grid.Header");
        Grid.SetRow(line, row);
        Grid.SetColumnSpan(line, 3);
        g.Children.Add(line);

        var ta = header ? Txt(a) : Txt(a);
        ta.FontWeight = FontWeights.SemiBold;
        var tb = Txt(b);
        // Data values are bold in a fixed-width font so digits line up; header cells are
        // semi-bold.
        tb.FontWeight = header ? FontWeights.SemiBold : FontWeights.Bold;
        if (!header) tb.FontFamily = new FontFamily("Consolas");
        var tc = header ? Txt(c) : Dim(c);
        if (header) tc.FontWeight = FontWeights.SemiBold;
        // Value cells with a key get the automation id "StatsVal_" plus the key.
        if (key.Length > 0) AutomationProperties.SetAutomationId(tb, "StatsVal_" + key);

        int col = 0;
        foreach (var t in new[] { ta, tb, tc })
        {
            t.Margin = new Thickness(6, 5, 10, 5);
            Grid.SetRow(t, row);
            Grid.SetColumn(t, col++);
            g.Children.Add(t);
        }
    }

    // ---------------------------------------------------------------- histogram

    private bool _autoBins = true;
    /// <summary>
    /// True only while DrawHistogram sets the slider itself; the ValueChanged handler then leaves
    /// automatic mode alone.
    /// </summary>
    private bool _syncBins;

    /// <summary>
    /// Draws the histogram of the chosen column with bins chosen automatically or by the slider,
    /// plus the optional normal curve and a one-line note.
    /// </summary>
    private void DrawHistogram()
    {
        // Shows the shared message and blanks the note when there are no numbers.
        if (_sum == null || _sum.Count == 0 || _col == null)
        {
            _hist.ShowEmpty(NoNumbers);
            _histInfo.Text = "";
            return;
        }

        // The suggestion is computed every time but only used while automatic mode is on.
        int auto = StatsGrouping.SuggestedBins(_sum.Count);
        int bins = _autoBins ? auto : (int)_bins.Value;
        // The slider is moved to the count in use so it always shows what is drawn; the guard
        // keeps this move from switching auto off.
        _syncBins = true;
        try { _bins.Value = bins; }
        finally { _syncBins = false; }

        // NiceHistogram may return a different number of bins than asked for, so the label and
        // note below use hist.Count.
        var hist = StatsGrouping.NiceHistogram(_sum.Sorted, bins);
        _binsLabel.Text = _autoBins ? $"Bins: {hist.Count} (auto)" : $"Bins: {hist.Count}";
        // Mean and sample SD of the column feed the curve; it is drawn only when ticked and there
        // are at least two values.
        _hist.ShowHistogram(hist, "Histogram of " + _col.Name, _col.Name, _sum.Mean, _sum.SdSample,
                            _normal.IsChecked == true && _sum.Count >= 2);

        // Bin with the most values; ties go to the earliest, since OrderByDescending keeps the
        // original order for equal counts.
        var busiest = hist.OrderByDescending(b => b.Count).First();
        // Width is read from the first bin, and the note reports it as the width of every bin.
        double width = hist.Count > 0 ? hist[0].Hi - hist[0].Lo : 0;
        _histInfo.Text = $"{_sum.Count} values in {hist.Count} bins, each {StatsText.Num(width)} wide. " +
                         $"The busiest bin is {StatsText.Num(busiest.Lo)} to {StatsText.Num(busiest.Hi)} ({busiest.Count} values).";
    }

    // ---------------------------------------------------------------- bar + pie

    /// <summary>Group the rows by the chosen column and reduce each group with the chosen measure;
    /// the chart and its note are built from the same groups, so they cannot disagree.</summary>
    private (List<CategoryGroup> Groups, string Title, string Measure, string Note)? BuildGroups(string? group, string? measure, bool allowColumns)
    {
        // Empty table or no group chosen: the callers treat null as nothing to draw.
        if (_table.Rows == 0 || group == null) return null;

        // Compare-every-column mode: one bar per number column whose length is that column's mean.
        if (allowColumns && group == EachNumberColumn)
        {
            var groups = _table.NumericColumns
                .Select(c =>
                {
                    // Rows records all raw cells of the column; ValuesUsed records how many were
                    // numbers.
                    var s = StatsEngine.Describe(c.Numbers);
                    return new CategoryGroup { Label = c.Name, Value = s.Mean, Rows = c.Raw.Count, ValuesUsed = s.Count };
                })
                .Where(g => double.IsFinite(g.Value)).ToList();
            // Columns whose mean is not finite, such as one with no numbers, were dropped; the
            // title and measure label are fixed for this mode.
            return (groups, "Mean of each number column", "Mean", "");
        }

        // The group column is looked up by name and may be text or numbers; a name no longer in
        // the table gives null.
        var gc = _table.Columns.FirstOrDefault(c => c.Name == group);
        if (gc == null) return null;
        // A missing measure counts rows.
        measure ??= "Number of rows";

        // Starts as a plain row count; a measure text beginning with "Sum of " or "Mean of "
        // switches to that reduction on the named column.
        var m = GroupMeasure.Count;
        StatsColumn? valCol = null;
        string measureName = "Number of rows";
        if (measure.StartsWith("Sum of "))
        {
            // "Sum of " has 7 characters, so "Sum of Sales" gives the column name "Sales".
            m = GroupMeasure.Sum; valCol = _table.Columns.FirstOrDefault(c => c.Name == measure[7..]); measureName = measure;
        }
        else if (measure.StartsWith("Mean of "))
        {
            // "Mean of " has 8 characters, so "Mean of Units" gives "Units".
            m = GroupMeasure.Mean; valCol = _table.Columns.FirstOrDefault(c => c.Name == measure[8..]); measureName = measure;
        }

        // Raw group values and, for Sum or Mean, the value column's numbers row by row; a plain
        // count passes null numbers.
        var groups2 = StatsGrouping.Group(gc.Raw, valCol?.Numbers, m);
        // For example "Sum of Sales per Region", or "Number of rows per Region" for a count.
        string title = m == GroupMeasure.Count ? "Number of rows per " + gc.Name : measureName + " per " + gc.Name;

        string note = "";
        if (valCol != null)
        {
            // Rows with no number in the value column: 20 raw cells with 18 numbers give 2, and
            // the note says so.
            int empty = valCol.Raw.Count - valCol.NumberCount;
            // Starts with a space because callers append it directly after their own sentence.
            if (empty > 0) note = $" {empty} row(s) without a number in {valCol.Name} are not in the totals.";
        }
        return (groups2, title, measureName, note);
    }

    /// <summary>
    /// Draws the bar chart from BuildGroups with the compare-every-column choice allowed, and
    /// writes the bar count and largest group.
    /// </summary>
    private void DrawBar()
    {
        var built = BuildGroups(_barGroup.SelectedItem as string, _barMeasure.SelectedItem as string, allowColumns: true);
        // Null or zero groups: the message separates a missing table from a choice that yields
        // nothing.
        if (built == null || built.Value.Groups.Count == 0)
        {
            _bar.ShowEmpty(_table.Rows == 0 ? NoNumbers : "Nothing to draw for this choice.");
            _barInfo.Text = "";
            return;
        }

        // Chart and note use the same groups list, so they always agree.
        var (groups, title, _, note) = built.Value;
        _bar.ShowBars(groups, title, built.Value.Measure);
        // The note names the group with the highest value, whatever order the groups come in.
        var top = groups.OrderByDescending(g => g.Value).First();
        // With groups North 1200 and South 1500 the note reads "2 bar(s). Largest: South (…)"
        // followed by any missing-number note.
        _barInfo.Text = $"{groups.Count} bar(s). Largest: {top.Label} ({StatsText.Num(top.Value)}).{note}";
    }

    /// <summary>
    /// Draws the pie from the same grouping as the bar chart, without the compare-every-column
    /// mode, after StatsGrouping.Pie merges small groups.
    /// </summary>
    private void DrawPie()
    {
        // allowColumns false means the sentinel text would be looked up as an ordinary column
        // name.
        var built = BuildGroups(_pieGroup.SelectedItem as string, _pieMeasure.SelectedItem as string, allowColumns: false);
        if (built == null || built.Value.Groups.Count == 0)
        {
            _pie.ShowEmpty(_table.Rows == 0 ? NoNumbers : "Nothing to draw for this choice.");
            _pieInfo.Text = "";
            return;
        }

        var (groups, title, _, note) = built.Value;
        // At most 8 slices, with a 3 % share as the small-group limit; the note below quotes the
        // same two numbers.
        var pie = StatsGrouping.Pie(groups, maxSlices: 8, otherShare: 0.03);
        // Zero slices are explained to the user as every group total being zero or negative.
        if (pie.Slices.Count == 0)
        {
            _pie.ShowEmpty("A pie chart shows parts of a whole, so it needs totals above zero - every group here is zero or negative. Use the Bar chart instead.");
            _pieInfo.Text = "";
            return;
        }

        _pie.ShowPie(pie, title, built.Value.Measure);
        // The first slice is the one the note reports as largest.
        var top = pie.Slices[0];
        // Mentions the merged "Other" slice only when one exists, with how many groups it holds.
        string other = pie.Slices.FirstOrDefault(s => s.IsOther) is { } o ? $" \"Other\" holds {o.OtherMembers} small groups (each under {StatsText.Percent(0.03)}, or beyond the {8}th slice)." : "";
        // Share is value over total: 120 of a total of 400 is reported as 30 %.
        _pieInfo.Text = $"{pie.Slices.Count} slice(s). Largest: {top.Label}, {StatsText.Percent(top.Value / pie.Total)} of the total {StatsText.Num(pie.Total)}." + other + note;
    }

    // ---------------------------------------------------------------- copy + save

    private void CopyChart(StatsChartView chart)
    {
        // A chart showing an empty-state message has Kind None and is not copied.
        if (chart.Kind == ChartKind.None) { Notify.Warning("There is no chart to copy yet.", "Statistics"); return; }
        try
        {
            // Rendered at a 1.5 scale factor before any clipboard attempt; errors while rendering
            // fall to the outer catch.
            var bmp = chart.ToBitmap(1.5);
            // Ten tries, 60 ms apart, for a clipboard held by another program; success returns
            // straight away.
            for (int attempt = 0; attempt < 10; attempt++)
            {
                try { Clipboard.SetImage(bmp); Notify.Success("The chart was copied as a picture.", "Statistics"); return; }
                catch { System.Threading.Thread.Sleep(60); }
            }
            // Reached only when all ten tries threw.
            Notify.Warning("The clipboard is busy (another program is using it). Please try Copy chart again.", "Statistics");
        }
        catch (Exception ex)
        {
            Logger.Log("[Stats] copy chart failed: " + ex.Message);
            Notify.Error("The chart could not be copied: " + ex.Message, "Statistics");
        }
    }

    /// <summary>
    /// Renders the chart to a PNG file the user picks, named after the chart title.
    /// </summary>
    private void SavePng(StatsChartView chart)
    {
        if (chart.Kind == ChartKind.None) { Notify.Warning("There is no chart to save yet.", "Statistics"); return; }
        // Characters not allowed in file names become '_'. An empty title falls back to "Dratano
        // chart".
        string safe = string.Concat(chart.Title.Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch)).Trim();
        // "Units: a/b" becomes "Units_ a_b.png"; a title empty after trimming becomes "Dratano
        // chart.png".
        var dlg = new SaveFileDialog
        {
            Title = "Save chart as PNG",
            Filter = "PNG picture (*.png)|*.png",
            FileName = (safe.Length > 0 ? safe : "Dratano chart") + ".png",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
        };
        // Cancel leaves without rendering anything.
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            var bmp = chart.ToBitmap(1.5);
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(bmp));
            // File.Create overwrites an existing file; the dialog has already asked about that.
            using (var fs = File.Create(dlg.FileName)) enc.Save(fs);
            Notify.Success("Chart saved: " + Path.GetFileName(dlg.FileName), "Statistics");
            Logger.Log("[Stats] chart saved " + dlg.FileName);
        }
        catch (Exception ex)
        {
            Logger.Log("[Stats] save png failed: " + ex.Message);
            Notify.Error("The chart could not be saved: " + ex.Message, "Statistics");
        }
    }

    /// <summary>
    /// Copies the summary, plus the percentiles when there are numbers, as tab-separated lines so
    /// pasting into a spreadsheet splits them into columns.
    /// </summary>
    private void CopyResults()
    {
        // No chosen number column means there is no summary to copy.
        if (_sum == null || _col == null)
        {
            Notify.Warning("There are no results to copy yet.", "Statistics");
            return;
        }
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"Statistics of {_col.Name}");
        // Header row for the summary block; each line below keeps the same three tab-separated
        // fields.
        sb.AppendLine("Measure\tValue\tWhat it means");
        foreach (var row in StatsText.SummaryLines(_sum, _col.Name))
            sb.AppendLine($"{row.Measure}\t{row.Value}\t{row.Meaning}");
        // The percentile block only makes sense with at least one number.
        if (_sum.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("Percentile\tValue");
            foreach (double p in StandardPercentiles)
                sb.AppendLine($"{StatsText.Ordinal(p)}\t{StatsText.Num(StatsEngine.Percentile(_sum.Sorted, p / 100.0))}");
        }
        // Goes through the shared clipboard helper with its ten retries.
        SetClipboardText(sb.ToString(), "Results copied - paste them into Dratano, Word or Excel.");
    }

    /// <summary>Show a table in the open Statistics window (or a new one) and bring it to the front.</summary>
    public static StatisticsWindow ShowWith(string text, string origin)
    {
        // Reuses an open Statistics window if there is one, so repeated sends replace the table
        // rather than stacking windows.
        var w = System.Windows.Application.Current.Windows.OfType<StatisticsWindow>().FirstOrDefault();
        // A new window is owned by the main window only when that window is loaded and is not the
        // new window itself.
        if (w == null)
        {
            w = new StatisticsWindow();
            if (System.Windows.Application.Current.MainWindow is { IsLoaded: true } main && !ReferenceEquals(main, w)) w.Owner = main;
            w.Show();
        }
        // A minimised window is restored before activation so the user sees the new table.
        if (w.WindowState == WindowState.Minimized) w.WindowState = WindowState.Normal;
        // Setting the text starts the debounce timer; the analysis happens 350 ms later, not
        // before this method returns.
        w._data.Text = text;
        w.Activate();
        // The origin text is shown in quotes in the notice and written to the log with the text
        // length.
        Notify.Info("\"" + origin + "\" is open in Statistics.", "Statistics");
        Logger.Log($"[Stats] table received from {origin} ({text.Length} chars)");
        return w;
    }

    // ---------------------------------------------------------------- shared tables, Box plot, Regression, Correlation, Trend, Report

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Lists SavedDataset entries from PlotterDataStore; choosing one loads its text into the data
    /// box.
    /// </summary>
    private ComboBox _sharedCombo = new();

    /// <summary>
    /// Builds the shared-tables block: label, combo and the Keep and Open in Data Plotter buttons.
    /// </summary>
    private FrameworkElement BuildSharedRow()
    {
        var stack = new StackPanel { Margin = new Thickness(0, 2, 0, 8) };
        var label = Dim("Shared with the Data Plotter:");
        label.Margin = new Thickness(0, 0, 0, 3);
        stack.Children.Add(label);
        // Replaces the field's initial combo, so the instance in the layout is the one
        // RefreshShared fills.
        _sharedCombo = new ComboBox
        {
            Height = 26,
            ToolTip = "Tables kept by the Data Plotter or by Keep - choose one to analyse it here",
            VerticalContentAlignment = VerticalAlignment.Center
        };
        AutomationProperties.SetAutomationId(_sharedCombo, "StatsShared");
        AutomationProperties.SetName(_sharedCombo, "Shared tables");
        // Selecting a saved table reads its stored text into the data box, which then parses
        // through the debounce timer.
        _sharedCombo.SelectionChanged += (_, _) =>
        {
            // Skips the item changes made by RefreshShared and anything that is not a
            // SavedDataset.
            if (_syncShared || _sharedCombo.SelectedItem is not SavedDataset ds) return;
            var text = PlotterDataStore.Read(ds);
            // An empty read is reported as unreadable and the box keeps its current text.
            if (text.Length == 0) { Notify.Warning("That shared table could not be read.", "Statistics"); return; }
            _data.Text = text;
        };
        // The list is reloaded each time the drop-down opens, so tables kept meanwhile by the Data
        // Plotter appear.
        _sharedCombo.DropDownOpened += (_, _) => RefreshShared();
        stack.Children.Add(_sharedCombo);

        var row = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
        // KeepTable with tell true reports the result; the same method serves Open in Data Plotter
        // silently.
        row.Children.Add(Btn("Keep", "Add this table to the shared tables (the Data Plotter's saved list), so it can be found again in either tool",
                             "StatsKeepTable", () => KeepTable(tell: true)));
        row.Children.Add(Btn("Open in Data Plotter", "Plot this table in the Data Plotter (it is kept in the shared tables)",
                             "StatsOpenPlotter", OpenInPlotter));
        stack.Children.Add(row);
        // Fills the list once at start-up, with nothing selected.
        RefreshShared();
        return stack;
    }

    /// <summary>
    /// True while RefreshShared replaces the combo's items or selection, so the selection handler
    /// does not load a table.
    /// </summary>
    private bool _syncShared;

    /// <summary>
    /// Reloads the saved list and selects the given entry, matched by File because Load returns new
    /// objects; null leaves nothing selected.
    /// </summary>
    private void RefreshShared(SavedDataset? select = null)
    {
        _syncShared = true;
        try
        {
            var list = PlotterDataStore.Load();
            _sharedCombo.ItemsSource = list;
            // Matching by File rather than by reference finds the same saved table in the reloaded
            // list.
            _sharedCombo.SelectedItem = select == null ? null : list.FirstOrDefault(i => i.File == select.File);
        }
        catch (Exception ex) { Logger.Log("[Stats] shared list: " + ex.Message); }
        finally { _syncShared = false; }
    }

    /// <summary>
    /// Saves the current box text as a shared table unless an identical one already exists; returns
    /// the entry either way, or null when there is no table.
    /// </summary>
    private SavedDataset? KeepTable(bool tell)
    {
        // A table with zero parsed rows is not saved.
        if (_table.Rows == 0)
        {
            Notify.Warning("There is no table to keep yet.", "Statistics");
            return null;
        }
        var text = _data.Text;
        // Reads every saved entry and compares its text exactly with the box, so only a
        // character-for-character copy counts as already kept.
        var existing = PlotterDataStore.Load().FirstOrDefault(d => PlotterDataStore.Read(d) == text);
        if (existing != null)
        {
            // The existing entry is selected so the combo shows where the table is.
            if (tell) Notify.Info("This table is already kept as \"" + existing.Name + "\".", "Statistics");
            RefreshShared(existing);
            return existing;
        }
        // The name holds up to the first three column names, for example "Statistics - Month,
        // Region, Product", then the current time.
        var cols = string.Join(", ", _table.Columns.Take(3).Select(c => c.Name));
        var d = PlotterDataStore.Save($"Statistics - {cols} ({DateTime.Now:yyyy-MM-dd HH:mm})", text);
        // The list is reloaded with the new entry selected; _syncShared keeps that selection from
        // reloading the text.
        RefreshShared(d);
        if (tell) Notify.Success("Kept as \"" + d.Name + "\" - the Data Plotter lists it under Saved.", "Statistics");
        Logger.Log("[Stats] table kept as '" + d.Name + "'");
        return d;
    }

    /// <summary>Keep the table in the shared list and open it in the Data Plotter.</summary>
    private void OpenInPlotter()
    {
        // The table is kept first, because the Data Plotter loads it from the saved entry; with no
        // table nothing opens.
        var d = KeepTable(tell: false);
        if (d == null) return;
        try
        {
            // Reuses an open Data Plotter window or creates one owned by the loaded main window.
            var w = System.Windows.Application.Current.Windows.OfType<FENVETIA.UI.DataPlotter.UniversalDataPlotterWindow>().FirstOrDefault();
            if (w == null)
            {
                w = new FENVETIA.UI.DataPlotter.UniversalDataPlotterWindow();
                if (System.Windows.Application.Current.MainWindow is { IsLoaded: true } main) w.Owner = main;
                w.Show();
            }
            if (w.WindowState == WindowState.Minimized) w.WindowState = WindowState.Normal;
            // Loads the saved entry in the plotter, then brings it forward.
            w.LoadShared(d);
            w.Activate();
            Logger.Log("[Stats] opened '" + d.Name + "' in the Data Plotter");
        }
        catch (Exception ex)
        {
            Logger.Log("[Stats] open in plotter failed: " + ex.Message);
            Notify.Error("The Data Plotter could not open this table: " + ex.Message, "Statistics");
        }
    }

    // ---- new pages ----

    private StatsChartView _boxChart = new();
    private CheckBox _boxAll = new();
    private TextBlock _boxInfo = new();
    private StatsChartView _regChart = new();
    private ComboBox _regX = new();
    private ComboBox _regY = new();
    private ComboBox _regKind = new();
    private Grid _regGrid = new();
    private TextBox _regPredictIn = new();
    private TextBlock _regPredictOut = new();
    private TextBlock _regInfo = new();
    /// <summary>
    /// Result of the last successful regression, or null; UpdatePrediction and the report read it.
    /// </summary>
    private RegressionResult? _reg;
    private Grid _corrGrid = new();
    private TextBlock _corrInfo = new();
    private StatsChartView _trendChart = new();
    private TextBox _maWindow = new();
    private TextBlock _trendInfo = new();
    private TextBox _repTitle = new();
    private TextBlock _repInfo = new();

    /// <summary>
    /// The three regression chart choices; DrawRegression compares the selected item against these
    /// exact strings.
    /// </summary>
    private const string KindLine = "Points and fitted line";
    private const string KindPred = "Predicted against actual";
    private const string KindResid = "Residuals (errors)";

    /// <summary>
    /// Builds the Box plot, Regression, Correlation, Trend and Report pages and registers them in
    /// _pages under their tab names.
    /// </summary>
    private void BuildS22Pages()
    {
        // ---- Box plot ----
        var boxBar = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
        // Off by default: the box plot shows the chosen column only; ticked, it shows one box per
        // number column.
        _boxAll = new CheckBox
        {
            Content = "Compare every number column",
            VerticalAlignment = VerticalAlignment.Center,
            ToolTip = "One box per number column, on the same scale"
        };
        AutomationProperties.SetAutomationId(_boxAll, "StatsBoxAll");
        // Ticking or unticking redraws the box plot straight away.
        _boxAll.Checked += (_, _) => DrawBox();
        _boxAll.Unchecked += (_, _) => DrawBox();
        boxBar.Children.Add(_boxAll);
        _boxInfo = Dim("");
        AutomationProperties.SetAutomationId(_boxInfo, "StatsBoxInfo");
        _pages["Box plot"] = ChartPage(boxBar, _boxChart, _boxInfo, "StatsChartBox");

        // ---- Regression ----
        var regBar = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
        // X and Y list only number columns; UpdateS22Choices fills them during Analyse.
        _regX = Combo("StatsRegX", "X (explains)", "The column that explains (horizontal axis)");
        _regY = Combo("StatsRegY", "Y (to predict)", "The column to predict (vertical axis)");
        _regKind = Combo("StatsRegChart", "Chart", "What the chart shows");
        // The chart-kind list is fixed and starts at the first entry, the points with the fitted
        // line.
        _regKind.ItemsSource = new[] { KindLine, KindPred, KindResid };
        _regKind.SelectedIndex = 0;
        regBar.Children.Add(Lbl("X (explains)")); regBar.Children.Add(_regX);
        regBar.Children.Add(Lbl("Y (to predict)")); regBar.Children.Add(_regY);
        regBar.Children.Add(Lbl("Chart")); regBar.Children.Add(_regKind);
        // User changes to X, Y or chart kind refit and redraw; refills inside Analyse are skipped
        // through _syncCombos.
        _regX.SelectionChanged += (_, _) => { if (!_syncCombos) DrawRegression(); };
        _regY.SelectionChanged += (_, _) => { if (!_syncCombos) DrawRegression(); };
        _regKind.SelectionChanged += (_, _) => { if (!_syncCombos) DrawRegression(); };

        // Side panel on the left of the regression chart: the result grid above and the prediction
        // row docked below.
        var side = new DockPanel { Width = 430, Margin = new Thickness(0, 0, 10, 0) };
        var pred = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        var predRow = new WrapPanel();
        predRow.Children.Add(Lbl("Predict Y for X ="));
        _regPredictIn = Box("StatsRegPredictX", "Type a value of X to see the predicted Y and its 95 % range");
        // Predictions recompute on each keystroke from the last fit and do not refit.
        _regPredictIn.TextChanged += (_, _) => UpdatePrediction();
        predRow.Children.Add(_regPredictIn);
        pred.Children.Add(predRow);
        _regPredictOut = Txt("");
        _regPredictOut.Margin = new Thickness(0, 4, 0, 0);
        AutomationProperties.SetAutomationId(_regPredictOut, "StatsRegPredictResult");
        pred.Children.Add(_regPredictOut);
        DockPanel.SetDock(pred, Dock.Bottom);
        side.Children.Add(pred);
        // Result grid scrolls inside the fixed-width side panel.
        side.Children.Add(new ScrollViewer { Content = _regGrid, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

        _regInfo = Dim("");
        AutomationProperties.SetAutomationId(_regInfo, "StatsRegInfo");
        _pages["Regression"] = ChartPage(regBar, _regChart, _regInfo, "StatsChartReg", side);

        // ---- Correlation ----
        var corrPage = new DockPanel();
        // Header strip: Copy table docked right, the explanation filling the rest.
        var corrBar = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        var copyCorr = Btn("Copy table", "Copy the correlation table (paste into Dratano, Word or Excel)",
                           "StatsCopyCorr", CopyCorrelation);
        DockPanel.SetDock(copyCorr, Dock.Right);
        corrBar.Children.Add(copyCorr);
        corrBar.Children.Add(Dim("r for every pair of number columns: +1 = rise together perfectly, -1 = one rises as the other falls, " +
                                 "0 = no straight-line link. Shading shows the strength (blue = positive, red = negative). " +
                                 "A strong correlation does not prove that one causes the other."));
        DockPanel.SetDock(corrBar, Dock.Top);
        corrPage.Children.Add(corrBar);
        _corrInfo = Txt("");
        _corrInfo.Margin = new Thickness(0, 14, 0, 0);
        AutomationProperties.SetAutomationId(_corrInfo, "StatsCorrInfo");
        var corrBody = new StackPanel();
        // Left-aligned so the matrix keeps its natural width instead of stretching across the
        // page.
        _corrGrid.HorizontalAlignment = HorizontalAlignment.Left;
        corrBody.Children.Add(_corrGrid);
        corrBody.Children.Add(_corrInfo);
        // The whole matrix and its sentences scroll both ways, for tables with many columns.
        corrPage.Children.Add(new ScrollViewer { Content = corrBody, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                                                  HorizontalScrollBarVisibility = ScrollBarVisibility.Auto });
        _pages["Correlation"] = corrPage;

        // ---- Trend ----
        var trendBar = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
        trendBar.Children.Add(Lbl("Moving average over"));
        // Empty means automatic; MaWindowFor reads the text each time the trend is drawn.
        _maWindow = Box("StatsMaWindow", "How many values each average covers (empty = Dratano chooses)");
        _maWindow.Width = 60;
        // Every keystroke redraws the trend with the new window.
        _maWindow.TextChanged += (_, _) => DrawTrend();
        trendBar.Children.Add(_maWindow);
        trendBar.Children.Add(Dim("values (leave empty for automatic)"));
        _trendInfo = Dim("");
        AutomationProperties.SetAutomationId(_trendInfo, "StatsTrendInfo");
        _pages["Trend"] = ChartPage(trendBar, _trendChart, _trendInfo, "StatsChartTrend");

        // ---- Report ----
        var report = new StackPanel();
        // Report page: title box, part checkboxes, three output buttons and a line listing what
        // the report will hold.
        report.Children.Add(Dim("All the results you tick, as one tidy page with the charts (drawn in light colours so it prints well). " +
                                "Save it into Dratano as an HTML page in the current session, save it as a file, or copy it."));
        var byT = new WrapPanel { Margin = new Thickness(0, 12, 0, 8) };
        byT.Children.Add(Lbl("Report title"));
        // Left blank here; UpdateReportInfo fills it with a default when it is empty.
        _repTitle = new TextBox { Width = 420, Height = 26, Margin = new Thickness(6, 0, 0, 0), VerticalContentAlignment = VerticalAlignment.Center };
        AutomationProperties.SetAutomationId(_repTitle, "StatsRepTitle");
        byT.Children.Add(_repTitle);
        report.Children.Add(byT);
        var parts = new WrapPanel { Margin = new Thickness(0, 0, 0, 10) };
        // Key is what BuildReportFragment's On() looks up; Text is the checkbox label that
        // UpdateReportInfo lists.
        foreach (var (key, text) in new (string Key, string Text)[]
        {
            ("Summary", "Summary"), ("Percentiles", "Percentiles"), ("Histogram", "Histogram"), ("Box", "Box plot"),
            ("Bar", "Bar chart"), ("Pie", "Pie chart"), ("Regression", "Regression"), ("Correlation", "Correlation table"), ("Trend", "Trend")
        })
        {
            // Summary, Percentiles, Histogram and Box start ticked; the other five start unticked.
            var cb = new CheckBox
            {
                Content = text,
                IsChecked = key is "Summary" or "Percentiles" or "Histogram" or "Box",
                Margin = new Thickness(0, 4, 18, 4)
            };
            AutomationProperties.SetAutomationId(cb, "StatsRep" + key);
            cb.Checked += (_, _) => UpdateReportInfo();
            cb.Unchecked += (_, _) => UpdateReportInfo();
            // Keyed by part key so report building can ask for any part directly.
            _repParts[key] = cb;
            parts.Children.Add(cb);
        }
        report.Children.Add(parts);
        var buttons = new WrapPanel();
        // Report outputs: hand the HTML to the main window, write an .html file, or put HTML and
        // plain text on the clipboard.
        buttons.Children.Add(Btn("Save into Dratano", "Save the report as an HTML page in the current session (it goes through the clipboard, like Save CB)",
                                 "StatsRepSaveDratano", SaveReportIntoDratano));
        buttons.Children.Add(Btn("Save HTML file…", "Save the report as a web page you can open, print or e-mail",
                                 "StatsRepSaveFile", SaveReportFile));
        buttons.Children.Add(Btn("Copy report", "Copy the report (paste into Word, an e-mail or Dratano)",
                                 "StatsRepCopy", CopyReport));
        report.Children.Add(buttons);
        _repInfo = Dim("");
        _repInfo.Margin = new Thickness(0, 10, 0, 0);
        AutomationProperties.SetAutomationId(_repInfo, "StatsRepInfo");
        report.Children.Add(_repInfo);
        _pages["Report"] = new ScrollViewer { Content = report, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    // ---- combo/tab refresh ----

    private void UpdateS22Choices(List<StatsColumn> numeric)
    {
        // Refills the regression X and Y pickers with the number-column names, keeping earlier
        // choices where they still fit.
        var names = numeric.Select(c => c.Name).ToList();
        var keepX = _regX.SelectedItem as string;
        var keepY = _regY.SelectedItem as string;
        _regX.ItemsSource = names;
        _regY.ItemsSource = names;
        // X keeps its old name if present, otherwise the first number column.
        _regX.SelectedItem = names.Contains(keepX ?? "") ? keepX : names.FirstOrDefault();
        // Y keeps its old name if present and different from X, otherwise the last name other than
        // X. For Units, Price, Sales with nothing kept, X = Units and Y = Sales; with only Units
        // both become Units and DrawRegression reports the problem.
        _regY.SelectedItem = names.Contains(keepY ?? "") && keepY != (string?)_regX.SelectedItem
                             ? keepY
                             : (names.LastOrDefault(n => n != (string?)_regX.SelectedItem) ?? names.FirstOrDefault());
    }

    // ---- Box plot ----

    private void DrawBox()
    {
        // Either every number column or just the chosen one; with no chosen column the list is
        // empty.
        var cols = _boxAll.IsChecked == true ? _table.NumericColumns.ToList()
                                             : (_col == null ? new List<StatsColumn>() : new List<StatsColumn> { _col });
        // StatsEngine.Box may give null for a column, and those columns are left out.
        var boxes = cols.Select(c => StatsEngine.Box(c.Numbers, c.Name)).Where(b => b != null).Cast<BoxStats>().ToList();
        // Nothing to draw when every column gave null or there were none.
        if (boxes.Count == 0)
        {
            _boxChart.ShowEmpty(NoNumbers);
            _boxInfo.Text = "";
            return;
        }
        // The title and axis label depend on whether one box or several are shown.
        _boxChart.ShowBoxes(boxes, boxes.Count == 1 ? "Box plot of " + boxes[0].Label : "Box plots of every number column",
                            boxes.Count == 1 ? boxes[0].Label : "Value");
        var b0 = boxes[0];
        // The detailed note needs a single box and a chosen column; with compare ticked and only
        // one number column it still shows the single-column note.
        if (boxes.Count == 1 && _col != null)
        {
            // Lists up to six box-plot outliers and adds "…" when there are more.
            var outText = b0.Outliers.Count == 0 ? "no outliers"
                : $"{b0.Outliers.Count} outlier(s): {string.Join(", ", b0.Outliers.Take(6).Select(StatsText.Num))}{(b0.Outliers.Count > 6 ? " …" : "")}";
            // Row is zero-based and shown plus one. At most 5 values are listed, and at most 6
            // box-plot outliers above.
            var zs = StatsEngine.ZOutliers(_col.Numbers, 3);
            // Values more than 3 standard deviations from the mean, each shown with its 1-based
            // row and z to one decimal; an outlier at index 4 with z 3.4 reads "row 5: … (z =
            // 3.4)".
            string zText = zs.Count == 0
                ? "No value is more than 3 standard deviations from the mean."
                : "More than 3 standard deviations from the mean: " + string.Join("; ", zs.Take(5).Select(o => $"row {o.Row + 1}: {StatsText.Num(o.Value)} (z = {o.Z.ToString("0.0", Inv)})")) + (zs.Count > 5 ? " …" : "") + ".";
            // Median, quartiles, whiskers and both outlier lists in one note.
            _boxInfo.Text = $"Median {StatsText.Num(b0.Median)}; the middle half lies between {StatsText.Num(b0.Q1)} and {StatsText.Num(b0.Q3)}; " +
                            $"whiskers {StatsText.Num(b0.WhiskerLow)} to {StatsText.Num(b0.WhiskerHigh)}; {outText}. {zText}";
        }
        else
            _boxInfo.Text = $"{boxes.Count} columns side by side. Widest middle half: {boxes.OrderByDescending(x => x.Q3 - x.Q1).First().Label}.";
    }

    // ---- Regression ----

    private StatsColumn? ColumnNamed(object? name) =>
        name is string s ? _table.Columns.FirstOrDefault(c => c.Name == s) : null;

    /// <summary>
    /// Fits a straight line of Y on X, fills the result grid, and draws one of three charts, or
    /// shows the first problem found in both the chart and the grid.
    /// </summary>
    private void DrawRegression()
    {
        _regGrid.Children.Clear();
        _regGrid.RowDefinitions.Clear();
        _regGrid.ColumnDefinitions.Clear();
        // Cleared first so predictions and the report see no fit when this run fails.
        _reg = null;
        var x = ColumnNamed(_regX.SelectedItem);
        var y = ColumnNamed(_regY.SelectedItem);
        // Checks in order: fewer than two number columns, a missing pick, then the same column for
        // both. ColumnNamed returns the first column with a name, so equal names give the same
        // object.
        string? problem = _table.NumericColumns.Count() < 2 ? "Regression needs two number columns (for example Units and Sales)."
                       : x == null || y == null ? "Choose X and Y."
                       : ReferenceEquals(x, y) ? "Choose two DIFFERENT columns for X and Y." : null;
        // The fit is only attempted when the choices are valid.
        var reg = problem == null ? StatsEngine.LinearRegression(x!.Numbers, y!.Numbers) : null;
        // A null fit is explained as fewer than two complete pairs or an X that never changes.
        if (problem == null && reg == null)
            problem = "There are fewer than 2 rows with both numbers, or X never changes - no line can be drawn.";
        // Every failure path clears the chart and note, puts the message in the grid and blanks
        // the prediction.
        if (problem != null || reg == null || x == null || y == null)
        {
            _regChart.ShowEmpty(problem ?? "");
            _regInfo.Text = "";
            AddMessage(_regGrid, problem ?? "");
            UpdatePrediction();
            return;
        }
        // Stored only after success, for UpdatePrediction and the report.
        _reg = reg;

        // Narrower columns than the summary grid, to fit the 430-wide side panel.
        _regGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
        _regGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
        _regGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        int r = 0;
        AddRow(_regGrid, r++, "Result", "Value", "What it means", header: true);
        // Each line from StatsText.RegressionLines becomes a row; value cells get automation ids
        // "StatsVal_reg_" plus the key.
        foreach (var line in StatsText.RegressionLines(reg, x.Name, y.Name))
        {
            // For the equation line, the normal row carries the label and meaning with an empty
            // value, and the equation text follows in an extra row spanning all three columns.
            if (line.Key == "eq")
            {
                // The equation gets its own row across all three columns, so it can be long.
                AddRow(_regGrid, r++, line.Measure, "", line.Meaning, false);
                var cell = Txt(line.Value);
                cell.FontWeight = FontWeights.Bold;
                cell.FontFamily = new FontFamily("Consolas");
                cell.Margin = new Thickness(6, 0, 6, 6);
                AutomationProperties.SetAutomationId(cell, "StatsVal_reg_eq");
                _regGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                Grid.SetRow(cell, r++);
                Grid.SetColumnSpan(cell, 3);
                _regGrid.Children.Add(cell);
            }
            else AddRow(_regGrid, r++, line.Measure, line.Value, line.Meaning, false, key: "reg_" + line.Key);
        }

        // Pairs for the charts (rows where both columns have a number).
        var pairs = new List<(double X, double Y)>();
        // Rows are matched by index, and only rows where both X and Y hold a number are plotted; a
        // row with X but no Y is left out.
        for (int i = 0; i < Math.Min(x.Numbers.Count, y.Numbers.Count); i++)
            if (x.Numbers[i] is { } xv && y.Numbers[i] is { } yv) pairs.Add((xv, yv));

        // No selection falls back to the points-and-line chart.
        var kind = _regKind.SelectedItem as string ?? KindLine;
        if (kind == KindPred)
        {
            // Actual Y on the horizontal axis against predicted Y, with a diagonal drawn where the
            // two are equal.
            _regChart.ShowScatter(pairs.Select(p => (X: p.Y, Y: reg.Predict(p.X))).ToList(),
                                  "Predicted against actual " + y.Name, "Actual " + y.Name, "Predicted " + y.Name,
                                  diagonal: true);
            _regInfo.Text = "Points on the dashed line were predicted exactly; the further a point is from it, the bigger that row's error.";
        }
        else if (kind == KindResid)
        {
            // Residual is actual minus predicted: actual 300 with prediction 280 plots at +20
            // against that row's X, with a zero line for reference.
            _regChart.ShowScatter(pairs.Select(p => (X: p.X, Y: p.Y - reg.Predict(p.X))).ToList(),
                                  "Residuals: actual minus predicted " + y.Name, x.Name, "Actual - predicted",
                                  zeroLine: true);
            _regInfo.Text = "Errors scattered evenly around 0 mean a straight line suits the data; a curve or a funnel shape means it does not.";
        }
        else
        {
            // Default chart: the raw pairs with the fitted line drawn from reg.
            _regChart.ShowScatter(pairs, y.Name + " against " + x.Name, x.Name, y.Name, fit: reg);
            // Note with the pair count, R² as a percentage and StatsText's strength wording for r.
            _regInfo.Text = $"{reg.N} pairs. The line explains {StatsText.Percent(reg.RSquared)} of the ups and downs of {y.Name}; {StatsText.Strength(reg.R)}.";
        }
        // The prediction answer is refreshed against the new fit.
        UpdatePrediction();
    }

    /// <summary>
    /// Predicts Y for the typed X from the last fit, with its 95 % range and a warning when X lies
    /// outside the measured values.
    /// </summary>
    private void UpdatePrediction()
    {
        string t = (_regPredictIn.Text ?? "").Trim();
        // No fit or an empty box gives an empty answer.
        if (_reg == null || t.Length == 0) { _regPredictOut.Text = ""; return; }
        // Parsed with the table's number parser, the same rules as the data cells.
        if (!StatsTable.TryNumber(t, out var v)) { _regPredictOut.Text = "Type a number."; return; }
        var x = ColumnNamed(_regX.SelectedItem);
        var y = ColumnNamed(_regY.SelectedItem);
        double pred = _reg.Predict(v);
        var (lo, hi) = _reg.PredictionRange(v, 0.95);
        // A non-finite lower bound, which PredictionRange can return, leaves the range out of the
        // sentence.
        string range = double.IsFinite(lo) ? $" (95 % range {StatsText.Num(lo)} to {StatsText.Num(hi)})" : "";
        // Outside the measured range the line is extrapolating - say so.
        var xs = x?.Numbers.Where(n => n.HasValue).Select(n => n!.Value).ToList() ?? new List<double>();
        // Compared against every number in the X column: with X values 3 to 20, typing 25 adds the
        // warning.
        string warn = xs.Count > 0 && (v < xs.Min() || v > xs.Max())
            ? " Note: this X is outside the measured range - an extrapolation, so treat it with care." : "";
        // The sentence uses the current picker names; with the example above it reads "For Units =
        // 25: Sales ≈ …".
        _regPredictOut.Text = $"For {x?.Name} = {StatsText.Num(v)}: {y?.Name} ≈ {StatsText.Num(pred)}{range}.{warn}";
    }

    // ---- Correlation ----

    private void FillCorrelation()
    {
        // Builds an (n+1)-by-(n+1) grid: a blank corner, the column names across the top and down
        // the side, then r for every pair, shaded by sign and strength.
        _corrGrid.Children.Clear();
        _corrGrid.RowDefinitions.Clear();
        _corrGrid.ColumnDefinitions.Clear();
        var cols = _table.NumericColumns.ToList();
        // Fewer than two number columns gives one message, worded by whether there is any table.
        if (cols.Count < 2)
        {
            AddMessage(_corrGrid, _table.Rows == 0 ? NoNumbers : "A correlation table needs at least two number columns.");
            _corrInfo.Text = "";
            return;
        }
        // One matrix for all number columns; a cell that is not finite means that pair had too
        // little data in common.
        var m = StatsEngine.CorrelationMatrix(cols.Select(c => c.Numbers).ToList());
        int n = cols.Count;
        // Auto width for the name column, 96 for each value column.
        _corrGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        for (int j = 0; j < n; j++) _corrGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(96) });
        // Row definitions are created up front because CorrCell only sets positions.
        for (int i = 0; i <= n; i++) _corrGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        CorrCell(0, 0, "", head: true);
        // Header cells sit in row 0 and column 0, so matrix cell (i, j) goes to grid (i+1, j+1).
        for (int j = 0; j < n; j++) CorrCell(0, j + 1, cols[j].Name, head: true);
        for (int i = 0; i < n; i++)
        {
            CorrCell(i + 1, 0, cols[i].Name, head: true);
            // Values have two decimals, and non-finite ones show as "-"; automation ids use the
            // 0-based indexes, such as StatsCorr_0_2.
            for (int j = 0; j < n; j++)
                CorrCell(i + 1, j + 1, double.IsFinite(m[i, j]) ? m[i, j].ToString("0.00", Inv) : "-",
                         head: false, r: m[i, j], id: $"StatsCorr_{i}_{j}");
        }
        // Upper triangle only, so each pair appears once and the diagonal is skipped: 3 columns
        // give 3 pairs.
        var pairs = new List<(string A, string B, double R)>();
        for (int i = 0; i < n; i++) for (int j = i + 1; j < n; j++) pairs.Add((cols[i].Name, cols[j].Name, m[i, j]));
        // Largest absolute r first, at most six pairs, with non-finite values dropped.
        var strongest = pairs.Where(p => double.IsFinite(p.R)).OrderByDescending(p => Math.Abs(p.R)).Take(6).ToList();
        _corrInfo.Text = strongest.Count == 0 ? "No pair has enough numbers in common."
                       : "Strongest first:\n" + string.Join("\n", strongest.Select(p => "• " + StatsText.CorrelationSentence(p.A, p.B, p.R)));
    }

    /// <summary>
    /// Percentile levels shared by the Percentiles tab, Copy results and the report.
    /// </summary>
    private static readonly double[] StandardPercentiles = { 5, 10, 25, 50, 75, 90, 95 };

    /// <summary>
    /// Copies the full matrix with four decimals and CRLF line ends, blank where r is not finite,
    /// for pasting into a spreadsheet.
    /// </summary>
    private void CopyCorrelation()
    {
        var cols = _table.NumericColumns.ToList();
        if (cols.Count < 2) { Notify.Warning("There is no correlation table to copy yet.", "Statistics"); return; }
        var m = StatsEngine.CorrelationMatrix(cols.Select(c => c.Numbers).ToList());
        var sb = new System.Text.StringBuilder();
        // The first header cell is empty so the column names line up above the values.
        sb.Append("\t" + string.Join("\t", cols.Select(c => c.Name)) + "\r\n");
        for (int i = 0; i < cols.Count; i++)
        {
            sb.Append(cols[i].Name).Append('\t');
            sb.Append(string.Join("\t", Enumerable.Range(0, cols.Count).Select(j =>
                double.IsFinite(m[i, j]) ? m[i, j].ToString("0.0000", Inv) : ""))).Append("\r\n");
        }
        SetClipboardText(sb.ToString(), "Correlation table copied.");
    }

    // ---- Trend ----

    private int MaWindowFor(int n)
    {
        // A typed window of 1 or more is capped at the number of values, at least 1: typing 30
        // with 12 values gives 12. Text, zero or negatives fall through to automatic.
        if (int.TryParse((_maWindow.Text ?? "").Trim(), NumberStyles.Integer, Inv, out int w) && w >= 1) return Math.Min(w, Math.Max(1, n));
        // Automatic is one tenth of the count, rounded and kept between 2 and 50: 37 values give
        // 4, 5 values give 2 (0.5 rounds to 0), 1000 values give 50.
        return Math.Clamp((int)Math.Round(n / 10.0), 2, 50);
    }

    private void DrawTrend()
    {
        // A trend line needs at least two numbers in the chosen column.
        if (_col == null || _col.NumberCount < 2)
        {
            _trendChart.ShowEmpty(_col == null ? NoNumbers : "A trend needs at least 2 numbers.");
            _trendInfo.Text = "";
            return;
        }
        // Kept in row order with empty cells included, so the line and the moving average follow
        // the rows.
        var arr = _col.Numbers.ToArray();
        int w = MaWindowFor(arr.Length);
        // Moving average over the chosen window, drawn alongside the raw values.
        var ma = StatsEngine.MovingAverage(arr, w);
        _trendChart.ShowLine(arr, ma, _col.Name + " in row order", _col.Name, $"Moving average of {w}");
        // Direction: average of the second half of the numbers against the first half.
        var nums = arr.Where(x => x.HasValue).Select(x => x!.Value).ToList();
        // With 7 numbers the first half takes 3 and the second half the remaining 4.
        double early = StatsEngine.Mean(nums.Take(nums.Count / 2).ToList());
        double late = StatsEngine.Mean(nums.Skip(nums.Count / 2).ToList());
        // Sample SD of the numbers sets the threshold for calling a change meaningful.
        var sd = StatsEngine.Describe(nums).SdSample;
        // "About level" unless the halves differ by at least a quarter of the SD: early 10, late
        // 12, SD 4 gives 2 ≥ 1, so "rising". An SD of 0 or NaN also counts as level.
        string dir = !(sd > 0) || Math.Abs(late - early) < 0.25 * sd ? "about level" : (late > early ? "rising" : "falling");
        // Describes each averaged point as covering a value and the w − 1 values before it.
        _trendInfo.Text = $"Each point of the moving average is the average of a value and the {w - 1} before it - it smooths out the ups and downs. " +
                          $"First half average {StatsText.Num(early)}, second half {StatsText.Num(late)}: {dir}.";
    }

    // ---- Report ----

    private readonly Dictionary<string, CheckBox> _repParts = new();

    private void UpdateReportInfo()
    {
        // Fills a blank title with a default based on the chosen column; once the title has text
        // it is left alone.
        if (string.IsNullOrWhiteSpace(_repTitle.Text)) _repTitle.Text = _col == null ? "Statistics report" : "Statistics of " + _col.Name;
        // Collects the labels of the ticked parts in insertion order for the summary line.
        var parts = _repParts.Where(p => p.Value.IsChecked == true).Select(p => (string)p.Value.Content).ToList();
        // No table comes first, then no ticked part, then the list with the source column when
        // there is one.
        _repInfo.Text = _table.Rows == 0 ? "No data yet - the report needs a table."
                      : parts.Count == 0 ? "Tick at least one part."
                      : "The report will hold: " + string.Join(", ", parts) + (_col != null ? " (numbers from " + _col.Name + ")." : ".");
    }

    /// <summary>
    /// HTML-encodes text going into the report; null becomes an empty string.
    /// </summary>
    private static string Enc(string s) => System.Net.WebUtility.HtmlEncode(s ?? "");

    /// <summary>Draw one chart in paper mode (white background) and give it back as an HTML image with an embedded PNG.</summary>
    private static string ChartImg(StatsChartView chart, Action draw)
    {
        // Runs the draw method first, so the image matches the current data even if that tab was
        // never opened.
        draw();
        // A chart left in its empty state gives no image.
        if (chart.Kind == ChartKind.None) return "";
        // Paper mode stays on only while the bitmap is rendered; the finally turns it off and
        // invalidates the view so the on-screen chart repaints in its normal colours.
        chart.Paper = true;
        try
        {
            // Rendered with the arguments 1.25, 900 and 520, then encoded as a single-frame PNG in
            // memory.
            var bmp = chart.ToBitmap(1.25, 900, 520);
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(bmp));
            using var ms = new MemoryStream();
            enc.Save(ms);
            // Embedded as a base64 data URI so the HTML needs no separate image file; the alt text
            // is the encoded chart title.
            return $"<p><img alt=\"{Enc(chart.Title)}\" width=\"900\" style=\"max-width:100%;border:1px solid #ccd3dc\" src=\"data:image/png;base64," +
                   $"{Convert.ToBase64String(ms.ToArray())}\"></p>";
        }
        finally
        {
            chart.Paper = false;
            chart.InvalidateVisual();
        }
    }

    private static string Table(IEnumerable<StatsLine> lines, string c1, string c2, string c3)
    {
        // Builds a bordered HTML table with three headers and one row per StatsLine, every cell
        // HTML-encoded.
        var sb = new System.Text.StringBuilder($"<table style=\"border-collapse:collapse;margin:6px 0 12px 0\">" +
            $"<tr><th style=\"{ThS}\">{Enc(c1)}</th><th style=\"{ThS}\">{Enc(c2)}</th><th style=\"{ThS}\">{Enc(c3)}</th></tr>");
        foreach (var l in lines)
            sb.Append($"<tr><td style=\"{TdS};font-weight:600\">{Enc(l.Measure)}</td><td style=\"{TdS};font-family:Consolas,monospace;font-weight:bold\">{Enc(l.Value)}</td>" +
                      $"<td style=\"{TdS};color:#444\">{Enc(l.Meaning)}</td></tr>");
        return sb.Append("</table>").ToString();
    }

    /// <summary>
    /// Inline cell styles, because the fragment has to keep its look when pasted elsewhere, without
    /// a stylesheet.
    /// </summary>
    private const string TdS = "border:1px solid #ccd3dc;padding:4px 8px;text-align:left;vertical-align:top";
    private const string ThS = "border:1px solid #ccd3dc;padding:4px 8px;text-align:left;background:#eef2f7";

    /// <summary>Build the one-page report ticked in <see cref="_repParts"/> (tables + white-background chart images).
    /// Returns the HTML fragment; the plain-text summary goes out through <paramref name="plain"/>.</summary>
    private string BuildReportFragment(out string plain)
    {
        // A part counts only if its checkbox exists and is ticked.
        bool On(string el) => _repParts.TryGetValue(el, out var c) && c.IsChecked == true;
        var sb = new System.Text.StringBuilder();
        var txt = new System.Text.StringBuilder();
        // The trimmed title, or the default when blank; the same rule as SaveReportFile.
        string title = string.IsNullOrWhiteSpace(_repTitle.Text) ? "Statistics report" : _repTitle.Text.Trim();
        const string H = "font-size:16px;color:#1f4e8c;margin:20px 0 6px 0";
        sb.Append("<div style=\"font-family:'Segoe UI',Arial,sans-serif;color:#1b1f24;font-size:13px\">");
        sb.Append($"<h1 style=\"font-size:21px;color:#1f4e8c;margin:0 0 4px 0\">{Enc(title)}</h1>");
        // The header line repeats the table description from _info, encoded.
        sb.Append($"<p style=\"color:#555;margin:0 0 10px 0\">Made with Dratano Statistics on {DateTime.Now:d MMMM yyyy, HH:mm} · {Enc(_info.Text)}</p>");
        // The plain-text version starts with the title and the table description, followed by a
        // blank line.
        txt.AppendLine(title).AppendLine(_info.Text).AppendLine();

        // Summary, Percentiles, Histogram, Box and Trend need a chosen number column and are
        // skipped without one.
        if (_sum != null && _col != null)
        {
            if (On("Summary"))
            {
                var rows = StatsText.SummaryLines(_sum, _col.Name);
                sb.Append($"<h2 style=\"{H}\">Summary of {Enc(_col.Name)}</h2>").Append(Table(rows, "Measure", "Value", "What it means"));
                txt.AppendLine("Summary of " + _col.Name);
                foreach (var l in rows) txt.AppendLine($"{l.Measure}\t{l.Value}\t{l.Meaning}");
                txt.AppendLine();
            }
            // Percentiles are also skipped when the column has no numbers.
            if (On("Percentiles") && _sum.Count > 0)
            {
                // Each percentile row's meaning is shortened to "p % of the values are below
                // this".
                var rows = StandardPercentiles.Select(p => new StatsLine("", StatsText.Ordinal(p),
                    StatsText.Num(StatsEngine.Percentile(_sum.Sorted, p / 100.0)), $"{p:0} % of the values are below this.")).ToList();
                sb.Append($"<h2 style=\"{H}\">Percentiles</h2>").Append(Table(rows, "Percentile", "Value", "Meaning"));
                foreach (var l in rows) txt.AppendLine($"{l.Measure}\t{l.Value}");
                txt.AppendLine();
            }
            // ChartImg runs before the second Append reads _histInfo.Text, so the note under the
            // image is the one the fresh draw just wrote.
            if (On("Histogram")) sb.Append($"<h2 style=\"{H}\">Histogram</h2>").Append(ChartImg(_hist, DrawHistogram)).Append($"<p style=\"color:#444\">{Enc(_histInfo.Text)}</p>");
            if (On("Box")) sb.Append($"<h2 style=\"{H}\">Box plot</h2>").Append(ChartImg(_boxChart, DrawBox)).Append($"<p style=\"color:#444\">{Enc(_boxInfo.Text)}</p>");
            if (On("Trend")) sb.Append($"<h2 style=\"{H}\">Trend</h2>").Append(ChartImg(_trendChart, DrawTrend)).Append($"<p style=\"color:#444\">{Enc(_trendInfo.Text)}</p>");
        }
        // Bar, Pie, Regression and Correlation use their own pickers and do not need a chosen
        // number column.
        if (On("Bar")) sb.Append($"<h2 style=\"{H}\">Bar chart</h2>").Append(ChartImg(_bar, DrawBar)).Append($"<p style=\"color:#444\">{Enc(_barInfo.Text)}</p>");
        if (On("Pie")) sb.Append($"<h2 style=\"{H}\">Pie chart</h2>").Append(ChartImg(_pie, DrawPie)).Append($"<p style=\"color:#444\">{Enc(_pieInfo.Text)}</p>");
        if (On("Regression"))
        {
            // Refits with the current pickers so _reg is fresh; ChartImg below therefore gets a
            // no-op draw.
            DrawRegression();
            var x = ColumnNamed(_regX.SelectedItem);
            var y = ColumnNamed(_regY.SelectedItem);
            if (_reg != null && x != null && y != null)
            {
                // Only a successful fit adds a section; otherwise Regression is left out.
                var rows = StatsText.RegressionLines(_reg, x.Name, y.Name);
                sb.Append($"<h2 style=\"{H}\">Regression: {Enc(y.Name)} from {Enc(x.Name)}</h2>")
                  .Append(Table(rows, "Result", "Value", "What it means")).Append(ChartImg(_regChart, () => { }));
                txt.AppendLine($"Regression: {y.Name} from {x.Name}");
                foreach (var l in rows) txt.AppendLine($"{l.Measure}\t{l.Value}");
                txt.AppendLine();
            }
        }
        if (On("Correlation"))
        {
            // Rebuilds the correlation matrix directly instead of reading the on-screen grid.
            var cols = _table.NumericColumns.ToList();
            if (cols.Count >= 2)
            {
                var m = StatsEngine.CorrelationMatrix(cols.Select(c => c.Numbers).ToList());
                // The HTML version keeps the header row and header column of the on-screen grid.
                sb.Append($"<h2 style=\"{H}\">Correlation table (r)</h2><table style=\"border-collapse:collapse;margin:6px 0 12px 0\"><tr><th style=\"{ThS}\"></th>");
                foreach (var c in cols) sb.Append($"<th style=\"{ThS}\">{Enc(c.Name)}</th>");
                sb.Append("</tr>");
                for (int i = 0; i < cols.Count; i++)
                {
                    sb.Append($"<tr><th style=\"{ThS}\">{Enc(cols[i].Name)}</th>");
                    for (int j = 0; j < cols.Count; j++)
                    {
                        double r = m[i, j];
                        // Shading at up to 45 % strength, so it still reads on white paper.
                        var tint = r >= 0 ? StatsChartView.Palette[0] : StatsChartView.Palette[3];
                        // r = 0.8 gives an alpha of 0.36 in the first palette colour; r = −0.5
                        // gives 0.23 in the fourth. Diagonal and non-finite cells stay white.
                        string bg = i != j && double.IsFinite(r)
                            ? $"rgba({tint.R},{tint.G},{tint.B},{(Math.Min(1, Math.Abs(r)) * 0.45).ToString("0.00", Inv)})" : "#ffffff";
                        sb.Append($"<td style=\"{TdS};text-align:right;font-family:Consolas,monospace;background:{bg}\">{(double.IsFinite(r) ? r.ToString("0.00", Inv) : "-")}</td>");
                    }
                    sb.Append("</tr>");
                }
                sb.Append("</table>");
                // Sentences for every pair with a finite r, in column-pair order.
                var strongest = new List<string>();
                for (int i = 0; i < cols.Count; i++) for (int j = i + 1; j < cols.Count; j++)
                        if (double.IsFinite(m[i, j])) strongest.Add(StatsText.CorrelationSentence(cols[i].Name, cols[j].Name, m[i, j]));
                // The HTML shows the first eight sentences; the plain text below gets all of them.
                sb.Append("<ul style=\"color:#444\">").Append(string.Concat(strongest.Take(8).Select(p => "<li>" + Enc(p) + "</li>"))).Append("</ul>");
                foreach (var p in strongest) txt.AppendLine(p);
            }
        }
        // Closing method note and the outer div that opened the fragment.
        sb.Append($"<p style=\"color:#777;font-size:11px;margin-top:18px\">Sample standard deviation (n - 1); percentiles as Excel PERCENTILE.INC; 95 % ranges use Student's t.</p></div>");
        // The plain text holds the tables and sentences only; the charts are in the HTML alone.
        plain = txt.ToString();
        return sb.ToString();
    }

    /// <summary>
    /// Shared check for the three report outputs: a table must exist and at least one part must be
    /// ticked, each failure with its own warning.
    /// </summary>
    private bool ReportReady()
    {
        if (_table.Rows == 0) { Notify.Warning("There is no data for a report yet.", "Statistics"); return false; }
        if (!_repParts.Values.Any(c => c.IsChecked == true)) { Notify.Warning("Tick at least one part for the report.", "Statistics"); return false; }
        return true;
    }

    /// <summary>Report as an HTML page (charts embedded) handed to the main window's Save into Dratano,
    /// with HTML and plain-text clipboard formats.</summary>
    private void SaveReportIntoDratano()
    {
        // Builds the report, then passes HTML and plain text in one DataObject to the main
        // window's SaveIntoKolate.
        if (!ReportReady()) return;
        string html = BuildReportFragment(out var plain);
        // Two formats travel together; the HTML is wrapped by MainWindow.CfHtml before going in.
        var data = new DataObject();
        data.SetData(DataFormats.Html, MainWindow.CfHtml(html));
        data.SetData(DataFormats.UnicodeText, plain);
        // Works only when the application's main window is a MainWindow; the log line is written
        // only when it reports success.
        if (System.Windows.Application.Current.MainWindow is MainWindow main && main.SaveIntoKolate(data, "statistics report"))
            Logger.Log($"[Stats] report saved into Dratano ({html.Length} chars)");
        // Refreshes the "will hold" line, which also fills a title left blank.
        UpdateReportInfo();
    }

    private void SaveReportFile()
    {
        // The check comes before the dialog so a missing table is reported without asking for a
        // file name.
        if (!ReportReady()) return;
        string title = string.IsNullOrWhiteSpace(_repTitle.Text) ? "Statistics report" : _repTitle.Text.Trim();
        // Characters not allowed in file names become '_' in the suggested name; the title is used
        // as typed.
        var dlg = new SaveFileDialog
        {
            Title = "Save the report",
            Filter = "Web page (*.html)|*.html",
            FileName = string.Concat(title.Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch)) + ".html",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
        };
        // Cancel returns before the report, with its chart renders, is built.
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            // Only the HTML is used here; the plain-text version is discarded.
            string body = BuildReportFragment(out _);
            // Complete page with a UTF-8 meta tag, written as UTF-8 with a byte-order mark so the
            // encoding is clear on opening.
            File.WriteAllText(dlg.FileName,
                $"<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>{Enc(title)}</title></head><body style=\"margin:24px\">{body}</body></html>",
                new System.Text.UTF8Encoding(true));
            Notify.Success("Report saved: " + Path.GetFileName(dlg.FileName), "Statistics");
            Logger.Log("[Stats] report file saved " + dlg.FileName);
        }
        catch (Exception ex) { Notify.Error("The report could not be saved: " + ex.Message, "Statistics"); }
        // Runs after success or failure alike.
        UpdateReportInfo();
    }

    private void CopyReport()
    {
        // Same HTML and plain-text pair as Save into session, but put on the clipboard.
        if (!ReportReady()) return;
        string html = BuildReportFragment(out var plain);
        var data = new DataObject();
        data.SetData(DataFormats.Html, MainWindow.CfHtml(html));
        data.SetData(DataFormats.UnicodeText, plain);
        for (int attempt = 0; attempt < 10; attempt++)
        {
            // The true flag asks the clipboard to keep the data after this program exits; success
            // returns at once.
            try { Clipboard.SetDataObject(data, true); Notify.Success("Report copied - paste it into Word, an e-mail or Dratano.", "Statistics"); return; }
            catch { System.Threading.Thread.Sleep(60); }
        }
        Notify.Warning("The clipboard is busy (another program is using it). Please try again.", "Statistics");
        UpdateReportInfo();
    }

    /// <summary>Save a chart into the current session: the PNG is written to a temp subfolder and handed,
    /// as a file-drop, to the main window's Save into Dratano (owner "chart").</summary>
    private void SaveChartIntoDratano(StatsChartView chart)
    {
        // Writes the chart to a PNG in a new temporary folder and hands that file to the main
        // window as a file-drop.
        if (chart.Kind == ChartKind.None) { Notify.Warning("There is no chart to save yet.", "Statistics"); return; }
        try
        {
            // Characters not allowed in file names become '_', an empty result becomes "Dratano
            // chart", and longer titles are cut to 80 characters.
            string safe = string.Concat(chart.Title.Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch)).Trim();
            if (safe.Length == 0) safe = "Dratano chart";
            if (safe.Length > 80) safe = safe[..80];
            // A folder per save, named down to the millisecond, so two saves of the same chart get
            // different paths.
            string dir = Path.Combine(Path.GetTempPath(), "Dratano_Statistics", DateTime.Now.ToString("yyyyMMdd_HHmmss_fff"));
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, safe + ".png");

            var bmp = chart.ToBitmap(1.5);
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(bmp));
            // The file is fully written and closed before the drop list points at it.
            using (var fs = File.Create(path)) enc.Save(fs);

            var data = new DataObject();
            // The file path travels in a file-drop list, not as an image.
            data.SetFileDropList(new System.Collections.Specialized.StringCollection { path });
            // The log line is written only when the main window accepts the data.
            if (System.Windows.Application.Current.MainWindow is MainWindow main && main.SaveIntoKolate(data, "chart"))
                Logger.Log($"[Stats] chart saved into Dratano: {path}");
        }
        catch (Exception ex)
        {
            Logger.Log("[Stats] chart into Dratano failed: " + ex.Message);
            Notify.Error("The chart could not be saved into Dratano: " + ex.Message, "Statistics");
        }
    }

    /// <summary>
    /// Puts text on the clipboard with up to ten tries 60 ms apart, then shows the given success
    /// text, or a busy warning after all tries fail.
    /// </summary>
    private static void SetClipboardText(string text, string done)
    {
        for (int attempt = 0; attempt < 10; attempt++)
        {
            try { Clipboard.SetText(text); Notify.Success(done, "Statistics"); return; }
            catch { System.Threading.Thread.Sleep(60); }
        }
        Notify.Warning("The clipboard is busy (another program is using it). Please try again.", "Statistics");
    }

    /// <summary>
    /// Adds one cell to the correlation grid at (row, col): header cells get the theme header
    /// background, and value cells get a tint by the sign and size of r.
    /// </summary>
    private void CorrCell(int row, int col, string text, bool head, double r = double.NaN, string id = "")
    {
        // Right and bottom borders only, so neighbouring cells share a single line.
        var bd = new Border { BorderThickness = new Thickness(0, 0, 1, 1), Padding = new Thickness(8, 6, 8, 6) };
        bd.SetResourceReference(Border.BorderBrushProperty, "Kt.Grid.Lines");
        // Diagonal cells (row equal to col) and non-finite values stay unshaded.
        if (head) bd.SetResourceReference(Border.BackgroundProperty, "Kt.Grid.Header");
        else if (double.IsFinite(r) && row != col)
        {
            // Correlation shading in two chart colours (blue = positive, red = negative).
            var c = r >= 0 ? StatsChartView.Palette[0] : StatsChartView.Palette[3];
            // Alpha is |r| × 112: r = 0.5 gives 56 out of 255, and r = −1 gives 112 in the red
            // colour.
            bd.Background = new SolidColorBrush(Color.FromArgb((byte)(Math.Min(1, Math.Abs(r)) * 112), c.R, c.G, c.B));
        }
        var tb = Txt(text);
        // Values never wrap, so each column keeps its 96 width with right-aligned, fixed-width
        // digits.
        tb.TextWrapping = TextWrapping.NoWrap;
        tb.FontWeight = head ? FontWeights.SemiBold : FontWeights.Normal;
        if (!head) { tb.FontFamily = new FontFamily("Consolas"); tb.HorizontalAlignment = HorizontalAlignment.Right; }
        if (id.Length > 0) AutomationProperties.SetAutomationId(tb, id);
        bd.Child = tb;
        Grid.SetRow(bd, row);
        Grid.SetColumn(bd, col);
        // Added straight to _corrGrid, whose row and column definitions FillCorrelation has
        // already created.
        _corrGrid.Children.Add(bd);
    }
}
