namespace FENVETIA.Core.Statistics
{
    /// <summary>Per-group measure.</summary>
    public enum GroupMeasure { Count, Sum, Mean }
}
