using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using FENVETIA;
using FENVETIA.Core;
using FENVETIA.Core.Config;
using FENVETIA.Core.Recall;
using FENVETIA.Core.Security;
using FENVETIA.UI.Containers;
using FENVETIA.UI.Models;
using FENVETIA.UI.Services;
using FENVETIA.Core.Session;
using FENVETIA.Core.Storage.Sqlite;
using FENVETIA.UI.Dialogs;
using Clipboard = System.Windows.Clipboard;
using MessageBox = System.Windows.MessageBox;
using TextBox = System.Windows.Controls.TextBox;

namespace FENVETIA.UI
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// This method only logs; it never changes layout. The caller context tags each report so
        /// violations can be traced to the call that triggered the check.
        /// </summary>
        private void VerifyCCCRules(string callerContext)
        {
            FENVETIA.Core.Utils.Logger.Log($"[VerifyCCCRules] === CCC RULES VERIFICATION === Context: {callerContext}");

            // Rule 1: First position always the focused container
            if (CCCollection.Count > 0)
            {
                var firstContainer = CCCollection[0];
                // A checked Freeze button counts as satisfying rule 1, whatever container is
                // first.
                bool isFocused = firstContainer == _focusedContainer ||
                                (FreezeBtn?.IsChecked ?? false);
                FENVETIA.Core.Utils.Logger.Log($"[VerifyCCCRules] RULE 1: First position={firstContainer.Format.Tag()}, Focused={_focusedContainer?.Format.Tag() ?? "none"}, Frozen={FreezeBtn?.IsChecked}, Status={(isFocused ? "OK" : "VIOLATION")}");
            }

            // Rule 2 & 6: Only one expanded container
            int expandedCount = 0;
            int visibleCount = 0;
            FormatContainer? expandedContainer = null;

            foreach (var container in CCCollection)
            {
                if (container.IsExpanded)
                {
                    expandedCount++;
                    expandedContainer = container;
                }
                if (container.Visibility == Visibility.Visible)
                {
                    visibleCount++;
                }
            }

            // Zero expanded containers also counts as OK.
            bool singleExpansionRule = expandedCount <= 1;
            FENVETIA.Core.Utils.Logger.Log($"[VerifyCCCRules] RULE 6: Expanded count={expandedCount}, Status={(singleExpansionRule ? "OK" : "VIOLATION")}");

            // The visible-count rule is checked only when exactly one container is expanded.
            if (expandedCount == 1)
            {
                bool visibilityRuleOK = visibleCount == 1;
                FENVETIA.Core.Utils.Logger.Log($"[VerifyCCCRules] RULE 2: Expanded={expandedContainer?.Format.Tag()}, Visible count={visibleCount}, Status={(visibilityRuleOK ? "OK" : "VIOLATION")}");
            }

            // Rule 3: CCC doesn't bleed outside MC
            if (_expandedContainer != null)
            {
                var scrollViewer = CCItems?.Parent as ScrollViewer;
                if (scrollViewer != null)
                {
                    // Verify dimensions match
                    bool fitsInMC = _expandedContainer.ActualWidth <= scrollViewer.ActualWidth &&
                               _expandedContainer.ActualHeight <= scrollViewer.ActualHeight;
                    FENVETIA.Core.Utils.Logger.Log($"[VerifyCCCRules] RULE 3: CCC size={_expandedContainer.ActualWidth:F0}x{_expandedContainer.ActualHeight:F0}, MC size={scrollViewer.ActualWidth:F0}x{scrollViewer.ActualHeight:F0}, Bleeding={!fitsInMC}, Status={(fitsInMC ? "OK" : "VIOLATION")}");
                }
            }

            FENVETIA.Core.Utils.Logger.Log($"[VerifyCCCRules] === END VERIFICATION ===");
        }
        private void CommitNewSessionName()
        {
            try
            {
                // Does nothing unless a fresh-session prep is armed. A blank name returns with the
                // prep still armed, so a later Enter or focus loss can commit it.
                if (!_freshAwaitingName) return;

                // With no format recorded for the prep, the lookup uses URL.
                var format = _freshFormat ?? "URL";
                var sessionName = (SessionBox.Text ?? "").Trim();
                if (string.IsNullOrWhiteSpace(sessionName)) return;

                // Prefer resuming an existing incomplete page for this session.
                var existing = _recDb.GetIncompletePageForSession(sessionName, format);
                if (existing != null)
                {
                    // Resuming an existing page discards any pending new-session name and page
                    // number, so nothing new is created alongside it.
                    _pendingNewSessionName = null;
                    _pendingNewPageNumber = null;

                    var itemsExisting = existing.ItemCount ?? 0;
                    // A null ItemCount counts as 0 and a null MaxItems falls back to the
                    // configured per-page limit, so the status can read like "(0/10)" rather than
                    // showing blanks.
                    var maxExisting = existing.MaxItems ?? FENVETIA.Core.Config.FenvetiaLimits.EffectiveUrlsPerPage;
                    try
                    {
                        // A missing page file is skipped without an error, and the resume status
                        // below is still shown. A read or bind failure is logged and handled the
                        // same way.
                        if (File.Exists(existing.FullPath))
                        {
                            var bytes = MediaVault.ReadAllBytes(existing.FullPath);
                            OnClipboardSaved(
                                FENVETIA.Core.ClipboardFormat.URL,
                                existing.Path ?? Path.GetFileName(existing.FullPath),
                                bytes);
                        }
                    }
                    catch (Exception ex)
                    {
                        FENVETIA.Core.Utils.Logger.Log("MainWindow: Bind existing page failed - " + ex.Message);
                    }

                    StatusStrip.Text =
                        $"Resume: Session '{sessionName}' has incomplete Page {existing.PageNumber} ({itemsExisting}/{maxExisting}). " +
                        $"Padlock will turn ON at first save.";
                    FENVETIA.Core.Utils.Logger.Log(
                        $"MainWindow: Prepared to resume session '{sessionName}', Page {existing.PageNumber} ({itemsExisting}/{maxExisting}); padlock OFF until save");
                }
                else
                {
                    // No incomplete page for this session — create a fresh empty Page 1.
                    CreateAndBindEmptyUrlPage(sessionName);
                }
            }
            catch (Exception ex)
            {
                FENVETIA.Core.Utils.Logger.Log("MainWindow: CommitNewSessionName error - " + ex.Message);
                StatusStrip.Text = "Could not prepare session: " + ex.Message;
            }
        }
        
        private void SessionBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Ctrl+B for inserting bullet separator
            if (e.Key == Key.B && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                var comboBox = (ComboBox)sender;
                // The editable ComboBox keeps its caret in the templated text part. If that part
                // is missing, no bullet is inserted, but Ctrl+B is still marked handled.
                var textBox = (System.Windows.Controls.TextBox)comboBox.Template.FindName("PART_EditableTextBox", comboBox);
                if (textBox != null)
                {
                    int pos = textBox.CaretIndex;
                    string text = comboBox.Text ?? "";
                    string newText = text.Insert(pos, " • ");
                    comboBox.Text = newText;
                    // Advances by 3, the length of " • " (space, bullet, space), so the caret
                    // lands just after the separator.
                    textBox.CaretIndex = pos + 3;
                    FENVETIA.Core.Utils.Logger.Log("Session: Inserted bullet separator via Ctrl+B");
                }
                e.Handled = true;
                return;
            }

            // Enter key commits a fresh-session prep, OR resumes an existing typed session.
            if (e.Key == Key.Enter)
            {
                // When the guard claims the key, neither the commit nor the resume runs, and Enter
                // is still swallowed.
                if (GuardDirectSessionEntry()) { e.Handled = true; return; }

                // Commit runs before resume. TryResumeTypedSession does nothing unless the trimmed
                // text exactly matches a stored session, ignoring case.
                CommitNewSessionName();
                TryResumeTypedSession();
                e.Handled = true;
            }
        }

        /// <summary>
        /// If the text in SessionBox exactly matches an existing session (any format),
        /// load that session. Called on Enter so the user
        /// doesn't need to use the dropdown to resume.
        /// Safe to call repeatedly — does nothing if text doesn't match any session.
        /// </summary>
        private void TryResumeTypedSession()
        {
            try
            {
                string typed = (SessionBox.Text ?? "").Trim();
                if (typed.Length == 0) return;

                // Case-insensitive equality against existing sessions in any format
                var match = _recDb.GetAllSessionsAllFormats()
                    .FirstOrDefault(s => string.Equals(s, typed, StringComparison.OrdinalIgnoreCase));
                if (match == null) return;

                // If we're already deck'd for this session, no need to reload.
                if (string.Equals(match, _ui.LastSession, StringComparison.OrdinalIgnoreCase)
                    && _live.Count > 0)
                    return;

                SessionBox.Text = match;  // normalise case
                _ui.LastSession = match;
                // Saved before loading, so the remembered session is updated even if
                // LoadSessionContent logs failures.
                PersistenceService.Save(_ui);
                _deckSession = match;
                CCCollection.Clear();
                _live.Clear();
                _recall.Clear();
                _grid.Clear();
                BuildContainers();
                RepaintGrid();
                LoadSessionContent(match);
                StatusStrip.Text = "Session resumed: " + match;
                FENVETIA.Core.Utils.Logger.Log($"[Session] Typed-resume: '{match}'");
            }
            catch (Exception ex)
            {
                FENVETIA.Core.Utils.Logger.Log("[Session] Typed-resume failed: " + ex.Message);
            }
        }

        /// <summary>
        /// When focus leaves the editable session box, commit any pending fresh-session
        /// prep. This covers the user finishing typing and clicking elsewhere instead
        /// of pressing Enter.
        /// </summary>
        private void SessionBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (GuardDirectSessionEntry()) return;
            CommitNewSessionName();
        }

        private void SessionBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                string sessionName = SessionBox.Text?.Trim() ?? string.Empty;

                // Check if session box is locked and block edits
                if (_sessionLock != null && _sessionLock.IsLocked)
                {
                    // If user typed a DIFFERENT session name while locked, revert it
                    if (!string.IsNullOrWhiteSpace(_sessionLock.LockedSession) &&
                        !string.Equals(sessionName, _sessionLock.LockedSession, StringComparison.OrdinalIgnoreCase))
                    {
                        SessionBox.Text = _sessionLock.LockedSession;
                        StatusStrip.Text = "Session is locked. Use Change → Rename or Start Fresh.";
                    }
                    return;
                }

                // Session change confirmation dialog
                // Ask for confirmation if typing a new session name different from empty
                if (!_sessionChangeConfirmed && !string.IsNullOrWhiteSpace(sessionName))
                {
                    var result = KolateMessageBox.Show(
                        $"Change session to '{sessionName}'?",
                        "Confirm Session Change",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Question);

                    if (result == MessageBoxResult.Yes)
                    {
                        _sessionChangeConfirmed = true;
                        FENVETIA.Core.Utils.Logger.Log($"MainWindow: User confirmed session change to '{sessionName}'");
                        // Arm a fresh-session prep so the typed name gets committed.
                        if (!_freshAwaitingName)
                        {
                            _freshAwaitingName = true;
                            _freshFormat = "URL";
                            _pendingNewSessionName = null;
                            _pendingNewPageNumber = null;
                        }
                        // The prompt comes with the first keystroke, so the name is committed on
                        // Enter or focus loss, once it is typed in full; the status below says so.
                    }
                    else
                    {
                        FENVETIA.Core.Utils.Logger.Log($"MainWindow: User declined session change");
                        StatusStrip.Text = "Session change canceled.";
                        // Revert to last locked session if there was one
                        if (!string.IsNullOrWhiteSpace(_lastLockedSession))
                        {
                            SessionBox.Text = _lastLockedSession;
                        }
                        else
                        {
                            SessionBox.Text = string.Empty;
                        }
                        return;
                    }
                }

                if (_freshAwaitingName)
                {
                    if (string.IsNullOrWhiteSpace(sessionName))
                    {
                        StatusStrip.Text = "Start Fresh: waiting for new session name… (padlock is OFF)";
                    }
                    else
                    {
                        StatusStrip.Text = "Press Enter (or leave the field) to prepare the session page…";
                    }
                }
            }

            catch (Exception ex)
            {
                FENVETIA.Core.Utils.Logger.Log("MainWindow: SessionBox_TextChanged error - " + ex.Message);
                StatusStrip.Text = "Session name error: " + ex.Message;
            }
        }


        private void OnSessionSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // Programmatic Text refreshes must NOT trigger session-load
                // side effects.
                if (_suppressSessionEvents)
                {
                    FENVETIA.Core.Utils.Logger.Log("MainWindow: OnSessionSelectionChanged suppressed (programmatic churn)");
                    return;
                }

                FENVETIA.Core.Utils.Logger.Log("MainWindow: OnSessionSelectionChanged triggered");
                if (SessionBox.SelectedItem == null)
                {
                    FENVETIA.Core.Utils.Logger.Log("MainWindow: No session selected, returning");
                    return;
                }

                // Handle SessionDisplayItem (from filtering)
                string? sessionName = null;
                if (SessionBox.SelectedItem is MainWindow.SessionDisplayItem displayItem)
                {
                    sessionName = displayItem.SessionName;
                    FENVETIA.Core.Utils.Logger.Log("MainWindow: Selected SessionDisplayItem: '" + sessionName + "'");
                }
                else if (SessionBox.SelectedItem is string stringSession)
                {
                    sessionName = stringSession;
                    FENVETIA.Core.Utils.Logger.Log("MainWindow: Selected string session: '" + sessionName + "'");
                }
                else
                {
                    FENVETIA.Core.Utils.Logger.Log("MainWindow: Unknown session item type: " + SessionBox.SelectedItem.GetType());
                    return;
                }

                FENVETIA.Core.Utils.Logger.Log("MainWindow: Loading content for session: '" + sessionName + "'");

                // DECK (ROWS) is built for a single session. Reselecting the one
                // already on deck must NOT clear the deck and rebuild it
                // column-by-column.
                if (string.Equals(sessionName, _deckSession, StringComparison.OrdinalIgnoreCase)
                    && CCCollection.Count > 0)
                {
                    FENVETIA.Core.Utils.Logger.Log("MainWindow: '" + sessionName + "' is already on deck - nothing to do");
                    return;
                }

                // Persist the active session so PaneFlyout can sort it
                _ui.LastSession = sessionName;
                PersistenceService.Save(_ui);

                // Latch that a FRESH deck is on for this session. It must be set
                // BEFORE the text is put back below.
                _deckSession = sessionName;

                // Restore the selection we just displayed.
                _suppressSessionEvents = true;
                try { SessionBox.Text = sessionName; }
                finally { _suppressSessionEvents = false; }
                
                // Show busy indicator while loading
                ShowBusyProgress($"Loading session: {sessionName}", 13);
                
                try
                {
                    // Clear previous containers
                    CCCollection.Clear();
                    _live.Clear();
                    _recall.Clear();
                    _grid.Clear();

                    // Create fresh containers for the new session
                    BuildContainers();
                    RepaintGrid();

                    // Load content for this session into containers
                    LoadSessionContent(sessionName);
                }
                finally
                {
                    // HideBusy sits in finally so the busy indicator is removed even when
                    // clearing, building or loading throws.
                    HideBusy();
                }
            }
            catch (Exception ex)
            {
                FENVETIA.Core.Utils.Logger.Log("MainWindow: Error in OnSessionSelectionChanged - " + ex.Message);
                FENVETIA.Core.Utils.Logger.Log("MainWindow: Stack trace - " + ex.StackTrace);
            }
        }


       
        private void LoadSessionContent(string sessionName)
        {
            try
            {
                FENVETIA.Core.Utils.Logger.Log("MainWindow: LoadSessionContent for '" + sessionName + "'");

                // Load the most recent page from each format for this session
                string[] formats = new[] { "TXT", "HTML", "RTF", "PNG", "BMP", "JPEG", "GIF", "SVG", "PDF", "WAV", "URL", "FILECOLLECTION", "MIDI" };

                foreach (var format in formats)
                {
                    // Update busy progress for each format loaded
                    StepBusyProgress($"Loading {format}…");
                    
                    // Each format has its own try, so a failure in one format is logged and the
                    // rest still load.
                    try
                    {
                        var pages = _recDb.GetPagesForSession(sessionName, format);
                        FENVETIA.Core.Utils.Logger.Log($"MainWindow: Session '{sessionName}' format '{format}' has {pages?.Count ?? 0} pages");

                        if (pages != null && pages.Count > 0)
                        {
                            FENVETIA.Core.Utils.Logger.Log($"MainWindow: Loading {format} content for session '{sessionName}'");
                            LoadSessionIntoFormatContainers(sessionName, format, pages);
                        }
                    }
                    catch (Exception ex)
                    {
                        FENVETIA.Core.Utils.Logger.Log($"MainWindow: Error loading {format} for session '{sessionName}' - {ex.Message}");
                    }
                }

                // Restore left-panel metadata (Title, Category, Comments, Importance) from most recent page.
                // Without this, switching sessions left the panel stale.
                try
                {
                    // One record supplies all four fields, independent of which format pages were
                    // loaded above.
                    var mostRecent = _recDb.GetMostRecentForSession(sessionName);
                    if (mostRecent != null)
                    {
                        CategoryBox.Text = mostRecent.Category ?? "";
                        SetTitleBoxFromCode(mostRecent.Title ?? "");
                        CommentsBox.Text = mostRecent.Summary ?? "";
                        // Importance is only overwritten when the stored value has text, so a
                        // blank value keeps whatever was shown before. Category, title and
                        // comments are always replaced, with empty text when null.
                        if (!string.IsNullOrWhiteSpace(mostRecent.Importance))
                            ImportanceBox.Text = mostRecent.Importance;
                        FENVETIA.Core.Utils.Logger.Log(
                            $"MainWindow: Restored left-panel metadata from ClipId={mostRecent.Id} " +
                            $"(Title='{mostRecent.Title}', Category='{mostRecent.Category}', Importance='{mostRecent.Importance}')");
                    }
                }
                catch (Exception exMeta)
                {
                    FENVETIA.Core.Utils.Logger.Log("MainWindow: Metadata restore failed - " + exMeta.Message);
                }
            }
            catch (Exception ex)
            {
                FENVETIA.Core.Utils.Logger.Log("MainWindow: Error in LoadSessionContent - " + ex.Message);
            }
        }

        /// <summary>
        /// Load session content into format containers (display recent content)
        /// </summary>
        private void LoadSessionIntoFormatContainers(string sessionName, string format, List<FENVETIA.Core.Storage.Sqlite.ClipRecord> pages)
        {
            try
            {
                FENVETIA.Core.Utils.Logger.Log($"MainWindow: LoadSessionIntoFormatContainers - Session: '{sessionName}', Format: '{format}', Pages: {pages.Count}");

                if (pages == null || pages.Count == 0)
                {
                    FENVETIA.Core.Utils.Logger.Log($"MainWindow: No pages to load for session '{sessionName}', format '{format}'");
                    return;
                }

                // URL: sessions must open on an INCOMPLETE / unfilled page,
                // restoring its saved items so capture can continue into the
                // remaining slots. Fall back to the newest page only when
                // every page for the session is already full.
                //
                // WAV/MP3: restore the first incomplete page exactly like URLs do.
                if (format == "URL" || format == "WAV" || format == "MP3")
                {
                    // Picks the first page whose IsPageComplete is not true, so a null flag counts
                    // as incomplete. If every page is complete it falls back to the last entry in
                    // the list. For example, pages 1 and 2 complete with page 3 open gives 3, and
                    // all three complete also gives 3. A null PageNumber becomes 0, which skips
                    // the recall below.
                    int targetPage = (pages
                            .FirstOrDefault(pg => !(pg.IsPageComplete ?? false))
                            ?? pages[pages.Count - 1]).PageNumber ?? 0;
                    // Recall runs only for a positive page number and a format that already has a
                    // live container. Otherwise control falls through to the plain
                    // most-recent-page preview further down.
                    if (targetPage > 0 && _live.ContainsKey(format))
                    {
                        FENVETIA.Core.Utils.Logger.Log($"MainWindow: Session restore via page recall - {format} Page {targetPage}");
                        Cc_RecallRequested(this, new FormatContainer.RecallRequestEventArgs
                        {
                            Format = format,
                            Session = sessionName,
                            PageNumber = targetPage,
                            CopyOnly = false
                        });
                        // Returning here keeps the most-recent-page preview below from overwriting
                        // what the recall restored.
                        return;
                    }
                    FENVETIA.Core.Utils.Logger.Log($"MainWindow: Page recall unavailable for {format} (pageNo={targetPage}, container={_live.ContainsKey(format)}) - falling through");
                }

                // Get the most recent page
                var mostRecent = pages[pages.Count - 1];
                FENVETIA.Core.Utils.Logger.Log($"MainWindow: Loading content - Title: '{mostRecent.Title}', Path: '{mostRecent.FullPath}'");

                // When the file is missing, the container keeps whatever it showed before.
                if (!File.Exists(mostRecent.FullPath))
                {
                    FENVETIA.Core.Utils.Logger.Log("MainWindow: ERROR - File not found: '" + mostRecent.FullPath + "'");
                    return;
                }

                // Load file bytes through MediaVault
                var bytes = MediaVault.ReadAllBytes(mostRecent.FullPath);
                FENVETIA.Core.Utils.Logger.Log($"MainWindow: Read {bytes.Length} bytes from file");

                // Determine file extension
                var extension = Path.GetExtension(mostRecent.FullPath).TrimStart('.');
                FENVETIA.Core.Utils.Logger.Log("MainWindow: File extension: '" + extension + "'");

                // Get the existing format container for this format
                if (!_live.TryGetValue(format, out var formatContainer))
                {
                    FENVETIA.Core.Utils.Logger.Log("MainWindow: ERROR - No format container found for '" + format + "'");
                    return;
                }

                // Create ClipboardPayload for this format
                // For image formats, ensure FormatTag is preserved during session load
                var payload = (format == "PNG" || format == "JPEG" || format == "BMP" || format == "GIF")
                    ? new FENVETIA.Core.Capture.ClipboardPayload(bytes, extension, format, "", "", mostRecent.FullPath)
                    : new FENVETIA.Core.Capture.ClipboardPayload(bytes, extension, format);
                FENVETIA.Core.Utils.Logger.Log($"MainWindow: Created ClipboardPayload - Extension: '{payload.Extension}', FormatTag: '{payload.FormatTag}'");

                // Create preview for the loaded content
                var preview = MakePreview(payload);
                if (preview is FENVETIA.UI.Preview.FileCollectionPreview fcp) fcp.BackingFilePath = mostRecent.FullPath;
                FENVETIA.Core.Utils.Logger.Log("MainWindow: Created preview of type: " + (preview?.GetType().Name ?? "null"));

                if (preview != null)
                {
                    // Load the preview into the EXISTING format container (not a new one)
                    // Set current session and payload
                    formatContainer.SetCurrentSession(sessionName);
                    // The page number is stored with the payload so the container knows which page
                    // it is showing.
                    formatContainer.SetCurrentPayload(payload, mostRecent.PageNumber);  // Track which page this is

                    // Load the preview into THIS format's container
                    formatContainer.ShowPreview(preview);

                    FENVETIA.Core.Utils.Logger.Log("MainWindow: ✅ Successfully loaded session content into " + format + " container");
                    FENVETIA.Core.Utils.Logger.Log("MainWindow: Content Title: '" + mostRecent.Title + "'");
                    FENVETIA.Core.Utils.Logger.Log("MainWindow: Session: '" + sessionName + "'");

                    // Track this as a focused container (as long as it's real content)
                    if (_focusedContainer == null || _focusedContainer == formatContainer)
                    {
                        _focusedContainer = formatContainer;
                        FENVETIA.Core.Utils.Logger.Log("MainWindow: Set " + format + " container as focused container");
                    }
                }
                else
                {
                    FENVETIA.Core.Utils.Logger.Log("MainWindow: ERROR - Failed to create preview for " + format + " content");
                }
            }
            catch (Exception ex)
            {
                FENVETIA.Core.Utils.Logger.Log("MainWindow: ERROR in LoadSessionIntoFormatContainers - " + ex.Message);
                FENVETIA.Core.Utils.Logger.Log("MainWindow: Stack trace - " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Switch to a different session with confirmation
        /// </summary>
        private void SwitchToSession(string targetSession, string format)
        {
            try
            {
                FENVETIA.Core.Utils.Logger.Log($"MainWindow: Switching from '{_sessionLock.LockedSession}' to '{targetSession}'");

                // Find incomplete page for target session
                var incompletePage = _recDb.GetIncompletePageForSession(targetSession, format);

                if (incompletePage == null)
                {
                    // No incomplete pages — target session is complete.
                    FENVETIA.Core.Utils.Logger.Log("MainWindow: No incomplete page found for session '" + targetSession + "'");

                    FENVETIA.UI.Services.Notify.Info(
                        "Session '" + targetSession + "' has no incomplete pages.\n\n" +
                        "You can start a new page by saving a URL.",
                        "Session Complete");

                    // Don't allow switching to a complete session
                    SessionBox.Text = _sessionLock.LockedSession ?? string.Empty; // Restore display
                    return;
                }

                // Unlock current session
                _sessionLock.UnlockSession();

                // Lock to new session and page
                _sessionLock.LockSession(targetSession, format, incompletePage.FullPath);

                // Update SessionBox with new session
                SessionBox.Text = targetSession;

                // Update UI fields from page metadata
                SetTitleBoxFromCode(incompletePage.Title ?? "");
                CategoryBox.Text = incompletePage.Category ?? "";
                CommentsBox.Text = incompletePage.Summary ?? "";

                // A null ItemCount counts as 0 and a null MaxItems uses the per-page URL limit for
                // the counts shown.
                int itemsOnThatPage = incompletePage.ItemCount ?? 0;
                int maxOnThatPage = incompletePage.MaxItems ?? FenvetiaLimits.EffectiveUrlsPerPage;

                FENVETIA.Core.Utils.Logger.Log($"MainWindow: Switched to session '{targetSession}' - Page {incompletePage.PageNumber}, {itemsOnThatPage}/{maxOnThatPage} URLs");

                FENVETIA.UI.Services.Notify.Info(
                    $"Switched to session: '{targetSession}'\n\n" +
                    $"Page: {incompletePage.PageNumber}\n" +
                    $"URLs: {itemsOnThatPage}/{maxOnThatPage}",
                    "Session Switched");
            }
            catch (Exception ex)
            {
                FENVETIA.Core.Utils.Logger.Log("MainWindow: Error switching session - " + ex.Message);
                KolateMessageBox.Show(
                    "Error switching session:\n" + ex.Message,
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Fills the session dropdown with every stored session, one SessionDisplayItem each: its
        /// pages and items over all formats, and its incomplete pages in the given format. The
        /// session text in the box is kept.
        /// </summary>
        private void LoadSessionDropdown(string format)
        {
            try
            {
                var items = _recDb.GetAllSessionsWithStats()
                    .GroupBy(s => s.SessionName, StringComparer.OrdinalIgnoreCase)
                    .Select(g => new SessionDisplayItem
                    {
                        SessionName = g.First().SessionName,
                        PageCount = g.Sum(s => s.PageCount),
                        TotalItems = g.Sum(s => s.ItemCount),
                        IncompletePages = _recDb.GetPagesForSession(g.First().SessionName, format).Count(p => p.IsPageComplete == false),
                        Format = format
                    })
                    .ToList();

                string text = SessionBox.Text;
                _suppressSessionEvents = true;
                try
                {
                    SessionBox.ItemsSource = items;
                    SessionBox.Text = text;
                }
                finally { _suppressSessionEvents = false; }
                FENVETIA.Core.Utils.Logger.Log($"MainWindow: Session dropdown loaded ({items.Count} session(s), format {format})");
            }
            catch (Exception ex)
            {
                FENVETIA.Core.Utils.Logger.Log("MainWindow: LoadSessionDropdown error - " + ex.Message);
            }
        }

        /// <summary>
        /// While a session is locked the field shows it: padlock and Change button visible, the
        /// box read-only with its disabled background. The last locked session is remembered for
        /// a declined change.
        /// </summary>
        private void OnSessionLockStateChanged(object? sender, SessionLockChangedEventArgs e)
        {
            if (e.IsLocked) _lastLockedSession = e.Session;
            LockIcon.Visibility = e.IsLocked ? Visibility.Visible : Visibility.Collapsed;
            ChangeSessionButton.Visibility = e.IsLocked ? Visibility.Visible : Visibility.Collapsed;
            SessionBox.IsReadOnly = e.IsLocked;
            UpdateSessionBoxAppearance();
        }

        /// <summary>
        /// [Change...] releases the locked session after a confirmation, so another session can be
        /// picked or typed.
        /// </summary>
        private void OnChangeSessionClicked(object sender, RoutedEventArgs e)
        {
            if (!_sessionLock.IsLocked) return;
            if (KolateMessageBox.Show(this,
                    _sessionLock.GetLockMessage().Split('\n')[0] + "\n\nRelease it and choose another session?",
                    "Change Session", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            _sessionLock.UnlockSession();
            _activeUrlSession = null;
            SessionBox.Focus();
            SessionBox.IsDropDownOpen = true;
            StatusStrip.Text = "Session released: pick or type the next session.";
        }

        /// <summary>
        /// Emergency button to force refresh sessions
        /// </summary>
        private void ForceRefreshSessions()
        {
            try
            {
                FENVETIA.Core.Utils.Logger.Log("=== FORCING SESSION DROPDOWN REFRESH ===");

                // Force clear
                SessionBox.ItemsSource = null;

                // Reload using our exact method
                LoadSessionDropdown("TXT");

                FENVETIA.Core.Utils.Logger.Log("=== SESSION REFRESH COMPLETE ===");
            }
            catch (Exception ex)
            {
                FENVETIA.Core.Utils.Logger.Log("ForceRefreshSessions ERROR: " + ex.Message);
                KolateMessageBox.Show("Session refresh failed: " + ex.Message, "Error");
            }
        }
    }
}
