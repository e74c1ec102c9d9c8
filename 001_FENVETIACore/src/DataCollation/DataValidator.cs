using System;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;

namespace FENVETIA.Core.DataCollation;

/// <summary>
/// Looks at a logger download by itself and reports the problems that make it not what it should be, AFTER the
/// readings have been normalized and BEFORE any figure is calculated.
///
/// Everything it can be sure about is fixed for good when the file is opened (a broken column marked empty, an
/// error code, a number written with a comma, a time that is not really a time) - see <see cref="LabReader"/>. What
/// is left here is all a matter of judgement, and so it is suggestions, never a change made to the readings: each
/// one is a date range a person can apply with "Exclude from calculation", which acts on exactly that time and
/// channel and is written out with its reason. A sensor warming up for the first few minutes, or reading "100 %"
/// from condensation on a cold probe, is a fact about the readings (it goes in the report), but whether it belongs
/// in the figures is the person's calculation.
///
/// Wherever a threshold or a window depends on how long the log is, it is scaled: this package is used for a log of
/// anything from a few minutes to days, and for channels in °C, °F, Kelvin, %RH, ppm, m/s ... so the tests are
/// about the shape of the readings rather than fixed numbers, and are local to the reading they are about - a value
/// that is impossible cannot make the rest of the conditions look normal.
/// </summary>
public static class DataValidator
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static System.Collections.Generic.List<ValidationIssue> Validate(Dataset d)
    {
        var issues = new System.Collections.Generic.List<ValidationIssue>();
        var s = d.Series;
        int n = s.Count;
        // With fewer than two rows nothing is reported, existing exclusions are left untouched,
        // and Validated stays unset.
        if (n < 2) return issues;
        double dt = s.Dt;
        double durSec = s.Duration.TotalSeconds;

        var suggestions = new System.Collections.Generic.List<(ValidationIssue, Exclusion)>();

        /* ---------- the log itself ------------------------------------------------------------------------ */

        int backwards = 0;
        // <= counts equal time stamps as well as ones going back.
        for (int i = 1; i < n; i++) if (s.T[i] <= s.T[i - 1]) backwards++;
        if (backwards > 0) issues.Add(new ValidationIssue
        {
            Kind = IssueKind.TimeOrder,
            Severity = Severity.Check,
            Dataset = d,
            From = s.T[0],
            To = s.T[^1],
            Count = backwards,
            Title = $"{backwards} repeated or backwards time stamp{(backwards == 1 ? "" : "s")}",
            Detail = "Two readings share a time, or the clock went back (a daylight-saving change, or two logs joined). " +
                     "Results that depend on time spacing may be slightly off."
        });

        var gaps = LabSignal.Gaps(s.T, dt);
        if (gaps.Count > 0)
        {
            double lost = gaps.Sum(g => g.Seconds);
            var worst = gaps.OrderByDescending(g => g.Seconds).First();
            issues.Add(new ValidationIssue
            {
                Kind = IssueKind.Gap,
                Severity = lost > durSec * 0.02 ? Severity.Check : Severity.Info,
                Dataset = d,
                From = s.T[worst.I0],
                To = s.T[worst.I1],
                Count = gaps.Count,
                Title = $"The logger stopped {Times(gaps.Count)}",
                Detail = $"{LabAnalyzer.Dur(lost)} without readings in all; the longest gap {LabAnalyzer.Dur(worst.Seconds)} " +
                         $"from {s.T[worst.I0].ToString("dd/MM HH:mm", Inv)}. Nothing is known about those times; they are not filled in."
            });
        }

        if (durSec < 60 * 60)
        {
            issues.Add(new ValidationIssue
            {
                Kind = IssueKind.ShortLog,
                Severity = Severity.Info,
                Dataset = d,
                From = s.T[0],
                To = s.T[^1],
                Title = "A short log",
                Detail = LabAnalyzer.Dur(durSec) + " of readings: trends and cycles need longer logs, so they are not judged."
            });
        }

        /* ---------- each channel, time by time -------------------------------------------------------------- */

        foreach (var ch in d.Included)
        {
            var raw = d.Raw(ch.Key);
            var v = raw.V;
            string unit = ch.Unit;

            int missing = v.Count(double.IsNaN);
            if (missing > 0) issues.Add(new ValidationIssue
            {
                Kind = IssueKind.Missing,
                Severity = missing > n * 0.05 ? Severity.Check : Severity.Info,
                Dataset = d,
                Channel = ch.Key,
                From = s.T[0],
                To = s.T[^1],
                Count = missing,
                Title = $"{ch.Display}: {missing:#,0} empty reading{(missing == 1 ? "" : "s")}",
                Detail = F(missing * 100.0 / n, 1) + " % of the rows have no value for this channel. They are left out of every figure."
            });

            double res = CollationMath.Resolution(v);
            var (lo, hi, width) = WorkingBand(v, res);

            // A NaN band means fewer than 10 usable readings in the middle stretch. Logs under 30
            // minutes are too short to tell settling from the conditions.
            if (double.IsFinite(lo) && durSec >= 30 * 60)
            {
                // The window is 5 % of the log, clamped to 10 minutes .. 2 hours, in readings, and
                // at least 5. For a 24 h log at 60 s, 4320 s / 60 gives 72. For a 30 min log at 10
                // s, 90 s is raised to 600 s, which gives 60.
                int keep = Math.Max(5, (int)Math.Round(Math.Clamp(0.05 * durSec, 10 * 60, 2 * 60 * 60) / dt));

                int settle = SettleIndex(v, lo, hi, width, keep);
                if (settle > 0)
                {
                    var excl = new Exclusion
                    {
                        From = s.T[0],
                        To = s.T[settle - 1],
                        Channel = ch.Key,
                        Source = "auto",
                        Check = IssueKind.Settling.ToString(),
                        Reason = $"Probe settling: reached its working range ({F(lo, 2)} to {F(hi, 2)} {unit}) at {s.T[settle].ToString("dd/MM HH:mm", Inv)}"
                    };
                    var issue = new ValidationIssue
                    {
                        Kind = IssueKind.Settling,
                        Severity = Severity.Check,
                        Dataset = d,
                        Channel = ch.Key,
                        From = excl.From,
                        To = excl.To,
                        Count = settle,
                        Title = $"{ch.Display}: settling for the first {LabAnalyzer.Dur((s.T[settle] - s.T[0]).TotalSeconds)}",
                        Detail = $"It started at {F(First(v), 2)} {unit} and only stayed in its working range ({F(lo, 2)} to {F(hi, 2)} {unit}) from " +
                                 $"{s.T[settle].ToString("dd/MM HH:mm", Inv)}. Those first readings describe the probe " +
                                 $"{(First(v) < lo ? "warming up" : "cooling down")}, not the {Thing(d)}."
                    };
                    // The settling issue is added to suggestions before Reconcile, which sets
                    // issue.Suggestion from it.
                    suggestions.Add((issue, excl));
                    issues.Add(issue);
                }

                int remove = RemovalIndex(v, lo, hi, width, keep);
                if (remove < n)
                {
                    var excl = new Exclusion
                    {
                        From = s.T[remove],
                        To = s.T[^1],
                        Channel = ch.Key,
                        Source = "auto",
                        Check = IssueKind.Removal.ToString(),
                        Reason = $"Probe taken out at the end (left its working range at {s.T[remove].ToString("dd/MM HH:mm:ss", Inv)})"
                    };
                    var issue = new ValidationIssue
                    {
                        Kind = IssueKind.Removal,
                        Severity = Severity.Check,
                        Dataset = d,
                        Channel = ch.Key,
                        From = excl.From,
                        To = excl.To,
                        Count = n - remove,
                        Title = $"{ch.Display}: probe taken out - the last {LabAnalyzer.Dur((s.T[^1] - s.T[remove]).TotalSeconds)}",
                        Detail = $"From {s.T[remove].ToString("dd/MM HH:mm:ss", Inv)} it moves away from its working range to {F(Last(v), 2)} {unit} and " +
                                 "does not come back: the probe was removed or the logger stopped."
                    };
                    suggestions.Add((issue, excl));
                    issues.Add(issue);
                }
            }

            // Arms are tried in order, so the Kelvin case must stay above the general temperature
            // one. A unit with 'K' and no '°' is taken as Kelvin, where only negative values are
            // impossible.
            Func<double, bool>? bad = ch.Quantity switch
            {
                Quantity.Humidity => x => x > 100 || x < 0,
                // a gas reading not in ppm is a percentage: from 0 (allowing a tiny negative round-off) to 100
                Quantity.Gas when !unit.ToLowerInvariant().Contains("ppm") => x => x < -0.05 || x > 100,
                Quantity.Temperature when unit.Contains('K') && !unit.Contains('°') => x => x < 0,
                Quantity.Temperature => x => x < -273.15,
                Quantity.Speed => x => x < 0,
                _ => null
            };
            if (bad != null)
            {
                // NaN rows never count as impossible. They are reported only as empty readings.
                var runs = Runs(v, i => !double.IsNaN(v[i]) && bad(v[i]));
                if (runs.Count > 0)
                {
                    int count = runs.Sum(r => r.I1 - r.I0 + 1);
                    // This is the bad reading of largest magnitude, with its sign kept. It names
                    // the issue, while each run's own reason quotes that run's first value.
                    double worst = runs.SelectMany(r => Enumerable.Range(r.I0, r.I1 - r.I0 + 1)).Select(i => v[i]).OrderByDescending(Math.Abs).First();
                    var issue = new ValidationIssue
                    {
                        Kind = IssueKind.Impossible,
                        Severity = Severity.Fail,
                        Dataset = d,
                        Channel = ch.Key,
                        From = s.T[runs[0].I0],
                        To = s.T[runs[^1].I1],
                        Count = count,
                        Title = $"{ch.Display}: {count} impossible reading{(count == 1 ? "" : "s")} ({F(worst, 2)} {unit})",
                        // what this usually IS, so the detail names the cause rather than restating the threshold
                        Detail = $"A {LabQuantity.Noun(ch.Quantity)} of {F(worst, 2)} {unit} cannot be real, from " +
                                 $"{s.T[runs[0].I0].ToString("dd/MM HH:mm", Inv)}." +
                                 (ch.Quantity == Quantity.Humidity && worst > 100
                                    ? " Readings just above 100 % usually mean water condensed on a probe colder than the air (when it was first put in)."
                                    : "") +
                                 " They are set aside rather than averaged in."
                    };
                    issues.Add(issue);
                    // One exclusion is made per run of consecutive bad readings. The issue itself
                    // spans from the first run's start to the last run's end.
                    foreach (var r in runs)
                    {
                        var excl = new Exclusion
                        {
                            From = s.T[r.I0],
                            To = s.T[r.I1],
                            Channel = ch.Key,
                            Source = "auto",
                            Check = IssueKind.Impossible.ToString(),
                            Reason = $"Impossible {LabQuantity.Noun(ch.Quantity)} ({F(v[r.I0], 2)} {unit})"
                        };
                        suggestions.Add((issue, excl));
                    }
                }
            }

            var spikes = Spikes(v, res);
            if (spikes.Count > 0)
            {
                var issue = new ValidationIssue
                {
                    Kind = IssueKind.Spike,
                    Severity = Severity.Check,
                    Dataset = d,
                    Channel = ch.Key,
                    From = s.T[spikes[0]],
                    To = s.T[spikes[^1]],
                    Count = spikes.Count,
                    Title = $"{ch.Display}: {spikes.Count} single-reading spike{(spikes.Count == 1 ? "" : "s")}",
                    Detail = $"A reading far from both of its neighbours, first at {s.T[spikes[0]].ToString("dd/MM HH:mm:ss", Inv)} " +
                             $"({F(v[spikes[0]], 2)} {unit}). Real changes take more than one reading; a spike is usually electrical noise or a loose connection."
                };
                issues.Add(issue);
                foreach (var i in spikes)
                {
                    var excl = new Exclusion
                    {
                        From = s.T[i],
                        To = s.T[i],
                        Channel = ch.Key,
                        Source = "auto",
                        Check = IssueKind.Spike.ToString(),
                        Reason = $"Single-reading spike ({F(v[i], 2)} {unit})"
                    };
                    suggestions.Add((issue, excl));
                }
            }

            var (flat0, flat1) = LongestFlat(v);
            if (flat1 > flat0)
            {
                double secs = (s.T[flat1] - s.T[flat0]).TotalSeconds;
                double sd = LabSignal.Basic(v, 0, -1).Sd; // how much this reading really moved in the log
                // The run must last at least an hour and at least a quarter of the log, which is 2
                // h for an 8 h log. The channel's SD must also exceed 5 resolution steps, so a
                // channel that barely moves anywhere is not reported.
                if (secs >= Math.Max(1 * 3600, durSec * 0.25) && sd > 5 * Math.Max(res, 1e-9))
                {
                    issues.Add(new ValidationIssue
                    {
                        Kind = IssueKind.FlatLine,
                        Severity = Severity.Check,
                        Dataset = d,
                        Channel = ch.Key,
                        From = s.T[flat0],
                        To = s.T[flat1],
                        Count = flat1 - flat0 + 1,
                        Title = $"{ch.Display}: exactly {F(v[flat0], 3)} {unit} for {LabAnalyzer.Dur((s.T[flat1] - s.T[flat0]).TotalSeconds)}",
                        Detail = $"From {s.T[flat0].ToString("dd/MM HH:mm", Inv)} the reading did not change at all, although it varies elsewhere in the log. " +
                                 "A stuck sensor or a frozen logger does this; check before trusting that stretch."
                    });
                }
            }
        }

        Reconcile(d, suggestions);
        d.Validated = true;
        return issues;
    }

    /* ---------- what may be done automatically ------------------------------------------------------------- */

    /// <summary>
    /// Merges the new suggestions with what the validation wrote last time: rows it placed itself (source "auto")
    /// are re-made rather than stacked, so "Analyse" can be pressed again; rows added by hand are left alone. A
    /// suggestion the new run also makes adopts the row already there and updates its range and reason, so the
    /// report shows what was actually applied.
    /// </summary>
    static void Reconcile(Dataset d, System.Collections.Generic.List<(ValidationIssue Issue, Exclusion Suggested)> suggestions)
    {
        // This is a snapshot taken before new rows are added, so rows made in this run are never
        // matched as old ones.
        var old = d.Exclusions.Where(e => e.Source == "auto").ToList();
        var matched = new System.Collections.Generic.HashSet<Exclusion>();
        double tol = Math.Max(2 * d.Series.Dt, 1);
        foreach (var (issue, ex) in suggestions)
        {
            // Settling and Removal rows are matched on check and channel alone, because each
            // channel gets at most one of each and its start may move between runs. Other checks
            // must also start within tol, which is the larger of two sample intervals and one
            // second. The matched set lets one old row be adopted by only one suggestion.
            var existing = old.FirstOrDefault(o => !matched.Contains(o) && o.Check == ex.Check && o.Channel == ex.Channel &&
                                                   (ex.Check == "Settling" || ex.Check == "Removal" || Math.Abs((o.From - ex.From).TotalSeconds) <= tol));
            if (existing != null)
            {
                matched.Add(existing);
                existing.From = ex.From;
                existing.To = ex.To;
                existing.Reason = ex.Reason;
                // ??= keeps the first exclusion as the issue's Suggestion, since impossible and
                // spike issues can carry several. An adopted row keeps its Active value, so only
                // new rows are switched on.
                issue.Suggestion ??= existing;
            }
            else
            {
                ex.Active = true;
                d.Exclusions.Add(ex);
                matched.Add(ex);
                issue.Suggestion ??= ex;
            }
        }
        // automatic rows this run did not make again are no longer suggested
        d.Exclusions.RemoveAll(e => e.Source == "auto" && !matched.Contains(e));
    }

    /* ---------- the probe settling and being taken out ------------------------------------------------------ */

    /// <summary>
    /// The working range of a channel: where its readings sit most of the time, between the 10th and 90th
    /// percentile of the middle of the log (started and stopped at its extremes must not decide it). Returns NaN
    /// bounds if there is nothing to judge from.
    /// </summary>
    public static (double Lo, double Hi, double Width) WorkingBand(double[] v, double res)
    {
        int n = v.Length;
        var m = new System.Collections.Generic.List<double>();
        // Only the stretch from 40 % to 90 % of the rows is used, so settling at the start and
        // removal at the end cannot shift the band. With n = 1000 that is rows 400..899.
        for (int i = (int)(n * 0.40); i < (int)(n * 0.90); i++) if (!double.IsNaN(v[i])) m.Add(v[i]);
        if (m.Count < 10) return (double.NaN, double.NaN, double.NaN);
        double lo = LabSignal.Percentile(m, 10), hi = LabSignal.Percentile(m, 90);
        // The width is at least 3 resolution steps, and 1 % of |lo| (or 1e-6) when that is still
        // 0. The band is padded by half a width on each side. For p10 = 20, p90 = 22 and res =
        // 0.1, the width is 2 and the band is 19..23.
        double width = Math.Max(hi - lo, 3 * res);
        if (width <= 0) width = Math.Max(Math.Abs(lo) * 0.01, 1e-6);
        return (lo - 0.5 * width, hi + 0.5 * width, width);
    }

    /// <summary>
    /// How far into the log the probe sat at its first reading before it reached its working range - the first
    /// time a window holds at least 90 % of its readings in <paramref name="lo"/>..<paramref name="hi"/>, the
    /// window being kept wide enough to tell the probe arriving in range from a brief pass through it. 0 when the
    /// first reading is already in range (a probe sealed in the bag) or never settles at all.
    /// </summary>
    public static int SettleIndex(double[] v, double lo, double hi, double w, int keep)
    {
        int n = v.Length;
        double first = First(v);
        // && binds before ||, so this returns 0 when the first value is NaN or lies within two
        // widths of the band. With band 19..23 and width 2, a first reading between 15 and 27
        // counts as already settled.
        if (double.IsNaN(first) || first >= lo - 2 * w && first <= hi + 2 * w) return 0;
        var pre = InsidePrefix(v, lo, hi);
        for (int i = 0; i + keep <= n; i++)
        {
            if (double.IsNaN(v[i]) || v[i] < lo || v[i] > hi) continue;
            // The window is [i, i+keep) and starts on an in-range reading. A settle point after 40
            // % of the log is dropped, because the working band itself was taken from 40 %
            // onwards.
            if (pre[i + keep] - pre[i] >= 0.9 * keep)
                return i <= 0.40 * n ? i : 0;
        }
        return 0;
    }

    /// <summary>
    /// The first time from the end the probe has been out of its working range and stayed out to the end - taken
    /// out at the end of the logging, so what it then reads says nothing about the conditions. n when nothing was
    /// taken out; left to the operator when its reading never comes back.
    /// </summary>
    public static int RemovalIndex(double[] v, double lo, double hi, double w, int keep)
    {
        int n = v.Length;
        double last = Last(v);
        if (double.IsNaN(last) || last >= lo - 2 * w && last <= hi + 2 * w) return n;
        var pre = InsidePrefix(v, lo, hi);
        for (int i = n - 1; i >= keep; i--)
        {
            if (double.IsNaN(v[i]) || v[i] < lo || v[i] > hi) continue;
            // The window is (i+1-keep .. i] and ends on an in-range reading, so the out-of-range
            // tail starts at i+1. It is reported only when that tail is at most 20 % of the log.
            // The loop stops at keep, so the window never reaches before index 0.
            if (pre[i + 1] - pre[i + 1 - keep] >= 0.9 * keep)
                return n - (i + 1) <= 0.20 * n ? i + 1 : n;
        }
        return n;
    }

    static int[] InsidePrefix(double[] v, double lo, double hi)
    {
        var t = new int[v.Length + 1];
        // t[k] is the number of in-range, non-NaN readings among the first k, so the count for
        // readings a..b-1 is t[b] - t[a].
        for (int i = 0; i < v.Length; i++) t[i + 1] = t[i] + (!double.IsNaN(v[i]) && v[i] >= lo && v[i] <= hi ? 1 : 0);
        return t;
    }

    /* ---------- single-reading spikes ------------------------------------------------------------------------ */

    /// <summary>
    /// Readings far from BOTH of their neighbours, with the neighbours agreeing: a real change is walked through
    /// over more than one reading, a spike is one value out. 2 % of the 1 to 99 percentile span is a floor on the
    /// threshold, so an ordinary step of the channel is not a "spike"; this only has to catch a reading that is
    /// clearly not part of either side.
    /// </summary>
    public static System.Collections.Generic.List<int> Spikes(double[] v, double res)
    {
        var spikes = new System.Collections.Generic.List<int>();
        int n = v.Length;
        // At least 5 rows and 5 usable steps are needed before a robust SD means anything.
        if (n < 5) return spikes;
        var steps = new System.Collections.Generic.List<double>(n);
        for (int i = 1; i < n; i++) if (!double.IsNaN(v[i]) && !double.IsNaN(v[i - 1])) steps.Add(v[i] - v[i - 1]);
        if (steps.Count < 5) return spikes;
        double sd = CollationMath.RobustSd(steps);
        double p1 = LabSignal.Percentile(v, 1), p99 = LabSignal.Percentile(v, 99);
        // The threshold is the largest of 10 robust SDs of the reading-to-reading steps, 5
        // resolution steps, and 2 % of the 1..99 percentile span.
        double thr = Math.Max(Math.Max(10 * sd, 5 * res), 0.02 * (p99 - p1));
        // The negated test also returns on NaN, not only on 0.
        if (!(thr > 0)) return spikes;
        for (int i = 1; i < n - 1; i++)
        {
            double a = v[i - 1], b = v[i], c = v[i + 1];
            if (double.IsNaN(a) || double.IsNaN(b) || double.IsNaN(c)) continue;
            double down = b - a, up = b - c;
            // Both steps must exceed thr in the same direction, and the neighbours must agree
            // within thr/2. With thr = 1, the values 20.0, 23.5, 20.2 give steps 3.5 and 3.3 and a
            // neighbour difference of 0.2, which counts as a spike.
            if (Math.Abs(down) > thr && Math.Abs(up) > thr && Math.Sign(down) == Math.Sign(up) && Math.Abs(c - a) < thr / 2) spikes.Add(i);
        }
        return spikes;
    }

    static (int Start, int End) LongestFlat(double[] v)
    {
        int p0 = 0, p1 = 0, cur = 0;
        for (int i = 1; i < v.Length; i++)
        {
            // cur is the start of the current run of equal values. The strict > keeps the earliest
            // of equally long runs, and (0, 0) means no two neighbours were equal.
            if (!double.IsNaN(v[i]) && v[i] == v[i - 1]) { if (i - cur > p1 - p0) { p0 = cur; p1 = i; } }
            else cur = i;
        }
        return (p0, p1);
    }

    static System.Collections.Generic.List<Span> Runs(double[] v, Func<int, bool> test)
    {
        var res = new System.Collections.Generic.List<Span>();
        for (int i = 0; i < v.Length;)
        {
            if (!test(i)) { i++; continue; }
            // Runs are maximal, and I1 is inclusive.
            int j = i; while (j < v.Length && test(j)) j++;
            res.Add(new Span { I0 = i, I1 = j - 1 });
            i = j;
        }
        return res;
    }

    static double First(double[] v) { foreach (var x in v) if (!double.IsNaN(x)) return x; return double.NaN; }
    static double Last(double[] v) { for (int i = v.Length - 1; i >= 0; i--) if (!double.IsNaN(v[i])) return v[i]; return double.NaN; }
    static string Times(int n) => n == 1 ? "once" : n == 2 ? "twice" : $"{n} times";
    static string F(double v, int dec) => LabAnalyzer.F(v, dec, false);

    /// <summary>
    /// What is being measured, for a sentence about it: the instrument's name with a capitalised first word
    /// lowered ("Room air" becomes "room air"), or "conditions being measured" when no name is given.
    /// </summary>
    static string Thing(Dataset d)
    {
        var name = d.Instrument.Trim();
        if (name.Length == 0) return "conditions being measured";
        // Only a capital followed by a lower-case letter is lowered, so "Room air" becomes "room
        // air" while a name starting with an acronym keeps its case.
        return name.Length > 1 && char.IsUpper(name[0]) && char.IsLower(name[1]) ? char.ToLowerInvariant(name[0]) + name[1..] : name;
    }
}
