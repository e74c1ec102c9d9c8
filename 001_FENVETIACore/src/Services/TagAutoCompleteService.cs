/*
 * Builds ranked tag auto-completion lists from a TagRepository: GetSuggestions normalizes the
 * input, then either returns popular tags for empty input or gathers candidates from direct
 * repository matches, vocabulary names, fuzzy edit-distance matches, content context and fixed
 * templates. Each source returns its own list and logs and swallows its own exceptions, so one
 * failing source only drops its candidates. RankSuggestions then collapses candidates with the
 * same completion text and orders them by CalculateFinalScore, which adds usage, prefix and
 * existing-tag adjustments to each base relevance. Vocabulary lookups go through
 * GetCachedVocabularies, whose lock guards a shared timestamp and dictionary.
 */
using FENVETIA.Core.Tagging;
using FENVETIA.Core.Utils;
using System.Text.RegularExpressions;

namespace FENVETIA.Core.Services;

/// <summary>
/// Advanced auto-completion service for tag input
/// Provides intelligent suggestions as users type tags
/// </summary>
public sealed class TagAutoCompleteService
{
    private readonly TagRepository _repository;
    private readonly MicroTagParser _parser;
    /// <summary>
    /// Guards _suggestionCache and _lastCacheRefresh inside GetCachedVocabularies, so concurrent
    /// callers do not race on the timeout check and clear.
    /// </summary>
    private readonly object _cacheLock = new();
    private readonly Dictionary<string, List<TagSuggestion>> _suggestionCache = new();
    /// <summary>
    /// Starts at MinValue so the first GetCachedVocabularies call always sees an elapsed time
    /// beyond the timeout and clears the dictionary.
    /// </summary>
    private DateTime _lastCacheRefresh = DateTime.MinValue;
    private readonly TimeSpan _cacheTimeout = TimeSpan.FromMinutes(5);

    public TagAutoCompleteService(TagRepository repository)
    {
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        _parser = new MicroTagParser();
    }

    public TagAutoCompleteService(string connectionString)
    {
        // Only the DataSource value of the parsed connection string reaches TagRepository; any
        // other keys in the string are dropped here.
        _repository = new TagRepository(new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder(connectionString).DataSource);
        _parser = new MicroTagParser();
    }

    /// <summary>
    /// Gets auto-completion suggestions for partial tag input
    /// </summary>
    public List<TagSuggestion> GetSuggestions(string input, CompletionContext? context = null, int maxSuggestions = 10)
    {
        try
        {
            var suggestions = new List<TagSuggestion>();
            // The normalized text is lowercase, so every helper below compares against lowercase
            // input; the raw input is used only in the log message.
            var normalizedInput = NormalizeInput(input);

            if (string.IsNullOrWhiteSpace(normalizedInput))
            {
                // Return popular tags when no input
                suggestions.AddRange(GetPopularSuggestions(context, maxSuggestions));
                // The popular list is already limited to maxSuggestions, so this Take only
                // restates that bound.
                return suggestions.Take(maxSuggestions).ToList();
            }

            // Get direct matches (highest priority)
            suggestions.AddRange(GetDirectMatches(normalizedInput, context));

            // Get vocabulary-based suggestions
            suggestions.AddRange(GetVocabularySuggestions(normalizedInput));

            // Get fuzzy matches for typos
            suggestions.AddRange(GetFuzzyMatches(normalizedInput));

            // Get contextual suggestions based on content
            suggestions.AddRange(GetContextualSuggestions(normalizedInput, context));

            // Get template-based suggestions
            suggestions.AddRange(GetTemplateSuggestions(normalizedInput));

            // Rank and deduplicate suggestions
            var rankedSuggestions = RankSuggestions(suggestions, normalizedInput, context);

            Logger.Log($"[TagAutoComplete] Generated {rankedSuggestions.Count} suggestions for '{input}'");

            return rankedSuggestions.Take(maxSuggestions).ToList();
        }
        catch (Exception ex)
        {
            Logger.Log($"[TagAutoComplete] Error getting suggestions: {ex.Message}");
            // Any exception escaping the helpers or ranking yields an empty list, so callers never
            // see an exception from this method.
            return new List<TagSuggestion>();
        }
    }

