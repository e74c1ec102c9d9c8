namespace FENVETIA.Core.Statistics;

/// <summary>
/// Descriptive and inferential statistics in the style of Excel's Data Analysis →
/// Descriptive Statistics (Mean / Standard Error / StdDev / Sample Variance /
/// Kurtosis / Skewness / Range / Minimum / Maximum / Sum / Count plus the 95%
/// Confidence Interval), together with quartiles, percentile rank, z-scores and
/// n-sigma outliers, Tukey boxplot fences, least-squares regression with p values,
/// correlation matrices and moving averages.
/// Sums and means are Neumaier compensated and residuals are computed from the
/// centred values (no catastrophic cancellation on high-mean data).
/// </summary>
public static class StatsEngine
{
    /// <summary>
    /// Null or non-finite values are counted in <see cref="StatsSummary.Missing"/> and
    /// excluded from every statistic; <paramref name="notNumbers"/> is stored as
    /// <see cref="StatsSummary.NotNumbers"/>.
    /// </summary>
    public static StatsSummary Describe(IEnumerable<double?> values, int notNumbers = 0)
    {
        var s = new StatsSummary { NotNumbers = notNumbers };
        var x = new List<double>();
        foreach (double? n in values)
        {
            if (n is not null && double.IsFinite(n.Value)) x.Add(n.Value);
            else s.Missing++;
        }
        return Fill(s, x);
    }

    public static StatsSummary Describe(IEnumerable<double> values) =>
        Describe(values.Select(v => (double?)v), 0);

    private static StatsSummary Fill(StatsSummary s, List<double> x)
    {
        int n = x.Count;
        s.Count = n;
        if (n == 0)
        {
            s.Sum = s.Mean = s.Median = s.Min = s.Max = s.Range = s.Q1 = s.Q3 = s.Iqr = double.NaN;
            return s;
        }
        var sorted = x.ToArray();
        Array.Sort(sorted);
        // Sorted is only set when there is at least one value; Box reads it after its Count check.
        s.Sorted = sorted;
        s.Min = sorted[0];
        s.Max = sorted[n - 1];
        s.Range = s.Max - s.Min;
        s.Sum = KahanSum(x);
        s.Mean = Mean(x);
        s.Median = Percentile(sorted, 0.5);
        s.Q1 = Percentile(sorted, 0.25);
        s.Q3 = Percentile(sorted, 0.75);
        s.Iqr = s.Q3 - s.Q1;

        // mode: the most frequent value (ties keep every equally frequent value)
        int best = 1, run = 1;
        var modes = new List<double>();
        // The loop runs to i == n so the final run is also compared. For 1,2,2,3,3 both 2 and 3
        // are modes with frequency 2; when every value is distinct best stays 1 and no mode is
        // set.
        for (int i = 1; i <= n; i++)
        {
            if (i < n && sorted[i] == sorted[i - 1]) { run++; continue; }
            if (run > best) { best = run; modes.Clear(); modes.Add(sorted[i - 1]); }
            else if (run == best && best > 1) modes.Add(sorted[i - 1]);
            run = 1;
        }
        if (best > 1) { s.Modes = modes; s.ModeFrequency = best; }

        if (n >= 2)
        {
            double sse = SumSquaredDeviations(x, s.Mean);
            s.VarianceSample = sse / (n - 1);
            s.VariancePopulation = sse / n;
            s.SdSample = Math.Sqrt(s.VarianceSample);
            s.SdPopulation = Math.Sqrt(s.VariancePopulation);
            s.StandardError = s.SdSample / Math.Sqrt(n);

            // 95% confidence interval on the mean (Student-t).
            s.TCritical = TInverse(0.975, n - 1);
            s.CiLow = s.Mean - s.TCritical * s.StandardError;
            s.CiHigh = s.Mean + s.TCritical * s.StandardError;
            // A zero mean would divide by zero, so the coefficient of variation is not set.
            if (s.Mean != 0) s.CoefficientOfVariation = s.SdSample / Math.Abs(s.Mean);

            if (s.SdSample > 0)
            {
                double m3 = 0, m4 = 0;
                foreach (double v in x)
                {
                    double z = (v - s.Mean) / s.SdSample;
                    double z2 = z * z;
                    m3 += z2 * z;
                    m4 += z2 * z2;
                }
                // The same formulas Excel uses on the Descriptive Statistics sheet.
                if (n >= 3) s.Skewness = n / ((n - 1d) * (n - 2d)) * m3;
                // The excess-kurtosis formula divides by (n − 3), so it needs at least four
                // values.
                if (n >= 4)
                    s.Kurtosis = (double)n * (n + 1) / ((n - 1d) * (n - 2d) * (n - 3d))
                               * m4 - 3d * (n - 1d) * (n - 1d) / ((n - 2d) * (n - 3d));
            }
        }
        else
        {
            // A single value has no sample variance; only the population spread, zero, is set.
            s.VariancePopulation = 0;
            s.SdPopulation = 0;
        }
        return s;
    }

