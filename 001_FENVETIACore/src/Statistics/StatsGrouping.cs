namespace FENVETIA.Core.Statistics;

public sealed class CategoryGroup
{
    public string Label = "";
    public double Value;
    public int Rows;
    public int ValuesUsed;
    public bool IsOther;
    public int OtherMembers;
}

public sealed class PieResult
{
    public double Total;
    public int LeftOutNotPositive;
    public List<CategoryGroup> Slices = new();
}

/// <summary>
/// Bins and group-bys for distribution and pie charts: histogram bin counting with
/// suggested binning (Sturges' rule), and the category → measure group-by
/// (count / sum / mean) the pie charts are built on.
/// </summary>
public static class StatsGrouping
{
    /// <summary>Never more bins than this regardless of n.</summary>
    public const int MaxBins = 50;

    /// <summary>Pie-chart defaults: slices below this share of the total are folded
    /// into Other, and at most this many slices survive (the Other slice counts as one
    /// of them).</summary>
    public const int MaxPieSlices = 8;

    public const double OtherShare = 0.03;

    /// <summary>Label for a blank category cell.</summary>
    public const string Blank = "(blank)";

    /// <summary>Sturges' suggestion, 1 + ⌈log₂ n⌉, clamped to [1, MaxBins].</summary>
    public static int SuggestedBins(int n) =>
        n <= 1 ? 1 : Math.Clamp((int)Math.Ceiling(Math.Log(n, 2)) + 1, 1, MaxBins);

    /// <summary>
    /// Equal-width bins over [min, max] with counts; the last bin's upper edge is the
    /// maximum exactly (half-open [Lo, Hi) convention). A constant column yields
    /// a single unit-wide bin holding every value.
    /// </summary>
    public static List<HistogramBin> Histogram(IEnumerable<double> values, int bins = 0)
    {
        var x = values.Where(double.IsFinite).ToList();
        var list = new List<HistogramBin>();
        if (x.Count == 0) return list;
        double mn = x.Min(), mx = x.Max();
        // SuggestedBins: n = 100 gives ⌈log₂ 100⌉ + 1 = 7 + 1 = 8 bins.
        if (bins <= 0) bins = SuggestedBins(x.Count);
        bins = Math.Clamp(bins, 1, MaxBins);
        if (mx == mn)
        {
            // A zero-width bin would make w zero; one unit either side of the value gives the bar
            // a width.
            list.Add(new HistogramBin { Lo = mn - 0.5, Hi = mx + 0.5, Count = x.Count });
            return list;
        }
        double w = (mx - mn) / bins;
        for (int i = 0; i < bins; i++)
            list.Add(new HistogramBin
            {
                Lo = mn + i * w,
                Hi = i == bins - 1 ? mx : mn + (i + 1) * w
            });
        foreach (double v in x)
        {
            // The maximum gives (mx − mn)/w = bins exactly, so it is clamped into the last bin.
            // For 0–10 with 4 bins, w = 2.5 and the value 10 yields k = 4, stored in bin 3.
            int k = (int)Math.Floor((v - mn) / w);
            if (k >= bins) k = bins - 1; // floating-point spill past the last edge
            if (k < 0) k = 0;
            list[k].Count++;
        }
        return list;
    }

