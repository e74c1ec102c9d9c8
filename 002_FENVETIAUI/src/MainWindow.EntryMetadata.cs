using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using FENVETIA.UI.Containers;
using FENVETIA.UI.Models;
using FENVETIA.UI.Helpers;
using FENVETIA.Core;
using FENVETIA.Core.Config;
using FENVETIA.Core.Storage;
using FENVETIA.Core.Utils;
using FENVETIA.Core.Storage.Sqlite;
using Microsoft.Data.Sqlite;

namespace FENVETIA.UI
{
    public partial class MainWindow
    {
        // ===================================================================
        // AUTO-FILL METADATA
        // If Category/Title/Comments is blank, generates a sensible default
        // before saving. Session is compulsory and is never generated.
        //   Category     → "Category_YYYYMMDDHHmmss", stable within a run
        //   Title        → from the file text, else "<Format>_YYYYMMDDHHmmss[_<size>kB]"
        //   Comments     → "[FORMAT]" tag, followed by file text for TXT/RTF/HTML
        // ===================================================================

        private static string CleanTitleForFilename(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new System.Text.StringBuilder(s.Length);
            foreach (char c in s)
            {
                // Control characters such as tab and newline are dropped, not spaced, so "a\tb"
                // becomes "ab".
                if (char.IsControl(c)) continue;
                // ':', '|' and '/' become spaces so the words on either side stay apart. Other
                // invalid filename characters are dropped with no gap.
                if (c == ':' || c == '|' || c == '/')
                    sb.Append(' ');
                else if (Array.IndexOf(Path.GetInvalidFileNameChars(), c) < 0)
                    sb.Append(c);
            }
            // Runs of whitespace collapse to one space, then dots and spaces are trimmed from both
            // ends. For example, "  Notes: draft.. " becomes "Notes draft".
            return System.Text.RegularExpressions.Regex.Replace(sb.ToString(), @"\s+", " ")
                       .Trim().Trim('.', ' ');
        }

        /// <summary>
        /// No two entries in the same page list (session + format scope,
        /// case-insensitive) may share a title. A title that collides with
        /// an existing entry's title gets a suffix — " (2)", " (3)", … —
        /// the first one free in the scope. <paramref name="excludePage"/>
        /// lets Update Page keep its own row's title unchanged.
        /// </summary>
        private string MakeTitleUniqueInScope(string session, string fmt, string baseTitle, int? excludePage)
        {
            // With a blank title or session the input comes back unchanged and the database is not
            // read.
            if (string.IsNullOrWhiteSpace(baseTitle) || string.IsNullOrWhiteSpace(session))
                return baseTitle;
            try
            {
                // Titles are compared case-insensitively, so "Intro" and "intro" collide. Stored
                // titles are trimmed, but baseTitle is compared as given, so callers pass it
                // trimmed.
                var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (ClipRecord c in _recDb.GetPagesForSession(session, fmt))
                {
                    // With excludePage null, every row counts, as for a new save.
                    if (excludePage.HasValue && c.PageNumber == excludePage.Value)
                        continue; // keeping this row's own title is fine
                    if (!string.IsNullOrWhiteSpace(c.Title))
                        taken.Add(c.Title.Trim());
                }
                if (!taken.Contains(baseTitle))
                    return baseTitle; // already unique — leave untouched
                // Suffixes start at 2. The first copy of "Intro" becomes "Intro (2)", and "Intro
                // (3)" follows if that is taken. If every suffix up to 99999 is taken, the loop
                // ends and the base title is returned.
                for (int n = 2; n < 100000; n++)
                {
                    string candidate = baseTitle + " (" + n + ")";
                    if (!taken.Contains(candidate))
                        return candidate;
                }
            }
            catch (Exception ex)
            {
                // A database error is logged and the base title is returned, so the uniqueness
                // check alone never blocks a save.
                Logger.Log("[AutoTitle] uniqueness: " + ex.Message);
            }
            return baseTitle;
        }

