/*
 * Validates and normalizes four capture fields (session, category, title and summary) and adds tag
 * handling on top. ValidateEnhanced first runs Validate, where each field's helper writes into a
 * shared ValidationResult. It then copies those outputs into a TaggedValidationResult, parses tags
 * out of the normalized summary, folds the canonical category in as a category tag, rebuilds
 * TagsJson, checks tag constraints and appends keyword-based and content-based suggestions. Most
 * stages catch their own exceptions and turn them into messages or log lines, so a failure in one
 * stage keeps the output of the stages before it. The vocabulary lists, content patterns and
 * popular suggestions are all fixed in code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FENVETIA.Core.Services;
using FENVETIA.Core.Tagging;
using FENVETIA.Core.Config;
using FENVETIA.Core.Utils;

namespace FENVETIA.Core.Validation
{
    /// <summary>
    /// Enhanced metadata validator with micro tag support
    /// Integrates micro tagging into the validation pipeline for clipboard capture workflows
    /// </summary>
    public class TaggedMetadataValidator
    {
        /// <summary>
        /// The rules are fetched once from the configuration singleton and shared by the session,
        /// title, category and summary helpers, so all four read the same rule set.
        /// </summary>
        private readonly ValidationRules _rules;
        private readonly FENVETIA.Core.Config.ConfigurationManager _config;
        private readonly SessionNormalizer _sessionNormalizer;
        private readonly TitleNormalizer _titleNormalizer;
        private readonly CategoryResolver _categoryResolver;
        private readonly SummaryParser _summaryParser;
        /// <summary>
        /// The tag parser is built without the rules or configuration and serves tag parsing,
        /// expression checks and keyword suggestions.
        /// </summary>
        private readonly MicroTagParser _microTagParser;

        public TaggedMetadataValidator()
        {
            try
            {
                // Configuration must be obtained before the rules, because the rules come from it
                // and three of the helpers take both.
                _config = FENVETIA.Core.Config.ConfigurationManager.Instance;
                _rules = _config.GetRules();

                // Initialize normalizers
                _sessionNormalizer = new SessionNormalizer(_rules);
                _titleNormalizer = new TitleNormalizer(_rules, _config);
                _categoryResolver = new CategoryResolver(_rules, _config);
                _summaryParser = new SummaryParser(_rules, _config);
                _microTagParser = new MicroTagParser();

                Logger.Log("TaggedMetadataValidator: Initialized successfully");
            }
            catch (Exception ex)
            {
                Logger.Log($"TaggedMetadataValidator: Initialization failed - {ex.Message}");
                // The exception is logged and then rethrown, so construction fails outright
                // instead of leaving a validator with unset helpers.
                throw;
            }
        }

        /// <summary>
        /// Validate metadata with enhanced tag support for clipboard capture
        /// </summary>
        public TaggedValidationResult ValidateEnhanced(string session, string category, string title, string summary)
        {
            // The result is created outside the try so it can still be returned after an
            // exception, carrying a System error along with whatever the earlier steps filled in.
            var result = new TaggedValidationResult();

            try
            {
                // Store original values
                result.OriginalSession = session ?? "";
                result.OriginalTitle = title ?? "";
                result.OriginalCategory = category ?? "";
                result.OriginalSummary = summary ?? "";

                // Step 1: Basic validation using existing validator logic
                var basicResult = Validate(session, category, title, summary);

                // Copy basic validation results
                CopyBasicValidationResults(basicResult, result);

                // Step 2: Enhanced tag validation
                PerformTagValidation(result);

                // Step 3: Cross-validation between tags and categories
                PerformCrossValidation(result);

                // Step 4: Generate tag suggestions based on content
                GenerateTagSuggestions(result);

                Logger.Log($"TaggedMetadataValidator: Enhanced validation completed - {result.GetSummaryText()}");
            }
            catch (Exception ex)
            {
                // Catching here keeps ValidateEnhanced from throwing; a failure partway through
                // appears as an error on the System field, and the steps that already ran keep
                // their output.
                result.AddError("System", $"Enhanced validation failed: {ex.Message}");
                Logger.Log($"TaggedMetadataValidator: Enhanced validation error - {ex.Message}");
            }

            return result;
        }

        /// <summary>
        /// Standard validation method for compatibility
        /// </summary>
        public ValidationResult Validate(string session, string category, string title, string summary)
        {
            // Create basic ValidationResult holding the original values
            var basicResult = new ValidationResult
            {
                OriginalSession = session ?? "",
                OriginalTitle = title ?? "",
                OriginalCategory = category ?? "",
                OriginalSummary = summary ?? ""
            };

            try
            {
                // Normalize each field
                _sessionNormalizer.Normalize(session, basicResult);
                // If one helper throws, the helpers after it are skipped and their normalized
                // fields keep the empty-string defaults of ValidationResult; the catch records the
                // exception as a System error instead of propagating it.
                _titleNormalizer.Normalize(title, basicResult);
                _categoryResolver.Resolve(category, basicResult);
                _summaryParser.Parse(summary, basicResult);

                Logger.Log("TaggedMetadataValidator: Basic validation completed");
            }
            catch (Exception ex)
            {
                basicResult.AddError("System", $"Validation failed: {ex.Message}");
                Logger.Log($"TaggedMetadataValidator: Basic validation error - {ex.Message}");
            }

            return basicResult;
        }

        /// <summary>
        /// Get intelligent tag suggestions based on content analysis
        /// </summary>
        public List<string> GetTagSuggestions(string title, string summary, string category = "")
        {
            // Suggestions are gathered in priority order: content matches, then category-based
            // ones, then the fixed popular list. They are then de-duplicated and cut to 10, so
            // entries from the later sources are the first to be dropped.
            var suggestions = new List<string>();

            try
            {
                // Analyze content for implicit tags
                var contentTags = AnalyzeContentForTags(title, summary);
                suggestions.AddRange(contentTags);

                // Get category-based tag suggestions
                if (!string.IsNullOrEmpty(category))
                {
                    var categoryTags = GetContextualSuggestions(category);
                    suggestions.AddRange(categoryTags);
                }

                // Get popular tags
                var popularTags = GetPopularTagSuggestions();
                // Example: title 'Urgent', empty summary, category 'meetings' gives
                // priority:urgent, then status:review, priority:normal, category:meetings, then
                // status:draft and category:documentation; the repeated popular entries are
                // removed by Distinct.
                suggestions.AddRange(popularTags);

                // Remove duplicates and return top suggestions
                suggestions = suggestions.Distinct().Take(10).ToList();

                Logger.Log($"TaggedMetadataValidator: Generated {suggestions.Count} tag suggestions");
            }
            catch (Exception ex)
            {
                // If an exception occurs, the entries gathered so far are still returned, but
                // without de-duplication or the 10-item cap.
                Logger.Log($"TaggedMetadataValidator: GetTagSuggestions error - {ex.Message}");
            }

            return suggestions;
        }

        /// <summary>
        /// Validate specific tag input
        /// </summary>
        public TaggedValidationResult ValidateTagsOnly(string tagInput, bool strict = true)
        {
            var result = new TaggedValidationResult();

            try
            {
                // Empty or whitespace-only input skips parsing entirely, so the result carries no
                // tags and no errors.
                if (!string.IsNullOrWhiteSpace(tagInput))
                {
                    // Unknown vocabularies and tags are not allowed here; strict also refuses an
                    // expression the tag pattern only partly matches. Unlike ValidateEnhanced,
                    // this replaces ValidatedTags instead of adding to it.
                    var parseResult = _microTagParser.Parse(tagInput, strict: strict, autoCreate: false);
                    result.ValidatedTags = parseResult;

                    // Validate tag expression
                    var validation = _microTagParser.ValidateExpression(tagInput);
                    // Parsing and the expression check run independently on the same raw input;
                    // the parsed tags are kept even when the expression check fails, and each of
                    // its errors becomes a Tags error.
                    if (!validation.IsValid)
                    {
                        foreach (var error in validation.Errors)
                        {
                            result.AddError("Tags", error);
                        }
                    }

                    // Additional tag-specific validations
                    ValidateTagConstraints(result);
                }

                Logger.Log($"TaggedMetadataValidator: Tag-only validation completed - {result.ValidTagCount} valid tags");
            }
            catch (Exception ex)
            {
                // Parser exceptions are reported as a Tags error rather than thrown to the caller.
                result.AddError("Tags", $"Tag validation failed: {ex.Message}");
                Logger.Log($"TaggedMetadataValidator: ValidateTagsOnly error - {ex.Message}");
            }

            return result;
        }

        #region Private Validation Methods

        /// <summary>
        /// Copy basic validation results to tagged result
        /// </summary>
        private void CopyBasicValidationResults(ValidationResult source, TaggedValidationResult target)
        {
            // Copy normalized values
            target.NormalizedSession = source.NormalizedSession;
            target.NormalizedTitle = source.NormalizedTitle;
            target.CanonicalCategory = source.CanonicalCategory;
            target.NormalizedSummary = source.NormalizedSummary;
            // TagsJson is carried over from the basic result; PerformTagValidation replaces it
            // only when at least one valid tag exists.
            target.TagsJson = source.TagsJson;

            // Copy messages
            foreach (var msg in source.Messages)
            {
                // Messages are appended to the list directly, with no severity recalculation, so
                // the overall Severity is copied separately below.
                target.Messages.Add(msg);
            }

            // Copy severity
            target.Severity = source.Severity;
        }

        /// <summary>
        /// Perform comprehensive tag validation
        /// </summary>
        private void PerformTagValidation(TaggedValidationResult result)
        {
            try
            {
                // Parse and validate tags from summary
                if (!string.IsNullOrWhiteSpace(result.NormalizedSummary))
                {
                    // Tags come from the normalized summary, not the original, parsed strictly
                    // with no auto-creation. They are added to whatever ValidatedTags already
                    // holds, and tags the parser marks invalid stay in the list but are also
                    // reported in TagWarnings.
                    var parsedTags = _microTagParser.Parse(result.NormalizedSummary, strict: true, autoCreate: false);
                    result.ValidatedTags.AddRange(parsedTags);

                    // Validate individual tags
                    foreach (var tag in parsedTags.Where(t => !t.IsValid))
                    {
                        result.TagWarnings.Add($"Invalid tag: {tag.TagName} - {tag.ValidationError}");
                    }
                }

                // Validate category as tag
                if (!string.IsNullOrEmpty(result.CanonicalCategory) && result.CanonicalCategory != "Unknown")
                {
                    // The canonical category becomes a category-vocabulary tag with a lower-cased
                    // name, so 'Meetings' becomes category:meetings; spaces are kept, unlike in
                    // MigrateCategoryToTag.
                    var categoryTag = new ParsedTag
                    {
                        TagName = result.CanonicalCategory.ToLowerInvariant(),
                        VocabularyName = "category",
                        TagType = TagType.Category,
                        IsValid = true
                    };

                    // Check if category tag already exists
                    if (!result.ValidatedTags.Any(t => t.VocabularyName == "category" && t.TagName == categoryTag.TagName))
                    {
                        // The tag is added only when the summary did not already produce the same
                        // category tag, which keeps it from counting as a duplicate later. The
                        // addition is recorded as an auto-fix whose suggestion is the tag text.
                        result.ValidatedTags.Add(categoryTag);
                        result.AddAutoFixed("Category", $"Migrated category '{result.CanonicalCategory}' to tag format", $"category:{categoryTag.TagName}");
                    }
                }

                // Generate final tags JSON
                if (result.ValidatedTags.Any(t => t.IsValid))
                {
                    // Keys are vocabulary:name for valid tags only, grouped so repeats collapse
                    // into one key whose list holds the TagType name of the first occurrence. For
                    // example, two valid category:testing tags of type Category give the single
                    // entry 'category:testing' → ['Category'].
                    result.TagsJson = result.ValidatedTags
                        .Where(t => t.IsValid)
                        .GroupBy(t => $"{t.VocabularyName}:{t.TagName}")
                        .ToDictionary(g => g.Key, g => new List<string> { g.First().TagType.ToString() });
                }
            }
            catch (Exception ex)
            {
                // A failure here is recorded only as a warning, so a parser exception in this step
                // does not by itself make the result an error.
                result.AddWarning("Tags", $"Tag validation failed: {ex.Message}");
                Logger.Log($"TaggedMetadataValidator: PerformTagValidation error - {ex.Message}");
            }
        }

        /// <summary>
        /// Perform cross-validation between different metadata fields
        /// </summary>
        private void PerformCrossValidation(TaggedValidationResult result)
        {
            try
            {
                // Check for tag-content consistency
                var keywords = ExtractKeywords(result.NormalizedTitle, result.NormalizedSummary);
                // Keywords are compared case-insensitively against the names of valid tags,
                // ignoring vocabulary, so the word 'testing' counts as covered by
                // category:testing.
                var tagKeywords = result.ValidatedTags.Where(t => t.IsValid).Select(t => t.TagName).ToList();

                // Suggest missing tags based on content
                foreach (var keyword in keywords)
                {
                    if (!tagKeywords.Any(tk => string.Equals(tk, keyword, StringComparison.OrdinalIgnoreCase)))
                    {
                        // Up to 10 suggestions are requested for each uncovered keyword, but only
                        // the first 2 are joined into the message, so each keyword adds at most
                        // one line.
                        var suggestions = _microTagParser.GetSuggestions(keyword, 10);
                        if (suggestions.Any())
                        {
                            result.TagSuggestions.Add($"Consider adding: {string.Join(", ", suggestions.Take(2))}");
                        }
                    }
                }

                // Validate tag constraints
                ValidateTagConstraints(result);
            }
            catch (Exception ex)
            {
                // Failures are only logged; suggestions added before the failure stay in the
                // result.
                Logger.Log($"TaggedMetadataValidator: PerformCrossValidation error - {ex.Message}");
            }
        }

        /// <summary>
        /// Validate tag constraints and business rules
        /// </summary>
        private void ValidateTagConstraints(TaggedValidationResult result)
        {
            try
            {
                // Only tags marked valid are counted in the checks below.
                var validTags = result.ValidatedTags.Where(t => t.IsValid).ToList();

                // Check for too many tags
                if (validTags.Count > 20)
                {
                    // The limit is strictly more than 20 valid tags; exactly 20 passes without a
                    // warning.
                    result.AddWarning("Tags", $"Too many tags ({validTags.Count}). Consider using fewer, more specific tags.", "Remove less important tags");
                }

                // The missing-category warning fires only when at least one valid tag exists, so
                // input with no valid tags gets no warnings from this method.
                if (validTags.Any())
                {
                    // Warn when no category tag is present
                    if (!validTags.Any(t => t.TagType == TagType.Category))
                    {
                        result.AddWarning("Tags", "No category tags found. Consider adding a category tag for better organization.", "Add category:name");
                    }
                }

                // Check for duplicate information
                var duplicates = validTags
                    .GroupBy(t => $"{t.VocabularyName}:{t.TagName}")
                    .Where(g => g.Count() > 1)
                    .Select(g => g.Key);

                // Duplicates are grouped by vocabulary:name, so three copies of the same tag still
                // produce a single warning.
                foreach (var duplicate in duplicates)
                {
                    result.AddWarning("Tags", $"Duplicate tag: {duplicate}", "Remove duplicate entries");
                }
            }
            catch (Exception ex)
            {
                // Constraint failures are logged only and add no message to the result.
                Logger.Log($"TaggedMetadataValidator: ValidateTagConstraints error - {ex.Message}");
            }
        }

        /// <summary>
        /// Generate tag suggestions for the enhanced result
        /// </summary>
        private void GenerateTagSuggestions(TaggedValidationResult result)
        {
            try
            {
                // Reuses the public GetTagSuggestions with the normalized title and summary and
                // the canonical category, so a canonical 'Unknown' falls through to
                // category:general. The 'Suggested: ' prefix sets these entries apart from the
                // 'Consider adding' lines added by cross-validation.
                var suggestions = GetTagSuggestions(result.NormalizedTitle, result.NormalizedSummary, result.CanonicalCategory);
                result.TagSuggestions.AddRange(suggestions.Select(s => $"Suggested: {s}"));
            }
            catch (Exception ex)
            {
                Logger.Log($"TaggedMetadataValidator: GenerateTagSuggestions error - {ex.Message}");
            }
        }

        #endregion

        #region Helper Methods

        /// <summary>
        /// Analyze content for implicit tags
        /// </summary>
        private List<string> AnalyzeContentForTags(string title, string summary)
        {
            var suggestions = new List<string>();
            // Title and summary are joined with a space and lower-cased, so keys match regardless
            // of case; a null title or summary interpolates as empty.
            var content = $"{title} {summary}".ToLowerInvariant();

            // Content analysis patterns
            var patterns = new Dictionary<string, string>
            {
                { "error", "status:error" },
                { "bug", "category:troubleshooting" },
                { "meeting", "category:meetings" },
                { "test", "category:testing" },
                { "research", "category:research" },
                { "documentation", "category:documentation" },
                { "urgent", "priority:urgent" },
                { "high", "priority:high" },
                { "important", "priority:high" },
                { "draft", "status:draft" },
                { "review", "status:review" },
                { "complete", "status:approved" }
            };

            foreach (var pattern in patterns)
            {
                // Matching is by substring, not by whole word: 'testing' and 'latest' both contain
                // 'test' and add category:testing, and 'completed' adds status:approved. Both
                // 'high' and 'important' add priority:high, so repeats are possible here;
                // GetTagSuggestions removes them.
                if (content.Contains(pattern.Key))
                {
                    suggestions.Add(pattern.Value);
                }
            }

            return suggestions;
        }

        /// <summary>
        /// Get contextual suggestions based on category
        /// </summary>
        private List<string> GetContextualSuggestions(string category)
        {
            var suggestions = new List<string>();

            // The category is matched case-insensitively against four names; any other value,
            // including 'unknown', yields only category:general.
            var categoryTags = category.ToLowerInvariant() switch
            {
                "meetings" => new[] { "status:review", "priority:normal", "category:meetings" },
                "testing" => new[] { "category:testing", "status:draft", "priority:high" },
                "documentation" => new[] { "category:documentation", "status:draft", "priority:normal" },
                "research" => new[] { "category:research", "status:draft", "priority:normal" },
                _ => new[] { "category:general" }
            };

            suggestions.AddRange(categoryTags);
            return suggestions;
        }

        /// <summary>
        /// Get popular tag suggestions
        /// </summary>
        private List<string> GetPopularTagSuggestions()
        {
            return new List<string>
            {
                "priority:normal",
                "status:draft",
                "category:documentation",
                "category:meetings"
            };
        }

        /// <summary>
        /// Extract keywords from title and summary
        /// </summary>
        private List<string> ExtractKeywords(string title, string summary)
        {
            var keywords = new List<string>();
            var text = $"{title} {summary}".ToLowerInvariant();

            // Simple keyword extraction
            var words = text.Split(new[] { ' ', '\t', '\n', '\r', '.', ',', ';', ':', '!', '?' }, StringSplitOptions.RemoveEmptyEntries);

            // Only words longer than three characters are kept. Example: 'Fix bug in login flow,
            // then retest' keeps login, flow, then and retest. Because ':' is a separator, text
            // such as 'category:testing' yields 'category' and 'testing' as separate words.
            foreach (var word in words.Where(w => w.Length > 3 && !IsStopWord(w)))
            {
                keywords.Add(word);
            }

            // Distinct runs after lower-casing, so 'Login' and 'login' are counted once.
            return keywords.Distinct().ToList();
        }

        /// <summary>
        /// Check if word is a stop word
        /// </summary>
        private bool IsStopWord(string word)
        {
            var stopWords = new[] { "the", "and", "that", "have", "for", "not", "with", "you", "this", "but", "his", "from", "they", "she", "her", "been", "than", "what", "were", "said", "each", "which", "their", "time", "will", "about", "would", "there", "could", "other", "after", "first", "well", "many", "some", "these" };
            // The lookup is exact and case-sensitive, which works because ExtractKeywords
            // lower-cases the text before calling it.
            return stopWords.Contains(word);
        }

        #endregion

        /// <summary>
        /// Get tag vocabularies available in the system
        /// </summary>
        public List<string> GetTagVocabularies()
        {
            // This is a fixed list of seven names. 'general' has no branch of its own in
            // GetVocabularyTags and gets that method's default list.
            return new List<string>
            {
                "general",
                "category",
                "priority",
                "status",
                "project",
                "format",
                "source"
            };
        }

        /// <summary>
        /// Get all tags for a specific vocabulary
        /// </summary>
        public List<string> GetVocabularyTags(string vocabularyName)
        {
            // The lookup is case-insensitive. Any unrecognized name, including 'general', returns
            // the general/misc/other list rather than an empty one, and a new list is built on
            // each call.
            return vocabularyName.ToLowerInvariant() switch
            {
                "category" => new List<string> { "documentation", "meetings", "reference", "testing", "research", "admin", "troubleshooting", "standards", "training" },
                "priority" => new List<string> { "low", "normal", "high", "urgent", "critical" },
                "status" => new List<string> { "draft", "review", "approved", "archived", "deprecated" },
                "project" => new List<string> { "planning", "development", "testing", "deployment", "maintenance" },
                "format" => new List<string> { "text", "image", "audio", "video", "document" },
                "source" => new List<string> { "web", "manual", "import", "capture" },
                _ => new List<string> { "general", "misc", "other" }
            };
        }

        /// <summary>
        /// Get all categories as tags
        /// </summary>
        public List<string> GetAllCategories()
        {
            // Returns the nine names from the category branch of GetVocabularyTags.
            return GetVocabularyTags("category");
        }

        /// <summary>
        /// Migrate old category to new tag format
        /// </summary>
        public string MigrateCategoryToTag(string category)
        {
            // Only the exact, case-sensitive 'Unknown' is treated as absent; 'unknown' would
            // migrate to category:unknown.
            if (string.IsNullOrWhiteSpace(category) || category == "Unknown")
                return "";

            // The category is lower-cased and spaces become hyphens, so 'Code Review' becomes
            // category:code-review; all other characters pass through unchanged.
            return $"category:{category.ToLowerInvariant().Replace(" ", "-")}";
        }
    }
}
