/*
 * Handles the recall, search and profile actions of the main window, plus a few menu handlers.
 * Recall requests from format containers load a stored clip, either by session and page number or
 * by absolute index. The clip's preview, session, title, category and comments go to the window,
 * and `BuildClipboardDataObject` can put the clip on the clipboard in its native format. Locate
 * builds search options from the filter checkboxes, scope and date range, runs the search and
 * keeps the hits in `_locateHits` and `_enhancedHits` for `ShowLocateHit` to step through. All of
 * this shares the recall database `_recDb`, the per-format container map `_live`,
 * `_focusedContainer` and the `_registered` flag.
 */
using NAudio.Wave;
using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Documents;
using System.Collections.Specialized;
using FENVETIA.Core.Capture;
using FENVETIA.Core.Config;
using FENVETIA.Core.Recall;
using FENVETIA.Core.Session;
using FENVETIA.Core.Services;
using FENVETIA.Core.Storage.Sqlite;
using FENVETIA.UI.Services;
using FENVETIA.UI.Controls;
using FENVETIA.UI.Containers;
using FENVETIA.UI.Models;
using FENVETIA.UI.Preview;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using FENVETIA.UI.Helpers;
using Media = System.Windows.Media;
using FENVETIA.Core.Utils;

namespace FENVETIA.UI {
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Opens the spelling dictionary window with this window as its owner.
        /// </summary>
        private void OnMyDictionary(object sender, RoutedEventArgs e)
        {
            FENVETIA.UI.Services.SpellingService.ShowDictionary(this);
        }

