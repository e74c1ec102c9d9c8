/*
 * Implements the page-level commands of the main window: deleting the focused page, swapping two
 * page numbers, moving one page into another page's position, picking a timestamp between two
 * neighbours, and cycling the view state. The delete, swap and insert commands start from the
 * focused container's format tag and the session in SessionBox. They change the Clips table over
 * SQLite connections opened with Db.OpenKeyed, then rebuild or refresh the containers so the deck
 * shows the new numbering. Swap and insert both read their two page numbers from SwapIndex1 and
 * SwapIndex2, and both redisplay through RefreshFocusedContainerPages. Results are reported
 * through StatusStrip and the Lamp colour.
 */
using FENVETIA.Core;
using FENVETIA.Core.Recall;
using FENVETIA.Core.Storage;
using FENVETIA.Core.Storage.Sqlite;
using FENVETIA.Core.Utils;
using FENVETIA.UI.Containers;
using FENVETIA.UI.Services;
using Microsoft.Data.Sqlite;
using Microsoft.Web.WebView2.Core;
using NAudio.Wave;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Xml.Linq;

namespace FENVETIA.UI
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Deletes the focused page in stages, and any stage can end the command. The container may
        /// first handle checked tiles itself. Multi-page formats may then hand off to a range or
        /// all-pages delete. Otherwise the file name is resolved, the DB record is found (or an
        /// orphan file is offered for removal), and the file and row are deleted. The remaining
        /// pages are compacted, all state is reset, and containers are rebuilt with the same format
        /// brought back to the front.
        /// </summary>
        private void DeleteBtn_Click(object sender, RoutedEventArgs e)
        {
            string focusedTag = _focusedContainer != null ? ClipboardFormatExtensions.Tag(_focusedContainer.Format) : null;
            Logger.Log("[DeleteBtn] ENTRY: FocusedContainer=" + (focusedTag ?? "none"));
            FlashButton(DeleteBtn, null, null);

            // With nothing focused, the top container is focused automatically, so Delete works
            // without a click first; an empty deck stops here.
            if (_focusedContainer == null)
            {
                if (CCCollection.Count > 0)
                {
                    _focusedContainer = CCCollection[0];
                    _focusedContainer.SetFocus(true);
                    Logger.Log("[DeleteBtn] No focus - auto-focused top container " + ClipboardFormatExtensions.Tag(_focusedContainer.Format));
                }
                else
                {
                    Logger.Log("[DeleteBtn] EXIT: nothing on the deck to delete");
                    StatusStrip.Text = "Delete: nothing on the deck to delete.";
                    return;
                }
            }

            ShowBusy("Deleting… please wait");
            bool wholePageCleared = false;
            try
            {
                // A true result means the container finished the delete on its own. The early
                // return still runs the finally block, so the busy overlay is hidden.
                if (_focusedContainer.DeleteCheckedTilesOrAll())
                {
                    Logger.Log("[DeleteBtn] EXIT: checked-tile delete via container");
                    return;
                }
                // Kept so the confirmation prompt further down is skipped; the container has
                // already asked before clearing the whole page.
                wholePageCleared = _focusedContainer.WholePageJustCleared;
                if (wholePageCleared)
                {
                    Logger.Log("[DeleteBtn] WholePage cleared - continuing to delete the page record (confirmation already given)");
                }
            }
            finally
            {
                HideBusy();
            }

            string format = (_focusedContainer != null ? ClipboardFormatExtensions.Tag(_focusedContainer.Format) : null) ?? "";
            // WAV, MIDI and URL pages, and an empty tag, never get the scope prompt and go
            // straight to the single-record path.
            if (!(format == "WAV" || format == "MIDI" || format == "URL") && !string.IsNullOrWhiteSpace(format))
            {
                string session = (SessionBox.Text ?? "").Trim();
                List<ClipRecord> pages = _recDb.GetPagesForSession(session, format) ?? new List<ClipRecord>();
                if (pages.Count > 1)
                {
                    // A result of 0 cancels; 2 deletes the chosen fromPage..toPage range; 3
                    // deletes every page. Any other value below 2 falls through to the single-page
                    // delete below.
                    int scope = AskSimplePageDeleteScope(format, pages, out int fromPage, out int toPage);
                    if (scope == 0)
                    {
                        return;
                    }
                    if (scope >= 2)
                    {
                        bool allPages = scope == 3;
                        // For "all pages" the whole int range replaces the user's bounds, so no
                        // page number falls outside it.
                        BulkDeleteSimplePages(session, format, pages, allPages ? int.MinValue : fromPage, allPages ? int.MaxValue : toPage);
                        return;
                    }
                }
            }

            // The file name is resolved from three sources in turn: the container's current file,
            // then its payload path, then the newest DB record of that format.
            string fileName = Path.GetFileName(_focusedContainer?.CurrentFile ?? string.Empty);
            Logger.Log("[DeleteBtn] Container CurrentFile: " + fileName);
            if (string.IsNullOrWhiteSpace(fileName))
            {
                fileName = Path.GetFileName(_focusedContainer?.CurrentPayload?.FilePath ?? string.Empty);
                Logger.Log("[DeleteBtn] Using payload filepath: " + fileName);
            }
            if (string.IsNullOrWhiteSpace(fileName))
            {
                string tag = _focusedContainer != null ? ClipboardFormatExtensions.Tag(_focusedContainer.Format) : null;
                if (!string.IsNullOrWhiteSpace(tag))
                {
                    // GetRecent(tag, 1) yields at most one record. FullPath is preferred over
                    // Path, and no record leaves the name empty.
                    ClipRecord latest = _recDb.GetRecent(tag, 1).FirstOrDefault();
                    fileName = Path.GetFileName(latest?.FullPath ?? latest?.Path ?? string.Empty);
                    Logger.Log($"[DeleteBtn] Fresh container - latest DB record for {tag}: '{fileName}'");
                }
            }

            // With no name from any source the format has nothing left. Every collection is
            // emptied before BuildContainers, so the rebuild starts fresh and the empty container
            // is not recreated.
            if (string.IsNullOrWhiteSpace(fileName))
            {
                string emptyTag = (_focusedContainer != null ? ClipboardFormatExtensions.Tag(_focusedContainer.Format) : null) ?? "";
                Logger.Log("[DeleteBtn] EXIT: No item selected (" + emptyTag + " has no entries) - rebuilding to drop the empty container");
                StatusStrip.Text = "Delete: " + emptyTag + " has no entries left — the empty container has been removed.";
                ShowToast(emptyTag + " has no entries left — removing its empty container.");
                ShowBusy("Tidying up…");
                try
                {
                    _focusedContainer = null;
                    _expandedContainer = null;
                    _recall.Clear();
                    CCCollection.Clear();
                    _live.Clear();
                    BuildContainers();
                }
                finally
                {
                    HideBusy();
                }
                return;
            }

            Logger.Log("[DeleteBtn] Looking up record for: " + fileName);
            // The record is looked up from the bare file name, because every source above was
            // reduced to Path.GetFileName.
            ClipRecord record = GetRecordByPathOrName(fileName);
            if (record == null || string.IsNullOrWhiteSpace(record.FullPath))
            {
                // An orphan file is offered for deletion only when the container's current file
                // exists on disk and its name matches the resolved name, ignoring case. A name
                // that came from the payload or DB fallback and differs ends in "record not
                // found".
                string orphanPath = _focusedContainer?.CurrentFile ?? "";
                if (!string.IsNullOrWhiteSpace(orphanPath) && File.Exists(orphanPath) &&
                    string.Equals(Path.GetFileName(orphanPath), fileName, StringComparison.OrdinalIgnoreCase))
                {
                    Logger.Log("[DeleteBtn] No DB row but orphan file exists: " + orphanPath);
                    if (KolateMessageBox.Show(
                            "This page has no database record, but its file exists:\n" + orphanPath + "\n\nDelete the orphan file so the page is removed?",
                            "Delete orphan page – Kolate", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                    {
                        ShowBusy("Deleting… please wait");
                        try
                        {
                            File.Delete(orphanPath);
                            Logger.Log("[DeleteBtn] Orphan file deleted: " + orphanPath);
                            BuildContainers();
                            StatusStrip.Text = "Orphan page removed.";
                        }
                        catch (Exception ex)
                        {
                            Logger.Log("[DeleteBtn] Orphan delete failed: " + ex.Message);
                            StatusStrip.Text = "Orphan delete failed: " + ex.Message;
                        }
                        finally
                        {
                            HideBusy();
                        }
                        return;
                    }
                }
                Logger.Log("[DeleteBtn] EXIT: Record not found in DB for " + fileName);
                StatusStrip.Text = "Delete: record not found in DB.";
                return;
            }

            Logger.Log($"[DeleteBtn] Found record: Id={record.Id}, Title={record.Title}, Format={record.Format}, Path={record.FullPath}");
            // A whole-page clear was already confirmed by the container, so only a normal single
            // delete asks here.
            if (!wholePageCleared &&
                KolateMessageBox.Show($"Delete '{record.Title}' ({record.Format})?\nThis removes file and DB row.",
                    "Delete clip – Kolate", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                Logger.Log("[DeleteBtn] User cancelled deletion");
                return;
            }

            ShowBusy("Deleting… please wait");
            try
            {
                // Format, session and expanded state are captured now because _focusedContainer is
                // set to null further down, before the survivor is restored. The record's own
                // values win over the UI's.
                string keepFormat = record.Format ?? ((_focusedContainer != null ? ClipboardFormatExtensions.Tag(_focusedContainer.Format) : null) ?? "");
                string session = record.Session ?? (SessionBox.Text ?? "").Trim();
                bool keepExpanded = _focusedContainer?.IsExpanded ?? false;

                // A failed file delete is only logged and not rethrown, so the DB row is still
                // removed and the page disappears from the deck.
                if (File.Exists(record.FullPath))
                {
                    Logger.Log("[DeleteBtn] Deleting file: " + record.FullPath);
                    try
                    {
                        File.Delete(record.FullPath);
                    }
                    catch (Exception ex)
                    {
                        Logger.Log("[DeleteBtn] File deletion error: " + ex.Message);
                    }
                }
                else
                {
                    Logger.Log("[DeleteBtn] File not found, skipping: " + record.FullPath);
                }

                string dbPath = GetDbPath();
                Logger.Log($"[DeleteBtn] Deleting from database: Id={record.Id}");
                // The row is deleted by Id on its own connection, separate from _recDb.
                using (var conn = new SqliteConnection("Data Source=" + dbPath))
                {
                    Db.OpenKeyed(conn);
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = "DELETE FROM Clips WHERE Id = $id;";
                        cmd.Parameters.AddWithValue("$id", record.Id);
                        int rows = cmd.ExecuteNonQuery();
                        Logger.Log($"[DeleteBtn] Database rows deleted: {rows}");
                    }
                }

                try
                {
                    // Compaction renumbers the remaining pages of this session and format. A
                    // failure is logged but does not turn the delete into a failure.
                    int renumbered = _recDb.CompactSessionPages(session, keepFormat);
                    Logger.Log($"[DeleteBtn] Page compaction: {renumbered} page(s) renumbered for '{session}'/{keepFormat}");
                }
                catch (Exception ex)
                {
                    Logger.Log("[DeleteBtn] Compaction error: " + ex.Message);
                }

                // Clears the current clip identity and the reminder fields, so the details of the
                // deleted clip do not stay on screen.
                _currentClipPath = string.Empty;
                _currentClipId = -1L;
                _focusedContainer = null;
                _expandedContainer = null;
                if (SessionReminder != null) SessionReminder.Text = "";
                if (CategoryReminder != null) CategoryReminder.Text = "";
                if (TitleReminder != null) TitleReminder.Text = "";
                if (SummaryReminder != null) SummaryReminder.Text = "";
                if (CommentsDisplay != null) CommentsDisplay.Text = "";

                Logger.Log("[DeleteBtn] Rebuilding UI containers");
                _recall.Clear();
                CCCollection.Clear();
                _live.Clear();
                BuildContainers();

                // After the rebuild, a container with the same format tag (ignoring case) exists
                // only if that format still has pages. Otherwise the "last page" message is shown.
                FormatContainer survivor = CCCollection.FirstOrDefault(c =>
                    string.Equals(ClipboardFormatExtensions.Tag(c.Format), keepFormat, StringComparison.OrdinalIgnoreCase));
                if (survivor != null)
                {
                    // Queued at Loaded priority so it runs after pending binding and render work
                    // for the rebuilt containers. It brings the survivor to the front and
                    // re-expands it if it was expanded before.
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            MoveCCToFront(survivor);
                            if (keepExpanded)
                            {
                                survivor.SetExpanded(true);
                                CC_ExpandRequested(survivor, true);
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Log("[DeleteBtn] Restore error: " + ex.Message);
                        }
                    }), DispatcherPriority.Loaded);
                    StatusStrip.Text = keepExpanded
                        ? "Deleted. " + keepFormat + " stays maximized and focused."
                        : "Deleted. " + keepFormat + " stays focused.";
                }
                else
                {
                    StatusStrip.Text = "Deleted. That was the last " + keepFormat + " page - container removed.";
                }

                // Green marks success; the catch below sets red and shows the exception message
                // instead.
                Lamp.Background = Brushes.Green;
                Logger.Log("[DeleteBtn] SUCCESS: Deleted " + record.Title);
            }
            catch (Exception ex)
            {
                Logger.Log("[DeleteBtn] ERROR: " + ex.Message);
                Lamp.Background = Brushes.Red;
                StatusStrip.Text = "Delete failed: " + ex.Message;
            }
            finally
            {
                HideBusy();
            }
            Logger.Log("[DeleteBtn] EXIT");
        }

        /// <summary>
        /// Swaps the page numbers of two pages of the focused format in the current session. After
        /// checking that both pages exist, it rotates the numbers through a temporary value inside
        /// one transaction, then redisplays the container at the first page.
        /// </summary>
        private void SwapBtn_Click(object sender, RoutedEventArgs e)
        {
            string focusedTag = _focusedContainer != null ? ClipboardFormatExtensions.Tag(_focusedContainer.Format) : null;
            Logger.Log("[SwapBtn] ENTRY: FocusedContainer=" + (focusedTag ?? "none"));
            if (_focusedContainer == null)
            {
                StatusStrip.Text = "Swap: click a container first.";
                return;
            }

            string fmt = ClipboardFormatExtensions.Tag(_focusedContainer.Format);
            // MIDI pages are refused, and the status points the user to reordering inside the
            // grid.
            if (fmt == "MIDI")
            {
                StatusStrip.Text = "Swap: MIDI pages are tile positions - drag/reorder inside the MIDI grid instead.";
                return;
            }

            int pageA;
            int pageB;
            // Both boxes must parse as integers; text that is not a number stops here with a red
            // lamp.
            if (!int.TryParse((SwapIndex1.Text ?? "").Trim(), out pageA) || !int.TryParse((SwapIndex2.Text ?? "").Trim(), out pageB))
            {
                StatusStrip.Text = "Swap: enter two PAGE NUMBERS (digits only).";
                Lamp.Background = Brushes.Red;
                return;
            }
            if (pageA == pageB)
            {
                StatusStrip.Text = "Swap: the two page numbers are identical.";
                return;
            }

            string session = (SessionBox.Text ?? "").Trim();
            if (string.IsNullOrWhiteSpace(session))
            {
                StatusStrip.Text = "Swap: no session in play.";
                return;
            }

            try
            {
                List<ClipRecord> pages = _recDb.GetPagesForSession(session, fmt) ?? new List<ClipRecord>();
                // Both pages must exist for this session and format. If both are missing, the
                // message names pageA, and it gives the page count as the upper bound.
                bool hasA = pages.Any(pg => pg.PageNumber == pageA);
                bool hasB = pages.Any(pg => pg.PageNumber == pageB);
                if (!hasA || !hasB)
                {
                    StatusStrip.Text = $"Swap: page {(hasA ? pageB : pageA)} does not exist " + $"({fmt} has pages 1..{pages.Count}).";
                    Lamp.Background = Brushes.Red;
                    return;
                }

                string dbPath = GetDbPath();
                using (var cx = new SqliteConnection("Data Source=" + dbPath))
                {
                    Db.OpenKeyed(cx);
                    using (var tx = cx.BeginTransaction())
                    {
                        // Uses the outer connection and transaction, so all three moves commit or
                        // fail together. Parameters are bound by name, so their order does not
                        // matter.
                        void MovePage(string sql, int fromPage, int toPage)
                        {
                            using (var cmd = cx.CreateCommand())
                            {
                                cmd.Transaction = tx;
                                cmd.CommandText = sql;
                                cmd.Parameters.AddWithValue("$to", toPage);
                                cmd.Parameters.AddWithValue("$s", session);
                                cmd.Parameters.AddWithValue("$f", fmt);
                                cmd.Parameters.AddWithValue("$from", fromPage);
                                cmd.ExecuteNonQuery();
                            }
                        }

                        // Session and format match without regard to case. The -999 placeholder
                        // lets the rows trade numbers without overlapping: for pages 2 and 5, 2
                        // becomes -999, 5 becomes 2, then -999 becomes 5. Moving 5 to 2 first
                        // would leave two rows numbered 2 that the next step could not tell apart.
                        const string moveSql = "UPDATE Clips SET PageNumber=$to WHERE Session=$s COLLATE NOCASE AND Format=$f COLLATE NOCASE AND PageNumber=$from;";
                        MovePage(moveSql, pageA, -999);
                        MovePage(moveSql, pageB, pageA);
                        MovePage(moveSql, -999, pageB);
                        // Commit runs only after all three moves. An exception before it leaves
                        // the transaction uncommitted, and disposing it rolls the changes back.
                        tx.Commit();
                    }
                }

                FlashButton(SwapBtn, null, null);
                RefreshFocusedContainerPages(fmt, session, pageA);
                Lamp.Background = Brushes.Green;
                StatusStrip.Text = $"Swap: pages {pageA} and {pageB} exchanged in {fmt}.";
                Logger.Log($"[SwapBtn] SUCCESS: {fmt} pages {pageA}<->{pageB} in '{session}'");
            }
            catch (Exception ex)
            {
                Logger.Log("[SwapBtn] ERROR: " + ex.Message);
                Lamp.Background = Brushes.Red;
                StatusStrip.Text = "Swap failed: " + ex.Message;
            }
        }

        /// <summary>
        /// Finds the container whose format tag matches fmt (not necessarily the focused one) and
        /// points it at the session. It then raises a recall for showPage with Index -1. A missing
        /// container returns silently, and errors are only logged.
        /// </summary>
        private void RefreshFocusedContainerPages(string fmt, string session, int showPage)
        {
            try
            {
                FormatContainer container = CCCollection.FirstOrDefault(c =>
                    string.Equals(ClipboardFormatExtensions.Tag(c.Format), fmt, StringComparison.OrdinalIgnoreCase));
                if (container == null)
                {
                    return;
                }
                container.SetCurrentSession(session);
                container.UpdateIndexDisplay();
                var args = new FormatContainer.RecallRequestEventArgs
                {
                    Format = fmt,
                    Index = -1,
                    CopyOnly = false,
                    Session = session,
                    PageNumber = showPage
                };
                Cc_RecallRequested(container, args);
            }
            catch (Exception ex)
            {
                Logger.Log("[RefreshPages] " + ex.Message);
            }
        }

        /// <summary>
        /// Only reports a status line and a toast; it changes no data.
        /// </summary>
        private void InsertBtn_Click_NotUsed(object sender, RoutedEventArgs e)
        {
            StatusStrip.Text = "Insert: deferred until ordering spec is finalized (range/single).";
            ShowToast("Insert requires DB ordering rules (range/single). Use SaveCB to add new.");
        }

        /// <summary>
        /// Moves the source page into the target's position, shifting the pages between them by
        /// one. It then renumbers every page of this session and format to 1..n inside one
        /// transaction and redisplays at the moved page's new number.
        /// </summary>
        private void InsertBtn_Click(object sender, RoutedEventArgs e)
        {
            string focusedTag = _focusedContainer != null ? ClipboardFormatExtensions.Tag(_focusedContainer.Format) : null;
            Logger.Log("[InsertBtn] ENTRY: FocusedContainer=" + (focusedTag ?? "none"));
            if (_focusedContainer == null)
            {
                StatusStrip.Text = "Insert: click a container first.";
                return;
            }

            string fmt = ClipboardFormatExtensions.Tag(_focusedContainer.Format);
            if (fmt == "MIDI")
            {
                StatusStrip.Text = "Insert: MIDI pages are tile positions - reorder inside the MIDI grid instead.";
                return;
            }

            int source;
            int target;
            if (!int.TryParse((SwapIndex1.Text ?? "").Trim(), out source) || !int.TryParse((SwapIndex2.Text ?? "").Trim(), out target))
            {
                StatusStrip.Text = "Insert: enter two PAGE NUMBERS (digits only).";
                Lamp.Background = Brushes.Red;
                return;
            }
            if (source == target)
            {
                StatusStrip.Text = "Insert: the two page numbers are identical.";
                return;
            }

            string session = (SessionBox.Text ?? "").Trim();
            if (string.IsNullOrWhiteSpace(session))
            {
                StatusStrip.Text = "Insert: no session in play.";
                return;
            }

            try
            {
                // Pages are sorted by number, and a missing number sorts as 0, so the new order
                // keeps the current sequence apart from the moved page.
                List<ClipRecord> pages = (_recDb.GetPagesForSession(session, fmt) ?? new List<ClipRecord>())
                    .OrderBy(pg => pg.PageNumber.GetValueOrDefault())
                    .ToList();
                bool hasSource = pages.Any(pg => pg.PageNumber == source);
                bool hasTarget = pages.Any(pg => pg.PageNumber == target);
                if (!hasSource || !hasTarget)
                {
                    StatusStrip.Text = $"Insert: page {(hasSource ? target : source)} does not exist " + $"({fmt} has pages 1..{pages.Count}).";
                    Lamp.Background = Brushes.Red;
                    return;
                }

                // Example with pages 1..5: source 2, target 4 gives [1,3,4,5], targetIndex 2,
                // insert at 3, so [1,3,4,2,5]. Source 5, target 2 gives [1,2,3,4], insert at index
                // 1, so [1,5,2,3,4]. Either way the moved page takes the target's old slot.
                List<int> order = pages.Select(pg => pg.PageNumber.GetValueOrDefault()).ToList();
                order.Remove(source);
                int targetIndex = order.IndexOf(target);
                if (source > target)
                {
                    order.Insert(targetIndex, source);
                }
                else
                {
                    order.Insert(targetIndex + 1, source);
                }

                string dbPath = GetDbPath();
                using (var conn = new SqliteConnection("Data Source=" + dbPath))
                {
                    Db.OpenKeyed(conn);
                    using (var tx = conn.BeginTransaction())
                    {
                        // The first pass moves each old number to a negative placeholder -(i+1) by
                        // its new slot, and the second pass turns -(i+1) into i+1. Positive and
                        // negative values never collide, so no row is matched twice. For
                        // [1,3,4,2,5], old 3 ends as 2 and old 2 ends as 4, and any gaps in
                        // numbering close up.
                        for (int i = 0; i < order.Count; i++)
                        {
                            using (var cmd = conn.CreateCommand())
                            {
                                cmd.Transaction = tx;
                                cmd.CommandText = "UPDATE Clips SET PageNumber = $tmp WHERE Session=$s COLLATE NOCASE AND Format=$f COLLATE NOCASE AND PageNumber = $old;";
                                cmd.Parameters.AddWithValue("$tmp", -(i + 1));
                                cmd.Parameters.AddWithValue("$s", session);
                                cmd.Parameters.AddWithValue("$f", fmt);
                                cmd.Parameters.AddWithValue("$old", order[i]);
                                cmd.ExecuteNonQuery();
                            }
                        }
                        for (int i = 0; i < order.Count; i++)
                        {
                            using (var cmd = conn.CreateCommand())
                            {
                                cmd.Transaction = tx;
                                cmd.CommandText = "UPDATE Clips SET PageNumber = $new WHERE Session=$s COLLATE NOCASE AND Format=$f COLLATE NOCASE AND PageNumber = $tmp;";
                                cmd.Parameters.AddWithValue("$new", i + 1);
                                cmd.Parameters.AddWithValue("$s", session);
                                cmd.Parameters.AddWithValue("$f", fmt);
                                cmd.Parameters.AddWithValue("$tmp", -(i + 1));
                                cmd.ExecuteNonQuery();
                            }
                        }
                        tx.Commit();
                    }
                }

                // Both buttons are flashed, with SwapBtn given the "INTO" label argument.
                FlashButton(SwapBtn, "INTO", null);
                FlashButton(InsertBtn, null, null);
                // The 1-based position of the source in the new order, which is the page shown
                // after the refresh: 4 in the first example above.
                int newPosition = order.IndexOf(source) + 1;
                RefreshFocusedContainerPages(fmt, session, newPosition);
                Lamp.Background = Brushes.Green;
                StatusStrip.Text = $"Insert: page {source} moved INTO position {newPosition} in {fmt}.";
                Logger.Log($"[InsertBtn] SUCCESS: {fmt} page {source} -> position {newPosition} in '{session}'");
            }
            catch (Exception ex)
            {
                Logger.Log("[InsertBtn] ERROR: " + ex.Message);
                Lamp.Background = Brushes.Red;
                StatusStrip.Text = "Insert failed: " + ex.Message;
            }
        }

        /// <summary>
        /// Returns a UTC instant placed relative to a newer and an older neighbour, either of which
        /// may be absent. Utc only relabels the Kind and never converts, so Local or Unspecified
        /// values keep their clock ticks.
        /// </summary>
        private static DateTime ComputeInsertTimestamp(DateTime? newer, DateTime? older)
        {
            DateTime Utc(DateTime value) =>
                value.Kind != DateTimeKind.Utc ? DateTime.SpecifyKind(value, DateTimeKind.Utc) : value;

            if (newer.HasValue && older.HasValue)
            {
                long newerTicks = Utc(newer.Value).Ticks;
                long olderTicks = Utc(older.Value).Ticks;
                // Neighbours out of order (newer not later than older). Example: newer 100, older
                // 110 ticks gives mid 105. The first clamp moves it to 99, the second to 111, so
                // the result is 111.
                if (newerTicks <= olderTicks)
                {
                    long mid = newerTicks - (newerTicks - olderTicks) / 2L;
                    if (mid >= newerTicks) mid = newerTicks - 1L;
                    if (mid <= olderTicks) mid = olderTicks + 1L;
                    return new DateTime(mid, DateTimeKind.Utc);
                }
                // Normal order: one tick after older, so newer 100, older 90 gives 91. With
                // adjacent ticks (newer 91, older 90) the clamp returns 90, equal to older.
                long justAfter = olderTicks + 1L;
                if (justAfter >= newerTicks) justAfter = newerTicks - 1L;
                return new DateTime(justAfter, DateTimeKind.Utc);
            }
            // Only an older neighbour: the current time is used, pushed to one tick past older if
            // the clock is not already later.
            if (!newer.HasValue && older.HasValue)
            {
                DateTime now = DateTime.UtcNow;
                DateTime olderUtc = Utc(older.Value);
                if (now <= olderUtc)
                {
                    now = olderUtc.AddTicks(1L);
                }
                return now;
            }
            // Only a newer neighbour: one tick before it. With neither, the current UTC time is
            // returned.
            if (newer.HasValue && !older.HasValue)
            {
                return Utc(newer.Value).AddTicks(-1L);
            }
            return DateTime.UtcNow;
        }

        /// <summary>
        /// Steps through five view states 0..4 and wraps from 4 back to 0. It records the state in
        /// _ui and saves it through PersistenceService.
        /// </summary>
        private void CycleViewState()
        {
            ApplyViewState((_viewState + 1) % 5);
            // Reads _viewState after ApplyViewState, so it stores whatever state that call left in
            // the field.
            _ui.ViewState = _viewState;
            // Auxiliary areas count as collapsed in every state except 0.
            _ui.AuxAreasCollapsed = _viewState != 0;
            PersistenceService.Save(_ui);
        }
    }
}
