/*
 * Checks the free-text summary and pulls structured tags out of it. Parse trims and length-checks
 * the text. ExtractTags then scans it for key:value pairs, maps keys through aliases, checks them
 * against the allowed key list and rewrites pairs through synonyms. It groups the values per key,
 * with hashtags collected separately when enabled. Keys, aliases and synonyms come from
 * ConfigurationManager; limits and policies come from ValidationRules.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using FENVETIA.Core.Config;

namespace FENVETIA.Core.Validation
{
    public class SummaryParser
    {
        private readonly ValidationRules _rules;
        private readonly ConfigurationManager _config;

        public SummaryParser(ValidationRules rules, ConfigurationManager config)
        {
            _rules = rules;
            _config = config;
        }

        public void Parse(string input, ValidationResult result)
        {
            result.OriginalSummary = input ?? string.Empty;

            var summary = (input ?? string.Empty).Trim();

            // Empty input gets an empty tag dictionary and no message.
            if (string.IsNullOrWhiteSpace(summary))
            {
                result.NormalizedSummary = string.Empty;
                result.TagsJson = new Dictionary<string, List<string>>();
                return;
            }

            if (summary.Length > _rules.Summary.MaxLength)
            {
                result.AddWarning("Summary", 
                    $"Summary too long (maximum {_rules.Summary.MaxLength} characters).",
                    "Shorten the summary");
                // Truncation happens before tag extraction, so tags past the limit are lost. The
                // stored summary is the cut text.
                summary = summary.Substring(0, _rules.Summary.MaxLength);
            }

            result.TagsJson = ExtractTags(summary, result);

            // The text is kept as written; tags are copied out, not removed.
            result.NormalizedSummary = summary;
        }

        private Dictionary<string, List<string>> ExtractTags(string summary, ValidationResult result)
        {
            // Keys compare case-insensitively, so keys differing only in casing share one list.
            var tags = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            var tagKeys = _config.GetTagKeys();
            var synonyms = _config.GetTagSynonyms();

            var unknownKeys = new HashSet<string>();

            // A key is 2 to 20 letters, digits, underscores or hyphens, followed by a colon. The
            // value is either an unquoted run without spaces or quotes, or a double-quoted phrase.
            // Example: note:"two words" yields the value two words once the quotes are trimmed.
            var kvPattern = @"([a-z0-9_-]{2,20}):([^\s""]+\b|""[^""]+"")";
            var kvMatches = Regex.Matches(summary, kvPattern, RegexOptions.IgnoreCase);

            foreach (Match match in kvMatches)
            {
                var key = match.Groups[1].Value.ToLowerInvariant();
                var value = match.Groups[2].Value.Trim('"').Trim();

                var resolvedKey = key;

                // Aliases are looked up with the lowercased key. The allowed-key check below uses
                // the resolved key, but reports the key as typed.
                if (tagKeys.Aliases.ContainsKey(key))
                {
                    resolvedKey = tagKeys.Aliases[key];
                    result.AddInfo("Summary", $"Tag key '{key}' mapped to '{resolvedKey}' via alias.");
                }

                if (!tagKeys.Allowed.Contains(resolvedKey))
                {
                    unknownKeys.Add(key);

                    // "block" drops the tag with an error and "warn" keeps it with a warning. Any
                    // other policy keeps it silently, leaving only the summary warning at the end.
                    if (_rules.Summary.UnknownKeyPolicy == "block")
                    {
                        result.AddError("Summary", 
                            $"Unknown tag key '{key}'.", 
                            $"Use one of: {string.Join(", ", tagKeys.Allowed.Take(5))}...");
                        continue;
                    }
                    else if (_rules.Summary.UnknownKeyPolicy == "warn")
                    {
                        result.AddWarning("Summary", 
                            $"Unknown tag key '{key}'.", 
                            $"Consider adding to tagkeys.json or use existing key.");
                    }
                }

                // Synonyms are keyed by "key:value". A mapping applies only when it splits on ':'
                // into exactly two parts, and the new key is not checked against the allowed list
                // again.
                var synonymKey = resolvedKey + ":" + value;
                if (synonyms.ContainsKey(synonymKey))
                {
                    var mappedValue = synonyms[synonymKey];
                    var parts = mappedValue.Split(':');
                    if (parts.Length == 2)
                    {
                        resolvedKey = parts[0];
                        value = parts[1];
                        result.AddInfo("Summary", $"Tag '{synonymKey}' mapped to '{mappedValue}' via synonym.");
                    }
                }

                if (!tags.ContainsKey(resolvedKey))
                {
                    tags[resolvedKey] = new List<string>();
                }

                // Values are deduplicated case-insensitively, keeping the first spelling seen.
                if (!tags[resolvedKey].Contains(value, StringComparer.OrdinalIgnoreCase))
                {
                    tags[resolvedKey].Add(value);
                }
            }

            if (_rules.Summary.AllowHashtags)
            {
                var hashtagPattern = @"#([a-z0-9_-]+)\b";
                var hashtagMatches = Regex.Matches(summary, hashtagPattern, RegexOptions.IgnoreCase);
                
                var hashtags = new List<string>();
                foreach (Match match in hashtagMatches)
                {
                    var tag = match.Groups[1].Value.ToLowerInvariant();
                    if (!hashtags.Contains(tag, StringComparer.OrdinalIgnoreCase))
                    {
                        hashtags.Add(tag);
                    }
                }

                if (hashtags.Any())
                {
                    // Written under a reserved name, replacing anything a key:value pair put under
                    // the same key.
                    tags["_hashtags"] = hashtags;
                }
            }

            if (tags.Any())
            {
                // Counts every value across all keys, hashtags included.
                var count = tags.Sum(kvp => kvp.Value.Count);
                result.AddInfo("Summary", $"Extracted {count} tag(s) from summary.");
            }

            if (unknownKeys.Any())
            {
                // Lists each distinct unknown key once, on top of any per-occurrence "warn"
                // warnings; this warning carries no suggestion.
                result.AddWarning("Summary", 
                    $"Found {unknownKeys.Count} unknown key(s): {string.Join(", ", unknownKeys)}", 
                    null);
            }

            return tags;
        }
    }
}
