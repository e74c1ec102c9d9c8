/*
 * Turns the session string into a date-prefixed name and records warnings, errors and auto-fixes
 * on the shared ValidationResult. Normalize checks the length bounds first. Only sessions within
 * the limits reach the date handling, which runs when RequireDatePrefix is set.
 * NormalizeSessionWithDate finds a leading year-month-day prefix and rewrites it through
 * NormalizeDate into zero-padded dash form. It then repairs or flags the separator and checks that
 * a topic and a sub-task follow.
 */
using System;
using System.Text.RegularExpressions;
using FENVETIA.Core.Config;

namespace FENVETIA.Core.Validation
{
    public class SessionNormalizer
    {
        private readonly ValidationRules _rules;

        public SessionNormalizer(ValidationRules rules)
        {
            _rules = rules;
        }

        public void Normalize(string input, ValidationResult result)
        {
            result.OriginalSession = input ?? string.Empty;

            var session = (input ?? string.Empty).Trim();

            // Empty input gives an empty session with no message at all.
            if (string.IsNullOrWhiteSpace(session))
            {
                result.NormalizedSession = string.Empty;
                return;
            }

            // Too short is only a warning; the trimmed text is kept and the date rules are
            // skipped.
            if (session.Length < _rules.Session.MinLength)
            {
                result.AddWarning("Session", 
                    $"Session too short (minimum {_rules.Session.MinLength} characters).",
                    "Add more descriptive text");
                result.NormalizedSession = session;
                return;
            }

            if (session.Length > _rules.Session.MaxLength)
            {
                result.AddError("Session", 
                    $"Session too long (maximum {_rules.Session.MaxLength} characters).",
                    "Shorten the session name");
                // Over-long input is cut to exactly MaxLength characters, and the date rules are
                // skipped.
                result.NormalizedSession = session.Substring(0, _rules.Session.MaxLength);
                return;
            }

            if (_rules.Session.RequireDatePrefix)
            {
                result.NormalizedSession = NormalizeSessionWithDate(session, result);
            }
            else
            {
                result.NormalizedSession = session;
            }
        }

        private string NormalizeSessionWithDate(string session, ValidationResult result)
        {
            var separator = _rules.Session.Separator;
            // Anchored at the start: a four-digit year, then a one- or two-digit month and day,
            // each split by '-' or '/'. Mixed forms such as a dash then a slash still match here,
            // but they fail every format in NormalizeDate.
            var pattern = @"^(\d{4}[-/]\d{1,2}[-/]\d{1,2})";
            var match = Regex.Match(session, pattern);

            if (!match.Success)
            {
                if (_rules.Session.AutoFix)
                {
                    // Uses the local clock at validation time.
                    var autoDate = DateTime.Now.ToString("yyyy-MM-dd");
                    var normalized = autoDate + separator + session;
                    result.AddAutoFixed("Session", 
                        "Session missing date prefix.", 
                        normalized);
                    return normalized;
                }
                else
                {
                    result.AddError("Session", 
                        "Session must start with YYYY-MM-DD.", 
                        "Expected format: YYYY-MM-DD" + separator + "Topic" + separator + "Sub-task");
                    return session;
                }
            }

            var dateStr = match.Groups[1].Value;
            var normalizedDate = NormalizeDate(dateStr);

            // Also covers well-formed dates outside the accepted year range.
            if (normalizedDate == null)
            {
                result.AddError("Session", 
                    $"Invalid date '{dateStr}'.", 
                    "Use valid date in YYYY-MM-DD format");
                return session;
            }

            // The text after the date, with leading whitespace removed, is checked against the
            // separator without its surrounding spaces.
            var remainder = session.Substring(match.Length).TrimStart();
            
            if (!remainder.StartsWith(separator.Trim()))
            {
                if (_rules.Session.AutoFix)
                {
                    // Strips any run of common punctuation used as a makeshift separator. It then
                    // returns at once, skipping the topic/sub-task check and the
                    // date-standardization message.
                    remainder = remainder.TrimStart('-', ':', '/', '|', '•', ' ');
                    var normalized = normalizedDate + separator + remainder;
                    result.AddAutoFixed("Session", 
                        "Session separator fixed.", 
                        normalized);
                    return normalized;
                }
                else
                {
                    // Without AutoFix, the remainder is kept as is and the suggested form becomes
                    // the warning's hint.
                    result.AddWarning("Session", 
                        $"Session should use '{separator}' as separator.", 
                        normalizedDate + separator + remainder);
                }
            }
            // The separator found here is written back once, below.
            else remainder = remainder.Substring(separator.Trim().Length).TrimStart();

            // Splits on the full separator, spaces included, and drops empty pieces. A remainder
            // holding only a topic gives one part and a warning.
            var parts = remainder.Split(new[] { separator }, StringSplitOptions.RemoveEmptyEntries);
            
            if (parts.Length < 2)
            {
                result.AddWarning("Session", 
                    $"Session should have format: Date{separator}Topic{separator}Sub-task", 
                    "Add sub-task component");
            }

            var finalNormalized = normalizedDate + separator + remainder;

            // These differ when the input used slashes or unpadded month/day, so the rewrite is
            // reported as an auto-fix.
            if (dateStr != normalizedDate)
            {
                result.AddAutoFixed("Session", 
                    $"Date format standardized from '{dateStr}' to '{normalizedDate}'.", 
                    finalNormalized);
            }

            return finalNormalized;
        }

        /// <summary>
        /// Returns the first listed format that parses with a year from 2000 to ten years past the
        /// current year, inclusive. The date is re-rendered as yyyy-MM-dd; null when no format
        /// qualifies.
        /// </summary>
        private string? NormalizeDate(string dateStr)
        {
            var formats = new[]
            {
                "yyyy-MM-dd", "yyyy/MM/dd",
                "yyyy-M-d", "yyyy/M/d"
            };

            foreach (var format in formats)
            {
                if (DateTime.TryParseExact(dateStr, format, 
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out var date))
                {
                    if (date.Year >= 2000 && date.Year <= DateTime.Now.Year + 10)
                    {
                        return date.ToString("yyyy-MM-dd");
                    }
                }
            }

            return null;
        }
    }
}