    /// <summary>Neumaier-compensated (Kahan) summation.</summary>
    public static double KahanSum(IEnumerable<double> x)
    {
        double sum = 0, c = 0;
        foreach (double v in x)
        {
            double t = sum + v;
            // Neumaier step: the compensation takes the low bits from whichever operand is smaller
            // in magnitude. Summing 1e16, 1, −1e16 gives 0 plainly but 1 here, because the 1 lost
            // in the rounded total is kept in c.
            c += Math.Abs(sum) >= Math.Abs(v) ? (sum - t) + v : (v - t) + sum;
            sum = t;
        }
        return sum + c;
    }

    /// <summary>
    /// Compensated mean: the Kahan sum of the observations divided by n, plus the mean
    /// of the residuals from that first estimate as a correction.
    /// </summary>
    public static double Mean(IReadOnlyList<double> x)
    {
        int n = x.Count;
        if (n == 0) return double.NaN;
        double mean = KahanSum(x) / n, corr = 0;
        // Second pass: with an exact first estimate these residuals sum to zero; whatever remains
        // is the rounding error of that estimate, spread back over n.
        for (int i = 0; i < n; i++) corr += x[i] - mean;
        return mean + corr / n;
    }

    /// <summary>SSE = sum of squared deviations from the mean = Σd² − (Σd)²/n, clamped
    /// at zero against rounding.</summary>
    public static double SumSquaredDeviations(IReadOnlyList<double> x, double mean)
    {
        double sse = 0, sumDev = 0;
        for (int i = 0; i < x.Count; i++)
        {
            double d = x[i] - mean;
            sse += d * d;
            sumDev += d;
        }
        // Σd is zero only when the mean is exact; subtracting (Σd)²/n removes the bias from a
        // slightly-off mean. Rounding can still make the difference negative, hence the clamp.
        return Math.Max(0, sse - sumDev * sumDev / x.Count);
    }

    /// <summary>Excel QUARTILE.INC / PERCENTILE.INC: position p(n−1), linear interpolation.</summary>
    public static double Percentile(IReadOnlyList<double> sorted, double p)
    {
        int n = sorted.Count;
        if (n == 0 || double.IsNaN(p)) return double.NaN;
        p = Math.Clamp(p, 0, 1);
        double pos = (n - 1) * p;
        int i = (int)Math.Floor(pos);
        // Only reached when p = 1; it keeps the read inside the array at sorted[n − 1]. For
        // {1,2,3,4} with p = 0.25: pos = 0.75, giving 1 + 0.75·(2 − 1) = 1.75.
        if (i >= n - 1) return sorted[n - 1];
        double frac = pos - i;
        return sorted[i] + frac * (sorted[i + 1] - sorted[i]);
    }