        /// <summary>
        /// Builds a short comment from the file text (non-blank rows only).
        /// When the title was auto-filled from the header row, the comment is
        /// taken from row 2 onward; otherwise it starts at the first row.
        /// A row longer than 150 characters is cut at its first full stop
        /// within 150 characters, else at 150.
        /// </summary>
        private string ExtractCommentsFromText(string text, bool titleWasAutofilled)
        {
            // Blank rows are removed before indexing, so "row 2" means the second non-blank row.
            // text must not be null, because Split is called on it directly.
            string[] rows = text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None)
                                .Where(r => !string.IsNullOrWhiteSpace(r)).ToArray();
            if (rows.Length == 0) return "";
            if (titleWasAutofilled)
            {
                // Header row became the title → remainder = from row 2.
                if (rows.Length == 1) return ""; // single row: text treated in full as title
                if (rows.Length == 2) // exactly 2 rows: row 2 is the display row
                {
                    string d = rows[1];
                    // A long row is cut before its first full stop when that stop lies at index 1
                    // to 150, and the stop itself is dropped. For a 200-character row, a stop at
                    // index 40 keeps 40 characters; a stop at index 0 or 170 keeps the first 150.
                    if (d.Length > 150)
                    {
                        int p = d.IndexOf('.');
                        return (p > 0 && p <= 150) ? d.Substring(0, p) : d.Substring(0, 150);
                    }
                    return d;
                }
                // 3+ rows: at most rows 2-3 shown.
                if (rows[1].Length > 150)
                {
                    int p = rows[1].IndexOf('.');
                    return (p > 0 && p <= 150) ? rows[1].Substring(0, p) : rows[1].Substring(0, 150);
                }
                // With three or more rows and row 2 at most 150 characters, rows 2 and 3 are
                // joined with a space, and row 3 is taken whole.
                return rows[1] + " " + rows[2];
            }
            // Title was not taken from the text: start at the first row.
            string full = rows[0];
            if (full.Length > 150)
            {
                int p = full.IndexOf('.');
                return (p > 0 && p <= 150) ? full.Substring(0, p) : full.Substring(0, 150);
            }
            if (rows.Length > 1) return full + " " + rows[1];
            return full;
        }

