/*
 * Holds one validation finding: severity, field, text, an optional suggestion and an auto-fix
 * flag, stamped with local time when created. ToString renders it as '[Warning] Title: Title too
 * short… → Add more descriptive text' and appends ' (auto-fixed)' when the flag is set.
 */
using System;
using System.Linq;

namespace FENVETIA.Core.Validation
{
    /// <summary>
    /// Message from validation process
    /// </summary>
    public class ValidationMessage
    {
        public ValidationSeverity Severity { get; set; }
        public string Field { get; set; } = "";
        public string Message { get; set; } = "";
        public string? Suggestion { get; set; }
        public bool WasAutoFixed { get; set; }
        public DateTime Timestamp { get; set; } = DateTime.Now;

        public override string ToString()
        {
            var result = $"[{Severity}] {Field}: {Message}";
            // A null, empty or whitespace-only suggestion is left out of the text entirely.
            if (!string.IsNullOrWhiteSpace(Suggestion))
            {
                result += $" → {Suggestion}";
            }
            if (WasAutoFixed)
            {
                result += " (auto-fixed)";
            }
            return result;
        }
    }
}
