/*
 * Holds the audio studio window's nested helper types and small static helpers. These cover
 * coordinate mappings for the EQ and compressor plots, tree walks that find a control's section or
 * fill in default tooltips, and two NAudio sample providers that fade or crossfade audio. They
 * also include handler objects that keep sliders and text boxes in step, and objects that carry
 * background rendering back to the UI thread. The static helpers take their context as small
 * structs passed by ref, so a recursive walk keeps one shared tally. Render results are posted
 * through the owner's Dispatcher, and Apply drops them when the generation number has moved on.
 */
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using FENVETIA.Core;
using FENVETIA.Core.Utils;

namespace FENVETIA.UI.Controls
{
    public partial class AudioStudioWindow : System.Windows.Window, System.Windows.Markup.IComponentConnector
    {
        private static readonly SolidColorBrush BrushViolet = new SolidColorBrush(System.Windows.Media.Color.FromRgb(138, 43, 226));
        private static readonly object _layoutLock = new object();
        /// <summary>
        /// Paired by index with EqDragFMax: entry i gives the lower frequency bound in Hz and
        /// EqDragFMax[i] the upper one, and for every index the lower value is below the upper.
        /// </summary>
        private static readonly double[] EqDragFMin;
        private static readonly double[] EqDragFMax;

        static AudioStudioWindow()
        {
            EqDragFMin = new double[5] { 40.0, 100.0, 1000.0, 20.0, 1000.0 };
            EqDragFMax = new double[5] { 1000.0, 8000.0, 16000.0, 1000.0, 20000.0 };
        }

        /// <summary>
        /// Caps the box's integer at the file length in milliseconds while keeping the sign in
        /// signed mode. For example, with fileMs 5000 and signed text "-7000", the magnitude 7000
        /// is capped to 5000 and the box becomes "-5000". The text is rewritten only when the value
        /// changed, which avoids raising TextChanged needlessly.
        /// </summary>
        private static void ClampToFileMs(TextBox b, bool signed, ref AudioStudioWindow.FileLength a)
        {
            if (b != null)
            {
                int num = (signed ? ParseIntSigned(b.Text) : ParseInt(b.Text));
                int num2 = System.Math.Min(System.Math.Abs(num), a.fileMs);
                int num3 = ((!signed || num >= 0) ? num2 : (-num2));
                if (num3 != num)
                {
                    b.Text = num3.ToString(System.Globalization.CultureInfo.InvariantCulture);
                }
            }
        }

        /// <summary>
        /// Maps a frequency onto a log axis spanning fmin to fmax across width w. With fmin 20,
        /// fmax 20000 and f 200, the result is (2.301-1.301)/(4.301-1.301)*w, which is w/3. f must
        /// be positive for Log10 to give a finite value.
        /// </summary>
        private static double EqFreqToX(double f, ref AudioStudioWindow.EqPlot a)
        {
            return (System.Math.Log10(f) - System.Math.Log10(a.fmin)) / (System.Math.Log10(a.fmax) - System.Math.Log10(a.fmin)) * a.w;
        }

        /// <summary>
        /// Maps gain so that 0 dB sits at mid-height and ±12 dB reaches 8 px from the top or bottom
        /// edge. With h 200, +12 dB gives 100-92, which is 8, and -12 dB gives 192. Values beyond
        /// ±12 are not clamped.
        /// </summary>
        private static double EqDbToY(double db, ref AudioStudioWindow.EqPlot a)
        {
            return a.h / 2.0 - db / 12.0 * (a.h / 2.0 - 8.0);
        }

        /// <summary>
        /// Maps input level linearly so that -60 dB lands at x 0 and 0 dB lands at x w.
        /// </summary>
        private static double CompInToX(double dbIn, ref AudioStudioWindow.CompPlot a)
        {
            return (dbIn + 60.0) / 60.0 * a.w;
        }

