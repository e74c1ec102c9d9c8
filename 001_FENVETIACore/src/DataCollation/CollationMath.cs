/*
 * Gap-tolerant statistics over sampled channel readings: a robust centre and spread, the smallest
 * step between readings, an AR(1)-adjusted effective sample size that feeds Student-t intervals, a
 * binned rolling-median baseline, a least-squares trend, an autocorrelation search for a repeating
 * cycle, a time-weighted share of readings passing a test, and a per-quantity excursion floor.
 * Trend passes its residuals to EffectiveN and then to T95. Baseline and Cycle place readings in
 * bins by elapsed seconds from t[0] up to t[^1]. No state is shared between calls.
 */
using FENVETIA.Core.DataPlotter;

namespace FENVETIA.Core.DataCollation;

/// <summary>Statistics that tolerate gaps (NaN) and irregular spacing.</summary>
public static class CollationMath
{
    /// <summary>Median. Unlike the mean, it is not dragged sideways by spikes.</summary>
    public static double Median(IEnumerable<double> values) => LabSignal.Percentile(values, 50);

    /// <summary>Robust spread in native units (1.4826 × MAD), so a single excursion
    /// does not make the whole dataset look unstable.</summary>
    public static double RobustSd(IEnumerable<double> values)
    {
        // NaN readings are dropped first, and fewer than two remaining gives 0. Example: 1, 2, 3,
        // 4, 100 has median 3 and absolute deviations 2, 1, 0, 1, 97 with median 1, so the result
        // is 1.4826 and the 100 barely counts.
        var a = values.Where(v => !double.IsNaN(v)).ToArray();
        if (a.Length < 2) return 0;
        var med = Median(a);
        return 1.4826 * Median(a.Select(v => Math.Abs(v - med)));
    }

    /// <summary>The display resolution the data actually carries: the smallest
    /// distinct step between adjacent readings.</summary>
    public static double Resolution(double[] v)
    {
        // Starts at infinity so any real step replaces it. If no two successive non-NaN readings
        // differ by more than 1e-9, the result is 0.
        var step = double.PositiveInfinity;
        var prev = double.NaN;
        foreach (var x in v)
        {
            // A NaN is skipped without resetting prev, so a step is measured across a gap between
            // the readings on either side of it.
            if (double.IsNaN(x)) continue;
            if (!double.IsNaN(prev))
            {
                var d = Math.Abs(x - prev);
                // Differences of 1e-9 or less count as repeats, not steps. Example: 20.1, 20.1,
                // 20.3, 20.2 gives steps of about 0.2 and 0.1, so about 0.1.
                if (d > 1e-9 && d < step) step = d;
            }
            prev = x;
        }
        return double.IsFinite(step) ? step : 0;
    }

    /// <summary>Effective number of observations once serial correlation is taken
    /// into account (AR-1 estimate, clamped). 875 correlated samples are worth far
    /// fewer independent ones when the confidence interval is computed.</summary>
    public static (double N, double Lag1) EffectiveN(double[] v, bool[]? use = null)
    {
        // The first pass counts and averages readings that are non-NaN and, when use is given,
        // flagged true. use must be at least as long as v.
        var n = 0; var sum = 0d;
        for (var i = 0; i < v.Length; i++)
            if (!double.IsNaN(v[i]) && (use is null || use[i])) { n++; sum += v[i]; }
        // With fewer than three usable readings there is no correlation estimate: the count is
        // returned, at least 1, with lag-1 correlation 0.
        if (n < 3) return (Math.Max(1, n), 0);
        var location = sum / n;
        double num = 0, den = 0;
        var prev = double.NaN;
        for (var i = 0; i < v.Length; i++)
        {
            // An unusable reading resets prev, so lag-one products are formed only between
            // adjacent usable indices and never across a gap.
            if (double.IsNaN(v[i]) || (use is not null && !use[i])) { prev = double.NaN; continue; }
            var d = v[i] - location;
            den += d * d;
            if (!double.IsNaN(prev)) num += d * prev;
            prev = d;
        }
        var r1 = den > 0 ? num / den : 0;
        // Negative correlation is clamped to 0, so the result never exceeds n. The 0.9995 cap
        // keeps 1 - r1 above zero.
        r1 = Math.Clamp(r1, 0, 0.9995);
        // Example: n = 875 and r1 = 0.8 gives 875 × 0.2 / 1.8 ≈ 97.2. The result is floored at 2.
        return (Math.Max(2, n * (1 - r1) / (1 + r1)), r1);
    }

