/*
 * Shows a session's pages as rows of tile buttons and runs structural tile operations on them.
 * Every operation goes through a delegate injected by the host, which returns null on success or a
 * refusal message. After each change the window reads the pages again through loadPages. BuildRows
 * rebuilds the whole grid from a page model, and a DispatcherTimer steps through a list of
 * AnimFrame snapshots so the change can be watched one move at a time. Each row also carries a
 * title editor, page up/down moves, an editable combobox of tickable labels, and a U/P/A/S/C
 * control set that becomes Open/Copy/Close/Clear when the format tag is URL. Per-page ticked
 * labels, the last specified slot and the emphasis left by the last operation live in dictionaries
 * that outlast each rebuild; window size and position go to a JSON file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using FENVETIA.Core.Config;
using FENVETIA.Core.Utils;

namespace FENVETIA.UI.Dialogs
{
    /// <summary>
    /// Non-modal structural tool: a scrollable grid of page rows, each holding its tiles, with
    /// SOURCE / DESTINATION tile selection and the structural operations SWAP / REPLACE / DELETE /
    /// INSERT / INSERT-duplicate. Every structural action routes through the injected delegates; the
    /// window then re-reads the pages through loadPages. The window-local animation replays the
    /// structural result one tile at a time so the operator sees where every tile landed - the
    /// animation itself writes nothing.
    /// </summary>
    public partial class PagesInspectorWindow : Window
    {
        /// <summary>
        /// Plain white fills a tile that has content and light grey fills an empty slot;
        /// RepaintSelection falls back to the same pair when a cell has no recorded base colour.
        /// </summary>
        private static readonly Brush BgDefault = new SolidColorBrush(Color.FromRgb(255, 255, 255));
        private static readonly Brush BgEmpty = new SolidColorBrush(Color.FromRgb(238, 238, 238));
        /// <summary>
        /// Fill for the clicked SOURCE tile, used both by RepaintSelection and by the SrcSel style
        /// inside the animation frames.
        /// </summary>
        private static readonly Brush BgSource = new SolidColorBrush(Color.FromRgb(255, 179, 77));  // orange
        private static readonly Brush BgDest = new SolidColorBrush(Color.FromRgb(154, 230, 154));  // green
        /// <summary>
        /// Text colours for the emphasis left after an operation: the destination cell gets the
        /// source colour to show where the source landed, and a swapped source gets the destination
        /// colour.
        /// </summary>
        private static readonly Brush FgSource = new SolidColorBrush(Color.FromRgb(230, 126, 0));
        private static readonly Brush FgDest = new SolidColorBrush(Color.FromRgb(30, 140, 30));
        // A manually TICKED label turns PURPLE and bold.
        private static readonly Brush FgTicked = new SolidColorBrush(Color.FromRgb(128, 31, 176));
        /// <summary>
        /// MovePage draws the two exchanged rows in red in the first frame of the order-sequence
        /// animation and in green in the second.
        /// </summary>
        private static readonly Brush BorderRed = Brushes.Red;                                     // order-sequence frame while moving
        private static readonly Brush BorderGreen = new SolidColorBrush(Color.FromRgb(30, 140, 30));
        // Sheet slot declares a sound, file is ABSENT: render blank, but keep the tile usable for Swap / Insert / Delete.
        private static readonly Brush BgMissing = new SolidColorBrush(Color.FromRgb(251, 218, 218));
        /// <summary>
        /// A tile whose file is missing gets these text and border colours in BuildRows; its border
        /// is at least 2 px thick.
        /// </summary>
        private static readonly Brush FgMissing = new SolidColorBrush(Color.FromRgb(176, 0, 0));
        private static readonly Brush BorderMissing = new SolidColorBrush(Color.FromRgb(192, 48, 48));
        // P/A/S/C colours of the row that is playing.
        private static readonly Brush FgPlayOn = Brushes.Cyan;
        private static readonly Brush FgPauseOn = Brushes.White;
        private static readonly Brush FgStopOn = Brushes.Red;
        private static readonly Brush FgClearOn = Brushes.Red;
        private static readonly Brush FgIdle = Brushes.Black;

        /// <summary>
        /// Static, so every inspector window in the process shares this lock and their writes to
        /// the one layout file cannot overlap.
        /// </summary>
        private static readonly object _layoutLock = new object();

        /// <summary>
        /// One file shared by all instances, so the last window to save decides the size and
        /// position of the next one opened.
        /// </summary>
        private static string LayoutPath => Path.Combine(AppPaths.AppData, "CIMAdb", "inspector_layout.json");

        /// <summary>
        /// IsUrl compares this tag with "URL" to switch every row to link mode, and it is also part
        /// of the layout keys of the label windows.
        /// </summary>
        private readonly string _formatTag;
        /// <summary>
        /// The only delegate the constructor requires; every refresh of _pages goes through it, and
        /// a null result is treated as "no pages" or "keep the current pages", depending on the
        /// caller.
        /// </summary>
        private readonly Func<List<InspectorPageModel>> _loadPages;
        /// <summary>
        /// The structural delegates return null for success and a message for refusal; when one of
        /// them is null, the constructor disables its button.
        /// </summary>
        private readonly Func<InspectorTileRef, InspectorTileRef, string> _swapOp;
        private readonly Func<InspectorTileRef, InspectorTileRef, string> _replaceOp;
        private readonly Func<InspectorTileRef, string> _deleteOp;
        private readonly Func<InspectorTileRef, InspectorTileRef, bool, string> _insertOp;
        /// <summary>
        /// Title, page-move, rename and play follow the same rule: a non-null string is shown in
        /// the status line as a refusal, and the grid is only reloaded after a null result.
        /// </summary>
        private readonly Func<int, string, string> _applyTitleOp;
        private readonly Func<int, int, string> _movePageOp;
        private readonly Func<int, int, string, string> _renameTileOp;
        private readonly Func<int, List<int>, string> _playPageOp;
        private readonly Action _pausePlaybackOp;
        private readonly Action _stopPlaybackOp;
        private readonly Action _applyToPrimaryGrid;
        /// <summary>
        /// Called only when a label checkbox is clicked on the row that is currently playing; the
        /// third argument is true to silence that slot and false to let it rejoin.
        /// </summary>
        private readonly Action<int, int, bool> _muteTileOp;
        /// <summary>
        /// The four tick-state delegates are not used here; they are only handed on to every
        /// InspectorListWindow this window opens.
        /// </summary>
        private readonly Func<int, int, bool> _getCheckedOp;
        private readonly Action<int, int, bool> _setCheckedOp;
        private readonly Action<IReadOnlyList<(int, int)>, bool> _setCheckedBatchOp;
        private readonly Func<IReadOnlyList<(int, int)>, HashSet<(int, int)>> _getCheckedBatchOp;

        /// <summary>
        /// Public fields the host sets after construction; the Loaded handler shows the sound
        /// studio button only when a loader is set, and the click needs both.
        /// </summary>
        public Func<List<SsViewPage>> SsViewLoader;
        public Action<SsViewPage, int, FENVETIA.Core.Models.AudioTileSettings> SsViewWriter;
        /// <summary>
        /// Holds at most one open view; it is set back to null when that window closes.
        /// </summary>
        private SoundStudioViewWindow _ssView;

        /// <summary>
        /// The page whose playback was started with P. It is re-applied after each rebuild, and
        /// cleared by S, by C, and by EnterRow when another sound row is touched.
        /// </summary>
        private int? _activePlayRow;
        /// <summary>
        /// The row most recently touched; it is the first choice for the List popup and the sound
        /// studio view.
        /// </summary>
        private int? _lastTouchedPage;
        /// <summary>
        /// True while code, not the operator, writes a combobox's text, so the TextChanged handler
        /// does not turn the row's U button red.
        /// </summary>
        private bool _programmaticComboEdit;

        /// <summary>
        /// The page filter checkboxes; each Tag holds the page number as an int, and BuildRows
        /// reads ticked pages from them.
        /// </summary>
        private readonly List<CheckBox> _pageChecks = new List<CheckBox>();
        /// <summary>
        /// The pages as last read through _loadPages. Animation frames render other models, but
        /// this list stays the current state.
        /// </summary>
        private List<InspectorPageModel> _pages = new List<InspectorPageModel>();
        /// <summary>
        /// Cleared and refilled by every BuildRows, so it only holds the buttons now on screen;
        /// RepaintSelection recolours them in place.
        /// </summary>
        private readonly Dictionary<(int page, int slot), Button> _cells = new Dictionary<(int page, int slot), Button>();
        // The colours each cell was built with (skin accent, missing-file marking, row border,
        // blackout), so an in-place repaint can return a cell to them.
        private readonly Dictionary<(int page, int slot), (Brush back, Brush border, Thickness px, Brush fore, bool fixedFore, bool blackout)> _cellBase =
            new Dictionary<(int page, int slot), (Brush back, Brush border, Thickness px, Brush fore, bool fixedFore, bool blackout)>();
        /// <summary>
        /// Selection state for the structural operations: the first click sets _source, a later
        /// click sets _dest, and ClearSelection resets both.
        /// </summary>
        private InspectorTileRef _source;
        private InspectorTileRef _dest;
        /// <summary>
        /// A non-null timer means an animation is running; Cell_Click, RunOp, UpdateTileLabel,
        /// ApplyTitle and MovePage return early while it is set.
        /// </summary>
        private DispatcherTimer _animTimer;
        private List<AnimFrame> _frames;
        private int _frameIndex;
        // Per-page playback controls: page -> (player combo, ordered slots shown in it).
        private readonly Dictionary<int, (ComboBox combo, List<int> slots)> _rowCombos = new Dictionary<int, (ComboBox, List<int>)>();
        // Per-page U button: turns RED on an unsaved edit in the row's combobox and clears after the
        // rename is committed.
        private readonly Dictionary<int, Button> _rowUButtons = new Dictionary<int, Button>();
        // Per-page P/A/S/C (or Open/Copy/Close/Clear) buttons.
        private readonly Dictionary<int, (Button P, Button A, Button S, Button C)> _rowPascButtons =
            new Dictionary<int, (Button P, Button A, Button S, Button C)>();
        // Per-page TICKED LABEL SET (label identity, case-insensitive). Every label inside the page's
        // selector carries its own checkbox; the set survives rebuilds and drives the ticked
        // colouring of the grid.
        private readonly Dictionary<int, HashSet<string>> _checkedLabels =
            new Dictionary<int, HashSet<string>>();
        // Last slot the operator specified (clicked or selected) on each page - what P plays when
        // nothing is ticked.
        private readonly Dictionary<int, int> _rowLastSlot = new Dictionary<int, int>();
        // =====================================================================================
        // LABEL HELPER
        // A window-local overlay (HelperCanvas / HelperFrame), not a separate window. When a ticked
        // or selected label's full text is wider than its 230 px combobox, the helper shows the full
        // text in an editor beside the combobox, with OK and U. OK writes the text back into THAT
        // ITEM (its checkbox Content and the ticked set) and nothing else; U also commits the rename
        // through the row's U path. A click outside the helper or Escape cancels it.
        // =====================================================================================
        private ComboBox _helperCombo;
        /// <summary>
        /// All three stay at -1 while no helper is open; HideLabelHelper resets them.
        /// </summary>
        private int _helperIndex = -1;   // item INDEX of the exact summoned checkbox (write-back target)
        private int _helperPage = -1;
        private int _helperSlot = -1;

        /// <summary>
        /// Stores the delegates, disables the controls whose delegate is missing, restores the
        /// saved layout and loads the pages with every page ticked. Only loadPages is required.
        /// </summary>
        public PagesInspectorWindow(string formatTag, string sessionName,
            Func<List<InspectorPageModel>> loadPages,
            Func<InspectorTileRef, InspectorTileRef, string> swapOp,
            Func<InspectorTileRef, InspectorTileRef, string> replaceOp,
            Func<InspectorTileRef, string> deleteOp,
            Func<InspectorTileRef, InspectorTileRef, bool, string> insertOp,
            Func<int, string, string> applyTitleOp,
            Func<int, int, string> movePageOp,
            Func<int, int, string, string> renameTileOp,
            Func<int, List<int>, string> playPageOp,
            Action pausePlaybackOp,
            Action stopPlaybackOp,
            Action applyToPrimaryGrid,
            Action<int, int, bool> muteTileOp = null,
            Func<List<InspectorTileRef>, string> stereoPairOp = null,
            Func<int, int, bool> getCheckedOp = null,
            Action<int, int, bool> setCheckedOp = null,
            Action<IReadOnlyList<(int, int)>, bool> setCheckedBatchOp = null,
            Func<IReadOnlyList<(int, int)>, HashSet<(int, int)>> getCheckedBatchOp = null)
        {
            InitializeComponent();

            // A click anywhere outside the label helper cancels it.
            PreviewMouseDown += (s0, e0) =>
            {
                // Nothing to cancel when the helper is not visible.
                if (HelperFrame.Visibility != Visibility.Visible) return;
                if (e0.OriginalSource is DependencyObject hit)
                {
                    // Walks up from the clicked element to the window, using the visual tree for
                    // visuals and the logical tree for non-visual content such as text elements;
                    // reaching HelperFrame means the click was inside the helper, so it stays
                    // open.
                    for (DependencyObject cur = hit; cur != null;
                         cur = cur is Visual || cur is System.Windows.Media.Media3D.Visual3D
                             ? VisualTreeHelper.GetParent(cur)
                             : LogicalTreeHelper.GetParent(cur))
                    {
                        if (cur == HelperFrame) return;
                    }
                }
                // Any click outside the helper cancels it without writing anything back.
                HideLabelHelper(false);
                LblStatus.Text = "Helper cancelled - the original list item is unchanged.";
            };
            // The helper sits on a canvas at coordinates taken from its combobox, so a resize has
            // to move it again.
            SizeChanged += (s0, e0) => PositionHelper();

            // Runs before the window is shown, so a saved size and position take effect on first
            // display.
            RestoreLayout();
            // Decided at Loaded rather than here because SsViewLoader is a public field the host
            // assigns after the constructor returns.
            Loaded += (_, __) =>
            {
                try { BtnSsView.Visibility = SsViewLoader != null ? Visibility.Visible : Visibility.Collapsed; } catch { }
            };
            // Every move or resize writes the layout file; SaveLayout ignores the events while the
            // window is minimized or maximized.
            LocationChanged += (s, e) => SaveLayout();
            SizeChanged += (s, e) => SaveLayout();
            Closed += (s, e) => SaveLayout();

            _formatTag = formatTag;
            // A missing page loader is the only argument that makes construction fail.
            _loadPages = loadPages ?? throw new ArgumentNullException(nameof(loadPages));
            _swapOp = swapOp;
            _replaceOp = replaceOp;
            _deleteOp = deleteOp;
            _insertOp = insertOp;
            _applyTitleOp = applyTitleOp;
            _movePageOp = movePageOp;
            _renameTileOp = renameTileOp;
            _playPageOp = playPageOp;
            _pausePlaybackOp = pausePlaybackOp;
            _stopPlaybackOp = stopPlaybackOp;
            _applyToPrimaryGrid = applyToPrimaryGrid;
            _muteTileOp = muteTileOp;
            _stereoPairOp = stereoPairOp;
            _getCheckedOp = getCheckedOp;
            _setCheckedOp = setCheckedOp;
            _setCheckedBatchOp = setCheckedBatchOp;
            _getCheckedBatchOp = getCheckedBatchOp;

            // The L|R button appears only when a stereo-pair delegate was supplied.
            if (BtnStereoLR != null)
                BtnStereoLR.Visibility = _stereoPairOp != null ? Visibility.Visible : Visibility.Collapsed;
            if (IsUrl)
                BtnList.ToolTip = "Open every link label of the SELECTED page in a separate, resizable window (remembers its last size and position). The labels are editable in real time — a change is saved at once, exactly like the U button.";

            HeadTitle.Text = "Pages With Tiles Inspector";
            HeadSub.Text = formatTag + " — session '" + sessionName + "'";
            Title = "Pages With Tiles Inspector — " + formatTag;

            // Each operation whose delegate is null has its button disabled with an explanatory
            // tooltip; the Insert delegate also controls the duplicate checkbox.
            const string notAvailable = "This action is not available for this format yet.";
            if (_swapOp == null) { BtnSwap.IsEnabled = false; BtnSwap.ToolTip = notAvailable; }
            if (_replaceOp == null) { BtnReplace.IsEnabled = false; BtnReplace.ToolTip = notAvailable; }
            if (_deleteOp == null) { BtnDelete.IsEnabled = false; BtnDelete.ToolTip = notAvailable; }
            if (_insertOp == null)
            {
                BtnInsert.IsEnabled = false;
                ChkDuplicate.IsEnabled = false;
                BtnInsert.ToolTip = notAvailable;
            }
            if (_applyToPrimaryGrid == null) { BtnApply.IsEnabled = false; BtnApply.ToolTip = notAvailable; }

            // The first build ticks every page in the filter.
            FullReload(true);
        }

        /// <summary>
        /// Stops any animation, reads the pages again and rebuilds the filter and grid; with
        /// selectAll false the previously ticked pages stay ticked.
        /// </summary>
        private void FullReload(bool selectAll)
        {
            StopAnimation();
            // A null set means "tick every page" in RebuildPageChecks.
            HashSet<int> keep = selectAll
                ? null
                : new HashSet<int>(_pageChecks.Where(c => c.IsChecked == true).Select(c => (int)c.Tag));
            // If the loader throws, the grid is rebuilt from an empty list and the error text is
            // written to the status line.
            try
            {
                _pages = _loadPages() ?? new List<InspectorPageModel>();
            }
            catch (Exception ex)
            {
                _pages = new List<InspectorPageModel>();
                LblStatus.Text = "Failed to read pages: " + ex.Message;
            }
            // The filter is rebuilt before BuildRows because BuildRows reads the ticked pages from
            // _pageChecks.
            RebuildPageChecks(keep);
            ClearSelection();
            BuildRows(_pages, null, null);
        }

        /// <summary>
        /// Creates one filter checkbox per page in ascending page order. With keepTicked {2,3} and
        /// pages 1 to 4, only 2 and 3 start ticked, and a page not in the set starts unticked.
        /// </summary>
        private void RebuildPageChecks(HashSet<int> keepTicked)
        {
            PageChecksHost.Children.Clear();
            _pageChecks.Clear();
            foreach (var p in _pages.OrderBy(p => p.PageNumber))
            {
                var c = new CheckBox
                {
                    Content = p.PageNumber.ToString(),
                    Tag = p.PageNumber,
                    Margin = new Thickness(4, 2, 4, 2),
                    IsChecked = keepTicked == null || keepTicked.Contains(p.PageNumber)
                };
                _pageChecks.Add(c);
                PageChecksHost.Children.Add(c);
            }
        }

        /// <summary>
        /// Rebuilds the whole grid from a model. cellStyles overrides single cells, rowBorders
        /// overrides every cell border in a row, and rowStates blacks out a row or holds its place.
        /// Every per-row map is cleared first, so after the call they describe only this build.
        /// </summary>
        private void BuildRows(List<InspectorPageModel> model, Dictionary<(int, int), CellStyle> cellStyles,
                               Dictionary<int, (Brush border, double px)> rowBorders,
                               Dictionary<int, RowState> rowStates = null)
        {
            RowsHost.Children.Clear();
            _cells.Clear();
            _cellBase.Clear();
            _rowCombos.Clear();
            _rowUButtons.Clear();
            _rowPascButtons.Clear();
            // The helper's combobox is about to be discarded, so the helper is closed without
            // writing anything back.
            HideLabelHelper(false);

            // A page is shown when it is ticked, when the filter does not know it (for example a
            // page that exists only in an animation frame), or when it has a row state.
            var ticked = new HashSet<int>(_pageChecks.Where(c => c.IsChecked == true).Select(c => (int)c.Tag));
            var known = new HashSet<int>(_pageChecks.Select(c => (int)c.Tag));
            int shown = 0;
            int missingTotal = 0;
            int missingPages = 0;

            var pageNos = model.Select(p => p.PageNumber).ToList();
            // Placeholder pages that are not in the model are added so their blank row still holds
            // the gap during the page-removal animation.
            if (rowStates != null)
            {
                foreach (var kv in rowStates)
                    if (kv.Value == RowState.Placeholder && !pageNos.Contains(kv.Key))
                        pageNos.Add(kv.Key);
            }

            // Rows are always laid out in ascending page order, whatever the model's order.
            foreach (int num in pageNos.Distinct().OrderBy(n => n))
            {
                var page = model.FirstOrDefault(p => p.PageNumber == num);
                RowState? state = null;
                if (rowStates != null && rowStates.TryGetValue(num, out var rs)) state = rs;
                if (!(ticked.Contains(num) || !known.Contains(num) || state.HasValue)) continue;

                // A placeholder, or a row state for a page with no model, becomes a 30 px
                // transparent spacer; it counts as shown but has no controls.
                if (state == RowState.Placeholder || page == null)
                {
                    RowsHost.Children.Add(new Border { Height = 30, Margin = new Thickness(0, 2, 0, 2), Background = Brushes.Transparent });
                    shown++;
                    continue;
                }
                shown++;
                bool blackout = state == RowState.Blackout;

                var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };

                var numLabel = new TextBlock
                {
                    Text = page.PageNumber.ToString(),
                    Foreground = Brushes.Red,
                    FontWeight = FontWeights.Bold,
                    Width = 30,
                    TextAlignment = TextAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 6, 0),
                    ToolTip = $"Page {page.PageNumber}"
                };
                DockPanel.SetDock(numLabel, Dock.Left);
                row.Children.Add(numLabel);

                var titleBox = new TextBox
                {
                    Text = page.Title ?? "",
                    Width = 170,
                    Height = 24,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 2, 0),
                    ToolTip = $"Title of page {page.PageNumber} — edit and press Apply. The dropdown selector follows immediately. "
                              + $"CLICK also opens this page's own {(IsUrl ? "link" : "sound")}-label window (one per page — several can sit side by side; each remembers its size and position)."
                };
                DockPanel.SetDock(titleBox, Dock.Left);
                row.Children.Add(titleBox);
                // The page number is copied into a local so each row's handlers refer to their own
                // page.
                int pn = page.PageNumber;
                // A preview handler that does not mark the event handled, so the click opens the
                // label window and the box still takes focus for editing.
                titleBox.PreviewMouseLeftButtonDown += (s2, e2) => OpenPageLabelWindow(pn);

                var applyBtn = new Button
                {
                    Content = "Apply",
                    Width = 48,
                    Height = 24,
                    Margin = new Thickness(0, 0, 2, 0),
                    IsEnabled = _applyTitleOp != null,
                    ToolTip = "Confirm the title edit for this page (sheet + database row + dropdown, real time)."
                };
                applyBtn.Click += (s2, e2) => ApplyTitle(pn, titleBox.Text ?? "");
                DockPanel.SetDock(applyBtn, Dock.Left);
                row.Children.Add(applyBtn);

                var upBtn = new Button
                {
                    Content = "▲",
                    Width = 24,
                    Height = 24,
                    Margin = new Thickness(0, 0, 1, 0),
                    IsEnabled = _movePageOp != null,
                    ToolTip = "Order sequence: swap this page (row) with the one above — applied real time; the title travels with the page."
                };
                upBtn.Click += (s2, e2) => MovePage(pn, -1);
                DockPanel.SetDock(upBtn, Dock.Left);
                row.Children.Add(upBtn);

                var downBtn = new Button
                {
                    Content = "▼",
                    Width = 24,
                    Height = 24,
                    Margin = new Thickness(0, 0, 8, 0),
                    IsEnabled = _movePageOp != null,
                    ToolTip = "Order sequence: swap this page (row) with the one below — applied real time; the title travels with the page."
                };
                downBtn.Click += (s2, e2) => MovePage(pn, 1);
                DockPanel.SetDock(downBtn, Dock.Left);
                row.Children.Add(downBtn);

                (Brush border, double px)? rowBorder = null;
                // A row border from the animation overrides the border of every cell in the row.
                if (rowBorders != null && rowBorders.TryGetValue(page.PageNumber, out var rb)) rowBorder = rb;

                var controls = new StackPanel { Orientation = Orientation.Horizontal };
                // Only slots with content appear in the selector, in ascending order; item index i
                // in the combobox always stands for slotMap[i], and SelectionChanged, Cell_Click
                // and UpdateTileLabel depend on that.
                var slotMap = page.Tiles.Where(t => t.HasContent).OrderBy(t => t.Slot).Select(t => t.Slot).ToList();
                // The ticked set is created on a page's first build and then reused, so ticks
                // survive rebuilds. It holds label text compared case-insensitively, so tiles that
                // share a label are ticked together.
                if (!_checkedLabels.TryGetValue(page.PageNumber, out var checkedSet))
                    checkedSet = _checkedLabels[page.PageNumber] = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                // Editable so the operator can correct a label for U; text search is off so typing
                // does not jump the selection to another item.
                var combo = new ComboBox
                {
                    IsEditable = true,
                    IsTextSearchEnabled = false,
                    Width = 230,
                    Height = 24,
                    Margin = new Thickness(6, 0, 2, 0)
                };
                // The tooltip text depends on whether the row works on sounds or on links.
                combo.ToolTip = !IsUrl
                    ? $"All sound labels of page {page.PageNumber} in arrangement order (tile 1 on top). "
                      + "TICK the labels that should sing together on P; with nothing ticked, P plays only the specified (clicked/selected) sound. Clicking a tile in the grid shows its label here in real time. To rename: correct the text and press U. C clears all ticks."
                    : $"All link labels of page {page.PageNumber} in arrangement order (tile 1 on top). "
                      + "TICK the links to Open or Copy together; with nothing ticked, Open and Copy use the clicked/selected link. Clicking a tile in the grid shows its label here in real time. To rename: correct the text and press U. Clear removes all ticks.";
                int pageNo = page.PageNumber;

                foreach (int slot in slotMap)
                {
                    // If two tiles share a slot number, the first one supplies the label.
                    string lbl = page.Tiles.First(t => t.Slot == slot).Label;
                    var chk = new CheckBox
                    {
                        Content = lbl,
                        Tag = slot,
                        IsChecked = checkedSet.Contains(lbl),
                        Margin = new Thickness(0, 1, 0, 1)
                    };
                    // Updates the shared ticked set and keeps the dropdown open so several labels
                    // can be ticked in a row. On the playing row, the tile is muted or unmuted
                    // live instead of restarting playback.
                    chk.Click += (s8, e8) =>
                    {
                        bool isOn = chk.IsChecked == true;
                        if (isOn) checkedSet.Add(lbl);
                        else checkedSet.Remove(lbl);
                        combo.IsDropDownOpen = true;
                        if (_activePlayRow == pageNo && _muteTileOp != null)
                        {
                            _muteTileOp(pageNo, slot, !isOn);
                            LblStatus.Text = isOn
                                ? $"Page {pageNo}: '{lbl}' rejoined the ensemble."
                                : $"Page {pageNo}: '{lbl}' silenced - the other ticked sounds keep playing.";
                        }
                        else if (IsUrl)
                        {
                            LblStatus.Text = checkedSet.Count > 0
                                ? $"Page {pageNo}: {checkedSet.Count} link(s) ticked for Open / Copy."
                                : $"Page {pageNo}: nothing ticked - Open and Copy use the clicked/selected link.";
                        }
                        else
                        {
                            LblStatus.Text = checkedSet.Count > 0
                                ? $"Page {pageNo}: {checkedSet.Count} sound(s) ticked to sing together on P."
                                : $"Page {pageNo}: nothing ticked - P will play only the specified sound.";
                        }
                        // Recolours the grid in place so ticked tiles turn purple at once, without
                        // a rebuild.
                        RepaintSelection();
                        _lastTouchedPage = pageNo;
                        // The helper is offered only when a label is ticked, never when it is
                        // unticked.
                        if (isOn)
                            SummonLabelHelperIfNeeded(combo, pageNo, combo.Items.IndexOf(chk), slot, lbl);
                    };
                    combo.Items.Add(chk);
                }

                // Maps the chosen item to its slot and records it as the row's last specified
                // slot, which is what P, Copy and U target when nothing is ticked.
                combo.SelectionChanged += (s3, e3) =>
                {
                    if (combo.SelectedIndex < 0 || combo.SelectedIndex >= slotMap.Count) return;
                    int slotSel = slotMap[combo.SelectedIndex];
                    _rowLastSlot[pageNo] = slotSel;
                    _lastTouchedPage = pageNo;
                    string lblSel = page.Tiles.First(t => t.Slot == slotSel).Label;
                    int idxSel = combo.SelectedIndex;
                    // The label write and the helper check are queued on the dispatcher so they
                    // run after the selection change completes; the flag keeps this write from
                    // turning U red, and the queued action clears it.
                    _programmaticComboEdit = true;
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        combo.Text = lblSel;
                        _programmaticComboEdit = false;
                        SummonLabelHelperIfNeeded(combo, pageNo, idxSel, slotSel, lblSel);
                    }));
                };
                // TextChanged bubbles up from the editable combobox's inner text box; any edit the
                // operator types marks the row's U button red as an unsaved change.
                combo.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler((s10, e10) =>
                {
                    if (_programmaticComboEdit) return;
                    if (_rowUButtons.TryGetValue(pageNo, out var ub))
                        ub.Background = new SolidColorBrush(Color.FromRgb(230, 46, 46));
                }));
                // Registers the selector together with its slot map so other methods can turn a
                // combobox index back into a slot.
                _rowCombos[page.PageNumber] = (combo, slotMap);
                controls.Children.Add(combo);

                // The mode is read once per row so each button's label, tooltip and click
                // behaviour use the same value.
                bool url = IsUrl;

                var uBtn = RowBtn("U", 1, 1, false);
                uBtn.IsEnabled = _renameTileOp != null;
                uBtn.ToolTip = url
                    ? "Update the selected link's label with the corrected text. Turns RED while an unsaved edit is pending in the box."
                    : "Update the selected tile's sound label with the corrected text (same result as the Rename Sound Label dialog). Turns RED while an unsaved edit is pending in the combobox.";
                // Every row button first calls EnterRow, which makes this the current row and, for
                // sounds, stops playback on any other row.
                uBtn.Click += (s4, e4) =>
                {
                    EnterRow(pageNo);
                    UpdateTileLabel(pageNo);
                };
                _rowUButtons[page.PageNumber] = uBtn;
                controls.Children.Add(uBtn);

                var playBtn = RowBtn(url ? "Open" : "P", 1, 1, url);
                playBtn.IsEnabled = _playPageOp != null;
                playBtn.ToolTip = !url
                    ? $"Play page {page.PageNumber}: the TICKED labels sing together; with nothing ticked, only the specified (clicked/selected) sound plays. Tick all to hear the whole page."
                    : $"Open the links TICKED on page {page.PageNumber} in the browser; with nothing ticked, only the clicked/selected link opens.";
                playBtn.Click += (s5, e5) =>
                {
                    EnterRow(pageNo);
                    PlayRow(pageNo);
                };
                controls.Children.Add(playBtn);

                var pauseBtn = RowBtn(url ? "Copy" : "A", 1, 1, url);
                // In link mode this button copies instead of pausing, so it stays enabled even
                // without a pause delegate.
                pauseBtn.IsEnabled = url || _pausePlaybackOp != null;
                pauseBtn.ToolTip = url
                    ? "Copy the TICKED links (or the clicked/selected one) to the clipboard, one per line: label, TAB, address."
                    : "Pause the playback.";
                pauseBtn.Click += (s6, e6) =>
                {
                    EnterRow(pageNo);
                    if (url)
                    {
                        CopyRowLinks(pageNo);
                        return;
                    }
                    _pausePlaybackOp?.Invoke();
                    LblStatus.Text = $"Page {pageNo}: playback paused.";
                };
                controls.Children.Add(pauseBtn);

                var stopBtn = RowBtn(url ? "Close" : "S", 1, 1, url);
                stopBtn.IsEnabled = _stopPlaybackOp != null;
                stopBtn.ToolTip = url
                    ? "Close the browser windows opened from here. Tabs handed to a browser that was already running cannot be closed from Kolate."
                    : "Stop the playback and return every row's P/A/S/C to black.";
                // In link mode the stop delegate closes the browser windows, and the play colours
                // and _activePlayRow are left alone.
                stopBtn.Click += (s7, e7) =>
                {
                    EnterRow(pageNo);
                    _stopPlaybackOp?.Invoke();
                    if (url)
                    {
                        LblStatus.Text = "Closed the browser windows opened from the Inspector.";
                        return;
                    }
                    _activePlayRow = null;
                    ResetAllRowColours();
                    LblStatus.Text = $"Page {pageNo}: playback stopped.";
                };
                controls.Children.Add(stopBtn);

                var clearBtn = RowBtn(url ? "Clear" : "C", 1, 0, url);
                clearBtn.ToolTip = url
                    ? "Clear every tick in this row (the opened browser windows stay open)."
                    : "Clear every tick in this row AND stop everything that is playing; all P/A/S/C return to black.";
                // Clears the set in place because the checkbox handlers hold a reference to it.
                // Setting IsChecked from code does not raise Click, so no mute calls are made
                // here.
                clearBtn.Click += (s9, e9) =>
                {
                    EnterRow(pageNo);
                    checkedSet.Clear();
                    foreach (var item in combo.Items)
                        if (item is CheckBox cb) cb.IsChecked = false;
                    if (url)
                    {
                        RepaintSelection();
                        LblStatus.Text = $"Page {pageNo}: ticks cleared.";
                        return;
                    }
                    _stopPlaybackOp?.Invoke();
                    _activePlayRow = null;
                    ResetAllRowColours();
                    RepaintSelection();
                    LblStatus.Text = $"Page {pageNo}: selection cleared and all playback stopped.";
                };
                controls.Children.Add(clearBtn);

                // The four row buttons are kept so that only the playing row can be recoloured.
                _rowPascButtons[page.PageNumber] = (playBtn, pauseBtn, stopBtn, clearBtn);
                DockPanel.SetDock(controls, Dock.Right);
                row.Children.Add(controls);

                // A blacked-out row shows the page being removed; every control turns black with
                // white text.
                if (blackout)
                {
                    numLabel.Foreground = Brushes.White;
                    titleBox.Background = Brushes.Black;
                    titleBox.Foreground = Brushes.White;
                    foreach (var bt in new[] { applyBtn, upBtn, downBtn, uBtn, playBtn, pauseBtn, stopBtn, clearBtn })
                    {
                        bt.Background = Brushes.Black;
                        bt.Foreground = Brushes.White;
                    }
                    combo.Background = Brushes.Black;
                    combo.Foreground = Brushes.White;
                }

                var wrap = new WrapPanel();
                int missing = 0;
                foreach (var tile in page.Tiles.OrderBy(t => t.Slot))
                {
                    var key = (page.PageNumber, tile.Slot);
                    CellStyle style = null;
                    if (cellStyles != null) cellStyles.TryGetValue(key, out style);
                    // With no style from the animation frame, a cell takes the emphasis left by
                    // the last operation, so that colouring survives ordinary rebuilds.
                    if (style == null) _persistEmphasis.TryGetValue(key, out style);

                    // Ticked colouring applies only when no explicit text colour is set and the
                    // tile's label is in the page's ticked set.
                    bool isTicked = style?.Fore == null
                                    && !string.IsNullOrWhiteSpace(tile.Label)
                                    && _checkedLabels.TryGetValue(page.PageNumber, out var tickedSet)
                                    && tickedSet.Contains(tile.Label);

                    Brush back = style?.Back ?? (tile.HasContent ? BgDefault : BgEmpty);
                    Brush fore = style?.Fore ?? (isTicked ? FgTicked : Brushes.Black);
                    Brush accentFore = null;
                    // A skin accent replaces the background only when no frame background is set.
                    // The text colour comes from the standard 0.299/0.587/0.114 luma weights: for
                    // an accent of (0, 0, 128) the luma is about 14.6, which is under 140, so the
                    // text is white.
                    if (style?.Back == null && tile.HasContent && !string.IsNullOrWhiteSpace(tile.Skin)
                        && FENVETIA.UI.Controls.SkinColors.Accent.TryGetValue(tile.Skin, out string accent))
                    {
                        var col = (Color)ColorConverter.ConvertFromString(accent);
                        back = new SolidColorBrush(col);
                        accentFore = 0.299 * col.R + 0.587 * col.G + 0.114 * col.B < 140 ? Brushes.White : Brushes.Black;
                        if (style?.Fore == null && !isTicked)
                            fore = accentFore;
                    }

                    // A Hidden style blanks the slot number, which is how the frames show a tile
                    // lifted out. The Tag holds the tile reference that Cell_Click and
                    // RepaintSelection read. The border comes from the row border, else the style
                    // border, else grey; the font is 16 for Big, 13 when ticked, and 12 otherwise.
                    var cell = new Button
                    {
                        Content = style != null && style.Hidden ? "" : tile.Slot.ToString(),
                        Width = 40,
                        Height = 26,
                        Margin = new Thickness(1),
                        Background = back,
                        Foreground = fore,
                        FontWeight = style?.Fore != null || (style?.Big ?? false) || isTicked ? FontWeights.Bold : FontWeights.SemiBold,
                        FontSize = style != null && style.Big ? 16 : isTicked ? 13 : 12,
                        BorderBrush = rowBorder?.border ?? style?.Border ?? Brushes.Gray,
                        BorderThickness = new Thickness(rowBorder?.px ?? style?.BorderPx ?? 1),
                        ToolTip = (string.IsNullOrWhiteSpace(tile.Label) ? "(empty)" : tile.Label)
                                  + Environment.NewLine + $"Page {page.PageNumber} Slot {tile.Slot}",
                        Tag = new InspectorTileRef { PageNumber = page.PageNumber, Slot = tile.Slot }
                    };

                    // A missing file overrides fill and text colour unless an explicit text colour
                    // is set; the red border is applied either way, and it is at least 2 px even
                    // under a thinner row border.
                    if (tile.MediaMissing)
                    {
                        missing++;
                        if (style?.Fore == null)
                        {
                            cell.Background = BgMissing;
                            cell.Foreground = FgMissing;
                            cell.FontWeight = FontWeights.Bold;
                        }
                        cell.BorderBrush = BorderMissing;
                        cell.BorderThickness = new Thickness(Math.Max(2, rowBorder?.px ?? 2));
                        string nl = Environment.NewLine;
                        cell.ToolTip = (string.IsNullOrWhiteSpace(tile.Label) ? "(no label)" : tile.Label) + nl
                                       + $"Page {page.PageNumber} Slot {tile.Slot}" + nl + nl
                                       + "OUT OF SYNC: the sheet lists this sound but the file is" + nl
                                       + "not on disk, so the page renders this tile blank." + nl
                                       + "You can still Swap / Insert / Delete it here - the" + nl
                                       + "metadata is intact. Restore the file to hear it again." + nl + nl
                                       + tile.MediaPath;
                    }
                    // Applied last so the blackout colours win over skin, ticking and missing-file
                    // marking.
                    if (blackout)
                    {
                        cell.Background = Brushes.Black;
                        cell.Foreground = Brushes.White;
                        cell.BorderBrush = Brushes.White;
                    }
                    // Records the cell's settled look for RepaintSelection. The saved text colour
                    // is the accent-based or black colour, not the ticked purple, unless blackout
                    // or missing-file colouring fixed it; then the actual colour is kept.
                    bool fixedFore = blackout || (tile.MediaMissing && style?.Fore == null);
                    _cellBase[key] = (cell.Background, cell.BorderBrush, cell.BorderThickness,
                                      fixedFore ? cell.Foreground : accentFore ?? Brushes.Black, fixedFore, blackout);
                    cell.Click += Cell_Click;
                    _cells[key] = cell;
                    wrap.Children.Add(cell);
                }

                // Rows with missing tiles get a warning mark and a wider number label, and the
                // counts feed the status line below.
                if (missing > 0)
                {
                    missingTotal += missing;
                    missingPages++;
                    numLabel.Text = page.PageNumber + " ⚠";
                    numLabel.Width = 44;
                    numLabel.ToolTip = $"Page {page.PageNumber}: {missing} tile(s) "
                                       + "listed in the sheet but MISSING from disk - those tiles render blank on the page.";
                }

                row.Children.Add(wrap);
                RowsHost.Children.Add(row);
            }

            // The status is only replaced when nothing is shown or something is missing; otherwise
            // the caller's text, such as a frame caption, stays.
            if (shown == 0)
                LblStatus.Text = "No pages ticked — tick page numbers above and press 'Show selected pages'.";
            else if (missingTotal > 0)
                LblStatus.Text = $"OUT OF SYNC: {missingTotal} tile(s) on {missingPages} page(s) "
                                 + "are in the sheet but MISSING from disk (marked red, ⚠ on the row). Those tiles render blank on the page.";

            // The rebuild created new row buttons with default colours, so the playing row's
            // colours are painted again.
            if (_activePlayRow.HasValue) PaintRowColours(_activePlayRow.Value);
        }

        /// <summary>
        /// Wide buttons size to their caption with a 44 px minimum, for Open/Copy/Close/Clear;
        /// narrow ones are a fixed 24 px for single letters.
        /// </summary>
        private static Button RowBtn(string text, double left, double right, bool wide)
        {
            return new Button
            {
                Content = text,
                Height = 24,
                Margin = new Thickness(left, 0, right, 0),
                FontWeight = FontWeights.Bold,
                Width = wide ? double.NaN : 24,
                MinWidth = wide ? 44 : 24,
                Padding = wide ? new Thickness(6, 0, 6, 0) : new Thickness(1)
            };
        }

        /// <summary>
        /// Ignored while an animation runs. Clicking a tile also points its row's selector at it; a
        /// tile without content has no item, so the text shows "(empty)".
        /// </summary>
        private void Cell_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button btn) || !(btn.Tag is InspectorTileRef r)) return;
            if (_animTimer != null) return;

            if (_rowCombos.TryGetValue(r.PageNumber, out var rc))
            {
                int idx = rc.slots.IndexOf(r.Slot);
                // Setting SelectedIndex raises SelectionChanged, which also records the slot and
                // may show the helper.
                if (idx >= 0) rc.combo.SelectedIndex = idx;
                else rc.combo.Text = "(empty)";
                _rowLastSlot[r.PageNumber] = r.Slot;
            }
            _lastTouchedPage = r.PageNumber;

            // Clicking the current source again clears the whole selection.
            if (_source != null && _source.PageNumber == r.PageNumber && _source.Slot == r.Slot)
            {
                ClearSelection();
                LblStatus.Text = "Selection cleared.";
                return;
            }
            // The first click sets the source; each later click replaces the destination. Clicking
            // A, then B, then C gives source A and destination C.
            if (_source == null)
            {
                _source = r;
                _dest = null;
                RepaintSelection();
                LblStatus.Text = $"SOURCE = {r}. Now click the DESTINATION tile.";
                return;
            }
            _dest = r;
            RepaintSelection();
            LblStatus.Text = $"SOURCE = {_source}  →  DESTINATION = {_dest}. Choose Swap, Replace, Delete or Insert.";
        }

        /// <summary>
        /// Measures the text in the combobox's own font at the window's DPI and compares it with
        /// the box width minus 30 px. Before layout, ActualWidth is 0, so the declared 230 px is
        /// used.
        /// </summary>
        private bool TextTooWideForCombo(ComboBox combo, string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            try
            {
                var typeface = new Typeface(combo.FontFamily, combo.FontStyle, combo.FontWeight, combo.FontStretch);
                double pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
                var formatted = new FormattedText(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                                                  typeface, combo.FontSize, Brushes.Black, pixelsPerDip);
                double width = combo.ActualWidth > 0 ? combo.ActualWidth : combo.Width;
                return formatted.WidthIncludingTrailingWhitespace > width - 30;
            }
            catch
            {
                // If measuring throws, a text longer than 30 characters counts as too wide.
                return text.Length > 30;
            }
        }

        /// <summary>
        /// Opens the helper only for a real item with text too wide for its box. The target
        /// combobox, item index, page and slot are stored so a later OK writes to exactly that
        /// item; failures are only logged.
        /// </summary>
        private void SummonLabelHelperIfNeeded(ComboBox combo, int page, int index, int slot, string text)
        {
            try
            {
                if (index < 0 || string.IsNullOrEmpty(text)) return;
                if (!TextTooWideForCombo(combo, text)) return;
                _helperCombo = combo;
                _helperIndex = index;
                _helperPage = page;
                _helperSlot = slot;
                HelperText.Text = text;
                HelperFrame.Visibility = Visibility.Visible;
                PositionHelper();
                HelperText.Focus();
                HelperText.CaretIndex = HelperText.Text.Length;
                Logger.Log($"[Inspector] HELPER summoned: page {page} slot {slot} item {index} (text wider than the 230 px box).");
                LblStatus.Text = "Helper: the full text is in the editor beside the combobox. OK writes it back to that exact item; U also commits the rename; Escape cancels.";
            }
            catch (Exception ex)
            {
                Logger.Log("[Inspector] helper summon failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Places the helper with its right edge level with the combobox's right edge and 3 px
        /// above it. With the box at x = 600, 230 px wide, and a 510 px frame, the frame's left
        /// edge is at 320.
        /// </summary>
        private void PositionHelper()
        {
            if (HelperFrame.Visibility != Visibility.Visible || _helperCombo == null) return;
            try
            {
                // A combobox that is no longer on screen, for example after a rebuild, closes the
                // helper instead of moving it.
                if (!_helperCombo.IsVisible)
                {
                    HideLabelHelper(false);
                    return;
                }
                Point at = _helperCombo.TranslatePoint(new Point(0, 0), HelperCanvas);
                HelperFrame.UpdateLayout();
                // Before the frame has been measured, a width of 510 px is assumed.
                double frameWidth = HelperFrame.ActualWidth > 0 ? HelperFrame.ActualWidth : 510;
                double left = at.X + _helperCombo.ActualWidth - frameWidth;
                if (left < 0) left = 0;
                double top = at.Y - 3;
                if (top < 0) top = 0;
                // If the combobox has scrolled so low that the frame would fall within 34 px of
                // the canvas bottom, the helper closes instead.
                if (top > HelperCanvas.ActualHeight - 34)
                {
                    HideLabelHelper(false);
                    return;
                }
                Canvas.SetLeft(HelperFrame, left);
                Canvas.SetTop(HelperFrame, top);
            }
            catch { }
        }

        /// <summary>
        /// Writes the helper text into the single stored checkbox item and moves the label within
        /// the ticked set if it was ticked. Nothing reaches the sheet until U calls the rename
        /// delegate.
        /// </summary>
        private bool CommitHelperText()
        {
            if (_helperCombo == null || _helperIndex < 0) return false;
            try
            {
                // The stored index is checked again because the items may have changed since the
                // helper opened.
                if (_helperIndex >= _helperCombo.Items.Count) return false;
                if (!(_helperCombo.Items[_helperIndex] is CheckBox item)) return false;
                string oldText = item.Content as string ?? "";
                string newText = HelperText.Text ?? "";
                item.Content = newText;
                if (_checkedLabels.TryGetValue(_helperPage, out var set) && set.Remove(oldText))
                    set.Add(newText);
                _rowLastSlot[_helperPage] = _helperSlot;
                // This write is not flagged as programmatic, so the row's U turns red as a pending
                // edit and U then reads the new text from the box.
                _helperCombo.Text = newText;
                Logger.Log($"[Inspector] HELPER write-back: page {_helperPage} slot {_helperSlot} item {_helperIndex} → '{newText}'.");
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log("[Inspector] helper write-back failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Closes the helper and, when commit is true, writes its text back first. Focus then
        /// returns to the combobox that was captured before the state is reset.
        /// </summary>
        private void HideLabelHelper(bool commit)
        {
            if (HelperFrame == null) return;
            // Already hidden: only the target is cleared, and focus is not moved.
            if (HelperFrame.Visibility != Visibility.Visible)
            {
                _helperCombo = null;
                _helperIndex = -1;
                return;
            }
            var combo = _helperCombo;
            if (commit) CommitHelperText();
            HelperFrame.Visibility = Visibility.Collapsed;
            _helperCombo = null;
            _helperIndex = -1;
            _helperPage = -1;
            _helperSlot = -1;
            try { combo?.Focus(); } catch { }
        }

        private void HelperOk_Click(object sender, RoutedEventArgs e)
        {
            // The page is read before HideLabelHelper resets it to -1.
            int page = _helperPage;
            HideLabelHelper(true);
            LblStatus.Text = $"Helper: text written back to page {page}'s selector - press the row's U to commit the rename.";
        }

        private void HelperU_Click(object sender, RoutedEventArgs e)
        {
            int page = _helperPage;
            HideLabelHelper(true);
            // After the write-back, the row's normal U path commits the rename; with no helper
            // open the page is -1 and nothing is renamed.
            if (page > 0) UpdateTileLabel(page);
        }

        private void HelperText_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Enter acts as OK and Escape cancels; both are marked handled so the key does not
            // reach any other element.
            if (e.Key == Key.Enter)
            {
                HelperOk_Click(sender, e);
                e.Handled = true;
                return;
            }
            if (e.Key == Key.Escape)
            {
                HideLabelHelper(false);
                LblStatus.Text = "Helper cancelled - the original list item is unchanged.";
                e.Handled = true;
            }
        }

        /// <summary>
        /// Scrolling moves the combobox, so the helper is repositioned or closed with it.
        /// </summary>
        private void RowsScroll_ScrollChanged(object sender, ScrollChangedEventArgs e) => PositionHelper();

        /// <summary>
        /// Switches the listed toolbar controls on or off together; the sound studio view uses it
        /// while it is open.
        /// </summary>
        private void SetStructuralButtonsEnabled(bool on)
        {
            BtnSsView.IsEnabled = on;
            BtnList.IsEnabled = on;
            BtnSwap.IsEnabled = on;
            BtnReplace.IsEnabled = on;
            BtnDelete.IsEnabled = on;
            BtnInsert.IsEnabled = on;
            ChkDuplicate.IsEnabled = on;
            BtnApply.IsEnabled = on;
            BtnRefresh.IsEnabled = on;
        }

        /// <summary>
        /// Changing the page filter rebuilds at once with the current pages, keeping the selection
        /// and any emphasis.
        /// </summary>
        private void BtnAllPages_Click(object sender, RoutedEventArgs e)
        {
            foreach (var c in _pageChecks) c.IsChecked = true;
            BuildRows(_pages, null, null);
        }

        private void BtnNoPages_Click(object sender, RoutedEventArgs e)
        {
            foreach (var c in _pageChecks) c.IsChecked = false;
            BuildRows(_pages, null, null);
        }

        /// <summary>
        /// Stops any animation and clears the selection before redrawing the ticked pages.
        /// </summary>
        private void BtnShow_Click(object sender, RoutedEventArgs e) { StopAnimation(); ClearSelection(); BuildRows(_pages, null, null); }
        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

        /// <summary>
        /// Reloads from the host but keeps the pages that are currently ticked.
        /// </summary>
        private void BtnRefresh_Click(object sender, RoutedEventArgs e) => FullReload(false);

        /// <summary>
        /// Asks the host to reload the main grid; any exception is shown in the status line.
        /// </summary>
        private void BtnApply_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                _applyToPrimaryGrid?.Invoke();
                LblStatus.Text = "Applied: the primary grid page reloaded from the updated sheets.";
            }
            catch (Exception ex)
            {
                LblStatus.Text = "Apply failed: " + ex.Message;
            }
        }

        /// <summary>
        /// One snapshot of the animation: the model to draw, optional cell and row overrides, a
        /// caption, and the wait before the next frame. A DelayMs of 0 or less ends the sequence on
        /// that frame.
        /// </summary>
        private sealed class AnimFrame
        {
            public List<InspectorPageModel> Model = new List<InspectorPageModel>();
            public Dictionary<(int, int), CellStyle> CellStyles;
            public Dictionary<int, (Brush border, double px)> RowBorders;
            public Dictionary<int, RowState> RowStates;
            public string Caption = "";
            public int DelayMs;

            public AnimFrame(List<InspectorPageModel> model, Dictionary<(int, int), CellStyle> cellStyles,
                             Dictionary<int, (Brush, double)> rowBorders, string caption, int delayMs,
                             Dictionary<int, RowState> rowStates = null)
            { Model = model; CellStyles = cellStyles; RowBorders = rowBorders; Caption = caption; DelayMs = delayMs; RowStates = rowStates; }
        }

        /// <summary>
        /// The saved window bounds; a NaN position means none was saved, and the size defaults to
        /// 1280 by 780.
        /// </summary>
        private sealed class LayoutState
        {
            public double Left { get; set; } = double.NaN;
            public double Top { get; set; } = double.NaN;
            public double Width { get; set; } = 1280;
            public double Height { get; set; } = 780;
        }

        /// <summary>
        /// Blackout paints a row black while its page is being removed; Placeholder keeps a blank
        /// row where the page was.
        /// </summary>
        private enum RowState
        {
            Blackout,
            Placeholder
        }

        /// <summary>
        /// Opens at most one sound studio view. It starts on the last touched page, else the
        /// playing page, else the first page, else page 1.
        /// </summary>
        private void BtnSsView_Click(object sender, RoutedEventArgs e)
        {
            if (SsViewLoader == null || SsViewWriter == null) return;
            if (_ssView != null) { try { _ssView.Activate(); } catch { } return; }
            try
            {
                int initialPage = _lastTouchedPage ?? _activePlayRow
                                  ?? (_pages.Count > 0 ? _pages[0].PageNumber : 1);
                _ssView = new SoundStudioViewWindow(SsViewLoader, SsViewWriter, initialPage) { Owner = this };
                // The structural controls stay locked while the view is open; closing the view
                // unlocks them and reloads the pages with the same pages ticked.
                SetStructuralButtonsEnabled(false);
                _ssView.Closed += (_, __) =>
                {
                    _ssView = null;
                    SetStructuralButtonsEnabled(true);
                    // The view may have changed the sheets; re-read the pages, keeping the ticked pages.
                    try { FullReload(false); } catch { }
                };
                Logger.Log("[SSVIEW] opened from the Inspector.");
                _ssView.Show();
            }
            catch (Exception ex)
            {
                Logger.Log("[SSVIEW] open failed: " + ex.Message);
                SetStructuralButtonsEnabled(true);
            }
        }

        /// <summary>
        /// Feeds the label windows with a page's content tiles in slot order; a page number that is
        /// not found gives an empty list.
        /// </summary>
        private List<(int slot, string label, bool missing, string skin)> ListLoadLabels(int pg)
        {
            var pm = _pages.FirstOrDefault(x => x.PageNumber == pg);
            var tiles = (pm?.Tiles ?? new List<InspectorTileModel>())
                .Where(t => t.HasContent)
                .OrderBy(t => t.Slot)
                .Select(t => (t.Slot, t.Label, t.MediaMissing, t.Skin))
                .ToList();
            return tiles;
        }

        /// <summary>
        /// The label windows' rename path. A null result from the rename delegate means success,
        /// and the grid and every label window are then refreshed; the refusal text is returned to
        /// the calling window.
        /// </summary>
        private string ListRename(int pg, int slot, string txt)
        {
            var refused = _renameTileOp?.Invoke(pg, slot, txt);
            if (refused == null)
            {
                // Refresh from the loadPages truth (the same reload the host pushes after the op).
                _pages = _loadPages() ?? _pages;
                // Rebuilding the rows puts the committed label into this window's selectors as
                // well.
                BuildRows(_pages, null, null);
                RefreshAllListWindows();   // keep the label windows in step with the commit.
            }
            return refused;
        }

        // Refresh every open inspector window that shows page labels, so an edit made in ANY one of
        // them (any page window, or Show All) is reflected in all the others, and in the page
        // combobox that already committed it. RefreshLabels re-reads via loadLabels (the loadPages
        // truth the operations maintain), so no window ever holds a stale label.
        private void RefreshAllListWindows()
        {
            // Each window is refreshed in its own try block, so one failing window does not stop
            // the others.
            try { _listWindow?.RefreshLabels(); } catch { }
            try { _allWindow?.RefreshLabels(); } catch { }
            // The collection is copied before iterating so that changes made to it during a
            // refresh cannot break the loop.
            foreach (var w in _pageLabelWindows.Values.ToList())
                try { w.RefreshLabels(); } catch { }
        }

        // Close every label window (the per-page ones and Show All).
        private void CloseAllLabelWindows()
        {
            // Closing a per-page window raises Closed, which removes it from the dictionary, so
            // the loop iterates over a copy.
            try { _listWindow?.Close(); } catch { }
            try { _allWindow?.Close(); } catch { }
            foreach (var w in _pageLabelWindows.Values.ToList())
                try { w.Close(); } catch { }
            _pageLabelWindows.Clear();
            LblStatus.Text = "All sound-label windows closed.";
        }

        /// <summary>
        /// Replaces any open label windows with one window that lists every page. When called from
        /// that window's own S button, it closes and reopens itself.
        /// </summary>
        private void ShowAllLabels()
        {
            CloseAllLabelWindows();
            try
            {
                var pageNos = _pages.Select(p => p.PageNumber).OrderBy(x => x).ToList();
                if (pageNos.Count == 0)
                {
                    LblStatus.Text = "Show All: no pages to list.";
                    return;
                }
                // The viewport is twice the largest number of content tiles on any page: a page
                // with 5 tiles gives 10 rows, and when no page has content the base is 16, giving
                // 32.
                int maxContent = _pages.Max(p => p.Tiles?.Count(t => t.HasContent) ?? 0);
                if (maxContent <= 0) maxContent = 16;
                int viewportRows = maxContent * 2;
                _allWindow = new InspectorListWindow(_formatTag,
                    ListLoadLabels,
                    pg => _pages.FirstOrDefault(x => x.PageNumber == pg)?.Title ?? "",
                    ListRename,
                    "inspectorlist_" + _formatTag + "_ALL",
                    CloseAllLabelWindows,    // the popup's own CX button closes Show All too (and all others)
                    ShowAllLabels,           // the popup's own S button relaunches Show All (refresh)
                    _getCheckedOp,
                    _setCheckedOp,
                    _setCheckedBatchOp,
                    _getCheckedBatchOp) { Owner = this };
                _allWindow.Closed += (s2, e2) => _allWindow = null;
                _allWindow.Show();
                // The window is shown before its pages are filled in.
                _allWindow.ShowForAllPages(pageNos, viewportRows);
                _allWindow.Activate();
                LblStatus.Text = $"Show All: every page's labels in one scrollable window (viewport ≈ {viewportRows} rows).";
            }
            catch (Exception ex)
            {
                LblStatus.Text = "Show All failed: " + ex.Message;
            }
        }

        // =====================================================================================
        // Additional per-page Sound Labels windows.
        // Clicking a page's title box opens THAT page's editable Sound Labels window
        // IN ADDITION to every window already open - several can sit on screen at the same
        // time, each shows ONLY its own page, each remembers its own size and position (keyed
        // per page), and every page window plus Show All and the dropdown selectors stay in
        // step through the same RefreshLabels path.
        // =====================================================================================
        private readonly Dictionary<int, InspectorListWindow> _pageLabelWindows = new Dictionary<int, InspectorListWindow>();

        /// <summary>
        /// Opens a label window for one page, keyed in the layout by format and page so each
        /// remembers its own bounds. A window that already exists and is visible is left alone.
        /// </summary>
        private void OpenPageLabelWindow(int page)
        {
            try
            {
                // Already open for this page: bring nothing, focus nothing (never steal focus from
                // the tile being played), keep its settled size and position.
                if (_pageLabelWindows.TryGetValue(page, out var existing) && existing.IsVisible) return;
                // ShowActivated is false so the new window does not take focus from the main
                // window.
                var w = new InspectorListWindow(_formatTag,
                    ListLoadLabels,
                    pg => _pages.FirstOrDefault(x => x.PageNumber == pg)?.Title ?? "",
                    ListRename,
                    $"inspectorlist_{_formatTag}_p{page}",
                    CloseAllLabelWindows,
                    ShowAllLabels,
                    _getCheckedOp,
                    _setCheckedOp,
                    _setCheckedBatchOp,
                    _getCheckedBatchOp) { Owner = this, ShowActivated = false };
                // Closing removes the entry, so clicking that page's title box again opens a fresh
                // window.
                w.Closed += (s2, e2) => _pageLabelWindows.Remove(page);
                _pageLabelWindows[page] = w;
                w.Show();
                w.ShowForPage(page);
                LblStatus.Text = $"Page {page}: label window opened — click other title boxes to compare several pages side by side.";
            }
            catch (Exception ex) { LblStatus.Text = "Page label window failed: " + ex.Message; }
        }

        /// <summary>
        /// The List page is chosen in this order: the last touched page, then the source tile's
        /// page, then the playing page. The single List window is created once and then pointed at
        /// each new page.
        /// </summary>
        private void BtnList_Click(object sender, RoutedEventArgs e)
        {
            int? page = _lastTouchedPage
                        ?? _source?.PageNumber
                        ?? _activePlayRow;
            if (page == null) { LblStatus.Text = "List: click a tile (or any control) on the page to list first."; return; }
            try
            {
                if (_listWindow == null)
                {
                    _listWindow = new InspectorListWindow(_formatTag,
                        ListLoadLabels,
                        // Fetch the page title from our local model (which always stays in sync
                        // with the underlying truth because the operations refresh it).
                        pg => _pages.FirstOrDefault(x => x.PageNumber == pg)?.Title ?? "",
                        ListRename,
                        "inspectorlist",
                        CloseAllLabelWindows,    // the popup's own CX button closes Show All too (and all others)
                        ShowAllLabels,           // the popup's own S button: relaunch Show All (refresh)
                        _getCheckedOp,
                        _setCheckedOp,
                        _setCheckedBatchOp,
                        _getCheckedBatchOp) { Owner = this };
                    _listWindow.Closed += (s2, e2) => _listWindow = null;
                    _listWindow.Show();
                }
                _listWindow.ShowForPage(page.Value);
                _listWindow.Activate();
                LblStatus.Text = $"List: page {page.Value}'s labels opened - edits commit to the sheet and database immediately.";
            }
            catch (Exception ex)
            {
                LblStatus.Text = "List failed: " + ex.Message;
            }
        }

        // The emphasis left on the grid after a structural operation (ORANGE = source, GREEN =
        // destination, larger font); it holds until the next instruction resets it.
        private Dictionary<(int page, int slot), CellStyle> _persistEmphasis = new Dictionary<(int, int), CellStyle>();

        /// <summary>
        /// Both are cleared to null by their own Closed handlers, so a null field means the window
        /// is not open.
        /// </summary>
        private InspectorListWindow _listWindow;            // the List popup for the selected page
        private InspectorListWindow _allWindow;             // the one-page-per-row roll of EVERY page's labels (Show All)

        // =====================================================================================
        // IDENTITY: the Sound Labels windows (per-page ones and Show All) speak (page, slot,
        // label) only; each maps back to the exact tile reference and funnels through the SAME
        // core rename (renameTileOp) the main inspector's U button uses - no parallel path.
        // =====================================================================================
        // A row's U commit: the corrected text comes from the row's OWN combobox (every label in it
        // is a checkbox item); the row's last specified slot, else the selected item's slot, is the
        // target. Works for any label, first to last.
        private void UpdateTileLabel(int page)
        {
            // Does nothing while an animation runs or when no rename delegate is set.
            if (_renameTileOp == null || _animTimer != null) return;
            if (!_rowCombos.TryGetValue(page, out var pc)) return;
            // The new label is the row's own combobox text with surrounding whitespace removed.
            string txt = pc.combo.Text?.Trim() ?? "";

            int slot;
            // The row's LAST interacted slot WINS over the combo's selected item: after any label
            // click/play on the row the combo text is the authoritative target, so switching between
            // rows (or just clicking a label) can never leave a stale remembered slot aiming U at a
            // different, already-renamed label.
            if (_rowLastSlot.TryGetValue(page, out int ls) && pc.slots.Contains(ls))
                slot = ls;
            else if (pc.combo.SelectedIndex >= 0 && pc.combo.SelectedIndex < pc.slots.Count)
                slot = pc.slots[pc.combo.SelectedIndex];
            else
            {
                LblStatus.Text = "U: pick the label to correct first (click its tile or choose it in the list).";
                return;
            }

            // The chosen slot and text go straight to the rename delegate; on refusal the grid and
            // the red U are left as they are.
            var refused = _renameTileOp(page, slot, txt);
            if (refused != null)
            {
                LblStatus.Text = "Label update refused: " + refused;
                return;
            }
            // Refresh from the source of truth (loadPages); then reset the button back to its plain colour.
            _pages = _loadPages() ?? _pages;
            // After a rebuild every row has a fresh U button, and the line below clears this row's
            // highlight explicitly.
            BuildRows(_pages, null, null);
            RefreshAllListWindows();
            { if (_rowUButtons.TryGetValue(page, out var b)) b.Background = null; }
            LblStatus.Text = $"Label updated: Page {page} Slot {slot} → '{txt}'.";
        }

        // The explicitly TICKED labels of the whole grid, in stable page/slot order - the basis of the
        // L|R stereo-pair render. Identity is the slot; the row's controls resolve it.
        private List<InspectorTileRef> CollectCheckedRefs()
        {
            // Tick state is read from the checkbox items of the rows on screen, so pages hidden by
            // the filter add nothing.
            var result = new List<InspectorTileRef>();
            foreach (var kv in _rowCombos.OrderBy(k => k.Key))
            {
                int pg = kv.Key;
                foreach (var it in kv.Value.combo.Items)
                {
                    if (it is CheckBox cb && cb.IsChecked == true && cb.Tag is int slot)
                        result.Add(new InspectorTileRef { PageNumber = pg, Slot = slot });
                }
            }
            return result
                .OrderBy(r => r.PageNumber)
                .ThenBy(r => r.Slot)
                .ToList();
        }

        // "L|R": render ONE stereo pair from the two explicitly TICKED MIDIs, in page/slot
        // order. Needs exactly TWO ticked labels; the result is reported as a toast.
        private readonly Func<List<InspectorTileRef>, string> _stereoPairOp;

        private void BtnStereoLR_Click(object sender, RoutedEventArgs e)
        {
            // The L|R render needs exactly two ticked labels across the whole grid, in
            // page-then-slot order; any other count only writes a hint to the status line.
            if (_stereoPairOp == null) return;
            var sel = CollectCheckedRefs();
            if (sel.Count != 2)
            {
                LblStatus.Text = "Tick EXACTLY two MIDIs (their sound checkboxes) for an L|R render.";
                return;
            }
            string refused = _stereoPairOp(sel);
            LblStatus.Text = refused ?? "Rendering the L|R stereo pair — watch the toast.";
        }

        /// <summary>
        /// Gathers the ticked slots in selector order; with nothing ticked it plays the last
        /// specified slot. Ticks on slots 3 and 7 send [3, 7] as "2 ticked sounds together".
        /// </summary>
        private void PlayRow(int page)
        {
            if (_playPageOp == null) return;
            if (!_rowCombos.TryGetValue(page, out var rc)) return;

            var slots = new List<int>();
            string what;
            string shownLabel = null;
            var tickedLabels = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in rc.combo.Items)
            {
                if (item is CheckBox cb && cb.IsChecked == true && cb.Tag is int slot)
                {
                    slots.Add(slot);
                    if (cb.Content is string s && !string.IsNullOrWhiteSpace(s)) tickedLabels.Add(s);
                    // The first ticked label is remembered so it can be shown in the box
                    // afterwards.
                    if (shownLabel == null) shownLabel = cb.Content as string;
                }
            }
            // Update the row's ticked set in place: the row's checkboxes keep a reference to it.
            if (_checkedLabels.TryGetValue(page, out var existingSet))
            {
                // The ticked set is updated in place, because the row's checkbox handlers hold a
                // reference to this same set object.
                existingSet.Clear();
                existingSet.UnionWith(tickedLabels);
            }
            else
            {
                _checkedLabels[page] = tickedLabels;
            }

            string kind = IsUrl ? "link" : "sound";
            if (slots.Count > 0)
            {
                what = slots.Count == 1
                    ? $"the ticked {kind} (slot {slots[0]})"
                    : IsUrl ? $"{slots.Count} ticked links" : $"{slots.Count} ticked sounds together";
            }
            else if (_rowLastSlot.TryGetValue(page, out int last) && rc.slots.Contains(last))
            {
                // The fallback slot is used only when it is still one of the row's content slots.
                slots = new List<int> { last };
                what = $"only the specified {kind} (slot {last})";
                shownLabel = rc.combo.Items.OfType<CheckBox>()
                    .FirstOrDefault(cb => cb.Tag is int n && n == last)?.Content as string;
            }
            else
            {
                Logger.Log($"[Inspector] P page {page}: nothing ticked and no sound specified - not played.");
                LblStatus.Text = IsUrl
                    ? "Open: tick the links to open, or click one tile to specify it."
                    : "P: tick the sounds that should sing together, or click one tile to specify it.";
                return;
            }

            Logger.Log($"[Inspector] P page {page}: requesting {what} (slots [{string.Join(",", slots)}]).");
            // A refusal leaves the selector text, the remembered slot and the play colours
            // unchanged.
            string refused = _playPageOp(page, slots);
            if (refused != null)
            {
                Logger.Log($"[Inspector] P page {page} REFUSED: {refused}");
                LblStatus.Text = IsUrl ? "Open refused: " + refused : "Play refused: " + refused;
                return;
            }

            if (!string.IsNullOrEmpty(shownLabel))
            {
                // The shown label is written with the programmatic flag set; the flag is cleared
                // later through the dispatcher, after the text change has run, so U does not turn
                // red.
                _programmaticComboEdit = true;
                rc.combo.Text = shownLabel;
                Dispatcher.BeginInvoke(new Action(() => _programmaticComboEdit = false));
            }
            // A single-slot play becomes the row's remembered slot.
            if (slots.Count == 1) _rowLastSlot[page] = slots[0];

            // Links are only opened, so no row is marked as playing.
            if (IsUrl)
            {
                LblStatus.Text = $"Page {page}: opened {what} in the browser.";
                return;
            }
            _activePlayRow = page;
            PaintRowColours(page);
            LblStatus.Text = $"Playing page {page}: {what}.";
        }

        /// <summary>
        /// Returns every row's four buttons to black; PaintRowColours uses it first so that at most
        /// one row is coloured.
        /// </summary>
        private void ResetAllRowColours()
        {
            foreach (var kv in _rowPascButtons)
            {
                kv.Value.P.Foreground = FgIdle;
                kv.Value.A.Foreground = FgIdle;
                kv.Value.S.Foreground = FgIdle;
                kv.Value.C.Foreground = FgIdle;
            }
        }

        private void PaintRowColours(int page)
        {
            ResetAllRowColours();
            if (!_rowPascButtons.TryGetValue(page, out var b)) return;
            b.P.Foreground = FgPlayOn;
            b.A.Foreground = FgPauseOn;
            b.S.Foreground = FgStopOn;
            b.C.Foreground = FgClearOn;
        }

        // Any control touched on a row makes it the current row; a sound row taking over from the
        // playing row stops that playback first.
        private void EnterRow(int page)
        {
            // In link mode touching a row only records it. In sound mode, touching a row other
            // than the playing one stops playback first; the colours are reset either way, and the
            // next P paints them again.
            _lastTouchedPage = page;
            if (IsUrl) return;
            if (_activePlayRow.HasValue && _activePlayRow != page)
            {
                _stopPlaybackOp?.Invoke();
                Logger.Log($"[Inspector] ROW SWITCH: row {_activePlayRow} released (stopped) - row {page} takes over.");
                _activePlayRow = null;
            }
            ResetAllRowColours();
        }

        /// <summary>
        /// The URL comparison ignores case.
        /// </summary>
        private bool IsUrl => string.Equals(_formatTag, "URL", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Copies the ticked links, or the remembered slot when none are ticked, in slot order.
        /// Each line is label, TAB, address, or just the address when the label is blank; tiles
        /// without an address are skipped.
        /// </summary>
        private void CopyRowLinks(int page)
        {
            try
            {
                if (!_rowCombos.TryGetValue(page, out var rc)) return;
                var pm = _pages.FirstOrDefault(p => p.PageNumber == page);
                if (pm == null) return;

                var slots = rc.combo.Items.OfType<CheckBox>()
                    .Where(cb => cb.IsChecked == true && cb.Tag is int)
                    .Select(cb => (int)cb.Tag)
                    .ToList();
                if (slots.Count == 0 && _rowLastSlot.TryGetValue(page, out int last) && rc.slots.Contains(last))
                    slots.Add(last);
                if (slots.Count == 0)
                {
                    LblStatus.Text = "Copy: tick the links to copy, or click one tile to specify it.";
                    return;
                }

                var sb = new StringBuilder();
                int copied = 0;
                foreach (int sl in slots.OrderBy(x => x))
                {
                    var tile = pm.Tiles.FirstOrDefault(x => x.Slot == sl);
                    if (tile != null && !string.IsNullOrWhiteSpace(tile.MediaPath))
                    {
                        sb.AppendLine(string.IsNullOrWhiteSpace(tile.Label) ? tile.MediaPath : tile.Label + "\t" + tile.MediaPath);
                        copied++;
                    }
                }
                if (copied == 0)
                {
                    LblStatus.Text = "Copy: the selected tiles hold no link address.";
                    return;
                }
                // Clipboard errors end up in the catch below and are shown in the status line.
                Clipboard.SetText(sb.ToString());
                Logger.Log($"[Inspector] URL Copy page {page}: {copied} link(s) copied.");
                LblStatus.Text = $"Page {page}: {copied} link(s) copied to the clipboard (label TAB address per line).";
            }
            catch (Exception ex)
            {
                Logger.Log("[Inspector] URL Copy failed: " + ex.Message);
                LblStatus.Text = "Copy failed: " + ex.Message;
            }
        }

        private void ClearSelection()
        {
            _source = null;
            _dest = null;
            RepaintSelection();
        }

        /// <summary>
        /// Recolours the existing cell buttons without a rebuild. Source and destination get orange
        /// or green fills with a black 3 px border; otherwise the colours saved in _cellBase are
        /// restored.
        /// </summary>
        private void RepaintSelection()
        {
            foreach (var kv in _cells)
            {
                var btn = kv.Value;
                var r = (InspectorTileRef)btn.Tag;
                bool isSrc = _source != null && _source.PageNumber == r.PageNumber && _source.Slot == r.Slot;
                bool isDst = _dest != null && _dest.PageNumber == r.PageNumber && _dest.Slot == r.Slot;
                _persistEmphasis.TryGetValue((r.PageNumber, r.Slot), out var emph);
                // The tile's label is read back from the first line of its tooltip, where
                // BuildRows put it; "(empty)" is not treated as a label.
                string tip = (string)btn.ToolTip;

                bool isTicked = false;
                if (!isSrc && !isDst && _checkedLabels.TryGetValue(r.PageNumber, out var set))
                {
                    int nl = tip.IndexOf('\n');
                    string label = (nl > 0 ? tip.Substring(0, nl) : tip).TrimEnd('\r').Trim();
                    isTicked = !string.IsNullOrWhiteSpace(label) && label != "(empty)" && set.Contains(label);
                }

                _cellBase.TryGetValue((r.PageNumber, r.Slot), out var baseStyle);
                // With no saved base, the fill is chosen from whether the tooltip starts with
                // "(empty)".
                btn.Background = isSrc ? BgSource : isDst ? BgDest : baseStyle.back ?? (tip.StartsWith("(empty)") ? BgEmpty : BgDefault);
                btn.BorderBrush = isSrc || isDst ? Brushes.Black : baseStyle.border ?? Brushes.Gray;
                btn.BorderThickness = isSrc || isDst ? new Thickness(3) : baseStyle.back != null ? baseStyle.px : new Thickness(1);
                // Text colour priority is the persisted emphasis (white on a blacked-out row),
                // then ticked purple (unless the base fixed the text colour), then the saved base
                // colour.
                if (emph?.Fore != null)
                {
                    btn.Foreground = baseStyle.blackout ? Brushes.White : emph.Fore;
                    btn.FontSize = emph.Big ? 16 : 12;
                    btn.FontWeight = FontWeights.Bold;
                }
                else if (isTicked)
                {
                    btn.Foreground = baseStyle.fixedFore ? baseStyle.fore : FgTicked;
                    btn.FontSize = 13;
                    btn.FontWeight = FontWeights.Bold;
                }
                else
                {
                    btn.Foreground = baseStyle.fore ?? Brushes.Black;
                    btn.FontSize = 12;
                    btn.FontWeight = FontWeights.SemiBold;
                }
            }
        }

        /// <summary>
        /// Common runner for the four tile operations. It checks the selection, snapshots the
        /// pages, calls the operation, reloads and then plays the frames that show the change.
        /// </summary>
        private void RunOp(string name, Func<string> op, bool needsDest, bool isSwap = false, bool isDelete = false, bool isDuplicate = false)
        {
            if (_animTimer != null) return;
            if (_source == null)
            {
                LblStatus.Text = name + ": click a SOURCE tile first (it turns orange).";
                return;
            }
            if (needsDest && _dest == null)
            {
                LblStatus.Text = name + ": click a DESTINATION tile (the second clicked is always the destination).";
                return;
            }
            // The selection is copied because ClearSelection below resets the fields before the
            // frames are built.
            var src = _source;
            var dst = _dest;
            // Starting a new instruction drops the previous emphasis.
            _persistEmphasis = new Dictionary<(int, int), CellStyle>();
            // A deep copy, so the before-frames keep the old layout once _pages is replaced.
            var before = ClonePages(_pages);
            try
            {
                string refused = op();
                if (refused != null)
                {
                    LblStatus.Text = name + " refused: " + refused;
                    return;
                }
                var after = _loadPages() ?? new List<InspectorPageModel>();
                // Pages that appear only after the operation are ticked automatically. If pages
                // were 1 to 3 and now 1 to 4, page 4 joins the ticked set.
                var newPages = after.Select(p => p.PageNumber)
                                    .Where(n => before.All(bp => bp.PageNumber != n))
                                    .ToList();
                _pages = after;
                RebuildPageChecks(new HashSet<int>(_pageChecks.Where(c => c.IsChecked == true)
                                                              .Select(c => (int)c.Tag)
                                                              .Concat(newPages)));
                ClearSelection();
                PlayFrames(BuildTileOpFrames(name, before, after, src, dst, isSwap, isDelete, isDuplicate));
            }
            catch (Exception ex)
            {
                LblStatus.Text = name + " failed: " + ex.Message;
            }
        }

        /// <summary>
        /// Swap and Replace need both tiles; Delete only uses the source.
        /// </summary>
        private void BtnSwap_Click(object sender, RoutedEventArgs e) =>
            RunOp("Swap", () => _swapOp(_source, _dest), true, true, false, false);

        private void BtnReplace_Click(object sender, RoutedEventArgs e) =>
            RunOp("Replace", () => _replaceOp(_source, _dest), true, false, false, false);

        private void BtnDelete_Click(object sender, RoutedEventArgs e) =>
            RunOp("Delete", () => _deleteOp(_source), false, false, true, false);

        /// <summary>
        /// The duplicate checkbox is read both for the delegate argument and for the frame builder,
        /// so the operation and its animation match.
        /// </summary>
        private void BtnInsert_Click(object sender, RoutedEventArgs e) =>
            RunOp(ChkDuplicate.IsChecked == true ? "Insert (duplicate)" : "Insert",
                  () => _insertOp(_source, _dest, ChkDuplicate.IsChecked == true),
                  true, false, false, ChkDuplicate.IsChecked == true);

        /// <summary>
        /// Applies a page title through the host. The grid is rebuilt only on success; the status
        /// line reports either outcome.
        /// </summary>
        private void ApplyTitle(int page, string title)
        {
            if (_applyTitleOp == null || _animTimer != null) return;
            _persistEmphasis = new Dictionary<(int, int), CellStyle>();
            string refused = _applyTitleOp(page, title);
            LblStatus.Text = refused == null
                ? $"Title of page {page} applied: '{title}' — the dropdown selector now shows it."
                : "Title apply refused: " + refused;
            if (refused == null)
            {
                _pages = _loadPages() ?? _pages;
                BuildRows(_pages, null, null);
            }
        }

        /// <summary>
        /// Swaps a page with its neighbour. The neighbour is worked out from the old order before
        /// the call; at either end it is the page itself, so with pages 1 to 3, moving page 3 down
        /// gives other = 3.
        /// </summary>
        private void MovePage(int page, int delta)
        {
            if (_movePageOp == null || _animTimer != null) return;
            _persistEmphasis = new Dictionary<(int, int), CellStyle>();
            var before = ClonePages(_pages);
            var ordered = before.OrderBy(p => p.PageNumber).ToList();
            int targetIdx = ordered.FindIndex(p => p.PageNumber == page) + delta;
            int other = targetIdx >= 0 && targetIdx < ordered.Count ? ordered[targetIdx].PageNumber : page;

            string refused = _movePageOp(page, delta);
            if (refused != null)
            {
                LblStatus.Text = "Order sequence refused: " + refused;
                return;
            }
            var after = _loadPages() ?? _pages;
            _pages = after;

            // The three frames show red borders on the old order, green borders on the new order,
            // and then a plain grid with no delay, which ends the animation.
            var moving = new Dictionary<int, (Brush, double)> { [page] = (BorderRed, 3), [other] = (BorderRed, 3) };
            var moved = new Dictionary<int, (Brush, double)> { [page] = (BorderGreen, 3), [other] = (BorderGreen, 3) };
            PlayFrames(new List<AnimFrame>
            {
                new AnimFrame(before, null, moving, $"Order sequence: pages {page} ↔ {other} — moving…", 500),
                new AnimFrame(after, null, moved, $"Order sequence: pages {page} ↔ {other} — moved (titles travelled with their pages).", 500),
                new AnimFrame(after, null, null, "Order sequence complete — applied real time to the pages and the dropdown selector.", 0)
            });
        }

        private static List<InspectorPageModel> ClonePages(List<InspectorPageModel> src)
        {
            // Copies every page and tile field, so later changes to the copy, such as those made
            // by FromCells, never reach the source list.
            return src.Select(p => new InspectorPageModel
            {
                PageNumber = p.PageNumber,
                Title = p.Title,
                Tiles = p.Tiles.Select(t => new InspectorTileModel
                {
                    Slot = t.Slot,
                    Label = t.Label,
                    HasContent = t.HasContent,
                    MediaMissing = t.MediaMissing,
                    MediaPath = t.MediaPath,
                    Skin = t.Skin
                }).ToList()
            }).ToList();
        }

        // Every (page, slot) cell in page then slot order.
        private static List<(int, int)> CellOrder(List<InspectorPageModel> model)
        {
            // Flattens all pages into one sequence: pages 1 (slots 1, 2) and 2 (slot 1) give
            // (1,1), (1,2), (2,1).
            return model.OrderBy(p => p.PageNumber)
                        .SelectMany(p => p.Tiles.OrderBy(t => t.Slot).Select(t => (p.PageNumber, t.Slot)))
                        .ToList();
        }

        // A copy of the template with the cell contents written back in the given cell order.
        private static List<InspectorPageModel> FromCells(List<InspectorPageModel> template, List<(int, int)> order,
                                                          List<(string label, bool hasContent)> cells)
        {
            // Position i of the cells goes to the tile at order[i]. Extra cells are ignored, and
            // MediaMissing, skin and path stay with the position, not the content.
            var result = ClonePages(template);
            var byPage = result.ToDictionary(p => p.PageNumber);
            // When order lists the same tile twice, the later index is written last, so its value
            // is the one kept.
            for (int i = 0; i < order.Count && i < cells.Count; i++)
            {
                var (pg, sl) = order[i];
                var tile = byPage[pg].Tiles.First(x => x.Slot == sl);
                tile.Label = cells[i].label;
                tile.HasContent = cells[i].hasContent;
            }
            return result;
        }

        /// <summary>
        /// Replays the operation on a flat copy of every label (pages in order, slots in order) and
        /// turns each step into a frame. The frames are a visual replay; the final frames show the
        /// actual reloaded pages.
        /// </summary>
        private List<AnimFrame> BuildTileOpFrames(string opName, List<InspectorPageModel> before, List<InspectorPageModel> after,
                                                  InspectorTileRef src, InspectorTileRef dst,
                                                  bool isSwap, bool isDelete, bool isDuplicate)
        {
            var frames = new List<AnimFrame>();
            var order = CellOrder(before);
            var cells = new List<(string label, bool hasContent)>();
            foreach (var (pg, sl) in order)
            {
                var t = before.First(p => p.PageNumber == pg).Tiles.First(x => x.Slot == sl);
                cells.Add((t.Label, t.HasContent));
            }

            int srcIdx = order.FindIndex(c => c.Item1 == src.PageNumber && c.Item2 == src.Slot);
            int dstIdx = dst != null ? order.FindIndex(c => c.Item1 == dst.PageNumber && c.Item2 == dst.Slot) : -1;
            // A source that is not in the old model gets a single closing frame.
            if (srcIdx < 0)
            {
                frames.Add(new AnimFrame(after, null, null, opName + " done.", 0));
                return frames;
            }
            // Without a destination, the last cell with content is the target.
            if (dstIdx < 0) dstIdx = cells.FindLastIndex(c => c.hasContent);

            CellStyle SrcSel() => new CellStyle { Back = BgSource, Border = Brushes.Black, BorderPx = 3 };
            CellStyle DstSel() => new CellStyle { Back = BgDest, Border = Brushes.Black, BorderPx = 3 };

            (int, int) srcKey = (src.PageNumber, src.Slot);
            (int, int) dstKey = dst != null ? (dst.PageNumber, dst.Slot) : order[Math.Max(dstIdx, 0)];

            // The destination key is the clicked destination, or without one the cell at dstIdx
            // (the first cell when none has content); the opening frame highlights the selection
            // for 250 ms.
            var selection = new Dictionary<(int, int), CellStyle> { [srcKey] = SrcSel() };
            if (dst != null) selection[dstKey] = DstSel();
            frames.Add(new AnimFrame(before, selection, null,
                $"{opName} — SOURCE {src}" + (dst != null ? $", DESTINATION {dst}" : "") + ".", 250));

            var work = cells.ToList();
            // The source's content is held here until it is planted at the destination.
            var moving = work[srcIdx];

            // Each frame is rendered from a fresh copy of the working cells, so later steps do not
            // change frames already built.
            void AddFrame(string caption, Dictionary<(int, int), CellStyle> extra = null, int delay = 250)
                => frames.Add(new AnimFrame(FromCells(before, order, work.ToList()), extra, null, caption, delay));

            // Swap hides both tiles for one frame and then exchanges their contents.
            if (isSwap && dst != null)
            {
                var lift = new Dictionary<(int, int), CellStyle> { [srcKey] = SrcSel(), [dstKey] = DstSel() };
                lift[srcKey].Hidden = true;
                lift[dstKey].Hidden = true;
                AddFrame(opName + " — the two tiles lift out…", lift);
                (work[srcIdx], work[dstIdx]) = (work[dstIdx], work[srcIdx]);
                AddFrame(opName + " — the two tiles change places.");
            }
            else if (isDuplicate && dst != null)
            {
                // A duplicate shifts every cell from the destination to the last filled cell one
                // place to the right. When the last filled cell is the final cell, a spare cell is
                // appended and mapped onto that same final tile.
                int lastFilled = work.FindLastIndex(c => c.hasContent);
                if (lastFilled + 1 >= work.Count)
                {
                    work.Add(("", false));
                    order.Add(order[order.Count - 1]);
                }
                int span = Math.Max(1, lastFilled - dstIdx + 1);
                // Cells move in batches of step so the animation takes at most about 12 frames: a
                // span of 30 cells gives step 3 and 10 frames.
                int step = Math.Max(1, (int)Math.Ceiling(span / 12d));
                for (int z = lastFilled; z >= dstIdx; z -= step)
                {
                    for (int k = 0; k < step && z - k >= dstIdx; k++)
                    {
                        work[z - k + 1] = work[z - k];
                        work[z - k] = ("", false);
                    }
                    AddFrame(opName + " — tiles push outward to open the insertion gap…");
                }
                work[dstIdx] = moving;
                AddFrame(opName + " — the exact copy of the SOURCE is planted.",
                         new Dictionary<(int, int), CellStyle> { [dstKey] = DstSel() });
            }
            else
            {
                // Replace, Insert and Delete lift the source out first, leaving its cell empty.
                var lift = new Dictionary<(int, int), CellStyle> { [srcKey] = SrcSel() };
                lift[srcKey].Hidden = true;
                if (dst != null) lift[dstKey] = DstSel();
                work[srcIdx] = ("", false);
                AddFrame(opName + " — the SOURCE lifts out (into memory)…", lift);

                // A delete seals the gap towards the last filled cell, never before the source.
                if (isDelete) dstIdx = Math.Max(work.FindLastIndex(c => c.hasContent), srcIdx);

                // Cells between source and destination shift one place towards the gap. For a
                // source at index 2 and a destination at 6, the distance is 4 and step is 1, so
                // four frames each shift one cell left before the source is planted at 6.
                int distance = Math.Abs(dstIdx - srcIdx);
                int step = Math.Max(1, (int)Math.Ceiling(distance / 12d));
                if (dstIdx > srcIdx)
                {
                    for (int at = srcIdx + 1; at <= dstIdx; at += step)
                    {
                        for (int k = 0; k < step && at + k <= dstIdx; k++)
                        {
                            work[at + k - 1] = work[at + k];
                            work[at + k] = ("", false);
                        }
                        AddFrame(opName + " — tiles move one by one to seal the gap…");
                    }
                }
                else if (dstIdx < srcIdx)
                {
                    // For a destination before the source, cells from the destination up to the
                    // source shift one place right to open a gap at the destination.
                    for (int at = srcIdx - 1; at >= dstIdx; at -= step)
                    {
                        for (int k = 0; k < step && at - k >= dstIdx; k++)
                        {
                            work[at - k + 1] = work[at - k];
                            work[at - k] = ("", false);
                        }
                        AddFrame(opName + " — tiles slide back one by one to open the destination…");
                    }
                }
                // A delete plants nothing; the gap stays sealed at the end.
                if (!isDelete)
                {
                    work[dstIdx] = moving;
                    AddFrame(opName + " — the SOURCE is planted at the destination.",
                             new Dictionary<(int, int), CellStyle> { [dstKey] = DstSel() });
                }
            }

            // A page emptied by the operation is blacked out, removed, and the pages below move up.
            if (after.Count < before.Count)
            {
                // Only runs when the reload has fewer pages than before. A page whose simulated
                // cells are all empty counts as emptied, and the removal is animated only when
                // exactly one page is emptied.
                var emptied = before
                    .Where(bp => Enumerable.Range(0, order.Count)
                                           .Where(ix => order[ix].Item1 == bp.PageNumber)
                                           .All(ix => !work[ix].hasContent))
                    .Select(bp => bp.PageNumber)
                    .OrderBy(n => n)
                    .ToList();
                if (emptied.Count == 1)
                {
                    int gone = emptied[0];
                    var lastModel = FromCells(before, order, work.ToList());
                    frames.Add(new AnimFrame(lastModel, null, null, $"{opName} — page {gone} is now empty: removing the page…", 250,
                        new Dictionary<int, RowState> { [gone] = RowState.Blackout }));
                    frames.Add(new AnimFrame(lastModel, null, null, $"{opName} — page {gone} removed; closing the page gap…", 250,
                        new Dictionary<int, RowState> { [gone] = RowState.Placeholder }));

                    var below = before.Where(bp => bp.PageNumber > gone)
                                      .OrderBy(bp => bp.PageNumber)
                                      .Select(bp => bp.PageNumber)
                                      .ToList();
                    // Pages below the removed one move up one at a time. With page 2 removed and
                    // pages 3 and 4 below it, step 1 renumbers 3 to 2 and leaves a placeholder at
                    // 3, and step 2 renumbers 4 to 3.
                    for (int step = 1; step <= below.Count; step++)
                    {
                        var shifted = ClonePages(lastModel).Where(pm => pm.PageNumber != gone).ToList();
                        foreach (var pm in shifted)
                            if (pm.PageNumber > gone && pm.PageNumber <= gone + step) pm.PageNumber -= 1;
                        Dictionary<int, RowState> states = null;
                        if (step < below.Count)
                            states = new Dictionary<int, RowState> { [gone + step] = RowState.Placeholder };
                        frames.Add(new AnimFrame(shifted, null, null, $"{opName} — page {gone + step} moves up to close the page gap…", 250, states));
                    }
                }
            }

            // From here on the frames show the real reloaded pages rather than the simulation.
            frames.Add(new AnimFrame(after, null, null, opName + " — renumbering…", 250));

            // After anything other than a delete, the destination gets the source's colour; for a
            // swap the source gets the destination's colour, for a duplicate the source keeps the
            // source colour, and for other moves a distinct source gets the destination colour.
            var emphasis = new Dictionary<(int, int), CellStyle>();
            if (!isDelete)
            {
                emphasis[dstKey] = new CellStyle { Fore = FgSource, Big = true };
                if (isSwap)
                    emphasis[srcKey] = new CellStyle { Fore = FgDest, Big = true };
                else if (isDuplicate)
                    emphasis[srcKey] = new CellStyle { Fore = FgSource, Big = true };
                else if (dst != null && srcKey != dstKey)
                    emphasis[srcKey] = new CellStyle { Fore = FgDest, Big = true };
            }
            // Stored so later rebuilds keep the emphasis until the next instruction replaces it.
            _persistEmphasis = emphasis;
            // The closing frame has no delay, so the animation ends on it.
            frames.Add(new AnimFrame(after, emphasis.Count > 0 ? emphasis : null, null,
                opName + " complete — ORANGE = source, GREEN = destination (larger font holds until the next instruction).", 0));
            return frames;
        }

        /// <summary>
        /// A new run replaces any running one and shows its first frame at once.
        /// </summary>
        private void PlayFrames(List<AnimFrame> frames)
        {
            StopAnimation();
            _frames = frames;
            _frameIndex = 0;
            ShowFrame();
        }

        /// <summary>
        /// Draws the current frame and sets its caption after BuildRows, so the caption replaces
        /// any status BuildRows wrote.
        /// </summary>
        private void ShowFrame()
        {
            if (_frames == null || _frameIndex >= _frames.Count)
            {
                StopAnimation();
                return;
            }
            var frame = _frames[_frameIndex];
            BuildRows(frame.Model, frame.CellStyles, frame.RowBorders, frame.RowStates);
            LblStatus.Text = frame.Caption;
            int delay = frame.DelayMs;
            _frameIndex++;
            // After the last frame, or a frame with no delay, the timer is dropped; a null
            // _animTimer re-enables the interactive handlers.
            if (_frameIndex >= _frames.Count || delay <= 0)
            {
                _animTimer?.Stop();
                _animTimer = null;
                _frames = null;
                return;
            }
            if (_animTimer == null) _animTimer = new DispatcherTimer();
            _animTimer.Interval = TimeSpan.FromMilliseconds(delay);
            // Removing the handler before adding it keeps exactly one subscription on a reused
            // timer; Stop then Start restarts the interval at this frame's delay.
            _animTimer.Tick -= AnimTick;
            _animTimer.Tick += AnimTick;
            _animTimer.Stop();
            _animTimer.Start();
        }

        /// <summary>
        /// Each tick stops the timer before the next frame is shown, so the timer works as a
        /// one-shot and every frame sets its own delay.
        /// </summary>
        private void AnimTick(object s, EventArgs e)
        {
            _animTimer?.Stop();
            ShowFrame();
        }

        /// <summary>
        /// Only ends the run; the grid keeps the last frame drawn until a caller rebuilds it.
        /// </summary>
        private void StopAnimation()
        {
            _animTimer?.Stop();
            _animTimer = null;
            _frames = null;
            _frameIndex = 0;
        }

        // Size and position are remembered in the layout file; a saved position is only used when
        // it still lies on the virtual screen.
        private void RestoreLayout()
        {
            try
            {
                // A missing file, or one that cannot be read or parsed, leaves the default size
                // and placement.
                if (!File.Exists(LayoutPath)) return;
                var state = JsonSerializer.Deserialize<LayoutState>(File.ReadAllText(LayoutPath));
                if (state == null) return;
                // Saved sizes under 400 by 300 are ignored.
                if (state.Width >= 400) Width = state.Width;
                if (state.Height >= 300) Height = state.Height;
                if (!double.IsNaN(state.Left) && !double.IsNaN(state.Top))
                {
                    double vl = SystemParameters.VirtualScreenLeft;
                    double vt = SystemParameters.VirtualScreenTop;
                    double vw = SystemParameters.VirtualScreenWidth;
                    double vh = SystemParameters.VirtualScreenHeight;
                    // A saved position is used only if the point 100 px right of and 40 px below
                    // the saved top-left corner lies on the virtual screen. On a screen from 0 to
                    // 1920, a saved Left of 1900 puts that point at 2000, so the default placement
                    // is used.
                    if (state.Left + 100 >= vl && state.Left + 100 <= vl + vw
                        && state.Top + 40 >= vt && state.Top + 40 <= vt + vh)
                    {
                        // Manual startup placement is needed, or Left and Top would be ignored.
                        WindowStartupLocation = WindowStartupLocation.Manual;
                        Left = state.Left;
                        Top = state.Top;
                    }
                }
            }
            catch { }
        }

        private void SaveLayout()
        {
            try
            {
                // Only the bounds of a normal, non-minimized and non-maximized window are written.
                if (WindowState != WindowState.Normal) return;
                var state = new LayoutState { Left = Left, Top = Top, Width = Width, Height = Height };
                lock (_layoutLock)
                {
                    string dir = Path.GetDirectoryName(LayoutPath);
                    // The folder is created on first save; write errors are ignored so saving the
                    // layout never interrupts the window.
                    if (!string.IsNullOrWhiteSpace(dir) && !Directory.Exists(dir))
                        Directory.CreateDirectory(dir);
                    File.WriteAllText(LayoutPath, JsonSerializer.Serialize(state));
                }
            }
            catch { }
        }
    }
}
