// src/FENVETIA.Core/Tagging/ParsedTag.cs

namespace FENVETIA.Core.Tagging;

/// <summary>
/// Result of parsing a tag string, containing the tag name, vocabulary, and validation info.
/// </summary>
public sealed class ParsedTag
{
    public string TagName { get; init; } = "";  // The actual tag value (e.g., "electrocardiography")
    public string VocabularyName { get; init; } = "";  // The vocabulary (e.g., "EMedicine_v3")
    public TagType TagType { get; init; }
    public string? Value { get; init; }  // Raw tag string as entered by user
    /// <summary>
    /// IsValid defaults to true, so a result that never sets it reads as valid; MatchedEntry stays
    /// null without an exact match.
    /// </summary>
    public bool IsValid { get; init; } = true;
    public string? ValidationError { get; init; }
    public TagEntry? MatchedEntry { get; init; }  // If exact match found in vocabulary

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
        ValidationError = ValidationError,
        MatchedEntry = MatchedEntry
    };

    public ParsedTag WithTagType(TagType tagType) => new ParsedTag
    {
        TagName = TagName,
        VocabularyName = VocabularyName,
        TagType = tagType,
        Value = Value,
        IsValid = IsValid,
        ValidationError = ValidationError,
        MatchedEntry = MatchedEntry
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
