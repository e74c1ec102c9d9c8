using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using FENVETIA.UI.Containers;
using FENVETIA.Core;
using FENVETIA.Core.Storage.Sqlite;
using FENVETIA.UI.Models;
using FENVETIA.Core.Recall;
using System.Windows.Media;
using FENVETIA.Core.Services;
using FENVETIA.Core.Models;
using FENVETIA.UI.Controls;
using FENVETIA.Core.Utils;
using System.IO;
using FENVETIA.UI.Dialogs;
using FENVETIA.UI.Imaging;
using FENVETIA.UI.Helpers;
using System.Windows.Automation;
using System.Windows.Media.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.Windows.Controls.Primitives;

namespace FENVETIA.UI
{
    public partial class MainWindow : Window
    {
        // ── Legend page combo (populates when user clicks a legend letter) ────

        /// <summary>Fill LegendPageCombo with pages in the current session for the tapped legend type.</summary>
        private void PopulateLegendPageCombo(string tag)
        {
            if (LegendPageCombo == null) return;
            // The tag is stored before the query and even if the query fails, because the
            // selection handler reads _legendActiveFormat to choose the container.
            _legendActiveFormat = tag; // remember which format the combo refers to
            var ppItems = new System.Collections.Generic.List<string>();
            try
            {
                var pLoad = SessionBox.Text?.Trim() ?? "";
                if (!string.IsNullOrWhiteSpace(pLoad))
                {
                    // A null result counts as no pages. Rows are then ordered by PageNumber, with
                    // a null page number sorted as 0.
                    var rows = _recDb.GetPagesForSession(pLoad, tag) ?? new System.Collections.Generic.List<ClipRecord>();
                    foreach (var r in rows.OrderBy(p => p.PageNumber ?? 0))
                    {
                        var pTitle = string.IsNullOrWhiteSpace(r.Title) ? "" : " — " + r.Title;
                        // The text "Page N" or "Page N — Title" is parsed back by the regex in
                        // LegendPageCombo_SelectionChanged, so the two formats must stay in step.
                        ppItems.Add($"Page {r.PageNumber}{pTitle}");
                    }
                }
            }
            catch (Exception ex) { Logger.Log("[PSA] PopulateLegendPageCombo(" + tag + ") error: " + ex.Message); }
            // The loading flag stays raised while ItemsSource and SelectedIndex change, so
            // LegendPageCombo_SelectionChanged returns early and does not jump to a page during
            // the refill.
            _legendComboLoading = true;
            LegendPageCombo.ItemsSource   = ppItems;
            LegendPageCombo.SelectedIndex = -1;
            _legendComboLoading = false;
        }

        /// <summary>
        /// When user picks a page from the legend combo: navigate the active format's container to that page.
        /// </summary>
        private void LegendPageCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_legendComboLoading) return;
            if (LegendPageCombo.SelectedItem is not string selected) return;

            // The format is the one of the most recently tapped legend button, stored in _legendActiveFormat.
            if (string.IsNullOrWhiteSpace(_legendActiveFormat)) return;

            // Extract page number from "Page N — Title" or just "Page N"
            var m = System.Text.RegularExpressions.Regex.Match(selected, @"Page\s+(\d+)");
            if (!m.Success) return;
            // The digits come from the "Page N" prefix built in PopulateLegendPageCombo.
            int pageNum = int.Parse(m.Groups[1].Value);

