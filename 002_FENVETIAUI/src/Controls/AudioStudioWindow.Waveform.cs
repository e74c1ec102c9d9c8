using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using FENVETIA.UI.Audio;
using FENVETIA.Core.Utils;
using SectionMark = FENVETIA.Core.Models.AudioTileSettings.SectionMark;
using AdjustmentPoint = FENVETIA.Core.Models.AudioTileSettings.AdjustmentPoint;

namespace FENVETIA.UI.Controls
{
    public partial class AudioStudioWindow : Window
    {
        // ── Waveform ───────────────────────────────
        private void RenderWave()
        {
            if (WaveCanvas == null) return;
            WaveCanvas.Children.Clear();
            // show a "drawing…" state while the off-thread peak extraction runs, instead of an empty black wave.
            if (_waveLoading && _peakMin == null)
            {
                var loading = new TextBlock { Text = "Drawing the waveform…",
                    Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x9A, 0xA7, 0xB4)),
                    // a bit larger so it is actually legible on the dark wave background.
                    FontSize = 13 };
                Canvas.SetLeft(loading, 12); Canvas.SetTop(loading, 10);
                WaveCanvas.Children.Add(loading);
                return;
            }
            // The previous playhead Line object (if any) was Clear()'d with the rest, so drop the stale reference;
            // a fresh one is added at the end.
            _playheadLine = null;
            var w = WaveCanvas.ActualWidth;
            double h = WaveCanvas.ActualHeight;
            // A canvas under 10 px stays empty, since it was already cleared.
            if (w < 10 || h < 10) return;
            double fileSec = FileSeconds;       // the FILE's own length (viewer & sections)
            // Clamped to the canvas. With fileSec 120 and w 600, 30 s maps to 150 px and 150 s
            // pins to 600 px.
            double X(double sec) => Math.Max(0, Math.Min(1, sec / fileSec)) * w; // relative to the file
            var brushConverter = new System.Windows.Media.BrushConverter();
            var waveBrush = (Brush)brushConverter.ConvertFromString("#4AA3FF")!;
            var gridBrush = (Brush)brushConverter.ConvertFromString("#2A3240")!;
            var trimBrush = (Brush)brushConverter.ConvertFromString("#66B00020")!; // red-tinted out-of-box
            var axisBrush = (Brush)brushConverter.ConvertFromString("#39434F")!;
            var txtBrush = (Brush)brushConverter.ConvertFromString("#9AA7B4")!;
            // Stereo needs both right-channel peak arrays. Without them, a two-channel file is
            // drawn as mono.
            bool stereo = _waveChannels >= 2 && _peakMinR != null && _peakMaxR != null;

            // ── Centre / channel-lane lines ──
            if (stereo)
            {
                // Two lanes: the left channel centred at h*0.25, the right channel at h*0.75, with a divider at h*0.5.
                WaveCanvas.Children.Add(new System.Windows.Shapes.Line
                    { X1 = 0, X2 = w, Y1 = h * 0.25, Y2 = h * 0.25, Stroke = gridBrush, StrokeThickness = 1 });
                WaveCanvas.Children.Add(new System.Windows.Shapes.Line
                    { X1 = 0, X2 = w, Y1 = h * 0.75, Y2 = h * 0.75, Stroke = gridBrush, StrokeThickness = 1 });
                WaveCanvas.Children.Add(new System.Windows.Shapes.Line
                    { X1 = 0, X2 = w, Y1 = h * 0.5, Y2 = h * 0.5, Stroke = axisBrush, StrokeThickness = 1 }); // divider
            }
            else
            {
                WaveCanvas.Children.Add(new System.Windows.Shapes.Line
                    { X1 = 0, X2 = w, Y1 = h / 2, Y2 = h / 2, Stroke = gridBrush, StrokeThickness = 1 });
            }

