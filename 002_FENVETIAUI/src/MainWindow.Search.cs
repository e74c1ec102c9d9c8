/*
 * Handles the search side of the main window and the licence state that limits it. The Locate
 * results (_locateHits, with _enhancedHits matched to them by index, and the cursor _locatePos)
 * drive ShowLocateHit, which fills the edit boxes and then calls PresentSearchResults to list
 * every hit in the reminder panel. Chosen records are either placed on the shortcut grid or
 * recalled through RecallByRecord or RecallSearchHit, which find the record's position in the
 * format's recent list. Other helpers look up, promote and scan stored clips and check the
 * database schema. InitRegistration and EnterPassCode_Click set _registered, which
 * UpdateRegistrationBanner shows and passes on to the search-scope policy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Documents;
using FENVETIA.Core;
using FENVETIA.Core.Capture;
using FENVETIA.Core.Config;
using FENVETIA.Core.Security;
using FENVETIA.Core.Services;
using FENVETIA.Core.Storage;
using FENVETIA.Core.Storage.Sqlite;
using FENVETIA.Core.Utils;
using FENVETIA.UI.Containers;
using FENVETIA.UI.Dialogs;
using FENVETIA.UI.Services;
using Microsoft.Data.Sqlite;

namespace FENVETIA.UI
{
    public partial class MainWindow
    {
        // ============================================================
        // SEARCH PREVIEW & GRID ASSIGNMENT
        // ============================================================

        /// <summary>Handle the chosen record from the search-preview window. AssignToGrid puts
        /// it on the shortcut grid; RecallFirstCCC recalls the chosen record itself.</summary>
        private void HandleSearchPreviewResult(SearchPreviewWindow w)
        {
            // A closed window with no record selected only updates the status strip, and no grid
            // or recall work is done.
            if (w == null) return;
            var rec = w.SelectedRecord;
            if (rec == null) { StatusStrip.Text = "No selected record."; return; }

            switch (w.SelectedAction)
            {
                case SearchPreviewAction.AssignToGrid:
                    // Values chosen in the preview window come first. Otherwise the main window's
                    // Page and Slot combos are used, with page 1 and slot 0 as the last fallback;
                    // for example, SelectedPage 0 with no combo selection gives page 1.
                    int page = w.SelectedPage > 0 ? w.SelectedPage : (PageCombo.SelectedItem as int? ?? 1);
                    int slot = w.SelectedSlot >= 0 ? w.SelectedSlot : (SlotCombo.SelectedItem as int? ?? 0);

                    // The record must have a database id before it can be assigned, because the
                    // grid slot stores the clip id rather than the record itself.
                    long clipId = EnsureRecordInDb(rec);
                    if (clipId <= 0) { StatusStrip.Text = "Failed to materialize record."; return; }

                    // DUPLICATE / REPLACEMENT CHECK
                    int assignSlot = slot;
                    // A slot already used for this format is not overwritten straight away. The
                    // first free slot in the range 0 to 35 is taken instead.
                    if (_gridShortcutManager.Resolve(page, assignSlot, rec.Format ?? "TXT") != null)
                    {
                        var freeSlots = _gridShortcutManager.FreeSlots.Where(s => s >= 0 && s < 36).ToList();
                        if (freeSlots.Count > 0)
                        {
                            assignSlot = freeSlots[0];
                        }
                        else
                        {
                            // With no free slot left, the page is packed and free slots are read
                            // again. Only if it is still full is the user asked whether to
                            // overwrite the slot they asked for.
                            PackPage(page);
                            freeSlots = _gridShortcutManager.FreeSlots.Where(s => s >= 0 && s < 36).ToList();
                            if (freeSlots.Count == 0)
                            {
                                // The slot number is shown as one base-36 character: slots 0 to 9
                                // become the digits, and 10 to 35 become A to Z (slot 11 shows as
                                // "B").
                                char letter = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ"[slot];
                                if (KolateMessageBox.Show($"Page {page:D2} is full. Replace slot {letter}?",
                                    "Grid Full", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
                                assignSlot = slot;
                            }
                            else
                            {
                                assignSlot = freeSlots[0];
                            }
                        }
                    }

                    // Checked again after the slot is chosen. When a free slot was found, Resolve
                    // returns null here and no prompt appears. When the user chose to replace the
                    // occupied slot, the replacement must be confirmed here before Assign runs.
                    if (_gridShortcutManager.Resolve(page, assignSlot, rec.Format ?? "TXT") != null)
                    {
                        char letter = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ"[assignSlot];
                        if (KolateMessageBox.Show($"Replace existing {rec.Format} entry at Page {page:D2} / Slot {letter}?",
                            "Confirm Replace", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
                    }

                    _gridShortcutManager.Assign(page, assignSlot, clipId,
                        rec.Format ?? "", rec.Title ?? "", rec.Summary ?? "");

                    // The visible grid page is redrawn first, and then the manager refreshes its
                    // own view of that page so the new assignment shows up.
                    UpdateGridPage();
                    _gridShortcutManager.RefreshForPage(page);

                    // Push assigned grid slot into HistoryQueue for persistent history tracking
                    PushHistoryQueue(page, assignSlot, rec.Format ?? "", rec.Title, rec.Summary, clipId);

                    ShowToast($"Assigned {rec.Format} → Page {page:D2}, Slot {assignSlot}");
                    Lamp.Background = Brushes.Green;
                    break;

                case SearchPreviewAction.RecallFirstCCC:
                    // The record is first made sure to be in the database, because RecallByRecord
                    // can only find it among the format's stored recent records.
                    long recId = EnsureRecordInDb(rec);
                    if (recId <= 0) { ShowToast("Could not save/locate record to recall."); return; }
                    RecallByRecord(rec);
                    break;

                default:
                    StatusStrip.Text = "Search preview closed.";
                    break;
            }
        }

        /// <summary>
        /// Recall takes a position in the format's recent list, not a record id. The record's index
        /// in that list is therefore found first and passed to RecallAbsolute.
        /// </summary>
        private void RecallByRecord(SearchRow rec)
        {
            var fmt = (rec.Format ?? "TXT").ToUpperInvariant();
            // Only the 1000 newest records of the format are searched, so an older record gives
            // "Could not locate".
            var all = _recDb.GetRecent(fmt, 1000);
            int idx = -1;
            // The record is matched by id first. If that fails, it is matched by full path, or by
            // file name alone, both ignoring case. For example, "C:\a\x.txt" matches a stored
            // "D:\b\X.TXT" by file name.
            if (rec.Id > 0)
                idx = all.FindIndex(r => r.Id == rec.Id);
            if (idx < 0 && !string.IsNullOrWhiteSpace(rec.FullPath))
                idx = all.FindIndex(r => string.Equals(r.FullPath, rec.FullPath, StringComparison.OrdinalIgnoreCase)
                                      || string.Equals(Path.GetFileName(r.FullPath ?? ""), Path.GetFileName(rec.FullPath ?? ""), StringComparison.OrdinalIgnoreCase));
            if (idx < 0) { StatusStrip.Text = "Could not locate record to recall."; return; }

            if (_recall.RecallAbsolute(fmt, idx, out var error, out var payload, copyToClipboard: true))
            {
                // The live container for the format, if one is open, is moved to the front and its
                // index is set to the recalled position, so its counter matches what was copied.
                if (_live.TryGetValue(fmt, out var cont))
                {
                    MoveCCToFront(cont);
                    cont.Index = idx;
                    cont.UpdateIndexDisplay();
                    if (payload != null) cont.ShowPreview(MakePreview(payload));
                }
                // idx is zero-based, so the status shows it plus one; index 0 appears as "item 1".
                StatusStrip.Text = $"Recalled {fmt} item {idx + 1}";
            }
            else StatusStrip.Text = error ?? "Recall failed.";
        }

        private void ShowLocateHit()
        {
            // A cursor outside the hit list (including -1 after a clear) resets the counter to "0
            // / 0" and empties the match info.
            if (_locatePos < 0 || _locatePos >= _locateHits.Count)
            {
                IndexLabel.Text = "0 / 0";
                if (SearchResultInfo != null) SearchResultInfo.Text = "";
                return;
            }
            var hit = _locateHits[_locatePos];
            var rec = hit.Record;
            // The badge shows which storage tier the hit came from: Active is "[_]", Archive1 is
            // "[*]", and any other tier is "[**]".
            string badge = hit.Tier == StorageTier.Active ? "[_]"
                         : hit.Tier == StorageTier.Archive1 ? "[*]" : "[**]";
            SessionBox.Text = rec.Session ?? "";
            CategoryBox.Text = rec.Category ?? "";
            SetTitleBoxFromCode(rec.Title ?? "");
            CommentsBox.Text = rec.Summary ?? "";
            IndexLabel.Text = $"{_locatePos + 1} / {_locateHits.Count}";

            // Show enhanced search results info
            if (_enhancedHits.Count > _locatePos && SearchResultInfo != null)
            {
                // _enhancedHits is read at the same position as _locateHits. The count check stops
                // the lookup when there are fewer enhanced entries than hits.
                var enh = _enhancedHits[_locatePos];
                string info = "Matched in: " + enh.MatchedField;
                if (enh.MatchCount > 1) info += $" ({enh.MatchCount} occurrences)";
                if (!string.IsNullOrEmpty(enh.MatchContext))
                    info += "\n\"" + enh.MatchContext + "\"";
                SearchResultInfo.Text = info;
            }
            else if (SearchResultInfo != null)
            {
                SearchResultInfo.Text = "";
            }

            // Locate PRESENTS the found/ordered records — every hit listed in the reminder
            // panel, the current one marked with its matched words.
            PresentSearchResults();

            // The badge is added only to the status strip, so the edit boxes above hold just the
            // record's own fields.
            StatusStrip.Text = $"{badge} {rec.Format}  {rec.Session} — {rec.Title}";
        }

        /// <summary>
        /// Dumps every located record into the reminder panel ("CommentsDisplay" = the A.W. Notes
        /// box) in order, listing session · format · title and how the match appeared. The record
        /// currently shown by UP/DOWN is marked ► with its match context under its row, so
        /// paging the cursor walks the same ordered list the search found.
        /// </summary>
        private void PresentSearchResults()
        {
            try
            {
                // With no hits, or the cursor at -1, the panel and the four header reminders are
                // emptied. ClearSearch_Click depends on this after it resets the cursor.
                if (_locateHits.Count == 0 || _locatePos < 0)
                {
                    // Also clear Session/Category/Title/Summary from the header so they
                    // don't display stale values from previously browsed records.
                    if (SessionReminder != null) SessionReminder.Text = "";
                    if (CategoryReminder != null) CategoryReminder.Text = "";
                    if (TitleReminder != null) TitleReminder.Text = "";
                    if (SummaryReminder != null) SummaryReminder.Text = "";
                    if (CommentsDisplay != null) CommentsDisplay.Text = "";
                    return;
                }

                var currentRec = _locateHits[_locatePos].Record;
                if (SessionReminder != null) SessionReminder.Text = currentRec.Session ?? "";
                if (CategoryReminder != null) CategoryReminder.Text = currentRec.Category ?? "";
                if (TitleReminder != null) TitleReminder.Text = StripPagePrefix(currentRec.Title);
                if (SummaryReminder != null) SummaryReminder.Text = currentRec.Summary ?? "";

                var sb = new System.Text.StringBuilder();
                string query = FilterCombo?.Text?.Trim() ?? "";
                // The first line of the listing is a header, so hit i appears on text line i + 1.
                // The scroll step below relies on this.
                sb.AppendLine($"SEARCH \"{query}\" — {_locateHits.Count} result(s).  UP/DOWN steps through them, Select brings the entry's page up.");

                // At most 200 rows are written. For example, 250 hits list rows 1 to 200, followed
                // by "… 50 more result(s) not listed."
                int show = Math.Min(_locateHits.Count, 200);
                for (int i = 0; i < show; i++)
                {
                    var rec = _locateHits[i].Record;
                    string mark = (i == _locatePos) ? "►" : " ";
                    // The match field and context come from _enhancedHits at the same index and
                    // are left empty when that list is shorter.
                    string how = i < _enhancedHits.Count ? _enhancedHits[i].MatchedField : "";
                    string ctx = i < _enhancedHits.Count ? _enhancedHits[i].MatchContext : "";
                    // The number is right-aligned to four characters and the format is left-padded
                    // to five, so the rows line up; hit 7 in TXT shows as "     7. [TXT  ]".
                    sb.Append($"{mark}{i + 1,4}. [{rec.Format,-5}] {rec.Session} — {rec.Title}");
                    if (!string.IsNullOrWhiteSpace(how)) sb.Append($"   (matched: {how})");
                    sb.AppendLine();
                    // Only the current record shows its match context under its row.
                    if (i == _locatePos && !string.IsNullOrWhiteSpace(ctx))
                        sb.AppendLine($"        \"{ctx}\"");
                }
                if (_locateHits.Count > show)
                    sb.AppendLine($"… {_locateHits.Count - show} more result(s) not listed.");

                if (CommentsDisplay != null)
                {
                    CommentsDisplay.Text = sb.ToString();
                    // Bring the current hit's line into view so keyboard paging keeps it in sight.
                    try
                    {
                        int line = Math.Min(_locatePos + 1, Math.Max(0, CommentsDisplay.LineCount - 1));
                        if (line >= 0 && CommentsDisplay.LineCount > 0)
                            CommentsDisplay.ScrollToLine(line);
                    }
                    catch { /* best-effort scroll */ }
                }
            }
            catch (Exception ex)
            {
                // Any failure while building the panel is logged and not passed up, so stepping
                // through hits continues even if the listing cannot be drawn.
                Logger.Log("[Search] PresentSearchResults failed: " + ex.Message);
            }
        }

        /// <summary>SmartSearch "found result" handler. Opens the record the user picked: if it
        /// carries a page number and a session, switch that format's container to the session
        /// and recall the page; otherwise fall back to RecallByRecord.
        /// </summary>
        private void RecallSearchHit(SearchRow rec)
        {
            try
            {
                // A missing format is treated as TXT, in the same way as RecallByRecord.
                var fmt = (rec.Format ?? "TXT").ToUpperInvariant();

                // Locate the actual ClipRecord among the format's recent records
                var recent = _recDb.GetRecent(fmt, 10000);
                ClipRecord target = null;

                if (rec.Id > 0)
                {
                    target = recent.FirstOrDefault(r => r.Id == rec.Id);
                }

                if (target == null && !string.IsNullOrWhiteSpace(rec.FullPath))
                {
                    target = recent.FirstOrDefault(r =>
                        string.Equals(r.FullPath, rec.FullPath, StringComparison.OrdinalIgnoreCase));
                }

                // Step 1: page number logic if it has PageNumber >= 1 and a session
                if (target != null && target.PageNumber.HasValue)
                {
                    int page = target.PageNumber.Value;
                    // Page recall needs a page above zero, a non-blank session and an open
                    // container for the format. If any of these is missing, control falls through
                    // to RecallByRecord.
                    if (page > 0 && !string.IsNullOrWhiteSpace(target.Session) && _live.TryGetValue(fmt, out var cont) && cont != null)
                    {
                        MoveCCToFront(cont);
                        cont.SetCurrentSession(target.Session);
                        cont.RecallPage(page);

                        // Returning here skips the RecallByRecord fallback at the end of the
                        // method.
                        StatusStrip.Text = $"Search → opened {fmt} page {page} of '{target.Session}'";
                        return;
                    }
                }

                // Step 2: fall through to RecallByRecord
            }
            catch (Exception ex)
            {
                // An exception in the page path is logged only, and RecallByRecord below is still
                // tried.
                Logger.Log("[Search] RecallSearchHit page recall failed: " + ex.Message);
            }

            RecallByRecord(rec);
        }

        private void FilterCombo_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Enter runs the same code as the Locate button. Marking the event handled stops the
            // combo from also processing the key.
            if (e.Key == Key.Enter)
            {
                Locate_Click(sender, e);                        // same as the Locate button
                e.Handled = true;
            }
        }

        /// <summary>When the combo is opened, fill it with the 15 most recent searches.</summary>
        private void FilterCombo_DropDownOpened(object sender, EventArgs e)
        {
            if (FilterCombo == null || _searchHistory == null) return;
            try
            {
                // The list is rebuilt from the history store each time the drop-down opens, so
                // searches made since the last opening appear.
                var recent = _searchHistory.GetRecentSearches(15);
                FilterCombo.ItemsSource = recent.Select(r => r.ToString()).ToList();
            }
            catch (Exception ex)
            {
                Logger.Log("[Search] Error loading recent searches: " + ex.Message);
            }
        }

        /// <summary>CLEAR button: resets the filter combo text, search box, scope combo,
        /// date/time fields and results, and restores checkbox defaults
        /// (Session, Title, Category, Summary checked).</summary>
        private void ClearSearch_Click(object sender, RoutedEventArgs e)
        {
            // Every control is null-checked, so clearing is also safe to call before all parts of
            // the window exist.
            if (FilterCombo != null)
            {
                FilterCombo.Text = "";
            }
            if (FilterBox != null)
            {
                FilterBox.Text = "";
            }

            // Reset date/time controls to blank / placeholder defaults
            if (FromDate != null)
            {
                FromDate.SelectedDate = null;
            }
            if (ToDate != null)
            {
                ToDate.SelectedDate = null;
            }
            if (FromTime != null)
            {
                // The time boxes get their grey "hh:mm:ss" placeholder back, not an empty string.
                FromTime.Text = "hh:mm:ss";
                FromTime.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Gray);
            }
            if (ToTime != null)
            {
                ToTime.Text = "hh:mm:ss";
                ToTime.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Gray);
            }

            // Restore default checkbox states (Session, Title, Category, Summary)
            if (ChkSession != null)
                ChkSession.IsChecked = true;
            if (ChkTitle != null)
                ChkTitle.IsChecked = true;
            if (ChkCategory != null)
                ChkCategory.IsChecked = true;
            if (ChkSummary != null)
                ChkSummary.IsChecked = true;
            if (ChkContent != null)
                ChkContent.IsChecked = false;
            if (ChkWholeWord != null)
                ChkWholeWord.IsChecked = false;
            if (ChkRegex != null)
                ChkRegex.IsChecked = false;
            if (ChkAndAcross != null)
                ChkAndAcross.IsChecked = false;

            if (SearchScopeCombo != null)
            {
                SearchScopeCombo.SelectedIndex = 0; // All text bins
            }

            // The cursor is set to -1 before PresentSearchResults runs, so that call takes its
            // empty branch and clears the reminder panel and header fields.
            _locateHits.Clear();
            _enhancedHits.Clear();
            _locatePos = -1;

            if (FoundLabel != null)
            {
                FoundLabel.Text = "0";
            }
            if (IndexLabel != null)
            {
                IndexLabel.Text = "0 / 0";
            }
            if (SearchResultInfo != null)
            {
                SearchResultInfo.Text = "";
            }

            // Also clear the reminder panel (A.W.Notes area)
            // so stale FIND results don't linger after clearing.
            PresentSearchResults();

            StatusStrip.Text = "Search fields cleared";
        }

        private void ChkRegex_Checked(object sender, RoutedEventArgs e)
        {
            // Regex and whole-word matching are not used together. While Regex is checked,
            // whole-word is unchecked and disabled. When it is not checked, whole-word is enabled
            // again but stays unchecked.
            if (ChkRegex?.IsChecked == true)
            {
                if (ChkWholeWord != null)
                {
                    ChkWholeWord.IsChecked = false;
                    ChkWholeWord.IsEnabled = false;
                }
            }
            else
            {
                if (ChkWholeWord != null)
                    ChkWholeWord.IsEnabled = true;
            }
        }

        // ============================================================
        // RECORD LOOKUPS
        // ============================================================

        private ClipRecord? GetRecordByPathOrName(string fileName)
        {
            // A blank name returns null without reading the database.
            if (string.IsNullOrWhiteSpace(fileName)) return null;
            // The focused container's format tag limits the lookup. With no focused container, "*"
            // is passed instead.
            var tag = _focusedContainer?.Format.Tag() ?? "*";
            // Only the 48 newest records are checked, and a record matches on the file name of its
            // FullPath or on its Path field, both ignoring case.
            var recs = _recDb.GetRecent(tag, 48);
            return recs.FirstOrDefault(r =>
                string.Equals(Path.GetFileName(r.FullPath ?? ""), fileName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(r.Path ?? "", fileName, StringComparison.OrdinalIgnoreCase));
        }

        private void Recall(int delta)
        {
            if (_focusedContainer == null) return;
            string t = _focusedContainer.Format.Tag();
            Logger.Log($"Recalling format: {t}, delta: {delta}");

            // StepAndRecall moves the format's recall pointer by delta. The container index is
            // then read back from that pointer, so the display follows the pointer rather than
            // adding delta itself.
            if (_recall.StepAndRecall(t, delta, out var errorMsg, out var payload))
            {
                _focusedContainer.Index = _recall.Pointer.Get(t);
                _focusedContainer.UpdateIndexDisplay();
                Lamp.Background = Brushes.Green;

                // The total is the number of recent records returned, capped at
                // GridMemory.TotalGridCount. It is used both for the container counts and for the
                // "n / total" label.
                int total = _recDb.GetRecent(t, FENVETIA.Core.Recall.GridMemory.TotalGridCount).Count;
                _focusedContainer.UpdateCounts(total);
                IndexLabel.Text = $"{_focusedContainer.Index + 1} / {total}";

                if (payload != null) _focusedContainer.ShowPreview(MakePreview(payload));
                StatusStrip.Text = $"Recalled {t} item {_focusedContainer.Index + 1} of {total}";
            }
            else
            {
                // An "Out of range." error sets the lamp to orange and shows a re-sync hint. Any
                // other failure sets the lamp to red and shows the error text.
                if (string.Equals(errorMsg, "Out of range.", StringComparison.OrdinalIgnoreCase))
                {
                    Lamp.Background = Brushes.Orange;
                    SetStatusText("Grid pointer out of range. Click \"Recall CB\" to re-sync with newest.");
                    return;
                }

                Lamp.Background = Brushes.Red;
                StatusStrip.Text = errorMsg ?? "Recall failed.";
            }
        }

        /// <summary>Move a stored clip to the front of recency by stamping its CreatedAt with now.</summary>
        private bool PromoteByFullPath(string dbPath, string fullPath)
        {
            try
            {
                // The update uses its own connection opened through Db.OpenKeyed, not the window's
                // record store.
                using var conn = new SqliteConnection("Data Source=" + dbPath + ";");
                Db.OpenKeyed(conn);
                using var tx = conn.BeginTransaction();
                using var cmd = conn.CreateCommand();
                cmd.Transaction = tx;
                // The single parameter is compared with both FullPath and Path, so either form of
                // the path promotes the clip. Every matching row gets the same UTC time.
                cmd.CommandText = "UPDATE Clips SET CreatedAt = $now WHERE FullPath = $p OR Path = $p;";
                cmd.Parameters.AddWithValue("$now", DateTime.UtcNow);
                cmd.Parameters.AddWithValue("$p", fullPath ?? "");
                int rows = cmd.ExecuteNonQuery();
                tx.Commit();
                // The result is true only when at least one row was updated. Any exception,
                // including a failure to open the database, returns false.
                return rows > 0;
            }
            catch
            {
                return false;
            }
        }

        private static string ExtractTextFromHtml(string html)
        {
            var tags = new Regex("<.*?>", RegexOptions.Compiled);
            // Tags are replaced by a space so neighbouring words don't merge. Decoding happens
            // after stripping, so encoded text such as "&lt;b&gt;" survives as "<b>" rather than
            // being removed as a tag. For example, "<p>a</p><p>b&amp;c</p>" becomes "a b&c".
            return Regex.Replace(WebUtility.HtmlDecode(tags.Replace(html, " ")), @"\s+", " ").Trim();
        }

        /// <summary>Scan the stored TXT / RTF / HTML bodies for a keyword; newest first.</summary>
        private List<(string Format, string Ext, string FullPath, string Title, DateTime Modified)> ScanBodies(string keyword)
        {
            var hits = new List<(string Format, string Ext, string FullPath, string Title, DateTime Modified)>();
            try
            {
                if (string.IsNullOrWhiteSpace(keyword)) return hits;
                // The value is discarded, so only the property access happens here, before
                // DataRoot.Path is read.
                _ = AppPaths.AppData;
                string root = Path.Combine(DataRoot.Path, "ClipboardStore");
                if (!Directory.Exists(root)) return hits;

                // Only text-like bodies are scanned. Files with any other extension under the
                // store are skipped before they are read.
                var exts = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".txt", ".rtf", ".html", ".htm" };
                foreach (var file in Directory.EnumerateFiles(root, "*.*", SearchOption.AllDirectories))
                {
                    string ext = Path.GetExtension(file);
                    if (!exts.Contains(ext)) continue;

                    string kind = ext.TrimStart('.').ToLowerInvariant();
                    string fmt = kind switch
                    {
                        "rtf" => "RTF",
                        "html" or "htm" => "HTML",
                        _ => "TXT"
                    };

                    string text;
                    try
                    {
                        string raw = MediaVault.ReadAllText(file, Encoding.UTF8);
                        if (kind == "rtf")
                        {
                            // RTF is turned into rough plain text. \par and \pard become line
                            // breaks, \'hh hex escapes become spaces, other control words and
                            // braces become spaces, and whitespace is collapsed. For example, "{\b
                            // hello\par world}" becomes "hello world".
                            text = Regex.Replace(
                                Regex.Replace(
                                    Regex.Replace(
                                        Regex.Replace(raw, @"\\par[d]?", "\n", RegexOptions.IgnoreCase),
                                        @"\\'[0-9a-fA-F]{2}", " "),
                                    @"\\[a-zA-Z]+-?\d* ?|[{}]", " "),
                                @"\s+", " ").Trim();
                        }
                        else if (kind == "html" || kind == "htm")
                        {
                            // For HTML, tags are replaced by spaces and whitespace is collapsed
                            // before entities are decoded, so an encoded "&lt;" in the text counts
                            // as a literal "<" when matching.
                            text = WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(raw, "<[^>]+>", " "), @"\s+", " ").Trim());
                        }
                        else
                        {
                            text = raw;
                        }
                    }
                    catch
                    {
                        // A file that cannot be read or converted is skipped, and the scan goes on
                        // with the next file.
                        continue;
                    }

                    // Matching is a case-insensitive substring test on the converted text, so a
                    // keyword also matches inside longer words.
                    if (text.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        hits.Add((fmt, kind, file, Path.GetFileNameWithoutExtension(file), File.GetLastWriteTimeUtc(file)));
                    }
                }
            }
            catch { }
            // Hits are sorted by last write time, newest first. An error during enumeration still
            // returns the hits gathered before it.
            return hits.OrderByDescending(h => h.Modified).ToList();
        }

        private void EnsureDatabaseReadyForUsers(FenvetiaDb db)
        {
            _ = AppPaths.AppData;
            // This is checked before any repair, so it reflects whether the database file existed
            // when the window started.
            bool firstRun = !File.Exists(Path.Combine(DataRoot.Path, "fenvetia.db"));
            bool ok = false;
            try
            {
                ok = db.ValidateSchema();
            }
            catch (Exception ex)
            {
                Logger.Log("ValidateSchema threw: " + ex.Message);
                ok = false;
            }

            // One repair attempt is made: the fallback schema step, then validation again. A
            // second failure is logged and handled below.
            if (!ok)
            {
                try
                {
                    db.EnsureModernSchemaFallback();
                    ok = db.ValidateSchema();
                }
                catch (Exception ex)
                {
                    Logger.Log("Fallback schema ensure failed: " + ex.Message);
                    ok = false;
                }
            }

            if (!ok)
            {
                // On a first run, a schema that is still not validated is only logged, so a new
                // user does not see the dialog. Later runs show the advisory message but keep the
                // app usable.
                if (firstRun)
                {
                    Logger.Log("First run: schema still not fully validated after auto-repair. Suppressing user dialog.");
                    return;
                }
                KolateMessageBox.Show("Kolate couldn’t fully verify its database. You can keep using the app,\nbut please open Tools → Database Status and click Repair.",
                    "Database Setup", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        // ============================================================
        // REGISTRATION
        // ============================================================

        private void InitRegistration()
        {
            try
            {
                // The device pass computed here is the user id that every stored or entered
                // licence is checked against.
                _userId = DeviceIdentity.GenerateEquipmentPass();

                // Restore a saved activation from the registry backup when the settings lost it.
                if (!_ui.IsRegistered || string.IsNullOrWhiteSpace(_ui.RegisteredUserId) || string.IsNullOrWhiteSpace(_ui.RegistrationPass))
                {
                    var backup = RegistrationRegistry.Load();
                    // A registry backup is used only when it is marked registered and its user id
                    // equals this device's id exactly. A backup made on another machine is
                    // ignored.
                    if (backup != null && backup.Registered && string.Equals(backup.UserId, _userId, StringComparison.Ordinal))
                    {
                        _ui.IsRegistered = true;
                        _ui.RegisteredUserId = backup.UserId;
                        _ui.RegistrationPass = backup.Pass;
                        _ui.RegistrationIdentifier = backup.RegistrationId;
                        PersistenceService.Save(_ui);
                        FENVETIA.Core.Utils.Logger.Log("InitRegistration: activation restored from registry backup");
                    }
                }

                string badError = "";
                // Registration needs all five checks: the stored flag, a non-blank user id, a
                // non-blank pass, a user id that matches this device, and a licence check that
                // accepts the pass for this computer.
                _registered = _ui.IsRegistered
                           && !string.IsNullOrWhiteSpace(_ui.RegisteredUserId)
                           && !string.IsNullOrWhiteSpace(_ui.RegistrationPass)
                           && string.Equals(_ui.RegisteredUserId, _userId, StringComparison.Ordinal)
                           && KolateLicence.CheckForThisComputer(_ui.RegistrationPass, _userId, out _, out badError);
                if (!_registered)
                {
                    // The rejection is logged only when the settings claimed registration. Either
                    // way the stored id and pass are cleared and saved, so the next start begins
                    // unregistered.
                    if (_ui.IsRegistered)
                        FENVETIA.Core.Utils.Logger.Log("InitRegistration: stored activation not accepted - " + badError);
                    _ui.IsRegistered = false;
                    _ui.RegisteredUserId = "";
                    _ui.RegistrationPass = "";
                    PersistenceService.Save(_ui);
                }
            }
            catch { _userId = "(unavailable)"; _registered = false; }
            // These run after both the success path and the exception path, so the edition flags
            // always match _registered.
            RegisteredMode = _registered;
            FenvetiaLimits.RegisteredEdition = _registered;     // licensed editions get the full packed limits
            try
            {
                // The menu update sits in its own try, so a control that is not loaded yet does
                // not stop UpdateRegistrationBanner from running below.
                ProductionModeMenuItem.IsEnabled = _registered; // production-only feature
                ProductionModeMenuItem.IsChecked = FenvetiaLimits.ProductionMode;
                if (!_registered)
                    ProductionModeMenuItem.ToolTip = "Production Mode is available in registered Kolate only";
            }
            catch { /* control not yet loaded */ }
            UpdateRegistrationBanner();
        }

        /// <summary>Show/hide the "unregistered" bar under the title bar and draw the full user id.</summary>
        private void UpdateRegistrationBanner()
        {
            if (RegistrationBand == null || RegistrationBanner == null) return;
            if (_registered)
            {
                RegistrationBand.Visibility = Visibility.Collapsed;
            }
            else
            {
                RegistrationBand.Visibility = Visibility.Visible;
                RegistrationBanner.Text = "Kolate Unregistered  User Id = " + _userId;
            }
            // The search-scope policy is applied again on every banner update, so search options
            // follow the registration state each time it changes.
            ApplySearchScopePolicy();
        }

        private void EnterPassCode_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new EnterPassDialog(_userId) { Owner = this };
            // A cancelled dialog or one closed without a result leaves the registration unchanged.
            if (!(dlg.ShowDialog() ?? false)) return;

            if (!KolateLicence.CheckForThisComputer(dlg.PassCode, _userId, out var info, out var error))
            {
                KolateMessageBox.Show(this, "The licence is not valid for this computer.\n\n" + error,
                    "Activation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            _registered = true;
            RegisteredMode = true;
            FenvetiaLimits.RegisteredEdition = true;             // packed limits take effect immediately
            _ui.IsRegistered = true;
            _ui.RegisteredUserId = _userId;
            // The extracted code is stored when ExtractCode returns one; otherwise the pass
            // exactly as entered is kept. InitRegistration later checks this stored value.
            _ui.RegistrationPass = LicenceCodec.ExtractCode(dlg.PassCode) ?? dlg.PassCode;
            // The licence identifier is trimmed and upper-cased before it is saved and logged.
            _ui.RegistrationIdentifier = (info.RegistrationId ?? "").Trim().ToUpperInvariant();
            PersistenceService.Save(_ui);
            // The same values are written to the registry backup that InitRegistration reads when
            // the settings lose the activation.
            RegistrationRegistry.Save(true, _ui.RegisteredUserId, _ui.RegistrationPass,
                _ui.RegistrationIdentifier, dlg.Email);
            UpdateRegistrationBanner();
            Logger.Log("Activation: licence " + _ui.RegistrationIdentifier + " accepted (issued " +
                       info.Issued.ToString("yyyy-MM-dd") + ")");
            FENVETIA.UI.Services.Notify.Success("This computer has been activated for Kolate.", "Activation");
        }
    }
}