    /// <summary>
    /// Suggests vocabulary completions for tag vocabulary inputs
    /// </summary>
    public List<TagSuggestion> GetVocabularyCompletions(string partialVocab, int maxResults = 5)
    {
        try
        {
            // Relevance falls by 0.1 per edit between the partial text and the vocabulary name;
            // for "pri" against "priority" the distance is 5, giving 0.5. Long names with short
            // input can fall below zero, since no floor is applied. The prefix filter ignores
            // case, but the distance is computed case-sensitively.
            var allVocabularies = GetCachedVocabularies();
            return allVocabularies
                .Where(v => v.VocabularyName.StartsWith(partialVocab, StringComparison.OrdinalIgnoreCase))
                .Select(v => new TagSuggestion
                {
                    DisplayText = $"{v.VocabularyName}: ({v.TagCount} tags)",
                    CompletionText = v.VocabularyName + ":",
                    Description = v.Description ?? "Tag vocabulary",
                    VocabularyName = v.VocabularyName,
                    Type = SuggestionType.Vocabulary,
                    Relevance = 1.0 - (LevenshteinDistance(partialVocab, v.VocabularyName) * 0.1)
                })
                .OrderByDescending(s => s.Relevance)
                .Take(maxResults)
                .ToList();
        }
        catch (Exception ex)
        {
            Logger.Log($"[TagAutoComplete] Error getting vocabulary completions: {ex.Message}");
            return new List<TagSuggestion>();
        }
    }

    /// <summary>
    /// Suggests tags based on content context
    /// </summary>
    public List<TagSuggestion> GetContentBasedSuggestions(CompletionContext context, int maxSuggestions = 5)
    {
        var suggestions = new List<TagSuggestion>();
        
        // A null context returns an empty list before the try block; GetContextualSuggestions
        // relies on this too.
        if (context == null)
            return suggestions;

        try
        {
            // Analyze content title and summary
            var contentText = (context.ContentTitle + " " + context.ContentSummary).ToLowerInvariant();
            
            if (string.IsNullOrWhiteSpace(contentText))
                return suggestions;

            // Extract keywords from content
            var contentKeywords = AnalyzeContentKeywords(contentText);
            
            // Find matching tags based on content keywords
            suggestions.AddRange(contentKeywords);

            // Add session-based contextual suggestions
            if (!string.IsNullOrWhiteSpace(context.SessionName))
            {
                var sessionSuggestions = GetSessionBasedSuggestions(context.SessionName);
                suggestions.AddRange(sessionSuggestions);
            }

            // Add format-based suggestions
            if (!string.IsNullOrWhiteSpace(context.FormatType))
            {
                var formatSuggestions = GetFormatBasedSuggestions(context.FormatType);
                suggestions.AddRange(formatSuggestions);
            }

            // Sources are merged without deduplication here, so the same completion text can
            // appear twice in this list; GetSuggestions later collapses such repeats in
            // RankSuggestions.
            return suggestions
                .OrderByDescending(s => s.Relevance)
                .Take(maxSuggestions)
                .ToList();
        }
        catch (Exception ex)
        {
            Logger.Log($"[TagAutoComplete] Error getting content-based suggestions: {ex.Message}");
            return suggestions;
        }
    }

    /// <summary>
    /// Cleans and validates tag input for better completion
    /// </summary>
    public string CleanTagInput(string input)
    {
        if (string.IsNullOrWhiteSpace(input))
            return "";

        try
        {
            // Remove invalid characters that break parsing
            var cleaned = Regex.Replace(input, @"[^\w\s\-_:,@#\[\]/]", "");
            
            // Normalize multiple spaces
            cleaned = Regex.Replace(cleaned, @"\s+", " ");
            
            // Clean up common patterns
            cleaned = cleaned.Trim()
                .Replace(",,", ",")
                .Replace("::", ":");
            
            return cleaned;
        }
        catch (Exception ex)
        {
            Logger.Log($"[TagAutoComplete] Error cleaning tag input: {ex.Message}");
            // On a regex failure the caller gets the untouched input rather than a partial result.
            return input; // Return original on error
        }
    }

