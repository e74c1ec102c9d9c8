/*
 * Builds the Analyse screen of this partial WPF window and links each finding on it to the chart
 * step. BuildAnalysePage reads the StudyResult held in _result and stacks cards: a summary, one
 * clickable button per finding, a per-channel table, a comparison table when there are
 * comparisons, an optional instrument check and a collapsible methods text. Clicking a finding
 * calls ShowFinding, which sets the chart selection, tab, time axis and focus fields and then
 * moves to the Visualise step through GoTo. The instrument-check button flips
 * _wantInstrumentCheck, marks the page stale and reopens Analyse, so the page is built again with
 * or without that section.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using FENVETIA.Core.DataCollation;

namespace FENVETIA.UI.DataCollation;

/// <summary>Dratano's data-collation assistant: a step-by-step window that organises, validates, analyses and exports logged readings.</summary>
public sealed partial class DataCollationWindow : Window
{
    public const string WindowTitle = "Dratano Data Collation";
    /// <summary>
    /// Read each time the Analyse page is built. The instrument-check button flips it and reopens
    /// the step, so the check's results appear or disappear in place on the page.
    /// </summary>
    private bool _wantInstrumentCheck;

    /// <summary>
    /// Shown word for word in the collapsed section at the foot of the Analyse page; it only
    /// describes the figures and computes nothing. As an example of the effective number it quotes,
    /// 1,000 readings with r = 0.9 count as 1000·0.1/1.9, about 53.
    /// </summary>
    public const string MethodsText = "Readings set aside in Validate are left out of every figure (they stay in the data, and the report lists them with their reasons). " +
        "Steady level: the mean of the readings with the events left out. Its 95 % confidence interval allows for the fact that a logger's readings are not independent - each is close to the one before - by using the effective number of readings, " +
        "n·(1 − r)/(1 + r), where r is the correlation between neighbouring readings; using every reading as if independent would make the interval far too narrow. " +
        "Offset: steady level minus set-point. Time in range: the share of the time (each reading weighted by its interval) inside the limits. " +
        "Events: a channel leaving its normal level - a running median over about 2 hours, so slow drift is not an event - by more than its threshold: by default the largest of 4 × the noise (robust standard deviation), 3 × the logger's resolution and a floor for what is measured (0.3 °C, 0.3 % CO₂, 3 % RH). Channels of one log moving together are one event; back to normal = every channel within its threshold again. " +
        "Trend: a straight line through the steady readings, per day, with a 95 % interval (again with the effective number of readings); judged only on logs of 12 hours or more. " +
        "Cycle: the strongest repeat in the autocorrelation (between 2 minutes and 3 hours) when it is clear (above 0.5); swing = the median rise and fall within one cycle. " +
        "Comparisons: readings taken at the same moments are subtracted reading by reading; logs from different times are compared by their steady levels (Welch's test with the effective numbers of readings). " +
        "MKT (mean kinetic temperature) uses an activation energy of 83.144 kJ/mol.";

    private readonly TextBox _studyName;
    private readonly TextBlock _subtitle;
    private readonly TextBlock _status;
    private readonly Button _back;
    private readonly Button _next;
    private string? _path;
    private bool _unsaved;
    private bool _loadingName;

    // Per-step state - rebuilt when its step opens
    private StudyResult? _result;                 // the Analyse step
    /// <summary>
    /// The window starts on the Organise step.
    /// </summary>
    private CollationStep _step = CollationStep.Organise;
    private TextBlock? _repInfo;                // "  n representative" in the Add reading sampling header
    // the Validate step
    private Dataset? _valDataset;
    private TraceChart? _valChart;
    private StackPanel? _valLeft;
    private Border? _valSelBox;
    private (double Min, double Max)? _valSel;
    private ComboBox? _valSelChannel;
    private ComboBox? _valSelReason;
    private TextBox? _valSelOther;
    private TextBlock? _valSelText;
    private ComboBox? _valPick;
    // the "What the data shows" chart step
    private bool _visAxisHours;                   // draw the chart against elapsed time rather than the time of day
    /// <summary>
    /// Set only by ShowFinding, and only when the finding has both a From and a To; otherwise it is
    /// cleared to null.
    /// </summary>
    private (DateTime From, DateTime To)? _visFocus; // set when a finding is opened on the chart - a colour box around it
    private TraceChart? _visChart;                // kept while the chart step is open, so a finding's link can show its chart on the page
    private BoxPlotView? _visBox;                 // the per-set-point chart, when the readings are different tests
    private ContentControl? _visHost;             // where the chart or the chart-and-box goes (swapped between the two)
    private TextBlock? _visHint;                  // under the chart - where to read a point's time, or the o/x/△ key

    // ===================================================================== Analyse: "What the data shows"

    /// <summary>The public analyse step: one screen - the headline, the key findings, the channel table, comparisons, the instrument check, the method.</summary>
    private FrameworkElement BuildAnalysePage()
    {
        // The page needs an analysis result before it is built; the null-forgiving read throws if
        // _result is still null.
        var r = _result!;
        var page = new StackPanel();
        var card = new StackPanel();
        card.Children.Add(H("In short", 17));
        var summary = Txt(r.Summary);
        summary.FontSize = 14;
        summary.MaxWidth = 1050;
        summary.HorizontalAlignment = HorizontalAlignment.Left;
        AutomationProperties.SetAutomationId(summary, "DcSummary");
        card.Children.Add(summary);
        page.Children.Add(Card(card));

        page.Children.Add(H($"What the data shows ({r.Findings.Count})"));
        var findingsHint = Dim("Most important first. Click one to see it on the chart.");
        findingsHint.Margin = new Thickness(0, 0, 0, 6);
        page.Children.Add(findingsHint);
        var findings = new StackPanel();
        AutomationProperties.SetAutomationId(findings, "DcFindings");
        // Running index used for the automation ids, so the buttons are DcFinding_0, DcFinding_1 …
        // in the order of r.Findings.
        int fi = 0;
        foreach (var f in r.Findings)
        {
            var row = new DockPanel();
            var chip = Chip(f.Severity, null);
            DockPanel.SetDock(chip, Dock.Left);
            row.Children.Add(chip);
            var words = new StackPanel();
            var title = Txt(f.Title);
            title.FontWeight = FontWeights.SemiBold;
            words.Children.Add(title);
            // An empty Detail adds no second line, so such a finding shows only its title.
            if (f.Detail.Length > 0)
            {
                var d = Dim(f.Detail);
                d.FontSize = 12.5;
                words.Children.Add(d);
            }
            row.Children.Add(words);
            var b = new Button { Content = row, HorizontalContentAlignment = HorizontalAlignment.Stretch, Padding = new Thickness(8, 6, 8, 6),
                Margin = new Thickness(0, 0, 4, 6), BorderThickness = new Thickness(1), Cursor = Cursors.Hand, ToolTip = "See this on the chart" };
            b.SetResourceReference(Control.BackgroundProperty, "Kt.SurfaceAlt");
            b.SetResourceReference(Control.BorderBrushProperty, "Kt.Border");
            b.Template = FlatTemplate();
            AutomationProperties.SetAutomationId(b, "DcFinding_" + fi);
            AutomationProperties.SetName(b, SevWord(f.Severity) + ": " + f.Title);
            // Each button's click handler opens its own finding on the chart.
            var fx = f;
            b.Click += (_, _) => ShowFinding(fx);
            findings.Children.Add(b);
            fi++;
        }
        page.Children.Add(findings);

        var table = new StackPanel();
        table.Children.Add(H("Figures per channel"));
        table.Children.Add(Dim("Steady level = events left out, with its 95 % confidence interval. Offset = steady level − set-point. Readings = valid readings (set aside in brackets)."));
        var channelTable = new DcTable { Margin = new Thickness(0, 8, 0, 0) };
        AutomationProperties.SetAutomationId(channelTable, "DcChannelTable");
        var cells = new List<string[]>();
        var sev = new List<Severity?>();   // colour for the steady level / the offset, when the set-point says one
        foreach (var cr in r.Channels)
        {
            // Number of decimals for this channel's figures; the drift per day below uses one more
            // than the level.
            int dec = StudyAnalyzer.Decimals(cr);
            string unit = cr.Setup.Unit;
            // Picks the trend text: the drift per day when there is one, else the total change
            // over the log, else "-".
            string trend = cr.DriftPerDay.HasValue ? F(cr.DriftPerDay.Value, dec + 1, true) + " /day"
                : cr.TotalChange.HasValue ? F(cr.TotalChange.Value, dec, true) + " over log" : "-";
            // Cell order must match the header array passed to Table. The Log column is left blank
            // when the study has only one dataset. Readings show as, for example, "1,234 (12)"
            // when 12 are set aside. Level, SD and min-to-max show "-" below 10 readings. The
            // cycle shows half the swing, so a swing of 0.8 reads "±0.4", and a missing swing
            // reads ±0.
            cells.Add(new[]
            {
                _study.Datasets.Count > 1 ? cr.Dataset.ShortName : "",
                cr.Setup.Display, unit,
                $"{cr.N:#,0}" + (cr.NSetAside > 0 ? $" ({cr.NSetAside:#,0})" : ""),
                cr.N < 10 ? "-" : F(cr.Typical, dec) + " ± " + F(cr.CiHalf, dec),
                cr.N < 10 ? "-" : F(cr.TypicalSd, dec),
                cr.Setup.SetPoint.HasValue ? F(cr.Setup.SetPoint.Value, dec) : "-",
                cr.Offset.HasValue ? F(cr.Offset.Value, dec, true) : "-",
                cr.InRangePct.HasValue ? F(cr.InRangePct.Value, 1) + " %" : "-",
                cr.N < 10 ? "-" : F(cr.Min, dec) + " to " + F(cr.Max, dec),
                trend,
                cr.CyclePeriodSec.HasValue ? Dur(cr.CyclePeriodSec.Value) + ", ±" + F((cr.CycleSwing ?? 0) / 2, dec) : "-",
                cr.Events.Count.ToString(),
            });
            // A colour is given only when there is an offset and the set-point has a range. It is
            // Pass when the steady level lies inside the range and Fail otherwise; null leaves the
            // cells uncoloured.
            sev.Add(cr.Offset.HasValue && cr.Setup.HasRange ? (cr.Setup.Inside(cr.Typical) ? Severity.Pass : Severity.Fail) : null);
        }
        // The colour callback tints only column 4 (steady level) and column 7 (offset), using the
        // Pass or Fail worked out for that row; the row check against sev.Count returns null for
        // any row without an entry.
        Table(channelTable,
            new[] { "Log", "Channel", "Unit", "Readings", "Steady level ± 95 % CI", "SD", "Set-point", "Offset", "In range", "Min to max", "Trend", "Cycle", "Events" },
            cells, new[] { 3, 4, 5, 6, 7, 8, 9, 12 },
            (ri, col) => col is 4 or 7 && ri < sev.Count && sev[ri].HasValue ? SevText(sev[ri]!.Value) : null, 260);
        // Only horizontal scrolling is enabled here, so a wide table scrolls sideways while the
        // page's own scroller handles vertical movement.
        table.Children.Add(new ScrollViewer { Content = channelTable, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled });
        page.Children.Add(Card(table));

        // The comparisons card is left out completely when there are no comparisons.
        if (r.Comparisons.Count > 0)
        {
            var cx = new StackPanel();
            cx.Children.Add(H("Comparisons"));
            var ct = new DcTable { Margin = new Thickness(0, 6, 0, 0) };
            AutomationProperties.SetAutomationId(ct, "DcComparisonTable");
            // Both sides of a comparison are formatted with channel A's decimals. The 5th–95th
            // range is shown only for paired comparisons, which are subtracted reading by reading;
            // steady-level comparisons show "-".
            var ccell = r.Comparisons.Select(c =>
            {
                int dec = StudyAnalyzer.Decimals(c.A);
                return new[]
                {
                    _study.LabelOf(c.A.Dataset, c.A.Setup), _study.LabelOf(c.B.Dataset, c.B.Setup),
                    c.Paired ? "reading by reading" : "steady levels",
                    $"{F(c.MeanDiff, dec, true)} ± {F(c.CiHalf, dec)} {c.Unit}",
                    c.Paired ? F(c.P5, dec, true) + " to " + F(c.P95, dec, true) : "-",
                    c.PValue.HasValue ? "p " + StudyAnalyzer.P(c.PValue.Value) : "-",
                    c.PctBeyondTolerance.HasValue ? F(c.PctBeyondTolerance.Value, 1) + " %" : "-",
                };
            }).ToList();
            // Only the A − B column is coloured, and only when the comparison's severity is Check
            // or higher in the Severity order.
            Table(ct, new[] { "A", "B", "How", "A − B (95 % CI)", "Range (5th–95th)", "Test", "Beyond allowed" }, ccell,
                new[] { 3, 4, 5, 6 }, (ri, col) => col == 3 && ri < r.Comparisons.Count && r.Comparisons[ri].Severity >= Severity.Check ? SevText(r.Comparisons[ri].Severity) : null, 300);
            cx.Children.Add(ct);
            page.Children.Add(Card(cx));
        }

        // The instrument check - optional, and for the person who wants it: one button, then its findings in place.
        var inst = new StackPanel();
        var instHead = new DockPanel();
        // The label follows the current state. The click flips the flag and sets _stale before
        // reopening Analyse, so the page is built again with the new setting.
        var instButton = Btn(_wantInstrumentCheck ? "Hide the instrument check" : "Run the instrument check", "The checks for each kind of instrument (thermal cycler probe pairs, centrifuge runs, light-source warm-up, pump pulsation, storage excursions …), on the validated readings", "DcInstrumentCheck",
            () => { _wantInstrumentCheck = !_wantInstrumentCheck; _stale = true; GoTo(CollationStep.Analyse); });
        DockPanel.SetDock(instButton, Dock.Right);
        instHead.Children.Add(instButton);
        instHead.Children.Add(H("Instrument check (optional)"));
        inst.Children.Add(instHead);
        inst.Children.Add(Dim("For an engineer: the checks of the instrument kind chosen in Organise (thermal cycler probe pairs, centrifuge runs, light source warm-up, pump pulsation, storage excursions …), run on the validated readings."));
        // The section lists results only while the check is switched on, and only for datasets
        // that have an entry in InstrumentChecks under their Id.
        if (_wantInstrumentCheck)
            foreach (var ds in _study.Datasets)
                if (r.InstrumentChecks.TryGetValue(ds.Id, out var ir))
                {
                    // An Info verdict is headed "SUMMARY" rather than a verdict word.
                    var head = Txt($"{ds.Name} - {ir.Profile.Name}: {(ir.Verdict == Severity.Info ? "SUMMARY" : LabResult.VerdictWord(ir.Verdict))}");
                    head.FontWeight = FontWeights.SemiBold;
                    head.Margin = new Thickness(0, 8, 0, 2);
                    head.Foreground = SevText(ir.Verdict);
                    inst.Children.Add(head);
                    inst.Children.Add(Dim(ir.Headline));
                    // No more than the first 8 findings of each dataset are listed.
                    foreach (var f in ir.Findings.Take(8))
                    {
                        var line = new DockPanel { Margin = new Thickness(0, 3, 0, 0) };
                        var chip = Chip(f.Severity, f.Severity == Severity.Info ? "INFO" : LabResult.VerdictWord(f.Severity));
                        DockPanel.SetDock(chip, Dock.Left);
                        line.Children.Add(chip);
                        line.Children.Add(Txt(f.Title + ". " + f.Detail));
                        inst.Children.Add(line);
                    }
                }
        page.Children.Add(Card(inst));

        var methods = Dim(MethodsText);
        methods.MaxWidth = 1050;
        methods.HorizontalAlignment = HorizontalAlignment.Left;
        methods.Margin = new Thickness(4, 6, 0, 10);
        // The methods text starts hidden; the button below shows and hides it.
        methods.Visibility = Visibility.Collapsed;
        var exp = new Button { Content = "▸  How these figures are worked out", Template = FlatTemplate(), Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(4, 4, 8, 4), HorizontalAlignment = HorizontalAlignment.Left, Cursor = Cursors.Hand, FontWeight = FontWeights.SemiBold, ToolTip = "Show or hide how each figure is calculated" };
        exp.SetResourceReference(Control.ForegroundProperty, "Kt.TextHeading");
        AutomationProperties.SetAutomationId(exp, "DcMethods");
        AutomationProperties.SetName(exp, "How these figures are worked out");
        // Flips the visibility and swaps the arrow: ▸ while hidden, ▾ while shown.
        exp.Click += (_, _) => { bool v = methods.Visibility == Visibility.Visible; methods.Visibility = v ? Visibility.Collapsed : Visibility.Visible; exp.Content = (v ? "▸  " : "▾  ") + "How these figures are worked out"; };
        page.Children.Add(exp);
        page.Children.Add(methods);
        return Scroll(page);
    }

    /// <summary>The finding's link: show the chart it comes from - the channel's trace (every set-point of that kind, each its own scale), or where two channels cross.</summary>
    private void ShowFinding(KeyFinding f)
    {
        // A finding without a dataset just opens the chart step. The current selection is left as
        // it was, because it is cleared only after this check.
        if (f.Dataset is null)
        {
            GoTo(CollationStep.Visualise);
            return;
        }
        // Starts from an empty selection, so the chart shows only the channels this finding is
        // about.
        _visSelected.Clear();
        // Two channels being compared (a handoff or a matching comparison, "A than B"): show both from its start.
        var cmp = _result?.Comparisons.FirstOrDefault(c => c.A.Dataset == f.Dataset && c.A.Setup.Key == f.Channel && f.Title.Contains(" than "));
        // A finding naming a channel selects that one channel; with no channel name it is about
        // the whole log, so every included channel of the dataset is selected.
        if (f.Channel.Length > 0)
            _visSelected.Add(f.Dataset.Id + "|" + f.Channel);
        else
            foreach (var cs in f.Dataset.Included)        // the finding is about the whole log
                _visSelected.Add(Study.Ref(f.Dataset, cs));
        if (cmp is not null)
            _visSelected.Add(Study.Ref(cmp.B.Dataset, cmp.B.Setup));
        // Opens the time tab against the time of day rather than elapsed hours, so the finding's
        // From and To line up with the axis.
        _visTab = "time";
        _visAxisHours = false;
        _visFocus = f.From is { } fa && f.To is { } fb ? (fa, fb) : null;
        GoTo(CollationStep.Visualise);
    }
}
