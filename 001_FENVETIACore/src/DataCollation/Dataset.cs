using FENVETIA.Core.DataPlotter;
using Newtonsoft.Json;

namespace FENVETIA.Core.DataCollation;

/// <summary>One source, held at the instrument's full native rate. Exclusions and
/// channel roles live here; values are never copied so thresholds can be changed freely.</summary>
public sealed class Dataset
{
    /// <summary>
    /// Eight hex characters taken from a new GUID.
    /// </summary>
    public string Id = Guid.NewGuid().ToString("N")[..8];
    public string Name = "";
    public string SourcePath = "";
    public string SourceKind = "file";
    public DateTime Imported = DateTime.Now;

    public string Group = "";
    public string Instrument = "";
    public string Location = "";
    public string Notes = "";
    public string ProfileId = "general";
    public List<string> SourceNotes = new();

    public List<ChannelSetup> Channels = new();
    public List<Exclusion> Exclusions = new();

    [JsonIgnore] public LabSeries Series = new();

    /// <summary>
    /// Names over 34 characters are cut to 32 plus an ellipsis.
    /// </summary>
    [JsonIgnore] public string ShortName => Name.Length <= 34 ? Name : Name[..32] + "…";
    public bool Validated;

    public ChannelSetup? Channel(string key) => Channels.FirstOrDefault(c => c.Key == key);
    public LabChannel? Raw(string key) => Series.Channels.FirstOrDefault(c => c.Name == key);
    /// <summary>
    /// Included channels with no matching raw channel are left out.
    /// </summary>
    [JsonIgnore] public IEnumerable<ChannelSetup> Included => Channels.Where(c => c.Include && Raw(c.Key) is not null);

    /// <param name="key">Channel key; exclusions with an empty channel apply to every key.</param>
    public bool[] ExcludedMask(string key)
    {
        var mask = new bool[Series.Count];
        foreach (var e in Exclusions)
        {
            if (!e.Active) continue;
            // Inactive exclusions are ignored; an empty channel applies to every key.
            if (e.Channel.Length > 0 && e.Channel != key) continue;
            var (i0, i1) = IndexRange(e.From, e.To);
            // The empty range (1, 0) runs no iterations.
            for (var i = i0; i <= i1; i++) mask[i] = true;
        }
        return mask;
    }

    public double[] Valid(string key)
    {
        var raw = Raw(key);
        if (raw is null) return Array.Empty<double>();
        // Cloned so marking exclusions never alters raw readings and they stay reversible.
        var v = (double[])raw.V.Clone();
        var mask = ExcludedMask(key);
        for (var i = 0; i < v.Length; i++) if (mask[i]) v[i] = double.NaN;
        return v;
    }

    /// <summary>Inclusive index range covering a time span, or an empty range.</summary>
    public (int From, int To) IndexRange(DateTime from, DateTime to)
    {
        var t = Series.T;
        // (1, 0) stands for an empty range, also returned when to precedes from.
        if (t.Length == 0 || to < from) return (1, 0);
        // From rounds up to the first timestamp at or after it; to rounds down to the last at or
        // before. A span between two samples gives a > b, which is empty. T must be ascending.
        var a = Array.BinarySearch(t, from); if (a < 0) a = ~a;
        var b = Array.BinarySearch(t, to); if (b < 0) b = ~b - 1;
        return (Math.Max(0, a), Math.Min(t.Length - 1, b));
    }

    /// <summary>The included channels under their display names, with excluded
    /// readings set to NaN.</summary>
    public LabSeries ValidSeries()
    {
        // T is the same array as Series.T, not a copy.
        var s = new LabSeries { Source = Name, T = Series.T };
        foreach (var c in Included)
            s.Channels.Add(new LabChannel { Name = c.Display, Unit = c.Unit, Quantity = c.Quantity, V = Valid(c.Key) });
        return s;
    }

    /// <summary>Share of time excluded in the record.</summary>
    public double ExcludedPct(string key)
    {
        // An empty series reports 0 rather than dividing by zero.
        if (Series.Count == 0) return 0;
        var mask = ExcludedMask(key);
        // Counts readings, not time, so uneven spacing weights the share by sample count.
        return mask.Count(x => x) * 100d / Series.Count;
    }
}

public sealed class ChannelSetup
{
    public string Key = "";
    public string Name = "";
    public string Unit = "";
    public Quantity Quantity = Quantity.Other;
    public string Position = "";
    public bool Include = true;

    /// <summary>Primary limits.</summary>
    public double? SetPoint, Low, High;
    /// <summary>Optional custom event floor in this display unit. Empty = use the
    /// quantity default (0.3 °C, 0.5 °F, 3 %RH, 300 ppm CO₂).</summary>
    public double? EventThreshold;

    [JsonIgnore] public string Display => Position.Length > 0 ? Name + " (" + Position + ")" : Name;
    [JsonIgnore] public string Label => Unit.Length > 0 ? Display + " [" + Unit + "]" : Display;
    [JsonIgnore] public bool HasRange => Low.HasValue || High.HasValue;
    public bool Inside(double v) => (!Low.HasValue || v >= Low.Value) && (!High.HasValue || v <= High.Value);

    /// <summary>The limits as a phrase for a report sentence, in this channel's unit.</summary>
    public string LimitsText()
    {
        var c = System.Globalization.CultureInfo.InvariantCulture;
        if (Low.HasValue && High.HasValue) return $"{Low.Value.ToString("0.###", c)} to {High.Value.ToString("0.###", c)} {Unit}".Trim();
        if (Low.HasValue) return ("at least " + Low.Value.ToString("0.###", c) + " " + Unit).Trim();
        if (High.HasValue) return ("at most " + High.Value.ToString("0.###", c) + " " + Unit).Trim();
        return "none";
    }
}

/// <summary>A window discarded from analysis (power loss, relocation, door left open).
/// Non-destructive: raw readings remain so the decision can be reviewed and reversed.</summary>
public sealed class Exclusion
{
    public string Id = Guid.NewGuid().ToString("N")[..8];
    public string Channel = "";   // empty = all
    public DateTime From, To;
    public string Reason = "";
    public string Source = "user";
    public string Check = "";      // which validation check raised it, if any
    public bool Active = true;
}
