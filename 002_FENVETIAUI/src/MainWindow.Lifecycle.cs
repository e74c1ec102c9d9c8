/*
 * Handles the main window's close and several small UI behaviours. On close, pending edits must be
 * committed first; then window geometry, toggle states, grid click counts, container order and
 * other settings are copied into the shared _ui object and saved. Clipboard change notifications
 * restart a debounce timer, so a burst of changes produces one automatic capture through the same
 * CaptureClipboardAsync path the Save button uses. Feedback helpers set a lime background and
 * restore it from a one-shot DispatcherTimer. Marking a saved format gives the Latest button an
 * amber edge, which its click handler clears after expanding the matching container.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using FENVETIA.Core;
using FENVETIA.Core.Utils;
using FENVETIA.UI.Containers;
using FENVETIA.UI.Controls;
using FENVETIA.UI.Models;
using FENVETIA.UI.Services;

namespace FENVETIA.UI
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        #region Secure file wipe
        // Overwrites a file with random bytes before deleting it.
        private static void WipeFile(string path)
        {
            // Any failure is logged with the full path and swallowed, so callers are not told
            // whether the wipe happened.
            try
            {
                // A missing file returns quietly, before anything is logged.
                if (!File.Exists(path)) return;
                // The length is read once, before the stream opens, and the overwrite loop covers
                // exactly this many bytes.
                long length = new FileInfo(path).Length;
                // FileMode.Open with write access does not truncate, so the random bytes replace
                // the contents in place. FileShare.None keeps other handles out while this
                // happens.
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.None))
                {
                    var buffer = new byte[65536];
                    long written = 0;
                    // For a 100000-byte file, the first pass writes 65536 bytes and the second
                    // writes 34464. The counter then reads 131072 and the loop ends; the overshoot
                    // only affects the exit test.
                    while (written < length)
                    {
                        RandomNumberGenerator.Fill(buffer);
                        fs.Write(buffer, 0, (int)Math.Min(buffer.Length, length - written));
                        written += buffer.Length;
                    }
                    // Flush(true) asks the OS to push buffered writes to disk before the delete,
                    // so the random bytes reach storage and not just a cache.
                    fs.Flush(true);
                }
                File.Delete(path);
                Logger.Log("[StoreCrypto] wiped " + Path.GetFileName(path));
            }
            catch (Exception ex) { Logger.Log("[StoreCrypto] could not wipe " + path + ": " + ex.Message); }
        }
        #endregion

        #region Window lifecycle
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // If committing fails or is declined, the close is cancelled and no state is saved.
            if (!CommitAllEditableBeforeLeaving("app close", true)) { e.Cancel = true; return; }
            try
            {
                // Unwire the size handler so SizeChanged firing during Close() can't
                // overwrite _ui before the close state is captured.
                SizeChanged -= MainWindow_SizeChanged;

                // Geometry is taken here, after SizeChanged is unwired, so a late resize cannot
                // replace these values.
                _ui.WindowLeft = Left;
                _ui.WindowTop = Top;
                _ui.WindowWidth = Width;
                _ui.WindowHeight = Height;
                _ui.FreezeOn = FreezeBtn.IsChecked == true;
                _ui.AutoSaveOn = AutoSaveToggle.IsChecked == true;
                // Counts are keyed by label, so buttons sharing a label leave only the last one's
                // count.
                foreach (var l in _gridButtons) _ui.GridClickCounts[l.Label] = l.ClickCount;
                _ui.CCOrder = _live.Keys.ToList();
                // When no container has focus, "TXT" is stored.
                _ui.LastFocusedFormat = _focusedContainer?.Format.ToString() ?? "TXT";
                _ui.AssistanceEnabled = AssistanceEnabled;
                _ui.LoggingEnabled = Logger.Enabled;
                // Only the first 200 mappings are kept in the saved state.
                _ui.GridMappings = _ui.GridMappings.Take(200).ToList();
                _ui.AuxAreasCollapsed = ViewToggleBtn.IsChecked == true;
                // Any exception while gathering or saving is swallowed and e.Cancel stays false,
                // so the window still closes.
                PersistenceService.Save(_ui);
                SaveWindowPositionToTextFile();
            }
            catch (Exception)
            {
            }
        }
        #endregion

        #region Monitor handlers
        /// <summary>
        /// Clipboard change handler: debounces changes and then captures the clipboard.
        /// </summary>
        private void MonitorOnClipboardChanged(object sender, EventArgs e)
        {
            // Auto-save: debounce (a drag fires many times) and drop through the
            // same capture path as the Save button.
            if (_autoSaveDebounce == null)
            {
                // The timer is created on the first change and reused for every later one.
                _autoSaveDebounce = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(AutoSaveQuietMs) };
                // Stopping inside Tick makes each quiet period fire one capture; userInitiated
                // false marks it as automatic rather than a button press.
                _autoSaveDebounce.Tick += async (_, __) => { _autoSaveDebounce.Stop(); await CaptureClipboardAsync(userInitiated: false); };
            }
            // Stop then Start restarts the interval. With a 500 ms quiet time, changes at 0, 100
            // and 200 ms give a single capture at about 700 ms.
            _autoSaveDebounce.Stop();
            _autoSaveDebounce.Start();
        }
        #endregion

        #region Window state events
        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            // Only text on the clipboard at activation is reported to _idle.
            if (System.Windows.Clipboard.ContainsText())
                _idle.NotifyPaste();
        }
        #endregion

        #region Menu / help button handlers
        private void OnExit(object sender, RoutedEventArgs e) => Close();

        private void OnAbout(object sender, RoutedEventArgs e)
        {
            // The version shows three components. If GetName().Version is null, the ?. leaves that
            // part of the text empty.
            KolateMessageBox.Show(
                $"Kolate — Visual Clipboard & Information Workspace\nVersion {System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3)}\n\nA powerful clipboard history and management tool.\nCreated by \nR T Morrow",
                "About Kolate",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        #endregion

        #region Visual tree helpers
        /// <summary>
        /// Depth-first and lazy: a matching child is yielded before its descendants, and matches
        /// nested inside matches are yielded too. The root itself is never yielded, and a null root
        /// gives an empty sequence.
        /// </summary>
        private static IEnumerable<T> FindVisualChildren<T>(DependencyObject depObj) where T : DependencyObject
        {
            if (depObj is null) yield break;
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(depObj, i);
                if (child is T t) yield return t;
                foreach (T c in FindVisualChildren<T>(child))
                    yield return c;
            }
        }
        #endregion

        #region Save / capture UI helpers
        /// <summary>
        /// Forwards to the Save handler with SaveButton as sender, so both buttons share one
        /// capture path.
        /// </summary>
        private void BtnSaveCbProxy_Click(object sender, RoutedEventArgs e)
            => SaveButton_Click(SaveButton, e);

        // Flash of the CURRENT ENTRY window (the expanded window itself), deliberately
        // wider than the tiny button feedback so the save reads as a visible state change.
        private void FlashCurrentEntry()
        {
            try
            {
                // Without the card there is nothing to flash and no timer is started.
                if (CurrentEntryCard == null) return;
                CurrentEntryCard.Background = FlashLime;
                var t = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(750) };
                t.Tick += (_, __) =>
                {
                    t.Stop();
                    // ClearValue drops the local lime value, so the background comes from the
                    // style or theme again rather than from a saved brush.
                    CurrentEntryCard.ClearValue(System.Windows.Controls.Border.BackgroundProperty);
                };
                t.Start();
            }
            catch { }
        }

        // Flash of the session field when its page fills and the lock lets go, so the next
        // session choice is noticed; the themed background comes back after 750 ms.
        private void FlashSessionField()
        {
            try
            {
                SessionBox.Background = FlashLime;
                var t = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(750) };
                // UpdateSessionBoxAppearance, not a stored brush, decides the background after the
                // flash.
                t.Tick += (_, __) => { t.Stop(); UpdateSessionBoxAppearance(); };
                t.Start();
            }
            catch { }
        }

        // Saturated lime used for click-feedback flashes.
        private static readonly System.Windows.Media.Brush FlashLime =
            new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(57, 255, 20));

        // Briefly flashes a button (lime by default) for ~250ms, optionally swapping its
        // label, then restores its original background and content.
        private void FlashButton(System.Windows.Controls.Primitives.ButtonBase btn, string tempLabel = null, System.Windows.Media.Brush colour = null)
        {
            try
            {
                if (btn == null) return;
                // The original background and content are captured before any change so the timer
                // can put them back.
                var origBg = btn.Background;
                var origContent = btn.Content;
                // Lime by default; an explicit colour overrides it.
                btn.Background = colour ?? FlashLime;
                if (tempLabel != null) btn.Content = tempLabel;
                var t = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
                // Content is restored only when a temporary label replaced it.
                t.Tick += (_, __) => { t.Stop(); btn.Background = origBg; if (tempLabel != null) btn.Content = origContent; };
                t.Start();
            }
            catch { }
        }

        // Pending-view indication: amber border on the Latest button until its jump is used.
        private static readonly System.Windows.Media.Brush _amberBrush =
            new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 176, 0));

        private void MarkLatestSavedFormat(string fmt)
        {
            try
            {
                // A blank format is ignored and the previously marked format stays.
                if (string.IsNullOrWhiteSpace(fmt)) return;
                _latestSavedFormat = fmt;
                if (LatestFormatBtn is not null)
                {
                    LatestFormatBtn.Content = fmt;
                    // The button takes the format's colour, and the text colour is chosen by that
                    // colour's darkness to stay readable.
                    var brush = FormatColors.Get(fmt);
                    LatestFormatBtn.Background = brush;
                    LatestFormatBtn.Foreground = FormatColors.IsDark(brush) ? System.Windows.Media.Brushes.White : System.Windows.Media.Brushes.Black;
                    LatestFormatBtn.BorderBrush = _amberBrush;
                    LatestFormatBtn.BorderThickness = new System.Windows.Thickness(2.5);
                    // Tag "pending" records the unviewed state; the click handler resets it to
                    // null.
                    LatestFormatBtn.Tag = "pending";
                }
            }
            catch (Exception ex) { Logger.Log("[LatestFormat] mark failed: " + ex.Message); }
        }

        private void LatestFormatBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(_latestSavedFormat))
                { StatusStrip.Text = "No format has been saved yet."; return; }
                // Any expanded container is collapsed first so only the target ends up expanded;
                // failures here are ignored so the jump still proceeds.
                if (_expandedContainer is not null)
                {
                    try { _expandedContainer.SetExpanded(false); CC_ExpandRequested(_expandedContainer, false); } catch { }
                }
                // The first container whose format tag matches the saved format, ignoring case, is
                // used.
                var target = CCCollection.FirstOrDefault(c =>
                    string.Equals(c.Format.Tag(), _latestSavedFormat, StringComparison.OrdinalIgnoreCase));
                // The amber edge stays in place when no matching container exists, so the pending
                // state survives until a jump succeeds.
                if (target is null)
                { StatusStrip.Text = _latestSavedFormat + ": container not on the deck yet."; return; }
                FocusContainerOnly(target);
                target.SetExpanded(true);
                CC_ExpandRequested(target, true);
                // Viewing the pending save counts as the jump: clear the amber edge.
                LatestFormatBtn.ClearValue(System.Windows.Controls.Control.BorderBrushProperty);
                LatestFormatBtn.ClearValue(System.Windows.Controls.Control.BorderThicknessProperty);
                LatestFormatBtn.Tag = null;
                StatusStrip.Text = "Showing latest saved format: " + _latestSavedFormat;
            }
            catch (Exception ex) { Logger.Log("[LatestFormat] click failed: " + ex.Message); StatusStrip.Text = "Latest-format jump failed: " + ex.Message; }
        }

        /// <summary>
        /// Passing true marks this capture as user-initiated, unlike the debounced one, which
        /// passes false.
        /// </summary>
        private async void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // One source of truth for every capture: the monitor entry point.
            await CaptureClipboardAsync(true, null);
        }
        #endregion
    }
}
