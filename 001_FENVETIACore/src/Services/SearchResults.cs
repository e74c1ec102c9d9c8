using System;

namespace FENVETIA.Core.Services;

/// <summary>
/// Record representing a capsule row in search results
/// </summary>
public sealed class SearchRow
{
    /// <summary>
    /// The properties are init-only, so a row is fixed once built.
    /// </summary>
    public int Id { get; init; }
    public DateTime CreatedAt { get; init; }
    public string Session { get; init; } = "";
    public string Category { get; init; } = "";
    public string Title { get; init; } = "";
    public string Summary { get; init; } = "";
    public string Importance { get; init; } = "";
    public string Format { get; init; } = "";
    public string Ext { get; init; } = "";
    public string Path { get; init; } = "";
    public string FullPath { get; init; } = "";
    /// <summary>
    /// Defaults to an empty array rather than null.
    /// </summary>
    public byte[] Hash { get; init; } = Array.Empty<byte>();
}

/// <summary>
/// Search hit result with tier information
/// </summary>
public sealed class SearchHit
{
    /// <summary>
    /// Has no default, so a hit created without it holds null.
    /// </summary>
    public SearchRow Record { get; init; }
    public StorageTier Tier { get; init; }
    public int Ordinal { get; init; }
}
