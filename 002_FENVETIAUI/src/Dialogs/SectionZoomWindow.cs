/*
 * Edits one section's In and Out times in place, at millisecond resolution, over a zoomed waveform
 * of the section plus a selectable context margin. Typed or nudged times, edge drags and the
 * set-from-playhead buttons all write straight to the shared section object. They keep Out at
 * least 1 ms after In and inside the media duration, then go through CommitAndReframe, which
 * refreshes the boxes, recomputes the window, re-reads peaks from the audio file and fires the
 * onChanged callback. A drag in progress only redraws from cached peaks and commits on mouse
 * release. A dispatcher timer moves a playhead line from the supplied position callback, and the
 * loop state is reported to the caller and switched off when the window closes.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Media;
using System.Windows.Input;
using FENVETIA.Core.Models;
using FENVETIA.Core.Services;
using FENVETIA.UI.Services;
using FENVETIA.UI.Dialogs;
using FENVETIA.UI.Controls;
using FENVETIA.Core.Utils;
using FENVETIA.Core.Security;
using NAudio.Wave;
using WpfColor = System.Windows.Media.Color;
using WpfBrushes = System.Windows.Media.Brushes;

namespace FENVETIA.UI.Dialogs
{
    /// <summary>
    /// Zoomed-in view of one section with millisecond-exact In/Out editing.
    /// <para>
    /// Millisecond accuracy needs the waveform drawn with real detail, so this paints the actual
    /// peaks of the section over a padded window. Two ways to set a boundary:
    /// </para>
    /// <list type="bullet">
    ///   <item>Drag the bright In (left) or Out (right) edge on the canvas.</item>
    ///   <item>Type a time into the In/Out boxes (mm:ss.mmm, ss.mmm or plain ms) or nudge it. Ctrl
    ///         adds x10, Shift x100. Little steps, so exactness is achievable.</item>
    /// </list>
    /// <para>
    /// Boundaries carry no snap/assist — a section edge stays wherever it is dropped. The cursor
    /// line (when playing) is a live position marker, not an edit target.
    /// </para>
    /// </summary>
    public sealed class SectionZoomWindow : Window
    {
        /// <summary>
        /// The section being edited; its StartMs/EndMs are assigned directly by every edit path,
        /// with no copy kept here.
        /// </summary>
        private readonly AudioTileSettings.SectionMark _section;
        private readonly string _mediaPath;
        /// <summary>
        /// Upper bound for every clamp; falls back to the section's larger edge when the caller
        /// passes zero or less.
        /// </summary>
        private readonly double _mediaDurationMs;
        /// <summary>
        /// Read on each UpdateInfo, so a bit changed elsewhere shows up on the next redraw rather
        /// than being fixed at open.
        /// </summary>
        private readonly Func<double> _startBitSec;
        private readonly Func<double> _endBitSec;
        private readonly Action _onChanged;
        /// <summary>
        /// Optional callbacks; when null the matching buttons do nothing and the playhead line
        /// stays hidden.
        /// </summary>
        private readonly Func<double>? _getPlayheadFileMs;
        private readonly Action<double>? _preRollToEdgeMs;
        private readonly Action<double, double>? _playRegionMs;
        private readonly Action<bool>? _loopRegion;

        /// <summary>
        /// Visible time span in file milliseconds, set only by RecomputeWindow: the section edges
        /// widened by the margin, clipped to 0 and the media duration.
        /// </summary>
        private double _winStartMs;
        private double _winEndMs;
        /// <summary>
        /// Margin in seconds; 0.5 matches the combo's initial index 2.
        /// </summary>
        private double _marginSec = 0.5;
        /// <summary>
        /// Per-column min/max sample values for the mono or left channel, one entry per drawn
        /// column.
        /// </summary>
        private float[] _pMin = Array.Empty<float>();
        private float[] _pMax = Array.Empty<float>();
        /// <summary>
        /// Right-channel envelope, non-null only after a completed build from a file with two or
        /// more channels.
        /// </summary>
        private float[]? _pMinR;
        private float[]? _pMaxR;
        private int _ch = 1;
        /// <summary>
        /// Which edge the mouse is dragging: -1 none, 0 In, 1 Out.
        /// </summary>
        private int _drag = -1;
        /// <summary>
        /// Set while SetBoxesFromModel writes the boxes, so CommitBox and the margin handler ignore
        /// the events raised while it is set.
        /// </summary>
        private bool _building;
        /// <summary>
        /// Local loop flag, passed to the caller through _loopRegion on every toggle and cleared on
        /// close.
        /// </summary>
        private bool _looping;

        private Button? _loopBtn;
        private readonly Canvas _canvas;
        private readonly TextBox _inBox;
        private readonly TextBox _outBox;
        private readonly ComboBox _cmbMargin;
        private readonly TextBlock _info;
        /// <summary>
        /// Recreated on each Draw after the canvas is cleared, so UpdatePlayhead always moves the
        /// current instance.
        /// </summary>
        private Line? _phLine;
        /// <summary>
        /// Ticks every 80 ms to move the playhead line; started on Loaded and stopped on Closed.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _phTimer;

        /// <summary>
        /// Zoomed-in view of one section. <paramref name="section"/> is edited in place (it is a live object of
        /// the tile's own list), so the caller only has to persist it — there is no copy to merge back.
        /// <para>
        /// The last four parameters drive the section player (play/pre-roll to either edge) so a section can be
        /// refined BY HEARING it, not only by staring at the peaks. They default to no-ops, so a caller that does
        /// not play the audio (or a test) can ignore them and lose nothing but the transport;
        /// <paramref name="onChanged"/> is still the commit, so playback can never bypass it.
        /// </para>
        /// </summary>
        /// <param name="loopRegion">
        /// Loop the selection while dragging/typing, so the two edges can be judged against the sound as they move.
        /// </param>
        /// <param name="playRegionMs">Play the selected section as-is (no bit, no seek) and stop on its Out.</param>
        public SectionZoomWindow(
            string tileTitle, int sectionIndex, AudioTileSettings.SectionMark section, string mediaPath,
            double mediaDurationMs, Func<double> startBitSec, Func<double> endBitSec, Action onChanged,
            Func<double>? getPlayheadFileMs = null,
            Action<double>? preRollToEdgeMs = null,
            Action<double, double>? playRegionMs = null,
            Action<bool>? loopRegion = null)
        {
            _section = section;
            _mediaPath = mediaPath;
            // Example: a zero duration with StartMs 2000 and EndMs 5000 makes 5000 the clamp
            // limit, so no edge can be moved past the current Out.
            _mediaDurationMs = mediaDurationMs > 0 ? mediaDurationMs : Math.Max(section.StartMs, section.EndMs);
            _startBitSec = startBitSec;
            _endBitSec = endBitSec;
            _onChanged = onChanged;
            _getPlayheadFileMs = getPlayheadFileMs;
            _preRollToEdgeMs = preRollToEdgeMs;
            _playRegionMs = playRegionMs;
            _loopRegion = loopRegion;
            // Normalizes a reversed section before anything reads it, because the edit paths keep
            // their 1 ms gap on the assumption that StartMs is below EndMs.
            if (_section.EndMs < _section.StartMs) (_section.StartMs, _section.EndMs) = (_section.EndMs, _section.StartMs);

            // Unnamed sections get a one-based label, e.g. index 0 shows as S1.
            string label = string.IsNullOrWhiteSpace(section.Name) ? $"S{sectionIndex + 1}" : section.Name;
            Title = $"Stretch — {label} — {tileTitle}";
            Width = 780;    // peak envelope needs horizontal room
            Height = 340;
            MinWidth = 460; MinHeight = 260;
            Background = BgWin; Foreground = StudioTheme.Text;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;

            DockPanel root = new() { Margin = new Thickness(10) };

            WrapPanel bar = new() { Margin = new Thickness(0, 0, 0, 6) };
            bar.Children.Add(Lbl("In"));
            _inBox = MkBox(88, "The section start (mm:ss.mmm, ss.mmm or plain ms). Enter to commit.");
            bar.Children.Add(_inBox);
            bar.Children.Add(Nudge("◀", () => Nudge(0, -1)));
            bar.Children.Add(Nudge("▶", () => Nudge(0, 1)));
            bar.Children.Add(Lbl("Out"));
            _outBox = MkBox(88, "The section end (mm:ss.mmm, ss.mmm or plain ms). Enter to commit.");
            bar.Children.Add(_outBox);
            bar.Children.Add(Nudge("◀", () => Nudge(1, -1)));
            bar.Children.Add(Nudge("▶", () => Nudge(1, 1)));
            bar.Children.Add(Lbl("Context"));
            _cmbMargin = new ComboBox { Width = 66, Height = 22, FontSize = 11, Margin = new Thickness(0, 0, 8, 0), VerticalContentAlignment = VerticalAlignment.Center,
                ToolTip = "Pre/post-roll shown either side of the section, so an edge can be dragged outward too." };
            // The same six values are repeated in the SelectionChanged handler and the index is
            // the only link between the shown text and _marginSec, so both lists must stay in the
            // same order.
            foreach (double v in new[] { 0, 0.25, 0.5, 1.0, 2.0, 5.0 }) _cmbMargin.Items.Add($"{v:0.###} s");
            _cmbMargin.SelectedIndex = 2;
            _cmbMargin.SelectionChanged += (_, __) => { if (_building) return; double[] m = { 0, 0.25, 0.5, 1.0, 2.0, 5.0 };
                // An out-of-range index (nothing selected) falls back to 0.5 s; Render then
                // recomputes the window and re-extracts the peaks.
                int i = _cmbMargin.SelectedIndex; _marginSec = i >= 0 && i < m.Length ? m[i] : 0.5; Render(); };
            bar.Children.Add(_cmbMargin);
            bar.Children.Add(MkBtn("▶ Play", 58, "Play the selected section from In and stop on Out — hear the refined selection end to end",
                () => { if (_section.EndMs > _section.StartMs) _playRegionMs?.Invoke(_section.StartMs, _section.EndMs); }));
            _loopBtn = MkBtn("⟳ Loop", 60, "Loop the selection while you refine it — the loop follows the In/Out as you drag or nudge",
                ToggleLoop);
            bar.Children.Add(_loopBtn);
            bar.Children.Add(MkBtn("In◄play", 62, "Set In to the current playhead position", () =>
            {
                if (_getPlayheadFileMs == null) return;
                // The playhead time is clamped to the media, then held at least 1 ms before Out;
                // e.g. playhead at 7000 with Out at 6000 sets In to 5999.
                _section.StartMs = ClampMs(_getPlayheadFileMs()); if (_section.StartMs > _section.EndMs - 1) _section.StartMs = Math.Max(0, _section.EndMs - 1); CommitAndReframe();
            }));
            bar.Children.Add(MkBtn("Out►play", 66, "Set Out to the current playhead position", () =>
            {
                if (_getPlayheadFileMs == null) return;
                // Mirror of the In case: Out is held at least 1 ms after In but never past the
                // media duration; e.g. playhead 3000 with In 4000 sets Out to 4001.
                _section.EndMs = ClampMs(_getPlayheadFileMs()); if (_section.EndMs < _section.StartMs + 1) _section.EndMs = Math.Min(_mediaDurationMs, _section.StartMs + 1); CommitAndReframe();
            }));
            // "▶ In/▶ Out" are non-committing auditions: play up to that edge and stop on it,
            // no edit to the section.
            bar.Children.Add(MkBtn("▶ In", 44, "Play up to the In edge and stop on it", () => _preRollToEdgeMs?.Invoke(_section.StartMs)));
            bar.Children.Add(MkBtn("▶ Out", 50, "Play up to the Out edge and stop on it", () => _preRollToEdgeMs?.Invoke(_section.EndMs)));
            DockPanel.SetDock(bar, Dock.Top);
            root.Children.Add(bar);

            _info = new TextBlock { Foreground = FgDim, FontSize = 11, FontFamily = new FontFamily("Consolas"), Margin = new Thickness(0, 6, 0, 0), TextWrapping = TextWrapping.Wrap };
            DockPanel.SetDock(_info, Dock.Bottom);
            root.Children.Add(_info);

            _canvas = new Canvas { Background = new SolidColorBrush(WpfColor.FromRgb(0x0A, 0x0D, 0x11)), ClipToBounds = true, Cursor = Cursors.SizeWE };
            _canvas.MouseLeftButtonDown += Canvas_Down;
            _canvas.MouseMove += Canvas_Move;
            _canvas.MouseLeftButtonUp += Canvas_Up;
            _canvas.SizeChanged += (_, __) => Render();

            Border border = new() { BorderBrush = BdrCtl, BorderThickness = new Thickness(1), Child = _canvas };
            root.Children.Add(border);
            Content = root;

            HookBox(_inBox, isIn: true);
            HookBox(_outBox, isIn: false);
            // Window size and position are stored and restored under this key.
            WindowLayoutPersistence.Attach(this, "studio_section_zoom");

            _phTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(80) };
            _phTimer.Tick += (_, __) => UpdatePlayhead();
            // Boxes and peaks are filled on Loaded, when the canvas has a size; a Render before
            // layout only updates the info line.
            Loaded += (_, __) => { SetBoxesFromModel(); Render(); _phTimer.Start(); };
            // Tells the caller to stop looping if the loop was on, so the loop does not outlive
            // the window; exceptions from the timer or the callback are swallowed during shutdown.
            Closed += (_, __) => { try { _phTimer.Stop(); } catch { } if (_looping) { _looping = false; try { _loopRegion?.Invoke(false); } catch { } } };
        }

        // ---- Theme ----
        private static System.Windows.Media.Brush BgWin => StudioTheme.WindowBg;
        private static System.Windows.Media.Brush BgCtl => StudioTheme.BtnFace;
        private static System.Windows.Media.Brush FgCtl => StudioTheme.BtnFg;
        private static System.Windows.Media.Brush FgDim => StudioTheme.TextDim;
        private static System.Windows.Media.Brush BdrCtl => StudioTheme.BtnBorder;
        // Scope / ruler labels ("L"/"R", the time captions): dim, on the near-black scope surface.
        private static System.Windows.Media.Brush ScopeFg => StudioTheme.Get("Kt.Studio.ScopeFg", "#9AA7B4");

        private static TextBlock Lbl(string t) => new()
        {
            Text = t,
            Foreground = FgDim,
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 0, 3, 0)
        };
        private static TextBox MkBox(double w, string tip) => new() { Width = w, Height = 22, FontSize = 11, VerticalContentAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 2, 0), ToolTip = tip };
        /// <summary>
        /// Shared button factory; the action runs on each click with no further checks.
        /// </summary>
        private Button MkBtn(string text, double w, string tip, Action onClick)
        {
            Button b = new() { Content = text, Width = w, Height = 22, FontSize = 11, Margin = new Thickness(4, 0, 0, 0), Padding = new Thickness(2, 0, 2, 0), Background = BgCtl, Foreground = FgCtl, BorderBrush = BdrCtl, ToolTip = tip };
            b.Click += (_, __) => onClick();
            return b;
        }
        private Button Nudge(string glyph, Action onClick)
        {
            Button b = new() { Content = glyph, Width = 22, Height = 22, FontSize = 10, Margin = new Thickness(0, 0, 1, 0), Padding = new Thickness(0), Background = BgCtl, Foreground = FgCtl, BorderBrush = BdrCtl, ToolTip = "±1 ms  (Ctrl ±10, Shift ±100)" };
            b.Click += (_, __) => onClick();
            return b;
        }
        /// <summary>
        /// Enter and leaving the box both commit, so one edit can commit twice; the second pass
        /// rewrites the same values and fires onChanged again.
        /// </summary>
        private void HookBox(TextBox box, bool isIn)
        {
            box.PreviewKeyDown += (_, ke) => { if (ke.Key == Key.Enter) CommitBox(box, isIn); };
            box.LostFocus += (_, __) => CommitBox(box, isIn);
        }

        /// <summary>
        /// Flips the loop state, restyles the button and tells the caller; a callback exception is
        /// swallowed so the click never throws into WPF.
        /// </summary>
        private void ToggleLoop()
        {
            _looping = !_looping;
            if (_loopBtn != null)
            {
                _loopBtn.Foreground = _looping ? StudioTheme.Looping : FgCtl;
                _loopBtn.ToolTip = _looping ? "Looping — click to stop" : "Loop the selection while you refine it — the loop follows the In/Out as you drag or nudge";
            }
            try { _loopRegion?.Invoke(_looping); } catch { }
        }

        // ---- time <-> ms ----
        private double ClampMs(double ms) => Math.Max(0, Math.Min(_mediaDurationMs, ms));
        /// <summary>
        /// Minutes are not wrapped into hours: 62500 ms gives 01:02.500 and 3723000 ms gives
        /// 62:03.000. Negative input shows as zero.
        /// </summary>
        private static string FmtMs(double ms)
        {
            if (ms < 0) ms = 0;
            TimeSpan t = TimeSpan.FromMilliseconds(ms);
            return $"{(int)t.TotalMinutes:00}:{t.Seconds:00}.{t.Milliseconds:000}";
        }
        /// <summary>
        /// Parsed with invariant culture, so the decimal mark is always a dot: "1:02.5" is
        /// (1*60+2.5)*1000 = 62500 ms, "12.5" is 12500 ms and "750" is 750 ms. Only the first colon
        /// splits; unparseable text returns false with ms at 0.
        /// </summary>
        private static bool TryParseMs(string s, out double ms)
        {
            ms = 0;
            if (string.IsNullOrWhiteSpace(s)) return false;
            s = s.Trim();
            int colon = s.IndexOf(':');
            if (colon >= 0)
            {
                string a = s.Substring(0, colon), b = s.Substring(colon + 1);
                if (double.TryParse(a, NumberStyles.Any, CultureInfo.InvariantCulture, out double mm) &&
                    double.TryParse(b, NumberStyles.Any, CultureInfo.InvariantCulture, out double ss))
                { ms = (mm * 60 + ss) * 1000; return true; }
                return false;
            }
            if (double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out double v))
            {
                // "ss.mmm" = seconds; a bare integer = milliseconds.
                ms = s.Contains('.') ? v * 1000 : v;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Writes both boxes from the model with _building set, so the events this can raise don't
        /// re-enter CommitBox.
        /// </summary>
        private void SetBoxesFromModel()
        {
            _building = true;
            try { _inBox.Text = FmtMs(_section.StartMs); _outBox.Text = FmtMs(_section.EndMs); }
            finally { _building = false; }
        }

        /// <summary>
        /// Commits a typed time. Bad text restores the boxes from the model and leaves the section
        /// untouched. Example: with Out at 5000, typing 6000 into In stores 4999.
        /// </summary>
        private void CommitBox(TextBox box, bool isIn)
        {
            if (_building) return;
            if (!TryParseMs(box.Text, out double ms)) { SetBoxesFromModel(); return; }
            ms = ClampMs(ms);
            if (isIn) { _section.StartMs = Math.Min(ms, _section.EndMs - 1); if (_section.StartMs < 0) _section.StartMs = 0; }
            else { _section.EndMs = Math.Max(ms, _section.StartMs + 1); if (_section.EndMs > _mediaDurationMs) _section.EndMs = _mediaDurationMs; }
            CommitAndReframe();
        }

        /// <summary>±1 ms, ×10 with Ctrl, ×100 with Shift — the little steps that make exactness reachable.</summary>
        private void Nudge(int edge, int dir)
        {
            // Shift takes precedence when both modifiers are held, giving 100 rather than 10.
            double step = 1;
            ModifierKeys mods = Keyboard.Modifiers;
            if ((mods & ModifierKeys.Shift) == ModifierKeys.Shift) step = 100;
            else if ((mods & ModifierKeys.Control) == ModifierKeys.Control) step = 10;
            double dms = dir * step;
            // Example: In 1000, Out 1005, Ctrl+▶ on In tries 1010 but is held at 1004, one ms
            // before Out; ◀ on In stops at 0.
            if (edge == 0) _section.StartMs = Math.Max(0, Math.Min(_section.StartMs + dms, _section.EndMs - 1));
            else _section.EndMs = Math.Max(_section.StartMs + 1, Math.Min(_section.EndMs + dms, _mediaDurationMs));
            CommitAndReframe();
        }

        /// <summary>
        /// After In/Out changes, the zoom follows the marker: the peaks are re-extracted for the new
        /// window (section ± margin) and the fields/readouts refresh. The window shifts with the
        /// section, so a nudge moves the whole extraction.
        /// </summary>
        private void CommitAndReframe()
        {
            // Boxes first, then Render, which recomputes the window and peaks, and the onChanged
            // callback last, so the caller sees the values already shown; its exceptions are
            // swallowed.
            SetBoxesFromModel();
            Render();
            try { _onChanged(); } catch { }
        }

        /// <summary>
        /// Example: section 10000–12000 with a 0.5 s margin gives a window 9500–12500; 200–1000
        /// with 1 s gives 0–2000. A zero-width window is widened to 1 ms so divisions by its span
        /// stay finite.
        /// </summary>
        private void RecomputeWindow()
        {
            double s = Math.Min(_section.StartMs, _section.EndMs), e = Math.Max(_section.StartMs, _section.EndMs);
            double margin = Math.Max(0, _marginSec) * 1000;
            _winStartMs = Math.Max(0, s - margin);
            _winEndMs = Math.Min(_mediaDurationMs, e + margin);
            if (_winEndMs <= _winStartMs) _winEndMs = _winStartMs + 1;
        }

        // ---- peaks over the current window ----
        private void BuildWindowPeaks(int cols)
        {
            // Folds the window's samples into cols min/max pairs. The arrays start inverted (min
            // 1, max -1) so untouched columns can be spotted later; on an early return they keep
            // that start state and _ch stays 1.
            if (cols < 2) { cols = 2; }
            _pMin = new float[cols]; _pMax = new float[cols];
            for (int i = 0; i < cols; i++) { _pMin[i] = 1f; _pMax[i] = -1f; }
            _pMinR = null; _pMaxR = null; _ch = 1;
            try
            {
                if (string.IsNullOrWhiteSpace(_mediaPath) || !File.Exists(_mediaPath)) return;
                double spanMs = _winEndMs - _winStartMs; if (spanMs <= 0) return;
                // AudioFileReader delivers 32-bit float samples, so byte lengths and positions are
                // divided or multiplied by 4 per sample and by the channel count per frame.
                using (AudioFileReader r = new(MediaVault.PlainPath(_mediaPath)))
                {
                    int wch = Math.Max(1, r.WaveFormat.Channels);
                    int rate = Math.Max(1, r.WaveFormat.SampleRate);
                    long totalFrames = r.Length / 4 / wch;
                    if (totalFrames <= 0) return;

                    // Floor and ceiling so the whole window is covered; e.g. 9500–12500 ms at
                    // 48000 Hz is frames 456000–600000.
                    long startFrame = (long)Math.Floor(_winStartMs / 1000.0 * rate);
                    long endFrame = (long)Math.Ceiling(_winEndMs / 1000.0 * rate);
                    if (startFrame < 0) startFrame = 0;
                    if (endFrame > totalFrames) endFrame = totalFrames;
                    long spanFrames = endFrame - startFrame;
                    if (spanFrames <= 0) return;

                    float[]? rMin = null, rMax = null;
                    if (wch >= 2) { rMin = new float[cols]; rMax = new float[cols]; for (int i = 0; i < cols; i++) { rMin[i] = 1f; rMax[i] = -1f; } }

                    // Seeking to a frame boundary makes the running sample index modulo the
                    // channel count equal the channel number used below.
                    r.Position = startFrame * wch * 4;
                    float[] buf = new float[Math.Max(4096, wch * 1024)];
                    long read = 0, totalSamples = spanFrames * wch;
                    int nread;
                    while (read < totalSamples && (nread = r.Read(buf, 0, buf.Length)) > 0)
                    {
                        for (int i = 0; i < nread; i++)
                        {
                            long fileSample = read + i;
                            if (fileSample >= totalSamples) break;
                            // Frame offset scaled into a column: with 144000 frames and 800
                            // columns each column takes 180 frames, so frame 900 lands in column
                            // 5.
                            int col = (int)((fileSample / wch) * cols / spanFrames);
                            if (col < 0) col = 0; else if (col >= cols) col = cols - 1;
                            float s = buf[i];
                            if (wch >= 2)
                            {
                                // Only channels 0 and 1 are kept; any further channels of a
                                // multichannel file are skipped.
                                long ch = fileSample % wch;
                                if (ch == 0) { if (s < _pMin[col]) _pMin[col] = s; if (s > _pMax[col]) _pMax[col] = s; }
                                else if (ch == 1) { if (s < rMin![col]) rMin[col] = s; if (s > rMax![col]) rMax[col] = s; }
                            }
                            else { if (s < _pMin[col]) _pMin[col] = s; if (s > _pMax[col]) _pMax[col] = s; }
                        }
                        read += nread;
                    }
                    for (int i = 0; i < cols; i++)
                    {
                        // Columns that received no sample (still min 1, max -1) are flattened to
                        // zero so they draw as a flat line.
                        if (_pMin[i] > _pMax[i]) { _pMin[i] = _pMax[i] = 0; }
                        if (rMin != null && rMin[i] > rMax![i]) { rMin[i] = 0; rMax[i] = 0; }
                    }
                    // The right arrays and channel count are assigned only after the read loop
                    // finishes; an exception midway leaves them at null and 1.
                    _pMinR = rMin; _pMaxR = rMax; _ch = wch;
                }
            }
            catch (Exception ex) { Logger.Log("[SectionZoom] peak build failed: " + ex.Message); }
        }

        // ---- drawing ----
        private static Brush WaveBrush => new SolidColorBrush(WpfColor.FromRgb(0x4A, 0xA3, 0xFF));   // blue waveform
        /// <summary>
        /// These properties build a new brush on every read.
        /// </summary>
        private static Brush EdgeIn => new SolidColorBrush(WpfColor.FromRgb(0x8C, 0xF0, 0xB0));       // bright green for In
        private static Brush EdgeOut => new SolidColorBrush(WpfColor.FromRgb(0xF0, 0xB0, 0x5C));      // bright amber for Out

        /// <summary>
        /// Rebuilds the window peaks at the current canvas width and redraws. Call on open, resize,
        /// and whenever the In/Out (and therefore the window) changes.
        /// </summary>
        private void Render()
        {
            // Window first, since the peaks depend on it. Columns follow the canvas width, one per
            // pixel, held to 64–4000: a 700 px canvas gives 700, a 5000 px one 4000.
            RecomputeWindow();
            double w = _canvas.ActualWidth, h = _canvas.ActualHeight;
            // Before layout the canvas is 0x0; only the text readout updates then.
            if (w < 10 || h < 10) { UpdateInfo(); return; }
            int cols = (int)Math.Max(64, Math.Min(4000, w));
            BuildWindowPeaks(cols);
            Draw();
        }

        /// <summary>Redraws from the cached window peaks (no re-extract) — used while dragging an edge.</summary>
        private void Draw()
        {
            double w = _canvas.ActualWidth, h = _canvas.ActualHeight;
            if (w < 10 || h < 10) { UpdateInfo(); return; }
            int cols = _pMax.Length;
            if (cols < 2) { UpdateInfo(); return; }
            // Draw owns every canvas child; clearing also drops the old playhead line, hence the
            // reset.
            _canvas.Children.Clear();
            _phLine = null;

            double winMs = _winEndMs - _winStartMs;
            // The local function reads winMs when called, so the guard on the next line still
            // applies to it.
            double MsToX(double ms) => (ms - _winStartMs) / winMs * w;
            if (winMs <= 0) winMs = 1;

            double mid = h / 2; // Y centre of the whole canvas (mono fallback)
            SolidColorBrush faint = new(WpfColor.FromRgb(0x2A, 0x32, 0x40));   // hairline dividers
            SolidColorBrush subWash = new(WpfColor.FromArgb(0x33, 0xB0, 0x00, 0x20)); // subtle off-section wash
            SolidColorBrush sectionTint = new(WpfColor.FromArgb(0x40, 0x45, 0xC8, 0x6B)); // tint over the section
            SolidColorBrush grid = new(WpfColor.FromRgb(0x39, 0x43, 0x4F));    // centre line / time ticks
            Brush cap = ScopeFg;                    // time captions

            // off-section wash FIRST, so the peaks draw over it
            double inX = Math.Max(0, Math.Min(w, MsToX(_section.StartMs)));
            // Edges are clamped to the canvas, so an edge outside the window draws at the border.
            double outX = Math.Max(0, Math.Min(w, MsToX(_section.EndMs)));
            if (inX > 0) { Rectangle ri = new() { Width = inX, Height = h }; ri.Fill = subWash; Canvas.SetLeft(ri, 0); _canvas.Children.Add(ri); }
            if (outX < w) { Rectangle ro = new() { Width = w - outX, Height = h }; ro.Fill = subWash; Canvas.SetLeft(ro, outX); _canvas.Children.Add(ro); }

            // Stereo layout only when both right-channel arrays match the column count; otherwise
            // one mono band is drawn.
            bool stereo = _ch >= 2 && _pMinR != null && _pMaxR != null && _pMinR.Length == cols && _pMaxR.Length == cols;
            if (stereo)
            {
                _canvas.Children.Add(new Line { X1 = 0, X2 = w, Y1 = h * 0.25, Y2 = h * 0.25, Stroke = faint, StrokeThickness = 1 });
                _canvas.Children.Add(new Line { X1 = 0, X2 = w, Y1 = h * 0.75, Y2 = h * 0.75, Stroke = faint, StrokeThickness = 1 });
                _canvas.Children.Add(new Line { X1 = 0, X2 = w, Y1 = h * 0.5, Y2 = h * 0.5, Stroke = grid, StrokeThickness = 1 });
            }
            else _canvas.Children.Add(new Line { X1 = 0, X2 = w, Y1 = mid, Y2 = mid, Stroke = faint, StrokeThickness = 1 });

            if (cols >= 2)
            {
                if (stereo)
                {
                    // Each band is h/2 tall; with h 300 the L band centres at 75 and a full-scale
                    // 1.0 peak reaches y 8.
                    double sL = h * 0.25 - 8; // L band: centred at h/4
                    PointCollection pl = new();
                    // The polygon traces the max values left to right and the min values back
                    // right to left, filling the envelope between them.
                    for (int c = 0; c < cols; c++) pl.Add(new Point(c * w / (cols - 1), h * 0.25 - _pMax[c] * sL));
                    for (int c = cols - 1; c >= 0; c--) pl.Add(new Point(c * w / (cols - 1), h * 0.25 - _pMin[c] * sL));
                    _canvas.Children.Add(new Polygon { Points = pl, Fill = WaveBrush, Opacity = 0.85 });
                    float[] minR = _pMinR!, maxR = _pMaxR!;
                    PointCollection pr = new();
                    for (int c = 0; c < cols; c++) pr.Add(new Point(c * w / (cols - 1), h * 0.75 - maxR[c] * sL));
                    for (int c = cols - 1; c >= 0; c--) pr.Add(new Point(c * w / (cols - 1), h * 0.75 - minR[c] * sL));
                    _canvas.Children.Add(new Polygon { Points = pr, Fill = WaveBrush, Opacity = 0.85 });
                    TextBlock l = new() { Text = "L", FontSize = 10, FontWeight = FontWeights.Bold, Foreground = ScopeFg }; Canvas.SetLeft(l, 3); Canvas.SetTop(l, 2); _canvas.Children.Add(l);
                    TextBlock r = new() { Text = "R", FontSize = 10, FontWeight = FontWeights.Bold, Foreground = ScopeFg }; Canvas.SetLeft(r, 3); Canvas.SetTop(r, h * 0.5 + 2); _canvas.Children.Add(r);
                }
                else
                {
                    // Mono scale leaves 12 px of headroom above and below the centre band.
                    double s = mid - 12;
                    PointCollection poly = new();
                    for (int c = 0; c < cols; c++) poly.Add(new Point(c * w / (cols - 1), mid - _pMax[c] * s));
                    for (int c = cols - 1; c >= 0; c--) poly.Add(new Point(c * w / (cols - 1), mid - _pMin[c] * s));
                    _canvas.Children.Add(new Polygon { Points = poly, Fill = WaveBrush, Opacity = 0.85 });
                }
            }

            // section fill between the boundaries — drawn after the peaks so the tint sits over the waveform
            if (outX > inX)
            {
                Rectangle fill = new() { Width = outX - inX, Height = h }; fill.Fill = sectionTint;
                Canvas.SetLeft(fill, inX); _canvas.Children.Add(fill);
            }
            // time grid
            double stepSec = winMs / 1000 > 8 ? Math.Ceiling(winMs / 1000 / 8) : 0.5;
            // Windows up to 8 s get 0.5 s ticks; longer ones use ceil(seconds/8), e.g. 20 s gives
            // 3 s steps. The first tick is the first step multiple at or after the window start.
            double t2 = Math.Ceiling(_winStartMs / 1000 / stepSec) * stepSec;
            while (t2 * 1000 <= _winEndMs + 0.1)
            {
                double x = MsToX(t2 * 1000);
                _canvas.Children.Add(new Line { X1 = x, X2 = x, Y1 = h - 10, Y2 = h, Stroke = grid, StrokeThickness = 1 });
                TextBlock tb = new() { Text = FmtMs(t2 * 1000), FontSize = 9, Foreground = cap };
                // The caption is kept at least 46 px from the right edge so it isn't clipped.
                Canvas.SetLeft(tb, Math.Min(x + 2, w - 46)); Canvas.SetTop(tb, h - 13);
                _canvas.Children.Add(tb);
                t2 += stepSec;
            }
            // Edges are drawn after the grid and tint so they stay on top.
            AddEdge(inX, EdgeIn, "In", h, labelLeft: true);
            AddEdge(outX, EdgeOut, "Out", h, labelLeft: false);

            // Live playhead: created once per Draw, repositioned by UpdatePlayhead.
            _phLine = new Line { X1 = 0, X2 = 0, Y1 = 0, Y2 = h, Stroke = WpfBrushes.Cyan, StrokeThickness = 1.5, Visibility = Visibility.Collapsed };
            // Added last so the playhead sits above the edges; it stays collapsed until
            // UpdatePlayhead places it.
            _canvas.Children.Add(_phLine);

            UpdateInfo();
            UpdatePlayhead();
        }

        /// <summary>
        /// Draws one edge: a 2.5 px line, a 9x14 handle centred on it at the top, and a label to
        /// the right for In or about 26 px to the left for Out.
        /// </summary>
        private void AddEdge(double x, Brush brush, string tag, double h, bool labelLeft)
        {
            _canvas.Children.Add(new Line { X1 = x, X2 = x, Y1 = 0, Y2 = h, Stroke = brush, StrokeThickness = 2.5 });
            Rectangle head = new() { Width = 9, Height = 14 }; head.Fill = brush; Rectangle r = head;
            Canvas.SetLeft(r, x - 4.5); Canvas.SetTop(r, 2); _canvas.Children.Add(r);
            TextBlock tb = new()
            {
                Text = tag,
                FontSize = 10,
                FontWeight = FontWeights.Bold, Foreground = brush
            };
            Canvas.SetLeft(tb, labelLeft ? x + 4 : Math.Max(0, x - 26)); Canvas.SetTop(tb, 2); _canvas.Children.Add(tb);
        }

        private void UpdateInfo()
        {
            // Ordered with Min/Max regardless of the stored order.
            double s = Math.Min(_section.StartMs, _section.EndMs), e = Math.Max(_section.StartMs, _section.EndMs);
            double durationMs = _mediaDurationMs;
            (double effStart, double effEnd) = SelectionBit.ApplyInward(s, e, _startBitSec(), _endBitSec(), durationMs);
            // The effective range comes from SelectionBit.ApplyInward with the bit seconds fetched
            // fresh on this call.
            _info.Text =
                $"In {FmtMs(s)}   Out {FmtMs(e)}   dur {(e - s) / 1000:0.000}s   " +
                $"window {FmtMs(_winStartMs)}–{FmtMs(_winEndMs)}   " +
                $"effective (after bit) {FmtMs(effStart)}–{FmtMs(effEnd)}   " +
                $"— drag the bright edges, or type/nudge exact times.";
        }

        /// <summary>
        /// Repositions the playhead line from <see cref="_getPlayheadFileMs"/>. Called by the timer
        /// and by <see cref="Draw"/> once <see cref="_phLine"/> has been assigned.
        /// </summary>
        private void UpdatePlayhead()
        {
            // Nothing to move before the first Draw.
            if (_phLine == null) return;
            if (_getPlayheadFileMs == null) { _phLine.Visibility = Visibility.Collapsed; return; }
            double posMs = _getPlayheadFileMs();
            double w = _canvas.ActualWidth;
            double winMs = _winEndMs - _winStartMs; if (winMs <= 0) winMs = 1;
            // Hidden whenever the position is outside the visible window, so it is never drawn
            // past either canvas border.
            if (posMs < _winStartMs || posMs > _winEndMs)
            {
                _phLine.Visibility = Visibility.Collapsed;
                return;
            }
            // Same mapping as Draw's MsToX.
            double x = (posMs - _winStartMs) / winMs * w;
            _phLine.X1 = x; _phLine.X2 = x;
            _phLine.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Picks the edge nearer the click if it lies within 8 px; a tie goes to In. Clicks
        /// elsewhere do nothing, so a click cannot jump an edge to a new spot.
        /// </summary>
        private void Canvas_Down(object sender, MouseButtonEventArgs e)
        {
            double w = _canvas.ActualWidth, winMs = _winEndMs - _winStartMs;
            if (winMs <= 0) return;
            double inX = (_section.StartMs - _winStartMs) / winMs * w;
            double outX = (_section.EndMs - _winStartMs) / winMs * w;
            double px = e.GetPosition(_canvas).X;
            double dIn = Math.Abs(px - inX), dOut = Math.Abs(px - outX);
            if (Math.Min(dIn, dOut) > 8) return; // missed both edges
            _drag = dIn <= dOut ? 0 : 1;
            // Capture keeps Move and Up arriving even when the pointer leaves the canvas.
            _canvas.CaptureMouse();
        }

        private void Canvas_Move(object sender, MouseEventArgs e)
        {
            if (_drag < 0) return;
            double w = _canvas.ActualWidth, winMs = _winEndMs - _winStartMs;
            if (winMs <= 0) return;
            double px = Math.Max(0, Math.Min(w, e.GetPosition(_canvas).X));
            // Pointer x to file ms in the fixed window; e.g. window 9500–12500 on a 600 px canvas
            // puts x 300 at 11000 ms.
            double ms = _winStartMs + px / w * winMs;
            ms = ClampMs(ms);

            // The dragged edge can't cross the other; the same 1 ms gap as the other edit paths is
            // kept.
            if (_drag == 0) _section.StartMs = Math.Min(ms, _section.EndMs - 1);
            else _section.EndMs = Math.Max(ms, _section.StartMs + 1);
            // No commit while dragging; the caller is notified once, on release.
            RedrawEdgesOnly();
        }

        private void Canvas_Up(object sender, MouseButtonEventArgs e)
        {
            if (_drag < 0) return;
            _drag = -1; _canvas.ReleaseMouseCapture();
            // Swap guards against a reversed pair before the commit, which also reframes the
            // window around the new edges.
            if (_section.EndMs < _section.StartMs) (_section.StartMs, _section.EndMs) = (_section.EndMs, _section.StartMs);
            CommitAndReframe();
        }

        /// <summary>
        /// During a drag the window deliberately stays fixed (so the edge you're at is pinned to a
        /// known screen position) — only the boundaries move, the peaks under them don't re-extract.
        /// </summary>
        private void RedrawEdgesOnly()
        {
            // Boxes track the edge live during the drag; the window and peaks stay as they were.
            SetBoxesFromModel();
            Draw();
        }
    }
}
