namespace FENVETIA.Core.DataCollation;

// Signal work for lab logs. An equipment log is one or more channels of regularly sampled readings, mostly
// quiet, with short segments of interest: a setpoint held and checked, a door opening that takes the temperature
// out of its limits for a few minutes. The interesting numbers are the level and noise inside such a segment, the
// settle time in, and the duration and depth of each excursion; everything else is plotting.
public static class LabSignal
{
    /// <summary>
    /// Range i0..i1 is inclusive; i1 &lt; 0 means the last sample and an i1 past the end is
    /// clipped. NaN is skipped; Sd divides by n - 1 and is 0 for one value; no values gives N 0 and
    /// NaN elsewhere. E.g. {1, 2, NaN, 4}: N 3, mean 2.33, median 2.
    /// </summary>
    public static (int N, double Min, double Max, double Mean, double Sd, double Median) Basic(double[] v, int i0 = 0, int i1 = -1)
    {
        if (i1 < 0) i1 = v.Length - 1;
        var xs = new List<double>(Math.Max(0, i1 - i0 + 1));
        for (int i = i0; i <= i1 && i < v.Length; i++) if (!double.IsNaN(v[i])) xs.Add(v[i]);
        if (xs.Count == 0) return (0, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN);
        var mean = xs.Average();
        var sd = xs.Count > 1 ? Math.Sqrt(xs.Sum(x => (x - mean) * (x - mean)) / (xs.Count - 1)) : 0;
        xs.Sort();
        var med = xs.Count % 2 == 1 ? xs[xs.Count / 2] : (xs[xs.Count / 2 - 1] + xs[xs.Count / 2]) / 2;
        return (xs.Count, xs[0], xs[^1], mean, sd, med);
    }

    public static double Median(double[] v, int i0, int i1) => Basic(v, i0, i1).Median;

    public static double Percentile(IEnumerable<double> values, double p)
    {
        var xs = values.Where(x => !double.IsNaN(x)).OrderBy(x => x).ToArray();
        if (xs.Length == 0) return double.NaN;
        // Linear interpolation between ranks, p clamped to 0..100: for {10, 20, 30, 40} at p 50, k
        // = 1.5 and the result is 25.
        var k = Math.Clamp(p / 100, 0, 1) * (xs.Length - 1);
        var lo = (int)Math.Floor(k); var hi = (int)Math.Ceiling(k);
        return xs[lo] + (xs[hi] - xs[lo]) * (k - lo);
    }

    // Median filter with a window of winSec seconds in all, centred on each sample and clipped at the ends.
    public static double[] MedianFilter(double[] v, double dt, double winSec)
    {
        // Half-width in samples, at least 1: 60 s at dt 2 gives r 15, a 31-sample window. Near the
        // ends and around NaN the window shrinks and may hold an even count, which takes the mean
        // of the middle two; an all-NaN window gives NaN.
        int r = Math.Max(1, (int)Math.Round(winSec / dt / 2));
        var output = new double[v.Length];
        var window = new List<double>(2 * r + 1);
        for (int i = 0; i < v.Length; i++)
        {
            window.Clear();
            for (int j = Math.Max(0, i - r); j <= Math.Min(v.Length - 1, i + r); j++) if (!double.IsNaN(v[j])) window.Add(v[j]);
            if (window.Count == 0) { output[i] = double.NaN; continue; }
            window.Sort();
            output[i] = window.Count % 2 == 1 ? window[window.Count / 2] : (window[window.Count / 2 - 1] + window[window.Count / 2]) / 2;
        }
        return output;
    }

    // Rate of change per second by a two-point difference, zero where either neighbour is missing.
    public static double[] Rate(double[] v, double dt)
    {
        var output = new double[v.Length];
        for (int i = 0; i < v.Length; i++)
        {
            // Central difference over 2 dt inside, one-sided at the ends; a single sample gives 0.
            int a = Math.Max(0, i - 1), b = Math.Min(v.Length - 1, i + 1);
            output[i] = b > a && !double.IsNaN(v[a]) && !double.IsNaN(v[b]) ? (v[b] - v[a]) / ((b - a) * dt) : 0;
        }
        return output;
    }

