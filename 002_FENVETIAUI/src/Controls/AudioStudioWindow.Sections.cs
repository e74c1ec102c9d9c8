/*
 * Implements the audio studio's section workflow: keyboard shortcuts, undo of section edits, the
 * settings snapshot for the Tile Advisor, the start/end bit selectors, the Sections and zoom
 * windows, turning recorded marks into sections, and rendering sections to WAV files that become
 * new tiles. The methods share the window's `_sections`, `_points` and `_undo` lists and the
 * playback state `_loopSectIdx` and `_oneShotStopSec`. Edits push an undo snapshot before changing
 * the lists and call SectionsChanged afterwards so the wave, labels and open Sections window stay
 * in step. Exports clamp each section to the media, shrink it by the bits, render it on a worker
 * thread while the UI stays locked, then pass the WAV to SaveSectionFile.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;
using FENVETIA.Core.Models;
using FENVETIA.UI.Audio;
using FENVETIA.UI.Dialogs;
using FENVETIA.Core.Services;

namespace FENVETIA.UI.Controls
{
    public partial class AudioStudioWindow
    {
        /// <summary>
        /// Window-wide shortcuts, read in the preview (tunnelling) phase so they fire before the
        /// focused control sees the key: Space plays or pauses, Esc cancels, Ctrl+S saves and
        /// Ctrl+Z undoes section edits. Any exception is logged rather than thrown.
        /// </summary>
        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            base.OnPreviewKeyDown(e);
            // Once a handler in the base class has marked the key handled, no shortcut runs.
            if (e.Handled) return;
            try
            {
                // While a text or password box has focus, Space and Ctrl+Z are left to that box.
                bool typing = Keyboard.FocusedElement is TextBoxBase || Keyboard.FocusedElement is PasswordBox;
                bool popupOpen = false;
                // walk visual and logical parents, looking for a combo box with its list open
                for (DependencyObject? d = Keyboard.FocusedElement as DependencyObject;
                     d != null; d = d is System.Windows.Media.Visual || d is System.Windows.Media.Media3D.Visual3D
                                    ? System.Windows.Media.VisualTreeHelper.GetParent(d) ?? System.Windows.LogicalTreeHelper.GetParent(d)
                                    : System.Windows.LogicalTreeHelper.GetParent(d))
                    if (d is ComboBox cb && cb.IsDropDownOpen) { popupOpen = true; break; }
                if (Keyboard.FocusedElement is ComboBoxItem) popupOpen = true;   // focus sitting on an item IN the open list
                var mods = Keyboard.Modifiers;
                // Space is blocked both while typing and while a combo list is open, where it
                // would otherwise pick an item.
                if (e.Key == Key.Space && mods == ModifierKeys.None && !typing && !popupOpen)
                {
                    BtnTpPlayPause_Click(this, new RoutedEventArgs());   // play / pause the sound
                    e.Handled = true;
                }
                else if (e.Key == Key.Escape && mods == ModifierKeys.None && !popupOpen)
                {
                    // Esc is skipped while a combo list is open, so the first press can close the
                    // list instead of the studio.
                    Core.Utils.Logger.Log("[Studio] Esc - closed without saving");
                    BtnCancel_Click(this, new RoutedEventArgs());
                    e.Handled = true;
                }
                else if (e.Key == Key.S && mods == ModifierKeys.Control)
                {
                    // Ctrl+S has no typing check, so it saves even from inside a text box.
                    BtnOk_Click(this, new RoutedEventArgs());
                    e.Handled = true;
                }
                else if (e.Key == Key.Z && mods == ModifierKeys.Control && !typing)
                {
                    UndoSections();                                              // Ctrl+Z restores the previous marks.
                    e.Handled = true;
                }
            }
            catch (Exception ex) { Core.Utils.Logger.Log("[Studio] key handling: " + ex.Message); }
        }

        /// <summary>Gives the studio's unlabeled controls a tooltip and logs how many were added.</summary>
        private void AddMissingTooltips()
        {
            // The count is only for the log; a failure while walking the tree is logged and leaves
            // the window as it is.
            try
            {
                int added = 0;
                AddTooltipsUnder(this, ref added);
                Core.Utils.Logger.Log($"[Studio] tooltips added to {added} control(s)");
            }
            catch (Exception ex) { Core.Utils.Logger.Log("[Studio] tooltips: " + ex.Message); }
        }

        /// <summary>
        /// Wraps the running count in a ToolTipTally so AddDefaultToolTips can add to it, then
        /// copies the total back into the caller's variable.
        /// </summary>
        private static void AddTooltipsUnder(DependencyObject d, ref int added)
        {
            var tally = new ToolTipTally { n = added };
            AddDefaultToolTips(d, ref tally);
            added = tally.n;
        }

        /// <summary>"Undo" for the section editor: puts back the marks and points of the last snapshot.</summary>
        private void UndoSections()
        {
            // An empty undo list only updates the status text.
            if (_undo.Count == 0)
            {
                if (LblSect != null) LblSect.Text = "nothing to undo.";
                return;
            }
            // Pops the newest snapshot: Item1 holds the sections, Item2 the points and Item3 the
            // label shown after undoing.
            var snap = _undo[_undo.Count - 1];
            _undo.RemoveAt(_undo.Count - 1);
            // Only the point count is compared, so the point buttons are rebuilt when marks were
            // added or consumed; a snapshot with the same count but moved points keeps the current
            // buttons and active point.
            bool pointsChanged = _points.Count != snap.Item2.Count;
            _sections.Clear();
            _sections.AddRange(snap.Item1);
            _points.Clear();
            _points.AddRange(snap.Item2);
            if (pointsChanged)
            {
                _activePoint = -1;
                _pointsDirty = true;
                RebuildPointButtons(true);
            }
            // SectionsChanged refreshes the scope list, wave, label and Sections window from the
            // restored list.
            SectionsChanged();
            UpdateUndoButton();
            if (LblSect != null) LblSect.Text = "undone: " + snap.Item3;
            Core.Utils.Logger.Log($"[Studio] undo: {snap.Item3} ({_sections.Count} section(s), {_points.Count} point(s))");
        }

        /// <summary>The current tile settings, reduced to the advisor's parameter names.</summary>
        // Each value is flagged as changed only when it differs from its neutral default.
        private IReadOnlyDictionary<string, ParamState> AdvisorSnapshot()
        {
            // Keys are matched without regard to case, so the advisor can look them up in any
            // casing.
            var map = new Dictionary<string, ParamState>(StringComparer.OrdinalIgnoreCase);
            const double eps = 1e-06;
            AddParam(map, "Trim start", ParseInt(TTrimStart.Text), ParseInt(TTrimStart.Text) != 0);
            // Trim end is parsed as signed but reported as a magnitude; a value of -250 or 250
            // both give 250 and both count as changed.
            AddParam(map, "Trim end", Math.Abs(ParseIntSigned(TTrimEnd.Text)), ParseIntSigned(TTrimEnd.Text) != 0);
            AddParam(map, "Offset", ParseInt(TOffset.Text), ParseInt(TOffset.Text) != 0);
            // a polarity flip counts the same as a phase delay
            bool polarity = CPolarity?.IsChecked == true;
            // Phase is reported only as on (1) or off (0), and is on when polarity is flipped or
            // the phase slider is away from zero by more than eps.
            bool phaseOn = polarity || Math.Abs(SPhase?.Value ?? 0d) > eps;
            AddParam(map, "Phase", phaseOn ? 1 : 0, phaseOn);
            AddParam(map, "EQ low", SEqLow.Value, Math.Abs(SEqLow.Value) > eps);
            AddParam(map, "EQ mid", SEqMid.Value, Math.Abs(SEqMid.Value) > eps);
            AddParam(map, "EQ high", SEqHigh.Value, Math.Abs(SEqHigh.Value) > eps);
            AddParam(map, "Gain", SGain.Value, Math.Abs(SGain.Value) > eps);
            // A fresh AudioTileSettings supplies the defaults, and headroom, volume and limiter
            // drive count as changed only when they differ from them by more than 0.01.
            var defaults = new AudioTileSettings();
            AddParam(map, "Headroom", SHead.Value, Math.Abs(SHead.Value - defaults.Headroom) > 0.01);
            AddParam(map, "Volume", SVol.Value, Math.Abs(SVol.Value - defaults.Volume) > 0.01);
            AddParam(map, "Pan", SPan.Value, Math.Abs(SPan.Value) > eps);
            AddParam(map, "Limiter", SDrive.Value,
                CLimiter.IsChecked.GetValueOrDefault() != defaults.LimiterEnabled || Math.Abs(SDrive.Value - defaults.LimiterDrive) > 0.01);
            // Normalize counts as changed only when its checkbox differs from the default; moving
            // the target level alone does not.
            AddParam(map, "Normalize", SNorm.Value, CNormalize.IsChecked.GetValueOrDefault() != defaults.NormalizeEnabled);
            AddParam(map, "Fade in", ParseInt(TFadeIn.Text), ParseInt(TFadeIn.Text) != 0);
            AddParam(map, "Fade out", ParseInt(TFadeOut.Text), ParseInt(TFadeOut.Text) != 0);
            // Re-record is always sent as 0 and unchanged, so the advisor always finds the key.
            AddParam(map, "Re-record", 0d, false);
            return map;
        }

        /// <summary>
        /// Wraps the dictionary in a ParamStates value and lets SetParamState write the entry for
        /// this name.
        /// </summary>
        private static void AddParam(Dictionary<string, ParamState> map, string name, double val, bool touched)
        {
            var states = new ParamStates { d = map };
            SetParamState(name, val, touched, ref states);
        }

        /// <summary>Opens the Tile Advisor window, or brings it to the front if it is already open.</summary>
        private void BtnAdvisor_Click(object sender, RoutedEventArgs e)
        {
            // Only one advisor window exists at a time; a second click brings it forward, and a
            // failure to activate is ignored.
            if (_advisorWin != null)
            {
                try { _advisorWin.Activate(); } catch { }
                return;
            }
            string title = HeadSub?.Text ?? "tile";
            // AdvisorSnapshot is passed as a method, so the advisor can call it again later and
            // read the current slider values.
            _advisorWin = new AdvisorWindow(_advisorProfile, AdvisorSnapshot, title, null);
            _advisorWin.Owner = this;
            // Clearing the field on close lets the next click open a new advisor.
            _advisorWin.Closed += (_, __) => { _advisorWin = null; };
            _advisorWin.Show();
        }

        /// <summary>
        /// The BIT selectors changed - refresh the live "effective" reading and the
        /// section scope, because the export now renders a shifted copy.
        /// </summary>
        private void Bit_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateEffectiveRegionLabel();
            UpdateSectionScope();
        }

        /// <summary>
        /// Zero seconds when the combo is missing or nothing is selected, which leaves a section's
        /// start unchanged.
        /// </summary>
        private double StartBitSec => (CmbStartBit?.SelectedItem as BitChoice)?.Seconds ?? 0d;

        private double EndBitSec => (CmbEndBit?.SelectedItem as BitChoice)?.Seconds ?? 0d;

        private void UpdateEffectiveRegionLabel()
        {
            // The reading always describes the newest section, and with no sections the label is
            // left as it is.
            if (_sections.Count == 0) return;
            var last = _sections[_sections.Count - 1];
            // With an unknown media duration, the later of the section's two edges serves as the
            // total length.
            double total = _mediaDurationMs > 0 ? _mediaDurationMs : Math.Max(last.StartMs, last.EndMs);
            // Uses the same ApplyInward call, with the same bit values, as the exports, so the
            // label shows the span that will be rendered.
            var (startMs, endMs) = SelectionBit.ApplyInward(last.StartMs, last.EndMs, StartBitSec, EndBitSec, total, 1d);
            LblSect.Text = $"effective {SelectionBit.FormatMs(startMs)}-{SelectionBit.FormatMs(endMs)}  (start bit {StartBitSec:0.###}s, end bit {EndBitSec:0.###}s, inward)";
        }

        private void PopulateBitChoices()
        {
            if (CmbStartBit == null || CmbEndBit == null) return;
            // The lists are filled once; a later call finds items already present and returns.
            if (CmbStartBit.Items.Count > 0) return;
            foreach (double seconds in SelectionBit.Choices)
            {
                CmbStartBit.Items.Add(new BitChoice { Seconds = seconds });
                CmbEndBit.Items.Add(new BitChoice { Seconds = seconds });
            }
            // Both selectors start on the first entry of SelectionBit.Choices.
            CmbStartBit.SelectedIndex = 0;
            CmbEndBit.SelectedIndex = 0;
            RefreshScopeSectionList();
        }

        /// <summary>Section management window (list / rename / delete / mute / stretch).</summary>
        private void BtnSectManage_Click(object sender, RoutedEventArgs e)
        {
            if (_sectWin != null)
            {
                try { _sectWin.Activate(); } catch { }
                return;
            }
            string title = HeadSub?.Text ?? "tile";
            // Hands the Sections window the live section list plus callbacks for seek, loop,
            // export, redraw, stop marks, pre-roll, render and zoom. The position callback returns
            // milliseconds in the media file: RenderStartSec plus the engine position, with the
            // engine part counted only after audition has started.
            _sectWin = new SectionsWindow(title, _sections, SectionsChanged,
                ms => EnsureAudition(() => SeekFileTime(ms / 1000.0)),
                (a, b) =>
                {
                    // A negative start clears the loop. Otherwise the section whose edges both lie
                    // within 1 ms of the given pair becomes the looped one, and -1 results when
                    // none match.
                    _loopSectIdx = a < 0d ? -1 : _sections.FindIndex(x => Math.Abs(x.StartMs - a) < 1d && Math.Abs(x.EndMs - b) < 1d);
                },
                () => (RenderStartSec + (_auditionStarted ? AudioEngineService.I.PositionSeconds : 0d)) * 1000.0,
                ExportSectionAt,
                () =>
                {
                    RenderWave();
                    UpdateSectLabel();
                },
                smk => _stopArmed.Contains(smk),
                (smk, on) =>
                {
                    if (on) _stopArmed.Add(smk);
                    else _stopArmed.Remove(smk);
                },
                PreRollToEdge,
                RenderSectionAction,
                OpenSectionZoom);
            // On close the loop is cleared together with the field, so playback stops looping a
            // section the user can no longer see.
            _sectWin.Owner = this;
            _sectWin.Closed += (_, __) =>
            {
                _sectWin = null;
                _loopSectIdx = -1;
            };
            _sectWin.Show();
        }

        private void OpenSectionZoom(int i)
        {
            // An index outside the list is ignored.
            if (i < 0 || i >= _sections.Count) return;
            if (string.IsNullOrWhiteSpace(_mediaPath) || !File.Exists(_mediaPath))
            {
                if (LblSect != null) LblSect.Text = "the media file is missing - cannot stretch.";
                return;
            }
            // Only one zoom window is open at a time, even when a different section is asked for.
            if (_zoomWin != null)
            {
                try { _zoomWin.Activate(); } catch { }
                return;
            }
            // Unnamed sections are labelled by their 1-based position, so index 0 logs as S1.
            string label = string.IsNullOrWhiteSpace(_sections[i].Name) ? $"S{i + 1}" : _sections[i].Name;
            string title = HeadSub?.Text ?? "tile";
            // As elsewhere, the total falls back to the later edge when the media duration is
            // unknown.
            double total = _mediaDurationMs > 0 ? _mediaDurationMs : Math.Max(_sections[i].StartMs, _sections[i].EndMs);
            _zoomWin = new SectionZoomWindow(title, i, _sections[i], _mediaPath, total,
                () => StartBitSec,
                () => EndBitSec,
                SectionsChanged,
                () => (RenderStartSec + (_auditionStarted ? AudioEngineService.I.PositionSeconds : 0d)) * 1000.0,
                PreRollToEdge,
                PlaySectionRegion,
                on => LoopSectionRegion(i, on))
            { Owner = this };
            // Closing the zoom stops its loop, except when the studio itself is closing.
            _zoomWin.Closed += (_, __) =>
            {
                _zoomWin = null;
                if (!_studioClosed) LoopSectionRegion(i, false);
            };
            _zoomWin.Show();
            Core.Utils.Logger.Log($"[Studio] OpenSectionZoom({i}) '{label}' {_sections[i].StartMs:F0}-{_sections[i].EndMs:F0} ms");
        }

        /// <summary>Turns the recorded marks into sections: each mark starts a section that runs to the next one.</summary>
        private void BtnDynSections_Click(object sender, RoutedEventArgs e)
        {
            // Nothing is built without marks, and the status text explains how to record them.
            if (_points.Count == 0)
            {
                if (LblSect != null) LblSect.Text = "no marks yet - press ▶, then press \"● Mark\" at the start of each part while it plays.";
                return;
            }
            // A total of 0 means the duration is unknown, which switches off clamping below and
            // gives the last span a 1000 ms length.
            double total = _mediaDurationMs > 0 ? _mediaDurationMs : 0;
            // The snapshot is taken before any change, so Ctrl+Z brings back both the marks and
            // the earlier sections.
            PushUndo("Marks → Sections");
            // Marks are sorted by time first, so recording order does not matter.
            var ordered = _points.OrderBy(p => p.PositionMs).ToList();
            int built = 0;
            for (int k = 0; k < ordered.Count; k++)
            {
                double start = Math.Max(0d, ordered[k].PositionMs);
                // A span ends at the next mark. The last one runs to the end of the media, or
                // 1000 ms past its start when the duration is unknown. For example, marks at 1000,
                // 4000 and 2500 with a 6000 ms duration give 1000-2500, 2500-4000 and 4000-6000.
                double end = k + 1 < ordered.Count ? ordered[k + 1].PositionMs : total > 0d ? total : start + 1000.0;
                // With a known duration, no span runs past the end of the media.
                if (total > 0d) end = Math.Min(end, total);
                // Duplicate marks, or marks at or past the end of the media, give zero-length
                // spans that are skipped.
                if (end <= start) continue;
                // The new spans are appended to the existing sections, not swapped in for them,
                // and each takes its mark's trimmed note as its name.
                _sections.Add(new AudioTileSettings.SectionMark { StartMs = start, EndMs = end, Name = (ordered[k].Note ?? "").Trim() });
                built++;
            }
            // The marks are consumed even when no span was built; undo is the only way to get them
            // back.
            _points.Clear();
            _activePoint = -1;
            _pointsDirty = true;
            RebuildPointButtons(true);
            SectionsChanged();
            Core.Utils.Logger.Log($"[Studio] BtnDynSections built {built} section(s) from {ordered.Count} point(s); points consumed.");
            if (LblSect != null)
                LblSect.Text = built > 0
                    ? $"built {built} section(s) from the marks - refine with the stretch button, then Save Sections (↶ Undo brings the marks back)."
                    : "no usable spans - the capture points were too close together.";
        }

        private void SectionsChanged()
        {
            // Every section edit funnels through here so the scope list, wave and label are
            // redrawn from `_sections`.
            RefreshScopeSectionList();
            UpdateSectionScope();
            RenderWave();
            UpdateSectLabel();
            // The open Sections window's rows are refreshed later at background priority, and a
            // failure there is ignored.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try { _sectWin?.RefreshRows(); } catch { }
            }), DispatcherPriority.Background);
        }

        /// <summary>Plays from half a second before the edge and stops at the edge.</summary>
        private void PreRollToEdge(double edgeMs)
        {
            EnsureAudition(() =>
            {
                // For example, an edge at 3000 ms plays from 2.5 s and stops at 3.0 s; the start
                // never goes below 0 or before RenderStartSec.
                double edgeSec = Math.Max(0d, edgeMs / 1000.0);
                double fromSec = Math.Max(RenderStartSec, edgeSec - 0.5);
                // `_oneShotStopSec` marks the time at which playback should stop, in file seconds.
                _oneShotStopSec = edgeSec;
                SeekFileTime(fromSec);
                try { AudioEngineService.I.Play(); } catch { }
            });
        }

        private void PlaySectionRegion(double aMs, double bMs)
        {
            EnsureAudition(() =>
            {
                double fromSec = Math.Max(0d, aMs / 1000.0);
                // The stop point is kept at least 20 ms after the start, so an empty or reversed
                // pair still plays briefly.
                double toSec = Math.Max(fromSec + 0.02, bMs / 1000.0);
                // A one-shot play cancels any section loop so the two do not compete.
                _loopSectIdx = -1;
                _oneShotStopSec = toSec;
                SeekFileTime(fromSec);
                try { AudioEngineService.I.Play(); } catch { }
            });
        }

        private void LoopSectionRegion(int i, bool on)
        {
            if (on)
            {
                if (i < 0 || i >= _sections.Count) return;
                // Looping sets the one-shot stop to -1 so it will not stop the loop.
                _oneShotStopSec = -1d;
                _loopSectIdx = i;
                EnsureAudition(() =>
                {
                    // The index is checked again when the callback runs, against the list as it
                    // then stands.
                    if (i < 0 || i >= _sections.Count) return;
                    // Playback starts from the earlier edge, so a section stored end-first still
                    // loops from its true start.
                    double startSec = Math.Min(_sections[i].StartMs, _sections[i].EndMs) / 1000.0;
                    SeekFileTime(startSec);
                    try { AudioEngineService.I.Play(); } catch { }
                });
                return;
            }
            // Turning the loop off only clears it when this section is the one looping, so a stale
            // callback cannot stop another section's loop.
            if (_loopSectIdx == i) _loopSectIdx = -1;
        }

        private AudioEngineService.TrackRequest BuildTrackRequest(int? trimStartMsOverride = null, int? trimEndMsOverride = null)
        {
            // Takes the current settings from Collect; only the trims can be overridden, so a
            // render uses every other tile setting as shown.
            var s = Collect();
            return new AudioEngineService.TrackRequest
            {
                TileId = _engineId ?? "render",
                Kind = AudioEngineService.TrackKind.WavOrMp3,
                Path = _mediaPath,
                Volume = s.Volume,
                Pan = s.Pan,
                Mute = false,
                Solo = false,
                StartOffsetMs = 0,
                GainDb = s.GainDb,
                TileHeadroom = s.Headroom,
                LimiterEnabled = s.LimiterEnabled,
                LimiterDrive = s.LimiterDrive,
                NormalizeEnabled = s.NormalizeEnabled,
                NormalizeTargetPeak = s.NormalizeTargetPeak,
                FadeInMs = s.FadeInMs,
                FadeOutMs = s.FadeOutMs,
                TrimStartMs = trimStartMsOverride ?? s.TrimStartMs,
                TrimEndMs = trimEndMsOverride ?? s.TrimEndMs,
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
        }

        /// <summary>Renders one region → WAV, showing progress on the heading row.</summary>
        // The window stays responsive but locked while the render runs on a worker;
        // a crashed render no longer strands the user with built-but-unsaved sections.
        private bool RenderRegionToWav(double aMs, double bMs, string outPath)
        {
            // The region becomes trims: with a 10000 ms file, a=2000 and b=7000 give a start trim
            // of 2000 and an end trim of 3000. When the duration is unknown, the total is b
            // itself, so the end trim is 0.
            double total = _mediaDurationMs > 0 ? _mediaDurationMs : bMs;
            int trimStart = (int)Math.Round(Math.Max(0d, aMs));
            int trimEnd = (int)Math.Round(Math.Max(0d, total - bMs));
            var req = BuildTrackRequest(trimStart, trimEnd);
            LblSect.Text = "rendering… 0%";
            // The format-preserving choice is read on the UI thread here, before the worker
            // starts.
            bool preserve = ChkPreserveFormat?.IsChecked == true;
            bool ok = false;
            // A nested dispatcher frame keeps the message loop running while the worker renders,
            // so the window repaints and progress can show, yet this method still returns only
            // when the render ends.
            var frame = new DispatcherFrame();
            var root = Content as UIElement;
            bool wasHitTestVisible = root?.IsHitTestVisible ?? true;
            // Hit testing is switched off on the root content so clicks cannot start a second edit
            // or render mid-way; the earlier value is put back afterwards.
            if (root != null) root.IsHitTestVisible = false;
            var oldCursor = Cursor;
            Cursor = Cursors.Wait;
            Task.Run(() => RenderRequestToWav(req, outPath, preserve))
                .ContinueWith(t =>
                {
                    // Only a task that ran to completion and returned true counts as success, so a
                    // thrown or cancelled render gives false.
                    ok = t.Status == TaskStatus.RanToCompletion && t.Result;
                    frame.Continue = false;
                });
            // Blocks here, pumping messages, until the continuation sets `frame.Continue` to
            // false.
            Dispatcher.PushFrame(frame);
            if (root != null) root.IsHitTestVisible = wasHitTestVisible;
            Cursor = oldCursor;
            // The label is set to the outcome before returning, with a hint when the render
            // failed.
            LblSect.Text = ok ? "render complete — writing tile…" : "the section could not be rendered - the recording may be missing or in use.";
            return ok;
        }

        /// <summary>Renders the request to a WAV file on the calling (worker) thread; progress goes
        /// to the heading row.</summary>
        private bool RenderRequestToWav(AudioEngineService.TrackRequest req, string outPath, bool preserve) =>
            new RenderJob { req = req, outPath = outPath, owner = this, preserve = preserve }.Run();

        /// <summary>Registers ONE marked section as a live tile (prompting for its name); returns false
        /// when the section could not be saved.</summary>
        private bool ExportSectionAt(int i)
        {
            // Returns false without a message when the index, the media file or the page
            // connection is missing.
            if (i < 0 || i >= _sections.Count) return false;
            if (string.IsNullOrWhiteSpace(_mediaPath) || !File.Exists(_mediaPath)) return false;
            if (SaveSectionFile == null) return false;
            double limit = _mediaDurationMs > 0 ? _mediaDurationMs : double.MaxValue;
            // The edges are ordered and clamped into 0 to the media length (no upper limit when
            // the length is unknown).
            double startMs = Math.Max(0d, Math.Min(Math.Min(_sections[i].StartMs, _sections[i].EndMs), limit));
            double endMs = Math.Max(0d, Math.Min(Math.Max(_sections[i].StartMs, _sections[i].EndMs), limit));
            // Spans under 50 ms are refused before and after the bits are applied.
            if (endMs - startMs < 50d) return false;
            // The total falls back to the later edge when the duration is unknown; the next line
            // then shrinks the span by the start and end bits.
            double total = _mediaDurationMs > 0 ? _mediaDurationMs : Math.Max(startMs, endMs);
            (startMs, endMs) = SelectionBit.ApplyInward(startMs, endMs, StartBitSec, EndBitSec, total, 1d);
            if (endMs - startMs < 50d)
            {
                LblSect.Text = "the bits trimmed the selection away - reduce them.";
                return false;
            }
            string given = (_sections[i].Name ?? "").Trim();
            string suggested = string.IsNullOrWhiteSpace(given) ? BuildFriendlyName() : given;
            // A null name means the prompt was cancelled, and nothing is rendered.
            string? name = PromptForName("Name this tile before saving", suggested);
            if (name == null)
            {
                LblSect.Text = "save cancelled.";
                return false;
            }
            // The section is rendered to a temporary WAV named after the tile, then passed to
            // SaveSectionFile.
            string wav = StudioTempWav(name);
            try
            {
                // SaveSectionFile runs only when rendering succeeded.
                bool ok = RenderRegionToWav(startMs, endMs, wav) && SaveSectionFile(wav, name);
                Core.Utils.Logger.Log($"[Studio] ExportSectionAt({i}) '{name}' {startMs:F0}–{endMs:F0} ms ok={ok}");
                // The temporary WAV is deleted afterwards, unless its path equals the source media
                // path, and any delete error is ignored.
                if (!string.Equals(wav, _mediaPath, StringComparison.OrdinalIgnoreCase))
                {
                    try { if (File.Exists(wav)) File.Delete(wav); } catch { }
                }
                return ok;
            }
            catch (Exception ex)
            {
                Core.Utils.Logger.Log($"[Studio] ExportSectionAt({i}) failed: {ex.Message}");
                return false;
            }
        }

        private void BtnSectSave_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The three checks give the user a reason before any work starts.
                if (_sections.Count == 0)
                {
                    LblSect.Text = "nothing to save — mark a section first (Shift+drag or ＋).";
                    return;
                }
                if (string.IsNullOrWhiteSpace(_mediaPath) || !File.Exists(_mediaPath))
                {
                    LblSect.Text = "the media file is missing — cannot export.";
                    return;
                }
                if (SaveSectionFile == null)
                {
                    LblSect.Text = "no page is connected — sections cannot become tiles here.";
                    return;
                }
                int saved = 0;
                int failed = 0;
                // One stamp is shared by the whole batch, so unnamed sections saved together get
                // the same timestamp and differ only by their number.
                string stamp = DateTime.Now.ToString("yyyyMMddHHmmss_fff");
                for (int i = 0; i < _sections.Count; i++)
                {
                    double limit = _mediaDurationMs > 0 ? _mediaDurationMs : double.MaxValue;
                    // Each section is clamped and ordered as in ExportSectionAt; too-short spans
                    // count as failed rather than stopping the batch.
                    double startMs = Math.Max(0d, Math.Min(Math.Min(_sections[i].StartMs, _sections[i].EndMs), limit));
                    double endMs = Math.Max(0d, Math.Min(Math.Max(_sections[i].StartMs, _sections[i].EndMs), limit));
                    if (endMs - startMs < 50d)
                    {
                        failed++;
                        continue;
                    }
                    string given = (_sections[i].Name ?? "").Trim();
                    // A given name wins; otherwise the name is built, with a number added only
                    // when there is more than one section (section 3 of 4 gets suffix _3).
                    string name = !string.IsNullOrWhiteSpace(given)
                        ? given
                        : BuildFriendlyName(stamp, _sections.Count <= 1 ? (int?)null : i + 1);
                    string wav = StudioTempWav(name);
                    try
                    {
                        double total = _mediaDurationMs > 0 ? _mediaDurationMs : Math.Max(startMs, endMs);
                        // Bits are applied per section, and a section they shrink under 50 ms
                        // counts as failed.
                        var (fromMs, toMs) = SelectionBit.ApplyInward(startMs, endMs, StartBitSec, EndBitSec, total, 1d);
                        if (toMs - fromMs < 50d)
                        {
                            failed++;
                            continue;
                        }
                        LblSect.Text = $"rendering section {i + 1} of {_sections.Count}…";
                        bool ok = RenderRegionToWav(fromMs, toMs, wav) && SaveSectionFile(wav, name);
                        if (ok) saved++;
                        else failed++;
                        Core.Utils.Logger.Log($"[Studio] section S{i + 1} {startMs:F0}–{endMs:F0} ms → '{name}.wav' register={(ok ? "OK" : "FAILED")}");
                    }
                    catch (Exception ex)
                    {
                        failed++;
                        Core.Utils.Logger.Log($"[Studio] section S{i + 1} export failed: {ex.Message}");
                    }
                }
                // The summary counts successes and failures, and any failure suggests the page may
                // be full.
                LblSect.Text = failed != 0
                    ? $"{saved} saved, {failed} not saved - the page may be full (move to an empty page and try again)."
                    : $"{saved} section(s) saved to the page as new tiles.";
            }
            catch (Exception ex)
            {
                Core.Utils.Logger.Log("[Studio] section save failed: " + ex.Message);
                if (LblSect != null) LblSect.Text = "the sections could not be saved: " + ex.Message;
            }
        }

        private string BuildFriendlyName(int? seqInPass = null)
        {
            // Each call without a stamp takes a fresh one from the current time, to the
            // millisecond.
            return BuildFriendlyName(DateTime.Now.ToString("yyyyMMddHHmmss_fff"), seqInPass);
        }

        private string BuildFriendlyName(string stamp, int? seqInPass)
        {
            // The source name is cleaned for file use, with "audio" when nothing usable remains.
            string baseName = CleanForName(_sourceFriendly);
            if (baseName.Length == 0) baseName = "audio";
            // A suffix is added only for a value of 1 or more; for example base "audio", stamp S
            // and sequence 2 give "audio_S_2".
            string suffix = seqInPass.HasValue && seqInPass.Value >= 1 ? $"_{seqInPass.Value}" : "";
            return baseName + "_" + stamp + suffix;
        }

        /// <summary>
        /// Drops control and invalid file-name characters, collapses whitespace runs to one space,
        /// then trims spaces and dots at both ends. For example "  a/b..  " becomes "ab". Null or
        /// blank input gives an empty string.
        /// </summary>
        private static string CleanForName(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return "";
            var sb = new StringBuilder(s.Length);
            foreach (char ch in s)
            {
                if (!char.IsControl(ch) && Array.IndexOf(System.IO.Path.GetInvalidFileNameChars(), ch) < 0)
                    sb.Append(ch);
            }
            return Regex.Replace(sb.ToString(), "\\s+", " ").Trim().Trim('.', ' ');
        }
    }
}