            // ── The waveform: one point per column (min/max peaks) ──
            if (_peakMin != null && _peakMax != null)
            {
                if (stereo)
                {
                    var rMin = _peakMinR!; var rMax = _peakMaxR!;
                    // A peak of 1 reaches 8 px short of the lane's outer edge.
                    double laneHalf = h * 0.25 - 8;
                    // LEFT lane, around the line at h*0.25
                    var pl = new PointCollection();
                    // Maximum peaks run forward and minimum peaks run back, so one polygon closes
                    // around the whole band. Column x is i * w / (WaveColumns - 1), so the first
                    // column sits at 0 and the last at w. This needs at least two columns and peak
                    // arrays at least WaveColumns long.
                    for (int i = 0; i < WaveColumns; i++) pl.Add(new System.Windows.Point(i * w / (WaveColumns - 1), h * 0.25 - _peakMax[i] * laneHalf));
                    for (int i = WaveColumns - 1; i >= 0; i--) pl.Add(new System.Windows.Point(i * w / (WaveColumns - 1), h * 0.25 - _peakMin[i] * laneHalf));
                    WaveCanvas.Children.Add(new System.Windows.Shapes.Polygon { Points = pl, Fill = waveBrush, Opacity = 0.85 });
                    // RIGHT lane, drawn the same way around the line at h*0.75
                    var pr = new PointCollection();
                    for (int i = 0; i < WaveColumns; i++) pr.Add(new System.Windows.Point(i * w / (WaveColumns - 1), h * 0.75 - rMax[i] * laneHalf));
                    for (int i = WaveColumns - 1; i >= 0; i--) pr.Add(new System.Windows.Point(i * w / (WaveColumns - 1), h * 0.75 - rMin[i] * laneHalf));
                    WaveCanvas.Children.Add(new System.Windows.Shapes.Polygon { Points = pr, Fill = waveBrush, Opacity = 0.85 });
                    // channel labels sit INSIDE each half, at the left edge
                    var lblL = new TextBlock { Text = "L", FontSize = 10, FontWeight = System.Windows.FontWeights.Bold, Foreground = txtBrush };
                    Canvas.SetLeft(lblL, 3); Canvas.SetTop(lblL, 2);
                    WaveCanvas.Children.Add(lblL);
                    var lblR = new TextBlock { Text = "R", FontSize = 10, FontWeight = System.Windows.FontWeights.Bold, Foreground = txtBrush };
                    Canvas.SetLeft(lblR, 3); Canvas.SetTop(lblR, h * 0.5 + 2);
                    WaveCanvas.Children.Add(lblR);
                }
                else
                {
                    var poly = new PointCollection();
                    for (int i = 0; i < WaveColumns; i++) poly.Add(new System.Windows.Point(i * w / (WaveColumns - 1), h / 2 - _peakMax[i] * (h / 2 - 12)));
                    for (int i = WaveColumns - 1; i >= 0; i--) poly.Add(new System.Windows.Point(i * w / (WaveColumns - 1), h / 2 - _peakMin[i] * (h / 2 - 12)));
                    WaveCanvas.Children.Add(new System.Windows.Shapes.Polygon { Points = poly, Fill = waveBrush, Opacity = 0.85 });
                }
            }
            if (fileSec > 0)   // a file can report no length — don't divide by zero
            {
                // Time ticks: 1 s ticks for short files, otherwise ~30 ticks across the file.
                double step = fileSec > 30 ? Math.Ceiling(fileSec / 30) : 1;
                // The small tolerance keeps a tick that falls exactly on fileSec from being lost
                // to floating-point accumulation.
                for (double t = 0; t <= fileSec + 0.0001; t += step)
                {
                    double x = t / fileSec * w;
                    WaveCanvas.Children.Add(new System.Windows.Shapes.Line { X1 = x, X2 = x, Y1 = h - 10, Y2 = h, Stroke = axisBrush, StrokeThickness = 1 });
                    var lbl = new TextBlock { Text = TimeSpan.FromSeconds(t).ToString(@"m\:ss"), FontSize = 9, Foreground = txtBrush };
                    // Kept at least 26 px from the right edge so the last label stays on the
                    // canvas.
                    Canvas.SetLeft(lbl, Math.Min(x + 2, w - 26)); Canvas.SetTop(lbl, h - 13);
                    WaveCanvas.Children.Add(lbl);
                }
                // ── Out-of-box tint (before handles/lines so they draw over it) ──
                double trimStartX = Math.Min(TrimStartSec, fileSec) / fileSec * w;        // vs the FILE
                if (trimStartX > 0) { var rl = new System.Windows.Shapes.Rectangle { Width = trimStartX, Height = h, Fill = trimBrush }; Canvas.SetLeft(rl, 0); WaveCanvas.Children.Add(rl); }
                double trimEndX = Math.Min(TrimEndSec, fileSec) / fileSec * w;
                if (trimEndX > 0) { var rr = new System.Windows.Shapes.Rectangle { Width = trimEndX, Height = h, Fill = trimBrush }; Canvas.SetLeft(rr, w - trimEndX); WaveCanvas.Children.Add(rr); }

                // ── Sections: translucent green band + boundary lines at each mark (drawn under the playhead) ──
                _sectPx = new();
                // -1 means nothing is selected, including before the dropdown exists.
                int selSec = CmbScopeSection?.SelectedIndex ?? -1;   // highlight the selected section's boundaries
                var bandBrush   = (Brush)brushConverter.ConvertFromString("#2245C86B")!;
                var bandBrushSel= (Brush)brushConverter.ConvertFromString("#5545C86B")!;
                var boundBrush  = (Brush)brushConverter.ConvertFromString("#45C86B")!;
                var boundBrushSel=(Brush)brushConverter.ConvertFromString("#8CF0B0")!;
                for (int i = 0; i < _sections.Count; i++)
                {
                    bool isSel = i == selSec;
                    // StartMs / 1000.0 is compared against fileSec, so this fraction is in file
                    // seconds, the same axis as the trims and fades.
                    double xa = Math.Max(0, Math.Min(1, _sections[i].StartMs / 1000.0 / fileSec)) * w;  // file seconds
                    double xb = Math.Max(0, Math.Min(1, _sections[i].EndMs   / 1000.0 / fileSec)) * w;
                    // While an edge is being dragged, EndMs can pass StartMs, and order is
                    // restored only on mouse-up. Swapping here keeps the band width positive.
                    if (xb < xa) (xa, xb) = (xb, xa);
                    // At least 1 px wide, so a zero-length section still shows.
                    var band = new System.Windows.Shapes.Rectangle { Width = Math.Max(1, xb - xa), Height = h, Fill = isSel? bandBrushSel: bandBrush };
                    Canvas.SetLeft(band, xa);
                    WaveCanvas.Children.Add(band);
                    // solid boundary lines at both edges — THICKER + BRIGHTER on the selected section
                    foreach (double xe in new[] { xa, xb })
                        WaveCanvas.Children.Add(new System.Windows.Shapes.Line
                            { X1 = xe, X2 = xe, Y1 = 0, Y2 = h, Stroke = isSel?boundBrushSel:boundBrush, StrokeThickness = isSel?2.5:1.5 });
                    // name tag at the left edge of the section
                    var tag = new TextBlock { Text = isSel ? $"S{i + 1} ◀" : $"S{i + 1}",
                        FontSize = isSel ? 11 : 9, FontWeight = isSel ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal,
                        Foreground = isSel?boundBrushSel:boundBrush };
                    Canvas.SetLeft(tag, xa + 3); Canvas.SetTop(tag, 14);
                    WaveCanvas.Children.Add(tag);
                    // Item1 is the left pixel edge and Item2 the right. MouseDown maps them to
                    // edge 0 and 1, and edge 0 writes StartMs. That matches only because MouseUp
                    // keeps StartMs no greater than EndMs.
                    _sectPx.Add((xa, xb));
                }
            }

