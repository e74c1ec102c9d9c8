using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.IO;
using System.Windows.Media;
using System.Text.Json;

using FENVETIA.Core.Config;

namespace FENVETIA.UI.Dialogs
{
    /// <summary>Non-modal window listing one Inspector page's sound labels with an inline editable name per sound; Enter
    /// (or the per-row commit button) runs the same real-time rename path the Inspector's U button uses.</summary>
    public sealed class InspectorListWindow : Window
    {
        private readonly string _formatTag;
        private readonly Func<int, List<(int Slot, string Label, bool Missing, string Skin)>> _loadLabels;
        private readonly Func<int, string> _getTitle;
        private readonly Func<int, int, string, string> _renameOp;
        private readonly string _layoutKey;          // shared-shelf id
        private ScrollViewer _scroll;                // viewport grows only to the 95% work-area cap
        private List<int> _allPages;                 // non-null = "Show All" mode (scrollable, ~2 pages tall)
        private readonly Action _closeAllOp;         // nullable: close every open sound-label window (launcher op)
        private readonly Action _showAllOp;          // nullable: close all + show ALL pages at once (launcher op)
        private readonly Func<int, int, bool> _getChecked;            // nullable: read a tile's selection check
        private readonly Action<int, int, bool> _setChecked;          // nullable: write it (toggle/tick/untick)
        private readonly Action<IReadOnlyList<(int Page, int Tile)>, bool> _setCheckedBatch;   // nullable: atomic multi-tile tick
        private readonly Func<IReadOnlyList<(int Page, int Tile)>, HashSet<(int, int)>> _getCheckedBatch; // nullable: batched
        /// <summary>
        /// -1 means no page has been shown yet.
        /// </summary>
        private int _page = -1;
        private int _visibleRowTarget = 32;          // rows for a normal page (double for Show All)
        private readonly StackPanel _rowsHost = new StackPanel { Margin = new Thickness(6) };
        private readonly TextBlock _header = new TextBlock { FontWeight = FontWeights.Bold, FontSize = 14,
            Margin = new Thickness(8, 6, 8, 2) };
        private readonly TextBlock _status = new TextBlock { Margin = new Thickness(8, 2, 8, 6),
            Foreground = new SolidColorBrush(Color.FromRgb(64, 64, 64)) };

