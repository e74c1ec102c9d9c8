/*
 * Maps a free-text category onto an entry in a controlled vocabulary and records the outcome on a
 * ValidationResult. Resolve trims the input and looks for a case-insensitive exact match in the
 * vocabulary. If there is none, it ranks near misses by Levenshtein distance to build a "Did you
 * mean" hint. The vocabulary comes from the optional category repository, with the configuration
 * as fallback. ValidationRules decides whether empty input warns and whether a miss is an error
 * (Strict) or a warning. GetAllCategories exposes the vocabulary for pick lists, with a built-in
 * list as the last resort.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FENVETIA.Core.Config;
using FENVETIA.Core.Services;
using FENVETIA.Core.Utils;

namespace FENVETIA.Core.Validation
{
    public class CategoryResolver
    {
        private readonly ValidationRules _rules;
        private readonly ConfigurationManager _config;
        /// <summary>
        /// Optional; when null, every lookup uses the configuration list.
        /// </summary>
        private readonly CategoryRepository? _categoryRepository;

        public CategoryResolver(ValidationRules rules, ConfigurationManager config, CategoryRepository? categoryRepository = null)
        {
            _rules = rules;
            _config = config;
            _categoryRepository = categoryRepository;
        }

        /// <summary>
        /// The vocabulary comes from the category repository's active labels.
        /// <c>ConfigurationManager</c> is the fallback when the repository is
        /// unavailable, fails or returns no labels.
        /// </summary>
        private List<string> GetVocabulary()
        {
            if (_categoryRepository != null)
            {
                try
                {
                    var fromDb = _categoryRepository.GetActiveLabels();
                    // A null or empty result is treated like a failure, so the configuration list
                    // takes over.
                    if (fromDb != null && fromDb.Count > 0)
                        return fromDb;
                }
                catch (Exception ex)
                {
                    // Repository exceptions are logged and swallowed, so a failing database never
                    // stops resolution.
                    Logger.Log($"CategoryResolver: DB vocabulary unavailable - {ex.Message}");
                }
            }

            return _config.GetCategories(); // fallback
        }

        public void Resolve(string input, ValidationResult result)
        {
            // Stored untrimmed so the result keeps what the caller passed; null becomes empty.
            result.OriginalCategory = input ?? string.Empty;

            var category = (input ?? string.Empty).Trim();

            if (string.IsNullOrWhiteSpace(category))
            {
                // Empty input passes silently when AllowEmpty is set; otherwise it gets only a
                // warning, never an error, even in Strict mode.
                if (!_rules.Category.AllowEmpty)
                {
                    result.AddWarning("Category", 
                        "Category should not be empty.", 
                        "Select a category from the list");
                }
                result.CanonicalCategory = string.Empty;
                return;
            }

            // Read again on every call, so vocabulary changes are picked up without recreating the
            // resolver.
            var categories = GetVocabulary();

            // Exact match (case-insensitive)
            var exactMatch = categories.FirstOrDefault(c => 
                string.Equals(c, category, StringComparison.OrdinalIgnoreCase));

            if (exactMatch != null)
            {
                result.CanonicalCategory = exactMatch;
                
                // String equality here is ordinal, so only a casing difference reaches this
                // branch. For example, "design" matched to "Design" is recorded as auto-fixed,
                // while an identical spelling adds no message.
                if (exactMatch != category)
                {
                    result.AddAutoFixed("Category", 
                        $"Category casing standardized from '{category}' to '{exactMatch}'.", 
                        exactMatch);
                }
                return;
            }

            // No exact match - check for similar categories
            var similar = FindSimilarCategories(category, categories);
            
            if (similar.Any())
            {
                // Only the closest candidate is shown, although up to three are computed.
                var suggestion = similar.First();
                
                // Strict turns a miss into an error; otherwise the same message is a warning. The
                // hint text also differs between the two.
                if (_rules.Category.Strict)
                {
                    result.AddError("Category", 
                        $"'{category}' not in controlled list.", 
                        $"Did you mean '{suggestion}'? Or select from dropdown.");
                }
                else
                {
                    result.AddWarning("Category", 
                        $"'{category}' not in controlled list.", 
                        $"Did you mean '{suggestion}'? Or add to vocabulary.");
                }
            }
            else
            {
                if (_rules.Category.Strict)
                {
                    result.AddError("Category", 
                        $"'{category}' not in controlled list.", 
                        "Select from dropdown or request new category.");
                }
                else
                {
                    result.AddWarning("Category", 
                        $"'{category}' not in controlled list.", 
                        "Consider adding to vocabulary or use existing category.");
                }
            }

            // Still preserve the original input, even if it doesn't match
            result.CanonicalCategory = category;
        }

        /// <summary>
        /// Compares both sides lowercased and keeps candidates within SuggestThreshold edits. It
        /// returns at most three, nearest first; OrderBy is stable, so ties keep vocabulary order.
        /// Example with threshold 2: "Resarch" against "research" is one insertion, distance 1, so
        /// "Research" is suggested.
        /// </summary>
        private string[] FindSimilarCategories(string input, List<string> categories)
        {
            var threshold = _rules.Category.SuggestThreshold;

            return categories
                .Select(c => new { Category = c, Distance = LevenshteinDistance(input.ToLowerInvariant(), c.ToLowerInvariant()) })
                .Where(x => x.Distance <= threshold)
                .OrderBy(x => x.Distance)
                .Take(3)
                .Select(x => x.Category)
                .ToArray();
        }

        /// <summary>
        /// Classic dynamic-programming edit distance; each single-character insertion, deletion or
        /// substitution costs 1.
        /// </summary>
        private int LevenshteinDistance(string a, string b)
        {
            // An empty a means the distance is the whole length of b (0 if b is null).
            if (string.IsNullOrEmpty(a)) return b?.Length ?? 0;
            if (string.IsNullOrEmpty(b)) return a.Length;

            // Cell [i, j] holds the distance between the first i characters of a and the first j
            // of b. Row 0 and column 0 are the cost of building from nothing.
            var distance = new int[a.Length + 1, b.Length + 1];

            for (int i = 0; i <= a.Length; i++)
                distance[i, 0] = i;

            for (int j = 0; j <= b.Length; j++)
                distance[0, j] = j;

            for (int i = 1; i <= a.Length; i++)
            {
                for (int j = 1; j <= b.Length; j++)
                {
                    int cost = (a[i - 1] == b[j - 1]) ? 0 : 1;
                    // Takes the cheapest of deletion, insertion, or substitution/match. Example:
                    // "testng" against "testing" ends at 1, a single insertion.
                    distance[i, j] = Math.Min(
                        Math.Min(distance[i - 1, j] + 1, distance[i, j - 1] + 1),
                        distance[i - 1, j - 1] + cost);
                }
            }

            return distance[a.Length, b.Length];
        }

        /// <summary>
        /// Gets the canonical vocabulary (repository labels when available,
        /// the configured list otherwise, and a built-in default list when
        /// both are empty).
        /// </summary>
        public List<string> GetAllCategories()
        {
            // Unlike GetVocabulary, this also falls back to a built-in list. Any exception ends in
            // an empty list rather than the configuration list.
            try
            {
                if (_categoryRepository != null)
                {
                    var fromDb = _categoryRepository.GetActiveLabels();
                    if (fromDb != null && fromDb.Count > 0)
                        return fromDb;
                }

                // Fallback via ConfigurationManager
                var fromConfig = _config.GetCategories();
                if (fromConfig == null || fromConfig.Count == 0)
                {
                    // Used only when the repository and the configuration both yield nothing.
                    return new List<string>
                    {
                        "Admin", "Background", "Benchmarks", "Datasets", "Design",
                        "Documentation", "Meetings", "Methods", "Reference", "Research",
                        "Standards", "Testing", "Training", "Troubleshooting", "Vendors"
                    };
                }
                return fromConfig;
            }
            catch (Exception ex)
            {
                Logger.Log($"CategoryResolver: Error getting categories - {ex.Message}");
                // A repository failure also lands here, so callers get an empty list instead of
                // the configured categories.
                return new List<string>();
            }
        }
    }
}
