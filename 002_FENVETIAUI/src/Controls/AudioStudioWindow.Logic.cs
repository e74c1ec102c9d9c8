using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using FENVETIA.Core.Models;
using FENVETIA.Core.Services;
using FENVETIA.Core.Utils;
using FENVETIA.Core.Security;
using FENVETIA.UI.Audio;
using FENVETIA.UI.Dialogs;
using FENVETIA.UI.Services;

namespace FENVETIA.UI.Controls
{
    public partial class AudioStudioWindow
    {
        // ---- exports ------------------------------------------------------
        // Slice the selected region out of the tile's audio into a 16-bit WAV.
        /// <summary>
        /// Write the selected region to a 16-bit PCM WAV.
        /// </summary>
        private static void ExportSectionWav(string mediaPath, double aMs, double bMs, string outPath)
        {
            // The slice is cut from the file at MediaVault.PlainPath(mediaPath), not from
            // mediaPath directly.
            using var reader = new AudioFileReader(MediaVault.PlainPath(mediaPath));
            // This counts interleaved samples, so it is frames times channels.
            // MicroFadeSampleProvider needs it to know where the slice ends.
            long totalSamples = (long)((bMs - aMs) / 1000.0 * reader.WaveFormat.SampleRate)
                                * reader.WaveFormat.Channels;
            // The edge fade is 5 ms of interleaved samples, capped at a quarter of the slice. At
            // 44100 Hz stereo that is 0.005 × 44100 × 2 = 441 samples. A 1000-sample slice gets at
            // most 250.
            int fade = (int)Math.Min(0.005 * reader.WaveFormat.SampleRate * reader.WaveFormat.Channels,
                                     totalSamples / 4.0);
            var segment = new MicroFadeSampleProvider(
                new OffsetSampleProvider(reader) {
                    SkipOver = TimeSpan.FromMilliseconds(aMs),
                    Take     = TimeSpan.FromMilliseconds(bMs - aMs)
                }, fade, totalSamples);
            // CreateWaveFile16 writes at the reader's sample rate and channel count, converting to
            // 16-bit PCM.
            WaveFileWriter.CreateWaveFile16(outPath, segment);
        }

        /// <summary>
        /// Write a spliced render as a 16-bit PCM WAV: first [aSkipMs..aSkipMs+aTakeMs],
        /// then [bSkipMs..bSkipMs+bTakeMs], joined with a ~10 ms crossfade.
        /// </summary>
        private static void RenderSplice(string mediaPath,
            double aSkipMs, double aTakeMs,
            double bSkipMs, double bTakeMs,
            string outPath)
        {
            string srcPath = MediaVault.PlainPath(mediaPath);
            // Two readers so an overlap (A beyond B's end) doesn't share a position.
            using var ara = new AudioFileReader(srcPath);
            // Both readers open the same source file, so A's SkipOver and B's SkipOver advance
            // separate positions.
            using var arb = new AudioFileReader(srcPath);
            int ch = ara.WaveFormat.Channels;
            int rate = ara.WaveFormat.SampleRate;
            double total = ara.TotalTime.TotalMilliseconds;

            // Clamp to the file; a negative take means "to the end".
            aSkipMs = Math.Max(0, Math.Min(aSkipMs, total));
            bSkipMs = Math.Max(0, Math.Min(bSkipMs, total));
            // A negative take is replaced before the clamp. So -1 from RenderSectionAction means
            // "from the skip point to the end of the file".
            if (aTakeMs < 0) aTakeMs = total - aSkipMs;
            if (bTakeMs < 0) bTakeMs = total - bSkipMs;
            aTakeMs = Math.Max(0, Math.Min(aTakeMs, total - aSkipMs));
            bTakeMs = Math.Max(0, Math.Min(bTakeMs, total - bSkipMs));

            // Spans are in frames per channel. They are multiplied by ch wherever interleaved
            // samples are needed.
            long aSpan = (long)(aTakeMs / 1000.0 * rate);
            long bSpan = (long)(bTakeMs / 1000.0 * rate);
            // The crossfade is 10 ms of frames but never longer than either part. At 44100 Hz that
            // is 441 frames. If either part is empty, fade is 0 and the two parts are simply
            // joined.
            long fade  = Math.Min((long)(0.01 * rate), Math.Min(aSpan, bSpan));
            var a = new OffsetSampleProvider(ara) {
                SkipOver = TimeSpan.FromMilliseconds(aSkipMs),
                Take     = TimeSpan.FromMilliseconds(aTakeMs)
            };
            var b = new OffsetSampleProvider(arb) {
                SkipOver = TimeSpan.FromMilliseconds(bSkipMs),
                Take     = TimeSpan.FromMilliseconds(bTakeMs)
            };
            // The overlap is counted once, so the output is shorter than the two parts by one
            // fade. For aSpan 44100, bSpan 88200, fade 441 in stereo: (44100 + 88200 − 441) × 2 =
            // 263718 samples.
            long totalSamples = (aSpan + bSpan - fade) * ch;
            var mixed = new MicroFadeSampleProvider(
                new SpliceProvider(a, aSpan * ch, b, fade * ch, ch),
                (int)Math.Min(0.005 * rate * ch, totalSamples / 4.0), totalSamples);
            WaveFileWriter.CreateWaveFile16(outPath, mixed);
        }

