/*
 * Writes a study out as CSV text in three shapes: a tidy long table with one row per reading, a
 * summary table with one row per analysed channel, and an event table. Every text cell goes
 * through Csv for quoting and every number through N with the invariant culture, so decimal points
 * stay '.' and NaN, infinite or missing values become empty cells. WriteTidy streams to a
 * TextWriter and returns a row count, while Summary and Events build and return whole strings.
 */
using System.IO;

namespace FENVETIA.Core.DataCollation
{
    public static class StudyExport
    {
        /// <summary>
        /// Null becomes an empty cell. A value is quoted only if it holds a comma, the separator, a
        /// quote, CR or LF, and inner quotes are doubled: a"b,c becomes "a""b,c".
        /// </summary>
        public static string Csv(string s, char sep = ',')
        {
            if (s == null) s = "";
            if (s.IndexOfAny(new[] { ',', sep, '"', '\n', '\r' }) < 0) return s;
            return "\"" + s.Replace("\"", "\"\"") + "\"";
        }

        // -------- per-dataset CSV (tidy format) --------
        public static long WriteTidy(Study st, TextWriter w)
        {
            // The header is fixed with commas, and this writer has no separator choice. Rows go
            // per dataset, then per included channel, then per timestamp, and the returned count
            // excludes the header.
            w.WriteLine("Log,Group,Location,Instrument,Channel,Position,Unit,Time,Hours from start,Value,Used,Set aside because");
            long rows = 0;
            foreach (var d in st.Datasets)
            {
                var t = d.Series.T;
                foreach (var c in d.Included)
                {
                    var raw = d.Raw(c.Key);
                    // which timestamps are set aside for this one channel, and why
                    var outReason = new string[t.Length];
                    // An exclusion with an empty Channel applies to every channel of the dataset;
                    // inactive ones are ignored.
                    foreach (var ex in d.Exclusions.Where(e => e.Active && (e.Channel.Length == 0 || e.Channel == c.Key)))
                    {
                        var (a, b) = d.IndexRange(ex.From, ex.To);
                        // IndexRange gives an inclusive index pair. ??= keeps the first reason
                        // found where exclusions overlap, so a row names only one reason.
                        for (int i = a; i <= b; i++) outReason[i] ??= ex.Reason;
                    }
                    // The descriptive columns are the same for every row of this channel, so they
                    // are quoted once here and reused.
                    string prefix = $"{Csv(d.Name)},{Csv(d.Group)},{Csv(d.Location)},{Csv(d.Instrument)},{Csv(c.Name)},{Csv(c.Position)},{Csv(c.Unit)},";
                    for (int i = 0; i < t.Length; i++)
                    {
                        double v = raw.V[i];
                        // A missing reading produces no row at all, not a row with an empty Value.
                        if (double.IsNaN(v)) continue;
                        w.Write(prefix);
                        w.Write(t[i].ToString("yyyy-MM-dd HH:mm:ss", Inv));
                        w.Write(',');
                        // Hours count from this dataset's first timestamp: a row 90 minutes in
                        // gives 1.5.
                        w.Write((t[i] - t[0]).TotalHours.ToString("0.#####", Inv));
                        w.Write(',');
                        w.Write(N(v));
                        w.Write(',');
                        // A row is used exactly when no active exclusion covered its index.
                        w.Write(outReason[i] == null ? "yes" : "no");
                        w.Write(',');
                        w.WriteLine(outReason[i] == null ? "" : Csv(outReason[i]));
                        rows++;
                    }
                }
            }
            return rows;
        }

        // -------- summary table --------
        public static string Summary(Study st, StudyResult r, char sep = ',')
        {
            var sb = new System.Text.StringBuilder();
            // The header is a single comma-joined string; every comma is then swapped for sep,
            // while data cells are quoted against sep instead.
            sb.AppendLine(string.Join(sep, "Log,Group,Location,Channel,Position,Unit,Valid readings,Set aside,Mean,SD,Min,Max,P5,P95," +
                "Steady level,Steady SD,95% CI half-width,Effective n,Set-point,Offset from set-point,Low limit,High limit,In range %," +
                "Trend per day,Trend 95% CI half-width,Change over log,Cycle period (min),Cycle swing,MKT,Event threshold,Events").Replace(',', sep));
            foreach (var c in r.Channels)
            {
                var d = c.Dataset; var s = c.Setup;
                // One row per entry of r.Channels, in that order. The cycle period is held in
                // seconds and shown in minutes, so 540 s becomes 9, and a null period gives an
                // empty cell.
                sb.AppendLine(string.Join(sep, new[]
                {
                    Csv(d.Name, sep), Csv(d.Group, sep), Csv(d.Location, sep), Csv(s.Name, sep), Csv(s.Position, sep), Csv(s.Unit, sep),
                    c.N.ToString(Inv), c.NSetAside.ToString(Inv), N(c.Mean), N(c.Sd), N(c.Min), N(c.Max), N(c.P5), N(c.P95),
                    N(c.Typical), N(c.TypicalSd), N(c.CiHalf), N(c.NEff, "0"),
                    N(s.SetPoint), N(c.Offset), N(s.Low), N(s.High), N(c.InRangePct, "0.##"),
                    N(c.DriftPerDay), N(c.DriftCiHalfPerDay), N(c.TotalChange),
                    N(c.CyclePeriodSec.HasValue ? c.CyclePeriodSec.Value / 60 : (double?)null, "0.#"), N(c.CycleSwing),
                    N(c.Mkt, "0.##"), N(c.Threshold), c.Events.Count.ToString(Inv),
                }));
            }
            return sb.ToString();
        }

        public static string Events(Study st, StudyResult r)
        {
            var sb = new System.Text.StringBuilder();
            // Each part of an event gets its own row, and the log name, event number, start and
            // event-wide recovery time repeat on every part row. Seconds are shown as minutes with
            // at most one decimal.
            sb.AppendLine("Log,Event,Started,Channel,Unit,Normal level,Furthest value,Deviation,Back to normal after (min),Recovered,Event back to normal after (min)");
            foreach (var e in r.Events)
                foreach (var p in e.Parts)
                    sb.AppendLine(string.Join(",", Csv(e.Dataset.Name), e.Number.ToString(Inv), e.Start.ToString("yyyy-MM-dd HH:mm:ss", Inv),
                        Csv(p.Name), Csv(p.Unit), N(p.Normal), N(p.Peak), N(p.Deviation), N(p.RecoverSec / 60, "0.#"),
                        p.Recovered ? "yes" : "no", N(e.BackAfterSec / 60, "0.#")));
            return sb.ToString();
        }

        /// <summary>
        /// The invariant culture keeps '.' as the decimal point and fixed date digits whatever the
        /// machine's locale.
        /// </summary>
        static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
        /// <summary>
        /// Up to six decimals with trailing zeros dropped, so 2.50 gives "2.5" and 3.0 gives "3";
        /// NaN and infinity give an empty cell.
        /// </summary>
        static string N(double v, string fmt = "0.######") => double.IsNaN(v) || double.IsInfinity(v) ? "" : v.ToString(fmt, Inv);
        /// <summary>
        /// A null value is an empty cell; otherwise formatting goes through the double overload.
        /// </summary>
        static string N(double? v, string fmt = "0.######") => v.HasValue ? N(v.Value, fmt) : "";
    }
}
