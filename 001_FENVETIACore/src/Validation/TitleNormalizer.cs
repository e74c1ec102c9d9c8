/*
 * Cleans a title into NormalizedTitle in a fixed order: trim, optional whitespace collapse,
 * minimum-length check, truncation to the maximum, then optional removal of trailing stopwords.
 * Warnings and auto-fix notes are added along the way. Length limits and switches come from
 * ValidationRules, and stopwords come from the configuration manager.
 */
using System.Linq;
using System.Text.RegularExpressions;
using FENVETIA.Core.Config;

namespace FENVETIA.Core.Validation
{
    /// <summary>
    /// Normalizes and validates titles
    /// </summary>
    public class TitleNormalizer
    {
        private readonly ValidationRules _rules;
        private readonly ConfigurationManager _config;

        public TitleNormalizer(ValidationRules rules, ConfigurationManager config)
        {
            _rules = rules;
            _config = config;
        }

        /// <summary>
        /// Normalize and validate title
        /// </summary>
        public void Normalize(string input, ValidationResult result)
        {
            result.OriginalTitle = input ?? "";
            var title = (input ?? "").Trim();

            // Blank input yields an empty title with no message, so the minimum-length warning
            // never fires for a missing title.
            if (string.IsNullOrWhiteSpace(title))
            {
                result.NormalizedTitle = "";
                return;
            }

            // Apply whitespace normalization if enabled
            if (_rules.Title.TrimWhitespace)
            {
                // Collapsing runs before the length checks, so 'a    b' counts as three
                // characters.
                title = NormalizeWhitespace(title);
            }

            // Validate length
            if (title.Length < _rules.Title.MinLength)
            {
                result.AddWarning("Title", $"Title too short (minimum {_rules.Title.MinLength} characters).",
                                  "Add more descriptive text");
                result.NormalizedTitle = title;
                // A too-short title is kept as it is and the method returns early, skipping
                // truncation and stopword removal.
                return;
            }

            if (title.Length > _rules.Title.MaxLength)
            {
                result.AddWarning("Title", $"Title too long (maximum {_rules.Title.MaxLength} characters).",
                                  "Shorten the title");
                // Truncation happens before stopword removal, so a word cut at the limit is
                // checked as it stands; the cut adds only the warning, not an auto-fix note.
                title = title.Substring(0, _rules.Title.MaxLength);
            }

            // Remove trailing stopwords
            if (_rules.Title.TrimStopwordsTail)
            {
                var trimmed = TrimStopwords(title);
                if (trimmed != title)
                {
                    result.AddAutoFixed("Title", "Removed trailing stopword(s).", trimmed);
                    title = trimmed;
                }
            }

            result.NormalizedTitle = title;
        }

        /// <summary>
        /// Normalize whitespace - collapse multiple spaces, trim
        /// </summary>
        private string NormalizeWhitespace(string input)
        {
            // Collapse multiple whitespace characters to single space
            return Regex.Replace(input, @"\s+", " ").Trim();
        }

        /// <summary>
        /// Remove trailing stopwords from title
        /// </summary>
        private string TrimStopwords(string title)
        {
            var stopwords = _config.GetStopwords();
            if (stopwords.Count == 0) return title;

            var words = title.Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
            if (words.Length <= 1) return title;

            // Work backwards from the end
            int newEnd = words.Length - 1;
            // Words are lower-cased before lookup, and the loop stops at index 0, so the first
            // word always survives. With stopwords 'for' and 'the', 'Notes for the' becomes
            // 'Notes' and 'For the' becomes 'For'.
            while (newEnd > 0 && stopwords.Contains(words[newEnd].ToLowerInvariant()))
            {
                newEnd--;
            }

            if (newEnd < words.Length - 1)
            {
                // Rejoining with single spaces also removes extra spacing between the kept words
                // when whitespace collapsing is turned off.
                return string.Join(" ", words.Take(newEnd + 1));
            }

            return title;
        }
    }
}
