using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using FENVETIA.Core.Utils;

namespace FENVETIA.UI
{
    /// <summary>
    /// Drop-in replacement for MessageBox that renders a themed Kolate window instead of the system
    /// dialog, and parents it under whichever Kolate window is active (falling back to the main UI,
    /// then a free-standing centered dialog).
    /// </summary>
    public static class KolateMessageBox
    {
        /// <inheritdoc cref="MessageBox.Show(string)" />
        public static MessageBoxResult Show(string messageBoxText)
        {
            // Overloads without a caption use "Kolate" as the title.
            return Core(null, messageBoxText, "Kolate", MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None);
        }

        /// <inheritdoc cref="MessageBox.Show(string,string)" />
        public static MessageBoxResult Show(string messageBoxText, string caption)
        {
            return Core(null, messageBoxText, caption, MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None);
        }

        /// <inheritdoc cref="MessageBox.Show(string,string,MessageBoxButton)" />
        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button)
        {
            return Core(null, messageBoxText, caption, button, MessageBoxImage.None, MessageBoxResult.None);
        }

        /// <inheritdoc cref="MessageBox.Show(string,string,MessageBoxButton,MessageBoxImage)" />
        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon)
        {
            return Core(null, messageBoxText, caption, button, icon, MessageBoxResult.None);
        }

        /// <inheritdoc cref="MessageBox.Show(string,string,MessageBoxButton,MessageBoxImage,MessageBoxResult)" />
        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult)
        {
            return Core(null, messageBoxText, caption, button, icon, defaultResult);
        }

        /// <inheritdoc cref="MessageBox.Show(string,string,MessageBoxButton,MessageBoxImage,MessageBoxResult,MessageBoxOptions)" />
        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult, MessageBoxOptions options)
        {
            return Core(null, messageBoxText, caption, button, icon, defaultResult);
        }

        /// <inheritdoc cref="MessageBox.Show(Window,string)" />
        public static MessageBoxResult Show(Window owner, string messageBoxText)
        {
            return Core(owner, messageBoxText, "Kolate", MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None);
        }

        /// <inheritdoc cref="MessageBox.Show(Window,string,string)" />
        public static MessageBoxResult Show(Window owner, string messageBoxText, string caption)
        {
            return Core(owner, messageBoxText, caption, MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None);
        }

        /// <inheritdoc cref="MessageBox.Show(Window,string,string,MessageBoxButton)" />
        public static MessageBoxResult Show(Window owner, string messageBoxText, string caption, MessageBoxButton button)
        {
            return Core(owner, messageBoxText, caption, button, MessageBoxImage.None, MessageBoxResult.None);
        }

        /// <inheritdoc cref="MessageBox.Show(Window,string,string,MessageBoxButton,MessageBoxImage)" />
        public static MessageBoxResult Show(Window owner, string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon)
        {
            return Core(owner, messageBoxText, caption, button, icon, MessageBoxResult.None);
        }

        /// <inheritdoc cref="MessageBox.Show(Window,string,string,MessageBoxButton,MessageBoxImage,MessageBoxResult)" />
        public static MessageBoxResult Show(Window owner, string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult)
        {
            return Core(owner, messageBoxText, caption, button, icon, defaultResult);
        }

        /// <inheritdoc cref="MessageBox.Show(Window,string,string,MessageBoxButton,MessageBoxImage,MessageBoxResult,MessageBoxOptions)" />
        public static MessageBoxResult Show(Window owner, string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult, MessageBoxOptions options)
        {
            return Core(owner, messageBoxText, caption, button, icon, defaultResult);
        }

        // -------------------------------------------------------------------------------------

        private static MessageBoxResult Core(Window owner, string text, string caption,
            MessageBoxButton buttons, MessageBoxImage icon, MessageBoxResult defaultResult)
        {
            var app = Application.Current;
            if (app == null)
            {
                // No WPF app running: fall back to the system dialog.
                return System.Windows.MessageBox.Show(text ?? "", caption ?? "", buttons, icon, defaultResult);
            }

            // Callers on other threads are marshalled onto the UI thread.
            if (!app.Dispatcher.CheckAccess())
                return app.Dispatcher.Invoke(() => Core(owner, text, caption, buttons, icon, defaultResult));

            // Any failure while building or showing the themed dialog ends in the system box,
            // parented to the same owner when there is one.
            try
            {
                if (owner == null)
                    owner = ActiveWindow();

                // A blank or whitespace caption becomes "Kolate" here. The system-dialog fallbacks
                // pass the caption through as given, or "" for null.
                var dlg = new KolateDialogWindow(text ?? "", string.IsNullOrWhiteSpace(caption) ? "Kolate" : caption,
                    buttons, icon, defaultResult);

                // WPF only accepts a window that has been shown as Owner. An owner that isn't
                // visible takes the centered, topmost path instead.
                if (owner != null && owner.IsVisible && !ReferenceEquals(owner, dlg))
                {
                    dlg.Owner = owner;                     // centered over the owning Kolate window
                }
                else
                {
                    dlg.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                    dlg.Topmost = true;                    // otherwise it can hide behind the main window
                }

                dlg.ShowDialog();
                return dlg.Result;
            }
            catch (Exception ex)
            {
                Logger.Log("[KolateMessageBox] themed dialog failed (" + ex.Message + ") - Windows box used");
                return owner != null
                    ? System.Windows.MessageBox.Show(owner, text ?? "", caption ?? "", buttons, icon, defaultResult)
                    : System.Windows.MessageBox.Show(text ?? "", caption ?? "", buttons, icon, defaultResult);
            }
        }

        /// <summary>
        /// The window the user is working in right now, so the dialog centers over it. Prefers any
        /// activated, visible window other than the notification window and overlays; otherwise the
        /// main window if it is visible.
        /// </summary>
        private static Window ActiveWindow()
        {
            var app = Application.Current;
            if (app == null) return null;

            // The notification window and overlay windows are skipped by title and Tag, so dialogs
            // never center over them.
            Window active = System.Linq.Enumerable.FirstOrDefault(
                System.Linq.Enumerable.OfType<Window>(app.Windows),
                w => w.IsActive && w.IsVisible && w.Title != "Kolate notification" && !Equals(w.Tag, "KolateOverlay"));
            if (active != null) return active;

            var main = app.MainWindow;
            // With no active window and a hidden or missing main window, the caller gets null and
            // the dialog is shown free-standing.
            if (main == null || !main.IsVisible) return null;
            return main;   // shown and parented, but not necessarily foreground right now
        }
    }

    /// <summary>
    /// The actual themed dialog window. Modal, carries optional system icons, and resolves every
    /// button result itself.
    /// </summary>
    internal sealed class KolateDialogWindow : Window
    {
        public MessageBoxResult Result { get; private set; }

        private readonly MessageBoxButton _buttons;
        private readonly string _text;

        /// <summary>
        /// Builds a modal dialog. Result is always one of the rendered buttons, whether the user
        /// clicks, presses Enter or Esc, or closes the window.
        /// </summary>
        public KolateDialogWindow(string text, string caption, MessageBoxButton buttons,
            MessageBoxImage icon, MessageBoxResult defaultResult)
        {
            _buttons = buttons;
            _text = text;

            Title = caption;
            // The width follows the content, kept between MinWidth 340 and MaxWidth 640. Long
            // messages scroll inside the 420-high text box.
            SizeToContent = SizeToContent.WidthAndHeight;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;
            MinWidth = 340;
            MaxWidth = 640;
            SetResourceReference(BackgroundProperty, "Kt.Surface");
            SetResourceReference(ForegroundProperty, "Kt.TextFg");
            AutomationProperties.SetAutomationId(this, "KolateDialog");

            var body = new DockPanel { Margin = new Thickness(18, 16, 18, 10) };

            // Icon column — system MessageBoxImage values mapped onto icon-font glyphs
            // (no image assets, so it themes/scales like every other icon here).
            (string glyph, Color color) = icon switch
            {
                MessageBoxImage.Error       => ("\uEA39", Color.FromRgb(0xD3, 0x2F, 0x2F)), // StatusErrorFull
                MessageBoxImage.Warning     => ("\uE7BA", Color.FromRgb(0xE6, 0x8A, 0x00)), // Warning
                MessageBoxImage.Question    => ("\uE9CE", Color.FromRgb(0x1E, 0x88, 0xE5)), // Unknown
                MessageBoxImage.Information => ("\uE946", Color.FromRgb(0x1E, 0x88, 0xE5)), // Info
                _                           => ("", Colors.Transparent)
            };

            if (glyph.Length > 0)
            {
                var icn = new TextBlock
                {
                    Text = glyph,
                    FontFamily = new FontFamily("Segoe MDL2 Assets"),
                    FontSize = 30,
                    Foreground = new SolidColorBrush(color),
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(0, 2, 16, 0)
                };
                DockPanel.SetDock(icn, Dock.Left);
                body.Children.Add(icn);
            }

            // A read-only TextBox rather than a TextBlock, so the message text can be selected.
            var msg = new TextBox
            {
                Text = text,
                IsReadOnly = true,
                TextWrapping = TextWrapping.Wrap,
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                FontSize = 13,
                MaxHeight = 420,
                MinWidth = 240,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                VerticalAlignment = VerticalAlignment.Center,
                IsTabStop = false,
                Cursor = System.Windows.Input.Cursors.Arrow
            };
            msg.SetResourceReference(ForegroundProperty, "Kt.TextFg");
            AutomationProperties.SetAutomationId(msg, "65535");
            // The automation name carries the full message, so assistive tools read the text
            // itself.
            AutomationProperties.SetName(msg, text);
            body.Children.Add(msg);

            // Buttons — IsDefault/IsCancel give Enter = default and Esc = cancel.
            var keys = GetButtons(buttons);
            // A default that isn't among the buttons falls back to the first one. For example,
            // YesNo with None makes Yes the default. This also guarantees that focusTarget is set.
            if (!keys.Contains(defaultResult)) defaultResult = keys[0];

            var btnRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(18, 4, 14, 14)
            };

            Button focusTarget = null;
            foreach (var key in keys)
            {
                var b = new Button
                {
                    Content = key.ToString(),
                    MinWidth = 86,
                    Height = 28,
                    Margin = new Thickness(6, 0, 0, 0),
                    Padding = new Thickness(14, 0, 14, 0),
                    IsDefault = key == defaultResult,
                    IsCancel = key == CancelResult(keys)
                };
                // If the style resource is missing, the button keeps its default style.
                var style = (Application.Current?.TryFindResource(key == defaultResult ? "BtnPrimary3D" : "Btn3D")) as Style;
                if (style != null) b.Style = style;

                // Keys only come from GetButtons, so the last arm can only be No.
                string autoId = key switch
                {
                    MessageBoxResult.OK     => "1",
                    MessageBoxResult.Cancel => "2",
                    MessageBoxResult.Yes    => "6",
                    _                       => "7"   // No
                };
                AutomationProperties.SetAutomationId(b, autoId);
                AutomationProperties.SetName(b, key.ToString());

                var result = key;
                // Setting DialogResult closes the modal window. The Closing handler then sees true
                // and keeps this Result.
                b.Click += (_, _) => { Result = result; DialogResult = true; };
                btnRow.Children.Add(b);

                if (key == defaultResult) focusTarget = b;
            }

            var btnBar = new DockPanel();
            var btnBorder = new Border { Child = btnRow, BorderThickness = new Thickness(0, 1, 0, 0) };
            btnBorder.SetResourceReference(Border.BorderBrushProperty, "Kt.Border");
            btnBorder.SetResourceReference(Border.BackgroundProperty, "Kt.SurfaceAlt");
            DockPanel.SetDock(btnBorder, Dock.Bottom);
            btnBar.Children.Add(btnBorder);
            btnBar.Children.Add(body);

            Content = btnBar;
            // Result is set before the dialog is shown, so every close path starts from the
            // abandon result.
            Result = CancelResult(keys);     // default if the user closes with the title-bar X

            Loaded += (_, _) => focusTarget?.Focus();

            // Ctrl+C copies the message, as in the stock dialog - unless the message text box has
            // keyboard focus, in which case the textbox's own copy wins.
            PreviewKeyDown += (_, e) =>
            {
                // Modifiers is tested with &, so Ctrl+Shift+C also copies.
                if (e.Key == System.Windows.Input.Key.C
                    && (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) != 0
                    && !msg.IsKeyboardFocusWithin)
                {
                    // The copied text is the title and message between dashed rules, as in the
                    // stock dialog's copy.
                    try { Clipboard.SetText($"---------------------------\n{Title}\n---------------------------\n{_text}\n---------------------------"); }
                    catch { /* clipboard may be locked by another process — non-fatal */ }
                    e.Handled = true;
                }
            };

            // Alt-F4 / X path: force a defined result rather than leaving the shim with a stale one.
            Closing += (_, _) => { if (DialogResult != true) Result = CancelResult(keys); };
        }

        /// <summary>The button set each MessageBoxButton value renders, in display order.</summary>
        private static MessageBoxResult[] GetButtons(MessageBoxButton b) => b switch
        {
            MessageBoxButton.OK         => new[] { MessageBoxResult.OK },
            MessageBoxButton.OKCancel   => new[] { MessageBoxResult.OK, MessageBoxResult.Cancel },
            MessageBoxButton.YesNo      => new[] { MessageBoxResult.Yes, MessageBoxResult.No },
            MessageBoxButton.YesNoCancel => new[] { MessageBoxResult.Yes, MessageBoxResult.No, MessageBoxResult.Cancel },
            _ => new[] { MessageBoxResult.OK }
        };

        /// <summary>
        /// The result that means "the user abandoned it" — Cancel where present, otherwise the
        /// negative answer, otherwise OK for informational boxes.
        /// </summary>
        private static MessageBoxResult CancelResult(MessageBoxResult[] keys)
        {
            // Examples: YesNoCancel gives Cancel, YesNo gives No, and OK gives OK.
            if (keys.Contains(MessageBoxResult.Cancel)) return MessageBoxResult.Cancel;
            if (keys.Contains(MessageBoxResult.No))     return MessageBoxResult.No;
            return MessageBoxResult.OK;
        }
    }
}