    /// <summary>
    /// The inverse of <see cref="Percentile"/>: where <paramref name="value"/> falls in
    /// the sorted column as a 0–1 rank (ties share the first rank). Null when the value
    /// lies outside the column's range or there are no values.
    /// </summary>
    public static double? PercentileRank(IReadOnlyList<double> sorted, double value)
    {
        int n = sorted.Count;
        if (n == 0 || double.IsNaN(value) || value < sorted[0] || value > sorted[n - 1]) return null;
        // One value: it passed the range check, so it equals that value and takes the top rank.
        if (n == 1) return 1;
        int exact = -1;
        for (int i = 0; i < n; i++)
            if (sorted[i] == value) { exact = i; break; }
        // The linear scan finds the first equal element, so ties share the lowest rank.
        if (exact >= 0) return (double)exact / (n - 1);
        int lo = 0;
        while (lo < n - 1 && sorted[lo + 1] < value) lo++;
        // For {10, 20, 30} and value 25: lo = 1, frac = 0.5, rank = 1.5 / 2 = 0.75.
        double frac = (value - sorted[lo]) / (sorted[lo + 1] - sorted[lo]);
        return (lo + frac) / (n - 1);
    }

    /// <summary>z-column: (x − mean) / sample sd; 0 for a constant column.</summary>
    public static double[] ZScores(IReadOnlyList<double> x)
    {
        var s = Describe(x);
        var z = new double[x.Count];
        for (int i = 0; i < x.Count; i++)
            z[i] = s.SdSample > 0 ? (x[i] - s.Mean) / s.SdSample : 0;
        return z;
    }

    /// <summary>Boxplot statistics with the Tukey fences (whiskers at the most extreme
    /// values inside 1.5·IQR, everything beyond them listed as outliers) and the mean.</summary>
    public static BoxStats? Box(IEnumerable<double?> values, string label = "")
    {
        var s = Describe(values);
        if (s.Count == 0) return null;
        var box = new BoxStats
        {
            Label = label, Count = s.Count, Min = s.Min, Max = s.Max,
            Q1 = s.Q1, Median = s.Median, Q3 = s.Q3, Mean = s.Mean
        };
        double lowFence = s.Q1 - 1.5 * s.Iqr, highFence = s.Q3 + 1.5 * s.Iqr;
        // First/Last never run empty: lowFence ≤ Q1 ≤ max and highFence ≥ Q3 ≥ min, so some value
        // always lies inside each fence.
        box.WhiskerLow = s.Sorted.First(v => v >= lowFence);
        box.WhiskerHigh = s.Sorted.Last(v => v <= highFence);
        box.Outliers = s.Sorted.Where(v => v < lowFence || v > highFence).ToList();
        return box;
    }

    /// <summary>Values lying more than <paramref name="limit"/> sample sds from the
    /// mean, with their z-scores, ascending by row. Empty for a constant column.</summary>
    public static List<(int Row, double Value, double Z)> ZOutliers(
        IReadOnlyList<double?> values, double limit = 3)
    {
        var s = Describe(values);
        var list = new List<(int, double, double)>();
        // The negated test also covers a NaN sd, as when fewer than two values are usable.
        if (!(s.SdSample > 0)) return list;
        for (int i = 0; i < values.Count; i++)
            if (values[i] is double v && double.IsFinite(v))
            {
                double z = (v - s.Mean) / s.SdSample;
                // Row is the index into values, counting null and non-finite cells.
                if (Math.Abs(z) > limit) list.Add((i, v, z));
            }
        return list;
    }

