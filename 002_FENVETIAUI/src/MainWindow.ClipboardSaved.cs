using FENVETIA.Core;
using FENVETIA.Core.Capture;
using FENVETIA.Core.ClipboardMonitor;
using FENVETIA.Core.Config;
using FENVETIA.Core.Recall;
using FENVETIA.Core.Services;
using FENVETIA.Core.Storage;
using FENVETIA.Core.Storage.Sqlite;
using FENVETIA.UI.Containers;
using FENVETIA.UI.Dialogs;
using FENVETIA.UI.Helpers;
using FENVETIA.UI.Preview;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Media;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using FENVETIA.Core.Utils;


namespace FENVETIA.UI
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>The URL group's host hooks: session, sheet lookups, inspector ops and the
        /// metadata echo into the left panel. MakePreview wires every URL group it makes.</summary>
        private void WireUrlGroupHooks(UrlGroupPreview ugp)
        {
            // Each URL group's tile tools resolve against its OWN page.
            ugp.GetCurrentSession = () => (SessionBox?.Text ?? "").Trim();
            ugp.GetSessionSheetPaths = (sheetPath) =>
            {
                string sess = _recDb.GetSessionForPath(sheetPath);
                // A sheet with no session yields an empty list. Pages with blank full paths
                // are dropped from the result.
                if (string.IsNullOrWhiteSpace(sess)) return new System.Collections.Generic.List<string>();
                return _recDb.GetPagesForSession(sess, "URL")
                    .Select(pg => pg.FullPath ?? "")
                    .Where(fp => !string.IsNullOrWhiteSpace(fp))
                    .ToList();
            };
            // ??= keeps a sheet-info resolver the preview already has and only installs this
            // one when none is set.
            ugp.GetSheetInfo ??= (sheetPath) =>
            {
                var rec = _recDb.GetClipByFullPath(sheetPath);
                // A sheet with no record yields page 0 with an empty session and category.
                return (rec?.PageNumber ?? 0, rec?.Session ?? "", rec?.Category ?? "");
            };
            WireUrlInspectorOps(ugp);
            // A delete or a page change re-flows the session's pages and refreshes their counts.
            ugp.SheetStructureChanged ??= () => QueueSheetCompaction("URL");
            ugp.MetaShown += (t, c, s) =>
            {

                // The metadata table trains the title/category/
                // comment boxes — an empty cell keeps the current
                // values. The value is taken as stored.
                if (!string.IsNullOrWhiteSpace(t)) SetTitleBoxFromCode(t);

                if (!string.IsNullOrWhiteSpace(c)) CategoryBox.Text = c;
                if (!string.IsNullOrWhiteSpace(s)) CommentsBox.Text = s;
            };
            ugp.MetaChanged += (t, c, s) =>
            {
                if (!string.IsNullOrWhiteSpace(t)) SetTitleBoxFromCode(t);
                if (!string.IsNullOrWhiteSpace(c)) CategoryBox.Text = c;
                if (!string.IsNullOrWhiteSpace(s)) CommentsBox.Text = s;
            };
        }

        private void OnClipboardSaved(ClipboardFormat fmt, string fileName, byte[] bytes)
        {
            // ========== DIAGNOSTIC LOGGING ==========
            Logger.Log($"OnClipboardSaved: Format={fmt}, FileName={fileName}, BytesLength={bytes.Length}");

            // This key indexes _live and is compared against "URL", "WAV", "MP3" and "MIDI" below.
            // Url maps to "URL" explicitly, and every other format uses its upper-cased enum name,
            // e.g. Wav gives "WAV".
            string formatName = fmt == ClipboardFormat.Url ? "URL" : fmt.ToString().ToUpper();

            if (!_live.TryGetValue(formatName, out var cc))
            {
                Logger.Log($"OnClipboardSaved: Creating NEW container for {formatName}");
                cc = new FormatContainer();
                // ════════════════════════════════════════════════════════════════════════════════════
                // ✅ ONLY skip on FIRST clip after container is newly created
                // If there's existing saved data, allow hydration
                // ════════════════════════════════════════════════════════════════════════════════════
                if (fmt == ClipboardFormat.Wav || formatName.Equals("MP3", StringComparison.OrdinalIgnoreCase))
                {
                    // Check if this is a fresh container with NO existing data
                    var existingClips = _recDb.GetRecent(formatName, 1);

                    // The skip flags are set only when the database has no clip at all for this
                    // format. A new container over saved data still hydrates normally.
                    if (existingClips != null && existingClips.Count > 0)
                    {
                        // Container has saved data - allow normal hydration
                        Logger.Log($"OnClipboardSaved: Found existing data for {formatName} - allowing normal hydration");
                    }
                    else
                    {
                        // No existing data - this is a fresh clip
                        cc.SkipNextHydrate = true;
                        cc.SkipAudioTileHydration = true;
                        Logger.Log($"OnClipboardSaved: No existing data - Set SkipNextHydrate=true and SkipAudioTileHydration=true for {formatName}");
                    }
                }

                // Initialize container
                cc.Initialise(formatName, count: 1, fmt);
                cc.SetGridInfo("0", "00", "0");

                // Wire up events
                cc.NavigationRequested += CC_NavigationRequested;
                cc.SetRecallEngine(_recDb);
                cc.RecallRequested += Cc_RecallRequested;
                cc.PageLeaving += Cc_PageLeaving;
                // handledEventsToo makes the focus call run even when a child control has already
                // handled the click.
                cc.AddHandler(UIElement.PreviewMouseLeftButtonDownEvent,
                              new MouseButtonEventHandler((_, __) => FocusContainerOnly(cc)),
                              handledEventsToo: true);
                cc.StatusMessageRequested += CC_StatusMessageRequested;
                cc.ExpandRequested += CC_ExpandRequested;
                cc.CreateNextPageRequested += Cc_CreateNextPageRequested;
                AttachFocusHandlers(cc);

                _live[formatName] = cc;
                CCCollection.Add(cc);

                Logger.Log($"OnClipboardSaved: Container {formatName} added, IsLoaded={cc.IsLoaded}");

                // Force layout update
                cc.UpdateLayout();
                // The second layout pass runs at Loaded priority, after the container has joined
                // CCCollection and been realized.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    cc.UpdateLayout();
                    Logger.Log($"OnClipboardSaved: Container {formatName} layout initialized, IsLoaded={cc.IsLoaded}");
                }), System.Windows.Threading.DispatcherPriority.Loaded);
            }
            else
            {
                // Container EXISTS and HAS DATA - refresh count and show the clip just saved
                Logger.Log($"OnClipboardSaved: Reusing existing container for {formatName}, IsLoaded={cc.IsLoaded}");
                cc.RefreshCount();
                Logger.Log($"OnClipboardSaved: Refreshed container count after reuse");

                // AUTO-FOLLOW: a formatted copy just landed on a page. The
                // live clip's own record carries that page number — jump
                // there so what you copied is what you're looking at.
                // URL + WAV + MP3. Only when the landing page actually
                // differs from the one shown.
                if (formatName == "URL" || formatName == "WAV" || formatName == "MP3")
                {
                    try
                    {
                        var saveSess   = _recDb.GetSessionForPath(_currentClipPath);
                        // The landing page comes from the stored record of _currentClipPath. A
                        // missing record gives null, and no jump happens.
                        int? landedPage = _recDb.GetClipByFullPath(_currentClipPath)?.PageNumber;
                        if (landedPage.HasValue &&
                            cc.CurrentPageNumber != landedPage.Value)
                        {
                            int po = landedPage.Value;
                            // The page number is copied into a local before capture. The jump runs
                            // at Background priority, after the work queued by this save.
                            Dispatcher.BeginInvoke(new Action(() => cc.GoToSessionPage(po)),
                                System.Windows.Threading.DispatcherPriority.Background);
                            Logger.Log($"OnClipboardSaved: AUTO-FOLLOW → page {po} (sess='{saveSess}')");
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Log("OnClipboardSaved: auto-follow failed: " + ex.Message);
                    }
                }
            }

            // Create the clipboard payload
            var ext = Path.GetExtension(fileName).TrimStart('.');
            // Give the save a REAL origin path where one exists so its
            // Visual Reference menu is enabled: the explicitly-loaded file
            // wins when its extension matches; else leave empty so formats
            // without a known origin stay disabled.
            string originForRef = "";
            try
            {
                string cur = _currentClipPath ?? "";
                // The origin is bound only when the loaded file exists and its extension matches
                // the saved one, ignoring case; for example, C:\a\x.WAV matches "wav". Any
                // exception from the path checks leaves the origin empty.
                if (!string.IsNullOrWhiteSpace(cur) && File.Exists(cur) &&
                    string.Equals(Path.GetExtension(cur).TrimStart('.'), ext, StringComparison.OrdinalIgnoreCase))
                {
                    originForRef = cur;
                }
            }
            catch { }
            var payload = new ClipboardPayload(bytes, ext, formatName, OriginPath: originForRef);
            cc.SetCurrentPayload(payload);
            if (originForRef.Length > 0) { cc.SetCurrentFile(originForRef); Logger.Log("OnClipboardSaved: bound container file -> " + originForRef); }

            // OVERRIDE: Set SkipNextHydrate AFTER SetCurrentPayload to prevent Refresh() from clearing it
            // This flag will be used on the NEXT Refresh() call (if there is one)
            cc.SkipNextHydrate = true;

            // Make the preview
            var preview = MakePreview(payload);
            if (preview is UrlGroupPreview ugp)
            {
                ugp.BackingFilePath = _currentClipPath;
                // Reload with the sheet's sidecar, so each slot keeps its score, class and colour.
                ugp.LoadBytes(bytes, fileName);
                // The pending group fields are cleared once this preview is wired, so they cannot
                // carry into the next URL save.
                _pendingGroupTitle = _pendingGroupCategory = _pendingGroupSummary = null;
            }
            // A file collection is backed by its stored list, so Rename Sel is saved to it.
            else if (preview is FileCollectionPreview fcp) fcp.BackingFilePath = _currentClipPath;

            cc.InsertFront(fileName);
            var isAudioFormat = formatName == "WAV" || formatName == "MP3";
            AudioPreview audioPreview = null;

            if (isAudioFormat)
            {
                // An AudioPreview already in the host is reused, so the tile goes into the group
                // currently on screen; a new preview is shown only when the host holds none.
                audioPreview = cc.PreviewHost?.Content as AudioPreview;
                if (audioPreview == null && preview is AudioPreview ap2)
                {
                    // The flag is raised before ShowPreview so it is already in effect when the
                    // preview is first shown; it is only reached when the host held no
                    // AudioPreview, and the fresh AudioPreview then receives the new tile.
                    cc.SkipAudioTileHydration = true;
                    Logger.Log($"OnClipboardSaved: Setting SkipAudioTileHydration=true before ShowPreview for {formatName}");
                    cc.ShowPreview(ap2);
                    MoveCCToFront(cc);
                    audioPreview = ap2;
                    Logger.Log($"OnClipboardSaved: AudioPreview shown for {formatName}");
                }
                else if (audioPreview == null)
                {
                    cc.ShowPreview(preview);
                    MoveCCToFront(cc);
                }

            }
            if (isAudioFormat && audioPreview != null)
            {
                try
                {
                    var group = audioPreview.Group;

                    // File-drop names take precedence for the tile label.
                    // Here we only handle the GROUP-level label (the first
                    // file's name is what we hand to the new audio tile).
                    string bookNameForGroup = null;
                    try
                    {
                        if (System.Windows.Clipboard.ContainsFileDropList())
                        {
                            var paths = System.Windows.Clipboard.GetFileDropList();
                            if (paths != null && paths.Count > 0)
                                bookNameForGroup = System.IO.Path.GetFileNameWithoutExtension(paths[0]);
                        }
                    }
                    catch { }
                    string poolLabel = null;
                    try { poolLabel = System.IO.Path.GetFileNameWithoutExtension(fileName); }
                    catch { }

                    // A name from the pool store is never used as the
                    // user's label.
                    bool isPoolPath = false;
                    try
                    {
                        _ = AppPaths.AppData;
                        var _pool = Path.Combine(DataRoot.Path, "ClipboardStore");
                        isPoolPath = fileName.StartsWith(_pool, StringComparison.OrdinalIgnoreCase);
                    }
                    catch { }
                    // Label precedence is the pending render label, then the first drop-list file
                    // name, then the saved file name. The saved name is used only when the file is
                    // outside DataRoot\ClipboardStore, so a pool name is never offered as the
                    // user's label.
                    group.PendingLabelForNextAdd = _pendingAudioLabel ?? bookNameForGroup ?? (isPoolPath ? null : poolLabel);

                    // SEAL-ON-RETURN: a gap left by the previous capture
                    // is sealed here, before the new entry is added.
                    try
                    {
                        // Sealing runs before the add. A failure is only logged, and the save
                        // continues with the gap unsealed.
                        var nsRes = group.SealGapsForNextEntry();
                        if (nsRes.DidWork)
                        {
                            ToastService.Show(nsRes.Summary, 3);
                            StatusStrip.Text = nsRes.Summary;
                        }
                    }
                    catch (Exception nsEx)
                    {
                        Core.Utils.Logger.Log("[SEAL] pre-save seal failed, continuing: " + nsEx.Message);
                    }

                    bool added = false;
                    string friendlyLabel = group.PendingLabelForNextAdd;
                    if (!string.IsNullOrWhiteSpace(friendlyLabel))
                    {
                        Logger.Log("OnClipboardSaved: Setting DisplayNameMap for audio: Path=" + fileName + ", Label=" + friendlyLabel);
                        DisplayNameMap.Set(fileName, friendlyLabel);
                    }
                    else
                    {
                        Logger.Log("OnClipboardSaved: No friendly label for audio: Path=" + fileName);
                    }
                    // The render feed path wins as the tile source; else
                    // the first file on the clipboard's drop list.
                    try
                    {
                        // The render feed path wins over the clipboard drop list. Either one is
                        // used only if it exists on disk and ends in .wav or .mp3, compared in
                        // lower case.
                        string feedPath = null;
                        if (!string.IsNullOrWhiteSpace(_renderFeedPath)) { feedPath = _renderFeedPath; }
                        else if (System.Windows.Clipboard.ContainsFileDropList())
                        {
                            var _dl = System.Windows.Clipboard.GetFileDropList();
                            if (_dl != null && _dl.Count > 0) feedPath = _dl[0];
                        }
                        if (feedPath != null)
                        {
                            string rfExt = (Path.GetExtension(feedPath) ?? "").ToLowerInvariant();
                            if (File.Exists(feedPath) && (rfExt == ".wav" || rfExt == ".mp3"))
                            {
                                added = group.TryAddFromFile(feedPath);
                                if (added) StatusStrip.Text = "Audio loaded (original path) into tiles.";
                                Core.Utils.Logger.Log("[RenderToWav] UI-layer tile add from '" + feedPath + "' = " + (added ? "OK" : "REFUSED"));
                            }
                        }
                    }
                    catch { }
                    // If neither the feed path nor the saved path adds a tile, the status strip is
                    // left unchanged.
                    if (!added)
                    {
                        string path = _currentClipPath;
                        if (!string.IsNullOrEmpty(path) && File.Exists(path))
                        {
                            added = group.TryAddFromFile(path);
                            if (added) StatusStrip.Text = "Audio loaded from saved path into tiles.";
                        }
                    }

                    // The pending label is cleared whether or not a tile was added, so it cannot
                    // label a later save.
                    _pendingAudioLabel = null;
                }
                catch (Exception ex)
                {
                    Logger.Log("Audio tile injection failed: " + ex.Message);
                    StatusStrip.Text = "Audio saved, but tile injection failed.";
                }
            }
            else if (!isAudioFormat && preview != null)
            {
                // --- Non-audio formats (URL, MIDI, etc.) ---
                Logger.Log("OnClipboardSaved: Showing preview for non-audio format " + formatName);
                cc.ShowPreview(preview);
                MoveCCToFront(cc);

                // Force preview visibility immediately
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        cc.UpdateLayout();

                        if (cc.PreviewHost?.Content != null)
                        {
                            Logger.Log($"OnClipboardSaved: Preview successfully displayed for {formatName}");
                        }
                        else
                        {
                            Logger.Log($"OnClipboardSaved: WARNING - Preview host content is null for {formatName}");
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Log($"OnClipboardSaved: Preview display error for {formatName}: {ex.Message}");
                    }
                }), System.Windows.Threading.DispatcherPriority.Loaded);
            }

            // --- URL: highlight the last filled row ---
            if (fmt == ClipboardFormat.Url && cc?.PreviewHost?.Content is UrlGroupPreview ugp2)
            {
                // The highlight runs at Loaded priority on the preview's dispatcher, after its
                // rows are laid out.
                ugp2.Dispatcher.BeginInvoke(new Action(() =>
                {
                    ugp2.HighlightLastNonEmpty();
                }), System.Windows.Threading.DispatcherPriority.Loaded);
            }

            // Force layout update for all containers
            cc.UpdateLayout();

            // CRITICAL: Ensure container is ready for expansion after preview is loaded
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    CCItems?.UpdateLayout();
                    cc.UpdateLayout();

                    // Verify container is ready for expansion
                    if (cc.ActualWidth > 0 && cc.ActualHeight > 0)
                    {
                        Logger.Log($"OnClipboardSaved: Container {formatName} ready for expansion - {cc.ActualWidth}x{cc.ActualHeight}");
                    }
                    else
                    {
                        Logger.Log($"OnClipboardSaved: Container {formatName} dimensions not ready - deferring further");
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            CCItems?.UpdateLayout();
                            cc.UpdateLayout();
                            Logger.Log($"OnClipboardSaved: Final layout pass for {formatName} - {cc.ActualWidth}x{cc.ActualHeight}");
                        }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log($"OnClipboardSaved: Layout initialization error for {formatName} - {ex.Message}");
                }
            }), System.Windows.Threading.DispatcherPriority.Render);

            // If DIFFERENT media is maximized, restore the deck first so the
            // arriving save is SEEN (the save itself already ran above).
            // WAV/MIDI/URL are handled by their own seamless entry below.
            bool isAutoFollowFamily = formatName == "WAV" || formatName == "MIDI" || formatName == "URL";
            // This runs only when some container is maximized and it is not the one this save
            // landed in; a save into the maximized container leaves the layout alone.
            if (!isAutoFollowFamily && !string.IsNullOrEmpty(formatName) &&
                _expandedContainer != null && _live.TryGetValue(formatName, out var sameMedia) &&
                sameMedia != null && !ReferenceEquals(_expandedContainer, sameMedia))
            {
                var expanded = _expandedContainer;
                Core.Utils.Logger.Log($"[SaveSeen] {formatName} saved while {expanded.Format.Tag()} is maximized - restoring the deck so the save is seen");
                try
                {
                    expanded.SetExpanded(false);
                    // The restore handler runs only if SetExpanded(false) left _expandedContainer
                    // pointing at the same container; if that call already cleared or replaced it,
                    // the deck is not restored a second time.
                    if (ReferenceEquals(_expandedContainer, expanded))
                        CC_ExpandRequested(expanded, false);
                }
                catch (Exception ex) { Core.Utils.Logger.Log("[SaveSeen] restore failed: " + ex.Message); }
            }
            if (isAutoFollowFamily)
            {
                MaximizeTiledThenFocusCyan(formatName);
            }

            // The new entry MUST be at front-left position (index 0)
            if (!string.IsNullOrEmpty(formatName) && _live.TryGetValue(formatName, out var container))
            {
                if (container != null)
                {
                    MoveCCToFront(container);
                    // A fresh save must be SEEN. When the arriving save
                    // is WAV/MIDI/URL, its seamless entry drives the
                    // view — no competing snap here.
                    if (!isAutoFollowFamily)
                    {
                        // The freeze state is read when the work is queued, not when it runs.
                        // Frozen brings this container into view; otherwise the deck scrolls back
                        // to offset 0.
                        var expandedNow = FreezeBtn?.IsChecked == true;
                        FormatContainer target = container;
                        // Frozen: bring the strip into view. Otherwise
                        // scroll the deck back to its front.
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            try
                            {
                                if (!expandedNow) { DeckScroller?.ScrollToHorizontalOffset(0); return; }
                                target.BringIntoView();
                            }
                            catch (Exception ex) { Core.Utils.Logger.Log("[SaveSeen] scroll failed: " + ex.Message); }
                        }), System.Windows.Threading.DispatcherPriority.Loaded);
                    }
                }
            }
        }

        // RENDER-TO-WAV: a rendered MIDI .wav is filed on the WAV pages.
        // SAFETY: the source .wav is only ever READ to snapshot the bytes;
        // the original is never moved, written, or deleted. This call adds
        // the snapshot as ONE tile on the WAV pages under the given label.
        private bool SaveRenderedWavToFenvetiaPages(string wavPath, string label, bool jumpToWav)
        {
            try
            {
                // A blank or missing source returns false before anything is read or saved. Any
                // later exception is caught below and also returns false.
                if (string.IsNullOrWhiteSpace(wavPath) || !System.IO.File.Exists(wavPath))
                {
                    Core.Utils.Logger.Log("[RenderToWav] source missing: '" + wavPath + "'");
                    return false;
                }

                // (a) Snapshot the bytes. Read-only — never disturbs the original.
                byte[] wavBytes = FENVETIA.Core.Security.MediaVault.ReadAllBytes(wavPath);

                // (b) The current boxes give session, category, comment and
                // the fallback title.
                string sess = SessionBox.Text?.Trim() ?? "";
                string cat  = CategoryBox.Text?.Trim() ?? "";
                string cmt  = CommentsBox.Text?.Trim() ?? "";
                string ttl  = TitleBox.Text?.Trim() ?? "";     // safety net, NOT an override

                // (c) Save through FENVETIA's normal path (updates the dated pool clip).
                string newPath = _saver.Save(wavBytes, "wav", sess, cat, label, "", ImportanceBox.Text, cmt);
                Core.Utils.Logger.Log("[RenderToWav] '" + label + "' → " + newPath);
                // This points at the saved pool clip for now and is replaced with the sheet path
                // once the page is filed.
                _currentClipPath = newPath;

                // (d) The friendly name rides into the display map; the
                // saved clip filename stays the rendered original.
                DisplayNameMap.Set(newPath, label);
                // This label is consumed only by OnClipboardSaved on the jump path; the stay path
                // clears it.
                _pendingAudioLabel = label;

                // (e) File into the same WAV page family that owns this session.
                byte[] hashBytes;
                // The SHA-1 of the rendered bytes is stored only on a newly inserted page record.
                using (var sha1 = System.Security.Cryptography.SHA1.Create()) hashBytes = sha1.ComputeHash(wavBytes);
                var mgr = new FENVETIA.Core.Services.AudioSheetManager(Path.Combine(DataRoot.Path, "ClipboardStore"));

                // The intended session must be the WAV container's current
                // session before the sheet is looked up.
                if (_live.TryGetValue("WAV", out var wavCont)) wavCont.SetCurrentSession(sess);

                // The incomplete page is reused only when its file exists and loads; a load
                // failure falls through to a fresh sheet.
                var existingPage = _recDb.GetIncompletePageForSession(sess, "WAV");
                FENVETIA.Core.Models.AudioSheet sheet = null;
                bool wasReused = false;
                if (existingPage != null && !string.IsNullOrWhiteSpace(existingPage.FullPath) && File.Exists(existingPage.FullPath))
                {
                    try
                    {
                        sheet = FENVETIA.Core.Models.AudioSheet.Load(existingPage.FullPath);
                        wasReused = true;
                    }
                    catch (Exception loadEx)
                    {
                        Core.Utils.Logger.Log("[RenderToWav] existing sheet unreadable - " + loadEx.Message);
                        sheet = null;
                    }
                }
                // A full page is never broken up: start a fresh sheet instead.
                if (sheet == null || (sheet.Tiles?.Count ?? 0) >= FenvetiaLimits.EffectiveAudioPerPage)
                {
                    // A missing, unreadable or full sheet is replaced by a fresh one. With
                    // AudioFilesPerPage tiles already on it, the render starts a new page instead
                    // of growing the old one.
                    sheet = mgr.CreateNew();
                    wasReused = false;
                }

                var tiles = (sheet.Tiles ?? new System.Collections.Generic.List<FENVETIA.Core.Models.AudioTileState>())
                    .ToList();

                // The new tile takes the next free index. With 3 tiles already present it becomes
                // index 3, and the quick-rename position set below becomes 4.
                int nextIndex = tiles.Count;
                tiles.Add(new FENVETIA.Core.Models.AudioTileState
                {
                    Index = nextIndex, Label = label, Path = newPath,
                    Volume = 0.75f, Pan = 0f, Mute = false, Solo = false, OffsetMs = 0
                });

                // Overwrite EXACTLY the page the reused sheet occupies
                // (matched by full path); otherwise the fresh sheet gets a
                // new page at max+1.
                bool sameSheet = wasReused
                    && existingPage != null
                    && existingPage.FullPath == sheet.FullPath;

                string existingTitle;
                if (sameSheet)
                {
                    // A reused page keeps its own stored title, so the render never moves it under
                    // another title.
                    existingTitle = existingPage!.Title;          // never re-parent
                }
                else
                {
                    // Safety net only: fresh page inherits the newest
                    // page's stored title — box text never overrides.
                    existingTitle = ttl;
                    try
                    {
                        var pages = _recDb.GetPagesForSession(sess, "WAV");
                        // The newest page is the one with the highest page number, with a null
                        // number counted as 0. A blank title there keeps the title-box fallback.
                        var newest = pages?.OrderByDescending(pg => pg.PageNumber ?? 0).FirstOrDefault();
                        if (newest != null && !string.IsNullOrWhiteSpace(newest.Title))
                            existingTitle = newest.Title;
                    }
                    catch (Exception inEx)
                    {
                        Core.Utils.Logger.Log("[RenderToWav] title inheritance lookup failed - " + inEx.Message);
                    }
                }

                // The sheet file is written before any database change. If Save throws, the catch
                // returns false and no page record is touched.
                mgr.Save(sheet, existingTitle, cat, cmt, tiles);

                if (sameSheet)
                {
                    int itemCount = tiles.Count;
                    // A page is complete once its tile count reaches the limit. For example, with
                    // a limit of N and N tiles it is marked complete, so the next render starts a
                    // new sheet.
                    bool isComplete = itemCount >= FenvetiaLimits.EffectiveAudioPerPage;
                    _recDb.UpdatePageItemCount(existingPage.Id, itemCount, isComplete);
                    _currentClipId = existingPage.Id;
                    Core.Utils.Logger.Log($"[RenderToWav] appended to page ClipId={existingPage.Id} ({itemCount}/{FenvetiaLimits.EffectiveAudioPerPage})");
                }
                else
                {
                    // A fresh sheet is numbered after the session's highest WAV page; for example,
                    // a maximum of 4 gives page 5.
                    int nextPage = _recDb.GetMaxPageNumber(sess, "WAV") + 1;
                    int rtItem = tiles.Count;
                    var rec = new FENVETIA.Core.Storage.Sqlite.ClipRecord
                    {
                        Session = sess, Category = cat, Title = existingTitle, Summary = cmt,
                        Importance = ImportanceBox.Text, Format = "WAV",
                        Ext = "json", Path = sheet.FileName, FullPath = sheet.FullPath,
                        Hash = hashBytes, CreatedAt = System.DateTime.UtcNow,
                        PageNumber = nextPage, ItemCount = rtItem,
                        MaxItems = FenvetiaLimits.EffectiveAudioPerPage,
                        IsPageComplete = (rtItem >= FenvetiaLimits.EffectiveAudioPerPage)
                    };
                    _currentClipId = _recDb.InsertClip(rec);
                    Core.Utils.Logger.Log($"[RenderToWav] inserted new page ClipId={_currentClipId}, Page {nextPage}");
                }
                _currentClipPath = sheet.FullPath;

                // BIND-ON-WRITE: if the WAV grid has no sheet yet, the
                // freshly written sheet becomes its CurrentSheetPath.
                try
                {
                    // The grid is bound only when it has no sheet yet; an existing binding is
                    // never replaced.
                    if (_live.TryGetValue("WAV", out var cont)
                        && cont.PreviewHost?.Content is FENVETIA.UI.Preview.AudioPreview bindPrev
                        && bindPrev.Group != null
                        && string.IsNullOrWhiteSpace(bindPrev.Group.CurrentSheetPath))
                    {
                        bindPrev.Group.CurrentSheetPath = sheet.FullPath;
                        Core.Utils.Logger.Log("[RenderToWav] BIND-ON-WRITE: bound grid to '" + System.IO.Path.GetFileName(sheet.FullPath) + "'");
                    }
                }
                catch (Exception bindEx)
                {
                    Core.Utils.Logger.Log("[RenderToWav] BIND-ON-WRITE skipped: " + bindEx.Message);
                }

                _recall.AddClip("WAV", sheet.FullPath, existingTitle);

                // The quick-rename entry opens just after the tile added above.
                _pendingQuickRenamePos = nextIndex + 1;

                // Jump: the render follows its audio onto the WAV pages.
                // Stay: the render is saved in place.
                if (jumpToWav)
                {
                    // The jump carries the feed path for the tile add.
                    _renderFeedPath = newPath;
                    // On a jump, _renderFeedPath makes the re-entrant OnClipboardSaved add its
                    // tile from newPath rather than from the drop list or _currentClipPath. By
                    // this point _currentClipPath already holds the sheet path. The finally clears
                    // the feed path even if the call throws, so a later ordinary copy never picks
                    // it up.
                    try { OnClipboardSaved(ClipboardFormat.Wav, System.IO.Path.GetFileName(newPath), wavBytes); }
                    finally { _renderFeedPath = null; }
                }
                else
                {
                    // No OnClipboardSaved call follows in stay mode, so the label would otherwise
                    // linger into the next audio save.
                    _pendingAudioLabel = null; // nothing will consume it
                    _pendingQuickRenamePos = -1; // nor this position
                    // The tiles must follow the sheet: if the container
                    // still shows the sheet just updated, add the freshly
                    // filed clip to its tile set silently.
                    try
                    {
                        // The silent sync runs only when the WAV grid shows this very sheet, with
                        // paths compared ignoring case. Otherwise the tile appears when that sheet
                        // is next loaded.
                        if (_live.TryGetValue("WAV", out var cont)
                            && cont.PreviewHost?.Content is FENVETIA.UI.Preview.AudioPreview ap
                            && ap.Group != null
                            && string.Equals(ap.Group.CurrentSheetPath, sheet.FullPath, StringComparison.OrdinalIgnoreCase))
                        {
                            // deselect first so the tile is a silent insert
                            ap.Group.DeselectAllTiles();
                            // The label must be set before TryAddFromFile so the new tile is
                            // named.
                            ap.Group.PendingLabelForNextAdd = label;
                            bool added = ap.Group.TryAddFromFile(newPath);
                            Core.Utils.Logger.Log("[RenderToWav] STAY-mode silent grid sync = " + (added ? "OK" : "REFUSED"));
                        }
                    }
                    catch (Exception txEx)
                    {
                        Core.Utils.Logger.Log("[RenderToWav] STAY-mode grid sync skipped: " + txEx.Message);
                    }
                }

                StatusStrip.Text = "MIDI render filed on the WAV pages as '" + label + "'.";
                return true;
            }
            catch (Exception ex)
            {
                Core.Utils.Logger.Log("[RenderToWav] FAILED: " + ex.Message);
                return false;
            }
        }














        // ==============================================================================
        // ZERO-GAP SEAMLESS ENTRY — the container maximizes AND the cyan entry box
        // becomes the working focus the instant content is loaded.
        //
        // TIMING - maximizing re-lays the deck. A direct same-dispatcher focus call
        // races that layout pass (the focus gets clobbered). So we BeginInvoke, then
        // a short DispatcherTimer (~350ms) before focusing the entry box.
        private void MaximizeTiledThenFocusCyan(string formatName)
        {
            // Loaded priority lets the container finish its current layout before it is expanded.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // The container MAXIMIZES the instant content loads, so the
                // cyan box sits front and center.
                try
                {
                    if (_live.TryGetValue(formatName, out var cOpen) && !cOpen.IsExpanded)
                    {
                        Core.Utils.Logger.Log("[SeamlessEntry] " + formatName + ": maximizing container before CYAN focus");
                        cOpen.SetExpanded(true);
                    }
                }
                catch (Exception exMax) { Core.Utils.Logger.Log("[SeamlessEntry] " + formatName + " maximize: " + exMax.Message); }
                if (formatName == "MIDI")
                {
                    // MIDI: quick-rename entry for the newest clip.
                    var midiLag = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
                    // Stopping first makes the timer fire exactly once.
                    midiLag.Tick += (_, __) =>
                    {
                        midiLag.Stop();
                        try
                        {
                            if (_live.TryGetValue("MIDI", out var cMidi)
                                && cMidi.PreviewHost?.Content is MidiGroupPreview mgp)
                            {
                                Core.Utils.Logger.Log("[SeamlessEntry] MIDI: focusing CYAN quick-rename (newest clip)");
                                // -1 asks for the newest clip, since MIDI keeps no pending
                                // position.
                                mgp.ShowQuickRenameEntry(-1);
                            }
                        }
                        catch (Exception exMidi) { Core.Utils.Logger.Log("[SeamlessEntry] MIDI focus: " + exMidi.Message); }
                    };
                    midiLag.Start();
                    // MIDI returns here so the general timer below is never started for it.
                    return;
                }
                var t = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
                t.Tick += (_, __) =>
                {
                    t.Stop();
                    try
                    {
                        // container is MAXIMIZED now - the cyan entry box is the
                        // working entry point.
                        if (!_live.TryGetValue(formatName, out var cMax)) return;
                        if (formatName == "WAV" &&
                            cMax.PreviewHost?.Content is AudioPreview ap)
                        {
                            // The position is consumed and reset to -1 at once, so a later save
                            // without a render does not reopen the entry at a stale tile position.
                            int pos = _pendingQuickRenamePos;
                            _pendingQuickRenamePos = -1;
                            Core.Utils.Logger.Log("[SeamlessEntry] WAV: focusing CYAN quick-rename (tile " + pos + ")");
                            ap.Group.ShowQuickRenameEntry(pos);
                            return;
                        }

                        if (formatName == "URL" &&
                            cMax.PreviewHost?.Content is UrlGroupPreview ugp)
                        {
                            Core.Utils.Logger.Log("[SeamlessEntry] URL: focusing quick-label box");
                            // The URL group owns a quick-LABEL box; its result
                            // is handled here, wired once.
                            ugp.QuickLabelFinished -= OnUrlQuickLabelFinished;
                            ugp.QuickLabelFinished += OnUrlQuickLabelFinished;
                            ugp.ShowQuickLabelEntry();
                        }
                    }
                    catch (Exception exSeam) { Core.Utils.Logger.Log("[SeamlessEntry] " + formatName + " focus: " + exSeam.Message); }
                };
                t.Start();
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        private void AutoSaveToggle_Checked(object sender, RoutedEventArgs e)
        {
            _monitor.ClipboardChanged += MonitorOnClipboardChanged;
            StatusStrip.Text = "Auto-save enabled";
        }
    }
}
