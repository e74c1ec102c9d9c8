using System.Windows;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Linq;
using System.Collections.Generic;
using System;
using FENVETIA.Core.Utils;
using FENVETIA.UI.Services;

namespace FENVETIA.UI.Helpers
{
    /// <summary>Notifications as a stack of standalone toast WINDOWS, each
    /// positioned flush against the bottom-right of the main window (falling
    /// back to the screen work-area corner when the app has no visible window).
    /// They are separate always-on-top no-activate windows, NOT elements inside
    /// the main window, so they stay visible even when the Screen Sense overlay
    /// collapses to a pill. Auto-dismiss after a few seconds; click to close.
    ///
    /// Hardened into a status/error system: the
    /// caller-supplied duration is a FLOOR (never shorter than the trainee's
    /// minimum — error toasts explain dependencies, failures and manual steps,
    /// so they must never evaporate), a "headline\n\nbody" message splits into
    /// a bold title plus detail, the toast pauses while hovered, and repeats of
    /// an active toast coalesce into a count badge instead of stacking copies.</summary>
    public static class ToastService
    {
        /// <summary>
        /// Anchor skips windows by this exact title. Every toast window must carry it, and any
        /// other window with this title would never be anchored to.
        /// </summary>
        public const string ToastWindowTitle = "Kolate notification";
        private const int MaxVisible = 3;

        // Theme-bound look: none of the literal navy/aqua/blue/grey/glyph-aura
        // palette that was visibly alien to Deep Focus -> Kt.Toast.* tokens,
        // accent notification-type bar, context icon. State colours (green /
        // amber / red) stay semantic: they carry meaning, not brand.
        private sealed class Item
        {
            public Window Window = null!;
            public Notice? Notice;
            public bool Sticky;
            public TextBlock Headline = null!;
            public TextBlock Body = null!;
            public TextBlock CountBadge = null!;
            public DispatcherTimer? Timer;
            public int Seconds;

            public void SetText(string message, int count)
            {
                var (head, body) = Split(message);
                Headline.Text = head;
                // Empty parts collapse, so a message without a separator shows only the body line.
                Headline.Visibility = head.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
                Body.Text = body;
                Body.Visibility = body.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
                // The badge shows from the second occurrence on; a count of 1 or less hides it.
                CountBadge.Text = count > 1 ? $"×{count}" : "";
                CountBadge.Visibility = count > 1 ? Visibility.Visible : Visibility.Collapsed;
            }

            public void Restart(int seconds)
            {
                Seconds = seconds;
                Timer?.Stop();
                // Sticky items stop here without a timer. For others, CreateItem has already built
                // the timer with its Tick-to-Remove handler, so this only rearms it.
                if (Sticky) return;
                Timer ??= new DispatcherTimer();
                Timer.Interval = TimeSpan.FromSeconds(seconds);
                Timer.Start();
            }
        }

        /// <summary>Waiting/progress toast: no "×" close, no timeout — it lives
        /// until <see cref="ClearSticky"/> — and clicks never dismiss it (a
        /// catch-up in progress must not be dismissed by an accidental click).
        /// Used for app work the user must wait on: long catch-up runs,
        /// corpora fetches, sense overlay toggling.</summary>
        private static Item? _sticky;

        public static int UserMinSeconds
        {
            get
            {
                // -1 means not yet read. The file is read at most once per process, and a missing,
                // unreadable or out-of-range value leaves the default of 3.
                if (_userMin < 0)
                {
                    _userMin = 3;
                    try
                    {
                        var p = PrefPath();
                        if (System.IO.File.Exists(p) && int.TryParse(System.IO.File.ReadAllText(p).Trim(), out var v)
                            && v >= 1 && v <= 30)
                            _userMin = v;
                    }
                    catch { }
                }
                return _userMin;
            }
            set
            {
                // Values are clamped to 1..30, so 45 becomes 30. If writing the file fails, the
                // new value still applies until exit.
                _userMin = Math.Max(1, Math.Min(30, value));
                try { System.IO.File.WriteAllText(PrefPath(), _userMin.ToString()); } catch { }
            }
        }

        /// <summary>Neutral/auto toast. The duration is a floor, never a cap.</summary>
        public static void Show(string message, int durationSeconds = 3)
        {
            NotificationCenter.Post(NotificationCenter.KindFromText(message), message,
                "", durationSeconds);
        }

        public static void ShowError(string message) => NotificationCenter.Post(NoticeKind.Error, message, "", 0);
        public static void ShowSuccess(string message) => NotificationCenter.Post(NoticeKind.Success, message, "", 0);
        public static void ShowWarning(string message) => NotificationCenter.Post(NoticeKind.Warning, message, "", 0);