        // ---- section actions (from the studio header buttons) ----------
        // Renders the chosen section [StartMs..EndMs] via RenderSplice:
        //   0 = Remove (drops the section; A=[0..s], B=[e..]),
        //   1 = Start  (the section copied in front of the whole file),
        //   2 = End    (the whole file followed by the section).
        // Returns true when SaveSectionFile accepted the render; the caller repaints.
        /// <summary>
        /// Render a section action and hand the result to SaveSectionFile.
        /// </summary>
        private bool RenderSectionAction(int i, int mode)
        {
            // Every guard returns false before anything is rendered, so the caller only repaints
            // after a real save attempt.
            if (i < 0 || i >= _sections.Count) return false;
            if (string.IsNullOrWhiteSpace(_mediaPath) || !File.Exists(_mediaPath)) return false;
            if (SaveSectionFile == null) return false;
            // With no known duration the bounds are not clamped from above, only floored at zero.
            double dur = _mediaDurationMs > 0 ? _mediaDurationMs : double.MaxValue;
            // Start and End may be stored in either order. Start 9000 with End 4000 gives s = 4000
            // and e = 9000.
            double s = Math.Max(0, Math.Min(Math.Min(_sections[i].StartMs, _sections[i].EndMs), dur));
            double e = Math.Max(0, Math.Min(Math.Max(_sections[i].StartMs, _sections[i].EndMs), dur));
            // Sections under 50 ms are refused. Neither a render nor a save is attempted for them.
            if (e - s < 50) return false;

            // Name the derived part after its section + what we keep.
            string stem = Path.GetFileNameWithoutExtension(_mediaPath);
            // A blank or null section name falls back to its 1-based label, so section 0 becomes
            // "S1".
            string sName = (_sections[i].Name ?? "").Trim();
            if (sName.Length == 0) sName = $"S{i + 1}";
            string baseName = mode switch {
                0 => stem + "_cut_" + sName,
                1 => stem + "_" + sName + "_at_start",
                _ => stem + "_" + sName + "_at_end"
            };
            string name = baseName;
            // The section name is user text and ends up in a file name. Every character the
            // platform rejects in file names becomes '_'.
            foreach (char bad in Path.GetInvalidFileNameChars())
                name = name.Replace(bad, '_');
            string tmp = StudioTempWav(name);
            try {
                switch (mode) {
                    case 0: // Remove
                        // For Remove, A runs from 0 to s and B runs from e to the end. The section
                        // is dropped and the two sides are crossfaded together.
                        RenderSplice(_mediaPath, 0, s, e, -1, tmp);
                        break;
                    case 1: // Start
                        // For Start, A is the section itself and B is the whole file from 0.
                        RenderSplice(_mediaPath, s, e - s, 0, -1, tmp);
                        break;
                    default: // End
                        // For End, A is the whole file and B is the section.
                        RenderSplice(_mediaPath, 0, -1, s, e - s, tmp);
                        break;
                }
                // The save receives the temp path and the sanitised name. Its bool is what this
                // method returns.
                bool ok = SaveSectionFile(tmp, name);
                Logger.Log($"[Studio] SectionAction(mode={mode}, i={i}) '{name}' {s:F0}–{e:F0} ms ok={ok}");
                // The temp render is deleted whatever the outcome of the save.
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                return ok;
            }
            catch (Exception ex) {
                // If the render throws, the failure is logged and false is returned. The deletion
                // above is skipped on this path.
                Logger.Log($"[Studio] SectionAction(mode={mode}, i={i}) failed: {ex.Message}");
                return false;
            }
        }

