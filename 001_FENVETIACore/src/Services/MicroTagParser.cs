/*
 * Turns a typed tag expression such as "#category:work @priority:high=3 draft" into ParsedTag
 * objects, and offers completions for a partly typed tag. Parse normalises separators, splits on
 * whitespace and runs each token through one shared regex. Each token becomes a general tag, a
 * vocabulary:tag tag whose vocabulary sets its TagType, or an error tag that records the reason
 * instead of throwing. A leading @ or # then overrides the type. ValidateExpression runs Parse in
 * strict mode and counts the error tags, while the suggestion methods draw only on fixed word
 * lists in the code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using FENVETIA.Core.Tagging;
using FENVETIA.Core.Shortcuts.PersonalAssist;

namespace FENVETIA.Core.Services;

/// <summary>
/// Micro tag parser for Walk Flow search and tag expressions.
/// Parses quick tag expressions like "#category:work @priority:high" for instant search/filtering.
/// </summary>
public sealed class MicroTagParser
{
    /// <summary>
    /// The first alternative needs a colon: an optional @ or # prefix, a vocabulary of word
    /// characters only, a tag that may also contain hyphens, and an optional =value. The second
    /// alternative is a bare word. Match scans forward, so "#work" matches "work" as a simple tag
    /// with no prefix captured. "my-vocab:x" matches only "my-vocab", because a vocabulary cannot
    /// contain a hyphen.
    /// </summary>
    private static readonly Regex TagExpressionRegex = new(
        @"(?<prefix>[@#])?(?<vocab>\w+):(?<tag>[\w\-_]+)(?<value>=[\w\-_]+)?|(?<simple>[\w\-_]+)",
        RegexOptions.Compiled | RegexOptions.IgnoreCase
    );

    /// <summary>
    /// Parse micro tag expressions from input string.
    /// Supports formats:
    /// - "tag1 tag2" (simple tags)
    /// - "#category:work @priority:high" (prefixed expressions)
    /// - "vocab:tag" (vocabulary-based)
    /// - "vocab:tag=value" (with values)
    /// </summary>
    public List<ParsedTag> Parse(string input, bool strict = false, bool autoCreate = false)
    {
        var results = new List<ParsedTag>();
        
        if (string.IsNullOrWhiteSpace(input))
            return results;

        try
        {
            // Preprocess input - remove extra spaces, normalize
            var processed = PreprocessInput(input);
            
            // Split by common delimiters and parse each part
            var expressions = SplitIntoExpressions(processed);
            
            // Blank input has already returned an empty list. Each remaining token yields exactly
            // one tag, valid or error, so the results line up with the tokens.
            foreach (var expr in expressions.Where(e => !string.IsNullOrWhiteSpace(e)))
            {
                var trimmed = expr.Trim();
                var parsedTag = ParseSingleExpression(trimmed);
                // In strict mode the regex must cover the whole token apart from leading @ or #
                // characters. "work!" matches only "work" and "my-vocab:x" only "my-vocab", so
                // both become error tags; non-strict mode keeps them as valid partial tags.
                if (strict && parsedTag != null && parsedTag.IsValid && TagExpressionRegex.Match(trimmed).Value.TrimStart('#', '@') != trimmed.TrimStart('#', '@'))
                {
                    parsedTag = CreateErrorTag(trimmed, "Invalid tag format");
                }
                if (parsedTag != null)
                {
                    results.Add(parsedTag);
                }
            }

            Core.Utils.Logger.Log($"[MicroTagParser] Parsed {results.Count} tags from: {input}");
        }
        catch (Exception ex)
        {
            // An exception outside the per-token handling appends one error tag with an empty
            // TagName after the tags already collected.
            Core.Utils.Logger.Log($"[MicroTagParser] Parse error: {ex.Message}");
            // Return partial results if possible
            results.Add(CreateErrorTag("", $"Parse error: {ex.Message}"));
        }

        return results;
    }

    /// <summary>
    /// Validate if a micro tag expression is syntactically correct
    /// </summary>
    public ValidationResult ValidateExpression(string input)
    {
        var result = new ValidationResult();
        
        try
        {
            // Strict parsing is what flags partially matched tokens. Blank input parses to no
            // tags, giving TagCount 0 and IsValid true.
            var parsed = Parse(input, strict: true);
            result.TagCount = parsed.Count;
            result.ErrorCount = parsed.Count(p => !p.IsValid);
            result.IsValid = result.ErrorCount == 0;
            result.Errors = parsed.Where(p => !p.IsValid).Select(p => p.ValidationError ?? "Unknown error").ToArray();
        }
        catch (Exception ex)
        {
            result.IsValid = false;
            result.ErrorCount = 1;
            result.Errors = new[] { ex.Message };
        }

        return result;
    }

    // Private helper methods
    
    private string PreprocessInput(string input)
    {
        // Normalize spaces, handle tabs, etc.
        return Regex.Replace(input.Trim(), @"\s+", " ")
                   .Replace(",", " ")
                   .Replace(";", " ");
    }

    /// <summary>
    /// Commas and semicolons are already spaces, so "a, b" splits into "a", "" and "b", and
    /// RemoveEmptyEntries drops the empty piece. Colons and '=' never split, which keeps
    /// "vocab:tag=value" whole.
    /// </summary>
    private string[] SplitIntoExpressions(string input)
    {
        // Split by spaces, preserving expressions with colons
        return input.Split(new[] { ' ', '\t', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
    }

    private ParsedTag? ParseSingleExpression(string expression)
    {
        if (string.IsNullOrWhiteSpace(expression))
            return null;

        try
        {
            var match = TagExpressionRegex.Match(expression);
            if (!match.Success)
                return CreateErrorTag(expression, "Invalid tag format");

            var prefix = match.Groups["prefix"].Value;
            var vocabName = match.Groups["vocab"].Value;
            var tagName = match.Groups["tag"].Value;
            var value = match.Groups["value"].Value;
            var simpleTag = match.Groups["simple"].Value;

            // A successful match uses only one alternative, so either simpleTag or vocabName and
            // tagName are filled. Bare words go to the "general" vocabulary.
            ParsedTag? result = null;

            // Handle simple tags (no prefix)
            if (!string.IsNullOrEmpty(simpleTag))
            {
                result = new ParsedTag
                {
                    TagName = simpleTag,
                    VocabularyName = "general",
                    TagType = TagType.General,
                    IsValid = true
                };
            }
            // Handle vocabulary:tag expressions
            else if (!string.IsNullOrEmpty(vocabName) && !string.IsNullOrEmpty(tagName))
            {
                result = new ParsedTag
                {
                    TagName = tagName,
                    VocabularyName = vocabName,
                    TagType = DetermineTagType(vocabName),
                    IsValid = true
                };

                // Handle values
                if (!string.IsNullOrEmpty(value))
                {
                    // For "priority:high=3" the group captures "=3" and the tag stores "3".
                    result = result.WithValue(value.Substring(1)); // Remove '=' prefix
                }
            }

            // Apply prefix modifiers
            if (result != null && !string.IsNullOrEmpty(prefix))
            {
                // The prefix overrides the vocabulary's type: "@category:work" gets Category from
                // DetermineTagType and then Priority here.
                result = ApplyPrefixModifier(result, prefix);
            }

            return result ?? CreateErrorTag(expression, "Unable to parse tag");
        }
        catch (Exception ex)
        {
            return CreateErrorTag(expression, $"Parse error: {ex.Message}");
        }
    }

    /// <summary>
    /// The comparison ignores case. Any other vocabulary, such as "team", gets General while its
    /// VocabularyName stays "team".
    /// </summary>
    private TagType DetermineTagType(string vocabularyName)
    {
        return vocabularyName.ToLowerInvariant() switch
        {
            "category" => TagType.Category,
            "priority" => TagType.Priority,
            "status" => TagType.Status,
            "project" => TagType.Project,
            "format" => TagType.Format,
            "source" => TagType.Source,
            _ => TagType.General
        };
    }

    private ParsedTag ApplyPrefixModifier(ParsedTag tag, string prefix)
    {
        return prefix switch
        {
            "@" => tag.WithTagType(TagType.Priority), // @priority indicates priority tag
            "#" => tag.WithTagType(TagType.Category), // #category indicates category tag
            _ => tag
        };
    }

    private ParsedTag CreateErrorTag(string input, string error)
    {
        return new ParsedTag
        {
            TagName = input,
            VocabularyName = "error",
            TagType = TagType.General,
            IsValid = false,
            ValidationError = error
        };
    }

    // Auto-completion and suggestion methods

    public List<string> GetSuggestions(string partialInput, int maxSuggestions = 10)
    {
        var suggestions = new List<string>();
        
        // Blank input returns the eight defaults as they are, without applying maxSuggestions.
        if (string.IsNullOrWhiteSpace(partialInput))
        {
            // Return common vocabularies and tags
            return GetDefaultSuggestions();
        }

        try
        {
            // Handle vocabulary prefix suggestions
            if (partialInput.Contains(":"))
            {
                // Only the parts around the first colon count. "Priority:hi" gives vocabulary
                // "priority" and partial "hi", hence "priority:high"; in "a:b:c" the ":c" is
                // ignored.
                var parts = partialInput.Split(':');
                var vocab = parts[0].ToLowerInvariant();
                var partial = parts.Length > 1 ? parts[1] : "";
                
                suggestions.AddRange(GetVocabularyTagSuggestions(vocab, partial, maxSuggestions));
            }
            else
            {
                // Suggest vocabularies and general tags
                var commonVocabs = new[] { "category", "priority", "status", "project", "general" };
                // Matching vocabularies come first with a colon appended, then matching plain tags
                // in array order. "p" gives "priority:" and "project:", and "re" gives "review"
                // and "reference".
                suggestions.AddRange(commonVocabs
                    .Where(v => v.StartsWith(partialInput, StringComparison.OrdinalIgnoreCase))
                    .Select(v => $"{v}:"));
                
                // Add common tag patterns
                var commonTags = new[] { "important", "urgent", "draft", "review", "complete", "todo", "reference" };
                suggestions.AddRange(commonTags.Where(t => t.StartsWith(partialInput, StringComparison.OrdinalIgnoreCase)));
            }
        }
        catch (Exception ex)
        {
            Core.Utils.Logger.Log($"[MicroTagParser] GetSuggestions error: {ex.Message}");
        }

        // The cap applies to both lists combined. After an exception, the suggestions already
        // gathered are returned.
        return suggestions.Take(maxSuggestions).ToList();
    }

    private List<string> GetDefaultSuggestions()
    {
        return new List<string>
        {
            "category:", "priority:", "status:", "project:",
            "important", "urgent", "draft", "review"
        };
    }

    /// <summary>
    /// Completions use the vocabulary as given, which GetSuggestions has lower-cased. An unknown
    /// one such as "foo" offers "foo:general", "foo:misc" and "foo:other", and an empty partial
    /// keeps all entries.
    /// </summary>
    private List<string> GetVocabularyTagSuggestions(string vocabulary, string partial, int maxSuggestions)
    {
        // Return common suggestions based on vocabulary
        var suggestions = vocabulary.ToLowerInvariant() switch
        {
            "category" => new[] { "documentation", "meetings", "reference", "testing", "research", "admin" },
            "priority" => new[] { "low", "normal", "high", "urgent", "critical" },
            "status" => new[] { "draft", "review", "approved", "archived", "deprecated" },
            "project" => new[] { "planning", "development", "testing", "deployment", "maintenance" },
            _ => new[] { "general", "misc", "other" }
        };

        return suggestions
            .Where(s => string.IsNullOrEmpty(partial) || s.StartsWith(partial, StringComparison.OrdinalIgnoreCase))
            .Select(s => $"{vocabulary}:{s}")
            .Take(maxSuggestions)
            .ToList();
    }
}
