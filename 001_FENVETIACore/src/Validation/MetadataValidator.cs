/*
 * Runs four field checks (session, title, category, summary) against one shared ValidationResult
 * and returns it. The constructor loads rules from the ConfigurationManager singleton and tries to
 * open the category repository. It then builds the four helpers from the same rules, so they all
 * agree on one configuration. Validate calls the helpers in a fixed order and turns any thrown
 * exception into a single error. The remaining methods read rules, pick a suggestion out of a
 * result, or expose the category vocabulary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using FENVETIA.Core.Config;
using FENVETIA.Core.Services;
using FENVETIA.Core.Utils;

namespace FENVETIA.Core.Validation
{
    public class MetadataValidator
    {
        private readonly ConfigurationManager _config;
        private readonly ValidationRules _rules;
        private readonly SessionNormalizer _sessionNormalizer;
        private readonly TitleNormalizer _titleNormalizer;
        private readonly CategoryResolver _categoryResolver;
        private readonly SummaryParser _summaryParser;
        private readonly CategoryRepository? _categoryRepository;

        public MetadataValidator()
        {
            _config = ConfigurationManager.Instance;
            _rules = _config.GetRules();

            // Database at <DataRoot>/fenvetia.db, source of the category vocabulary.
            _categoryRepository = TryCreateCategoryRepository();

            _sessionNormalizer = new SessionNormalizer(_rules);
            _titleNormalizer = new TitleNormalizer(_rules, _config);
            _categoryResolver = new CategoryResolver(_rules, _config, _categoryRepository);
            _summaryParser = new SummaryParser(_rules, _config);

            Logger.Log($"MetadataValidator: Initialized with config version {_rules.ConfigVersion}" +
                       (_categoryRepository != null ? " (categories: DB)" : " (categories: config)"));
        }

        /// <summary>
        /// Any exception while opening the database is logged and yields null. Validation then
        /// falls back to the configured categories instead of failing construction.
        /// </summary>
        private static CategoryRepository? TryCreateCategoryRepository()
        {
            try
            {
                var dbPath = Path.Combine(Config.DataRoot.Path, "fenvetia.db");
                return new CategoryRepository(dbPath);
            }
            catch (Exception ex)
            {
                Logger.Log($"MetadataValidator: CategoryRepository unavailable, using config list - {ex.Message}");
                return null;
            }
        }

        public ValidationResult Validate(string session, string title, string category, string summary)
        {
            var result = new ValidationResult();

            try
            {
                // Each step writes its own fields and messages into the same result. If one
                // throws, the later steps are skipped, and the result holds only what earlier
                // steps added plus an internal error.
                _sessionNormalizer.Normalize(session, result);
                _titleNormalizer.Normalize(title, result);
                _categoryResolver.Resolve(category, result);
                _summaryParser.Parse(summary, result);

                var logMsg = $"MetadataValidator: {result.GetSummaryText()}";
                
                // The message count is appended only when errors or warnings exist.
                if (result.HasErrors || result.HasWarnings)
                {
                    logMsg += $" - {result.Messages.Count} message(s)";
                }

                Logger.Log(logMsg);
            }
            catch (Exception ex)
            {
                Logger.Log($"MetadataValidator: Exception during validation - {ex.Message}");
                // The exception text becomes the error's suggestion.
                result.AddError("Validation", "Internal validation error", ex.Message);
            }

            return result;
        }

        /// <summary>
        /// Runs a full Validate, including its logging, and discards everything except the verdict.
        /// </summary>
        public bool IsValid(string session, string title, string category, string summary)
        {
            var result = Validate(session, title, category, summary);
            return result.IsValid;
        }

        public string GetValidationMode()
        {
            return _rules.Validation.Mode;
        }

        public bool ShouldBlockOnError()
        {
            return _rules.Validation.BlockOnError;
        }

        /// <summary>
        /// Returns the first non-blank suggestion among the field's messages, in the order
        /// GetMessagesForField returns them. Returns an empty string when none has one.
        /// </summary>
        public string GetAutoFixSuggestion(string field, ValidationResult result)
        {
            var messages = result.GetMessagesForField(field);
            
            foreach (var msg in messages)
            {
                if (!string.IsNullOrWhiteSpace(msg.Suggestion))
                {
                    return msg.Suggestion;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns the category vocabulary as resolved by the
        /// <see cref="CategoryResolver"/>.
        /// </summary>
        public List<string> GetAllCategories()
        {
            if (_categoryResolver == null)
                return new List<string>();

            return _categoryResolver.GetAllCategories();
        }

        /// <summary>
        /// Canonical repository accessor; null when the repository could not
        /// be created.
        /// </summary>
        public CategoryRepository? CategoryRepository => _categoryRepository;
    }
}
