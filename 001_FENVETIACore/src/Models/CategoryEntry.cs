/*
 * A plain data holder with no logic. Its strings start empty rather than null, and its two
 * timestamps are nullable, so a row without dates can be stored.
 */
using System;
using System.Collections.Generic;

namespace FENVETIA.Core.Models
{
    /// <summary>
    /// One Categories row as <see cref="Services.CategoryRepository"/> reads it.
    /// </summary>
    public sealed class CategoryEntry
    {
        public long Id { get; set; }
        public string CategoryKey { get; set; } = "";
        public string Label { get; set; } = "";
        public string LabelNorm { get; set; } = "";
        public string Source { get; set; } = "";
        /// <summary>
        /// Starts as an empty list and is never null unless a caller sets it to null.
        /// </summary>
        public List<string> Synonyms { get; set; } = new();
        public bool IsActive { get; set; }
        public int SortOrder { get; set; }
        public DateTime? CreatedAtUtc { get; set; }
        public DateTime? LastModifiedUtc { get; set; }
        public string OriginInstanceId { get; set; } = "";
        public string VocabVersion { get; set; } = "";
    }
}
