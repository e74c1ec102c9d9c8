/*
 * Handles the main window's command-bar actions: the auto-save toggle, packing shortcut slots on a
 * page, page deletion, the format jump list, stepping through locate results, and copying. The
 * page-delete dialog returns a mode and an inclusive page range, which is the shape the bulk
 * delete takes. The bulk delete removes files and rows, renumbers the session's pages, then clears
 * and rebuilds the containers from the database. The format jump combo lists the tag of each
 * container in CCCollection. A shared suppress flag keeps a list refresh from triggering a jump.
 * The up, down and select buttons share _locateHits and a wrapping _locatePos.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using FENVETIA.Core;
using FENVETIA.Core.Services;
using FENVETIA.Core.Models;
using FENVETIA.Core.Recall;
using FENVETIA.Core.Security;
using FENVETIA.Core.Utils;
using FENVETIA.UI.Containers;
using FENVETIA.Core.Storage.Sqlite;
using Microsoft.Data.Sqlite;

namespace FENVETIA.UI;

public partial class MainWindow : Window
{
    private void AutoSaveToggle_Unchecked(object sender, RoutedEventArgs e)
    {
        // Detaching the handler stops clipboard changes from reaching MonitorOnClipboardChanged;
        // removing a handler that is not attached does nothing, so unchecking twice is harmless.
        _monitor.ClipboardChanged -= MonitorOnClipboardChanged;
        StatusStrip.Text = "Auto-save disabled";
    }
    private long EnsureRecordInDb(SearchRow rec)
    {
        // A positive Id means the row already exists and is reused as is.
        if (rec.Id > 0) return rec.Id;
        // Without a readable file on disk there is nothing to hash or insert, so the method
        // returns 0 as a "not stored" result.
        if (!string.IsNullOrWhiteSpace(rec.FullPath) && File.Exists(rec.FullPath))
        {
            // Missing fields fall back to empty strings, the file name or "TXT". Path keeps only
            // the file name while FullPath keeps the whole path. Ext trims dots from both ends, so
            // "notes.txt" gives "txt".
            var clip = new ClipRecord { Session=rec.Session??"", Category=rec.Category??"", Title=rec.Title??Path.GetFileName(rec.FullPath),
                Summary=rec.Summary??"", Importance="Normal", Format=rec.Format??"TXT", Ext=Path.GetExtension(rec.FullPath).Trim('.'),
                Path=Path.GetFileName(rec.FullPath), FullPath=rec.FullPath,
                Hash=ComputeSha1Hash(MediaVault.ReadAllBytes(rec.FullPath)), CreatedAt=DateTime.UtcNow };
            // Returns whatever id InsertClip reports for the new row.
            return _recDb.InsertClip(clip);
        }
        return 0;
    }

    private static byte[] ComputeSha1Hash(byte[] data)
    {
        // SHA-1 always yields a 20-byte digest; the using disposes the hasher after the single
        // call.
        using var sha = System.Security.Cryptography.SHA1.Create();
        return sha.ComputeHash(data);
    }

    private void PackPage(int page)
    {
        // Shortcuts are ranked by SavedAt, not by their current slot, so packing also reorders the
        // page by save time.
        var slots = _gridShortcutManager.GetAllShortcuts()
            .Where(s => s.Page == page)
            .OrderBy(s => s.SavedAt)
            .ToList();
        // Example: A saved first sits in slot 1 and B sits in slot 0. A must move to 0 and B to 1.
        // With one pass, A would be assigned to slot 0 and B's clear of its old slot 0 would then
        // erase A. Clearing every old slot first avoids this.
        for (int i = 0; i < slots.Count; i++)
        {
            var s = slots[i];
            if (s.Slot != i)
            {
                // All old slots are cleared before any shortcut is assigned to its new index.
                _gridShortcutManager.ClearSlot(page, s.Slot, s.FormatTag);
            }
        }
        // Shortcuts already at their target index are neither cleared nor reassigned.
        for (int i = 0; i < slots.Count; i++)
        {
            var s = slots[i];
            if (s.Slot != i)
                _gridShortcutManager.Assign(page, i, s.ClipId, s.FormatTag, s.Title, s.Summary);
        }
    }
    /// <summary>
    /// Returns 0 when the dialog is cancelled or closed, 1 for the current page, 2 for a range and
    /// 3 for all pages. pages must hold at least one record, because Min and Max throw on an empty
    /// sequence.
    /// </summary>
    private int AskSimplePageDeleteScope(string fmtTag, List<ClipRecord> pages, out int fromPage, out int toPage)
    {
        fromPage = 1; toPage = 1;
        // A null PageNumber counts as page 1, matching the filter in BulkDeleteSimplePages.
        int minPage = pages.Min(p => p.PageNumber ?? 1);
        int maxPage = pages.Max(p => p.PageNumber ?? 1);

        var sp = new StackPanel { Margin = new Thickness(16) };
        sp.Children.Add(new TextBlock
        {
            Text = $"What should I delete? ({fmtTag}: pages {minPage}–{maxPage} in this session)",
            FontWeight = FontWeights.Bold, FontSize = 14, Margin = new Thickness(0, 0, 0, 10)
        });

        // The current-page option is preselected and needs no confirmation tick; range and all
        // both require confirmChk.
        var curRb = new RadioButton { Content = "Delete the CURRENT page only (as before)", IsChecked = true, Margin = new Thickness(0, 0, 0, 6) };

        var rngRb = new RadioButton { Content = "Delete a RANGE of pages:", Margin = new Thickness(0, 0, 0, 2) };
        var rngRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(18, 0, 0, 6) };
        var fromBox = new TextBox { Width = 46, Text = minPage.ToString(), TextAlignment = TextAlignment.Center, IsEnabled = false };
        var toBox   = new TextBox { Width = 46, Text = maxPage.ToString(), TextAlignment = TextAlignment.Center, IsEnabled = false };
        rngRow.Children.Add(new TextBlock { Text = "From page ", VerticalAlignment = VerticalAlignment.Center });
        rngRow.Children.Add(fromBox);
        rngRow.Children.Add(new TextBlock { Text = "  to page ", VerticalAlignment = VerticalAlignment.Center });
        rngRow.Children.Add(toBox);

        var allRb = new RadioButton { Content = $"Delete ALL {pages.Count} page(s) of {fmtTag} in this session", Margin = new Thickness(0, 0, 0, 6) };
        var confirmChk = new CheckBox { Content = "Yes, I'm sure — delete these pages", Margin = new Thickness(18, 0, 0, 6), IsEnabled = false };

        // The confirm box stays enabled while either destructive option is chosen. When one option
        // is unchecked, the tick is reset only if the other destructive option is not checked.
        rngRb.Checked += (_, __) => { fromBox.IsEnabled = toBox.IsEnabled = true; confirmChk.IsEnabled = true; };
        rngRb.Unchecked += (_, __) => { fromBox.IsEnabled = toBox.IsEnabled = false; if (allRb.IsChecked != true) { confirmChk.IsEnabled = false; confirmChk.IsChecked = false; } };
        allRb.Checked += (_, __) => confirmChk.IsEnabled = true;
        allRb.Unchecked += (_, __) => { if (rngRb.IsChecked != true) { confirmChk.IsEnabled = false; confirmChk.IsChecked = false; } };

        sp.Children.Add(curRb);
        sp.Children.Add(rngRb);
        sp.Children.Add(rngRow);
        sp.Children.Add(allRb);
        sp.Children.Add(confirmChk);
        sp.Children.Add(new TextBlock
        {
            Text = "Deleted pages and their stored files are removed from the database, and the remaining pages renumber to close the gap. This cannot be undone.",
            Foreground = System.Windows.Media.Brushes.Gray, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 10)
        });

        var ok = new Button { Content = "Delete", Width = 150, Margin = new Thickness(0, 0, 8, 0), IsDefault = true };
        var cancel = new Button { Content = "Cancel", Width = 90, IsCancel = true };
        var btns = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        btns.Children.Add(ok);
        btns.Children.Add(cancel);
        sp.Children.Add(btns);

        var dlg = new Window
        {
            Title = "Delete " + fmtTag + " pages — Kolate", Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            SizeToContent = SizeToContent.WidthAndHeight, ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false,
            MinWidth = 440, Content = sp
        };

        // from and to start at the full span. When "all" is chosen, the out range therefore covers
        // minPage to maxPage. Example: pages 2, 3 and 5 give 2–5.
        int mode = 0;
        int from = minPage;
        int to = maxPage;
        ok.Click += (_, __) =>
        {
            // Setting DialogResult closes the modal dialog; returning without it leaves the dialog
            // open so the user can correct the input.
            if (curRb.IsChecked == true) { mode = 1; dlg.DialogResult = true; return; }
            if (confirmChk.IsChecked != true) { Services.Notify.Info("Tick \"Yes, I'm sure — delete these pages\" first.", "Delete pages"); return; }
            if (rngRb.IsChecked == true)
            {
                // The range is inclusive and accepts equal ends. For example, 3 and 3 deletes just
                // page 3, while 5 to 3 is rejected.
                if (!int.TryParse(fromBox.Text, out from) || !int.TryParse(toBox.Text, out to) || from > to)
                { Services.Notify.Info("Enter a valid page range (From ≤ To).", "Delete pages"); return; }
                mode = 2; dlg.DialogResult = true; return;
            }
            if (allRb.IsChecked == true) { mode = 3; dlg.DialogResult = true; }
        };
        // ShowDialog blocks until the dialog closes, so mode, from and to hold their final values
        // here.
        dlg.ShowDialog();
        fromPage = from;
        toPage = to;
        return mode;
    }
    private void BulkDeleteSimplePages(string session, string fmtTag, List<ClipRecord> pages, int fromPage, int toPage)
    {
        // Pages are sorted by number so that deletions and log lines run from the lowest page
        // upward.
        var toDelete = pages
            .Where(p => (p.PageNumber ?? 1) >= fromPage && (p.PageNumber ?? 1) <= toPage)
            .OrderBy(p => p.PageNumber ?? 1)
            .ToList();
        if (toDelete.Count == 0)
        {
            ShowToast("No pages fall in that range.");
            return;
        }

        ShowBusy($"Deleting {toDelete.Count} {fmtTag} page(s)… please wait");
        try
        {
            int deletedCount = 0;
            string dbPath = GetDbPath();
            // The deletes use their own keyed connection, which is disposed before compaction runs
            // through _recDb.
            using (var conn = new SqliteConnection("Data Source=" + dbPath))
            {
                FENVETIA.Core.Storage.Db.OpenKeyed(conn);
                foreach (var pg in toDelete)
                {
                    try
                    {
                        // The file is removed before its row. If the delete throws, the row is
                        // kept and the loop moves on to the next page.
                        if (!string.IsNullOrWhiteSpace(pg.FullPath) && File.Exists(pg.FullPath))
                            File.Delete(pg.FullPath);

                        using var cmd = conn.CreateCommand();
                        cmd.CommandText = "DELETE FROM Clips WHERE Id = $id;";
                        cmd.Parameters.AddWithValue("$id", pg.Id);
                        cmd.ExecuteNonQuery();
                        // Only pages whose file and row steps both completed are counted, so the
                        // final message may report fewer than requested.
                        deletedCount++;
                        Logger.Log($"[BulkDelete] {fmtTag} page {pg.PageNumber}: Id={pg.Id} '{pg.Title}' removed");
                    }
                    catch (Exception ex)
                    {
                        Logger.Log($"[BulkDelete] {fmtTag} page {pg.PageNumber} (Id={pg.Id}) FAILED: {ex.Message}");
                    }
                }
            }

            try
            {
                // Compaction renumbers the remaining pages to close the gaps. If it fails, the
                // error is logged and the view is still rebuilt.
                int compacted = _recDb.CompactSessionPages(session, fmtTag);
                Logger.Log($"[BulkDelete] Page compaction: {compacted} page(s) renumbered for '{session}'/{fmtTag}");
            }
            catch (Exception ex) { Logger.Log("[BulkDelete] Compaction error: " + ex.Message); }

            // DB rows and files are gone — reload the recall engine + container from the DB
            // so the remaining pages are re-keyed to their renumbered slots immediately.
            _currentClipPath = string.Empty;
            // The current clip and focus references are dropped because they may point at deleted
            // pages or containers that are about to be discarded.
            _currentClipId = -1;
            _focusedContainer = null;
            _expandedContainer = null;
            _recall.Clear();
            CCCollection.Clear();
            _live.Clear();
            BuildContainers();
            StatusStrip.Text = $"Bulk delete: {deletedCount} {fmtTag} page(s) removed from '{session}'.";
            ShowToast(StatusStrip.Text);
            Logger.Log($"[BulkDelete] DONE: {deletedCount}/{toDelete.Count} {fmtTag} page(s) removed");
        }
        finally
        {
            // The busy overlay is hidden even if the deletes or the rebuild throw.
            HideBusy();
        }
    }
    private void RefreshFormatJumpCombo()
    {
        try
        {
            if (FormatJumpCombo == null) return;
            // Replacing ItemsSource or SelectedIndex raises SelectionChanged. The flag makes the
            // handler ignore those changes, so a refresh never causes a jump.
            _suppressFormatJump = true;
            try
            {
                var keep = FormatJumpCombo.SelectedItem as string;   // remember the user's pick
                // There is one entry per container, in CCCollection order. A previous pick
                // survives only if that tag is still present.
                var items = CCCollection.Select(c => c.Format.Tag()).ToList();
                FormatJumpCombo.ItemsSource = items;
                if (keep != null && items.Contains(keep)) FormatJumpCombo.SelectedItem = keep;
                else FormatJumpCombo.SelectedIndex = -1;             // no selection until the user picks one
            }
            finally { _suppressFormatJump = false; }
        }
        catch (Exception ex) { Logger.Log("[FormatJump] refresh: " + ex.Message); }
    }

    private void FormatJumpCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // While a refresh is running, the selection changes come from code rather than the user.
        if (_suppressFormatJump) return;
        string? tag = FormatJumpCombo?.SelectedItem as string;
        // Clearing the selection to index -1 yields a null item, which is not a jump request.
        if (tag == null) return;
        JumpToFormat(tag);
    }

    private void JumpToFormat(string tag)
    {
        // The tag match ignores case, and the first matching container wins.
        var target = CCCollection.FirstOrDefault(c =>
            string.Equals(c.Format.Tag(), tag, StringComparison.OrdinalIgnoreCase));
        if (target == null) return;

        // The container is focused first, then marked expanded, and then the expand handler runs
        // so the layout shows it alone.
        FocusContainerOnly(target);
        target.SetExpanded(true);            // show this container alone (maximize)
        CC_ExpandRequested(target, true);
        StatusStrip.Text = $"Jumped to {tag} - focused and maximized";
    }

    private void FormatJumpCombo_PreviewMouseUp(object? sender, MouseButtonEventArgs e)
    {
        // Clicking the *already-selected* item re-commits the selection, so it never
        // raises SelectionChanged.
        // If the dropdown is open and the up click lands on the current selection,
        // run the same jump the SelectionChanged handler would.
        string? clicked;
        try
        {
            if (FormatJumpCombo == null || !FormatJumpCombo.IsDropDownOpen) return;
            var item = ItemsControl.ContainerFromElement(FormatJumpCombo,
                e.OriginalSource as DependencyObject) as ComboBoxItem;
            if (item == null) return;                       // click landed outside the item list
            // Items come from a string ItemsSource, so the tag is read from Content or, failing
            // that, from DataContext.
            clicked = item.Content as string ?? item.DataContext as string;
            if (clicked == null) return;
            if (!string.Equals(clicked, FormatJumpCombo.SelectedItem as string, StringComparison.Ordinal))
                return;                                     // different tag — normal commit path handles it
            // Defer past the combobox's own mouse-up handling.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Closing the dropdown before the jump mirrors what a normal selection commit
                // does.
                try { FormatJumpCombo.IsDropDownOpen = false; JumpToFormat(clicked); }
                catch (Exception ex2) { Logger.Log("[FormatJump] re-select jump: " + ex2.Message); }
            }));
        }
        catch (Exception ex) { Logger.Log("[FormatJump] re-select: " + ex.Message); }
    }
    private void UpBtn_Click(object sender, RoutedEventArgs e)
    {
        if (_locateHits.Count == 0) return;
        // Adding Count before the modulo wraps backwards. With 3 hits, position 0 goes to 2.
        _locatePos = (_locatePos - 1 + _locateHits.Count) % _locateHits.Count;
        ShowLocateHit();
    }

    private void Select_Click(object sender, RoutedEventArgs e)
    {
        // The bounds check guards against a position left over from an older, longer hit list.
        if (_locateHits.Count == 0 || _locatePos < 0 || _locatePos >= _locateHits.Count)
        {
            StatusStrip.Text = "Select → no current result to open"; return;
        }

        var hit = _locateHits[_locatePos];
        RecallSearchHit(hit.Record);
        // The preview is modeless. It receives every hit and opens at the current one, and its
        // chosen action is handled only after it closes.
        if (ShowCheckBox?.IsChecked == true)
        {
            var all = _locateHits.Select(h => h.Record).ToList();
            var win = new SearchPreviewWindow(all, _locatePos) { Owner = this };
            win.Closed += (_, _) =>
            {
                // An exception from the chosen action is caught here and shown in the status strip
                // instead of escaping the Closed event.
                try { if (win.SelectedAction != SearchPreviewAction.None) HandleSearchPreviewResult(win); }
                catch (Exception ex) { Logger.Log("[Search] Preview action failed: " + ex.Message); StatusStrip.Text = "Search preview action failed: " + ex.Message; }
            };
            win.Show();
        }
    }

    private void DownBtn_Click(object sender, RoutedEventArgs e)
    {
        if (_locateHits.Count == 0) return;
        // The position wraps forwards. With 3 hits, position 2 goes to 0.
        _locatePos = (_locatePos + 1) % _locateHits.Count;
        ShowLocateHit();
    }

    private void SwapIndex_TextChanged(object sender, TextChangedEventArgs e)
    {
        var tb = sender as TextBox;
        string name = (sender as TextBox)?.Name ?? "Unknown";
        string txt = tb?.Text ?? "";
        Logger.Log($"[SwapIndex] {name} changed to: {txt}");

        // Warn if non-numeric characters are typed
        if (!string.IsNullOrEmpty(txt) && !int.TryParse(txt, out _))
        {
            Logger.Log($"[SwapIndex] WARNING: Non-numeric value in {name}: {txt}");
            StatusStrip.Text = $"Warning: {name} must be a number";
        }
    }

    // =========================================================================
    // FreezeBtn_Checked/_Unchecked — log lock state changes
    // =========================================================================
    private void FreezeBtn_Checked(object sender, RoutedEventArgs e)
    {
        // These handlers only log the change and update the status strip.
        Logger.Log("[FreezeBtn] CHECKED: Container order is now LOCKED");
        Logger.Log($"[FreezeBtn] FocusedContainer={_focusedContainer?.Format.Tag() ?? "none"}");
        StatusStrip.Text = "Freeze: container order locked";
    }

    private void FreezeBtn_Unchecked(object sender, RoutedEventArgs e)
    {
        Logger.Log("[FreezeBtn] UNCHECKED: Container order is now UNLOCKED");
        Logger.Log($"[FreezeBtn] FocusedContainer={_focusedContainer?.Format.Tag() ?? "none"}");
        StatusStrip.Text = "Freeze: container order unlocked";
    }

    // =========================================================================
    // CopyBtn_Click — copies selected tiles or payload to system clipboard
    // =========================================================================
    private void CopyBtn_Click(object sender, RoutedEventArgs e)
    {
        Logger.Log($"[CopyBtn] ENTRY: FocusedContainer={_focusedContainer?.Format.Tag() ?? "none"}");
        Logger.Log($"[CopyBtn] Target: CurrentClipPath='{_currentClipPath ?? "(none)"}' " +
                   $"PayloadPath='{_focusedContainer?.CurrentPayload?.FilePath ?? "(none)"}'");

        FlashButton(CopyBtn);

        // TXT/HTML with checked tiles → copy checked text
        if (_focusedContainer != null &&
            (_focusedContainer.Format == ClipboardFormat.TXT ||
             _focusedContainer.Format == ClipboardFormat.HTML))
        {
            _focusedContainer.CopyCheckedTiles();
            Logger.Log($"[CopyBtn] EXIT: checked-tile copy via container");
            return;
        }

        // Fallback: find-and-recall path for other formats
        RecallButton_Click(sender, e);
        Logger.Log($"[CopyBtn] EXIT: RecallButton_Click completed");
    }
}
