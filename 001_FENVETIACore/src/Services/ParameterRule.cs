// src/FENVETIA.Core/Services/ParameterRule.cs
using System.Collections.Generic;

namespace FENVETIA.Core.Services;

public sealed class ParameterRule
{
    public string Name { get; set; } = "";
    public int Order { get; set; }
    public string Unit { get; set; } = "";          // "A", "V", "pulses", "%", "mmol/L", "mg/L", as needed
    /// <summary>
    /// Nullable bounds, so either end of the range can be left unset independently of the other.
    /// </summary>
    public double? SafeMin { get; set; }
    public double? SafeMax { get; set; }
    public double? Suggested { get; set; }
    /// <summary>
    /// Clone builds a new list from this one, so adding or removing prerequisites on a clone leaves
    /// the source rule's list untouched.
    /// </summary>
    public List<string> Prerequisites { get; set; } = new();

    // shallow copy (parameters are simple)
    public ParameterRule Clone() => new ParameterRule
    {
        Name = Name,
        Order = Order,
        SafeMin = SafeMin,
        SafeMax = SafeMax,
        Suggested = Suggested,
        Unit = Unit,
        Prerequisites = new List<string>(Prerequisites)
    };
}