    // A stable level to examine: stretches at least minSec long in which the rolling standard deviation and slope
    // stay inside limits. Returns the sample ranges and the level of each.
    public static List<Hold> Holds(double[] v, double dt, double sdMax, double slopeMax, double minSec = 90, double winSec = 60, string channel = "")
    {
        // win is at least 3 samples; the window around centre i runs from i - half to i + half.
        int n = v.Length, win = Math.Max(3, (int)Math.Round(winSec / dt)), half = win / 2;
        var stable = new bool[n];
        var sum = new double[n + 1]; var sq = new double[n + 1]; var cnt = new int[n + 1];
        // Prefix sums with NaN counted as 0 and left out of cnt, so each window's mean and spread
        // cost O(1).
        for (int i = 0; i < n; i++) { var ok = !double.IsNaN(v[i]); sum[i + 1] = sum[i] + (ok ? v[i] : 0); sq[i + 1] = sq[i] + (ok ? v[i] * v[i] : 0); cnt[i + 1] = cnt[i] + (ok ? 1 : 0); }
        // Centres within half of either end are never marked, so a hold never reaches the first or
        // last sample.
        for (int i = half; i < n - half; i++)
        {
            int a = i - half, b = i + half + 1;
            int k = cnt[b] - cnt[a];
            // At least 80% of the window must be valid readings.
            if (k < win * 0.8) continue;
            var mean = (sum[b] - sum[a]) / k;
            // Population variance from sums; Max guards a tiny negative from rounding.
            var sd = Math.Sqrt(Math.Max(0, (sq[b] - sq[a]) / k - mean * mean));
            if (sd >= sdMax) continue;
            // Slope is judged from the two window ends only, and both must be valid.
            var first = v[a]; var last = v[b - 1];
            if (double.IsNaN(first) || double.IsNaN(last)) continue;
            if (Math.Abs(last - first) / (win * dt) >= slopeMax) continue;
            stable[i] = true;
        }
        // E.g. 90 s at dt 2 needs 45 consecutive stable centres.
        var minRun = Math.Max(2, (int)Math.Round(minSec / dt));
        var output = new List<Hold>();
        for (int i = 0; i < n; )
        {
            if (!stable[i]) { i++; continue; }
            int j = i; while (j < n && stable[j]) j++;
            if (j - i >= minRun)
            {
                // Level and Sd come from the run minus its first quarter: for a 40-sample run from
                // i the core starts at i + 9.
                int core0 = i + ((j - 1 - i) / 4);
                var s = Basic(v, core0, j - 1);
                output.Add(new Hold { I0 = i, I1 = j - 1, Level = s.Median, Sd = s.Sd, Channel = channel });
            }
            i = j;
        }
        return output;
    }

    // Seconds from sample from until v stays within tol of level for twenty seconds, or null if it never does.
    public static double? SettleSeconds(double[] v, double dt, int from, double level, double tol, double maxSec = 900)
    {
        // hold is at least 2 samples, so at dt 60 the check spans 120 s, not 20.
        int hold = Math.Max(2, (int)Math.Round(20 / dt));
        // Stops where i + hold - 1 is the last sample, or maxSec after from. The result is 0 when
        // v is already within tol at from; a negative from is searched from 0 but still measured
        // from from.
        int to = Math.Min(v.Length - hold, from + (int)(maxSec / dt));
        for (int i = Math.Max(0, from); i < to; i++)
        {
            bool ok = true;
            for (int j = 0; j < hold; j++) { var x = v[i + j]; if (double.IsNaN(x) || Math.Abs(x - level) > tol) { ok = false; break; } }
            if (ok) return (i - from) * dt;
        }
        return null;
    }

