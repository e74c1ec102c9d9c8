/*
 * Builds the study's report as an HTML fragment, styled inline, and a shorter plain-text copy
 * returned through the out parameter. The method first makes sure the analysis is current, then
 * appends sections in a fixed order: summary and findings, purpose, data and methods, validation,
 * per-channel figures, comparisons, events, pictures, conclusion, then instrument check. Each
 * section except purpose and conclusion depends on a flag in the study's report options. Only the
 * title block, summary, findings, purpose and conclusion also go into the plain text. The
 * instrument-check section may set a window flag and re-run the analysis, which swaps the result
 * held in the local `a`.
 */
namespace FENVETIA.UI.DataCollation
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Windows;
    using System.Windows.Controls;
    using FENVETIA.Core.DataCollation;
    using FENVETIA.Core.Utils;

    // ==================== The report ====================
    public sealed partial class DataCollationWindow : System.Windows.Window
    {
        /// <summary>HTML report text. The plain-text version comes back in <paramref name="plain"/>.</summary>
        public string BuildReport(out string plain)
        {
            // The analysis must be brought up to date before anything is read, because every
            // section below reads `_result` through `a`. `a` is refreshed only once more, in the
            // instrument-check section.
            this.EnsureAnalysed();
            var a = this._result; var o = this._study.Report;
            var h = new StringBuilder();      // HTML report
            var t = new StringBuilder();      // plain-text version
            // A name that is empty or only whitespace falls back to the fixed title.
            string title = this._study.Name.Trim().Length > 0 ? this._study.Name.Trim() : "Data Collation report";

            // HTML is inline CSS only, so the report reads the same on its own in a browser.
            int nData = this._study.Datasets.Count;
            // The date range needs at least one dataset, since Min and Max throw on an empty
            // sequence. It also needs at least one timestamp in each series, because of the
            // indexing into T.
            DateTime t0 = this._study.Datasets.Min(d => d.Series.T[0]);
            // Takes the last element of each series' time array, and the latest of these across
            // all logs.
            DateTime t1 = this._study.Datasets.Max(d => d.Series.T[d.Series.T.Length - 1]);
            // This opening div wraps the whole report and is closed only by the footer at the end.
            h.Append("<div style=\"font-family:'Segoe UI',Arial,sans-serif;color:#1d2733;max-width:1040px;font-size:14px;line-height:1.4\">");
            h.Append($"<h1 style=\"font-size:24px;margin:0 0 4px 0\">{Enc(title)}</h1>");
            // The singular "log" is used only when there is exactly one dataset: 1 gives "1 log",
            // 3 gives "3 logs".
            h.Append($"<div style=\"color:#5a6570;font-size:12px\">" +
                     $"{(this._study.Author.Trim().Length > 0 ? "Prepared by " + Enc(this._study.Author.Trim()) + " · " : "")}" +
                     $"{DateTime.Now:dd MMMM yyyy} · {nData} log{(nData == 1 ? "" : "s")}, {t0:dd/MM/yyyy HH:mm} to {t1:dd/MM/yyyy HH:mm} · Kolate Data Collation</div>");
            // The plain-text header carries the title, author and date, but not the log count or
            // time span shown in the HTML.
            t.AppendLine(title).AppendLine((this._study.Author.Length > 0 ? "Prepared by " + this._study.Author + " - " : "") + DateTime.Now.ToString("dd MMMM yyyy")).AppendLine();

            // In short
            if (o.Summary)
            {
                // The summary box and the findings table go in under the same Summary option.
                h.Append($"<div style=\"margin:14px 0;padding:12px 14px;border-left:6px solid #2d7df6;background:#f4f6f8\">" +
                         $"<div style=\"font-weight:700;font-size:15px;margin-bottom:4px\">In short</div>{Para(a.Summary)}</div>");
                t.AppendLine("In short").AppendLine(a.Summary).AppendLine();
                h.Append("<h2 style=\"font-size:17px;margin:22px 0 6px 0;border-bottom:2px solid #dde3e8;padding-bottom:3px\">What the data shows</h2><table style=\"border-collapse:collapse;width:100%;font-size:13px\">");
                t.AppendLine("What the data shows");
                // Each finding becomes one table row, with its severity word coloured by severity,
                // and one "- [word] title. detail" line in the plain text.
                foreach (var f in a.Findings)
                {
                    string sev = SevWord(f.Severity);
                    h.Append($"<tr><td style=\"padding:4px 8px;border-bottom:1px solid #e1e6ea;vertical-align:top;width:96px;font-weight:700;font-size:11px;color:{HexOf(SevColour(f.Severity))}\">{sev}</td>" +
                             $"<td style=\"padding:4px 8px;border-bottom:1px solid #e1e6ea;vertical-align:top\"><b>{Enc(f.Title)}</b><br/><span style=\"color:#444\">{Enc(f.Detail)}</span></td></tr>");
                    t.AppendLine($"- [{sev}] {f.Title}. {f.Detail}");
                }
                h.Append("</table>");
                t.AppendLine();
            }

            // Purpose
            if (this._study.Purpose.Trim().Length > 0)
            {
                // Purpose is written whenever the study has non-blank purpose text, whatever the
                // report options say.
                h.Append($"<h2 style=\"font-size:17px;margin:22px 0 6px 0;border-bottom:2px solid #dde3e8;padding-bottom:3px\">Purpose</h2>{Para(this._study.Purpose)}");
                t.AppendLine("Purpose").AppendLine(this._study.Purpose.Trim()).AppendLine();
            }

            // Methods
            if (o.Methods)
            {
                h.Append("<h2 style=\"font-size:17px;margin:22px 0 6px 0;border-bottom:2px solid #dde3e8;padding-bottom:3px\">Data and methods</h2>");
                // One row per dataset. The Source column shows "example (made-up)" or "pasted
                // table" for those source kinds, and otherwise only the file name of SourcePath.
                // Column index 7 (Rows) is passed to ReportTable in the index set.
                h.Append(ReportTable(new[] { "Log", "Group", "Instrument", "Location", "Source", "Period", "Reading every", "Rows" },
                    this._study.Datasets.Select(d => new[] { Enc(d.Name), Enc(d.Group), Enc(d.Instrument), Enc(d.Location),
                        Enc(d.SourceKind == "example" ? "example (made-up)" : d.SourceKind == "paste" ? "pasted table" : System.IO.Path.GetFileName(d.SourcePath)),
                        $"{d.Series.T[0]:dd/MM/yyyy HH:mm} to {d.Series.T[d.Series.T.Length - 1]:dd/MM/yyyy HH:mm} ({Enc(Dur(d.Series.Duration.TotalSeconds))})",
                        Enc(Dur(d.Series.Dt)), d.Series.Count.ToString("#,0") }), new HashSet<int> { 7 }));
                // One row per analysed channel, with decimals chosen per channel by
                // StudyAnalyzer.Decimals. The threshold is marked "(set)" when the channel has an
                // EventThreshold configured, and "(from the noise)" otherwise.
                h.Append(ReportTable(new[] { "Log", "Channel", "Position", "Measures", "Unit", "Set-point", "Limits", "Event threshold" },
                    a.Channels.Select(c => new[] { Enc(c.Dataset.ShortName), Enc(c.Setup.Name), Enc(c.Setup.Position), Enc(LabQuantity.Noun(c.Setup.Quantity)), Enc(c.Setup.Unit),
                        c.Setup.SetPoint.HasValue ? F(c.Setup.SetPoint.Value, StudyAnalyzer.Decimals(c)) : "-", Enc(c.Setup.LimitsText()),
                        "±" + F(c.Threshold, StudyAnalyzer.Decimals(c)) + (c.Setup.EventThreshold.HasValue ? " (set)" : " (from the noise)") })));
                // Only datasets whose notes are non-blank get a line, and the notes are trimmed.
                foreach (var d in this._study.Datasets.Where(d => d.Notes.Trim().Length > 0)) h.Append($"<p style=\"margin:0 0 6px 0\"><b>{Enc(d.Name)}:</b> {Enc(d.Notes.Trim())}</p>");
                h.Append($"<p style=\"color:#444;font-size:12.5px\">{Enc(MethodsText)}</p>");
            }

            // Validation
            if (o.Validation)
            {
                h.Append("<h2 style=\"font-size:17px;margin:22px 0 6px 0;border-bottom:2px solid #dde3e8;padding-bottom:3px\">Validation</h2>");

                // Every stretch that was set aside, whatever shape it came from.
                // The window lists these; a report that left them out could only be
                // correct until somebody deleted a range the automatic check had
                // found, and then it would read exactly as if the file had been
                // clean.
                var set = this._study.Datasets.SelectMany(d => d.Exclusions.Where(e => e.Active).Select(e => (d, e)))
                          .OrderBy(x => x.e.From).ToList();
                // The active exclusions from all datasets are merged into one list and sorted by
                // start time before this check.
                if (set.Count == 0) h.Append("<p>No readings were set aside.</p>");
                else
                {
                    h.Append("<p style=\"margin:0 0 4px 0\">These readings were set aside - left out of every figure, but kept in the data:</p>");
                    // Only the first 300 set-aside stretches are listed. Length adds one sampling
                    // interval because From and To are both readings: with From 10:00:00, To
                    // 10:00:50 and Dt 10 s, the length is 60 s, which covers six readings. An
                    // empty channel means the whole log. Otherwise the channel's display name is
                    // used, or the raw channel id when no match is found. Source "auto" is
                    // credited to the automatic check, and anything else to the analyst.
                    h.Append(ReportTable(new[] { "Log", "Channel", "From", "To", "Length", "Why", "Decided by" },
                        set.Take(300).Select(x => new[]
                        {
                            Enc(x.d.ShortName),
                            Enc(x.e.Channel.Length != 0 ? (x.d.Channel(x.e.Channel)?.Display ?? x.e.Channel) : "every channel"),
                            x.e.From.ToString("dd/MM HH:mm:ss"), x.e.To.ToString("dd/MM HH:mm:ss"),
                            Enc(Dur((x.e.To - x.e.From).TotalSeconds + x.d.Series.Dt)),
                            Enc(x.e.Reason), x.e.Source == "auto" ? "Kolate's check (accepted)" : "the analyst"
                        })));
                }
                // Inactive exclusions are listed in dataset order, unsorted, and capped at 100
                // rows.
                var kept = this._study.Datasets.SelectMany(d => d.Exclusions.Where(e => !e.Active).Select(e => (d, e))).ToList();
                if (kept.Count > 0)
                {
                    h.Append("<p style=\"margin:0 0 4px 0\">Flagged but kept (the analyst chose to use these readings):</p>" +
                             ReportTable(new[] { "Log", "Channel", "From", "To", "Flagged as" },
                                 kept.Take(100).Select(x => new[] { Enc(x.d.ShortName),
                                     Enc(x.e.Channel.Length != 0 ? (x.d.Channel(x.e.Channel)?.Display ?? x.e.Channel) : "every channel"),
                                     x.e.From.ToString("dd/MM HH:mm:ss"), x.e.To.ToString("dd/MM HH:mm:ss"), Enc(x.e.Reason) })));
                }
                // Only issues without a suggestion are listed here as other checks; issues that
                // carry a suggestion do not appear in this section.
                var iss = a.Issues.Where(i => i.Suggestion == null).ToList();
                if (iss.Count > 0) h.Append("<p style=\"margin:0 0 4px 0\">Other checks:</p><ul style=\"margin:0 0 8px 0\">" +
                    string.Join("", iss.Select(i => $"<li><b>{Enc(i.Dataset.ShortName)}:</b> {Enc(i.Title)}. {Enc(i.Detail)}</li>")) + "</ul>");
            }

            // Results per channel
            if (o.Results)
            {
                h.Append("<h2 style=\"font-size:17px;margin:22px 0 6px 0;border-bottom:2px solid #dde3e8;padding-bottom:3px\">Figures per channel</h2>");
                // With fewer than 10 readings used, the steady level, SD and min-to-max are shown
                // as "-". Trend prefers drift per day at one extra decimal, then the total change
                // over the log, then "-". The cycle cell falls back to a swing of 0 when
                // CycleSwing is null.
                h.Append(ReportTable(new[] { "Log", "Channel", "Readings used", "Steady level ± 95 % CI", "SD", "Set-point", "Offset", "In range", "Min to max", "Trend", "Cycle", "Events" },
                    a.Channels.Select(c =>
                    {
                        int nd = StudyAnalyzer.Decimals(c); string u = Enc(c.Setup.Unit);
                        return new[] { Enc(c.Dataset.ShortName), Enc(c.Setup.Display), c.N.ToString("#,0") + (c.NSetAside > 0 ? $" ({c.NSetAside:#,0} set aside)" : ""),
                            c.N < 10 ? "-" : $"{F(c.Typical, nd)} ± {F(c.CiHalf, nd)} {u}", c.N < 10 ? "-" : F(c.TypicalSd, nd), c.Setup.SetPoint.HasValue ? F(c.Setup.SetPoint.Value, nd) : "-",
                            c.Offset.HasValue ? F(c.Offset.Value, nd, true) : "-", c.InRangePct.HasValue ? F(c.InRangePct.Value, 1) + " %" : "-",
                            c.N < 10 ? "-" : F(c.Min, nd) + " to " + F(c.Max, nd),
                            c.DriftPerDay.HasValue ? F(c.DriftPerDay.Value, nd + 1, true) + " ± " + F(c.DriftCiHalfPerDay ?? 0, nd + 1) + " per day"
                                : (c.TotalChange.HasValue ? F(c.TotalChange.Value, nd, true) + " over the log" : "-"),
                            c.CyclePeriodSec.HasValue ? "every " + Enc(Dur(c.CyclePeriodSec.Value)) + ", swing " + F(c.CycleSwing ?? 0, nd) : "-",
                            c.Events.Count.ToString() };
                    }), new HashSet<int> { 2, 3, 4, 5, 6, 7, 11 }));
            }

            // Comparisons
            if (o.Comparisons && a.Comparisons.Count > 0)
            {
                // This section is skipped entirely when there are no comparisons, even if the
                // option is on.
                h.Append("<h2 style=\"font-size:17px;margin:22px 0 6px 0;border-bottom:2px solid #dde3e8;padding-bottom:3px\">Comparisons</h2><ul style=\"margin:0 0 8px 0\">");
                foreach (var c in a.Comparisons) h.Append($"<li style=\"margin-bottom:4px\">{Enc(c.Words)}</li>");
                h.Append("</ul>");
            }

            // Events
            if (o.Events && a.Events.Count > 0)
            {
                // The heading counts every event, but the table lists only the first 200. Column
                // index 1 (the event number) goes in the index set.
                h.Append($"<h2 style=\"font-size:17px;margin:22px 0 6px 0;border-bottom:2px solid #dde3e8;padding-bottom:3px\">Events ({a.Events.Count})</h2>");
                h.Append(ReportTable(new[] { "Log", "#", "Started", "Change", "Furthest value", "Back to normal after", "Slowest" },
                    a.Events.Take(200).Select(e => new[] { Enc(e.Dataset.ShortName), e.Number.ToString(), e.Start.ToString("dd/MM HH:mm:ss"), e.Direction,
                        Enc(string.Join(", ", e.Parts.Select(p => $"{p.Name} {TraceChart.Num(p.Peak)} {p.Unit}"))),
                        e.AllRecovered ? Enc(Dur(e.BackAfterSec)) : "not back by the end", Enc(e.Slowest) }), new HashSet<int> { 1 }));
            }

            // ---- Pictures: drawn from the same data as the screen displays,
            // each rendered 1000 px wide.
            int nFig = 0;
            // Every figure is built inside one try. An exception stops the remaining figures, but
            // figures already appended stay, and the report carries on to the conclusion after the
            // error is logged.
            try
            {
                // Each log gets its own time figure.
                if (o.FigTime)
                {
                    // One figure per log over time, with set-aside shading, events
                    // and set-points included.
                    foreach (var d in this._study.Datasets)
                    {
                        // Only the included channels of each log are drawn. A log with none is
                        // skipped, and it uses no figure number.
                        var keys = d.Included.Select(c => Study.Ref(d, c)).ToList();
                        if (keys.Count == 0) continue;
                        var (traces, bands, lines, start, xk) = TimeTraces(keys, false, true, true);
                        // The bitmap height grows with the number of distinct panels: two panels
                        // give 130 + 170 × 2 = 470 px.
                        int panes = traces.Select(tr => tr.Panel).Distinct().Count();
                        var tc = new TraceChart();
                        tc.SetData(traces, bands, lines, xk, start);
                        // The Pictures heading goes in only before the first figure. Each figure
                        // block repeats this test because any of them can turn out to be first.
                        if (nFig == 0) h.Append("<h2 style=\"font-size:17px;margin:22px 0 6px 0;border-bottom:2px solid #dde3e8;padding-bottom:3px\">Pictures</h2>");
                        h.Append(Img(tc.ToBitmap(1000, 130 + 170 * panes), d.Name, 1000));
                        // The pre-increment numbers figures consecutively across all figure kinds,
                        // so numbering has no gaps when a kind is skipped.
                        h.Append($"<p style=\"color:#5a6570;font-size:12px;margin:2px 0 14px 0\">Figure {++nFig}. {Enc(d.Name)} over time. " +
                                 $"Grey = set aside; amber = events (numbered); dotted = set-point; dashed red = limits.</p>");
                    }
                }

                if (o.FigDistribution)
                {
                    // Distribution per channel -- the box-and-whisker the lab report
                    // needs for treatments, instead of a column of averages.
                    var bi = BoxItems(this.AllChannels().Select(s => s.Item3).ToList());
                    // No distribution figure is drawn when BoxItems returns nothing for the
                    // channels.
                    if (bi.Count > 0)
                    {
                        var bp = new BoxPlotView(); bp.SetData(bi);
                        if (nFig == 0) h.Append("<h2 style=\"font-size:17px;margin:22px 0 6px 0;border-bottom:2px solid #dde3e8;padding-bottom:3px\">Pictures</h2>");
                        // The height follows the plot's preferred height but never drops below 240
                        // px.
                        h.Append(Img(bp.ToBitmap(1000, (int)Math.Max(240, bp.PreferredHeight)), "distributions", 1000));
                        h.Append($"<p style=\"color:#5a6570;font-size:12px;margin:2px 0 14px 0\">Figure {++nFig}. Distributions of the readings used. " +
                                 "Box = middle half, whiskers = 5th to 95th percentile, dots = min and max, ◆ = steady level, dotted = set-point, red = limits.</p>");
                    }
                }

                // The event overlay needs both its option and at least one event.
                if (o.FigEvents && a.Events.Count > 0)
                {
                    var (traces, grids) = this.EventTraces(this.AllChannels().Select(s => s.Item3).ToList());
                    if (traces.Count > 0)
                    {
                        int panes = traces.Select(tr => tr.Panel).Distinct().Count();
                        // The legend is shown only when there are 12 traces or fewer.
                        var tc = new TraceChart { ShowLegend = traces.Count <= 12 };
                        // The x-axis is in minutes with DateTime.MinValue as the start, because
                        // each event is drawn from its own start rather than on a shared clock.
                        tc.SetData(traces, null, grids, TraceChart.XKind.Minutes, DateTime.MinValue);
                        if (nFig == 0) h.Append("<h2 style=\"font-size:17px;margin:22px 0 6px 0;border-bottom:2px solid #dde3e8;padding-bottom:3px\">Pictures</h2>");
                        h.Append(Img(tc.ToBitmap(1000, 130 + 160 * panes), "events overlaid", 1000));
                        h.Append($"<p style=\"color:#5a6570;font-size:12px;margin:2px 0 14px 0\">Figure {++nFig}. Every event from its own start, as the change from the normal level. " +
                                 "Dotted = the event threshold: back inside it = back to normal.</p>");
                    }
                }

                // The difference figure is drawn only when at least one comparison is paired. An
                // empty list is passed to DiffTraces.
                if (o.FigDifference && a.Comparisons.Any(c => c.Paired))
                {
                    var (traces, grids, start) = this.DiffTraces(new List<string>());
                    if (traces.Count > 0)
                    {
                        int panes = traces.Select(tr => tr.Panel).Distinct().Count();
                        var tc = new TraceChart();
                        tc.SetData(traces, null, grids, TraceChart.XKind.Clock, start);
                        if (nFig == 0) h.Append("<h2 style=\"font-size:17px;margin:22px 0 6px 0;border-bottom:2px solid #dde3e8;padding-bottom:3px\">Pictures</h2>");
                        // The height uses the same rule as the time figures: 130 px plus 170 px
                        // per panel.
                        h.Append(Img(tc.ToBitmap(1000, 130 + 170 * panes), "differences", 1000));
                        h.Append($"<p style=\"color:#5a6570;font-size:12px;margin:2px 0 14px 0\">Figure {++nFig}. Differences reading by reading. Dotted = no difference; dashed red = the allowed difference.</p>");
                    }
                }
            }
            catch (Exception ex) { Logger.Log("[Collation] report picture failed: " + ex.Message); }

            // Conclusion
            string conc = this._study.Conclusion.Trim().Length > 0 ? this._study.Conclusion.Trim() : a.Summary;
            // The conclusion is always written. When the study's conclusion is blank, the analysis
            // summary is used instead.
            h.Append($"<h2 style=\"font-size:17px;margin:22px 0 6px 0;border-bottom:2px solid #dde3e8;padding-bottom:3px\">Conclusion</h2>{Para(conc)}");
            t.AppendLine("Conclusion").AppendLine(conc).AppendLine();

            // Instrument check. Pulled forward when the report is built, so the
            // section is real however the study was opened -- the window does not
            // analyse an instrument check on load, and a report that left the
            // section out of a study nobody had opened would be wrong by omission.
            if (o.InstrumentChecks)
            {
                // The flag stays set on the window after the report is built, so later analyses
                // keep including the instrument check. `a` is reassigned here so the lookups below
                // read the fresh result.
                if (!this._wantInstrumentCheck) { this._wantInstrumentCheck = true; this._stale = true; this.EnsureAnalysed(); a = this._result; }
                h.Append("<h2 style=\"font-size:17px;margin:22px 0 6px 0;border-bottom:2px solid #dde3e8;padding-bottom:3px\">Instrument check</h2>");
                foreach (var d in this._study.Datasets)
                {
                    // Datasets that have no instrument-check result are left out of this section.
                    if (!a.InstrumentChecks.TryGetValue(d.Id, out var lab)) continue;
                    // A verdict of Severity.Info is shown as "SUMMARY"; any other verdict goes
                    // through LabResult.VerdictWord.
                    h.Append($"<p style=\"margin:6px 0 2px 0\"><b>{Enc(d.Name)}</b> - {Enc(lab.Profile.Name)}: <b>{(lab.Verdict == Severity.Info ? "SUMMARY" : LabResult.VerdictWord(lab.Verdict))}</b>. {Enc(lab.Headline)}</p><ul style=\"margin:0 0 6px 0\">");
                    foreach (var f in lab.Findings) h.Append($"<li>{Enc(f.Title)}. <span style=\"color:#555\">{Enc(f.Detail)}</span></li>");
                    h.Append("</ul>");
                }
            }

            // The footer closes the outer div opened at the start of the report.
            h.Append($"<p style=\"color:#888;font-size:11px;margin-top:18px\">Made with Kolate Data Collation on {DateTime.Now:dd/MM/yyyy HH:mm}. " +
                     "The readings themselves were not changed: set-aside readings are only left out of the figures.</p></div>");
            // The plain text is complete at this point. No text is added to it for the methods,
            // validation, results, comparisons, events, pictures or instrument-check sections.
            plain = t.ToString();
            return h.ToString();
        }
    }
}
