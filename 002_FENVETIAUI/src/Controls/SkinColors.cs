using System;
using System.Collections.Generic;
using System.Windows.Media;

namespace FENVETIA.UI.Controls;

/// <summary>
/// Heading colors by name with their hex values, and the fixed order in which
/// they are listed.
/// </summary>
public static class SkinColors
{
    /// <summary>Color name -> hex value.</summary>
    public static readonly Dictionary<string, string> Accent = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Red"] = "#E81829", ["Pink"] = "#FF8EBA", ["Magenta"] = "#B4069F", ["Violet"] = "#905ED9",
        ["Orange"] = "#FF9008", ["Yellow"] = "#D9CC00", ["Lime_Green"] = "#A5C406", ["Dark_Green"] = "#147C14",
        ["Sky_Blue"] = "#08BEF2", ["Brown"] = "#7A4C24", ["Tan"] = "#C19B6E", ["Dark_Grey"] = "#4A4A4A"
    };

    /// <summary>The 12 heading colors in their fixed order.</summary>
    public static readonly string[] Order =
    {
        "Red", "Pink", "Magenta", "Violet", "Orange", "Yellow",
        "Lime_Green", "Dark_Green", "Sky_Blue", "Brown", "Tan", "Dark_Grey"
    };

    /// <summary>
    /// Blank or unknown names return Order.Length, so they sort after all twelve. Matching trims
    /// and ignores case, so " red " gives 0.
    /// </summary>
    public static int OrderIndex(string skin)
    {
        if (string.IsNullOrWhiteSpace(skin)) return Order.Length;
        for (int i = 0; i < Order.Length; i++)
            if (string.Equals(Order[i], skin.Trim(), StringComparison.OrdinalIgnoreCase)) return i;
        return Order.Length;
    }

    /// <summary>Blend a color toward white (f=1 unchanged, f=0 white).</summary>
    public static string Tint(string hex, double f)
    {
        // Each channel moves toward 255 by 1 - f. With f = 0.5 and v = 0x18: 255 - 231 * 0.5 =
        // 139.5, which rounds to even as 140 (0x8C).
        byte T(byte v) => (byte)Math.Round(255 - (255 - v) * f);
        // Input alpha is parsed but never written out; the result is always #RRGGBB.
        var b = (Color)ColorConverter.ConvertFromString(hex);
        return $"#{T(b.R):X2}{T(b.G):X2}{T(b.B):X2}";
    }
}
