/*
 * Builds the Sound Studio window that edits one audio tile's settings. The constructor fills the
 * controls from a copy of the incoming settings and keeps an untouched clone in _original. It
 * makes local copies of the adjustment points and sections, measures the media length to bound the
 * time controls, and wires each slider to its readout and up/down buttons. It then starts the
 * waveform peak build on a worker thread and a 100 ms timer that drives the transport, meters and
 * spectrum. Window size, position, visualiser toggles and studio mode are read from a JSON layout
 * file before the save handlers are attached.
 */
using System;
using System.Diagnostics;
using System.Buffers;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using NAudio.Mixer;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using FENVETIA.Core.Config;
using FENVETIA.Core.Services;
using FENVETIA.Core.Models;
using FENVETIA.Core.Utils;

namespace FENVETIA.UI.Controls
{
    // Sound Studio: the filter controls, sections and named adjustment points for one audio tile.
    public partial class AudioStudioWindow : Window
    {
        private bool _loading;
        private readonly string _mediaPath;    // for the waveform peaks and duration of the tile's media
        private readonly string _engineId;
        private bool _auditionStarted;

        /// <summary>
        /// Starts in Dynamic mode.
        /// </summary>
        private AdjustMode _mode = AdjustMode.Dynamic;
        private bool _bakeDirty;
        private bool _pointsDirty;
        private UI.Dialogs.AdjustmentNotesWindow _notesWindow;
        private bool _pointPaused;
        private bool _maxPtsLoading;           // syncing the MaxPts box from config (so it doesn't echo back as an edit)
        private Brush _lTpPosBrush;
        private bool _layoutRestored;          // distinguishes the restore-time IsChecked set from a user toggle
        private int _renderGen;
        private CancellationTokenSource _renderCts;
        private bool _rendering;
        private bool _studioClosed;
        private object _auditionIdleContent;

        private DispatcherTimer _tpTimer;

        private readonly List<AudioTileSettings.SectionMark> _sections = new();
        private int _loopSectIdx = -1;                 // index of the section being looped (-1 = none)
        private readonly HashSet<AudioTileSettings.SectionMark> _stopArmed = new();

        private int _sectDragIdx = -1;                  // section index being dragged (-1 = none)
        private float[] _peakMin, _peakMax, _peakMinR, _peakMaxR;  // per-channel column extremes
        private const int WaveColumns = 1000;
        private Line _playheadLine;                // the playback position indicator

        private bool _presetLoading;             // suppress preset-combo callbacks while (re)populating it

        private double[] _eqHandleX;
        private const double EqfLow = 200d;
        private const double EqfMid = 1000d;
        private const double EqfHigh = 4000d;
        private const double EqQmid = 0.8;
        private bool _compDrag;
        private Polygon _specPoly;
        private float[] _specTap;
        private double[] _specRe;
        private double[] _specIm;
        private bool _blocksReady;
        private Window _helpWin;

        private double _renderStartSec;
        private double _renderLenSec;
        private bool _waveLoading;               // full-duration peaks loading off-thread

        private double[] _handlePx;
        private UI.Dialogs.SectionsWindow _sectWin;
        private UI.Dialogs.SectionZoomWindow _zoomWin;
        private List<(double, double)> _sectPx;
        private int _sectDragEdge;
        private UI.Dialogs.AdvisorWindow _advisorWin;
        private int? _scopeTrimStartMs;
        private int? _scopeTrimEndMs;
        private bool _suppressScopeCombo;
        private bool _pointsUiLoading;

        private bool _syncingVal;

        private DispatcherTimer _reAudTimer;

        private AudioTileSettings _beforeReset;
        private object _resetIdleContent;

        public AudioTileSettings Result { get; private set; }
        public Action<AudioTileSettings> ApplyLive { get; set; }

        /// <summary>
        /// Stays "audio" unless the constructor gets a non-blank tile label, which it stores
        /// trimmed.
        /// </summary>
        private readonly string _sourceFriendly = "audio";
        /// <summary>
        /// Clone of the settings as they were when the window opened; later edits go to other
        /// objects, so this keeps the starting state.
        /// </summary>
        private AudioTileSettings _original = new AudioTileSettings();
        private int _activePoint = -1;
        private readonly List<AudioTileSettings.AdjustmentPoint> _points = new();
        private string _savedStudioMode = "";
        /// <summary>
        /// Out-of-range saved values fall back to this default of 24.
        /// </summary>
        private int _maxPointButtons = 24;
        /// <summary>
        /// Stays -1 until the constructor measures the file; any value of zero or less is treated
        /// as an unknown length.
        /// </summary>
        private int _mediaDurationMs = -1;
        private readonly List<Action> _afterRender = new();
        private int _waveChannels = 1;
        private readonly float[] _scopeBuf = new float[4096];
        private int _eqDrag = -1;
        private double _compDotX = double.NaN;
        private readonly Dictionary<string, Border> _blk = new();
        private readonly Dictionary<string, double> _blkOrigH = new();
        private int _waveDrag = -1;
        private double _oneShotStopSec = -1;
        private double _lastStopScanPos = -1;
        /// <summary>
        /// Each entry holds a list of sections, a list of adjustment points and a string.
        /// </summary>
        private readonly List<(List<AudioTileSettings.SectionMark>, List<AudioTileSettings.AdjustmentPoint>, string)> _undo = new();
        private readonly AudioAdvisorProfile _advisorProfile = new AudioAdvisorProfile(null);