        /// <summary>Persistent waiting/progress toast — no close button, no
        /// timeout, same look as every other toast. It takes the bottom-most
        /// slot of the stack. One sticky toast at a time; updating its text
        /// just swaps the message so the stack does not grow. Gone only via
        /// ClearSticky().</summary>
        public static void ShowSticky(string message)
        {
            if (!OnUi(() => ShowSticky(message)))
                return;
            try
            {
                // A sticky window that is no longer visible is replaced by a fresh one instead of
                // being updated.
                if (_sticky != null && _sticky.Window.IsVisible)
                {
                    // Count 1 keeps the badge hidden, because the sticky toast never coalesces.
                    _sticky.SetText(message, 1);
                    Layout();
                    return;
                }
                // Sticky items get no timer, so only ClearSticky or a window close ends them.
                _sticky = CreateItem(NoticeKind.Info, message, null, true);
                Layout();
            }
            catch (Exception ex)
            {
                Logger.Log($"[Toast] sticky failed: {ex.Message}");
            }
        }

        /// <summary>Swap the sticky toast text in place; shows it if gone.</summary>
        public static void UpdateSticky(string message) => ShowSticky(message);

        /// <summary>Dismiss the sticky waiting/progress toast, if present.</summary>
        public static void ClearSticky()
        {
            if (!OnUi(ClearSticky))
                return;
            var item = _sticky;
            // _sticky is cleared first and Closed clears it too. A second ClearSticky therefore
            // finds nothing and does nothing.
            _sticky = null;
            if (item != null)
                Remove(item);
        }

        /// <summary>Entry point used by the notification center.</summary>
        internal static void ShowNotice(Notice notice, int seconds)
        {
            if (!OnUi(() => ShowNotice(notice, seconds)))
                return;
            try
            {
                // The caller's duration only ever lengthens the user minimum. ShowError passes 0
                // and gets UserMinSeconds; Show(msg, 8) with a minimum of 3 gets 8.
                var minSeconds = Math.Max(seconds, UserMinSeconds);

                // Coalesce: same error again → same toast with a count.
                var dup = _items.FirstOrDefault(i => !i.Sticky && i.Notice == notice);
                if (dup != null)
                {
                    dup.SetText(notice.Message, notice.Count);
                    dup.Restart(minSeconds);
                    _items.Remove(dup);
                    _items.Add(dup); // most recent last → stays on top of the stack
                    Layout();
                    return;
                }

                // Restart comes after CreateItem because the timer is built inside it, and a new
                // item starts with the full minimum duration.
                CreateItem(notice.Kind, notice.Message, notice, false).Restart(minSeconds);
                // Too many toasts at once isn't information
                while (_items.Count(i => !i.Sticky) > MaxVisible)
                    Remove(_items.First(i => !i.Sticky));
                Layout();
            }
            catch (Exception ex)
            {
                Logger.Log($"[Toast] show failed: {ex.Message}");
            }
        }

        // ----- message anatomy -----

        /// <summary>A message is "headline\n\nbody" (callers already produce
        /// this: ShowSuccessWithNextAction, empty-state titles). Without the
        /// separator it is one line of plain text, exactly as before.</summary>
        private static (string Headline, string Body) Split(string? message)
        {
            // CRLF is normalised first so Windows line endings still match the separator. The trim
            // drops leading blank lines.
            var m = (message ?? "").Replace("\r\n", "\n").Trim();
            var sep = m.IndexOf("\n\n", StringComparison.Ordinal);
            // A headline needs the blank-line separator within the first 90 characters; otherwise
            // the whole text is the body with an empty headline. "Saved", a blank line, then
            // "Three items added" gives the headline "Saved" and the body "Three items added".
            if (sep > 0 && sep <= 90)
                return (StripEmoji(m[..sep].Trim()), m[(sep + 2)..].Trim());
            return ("", StripEmoji(m));
        }

        /// <summary>Legacy messages lead with a decorative emoji + space
        /// ("✅ Added") — the accent bar and icon now carry the type, and the
        /// UI-wide no-emoji rule applies to toasts too. Decorative only: the
        /// key-directive emojis still trigger store moves.</summary>
        private static string StripEmoji(string s)
        {
            s = s.TrimStart();
            // Only a leading surrogate or a character in 0x2100 to 0x2BFF counts. It is removed
            // only when a space follows it after any FE0F/200D joiners, so a symbol glued to a
            // word stays.
            if (s.Length > 0 && (char.IsSurrogate(s[0]) || (s[0] >= 0x2100 && s[0] <= 0x2BFF)))
            {
                var i = char.IsSurrogatePair(s, 0) ? 2 : 1;
                while (i < s.Length && (s[i] == '\uFE0F' || s[i] == '\u200D')) i++;
                if (i < s.Length && s[i] == ' ') return s[(i + 1)..].TrimStart();
            }
            return s;
        }