        /// <summary>
        /// A tuple of empty strings with all flags false means the save was refused for a missing
        /// session. sessionActual is always false, and titleActual carries titleWasAutofilled.
        /// </summary>
        private (string session, string category, string title, string comment, bool sessionActual, bool categoryActual, bool titleActual, bool commentActual)
            AutoFillMetadata(byte[] bytes, string fmt, string? payloadTitle = null)
        {
            // A session name is compulsory: there is never an automatic
            // Session name. If the box is blank, refuse the save and put
            // the cursor in the box.
            if (string.IsNullOrWhiteSpace(SessionBox.Text))
            {
                // The check runs on the raw box text, so a session of only spaces counts as blank.
                ShowToast("⚠️ Session Name Required Please enter a session name before saving.");
                Logger.Log("MainWindow: Save blocked - session name is required");
                SessionBox.Focus();
                // Return early as SAVE CANCELLED
                return ("", "", "", "", false, false, false, false);
            }

            string session  = SessionBox.Text?.Trim()  ?? "";
            string category = CategoryBox.Text?.Trim() ?? "";
            string title    = TitleBox.Text?.Trim()    ?? "";
            string comment  = CommentsBox.Text?.Trim() ?? "";

            bool sessionActual = false;
            bool categoryActual = false;
            bool commentActual = false;

            if (string.IsNullOrWhiteSpace(category))
            {
                // _autoCategory is created once and then reused. Every save in the run without a
                // category shares one name, stamped with the time of the first such save.
                if (string.IsNullOrEmpty(_autoCategory)) _autoCategory = "Category_" + DateTime.Now.ToString("yyyyMMddHHmmss");
                category = _autoCategory;
                categoryActual = true;
            }

            // Title: title-choice formats compose it from the base title and
            // the suggested title; otherwise a blank box gets a default from
            // the file text or from a timestamp (plus size for binary formats).
            bool titleWasAutofilled = false;
            bool suggestionIsFileText = false;
            // Title-choice formats ignore the Title box: the title is always composed from the
            // base title and the suggestion.
            if (IsTitleChoiceFormat(fmt))
            {
                string bt = (_ui.BaseTitle ?? "").Trim();
                string sug = SuggestTitle(fmt, bytes, payloadTitle);
                _pendingTitleChoices = (bt, sug);
                title = ComposeDefaultTitle(bt, sug, fmt);
                // Only an empty base title counts as auto-filled, because the suggestion alone is
                // then the title.
                titleWasAutofilled = bt.Length == 0; // empty base → suggestion is the title
                // This flag, not titleWasAutofilled, later decides whether the comment skips the
                // first text row for title-choice formats.
                suggestionIsFileText = sug.Length > 0 && (fmt == "TXT" || fmt == "RTF" || fmt == "HTML");
            }
            else if (string.IsNullOrWhiteSpace(title))
            {
                if (fmt == "TXT" || fmt == "RTF" || fmt == "HTML")
                {
                    string fileText = PlainTextForTitle(fmt, bytes);
                    title = ExtractTitleFromText(fileText);
                    if (string.IsNullOrEmpty(title))
                        title = $"{fmt}_{DateTime.Now:yyyyMMddHHmmss}";
                    titleWasAutofilled = true;
                }
                else
                {
                    // Integer division rounds down: 1500 bytes gives "1kB", and anything under
                    // 1024 bytes gives "0kB".
                    int kb2 = bytes.Length / 1024;
                    // Every binary format carries its size in kB.
                    title = $"{fmt}_{DateTime.Now:yyyyMMddHHmmss}_{kb2}kB";
                    titleWasAutofilled = true;
                }
            }
            else if (!_ui.TitleWasAutofilled && TitleBox.Text == title)
            {
                Logger.Log($"MainWindow: Title reused verbatim (no timestamp suffix): '{title}'");
            }

            if (IsTitleChoiceFormat(fmt))
            {
                // The suggestion is computed before the comment check so that a blank Comments box
                // can take it.
                _pendingSummarySuggestion = SuggestSummary(fmt, bytes, payloadTitle, suggestionIsFileText);
            }
            // A blank Comments box takes the summary suggestion when there is
            // one; otherwise it is derived from the file text or the format tag.
            if (string.IsNullOrWhiteSpace(comment) && IsTitleChoiceFormat(fmt) && !string.IsNullOrEmpty(_pendingSummarySuggestion))
            {
                comment = _pendingSummarySuggestion;
                commentActual = true;
            }
            else if (string.IsNullOrWhiteSpace(comment))
            {
                if (fmt == "TXT" || fmt == "RTF" || fmt == "HTML")
                {
                    string fileText = PlainTextForTitle(fmt, bytes);
                    // This point is reached for a title-choice format only when there was no
                    // summary suggestion. The row skip then follows whether the suggestion was
                    // file text.
                    comment = ExtractCommentsFromText(fileText,
                        IsTitleChoiceFormat(fmt) ? suggestionIsFileText : titleWasAutofilled);
                    // "[FORMAT] <text>", or the bare "[FORMAT]" tag when there is no text.
                    if (string.IsNullOrEmpty(comment))
                        comment = "[" + fmt + "]";
                    else
                        comment = "[" + fmt + "] " + comment;
                    commentActual = true;
                }
                else
                {
                    // An imported MP3 (WAV payload from a .mp3 file) is tagged "[MP3]";
                    // every other format gets its own tag.
                    comment = string.Equals(fmt, "WAV", StringComparison.OrdinalIgnoreCase)
                              && string.Equals(Path.GetExtension(payloadTitle ?? ""), ".mp3", StringComparison.OrdinalIgnoreCase)
                        ? "[MP3]" : "[" + fmt + "]";
                    commentActual = true;
                }
            }

            // Auto-filled and title-choice titles are made unique within the
            // session + format scope; a change is noted for title-choice formats.
            _ui.TitleWasAutofilled = titleWasAutofilled;
            // The note is cleared on every call so it cannot carry over from an earlier save.
            _pendingTitleNote = "";
            // A title the user typed for a format that is not title-choice is kept as typed, even
            // if it matches another entry.
            if (titleWasAutofilled || IsTitleChoiceFormat(fmt))
            {
                if (!string.IsNullOrWhiteSpace(title))
                {
                    string b4 = title;
                    title = MakeTitleUniqueInScope(session, fmt, title, null);
                    // The comparison is ordinal, so a note is made only when a suffix was actually
                    // added.
                    if (IsTitleChoiceFormat(fmt) && !string.Equals(b4, title, StringComparison.Ordinal))
                        _pendingTitleNote = DuplicateNote(b4, title);
                }
            }

            return (session, category, title, comment, sessionActual, categoryActual, titleWasAutofilled, commentActual);
        }

