using System.Windows.Media;

namespace FENVETIA.UI
{
    /// <summary>
    /// The colour of each clipboard format (grid buttons, the latest-format button). The same
    /// table as GridButton.ColourForFormat; an unknown or empty format is light grey.
    /// </summary>
    public static class FormatColors
    {
        public static Brush Get(string format) => (format ?? "").ToUpperInvariant() switch
        {
            "TXT" => Brushes.Green,
            "RTF" => Brushes.Blue,
            "HTML" => Brushes.Red,
            "PNG" => Brushes.Yellow,
            "BMP" => Brushes.Orange,
            "JPEG" => Brushes.Purple,
            "WAV" => Brushes.Violet,
            "MIDI" => Brushes.Teal,
            "PDF" => Brushes.Cyan,
            "SVG" => Brushes.DeepPink,
            "GIF" => Brushes.Lime,
            "URL" => Brushes.Black,
            "FILECOLLECTION" => Brushes.Brown,
            _ => Brushes.LightGray,
        };

        /// <summary>
        /// True when white text reads better than black on the brush: relative luminance
        /// (Rec. 709 weights) under one half. Brushes other than solid colours count as light.
        /// </summary>
        public static bool IsDark(Brush brush)
        {
            if (brush is not SolidColorBrush s) return false;
            Color c = s.Color;
            double lum = (0.2126 * c.R + 0.7152 * c.G + 0.0722 * c.B) / 255.0;
            return lum < 0.5;
        }
    }
}
