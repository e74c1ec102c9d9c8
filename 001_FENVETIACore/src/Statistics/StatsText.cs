/*
 * Turns statistics results into display text for a metrics panel. SummaryLines and RegressionLines
 * build StatsLine rows from StatsSummary and RegressionResult. Each row holds a key, a label, a
 * formatted value and a plain-language meaning. CorrelationSentence and RankSentence each return a
 * single sentence. Num is the shared number formatter, Percent and Ordinal format shares and
 * ranks, and Strength grades a correlation for both the sentence and the regression r row. Every
 * number is formatted with the invariant culture, so the decimal point and grouping commas do not
 * change with the machine's locale.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace FENVETIA.Core.Statistics;

/// <summary>
/// Key is a short identifier such as "mean" or "sd"; it repeats across the two builders, since both
/// use "se".
/// </summary>
public sealed class StatsLine
{
    public string Key = "";
    public string Measure = "";
    public string Value = "";
    public string Meaning = "";
    public StatsLine(string key, string measure, string value, string meaning) { Key = key; Measure = measure; Value = value; Meaning = meaning; }
}

/// <summary>Turns the numbers into the sentences anyone would write by hand, for the metrics panel.</summary>
public static class StatsText
{
    /// <summary>
    /// Shared invariant culture so "1,234.5" reads the same on every machine.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    // six significant places is what a report usually wants, without "4817260.55" turning into noise
    public static string Num(double v)
    {
        // NaN and the infinities get symbols because the rounding steps below cannot handle them.
        if (double.IsNaN(v)) return "-";
        if (double.IsPositiveInfinity(v)) return "∞";
        if (double.IsNegativeInfinity(v)) return "-∞";
        if (v == 0) return "0";
        double a = Math.Abs(v);
        // Outside 1e-6 to 1e12 the value switches to scientific form, for example 0.00000012
        // becomes "1.2E-7".
        if (a >= 1e12 || a < 1e-6) return v.ToString("0.#####E+0", Inv);
        int magnitude = (int)Math.Floor(Math.Log10(a));
        // Keeps six significant digits. 4817260.55 has magnitude 6, so decimals clamps to 0 and
        // gives "4,817,261". 0.0123456789 has magnitude -2, so 7 decimals give "0.0123457".
        int decimals = Math.Clamp(5 - magnitude, 0, 12);
        double r = Math.Round(v, decimals, MidpointRounding.AwayFromZero);
        // Rounding is already done, so the optional "#" places drop trailing zeros, and Math.Max
        // keeps the pattern valid when decimals is 0.
        string txt = r.ToString("#,0." + new string('#', Math.Max(1, decimals)), Inv);
        return txt.EndsWith(".") ? txt.TrimEnd('.') : txt;
    }

    /// <summary>
    /// 0.1234 becomes "12.3 %" and 0.05678 becomes "5.68 %": one decimal at 10 % and above, two
    /// below. A non-finite share shows "-".
    /// </summary>
    public static string Percent(double share) => double.IsFinite(share) ? (Math.Abs(share * 100) >= 10 ? (share * 100).ToString("0.#", Inv) : (share * 100).ToString("0.##", Inv)) + " %" : "-";

    /// <summary>
    /// 2.5 becomes "2.5th". 11, 12 and 13 (and 111 to 113) take "th", while 21, 22 and 23 take
    /// "st", "nd" and "rd".
    /// </summary>
    public static string Ordinal(double p)
    {
        string s = p.ToString("0.##", Inv);
        if (p != Math.Floor(p)) return s + "th";
        int n = (int)p;
        int hundred = n % 100;
        string suffix = (hundred >= 11 && hundred <= 13) ? "th" : (n % 10) switch { 1 => "st", 2 => "nd", 3 => "rd", _ => "th" };
        return s + suffix;
    }

    /// <summary>Every one-number-per-row result the summary block should show, each with its meaning.</summary>
    public static List<StatsLine> SummaryLines(StatsSummary s, string column)
    {
        string N(double v) => Num(v);
        var lines = new List<StatsLine>();
        // Counts empty cells and non-number cells separately, so the count row explains why n may
        // be smaller than the row count.
        string missing = s.Missing + s.NotNumbers == 0 ? "No cells were left out." :
            $"Left out: {s.Missing} empty cell(s)" + (s.NotNumbers > 0 ? $" and {s.NotNumbers} cell(s) that are not numbers." : ".");
        lines.Add(new StatsLine("count", "Count (n)", s.Count.ToString("#,0", Inv), $"How many numbers in \"{column}\" were used. {missing}"));
        // With no numbers only the count row is returned, because every other measure would be
        // meaningless.
        if (s.Count == 0) return lines;

        lines.Add(new StatsLine("mean", "Mean (average)", N(s.Mean), "Add every value and divide by the count."));
        lines.Add(new StatsLine("median", "Median", N(s.Median), $"The middle value: half of the values are {N(s.Median)} or less, half are {N(s.Median)} or more."));
        // At most five modes are listed, with an ellipsis when more tie.
        lines.Add(new StatsLine("mode", "Mode", s.Modes.Count == 0 ? "none" : string.Join(", ", s.Modes.Take(5).Select(N)) + (s.Modes.Count > 5 ? " …" : ""),
            s.Modes.Count == 0 ? "No value occurs more than once." : s.Modes.Count == 1 ? $"The most common value; it occurs {s.ModeFrequency} times." : $"These values are the most common; each occurs {s.ModeFrequency} times."));
        lines.Add(new StatsLine("min", "Minimum", N(s.Min), "The smallest value."));
        lines.Add(new StatsLine("max", "Maximum", N(s.Max), "The largest value."));
        lines.Add(new StatsLine("range", "Range", N(s.Range), "Largest minus smallest: the values span " + N(s.Range) + "."));
        lines.Add(new StatsLine("sum", "Sum", N(s.Sum), "All values added together."));
        // The sample measures divide by n - 1, so they appear only from two values on.
        if (s.Count >= 2)
        {
            lines.Add(new StatsLine("sd", "Standard deviation (sample)", N(s.SdSample), $"Typical distance of a value from the mean. About two thirds of values usually lie between {N(s.Mean - s.SdSample)} and {N(s.Mean + s.SdSample)}. Use this one when the data is a sample of something larger (Excel STDEV.S)."));
            lines.Add(new StatsLine("sdp", "Standard deviation (whole population)", N(s.SdPopulation), "The same, when the data is EVERY member of the group, not a sample (divides by n instead of n - 1; Excel STDEV.P)."));
            lines.Add(new StatsLine("var", "Variance (sample)", N(s.VarianceSample), "The standard deviation squared - used in further calculations."));
        }
        lines.Add(new StatsLine("q1", "Lower quartile (Q1, 25th percentile)", N(s.Q1), "A quarter of the values are below this."));
        lines.Add(new StatsLine("q3", "Upper quartile (Q3, 75th percentile)", N(s.Q3), "A quarter of the values are above this."));
        lines.Add(new StatsLine("iqr", "Interquartile range (spread)", N(s.Iqr), $"The middle half of the values lie between {N(s.Q1)} and {N(s.Q3)}, a spread of {N(s.Iqr)}."));
        // These three rows are left out whenever the summary holds a non-finite value, such as
        // NaN.
        if (double.IsFinite(s.CoefficientOfVariation)) lines.Add(new StatsLine("cv", "Coefficient of variation", Percent(s.CoefficientOfVariation), "Standard deviation as a share of the mean: how big the spread is compared with the values themselves."));
        // Absolute skewness under 0.5 is described as even; otherwise the sign picks which tail is
        // named.
        if (double.IsFinite(s.Skewness)) lines.Add(new StatsLine("skew", "Skewness", N(s.Skewness),
            Math.Abs(s.Skewness) < 0.5 ? "Close to 0: the values are spread about evenly on both sides of the middle." : s.Skewness > 0 ? "Positive: a longer tail of LARGE values pulls the mean above the median." : "Negative: a longer tail of SMALL values pulls the mean below the median."));
        if (double.IsFinite(s.Kurtosis)) lines.Add(new StatsLine("kurt", "Kurtosis (excess)", N(s.Kurtosis),
            Math.Abs(s.Kurtosis) < 1 ? "Close to 0: tails like a normal bell curve." : s.Kurtosis > 0 ? "Positive: more extreme values (heavier tails) than a bell curve." : "Negative: fewer extreme values (flatter) than a bell curve."));
        if (s.Count >= 2)
        {
            lines.Add(new StatsLine("se", "Standard error of the mean", N(s.StandardError), "How much the mean itself would vary from one sample to the next."));
            // The interval is built from TCritical with n - 1 degrees of freedom, for example t
            // for 9 degrees when there are ten values.
            lines.Add(new StatsLine("ci", "95 % confidence interval of the mean", N(s.CiLow) + " to " + N(s.CiHigh), $"With 95 % confidence the true mean lies in this range (Student's t = {N(s.TCritical)}, {s.Count - 1} degrees of freedom)."));
        }
        return lines;
    }

    public static string Strength(double r)
    {
        if (!double.IsFinite(r)) return "cannot be worked out";
        double m = Math.Abs(r);
        // 0.05 gives "almost no straight-line relationship", 0.25 gives "a weak positive
        // relationship" and -0.95 gives "a very strong negative relationship".
        string word = m < 0.1 ? "almost no" : m < 0.3 ? "a weak" : m < 0.7 ? "a moderate" : m < 0.9 ? "a strong" : "a very strong";
        if (m < 0.1) return $"{word} straight-line relationship";
        return $"{word}{(r > 0 ? " positive" : " negative")} relationship";
    }

    public static string CorrelationSentence(string xName, string yName, double r)
    {
        // A non-finite r is reported as too few pairs or a constant column, not as a number.
        if (!double.IsFinite(r)) return xName + " and " + yName + ": not enough pairs of numbers (or one of them never changes).";
        string direction = Math.Abs(r) < 0.1 ? "they do not move together in a straight line" :
            r > 0 ? $"when {xName} is higher, {yName} tends to be higher too" : $"when {xName} is higher, {yName} tends to be lower";
        return $"{xName} and {yName}: r = {r.ToString("0.00", Inv)} - {Strength(r)}; {direction}.";
    }

    public static List<StatsLine> RegressionLines(RegressionResult r, string x, string y)
    {
        var lines = new List<StatsLine>();
        // The sign is split off so the equation reads "y = 2 × x - 3" instead of "+ -3".
        string b = r.Intercept < 0 ? "-" : "+";
        lines.Add(new StatsLine("eq", "Line (equation)", $"{y} = {Num(r.Slope)} × {x} {b} {Num(Math.Abs(r.Intercept))}", $"The straight line that fits the points best (least squares)."));
        // Uses the absolute slope, with "more" or "less" carrying the direction.
        lines.Add(new StatsLine("slope", "Slope", Num(r.Slope), $"Each 1 more of {x} goes with {Num(Math.Abs(r.Slope))} {(r.Slope >= 0 ? "more" : "less")} of {y}, on average."));
        lines.Add(new StatsLine("intercept", "Intercept", Num(r.Intercept), $"The line's value of {y} when {x} is 0."));
        lines.Add(new StatsLine("r", "Correlation (r)", r.R.ToString("0.0000", Inv), Strength(r.R) + " between -1 and +1."));
        lines.Add(new StatsLine("r2", "R² (fit)", Percent(r.RSquared), $"How much of the ups and downs of {y} the line explains."));
        lines.Add(new StatsLine("n", "Pairs used (n)", r.N.ToString("#,0", Inv), "Rows where both columns hold a number."));
        // The p-value and prediction-error rows appear only when PValue is finite.
        if (double.IsFinite(r.PValue))
        {
            // Values under 0.0001 show as "< 0.0001"; 0.05 is the cut-off for the wording.
            lines.Add(new StatsLine("p", "p-value (slope)", r.PValue < 0.0001 ? "< 0.0001" : r.PValue.ToString("0.0000", Inv),
                r.PValue < 0.05 ? "Below 0.05: a relationship this clear would rarely happen by chance." : "0.05 or more: the slope could well be chance - treat the line with care."));
            lines.Add(new StatsLine("se", "Typical error of a prediction", Num(r.ResidualStdError), $"Points lie about this far above or below the line (in {y})."));
        }
        return lines;
    }

    /// <summary>Where a value sits in the data, for the "what does one row tell me" line.</summary>
    public static string RankSentence(IReadOnlyList<double> sorted, double value)
    {
        // A null rank is read here as a value outside the data, and the messages assume sorted is
        // ascending, since sorted[0] is taken as the smallest and sorted[^1] as the largest.
        var rank = StatsEngine.PercentileRank(sorted, value);
        if (sorted.Count == 0) return "There are no numbers to compare with.";
        if (rank is null) return value < sorted[0] ? $"{Num(value)} is below every value (the smallest is {Num(sorted[0])})." : $"{Num(value)} is above every value (the largest is {Num(sorted[^1])}).";
        int below = sorted.Count(v => v < value), same = sorted.Count(v => v == value);
        // The rank is a fraction, so 0.734 becomes 73 and then "73rd percentile"; the counts of
        // lower and equal values follow it.
        return $"{Num(value)} is at the {Ordinal(Math.Round(rank.Value * 100, MidpointRounding.AwayFromZero))} percentile: {below} of {sorted.Count} values are lower" +
               (same > 0 ? $" and {same} equal it." : ".");
    }
}