        public InspectorListWindow(string formatTag,
            Func<int, List<(int Slot, string Label, bool Missing, string Skin)>> loadLabels,
            Func<int, string> getTitle,
            Func<int, int, string, string> renameOp,
            string layoutKey = "inspectorlist",
            Action closeAllOp = null,
            Action showAllOp = null,
            Func<int, int, bool> getChecked = null,
            Action<int, int, bool> setChecked = null,
            Action<IReadOnlyList<(int Page, int Tile)>, bool> setCheckedBatch = null,
            Func<IReadOnlyList<(int Page, int Tile)>, HashSet<(int, int)>> getCheckedBatch = null)
        {
            _formatTag = formatTag ?? "";
            _getChecked = getChecked;
            _setChecked = setChecked;
            _setCheckedBatch = setCheckedBatch;
            _getCheckedBatch = getCheckedBatch;
            _loadLabels = loadLabels;
            _getTitle = getTitle;
            _renameOp = renameOp;
            _closeAllOp = closeAllOp;
            _showAllOp = showAllOp;
            // A blank key falls back to the same default as the parameter.
            _layoutKey = string.IsNullOrWhiteSpace(layoutKey) ? "inspectorlist" : layoutKey;
            Title = "Sound Labels — " + _formatTag;
            Width = 560;
            Height = 520;
            MinWidth = 360;
            MinHeight = 240;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            // Layout persistence comes from the shared shelf. Intentionally kept the end of the window ctor (after the
            // Content is set) so the restored geometry overrides the defaults above. If the key was never seeded the
            // legacy layout file restores the layout exactly as before.

            DockPanel panel = new DockPanel();

            _header.SetValue(DockPanel.DockProperty, Dock.Top);
            panel.Children.Add(_header);

            // Close All + Show All + the list's own Tick All/Untick All (each matching the launcher/drop-screen
            // buttons of the same name)
            if (_closeAllOp != null || _showAllOp != null || (_getChecked != null && _setChecked != null))
            {
                StackPanel topRow = new StackPanel { Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(8, 4, 8, 8) };
                if (_getChecked != null && _setChecked != null)
                {
                    Button tickAll = new Button { Content = "Tick All", Width = 78, Height = 26,
                        Margin = new Thickness(0, 0, 6, 0),
                        ToolTip = "Tick every tile shown here (this page, or every page in Show All). Immediate — " +
                            "same selection as the page checkboxes." };
                    tickAll.Click += (_, __) => TickAll(true);
                    Button untickAll = new Button { Content = "Untick All", Width = 90, Height = 26,
                        Margin = new Thickness(0, 0, 12, 0),
                        ToolTip = "Untick every tile shown here (this page, or every page in Show All). Immediate." };
                    untickAll.Click += (_, __) => TickAll(false);
                    topRow.Children.Add(tickAll);
                    topRow.Children.Add(untickAll);
                }
                Button closeAll = new Button { Content = "Close All", Width = 90, Height = 26,
                    Margin = new Thickness(0, 0, 6, 0),
                    ToolTip = "Close EVERY open sound-label window for this Inspector at once." };
                // Exceptions from the launcher ops are swallowed, so a button click cannot take
                // down the window.
                closeAll.Click += (_, __) => { try { _closeAllOp?.Invoke(); } catch { } };
                Button showAll = new Button { Content = "Show All", Width = 90, Height = 26,
                    ToolTip = "Close every open label window, then open ONE scrollable window listing every page's " +
                        "labels together (sized to show about double a page's rows; scroll for the rest)." };
                showAll.Click += (_, __) => { try { _showAllOp?.Invoke(); } catch { } };
                // Both buttons are always built but only added when their op exists.
                if (_closeAllOp != null) topRow.Children.Add(closeAll);
                if (_showAllOp != null) topRow.Children.Add(showAll);
                // Earlier bottom-docked children sit outermost. This row is added before _status,
                // so it lands below the status line at the very bottom.
                topRow.SetValue(DockPanel.DockProperty, Dock.Bottom);
                panel.Children.Add(topRow);
            }

            _status.SetValue(DockPanel.DockProperty, Dock.Bottom);
            panel.Children.Add(_status);

            _scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _rowsHost };
            // Added last so the scroll viewer takes all the space the header, buttons and status
            // leave.
            panel.Children.Add(_scroll);

            Content = panel;

            // Restore a saved layout over the defaults; with no shared-shelf seed the legacy file applies.
            if (!FENVETIA.UI.Services.WindowLayoutPersistence.Attach(this, _layoutKey))
                LegacyRestoreLayout();
            // The earlier FitHeightToRows calls return early while IsLoaded is false; this runs
            // once the window is loaded.
            Loaded += (_, __) => FitHeightToRows(); // grow once, then free resize (the saved layout wins if present)
        }

        /// <summary>Show the labels of one Inspector page. Re-invoking on the same page refreshes the list in place.</summary>
        public void ShowForPage(int page)
        {
            // Clearing _allPages leaves Show All mode.
            _allPages = null;
            _page = page;
            RefreshLabels();
        }

        /// <summary>"Show All" mode: every page in <paramref name="pages"/> (non-empty ones only), page header over
        /// its rows, grouped. <paramref name="visibleRowTarget"/> sizes the viewport (double the window's page size).</summary>
        public void ShowForAllPages(List<int> pages, int visibleRowTarget)
        {
            // A null list still enters Show All mode, because a non-null _allPages is the mode
            // flag.
            _allPages = pages ?? new List<int>();
            // The row target has a floor of 8; a target of 3 becomes 8.
            _visibleRowTarget = Math.Max(8, visibleRowTarget);
            RefreshLabels();
        }

        public void RefreshLabels()
        {
            if (_allPages != null)
            {
                RefreshAllPages();
                return;
            }
            // With no page chosen the window stays blank.
            if (_page <= 0)
                return;
            string title = "";
            try { title = _getTitle.Invoke(_page) ?? ""; } catch { }
            _header.Text = string.IsNullOrWhiteSpace(title)
                ? $"Page {_page} — every sound label"
                : $"Page {_page} — '{title}'";

            // The rows are cleared before loading, so a failing loader shows the empty message,
            // never stale rows.
            _rowsHost.Children.Clear();
            List<(int Slot, string Label, bool Missing, string Skin)> labels;
            try { labels = _loadLabels.Invoke(_page) ?? new List<(int, string, bool, string)>(); }
            catch { labels = new List<(int, string, bool, string)>(); }

            if (labels.Count == 0)
            {
                _rowsHost.Children.Add(new TextBlock { Text = "This page has no sounds.",
                    Margin = new Thickness(2, 8, 2, 8) });
                _status.Text = "";
                return;
            }

            // One batched read for the whole page, rather than one per row.
            HashSet<(int, int)> selNow = ResolveChecked(labels.Select(r => (_page, r.Slot)).ToList());
            foreach (var row in labels)
            {
                var (slot, label, missing, skin) = row;
                _rowsHost.Children.Add(BuildRow(_page, slot, label, missing, skin, selNow.Contains((_page, slot))));
            }
            _status.Text = $"{labels.Count} label(s). Enter or U commits a rename immediately.";
            FitHeightToRows();
        }