        private static (string Icon, Color Color) Look(NoticeKind kind) => kind switch
        {
            NoticeKind.Success => ("\uE73E", Color.FromRgb(46, 158, 79)),  // check — semantic green
            NoticeKind.Warning => ("\uE7BA", Color.FromRgb(224, 154, 26)), // warning — semantic amber
            NoticeKind.Error => ("\uEA39", Color.FromRgb(198, 40, 40)),    // error badge — semantic red
            _ => ("\uE946", Color.FromRgb(45, 125, 246)),                   // info
        };

        private static Item CreateItem(NoticeKind kind, string message, Notice? notice, bool sticky)
        {
            var item = new Item { Notice = notice, Sticky = sticky };
            var (icon, accent) = Look(kind);
            var accentBrush = new SolidColorBrush(accent);

            var mark = new TextBlock
            {
                Text = sticky ? "\uE895" : icon, // sticky keeps the spinner-ish refresh glyph
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 16,
                Foreground = accentBrush,
                Margin = new Thickness(0, 1, 10, 0),
                VerticalAlignment = VerticalAlignment.Top
            };
            item.Headline = new TextBlock
            {
                FontWeight = FontWeights.SemiBold,
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap
            };
            item.Headline.SetResourceReference(TextBlock.ForegroundProperty, "Kt.Toast.Fg");
            item.Body = new TextBlock
            {
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 1, 0, 0)
            };
            item.Body.SetResourceReference(TextBlock.ForegroundProperty, "Kt.Toast.Fg");
            item.CountBadge = new TextBlock
            {
                FontSize = 11,
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.White,
                Background = accentBrush,
                Padding = new Thickness(5, 0, 5, 1),
                Margin = new Thickness(8, 1, 0, 0),
                VerticalAlignment = VerticalAlignment.Top,
                Visibility = Visibility.Collapsed
            };
            var close = new TextBlock
            {
                Text = "\uE711", // ChromeClose
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 9,
                Margin = new Thickness(10, 3, 0, 0),
                VerticalAlignment = VerticalAlignment.Top,
                Cursor = Cursors.Hand,
                ToolTip = "Close",
                Visibility = sticky ? Visibility.Collapsed : Visibility.Visible // sticky has nothing to dismiss it with
            };
            close.SetResourceReference(TextBlock.ForegroundProperty, "Kt.Toast.Dim");

            var textPanel = new StackPanel { MaxWidth = 380 };
            textPanel.Children.Add(item.Headline);
            textPanel.Children.Add(item.Body);

            var row = new DockPanel { LastChildFill = true };
            DockPanel.SetDock(mark, Dock.Left);
            DockPanel.SetDock(close, Dock.Right);
            DockPanel.SetDock(item.CountBadge, Dock.Right);
            row.Children.Add(mark);
            row.Children.Add(close);
            row.Children.Add(item.CountBadge);
            row.Children.Add(textPanel);

