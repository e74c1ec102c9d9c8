/*
 * Builds and arranges the window's per-format clip containers and their preview panes, and
 * switches the main layout between five view states. At startup BuildContainers reads the recent
 * database rows for each format tag, keeps only those of the startup session, and creates a
 * container for each format that has rows. WarmCachesFromDatabase then feeds the same rows into
 * the recall cache and the grid memory, and calls CreateOrRefreshContainer, which shows the
 * preview that MakePreview builds for the newest payload. The containers are shared through _live,
 * keyed by format string, and CCCollection, which holds their display order. Clicks and expansion
 * change focus through FocusContainerOnly or MoveCCToFront, and both end by syncing the current
 * entry. TryApplyExpansionWithRetries re-queues itself on the dispatcher until layout has given
 * the host real sizes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using FENVETIA.Core;
using FENVETIA.Core.Recall;
using FENVETIA.Core.Storage.Sqlite;
using FENVETIA.Core.Utils;
using FENVETIA.UI.Controls;
using FENVETIA.UI.Containers;

namespace FENVETIA.UI
{
    public partial class MainWindow
    {
        // ------------- UI State helpers -------------
        private void ApplyViewState(int state)
        {
            // Any failure below is only logged, so an exception part way through leaves some
            // elements in the new state and others in the old one, and the caller never sees it.
            try
            {
                // C# remainder keeps the sign of the dividend, so adding 5 before the second
                // modulo maps any int into 0..4. For example, -1 gives (-1 + 5) % 5 = 4, and 7
                // gives 2.
                _viewState = ((state % 5) + 5) % 5;

                // The resulting table: 0 shows everything; 1 keeps the command bar and the lower
                // rows only; 2 shows grid, slots and command bar but not the lower rows; 3 hides
                // all four; 4 shows slots and command bar without the grid.
                bool showGrid = _viewState == 0 || _viewState == 2;
                bool showSlots = showGrid || _viewState == 4;
                bool showCmdBar = !(_viewState == 3);
                bool showBelow = _viewState == 0 || _viewState == 1;

                // Icon column (column 1)
                var iconCol = RootGrid.Children
                    .OfType<Grid>()
                    .FirstOrDefault(g => Grid.GetColumn(g) == 1);

                // The icon column is the first Grid child of RootGrid placed in column 1. The
                // count check guards the indexing of rows 0 to 4, and with fewer rows the column
                // is left as it is.
                if (iconCol is not null && iconCol.RowDefinitions.Count >= 5)
                {
                    // A zero height removes each row's space. The loop below also collapses the
                    // children placed in those rows, and row 1 is never changed.
                    iconCol.RowDefinitions[0].Height = showSlots ? GridLength.Auto : new GridLength(0);
                    iconCol.RowDefinitions[2].Height = showCmdBar ? GridLength.Auto : new GridLength(0);
                    iconCol.RowDefinitions[3].Height = showBelow ? GridLength.Auto : new GridLength(0);
                    iconCol.RowDefinitions[4].Height = showBelow ? GridLength.Auto : new GridLength(0);

                    // Children in row 1, or in rows past 4, keep whatever visibility they already
                    // had.
                    foreach (UIElement child in iconCol.Children)
                    {
                        int row = Grid.GetRow(child);
                        if (row == 0)
                            child.Visibility = showSlots ? Visibility.Visible : Visibility.Collapsed;
                        else if (row == 2)
                            child.Visibility = showCmdBar ? Visibility.Visible : Visibility.Collapsed;
                        else if (row == 3 || row == 4)
                            child.Visibility = showBelow ? Visibility.Visible : Visibility.Collapsed;
                    }
                }

                // Grid host
                if (GridHost is not null)
                    GridHost.Visibility = showGrid ? Visibility.Visible : Visibility.Collapsed;
                // The navigation row follows the grid host, so it is only shown in states 0 and 2.
                if (PsaNavRow is not null)
                    PsaNavRow.Visibility = showGrid ? Visibility.Visible : Visibility.Collapsed;

                // Slot colour strip
                if (SlotColoursStrip is not null)
                    SlotColoursStrip.Visibility = showSlots ? Visibility.Visible : Visibility.Collapsed;

                // State 0 is labelled as 5, so the label reads 1/5 to 4/5 and then 5/5 for the
                // full layout. For example, state 0 gives "VIEW 5/5" and state 3 gives "VIEW 3/5".
                string viewTag = $"VIEW {(_viewState == 0 ? 5 : _viewState)}/5";
                if (ViewCmdBtn is not null)
                    ViewCmdBtn.Content = viewTag;
                if (ViewFloatChip is not null)
                {
                    // The floating chip appears only when the command bar is hidden (state 3), so
                    // a control that cycles the state stays on screen.
                    ViewFloatChip.Visibility = showCmdBar ? Visibility.Collapsed : Visibility.Visible;
                    ViewFloatChip.Content = viewTag + "  ▸";
                }
                if (ViewToggleBtn is not null)
                {
                    try
                    {
                        // Setting IsChecked raises Checked or Unchecked. The flag makes those
                        // handlers return early, so applying a state does not cycle it again, and
                        // the finally clears the flag even if an assignment throws.
                        _suppressViewToggle = true;
                        // Checked means any state other than the full layout 0.
                        ViewToggleBtn.IsChecked = _viewState != 0;
                        ViewToggleBtn.Content = viewTag;
                    }
                    finally
                    {
                        _suppressViewToggle = false;
                    }
                }

                Logger.Log($"[View] State {_viewState} applied (grid={showSlots}, cmdBar={showCmdBar}, below={showBelow})");
            }
            catch (Exception ex)
            {
                Logger.Log("ApplyViewState error: " + ex.Message);
            }
        }

        /// <summary>
        /// Forwards to the same cycle used by every other view control.
        /// </summary>
        private void ToggleCompactMode()
        {
            // Legacy alias; all entry points now go through the 5-state cycle.
            CycleViewState();
        }

        private void OnToggleCompactModeMenu(object sender, RoutedEventArgs e) => ToggleCompactMode();

        /// <summary>
        /// Checked and Unchecked both step the cycle forward instead of mapping to a state, because
        /// every click flips the check whichever state comes next.
        /// </summary>
        private void ViewToggleBtn_Checked(object sender, RoutedEventArgs e)
        {
            if (_suppressViewToggle) return;
            CycleViewState();
        }

        private void ViewToggleBtn_Unchecked(object sender, RoutedEventArgs e)
        {
            if (_suppressViewToggle) return;
            CycleViewState();
        }

        /// <summary>
        /// The chip, the command-bar button, the toggle and the compact-mode menu item all advance
        /// the same five-state cycle.
        /// </summary>
        private void ViewFloatChip_Click(object sender, RoutedEventArgs e)
        {
            CycleViewState();
        }

        private void ViewCmdBtn_Click(object sender, RoutedEventArgs e)
        {
            CycleViewState();
        }

        // ------------- Container focus / expansion -------------
        private void FocusContainerOnly(FormatContainer cc)
        {
            // Focuses a container without moving it in CCCollection. It runs from the mouse-down
            // handler that each container gets when it is created.
            try
            {
                // A null container changes nothing, including the current focus.
                if (cc is null) return;

                // Remove focus visual from the previously focused container only when switching
                if (_focusedContainer != null && !ReferenceEquals(_focusedContainer, cc))
                {
                    // The old container is unfocused only when focus moves to a different one, so
                    // clicking the focused container again does not turn its visual off and back
                    // on.
                    _focusedContainer.SetFocus(false);
                }

                // Apply focus visual to the selected container
                _focusedContainer = cc;
                cc.SetFocus(true);

                // Ensure currentEntry always parallels focused container
                SyncCurrentEntryFromFocus();
            }
            catch (Exception ex)
            {
                Logger.Log("[FocusOnly] " + ex.Message);
            }
        }

        /// <summary>
        /// Needs a focused container. Without one it logs and returns, leaving every dropdown
        /// untouched.
        /// </summary>
        private void RefreshContainerDropdown()
        {
            try
            {
                if (_focusedContainer == null)
                {
                    Logger.Log("[RefreshContainerDropdown] No focused container");
                    return;
                }

                // A session stored on the current clip's record wins and is applied with force.
                // Only when it is blank does the text of SessionReminder, then SessionBox, apply,
                // and then without force. For example, a clip saved under "Alpha" forces Alpha
                // even while the box shows "Beta".
                string? activeSession = _recDb.GetClipByFullPath(_currentClipPath)?.Session;
                _focusedContainer.EnsureSessionForTitles(
                    string.IsNullOrWhiteSpace(activeSession)
                        ? (SessionReminder?.Text ?? SessionBox?.Text)
                        : activeSession,
                    force: !string.IsNullOrWhiteSpace(activeSession));
                // Runs after the session is set, so the index, dropdown and page titles are
                // rebuilt for that session.
                _focusedContainer.UpdateIndexDisplay();
                _focusedContainer.ForceDropdownRefreshAfterEdit();
                _focusedContainer.RefreshPageTitlesAfterEdit();
                Logger.Log("[RefreshContainerDropdown] Container dropdown refreshed");
            }
            catch (Exception ex)
            {
                Logger.Log("[RefreshContainerDropdown] ERROR: " + ex.Message);
            }
        }

        // ------------- Container creation/refresh -------------
        private void CreateOrRefreshContainer(string fmt, int count, ClipRecord newestRow)
        {
            // A format seen for the first time gets a new container, registered in _live and
            // appended to CCCollection. A known format only has its counts updated. Either way the
            // preview is rebuilt at the end.
            Logger.Log($"CreateOrRefreshContainer: Format={fmt}, Count={count}");

            if (!_live.TryGetValue(fmt, out var cc))
            {
                // Tags are parsed case-insensitively. A tag that cannot be parsed, and is not
                // "URL", returns before any container or preview is made.
                if (!Enum.TryParse<ClipboardFormat>(fmt, true, out var t))
                {
                    if (fmt.Equals("URL", StringComparison.OrdinalIgnoreCase))
                        t = ClipboardFormat.Url;
                    else
                        return;
                }

                cc = new FormatContainer();
                cc.Initialise(fmt, count, t);
                cc.SetGridInfo("0", "00", "0");

                // Wire up container events
                cc.NavigationRequested += CC_NavigationRequested;
                cc.SetRecallEngine(_recDb);
                cc.RecallRequested += Cc_RecallRequested;
                cc.PageLeaving += Cc_PageLeaving;
                // Passing true for handledEventsToo makes the container take focus even when a
                // child control has already handled the mouse down.
                cc.AddHandler(UIElement.PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler((_, __) => FocusContainerOnly(cc)), true);
                cc.StatusMessageRequested += CC_StatusMessageRequested;
                cc.ExpandRequested += CC_ExpandRequested;
                cc.CreateNextPageRequested += Cc_CreateNextPageRequested;

                AttachFocusHandlers(cc);
                // The key is the format string exactly as the caller passed it, such as "URL", and
                // CreateContainerForFormat checks the same key.
                _live[fmt] = cc;
                CCCollection.Add(cc);
            }
            else
            {
                cc.UpdateCounts(count);
            }

            // Show preview
            if (_recall.RecallAbsolute(fmt, 0, out var _, out var pl, copyToClipboard: false) && pl != null)
            {
                Logger.Log($"CreateOrRefreshContainer: RecallAbsolute result - Format={fmt}, PayloadNull={pl == null}");
            }

            cc.ShowPreview(MakePreview(pl));
        }

        /// <summary>
        /// The preview pane for a payload, by its format tag. TXT is a raw TextBox and RTF a raw
        /// RichTextBox, as the notepad toolbars and Apply expect, each with its clean Tag; HTML is
        /// the HTML editor; pictures get their views with the Edit / New Pg buttons; URL, file,
        /// sound and MIDI pages get their grids. A missing payload gives a note, so ShowPreview
        /// always receives a pane.
        /// </summary>
        private UIElement MakePreview(FENVETIA.Core.Capture.ClipboardPayload? p)
        {
            // A null payload, or a payload with no bytes, gets the note and never reaches the
            // switch.
            if (p?.Bytes == null)
                return new TextBlock { Text = "(nothing to show)", Margin = new Thickness(5) };

            // Upper-casing lets "png" match "PNG". A null tag becomes an empty string and falls
            // through to the plain text view.
            string fmt = (p.FormatTag ?? "").ToUpperInvariant();
            string name = string.IsNullOrWhiteSpace(p.FilePath) ? fmt : System.IO.Path.GetFileName(p.FilePath);
            try
            {
                switch (fmt)
                {
                    case "TXT":
                    {
                        // The bytes are decoded as UTF-8. The same string is stored in Tag, so a
                        // TextBox that has not been edited compares equal to its Tag.
                        string text = System.Text.Encoding.UTF8.GetString(p.Bytes);
                        // The Tag keeps the loaded text: IsPaneEditableDirty compares against it.
                        return new TextBox
                        {
                            Text = text, Tag = text, AcceptsReturn = true, AcceptsTab = true,
                            TextWrapping = TextWrapping.Wrap, VerticalScrollBarVisibility = ScrollBarVisibility.Auto
                        };
                    }
                    case "RTF":
                    {
                        var rtb = new RichTextBox { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
                        // The range spans the whole empty document, so Load fills it with the
                        // parsed RTF.
                        var range = new System.Windows.Documents.TextRange(rtb.Document.ContentStart, rtb.Document.ContentEnd);
                        using (var ms = new System.IO.MemoryStream(p.Bytes))
                            range.Load(ms, DataFormats.Rtf);
                        // RtfFidelity.Restore runs after the WPF load and receives the same bytes
                        // read as ASCII text.
                        FENVETIA.UI.Preview.RtfFidelity.Restore(rtb.Document, System.Text.Encoding.ASCII.GetString(p.Bytes));
                        // Here Tag is a bool dirty flag, unlike the TXT pane's string. TextChanged
                        // is attached after the load, so loading does not mark the pane dirty.
                        rtb.Tag = false;   // clean until typed into or edited from the RTF toolbar
                        rtb.TextChanged += (_, __) => rtb.Tag = true;
                        return rtb;
                    }
                    case "HTML":
                        // The second argument is true only when the expanded container holds HTML.
                        return new FENVETIA.UI.Preview.HtmlEditPreview(System.Text.Encoding.UTF8.GetString(p.Bytes),
                            _expandedContainer?.Format == ClipboardFormat.Html);
                    case "PNG":
                    case "BMP":
                    case "JPEG":
                    {
                        var img = new FENVETIA.UI.Preview.ImagePreview();
                        img.LoadBytes(p.Bytes, name);
                        return WrapEditableImage(img, p, fmt);
                    }
                    case "GIF":
                        // The GIF view gets both the file path and the bytes, then takes the same
                        // Edit / New Pg wrapper as the still images.
                        return WrapEditableImage(BuildAnimatedGif(p.FilePath, p.Bytes), p, fmt);
                    case "SVG":
                        return BuildSvgView(p.FilePath, p.Bytes, MakeSvgEditButtons(p));
                    case "PDF":
                        return BuildPdfView(p.FilePath, p.Bytes);
                    case "URL":
                    {
                        var urls = new FENVETIA.UI.Preview.UrlGroupPreview();
                        // A stored page backs its group, so edits and the sidecar go to that file.
                        if (!string.IsNullOrWhiteSpace(p.FilePath)) urls.BackingFilePath = p.FilePath;
                        urls.LoadBytes(p.Bytes, name);
                        // Hooks are wired after LoadBytes, so the loaded content is in place
                        // before they are attached.
                        WireUrlGroupHooks(urls);
                        return urls;
                    }
                    case "FILECOLLECTION":
                    {
                        var files = new FENVETIA.UI.Preview.FileCollectionPreview();
                        if (!string.IsNullOrWhiteSpace(p.FilePath)) files.BackingFilePath = p.FilePath;
                        files.LoadBytes(p.Bytes, name);
                        return files;
                    }
                    case "WAV":
                    case "MP3":
                        // Its tiles come from the sheet (LoadAudioTilesFromPayload) or the recall db.
                        return new FENVETIA.UI.Preview.AudioPreview();
                    case "MIDI":
                        return MakeMidiGrid();
                    default:
                    {
                        var textView = new FENVETIA.UI.Preview.TextPreview();
                        textView.LoadBytes(p.Bytes, name);
                        return textView;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception while building a pane becomes an error TextBlock, so ShowPreview
                // still gets a pane instead of an exception.
                Logger.Log($"[MakePreview] {fmt} preview failed: {ex.Message}");
                return new TextBlock { Text = $"{fmt} preview error: {ex.Message}", Margin = new Thickness(5), TextWrapping = TextWrapping.Wrap };
            }
        }

        /// <summary>
        /// The MIDI page grid with its host hooks: the recall db, the session, delete, the render
        /// to WAV pages, the page sync into SCT, page generation and the collection metadata.
        /// </summary>
        private FENVETIA.UI.Preview.MidiGroupPreview MakeMidiGrid()
        {
            // Every hook reads SessionBox when it is called, not when the grid is built, so a
            // later session change applies to deletes, adds and metadata.
            var grid = new FENVETIA.UI.Preview.MidiGroupPreview
            {
                Db = _recDb,
                GetCurrentSession = () => SessionBox.Text?.Trim() ?? "",
                // The row goes, then its file and the file's sidecar, as a sheet's empty-page
                // delete removes its file.
                DeleteClip = id =>
                {
                    // The path is looked up before the row is deleted, because MidiRowPath finds
                    // it through the database rows. The result is false only when no row was
                    // deleted; a failed file delete is logged and still counts as success.
                    var fp = MidiRowPath(id);
                    if (_recDb.DeleteClipById(id) == 0) return false;
                    if (fp == null) return true;
                    try
                    {
                        System.IO.File.Delete(fp);
                        // The sidecar path comes from the MIDI file's path, so it is removed along
                        // with that file.
                        System.IO.File.Delete(FENVETIA.Core.Config.MidiMeta.MetaPath(fp));
                    }
                    catch (Exception ex) { Logger.Log("[MIDI] delete '" + fp + "' failed: " + ex.Message); }
                    return true;
                },
                // Group and the Inspector's swap, replace, insert and page exchange move the
                // media between rows: afterwards the row current[i] holds what desired[i] held.
                // Ticks are kept by row, so each one moves with its MIDI.
                ApplyMediaPermutation = (current, desired) =>
                {
                    // Ticks are read for the desired ids before the move, and after it current[i]
                    // takes desired[i]'s tick. For example, current [5,7], desired [7,5] with 7
                    // ticked gives ticked [true,false], so 5 becomes ticked and 7 unticked.
                    // Nothing changes if PermuteMedia fails.
                    var ticked = desired.Select(TileSelectionStore.Midi.Contains).ToArray();
                    if (!_recDb.PermuteMedia(current, desired)) return false;
                    for (int i = 0; i < current.Length; i++)
                        if (ticked[i]) TileSelectionStore.Midi.Add(current[i]); else TileSelectionStore.Midi.Remove(current[i]);
                    TileSelectionStore.Save();
                    return true;
                },
                // An added .mid file is stored as a copied one is: the file under the current
                // session with its original name, and its MIDI row.
                AddMidiFile = f =>
                {
                    var sess = SessionBox.Text?.Trim() ?? "";
                    // With no session the file is refused, so no file is saved and no row is
                    // added.
                    if (sess.Length == 0) return false;
                    try
                    {
                        var bytes = FENVETIA.Core.Security.MediaVault.ReadAllBytes(f);
                        string ext = System.IO.Path.GetExtension(f).TrimStart('.');
                        string title = System.IO.Path.GetFileNameWithoutExtension(f);
                        string cat = CategoryBox.Text?.Trim() ?? "", sum = CommentsBox.Text?.Trim() ?? "";
                        // The file is saved under the current session with the form's category,
                        // importance and comments. MidiMeta then records the file's original name
                        // against the saved path.
                        var saved = _saver.Save(bytes, ext, sess, cat, title, "", ImportanceBox.Text, sum);
                        FENVETIA.Core.Config.MidiMeta.Set(saved, null, System.IO.Path.GetFileName(f));
                        // Success means InsertClip returned a positive value. The row's hash is
                        // the SHA-1 of the bytes as read, and CreatedAt is UTC.
                        return _recDb.InsertClip(new ClipRecord
                        {
                            Session = sess, Category = cat, Title = title, Summary = sum, Importance = ImportanceBox.Text,
                            Format = "MIDI", Ext = ext, Path = System.IO.Path.GetFileName(saved), FullPath = saved,
                            Hash = System.Security.Cryptography.SHA1.HashData(bytes), CreatedAt = DateTime.UtcNow
                        }) > 0;
                    }
                    catch (Exception ex) { Logger.Log("[MIDI] add '" + f + "' failed: " + ex.Message); return false; }
                },
                // A tile's title and hash are stored on its clip's row, found by id.
                UpdateTitle = (id, t) => MidiRowPath(id) is string fp && _recDb.UpdateClipTitleByFullPath(fp, t),
                UpdateHash = (id, _) => MidiRowPath(id) is string fp
                    && _recDb.UpdateHashByFullPath(fp, FENVETIA.Core.Security.MediaVault.ReadAllBytes(fp)) > 0,
                SaveRenderedWavToFenvetia = SaveRenderedWavToFenvetiaPages,
                // A MIDI collection title is keyed by the bare session; category and summary
                // come from the session's newest MIDI row.
                GetCollectionMeta = () =>
                {
                    var sess = SessionBox.Text?.Trim() ?? "";
                    // Scans up to 10000 of the recent MIDI rows and takes the first whose session
                    // matches, ignoring case. With no match, category and summary are empty
                    // strings.
                    var anchor = _recDb.GetRecent("MIDI", 10000)
                        .FirstOrDefault(r => string.Equals(r.Session ?? "", sess, StringComparison.OrdinalIgnoreCase));
                    return (FENVETIA.Core.Config.MidiMeta.GetCollectionTitle(sess), anchor?.Category ?? "", anchor?.Summary ?? "");
                },
                UpdateCollectionMeta = (t, c, s) =>
                {
                    var sess = SessionBox.Text?.Trim() ?? "";
                    // A blank session or title leaves the stored collection title unchanged, but
                    // category and summary are still passed on.
                    if (sess.Length > 0 && !string.IsNullOrWhiteSpace(t))
                        FENVETIA.Core.Config.MidiMeta.SetCollectionTitle(sess, t);
                    return UpdateMidiCollectionMetadata(null, c, s);
                }
            };
            // These two are set after the initializer because GeneratePage refers to grid itself,
            // which cannot be used inside its own initializer.
            grid.PageChanged = SyncMidiPageToSct;
            // ConsumePreviewFlag is read on each generate call, not once when the grid is built.
            grid.GeneratePage = (cls, scope, anchorPath, pagePaths) =>
                GenerateMidiPage(cls, scope, anchorPath, pagePaths, grid.ConsumePreviewFlag());
            return grid;
        }

        /// <summary>
        /// A linear search over up to 10000 recent MIDI rows. An id outside that set, or with no
        /// row, gives null, and the hooks that use it then return false.
        /// </summary>
        private string? MidiRowPath(long id) => _recDb.GetRecent("MIDI", 10000).FirstOrDefault(r => r.Id == id)?.FullPath;

        /// <summary>
        /// Only URL rows whose file exists are checked. When the .meta file has a session, it
        /// replaces the row's session, category, title and summary in memory. The caller's list
        /// holds the same record, so a session read later from rows[0] may come from .meta.
        /// </summary>
        private void WarmCachesFromDatabaseSafe(string fmt, ClipRecord clip)
        {
            // Missing session in DB: recover from .meta when available
            if (fmt == "URL" && !string.IsNullOrEmpty(clip.FullPath) && System.IO.File.Exists(clip.FullPath))
            {
                try
                {
                    var meta = FENVETIA.Core.Models.UrlSheetMeta.LoadFor(clip.FullPath);
                    if (!string.IsNullOrEmpty(meta.Session))
                    {
                        clip.Session = meta.Session;
                        clip.Category = meta.Category;
                        clip.Title = meta.Title;
                        clip.Summary = meta.Summary;
                        Logger.Log($"WarmCachesFromDatabase: Restored metadata from .meta - Session='{meta.Session}', Title='{meta.Title}'");
                    }
                    else
                    {
                        Logger.Log($"WarmCachesFromDatabase: .meta file has no Session - Title='{meta.Title}'");
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log($"WarmCachesFromDatabase: Failed to load .meta file - {ex.Message}");
                }
            }

            // Every row reaches the recall cache, whether or not the .meta step ran or failed,
            // using FullPath and falling back to Path.
            _recall.AddClip(fmt, clip.FullPath ?? clip.Path, clip.Title);
        }

        private void WarmCachesFromDatabase()
        {
            // The same thirteen tags as BuildContainers, so every container made there is
            // refreshed here.
            var formats = new[] { "TXT", "HTML", "RTF", "PNG", "BMP", "JPEG", "WAV", "PDF", "SVG", "GIF", "URL", "FILECOLLECTION", "MIDI" };
            // Preloaded sheets must use the active session — not "first title found", which can be another project.
            string startupSession = (SessionBox?.Text ?? "").Trim();
            // SessionBox is used first, then the last saved session. When both are blank, rows are
            // not filtered by session.
            if (string.IsNullOrWhiteSpace(startupSession))
                startupSession = (_ui.LastSession ?? "").Trim();

            foreach (var fmt in formats)
            {
                // At most TotalGridCount rows per format, and rows[0] is treated as the newest.
                var rows = _recDb.GetRecent(fmt, FENVETIA.Core.Recall.GridMemory.TotalGridCount);
                if (!string.IsNullOrWhiteSpace(startupSession))
                {
                    rows = rows
                        .Where(r => string.Equals(r.Session ?? "", startupSession, StringComparison.OrdinalIgnoreCase))
                        .ToList();
                }
                Logger.Log($"WarmCachesFromDatabase: Format={fmt}, Retrieved {rows.Count} rows from DB (session='{startupSession}')");
                if (rows.Count == 0) continue;

                // Warm cache with DB paths first (fast path).
                for (int i = rows.Count - 1; i >= 0; i--)
                {
                    // Walking from the end pushes the oldest row first and rows[0] last.
                    var r = rows[i];
                    // Restore session metadata from .meta when available
                    WarmCachesFromDatabaseSafe(fmt, r);
                    Logger.Log($"WarmCachesFromDatabase: Added clip - Format={fmt}, Path={r.Path}, FullPath={r.FullPath}, Title={r.Title}, Session={r.Session}");
                    // Grid memory receives Path, while the recall cache above receives FullPath
                    // when it has one.
                    _grid.Push(fmt, r.Path);
                }

                // The count passed is the filtered row count. A container made in BuildContainers
                // is found in _live, so here it only gets new counts and a preview.
                CreateOrRefreshContainer(fmt, rows.Count, rows[0]);

                // Give the container the session of its newest row.
                Logger.Log($"WarmCachesFromDatabase: Checking SetCurrentSession - Format={fmt}, RowCount={rows.Count}");
                if (rows.Count > 0)
                    Logger.Log($"WarmCachesFromDatabase: rows[0].Session='{rows[0].Session}'");
                // MIDI is left out of this list, so its container is never given a session at this
                // step.
                if ((fmt == "URL" || fmt == "WAV" || fmt == "TXT" || fmt == "RTF" || fmt == "PNG" || fmt == "HTML" || fmt == "SVG" || fmt == "BMP" || fmt == "JPEG" || fmt == "GIF" || fmt == "PDF" || fmt == "FILECOLLECTION") &&
                    !string.IsNullOrWhiteSpace(rows[0].Session))
                {
                    Logger.Log($"WarmCachesFromDatabase: Condition passed - attempting TryGetValue for format {fmt}");
                    if (_live.TryGetValue(fmt, out var container))
                    {
                        Logger.Log($"WarmCachesFromDatabase: Setting session '{rows[0].Session}' for format {fmt}");
                        container.SetCurrentSession(rows[0].Session);
                    }
                    else
                    {
                        Logger.Log($"WarmCachesFromDatabase: ERROR - Container not found in _live for format {fmt}");
                    }
                }
                else
                {
                    Logger.Log($"WarmCachesFromDatabase: Condition failed - Format={fmt}, IsURL/WAV={fmt == "URL" || fmt == "WAV"}, SessionEmpty={string.IsNullOrWhiteSpace(rows[0].Session)}");
                }
            }

            // paint grid from memory; no live clipboard recall
            UpdateGridFromMemory();
        }

        // ------------- Container ordering -------------
        private void MoveCCToFront(FormatContainer cc)
        {
            // When the Freeze toggle is checked the container is only focused. Otherwise it is
            // moved to index 0 of CCCollection and then focused; both paths end by syncing the
            // current entry.
            Logger.Log("[MoveCCToFront] ENTRY: Format=" + cc.Format.Tag());
            Logger.Log($"[MoveCCToFront] Current CCCollection count={CCCollection.Count}");
            Logger.Log($"[MoveCCToFront] FreezeBtn.IsChecked={FreezeBtn?.IsChecked ?? false}");

            // Check if container order is frozen
            if (FreezeBtn?.IsChecked ?? false)
            {
                Logger.Log("[MoveCCToFront] Container order is FROZEN - skipping reordering");
                // Tells the user why the clicked container did not move.
                StatusStrip.Text = "Container order frozen - reordering disabled";

                // Still focus the container even though not moving it
                foreach (var container in _live.Values)
                {
                    // Every container is unfocused, including cc, which is then focused again just
                    // below.
                    container.SetFocus(false);
                }
                cc.SetFocus(true);
                _focusedContainer = cc;
                SyncCurrentEntryFromFocus();

                Logger.Log("[MoveCCToFront] EXIT (frozen): Focused=" + cc.Format.Tag() + " without reordering");
                return;
            }

            Logger.Log("[MoveCCToFront] Removing " + cc.Format.Tag() + " from current position");
            int oldIndex = CCCollection.IndexOf(cc);
            Logger.Log("[MoveCCToFront] Old index=" + oldIndex);

            // Remove the container from its current position
            CCCollection.Remove(cc);
            Logger.Log("[MoveCCToFront] Removed from collection");

            // Insert at position 0 (leftmost - first position)
            CCCollection.Insert(0, cc);
            Logger.Log("[MoveCCToFront] Inserted at position 0 (first position)");
            Logger.Log("[MoveCCToFront] RULE 1 ENFORCED: " + cc.Format.Tag() + " is now at first position");

            // Clear focus from all other containers
            Logger.Log("[MoveCCToFront] Clearing focus from all other containers");
            // Focus is cleared across _live, so this covers every created container whatever its
            // display position.
            foreach (var container in _live.Values)
            {
                if (!ReferenceEquals(container, cc))
                {
                    container.SetFocus(false);
                    Logger.Log("[MoveCCToFront] Cleared focus from " + container.Format.Tag());
                }
            }

            // Set focus to this container
            cc.SetFocus(true);
            _focusedContainer = cc;
            Logger.Log("[MoveCCToFront] Set focus to " + cc.Format.Tag());
            SyncCurrentEntryFromFocus();

            Logger.Log("[MoveCCToFront] Final CCCollection order:");
            // Writes the whole order to the log, one line per position.
            for (int i = 0; i < CCCollection.Count; i++)
            {
                Logger.Log($"[MoveCCToFront]   Position {i}: {CCCollection[i].Format.Tag()}");
            }
            Logger.Log("[MoveCCToFront] EXIT: Format=" + cc.Format.Tag() + " now at position 0");
        }

        // ------------- Grid helper methods -------------
        private void ResetAllGridThickness()
        {
            // Reset all grid buttons to the default click count of 1
            foreach (var button in _gridButtons)
            {
                // The count is reset on the button and in _ui.GridClickCounts under the button's
                // label, and the Tag text is rebuilt to show 1.
                button.ClickCount = 1;
                _ui.GridClickCounts[button.Label] = 1;
                button.Tag = $"Grid {button.Label} | Format: {button.Format} | Click count: 1";
            }
        }

        // ------------- Container build methods -------------
        private void BuildContainers()
        {
            // Populate only containers that already have hashed DB rows
            // Do NOT create containers from grid config - containers are created dynamically on clipboard updates
            var formats = new[] { "TXT", "HTML", "RTF", "PNG", "BMP", "JPEG", "WAV", "PDF", "SVG", "GIF", "URL", "FILECOLLECTION", "MIDI" };

            // Startup session scope for BuildContainers (filters rows and sets the deck session).
            string startupSession = (SessionBox?.Text ?? "").Trim();
            // The same fallback as WarmCachesFromDatabase, so both methods filter by the same
            // session.
            if (string.IsNullOrWhiteSpace(startupSession))
                startupSession = (_ui.LastSession ?? "").Trim();

            foreach (var fmt in formats)
            {
                // Set on every pass to the same value, so after the loop _deckSession equals the
                // startup session.
                _deckSession = startupSession;
                var rows = _recDb.GetRecent(fmt, FENVETIA.Core.Recall.GridMemory.TotalGridCount);
                if (!string.IsNullOrWhiteSpace(startupSession))
                {
                    rows = rows
                        .Where(r => string.Equals(r.Session ?? "", startupSession, StringComparison.OrdinalIgnoreCase))
                        .ToList();
                }
                Logger.Log($"BuildContainers: Format={fmt}, RowCount={rows.Count} (session='{startupSession}')");
                // A format without rows for the session gets no container at startup.
                if (rows.Count == 0) continue; // No hashed entries - skip this format
                // Creates the container only. WarmCachesFromDatabase then repeats the query and
                // fills in counts, previews and sessions.
                CreateContainerForFormat(fmt, rows.Count);
            }

            // Warm cache and then recall from DB
            WarmCachesFromDatabase();
            FENVETIA.Core.Utils.Logger.Log("WarmCachesFromDatabase: Starting cache warmup");
        }

        private void CreateContainerForFormat(string formatName, int count)
        {
            // An existing container is left as it is, so its count is not updated here.
            if (_live.ContainsKey(formatName)) return;

            // Parse format tag
            if (!Enum.TryParse<ClipboardFormat>(formatName, true, out var fmt))
            {
                // Tags that Enum.TryParse rejects get a fallback only for "URL" and
                // "FILECOLLECTION". Any other tag returns without a container.
                if (formatName.Equals("URL", StringComparison.OrdinalIgnoreCase))
                    fmt = ClipboardFormat.Url;
                else if (formatName.Equals("FILECOLLECTION", StringComparison.OrdinalIgnoreCase))
                    fmt = ClipboardFormat.FileCollection;
                else
                    return;
            }

            // Create container
            var cc = new FormatContainer();
            cc.Initialise(formatName, count, fmt);
            cc.SetGridInfo("0", "00", "0");
            
            // Set minimum width to prevent arrows (<, >) from disappearing
            cc.MinWidth = 260;

            // Wire up container events
            cc.NavigationRequested += CC_NavigationRequested;
            cc.SetRecallEngine(_recDb);
            cc.RecallRequested += Cc_RecallRequested;
            cc.PageLeaving += Cc_PageLeaving;
            cc.CreateNextPageRequested += Cc_CreateNextPageRequested;
            // Uses handledEventsToo, as CreateOrRefreshContainer does, so clicks on inner controls
            // still focus the container.
            cc.AddHandler(UIElement.PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler((_, __) => FocusContainerOnly(cc)), true);
            cc.StatusMessageRequested += CC_StatusMessageRequested;
            cc.ExpandRequested += CC_ExpandRequested;
            Logger.Log($"[MW] CreateContainerForFormat wired: fmt={fmt.Tag()} count={count} (ExpandRequested)");

            AttachFocusHandlers(cc);
            // Registered under the caller's string, the same key CreateOrRefreshContainer looks up
            // later.
            _live[formatName] = cc;
            CCCollection.Add(cc);
        }

        /// <summary>
        /// Two gates share one attempt counter, and each deferral re-enters this method through the
        /// dispatcher. Because every retry starts from the top, MoveCCToFront and UpdateLayout run
        /// again on each deferred pass.
        /// </summary>
        private void TryApplyExpansionWithRetries(FormatContainer container, int attempt = 0)
        {
            if (!IsContainerReadyForExpansion(container))
            {
                // The readiness gate allows attempts 0 to 7 to re-queue. At 8 it logs and stops,
                // leaving the container unsized.
                if (attempt >= 8)
                {
                    Logger.Log($"[MW] TryApplyExpansion: Container not ready after {attempt} attempts, giving up");
                    return;
                }
                Logger.Log($"[MW] TryApplyExpansion: Container not ready, retrying attempt {attempt + 1}");
                Dispatcher.BeginInvoke(() => TryApplyExpansionWithRetries(container, attempt + 1), DispatcherPriority.Loaded);
                return;
            }

            // Move to front for predictable order (preserve user's leftmost)
            try { MoveCCToFront(container); } catch { }

            // Force layout so sizes are realized
            try { CCItems?.UpdateLayout(); container?.UpdateLayout(); } catch { }

            // The ScrollViewer must be the direct parent of CCItems; any other parent ends the
            // method without sizing.
            var sv = (CCItems?.Parent as ScrollViewer);
            if (sv is null)
            {
                Logger.Log("[MW] TryApplyExpansion: CCItems has no ScrollViewer parent");
                return;
            }

            // Gate: ensure the ScrollViewer has meaningful size and the container is loaded
            if (sv.ActualWidth <= 1 || sv.ActualHeight <= 1 || !(container.IsLoaded) || container.ActualWidth < 0 || container.ActualHeight < 0)
            {
                // The size gate uses the same limit, so eight deferrals in total across both gates
                // end the attempt.
                if (attempt >= 8)
                {
                    Logger.Log($"[MW] TryApplyExpansion: giving up after {attempt} attempts. " +
                               $"SV={sv.ActualWidth}x{sv.ActualHeight}, CC={container.ActualWidth}x{container.ActualHeight}");
                    return;
                }

                // Attempts 0 and 1 re-queue at Loaded, attempts 2 and 3 at ApplicationIdle, and
                // later ones at Render.
                var prio = attempt < 2 ? DispatcherPriority.Loaded :
                           attempt < 4 ? DispatcherPriority.ApplicationIdle :
                           DispatcherPriority.Render;

                Logger.Log($"[MW] TryApplyExpansion: defer attempt {attempt + 1} at {prio} " +
                           $"(SV {sv.ActualWidth}x{sv.ActualHeight}, CC {container.ActualWidth}x{container.ActualHeight})");

                Dispatcher.BeginInvoke(() => TryApplyExpansionWithRetries(container, attempt + 1), prio);
                return;
            }

            // Fill the host area
            double targetW = Math.Max(0, sv.ActualWidth - 10); // account for margins
            // Ten pixels are taken off each side's extent and the result is clamped at zero. For
            // example, an 810x610 viewer gives an 800x600 target.
            double targetH = Math.Max(0, sv.ActualHeight - 10);

            Logger.Log($"[MW] ApplyExpansion: target area {targetW}x{targetH}");

            // Pinning Width, Min and Max to the same target stops the container growing or
            // shrinking with its content until these values are changed again.
            container.Width = targetW;
            container.Height = targetH;
            container.MinWidth = targetW;
            container.MaxWidth = targetW;
            container.MinHeight = targetH;
            container.MaxHeight = targetH;

            container.HorizontalAlignment = HorizontalAlignment.Left;
            container.VerticalAlignment = VerticalAlignment.Top;
            container.Margin = new Thickness(0);

            // Verify after the container gets its final sizing
            _ = Dispatcher.BeginInvoke(() =>
            {
                // Runs after the next render pass and only logs the realised sizes; it does not
                // change layout.
                Logger.Log($"[MW] PostRender sizes: SV {sv.ActualWidth}x{sv.ActualHeight}, " +
                           $"CCC {container.ActualWidth}x{container.ActualHeight}");
            }, DispatcherPriority.Render);
        }
    }
}
