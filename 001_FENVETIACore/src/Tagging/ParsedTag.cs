// src/FENVETIA.Core/Tagging/TagParser.cs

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
}
