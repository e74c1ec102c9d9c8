// "Last text colour" / "Last highlight" split buttons for the Edit tab.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using FENVETIA.UI.Services;

namespace FENVETIA.UI.Preview;

/// <summary>Builds the two "repeat last colour" buttons (a glyph above a colour swatch): a click applies the profile's
/// last used text or highlight colour, falling back to a default. The swatch and tooltip refresh when the profile changes.</summary>
internal static class LastColourButton
{

    /// <summary>
    /// Used when the profile has no last text colour. DefaultHighlight plays the same role for
    /// highlights.
    /// </summary>
    public static readonly System.Windows.Media.Color DefaultText = System.Windows.Media.Color.FromRgb(0xC0, 0, 0);
    public static readonly System.Windows.Media.Color DefaultHighlight = System.Windows.Media.Color.FromRgb(0xFF, 0xFF, 0); // the last-resort MRU value

    /// <summary>
    /// The click calls apply with the colour looked up at click time, so it uses the profile's
    /// latest value even if the swatch has not refreshed yet. The automation id and a fixed name
    /// are set for UI automation.
    /// </summary>
    public static System.Windows.Controls.Button Create(bool highlight, System.Action<System.Windows.Media.Color> apply, string automationId)
    {
        var bar = new System.Windows.Controls.Border
        {
            Width = 16, Height = 4, Margin = new System.Windows.Thickness(0, 1, 0, 0),
            BorderThickness = new System.Windows.Thickness(0.5), CornerRadius = new System.Windows.CornerRadius(1)
        };
        bar.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, "Kt.Border");
        var txt = new System.Windows.Controls.TextBlock
        {
            Text = highlight ? "\uE7E6" : "A", // Segoe MDL2 highlighter glyph · bold A
            FontFamily = highlight ? new System.Windows.Media.FontFamily("Segoe MDL2 Assets") : new System.Windows.Media.FontFamily("Segoe UI"),
            FontWeight = System.Windows.FontWeights.Bold,
            FontSize = highlight ? 12 : 13,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Margin = new System.Windows.Thickness(0, -1, 0, 0)
        };
        var panel = new System.Windows.Controls.StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Vertical, VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        panel.Children.Add(txt);
        panel.Children.Add(bar);

        var btn = new System.Windows.Controls.Button
        {
            Content = panel, Height = 24, MinWidth = 28, Padding = new System.Windows.Thickness(5, 0, 5, 0),
            Margin = new System.Windows.Thickness(0, 0, 1, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center,
        };
        // When ProfileService.LastColour returns null, the default for the chosen kind is used
        // instead.
        System.Windows.Media.Color Last() =>
            ProfileService.LastColour(highlight) ?? (highlight ? DefaultHighlight : DefaultText);
        // Rebuilds the swatch brush and the tooltip. The tooltip is one string whose sections are
        // separated by '|' characters.
        void Refresh()
        {
            var c = Last();
            bar.Background = new System.Windows.Media.SolidColorBrush(c);
            btn.ToolTip = (highlight ? "Highlight" : "Text colour") + ": " + ProfileService.Describe(c)
                + "|One click applies it to the selection again|Pick another colour with the " + (highlight ? "Highlight" : "Colour") + " ▾ button";
        }
        // The Btn3D style is applied only if the application defines it; otherwise the button
        // keeps its default style.
        if (System.Windows.Application.Current?.TryFindResource("Btn3D") is System.Windows.Style btn3dLast)
            btn.Style = btn3dLast;
        System.Windows.Automation.AutomationProperties.SetAutomationId(btn, automationId);
        System.Windows.Automation.AutomationProperties.SetName(btn, highlight ? "Last highlight" : "Last text colour");
        Refresh();
        btn.Click += (s, _) => apply(Last());
        // Changed may be raised off the UI thread. The refresh runs directly only on the button's
        // dispatcher thread and is otherwise queued onto it.
        System.Action onChanged = () =>
        {
            if (btn.Dispatcher.CheckAccess()) Refresh();
            else btn.Dispatcher.BeginInvoke(new System.Action(Refresh));
        };
        // Removing the handler before adding it keeps a single subscription when Loaded fires more
        // than once. Refresh then picks up any change missed while the button was unloaded.
        btn.Loaded += (s, _) => { ProfileService.Changed -= onChanged; ProfileService.Changed += onChanged; Refresh(); };
        // Unsubscribing stops the static event from holding and refreshing a button that has been
        // removed.
        btn.Unloaded += (s, _) => ProfileService.Changed -= onChanged;
        return btn;
    }
}
