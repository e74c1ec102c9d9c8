using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace FENVETIA.UI.Helpers;

/// <summary>
/// Kolate "Working" indicator — a small custom window centred over the main
/// window. Deliberately NOT a system modal MessageBox: it is owned by the main
/// window, topmost, never activated and not hit-testable, so it reads as passive
/// status and stays with the app.
///
/// HOW: one shared window. Show() creates it on first use and sets the text,
/// Update() changes the text (showing it if hidden) and Hide() hides it.
/// </summary>
public static class BusyService
{
    private static Window? _win;
    private static TextBlock? _text;

    private static void EnsureWindow()
    {
        // The window and its text block are built once and reused for every Show; once _win
        // exists, _text exists too.
        if (_win != null) return;
        _text = new TextBlock
        {
            Text = "Please wait…",
            Foreground = Brushes.White,
            FontWeight = FontWeights.Bold, FontSize = 15,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap, MaxWidth = 460,
        };
        var card = new Border
        {
            // Kolate slate/teal palette.
            Background = new SolidColorBrush(Color.FromRgb(0x23, 0x30, 0x3D)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(0x0B, 0x11, 0x16)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(30, 22, 30, 22),
            Effect = new DropShadowEffect { BlurRadius = 18, ShadowDepth = 3, Opacity = 0.6, Color = Color.FromRgb(0, 0, 0) },
            Child = _text,
        };
        // WPF only allows AllowsTransparency together with WindowStyle.None. ShowActivated and
        // Focusable set to false keep keyboard focus in the main window while the banner is up.
        _win = new Window
        {
            Content = card,
            WindowStyle = WindowStyle.None, AllowsTransparency = true,
            Background = Brushes.Transparent, ShowInTaskbar = false, Topmost = true,
            ResizeMode = ResizeMode.NoResize, SizeToContent = SizeToContent.WidthAndHeight,
            Focusable = false, IsHitTestVisible = false, ShowActivated = false,
        };
    }

    private static void Reposition()
    {
        try
        {
            if (_win == null) return;
            var main = System.Windows.Application.Current?.MainWindow;
            // Forces a layout pass so ActualWidth and ActualHeight reflect the current text.
            // Before the first measure they are 0, and the 320 x 80 guesses are used instead.
            _win.UpdateLayout();
            double w = _win.ActualWidth > 0 ? _win.ActualWidth : 320;
            double h = _win.ActualHeight > 0 ? _win.ActualHeight : 80;
            if (main != null && main.IsVisible && main.WindowState != WindowState.Minimized)
            {
                // Centres over the main window. For example, with Left 100, width 1000 and a
                // banner 400 wide, the banner's Left = 100 + (1000 - 400) / 2 = 400.
                _win.Left = main.Left + (main.ActualWidth - w) / 2;
                _win.Top = main.Top + (main.ActualHeight - h) / 2;
            }
            else
            {
                _win.Left = (SystemParameters.PrimaryScreenWidth - w) / 2;
                _win.Top = (SystemParameters.PrimaryScreenHeight - h) / 2;
            }
        }
        catch { }
    }

    public static void Show(string message)
    {
        try
        {
            EnsureWindow();
            if (_text != null) _text.Text = string.IsNullOrWhiteSpace(message) ? "Please wait…" : message;
            var main = System.Windows.Application.Current?.MainWindow;
            if (_win != null)
            {
                // Owner is assigned at most once, and only while the main window is visible. If
                // the assignment fails, the banner is simply left unowned.
                if (_win.Owner == null && main != null && main.IsVisible)
                {
                    try { _win.Owner = main; } catch { }
                }
                if (!_win.IsVisible) _win.Show();
                // Repositioned after Show so that centring uses the size of the shown window.
                Reposition();
            }
        }
        catch { } // if anything goes wrong, fall back to never showing rather than alarming the user
    }

    public static void Update(string message)
    {
        try
        {
            // Update on a never-created or hidden banner falls through to Show, so callers need
            // not call Show first.
            if (_win == null || !_win.IsVisible) { Show(message); return; }
            if (_text != null) _text.Text = string.IsNullOrWhiteSpace(message) ? "Please wait…" : message;
            Reposition();
        }
        catch { }
    }

    public static void Hide()
    {
        try { if (_win != null && _win.IsVisible) _win.Hide(); } catch { }
    }
}