        /// <summary>All-pages variant: a page-title header line above each page's rows; ONE scrollable window.</summary>
        private void RefreshAllPages()
        {
            _header.Text = "ALL pages — every sound label (scroll for more)";
            _rowsHost.Children.Clear();
            var data = new List<(int Page, string Title, List<(int Slot, string Label, bool Missing, string Skin)> Rows)>();
            var pairs = new List<(int, int)>();
            foreach (int pg in _allPages)
            {
                List<(int Slot, string Label, bool Missing, string Skin)> rows;
                try { rows = _loadLabels.Invoke(pg) ?? new List<(int, string, bool, string)>(); }
                catch { rows = new List<(int, string, bool, string)>(); }
                // Pages with no rows get no header line at all.
                if (rows.Count == 0)
                    continue;
                string t = "";
                try { t = _getTitle.Invoke(pg) ?? ""; } catch { }
                data.Add((pg, t, rows));
                foreach (var r in rows)
                    pairs.Add((pg, r.Slot));
            }
            // Pairs from every page are gathered first, so ResolveChecked runs once for all of
            // them.
            HashSet<(int, int)> selNow = ResolveChecked(pairs);

            int shown = 0;
            foreach (var (pg, t, rows) in data)
            {
                _rowsHost.Children.Add(new TextBlock
                {
                    Text = string.IsNullOrWhiteSpace(t) ? $"— Page {pg} —" : $"— Page {pg}: {t} —",
                    FontWeight = FontWeights.Bold,
                    Foreground = new SolidColorBrush(Color.FromRgb(48, 80, 112)),
                    Margin = new Thickness(2, 10, 2, 2)
                });
                foreach (var row in rows)
                {
                    var (slot, label, missing, skin) = row;
                    _rowsHost.Children.Add(BuildRow(pg, slot, label, missing, skin, selNow.Contains((pg, slot))));
                    shown++;
                }
            }
            if (shown == 0)
                _rowsHost.Children.Add(new TextBlock { Text = "No sounds on any page.",
                    Margin = new Thickness(2, 8, 2, 8) });
            // The page count covers every requested page, including ones skipped above for having
            // no rows.
            _status.Text = $"{shown} label(s) across {_allPages.Count} page(s). Enter or U commits a rename immediately.";
            SizeViewportToTarget();
        }

