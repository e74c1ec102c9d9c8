using System;
using System.Collections.Generic;
using System.Linq;

namespace FENVETIA.Core.Validation
{
    /// <summary>
    /// Result of validation process with detailed feedback
    /// </summary>
    public class ValidationResult
    {
        // Original input values
        public string OriginalSession { get; set; } = "";
        public string OriginalTitle { get; set; } = "";
        public string OriginalCategory { get; set; } = "";
        public string OriginalSummary { get; set; } = "";

        // Normalized output values
        public string NormalizedSession { get; set; } = "";
        public string NormalizedTitle { get; set; } = "";
        public string CanonicalCategory { get; set; } = "";
        public string NormalizedSummary { get; set; } = "";

        // Parsed tags as JSON-like structure
        public Dictionary<string, List<string>> TagsJson { get; set; } = new Dictionary<string, List<string>>();

        // Validation messages and severity
        public List<ValidationMessage> Messages { get; set; } = new List<ValidationMessage>();
        /// <summary>
        /// Severity only ever rises through AddMessage, so IsValid reflects the worst message added
        /// that way.
        /// </summary>
        public ValidationSeverity Severity { get; set; } = ValidationSeverity.Info;

        /// <summary>
        /// True if validation found no errors (warnings are okay)
        /// </summary>
        public bool IsValid => Severity != ValidationSeverity.Error;

        /// <summary>
        /// True if any warnings were found
        /// </summary>
        public bool HasWarnings => Messages.Any(m => m.Severity == ValidationSeverity.Warning);

        /// <summary>
        /// True if any errors were found
        /// </summary>
        public bool HasErrors => Messages.Any(m => m.Severity == ValidationSeverity.Error);

        /// <summary>
        /// True if any auto-fixes were applied
        /// </summary>
        public bool WasAutoFixed => Messages.Any(m => m.WasAutoFixed);

        /// <summary>
        /// Add validation message with appropriate severity upgrade
        /// </summary>
        public void AddMessage(string field, string message, ValidationSeverity severity, string? suggestion = null, bool wasAutoFixed = false)
        {
            Messages.Add(new ValidationMessage
            {
                Field = field,
                Message = message,
                Severity = severity,
                Suggestion = suggestion,
                WasAutoFixed = wasAutoFixed
            });

            // Upgrade overall severity
            if (severity > Severity)
            {
                // This comparison relies on the enum order Info < Warning < Error.
                Severity = severity;
            }
        }

        /// <summary>
        /// Add informational message
        /// </summary>
        public void AddInfo(string field, string message)
        {
            AddMessage(field, message, ValidationSeverity.Info);
        }

        /// <summary>
        /// Add warning message
        /// </summary>
        public void AddWarning(string field, string message, string? suggestion = null)
        {
            AddMessage(field, message, ValidationSeverity.Warning, suggestion);
        }

        /// <summary>
        /// Add error message
        /// </summary>
        public void AddError(string field, string message, string? suggestion = null)
        {
            AddMessage(field, message, ValidationSeverity.Error, suggestion);
        }

        /// <summary>
        /// Add auto-fix notification
        /// </summary>
        public void AddAutoFixed(string field, string message, string suggestion)
        {
            // Auto-fixes are Info, so they never affect IsValid or HasWarnings.
            AddMessage(field, message, ValidationSeverity.Info, suggestion, true);
        }

        /// <summary>
        /// Get messages for specific field
        /// </summary>
        public IEnumerable<ValidationMessage> GetMessagesForField(string field)
        {
            // Field names match case-insensitively.
            return Messages.Where(m => string.Equals(m.Field, field, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Get human-readable summary
        /// </summary>
        public string GetSummaryText()
        {
            // Info and auto-fix messages alone still report "All fields valid". One error plus an
            // auto-fix reads "1 error(s), auto-fixed".
            if (IsValid && !HasWarnings)
                return "All fields valid";

            var issues = new List<string>();

            if (HasErrors)
                issues.Add($"{Messages.Count(m => m.Severity == ValidationSeverity.Error)} error(s)");

            if (HasWarnings)
                issues.Add($"{Messages.Count(m => m.Severity == ValidationSeverity.Warning)} warning(s)");

            if (WasAutoFixed)
                issues.Add("auto-fixed");

            return string.Join(", ", issues);
        }
    }
}
