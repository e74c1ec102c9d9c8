using FENVETIA.Core.DataPlotter;
using Newtonsoft.Json;

namespace FENVETIA.Core.DataCollation;

/// <summary>The whole comparison study.</summary>
public sealed class Study
{
    public int Version = 1;
    public string Name = "New study";
    public string Author = "";
    public string Purpose = "";
    public string Conclusion = "";
    public DateTime Created = DateTime.Now;
    public DateTime Modified = DateTime.Now;

    public List<Dataset> Datasets = new();
    public List<Comparison> Comparisons = new();
    public bool ComparisonsAuto = true;

    public ReportOptions Report = new();

    /// <summary>
    /// Null when no dataset has this id; the first match wins on duplicates.
    /// </summary>
    public Dataset? ById(string id) => Datasets.FirstOrDefault(d => d.Id == id);

    /// <summary>Comparisons are expressed as dataset-id pairs and channel keys so a
    /// renamed dataset or moved file never silently breaks them.</summary>
    public static string Ref(Dataset d, ChannelSetup c) => d.Id + "|" + c.Key;

    public (Dataset d, ChannelSetup ch)? Resolve(string reference)
    {
        // Splits at the first bar, so a key may contain '|' but an id cannot.
        var bar = reference.IndexOf('|');
        // A missing bar or empty id gives null, as does an unresolved dataset or channel.
        if (bar <= 0) return null;
        var d = ById(reference[..bar]);
        var c = d?.Channels.FirstOrDefault(x => x.Key == reference[(bar + 1)..]);
        return d is null || c is null ? null : (d, c);
    }

    /// <summary>
    /// With a single dataset the name prefix is dropped.
    /// </summary>
    public string LabelOf(Dataset d, ChannelSetup c) =>
        Datasets.Count <= 1 ? c.Display : d.ShortName + " · " + c.Display;
}

/// <summary>Which report sections and figures are included. Instrument checks are
/// off by default.</summary>
public sealed class ReportOptions
{
    public bool InstrumentChecks = false;
    public bool Summary = true, Methods = true, Validation = true, Results = true,
                Events = true, Comparisons = true;
    public bool FigTime = true, FigDistribution = true, FigEvents = true, FigDifference = true;
}