            // ── Draggable markers: start / end handles, brightly coloured ──
            _handlePx = new[] { double.NaN, double.NaN, double.NaN, double.NaN };
            if (fileSec > 0)   // the fade/trim handles live on the FILE's time axis
            {
                // Negative fade values are treated as no fade.
                double fi = Math.Max(0, ParseInt(TFadeIn.Text)) / 1000.0, fo = Math.Max(0, ParseInt(TFadeOut.Text)) / 1000.0;
                // Trim end counts back from the end of the file. With fileSec 60 and trim end 5,
                // endT is 55 s.
                double trSt = TrimStartSec, trEn = TrimEndSec, endT = fileSec - trEn;   // FILE seconds
                // Fade envelopes (drawn UNDER the handles): a ramp from 0 to peak over fade-in; peak to 0 over fade-out
                var fadeBrush = (Brush)brushConverter.ConvertFromString("#7FE0C24A")!;
                if (fi > 0)
                {
                    var pl = new System.Windows.Media.PointCollection { new System.Windows.Point(X(trSt), h - 1) };
                    // A straight ramp in 24 steps, from the bottom (h-1) to the top (1). X clamps
                    // any point that runs past the file.
                    for (int i = 1; i <= 24; i++) { double t = trSt + fi * i / 24.0; pl.Add(new System.Windows.Point(X(t), h - 1 - i / 24.0 * (h - 2))); }
                    WaveCanvas.Children.Add(new System.Windows.Shapes.Polyline { Points = pl, Stroke = fadeBrush, StrokeThickness = 1.4 });
                    // The fade-in handle sits at trim start plus fade length. A 2 s trim and a 3 s
                    // fade put it at 5 s.
                    _handlePx[2] = X(trSt + fi);
                }
                if (fo > 0)
                {
                    var pl = new System.Windows.Media.PointCollection { new System.Windows.Point(X(endT - fo), 1) };
                    // The mirror of the fade-in: from the top at the fade-out start down to the
                    // bottom at endT.
                    for (int i = 1; i <= 24; i++) { double t = endT - fo + fo * i / 24.0; pl.Add(new System.Windows.Point(X(t), 1 + i / 24.0 * (h - 2))); }
                    WaveCanvas.Children.Add(new System.Windows.Shapes.Polyline { Points = pl, Stroke = fadeBrush, StrokeThickness = 1.4 });
                    _handlePx[3] = X(endT - fo);
                }
                _handlePx[0] = X(trSt);   // trim start
                _handlePx[1] = X(endT);   // trim end
                foreach (var (idx, col) in new[] { (0, "#FF5A5A"), (1, "#FF5A5A"), (2, "#E0C24A"), (3, "#E0C24A") })
                {
                    if (double.IsNaN(_handlePx[idx])) continue;
                    var hl = new System.Windows.Shapes.Line { X1 = _handlePx[idx], X2 = _handlePx[idx], Y1 = 0, Y2 = h,
                        Stroke = (Brush)brushConverter.ConvertFromString(col)!, StrokeThickness = 1.5 };
                    WaveCanvas.Children.Add(hl);
                    var dot = new System.Windows.Shapes.Ellipse { Width = 9, Height = 9, Fill = (Brush)brushConverter.ConvertFromString(col)! };
                    Canvas.SetLeft(dot, _handlePx[idx] - 4.5);
                    // Trim dots sit near the bottom and fade dots at the top, so handles at the
                    // same x can still be told apart.
                    Canvas.SetTop(dot, idx < 2 ? h - 20 : 2);
                    WaveCanvas.Children.Add(dot);
                }
            }

