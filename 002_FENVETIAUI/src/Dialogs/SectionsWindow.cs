using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using AudioTileSettings = FENVETIA.Core.Models.AudioTileSettings;

namespace FENVETIA.UI.Dialogs
{
    /// <summary>
    /// Accurate section adjustment.  Each section is a row with a
    /// NAME, numeric Start/End readouts in mm:ss.mmm (editable with 1 ms precision), +/-1 ms nudge
    /// buttons, and Jump / Out / In buttons.  The modal editor is not resizable and offers no play
    /// control while running — this window stays open, is dockable/sizeable, and plays the track while
    /// it is open, so you can move a section edge in 1 ms steps and hear the result immediately.
    ///
    /// It shows native sections only (the legacy bin-ranges / loop-icon marks stay on the waveform).
    /// It writes live (each edit calls the tile's settings save), so closing the window loses nothing.
    /// The section list is shared with the tile, so callbacks check the index.
    /// </summary>
    public sealed class SectionsWindow : Window
    {
        // ── Studio palette — via FENVETIA.UI.Controls.StudioTheme ──────────────────────────────────────
        static Brush BgWin          => FENVETIA.UI.Controls.StudioTheme.WindowBg;
        static Brush BgCtl          => FENVETIA.UI.Controls.StudioTheme.InputBg;
        static Brush FgCtl          => FENVETIA.UI.Controls.StudioTheme.Text;
        static Brush FgDim          => FENVETIA.UI.Controls.StudioTheme.TextDim;
        static Brush BdrCtl         => FENVETIA.UI.Controls.StudioTheme.InputBorder;
        static Brush FgLoop         => FENVETIA.UI.Controls.StudioTheme.Looping;
        static Brush FgJump         => FENVETIA.UI.Controls.StudioTheme.Jump;

        private readonly List<AudioTileSettings.SectionMark> _sections;
        private readonly Action                         _sectionsChanged;     // -> WriteSectionsToSettings (tile saves)
        private readonly Action<double>                 _seekToFileMs;        // preview jump
        private readonly Action<double, double>         _startLoopMs;         // (-1,-1) stops the loop
        private readonly Func<double>                   _getPlayheadFileMs;   // current ABSOLUTE file playhead
        private readonly Func<int, bool>                _exportSectionAt;     // Save This / Save All -> a NEW tile
        private readonly Action                         _sectionsChangedLight; // mirror-safe saver (no ordering/pruning); falls back to _sectionsChanged
        private readonly Func<AudioTileSettings.SectionMark, bool> _getStopArmed; // is this row's Play-stops-here checkbox ticked?
        private readonly Action<AudioTileSettings.SectionMark, bool> _setStopArmed; // tick/untick; saves themselves
        private readonly Action<double>                 _preRollToEdgeMs;     // edge audition: from (edge − pre-roll) → edge, then PAUSE dead on it
        private readonly Func<int, int, bool>           _sectionActionAt;     // (index, mode 0=Cut 1=Insert-at-start 2=Insert-at-end) -> renders a NEW tile
        private readonly Action<int>?                   _openZoomAt;          // opens the big per-section zoom window for section idx

        private bool    _jumpPaused;      // currently playing a jumped-to section — click again = PAUSE dead on the start, click again = CONTINUE
        private readonly StackPanel? _rows;
        private readonly TextBlock?  _status;
        private bool    _building;         // suppress name-change callbacks during rebuild
        /// <summary>
        /// -1 in each of these means no row.
        /// </summary>
        private int _precIdx = -1, _jumpActive = -1, _loopIdx = -1, _focusedIdx = -1;

        public SectionsWindow(string tileTitle, List<AudioTileSettings.SectionMark> sections,
                              Action sectionsChanged, Action<double> seekToFileMs,
                              Action<double, double> startLoopMs, Func<double> getPlayheadFileMs,
                              Func<int, bool> exportSectionAt,
                              Action? sectionsChangedLight = null,
                              Func<AudioTileSettings.SectionMark, bool>? getStopArmed = null,
                              Action<AudioTileSettings.SectionMark, bool>? setStopArmed = null,
                              Action<double>? preRollToEdgeMs = null,
                              Func<int, int, bool>? sectionActionAt = null,
                              Action<int>? openZoomAt = null)
        {
            // The list is kept by reference, not copied, so every edit here changes the caller's
            // list; a null argument gives a private empty list.
            _sections          = sections ?? new List<AudioTileSettings.SectionMark>();
            _sectionsChanged   = sectionsChanged;
            _seekToFileMs      = seekToFileMs;
            _startLoopMs       = startLoopMs;
            _getPlayheadFileMs = getPlayheadFileMs;
            _exportSectionAt   = exportSectionAt;
            // Unset optional callbacks become no-ops or false, so handlers call them without null
            // checks; only _openZoomAt stays nullable, so the stretch button can be disabled.
            _sectionsChangedLight = sectionsChangedLight ?? sectionsChanged;
            _getStopArmed      = getStopArmed ?? (_ => false);
            _setStopArmed      = setStopArmed ?? ((_, __) => { });
            _preRollToEdgeMs   = preRollToEdgeMs ?? (_ => { });
            _sectionActionAt   = sectionActionAt ?? ((_,__) => false);
            _openZoomAt        = openZoomAt;

            Title                 = $"Sections — {tileTitle}";
            Width = 640; Height = 480; MinWidth = 480; MinHeight = 300;
            Background            = BgWin;
            Foreground            = FgCtl;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar         = false;

            var root = new DockPanel { Margin = new Thickness(10) };

            var bottom = BuildBottomBar();
            DockPanel.SetDock(bottom, Dock.Bottom);
            root.Children.Add(bottom);

            // Docked to the bottom after the bottom bar, so the status line sits just above it.
            _status = new TextBlock { Foreground = FgDim, FontSize = 11, Margin = new Thickness(0,4,0,0),
                                      TextWrapping = TextWrapping.Wrap };
            DockPanel.SetDock(_status, Dock.Bottom);
            root.Children.Add(_status);

            // As the last, undocked child of the DockPanel, the scrolling row list fills the
            // remaining space.
            _rows = new StackPanel();
            root.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                                                 Content = _rows });
            Content = root;
            // Dark-button template so native buttons theme correctly (WPF ignores Background on the
            // stock Aero template).
            Resources[typeof(Button)] = BuildDarkButtonStyle();
            FENVETIA.UI.Services.WindowLayoutPersistence.Attach(this, "studio_sections");