        /// <summary>
        /// Clamps output to -60..0 dB, then maps it into the height minus a 6 px margin at each
        /// end. With h 112, 0 dB gives y 6 and -60 dB gives y 106.
        /// </summary>
        private static double CompOutToY(double dbOut, ref AudioStudioWindow.CompPlot a)
        {
            return a.h - 6.0 - (System.Math.Max(-60.0, System.Math.Min(0.0, dbOut)) + 60.0) / 60.0 * (a.h - 12.0);
        }

        /// <summary>
        /// Static compressor curve: below threshold the signal passes unchanged, and above it the
        /// excess is divided by ratio, then makeup mk is added. With thr -20, ratio 4 and input -8,
        /// the result is -20+12/4 = -17 dB plus mk.
        /// </summary>
        private static double CompTransfer(double dbIn, ref AudioStudioWindow.CompPlot a)
        {
            return (dbIn <= a.thr ? dbIn : a.thr + (dbIn - a.thr) / a.ratio) + a.mk;
        }

        /// <summary>
        /// Climbs Parent links from el until reaching the element whose direct parent is the host
        /// panel, and returns that child. If el is itself a direct child, el is returned unchanged.
        /// Reaching the top of the tree without meeting the host throws.
        /// </summary>
        private static UIElement SectionOf(FrameworkElement el, ref AudioStudioWindow.SectionsHostRef a)
        {
            FrameworkElement current = el;
            while (current != null && (object)current.Parent != a.host)
            {
                current = current.Parent as FrameworkElement;
            }
            if (current == null)
            {
                throw new System.InvalidOperationException("landmark not under SectionsHost: " + el.Name);
            }
            return current;
        }

        /// <summary>
        /// Recurses through the logical tree and gives a tooltip only to elements that have none.
        /// RepeatButtons showing exactly "▲" or "▼" get a step hint and Sliders get a drag hint,
        /// while everything else is left alone. The walk still descends into elements that already
        /// had a tooltip. The tally is passed by ref, so every recursive level adds to the same
        /// count.
        /// </summary>
        private static void AddDefaultToolTips(DependencyObject d, ref AudioStudioWindow.ToolTipTally a)
        {
            foreach (DependencyObject item in System.Linq.Enumerable.OfType<DependencyObject>(LogicalTreeHelper.GetChildren(d)))
            {
                System.Windows.Controls.Primitives.RepeatButton control = item as System.Windows.Controls.Primitives.RepeatButton;
                FrameworkElement frameworkElement = item as FrameworkElement;
                if (frameworkElement != null && frameworkElement.ToolTip == null)
                {
                    string text = control?.Content as string ?? "";
                    if (control != null && text == "▲")
                    {
                        frameworkElement.ToolTip = "One small step up (hold it down to keep going).";
                        a.n++;
                    }
                    else if (control != null && text == "▼")
                    {
                        frameworkElement.ToolTip = "One small step down (hold it down to keep going).";
                        a.n++;
                    }
                    else if (control == null && item is Slider)
                    {
                        frameworkElement.ToolTip = "Drag to change. Or click it and use the arrow keys for small steps; the exact value is in the box beside it.";
                        a.n++;
                    }
                }
                AddDefaultToolTips(item, ref a);
            }
        }

        /// <summary>
        /// Stores the value and its touched flag under name, replacing any existing entry for that
        /// key.
        /// </summary>
        private static void SetParamState(string name, double val, bool touched, ref AudioStudioWindow.ParamStates a)
        {
            a.d[name] = new FENVETIA.Core.Services.ParamState(val, touched);
        }

        /// <summary>
        /// List item whose display text is the seconds value with three decimals in the current
        /// culture, for example 1.5 becomes "1.500 s".
        /// </summary>
        private sealed class BitChoice
        {
            public double Seconds { get; init; }

            public override string ToString()
            {
                return Seconds.ToString("0.000") + " s";
            }
        }

        /// <summary>
        /// Applies a linear fade-in over the first fadeSamples samples and a fade-out over the last
        /// ones before totalSamples. Positions count individual interleaved samples, not frames,
        /// and _read keeps the position across Read calls.
        /// </summary>
        private sealed class MicroFadeSampleProvider : NAudio.Wave.ISampleProvider
        {
            private readonly NAudio.Wave.ISampleProvider _src;
            private readonly int _fadeSmp;
            private readonly long _totalSmp;
            private long _read;

