/*
 * Offers a floating strip of title and summary choices for one stored clip, saves the chosen
 * values, and also handles sideways wheel scrolling for the paste deck. ShowStrip stores the
 * target path and format in shared fields and fills the strip. It then shows an owned, borderless,
 * transparent window placed just above TitleChoiceHost and starts a one-second idle timer that
 * re-places it and closes it after StripIdleCloseMs without activity. The strip's ChoiceMade and
 * SummaryChosen events go to ApplyChosenTitle and ApplyChosenSummary, which re-read the record for
 * _titleChoicePath, save through the URL group preview when it shows that page and through _recDb
 * otherwise, then refresh the matching container and reminders. After a saved choice a done timer
 * closes the strip unless the other choice is still pending. HideTitleChoices stops both timers,
 * hides the window and clears _titleChoicePath, which turns later apply calls into no-ops.
 */
using FENVETIA.Core;
using FENVETIA.Core.Security;
using FENVETIA.Core.Utils;
using FENVETIA.Core.Storage.Sqlite;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Automation;
using FENVETIA.UI.Dialogs;
using FENVETIA.UI.Models;
using FENVETIA.UI.Containers;
using FENVETIA.UI.Behaviors;
using Path = System.IO.Path;
using IOPath = System.IO.Path;
using FENVETIA.UI.Controls;
using FENVETIA.UI.Preview;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;

namespace FENVETIA.UI
{
    public partial class MainWindow
    {
        /// <summary>
        /// Creates the strip on first use and caches it; returns null when TitleChoiceHost is
        /// absent, so callers must check before using the result.
        /// </summary>
        private FENVETIA.UI.Controls.TitleChoiceStrip EnsureTitleStrip()
        {
            if (TitleChoiceHost == null)
                return null;
            if (_titleStrip == null)
            {
                _titleStrip = new FENVETIA.UI.Controls.TitleChoiceStrip();
                // Handlers are attached only here, at creation, so each strip event is subscribed
                // exactly once for the window's life.
                _titleStrip.ChoiceMade += ApplyChosenTitle;
                _titleStrip.Dismissed += HideTitleChoices;
                _titleStrip.SummaryChosen += ApplyChosenSummary;
                // Any interaction with the strip restarts the countdown that the idle timer in
                // StartStripIdleWatch compares against StripIdleCloseMs.
                _titleStrip.Activity += () => _stripLastActivity = DateTime.Now;
                var layer = EnsureStripLayer();
                // The padding surrounds the strip on every side; PlaceStripLayer offsets by the
                // same StripShadowMargin so the strip body, not its padding, lines up with the
                // host.
                var slot = new Border { Padding = new Thickness(StripShadowMargin) };
                slot.Child = _titleStrip;
                layer.Content = slot;
            }
            return _titleStrip;
        }

        /// <summary>
        /// Builds the overlay window once and caches it. Owner ties it to the main window,
        /// ShowActivated false keeps focus where it is when shown, and SizeToContent makes
        /// ActualHeight follow the strip, which PlaceStripLayer needs to sit the window above the
        /// host.
        /// </summary>
        private Window EnsureStripLayer()
        {
            if (_stripLayer != null)
                return _stripLayer;
            _stripLayer = new Window
            {
                Title = "Kolate title choices",
                Tag = OverlayWindowTag,
                Owner = this,
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                ShowActivated = false,
                Topmost = false,
                SizeToContent = SizeToContent.WidthAndHeight
            };
            AutomationProperties.SetAutomationId(_stripLayer, "TitleChoiceLayer");
            // The layer's top depends on its own height, so any size change requires placing it
            // again.
            _stripLayer.SizeChanged += (_, __) => PlaceStripLayer();
            // Escape pressed inside the overlay closes the whole strip, and the key is marked
            // handled so it goes no further.
            _stripLayer.PreviewKeyDown += (_, e) =>
            {
                if (e.Key == Key.Escape)
                {
                    HideTitleChoices();
                    e.Handled = true;
                }
            };
            // These main-window handlers are added once, because the layer is created once;
            // PlaceStripLayer ignores them while the layer is hidden.
            LocationChanged += (_, __) => PlaceStripLayer();
            SizeChanged += (_, __) => PlaceStripLayer();
            StateChanged += (_, __) => PlaceStripLayer();
            return _stripLayer;
        }

