/*
 * A WPF user control that edits one page of labelled URLs. The page is a fixed grid of UrlCell
 * tiles, backed by a sheet file of label/URL line pairs and a metadata sidecar holding the title,
 * category, summary and each slot's score, classification and colour. Cell and header edits mark
 * the page dirty, and a one-second DispatcherTimer then writes the sheet, the sidecar and a
 * database mirror through SaveAllBtn_Click; LoadBytes refills the cells from a sheet's bytes. A
 * playlist opens ticked cells in turn, by hand or on a timer. Session-wide edits from the pages
 * inspector and the group-arrange button read every page into one flat list of filled tiles,
 * rearrange it and rewrite all pages, with metadata following each tile. Classification tools
 * count, strip, delete and export one classification's URLs across a chosen scope; the export is a
 * standalone HTML page with its own script.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

using FENVETIA.Core.Config;
using FENVETIA.Core.Models;
using FENVETIA.Core.Security;
using FENVETIA.Core.Utils;
using FENVETIA.UI.Helpers;
using FENVETIA.UI.Services;

namespace FENVETIA.UI.Preview
{
    public partial class UrlGroupPreview : UserControl
    {
        /// <summary>
        /// Whether each playlist timer tick advances to the next entry. It is set from PlAutoChk on
        /// Start and whenever the box changes, and cleared by Stop.
        /// </summary>
        private bool _playlistAuto;
        /// <summary>
        /// Whether Prev and Next wrap around the ends of _playlistOrder instead of stopping at the
        /// first or last entry. It is persisted as UrlCycle.
        /// </summary>
        private bool _playlistCycle;
        private string _backingFilePath;
        /// <summary>
        /// Set by cell, header and layout edits. Cleared by a successful sheet write, a path switch
        /// or a reload. Unloaded and FlushPendingUrlEdits save only while it is set.
        /// </summary>
        private bool _dirty;
        /// <summary>
        /// True while LoadBytes refills the cells, so the ValuesChanged events raised by that
        /// refill neither mark the page dirty nor start the save timer.
        /// </summary>
        private bool _loadingSheet;
        /// <summary>
        /// Guards OnCellDeleteRequested against re-entry while a delete and its save are still
        /// running.
        /// </summary>
        private bool _deleting;
        /// <summary>
        /// Raised while RefreshPageTitleCombo rebuilds the title list, so the programmatic
        /// selection does not navigate to another page.
        /// </summary>
        private bool _suppressPageJump;

        /// <summary>
        /// Host-supplied database callbacks. GetSheetDbTitle maps a sheet path to its stored title,
        /// and UpdateSheetTitleInDb stores a new one. SetSheetPageNumberInDb renumbers a sheet.
        /// RunUrlCompaction returns how many emptied pages it removed, negative meaning failure.
        /// Every caller checks for null before using these.
        /// </summary>
        public Func<string, string> GetSheetDbTitle;
        public Func<string, string, bool> UpdateSheetTitleInDb;
        public Func<string, int, bool> SetSheetPageNumberInDb;
        public Func<int> RunUrlCompaction;

        /// <summary>
        /// Slot count per page. The grid, the parsers, the sheet writer and the inspector's page
        /// chunking all size pages by this value.
        /// </summary>
        private static int MaxEntries => FENVETIA.Core.Config.FenvetiaLimits.MaxUrlPairs;

        /// <summary>
        /// MetaShown fires when a loaded header is shown, and MetaChanged after a header save.
        /// QuickLabelFinished fires when quick label entry closes, carrying the newest filled
        /// cell's label and URL and the filled count.
        /// </summary>
        public event Action<string, string, string> MetaShown;
        public event Action<string, string, string> MetaChanged;
        public event Action<string, string, int> QuickLabelFinished;

        /// <summary>
        /// Host callbacks: the current session name, a notice that pages were added or removed, the
        /// session's sheet paths for a given sheet, and a sheet's page number, session and
        /// category.
        /// </summary>
        public Func<string> GetCurrentSession { get; set; }
        public Action SheetStructureChanged { get; set; }
        public Func<string, List<string>> GetSessionSheetPaths { get; set; }
        public Func<string, (int PageNumber, string Session, string Category)> GetSheetInfo { get; set; }

        /// <summary>
        /// Rebinds the view to another sheet, and the order of steps matters. A pending auto-save
        /// is flushed while _backingFilePath still names the outgoing page; only then is the field
        /// replaced and the new sidecar shown in the header. The cells are not reloaded here;
        /// LoadBytes does that.
        /// </summary>
        public string BackingFilePath
        {
            get => _backingFilePath;
            set
            {
                // Paths compare case-insensitively. Rebinding the same file, even in another
                // casing, leaves the cells, the sidecar and any pending save untouched.
                if (string.Equals(_backingFilePath, value, StringComparison.OrdinalIgnoreCase)) return;

                // An enabled save timer means edits are waiting, and those edits belong to the old
                // page. They are written now, before the path changes; otherwise they would land
                // in the new page's file.
                if (_saveTimer.IsEnabled)
                {
                    _saveTimer.Stop();
                    if (_dirty && !string.IsNullOrWhiteSpace(_backingFilePath))
                    {
                        FENVETIA.Core.Utils.Logger.Log("[PAGESYNC] URL-FLUSH: pending auto-save flushed to the OUTGOING page before the path switch");
                        // The save still targets the old path here. A failure is swallowed so the
                        // switch goes ahead.
                        try { SaveAllBtn_Click(this, new RoutedEventArgs()); } catch { }
                    }
                }
                // Cleared whether or not a save ran, so no dirty state carries over to the new
                // page.
                _dirty = false;

                FENVETIA.Core.Utils.Logger.Log("[UrlGroupPreview.BackingFilePath] SET: Old=" + _backingFilePath + ", New=" + value);
                _backingFilePath = value;

                // A blank new path leaves _meta and the header as they were.
                if (!string.IsNullOrWhiteSpace(_backingFilePath))
                {
                    FENVETIA.Core.Utils.Logger.Log("[UrlGroupPreview.BackingFilePath] Loading metadata from: " + _backingFilePath);
                    _meta = FENVETIA.Core.Models.UrlSheetMeta.LoadFor(_backingFilePath);
                    // The title is healed on load, so stacked page prefixes are neither shown nor
                    // written back by the next save.
                    _meta.Title = HealStackedPageLabels(_meta.Title);
                    FENVETIA.Core.Utils.Logger.Log($"[UrlGroupPreview.BackingFilePath] Loaded - Title={_meta.Title}, Category={_meta.Category}, Summary={_meta.Summary}");
                    ApplyMetaToHeader();
                    FENVETIA.Core.Utils.Logger.Log("[UrlGroupPreview.BackingFilePath] Applied to UI - Title=" + MetaTitle.Text + ", Category=" + MetaCategory.Text);
                }
            }
        }

        // Strip stacked "Page N - " prefixes that earlier saves wrote into the title.
        private static string HealStackedPageLabels(string title)
        {
            if (string.IsNullOrWhiteSpace(title)) return title;
            // Matches one or more leading "Page <digits>" groups, each followed by one or two
            // hyphen, en dash or em dash characters with surrounding spaces, ignoring case. For
            // "Page 3 - Page 3 - Notes" the whole prefix goes, leaving "Notes".
            var stacked = new Regex(@"^\s*(?:Page\s+\d+\s*[—–-]{1,2}\s*){1,}", RegexOptions.IgnoreCase);
            string healed = stacked.Replace(title, "").Trim();
            // A title made only of such prefixes, such as "Page 2 - ", would heal to an empty
            // string. The original is returned instead, so the title never vanishes.
            if (healed.Length == 0) return title;
            if (healed != title)
                FENVETIA.Core.Utils.Logger.Log($"[PAGESYNC] URL-SIDECAR-HEAL: '{title}' → '{healed}'");
            return healed;
        }

        /// <summary>
        /// Exactly MaxEntries tiles, built once in BuildFixedGrid. Slot i of the sheet and of every
        /// sidecar map is _cells[i]. Content moves between cells, but the cell objects never change
        /// position.
        /// </summary>
        private readonly List<UrlCell> _cells = new List<UrlCell>();
        /// <summary>
        /// 0-based cell indexes in the order they were ticked, without duplicates. _playlistCursor
        /// points into this list, or is -1 when no playlist position is set.
        /// </summary>
        private readonly List<int> _playlistOrder = new List<int>();
        private int _playlistCursor = -1;
        /// <summary>
        /// RestartAutoTimer replaces this interval with the value from the duration box; 30 seconds
        /// is only the starting value.
        /// </summary>
        private readonly DispatcherTimer _playlistTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        /// <summary>
        /// Mirrors the bound sheet's sidecar. The title is kept here rather than read back from the
        /// header, because the header's combo displays page titles.
        /// </summary>
        private FENVETIA.Core.Models.UrlSheetMeta _meta = new FENVETIA.Core.Models.UrlSheetMeta();
        /// <summary>
        /// One-second delay before auto-save. Each tick stops the timer and runs a full save.
        /// </summary>
        private readonly DispatcherTimer _saveTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        /// <summary>
        /// Session page numbers, parallel to MetaTitle's items and filled by RefreshPageTitleCombo,
        /// so a chosen combo index maps to a page.
        /// </summary>
        private List<int> _pageNumbers = new List<int>();

        /// <summary>
        /// The grid is built first, because the status text and the handlers below rely on _cells.
        /// Persisted playlist settings are then restored, and the save and lifecycle handlers are
        /// wired.
        /// </summary>
        public UrlGroupPreview()
        {
            InitializeComponent();
            BuildFixedGrid();
            UpdateStatus(0);

            // Cell widths depend on the laid-out host width, which is known only after load and
            // changes with every resize.
            Loaded += (_, __) => RecomputeCellWidths();
            SizeChanged += (_, __) => RecomputeCellWidths();
            Loaded += (_, __) => FENVETIA.Core.Utils.Logger.Log("[UrlGroupPreview.Loaded]");
            HeaderGrid.SizeChanged += HeaderGrid_SizeChanged;

            // Each tick advances the playlist while auto mode is on. If auto mode was switched off
            // in the meantime, the timer stops itself.
            _playlistTimer.Tick += (_, __) =>
            {
                if (_playlistAuto) { PlNextBtn_Click(this, new RoutedEventArgs()); return; }
                _playlistTimer.Stop();
            };

            var ui = PersistenceService.Load();
            _playlistCycle = ui.UrlCycle;
            PlCycleChk.IsChecked = ui.UrlCycle;
            // Persisted durations below five seconds are raised to five, the same floor
            // PlDurationBox_LostFocus enforces.
            int secs = Math.Max(5, ui.UrlAutoAdvanceSeconds);
            PlDurationBox.Text = secs.ToString();

            // _stickyClass is static, so a classification chosen in one instance of this view is
            // preselected in the next. The name passes through UrlClassifications.Add, and its
            // return value becomes the selection.
            GenClassBox.ItemsSource = FENVETIA.Core.Config.UrlClassifications.Items;
            GenClassBox.SelectedItem = string.IsNullOrWhiteSpace(_stickyClass)
                ? NoneClass
                : FENVETIA.Core.Config.UrlClassifications.Add(_stickyClass);
            // Choosing NONE clears the sticky classification. Any other choice is remembered and
            // the counter is recomputed for it.
            GenClassBox.SelectionChanged += (_, __) =>
            {
                string sel = GenClassBox.SelectedItem as string ?? "";
                _stickyClass = string.Equals(sel, NoneClass, StringComparison.OrdinalIgnoreCase) ? "" : sel;
                RefreshClassCount();
            };
            ScopeCurrentRb.Checked += (_, __) => RefreshClassCount();
            ScopeAllRb.Checked += (_, __) => RefreshClassCount();
            ScopeAllSessionsRb.Checked += (_, __) => RefreshClassCount();

            Loaded += (_, __) => RefreshGeneratedZips();
            // The all-sessions scope works only in registered mode. Otherwise its radio is
            // disabled and, if it was checked, the choice falls back to all pages of the session.
            Loaded += (_, __) =>
            {
                bool registered = MainWindow.RegisteredMode;
                ScopeAllSessionsRb.IsEnabled = registered;
                if (!registered)
                {
                    if (ScopeAllSessionsRb.IsChecked == true) ScopeAllRb.IsChecked = true;
                    ScopeAllSessionsRb.ToolTip = "All-sessions export is available in registered Dratano only";
                }
            };

            // The timer stops before saving, so one save runs per burst of edits; a later edit
            // starts it again.
            _saveTimer.Tick += (_, __) =>
            {
                _saveTimer.Stop();
                SaveAllBtn_Click(this, new RoutedEventArgs());
            };
            // Unsaved edits are written when the view leaves the visual tree, so replacing the
            // view does not lose them.
            Unloaded += (_, __) => { if (_dirty) SaveAllBtn_Click(this, new RoutedEventArgs()); };
            Unloaded += (_, __) => ResetCellColors();
            // The auto playlist pauses while the view is off screen and goes on when it is back,
            // so a page view that is replaced leaves no timer opening its links.
            Unloaded += (_, __) => _playlistTimer.Stop();
            // Resumes only a playlist that has a position (cursor 0 or above). RestartAutoTimer
            // itself does nothing unless auto mode is on.
            Loaded += (_, __) => { if (_playlistCursor >= 0) RestartAutoTimer(); };

            // MetaTitle takes ItemsSource and SelectedIndex, so its typed text is caught through
            // the routed TextBoxBase.TextChanged event. Every header edit restarts the one-second
            // save delay.
            MetaTitle.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler((_, __) => DeferAutoSave()));
            MetaCategory.TextChanged += (_, __) => DeferAutoSave();
            MetaSummary.TextChanged += (_, __) => DeferAutoSave();
        }

        // --- Playlist ------------------------------------------------------------
        private void OpenByIndex(int cellIndex)
        {
            // Out-of-range indexes are ignored, and an empty URL opens nothing, so an entry
            // pointing at a cleared cell is skipped.
            if (cellIndex < 0 || cellIndex >= _cells.Count) return;
            string url = _cells[cellIndex].GetValues().Item2;
            if (!string.IsNullOrWhiteSpace(url))
                UrlNavigationService.Open(url, null, true);
        }

        private void BuildPlaylistFromSelection()
        {
            // Rebuilt from the ticked cells in ascending index order. The cursor starts at the
            // first entry, or at -1 when nothing is ticked.
            _playlistOrder.Clear();
            foreach (int i in SelectedIndices().ToList())
                if (!_playlistOrder.Contains(i)) _playlistOrder.Add(i);
            _playlistCursor = _playlistOrder.Count > 0 ? 0 : -1;
            UpdatePlaylistPreview();
        }

        private void UpdatePlaylistPreview()
        {
            if (PlSeqPreview == null) return;
            if (_playlistOrder.Count == 0) { PlSeqPreview.Text = "(none)"; return; }
            // Shows 1-based positions: an order of cells [0, 4, 2] reads "1→5→3".
            PlSeqPreview.Text = string.Join("→", _playlistOrder.Select(i => (i + 1).ToString()));
        }

        /// <summary>
        /// Restarts from zero on every call, so a manual Prev or Next gives the link just opened a
        /// full interval.
        /// </summary>
        private void RestartAutoTimer()
        {
            _playlistTimer.Stop();
            if (!_playlistAuto) return;
            // A missing, unparsable or non-positive duration falls back to 30 seconds. The
            // five-second minimum is applied only when the box loses focus.
            if (!int.TryParse(PlDurationBox?.Text ?? "30", out int secs) || secs <= 0) secs = 30;
            _playlistTimer.Interval = TimeSpan.FromSeconds(secs);
            _playlistTimer.Start();
        }

        private void FlashDone(Button btn, string original) => UxFeedback.FlashDone(btn);

        /// <summary>
        /// An existing order, kept current by the cells' tick handlers, is reused; only an empty
        /// order is rebuilt from the ticks. The first entry opens at once, and auto mode follows
        /// the checkbox.
        /// </summary>
        private void PlStartBtn_Click(object sender, RoutedEventArgs e)
        {
            if (_playlistOrder.Count == 0) BuildPlaylistFromSelection();
            if (_playlistOrder.Count == 0)
            {
                StatusText.Text = "Playlist: select one or more tiles (checkbox) to create a sequence.";
                return;
            }
            _playlistCursor = 0;
            OpenByIndex(_playlistOrder[_playlistCursor]);
            _playlistAuto = PlAutoChk?.IsChecked == true;
            RestartAutoTimer();
            if (sender is Button b) FlashDone(b, "Start");
        }

        /// <summary>
        /// Setting the cursor to -1 also stops the Loaded handler from restarting the timer when
        /// the view returns.
        /// </summary>
        private void PlStopBtn_Click(object sender, RoutedEventArgs e)
        {
            _playlistTimer.Stop();
            _playlistAuto = false;
            _playlistCursor = -1;
            if (sender is Button b) FlashDone(b, "Stop");
        }

        /// <summary>
        /// Steps back one entry. With no position it opens the first entry. At the first entry it
        /// wraps to the last when cycling; otherwise it reopens the first.
        /// </summary>
        private void PlPrevBtn_Click(object sender, RoutedEventArgs e)
        {
            if (_playlistOrder.Count == 0) return;
            if (_playlistCursor < 0) _playlistCursor = 0;
            else
            {
                _playlistCursor--;
                if (_playlistCursor < 0)
                    _playlistCursor = _playlistCycle ? _playlistOrder.Count - 1 : 0;
            }
            OpenByIndex(_playlistOrder[_playlistCursor]);
            RestartAutoTimer();
            if (sender is Button b) FlashDone(b, "Prev");
        }

        /// <summary>
        /// Steps forward one entry; the auto timer calls this too. With no position it opens the
        /// first entry. Past the end it wraps to the first entry when cycling; otherwise the cursor
        /// stays on the last entry, which is opened again.
        /// </summary>
        private void PlNextBtn_Click(object sender, RoutedEventArgs e)
        {
            if (_playlistOrder.Count == 0) return;
            if (_playlistCursor < 0) _playlistCursor = 0;
            else
            {
                _playlistCursor++;
                if (_playlistCursor >= _playlistOrder.Count)
                    _playlistCursor = _playlistCycle ? 0 : _playlistOrder.Count - 1;
            }
            OpenByIndex(_playlistOrder[_playlistCursor]);
            RestartAutoTimer();
            if (sender is Button b) FlashDone(b, "Next");
        }

        /// <summary>
        /// Persists the cycle flag at once, so the next instance of this view starts with the same
        /// choice.
        /// </summary>
        private void PlCycleChk_Changed(object sender, RoutedEventArgs e)
        {
            _playlistCycle = PlCycleChk?.IsChecked == true;
            var ui = PersistenceService.Load();
            ui.UrlCycle = _playlistCycle;
            PersistenceService.Save(ui);
            StatusText.Text = _playlistCycle ? "Cycle: ON" : "Cycle: OFF";
        }

        private void PlAutoChk_Changed(object sender, RoutedEventArgs e)
        {
            _playlistAuto = PlAutoChk?.IsChecked == true;
            RestartAutoTimer();
            StatusText.Text = _playlistAuto ? "Auto-advance: ON" : "Auto-advance: OFF";
        }

        /// <summary>
        /// Unparsable text or values below five seconds are reset to 30, in the box as well. The
        /// accepted value is persisted and the timer restarted with it.
        /// </summary>
        private void PlDurationBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (!int.TryParse(PlDurationBox?.Text ?? "30", out int secs) || secs < 5)
            {
                secs = 30;
                PlDurationBox.Text = "30";
            }
            RestartAutoTimer();
            var ui = PersistenceService.Load();
            ui.UrlAutoAdvanceSeconds = secs;
            PersistenceService.Save(ui);
        }

        // --- Header ------------------------------------------------------------
        public void SetGroupMetadata(string title, string category, string summary)
        {
            FENVETIA.Core.Utils.Logger.Log($"[UrlGroupPreview.SetGroupMetadata] CALLED: Title='{title}', Category='{category}', Summary='{summary}'");
            MetaTitle.Text = string.IsNullOrWhiteSpace(title) ? "(none)" : title;
            MetaCategory.Text = string.IsNullOrWhiteSpace(category) ? "(none)" : category;
            MetaSummary.Text = string.IsNullOrWhiteSpace(summary) ? "(none)" : summary;
            FENVETIA.Core.Utils.Logger.Log("[UrlGroupPreview.SetGroupMetadata] SET UI: Title=" + MetaTitle.Text + ", Category=" + MetaCategory.Text);
        }

        /// <summary>
        /// At a header width of 280 pixels or less the add button is hidden.
        /// </summary>
        private void HeaderGrid_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (HeaderGrid.ActualWidth <= 280)
            {
                AddUrlBtn.Visibility = Visibility.Collapsed;
                SaveAllBtn.Content = "Save All";
                return;
            }
            AddUrlBtn.Visibility = Visibility.Visible;
            SaveAllBtn.Content = "Save All";
        }

        // --- Cell grid ---------------------------------------------------------
        private void BuildFixedGrid()
        {
            // A fixed five-column grid with enough rows for MaxEntries. With 23 slots, for
            // example, Ceiling(23 / 5) = 5 rows, the last one partly filled.
            int rows = Math.Max(1, (int)Math.Ceiling(MaxEntries / 5d));
            Cells.Columns = 5;
            Cells.Rows = rows;
            Cells.Children.Clear();
            _cells.Clear();

            for (int i = 0; i < MaxEntries; i++)
            {
                var cell = new UrlCell();
                // Each handler captures its own index, so a cell always reports as the same slot
                // even after its content has been moved.
                int capturedIndex = i;

                cell.FirstUrlEntered += (_, __) => EnableMaxOnParentWindow();
                // An edit starts the save timer only when it is idle, so the save runs one second
                // after the first edit of a burst; DeferAutoSave instead restarts the timer on
                // every call. Edits made by LoadBytes are ignored.
                cell.ValuesChanged += (_, __) =>
                {
                    if (_loadingSheet) return;
                    _dirty = true;
                    if (!_saveTimer.IsEnabled) _saveTimer.Start();
                };
                cell.DeleteRequested += OnCellDeleteRequested;
                // Ticking appends the cell to the playlist order; unticking removes it. If the
                // cursor then falls outside the shortened order, it moves to the last entry, or to
                // -1 once the order is empty.
                cell.SelectionChanged += (_, isChecked) =>
                {
                    if (isChecked)
                    {
                        if (!_playlistOrder.Contains(capturedIndex)) _playlistOrder.Add(capturedIndex);
                    }
                    else
                    {
                        _playlistOrder.Remove(capturedIndex);
                        if (_playlistCursor < 0 || _playlistCursor >= _playlistOrder.Count)
                            _playlistCursor = _playlistOrder.Count - 1;
                    }

                    var v = _cells[capturedIndex].GetValues();
                    string label = v.Item1, url = v.Item2;
                    if (!string.IsNullOrWhiteSpace(url))
                    {
                        // The store is keyed by URL, so a tick follows its link through moves and
                        // is shared by every page showing the same URL.
                        if (isChecked) FENVETIA.Core.Recall.TileSelectionStore.Url[url] = label ?? "";
                        else FENVETIA.Core.Recall.TileSelectionStore.Url.Remove(url);
                        FENVETIA.Core.Recall.TileSelectionStore.Save();
                    }
                    UpdatePlaylistPreview();
                    UpdateStatus(SelectedIndices().Count);
                };
                cell.PositionChanged += (s, newPos) =>
                {
                    // The cell reports a 1-based position, clamped into the grid: 0 maps to the
                    // first slot and anything past MaxEntries to the last.
                    int target = Math.Clamp(newPos - 1, 0, MaxEntries - 1);
                    if (capturedIndex != target) Reorder(capturedIndex, target);
                };
                cell.Activated += (s, __) =>
                {
                    // Only one cell is highlighted at a time.
                    foreach (var c in _cells) c.ClearHighlight();
                    ((UrlCell)s).SetHighlight(true);
                };

                _cells.Add(cell);
                Cells.Children.Add(cell);
            }
            RefreshOrdinalsAndCombos();
        }

        public void HighlightLastNonEmpty()
        {
            // Highlights the last cell whose URL box has text, after clearing every highlight. On
            // an empty page nothing is highlighted.
            foreach (var c in _cells) c.ClearHighlight();
            _cells.LastOrDefault(c => !string.IsNullOrWhiteSpace(c.UrlBox?.Text))?.SetHighlight(true);
        }

        // Move a cell to a new position: into an empty cell it moves, onto a filled cell it swaps.
        private void Reorder(int oldIdx, int newIdx)
        {
            if (oldIdx == newIdx) return;
            // Works on snapshots of every cell's values and looks, then writes all cells back. A
            // move is a rewrite of the whole grid, not a swap of cell objects.
            var vals = _cells.Select(c => c.GetValues()).ToList();
            var looks = CellLooks();
            var moving = vals[oldIdx];
            // If the target is empty, the moving entry lands there and its old slot is cleared
            // with a default score. Moving slot 2 into an empty slot 7 leaves slot 2 blank; moving
            // it onto a filled slot 7 swaps the two entries.
            if (string.IsNullOrWhiteSpace(vals[newIdx].Item2))
            {
                vals[newIdx] = moving;
                vals[oldIdx] = ("", "", FENVETIA.Core.Models.UrlScore.Default());
                looks[newIdx] = looks[oldIdx];
                looks[oldIdx] = ("", "");
            }
            else
            {
                (vals[oldIdx], vals[newIdx]) = (vals[newIdx], vals[oldIdx]);
                (looks[oldIdx], looks[newIdx]) = (looks[newIdx], looks[oldIdx]);
            }
            for (int i = 0; i < _cells.Count; i++)
            {
                _cells[i].SetValues(vals[i].Item1, vals[i].Item2, vals[i].Item3);
                SetCellLook(i, looks[i]);
            }
            // Ticks are kept by URL, so they follow the moved links.
            RefreshUrlSelectionVisuals();
            RefreshOrdinalsAndCombos();
            // A reorder always counts as an edit and restarts the save delay.
            _dirty = true;
            DeferAutoSave();
        }

        // Remove one cell and compact the filled cells to the front.
        private void DeleteAt(int index)
        {
            // Example with slots [A, -, B, C] and index 2: removing B gives [A, -, C]. The filled
            // entries [A, C] are packed to the front, and blanks pad the list back to MaxEntries:
            // [A, C, -, -]. Every gap closes, not only the removed slot.
            if (index < 0 || index >= _cells.Count) return;
            var all = _cells.Select(c => c.GetValues()).ToList();
            var looks = CellLooks();
            all.RemoveAt(index);
            looks.RemoveAt(index);
            var filled = all.Where(v => !string.IsNullOrWhiteSpace(v.Item2)).ToList();
            // Looks are filtered by the indexes of the already-shortened value list, so each
            // classification and colour stays with its entry. Blank slots get empty looks.
            var filledLooks = looks.Where((_, i) => !string.IsNullOrWhiteSpace(all[i].Item2)).ToList();
            // After one removal the list holds MaxEntries - 1 values. Padding is worked out from
            // the filled count so that exactly MaxEntries slots are rebuilt.
            int blanks = MaxEntries - filled.Count;
            var padding = Enumerable.Repeat(("", "", FENVETIA.Core.Models.UrlScore.Default()), blanks).ToList();
            var compacted = new List<(string, string, FENVETIA.Core.Models.UrlScore)>(MaxEntries);
            compacted.AddRange(filled);
            compacted.AddRange(padding);
            for (int i = 0; i < _cells.Count; i++)
            {
                _cells[i].SetValues(compacted[i].Item1, compacted[i].Item2, compacted[i].Item3);
                SetCellLook(i, i < filledLooks.Count ? filledLooks[i] : ("", ""));
            }
            RefreshUrlSelectionVisuals();
            RefreshOrdinalsAndCombos();
            UpdateStatus(filled.Count);
            _dirty = true;
            DeferAutoSave();
        }

        // A link's classification and colour move with it.
        private List<(string Cls, string Skin)> CellLooks() => _cells.Select(c => (c.Classification, c.SkinColour)).ToList();

        private void SetCellLook(int i, (string Cls, string Skin) look)
        {
            _cells[i].Classification = look.Cls;
            _cells[i].SkinColour = look.Skin;
        }

        private void RefreshOrdinalsAndCombos()
        {
            // Gives each cell its 1-based ordinal and the slot count, which bounds its position
            // choice.
            for (int i = 0; i < _cells.Count; i++)
                _cells[i].SetOrdinalAndMax(i + 1, MaxEntries);
        }

        private List<int> SelectedIndices()
        {
            // Ascending 0-based indexes of the ticked cells.
            var list = new List<int>();
            for (int i = 0; i < _cells.Count; i++)
                if (_cells[i].IsSelected) list.Add(i);
            return list;
        }

        private void DeferAutoSave()
        {
            // Debounce: every call restarts the one-second timer, so the save runs one second
            // after the last change. Calls are ignored while a sheet is loading.
            if (_loadingSheet) return;
            _dirty = true;
            if (_saveTimer.IsEnabled) _saveTimer.Stop();
            _saveTimer.Start();
        }

        private void OnCellDeleteRequested(object sender, EventArgs e)
        {
            // A single cell's delete compacts the page and saves at once rather than waiting for
            // the timer, then tells the host the page structure changed.
            if (_deleting) return;
            _deleting = true;
            try
            {
                int idx = _cells.IndexOf((UrlCell)sender);
                if (idx >= 0)
                {
                    DeleteAt(idx);
                    SaveAllBtn_Click(this, new RoutedEventArgs());
                    SheetStructureChanged?.Invoke();
                }
            }
            finally { _deleting = false; }
        }

        private void DeleteSelBtn_Click(object sender, RoutedEventArgs e) => DeleteCheckedOrAll();

        // Returns the number of deleted URLs, 0 when nothing was deleted, -1 when the page is empty.
        public int DeleteCheckedOrAll()
        {
            // picked holds the ticked cells and used holds the filled ones. On an empty page no
            // dialog is shown, and -1 tells the caller to delete the page itself.
            var picked = SelectedIndices();
            var used = Enumerable.Range(0, _cells.Count)
                .Where(i => !string.IsNullOrWhiteSpace(_cells[i].GetValues().Item2)).ToList();
            FENVETIA.Core.Utils.Logger.Log($"[UrlGroupPreview.Delete] checked={picked.Count} used={used.Count}");

            if (used.Count == 0)
            {
                StatusText.Text = "Delete: page is empty - deleting the page itself";
                return -1;
            }

            // The dialog receives the ticked and filled counts; Cancel returns 0 with nothing
            // changed.
            var scope = DeleteScopeDialog.Ask(this, picked.Count, used.Count, "URL");
            if (scope == DeleteScope.Cancel) return 0;
            if (scope == DeleteScope.Selected && picked.Count == 0)
            {
                StatusText.Text = "Delete: no cells are selected - nothing deleted";
                return 0;
            }
            // For the whole page every filled cell counts as picked, so the returned count equals
            // the number of URLs that were on the page.
            if (scope == DeleteScope.WholePage) picked = used;

            // DeleteAt packs every filled cell to the front, moving earlier ones past a gap too, so
            // the picked cells are emptied first and one DeleteAt packs the page.
            foreach (int i in picked) _cells[i].SetValues("", "", FENVETIA.Core.Models.UrlScore.Default());
            DeleteAt(picked.Min());

            StatusText.Text = $"Deleted {picked.Count} URL(s) - cells compacted";
            SaveAllBtn_Click(this, new RoutedEventArgs());
            SheetStructureChanged?.Invoke();
            return picked.Count;
        }

        // Copy every ticked URL (all pages) as "label TAB url" lines.
        private void CopySelBtn_Click(object sender, RoutedEventArgs e)
        {
            // Reads the cross-page selection store, not this page's ticks, so ticks made on other
            // pages are copied too. A blank label gives a line holding only the URL.
            var sel = FENVETIA.Core.Recall.TileSelectionStore.Url;
            if (sel.Count == 0)
            {
                StatusText.Text = "Copy → tick the Select box of each URL to copy first (any page)";
                return;
            }
            var lines = sel.Select(kv => string.IsNullOrWhiteSpace(kv.Value) ? kv.Key : kv.Value + "\t" + kv.Key);
            // A false result from ClipboardSafe.TrySetText shows a retry message and skips the
            // status update.
            if (!ClipboardSafe.TrySetText(string.Join(Environment.NewLine, lines)))
            {
                StatusText.Text = "Clipboard busy (held by another app) - try again";
                return;
            }
            UpdateStatus(sel.Count);
            if (sender is Button b) UxFeedback.FlashDone(b);
        }

        private void RecomputeCellWidths()
        {
            // The width comes from the first positive value among the cells host, the scroller
            // viewport and the scroller itself.
            double avail = CellsHost.ActualWidth;
            if (double.IsNaN(avail) || avail <= 0) avail = Scroller.ViewportWidth;
            if (double.IsNaN(avail) || avail <= 0) avail = Scroller.ActualWidth;

            FENVETIA.Core.Utils.Logger.Log($"[UrlGroupPreview.Recompute] available={avail:0.0} " +
                $"SV.V={Scroller.ViewportWidth:0.0} SV.A={Scroller.ActualWidth:0.0} " +
                $"VBar={Scroller.ComputedVerticalScrollBarVisibility}");

            // A visible scrollbar's width and a 40-pixel margin are taken off, and the rest is
            // split five ways, never below 120. With 1000 pixels and a 17-pixel scrollbar: (1000 -
            // 17 - 40) / 5 = 188.6, floored to 188.
            if (Scroller.ComputedVerticalScrollBarVisibility == Visibility.Visible)
                avail -= SystemParameters.VerticalScrollBarWidth;

            double usable = Math.Max(0, avail - 40);
            double width = Math.Max(120, Math.Floor(usable / 5));
            foreach (var c in _cells) c.Width = width;
        }

        // --- Sidecar metadata ----------------------------------------------------
        private void LoadSidecar()
        {
            // Replaces _meta with the bound sheet's sidecar, or a fresh one when nothing is bound,
            // and shows it in the header. LoadBytes calls this before filling the cells, because
            // the fill reads each slot's score, class and skin from _meta.
            FENVETIA.Core.Utils.Logger.Log("[UrlGroupPreview.LoadSidecar] ENTRY: BackingFilePath=" + BackingFilePath);
            if (string.IsNullOrWhiteSpace(BackingFilePath))
            {
                FENVETIA.Core.Utils.Logger.Log("[UrlGroupPreview.LoadSidecar] BackingFilePath is null/empty, creating new UrlSheetMeta");
                _meta = new FENVETIA.Core.Models.UrlSheetMeta();
                return;
            }
            FENVETIA.Core.Utils.Logger.Log("[UrlGroupPreview.LoadSidecar] Loading from: " + BackingFilePath);
            _meta = FENVETIA.Core.Models.UrlSheetMeta.LoadFor(BackingFilePath);
            _meta.Title = HealStackedPageLabels(_meta.Title);
            FENVETIA.Core.Utils.Logger.Log($"[UrlGroupPreview.LoadSidecar] Loaded - Title={_meta.Title}, Category={_meta.Category}, Summary={_meta.Summary}");
            ApplyMetaToHeader();
            FENVETIA.Core.Utils.Logger.Log("[UrlGroupPreview.LoadSidecar] EXIT");
        }

        private void ApplyMetaToHeader()
        {
            // The class counter is refreshed first. The boxes then show "(none)" for blank values,
            // and MetaShown receives empty strings instead of nulls.
            RefreshClassCount();
            MetaTitle.Text = string.IsNullOrWhiteSpace(_meta.Title) ? "(none)" : _meta.Title;
            MetaCategory.Text = string.IsNullOrWhiteSpace(_meta.Category) ? "(none)" : _meta.Category;
            MetaSummary.Text = string.IsNullOrWhiteSpace(_meta.Summary) ? "(none)" : _meta.Summary;
            MetaShown?.Invoke(_meta.Title ?? "", _meta.Category ?? "", _meta.Summary ?? "");
        }

        private static string NormalizeBox(string text)
        {
            // The inverse of the "(none)" display: the placeholder in any casing, or blank text,
            // becomes an empty string; anything else is trimmed.
            string t = (text ?? "").Trim();
            return t.Equals("(none)", StringComparison.OrdinalIgnoreCase) ? "" : t;
        }

        private (string Title, string Category, string Summary) CollectMetaFromHeader()
            => (NormalizeBox(MetaTitle.Text), NormalizeBox(MetaCategory.Text), NormalizeBox(MetaSummary.Text));

        // The title is never taken from the combo (it displays page titles); category and
        // summary come from the header. Scores, classes and skins are written per cell.
        private void SaveMetaSidecarAndDb()
        {
            // Nothing is written without a bound sheet.
            if (string.IsNullOrWhiteSpace(BackingFilePath)) return;

            var header = CollectMetaFromHeader();
            string category = header.Category;
            string summary = header.Summary;
            // The title comes from _meta, healed and trimmed. An empty result is stored as null.
            string title = HealStackedPageLabels(_meta.Title)?.Trim() ?? "";
            FENVETIA.Core.Utils.Logger.Log("[PAGESYNC] URL-SIDECAR-SAVE: Title preserved as '" + title + "' (combo display NEVER written); Category/Summary taken from header");

            _meta.Title = string.IsNullOrWhiteSpace(title) ? null : title;
            _meta.Category = category;
            _meta.Summary = summary;

            // The score map is rebuilt from scratch on every save. A score is stored as its three
            // characters T, E, C. Blank or "000" codes are left out, so a default score leaves no
            // entry for its slot.
            _meta.Scores.Clear();
            for (int i = 0; i < _cells.Count; i++)
            {
                var s = _cells[i].GetValues().Item3;
                string code = new string(new[] { s.T, s.E, s.C });
                if (!string.IsNullOrWhiteSpace(code) && code != "000") _meta.SetScore(i, code);
            }
            // Classes and skins are passed for every slot index, empty cells included. The maps
            // are keyed by slot position, which keeps them aligned with the sheet's line pairs.
            _meta.Classes.Clear();
            for (int i = 0; i < _cells.Count; i++) _meta.SetClass(i, _cells[i].Classification);
            _meta.Skins.Clear();
            for (int i = 0; i < _cells.Count; i++) _meta.SetSkin(i, _cells[i].SkinColour);
            // The sidecar is written before the database mirror, so a database failure cannot undo
            // the sidecar update.
            _meta.SaveFor(BackingFilePath);

            // The database row is mirrored only when a session name is available. Its errors are
            // logged and stop neither the save nor the MetaChanged event.
            string session = (GetCurrentSession?.Invoke() ?? "").Trim();
            if (!string.IsNullOrWhiteSpace(session))
            {
                try
                {
                    using (var db = new FENVETIA.Core.Storage.Sqlite.FenvetiaDb())
                        db.UpsertClipByPath(BackingFilePath, session, category, title, summary);
                }
                catch (Exception ex) { FENVETIA.Core.Utils.Logger.Log("[UrlGroupPreview] DB mirror failed: " + ex.Message); }
            }
            else FENVETIA.Core.Utils.Logger.Log("[UrlGroupPreview] Skipped DB mirror - no session available");

            MetaChanged?.Invoke(title, category, summary);
        }

        private void ResetCellColors()
        {
            // Clears the highlight and attention state of every cell when the view unloads.
            foreach (var c in _cells)
            {
                c.SetHighlight(false);
                c.ResetAttention();
            }
        }

        // --- Loading a sheet ------------------------------------------------------
        public void LoadBytes(byte[] bytes, string displayName)
        {
            // Fills the grid from a sheet's raw bytes. The loading flag is cleared by a
            // Background-priority dispatcher callback, which runs only after this synchronous work
            // has finished, so every ValuesChanged raised by the refill is ignored.
            _loadingSheet = true;
            _saveTimer.Stop();
            _dirty = false;
            Dispatcher.BeginInvoke(new Action(() => _loadingSheet = false), DispatcherPriority.Background);

            // Null bytes load as an empty page. "\r\n" and stray "\r" endings are normalised
            // before splitting.
            // The sheet's BOM and the line end after its last line start no line of their own.
            string text = bytes == null ? "" : Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF');
            // Example: "a\nb\n" becomes "a\nb" and splits into two lines. Without this step a
            // third, empty line would make the count odd and send the text to the coalescing
            // parser.
            if (text.EndsWith("\n")) text = text[..^1];
            var entries = ParseEntriesWithPlaceholders(
                text.Replace("\r\n", "\n").Split('\n').Select(s => s?.TrimEnd('\r') ?? "").ToList());

            // Must run before the loop, which reads scores, classes and skins per slot from _meta.
            LoadSidecar();

            // Every slot is written, so slots past the parsed entries are cleared instead of
            // keeping the previous page's content. A stored score needs at least three characters;
            // otherwise the default score is used.
            for (int i = 0; i < MaxEntries; i++)
            {
                string label = i < entries.Count ? entries[i].Label : "";
                string url = i < entries.Count ? entries[i].Url : "";
                var score = FENVETIA.Core.Models.UrlScore.Default();
                if (_meta.TryGetScore(i, out var code) && !string.IsNullOrEmpty(code) && code.Length >= 3)
                    score = new FENVETIA.Core.Models.UrlScore(code[0], code[1], code[2]);
                _cells[i].SetValues(label, url, score);
                _cells[i].Classification = _meta.TryGetClass(i, out var cls) ? cls : string.Empty;
                _cells[i].SkinColour = _meta.TryGetSkin(i, out var skin) ? skin : string.Empty;
            }

            // Ticks come from the cross-page selection store by URL, so a link ticked on another
            // page is shown ticked here too.
            var ticked = FENVETIA.Core.Recall.TileSelectionStore.Url;
            for (int i = 0; i < _cells.Count; i++)
            {
                string url = _cells[i].GetValues().Item2;
                _cells[i].IsSelected = !string.IsNullOrWhiteSpace(url) && ticked.ContainsKey(url);
            }

            // Counts entries that have a URL, so gap placeholders from the paired layout are not
            // counted.
            UpdateStatus(entries.Count(e => !string.IsNullOrWhiteSpace(e.Url)));
            // Counted again now that the cells hold this page; the header counted before the fill.
            RefreshClassCount();
            RecomputeCellWidths();
        }

        // --- Page title combo ----------------------------------------------------
        private void PageTitleCombo_Open(object s, EventArgs e) => RefreshPageTitleCombo(true);

        /// <summary>
        /// Public entry point for the host to rebuild the title list after page changes.
        /// </summary>
        public void RefreshPageTitleFromContainer() => RefreshPageTitleCombo(true);

        private void RefreshPageTitleCombo(bool keepSelection)
        {
            // Without an enclosing FormatContainer, or before MetaTitle exists, nothing happens.
            var container = UxFeedback.FindAncestor<FENVETIA.UI.Containers.FormatContainer>(this);
            if (container == null || MetaTitle == null) return;
            try
            {
                _suppressPageJump = true;
                // Each item pairs a session page number with its display title; _pageNumbers keeps
                // the numbers in the same order as the displayed titles.
                var items = container.GetPageItems();
                _pageNumbers = items.Select(i => i.Item1).ToList();
                MetaTitle.ItemsSource = items.Select(i => i.Item2).ToList();
                // Selects the container's current page; a page missing from the list, or no
                // current page, gives -1 and no selection.
                int idx = container.CurrentPageNumber.HasValue
                    ? _pageNumbers.IndexOf(container.CurrentPageNumber.Value)
                    : -1;
                if (keepSelection) MetaTitle.SelectedIndex = idx;
                FENVETIA.Core.Utils.Logger.Log($"[PAGESYNC] URL-GRID-COMBO: {items.Count} titles, showing " +
                    $"'{(idx >= 0 && idx < items.Count ? items[idx].Item2 : "(none)")}'");
            }
            finally { _suppressPageJump = false; }
        }

        private void PageTitleCombo_Changed(object s, SelectionChangedEventArgs e)
        {
            // A user choice navigates the container to that session page. Programmatic changes are
            // filtered out by _suppressPageJump, and an empty selection (-1) is ignored.
            if (_suppressPageJump || MetaTitle.SelectedIndex < 0) return;
            int idx = MetaTitle.SelectedIndex;
            FENVETIA.Core.Utils.Logger.Log($"[PAGESYNC] URL-GRID-COMBO: user chose index {idx} → session page {(idx < _pageNumbers.Count ? _pageNumbers[idx] : -1)}");
            if (idx >= 0 && idx < _pageNumbers.Count)
                UxFeedback.FindAncestor<FENVETIA.UI.Containers.FormatContainer>(this)?.GoToSessionPage(_pageNumbers[idx]);
        }

        // --- Sheet parsing -------------------------------------------------------
        // Paired label/url lines keep every slot's position ("::EMPTY::" marks a gap);
        // any other layout falls back to the coalescing parser.
        private static List<(string Label, string Url)> ParseEntriesWithPlaceholders(List<string> lines)
        {
            // Paired-layout example: ["News", "<url>", "::EMPTY::", ""] gives [(News, url), ("",
            // "")], and slot 2 stays empty. Parsing stops after MaxEntries pairs.
            var result = new List<(string Label, string Url)>(MaxEntries);
            // The paired layout is used only for an even line count of at least two, and not for a
            // pre-created page's "Tile N<TAB>::EMPTY::" lines. Other layouts fall through to the
            // coalescing parser, which does not keep slot positions.
            if (lines.Count >= 2 && lines.Count % 2 == 0 && !lines.Any(x => (x ?? "").EndsWith("\t::EMPTY::", StringComparison.Ordinal)))
            {
                for (int i = 0; i + 1 < lines.Count && result.Count < MaxEntries; i += 2)
                {
                    string l = lines[i] ?? "", u = lines[i + 1] ?? "";
                    // A gap is either the "::EMPTY::" marker or a blank URL line; both keep their
                    // position as an empty entry.
                    if (string.Equals(l, "::EMPTY::", StringComparison.Ordinal) || string.IsNullOrWhiteSpace(u))
                    {
                        result.Add(("", ""));
                        continue;
                    }
                    string label = l.Trim(), url = u.Trim();
                    if (label.IndexOf("http://", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        label.IndexOf("https://", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        string.Equals(label, url, StringComparison.OrdinalIgnoreCase))
                    {
                        try { label = new Uri(url).Host.Replace("www.", ""); }
                        catch { label = "Link"; }
                    }
                    result.Add((label, url));
                }
                return result;
            }
            // Blank lines are dropped before the fallback parser runs.
            return ParseEntriesCoalescing(lines.Where(s => !string.IsNullOrWhiteSpace(s)).ToList());
        }

        // Free-form text: "label TAB url" lines, or a label line followed by its URL line.
        private static List<(string Label, string Url)> ParseEntriesCoalescing(List<string> lines)
        {
            static string SafeHost(Uri u)
            {
                try
                {
                    string host = u.Host ?? "";
                    return host.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? host.Substring(4) : host;
                }
                catch { return "Link"; }
            }

            var result = new List<(string Label, string Url)>(MaxEntries);
            // Holds the last plain line seen, waiting for the URL line after it. A later plain
            // line replaces it, and a "::EMPTY::" marker clears it.
            string pendingLabel = null;
            foreach (var raw in lines)
            {
                string line = (raw ?? string.Empty).Trim();
                if (line.Length == 0) continue;
                if (string.Equals(line, "::EMPTY::", StringComparison.Ordinal)) { pendingLabel = null; continue; }

                // A line with a tab is tried as "label TAB url"; only an absolute http or https
                // address in the second field counts. If that fails, the whole line is tested as a
                // URL, which also fails, so it becomes the pending label. A pre-created "Tile N
                // TAB ::EMPTY::" page therefore yields no entries.
                if (line.Contains('\t'))
                {
                    var parts = line.Split('\t');
                    string label = (parts[0] ?? "").Trim();
                    string url = (parts.Length > 1 ? parts[1] : "").Trim();
                    if (Uri.TryCreate(url, UriKind.Absolute, out var tabUri) &&
                        (tabUri.Scheme == Uri.UriSchemeHttp || tabUri.Scheme == Uri.UriSchemeHttps))
                    {
                        result.Add((label, url));
                        // Reading stops as soon as MaxEntries entries exist; later lines are
                        // ignored.
                        if (result.Count == MaxEntries) break;
                        pendingLabel = null;
                        continue;
                    }
                }

                // A bare http or https line takes the pending label, or its own host when no label
                // is waiting. Example: ["Docs", "<url>", "<url2>"] gives (Docs, url) and (host of
                // url2, url2).
                if (Uri.TryCreate(line, UriKind.Absolute, out var uri) &&
                    (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
                {
                    result.Add((!string.IsNullOrWhiteSpace(pendingLabel) ? pendingLabel : SafeHost(uri), line));
                    if (result.Count == MaxEntries) break;
                    pendingLabel = null;
                    continue;
                }

                pendingLabel = line;
            }
            return result;
        }

        private void UpdateStatus(int used)
        {
            // used is the filled-cell count, shown against MaxEntries.
            StatusText.Text = $"{used}/{MaxEntries} URLs • Right-click label to edit • Click label to open • Ctrl+Click to open all • Arrow keys to navigate";
        }

        // --- Save / open ---------------------------------------------------------
        public void SaveAllNow() => SaveAllBtn_Click(this, new RoutedEventArgs());

        private void OpenAllBtn_Click(object sender, RoutedEventArgs e)
        {
            // Opens every filled cell; more than three asks for confirmation first. A cell that
            // fails is logged, and the rest still open.
            var filled = _cells.Where(c => !c.IsEmpty).ToList();
            if (filled.Count == 0) { StatusText.Text = "Open All: no URLs on this page"; return; }
            if (filled.Count > 3 &&
                KolateMessageBox.Show($"Open all {filled.Count} URLs on this page?", "Open All",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            foreach (var c in filled)
            {
                try { c.OpenUrl(); }
                catch (Exception ex) { FENVETIA.Core.Utils.Logger.Log("[UrlGroupPreview] OpenAll cell failed: " + ex.Message); }
            }
            StatusText.Text = $"Opened {filled.Count} URL(s)";
        }

        private void AddUrlBtn_Click(object sender, RoutedEventArgs e)
        {
            // Moves focus to the first empty cell's URL box. A full page does nothing. The cell is
            // reset to empty values with a default score first.
            int idx = _cells.FindIndex(c => c.IsEmpty);
            if (idx == -1) return;
            _cells[idx].SetValues("", "", FENVETIA.Core.Models.UrlScore.Default());
            UpdateStatus(_cells.Count(c => !c.IsEmpty));
            RecomputeCellWidths();
            _cells[idx].BringIntoView();
            _cells[idx].UrlBox.Focus();
        }

        private void SaveAllBtn_Click(object sender, RoutedEventArgs e)
        {
            // Writes two lines per slot: the label then the URL, or "::EMPTY::" and a blank line
            // for an empty slot. The list always holds 2 × MaxEntries lines, so a reload finds the
            // paired layout with every slot in place.
            var lines = new List<string>(MaxEntries * 2);
            for (int i = 0; i < _cells.Count; i++)
            {
                var v = _cells[i].GetValues();
                string label = v.Item1, url = v.Item2;
                if (string.IsNullOrWhiteSpace(url)) { lines.Add("::EMPTY::"); lines.Add(""); }
                else { lines.Add((label ?? "").Trim()); lines.Add(url.Trim()); }
            }
            int used = _cells.Count(c => !c.IsEmpty);

            try
            {
                // Without a bound sheet nothing is written and _dirty stays set.
                if (!string.IsNullOrWhiteSpace(BackingFilePath))
                {
                    FENVETIA.Core.Security.MediaVault.WriteAllLines(BackingFilePath, lines, Encoding.UTF8);
                    // _dirty is cleared only after the sheet write succeeds. The sidecar and the
                    // database mirror follow.
                    _dirty = false;
                    SaveMetaSidecarAndDb();
                    StatusText.Text = $"Saved {used} URL(s) to sheet";
                    ShowSaveCompleteAnimation();
                }
                else
                {
                    StatusText.Text = $"Saved {used} URL(s) (no sheet bound)";
                }
            }
            catch (Exception ex)
            {
                // On a write failure a message is shown and the method returns before the
                // clipboard copy and the status refresh. _dirty stays set, so Unloaded or
                // FlushPendingUrlEdits will try the save again.
                KolateMessageBox.Show("Could not save URL sheet:\n" + BackingFilePath + "\n\n" + ex.Message, "Save All",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Only a real button press also copies the page to the clipboard.
            if (sender is Button)
            {
                // Internal callers pass this control as sender, never a Button, so only a real
                // button press reaches this copy. It holds one "label TAB url" line per filled
                // cell, in slot order.
                string text = string.Join(Environment.NewLine, _cells.Where(c => !c.IsEmpty).Select(c =>
                {
                    var v = c.GetValues();
                    return (v.Item1 ?? "").Trim() + "\t" + (v.Item2 ?? "").Trim();
                }));
                if (!ClipboardSafe.TrySetText(text))
                    StatusText.Text = "Saved - clipboard busy (held by another app); copy skipped";
            }

            UpdateStatus(used);
            HighlightLastNonEmpty();
        }

        private void EnableMaxOnParentWindow()
        {
            // Raised by a cell's first URL: the owning window is made resizable if needed, then
            // maximised.
            var win = Window.GetWindow(this);
            if (win == null) return;
            if (win.ResizeMode != ResizeMode.CanResize && win.ResizeMode != ResizeMode.CanResizeWithGrip)
                win.ResizeMode = ResizeMode.CanResize;
            if (win.WindowState != WindowState.Maximized)
                win.WindowState = WindowState.Maximized;
        }

        private void ShowSaveCompleteAnimation()
        {
            // Shows "Done" in bold with the themed foreground for 1.5 seconds, then restores the
            // captured content and weight and clears the local foreground.
            object originalContent = SaveAllBtn.Content;
            FontWeight originalFontWeight = SaveAllBtn.FontWeight;
            SaveAllBtn.Content = "Done";
            SaveAllBtn.SetResourceReference(Control.ForegroundProperty, "Kt.State.OnFg");
            SaveAllBtn.FontWeight = FontWeights.Bold;

            var restoreTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
            restoreTimer.Tick += (_, __) =>
            {
                SaveAllBtn.Content = originalContent;
                SaveAllBtn.ClearValue(Control.ForegroundProperty);
                SaveAllBtn.FontWeight = originalFontWeight;
                restoreTimer.Stop();
            };
            restoreTimer.Start();
        }

        private void Scroller_SizeChanged(object sender, SizeChangedEventArgs e) => RecomputeCellWidths();

        // --- Quick label entry ---------------------------------------------------
        private void QuickLabelTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The placeholder is shown only while the box is empty; the border colour changes with
            // it.
            if (QuickLabelTextBox.Text.Length > 0)
            {
                QuickLabelPlaceholder.Visibility = Visibility.Collapsed;
                QuickLabelBorder.BorderBrush = new SolidColorBrush(Color.FromRgb(76, 175, 80));
                return;
            }
            QuickLabelPlaceholder.Visibility = Visibility.Visible;
            QuickLabelBorder.BorderBrush = new SolidColorBrush(Color.FromRgb(204, 204, 204));
        }

        private void QuickLabelTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter applies a non-blank label to the newest filled cell, and Escape discards the
            // entry. Both hide the box, raise QuickLabelFinished and mark the key handled.
            if (e.Key == Key.Enter || e.Key == Key.Return)
            {
                e.Handled = true;
                string label = QuickLabelTextBox.Text.Trim();
                if (!string.IsNullOrWhiteSpace(label)) ApplyPendingLabel(label);
                ClearQuickLabelEntry();
                RaiseQuickLabelFinished();
                return;
            }
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                ClearQuickLabelEntry();
                RaiseQuickLabelFinished();
            }
        }

        private void RaiseQuickLabelFinished()
        {
            try
            {
                // Reports the newest filled cell (the highest index) together with the filled
                // count. On an empty page no event is raised. Handler exceptions are logged.
                int used = _cells.Count(c => !c.IsEmpty);
                for (int i = _cells.Count - 1; i >= 0; i--)
                {
                    if (_cells[i].IsEmpty) continue;
                    var v = _cells[i].GetValues();
                    QuickLabelFinished?.Invoke(v.Item1 ?? "", v.Item2 ?? "", used);
                    return;
                }
            }
            catch (Exception ex) { FENVETIA.Core.Utils.Logger.Log("[UrlGroupPreview] QuickLabelFinished: " + ex.Message); }
        }

        // Null leaves a value unchanged; an empty summary clears it.
        public bool ApplyPageTitleAndSummary(string title, string summary)
        {
            // The title goes straight to _meta and the database callback. The summary is routed
            // through the header box, because SaveMetaSidecarAndDb reads category and summary from
            // the header; an empty summary shows "(none)", which NormalizeBox saves as empty.
            // Returns false without a bound sheet or on any exception.
            if (string.IsNullOrWhiteSpace(BackingFilePath)) return false;
            try
            {
                if (title != null)
                {
                    _meta.Title = title;
                    UpdateSheetTitleInDb?.Invoke(BackingFilePath, title);
                }
                if (summary != null)
                    MetaSummary.Text = summary.Length == 0 ? "(none)" : summary;

                SaveMetaSidecarAndDb();
                ApplyMetaToHeader();
                RefreshPageTitleCombo(true);
                FENVETIA.Core.Utils.Logger.Log("[UrlGroupPreview] strip applied: title=" + (title ?? "(kept)") + ", summary=" + (summary == null ? "(kept)" : "set"));
                return true;
            }
            catch (Exception ex)
            {
                FENVETIA.Core.Utils.Logger.Log("[UrlGroupPreview] ApplyPageTitleAndSummary failed: " + ex.Message);
                return false;
            }
        }

        // The typed label goes to the newest filled cell.
        private void ApplyPendingLabel(string label)
        {
            // Scans from the last slot for the first filled cell, relabels it while keeping its
            // URL and score, and saves at once. An all-empty page is left alone.
            for (int i = _cells.Count - 1; i >= 0; i--)
            {
                if (_cells[i].IsEmpty) continue;
                var v = _cells[i].GetValues();
                _cells[i].SetValues(label, v.Item2, v.Item3);
                _dirty = true;
                SaveAllBtn_Click(this, new RoutedEventArgs());
                return;
            }
        }

        private void ClearQuickLabelEntry()
        {
            // The box is emptied and hidden, and its border colour reset for the next entry.
            QuickLabelTextBox.Text = string.Empty;
            QuickLabelBorder.Visibility = Visibility.Collapsed;
            QuickLabelBorder.BorderBrush = new SolidColorBrush(Color.FromRgb(204, 204, 204));
        }

        public void ShowQuickLabelEntry()
        {
            QuickLabelBorder.Visibility = Visibility.Visible;
            // The suggestion is selected afterwards, so typing replaces it. A failure while
            // suggesting is ignored.
            try { QuickLabelTextBox.Text = SuggestLabelForNewestUrl(); } catch { }
            QuickLabelTextBox.Focus();
            Keyboard.Focus(QuickLabelTextBox);
            QuickLabelTextBox.SelectAll();
        }

        // A real label is kept; a missing or host-only label becomes "host + last two path segments".
        private string SuggestLabelForNewestUrl()
        {
            for (int i = _cells.Count - 1; i >= 0; i--)
            {
                if (_cells[i].IsEmpty) continue;
                var v = _cells[i].GetValues();
                string lbl = v.Item1, url = v.Item2;
                Uri.TryCreate(url?.Trim(), UriKind.Absolute, out var uri);
                string host = uri == null ? ""
                    : uri.Host.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? uri.Host.Substring(4) : uri.Host;
                string label = (lbl ?? "").Trim();

                bool generic = label.Length == 0 ||
                               string.Equals(label, url?.Trim(), StringComparison.OrdinalIgnoreCase) ||
                               string.Equals(label, host, StringComparison.OrdinalIgnoreCase) ||
                               string.Equals(label, uri?.Host, StringComparison.OrdinalIgnoreCase);
                if (!generic) return label;

                if (uri != null)
                {
                    var segments = uri.AbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                    string tail = string.Join(" ", segments.Skip(Math.Max(0, segments.Length - 2)));
                    return (host + " " + Uri.UnescapeDataString(tail)).Trim();
                }
                return url?.Trim() ?? "";
            }
            return "";
        }

        // --- Colour-skin swatches ---
        // Click a swatch: paint the ticked cells with that colour (persisted per cell).
        // Ctrl+Click a swatch: tick the cells already carrying that colour on this page.
        private void SkinSwatch_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Tag holds the swatch's colour name; an empty name is the no-colour swatch. Any
                // exception in the handler is logged rather than shown.
                if (!(sender is Button b && b.Tag is string colour)) return;

                // Ctrl+Click only ticks the filled cells of that colour on this page; no colours
                // change. The status shows underscores as spaces and an empty colour as None.
                if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
                {
                    int hit = 0;
                    for (int i = 0; i < _cells.Count; i++)
                    {
                        if (_cells[i].IsEmpty) continue;
                        if (!string.Equals(_cells[i].SkinColour ?? "", colour,
                            StringComparison.OrdinalIgnoreCase)) continue;
                        _cells[i].IsSelected = true;
                        hit++;
                    }
                    StatusText.Text = hit > 0
                        ? $"Ticked {hit} cell(s) of colour '{(colour.Length == 0 ? "None" : colour.Replace('_', ' '))}' on this page."
                        : "No cell of that colour on this page.";
                    return;
                }

                // Plain click: ticked filled cells take the colour, both on the cell and in _meta,
                // and are then unticked. The sidecar is saved at once; the sheet lines are not
                // rewritten.
                var targets = new List<int>();
                for (int i = 0; i < _cells.Count; i++) if (_cells[i].IsSelected && !_cells[i].IsEmpty) targets.Add(i);
                if (targets.Count == 0) { StatusText.Text = "Colour skin: Select (tick) the cell(s) to colour first, then press a swatch."; return; }

                foreach (var i in targets) { _cells[i].SkinColour = colour; _meta.SetSkin(i, colour); }
                foreach (var i in targets) _cells[i].IsSelected = false;
                if (!string.IsNullOrWhiteSpace(BackingFilePath)) _meta.SaveFor(BackingFilePath);

                string label = string.IsNullOrWhiteSpace(colour) ? "None (default skin)" : colour.Replace('_', ' ');
                FENVETIA.Core.Utils.Logger.Log($"[SKIN] URL: '{(string.IsNullOrWhiteSpace(colour) ? "NULL" : colour)}' applied to {targets.Count} cell(s) on '{System.IO.Path.GetFileName(BackingFilePath ?? "?")}'.");
                StatusText.Text = $"Colour skin '{label}' applied to {targets.Count} cell(s).";
            }
            catch (Exception ex) { FENVETIA.Core.Utils.Logger.Log("[SKIN] URL swatch failed: " + ex.Message); }
        }
        // The session this URL page belongs to (used by the Inspector to find every page).
        private string UrlSessionName()
        {
            try
            {
                // The session of the shown sheet, from the host's sheet info. A missing answer or
                // any exception falls back to the current session.
                if (!string.IsNullOrWhiteSpace(BackingFilePath) && GetSheetInfo != null)
                {
                    var info = GetSheetInfo(BackingFilePath);
                    if (!string.IsNullOrWhiteSpace(info.Session)) return info.Session;
                }
            }
            catch { }
            return (GetCurrentSession?.Invoke() ?? "").Trim();
        }
        // Every page of this session, DB order = page number.
        private List<string> OrderedSessionPaths()
        {
            // Ordered by the page number reported for each path; a path whose lookup throws sorts
            // last. Without GetSheetInfo the host's order is kept, and with no path callback the
            // list is empty.
            var paths = GetSessionSheetPaths?.Invoke(BackingFilePath ?? "")
                        ?? new List<string>();
            if (GetSheetInfo != null)
                paths = paths.OrderBy(p2 =>
                { try { return GetSheetInfo(p2).PageNumber; } catch { return int.MaxValue; } })
                    .ToList();
            return paths;
        }
        /// <summary>
        /// One filled slot's content and metadata, moved as one unit so that score, classification
        /// and colour follow the URL.
        /// </summary>
        private sealed class UrlOpTile
        {
            public string Label = "", Url = "", Score = "", Cls = "", Skin = "";
        }
        /// <summary>
        /// Paths, PageNumbers and Cells run in parallel, one entry per page. Cells has MaxEntries
        /// entries per page, null for empty slots. Used holds the same tile objects in
        /// page-then-slot order; session edits reorder Used and write it back.
        /// </summary>
        private sealed class UrlOpState
        {
            public List<string> Paths = new List<string>();
            public List<int> PageNumbers = new List<int>();
            public List<UrlOpTile[]> Cells = new List<UrlOpTile[]>();
            public List<UrlOpTile> Used = new List<UrlOpTile>(); // filled cells only
        }
        // Score, classification and skin are read per slot so they travel with the cell
        // through every move/swap.
        private UrlOpState LoadUrlOpState()
        {
            // Reads every page of the session from disk in page order. A missing file gives an
            // all-empty page. The page number falls back to the page's 1-based position when
            // GetSheetInfo is unset.
            var st = new UrlOpState();
            foreach (var p in OrderedSessionPaths())
            {
                var psm = FENVETIA.Core.Models.UrlSheetMeta.LoadFor(p);
                // Pages are parsed with the same layout rules as LoadBytes, so slot indexes match
                // the sidecar's keys.
                var ents = ParseEntriesWithPlaceholders(
                    File.Exists(p) ? FENVETIA.Core.Security.MediaVault.ReadAllLines(p).Select(l => l ?? "").ToList()
                                   : new List<string>());
                var cells = new UrlOpTile[MaxEntries];
                for (int slot = 0; slot < MaxEntries; slot++)
                {
                    string lbl = slot < ents.Count ? ents[slot].Label : "";
                    string url = slot < ents.Count ? ents[slot].Url   : "";
                    // Empty slots stay null in the page array, and their metadata is not read.
                    if (string.IsNullOrWhiteSpace(url)) continue;
                    cells[slot] = new UrlOpTile
                    {
                        Label = lbl, Url = url,
                        Score = psm.Scores.TryGetValue(slot, out var sc)  ? (sc ?? "") : "",
                        Cls   = psm.Classes.TryGetValue(slot, out var cl) ? (cl ?? "") : "",
                        Skin  = psm.Skins.TryGetValue(slot, out var sk)   ? (sk ?? "") : "",
                    };
                }
                st.Paths.Add(p);
                st.PageNumbers.Add(GetSheetInfo?.Invoke(p).PageNumber ?? st.Paths.Count);
                st.Cells.Add(cells);
            }
            // Used is filled after every page is read, walking pages and then slots, so its order
            // is the session's reading order.
            foreach (var page in st.Cells) foreach (var c in page) if (c != null) st.Used.Add(c);
            return st;
        }

        // Index in the filled list of the tile at (page, 1-based slot); -1 when that slot holds no URL.
        private static int UsedIndexOf(UrlOpState st, int page, int slot)
        {
            // Counts filled slots in page-then-slot order until it reaches the requested page
            // number and 1-based slot. Example: page 1 has slots 1 and 3 filled and page 2 has
            // slot 2; (page 2, slot 2) returns 2.
            int k = 0;
            for (int pi = 0; pi < st.Paths.Count; pi++)
                for (int s = 0; s < st.Cells[pi].Length; s++)
                {
                    if (st.Cells[pi][s] == null) continue;
                    if (st.PageNumbers[pi] == page && s == slot - 1) return k;
                    k++;
                }
            return -1;
        }

        // Write every page from the filled list (order = current order), re-homing metadata
        // per slot. Pages are never reordered, added or renamed here; emptied pages are
        // removed by the compaction callback.
        private string WriteUrlOpResult(UrlOpState st)
        {
            // Page pi receives up to MaxEntries items of Used, starting at pi × MaxEntries,
            // followed by "::EMPTY::" pairs; trailing pages can end up empty. Each page's sidecar
            // keeps its other fields but has scores, classes and skins rebuilt for the new slot
            // positions.
            int re;
            for (int pi = 0; pi < st.Paths.Count; pi++)
            {
                var chunk = st.Used.Skip(pi * MaxEntries).Take(MaxEntries).ToList();
                var lines = new List<string>(MaxEntries * 2);
                for (int s = 0; s < MaxEntries; s++)
                {
                    if (s < chunk.Count) { lines.Add(chunk[s].Label); lines.Add(chunk[s].Url); }
                    else { lines.Add("::EMPTY::"); lines.Add(""); }
                }
                FENVETIA.Core.Security.MediaVault.WriteAllLines(st.Paths[pi], lines, System.Text.Encoding.UTF8);

                // The sidecar is reloaded from disk so the page's title, category and summary stay
                // as stored.
                var psm = FENVETIA.Core.Models.UrlSheetMeta.LoadFor(st.Paths[pi]);
                psm.Scores.Clear(); psm.Classes.Clear(); psm.Skins.Clear();
                for (int s = 0; s < chunk.Count; s++)
                {
                    if (!string.IsNullOrWhiteSpace(chunk[s].Score) && chunk[s].Score != "000")
                        psm.SetScore(s, chunk[s].Score);
                    psm.SetClass(s, chunk[s].Cls);
                    psm.SetSkin(s, chunk[s].Skin);
                }
                psm.SaveFor(st.Paths[pi]);
            }
            // The compaction callback returns the number of pages it removed. A negative value
            // becomes an error message, and an unset callback counts as zero.
            re = RunUrlCompaction?.Invoke() ?? 0;
            if (re < 0) return "page re-flow failed (see log).";
            if (re > 0) FENVETIA.Core.Utils.Logger.Log($"[Inspector] URL: {re} emptied page(s) removed after the edit.");

            // If the shown page was removed, re-bind to the last page of the session, then reload.
            try
            {
                // When the shown file is gone, the BackingFilePath setter rebinds to the session's
                // last page. The cells are then reloaded from disk either way. Errors here are
                // logged, and the result still counts as success.
                var after = OrderedSessionPaths();
                if (after.Count > 0 && !after.Any(p2 => string.Equals(p2, BackingFilePath,
                        StringComparison.OrdinalIgnoreCase)))
                {
                    FENVETIA.Core.Utils.Logger.Log("[Inspector] URL: shown page was removed - rebinding to the last page.");
                    BackingFilePath = after[after.Count - 1];
                }
                ReloadCurrentUrlPageFromDisk();
                RefreshPageTitleCombo(keepSelection: true);
            }
            catch (System.Exception ex) { FENVETIA.Core.Utils.Logger.Log("[Inspector] URL rebind/reload: " + ex.Message); }
            return null;   // null = ok
        }

        // Re-bind the visible cells to their (now changed) file. Non-dirty by design.
        private void ReloadCurrentUrlPageFromDisk()
        {
            try
            {
                // Does nothing without a bound sheet file that exists on disk.
                if (string.IsNullOrWhiteSpace(BackingFilePath) || !File.Exists(BackingFilePath)) return;
                _saveTimer.Stop();        // a pending auto-save must not re-assert pre-edit cells
                _dirty    = false;
                LoadBytes(FENVETIA.Core.Security.MediaVault.ReadAllBytes(BackingFilePath),
                          Path.GetFileName(BackingFilePath));
            }
            catch (Exception ex) { FENVETIA.Core.Utils.Logger.Log("[Inspector] URL reload: " + ex.Message); }
        }

        // Commit any typed-but-unsaved edit NOW (label/URL/score...) before shared work.
        private void FlushPendingUrlEdits()
        {
            // Saves only when edits are pending. Errors are logged so the caller's operation
            // continues.
            try { if (_dirty) SaveAllNow(); }
            catch (Exception ex) { FENVETIA.Core.Utils.Logger.Log("[Inspector] URL flush: " + ex.Message); }
        }

        // URL "media path" = its URL; two rows match when they point at the same URL.
        private string UrlKeyAt(int page, int slot)
        {
            try
            {
                // Each call rebuilds the models of every session page from disk. It returns the
                // URL at that page and 1-based slot, or an empty string when there is none or
                // anything fails.
                var p = UrlLoadModels().FirstOrDefault(x => x.PageNumber == page);
                return p?.Tiles.FirstOrDefault(x => x.Slot == slot)?.MediaPath ?? "";
            }
            catch { return ""; }
        }
        private string UrlLabelAt(int page, int slot)
        {
            try
            {
                var p = UrlLoadModels().FirstOrDefault(x => x.PageNumber == page);
                return p?.Tiles.FirstOrDefault(x => x.Slot == slot)?.Label ?? "";
            }
            catch { return ""; }
        }
        // Repaint every cell's tick from TileSelectionStore.Url after any selection change.
        private void RefreshUrlSelectionVisuals()
        {
            try
            {
                // Empty cells are always unticked. Any exception leaves the current ticks as they
                // were.
                var set = FENVETIA.Core.Recall.TileSelectionStore.Url;
                for (int i = 0; i < _cells.Count; i++)
                {
                    string url = _cells[i].GetValues().Item2;
                    _cells[i].IsSelected = !string.IsNullOrWhiteSpace(url) && set.ContainsKey(url);
                }
            }
            catch { }
        }

        // Inspector adapter: page = session page (1-based), slot = 1-based cell position.
        // MediaPath carries the URL so row clicks can multi-select like images do.
        private List<FENVETIA.UI.Dialogs.InspectorPageModel> UrlLoadModels()
        {
            // Titles come from the database callback first and fall back to the sidecar. A URL
            // without "://" is checked as https before it is flagged malformed, and malformed URLs
            // are shown with MediaMissing set.
            var pages = new List<FENVETIA.UI.Dialogs.InspectorPageModel>();
            var st = LoadUrlOpState();
            for (int pi = 0; pi < st.Paths.Count; pi++)
            {
                string ttl = "";
                try { ttl = GetSheetDbTitle?.Invoke(st.Paths[pi]) ?? ""; } catch { }
                if (string.IsNullOrWhiteSpace(ttl))
                    try { ttl = FENVETIA.Core.Models.UrlSheetMeta.LoadFor(st.Paths[pi]).Title ?? ""; } catch { }
                var p = new FENVETIA.UI.Dialogs.InspectorPageModel
                {
                    PageNumber = st.PageNumbers[pi], Title = ttl,
                    Tiles = new System.Collections.Generic.List<FENVETIA.UI.Dialogs.InspectorTileModel>()
                };
                FENVETIA.Core.Models.UrlSheetMeta psm;
                try { psm = FENVETIA.Core.Models.UrlSheetMeta.LoadFor(st.Paths[pi]); } catch { psm = new FENVETIA.Core.Models.UrlSheetMeta(); }
                for (int s = 0; s < st.Cells[pi].Length; s++)
                {
                    var c = st.Cells[pi][s];
                    bool malformed = c != null && !System.Uri.TryCreate(
                        c.Url.Contains("://") ? c.Url : "https://" + c.Url, System.UriKind.Absolute, out _);
                    p.Tiles.Add(new FENVETIA.UI.Dialogs.InspectorTileModel
                    {
                        Slot = s + 1, Label = c?.Label ?? "", HasContent = c != null,
                        MediaMissing = malformed, MediaPath = c?.Url ?? "",
                        Skin = psm.TryGetSkin(s, out var sk) ? sk : ""
                    });
                }
                pages.Add(p);
            }
            return pages;
        }

        /// <summary>
        /// The one open classification-order window, or null once it has closed. A second click
        /// only activates it.
        /// </summary>
        private FENVETIA.UI.Dialogs.ClassificationOrderWindow _classOrderWin;

        private void BtnClassOrder_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (_classOrderWin != null)
            {
                try { _classOrderWin.Activate(); } catch { }
                return;
            }
            _classOrderWin = new FENVETIA.UI.Dialogs.ClassificationOrderWindow(
                "URL",
                FENVETIA.Core.Config.UrlClassifications.Items,
                (name, delta) => FENVETIA.Core.Config.UrlClassifications.Move(name, delta))
            { Owner = System.Windows.Window.GetWindow(this) };
            _classOrderWin.Closed += (_, __) => _classOrderWin = null;
            _classOrderWin.Show();
        }

        private void BtnTickClass_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Ticks the filled cells on this page whose classification matches the dropdown,
            // ignoring case; NONE or an empty choice is refused. Ticks already set stay set.
            string cls = GenClassBox.SelectedItem?.ToString() ?? "";
            if (cls.Length == 0 || string.Equals(cls, NoneClass, System.StringComparison.OrdinalIgnoreCase))
            {
                StatusText.Text = "Tick group: pick a classification (not NONE) in the dropdown first.";
                return;
            }
            int n = 0;
            for (int i = 0; i < _cells.Count; i++)
            {
                if (_cells[i].IsEmpty) continue;
                if (!string.Equals(_cells[i].Classification ?? "", cls, System.StringComparison.OrdinalIgnoreCase)) continue;
                _cells[i].IsSelected = true;
                n++;
            }
            StatusText.Text = n > 0
                ? $"Ticked {n} cell(s) classified '{cls}' on this page."
                : $"No cell on this page carries '{cls}'.";
        }

        // Arrange every page of the session by swatch colour (swatch order), then by
        // classification order; colour-less and NONE cells go last. Only content moves;
        // the metadata travels with every cell.
        private bool _grouping;
        private void BtnGroupArrange_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // _grouping and the disabled button block a second arrange while one runs. Both are
            // restored in finally, whatever the outcome.
            if (_grouping) return;
            _grouping = true;
            if (BtnGroupArrange != null) BtnGroupArrange.IsEnabled = false;
            try
            {
                StatusText.Text = "Grouping… step 1/3: reading every page of the session.";
                FENVETIA.Core.Utils.Logger.Log("[GROUP] URL: arrange by colour→name requested (all pages).");
                // Unsaved cell and header edits are written first, as the Inspector's actions do,
                // because the pages are read from disk and rewritten.
                FlushPendingUrlEdits();
                var st = LoadUrlOpState();
                if (st.Used.Count == 0) { StatusText.Text = "Grouping: this session has no URLs."; return; }

                var order = FENVETIA.Core.Config.UrlClassifications.Items.ToList();
                StatusText.Text = $"Grouping… step 2/3: arranging {st.Used.Count} cell(s) — colours first, then your name order.";
                int seq = 0;
                // Sort keys are the colour index, then the classification rank, then the original
                // position. ToList runs before sorting, so seq++ numbers each tile once in its
                // original order, and equal keys keep their reading order.
                var sorted = st.Used
                    .Select(t => new { t, col = FENVETIA.UI.Controls.SkinColors.OrderIndex(t.Skin),
                                        cls = UrlClassOrderKey(order, t.Cls), ord = seq++ })
                    .ToList()
                    .OrderBy(k => k.col).ThenBy(k => k.cls).ThenBy(k => k.ord)
                    .Select(k => k.t).ToList();

                bool unchanged = true;
                // Compared by reference: when no tile moved, nothing is written.
                for (int i = 0; i < st.Used.Count; i++) if (!ReferenceEquals(st.Used[i], sorted[i])) { unchanged = false; break; }
                if (unchanged) { StatusText.Text = "Grouping: the session is already in grouped order."; return; }

                // Used is replaced in place, because WriteUrlOpResult pages through st.Used.
                st.Used.Clear(); st.Used.AddRange(sorted);
                StatusText.Text = "Grouping… step 3/3: writing the pages (meta travels with every cell).";
                var ferr = WriteUrlOpResult(st);
                if (ferr != null) { StatusText.Text = "Grouping failed: " + ferr; FENVETIA.Core.Utils.Logger.Log("[GROUP] URL failed: " + ferr); return; }
                StatusText.Text = $"Grouped {sorted.Count} cell(s): colours in swatch order, then your classification order, ungrouped last. Open the Inspector to view the whole session.";
                FENVETIA.Core.Utils.Logger.Log($"[GROUP] URL: {sorted.Count} cell(s) arranged.");
            }
            catch (Exception ex) { StatusText.Text = "Grouping failed: " + ex.Message; FENVETIA.Core.Utils.Logger.Log("[GROUP] URL: " + ex.Message); }
            finally { _grouping = false; if (BtnGroupArrange != null) BtnGroupArrange.IsEnabled = true; }
        }

        // Position of a cell's classification inside the user-chosen order; NONE / unset
        // cells sort after every real classification.
        private static int UrlClassOrderKey(System.Collections.Generic.List<string> order, string cls)
        {
            // Blank or NONE sorts last, with int.MaxValue. A name missing from the order list gets
            // int.MaxValue - 1, just before them. With the order [A, B], "b" gives 1, "Z" gives
            // int.MaxValue - 1 and "" gives int.MaxValue.
            string c = (cls ?? "").Trim();
            if (c.Length == 0 || string.Equals(c, "NONE", System.StringComparison.OrdinalIgnoreCase))
                return int.MaxValue;
            int i = order.FindIndex(n => string.Equals(n, c, System.StringComparison.OrdinalIgnoreCase));
            return i >= 0 ? i : int.MaxValue - 1;
        }

        private string UrlInspectorSwap(
            FENVETIA.UI.Dialogs.InspectorTileRef a, FENVETIA.UI.Dialogs.InspectorTileRef b)
        {
            // Swaps two tiles anywhere in the session. Pending edits are saved, both positions are
            // found in the flat list, the two tile objects are exchanged and every page is
            // rewritten. Returns null on success, otherwise an error message.
            FENVETIA.Core.Utils.Logger.Log($"[Inspector] URL SWAP requested: {a} ↔ {b}");
            FlushPendingUrlEdits();
            var st = LoadUrlOpState();
            int ia = UsedIndexOf(st, a.PageNumber, a.Slot);
            int ib = UsedIndexOf(st, b.PageNumber, b.Slot);
            if (ia < 0) return $"no URL at Page {a.PageNumber} Slot {a.Slot}.";
            if (ib < 0) return $"no URL at Page {b.PageNumber} Slot {b.Slot}.";
            (st.Used[ia], st.Used[ib]) = (st.Used[ib], st.Used[ia]);
            return WriteUrlOpResult(st);
        }

        private string UrlInspectorReplace(
            FENVETIA.UI.Dialogs.InspectorTileRef src, FENVETIA.UI.Dialogs.InspectorTileRef dst)
        {
            // Example: Used is [A, B, C, D], the source is A at 0 and the destination C at 2. The
            // destination becomes A, giving [A, B, A, D]; then index 0 is removed, giving [B, A,
            // D]. Every tile after the source moves up one place.
            FENVETIA.Core.Utils.Logger.Log($"[Inspector] URL REPLACE requested: {src} → {dst}");
            FlushPendingUrlEdits();
            var st = LoadUrlOpState();
            int isrc = UsedIndexOf(st, src.PageNumber, src.Slot);
            int idst = UsedIndexOf(st, dst.PageNumber, dst.Slot);
            if (isrc < 0) return $"no URL at Page {src.PageNumber} Slot {src.Slot}.";
            if (idst < 0) return $"no URL at Page {dst.PageNumber} Slot {dst.Slot}.";
            if (isrc == idst) return "source and destination are the same URL.";
            st.Used[idst] = st.Used[isrc];     // destination replaced by source's URL + colour
            st.Used.RemoveAt(isrc);            // source emptied and removed
            return WriteUrlOpResult(st);
        }

        private string UrlInspectorDelete(FENVETIA.UI.Dialogs.InspectorTileRef src)
        {
            FENVETIA.Core.Utils.Logger.Log($"[Inspector] URL DELETE requested: {src}");
            FlushPendingUrlEdits();
            var st = LoadUrlOpState();
            int i = UsedIndexOf(st, src.PageNumber, src.Slot);
            if (i < 0) return $"no URL at Page {src.PageNumber} Slot {src.Slot}.";
            // Removing the tile moves every later tile up one slot, across page boundaries.
            st.Used.RemoveAt(i);
            return WriteUrlOpResult(st);
        }

        private string UrlInspectorInsert(
            FENVETIA.UI.Dialogs.InspectorTileRef src, FENVETIA.UI.Dialogs.InspectorTileRef dst, bool duplicate)
        {
            // Inserts before dst. A duplicate is a new tile object with copied fields, refused
            // when every page of the session is already full. A move removes first, so when the
            // source comes before the destination the index drops by one: moving A before C in [A,
            // B, C, D] gives [B, C, D], idst 2 becomes 1, and the result is [B, A, C, D].
            FENVETIA.Core.Utils.Logger.Log($"[Inspector] URL INSERT requested: {src} → before {dst} (duplicate={duplicate})");
            FlushPendingUrlEdits();
            var st = LoadUrlOpState();
            int isrc = UsedIndexOf(st, src.PageNumber, src.Slot);
            int idst = UsedIndexOf(st, dst.PageNumber, dst.Slot);
            if (isrc < 0) return $"no URL at Page {src.PageNumber} Slot {src.Slot}.";
            if (idst < 0) return $"no URL at Page {dst.PageNumber} Slot {dst.Slot}.";
            if (duplicate)
            {
                if (st.Used.Count + 1 > st.Paths.Count * MaxEntries)
                    return "every page is full - only Save CB creates new pages.";
                var copy = st.Used[isrc];
                st.Used.Insert(idst, new UrlOpTile { Label = copy.Label, Url = copy.Url, Score = copy.Score, Cls = copy.Cls, Skin = copy.Skin });
            }
            else
            {
                var moved = st.Used[isrc];
                st.Used.RemoveAt(isrc);
                if (isrc < idst) idst -= 1;
                st.Used.Insert(idst, moved);
            }
            return WriteUrlOpResult(st);
        }

        // Write a page's title into its own sidecar and the database; the shown page's
        // header is refreshed when it is the page being renamed.
        private string UrlInspectorApplyTitle(int pageNumber, string title)
        {
            // A page title changes only the sidecar and the database. No cell content is touched,
            // so pending edits are not flushed first.
            FENVETIA.Core.Utils.Logger.Log($"[Inspector] URL APPLY TITLE: page {pageNumber} → '{title}'");
            var st = LoadUrlOpState();
            int pi = st.PageNumbers.IndexOf(pageNumber);
            if (pi < 0) return "page not found on disk.";
            try
            {
                var psm = FENVETIA.Core.Models.UrlSheetMeta.LoadFor(st.Paths[pi]);
                psm.Title = title;
                psm.SaveFor(st.Paths[pi]);
                UpdateSheetTitleInDb?.Invoke(st.Paths[pi], title);
                if (string.Equals(st.Paths[pi], BackingFilePath, StringComparison.OrdinalIgnoreCase))
                { _meta.Title = title; ApplyMetaToHeader(); }
                RefreshPageTitleCombo(keepSelection: true);
                return null;
            }
            catch (System.Exception ex) { return ex.Message; }
        }

        // "Move the page" = swap the page NUMBERS of the two sheet files in the database;
        // titles, content and metadata stay with their pages.
        private string UrlInspectorMovePage(int pageA, int pageB)
        {
            // Renumbering takes two database updates; the second runs only if the first returns
            // true.
            FENVETIA.Core.Utils.Logger.Log($"[Inspector] URL MOVE PAGE: {pageA} ↔ {pageB}");
            if (SetSheetPageNumberInDb == null) return "page reordering is not wired.";
            var st = LoadUrlOpState();
            int pi = st.PageNumbers.IndexOf(pageA);
            int pj = st.PageNumbers.IndexOf(pageB);
            if (pi < 0 || pj < 0) return "page not found on disk.";
            if (!SetSheetPageNumberInDb(st.Paths[pi], pageB) || !SetSheetPageNumberInDb(st.Paths[pj], pageA))
                return "the database refused the page renumbering.";
            RefreshPageTitleCombo(keepSelection: true);
            return null;
        }

        private string UrlInspectorRenameTile(int pageNumber, int slot, string newLabel)
        {
            // Rewrites only one slot's label line in the file: slot 3 is line index 4, and its URL
            // is at index 5. A short file is padded with blank lines to reach that pair. The shown
            // page reloads when it is the one renamed.
            FENVETIA.Core.Utils.Logger.Log($"[Inspector] URL RENAME: Page {pageNumber} Slot {slot} → '{newLabel}'");
            if (string.IsNullOrWhiteSpace(newLabel)) return "the new label is empty.";
            FlushPendingUrlEdits();
            var st = LoadUrlOpState();
            int pi = st.PageNumbers.IndexOf(pageNumber);
            if (pi < 0) return "page not found on disk.";
            if (slot < 1 || slot > MaxEntries) return $"slot {slot} is off the page.";
            if (st.Cells[pi][slot - 1] == null) return $"no URL at Page {pageNumber} Slot {slot}.";
            try
            {
                var lines = FENVETIA.Core.Security.MediaVault.ReadAllLines(st.Paths[pi]).ToList();
                int li = (slot - 1) * 2;
                while (lines.Count <= li + 1) lines.Add("");
                lines[li] = newLabel.Trim();
                FENVETIA.Core.Security.MediaVault.WriteAllLines(st.Paths[pi], lines, System.Text.Encoding.UTF8);
                if (string.Equals(st.Paths[pi], BackingFilePath, StringComparison.OrdinalIgnoreCase))
                    ReloadCurrentUrlPageFromDisk();
                return null;
            }
            catch (System.Exception ex) { return ex.Message; }
        }

        // Captured at the last P/Open so the A (copy) hook can act on them.
        private List<(string Label, string Url)> _lastOpenedSet = new List<(string, string)>();

        // P: open URLs in the browser - one page or the chosen slots of that page.
        private string UrlInspectorOpen(int pageNumber, List<int> slots)
        {
            // Slots are 1-based; a null or empty list means every filled slot of the page. Each
            // URL opens through the tracked navigation service, a failure is logged while the rest
            // continue, and the opened set replaces the one kept for A.
            var st = LoadUrlOpState();
            int pi = st.PageNumbers.IndexOf(pageNumber);
            if (pi < 0) return "page not found on disk.";
            var want = (slots != null && slots.Count > 0) ? new HashSet<int>(slots) : null;
            var toOpen = new List<(string Label, string Url)>();
            for (int s = 0; s < st.Cells[pi].Length; s++)
            {
                var c = st.Cells[pi][s];
                if (c == null) continue;                               // only filled tiles
                if (want != null && !want.Contains(s + 1)) continue;   // the selection
                toOpen.Add((c.Label, c.Url));
            }
            if (toOpen.Count == 0) return "nothing to open at that selection.";
            foreach (var (label, url) in toOpen)
                try { FENVETIA.UI.Services.UrlNavigationService.OpenTracked(url, label); }
                catch (System.Exception ex) { FENVETIA.Core.Utils.Logger.Log($"[Inspector] URL open '{url}': {ex.Message}"); }
            _lastOpenedSet = toOpen;
            FENVETIA.Core.Utils.Logger.Log($"[Inspector] URL P page {pageNumber}: opened {toOpen.Count} URL(s).");
            return null;
        }

        // A: copy what was last OPENED (label TAB url), not the whole session.
        private void UrlInspectorCopyOpened()
        {
            try
            {
                // Copies the last opened set as "label TAB url" lines, each ending in a line
                // break. Errors, including a busy clipboard, are logged.
                if (_lastOpenedSet.Count == 0)
                { StatusText.Text = "A: nothing has been opened from the Inspector yet - press P first."; return; }
                var sb = new System.Text.StringBuilder();
                foreach (var (label, url) in _lastOpenedSet)
                    sb.AppendLine($"{label}\t{url}");
                System.Windows.Clipboard.SetText(sb.ToString());
                FENVETIA.Core.Utils.Logger.Log($"[Inspector] URL A: {_lastOpenedSet.Count} opened URL(s) copied to the clipboard.");
                StatusText.Text = $"A: {_lastOpenedSet.Count} opened URL(s) copied to the clipboard (label TAB url per line).";
            }
            catch (System.Exception ex) { FENVETIA.Core.Utils.Logger.Log("[Inspector] URL A failed: " + ex.Message); }
        }

        // S/C: close what was opened (embedded viewer + tracked external windows).
        private void UrlInspectorCloseBrowsers()
        {
            try
            {
                // The service returns how many tracked external windows it closed. Zero brings a
                // message explaining that tabs in an already-running browser stay open.
                int closed = FENVETIA.UI.Services.UrlNavigationService.CloseAllOpened();
                FENVETIA.Core.Utils.Logger.Log($"[Inspector] URL S/C: closed the embedded viewer and {closed} tracked external window(s).");
                StatusText.Text = closed > 0
                    ? $"Closed {closed} opened browser window(s)."
                    : "Closed the opened viewer. Tabs handed to an already-running browser cannot be closed from here.";
            }
            catch (System.Exception ex) { FENVETIA.Core.Utils.Logger.Log("[Inspector] URL close failed: " + ex.Message); }
        }

        private void BtnInspector_Click(object sender, RoutedEventArgs e) => OpenInspector();

        // Pages inspector over the session's URL pages. Edits rewrite the sheet files, then
        // the shown page reloads.
        public void OpenInspector()
        {
            try
            {
                // The inspector rewrites sheet files through the delegates passed below. The
                // dialog is modal; after it closes, the host is told the page structure may have
                // changed and the class counter is recomputed.
                FlushPendingUrlEdits();   // a typed-but-unsaved label must not be lost to the re-write
                string session = UrlSessionName();
                if (string.IsNullOrWhiteSpace(session)) { StatusText.Text = "Inspector: no session resolved for this page."; return; }
                // URL pages have no mute or stereo-pair action, so an empty delegate and null are
                // passed for them.
                var win = new FENVETIA.UI.Dialogs.PagesInspectorWindow("URL", session, UrlLoadModels,
                    UrlInspectorSwap, UrlInspectorReplace, UrlInspectorDelete,
                    UrlInspectorInsert, UrlInspectorApplyTitle,
                    UrlInspectorMovePage, UrlInspectorRenameTile,
                    UrlInspectorOpen,                          // P: open in browser
                    UrlInspectorCopyOpened,                    // A: copy the open set
                    UrlInspectorCloseBrowsers,                 // S/C + window close
                    ReloadCurrentUrlPageFromDisk,
                    muteTileOp: (pg, slot, m) => { },
                    stereoPairOp: null,
                    getCheckedOp: (pg, slot) =>
                    {
                        // A slot counts as checked when its URL is in the cross-page selection
                        // store.
                        string k = UrlKeyAt(pg, slot);
                        return !string.IsNullOrWhiteSpace(k) && FENVETIA.Core.Recall.TileSelectionStore.Url.ContainsKey(k);
                    },
                    setCheckedOp: (pg, slot, on) =>
                    {
                        string k = UrlKeyAt(pg, slot);
                        if (string.IsNullOrWhiteSpace(k)) return;
                        if (on) FENVETIA.Core.Recall.TileSelectionStore.Url[k] = UrlLabelAt(pg, slot);
                        else    FENVETIA.Core.Recall.TileSelectionStore.Url.Remove(k);
                        FENVETIA.Core.Recall.TileSelectionStore.Save();
                        RefreshUrlSelectionVisuals();
                    },
                    // Group tick / untick: the whole slot list in one store update, one save, one refresh.
                    setCheckedBatchOp: (pairs, on) =>
                    {
                        // The batch callbacks load the page models once for the whole list,
                        // whereas the single-slot callbacks reload them for every slot.
                        var models = UrlLoadModels();
                        var store = FENVETIA.Core.Recall.TileSelectionStore.Url;
                        foreach (var (pg, slot) in pairs)
                        {
                            var p2 = models.FirstOrDefault(x => x.PageNumber == pg);
                            var tile = p2?.Tiles.FirstOrDefault(x => x.Slot == slot);
                            string k = tile?.MediaPath ?? "";
                            if (string.IsNullOrWhiteSpace(k)) continue;
                            if (on) store[k] = tile?.Label ?? "";
                            else    store.Remove(k);
                        }
                        FENVETIA.Core.Recall.TileSelectionStore.Save();
                        RefreshUrlSelectionVisuals();
                    },
                    // Initial-check seeding: one pass over the selection store.
                    getCheckedBatchOp: pairs =>
                    {
                        var models = UrlLoadModels();
                        var store = FENVETIA.Core.Recall.TileSelectionStore.Url;
                        var result = new HashSet<(int, int)>();
                        foreach (var (pg, slot) in pairs)
                        {
                            var p2 = models.FirstOrDefault(x => x.PageNumber == pg);
                            var tile = p2?.Tiles.FirstOrDefault(x => x.Slot == slot);
                            string k = tile?.MediaPath ?? "";
                            if (!string.IsNullOrWhiteSpace(k) && store.ContainsKey(k))
                                result.Add((pg, slot));
                        }
                        return result;
                    });
                win.Owner = System.Windows.Window.GetWindow(this);
                FENVETIA.Core.Utils.Logger.Log($"[Inspector] OPEN: URL, session='{session}', {OrderedSessionPaths().Count} page(s)");
                win.ShowDialog();
                FENVETIA.Core.Utils.Logger.Log("[Inspector] CLOSED (URL)");
                SheetStructureChanged?.Invoke();   // pages may have changed: strip list + nav
                RefreshClassCount();
            }
            catch (Exception ex)
            {
                FENVETIA.Core.Utils.Logger.Log("[Inspector] URL open failed: " + ex.Message);
                StatusText.Text = "Inspector failed to open: " + ex.Message;
            }
        }

        // --- Generation controls -------------------------------------------------
        private static string NoneClass => "NONE";
        /// <summary>
        /// Static: the chosen classification is shared by every instance until the application
        /// exits.
        /// </summary>
        private static string _stickyClass = "";   // remembered while the application runs

        private void NewClassBtn_Click(object sender, RoutedEventArgs e)
        {
            // InputBox returns an empty string on cancel, which ends the method here.
            string name = (Microsoft.VisualBasic.Interaction.InputBox(
                "Name of the new classification (e.g. Electronics, Space, Woodwork):",
                "New Classification", "") ?? "").Trim();
            if (name.Length == 0) return;

            // Add returns the stored name; an empty result or NONE leaves the selection unchanged.
            string added = FENVETIA.Core.Config.UrlClassifications.Add(name);
            if (string.IsNullOrEmpty(added) || added == NoneClass) return;

            GenClassBox.SelectedItem = added;
            StatusText.Text = "Classification added: " + added;
            FENVETIA.Core.Utils.Logger.Log("[UrlGroupPreview] Classification added: " + added);
        }

        // --- Counter + scope -----------------------------------------------------
        // Sheet files to read for a scope besides the live page: current page only → none;
        // all pages → every page of this session; all sessions (registered build) → every
        // sheet file found on disk. The live page is excluded and counted from the cells.
        private List<string> SheetPathsForScope()
        {
            // The all-sessions radio counts only in registered mode. All pages asks the host for
            // this session's sheets, and all sessions enumerates sheet files on disk. The live
            // page is removed by comparing full paths, ignoring case.
            bool allSessions = (ScopeAllSessionsRb.IsChecked == true) && MainWindow.RegisteredMode;
            bool allPages    = ScopeAllRb.IsChecked == true || allSessions;
            var paths = new List<string>();
            if (!allPages) return paths;

            if (allSessions)
                paths = EnumerateAllSheetPaths().ToList();
            else if (GetSessionSheetPaths != null && !string.IsNullOrWhiteSpace(BackingFilePath))
                paths = GetSessionSheetPaths(BackingFilePath) ?? new List<string>();

            if (!string.IsNullOrWhiteSpace(BackingFilePath))
            {
                string cur = Path.GetFullPath(BackingFilePath);
                paths = paths.Where(sp => !string.Equals(Path.GetFullPath(sp), cur,
                                        StringComparison.OrdinalIgnoreCase)).ToList();
            }
            return paths;
        }

        public void RefreshClassCount()
        {
            try
            {
                // Counts distinct URLs, ignoring case, that carry the selected classification in
                // the chosen scope. Live cells are counted first, so unsaved classification edits
                // count. Other pages are read from their sidecars and files, a URL already counted
                // is not counted again, and a page that fails to read is skipped.
                if (ClassCountText == null || GenClassBox == null) return;
                string cls = GenClassBox.SelectedItem as string;
                if (string.IsNullOrWhiteSpace(cls) ||
                    string.Equals(cls, NoneClass, StringComparison.OrdinalIgnoreCase))
                { ClassCountText.Text = "–"; ClassCountText.ToolTip = "Select a classification to count its URLs in the selected scope"; return; }

                bool allSessions = (ScopeAllSessionsRb.IsChecked == true) && MainWindow.RegisteredMode;
                bool allPages = (ScopeAllRb.IsChecked == true) || allSessions;

                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                int count = 0;

                // Live page first (unsaved edits included): scan every loaded cell.
                foreach (var c in _cells)
                {
                    if (!string.Equals(c.Classification, cls, StringComparison.OrdinalIgnoreCase)) continue;
                    string url = c.GetValues().Item2;
                    if (!string.IsNullOrWhiteSpace(url) && seen.Add(url.Trim())) count++;
                }

                foreach (var sp in SheetPathsForScope())
                {
                    try
                    {
                        var sm = FENVETIA.Core.Models.UrlSheetMeta.LoadFor(sp);
                        if (sm.Classes == null || sm.Classes.Count == 0) continue;

                        // Sidecar class keys are slot indexes, so the file is parsed with its gaps
                        // kept to line entries up with slots.
                        var ents = ParseSheetPreservingGaps(sp);
                        foreach (var kv in sm.Classes)
                        {
                            if (!string.Equals(kv.Value, cls, StringComparison.OrdinalIgnoreCase)) continue;
                            int idx = kv.Key;
                            if (idx < 0 || idx >= ents.Count) continue;

                            string url = ents[idx].Url;
                            if (!string.IsNullOrWhiteSpace(url) && seen.Add(url.Trim())) count++;
                        }
                    }
                    catch { }
                }

                string scope = allSessions ? "All sessions" : (allPages ? "All pages" : "Current page");
                ClassCountText.Text = count.ToString();
                ClassCountText.ToolTip = $"'{cls}': {count} URL(s) in scope {scope}";
                FENVETIA.Core.Utils.Logger.Log($"[PAGESYNC] URL-CLASS-COUNT: '{cls}' = {count} ({scope})");
            }
            catch (Exception ex) { FENVETIA.Core.Utils.Logger.Log("[UrlGroupPreview] RefreshClassCount: " + ex.Message); }
        }

        // Page number, session and category of a sheet; a missing page number falls back to
        // the sheet's position in its session.
        private (int Page, string Session, string Category) UrlPageInfo(string sheetPath)
        {
            // Without a path or a GetSheetInfo callback the page is unknown: 0, with empty session
            // and category. A page number of 0 or less is replaced by the sheet's 1-based position
            // in its session list.
            if (string.IsNullOrWhiteSpace(sheetPath) || GetSheetInfo == null) return (0, "", "");
            var info = GetSheetInfo(sheetPath);
            if (info.PageNumber <= 0 && GetSessionSheetPaths != null)
            {
                try
                {
                    int idx = (GetSessionSheetPaths(sheetPath) ?? new List<string>()).FindIndex(p =>
                        string.Equals(Path.GetFullPath(p), Path.GetFullPath(sheetPath), StringComparison.OrdinalIgnoreCase));
                    if (idx >= 0) info.PageNumber = idx + 1;
                }
                catch { }
            }
            return info;
        }

        // Classification review: every URL of the selected classification in scope, in the
        // saved arrangement with its excluded markers.
        private void ClassCountBorder_Click(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Collects rows for the review window with the same scope and de-duplication as
                // the counter. Live rows show "cur" when the page number is unknown; other pages
                // show "?".
                string cls = GenClassBox.SelectedItem as string;
                if (string.IsNullOrWhiteSpace(cls) ||
                    string.Equals(cls, NoneClass, StringComparison.OrdinalIgnoreCase))
                { FENVETIA.UI.Services.Notify.Info("Select a classification in the green dropdown first.", "Classification review"); return; }

                var rows = new List<FENVETIA.UI.Dialogs.ClassificationReviewWindow.Row>();
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var cur = UrlPageInfo(BackingFilePath);
                for (int ci = 0; ci < _cells.Count; ci++)
                {
                    var c = _cells[ci];
                    if (!string.Equals(c.Classification, cls, StringComparison.OrdinalIgnoreCase)) continue;
                    var v = c.GetValues();
                    string key = v.Item2;
                    if (string.IsNullOrWhiteSpace(key) || !seen.Add(key.Trim())) continue;
                    rows.Add(new FENVETIA.UI.Dialogs.ClassificationReviewWindow.Row
                    {
                        Key = key.Trim(),
                        Name = string.IsNullOrWhiteSpace(v.Item1) ? key.Trim() : v.Item1,
                        Tile = (ci + 1).ToString(),
                        Page = cur.Page > 0 ? cur.Page.ToString() : "cur",
                        Category = cur.Category, Session = cur.Session
                    });
                }
                foreach (var sp in SheetPathsForScope())
                {
                    try
                    {
                        var sm = FENVETIA.Core.Models.UrlSheetMeta.LoadFor(sp);
                        if (sm.Classes == null || sm.Classes.Count == 0) continue;
                        var info = UrlPageInfo(sp);
                        var ents = ParseSheetPreservingGaps(sp);
                        foreach (var kv in sm.Classes.OrderBy(k => k.Key))
                        {
                            if (!string.Equals(kv.Value, cls, StringComparison.OrdinalIgnoreCase)) continue;
                            int i = kv.Key;
                            if (i < 0 || i >= ents.Count) continue;
                            var (lab, url) = ents[i];
                            if (string.IsNullOrWhiteSpace(url) || !seen.Add(url.Trim())) continue;
                            rows.Add(new FENVETIA.UI.Dialogs.ClassificationReviewWindow.Row
                            {
                                Key = url.Trim(),
                                Name = string.IsNullOrWhiteSpace(lab) ? url.Trim() : lab,
                                Tile = (i + 1).ToString(),
                                Page = info.Page > 0 ? info.Page.ToString() : "?",
                                Category = info.Category, Session = info.Session
                            });
                        }
                    }
                    catch { }
                }
                // Apply saved arrangement + excluded markers.
                var (ord, exc) = FENVETIA.Core.Config.ClassArrangement.Get("URL", cls);
                // Applies the saved arrangement. Rows whose URL has a rank come first in rank
                // order, the first occurrence of a repeated key winning; unranked rows follow in
                // the order found. Excluded flags come from the saved set.
                var rank = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < ord.Count; i++) if (!rank.ContainsKey(ord[i])) rank[ord[i]] = i;
                var ordered = rows.Where(r => rank.ContainsKey(r.Key)).OrderBy(r => rank[r.Key])
                                  .Concat(rows.Where(r => !rank.ContainsKey(r.Key))).ToList();
                foreach (var r in ordered) r.Excluded = exc.Contains(r.Key);
                FENVETIA.Core.Utils.Logger.Log($"[PAGESYNC] URL-CLASS-REVIEW: opened for '{cls}' with {ordered.Count} row(s)");
                FENVETIA.UI.Dialogs.ClassificationReviewWindow.Open("URL", cls, ordered,
                    () => GenPageCore(previewOnly: true),
                    "🌐 View row",
                    row =>
                    {
                        string key = row.Key ?? "";
                        if (Uri.TryCreate(key.Contains("://") ? key : "https://" + key, UriKind.Absolute, out var u) &&
                            (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps))
                            Process.Start(new ProcessStartInfo(u.AbsoluteUri) { UseShellExecute = true });
                    });
                RefreshClassCount();   // numbers may have moved
            }
            catch (Exception ex) { FENVETIA.Core.Utils.Logger.Log("[UrlGroupPreview] ClassReview: " + ex.Message); }
        }

        // Keep GenZipBox in step with the generated URL zips.
        public void RefreshGeneratedZips()
        {
            try
            {
                // Keeps the previously selected zip when it is still listed. Otherwise the first
                // item is selected, or none for an empty list.
                if (GenZipBox == null) return;
                string keep = GenZipBox.SelectedItem as string;
                var items = GeneratedZips.List("URL");
                GenZipBox.ItemsSource = items;
                GenZipBox.SelectedIndex =
                    (keep != null && items.Contains(keep)) ? items.IndexOf(keep) :
                    (items.Count > 0 ? 0 : -1);
            }
            catch (Exception ex) { FENVETIA.Core.Utils.Logger.Log("[UrlGroupPreview] RefreshGeneratedZips: " + ex.Message); }
        }

        private void BtnCopyZip_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            string zip = GenZipBox.SelectedItem as string;
            if (string.IsNullOrWhiteSpace(zip)) { StatusText.Text = "no generated zip selected - Generate page first"; return; }
            StatusText.Text = FENVETIA.UI.Helpers.GeneratedZips.CopyToClipboard("URL", zip);
        }

        private void RemoveClassBtn_Click(object sender, RoutedEventArgs e)
            => FENVETIA.UI.Helpers.UxFeedback.Run(sender as Button, RemoveClassCore);

        // Strip the selected classification off every cell in the chosen scope (the same
        // Current / All pages / All sessions toggles the counter uses). The name itself stays.
        private void RemoveClassCore()
        {
            // The live cells are cleared in memory and saved through SaveMetaSidecarAndDb before
            // other pages are edited. On other pages the matching sidecar entries are deleted
            // outright, and cleared counts cells across every page.
            string selected = GenClassBox.SelectedItem as string;
            if (string.IsNullOrWhiteSpace(selected) || string.Equals(selected, NoneClass, StringComparison.OrdinalIgnoreCase))
            { FENVETIA.UI.Services.Notify.Info("Select a classification in the green dropdown first (NONE cannot be removed).", "Remove classification"); return; }

            bool allSessions = (ScopeAllSessionsRb.IsChecked == true) && MainWindow.RegisteredMode;
            bool allPages = (ScopeAllRb.IsChecked == true) || allSessions;
            string scopeName = allSessions ? "All sessions" : (allPages ? "All pages" : "Current page");

            var ask = KolateMessageBox.Show(
                $"Remove classification '{selected}' from every cell in scope: {scopeName}?" +
                Environment.NewLine + Environment.NewLine +
                "The cells revert to NONE. The classification name itself is kept.",
                "Remove classification", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (ask != MessageBoxResult.Yes) return;

            // 1) live page
            int cleared = 0;
            foreach (var c in _cells)
                if (string.Equals(c.Classification, selected, StringComparison.OrdinalIgnoreCase))
                { c.Classification = ""; cleared++; }
            SaveMetaSidecarAndDb();   // persist the current page first

            // 2) other pages in scope
            var others = SheetPathsForScope();
            if (others.Count > 0)
            {
                // Other pages run through GenerationProgress, one step per file. A failing file is
                // logged and skipped.
                FENVETIA.UI.Helpers.GenerationProgress.Run("Remove classification", progress =>
                {
                    progress.SetPhase($"Removing '{selected}' from pages ({scopeName})");
                    progress.SetTotal(others.Count);
                    foreach (var sp in others)
                    {
                        progress.Step(Path.GetFileName(sp));
                        try
                        {
                            var sm = FENVETIA.Core.Models.UrlSheetMeta.LoadFor(sp);
                            if (sm.Classes == null || sm.Classes.Count == 0) continue;
                            var hits = sm.Classes
                                .Where(kv => string.Equals(kv.Value, selected, StringComparison.OrdinalIgnoreCase))
                                .Select(kv => kv.Key).ToList();
                            if (hits.Count == 0) continue;
                            foreach (var h in hits) sm.Classes.Remove(h);
                            sm.SaveFor(sp);
                            cleared += hits.Count;
                        }
                        catch (Exception ex) { FENVETIA.Core.Utils.Logger.Log("[UrlGroupPreview] RemoveClass '" + sp + "': " + ex.Message); }
                    }
                });
            }

            StatusText.Text = $"Removed '{selected}' from {cleared} cell(s) - scope: {scopeName}.";
            FENVETIA.Core.Utils.Logger.Log($"[PAGESYNC] URL-REMOVE-CLASS: '{selected}' cleared from {cleared} cell(s), scope={scopeName}");
            RefreshClassCount();
        }
        private void DelClassBtn_Click(object sender, RoutedEventArgs e)
        {
            // Deleting a name clears it from the live cells and from every sheet found on disk,
            // whatever the scope radios say. It then removes the name from the list and selects
            // NONE.
            string selected = GenClassBox.SelectedItem as string;
            if (string.IsNullOrWhiteSpace(selected) || string.Equals(selected, NoneClass, StringComparison.OrdinalIgnoreCase))
            { FENVETIA.UI.Services.Notify.Info("Select the classification to delete in the green dropdown." + Environment.NewLine + "NONE cannot be deleted.", "Delete Classification"); return; }

            var ask = KolateMessageBox.Show(
                "Delete the classification '" + selected + "'?" + Environment.NewLine + Environment.NewLine +
                "Every cell using it (on every page) will revert to NONE.",
                "Delete Classification", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (ask != MessageBoxResult.Yes) return;

            // 1) live page
            int cleared = 0;
            foreach (var c in _cells)
                if (string.Equals(c.Classification, selected, StringComparison.OrdinalIgnoreCase))
                {
                    c.Classification = "";
                    cleared++;
                }

            // 2) every other sheet file found
            int sheetsTouched = 0;
            foreach (var sp in EnumerateAllSheetPaths())
            {
                try
                {
                    var sm = FENVETIA.Core.Models.UrlSheetMeta.LoadFor(sp);
                    if (sm.Classes == null || sm.Classes.Count == 0) continue;

                    var hits = sm.Classes.Where(kv => string.Equals(kv.Value, selected, StringComparison.OrdinalIgnoreCase))
                                         .Select(kv => kv.Key).ToList();
                    if (hits.Count == 0) continue;

                    foreach (var h in hits) sm.Classes.Remove(h);
                    sm.SaveFor(sp);
                    sheetsTouched++;
                }
                catch (Exception ex) { FENVETIA.Core.Utils.Logger.Log("[UrlGroupPreview] DelClass sidecar update failed for " + sp + ": " + ex.Message); }
            }

            FENVETIA.Core.Config.UrlClassifications.Remove(selected);
            GenClassBox.SelectedItem = NoneClass;

            StatusText.Text = $"Deleted classification '{selected}' ({cleared} cell(s) here, {sheetsTouched} sheet(s) updated)";
            FENVETIA.Core.Utils.Logger.Log($"[UrlGroupPreview] Deleted classification '{selected}': live={cleared}, sheets={sheetsTouched}");
        }

        private void GenPageBtn_Click(object sender, RoutedEventArgs e) => FENVETIA.UI.Helpers.UxFeedback.Run(sender as System.Windows.Controls.Button, GenPageCore);

        private void GenPageCore() => GenPageCore(previewOnly: false);
        private void GenPageCore(bool previewOnly)
        {
            try
            {
                // Builds an HTML page of every URL carrying the selected classification in scope,
                // de-duplicated by URL ignoring case.
                string selected = GenClassBox.SelectedItem as string;
                if (string.IsNullOrWhiteSpace(selected) || string.Equals(selected, NoneClass, StringComparison.OrdinalIgnoreCase))
                {
                    FENVETIA.UI.Services.Notify.Info("Select a classification in the green dropdown first" + Environment.NewLine + "(NONE cannot be generated; create one with 'New' if needed).", "Generate page");
                    return;
                }

                bool allSessions = (ScopeAllSessionsRb.IsChecked == true) && MainWindow.RegisteredMode;
                bool allPages = (ScopeAllRb.IsChecked == true) || allSessions;
                string curSession = (GetCurrentSession?.Invoke() ?? "").Trim();

                var rows = new List<(string Label, string Url)>();
                var seenUrls = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                // 1) live page first (unsaved classification edits included)
                foreach (var c in _cells)
                {
                    if (!string.Equals(c.Classification, selected, StringComparison.OrdinalIgnoreCase)) continue;
                    var v = c.GetValues();
                    string lab = v.Item1, url = v.Item2;
                    if (string.IsNullOrWhiteSpace(url) || !seenUrls.Add(url.Trim())) continue;
                    // Live labels: a blank label or the "Link" fallback becomes the URL, and runs
                    // of whitespace become single underscores, so "My  old page" becomes
                    // "My_old_page".
                    string name = string.IsNullOrWhiteSpace(lab) || lab == "Link" ? url.Trim() : lab.Trim();
                    rows.Add((string.Join("_", name.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)), url.Trim()));
                }

                if (allPages)
                {
                    // The live page is saved first so its sidecar on disk matches the cells.
                    if (!string.IsNullOrWhiteSpace(BackingFilePath))
                        SaveMetaSidecarAndDb();

                    // Session scope is anchored on the database's list of this session's sheets;
                    // when that is unavailable the sidecar's session name is used instead.
                    HashSet<string> allowedSheets = null;
                    // allowedSheets stays null when the host gives no list or an empty one. The
                    // scan then filters by the session name stored in each sidecar.
                    if (!allSessions && GetSessionSheetPaths != null && !string.IsNullOrWhiteSpace(BackingFilePath))
                    {
                        try
                        {
                            var sp = GetSessionSheetPaths(BackingFilePath);
                            if (sp != null && sp.Count > 0)
                                allowedSheets = new HashSet<string>(sp.Select(Path.GetFullPath),
                                    StringComparer.OrdinalIgnoreCase);
                            FENVETIA.Core.Utils.Logger.Log($"[UrlGroupPreview] Generate: DB-anchored session set = {allowedSheets?.Count ?? 0} sheet(s)");
                        }
                        catch (Exception ex)
                        { FENVETIA.Core.Utils.Logger.Log("[UrlGroupPreview] Generate: sheet-set resolve failed - " + ex.Message); }
                    }

                    // 2) scan every stored URL page, collecting cells of this classification
                    int scanned = 0;
                    var sheetPathList = EnumerateAllSheetPaths().ToList();
                    var backingNow = BackingFilePath;   // captured on the UI thread for the scan
                    FENVETIA.UI.Helpers.GenerationProgress.Run("Generate URL page", progress =>
                    {
                        progress.SetPhase("Scanning URL pages");
                        progress.SetTotal(sheetPathList.Count);
                        foreach (var sp in sheetPathList)
                        {
                            progress.Step(Path.GetFileName(sp));
                            scanned++;
                        // The live page was already taken from its cells above.
                        var isLivePath = !string.IsNullOrWhiteSpace(backingNow) &&
                            string.Equals(Path.GetFullPath(sp), Path.GetFullPath(backingNow),
                                StringComparison.OrdinalIgnoreCase);
                        if (isLivePath) continue;
                        FENVETIA.Core.Models.UrlSheetMeta meta;
                        try
                        {
                            meta = FENVETIA.Core.Models.UrlSheetMeta.LoadFor(sp);
                        }
                        catch { continue; }

                        // All sessions takes every sheet. Otherwise a sheet must be in the
                        // database set, or, when there is no set, match the current session by its
                        // sidecar's session name.
                        if (!allSessions)
                        {
                            if (allowedSheets != null)
                            {
                                if (!allowedSheets.Contains(Path.GetFullPath(sp))) continue;
                            }
                            else if (!string.Equals((meta.Session ?? "").Trim(), curSession,
                                         StringComparison.OrdinalIgnoreCase))
                                continue;
                        }

                        if (meta.Classes == null || meta.Classes.Count == 0) continue;
                        // Parse the file per page - the live cells belong to a different page.
                        var sheetEnts = ParseSheetPreservingGaps(sp);

                        foreach (var kv in meta.Classes)
                        {
                            if (!string.Equals(kv.Value, selected, StringComparison.OrdinalIgnoreCase)) continue;
                            int idx = kv.Key;
                            if (idx < 0 || idx >= sheetEnts.Count) continue;

                            // Scanned rows keep their label as stored; a blank label shows the
                            // URL.
                            var (l, u) = sheetEnts[idx];
                            if (!string.IsNullOrWhiteSpace(u) && seenUrls.Add(u.Trim()))
                                rows.Add((string.IsNullOrWhiteSpace(l) ? u.Trim() : l, u.Trim()));
                        }
                    }
                });
                    FENVETIA.Core.Utils.Logger.Log($"[UrlGroupPreview] Generate scan: {scanned} sheet(s) on disk, scope=" +
                                               $"{(allSessions ? "AllSessions" : "AllPages(session=" + curSession + ")")}");
                }
                // Apply the saved arrangement for this classification.
                rows = ClassArrangement.Apply<(string Label, string Url)>("URL", selected, rows, r => r.Url);

                if (rows.Count == 0)
                {
                    FENVETIA.UI.Services.Notify.Info("No URLs carry the classification '" + selected + "' "
                        + (allSessions ? "in any session yet." : allPages ? "on any page of this session yet." : "on this page yet.")
                        + Environment.NewLine + Environment.NewLine
                        + "Set it in the green dropdown of the relevant cells, then try again.",
                        "Generate page");
                    return;
                }

                // 3) one self-contained HTML page
                string html = BuildClassifiedHtml(selected, rows);

                // Exports go under the data root's Exports folder through MediaVault.WorkDir, and
                // the folder is created if it is missing.
                string outDir = MediaVault.WorkDir(Path.Combine(FENVETIA.Core.Config.DataRoot.Path, "Exports"), "Exports");
                Directory.CreateDirectory(outDir);
                // The file name drops characters that are invalid in file names and turns spaces
                // into underscores. A timestamp to the second keeps generations apart, and
                // previews get a Preview_ prefix.
                string safe = string.Concat(selected.Split(Path.GetInvalidFileNameChars())).Replace(' ', '_');
                string outPath = Path.Combine(outDir, $"{(previewOnly ? "Preview_" : "")}URL_{safe}_{DateTime.Now:yyyyMMdd_HHmmss}.html");
                File.WriteAllText(outPath, html, System.Text.Encoding.UTF8);

                FENVETIA.Core.Utils.Logger.Log($"[UrlGroupPreview] Generated classification page: {outPath} ({rows.Count} URLs, allPages={allPages}, allSessions={allSessions})");
                StatusText.Text = $"Generated {rows.Count} URL(s) → {outPath}";

                // Opened through the shell, so the default handler for .html files shows it.
                Process.Start(new ProcessStartInfo(outPath) { UseShellExecute = true });

                if (!previewOnly)   // a preview is neither zipped nor listed
                {
                    // Only a final generation is zipped and listed. RefreshGeneratedZips keeps the
                    // current choice when it still exists.
                    GeneratedZips.ZipExport("URL", selected, outPath);
                    RefreshGeneratedZips();
                }
            }
            catch (Exception ex)
            {
                FENVETIA.Core.Utils.Logger.Log("[UrlGroupPreview] GenPageBtn error: " + ex.Message);
                KolateMessageBox.Show("Generate page failed: " + ex.Message,
                    "Generate page", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        // Every URL sheet file: BackingFilePath's folder first, then the ClipboardStore/txt
        // root. Each file once, oldest first per folder.
        private System.Collections.Generic.IEnumerable<string> EnumerateAllSheetPaths()
        {
            // An iterator: the directories and BackingFilePath are read when enumeration starts,
            // not when this method is called.
            var dirs = new System.Collections.Generic.List<string>();
            if (!string.IsNullOrWhiteSpace(BackingFilePath))
            {
                string d = Path.GetDirectoryName(BackingFilePath);
                if (!string.IsNullOrWhiteSpace(d) && Directory.Exists(d)) dirs.Add(d);
            }
            {
                string std = Path.Combine(DataRoot.Path, "ClipboardStore", "txt");
                if (Directory.Exists(std) && !dirs.Any(x => string.Equals(Path.GetFullPath(x),
                        Path.GetFullPath(std), StringComparison.OrdinalIgnoreCase)))
                    dirs.Add(std);
            }

            var seen = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var d in dirs)
            {
                // Only files named urlsheet_*.txt. Full paths are de-duplicated ignoring case, so
                // a file reached from both roots is yielded once.
                foreach (var p in Directory.EnumerateFiles(d, "urlsheet_*.txt").OrderBy(File.GetCreationTimeUtc))
                    if (seen.Add(Path.GetFullPath(p))) yield return p;
            }
        }

        // Parse a sheet into label/url pairs, preserving every empty slot's POSITION so the
        // stored cell indexes still line up.
        private static List<(string Label, string Url)> ParseSheetPreservingGaps(string sheetPath)
        {
            // Unlike ParseEntriesWithPlaceholders, this always pairs lines, ignores an odd last
            // line, leaves labels as they are and does not stop at MaxEntries. A read failure
            // gives an empty list.
            var ents = new List<(string, string)>();
            string[] lines;
            try { lines = FENVETIA.Core.Security.MediaVault.ReadAllLines(sheetPath); } catch { return ents; }
            for (int i = 0; i + 1 < lines.Length; i += 2)
            {
                string l = lines[i] ?? "", u = lines[i + 1] ?? "";
                if (string.Equals(l, "::EMPTY::", StringComparison.Ordinal) || string.IsNullOrWhiteSpace(u))
                    ents.Add(("", ""));
                else
                    ents.Add((l.Trim(), u.Trim()));
            }
            return ents;
        }

        // ---- The standalone classified page --------------------------------

        private static string BuildClassifiedHtml(string classification,
                                                   List<(string Label, string Url)> rows)
        {
            var payload = rows.Select(r => new
            {
                d = r.Label,
                u = r.Url.Contains("://") ? r.Url : "https://" + r.Url
            }).ToList();
            // Rows and the storage key are serialised with System.Text.Json and placed into the
            // script as literals. The title text goes through HtmlEncode.
            var jsonRows = JsonSerializer.Serialize(payload);
            // The browser storage key depends only on the lowercased classification, so every page
            // generated for that classification shares the stored watch times and order numbers.
            var keyJson = JsonSerializer.Serialize("fenvetia.url." + classification.ToLowerInvariant());
            var safe = System.Net.WebUtility.HtmlEncode(classification);

            var sb = new StringBuilder(24576);
            sb.AppendLine("<!DOCTYPE html>");
            sb.AppendLine("<html lang='en'><head><meta charset='utf-8'>");
            sb.AppendLine("<title>" + safe + " - Dratano URL Collection</title>");
            sb.AppendLine("<style>");
            sb.AppendLine("  :root{--blue:#1f4e79;--green:#2d7d2d;--bg:#f2f4f7}");
            sb.AppendLine("  body{font-family:'Segoe UI',Arial,sans-serif;background:var(--bg);margin:0;padding:26px;color:#222}");
            sb.AppendLine("  .card{max-width:1100px;margin:0 auto;background:#fff;border-radius:10px;");
            sb.AppendLine("        box-shadow:0 2px 10px rgba(0,0,0,.12);padding:22px 26px}");
            sb.AppendLine("  h1{color:var(--blue);margin:0 0 2px 0;border-bottom:3px solid var(--blue);padding-bottom:8px}");
            sb.AppendLine("  .stamp{color:#777;font-size:12px;margin:8px 0 14px}");
            sb.AppendLine("  .bar{display:flex;gap:8px;align-items:center;flex-wrap:wrap;margin-bottom:12px}");
            sb.AppendLine("  .bar button{border:1px solid #b8c4d0;background:#eef3f8;border-radius:6px;padding:7px 14px;");
            sb.AppendLine("        cursor:pointer;font-size:13px;font-weight:600;color:#234}");
            sb.AppendLine("  .bar button:hover{background:#dde8f2}");
            sb.AppendLine("  .bar button.playing{background:#c0392b;border-color:#a93226;color:#fff}");
            sb.AppendLine("  .bar .dwell{width:52px;padding:5px;border:1px solid #b8c4d0;border-radius:6px;text-align:center}");
            sb.AppendLine("  table{border-collapse:collapse;width:100%}");
            sb.AppendLine("  th{background:var(--blue);color:#fff;padding:9px 10px;text-align:left;font-size:13px;position:sticky;top:0}");
            sb.AppendLine("  td{padding:8px 10px;border-bottom:1px solid #e6e6e6;font-size:14px;vertical-align:middle}");
            sb.AppendLine("  tbody tr:nth-child(even){background:#f8fafc}");
            sb.AppendLine("  tbody tr:hover{background:#eef4fb}");
            sb.AppendLine("  tr.playing td{background:#fff3cd}");
            sb.AppendLine("  tr.dragging{opacity:.45}");
            sb.AppendLine("  .num{width:38px;color:#888;text-align:right}");
            sb.AppendLine("  .c-link{width:78px}.c-url{width:64px}.c-time{width:88px}.c-ord{width:64px}.c-del{width:66px}");
            sb.AppendLine("  .desc{width:auto}");
            sb.AppendLine("  .grip{cursor:grab;color:#aaa;padding-right:7px;user-select:none}");
            sb.AppendLine("  .btn{border:none;border-radius:5px;cursor:pointer;font-size:13px;padding:6px 12px;color:#fff}");
            sb.AppendLine("  .b-link{background:var(--green)}.b-link:hover{background:#3aa03a}");
            sb.AppendLine("  .b-url{background:#4a6fa5;padding:6px 9px}.b-url:hover{background:#5d84bb}");
            sb.AppendLine("  .b-del{background:#b23b3b;padding:6px 9px}.b-del:hover{background:#c9504f}");
            sb.AppendLine("  .time{font-family:Consolas,monospace;color:#444}");
            sb.AppendLine("  .ord{width:46px;padding:4px;border:1px solid #c4c4c4;border-radius:5px;text-align:center}");
            sb.AppendLine("  .hint{color:#888;font-size:12px;margin-top:12px;line-height:1.5}");
            sb.AppendLine("</style></head><body><div class='card'>");
            sb.AppendLine("<h1>" + safe + "</h1>");
            // The stamp records the generation time and the row count.
            sb.AppendLine("<div class='stamp'>Generated by Dratano on " + DateTime.Now.ToString("yyyy-MM-dd HH:mm") +
                          " &mdash; " + rows.Count + " URL(s). Static snapshot &mdash; independent of the Dratano database.</div>");
            sb.AppendLine("<div class='bar'>");
            sb.AppendLine("  <button id='undoBtn' title='Restore the most recently deleted row'>Undo Delete</button>");
            sb.AppendLine("  <button id='arrangeBtn' title='Sort the rows by the numbers in the Order column'>Re-Arrange By Order</button>");
            sb.AppendLine("  <button id='autoBtn' title='Play every row in Order sequence; toggles to STOP'>Auto-Play</button>");
            sb.AppendLine("  <label title='Seconds each link stays open during Auto-Play'>Dwell(s):");
            sb.AppendLine("    <input id='dwell' class='dwell' type='number' min='2' value='8'></label>");
            sb.AppendLine("  <button id='stopBtn' title='Close the player window and stop timing'>Stop</button>");
            sb.AppendLine("</div>");
            sb.AppendLine("<table id='tbl'><thead><tr>");
            sb.AppendLine("  <th class='num'>#</th><th class='c-link'>Link</th><th class='desc'>Description</th>");
            sb.AppendLine("  <th class='c-url' title='Copy the address to the clipboard'>URL</th>");
            sb.AppendLine("  <th class='c-time' title='Accumulated watch time for this link'>Time</th>");
            sb.AppendLine("  <th class='c-ord'>Order</th><th class='c-del'>Delete</th>");
            sb.AppendLine("</tr></thead><tbody id='tb'></tbody></table>");
            sb.AppendLine("<div class='hint'>Link opens the address in one controlled window (opening another link closes the previous one). URL copies the address to the clipboard. Time accumulates from Link-press to Stop / next Link and is remembered by this browser when the page is reopened. Type numbers in Order, then Re-Arrange By Order sorts the table; rows can also be dragged by their grip. Auto-Play follows the Order sequence and toggles to STOP. Deleted rows wait in the Undo buffer; closing the page while any remain asks for confirmation.</div>");
            sb.AppendLine("</div><script>");
            sb.AppendLine("'use strict';");
            sb.AppendLine("const DATA=" + jsonRows + ";");
            sb.AppendLine("const KEY=" + keyJson + ";");
            // store maps each URL to {t: accumulated seconds, o: order number}. Unreadable stored
            // JSON starts an empty store.
            sb.AppendLine("let store={};try{store=JSON.parse(localStorage.getItem(KEY)||'{}')}catch(e){store={}}");
            sb.AppendLine("function persist(){try{localStorage.setItem(KEY,JSON.stringify(store))}catch(e){}}");
            sb.AppendLine("function rec(u){if(!store[u])store[u]={t:0,o:0};return store[u]}");
            // Formats seconds as minutes and seconds, with hours only when present: 65 gives
            // 01:05, and 3725 gives 1:02:05.
            sb.AppendLine("function fmt(s){s=Math.round(s);const h=Math.floor(s/3600),m=Math.floor(s%3600/60),x=s%60;");
            sb.AppendLine("  return (h?h+':':'')+String(m).padStart(2,'0')+':'+String(x).padStart(2,'0')}");
            sb.AppendLine("const tb=document.getElementById('tb');");
            // Page state: the single player window, the row being timed and when timing began, the
            // auto-play interval and its queue, and the undo stack of deleted rows.
            sb.AppendLine("let playerWin=null,activeRow=null,startTs=0,autoTimer=null,autoQueue=[],deleted=[];");
            sb.AppendLine("");
            sb.AppendLine("function render(){");
            sb.AppendLine("  DATA.forEach((it,i)=>{");
            // A row with no stored order number (0) takes its position, so a first render numbers
            // rows 1, 2, 3; stored numbers survive reloads.
            sb.AppendLine("    const r=rec(it.u); if(!r.o)r.o=i+1;");
            sb.AppendLine("    const tr=document.createElement('tr'); tr.draggable=true; tr.dataset.u=it.u;");
            sb.AppendLine("    tr.innerHTML=\"<td class='num'></td>\"+");
            sb.AppendLine("      \"<td><button class='btn b-link'>Open</button></td>\"+");
            sb.AppendLine("      \"<td><span class='grip'>&#9776;</span><span class='dtext'></span></td>\"+");
            sb.AppendLine("      \"<td><button class='btn b-url' title='Copy address to clipboard'>URL</button></td>\"+");
            sb.AppendLine("      \"<td class='time'></td>\"+");
            sb.AppendLine("      \"<td><input class='ord' type='number' min='1'></td>\"+");
            sb.AppendLine("      \"<td><button class='btn b-del'>Delete</button></td>\";");
            // Label and URL are set through textContent and title rather than innerHTML, so their
            // text is shown literally.
            sb.AppendLine("    tr.querySelector('.dtext').textContent=it.d;");
            sb.AppendLine("    tr.querySelector('.dtext').title=it.u;");
            sb.AppendLine("    tr.querySelector('.time').textContent=fmt(r.t);");
            sb.AppendLine("    const ord=tr.querySelector('.ord'); ord.value=r.o;");
            // Typing in Order stores the number at once; a blank or unparsable value stores 0,
            // which the next render replaces with the row's position.
            sb.AppendLine("    ord.addEventListener('input',()=>{rec(it.u).o=parseInt(ord.value)||0;persist()});");
            sb.AppendLine("    tr.querySelector('.b-link').addEventListener('click',()=>openLink(tr));");
            sb.AppendLine("    tr.querySelector('.b-url').addEventListener('click',ev=>copyUrl(it.u,ev.target));");
            sb.AppendLine("    tr.querySelector('.b-del').addEventListener('click',()=>delRow(tr));");
            sb.AppendLine("    tb.appendChild(tr);");
            sb.AppendLine("  });");
            sb.AppendLine("  renum();");
            sb.AppendLine("}");
            sb.AppendLine("function renum(){[...tb.rows].forEach((r,i)=>r.cells[0].textContent=i+1)}");
            sb.AppendLine("");
            sb.AppendLine("// ── one controlled player window; previous is closed to reclaim memory ──");
            // Opening a link first credits the running row's time and closes the previous player
            // window. A fixed window name lets one window serve every link.
            sb.AppendLine("function openLink(tr){");
            sb.AppendLine("  stopTiming();");
            sb.AppendLine("  if(playerWin&&!playerWin.closed)playerWin.close();   // reclaim the previous window");
            sb.AppendLine("  const w=Math.min(1100,screen.availWidth-120), h=Math.min(720,screen.availHeight-120);");
            sb.AppendLine("  playerWin=window.open(tr.dataset.u,'fenvetiaPlayer',");
            sb.AppendLine("    'width='+w+',height='+h+',left=90,top=60,resizable=yes,scrollbars=yes');");
            // window.open returns null when a pop-up blocker refuses it, and the row is then not
            // timed.
            sb.AppendLine("  if(!playerWin){alert('The browser blocked the player window. Allow pop-ups for this page to open links.');return;}");
            sb.AppendLine("  try{playerWin.focus()}catch(e){}");
            sb.AppendLine("  activeRow=tr; startTs=Date.now(); tr.classList.add('playing');");
            sb.AppendLine("}");
            sb.AppendLine("function stopTiming(){");
            sb.AppendLine("  if(!activeRow)return;");
            // The seconds elapsed since the Open press are added to the row's total and persisted.
            sb.AppendLine("  const u=activeRow.dataset.u, el=(Date.now()-startTs)/1000;");
            sb.AppendLine("  rec(u).t+=el; persist();");
            sb.AppendLine("  activeRow.querySelector('.time').textContent=fmt(rec(u).t);");
            sb.AppendLine("  activeRow.classList.remove('playing'); activeRow=null;");
            sb.AppendLine("}");
            // Stop credits the running time and closes the player. If auto-play is running, it is
            // cancelled and its button restored.
            sb.AppendLine("function stopAll(){");
            sb.AppendLine("  stopTiming();");
            sb.AppendLine("  if(playerWin&&!playerWin.closed)playerWin.close();");
            sb.AppendLine("  playerWin=null;");
            sb.AppendLine("  if(autoTimer){clearInterval(autoTimer);autoTimer=null;autoQueue=[];");
            sb.AppendLine("    const b=document.getElementById('autoBtn');b.textContent='Auto-Play';b.classList.remove('playing')}");
            sb.AppendLine("}");
            sb.AppendLine("document.getElementById('stopBtn').addEventListener('click',stopAll);");
            sb.AppendLine("");
            sb.AppendLine("// ── copy URL to clipboard (with offline-safe fallback) ──");
            sb.AppendLine("function copyUrl(u,btn){");
            // Shows a check mark for 900 ms. Without the async clipboard API, or when it rejects,
            // a temporary textarea and execCommand copy are used instead.
            sb.AppendLine("  const done=()=>{const t=btn.textContent;btn.textContent='\\u2713';setTimeout(()=>btn.textContent=t,900)};");
            sb.AppendLine("  if(navigator.clipboard&&navigator.clipboard.writeText){navigator.clipboard.writeText(u).then(done,()=>fallback())}");
            sb.AppendLine("  else fallback();");
            sb.AppendLine("  function fallback(){const ta=document.createElement('textarea');ta.value=u;document.body.appendChild(ta);");
            sb.AppendLine("    ta.select();try{document.execCommand('copy');done()}catch(e){}document.body.removeChild(ta)}");
            sb.AppendLine("}");
            sb.AppendLine("");
            sb.AppendLine("// ── delete with retained Undo buffer + close warning ──");
            // Deleting the playing row stops everything first. The row and its index go onto the
            // undo stack.
            sb.AppendLine("function delRow(tr){");
            sb.AppendLine("  if(tr===activeRow)stopAll();");
            sb.AppendLine("  deleted.push({tr:tr,idx:[...tb.rows].indexOf(tr)});");
            sb.AppendLine("  tr.remove(); renum();");
            sb.AppendLine("}");
            sb.AppendLine("document.getElementById('undoBtn').addEventListener('click',()=>{");
            sb.AppendLine("  const d=deleted.pop(); if(!d)return;");
            // Undo restores the most recent deletion at its old index, or at the end when the
            // table has since grown shorter.
            sb.AppendLine("  const at=Math.min(d.idx,tb.rows.length);");
            sb.AppendLine("  tb.insertBefore(d.tr,tb.rows[at]||null); renum();");
            sb.AppendLine("});");
            // Leaving the page credits the running time. With deletions still in the undo stack,
            // the browser asks for confirmation.
            sb.AppendLine("window.addEventListener('beforeunload',e=>{");
            sb.AppendLine("  stopTiming();                      // flush the running duration");
            sb.AppendLine("  if(deleted.length>0){e.preventDefault();e.returnValue=''}");
            sb.AppendLine("});");
            sb.AppendLine("");
            sb.AppendLine("// ── Re-Arrange By Order: sort rows by the Order column values ──");
            sb.AppendLine("document.getElementById('arrangeBtn').addEventListener('click',()=>{");
            sb.AppendLine("  const rows=[...tb.rows];");
            // Rows without a number sort after all numbered rows (1e9). The sort is stable, so
            // equal numbers keep their current order.
            sb.AppendLine("  rows.sort((a,b)=>(parseInt(a.querySelector('.ord').value)||1e9)-(parseInt(b.querySelector('.ord').value)||1e9));");
            sb.AppendLine("  rows.forEach(r=>tb.appendChild(r)); renum();");
            sb.AppendLine("});");
            sb.AppendLine("");
            sb.AppendLine("// ── Auto-Play in Order sequence; button toggles to STOP ──");
            sb.AppendLine("document.getElementById('autoBtn').addEventListener('click',function(){");
            sb.AppendLine("  if(autoTimer){stopAll();return}");
            // The queue is fixed at start in Order sequence. The dwell is at least two seconds,
            // and eight when the box is blank.
            sb.AppendLine("  autoQueue=[...tb.rows].sort((a,b)=>(parseInt(a.querySelector('.ord').value)||1e9)-(parseInt(b.querySelector('.ord').value)||1e9));");
            sb.AppendLine("  if(autoQueue.length===0)return;");
            sb.AppendLine("  const dwell=Math.max(2,parseInt(document.getElementById('dwell').value)||8)*1000;");
            sb.AppendLine("  this.textContent='STOP'; this.classList.add('playing');");
            sb.AppendLine("  let i=0; openLink(autoQueue[0]);");
            // Each dwell interval opens the next row; past the last row, auto-play stops.
            sb.AppendLine("  autoTimer=setInterval(()=>{");
            sb.AppendLine("    i++;");
            // A row deleted since the start is skipped.
            sb.AppendLine("    while(i<autoQueue.length&&!autoQueue[i].isConnected)i++;");
            sb.AppendLine("    if(i>=autoQueue.length){stopAll();return}");
            sb.AppendLine("    openLink(autoQueue[i]);");
            sb.AppendLine("  },dwell);");
            sb.AppendLine("});");
            sb.AppendLine("");
            sb.AppendLine("// ── drag-to-rearrange by the grip (renumbers #; Order values are yours) ──");
            sb.AppendLine("let drag=null;");
            // Dragging a row moves it in the table and renumbers the # column; Order values are
            // not changed.
            sb.AppendLine("tb.addEventListener('dragstart',e=>{drag=e.target.closest('tr');if(drag)drag.classList.add('dragging')});");
            sb.AppendLine("tb.addEventListener('dragend',()=>{if(drag){drag.classList.remove('dragging');drag=null;renum()}});");
            sb.AppendLine("tb.addEventListener('dragover',e=>{e.preventDefault();const o=e.target.closest('tr');");
            sb.AppendLine("  if(!o||o===drag)return;const rc=o.getBoundingClientRect();");
            // The dragged row goes after the hovered row when the pointer is in its lower half,
            // and before it otherwise.
            sb.AppendLine("  const after=(e.clientY-rc.top)>rc.height/2;tb.insertBefore(drag,after?o.nextSibling:o)});");
            sb.AppendLine("");
            sb.AppendLine("render();");
            sb.AppendLine("</script></body></html>");
            return sb.ToString();
        }
    }
}
