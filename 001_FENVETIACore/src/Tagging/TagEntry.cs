// src/FENVETIA.Core/Tagging/TagEntry.cs
using System;

namespace FENVETIA.Core.Tagging;

/// <summary>
/// Represents a tag within a vocabulary with hierarchical support.
/// </summary>
public sealed class TagEntry
{
    public int Id { get; init; }
    public string TagName { get; init; } = "";
    public string VocabularyName { get; init; } = "";
    public string? ParentTag { get; init; }  // For hierarchical tags
    public string? Description { get; init; }
    public TagType TagType { get; init; }
    public string? Synonyms { get; init; }  // JSON array
    public DateTime CreatedAt { get; init; }
    /// <summary>
    /// LastUsed and UsageCount are the only mutable members; the repository fills them from the
    /// columns of the same names.
    /// </summary>
    public DateTime? LastUsed { get; set; }
    public int UsageCount { get; set; } = 0;
    public bool IsActive { get; init; } = true;
}
