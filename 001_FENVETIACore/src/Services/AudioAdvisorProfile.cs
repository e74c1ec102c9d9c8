/*
 * Holds an ordered list of parameter rules and turns a snapshot of control states into one
 * coloured advisor line per rule. Rules come from the caller or from the seeded table. Reorder can
 * move them, Retune can change their bands, and Evaluate reads them in Order. Evaluate also
 * records, per parameter name, the latest value that fell inside its band; that memory lasts
 * across calls and only ResetToDefaults empties it. A line is red when a prerequisite is untouched
 * or the value is out of band, yellow near a band edge, and green otherwise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static System.Math;

namespace FENVETIA.Core.Services;

/// <summary>
/// Per-parameter advisor-light rules. Each rule has an optional safe band, a suggested value
/// and a list of prerequisite parameters that must be touched before it is advised.
/// </summary>
public sealed class AudioAdvisorProfile
{
    public List<ParameterRule> Rules { get; private set; }

    /// <summary>
    /// Keyed case-insensitively like the rule lookups, so a snapshot entry named "gain" fills the
    /// "Gain" slot; Retune leaves stored values in place.
    /// </summary>
    private readonly Dictionary<string, double> _lastSafe = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

    public AudioAdvisorProfile(IEnumerable<ParameterRule> rules = null)
    {
        // Caller rules each go through Clone and are then sorted by their Order; a null argument
        // falls back to the seeded table.
        Rules = (rules ?? SeedDefaults()).Select(r => r.Clone()).OrderBy(r => r.Order).ToList();
    }

    public static List<ParameterRule> SeedDefaults()
    {
        // NAME, UNIT, SAFEMIN, SAFEMAX, SUGGESTED, PREREQUISITES
        var defs = new List<(string Name,
                              string Unit,
                              double? SafeMin,
                              double? SafeMax,
                              double? Suggested,
                              string[] Pre)>
        {
            ("Trim start",  "ms",   0,            600000,      0,      Array.Empty<string>()),
            ("Trim end",    "ms",   0,            600000,      0,      new[] {"Trim start"}),
            ("Offset",      "ms",   -5000,        5000,        0,      new[] {"Trim start","Trim end"}),
            ("Phase",       "",     0, 1, 0, new[] {"Trim start","Trim end"}),
            ("EQ low",      "dB",   -12,          12,          0,      new[] {"Phase"}),
            ("EQ mid",      "dB",   -12,          12,          0,      new[] {"Phase"}),
            ("EQ high",     "dB",   -12,          12,          0,      new[] {"Phase"}),
            ("Gain",        "dB",      -24,          6,           -18,    new[] {"EQ low","EQ mid","EQ high"}),
            ("Headroom",    "", 0.05, 1, 0.5, new[] {"Gain"}),
            ("Volume",      "", 0, 1, 0.8, new[] {"Gain"}),
            ("Pan",     "",     -1,1,        0,        new[]{"Volume"}),
            ("Limiter",     "", 0.01, 2, 1, new[]{"Headroom"}),
            ("Normalize",     "", 0.1, 1, 0.9, new[]{"Limiter"}),
            ("Fade in",     "ms",   0,            600000,      20,     new[] {"Volume","Limiter"}),
            ("Fade out",    "ms",  0,            600000,      20,     new[] {"Volume","Limiter"}),

            // "Re-record" has no band and no prerequisites.
            ("Re-record",   "",    null,         null,        null,   Array.Empty<string>()),
        };

        // Order is the table position, so the defaults sort exactly as listed: Trim start is 0 and
        // Re-record is 15.
        var list = new List<ParameterRule>();
        for (int i = 0; i < defs.Count; i++)
        {
            var t = defs[i];
            list.Add(new ParameterRule
            {
                Name = t.Name,
                Order = i,
                Unit = t.Unit,
                SafeMin = t.SafeMin,
                SafeMax = t.SafeMax,
                Suggested = t.Suggested,
                Prerequisites = t.Pre.ToList()
            });
        }
        return list;
    }

    public void ResetToDefaults()
    {
        // SeedDefaults builds a fresh list on each call. The last-safe memory is cleared with it,
        // so LastSafeValue stays null until a later Evaluate sees in-range values.
        Rules = SeedDefaults();
        _lastSafe.Clear();
    }

    public void Reorder(string name, int newIndex)
    {
        int old = Rules.FindIndex(r => string.Equals(r.Name, name, System.StringComparison.OrdinalIgnoreCase));
        if (old < 0) return;
        // An out-of-range index is clamped rather than rejected: with the 16 default rules, 99
        // becomes 15 and -3 becomes 0.
        newIndex = Max(0, Min(Rules.Count - 1, newIndex));
        var r = Rules[old]; Rules.RemoveAt(old); Rules.Insert(newIndex, r);
        // Order is rewritten to match list positions because Evaluate sorts by Order, not by list
        // position.
        for (int i = 0; i < Rules.Count; i++) Rules[i].Order = i;
    }

    public void Retune(string name, double? safeMin, double? safeMax, double? suggested)
    {
        var r = Rules.FirstOrDefault(x => string.Equals(x.Name, name, System.StringComparison.OrdinalIgnoreCase));
        if (r == null) return;
        // All three values are replaced together; a null bound removes that side of the band, and
        // an unknown name is ignored.
        r.SafeMin = safeMin; r.SafeMax = safeMax; r.Suggested = suggested;
    }

    // A null bound does not limit that side; rows without bounds are always in range.
    private bool InSafeRange(ParameterRule r, double v)
    {
        // With both bounds null, as for Re-record, no value is out of range. Since it also has no
        // prerequisites, it reaches NearEdge, which returns false, so it comes out green.
        if (r.SafeMin != null && v < r.SafeMin.Value) return false;
        if (r.SafeMax != null && v > r.SafeMax.Value) return false;
        return true;
    }

    /// <summary>Evaluate the advisor lights for a snapshot of control states.</summary>
    public IReadOnlyList<AdvisorLine> Evaluate(IReadOnlyDictionary<string, ParamState> snapshot)
    {
        // Two rules whose names differ only by case make ToDictionary throw here.
        var byName = Rules.ToDictionary(r => r.Name, System.StringComparer.OrdinalIgnoreCase);

        // Remember the last in-range value of every parameter.
        foreach (var r in Rules) { if (snapshot.TryGetValue(r.Name, out var s) && InSafeRange(r, s.Value)) _lastSafe[r.Name] = s.Value; }

        bool PrerequisitesMet(ParameterRule r)
            => r.Prerequisites.All(p =>
            {
                // A prerequisite that names no rule counts as met, so it never blocks the
                // parameter.
                if (!byName.TryGetValue(p, out var dep)) return true;
                return snapshot.TryGetValue(dep.Name, out var s) && s.Touched;
            });

        var lines = new List<AdvisorLine>();
        foreach (var r in Rules.OrderBy(x => x.Order))
        {
            snapshot.TryGetValue(r.Name, out var state);
            bool ready = PrerequisitesMet(r);
            bool inSafe = InSafeRange(r, state.Value);

            AdvisorColour c; string why;
            // The checks run in a fixed priority and a line carries only one reason: an untouched
            // prerequisite wins over an out-of-band value, which wins over the near-edge warning.
            if (!ready)
            {
                c = AdvisorColour.Red;
                // Repeats the readiness test to find the first prerequisite that exists and is
                // untouched; since ready is false, one is always found. For example, Gain reports
                // "set EQ low first" until EQ low is touched.
                var blocker = r.Prerequisites.FirstOrDefault(p => byName.TryGetValue(p, out var dep) && !(snapshot.TryGetValue(dep.Name, out var s) && s.Touched));
                why = $"set {blocker} first";
            }
            else if (!inSafe)
            {
                c = AdvisorColour.Red;
                why = "past the safe range";
            }
            else if (NearEdge(r, state.Value))
            {
                c = AdvisorColour.Yellow;
                why = "near the safe limit — adjust with care";
            }
            else
            {
                c = AdvisorColour.Green;
                why = "safe to adjust next";
            }

            // LastSafeValue is null until some Evaluate call has seen this parameter inside its
            // band.
            lines.Add(new AdvisorLine
            {
                Name = r.Name,
                Colour = c,
                Unit = r.Unit,
                LastSafeValue = _lastSafe.TryGetValue(r.Name, out var lsv) ? lsv : (double?)null,
                Suggested = r.Suggested,
                Reason = why,
            });
        }
        return lines;
    }

    // Within 10% of the band edge is a heads-up (yellow) even though it is still legal.
    // Rules without both bounds never go near an edge.
    private static bool NearEdge(ParameterRule r, double v)
    {
        // Example: Gain spans -24 to 6, so span is 30 and margin is 3. Values up to -21, or from 3
        // upward, are yellow, and the suggested -18 is green. Phase's suggested 0 sits on its
        // lower edge and shows yellow.
        if (r.SafeMin == null || r.SafeMax == null) return false;
        double span = r.SafeMax.Value - r.SafeMin.Value;
        if (span <= 0) return false;
        double margin = span * 0.1;
        return v <= r.SafeMin.Value + margin || v >= r.SafeMax.Value - margin;
    }
}