        // Shows the given metadata in the SCT reminder boxes; the Title is
        // shown without any "Page N — " prefix.
        private void PushToReminders(string s, string c, string t, string comment)
        {
            SessionReminder.Text = s;
            CategoryReminder.Text = c;
            // Only the title loses its page prefix. SummaryReminder gets "" for a null comment,
            // while CommentsDisplay gets the comment as passed.
            TitleReminder.Text = StripPagePrefix(t);
            SummaryReminder.Text = comment ?? "";
            CommentsDisplay.Text = comment;
            Logger.Log($"[PAGESYNC] SCT: MODIFY CURRENT ENTRY METADATA now shows " +
                       $"S='{s}' C='{c}' T='{StripPagePrefix(t)}'");
        }

        // Removes a leading "Page N — x", "Page N - x" or "Page N – x" prefix.
        // Repeats until stable, so a doubled "Page 1 — Page 1 — Title" strips
        // back to "Title".
        private static string StripPagePrefix(string? title)
        {
            string t = (title ?? "").Trim();
            // The pattern matches one or two em dashes, en dashes or hyphens and ignores case.
            // Both "Page 3 -- Intro" and "page 12—Intro" become "Intro".
            var re = new System.Text.RegularExpressions.Regex(@"^\s*Page\s+\d+\s*[—–-]{1,2}\s*", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            string prev;
            // Each pass that matches makes the string shorter, so the loop always ends.
            do { prev = t; t = re.Replace(t, ""); } while (t != prev);
            return t.Trim();
        }

        /// <summary>
        /// Makes the given record the current entry: remembers its path and
        /// Id, and shows its metadata in the SCT boxes.
        /// </summary>
        private void SyncCurrentEntry(ClipRecord rec)
        {
            try
            {
                if (rec == null) return;
                // A blank path or an Id that is not positive leaves the previous current path or
                // Id in place, yet the boxes still show this record.
                if (!string.IsNullOrWhiteSpace(rec.FullPath))
                    _currentClipPath = rec.FullPath;
                if (rec.Id > 0)
                    _currentClipId = rec.Id;
                PushToReminders(rec.Session ?? "", rec.Category ?? "", rec.Title ?? "", rec.Summary ?? "");
                Logger.Log($"[CurrentEntry] Synced to ClipId={rec.Id}, Title='{rec.Title}'");
            }
            catch (Exception ex) { Logger.Log("[CurrentEntry] SyncCurrentEntry failed: " + ex.Message); }
        }

        /// <summary>
        /// Syncs the current entry from the focused container's current file
        /// (or its payload path) when a matching record exists.
        /// </summary>
        private void SyncCurrentEntryFromFocus()
        {
            try
            {
                var f = _focusedContainer;
                if (f == null) return;
                string fp = f.CurrentFile ?? "";
                if (string.IsNullOrWhiteSpace(fp))
                    fp = f.CurrentPayload?.FilePath ?? "";
                if (string.IsNullOrWhiteSpace(fp)) return;
                // When no record matches, the current entry is left as it was.
                var rec = _recDb.GetClipByFullPath(fp);
                if (rec != null) SyncCurrentEntry(rec);
            }
            catch (Exception ex) { Logger.Log("[CurrentEntry] SyncCurrentEntryFromFocus failed: " + ex.Message); }
        }

        /// <summary>
        /// Shows a MIDI page's metadata in SCT and the main-panel boxes. The
        /// title comes from the page's collection title, else from the
        /// anchored MIDI record, which also becomes the current entry.
        /// Nothing is written here.
        /// </summary>
        private void SyncMidiPageToSct(int pageIdx, long anchorClipId)
        {
            try
            {
                string session = SessionBox.Text?.Trim() ?? "";
                // With a blank session there is no key to look up, so the title comes from the
                // MIDI record, if any.
                string t = session.Length == 0 ? ""
                    : MidiMeta.GetCollectionTitle($"{session}::p{pageIdx}");

                ClipRecord midi = null;
                if (anchorClipId > 0)
                    midi = _recDb.GetRecent("MIDI", 10000).FirstOrDefault(r => r.Id == anchorClipId);
                if (midi != null && !string.IsNullOrWhiteSpace(midi.FullPath))
                {
                    _currentClipPath = Core.Config.DataRoot.FixPath(midi.FullPath);
                    _currentClipId = midi.Id;
                }

                if (string.IsNullOrWhiteSpace(t))
                    t = midi?.Title ?? "";
                PushToReminders(midi?.Session ?? session, midi?.Category ?? "", StripPagePrefix(t), midi?.Summary ?? "");
                try
                {
                    // The flag is reset in finally, so it is cleared even if the assignment
                    // throws.
                    _suppressSessionEvents = true;
                    SessionBox.Text = midi?.Session ?? session;
                }
                finally
                {
                    _suppressSessionEvents = false;
                }
                SetTitleBoxFromCode(StripPagePrefix(t));
                CategoryBox.Text = midi?.Category ?? "";
                CommentsBox.Text = midi?.Summary ?? "";
                Logger.Log($"[PAGESYNC] MIDI-MAIN-PANEL: METADATA boxes now show page {pageIdx + 1} " +
                           $"(Title='{StripPagePrefix(t)}')");
                Logger.Log($"[MidiSct] Page {pageIdx + 1} → SCT: AnchorId={anchorClipId}, " +
                           $"Title='{StripPagePrefix(t)}'");
                Logger.Log($"[PAGESYNC] MIDI-SCT: page {pageIdx + 1} title '{StripPagePrefix(t)}' " +
                           $"now in the grid dropdown AND in SCT");
            }
            catch (Exception ex) { Logger.Log("[MidiSct] SyncMidiPageToSct failed: " + ex.Message); }
        }

        private void FieldClearTimer_Tick(object sender, EventArgs e)
        {
            // The timer is stopped first, so each start clears the flagged fields once.
            _fieldClearTimer.Stop();
            // Clear each field that is flagged for clearing.
            if (_clearSession) SessionBox.Text = "";
            if (_clearCategory) CategoryBox.Text = "";
            if (_clearTitle) SetTitleBoxFromCode("");
            if (_clearComment) CommentsBox.Text = "";
        }

        /// <summary>Clear the single-row SCT Title box only, and re-select
        /// the now-empty box ready to type.</summary>
        private void TitleClearBtn_Click(object sender, RoutedEventArgs e)
        {
            TitleReminder.Clear();
            TitleReminder.Focus();
        }

        // Select the whole Title text whenever the box gains keyboard focus.
        private void TitleReminder_GotFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
        {
            TitleReminder.SelectAll();
        }

        // Enter in the Title box runs the same action as the Confirm button.
        private void TitleReminder_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                // Enter is marked handled first so the key does not also reach the box.
                EntriesConfirm_Click(sender, new RoutedEventArgs());
            }
        }

        // Enter in the Summary box runs the same Update Page action as the
        // Confirm button.
        private void SummaryReminder_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                EntriesConfirm_Click(sender, new RoutedEventArgs());
            }
        }

        /// <summary>Clear the single-row SCT Summary box only, and return
        /// focus to it so the next note can be typed at once.</summary>
        private void SummaryClearBtn_Click(object sender, RoutedEventArgs e)
        {
            SummaryReminder.Clear();
            SummaryReminder.Focus();
        }

        // On a click into the unfocused Title box, swallow the click's caret
        // positioning and just focus the box (GotFocus then selects all).
        private void TitleReminder_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (!TitleReminder.IsKeyboardFocusWithin)
            {
                // Marking the click handled stops it from placing the caret, which would undo the
                // SelectAll done in GotFocus. Clicks into a box that already has focus place the
                // caret normally.
                e.Handled = true;
                TitleReminder.Focus();
            }
        }

        // Update Page: writes the SCT Category/Title/Summary to the current
        // entry's database row and refreshes the focused container.
        private void EntriesConfirm_Click(object sender, RoutedEventArgs e)
        {
            HideTitleChoices();
            // Every update path below writes through this path or through the page row resolved
            // from it.
            if (string.IsNullOrEmpty(_currentClipPath))
            {
                StatusStrip.Text = "No item selected to update.";
                return;
            }
            Logger.Log($"[PAGESYNC] UPDATE-PAGE: clicked for {_focusedContainer?.Format.Tag() ?? "(no focus)"} " +
                       $"page {_focusedContainer?.CurrentPageNumber}, T-box='{TitleReminder.Text.Trim()}', path='{_currentClipPath}'");

            string session  = SessionReminder.Text.Trim();
            string category = CategoryReminder.Text.Trim();
            string title    = StripPagePrefix(TitleReminder.Text); // box shows no prefix — defensive for any "Page N — x" paste
            // A typed title that collides with another entry's title in the
            // page list gets a " (2)", " (3)", … suffix; the page's own row
            // is excluded from the comparison.
            if (!string.IsNullOrWhiteSpace(title))
            {
                // The title is made filename-safe before the uniqueness check. If cleaning leaves
                // nothing, the prefix-stripped title is kept as it is and gets no suffix.
                string cleaned = CleanTitleForFilename(title);
                if (cleaned.Length > 0)
                    title = MakeTitleUniqueInScope(
                        _focusedContainer?.CurrentSessionRaw ?? session,
                        _focusedContainer?.Format.Tag() ?? "TXT",
                        cleaned,
                        _focusedContainer?.CurrentPageNumber);
            }
            string comment  = (SummaryReminder.Text ?? "").Trim();
            int updateRows = 0; // rows the UPDATE touched — 0 means no matching row was found

            if (_focusedContainer?.Format == ClipboardFormat.MIDI)
            {
                // MIDI: the page's Title goes to the collection metadata; the
                // session's MIDI rows take Category/Summary when not blank.
                // Session is the key and is never changed.
                try
                {
                    // The main Session box is used first; the SCT session is the fallback when
                    // that box is blank.
                    string sessionName = SessionBox.Text?.Trim() ?? session;
                    if (sessionName.Length == 0) sessionName = session;
                    int pg = _focusedContainer?.GetMidiCurrentPage() ?? 0;
                    // The key "session::p<page>" is the same form SyncMidiPageToSct reads, so a
                    // title written here is what that method shows for the page.
                    Core.Config.MidiMeta.SetCollectionTitle($"{sessionName}::p{pg}", title ?? "");
                    using (var conn = new SqliteConnection($"Data Source={GetDbPath()}"))
                    {
                        Db.OpenKeyed(conn);
                        using (var sync = conn.CreateCommand())
                        {
                            // The CASE expressions keep the stored value when a parameter is
                            // empty, so a blank Category or Summary never erases stored text. The
                            // statement covers every MIDI row of the session, not only the viewed
                            // page, and it never writes the Title.
                            sync.CommandText = "UPDATE Clips SET Category = CASE WHEN $c = '' THEN Category ELSE $c END, "
                                + "Summary  = CASE WHEN $s = '' THEN Summary  ELSE $s END WHERE Format = 'MIDI' AND Session = $sess;";
                            sync.Parameters.AddWithValue("$c", category ?? "");
                            sync.Parameters.AddWithValue("$s", comment ?? "");
                            sync.Parameters.AddWithValue("$sess", sessionName);
                            sync.ExecuteNonQuery();
                            updateRows = 1;
                        }
                    }
                }
                catch (Exception ex) { Logger.Log("[UpdatePage] MIDI collection-meta update failed: " + ex.Message); }
            }
            else
            {
                // Resolve the page's own database row by the container's
                // Session + Format + page number; fall back to the current path.
                int updatePage;
                FENVETIA.Core.Storage.Sqlite.ClipRecord? pageRow = null;
                // The pattern matches only a non-null page number.
                if (_focusedContainer?.CurrentPageNumber is int vp)
                {
                    updatePage = vp;
                    if (!string.IsNullOrWhiteSpace(_focusedContainer.CurrentSessionRaw))
                    {
                        var pg = _recDb.GetPagesForSession(
                                     _focusedContainer.CurrentSessionRaw, _focusedContainer.Format.Tag())
                                 ?.FirstOrDefault(p => p.PageNumber == vp);
                        pageRow = pg;
                        if (pg != null)
                        {
                            // The viewed page's row becomes the sync target.
                            _currentClipPath = pg.FullPath;
                            Logger.Log($"[UpdatePage] viewed-page row resolved: Id={pg.Id}, " +
                                       $"Page={updatePage}, Path={pg.FullPath}");
                        }
                    }
                }
                else
                {
                    updatePage = 0;
                }
                // The path lookup is the fallback when there is no page number, no raw session, or
                // no row for that page.
                pageRow = pageRow ?? _recDb.GetClipByFullPath(_currentClipPath);

                if (pageRow != null)
                    // Target by the row's primary key — unique even when several
                    // rows share the same on-disk path.
                    updateRows = _recDb.UpdateClipById(pageRow.Id,
                        pageRow.Session, category, title, comment);
                else if (_focusedContainer?.CurrentPageNumber != null)
                {
                    // Update that exact page row by its coordinates; a negative
                    // result means several rows share them and nothing changed.
                    if (!string.IsNullOrWhiteSpace(_focusedContainer.CurrentSessionRaw))
                    {
                        // The session is passed twice, once as the lookup key and once as the
                        // value to store, so this path never changes the session.
                        updateRows = _recDb.UpdatePageMetadata(
                            _focusedContainer.CurrentSessionRaw, _focusedContainer.Format.Tag(),
                            updatePage, _focusedContainer.CurrentSessionRaw,
                            category, title, comment);
                        // A negative result is the count of rows sharing the coordinates; for
                        // example -3 shows "3 entries share this page" and nothing is written.
                        if (updateRows < 0)
                        {
                            StatusStrip.Text = $"UPDATE PAGE → {-updateRows} entries share this page - " +
                                               $"ambiguous, nothing was changed (tile labels protected).";
                            Lamp.Background = System.Windows.Media.Brushes.Red;
                            Logger.Log($"[UpdatePage] ambiguous coordinates ({-updateRows} rows) - refused");
                            return;
                        }
                    }
                    else
                    {
                        _recDb.UpdateClipByPath(_currentClipPath, session, category, title, comment);
                        updateRows = 1;
                    }
                }
                else
                {
                    _recDb.UpdateClipByPath(_currentClipPath, session, category, title, comment);
                    updateRows = 1;
                }
            }

            if (updateRows == 0)
            {
                // The UPDATE matched nothing — never report a change that was not applied.
                StatusStrip.Text = "UPDATE PAGE → no matching database row was found; nothing was changed.";
                Lamp.Background = System.Windows.Media.Brushes.Red;
                Logger.Log($"[UpdatePage] 0 rows updated (path='{_currentClipPath}')");
                return;
            }
            // The container is updated only after the database write reported rows.
            _focusedContainer?.SetCurrentMetadata(title, comment, _currentClipPath);

            // Log what the database holds right after the UPDATE.
            try
            {
                // This readback is only for the log; a failure here is logged and does not undo
                // the update.
                var back = _recDb.GetClipByFullPath(_currentClipPath);
                Logger.Log($"[UpdatePage] READBACK path='{_currentClipPath}' rows={updateRows} " +
                           $"Title='{back?.Title}' Session='{back?.Session}'");
            }
            catch (Exception ex) { Logger.Log("[UpdatePage] readback failed: " + ex.Message); }
            RefreshContainerDropdown();
            Logger.Log($"[PAGESYNC] UPDATE-PAGE: stored Title='{title}' for {_focusedContainer?.Format.Tag()} " +
                       $"page {_focusedContainer?.CurrentPageNumber} - dropdown re-read; Title now visible in BOTH places");
            // SEARCH results and ♬ deposit badges are not file
            // content and must not be overwritten.
            string cur = CommentsDisplay.Text ?? "";
            // Text starting with these exact ordinal prefixes is display content, not file
            // content, and is left in place.
            if (!cur.StartsWith("SEARCH \"", StringComparison.Ordinal)
                && !cur.StartsWith("♬(", StringComparison.Ordinal))
            {
                CommentsDisplay.Text = comment;
            }
            FlashCurrentEntry();
            Lamp.Background = System.Windows.Media.Brushes.Green;
            StatusStrip.Text = "Metadata updated and stored.";
            // Background priority runs the focus after the higher-priority work already queued;
            // any error is swallowed.
            Dispatcher.BeginInvoke(new Action(() => { try { _focusedContainer?.FocusLivePage(); } catch { } }), System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Writes the main-panel Session, Category, Title and Comments to the
        /// current entry's row (by path), refreshes the focused container and
        /// dropdown, and mirrors the values into the SCT boxes.
        /// </summary>
        private void UpdateMetadataBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (string.IsNullOrEmpty(_currentClipPath))
                {
                    StatusStrip.Text = "No item selected. Navigate to an item first.";
                    ShowToast("⚠️ No item selected\n\nUse the dropdown or Prev/Next buttons to select an item first.");
                    return;
                }

                string session  = SessionBox.Text?.Trim()  ?? "";
                string category = CategoryBox.Text?.Trim() ?? "";
                string title    = TitleBox.Text?.Trim()    ?? "";
                string comment  = CommentsBox.Text?.Trim() ?? "";

                // Unlike Update Page, this path refuses an empty title.
                if (string.IsNullOrWhiteSpace(title))
                {
                    StatusStrip.Text = "Title cannot be empty.";
                    ShowToast("⚠️ Title Required\n\nPlease enter a title before updating.");
                    return;
                }

                Logger.Log($"[UpdateMetadataBtn] Updating: Path={_currentClipPath}, Title='{title}', Category='{category}'");

                // The title is stored as typed (trimmed), without the cleaning and uniqueness
                // suffix that Update Page applies, and the Session is written too.
                _recDb.UpdateClipByPath(_currentClipPath, session, category, title, comment);
                _focusedContainer?.SetCurrentMetadata(title, comment, _currentClipPath);
                RefreshContainerDropdown();
                FlashCurrentEntry();
                SessionReminder.Text = session;
                CategoryReminder.Text = category;
                TitleReminder.Text = StripPagePrefix(title);
                SummaryReminder.Text = comment;
                CommentsDisplay.Text = comment;
                Lamp.Background = System.Windows.Media.Brushes.Green;
                StatusStrip.Text = $"✓ Metadata updated: '{title}'";
                Logger.Log($"[UpdateMetadataBtn] SUCCESS: Updated metadata for {_currentClipPath}");
            }
            catch (Exception ex)
            {
                Logger.Log($"[UpdateMetadataBtn] ERROR: {ex.Message}");
                StatusStrip.Text = $"Update failed: {ex.Message}";
                Lamp.Background = System.Windows.Media.Brushes.Red;
            }
        }

        /// <summary>
        /// Clear the input field boxes and the stored base title, close the
        /// title suggestions, and reset Importance. Recorder/player state is
        /// left untouched.
        /// </summary>
        private void ClearFieldsButton_Click(object sender, RoutedEventArgs e)
        {
            SessionBox.Text = string.Empty;
            CategoryBox.Text = string.Empty;
            TitleBox.Text = string.Empty;
            SetBaseTitle(""); // stored base title cleared too — CLEAR leaves nothing behind
            HideTitleChoices(); // suggestion boxes closed on Clear
            CommentsBox.Text = string.Empty;
            // Importance returns to index 1, the second item.
            ImportanceBox.SelectedIndex = 1;

            StatusStrip.Text = "All input fields cleared";
            ShowToast("Fields cleared — start a New Session, or pick a previous session from the dropdown to recall it.");
            // Lamp shows orange for 500 ms, then red.
            Lamp.Background = System.Windows.Media.Brushes.Orange;
            // Each click makes its own timer, which stops after its first tick, so the lamp turns
            // red once per click.
            var t = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(500)
            };
            t.Tick += (s, args) =>
            {
                Lamp.Background = System.Windows.Media.Brushes.Red;
                t.Stop();
            };
            t.Start();
        }

        // WATERMARK: clear the gray placeholder when the box is entered, and
        // put it back if the box is left empty.
        private void WatermarkClear(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox box)
            {
                // The placeholder is recognised only by a gray SolidColorBrush foreground. Real
                // text shown in Colors.Gray would be wiped when the box gains focus.
                if (box.Foreground is System.Windows.Media.SolidColorBrush sb && sb.Color == System.Windows.Media.Colors.Gray)
                {
                    box.Text = "";
                    box.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Black);
                }
            }
        }

        private void WatermarkRestore(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox box && string.IsNullOrWhiteSpace(box.Text))
            {
                // Any TextBox wired to this handler gets the "hh:mm:ss" placeholder back when left
                // blank.
                box.Text = "hh:mm:ss";
                box.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Gray);
            }
        }
    }
}
