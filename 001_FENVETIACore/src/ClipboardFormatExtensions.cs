using System.Windows.Media;

namespace FENVETIA.Core
{
    /// <summary>
    /// Display helpers for ClipboardFormat labels. A format with no case of its own falls through
    /// to gray and its enum name in upper case, so a new format still shows a label without any
    /// change here.
    /// </summary>
    public static class ClipboardFormatExtensions
    {
        /// <summary>
        /// Returns the WPF <see cref="Brush"/> used to display a given
        /// <see cref="ClipboardFormat"/> colour-coded label in the UI.
        /// </summary>
        public static Brush Colour(this ClipboardFormat f) => f switch
        {
            ClipboardFormat.Txt => Brushes.Green,
            ClipboardFormat.Rtf => Brushes.Blue,
            ClipboardFormat.Html => Brushes.Red,
            ClipboardFormat.Png => Brushes.Yellow,
            ClipboardFormat.Bmp => Brushes.Orange,
            ClipboardFormat.Jpeg => Brushes.Purple,
            ClipboardFormat.Wav => Brushes.Violet,
            ClipboardFormat.Pdf => Brushes.Cyan,
            ClipboardFormat.Svg => Brushes.DeepPink,
            ClipboardFormat.Gif => Brushes.Lime,
            ClipboardFormat.UrlGroup => Brushes.Black,
            ClipboardFormat.FileCollection => Brushes.Brown,
            ClipboardFormat.Midi => Brushes.Teal,
            _ => Brushes.Gray
        };

        /// <summary>
        /// Upper-case tag for display in the UI,
        /// e.g. <c>URL</c> for <see cref="ClipboardFormat.UrlGroup"/>.
        /// </summary>
        public static string Tag(this ClipboardFormat f) => f switch
        {
            ClipboardFormat.UrlGroup => "URL",
            ClipboardFormat.FileCollection => "FILECOLLECTION",
            _ => f.ToString().ToUpperInvariant()
        };
    }
}
