/*
 * Runs a floating WPF window that drives an AutoCopySession. The user sets append or prepend
 * order, multiline splitting, dedup, minimum length and delimiter, then starts a session. The
 * session reports its activity through ActiveChanged and its counts and newest items through
 * StatsChanged. Stopping pulls the joined aggregate into _lastAggregate, which the stopped-state
 * buttons preview, copy, edit or save to a file. Ctrl+Shift+C and Ctrl+Shift+Z are registered as
 * system-wide hotkeys on load and routed through a message hook to the same start/stop and undo
 * handlers as the buttons.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;

using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using FENVETIA.UI.Services;

namespace FENVETIA.UI.AutoCopy
{
    public partial class AutoCopyHud : Window
    {
        /// <summary>
        /// Created on first start and reused across later stop/start cycles until Restart disposes
        /// it and sets it to null.
        /// </summary>
        private AutoCopySession _session;

        // Win32 hotkeys
        [DllImport("user32.dll")] private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, int vk);
        [DllImport("user32.dll")] private static extern bool UnregisterHotKey(IntPtr hWnd, int id);
        /// <summary>
        /// Ids passed to RegisterHotKey; WndProc compares the WM_HOTKEY wParam against them.
        /// </summary>
        private const int HK_TOGGLE = 1, HK_UNDO = 2;
        /// <summary>
        /// ORed together, these give the Ctrl+Shift modifier set used for both hotkeys.
        /// </summary>
        private const uint MOD_CONTROL = 0x0002, MOD_SHIFT = 0x0004;
        private const int VK_C = 0x43, VK_Z = 0x5A;

        /// <summary>
        /// Held in a field so the same delegate can be removed in Window_Closed and stays
        /// referenced while the hook is installed.
        /// </summary>
        private HwndSourceHook _hook;
        private HwndSource _source;
        /// <summary>
        /// Last item count reported by the session; it goes into the saved file name even if the
        /// aggregate was edited afterwards.
        /// </summary>
        private int CountSnapshot;

        // live state
        private string _lastAggregate = "";

        /// <summary>
        /// Raised with the session's new active flag after the HUD has updated its own start/stop
        /// button.
        /// </summary>
        public event EventHandler<bool> SessionActiveChanged;

        public AutoCopyHud()
        {
            InitializeComponent();

            // defaults
            DelimiterCombo.SelectedIndex = 0; // Tab
            // StartSession reads these controls each time it starts, so these are only the initial
            // choices.
            AppendToggle.IsChecked = true;
            SplitCheckbox.IsChecked = false;
            DedupCheckbox.IsChecked = false;
            MinLenCheckbox.IsChecked = false;
            // Only takes effect when MinLenCheckbox is checked and the text parses as an integer.
            MinLenBox.Text = "2";
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Caps the scroll area at work-area height minus 160, but never below 200: a 1040 work
            // area gives 880, a 300 one gives 200.
            try { ShellScroll.MaxHeight = Math.Max(200, SystemParameters.WorkArea.Height - 160); } catch { }
            // The window handle exists only once the window is loaded, so the hook and hotkeys are
            // set up here rather than in the constructor.
            _source = (HwndSource)PresentationSource.FromVisual(this);
            _hook = WndProc;
            _source.AddHook(_hook);
            IntPtr h = _source.Handle;
            try
            {
                // Return values are not checked; if a combination is already taken, that hotkey
                // does nothing while the on-screen buttons still work.
                RegisterHotKey(h, HK_TOGGLE, MOD_CONTROL | MOD_SHIFT, VK_C);
                RegisterHotKey(h, HK_UNDO, MOD_CONTROL | MOD_SHIFT, VK_Z);
            }
            catch { }

            LiveGroup.Visibility = Visibility.Collapsed;
            Counter.Text = "0 items • 0 chars";
            ClampToVirtualScreen();
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Silent stop still captures the aggregate but shows no toast while the window closes.
            StopSession(silent: true);
            if (_source != null)
            {
                try { UnregisterHotKey(_source.Handle, HK_TOGGLE); } catch { }
                try { UnregisterHotKey(_source.Handle, HK_UNDO); } catch { }
                _source.RemoveHook(_hook);
                _source = null;
            }
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            const int WM_HOTKEY = 0x0312;
            if (msg == WM_HOTKEY)
            {
                // For WM_HOTKEY, wParam carries the id given to RegisterHotKey.
                int id = wParam.ToInt32();
                // Hotkeys call the click handlers directly, so keyboard and button take the same
                // path; handled keeps the message from further processing.
                if (id == HK_TOGGLE) { StartStopBtn_Click(this, new RoutedEventArgs()); handled = true; }
                else if (id == HK_UNDO) { UndoBtn_Click(this, new RoutedEventArgs()); handled = true; }
            }
            return IntPtr.Zero;
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Check if click originated from a TEXT control (actual text input fields)
                System.Windows.DependencyObject src = e.OriginalSource as System.Windows.DependencyObject;
                bool isTextInputClick = false;
                
                // Walks up the visual parents from the element under the mouse and stops at the
                // first interactive or text element.
                while (src != null)
                {
                    // Text input controls and any other clickable control (allow them to handle the click)
                    if (src is System.Windows.Controls.TextBox || 
                        src is System.Windows.Controls.RichTextBox || 
                        src is System.Windows.Controls.Button || 
                        src is System.Windows.Controls.Primitives.ButtonBase ||
                        src is System.Windows.Controls.Primitives.ToggleButton ||
                        src is System.Windows.Controls.CheckBox ||
                        src is System.Windows.Controls.RadioButton ||
                        src is System.Windows.Controls.Slider ||
                        src is System.Windows.Controls.ComboBox ||
                        src is System.Windows.Controls.ListBox ||
                        src is System.Windows.Controls.Primitives.ScrollBar ||
                        src is System.Windows.Controls.Primitives.Thumb)
                    {
                        isTextInputClick = true;
                        break;
                    }

                    // Inner parts of text controls, matched by type name
                    string typeName = src.GetType().Name;
                    // These inner text-rendering classes are matched by type name rather than by a
                    // type check.
                    if (typeName == "TextBoxView" ||
                        typeName == "TextBoxLineDrawingVisual" ||
                        typeName == "Run" ||
                        typeName == "Paragraph" ||
                        typeName == "LineBreak")
                    {
                        isTextInputClick = true;
                        break;
                    }

                    // Format containers handle their own clicks
                    if (src is FENVETIA.UI.Containers.FormatContainer)
                    {
                        isTextInputClick = true;
                        break;
                    }

                    // Walk up the tree
                    try
                    {
                        // VisualTreeHelper.GetParent throws for objects that are not Visual or
                        // Visual3D; the catch ends the walk and the click is then treated as a
                        // drag.
                        src = System.Windows.Media.VisualTreeHelper.GetParent(src);
                    }
                    catch
                    {
                        break;
                    }
                }

                // If not a text input click, allow the window to be dragged
                if (!isTextInputClick)
                {
                    FENVETIA.Core.Utils.Logger.Log($"[Window_MouseLeftButtonDown] Clicked on window chrome - enabling DragMove");
                    // DragMove returns only when the mouse button is released, so the clamp runs
                    // on the dropped position; it throws if the left button is not down, which the
                    // outer catch logs.
                    this.DragMove();
                    ClampToVirtualScreen();
                }
                else
                {
                    FENVETIA.Core.Utils.Logger.Log($"[Window_MouseLeftButtonDown] Clicked on interactive control - NOT calling DragMove");
                }
            }
            catch (Exception ex) 
            { 
                FENVETIA.Core.Utils.Logger.Log($"[Window_MouseLeftButtonDown] Exception: {ex.Message}");
            }
        }

        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            try { ClampToVirtualScreen(); } catch { }
        }

        /// <summary>
        /// Pulls the window back inside the virtual screen with a 10-unit margin, checking left,
        /// top, right, then bottom, so for a window wider than the screen the right-edge rule wins.
        /// Example: virtual left 0, width 1920, window width 400 at Left 1700 gives 2100 &gt; 1920,
        /// so Left becomes 1510; Left -50 becomes 10.
        /// </summary>
        private void ClampToVirtualScreen()
        {
            double vl = SystemParameters.VirtualScreenLeft;
            double vt = SystemParameters.VirtualScreenTop;
            double vw = SystemParameters.VirtualScreenWidth;
            double vh = SystemParameters.VirtualScreenHeight;

            if (this.Left < vl) this.Left = vl + 10;
            if (this.Top < vt) this.Top = vt + 10;
            if (this.Left + this.Width > vl + vw) this.Left = vl + vw - this.Width - 10;
            if (this.Top + this.Height > vt + vh) this.Top = vt + vh - this.Height - 10;
        }

        private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // PreviewKeyDown tunnels, so Enter stops the session from anywhere in the window;
            // marking it handled keeps child controls from also handling the key.
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                StopSession(silent: false);
                e.Handled = true;
            }
        }

        private void StartStopBtn_Click(object sender, RoutedEventArgs e)
        {
            if (_session == null || !_session.IsActive) StartSession();
            else StopSession(false);
        }

        private void UndoBtn_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing before the first session exists.
            _session?.UndoLast();
        }

        private void ReverseBtn_Click(object sender, RoutedEventArgs e)
        {
            _session?.Reverse();
        }

        private void RestartBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_session != null && _session.IsActive)
                {
                    // The aggregate from this stop is discarded; _lastAggregate keeps its earlier
                    // value.
                    _session.Stop(out _);
                }

                // Disposing and clearing makes StartSession build a fresh session with no items,
                // configured from the current controls.
                _session?.Dispose();
                _session = null;

                StoppedGroup.Visibility = Visibility.Collapsed;
                LiveGroup.Visibility = Visibility.Collapsed;
                Counter.Text = "0 items • 0 chars";

                StartSession();
                Toast("Restarted");
            }
            catch (Exception ex)
            {
                Toast("Restart failed: " + ex.Message);
            }
        }

        private void CloseBtn_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void CopyAggregateBtn_Click(object sender, RoutedEventArgs e)
        {
            // Clipboard errors are swallowed, and the toast is shown either way.
            try { Clipboard.SetText(_lastAggregate ?? ""); } catch { }
            Toast("Aggregate copied");
        }

        private void SaveToFileBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var baseDir = FENVETIA.Core.Config.AppPaths.AppData;
                // Files go into an AutoCopiedTexts folder under DataRoot.Path, which
                // CreateDirectory makes if absent and leaves alone if present.
                var dir = System.IO.Path.Combine(FENVETIA.Core.Config.DataRoot.Path, "AutoCopiedTexts");
                Directory.CreateDirectory(dir);
                // Example: a session that last reported 12 items saves as
                // AutoCopy_<yyyyMMdd_HHmmss>_12_items.txt.
                string file = $"AutoCopy_{DateTime.Now:yyyyMMdd_HHmmss}_{CountSnapshot}_items.txt";
                var path = System.IO.Path.Combine(dir, file);
                var text = _lastAggregate ?? "";
                // UTF8Encoding(true) asks for a byte order mark; the write itself goes through
                // MediaVault.
                FENVETIA.Core.Security.MediaVault.WriteAllText(path, text, new UTF8Encoding(true));
                Toast("Saved: " + file);
            }
            catch (Exception ex)
            {
                Toast("Save failed: " + ex.Message);
            }
        }

        private void EditBtn_Click(object sender, RoutedEventArgs e)
        {
            // The editor starts from the current aggregate; nothing changes until Apply.
            EditorBox.Text = _lastAggregate ?? "";
            EditorBox.Visibility = Visibility.Visible;
            EditorButtons.Visibility = Visibility.Visible;
            ShellScroll.ScrollToEnd();
        }

        private void ApplyEditBtn_Click(object sender, RoutedEventArgs e)
        {
            // The edited text replaces the aggregate, so later copy, save and edit actions use it.
            _lastAggregate = EditorBox.Text ?? "";
            PreviewText.Text = PreviewOf(_lastAggregate);
            try { Clipboard.SetText(_lastAggregate); } catch { }
            EditorBox.Visibility = Visibility.Collapsed;
            EditorButtons.Visibility = Visibility.Collapsed;
            Toast("Edited aggregate copied");
        }

        private void CancelEditBtn_Click(object sender, RoutedEventArgs e)
        {
            EditorBox.Visibility = Visibility.Collapsed;
            EditorButtons.Visibility = Visibility.Collapsed;
        }

        private void DelimiterCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Index 4 maps to DelimKind.Custom in GetDelimKind; only then is the custom delimiter
            // box shown.
            CustomDelimBox.Visibility = DelimiterCombo.SelectedIndex == 4 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Only the label changes here; StartSession reads IsChecked for the actual order.
        /// </summary>
        private void AppendToggle_Checked(object sender, RoutedEventArgs e) => AppendToggle.Content = "Append (A→Z)";
        private void AppendToggle_Unchecked(object sender, RoutedEventArgs e) => AppendToggle.Content = "Prepend (Z←A)";

        // Session control
        private void StartSession()
        {
            // A session is created only when none exists and is given this window's Dispatcher.
            if (_session == null) _session = new AutoCopySession(this.Dispatcher);
            int minLen;
            // minLen is 0 when the checkbox is off or the text is not an integer ("abc" gives 0,
            // "3" gives 3); item and byte caps are fixed at 500 and 1,000,000.
            _session.Configure(
                append:   AppendToggle.IsChecked == true,
                splitMultiline: SplitCheckbox.IsChecked == true,
                dedup:      DedupCheckbox.IsChecked == true,
                minLen:     MinLenCheckbox.IsChecked == true && int.TryParse(MinLenBox.Text, out minLen) ? minLen : 0,
                delim:      GetDelimKind(),
                customDelimiter: CustomDelimBox.Text ?? "",
                maxItems: 500,
                maxBytes: 1000000
            );

            // Removing before adding keeps repeated starts on the same session from attaching each
            // handler twice.
            _session.ActiveChanged -= OnActiveChanged;
            _session.ActiveChanged += OnActiveChanged;

            _session.StatsChanged -= OnStatsChanged;
            _session.StatsChanged += OnStatsChanged;

            _session.Start();
        }

        private void StopSession(bool silent)
        {
            // Without an active session, nothing is stopped and _lastAggregate is left as it was.
            if (_session == null || !_session.IsActive) return;

            _session.Stop(out var aggregate);
            _lastAggregate = aggregate ?? "";
            PreviewText.Text = PreviewOf(_lastAggregate);
            StoppedGroup.Visibility = Visibility.Visible;
            LiveGroup.Visibility = Visibility.Collapsed;
            if (!silent) Toast("Stopped • Aggregate ready");
        }

        private AutoCopySession.DelimKind GetDelimKind()
        {
            // Follows the combo's item order; any other index, including -1 for no selection,
            // falls back to Tab.
            switch (DelimiterCombo.SelectedIndex)
            {
                case 0: return AutoCopySession.DelimKind.Tab;
                case 1: return AutoCopySession.DelimKind.CommaCsv;
                case 2: return AutoCopySession.DelimKind.Space;
                case 3: return AutoCopySession.DelimKind.NewLine;
                case 4: return AutoCopySession.DelimKind.Custom;
            }
            return AutoCopySession.DelimKind.Tab;
        }

        private void OnActiveChanged(bool active)
        {
            // Update UI state
            if (active)
            {
                StartStopBtn.Content = "STOP AUTO COPY";
                StartStopBtn.Foreground = System.Windows.Media.Brushes.Red;
                StartStopBtn.FontWeight = FontWeights.Bold;
                ToastText.Text = "";
                LiveGroup.Visibility = Visibility.Visible;
                StoppedGroup.Visibility = Visibility.Collapsed;
            }
            else
            {
                // On deactivation only the button is reset; StopSession or Restart decide which
                // group is shown.
                StartStopBtn.Content = "START";
                // ClearValue drops the local values so the button goes back to its style or
                // default foreground and weight.
                StartStopBtn.ClearValue(System.Windows.Controls.Control.ForegroundProperty);
                StartStopBtn.ClearValue(System.Windows.Controls.Control.FontWeightProperty);
            }

            // bubble to caller
            SessionActiveChanged?.Invoke(this, active);
        }

        /// <summary>
        /// last3 is read oldest first from its end: {"a","b"} leaves Last1 empty, Last2 "a" and
        /// Last3 "b".
        /// </summary>
        private void OnStatsChanged(int count, int chars, string[] last3, string toast)
        {
            CountSnapshot = count;
            Counter.Text = $"{count} items • {chars} chars";

            // update last-3 boxes
            Last1.Text = last3.Length >= 3 ? last3[last3.Length - 3] : "";
            Last2.Text = last3.Length >= 2 ? last3[last3.Length - 2] : "";
            Last3.Text = last3.Length >= 1 ? last3[last3.Length - 1] : "";
            // This only ever reveals the live group; hiding it is left to Window_Loaded, Restart
            // and StopSession.
            LiveGroup.Visibility = (count > 0) ? Visibility.Visible : LiveGroup.Visibility;

            if (!string.IsNullOrWhiteSpace(toast)) Toast(toast);
        }

        // helpers
        private string PreviewOf(string agg)
        {
            // Up to 220 characters are shown whole; longer text shows the first 200, an ellipsis,
            // then the last 20, so a 500-character aggregate shows characters 0–199 and 480–499.
            if (string.IsNullOrEmpty(agg)) return "(empty)";
            if (agg.Length <= 220) return agg;
            string head = agg.Substring(0, 200);
            string tail = agg.Substring(Math.Max(agg.Length - 20, 0));
            return head + " … " + tail;
        }

        /// <summary>
        /// async void lets callers carry on at once; the message clears itself 1.2 seconds later.
        /// </summary>
        private async void Toast(string msg)
        {
            ToastText.Text = msg ?? "";
            ToastText.Foreground = Brushes.SeaGreen;
            await System.Threading.Tasks.Task.Delay(1200);
            ToastText.Text = "";
        }
    }
}