            public NAudio.Wave.WaveFormat WaveFormat => _src.WaveFormat;

            public MicroFadeSampleProvider(NAudio.Wave.ISampleProvider src, int fadeSamples, long totalSamples)
            {
                _src = src;
                // Negative fade lengths become 0, which turns both fades off and leaves every gain
                // at 1.
                _fadeSmp = System.Math.Max(0, fadeSamples);
                _totalSmp = totalSamples;
            }

            public int Read(float[] buffer, int offset, int count)
            {
                int got = _src.Read(buffer, offset, count);
                for (int i = 0; i < got; i++)
                {
                    long pos = _read + i;
                    float gain = 1f;
                    // With fadeSamples 4, the first four samples get 0.25, 0.5, 0.75 and 1.0, so
                    // the fade-in never starts at exact silence. Where the two regions overlap,
                    // the fade-in wins because it is tested first.
                    if (_fadeSmp > 0 && pos < _fadeSmp)
                    {
                        gain = (float)(pos + 1L) / (float)_fadeSmp;
                    }
                    else if (_fadeSmp > 0 && _totalSmp > 0L && pos >= _totalSmp - _fadeSmp)
                    {
                        gain = (float)(_totalSmp - 1L - pos) / (float)_fadeSmp;
                    }
                    buffer[offset + i] *= gain;
                }
                _read += got;
                return got;
            }
        }

        /// <summary>
        /// Plays source A, then crossfades into source B over the last _fade samples of A's stated
        /// length, then plays the rest of B. B is read from its start during the crossfade, so B's
        /// opening overlaps A's tail. _pos counts output samples across all three phases.
        /// </summary>
        private sealed class SpliceProvider : NAudio.Wave.ISampleProvider
        {
            private readonly NAudio.Wave.ISampleProvider _a;
            private readonly NAudio.Wave.ISampleProvider _b;
            private readonly long _aTotal;
            private readonly long _fade;
            private readonly int _ch;
            private long _pos;
            private bool _aDone;
            /// <summary>
            /// Scratch buffer for B during the crossfade, which also caps each crossfade read at
            /// 8192 samples.
            /// </summary>
            private readonly float[] _tmp = new float[8192];

            public NAudio.Wave.WaveFormat WaveFormat => _a.WaveFormat;

            public SpliceProvider(NAudio.Wave.ISampleProvider a, long aTotalSamples, NAudio.Wave.ISampleProvider b, long fadeSamples, int channels)
            {
                _a = a;
                _b = b;
                _aTotal = System.Math.Max(0L, aTotalSamples);
                // The fade is clamped to 0.._aTotal, so the crossfade never begins before A's
                // first sample.
                _fade = System.Math.Max(0L, System.Math.Min(fadeSamples, _aTotal));
                _ch = System.Math.Max(1, channels);
            }

