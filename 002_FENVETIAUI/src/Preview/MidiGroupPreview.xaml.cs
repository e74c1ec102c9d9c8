/*
 * Shows the MIDI clips stored in the database as pages of tile cards and hosts every action on
 * them: play, rename, classify, colour skin, instrument edit, stats, render to audio, and delete.
 * Reload reads the rows newest-first, keeps those whose file exists and that match the session
 * scope, and reverses them into save order. It then clamps `_page`, fills the page combo and calls
 * RenderPage, which rebuilds only the visible slice of tiles. Ticks live in the shared
 * `TileSelectionStore.Midi` set keyed by clip Id, and every change to it is followed by
 * `TileSelectionStore.Save()`. Database writes go through the host delegates and are followed by a
 * Reload. Renders run one at a time on a worker thread; further requests wait in `_renderQueue`
 * and are started from the `finally` blocks of the two render methods.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using FENVETIA.Core.Utils;
using FENVETIA.UI.Containers;
using FENVETIA.UI.Controls;
using FENVETIA.UI.Helpers;
using FENVETIA.UI.Services;
using FENVETIA.Core.Midi;
using FENVETIA.Core.Storage.Sqlite;
using FENVETIA.UI.Audio;
using FENVETIA.Core.Config;
using FENVETIA.Core.Recall;

namespace FENVETIA.UI.Preview
{
    public partial class MidiGroupPreview : UserControl
    {
        // ---- Per-page tile count — read live, not hardcoded -------------
        private static int PerPage => FENVETIA.Core.Config.FenvetiaLimits.EffectiveMidiPerPage;

        /// <summary>
        /// Converts a 1-based page and slot into a zero-based index into a row list. For example,
        /// page 2, slot 3 with 12 tiles per page gives (1 × 12) + 2 = 14. Page or slot 0 yields a
        /// negative index, so callers such as RowAt must check the range themselves.
        /// </summary>
        private static int RowIndex(int page, int slot, int perPage) => (page - 1) * perPage + (slot - 1);
        /// <summary>
        /// Invoked by Reload only when a single-session view that held rows on the previous load
        /// now holds none. The all-sessions view never raises it.
        /// </summary>
        public Action? BecameEmpty { get; set; }      // the scoped session went empty
        public Action? RequestMaximize { get; set; }
        // ── Focus trail: the 3 most recently clicked tiles — thick red, thick grey, thin grey.
        //    A local runtime cue only. ──
        private readonly List<long> _focusTrailIds = new(); // [0]=red [1]=grey [2]=thin grey; runtime only
        /// <summary>
        /// Rebuilt on every RenderPage, so it holds only the cards currently on screen.
        /// `_focusTrailIds` survives page changes, so a trail tile on another page keeps its place
        /// and is restyled when its page is drawn again.
        /// </summary>
        private readonly Dictionary<long, Border> _trailCards = new(); // clipId → its card (live, this page)
        private static readonly Brush _trailRed = Brushes.Red;
        private static readonly Brush _trailGrey = new SolidColorBrush(Color.FromRgb(68, 68, 68));
        /// <summary>
        /// ApplyFocusStyle assigns this border to any card outside the trail. It is the same colour
        /// BuildTile gives an unskinned card.
        /// </summary>
        private static readonly Brush _cardDefaultBrush = new SolidColorBrush(Color.FromRgb(127, 179, 179)); // 7FB3B3 default border

        /// <summary>
        /// Holds single-file renders requested while another render runs, in first-in first-out
        /// order. They are dequeued one at a time by the `finally` blocks of RenderToAudio and
        /// RenderStereoPairFlow. `BtnToRestore` is the tile button that was disabled when the
        /// request was queued; it is re-enabled after that render finishes.
        /// </summary>
        private readonly Queue<(string Path, string DisplayName, Button? BtnToRestore)> _renderQueue = new();
        /// <summary>
        /// The rows of the current scope in ascending save order. Page p (zero-based) covers
        /// indexes p × PerPage up to p × PerPage + PerPage − 1; the last page can be partial.
        /// </summary>
        private List<ClipRecord> _rows = new();
        /// <summary>
        /// Reload compares the new row count against this value. When it is -1, or when the count
        /// has grown, the view jumps to the last page. MidiReloadAfterOp sets it to -1 and then
        /// puts the page back itself.
        /// </summary>
        private int _lastRowCount = -1; // -1 = unknown (forces a one-time first-load jump)
        /// <summary>
        /// The checkboxes built for the visible page, cleared at the start of every RenderPage.
        /// </summary>
        private readonly List<CheckBox> _selects = new();
        // Tile-check state lives in the shared TileSelectionStore.Midi set.
        private HashSet<long> _checkedIds => TileSelectionStore.Midi;

        // ---- host wiring -------------------------------------------------
        public RecallEngineSqlite? Db { get; set; }
        /// <summary>
        /// Host delegates that report success as a bool. The code calls them with `?.Invoke(...) ==
        /// true`, so a missing delegate counts the same as a `false` result.
        /// </summary>
        public Func<string>? GetCurrentSession { get; set; }
        public Func<string, bool>? AddMidiFile { get; set; }
        public Func<long, bool>? DeleteClip { get; set; }
        public Func<long, string, bool>? UpdateTitle { get; set; }
        public Func<long, byte[], bool>? UpdateHash { get; set; }
        /// <summary>
        /// Render code checks this for null before use. If it is null, single renders warn and fall
        /// back to a save dialog, while the stereo render falls back without a warning.
        /// </summary>
        public Func<string, string, bool, bool>? SaveRenderedWavToFenvetia { get; set; }   // (wavPath, label, jump) → saved
        /// <summary>
        /// Called by GenPageCore with four arguments: the selected class, a scope number (0 current
        /// page, 1 all pages, 2 all sessions), the first row's path, and the paths on the visible
        /// page.
        /// </summary>
        public Action<string, int, string, List<string>>? GeneratePage { get; set; }
        public Func<string, string, string, bool>? UpdateCollectionMeta { get; set; }
        public Func<(string, string, string)>? GetCollectionMeta { get; set; }
        /// <summary>
        /// Raised at the end of every RenderPage with the zero-based page index and the Id of that
        /// page's first clip, or 0 when the page is empty.
        /// </summary>
        public Action<int, long>? PageChanged;
        /// <summary>
        /// Takes the current Id order and the desired Id order of the same rows and returns whether
        /// the database accepted it. Grouping and the Inspector's swap, replace, insert and
        /// page-exchange operations all go through it.
        /// </summary>
        public Func<long[], long[], bool>? ApplyMediaPermutation;

        // ---- page / render state ----------------------------------------
        private int _page;
        /// <summary>
        /// Raised while code itself writes `CollTitleBox.SelectedIndex`, so PageCombo_Changed does
        /// not treat the write as a user pick and re-render.
        /// </summary>
        private bool _suppressPageCombo;
        /// <summary>
        /// True only while the constructor restores the saved render options, so the change
        /// handlers neither write the settings back nor overwrite the status text.
        /// </summary>
        private bool _suppressRenderDest;
        /// <summary>
        /// Set for the whole length of either a single render or the stereo-pair render. While set,
        /// new single renders are queued, the stereo render refuses to start, and the stereo button
        /// stays disabled.
        /// </summary>
        private bool _renderBusy;
        private DispatcherTimer? _renderTicker;
        /// <summary>
        /// The batch tallies that feed the summary toast. They are reset only when a render ends
        /// with nothing left in the queue, so they count every render in a queued batch.
        /// </summary>
        private int _renderDone;
        private int _renderFailures;
        /// <summary>
        /// Seconds since the current render started, updated once a second by `_renderTicker`.
        /// </summary>
        private int _renderElapsed;
        private string? _renderCurrentName;
        /// <summary>
        /// When true, RenderToastText shows the L and R names instead of `_renderCurrentName`.
        /// </summary>
        private bool _renderStereo;
        private string? _stereoL;
        private string? _stereoR;
        /// <summary>
        /// Static, so the chosen classification survives the control being rebuilt. An empty string
        /// stands for NONE.
        /// </summary>
        private static string _stickyClass = "";

        public int CurrentPageIndex => _page;
        /// <summary>
        /// Ceiling division, never less than 1. For example, 25 rows at 12 per page gives (25 + 11)
        /// / 12 = 3, and 0 rows gives 1, so page index 0 is always valid.
        /// </summary>
        public int PageCount => Math.Max(1, (_rows.Count + PerPage - 1) / PerPage);

        /// <summary>One title per page: the page title, else the first tile's name, else "Page N".</summary>
        public List<string> PageTitles()
        {
            // The lookup key is "{session}::p{index}" with a zero-based index, built from the
            // Session of the page's first row. In the all-sessions view, each page's key therefore
            // comes from whichever session its first tile belongs to. Unlike the combo text in
            // Reload, these titles have no "Page N —" prefix.
            var titles = new List<string>();
            int pageCount = Math.Max(1, (_rows.Count + PerPage - 1) / PerPage);
            for (int i = 0; i < pageCount; i++)
            {
                var first = _rows.Skip(i * PerPage).FirstOrDefault();
                string? title = first == null ? "" : FENVETIA.Core.Config.MidiMeta.GetCollectionTitle($"{first.Session}::p{i}");
                if (string.IsNullOrWhiteSpace(title) && first != null) title = FENVETIA.Core.Config.MidiMeta.GetName(first.FullPath ?? "");
                if (string.IsNullOrWhiteSpace(title) && first != null) title = first.Title ?? "";
                titles.Add(string.IsNullOrWhiteSpace(title) ? $"Page {i + 1}" : title);
            }
            return titles;
        }

        /// <summary>
        /// Clamps the requested index before comparing it. For example, 7 with 3 pages becomes 2.
        /// Asking for the page already shown returns without re-rendering.
        /// </summary>
        public void JumpToPage(int pageIndex)
        {
            int pageCount = Math.Max(1, (_rows.Count + PerPage - 1) / PerPage);
            int target = Math.Clamp(pageIndex, 0, pageCount - 1);
            if (target == _page) return;
            _page = target;
            SyncPageCombo();
            RenderPage();
        }

        /// <summary>
        /// Builds the sticky toast text: the stereo L and R names, the single file's name, or a
        /// generic line when no name is set yet. The queue length and the count of finished renders
        /// are appended when they are non-zero.
        /// </summary>
        private string RenderToastText()
        {
            string text = _renderStereo
                ? $"🎚 Rendering stereo L|R  ·  L: {_stereoL}  ·  R: {_stereoR}… {_renderElapsed}s"
                : _renderCurrentName != null ? $"🎛 Rendering '{_renderCurrentName}'… {_renderElapsed}s" : "🎛 Rendering…";
            int queued = _renderQueue.Count;
            if (queued > 0) text += $"   ·   {queued} queued";
            if (_renderDone > 0) text += $"   ·   {_renderDone} done";
            return text + "   (you can keep working)";
        }

        private void NotifyContainer()
        {
            try
            {
                // Climbs the visual tree from this control. It does nothing when no
                // FormatContainer ancestor exists, and any exception from the container's refresh
                // is swallowed.
                DependencyObject? d = this;
                while (d != null && d is not FormatContainer) d = VisualTreeHelper.GetParent(d);  // climb from the MID page to its FormatContainer
                var fc = d as FormatContainer;
                if (fc == null) return;
                fc.RefreshMidiPageSelector(); fc.SyncMidiNavState();   // splitter counts render through the container
            }
            catch { }
        }

        public MidiGroupPreview()
        {
            // The render options are restored with `_suppressRenderDest` raised. Setting
            // `SelectedIndex` and `IsChecked` here fires the change handlers, which would
            // otherwise write the same values back and replace the status text.
            InitializeComponent();
            BtnInspector.Click += (_, __) => OpenInspector();
            _suppressRenderDest = true;
            // A stored "fenvetia" (any case) selects index 1, the WAV-page hand-off. Anything
            // else, including a missing setting, selects 0, the save dialog.
            RenderDestBox.SelectedIndex = string.Equals(UiSettings.Get(RenderDestKey), "fenvetia", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
            ChkRenderStay.IsChecked = UiSettings.Get(RenderStayKey) == "1";
            ChkSwapLR.IsChecked = UiSettings.Get(SwapLRKey) == "1";
            _suppressRenderDest = false;
            // classification = a MIDI-page-local dropdown, sticky, default NONE
            GenClassBox.ItemsSource = Classifications.For("MIDI");
            // A non-empty sticky class is selected through the value `Classifications.Add`
            // returns. With no sticky class, NONE is selected.
            GenClassBox.SelectedItem = string.IsNullOrWhiteSpace(_stickyClass) ? "NONE" : Classifications.Add("MIDI", _stickyClass);
            GenClassBox.SelectionChanged += (_, __) =>
            {
                string v = GenClassBox.SelectedItem as string ?? "";
                // NONE is kept as an empty sticky value, so the next construction of this control
                // selects NONE again.
                _stickyClass = string.Equals(v, "NONE", StringComparison.OrdinalIgnoreCase) ? "" : v;
                RefreshClassCount();   // per-class count (changes live with the pick)
            };

            // Both scope radios recount the selected class, because RefreshClassCount counts over
            // FilePathsForScope, which depends on the checked radio.
            ScopeCurrentRb.Checked += (_, __) => RefreshClassCount();   // Current ↔ All-pages scope
            ScopeAllRb.Checked += (_, __) => RefreshClassCount();
            // rescan the on-disk zips so a render made in an earlier run shows up.
            Loaded += (_, __) => RefreshGeneratedZips();
            // restore the player the user last chose (static)
            PlayerBox.SelectedIndex = _playerChoice;
            // Runs on every Loaded event, not in the constructor, so Db and the delegates assigned
            // after construction are in place for the first Reload. The registered-mode check is
            // repeated each time the control is loaded.
            Loaded += (_, __) =>
            {
                // Scope to all sessions is a registered-software feature.
                bool registered = MainWindow.RegisteredMode;
                ScopeAllSessionsRb.IsEnabled = registered;
                if (!registered)
                {
                    // Without registration, a checked all-sessions radio is moved to the all-pages
                    // radio. The tooltip then explains why the option is greyed.
                    if (ScopeAllSessionsRb.IsChecked == true) ScopeAllRb.IsChecked = true;
                    ScopeAllSessionsRb.ToolTip = "All-sessions view/export is available in registered Dratano only";
                }
                Reload();
            };
        }

        // Colour-skin swatches: a plain click applies to the TICKED tiles;
        // Ctrl+click ticks every MIDI of that colour across all pages.
        private void SkinSwatch_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The swatch's Tag is the skin key. An empty tag is the default skin and is shown
                // as "None".
                if ((sender as Button)?.Tag is not string tag) return;
                // Ctrl+click scans every row of the session via InspectorRows, not only the loaded
                // page, and adds matching Ids to the existing ticks without clearing any. An empty
                // tag matches rows with no stored skin, because a missing value is read as "".
                if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
                {
                    var all = InspectorRows();
                    int tagged = 0;
                    foreach (var r in all)
                    {
                        string s = MidiMeta.GetValue(r.FullPath ?? "", "skin") ?? "";
                        if (string.Equals(s, tag, StringComparison.OrdinalIgnoreCase)) { _checkedIds.Add(r.Id); tagged++; }
                    }
                    TileSelectionStore.Save();
                    RenderPage();
                    LblStatus.Text = tagged > 0
                        ? $"Ticked {tagged} MIDI(s) of colour '{(tag.Length == 0 ? "None" : tag.Replace('_', ' '))}' across all pages."
                        : "No MIDI of that colour in this session.";
                    return;
                }
                // A plain click acts on the ticked rows within `_rows`. Ticked Ids outside the
                // loaded scope are left untouched.
                var midiSelected = SelectedRecs().ToList();
                if (midiSelected.Count == 0) { LblStatus.Text = "Colour skin: tick the tile(s) to colour first, then press a swatch."; return; }
                string col = string.IsNullOrWhiteSpace(tag) ? "None (default skin)" : tag.Replace('_', ' ');
                foreach (var r in midiSelected) MidiMeta.SetValue(r.FullPath ?? "", "skin", tag);
                // Unticking the coloured tiles is the visible confirmation that the swatch was
                // applied. RenderPage then repaints them in the new colour.
                foreach (var r in midiSelected) _checkedIds.Remove(r.Id);   // clear checks — feedback
                TileSelectionStore.Save();
                FENVETIA.Core.Utils.Logger.Log($"[SKIN] MIDI: '{(string.IsNullOrWhiteSpace(tag) ? "NULL" : tag)}' applied to {midiSelected.Count} tile(s).");
                LblStatus.Text = $"Colour skin '{col}' applied to {midiSelected.Count} tile(s).";
                RenderPage();   // tiles repaint in their new colours; checks now off
            }
            catch (Exception ex) { FENVETIA.Core.Utils.Logger.Log("[SKIN] MIDI swatch failed: " + ex.Message); }
        }

        /// <summary>
        /// Reads up to 10000 MIDI rows, keeps those whose file exists, and filters by the current
        /// session unless the session name is blank. It ignores the all-sessions radio, so the
        /// Inspector, grouping and tick-by-class work on the session even when the grid shows every
        /// session.
        /// </summary>
        private List<ClipRecord> InspectorRows()
        {
            string session = GetCurrentSession?.Invoke()?.Trim() ?? "";
            var rowsI = (Db?.GetRecent("MIDI", 10000) ?? new List<ClipRecord>())
                .Where(r => !string.IsNullOrWhiteSpace(r.FullPath) && File.Exists(r.FullPath!))
                .Where(r => string.IsNullOrWhiteSpace(session) ||
                            string.Equals(r.Session ?? "", session, StringComparison.OrdinalIgnoreCase))
                .ToList();
            // GetRecent returns newest first. Reversing the list gives save order, the same order
            // the grid pages use, so slot positions in the Inspector match the grid.
            rowsI.Reverse(); // ascending Id = save order (GetRecent returns newest-first)
            return rowsI;
        }

        /// <summary>
        /// The name falls back in three steps: the stored original name, then the trimmed Title,
        /// then the stored file's name.
        /// </summary>
        private string FriendlyName(ClipRecord r)
        {
            string full = r.FullPath ?? "";
            string name = FENVETIA.Core.Config.MidiMeta.GetName(full);
            if (string.IsNullOrWhiteSpace(name)) name = (r.Title ?? "").Trim();
            if (string.IsNullOrWhiteSpace(name)) name = System.IO.Path.GetFileName(full);
            return name;
        }

        private FENVETIA.UI.Dialogs.ClassificationOrderWindow? _classOrderWin;
        private void BtnClassOrder_Click(object sender, RoutedEventArgs e)
        {
            // Only one order window is kept. A second click brings the open one forward, and the
            // Closed handler clears the field so a later click creates a new window.
            if (_classOrderWin != null) { try { _classOrderWin.Activate(); } catch { } return; }
            _classOrderWin = new FENVETIA.UI.Dialogs.ClassificationOrderWindow(
                "MIDI", Classifications.For("MIDI"), (name, d) => FENVETIA.Core.Config.Classifications.Move("MIDI", name, d))
            { Owner = Window.GetWindow(this) };
            _classOrderWin.Closed += (_, __) => _classOrderWin = null;
            _classOrderWin.Show();
        }
        private void BtnTickClass_Click(object sender, RoutedEventArgs e)
        {
            // Needs a real classification: an empty selection or NONE only posts a hint.
            string cls = GenClassBox.SelectedItem?.ToString() ?? "";
            if (cls.Length == 0 || cls.Equals("NONE", StringComparison.OrdinalIgnoreCase))
            {
                LblStatus.Text = "Tick group: pick a classification (not NONE) in the dropdown first."; return;
            }
            int n = 0;
            foreach (var r in InspectorRows())
            {
                // Compares the stored "class" value case-insensitively over all session rows.
                // Matches are added to the existing ticks, which are not cleared first.
                if (!string.Equals(MidiMeta.GetValue(r.FullPath ?? "", "class") ?? "", cls, StringComparison.OrdinalIgnoreCase)) continue;
                _checkedIds.Add(r.Id);
                n++;
            }
            TileSelectionStore.Save();   // persist the new checks
            RenderPage();
            LblStatus.Text = n > 0 ? $"Ticked {n} MIDI(s) classified '{cls}' across all pages."
                                   : "No MIDI in this session carries '" + cls + "'.";
        }
        private bool _grouping;
        /// <summary>
        /// `_grouping` and the disabled button keep a second click from starting a parallel
        /// arrangement. The `finally` block resets both on every exit path, including the early
        /// returns.
        /// </summary>
        private void BtnGroupArrange_Click(object sender, RoutedEventArgs e)
        {
            if (_grouping) return;
            _grouping = true;
            if (BtnGroupArrange != null) BtnGroupArrange.IsEnabled = false;
            try
            {
                if (ApplyMediaPermutation == null)
                {
                    LblStatus.Text = "Grouping: media permutation is not wired."; return;
                }
                LblStatus.Text = "Grouping… step 1/3: reading every page of the session.";
                FENVETIA.Core.Utils.Logger.Log("[GROUP] MIDI: arrange by colour→name requested (all pages).");

                var rows = InspectorRows();
                if (rows.Count == 0) { LblStatus.Text = "Grouping: this session has no MIDIs."; return; }

                var order = FENVETIA.Core.Config.Classifications.For("MIDI").ToList();
                LblStatus.Text = $"Grouping… step 2/3: arranging {rows.Count} MIDI(s) — colours first, then your name order.";
                // The Select runs with its counter and the ToList materialises it, so each row
                // gets its arrival number before sorting. The sort key is skin order, then class
                // order, then arrival. For example, two rows with the same skin and class keep
                // their save order, and a skinned row precedes any row whose skin index is higher.
                int seq = 0;    // stable tiebreak preserving the arrival order
                var sorted = rows
                    .Select(r => (r, skin: FENVETIA.UI.Controls.SkinColors.OrderIndex(FENVETIA.Core.Config.MidiMeta.GetValue(r.FullPath ?? "", "skin")),
                                  cls: MidiClassOrderKey(order, FENVETIA.Core.Config.MidiMeta.GetValue(r.FullPath ?? "", "class")), seq: seq++))
                    .ToList()
                    .OrderBy(k => k.skin).ThenBy(k => k.cls).ThenBy(k => k.seq)
                    .Select(k => k.r)
                    .ToList();

                // Compares the Id sequences one position at a time. When nothing would move, the
                // database write and the reload are skipped.
                bool unchanged = true;
                for (int i = 0; i < rows.Count; i++)
                {
                    if (rows[i].Id != sorted[i].Id) { unchanged = false; break; }
                }
                if (unchanged)
                { LblStatus.Text = "Grouping: the session is already in grouped order."; return; }

                // Passes the current order first and the sorted order second. On refusal nothing
                // is reloaded, and the status says the database declined.
                if (!ApplyMediaPermutation(rows.Select(r => r.Id).ToArray(), sorted.Select(r => r.Id).ToArray()))
                { LblStatus.Text = "Grouping failed: the database refused the arrangement."; return; }
                LblStatus.Text = "Grouping… step 3/3: arrangement written — reloading the pages.";

                MidiReloadAfterOp();
                LblStatus.Text = $"Grouped {rows.Count} MIDI(s): colours in swatch order, then your classification order, ungrouped last. Open the Inspector to view the whole session.";
                FENVETIA.Core.Utils.Logger.Log($"[GROUP] MIDI: {rows.Count} row(s) arranged.");
            }
            catch (Exception ex) { LblStatus.Text = "Grouping failed: " + ex.Message; FENVETIA.Core.Utils.Logger.Log("[GROUP] MIDI: " + ex.Message); }
            finally { _grouping = false; if (BtnGroupArrange != null) BtnGroupArrange.IsEnabled = true; }
        }
        // Unclassified (“NONE”) sorts LAST
        private static int MidiClassOrderKey(List<string> order, string? cls)
        {
            // Ranks classes for grouping. With order ["Lead","Bass"]: "bass" gives 1, "Pad" (not
            // in the list) gives int.MaxValue − 1, and "" or NONE gives int.MaxValue. Unknown
            // classes therefore sit after the listed ones and before the unclassified rows.
            string c = (cls ?? "").Trim();
            if (c.Length == 0 || c.Equals("NONE", StringComparison.OrdinalIgnoreCase)) return int.MaxValue;
            int i = order.FindIndex(n => string.Equals(n, c, StringComparison.OrdinalIgnoreCase));
            return i >= 0 ? i : int.MaxValue - 1;   // unknown class: after the ordered ones, before NONE
        }

        // ----- Pages Inspector seams ---------------------------------------

        private List<FENVETIA.UI.Dialogs.InspectorPageModel> MidiLoadModels()
        {
            // Slices InspectorRows exactly the way the grid slices `_rows`, so Inspector page p
            // and slot s refer to the same clip as grid page p and tile s.
            var rows = InspectorRows();
            var models = new List<FENVETIA.UI.Dialogs.InspectorPageModel>();
            int pageCount = Math.Max(1, (rows.Count + PerPage - 1) / PerPage);
            string session = GetCurrentSession?.Invoke()?.Trim() ?? "";
            for (int p = 0; p < pageCount; p++)
            {
                var pageRows = rows.Skip(p * PerPage).Take(PerPage).ToList();
                // The title key is built from the current session string, while PageTitles and
                // Reload build it from the first row's Session. When no title is stored, the first
                // tile's friendly name is used.
                string? title = FENVETIA.Core.Config.MidiMeta.GetCollectionTitle($"{session}::p{p}");
                if (string.IsNullOrWhiteSpace(title) && pageRows.Count > 0) title = FriendlyName(pageRows[0]);
                var model = new FENVETIA.UI.Dialogs.InspectorPageModel
                {
                    PageNumber = p + 1,
                    Title = title ?? "",
                    Tiles = new List<FENVETIA.UI.Dialogs.InspectorTileModel>()
                };
                for (int s = 0; s < pageRows.Count; s++)
                {
                    string fp = pageRows[s].FullPath ?? "";
                    model.Tiles.Add(new FENVETIA.UI.Dialogs.InspectorTileModel
                    {
                        Slot = s + 1,
                        Label = FriendlyName(pageRows[s]),
                        HasContent = true,
                        MediaMissing = !File.Exists(fp),
                        MediaPath = fp,
                        Skin = FENVETIA.Core.Config.MidiMeta.GetValue(fp, "skin") ?? ""
                    });
                }
                models.Add(model);
            }
            return models;
        }

        // Slot→row against the page size read at call time; out-of-range slots return null.
        private ClipRecord? RowAt(List<ClipRecord> rows, int page, int slot)
        {
            // Uses PerPage as read at call time, so a change to the page size is reflected
            // immediately. Any index outside the list gives null rather than an exception.
            int i = RowIndex(page, slot, PerPage);
            if (i < 0 || i >= rows.Count) return null;
            return rows[i];
        }

        // Reload after an Inspector operation while staying on the current page.
        private void MidiReloadAfterOp()
        {
            // Setting -1 forces Reload to jump to the last page, so the kept page is restored
            // right after and clamped to the new count. For example, viewing index 3 when a delete
            // leaves 3 pages ends on index 2.
            _lastRowCount = -1;
            int keep = _page;
            Reload();
            _page = Math.Min(keep, PageCount - 1);
            SyncPageCombo();
            RenderPage();
        }

        /// <summary>
        /// A swap is a permutation of two Ids: [a, b] becomes [b, a]. Each failure returns a
        /// message for the Inspector to show; null means success.
        /// </summary>
        private string? MidiInspectorSwap(FENVETIA.UI.Dialogs.InspectorTileRef a, FENVETIA.UI.Dialogs.InspectorTileRef b)
        {
            Logger.Log($"[Inspector] MIDI SWAP requested: {a} ↔ {b}");
            var rows = InspectorRows();
            var ra = RowAt(rows, a.PageNumber, a.Slot); var rb = RowAt(rows, b.PageNumber, b.Slot);
            if (ra == null) return $"no MIDI at Page {a.PageNumber} Slot {a.Slot}.";
            if (rb == null) return $"no MIDI at Page {b.PageNumber} Slot {b.Slot}.";
            if (ApplyMediaPermutation == null) return "media permutation is not wired.";
            if (!ApplyMediaPermutation(new[] { ra.Id, rb.Id }, new[] { rb.Id, ra.Id }))
                return "the database refused the swap.";
            MidiReloadAfterOp();
            return null;
        }

        /// <summary>
        /// First exchanges the two entries, then deletes the record with the source Id. If the
        /// delete fails, the exchange stays applied and the message says so.
        /// </summary>
        private string? MidiInspectorReplace(FENVETIA.UI.Dialogs.InspectorTileRef src, FENVETIA.UI.Dialogs.InspectorTileRef dst)
        {
            Logger.Log($"[Inspector] MIDI REPLACE requested: {src} → {dst}");
            var rows = InspectorRows();
            var rs = RowAt(rows, src.PageNumber, src.Slot); var rd = RowAt(rows, dst.PageNumber, dst.Slot);
            if (rs == null) return $"no MIDI at Page {src.PageNumber} Slot {src.Slot}.";
            if (rd == null) return $"no MIDI at Page {dst.PageNumber} Slot {dst.Slot}.";
            if (rs.Id == rd.Id) return "source and destination are the same tile.";
            if (ApplyMediaPermutation == null) return "media permutation is not wired.";
            if (!ApplyMediaPermutation(new[] { rs.Id, rd.Id }, new[] { rd.Id, rs.Id }))
                return "the database refused the replace.";
            // Reached only after the exchange succeeded. A false or missing DeleteClip is reported
            // here, not rolled back.
            if (DeleteClip?.Invoke(rs.Id) != true)
                return "payloads exchanged but the displaced row refused to delete (see log).";
            MidiReloadAfterOp();
            return null;
        }

        private string? MidiInspectorDelete(FENVETIA.UI.Dialogs.InspectorTileRef src)
        {
            Logger.Log($"[Inspector] MIDI DELETE requested: {src}");
            var rows = InspectorRows();
            var r = RowAt(rows, src.PageNumber, src.Slot);
            if (r == null) return $"no MIDI at Page {src.PageNumber} Slot {src.Slot}.";
            if (DeleteClip?.Invoke(r.Id) != true) return "the database refused the delete.";
            MidiReloadAfterOp();
            return null;
        }

        /// <summary>
        /// Insert moves the source tile to just before the destination tile. Duplicates are
        /// refused, because new MIDI rows are not created here.
        /// </summary>
        private string? MidiInspectorInsert(FENVETIA.UI.Dialogs.InspectorTileRef src,
                                            FENVETIA.UI.Dialogs.InspectorTileRef dst, bool duplicate)
        {
            Logger.Log($"[Inspector] MIDI INSERT requested: {src} → before {dst} (duplicate={duplicate})");
            if (duplicate)
                return "MIDI entries are created by Save CB only - duplicate insert is refused.";
            var rows = InspectorRows();
            var rs = RowAt(rows, src.PageNumber, src.Slot); var rd = RowAt(rows, dst.PageNumber, dst.Slot);
            if (rs == null) return $"no MIDI at Page {src.PageNumber} Slot {src.Slot}.";
            if (rd == null) return $"no MIDI at Page {dst.PageNumber} Slot {dst.Slot}.";
            int si = RowIndex(src.PageNumber, src.Slot, PerPage), di = RowIndex(dst.PageNumber, dst.Slot, PerPage);
            if (si == di) return "source and destination are the same tile.";
            // For example, with rows 0..4, si = 1 and di = 3: removing index 1 gives [0,2,3,4];
            // because si < di, di drops to 2; inserting 1 at position 2 gives [0,2,1,3,4]. Tile 1
            // now sits right before tile 3.
            var order = Enumerable.Range(0, rows.Count).ToList();
            order.RemoveAt(si);
            if (si < di) di--;
            order.Insert(di, si);
            // Maps the index order back to Ids. `oldIds` and `newIds` hold the same Ids in
            // different order, which is the form ApplyMediaPermutation expects.
            var newIds = order.Select(k => rows[k].Id).ToArray();
            var oldIds = rows.Select(r => r.Id).ToArray();
            if (ApplyMediaPermutation == null) return "media permutation is not wired.";
            if (!ApplyMediaPermutation(oldIds, newIds)) return "the database refused the move.";
            MidiReloadAfterOp();
            return null;
        }

        private string? MidiInspectorApplyTitle(int pageNumber, string title)
        {
            Logger.Log($"[Inspector] MIDI APPLY TITLE: page {pageNumber} → '{title}'");
            string session = GetCurrentSession?.Invoke()?.Trim() ?? "";
            // Titles are stored by zero-based page index under the current session. The reload
            // after it makes the page selector show the new title at once.
            FENVETIA.Core.Config.MidiMeta.SetCollectionTitle($"{session}::p{pageNumber - 1}", title);
            // refresh the page selector so the new title shows now
            MidiReloadAfterOp();
            return null;
        }

        /// <summary>
        /// Exchanges two whole pages together with their stored titles. Both pages must hold the
        /// same number of tiles. For example, with 12 per page, a full page 1 and a page 3 holding
        /// 5 tiles are refused, because an unequal exchange would shift every tile in between.
        /// </summary>
        private string? MidiInspectorMovePage(int pageA, int pageB)
        {
            Logger.Log($"[Inspector] MIDI MOVE PAGE: {pageA} ↔ {pageB}");
            var rows = InspectorRows();
            var pageRowsA = rows.Skip((pageA - 1) * PerPage).Take(PerPage).ToList();
            var pageRowsB = rows.Skip((pageB - 1) * PerPage).Take(PerPage).ToList();
            if (pageRowsA.Count == 0 || pageRowsB.Count == 0) return "page not found.";
            if (pageRowsA.Count != pageRowsB.Count)
                return "these pages hold different tile counts (only the last page can be partial) - a whole-page exchange would re-flow every page between them. Move tiles individually instead.";
            var newIds = pageRowsB.Concat(pageRowsA).Select(r => r.Id).ToArray();
            var oldIds = pageRowsA.Concat(pageRowsB).Select(r => r.Id).ToArray();
            if (ApplyMediaPermutation == null) return "media permutation is not wired.";
            if (!ApplyMediaPermutation(newIds, oldIds)) return "the database refused the page exchange.";
            string session = GetCurrentSession?.Invoke()?.Trim() ?? "";
            var ktA = $"{session}::p{pageA - 1}"; var ktB = $"{session}::p{pageB - 1}";
            // Both titles are read before either is written, so the exchange does not overwrite
            // one with the other. A missing title becomes "".
            string? titleA = FENVETIA.Core.Config.MidiMeta.GetCollectionTitle(ktA);
            string? titleB = FENVETIA.Core.Config.MidiMeta.GetCollectionTitle(ktB);
            FENVETIA.Core.Config.MidiMeta.SetCollectionTitle(ktA, titleB ?? "");
            FENVETIA.Core.Config.MidiMeta.SetCollectionTitle(ktB, titleA ?? "");
            MidiReloadAfterOp();
            return null;
        }

        private string? MidiInspectorRenameTile(int pageNumber, int slot, string newLabel)
        {
            Logger.Log($"[Inspector] MIDI RENAME: Page {pageNumber} Slot {slot} → '{newLabel}'");
            if (string.IsNullOrWhiteSpace(newLabel)) return "the new label is empty.";
            var rows = InspectorRows();
            var r = RowAt(rows, pageNumber, slot);
            if (r == null) return $"no MIDI at Page {pageNumber} Slot {slot}.";
            // The trimmed label is written both to the name metadata and, through UpdateTitle, to
            // the clip's Title. The tile caption (from Title) and FriendlyName (from the metadata
            // name) therefore agree.
            FENVETIA.Core.Config.MidiMeta.Set(r.FullPath ?? "", null, newLabel.Trim());
            UpdateTitle?.Invoke(r.Id, newLabel.Trim());   // keep captions aligned with the label
            MidiReloadAfterOp();   // repaint so the card label shows the new name
            return null;
        }

        /// <summary>
        /// Plays only the first ticked slot. Extra ticks are logged and ignored, since only one
        /// external player process is tracked at a time.
        /// </summary>
        private string? MidiInspectorPlay(int pageNumber, List<int> slots)
        {
            var rows = InspectorRows();
            var sels = slots != null && slots.Count > 0 ? slots : null;
            if (sels == null) return "tick the MIDI to play first.";
            var r = RowAt(rows, pageNumber, sels[0]);
            if (r == null) return $"no MIDI at Page {pageNumber} Slot {sels[0]}.";
            if (sels.Count > 1) Logger.Log($"[Inspector] MIDI P: {sels.Count} ticked - MIDI plays ONE score at a time (unlike the WAV Inspector, which blends its selection); playing only slot {sels[0]}, the rest ignored.");
            PlayFile(r.FullPath ?? "");
            Logger.Log($"[Inspector] MIDI P page {pageNumber}: playing slot {sels[0]} '{FriendlyName(r)}'.");
            return null;
        }

        // External-process MIDI player: no pause and no WAV solo blend (one at a time).
        private void MidiInspectorPause()
        {
            // External players started by PlayFile offer no pause from here, so this only reports
            // that Stop is the available control.
            Logger.Log("[Inspector] MIDI A: external players cannot be paused from FENVETIA - use S to stop.");
            LblStatus.Text = "A: the external MIDI player cannot be paused from Dratano - use S to stop.";
        }
        private void MidiInspectorStop()
        {
            StopPlayer();
            Logger.Log("[Inspector] MIDI S/C: player stopped.");
        }

        public void OpenInspector()
        {
            try
            {
                // An empty session is shown to the Inspector as "(all sessions)". That matches
                // InspectorRows, which drops the session filter when the name is blank.
                string session = GetCurrentSession?.Invoke()?.Trim() ?? "";
                var win = new FENVETIA.UI.Dialogs.PagesInspectorWindow(
                    "MIDI", string.IsNullOrWhiteSpace(session) ? "(all sessions)" : session,
                    MidiLoadModels,
                    (a, b) => MidiInspectorSwap(a, b),
                    (a, b) => MidiInspectorReplace(a, b),
                    src => MidiInspectorDelete(src),
                    (src, dst, dup) => MidiInspectorInsert(src, dst, dup),
                    (pg, title) => MidiInspectorApplyTitle(pg, title),
                    (a, b) => MidiInspectorMovePage(a, b),
                    (pg, slot, label) => MidiInspectorRenameTile(pg, slot, label),
                    (pg, slots) => MidiInspectorPlay(pg, slots),
                    () => MidiInspectorPause(),
                    () => MidiInspectorStop(),
                    () => MidiReloadAfterOp(),
                    (pg, slot, m) => { /* MIDI: no mono cache */ },
                    stereoRefs =>
                    {
                        // MIDI plays ONE score at a time - no blend path, so the Inspector
                        // button's job is staging the two ticks for the L|R render.
                        if (stereoRefs == null || stereoRefs.Count != 2) return "Tick exactly two MIDIs for an L|R render.";
                        // The two references are resolved against a fresh InspectorRows. All other
                        // ticks are then cleared and only these two Ids are ticked, so StereoPair
                        // sees exactly two. Which one becomes L is then decided by StereoPair from
                        // `_rows` order and the swap toggle, not by the order of `stereoRefs`.
                        var minsR = InspectorRows();
                        var rv = RowAt(minsR, stereoRefs[0].PageNumber, stereoRefs[0].Slot);
                        var lv = RowAt(minsR, stereoRefs[1].PageNumber, stereoRefs[1].Slot);
                        if (rv == null || lv == null) return "Could not resolve the two ticked MIDIs.";
                        _checkedIds.Clear();
                        _checkedIds.Add(rv.Id);
                        _checkedIds.Add(lv.Id);
                        TileSelectionStore.Save();
                        // RenderStereoPairFlow is async void, so this callback returns null as
                        // soon as the render has been started, not when it ends.
                        RenderStereoPairFlow(null);
                        return null;
                    },
                    (pg, slot) => { var cr = RowAt(InspectorRows(), pg, slot); return cr != null && TileSelectionStore.Midi.Contains(cr.Id); },
                    (pg, slot, on) =>
                    {
                        // A single tick change from the Inspector updates the shared set, saves it
                        // and redraws the grid, so the grid checkboxes follow the Inspector.
                        var rec = RowAt(InspectorRows(), pg, slot); if (rec == null) return;
                        if (on) _checkedIds.Add(rec.Id); else _checkedIds.Remove(rec.Id);
                        TileSelectionStore.Save();
                        RenderPage();
                    },
                    // bulk tile checks — one save+rerender for the whole sweep
                    (pairs, on) =>
                    {
                        // Resolves every pair against one row list and then saves and redraws
                        // once. Doing this per pair would repeat the database read and the redraw
                        // for every tile in the sweep.
                        var rowsB = InspectorRows();
                        foreach (var (msPg, msSlot) in pairs)
                        {
                            var msRec = RowAt(rowsB, msPg, msSlot);
                            if (msRec == null) continue;
                            if (on) _checkedIds.Add(msRec.Id); else _checkedIds.Remove(msRec.Id);
                        }
                        TileSelectionStore.Save();
                        RenderPage();
                    },
                    // which of the given slots are ticked
                    pairs =>
                    {
                        // Returns the subset of the given (page, slot) pairs whose clips are
                        // currently ticked. Slots with no clip are left out.
                        var stripDurs = new HashSet<(int, int)>();
                        var rowsD = InspectorRows();
                        foreach (var (dPg, dSlot) in pairs)
                        {
                            var rec = RowAt(rowsD, dPg, dSlot);
                            if (rec != null && TileSelectionStore.Midi.Contains(rec.Id))
                                stripDurs.Add((dPg, dSlot));
                        }
                        return stripDurs;
                    });
                win.Owner = Window.GetWindow(this);
                // MidiLoadModels is called again here only to log the page count.
                FENVETIA.Core.Utils.Logger.Log($"[Inspector] OPEN: MIDI, session='{session}', {MidiLoadModels().Count} page(s)");
                // ShowDialog blocks until the Inspector closes. The reload afterwards picks up any
                // change made inside it, while keeping the current page.
                win.ShowDialog();
                FENVETIA.Core.Utils.Logger.Log("[Inspector] CLOSED (MIDI)");
                MidiReloadAfterOp();
            }
            catch (Exception ex)
            {
                Logger.Log("[Inspector] MIDI open failed: " + ex.Message);
                LblStatus.Text = "Inspector failed to open: " + ex.Message;
            }
        }

        private static string NoneClass => "NONE";

        public void Reload()
        {
            try
            {
                // Without a database there is nothing to show: the status says so and the previous
                // rows stay as they were.
                if (Db == null) { LblStatus.Text = "database unavailable"; return; }
                // Session scoping (incl. the registered all-sessions override)
                bool allSessions = ScopeAllSessionsRb.IsChecked == true && MainWindow.RegisteredMode;
                string session = GetCurrentSession?.Invoke()?.Trim() ?? "";
                _rows = Db.GetRecent("MIDI", 10000)
                    .Where(r => !string.IsNullOrWhiteSpace(r.FullPath) && System.IO.File.Exists(r.FullPath!))
                    .Where(r => allSessions || string.IsNullOrWhiteSpace(session) ||
                                string.Equals(r.Session ?? "", session, StringComparison.OrdinalIgnoreCase))
                    .ToList();
                // GetRecent returns newest first. Reversing gives save order, so new clips land on
                // the last page.
                _rows.Reverse();
                // first load or new rows → jump to the highest page
                int prevRows = _lastRowCount;
                // `int.MaxValue` is a placeholder that the clamp below turns into the last page.
                // For example, a first load of 30 rows at 12 per page opens page index 2, and so
                // does any reload in which the count grew.
                if (prevRows < 0 || _rows.Count > prevRows) _page = int.MaxValue;
                _lastRowCount = _rows.Count;
                // Raised only on the transition from some rows to none, in a single-session view.
                if (!allSessions && _rows.Count == 0 && prevRows > 0) BecameEmpty?.Invoke();   // scoped session went empty

                // prune checks for rows that no longer exist (e.g. session switched)
                _checkedIds.RemoveWhere(id => !_rows.Any(r => r.Id == id));
                TileSelectionStore.Save();

                // Backfill missing titles from the stored original name.
                foreach (var r in _rows.Where(r => string.IsNullOrWhiteSpace(r.Title)))
                {
                    string centre = FENVETIA.Core.Config.MidiMeta.GetName(r.FullPath ?? "");
                    if (!string.IsNullOrWhiteSpace(centre))
                    {
                        string noExt = System.IO.Path.GetFileNameWithoutExtension(centre);
                        if (UpdateTitle?.Invoke(r.Id, noExt) == true) r.Title = noExt;
                    }
                }

                int totalPages = Math.Max(1, (_rows.Count + PerPage - 1) / PerPage);
                // Clamps the page into range after the row count may have shrunk, and lifts a
                // negative value to 0.
                if (_page >= totalPages) _page = totalPages - 1;
                if (_page < 0) _page = 0;

                // combo titles: "Page N", plus the page title / first tile's name when there is one
                _suppressPageCombo = true;
                var titles = new List<string>();
                for (int i = 0; i < totalPages; i++)
                {
                    var first = _rows.Skip(i * PerPage).FirstOrDefault();
                    string title = first != null ? FENVETIA.Core.Config.MidiMeta.GetCollectionTitle($"{first.Session}::p{i}") : "";
                    if (string.IsNullOrWhiteSpace(title) && first != null) title = FENVETIA.Core.Config.MidiMeta.GetName(first.FullPath ?? "");
                    if (string.IsNullOrWhiteSpace(title) && first != null) title = first.Title ?? "";
                    // Combo entries read "Page N — title" when a title, name or caption exists,
                    // and "Page N" otherwise. The title is looked up by the first row's Session,
                    // like PageTitles.
                    titles.Add(title.Length == 0 ? $"Page {i + 1}" : $"Page {i + 1} — {title}");
                }
                CollTitleBox.ItemsSource = titles;
                CollTitleBox.SelectedIndex = _page;
                _suppressPageCombo = false;
                FENVETIA.Core.Utils.Logger.Log($"[PAGESYNC] MIDI-GRID-COMBO: {titles.Count} titles, showing " +
                    $"'{(_page >= 0 && _page < titles.Count ? titles[_page] : "(none)")}'");

                if (GetCollectionMeta != null)
                {
                    // Only the category and summary are shown. The first tuple element is
                    // discarded.
                    var (_, cat, sum) = GetCollectionMeta();
                    CollCategoryBox.Text = cat; CollSummaryBox.Text = sum;
                }
                RenderPage();
                RefreshClassCount();
            }
            catch (Exception ex) { Logger.Log("[MidiGrid] Reload failed: " + ex.Message); LblStatus.Text = "load failed - see log"; }
        }

        private void RenderPage()
        {
            // Clears the tiles, trail cards and checkboxes together, so the handlers of old cards
            // no longer restyle anything once the page is rebuilt.
            TilesHost.Children.Clear();
            _trailCards.Clear();
            _selects.Clear();
            int pageCount = Math.Max(1, (_rows.Count + PerPage - 1) / PerPage);
            PageLabel.Text = $"Page {_page + 1}/{pageCount}";
            // Prev is enabled above page 0, and Next below the last page. The null checks cover
            // these buttons being absent.
            if (BtnPrevPage != null) BtnPrevPage.IsEnabled = _page > 0;   // pager buttons
            if (BtnNextPage != null) BtnNextPage.IsEnabled = _page < pageCount - 1;
            FENVETIA.Core.Utils.Logger.Log($"[PAGESYNC] MIDI-GRID-BUTTONS: Page {_page + 1}/{pageCount} → " +
                $"Prev={(_page > 0 ? "ON" : "greyed")}, Next={(_page < pageCount - 1 ? "ON" : "greyed")}");
            // Builds cards only for the visible slice of at most PerPage rows.
            foreach (var rec in _rows.Skip(_page * PerPage).Take(PerPage))
            {
                TilesHost.Children.Add(BuildTile(rec));
            }
            LblStatus.Text = $"{_rows.Count} MIDI file(s)" + (ScopeAllSessionsRb.IsChecked == true ? " (all sessions)" : " in this session");
            NotifyContainer();  // keep the container's nav state in sync
            try
            {
                var firstMidi = _rows.Skip(_page * PerPage).FirstOrDefault();
                // Tells the host which page is shown and its first clip. A failure in the host's
                // handler is logged and does not stop the render.
                PageChanged?.Invoke(_page, firstMidi?.Id ?? 0);   // sync the host's selected page
            }
            catch (Exception ex) { FENVETIA.Core.Utils.Logger.Log("[MidiGrid] PageChanged notify failed: " + ex.Message); }
            RefreshStereoAffordance();
        }

        /// <summary>
        /// Reads the 14-byte Standard MIDI File header: bytes 0–3 must be the ASCII tag "MThd",
        /// bytes 8–9 hold the format and bytes 10–11 the track count, both big-endian. For example,
        /// bytes 00 01 give format 1. A short read, a different tag or any exception gives null,
        /// and the tile then shows only its size.
        /// </summary>
        private static (int format, int tracks)? ReadMidiHeader(string path)
        {
            try
            {
                using var fs = FENVETIA.Core.Security.MediaVault.OpenRead(path);
                var h = new byte[14];
                if (fs.Read(h, 0, 14) < 14) return null;
                if (h[0] != 'M' || h[1] != 'T' || h[2] != 'h' || h[3] != 'd') return null;
                int format = (h[8] << 8) | h[9];
                int tracks = (h[10] << 8) | h[11];
                return (format, tracks);
            }
            catch { return null; }
        }

        private FrameworkElement BuildTile(ClipRecord rec)
        {
            string fullPath = rec.FullPath ?? "";
            // the original file name comes from the stored metadata (not the label),
            // with the .mid extension restored when the file is a .mid.
            string origName = FENVETIA.Core.Config.MidiMeta.GetName(fullPath);
            if (string.IsNullOrWhiteSpace(origName)) origName = (rec.Title ?? "").Trim();
            // Restores the extension when the stored file is a .mid but the name lacks it. For
            // example, "Song" stored as a .mid file is shown as "Song.mid".
            if (!string.IsNullOrWhiteSpace(origName) && !origName.EndsWith(".mid", StringComparison.OrdinalIgnoreCase) &&
                System.IO.Path.GetExtension(fullPath).Equals(".mid", StringComparison.OrdinalIgnoreCase))
                origName += ".mid";
            if (string.IsNullOrWhiteSpace(origName)) origName = System.IO.Path.GetFileName(fullPath);

            var card = new Border
            {
                Width = 285, Height = 168,
                BorderBrush = new SolidColorBrush(Color.FromRgb(127, 179, 179)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Margin = new Thickness(5),
                Padding = new Thickness(8, 6, 8, 6),
                Background = new SolidColorBrush(Color.FromRgb(244, 250, 250))
            };
            // colour-skin: a chosen colour washes the tile
            string skinTag = FENVETIA.Core.Config.MidiMeta.GetValue(fullPath, "skin");
            // A skin key found in the accent table paints the background with a 30% tint and the
            // border in the full colour, at 2 px.
            if (!string.IsNullOrWhiteSpace(skinTag) && FENVETIA.UI.Controls.SkinColors.Accent.TryGetValue(skinTag, out var skinHex))
            {
                var bc = new System.Windows.Media.BrushConverter();
                card.Background = (Brush)bc.ConvertFromString(FENVETIA.UI.Controls.SkinColors.Tint(skinHex, 0.30))!;
                card.BorderBrush = (Brush)bc.ConvertFromString(skinHex)!;
                card.BorderThickness = new Thickness(2);
            }
            // Registered with handledEventsToo set to true, so a press on the checkbox, label or
            // any button inside the card still moves the focus trail.
            _trailCards[rec.Id] = card;
            card.AddHandler(UIElement.PreviewMouseDownEvent, new MouseButtonEventHandler((_,__) => TouchFocusTrail(rec.Id)), true);
            // Runs after the skin colours, so the focus style sets the card's final border brush
            // and thickness. A card outside the trail gets the default border.
            ApplyFocusStyle(card, _focusTrailIds.IndexOf(rec.Id));
            var stack = new StackPanel();
            card.Child = stack;

            // row 1 — the select checkbox docked left, the file name beside it
            var header = new DockPanel { Margin = new Thickness(0, 0, 0, 2) };
            var chk = new CheckBox
            {
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 0, 6, 0),
                ToolTip = "Select this MIDI"
            };
            chk.Tag = rec;
            // The initial state is set before the handlers are attached, so drawing the page does
            // not fire a save for every ticked tile.
            chk.IsChecked = _checkedIds.Contains(rec.Id);
            // Each toggle saves the shared set at once and refreshes the stereo button, which
            // depends on exactly two ticks.
            chk.Checked += (_, __) => { _checkedIds.Add(rec.Id); TileSelectionStore.Save(); RefreshStereoAffordance(); };
            chk.Unchecked += (_, __) => { _checkedIds.Remove(rec.Id); TileSelectionStore.Save(); RefreshStereoAffordance(); };
            _selects.Add(chk);
            DockPanel.SetDock(chk, Dock.Left);
            header.Children.Add(chk);
            header.Children.Add(new TextBlock
            {
                Text = "\U0001F3B5 " + origName,
                FontWeight = FontWeights.Bold,
                FontSize = 12.5,
                Foreground = new SolidColorBrush(Color.FromRgb(31, 78, 121)),
                TextTrimming = TextTrimming.CharacterEllipsis,
                ToolTip = "Original file name: " + origName + "\nStored as: " + System.IO.Path.GetFileName(fullPath)
            });
            stack.Children.Add(header);

            // friendly label (editable, saves on lost focus)
            var label = new TextBox
            {
                Text = string.IsNullOrWhiteSpace(rec.Title) ? System.IO.Path.GetFileNameWithoutExtension(origName) : rec.Title,
                FontSize = 11,
                Padding = new Thickness(2,1,2,1),
                BorderBrush = new SolidColorBrush(Color.FromRgb(208, 220, 220)),
                ToolTip = "Friendly label (the clip's Title - edit and click away to save)"
            };
            // Saves on leaving the box only when the trimmed text differs from the Title. On
            // failure, the Title keeps its old value while the box shows the typed text until the
            // next redraw.
            label.LostFocus += (_, __) =>
            {
                string newTitle = (label.Text ?? "").Trim();
                if (newTitle == (rec.Title ?? "")) return;
                if (UpdateTitle?.Invoke(rec.Id, newTitle) == true)
                {
                    rec.Title = newTitle;
                    LblStatus.Text = "label saved";
                }
            };
            // Right-click quick-rename via an input box.
            label.MouseRightButtonUp += (_, e2) =>
            {
                // Marks the right-click as handled before the input box opens. A blank or
                // unchanged answer is ignored, and a saved rename triggers a full Reload.
                e2.Handled = true;
                string cur = (rec.Title ?? label.Text ?? "").Trim();
                var nv = Microsoft.VisualBasic.Interaction.InputBox("Rename tile:", "Rename MIDI Label", cur)?.Trim() ?? "";
                if (nv.Length == 0 || nv == cur) return;
                if (UpdateTitle?.Invoke(rec.Id, nv) == true)
                {
                    rec.Title = nv; label.Text = nv; LblStatus.Text = "label saved"; Reload();
                }
            };
            stack.Children.Add(label);

            var hdr = ReadMidiHeader(fullPath);
            long sizeKb = 0;
            // The size comes from MediaVault.PlainLength and is divided by 1024 in integer
            // arithmetic, so 2047 bytes shows as 1 KB. On failure the tile shows 0 KB.
            try { sizeKb = FENVETIA.Core.Security.MediaVault.PlainLength(fullPath) / 1024; } catch { }
            stack.Children.Add(new TextBlock
            {
                Text = hdr == null
                    ? $"{sizeKb:N0} KB"
                    : $"{sizeKb:N0} KB  •  format {hdr.Value.format}  •  {hdr.Value.tracks} track(s)",
                Foreground = new SolidColorBrush(Color.FromRgb(90, 102, 112)),
                FontSize = 10,
                Margin = new Thickness(0, 2, 0, 3)
            });

            var toolbar = new StackPanel { Orientation = Orientation.Horizontal };
            toolbar.Children.Add(MiniBtn("▶", "Play with the selected player (see the Player box in the toolbar)", (_, __) => PlayFile(fullPath)));
            toolbar.Children.Add(MiniBtn("■", "Stop the player launched from Dratano", (_, __) => StopPlayer()));
            toolbar.Children.Add(TileSep());
            toolbar.Children.Add(MiniBtn("⧉", "Copy this MIDI to the clipboard as a file (paste in Explorer) - pastes under its friendly name", (_, __) => CopyAsFile(fullPath, origName)));
            toolbar.Children.Add(MiniBtn("📁", "Show this file in its folder", (_, __) => ShowInFolder(fullPath)));
            toolbar.Children.Add(TileSep());
            // the Program-change editor — per-channel instrument dropdowns
            toolbar.Children.Add(MiniBtn("\U0001F3B9", "Instruments: view/CHANGE this MIDI's Program instruments (1-128 = Piano, Organ, Guitar, Bass, Strings, ...) and remap Channel-10 percussion sounds", (_, __) =>
            {
                var dlg = new FENVETIA.UI.Dialogs.MidiInstrumentsDialog(fullPath, origName)
                {
                    Owner = Window.GetWindow(this),
                    OnApplied = newBytes =>
                    {
                        // rewrite refreshes the stored hash
                        byte[] h; using (var sha = System.Security.Cryptography.SHA1.Create()) h = sha.ComputeHash(newBytes);
                        UpdateHash?.Invoke(rec.Id, h);
                    }
                };
                dlg.ShowDialog();
                // Redraws after the dialog closes, so the header line shows the file as it is now.
                RenderPage();
            }));
            // classification dropdown (Classifications list)
            var midiClass = new ComboBox
            {
                Width = 76, Height = 22, FontSize = 11, Margin = new Thickness(3, 0, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Right,
                BorderBrush = System.Windows.Media.Brushes.LimeGreen, BorderThickness = new Thickness(1.4),
                ItemsSource = Classifications.For("MIDI"),
                ToolTip = "Classification of this MIDI"
            };
            {
                string mc = FENVETIA.Core.Config.MidiMeta.GetClass(fullPath);
                // A stored class shows only when it is still in the class list. A removed or empty
                // class shows as NONE.
                midiClass.SelectedItem = !string.IsNullOrWhiteSpace(mc) && Classifications.Contains("MIDI", mc) ? mc : NoneClass;
            }
            midiClass.SelectionChanged += (_, __) =>
            {
                string val = midiClass.SelectedItem as string ?? "";
                // Choosing NONE stores an empty class. The count refresh keeps the toolbar number
                // in step with the edit.
                FENVETIA.Core.Config.MidiMeta.Set(fullPath, string.Equals(val, NoneClass, StringComparison.OrdinalIgnoreCase) ? "" : val);
                RefreshClassCount();
            };
            toolbar.Children.Add(midiClass);
            stack.Children.Add(toolbar);

            var row2 = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 3, 0, 0) };
            row2.Children.Add(MiniBtn("ℹ", "Characteristics: Tempo, Time Signature, Total notes, Length (HH:MM:SS.dd)", (_, __) => ShowStats(fullPath, origName)));
            row2.Children.Add(TileSep());
            row2.Children.Add(MiniBtn("💾", "Render this MIDI to WAV or MP3 (built-in basic synthesizer; honours the on/off and isolate toggles). The button is disabled while a render runs; the status bar counts the elapsed seconds.",
                (sndr, __) => RenderToAudio(fullPath, origName, sndr as Button)));
            row2.Children.Add(MiniBtn("↻", "Re-render: clears ONLY this MIDI's cached preview WAV, so the next Generate Page renders it fresh. Use this if a cached render came out wrong (e.g. distorted). The other tiles' caches are untouched.", (_, __) => ClearRenderCacheForFile(fullPath, origName)));
            var delBtn = new Button
            {
                Content = "✕ Delete",
                Width = 63, Height = 24, HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(8, 0, 3, 0),
                ToolTip = "Delete this MIDI (file + database row, asks first)"
            };
            // Asks first. The whole view reloads only when DeleteClip reports success.
            delBtn.Click += (_, __) =>
            {
                if (KolateMessageBox.Show($"Delete '{origName}'?\nThis removes the file and its database row.",
                    "Delete MIDI", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
                if (DeleteClip?.Invoke(rec.Id) == true) Reload();
            };
            row2.Children.Add(delBtn);
            stack.Children.Add(row2);

            return card;
        }

        // Clears this MIDI's cached preview renders (matched by file size, timestamp and channel
        // toggles) so the next Generate Page re-renders it; other tiles' caches are untouched.
        private void ClearRenderCacheForFile(string src, string origName)
        {
            try
            {
                var renderDir = System.IO.Path.Combine(FENVETIA.Core.Config.DataRoot.Path, "Exports", "_wavcache");
                // With the media vault active, the cache folder is the vault's working copy of
                // that folder, not the plain path.
                if (FENVETIA.Core.Security.MediaVault.Active) renderDir = FENVETIA.Core.Security.MediaVault.WorkDir(renderDir, "_wavcache");
                if (!System.IO.Directory.Exists(renderDir))
                {
                    LblStatus.Text = "no preview cache yet — nothing to clear.";
                    ToastService.Show("Nothing cached yet for this MIDI.");
                    return;
                }
                if (!System.IO.File.Exists(src)) { LblStatus.Text = "the MIDI file is missing."; return; }
                var fi = new System.IO.FileInfo(src);
                var doc = FENVETIA.Core.Midi.MidiProgramEditor.Parse(FENVETIA.Core.Security.MediaVault.ReadAllBytes(src));
                // An unreadable MIDI uses empty muted and isolated sets, so the hash is that of no
                // toggles.
                var (muted, isolated) = doc != null
                    ? FENVETIA.Core.Config.MidiToggles.Effective(src, doc.Channels.Keys)
                    : (new System.Collections.Generic.HashSet<int>(), new System.Collections.Generic.HashSet<int>());
                // The toggle hash starts at 17 and takes each muted channel in ascending order as
                // h × 31 + ch, then each isolated channel as h × 31 + (ch + 1000). For example,
                // muted {9} with nothing isolated gives 17 × 31 + 9 = 536.
                int togHash = 17;
                foreach (var ch in muted.OrderBy(x => x)) togHash = unchecked(togHash * 31 + ch);
                foreach (var ch in isolated.OrderBy(x => x)) togHash = unchecked(togHash * 31 + (ch + 1000));
                string tail = $"_{fi.Length}_{fi.LastWriteTimeUtc.Ticks}_{togHash}.wav";
                int cleared = 0;
                foreach (var hit in System.IO.Directory.EnumerateFiles(renderDir, "*.wav"))
                {
                    if (System.IO.Path.GetFileName(hit).EndsWith(tail, StringComparison.OrdinalIgnoreCase))
                    {
                        // A file that cannot be deleted is logged and skipped. It is not counted,
                        // and the loop goes on to the rest.
                        try { System.IO.File.Delete(hit); cleared++; }
                        catch (Exception ex) { FENVETIA.Core.Utils.Logger.Log("[MidiGrid] re-render: could not delete '" + hit + "': " + ex.Message); }
                    }
                }
                FENVETIA.Core.Utils.Logger.Log($"[MidiGrid] ↻ re-render '{origName}': cleared {cleared} cache file(s) matching '{tail}'.");
                if (cleared > 0)
                {
                    LblStatus.Text = "cleared this MIDI's cached render — the next Generate Page will re-render '" + origName + "'.";
                    ToastService.ShowSuccess("↻ '" + origName + "' will re-render on the next Generate Page.");
                }
                else
                {
                    LblStatus.Text = "no matching cached render found (it may already be fresh).";
                    ToastService.Show("No cached render found for this MIDI — it's already fresh.");
                }
            }
            catch (Exception ex)
            {
                FENVETIA.Core.Utils.Logger.Log("[MidiGrid] ↻ re-render failed for '" + origName + "': " + ex.Message);
                LblStatus.Text = "re-render cache clear failed — see the log.";
            }
        }

        /// <summary>
        /// Small glyph button factory used by every tile toolbar. Each button is 30 × 24 with a
        /// tooltip and a click handler.
        /// </summary>
        private static Button MiniBtn(string glyph, string tip, RoutedEventHandler onClick)
        {
            var b = new Button
            {
                Content = glyph, Width = 30, Height = 24, Margin = new Thickness(0, 0, 3, 0),
                ToolTip = tip
            };
            b.Click += onClick;
            return b;
        }

        private static Border TileSep() => new Border
        {
            Width = 1, Height = 18, Background = Brushes.Gainsboro,
            Margin = new Thickness(3, 3, 6, 0), VerticalAlignment = VerticalAlignment.Top
        };

        // ---- the chosen player ----
        // static so the choice survives the view being rebuilt (session switch etc.)
        private static int _playerChoice = 0;
        private void PlayerBox_Changed(object sender, SelectionChangedEventArgs e)
        {
            // Static, so the player choice survives a rebuild. Index 0 also posts a hint about the
            // default player.
            _playerChoice = PlayerBox.SelectedIndex;
            if (LblStatus != null && PlayerBox.SelectedIndex == 0)
                LblStatus.Text = "Tip: VLC needs a SoundFont (.sf2) for MIDI - Windows Media Player plays it out of the box.";
        }

        /// <summary>
        /// Static and single: only one launched player process is tracked, across all instances of
        /// this control.
        /// </summary>
        private static System.Diagnostics.Process? _playerProc;

        // Plays the file with the chosen player; active channel toggles are applied to a temporary copy.
        private void PlayFile(string path, bool stopPrevious = true)
        {
            try
            {
                // Only one player process is tracked. Starting playback first stops the one
                // launched before, except for the second and later files that Open starts together.
                if (stopPrevious) StopPlayer();
                bool toggled = false;
                // With channel toggles active, a muted copy is written as "<stem>.toggled.mid" in
                // the preview cache and played instead. A later toggled play of a file with the
                // same stem overwrites that copy.
                if (FENVETIA.Core.Config.MidiToggles.AnyActive(path))
                {
                    var doc = FENVETIA.Core.Midi.MidiProgramEditor.Parse(FENVETIA.Core.Security.MediaVault.ReadAllBytes(path));
                    if (doc != null)
                    {
                        var (muted, isolated) = FENVETIA.Core.Config.MidiToggles.Effective(path, doc.Channels.Keys);
                        byte[] mutedBytes = FENVETIA.Core.Midi.MidiProgramEditor.BuildMuted(doc.Data, muted, isolated);
                        string cacheDir = FENVETIA.Core.Security.MediaVault.WorkDir(
                            System.IO.Path.Combine(FENVETIA.Core.Config.DataRoot.Path, "PreviewCache"), "PreviewCache");
                        System.IO.Directory.CreateDirectory(cacheDir);
                        string toggledPath = System.IO.Path.Combine(cacheDir, System.IO.Path.GetFileNameWithoutExtension(path) + ".toggled.mid");
                        System.IO.File.WriteAllBytes(toggledPath, mutedBytes);
                        path = toggledPath;
                        toggled = true;
                    }
                }
                // Without toggles, MediaVault.PlainPath supplies the path to hand to the player.
                if (!toggled) path = FENVETIA.Core.Security.MediaVault.PlainPath(path);
                switch (PlayerBox.SelectedIndex)
                {
                    // Index 1 starts a fixed player executable with the quoted path. Index 2 opens
                    // the shell's "Open with" chooser, whose process is not stored, so StopPlayer
                    // cannot end it. Any other index shell-opens the file with its associated
                    // application.
                    case 1:
                        _playerProc = Process.Start(new ProcessStartInfo("wmplayer.exe", "\"" + path + "\"") { UseShellExecute = true });
                        break;
                    case 2:
                        Process.Start(new ProcessStartInfo("rundll32.exe", "shell32.dll,OpenAs_RunDLL " + path) { UseShellExecute = true });
                        break;
                    default:
                        _playerProc = Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
                        break;
                }
                LblStatus.Text = "playing: " + System.IO.Path.GetFileName(path);
            }
            catch (Exception ex)
            {
                Logger.Log("[MidiGrid] Play failed: " + ex.Message);
                LblStatus.Text = "play failed - " + ex.Message;
            }
        }

        private void StopPlayer()
        {
            try
            {
                // Kills the whole process tree of the tracked player if it is still running.
                // Errors are swallowed, and the field is cleared in every case.
                if (_playerProc != null && !_playerProc.HasExited) _playerProc.Kill(true);
            }
            catch { }
            finally { _playerProc = null; }
        }

        private void CopyAsFile(string path, string friendlyName)
        {
            try
            {
                // stage the copy under its friendly/original name so a paste lands right
                string niceName = string.Concat((string.IsNullOrWhiteSpace(friendlyName)
                    ? System.IO.Path.GetFileNameWithoutExtension(path) : friendlyName)
                    .Split(System.IO.Path.GetInvalidFileNameChars())).Trim();
                if (niceName.Length == 0) niceName = System.IO.Path.GetFileNameWithoutExtension(path);
                // Appends the source extension unless the name already ends in .mid or .midi.
                if (!niceName.EndsWith(".mid", StringComparison.OrdinalIgnoreCase) && !niceName.EndsWith(".midi", StringComparison.OrdinalIgnoreCase))
                    niceName += System.IO.Path.GetExtension(path); // append the source extension unless the name already has one

                var target = FENVETIA.Core.Security.MediaVault.WorkDir(
                    System.IO.Path.Combine(System.IO.Path.GetTempPath(), "FENVETIA_ClipCopy"), "FENVETIA_ClipCopy");
                System.IO.Directory.CreateDirectory(target);
                var dest = System.IO.Path.Combine(target, niceName);
                // a sealed clip is copied out in plain form so the paste gets the real file
                FENVETIA.Core.Security.MediaVault.CopyOut(path, dest, overwrite: true);
                if (!FENVETIA.UI.Helpers.ClipboardSafe.TrySetFileDropList(new System.Collections.Specialized.StringCollection { dest }))
                { LblStatus.Text = "copy → clipboard busy (held by another app) - try again"; return; }
                LblStatus.Text = "copied as file: " + niceName;
                FENVETIA.Core.Utils.Logger.Log("[PAGESYNC] MIDI-COPY: staged friendly copy '" + niceName + "' for clipboard");
            }
            catch (Exception ex) { Logger.Log("[MidiGrid] Copy failed: " + ex.Message); }
        }

        private static void ShowInFolder(string path)
        {
            // Opens Explorer with the file selected. Failures are only logged.
            try { Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + path + "\"") { UseShellExecute = true }); }
            catch (Exception ex) { Logger.Log("[MidiGrid] ShowInFolder failed: " + ex.Message); }
        }

        // ---- selected handling ------------------------------------------

        private IEnumerable<ClipRecord> SelectedRecs() => _rows.Where(r => _checkedIds.Contains(r.Id));

        public List<(string name, string path)> GetCheckedFiles()
        {
            var list = new List<(string, string)>();
            foreach (var r in SelectedRecs())
            {
                // Rows whose file has vanished since the load are skipped. The name for generation
                // falls back from Title to the stored name's stem to the file's stem.
                if (!string.IsNullOrWhiteSpace(r.FullPath) && File.Exists(r.FullPath))
                {
                    // name for generation: the title, else the stored original name, else the file name
                    string nameForGen = (r.Title ?? "").Trim();
                    if (string.IsNullOrWhiteSpace(nameForGen))
                    {
                        string centre = FENVETIA.Core.Config.MidiMeta.GetName(r.FullPath) ?? "";
                        nameForGen = string.IsNullOrWhiteSpace(centre) ? System.IO.Path.GetFileNameWithoutExtension(r.FullPath) : System.IO.Path.GetFileNameWithoutExtension(centre);
                    }
                    list.Add((nameForGen, r.FullPath));
                }
            }
            return list;
        }

        // ---- add / drop -------------------------------------------------

        private void BtnAdd_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Filter = "MIDI files (*.mid;*.midi)|*.mid;*.midi",
                Multiselect = true,
                Title = "Add MIDI files to this session"
            };
            // Multiselect is on, and every chosen file goes through AddFiles, which filters by
            // extension again.
            if (dlg.ShowDialog() != true) return;
            AddFiles(dlg.FileNames);
        }

        private void OnDragOver(object sender, DragEventArgs e)
        {
            // Accepts only file drops and shows them as a copy.
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }

        private void OnDropFiles(object sender, DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
            var paths = e.Data.GetData(DataFormats.FileDrop) as string[] ?? Array.Empty<string>();
            AddFiles(paths);
            e.Handled = true;
        }

        /// <summary>
        /// Checks extensions case-insensitively. Rejected extensions and failed adds both count as
        /// skipped, and a single Reload runs after the whole batch.
        /// </summary>
        private void AddFiles(IEnumerable<string> files)
        {
            int ok = 0, skipped = 0;
            foreach (var f in files)
            {
                string ext = System.IO.Path.GetExtension(f).ToLowerInvariant();
                if (ext != ".mid" && ext != ".midi") { skipped++; continue; }
                if (AddMidiFile?.Invoke(f) == true) ok++; else skipped++;
            }
            Reload();
            LblStatus.Text = $"added {ok} MIDI file(s)" + (skipped > 0 ? $", skipped {skipped}" : "");
        }

        // ---- stereo pair render: exactly 2 ticked MIDIs -> left + right ----
        private const string SwapLRKey = "midiStereoSwapLR";   // swap which ticked MIDI is L vs R

        private void SwapLR_Changed(object sender, RoutedEventArgs e)
        {
            // Ignored during the constructor's restore. Otherwise the toggle is saved and the L/R
            // hint is redrawn.
            if (_suppressRenderDest) return;
            FENVETIA.Core.Config.UiSettings.Set(SwapLRKey, ChkSwapLR.IsChecked == true ? "1" : "0");
            RefreshStereoAffordance();
        }

        /// <summary>Enable the stereo pair button only when EXACTLY two tiles are ticked and no render runs.</summary>
        public void RefreshStereoAffordance()
        {
            try
            {
                if (BtnStereoPair == null) return;
                // hint = the staged order — which is L and which is R
                var (staL, staR) = StereoPair();
                // The button is enabled only when exactly two ticks stand, no render is running
                // and the queue is empty. The hint shows the staged L and R names, or how many are
                // ticked.
                bool ok = staL != null && staR != null && !_renderBusy && _renderQueue.Count == 0;
                BtnStereoPair.IsEnabled = ok;
                if (staL != null && staR != null)
                {
                    LblStereoHint.Text = "L: " + FriendlyName(staL) + "   ·   R: " + FriendlyName(staR);
                }
                else
                {
                    int n = SelectedRecs().Count();
                    LblStereoHint.Text = n == 0 ? "" : $"tick exactly 2 for L|R (…{n} ticked)";
                }
            }
            catch { }
        }

        /// <summary>The staged stereo pair: the two ticked MIDIs, left first or second per the swap toggle. Returns (null,null) unless exactly 2 are ticked.</summary>
        private (ClipRecord? stL, ClipRecord? stR) StereoPair()
        {
            // SelectedRecs keeps `_rows` order, so the earlier-saved tile is L unless the swap box
            // is checked. Any count other than two gives (null, null).
            var two = SelectedRecs().ToList();
            if (two.Count != 2) return (null, null);
            return ChkSwapLR.IsChecked == true ? (two[1], two[0]) : (two[0], two[1]);
        }

        private void BtnStereoPair_Click(object sender, RoutedEventArgs e) => RenderStereoPairFlow(sender as Button);

        // Renders the two ticked MIDIs as one L|R stereo file; also called from the Inspector.
        public async void RenderStereoPairFlow(Button? btn)
        {
            // The busy check comes before the destination choice, but `_renderBusy` is set only
            // after the save dialog closes. The two-tick and file-exists checks also run first.
            if (_renderBusy) { FENVETIA.UI.Helpers.ToastService.Show("⏳ A render is running — try the stereo pair again when it finishes.", 3); return; }
            var (pairL, pairR) = StereoPair();
            if (pairL == null || pairR == null) { LblStatus.Text = "tick EXACTLY two MIDIs for an L|R render."; return; }
            string lPath = pairL.FullPath ?? "", rPath = pairR.FullPath ?? "";
            if (!File.Exists(lPath) || !File.Exists(rPath)) { LblStatus.Text = "one of the ticked MIDI files is missing."; return; }
            string lName = FriendlyName(pairL);
            string rName = FriendlyName(pairR);
            bool toFenvetia = RenderDestBox.SelectedIndex == 1;
            string label = MakeStereoLabel(lName, rName);
            // Clean the label for use as a file name.
            string stemS = label;
            // Replaces every invalid filename character in the label with '_', so the label can
            // serve as the default file name.
            foreach (char ch in Path.GetInvalidFileNameChars()) stemS = stemS.Replace(ch, '_');
            // Without the hand-off delegate, the render falls back to the save dialog without a
            // warning.
            if (toFenvetia && SaveRenderedWavToFenvetia == null) toFenvetia = false;
            string target;
            if (toFenvetia)
            {
                // The hand-off render goes to a temp working folder as "<stem>.render.wav". That
                // file is deleted once the WAV pages have taken it.
                target = System.IO.Path.Combine(
                    FENVETIA.Core.Security.MediaVault.WorkDir(System.IO.Path.GetTempPath(), "Render"), stemS + ".render.wav");
            }
            else
            {
                var dlgS = new SaveFileDialog { Title = "Render L|R stereo pair", FileName = stemS, Filter = "WAV audio (*.wav)|*.wav|MP3 audio (*.mp3)|*.mp3" };
                if (dlgS.ShowDialog() != true) return;
                target = dlgS.FileName;
            }
            try
            {
                // Raises the busy and stereo flags so the toast shows L and R, new single renders
                // are queued, and the stereo button stays off until the `finally` block.
                _renderBusy = true; _renderStereo = true; _stereoL = lName; _stereoR = rName;
                if (btn != null) btn.IsEnabled = false;
                BtnStereoPair.IsEnabled = false;   // re-enabled by RefreshStereoAffordance when the render ends
                var t0s = DateTime.UtcNow;
                _renderElapsed = 0;
                // A one-second ticker refreshes the elapsed seconds in the status bar and the
                // sticky toast while the worker runs.
                _renderTicker = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                _renderTicker.Tick += (_, __) =>
                {
                    _renderElapsed = (int)(DateTime.UtcNow - t0s).TotalSeconds;
                    LblStatus.Text = $"rendering stereo L|R… {_renderElapsed}s";
                    FENVETIA.UI.Helpers.ToastService.UpdateSticky(RenderToastText());
                };
                _renderTicker.Start();
                LblStatus.Text = "rendering stereo L|R… 0s";
                FENVETIA.UI.Helpers.ToastService.UpdateSticky(RenderToastText());
                string? written = null;
                bool unreadable = false;
                // Reading, parsing, applying each file's channel toggles, and rendering all run
                // off the UI thread. An unreadable file sets a flag instead of throwing, and the
                // result is the written path or null.
                await Task.Run(() =>
                {
                    var lBytes = FENVETIA.Core.Security.MediaVault.ReadAllBytes(lPath);
                    var rBytes = FENVETIA.Core.Security.MediaVault.ReadAllBytes(rPath);
                    var lDoc = FENVETIA.Core.Midi.MidiProgramEditor.Parse(lBytes);
                    var rDoc = FENVETIA.Core.Midi.MidiProgramEditor.Parse(rBytes);
                    var (lMut, lIso) = lDoc != null ? FENVETIA.Core.Config.MidiToggles.Effective(lPath, lDoc.Channels.Keys) : (new System.Collections.Generic.HashSet<int>(), new System.Collections.Generic.HashSet<int>());
                    var (rMut, rIso) = rDoc != null ? FENVETIA.Core.Config.MidiToggles.Effective(rPath, rDoc.Channels.Keys) : (new System.Collections.Generic.HashSet<int>(), new System.Collections.Generic.HashSet<int>());
                    var lTl = FENVETIA.Core.Midi.MidiProgramEditor.Analyze(lBytes, lMut, lIso);
                    var rTl = FENVETIA.Core.Midi.MidiProgramEditor.Analyze(rBytes, rMut, rIso);
                    if (lTl == null || rTl == null) { unreadable = true; return; }
                    written = MidiRenderer.RenderStereoPair(lTl, rTl, target);
                });
                // The ticker is stopped as soon as the worker returns. The `finally` block repeats
                // this for the exception path.
                _renderTicker.Stop(); _renderTicker = null;
                if (unreadable) { _renderFailures++; LblStatus.Text = "stereo render: a file is not a readable MIDI"; return; }
                if (written == null) { _renderFailures++; KolateMessageBox.Show("Stereo render failed - see the log.", "Render", MessageBoxButton.OK, MessageBoxImage.Error); LblStatus.Text = "stereo render failed"; return; }
                if (toFenvetia)
                {
                    // "Stay" keeps the view on the MIDI page. Otherwise the hand-off is asked to
                    // jump to the WAV pages.
                    bool jumpStereo = !(ChkRenderStay.IsChecked == true);
                    bool okStereo = SaveRenderedWavToFenvetia!(written, label, jumpStereo);
                    try { if (File.Exists(written)) File.Delete(written); } catch { }   // remove the temp render
                    if (okStereo) _renderDone++; else _renderFailures++;
                    LblStatus.Text = okStereo
                        ? (jumpStereo ? "stereo L|R → WAV pages as '" + label + "'" : "stereo L|R → WAV pages as '" + label + "' (staying here)")
                        : "stereo rendered, but the WAV-page save failed — see the log";
                    FENVETIA.Core.Utils.Logger.Log($"[MidiGrid] stereo L='{lName}' R='{rName}' → '{label}' jump={jumpStereo} = {(okStereo ? "OK" : "FAILED")}");
                }
                else
                {
                    _renderDone++;
                    LblStatus.Text = "stereo rendered: " + System.IO.Path.GetFileName(written);
                    // A written path that differs from the chosen target means a WAV was written
                    // instead of MP3, and the user is warned.
                    if (!string.Equals(written, target, StringComparison.OrdinalIgnoreCase))
                        FENVETIA.UI.Services.Notify.Warning("The MP3 encoder was unavailable, so a WAV was written instead:" + Environment.NewLine + written, "Render");
                }
            }
            catch (Exception ex)
            {
                _renderFailures++;
                FENVETIA.Core.Utils.Logger.Log("[MidiGrid] Stereo render failed: " + ex.Message);
                KolateMessageBox.Show("Stereo render failed: " + ex.Message, "Render", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                _renderBusy = false; _renderStereo = false; _stereoL = _stereoR = null;
                if (_renderTicker != null) { _renderTicker.Stop(); _renderTicker = null; }
                FENVETIA.UI.Helpers.ToastService.ClearSticky();
                // Takes the tallies for the summary toast and resets them. Single renders queued
                // during the pair start afterwards, one at a time.
                int n = _renderDone, fails = _renderFailures; _renderFailures = _renderDone = 0;
                if (fails == 0) FENVETIA.UI.Helpers.ToastService.ShowSuccess("Stereo render complete.");
                else FENVETIA.UI.Helpers.ToastService.ShowWarning($"Stereo render finished: {n} ok, {fails} failed — see the log.");
                // A render queued while the pair ran starts next, as RenderToAudio pumps its queue.
                if (_renderQueue.Count > 0)
                {
                    // Dequeues one waiting single render and posts it to the dispatcher, so it
                    // starts after this method has unwound. That render's own `finally` block
                    // pumps the rest.
                    var nxt = _renderQueue.Dequeue();
                    _ = Dispatcher.BeginInvoke(new Action(() => RenderToAudio(nxt.Path, nxt.DisplayName, nxt.BtnToRestore)));
                }
                RefreshStereoAffordance();   // re-enables the stereo pair button and refreshes its hint
            }
        }

        /// <summary>`L ⟵L｜R⟶ R` — both names (each cut to 40 chars) in one short label, used for the playback label and the saved WAV's file name.</summary>
        private static string MakeStereoLabel(string l, string r)
        {
            // Cuts each side to 40 characters. For example, a 50-character name keeps its first
            // 40. Only when both sides are empty is the fixed fallback label used; a single empty
            // side leaves that side blank.
            static string Cut(string s) => s.Length <= 40 ? s : s.Substring(0, 40);
            l = (l ?? "").Trim(); r = (r ?? "").Trim();
            if (l.Length == 0 && r.Length == 0) return "Stereo pair (2)";
            return Cut(l) + " ⟵L｜R⟶ " + Cut(r);
        }

        // ---- selected actions --------------------------------------------

        // "Open" plays the ticked MIDI(s) — each in its own player, not merged.
        private void BtnOpenSel_Click(object sender, RoutedEventArgs e)
        {
            var sel = SelectedRecs().ToList();
            if (sel.Count == 0) { LblStatus.Text = "nothing ticked — tick a MIDI to play."; return; }
            // Each ticked file gets its own player. The first call stops any earlier player, but
            // each launch overwrites the tracked process, so Stop afterwards reaches only the last
            // one.
            foreach (var m in sel) PlayFile(m.FullPath!, m == sel[0]);
            LblStatus.Text = sel.Count == 1 ? "playing '" + FriendlyName(sel[0]) + "'."
                : $"opened {sel.Count} MIDIs in {sel.Count} separate players (they play at once, not merged). To combine, render to WAV (💾) and mix there.";
        }

        private void BtnDeleteSel_Click(object sender, RoutedEventArgs e)
        {
            DeleteCheckedOrAll();
        }

        public int DeleteCheckedOrAll()
        {
            var checkedRecs = SelectedRecs().ToList();
            // Returns -1 for an empty view, 0 when cancelled or nothing is ticked, and otherwise
            // the number of rows DeleteClip reported as deleted.
            if (_rows.Count == 0) { LblStatus.Text = "Delete: view is empty."; return -1; }

            // The shared scope prompt decides: the checked tiles or this whole page.
            var pageTilesMid = _rows.Skip(_page * PerPage).Take(PerPage).ToList();
            Logger.Log($"[MidiGrid.Delete] checked={checkedRecs.Count} pageTiles={pageTilesMid.Count} allRows={_rows.Count} page={_page+1}");
            // The shared dialog is given the ticked count and the page count and returns the
            // chosen scope: cancel, this page, or the ticked tiles.
            var scope = FENVETIA.UI.Helpers.DeleteScopeDialog.Ask(this, checkedRecs.Count, pageTilesMid.Count, "MIDI file");
            if (scope == FENVETIA.UI.Helpers.DeleteScope.Cancel) return 0;
            bool wholePage = scope == FENVETIA.UI.Helpers.DeleteScope.WholePage;
            List<ClipRecord> toDelete;
            if (wholePage) toDelete = pageTilesMid;
            else { toDelete = checkedRecs; if (toDelete.Count == 0) { LblStatus.Text = "Delete: no tiles are checked - nothing deleted."; return 0; } }
            int ok = 0;
            foreach (var r in toDelete)
            {
                if (DeleteClip?.Invoke(r.Id) == true) ok++;
            }
            // Page titles are kept by page index, so with a whole page gone the later pages'
            // titles move down one with their tiles, as the Inspector's page exchange moves them.
            if (wholePage && ok == pageTilesMid.Count)
            {
                string session = GetCurrentSession?.Invoke()?.Trim() ?? "";
                int pages = (_rows.Count + PerPage - 1) / PerPage;
                for (int p = _page; p < pages - 1; p++)
                    FENVETIA.Core.Config.MidiMeta.SetCollectionTitle($"{session}::p{p}", FENVETIA.Core.Config.MidiMeta.GetCollectionTitle($"{session}::p{p + 1}"));
                FENVETIA.Core.Config.MidiMeta.SetCollectionTitle($"{session}::p{pages - 1}", "");
            }
            Logger.Log($"[MidiGrid.Delete] done={ok} scope={(wholePage ? "THIS-PAGE" : "CHECKED")}");
            Reload();
            LblStatus.Text = wholePage ? $"deleted this page's {ok} MIDI file(s)" : $"deleted {ok} MIDI file(s)";
            return ok;
        }

        // ---- page navigation ---------------------------------------------

        private void BtnPrevPage_Click(object sender, RoutedEventArgs e) { if (_page > 0) { _page--; SyncPageCombo(); RenderPage(); } }
        /// <summary>
        /// Computes the same ceiling page count as PageCount and moves forward only while a later
        /// page exists.
        /// </summary>
        private void BtnNextPage_Click(object sender, RoutedEventArgs e)
        {
            int pageCount = Math.Max(1, (_rows.Count + PerPage - 1) / PerPage);
            if (_page < pageCount - 1) { _page++; SyncPageCombo(); RenderPage(); }
        }
        private void SyncPageCombo()
        {
            // Raising the flag keeps the programmatic write from re-entering PageCombo_Changed.
            // The count check covers a combo that has not yet been refilled for a larger page
            // count.
            _suppressPageCombo = true;
            // guard the index — the combo may hold fewer items than the page number
            if (CollTitleBox.Items.Count > _page) CollTitleBox.SelectedIndex = _page;
            _suppressPageCombo = false;
        }

        /// <summary>
        /// Resets to the first page, but Reload still jumps to the last page when the new scope
        /// holds more rows than the last count.
        /// </summary>
        private void ScopeChanged(object sender, RoutedEventArgs e) { _page = 0; Reload(); }   // top of list

        // The page combo switches pages; _suppressPageCombo guards programmatic SelectedIndex writes.
        private void PageCombo_Changed(object sender, SelectionChangedEventArgs e)
        {
            // Skips writes made by code and a cleared selection (-1). A real pick sets the page
            // and redraws, and the redraw raises PageChanged for the host.
            if (_suppressPageCombo || CollTitleBox.SelectedIndex < 0) return;
            _page = CollTitleBox.SelectedIndex;
            FENVETIA.Core.Utils.Logger.Log($"[PAGESYNC] MIDI-GRID-COMBO: user chose page {_page + 1} - render + pager + SCT will follow");
            SyncPageCombo();
            RenderPage();
        }

        private void CollMeta_LostFocus(object sender, RoutedEventArgs e)
        {
            if (UpdateCollectionMeta == null) return;
            // Saves the trimmed category and summary with an empty first field. The status changes
            // only on success.
            if (UpdateCollectionMeta("", CollCategoryBox.Text?.Trim() ?? "", CollSummaryBox.Text?.Trim() ?? ""))
                LblStatus.Text = "collection metadata saved";
        }

        // ---- classification dropdown maintenance — list name = db key ----
        private void BtnNewClass_Click(object sender, RoutedEventArgs e)
        {
            // A blank answer or a cancelled box does nothing. The new classification is selected
            // from the value `Classifications.Add` returns.
            string name = (Microsoft.VisualBasic.Interaction.InputBox("Name of the new classification:", "New Classification", "") ?? "").Trim();
            if (name.Length == 0) return;
            GenClassBox.SelectedItem = Classifications.Add("MIDI", name);
        }

        private void BtnDelClass_Click(object sender, RoutedEventArgs e)
        {
            string? cls = GenClassBox.SelectedItem as string;
            // NONE and an empty selection cannot be deleted and only show a note.
            if (string.IsNullOrWhiteSpace(cls) || string.Equals(cls, NoneClass, StringComparison.OrdinalIgnoreCase)) { FENVETIA.UI.Services.Notify.Info("Select the classification to delete (NONE cannot be deleted).", "Delete Classification"); return; }
            if (KolateMessageBox.Show($"Delete the classification '{cls}'?\nEvery MIDI using it reverts to NONE.",
                    "Delete Classification", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            int n = 0;
            // Scans every stored MIDI row in all sessions, without a file-exists check, and resets
            // the matching ones to no class before removing the name from the list.
            foreach (var r in Db?.GetRecent("MIDI", 10000) ?? new List<ClipRecord>())
            {
                string fp = r.FullPath ?? "";
                if (fp.Length == 0) continue;
                if (string.Equals(FENVETIA.Core.Config.MidiMeta.GetClass(fp), cls, StringComparison.OrdinalIgnoreCase))
                { FENVETIA.Core.Config.MidiMeta.Set(fp, ""); n++; }
            }
            Classifications.Remove("MIDI", cls);
            GenClassBox.SelectedItem = NoneClass;
            Reload();
            LblStatus.Text = $"deleted '{cls}' ({n} MIDI reverted to NONE)";
            RefreshClassCount();
        }

        // ---- classification REMOVE + generated zips ----

        /// <summary>File paths in the chosen scope — the same basis as RefreshClassCount.</summary>
        private List<string> FilePathsForScope()
        {
            // The current-page scope uses the visible slice of `_rows`. All pages uses the
            // session's existing files, and all sessions (registered only) uses every existing
            // file. Paths are de-duplicated case-insensitively.
            bool allSessions = ScopeAllSessionsRb.IsChecked == true && MainWindow.RegisteredMode;
            if (!(ScopeAllRb.IsChecked == true || allSessions))
                return _rows.Skip(_page * PerPage).Take(PerPage).Select(r => r.FullPath ?? "").Where(p => p.Length > 0).ToList();
            string session = GetCurrentSession?.Invoke()?.Trim() ?? "";
            return (Db?.GetRecent("MIDI", 10000) ?? new List<ClipRecord>())
                .Where(r => !string.IsNullOrWhiteSpace(r.FullPath) && File.Exists(r.FullPath!))
                .Where(r => allSessions || string.IsNullOrWhiteSpace(session) ||
                            string.Equals(r.Session ?? "", session, StringComparison.OrdinalIgnoreCase))
                .Select(r => r.FullPath!).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>Live count of the selected classification in the chosen scope.</summary>
        public void RefreshClassCount()
        {
            try
            {
                if (ClassCountText == null || GenClassBox == null) return;
                string? selected = GenClassBox.SelectedItem as string;
                // No class selected, or NONE, shows a dash instead of counting.
                if (string.IsNullOrWhiteSpace(selected) ||
                    string.Equals(selected, NoneClass, StringComparison.OrdinalIgnoreCase))
                {
                    ClassCountText.Text = "–";
                    ClassCountText.ToolTip = "Select a classification to count its MIDI files in the selected scope";
                    return;
                }
                bool allSessions = ScopeAllSessionsRb.IsChecked == true && MainWindow.RegisteredMode;
                bool allPages = ScopeAllRb.IsChecked == true || allSessions;
                // Counts the paths in scope whose stored class matches the selection
                // case-insensitively. This basis is shared with RemoveClassCore and the review
                // window.
                int count = FilePathsForScope()
                    .Count(fp => string.Equals(FENVETIA.Core.Config.MidiMeta.GetClass(fp), selected, StringComparison.OrdinalIgnoreCase));
                string scopeName = allSessions ? "All sessions" : allPages ? "All pages" : "Current page";
                ClassCountText.Text = count.ToString();
                ClassCountText.ToolTip = $"'{selected}': {count} MIDI file(s) in scope {scopeName}";
                FENVETIA.Core.Utils.Logger.Log($"[PAGESYNC] MIDI-CLASS-COUNT: '{selected}' = {count} ({scopeName})");
            }
            catch (Exception ex) { FENVETIA.Core.Utils.Logger.Log("[MidiGrid] RefreshClassCount: " + ex.Message); }
        }

        /// <summary>Repopulate the generated-zip dropdown, keeping the current pick when it still exists.</summary>
        public void RefreshGeneratedZips()
        {
            try
            {
                if (GenZipBox == null) return;
                // Keeps the previous pick when it is still listed. Otherwise the first zip is
                // selected, or nothing when the list is empty.
                string? wasSel = GenZipBox.SelectedItem as string;
                var zips = FENVETIA.UI.Helpers.GeneratedZips.List("MIDI");
                GenZipBox.ItemsSource = zips;
                GenZipBox.SelectedIndex = wasSel != null && zips.Contains(wasSel)
                    ? zips.IndexOf(wasSel) : (zips.Count > 0 ? 0 : -1);
            }
            catch (Exception ex) { FENVETIA.Core.Utils.Logger.Log("[MidiGrid] RefreshGeneratedZips: " + ex.Message); }
        }

        private void BtnCopyZip_Click(object sender, RoutedEventArgs e)
        {
            string? path = GenZipBox.SelectedItem as string;
            // Without a selected zip only a hint is posted. Otherwise the status shows the
            // helper's returned text.
            if (string.IsNullOrWhiteSpace(path)) { LblStatus.Text = "no generated zip selected - Generate page first"; return; }
            LblStatus.Text = FENVETIA.UI.Helpers.GeneratedZips.CopyToClipboard("MIDI", path);
        }

        private void BtnRemoveClass_Click(object sender, RoutedEventArgs e) => FENVETIA.UI.Helpers.UxFeedback.Run(sender as Button, RemoveClassCore);

        private void RemoveClassCore()
        {
            string? selected = GenClassBox.SelectedItem as string;
            // NONE and an empty selection cannot be removed. The confirmation names the scope, and
            // only the files' classes are cleared, never the classification itself.
            if (string.IsNullOrWhiteSpace(selected) || string.Equals(selected, NoneClass, StringComparison.OrdinalIgnoreCase))
            { FENVETIA.UI.Services.Notify.Info("Select a classification in the green dropdown first (NONE cannot be removed).", "Remove classification"); return; }
            bool allSessions = ScopeAllSessionsRb.IsChecked == true && MainWindow.RegisteredMode;
            bool allPages = ScopeAllRb.IsChecked == true || allSessions;
            string scopeName = allSessions ? "All sessions" : allPages ? "All pages" : "Current page";
            if (KolateMessageBox.Show($"Remove classification '{selected}' from every MIDI file in scope: {scopeName}?" +
                Environment.NewLine + Environment.NewLine + "The files revert to NONE. The classification name itself is kept.",
                "Remove classification", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            var targets = FilePathsForScope();
            int cleared = 0;
            // Runs the loop under the progress helper. A failure on one file is logged and
            // skipped, and `cleared` counts only the files actually reset.
            FENVETIA.UI.Helpers.GenerationProgress.Run("Remove classification", progress =>
            {
                progress.SetPhase($"Removing '{selected}' from MIDI files ({scopeName})");
                progress.SetTotal(targets.Count);
                foreach (var fp in targets)
                {
                    progress.Step(System.IO.Path.GetFileName(fp));
                    try
                    {
                        if (string.Equals(FENVETIA.Core.Config.MidiMeta.GetClass(fp), selected, StringComparison.OrdinalIgnoreCase))
                        { FENVETIA.Core.Config.MidiMeta.Set(fp, ""); cleared++; }
                    }
                    catch (Exception ex) { FENVETIA.Core.Utils.Logger.Log("[MidiGrid] RemoveClass '" + fp + "': " + ex.Message); }
                }
            });
            Reload();   // the revert changes counts and tile labels
            LblStatus.Text = $"Removed '{selected}' from {cleared} MIDI file(s) - scope: {scopeName}.";
            FENVETIA.Core.Utils.Logger.Log($"[PAGESYNC] MIDI-REMOVE-CLASS: '{selected}' cleared from {cleared} file(s), scope={scopeName}");
        }

        // ---- Generate page -------------------------------------------------

        private void BtnGenPage_Click(object sender, RoutedEventArgs e) => FENVETIA.UI.Helpers.UxFeedback.Run(sender as Button, GenPageCore);
        /// <summary>
        /// Read-and-reset: the flag set by the review's preview action answers true exactly once.
        /// </summary>
        public bool ConsumePreviewFlag() { bool v = _nextGenerateIsPreview; _nextGenerateIsPreview = false; return v; }

        // set by the classification review's preview action; consumed by the host
        private bool _nextGenerateIsPreview = false;

        private void ClassCountBorder_Click(object sender, MouseButtonEventArgs e)
        {
            try
            {
                string? selected = GenClassBox.SelectedItem as string;
                if (string.IsNullOrWhiteSpace(selected) || string.Equals(selected, NoneClass, StringComparison.OrdinalIgnoreCase))
                { FENVETIA.UI.Services.Notify.Info("Select a classification in the green dropdown first.", "Classification review"); return; }
                // Ordinals come from every existing row across all sessions in save order, not
                // just the rows in scope, so the page and tile numbers match each session's own
                // grid.
                var rows = Db?.GetRecent("MIDI", 10000)
                    .Where(r => !string.IsNullOrWhiteSpace(r.FullPath) && File.Exists(r.FullPath!))
                    .ToList() ?? new List<ClipRecord>();
                rows.Reverse(); // → ascending Id = save order per session
                // page/tile ordinals are counted per session over ALL rows, not just the ones in scope
                var perSessionCount = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                var ordinalByPath = new Dictionary<string, (int pg, int ro)>(StringComparer.OrdinalIgnoreCase);
                foreach (var r in rows)
                {
                    string sess = r.Session ?? "";
                    perSessionCount.TryGetValue(sess, out int prior);
                    // The per-session counter gives page = count / PerPage + 1 and tile = count %
                    // PerPage + 1. For example, the 26th row of a session (count 25) at 12 per
                    // page is page 3, tile 2. A path stored twice keeps its last ordinal.
                    ordinalByPath[r.FullPath!] = (pg: (prior / PerPage) + 1, ro: (prior % PerPage) + 1);
                    perSessionCount[sess] = prior + 1;
                }
                // now filter to the scope (page / all pages / all sessions)
                var filePaths = new HashSet<string>(FilePathsForScope(), StringComparer.OrdinalIgnoreCase);
                var matchRows = new List<FENVETIA.UI.Dialogs.ClassificationReviewWindow.Row>();
                var seenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var r in rows)
                {
                    string path = r.FullPath!;
                    // Keeps rows that are in scope, not yet seen, and carry the selected class.
                    // The name falls back from the stored name to the Title to the file stem.
                    if (!filePaths.Contains(path)) continue;
                    if (!seenPaths.Add(path)) continue;
                    if (!string.Equals(FENVETIA.Core.Config.MidiMeta.GetClass(path), selected, StringComparison.OrdinalIgnoreCase)) continue;
                    var (pg, ro) = ordinalByPath[path];
                    string name = FENVETIA.Core.Config.MidiMeta.GetName(path);
                    if (string.IsNullOrWhiteSpace(name)) name = (r.Title ?? "").Trim();
                    if (string.IsNullOrWhiteSpace(name)) name = System.IO.Path.GetFileNameWithoutExtension(path);
                    matchRows.Add(new FENVETIA.UI.Dialogs.ClassificationReviewWindow.Row
                    {
                        Key = path, Name = name, Tile = ro.ToString(), Page = pg.ToString(),
                        Category = r.Category ?? "", Session = r.Session ?? ""
                    });
                }
                // Stored arrangement first, in its order; the rest after, in save order.
                var (armed, armedIgnore) = FENVETIA.Core.Config.ClassArrangement.Get("MIDI", selected);
                var rank = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                // Each path is ranked by its first position in the stored arrangement. Ranked rows
                // come first in that order, and the rest follow in save order.
                for (int i = 0; i < armed.Count; i++) if (!rank.ContainsKey(armed[i])) rank[armed[i]] = i;
                var ordered = matchRows.Where(r => rank.ContainsKey(r.Key)).OrderBy(r => rank[r.Key])
                    .Concat(matchRows.Where(r => !rank.ContainsKey(r.Key))).ToList();
                // Marks the rows listed in the arrangement's ignore set as excluded in the review
                // window.
                foreach (var ro in ordered) ro.Excluded = armedIgnore.Contains(ro.Key);
                Logger.Log($"[PAGESYNC] MIDI-CLASS-REVIEW: opened for '{selected}' with {ordered.Count} row(s)");
                FENVETIA.UI.Dialogs.ClassificationReviewWindow.Open(
                    "MIDI", selected, ordered,
                    () => { _nextGenerateIsPreview = true; GenPageCore(); },   // preview → generate
                    "▶ Play row",
                    (rw) => { if (!File.Exists(rw.Key)) { FENVETIA.UI.Services.Notify.Warning("The MIDI file no longer exists:\n" + rw.Key, ""); return; } PlayFile(rw.Key); },
                    StopPlayer);
                RefreshClassCount();
            }
            catch (Exception ex) { Logger.Log("[MidiGrid] ClassReview: " + ex.Message); }
        }

        private void GenPageCore()
        {
            string selClass = GenClassBox.SelectedItem as string ?? "";
            // Scope number: 2 for all sessions (registered only), 0 for the current page, 1 for
            // all pages. The acting path is the first row's path, or "" when there are none.
            int scope = (ScopeAllSessionsRb.IsChecked == true && MainWindow.RegisteredMode) ? 2
                      : ScopeCurrentRb.IsChecked == true ? 0 : 1;
            string acting = _rows.FirstOrDefault()?.FullPath ?? "";
            // the files of the currently visible page
            var midPageFiles = _rows.Skip(_page * PerPage).Take(PerPage).Select(r => r.FullPath ?? "").Where(p => p.Length > 0).ToList();
            GeneratePage?.Invoke(selClass, scope, acting, midPageFiles);
            RefreshGeneratedZips();
        }

        // ---- MIDI characteristics ------------------------------------------

        private void ShowStats(string path, string displayName)
        {
            try
            {
                // Analysed with no toggles, so the figures describe the whole file. An unreadable
                // file gives a warning instead.
                var ml = FENVETIA.Core.Midi.MidiProgramEditor.Analyze(FENVETIA.Core.Security.MediaVault.ReadAllBytes(path), null, null);
                if (ml == null) { FENVETIA.UI.Services.Notify.Warning("This file is not a readable Standard MIDI File.", "MIDI Characteristics"); return; }
                var len = ml.Stats.Length;
                // Formats the length as hours:minutes:seconds.hundredths. For example, 1 h 2 min
                // 3.456 s shows as "01:02:03.45", the milliseconds divided by 10.
                string lenStr = $"{(int)len.TotalHours:00}:{len.Minutes:00}:{len.Seconds:00}.{(len.Milliseconds / 10):00}";
                string nl = Environment.NewLine;
                KolateMessageBox.Show($"🎵 {displayName}{nl}{nl}" +
                                $"Tempo:            {ml.Stats.TempoBpm} BPM" + (ml.Stats.TempoChanges > 1 ? $"  ({ml.Stats.TempoChanges} tempo events)" : "") + nl +
                                $"Time Signature:   {ml.Stats.TimeSignature}{nl}" +
                                $"Total notes:      {ml.Stats.TotalNotes:N0}{nl}" +
                                $"Length:           {lenStr}",
                                "MIDI Characteristics", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex) { Logger.Log("[MidiGrid] Stats failed: " + ex.Message); }
        }

        // ------------------------------------------------------------------
        // RENDER SETTINGS  (ChkRenderStay and RenderDestBox — both persistent)
        // ------------------------------------------------------------------
        private const string RenderStayKey = "midiRenderStay";
        private const string RenderDestKey = "midiRenderDest";   // where Render goes — "ask" (file dialog) | "fenvetia"

        private void ChkRenderStay_Changed(object sender, RoutedEventArgs e)
        {
            // The stay setting is saved as "1" or "0" and read back in the constructor.
            if (_suppressRenderDest) return;   // ignore the initial restore in the constructor
            bool stay = ChkRenderStay.IsChecked == true;
            FENVETIA.Core.Config.UiSettings.Set(RenderStayKey, stay ? "1" : "0");
            LblStatus.Text = stay
                ? "batch mode: renders stay on the MIDI page (persistent)"
                : "each render jumps to the WAV page (persistent)";
        }

        private void RenderDestBox_Changed(object sender, SelectionChangedEventArgs e)
        {
            // Index 1 is saved as "fenvetia" and anything else as "ask", matching the values the
            // constructor reads.
            if (_suppressRenderDest) return;
            string v = RenderDestBox.SelectedIndex == 1 ? "fenvetia" : "ask";
            FENVETIA.Core.Config.UiSettings.Set(RenderDestKey, v);
            LblStatus.Text = v == "fenvetia"
                ? "💾 Render now sends to the Dratano WAV pages (persistent)"
                : "💾 Render now asks for a save location (persistent)";
        }

        // ---- the MIDI render engine -------------------------------------

        /// <summary>MIDI → WAV/MP3 render, honouring the channel toggles. One render at a time;
        /// further requests are queued and pumped when the current one finishes.</summary>
        private async void RenderToAudio(string path, string displayName, Button? renderBtn = null)
        {
            // While busy, the request is queued and its button disabled until its turn. A queued
            // request that uses the save dialog shows that dialog only when it starts.
            if (_renderBusy)
            {
                // Queue it; disable its own button and show a queued state
                _renderQueue.Enqueue((path, displayName, renderBtn));
                if (renderBtn != null) renderBtn.IsEnabled = false;
                FENVETIA.UI.Helpers.ToastService.UpdateSticky(RenderToastText());
                LblStatus.Text = $"queued '{displayName}' ({_renderQueue.Count} waiting)";
                return;
            }
            try
            {
                // displayName is a name, not a path — only its stem is used
                string stem = System.IO.Path.GetFileNameWithoutExtension(displayName);
                bool toFenvetia0 = RenderDestBox.SelectedIndex == 1;
                if (toFenvetia0 && SaveRenderedWavToFenvetia == null)
                { FENVETIA.UI.Services.Notify.Warning("The WAV-page hand-off is not wired on this host - falling back to a save dialog.", "Render"); toFenvetia0 = false; }

                string target;
                if (toFenvetia0)
                {
                    string safe = stem;
                    // Replaces each invalid filename character with '_' before building the temp
                    // "<stem>.render.wav" path.
                    foreach (char c in System.IO.Path.GetInvalidFileNameChars()) safe = safe.Replace(c, '_');
                    target = System.IO.Path.Combine(
                        FENVETIA.Core.Security.MediaVault.WorkDir(System.IO.Path.GetTempPath(), "Render"), safe + ".render.wav");
                }
                else
                {
                    // default file name without the extension
                    var dlg = new SaveFileDialog
                    {
                        Title = "Render MIDI to audio",
                        FileName = stem,
                        Filter = "WAV audio (*.wav)|*.wav|MP3 audio (*.mp3)|*.mp3"
                    };
                    // Cancelling the dialog returns before `_renderBusy` is set, so the `finally`
                    // block re-enables the button and either starts the next queued render or
                    // shows the summary.
                    if (dlg.ShowDialog() != true) return;
                    target = dlg.FileName;
                }

                _renderBusy = true;
                if (renderBtn != null) renderBtn.IsEnabled = false;
                var t0 = DateTime.UtcNow;
                // The ticker starts only once the target is fixed. It refreshes the elapsed
                // seconds every second until the worker finishes.
                _renderTicker = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                _renderTicker.Tick += (_, __) =>
                {
                    _renderElapsed = (int)(DateTime.UtcNow - t0).TotalSeconds;
                    LblStatus.Text = $"rendering '{displayName}'… {_renderElapsed}s";
                    FENVETIA.UI.Helpers.ToastService.UpdateSticky(RenderToastText());
                };
                _renderCurrentName = displayName;
                _renderElapsed = 0;
                _renderTicker.Start();
                LblStatus.Text = $"rendering '{displayName}'… 0s";
                FENVETIA.UI.Helpers.ToastService.UpdateSticky(RenderToastText());
                string? rendered = null;
                bool unreadable = false;
                await Task.Run(() =>
                {
                    // Runs off the UI thread: read, parse, apply toggles, render. An unreadable
                    // file sets a flag instead of throwing, and `rendered` holds the written path
                    // or null.
                    var bytes = FENVETIA.Core.Security.MediaVault.ReadAllBytes(path);
                    var doc = FENVETIA.Core.Midi.MidiProgramEditor.Parse(bytes);
                    var (muted, isolated) = doc != null ? FENVETIA.Core.Config.MidiToggles.Effective(path, doc.Channels.Keys) : (new System.Collections.Generic.HashSet<int>(), new System.Collections.Generic.HashSet<int>());
                    var tl = FENVETIA.Core.Midi.MidiProgramEditor.Analyze(bytes, muted, isolated);
                    if (tl == null) { unreadable = true; return; }
                    rendered = MidiRenderer.Render(tl, target);
                });
                _renderTicker.Stop(); _renderTicker = null;
                if (unreadable) { _renderFailures++; LblStatus.Text = "not a readable Standard MIDI File"; KolateMessageBox.Show("This file is not a readable Standard MIDI File.", "Render", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
                if (rendered == null) { _renderFailures++; KolateMessageBox.Show("Rendering failed - see the log.", "Render", MessageBoxButton.OK, MessageBoxImage.Error); LblStatus.Text = "render failed"; return; }
                if (toFenvetia0)
                {
                    // When Stay is checked, the hand-off is asked not to jump, so a batch can
                    // continue on this page. The temp file is then deleted.
                    bool jump = !(ChkRenderStay.IsChecked == true);   // Stay = keep batching on the MIDI page
                    string lbl = stem + " (render)";
                    bool ok = SaveRenderedWavToFenvetia!(rendered, lbl, jump);
                    try { if (File.Exists(rendered)) File.Delete(rendered); } catch { }   // remove the temp render
                    LblStatus.Text = ok ? (jump ? "rendered → WAV pages as '" + lbl + "'" : "rendered → WAV pages as '" + lbl + "' (staying here — keep going)")
                                        : "rendered, but the WAV-page save failed - see the log";
                    // per-item batch tallies → one summary at the end, not one toast per item
                    if (ok) _renderDone++; else _renderFailures++;
                    FENVETIA.Core.Utils.Logger.Log($"[MidiGrid] render→FENVETIA '{displayName}' as '{lbl}' jump={jump} = {(ok ? "OK" : "FAILED")}");
                }
                else
                {
                    LblStatus.Text = "rendered: " + System.IO.Path.GetFileName(rendered);
                    _renderDone++;   // per-item batch tallies → one summary at the end
                    // A written path that differs from the target means a WAV was written instead
                    // of MP3, and the user is warned.
                    if (!string.Equals(rendered, target, StringComparison.OrdinalIgnoreCase))
                        FENVETIA.UI.Services.Notify.Warning("The MP3 encoder was unavailable on this system, so a WAV was written instead:" + Environment.NewLine + rendered, "Render");
                }
            }
            catch (Exception ex)
            {
                Logger.Log("[MidiGrid] Render failed: " + ex.Message);
                KolateMessageBox.Show("Render failed: " + ex.Message, "Render", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                _renderBusy = false;
                if (renderBtn != null) renderBtn.IsEnabled = true;
                if (_renderTicker != null) { _renderTicker.Stop(); _renderTicker = null; }
                // With renders waiting, the next one is posted to the dispatcher and the sticky
                // toast stays. Only when the queue is empty are the toast cleared, the tallies
                // reset and one summary shown.
                if (_renderQueue.Count > 0)
                {
                    // Pump the next queued render on the dispatcher so the UI stays responsive
                    var nxt = _renderQueue.Dequeue();
                    _ = Dispatcher.BeginInvoke(new Action(() => RenderToAudio(nxt.Path, nxt.DisplayName, nxt.BtnToRestore)));
                }
                else
                {
                    // Queue empty — close the sticky toast and show one summary.
                    FENVETIA.UI.Helpers.ToastService.ClearSticky();
                    int _done0 = _renderDone, _fail0 = _renderFailures;
                    _renderFailures = _renderDone = 0;
                    _renderCurrentName = null;
                    if (_fail0 == 0) FENVETIA.UI.Helpers.ToastService.ShowSuccess(_done0 == 1 ? "Render complete." : $"All {_done0} renders complete.");
                    else FENVETIA.UI.Helpers.ToastService.ShowWarning($"Renders finished: {_done0} ok, {_fail0} failed — see the log.");
                }
            }
        }


        // ---- focus trail -------------------------------------------------
        private void TouchFocusTrail(long clipId)
        {
            // Moves the clip to the front and keeps at most three Ids. For example, clicking A, B,
            // C, then D gives [D, C, B]. Only the cards on the visible page are restyled.
            _focusTrailIds.Remove(clipId);
            _focusTrailIds.Insert(0, clipId);   // newest first
            while (_focusTrailIds.Count > 3) _focusTrailIds.RemoveAt(3);
            foreach (var kv in _trailCards) ApplyFocusStyle(kv.Value, _focusTrailIds.IndexOf(kv.Key));
        }
        private static void ApplyFocusStyle(Border card, int trailPos)
        {
            // Trail position 0 is a 3 px red border, 1 is a 3 px grey border, 2 is a 1 px grey
            // border, and any other value, including -1 for not in the trail, is the 1 px default.
            switch (trailPos)
            {
                case 0: card.BorderBrush = _trailRed; card.BorderThickness = new Thickness(3); break;   // newest — thick red
                case 1: card.BorderBrush = _trailGrey; card.BorderThickness = new Thickness(3); break;  // second — thick grey
                case 2: card.BorderBrush = _trailGrey; card.BorderThickness = new Thickness(1); break;  // third — thin grey
                default: card.BorderBrush = _cardDefaultBrush; card.BorderThickness = new Thickness(1); break;
            }
        }
        // ---- quick-rename panel ----
        private long _quickRenameTargetId = -1;

        public void ShowQuickRenameEntry(long clipId = -1)
        {
            // A positive Id targets that clip. Otherwise the highest Id in the loaded rows is
            // used, or -1 when there are none. The box is pre-filled with the target's Title when
            // it has one.
            _quickRenameTargetId = clipId > 0 ? clipId : (_rows.Count > 0 ? _rows.Max(r => r.Id) : -1);
            QuickRenameBorder.Visibility = Visibility.Visible;
            QuickRenameBox.Text = string.Empty;
            // pre-fill with the target tile's existing name
            try
            {
                var trow = _rows.FirstOrDefault(r => r.Id == _quickRenameTargetId);
                if (trow != null && !string.IsNullOrWhiteSpace(trow.Title))
                    QuickRenameBox.Text = trow.Title;
            }
            catch { }
            QuickRenameBox.Focus();
            Keyboard.Focus(QuickRenameBox);
            QuickRenameBox.SelectAll();
            AssertQuickRenameFocus();
        }

        /// <summary>Focus guard: after 250 ms, if the panel is still open, unfocused and empty, take focus back.</summary>
        private void AssertQuickRenameFocus()
        {
            // A one-shot 250 ms check. It takes focus back only if the panel is open, unfocused
            // and still empty, so it never interrupts typing.
            var guard = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
            guard.Tick += (_, __) =>
            {
                guard.Stop();
                if (QuickRenameBorder.Visibility == Visibility.Visible
                    && !QuickRenameBox.IsKeyboardFocused
                    && string.IsNullOrEmpty(QuickRenameBox.Text))   // never steal focus mid-typing
                {
                    QuickRenameBox.Focus();
                    Keyboard.Focus(QuickRenameBox);
                    FENVETIA.Core.Utils.Logger.Log("[QuickRename] Focus re-asserted after being stolen");
                }
            };
            guard.Start();
        }

        private void QuickRenameBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Escape closes the panel and clears the text and target without renaming.
            if (e.Key == Key.Escape)
            {
                // Escape closes the box without renaming
                QuickRenameBox.Text = string.Empty;
                QuickRenameBorder.Visibility = Visibility.Collapsed;
                _quickRenameTargetId = -1;
                Keyboard.ClearFocus();
                e.Handled = true;
                return;
            }
            if (e.Key != Key.Enter) return;
            string newName = QuickRenameBox.Text?.Trim() ?? string.Empty;
            if (newName.Length == 0) return;
            // Falls back to the last loaded row (the newest in save order) when the target Id is
            // no longer present. With no rows at all, nothing is renamed.
            ClipRecord? target = _rows.FirstOrDefault(r => r.Id == _quickRenameTargetId)
                ?? (_rows.Count > 0 ? _rows[^1] : null);
            if (target == null)
            {
                LblStatus.Text = "No saved MIDI to rename.";
                return;
            }
            if (UpdateTitle?.Invoke(target.Id, newName) == true)
            {
                target.Title = newName;
                LblStatus.Text = $"'{newName}' — label saved.";
                FENVETIA.Core.Utils.Logger.Log($"[MidiGrid] Quick-rename: clip {target.Id} → '{newName}'");
            }
            else LblStatus.Text = "Rename failed (see log).";
            // The panel closes and the target resets whether or not the rename succeeded. The
            // Reload afterwards redraws the tile caption.
            QuickRenameBox.Text = string.Empty;
            QuickRenameBorder.Visibility = Visibility.Collapsed;
            _quickRenameTargetId = -1;
            Keyboard.ClearFocus();
            e.Handled = true;
            Reload();   // the tile caption shows the new label after the reload
        }

        private void QuickRenameClearBtn_Click(object sender, RoutedEventArgs e)
        {
            // Empties the box and keeps keyboard focus in it for the next entry.
            QuickRenameBox.Text = string.Empty;
            QuickRenameBox.Focus();
            Keyboard.Focus(QuickRenameBox);
        }
    }
}
