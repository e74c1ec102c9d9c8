using System.Data.Common;
using System.Globalization;
using System.Runtime;
using System.Text;
using FENVETIA.Core.Utils;
using Microsoft.Data.Sqlite;

namespace FENVETIA.Core.DataCollation;

public static class StudyAnalyzer
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    private const int MinSamples = 10;
    private const double EventBandSec = 120;
    private const double EventGraceSec = 120;

    // ---------------- public surface ----------------

    /// <summary>Analyses everything in the study: per channel, per event, per comparison and
    /// instrument check, then the summary and the ranked findings that open the report.</summary>
    public static StudyResult Analyse(Study st, List<ValidationIssue>? issues = null, bool instrumentChecks = false)
    {
        // A null issue list becomes empty, so callers can always append to it.
        var r = new StudyResult { Issues = issues ?? new List<ValidationIssue>() };
        // Per channel, as far as it can be carried on its own.
        foreach (var d in st.Datasets)
            foreach (var c in d.Included)
                r.Channels.Add(AnalyseChannel(d, c));
        // Events: found per channel, then merged per dataset. The time grid is shared, so one
        // condition disturbs every probe of that log at once and they are the same event.
        foreach (var d in st.Datasets)
        {
            var evs = MergeEvents(d, r.Channels.Where(x => x.Dataset == d).ToList());
            // Event numbers restart at 1 for each dataset.
            for (var i = 0; i < evs.Count; i++) evs[i].Number = i + 1;
            r.Events.AddRange(evs);
        }
        foreach (var cmp in st.Comparisons)
        {
            var a = st.Resolve(cmp.A); var b = st.Resolve(cmp.B);
            if (a is null || b is null) continue;
            var cra = r.Of(a.Value.d, a.Value.ch.Key); var crb = r.Of(b.Value.d, b.Value.ch.Key);
            // Unresolvable comparisons and channels below MinSamples are skipped without a
            // finding.
            if (cra is null || crb is null || cra.N < MinSamples || crb.N < MinSamples) continue;
            r.Comparisons.Add(Compare(st, cmp, cra, crb));
        }
        BuildFindings(st, r);
        // The summary is built after the findings because it quotes their sorted titles.
        r.Summary = BuildSummary(st, r);
        // The instrument checks run the per-log analysis on each dataset, with its profile and the
        // channels' limits; they are there when the user ordered them.
        if (instrumentChecks)
        {
            foreach (var d in st.Datasets)
            {
                // A failed check is logged and that dataset simply has no entry. The other
                // datasets still run.
                try { r.InstrumentChecks[d.Id] = InstrumentCheck(d, r); }
                catch (Exception ex) { Logger.Log($"[Collation] instrument check of '{d.Name}' failed: {ex.Message}"); }
            }
        }
        return r;
    }

    // ---------------- one channel ----------------

    public static ChannelResult AnalyseChannel(Dataset d, ChannelSetup c)
    {
        var s = d.Series;
        var v = d.Valid(c.Key);
        var dt = s.Dt;

        var cr = new ChannelResult { Dataset = d, Setup = c };
        // Readings set aside in validation: present in the raw channel, gone from the working copy.
        var raw = d.Raw(c.Key);
        if (raw is not null)
            for (var i = 0; i < v.Length; i++)
                if (double.IsNaN(v[i]) && !double.IsNaN(raw.V[i])) cr.NSetAside++;
        var basic = LabSignal.Basic(v);
        cr.N = basic.N;
        if (basic.N < MinSamples) return cr;
        cr.Mean = basic.Mean; cr.Sd = basic.Sd; cr.Median = basic.Median; cr.Min = basic.Min; cr.Max = basic.Max;
        cr.P5 = LabSignal.Percentile(v, 5); cr.P95 = LabSignal.Percentile(v, 95);
        cr.Resolution = CollationMath.Resolution(v);
        // Example: 1440 valid readings at 60 s give 24 h.
        cr.ValidHours = basic.N * dt / 3600.0;
        cr.Baseline = CollationMath.Baseline(s.T, v, dt);
        var resid = new List<double>(basic.N);
        for (var i = 0; i < v.Length; i++)
            if (!double.IsNaN(v[i]) && !double.IsNaN(cr.Baseline[i])) resid.Add(v[i] - cr.Baseline[i]);
        cr.Noise = CollationMath.RobustSd(resid);
        // Event threshold: set on the channel in selection, or what the data itself implies - four
        // times the noise, three times the resolution. The floor keeps a shallow curve (a slow drift)
        // or a flat one (CO₂ held at zero) from cutting small routine bends into events.
        var floor = CollationMath.EventFloor(c.Quantity, c.Unit, basic.Median);
        // A null or non-positive EventThreshold falls back to the data. Example: noise 0.05,
        // resolution 0.1, floor 0.3 gives max(0.2, 0.3, 0.3) = 0.3.
        cr.Threshold = c.EventThreshold is > 0 ? c.EventThreshold.Value : Math.Max(Math.Max(4 * cr.Noise, 3 * cr.Resolution), floor);
        cr.Events = FindEvents(s.T, v, cr.Baseline, cr.Threshold, dt, c);
        // What is left after the events: a disturbance that hunts back and forth writes a long tail
        // that would otherwise be the thing reported as "typical" - so the summary statistics are
        // taken on the samples that are nobody's event.
        var calm = new bool[v.Length];
        for (var i = 0; i < v.Length; i++) calm[i] = !double.IsNaN(v[i]);
        foreach (var p in cr.Events)
        {
            // An unrecovered event blanks everything to the end of the log. IBack - 1 keeps the
            // recovery reading itself in the calm set.
            var to = p.Recovered ? p.IBack - 1 : v.Length - 1;
            for (var i = p.I0; i <= to && i < v.Length; i++) calm[i] = false;
        }
        var typ = v.Where((_, i) => calm[i]).ToArray();
        // When events leave fewer than MinSamples calm readings, all valid readings are used. The
        // calm mask is reset too, so EffectiveN, Trend and Cycle see the same set as Typical.
        if (typ.Length < MinSamples) { typ = v.Where(x => !double.IsNaN(x)).ToArray(); for (var i = 0; i < v.Length; i++) calm[i] = !double.IsNaN(v[i]); }
        var bt = LabSignal.Basic(typ);
        cr.Typical = bt.Mean; cr.TypicalSd = bt.Sd;
        var typEff = CollationMath.EffectiveN(v, calm);
        cr.NEff = typEff.N;
        // The half-width uses the effective count, not the raw count, because consecutive readings
        // are not independent. Example: SD 0.2 with NEff 25 gives T95(24) × 0.2 / 5.
        cr.CiHalf = bt.N > 1 ? CollationMath.T95(typEff.N - 1) * bt.Sd / Math.Sqrt(typEff.N) : double.NaN;
        if (c.SetPoint is { } sp) cr.Offset = cr.Typical - sp;
        if (c.HasRange) cr.InRangePct = CollationMath.TimeShare(s.T, v, dt, c.Inside);
        if (c.High is { } hi) cr.AbovePct = CollationMath.TimeShare(s.T, v, dt, x => x > hi);
        if (c.Low is { } lo) cr.BelowPct = CollationMath.TimeShare(s.T, v, dt, x => x < lo);
        var tr = CollationMath.Trend(s.T, v, calm);
        if (tr is not null)
        {
            cr.TrendHours = tr.Value.Hours; cr.TotalChange = tr.Value.Total;
            // A rate per day is kept only over at least 12 h of trend. Shorter spans keep just the
            // total change, which the findings report as "still rising/falling".
            if (tr.Value.Hours >= 12) { cr.DriftPerDay = tr.Value.PerDay; cr.DriftCiHalfPerDay = tr.Value.CiHalf95; }
            // Drift is meaningful only when the total change reaches half the threshold and twice
            // the resolution, and the rate exceeds its own CI. Example: threshold 0.4 and
            // resolution 0.1 need |total| ≥ 0.2.
            cr.DriftMeaningful = Math.Abs(tr.Value.Total) >= Math.Max(cr.Threshold * 0.5, 2 * cr.Resolution) && Math.Abs(tr.Value.PerDay) > tr.Value.CiHalf95;
        }
        // A regular rise and fall - the refrigerator's compressor, a heater's hysteresis - is the
        // instrument cycling, and the swing is the excursion a sample at that position goes through
        // (not the noise). Only read over a log long enough to contain a cycle and done only on
        // the quiet part: the path back after a disturbance is monotonic and would be no cycle at all.
        if (s.Duration.TotalHours >= 2.0)
        {
            var quiet = new double[v.Length];
            for (var i = 0; i < v.Length; i++) quiet[i] = calm[i] ? v[i] : double.NaN;
            var cyc = CollationMath.Cycle(s.T, quiet, dt);
            // The swing must reach three resolution steps. The 1e-9 floor stops a channel with
            // zero resolution from accepting a zero swing.
            if (cyc is not null && cyc.Value.Swing >= Math.Max(3 * cr.Resolution, 1e-9))
            {
                cr.CyclePeriodSec = cyc.Value.PeriodSec; cr.CycleSwing = cyc.Value.Swing;
            }
        }
        // The unit needs a degree sign but no F, so Fahrenheit and units without the degree sign
        // (kelvin, for one) get no mean kinetic temperature.
        if (c.Quantity == Quantity.Temperature && c.Unit.Contains('°')
            && !c.Unit.ToUpperInvariant().Contains('F'))
            cr.Mkt = LabSignal.MeanKineticTemperature(v);
        return cr;
    }

    /// <summary>Events of one channel: readings further than the threshold from the baseline,
    /// ended when a band of two minutes stays inside; a short one counts only when it goes
    /// far or lasts.</summary>
    public static List<ChannelEventPart> FindEvents(DateTime[] t, double[] v, double[] normal, double thr, double dt, ChannelSetup c)
    {
        bool Out(int i) => !double.IsNaN(v[i]) && !double.IsNaN(normal[i]) && Math.Abs(v[i] - normal[i]) > thr;
        var list = new List<ChannelEventPart>();
        var n = v.Length;
        // The end-of-event band in samples, at least two. At dt = 30 s it is 4 samples, at 60 s it
        // is 2, and at 300 s round(0.4) = 0 is lifted to 2.
        var band = Math.Max(2, (int)Math.Round(EventBandSec / dt));
        var i = 0;
        while (i < n)
        {
            if (!Out(i)) { i++; continue; }
            var start = i; var peak = i; var last = i; var k = i + 1;
            while (k < n)
            {
                if (Out(k)) { last = k; if (Math.Abs(v[k] - normal[k]) > Math.Abs(v[peak] - normal[peak])) peak = k; k++; continue; }
                var end = true;
                // The event ends only when a whole band from k holds no outlying reading. NaN
                // readings never count as outlying, so a gap as long as the band closes an event.
                for (var j = k; j < Math.Min(n, k + band); j++) if (Out(j)) { end = false; break; }
                if (end) break;
                k++;
            }
            var dev = v[peak] - normal[peak];
            var samples = last - start + 1;
            // Noise has to come and go: a far excursion, or a lasting one (three samples at least
            // over a minute, and not just one bad reading).
            if (Math.Abs(dev) >= 1.5 * thr || (samples >= 3 && (t[last] - t[start]).TotalSeconds >= 60))
            {
                var back = -1;
                // Recovery is the first non-NaN reading after the last outlying one. It stays -1
                // when only gaps follow to the end of the log.
                for (var j = last + 1; j < n; j++)
                {
                    if (double.IsNaN(v[j])) continue;
                    if (Out(j)) break;
                    back = j; break;
                }
                list.Add(new ChannelEventPart
                {
                    Key = c.Key, Name = c.Display, Unit = c.Unit,
                    I0 = start, IPeak = peak, IBack = back,
                    Peak = v[peak], Deviation = dev, Normal = normal[peak], Threshold = thr,
                    Recovered = back >= 0,
                    RecoverSec = ((back >= 0 ? t[back] : t[last]) - t[start]).TotalSeconds
                });
            }
            // Scanning resumes after the event, so no reading belongs to two events of one
            // channel.
            i = last + 1;
        }
        return list;
    }

    /// <summary>Shared across the whole log: all channels of one dataset go together whose windows
    /// reach within the grace of one another, one line per event, the speed the slowest one's.</summary>
    public static List<StudyEvent> MergeEvents(Dataset d, List<ChannelResult> chans)
    {
        var s = d.Series;
        var parts = chans.SelectMany(x => x.Events).OrderBy(p => p.I0).ToList();
        var events = new List<StudyEvent>();
        if (parts.Count == 0) return events;
        StudyEvent? cur = null; var end = -1;
        foreach (var p in parts)
        {
            // An unrecovered part runs to the last sample, so every later part of that log joins
            // its event.
            int e2 = p.Recovered ? p.IBack : s.Count - 1;
            // Parts are sorted by start. A part joins when it starts within 120 s of the running
            // end. Example: with the end at 10:00:00, a part at 10:01:30 joins and one at 10:02:30
            // opens a new event.
            if (cur is not null && (s.T[p.I0] - s.T[Math.Min(end, s.Count - 1)]).TotalSeconds <= EventGraceSec)
            {
                cur.Parts.Add(p); end = Math.Max(end, e2);
            }
            else
            {
                if (cur is not null) events.Add(Finish(cur, end, s));
                cur = new StudyEvent { Dataset = d, I0 = p.I0 };
                cur.Parts.Add(p); end = e2;
            }
        }
        if (cur is not null) events.Add(Finish(cur, end, s));
        return events;
    }

    private static StudyEvent Finish(StudyEvent e, int end, LabSeries s)
    {
        // The start is recomputed over all parts, since merging only ever extends the end.
        e.I0 = e.Parts.Min(p => p.I0);
        e.I1 = Math.Min(s.Count - 1, end);
        e.Start = s.T[e.I0]; e.End = s.T[e.I1];
        e.AllRecovered = e.Parts.All(p => p.Recovered);
        // It came back when all of them had: the last to settle sets the time.
        double sec = 0; var slow = "";
        foreach (var p in e.Parts)
        {
            // A part that never recovered counts to the last timestamp, so its time is a lower
            // bound.
            var back = p.Recovered ? s.T[p.IBack] : s.T[^1];
            var dsec = (back - e.Start).TotalSeconds;
            // >= lets a later part in the list win a tie.
            if (dsec >= sec) { sec = dsec; slow = p.Name; }
        }
        e.BackAfterSec = sec; e.Slowest = slow;
        var neg = e.Parts.All(p => p.Deviation < 0);
        var pos = e.Parts.All(p => p.Deviation > 0);
        // "mixed" covers parts pointing both ways and any part with a zero deviation.
        e.Direction = neg ? "drop" : pos ? "rise" : "mixed";
        return e;
    }

    // ---------------- comparison ----------------

    public static ComparisonResult Compare(Study st, Comparison cmp, ChannelResult a, ChannelResult b)
    {
        var r = new ComparisonResult { Comparison = cmp, A = a, B = b };
        var da = a.Dataset; var db = b.Dataset;
        var va = da.Valid(a.Setup.Key); var vb = db.Valid(b.Setup.Key);
        var ta = da.Series.T; var tb = db.Series.T;
        var tt = new List<DateTime>(); var dd = new List<double>();
        if (ReferenceEquals(da, db))
        {
            // The same log, two channels: same timestamps, pair them there.
            for (var i = 0; i < va.Length; i++)
                if (!double.IsNaN(va[i]) && !double.IsNaN(vb[i])) { tt.Add(ta[i]); dd.Add(va[i] - vb[i]); }
        }
        else
        {
            // Different logs: the overlap, each A reading against the B reading nearest to it in
            // time. Interpolation would invent readings; nearest stays inside the measured curve.
            var from = ta[0] > tb[0] ? ta[0] : tb[0];
            var to = ta[^1] < tb[^1] ? ta[^1] : tb[^1];
            // Pairing needs the overlap to cover at least half the shorter log. Example: 24 h and
            // 6 h logs need 3 h in common.
            if (to > from && (to - from).TotalSeconds >= 0.5 * Math.Min(da.Series.Duration.TotalSeconds, db.Series.Duration.TotalSeconds))
            {
                // A pair is accepted only within one step of the coarser log, so gaps in B are not
                // bridged by a distant reading.
                var ia = 0; var step = Math.Max(da.Series.Dt, db.Series.Dt);
                for (var i = 0; i < ta.Length; i++)
                {
                    if (ta[i] < from || ta[i] > to || double.IsNaN(va[i])) continue;
                    while (ia + 1 < tb.Length && Math.Abs((tb[ia + 1] - ta[i]).TotalSeconds) <= Math.Abs((tb[ia] - ta[i]).TotalSeconds)) ia++;
                    if (Math.Abs((tb[ia] - ta[i]).TotalSeconds) <= step && !double.IsNaN(vb[ia]))
                    { tt.Add(ta[i]); dd.Add(va[i] - vb[ia]); }
                }
            }
        }
        var unit = a.Setup.Unit;
        var dec = Decimals(a);
        var temp = a.Setup.Quantity == Quantity.Temperature;
        var hi = temp ? "warmer" : "higher"; var lo = temp ? "colder" : "lower";
        var la = st.LabelOf(da, a.Setup); var lb = st.LabelOf(db, b.Setup);
        var limit = 3 * CollationMath.EventFloor(a.Setup.Quantity, unit, a.Median);
        // Fewer than MinSamples pairs falls through to comparing the steady levels.
        if (dd.Count >= MinSamples)
        {
            r.Paired = true; r.T = tt.ToArray(); r.Diff = dd.ToArray();
            var bd = LabSignal.Basic(r.Diff);
            r.N = bd.N; r.MeanDiff = bd.Mean; r.SdDiff = bd.Sd;
            r.P5 = LabSignal.Percentile(r.Diff, 5); r.P95 = LabSignal.Percentile(r.Diff, 95);
            var diffEff = CollationMath.EffectiveN(r.Diff).N;
            r.NEff = diffEff;
            r.CiHalf = CollationMath.T95(diffEff - 1) * bd.Sd / Math.Sqrt(diffEff);
            // Exact zero differences count for neither side.
            r.PctAHigher = r.Diff.Count(x => x > 0) * 100.0 / r.N;
            if (cmp.Tolerance is { } tol && tol > 0) r.PctBeyondTolerance = r.Diff.Count(x => Math.Abs(x) > tol) * 100.0 / r.N;
            // The 1e-12 floor keeps the statistic finite when every difference is identical.
            r.PValue = CollationMath.PValue(bd.Mean / Math.Max(1e-12, bd.Sd / Math.Sqrt(diffEff)), diffEff - 1);
            var side = r.MeanDiff >= 0 ? hi : lo;
            var sb = new StringBuilder();
            sb.Append($"{la} read {F(Math.Abs(r.MeanDiff), dec)} {unit} {side} than {lb} on average (95 % CI ±{F(r.CiHalf, dec)} {unit}), reading by reading over {LabAnalyzer.Dur((r.T[^1] - r.T[0]).TotalSeconds)}. ");
            sb.Append($"The difference ranged from {F(r.P5, dec, true)} to {F(r.P95, dec, true)} {unit} (5th to 95th percentile); {la} was the {hi} of the two {F(r.PctAHigher.Value, 0)} % of the time.");
            if (r.PctBeyondTolerance is { } beyond) sb.Append($" They differed by more than the allowed ±{F(cmp.Tolerance!.Value, dec)} {unit} {F(beyond, 1)} % of the time.");
            r.Words = sb.ToString();
            // With a tolerance, more than 5 % of readings beyond it means Check, otherwise Pass.
            // Without one, the mean difference must exceed three event floors and its own CI.
            r.Severity = r.PctBeyondTolerance is { } b2 ? b2 > 5 ? Severity.Check : Severity.Pass
                : Math.Abs(r.MeanDiff) > limit && Math.Abs(r.MeanDiff) > r.CiHalf ? Severity.Check : Severity.Info;
        }
        else
        {
        // The logs do not overlap enough to pair reading by reading: the two steady levels are
        // compared instead, each with its own scatter, and the words say so.
        var varA = a.TypicalSd * a.TypicalSd / Math.Max(1, a.NEff);
        var varB = b.TypicalSd * b.TypicalSd / Math.Max(1, b.NEff);
        var se = Math.Sqrt(varA + varB);
        // Welch–Satterthwaite degrees of freedom. The 1e-300 floor avoids dividing by zero when
        // both scatters are zero.
        var df = (varA + varB) * (varA + varB) / Math.Max(1e-300, varA * varA / Math.Max(1, a.NEff - 1) + varB * varB / Math.Max(1, b.NEff - 1));
        r.MeanDiff = a.Typical - b.Typical;
        r.CiHalf = CollationMath.T95(df) * se;
        r.NEff = df;
        // With zero scatter, any difference at all gives p = 0 and none gives p = 1.
        r.PValue = se > 0 ? CollationMath.PValue(r.MeanDiff / se, df) : Math.Abs(r.MeanDiff) > 0 ? 0 : 1;
        var side = r.MeanDiff >= 0 ? hi : lo;
        var certain = r.PValue < 0.05;
        r.Words = $"{la} sat {F(Math.Abs(r.MeanDiff), dec)} {unit} {side} than {lb} (steady levels {F(a.Typical, dec)} and {F(b.Typical, dec)} {unit}; 95 % CI of the difference {F(r.MeanDiff - r.CiHalf, dec, true)} to {F(r.MeanDiff + r.CiHalf, dec, true)} {unit}). "
            + (certain ? $"That is more than the scatter of either log explains (p {P(r.PValue.Value)}): a real difference between them."
                : $"That is within the scatter of the two logs (p {P(r.PValue.Value)}): no real difference can be claimed.")
            + " The logs do not cover the same times, so the levels are compared, not reading by reading.";
        r.Severity = certain && Math.Abs(r.MeanDiff) > limit ? Severity.Check : Severity.Info;
        }
        return r;
    }

    /// <summary>Comparisons advised across the whole study, per quantity and unit: within a log,
    /// each channel against the next two; across logs, the first channel of each log against
    /// the others. At most forty.</summary>
    public static List<Comparison> SuggestComparisons(Study st)
    {
        var set = new List<Comparison>();
        foreach (var d in st.Datasets)
            foreach (var grp in d.Included.GroupBy(c => (c.Quantity, c.Unit)))
            {
                // Within one log: each channel against its next two neighbours of the same
                // quantity and unit, capped so a long list does not open a flood of comparisons.
                var same = grp.ToList();
                // Pairs run i with i+1 and i+2. Example: four channels give 1-2, 1-3, 2-3, 2-4,
                // 3-4.
                for (var i = 0; i < same.Count && set.Count < 40; i++)
                    for (var j = i + 1; j < same.Count && j <= i + 2; j++)
                        set.Add(new Comparison { A = Study.Ref(d, same[i]), B = Study.Ref(d, same[j]) });
            }
        foreach (var grp in st.Datasets.SelectMany(d => d.Included.Select(c => (d, c))).GroupBy(x => (x.c.Quantity, x.c.Unit)))
        {
            // Only the first channel of each log per quantity and unit takes part, then every pair
            // of logs.
            var list = grp.GroupBy(x => x.d).Select(x => x.First()).ToList();
            for (var i = 0; i < list.Count; i++)
                for (var j = i + 1; j < list.Count && set.Count < 40; j++)
                    set.Add(new Comparison { A = Study.Ref(list[i].d, list[i].c), B = Study.Ref(list[j].d, list[j].c) });
        }
        return set;
    }

    // ---------------- findings + summary ----------------

    private static void BuildFindings(Study st, StudyResult r)
    {
        var fs = r.Findings;
        // One finding per channel, judged against its set-point and limits.
        foreach (var cr in r.Channels)
        {
            var c = cr.Setup; var d = cr.Dataset;
            var unit = c.Unit; var dec = Decimals(cr);
            var lbl = st.LabelOf(d, c);
            if (cr.N < MinSamples)
            {
                fs.Add(new KeyFinding { Severity = Severity.Check, Title = $"{lbl}: too few valid readings",
                    Detail = $"Only {cr.N} reading(s) are left after validation; nothing is worked out for this channel.", Dataset = d, Channel = c.Key, Weight = 1 });
                continue;
            }
            var where = $"{F(cr.Typical, dec)} ± {F(cr.CiHalf, dec)} {unit}";
            if (c.SetPoint is { } sp && cr.Offset is { } off)
            {
                var below = off < 0;
                var inRange = $"{(cr.InRangePct is { } p ? $" It was inside its limits ({c.LimitsText()}) {F(p, 1)} % of the time." : "")}";
                var side = below ? "below" : "above";
                if (c.HasRange && !c.Inside(cr.Typical))
                {
                    fs.Add(new KeyFinding { Severity = Severity.Fail, Dataset = d, Channel = c.Key, Weight = 10 + Math.Abs(off),
                        Title = $"{lbl} runs at {F(cr.Typical, dec)} {unit}, outside its limits - {F(Math.Abs(off), dec)} {unit} {side} the {F(sp, dec)} {unit} set-point",
                        Detail = $"Steady level {where} (95 % CI, events left out).{inRange} {CalibrationHint(c, d)}" });
                }
                else if (Math.Abs(off) > Math.Max(cr.Threshold, 3 * cr.CiHalf))
                {
                    fs.Add(new KeyFinding { Severity = Severity.Check, Dataset = d, Channel = c.Key, Weight = 5 + Math.Abs(off),
                        Title = $"{lbl} runs {F(Math.Abs(off), dec)} {unit} {side} its {F(sp, dec)} {unit} set-point",
                        Detail = $"Steady level {where} (95 % CI, events left out).{inRange} {CalibrationHint(c, d)}" });
                }
                else
                {
                    fs.Add(new KeyFinding { Severity = Severity.Pass, Dataset = d, Channel = c.Key, Weight = 1,
                        Title = $"{lbl} holds its set-point: {F(cr.Typical, dec)} {unit} (set-point {F(sp, dec)} {unit})",
                        Detail = $"Steady level {where} (95 % CI, events left out); spread ±{F(cr.TypicalSd, dec)} {unit} (1 SD).{inRange}" });
                }
            }
            else if (c.HasRange && cr.InRangePct is { } rp)
            {
                // 99.9 % or more passes, 95 % or more asks a check, anything less fails. Example:
                // 90 % weighs 4 + 10/10 = 5.
                var s = rp >= 99.9 ? Severity.Pass : rp >= 95 ? Severity.Check : Severity.Fail;
                fs.Add(new KeyFinding { Severity = s, Dataset = d, Channel = c.Key, Weight = s == Severity.Pass ? 1 : 4 + (100 - rp) / 10,
                    Title = $"{lbl} inside its limits ({c.LimitsText()}) {F(rp, 1)} % of the time",
                    Detail = $"Steady level {where}; from {F(cr.Min, dec)} to {F(cr.Max, dec)} {unit}." });
            }
            else
            {
                fs.Add(new KeyFinding { Severity = Severity.Info, Dataset = d, Channel = c.Key, Weight = 0.5,
                    Title = $"{lbl}: steady level {F(cr.Typical, dec)} {unit}",
                    Detail = $"{where} (95 % CI, events left out); from {F(cr.Min, dec)} to {F(cr.Max, dec)} {unit}. No set-point or limits are set for this channel (Organise), so it is described, not judged." });
            }
            // Time outside the limits, when a set-point is judged as well and the steady level
            // itself is inside them.
            if (c.SetPoint is not null && c.HasRange && c.Inside(cr.Typical) && cr.InRangePct is { } rp2 && rp2 < 99.9)
            {
                fs.Add(new KeyFinding { Severity = rp2 >= 95 ? Severity.Check : Severity.Fail, Dataset = d, Channel = c.Key, Weight = 4 + (100 - rp2) / 10,
                    Title = $"{lbl} outside its limits {F(100 - rp2, 1)} % of the time",
                    Detail = $"Limits {c.LimitsText()}; above {F(cr.AbovePct ?? 0, 1)} %, below {F(cr.BelowPct ?? 0, 1)} % of the time. From {F(cr.Min, dec)} to {F(cr.Max, dec)} {unit}." });
            }
            if (cr.TotalChange is { } tot && cr.DriftMeaningful)
            {
                if (cr.DriftPerDay is { } dpd)
                {
                    // At the present rate, the days until the limit it is heading for; under thirty
                    // is worth a check.
                    double? days = null;
                    // Example: upper limit 8, typical 5, drift +0.2 per day gives 15 days, under
                    // 30, so Check.
                    if (dpd > 0 && c.High is { } headroom && cr.Typical < headroom) days = (headroom - cr.Typical) / dpd;
                    if (dpd < 0 && c.Low is { } depth && cr.Typical > depth) days = (cr.Typical - depth) / -dpd;
                    var soon = days is not null && days < 30;
                    fs.Add(new KeyFinding { Severity = soon ? Severity.Check : Severity.Info, Dataset = d, Channel = c.Key, Weight = soon ? 4 : 0.8,
                        Title = $"{lbl} drifts {F(dpd, dec + 1, true)} {unit} per day",
                        Detail = $"95 % CI ±{F(cr.DriftCiHalfPerDay ?? 0, dec + 1)} {unit} per day, {F(tot, dec, true)} {unit} over {LabAnalyzer.Dur((cr.TrendHours ?? 0) * 3600)}." + (soon ? $" At this rate it reaches its {(dpd > 0 ? "upper" : "lower")} limit in about {F(days!.Value, 0)} days." : "") });
                }
                else
                {
                    fs.Add(new KeyFinding { Severity = Severity.Check, Dataset = d, Channel = c.Key, Weight = 3,
                        Title = $"{lbl} was still {(tot > 0 ? "rising" : "falling")} - {F(tot, dec, true)} {unit} over the log",
                        Detail = $"Over {LabAnalyzer.Dur((cr.TrendHours ?? 0) * 3600)} it had not levelled off, so its steady level is not known yet: a longer log would settle it." });
                }
            }
            // The compressor or a heater switching on and off: the average is there, and the swing
            // around it is what the product goes through.
            if (cr.CyclePeriodSec is { } cp)
            {
                fs.Add(new KeyFinding { Severity = Severity.Info, Dataset = d, Channel = c.Key, Weight = 0.6,
                    Title = $"{lbl} cycles every {LabAnalyzer.Dur(cp)}, swinging {F(cr.CycleSwing ?? 0, dec)} {unit}",
                    Detail = "A regular rise and fall: the compressor or heater switching on and off. The swing is what a sample at this position goes through each cycle." });
            }
        }
        // Events.
        foreach (var d in st.Datasets)
        {
            var evs = r.Events.Where(e => e.Dataset == d).ToList();
            if (evs.Count == 0) continue;
            var prof = LabProfiles.ById(d.ProfileId) ?? LabProfiles.General;
            var limit = prof.RecoveryLimitMin * 60;
            // The worst time counts unrecovered events up to the end of the log.
            var worst = evs.Max(e => e.BackAfterSec);
            var beyond = evs.Any(e => !e.AllRecovered || e.BackAfterSec > limit);
            var words = new StringBuilder();
            foreach (var grp in evs.SelectMany(e => e.Parts).GroupBy(p => p.Name))
            {
                var times = grp.Where(p => p.Recovered).Select(p => p.RecoverSec).ToList();
                var first = grp.First();
                var btxt = times.Count == 0 ? "never came back in the log"
                    : (times.Min() == times.Max() || times.Count == 1) ? LabAnalyzer.Dur(times.Max())
                    : LabAnalyzer.Dur(times.Min()) + " to " + LabAnalyzer.Dur(times.Max());
                words.Append($"{first.Name}: back within ±{F(first.Threshold, 2)} {first.Unit} in {btxt} (furthest {F(grp.OrderByDescending(p => Math.Abs(p.Deviation)).First().Peak, 2)} {first.Unit}). ");
            }
            // When the channels come back at very different speeds, the slowest sets what a
            // disturbance costs - say which.
            var slowest = evs.SelectMany(e => e.Parts).GroupBy(p => p.Name)
                .Select(g => (name: g.Key, med: CollationMath.Median(g.Where(p => p.Recovered).Select(p => p.RecoverSec)))).Where(x => !double.IsNaN(x.med)).ToList();
            if (slowest.Count >= 2)
            {
                var lo = slowest.OrderBy(x => x.med).First(); var hi = slowest.OrderByDescending(x => x.med).First();
                // The slowest is named only when it is clearly slower. Example: with the fastest
                // at 240 s, the slowest must exceed 420 s.
                if (hi.med > 1.5 * lo.med + 60) words.Append($"So one disturbance costs about {LabAnalyzer.Dur(hi.med)} of normal conditions ({hi.name} is the slowest), not the {LabAnalyzer.Dur(lo.med)} that {lo.name} alone suggests.");
            }
            // "Door openings" needs every event to be a drop shared by at least two channels.
            var cause = evs.All(e => e.Direction == "drop") && evs.All(e => e.Parts.Count >= 2)
                ? "door openings (every channel dropped together)" : "disturbances";
            var who = st.Datasets.Count > 1 ? $"{d.ShortName}: " : "";
            fs.Add(new KeyFinding { Severity = beyond ? Severity.Check : Severity.Info, Dataset = d,
                From = evs[0].Start, To = evs[^1].End,
                Weight = beyond ? 4.5 : 2,
                Title = $"{who}{evs.Count} {(evs.Count == 1 ? cause.Replace("openings", "opening").Replace("disturbances", "disturbance") : cause)}; conditions back to normal within {LabAnalyzer.Dur(worst)}",
                Detail = words.ToString().Trim() + (beyond ? $" At least one took longer than the {F(prof.RecoveryLimitMin, 0)} min expected of this kind of instrument (or did not recover in the log)." : "") });
        }
        // Each comparison as a finding of its own, weighted by its difference when it needs a check.
        foreach (var cmp in r.Comparisons)
        {
            var la = st.LabelOf(cmp.A.Dataset, cmp.A.Setup); var lb = st.LabelOf(cmp.B.Dataset, cmp.B.Setup);
            var temp = cmp.A.Setup.Quantity == Quantity.Temperature; var dec = Decimals(cmp.A);
            var side = cmp.MeanDiff >= 0 ? (temp ? "warmer" : "higher") : (temp ? "colder" : "lower");
            fs.Add(new KeyFinding { Severity = cmp.Severity, Dataset = cmp.A.Dataset, Channel = cmp.A.Setup.Key,
                Weight = cmp.Severity >= Severity.Check ? 4 + Math.Abs(cmp.MeanDiff) : 1.5,
                Title = $"{la} is {F(Math.Abs(cmp.MeanDiff), dec)} {cmp.Unit} {side} than {lb}",
                Detail = cmp.Words + (cmp.Paired && cmp.Severity == Severity.Check && temp && ReferenceEquals(cmp.A.Dataset, cmp.B.Dataset) ? " Where a sample sits matters: the two positions do not see the same temperature." : "") });
        }
        // The rank runs Fail 3, Check 2, Info 1, Pass 0.9, so passes sort under plain information.
        // Weight orders within a rank.
        r.Findings = fs.OrderByDescending(x => x.Severity == Severity.Fail ? 3 : x.Severity == Severity.Check ? 2 : x.Severity == Severity.Info ? 1 : 0.9).ThenByDescending(x => x.Weight).ToList();
    }

    private static string CalibrationHint(ChannelSetup c, Dataset d)
    {
        if (c.Quantity == Quantity.Gas) return "Either the instrument's own CO₂ sensor needs calibrating, or the reference meter's compensation (temperature, pressure, humidity) was not set for the chamber - check both before trusting the set-point.";
        if (c.Quantity == Quantity.Temperature) return "Check the instrument's own sensor and controller against a calibrated probe; a probe position near the heater, the cooling plate or the door also shifts the reading.";
        return "Check the instrument's sensor calibration and the reference probe.";
    }

    private static string BuildSummary(Study st, StudyResult r)
    {
        var sb = new StringBuilder();
        var nDs = st.Datasets.Count;
        var nCh = r.Channels.Count;
        var hours = st.Datasets.Sum(d => d.Series.Duration.TotalHours);
        // An empty study gives an empty summary.
        if (nDs == 0) return "";
        sb.Append(nDs == 1 ? $"One log, {LabAnalyzer.Dur(hours * 3600)} long, with {nCh} channel{(nCh == 1 ? "" : "s")}. "
                          : $"{nDs} logs ({LabAnalyzer.Dur(hours * 3600)} of readings in all) with {nCh} channels. ");
        var set = r.Channels.Sum(c => c.NSetAside);
        var tot = r.Channels.Sum(c => c.N + c.NSetAside);
        // The share is taken over readings kept plus readings set aside. Max(1, …) guards a study
        // with no readings.
        if (set > 0) sb.Append($"{F(set * 100.0 / Math.Max(1, tot), 1)} % of the readings were set aside in validation (each with its reason). ");
        // Findings are already sorted, so these are the up to four most serious.
        var bad = r.Findings.Where(x => x.Severity >= Severity.Check).Take(4).ToList();
        if (bad.Count == 0) sb.Append("Everything judged is within its set-point and limits. ");
        else
        {
            sb.Append("Main points: ");
            sb.Append(string.Join("; ", bad.Select(x => LowerFirst(x.Title))));
            sb.Append(". ");
        }
        var ok = r.Findings.Where(x => x.Severity == Severity.Pass).Take(3).ToList();
        if (ok.Count > 0) sb.Append("Within specification: " + string.Join("; ", ok.Select(x => LowerFirst(x.Title))) + ".");
        return sb.ToString().Trim();
    }

    public static LabResult InstrumentCheck(Dataset d, StudyResult r)
    {
        var prof = LabProfiles.ById(d.ProfileId) ?? LabProfiles.General;
        var s = d.ValidSeries();
        var lim = new Dictionary<string, ChannelLimits>();
        foreach (var c in d.Included)
        {
            var cr = r.Of(d, c.Key);
            // TryAdd keeps the first channel's limits when two channels share a display name.
            lim.TryAdd(c.Display, new ChannelLimits { Low = c.Low, High = c.High, Target = null, Band = cr is not null && cr.Threshold > 0 ? cr.Threshold : null });
        }
        return LabAnalyzer.Analyse(s, prof, lim);
    }

    // ---------------- numbers to text ----------------

    public static int Decimals(ChannelResult cr)
    {
        // As many decimals as the channel's resolution shows, from one to three.
        var rep = cr.Resolution;
        // A resolution of zero, negative or NaN falls back to two decimals.
        if (!(rep > 0)) return 2;
        // Example: resolution 0.1 gives 1 decimal, 0.05 gives 2, 0.001 gives 3. The 1e-9 keeps an
        // exact power of ten from rounding up a place.
        var d = Math.Clamp((int)Math.Ceiling(-Math.Log10(rep) - 1e-9), 1, 3);
        // "18.600 °C" is not what the sentence wants: thousandths on a value of one or more are
        // meter noise, and writing them into a sentence dresses the noise as knowledge.
        if (d == 3 && Math.Abs(cr.Median) >= 1) d = 2;
        return d;
    }

    public static string F(double v, int dec, bool sign = false) => LabAnalyzer.F(v, dec, sign);
    /// <summary>
    /// Example: 0.004 prints "= 0.004", 0.03 prints "= 0.03", 0.0004 prints "&lt; 0.001".
    /// </summary>
    public static string P(double p) => p < 0.001 ? "< 0.001" : "= " + p.ToString(p < 0.01 ? "0.000" : "0.00", Inv);

    /// <summary>
    /// Only a capital followed by a lower-case letter is lowered, so a title opening with an
    /// acronym or symbol such as CO₂ keeps its case.
    /// </summary>
    private static string LowerFirst(string s) => s.Length > 1 && char.IsUpper(s[0]) && char.IsLower(s[1]) ? char.ToLowerInvariant(s[0]) + s[1..] : s;
}