    /// <summary>
    /// Bins on a round grid instead of min + w·i: the width is taken from the
    /// {1, 2, 2.5, 5} × 10ᵏ family, one decade either side of (max − min)/bins, choosing
    /// the bin count nearest the requested one (fewer bins on a tie, never more than
    /// MaxBins); the bottom edge is the enclosing multiple of the width and the top
    /// edge rounds up if the data still overhang it. A constant column yields the
    /// single unit-wide bin; if no width fits, the plain equal-width histogram.
    /// </summary>
    public static List<HistogramBin> NiceHistogram(IEnumerable<double> values, int bins = 0)
    {
        var x = values.Where(double.IsFinite).ToList();
        if (x.Count == 0) return new List<HistogramBin>();
        double mn = x.Min(), mx = x.Max();
        if (bins <= 0) bins = SuggestedBins(x.Count);
        bins = Math.Clamp(bins, 1, MaxBins);
        if (mx == mn) return Histogram(x, 1);

        // (width, bottom edge) minimizing the deviation from the requested bin count.
        double raw = (mx - mn) / bins;
        double magnitude = Math.Pow(10, Math.Floor(Math.Log10(raw)));
        double width = 0, bottom = 0;
        int count = 0;
        foreach (double scale in new[] { magnitude / 10, magnitude, magnitude * 10 })
            foreach (double step in new[] { 1, 2, 2.5, 5 })
            {
                double w = step * scale;
                double lo = Math.Floor(mn / w) * w;
                // The −1e-9 stops rounding noise from adding a bin when the span is a whole number
                // of widths; the next line adds one back if the top edge still falls short of the
                // maximum.
                int n = (int)Math.Ceiling((mx - lo) / w - 1e-9);
                if (n < 1) n = 1;
                if (lo + n * w < mx) n++;
                if (n > MaxBins) continue;
                // For data 3–97 with 8 bins: raw = 11.75 and magnitude = 10. Width 10 from 0 gives
                // 10 bins (off by 2) and width 20 gives 5 (off by 3), so width 10 wins. Widths at
                // magnitude/10 need over 50 bins and are skipped.
                if (count == 0 ||
                    Math.Abs(n - bins) < Math.Abs(count - bins) ||
                    (Math.Abs(n - bins) == Math.Abs(count - bins) && n < count))
                {
                    width = w;
                    bottom = lo;
                    count = n;
                }
            }
        // Only reached when every candidate width needed more than MaxBins bins.
        if (count == 0) return Histogram(x, bins);

        var list = new List<HistogramBin>();
        for (int i = 0; i < count; i++)
            list.Add(new HistogramBin
            {
                Lo = Clean(bottom + i * width, width),
                Hi = Clean(bottom + (i + 1) * width, width)
            });
        foreach (double v in x)
        {
            // The 1e-12 moves a value sitting on an edge, whose quotient computes as 2.9999999…,
            // into the upper bin.
            int k = (int)Math.Floor((v - bottom) / width + 1e-12);
            if (k >= count) k = count - 1; // floating-point spill past the last edge
            if (k < 0) k = 0;
            list[k].Count++;
        }
        return list;
    }

    /// <summary>Rounds a bin edge to a decimal resolution finer than the width, so
    /// 1.2000000000000002 prints as 1.2.</summary>
    private static double Clean(double v, double width)
    {
        // Keeps about three significant decimals below the width: width 0.25 gives floor(log₁₀) =
        // −1, so edges round to 4 decimals.
        int decimals = Math.Clamp(3 - (int)Math.Floor(Math.Log10(width)), 0, 15);
        return Math.Round(v, decimals);
    }

