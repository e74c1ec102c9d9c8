using FENVETIA.Core.Services;

namespace FENVETIA.Core.Validation
{
    /// <summary>
    /// Per-item validation severity.
    /// </summary>
    public enum ValidationSeverity
    {
        /// <summary>
        /// Ok is 0, the value a default-initialised severity holds.
        /// </summary>
        Ok,
        Info,
        Warning,
        Error
    }
}
