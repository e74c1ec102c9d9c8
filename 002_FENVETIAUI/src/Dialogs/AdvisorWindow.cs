/*
 * Builds a two-tab window over one advisor profile. The first tab shows the profile's evaluation
 * of the current parameter snapshot as coloured rows; the second lets each rule be reordered and
 * its min, max and suggested values retyped. Every edit goes through the profile's own methods
 * (Reorder, Retune, ResetToDefaults), then rebuilds the affected rows, evaluates again and calls
 * the optional profile-changed callback. RefreshAdvisor is also driven by a timer made in the
 * constructor and stopped on Closed, and the owner may call it directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;

namespace FENVETIA.UI.Dialogs;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using FENVETIA.Core.Services;
using FENVETIA.Core.Models;
using FENVETIA.UI.Controls;
using FENVETIA.UI.Services;

/// <summary>
/// The Adjustment Advisor for ONE studio tile: green/yellow/red rows for the comparison ladder
/// (read-only diagnosis against the profile's safe limits), plus an editable
/// "Edit order &amp; limits" tab.
/// </summary>
public sealed class AdvisorWindow : Window
{
    private readonly AudioAdvisorProfile _profile;
    /// <summary>
    /// Supplies the tile's current parameter states by name; it is called on every advisor refresh,
    /// so values are read fresh each time.
    /// </summary>
    private readonly Func<IReadOnlyDictionary<string, ParamState>> _snapshot;
    /// <summary>
    /// Optional; called after every rule edit, reorder or reset, and never after a plain refresh.
    /// </summary>
    private readonly Action? _profileChanged;
    private readonly DispatcherTimerLite _timer;

    // Drawing colours from the central StudioTheme: Good = safe, Caution = attention,
    // Bad = out of safe range, TextDim = muted text, WindowBg = window, PanelBg = rows.
    private static System.Windows.Media.Brush GreenB  => StudioTheme.Good;
    private static System.Windows.Media.Brush YellowB => StudioTheme.Caution;
    private static System.Windows.Media.Brush RedB    => StudioTheme.Bad;
    private static System.Windows.Media.Brush DimB    => StudioTheme.TextDim;
    private static System.Windows.Media.Brush PanelB  => StudioTheme.WindowBg;
    private static System.Windows.Media.Brush RowB    => StudioTheme.PanelBg;

    public AdvisorWindow(AudioAdvisorProfile profile,
                         Func<IReadOnlyDictionary<string, ParamState>> snapshot,
                         string tileTitle,
                         Action? profileChanged = null)
    {
        _profile = profile;
        _snapshot = snapshot;
        _profileChanged = profileChanged;
        Title = "Adjustment order & safety — " + tileTitle;
        Width = 460; Height = 560; MinWidth = 380; MinHeight = 320;
        // Theme-driven chrome: base background + foreground from the palette.
        Background = PanelB;
        Foreground = StudioTheme.Text;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var tabs = new TabControl { Background = PanelB, BorderThickness = new Thickness(0) };
        // _advisorRows and _editRows are field initializers, so they already exist here even
        // though they are declared below the constructor.
        var advScroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _advisorRows, Margin = new Thickness(8) };
        tabs.Items.Add(new TabItem { Header = "Advisor", Content = advScroll });

        // Edit tab: scroll for the rows + a Reset-to-defaults bar at the bottom.
        var editScroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _editRows, Margin = new Thickness(8) };
        var resetBar = new DockPanel();
        var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(8, 6, 8, 6) };
        // Resetting replaces the rules, so the edit rows are rebuilt from scratch, and the
        // diagnosis then runs again against the new limits.
        var reset = MakeBtn("Reset to defaults", () => { _profile.ResetToDefaults(); BuildEditRows(); RefreshAdvisor(); _profileChanged?.Invoke(); });
        bar.Children.Add(reset);
        // Docked and added before the scroll viewer, so the viewer, added last, fills the rest of
        // the tab.
        DockPanel.SetDock(bar, Dock.Bottom);
        resetBar.Children.Add(bar);
        resetBar.Children.Add(editScroll);
        tabs.Items.Add(new TabItem { Header = "Edit order & limits", Content = resetBar });

        Content = tabs;
        // Edit rows are built before the first diagnosis; both read the profile as it is at
        // construction.
        BuildEditRows();
        RefreshAdvisor();
        WindowLayoutPersistence.Attach(this, "studio_advisor");

        // Live diagnosis while open: refresh every 400 ms, stopped when the window closes.
        _timer = new DispatcherTimerLite(TimeSpan.FromMilliseconds(400), RefreshAdvisor);
        Closed += (_, _) => _timer.Stop();
    }

    private readonly StackPanel _advisorRows = new();
    private readonly StackPanel _editRows = new();

    public void RefreshAdvisor()
    {
        IReadOnlyList<AdvisorLine> lines;
        // If the snapshot or the evaluation throws, the method returns before clearing, so the
        // previous rows stay on screen until a later refresh succeeds.
        try { lines = _profile.Evaluate(_snapshot()); } catch { return; }
        _advisorRows.Children.Clear();
        foreach (var line in lines)
        {
            var row = new Border
            {
                Background = RowB,
                Margin = new Thickness(0, 0, 0, 3),
                Padding = new Thickness(8, 4, 8, 4),
                CornerRadius = new CornerRadius(3),
            };
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // Green and Yellow get their own brushes; every other colour value falls through to
            // red.
            var fg = line.Colour == AdvisorColour.Green ? GreenB
                : line.Colour == AdvisorColour.Yellow ? YellowB : RedB;
            var name = new TextBlock { Text = line.Name, Foreground = fg, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(name, 0);
            grid.Children.Add(name);
            // Example: last safe 3, suggested 2.5, unit dB and reason R give "(last safe 3 dB)  →
            // suggested 2.5 dB   R". Without a suggestion that part is empty, and the text ends in
            // an ellipsis when the column is too narrow.
            var sub = new TextBlock
            {
                Text = (line.LastSafeValue.HasValue ? "(last safe " + Fmt(line.LastSafeValue.Value) + Sp(line.Unit) + ")" : "(no safe value yet)")
                     + "  " + (line.Suggested.HasValue ? "→ suggested " + Fmt(line.Suggested.Value) + Sp(line.Unit) : "")
                     + "   " + line.Reason,
                Foreground = DimB, FontSize = 11, VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            Grid.SetColumn(sub, 1);
            grid.Children.Add(sub);
            row.Child = grid;
            _advisorRows.Children.Add(row);
        }
    }

    private void BuildEditRows()
    {
        _editRows.Children.Clear();
        for (int i = 0; i < _profile.Rules.Count; i++)
        {
            var r = _profile.Rules[i];
            // Copied for each pass so every row's handlers keep their own index.
            int idx = i;
            var row = new Border
            {
                Background = RowB,
                Margin = new Thickness(0, 0, 0, 3),
                Padding = new Thickness(6, 3, 6, 3),
                CornerRadius = new CornerRadius(3),
            };
            var line = new StackPanel { Orientation = Orientation.Horizontal };
            // Reorder gets the rule's name and the target index one above or below. The rows are
            // then rebuilt so the numbering and the enabled arrows match the new order.
            var up = MakeBtn("▲", () => { _profile.Reorder(r.Name, idx - 1); BuildEditRows(); RefreshAdvisor(); _profileChanged?.Invoke(); });
            var dn = MakeBtn("▼", () => { _profile.Reorder(r.Name, idx + 1); BuildEditRows(); RefreshAdvisor(); _profileChanged?.Invoke(); });
            // Disable the buttons that can't help (top row's ▲, bottom row's ▼) so the grid
            // gives up only enabled, useful controls — no silently-dead buttons.
            up.Width = 26; dn.Width = 26;
            up.IsEnabled = idx > 0;
            dn.IsEnabled = idx < _profile.Rules.Count - 1;
            line.Children.Add(up);
            line.Children.Add(dn);
            line.Children.Add(new TextBlock { Text = $"{idx + 1}. {r.Name}", Width = 110, Foreground = StudioTheme.Text, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 6, 0) });
            var lo = MakeNum(r.SafeMin, 62, "min");
            var hi = MakeNum(r.SafeMax, 62, "max");
            var sg = MakeNum(r.Suggested, 62, "suggest");
            // Shared by all three boxes: leaving any one of them retunes the rule with all three
            // current values, and an empty or unparsable box is passed as null.
            void Apply(object? _, RoutedEventArgs __)
            {
                _profile.Retune(r.Name, ParseNum(lo), ParseNum(hi), ParseNum(sg));
                RefreshAdvisor();
                _profileChanged?.Invoke();
            }
            lo.LostFocus += Apply;
            hi.LostFocus += Apply;
            sg.LostFocus += Apply;
            line.Children.Add(Label("min")); line.Children.Add(lo);
            line.Children.Add(Label("max")); line.Children.Add(hi);
            line.Children.Add(Label("sug")); line.Children.Add(sg);
            if (!string.IsNullOrEmpty(r.Unit)) line.Children.Add(Label(r.Unit));
            row.Child = line;
            _editRows.Children.Add(row);
        }
    }

    private static TextBlock Label(string t) => new() { Text = t, Foreground = DimB, FontSize = 10, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 2, 0) };
    private static TextBox MakeNum(double? v, double w, string tag)
    {
        var tb = new TextBox
        {
            Text = v.HasValue ? v.Value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) : "",
            Width = w, Height = 22,
            Tag = tag,
            Background = StudioTheme.InputBg, Foreground = StudioTheme.Text, BorderBrush = StudioTheme.InputBorder,
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        return tb;
    }
    /// <summary>
    /// Parses with the invariant culture and Float style, so "1.5" and "1e3" are accepted, while
    /// "1,5" and empty text fail and give null.
    /// </summary>
    private static double? ParseNum(TextBox tb) => double.TryParse(tb.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : null;
    private static Button MakeBtn(string text, Action onClick)
    {
        var b = new Button { Content = text, Height = 24, Padding = new Thickness(8, 1, 8, 1), Margin = new Thickness(0, 0, 4, 0) };
        StudioTheme.StyleButton(b);
        b.Click += (_, _) => onClick();
        return b;
    }
    /// <summary>
    /// Uses the same 0.### invariant format as the edit boxes, so values in both tabs read alike.
    /// </summary>
    private static string Fmt(double v) => v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// Adds a leading space only when there is a unit: "dB" becomes " dB", and an empty unit adds
    /// nothing.
    /// </summary>
    private static string Sp(string unit) => string.IsNullOrEmpty(unit) ? "" : " " + unit;
    private static System.Windows.Media.Brush Frozen(string hex) { var b = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFrom(hex)!; b.Freeze(); return b; }
}