        /// <summary>
        /// Puts the overlay so the strip's bottom edge meets the host's top edge. PointToScreen
        /// returns device pixels, and TransformFromDevice converts them to the units that Left and
        /// Top use. Example at 100% scale: host at device (300,600), layer height 80, margin 10
        /// give x = 290 and y = 530; the strip body then spans 540 to 600.
        /// </summary>
        private void PlaceStripLayer()
        {
            try
            {
                if (_stripLayer == null || !_stripLayer.IsVisible)
                    return;
                if (TitleChoiceHost == null || !TitleChoiceHost.IsVisible)
                    return;

                var source = PresentationSource.FromVisual(this);
                if (source?.CompositionTarget == null)
                    return;

                var hostTopLeft = TitleChoiceHost.PointToScreen(new Point(0, 0));
                var devicePt = source.CompositionTarget.TransformFromDevice.Transform(hostTopLeft);
                double layerH = _stripLayer.ActualHeight;

                double x = devicePt.X - StripShadowMargin;
                double y = devicePt.Y - layerH + StripShadowMargin;
                // Left and Top are written only on a move of more than half a unit, so the timer's
                // once-a-second call does not rewrite unchanged positions.
                if (Math.Abs(_stripLayer.Left - x) > 0.5)
                    _stripLayer.Left = x;
                if (Math.Abs(_stripLayer.Top - y) > 0.5)
                    _stripLayer.Top = y;
            }
            catch (Exception ex)
            {
                // A failed placement is only logged, so the event handlers and the idle timer that
                // call this never see an exception.
                Logger.Log($"[TitleChoices] place failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Ensures the layer exists, shows it unless the main window is minimized, and places it.
        /// </summary>
        private void ShowStripLayer()
        {
            var layer = EnsureStripLayer();
            if (WindowState == WindowState.Minimized)
                return; // never show the strip while minimized
            if (!layer.IsVisible)
                layer.Show();
            // Forces a layout pass so ActualHeight is current before the first placement uses it.
            layer.UpdateLayout();
            PlaceStripLayer();
            // Re-place after the overlay has laid out (size can settle a frame later).
            Dispatcher.BeginInvoke(new Action(PlaceStripLayer), DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Does nothing when the layer was never built or is already hidden.
        /// </summary>
        private void HideStripLayer()
        {
            if (_stripLayer == null || !_stripLayer.IsVisible)
                return;
            // Activation is read before Hide, and the main window is activated afterwards only
            // when the overlay held the foreground.
            bool ownerWasActive = _stripLayer.IsActive;
            _stripLayer.Hide();
            if (ownerWasActive)
                Activate(); // hand foreground back to the main window
        }

        /// <summary>
        /// Opens the strip for one clip. It sets _titleChoicePath and _titleChoiceFormat, which the
        /// apply handlers and ApplyUrlPageMeta read later, so a second call retargets the strip to
        /// the new clip. A done timer left from an earlier choice is stopped first so it cannot
        /// close the fresh strip.
        /// </summary>
        private void ShowStrip(string fmt, string fullPath, string savedTitle, string baseTitle, string suggestion, string savedSummary, string summarySuggestion, string note, string headLabel)
        {
            try
            {
                var strip = EnsureTitleStrip();
                if (strip == null)
                    return;

                _stripDoneTimer?.Stop();
                _titleChoicePath = fullPath;
                _titleChoiceFormat = fmt;
                ReleaseStripFocus();

                // Pass the last saved summary along so the strip can offer it again.
                string remembered = _lastSavedSummary;
                // A null saved summary becomes empty, both for the strip and for the value
                // remembered below.
                _titleChoiceSummary = savedSummary ?? "";
                strip.Show(savedTitle, baseTitle, suggestion, _titleChoiceSummary, summarySuggestion, remembered, note, headLabel);
                // _lastSavedSummary was read above before this overwrite, so the strip receives
                // the summary remembered from the previous show or save alongside the new clip's
                // own summary.
                _lastSavedSummary = _titleChoiceSummary;
                TitleChoiceHost.Visibility = Visibility.Visible;
                ShowStripLayer();
                StartStripIdleWatch();
            }
            catch (Exception ex)
            {
                Logger.Log($"[TitleChoices] show failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Called by the strip's Dismissed event, Escape, the idle and done timers, and failed
        /// applies. Both timers stop first so neither ticks into a hidden strip. Clearing
        /// _titleChoicePath makes ApplyChosenTitle and ApplyChosenSummary return early until
        /// ShowStrip sets a new target.
        /// </summary>
        private void HideTitleChoices()
        {
            _stripIdleTimer?.Stop();
            _stripDoneTimer?.Stop();
            if (TitleChoiceHost != null && TitleChoiceHost.Visibility == Visibility.Visible)
            {
                // Drop focus from inside the strip before hiding it.
                ReleaseStripFocus();
                TitleChoiceHost.Visibility = Visibility.Collapsed;
            }
            HideStripLayer();
            _titleChoicePath = "";
        }

        /// <summary>Clears keyboard focus that is inside the title strip.</summary>
        private void ReleaseStripFocus()
        {
            try
            {
                if (_titleStrip == null)
                    return;
                // Clears logical focus in the strip's focus scope only when it points at the strip
                // or something inside it, then clears keyboard focus if it is still within; focus
                // elsewhere is left alone.
                var scope = FocusManager.GetFocusScope(_titleStrip);
                var focused = scope == null ? null : FocusManager.GetFocusedElement(scope) as DependencyObject;
                if (focused != null && (focused == _titleStrip || _titleStrip.IsAncestorOf(focused)))
                    FocusManager.SetFocusedElement(scope, null);
                if (_titleStrip.IsKeyboardFocusWithin)
                    Keyboard.ClearFocus();
            }
            catch { /* best effort */ }
        }

        /// <summary>
        /// Keeps the strip placed over its host and closes it once it has been
        /// left alone for StripIdleCloseMs while not in use.
        /// </summary>
        private void StartStripIdleWatch()
        {
            // Resetting the clock on every show gives a reopened strip the full idle period.
            _stripLastActivity = DateTime.Now;
            // The timer is built once and reused, so repeated calls only restart it and never
            // stack Tick handlers.
            if (_stripIdleTimer == null)
            {
                _stripIdleTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                _stripIdleTimer.Tick += (_, __) =>
                {
                    // When the host has been collapsed by other code, the timer stops itself
                    // instead of running on.
                    if (TitleChoiceHost == null || TitleChoiceHost.Visibility != Visibility.Visible)
                    {
                        _stripIdleTimer.Stop();
                        return;
                    }
                    // Re-placing each second keeps the overlay aligned even when the host moves
                    // without the main window moving or resizing.
                    PlaceStripLayer();
                    // While the strip reports InUse, its time counts as activity, so an in-use
                    // strip is never closed for idling.
                    if (_titleStrip != null && _titleStrip.InUse)
                    {
                        _stripLastActivity = DateTime.Now;
                        return;
                    }
                    // Checks run once a second, so the close can happen up to a second after
                    // StripIdleCloseMs has elapsed.
                    if ((DateTime.Now - _stripLastActivity).TotalMilliseconds >= StripIdleCloseMs)
                    {
                        Logger.Log("[TitleChoices] strip closed - left alone");
                        HideTitleChoices();
                    }
                };
            }
            _stripIdleTimer.Start();
        }

        /// <summary>
        /// Closes the strip 1.2s after a choice, unless the other choice (summary after
        /// a title, title after a summary) is still pending.
        /// </summary>
        private void CloseStripWhenDone(bool afterSummary)
        {
            // Each call replaces the previous timer, so only the most recent choice's countdown
            // can fire.
            _stripDoneTimer?.Stop();
            _stripDoneTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(StripDoneCloseMs) };
            _stripDoneTimer.Tick += (_, __) =>
            {
                // One-shot: the timer stops on its first tick.
                _stripDoneTimer?.Stop();
                if (_titleStrip == null || TitleChoiceHost == null || TitleChoiceHost.Visibility != Visibility.Visible)
                    return;
                // After a summary it waits on the strip's own title; after a title it waits on the
                // summary.
                bool stillWorking = afterSummary ? _titleStrip.OwnTitlePending : _titleStrip.SummaryPending;
                if (stillWorking)
                {
                    // The strip stays open. The idle timer now measures from this moment, and a
                    // later choice starts a new done countdown.
                    _stripLastActivity = DateTime.Now; // let the idle countdown wait it out
                    return;
                }
                HideTitleChoices();
            };
            _stripDoneTimer.Start();
        }

        /// <summary>
        /// Offers the page-title strip once a URL quick label has been entered.
        /// </summary>
        private void OnUrlQuickLabelFinished(string label, string url, int linksOnPage)
        {
            try
            {
                // No current clip means there is nothing to title.
                if (string.IsNullOrEmpty(_currentClipPath))
                    return;

                // With more than one link the label names only that link. Example: linksOnPage 3
                // logs that the page already has 2 links, and no strip opens.
                if (linksOnPage > 1)
                {
                    Logger.Log($"[TitleChoices] URL label '{(label ?? "").Trim()}' names the link only - page already has {linksOnPage - 1} link(s), no page-title strip");
                    return;
                }

                // Only a record whose format is URL, in any letter case, gets the page-title
                // strip.
                var rec = _recDb.GetClipByFullPath(_currentClipPath);
                if (rec == null || !string.Equals(rec.Format, "URL", StringComparison.OrdinalIgnoreCase))
                    return;

                string labelText = (label ?? "").Trim();
                string urlText = (url ?? "").Trim();
                string suggestedTitle = CleanTitleForFilename(labelText);
                // Label "Docs" gives "[URL] Docs - " followed by the URL; an empty label gives
                // "[URL] " followed by the URL.
                string suggestedSummary = "[URL] " + (labelText.Length > 0 ? labelText + " - " : "") + urlText;
                // Only a positive page number is shown in the strip's head label.
                string headLabel = rec.PageNumber is > 0
                    ? $"URL page {rec.PageNumber} title:  "
                    : "URL page title:  ";

                // The saved title passes through StripPagePrefix before display, the label itself
                // becomes the suggested title, and no note is shown.
                ShowStrip("URL", _currentClipPath,
                    StripPagePrefix(rec.Title ?? ""),
                    _ui.BaseTitle ?? "",
                    suggestedTitle,
                    rec.Summary ?? "",
                    suggestedSummary.Trim(),
                    "",
                    headLabel);
                Logger.Log($"[TitleChoices] URL strip after label '{labelText}' ({_currentClipPath})");
            }
            catch (Exception ex)
            {
                Logger.Log($"[TitleChoices] URL strip failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Applies title/summary to the URL group page the strip is editing; false when
        /// the strip is not editing the page shown in the URL preview.
        /// </summary>
        private bool ApplyUrlPageMeta(string title, string summary)
        {
            // Routes the save through the URL group preview only when the strip targets URL, a
            // live URL container exists, its preview is a UrlGroupPreview, and that preview's
            // backing file equals the target path. Any miss returns false so the caller writes to
            // _recDb instead. Callers pass null for the part they are not changing.
            if (!string.Equals(_titleChoiceFormat, "URL", StringComparison.OrdinalIgnoreCase))
                return false;
            if (!_live.TryGetValue("URL", out var c))
                return false;
            if (c.PreviewHost?.Content is not UrlGroupPreview urlPreview)
                return false;
            if (!string.Equals(urlPreview.BackingFilePath, _titleChoicePath, StringComparison.OrdinalIgnoreCase))
                return false;
            return urlPreview.ApplyPageTitleAndSummary(title, summary);
        }

        /// <summary>Applies a chosen title suggestion to the pending clip.</summary>
        private void ApplyChosenTitle(string chosen)
        {
            try
            {
                // An empty path means the strip has been hidden since the choice was offered.
                if (string.IsNullOrEmpty(_titleChoicePath))
                    return;
                string newTitle = CleanTitleForFilename(chosen);
                if (newTitle.Length == 0)
                {
                    StatusStrip.Text = "That title has no usable characters.";
                    return;
                }

                // The record is read again so the write keeps the current session, category and
                // summary, and stops if the row has gone.
                var rec = _recDb.GetClipByFullPath(_titleChoicePath);
                if (rec == null)
                {
                    StatusStrip.Text = "The entry is no longer in the database - title not changed.";
                    HideTitleChoices();
                    return;
                }

                string sessionName = rec.Session ?? "";
                // May return a title that differs from newTitle when that title is already used in
                // the same scope; the page number is part of the scope.
                string unique = MakeTitleUniqueInScope(sessionName, _titleChoiceFormat, newTitle, rec.PageNumber);

                // The database is written here only when the URL preview did not take the change,
                // and category and summary are written back unchanged.
                if (!ApplyUrlPageMeta(unique, null))
                    _recDb.UpdateClipByPath(_titleChoicePath, sessionName, rec.Category ?? "", unique, rec.Summary ?? "");

                Logger.Log($"[TitleChoices] '{rec.Title}' -> '{unique}' ({_titleChoiceFormat}, {_titleChoicePath})");

                // _live is keyed by upper-case format, so the stored format is upper-cased for the
                // lookup.
                if (_live.TryGetValue(_titleChoiceFormat.ToUpperInvariant(), out var container))
                {
                    // Metadata is pushed only when the container is showing this file; the
                    // session's title list and dropdown are refreshed in every case.
                    if (string.Equals(container.CurrentFile, _titleChoicePath, StringComparison.OrdinalIgnoreCase))
                        container.SetCurrentMetadata(unique, rec.Summary ?? "", _titleChoicePath);
                    container.EnsureSessionForTitles(sessionName, true);
                    container.UpdateIndexDisplay();
                    container.ForceDropdownRefreshAfterEdit();
                }

                // The title reminder changes only when the edited clip is also the current one.
                if (string.Equals(_currentClipPath, _titleChoicePath, StringComparison.OrdinalIgnoreCase))
                    TitleReminder.Text = StripPagePrefix(unique);

                // When the wanted title was already taken in the session, the save picked
                // another name - say so in the strip and leave it open.
                string note = string.Equals(newTitle, unique, StringComparison.Ordinal) ? "" : DuplicateNote(newTitle, unique);
                _titleStrip?.UpdateSaved(unique, note);
                StatusStrip.Text = "Title set: '" + unique + "'";
                // A duplicate note keeps the strip open so the user can read it and pick again.
                if (note.Length == 0)
                    CloseStripWhenDone(afterSummary: false);
            }
            catch (Exception ex)
            {
                Logger.Log($"[TitleChoices] apply failed: {ex.Message}");
                StatusStrip.Text = "Title change failed: " + ex.Message;
            }
        }

        /// <summary>
        /// Suggests a summary: the format tag, followed by the text past the title line for
        /// text formats, the file names for a file collection, or the name, image size and
        /// byte size for anything else.
        /// </summary>
        private string SuggestSummary(string fmt, byte[] bytes, string payloadTitle, bool firstLineUsedForTitle)
        {
            try
            {
                // The tag and the switch both use the upper-cased format, so "png" and "PNG" pick
                // the same case.
                string tag = "[" + fmt.ToUpperInvariant() + "]";

                switch (fmt.ToUpperInvariant())
                {
                    case "TXT":
                    case "RTF":
                    case "HTML":
                        string carry = SummaryAfterTitleLine(PlainTextForTitle(fmt, bytes), firstLineUsedForTitle).Trim();
                        return carry.Length > 0 ? tag + " " + carry : tag;
                    case "FILECOLLECTION":
                        // FILECOLLECTION bytes are a UTF-8 JSON array of paths. Only the file
                        // names are kept and blanks are dropped; for example, seven files give
                        // "[FILECOLLECTION] 7 files: a, b, c, d, e +2 more".
                        var names = (JsonSerializer.Deserialize<string[]>(Encoding.UTF8.GetString(bytes)) ?? Array.Empty<string>())
                            .Select(Path.GetFileName).Where(n => !string.IsNullOrEmpty(n)).ToList();
                        string head = string.Join(", ", names.Take(5));
                        if (names.Count > 5) head += $" +{names.Count - 5} more";
                        return names.Count > 0 ? $"{tag} {names.Count} files: {head}" : tag;
                    default:
                        string baseName = string.IsNullOrWhiteSpace(payloadTitle) ? "" : Path.GetFileName(payloadTitle.Trim());
                        string lead = "";
                        if (fmt == "PNG" || fmt == "BMP" || fmt == "JPEG" || fmt == "GIF")
                        {
                            string detail = ImageSizeLabel(fmt, bytes);
                            // Only the text after the leading format word of ImageSizeLabel is
                            // kept; a label that does not start that way adds nothing.
                            if (detail.StartsWith(fmt + " ", StringComparison.OrdinalIgnoreCase))
                                lead = detail.Substring(fmt.Length + 1).Trim();
                        }
                        // Whole kilobytes, rounded down but never below 1: 500 bytes gives 1 KB
                        // and 3000 bytes gives 2 KB.
                        string size = $"{Math.Max(1, bytes.Length / 1024)} KB";
                        var facts = new List<string>();
                        if (lead.Length > 0) facts.Add(lead);
                        facts.Add(size);
                        string counter = string.Join(", ", facts);
                        // Example: "[PNG] shot.png - " followed by the image detail and ", 2 KB";
                        // with no name only the tag and the facts remain.
                        return baseName.Length > 0 ? $"{tag} {baseName} - {counter}" : tag + " " + counter;
                }
            }
            catch (Exception ex)
            {
                // Any failure, such as a malformed JSON array, returns just the bracketed format.
                Logger.Log($"[TitleChoices] summary suggestion failed for {fmt}: {ex.Message}");
                return $"[{fmt}]";
            }
        }

        /// <summary>
        /// The text past the title line: when the title came from the text, the lines after
        /// the first title-bearing line; at most two non-separator lines, capped at 150 chars.
        /// </summary>
        private static string SummaryAfterTitleLine(string text, bool titleFromText)
        {
            if (string.IsNullOrWhiteSpace(text))
                return "";
            // Line endings are normalised to '\n' so CRLF, CR and LF text all split the same way.
            var lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            int start = 0;
            if (titleFromText)
            {
                // When no line yields a title, start stays past the end and the result is empty.
                start = lines.Length;
                for (int i = 0; i < lines.Length; i++)
                {
                    if (DeriveTitleFromPlainText(lines[i]).Length > 0)
                    {
                        start = i + 1;
                        break;
                    }
                }
            }
            var picked = new List<string>();
            // Takes at most two lines, skipping blank lines and separator-only lines.
            for (int i = start; i < lines.Length && picked.Count < 2; i++)
            {
                string t = lines[i].Trim();
                if (t.Length == 0 || IsSeparatorOnly(t))
                    continue;
                picked.Add(t);
            }
            if (picked.Count == 0)
                return "";
            string first = picked[0];
            // An over-long first line is cut after its first period when that period is within 150
            // characters, and otherwise hard-cut at 150; the second line is dropped. Example: 200
            // characters with a period at index 40 give 41 characters.
            if (first.Length > 150)
            {
                int dot = first.IndexOf('.');
                return dot > 0 && dot <= 150 ? first.Substring(0, dot + 1) : first.Substring(0, 150);
            }
            // The second line is appended only if both lengths together stay under 150: 100 and 49
            // are joined, 100 and 50 are not.
            return picked.Count > 1 && first.Length + picked[1].Length < 150 ? first + " " + picked[1] : first;
        }

        /// <summary>
        /// A non-empty note also makes ApplyChosenTitle leave the strip open.
        /// </summary>
        private static string DuplicateNote(string wanted, string saved) =>
            $"'{wanted}' already exists in this session - saved as '{saved}'. Pick or type another title if you prefer.";

        /// <summary>Applies the chosen summary line to the pending clip.</summary>
        private void ApplyChosenSummary(string summary)
        {
            try
            {
                // An empty path means the strip has been hidden since the choice was offered.
                if (string.IsNullOrEmpty(_titleChoicePath))
                    return;

                var rec = _recDb.GetClipByFullPath(_titleChoicePath);
                if (rec == null)
                {
                    StatusStrip.Text = "The entry is no longer in the database - summary not changed.";
                    HideTitleChoices();
                    return;
                }

                // The summary is trimmed, and null becomes empty, so an empty choice clears the
                // stored summary.
                string chosen = (summary ?? "").Trim();
                // As with titles, the database is written only when the URL preview did not take
                // the change, and the current title is written back unchanged.
                if (!ApplyUrlPageMeta(null, chosen))
                    _recDb.UpdateClipByPath(_titleChoicePath, rec.Session ?? "", rec.Category ?? "", rec.Title ?? "", chosen);

                Logger.Log($"[TitleChoices] summary set ({_titleChoiceFormat}, {_titleChoicePath})");

                if (_live.TryGetValue(_titleChoiceFormat.ToUpperInvariant(), out var container) &&
                    string.Equals(container.CurrentFile, _titleChoicePath, StringComparison.OrdinalIgnoreCase))
                    container.SetCurrentMetadata(rec.Title ?? "", chosen, _titleChoicePath);

                // Both the comments box and the summary reminder change only when the edited clip
                // is the current one.
                if (string.Equals(_currentClipPath, _titleChoicePath, StringComparison.OrdinalIgnoreCase))
                {
                    CommentsDisplay.Text = chosen;
                    SummaryReminder.Text = chosen;
                }
                _titleChoiceSummary = chosen;
                // _lastSavedSummary is what the next ShowStrip hands to the strip as the
                // remembered summary.
                _lastSavedSummary = chosen;
                _titleStrip?.UpdateSummarySaved(chosen);
                StatusStrip.Text = "Summary saved on the entry.";
                // Unlike a title save, a summary save always schedules the close, which still
                // waits if a title is pending.
                CloseStripWhenDone(afterSummary: true);
            }
            catch (Exception ex)
            {
                Logger.Log($"[TitleChoices] summary apply failed: {ex.Message}");
                StatusStrip.Text = "Summary change failed: " + ex.Message;
            }
        }

        /// <summary>
        /// The paste deck only scrolls sideways. A wheel roll first goes to any scrollable
        /// element under the mouse that can still move (an open ComboBox keeps it); otherwise
        /// it scrolls the deck sideways.
        /// </summary>
        private void DeckScroller_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            try
            {
                if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
                    return; // Ctrl+wheel is left alone

                if (sender is not ScrollViewer deck)
                    return;

                bool sideways = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
                // A standard notch of 120 with a one-line delta of 120 gives 1 step and 240 gives
                // 2; smaller touchpad deltas still count as 1.
                int steps = Math.Max(1, Math.Abs(e.Delta) / Mouse.MouseWheelDeltaForOneLine);
                bool up = e.Delta > 0;
                // Inner viewers scroll by steps times the system wheel lines, for example 2 steps
                // times 3 lines is 6 lines.
                int linesPerNotch = Math.Max(1, SystemParameters.WheelScrollLines);

                // Walks from the element under the mouse up to the deck, so the innermost viewer
                // gets the first chance.
                for (DependencyObject d = e.OriginalSource as DependencyObject; d != null && d != deck; d = ParentOf(d))
                {
                    if (d is ComboBox cb && cb.IsDropDownOpen)
                        return; // let the dropdown list scroll the picks

                    // A viewer already at its end in the wheel's direction returns false, and the
                    // walk moves on to outer viewers and finally to the deck.
                    if (d is ScrollViewer own && TryScroll(own, sideways, up, steps * linesPerNotch))
                    {
                        e.Handled = true;
                        return;
                    }
                }

                // The deck turns the vertical wheel into horizontal movement, with wheel up moving
                // left; the target is clamped to between 0 and ScrollableWidth.
                if (deck.ScrollableWidth > 0)
                {
                    double target = deck.HorizontalOffset + (up ? -1 : 1) * DeckWheelStepPx * steps;
                    target = Math.Max(0, Math.Min(deck.ScrollableWidth, target));
                    // At either edge nothing moves and the event is left unhandled, so it can
                    // continue to outer handlers.
                    if (Math.Abs(target - deck.HorizontalOffset) > 0.1)
                    {
                        deck.ScrollToHorizontalOffset(target);
                        e.Handled = true;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"[Wheel] {ex.Message}");
            }
        }

        /// <summary>Scrolls the viewer by the given number of lines; false when it cannot
        /// move in that direction.</summary>
        private static bool TryScroll(ScrollViewer sv, bool sideways, bool up, int steps)
        {
            // Shift selects horizontal movement, and the caller already turned the wheel notches
            // into a line count.
            if (sideways)
            {
                if (sv.ScrollableWidth <= 0) return false;
                // The 0.5 tolerance treats an offset within half a unit of the end as already at
                // the end.
                if (up ? sv.HorizontalOffset <= 0 : sv.HorizontalOffset >= sv.ScrollableWidth - 0.5) return false;
                for (int i = 0; i < steps; i++) { if (up) sv.LineLeft(); else sv.LineRight(); }
                return true;
            }
            if (sv.ScrollableHeight <= 0) return false;
            if (up ? sv.VerticalOffset <= 0 : sv.VerticalOffset >= sv.ScrollableHeight - 0.5) return false;
            for (int i = 0; i < steps; i++) { if (up) sv.LineUp(); else sv.LineDown(); }
            return true;
        }

        private static DependencyObject ParentOf(DependencyObject d)
        {
            // The visual parent is preferred, with the logical parent as fallback, so the walk can
            // continue where the visual chain ends.
            if (d is Visual || d is System.Windows.Media.Media3D.Visual3D)
                return VisualTreeHelper.GetParent(d) ?? LogicalTreeHelper.GetParent(d);
            // Content elements such as text runs are not visuals, so their Parent property is
            // used.
            if (d is FrameworkContentElement fce)
                return fce.Parent;
            return LogicalTreeHelper.GetParent(d);
        }
    }
}
