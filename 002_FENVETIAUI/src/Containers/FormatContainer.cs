/*
 * Adds the extended navigation strip to the container: first/last jumps, go-to-page, timed
 * auto-advance, and a text scan that walks pages until the visible content matches a query. On
 * session-paged formats, jumps go through GoToSessionPage, which selects the page in the selector
 * and lets its selection handler do the recall. MIDI jumps move the grid directly with
 * MidiPageStep behind the nav gate. Auto-advance and scan share one DispatcherTimer whose ticks
 * call the ordinary Next/Prev click handlers, so each step passes the same leave guard and nav
 * gate as a manual click. While a run is active, every navigation control except Stop is disabled,
 * and window-level input hooks end the run on any other click or key.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using FENVETIA.Core;
using FENVETIA.Core.Capture;
using FENVETIA.Core.Security;
using FENVETIA.Core.Services;
using FENVETIA.Core.Utils;
using FENVETIA.UI.Config;
using FENVETIA.UI.Helpers;
using FENVETIA.UI.Preview;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using KeyEventHandler = System.Windows.Input.KeyEventHandler;
using RichTextBox = System.Windows.Controls.RichTextBox;
using TextBox = System.Windows.Controls.TextBox;

namespace FENVETIA.UI.Containers
{
    public partial class FormatContainer : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Number of navigation views; ViewCycleButton steps through 1..NavMaxView and then wraps
        /// back to 1.
        /// </summary>
        private const int NavMaxView = 4;
        /// <summary>
        /// Fixed tick interval used only in scan mode; the delay combo governs plain auto-advance.
        /// </summary>
        private const double ScanStepSeconds = 0.6;

        /// <summary>
        /// 1 is the basic view; each higher value reveals one more NavView panel in addition to the
        /// ones already shown.
        /// </summary>
        private int _navView = 1;
        /// <summary>
        /// +1 steps forward through NextBtn_Click, -1 steps backward through PrevBtn_Click.
        /// </summary>
        private int _autoDir = 1;
        /// <summary>
        /// Created fresh by each StartAuto and set to null by StopAuto, so a non-null value means a
        /// run was started and has not been torn down yet.
        /// </summary>
        private DispatcherTimer _autoTimer;
        /// <summary>
        /// True from StartAuto until StopAuto. While it is set, the jump buttons return at once,
        /// and the scan resume timer checks it before restarting the run timer.
        /// </summary>
        private bool _autoRunning;
        /// <summary>
        /// Set only for runs started from the search button; it turns on the per-tick match test
        /// and the pause on a hit.
        /// </summary>
        private bool _scanMode;
        /// <summary>
        /// The nav combos are filled lazily on the first view-cycle click. Until then the readers
        /// below fall back to their built-in defaults.
        /// </summary>
        private bool _navComboSeeded;

        /// <summary>
        /// Created per flash and stopped and cleared by RestoreFlashBorder, which its own tick also
        /// calls.
        /// </summary>
        private DispatcherTimer _flashTimer;
        /// <summary>
        /// Brush and thickness saved before the lime border is painted, so RestoreFlashBorder can
        /// put back whatever was there, including the active or focus colours.
        /// </summary>
        private Brush _flashPrevBrush;
        private Thickness _flashPrevThickness;
        /// <summary>
        /// True only while the lime border is showing; RestoreFlashBorder writes the saved border
        /// back only when this is set.
        /// </summary>
        private bool _flashActive;

        /// <summary>
        /// Runs once per container. Delay values are seconds. "STOP" in the pause list makes a scan
        /// halt on its first match instead of pausing.
        /// </summary>
        private void EnsureNavCombosSeeded()
        {
            if (_navComboSeeded) return;
            _navComboSeeded = true;

            if (NavDelayCombo != null)
            {
                NavDelayCombo.ItemsSource = new[] { "2", "5", "10", "15", "30", "60", "120", "300" };
                NavDelayCombo.Text = "5";
            }
            if (NavSearchModeCombo != null)
            {
                NavSearchModeCombo.ItemsSource = new[] { "AND", "OR" };
                NavSearchModeCombo.SelectedIndex = 0;
            }
            if (NavSearchPauseCombo != null)
            {
                NavSearchPauseCombo.ItemsSource = new[] { "5", "10", "15", "30", "STOP" };
                NavSearchPauseCombo.Text = "10";
            }
        }

        private void ViewCycleButton_Click(object sender, RoutedEventArgs e)
        {
            EnsureNavCombosSeeded();
            // Wraps after the last view: 4 goes to 1, any other value goes up by one.
            _navView = _navView >= NavMaxView ? 1 : _navView + 1;
            ApplyNavView();
            Logger.Log($"[FC.Nav] {Format.Tag()}: view → {_navView}/{NavMaxView}");
        }

        /// <summary>
        /// Panels are revealed cumulatively: view 3 shows NavView2 and NavView3, and view 1 hides
        /// all three.
        /// </summary>
        private void ApplyNavView()
        {
            if (NavView2 != null) NavView2.Visibility = _navView >= 2 ? Visibility.Visible : Visibility.Collapsed;
            if (NavView3 != null) NavView3.Visibility = _navView >= 3 ? Visibility.Visible : Visibility.Collapsed;
            if (NavView4 != null) NavView4.Visibility = _navView >= 4 ? Visibility.Visible : Visibility.Collapsed;
            if (ViewCycleButton != null)
            {
                ViewCycleButton.ToolTip = $"Navigation view {_navView} of {NavMaxView} — click to reveal more (Jump, Auto-advance, Search), then it cycles back to the basic view.";
            }
        }

        /// <summary>
        /// Ignored while auto-advance runs. For MIDI, int.MinValue / 2 is a delta so large that
        /// MidiPageStep clamps it to page index 0, and halving it keeps current + delta from
        /// overflowing. Other formats jump to the lowest stored page number through the selector.
        /// </summary>
        private void NavFirstBtn_Click(object sender, RoutedEventArgs e)
        {
            if (_autoRunning) return;
            if (Format == ClipboardFormat.Midi)
            {
                if (!BeginNavGate("First jump")) return;
                Logger.Log("[FC.Nav] MIDI: JUMP first (virtual pager)");
                MidiPageStep(int.MinValue / 2);
                return;
            }
            if (_sessionPageNumbers.Count == 0) return;
            int first = _sessionPageNumbers.First();
            Logger.Log($"[FC.Nav] {Format.Tag()}: JUMP first → page {first}");
            GoToSessionPage(first);
        }

        /// <summary>
        /// Mirrors NavFirstBtn_Click. int.MaxValue / 2 clamps to the grid's last page without
        /// overflowing when it is added to the current index.
        /// </summary>
        private void NavLastBtn_Click(object sender, RoutedEventArgs e)
        {
            if (_autoRunning) return;
            if (Format == ClipboardFormat.Midi)
            {
                if (!BeginNavGate("Last jump")) return;
                Logger.Log("[FC.Nav] MIDI: JUMP last (virtual pager)");
                MidiPageStep(int.MaxValue / 2);
                return;
            }
            if (_sessionPageNumbers.Count == 0) return;
            int last = _sessionPageNumbers.Last();
            Logger.Log($"[FC.Nav] {Format.Tag()}: JUMP last → page {last}");
            GoToSessionPage(last);
        }

        private void NavJumpBtn_Click(object sender, RoutedEventArgs e)
        {
            DoJump();
        }

        /// <summary>
        /// Enter in the box jumps just as the button does; marking the key handled keeps it from
        /// reaching other key handlers.
        /// </summary>
        private void NavJumpBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                DoJump();
                e.Handled = true;
            }
        }

        /// <summary>
        /// The box holds a page number, not a list position. For MIDI the number is 1-based, while
        /// the grid index is 0-based: page 5 with the grid on index 1 gives delta 5 - 1 - 1 = 3,
        /// which lands on index 4. For session formats the number must be one of the stored page
        /// numbers, so with pages [2, 5, 9] a request for 3 is rejected even though it lies between
        /// 2 and 9.
        /// </summary>
        private void DoJump()
        {
            if (_autoRunning) return;
            if (NavJumpBox == null) return;

            if (!int.TryParse(NavJumpBox.Text?.Trim(), out int page))
            {
                StatusMessageRequested?.Invoke(this, "Enter a page number to jump to.");
                return;
            }

            if (Format == ClipboardFormat.Midi)
            {
                MidiGroupPreview grid = FindMidiGrid();
                if (grid == null)
                {
                    StatusMessageRequested?.Invoke(this, "No MIDI grid to page.");
                    return;
                }
                // PageCount is floored at 1, so an empty grid still reports the range 1–1.
                int pageCount = Math.Max(1, grid.PageCount);
                if (page < 1 || page > pageCount)
                {
                    StatusMessageRequested?.Invoke(this, $"Page {page} is out of range (1–{pageCount}).");
                    return;
                }
                if (!BeginNavGate($"Go-to page {page}")) return;
                Logger.Log($"[FC.Nav] MIDI: JUMP to page {page} (virtual pager)");
                MidiPageStep(page - 1 - grid.CurrentPageIndex);
                return;
            }

            if (!_sessionPageNumbers.Contains(page))
            {
                // The bounds come from the sorted page list; 0–0 is shown when the session has no
                // pages.
                int first = _sessionPageNumbers.Any() ? _sessionPageNumbers.First() : 0;
                int last = _sessionPageNumbers.Any() ? _sessionPageNumbers.Last() : 0;
                StatusMessageRequested?.Invoke(this, $"Page {page} is out of range ({first}–{last}).");
                return;
            }
            Logger.Log($"[FC.Nav] {Format.Tag()}: JUMP to page {page}");
            GoToSessionPage(page);
        }

        private void NavAutoNextBtn_Click(object sender, RoutedEventArgs e)
        {
            StartAuto(1, false);
        }

        private void NavAutoPrevBtn_Click(object sender, RoutedEventArgs e)
        {
            StartAuto(-1, false);
        }

        private void NavAutoStopBtn_Click(object sender, RoutedEventArgs e)
        {
            StopAuto("Stop button");
        }

        /// <summary>
        /// Reads whatever is typed or picked. Text that does not parse, or is negative, gives 5
        /// seconds. Zero is accepted here and raised to 0.2 s by StartAuto.
        /// </summary>
        private double CurrentDelaySeconds()
        {
            if (NavDelayCombo != null && double.TryParse(NavDelayCombo.Text?.Trim(), out double seconds) && seconds >= 0)
            {
                return seconds;
            }
            return 5;
        }

        /// <summary>
        /// Needs at least two session pages, so MIDI and other formats outside session paging never
        /// auto-advance, because their page list stays empty. A second start is refused while a run
        /// is active. The flags and control lockout are set before the timer starts, so the first
        /// tick already sees a running state.
        /// </summary>
        private void StartAuto(int dir, bool scan)
        {
            if (_autoRunning) return;
            if (_sessionPageNumbers.Count < 2)
            {
                StatusMessageRequested?.Invoke(this, "Only one page — nothing to auto-advance.");
                return;
            }

            _autoDir = dir;
            _scanMode = scan;
            _autoRunning = true;
            SetNavArbitration(true);
            HookStopOnInput(true);

            // Example: a delay of "0" gives max(0.2, 0) = 0.2 s per step. Scanning always uses 0.6
            // s.
            double step = scan ? ScanStepSeconds : Math.Max(0.2, CurrentDelaySeconds());
            _autoTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(step) };
            _autoTimer.Tick += AutoTick;
            Logger.Log($"[FC.Nav] {Format.Tag()}: AUTO start dir={(dir > 0 ? "fwd" : "back")} scan={scan} step={step}s (pause-on-hit only when scanning) from page {CurrentPageNumber}");
            _autoTimer.Start();
        }

        /// <summary>
        /// Bounds are checked before stepping, so a run started on the last page stops on its first
        /// tick without moving. The step goes through NextBtn_Click or PrevBtn_Click. If the leave
        /// guard cancels or the nav gate is still open, the page stays put and the next tick tries
        /// again.
        /// </summary>
        private void AutoTick(object sender, EventArgs e)
        {
            try
            {
                int index = _currentPageIndex;
                if (_autoDir > 0 ? index >= _sessionPageNumbers.Count - 1 : index <= 0)
                {
                    StopAuto("reached " + (_autoDir > 0 ? "last page" : "first page"));
                    return;
                }

                if (_autoDir > 0)
                    NextBtn_Click(NextButton, new RoutedEventArgs());
                else
                    PrevBtn_Click(PrevButton, new RoutedEventArgs());

                Logger.Log($"[FC.Nav] {Format.Tag()}: AUTO step → page {CurrentPageNumber} (index {_currentPageIndex})");

                // The match test runs on the page just reached. The run timer stays stopped during
                // the pause, and a one-shot timer restarts it only if nothing stopped the run in
                // the meantime.
                if (_scanMode && PageMatchesSearch())
                {
                    _autoTimer.Stop();
                    double pause = CurrentSearchPauseSecondsOrStop();
                    // -1 is how CurrentSearchPauseSecondsOrStop reports the "STOP" choice.
                    if (pause < 0)
                    {
                        Logger.Log($"[FC.Nav] {Format.Tag()}: SCAN MATCH on page {CurrentPageNumber} — STOP (pause=STOP)");
                        ShowMatchToast($"Match found on page {CurrentPageNumber} — scan stopped.");
                        StatusMessageRequested?.Invoke(this, $"Match on page {CurrentPageNumber} — scan stopped.");
                        StopAuto("match found");
                        return;
                    }

                    Logger.Log($"[FC.Nav] {Format.Tag()}: SCAN MATCH on page {CurrentPageNumber} — pausing {pause}s (lime flash)");
                    ShowMatchToast($"Match found on page {CurrentPageNumber} — pausing {pause}s.");
                    StatusMessageRequested?.Invoke(this, $"Match on page {CurrentPageNumber} — pausing {pause}s.");
                    FlashMatchBorder(pause);

                    var resume = new DispatcherTimer { Interval = TimeSpan.FromSeconds(pause) };
                    resume.Tick += (_, __) =>
                    {
                        resume.Stop();
                        if (_autoRunning) _autoTimer.Start();
                    };
                    resume.Start();
                }
            }
            catch (Exception ex)
            {
                Logger.Log("[FC.Nav] AUTO tick error: " + ex.Message);
                StopAuto("error");
            }
        }

        /// <summary>
        /// Repeated calls return early, because the first call leaves the flag off and the timer
        /// null. Teardown restores the border, removes the window hooks and releases the controls;
        /// releasing them recomputes Prev/Next from the current page.
        /// </summary>
        private void StopAuto(string reason)
        {
            if (!_autoRunning && _autoTimer == null) return;

            _autoRunning = false;
            _scanMode = false;
            try { _autoTimer?.Stop(); } catch { }
            _autoTimer = null;
            RestoreFlashBorder();
            HookStopOnInput(false);
            SetNavArbitration(false);
            Logger.Log($"[FC.Nav] {Format.Tag()}: AUTO/SCAN stopped ({reason}) at page {CurrentPageNumber}");
            StatusMessageRequested?.Invoke(this, "Scan stopped (" + reason + ").");
        }

        /// <summary>
        /// Scans always run forward from the current page.
        /// </summary>
        private void NavSearchBtn_Click(object sender, RoutedEventArgs e)
        {
            if ((NavSearchBox?.Text?.Trim() ?? "").Length == 0)
            {
                StatusMessageRequested?.Invoke(this, "Type text to scan for (use AND / OR between terms).");
                return;
            }
            StartAuto(1, true);
        }

        /// <summary>
        /// AND/OR words, commas and any whitespace act only as separators; the mode combo decides
        /// whether all terms or any term must appear. Example: "cat AND dog, fish" yields the terms
        /// cat, dog and fish, and in AND mode all three must occur somewhere in the haystack,
        /// ignoring case. A query made only of separators yields no terms and never matches.
        /// Because any whitespace splits, a multi-word phrase is tested word by word.
        /// </summary>
        private bool PageMatchesSearch()
        {
            string query = NavSearchBox?.Text?.Trim() ?? "";
            if (query.Length == 0) return false;

            // SelectedItem takes priority over typed text; an unseeded combo defaults to AND.
            string mode = NavSearchModeCombo?.SelectedItem?.ToString() ?? NavSearchModeCombo?.Text ?? "AND";
            bool matchAll = mode.Equals("AND", StringComparison.OrdinalIgnoreCase);

            string[] terms = Regex.Split(query, @"\s*(?:,|\bAND\b|\bOR\b|\s)\s*", RegexOptions.IgnoreCase)
                .Select(t => t.Trim())
                .Where(t => t.Length > 0)
                .ToArray();
            if (terms.Length == 0) return false;

            string hay = BuildPageHaystack();
            Logger.Log($"[FC.Nav] {Format.Tag()}: scan test page {CurrentPageNumber} — searchable chars={hay.Length}");

            return matchAll
                ? terms.All(t => hay.IndexOf(t, StringComparison.OrdinalIgnoreCase) >= 0)
                : terms.Any(t => hay.IndexOf(t, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Returns -1 for "STOP" in any case, the parsed number of seconds when it is positive, and
        /// 10 for anything else, including 0.
        /// </summary>
        private double CurrentSearchPauseSecondsOrStop()
        {
            string text = NavSearchPauseCombo?.Text?.Trim() ?? "";
            if (text.Equals("STOP", StringComparison.OrdinalIgnoreCase)) return -1;
            if (double.TryParse(text, out double seconds) && seconds > 0) return seconds;
            return 10;
        }

        /// <summary>
        /// Gathers everything a user could see or recognise on the page into one string: title,
        /// summary, file names, display name, on-screen text and, for textual formats, the raw
        /// content. Each source has its own try block, so a failure in one still leaves the others
        /// searchable.
        /// </summary>
        private string BuildPageHaystack()
        {
            var sb = new StringBuilder();
            sb.Append(CurrentTitle).Append(' ').Append(CurrentSummary).Append(' ');

            try
            {
                string path = _currentPayload?.FilePath;
                if (!string.IsNullOrWhiteSpace(path))
                {
                    // Both the full file name and the stem are added, for example "notes.txt" and
                    // "notes".
                    string fileName = System.IO.Path.GetFileName(path);
                    string stem = System.IO.Path.GetFileNameWithoutExtension(path);
                    sb.Append(' ').Append(fileName).Append(' ').Append(stem);
                    string display = DisplayNameMap.Get(path);
                    if (!string.IsNullOrWhiteSpace(display)) sb.Append(' ').Append(display);
                }
            }
            catch { }

            try
            {
                if (PreviewHost?.Content is DependencyObject content)
                {
                    string text = ExtractText(content);
                    if (!string.IsNullOrEmpty(text)) sb.Append(' ').Append(text);
                }
            }
            catch { }

            try
            {
                if (_currentPayload != null)
                {
                    // Extensions are compared in lower case and without a leading dot.
                    string ext = (_currentPayload.Extension ?? "").ToLowerInvariant();
                    bool isTextual;
                    switch (ext)
                    {
                        case "txt":
                        case "htm":
                        case "rtf":
                        case "url":
                        case "csv":
                        case "xml":
                        case "svg":
                        case "html":
                        case "json":
                        case "md":
                            isTextual = true;
                            break;
                        default:
                            isTextual = false;
                            break;
                    }

                    if (isTextual)
                    {
                        // In-memory bytes are used first; the file is read only when there are
                        // none. The bytes are decoded as UTF-8 whatever the payload's own encoding
                        // is.
                        byte[] bytes = _currentPayload.Bytes;
                        if (bytes != null && bytes.Length > 0)
                        {
                            sb.Append(' ').Append(Encoding.UTF8.GetString(bytes));
                        }
                        else if (!string.IsNullOrWhiteSpace(_currentPayload.FilePath) && System.IO.File.Exists(_currentPayload.FilePath))
                        {
                            sb.Append(' ').Append(MediaVault.ReadAllText(_currentPayload.FilePath));
                        }
                    }
                }
            }
            catch { }

            return sb.ToString();
        }

        /// <summary>
        /// Searches the visual tree depth-first. A text control with non-empty text returns that
        /// text and stops the descent. An empty RichTextBox, or any other element, yields the
        /// space-joined text of its children. If an element yields no text from its visual children
        /// but is a ContentControl whose content is a DependencyObject, that content is searched
        /// directly, which covers content not yet realised in the visual tree.
        /// </summary>
        private static string ExtractText(DependencyObject node)
        {
            switch (node)
            {
                case TextBox textBox when !string.IsNullOrEmpty(textBox.Text):
                    return textBox.Text;
                case TextBlock textBlock when !string.IsNullOrEmpty(textBlock.Text):
                    return textBlock.Text;
                case RichTextBox richTextBox:
                    {
                        var range = new System.Windows.Documents.TextRange(richTextBox.Document.ContentStart, richTextBox.Document.ContentEnd);
                        if (!string.IsNullOrEmpty(range.Text)) return range.Text;
                        break;
                    }
            }

            var sb = new StringBuilder();
            int count = VisualTreeHelper.GetChildrenCount(node);
            for (int i = 0; i < count; i++)
            {
                string child = ExtractText(VisualTreeHelper.GetChild(node, i));
                if (!string.IsNullOrEmpty(child)) sb.Append(' ').Append(child);
            }

            if (sb.Length == 0 && node is ContentControl cc && cc.Content is DependencyObject inner)
            {
                return ExtractText(inner);
            }
            return sb.ToString();
        }

        /// <summary>
        /// An active flash is restored first, so the saved brush and thickness are the real ones
        /// rather than the lime border. The flash lasts at least 0.5 s.
        /// </summary>
        private void FlashMatchBorder(double seconds)
        {
            if (RootBorder == null) return;
            if (_flashActive) RestoreFlashBorder();

            _flashPrevBrush = RootBorder.BorderBrush;
            _flashPrevThickness = RootBorder.BorderThickness;
            _flashActive = true;
            RootBorder.BorderBrush = Brushes.Lime;
            RootBorder.BorderThickness = new Thickness(3);

            _flashTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(Math.Max(0.5, seconds)) };
            _flashTimer.Tick += (_, __) =>
            {
                _flashTimer.Stop();
                RestoreFlashBorder();
            };
            _flashTimer.Start();
        }

        /// <summary>
        /// A null saved brush falls back to Gray. The border is written only while a flash is
        /// active, so colours set by SetActiveState or SetFocus outside a flash are left alone.
        /// </summary>
        private void RestoreFlashBorder()
        {
            try { _flashTimer?.Stop(); } catch { }
            _flashTimer = null;
            if (RootBorder != null && _flashActive)
            {
                RootBorder.BorderBrush = _flashPrevBrush ?? Brushes.Gray;
                RootBorder.BorderThickness = _flashPrevThickness;
            }
            _flashActive = false;
        }

        /// <summary>
        /// Toast failures are ignored so they cannot interrupt a running scan.
        /// </summary>
        private void ShowMatchToast(string message)
        {
            try { ToastService.Show(message, 4); } catch { }
        }

        /// <summary>
        /// While scanning, only the Stop button is enabled. On release, UpdateButtonStates
        /// recomputes Prev/Next and Copy from the page position instead of simply enabling them
        /// all.
        /// </summary>
        private void SetNavArbitration(bool scanning)
        {
            SetEnabled(PrevButton, !scanning);
            SetEnabled(NextButton, !scanning);
            SetEnabled(NavFirstBtn, !scanning);
            SetEnabled(NavLastBtn, !scanning);
            SetEnabled(NavJumpBtn, !scanning);
            SetEnabled(NavJumpBox, !scanning);
            SetEnabled(NavAutoNextBtn, !scanning);
            SetEnabled(NavAutoPrevBtn, !scanning);
            SetEnabled(NavSearchBtn, !scanning);
            SetEnabled(NavDelayCombo, !scanning);
            SetEnabled(NavSearchBox, !scanning);
            SetEnabled(NavSearchModeCombo, !scanning);
            SetEnabled(NavSearchPauseCombo, !scanning);
            SetEnabled(NavAutoStopBtn, scanning);
            if (!scanning) UpdateButtonStates();
        }

        internal static void SetEnabled(UIElement element, bool on)
        {
            if (element != null) element.IsEnabled = on;
        }

        /// <summary>
        /// Uses the window's Preview events, so input anywhere in the window is seen before any
        /// control handles it. Without a host window nothing is hooked. Removing handlers that were
        /// never added has no effect.
        /// </summary>
        private void HookStopOnInput(bool on)
        {
            Window window = Window.GetWindow(this);
            if (window == null) return;

            if (on)
            {
                window.PreviewMouseDown += Scan_AnyInput;
                window.PreviewKeyDown += Scan_AnyKey;
                return;
            }
            window.PreviewMouseDown -= Scan_AnyInput;
            window.PreviewKeyDown -= Scan_AnyKey;
        }

        /// <summary>
        /// Clicks on the Stop button or any of its visual children pass through untouched, so the
        /// button's own Click calls StopAuto. Any other click stops the run and is marked handled,
        /// so it does not also act on the control under the pointer.
        /// </summary>
        private void Scan_AnyInput(object sender, MouseButtonEventArgs e)
        {
            if (!_autoRunning) return;
            if (e.OriginalSource is DependencyObject source && IsInStopButton(source)) return;
            StopAuto("user click");
            e.Handled = true;
        }

        /// <summary>
        /// Any key stops the run and is consumed.
        /// </summary>
        private void Scan_AnyKey(object sender, KeyEventArgs e)
        {
            if (!_autoRunning) return;
            StopAuto("key press");
            e.Handled = true;
        }

        /// <summary>
        /// Walks up the visual parent chain from the element that was clicked.
        /// </summary>
        private bool IsInStopButton(DependencyObject node)
        {
            for (; node != null; node = VisualTreeHelper.GetParent(node))
            {
                if (node == NavAutoStopBtn) return true;
            }
            return false;
        }
    }
}