            try
            {
                // If no live container exists for the active format, nothing happens and no status
                // text is set.
                if (_live.TryGetValue(_legendActiveFormat, out var fc) && fc != null)
                {
                    // The container is brought to the front and expanded before the page jump, so
                    // the page is shown in a visible container. It then becomes the focused
                    // container that Assign acts on.
                    MoveCCToFront(fc);
                    fc.SetExpanded(true);
                    fc.GoToSessionPage(pageNum);
                    _focusedContainer = fc;
                    Logger.Log($"[PSA] Legend page pick: {_legendActiveFormat} → Page {pageNum}");
                    StatusStrip.Text = $"{_legendActiveFormat}: jumped to Page {pageNum}.";
                }
            }
            catch (Exception ex) { Logger.Log("[PSA] Legend page jump error: " + ex.Message); }
        }

        /// <summary>
        /// The grid is painted in three passes: reset every tile, lay clips from grid memory, then
        /// overlay the SQLite shortcuts. Later passes override earlier ones.
        /// </summary>
        private void RepaintGrid()
        {
            // 1) Clear every tile
            foreach (var b in _gridButtons) b.Reset();

            // 2) Lay each slot's clip from grid memory
            for (int i = 0; i < _gridButtons.Count; i++)
            {
                var btn = _gridButtons[i];
                var slot = _grid.Resolve(_ui.GridPageIndex, i);
                if (slot != null)
                {
                    btn.Format = slot.Value.format;
                    // The stored count is 0-based and the tile shows it 1-based. A count of 2 is
                    // shown as 3.
                    btn.ClickCount = slot.Value.slot + 1; // first show = 1
                    btn.Background = ColourForFmt(slot.Value.format);
                    btn.IsEnabled = true;
                }
                else
                {
                    // An empty slot is shown as a disabled, grey TXT tile with a count of 1.
                    btn.Format = "TXT";
                    btn.ClickCount = 1;
                    btn.Background = Brushes.LightGray;
                    btn.IsEnabled = false;
                }
                // The Tag is built from the memory pass. This method does not rebuild it after the
                // shortcut overlay.
                btn.Tag = $"Grid {btn.Label} | Format: {btn.Format} | Click count: {btn.ClickCount}";
            }

            // 3) Overlay the SQLite shortcuts for this DB page, so assigned clips
            //    render on first load and not only the in-memory data.
            try
            {
                // GridPageIndex 0 is database page 1.
                int dbPage = _ui.GridPageIndex + 1; // database pages are 1-based
                var shortcuts = _gridShortcutManager.GetAllShortcuts()
                    .Where(sc => sc.Page == dbPage)
                    .ToList();

                foreach (var sc in shortcuts)
                {
                    // Shortcuts whose slot lies outside the visible tiles are skipped instead of
                    // failing the whole overlay.
                    if (sc.Slot < 0 || sc.Slot >= _gridButtons.Count) continue;
                    var btn = _gridButtons[sc.Slot];
                    btn.BindShortcut(sc);
                    btn.IsEnabled = true;
                }
                Logger.Log($"RepaintGrid: page={dbPage}, shortcuts overlaid={shortcuts.Count}");
            }
            catch (Exception ex)
            {
                // If the overlay fails, the memory-only paint from step 2 stays on screen.
                Logger.Log("RepaintGrid: shortcut overlay failed: " + ex.Message);
            }

            OnPropertyChanged(nameof(GridPageLabel));
        }

        private void UpdateGridFromMemory() => RepaintGrid();


        /// <summary>
        /// Only the argument is upper-cased. Tag() must return upper case for a match.
        /// </summary>
        private void SwitchToFormat(string format)
        {
            // Find the container with the specified format and bring it forward
            var targetContainer = CCCollection.FirstOrDefault(c => c.Format.Tag() == format.ToUpperInvariant());
            
            if (targetContainer != null)
            {
                MoveCCToFront(targetContainer);
                StatusStrip.Text = $"Switched to {format} format";
            }
            else
            {
                StatusStrip.Text = $"No {format} data available";
            }
        }


        /// <summary>
        /// The match ignores case. Unknown formats get LightGray, the same colour as an empty slot.
        /// </summary>
        private Brush ColourForFmt(string fmt) =>
            fmt.ToUpperInvariant() switch
            {
                "TXT" => Brushes.Green,
                "RTF" => Brushes.Blue,
                "HTML" => Brushes.Red,
                "PNG" => Brushes.Yellow,
                "BMP" => Brushes.Orange,
                "JPEG" => Brushes.Purple,
                "WAV" => Brushes.Violet,
                "PDF" => Brushes.Cyan,
                "SVG" => Brushes.DeepPink,
                "GIF" => Brushes.Lime,
                "URL" => Brushes.Black,
                "FILECOLLECTION" => Brushes.Brown,
                _ => Brushes.LightGray
            };

        private void UpdateGridPage()
        {
            RepaintGrid();
        }

        /// <summary>
        /// A slot assignment goes on top of the Map queue (AllMappingsCmb), newest first, at most
        /// 50 entries; choosing an entry later jumps to its page and slot.
        /// </summary>
        private void PushHistoryQueue(int page, int slot, string fmt, string title, string summary, long? clipId = null)
        {
            HistoryQueue.Insert(0, new QueueEntry
            {
                Page = page, Slot = slot, ClipId = clipId, Format = fmt ?? "", Summary = summary ?? "",
                Display = $"{page:D2}/{_faces[slot % _faces.Length]} - {fmt} - {title}"
            });
            if (HistoryQueue.Count > 50) HistoryQueue.RemoveAt(50);
        }

        private void AllMappingsCmb_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The entry's Page is 1-based. Math.Max sends a page of 0 or less to the first grid
            // page.
            if (AllMappingsCmb.SelectedItem is not QueueEntry entry) return;

            // jump to that page
            _ui.GridPageIndex = Math.Max(0, entry.Page - 1);
            OnPropertyChanged(nameof(GridPageLabel));
            // The grid is repainted before the simulated click, so the click acts on the tile for
            // the new page.
            UpdateGridPage();

            // simulate click on button
            if (entry.Slot >= 0 && entry.Slot < _gridButtons.Count)
                _gridButtons[entry.Slot].RaiseGridClicked();
        }

        /// <summary>Page chooser: opens a menu of the combo's pages below the button.</summary>
        private void PageButton_Click(object sender, RoutedEventArgs e)
        {
            // The menu is rebuilt on every click from PageCombo.ItemsSource. An empty source gives
            // an empty menu.
            if (sender is not Button btn) return;
            var cm = new ContextMenu();
            foreach (var item in PageCombo.ItemsSource ?? Enumerable.Empty<object>())
            {
                var miPage = new MenuItem { Header = $"Page {item}", Tag = item };
                miPage.IsChecked = Equals(item, PageCombo.SelectedItem);
                miPage.Click += (s, args) =>
                {
                    // Picking an item sets PageCombo.SelectedItem to the original item, so the
                    // combo's own selection handling does the rest. The Tag keeps the item itself,
                    // so Equals still matches it against SelectedItem.
                    PageCombo.SelectedItem = ((MenuItem)s).Tag;
                    cm.IsOpen = false;
                };
                cm.Items.Add(miPage);
            }
            cm.PlacementTarget   = btn;
            cm.Placement         = PlacementMode.Bottom;
            cm.IsOpen            = true;
        }

        private void SlotButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button btn) return;
            var cm = new ContextMenu();
            foreach (var item in SlotCombo.ItemsSource ?? Enumerable.Empty<object>())
            {
                var conv  = (FENVETIA.UI.Converters.SlotIndexLabelConverter)FindResource("SlotLabelConv");
                // The converter gets a null parameter and culture. If it returns no string, the
                // item's ToString is used.
                var label = conv.Convert(item, typeof(string), null, null) as string ?? item.ToString();
                var miSlot = new MenuItem { Header = label, Tag = item };
                miSlot.IsChecked = Equals(item, SlotCombo.SelectedItem);
                miSlot.Click += (s, args) =>
                {
                    SlotCombo.SelectedItem = ((MenuItem)s).Tag;
                    cm.IsOpen = false;
                };
                cm.Items.Add(miSlot);
            }
            cm.PlacementTarget   = btn;
            cm.Placement         = PlacementMode.Bottom;
            cm.IsOpen            = true;
        }

        private void AssignButton_Click(object sender, RoutedEventArgs e)
        {
            if (_focusedContainer is null)
            {
                Logger.Log("[PSA] Assign aborted: no focused container");
                StatusStrip.Text = "PSA Assign: click inside a format container first.";
                ShowToast("No container is focused. Click in a format container first.");
                return;
            }

            // ── Identify the clip on display ──────────────────────────────
            // Prefer the exact path of the rendered entry; fall back to the newest
            // clip of that format (index order), which matches what Prev/Next walks.
            long clipId = 0;
            string fmtTag = _focusedContainer.Format.Tag();
            string path = _focusedContainer.CurrentFile ?? "";
            // The path of the rendered file comes first, then the payload's path.
            if (string.IsNullOrWhiteSpace(path))
                path = _focusedContainer.CurrentPayload?.FilePath ?? "";
            if (!string.IsNullOrWhiteSpace(path))
            {
                var rec = _recDb.GetClipByFullPath(path);
                if (rec != null) clipId = rec.Id;
            }
            // Fallback: fetch idx+1 newest clips of the format and take the one at idx. With Index
            // 2, three clips are fetched and the third is used. If fewer come back, clipId stays 0
            // and the assign is aborted.
            if (clipId <= 0)
            {
                int idx = _focusedContainer.Index;
                var recent = _recDb.GetRecent(fmtTag, idx + 1);
                if (recent.Count > idx) clipId = recent[idx].Id;
            }

            if (clipId <= 0)
            {
                Logger.Log($"[PSA] Assign aborted: no valid clip in focused {fmtTag} container");
                StatusStrip.Text = $"PSA Assign: no clip in view ({fmtTag}). Navigate to a clip first.";
                ShowToast("No valid clip to assign. Navigate to a clip first.");
                return;
            }

            int pageNum = GetCurrentPage1Based();
            int slotIdx = GetCurrentSlot0Based();
            string formatTag = _focusedContainer.Format.Tag();

            // ── NEVER overwrite: occupied slot → say so, don't touch it ───
            if (_gridShortcutManager.Resolve(pageNum, slotIdx, formatTag) != null)
            {
                // slotIdx indexes the 36 characters 0–9 then A–Z, so it must be 0–35. Slot 10 is
                // shown as 'A'.
                char slotChar = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ"[slotIdx];
                Logger.Log($"[PSA] Assign refused: Page {pageNum:D2} / Slot {slotChar} ({formatTag}) already in use");
                StatusStrip.Text = $"PSA Assign refused: Page {pageNum:D2} / Slot {slotChar} is already in use — pick a free slot.";
                KolateMessageBox.Show(
                    $"Page {pageNum:D2} / Slot {slotChar} is already in use.\n\n" +
                    $"Choose another free slot/page from the PSA drop-downs.",
                    "Slot occupied",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
                return;
            }

            // The order is write to the database first, then mirror the tile, refresh, reset the
            // editors, log the history entry and repaint. If Assign throws, none of the later
            // steps run and the lamp turns red.
            try
            {
                // ── Write-through: action → DB → mirror + refresh ─────────
                // Page   = PageCombo value (1-based)
                // Slot   = SlotCombo value (0-based)
                // Format = the focused container's format tag
                _gridShortcutManager.Assign(
                    page:    pageNum,
                    slot:    slotIdx,
                    clipId:  clipId,
                    formatTag: _focusedContainer.Format.Tag(),
                    title:   _focusedContainer.CurrentTitle,
                    summary: _focusedContainer.CurrentSummary);

                char letter = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ"[slotIdx];
                var okMsg = $"PSA assign: clip #{clipId} ({formatTag}) → Page {pageNum:D2} / Slot {letter}"
                         + (string.IsNullOrWhiteSpace(_focusedContainer.CurrentTitle)
                            ? "" : $" — '{_focusedContainer.CurrentTitle}'");
                Logger.Log("[PSA] " + okMsg);
                StatusStrip.Text = okMsg;

                // Mirror into the on-screen grid if that page is displayed, then
                // re-read the page so the queues and the grid reflect SQLite immediately.
                if (_ui.GridPageIndex + 1 == pageNum && slotIdx >= 0 && slotIdx < _gridButtons.Count)
                {
                    var btn = _gridButtons[slotIdx];
                    btn.Format = _focusedContainer.Format.Tag();
                    btn.AssignedTitle = _focusedContainer.CurrentTitle;
                    btn.AssignedSummary = _focusedContainer.CurrentSummary;
                    btn.AssignedDate = DateTime.UtcNow;
                    btn.ClickCount = 1;
                    btn.IsAssigned = true;
                }
                // The refresh runs before RepaintGrid, which re-reads all shortcuts for the
                // displayed page and overlays them.
                _gridShortcutManager.RefreshForPage(pageNum);

                // ── Snap the page editor to the page just assigned, the slot editor to the first slot ──
                PageCombo.SelectedItem = pageNum;            // 1-based DB page
                // The slot editor is only reset when it has items to select.
                if (SlotCombo.Items.Count > 0)
                    SlotCombo.SelectedIndex = 0;             // 0-based

                // Log to history so it shows in the Page queue / Map queue
                PushHistoryQueue(pageNum, slotIdx, _focusedContainer.Format.Tag(),
                    _focusedContainer.CurrentTitle, _focusedContainer.CurrentSummary);

                RepaintGrid();

                // The toast shows the 0-based slot number, while the status line shows the slot
                // letter.
                ShowToast($"Assigned {_focusedContainer.Format.Tag()} → Page {pageNum:D2}, Slot {slotIdx}");
                Lamp.Background = Brushes.Green;
            }
            catch (Exception ex)
            {
                Logger.Log($"Assign failed: {ex.Message}");
                ShowToast($"Assignment failed: {ex.Message}");
                Lamp.Background = Brushes.Red;
            }
        }

        private void AllMappingsCmb_ItemMouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            try
            {
                // Hovering shows the entry's summary. A null summary clears the text, and any
                // failure is ignored, so hovering never interrupts the list.
                if (sender is ComboBoxItem cbi && cbi.DataContext is QueueEntry entry)
                {
                    CommentsDisplay.Text = entry.Summary ?? "";
                }
            }
            catch { }
        }

        private void RecentClicksCmb_ItemMouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            try
            {
                if (sender is ComboBoxItem cbi && cbi.DataContext is QueueEntry entry)
                {
                    CommentsDisplay.Text = entry.Summary ?? "";
                }
            }
            catch { }
        }


        private void ClearSlotButton_Click(object sender, RoutedEventArgs e)
        {
            // ── Read current page + slot from editable boxes ──────────────
            int pageNum  = GetCurrentPage1Based();
            // Slot is 0-based (0–35); letter = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ"[slotIdx] — never apply +1/-1.
            int slotIdx  = GetCurrentSlot0Based();

            // ── Find format from grid tile at that slot ───────────────────
            string clearedFormat = "TXT";
            // The format to clear is taken from the displayed tile. If the slot index has no tile,
            // TXT is used. That format is passed to ClearSlot.
            if (slotIdx >= 0 && slotIdx < _gridButtons.Count)
                clearedFormat = _gridButtons[slotIdx].Format;

            // The modulo keeps the index inside the 36 letters, so slot 36 would be labelled '0'.
            char slotChar = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ"[slotIdx % 36];

            // ── Ask user before clearing ──
            var dialogResult = KolateMessageBox.Show(
                $"Clear {clearedFormat} assignment at Page {pageNum}, Slot {slotIdx}?",
                "Confirm Clear",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Question);

            // Any answer other than Yes, including closing the box, cancels and leaves the
            // database untouched.
            if (dialogResult != System.Windows.MessageBoxResult.Yes)
            {
                Logger.Log($"[PSA] Clear Slot cancelled: Page {pageNum:D2} / Slot {slotChar} ({clearedFormat})");
                StatusStrip.Text = $"PSA Clear Slot cancelled: Page {pageNum:D2} / Slot {slotChar}.";
                return;
            }

            try
            {
                // ── Clear the slot via gridShortcutManager (write-through) ──────
                _gridShortcutManager.ClearSlot(pageNum, slotIdx, clearedFormat);

                Logger.Log($"[PSA] Clear Slot: Page {pageNum:D2} / Slot {slotChar} ({clearedFormat}) cleared");
                StatusStrip.Text = $"PSA cleared: Page {pageNum:D2} / Slot {slotChar} ({clearedFormat}) — slot is now free.";

                // ── Mirror into visible grid if this page is displayed ──────
                if (_ui.GridPageIndex + 1 == pageNum && slotIdx >= 0 && slotIdx < _gridButtons.Count)
                {
                    var btn = _gridButtons[slotIdx];
                    btn.FormatColor = Brushes.LightGray;
                    btn.AssignedTitle = "";
                    btn.AssignedSummary = "";
                    // DateTime.MinValue marks the tile as having no assignment date.
                    btn.AssignedDate = DateTime.MinValue;
                    btn.ClickCount = 1;
                    btn.Format = "TXT";
                    btn.IsAssigned = false;
                }

                // ── Re-read the grid from SQLite so the queues and grid reflect the clear ─
                _gridShortcutManager.RefreshForPage(pageNum);

                // ── Sync the page editor to the page just cleared, the slot editor to the first slot ──
                PageCombo.SelectedItem = pageNum;
                if (SlotCombo.Items.Count > 0)
                    SlotCombo.SelectedIndex = 0; // 0-based — never use "slotIdx + 1" here.

                // RepaintGrid runs after the refresh and redraws the whole page, so the mirrored
                // tile values above only show until this repaint.
                RepaintGrid();

                ShowToast($"Cleared page {pageNum}, slot {slotIdx}");
            }
            catch (Exception ex)
            {
                Logger.Log($"Clear slot error: {ex.Message}");
                ShowToast($"Clear failed: {ex.Message}");
            }
        }

        /// <summary>Recently Clicked list only — clicking an entry navigates the grid to that page/slot.</summary>
        private void RecentClicksCmb_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // This mirrors AllMappingsCmb_SelectionChanged: the entry's Page is 1-based and
            // clamped to the first page, then the tile is clicked after the repaint.
            if (RecentClicksCmb.SelectedItem is not QueueEntry entry) return;
            _ui.GridPageIndex = Math.Max(0, entry.Page - 1);
            OnPropertyChanged(nameof(GridPageLabel));
            UpdateGridPage();
            if (entry.Slot >= 0 && entry.Slot < _gridButtons.Count)
                _gridButtons[entry.Slot].RaiseGridClicked();
        }

        // ── Image editor (PNG / BMP / JPEG) ──────────────────────────────────

        // ── Why Edit is (not) possible for the current On Top container ─
        //    Surfaces the real failure reason instead of a silent "nothing happens",
        //    and edits in place when the stored file exists.
        private string ResolveImageFile(FENVETIA.Core.Capture.ClipboardPayload p, string fmt, out string why)
        {
            // Default reason when no candidate path is set. Each rejected candidate replaces it,
            // so the reason returned is the one from the last candidate tried.
            why = "This entry has no stored picture file.";
            try
            {
                // The payload's own path is tried before _currentClipPath, and the first one that
                // passes every check wins.
                foreach (var cand in new[] { p.FilePath, _currentClipPath })
                {
                    if (string.IsNullOrWhiteSpace(cand)) continue;
                    // The stored path is fixed up before the existence check, so the check and the
                    // returned path both use the adjusted form.
                    var path = FENVETIA.Core.Config.DataRoot.FixPath(cand);
                    if (!System.IO.File.Exists(path))
                    {
                        why = "The stored picture file is missing:\n" + cand;
                        continue;
                    }
                    // The format derived with the declared format and the one derived from the
                    // path alone must both equal fmt.
                    if (ImageCodec.FormatOf(fmt, path) != fmt ||
                        ImageCodec.FormatOf(null, path) != fmt)
                    {
                        why = $"The stored file is not a {fmt} file:\n{path}";
                        continue;
                    }
                    // Kolate NEVER writes to a file outside its own store. Entries for
                    // "file copy" clips can point at the original file on disk (source).
                    if (!ClipboardSafe.IsPathInOwnStore(path))
                    {
                        why = "This entry points to a picture OUTSIDE Kolate's store " +
                              "(an older save of a copied file):\n" + path + "\n" +
                              "Kolate never edits your own files. Copy the picture again and " +
                              "press Save CB to get an editable entry.";
                        continue;
                    }
                    return path;
                }
            }
            catch (Exception ex) { why = "The picture file could not be checked: " + ex.Message; }
            // An empty string means there is no editable file. Callers test Length == 0.
            return "";
        }

        private FrameworkElement WrapEditableImage(FrameworkElement view, FENVETIA.Core.Capture.ClipboardPayload p, string fmt)
        {
            // Every image entry keeps the New Pg control next to Edit, editable or not.
            string why;
            var file = ResolveImageFile(p, fmt, out why);

            // ❶ No editable file — same buttons, but Edit is DISABLED + tooltip = the reason.
            if (file.Length == 0)
            {
                FENVETIA.Core.Utils.Logger.Log("[ImgEdit] Edit not available for this " + fmt + " page - " + why.Replace("\n", " "));
                var grid = new Grid { Children = { view } };
                var editOff = new Button
                {
                    Content = MakeIconText("\uE70F", "Edit"),
                    Padding = new Thickness(8, 1, 8, 1), Margin = new Thickness(0, 4, 6, 0),
                    HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
                    IsEnabled = false,
                    ToolTip = "Edit is not available for this entry|" + why.Replace("\n", "|"),
                };
                // WPF does not show tooltips on disabled controls by default. This makes the
                // reason visible.
                ToolTipService.SetShowOnDisabled(editOff, true);
                AutomationProperties.SetAutomationId(editOff, "ImgEditUnavailable");
                var stackOff = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment   = VerticalAlignment.Top,
                    Margin              = new Thickness(0, 4, 6, 0),
                };
                // Inside the stack the button takes only a left gap. The outer offset is on the
                // stack.
                editOff.Margin              = new Thickness(4, 0, 0, 0);
                editOff.HorizontalAlignment = HorizontalAlignment.Left;
                editOff.VerticalAlignment   = VerticalAlignment.Center;
                // New Pg is added first, so it sits to the left of Edit.
                stackOff.Children.Add(MakeNewPictureButton(p, fmt));
                stackOff.Children.Add(editOff);
                grid.Children.Add(stackOff);
                return grid;
            }

            var container = new Grid();
            container.Children.Add(view);

            var stack = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment   = VerticalAlignment.Top,
                Margin              = new Thickness(0, 4, 6, 0),
            };

            var editBtn = new Button
            {
                Content   = MakeIconText("\uE70F", "Edit"),
                Padding   = new Thickness(8, 1, 8, 1),
                Margin    = new Thickness(4, 0, 0, 0),
                ToolTip   = $"Edit this picture ({fmt})|Rotate, flip, crop, resize, adjust, draw" +
                            (fmt == "GIF" ? ", edit frames" : "") +
                            "|Saving overwrites the entry - the first original is always kept",
            };
            // The click uses the file resolved when the view was built.
            editBtn.Click += (_, __) => OpenImageEditor(file, fmt);
            AutomationProperties.SetAutomationId(editBtn, "ImgEditButton");

            // New Picture: New Pg + chevron (size & background), left of Edit.
            stack.Children.Add(MakeNewPictureButton(p, fmt));
            stack.Children.Add(editBtn);

            // "Original" restore lives right next to Edit — only while a parked original exists.
            if (OriginalStore.HasOriginal(file))
            {
                var origBtn = new Button
                {
                    Content = MakeIconText("\uE777", "Original"),
                    Padding = new Thickness(8, 1, 8, 1), Margin = new Thickness(4, 0, 0, 0),
                    ToolTip = "Restore the original picture (as it was first saved)",
                };
                origBtn.Click += (_, __) =>
                {
                    // Only an explicit Yes restores the original.
                    if (KolateMessageBox.Show(this,
                        "Put the ORIGINAL picture back?\n\n" +
                        "Every edit made to this entry is replaced by the picture as it was first saved.",
                        "Restore original", MessageBoxButton.YesNo, MessageBoxImage.Question)
                        == MessageBoxResult.Yes)
                        RestoreOriginalImage(file, fmt);
                };
                AutomationProperties.SetAutomationId(origBtn, "ImgRestoreButton");
                stack.Children.Add(origBtn);
            }

            container.Children.Add(stack);
            return container;
        }

        // ── The "New picture" control: New Pg + a chevron dropdown ────────────
        // New Pg  and  ▾   — drop them in wherever a fresh picture is wanted.
        // The chevron picks the new page's size and background; the choice is
        // remembered for the next New Pg.
        private FrameworkElement MakeNewPictureButton(FENVETIA.Core.Capture.ClipboardPayload p, string fmt)
        {
            // Actual pixel dimensions of the picture being edited, read from p.Bytes;
            // both stay 0 when the bitmap can't be decoded.
            int  imgW = 0, imgH = 0;
            try
            {
                if (p.Bytes is { Length: > 0 })
                {
                    using var ms = new System.IO.MemoryStream(p.Bytes);
                    var dec = BitmapDecoder.Create(ms, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);
                    imgW = dec.Frames[0].PixelWidth;
                    imgH = dec.Frames[0].PixelHeight;
                }
            }
            catch { imgW = imgH = 0; }

            // Blank Entry is offered for PNG and GIF only.
            bool canClear = fmt is "PNG" or "GIF";
            var newPg = new Button
            {
                Content   = MakeIconText("\uE710", "New Pg"),   // E710 '+' — a NEW PAGE, not an edit
                Padding   = new Thickness(8, 1, 6, 1),
                Margin    = new Thickness(4, 0, 0, 0),
            };
            AutomationProperties.SetAutomationId(newPg, "ImgNewPageButton");
            RefreshNewPictureReadout();
            newPg.Click += (_, __) =>
            {
                // Size and background are read when clicked, so the latest chevron choice applies
                // to every New Pg button.
                if (!ImageEditor.NewPage(this, p, fmt, _newPicSize, _newPicBg))
                    KolateMessageBox.Show(this,
                        "Unable to create a new page 😞  The picture could not be rebuilt.",
                        "New page");
            };

            // The chevron gets symmetric padding so it sits centred in its button.
            var more = new Button
            {
                Content = new TextBlock { Text = "▾", FontSize = 11, VerticalAlignment = VerticalAlignment.Center },
                Padding = new Thickness(5, 1, 5, 1), Margin = new Thickness(1, 0, 0, 0),
                ToolTip = "New page size and background|The choice is remembered for the next New Pg",
            };
            AutomationProperties.SetAutomationId(more, "ImgNewPageMore");
            AutomationProperties.SetName(more, "New page options");
            // The chevron's size and background menu (MakeNewPictureMenu_Click), for this picture.
            NewPictureBar_More = more; EmojiModeButton = newPg; CanvasFormat = fmt; _canvasSize = (imgW, imgH);
            MakeNewPictureMenu_Click(more, null);

            return new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Children    = { newPg, more },
            };
        }
    }
}