        // mm:ss.ms for the transport scrub line.
        static string Fmt(double sec)
        {
            // Negative input shows as 00:00.000.
            if (sec < 0) sec = 0;
            var t = TimeSpan.FromSeconds(sec);
            // Minutes come from TotalMinutes, so they do not wrap at an hour. 4503.25 s shows as
            // "75:03.250".
            return $"{(int)t.TotalMinutes:00}:{t.Seconds:00}.{t.Milliseconds:000}";
        }

        // "00m00s" label.
        static string FmtName(double ms)
        {
            var t = TimeSpan.FromMilliseconds(ms < 0 ? 0 : ms);
            // Milliseconds are dropped, not rounded. 61999 ms gives "01m01s".
            return $"{(int)t.TotalMinutes:00}m{t.Seconds:00}s";
        }

        // Pull current transport position + status into the scrub line and
        // repaint the playhead. The scrub line counts FILE time (render start +
        // engine position); with section scope on it also shows the engine's own
        // position inside the scoped render.
        void UpdateTransportUi()
        {
            try {
                var engine = AudioEngineService.I;
                // Before an audition exists, the position reads 0 and the length falls back to
                // PlayableSeconds.
                double engineSec = _auditionStarted ? engine.PositionSeconds : 0;
                double enginePlayable = _auditionStarted && engine.DurationSeconds > 0
                    ? engine.DurationSeconds : PlayableSeconds;
                // All "file" values below are in seconds. fileTime is the render's start in the
                // file plus the engine's offset into the render.
                double fileSec = FileSeconds;
                // "section" context only when scope is ON and a scope trim was resolved.
                bool sectionCtx = TglSectionScope?.IsChecked == true && _scopeTrimStartMs.HasValue;
                double fileTime = RenderStartSec + engineSec;
                if (LTpPos != null)
                    LTpPos.Text = sectionCtx
                        ? $"Position: {Fmt(engineSec)} / {Fmt(enginePlayable)}   (section {Fmt(fileTime)} of {Fmt(fileSec)})  -{Fmt(Math.Max(0, enginePlayable - engineSec))}"
                        : $"Position: {Fmt(fileTime)} / {Fmt(fileSec)}  -{Fmt(Math.Max(0, enginePlayable - engineSec))}";
                if (BtnTpPlayPause != null)
                    BtnTpPlayPause.Content = _auditionStarted && engine.IsPlaying && !engine.IsPaused ? "⏸" : "▶";
                // The pause point has been left (or the track ended while we sat):
                // rebuild the buttons WITHOUT the ⏸ highlight, once per cleared pause.
                if (_pointPaused && (!engine.IsPlaying || !engine.IsPaused)) {
                    _pointPaused = false;
                    RebuildPointButtons();
                }

                // Countdown cue towards the next point: the playhead line and its
                // time text turn yellow at 3s out, violet at 2s, white at 1s. Only
                // while actually running.
                var cue = System.Windows.Media.Brushes.Cyan;
                System.Windows.Media.Brush cueText = null;
                if (_auditionStarted && engine.IsPlaying && !engine.IsPaused) {
                    // p is compared with fileTime, so these values are seconds. If no point lies
                    // ahead, nextMs stays at MaxValue and no cue colour is applied.
                    double nextMs = double.MaxValue;
                    for (int i = 0; i < _points.Count; i++) {
                        double p = _points[i].PositionMs / 1000.0;
                        const double Eps = 0.05;
                        // Eps keeps a point the playhead has just passed, by up to 0.05 s, as the
                        // "next" one. Then ahead is slightly negative and the white cue holds on
                        // the mark.
                        if (p >= fileTime - Eps && p < nextMs) nextMs = p;
                    }
                    double ahead = nextMs - fileTime;
                    // The tests run from the nearest threshold outward, so a point 0.8 s ahead
                    // shows white, not violet or yellow.
                    if (ahead <= 1) {
                        cue = System.Windows.Media.Brushes.White;
                        cueText = Tb("Kt.TextHeading", "#8CC4F5");
                    } else if (ahead <= 2) {
                        cue = BrushViolet;
                        cueText = Tb("Kt.Studio.Violet", "#9E6BD9");
                    } else if (ahead <= 3) {
                        cue = System.Windows.Media.Brushes.Yellow;
                        cueText = Tb("Kt.Studio.Amber", "#E8B849");
                    }
                }
                if (LTpPos != null) {
                    // The label's own foreground is captured once. It is restored whenever no cue
                    // applies.
                    _lTpPosBrush ??= LTpPos.Foreground;
                    LTpPos.Foreground = cueText ?? _lTpPosBrush;
                }

                // Requiring fileSec > 0 keeps the division below from dividing by zero before a
                // duration is known.
                if (_playheadLine != null && WaveCanvas != null && fileSec > 0) {
                    // Draw the playhead at the file-time position (== fileTime),
                    // not the engine's own clock.
                    double x = Math.Min(fileTime, fileSec) / fileSec * WaveCanvas.ActualWidth;
                    _playheadLine.X1 = x;
                    _playheadLine.X2 = x;
                    _playheadLine.Stroke = cue;
                    _playheadLine.Visibility = _auditionStarted
                        ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                }

                // One-shot STOP points + armed section stops: pause and park the
                // cursor on the mark. Positions are FILE time converted to render
                // time; a jump of more than a second since the previous scan just
                // re-syncs the scan origin instead of firing.
                if (_auditionStarted && engine.IsPlaying && !engine.IsPaused) {
                    // Only forward jumps of more than 1 s count as discontinuities. A backward
                    // seek cannot fire anyway, because the crossing test needs the previous
                    // position to be below the mark.
                    bool discontinuity = _lastStopScanPos >= 0 && engineSec - _lastStopScanPos > 1.0;
                    double stopAt = -1;
                    double oneShotAt = -1;
                    // A negative origin means this is the first scan after a start or re-sync.
                    // That scan only records the position.
                    if (!discontinuity && _lastStopScanPos >= 0) {
                        if (_oneShotStopSec >= 0) {
                            oneShotAt = FileToRender(_oneShotStopSec);
                            // The test fires when the mark lies between the previous and current
                            // scan, excluding previous and including current. A mark is therefore
                            // hit once per forward pass.
                            if (_lastStopScanPos < oneShotAt && engineSec >= oneShotAt)
                                stopAt = oneShotAt;
                        }
                        if (_stopArmed.Count > 0) {
                            foreach (var sec in _sections) {
                                if (!_stopArmed.Contains(sec)) continue;
                                foreach (double ep in new[] {
                                    Math.Min(sec.StartMs, sec.EndMs), Math.Max(sec.StartMs, sec.EndMs) }) {
                                    double epR = FileToRender(ep / 1000.0);
                                    if (_lastStopScanPos < epR && engineSec >= epR
                                        && (stopAt < 0 || epR < stopAt))  // earliest of ties OR mixed section+oneshot
                                        stopAt = epR;
                                }
                            }
                        }
                        if (stopAt >= 0) {
                            // The engine is already past the mark by up to one tick, so it is
                            // paused and then sent back onto the exact render time.
                            engine.Pause();
                            engine.Seek(stopAt);
                            // The park is the fulfilled one-shot stop only when the
                            // reached point IS the one-shot.
                            if (oneShotAt >= 0 && Math.Abs(stopAt - oneShotAt) < 1e-6)
                                _oneShotStopSec = -1;
                        }
                    }
                    // The origin moves every tick, paused or not. This way, resuming does not
                    // treat the paused span as a sweep over marks.
                    _lastStopScanPos = engineSec;
                } else {
                    _lastStopScanPos = engineSec;
                }

                // Looped section: at a loop-armed section's end, jump back to its start.
                if (_loopSectIdx >= 0 && _loopSectIdx < _sections.Count
                    && _auditionStarted && engine.IsPlaying && !engine.IsPaused) {
                    var lp = _sections[_loopSectIdx];
                    double aFile = Math.Max(lp.StartMs, lp.EndMs) / 1000.0;
                    double aF    = Math.Min(lp.StartMs, lp.EndMs) / 1000.0;
                    double aR    = FileToRender(aFile);
                    // The jump triggers 0.04 s before the end because ticks are periodic. Going
                    // through SeekFileTime also re-syncs the stop-scan origin, so the backward
                    // jump fires no stops.
                    if (engineSec >= aR - 0.04) SeekFileTime(aF);
                }
            } catch { /* engine may be mid-rebuild */ }
        }

