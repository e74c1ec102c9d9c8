using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace FENVETIA.UI.Controls;

/// <summary>
/// Studio theme: VS2022-style dark surfaces with blue accents. Gray buttons
/// stay gray; only selection, links, focus and headings use the accent.
/// Each brush comes from the application resources, with a frozen fallback.
/// </summary>
public static class StudioTheme
{
    /// <summary>
    /// The resource is looked up on every call, so a theme swapped at runtime takes effect the next
    /// time a property is read. Without an Application, the fallback is used.
    /// </summary>
    public static Brush Get(string key, string fallbackHex)
    {
        if (Application.Current?.TryFindResource(key) is Brush found) return found;
        // An invalid fallback hex throws here.
        var fallback = (Brush)new BrushConverter().ConvertFromString(fallbackHex);
        // Each fallback is a new brush, frozen so it cannot be changed and can be shared across
        // threads.
        fallback.Freeze();
        return fallback;
    }

    // Kt tokens so a theme recolors the studio chrome; fallbacks pin the default look.
    public static Brush WindowBg => Get("Kt.Surface", "#262C33");
    public static Brush PanelBg => Get("Kt.SurfaceAlt", "#22272E");
    public static Brush RowBg => Get("Kt.PanelBg", "#20252B");
    public static Brush Text => Get("Kt.TextFg", "#E6EDF3");
    public static Brush TextDim => Get("Kt.TextDim", "#9AA5B1");
    public static Brush Heading => Get("Kt.TextHeading", "#8CC4F5");

    public static Brush InputBg => Get("Kt.Input.Bg", "#2B3139");
    public static Brush InputBorder => Get("Kt.Input.Border", "#4D5765");

    public static Brush BtnFace => Get("Kt.Btn.Face", "#2B3139");   // gray stays gray
    public static Brush BtnFg => Get("Kt.Btn.Fg", "#E6EDF3");
    public static Brush BtnBorder => Get("Kt.Btn.Border", "#5F6B7A");

    public static Brush Accent => Get("Kt.Accent", "#4AA3FF");
    public static Brush OnAccent => Get("Kt.Studio.OnAccent", "#04121F");  // ink on accent backing

    // Semantic state brushes.
    public static Brush Good => Get("Kt.State.OnFg", "#7EE08C");       // on / success
    public static Brush Caution => Get("Kt.Studio.Amber", "#E8B849");  // measuring/queued
    public static Brush Bad => Get("Kt.Danger.Fg", "#FF9E97");        // alert/error text
    public static Brush Looping => Get("Kt.Studio.Orange", "#E0894A");
    public static Brush Jump => Get("Kt.Studio.Cyan", "#56B6C2");

    public static Brush Selection => Get("Kt.Selection", "#264F78");
    public static Brush Hover => Get("Kt.Hover", "#2F3742");

    /// <summary>
    /// Btn3D takes over when present. Otherwise the gray brushes are set locally, and those
    /// override style setters.
    /// </summary>
    public static void StyleButton(Button b)
    {
        if (Application.Current?.TryFindResource("Btn3D") is Style btn) b.Style = btn;
        else { b.Background = BtnFace; b.Foreground = BtnFg; b.BorderBrush = BtnBorder; }
    }
}
