/*
 * Plain data holders for the results of analysing a lab log. Span marks a range of sample indices
 * into a series; Hold, LabEvent and PairRun extend it, while Finding and PairStep carry their own
 * index pair. LabResult gathers the chosen profile, the series, an overall verdict and headline,
 * key numbers, findings, per-channel statistics, holds, events, probe-pair runs and the limits
 * used per channel. ChannelLimits supplies the range test and the wording for limits.
 */
#nullable disable
namespace FENVETIA.Core.DataCollation
{
    public class Span
    {
        public int I0, I1;
        /// <summary>
        /// Both ends are inclusive, so I0 = 3 and I1 = 7 give a Length of 5; a span with I1 below
        /// I0 gives zero or a negative length.
        /// </summary>
        public int Length => I1 - I0 + 1;
    }
    public sealed class Hold : Span
    {
        public string Channel = "";
        public double Level, Sd;
        public double? SettleSec;
        public double Overshoot;
    }
    public sealed class LabEvent : Span
    {
        public string Channel = "";
        public string Kind = "";
        public bool OutOfLimits, Above;
        public double Peak, Seconds;
    }
    public sealed class Finding
    {
        public Severity Severity;
        public string Title = "";
        public string Detail = "";
        public string Channel = "";
        /// <summary>
        /// Both indices default to -1, which is outside every array index, for when no span is set.
        /// </summary>
        public int I0 = -1, I1 = -1;
        public override string ToString() => $"{Severity}: {Title} - {Detail}";
    }
    public sealed class KeyNumber
    {
        public Severity Severity;
        public string Label = "", Value = "", Note = "";
    }
    public sealed class ChannelLimits
    {
        /// <summary>
        /// Each value is optional; a null Low or High leaves that side unbounded.
        /// </summary>
        public double? Low, High, Target, Band;
        /// <summary>
        /// All four fields are nullable value types, so the copy can be edited without changing the
        /// original.
        /// </summary>
        public ChannelLimits Clone() => new ChannelLimits { Low = Low, High = High, Target = Target, Band = Band };
        public bool HasRange => Low.HasValue || High.HasValue;
        /// <summary>
        /// Bounds are inclusive: with Low = 2 and High = 8, 8 is inside and 8.01 is not. With no
        /// bounds every value is inside, NaN included; with any bound NaN fails the comparison and
        /// counts as outside.
        /// </summary>
        public bool Inside(double v) => (!Low.HasValue || v >= Low.Value) && (!High.HasValue || v <= High.Value);
        public override string ToString()
        {
            var ci = System.Globalization.CultureInfo.InvariantCulture;
            // Invariant culture with at most three decimals, so Low = -0.5 and High = 8 read "-0.5
            // to 8" whatever the machine's locale.
            if (Low.HasValue && High.HasValue) return Low.Value.ToString("0.###", ci) + " to " + High.Value.ToString("0.###", ci);
            if (Low.HasValue) return "at least " + Low.Value.ToString("0.###", ci);
            if (High.HasValue) return "at most " + High.Value.ToString("0.###", ci);
            return "no limits";
        }
    }
    public sealed class ChannelStats
    {
        public string Channel = "";
        public ChannelLimits Limits = new ChannelLimits();
        public int N;
        public double Min, Max, Mean, Sd, Median;
        public double? InRangePct;
        public double? DriftPerHour;
        public double? Mkt;
    }
    public sealed class PairRun : Span
    {
        public int Number;
        public Severity Verdict;
        public double Rate1, Rate2;
        public bool Probe1NotSeated, Probe2NotSeated;
        public string Why = "";
        public System.Collections.Generic.List<PairStep> Steps = new System.Collections.Generic.List<PairStep>();
    }
    public sealed class PairStep
    {
        public int I0, I1;
        public double SetPoint;
        public double Level1, Level2, Diff;
        public double? Settle1, Settle2;
        public bool Judged;
    }
    public sealed class LabResult
    {
        public LabProfile Profile = LabProfiles.General;
        public LabSeries Series = new LabSeries();
        public Severity Verdict = Severity.Pass;
        public string Headline = "";
        public System.Collections.Generic.List<KeyNumber> KeyNumbers = new System.Collections.Generic.List<KeyNumber>();
        public System.Collections.Generic.List<Finding> Findings = new System.Collections.Generic.List<Finding>();
        public System.Collections.Generic.List<ChannelStats> Stats = new System.Collections.Generic.List<ChannelStats>();
        public System.Collections.Generic.List<Hold> Holds = new System.Collections.Generic.List<Hold>();
        public System.Collections.Generic.List<LabEvent> Events = new System.Collections.Generic.List<LabEvent>();
        public System.Collections.Generic.List<PairRun> PairRuns = new System.Collections.Generic.List<PairRun>();
        public System.Collections.Generic.Dictionary<string, ChannelLimits> Limits = new System.Collections.Generic.Dictionary<string, ChannelLimits>();
        /// <summary>
        /// Fail, Check and Pass map to their upper-case words; any other Severity value falls
        /// through to "INFO".
        /// </summary>
        public static string VerdictWord(Severity s)
        {
            switch (s) { case Severity.Fail: return "FAIL"; case Severity.Check: return "CHECK"; case Severity.Pass: return "PASS"; default: return "INFO"; }
        }
    }
}
