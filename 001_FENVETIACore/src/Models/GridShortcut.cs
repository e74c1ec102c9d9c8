using System;

namespace FENVETIA.Core.Models
{
    /// <summary>
    /// One GridShortcuts row: the clip a page/slot holds for one format, with the clip's title and
    /// summary.
    /// </summary>
    public sealed class GridShortcut
    {
        public int Page { get; set; }
        public int Slot { get; set; }
        public string FormatTag { get; set; } = "";
        public long ClipId { get; set; }
        public DateTime SavedAt { get; set; }
        public string Title { get; set; } = "";
        public string Summary { get; set; } = "";
    }
}
