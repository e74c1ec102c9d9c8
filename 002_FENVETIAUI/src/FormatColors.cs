using System.Windows.Media;

namespace FENVETIA.UI
{
    /// <summary>
    /// The colour of each clipboard format (grid buttons, the latest-format button). GridButton's
    /// table; an unknown or empty format is light grey.
    /// </summary>
    public static class FormatColors
    {
        public static Brush Get(string format) => FENVETIA.UI.Controls.GridButton.ColourForFormat(format ?? "");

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
