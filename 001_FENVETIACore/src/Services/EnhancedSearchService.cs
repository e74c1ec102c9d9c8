using System;

namespace FENVETIA.Core.Services
{
    /// <summary>
    /// Enhanced search options with date range and multiple filters
    /// </summary>
    public sealed class EnhancedSearchOptions
    {
        public string Keyword { get; set; } = "";
        /// <summary>
        /// "*" selects every format, the same convention SearchService uses for formatTag.
        /// </summary>
        public string FormatTag { get; set; } = "*";
        public DateTime? FromDate { get; set; }
        public DateTime? ToDate { get; set; }
        public string? Importance { get; set; }
        public bool SearchSession { get; set; } = true;
        public bool SearchTitle { get; set; } = true;
        public bool SearchCategory { get; set; } = true;
        public bool SearchSummary { get; set; } = true;
        /// <summary>
        /// By default only the four metadata fields are searched; body content is off.
        /// </summary>
        public bool SearchContent { get; set; } = false;
        public bool UseWholeWord { get; set; } = false;
        public bool UseRegex { get; set; } = false;
        public bool RequireAllFields { get; set; } = false;
        public string? CurrentSessionFilter { get; set; } // Find in Current Session only
    }

    /// <summary>
    /// Enhanced search result with field match info
    /// </summary>
    public sealed class EnhancedSearchHit
    {
        /// <summary>
        /// null! only silences the nullable warning; whoever creates the hit must set it.
        /// </summary>
        public SearchHit Hit { get; set; } = null!;
        public string MatchedField { get; set; } = "";
        public string MatchContext { get; set; } = ""; // Context snippet showing where match was found
        /// <summary>
        /// Starts at 1 because a hit implies at least one match.
        /// </summary>
        public int MatchCount { get; set; } = 1; // Number of times keyword matched
    }
}