    // Runs of samples outside the channel limits, each at least minSec long; Above says which way.
    public static List<LabEvent> Excursions(double[] v, double dt, ChannelLimits lim, double minSec, string channel = "")
    {
        var output = new List<LabEvent>();
        if (!lim.HasRange) return output;
        int n = v.Length, minRun = Math.Max(1, (int)Math.Round(minSec / dt));
        for (int i = 0; i < n; )
        {
            // NaN never starts an excursion but is absorbed inside one and counted in Seconds.
            if (double.IsNaN(v[i]) || lim.Inside(v[i])) { i++; continue; }
            // Direction is fixed by the first sample: a run that passes from above to below
            // without coming back inside stays one event with Above true and Peak its maximum.
            bool above = lim.High != null && v[i] > lim.High;
            int j = i; double ex = v[i];
            while (j < n && (double.IsNaN(v[j]) || !lim.Inside(v[j]))) { if (!double.IsNaN(v[j])) ex = above ? Math.Max(ex, v[j]) : Math.Min(ex, v[j]); j++; }
            if (j - i >= minRun) output.Add(new LabEvent { I0 = i, I1 = j - 1, Above = above, Peak = ex, Seconds = (j - i) * dt, OutOfLimits = true, Kind = "excursion", Channel = channel });
            i = j;
        }
        return output;
    }

    // Transient disturbances: runs where the channel strays from its normal value by more than band for at least
    // minSec; a disturbance ends once the channel has been back within band for two minutes.
    public static List<LabEvent> Disturbances(double[] v, double dt, double normal, double band, double minSec, string channel = "")
    {
        var output = new List<LabEvent>();
        int n = v.Length, minRun = Math.Max(1, (int)Math.Round(minSec / dt));
        // At dt 60 this is 2 samples, at dt 1 it is 120.
        int settle = (int)Math.Round(120 / dt);                          // a disturbance ends once it has been normal for two minutes
        for (int i = 0; i < n; )
        {
            if (double.IsNaN(v[i]) || Math.Abs(v[i] - normal) <= band) { i++; continue; }
            // end is the last out-of-band sample; NaN counts towards the in-band run.
            int j = i, normalRun = 0, end = i; double peak = v[i];
            while (j < n)
            {
                if (!double.IsNaN(v[j]) && Math.Abs(v[j] - normal) > band) { normalRun = 0; end = j; if (Math.Abs(v[j] - normal) > Math.Abs(peak - normal)) peak = v[j]; }
                else if (++normalRun > settle) break;
                j++;
            }
            // The event ends at end, so trailing in-band samples are excluded and the next search
            // resumes right after it. Above follows the largest deviation, on either side.
            if (end - i + 1 >= minRun) output.Add(new LabEvent { I0 = i, I1 = end, Above = peak > normal, Peak = peak, Seconds = (end - i + 1) * dt, Kind = "disturbance", Channel = channel });
            i = end + 1;
        }
        return output;
    }

    // Samples where the time-stamps skipped, i.e. a gap longer than three nominal intervals and at least a minute.
    public static List<LabEvent> Gaps(DateTime[] t, double dt)
    {
        var output = new List<LabEvent>();
        // The threshold is at least 60 s: 60 at dt 1, 180 at dt 60. Time-stamps that go backwards
        // give a negative gap and are not reported.
        var expected = Math.Max(60, dt * 3);
        for (int i = 1; i < t.Length; i++)
        {
            var gap = (t[i] - t[i - 1]).TotalSeconds;
            if (gap > expected) output.Add(new LabEvent { I0 = i - 1, I1 = i, Seconds = gap, Kind = "gap" });
        }
        return output;
    }

