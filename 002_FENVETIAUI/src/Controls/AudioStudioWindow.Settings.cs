/*
 * Moves audio-tile settings between an AudioTileSettings object and the studio's sliders,
 * checkboxes and text boxes, reacts to edits, and drives the Apply, OK, Cancel and Reset buttons.
 * LoadInto fills the controls with _loading set, so change handlers ignore that burst, and Collect
 * reads them back, preferring a parseable typed number over its slider. Edits go through the
 * AnyChanged handlers, which push live values, redraw curves and, for controls the engine cannot
 * apply live, schedule a debounced re-render. _syncingVal stops the text-to-slider-to-text echo
 * between paired controls. Adjustment points are shown as numbered buttons, or in a dropdown once
 * their count passes the cap.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using FENVETIA.Core.Models;
using FENVETIA.Core.Security;
using FENVETIA.Core.Utils;
using FENVETIA.UI.Audio;

namespace FENVETIA.UI.Controls
{
    /// <summary>AUDIO STUDIO — editor for one audio tile: volume, gain, pan, headroom,
    /// limiter, normalise, offset, fades, trim, a three-band parametric EQ, high/low-pass,
    /// compressor, polarity/phase delay, mute/solo and adjustment points. Typed numbers
    /// and sliders both feed the same settings model.</summary>
    public partial class AudioStudioWindow : Window
    {
        #region Adjustment points

        /// <summary>
        /// Rebuilds the point UI from _points: one 17 px numbered button per point, or dropdown
        /// entries when the count exceeds _maxPointButtons. The active point is coloured accent, or
        /// violet while paused. refreshNotes picks a full row refresh of the notes window over a
        /// glyph-only update.
        /// </summary>
        private void RebuildPointButtons(bool refreshNotes = true)
        {
            // Returns early while either host control has not been created yet.
            if (PointsHost == null || CmbPoints == null) return;
            // Held true for the whole rebuild, including the SelectedIndex set below, and cleared
            // in finally even if a step throws.
            _pointsUiLoading = true;
            try
            {
                PointsHost.Children.Clear();
                CmbPoints.Items.Clear();
                // Example: with a cap of 12 and 13 points, overflow is true, so the buttons are
                // hidden and the dropdown lists "1 @ …" to "13 @ …". With exactly 12 points, the
                // buttons stay.
                bool overflow = _points.Count > _maxPointButtons;
                PointsHost.Visibility = overflow ? Visibility.Collapsed : Visibility.Visible;
                CmbPoints.Visibility = overflow ? Visibility.Visible : Visibility.Collapsed;
                // Brushes are looked up once before the loop, so every button shares them.
                var accent = Tb("Kt.Studio.PointAccent", "#2FC7E0");
                var faceB = Tb("Kt.Btn.Face", "#1E2530");
                var fgB = Tb("Kt.Btn.Fg", "#E6EDF3");
                var bdrB = Tb("Kt.Btn.Border", "#2A3240");
                var violetB = Tb("Kt.Studio.Violet", "#9E6BD9");
                for (int i = 0; i < _points.Count; i++)
                {
                    // PositionMs / 1000.0 turns, for example, 2500 ms into 2.5 seconds before
                    // formatting. The note is appended only when it has visible text.
                    string tip = Fmt(_points[i].PositionMs / 1000.0)
                        + (string.IsNullOrWhiteSpace(_points[i].Note) ? "" : " — " + _points[i].Note)
                        + "\nClick: play from here · again: snap here + pause (violet) · again: continue";
                    if (overflow)
                    {
                        CmbPoints.Items.Add($"{i + 1} @ {Fmt(_points[i].PositionMs / 1000.0)}");
                        continue;
                    }
                    var fg = fgB; var border = bdrB;
                    // Only the active point gets a coloured foreground and border; all others use
                    // the plain button brushes.
                    if (i == _activePoint) { fg = _pointPaused ? violetB : accent; border = fg; }
                    // Tag holds the zero-based index, while the visible label is one-based.
                    var b = new Button
                    {
                        Content = (i + 1).ToString(CultureInfo.InvariantCulture),
                        Width = 17, Height = 17, Padding = new Thickness(0),
                        Margin = new Thickness(1, 0, 0, 0), FontSize = 9,
                        Tag = i, ToolTip = tip,
                        Background = faceB, Foreground = fg, BorderBrush = border,
                    };
                    b.Click += PointBtn_Click;
                    PointsHost.Children.Add(b);
                }
                // In dropdown mode the selection mirrors the active point. The bounds check skips
                // this when no point is active (-1) or the index is past the list.
                if (overflow && _activePoint >= 0 && _activePoint < CmbPoints.Items.Count)
                    CmbPoints.SelectedIndex = _activePoint;
                CmbPoints.ToolTip = $"Adjustment points (more than {_maxPointButtons} — pick one to play from it; ⏸ pauses)";
                // The window is only widened in button mode, because only the button row needs
                // horizontal room.
                if (!overflow) UpdateStudioWidthForPoints(_points.Count);
            }
            finally { _pointsUiLoading = false; }
            // Notes-window calls sit in empty catches, so a failure there cannot break the
            // rebuild. The null-conditional skips them when no notes window exists.
            if (refreshNotes) { try { _notesWindow?.RefreshRows(); } catch { } }
            else { try { _notesWindow?.UpdateGlyphs(); } catch { } }
        }

        /// <summary>Widens the window (never narrows it) so one row holds every point button,
        /// 18 px each, up to the work area's width.</summary>
        private void UpdateStudioWidthForPoints(int count)
        {
            // Example: 20 points need 360 px. If PointsHost is 300 px wide, extra is 60 and the
            // window grows by 60, capped at the work-area width. It returns before layout
            // (ActualWidth 0) or when the row already fits.
            double extra = count * 18 - PointsHost.ActualWidth;
            if (PointsHost.ActualWidth <= 0 || extra <= 0) return;
            Width = Math.Min(SystemParameters.WorkArea.Width, ActualWidth + extra);
        }

        /// <summary>Cap the point buttons at this many (1–99); beyond it the points
        /// live in the dropdown.</summary>
        private void TBoxMaxPts_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Text set during loading is ignored. Unparseable text or a value outside 1–99 leaves
            // the cap unchanged rather than resetting it.
            if (_maxPtsLoading || _loading) return;
            if (!int.TryParse(TBoxMaxPts.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int n)
                || n < 1 || n > 99) return;
            // Retyping the current cap does nothing, so the points are not marked dirty.
            if (n == _maxPointButtons) return;
            _maxPointButtons = n;
            _pointsDirty = true;
            RebuildPointButtons(true);
        }
        #endregion

        #region Load / collect

        /// <summary>
        /// Copies each setting into its control, clamping slider values to that slider's range so
        /// out-of-range stored values sit at the ends. Millisecond fields go to text boxes
        /// unclamped. Adjustment points, sections and the button cap are not set here.
        /// </summary>
        private void LoadInto(AudioTileSettings s)
        {
            // Cleared before RefreshLabels and RenderCurves, so those run once after all controls
            // hold the new values.
            _loading = true;
            SVol.Value = Clamp(s.Volume, 0, 1);
            SGain.Value = Clamp(s.GainDb, -24, 24);
            SPan.Value = Clamp(s.Pan, -1, 1);
            SHead.Value = Clamp(s.Headroom, 0.05f, 1);
            CLimiter.IsChecked = s.LimiterEnabled; SDrive.Value = Clamp(s.LimiterDrive, 0.01f, 2);
            CNormalize.IsChecked = s.NormalizeEnabled; SNorm.Value = Clamp(s.NormalizeTargetPeak, 0.1f, 1);
            TOffset.Text = s.OffsetMs.ToString(CultureInfo.InvariantCulture);
            TFadeIn.Text = s.FadeInMs.ToString(CultureInfo.InvariantCulture);
            TFadeOut.Text = s.FadeOutMs.ToString(CultureInfo.InvariantCulture);
            TTrimStart.Text = s.TrimStartMs.ToString(CultureInfo.InvariantCulture);
            TTrimEnd.Text = s.TrimEndMs.ToString(CultureInfo.InvariantCulture);
            CEq.IsChecked = s.EqEnabled;
            SEqLow.Value = Clamp(s.EqLowDb, -12, 12);
            SEqMid.Value = Clamp(s.EqMidDb, -12, 12);
            SEqHigh.Value = Clamp(s.EqHighDb, -12, 12);
            SEqLowF.Value = Clamp(s.EqLowFreq, 40, 1000.0);
            SEqLowQ.Value = Clamp(s.EqLowQ, 0.3f, 1.5);
            SEqMidF.Value = Clamp(s.EqMidFreq, 100, 8000);
            SEqMidQ.Value = Clamp(s.EqMidQ, 0.3f, 10);
            SEqHighF.Value = Clamp(s.EqHighFreq, 1000.0, 16000);
            SEqHighQ.Value = Clamp(s.EqHighQ, 0.3f, 1.5);
            CHp.IsChecked = s.HpEnabled; SHpF.Value = Clamp(s.HpFreq, 20, 1000.0); SHpQ.Value = Clamp(s.HpQ, 0.5, 2);
            CLp.IsChecked = s.LpEnabled; SLpF.Value = Clamp(s.LpFreq, 1000.0, 20000); SLpQ.Value = Clamp(s.LpQ, 0.5, 2);
            CComp.IsChecked = s.CompEnabled;
            SThr.Value = Clamp(s.CompThresholdDb, -60, 0); SRatio.Value = Clamp(s.CompRatio, 1, 20);
            SAtk.Value = Clamp(s.CompAttackMs, 0.1f, 200.0); SRel.Value = Clamp(s.CompReleaseMs, 5, 2000);
            SMakeup.Value = Clamp(s.CompMakeupDb, 0, 24);
            CPolarity.IsChecked = s.InvertPolarity; SPhase.Value = Clamp(s.PhaseDelaySamples, -480, 480);
            CMute.IsChecked = s.Mute; CSolo.IsChecked = s.Solo;
            _loading = false;
            RefreshLabels();
            RenderCurves();
        }

        /// <summary>
        /// Builds a fresh settings object from the controls. Durations are limited to the media
        /// length when it is known. Other numbers come through ValOf, so a typed value beyond its
        /// slider's range survives. Points and sections are copied into new objects rather than
        /// shared with the window's lists.
        /// </summary>
        private AudioTileSettings Collect()
        {
            // When the duration is unknown (0 or less), int.MaxValue makes each upper clamp a
            // no-op.
            int dur = _mediaDurationMs > 0 ? _mediaDurationMs : int.MaxValue;
            // ParseInt already turns bad or negative text into 0. Example: a fade-in of "9000" on
            // 5000 ms media is stored as 5000.
            int fadeIn = Math.Max(0, Math.Min(ParseInt(TFadeIn.Text), dur));
            int fadeOut = Math.Max(0, Math.Min(ParseInt(TFadeOut.Text), dur));
            int trimStart = Math.Max(0, Math.Min(ParseInt(TTrimStart.Text), dur));
            // Trim end alone keeps its sign: the magnitude is clamped to the duration and the sign
            // is put back. Example: "-7000" on 5000 ms media gives -5000, and "3000" gives 3000.
            int teRaw = ParseIntSigned(TTrimEnd.Text);
            int ar = Math.Abs(teRaw);
            int te = Math.Min(ar, dur);
            return new AudioTileSettings
            {
                Version = 1,
                Volume = ValOf(LVol, SVol, 0, 1), GainDb = ValOf(LGain, SGain, -24, 24),
                Pan = ValOf(LPan, SPan, -1, 1), Headroom = ValOf(LHead, SHead, 0.05, 1),
                LimiterEnabled = CLimiter.IsChecked == true,
                LimiterDrive = ValOf(LDrive, SDrive, 0.01, 2),
                NormalizeEnabled = CNormalize.IsChecked == true,
                NormalizeTargetPeak = ValOf(LNorm, SNorm, 0.1, 1),
                OffsetMs = ParseInt(TOffset.Text), FadeInMs = fadeIn, FadeOutMs = fadeOut,
                TrimStartMs = trimStart,
                TrimEndMs = teRaw < 0 ? -te : te,
                EqEnabled = CEq.IsChecked == true,
                EqLowDb = ValOf(LEqLow, SEqLow, -12, 12), EqMidDb = ValOf(LEqMid, SEqMid, -12, 12), EqHighDb = ValOf(LEqHigh, SEqHigh, -12, 12),
                EqLowFreq = ValOf(LEqLowF, SEqLowF, 40, 1000.0), EqLowQ = ValOf(LEqLowQ, SEqLowQ, 0.3, 1.5), EqMidFreq = ValOf(LEqMidF, SEqMidF, 100, 8000),
                EqMidQ = ValOf(LEqMidQ, SEqMidQ, 0.3, 10), EqHighFreq = ValOf(LEqHighF, SEqHighF, 1000.0, 16000), EqHighQ = ValOf(LEqHighQ, SEqHighQ, 0.3, 1.5),
                HpEnabled = CHp.IsChecked == true, HpFreq = ValOf(LHpF, SHpF, 20, 1000.0), HpQ = ValOf(LHpQ, SHpQ, 0.5, 2),
                LpEnabled = CLp.IsChecked == true, LpFreq = ValOf(LLpF, SLpF, 1000.0, 20000), LpQ = ValOf(LLpQ, SLpQ, 0.5, 2),
                CompEnabled = CComp.IsChecked == true,
                CompThresholdDb = ValOf(LThr, SThr, -60, 0), CompRatio = ValOf(LRatio, SRatio, 1, 20),
                CompAttackMs = ValOf(LAtk, SAtk, 0.1, 200.0), CompReleaseMs = ValOf(LRel, SRel, 5, 2000),
                CompMakeupDb = ValOf(LMakeup, SMakeup, 0, 24),
                InvertPolarity = CPolarity.IsChecked == true,
                PhaseDelaySamples = ValOf(LPhase, SPhase, -480, 480),
                Mute = CMute.IsChecked == true, Solo = CSolo.IsChecked == true,
                AdjustmentPoints = _points.Select(ap => new AudioTileSettings.AdjustmentPoint
                { PositionMs = ap.PositionMs, Note = ap.Note }).ToList(),
                MaxPointButtons = _maxPointButtons,
                Sections = _sections.Select(sm => new AudioTileSettings.SectionMark
                { StartMs = sm.StartMs, EndMs = sm.EndMs, Name = sm.Name, Colour = sm.Colour }).ToList()
            };
        }
        #endregion

        #region Typed values

        /// <summary>
        /// Writes each slider's value into its text box using invariant culture. Signed formats add
        /// "+" for positive values: gain 3 shows "+3.0", pan 0.5 shows "+0.50", and zero shows
        /// "0.0".
        /// </summary>
        private void RefreshLabels()
        {
            // Returns if any box is still null, since slider value changes can arrive during XAML
            // initialisation before later elements exist.
            if (LVol == null || LGain == null || LPan == null || LHead == null || LDrive == null || LNorm == null
             || LEqLow == null || LEqMid == null || LEqHigh == null || LPhase == null || LEqLowF == null
             || LEqLowQ == null || LEqMidF == null || LEqMidQ == null || LEqHighF == null || LEqHighQ == null
             || LHpF == null || LHpQ == null || LLpF == null || LLpQ == null || LThr == null || LRatio == null
             || LAtk == null || LRel == null || LMakeup == null) return;
            // Setting the boxes raises their TextChanged events. The flag makes those handlers
            // return, and it also stops a re-entrant call from here.
            if (_syncingVal) return;
            _syncingVal = true;
            try
            {
                LVol.Text = SVol.Value.ToString("0.00", CultureInfo.InvariantCulture);
                LGain.Text = SGain.Value.ToString("+0.0;-0.0;0.0", CultureInfo.InvariantCulture);
                LPan.Text = SPan.Value.ToString("+0.00;-0.00;0.00", CultureInfo.InvariantCulture);
                LHead.Text = SHead.Value.ToString("0.00", CultureInfo.InvariantCulture);
                LDrive.Text = SDrive.Value.ToString("0.00", CultureInfo.InvariantCulture);
                LNorm.Text = SNorm.Value.ToString("0.00", CultureInfo.InvariantCulture);
                LEqLow.Text = SEqLow.Value.ToString("+0.0;-0.0;0.0", CultureInfo.InvariantCulture);
                LEqMid.Text = SEqMid.Value.ToString("+0.0;-0.0;0.0", CultureInfo.InvariantCulture);
                LEqHigh.Text = SEqHigh.Value.ToString("+0.0;-0.0;0.0", CultureInfo.InvariantCulture);
                LPhase.Text = SPhase.Value.ToString("+0.00;-0.00;0.00", CultureInfo.InvariantCulture);
                LEqLowF.Text = SEqLowF.Value.ToString("0", CultureInfo.InvariantCulture);
                LEqLowQ.Text = SEqLowQ.Value.ToString("0.00", CultureInfo.InvariantCulture);
                LEqMidF.Text = SEqMidF.Value.ToString("0", CultureInfo.InvariantCulture);
                LEqMidQ.Text = SEqMidQ.Value.ToString("0.00", CultureInfo.InvariantCulture);
                LEqHighF.Text = SEqHighF.Value.ToString("0", CultureInfo.InvariantCulture);
                LEqHighQ.Text = SEqHighQ.Value.ToString("0.00", CultureInfo.InvariantCulture);
                LHpF.Text = SHpF.Value.ToString("0", CultureInfo.InvariantCulture);
                LHpQ.Text = SHpQ.Value.ToString("0.00", CultureInfo.InvariantCulture);
                LLpF.Text = SLpF.Value.ToString("0", CultureInfo.InvariantCulture);
                LLpQ.Text = SLpQ.Value.ToString("0.00", CultureInfo.InvariantCulture);
                LThr.Text = SThr.Value.ToString("0.0", CultureInfo.InvariantCulture);
                LRatio.Text = SRatio.Value.ToString("0.0", CultureInfo.InvariantCulture);
                LAtk.Text = SAtk.Value.ToString("0.0", CultureInfo.InvariantCulture);
                LRel.Text = SRel.Value.ToString("0", CultureInfo.InvariantCulture);
                LMakeup.Text = SMakeup.Value.ToString("0.0", CultureInfo.InvariantCulture);
            }
            finally { _syncingVal = false; }
        }

        /// <summary>Two-way hybrid: typed number → slider, slider → typed number.
        /// fieldMin/fieldMax extend past what the slider can show — the slider
        /// parks at its end and the number keeps the real value.</summary>
        private void WireHybridVal(Slider sl, TextBox box, RepeatButton up, RepeatButton dn,
            double step, double fieldMin, double fieldMax, string fmt)
        {
            // Typed text is clamped to the field range, then to the slider range. The slider only
            // moves if its value differs; otherwise curves are redrawn directly, because no slider
            // change event will fire. Example: with a slider of 0–1 and a field max of 2, typing
            // 1.5 keeps 1.5 in the box and parks the slider at 1.
            box.TextChanged += (_, _) =>
            {
                if (_loading || _syncingVal) return;
                if (!double.TryParse(box.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double v)) return;
                v = Math.Max(fieldMin, Math.Min(fieldMax, v));
                double slV = Math.Max(sl.Minimum, Math.Min(sl.Maximum, v));
                if (Math.Abs(sl.Value - slV) > 1e-9)
                {
                    // With the flag set, RefreshLabels returns early when the slider change comes
                    // in, so the box text is not reformatted while the user types.
                    _syncingVal = true;
                    try { sl.Value = slV; } finally { _syncingVal = false; }
                }
                else RenderCurves();
            };
            // Starts from the typed value, or from the slider if the text does not parse. Shift
            // multiplies the step by 10 and Ctrl by 0.1. Example: step 0.5 with Shift from 1 gives
            // 6, clamped to fieldMax. Writing the box text goes through the TextChanged handler
            // above, which moves the slider.
            void Step(int dir)
            {
                double v0 = double.TryParse(box.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double cur)
                    ? cur : sl.Value;
                double mod = (Keyboard.Modifiers & ModifierKeys.Shift) != 0 ? 10 : (Keyboard.Modifiers & ModifierKeys.Control) != 0 ? 0.1 : 1;
                double v = Math.Max(fieldMin, Math.Min(fieldMax, v0 + dir * step * mod));
                box.Text = v.ToString(fmt, CultureInfo.InvariantCulture);
                box.CaretIndex = box.Text.Length;
            }
            up.Click += (_, _) => Step(+1);
            dn.Click += (_, _) => Step(-1);
        }

        /// <summary>
        /// The typed value wins and is clamped to the field range. Text that does not parse falls
        /// back to the slider. Either way the result is narrowed to float.
        /// </summary>
        private float ValOf(TextBox box, Slider sl, double fieldMin, double fieldMax)
        {
            if (double.TryParse(box.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double v))
                return (float)Math.Max(fieldMin, Math.Min(fieldMax, v));
            return (float)sl.Value;
        }
        #endregion

        #region Change handling

        /// <summary>
        /// Skipped during loading and during slider-driven text updates, so only real typing pushes
        /// values.
        /// </summary>
        private void AnyChangedValTxt(object sender, TextChangedEventArgs e)
        {
            if (_loading || _syncingVal) return;
            LivePush();
            RenderCurves();
            if (!IsLiveOnly(sender)) ReAuditionSoon();
        }

        /// <summary>
        /// Refreshes the labels first so the box shows the new value. There is no _syncingVal
        /// check, so a slider moved by typing still pushes live values and redraws.
        /// </summary>
        private void AnyChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_loading) return;
            RefreshLabels();
            LivePush();
            RenderCurves();
            if (!IsLiveOnly(sender)) ReAuditionSoon();
        }

        /// <summary>
        /// Has no _loading guard, so checkboxes set by LoadInto still push live values and redraw.
        /// ReAuditionSoon itself returns while _loading is set.
        /// </summary>
        private void AnyChangedChk(object sender, RoutedEventArgs e)
        {
            LivePush();
            RenderCurves();
            if (!IsLiveOnly(sender)) ReAuditionSoon();
        }

        /// <summary>Controls the engine applies live, without a new render.</summary>
        private bool IsLiveOnly(object sender)
        {
            // Volume and pan (slider or box), mute and solo are the live-only controls. Every
            // other sender schedules a re-render.
            return sender == SVol || sender == SPan || sender == LVol || sender == LPan
                || sender == CMute || sender == CSolo;
        }

        /// <summary>Re-render the audition shortly after the last change and
        /// continue from the same position.</summary>
        private void ReAuditionSoon()
        {
            // Nothing needs re-rendering before an audition has started. In Static mode the change
            // is only marked as unbaked and the indicator is refreshed.
            if (_loading || !_auditionStarted) return;
            if (_mode == AdjustMode.Static)
            {
                _bakeDirty = true;
                UpdateDirtyDot();
                return;
            }
            // The timer is created once and reused. Stop then Start restarts the 280 ms wait, so a
            // burst of edits gives one render after the last. Example: three slider moves 100 ms
            // apart render once, 280 ms after the third.
            if (_reAudTimer == null)
            {
                _reAudTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(280) };
                _reAudTimer.Tick += (_, _) =>
                {
                    _reAudTimer.Stop();
                    try
                    {
                        var eng = AudioEngineService.I;
                        // The position is captured before rendering. Afterwards, playback seeks
                        // back only if it was more than 50 ms in, and never later than 50 ms
                        // before the new render's end. Example: at 12.0 s with a 10 s render, it
                        // seeks to 9.95 s.
                        double pos = eng.IsPlaying ? eng.PositionSeconds : 0;
                        RenderThen(() =>
                        {
                            if (pos > 0.05)
                                eng.Seek(Math.Min(pos, Math.Max(0, RenderLenSec - 0.05)));
                        });
                    }
                    catch { }
                };
            }
            _reAudTimer.Stop();
            _reAudTimer.Start();
        }

        /// <summary>
        /// Pushes live values, updates the duration readout and redraws the waveform instead of the
        /// curves. No guard or re-audition runs here.
        /// </summary>
        private void AnyChangedTxt(object sender, TextChangedEventArgs e)
        {
            LivePush();
            UpdateDurationReadout();
            RenderWave();
        }
        #endregion

        #region Buttons

        /// <summary>
        /// Sends a clone to ApplyLive and keeps another clone as _original, so the two never share
        /// an instance and RestoreLiveToOriginal later uses the applied values.
        /// </summary>
        private void BtnApply_Click(object sender, RoutedEventArgs e)
        {
            var s = Collect();
            try
            {
                ApplyLive?.Invoke(s.Clone());
                _original = s.Clone();
                // An earlier "applied ✓" mark is removed before the new one is appended, so
                // repeated Apply presses do not stack marks.
                HeadSub.Text = (string.IsNullOrWhiteSpace(HeadSub.Text) ? "" : HeadSub.Text.Replace("  — applied ✓", ""))
                    + "  — applied ✓";
            }
            catch (Exception ex)
            {
                // A failed apply is only logged, and _original keeps its previous value if the
                // failure came from ApplyLive.
                Logger.Log("[AudioStudio] Apply failed: " + ex.Message);
            }
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            // Result holds a freshly collected object. Cancel leaves Result untouched and returns
            // false instead.
            Result = Collect();
            DialogResult = true;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Works as a toggle. The first press, once confirmed, snapshots the current settings,
        /// loads defaults and relabels the button "Undo reset". The next press restores that
        /// snapshot. Both paths only change the controls LoadInto sets, so points and sections stay
        /// as they are.
        /// </summary>
        private void BtnReset_Click(object sender, RoutedEventArgs e)
        {
            if (_beforeReset != null)
            {
                var previous = _beforeReset;
                _beforeReset = null;
                LoadInto(previous);
                if (BtnReset != null) BtnReset.Content = _resetIdleContent ?? "Reset defaults";
                HeadSub.Text = "Reset undone - your settings are back.";
                Logger.Log("[Studio] reset undone");
                return;
            }
            // The default answer is No, so pressing Enter does not reset.
            if (KolateMessageBox.Show(this,
                    "Put every setting in this Studio back to its default?\n\nNothing is saved until you press Save. You can undo this with \"Undo reset\".",
                    "Reset defaults", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No)
                != MessageBoxResult.Yes) return;
            _beforeReset = Collect().Clone();
            LoadInto(new AudioTileSettings());
            if (BtnReset != null)
            {
                // The button's idle content is captured only on the first reset, so undo can put
                // it back. The fallback text covers the case where it was never captured.
                if (_resetIdleContent == null) _resetIdleContent = BtnReset.Content;
                BtnReset.Content = "↶ Undo reset";
            }
            HeadSub.Text = "Settings reset to defaults. Press \"Undo reset\" to bring yours back.";
            Logger.Log("[Studio] reset to defaults (undo available)");
        }
        #endregion

        #region Helpers

        /// <summary>A fresh temp WAV path named after the label, in its own folder.</summary>
        private static string StudioTempWav(string label)
        {
            var invalid = System.IO.Path.GetInvalidFileNameChars();
            // Invalid file-name characters become '_', trailing dots are dropped, empty names
            // become "Section", and names are cut to 120 characters. Example: "Intro: A/B" gives
            // "Intro_ A_B".
            string name = string.Concat((label ?? "").Select(ch => invalid.Contains(ch) ? '_' : ch)).Trim().TrimEnd('.');
            if (name.Length == 0) name = "Section";
            if (name.Length > 120) name = name.Substring(0, 120);
            // Each call gets its own 12-character random subfolder, so two sections with the same
            // label never collide.
            string dir = System.IO.Path.Combine(
                MediaVault.WorkDir(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "Dratano_Studio"), "Dratano_Studio"),
                Guid.NewGuid().ToString("N").Substring(0, 12));
            Directory.CreateDirectory(dir);
            return System.IO.Path.Combine(dir, name + ".wav");
        }

        /// <summary>Put the live engine values back to the tile's stored settings.</summary>
        private void RestoreLiveToOriginal()
        {
            // Without an engine id there is no live tile to restore. Only Volume, Pan, Mute, Solo
            // and Offset are reset, and engine errors are swallowed.
            if (string.IsNullOrWhiteSpace(_engineId)) return;
            try
            {
                var eng = AudioEngineService.I;
                eng.SetTileVolume(_engineId, _original.Volume);
                eng.SetTilePan(_engineId, _original.Pan);
                eng.SetTileMute(_engineId, _original.Mute);
                eng.SetTileSolo(_engineId, _original.Solo);
                eng.SetTileOffsetMs(_engineId, _original.OffsetMs);
                Logger.Log("[Studio] closed without saving - live Volume/Pan/Mute/Solo/Offset put back to the tile's values");
            }
            catch { }
        }

        /// <summary>
        /// NaN fails both comparisons, so it is returned unchanged.
        /// </summary>
        private static double Clamp(double v, double lo, double hi)
        {
            if (v < lo) return lo;
            if (v > hi) return hi;
            return v;
        }

        private static int ParseInt(string s)
        {
            // Null, empty or unparseable text gives 0, and negatives are floored to 0. Example:
            // "-50" gives 0.
            if (!int.TryParse((s ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int v)) return 0;
            return Math.Max(0, v);
        }

        private static int ParseIntSigned(string s)
        {
            // Keeps the sign, which Collect needs for the signed trim-end value. Unparseable text
            // still gives 0.
            if (!int.TryParse((s ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int v)) return 0;
            return v;
        }
        #endregion
    }
}
