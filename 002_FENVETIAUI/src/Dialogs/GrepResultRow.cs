using System.Windows;
using System.Windows.Media;

namespace FENVETIA.UI.Dialogs
{
    /// <summary>One row of the Grep Sounds result table: the pattern, its first match, and a verdict colour/icon.</summary>
    public sealed class GrepResultRow
    {
        public string Pattern { get; set; } = "";
        /// <summary>
        /// Unmatched rows show "—" in the text columns, while FoundIcon stays empty.
        /// </summary>
        public string Found { get; set; } = "—";        // the matched sound file name, or "—"
        public string LastMatch { get; set; } = "—";    // the last match, or "—"
        public Brush RowBrush { get; set; } = System.Windows.Media.Brushes.White;
        public string FoundIcon { get; set; } = "";     // glyph for the match, or "" when not found
    }
}