            public int Read(float[] buffer, int offset, int count)
            {
                int written = 0;
                long fadeStart = _aTotal - _fade;
                // Loops until the caller's buffer is full. It returns fewer samples only when B
                // runs dry in the final phase.
                while (written < count)
                {
                    // Phase one copies A straight into the output up to fadeStart. If A ends
                    // early, _aDone skips the crossfade and goes directly to B.
                    if (!_aDone && _pos < fadeStart)
                    {
                        int want = (int)System.Math.Min((long)(count - written), fadeStart - _pos);
                        int got = _a.Read(buffer, offset + written, want);
                        if (got == 0)
                        {
                            _aDone = true;
                        }
                        else
                        {
                            _pos += got;
                            written += got;
                        }
                    }
                    else if (!_aDone && _pos < _aTotal)
                    {
                        int want = (int)System.Math.Min(System.Math.Min((long)(count - written), _aTotal - _pos), (long)_tmp.Length);
                        int gotA = _a.Read(buffer, offset + written, want);
                        int gotB = _b.Read(_tmp, 0, want);
                        int got = System.Math.Max(gotA, gotB);
                        if (got == 0)
                        {
                            _aDone = true;
                        }
                        else
                        {
                            // The fade angle advances once per frame, meaning every channel of a
                            // frame shares one gain, and +0.5 centres the sample in its frame.
                            // With _fade 8 and 2 channels, fadeFrames is 4 and frames 0 to 3 get
                            // angles of π/2 times 0.125, 0.375, 0.625 and 0.875. The cos/sin pair
                            // keeps constant total power.
                            long fadeFrames = System.Math.Max(1L, _fade / _ch);
                            for (int i = 0; i < got; i++)
                            {
                                long intoFade = _pos + i - fadeStart;
                                double angle = System.Math.PI / 2.0 * System.Math.Min(1.0, (intoFade / _ch + 0.5) / fadeFrames);
                                float sa = i < gotA ? buffer[offset + written + i] : 0f;
                                float sb = i < gotB ? _tmp[i] : 0f;
                                buffer[offset + written + i] = (float)(sa * System.Math.Cos(angle) + sb * System.Math.Sin(angle));
                            }
                            _pos += got;
                            written += got;
                            if (_pos >= _aTotal)
                            {
                                _aDone = true;
                            }
                        }
                    }
                    else
                    {
                        int got = _b.Read(buffer, offset + written, count - written);
                        if (got == 0)
                        {
                            break;
                        }
                        _pos += got;
                        written += got;
                    }
                }
                return written;
            }
        }

        /// <summary>
        /// Appends styled TextBlocks to a help panel: headings at 14 pt bold with a 14 px top gap,
        /// and body lines at 12 pt wrapped with a 3 px bottom gap.
        /// </summary>
        private sealed class HelpBuilder
        {
            public StackPanel panel;
            public AudioStudioWindow owner;

            internal void AddHeading(string t)
            {
                panel.Children.Add(new TextBlock
                {
                    Text = t,
                    FontSize = 14.0,
                    FontWeight = FontWeights.Bold,
                    Foreground = owner.Tb("Kt.TextHeading", "#8CC4F5"),
                    Margin = new Thickness(0.0, 14.0, 0.0, 4.0)
                });
            }

            internal void AddLine(string t)
            {
                panel.Children.Add(new TextBlock
                {
                    Text = t,
                    FontSize = 12.0,
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = owner.Tb("Kt.TextFg", "#E6EDF3"),
                    Margin = new Thickness(0.0, 0.0, 0.0, 3.0)
                });
            }

            /// <summary>
            /// Clears the owner's help-window field once the window has closed.
            /// </summary>
            internal void OnHelpClosed(object sender, System.EventArgs e)
            {
                owner._helpWin = null;
            }
        }

        /// <summary>
        /// Runs one track render off the UI thread while the UI thread waits in a nested dispatcher
        /// frame. Progress and completion are both posted back through the owner's Dispatcher.
        /// </summary>
        private sealed class RenderJob
        {
            public FENVETIA.UI.Audio.AudioEngineService.TrackRequest req;
            public string outPath;
            public AudioStudioWindow owner;
            public bool preserve;
            public bool ok;
            public System.Windows.Threading.DispatcherFrame frame;

            internal bool Run()
            {
                return FENVETIA.UI.Audio.AudioEngineService.I.RenderTrackToWav(req, outPath, ReportProgress, preserve);
            }

            /// <summary>
            /// Called from the rendering thread, so the label update is queued onto the UI thread
            /// rather than done here.
            /// </summary>
            internal void ReportProgress(double pct)
            {
                ProgressUpdate update = new ProgressUpdate
                {
                    pct = pct,
                    job = this
                };
                owner.Dispatcher.BeginInvoke(new System.Action(update.Apply));
            }

            /// <summary>
            /// ok is true only for a task that ran to completion and returned true; faulted or
            /// cancelled tasks leave it false. ok is set before StopFrame is queued, so code
            /// resuming after the frame already sees the outcome.
            /// </summary>
            internal void OnCompleted(System.Threading.Tasks.Task<bool> t)
            {
                ok = t.Status == System.Threading.Tasks.TaskStatus.RanToCompletion && t.Result;
                owner.Dispatcher.BeginInvoke(new System.Action(StopFrame));
            }

