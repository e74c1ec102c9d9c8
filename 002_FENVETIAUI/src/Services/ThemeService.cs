using System;
using System.Windows;
using FENVETIA.Core.Utils;

namespace FENVETIA.UI.Services;

/// <summary>
/// Light / Dark theme. The shared control styles (Themes/Controls.xaml) are merged into the
/// application resources once; the colour dictionary (Themes/Light.xaml or Themes/Dark.xaml) is
/// swapped on every Apply. Styles and code take the colours as dynamic resources, so a switch
/// recolours open windows; StaticResource lookups keep the colours they loaded with.
/// </summary>
public static class ThemeService
{
    private static ResourceDictionary _colours;
    private static bool _controlsMerged;

    /// <summary>"Light" or "Dark": the theme last applied.</summary>
    public static string Current { get; private set; } = "Light";

    /// <summary>Raised after a theme is applied, with its name.</summary>
    public static event Action<string> ThemeChanged;

    /// <summary>
    /// Applies the saved theme at startup, before the main window loads, so its resource lookups
    /// (Window.Background, Kt.TextFg) find the theme's keys.
    /// </summary>
    public static void Initialize(string theme) => Apply(theme);

    /// <summary>
    /// Applies "Dark", or "Light" for any other value. Without a running Application nothing is
    /// loaded and Current stays as it was.
    /// </summary>
    public static void Apply(string theme)
    {
        var app = Application.Current;
        if (app == null) return;
        string name = string.Equals(theme, "Dark", StringComparison.OrdinalIgnoreCase) ? "Dark" : "Light";
        try
        {
            var merged = app.Resources.MergedDictionaries;
            if (!_controlsMerged)
            {
                merged.Add(Load("Controls"));
                _controlsMerged = true;
            }
            var colours = Load(name);
            if (_colours != null) merged.Remove(_colours);
            merged.Add(colours);
            _colours = colours;
            Current = name;
        }
        catch (Exception ex)
        {
            Logger.Log("[Theme] apply '" + name + "' failed: " + ex.Message);
            return;
        }
        ThemeChanged?.Invoke(Current);
    }

    private static ResourceDictionary Load(string file)
        => new ResourceDictionary { Source = new Uri("pack://application:,,,/Kolate;component/src/Themes/" + file + ".xaml", UriKind.Absolute) };
}
