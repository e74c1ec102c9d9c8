/*
 * Turns parsed file data into a LabSeries: one timestamp array, with each channel's values
 * parallel to it and NaN marking missing readings. FromParsed keeps only columns that line up with
 * the timestamps and are mostly numeric, and guesses a quantity for each. Dt estimates the typical
 * sample interval and Duration the time covered.
 */
using FENVETIA.Core.DataPlotter;
#nullable disable
namespace FENVETIA.Core.DataCollation
{
    public sealed class LabChannel
    {
        /// <summary>
        /// The unit is bracketed only when present, e.g. "Probe A [°C]".
        /// </summary>
        public string Label => Unit.Length > 0 ? Name + " [" + Unit + "]" : Name;
        public string Name = "";
        public string Unit = "";
        public Quantity Quantity = Quantity.Other;
        /// <summary>
        /// V has one entry per timestamp in the owning series, so V[i] belongs to T[i].
        /// </summary>
        public double[] V = System.Array.Empty<double>();
        public override string ToString() => Label;
    }
    public sealed class LabSeries
    {
        public string Source = "";
        public System.DateTime[] T = System.Array.Empty<System.DateTime>();
        public System.Collections.Generic.List<LabChannel> Channels = new System.Collections.Generic.List<LabChannel>();
        public int Count => T.Length;
        /// <summary>
        /// Recomputed on every read. At most about 5000 gaps are measured: with 20000 timestamps
        /// step is 4, and a 20 s jump between T[i-4] and T[i] counts as 5 s per sample. Zero or
        /// negative gaps are skipped, and 1 is returned when there are fewer than two timestamps or
        /// no positive gap.
        /// </summary>
        public double Dt
        {
            get
            {
                if (T.Length < 2) return 1;
                var ds = new System.Collections.Generic.List<double>(System.Math.Min(T.Length, 5000));
                int step = System.Math.Max(1, T.Length / 5000);
                for (int i = step; i < T.Length; i += step)
                {
                    double s = (T[i] - T[i - step]).TotalSeconds / step;
                    if (s > 0) ds.Add(s);
                }
                if (ds.Count == 0) return 1;
                ds.Sort();
                // Takes the median gap (the upper one for an even count), floored at 0.001 s.
                return System.Math.Max(0.001, ds[ds.Count / 2]);
            }
        }
        /// <summary>
        /// Last minus first, so it assumes ascending timestamps; zero with fewer than two.
        /// </summary>
        public System.TimeSpan Duration => T.Length >= 2 ? T[T.Length - 1] - T[0] : System.TimeSpan.Zero;
        public static LabSeries FromParsed(ParsedData p)
        {
            if (p == null) throw new System.ArgumentNullException(nameof(p));
            if (!p.IsTimeSeries || p.Timestamps.Count < 10) throw new System.InvalidOperationException("Data Collation needs a time-series log: a date/time column and at least 10 rows.");
            var s = new LabSeries { Source = p.Path, T = p.Timestamps.ToArray() };
            foreach (var c in p.Columns)
            {
                // Columns of a different length are skipped so every V stays aligned with T.
                if (c.Values.Count != s.T.Length) continue;
                // At least half the rows must be finite numbers: 100 rows need 50.
                if (System.Linq.Enumerable.Count(c.Values, v => v.HasValue && System.Double.IsFinite(v.Value)) < s.T.Length * 0.5) continue;
                // A column is dropped only when it is both off by default and carries an exclusion
                // reason.
                if (!c.PlottedDefault && c.ExcludedReason.Length > 0) continue;
                var ch = new LabChannel
                {
                    Name = c.Name.Length > 0 ? c.Name : c.RawName,
                    Unit = c.Unit ?? "",
                    V = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(c.Values, v => v.HasValue && System.Double.IsFinite(v.Value) ? v.Value : System.Double.NaN))
                };
                ch.Quantity = LabQuantity.Guess(ch.Name, ch.Unit, ch.V);
                s.Channels.Add(ch);
            }
            // Reached when every column was filtered out above.
            if (s.Channels.Count == 0) throw new System.InvalidOperationException("No measurement column was found in this log.");
            return s;
        }
    }
}