    /// <summary>
    /// Groups category labels by value, for Count (rows per group), Sum and Mean (of
    /// the measure's finite numeric values). Blank labels go into the
    /// <see cref="Blank"/> group. Groups whose value is NaN are dropped; the rest are
    /// returned largest value first.
    /// </summary>
    public static List<CategoryGroup> Group(
        IReadOnlyList<string> categories, IReadOnlyList<double?> numbers, GroupMeasure measure)
    {
        var acc = new Dictionary<string, (int rows, int used, List<double> vals)>(StringComparer.Ordinal);
        var order = new List<string>();
        for (int i = 0; i < categories.Count; i++)
        {
            // Labels are trimmed and compared ordinally, so " a " and "a" share a group while "A"
            // is separate.
            string label = string.IsNullOrWhiteSpace(categories[i]) ? Blank : categories[i].Trim();
            if (!acc.TryGetValue(label, out var st))
            {
                st = (0, 0, new List<double>());
                order.Add(label);
            }
            st.rows++;
            // Rows past the end of numbers still count as rows but contribute no value.
            if (measure != GroupMeasure.Count && numbers is not null && i < numbers.Count &&
                numbers[i] is double v && double.IsFinite(v))
            {
                st.used++;
                st.vals.Add(v);
            }
            // The tuple is a value type: st is a copy, and the updated counts only persist once
            // written back.
            acc[label] = st;
        }
        var groups = new List<CategoryGroup>();
        foreach (string label in order)
        {
            var st = acc[label];
            double value = measure switch
            {
                GroupMeasure.Count => st.rows,
                GroupMeasure.Sum => StatsEngine.KahanSum(st.vals),
                _ => st.vals.Count > 0 ? StatsEngine.Mean(st.vals) : double.NaN
            };
            groups.Add(new CategoryGroup { Label = label, Value = value, Rows = st.rows, ValuesUsed = st.used });
        }
        // OrderByDescending is stable, so equal values keep their first-seen order.
        return groups.Where(g => !double.IsNaN(g.Value)).OrderByDescending(g => g.Value).ToList();
    }

    /// <summary>
    /// Pie slices: positive groups only (negative and zero values have no angle),
    /// largest first; slices below <paramref name="otherShare"/> of the total
    /// fold into one Other slice, and the number of slices is capped at
    /// <paramref name="maxSlices"/> including Other. A lone folded group stays named
    /// (folding it alone would change nothing).
    /// </summary>
    public static PieResult Pie(
        IReadOnlyList<CategoryGroup> groups,
        int maxSlices = MaxPieSlices,
        double otherShare = OtherShare)
    {
        var result = new PieResult();
        var positive = groups.Where(g => g.Value > 0 && double.IsFinite(g.Value))
                             .OrderByDescending(g => g.Value).ToList();
        // Counts groups with a value that is zero, negative or non-finite.
        result.LeftOutNotPositive = groups.Count - positive.Count;
        result.Total = StatsEngine.KahanSum(positive.Select(g => g.Value));
        if (positive.Count == 0 || !(result.Total > 0)) return result;

        var keep = new List<CategoryGroup>();
        var other = new CategoryGroup { Label = "Other", IsOther = true };
        foreach (var g in positive)
        {
            bool big = g.Value / result.Total >= otherShare;
            // The last slot goes to a named group only when exactly maxSlices groups exist, since
            // no Other slice will then be needed.
            if (big && (keep.Count < maxSlices - 1 || (keep.Count == maxSlices - 1 && positive.Count == maxSlices)))
            {
                keep.Add(g);
            }
            else
            {
                other.Value += g.Value;
                other.Rows += g.Rows;
                other.ValuesUsed += g.ValuesUsed;
                other.OtherMembers++;
            }
        }
        if (other.OtherMembers == 1)
        {
            // Folding a single group changes nothing: keep that group named.
            var lone = positive.First(g => !keep.Contains(g));
            keep.Add(lone);
        }
        else if (other.OtherMembers > 1)
        {
            // Invariant culture keeps the group count free of locale formatting.
            other.Label = $"Other ({other.OtherMembers.ToString(System.Globalization.CultureInfo.InvariantCulture)} groups)";
            keep.Add(other);
        }
        result.Slices = keep;
        return result;
    }

}

/// <summary>A column selected for the statistics: the raw cell texts and, parallel to
/// them, the parsed values (null where the cell is blank or not a number), with the
/// counts of empty and non-numeric cells.</summary>
public sealed class StatsColumn
{
    public string Name = "";
    public List<string> Raw = new();
    public List<double?> Numbers = new();
    public bool IsNumeric;
    public int Empty;
    public int NotNumbers;

    public int NumberCount => Numbers.Count(v => v.HasValue);

    public override string ToString() => Name;
}