        // ---- transport handlers (working playhead, Trim model) ------------
        void BtnTpPlayPause_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var engine = AudioEngineService.I;
            // With section scope ON and nothing playing, drop the current audition
            // so ▶ rebuilds it with the current scope applied.
            if (TglSectionScope?.IsChecked == true && !engine.IsPlaying && !engine.IsPaused) {
                UpdateSectionScope();
                try { engine.StopAll(); } catch { }
                _auditionStarted = false;
            }
            // While a render is in flight, the press is ignored.
            if (_rendering) return;
            if (!_auditionStarted) {
                BtnAudition_Click(sender, e);
                return;
            }
            // Static mode with un-committed changes → re-render, then play from the
            // active point (or the current playhead) once the new file is in.
            if (_mode == AdjustMode.Static && _bakeDirty) {
                // The active point, when valid, wins over the current playhead as the place to
                // resume.
                double sec = _activePoint >= 0 && _activePoint < _points.Count
                    ? _points[_activePoint].PositionMs / 1000.0
                    : RenderStartSec + engine.PositionSeconds;
                RerenderAndPlayFrom(sec);
                return;
            }
            if (engine.IsPlaying && !engine.IsPaused) { engine.Pause(); return; }
            if (engine.IsPaused) { engine.Resume(); return; }
            engine.Play();
        }