    // Private implementation methods

    private string NormalizeInput(string input)
    {
        if (string.IsNullOrWhiteSpace(input))
            return "";

        // Whitespace-only input becomes "" above, which GetSuggestions treats as a request for
        // popular tags.
        return input.Trim().ToLowerInvariant();
    }

    private List<TagSuggestion> GetDirectMatches(string input, CompletionContext? context)
    {
        var suggestions = new List<TagSuggestion>();

        try
        {
            // For "status:dr" the repository is searched for "dr" within vocabulary "status";
            // without a colon the vocabulary is null and the whole input is the query.
            var (vocabularyName, tagQuery) = ExtractVocabularyContext(input);
            
            // Search exact matches first
            var exactMatches = _repository.SearchTags(tagQuery, vocabularyName, 20);
            
            foreach (var tag in exactMatches)
            {
                var suggestion = CreateTagSuggestion(tag, input, SuggestionType.Tag);
                if (suggestion != null)
                {
                    // Boost exact matches
                    if (tag.TagName.Equals(tagQuery, StringComparison.OrdinalIgnoreCase))
                    {
                        suggestion = suggestion.WithRelevance(1.0);
                    }
                    
                    suggestions.Add(suggestion);
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Log($"[TagAutoComplete] Error getting direct matches: {ex.Message}");
        }

        return suggestions;
    }

    private List<TagSuggestion> GetVocabularySuggestions(string input)
    {
        var suggestions = new List<TagSuggestion>();

        try
        {
            // Check if input could be a vocabulary name
            if (!input.Contains(':'))
            {
                var vocabMatches = GetVocabularyCompletions(input);
                suggestions.AddRange(vocabMatches);
            }
        }
        catch (Exception ex)
        {
            Logger.Log($"[TagAutoComplete] Error getting vocabulary suggestions: {ex.Message}");
        }

        return suggestions;
    }

    private List<TagSuggestion> GetFuzzyMatches(string input, int maxDistance = 2)
    {
        var suggestions = new List<TagSuggestion>();

        try
        {
            // Only do fuzzy matching for longer inputs to avoid false positives
            if (input.Length < 3)
                return suggestions;

            var (vocabularyName, tagQuery) = ExtractVocabularyContext(input);
            
            // Get all tags for fuzzy matching
            var allTags = _repository.GetTagsFromVocabulary(vocabularyName ?? "general");
            
            if (vocabularyName == null)
            {
                // If no vocabulary specified, search across all vocabularies
                foreach (var vocab in GetCachedVocabularies().Take(5)) // Limit for performance
                {
                    var vocabTags = _repository.GetTagsFromVocabulary(vocab.VocabularyName);
                    allTags.AddRange(vocabTags);
                }
            }

            // Tags equal to the query are skipped because GetDirectMatches already returns them;
            // at most ten of the remaining near matches are kept, in list order.
            foreach (var tag in allTags.Where(tag => LevenshteinDistance(tagQuery, tag.TagName.ToLowerInvariant()) <= maxDistance).Where(tag => !tag.TagName.Equals(tagQuery, StringComparison.OrdinalIgnoreCase)).Take(10))
            {
                var suggestion = CreateTagSuggestion(tag, input, SuggestionType.Tag);
                if (suggestion != null)
                {
                    var distance = LevenshteinDistance(tagQuery, tag.TagName.ToLowerInvariant());
                    // Each edit costs 0.3 relevance: distance 1 gives 0.7, distance 2 gives 0.4,
                    // and the 0.1 floor only matters if maxDistance is raised above 2.
                    var relevance = Math.Max(0.1, 1.0 - (distance * 0.3));
                    suggestion = suggestion.WithRelevance(relevance);
                    suggestions.Add(suggestion);
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Log($"[TagAutoComplete] Error getting fuzzy matches: {ex.Message}");
        }

        return suggestions;
    }

    private List<TagSuggestion> GetContextualSuggestions(string input, CompletionContext? context)
    {
        var suggestions = new List<TagSuggestion>();

        if (context == null)
            return suggestions;

        try
        {
            // Get existing tags to avoid duplicates
            var existingTagNames = context.ExistingTags?.ToHashSet(StringComparer.OrdinalIgnoreCase) ?? new HashSet<string>();

            // Add content-based contextual suggestions (limit to avoid too many suggestions)
            var contentSuggestions = GetContentBasedSuggestions(context, 5)
                .Where(s => !existingTagNames.Contains(ExtractTagName(s.CompletionText)));
            
            suggestions.AddRange(contentSuggestions);
        }
        catch (Exception ex)
        {
            Logger.Log($"[TagAutoComplete] Error getting contextual suggestions: {ex.Message}");
        }

        return suggestions;
    }

    private List<TagSuggestion> GetTemplateSuggestions(string input)
    {
        var suggestions = new List<TagSuggestion>();

        try
        {
            // Common tag patterns and templates
            var templates = new Dictionary<string, string>
            {
                { "priority", "priority:high" },
                { "status", "status:draft" },
                { "project", "project:name" },
                { "urgent", "priority:urgent" },
                { "todo", "status:todo" },
                { "important", "priority:high" }
            };

            foreach (var template in templates)
            {
                // Matching runs both ways: typing "pri" completes to "priority:high" by prefix,
                // and input such as "myurgent" contains "urgent" and yields "priority:urgent".
                // "priority" and "important" both produce "priority:high"; RankSuggestions keeps
                // one.
                if (template.Key.StartsWith(input, StringComparison.OrdinalIgnoreCase) ||
                    input.Contains(template.Key, StringComparison.OrdinalIgnoreCase))
                {
                    suggestions.Add(new TagSuggestion
                    {
                        DisplayText = $"{template.Value} (template)",
                        CompletionText = template.Value,
                        Description = $"Common {template.Key} tag pattern",
                        Type = SuggestionType.Template,
                        Relevance = 0.6,
                        ContextHint = "Template suggestion"
                    });
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Log($"[TagAutoComplete] Error getting template suggestions: {ex.Message}");
        }

        return suggestions;
    }

    private List<TagSuggestion> GetPopularSuggestions(CompletionContext? context, int maxResults)
    {
        var suggestions = new List<TagSuggestion>();

        try
        {
            // Get frequently used tags based on context
            var popularVocabs = GetCachedVocabularies().Take(3);
            
            foreach (var vocab in popularVocabs)
            {
                var popularTags = _repository.GetTagsFromVocabulary(vocab.VocabularyName)
                    .OrderByDescending(t => t.UsageCount)
                    .Take(3);
                
                foreach (var tag in popularTags)
                {
                    // An empty input string is passed because there is no typed text to relate the
                    // tag to.
                    var suggestion = CreateTagSuggestion(tag, "", SuggestionType.Popular);
                    if (suggestion != null)
                    {
                        suggestion = suggestion.WithContextHint("Popular tag");
                        suggestions.Add(suggestion);
                    }
                }
            }

            // Ordering here is by raw usage count rather than relevance, since every popular
            // candidate starts at the same base relevance.
            return suggestions
                .OrderByDescending(s => s.UsageCount)
                .Take(maxResults)
                .ToList();
        }
        catch (Exception ex)
        {
            Logger.Log($"[TagAutoComplete] Error getting popular suggestions: {ex.Message}");
            return suggestions;
        }
    }

    private List<TagSuggestion> AnalyzeContentKeywords(string contentText)
    {
        var suggestions = new List<TagSuggestion>();

        try
        {
            // Simple keyword mapping to tag suggestions
            var keywordMappings = new Dictionary<string, (string vocab, string tag)>
            {
                { "error", ("status", "error") },
                { "problem", ("category", "troubleshooting") },
                { "bug", ("category", "troubleshooting") },
                { "meeting", ("category", "meetings") },
                { "document", ("category", "documentation") },
                { "test", ("category", "testing") },
                { "research", ("category", "research") },
                { "urgent", ("priority", "urgent") },
                { "important", ("priority", "high") },
                { "draft", ("status", "draft") },
                { "final", ("status", "final") }
            };

            foreach (var mapping in keywordMappings)
            {
                // contentText is lowercased by the caller, which keeps these lowercase keys
                // matching regardless of the original casing.
                if (contentText.Contains(mapping.Key))
                {
                    var suggestion = new TagSuggestion
                    {
                        DisplayText = $"{mapping.Value.vocab}:{mapping.Value.tag}",
                        CompletionText = $"{mapping.Value.vocab}:{mapping.Value.tag}",
                        Description = $"Suggested based on content keyword: {mapping.Key}",
                        Type = SuggestionType.Contextual,
                        VocabularyName = mapping.Value.vocab,
                        Relevance = 0.8,
                        ContextHint = $"Found '{mapping.Key}' in content"
                    };
                    suggestions.Add(suggestion);
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Log($"[TagAutoComplete] Error analyzing content keywords: {ex.Message}");
        }

        return suggestions;
    }

    private List<TagSuggestion> GetSessionBasedSuggestions(string sessionName)
    {
        return new List<TagSuggestion>();
    }

    private List<TagSuggestion> GetFormatBasedSuggestions(string formatType)
    {
        var suggestions = new List<TagSuggestion>();

        try
        {
            // Suggest common tags based on content type
            var formatSuggestions = new Dictionary<string, string[]>
            {
                { "TXT", new[] { "category:documentation", "status:draft" } },
                { "PNG", new[] { "category:design", "general:screenshot" } },
                { "PDF", new[] { "category:documentation", "category:reference" } },
                { "URL", new[] { "category:reference", "general:bookmark" } }
            };

            // Format lookup ignores case by upper-casing the key; unknown formats add nothing.
            // Callers only reach this with non-blank formatType.
            if (formatSuggestions.TryGetValue(formatType.ToUpperInvariant(), out var tags))
            {
                foreach (var tag in tags)
                {
                    suggestions.Add(new TagSuggestion
                    {
                        DisplayText = tag,
                        CompletionText = tag,
                        Description = $"Common tag for {formatType} files",
                        Type = SuggestionType.Contextual,
                        Relevance = 0.7,
                        ContextHint = $"Suggested for {formatType} format"
                    });
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Log($"[TagAutoComplete] Error getting format-based suggestions: {ex.Message}");
        }

        return suggestions;
    }

    private List<TagSuggestion> RankSuggestions(List<TagSuggestion> suggestions, string input, CompletionContext? context)
    {
        try
        {
            // Calculate final scores for all suggestions
            return suggestions
                .GroupBy(s => s.CompletionText) // Deduplicate by completion text
                .Select(g => g.OrderByDescending(s => s.Relevance).First()) // Take highest relevance
                .OrderByDescending(s => CalculateFinalScore(s, input, context))
                .ToList();
        }
        catch (Exception ex)
        {
            Logger.Log($"[TagAutoComplete] Error ranking suggestions: {ex.Message}");
            return suggestions;
        }
    }

    private double CalculateFinalScore(TagSuggestion suggestion, string input, CompletionContext? context)
    {
        var score = suggestion.Relevance;

        // Boost popular tags
        score += Math.Log10(suggestion.UsageCount + 1) * 0.1;

        // Boost prefix matches
        var tagName = ExtractTagName(suggestion.CompletionText);
        // The whole normalized input, including any "vocab:" prefix, is compared against the bare
        // tag name.
        if (tagName.StartsWith(input, StringComparison.OrdinalIgnoreCase))
        {
            score += 0.2;
        }

        // Penalty for existing tags
        if (context?.ExistingTags?.Contains(tagName, StringComparer.OrdinalIgnoreCase) == true)
        {
            // Tags already on the item are pushed down rather than removed, and the floor below
            // keeps the score at zero or above.
            score -= 0.5;
        }

        return Math.Max(0.0, score);
    }

    private TagSuggestion? CreateTagSuggestion(TagEntry tag, string input, SuggestionType type)
    {
        try
        {
            // Tags in the "general" vocabulary complete without a prefix; all others complete as
            // "vocabulary:tag", which is the text later used for deduplication.
            var completionText = tag.VocabularyName != "general" 
                ? $"{tag.VocabularyName}:{tag.TagName}"
                : tag.TagName;

            return new TagSuggestion
            {
                DisplayText = tag.UsageCount > 0 ? $"{completionText} ({tag.UsageCount} uses)" : completionText,
                CompletionText = completionText,
                Description = tag.Description,
                TagType = tag.TagType,
                VocabularyName = tag.VocabularyName,
                UsageCount = tag.UsageCount,
                Type = type,
                Relevance = 0.8
            };
        }
        catch (Exception ex)
        {
            Logger.Log($"[TagAutoComplete] Error creating tag suggestion: {ex.Message}");
            return null;
        }
    }

    private (string? vocabularyName, string tagQuery) ExtractVocabularyContext(string input)
    {
        var colonIndex = input.IndexOf(':');
        // Requiring the colon after position 0 means input such as ":foo" is treated as a plain
        // query, while "status:" yields vocabulary "status" with an empty query.
        if (colonIndex > 0)
        {
            return (input[..colonIndex], input[(colonIndex + 1)..]);
        }
        return (null, input);
    }

    private string ExtractTagName(string completionText)
    {
        var colonIndex = completionText.IndexOf(':');
        // Mirrors ExtractVocabularyContext: text after the first colon is the tag name, and a
        // leading colon leaves the text unchanged.
        return colonIndex > 0 ? completionText[(colonIndex + 1)..] : completionText;
    }

    private List<TagVocabulary> GetCachedVocabularies()
    {
        lock (_cacheLock)
        {
            // Simple caching - refresh every 5 minutes
            if (DateTime.UtcNow - _lastCacheRefresh > _cacheTimeout)
            {
                _suggestionCache.Clear();
                _lastCacheRefresh = DateTime.UtcNow;
            }
        }

        // The vocabulary list itself comes from the repository call outside the lock, after the
        // timeout check.
        return _repository.GetAllVocabularies();
    }

    private int LevenshteinDistance(string a, string b)
    {
        // An empty side costs one insertion per character of the other, so ("", "tag") returns 3.
        if (string.IsNullOrEmpty(a))
            return b?.Length ?? 0;
            
        if (string.IsNullOrEmpty(b))
            return a.Length;

        // Cell [i, j] holds the edit count between the first i characters of a and the first j of
        // b; row and column zero are the pure insertion and deletion costs.
        var matrix = new int[a.Length + 1, b.Length + 1];

        for (int i = 0; i <= a.Length; i++)
            matrix[i, 0] = i;
            
        for (int j = 0; j <= b.Length; j++)
            matrix[0, j] = j;

        for (int i = 1; i <= a.Length; i++)
        {
            for (int j = 1; j <= b.Length; j++)
            {
                var cost = a[i - 1] == b[j - 1] ? 0 : 1;
                // Each cell takes the cheapest of deletion, insertion or substitution. For "tset"
                // against "test" the result is 2 (two substitutions), and "tst" against "test" is
                // 1 (one insertion).
                matrix[i, j] = Math.Min(
                    Math.Min(matrix[i - 1, j] + 1, matrix[i, j - 1] + 1),
                    matrix[i - 1, j - 1] + cost);
            }
        }

        return matrix[a.Length, b.Length];
    }
}
