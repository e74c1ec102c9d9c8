/*
 * Plain data holders filled by the study analysis: per-channel statistics, excursions split into
 * each channel's part, paired comparisons, ranked findings and validation issues, all gathered by
 * StudyResult. They hold references to the Dataset and ChannelSetup they describe and carry no
 * logic beyond a few derived properties, ToString and one lookup.
 */
using FENVETIA.Core.DataPlotter;

namespace FENVETIA.Core.DataCollation;

/// <summary>A finding that may block or caveat the report, anchored to a location.</summary>
public sealed class ValidationIssue
{
    public Severity Severity = Severity.Check;
    public IssueKind Kind;
    public Dataset? Dataset;
    public string Channel = "";
    public DateTime From, To;
    public string Title = "";
    public string Detail = "";
    public int Count;
    /// <summary>The exclusion that resolving this issue would create.</summary>
    public Exclusion? Suggestion;
}

public sealed class Comparison
{
    /// <summary>
    /// A and B take the form built by Study.Ref and read back by Study.Resolve.
    /// </summary>
    public string A = "";   // dataset id | channel key
    public string B = "";
    public double? Tolerance;
}

public sealed class ChannelResult
{
    /// <summary>
    /// null! leaves these to be assigned later. Reading Label before Setup is set throws.
    /// </summary>
    public Dataset Dataset = null!;
    public ChannelSetup Setup = null!;
    public string Label => Setup.Label;
    public int N;
    public int NSetAside;
    /// <summary>
    /// NaN defaults mark statistics not computed, while optional results use null instead.
    /// </summary>
    public double Mean = double.NaN, Sd = double.NaN, Median = double.NaN,
                  Min = double.NaN, Max = double.NaN, P5 = double.NaN, P95 = double.NaN;
    public double? Offset;
    public double? InRangePct, AbovePct, BelowPct;
    public double Typical = double.NaN, TypicalSd = double.NaN;
    public double? DriftPerDay, DriftCiHalfPerDay, TotalChange, TrendHours;
    public double CiHalf = double.NaN, NEff = double.NaN;
    public double[] Baseline = Array.Empty<double>();
    public List<ChannelEventPart> Events = new();
    public double Threshold, Resolution, Noise, ValidHours;
    public bool DriftMeaningful;

    // Cold-chain deliverables (null where not applicable)
    public double? CyclePeriodSec, CycleSwing;
    public double? Mkt;
}

/// <summary>One channel's share of an excursion.</summary>
public sealed class ChannelEventPart
{
    public string Key = "";
    public string Name = "";
    public string Unit = "";
    public int I0, IPeak, IBack;
    public double Peak, Deviation, Normal, RecoverSec;
    public bool Recovered;
    public double Threshold;
}

public sealed class StudyEvent
{
    public int Number;
    public Dataset Dataset = null!;
    public int I0, I1;
    public DateTime Start, End;
    public List<ChannelEventPart> Parts = new();
    public string Slowest = "";
    public bool AllRecovered = true;
    public double BackAfterSec;
    public string Direction = "";
}

public sealed class ComparisonResult
{
    public Comparison Comparison = null!;
    public ChannelResult A = null!, B = null!;
    /// <summary>
    /// Taken from A's setup, so both sides are reported in A's unit. Reading it before A is set
    /// throws.
    /// </summary>
    public string Unit => A.Setup.Unit;
    public bool Paired;
    public int N;
    public double MeanDiff = double.NaN, SdDiff = double.NaN, P5 = double.NaN, P95 = double.NaN,
                  CiHalf = double.NaN, NEff = double.NaN;
    public double? PValue;
    public double? PctBeyondTolerance;
    public double? PctAHigher;
    public Severity Severity;

    /// <summary>
    /// Empty defaults let a result without series data be read without null checks.
    /// </summary>
    public DateTime[] T = Array.Empty<DateTime>();
    public double[] Diff = Array.Empty<double>();
    public string Words = "";
}

/// <summary>One line of "what's important", with enough to jump to its evidence.</summary>
public sealed class KeyFinding
{
    public Severity Severity;
    public string Title = "";
    public string Detail = "";
    public Dataset? Dataset;
    public string Channel = "";
    public DateTime? From, To;
    public double Weight;
    public override string ToString() => $"{Severity}: {Title} - {Detail}";
}

public sealed class StudyResult
{
    public List<ChannelResult> Channels = new();
    public List<StudyEvent> Events = new();
    public List<ComparisonResult> Comparisons = new();
    public List<KeyFinding> Findings = new();
    public List<ValidationIssue> Issues = new();
    public string Summary = "";
    /// <summary>Instrument check results, one per record set.</summary>
    public Dictionary<string, LabResult> InstrumentChecks = new();

    /// <summary>
    /// Matches the dataset by reference, not by Id, so a different Dataset object with the same Id
    /// finds nothing. Returns the first match or null.
    /// </summary>
    public ChannelResult? Of(Dataset d, string key) => Channels.FirstOrDefault(c => ReferenceEquals(c.Dataset, d) && c.Setup.Key == key);
}