            var border = new Border
            {
                Child = row,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12, 9, 10, 10),
                Margin = new Thickness(10),
                MinWidth = 220,
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    BlurRadius = EdgeMargin, ShadowDepth = 2, Opacity = 0.35, Color = Colors.Black
                }
            };
            border.SetResourceReference(Border.BackgroundProperty, "Kt.Toast.Bg");
            border.SetResourceReference(Border.BorderBrushProperty, "Kt.Toast.Border");

            // Type accent bar down the left edge — the whole reason for the kind.
            var accentBar = new Border
            {
                Background = accentBrush,
                Width = 4,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(10, 16, 0, 16),
                CornerRadius = new CornerRadius(2)
            };
            var card = new Grid();
            card.Children.Add(border);
            // The bar is a Grid sibling drawn over the card. Its 10px left margin matches the
            // border's margin, so it sits on the visible card's edge.
            card.Children.Add(accentBar); // rides the rounded corners, no bleed outside

            System.Windows.Automation.AutomationProperties.SetAutomationId(
                border, sticky ? "DratanoStickyToast" : "DratanoToast");
            System.Windows.Automation.AutomationProperties.SetAutomationId(item.Headline, "ToastHeadline");
            System.Windows.Automation.AutomationProperties.SetAutomationId(item.Body, "ToastMessage");
            System.Windows.Automation.AutomationProperties.SetAutomationId(item.CountBadge, "ToastCount");

            var window = new Window
            {
                Title = ToastWindowTitle,
                Content = card,
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                ShowInTaskbar = false,
                Topmost = true,
                ResizeMode = ResizeMode.NoResize,
                SizeToContent = SizeToContent.WidthAndHeight,
                ShowActivated = false,
                Focusable = false
            };
            // Extended window styles need the native handle, which first exists at
            // SourceInitialized.
            window.SourceInitialized += (_, __) => MakeNoActivate(window);
            item.Window = window;
            item.SetText(message, notice?.Count ?? 1);

            border.MouseEnter += (_, __) => item.Timer?.Stop();  // reading time
            // Leaving the card resumes with a short 2 to 4 s window instead of the full time:
            // Seconds 10 gives 4 and Seconds 1 gives 2. Restart stores that value, so later leaves
            // reuse it.
            border.MouseLeave += (_, __) => { if (!item.Sticky) item.Restart(Math.Max(2, Math.Min(item.Seconds, 4))); };
            // A click anywhere on a non-sticky card closes it; sticky cards ignore clicks.
            border.MouseLeftButtonUp += (_, __) => { if (!item.Sticky) Remove(item); };
            if (!sticky)
            {
                item.Timer = new DispatcherTimer();
                item.Timer.Tick += (_, __) => Remove(item);
            }
            // This runs however the window closes, Remove included, so neither _items nor _sticky
            // keeps a closed window.
            window.Closed += (_, __) =>
            {
                item.Timer?.Stop();
                _items.Remove(item);
                if (_sticky == item) _sticky = null;
            };

            // The item is added before Show so Layout can place it. A failed Show takes it back
            // out of the list.
            _items.Add(item);
            try { window.Show(); } catch { _items.Remove(item); }
            return item;
        }

        private static void Remove(Item item)
        {
            item.Timer?.Stop();
            _items.Remove(item);
            // Close failures are ignored; the item is already out of the list and the remaining
            // toasts are restacked.
            try { item.Window.Close(); } catch { }
            Layout();
        }

        /// <summary>Window the toasts stack against: the active app window,
        /// else the visible main window, else the screen corner.</summary>
        private static Window? Anchor()
        {
            var app = Application.Current;
            if (app == null) return null;
            Window? active = null;
            foreach (Window w in app.Windows)
            {
                // Never anchor to a toast window (compounding) nor to an
                // invisible direct append overlay (it is meant to be unseen).
                if (w.Title == ToastWindowTitle || !w.IsVisible || w.WindowState == WindowState.Minimized
                    || Equals(w.Tag, "KolateOverlay")) continue;
                // The first eligible active window wins. Otherwise the visible, non-minimized main
                // window is used, and null makes Layout fall back to the work area.
                if (w.IsActive) { active = w; break; }
            }
            var main = app.MainWindow;
            if (active == null && main != null && main.IsVisible && main.WindowState != WindowState.Minimized)
                active = main;
            return active;
        }

        private const double EdgeMargin = 14; // gap from the anchor window's bottom-right
        private const double Gap = 8;         // gap between stacked toasts

        private static readonly List<Item> _items = new();

        private static void Layout()
        {
            try
            {
                var anchor = Anchor();
                double right, bottom; // bottom-right corner to flush against
                if (anchor != null)
                {
                    var r = WindowRect(anchor);
                    right = r.Right - EdgeMargin;
                    bottom = r.Bottom - EdgeMargin; // flush against the anchor window's BR corner
                }
                else
                {
                    // Without an anchor the toasts stack at the primary work-area corner.
                    var wa = SystemParameters.WorkArea;
                    right = wa.Right - EdgeMargin;
                    bottom = wa.Bottom - EdgeMargin;
                }

                // The sticky (waiting/progress) toast keeps the bottom-most
                // slot because it is usually being watched the whole time it is up.
                var ordered = new List<Item>();
                if (_sticky != null && _items.Contains(_sticky)) ordered.Add(_sticky);
                // Reversed so the newest non-sticky toast, which is last in _items, lands lowest,
                // just above the sticky one, and older ones move away from the corner.
                ordered.AddRange(_items.Where(i => !i.Sticky).Reverse());
                foreach (var item in ordered)
                {
                    var w = item.Window;
                    w.UpdateLayout();
                    // ActualWidth/Height can still be 0 before the first render. These fallback
                    // sizes keep the first placement near the corner until the next Layout.
                    var width = w.ActualWidth > 0 ? w.ActualWidth : 300;
                    var height = w.ActualHeight > 0 ? w.ActualHeight : 70;
                    // Window border itself is the 10px transparent margin, so offset
                    // by that to land the visible card flush against the corner.
                    w.Left = right - width + 10;
                    // With bottom 800 and a measured height of 90, Top becomes 720 and the visible
                    // card's bottom edge sits at 800.
                    w.Top = bottom - height + 10;
                    // The next bottom is the visible card's top (Top + 10) less Gap, e.g. 730 - 8
                    // = 722, so each further toast climbs upward from the corner.
                    bottom = w.Top + 10 - Gap; // the next toast goes above the visible card
                }
            }
            catch { }
        }

        /// <summary>The window's rect in the same WPF device-independent
        /// coordinates Layout positions windows with. Maximized windows carry
        /// their full monitor rect here while DWM hides the region off-monitor,
        /// so the anchor must come from the window's work area instead.</summary>
        private static Rect WindowRect(Window w)
        {
            var rect = new Rect(w.Left, w.Top, w.ActualWidth, w.ActualHeight);
            if (w.WindowState != WindowState.Maximized) return rect;
            try
            {
                var source = PresentationSource.FromVisual(w);
                var monitor = MonitorFromWindow(new System.Windows.Interop.WindowInteropHelper(w).Handle, MONITOR_DEFAULTTONEAREST);
                // cbSize must be set before the call. Otherwise GetMonitorInfo fails and the
                // window's own rect is kept.
                var info = new MONITORINFO { cbSize = System.Runtime.InteropServices.Marshal.SizeOf<MONITORINFO>() };
                if (source?.CompositionTarget != null && GetMonitorInfo(monitor, ref info))
                {
                    // GetMonitorInfo reports device pixels, and TransformFromDevice turns them
                    // into DIPs. For example, 1920 px at 150% scaling becomes 1280.
                    var transform = source.CompositionTarget.TransformFromDevice;
                    var topLeft = transform.Transform(new Point(info.rcWork.Left, info.rcWork.Top));
                    var bottomRight = transform.Transform(new Point(info.rcWork.Right, info.rcWork.Bottom));
                    rect = new Rect(topLeft, bottomRight);
                }
            }
            catch { }
            // Any failure falls back to the window's own rect.
            return rect;
        }

        /// <summary>
        /// Returns true only on the UI thread. Off-thread calls are re-queued through BeginInvoke
        /// and the caller must return. With no Application the call is dropped.
        /// </summary>
        private static bool OnUi(Action again)
        {
            var app = Application.Current;
            if (app == null) return false;
            if (!app.Dispatcher.CheckAccess())
            {
                app.Dispatcher.BeginInvoke(again);
                return false;
            }
            return true;
        }

        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetWindowLong")]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);
        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SetWindowLong")]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);
        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "MonitorFromWindow")]
        private static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint flags);
        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetMonitorInfo", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        private static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFO lpmi);
        private const int GWL_EXSTYLE = -20;
        private const int WS_EX_NOACTIVATE = 0x08000000;
        private const int WS_EX_TOOLWINDOW = 0x00000080;
        private const uint MONITOR_DEFAULTTONEAREST = 0x00000002;

        /// <summary>
        /// The field order matches the Win32 RECT, which MONITORINFO embeds twice.
        /// </summary>
        private struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        private struct MONITORINFO
        {
            public int cbSize;
            public RECT rcMonitor;
            public RECT rcWork;
            public uint dwFlags;
        }

        private static int _userMin = -1;

        private static string PrefPath()
        {
            var dir = System.IO.Path.Combine(FENVETIA.Core.Config.DataRoot.Path, "_state");
            System.IO.Directory.CreateDirectory(dir);
            return System.IO.Path.Combine(dir, "toast_prefs.txt");
        }

        /// <summary>The main window's bottom command-bar rectangle
        /// (Left/Top/Width/Height in WPF DIPs). Empty until it is set.</summary>
        public static Rect CommandBarAnchor { get; set; } = Rect.Empty;

        private static void MakeNoActivate(Window w)
        {
            try
            {
                var h = new System.Windows.Interop.WindowInteropHelper(w).Handle;
                var ex = GetWindowLong(h, GWL_EXSTYLE);
                // NOACTIVATE stops a click on a toast from taking focus from the window being
                // worked in. TOOLWINDOW keeps the toast out of the taskbar and Alt+Tab.
                SetWindowLong(h, GWL_EXSTYLE, ex | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW);
            }
            catch { }
        }
    }
}