            /// <summary>
            /// Clearing Continue ends the dispatcher frame that frame refers to, which must be the
            /// frame being pushed while Run executes.
            /// </summary>
            internal void StopFrame()
            {
                frame.Continue = false;
            }
        }

        private sealed class ProgressUpdate
        {
            public double pct;
            public AudioStudioWindow.RenderJob job;

            internal void Apply()
            {
                // pct is a fraction, shown rounded as a whole percent, so 0.426 displays as "43%".
                job.owner.LblSect.Text = $"rendering… {pct * 100.0:0}%";
            }
        }

        /// <summary>
        /// Links a decimal text box, a slider and up/down buttons. The owner's _syncingVal flag
        /// stops the changes each one makes from bouncing back through the other.
        /// </summary>
        private sealed class NumberFieldBinding
        {
            public AudioStudioWindow owner;
            public TextBox box;
            public double fieldMin;
            public double fieldMax;
            public Slider sl;
            public double step;
            public string fmt;

            internal void OnBoxTextChanged(object sender, TextChangedEventArgs e)
            {
                // Edits made while the owner is loading, or while another handler is already
                // syncing, are ignored.
                if (owner._syncingVal || owner._loading)
                {
                    return;
                }
                // Text that does not parse, such as a half-typed "-" or "1e", leaves the slider
                // where it was.
                if (!double.TryParse(box.Text.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double value))
                {
                    return;
                }
                // The value is clamped twice: first to the field range, then to the slider's own
                // range, which may be narrower.
                value = System.Math.Max(fieldMin, System.Math.Min(fieldMax, value));
                owner._syncingVal = true;
                try
                {
                    sl.Value = System.Math.Max(sl.Minimum, System.Math.Min(sl.Maximum, value));
                }
                finally
                {
                    owner._syncingVal = false;
                }
            }

            /// <summary>
            /// Starts from the typed value, or from the slider value if the text does not parse,
            /// and moves one step in dir. With step 0.5, box "2.3" and dir +1, the result is 2.8,
            /// capped at fieldMax. LivePush runs only after the sync flag is cleared.
            /// </summary>
            internal void Nudge(double dir)
            {
                double current = double.TryParse(box.Text.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double parsed) ? parsed : sl.Value;
                double val = System.Math.Max(fieldMin, System.Math.Min(fieldMax, current + dir * step));
                owner._syncingVal = true;
                try
                {
                    box.Text = val.ToString(fmt, System.Globalization.CultureInfo.InvariantCulture);
                    sl.Value = System.Math.Max(sl.Minimum, System.Math.Min(sl.Maximum, val));
                }
                finally
                {
                    owner._syncingVal = false;
                }
                owner.LivePush();
            }

            internal void OnUp(object sender, RoutedEventArgs e)
            {
                Nudge(1.0);
            }

            internal void OnDown(object sender, RoutedEventArgs e)
            {
                Nudge(-1.0);
            }
        }

        /// <summary>
        /// Keeps an integer slider and text box in step, and grows the slider's Maximum as values
        /// approach it, never beyond AbsoluteCeiling. The local syncing flag prevents the two
        /// handlers from re-entering each other.
        /// </summary>
        private sealed class SliderBoxSync
        {
            public bool syncing;
            public Slider s;
            public TextBox b;
            public double AbsoluteCeiling;
            public bool signedMagnitude;

            internal void OnSliderChanged(object o, RoutedPropertyChangedEventArgs<double> e)
            {
                if (syncing)
                {
                    return;
                }
                syncing = true;
                try
                {
                    int value = (int)System.Math.Round(s.Value);
                    // In signed mode the slider holds only the magnitude, so a negative number
                    // already in the box keeps its minus sign.
                    b.Text = (signedMagnitude && int.TryParse(b.Text?.Trim(), out int cur) && cur < 0 ? -value : value).ToString();
                    // The range doubles once the value reaches 95% of Maximum. With Maximum 100, a
                    // value of 96 raises it to 200.
                    if (value >= s.Maximum * 0.95 && s.Maximum < AbsoluteCeiling)
                    {
                        s.Maximum = System.Math.Min(AbsoluteCeiling, s.Maximum * 2.0);
                    }
                }
                finally
                {
                    syncing = false;
                }
            }