    // Drift per hour as a least-squares slope over the samples selected by use; null where the log is shorter than
    // two hours or too few samples are left to say anything.
    public static double? DriftPerHour(DateTime[] t, double[] v, Func<int, bool>? use = null)
    {
        if (t.Length < 3 || (t[^1] - t[0]).TotalHours < 2) return null;
        double sx = 0, sy = 0, sxx = 0, sxy = 0; int m = 0;
        var t0 = t[0];
        // Strides so at most about 20000 points enter the fit: 50000 samples give step 2; use
        // receives the original index.
        var step = Math.Max(1, t.Length / 20000);
        for (int i = 0; i < t.Length; i += step)
        {
            if (double.IsNaN(v[i]) || use != null && !use(i)) continue;
            var x = (t[i] - t0).TotalHours; var y = v[i];
            sx += x; sy += y; sxx += x * x; sxy += x * y; m++;
        }
        if (m < 10) return null;
        var den = m * sxx - sx * sx;
        // Slope in the value's unit per hour; den is zero only when all used times coincide.
        return Math.Abs(den) < 1e-12 ? null : (m * sxy - sx * sy) / den;
    }

    // The mean kinetic temperature of the values in °C, with an activation energy over the gas constant of 10000 K.
    public static double? MeanKineticTemperature(double[] v)
    {
        const double beta = 10000;
        double s = 0; int m = 0;
        foreach (var x in v) if (!double.IsNaN(x)) { s += Math.Exp(-beta / (x + 273.15)); m++; }
        if (m == 0 || s <= 0) return null;
        // Values are taken as °C and converted to kelvin; a constant 25 °C gives back 25.
        return beta / -Math.Log(s / m) - 273.15;
    }

    // The mean interval between successive events, for a recurring cycle; null where there are too few events or
    // the intervals vary by more than a fifth of their mean.
    public static double? RegularInterval(DateTime[] t, IReadOnlyList<LabEvent> events)
    {
        if (events.Count < 3) return null;
        var gaps = new List<double>();
        // Intervals run between event starts, so events must come in time order, as Excursions and
        // Disturbances return them.
        for (int k = 1; k < events.Count; k++) gaps.Add((t[events[k].I0] - t[events[k - 1].I0]).TotalSeconds);
        var m = gaps.Average();
        var sd = Math.Sqrt(gaps.Sum(g => (g - m) * (g - m)) / Math.Max(1, gaps.Count - 1));
        // E.g. intervals 100, 110, 90 s: mean 100, sd 10, ratio 0.1, so 100 is returned.
        return m > 0 && sd / m < 0.2 ? m : null;
    }

    // Ripple of a held signal: the median over each minute of the range of its peak-to-peak spread, in percent of the level.
    public static double RipplePct(double[] v, double dt, int i0, int i1)
    {
        // One minute of samples but at least 5, so at dt 60 each window is 5 minutes; a trailing
        // partial window is dropped.
        int win = Math.Max(5, (int)Math.Round(60 / dt));
        var spreads = new List<double>();
        for (int i = i0; i + win <= i1 + 1; i += win)
        {
            var s = Basic(v, i, i + win - 1);
            // Each spread is max minus min in percent of that window's mean; windows with two or
            // fewer valid values or a mean near zero are skipped.
            if (s.N > 2 && Math.Abs(s.Mean) > 1e-12) spreads.Add((s.Max - s.Min) / Math.Abs(s.Mean) * 100);
        }
        return spreads.Count == 0 ? double.NaN : Percentile(spreads, 50);
    }

    // Runs in which any channel changes faster than rate, joined across pauses of up to joinSec.
    public static List<Span> Active(IReadOnlyList<double[]> channels, double dt, double rate, double joinSec)
    {
        // All channels are read up to the first channel's length; an empty list throws.
        int n = channels[0].Length;
        int joinN = (int)Math.Round(joinSec / dt);
        var moving = channels.Select(c => Rate(c, dt)).ToList();
        var output = new List<Span>();
        int start = -1, last = -1;
        for (int i = 0; i < n; i++)
        {
            bool on = moving.Any(m => Math.Abs(m[i]) > rate);
            // A new span begins only when the pause since the last active sample exceeds joinN
            // samples; each span ends on its last active sample. Since Rate differences
            // neighbours, one step marks the samples on both sides.
            if (on) { if (start < 0 || i - last > joinN) { if (start >= 0) output.Add(new Span { I0 = start, I1 = last }); start = i; } last = i; }
        }
        if (start >= 0) output.Add(new Span { I0 = start, I1 = last });
        return output;
    }
}
