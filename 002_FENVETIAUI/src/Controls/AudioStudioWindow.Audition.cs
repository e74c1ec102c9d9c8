/*
 * Manages the studio's audition side: layout persistence, reading the media length, linking
 * millisecond sliders to text boxes, pushing live mix values to the shared `AudioEngineService.I`,
 * rendering and playing a preview, metering, and presets. `RenderThen` builds a track request from
 * the current controls. It then prepares the track on a background task and hops back to the
 * dispatcher to load and play it. Callers that need playback first go through `EnsureAudition`,
 * which queues actions in `_afterRender` until a render succeeds. `_renderGen` and `_renderCts`
 * let a newer render, a stop, or a window close invalidate a render that is still running.
 * `OnClosed` uses the same cancellation, then reverts or keeps live settings depending on
 * `DialogResult`.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using FENVETIA.Core.Models;
using FENVETIA.Core.Security;
using FENVETIA.UI.Audio;
using FENVETIA.UI.Dialogs;
using Microsoft.Win32;
using NAudio.Wave;

namespace FENVETIA.UI.Controls
{
    public partial class AudioStudioWindow : Window
    {
        /// <summary>
        /// When the window is maximized or minimized, `Left`/`Top`/`Width`/`Height` are not the
        /// restored bounds, so the stored geometry is reused and only the view toggles are
        /// overwritten. Any failure is swallowed, so saving the layout never interrupts the user.
        /// </summary>
        private void SaveLayout()
        {
            try
            {
                LayoutState cur;
                if (WindowState != WindowState.Normal) cur = LoadLayoutOrDefault();
                else cur = new LayoutState { Left = Left, Top = Top, Width = Width, Height = Height };

                // A toggle that does not exist yet is saved as `false`.
                cur.VizMeters = TglMeters?.IsChecked == true;
                cur.VizWave = TglWave?.IsChecked == true;
                cur.VizLimiter = TglLimiter?.IsChecked == true;
                cur.VizEq = TglEq?.IsChecked == true;
                cur.VizComp = TglComp?.IsChecked == true;
                // `StudioMode` is only overwritten when the mode toggle exists; otherwise the
                // loaded or default value stays.
                if (TglMode != null)
                    cur.StudioMode = TglMode.IsChecked == true ? "Static" : "Dynamic";

                // The directory creation and file write happen together under `_layoutLock`, so
                // other holders of that lock never see a half-made folder or interleaved write.
                lock (_layoutLock)
                {
                    var dir = System.IO.Path.GetDirectoryName(LayoutPath);
                    if (!string.IsNullOrWhiteSpace(dir) && !System.IO.Directory.Exists(dir))
                        System.IO.Directory.CreateDirectory(dir);
                    System.IO.File.WriteAllText(LayoutPath, System.Text.Json.JsonSerializer.Serialize(cur));
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns the length in whole milliseconds, rounded, or -1 when the path is blank, the
        /// file is missing, or the reader throws. The reader opens `MediaVault.PlainPath(path)`,
        /// not `path` itself. For example, a `TotalTime` of 1234.6 ms gives 1235.
        /// </summary>
        private static int MeasureDurationMs(string path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path) || !System.IO.File.Exists(path)) return -1;
                using (var reader = new AudioFileReader(MediaVault.PlainPath(path)))
                    return (int)Math.Round(reader.TotalTime.TotalMilliseconds);
            }
            catch { return -1; }
        }

        private void UpdateDurationReadout()
        {
            if (LblFileLen == null) return;
            // Both 0 and the -1 failure value from `MeasureDurationMs` show as unknown.
            if (_mediaDurationMs <= 0)
            {
                LblFileLen.Text = "file length: unknown";
                LblFileLen.Foreground = Tb("Kt.Studio.Blue", "#7FB4E8");
                return;
            }
            var t = TimeSpan.FromMilliseconds(_mediaDurationMs);
            // For 83456 ms this reads "83,456 ms (1:23.456)"; the `N0` grouping separator follows
            // the current culture.
            string text = $"file: {_mediaDurationMs:N0} ms ({(int)t.TotalMinutes}:{t.Seconds:00}.{t.Milliseconds:000})";
            // Trim end counts by magnitude, so -500 and 500 each remove 500 ms. For a 3000 ms file
            // with trim start 2000 and trim end -1000, the total of 3000 reaches the length and
            // the warning shows.
            int trimmed = ParseInt(TTrimStart.Text) + Math.Abs(ParseIntSigned(TTrimEnd.Text));
            if (trimmed >= _mediaDurationMs && trimmed > 0)
            {
                LblFileLen.Text = text + "  →  trims consume the whole file: SILENCE";
                LblFileLen.Foreground = Tb("Kt.Studio.Warn", "#FF5A5A");
                return;
            }
            LblFileLen.Text = text;
            LblFileLen.Foreground = Tb("Kt.Studio.Blue", "#7FB4E8");
        }

        /// <summary>
        /// Couples a slider and a text box for one millisecond value. The box holds the exact
        /// number, including any sign; the slider shows only the magnitude. Typing a value past the
        /// slider's range widens it to 1.25 times that value, capped at `hardCeiling` but never
        /// below 100.
        /// </summary>
        private void WireHybridMs(Slider s, TextBox b, RepeatButton up, RepeatButton dn,
                                  double initialMax, bool signedMagnitude = false,
                                  double hardCeiling = 600000)
        {
            s.Minimum = 0;
            s.Maximum = Math.Max(100, initialMax);
            s.SmallChange = 10;
            s.LargeChange = 100;
            s.ToolTip =
                "Drag for feel — the range doubles when you reach the edge. " +
                "Type the exact number in the box. Double-click to zoom the range back around the value.";
            if (signedMagnitude) s.ToolTip += " Signed field: the MAGNITUDE is what acts (−1000 ≡ 1000).";
            up.ToolTip = "+1 ms per click (hold to repeat)";
            dn.ToolTip = "−1 ms per click (hold to repeat)";

            // `syncing` is shared by the closures below. It stops a slider change that rewrites
            // the box from bouncing back into the slider, and the reverse.
            bool syncing = false;
            double AbsoluteCeiling = Math.Max(100d, hardCeiling);
            s.ValueChanged += (_, __) =>
            {
                if (syncing) return;
                syncing = true;
                int dragged = (int)(s.Value + 0.5);
                // In signed mode the box keeps its sign. With -300 in the box, dragging to 450
                // writes "-450".
                b.Text = (signedMagnitude && ParseIntSigned(b.Text) < 0 ? -dragged : dragged).ToString(CultureInfo.InvariantCulture);
                syncing = false;
            };
            b.TextChanged += (_, __) =>
            {
                if (syncing) return;
                // Text that does not parse, such as an empty box or a lone minus during typing,
                // leaves the slider where it is.
                if (!int.TryParse(b.Text?.Trim(), out int typed)) return;
                // In unsigned mode a negative entry moves the slider to 0.
                int mag = signedMagnitude ? Math.Abs(typed) : Math.Max(0, typed);
                if (mag > s.Maximum)
                {
                    // For example, with a maximum of 1000, typing 4000 sets the maximum to 5000,
                    // or to the ceiling if that is lower.
                    s.Maximum = Math.Min(AbsoluteCeiling, mag * 1.25);
                }

                syncing = true;
                // If the ceiling is below the typed magnitude, the slider stops at its maximum
                // while the box keeps the larger number.
                s.Value = Math.Min(mag, s.Maximum);
                syncing = false;
            };
            // Double-click zooms the range around the current value. The span is the larger of
            // 4×value and 30×`SmallChange`. For value 200 and `SmallChange` 10, the span is 800,
            // the range becomes 0–1000, `SmallChange` is about 13.3 and `LargeChange` about 133.
            s.MouseDoubleClick += (_, __) =>
            {
                double centre = s.Value;
                double span = Math.Max(centre * 4, s.SmallChange * 30);
                // After a zoom the minimum can be above 0; the range only widens again through
                // typing or a later double-click.
                s.Minimum = Math.Max(0, centre - span);
                s.Maximum = Math.Min(AbsoluteCeiling, centre + span);
                s.SmallChange = Math.Max(1, span / 60);
                s.LargeChange = s.SmallChange * 10;
            };
            // The step buttons only edit the box text; the `TextChanged` handler then moves the
            // slider.
            up.Click += (_, __) => b.Text = (ParseIntSigned(b.Text) + 1).ToString(CultureInfo.InvariantCulture);
            dn.Click += (_, __) => b.Text = (ParseIntSigned(b.Text) - 1).ToString(CultureInfo.InvariantCulture);

            // Syncs the slider once to whatever the box already holds when wiring happens,
            // widening the range if needed, without rewriting the box.
            if (int.TryParse(b.Text?.Trim(), out int ini))
            {
                int magnitude = signedMagnitude ? Math.Abs(ini) : Math.Max(0, ini);
                if (magnitude > s.Maximum)
                    s.Maximum = Math.Min(AbsoluteCeiling, magnitude * 1.25);
                syncing = true; s.Value = Math.Min(magnitude, s.Maximum); syncing = false;
            }
        }

        /// <summary>
        /// Caps the fade and trim boxes at the file length; does nothing while the length is
        /// unknown. Trim end always comes back negative when capped: with a 2000 ms file, "5000"
        /// becomes "-2000".
        /// </summary>
        private void ClampTimeBoxesToFile()
        {
            if (_mediaDurationMs <= 0) return;
            int fileMs = _mediaDurationMs;

            void clamp(TextBox b, bool signed)
            {
                // Unparsable text is left untouched.
                if (!int.TryParse(b.Text?.Trim(), out int v)) return;

                int m = signed ? Math.Abs(v) : Math.Max(0, v);
                if (m > fileMs)
                {
                    b.Text = (signed ? -fileMs : fileMs).ToString(CultureInfo.InvariantCulture);
                }
            }
            clamp(TFadeIn, false);
            clamp(TFadeOut, false);
            clamp(TTrimStart, false);
            clamp(TTrimEnd, true);
        }

        /// <summary>
        /// Sends volume, pan, mute, solo and offset straight to this tile's engine channel. It does
        /// nothing while `_loading` is set or before an engine id exists, and it swallows engine
        /// errors.
        /// </summary>
        private void LivePush()
        {
            if (_loading) return;
            if (string.IsNullOrWhiteSpace(_engineId)) return;
            try
            {
                var eng = AudioEngineService.I;
                eng.SetTileVolume(_engineId, (float)SVol.Value);
                eng.SetTilePan(_engineId, (float)SPan.Value);
                eng.SetTileMute(_engineId, CMute.IsChecked == true);
                eng.SetTileSolo(_engineId, CSolo.IsChecked == true);
                eng.SetTileOffsetMs(_engineId, ParseInt(TOffset.Text));
            }
            catch { }
        }

        private void BtnAudition_Click(object sender, RoutedEventArgs e)
        {
            RenderThen(null);
        }

        /// <summary>
        /// Runs `then` once audition is playing. If a render is in progress, `then` waits in the
        /// queue; if audition has already started, it runs now; otherwise a render starts with
        /// `then` queued.
        /// </summary>
        private void EnsureAudition(Action then)
        {
            if (_rendering) { _afterRender.Add(then); return; }
            if (_auditionStarted) { then(); return; }
            RenderThen(then);
        }

        /// <summary>
        /// Processing values come from `Collect()`. Mute and offset come from the live controls,
        /// and solo is always off for the preview. A section-scope trim, when set, replaces the
        /// tile's own trims.
        /// </summary>
        private AudioEngineService.TrackRequest BuildAuditionRequest()
        {
            var s = Collect();
            var req = new AudioEngineService.TrackRequest
            {
                TileId = _engineId,
                Kind = AudioEngineService.TrackKind.WavOrMp3,
                Path = _mediaPath,
                Volume = s.Volume,
                Pan = s.Pan,
                Mute = CMute.IsChecked == true,
                Solo = false,
                StartOffsetMs = ParseInt(TOffset.Text),
                GainDb = s.GainDb,
                TileHeadroom = s.Headroom,
                LimiterEnabled = s.LimiterEnabled,
                LimiterDrive = s.LimiterDrive,
                NormalizeEnabled = s.NormalizeEnabled,
                NormalizeTargetPeak = s.NormalizeTargetPeak,
                FadeInMs = s.FadeInMs,
                FadeOutMs = s.FadeOutMs,
                TrimStartMs = _scopeTrimStartMs ?? s.TrimStartMs,
                TrimEndMs = _scopeTrimEndMs ?? s.TrimEndMs,
                EqEnabled = s.EqEnabled,
                EqLowDb = s.EqLowDb,
                EqMidDb = s.EqMidDb,
                EqHighDb = s.EqHighDb,
                EqLowFreq = s.EqLowFreq,
                EqLowQ = s.EqLowQ,
                EqMidFreq = s.EqMidFreq,
                EqMidQ = s.EqMidQ,
                EqHighFreq = s.EqHighFreq,
                EqHighQ = s.EqHighQ,
                HpEnabled = s.HpEnabled,
                HpFreq = s.HpFreq,
                HpQ = s.HpQ,
                LpEnabled = s.LpEnabled,
                LpFreq = s.LpFreq,
                LpQ = s.LpQ,
                CompEnabled = s.CompEnabled,
                CompThresholdDb = s.CompThresholdDb,
                CompRatio = s.CompRatio,
                CompAttackMs = s.CompAttackMs,
                CompReleaseMs = s.CompReleaseMs,
                CompMakeupDb = s.CompMakeupDb,
                InvertPolarity = s.InvertPolarity,
                PhaseDelaySamples = s.PhaseDelaySamples,
            };
            return req;
        }

        /// <summary>
        /// Stores the button's normal content the first time, so it can be put back when rendering
        /// ends. A null cursor falls back to the default.
        /// </summary>
        private void SetRendering(bool on)
        {
            _rendering = on;
            try
            {
                if (BtnAudition != null)
                {
                    if (_auditionIdleContent == null) _auditionIdleContent = BtnAudition.Content;
                    BtnAudition.Content = on ? "⏳ Rendering…" : _auditionIdleContent;
                }
                Cursor = on ? Cursors.AppStarting : null;
            }
            catch { }
        }

        private void RenderThen(Action then)
        {
            // Without a usable file nothing is queued: `then` is dropped, and only the header text
            // reports why.
            if (string.IsNullOrWhiteSpace(_mediaPath) || string.IsNullOrWhiteSpace(_engineId)
                || !System.IO.File.Exists(_mediaPath))
            {
                HeadSub.Text = "(no media file available for audition)";
                return;
            }
            if (then != null) _afterRender.Add(then);

            AudioEngineService.TrackRequest req;
            try
            {
                // With section scope on, `UpdateSectionScope` sets the override trims; with it
                // off, they are cleared so the tile's own trims apply.
                if (TglSectionScope?.IsChecked == true)
                {
                    UpdateSectionScope();
                }
                else
                {
                    _scopeTrimStartMs = null;
                    _scopeTrimEndMs = null;
                }
                FENVETIA.Core.Utils.Logger.Log(
                    $"[Studio] audition load: scopeOn={TglSectionScope?.IsChecked == true} " +
                    $"sections={_sections.Count} scopeTrimStart={_scopeTrimStartMs?.ToString() ?? "null"} " +
                    $"scopeTrimEnd={_scopeTrimEndMs?.ToString() ?? "null"} mediaMs={_mediaDurationMs}");
                req = BuildAuditionRequest();
            }
            catch (Exception ex)
            {
                // A failure while building the request drops every queued action, including ones
                // queued by earlier calls.
                _afterRender.Clear();
                HeadSub.Text = "Audition failed: " + ex.Message;
                return;
            }

            // Cancels any earlier render. The new token and generation number identify this
            // render, so only its own continuation may act.
            try { _renderCts?.Cancel(); } catch { }
            var cts = new CancellationTokenSource();
            _renderCts = cts;
            int gen = ++_renderGen;

            // Works out the played window in seconds. For example, `FileSeconds` 10, trim start
            // 1500 and trim end -2000 give a start of 1.5 s and a length of 6.5 s. A negative trim
            // start counts as 0, and the length never drops below 0.
            double newStartSec = Math.Max(0, req.TrimStartMs) / 1000.0;
            double newLenSec = Math.Max(0.0,
                FileSeconds - newStartSec - Math.Abs(req.TrimEndMs) / 1000.0);

            SetRendering(true);
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var eng = AudioEngineService.I;
            // Preparation runs on the thread pool. The continuation runs whether that succeeded,
            // faulted or was cancelled, and posts its work back to the UI thread.
            System.Threading.Tasks.Task.Run(() =>
                eng.PrepareSelection(new[] { req }, cts.Token)
            ).ContinueWith(task => Dispatcher.BeginInvoke((Action)(() =>
            {
                // The result is read only after a successful run; a fault or cancellation leaves
                // `sel` null.
                var sel = task.Status == System.Threading.Tasks.TaskStatus.RanToCompletion ? task.Result : null;
                // A newer render, a stop, or the window closing has moved on. The prepared data is
                // disposed, and `_rendering` and the queue are left for whichever render is
                // current.
                if (gen != _renderGen || _studioClosed)
                {
                    sel?.Dispose();
                    return;
                }
                SetRendering(false);
                // Snapshots and clears the queue before running it, so actions that queue again
                // wait for the next render.
                var cont = _afterRender.ToList();
                _afterRender.Clear();

                // A fault, an empty result or a cancellation all end here. The exception text is
                // used when there is one.
                if (task.IsFaulted || sel == null || sel.Count == 0)
                {
                    sel?.Dispose();
                    string why = task.Exception?.GetBaseException().Message
                                 ?? "the recording could not be read";
                    HeadSub.Text = "Audition failed: " + why;
                    FENVETIA.Core.Utils.Logger.Log("[Studio] render failed: " + why);
                    return;
                }

                try
                {
                    // The render window and the clean "baked" state are only recorded after
                    // loading and playback have started without throwing.
                    eng.LoadPrepared(sel);
                    _renderStartSec = newStartSec;
                    _renderLenSec = newLenSec;
                    eng.Play();
                    _auditionStarted = true;
                    _bakeDirty = false; UpdateDirtyDot();
                    FENVETIA.Core.Utils.Logger.Log($"[Studio] render ready in {sw.ElapsedMilliseconds} ms (background)");
                }
                catch (Exception ex)
                {
                    HeadSub.Text = "Audition failed: " + ex.Message;
                    return;
                }

                // Queued actions run only after playback has started, and each runs on its own so
                // one failure doesn't stop the rest.
                foreach (var a in cont)
                {
                    try { a(); }
                    catch (Exception ex) { FENVETIA.Core.Utils.Logger.Log("[Studio] after-render step failed: " + ex.Message); }
                }
            })));
        }

        /// <summary>
        /// Increasing `_renderGen` makes any in-flight continuation discard its result.
        /// </summary>
        private void CancelRender()
        {
            _renderGen++;
            try { _renderCts?.Cancel(); } catch { }
            _afterRender.Clear();
            if (_rendering) SetRendering(false);
        }

        private void BtnAuditionStop_Click(object sender, RoutedEventArgs e)
        {
            CancelRender();
            try { AudioEngineService.I.StopAll(); } catch { }
            _auditionStarted = false;
        }

        /// <summary>
        /// Marks the window closed before cancelling, so a late render continuation disposes its
        /// data instead of playing. It then clears the decode cache and closes the helper windows.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            _studioClosed = true;
            CancelRender();
            try { AudioEngineService.ClearDecodeCache(); } catch { }
            try { _notesWindow?.Close(); } catch { }
            try { _sectWin?.Close(); } catch { }
            try { _helpWin?.Close(); } catch { }
            try { _advisorWin?.Close(); } catch { }
            try { _zoomWin?.Close(); } catch { }

            // When the dialog was not accepted, live settings go back to the original.
            if (!(DialogResult ?? false))
                RestoreLiveToOriginal();

            // Even when the dialog is cancelled, edited points are kept. The original settings are
            // cloned, so other edits stay reverted, and only the point positions, notes and
            // point-button limit are applied.
            if (!(DialogResult ?? false) && _pointsDirty && ApplyLive != null)
            {
                try
                {
                    var keep = _original.Clone();
                    keep.AdjustmentPoints = _points
                        .Select(p => new AudioTileSettings.AdjustmentPoint
                        {
                            PositionMs = p.PositionMs,
                            Note = p.Note,
                        })
                        .ToList();
                    keep.MaxPointButtons = _maxPointButtons;
                    ApplyLive(keep);
                }
                catch (Exception ex)
                {
                    FENVETIA.Core.Utils.Logger.Log("[Studio] point persist on close failed: " + ex.Message);
                }
            }
            try { _tpTimer?.Stop(); } catch { }
            try { _reAudTimer?.Stop(); } catch { }
            // Playback is stopped only if this window started an audition.
            if (_auditionStarted)
            {
                try { AudioEngineService.I.StopAll(); } catch { }
                _auditionStarted = false;
            }
            base.OnClosed(e);
        }

        /// <summary>
        /// Maps linear amplitude onto 0..1 across -48..0 dBFS. For example, 0.5 is about -6.02 dB,
        /// which gives about 0.875. Values at or below 1e-6 give 0, and anything above full scale
        /// is clamped to 1.
        /// </summary>
        private static double DbFrac(float lin)
        {
            if (lin <= 1e-6f) return 0;
            double db = 20 * Math.Log10(lin);
            double f = (db + 48.0) / 48.0;
            return f < 0 ? 0 : (f > 1 ? 1 : f);
        }

        private void UpdateMeters()
        {
            try
            {
                var eng = AudioEngineService.I;
                // A full-scale bar is 106 px tall; the minimum of 1 px keeps each bar visible.
                MtrLRms.Height = Math.Max(1, DbFrac(eng.MeterRmsL) * 106);
                MtrRRms.Height = Math.Max(1, DbFrac(eng.MeterRmsR) * 106);
                MtrLPeak.Height = Math.Max(1, DbFrac(eng.MeterPeakL) * 106);
                MtrRPeak.Height = Math.Max(1, DbFrac(eng.MeterPeakR) * 106);
                float c = eng.MeterCorrelation;
                // Correlation of 0.5 or more is coloured green, 0 up to 0.5 amber, and negative
                // red.
                LCorr.Text = (c >= 0 ? "+" : "") + c.ToString("0.00", CultureInfo.InvariantCulture);
                LCorr.Foreground = new SolidColorBrush(c >= 0.5
                    ? Color.FromRgb(0x2F, 0xA8, 0x4F)
                    : (c >= 0 ? Color.FromRgb(0xE6, 0xC2, 0x4A) : Color.FromRgb(0xE0, 0x5A, 0x4A)));
                RenderScope(eng);
            }
            catch { }
        }

        /// <summary>
        /// Draws a stereo X/Y plot turned 45°: x follows L−R and y follows L+R upward. Mono
        /// material with L=R=0.5 lands at x=cx, y=cy−half, a vertical trace. The √2 factor keeps a
        /// full-scale L+R sum inside 45% of the smaller side.
        /// </summary>
        private void RenderScope(AudioEngineService eng)
        {
            var cv = ScopeCanvas;
            double W = cv.ActualWidth, H = cv.ActualHeight;
            if (W < 8 || H < 8) return;
            // The canvas is cleared before copying, so no data leaves it empty rather than showing
            // the last trace.
            cv.Children.Clear();
            // `_scopeBuf` holds interleaved L,R pairs; `n` counts pairs, as the `i*2` indexing
            // shows.
            int n = eng.CopyScope(_scopeBuf);
            if (n <= 0) return;
            double cx = W / 2.0, cy = H / 2.0, half = Math.Min(W, H) * 0.45 / Math.Sqrt(2);
            var pc = new PointCollection(n);
            // Above 1200 pairs, every second one is drawn.
            int stride = n > 1200 ? 2 : 1;
            for (int i = 0; i < n; i += stride)
            {
                float l = _scopeBuf[i * 2], r = _scopeBuf[i * 2 + 1];
                double x = cx + (l - r) * half, y = cy - (l + r) * half;
                pc.Add(new Point(x, y));
            }
            var line = new Polyline
            {
                Points = pc,
                Stroke = new SolidColorBrush(Color.FromArgb(0xB0, 0x3F, 0xB9, 0x50)),
                StrokeThickness = 0.6,
                StrokeLineJoin = PenLineJoin.Round,
            };
            cv.Children.Add(line);
        }
        /// <summary>
        /// `_presetLoading` stops `SelectionChanged` from applying a preset while the list is
        /// rebuilt. Reselection matches names ignoring case, and `finally` resets the flag even
        /// after an error.
        /// </summary>
        private void RefreshPresetList(string selectName = null)
        {
            try
            {
                _presetLoading = true;
                CmbPreset.Items.Clear();
                foreach (var n in FENVETIA.Core.Services.AudioStudioPresets.Names())
                    CmbPreset.Items.Add(n);
                if (selectName != null)
                    CmbPreset.SelectedItem = CmbPreset.Items.Cast<object>()
                        .FirstOrDefault(o => string.Equals(o?.ToString(), selectName,
                            StringComparison.OrdinalIgnoreCase));
            }
            catch { }
            finally { _presetLoading = false; }
        }

        /// <summary>
        /// Applying a preset fills the controls, pushes live values to the engine and redraws the
        /// wave.
        /// </summary>
        private void CmbPreset_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_presetLoading) return;
            var name = CmbPreset.SelectedItem?.ToString();
            if (string.IsNullOrWhiteSpace(name)) return;
            var p = FENVETIA.Core.Services.AudioStudioPresets.Get(name);
            if (p?.Settings == null) return;
            LoadInto(p.Settings);
            LivePush();
            RenderWave();
        }

        /// <summary>
        /// Overwrites the selected preset, or falls back to Save As when none is selected. The
        /// success text shows only when `Save` returns true.
        /// </summary>
        private void BtnPresetSave_Click(object sender, RoutedEventArgs e)
        {
            var name = CmbPreset.SelectedItem?.ToString();
            if (string.IsNullOrWhiteSpace(name))
            {
                BtnPresetSaveAs_Click(sender, e);
                return;
            }
            var s = Collect();
            // Points, sections and the point-button limit are reset, so a preset carries only
            // processing settings, never a file's markers.
            s.AdjustmentPoints = new List<AudioTileSettings.AdjustmentPoint>();
            s.Sections = new List<AudioTileSettings.SectionMark>();
            s.MaxPointButtons = 24;
            if (FENVETIA.Core.Services.AudioStudioPresets.Save(name, s, ""))
                HeadSub.Text = "preset “" + name + "” saved ✓";
        }

        /// <summary>
        /// After a successful save, the list is rebuilt with the new name selected; the selection
        /// handler is suppressed, so the controls are not reloaded.
        /// </summary>
        private void BtnPresetSaveAs_Click(object sender, RoutedEventArgs e)
        {
            var name = PromptForName("Save preset as", "");
            if (string.IsNullOrWhiteSpace(name)) return;
            var s = Collect();
            s.AdjustmentPoints = new List<AudioTileSettings.AdjustmentPoint>();
            s.Sections = new List<AudioTileSettings.SectionMark>();
            s.MaxPointButtons = 24;
            if (FENVETIA.Core.Services.AudioStudioPresets.Save(name, s, ""))
            {
                RefreshPresetList(name);
                HeadSub.Text = "preset “" + name + "” saved ✓";
            }
        }

        /// <summary>
        /// Deletes the selected preset after a Yes confirmation, then rebuilds the list with
        /// nothing selected.
        /// </summary>
        private void BtnPresetDelete_Click(object sender, RoutedEventArgs e)
        {
            var name = CmbPreset.SelectedItem?.ToString();
            if (string.IsNullOrWhiteSpace(name)) return;
            if (KolateMessageBox.Show("Delete preset “" + name + "”?", "Dratano — Presets",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            if (FENVETIA.Core.Services.AudioStudioPresets.Delete(name))
            {
                RefreshPresetList(null);
                HeadSub.Text = "preset “" + name + "” deleted";
            }
        }
    }
}
