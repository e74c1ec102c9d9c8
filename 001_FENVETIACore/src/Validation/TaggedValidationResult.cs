/*
 * Extends ValidationResult with per-tag outcomes: the parsed tags plus warning and suggestion
 * lists. HasTagErrors is true when any tag is invalid, and ValidTagCount counts the valid ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FENVETIA.Core.Services;
using FENVETIA.Core.Tagging;

namespace FENVETIA.Core.Validation
{
    public class TaggedValidationResult : ValidationResult
    {
        public List<ParsedTag> ValidatedTags { get; set; } = new();
        public List<string> TagWarnings { get; set; } = new();
        public List<string> TagSuggestions { get; set; } = new();
        
        public bool HasTagErrors => ValidatedTags.Any(t => !t.IsValid);
        public int ValidTagCount => ValidatedTags.Count(t => t.IsValid);
    }
}