        void BtnTpStop_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try { AudioEngineService.I.Stop(); } catch { }
        }

        // ---- section scope ---------------------------------------------
        // Show the focused section's name beside the picker and repaint the wave.
        void UpdateScopeFocusIndicator()
        {
            int combo = CmbScopeSection?.SelectedIndex ?? -1;
            string focused = (combo >= 0 && combo < _sections.Count)
                ? (string.IsNullOrWhiteSpace(_sections[combo].Name) ? $"S{combo + 1}" : _sections[combo].Name)
                : "";
            if (LblScopeFocus != null) LblScopeFocus.Text = string.IsNullOrEmpty(focused) ? "" : "▶ " + focused;
            try { RenderWave(); } catch { }
        }

        // Fill the scope-section picker with one named entry per section and
        // keep the current index when it is still valid (else the last section).
        void RefreshScopeSectionList()
        {
            if (CmbScopeSection == null) return;
            int keep = CmbScopeSection.SelectedIndex;
            // Clearing and refilling the items changes SelectedIndex. The suppress flag keeps the
            // handler from rescoping or stopping the engine during the rebuild.
            _suppressScopeCombo = true;
            CmbScopeSection.Items.Clear();
            for (int i = 0; i < _sections.Count; i++) {
                string nm = string.IsNullOrWhiteSpace(_sections[i].Name)
                    ? $"S{i + 1}" : _sections[i].Name;
                CmbScopeSection.Items.Add(nm);
            }
            CmbScopeSection.IsEnabled = _sections.Count > 0;
            // An empty list leaves nothing selected. Otherwise the previous index is kept, or the
            // last section is chosen.
            if (_sections.Count > 0)
                CmbScopeSection.SelectedIndex = keep >= 0 && keep < _sections.Count
                    ? keep : _sections.Count - 1;
            _suppressScopeCombo = false;
            UpdateScopeFocusIndicator();
        }

        // The picker chooses which section scope targets. With scope ON and
        // nothing playing, the audition is dropped so the next ▶ rebuilds at
        // the new section's bounds.
        void CmbScopeSection_SelectionChanged(object sender,
                                              System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (_suppressScopeCombo) return;
            UpdateSectionScope();
            UpdateEffectiveRegionLabel();
            UpdateScopeFocusIndicator();
            // If scope is on, park so the next ▶ rebuilds at the new section's
            // bounds; if scope is off, the combo just sets WHICH section ▶ will
            // hear once scope is flipped.
            if (TglSectionScope?.IsChecked == true) {
                var engine = AudioEngineService.I;
                if (!engine.IsPlaying && !engine.IsPaused) {
                    try { engine.StopAll(); } catch { }
                    _auditionStarted = false;
                }
                int focusIdx = CmbScopeSection?.SelectedIndex ?? -1;
                string focusName = focusIdx >= 0 && focusIdx < _sections.Count
                    ? (string.IsNullOrWhiteSpace(_sections[focusIdx].Name)
                        ? $"S{focusIdx + 1}" : _sections[focusIdx].Name)
                    : "?";
                HeadSub.Text = $"Section scope ON - focused on {focusName}.";
            }
        }

        // Compute _scopeTrimStart/EndMs from the dropdown's selected section;
        // without a usable selection, the newest section with a span is used.
        void UpdateSectionScope()
        {
            if (TglSectionScope?.IsChecked != true || _sections.Count == 0) {
                _scopeTrimStartMs = default;
                _scopeTrimEndMs = default;
                return;
            }
            // 1) Picker selection.
            int comboIdx = CmbScopeSection?.SelectedIndex ?? -1;
            AudioTileSettings.SectionMark picked = null;
            // Sections under 1 ms wide, in either direction, are never chosen as a scope.
            if (comboIdx >= 0 && comboIdx < _sections.Count
                && Math.Abs(_sections[comboIdx].EndMs - _sections[comboIdx].StartMs) >= 1) {
                picked = _sections[comboIdx];
            }
            // 2) Fallback: the most-recently-added section with a span.
            if (picked == null) {
                for (int i = _sections.Count - 1; i >= 0; i--) {
                    var s = _sections[i];
                    if (Math.Abs(s.EndMs - s.StartMs) >= 1) { picked = s; break; }
                }
            }
            if (picked == null) {
                _scopeTrimStartMs = default;
                _scopeTrimEndMs = default;
                return;
            }
            var owner = picked;
            // Section bit: the endpoints inset by the start/end bits via
            // SelectionBit.ApplyInward on the section's own FILE-time bounds.
            // Falls back to the section's end when no media duration is known.
            double fmMs = _mediaDurationMs > 0 ? _mediaDurationMs : System.Math.Max(owner.StartMs, owner.EndMs);
            var (a, b) = FENVETIA.Core.Services.SelectionBit.ApplyInward(
                owner.StartMs, owner.EndMs, StartBitSec, EndBitSec, fmMs, 1.0);
            _scopeTrimStartMs = (int)System.Math.Round(System.Math.Max(0, a));
            // The end value is fmMs minus b. Both results are rounded to whole ms and floored at
            // zero. With fmMs 60000 and b 5000 it is 55000.
            _scopeTrimEndMs   = (int)System.Math.Round(System.Math.Max(0, fmMs - b));
        }

        void TglSectionScope_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // This runs before the empty check, so with no sections the trims are already cleared
            // when the toggle is unchecked.
            UpdateSectionScope();
            // If scope is ON but no section exists, there is nothing to scope to.
            // Uncheck and let the author mark one.
            if (TglSectionScope?.IsChecked == true && _sections.Count == 0) {
                HeadSub.Text = "(mark a section first - the transport will then play just that region)";
                TglSectionScope.IsChecked = false;
                return;
            }
            // A flip invalidates any in-flight engine so ▶ rebuilds from scratch
            // with the new scope state applied.
            try { AudioEngineService.I.StopAll(); } catch { }
            _auditionStarted = false;
            bool on = TglSectionScope?.IsChecked == true;
            if (TglSectionScope != null) TglSectionScope.Content = on ? "⟲ Section : ON" : "⟲ Section : OFF";
            HeadSub.Text = on
                ? "Section scope ON - transport plays only the selected region."
                : "Section scope OFF - transport plays the whole tile.";
        }

        // ---- jumps to the start / end of the render ----
        void BtnTpStart_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (!_auditionStarted) return;
            // Seek(0) goes to the start of the render, which is the section start when scope is
            // on, not the file start.
            try { AudioEngineService.I.Seek(0); } catch { }
        }
        void BtnTpEnd_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (!_auditionStarted) return;
            try { var engine = AudioEngineService.I;
                  double len = engine.DurationSeconds > 0 ? engine.DurationSeconds : PlayableSeconds;
                  // The seek lands 0.25 s before the end, so there is still audio to hear instead
                  // of stopping immediately.
                  engine.Seek(Math.Max(0, len - 0.25)); }
            catch { }
        }
        // ---- ±1 s nudges (render time) ----
        void BtnTpBack_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (!_auditionStarted) return;
            try { var engine = AudioEngineService.I;
                  engine.Seek(Math.Max(0, engine.PositionSeconds - 1.0)); }
            catch { }
        }
        void BtnTpFwd_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (!_auditionStarted) return;
            try { var engine = AudioEngineService.I;
                  double len = engine.DurationSeconds > 0 ? engine.DurationSeconds : PlayableSeconds;
                  // Forward nudges are clamped to the render length. Back nudges stop at 0.
                  engine.Seek(Math.Min(len, engine.PositionSeconds + 1.0)); }
            catch { }
        }

        // ---- adjustment points -------------------------------------------
        void InitAdjustMode()
        {
            // Folder-saved studio mode wins; otherwise the calibrated per-machine
            // default (Dynamic if none), and long samples (over 5 min) open Static.
            string s = _savedStudioMode;
            if (string.IsNullOrWhiteSpace(s)) {
                s = MachineCalibrationService.Load()?.DefaultStudioMode ?? "Dynamic";
                // The long-sample rule applies only when nothing was saved. 5 × 60 × 1000 = 300000
                // ms, and any longer media opens in Static.
                if (_mediaDurationMs > 5 * 60 * 1000) s = "Static";
            }
            // Any value other than "Static", in any letter case, selects Dynamic.
            _mode = s.Equals("Static", StringComparison.OrdinalIgnoreCase)
                ? AdjustMode.Static : AdjustMode.Dynamic;
            if (TglMode != null) TglMode.IsChecked = (_mode == AdjustMode.Static);
            UpdateModeVisual();
        }

        void TglMode_Toggled(object sender, RoutedEventArgs e)
        {
            _mode = TglMode.IsChecked == true ? AdjustMode.Static : AdjustMode.Dynamic;
            UpdateModeVisual();
            // Switching to Dynamic with pending changes → refresh right away.
            if (_mode == AdjustMode.Dynamic && _bakeDirty && _auditionStarted) ReAuditionSoon();
            if (_layoutRestored) SaveLayout();
        }

        void UpdateModeVisual()
        {
            if (TglMode == null) return;
            TglMode.Content = _mode == AdjustMode.Static ? "Stat" : "Dyn";
            TglMode.ToolTip = _mode == AdjustMode.Static
                ? "STATIC adjustment: changes do NOT re-render or auto-play while you work (the low-spec / long-sample mode). Press ▶ or an adjustment point to hear them. Click to switch to Dynamic."
                : "DYNAMIC adjustment: every change re-renders and is heard live (best for short samples / strong machines). Click to switch to Static.";
            UpdateDirtyDot();
        }

        void UpdateDirtyDot()
        {
            if (LblModeDirty == null) return;
            LblModeDirty.Visibility = (_bakeDirty && _mode == AdjustMode.Static)
                ? Visibility.Visible : Visibility.Collapsed;
        }

        // Re-render with queued changes, then seek to the given FILE time once
        // the new audition is in the engine.
        void RerenderAndPlayFrom(double fileSec)
        {
            RenderThen(() => { SeekFileTime(fileSec); });
        }

        // Seek the working timeline to a FILE-time position (offset back to the
        // audition's render timeline). Also re-syncs the stop-point scan origin
        // so the seek doesn't read as a forward sweep.
        void SeekFileTime(double fileSec)
        {
            try {
                double renderSec = FileToRender(fileSec);
                AudioEngineService.I.Seek(renderSec);
                _lastStopScanPos = renderSec;
            } catch { }
        }

        // Insert a point near the playhead — or hand back the one that is already
        // there (nearby points are never duplicated). Returns its index.
        int AddPoint(double fileMs)
        {
            // A request within 50 units of an existing PositionMs returns that point unchanged,
            // without setting _pointsDirty. With points at 1000 and 3000, asking for 1030 returns
            // 0.
            for (int i = 0; i < _points.Count; i++)
                if (Math.Abs(_points[i].PositionMs - fileMs) < 50) return i;
            var pt = new AudioTileSettings.AdjustmentPoint { PositionMs = fileMs, Note = "" };
            // Points stay sorted by PositionMs. Asking for 2000 with points at 1000 and 3000
            // inserts at index 1.
            int at = _points.FindIndex(q => q.PositionMs > fileMs);
            if (at < 0) { _points.Add(pt); at = _points.Count - 1; }
            else _points.Insert(at, pt);
            _pointsDirty = true;
            return at;
        }

        // Mark a point at the playhead (or reuse one nearby) and pause there.
        void BtnTpPause_Click(object sender, RoutedEventArgs e)
        {
            var engine = AudioEngineService.I;
            if (!_auditionStarted) { HeadSub.Text = "(press ▶ first — ⏸ pauses AND marks an adjustment point)"; return; }
            // The point is taken from the position at click time, before the pause is applied.
            _activePoint = AddPoint((RenderStartSec + engine.PositionSeconds) * 1000.0);
            try { if (engine.IsPlaying && !engine.IsPaused) engine.Pause(); } catch { }
            RebuildPointButtons(refreshNotes: true);
        }

        // "o": drop a point at the playhead while it runs and let it keep going.
        void BtnTpMark_Click(object sender, RoutedEventArgs e)
        {
            var engine = AudioEngineService.I;
            if (!_auditionStarted) { HeadSub.Text = "(press ▶ first — \"o\" marks a point while playing)";
                                     return; }
            _activePoint = AddPoint((RenderStartSec + engine.PositionSeconds) * 1000.0);
            RebuildPointButtons(refreshNotes: true);
        }

        void PointBtn_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button b && b.Tag is int i) TogglePoint(i);
        }

        void CmbPoints_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_pointsUiLoading) return;
            if (CmbPoints.SelectedIndex >= 0) TogglePoint(CmbPoints.SelectedIndex);
        }

        // A new point plays from its position; pressing the active point again
        // pauses and parks on it, and once more resumes (re-rendering first in
        // Static mode when changes are pending).
        void TogglePoint(int i)
        {
            if (i < 0 || i >= _points.Count) return;
            var engine = AudioEngineService.I;
            double sec = _points[i].PositionMs / 1000.0;
            // The same index runs through three states: select and play, then pause and park, then
            // resume.
            if (_activePoint != i) {
                _activePoint = i;
                _pointPaused = false;
                PlayFromFileTime(sec);
            } else if (!_pointPaused) {
                try { engine.Pause(); } catch { }
                // The seek is repeated after pausing so the playhead sits exactly on the point,
                // not where the pause landed.
                SeekFileTime(sec);
                _pointPaused = true;
            } else {
                _pointPaused = false;
                // A resume in Static mode with pending changes re-renders first and plays from the
                // point.
                if (_mode == AdjustMode.Static && _bakeDirty) RerenderAndPlayFrom(sec);
                else {
                    try {
                        if (engine.IsPaused) engine.Resume();
                        else if (!engine.IsPlaying) engine.Play();
                    } catch { }
                }
            }
            RebuildPointButtons(refreshNotes: true);
        }

        // Seek to a FILE-time position and play — but if there is no audition yet
        // or changes are pending in Static mode, re-render first and play from
        // the result.
        void PlayFromFileTime(double fileSec)
        {
            var engine = AudioEngineService.I;
            // With no audition yet, or pending Static changes, a render always comes first. The
            // seek happens only once the new file is in.
            if (!_auditionStarted || (_mode == AdjustMode.Static && _bakeDirty)) {
                RerenderAndPlayFrom(fileSec);
                return;
            }
            SeekFileTime(fileSec);
            try {
                if (engine.IsPaused) engine.Resume();
                else if (!engine.IsPlaying) engine.Play();
            } catch { }
        }

        // Per-point note editor (non-modal).
        void BtnPointNotes_Click(object sender, RoutedEventArgs e)
        {
            // Only one notes window exists at a time. A second click activates the open one.
            if (_notesWindow != null) { try { _notesWindow.Activate(); } catch { } return; }
            _notesWindow = new AdjustmentNotesWindow(
                HeadTitle.Text,                 // the effect name rides in the title
                _points,
                () => (_activePoint, _pointPaused),
                i => TogglePoint(i),            // (un)pause + seek like a button press
                () => {                         // point removed there
                    _pointsDirty = true;
                    // If removal left the active index past the end, nothing is active.
                    if (_activePoint >= _points.Count) _activePoint = -1;
                    RebuildPointButtons();
                },
                () => {                         // note text changed there
                    _pointsDirty = true;
                    RebuildPointButtons();
                });
            _notesWindow.Owner = this;
            // The field is cleared on close, so the next click opens a fresh window.
            _notesWindow.Closed += (_, _) => _notesWindow = null;
            _notesWindow.Show();
        }
    }
}