            RefreshRows();
        }

        // ── Rows ───────────────────────────────────────────────────────────────────────────────────

        public void RefreshRows()
        {
            // Rows are rebuilt from inside their own click handlers; while this flag is set,
            // events raised by the rebuild neither write names nor move the focus.
            _building = true;
            try
            {
                _rows!.Children.Clear();
                _rows.Children.Add(new TextBlock
                {
                    Text = "Name — type a label for each section.  ‘In’ = set start from playhead  ·  " +
                           "‘Out’ = set end  ·  " +
                           "▶ = jump+play (again = snap+pause · again = continue)  ·  " +
                           "⟳ = loop  ·  ↑↓ = reorder  ·  ✕ = delete  ·  " +
                           "⤢ = stretch into its own resizable window  ·  " +
                           "⏸ tick = play stops DEAD ON that row's In and Out  ·  " +
                           "click the TIME RANGE to fine-adjust: ◀▶ = ±1 ms (Ctrl ±10, Shift ±100), " +
                           "type exact mm:ss.mmm, ⛓ = weld In to previous end, ⇥ = play up to the edge and stop on it",
                    Foreground = FgDim, FontSize = 10, TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0,0,0,6),
                });

                if (_sections.Count == 0)
                {
                    _rows.Children.Add(new TextBlock
                    {
                        Text = "No sections yet.\nUse ＋ Section (or Shift+drag on the waveform) to mark a region,\n" +
                               "then drag its green edges into place.  Name each section here.",
                        Foreground = FgDim, Margin = new Thickness(4,8,4,0), TextWrapping = TextWrapping.Wrap,
                    });
                    // The finally block still clears _building on this early return.
                    return;
                }

                // Every row's handlers capture idx when the row is built, so any change to list
                // order or length must be followed by RefreshRows, or a button will act on
                // whichever mark now sits at that position.
                for (int idx = 0; idx < _sections.Count; idx++)
                    _rows.Children.Add(BuildRow(idx));
            }
            finally { _building = false; }
        }

        private UIElement BuildRow(int idx)
        {
            // sm is the mark object itself, while other handlers read _sections[idx]; the two name
            // the same mark only until the list is reordered without a rebuild.
            var sm = _sections[idx];
            var wrap = new DockPanel { Margin = new Thickness(0,3,0,3) };

            // — tick FIRST so it docks itself to the far LEFT (DockPanel dock order: the first child
            // takes its edge first); the play glyphs then dock at the right
            var armedBox = new CheckBox
            {
                IsChecked           = _getStopArmed(sm),
                VerticalAlignment   = VerticalAlignment.Center,
                Margin              = new Thickness(0,0,4,0),
                Foreground          = FgDim,
                ToolTip             = "⏸ stop-at-point: while ticked, play pauses DEAD ON this section's In and then again on its Out — do the adjustment from that exact position, press play to run on to the next mark.",
            };
            armedBox.Checked   += (_, __) => { if (!_building) { FocusIdx(idx); _setStopArmed(sm, true);  } };
            armedBox.Unchecked += (_, __) => { if (!_building) { FocusIdx(idx); _setStopArmed(sm, false); } };
            DockPanel.SetDock(armedBox, Dock.Left);
            wrap.Children.Add(armedBox);

            var head = new TextBlock
            {
                Text = $"{idx + 1,2}  {FmtRange(sm)}", Width = 116, VerticalAlignment = VerticalAlignment.Center,
                FontFamily = new FontFamily("Consolas"), FontSize = 11, Foreground = FgDim,
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = $"Section {idx + 1}  {FmtRange(sm)}  —  click to open the " +
                          "precision editor (±1 ms nudge, exact typing, weld, edge audition).",
            };
            // DockPanel order: first child takes its edge first (X .. X .. head), remainder = name text.
            head.MouseLeftButtonUp += (_, __) =>
            {
                FocusIdx(idx);
                // Edges are put in order before the editor opens because setIn clamps to [0,
                // EndMs] and setOut to at least StartMs; left as Start 5000 and End 3000, every In
                // edit would be pinned at 3000 or below.
                if (sm.EndMs < sm.StartMs) { var t = sm.StartMs; sm.StartMs = sm.EndMs; sm.EndMs = t; }
                // Only one editor is open at a time: clicking the open row's readout closes it,
                // and clicking another row moves it there.
                _precIdx = _precIdx == idx ? -1 : idx;
                RefreshRows();
            };
            DockPanel.SetDock(head, Dock.Left);
            wrap.Children.Add(head);

            var del = MkBtn("✕", 24, "Delete this section (the mark and its name go with it)");
            del.Click += (_, __) =>
            {
                if (idx < _sections.Count) { _setStopArmed(_sections[idx], false); _sections.RemoveAt(idx); }   // don't leave a tick pointing at a deleted row
                // The open editor follows its mark: it closes if that mark was deleted and moves
                // up one position if the mark sat below the deleted one.
                if (_precIdx == idx) _precIdx = -1; else if (_precIdx > idx) _precIdx--;
                // A deleted looping section would keep playing a range no row shows, so the loop
                // is stopped with the (-1,-1) signal.
                if (_loopIdx == idx) { _loopIdx = -1; _startLoopMs(-1, -1); }
                else if (_loopIdx > idx) { _loopIdx--; AnnounceLoop(); }
                if (_jumpActive == idx) { _jumpActive = -1; _jumpPaused = false; }
                else if (_jumpActive > idx) _jumpActive--;
                if (_focusedIdx > idx) _focusedIdx--;
                // Keeps focus on an existing row; an emptied list leaves -1, which every toolbox
                // button treats as nothing focused.
                if (_focusedIdx >= _sections.Count) _focusedIdx = _sections.Count - 1;
                _sectionsChanged(); RefreshRows();
                _status!.Text = $"Section {idx + 1} deleted.";
            };
            DockPanel.SetDock(del, Dock.Right);
            wrap.Children.Add(del);

            var down = MkBtn("↓", 24, "Move this section down one position");
            down.IsEnabled = idx < _sections.Count - 1;
            down.Click += (_, __) =>
            {
                // Checked again at click time because the list is shared with the tile and may
                // have shrunk since the button was enabled.
                if (idx >= _sections.Count - 1) return;
                FocusIdx(idx + 1);
                // Only references are swapped; each mark keeps its own edges and name.
                var t = _sections[idx]; _sections[idx] = _sections[idx + 1]; _sections[idx + 1] = t;
                _loopIdx = Swapped(_loopIdx, idx, idx + 1); _precIdx = Swapped(_precIdx, idx, idx + 1); _jumpActive = Swapped(_jumpActive, idx, idx + 1);
                AnnounceLoop();
                _sectionsChanged(); RefreshRows();
                _status!.Text = "Section moved down.";
            };
            DockPanel.SetDock(down, Dock.Right);
            wrap.Children.Add(down);

            var up = MkBtn("↑", 24, "Move this section up one position");
            up.IsEnabled = idx > 0;
            up.Click += (_, __) =>
            {
                if (idx <= 0) return;
                FocusIdx(idx - 1);
                var t = _sections[idx]; _sections[idx] = _sections[idx - 1]; _sections[idx - 1] = t;
                _loopIdx = Swapped(_loopIdx, idx, idx - 1); _precIdx = Swapped(_precIdx, idx, idx - 1); _jumpActive = Swapped(_jumpActive, idx, idx - 1);
                AnnounceLoop();
                _sectionsChanged(); RefreshRows();
                _status!.Text = "Section moved up.";
            };
            DockPanel.SetDock(up, Dock.Right);
            wrap.Children.Add(up);

            bool looping = _loopIdx == idx;
            var loop = MkBtn("⟳", 28, looping ? "Stop looping this section" : "Loop this section: play from its start to its end and repeat");
            loop.Foreground = looping ? FgLoop : FgCtl;
            loop.Click += (_, __) =>
            {
                FocusIdx(idx);
                if (_loopIdx == idx)
                {
                    _loopIdx = -1; _startLoopMs(-1, -1);
                    _status!.Text = "Loop stopped.";
                }
                else
                {
                    _loopIdx = idx;
                    // Min/max give a forward range even when the edges are stored reversed, as In
                    // and Out can set them in either order.
                    var s = Math.Min(sm.StartMs, sm.EndMs); var e = Math.Max(sm.StartMs, sm.EndMs);
                    _startLoopMs(s, e); _seekToFileMs(s);        // begin at the section start
                    _status!.Text = $"Looping {(string.IsNullOrWhiteSpace(sm.Name) ? $"S{idx + 1}" : sm.Name)}.";
                }
                RefreshRows();
            };
            DockPanel.SetDock(loop, Dock.Right);
            wrap.Children.Add(loop);

            // — Jump to section start: normal click = SEEK + PLAY (drastic start prep) —
            // click again = SNAP the playhead back on the start and PAUSE dead on it
            // (to gauge the start land + prepare the next adjustment);
            // click again = CONTINUE playing into the section.
            var pausedHere = _jumpPaused && _jumpActive == idx;
            var jump = MkBtn(pausedHere ? "⏸" : "▶", 26,
                pausedHere ? "Paused at section start — click to continue"
                           : "Jump to this section's start and play (again = snap+pause · again = continue)");
            jump.Foreground = _jumpActive == idx ? FgJump : FgCtl;
            jump.Click += (_, __) =>
            {
                FocusIdx(idx);
                var s = Math.Min(sm.StartMs, sm.EndMs);
                if (_jumpActive == idx && !_jumpPaused)
                {
                    _seekToFileMs(s); _jumpPaused = true;            // 2nd click: snap back + PAUSE dead on the start
                }
                else if (_jumpActive == idx && _jumpPaused)
                {
                    _jumpPaused = false;                              // 3rd click: CONTINUE playing
                    // A failure to start the engine is ignored; the row has already left the
                    // paused state either way.
                    try { FENVETIA.UI.Audio.AudioEngineService.I.Play(); } catch { }
                }
                else
                {
                    // Picking a different row starts its cycle over, since the jump state is held
                    // for one index at a time.
                    _jumpActive = idx; _jumpPaused = false;
                    _seekToFileMs(s);                                 // 1st click: snap the playhead to the start…
                    // (no Play() call — the playtop ▶ button is the master control; an
                    //  internal Play() was racing/overriding the user's playtop ▶ click.  Snap-to-section
                    //  still happens via _seekToFileMs above; the user can press any ▶ button to start
                    //  playback without the section's own Play() winning the toggle-toggle.)
                }
                RefreshRows();
                // pausedHere was captured when this row was built, so it still holds the state
                // from before this click. True means this was the continue click; otherwise
                // _jumpPaused, just set, tells the snap click apart from the first click.
                _status!.Text = pausedHere ? "Resumed." : _jumpPaused
                    ? "Snapped to section start (paused)." : $"Playing from {FmtMs(s)}.";
            };
            DockPanel.SetDock(jump, Dock.Right);
            wrap.Children.Add(jump);

            // — stretch into the per-section zoom window (the big waveform with edge-precision + vari-speed) —
            var stretch = MkBtn("⤢", 26, "Stretch this section into its own resizable window — the waveform expands so you can place the In/Out edges precisely.");
            stretch.IsEnabled = _openZoomAt != null;
            stretch.Click += (_, __) => { FocusIdx(idx); _openZoomAt?.Invoke(idx); };
            DockPanel.SetDock(stretch, Dock.Right);
            wrap.Children.Add(stretch);

            var outBtn = MkBtn("Out", 42, "Set this section's OUT point to the current playhead position");
            outBtn.Click += (_, __) =>
            {
                FocusIdx(idx);
                var ph = _getPlayheadFileMs();
                // No clamp here, so Out may land before In. FmtRange, loop and jump read the edges
                // through min/max, and the precision editor swaps them when it opens.
                _sections[idx].EndMs = ph;
                _sectionsChanged(); RefreshRows();
                _status!.Text = $"Out → {FmtMs(ph)}.";
            };
            DockPanel.SetDock(outBtn, Dock.Right);
            wrap.Children.Add(outBtn);

            var inBtn = MkBtn("In", 36, "Set this section's IN point to the current playhead position");
            inBtn.Click += (_, __) =>
            {
                FocusIdx(idx);
                var ph = _getPlayheadFileMs();
                _sections[idx].StartMs = ph;
                _sectionsChanged(); RefreshRows();
                _status!.Text = $"In → {FmtMs(ph)}.";
            };
            DockPanel.SetDock(inBtn, Dock.Right);
            wrap.Children.Add(inBtn);

            var nameBox = new TextBox
            {
                Text      = sm.Name ?? "",
                Height    = 24,
                VerticalContentAlignment = VerticalAlignment.Center,
                ToolTip   = "The name for this section — used as the tile label when exported. Enter to commit. Empty = auto-tag.",
                Margin    = new Thickness(6,0,4,0),
            };
            // Update the model on EVERY keystroke (not only LostFocus) — the waveform's section-strip
            // labels and anything else reading sm.Name must reflect the typed name immediately, and a
            // disposed/renamed tile must not leave a stale name in StudioSettings  (a
            // LostFocus-only commit let the value evaporate whenever the panel was rebuilt before blur.)
            nameBox.TextChanged += (_, __) =>
            {
                if (_building) return;
                // The name is written to the model on every keystroke, but it is saved only on
                // focus loss or Enter.
                if (idx < _sections.Count) _sections[idx].Name = nameBox.Text ?? "";
                if (idx < _sections.Count) head.Text = $"{idx + 1,2}  {FmtRange(_sections[idx])}";
            };
            // Leaving the box or pressing Enter saves the sections through the tile's save.
            nameBox.LostFocus += (_, __) => _sectionsChanged();
            nameBox.PreviewKeyDown += (_, ke) =>
            {
                if (ke.Key == System.Windows.Input.Key.Return)   // ENTER = LEAVE MARK — save instantly, keep the text
                {
                    _sectionsChanged();
                    // Left unhandled, unlike the time boxes, so Enter continues through normal
                    // handling after the save.
                    ke.Handled = false;     // normal handling too (focus/caret behaviour is cosmetic)
                }
            };
            // Any interaction with this row focuses it for the bin toolbox (Dup/Split/Cut/Insert/Save This…).
            nameBox.GotFocus += (_, __) => FocusIdx(idx);
            wrap.Children.Add(nameBox);

            // — precision editor (click the time readout to open): mm:ss.mmm readouts you can TYPE,
            //   +/-1 ms (and ±10 ms / ±100 ms) nudges, a weld button, and an edge-audition that plays
            //   the lead-up to the edge and stops dead on it —
            if (_precIdx == idx)
            {
                // The row and its editor are stacked so the editor sits directly below the row it
                // edits.
                var prec = new StackPanel { Children = { wrap, BuildPrecisionBar(idx, sm, head) } };
                return prec;
            }

            return wrap;
        }

        // ── Precision editor (open by clicking a row's time readout) ───────────────────────────────

        private UIElement BuildPrecisionBar(int idx, AudioTileSettings.SectionMark sm, TextBlock head)
        {
            var bar = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin      = new Thickness(26,0,0,4),
            };

            TextBox MkTime(double initialMs)
            {
                var b = new TextBox
                {
                    Text = Fmt(initialMs), Width = 82, Height = 22,
                    FontFamily = new FontFamily("Consolas"), FontSize = 11,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(2,0,2,0),
                    ToolTip = "Exact position — type mm:ss.mmm (or ss.mmm) and press Enter. " +
                              "Mouse wheel = ±1 ms (Ctrl ±10, Shift ±100).",
                };
                return b;
            }

            TextBox txtIn  = MkTime(sm.StartMs);
            // CONFIRM a manual entry ONLY on Enter / focus-loss — NEVER per keystroke (Fmt's 1 ms rounding
            // means a live TextChanged parse spat back `.300` while the operator was mid-typing the
            // missing leading zero: `.3000` → after the 4 chars → 4 ms → Fmt 1 ms — so what was typed got
            // annihilated on the fly).
            void WireBox(TextBox tb, Action<double> set, Func<double> get)
            {
                tb.LostFocus += (_, __) => Confirm(tb, set, get);
                tb.PreviewKeyDown += (_, ke) =>
                {
                    if (ke.Key == System.Windows.Input.Key.Return)
                    {
                        Confirm(tb, set, get);
                        ke.Handled = true;      // ENTER = confirm in place — NEVER the form's default button
                    }
                };
                // MOUSE WHEEL = ±1 ms instantly (Ctrl ±10, Shift ±100) — the operator's request for
                // nudging a field in place without editing it.
                tb.PreviewMouseWheel += (_, we) =>
                {
                    set(get() + (we.Delta > 0 ? TimeStep() : -TimeStep()));
                    // Reading back through get() shows the clamped value, not the requested one.
                    tb.Text = Fmt(get());
                    // Marked handled so the surrounding ScrollViewer does not also scroll the row
                    // list while a field is nudged.
                    we.Handled = true;
                };
            }
            // Precision nudge step from the current modifiers: Ctrl = ±10 ms, Shift = ±100 ms, else ±1 ms.
            static int TimeStep()
            {
                var m = System.Windows.Input.Keyboard.Modifiers;
                // Shift is tested first, so Ctrl+Shift gives 100 ms.
                return (m & System.Windows.Input.ModifierKeys.Shift) != 0 ? 100 :
                       (m & System.Windows.Input.ModifierKeys.Control) != 0 ? 10 : 1;
            }

            Button MkNudge(Action<double> set, Func<double> get, TextBox tb, int sign)
            {
                var b = MkBtn(sign < 0 ? "◀" : "▶", 24, $"{(sign < 0 ? "−1" : "+1")} ms  (Ctrl = 10 ms, Shift = 100 ms)");
                b.Click += (_, __) =>
                {
                    set(get() + sign * TimeStep());
                    tb.Text = Fmt(get());
                };
                return b;
            }

            var end        = MkTime(sm.EndMs);

            // bounds: In stays within [0, Out], Out stays at or after In.
            Action<double> setIn  = v => { v = Math.Max(0, Math.Min(v, sm.EndMs)); sm.StartMs = v;
                                           // In is clamped to [0, Out]: with Out at 5000, typing
                                           // 6000 stores 5000 and typing -20 stores 0. The light
                                           // saver is used because, per its field, it does no
                                           // ordering or pruning, so idx and sm keep naming the
                                           // same mark while the editor stays open.
                                           head.Text = $"{idx + 1,2}  {FmtRange(sm)}"; _sectionsChangedLight(); };
            // Out has only a lower bound, so In can meet Out (zero length) but neither edge can
            // pass the other through this editor.
            Action<double> setOut = v => { v = Math.Max(sm.StartMs, v); sm.EndMs = v;
                                           head.Text = $"{idx + 1,2}  {FmtRange(sm)}"; _sectionsChangedLight(); };

            // ── in ──
            WireBox(txtIn,  setIn,  () => sm.StartMs);
            WireBox(end,    setOut, () => sm.EndMs);

            bar.Children.Add(new TextBlock { Text = "In", Foreground = FgDim, FontSize = 11,
                                             VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0,0,2,0) });
            bar.Children.Add(MkNudge(setIn, () => sm.StartMs, txtIn, -1));
            bar.Children.Add(txtIn);
            bar.Children.Add(MkNudge(setIn, () => sm.StartMs, txtIn, +1));

            bar.Children.Add(new TextBlock { Text = "Out", Foreground = FgDim, FontSize = 11,
                                             VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10,0,2,0) });
            bar.Children.Add(MkNudge(setOut, () => sm.EndMs, end, -1));
            bar.Children.Add(end);
            bar.Children.Add(MkNudge(setOut, () => sm.EndMs, end, +1));

            var weld = MkBtn("⛓ prev", 56, "WELD: set this In EXACTLY equal to the previous section's end — one shared boundary; no gap, no overlap, no lost material.");
            weld.IsEnabled = idx > 0;
            weld.Margin = new Thickness(10,0,4,0);
            weld.Click += (_, __) =>
            {
                if (idx <= 0) return;
                var prev = _sections[idx - 1];
                // Takes the previous mark's later edge whatever its orientation, then setIn's
                // clamp applies: previous 1000–4000 and this 3000–6000 gives In 4000, but if this
                // Out is 3500 the In stops at 3500.
                setIn(Math.Max(prev.StartMs, prev.EndMs));
                // setIn only refreshes the row readout, so the In box text is rewritten here.
                txtIn.Text = Fmt(sm.StartMs);
                _status!.Text = $"Welded: In = section {idx} end ({Fmt(sm.StartMs)}).";
            };
            bar.Children.Add(weld);

            // ⇥ audition: from (edge − pre-roll) → edge then PAUSE dead on it — stops wiggle
            var lead = MkBtn("⇥In", 44, "EDGE AUDITION: play the ~500 ms leading up to the In and stop DEAD ON it.");
            lead.Click += (_, __) => { _preRollToEdgeMs(sm.StartMs); _status!.Text = $"Auditioning up to In ({Fmt(sm.StartMs)})…"; };
            bar.Children.Add(lead);
            var leadOut = MkBtn("⇥Out", 48, "EDGE AUDITION: play the ~500 ms leading up to the Out and stop DEAD ON it.");
            leadOut.Click += (_, __) => { _preRollToEdgeMs(sm.EndMs); _status!.Text = $"Auditioning up to Out ({Fmt(sm.EndMs)})…"; };
            bar.Children.Add(leadOut);

            return bar;
        }

        // Parse the on-screen text: `.300` → 300 ms, `2:07.300` → 127300 ms, plain seconds `75.3`
        // still works.
        private static bool TryParseMs(string? t, out double ms)
        {
            ms = 0;
            t = (t ?? "").Trim();
            if (t.Length == 0) return false;
            // The last ':' group is seconds (fraction allowed), the one before it minutes, the one
            // before that hours; any earlier groups are ignored. ".300" gives 300, "2:07.300"
            // gives 127300 and "1:02:03.5" gives 3723500.
            var parts = t.Split(':');        // [h:]mm:ss.mmm — any leading groups, then s, then ms
            try
            {
                // Invariant culture makes '.' the decimal point whatever the system locale is.
                double seconds   = double.Parse(parts[^1],   System.Globalization.CultureInfo.InvariantCulture);
                double minutes   = parts.Length >= 2 ? double.Parse(parts[^2], System.Globalization.CultureInfo.InvariantCulture) : 0;
                double hours     = parts.Length >= 3 ? double.Parse(parts[^3], System.Globalization.CultureInfo.InvariantCulture) : 0;
                double totalSec  = hours * 3600 + minutes * 60 + seconds;
                // A negative total is refused, so Confirm leaves the edge unchanged and rewrites
                // the box.
                if (totalSec < 0) return false;
                ms = totalSec * 1000.0;
                return true;
            }
            catch { return false; }
        }

        // ── Bottom bar ─────────────────────────────────────────────────────────────────────────────

        private UIElement BuildBottomBar()
        {
            var wrap = new DockPanel { Margin = new Thickness(0,8,0,0) };

            var left = new StackPanel { Orientation = Orientation.Horizontal };
            var add = MkBtn("＋ Add", 70, "Add a new default section mark (drag its edges into place on the waveform)");
            add.Click += (_, __) =>
            {
                // A new mark starts as a zero-length range at 0.
                _sections.Add(new AudioTileSettings.SectionMark { StartMs = 0, EndMs = 0, Name = "", Colour = "" });
                _focusedIdx = _sections.Count - 1;   // just added = focused, so the Box row Dup/Split/✂/+→ act on it straight away
                _sectionsChanged(); RefreshRows();
                _status!.Text = "New section added — drag its edges on the waveform to place it.";
            };
            left.Children.Add(add);

            // Dup / Split ▶ / ✂ Cut / +→Start / +→End are the page-bin toolbox,
            // the only things the old modal Save Track Sections boxes did that the live form did not.
            // They act on the FOCUSED section (the row you last clicked/stepped through) because the
            // dialog only exists while a tile's form is open, so siblings are reached by selecting
            // their rows, not via a "current tile" concept that no longer fits.
            var dup = MkBtn("Dup", 50, "Duplicate the focused section (the one you last interacted with) and insert the copy after it");
            dup.Click += (_, __) =>
            {
                int i = _focusedIdx;
                if (i < 0 || i >= _sections.Count) { _status!.Text = "Dup: click any section row first to focus it."; return; }
                var s = _sections[i];
                // A new mark object, so later edits to either copy leave the other alone; a blank
                // name stays blank rather than becoming " (copy)".
                var copy = new AudioTileSettings.SectionMark
                {
                    StartMs = s.StartMs, EndMs = s.EndMs,
                    Name    = string.IsNullOrWhiteSpace(s.Name) ? "" : $"{s.Name} (copy)",
                    Colour  = s.Colour,
                };
                _sections.Insert(i + 1, copy);
                _focusedIdx = i + 1;
                _sectionsChanged(); RefreshRows();
                _status!.Text = $"Section {i + 1} duplicated as section {i + 2}.";
            };
            left.Children.Add(dup);

            var split = MkBtn("Split ▶", 66, "Split the focused section at the current playhead position into two adjacent sections");
            split.Click += (_, __) =>
            {
                int i = _focusedIdx;
                if (i < 0 || i >= _sections.Count) { _status!.Text = "Split: click any section row first to focus it."; return; }
                double ph = _getPlayheadFileMs();
                var s = _sections[i];
                double lo = Math.Min(s.StartMs, s.EndMs), hi = Math.Max(s.StartMs, s.EndMs);
                // The playhead must lie more than 50 ms inside both edges, so neither half can be
                // 50 ms or shorter: for 1000–3000, 1050 is refused and 1051 gives 1000–1051 and
                // 1051–3000.
                if (ph <= lo + 50 || ph >= hi - 50)
                {
                    _status!.Text = $"Split: playhead ({FmtMs(ph)}) is not inside section {i + 1} ({FmtMs(lo)}–{FmtMs(hi)}).";
                    return;
                }
                string baseName = (s.Name ?? "").Trim();
                // Both halves are built from lo and hi, so a section stored with reversed edges
                // comes out as two forward sections; a blank name stays blank rather than becoming
                // "A" or "B".
                var firstHalf = new AudioTileSettings.SectionMark
                    { StartMs = lo, EndMs = ph, Name = string.IsNullOrWhiteSpace(baseName) ? "" : $"{baseName} A", Colour = s.Colour };
                var secondHalf = new AudioTileSettings.SectionMark
                    { StartMs = ph, EndMs = hi, Name = string.IsNullOrWhiteSpace(baseName) ? "" : $"{baseName} B", Colour = s.Colour };
                // Replacing and then inserting keeps the halves adjacent and in time order at
                // positions i and i+1.
                _sections[i] = firstHalf; _sections.Insert(i + 1, secondHalf);
                _focusedIdx = i;                                     // the LEFT half stays focused — immediate Split again keeps subdividing it
                _sectionsChanged(); RefreshRows();
                _status!.Text = $"Section {i + 1} split at {FmtMs(ph)}.";
            };
            left.Children.Add(split);

            var cut = MkBtn("✂ Cut", 58, "CUT: render this track WITHOUT the focused section's [In,Out] — the two remaining parts are joined with a 10 ms equal-power crossfade — as a NEW tile. The source tile is untouched.");
            cut.Margin = new Thickness(10,0,4,0);
            cut.Click += (_, __) => DoBin(0, "Cut");
            left.Children.Add(cut);

            var intoStart = MkBtn("+→Start", 62, "INSERT: graft the focused section's audio onto the BEGINNING of this track (crossfaded) and render as a NEW tile. The source tile is untouched.");
            intoStart.Click += (_, __) => DoBin(1, "Insert-at-start");
            left.Children.Add(intoStart);

            var intoEnd = MkBtn("+→End", 58, "INSERT: graft the focused section's audio onto the END of this track (crossfaded) and render as a NEW tile. The source tile is untouched.");
            intoEnd.Click += (_, __) => DoBin(2, "Insert-at-end");
            left.Children.Add(intoEnd);

            DockPanel.SetDock(left, Dock.Left);
            wrap.Children.Add(left);

            var right = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };

            var exportOne = MkBtn("Save This", 74, "Export the focused section to a new tile on the page (5 ms anti-glitch fade applied)");
            exportOne.Click += (_, __) =>
            {
                int i = _focusedIdx;
                if (i < 0 || i >= _sections.Count) { _status!.Text = "Save This: click any section row first to focus it."; return; }
                bool ok;
                // An exception from the export callback is reported as an ordinary failure.
                try   { ok = _exportSectionAt(i); }
                catch { ok = false; }
                _status!.Text = ok ? $"Section {i + 1} '{(_sections[i].Name.Trim().Length > 0 ? _sections[i].Name : $"S{i + 1}")}' saved as a new tile."
                                   : "Export failed — check the log (page may be full, or no page is connected).";
            };
            right.Children.Add(exportOne);

            var exportAll = MkBtn("Save All", 68, "Export ALL sections as new tiles (same as the main 'Save Sections' button)");
            exportAll.Click += (_, __) =>
            {
                if (_sections.Count == 0) { _status!.Text = "No sections to save."; return; }
                int done = 0, failed = 0;
                // Goes through every index even after a failure and counts failures, with an
                // exception counting as one.
                for (int i = 0; i < _sections.Count; i++)
                    try { if (_exportSectionAt(i)) done++; else failed++; } catch { failed++; }
                _status!.Text = failed == 0 ? $"{done} section(s) saved as new tiles." : $"{done} saved, {failed} failed — check the log.";
            };
            right.Children.Add(exportAll);

            var close = MkBtn("Close", 58, "Close this window (sections are already saved in the tile settings)");
            close.Margin = new Thickness(12,0,0,0);
            close.Click += (_, __) => Close();
            right.Children.Add(close);

            wrap.Children.Add(right);
            return wrap;
        }

        // ── Helpers ────────────────────────────────────────────────────────────────────────────────

        /// <summary>WPF's stock Aero button template ignores our Background/Foreground — the layout
        /// chrome (Save All / Save This / Close / X-Y nudges / file-layout buttons) ignored every
        /// studio colour the operator set, so those buttons stayed greyish-white while the tile
        /// buttons darkened.</summary>
        private static Style BuildDarkButtonStyle()
        {
            var tpl = new ControlTemplate(typeof(Button));
            // The border is named "bd" so the hover, pressed and disabled triggers can set its
            // background by name.
            var bd  = new FrameworkElementFactory(typeof(Border), "bd");
            bd.SetValue(Border.BackgroundProperty,     new TemplateBindingExtension(Control.BackgroundProperty));
            bd.SetValue(Border.BorderBrushProperty,    new TemplateBindingExtension(Control.BorderBrushProperty));
            bd.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            bd.SetValue(Border.CornerRadiusProperty,   new CornerRadius(2));
            bd.SetValue(UIElement.SnapsToDevicePixelsProperty, true);
            var cp  = new FrameworkElementFactory(typeof(ContentPresenter));
            cp.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            cp.SetValue(FrameworkElement.VerticalAlignmentProperty,   VerticalAlignment.Center);
            cp.SetValue(FrameworkElement.MarginProperty, new Thickness(2,0,2,0));
            bd.AppendChild(cp);
            tpl.VisualTree = bd;

            var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            hover.Setters.Add(new Setter(Border.BackgroundProperty, FENVETIA.UI.Controls.StudioTheme.Get("Kt.Btn.FaceHover", "#26303C"), "bd"));
            tpl.Triggers.Add(hover);
            var press = new Trigger { Property = System.Windows.Controls.Primitives.ButtonBase.IsPressedProperty, Value = true };
            press.Setters.Add(new Setter(Border.BackgroundProperty, FENVETIA.UI.Controls.StudioTheme.Get("Kt.Btn.FacePressed", "#161C24"), "bd"));
            tpl.Triggers.Add(press);
            var dis = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
            dis.Setters.Add(new Setter(Border.BackgroundProperty, FENVETIA.UI.Controls.StudioTheme.Get("Kt.Btn.DisabledBg", "#171C24"), "bd"));
            dis.Setters.Add(new Setter(Control.ForegroundProperty, FENVETIA.UI.Controls.StudioTheme.Get("Kt.Btn.DisabledFg", "#55636E")));
            dis.Setters.Add(new Setter(Border.BorderBrushProperty,  FENVETIA.UI.Controls.StudioTheme.Get("Kt.Btn.DisabledBorder", "#232A34"), "bd"));
            tpl.Triggers.Add(dis);

            var style = new Style(typeof(Button));
            style.Setters.Add(new Setter(Control.BackgroundProperty,  FENVETIA.UI.Controls.StudioTheme.BtnFace));
            style.Setters.Add(new Setter(Control.ForegroundProperty,  FENVETIA.UI.Controls.StudioTheme.BtnFg));
            style.Setters.Add(new Setter(Control.BorderBrushProperty, FENVETIA.UI.Controls.StudioTheme.BtnBorder));
            style.Setters.Add(new Setter(Control.TemplateProperty,    tpl));
            return style;
        }

        private Button MkBtn(string text, double w, string tip)
        {
            // These local values take precedence over the window's implicit style setters; the
            // template binds Background and BorderBrush, so they show.
            var b = new Button
            {
                Content = text, Width = w, Height = 26, Margin = new Thickness(0,0,4,0),
                Background = BgCtl, Foreground = FgCtl, BorderBrush = BdrCtl,
                ToolTip = tip,
            };
            return b;
        }

        private static string Fmt(double ms)
        {
            // Negative values display as 00:00.000.
            if (ms < 0) ms = 0;
            var ts = TimeSpan.FromMilliseconds(ms);
            // Minutes are total minutes, so 75 minutes shows as 75:00.000 rather than wrapping
            // into hours, and TryParseMs reads that form back as 75 minutes. Any sub-millisecond
            // remainder is not shown.
            return $"{(int)ts.TotalMinutes:00}:{ts.Seconds:00}.{ts.Milliseconds:000}";
        }
        private static string FmtMs(double ms) => Fmt(ms);

        private static string FmtRange(AudioTileSettings.SectionMark sm)
        {
            double lo = Math.Min(sm.StartMs, sm.EndMs), hi = Math.Max(sm.StartMs, sm.EndMs);
            return $"{Fmt(lo)}–{Fmt(hi)}";
        }

        /// <summary>Apply a typed/nudged value: called on commit (Enter / LostFocus) — NEVER per
        /// keystroke — and writes the formatted result back in the box.</summary>
        internal static void Confirm(TextBox tb, Action<double> set, Func<double> get)
        {
            // Unparseable or refused text leaves the value as it was and the box reverts to it, so
            // a typing slip never moves an edge.
            if (TryParseMs(tb.Text, out var v)) set(v);
            tb.Text = Fmt(get());
        }

        /// <summary>Mark a row as the focused section — the page-bin toolbox (Dup/Split/✂/+→/Save This)
        /// acts on whichever row was interacted with last.  Called by every row-level control's event.</summary>
        private void FocusIdx(int idx)
        {
            // Ignored during a rebuild, so focus only moves on a real interaction.
            if (!_building) _focusedIdx = idx;
        }

        private static int Swapped(int v, int a, int b) => v == a ? b : v == b ? a : v;

        /// <summary>The tile keeps its own index of the looped section, found from the edges, so
        /// it is told again when rows shift.</summary>
        private void AnnounceLoop()
        {
            if (_loopIdx < 0) return;
            var m = _sections[_loopIdx];
            _startLoopMs(Math.Min(m.StartMs, m.EndMs), Math.Max(m.StartMs, m.EndMs));
        }

        /// <summary>Run a page-bin operation on the focused section.  Mode: 0=Cut, 1=Insert-at-start,
        /// 2=Insert-at-end.  Renders a NEW tile on the page (the source tile is never modified).</summary>
        private void DoBin(int mode, string verb)
        {
            int i = _focusedIdx;
            if (i < 0 || i >= _sections.Count) { _status!.Text = $"{verb}: click any section row first to focus it."; return; }
            bool ok;
            try   { ok = _sectionActionAt(i, mode); }
            catch { ok = false; }
            // Count is checked again because the render callback has run against the shared list
            // before the name is read.
            string nm = _sections.Count > i && !string.IsNullOrWhiteSpace(_sections[i].Name) ? _sections[i].Name : $"S{i + 1}";
            _status!.Text = ok ? $"Rendered {verb} of '{nm}' as a NEW tile (source untouched)." : $"{verb} failed — check the log (page full / no page connected?).";
        }
    }
}