    /// <summary>
    /// Least-squares line y = slope·x + intercept over the rows where both values are
    /// present and finite, with the Pearson r, r², the standard errors of both
    /// coefficients and the two-sided p value of a t-test on the slope (df = n−2). Null
    /// when fewer than two rows have both values or x is constant.
    /// </summary>
    public static RegressionResult? LinearRegression(
        IReadOnlyList<double?> xs, IReadOnlyList<double?> ys)
    {
        var px = new List<double>();
        var py = new List<double>();
        // Rows pair by index, up to the shorter list.
        for (int i = 0; i < Math.Min(xs.Count, ys.Count); i++)
            if (xs[i] is double x && ys[i] is double y && double.IsFinite(x) && double.IsFinite(y))
            { px.Add(x); py.Add(y); }
        int n = px.Count;
        if (n < 2) return null;
        double mx = Mean(px), my = Mean(py);
        double sxx = 0, syy = 0, sxy = 0;
        for (int i = 0; i < n; i++)
        {
            double dx = px[i] - mx, dy = py[i] - my;
            sxx += dx * dx;
            syy += dy * dy;
            sxy += dx * dy;
        }
        // The negated test also rejects a NaN Sxx.
        if (!(sxx > 0)) return null;
        var rr = new RegressionResult { N = n, MeanX = mx, MeanY = my, Sxx = sxx };
        rr.Slope = sxy / sxx;
        rr.Intercept = my - rr.Slope * mx;
        // A constant y has no correlation to measure; r is reported as 0, not NaN.
        rr.R = syy > 0 ? sxy / Math.Sqrt(sxx * syy) : 0;
        rr.RSquared = rr.R * rr.R;
        if (n > 2)
        {
            // Residual sum of squares, Syy − b·Sxy. Rounding can push it below zero on an exact
            // fit.
            double sse = Math.Max(0, syy - rr.Slope * sxy);
            rr.ResidualStdError = Math.Sqrt(sse / (n - 2));
            rr.SlopeStdError = rr.ResidualStdError / Math.Sqrt(sxx);
            // SE(intercept) = s·√(1/n + x̄²/Sxx).
            rr.InterceptStdError = rr.ResidualStdError * Math.Sqrt(1d / n + mx * mx / sxx);
            if (rr.SlopeStdError > 0)
                rr.PValue = 2 * (1 - TCdf(Math.Abs(rr.Slope / rr.SlopeStdError), n - 2));
            else rr.PValue = 0; // perfectly linear: no residual spread to test against
        }
        return rr;
    }

    /// <summary>Pearson r of two columns over their common complete rows; NaN when fewer
    /// than two rows are usable or x is constant.</summary>
    public static double Correlation(IReadOnlyList<double?> xs, IReadOnlyList<double?> ys) =>
        LinearRegression(xs, ys)?.R ?? double.NaN;

    /// <summary>Pairwise Pearson correlation matrix of the selected columns (1 on the
    /// diagonal; each pair uses its own complete rows).</summary>
    public static double[,] CorrelationMatrix(IReadOnlyList<IReadOnlyList<double?>> columns)
    {
        int k = columns.Count;
        var r = new double[k, k];
        for (int i = 0; i < k; i++)
            for (int j = i; j < k; j++)
                r[j, i] = r[i, j] = i == j ? 1 : Correlation(columns[i], columns[j]);
        return r;
    }

    /// <summary>Trailing moving average at each row; null until the window is full or
    /// when the window holds a missing value.</summary>
    public static double?[] MovingAverage(IReadOnlyList<double?> x, int window)
    {
        var y = new double?[x.Count];
        if (window < 1) return y;
        // With window 3, rows 0 and 1 stay null and row 2 averages rows 0–2. A window longer than
        // the list leaves every row null.
        for (int i = window - 1; i < x.Count; i++)
        {
            double sum = 0;
            bool whole = true;
            for (int j = i - window + 1; j <= i; j++)
                if (x[j] is double v && double.IsFinite(v)) sum += v;
                else { whole = false; break; }
            if (whole) y[i] = sum / window;
        }
        return y;
    }

    /// <summary>Gaussian density.</summary>
    public static double NormalPdf(double x, double mean, double sd)
    {
        // Covers a NaN sd as well as zero and negative.
        if (!(sd > 0)) return 0;
        return Math.Exp(-0.5 * ((x - mean) / sd) * ((x - mean) / sd))
               / (sd * Math.Sqrt(2 * Math.PI));
    }

    // ----- the distribution the confidence interval is built on -----

    private static readonly double[] _lanczos =
    {
        0.9999999999998099, 676.5203681218851, -1259.1392167224028, 771.3234287776531,
        -176.6150291621406, 12.507343278686905, -0.13857109526572012,
        9.984369578019572e-06, 1.5056327351493116e-07
    };