            internal void OnBoxChanged(object o, TextChangedEventArgs e)
            {
                if (syncing)
                {
                    return;
                }
                syncing = true;
                try
                {
                    if (int.TryParse(b.Text?.Trim(), out int typed))
                    {
                        // Signed mode uses the magnitude, while unsigned mode turns negatives into
                        // 0.
                        int value = signedMagnitude ? System.Math.Abs(typed) : System.Math.Max(0, typed);
                        if (value > s.Maximum)
                        {
                            // A typed value above the range widens it to 1.25 times the value.
                            // With Maximum 200 and 300 typed, Maximum becomes 375; when the
                            // ceiling is lower, the slider stops at the ceiling.
                            s.Maximum = System.Math.Min(AbsoluteCeiling, System.Math.Max(value * 1.25, s.Maximum));
                        }
                        s.Value = System.Math.Min((double)value, s.Maximum);
                    }
                }
                finally
                {
                    syncing = false;
                }
            }

            internal void OnSliderMouseButton(object o, MouseButtonEventArgs e)
            {
                // Each mouse press resets Maximum to twice the current value, at least 100 and at
                // most the ceiling, so the range can shrink as well as grow. A value of 30 gives
                // 100, and a value of 400 gives 800.
                s.Maximum = System.Math.Min(AbsoluteCeiling, System.Math.Max(100.0, s.Value * 2.0));
            }

            /// <summary>
            /// Changes only the box text, and unparsable text counts as 0. The slider follows only
            /// if OnBoxChanged is attached to this box. The bounds are ±AbsoluteCeiling in signed
            /// mode and 0..AbsoluteCeiling otherwise.
            /// </summary>
            internal void Step(int delta)
            {
                int value = int.TryParse(b.Text?.Trim(), out int parsed) ? parsed : 0;
                value = (int)System.Math.Max(signedMagnitude ? -AbsoluteCeiling : 0.0, System.Math.Min(AbsoluteCeiling, (double)(value + delta)));
                b.Text = value.ToString();
            }

            internal void OnUp(object o, RoutedEventArgs e)
            {
                Step(1);
            }

            internal void OnDown(object o, RoutedEventArgs e)
            {
                Step(-1);
            }
        }

        /// <summary>
        /// Carries one audition render: a preparation on a worker thread, cancellable through cts,
        /// and the generation number that lets the result be recognised as stale.
        /// </summary>
        private sealed class RenderRequest
        {
            public FENVETIA.UI.Audio.AudioEngineService eng;
            public FENVETIA.UI.Audio.AudioEngineService.TrackRequest req;
            public CancellationTokenSource cts;
            public AudioStudioWindow owner;
            public int gen;
            public double newStartSec;
            public double newLenSec;
            public System.Diagnostics.Stopwatch sw;

            internal FENVETIA.UI.Audio.AudioEngineService.PreparedSelection Prepare()
            {
                return eng.PrepareSelection(new FENVETIA.UI.Audio.AudioEngineService.TrackRequest[] { req }, cts.Token);
            }

            internal System.Windows.Threading.DispatcherOperation OnPrepared(System.Threading.Tasks.Task<FENVETIA.UI.Audio.AudioEngineService.PreparedSelection> task)
            {
                RenderResult result = new RenderResult
                {
                    task = task,
                    render = this
                };
                // Returns the queued operation so the caller can chain on it; the result itself is
                // applied on the UI thread.
                return owner.Dispatcher.BeginInvoke(new System.Action(result.Apply));
            }
        }

        private sealed class RenderResult
        {
            public System.Threading.Tasks.Task<FENVETIA.UI.Audio.AudioEngineService.PreparedSelection> task;
            public AudioStudioWindow.RenderRequest render;

