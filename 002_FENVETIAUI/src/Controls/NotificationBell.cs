/*
 * Shows the shared NotificationCenter state as a bell button with an unread badge and a pop-up
 * history list. The bell, the badge and the popup share one Grid. Refresh reads UnreadCount and
 * History and rebuilds the badge and every row from them. It runs on load and on each
 * NotificationCenter.Changed event while the control is loaded. The popup's Closed event and the
 * Clear button only tell NotificationCenter what happened; the visible update comes back through
 * Changed.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using FENVETIA.UI.Services;

namespace FENVETIA.UI.Controls;

/// <summary>
/// The bell over NotificationCenter: a button with the unread count, and a drop-down list of
/// the notification history (newest first), unread ones in bold. Closing the list marks
/// everything read; Clear empties the history.
/// </summary>
public sealed class NotificationBell : UserControl
{
    private readonly Button _bell;
    private readonly Border _badge;
    private readonly TextBlock _badgeText = new TextBlock { FontSize = 10, FontWeight = FontWeights.Bold, Foreground = Brushes.White };
    private readonly Popup _popup;
    private readonly StackPanel _rows = new StackPanel();

    public NotificationBell()
    {
        _bell = new Button
        {
            Content = new TextBlock { Text = "\uEA8F", FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 16 },
            ToolTip = "Notifications",
            Padding = new Thickness(6, 2, 6, 2),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0)
        };
        // A resource reference rather than a fixed brush, so the bell follows a theme change
        // without being rebuilt. The same applies to the frame and row text below.
        _bell.SetResourceReference(Control.ForegroundProperty, "Kt.TextFg");
        _bell.Click += (_, _) => Toggle();

        // The badge sits in the same grid cell, pinned to the bell's top-right corner. With hit
        // testing off, clicks on it reach the bell underneath.
        _badge = new Border
        {
            Background = Notice.ErrorBrush,
            CornerRadius = new CornerRadius(7),
            MinWidth = 14,
            Padding = new Thickness(3, 0, 3, 0),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            IsHitTestVisible = false,
            Child = _badgeText
        };

        var clear = new Button { Content = "Clear", Padding = new Thickness(10, 2, 10, 2), HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 6, 0, 0) };
        // The themed button style is used only when the application defines Btn3D; otherwise the
        // default button look stays.
        if (Application.Current?.TryFindResource("Btn3D") is Style st) clear.Style = st;
        clear.Click += (_, _) => NotificationCenter.Clear();

        var list = new DockPanel { Margin = new Thickness(8) };
        DockPanel.SetDock(clear, Dock.Bottom);
        list.Children.Add(clear);
        list.Children.Add(new ScrollViewer { Content = _rows, MaxHeight = 420, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        var frame = new Border { Width = 380, BorderThickness = new Thickness(1), Child = list };
        frame.SetResourceReference(Border.BackgroundProperty, "Kt.Surface");
        frame.SetResourceReference(Border.BorderBrushProperty, "Kt.Border");

        _popup = new Popup
        {
            PlacementTarget = _bell,
            Placement = PlacementMode.Bottom,
            StaysOpen = false,
            AllowsTransparency = true,
            Child = frame
        };
        // Closed fires however the popup shuts: through Toggle, or through a click outside, which
        // StaysOpen = false allows. Either way everything shown is marked read.
        _popup.Closed += (_, _) => NotificationCenter.MarkAllRead();

        var host = new Grid();
        host.Children.Add(_bell);
        host.Children.Add(_badge);
        host.Children.Add(_popup);
        Content = host;

        // NotificationCenter is static: the handler goes when the bell is unloaded.
        Loaded += (_, _) => { NotificationCenter.Changed -= Refresh; NotificationCenter.Changed += Refresh; Refresh(); };
        Unloaded += (_, _) => NotificationCenter.Changed -= Refresh;
    }

    /// <summary>Opens the history list, or closes it when open.</summary>
    public void Toggle() => _popup.IsOpen = !_popup.IsOpen;

    private void Refresh()
    {
        int unread = NotificationCenter.UnreadCount;
        // A count of 150 shows as "99+", which keeps the badge narrow; a count of 0 collapses the
        // badge.
        _badgeText.Text = unread > 99 ? "99+" : unread.ToString();
        _badge.Visibility = unread > 0 ? Visibility.Visible : Visibility.Collapsed;

        // Every change rebuilds all rows from the history, so there is no per-row state to keep in
        // step.
        _rows.Children.Clear();
        if (NotificationCenter.History.Count == 0)
        {
            _rows.Children.Add(new TextBlock { Text = "No notifications.", Margin = new Thickness(4) });
            return;
        }
        foreach (var n in NotificationCenter.History)
        {
            var row = new DockPanel { Margin = new Thickness(2, 3, 2, 3) };
            var glyph = new TextBlock { Text = n.Glyph, FontFamily = new FontFamily("Segoe MDL2 Assets"), Foreground = n.AccentBrush, FontSize = 14, Margin = new Thickness(0, 1, 8, 0) };
            DockPanel.SetDock(glyph, Dock.Left);
            row.Children.Add(glyph);
            // When CountText is empty, only the time is shown; otherwise the count comes first,
            // followed by two spaces and the time.
            var time = new TextBlock { Text = (n.CountText.Length > 0 ? n.CountText + "  " : "") + n.TimeText, Margin = new Thickness(8, 0, 0, 0) };
            time.SetResourceReference(TextBlock.ForegroundProperty, "Kt.TextDim");
            DockPanel.SetDock(time, Dock.Right);
            row.Children.Add(time);
            var text = new TextBlock { Text = n.FullText, TextWrapping = TextWrapping.Wrap, FontWeight = n.Weight };
            text.SetResourceReference(TextBlock.ForegroundProperty, "Kt.TextFg");
            // Added last and not docked, so this text fills the width left between glyph and time
            // and wraps there.
            row.Children.Add(text);
            _rows.Children.Add(row);
        }
    }
}
