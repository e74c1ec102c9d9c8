using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Media;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using FENVETIA.Core;
using FENVETIA.Core.Capture;
using FENVETIA.Core.Services;            // AudioSheetManager
using FENVETIA.Core.Config;              // DataRoot
using FENVETIA.Core.Models;
using FENVETIA.Core.Storage;
using FENVETIA.Core.Storage.Sqlite;
using FENVETIA.Core.Utils;
using FENVETIA.UI;
using FENVETIA.UI.Containers;
using FENVETIA.UI.Preview;
using FENVETIA.Core.Security;
using FENVETIA.Core.Services;
using FENVETIA.UI.Helpers;
using FENVETIA.UI.Services;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using Clipboard = System.Windows.Clipboard;
using Path = System.IO.Path;
using MessageBox = System.Windows.MessageBox;
using TextBox = System.Windows.Controls.TextBox;
using Button = System.Windows.Controls.Button;
using RadioButton = System.Windows.Controls.RadioButton;

namespace FENVETIA.UI
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        #region ----- Paste / Drop / Capture -----

        // Clicking "Save CB" is deliberate, so the clipboard is whatever the user
        // just copied. Automatic triggers pass userInitiated=false.
        private async Task CaptureClipboardAsync(
            bool userInitiated = true,
            ClipboardPayload? injected = null)
        {
            // Any title choices still on screen from an earlier save are hidden first, so they are
            // not left showing while this call saves or skips a different clip.
            HideTitleChoices();
            // ONLY an automatic save is gated - because only that one must not run
            // on content the user never chose. An explicit "Save CB" press passes
            // userInitiated=True and saves whatever is on the clipboard (including
            // the content that was there at startup).
            // see IsStaleFromBeforeStartup
            if (injected == null && ClipboardSafe.IsStaleFromBeforeStartup())
            {
                // This gate only runs for real clipboard reads, because an injected payload never
                // comes from the clipboard. On an automatic trigger, content that was already on
                // the clipboard at startup is refused and the method returns without touching the
                // store.
                if (!userInitiated)
                {
                    StatusStrip.Text = "Auto-Save: the clipboard holds what was there " +
                                       "before Kolate started - press Save CB to keep it.";
                    Logger.Log("[SaveCB] AUTO-SAVE skipped (startup gate): clipboard " +
                               "unchanged since Kolate started.");
                    return;
                }
                // A user press goes on past the startup gate and saves the pre-startup content;
                // only this log line records that the gate was passed.
                Logger.Log("[SaveCB] pre-start-up clipboard content accepted (user " +
                           "pressed Save CB).");
            }

            // The clipboard still holds what Kolate itself copied out, so saving it
            // would only add an entry the user already has
            // (see IsUnchangedSinceSelfCopy).
            if (injected == null && ClipboardSafe.IsUnchangedSinceSelfCopy())
            {
                // The self-copy check applies to manual and automatic saves alike, because neither
                // should re-save content the program itself just put on the clipboard. The
                // steel-blue lamp marks an informational skip, not an error.
                StatusStrip.Text = "This is a copy of an existing entry - nothing new " +
                                   "on the clipboard to save.";
                Lamp.Background  = Brushes.SteelBlue;
                ShowToast("ℹ️ Nothing new to save\n\nThe clipboard still holds an entry you copied " +
                          "OUT of Kolate.\nCopy the content you want to save, then press Save CB.");
                Logger.Log($"[SaveCB] SKIPPED (staleness): clipboard unchanged since " +
                           $"FENVETIA's own copy-out.");
                return;
            }

            // A racy/busy clipboard can surface as a raw COMException out of GetPayload.
            // Treat it as a recoverable busy state: nothing is saved, the user is told,
            // and they simply press Save CB again.
            ClipboardPayload? payload;
            // The exception filter catches only exceptions that FormatInspector.IsClipboardBusy
            // accepts. Any other exception from GetPayload is not caught here, and it sits outside
            // the main try block further down.
            try
            {
                // An injected payload takes priority and the clipboard is not read at all;
                // GetPayload runs only when injected is null.
                payload = injected ?? _inspector.GetPayload();
            }
            catch (Exception clipBusyEx) when (FormatInspector.IsClipboardBusy(clipBusyEx))
            {
                // A busy clipboard is a recoverable state: nothing has been written, so the user
                // can press Save CB again with no cleanup needed.
                Logger.Log("[SaveCB] clipboard stayed busy - nothing saved: " +
                           clipBusyEx.Message);
                StatusStrip.Text = "The clipboard is busy (another program is using it) " +
                                   "- press Save CB again.";
                Lamp.Background = Brushes.Orange;
                FENVETIA.UI.Services.Notify.Warning(
                    "Another program was using the clipboard, so nothing was saved.\n" +
                    "Press Save CB again in a moment.",
                    "Clipboard busy");
                return;
            }
            // Injected payloads are logged with their tag, size and title, because they skip both
            // clipboard gates above and would otherwise leave no trace of where they came from.
            if (injected != null)
            {
                Logger.Log($"[SaveCB] injected {injected.FormatTag} payload " +
                           $"({injected.Bytes.Length} bytes, title '{injected.Title}')");
            }
            // A null payload means the inspector found no supported format. The red lamp and toast
            // tell the user that nothing was saved, and the method returns before any metadata or
            // database work.
            if (payload == null)
            {
                StatusStrip.Text = "No clipboard content to save";
                Lamp.Background  = Brushes.Red;
                ShowToast("⚠️ Nothing recognised on the clipboard\n\n" +
                          "Kolate could not identify a supported format in the current\n" +
                          "clipboard content, so nothing was saved.\n\n" +
                          "Supported: TXT, RTF, HTML, PNG, BMP, JPEG, GIF, SVG, PDF,\n" +
                          "WAV, MP3, URLs and Explorer file copies.");
                Logger.Log($"CaptureClipboardAsync: GetPayload returned null - no supported format on clipboard");
                return;
            }
            // SeqDiag output is logged together with the format tag and file path so that every
            // later gate decision can be traced back to the clipboard state that was read.
            Logger.Log($"[SaveCB] gate: {ClipboardSafe.SeqDiag()} fmt={payload.FormatTag} file='{payload.FilePath}'");
            // A copy of a file that already lives in our own store is not new content;
            // saving it again would only add a second row for the same file.
            if (!string.IsNullOrEmpty(payload.FilePath) && ClipboardSafe.IsPathInOwnStore(payload.FilePath))
            {
                // The lookup below matches on the bare file name only, and it is used purely to
                // build a friendlier description. If it throws, or finds no record, the quoted
                // file name is shown instead.
                var fn = Path.GetFileName(payload.FilePath);
                var desc = "'" + fn + "'";
                try
                {
                    var existing = _recDb.GetClipByFileName(fn);
                    // When a record exists, the description shows its title (or the file name when
                    // the title is blank), its format and its session, e.g. 'Report' (PDF, session
                    // 'Work').
                    if (existing != null)
                        desc = $"'{(string.IsNullOrWhiteSpace(existing.Title) ? fn : existing.Title)}' " +
                               $"({existing.Format}, session '{existing.Session}')";
                }
                catch { /* descriptive only - the skip decision already stands */ }
                // The own-store skip ends the call before any hashing, auto-fill or duplicate
                // check, so the store and the database stay unchanged.
                StatusStrip.Text = $"Already saved in Kolate as {desc} - nothing new on the clipboard.";
                Lamp.Background  = Brushes.SteelBlue;
                ShowToast($"ℹ️ Already saved in Kolate\n\nThe clipboard holds Kolate's own copy of an entry you " +
                          $"already\nsaved: {desc}.\n\nTo add something new, copy it from where it came from\n" +
                          $"(Explorer, a browser, an editor), then press Save CB.");
                Logger.Log($"[SaveCB] SKIPPED (own-store file): {payload.FilePath}");
                return;
            }
            // A file collection is materialized only after the own-store check, so that check sees
            // the payload's original FilePath rather than the rewritten payload.
            if (payload.FormatTag == "FILECOLLECTION")
                payload = MaterializeFileCollection(payload);

            // The title's stem is kept as a fallback label for an audio tile below.
            _pendingAudioLabel = string.IsNullOrWhiteSpace(payload.Title) ? null : Path.GetFileNameWithoutExtension(payload.Title);

            // The SHA-1 digest (20 bytes) of the full payload bytes becomes the Hash on whichever
            // record this call inserts. For URL and audio pages, that is the hash of the payload
            // that created the page, not of the page file.
            byte[] bytes;
            using (SHA1 sha = SHA1.Create())
                bytes = sha.ComputeHash(payload.Bytes);

            // AutoFillMetadata returns the four suggested values plus four flags saying which of
            // them were actually auto-filled. Any value can be null, which the next lines turn
            // into an empty string.
            var currentFormat = payload.FormatTag;
            var (autoSession, autoCategory, autoTitle, autoComment, autoSessionAutofilled, autoCategoryAutofilled, autoTitleAutofilled, autoCommentAutofilled)
                = AutoFillMetadata(payload.Bytes, currentFormat, payload.Title);

            var session  = autoSession  ?? "";
            var category = autoCategory ?? "";
            var title    = autoTitle    ?? "";
            var comment  = autoComment  ?? "";

            // These flags later decide two things: whether each field is cleared by the timer
            // after the save, and whether history records the saved value or the current box text.
            bool sessionWasAutofilled = autoSessionAutofilled;
            bool categoryWasAutofilled = autoCategoryAutofilled;
            bool titleWasAutofilled = autoTitleAutofilled;
            bool commentWasAutofilled = autoCommentAutofilled;

            // The session falls back to the trimmed SessionBox text only when auto-fill gave none,
            // and it is then marked as typed. For example, no auto-fill session and a box holding
            // " Notes " gives session "Notes" with sessionWasAutofilled false.
            var currentSessionName = SessionBox.Text?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(session) && !string.IsNullOrWhiteSpace(currentSessionName))
            {
                session = currentSessionName;
                sessionWasAutofilled = false;
            }
            // Unlike the session fallback, the title, category and comment fallbacks always clear
            // their autofilled flag, even when the box is empty too, so an empty result is never
            // scheduled for clearing.
            if (string.IsNullOrWhiteSpace(title))
            {
                title = TitleBox.Text?.Trim() ?? string.Empty;
                titleWasAutofilled = false;
            }
            if (string.IsNullOrWhiteSpace(category))
            {
                category = CategoryBox.Text?.Trim() ?? string.Empty;
                categoryWasAutofilled = false;
            }
            if (string.IsNullOrWhiteSpace(comment))
            {
                comment = CommentsBox.Text?.Trim() ?? string.Empty;
                commentWasAutofilled = false;
            }
            // The session is the only required field. An empty one aborts before the duplicate
            // check and before any file or database write, so nothing partial is left behind.
            if (string.IsNullOrWhiteSpace(session))
            {
                Logger.Log($"MainWindow: Save aborted - session name validation failed (empty session)");
                Notify.Warning("Please enter a session name before saving.",
                               "Missing Session");
                return;
            }

            // Each save outcome explains itself in the area UNDER the Save button.
            // Cleared here so a message never outlives the request that produced it.
            ClearSaveNotice();
            // The detector compares the payload bytes together with the resolved title and comment
            // against saved entries; dupEntry identifies the matching entry for the notices below.
            var (dupStatus, dupEntry) = _dupDetector.Check(payload.Bytes, title, comment);
            switch (dupStatus)
            {
                // An exact duplicate is blocked unless Allow duplicates is ticked. The warning is
                // sticky so the reason stays visible, and the red lamp marks the refused save.
                case DuplicateStatus.Exact:
                    if (!(AllowDuplicates.IsChecked ?? false))
                    {
                        ShowSaveNotice(
                            $"Not saved - exact duplicate of entry {dupEntry}. " +
                            $"Tick 'Allow duplicates' to save it anyway.",
                            NoticeKind.Warning, sticky: true);
                        Lamp.Background = Brushes.Red;   // block save
                        return;                          // block save
                    }
                    // With Allow duplicates ticked, the exact duplicate falls through to the
                    // normal save path, and only an informational notice records that it was a
                    // duplicate.
                    ShowSaveNotice(
                        $"Duplicate of entry {dupEntry} saved ('Allow duplicates' is ticked).",
                        NoticeKind.Info);
                    break;
                // A near duplicate, meaning the same title and summary as an existing entry, never
                // blocks. It only sets an orange lamp and an informational notice before saving as
                // usual. Any other status falls through without a notice.
                case DuplicateStatus.NearDuplicate:
                    ShowSaveNotice(
                        $"Saved - note: entry {dupEntry} has the same title and summary.",
                        NoticeKind.Info);
                    Lamp.Background = Brushes.Orange;    // soft warning, still saves
                    break;
            }

            // Every write happens inside this try block. A failure anywhere in it is reported in
            // the status strip with a red lamp and logged, and it is not rethrown to the caller.
            try
            {
                // These default to the raw payload bytes with no file name. The URL path replaces
                // them with the sheet file, and the other paths use the saved file's name.
                string? filenameForNotification = null;
                byte[]? bytesForNotification = payload.Bytes;

                // URL payloads are not saved as files of their own. Each line is appended to a
                // shared URL sheet, and the sheet's page record is then created or updated.
                if (currentFormat == "URL")
                {
                    // URL sheets live under DataRoot in ClipboardStore\txt, and the manager is
                    // given the clip database so it can work with the page records.
                    var sheetManager = new UrlSheetManager(
                        Path.Combine(DataRoot.Path, "ClipboardStore", "txt"), _recDb);
                    // Both CRLF and LF line endings are accepted and blank lines are dropped. For
                    // example, "a\r\n\r\nb" gives two lines.
                    var lines = Encoding.UTF8.GetString(payload.Bytes)
                                         .Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);

                    // Deduplicate URLs in the incoming batch first
                    var distinctLines = lines.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                    Logger.Log($"MainWindow: URL lines before dedup={lines.Length}, after dedup={distinctLines.Count}");

                    // urlSheet stays null if no line produces a non-empty URL. The target session
                    // is chosen in this order: the active URL session if one is set, else the
                    // typed session if the lock allows it, else the locked session.
                    UrlSheet? urlSheet = null;
                    // The sheet is looked for in the session whose page record it goes to below.
                    var urlTargetSession = !string.IsNullOrWhiteSpace(_activeUrlSession) ? _activeUrlSession!
                        : _sessionLock.CanChangeSession(session, "URL") ? session : _sessionLock.LockedSession!;

                    // Check if duplicates are allowed
                    var allowDuplicates = AllowDuplicates?.IsChecked ?? false;
                    // allowDuplicates is passed to SaveUrl, which signals a rejected duplicate by
                    // throwing InvalidOperationException; that exception is caught inside the loop
                    // below.
                    Logger.Log($"MainWindow: Allow duplicates checkbox = {allowDuplicates}");

                    // Each distinct line becomes one label and URL pair before it is saved.
                    foreach (var line in distinctLines)
                    {
                        string url = ""; string label = "";
                        if (line.Contains('\t')) {
                            var split = line.Split('\t');
                            label = split [0].Trim();
                            url = split.Length > 1 ? split [split.Length - 1].Trim() : "";

                            // A label is replaced with the host name when it is empty, contains a
                            // scheme, or equals the URL itself, since such a label adds nothing
                            // beyond the address.
                            if (string.IsNullOrEmpty(label) || label.Contains("http://", StringComparison.OrdinalIgnoreCase) ||
                                label.Contains("https://", StringComparison.OrdinalIgnoreCase) || string.Equals(label, url, StringComparison.OrdinalIgnoreCase)) {
                                try { label = new Uri(url).Host.Replace("www.", ""); } catch { label = "Link"; }
                            }
                        } else {
                            // A line with no tab is taken whole as the URL, and its label is
                            // derived from the host in the same way.
                            url = line.Trim();
                            try { var uri = new Uri(url); label = uri.Host.Replace("www.", ""); } catch { label = "Link"; }
                        }

                        // A tab-separated line whose last field is blank yields an empty URL,
                        // which is skipped without a save.
                        if (!string.IsNullOrEmpty(url))
                        {
                            try
                            {
                                // Each successful save overwrites urlSheet, so after the loop it
                                // holds the sheet returned for the last saved URL. Everything
                                // after the loop works with that sheet.
                                urlSheet = sheetManager.SaveUrl(label, url, comment, title, allowDuplicates, urlTargetSession);
                            }
                            catch (InvalidOperationException dupEx)
                            {
                                // Duplicate URL detected
                                Logger.Log($"MainWindow: Duplicate URL rejected - {dupEx.Message}");
                                // The sticky warning shows the rejected URL. The return ends the
                                // whole call, leaving the rest of the batch unprocessed and
                                // skipping every step after the loop.
                                ShowSaveNotice(
                                    "Not saved - this URL is already on the page:\n" +
                                    url + "\n" +
                                    "Tick 'Allow duplicates' to add it again.",
                                    NoticeKind.Warning, sticky: true);
                                return;  // Stop processing
                            }
                        }
                    }

                    // The page bookkeeping below runs only when at least one URL was written.
                    if (urlSheet != null)
                    {
                        filenameForNotification = urlSheet.FileName;
                        // For URLs, the notification carries the whole sheet file's bytes, not the
                        // pasted text.
                        bytesForNotification = MediaVault.ReadAllBytes(urlSheet.FullPath);

                        // When the lock does not allow the typed session, the user is told, and
                        // both the local session and SessionBox switch to the locked session to
                        // match where the sheet was written.
                        if (!_sessionLock.CanChangeSession(session, "URL"))
                        {
                            Notify.Info(
                                _sessionLock.GetLockMessage() + "\n\nYour URL was saved to the locked session.",
                                "Session Locked");
                            session = _sessionLock.LockedSession!;
                            SessionBox.Text = session;
                        }

                        // Once set, _activeUrlSession overrides the session for every URL save
                        // until the page fills and it is cleared below, or Change… releases it. A
                        // different name typed in the meantime therefore does not split the page.
                        if (string.IsNullOrWhiteSpace(_activeUrlSession) && !string.IsNullOrWhiteSpace(session))
                            _activeUrlSession = session;

                        // The URL container is given the session before the page record is looked
                        // up, so it shows the same context that is being written.
                        if (_live.TryGetValue("URL", out var urlFc))
                            urlFc.SetCurrentSession(session);

                        // A set _activeUrlSession wins over the local session here, so the page
                        // record and the lock below follow the session the sheet was written into.
                        var urlSessionName = string.IsNullOrWhiteSpace(_activeUrlSession) ? session : _activeUrlSession!;
                        session = urlSessionName;

                        // The existing record is updated only when the incomplete page returned
                        // for this session is the same file that was just written. Otherwise the
                        // sheet is treated as a new page and gets its own record.
                        var urlCurrentPage = _recDb.GetIncompletePageForSession(urlSessionName, "URL");
                        if (urlCurrentPage != null && urlCurrentPage.FullPath == urlSheet.FullPath)
                        {
                            Logger.Log($"MainWindow: Updating existing URL page ClipId={urlCurrentPage.Id}");

                            // Blank URLs and the "::EMPTY::" marker are not counted. For example,
                            // six pairs, one of which is "::EMPTY::", give a count of 5.
                            var urlCount = urlSheet.ReadPairs().Where(p => !string.IsNullOrWhiteSpace(p.Url)
                                                                && !p.Url.Equals("::EMPTY::", StringComparison.Ordinal)).Count();
                            var urlOldCount = urlCurrentPage.ItemCount ?? 0;
                            // urlReached is true once the count reaches the per-page limit, and it
                            // is stored as the page's completion flag.
                            var urlReached = urlCount >= FenvetiaLimits.EffectiveUrlsPerPage;

                            _recDb.UpdatePageItemCount(urlCurrentPage.Id, urlCount, urlReached);

                            // A page that was pre-created empty (old count 0) locks the session on
                            // its first URL. The fresh-session and pending new-page state are
                            // cleared because they have now been used.
                            if (!_sessionLock.IsLocked && urlOldCount == 0 && urlCount > 0)
                            {
                                _sessionLock.LockSession(session, "URL", urlSheet.FullPath);
                                Logger.Log($"MainWindow: Session locked after first save into pre-created page: '{session}'");
                                _freshAwaitingName  = false;
                                _freshFormat        = null;
                                _pendingNewSessionName = null;
                                _pendingNewPageNumber  = null;
                            }

                            // A full page releases the lock and clears _activeUrlSession, so the
                            // next URL save can start a new page or choose another session.
                            if (urlReached && _sessionLock.IsLocked)
                            {
                                Logger.Log($"MainWindow: Page is full ({urlCount}/{FenvetiaLimits.EffectiveUrlsPerPage}), unlocking session");
                                _sessionLock.UnlockSession();
                                _activeUrlSession = null;

                                ShowToast($"📄 Page Complete!\n\n" +
                                         $"Session '{session}' - Page full ({FenvetiaLimits.EffectiveUrlsPerPage}/{FenvetiaLimits.EffectiveUrlsPerPage} URLs).\n\n" +
                                         "You can now:\n• Continue same session (type same name)\n• Start new session (type new name)\n• Or click [Change…] button");
                                FlashSessionField();
                            }

                            // New non-blank values win, and blank ones keep what the page already
                            // has. For example, an empty title box keeps the page's stored title.
                            string urlTitle = !string.IsNullOrWhiteSpace(title) ? title : (urlCurrentPage.Title ?? "");
                            string urlCategory = !string.IsNullOrWhiteSpace(category) ? category : (urlCurrentPage.Category ?? "");
                            string urlSummary = !string.IsNullOrWhiteSpace(comment) ? comment : (urlCurrentPage.Summary ?? "");

                            // The database row and the sidecar are written only when title,
                            // category or summary actually changed, which avoids a write on every
                            // single URL.
                            if (urlCurrentPage.Title != urlTitle || urlCurrentPage.Category != urlCategory || urlCurrentPage.Summary != urlSummary)
                            {
                                _recDb.UpdateClipByPath(urlSheet.FullPath, session, urlCategory, urlTitle, urlSummary);
                                
                                // Also update the UrlSheetMeta sidecar so URL page title updates
                                try
                                {
                                    // The sidecar is loaded, changed and saved back so that its
                                    // other fields are kept. A failure is only logged, and the
                                    // database row stays updated either way.
                                    var meta = FENVETIA.Core.Models.UrlSheetMeta.LoadFor(urlSheet.FullPath);
                                    meta.Session = session;
                                    meta.Title = urlTitle;
                                    meta.Category = urlCategory;
                                    meta.Summary = urlSummary;
                                    meta.SaveFor(urlSheet.FullPath);
                                    Logger.Log($"MainWindow: Updated UrlSheetMeta for {urlSheet.FileName} - Title={urlTitle}, Category={urlCategory}");
                                }
                                catch (Exception metaEx)
                                {
                                    Logger.Log("MainWindow: Failed to update UrlSheetMeta - " + metaEx.Message);
                                }
                            }

                            // The window's current clip now points at the updated page record.
                            _currentClipId = urlCurrentPage.Id;
                            Logger.Log($"MainWindow: Updated page to {urlCount}/{FenvetiaLimits.EffectiveUrlsPerPage} URLs");
                        }
                        else
                        {
                            Logger.Log($"MainWindow: Creating new URL page in session '{session}'");

                            // A pending page number is used only when the session matches the
                            // pending new-session name case-insensitively. Otherwise the next
                            // number follows the session's highest URL page, e.g. highest 3 gives
                            // page 4.
                            int urlPageNumber;
                            if (_pendingNewPageNumber.HasValue && !string.IsNullOrWhiteSpace(_pendingNewSessionName) &&
                                string.Equals(session, _pendingNewSessionName, StringComparison.OrdinalIgnoreCase))
                            {
                                urlPageNumber = _pendingNewPageNumber.Value;
                            }
                            else
                            {
                                urlPageNumber = _recDb.GetMaxPageNumber(session, "URL") + 1;
                            }

                            Logger.Log($"MainWindow: Creating Page {urlPageNumber} (per-session numbering) for session '{session}'");

                            // The new page's item count uses the same rule as the update path,
                            // ignoring blank URLs and "::EMPTY::" markers.
                            var urlPairCount = urlSheet.ReadPairs().Where(p => !string.IsNullOrWhiteSpace(p.Url)
                                                                   && !p.Url.Equals("::EMPTY::", StringComparison.Ordinal)).Count();

                            // Missing title, category or comment are copied from the last page in
                            // the order GetPagesForSession returns them, so a new page continues
                            // the session's labels. A lookup failure is only logged.
                            if (string.IsNullOrWhiteSpace(title) || string.IsNullOrWhiteSpace(category) || string.IsNullOrWhiteSpace(comment))
                            {
                                try
                                {
                                    var previousPages = _recDb.GetPagesForSession(session, "URL");
                                    var lastPage = previousPages?.LastOrDefault();
                                    if (lastPage != null)
                                    {
                                        if (string.IsNullOrWhiteSpace(title) && !string.IsNullOrWhiteSpace(lastPage.Title))
                                            title = lastPage.Title;
                                        if (string.IsNullOrWhiteSpace(category) && !string.IsNullOrWhiteSpace(lastPage.Category))
                                            category = lastPage.Category;
                                        if (string.IsNullOrWhiteSpace(comment) && !string.IsNullOrWhiteSpace(lastPage.Summary))
                                            comment = lastPage.Summary;
                                        Logger.Log($"MainWindow: New URL page inherited metadata from Page {lastPage.PageNumber} - Title='{title}', Category='{category}'");
                                    }
                                }
                                catch (Exception inheritEx)
                                {
                                    Logger.Log("MainWindow: URL metadata inheritance skipped - " + inheritEx.Message);
                                }
                            }

                            // The new URL page record stores the sheet as a txt file with its pair
                            // count and the per-page limit. It starts as complete only if the
                            // first write already reached the limit.
                            var urlRec = new ClipRecord
                            {
                                Session     = session,
                                Category    = category,
                                Title       = title,
                                Summary     = comment,
                                Importance  = ImportanceBox.Text,
                                Format      = currentFormat,
                                Ext         = "txt",
                                Path        = urlSheet.FileName,
                                FullPath    = urlSheet.FullPath,
                                Hash        = bytes,
                                CreatedAt   = DateTime.UtcNow,
                                PageNumber  = urlPageNumber,
                                ItemCount   = urlPairCount,
                                MaxItems    = FenvetiaLimits.EffectiveUrlsPerPage,
                                IsPageComplete = urlPairCount >= FenvetiaLimits.EffectiveUrlsPerPage
                            };
                            // InsertClip returns the new record's id, which becomes the window's
                            // current clip.
                            _currentClipId = _recDb.InsertClip(urlRec);
                            Logger.Log($"MainWindow: Inserted ClipId={_currentClipId}, Page {urlPageNumber}, {urlPairCount} URLs");
                            
                            // Create UrlSheetMeta sidecar for the new page so title persists across page boundaries
                            try
                            {
                                // A sidecar is written next to the new sheet so that its title,
                                // category and summary are kept with the file. A failure is only
                                // logged and does not undo the insert.
                                var urlMeta = FENVETIA.Core.Models.UrlSheetMeta.LoadFor(urlSheet.FullPath);
                                urlMeta.Session = session;
                                urlMeta.Title = title;
                                urlMeta.Category = category;
                                urlMeta.Summary = comment;
                                urlMeta.SaveFor(urlSheet.FullPath);
                                Logger.Log($"MainWindow: Created UrlSheetMeta sidecar for new Page {urlPageNumber} - Title='{title}'");
                            }
                            catch (Exception metaEx)
                            {
                                Logger.Log("MainWindow: Failed to create UrlSheetMeta for new page - " + metaEx.Message);
                            }

                            // The URL container is pointed at the session that the new page
                            // belongs to.
                            if (_live.TryGetValue("URL", out var urlFc2))
                            {
                                urlFc2.SetCurrentSession(session);
                                Logger.Log($"MainWindow: Updated URL container session context to '{session}'");
                            }

                            // The URL navigation controls are refreshed here so they include the
                            // newly inserted page; they are refreshed again after the branch.
                            RefreshUrlNavUI();

                            // The first page written into an unlocked session locks it to this
                            // session, format and sheet path. An existing lock is left as it is.
                            if (!_sessionLock.IsLocked)
                            {
                                _sessionLock.LockSession(session, "URL", urlSheet.FullPath);
                                Logger.Log($"MainWindow: Session locked after first save: '{session}'");
                            }

                            // The fresh-session and pending page state is cleared whether or not
                            // the lock was taken, because the pending page number has now been
                            // used.
                            _freshAwaitingName  = false;
                            _freshFormat        = null;
                            _pendingNewSessionName = null;
                            _pendingNewPageNumber  = null;
                        }

                        // Whichever branch ran, the current clip path and the recall list point at
                        // the sheet file.
                        _currentClipPath = urlSheet.FullPath;
                        _recall.AddClip(currentFormat, urlSheet.FullPath, title);
                        RefreshUrlNavUI();
                    }

                    // The pending group fields keep the resolved title, category and comment,
                    // whether or not any URL was actually written.
                    _pendingGroupTitle    = title;
                    _pendingGroupCategory = category;
                    _pendingGroupSummary  = comment;
                }
                else
                {
                    // Only WAV and MP3 are grouped onto audio sheets. Every other non-URL format
                    // is saved as a single record further down.
                    bool isAudioPaged =
                        currentFormat == "WAV" ||
                        currentFormat == "MP3";

                    // Every non-URL payload is first written as its own file with the resolved
                    // metadata. For audio, that file then becomes a tile's path on the sheet.
                    var savedPath = _saver.Save(payload.Bytes, payload.Extension, session, category, title, "", ImportanceBox.Text, comment);
                    Logger.Log("Capture:" + currentFormat + " → " + savedPath);
                    _currentClipPath = savedPath;

                    // A MIDI file keeps its original file name and takes it as the title
                    if (currentFormat == "MIDI")
                    {
                        // A MIDI payload takes its source file's stem as the title, e.g.
                        // "Theme.mid" gives "Theme". The change happens after the file save above,
                        // and marking the title autofilled lets the timer clear it later.
                        var midiFileName = Path.GetFileName(payload.FilePath ?? "");
                        if (!string.IsNullOrWhiteSpace(midiFileName))
                        {
                            MidiMeta.Set(savedPath, null, midiFileName);
                            title = Path.GetFileNameWithoutExtension(midiFileName);
                            titleWasAutofilled = true;
                            Logger.Log($"MainWindow: MIDI title auto-set from file name: '{title}'");
                        }
                    }

                    // The notification names the saved file and carries the raw payload bytes.
                    filenameForNotification = Path.GetFileName(savedPath);
                    bytesForNotification = payload.Bytes;

                    // Audio files are collected as tiles on a JSON sheet, and one database record
                    // stands for each sheet page.
                    if (isAudioPaged)
                    {
                        // Special handling for audio formats - group by sheet
                        var audioSheetMgr = new AudioSheetManager(Path.Combine(DataRoot.Path, "ClipboardStore"));

                        // Create/switch to the correct session context FIRST
                        if (_live.TryGetValue(currentFormat, out var audioFc))
                            audioFc.SetCurrentSession(session);

                        // Check for existing incomplete page in the CURRENT session
                        var currentAudioPage = _recDb.GetIncompletePageForSession(session, currentFormat);

                        // An existing sheet is loaded only when the page record's file still
                        // exists. If loading fails, sheet is left null and a new sheet is created
                        // below.
                        AudioSheet? sheet = null;
                        bool loadedExistingSheet = false;

                        if (currentAudioPage != null && !string.IsNullOrWhiteSpace(currentAudioPage.FullPath) &&
                            File.Exists(currentAudioPage.FullPath))
                        {
                            try
                            {
                                sheet = AudioSheet.Load(currentAudioPage.FullPath);
                                // loadedExistingSheet later decides whether the record is updated
                                // or inserted. It is set again to false if the loaded sheet turns
                                // out to be full.
                                loadedExistingSheet = true;
                                Logger.Log($"MainWindow: Loaded existing AudioSheet {sheet.FileName}");
                            }
                            catch (Exception loadEx)
                            {
                                Logger.Log($"MainWindow: Failed to load existing AudioSheet - {loadEx.Message}");
                                sheet = null;
                            }
                        }

                        // Create new sheet if none found OR if existing sheet is full
                        if (sheet == null || (sheet.Tiles?.Count ?? 0) >= FenvetiaLimits.EffectiveAudioPerPage)
                        {
                            // A sheet that is already full starts a new one. For example, with a
                            // limit of 8 and a sheet holding 8 tiles, a new sheet is created and a
                            // new page record is inserted.
                            sheet = audioSheetMgr.CreateNew();
                            loadedExistingSheet = false;
                            Logger.Log($"MainWindow: Created new AudioSheet {sheet.FileName}");
                        }

                        // The new tile's index is the existing tile count, so it is zero-based.
                        // For example, 3 existing tiles give index 3, and the fallback label
                        // "Audio 4".
                        var existingTiles = sheet.Tiles;
                        var tilesList = existingTiles?.ToList() ?? new List<AudioTileState>();
                        int nextIndex = tilesList.Count;

                        // The tile label comes from the payload's title, else its source
                        // file, else the saved file; only when none gives a name does it
                        // fall back to the stashed label or "Audio N".
                        var savedBase = Path.GetFileNameWithoutExtension(
                            !string.IsNullOrWhiteSpace(payload.Title) ? payload.Title
                            : !string.IsNullOrWhiteSpace(payload.FilePath) ? payload.FilePath : savedPath);
                        // The stashed label and the "Audio N" name are used only when the chosen
                        // name has no stem at all. For example, a payload titled "take1.wav" gives
                        // the label "take1".
                        string tileLabel = string.IsNullOrWhiteSpace(savedBase)
                            ? (_pendingAudioLabel ?? $"Audio {nextIndex + 1}")
                            : savedBase;
                        // The stash is cleared here so that a later save cannot pick up a stale
                        // label.
                        _pendingAudioLabel = null;   // consumed

                        // A new tile starts at 0.75 volume, centred pan, unmuted, not soloed and
                        // with no offset.
                        var tileState = new AudioTileState
                        {
                            Index = nextIndex,
                            Label = tileLabel,
                            Path  = savedPath,
                            Volume = 0.75f,
                            Pan = 0f,
                            Mute = false,
                            Solo = false,
                            OffsetMs = 0
                        };
                        tilesList.Add(tileState);

                        // An existing page keeps its own title; a new page inherits the
                        // title of the session's latest page.
                        string? audioTitle;
                        // A sheet that was loaded and matches its page record keeps that page's
                        // title. A new sheet starts from the resolved title.
                        if (loadedExistingSheet && currentAudioPage != null &&
                            currentAudioPage.FullPath == sheet.FullPath)
                        {
                            audioTitle = currentAudioPage.Title;
                        }
                        else
                        {
                            audioTitle = title;
                            try
                            {
                                // A new page takes the title of the session's highest-numbered
                                // page, with a missing number counted as 0. It only does so when
                                // that title is not blank, and a lookup failure is only logged.
                                var sessionPages = _recDb.GetPagesForSession(session, currentFormat);
                                var lastPage = sessionPages?.OrderByDescending(pg => pg.PageNumber ?? 0).FirstOrDefault();
                                if (lastPage != null && !string.IsNullOrWhiteSpace(lastPage.Title))
                                {
                                    audioTitle = lastPage.Title;
                                    Logger.Log($"MainWindow: New audio page inherits title '{audioTitle}' from Page {lastPage.PageNumber}");
                                }
                            }
                            catch (Exception inheritEx)
                            {
                                Logger.Log("MainWindow: Title inheritance lookup failed - " + inheritEx.Message);
                            }
                        }
                        // The sheet is saved with the full tile list, which now includes the new
                        // tile, and with the title chosen above.
                        audioSheetMgr.Save(sheet, audioTitle, category, comment, tilesList);
                        Logger.Log($"MainWindow: Added audio file '{tileLabel}' to sheet {sheet.FileName} (now {tilesList.Count} tiles)");

                        // This is the same condition that chose the title, so an existing page
                        // record is updated only for the sheet it already points at.
                        if (loadedExistingSheet && currentAudioPage != null &&
                            currentAudioPage.FullPath == sheet.FullPath)
                        {
                            // Update existing page
                            Logger.Log($"MainWindow: Updating existing audio page ClipId={currentAudioPage.Id}");

                            // For example, with a limit of 8, the eighth tile marks the page
                            // complete and releases the session lock.
                            int audioTileCount = tilesList.Count;
                            bool audioReached = audioTileCount >= FenvetiaLimits.EffectiveAudioPerPage;

                            _recDb.UpdatePageItemCount(currentAudioPage.Id, audioTileCount, audioReached);

                            if (audioReached && _sessionLock.IsLocked)
                            {
                                Logger.Log($"MainWindow: Audio page is full ({audioTileCount}/{FenvetiaLimits.EffectiveAudioPerPage}), unlocking session");
                                _sessionLock.UnlockSession();
                                // Clearing the active audio session lets the next audio save
                                // choose a new session or page.
                                _activeAudioSession = null;

                                ShowToast($"📄 Audio Page Complete!\n\n" +
                                         $"Session '{session}' - Page full ({FenvetiaLimits.EffectiveAudioPerPage}/{FenvetiaLimits.EffectiveAudioPerPage} files).\n\n" +
                                         "You can now:\n• Continue same session (type same name)\n• Start new session (type new name)\n• Or click [Change…] button");
                                FlashSessionField();
                            }

                            // The window's current clip becomes the existing audio page record.
                            _currentClipId = currentAudioPage.Id;
                            Logger.Log($"MainWindow: Updated audio page to {audioTileCount}/{FenvetiaLimits.EffectiveAudioPerPage} files");

                            // The page keeps its title; category and summary take the new
                            // values when given.
                            string audioTitle2 = currentAudioPage.Title ?? "";
                            // The page keeps its stored title, while category and summary are
                            // replaced only by non-blank new values. The row is rewritten only
                            // when one of the three differs.
                            string audioCategory = !string.IsNullOrWhiteSpace(category) ? category : (currentAudioPage.Category ?? "");
                            string audioSummary = !string.IsNullOrWhiteSpace(comment) ? comment : (currentAudioPage.Summary ?? "");

                            if (currentAudioPage.Title != audioTitle2 ||
                                currentAudioPage.Category != audioCategory ||
                                currentAudioPage.Summary != audioSummary)
                            {
                                _recDb.UpdateClipByPath(sheet.FullPath, session, audioCategory, audioTitle2, audioSummary);
                                Logger.Log($"MainWindow: Synced audio page DB metadata - Title='{audioTitle2}', Category='{audioCategory}'");
                            }

                            // The format's container is pointed at the session again after the
                            // database sync.
                            if (_live.TryGetValue(currentFormat, out var audioFc2))
                                audioFc2.SetCurrentSession(session);
                        }
                        else
                        {
                            // Create new page
                            Logger.Log($"MainWindow: Creating new audio page in session '{session}'");

                            // Page numbering follows the same rule as for URLs: the pending number
                            // when the session matches the pending name case-insensitively, or
                            // else the highest audio page number in the session plus one.
                            int audioPageNumber;
                            if (_pendingNewPageNumber.HasValue && !string.IsNullOrWhiteSpace(_pendingNewSessionName) &&
                                string.Equals(session, _pendingNewSessionName, StringComparison.OrdinalIgnoreCase))
                            {
                                audioPageNumber = _pendingNewPageNumber.Value;
                            }
                            else
                            {
                                audioPageNumber = _recDb.GetMaxPageNumber(session, currentFormat) + 1;
                            }

                            Logger.Log($"MainWindow: Creating Page {audioPageNumber} (per-session numbering) for session '{session}'");

                            // The new audio page record points at the JSON sheet, not at the audio
                            // file. Its count is the tile list size, which is at least 1.
                            int audoTileCount = tilesList.Count;
                            var audoRec = new ClipRecord
                            {
                                Session = session,
                                Category = category,
                                Title = audioTitle,
                                Summary = comment,
                                Importance = ImportanceBox.Text,
                                Format = currentFormat,
                                Ext = "json",
                                Path = sheet.FileName,
                                FullPath = sheet.FullPath,
                                Hash = bytes,
                                CreatedAt = DateTime.UtcNow,
                                PageNumber = audioPageNumber,
                                ItemCount = audoTileCount,
                                MaxItems = FenvetiaLimits.EffectiveAudioPerPage,
                                IsPageComplete = audoTileCount >= FenvetiaLimits.EffectiveAudioPerPage
                            };
                            _currentClipId = _recDb.InsertClip(audoRec);
                            Logger.Log($"MainWindow: Inserted ClipId={_currentClipId}, Page {audioPageNumber}, {audoTileCount} audio files");

                            Logger.Log($"MainWindow: Inserted ClipId={_currentClipId}, Page {audioPageNumber}, {audoTileCount} audio files");

                            // The WAV container is always updated when it exists. For an MP3 save,
                            // the MP3 container is also updated below if it exists.
                            if (_live.TryGetValue("WAV", out var wavFc))
                            {
                                wavFc.SetCurrentSession(session);
                                Logger.Log($"MainWindow: Updated WAV container session context to '{session}'");
                            }

                            // If the lookup fails, audioFc2 is null, and the tile clearing below
                            // is skipped.
                            if (_live.TryGetValue(currentFormat, out var audioFc2))
                                audioFc2.SetCurrentSession(session);

                            // A new page starts with an empty tile grid
                            if (audioFc2 != null)
                            {
                                // The preview's tile grid is emptied only when the container
                                // currently hosts an AudioPreview, so a new page does not show the
                                // previous page's tiles.
                                var audioGroup = audioFc2.PreviewHost?.Content as AudioPreview;
                                if (audioGroup != null)
                                {
                                    audioGroup.Group.ClearAllTiles();
                                    Logger.Log($"MainWindow: Cleared audio preview tiles for new Page {audioPageNumber}");
                                }
                            }

                            // The first audio page in an unlocked session locks it to this
                            // session, format and sheet. The pending page state is then cleared
                            // because it has been used.
                            if (!_sessionLock.IsLocked)
                            {
                                _sessionLock.LockSession(session, currentFormat, sheet.FullPath);
                                Logger.Log($"MainWindow: Session locked after first audio save: '{session}'");
                            }

                            _freshAwaitingName  = false;
                            _freshFormat        = null;
                            _pendingNewSessionName = null;
                            _pendingNewPageNumber  = null;
                        }

                        // For audio, the current clip path is the sheet, not the saved audio file.
                        _currentClipPath = sheet.FullPath;

                        // Bind-on-write: a grid that is loaded but not bound to a sheet is
                        // bound to the sheet just written; a grid with its own binding keeps it.
                        try
                        {
                            // Only a grid with no sheet path yet is bound to this sheet. A grid
                            // that already has its own path keeps it, and any failure here is only
                            // logged.
                            var bwFc = _live.TryGetValue(currentFormat, out var fcb) ? fcb : null;
                            if (bwFc?.PreviewHost?.Content is AudioPreview bwGroup
                                && bwGroup.Group != null
                                && string.IsNullOrWhiteSpace(bwGroup.Group.CurrentSheetPath))
                            {
                                bwGroup.Group.CurrentSheetPath = sheet.FullPath;
                                Logger.Log($"[PAGESYNC] BIND-ON-WRITE: bound grid to '{Path.GetFileName(sheet.FullPath)}' " +
                                           $"(was unbound after direct entry)");
                            }
                        }
                        catch (Exception bwEx)
                        {
                            Logger.Log($"[PAGESYNC] BIND-ON-WRITE skipped: {bwEx.Message}");
                        }

                        // Recall records the sheet with its page title.
                        _recall.AddClip(currentFormat, sheet.FullPath, audioTitle);
                        // The quick-rename position is one-based, so a tile at index 3 gives
                        // position 4.
                        _pendingQuickRenamePos = nextIndex + 1;
                    }
                    else
                    {
                        // Page number 1 is only a default. Paged formats replace it below, and
                        // other formats store no page fields.
                        int pageNumber = 1;
                        bool isPagedFormat = currentFormat == "TXT" || currentFormat == "RTF" ||
                                            currentFormat == "PNG" || currentFormat == "HTML" ||
                                            currentFormat == "SVG" || currentFormat == "BMP" ||
                                            currentFormat == "JPEG" || currentFormat == "GIF" ||
                                            currentFormat == "PDF"  || currentFormat == "FILECOLLECTION";

                        // Session was checked as non-empty before the save, so each paged format
                        // takes its session's highest page number for this format plus one, e.g.
                        // highest 2 gives page 3.
                        if (isPagedFormat && !string.IsNullOrWhiteSpace(session))
                        {
                            pageNumber = _recDb.GetMaxPageNumber(session, currentFormat) + 1;
                            Logger.Log($"MainWindow: Creating Page {pageNumber} for format {currentFormat}, session '{session}'");
                        }

                        // Single-file formats (images, PDF, text)
                        var newRec = new ClipRecord
                        {
                            Session     = session,
                            Category    = category,
                            Title       = title,
                            Summary     = comment,
                            Importance  = ImportanceBox.Text,
                            Format      = currentFormat,
                            Ext         = payload.Extension,
                            Path        = Path.GetFileName(savedPath),
                            FullPath    = savedPath,
                            Hash        = bytes,
                            CreatedAt   = DateTime.UtcNow
                        };
                        // Each paged single-file record is a complete one-item page (item count 1,
                        // limit 1, complete). Formats outside the list, such as MIDI, get null
                        // page fields and are not marked complete.
                        newRec.PageNumber = isPagedFormat ? pageNumber : null;
                        newRec.ItemCount  = isPagedFormat ? 1 : null;
                        newRec.MaxItems   = isPagedFormat ? 1 : null;
                        newRec.IsPageComplete = isPagedFormat;

                        // The inserted id becomes the current clip, and recall records the saved
                        // file with its title.
                        _currentClipId = _recDb.InsertClip(newRec);
                        Logger.Log($"MainWindow: Inserted ClipId={_currentClipId} for {currentFormat}, PageNumber={newRec.PageNumber}");

                        _recall.AddClip(currentFormat, savedPath, title);

                        // Set both session and page number so the container shows the correct context
                        if (isPagedFormat && _live.TryGetValue(currentFormat, out var fc))
                        {
                            // Suppress recall during SetCurrentPayload (same as CreateFormatAsync does)
                            fc.SkipNextRecall = true;

                            // Set session context after save
                            if (!string.IsNullOrWhiteSpace(session))
                            {
                                fc.SetCurrentSession(session);
                                Logger.Log($"MainWindow: Set CurrentSession='{session}' for {currentFormat} container (recall skipped during save)");
                            }

                            // SkipNextRecall is true only around this call, so setting the session
                            // and page number does not trigger a recall. It is set back to false
                            // afterwards.
                            fc.SetCurrentPayload(null, pageNumber);
                            Logger.Log($"MainWindow: Set CurrentPageNumber={pageNumber} for {currentFormat} container");

                            fc.SkipNextRecall = false;
                        }

                        // Clear title field after saving paged formats
                        if (isPagedFormat)
                        {
                            // After a paged save, the title box returns to the base title.
                            ShowBaseTitleInTitleBox();
                            Logger.Log($"MainWindow: Reset TitleBox to base title '{_ui.BaseTitle}'");

                            // Prevent auto-title logic from appending "New" after save
                            _ui.TitleWasAutofilled = true;
                            // Marking the title as autofilled keeps later auto-title logic from
                            // treating the reset base title as a user edit.
                            Logger.Log($"MainWindow: Set TitleWasAutofilled=true to prevent re-timestamping");
                        }

                        // Confirm SessionBox shows the current session from DB
                        if (isPagedFormat && !string.IsNullOrWhiteSpace(session))
                        {
                            // SessionBox is set to the session the record was saved under, so the
                            // box and the container agree.
                            SessionBox.Text = session;
                            Logger.Log($"MainWindow: Confirmed SessionBox shows current session '{session}'");
                        }
                    }
                }

                // Values that came from auto-fill enter history as saved. Otherwise the current
                // box text is used. The title always comes from TitleBox, and comment history is
                // given a limit of 24 in place of SuggestMaxChars.
                AddToHistory(sessionWasAutofilled ? session : SessionBox.Text.Trim(),
                             SessionHistory, _ui.SessionHistory, SuggestMaxChars);
                // The last session follows the same rule, and the UI state is persisted straight
                // away.
                _ui.LastSession = sessionWasAutofilled ? session : SessionBox.Text.Trim();
                PersistenceService.Save(_ui);
                AddToHistory(categoryWasAutofilled ? category : CategoryBox.Text.Trim(),
                             CategoryHistory, _ui.CategoryHistory, SuggestMaxChars);
                AddToHistory(TitleBox.Text.Trim(),
                             TitleHistory, _ui.TitleHistory, SuggestMaxChars);
                AddToHistory(commentWasAutofilled ? comment : CommentsBox.Text.Trim(),
                             CommentHistory, _ui.CommentHistory, 24);

                // Format tags are mapped to ClipboardFormat case-insensitively. URL maps to Text
                // and MP3 maps to Wav. Any other unknown tag returns here, so the notification,
                // counter, status and field clearing are skipped.
                if (!Enum.TryParse(currentFormat, true, out ClipboardFormat fmt))
                {
                    // URL format is treated as text
                    if (currentFormat.Equals("URL", StringComparison.OrdinalIgnoreCase))
                        fmt = ClipboardFormat.Text;
                    else if (currentFormat.Equals("MP3", StringComparison.OrdinalIgnoreCase))
                        fmt = ClipboardFormat.Wav;   // MP3 shares the WAV container
                    else
                        return;
                }

                // The notification falls back to the name "(clip)" when no file name was set,
                // which happens on the URL path when no URL was written.
                OnClipboardSaved(fmt, filenameForNotification ?? "(clip)", bytesForNotification);
                Logger.Log($"[CaptureClipboardAsync] RULE 1 ENFORCEMENT - Moving {currentFormat} container to first position");
                // Container keys are upper-case format tags. The container for the saved format,
                // if it is loaded, is moved to the front. Otherwise the available keys are logged.
                var formatKey = currentFormat.ToUpperInvariant();
                if (_live.TryGetValue(formatKey, out var container))
                {
                    Logger.Log($"[CaptureClipboardAsync] Found container for {formatKey}, calling MoveCCToFront");
                    MoveCCToFront(container);
                    Logger.Log($"[CaptureClipboardAsync] RULE 1 ENFORCED - {formatKey} is now at position 0");
                }
                else
                {
                    Logger.Log($"[CaptureClipboardAsync] WARNING: Container for {formatKey} not found in _live dictionary");
                    Logger.Log($"[CaptureClipboardAsync] Available containers: {string.Join(", ", _live.Keys)}");
                }

                // The counter is written with invariant culture. The orange lamp and the armed
                // idle timer mark a completed save.
                _saveCounter++;
                SaveCounterLabel.Text = _saveCounter.ToString(CultureInfo.InvariantCulture);
                Lamp.Background       = Brushes.Orange;
                _idle.Arm();

                // An MP3 saved under the WAV tag is reported as MP3. For example, the tag WAV with
                // extension "mp3" shows "Saved MP3 content".
                string statusFormat = string.Equals(currentFormat, "WAV", StringComparison.OrdinalIgnoreCase) &&
                                     string.Equals(payload.Extension, "mp3", StringComparison.OrdinalIgnoreCase)
                    ? "MP3" : currentFormat;
                StatusStrip.Text = $"Saved {statusFormat} content - {payload.Bytes.Length} bytes";
                // The saved format is marked as the latest one, and title choices are offered only
                // for formats that support them and only when a clip path exists.
                MarkLatestSavedFormat(currentFormat);

                // Offer title choices for the saved clip; they only name the title and
                // leave the clipboard untouched.
                if (IsTitleChoiceFormat(currentFormat) && !string.IsNullOrEmpty(_currentClipPath))
                {
                    ShowTitleChoices(currentFormat, _currentClipPath!, title, comment);
                }

                if (currentFormat != "URL")
                {
                    // Only fields that were auto-filled are scheduled for clearing, and the timer
                    // starts only if at least one is. Fields the user typed are kept.
                    _clearSession   = sessionWasAutofilled;
                    _clearCategory  = categoryWasAutofilled;
                    _clearTitle     = titleWasAutofilled;
                    _clearComment   = commentWasAutofilled;

                    PushToReminders(session, category, title, comment);

                    // Only start timer if there are fields to clear
                    if (_clearSession || _clearCategory || _clearTitle || _clearComment)
                        _fieldClearTimer.Start();
                }
                else
                {
                    // Skip setting timers and field clearing for URL format - metadata should be preserved
                    // But still push metadata to reminders
                    PushToReminders(session, category, title, comment);

                    Logger.Log("MainWindow: Skipped field clearing for URL format - metadata preserved");
                }

                // Refresh session dropdown to show the newly saved session
                try
                {
                    // The session dropdown is reloaded for the saved format so it includes the new
                    // session. A failure is only logged and does not mark the save as failed.
                    LoadSessionDropdown(currentFormat);
                    Logger.Log($"MainWindow: Refreshed session dropdown for format '{currentFormat}' after save");
                }
                catch (Exception loadEx)
                {
                    Logger.Log($"MainWindow: Failed to refresh session dropdown: {loadEx.Message}");
                }
            }
            catch (Exception ex)
            {
                // The message and stack trace are logged. The exception is not rethrown, so the
                // caller's Task completes normally even after a failed save.
                StatusStrip.Text = "Save failed: " + ex.Message;
                Lamp.Background  = Brushes.Red;
                Logger.Log($"[CaptureClipboardAsync] ERROR: {ex.Message}");
                Logger.Log($"[CaptureClipboardAsync] Stack trace: {ex.StackTrace}");
            }

            // This is the only await, and it is already complete, so the whole method runs
            // synchronously before the returned Task finishes.
            await Task.CompletedTask;
        }
        #endregion
    }
}