        // Export / Import Profile: the whole profile folder as one .zip, for a backup or another PC.
        private void OnExportProfile(object sender, RoutedEventArgs e)
        {
            // The suggested file name carries today's date from the local clock in yyyyMMdd form,
            // so exports made on different days get different default names.
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Export profile",
                Filter = "Kolate profile (*.zip)|*.zip",
                FileName = "Kolate_profile_" + DateTime.Now.ToString("yyyyMMdd") + ".zip"
            };
            // `ShowDialog` returns a nullable bool, so Cancel (false) and a closed dialog (null)
            // both end here without exporting.
            if (dlg.ShowDialog(this) != true) return;
            // `Export` returns null on success and an error text otherwise; that text is shown to
            // the user as it stands.
            string? err = FENVETIA.UI.Services.ProfileService.Export(dlg.FileName);
            if (err == null) FENVETIA.UI.Services.Notify.Success("Profile exported to " + dlg.FileName, "Export profile");
            else KolateMessageBox.Show(this, "The profile could not be exported:\n\n" + err, "Export profile", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        /// <summary>
        /// Lets the user pick a profile archive and hands it to `ProfileService.Import`, which
        /// reports failure as a non-null message.
        /// </summary>
        private void OnImportProfile(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Import profile",
                Filter = "Kolate profile (*.zip)|*.zip"
            };
            if (dlg.ShowDialog(this) != true) return;
            // A null result means success, just as in the export path.
            string? err = FENVETIA.UI.Services.ProfileService.Import(dlg.FileName);
            if (err == null) FENVETIA.UI.Services.Notify.Success("Profile imported; the previous one is kept beside it.", "Import profile");
            else KolateMessageBox.Show(this, "The profile could not be imported:\n\n" + err, "Import profile", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        /// <summary>
        /// Opens the profile folder in the Windows shell and reports any failure both to the log
        /// and to the user.
        /// </summary>
        private void OnOpenProfileFolder(object sender, RoutedEventArgs e)
        {
            try
            {
                // Ensure the folder exists on disk so the shell can open it.
                Directory.CreateDirectory(FENVETIA.UI.Services.ProfileService.Folder);
                // The folder path is wrapped in quotes so a path with spaces reaches the shell as
                // a single argument.
                Process.Start(new ProcessStartInfo("explorer.exe",
                    "\"" + FENVETIA.UI.Services.ProfileService.Folder + "\"")
                { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                // The exception is logged and shown, not rethrown, so a failed shell launch never
                // ends the click handler with an error.
                FENVETIA.Core.Utils.Logger.Log("[Profile] open folder failed: " + ex.Message);
                FENVETIA.UI.Services.Notify.Error("The profile folder could not be opened: " + ex.Message, "My profile");
            }
        }

        /// <summary>
        /// Registration is the single source of search-scope truth:
        /// unregistered Kolates search only the
        /// current session, so the "All Sessions" item is disabled with an
        /// explanatory tooltip and the combo forced to CurrentSession.
        /// </summary>
        private void ApplySearchScopePolicy()
        {
            // Any exception is logged and swallowed, so a layout that is not fully built cannot
            // break the caller.
            try
            {
                // The combo may not exist yet, for example before the template is loaded; then
                // there is nothing to adjust.
                if (SearchScopeCombo == null)
                    return;

                if (_registered)
                {
                    if (SearchScopeAllItem != null)
                    {
                        SearchScopeAllItem.IsEnabled = true;
                        // Clearing the value, rather than setting an empty tooltip, lets any
                        // tooltip from a style or template show again.
                        SearchScopeAllItem.ClearValue(ToolTipProperty);
                    }
                    // In both branches the combo stays enabled; only the "All Sessions" item is
                    // blocked when unregistered.
                    SearchScopeCombo.IsEnabled = true;
                    SearchScopeCombo.ToolTip = "Search current session only or all sessions";
                }
                else
                {
                    if (SearchScopeAllItem != null)
                    {
                        SearchScopeAllItem.IsEnabled = false;
                        SearchScopeAllItem.ToolTip =
                            "All-sessions search is available in registered Kolate only";
                    }
                    // Index 1 is taken to be the Current Session item. Forcing it means Locate
                    // reads a "CurrentSession" tag from the selected item when unregistered.
                    SearchScopeCombo.SelectedIndex = 1; // Current Session
                    SearchScopeCombo.IsEnabled = true;
                    SearchScopeCombo.ToolTip =
                        "Unregistered Kolate searches the current session only";
                }
            }
            catch (Exception ex)
            {
                FENVETIA.Core.Utils.Logger.Log("[Search] ApplySearchScopePolicy failed: " + ex.Message);
            }
        }

        // Search-result indicator: SecNumberFound header turns lime on a hit and
        // red for ~2 s on a miss, then restores its default foreground.
        private void FlashSearchHeader(bool found)
        {
            // The whole body sits in a try, so a missing brush or timer fault is dropped without
            // notice.
            try
            {
                if (SecNumberFound == null)
                    return;

                // Stopping a running timer first means a new result cancels the pending reset from
                // an earlier miss; a hit then stays lime instead of being reset two seconds later.
                _searchHeaderTimer?.Stop();

                if (found)
                {
                    // A hit sets lime with no timer, so the colour stays until a later miss or
                    // reset changes it.
                    SecNumberFound.Foreground = System.Windows.Media.Brushes.LimeGreen;
                }
                else
                {
                    SecNumberFound.Foreground = System.Windows.Media.Brushes.Red;
                    // The timer is created lazily on the first miss and then reused for later
                    // misses.
                    if (_searchHeaderTimer == null)
                        _searchHeaderTimer = new System.Windows.Threading.DispatcherTimer();
                    // 2000 ms is the length of the red flash on a miss.
                    _searchHeaderTimer.Interval = TimeSpan.FromMilliseconds(2000);
                    _searchHeaderTimer.Tick += (_, __) =>
                    {
                        // Stopping inside Tick makes the timer fire once per miss rather than
                        // every two seconds.
                        _searchHeaderTimer.Stop();
                        // Back to the style's colour, which follows the theme.
                        SecNumberFound.ClearValue(Control.ForegroundProperty);
                    };
                    _searchHeaderTimer.Start();
                }
            }
            catch { /* the flash is cosmetic and must never break Locate */ }
        }

        /// <summary>
        /// Show Duplicates: opens the duplicates report for the current database.
        /// </summary>
        private void SdBtn_Click(object sender, RoutedEventArgs e)
        {
            // Construction or display errors are logged and shown as a toast instead of being
            // thrown out of the click handler.
            try
            {
                // The dialog gets the current database path and this window as owner, so it stays
                // modal over the main window.
                var dlg = new FENVETIA.UI.Dialogs.DuplicatesWindow(GetDbPath()) { Owner = this };
                dlg.ShowDialog();
            }
            catch (Exception ex)
            {
                FENVETIA.Core.Utils.Logger.Log("[SD] ERROR: " + ex.Message);
                ShowToast("Show Duplicates failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Turns a stored clip into a clipboard object for the given upper-case format tag.
        /// Text-like formats add a plain-text copy, images decode to a bitmap, and file-backed
        /// formats add a file-drop list. A null payload or null bytes gives an empty object, and an
        /// unknown tag also adds nothing.
        /// </summary>
        private System.Windows.DataObject BuildClipboardDataObject(string fmt, FENVETIA.Core.Capture.ClipboardPayload payload)
        {
            var data = new System.Windows.DataObject();

            // With no bytes there is nothing to decode, so the empty object is returned and
            // pasting it yields nothing.
            if (payload?.Bytes == null)
                return data;

            switch (fmt)
            {
                case "TXT":
                    // Stored text is decoded as UTF-8 and offered as Unicode text.
                    data.SetData(System.Windows.DataFormats.UnicodeText,
                        System.Text.Encoding.UTF8.GetString(payload.Bytes));
                    break;

                case "RTF":
                    string rtf = System.Text.Encoding.UTF8.GetString(payload.Bytes);
                    // The raw RTF is set first, so it survives even if the plain-text conversion
                    // below fails.
                    data.SetData(System.Windows.DataFormats.Rtf, rtf);
                    // The RTF is loaded into a throwaway FlowDocument only to pull out its plain
                    // text. A parse error is swallowed, leaving the object with RTF alone.
                    try
                    {
                        var flow = new System.Windows.Documents.FlowDocument();
                        var range = new System.Windows.Documents.TextRange(flow.ContentStart, flow.ContentEnd);
                        using (var ms = new System.IO.MemoryStream(payload.Bytes))
                        {
                            range.Load(ms, System.Windows.DataFormats.Rtf);
                            data.SetData(System.Windows.DataFormats.UnicodeText, range.Text);
                        }
                    }
                    catch { }
                    break;

                case "HTML":
                    string html = System.Text.Encoding.UTF8.GetString(payload.Bytes);
                    // HTML is offered both as markup and as text stripped by
                    // `ExtractTextFromHtml`, so plain-text targets can paste it too.
                    data.SetData(System.Windows.DataFormats.Html, html);
                    data.SetData(System.Windows.DataFormats.UnicodeText, ExtractTextFromHtml(html));
                    break;

                case "PNG":
                case "BMP":
                case "GIF":
                case "JPEG":
                    // The four raster formats share one path: the decoder detects the real format
                    // from the bytes, not from the tag.
                    using (var ms = new System.IO.MemoryStream(payload.Bytes))
                    {
                        // `BitmapCacheOption.OnLoad` reads the pixels at once, so the frame stays
                        // usable after the memory stream is disposed at the end of the using
                        // block.
                        var decoder = System.Windows.Media.Imaging.BitmapDecoder.Create(
                            ms,
                            System.Windows.Media.Imaging.BitmapCreateOptions.None,
                            System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
                        // Only the first frame is placed, so a multi-frame GIF pastes as a still
                        // image.
                        data.SetImage(decoder.Frames[0]);
                    }
                    break;

                case "PDF":
                    // PDF goes under a custom format name as a read-only stream of the stored
                    // bytes; no plain-text form is added.
                    data.SetData("Portable Document Format", new System.IO.MemoryStream(payload.Bytes, writable: false));
                    break;

                case "SVG":
                    // SVG is offered three ways: as an image/svg+xml stream, as its XML text, and
                    // as a file when the stored file is still on disk.
                    data.SetData("image/svg+xml", new System.IO.MemoryStream(payload.Bytes, writable: false));
                    data.SetData(System.Windows.DataFormats.UnicodeText,
                        System.Text.Encoding.UTF8.GetString(payload.Bytes));
                    // `FixPath` maps the stored path to the current data root; a null `FilePath`
                    // becomes an empty string, and the `File.Exists` check then skips the file
                    // drop.
                    var svgPath = FENVETIA.Core.Config.DataRoot.FixPath(payload.FilePath ?? "");
                    if (!string.IsNullOrWhiteSpace(svgPath) && System.IO.File.Exists(svgPath))
                    {
                        // The drop list receives `MediaVault.PlainPath` of the file rather than
                        // the stored path itself.
                        var svgFiles = new System.Collections.Specialized.StringCollection { FENVETIA.Core.Security.MediaVault.PlainPath(svgPath) };
                        data.SetFileDropList(svgFiles);
                    }
                    break;

                case "MIDI":
                    // MIDI is file-only: it first tries the recorded file path, then falls back to
                    // `ResolvePreviewFile`, which may produce a file from the bytes with a .mid
                    // extension.
                    var midiPath = FENVETIA.Core.Config.DataRoot.FixPath(payload.FilePath ?? "");
                    // The fallback runs when the path is blank or the file is missing; if it
                    // returns null the path becomes empty and no file drop is set.
                    if (string.IsNullOrWhiteSpace(midiPath) || !System.IO.File.Exists(midiPath))
                        midiPath = ResolvePreviewFile(payload.FilePath ?? "", payload.Bytes, ".mid") ?? "";
                    if (!string.IsNullOrWhiteSpace(midiPath) && System.IO.File.Exists(midiPath))
                    {
                        // Stage a temp copy under the captured display name so the
                        // paste target sees a friendly file name rather than an
                        // opaque hash name.
                        try
                        {
                            // The display name comes from `DisplayNameMap` when one is known,
                            // otherwise from the file name without extension.
                            var friendly = FENVETIA.Core.Services.DisplayNameMap.Get(midiPath)
                                ?? Path.GetFileNameWithoutExtension(midiPath);
                            // Each character not allowed in a Windows file name becomes an
                            // underscore; for example "Song: A/B" becomes "Song_ A_B".
                            foreach (var ch in Path.GetInvalidFileNameChars()) friendly = friendly.Replace(ch, '_');
                            // The staging folder comes from `MediaVault.WorkDir` for a clipboard
                            // folder under the temp path, and is created if missing.
                            var staging = FENVETIA.Core.Security.MediaVault.WorkDir(
                                Path.Combine(Path.GetTempPath(), "FENVETIA_Clipboard"), "FENVETIA_Clipboard");
                            Directory.CreateDirectory(staging);
                            var staged = Path.Combine(staging, friendly + ".mid");
                            // Overwrite is on, so copying another clip with the same display name
                            // replaces the earlier staged file.
                            FENVETIA.Core.Security.MediaVault.CopyOut(midiPath, staged, overwrite: true);
                            // The staged copy is used only if every step above succeeded; on any
                            // exception `midiPath` keeps the original file, which is still offered
                            // below.
                            midiPath = staged;
                        }
                        catch (Exception ex)
                        { FENVETIA.Core.Utils.Logger.Log("[MIDI copy] friendly staging: " + ex.Message); }
                        var midiFiles = new System.Collections.Specialized.StringCollection { FENVETIA.Core.Security.MediaVault.PlainPath(midiPath) };
                        data.SetFileDropList(midiFiles);
                    }
                    break;

                // The payload bytes hold a UTF-8 JSON array of file paths; each path is mapped
                // through `FixPath`, and only files that still exist are added.
                case "FILECOLLECTION":
                    try
                    {
                        var jsonPaths = System.Text.Encoding.UTF8.GetString(payload.Bytes);
                        // A JSON null yields an empty array; malformed JSON throws and is caught
                        // below, leaving no file drop.
                        var filePaths = System.Text.Json.JsonSerializer.Deserialize<string[]>(jsonPaths) ?? Array.Empty<string>();
                        var files = new System.Collections.Specialized.StringCollection();
                        foreach (var p in filePaths)
                        {
                            var fixed_ = FENVETIA.Core.Config.DataRoot.FixPath(p);
                            if (!string.IsNullOrWhiteSpace(fixed_) && System.IO.File.Exists(fixed_))
                                files.Add(FENVETIA.Core.Security.MediaVault.PlainPath(fixed_));
                        }
                        // The drop list is set only when at least one file survived, so a
                        // collection whose files are all gone pastes nothing.
                        if (files.Count > 0)
                        {
                            data.SetFileDropList(files);
                        }
                    }
                    catch (Exception ex)
                    {
                        FENVETIA.Core.Utils.Logger.Log($"[BuildClipboardDataObject] FILECOLLECTION restore failed: {ex.Message}");
                    }
                    break;

                case "URL":
                    // URLs are offered only as Unicode text, so they paste as the address string.
                    data.SetData(System.Windows.DataFormats.UnicodeText,
                        System.Text.Encoding.UTF8.GetString(payload.Bytes));
                    break;

                // WAV and MP3 are offered only as a file drop of the stored file; the audio bytes
                // are not placed on the clipboard. A missing file gives an empty object.
                case "WAV":
                case "MP3":
                    var audioPath = FENVETIA.Core.Config.DataRoot.FixPath(payload.FilePath ?? "");
                    if (!string.IsNullOrEmpty(audioPath) && System.IO.File.Exists(audioPath))
                    {
                        var audioFiles = new System.Collections.Specialized.StringCollection { FENVETIA.Core.Security.MediaVault.PlainPath(audioPath) };
                        data.SetFileDropList(audioFiles);
                    }
                    break;
            }

            return data;
        }

        /// <summary>
        /// Handles a container's request to recall a clip. For the listed formats with a session
        /// name and a page number above zero, the clip is found by page in that session. Otherwise
        /// it falls back to `RecallAbsolute` by index. Either path updates the preview, the
        /// left-panel fields and, when `CopyOnly` is set, the clipboard.
        /// </summary>
        private void Cc_RecallRequested(object sender, FormatContainer.RecallRequestEventArgs e)
        {
            Logger.Log($"[MW.RecallRequested] ENTRY: Format={e.Format}, Index={e.Index}, CopyOnly={e.CopyOnly}");

            // The format tag is upper-cased once, so later comparisons and the `_live` lookup use
            // upper-case keys.
            var fmt = e.Format.ToUpperInvariant();

            // PAGE-BASED RECALL: For ALL formats, if we have Session + PageNumber, use GetPagesForSession
            // This ensures correct SCT position assignment based on PageNumber, not emission order (Index)
            bool manualFormat = fmt == "URL" || fmt == "WAV" || fmt == "MP3" || fmt == "TXT" || fmt == "RTF" || fmt == "PNG" || fmt == "HTML" || fmt == "SVG" || fmt == "BMP" || fmt == "JPEG" || fmt == "GIF" || fmt == "PDF" || fmt == "FILECOLLECTION";
            
            // MIDI is not in the list, so MIDI requests always take the index-based path below.
            if (manualFormat)
            {
                // A blank session or a page number of zero or less also drops to the index path,
                // even for a listed format.
                if (!string.IsNullOrWhiteSpace(e.Session) && e.PageNumber > 0)
                {
                    Logger.Log($"[MW.RecallRequested] Using PAGE-BASED recall for {fmt} - Session='{e.Session}', PageNumber={e.PageNumber}");

                    var pages = _recDb.GetPagesForSession(e.Session, fmt);
                    // The record is matched on `PageNumber`, not on list position; with pages 1, 2
                    // and 4 stored, a request for page 4 finds the third record.
                    var rec = pages?.FirstOrDefault(p => p.PageNumber == e.PageNumber);

                    // A missing page ends the request after logging, with no status message and no
                    // change to the display.
                    if (rec == null)
                    {
                        Logger.Log($"[MW.RecallRequested] FAILED: Page {e.PageNumber} not found in session '{e.Session}'");
                        return;
                    }

                    Logger.Log($"[MW.RecallRequested] Found page: ClipId={rec.Id}, FullPath={rec.FullPath}");

                    // Load the payload directly from the record's FullPath, not via Index
                    var resolved = FENVETIA.Core.Config.DataRoot.FixPath(rec.FullPath);
                    // The stored file must exist after `FixPath`; otherwise the status strip names
                    // the missing path and nothing else changes.
                    if (!System.IO.File.Exists(resolved))
                    {
                        Logger.Log($"[MW.RecallRequested] FAILED: File not found: {resolved}");
                        StatusStrip.Text = $"Page {e.PageNumber}: stored file not found - {resolved}";
                        return;
                    }

                    // A recall with a non-native copy kind attaches that copy
                    // from the stored file instead of the page's primary payload.
                    if (!string.IsNullOrEmpty(e.CopyKind)
                        && !string.Equals(e.CopyKind, "native", StringComparison.OrdinalIgnoreCase))
                    {
                        // The copy-kind path returns at once, so the preview, left panel and
                        // clipboard below are not touched for that request.
                        AttachCopyFromFile(e, fmt, resolved);
                        return;
                    }

                    var itemBytes = FENVETIA.Core.Security.MediaVault.ReadAllBytes(resolved);
                    // The extension is normalised to start with a dot: "png" becomes ".png",
                    // ".png" stays, and a blank extension falls back to ".txt".
                    var itemExt = string.IsNullOrWhiteSpace(rec.Ext) ? ".txt" : (rec.Ext.StartsWith(".") ? rec.Ext : "." + rec.Ext);
                    // The payload is built from the file bytes with the resolved path as its file
                    // path, so file-based clipboard formats can find it later.
                    var payload = new FENVETIA.Core.Capture.ClipboardPayload(itemBytes, itemExt, fmt, "", "", resolved);

                    // Only the first eight hex digits of a SHA-1 of the bytes are logged, to tell
                    // payloads apart in the log.
                    Logger.Log($"[MW.RecallRequested] Loaded page file: {itemBytes.Length} bytes sha={Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(itemBytes)).Substring(0, 8)}");

                    // Full update - same as the non-page path
                    _currentClipPath = resolved;
                    // `_currentClipPath` and the current entry are set before the UI fields, so
                    // anything the field updates trigger sees the recalled clip.
                    SyncCurrentEntry(rec);

                    try
                    {
                        // The flag is raised only for the `SessionBox` assignment and always
                        // lowered in finally, even if the assignment throws.
                        _suppressSessionEvents = true;
                        SessionBox.Text = rec.Session ?? "";
                    }
                    finally
                    {
                        _suppressSessionEvents = false;
                    }

                    // The page prefix is stripped from the stored title before it is shown.
                    SetTitleBoxFromCode(StripPagePrefix(rec.Title));
                    CategoryBox.Text = rec.Category ?? "";
                    CommentsBox.Text = rec.Summary ?? "";

                    // The container for this format is looked up in `_live`; when it is null only
                    // the left panel and clipboard are updated.
                    var manualContainer = _live[fmt];
                    if (manualContainer != null)
                    {
                        // Set flag for WAV/MP3 to skip AudioGroup hydration since we're setting payload immediately
                        if (fmt == "WAV" || fmt == "MP3")
                        {
                            // Set before `ShowPreview`, so the audio preview does not load tiles
                            // from the database; tiles come from this page's payload further down.
                            manualContainer.SkipAudioTileHydration = true;
                            Logger.Log("[MW.RecallRequested] Set SkipAudioTileHydration=true for page-based recall");
                        }
                        
                        manualContainer.ShowPreview(MakePreview(payload));
                        // The page number travels with the payload, so the container knows which
                        // page it is showing.
                        manualContainer.SetCurrentPayload(payload, rec.PageNumber);
                        Logger.Log($"[MW.RecallRequested] Preview shown for Page {rec.PageNumber}");

                        try
                        {
                            _suppressSessionEvents = true;
                            SessionBox.Text = rec.Session ?? "";
                        }
                        finally
                        {
                            _suppressSessionEvents = false;
                        }

                        SetTitleBoxFromCode(StripPagePrefix(rec.Title));
                        CategoryBox.Text = rec.Category ?? "";
                        CommentsBox.Text = rec.Summary ?? "";
                        Logger.Log($"[MW.RecallRequested] Updated left panel fields - Title={rec.Title}");
                        
                        Logger.Log($"[PAGESYNC] RECALL-LANDED: {fmt} page {rec.PageNumber} on display - Title='{StripPagePrefix(rec.Title)}' now in dropdown AND in SCT");

                        // Page-based recall audio tiles: load audio tiles from this page's payload.
                        if (fmt == "WAV" || fmt == "MP3")
                        {
                            // Runs after the preview and payload are set, so the tiles are built
                            // inside the preview that was just shown.
                            LoadAudioTilesFromPayload(manualContainer, payload);
                        }
                    }

                    // If CopyOnly, do clipboard copy now
                    if (e.CopyOnly)
                    {
                        try
                        {
                            // `TrySetDataObject` is given true, so the data stays on the clipboard
                            // after the app exits; on false the user is told the clipboard is held
                            // by another app.
                            if (FENVETIA.UI.Helpers.ClipboardSafe.TrySetDataObject(BuildClipboardDataObject(fmt, payload), true)) Logger.Log($"[MW.RecallRequested] Copied page {e.PageNumber} to clipboard in native format");
                                else StatusStrip.Text = "Copy: clipboard busy (held by another app) - try again";
                        }
                        catch (Exception ex)
                        {
                            // Clipboard errors are only logged; the recall itself has already
                            // landed on screen.
                            FENVETIA.Core.Utils.Logger.Log("[MW.RecallRequested] ERROR copying to clipboard: " + ex.Message);
                        }
                    }

                    Logger.Log($"[MW.RecallRequested] EXIT (page-based recall)");
                    return;
                }
            }

            // FALLBACK: Original Index-based recall for formats without Session info
            if (!_recall.RecallAbsolute(fmt, e.Index, out _, out var payload2, copyToClipboard: false) || payload2 == null)
            {
                Logger.Log($"[MW.RecallRequested] FAILED: Could not recall Format={fmt} Index={e.Index}");
                return;
            }

            Logger.Log($"[MW.RecallRequested] SUCCESS: Loaded Format={fmt} Index={e.Index}, PayloadSize={payload2.Bytes?.Length ?? 0}");

            // The left-panel record is taken from the 1000 most recent clips of this format at
            // `e.Index`.
            var recent = _recDb.GetRecent(fmt, 1000);
            ClipRecord? rec2 = null;

            // For an index below zero or past the end of that list, the preview is still shown but
            // the left-panel fields are left as they were.
            if (e.Index >= 0 && e.Index < recent.Count)
            {
                rec2 = recent[e.Index];
                Logger.Log($"[MW.RecallRequested] Record: ClipId={rec2.Id}, Session={rec2.Session}, PageNumber={rec2.PageNumber}");
                SyncCurrentEntry(rec2);

                Logger.Log($"[MW.RecallRequested] Setting SessionBox.Text = '{rec2.Session}'");
                try
                {
                    _suppressSessionEvents = true;
                    // The same suppress-and-restore guard as in the page path surrounds the
                    // session name assignment.
                    SessionBox.Text = rec2.Session ?? "";
                }
                finally
                {
                    _suppressSessionEvents = false;
                }
                SetTitleBoxFromCode(StripPagePrefix(rec2.Title));
                CategoryBox.Text = rec2.Category ?? "";
                CommentsBox.Text = rec2.Summary ?? "";
            }

            var container = _live[fmt];
            if (container != null)
            {
                container.ShowPreview(MakePreview(payload2));
                Logger.Log($"[MW.RecallRequested] Preview shown for Format={fmt} Index={e.Index}");

                // Pass the page number to the container for URL preview
                if (fmt == "URL" && rec2 != null && rec2.PageNumber > 0)
                {
                    container.SetCurrentPayload(payload2, rec2.PageNumber);
                    Logger.Log($"[MW.RecallRequested] Set PageNumber={rec2.PageNumber} for URL container");
                }
                else
                {
                    container.SetCurrentPayload(payload2);
                }

                if (fmt == "WAV" || fmt == "MP3")
                {
                    // Audio tiles are loaded from the database only when the preview's group holds
                    // no content, so existing tiles are not reloaded on every recall.
                    if (container.PreviewHost?.Content is AudioPreview audioPreview && audioPreview.Group != null)
                    {
                        if (!audioPreview.Group.HasAnyContent())
                        {
                            // The pending label is handed to the group before loading and then
                            // cleared, so it is used for one hydration only.
                            audioPreview.Group.PendingLabelForNextAdd = _pendingAudioLabel;
                            // The number of tiles loaded is capped by `WaveGridDefaults.MaxTiles`.
                            audioPreview.Group.LoadRecentFromRecallDb(_recDb, FENVETIA.UI.Config.WaveGridDefaults.MaxTiles);
                            _pendingAudioLabel = null;
                            Logger.Log("[MW.RecallRequested] Audio tiles hydrated from database");
                        }
                    }
                }
            }

            // The clipboard copy uses the same native-format builder and busy handling as the page
            // path.
            if (e.CopyOnly)
            {
                try
                {
                    if (FENVETIA.UI.Helpers.ClipboardSafe.TrySetDataObject(BuildClipboardDataObject(fmt, payload2), true)) Logger.Log($"[MW.RecallRequested] Copied to clipboard in native format");
                                else StatusStrip.Text = "Copy: clipboard busy (held by another app) - try again";
                }
                catch (Exception ex)
                {
                    Logger.Log($"[MW.RecallRequested] ERROR copying to clipboard: {ex.Message}");
                }
            }

            Logger.Log($"[MW.RecallRequested] EXIT");
        }

        /// <summary>
        /// Recalls a clip by database id, such as one assigned to a grid button. It finds the
        /// clip's format, works out its position in that format's recent list, then recalls it with
        /// the clipboard copy done by `RecallAbsolute`.
        /// </summary>
        private void RecallClipById(long clipId, FENVETIA.UI.Controls.GridButton gb)
        {
            try
            {
                // Every format shown in a container is searched, each within its 1000 most recent
                // clips.
                var manualFormats = _live.Keys.ToList();
                // The loop stops at the first format whose recent list holds the id, so a clip
                // older than the newest 1000 of its format is reported as not found.
                ClipRecord? record = null;
                foreach (var fmt in manualFormats)
                {
                    record = _recDb.GetRecent(fmt, limit: 1000).FirstOrDefault(r => r.Id == clipId);
                    if (record != null) break;
                }

                if (record == null)
                {
                    StatusStrip.Text = "Assigned clip not found in database";
                    return;
                }

                // The index is worked out again within the clip's own format list, because
                // `RecallAbsolute` takes a position in that list, not an id.
                var recent = _recDb.GetRecent(record.Format, limit: 1000);
                var index = recent.FindIndex(r => r.Id == clipId);

                // All three must hold: the id is in the list, the recall succeeds, and a live
                // container exists for the format; if any fails, nothing on screen changes.
                if (index >= 0
                    && _recall.RecallAbsolute(record.Format, index, out _, out var payload, copyToClipboard: true)
                    && _live.TryGetValue(record.Format, out var container))
                {
                    // The container is moved to the front before its index and preview are
                    // updated, so the user sees the recalled clip.
                    MoveCCToFront(container);
                    container.Index = index;
                    container.UpdateIndexDisplay();
                    if (payload != null)
                    {
                        // A null payload still updates the index display but leaves the previous
                        // preview in place.
                        container.ShowPreview(MakePreview(payload));
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"RecallClipById error: {ex.Message}");
                StatusStrip.Text = $"Recall error: {ex.Message}";
            }
        }

        
/// <summary>
/// Joins a picked date with an optional time text: a null date gives null, a parsable time is added
/// to the date's midnight, and anything else gives midnight. For example "14:30" on a picked day
/// gives that day at 14:30, while "abc" or a null text gives that day at 00:00.
/// </summary>
private static DateTime? DateTimeTry(DateTime? d, string timeText)
{
    if (d == null) return null;
    if (TimeSpan.TryParse(timeText, out var ts))
    {
        return d.Value.Date + ts;
    }
    return d.Value.Date;
}

/// <summary>
/// With a focused container, Next pages within it; with none, the window-level `Recall(+1)` steps
/// forward.
/// </summary>
private void RecallNext_Click(object sender, RoutedEventArgs e)
{
    if (_focusedContainer != null)
    {
        _focusedContainer.PageForward();
    }
    else
    {
        Recall(+1);
    }
}

/// <summary>
/// Mirrors Next: the focused container pages back, or `Recall(-1)` is used when nothing has focus.
/// </summary>
private void RecallPrev_Click(object sender, RoutedEventArgs e)
{
    if (_focusedContainer != null)
    {
        _focusedContainer.PageBack();
    }
    else
    {
        Recall(-1);
    }
}

/// <summary>
/// When nothing has focus, the first container in `CCCollection` gets focus; with no containers at
/// all, the status strip says there is nothing to recall.
/// </summary>
private void RecallButton_Click(object sender, RoutedEventArgs e)
{
    if (_focusedContainer == null)
    {
        if (CCCollection.Count > 0)
        {
            _focusedContainer = CCCollection[0];
            _focusedContainer.SetFocus(true);
        }
        else
        {
            StatusStrip.Text = "No data available to recall";
            return;
        }
    }

    // If the focused container's own recall-and-copy succeeds the lamp turns green; otherwise the
    // window-level `Recall(0)` runs as a fallback.
    if (_focusedContainer.RecallCopyFriendly())
    {
        Lamp.Background = Media.Brushes.Green;
    }
    else
    {
        Recall(0);
    }
}

/// <summary>
/// Locate runs the search over the selected fields, scope and date range
/// and shows the first hit.
/// </summary>
private void Locate_Click(object sender, RoutedEventArgs e)
{
    // Earlier results and the cursor are reset first, so an early return below leaves an empty
    // result rather than stale hits.
    _locateHits.Clear();
    _enhancedHits.Clear();
    _locatePos = -1;

    // Get keyword from Filter field
    string keyword = "";
    // A non-blank `FilterCombo` text wins over `FilterBox`; when the combo is absent or blank, the
    // box text is used.
    if (FilterCombo != null && !string.IsNullOrWhiteSpace(FilterCombo.Text))
        keyword = FilterCombo.Text.Trim();
    else if (FilterBox != null)
        keyword = FilterBox.Text.Trim();

    var from = DateTimeTry(FromDate?.SelectedDate, FromTime?.Text);
    var to = DateTimeTry(ToDate?.SelectedDate, ToTime?.Text);

    // When a checkbox is absent, Session, Title, Category and Summary default to searched, while
    // Content, whole word, regex and AND default to off.
    bool sSession = ChkSession?.IsChecked ?? true;
    bool sTitle = ChkTitle?.IsChecked ?? true;
    bool sCategory = ChkCategory?.IsChecked ?? true;
    bool sSummary = ChkSummary?.IsChecked ?? true;
    bool sContent = ChkContent?.IsChecked ?? false;
    bool wholeWord = ChkWholeWord?.IsChecked ?? false;
    bool useRegex = ChkRegex?.IsChecked ?? false;
    bool requireAll = ChkAndAcross?.IsChecked ?? false;

    // Get search scope
    var scope = "All";
    string currentSession = null;
    var scopeItem = SearchScopeCombo?.SelectedItem as ComboBoxItem;
    if (scopeItem != null)
    {
        scope = scopeItem.Tag?.ToString() ?? "All";
        // Current Session scope needs a session name in `SessionBox`; if it is blank the search
        // stops with a status message and no results.
        if (scope == "CurrentSession")
        {
            currentSession = SessionBox?.Text?.Trim();
            if (string.IsNullOrWhiteSpace(currentSession))
            {
                StatusStrip.Text = "Search → Select a session first for 'Current Session' scope";
                return;
            }
        }
    }

    // Unticking all four text fields would match nothing, so all four are switched back on;
    // Content is not part of this check.
    if (!sSession && !sTitle && !sCategory && !sSummary)
        sSummary = sTitle = sCategory = sSession = true;

    var options = new EnhancedSearchOptions
    {
        Keyword = keyword,
        FormatTag = "*",
        FromDate = from,
        ToDate = to,
        SearchSession = sSession,
        SearchTitle = sTitle,
        SearchCategory = sCategory,
        SearchSummary = sSummary,
        SearchContent = sContent,
        UseWholeWord = wholeWord,
        UseRegex = useRegex,
        RequireAllFields = requireAll,
        // Session filter
        CurrentSessionFilter = currentSession
    };

    // Unregistered Kolate: there is no session management and ALL sessions are
    // one and the same session. An unscoped all-sessions search has nothing to
    // range over, so it searches only that single session - the current one.
    if (!_registered)
    {
        var activeSession = (SessionBox.Text ?? "").Trim();
        if (string.IsNullOrWhiteSpace(activeSession))
        {
            StatusStrip.Text = "Search → Unregistered Kolate searches the CURRENT session only – select or create a session first.";
            FoundLabel.Text = "0";
            IndexLabel.Text = "0 / 0";
            return;
        }
        // When unregistered, the active session always overrides the filter, whatever scope is
        // selected.
        options.CurrentSessionFilter = activeSession;
    }

    if (useRegex && !string.IsNullOrWhiteSpace(keyword))
    {
        // The pattern is compiled once here only to check its syntax, so a bad pattern is reported
        // in the status strip before the database is queried.
        try { _ = new System.Text.RegularExpressions.Regex(keyword); }
        catch (System.ArgumentException ex)
        {
            StatusStrip.Text = "Search → Invalid regex: " + ex.Message;
            return;
        }
    }

    Logger.Log($"[Search] Starting search: keyword='{keyword}', scope={scope}, session={currentSession ?? "all"}");
    Logger.Log($"[Search] Fields: S={sSession}, T={sTitle}, C={sCategory}, M={sSummary}, Content={sContent}");
    Logger.Log($"[Search] Options: WholeWord={wholeWord}, Regex={useRegex}, AND={requireAll}");

    var dbPath = GetDbPath();

    // Use enhanced search service
    _enhancedHits = SearchServiceEnhanced.Search(dbPath, options);

    // Convert enhanced results to SearchHit for compatibility with existing code
    _locateHits.Clear();
    // Each enhanced result carries a plain hit; only those hits go to `_locateHits`, in the order
    // the search returned them.
    _locateHits.AddRange(_enhancedHits.Select(eh => eh.Hit));

    FoundLabel.Text = _locateHits.Count.ToString();
    // The header flashes lime on any hit and red on none, through `FlashSearchHeader`.
    FlashSearchHeader(_locateHits.Count > 0);

    if (_locateHits.Count == 0)
    {
        IndexLabel.Text = "0 / 0";
        SearchResultInfo.Text = "";
        // Zero matches still goes through `PresentSearchResults`, so the results view shows the
        // empty state instead of stale rows.
        PresentSearchResults();  // zero matches is still a normal result
        StatusStrip.Text = "Search → no matches found";
        Logger.Log("[Search] No matches found");
        return;
    }

    // The cursor starts at the first hit, which `ShowLocateHit` then displays.
    _locatePos = 0;
    ShowLocateHit();

    // Save search to keyword history dropdown
    if (!string.IsNullOrWhiteSpace(keyword))
    {
        try
        {
            // Only searches with a keyword are saved, together with their field, option and scope
            // settings. A failure to save is logged and does not affect the results already shown.
            _searchHistory?.AddOrUpdate(new SearchEntry
            {
                Keyword = keyword,
                SearchSession = sSession,
                SearchTitle = sTitle,
                SearchCategory = sCategory,
                SearchSummary = sSummary,
                SearchContent = sContent,
                UseWholeWord = wholeWord,
                UseRegex = useRegex,
                RequireAll = requireAll,
                Scope = scope
            });
        }
        catch (Exception ex)
        {
            FENVETIA.Core.Utils.Logger.Log($"[Search] Failed to save search history: {ex.Message}");
        }
    }

    // The status text names the session only when the selected scope tag is CurrentSession;
    // otherwise it reports all sessions.
    var targetInfo = scope == "CurrentSession" ? $"in '{currentSession}'" : "all sessions";
    StatusStrip.Text = $"Search → {_locateHits.Count} match(es) in {targetInfo}";
    Logger.Log($"[Search] Found {_locateHits.Count} matches");
}



        /// <summary>
        /// Moves the grid one page back, stopping at page 0. The label, the visible faces and the
        /// PSA combos are refreshed in that order after the index changes.
        /// </summary>
        private void PageUp_Click(object sender, RoutedEventArgs e)
        {
            if (_ui.GridPageIndex > 0)
            {
                _ui.GridPageIndex--;
                OnPropertyChanged(nameof(GridPageLabel));
                UpdateGridPage();
                SyncPsaCombosToViewPage();
            }
        }

        private void PageDown_Click(object sender, RoutedEventArgs e)
        {
            // The last page index is (TotalGrid − 1) divided by the faces per page, using integer
            // division. For example, 40 slots with 12 faces give 39 / 12 = 3, so pages 0 to 3 are
            // reachable.
            int maxPage = (TotalGrid - 1) / _faces.Length;
            // Paging forward stops at `maxPage`, and the refresh runs only when the page actually
            // changes.
            if (_ui.GridPageIndex < maxPage)
            {
                _ui.GridPageIndex++;
                OnPropertyChanged(nameof(GridPageLabel));
                UpdateGridPage();
                SyncPsaCombosToViewPage();
            }
        }



    }
}