        /// <summary>
        /// Serialized as JSON to LayoutPath. NaN Left/Top means no saved position, so the window
        /// keeps its default placement. The defaults are 1000 by 820, with only the meters
        /// visualiser shown.
        /// </summary>
        private sealed class LayoutState
        {
            public double Left { get; set; } = double.NaN;
            public double Top { get; set; } = double.NaN;
            public double Width { get; set; } = 1000;
            public double Height { get; set; } = 820;
            public bool VizMeters { get; set; } = true;
            public bool VizWave { get; set; }
            public bool VizLimiter { get; set; }
            public bool VizEq { get; set; }
            public bool VizComp { get; set; }
            public string StudioMode { get; set; }
        }

        /// <summary>
        /// A null current is replaced by default settings, so the rest of the constructor never
        /// sees null.
        /// </summary>
        public AudioStudioWindow(string tileId, string tileLabel, AudioTileSettings current, string mediaPath = null, string engineId = null)
        {
            InitializeComponent();
            _mediaPath = mediaPath;
            _engineId = engineId;
            _sourceFriendly = string.IsNullOrWhiteSpace(tileLabel) ? "audio" : tileLabel.Trim();

            var src = current ?? new AudioTileSettings();
            // The clone is taken before LoadInto, so _original keeps the incoming values whatever
            // the controls do to src.
            _original = src.Clone();
            HeadTitle.Text = "Sound Studio — " + tileId;
            Title = "Sound Studio " + tileId;
            HeadSub.Text = string.IsNullOrWhiteSpace(tileLabel) ? "(unnamed tile)" : tileLabel;
            LoadInto(src);

            // Only PositionMs and Note are copied into new objects, so editing _points never
            // changes the caller's list. A null list counts as empty.
            foreach (var p in src.AdjustmentPoints ?? new List<AudioTileSettings.AdjustmentPoint>())
                _points.Add(new AudioTileSettings.AdjustmentPoint { PositionMs = p.PositionMs, Note = p.Note });
            // Kept in ascending PositionMs order from the start.
            _points.Sort((a, b) => a.PositionMs.CompareTo(b.PositionMs));

            // Null names and colours become empty strings, so later code can use them without null
            // checks.
            foreach (var x in src.Sections ?? new List<AudioTileSettings.SectionMark>())
                _sections.Add(new AudioTileSettings.SectionMark { StartMs = x.StartMs, EndMs = x.EndMs, Name = x.Name ?? "", Colour = x.Colour ?? "" });
            UpdateSectLabel();

            _maxPointButtons = src.MaxPointButtons;
            // A saved value of 0 or 150, for example, becomes 24; only 1 to 99 is kept.
            if (_maxPointButtons < 1 || _maxPointButtons > 99) _maxPointButtons = 24;
            SyncMaxPtsBox();
            // When the box loses focus, it is rewritten from _maxPointButtons.
            TBoxMaxPts.LostFocus += (_, __) => SyncMaxPtsBox();

            var openWatch = Stopwatch.StartNew();
            // The handler reads _mediaDurationMs only when the window renders, which is after the
            // measurement below, so the log shows the measured length.
            ContentRendered += (_, __) =>
                Logger.Log($"[Studio] window on screen {openWatch.ElapsedMilliseconds} ms after the constructor started ({_mediaDurationMs / 1000.0:0.0} s recording)");

            _mediaDurationMs = MeasureDurationMs(_mediaPath);
            UpdateDurationReadout();
            // A known length is used for the fade and trim controls. Without it they fall back to
            // 3000 or 5000 and 600000. The offset control always uses 2000 and 600000, and only
            // the trim-end call passes true.
            double fileMs = _mediaDurationMs > 0 ? _mediaDurationMs : 0;
            bool known = fileMs > 0;

            WireHybridMs(SOffsetMs, TOffset, UOffsetUp, UOffsetDn, 2000, false, 600000);
            WireHybridMs(SFadeInMs, TFadeIn, UFadeInUp, UFadeInDn, known ? fileMs : 3000, false, known ? fileMs : 600000);
            WireHybridMs(SFadeOutMs, TFadeOut, UFadeOutUp, UFadeOutDn, known ? fileMs : 3000, false, known ? fileMs : 600000);
            WireHybridMs(STrimStartMs, TTrimStart, UTrimStartUp, UTrimStartDn, known ? fileMs : 5000, false, known ? fileMs : 600000);
            WireHybridMs(STrimEndMs, TTrimEnd, UTrimEndUp, UTrimEndDn, known ? fileMs : 5000, true, known ? fileMs : 600000);
            ClampTimeBoxesToFile();

            // In the three-part formats, positive values get an explicit plus, negatives a minus
            // and zero no sign. A gain of 3 shows as +3.0, -2.5 as -2.5, and 0 as 0.0.
            WireHybridVal(SVol, LVol, UVolUp, UVolDn, 0.01, 0, 1, "0.00");
            WireHybridVal(SGain, LGain, UGainUp, UGainDn, 0.1, -24, 24, "+0.0;-0.0;0.0");
            WireHybridVal(SPan, LPan, UPanUp, UPanDn, 0.01, -1, 1, "+0.00;-0.00;0.00");
            WireHybridVal(SHead, LHead, UHeadUp, UHeadDn, 0.01, 0.05, 1, "0.00");
            WireHybridVal(SDrive, LDrive, UDriveUp, UDriveDn, 0.01, 0.01, 2, "0.00");
            WireHybridVal(SNorm, LNorm, UNormUp, UNormDn, 0.01, 0.1, 1, "0.00");
            WireHybridVal(SEqLow, LEqLow, UEqLowUp, UEqLowDn, 0.1, -12, 12, "+0.0;-0.0;0.0");
            WireHybridVal(SEqMid, LEqMid, UEqMidUp, UEqMidDn, 0.1, -12, 12, "+0.0;-0.0;0.0");
            WireHybridVal(SEqHigh, LEqHigh, UEqHighUp, UEqHighDn, 0.1, -12, 12, "+0.0;-0.0;0.0");
            WireHybridVal(SEqLowF, LEqLowF, UEqLowFUp, UEqLowFDn, 5, 40, 1000, "0");
            WireHybridVal(SEqLowQ, LEqLowQ, UEqLowQUp, UEqLowQDn, 0.01, 0.3, 1.5, "0.00");
            WireHybridVal(SEqMidF, LEqMidF, UEqMidFUp, UEqMidFDn, 10, 100, 8000, "0");
            WireHybridVal(SEqMidQ, LEqMidQ, UEqMidQUp, UEqMidQDn, 0.01, 0.3, 10, "0.00");
            WireHybridVal(SEqHighF, LEqHighF, UEqHighFUp, UEqHighFDn, 50, 1000, 16000, "0");
            WireHybridVal(SEqHighQ, LEqHighQ, UEqHighQUp, UEqHighQDn, 0.01, 0.3, 1.5, "0.00");
            WireHybridVal(SHpF, LHpF, UHpFUp, UHpFDn, 5, 20, 1000, "0");
            WireHybridVal(SHpQ, LHpQ, UHpQUp, UHpQDn, 0.01, 0.5, 2, "0.00");
            WireHybridVal(SLpF, LLpF, ULpFUp, ULpFDn, 50, 1000, 20000, "0");
            WireHybridVal(SLpQ, LLpQ, ULpQUp, ULpQDn, 0.01, 0.5, 2, "0.00");
            WireHybridVal(SThr, LThr, UThrUp, UThrDn, 0.5, -60, 0, "0.0");
            WireHybridVal(SRatio, LRatio, URatioUp, URatioDn, 0.1, 1, 20, "0.0");
            WireHybridVal(SAtk, LAtk, UAtkUp, UAtkDn, 0.5, 0.1, 200, "0.0");
            WireHybridVal(SRel, LRel, URelUp, URelDn, 5, 5, 2000, "0");
            WireHybridVal(SMakeup, LMakeup, UMakeupUp, UMakeupDn, 0.1, 0, 24, "0.0");
            WireHybridVal(SPhase, LPhase, UPhaseUp, UPhaseDn, 0.5, -480, 480, "+0.00;-0.00;0.00");

            // Peaks for the whole file are built off the UI thread; the wave is drawn once they land.
            _waveLoading = true;
            Task.Run(BuildWaveformPeaks).ContinueWith(_ => Dispatcher.BeginInvoke(new Action(() =>
            {
                _waveLoading = false;
                // A file with two or more channels gets a 200-pixel canvas; mono gets 120.
                if (WaveCanvas != null) WaveCanvas.Height = _waveChannels >= 2 ? 200 : 120;
                // The wave is also drawn in the Loaded handler, so it appears whichever of the two
                // happens last.
                RenderWave();
            })));

            // Every 100 ms the transport display, meters and spectrum are refreshed on the UI
            // thread.
            _tpTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
            _tpTimer.Tick += (_, __) =>
            {
                UpdateTransportUi();
                UpdateMeters();
                // Spectrum errors are swallowed, so a bad frame only skips the spectrum for that
                // tick.
                try { UpdateSpectrum(); } catch { }
            };
            _tpTimer.Start();

            Loaded += (_, __) =>
            {
                RenderWave();
                RefreshPresetList(null);
                RenderCurves();
                RebuildPointButtons(true);
                PopulateBitChoices();
            };

            // The restore runs while _layoutRestored is still false. That lets toggle changes made
            // during the restore be told apart from user clicks.
            RestoreLayout();
            InitAdjustMode();
            Loaded += (_, __) => AddMissingTooltips();
            _layoutRestored = true;
            // These handlers are attached only after RestoreLayout has set the size and position,
            // so restoring does not write the file back. From then on, every move, resize and
            // close saves the layout.
            LocationChanged += (_, __) => SaveLayout();
            SizeChanged += (_, __) => SaveLayout();
            Closed += (_, __) => SaveLayout();

            InitBlockLayout();
        }

