// src/FENVETIA.Core/Tagging/TagVocabulary.cs
using System;

namespace FENVETIA.Core.Tagging;

/// <summary>
/// Represents a tag vocabulary that defines validation rules and structure.
/// </summary>
public sealed class TagVocabulary
{
    public string VocabularyName { get; init; } = "";  // Unique identifier
    public string? Description { get; init; }
    public bool AllowHierarchy { get; init; } = true;  // Allow parent/child tags
    public int MaxDepth { get; init; } = 3;  // Maximum tag hierarchy depth
    public bool IsStrict { get; init; } = false;  // Only predefined tags allowed
    public DateTime CreatedAt { get; init; }
    /// <summary>
    /// TagCount is not a stored column; GetAllVocabularies fills it with the count of active
    /// entries, so it is zero otherwise.
    /// </summary>
    public int TagCount { get; set; } = 0;  // Number of tags in this vocabulary
    public string? ValidationRules { get; init; }  // JSON validation rules
}
