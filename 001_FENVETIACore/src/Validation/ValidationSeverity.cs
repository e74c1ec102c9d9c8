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
        /// <summary>
        /// The declaration order sets severity ranking, and AddMessage compares severities by it.
        /// </summary>
        Info,
        Warning,
        Error,
        // The names the field icons use: Success for Ok, Fixed for Info (auto-fixes are Info)
        Success = Ok,
        Fixed = Info
    }
}