    /// <summary>
    /// Student-t quantile at 0.975, the two-sided 95% factor. Degrees of freedom below 1 are raised
    /// to 1.
    /// </summary>
    public static double T95(double df) => StudentT.Quantile(0.975, Math.Max(1, df));
    public static double PValue(double t, double df) => 2 * (1 - StudentT.Cdf(Math.Abs(t), Math.Max(1, df)));

    // ---------- baseline: median over a centred time window ----------

    /// <summary>Short-window baseline down-sampled to irregular timestamps. Bins are
    /// found arithmetically, so a gap in the recording cannot shift the window.</summary>
    public static double[] Baseline(DateTime[] t, double[] v, double dt, double windowSec = 7200)
    {
        var n = v.Length;
        var result = new double[n];
        // Returns before t[0] is read, so empty input is handled.
        if (n == 0) return result;
        // Bins are at least 60 s wide. A reading's bin is its elapsed seconds from t[0] divided by
        // that width, so a recording gap only leaves bins empty.
        var bin = Math.Max(dt, 60);
        var t0 = t[0];
        // Example: 3 h of data in 60 s bins gives 10800 / 60 + 1 = 181 bins.
        var binCount = (int)((t[^1] - t0).TotalSeconds / bin) + 1;
        var index = new int[n];
        var bins = new List<double>?[binCount];
        for (var i = 0; i < n; i++)
        {
            var b = Math.Clamp((int)((t[i] - t0).TotalSeconds / bin), 0, binCount - 1);
            index[i] = b;
            // NaN readings still get a bin index, so they receive a baseline value, but they add
            // nothing to the bin.
            if (!double.IsNaN(v[i]))
                (bins[b] ??= new()).Add(v[i]);
        }

        // One representative value per bin, then a centred median over those bins.
        var perBin = new double[binCount];
        for (var b = 0; b < binCount; b++) perBin[b] = bins[b] is null ? double.NaN : MedianInPlace(bins[b]!);

        // The window length in bins is at least 5 and is made odd by | 1 so it centres on b.
        // Example: 7200 s at 60 s bins gives 120, then 121, so half is 60. Windows are cut short
        // at the ends rather than padded.
        var span = Math.Max(5, (int)Math.Round(windowSec / bin)) | 1;
        var half = span / 2;
        var filled = new double[binCount];
        var scratch = new List<double>(span);
        for (var b = 0; b < binCount; b++)
        {
            scratch.Clear();
            for (var k = Math.Max(0, b - half); k <= Math.Min(binCount - 1, b + half); k++)
                if (!double.IsNaN(perBin[k])) scratch.Add(perBin[k]);
            filled[b] = scratch.Count == 0 ? double.NaN : MedianInPlace(scratch);
        }

        // Bins with no data inherit from their neighbours so the baseline never gaps.
        var prev = double.NaN;
        // The forward pass copies the last known value into empty bins, and the backward pass then
        // fills leading empties. If every reading is NaN, both passes leave NaN.
        for (var b = 0; b < binCount; b++)
            if (double.IsNaN(filled[b])) filled[b] = prev; else prev = filled[b];
        prev = double.NaN;
        for (var b = binCount - 1; b >= 0; b--)
            if (double.IsNaN(filled[b])) filled[b] = prev; else prev = filled[b];

        for (var i = 0; i < n; i++) result[i] = filled[index[i]];
        return result;
    }

