using FENVETIA.Core.Tagging;

namespace FENVETIA.Core.Services;

/// <summary>
/// Enhanced search result that includes tag information
/// </summary>
public sealed class TaggedSearchHit
{
    /// <summary>
    /// This must be assigned before Record, Tier or Ordinal are read, since they dereference it and
    /// would otherwise throw a NullReferenceException.
    /// </summary>
    public SearchHit BaseHit { get; set; } = null!;
    public List<TagInfo> Tags { get; set; } = new();
    /// <summary>
    /// Defaults to an empty array rather than null, so callers can enumerate it without a check.
    /// </summary>
    public string[] MatchedTagNames { get; set; } = Array.Empty<string>();
    public double TagRelevance { get; set; }
    public int TagMatchCount { get; set; }

    // Convenience accessors for backwards compatibility
    public SearchRow Record => BaseHit.Record;
    public StorageTier Tier => BaseHit.Tier;
    public int Ordinal => BaseHit.Ordinal;
}

/// <summary>
/// Tag information for search results
/// </summary>
public sealed class TagInfo
{
    public string TagName { get; set; } = "";
    public string VocabularyName { get; set; } = "";
    public TagType TagType { get; set; }
    public bool WasMatchedInQuery { get; set; }
}

/// <summary>
/// Tag-based search filtering options
/// </summary>
public sealed class TagSearchFilter
{
    public string? TagExpression { get; set; }
    public string[]? RequiredTags { get; set; }
    public string[]? OptionalTags { get; set; }
    public string[]? ExcludedTags { get; set; }
    public string[]? RequiredVocabularies { get; set; }
    public TagType[]? RequiredTagTypes { get; set; }
    public bool MatchExact { get; set; }
    public bool IncludeInactive { get; set; }
}

/// <summary>
/// Enhanced search parameters with tag support
/// </summary>
public sealed class EnhancedSearchParams
{
    public string? FormatTag { get; set; }
    public string? KeywordQuery { get; set; }
    public DateTime? FromDate { get; set; }
    public DateTime? ToDate { get; set; }
    public string? ImportanceLevel { get; set; }
    public bool IncludeTxtBodyFallback { get; set; }
    public TagSearchFilter? TagFilter { get; set; }
    public bool PrioritizeTagMatches { get; set; } = true;
    public double TagWeight { get; set; } = 0.7; // How much to boost tag matches
    public SearchSortMode SortMode { get; set; }
    public int MaxResults { get; set; } = 50;
}