    /// <summary>ln Γ(x) by the Lanczos approximation (g = 7, n = 9), with the
    /// reflection formula for x &lt; 0.5.</summary>
    public static double LogGamma(double x)
    {
        // Reflection Γ(x)Γ(1−x) = π / sin(πx); the absolute value yields ln|Γ(x)| for negative x.
        if (x < 0.5)
            return Math.Log(Math.PI / Math.Abs(Math.Sin(Math.PI * x))) - LogGamma(1 - x);
        // The series is written for Γ(x + 1); t = x + g + 0.5 with g = 7.
        x -= 1;
        double a = _lanczos[0], t = x + 7.5;
        for (int i = 1; i < 9; i++) a += _lanczos[i] / (x + i);
        return 0.5 * Math.Log(2 * Math.PI) + (x + 0.5) * Math.Log(t) - t + Math.Log(a);
    }

    /// <summary>Regularized incomplete beta I_x(a, b) by the continued fraction
    /// (modified Lentz), using the tail symmetry for x ≥ (a+1)/(a+b+2).</summary>
    public static double IncompleteBeta(double a, double b, double x)
    {
        if (x <= 0) return 0;
        if (x >= 1) return 1;
        double front = Math.Exp(LogGamma(a + b) - LogGamma(a) - LogGamma(b)
                                + a * Math.Log(x) + b * Math.Log(1 - x));
        // Picks whichever side the continued fraction converges on quickly, using I_x(a,b) = 1 −
        // I_{1−x}(b,a).
        return x < (a + 1) / (a + b + 2)
            ? front * BetaCf(a, b, x) / a
            : 1 - front * BetaCf(b, a, 1 - x) / b;
    }

    private static double BetaCf(double a, double b, double x)
    {
        // Modified Lentz: any denominator near zero is replaced by tiny, so no step divides by
        // zero.
        const double tiny = 1e-300;
        double qab = a + b, qap = a + 1, qam = a - 1;
        double c = 1, d = 1 - qab * x / qap;
        if (Math.Abs(d) < tiny) d = tiny;
        d = 1 / d;
        double h = d;
        for (int m = 1; m <= 300; m++)
        {
            int m2 = 2 * m;
            double num = m * (b - m) * x / ((qam + m2) * (a + m2));
            d = 1 + num * d;
            if (Math.Abs(d) < tiny) d = tiny;
            c = 1 + num / c;
            if (Math.Abs(c) < tiny) c = tiny;
            d = 1 / d;
            h *= d * c;
            num = -(a + m) * (qab + m) * x / ((a + m2) * (qap + m2));
            d = 1 + num * d;
            if (Math.Abs(d) < tiny) d = tiny;
            c = 1 + num / c;
            if (Math.Abs(c) < tiny) c = tiny;
            d = 1 / d;
            double del = d * c;
            h *= del;
            // Stops once a factor no longer changes h; 300 iterations bound the loop.
            if (Math.Abs(del - 1) < 1e-15) break;
        }
        return h;
    }

    /// <summary>CDF of Student's t distribution with df degrees of freedom.</summary>
    public static double TCdf(double t, double df)
    {
        if (double.IsNaN(t) || df <= 0) return double.NaN;
        double ib = IncompleteBeta(df / 2, 0.5, df / (df + t * t));
        double tail = 0.5 * ib;
        return t >= 0 ? 1 - tail : tail;
    }

    /// <summary>Inverse of <see cref="TCdf"/> by bracketing and bisection.</summary>
    public static double TInverse(double p, double df)
    {
        if (df <= 0 || p <= 0 || p >= 1) return double.NaN;
        if (p == 0.5) return 0;
        // The distribution is symmetric, so only the upper half is searched.
        if (p < 0.5) return -TInverse(1 - p, df);
        double lo = 0, hi = 1;
        while (TCdf(hi, df) < p && hi < 1e12) hi *= 2;
        for (int i = 0; i < 200; i++)
        {
            double mid = 0.5 * (lo + hi);
            if (TCdf(mid, df) < p) lo = mid; else hi = mid;
            // Relative tolerance, so large quantiles stop as early as small ones.
            if (hi - lo <= 1e-15 * Math.Max(1, hi)) break;
        }
        return 0.5 * (lo + hi);
    }
}

/// <summary>One histogram bar: [Lo, Hi) with Lo inclusive, Hi exclusive (the last bin's
/// Hi is the maximum itself).</summary>
public sealed class HistogramBin
{
    public double Lo, Hi;
    public int Count;

    public double Mid => (Lo + Hi) / 2;
}