    /// <summary>
    /// Sorts the caller's list in place. An even count averages the two middle values. Both callers
    /// pass only non-empty lists.
    /// </summary>
    private static double MedianInPlace(List<double> a)
    {
        a.Sort();
        var n = a.Count;
        return n % 2 == 1 ? a[n / 2] : (a[n / 2 - 1] + a[n / 2]) / 2;
    }

    // ---------- movement, oscillation and excursions ----------

    public static (double PerDay, double CiHalf95, double Total, double Hours)? Trend(DateTime[] t, double[] v, bool[]? use = null)
    {
        var n = v.Length;
        // Thin to ~20 000 samples for the movement summaries.
        var list = new List<double>();
        var signal = new List<double>();
        // Example: n = 100000 gives stride 5, so about 20000 points are kept. Any n under 40000
        // keeps every index.
        var stride = Math.Max(1, n / 20000);
        var t0 = t.Length > 0 ? t[0] : DateTime.MinValue;
        for (var i = 0; i < n; i += stride)
        {
            if (double.IsNaN(v[i]) || (use is not null && !use[i])) continue;
            list.Add((t[i] - t0).TotalDays);
            signal.Add(v[i]);
        }
        // At least 10 usable points spanning at least one hour are needed. The x axis is elapsed
        // days from t[0].
        if (list.Count < 10) return null;
        var span = list[^1] - list[0];
        if (span * 24 < 1) return null;
        var mt = list.Average();
        var mv = signal.Average();
        double sxx = 0, sxy = 0;
        for (var i = 0; i < list.Count; i++)
        {
            sxx += (list[i] - mt) * (list[i] - mt);
            sxy += (list[i] - mt) * (signal[i] - mv);
        }
        if (sxx <= 0) return null;
        var slope = sxy / sxx;
        var intercept = mv - slope * mt;
        var resid = new double[list.Count];
        double rss = 0;
        for (var i = 0; i < list.Count; i++)
        {
            resid[i] = signal[i] - (intercept + slope * list[i]);
            rss += resid[i] * resid[i];
        }
        // Ordinary least-squares standard error of the slope, with n - 2 residual degrees of
        // freedom floored at 1.
        var se = Math.Sqrt(rss / Math.Max(1, list.Count - 2) / sxx);
        var (neff, _) = EffectiveN(resid);
        // The residuals are treated as consecutive. The error is inflated by sqrt(n / Neff), so
        // 1000 points with Neff 250 double it.
        se *= Math.Sqrt(list.Count / neff);
        var half = T95(neff - 2) * se;
        return (slope, half, slope * span, span * 24);
    }

