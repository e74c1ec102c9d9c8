/*
 * Builds the chart data for the Visualise tab of the collation window and turns the current view
 * into a picture. RefreshVis reads the ticked channels and the chosen tab, asks one of four
 * builders (time, low events, differences or distributions) for traces, bands and horizontal
 * lines, hands them to the shared chart or box-plot control, and places that control in the host.
 * Each builder returns empty lists when there is no result or nothing fits, so the control's empty
 * text is what the user sees. CurrentPicture renders whichever control the tab uses, and
 * CopyPicture puts that render on the clipboard, retrying while the clipboard is busy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using Clipboard = System.Windows.Clipboard;
using ComboBox = System.Windows.Controls.ComboBox;
using ContextMenu = System.Windows.Controls.ContextMenu;
using ListBox = System.Windows.Controls.ListBox;
using MenuItem = System.Windows.Controls.MenuItem;
using MessageBox = System.Windows.MessageBox;
using RadioButton = System.Windows.Controls.RadioButton;
using TextBox = System.Windows.Controls.TextBox;
using UserControl = System.Windows.Controls.UserControl;
using FENVETIA.Core.DataCollation;
using FENVETIA.Core.Utils;
using FENVETIA.UI.Services;

namespace FENVETIA.UI.DataCollation
{
    public sealed partial class DataCollationWindow : Window
    {
        /// <summary>
        /// The refs come back in the order of AllChannels, not the order they were ticked, and a
        /// ticked ref that is no longer among the channels is dropped.
        /// </summary>
        private List<string> SelectedRefs() => AllChannels().Where(a => _visSelected.Contains(a.Ref)).Select(a => a.Ref).ToList();

        /// Draw the Visualise tab for the current tab and the channels ticked.
        private void RefreshVis()
        {
            // Nothing is drawn until the host, both controls and a collation result all exist.
            // _visHint is used without a check, so it must exist whenever these do.
            if (_visHost == null || _visChart == null || _visBox == null || _result == null) return;
            var refs = SelectedRefs();
            // _visTab must be one of the VisTabs keys, or First throws before the switch is
            // reached.
            _visHint.Text = VisTabs.First(t => t.Key == _visTab).Says;

            switch (_visTab)
            {
                case "dist":
                    _visBox.SetData(BoxItems(refs));
                    // The height never falls below 240 and grows with the plot's preferred height,
                    // which gives the scroller something to scroll when many channels are ticked.
                    _visBox.Height = Math.Max(240, _visBox.PreferredHeight);
                    // The box plot keeps the scroller it was first put in: an element has one parent.
                    _visHost.Content = _visBox.Parent as ScrollViewer ?? new ScrollViewer { Content = _visBox, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
                    break;
                case "events":
                    var (etr, ehl) = EventTraces(refs);
                    // With many traces the legend would crowd the plot, so it is hidden above 12,
                    // for example when 13 episodes are overlaid.
                    _visChart.ShowLegend = etr.Count <= 12;
                    // The empty text separates two cases: nothing ticked, and ticked channels that
                    // have no events.
                    _visChart.EmptyText = refs.Count == 0 ? "Tick channels on the left" : "No events in the channels ticked";
                    _visChart.SetData(etr, null, ehl, TraceChart.XKind.Minutes);
                    _visHost.Content = _visChart;
                    break;
                case "diff":
                    var (dtr, dhl, origin) = DiffTraces(refs);
                    _visChart.ShowLegend = true;
                    _visChart.EmptyText = "No reading-by-reading comparison among the channels ticked (Collate lists the comparisons)";
                    // The differences are drawn against clock time, counted from the earliest
                    // comparison time that DiffTraces returns.
                    _visChart.SetData(dtr, null, dhl, TraceChart.XKind.Clock, origin);
                    _visHost.Content = _visChart;
                    break;
                default:                                          // time
                    var (traces, bands, lines, origin2, xk) = TimeTraces(refs, _visAxisHours, _visShowAside, _visShowEvents);
                    _visChart.ShowLegend = true;
                    _visChart.EmptyText = "Tick channels on the left";
                    _visChart.SetData(traces, bands, lines, xk, origin2);
                    // A pending focus window is applied only on the shared minutes axis, where
                    // seconds from origin2 mean the same thing for every trace. It is cleared once
                    // used so later refreshes do not zoom again. On the hours axis it stays
                    // pending until a minutes view is drawn.
                    if (_visFocus is { } fz && xk == TraceChart.XKind.Minutes)
                    {
                        _visChart.FocusRange((fz.From - origin2).TotalSeconds, (fz.To - origin2).TotalSeconds);
                        _visFocus = null;
                    }
                    _visHost.Content = _visChart;
                    break;
            }
            Logger.Log($"[Collation] visualise {_visTab}: {refs.Count} channel(s)");
        }

        /// The Time view: the channels' traces over elapsed time, the event bands, and the set-point, low and high lines.
        private (List<TraceChart.Trace> Traces, List<TraceChart.Band> Bands, List<TraceChart.HLine> Lines, DateTime Origin, TraceChart.XKind XKind)
            TimeTraces(List<string> refs, bool hoursAxis, bool showAside, bool events)
        {
            var traces = new List<TraceChart.Trace>();
            var bands = new List<TraceChart.Band>();
            var lines = new List<TraceChart.HLine>();
            var sel = AllChannels().Where(a => refs.Contains(a.Ref)).ToList();
            // With no channel the chart gets empty lists, today as origin and a clock axis, so
            // only its empty text shows.
            if (sel.Count == 0) return (traces, bands, lines, DateTime.Today, TraceChart.XKind.Clock);
            // Each selected series must hold at least one time, or T[0] throws. The earliest first
            // sample becomes the origin of the shared axis.
            var earliest = sel.Min(a => a.Dataset.Series.T[0]);
            // one shared axis in minutes, or each series its own timeline in hours
            var xk = hoursAxis ? TraceChart.XKind.Hours : TraceChart.XKind.Minutes;
            var groups = new Dictionary<string, List<(double?, double?, double?)>>();
            foreach (var (d, setup, name, color) in sel)
            {
                // On the hours axis each channel starts at its own first sample. A channel
                // starting at 10:00 and one starting at 10:30 both begin at x = 0.
                var origin = hoursAxis ? d.Series.T[0] : earliest;
                var x = d.Series.T.Select(t => (t - origin).TotalSeconds).ToArray();
                var panel = setup.Unit.Length > 0 ? setup.Unit : setup.Name;   // one panel per quantity — units share a scale
                // Going by the loop below, a NaN in these valid values where the raw value is a
                // number marks a sample that was set aside.
                var y = d.Valid(setup.Key);
                traces.Add(new TraceChart.Trace { Name = _study.LabelOf(d, setup), Unit = setup.Unit, Panel = panel, X = x, Y = y, Colour = color });

                // the samples that were set aside — a second, thinner trace on the same panel,
                // with the in-range neighbours of each rejected value so its segments join up
                if (showAside)
                {
                    var raw = d.Raw(setup.Key).V;
                    var aside = new double[raw.Length];
                    bool any = false;
                    // The loop indexes y with every raw index, so valid and raw values must have
                    // the same length.
                    for (int i = 0; i < raw.Length; i++)
                    {
                        bool isAside = double.IsNaN(y[i]) && !double.IsNaN(raw[i]);
                        // an in-range reading that sits next to a rejection — shown so the line
                        // does not break there; drawn faint, it does not pass for a rejected one
                        bool fill = !isAside && ((i > 0 && double.IsNaN(y[i - 1]) && !double.IsNaN(raw[i - 1]))
                                              || (i + 1 < raw.Length && double.IsNaN(y[i + 1]) && !double.IsNaN(raw[i + 1])));
                        // Example: raw [1, 2, 3, 4] and valid [1, NaN, 3, 4] give aside [1, 2, 3,
                        // NaN]. Index 1 is the rejected value, and indices 0 and 2 are its
                        // neighbours, filled so the faint segment joins up.
                        aside[i] = isAside || fill ? raw[i] : double.NaN;
                        // Only real rejections count, so a channel whose neighbours are all in
                        // range gets no second trace.
                        any |= isAside;
                    }
                    if (any) traces.Add(new TraceChart.Trace { Name = setup.Display + " (set aside)", Unit = setup.Unit, Panel = panel, X = x, Y = aside, Colour = TraceChart.AsideC, Faint = true, Quiet = true, Thickness = 1.1 });
                }

                var key = panel;
                if (!groups.TryGetValue(key, out var g)) groups[key] = g = new List<(double?, double?, double?)>();
                // The set-point and limits are collected per panel and turned into lines after the
                // loop, once every channel on the panel is known.
                g.Add((setup.SetPoint, setup.Low, setup.High));

                // the events of this channel as bands, with the episode number where only one dataset is shown
                if (events && _result != null)
                    foreach (var ev in _result.Events.Where(e => e.Dataset == d && e.Parts.Any(p => p.Key == setup.Key)))
                        bands.Add(new TraceChart.Band
                        {
                            X0 = (ev.Start - origin).TotalSeconds, X1 = (ev.End - origin).TotalSeconds,
                            Colour = TraceChart.LookC, Panel = panel,
                            Label = sel.Count(s => s.Dataset == d) == sel.Count ? ev.Number.ToString() : "",   // the shared band stays unlabelled
                        });
            }
            // A line is drawn only when every channel on the panel has the same non-null value.
            // Two channels with set-points 37 and 37 give one line, 37 and 30 give none, and one
            // null among them gives none.
            foreach (var kv in groups)
            {
                var sp0 = kv.Value[0].Item1;
                if (sp0 is not null && kv.Value.All(v => v.Item1 == sp0))
                    lines.Add(new TraceChart.HLine { Panel = kv.Key, Y = sp0.Value, Label = "set-point " + TraceChart.Num(sp0.Value) });
                var low = kv.Value[0].Item2;
                if (low is not null && kv.Value.All(v => v.Item2 == low))
                    lines.Add(new TraceChart.HLine { Panel = kv.Key, Y = low.Value, Label = "low " + TraceChart.Num(low.Value), Limit = true });
                var high = kv.Value[0].Item3;
                if (high is not null && kv.Value.All(v => v.Item3 == high))
                    lines.Add(new TraceChart.HLine { Panel = kv.Key, Y = high.Value, Label = "high " + TraceChart.Num(high.Value), Limit = true });
            }
            // The earliest start is returned even on the hours axis, where the traces are measured
            // from their own starts instead.
            return (traces, bands, lines, earliest, xk);
        }

        /// The Low events view: each episode's readings around its start, as the distance from the normal level — one panel per channel.
        private (List<TraceChart.Trace>, List<TraceChart.HLine>) EventTraces(List<string> refs)
        {
            var traces = new List<TraceChart.Trace>();
            var lines = new List<TraceChart.HLine>();
            if (_result == null) return (traces, lines);
            // each dataset its own colour when there are several, otherwise each episode its own
            var ds = _study.Datasets.Select((d, i) => (d, i)).ToDictionary(x => x.d, x => x.i);
            var done = new HashSet<string>();
            foreach (var cr in _result.Channels.Where(c => refs.Contains(Study.Ref(c.Dataset, c.Setup))))
            {
                var d = cr.Dataset;
                var series = d.Series;
                var valid = d.Valid(cr.Setup.Key);
                // The panel name carries the unit, so channels with the same name but different
                // units get separate panels.
                var panel = cr.Setup.Name + " [" + cr.Setup.Unit + "]";
                // number keeps the last matched episode. It stays 0 when the channel has none, and
                // then no reference lines are added.
                int number = 0;
                foreach (var ev in _result.Events.Where(e => e.Dataset == d))
                {
                    var part = ev.Parts.FirstOrDefault(p => p.Key == cr.Setup.Key);
                    if (part is null) continue;
                    number = ev.Number;
                    var start = ev.Start;
                    // from two minutes before the start to five minutes past the return (ten minutes at least), three hours at most
                    double span = Math.Min(Math.Max(ev.BackAfterSec, 600) + 300, 10800);
                    var (first, last) = d.IndexRange(start.AddSeconds(-120), start.AddSeconds(span));
                    // A window with at most one sample cannot draw a line and is skipped.
                    if (last <= first) continue;
                    var xs = new List<double>();
                    var ys = new List<double>();
                    for (int z = first; z <= last; z++)
                    {
                        // x is counted from the episode start, so every episode is overlaid with
                        // its start at 0.
                        xs.Add((series.T[z] - start).TotalSeconds);
                        // Readings are shown as distance from the episode's normal level.
                        // Set-aside readings, and indices past the baseline's length, become gaps.
                        ys.Add(double.IsNaN(valid[z]) || z >= cr.Baseline.Length ? double.NaN : valid[z] - part.Normal);
                    }
                    // With one dataset the colour steps with the episode number, so dataset 0,
                    // episode 2 takes palette entry 2. With several datasets the next line
                    // replaces it with one colour per dataset, and the name gains the dataset's
                    // short name.
                    var colour = TraceChart.Palette[(ds[d] * 3 + number) % TraceChart.Palette.Length];
                    if (_study.Datasets.Count > 1) colour = TraceChart.Palette[ds[d] % TraceChart.Palette.Length];
                    traces.Add(new TraceChart.Trace
                    {
                        Name = (_study.Datasets.Count > 1 ? d.ShortName + " " : "") + "#" + number,
                        Unit = cr.Setup.Unit, Panel = panel, X = xs.ToArray(), Y = ys.ToArray(), Colour = colour, Thickness = 1.3,
                    });
                }
                // The zero line and the ±threshold lines are added once per panel, and only when
                // the channel matched an episode.
                if (done.Add(panel) && number > 0)
                {
                    lines.Add(new TraceChart.HLine { Panel = panel, Y = 0, Label = "normal level" });
                    lines.Add(new TraceChart.HLine { Panel = panel, Y = cr.Threshold, Label = "+" + TraceChart.Num(cr.Threshold) });
                    lines.Add(new TraceChart.HLine { Panel = panel, Y = -cr.Threshold, Label = "−" + TraceChart.Num(cr.Threshold) });
                }
            }
            return (traces, lines);
        }

        /// The Distributions view: one box plot for each selected channel — the box holds the interquartile range, the range line the 5th–95th spread, the mark the median.
        private List<BoxPlotView.Item> BoxItems(List<string> refs)
        {
            var items = new List<BoxPlotView.Item>();
            if (_result == null) return items;
            foreach (var a in AllChannels().Where(a => refs.Contains(a.Ref)))
            {
                var cr = _result.Of(a.Dataset, a.Setup.Key);
                // A channel with no result, or with fewer than 10 readings counted, is left out of
                // the plot.
                if (cr is null || cr.N < 10) continue;
                var v = a.Dataset.Valid(a.Setup.Key);
                items.Add(new BoxPlotView.Item
                {
                    Label = _study.LabelOf(a.Dataset, a.Setup), Unit = a.Setup.Unit, Colour = a.Color,
                    Min = cr.Min, P5 = cr.P5, Q1 = LabSignal.Percentile(v, 25), Median = cr.Median, Q3 = LabSignal.Percentile(v, 75), P95 = cr.P95, Max = cr.Max,
                    Level = cr.Typical, SetPoint = a.Setup.SetPoint, Low = a.Setup.Low, High = a.Setup.High,
                });
            }
            return items;
        }

        /// The Differences view: the paired comparisons that involve a ticked channel (all of them when none does).
        private (List<TraceChart.Trace>, List<TraceChart.HLine>, DateTime) DiffTraces(List<string> refs)
        {
            var traces = new List<TraceChart.Trace>();
            var lines = new List<TraceChart.HLine>();
            if (_result == null) return (traces, lines, DateTime.Today);
            // Only paired comparisons with at least one time point can be drawn.
            var paired = _result.Comparisons.Where(c => c.Paired && c.T.Length > 0).ToList();
            var chosen = paired.Where(c => refs.Contains(Study.Ref(c.A.Dataset, c.A.Setup)) || refs.Contains(Study.Ref(c.B.Dataset, c.B.Setup))).ToList();
            // When no comparison involves a ticked channel, including when nothing is ticked,
            // every paired comparison is shown.
            if (chosen.Count == 0) chosen = paired;
            if (chosen.Count == 0) return (traces, lines, DateTime.Today);
            // All comparisons share one origin, the earliest first time among those chosen, so
            // their x values line up.
            var origin = chosen.Min(c => c.T[0]);
            int k = 0; var done = new HashSet<string>();
            foreach (var c in chosen)
            {
                // Comparisons with the same unit share one panel. k steps through the palette once
                // per trace.
                var panel = "difference [" + c.Unit + "]";
                traces.Add(new TraceChart.Trace
                {
                    Name = _study.LabelOf(c.A.Dataset, c.A.Setup) + " − " + _study.LabelOf(c.B.Dataset, c.B.Setup),
                    Unit = c.Unit, Panel = panel, X = c.T.Select(t => (t - origin).TotalSeconds).ToArray(), Y = c.Diff, Colour = TraceChart.Palette[k++ % TraceChart.Palette.Length],
                });
                // The zero line goes on each panel once. Tolerance lines, though, are added for
                // every comparison that has a tolerance.
                if (done.Add(panel)) lines.Add(new TraceChart.HLine { Panel = panel, Y = 0, Label = "no difference" });
                if (c.Comparison.Tolerance is { } tol)
                {
                    lines.Add(new TraceChart.HLine { Panel = panel, Y = tol, Label = "+" + TraceChart.Num(tol), Limit = true });
                    lines.Add(new TraceChart.HLine { Panel = panel, Y = -tol, Label = "−" + TraceChart.Num(tol), Limit = true });
                }
            }
            return (traces, lines, origin);
        }

        /// The current view as a picture — drawn larger than the screen, for the clipboard and save-as.
        private BitmapSource CurrentPicture()
        {
            // The distributions tab renders the box plot at width 1200 and at least 300 high, and
            // the other tabs render the chart at 1400 × 680. Null means there is nothing to draw,
            // and callers must handle it.
            if (_visTab == "dist")
                return _visBox is null || _visBox.Count == 0 ? null : _visBox.ToBitmap(1200, (int)Math.Max(300, _visBox.PreferredHeight));
            return _visChart is null || _visChart.TraceCount == 0 ? null : _visChart.ToBitmap(1400, 680);
        }

        /// Put the picture on the clipboard — it retries briefly, since another program may hold it for a moment.
        private void CopyPicture()
        {
            var bmp = CurrentPicture();
            if (bmp is null) { Status("There is no picture to copy: tick some channels first."); return; }
            // Up to 10 attempts with a 60 ms pause after each failure, about 0.6 s at worst. Any
            // exception from the clipboard counts as busy.
            for (int attempt = 0; attempt < 10; attempt++)
            {
                // The first successful copy reports success and leaves the method, so the warning
                // below shows only after all attempts fail.
                try { Clipboard.SetImage(bmp); Notify.Success("Picture copied - paste it into Word, PowerPoint or an e-mail.", "Data Collation"); return; }
                catch { System.Threading.Thread.Sleep(60); }
            }
            Notify.Warning("The clipboard is busy (another program is using it). Please try again.", "Data Collation");
        }
    }
}
