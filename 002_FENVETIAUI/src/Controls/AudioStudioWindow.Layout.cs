/*
 * Arranges the Studio's panel blocks into rows of six equal grid columns from a packed layout
 * model, and lets the user edit and save that arrangement through a dialog. It also opens a single
 * non-modal help window and shows or hides visualizer bars from toggle buttons, redrawing and
 * saving the layout as needed. BuildWaveformPeaks reads the media file once and fills per-column
 * min/max arrays for up to two channels. The timing properties turn the trim text boxes and
 * audition state into the start and length of the played slice, which FileToRender uses to map
 * file offsets to render positions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using FENVETIA.UI.Services;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using FENVETIA.Core.Utils;

namespace FENVETIA.UI.Controls
{
    /// <summary>
    /// Sound Studio — edits ONE WAV PLAYER tile's trimmed recording in its own window.
    /// </summary>
    public partial class AudioStudioWindow : Window
    {
        /// <summary>
        /// Builds one Grid per packed row, each with six equal star columns. Cells are placed left
        /// to right at a running column index and span cell.Thirds columns. For example, a row with
        /// cells of Thirds 2 and 4 places the first at column 0 spanning 2 and the second at column
        /// 2 spanning 4. A cell holding several blocks stacks them vertically in a new StackPanel.
        /// </summary>
        private void ApplyBlockLayout(FENVETIA.UI.Services.StudioLayoutService.LayoutModel model)
        {
            if (!_blocksReady) return; // extraction failed (raw-XAML fallback) → stay classic
            // A WPF element can have only one parent, so each block is first detached from
            // whatever panel holds it. This includes StackPanels made by an earlier apply. Without
            // it, re-adding a block below would throw.
            foreach (var b in _blk.Values)
                if (b.Parent is System.Windows.Controls.Panel p) p.Children.Remove(b);
            SectionsHost.Children.Clear();
            foreach (var row in FENVETIA.UI.Services.StudioLayoutService.Pack(model))
            {
                var grid = new System.Windows.Controls.Grid { Margin = new System.Windows.Thickness(0, 0, 0, 2) };
                for (int i = 0; i < 6; i++)
                    grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition
                    { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
                int col = 0;
                foreach (var cell in row)
                {
                    System.Windows.FrameworkElement el;
                    // A single-block cell uses the block element directly; only multi-block cells
                    // get a wrapper StackPanel.
                    if (cell.Blocks.Count == 1)
                        el = _blk[cell.Blocks[0]];
                    else
                    {
                        var stack = new System.Windows.Controls.StackPanel();
                        foreach (var n in cell.Blocks) stack.Children.Add(_blk[n]);
                        el = stack;
                    }
                    // Heights are set per cell before placement, so a cell without Half restores
                    // full height after an earlier halving.
                    ApplyHalfHeights(cell);
                    System.Windows.Controls.Grid.SetColumn(el, col);
                    System.Windows.Controls.Grid.SetColumnSpan(el, cell.Thirds);
                    grid.Children.Add(el);
                    col += cell.Thirds;
                }
                SectionsHost.Children.Add(grid);
            }
        }

        /// <summary>Half-row size = that block's ORIGINAL Height ÷ 2, always read from the
        /// stored ORIGINAL — never from the canvas's CURRENT (possibly already-halved)
        /// geometry, or repeated apply/restore would shrink it every time.</summary>
        private void ApplyHalfHeights(FENVETIA.UI.Services.StudioLayoutService.LayoutCell cell)
        {
            // Only names with a stored original height are resized. "B6" sets LimiterCanvas and
            // every other name sets PhaseCanvas. For example, an original of 200 gives 100 when
            // the cell is Half and 200 again when it is not.
            foreach (var n in cell.Blocks)
                if (_blkOrigH.TryGetValue(n, out var orig))
                    (n == "B6" ? (FrameworkElement)LimiterCanvas : PhaseCanvas).Height = cell.Half ? orig / 2 : orig;
        }

        private void BtnLayout_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Without extracted blocks there is nothing to rearrange, so the editor is not opened
            // at all.
            if (!_blocksReady) { Logger.Log("[StudioLayout] editor unavailable — block extraction had failed (classic layout)."); return; }
            // The dialog is seeded with the currently stored layout.
            var w = new FENVETIA.UI.Dialogs.StudioLayoutWindow(FENVETIA.UI.Services.StudioLayoutService.Load()) { Owner = this };
            // A cancelled dialog or a null result leaves both the stored and the on-screen layout
            // unchanged.
            if (w.ShowDialog() != true || w.ResultModel == null) return;
            FENVETIA.UI.Services.StudioLayoutService.Save(w.ResultModel);
            // The layout is re-read after saving, so what is shown matches what Load returns from
            // storage rather than the dialog's in-memory model.
            ApplyBlockLayout(FENVETIA.UI.Services.StudioLayoutService.Load()); // re-pack + redraw now
            // The blocks may have new sizes after re-packing, so the wave and curves are redrawn;
            // drawing errors are ignored so the layout change still stands.
            try { RenderWave(); RenderCurves(); } catch { }
            Logger.Log("[StudioLayout] new arrangement applied live.");
        }

        // ---------------- NON-MODAL HELP ----------------

        /// <summary>Open the Studio help as a NON-MODAL window: it stays open while the user
        /// keeps working. Single instance — clicking ? while it's already up just brings it
        /// forward, so rapid clicks can't stack copies.</summary>
        private void BtnHelp_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (_helpWin != null)
            {
                // Activation errors are swallowed and no second window is created.
                try { _helpWin.Activate(); } catch { }
                return;
            }
            var panel = new StackPanel { Margin = new Thickness(16) };
            panel.Children.Add(new TextBlock
            {
                Text = "Sound Studio — Help", FontSize = 18, FontWeight = FontWeights.Bold,
                Foreground = Tb("Kt.TextFg", "#E6EDF3")
            });
            Para(panel, "This window is NON-MODAL: it stays open beside the Studio and never freezes it. Keep it open while you work — play, drag and edit with it on screen. A modal box (like an error dialog) is the opposite: it blocks everything until you close it.");

            Head(panel, "What the Studio is for");
            Para(panel, "It edits ONE tile's recording. Nothing you hear is committed until you press Apply (commit, stay open) or Save (commit, close). Cancel restores the original sound. Every change is re-rendered on each Audition, so you always hear the real result.");

            Head(panel, "Top bar: Layout · ? Help");
            Para(panel, "⚙ Layout rearranges the panels (visualisers paired with their controls). ? Help opens this sheet. Both are safe to explore — neither changes your audio.");

            Head(panel, "Meters, Presets, EQ, Limiter, Compressor, Phase");
            Para(panel, "OUTPUT METERS / PHASE SCOPE / LIMITER CURVE / PARAMETRIC EQ / COMPRESSOR are live displays of the sound as you shape it — they show, they don't save. PRESETS (Save / Save As / Delete) store a whole set of Studio settings you can recall later.");

            Head(panel, "Transport (the play bar)");
            Para(panel, "▶ play · ❘❘ pause · ■ stop · ⏮\uFE0E ⏭\uFE0E jump to start/end · ◄◄ ▶▶ nudge. The Position readout shows  elapsed / total  and the time remaining. Clicking in the MIDDLE of the waveform seeks there; clicking a green section EDGE grabs it to drag.");

            Head(panel, "WAVEFORM & TIMELINE — Sections (the unconventional part)");
            Para(panel, "A “section” is a named region of this recording that you can save as its own new tile. The green shaded block on the wave is a section; its label (S1, S2…) sits at its start.");
            Para(panel, "MARK A SECTION — three ways: (1) Shift+drag directly across the wave. (2) ＋ Section drops a default block you then drag into place by its green edges. (3) MARK WHILE PLAYING: press ▶, open ✎ Manage, and on a row press In when the part begins and Out when it ends — each stamps the playhead's exact position.");
            Para(panel, "− Last removes the most recent section. Save Sections exports EVERY section as a new tile. If there are NO sections, it does nothing and says so — mark one first.");

            Head(panel, "✎ Manage — the Sections window");
            Para(panel, "Opens a non-modal list, one row per section. Per row: type a NAME (it becomes the tile's name on export) · In / Out stamp start/end from the playhead · ▶ jump+play (press again to snap+pause on the start, again to continue) · ⟳ loop the section · ↑↓ reorder · ✕ delete. Bottom bar: ＋ Add · Dup · Split at playhead · Save This / Save All.");

            Head(panel, "Precise editing (click the time range on a row)");
            Para(panel, "Dragging is never sample-exact — on a long file one pixel is a fraction of a second. Click a row's time range to open the precision bar: type an exact mm:ss.mmm, or nudge with ◀ ▶ (±1 ms; Ctrl ±10; Shift ±100; mouse-wheel too). ⛓ prev WELDS this section's start onto the previous section's end — one shared boundary, so there is NO gap and NO overlap between them (a gap loses audio; an overlap repeats it). ⇥In / ⇥Out play the half-second up to an edge and stop dead on it, so you can trim by ear.");

            Head(panel, "Stop-at-point (the ⏸ tick on a row)");
            Para(panel, "Tick it and, during play, the transport pauses DEAD ON that section's In and again on its Out — make your adjustment from that exact spot, then press play to run on to the next mark.");

            Head(panel, "Cut / Insert (bottom of ✎ Manage)");
            Para(panel, "✂ Cut renders this track WITHOUT the focused section (the two halves joined with a click-free crossfade). +→Start / +→End graft the section onto the front / back. ALL of these create a NEW tile — your original tile is never changed.");

            Head(panel, "Where do saved sections go?");
            Para(panel, "Each becomes a new WAV tile on the WAV page. If the current page is full Kolate now finds the next page with room automatically (or makes one) — you should never see “no more pages”. Sections themselves are remembered with the tile, so you can reopen and re-save them later.");

            Head(panel, "The three commit buttons — don't lose work");
            Para(panel, "Apply = keep changes, stay open. Save = keep changes, close. Cancel = discard and close. Saved sections are already written as tiles, so Cancel does NOT undo a Save Sections.");

            // Wrapping the sheet in a ScrollViewer keeps the long help text readable inside the
            // window's fixed and minimum sizes.
            var sv = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            _helpWin = new Window
            {
                Title = "Sound Studio — Help",
                Width = 560, Height = 640, MinWidth = 380, MinHeight = 300,
                Background = Tb("Kt.Surface", "#262C33"),
                Owner = this, ShowInTaskbar = false,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Content = sv
            };
            // Clearing the field on close lets the next click build a fresh window. Otherwise the
            // check above would keep activating a closed window and help could never reopen.
            _helpWin.Closed += (_, __) => _helpWin = null;
            // Position persistence uses the key "studio_help"; a failure here is ignored so the
            // help still opens.
            try { FENVETIA.UI.Services.WindowLayoutPersistence.Attach(_helpWin, "studio_help"); } catch { }
            // Show, not ShowDialog, returns at once, so the Studio stays usable while help is
            // open.
            _helpWin.Show();
        }

        // Help sheet lines: a bold heading or a wrapped paragraph, added to the panel.
        private void Head(StackPanel panel, string t) => new HelpBuilder { panel = panel, owner = this }.AddHeading(t);
        /// <summary>
        /// Each line gets a new HelpBuilder bound to the given panel and this window, so no builder
        /// state carries from one line to the next.
        /// </summary>
        private void Para(StackPanel panel, string t) => new HelpBuilder { panel = panel, owner = this }.AddLine(t);

        /// <summary>Generic show/hide for the visualizer bars (▾/▸ toggle).
        /// Reads the target's x:Name from the Tag.</summary>
        private void Viz_Toggle(object sender, RoutedEventArgs e)
        {
            if (sender is not System.Windows.Controls.Primitives.ToggleButton tb) return;
            // A missing Tag becomes an empty name; if no element is found, the toggle does
            // nothing.
            var target = FindName(tb.Tag as string ?? "") as FrameworkElement; if (target == null) return;
            bool open = tb.IsChecked == true;
            target.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
            tb.Content = open ? "▾" : "▸";
            // Redrawing happens only when a bar opens; drawing errors are ignored so the
            // visibility change still stands.
            if (open) { try { RenderWave(); RenderCurves(); } catch { } }
            if (_layoutRestored) SaveLayout(); // persist only after the replay has run
        }

        /// <summary>Builds min/max peaks per column. Samples are interleaved, so sample i
        /// belongs to channel (i%C); column = frame*1000/total. Mono keeps the single path;
        /// the second channel's peaks are filled only when C >= 2.</summary>
        private void BuildWaveformPeaks()
        {
            // Everything is reset first, so any early return or failure leaves no peaks and a
            // channel count of 1.
            _peakMin = null; _peakMax = null; _peakMinR = null; _peakMaxR = null; _waveChannels = 1;
            try
            {
                if (string.IsNullOrWhiteSpace(_mediaPath) || !File.Exists(_mediaPath)) return;
                using var r = new AudioFileReader(FENVETIA.Core.Security.MediaVault.PlainPath(_mediaPath));
                int ch = Math.Max(1, r.WaveFormat.Channels);
                // AudioFileReader delivers 32-bit float samples, so bytes divided by 4 gives the
                // sample count and dividing by the channel count gives frames. For example, a
                // 4,000,000-byte stereo stream gives 1,000,000 samples and 500,000 frames.
                long total = r.Length / 4 / ch;
                if (total <= 0) return;
                var mn = new float[WaveColumns]; var mx = new float[WaveColumns];
                // Starting min at 1 and max at -1 lets the first sample set both values. Columns
                // that get no sample stay inverted and are zeroed below.
                for (int i = 0; i < WaveColumns; i++) { mn[i] = 1f; mx[i] = -1f; }
                float[]? mnR = ch >= 2 ? new float[WaveColumns] : null; float[]? mxR = ch >= 2 ? new float[WaveColumns] : null;
                if (mnR != null) { for (int i = 0; i < WaveColumns; i++) { mnR[i] = 1f; mxR![i] = -1f; } }
                // The buffer holds at least 4096 samples, or 1024 frames when there are more than
                // four channels.
                var buf = new float[Math.Max(4096, ch * 1024)]; long idx = 0; int read;
                while ((read = r.Read(buf, 0, buf.Length)) > 0)
                {
                    for (int i = 0; i < read; i++)
                    {
                        long abs = idx + i;
                        // The column is the frame index scaled to WaveColumns. With 500,000 frames
                        // and WaveColumns at 1000, frame 250,000 maps to column 500.
                        int col = (int)((abs / ch) * WaveColumns / total);
                        // This guards against reading more samples than Length predicted, which
                        // would otherwise index past the arrays.
                        if (col >= WaveColumns) col = WaveColumns - 1;
                        float s = buf[i];
                        if (ch >= 2)
                        {
                            // For three or more channels, only channels 0 and 1 feed the peaks and
                            // the rest are skipped.
                            long channel = abs % ch;
                            if (channel == 0) { if (s < mn[col]) mn[col] = s; if (s > mx[col]) mx[col] = s; }
                            else if (channel == 1) { if (s < mnR![col]) mnR[col] = s; if (s > mxR![col]) mxR[col] = s; }
                        }
                        else { if (s < mn[col]) mn[col] = s; if (s > mx[col]) mx[col] = s; }
                    }
                    idx += read;
                }
                // Inverted columns received no samples and are drawn as silence (0, 0).
                for (int i = 0; i < WaveColumns; i++) { if (mn[i] > mx[i]) { mn[i] = 0f; mx[i] = 0f; } if (mnR != null && mnR[i] > mxR![i]) { mnR[i] = 0f; mxR![i] = 0f; } }
                // Fields are published together only after a complete read, so a failure never
                // leaves half-filled arrays.
                _peakMin = mn; _peakMax = mx; _peakMinR = mnR; _peakMaxR = mxR; _waveChannels = ch;
            }
            catch (Exception ex) { Logger.Log("[Studio] Waveform build failed: " + ex.Message); }
        }

        // ---------------- STATE ----------------

        private double FileSeconds => _mediaDurationMs <= 0 ? 0 : _mediaDurationMs / 1000.0;
        /// <summary>
        /// A negative start value is floored to 0 before converting milliseconds to seconds.
        /// </summary>
        private double TrimStartSec => Math.Max(0, ParseInt(TTrimStart.Text)) / 1000.0;
        /// <summary>
        /// The absolute value is used, so "-1500" and "1500" both trim 1.5 s from the end.
        /// </summary>
        private double TrimEndSec => Math.Abs(ParseIntSigned(TTrimEnd.Text)) / 1000.0;
        /// <summary>
        /// For example, a 10 s file with a start trim of 2000 and an end trim of -1500 gives 6.5 s.
        /// Trims longer than the file give 0.
        /// </summary>
        private double PlayableSeconds => Math.Max(0, FileSeconds - TrimStartSec - TrimEndSec);

        /// <summary>
        /// Start of the slice that position readouts, the slider range and seeks are
        /// measured from.
        /// </summary>
        private double RenderStartSec
        {
            get
            {
                if (!_auditionStarted)
                    // NOT auditioning. If a section scope is active, its slice START is the
                    // reference, so a section reads 0:00 at its start. Plain sessions stay 0.
                    return TglSectionScope?.IsChecked == true && _scopeTrimStartMs.HasValue
                        ? _scopeTrimStartMs.Value / 1000.0
                        : 0;
                return _renderStartSec;           // what was actually rendered
            }
        }
        /// <summary>
        /// While auditioning, the length actually rendered is used; otherwise the trimmed playable
        /// length. FileToRender clamps to this value. With a start of 2 s and a length of 6.5 s,
        /// file time 1 s maps to 0, 5 s to 3, and 12 s to 6.5.
        /// </summary>
        private double RenderLenSec => _auditionStarted ? _renderLenSec : PlayableSeconds;

        /// <summary>File offset → position within the render, clamped to the slice.</summary>
        private double FileToRender(double fileSec) =>
            Math.Max(0, Math.Min(RenderLenSec, fileSec - RenderStartSec));
    }
}