        /// <summary>One grid-style row: slot (skin-coloured) + editable label + its own commit button. The rename
        /// and selection callbacks carry the row's page explicitly, so a tile's selection is addressed by its
        /// GLOBAL (page, tile) key — correct in both this window's modes (single page / every page).</summary>
        private DockPanel BuildRow(int rowPage, int slot, string label, bool missing, string skin, bool isChecked)
        {
            DockPanel row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
            int rowPageLocal = rowPage; // capture the ROW's page for the lambdas (not whatever _page has become)
            var slotBox = new TextBlock { Text = slot.ToString(), Width = 26, TextAlignment = TextAlignment.Right,
                FontWeight = FontWeights.Bold,
                Foreground = missing ? FgMissing : Brushes.Black,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0),
                ToolTip = missing
                    ? $"Slot {slot} — the sheet lists this sound but the file is MISSING from disk."
                    : $"Slot {slot}" };
            // Skin colour: only an actually-skinned window shows it, exactly like the Inspector/grid slot fields
            if (!string.IsNullOrWhiteSpace(skin)
                && FENVETIA.UI.Controls.SkinColors.Accent.TryGetValue(skin, out string accentHex))
            {
                // Each accent string must be one ColorConverter accepts, such as "#RRGGBB". There
                // is no catch around this call.
                Color ac = (Color)ColorConverter.ConvertFromString(accentHex);
                slotBox.Background = new SolidColorBrush(ac);
                slotBox.Padding = new Thickness(0, 2, 3, 2);
                if (!missing)
                    slotBox.Foreground = (0.299 * ac.R + 0.587 * ac.G + 0.114 * ac.B) < 140
                        ? Brushes.White : Brushes.Black;
            }
            slotBox.SetValue(DockPanel.DockProperty, Dock.Left);
            row.Children.Add(slotBox);
            // The per-tile selection check (same control in every window): the explicit, universal way to select.
            if (_getChecked != null && _setChecked != null)
            {
                int chkPage = rowPage, chkSlot = slot;
                CheckBox pick = new CheckBox
                {
                    IsChecked = isChecked,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 6, 0),
                    ToolTip = "Tick = this tile is selected (the same selection Save CB, Play Selected and the " +
                              "L|R stereo pair use). Immediate."
                };
                pick.Click += (s2, e2) =>
                {
                    // Click fires after the toggle, so IsChecked already holds the new state. If
                    // the setter throws, the box keeps that state until the next refresh rebuilds
                    // it from the store.
                    try { _setChecked.Invoke(chkPage, chkSlot, pick.IsChecked == true); } catch { }
                    UpdateSelCount();
                };
                pick.SetValue(DockPanel.DockProperty, Dock.Left);
                row.Children.Add(pick);
            }

            int slotLocal = slot;
            TextBox text = new TextBox { Text = label ?? "", Height = 24, VerticalContentAlignment = VerticalAlignment.Center,
                ToolTip = "Edit the label, then press Enter (or the U button) to commit the rename to the sheet " +
                          "and the database — real time, exactly like the Inspector row's own U button." };
            Button uBtn = new Button { Content = "U", Width = 26, Height = 24, FontWeight = FontWeights.Bold,
                Margin = new Thickness(4, 0, 0, 0),
                ToolTip = "Commit this row's edited label (sheet + database, real time)." };
            // The unedited state is the Button's DEFAULT look; it turns red only once the label is edited.
            uBtn.SetValue(DockPanel.DockProperty, Dock.Right);
            // Any edit turns the button red, even one back to the original text. Only a successful
            // commit or a rebuild clears it.
            text.TextChanged += (s, e) => uBtn.Background = Brushes.Red; // an edit not yet committed
            text.PreviewKeyDown += (s, e) =>
            {
                if (e.Key == System.Windows.Input.Key.Enter)
                {
                    Commit(rowPageLocal, slotLocal, text, uBtn);
                    // Marking Enter handled stops it from reaching further handlers.
                    e.Handled = true;
                }
            };
            uBtn.Click += (s, e) => Commit(rowPageLocal, slotLocal, text, uBtn);
            row.Children.Add(uBtn);
            // The text box is added last because a DockPanel's last child fills the remaining
            // width; adding it before the U button would leave the button squeezed after a
            // stretched box.
            row.Children.Add(text);
            return row;
        }

        private bool SafeGetChecked(int page, int slot)
        {
            // A missing getter or one that throws both read as unticked.
            try { return _getChecked?.Invoke(page, slot) == true; } catch { return false; }
        }

        /// <summary>Bulk read of the ticked set for a batch of (page,tile) pairs — ONE call when the host
        /// provided a batcher; otherwise one read per tile.</summary>
        private HashSet<(int, int)> ResolveChecked(IReadOnlyList<(int Page, int Tile)> pairs)
        {
            // Without the single-tile getter nothing counts as ticked, even when a batcher was
            // supplied.
            if (_getChecked == null)
                return new HashSet<(int, int)>();
            if (_getCheckedBatch != null)
            {
                // A null from the batcher means nothing is ticked. A throw instead falls through
                // to one read per tile.
                try { return _getCheckedBatch.Invoke(pairs) ?? new HashSet<(int, int)>(); }
                catch { }
            }
            var set = new HashSet<(int, int)>();
            foreach (var p in pairs)
                if (SafeGetChecked(p.Page, p.Tile))
                    set.Add(p);
            return set;
        }

        /// <summary>(page, tile) pairs of the tiles this window currently shows: the open page, or every
        /// page in "Show All" (what a bulk tick switch applies to — exactly what you see).</summary>
        private IEnumerable<(int Page, int Tile)> ShownRows()
        {
            // _page starts at -1, so before ShowForPage there are no shown rows.
            List<int> pages = _allPages ?? (_page > 0 ? new List<int> { _page } : new List<int>());
            foreach (int pg in pages)
            {
                List<(int Slot, string Label, bool Missing, string Skin)> rows;
                try { rows = _loadLabels.Invoke(pg) ?? new List<(int, string, bool, string)>(); }
                catch { rows = new List<(int, string, bool, string)>(); }
                foreach (var row in rows)
                    yield return (pg, row.Slot);
            }
        }

        /// <summary>Ticks or unticks every tile shown here (all pages in "Show All") — the same per-tile toggle as
        /// clicking each checkbox. Immediate; serves the Tick All / Untick All buttons.</summary>
        private async void TickAll(bool on)
        {
            // Either setter is enough here, although the Tick All and Untick All buttons only
            // exist when the getter and single setter are both present.
            if (_setChecked == null && _setCheckedBatch == null)
                return;
            var order = new List<int>();
            var map = new Dictionary<int, List<int>>();
            foreach (var (pg, tile) in ShownRows())
            {
                // order keeps pages in first-seen order, so progress follows the display order.
                // map groups each page's tiles.
                if (!map.TryGetValue(pg, out var l)) { l = new List<int>(); map[pg] = l; order.Add(pg); }
                l.Add(tile);
            }
            int total = order.Sum(pg => map[pg].Count);
            string verb = on ? "Ticking" : "Unticking";
            if (total == 0)
            {
                _status.Text = on ? "Nothing to tick." : "Nothing to untick.";
                return;
            }
            var all = new List<(int Page, int Tile)>(total);
            try
            {
                Helpers.ToastService.ShowSticky($"{verb}… 0 of {total} tile(s)");
                // On the UI thread, Yield posts the rest of this method back to the dispatcher,
                // which gets a chance to render the toast first. The per-page yield below does the
                // same for each progress update.
                await System.Threading.Tasks.Task.Yield(); // let the toast come up before the build
                int done = 0, pageNo = 0;
                foreach (int pg in order)
                {
                    pageNo++;
                    foreach (int tile in map[pg])
                        all.Add((pg, tile));
                    done += map[pg].Count;
                    Helpers.ToastService.UpdateSticky($"{verb}… page {pageNo}/{order.Count} · {done} of {total} tile(s)");
                    await System.Threading.Tasks.Task.Yield();
                }
                // The batch setter makes one call for all tiles. In the per-tile fallback each
                // failure is swallowed, so one bad tile does not stop the rest.
                if (_setCheckedBatch != null)
                {
                    try { _setCheckedBatch.Invoke(all, on); } catch { }
                }
                else
                {
                    foreach (var (pg, tile) in all)
                        try { _setChecked.Invoke(pg, tile, on); } catch { }
                }
            }
            finally { Helpers.ToastService.ClearSticky(); }

            // Checkboxes carry the state read when they were built, so the rows are rebuilt to
            // show the new ticks.
            if (_allPages != null) RefreshAllPages(); else RefreshLabels();
            Helpers.ToastService.ShowSuccess(on ? $"All {total} tile(s) ticked." : $"Unticked {total} tile(s).");
            _status.Text = on ? $"Ticked all {total} tile(s) shown." : $"Unticked all {total} tile(s) shown.";
        }

        private void UpdateSelCount()
        {
            if (_getChecked == null)
                return;
            // ShownRows calls the loader again for each page rather than reading the rows on
            // screen.
            var shown = ShownRows().ToList();
            var sel = ResolveChecked(shown); // one batch, not a read per tile
            _status.Text = $"{sel.Count} of {shown.Count} tile(s) ticked.";
        }

        /// <summary>Grow the window once so all rows ~fit without scrolling — kept under the 95% work-area cap,
        /// after which the rows scroll. Single pass, no-op when the content already fits.</summary>
        private void FitHeightToRows()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    // Checked when the posted action runs, because the mode can change between
                    // posting and running.
                    if (_allPages != null) return; // Show All is sized by SizeViewportToTarget
                    if (!IsLoaded || _scroll == null || _rowsHost.Children.Count == 0) return;
                    _scroll.UpdateLayout();
                    if (_scroll.ActualHeight <= 0) return;
                    // 28 is the per-row height also used by SizeViewportToTarget, here as slack.
                    // With rows at 700, viewport at 450 and Height at 520, overflow is 278 and the
                    // wanted height is 798. That is capped at 95% of the work area, e.g. 988 on a
                    // 1040 work area.
                    double overflow = _rowsHost.ActualHeight + 28 - _scroll.ActualHeight;
                    if (overflow <= 0) return;
                    double maxH = SystemParameters.WorkArea.Height * 0.95;
                    double want = Math.Min(Height + overflow, maxH);
                    // This only ever grows the window, so a window the user made taller keeps its
                    // size.
                    if (want > Height) Height = want;
                }
                catch { }
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>Show All: one-off, not-persisted height — the target row count when that fits under the
        /// 95% work-area cap; otherwise the cap, with a scrollbar.</summary>
        private void SizeViewportToTarget()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    if (!IsLoaded || _scroll == null) return;
                    _scroll.UpdateLayout();
                    // chrome is everything except the scroll viewer. With ActualHeight 520 and a
                    // viewport of 400, chrome is 120. A 64-row target then wants 120 + 1792 =
                    // 1912, capped at 988 on a 1040 work area.
                    double chrome = Math.Max(0, ActualHeight - _scroll.ActualHeight);
                    double want = chrome + _visibleRowTarget * 28;
                    double maxH = SystemParameters.WorkArea.Height * 0.95;
                    // Unlike FitHeightToRows, this sets Height on every refresh and may shrink the
                    // window.
                    Height = Math.Min(want, maxH);
                }
                catch { }
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        private void Commit(int page, int slot, TextBox box, Button uBtn)
        {
            // The label is trimmed. An empty label is still passed on, and renameOp decides
            // whether to accept it.
            string newLabel = box.Text?.Trim() ?? "";
            string refused = null;
            // The rename contract is that null means accepted and any string is the refusal
            // reason. A thrown exception is treated as a refusal with its message. On refusal the
            // box keeps the edited text and the red button.
            try { refused = _renameOp.Invoke(page, slot, newLabel); }
            catch (Exception ex) { refused = ex.Message; }
            if (refused != null)
            {
                _status.Text = "Rename refused: " + refused;
                return;
            }
            // A null Background returns the button to its default style.
            uBtn.Background = null;
            _status.Text = $"Slot {slot} renamed to '{newLabel}' — sheet and database updated.";
            // The rebuild replaces every row, including this one, so box and uBtn leave the screen
            // after a successful commit.
            RefreshLabels(); // rebuild the rows from the updated sheet
        }

        // ── legacy layout file (CIMAdb\inspectorlist_layout.json under the app data folder) ──
        private static readonly Brush FgMissing = new SolidColorBrush(Color.FromRgb(176, 0, 0));
        private static string LayoutPath => System.IO.Path.Combine(AppPaths.AppData, "CIMAdb", "inspectorlist_layout.json");

        /// <summary>Pre-shelf layout restore — used only when the shared shelf holds none (the key is empty),
        /// so the old behaviour is exactly preserved.</summary>
        private bool LegacyRestoreLayout()
        {
            try
            {
                if (!File.Exists(LayoutPath)) return false;
                var s = JsonSerializer.Deserialize<LayoutState>(File.ReadAllText(LayoutPath));
                if (s == null) return false;
                // Stored sizes under 300 by 200 are ignored and the defaults stay. true is
                // returned even when nothing was applied.
                if (s.Width >= 300) Width = s.Width;
                if (s.Height >= 200) Height = s.Height;
                if (!double.IsNaN(s.Left) && !double.IsNaN(s.Top))
                {
                    double vx = SystemParameters.VirtualScreenLeft, vy = SystemParameters.VirtualScreenTop;
                    double vw = SystemParameters.VirtualScreenWidth, vh = SystemParameters.VirtualScreenHeight;
                    // The saved position is kept only if the point 100 right and 40 below its
                    // top-left lies on the virtual screen. With Left at -50 and the virtual screen
                    // starting at 0, the point is at 50 and passes.
                    if (s.Left + 100 >= vx && s.Left + 100 <= vx + vw && s.Top + 40 >= vy && s.Top + 40 <= vy + vh)
                    {
                        // Manual is required, or CenterOwner would override Left and Top when the
                        // window is shown.
                        WindowStartupLocation = WindowStartupLocation.Manual;
                        Left = s.Left;
                        Top = s.Top;
                    }
                }
                return true;
            }
            catch { }
            return false;
        }

        private sealed class LayoutState
        {
            /// <summary>
            /// NaN defaults mean a file without Left or Top leaves the window centred on its owner.
            /// </summary>
            public double Left { get; set; } = double.NaN;
            public double Top { get; set; } = double.NaN;
            public double Width { get; set; } = 560;
            public double Height { get; set; } = 520;
        }
    }
}
