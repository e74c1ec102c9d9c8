// FENVETIA/FENVETIA.Core/Services/AdvisorEngine.cs

namespace FENVETIA.Core.Services
{
    /// <summary>
    /// Immutable pair of a numeric value and a flag; both fields are set only through the
    /// constructor and cannot change afterwards.
    /// </summary>
    public readonly struct ParamState
    {
        public readonly double Value;
        public readonly bool Touched;
        public ParamState(double value, bool touched)
        {
            Value = value;
            Touched = touched;
        }
    }

    /// <summary>
    /// Mutable holder with public fields; the strings start empty rather than null, and the two
    /// nullable numbers stay null until assigned.
    /// </summary>
    public sealed class AdvisorLine
    {
        public string Name = "";
        public string Unit = "";
        public AdvisorColour Colour;
        public double? LastSafeValue;
        public double? Suggested;
        public string Reason = "";
    }
}