        /// <summary>
        /// The flag marks this text change as coming from config. The finally block clears it even
        /// if setting the text throws.
        /// </summary>
        private void SyncMaxPtsBox()
        {
            _maxPtsLoading = true;
            try { TBoxMaxPts.Text = _maxPointButtons.ToString(CultureInfo.InvariantCulture); }
            finally { _maxPtsLoading = false; }
        }

        private static string LayoutPath => System.IO.Path.Combine(AppPaths.AppData, "CIMAdb", "soundstudio_layout.json");

        /// <summary>
        /// Any failure, such as a missing file, bad JSON or a null result, leaves the window with
        /// its XAML defaults.
        /// </summary>
        private void RestoreLayout()
        {
            try
            {
                if (!File.Exists(LayoutPath)) return;
                var st = JsonSerializer.Deserialize<LayoutState>(File.ReadAllText(LayoutPath));
                if (st == null) return;

                // A saved size below the window's minimum is ignored for that dimension.
                if (st.Width >= MinWidth) Width = st.Width;
                if (st.Height >= MinHeight) Height = st.Height;

                // Only put the window back where it was if that spot is still on some screen.
                if (!double.IsNaN(st.Left) && !double.IsNaN(st.Top))
                {
                    double vl = SystemParameters.VirtualScreenLeft, vt = SystemParameters.VirtualScreenTop;
                    double vw = SystemParameters.VirtualScreenWidth, vh = SystemParameters.VirtualScreenHeight;
                    // A point 120 px right of and 40 px below the saved top-left corner must lie
                    // inside the virtual desktop. With a virtual screen starting at 0, a saved
                    // Left of -200 puts that point at -80. That is off screen, so the default
                    // placement stays.
                    bool onScreen = st.Left + 120 >= vl && st.Left + 120 <= vl + vw
                                 && st.Top + 40 >= vt && st.Top + 40 <= vt + vh;
                    if (onScreen)
                    {
                        // Manual startup location is set so that Left and Top are used rather than
                        // the XAML placement.
                        WindowStartupLocation = WindowStartupLocation.Manual;
                        Left = st.Left;
                        Top = st.Top;
                    }
                }

                ApplyVizState(TglMeters, st.VizMeters);
                ApplyVizState(TglWave, st.VizWave);
                ApplyVizState(TglLimiter, st.VizLimiter);
                ApplyVizState(TglEq, st.VizEq);
                ApplyVizState(TglComp, st.VizComp);
                // A missing mode is stored as an empty string rather than null.
                _savedStudioMode = st.StudioMode ?? "";
            }
            catch { }
        }

        /// <summary>
        /// Returns the saved state, or a fresh default LayoutState when the file is absent,
        /// deserializes to null, or throws.
        /// </summary>
        private static LayoutState LoadLayoutOrDefault()
        {
            try
            {
                if (File.Exists(LayoutPath))
                {
                    var st = JsonSerializer.Deserialize<LayoutState>(File.ReadAllText(LayoutPath));
                    if (st != null) return st;
                }
            }
            catch { }
            return new LayoutState();
        }

        /// <summary>
        /// A null button is skipped. IsChecked is assigned only when it differs (an unset value
        /// counts as false), so buttons already in the wanted state raise no Checked or Unchecked
        /// events.
        /// </summary>
        private static void ApplyVizState(ToggleButton tb, bool open)
        {
            if (tb == null) return;
            if (tb.IsChecked.GetValueOrDefault() != open) tb.IsChecked = open;
        }
    }
}