            // ── Playhead line: hidden until playback positions it; added last so it draws on top ──
            _playheadLine = new System.Windows.Shapes.Line { X1 = 0, X2 = 0, Y1 = 0, Y2 = h, Stroke = Brushes.Cyan, StrokeThickness = 1.5, Visibility = Visibility.Collapsed };
            WaveCanvas.Children.Add(_playheadLine);
        }

        /// <summary>
        /// Every x position depends on ActualWidth, so a resize redraws everything.
        /// </summary>
        private void WaveCanvas_SizeChanged(object sender, SizeChangedEventArgs e) { RenderWave(); }

        private void WaveCanvas_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // ① HANDLE DRAG: near a trim/fade handle → grab it
            try
            {
                double w = WaveCanvas.ActualWidth, fileSec = FileSeconds;        // file-second marks
                if (w > 0 && fileSec > 0 && _handlePx != null)
                {
                    double mx = e.GetPosition(WaveCanvas).X;
                    // Only handles closer than 8 px count, and the nearest one wins. Handles are
                    // checked before section edges, so a handle wins where the two overlap.
                    int best = -1; double bd = 8;     // px tolerance
                    for (int i = 0; i < _handlePx.Length; i++)
                        if (!double.IsNaN(_handlePx[i]) && Math.Abs(mx - _handlePx[i]) < bd) { bd = Math.Abs(mx - _handlePx[i]); best = i; }
                    // Capturing the mouse keeps moves and the release arriving even outside the
                    // canvas. Returning skips section handling and the seek.
                    if (best >= 0) { _waveDrag = best; WaveCanvas.CaptureMouse(); return; }
                }
            } catch { }
            // ② SECTION DRAG: near a boundary line → grab that edge; Shift+click on the wave → new section
            try
            {
                double w = WaveCanvas.ActualWidth, fileSec = FileSeconds;        // file-second marks
                if (w > 0 && fileSec > 0)
                {
                    double mx = e.GetPosition(WaveCanvas).X;
                    // dragging a section boundary — checked BEFORE starting a new section / seeking
                    if (_sectPx != null)
                    {
                        // be is 0 for the left edge and 1 for the right. On an equal distance, the
                        // first edge found wins because the comparison is strict.
                        int bi = -1, be = 0; double bdd = 8;
                        for (int i = 0; i < _sectPx.Count; i++)
                        {
                            double da = Math.Abs(mx - _sectPx[i].Item1), db = Math.Abs(mx - _sectPx[i].Item2);
                            if (da < bdd) { bdd = da; bi = i; be = 0; }
                            if (db < bdd) { bdd = db; bi = i; be = 1; }
                        }
                        if (bi >= 0) { _sectDragIdx = bi; _sectDragEdge = be; WaveCanvas.CaptureMouse(); return; }
                    }
                    // Shift+click → start a new section at that file position (not a preview seek)
                    if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
                    {
                        double ms = mx / w * fileSec * 1000.0;
                        _sections.Add(new SectionMark { StartMs = ms, EndMs = ms });
                        // The new section starts with zero length and its end edge is already
                        // grabbed. If it is released under 50 units long, MouseUp removes it.
                        _sectDragIdx = _sections.Count - 1; _sectDragEdge = 1;   // begin dragging its end out
                        WaveCanvas.CaptureMouse(); RenderWave(); UpdateSectLabel(); return;
                    }
                }
            } catch { }
            // ③ FALLTHROUGH (no handle, no section boundary, no Shift): a PLAIN CLICK SEEKS the preview.
            //    The click is in FILE-mapped coords, so convert it to the rendered timeline before seeking.
            try
            {
                double w = WaveCanvas.ActualWidth, fileSec = FileSeconds;    // file-second marks
                if (w <= 0 || fileSec <= 0) return;
                // The click is on the file axis. FileToRender converts it to the rendered timeline
                // before the seek.
                double fileT = e.GetPosition(WaveCanvas).X / w * fileSec;
                EnsureAudition(() => AudioEngineService.I.Seek(FileToRender(fileT)));
            }
            catch (Exception ex) { Logger.Log($"[Studio] Seek click failed: {ex.Message}"); }   // a failed seek is non-fatal
        }

        public Func<string, string, bool>? SaveSectionFile { get; set; }

        private void WaveCanvas_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // ① Dragging a section boundary
            if (_sectDragIdx >= 0 && _sectDragIdx < _sections.Count)
            {
                double w = WaveCanvas.ActualWidth, fileSec = FileSeconds;     // file-second marks
                if (w <= 0 || fileSec <= 0) return;
                // Clamped to the file, so an edge dragged past the canvas stops at 0 or at the
                // file end.
                double ms = Math.Max(0, Math.Min(fileSec, e.GetPosition(WaveCanvas).X / w * fileSec)) * 1000.0;
                var sm = _sections[_sectDragIdx];
                // Snap to a neighbour section's boundary within ~5 px
                double snapTol = (5.0 / w) * fileSec * 1000.0;
                for (int i = 0; i < _sections.Count; i++)
                {
                    if (i == _sectDragIdx) continue;
                    // This break only leaves the inner loop. Later sections are still checked
                    // against the already-snapped value.
                    foreach (double other in new[] { _sections[i].StartMs, _sections[i].EndMs })
                        if (Math.Abs(ms - other) <= snapTol) { ms = other; break; }
                }
                if (_sectDragEdge == 0) sm.StartMs = ms; else sm.EndMs = ms;
                RenderWave(); UpdateSectLabel(); return;
            }
            if (_waveDrag < 0) return;
            double w2 = WaveCanvas.ActualWidth, totalSec = FileSeconds;     // FILE seconds
            if (w2 <= 0 || totalSec <= 0) return;
            // Handles live on the FILE's time axis (as RenderWave draws them), not on the trimmed render length.
            double sec = Math.Max(0, Math.Min(totalSec, e.GetPosition(WaveCanvas).X / w2 * totalSec));
            int ms2 = (int)Math.Round(sec * 1000.0);
            switch (_waveDrag)
            {
                case 0: TTrimStart.Text = Math.Max(0, ms2).ToString(); break;
                // The handle position is turned back into a distance from the file end. Dragging
                // to 50 s in a 60 s file gives a trim end of 10 s.
                case 1: TTrimEnd.Text = Math.Max(0, (int)Math.Round((totalSec - sec) * 1000.0)).ToString(); break;   // sec from the END — convert to trim-end
                // The fade-in is anchored at the trim start. Dragging left of the trim start
                // clamps to 0.
                case 2: TFadeIn.Text = Math.Max(0, ms2 - (int)Math.Round(TrimStartSec * 1000.0)).ToString(); break;   // ms2 is file-mapped; a fade is trim-anchored — subtract the start trim
                // The fade-out is measured back from the trimmed end point, the same endT that
                // RenderWave uses.
                case 3: { double endMs = totalSec - TrimEndSec; TFadeOut.Text = Math.Max(0, (int)Math.Round((endMs - sec) * 1000.0)).ToString(); } break;
            }
        }

        private void WaveCanvas_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (_sectDragIdx >= 0)   // finish a section boundary drag
            {
                if (_sectDragIdx < _sections.Count)
                {
                    var sm = _sections[_sectDragIdx];
                    // Normalise the order so that StartMs is no greater than EndMs, the rule
                    // _sectPx hit-testing relies on.
                    if (sm.EndMs < sm.StartMs) { var t = sm.StartMs; sm.StartMs = sm.EndMs; sm.EndMs = t; }
                    // Sections shorter than 50 units are dropped, including zero-length ones.
                    if (Math.Abs(sm.EndMs - sm.StartMs) < 50) _sections.RemoveAt(_sectDragIdx);   // a 0-length section (a stray Shift-click) vanishes
                }
                // The edge is released and listeners are notified, even when the section was
                // removed.
                _sectDragIdx = -1; WaveCanvas.ReleaseMouseCapture(); SectionsChanged(); return;
            }
            if (_waveDrag >= 0) { _waveDrag = -1; WaveCanvas.ReleaseMouseCapture(); }
        }
        // ── Sections ─────────────────────────
        // a LIST of all sections ("S1 0:05–0:12  S2 0:30–0:55").
        private void UpdateSectLabel()
        {
            try
            {
                UpdateSectionScope();   // keep the section-scope dropdown in sync with the current sections
                if (LblSect == null) return;
                LblSect.Text = _sections.Count == 0 ? "no sections — Shift+drag on the wave or ＋"
                    : string.Join("  ", _sections.Select((sm, i) =>
                    {   // sections on the FILE axis, 1-based tags
                        string name = string.IsNullOrWhiteSpace(sm.Name) ? $"S{i + 1}" : sm.Name;
                        // Min and Max keep the label ordered while a drag has the edges reversed.
                        return $"{name} {Fmt(Math.Min(sm.StartMs, sm.EndMs) / 1000.0)}–{Fmt(Math.Max(sm.StartMs, sm.EndMs) / 1000.0)}";
                    }));
            }
            catch { }
        }

        // ＋ Section — adds a new section further ALONG the wave each time (starting at a quarter of the file and
        //       shifted by 10 % per existing section, up to 50 %), a quarter of the file wide so it can be dragged at once.
        //       Measured in FILE milliseconds: a section is on the file, like the trims/fades.
        private void BtnSectAdd_Click(object sender, RoutedEventArgs e)
        {
            double fileMs = _mediaDurationMs > 0 ? _mediaDurationMs : 0;     // the original file's length
            if (fileMs <= 0) { LblSect.Text = "no media loaded — nothing to mark."; return; }
            // The snapshot is taken before the list changes, so undo restores the state without
            // the new section.
            PushUndo("＋ Section");   // snapshot before the new section, so ＋ Section is undoable
            // Each existing section moves the start 10 % further, up to 50 %. With 100000 and two
            // sections, the start is 45000 and the end 70000. From five sections on, the start is
            // at 75 % and the end is capped at the file length.
            double shift = Math.Min(0.5, _sections.Count * 0.1) * fileMs;
            double start = Math.Min(fileMs * 0.25 + shift, fileMs * 0.9);
            double end = Math.Min(start + fileMs * 0.25, fileMs);
            _sections.Add(new SectionMark { StartMs = start, EndMs = end });
            SectionsChanged();
        }
        // − Last — removes the most recently created section.
        private void BtnSectDel_Click(object sender, RoutedEventArgs e)
        {
            if (_sections.Count == 0) return;
            PushUndo("− Last");       // snapshot before removing, so − Last is undoable
            _sections.RemoveAt(_sections.Count - 1);
            SectionsChanged();
        }

        // snapshot the sections and points (deep copies) before a change; keeps the last 30 steps.
        private void PushUndo(string what)
        {
            // Deep copies, so later edits to the live marks cannot change a stored snapshot.
            _undo.Add((
                _sections.Select(s => new SectionMark { StartMs = s.StartMs, EndMs = s.EndMs, Name = s.Name, Colour = s.Colour }).ToList(),
                _points.Select(p => new AdjustmentPoint { PositionMs = p.PositionMs, Note = p.Note }).ToList(),
                what));
            // Holds at most 30 steps; the oldest is dropped first.
            if (_undo.Count > 30) _undo.RemoveAt(0);
            UpdateUndoButton();
        }

        private void UpdateUndoButton()
        {
            if (BtnSectUndo == null) return;
            BtnSectUndo.IsEnabled = _undo.Count > 0;
            // The tooltip names the most recent step, the one undo will revert.
            BtnSectUndo.ToolTip = _undo.Count <= 0
                ? "Undo the last change to the sections or points (− Last, ＋ Section, Marks → Sections). Keyboard: Ctrl+Z."
                : "Undo \"" + _undo[_undo.Count - 1].Item3 + "\" (Ctrl+Z)";
        }

        private void BtnSectUndo_Click(object sender, RoutedEventArgs e) { UndoSections(); }
    }
}
