using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace FENVETIA.UI.Controls;

/// <summary>
/// Attached behaviour: hover ToolTip text in the element's subtree shows in the
/// target TextBlock; a '|' in the text becomes a line break.
/// </summary>
public sealed class StatusTooltipBehaviour
{
    /// <summary>
    /// Setting Target hooks the mouse handlers onto the element it is set on.
    /// </summary>
    public static readonly DependencyProperty TargetProperty =
        DependencyProperty.RegisterAttached("Target", typeof(TextBlock), typeof(StatusTooltipBehaviour),
            new PropertyMetadata(null, OnTargetChanged));

    public static TextBlock? GetTarget(DependencyObject obj) => (TextBlock?)obj.GetValue(TargetProperty);
    public static void SetTarget(DependencyObject obj, TextBlock? value) => obj.SetValue(TargetProperty, value);

    private static void OnTargetChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FrameworkElement root) return;
        // With handledEventsToo, a child that marks the mouse event handled still updates the
        // status line.
        root.AddHandler(UIElement.MouseMoveEvent, new MouseEventHandler(OnHover), handledEventsToo: true);
        root.AddHandler(UIElement.MouseLeaveEvent, new MouseEventHandler(OnLeave), handledEventsToo: true);
    }

    private static void OnHover(object sender, MouseEventArgs e)
    {
        // Target is read at event time, so setting it back to null makes both handlers do nothing.
        var tb = GetTarget((DependencyObject)sender);
        if (tb == null) return;
        // Source rather than OriginalSource: the mouse is over a part of a control's template,
        // and Source names the control that carries the ToolTip.
        var src = e.Source as FrameworkElement;
        // Only string tooltips are shown; other tooltip content leaves the text unchanged.
        // "Open|Ctrl+O" shows as two lines.
        if (src?.ToolTip is string tip)
            tb.Text = tip.Replace("|", "\n");
    }

    private static void OnLeave(object sender, MouseEventArgs e)
    {
        // Leaving the element clears the line, so stale help never lingers.
        if (GetTarget((DependencyObject)sender) is { } tb) tb.Text = "";
    }
}