            internal void Apply()
            {
                AudioStudioWindow owner = render.owner;
                FENVETIA.UI.Audio.AudioEngineService.PreparedSelection prepared = task.Status == System.Threading.Tasks.TaskStatus.RanToCompletion ? task.Result : null;
                // A newer request or a closed window makes this result stale. It is disposed and
                // nothing else changes, including the rendering flag and the queued steps.
                if (render.gen != owner._renderGen || owner._studioClosed)
                {
                    prepared?.Dispose();
                    return;
                }
                owner.SetRendering(false);
                // The queued after-render steps are copied and cleared before any failure check,
                // so a failed render drops them instead of keeping them for the next render.
                List<System.Action> steps = System.Linq.Enumerable.ToList(owner._afterRender);
                owner._afterRender.Clear();
                // A cancelled task leaves prepared null with no exception, so it falls through to
                // the default message.
                if (task.IsFaulted || prepared == null || prepared.Count == 0)
                {
                    prepared?.Dispose();
                    string reason = task.Exception?.GetBaseException().Message ?? "the recording could not be read";
                    owner.HeadSub.Text = "Audition failed: " + reason;
                    FENVETIA.Core.Utils.Logger.Log("[Studio] render failed: " + reason);
                    return;
                }
                // The dirty marker is cleared only after loading and playback both succeed. An
                // exception here returns early, so queued steps are dropped.
                try
                {
                    render.eng.LoadPrepared(prepared);
                    owner._renderStartSec = render.newStartSec;
                    owner._renderLenSec = render.newLenSec;
                    render.eng.Play();
                    owner._auditionStarted = true;
                    owner._bakeDirty = false;
                    owner.UpdateDirtyDot();
                    FENVETIA.Core.Utils.Logger.Log($"[Studio] render ready in {render.sw.ElapsedMilliseconds} ms (background)");
                }
                catch (System.Exception ex)
                {
                    owner.HeadSub.Text = "Audition failed: " + ex.Message;
                    return;
                }
                // Each step runs in its own try/catch, so one failing step does not stop the rest.
                foreach (System.Action step in steps)
                {
                    try
                    {
                        step();
                    }
                    catch (System.Exception ex)
                    {
                        FENVETIA.Core.Utils.Logger.Log("[Studio] after-render step failed: " + ex.Message);
                    }
                }
            }
        }

        private sealed class NameDialogState
        {
            public string result;
            public TextBox box;
            public System.Windows.Window dlg;
            public Button ok;

            /// <summary>
            /// Stores the trimmed text and sets DialogResult, which closes a modal WPF window.
            /// </summary>
            internal void OnOk(object sender, RoutedEventArgs e)
            {
                result = box.Text?.Trim();
                dlg.DialogResult = true;
            }

            internal void UpdateOk()
            {
                // Blank or whitespace-only names keep OK disabled.
                ok.IsEnabled = !string.IsNullOrWhiteSpace(box.Text);
            }

            internal void OnTextChanged(object sender, TextChangedEventArgs e)
            {
                UpdateOk();
            }

            internal void OnLoaded(object sender, RoutedEventArgs e)
            {
                box.SelectAll();
                box.Focus();
            }
        }

        /// <summary>
        /// Bundles passed by ref give the static helpers their context; ToolTipTally in particular
        /// needs ref so that counts from recursive calls reach the caller.
        /// </summary>
        private struct SectionsHostRef
        {
            public StackPanel host;
        }

        private struct ToolTipTally
        {
            public int n;
        }

        private struct ParamStates
        {
            public Dictionary<string, FENVETIA.Core.Services.ParamState> d;
        }

        private struct FileLength
        {
            public int fileMs;
        }

        private struct EqPlot
        {
            public double fmin;
            public double fmax;
            public double w;
            public double h;
        }

        private struct CompPlot
        {
            public double w;
            public double h;
            public double thr;
            public double ratio;
            public double mk;
        }

        private enum AdjustMode
        {
            Dynamic = 0,
            Static = 1
        }
    }
}