    public static (double PeriodSec, double Swing)? Cycle(DateTime[] t, double[] v, double dt)
    {
        var n = v.Length;
        if (n < 50) return null;
        var dur = (t[^1] - t[0]).TotalSeconds;
        // Hold the binned series to 5 000 bins. Binning a two-month recording at one
        // second would ask the autocorrelation for lags of tens of thousands of bins.
        var bin = Math.Max(dt, dur / 5000);
        var bins = (int)(dur / bin) + 1;
        var sum = new double[bins];
        var cnt = new int[bins];
        for (var i = 0; i < n; i++)
        {
            if (double.IsNaN(v[i])) continue;
            var b = Math.Clamp((int)((t[i] - t[0]).TotalSeconds / bin), 0, bins - 1);
            sum[b] += v[i]; cnt[b]++;
        }
        var s = new double[bins];
        double last = double.NaN;
        for (var b = 0; b < bins; b++)
        {
            // Each empty bin carries the previous bin mean forward. The next step back-fills
            // leading empty bins from the first filled one.
            if (cnt[b] > 0) last = sum[b] / cnt[b];
            s[b] = last;
        }
        var first = Array.FindIndex(s, d => !double.IsNaN(d));
        if (first < 0) return null;
        for (var b = 0; b < first; b++) s[b] = s[first];

        // Example: one day in 60 s bins gives 1441 bins, maxLag = min(480.3, 180) = 180 and minLag
        // = 3.
        var maxLag = (int)Math.Min(bins / 3d, 10800 / bin);
        var minLag = Math.Max(3, (int)(120 / bin));
        if (maxLag <= minLag + 3) return null;

        // Slow-transient removal by a moving average ~4x longer than the largest lag.
        var half = (Math.Max(3, 4 * maxLag) | 1) / 2;
        var pre = new double[bins + 1];
        for (var i = 0; i < bins; i++) pre[i + 1] = pre[i] + s[i];
        var sout = new double[bins];
        for (var b = 0; b < bins; b++)
        {
            var a = Math.Max(0, b - half); var c = Math.Min(bins - 1, b + half);
            sout[b] = s[b] - (pre[c + 1] - pre[a]) / (c - a + 1);
        }

        var mean = sout.Average();
        for (var i = 0; i < bins; i++) sout[i] -= mean;
        var r0 = sout.Sum(d => d * d);
        if (r0 <= 1e-12) return null;

        var ac = new double[maxLag + 1];
        for (var lag = 1; lag <= maxLag; lag++)
        {
            double g = 0;
            // The sum is not divided by the overlap count, so longer lags lean toward zero.
            for (var i = lag; i < bins; i++) g += sout[i] * sout[i - lag];
            ac[lag] = g / r0;
        }
        var first0 = -1;
        // The peak search starts at the first negative lag, which skips the initial decay from lag
        // 0. No negative lag means no cycle.
        for (var lag = 1; lag <= maxLag; lag++) if (ac[lag] < 0) { first0 = lag; break; }
        if (first0 < 0) return null;
        var argmax = first0;
        for (var lag = first0; lag <= maxLag; lag++) if (ac[lag] > ac[argmax]) argmax = lag;
        if (ac[argmax] < 0.5 || argmax < minLag) return null;

        var period = argmax * bin;
        // Swing is measured on raw readings in non-overlapping windows one period long, counted in
        // samples at dt. Example: 1800 s at dt 60 gives 30. Windows with over 20% NaN are skipped,
        // and at least three must remain.
        var window = Math.Max(3, (int)Math.Round(period / dt));
        var swings = new List<double>();
        for (var i = 0; i + window <= n; i += window)
        {
            var lo = double.PositiveInfinity; var hi = double.NegativeInfinity; var used = 0;
            for (var k = i; k < i + window; k++)
            {
                if (double.IsNaN(v[k])) continue;
                used++;
                if (v[k] < lo) lo = v[k];
                if (v[k] > hi) hi = v[k];
            }
            if (used >= window * 0.8) swings.Add(hi - lo);
        }
        if (swings.Count < 3) return null;
        return (period, Median(swings));
    }

    /// <returns>Approximate share of recorded time, 0-100.</returns>
    public static double? TimeShare(DateTime[] t, double[] v, double dt, Func<double, bool> test)
    {
        double hits = 0, total = 0;
        for (var i = 0; i < v.Length; i++)
        {
            if (double.IsNaN(v[i])) continue;
            // Each reading is weighted by the time to the next reading, capped at 3·dt, so a 10
            // min gap at dt = 60 counts 180 s. The last reading gets dt. With no non-NaN readings
            // the result is null.
            var w = i + 1 < v.Length ? Math.Min((t[i + 1] - t[i]).TotalSeconds, dt * 3) : dt;
            total += w;
            if (test(v[i])) hits += w;
        }
        return total > 0 ? hits / total * 100 : null;
    }

    // ---------- units ----------

    /// <summary>Quantity-dependent excursion floor, in native units.</summary>
    public static double EventFloor(Quantity q, string unit, double level)
    {
        // A null unit is treated as empty. The substring checks pick the floor for °F and ppm
        // units. Other quantities use 2% of |level|, so level 50 gives 1.
        var u = (unit ?? "").ToLowerInvariant();
        return q switch
        {
            Quantity.Temperature => u.Contains("f") ? 0.5 : 0.3,
            Quantity.Gas => u.Contains("ppm") ? 300 : 0.3,
            Quantity.Humidity => 3,
            _ => Math.Max(1e-9, Math.Abs(level) * 0.02)
        };
    }
}
