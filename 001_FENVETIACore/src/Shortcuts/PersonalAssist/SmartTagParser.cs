using System;
using FENVETIA.Core.Tagging;

namespace FENVETIA.Core.Shortcuts.PersonalAssist
{
    public class ParsedTag
    {
        public string TagName { get; set; } = "";
        public string VocabularyName { get; set; } = "";
        public TagType TagType { get; set; }
        public string Value { get; set; } = "";
        public bool IsValid { get; set; } = true;
        public string ValidationError { get; set; } = "";

        /// <summary>
        /// Returns a copy and leaves this instance unchanged.
        /// </summary>
        public ParsedTag WithValue(string value) => new ParsedTag
        {
            TagName = TagName,
            VocabularyName = VocabularyName,
            TagType = TagType,
            Value = value,
            IsValid = IsValid,
            ValidationError = ValidationError
        };

        public ParsedTag WithTagType(TagType tagType) => new ParsedTag
        {
            TagName = TagName,
            VocabularyName = VocabularyName,
            TagType = tagType,
            Value = Value,
            IsValid = IsValid,
            ValidationError = ValidationError
        };

        public override string ToString()
        {
            string prefix = TagType switch
            {
                TagType.Priority => "@",
                TagType.Category => "#",
                _ => ""
            };
            // The "general" vocabulary prints no prefix. A Category tag "urgent" in vocabulary
            // "work" with value "high" prints "#work:urgent=high"; in "general" with no value,
            // "#urgent".
            var vocabPrefix = VocabularyName == "general" ? "" : $"{VocabularyName}:";
            var valueSuffix = string.IsNullOrEmpty(Value) ? "" : $"={Value}";
            return $"{prefix}{vocabPrefix}{TagName}{valueSuffix}";
        }
    }

    public class ValidationResult
    {
        public bool IsValid { get; set; }
        public string[] Errors { get; set; } = Array.Empty<string>();
        public int TagCount { get; set; }
        public int ErrorCount { get; set; }
    }
}
