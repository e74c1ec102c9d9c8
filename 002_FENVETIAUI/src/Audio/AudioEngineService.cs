/*
 * Mixes and plays audio tracks at a single 48 kHz float32 stereo rate, and renders them offline to
 * WAV files. Each TrackRequest is decoded once through a small shared cache, run through its tile
 * processing chain in memory, and kept as a finished PCM array inside a TrackChannel.
 * MasterTransport is the sample source the output device pulls from: under _sync it sums every
 * channel at the shared transport position, applies glided headroom and master volume with a tanh
 * soft clip, wraps loops, and feeds meters, scope and spectrum rings. Every Play that is not a
 * resume opens a new device tagged with a generation number, and stop events from older devices
 * are ignored. An optional debug tap records the first seconds of output and compares FNV hashes
 * of mix, buffer and file.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using FENVETIA.Core.Utils;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;

namespace FENVETIA.UI.Audio
{
    /// <summary>
    /// 48 kHz float32 stereo mixing engine: every track is decoded into a
    /// <see cref="TrackChannel"/> (trim/phase/normalize/gain/EQ/comp/limiter/fades
    /// applied up front), summed with mute/solo/pan by the master transport and
    /// played on a fresh output device per start.
    /// </summary>
    public sealed class AudioEngineService : IDisposable
    {
        /// <summary>
        /// Every internal buffer, position and length in this file is counted in frames at this
        /// rate; MsToFrames and the second-based properties convert with it, so 1.5 s becomes 72000
        /// frames.
        /// </summary>
        private const int MixRate = 48000;
        /// <summary>
        /// Audio is interleaved L/R, so a frame is two floats; this is why sample counts are halved
        /// and rounded down to even throughout the engine.
        /// </summary>
        private const int MixChannels = 2;
        /// <summary>
        /// Length of the debug tap per playback: 20 × 48000 = 960000 frames. It is also the cap on
        /// each decode tap file written by WriteDecodeTaps.
        /// </summary>
        private const int TapSeconds = 20;
        /// <summary>
        /// Per-channel gain factor used as the neutral point: TrackChannel starts with it, and a
        /// tile headroom equal to it leaves ApplyTileDsp's scaling stage out.
        /// </summary>
        private const float DefaultHeadroom = 0.71f;
        /// <summary>
        /// Values written to audio_mix.json when no file exists yet; MixPrefs uses the same values
        /// as defaults for properties that an existing file does not contain.
        /// </summary>
        private const float FirstStartMasterVolume = 0.45f;
        private const float FirstStartHeadroom = 0.56f;

        /// <summary>
        /// Offset basis and prime of the 64-bit FNV-1a hash, which FnvFloat applies byte by byte to
        /// each float's bits.
        /// </summary>
        internal const ulong FnvOffset = 14695981039346656037UL;
        internal const ulong FnvPrime = 1099511628211UL;
        /// <summary>
        /// Scope ring size in frames and spectrum ring size in mono samples; readers get these
        /// through ScopeCapacity and SpectrumTapCapacity to size the arrays they pass to the copy
        /// methods.
        /// </summary>
        internal const int ScopeRingFrames = 2048;
        internal const int SpecRingSamples = 4096;

        /// <summary>
        /// Lazy with its default thread-safety mode builds the single engine on the first access to
        /// I, so the constructor runs once: it loads preferences and then blocks for a short device
        /// warm-up.
        /// </summary>
        private static readonly Lazy<AudioEngineService> _lazy = new Lazy<AudioEngineService>(() => new AudioEngineService());
        public static AudioEngineService I => _lazy.Value;

        /// <summary>
        /// While true, SaveMixPrefs returns at once, so nothing is written back while preferences
        /// are being applied.
        /// </summary>
        private bool _loadingMixPrefs;
        /// <summary>
        /// Written by control methods and by the device's stopped callback, which can run on
        /// another thread; hence volatile.
        /// </summary>
        private volatile bool _isPlaying;
        private volatile bool _isPaused;
        private OutputBackendKind _backend;
        private IWavePlayer? _outputDevice;
        /// <summary>
        /// Incremented on every device dispose and every start. Each device's PlaybackStopped
        /// handler carries the generation it was created with, which lets OnDeviceStopped drop
        /// events from devices that have been replaced.
        /// </summary>
        private int _deviceGen;
        /// <summary>
        /// Selects the longer 250 ms lead-in for the first device start of the process and 80 ms
        /// for every start after that.
        /// </summary>
        private bool _firstDeviceStart = true;

        // ---- Debug tap ----
        private readonly object _tapLock = new object();
        /// <summary>
        /// Tap state is guarded by _tapLock. When _tapFramesLeft reaches zero the tap is closed,
        /// and _tapPath is read again by CloseTapLocked to hash the finished file.
        /// </summary>
        private WaveFileWriter? _tapWriter;
        private long _tapFramesLeft;
        private FileStream? _rawTap;
        private BinaryWriter? _rawTapWriter;
        /// <summary>
        /// Static so that TrackChannel and MasterTransport can check it cheaply on the audio path;
        /// while it is true they accumulate source and mix hashes alongside the tap's own buffer
        /// hash.
        /// </summary>
        internal static volatile bool TapHashActive;
        private ulong _tapHash = FnvOffset;
        private long _tapHashSamples;
        private string _tapPath = "";
        private string _rawTapPath = "";

        // ---- Mix state ----
        private readonly List<TrackChannel> _channels = new List<TrackChannel>();
        /// <summary>
        /// Guards _channels, _durationFrames and per-channel state. MasterTransport holds it for
        /// the whole mixing part of each render callback, so control changes land between
        /// callbacks, never in the middle of one.
        /// </summary>
        private readonly object _sync = new object();
        private readonly MasterTransport _transport;
        /// <summary>
        /// Mix length in frames: the largest EndFrames over the loaded channels. It is recomputed
        /// on load and on every offset change.
        /// </summary>
        private long _durationFrames;
        /// <summary>
        /// Volatile because the render thread reads these targets on every callback while UI code
        /// sets them; the transport glides towards them rather than jumping.
        /// </summary>
        private volatile float _masterVolume = 1f;
        private volatile float _headroom = DefaultHeadroom;
        /// <summary>
        /// Loop bounds are in frames; looping only takes effect while the end is greater than the
        /// start.
        /// </summary>
        private bool _loopEnabled;
        private long _loopStartFrames;
        private long _loopEndFrames;

        // ---- Meters / scope / spectrum tap ----
        private float _meterPeakL;
        private float _meterPeakR;
        private float _meterRmsL;
        private float _meterRmsR;
        private volatile float _meterCorr;
        /// <summary>
        /// Scope rings hold decimated L/R frames. _scopeHead is the next slot to write and
        /// _scopeFilled counts valid entries up to capacity; CopyScope uses this pair to find the
        /// oldest frame.
        /// </summary>
        private readonly float[] _scopeL = new float[ScopeRingFrames];
        private readonly float[] _scopeR = new float[ScopeRingFrames];
        private volatile int _scopeHead;
        private volatile int _scopeFilled;
        /// <summary>
        /// Mono (L+R)/2 history of every rendered frame, kept for spectrum analysis.
        /// </summary>
        private readonly float[] _specRing = new float[SpecRingSamples];
        private volatile int _specHead;
        private volatile int _specFilled;

        /// <summary>
        /// Last log time per key, used by LogThrottled. It is locked on itself because controls and
        /// the render path can both log.
        /// </summary>
        private readonly Dictionary<string, long> _lastLogTicks = new Dictionary<string, long>();

        private AudioEngineService()
        {
            _transport = new MasterTransport(this);
            LoadMixPrefs();
            WarmUpDevice();
            Logger.Log("[AudioEngine] Engine created (48 kHz / float / stereo, own frame assembly, thread-confined chains, fresh-device-per-start).");
        }

        /// <summary>
        /// Plays 60 ms of WarmSilence on a temporary WaveOutEvent and disposes it. Any failure is
        /// logged and ignored, so the engine is still created when no output device can be opened.
        /// </summary>
        private void WarmUpDevice()
        {
            try
            {
                using (var warm = new WaveOutEvent { DesiredLatency = 120 })
                {
                    warm.Init(new WarmSilence());
                    warm.Play();
                    Thread.Sleep(60);
                    warm.Stop();
                    Logger.Log("[AudioEngine] Device warm-up complete.");
                }
            }
            catch (Exception ex)
            {
                Logger.Log("[AudioEngine] Device warm-up skipped: " + ex.Message);
            }
        }

        // ---- Mix preferences (master volume / headroom) ----

        private static string MixPrefsPath => Path.Combine(FENVETIA.Core.Config.DataRoot.Path, "audio_mix.json");

        /// <summary>
        /// Writes mix preference messages even when logging is switched off, falling back to
        /// Logger.WriteRaw with an ISO-8601 UTC timestamp. Exceptions are swallowed so that
        /// preference handling never fails because of logging.
        /// </summary>
        private static void ForceMixLog(string msg)
        {
            try
            {
                if (Logger.Enabled)
                {
                    Logger.Log(msg);
                    return;
                }
                Logger.WriteRaw($"{DateTime.UtcNow:o}\t{msg}  [forced: logging was OFF]");
            }
            catch { }
        }

        /// <summary>
        /// There are three outcomes. With no file, the first-start defaults are set and saved.
        /// Unreadable or invalid JSON is caught, and the fields keep their initializer values of
        /// 1.0 and DefaultHeadroom. Valid JSON is clamped to 0..1 for volume and 0.05..1 for
        /// headroom. A JSON null deserializes to null and returns silently, also keeping the
        /// initializer values.
        /// </summary>
        private void LoadMixPrefs()
        {
            try
            {
                string path = MixPrefsPath;
                if (!File.Exists(path))
                {
                    _masterVolume = FirstStartMasterVolume;
                    _headroom = FirstStartHeadroom;
                    SaveMixPrefs();
                    ForceMixLog($"[AudioEngine] MixPrefs: no audio_mix.json - first-start defaults MV={FirstStartMasterVolume:0.00} HR={FirstStartHeadroom:0.00} adopted and saved.");
                    return;
                }
                var prefs = JsonSerializer.Deserialize<MixPrefs>(File.ReadAllText(path));
                if (prefs == null) return;
                _loadingMixPrefs = true;
                _masterVolume = Math.Clamp(prefs.MasterVolume, 0f, 1f);
                // Headroom has a floor of 0.05, so a stored 0 becomes 0.05 and the mix is never
                // scaled to silence by headroom alone.
                _headroom = Math.Clamp(prefs.Headroom, 0.05f, 1f);
                _loadingMixPrefs = false;
                ForceMixLog($"[AudioEngine] MixPrefs loaded: MV={_masterVolume:0.00} HR={_headroom:0.00} from {path}");
            }
            catch (Exception ex)
            {
                // Cleared again on failure, so later property changes can still be saved.
                _loadingMixPrefs = false;
                ForceMixLog("[AudioEngine] MixPrefs load failed (defaults kept): " + ex.Message);
            }
        }

        /// <summary>
        /// Writes the current master volume and headroom as JSON on every accepted change. Failures
        /// are only logged, and the in-memory values stay in effect.
        /// </summary>
        private void SaveMixPrefs()
        {
            if (_loadingMixPrefs) return;
            try
            {
                var prefs = new MixPrefs { MasterVolume = _masterVolume, Headroom = _headroom };
                File.WriteAllText(MixPrefsPath, JsonSerializer.Serialize(prefs));
            }
            catch (Exception ex)
            {
                Logger.Log("[AudioEngine] MixPrefs save failed: " + ex.Message);
            }
        }

        // ---- Public state ----

        public float MasterVolume
        {
            get => _masterVolume;
            // Clamps to 0..1 and ignores changes under 0.0001, so repeated slider values don't
            // rewrite the file. The log line is throttled to one per 250 ms, but every accepted
            // change is saved immediately.
            set
            {
                float v = Math.Clamp(value, 0f, 1f);
                if (Math.Abs(v - _masterVolume) < 0.0001f) return;
                _masterVolume = v;
                LogThrottled("master", $"[AudioEngine] MasterVolume = {v:0.00}");
                SaveMixPrefs();
            }
        }

        /// <summary>
        /// Checked only when a device starts (in OpenTap), so toggling it affects the next fresh
        /// Play, not the current playback.
        /// </summary>
        public bool DebugTapEnabled { get; set; }

        public float Headroom
        {
            get => _headroom;
            set
            {
                // Follows the same clamp, ignore and save pattern as MasterVolume, with a 0.05
                // floor. The log shows dB: 0.71 is about −3.0 dB and 0.56 is about −5.0 dB.
                float v = Math.Clamp(value, 0.05f, 1f);
                if (Math.Abs(v - _headroom) < 0.0001f) return;
                _headroom = v;
                Logger.Log($"[AudioEngine] Headroom = {v:0.00} ({20d * Math.Log10(v):0.0} dB)");
                SaveMixPrefs();
            }
        }

        /// <summary>
        /// True from a device start until Stop, StopAll, LoadPrepared or the current device's
        /// stopped event. It stays true while paused; IsPaused tells the two states apart.
        /// </summary>
        public bool IsPlaying
        {
            get => _isPlaying;
            private set => _isPlaying = value;
        }

        public bool IsPaused
        {
            get => _isPaused;
            private set => _isPaused = value;
        }

        /// <summary>
        /// True as soon as at least one channel decoded successfully; requests that failed are not
        /// counted.
        /// </summary>
        public bool IsLoaded
        {
            get { lock (_sync) { return _channels.Count > 0; } }
        }

        /// <summary>
        /// Read without taking _sync. It advances in steps of the segments each render callback
        /// mixes.
        /// </summary>
        public double PositionSeconds => _transport.PositionFrames / (double)MixRate;

        /// <summary>
        /// Converts frames to seconds, for example 480000 frames → 10.0 s.
        /// </summary>
        public double DurationSeconds
        {
            get { lock (_sync) { return _durationFrames / (double)MixRate; } }
        }

        /// <summary>
        /// Renders a single track to a WAV file. With <paramref name="preserveSource"/>
        /// the source file's sample rate and bit depth (16/24/32 float) are kept,
        /// otherwise 48 kHz / 16-bit. Written to a .part file that only replaces
        /// the target on success; an empty track returns false.
        /// </summary>
        public bool RenderTrackToWav(TrackRequest req, string outPath,
                                     Action<double>? progress = null,
                                     bool preserveSource = false)
        {
            TrackChannel? ch = null;
            try
            {
                // A separate channel is decoded from the request and never joins _channels, so
                // rendering leaves the loaded mix and the transport untouched. Its Audible flag
                // keeps its initial true value because no mute/solo recompute runs on this path.
                ch = TrackChannel.TryCreate(req);
                if (ch == null) { Logger.Log("[AudioEngine] RenderTrackToWav: channel create failed."); return false; }

                // EndFrames includes the start offset, so the file begins with the offset silence
                // followed by the processed track. A track trimmed to nothing and placed with no
                // offset yields 0 frames and returns false.
                long total = Math.Max(0, ch.EndFrames);
                if (total <= 0) { Logger.Log("[AudioEngine] RenderTrackToWav: nothing to render (0 frames)."); return false; }
                ch.SeekToFrame(0);

                // Ziel-Samplerate/-Tiefe: Preserve AN → Quelldatei-Werte; AUS / nicht
                // lesbar → 48k/16 wie der Monitor.
                int wantRate = MixRate;
                int wantBits = 16;
                if (preserveSource)
                {
                    // An unreadable source gives rate 0, and the render keeps 48 kHz. A WAV with
                    // another depth, such as 8-bit, falls back to 16-bit.
                    var src = ReadSourceFormat(req.Path);
                    if (src.Rate > 0) wantRate = src.Rate;
                    if (src.Bits == 16 || src.Bits == 24 || src.Bits == 32) wantBits = src.Bits;
                }

                // Quelle: 48k-stereo-float-Kanal (Gain/Pan/Fades/DSP wie im Monitor).
                long relFrames = total;
                long floatTotal = relFrames * 2;
                // Reads exactly total frames (two samples each) through the channel's own Read, so
                // pan, volume × DefaultHeadroom and mono sum are applied as in playback; after
                // that the provider ends.
                ISampleProvider src48 = new BoundedChannelProvider(ch, floatTotal, WaveFormat.CreateIeeeFloatWaveFormat(MixRate, MixChannels));

                // Resample-Kette: Rate aendern → 16/24-Bit-Quantisierung im Zielformat.
                // 32f → kein Quantize (Float bleibt float).
                ISampleProvider export = src48;
                // Resamples only when the target rate differs. WDL resampling works in float,
                // before any quantisation to integer PCM.
                if (wantRate != MixRate)
                    export = new WdlResamplingSampleProvider(export, wantRate);

                IWaveProvider out16;
                switch (wantBits)
                {
                    case 32: out16 = new SampleToWaveProvider(export); break;            // 32f (kein Quantize)
                    case 24: out16 = new SampleToWaveProvider24(export); break;          // 24-Bit-PCM
                    default: out16 = new SampleToWaveProvider16(export); break;          // 16-Bit-PCM
                }

                string partPath = outPath + ".part";
                long written = 0;
                // Expected output frames at the target rate; for example, 96000 frames at 48 kHz
                // become 88200 at 44.1 kHz. Progress divides the output frames written by this
                // value and is capped at 1.
                double totalMs = total * (wantRate / (double)MixRate);
                // Chunks hold a quarter second in bytes; for 48 kHz 16-bit stereo that is 192000
                // B/s / 4 = 48000 bytes. The fallback and the modulo keep every Read a whole
                // number of frames.
                int chunk = out16.WaveFormat.AverageBytesPerSecond / 4; if (chunk < out16.WaveFormat.BlockAlign) chunk = out16.WaveFormat.BlockAlign * 1024;
                chunk -= chunk % out16.WaveFormat.BlockAlign;
                var buf = new byte[chunk];
                // Writes to outPath + .part first, so an interrupted render never leaves a
                // half-written file under the target name.
                using (var writer = new WaveFileWriter(partPath, out16.WaveFormat))
                {
                    int got;
                    while ((got = out16.Read(buf, 0, buf.Length)) > 0)
                    {
                        writer.Write(buf, 0, got);
                        written += got / out16.WaveFormat.BlockAlign;
                        // Exceptions thrown by the progress callback are swallowed, so an error in
                        // the caller's UI cannot abort the render.
                        try { if (totalMs > 0 && progress != null) progress.Invoke(Math.Min(1.0, written / totalMs)); } catch { }
                    }
                }

                // The existing target is deleted before the move because File.Move without
                // overwrite throws when the destination exists. If that delete fails, Move throws,
                // and the catch block removes the .part file.
                if (File.Exists(outPath)) { try { File.Delete(outPath); } catch { } }
                File.Move(partPath, outPath);
                Logger.Log($"[AudioEngine] RenderTrackToWav: wrote {outPath} (preserveSource={preserveSource}, {written} frames).");
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log("[AudioEngine] RenderTrackToWav FAILED: " + ex.Message);
                try { if (File.Exists(outPath + ".part")) File.Delete(outPath + ".part"); } catch { }
                return false;
            }
            finally
            {
                // Runs on every path, including the early false returns.
                try { ch?.Dispose(); } catch { }
            }
        }

        /// <summary>
        /// Liest die Samplerate (Hz) und Bit-Tiefe einer Quelldatei — WAV per
        /// WaveFileReader, alles andere (MP3) per AudioFileReader (Tiefe nicht
        /// lesbar → 16). Fehler → (0,16).
        /// </summary>
        private static (int Rate, int Bits) ReadSourceFormat(string path)
        {
            // WaveFileReader is tried first because it exposes the real bit depth. Any IEEE float
            // WAV reports 32, so a 64-bit float file is exported as 32-bit float.
            try
            {
                using var wr = new WaveFileReader(FENVETIA.Core.Security.MediaVault.PlainPath(path));
                int bits = wr.WaveFormat.BitsPerSample;
                // 32-Bit-Float-WAV → 32; 24-Bit bleibt 24, 16-Bit 16.
                if (wr.WaveFormat.Encoding == WaveFormatEncoding.IeeeFloat) bits = 32;
                return (wr.WaveFormat.SampleRate, bits);
            }
            catch { /* nicht per WaveFileReader lesbar → mit Fallback versuchen */ }
            // Fallback for formats WaveFileReader rejects: only the rate is known here, and depth
            // defaults to 16. If both readers fail the result is (0, 16), which the caller treats
            // as "keep 48 kHz".
            try
            {
                using var af = new AudioFileReader(FENVETIA.Core.Security.MediaVault.PlainPath(path));
                return (af.WaveFormat.SampleRate, 16);   // MP3: Tiefe unbekannt → Standard 16-Bit
            }
            catch { return (0, 16); }
        }

        /// <summary>
        /// Returns a new list built under the lock, so callers can enumerate it while the engine
        /// keeps changing.
        /// </summary>
        public IReadOnlyList<string> LoadedTileIds
        {
            get { lock (_sync) { return _channels.Select(c => c.TileId).ToList(); } }
        }

        // ---- Loop ----

        public bool LoopEnabled
        {
            get => _loopEnabled;
            set
            {
                // Only stores and logs the flag. The transport reads _loopEnabled on every
                // callback, so switching takes effect with the next rendered segment.
                if (_loopEnabled == value) return;
                _loopEnabled = value;
                Logger.Log($"[AudioEngine] Loop {(value ? "ON" : "OFF")} ({LoopStartSeconds:0.000}s → {LoopEndSeconds:0.000}s)");
            }
        }

        public double LoopStartSeconds
        {
            get => _loopStartFrames / (double)MixRate;
            // Truncates to whole frames and clamps negative values to 0; for example, 1.25 s →
            // 60000 frames. Neither setter compares the two bounds or checks them against the mix
            // duration.
            set => _loopStartFrames = Math.Max(0L, (long)(value * MixRate));
        }

        public double LoopEndSeconds
        {
            get => _loopEndFrames / (double)MixRate;
            set => _loopEndFrames = Math.Max(0L, (long)(value * MixRate));
        }

        // ---- Meters ----

        public float MeterPeakL => _meterPeakL;
        /// <summary>
        /// Meter values come from the latest render callback. They are cleared to 0 during the
        /// lead-in, on empty reads and when the device stops.
        /// </summary>
        public float MeterPeakR => _meterPeakR;
        public float MeterRmsL => _meterRmsL;
        public float MeterRmsR => _meterRmsR;
        /// <summary>
        /// Correlation of L and R over the last callback; it reads 1 for silence (see
        /// ComputeMeters).
        /// </summary>
        public float MeterCorrelation => _meterCorr;

        public int ScopeCapacity => ScopeRingFrames;

        /// <summary>Copies the scope ring (interleaved L/R, oldest first); returns the frame count.</summary>
        public int CopyScope(float[] dst)
        {
            try
            {
                // head and filled are read once, so the copy works from one consistent pair while
                // the render thread keeps writing. The oldest frame is at head − filled modulo
                // capacity: with the ring full and head at 100, copying starts at slot 100 and
                // wraps around. dst must hold filled × 2 floats; otherwise nothing is copied and 0
                // is returned.
                int cap = ScopeRingFrames;
                int head = _scopeHead;
                int filled = _scopeFilled;
                if (dst == null || dst.Length < filled * 2) return 0;
                int start = (head - filled + cap) % cap;
                for (int i = 0; i < filled; i++)
                {
                    int idx = (start + i) % cap;
                    dst[i * 2] = _scopeL[idx];
                    dst[i * 2 + 1] = _scopeR[idx];
                }
                return filled;
            }
            catch
            {
                return 0;
            }
        }

        public int SpectrumTapCapacity => SpecRingSamples;

        /// <summary>Copies the mono spectrum tap ring (oldest first); returns the sample count.</summary>
        public int CopySpectrumTap(float[] dst)
        {
            try
            {
                // Walks the ring the same way as CopyScope, but over mono samples; dst needs at
                // least filled floats.
                int cap = SpecRingSamples;
                int head = _specHead;
                int filled = _specFilled;
                if (dst == null || dst.Length < filled) return 0;
                int start = (head - filled + cap) % cap;
                for (int i = 0; i < filled; i++)
                    dst[i] = _specRing[(start + i) % cap];
                return filled;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Raised from OnDeviceStopped, only for the current device generation. Stop and reloads
        /// retire the generation first, so they do not raise it.
        /// </summary>
        public event EventHandler? PlaybackEnded;

        // ---- Loading ----

        public void LoadSelection(IEnumerable<TrackRequest> tracks)
        {
            // Synchronous path: decodes on the calling thread, then swaps in the channels.
            LoadPrepared(PrepareSelection(tracks, default));
        }

        /// <summary>
        /// Decodes the requested tracks off the engine lock. Returns null when cancelled.
        /// </summary>
        public PreparedSelection? PrepareSelection(IEnumerable<TrackRequest> tracks, CancellationToken ct = default)
        {
            // Decoding happens outside _sync, so file I/O never holds up the render callback.
            // Cancellation is checked before each track; on cancel, every channel decoded so far
            // is disposed and null is returned, which LoadPrepared treats as an empty selection.
            // Tracks that fail TryCreate are skipped, so Count can be lower than Requested.
            var list = tracks?.ToList() ?? new List<TrackRequest>();
            var prepared = new PreparedSelection { Requested = list.Count };
            var sw = Stopwatch.StartNew();
            foreach (var req in list)
            {
                if (ct.IsCancellationRequested)
                {
                    prepared.Dispose();
                    Logger.Log("[AudioEngine] PrepareSelection cancelled (a newer render took over).");
                    return null;
                }
                var ch = TrackChannel.TryCreate(req);
                if (ch != null)
                {
                    ch.ProbeAndLog();
                    prepared.Channels.Add(ch);
                }
            }
            Logger.Log($"[AudioEngine] PrepareSelection: {prepared.Channels.Count}/{list.Count} track(s) ready in {sw.ElapsedMilliseconds} ms.");
            return prepared;
        }

        /// <summary>
        /// Stops and disposes the device before touching the channels; this retires the old
        /// device's generation, so its stopped event will not raise PlaybackEnded. Ownership of the
        /// prepared channels then moves to the engine.
        /// </summary>
        public void LoadPrepared(PreparedSelection? prepared)
        {
            int requested = prepared != null ? prepared.Requested : 0;
            Logger.Log($"[AudioEngine] LoadSelection: {requested} request(s).");
            DisposeDeviceQuiet();
            lock (_sync)
            {
                DisposeChannelsLocked();
                if (prepared != null)
                {
                    _channels.AddRange(prepared.Channels);
                    // Clearing hands over ownership: a later Dispose of the PreparedSelection must
                    // not dispose channels that now live in _channels.
                    prepared.Channels.Clear();
                }
                // Mute/solo and duration are recomputed for the new set, then the transport and
                // every channel are placed at frame 0. NoteSeek keeps this reset from being
                // counted as a discontinuity.
                RecomputeMuteSoloLocked("load");
                RecomputeDurationLocked();
                _transport.PositionFrames = 0;
                _transport.NoteSeek();
                foreach (var ch in _channels) ch.SeekToFrame(0);
                Logger.Log($"[AudioEngine] Loaded {_channels.Count} channel(s), mix duration {_durationFrames / (double)MixRate:0.000}s.");
            }
            // Loading always leaves the engine stopped, and callers must call Play again.
            IsPlaying = false;
            IsPaused = false;
        }

        // ---- Transport ----

        public void Play()
        {
            // There are three paths. With nothing loaded, Play is ignored. At or past the end, it
            // first rewinds to 0. It then checks the device state: already running is ignored,
            // paused resumes the same device, and stopped creates a new device. The end check runs
            // under the lock; device handling happens outside it.
            lock (_sync)
            {
                if (_channels.Count == 0)
                {
                    Logger.Log("[AudioEngine] Play ignored: nothing loaded.");
                    return;
                }
                // With a 10 s mix and the position at 10 s, Play restarts from 0. An empty mix
                // (duration 0) skips the rewind.
                if (_transport.PositionFrames >= _durationFrames && _durationFrames > 0)
                {
                    Logger.Log("[AudioEngine] Play at end-of-mix → rewinding to 0.");
                    SeekLocked(0);
                }
            }
            if (IsPlaying && !IsPaused)
            {
                Logger.Log("[AudioEngine] Play ignored: already playing.");
                return;
            }
            if (IsPlaying && IsPaused)
            {
                Logger.Log("[AudioEngine] Play → resume (device was paused).");
                try { _outputDevice?.Play(); }
                catch (Exception ex) { Logger.Log("[AudioEngine] Resume-in-Play failed: " + ex.Message); }
                IsPaused = false;
                return;
            }
            // Opens a new output device with the current OutputBackend.
            StartFreshDevice();
            IsPlaying = true;
            IsPaused = false;
        }

        public void PlaySelection(IEnumerable<TrackRequest> tracks)
        {
            LoadSelection(tracks);
            Play();
        }

        public void PlaySingle(TrackRequest r)
        {
            PlaySelection(new[] { r });
        }

        /// <summary>
        /// Acts only while playing and not paused. The transport position is not touched, so Resume
        /// continues from the same frame.
        /// </summary>
        public void Pause()
        {
            if (!IsPlaying || IsPaused) return;
            Logger.Log($"[AudioEngine] Pause at {PositionSeconds:0.000}s.");
            try { _outputDevice?.Pause(); }
            catch (Exception ex) { Logger.Log("[AudioEngine] Pause failed: " + ex.Message); }
            IsPaused = true;
        }

        public void Resume()
        {
            if (!IsPlaying || !IsPaused) return;
            Logger.Log($"[AudioEngine] Resume at {PositionSeconds:0.000}s.");
            try { _outputDevice?.Play(); }
            catch (Exception ex) { Logger.Log("[AudioEngine] Resume failed: " + ex.Message); }
            IsPaused = false;
        }

        /// <summary>
        /// Keeps the channels loaded and rewinds to 0. Disposing the device first retires its
        /// generation, so any stopped event it raises is ignored and PlaybackEnded does not fire.
        /// </summary>
        public void Stop()
        {
            Logger.Log($"[AudioEngine] Stop (keep loaded) at {PositionSeconds:0.000}s.");
            DisposeDeviceQuiet();
            lock (_sync)
            {
                SeekLocked(0);
            }
            IsPlaying = false;
            IsPaused = false;
        }

        /// <summary>
        /// Disposes the device and every channel, and zeroes duration and position; IsLoaded
        /// becomes false.
        /// </summary>
        public void StopAll()
        {
            Logger.Log($"[AudioEngine] StopAll (unload) at {PositionSeconds:0.000}s.");
            DisposeDeviceQuiet();
            lock (_sync)
            {
                DisposeChannelsLocked();
                _durationFrames = 0;
                _transport.PositionFrames = 0;
                _transport.NoteSeek();
            }
            IsPlaying = false;
            IsPaused = false;
        }

        /// <summary>
        /// Negative seconds clamp to 0. When a mix is loaded, values past the end clamp to the
        /// duration: Seek(99) on a 10 s mix lands at 480000 frames, and a following Play rewinds.
        /// Holding _sync makes the move happen between render callbacks.
        /// </summary>
        public void Seek(double seconds)
        {
            lock (_sync)
            {
                long frames = (long)(Math.Max(0d, seconds) * MixRate);
                if (_durationFrames > 0 && frames > _durationFrames) frames = _durationFrames;
                Logger.Log($"[AudioEngine] Seek → {frames / (double)MixRate:0.000}s.");
                SeekLocked(frames);
            }
        }

        // ---- Per-tile controls ----

        public void SetTileVolume(string tileId, float volume)
        {
            // Unknown ids are logged (throttled) and ignored. The new volume takes effect at the
            // channel's next Read, which computes its gains once per call.
            lock (_sync)
            {
                var ch = FindChannelLocked(tileId, "Volume");
                if (ch == null) return;
                float v = Math.Clamp(volume, 0f, 1f);
                if (Math.Abs(ch.UserVolume - v) < 0.0001f) return;
                ch.SetUserVolume(v);
                // The logged dB value uses −96 below 1e-5 to avoid log10(0); for example, 0.5 →
                // −6.0 dB.
                double db = v > 1e-05f ? 20d * Math.Log10(v) : -96d;
                LogThrottled("vol:" + tileId, $"[AudioEngine] volume_push {tileId} {db:+0.0;-0.0} dB (linear {v:0.000})");
            }
        }

        /// <summary>
        /// Ignored while the tile belongs to a dual-ear pair. Otherwise the value is clamped to
        /// −1..1, where −1 is fully left and +1 fully right, using the equal-power law in
        /// TrackChannel.Read.
        /// </summary>
        public void SetTilePan(string tileId, float pan)
        {
            lock (_sync)
            {
                var ch = FindChannelLocked(tileId, "Pan");
                if (ch == null) return;
                if (ch.EarLock)
                {
                    LogThrottled("earlock:" + tileId, "[AudioEngine] pan_push " + tileId + " IGNORED (dual-ear pan-lock active)");
                    return;
                }
                float p = Math.Clamp(pan, -1f, 1f);
                if (Math.Abs(ch.PanValue - p) < 0.0001f) return;
                ch.SetPan(p);
                LogThrottled("pan:" + tileId, $"[AudioEngine] pan_push {tileId} {p:+0.00;-0.00}");
            }
        }

        /// <summary>
        /// Unlike pan, mute and solo, mono sum is accepted for ear-locked tiles.
        /// </summary>
        public void SetTileMonoSum(string tileId, bool on)
        {
            lock (_sync)
            {
                var ch = FindChannelLocked(tileId, "MonoSum");
                if (ch == null || ch.MonoSumActive == on) return;
                ch.MonoSumActive = on;
                Logger.Log($"[AudioEngine] monosum_push {tileId} = {on}");
            }
        }

        /// <summary>
        /// Locks two tiles hard left/right, clears their mute/solo and ignores
        /// further pan/mute/solo pushes for them.
        /// </summary>
        public bool SetDualEarPair(string leftTileId, string rightTileId)
        {
            // Both ids must be loaded; otherwise nothing changes and false is returned. No method
            // in this class clears EarLock, so the lock lasts until the channels are unloaded. If
            // both ids name the same tile, the second SetPan wins and the tile ends up at +1.
            lock (_sync)
            {
                var left = FindChannelLocked(leftTileId, "DualEarPair");
                var right = FindChannelLocked(rightTileId, "DualEarPair");
                if (left == null || right == null) return false;
                left.EarLock = true;
                right.EarLock = true;
                left.SetPan(-1f);
                right.SetPan(1f);
                left.Mute = false;
                left.Solo = false;
                right.Mute = false;
                right.Solo = false;
                RecomputeMuteSoloLocked("dual-ear pair");
                Logger.Log($"[AudioEngine] dualear_pair L={leftTileId} R={rightTileId} (pan-locked −1.00/+1.00)");
                return true;
            }
        }

        /// <summary>
        /// The unchanged-value check runs before the ear-lock check, so a redundant push for a
        /// locked tile returns quietly without the "ignored" log line.
        /// </summary>
        public void SetTileMute(string tileId, bool mute)
        {
            lock (_sync)
            {
                var ch = FindChannelLocked(tileId, "Mute");
                if (ch == null || ch.Mute == mute) return;
                if (ch.EarLock)
                {
                    LogThrottled("earlock:" + tileId, "[AudioEngine] mute_push " + tileId + " IGNORED (dual-ear pan-lock active)");
                    return;
                }
                ch.Mute = mute;
                Logger.Log($"[AudioEngine] mute_push {tileId} = {mute}");
                RecomputeMuteSoloLocked("mute change");
            }
        }

        /// <summary>
        /// Any solo change recomputes every channel's Audible flag, because one soloed tile
        /// silences all tiles that are not soloed.
        /// </summary>
        public void SetTileSolo(string tileId, bool solo)
        {
            lock (_sync)
            {
                var ch = FindChannelLocked(tileId, "Solo");
                if (ch == null || ch.Solo == solo) return;
                if (ch.EarLock)
                {
                    LogThrottled("earlock:" + tileId, "[AudioEngine] solo_push " + tileId + " IGNORED (dual-ear pan-lock active)");
                    return;
                }
                ch.Solo = solo;
                Logger.Log($"[AudioEngine] solo_push {tileId} = {solo}");
                RecomputeMuteSoloLocked("solo change");
            }
        }

        /// <summary>
        /// Negative offsets are stored as 0. After the offset moves, the channel is re-seeked to
        /// the current transport frame, so its next Read maps to the new source position. Duration
        /// is recomputed because EndFrames includes the offset; moving 0 → 500 ms on a 10 s track
        /// makes its end 504000 frames.
        /// </summary>
        public void SetTileOffsetMs(string tileId, int offsetMs)
        {
            lock (_sync)
            {
                var ch = FindChannelLocked(tileId, "Offset");
                if (ch == null || ch.OffsetMs == offsetMs) return;
                Logger.Log($"[AudioEngine] offset_push {tileId} {ch.OffsetMs} → {offsetMs} ms (re-aligning).");
                ch.SetOffsetMs(offsetMs);
                ch.SeekToFrame(_transport.PositionFrames);
                RecomputeDurationLocked();
            }
        }

        /// <summary>
        /// Bulk update: tiles absent from the dictionary keep their flags, ear-locked tiles are
        /// skipped, and Audible is recomputed once at the end. Item1 is mute and Item2 is solo.
        /// </summary>
        public void ApplyMuteSolo(Dictionary<string, (bool, bool)> states)
        {
            lock (_sync)
            {
                foreach (var ch in _channels)
                {
                    if (!ch.EarLock && states.TryGetValue(ch.TileId, out var state))
                    {
                        ch.Mute = state.Item1;
                        ch.Solo = state.Item2;
                    }
                }
                RecomputeMuteSoloLocked("ApplyMuteSolo");
            }
        }

        /// <summary>
        /// Renders the given tracks (mute/solo applied) to a float32 WAV,
        /// optionally limited to the first <paramref name="secondsLimit"/> seconds.
        /// </summary>
        public void ExportMixdown(string outWavPath, IEnumerable<TrackRequest> tracks, int secondsLimit = 0)
        {
            // Builds its own channels from the requests, independent of the loaded mix. An empty
            // list returns without creating a file.
            var list = tracks?.ToList() ?? new List<TrackRequest>();
            if (list.Count == 0) return;
            Logger.Log($"[AudioEngine] ExportMixdown → '{outWavPath}' ({list.Count} track(s), limit {(secondsLimit > 0 ? secondsLimit.ToString() + "s" : "none")}).");

            var channels = new List<TrackChannel>();
            try
            {
                foreach (var r in list)
                {
                    var ch = TrackChannel.TryCreate(r);
                    if (ch != null) channels.Add(ch);
                }
                if (channels.Count == 0)
                {
                    Logger.Log("[AudioEngine] Export aborted: no loadable tracks.");
                    return;
                }

                // Applies the same mute/solo rule as RecomputeMuteSoloLocked to the request flags.
                bool anySolo = channels.Any(c => c.Solo);
                foreach (var c in channels) c.Audible = !c.Mute && (!anySolo || c.Solo);

                long end = channels.Max(c => c.EndFrames);
                // secondsLimit caps the length: 30 gives at most 1440000 frames, even when the
                // longest track runs longer. A value of 0 or below means the full mix.
                long total = secondsLimit > 0 ? Math.Min(end, secondsLimit * (long)MixRate) : end;

                string? dir = Path.GetDirectoryName(outWavPath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

                var fmt = WaveFormat.CreateIeeeFloatWaveFormat(MixRate, MixChannels);
                using (var writer = new WaveFileWriter(outWavPath, fmt))
                {
                    // Mixes in one-second blocks. TrackChannel.Read always fills the requested
                    // count, so got equals samplesNow and each block is a full sum before tanh
                    // soft clipping. Master volume and the transport's glided headroom are not
                    // applied here; each channel contributes at its default headroom.
                    var sum = new float[MixRate * MixChannels];
                    var tmp = new float[sum.Length];
                    long written = 0;
                    while (written < total)
                    {
                        int framesNow = (int)Math.Min(MixRate, total - written);
                        int samplesNow = framesNow * 2;
                        Array.Clear(sum, 0, samplesNow);
                        foreach (var ch in channels)
                        {
                            int got = ch.Read(tmp, 0, samplesNow);
                            for (int i = 0; i < got; i++) sum[i] += tmp[i];
                        }
                        for (int i = 0; i < samplesNow; i++) sum[i] = (float)Math.Tanh(sum[i]);
                        writer.WriteSamples(sum, 0, samplesNow);
                        written += framesNow;
                    }
                    Logger.Log($"[AudioEngine] Export complete: {written / (double)MixRate:0.000}s written.");
                }
            }
            catch (Exception ex)
            {
                Logger.Log("[AudioEngine] Export FAILED: " + ex.Message);
                // Unlike RenderTrackToWav, failures reach the caller after logging; the finally
                // block still disposes every decoded channel.
                throw;
            }
            finally
            {
                foreach (var ch in channels) { try { ch.Dispose(); } catch { } }
            }
        }

        // ---- Output device ----

        public OutputBackendKind OutputBackend
        {
            get => _backend;
            set
            {
                // Only records the choice. StartFreshDevice reads it, so a running device keeps
                // its backend until the next fresh start.
                if (_backend == value) return;
                _backend = value;
                Logger.Log($"[AudioEngine] OutputBackend = {value} (applies on next Play).");
            }
        }

        private void StartFreshDevice()
        {
            // Disposing first retires the previous generation. The new device gets the next
            // number, which its PlaybackStopped handler captures.
            DisposeDeviceQuiet();
            IWavePlayer device;
            // Uses WasapiOut in shared mode with event callbacks and 120 ms latency, or
            // WaveOutEvent with the same latency. Init attaches the transport as the single sample
            // source.
            if (_backend == OutputBackendKind.Wasapi)
                device = new WasapiOut(AudioClientShareMode.Shared, true, 120);
            else
                device = new WaveOutEvent { DesiredLatency = 120 };
            device.Init(_transport);

            int gen = ++_deviceGen;
            device.PlaybackStopped += (s, e) => OnDeviceStopped(gen, e);
            _outputDevice = device;
            _transport.ResetHealthWindow();
            // The transport plays silence before any mix audio: 250 ms (12000 frames) on the first
            // start of the process and 80 ms (3840 frames) after that. It is armed before Play, so
            // the first callback already sees it.
            _transport.ArmLeadIn(_firstDeviceStart ? 250 : 80);
            _firstDeviceStart = false;
            // The tap is opened before Play so it captures from the first rendered buffer.
            OpenTap();
            device.Play();
            Logger.Log($"[AudioEngine] Device gen {gen} started ({_backend}) at {PositionSeconds:0.000}s.");
        }

        private void DisposeDeviceQuiet()
        {
            // The field is cleared and the generation incremented before stopping, so any
            // PlaybackStopped that Stop raises is treated as stale. The tap is closed next, then
            // the device is stopped and disposed with errors swallowed. With no device, only the
            // generation bump and the tap close happen.
            var device = _outputDevice;
            _outputDevice = null;
            _deviceGen++;
            CloseTap("device disposed");
            if (device == null) return;
            try { device.Stop(); } catch { }
            try { device.Dispose(); } catch { }
            Logger.Log("[AudioEngine] Device disposed.");
        }

        /// <summary>
        /// Acts only for the current generation. It clears the state flags, meters and the scope
        /// and spectrum rings, closes the tap, logs whether an error stopped the device, and raises
        /// PlaybackEnded with handler exceptions swallowed. A transport read that returns 0 — at
        /// the end of the mix, after a fault, or with no channels — leads here.
        /// </summary>
        private void OnDeviceStopped(int gen, StoppedEventArgs e)
        {
            if (gen != _deviceGen)
            {
                Logger.Log($"[AudioEngine] Stale PlaybackStopped from device gen {gen} ignored (current {_deviceGen}).");
                return;
            }
            IsPlaying = false;
            IsPaused = false;
            _meterPeakL = _meterPeakR = _meterRmsL = _meterRmsR = 0f;
            // 1 is the correlation shown for silence, matching ComputeMeters.
            _meterCorr = 1f;
            _scopeFilled = 0;
            _scopeHead = 0;
            _specFilled = 0;
            _specHead = 0;
            CloseTap("natural end");
            if (e?.Exception != null)
                Logger.Log($"[AudioEngine] Device gen {gen} stopped WITH ERROR: {e.Exception.Message}");
            else
                Logger.Log($"[AudioEngine] Playback reached natural end at {PositionSeconds:0.000}s (device gen {gen}).");
            try { PlaybackEnded?.Invoke(this, EventArgs.Empty); } catch { }
        }

        // ---- Debug tap (WAV + raw float + FNV hashes) ----

        internal static ulong FnvFloat(ulong h, float v)
        {
            // Hashes the raw IEEE bits, low byte first, so −0f and 0f give different hashes. The
            // same float sequence in the same order always gives the same hash, which is what
            // makes the mix, buffer and file hashes comparable.
            int bits = BitConverter.SingleToInt32Bits(v);
            h = (h ^ (byte)bits) * FnvPrime;
            h = (h ^ (byte)(bits >> 8)) * FnvPrime;
            h = (h ^ (byte)(bits >> 16)) * FnvPrime;
            h = (h ^ (byte)(bits >> 24)) * FnvPrime;
            return h;
        }

        /// <summary>
        /// Does nothing unless DebugTapEnabled is set. Under _tapLock it closes any previous tap
        /// and creates a float WAV and a raw .f32 file with one shared timestamp. It then resets
        /// all three hashes (buffer, transport mix, per-channel source) and only after that sets
        /// TapHashActive, so the new run starts from clean hashes. Locks are taken in the order
        /// _tapLock, then _sync.
        /// </summary>
        private void OpenTap()
        {
            if (!DebugTapEnabled) return;
            lock (_tapLock)
            {
                try
                {
                    CloseTapLocked("superseded");
                    string dir = FENVETIA.Core.Security.MediaVault.WorkDir(Path.Combine(FENVETIA.Core.Config.AppPaths.AppData, "CIMAdb"), "Taps");
                    Directory.CreateDirectory(dir);
                    string stamp = $"{DateTime.Now:yyyyMMdd_HHmmss}";
                    string path = Path.Combine(dir, "EngineTap_" + stamp + ".wav");
                    _tapWriter = new WaveFileWriter(path, WaveFormat.CreateIeeeFloatWaveFormat(MixRate, MixChannels));
                    // Budget for this tap: 20 s × 48000 = 960000 frames.
                    _tapFramesLeft = (long)TapSeconds * MixRate;
                    Logger.Log($"[AudioEngine] Debug tap OPEN (first {TapSeconds}s of this playback) → '{path}'");
                    _tapPath = path;
                    _rawTapPath = Path.Combine(dir, "RawTap_" + stamp + ".f32");
                    _rawTap = new FileStream(_rawTapPath, FileMode.Create, FileAccess.Write, FileShare.Read);
                    _rawTapWriter = new BinaryWriter(_rawTap);
                    _tapHash = FnvOffset;
                    _tapHashSamples = 0;
                    _transport.ResetMixHash();
                    lock (_sync)
                    {
                        foreach (var ch in _channels) ch.ResetSrcHash();
                    }
                    TapHashActive = true;
                    Logger.Log("[AudioEngine] Raw tap OPEN (independent writer) → '" + _rawTapPath + "'");
                    WriteDecodeTaps(dir, stamp);
                }
                catch (Exception ex)
                {
                    // On failure the WAV writer is dropped and the budget zeroed, so TapWrite
                    // returns at its first check.
                    Logger.Log("[AudioEngine] Debug tap open failed: " + ex.Message);
                    _tapWriter = null;
                    _tapFramesLeft = 0;
                }
            }
        }

        /// <summary>
        /// Copies the channel list under _sync, then writes outside the lock one float WAV per
        /// channel with the first 20 s of its processed PCM (at most 1920000 samples). Characters
        /// invalid in file names become underscores in the tile id. A failure for one channel is
        /// logged and the others continue.
        /// </summary>
        private void WriteDecodeTaps(string dir, string stamp)
        {
            List<TrackChannel> snapshot;
            lock (_sync)
            {
                snapshot = new List<TrackChannel>(_channels);
            }
            foreach (var ch in snapshot)
            {
                try
                {
                    float[] pcm = ch.PcmForDiagnostics(out int totalSamples);
                    if (pcm == null || totalSamples <= 0) continue;
                    int samples = (int)Math.Min(totalSamples, (long)TapSeconds * MixRate * MixChannels);
                    string safeId = ch.TileId;
                    foreach (char bad in Path.GetInvalidFileNameChars()) safeId = safeId.Replace(bad, '_');
                    string path = Path.Combine(dir, $"DecodeTap_{stamp}_{safeId}.wav");
                    using (var writer = new WaveFileWriter(path, WaveFormat.CreateIeeeFloatWaveFormat(MixRate, MixChannels)))
                    {
                        writer.WriteSamples(pcm, 0, samples);
                    }
                    Logger.Log($"[AudioEngine] Decode tap ({ch.TileId}): first {samples / 2 / (double)MixRate:0.0}s of the decoded array → '{path}'");
                }
                catch (Exception ex)
                {
                    Logger.Log("[AudioEngine] Decode tap failed for " + ch.TileId + ": " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Called by the transport after each callback with the finished mix. The unlocked budget
        /// check avoids taking _tapLock once the tap is done, and the check is repeated under the
        /// lock. At most the remaining frames are written: with 100 frames left and a 480-frame
        /// buffer, 200 samples are written and the tap closes.
        /// </summary>
        private void TapWrite(float[] buffer, int offset, int samples)
        {
            if (_tapFramesLeft <= 0) return;
            lock (_tapLock)
            {
                if (_tapWriter == null || _tapFramesLeft <= 0) return;
                try
                {
                    int frames = (int)Math.Min(samples / 2, _tapFramesLeft);
                    int count = frames * 2;
                    _tapWriter.WriteSamples(buffer, offset, count);
                    // The raw file receives the same samples as the WAV, and each sample is also
                    // hashed, so CloseTapLocked can compare the buffer hash with the WAV's data
                    // chunk.
                    if (_rawTapWriter != null)
                    {
                        for (int i = 0; i < count; i++)
                        {
                            float v = buffer[offset + i];
                            _rawTapWriter.Write(v);
                            _tapHash = FnvFloat(_tapHash, v);
                        }
                    }
                    _tapHashSamples += count;
                    _tapFramesLeft -= frames;
                    // The tap closes inside the write that uses up the budget, so it never exceeds
                    // TapSeconds.
                    if (_tapFramesLeft <= 0) CloseTapLocked("length reached");
                }
                catch (Exception ex)
                {
                    Logger.Log("[AudioEngine] Debug tap write failed: " + ex.Message);
                    CloseTapLocked("write failure");
                }
            }
        }

        private void CloseTap(string reason)
        {
            lock (_tapLock)
            {
                CloseTapLocked(reason);
            }
        }

        /// <summary>
        /// Must be called with _tapLock held. It returns at once when no tap is open, so repeated
        /// closes (device dispose, stop event, budget reached) log only once. It clears
        /// TapHashActive and flushes the raw file. It then reopens the finished WAV to hash its
        /// data and logs the mix, buffer, file and per-channel source hashes together with a
        /// verdict.
        /// </summary>
        private void CloseTapLocked(string reason)
        {
            if (_tapWriter == null) return;
            try { _tapWriter.Dispose(); } catch { }
            _tapWriter = null;
            _tapFramesLeft = 0;
            Logger.Log("[AudioEngine] Debug tap CLOSED (" + reason + ").");
            TapHashActive = false;
            try
            {
                _rawTapWriter?.Flush();
                _rawTapWriter?.Dispose();
            }
            catch { }
            _rawTapWriter = null;
            _rawTap = null;

            // Re-hash the written WAV's data chunk and compare it with the buffer hash.
            try
            {
                ulong fileHash = FnvOffset;
                long fileSamples = 0;
                using (var fs = new FileStream(_tapPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var reader = new BinaryReader(fs))
                {
                    // Skips the 12-byte RIFF header (RIFF, size, WAVE) and walks the chunks: a
                    // 4-character id, a 32-bit size, and a body padded to even length. Only the
                    // data chunk is hashed, read as 32-bit floats and limited to the bytes
                    // actually present in the file.
                    fs.Position = 12;
                    while (fs.Position + 8 <= fs.Length)
                    {
                        string id = new string(reader.ReadChars(4));
                        int size = reader.ReadInt32();
                        if (id == "data")
                        {
                            long n = Math.Min(size, fs.Length - fs.Position) / 4;
                            for (long i = 0; i < n; i++) fileHash = FnvFloat(fileHash, reader.ReadSingle());
                            fileSamples = n;
                            break;
                        }
                        // A chunk of size 17 advances 18 bytes because of the pad byte.
                        fs.Position += size + (size & 1);
                    }
                }
                string srcInfo = "";
                lock (_sync)
                {
                    foreach (var ch in _channels)
                        srcInfo += $" src[{ch.TileId}]={ch.SrcHash:X16}/{ch.SrcHashSamples}";
                }
                // The verdict compares file against buffer by both hash and sample count, and mix
                // against buffer by hash only.
                Logger.Log($"[AudioEngine] TAPHASH mix={_transport._mixHash:X16}/{_transport._mixHashSamples} buffer={_tapHash:X16}/{_tapHashSamples} file={fileHash:X16}/{fileSamples}{srcInfo} " +
                           $"verdict={(fileHash == _tapHash && fileSamples == _tapHashSamples ? "FILE==BUFFER (writer faithful)" : "FILE!=BUFFER (WRITER CORRUPTS)")}{(_transport._mixHash == _tapHash ? " mix==tap" : " MIX!=TAP (buffer altered between render and tap)")}");
            }
            catch (Exception ex)
            {
                Logger.Log("[AudioEngine] TAPHASH verification failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Allows at most one message per key every 250 ms, measured with TickCount64. Dropped
        /// messages are not queued, so the last value of a fast slider drag may go unlogged.
        /// </summary>
        private void LogThrottled(string key, string message)
        {
            long now = Environment.TickCount64;
            lock (_lastLogTicks)
            {
                if (_lastLogTicks.TryGetValue(key, out long last) && now - last < 250) return;
                _lastLogTicks[key] = now;
            }
            Logger.Log(message);
        }

        /// <summary>
        /// Format of everything the engine produces: 48 kHz, 2-channel IEEE float.
        /// </summary>
        public WaveFormat TargetWaveFormat => WaveFormat.CreateIeeeFloatWaveFormat(MixRate, MixChannels);

        // ---- Locked helpers ----

        private TrackChannel? FindChannelLocked(string tileId, string control)
        {
            // Matches tile ids ordinally and case-sensitively; the first match wins if ids repeat.
            // A miss is logged (throttled per control and id) only when something is loaded, and
            // the log lists the loaded ids.
            var ch = _channels.FirstOrDefault(c => string.Equals(c.TileId, tileId, StringComparison.Ordinal));
            if (ch == null && _channels.Count > 0)
            {
                string key = "miss:" + control + ":" + tileId;
                LogThrottled(key, $"[AudioEngine] {control} for '{tileId}' MISSED — loaded ids: {string.Join(",", _channels.Select(c => c.TileId))}");
            }
            return ch;
        }

        /// <summary>
        /// Must be called with _sync held. Moves the transport and all channels together, since
        /// each channel keeps its own position and would otherwise drift from the transport.
        /// NoteSeek keeps the jump out of the discontinuity count.
        /// </summary>
        private void SeekLocked(long frames)
        {
            _transport.PositionFrames = frames;
            _transport.NoteSeek();
            foreach (var ch in _channels) ch.SeekToFrame(frames);
        }

        /// <summary>
        /// Mute wins over solo, and any solo silences every tile that is not soloed. With A soloed,
        /// B plain, and C both muted and soloed, only A is audible. With no solo active, every
        /// unmuted tile is audible.
        /// </summary>
        private void RecomputeMuteSoloLocked(string reason)
        {
            bool anySolo = _channels.Any(c => c.Solo);
            foreach (var ch in _channels) ch.Audible = !ch.Mute && (!anySolo || ch.Solo);
            Logger.Log("[AudioEngine] Mix state (" + reason + "): " + string.Join("  ", _channels.Select(c =>
                $"{c.TileId}[vol {c.UserVolume:0.00} pan {c.PanValue:+0.00;-0.00;0.00} {(c.Mute ? "MUTE " : "")}{(c.Solo ? "SOLO " : "")}{(c.Audible ? "on" : "OFF")}]")));
        }

        private void RecomputeDurationLocked()
        {
            // 0 when nothing is loaded; otherwise the latest channel end including offsets. Tracks
            // ending at 5 s and at 2 s offset + 4 s length give 6 s (288000 frames).
            _durationFrames = _channels.Count == 0 ? 0 : _channels.Max(c => c.EndFrames);
        }

        /// <summary>
        /// Dispose exceptions are swallowed per channel, so one failure does not stop the others
        /// from being released and the list is always emptied.
        /// </summary>
        private void DisposeChannelsLocked()
        {
            if (_channels.Count > 0)
                Logger.Log($"[AudioEngine] Unloading {_channels.Count} channel(s).");
            foreach (var ch in _channels) { try { ch.Dispose(); } catch { } }
            _channels.Clear();
        }

        /// <summary>
        /// StopAll already disposes the device; the second DisposeDeviceQuiet only increments the
        /// generation again.
        /// </summary>
        public void Dispose()
        {
            StopAll();
            DisposeDeviceQuiet();
        }

        /// <summary>
        /// Drops cached decodes. Channels that already exist keep their own arrays, so loaded audio
        /// is unaffected.
        /// </summary>
        public static void ClearDecodeCache()
        {
            DecodeCache.Clear();
        }

        // ======================================================================
        // Nested types
        // ======================================================================

        private sealed class WarmSilence : ISampleProvider
        {
            public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(MixRate, MixChannels);

            /// <summary>
            /// Always returns the full count, so the warm-up device never reaches end of stream on
            /// its own.
            /// </summary>
            public int Read(float[] buffer, int offset, int count)
            {
                Array.Clear(buffer, offset, count);
                return count;
            }
        }

        /// <summary>
        /// Serialized with System.Text.Json as the MasterVolume and Headroom properties; a property
        /// absent from the file takes the first-start value.
        /// </summary>
        private sealed class MixPrefs
        {
            public float MasterVolume { get; set; } = FirstStartMasterVolume;
            public float Headroom { get; set; } = FirstStartHeadroom;
        }

        /// <summary>Reads at most <c>totalSamples</c> stereo samples from a channel, then ends.</summary>
        private sealed class BoundedChannelProvider : ISampleProvider
        {
            private readonly TrackChannel _ch;
            private long _remaining;

            public WaveFormat WaveFormat { get; }

            public BoundedChannelProvider(TrackChannel ch, long totalSamples, WaveFormat fmt)
            {
                _ch = ch;
                _remaining = Math.Max(0, totalSamples);
                WaveFormat = fmt;
            }

            /// <summary>
            /// Counts are kept even so frames are never split; an odd count of 4801 reads 4800.
            /// _remaining is in samples, so the caller passes frames × 2. A zero read from the
            /// channel ends the stream early.
            /// </summary>
            public int Read(float[] buffer, int offset, int count)
            {
                if (_remaining <= 0) return 0;
                int want = (int)Math.Min(count, _remaining);
                want -= want % 2;
                if (want <= 0) return 0;
                int got = _ch.Read(buffer, offset, want);
                if (got <= 0)
                {
                    _remaining = 0;
                    return 0;
                }
                _remaining -= got;
                return got;
            }
        }

        /// <summary>
        /// Owns its channels until LoadPrepared takes them; disposing it releases whatever it still
        /// holds. Requested counts every request, including the ones that failed to decode.
        /// </summary>
        public sealed class PreparedSelection : IDisposable
        {
            internal int Requested;
            internal readonly List<TrackChannel> Channels = new List<TrackChannel>();

            public int Count => Channels.Count;

            public void Dispose()
            {
                foreach (var ch in Channels) { try { ch.Dispose(); } catch { } }
                Channels.Clear();
            }
        }

        /// <summary>
        /// The device's sample source: sums all channels, applies master volume
        /// (glided) with a tanh soft clip, handles loop wrap, meters and health logging.
        /// </summary>
        private sealed class MasterTransport : ISampleProvider
        {
            /// <summary>
            /// Reference back to the engine, whose private fields (channels, lock, loop, meters,
            /// rings) this class reads and writes directly.
            /// </summary>
            private readonly AudioEngineService _e;
            /// <summary>
            /// Transport position in mix frames. It is written under _sync by seeks and by
            /// ReadCore.
            /// </summary>
            public long PositionFrames;

            /// <summary>
            /// Grows on demand to the largest request and never shrinks, so steady-state callbacks
            /// allocate nothing.
            /// </summary>
            private float[] _chBuf = Array.Empty<float>();
            private float[] _renderBuf = Array.Empty<float>();
            /// <summary>
            /// Smoothed master volume and headroom. The value −1 is present only until the first
            /// callback, which then starts exactly at the target instead of gliding up from 0.
            /// Later device starts continue from the last glided value.
            /// </summary>
            private float _mvGlide = -1f;
            private float _hrGlide = -1f;
            private long _leadInFramesLeft;

            internal ulong _mixHash = FnvOffset;
            internal long _mixHashSamples;

            /// <summary>
            /// Frame the next callback is expected to start at. Set to −1 after a seek or device
            /// start, which skips the check once.
            /// </summary>
            private long _xpNext = -1;
            private long _xpDiscontCount;
            private long _xpDiscontFramesAbs;
            /// <summary>
            /// Allows at most 12 discontinuity log lines per device start; the counts keep
            /// accumulating for the HEALTH line.
            /// </summary>
            private int _xpLogBudget;
            private int _reqMinSamples = int.MaxValue;
            private int _reqMaxSamples;

            private long _healthFrames;
            private float _healthPeak;
            private double _healthSumSq;
            private long _healthSamples;
            private int _healthReads;
            private long _healthClips;

            public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(MixRate, MixChannels);

            public MasterTransport(AudioEngineService e)
            {
                _e = e;
            }

            public void ResetMixHash()
            {
                _mixHash = FnvOffset;
                _mixHashSamples = 0;
            }

            public void NoteSeek()
            {
                _xpNext = -1;
            }

            public void ResetHealthWindow()
            {
                _healthFrames = 0;
                _healthPeak = 0f;
                _healthSumSq = 0d;
                _healthSamples = 0;
                _healthReads = 0;
                _healthClips = 0;
                _xpNext = -1;
                _xpDiscontCount = 0;
                _xpDiscontFramesAbs = 0;
                // Restores the log budget each time a device starts.
                _xpLogBudget = 12;
                _reqMinSamples = int.MaxValue;
                _reqMaxSamples = 0;
            }

            public void ArmLeadIn(int ms)
            {
                // Converts ms to frames; for example, 80 ms → 3840 frames.
                _leadInFramesLeft = ms * (long)MixRate / 1000;
            }

            /// <summary>
            /// Renders into a private buffer, then copies into the device's buffer at offset. Any
            /// exception is logged, meters are cleared and 0 is returned, which ends the device and
            /// leads to OnDeviceStopped.
            /// </summary>
            public int Read(float[] buffer, int offset, int count)
            {
                try
                {
                    if (_renderBuf.Length < count) _renderBuf = new float[count];
                    int got = ReadCore(_renderBuf, 0, count);
                    for (int i = 0; i < got; i++) buffer[offset + i] = _renderBuf[i];
                    return got;
                }
                catch (Exception ex)
                {
                    Logger.Log($"[AudioEngine] TRANSPORT FAULT — stopping playback: {ex}");
                    _e._meterPeakL = _e._meterPeakR = _e._meterRmsL = _e._meterRmsR = 0f;
                    return 0;
                }
            }

            private int ReadCore(float[] buffer, int offset, int count)
            {
                // An odd count drops its last sample, so every return is whole frames; a request
                // of 1 yields 0.
                count -= count % 2;
                if (count <= 0) return 0;

                // Silent lead-in after a device start.
                if (_leadInFramesLeft > 0)
                {
                    // The lead-in returns only silence for this call, possibly fewer samples than
                    // requested, and the transport position does not move, so the mix starts at
                    // the same frame once the lead-in is used up. For example, 3840 lead-in frames
                    // with 960-sample requests last eight callbacks.
                    int leadFrames = (int)Math.Min(_leadInFramesLeft, count / 2);
                    int leadSamples = leadFrames * 2;
                    Array.Clear(buffer, offset, leadSamples);
                    _leadInFramesLeft -= leadFrames;
                    _e._meterPeakL = _e._meterPeakR = _e._meterRmsL = _e._meterRmsR = 0f;
                    return leadSamples;
                }

                int written = 0;
                lock (_e._sync)
                {
                    // Returning 0 here ends the device.
                    if (_e._channels.Count == 0)
                    {
                        Logger.Log("[AudioEngine] Transport read with no channels — ending device.");
                        return 0;
                    }
                    if (_chBuf.Length < count) _chBuf = new float[count];

                    long entered = PositionFrames;
                    // A start frame that differs from where the last callback ended means
                    // PositionFrames moved between callbacks without NoteSeek. The gap is counted
                    // and logged in ms; for example, Δ +480 frames ≈ +10 ms.
                    if (_xpNext >= 0 && entered != _xpNext)
                    {
                        long delta = entered - _xpNext;
                        _xpDiscontCount++;
                        _xpDiscontFramesAbs += Math.Abs(delta);
                        if (_xpLogBudget > 0)
                        {
                            _xpLogBudget--;
                            Logger.Log($"[AudioEngine] XPORT-DISCONT: expected frame {_xpNext}, callback entered at {entered} " +
                                       $"(Δ {delta:+#;-#;0} frames ≈ {delta * 1000d / MixRate:+0.000;-0.000;0} ms).");
                        }
                    }
                    if (count < _reqMinSamples) _reqMinSamples = count;
                    if (count > _reqMaxSamples) _reqMaxSamples = count;

                    // Headroom glides towards the target (8 ms time constant).
                    float hrTarget = _e._headroom;
                    // Per-callback coefficient of a one-pole glide with an 8 ms time constant. A
                    // 480-frame (10 ms) request closes 1 − e^−1.25 ≈ 0.71 of the remaining
                    // distance in one call. The glided value is written to every channel, where it
                    // scales that channel's gains.
                    float glide = 1f - (float)Math.Exp(-(count / 2d / MixRate) / 0.008);
                    if (_hrGlide < 0f) _hrGlide = hrTarget;
                    _hrGlide += (hrTarget - _hrGlide) * Math.Min(1f, glide);
                    float headroom = _hrGlide;
                    foreach (var ch in _e._channels) ch.Headroom = headroom;

                    // Each pass renders up to the loop end or the mix end, whichever applies, and
                    // wraps when looping, so one callback can span a loop boundary.
                    while (written < count)
                    {
                        long pos = PositionFrames;
                        // Looping needs end > start; otherwise the mix end applies. With a loop of
                        // 2 s–4 s and the position at 3.99 s, the callback renders 480 frames up
                        // to 4 s, seeks to 2 s, and fills the rest from there.
                        bool looping = _e._loopEnabled && _e._loopEndFrames > _e._loopStartFrames;
                        long left = (looping ? _e._loopEndFrames : _e._durationFrames) - pos;
                        if (left <= 0)
                        {
                            // Without a loop, reaching the end leaves the buffer short. A callback
                            // that writes nothing returns 0, and the device then stops.
                            if (!looping) break;
                            Logger.Log($"[AudioEngine] Loop wrap → {_e._loopStartFrames / (double)MixRate:0.000}s.");
                            _e.SeekLocked(_e._loopStartFrames);
                            continue;
                        }

                        int frames = (int)Math.Min(left, (count - written) / 2);
                        int samples = frames * 2;
                        int at = offset + written;
                        // Cleared first because channels add into this region.
                        Array.Clear(buffer, at, samples);
                        foreach (var ch in _e._channels)
                        {
                            int got;
                            try
                            {
                                // A channel whose Read throws is retired to silence and skipped
                                // for this segment; the other channels keep playing.
                                got = ch.Read(_chBuf, 0, samples);
                            }
                            catch (Exception ex)
                            {
                                ch.MarkDead("read fault: " + ex.Message);
                                continue;
                            }
                            for (int i = 0; i < got; i++) buffer[at + i] += _chBuf[i];
                        }

                        float mvTarget = _e._masterVolume;
                        float mv = _mvGlide < 0f ? mvTarget : _mvGlide;
                        for (int i = 0; i < samples; i += 2)
                        {
                            // Smooths the volume once per frame towards the target, with a time
                            // constant of about 1/0.0026 ≈ 385 frames (≈ 8 ms), so volume changes
                            // do not click. Clips are counted before tanh, which maps any value
                            // smoothly into (−1, 1).
                            mv += (mvTarget - mv) * 0.0026f;
                            for (int c = 0; c < 2; c++)
                            {
                                float v = buffer[at + i + c] * mv;
                                if (v > 1f || v < -1f) _healthClips++;
                                buffer[at + i + c] = (float)Math.Tanh(v);
                            }
                        }
                        _mvGlide = mv;
                        PositionFrames += frames;
                        written += samples;
                    }
                    // Remembered as the expected start of the next callback.
                    _xpNext = PositionFrames;
                }

                // Hashing, meters and the tap run after the lock is released. TapWrite has to stay
                // outside _sync: OpenTap and CloseTapLocked take _sync while holding _tapLock, and
                // taking the locks in the reverse order here could deadlock.
                if (written > 0 && TapHashActive)
                {
                    ulong hash = _mixHash;
                    for (int i = 0; i < written; i++) hash = FnvFloat(hash, buffer[offset + i]);
                    _mixHash = hash;
                    _mixHashSamples += written;
                }

                if (written > 0)
                {
                    ComputeMeters(buffer, offset, written);
                    AccumulateHealth(written);
                    _e.TapWrite(buffer, offset, written);
                }
                else
                {
                    _e._meterPeakL = _e._meterPeakR = _e._meterRmsL = _e._meterRmsR = 0f;
                }
                return written;
            }

            /// <summary>
            /// Makes a single pass over the rendered frames. It computes per-side peak and RMS and
            /// the L·R correlation, writes the scope and spectrum rings, and adds to the health
            /// totals.
            /// </summary>
            private void ComputeMeters(float[] buffer, int offset, int samples)
            {
                float peakL = 0f;
                float peakR = 0f;
                double sumL = 0d;
                double sumR = 0d;
                double sumLR = 0d;
                int frames = samples / 2;
                // Decimation keeps one callback from overwriting the whole scope. 4800 frames give
                // stride 2, so about 2400 of them are written; with 2048 frames or fewer, every
                // frame is kept.
                int stride = frames > ScopeRingFrames ? frames / ScopeRingFrames : 1;

                for (int i = 0; i < frames; i++)
                {
                    float l = buffer[offset + i * 2];
                    float r = buffer[offset + i * 2 + 1];
                    float absL = Math.Abs(l);
                    float absR = Math.Abs(r);
                    if (absL > peakL) peakL = absL;
                    if (absR > peakR) peakR = absR;
                    sumL += l * l;
                    sumR += r * r;
                    sumLR += (double)l * r;

                    if (i % stride == 0)
                    {
                        int head = _e._scopeHead;
                        _e._scopeL[head] = l;
                        _e._scopeR[head] = r;
                        _e._scopeHead = (head + 1) % ScopeRingFrames;
                        if (_e._scopeFilled < ScopeRingFrames) _e._scopeFilled++;
                    }

                    int specHead = _e._specHead;
                    _e._specRing[specHead] = 0.5f * (l + r);
                    _e._specHead = (specHead + 1) % SpecRingSamples;
                    if (_e._specFilled < SpecRingSamples) _e._specFilled++;
                }

                // Correlation is sumLR / √(sumL·sumR): +1 for identical channels, −1 for inverted
                // ones, near 0 for unrelated ones. Silent input reports 1.
                double norm = Math.Sqrt(sumL * sumR);
                _e._meterCorr = norm > 1e-12 ? (float)(sumLR / norm) : 1f;
                _e._meterPeakL = peakL;
                _e._meterPeakR = peakR;
                _e._meterRmsL = frames > 0 ? (float)Math.Sqrt(sumL / frames) : 0f;
                _e._meterRmsR = frames > 0 ? (float)Math.Sqrt(sumR / frames) : 0f;

                if (peakL > _healthPeak) _healthPeak = peakL;
                if (peakR > _healthPeak) _healthPeak = peakR;
                _healthSumSq += sumL + sumR;
                _healthSamples += samples;
            }

            /// <summary>Logs a HEALTH line once per second of rendered audio.</summary>
            private void AccumulateHealth(int samplesWritten)
            {
                // Emits a line once at least 48000 frames have accumulated, then resets the
                // window. Per-channel counters are taken and reset at the same moment. Request
                // sizes appear as one frame count, or as a min..max range when they varied.
                _healthFrames += samplesWritten / 2;
                _healthReads++;
                if (_healthFrames < MixRate) return;

                float rms = _healthSamples > 0 ? (float)Math.Sqrt(_healthSumSq / _healthSamples) : 0f;
                long partialReads = 0;
                long channelDiscont = 0;
                foreach (var ch in _e._channels)
                {
                    // TakePartialReadCount always returns 0 in TrackChannel; TakeServeDiscont
                    // returns the channel's count and clears it.
                    partialReads += ch.TakePartialReadCount();
                    channelDiscont += ch.TakeServeDiscont();
                }
                string req = _reqMinSamples == int.MaxValue
                    ? "n/a"
                    : _reqMinSamples == _reqMaxSamples
                        ? $"{_reqMinSamples / 2}f"
                        : $"{_reqMinSamples / 2}..{_reqMaxSamples / 2}f";
                Logger.Log($"[AudioEngine] HEALTH pos={PositionFrames / (double)MixRate:0.000}s " +
                           $"reads={_healthReads} peak={_healthPeak:0.000} rms={rms:0.000} clips={_healthClips} partialReads={partialReads} " +
                           $"req={req} xdisc={_xpDiscontCount}({_xpDiscontFramesAbs}f) chdisc={channelDiscont}");

                _healthFrames = 0;
                _healthPeak = 0f;
                _healthSumSq = 0d;
                _healthSamples = 0;
                _healthReads = 0;
                _healthClips = 0;
                _xpDiscontCount = 0;
                _xpDiscontFramesAbs = 0;
                _reqMinSamples = int.MaxValue;
                _reqMaxSamples = 0;
            }
        }

        /// <summary>
        /// Small LRU cache of decoded 48k stereo PCM keyed by path, size and
        /// write time; callers always get their own copy.
        /// </summary>
        internal static class DecodeCache
        {
            /// <summary>
            /// Keeps up to 4 decodes and evicts the least recently used first, for as long as
            /// either the entry count or the total sample budget is exceeded.
            /// </summary>
            private const int MaxEntries = 4;
            /// <summary>
            /// Total budget in float samples across all entries. A single decode larger than this
            /// is not cached at all.
            /// </summary>
            private const long BudgetSamples = 201326592L;
            private static long _tick;
            private static readonly object _gate = new object();
            private static readonly List<Entry> _entries = new List<Entry>();

            /// <summary>
            /// The key combines the uppercased full path, the size and the last write time, so a
            /// rewritten file misses even at the same path. It uses the path as given, not the
            /// MediaVault.PlainPath form that DecodeAll opens.
            /// </summary>
            private static string KeyOf(string path)
            {
                var info = new FileInfo(path);
                return $"{info.FullName.ToUpperInvariant()}|{info.Length}|{info.LastWriteTimeUtc.Ticks}";
            }

            /// <summary>
            /// A hit returns a fresh copy under the lock, because ApplyTileDsp modifies its input
            /// in place and the cached array must stay unchanged. A miss decodes outside the lock,
            /// so two threads can decode the same file at once; the insert removes any entry with
            /// the same key first, so only one remains.
            /// </summary>
            public static float[] GetCopy(string path, out int srcHz, out int srcCh, out string how)
            {
                string key = KeyOf(path);
                lock (_gate)
                {
                    var hit = _entries.FirstOrDefault(x => x.Key == key);
                    if (hit != null)
                    {
                        hit.Used = ++_tick;
                        srcHz = hit.Hz;
                        srcCh = hit.Ch;
                        how = hit.How + ", cached";
                        var copy = new float[hit.Pcm.Length];
                        Array.Copy(hit.Pcm, copy, hit.Pcm.Length);
                        return copy;
                    }
                }

                float[] pcm = TrackChannel.DecodeAll(path, out srcHz, out srcCh, out how);
                bool cached = false;
                lock (_gate)
                {
                    if (pcm.Length <= BudgetSamples)
                    {
                        cached = true;
                        _entries.RemoveAll(x => x.Key == key);
                        _entries.Add(new Entry { Key = key, Pcm = pcm, Hz = srcHz, Ch = srcCh, How = how, Used = ++_tick });
                        // Evicts the smallest Used tick first. The new entry has the largest tick,
                        // so it survives unless it alone exceeds the budget, which the size check
                        // above already rules out.
                        while (_entries.Count > MaxEntries || _entries.Sum(x => (long)x.Pcm.Length) > BudgetSamples)
                            _entries.Remove(_entries.OrderBy(x => x.Used).First());
                    }
                }
                // An uncached decode is handed over directly, since nothing else references it.
                if (!cached) return pcm;

                var result = new float[pcm.Length];
                Array.Copy(pcm, result, pcm.Length);
                return result;
            }

            public static void Clear()
            {
                lock (_gate)
                {
                    _entries.Clear();
                }
            }

            private sealed class Entry
            {
                public int Hz;
                public int Ch;
                public long Used;
                public string Key = "";
                public float[] Pcm = Array.Empty<float>();
                public string How = "";
            }
        }

        /// <summary>
        /// One decoded track (48k stereo float with tile DSP applied), placed at
        /// its start offset and read with volume, headroom, pan and mono sum.
        /// </summary>
        internal sealed class TrackChannel : IDisposable
        {
            /// <summary>
            /// Lanczos kernel half-width; FractionalDelayStereo uses 16 taps, k = −7..8.
            /// </summary>
            private const int PhaseLanczosA = 8;

            /// <summary>
            /// Mute and Solo are the user flags, while Audible is what Read actually uses and is
            /// set by the engine's recompute. Headroom is overwritten by the transport on every
            /// callback.
            /// </summary>
            public bool Mute;
            public bool Solo;
            public bool MonoSumActive;
            public bool EarLock;
            public bool Audible = true;
            public float Headroom = DefaultHeadroom;

            /// <summary>
            /// Processed interleaved PCM, unchanged after construction.
            /// </summary>
            private readonly float[] _pcm;
            private readonly long _srcTotalFrames;
            /// <summary>
            /// Offset and position are both in mix frames. The channel is silent while its position
            /// is below the offset, and source frame = position − offset.
            /// </summary>
            private long _offsetFrames;
            private long _posFrames;
            private bool _dead;
            /// <summary>
            /// Where the next Read is expected to start; −1 after a seek.
            /// </summary>
            private long _serveNext = -1;
            private long _serveDiscont;

            public string TileId { get; }
            public string Path { get; }
            public int OffsetMs { get; private set; }
            public float UserVolume { get; private set; }
            public float PanValue { get; private set; }
            /// <summary>
            /// Last mix frame of this channel; a 500 ms offset (24000 frames) plus 480000 source
            /// frames ends at 504000.
            /// </summary>
            public long EndFrames => _offsetFrames + _srcTotalFrames;
            public ulong SrcHash { get; private set; } = FnvOffset;
            public long SrcHashSamples { get; private set; }

            public long TakePartialReadCount() => 0;

            /// <summary>
            /// Returns the channel's own array, not a copy, so writing into it would change
            /// playback.
            /// </summary>
            public float[] PcmForDiagnostics(out int totalSamples)
            {
                totalSamples = _pcm.Length;
                return _pcm;
            }

            public long TakeServeDiscont()
            {
                long n = _serveDiscont;
                _serveDiscont = 0;
                return n;
            }

            public void ResetSrcHash()
            {
                SrcHash = FnvOffset;
                SrcHashSamples = 0;
            }

            public void MarkDead(string reason)
            {
                if (_dead) return;
                _dead = true;
                Logger.Log("[AudioEngine] Channel '" + TileId + "' RETIRED to silence — " + reason);
            }

            /// <summary>
            /// Returns null, logging the reason, for a null request, a blank path, a file that does
            /// not exist, or any exception from decoding or processing. Callers skip nulls.
            /// </summary>
            public static TrackChannel? TryCreate(TrackRequest r)
            {
                if (r == null || string.IsNullOrWhiteSpace(r.Path))
                {
                    Logger.Log("[AudioEngine] TryCreate: empty path.");
                    return null;
                }
                if (!File.Exists(r.Path))
                {
                    Logger.Log("[AudioEngine] TryCreate: file missing '" + r.Path + "'.");
                    return null;
                }
                try
                {
                    return new TrackChannel(r);
                }
                catch (Exception ex)
                {
                    Logger.Log("[AudioEngine] TrackChannel create FAILED for '" + r.Path + "': " + ex.Message);
                    return null;
                }
            }

            private TrackChannel(TrackRequest r)
            {
                // Initial state copies the request with the same clamps the setters use; a
                // negative offset becomes 0.
                TileId = r.TileId ?? "";
                Path = r.Path;
                Mute = r.Mute;
                Solo = r.Solo;
                UserVolume = Math.Clamp(r.Volume, 0f, 1f);
                PanValue = Math.Clamp(r.Pan, -1f, 1f);
                OffsetMs = Math.Max(0, r.StartOffsetMs);
                _offsetFrames = MsToFrames(OffsetMs);
                MonoSumActive = r.MonoSum;

                // The decoded PCM arrives as a private copy, so the in-place processing below
                // cannot change the cache.
                float[] pcm = DecodeCache.GetCopy(r.Path, out int srcHz, out int srcCh, out string how);
                pcm = ApplyTileDsp(pcm, r, out string dspNote);
                _pcm = pcm;
                // Frame count is taken after processing, so trims and phase changes are reflected
                // in EndFrames.
                _srcTotalFrames = _pcm.Length / 2;

                Logger.Log($"[AudioEngine] Channel '{TileId}' decoded '{r.Path}' " +
                           $"(src {srcHz} Hz/{srcCh} ch → 48k/2ch float, {_srcTotalFrames / (double)MixRate:0.000}s, {_pcm.Length * 4 / 1024} KB, vol {UserVolume:0.00}, pan {PanValue:0.00}, offset {OffsetMs} ms) [{how}]" +
                           (dspNote.Length > 0 ? " DSP[" + dspNote + "]" : ""));
                Logger.Log($"[AudioEngine] DSP-FULL {TileId} Gain:{r.GainDb:+0.0;-0.0;0.0} " +
                           $"EQ({(r.EqEnabled ? "on" : "off")},LS:{r.EqLowDb:+0.0;-0.0;0.0}@{r.EqLowFreq:0}/Q{r.EqLowQ:0.00},PK:{r.EqMidDb:+0.0;-0.0;0.0}@{r.EqMidFreq:0}/Q{r.EqMidQ:0.00},HS:{r.EqHighDb:+0.0;-0.0;0.0}@{r.EqHighFreq:0}/Q{r.EqHighQ:0.00}," +
                           $"HP:{(r.HpEnabled ? $"{r.HpFreq:0}Hz/Q{r.HpQ:0.00}" : "off")},LP:{(r.LpEnabled ? $"{r.LpFreq:0}Hz/Q{r.LpQ:0.00}" : "off")}) " +
                           $"Comp({(r.CompEnabled ? $"on,thr:{r.CompThresholdDb:0.0}dB,{r.CompRatio:0.0}:1,atk:{r.CompAttackMs:0.0}ms,rel:{r.CompReleaseMs:0}ms,mk:{r.CompMakeupDb:+0.0;-0.0;0.0}dB" : "off")}) " +
                           $"Limiter:{(r.LimiterEnabled ? "on" : "off")}(drive:{r.LimiterDrive:0.00}) " +
                           $"Normalize:{(r.NormalizeEnabled ? "on" : "off")}(target:{r.NormalizeTargetPeak:0.00}) " +
                           $"HR:{r.TileHeadroom:0.00} " +
                           $"Fade(I:{r.FadeInMs},O:{r.FadeOutMs}) " +
                           $"Trim({r.TrimStartMs},{r.TrimEndMs}) " +
                           $"Phase({(r.InvertPolarity ? "Ø" : "·")},{r.PhaseDelaySamples:+0.00;-0.00}smp) " +
                           $"MonoSum:{(r.MonoSum ? "on" : "off")}");
            }

            /// <summary>
            /// Applies trim, polarity, phase delay, normalize, gain, EQ/HP/LP,
            /// compressor, limiter, tile headroom and fades to the decoded PCM.
            /// On failure the audio processed so far is kept.
            /// </summary>
            private static float[] ApplyTileDsp(float[] pcm, TrackRequest r, out string note)
            {
                // Stages run in a set order: trim, polarity, phase delay, normalize, gain,
                // filters, compressor, limiter, tile headroom, fades. Most stages modify the array
                // in place, while trim and phase delay replace it. An exception stops the chain
                // but returns the array as it stands, with the earlier stages already applied.
                var notes = new List<string>();
                try
                {
                    int trimStart = Math.Max(0, r.TrimStartMs);
                    // TrimEndMs is taken as an absolute value, so −250 and 250 both cut 250 ms
                    // (12000 frames) from the end.
                    int trimEnd = Math.Abs(r.TrimEndMs);
                    if (trimStart > 0 || trimEnd > 0)
                    {
                        long from = MsToFrames(trimStart) * 2;
                        long to = pcm.Length - MsToFrames(trimEnd) * 2;
                        // Trims longer than the file produce an empty array, and the channel then
                        // contributes only its offset silence.
                        if (from >= pcm.Length || to <= from)
                        {
                            pcm = Array.Empty<float>();
                            notes.Add($"trim {trimStart}/{trimEnd}ms CONSUMES the file → silence");
                        }
                        else
                        {
                            var trimmed = new float[to - from];
                            Array.Copy(pcm, from, trimmed, 0L, trimmed.Length);
                            pcm = trimmed;
                            notes.Add($"trim {trimStart}/{trimEnd}ms");
                        }
                    }

                    if (r.InvertPolarity && pcm.Length != 0)
                    {
                        for (int i = 0; i < pcm.Length; i++) pcm[i] = -pcm[i];
                        notes.Add("polarity Ø");
                    }

                    // Fractional delay runs only for shifts larger than 0.0001 samples and for at
                    // least one frame.
                    if (Math.Abs(r.PhaseDelaySamples) > 0.0001 && pcm.Length >= 2)
                    {
                        pcm = FractionalDelayStereo(pcm, r.PhaseDelaySamples);
                        notes.Add($"phaseΔ {r.PhaseDelaySamples:+0.00;-0.00}smp");
                    }

                    // Normalize scales the whole file to the target peak, clamped to 0.05..1; a
                    // peak of 0.45 with target 0.9 is multiplied by 2. Near-silent files (peak ≤
                    // 0.0001) are left as they are.
                    if (r.NormalizeEnabled && pcm.Length != 0)
                    {
                        float peak = 0f;
                        for (int i = 0; i < pcm.Length; i++)
                        {
                            float a = Math.Abs(pcm[i]);
                            if (a > peak) peak = a;
                        }
                        if (peak > 0.0001f)
                        {
                            float target = Math.Clamp(r.NormalizeTargetPeak, 0.05f, 1f);
                            float scale = target / peak;
                            for (int i = 0; i < pcm.Length; i++) pcm[i] *= scale;
                            notes.Add($"norm→{target:0.00} (×{scale:0.00})");
                        }
                    }

                    // Gain is clamped to ±24 dB; +6 dB is a factor of about 1.995.
                    float gainDb = Math.Clamp(r.GainDb, -24f, 24f);
                    if (Math.Abs(gainDb) > 0.001f)
                    {
                        float g = (float)Math.Pow(10d, gainDb / 20d);
                        for (int i = 0; i < pcm.Length; i++) pcm[i] *= g;
                        notes.Add($"gain {gainDb:+0.0;-0.0}dB");
                    }

                    bool anyBand = Math.Abs(r.EqLowDb) > 0.01f || Math.Abs(r.EqMidDb) > 0.01f || Math.Abs(r.EqHighDb) > 0.01f;
                    // Filters run only when EQ is enabled and at least one band is non-flat or a
                    // pass filter is on, so HP and LP are ignored while EQ is off. The chain order
                    // per channel is HP, low shelf, peak, high shelf, LP, with separate filter
                    // state for left and right.
                    if (r.EqEnabled && (anyBand || r.HpEnabled || r.LpEnabled) && pcm.Length != 0)
                    {
                        float lowFreq = Math.Clamp(r.EqLowFreq, 40f, 1000f);
                        float lowQ = Math.Clamp(r.EqLowQ, 0.3f, 1.5f);
                        float midFreq = Math.Clamp(r.EqMidFreq, 100f, 8000f);
                        float midQ = Math.Clamp(r.EqMidQ, 0.3f, 10f);
                        float highFreq = Math.Clamp(r.EqHighFreq, 1000f, 16000f);
                        float highQ = Math.Clamp(r.EqHighQ, 0.3f, 1.5f);
                        float hpFreq = Math.Clamp(r.HpFreq, 20f, 1000f);
                        float hpQ = Math.Clamp(r.HpQ, 0.5f, 2f);
                        float lpFreq = Math.Clamp(r.LpFreq, 1000f, 20000f);
                        float lpQ = Math.Clamp(r.LpQ, 0.5f, 2f);

                        var left = new List<Biquad>(5);
                        var right = new List<Biquad>(5);
                        if (r.HpEnabled)
                        {
                            left.Add(Biquad.HighPass(MixRate, hpFreq, hpQ));
                            right.Add(Biquad.HighPass(MixRate, hpFreq, hpQ));
                        }
                        if (Math.Abs(r.EqLowDb) > 0.01f)
                        {
                            left.Add(Biquad.LowShelfQ(MixRate, lowFreq, lowQ, r.EqLowDb));
                            right.Add(Biquad.LowShelfQ(MixRate, lowFreq, lowQ, r.EqLowDb));
                        }
                        if (Math.Abs(r.EqMidDb) > 0.01f)
                        {
                            left.Add(Biquad.Peaking(MixRate, midFreq, midQ, r.EqMidDb));
                            right.Add(Biquad.Peaking(MixRate, midFreq, midQ, r.EqMidDb));
                        }
                        if (Math.Abs(r.EqHighDb) > 0.01f)
                        {
                            left.Add(Biquad.HighShelfQ(MixRate, highFreq, highQ, r.EqHighDb));
                            right.Add(Biquad.HighShelfQ(MixRate, highFreq, highQ, r.EqHighDb));
                        }
                        if (r.LpEnabled)
                        {
                            left.Add(Biquad.LowPass(MixRate, lpFreq, lpQ));
                            right.Add(Biquad.LowPass(MixRate, lpFreq, lpQ));
                        }

                        // Uses arrays rather than the lists because chainL[f].Process mutates the
                        // struct in its array slot, which keeps filter state between samples.
                        // Calling it on a List element would work on a copy and reset the state
                        // every sample.
                        Biquad[] chainL = left.ToArray();
                        Biquad[] chainR = right.ToArray();
                        for (int i = 0; i + 1 < pcm.Length; i += 2)
                        {
                            float l = pcm[i];
                            float rr = pcm[i + 1];
                            for (int f = 0; f < chainL.Length; f++)
                            {
                                l = chainL[f].Process(l);
                                rr = chainR[f].Process(rr);
                            }
                            pcm[i] = l;
                            pcm[i + 1] = rr;
                        }
                        notes.Add($"eq {r.EqLowDb:+0.0;-0.0}@{lowFreq:0}/{r.EqMidDb:+0.0;-0.0}@{midFreq:0}(Q{midQ:0.00})/{r.EqHighDb:+0.0;-0.0}@{highFreq:0}dB" +
                                  (r.HpEnabled ? $", hp {hpFreq:0}Hz(Q{hpQ:0.00})" : "") +
                                  (r.LpEnabled ? $", lp {lpFreq:0}Hz(Q{lpQ:0.00})" : ""));
                    }

                    // Stereo-linked feed-forward compressor. The detector follows max(|L|,|R|)
                    // with separate attack and release one-pole coefficients, and both sides get
                    // the same gain. A ratio at or below 1.001 disables it.
                    if (r.CompEnabled && r.CompRatio > 1.001f && pcm.Length != 0)
                    {
                        float threshold = Math.Clamp(r.CompThresholdDb, -60f, 0f);
                        float ratio = Math.Clamp(r.CompRatio, 1f, 20f);
                        float attackMs = Math.Clamp(r.CompAttackMs, 0.1f, 200f);
                        float releaseMs = Math.Clamp(r.CompReleaseMs, 5f, 2000f);
                        float makeupDb = Math.Clamp(r.CompMakeupDb, 0f, 24f);
                        double attack = Math.Exp(-1d / (attackMs / 1000d * MixRate));
                        double release = Math.Exp(-1d / (releaseMs / 1000d * MixRate));
                        double slope = 1d - 1d / ratio;
                        float makeup = (float)Math.Pow(10d, makeupDb / 20d);
                        double env = 0d;
                        for (int i = 0; i + 1 < pcm.Length; i += 2)
                        {
                            float l = pcm[i];
                            float rr = pcm[i + 1];
                            double level = Math.Max(Math.Abs(l), Math.Abs(rr));
                            env = level > env ? attack * env + (1d - attack) * level : release * env + (1d - release) * level;
                            double over = 20d * Math.Log10(Math.Max(env, 1e-06)) - threshold;
                            // Gain reduction above threshold is over × (1 − 1/ratio) dB; with
                            // threshold −18 dB, ratio 2 and the envelope at −6 dB, that is 12 dB
                            // over and 6 dB of reduction. Makeup is applied to every sample,
                            // reduced or not.
                            float g = over > 0d ? (float)Math.Pow(10d, -over * slope / 20d) * makeup : makeup;
                            pcm[i] = l * g;
                            pcm[i + 1] = rr * g;
                        }
                        notes.Add($"comp thr {threshold:0.0}dB {ratio:0.0}:1 atk {attackMs:0.0}ms rel {releaseMs:0}ms mk {makeupDb:+0.0;-0.0;0.0}dB");
                    }

                    // Soft limiter tanh(x·drive)/tanh(drive), which maps ±1 to ±1. A drive within
                    // 0.001 of 1 skips the stage even when enabled, and TrackRequest defaults to
                    // exactly that.
                    if (r.LimiterEnabled && Math.Abs(r.LimiterDrive - 1f) > 0.001f)
                    {
                        float drive = Math.Clamp(r.LimiterDrive, 0.05f, 4f);
                        float norm = (float)Math.Tanh(drive);
                        for (int i = 0; i < pcm.Length; i++) pcm[i] = (float)Math.Tanh(pcm[i] * drive) / norm;
                        notes.Add($"lim drive {drive:0.00}");
                    }

                    if (Math.Abs(r.TileHeadroom - DefaultHeadroom) > 0.001f)
                    {
                        // Tile headroom is relative to DefaultHeadroom, because playback later
                        // multiplies by the engine headroom; a tile value of 0.5 scales by 0.5 /
                        // 0.71 ≈ 0.70.
                        float scale = Math.Clamp(r.TileHeadroom, 0.05f, 1f) / DefaultHeadroom;
                        for (int i = 0; i < pcm.Length; i++) pcm[i] *= scale;
                        notes.Add($"tileHR {r.TileHeadroom:0.00} (×{scale:0.00})");
                    }

                    long frames = pcm.Length / 2;
                    // Fades are clamped to the file length. On a file shorter than both fades, the
                    // ramps overlap and multiply.
                    long fadeIn = Math.Min(frames, MsToFrames(Math.Max(0, r.FadeInMs)));
                    long fadeOut = Math.Min(frames, MsToFrames(Math.Max(0, r.FadeOutMs)));
                    if (fadeIn > 0)
                    {
                        for (long i = 0; i < fadeIn; i++)
                        {
                            // Linear ramp from 0 at the first frame; a 100 ms fade-in (4800
                            // frames) reaches 4799/4800 at its last frame.
                            float g = (float)i / fadeIn;
                            pcm[i * 2] *= g;
                            pcm[i * 2 + 1] *= g;
                        }
                        notes.Add($"fadeIn {r.FadeInMs}ms");
                    }
                    if (fadeOut > 0)
                    {
                        for (long i = 0; i < fadeOut; i++)
                        {
                            float g = (float)i / fadeOut;
                            // The fade-out walks backwards from the last frame, whose gain is 0.
                            long idx = (frames - 1 - i) * 2;
                            pcm[idx] *= g;
                            pcm[idx + 1] *= g;
                        }
                        notes.Add($"fadeOut {r.FadeOutMs}ms");
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log("[AudioEngine] ApplyTileDsp failed (raw audio kept): " + ex.Message);
                }
                note = string.Join(", ", notes);
                return pcm;
            }

            /// <summary>Decodes a file completely to 48 kHz stereo float.</summary>
            internal static float[] DecodeAll(string path, out int srcHz, out int srcCh, out string how)
            {
                // There are three paths. 48 kHz stereo is read directly, 48 kHz mono is duplicated
                // to stereo, and anything else goes through the Media Foundation resampler to 48
                // kHz stereo float. The how string names the path for the logs.
                using (var reader = new AudioFileReader(FENVETIA.Core.Security.MediaVault.PlainPath(path)))
                {
                    srcHz = reader.WaveFormat.SampleRate;
                    srcCh = reader.WaveFormat.Channels;
                    ISampleProvider source;
                    MediaFoundationResampler? resampler = null;
                    bool needRate = srcHz != MixRate;
                    bool needChannels = srcCh != 2;
                    if (!needRate && !needChannels)
                    {
                        source = reader;
                        how = "direct";
                    }
                    else if (!needRate && srcCh == 1)
                    {
                        source = new MonoToStereoSampleProvider(reader);
                        how = "mono→stereo";
                    }
                    else
                    {
                        var fmt = WaveFormat.CreateIeeeFloatWaveFormat(MixRate, MixChannels);
                        resampler = new MediaFoundationResampler(reader, fmt) { ResamplerQuality = 60 };
                        source = resampler.ToSampleProvider();
                        how = $"MFResample {srcHz}→48k, {srcCh}→2ch";
                    }

                    try
                    {
                        // Pre-sizes the output from the source frame count scaled to 48 kHz, times
                        // two channels, plus 96000 spare samples, clamped to 96000..1073741823.
                        // For 441000 frames at 44.1 kHz this gives 480000 × 2 + 96000 = 1056000
                        // samples.
                        long srcFrames = reader.WaveFormat.BlockAlign > 0 ? reader.Length / reader.WaveFormat.BlockAlign : 0;
                        long estimate = (long)Math.Ceiling(srcFrames * (double)MixRate / Math.Max(1, srcHz)) * 2 + 96000;
                        var pcm = new float[(int)Math.Clamp(estimate, 96000L, 1073741823L)];
                        var chunk = new float[96000];
                        int filled = 0;
                        int got;
                        while ((got = source.Read(chunk, 0, chunk.Length)) > 0)
                        {
                            // Grows by at least 1.5× when the estimate was too small, capped at
                            // the same maximum. The final resize trims the array to the samples
                            // actually read.
                            if (filled + got > pcm.Length)
                                Array.Resize(ref pcm, (int)Math.Min(1073741823L, Math.Max(pcm.Length * 3L / 2L, filled + got)));
                            Array.Copy(chunk, 0, pcm, filled, got);
                            filled += got;
                        }
                        if (filled != pcm.Length) Array.Resize(ref pcm, filled);
                        return pcm;
                    }
                    finally
                    {
                        // Only the resampler is disposed here; the reader is released by the
                        // enclosing using.
                        resampler?.Dispose();
                    }
                }
            }

            /// <summary>Logs min/max/rms, zero share and first audible sample of the first second.</summary>
            public void ProbeAndLog()
            {
                // Scans the first 48000 interleaved samples (24000 frames, 0.5 s) of the processed
                // PCM. firstAudible is a sample index, converted to ms via /2/48000; index 9600 →
                // 100 ms. Failures are only logged.
                try
                {
                    int n = Math.Min(_pcm.Length, MixRate);
                    float min = 0f;
                    float max = 0f;
                    double sumSq = 0d;
                    int zeros = 0;
                    int firstAudible = -1;
                    for (int i = 0; i < n; i++)
                    {
                        float v = _pcm[i];
                        if (v < min) min = v;
                        if (v > max) max = v;
                        sumSq += v * v;
                        if (v == 0f) zeros++;
                        else if (firstAudible < 0 && Math.Abs(v) > 0.001f) firstAudible = i;
                    }
                    float rms = n > 0 ? (float)Math.Sqrt(sumSq / n) : 0f;
                    int zeroPct = n > 0 ? zeros * 100 / n : 100;
                    string first = firstAudible < 0 ? "none in probe" : $"{firstAudible / 2d / MixRate * 1000d:0} ms";
                    Logger.Log($"[AudioEngine] PROBE '{TileId}': {n} samples, min {min:0.000}, max {max:0.000}, rms {rms:0.000}, zero {zeroPct}%, first audible {first}");
                }
                catch (Exception ex)
                {
                    Logger.Log("[AudioEngine] PROBE '" + TileId + "' FAILED: " + ex.Message);
                }
            }

            public void SetUserVolume(float v)
            {
                UserVolume = Math.Clamp(v, 0f, 1f);
            }

            public void SetPan(float p)
            {
                PanValue = Math.Clamp(p, -1f, 1f);
            }

            /// <summary>
            /// Only stores the new offset. Callers must re-seek for positions to line up, as
            /// SetTileOffsetMs does.
            /// </summary>
            public void SetOffsetMs(int offsetMs)
            {
                OffsetMs = Math.Max(0, offsetMs);
                _offsetFrames = MsToFrames(OffsetMs);
            }

            /// <summary>
            /// Position is in mix frames. Clearing _serveNext keeps the seek from being counted as
            /// a serve discontinuity.
            /// </summary>
            public void SeekToFrame(long transportFrames)
            {
                _posFrames = Math.Max(0, transportFrames);
                _serveNext = -1;
            }

            /// <summary>
            /// Fills <paramref name="count"/> samples at the current transport
            /// position (silence before the offset, after the end or when dead).
            /// </summary>
            public int Read(float[] buffer, int offset, int count)
            {
                // Always returns the even-rounded count, padding with silence before the offset,
                // past the end and after MarkDead. The position always advances by the frames
                // returned, so the channel stays aligned with the transport.
                count -= count % 2;
                int done = 0;
                if (_serveNext >= 0 && _posFrames != _serveNext) _serveDiscont++;

                // Gains are computed once per call from Audible, UserVolume, Headroom and pan with
                // an equal-power law. Pan 0 gives cos(π/4) = sin(π/4) ≈ 0.707 per side; pan −1
                // gives left 1 and right 0. Volume 0.8 with headroom 0.71 at pan 0 yields about
                // 0.40 per side.
                float level = (Audible ? UserVolume : 0f) * Headroom;
                double panPos = (PanValue + 1d) * 0.5;
                float gainL = level * (float)Math.Cos(panPos * Math.PI / 2d);
                float gainR = level * (float)Math.Sin(panPos * Math.PI / 2d);
                bool monoSum = MonoSumActive;

                while (done < count)
                {
                    if (_dead)
                    {
                        Array.Clear(buffer, offset + done, count - done);
                        _posFrames += (count - done) / 2;
                        done = count;
                    }
                    else if (_posFrames < _offsetFrames)
                    {
                        // Before the offset, zeros are written for at most the frames still to go,
                        // and the loop then continues with source audio in the same call.
                        long frames = Math.Min(_offsetFrames - _posFrames, (count - done) / 2);
                        int samples = (int)frames * 2;
                        Array.Clear(buffer, offset + done, samples);
                        done += samples;
                        _posFrames += frames;
                    }
                    else
                    {
                        long srcFrame = _posFrames - _offsetFrames;
                        if (srcFrame >= _srcTotalFrames)
                        {
                            int rest = count - done;
                            Array.Clear(buffer, offset + done, rest);
                            done += rest;
                            _posFrames += rest / 2;
                        }
                        else
                        {
                            long available = _srcTotalFrames - srcFrame;
                            int wanted = (count - done) / 2;
                            int frames = (int)Math.Min(available, wanted);
                            long src = srcFrame * 2;
                            int dst = offset + done;
                            // The source hash covers the processed PCM before mono sum and gains
                            // are applied.
                            bool hashing = TapHashActive;
                            ulong hash = SrcHash;
                            for (int i = 0; i < frames; i++)
                            {
                                float l = _pcm[src++];
                                float r = _pcm[src++];
                                if (hashing)
                                {
                                    hash = FnvFloat(hash, l);
                                    hash = FnvFloat(hash, r);
                                }
                                // Mono sum replaces both sides with their average before the pan
                                // gains, so a hard-left pan of a mono-summed tile carries the full
                                // average on the left.
                                if (monoSum) r = l = (l + r) * 0.5f;
                                buffer[dst++] = l * gainL;
                                buffer[dst++] = r * gainR;
                            }
                            if (hashing)
                            {
                                SrcHash = hash;
                                SrcHashSamples += frames * 2;
                            }
                            done += frames * 2;
                            _posFrames += frames;
                        }
                    }
                }
                _serveNext = _posFrames;
                return count;
            }

            /// <summary>
            /// Converts to whole frames, truncated, computed in long: 1 ms → 48 frames, 1500 ms →
            /// 72000.
            /// </summary>
            private static long MsToFrames(int ms) => ms * (long)MixRate / 1000;

            /// <summary>Windowed-sinc (Lanczos) fractional delay of an interleaved stereo buffer.</summary>
            private static float[] FractionalDelayStereo(float[] pcm, double delaySamples)
            {
                // Each output frame i interpolates the input at i − delay, so a positive delay
                // moves audio later and a negative one earlier; input outside the buffer counts as
                // 0. A whole-number delay such as 2 reduces to a plain shift, because the Lanczos
                // weights at the other integer offsets are zero up to rounding, and the first two
                // output frames become silent.
                int frames = pcm.Length / 2;
                if (frames <= 0) return pcm;
                var result = new float[pcm.Length];
                for (int i = 0; i < frames; i++)
                {
                    double t = i - delaySamples;
                    int baseIdx = (int)Math.Floor(t);
                    double frac = t - baseIdx;
                    float l = 0f;
                    float r = 0f;
                    for (int k = -(PhaseLanczosA - 1); k <= PhaseLanczosA; k++)
                    {
                        int idx = baseIdx + k;
                        if (idx >= 0 && idx < frames)
                        {
                            double w = Lanczos(frac - k, PhaseLanczosA);
                            l += (float)(pcm[idx * 2] * w);
                            r += (float)(pcm[idx * 2 + 1] * w);
                        }
                    }
                    result[i * 2] = l;
                    result[i * 2 + 1] = r;
                }
                return result;
            }

            /// <summary>
            /// Computes sinc(x)·sinc(x/a), written as a·sin(πx)·sin(πx/a)/(πx)²; it returns 1 at x
            /// = 0 and 0 outside (−a, a).
            /// </summary>
            private static double Lanczos(double x, int a)
            {
                if (x == 0d) return 1d;
                if (x <= -a || x >= a) return 0d;
                double px = Math.PI * x;
                return a * Math.Sin(px) * Math.Sin(px / a) / (px * px);
            }

            public void Dispose()
            {
            }

            /// <summary>RBJ-cookbook biquad (transposed direct form II).</summary>
            private struct Biquad
            {
                /// <summary>
                /// _z1 and _z2 are the state of the transposed direct form II; the coefficients are
                /// stored already divided by a0.
                /// </summary>
                private float _b0;
                private float _b1;
                private float _b2;
                private float _a1;
                private float _a2;
                private float _z1;
                private float _z2;

                public float Process(float x)
                {
                    // For one sample, y is b0·x plus the first state, and then both states are
                    // updated from x and y.
                    float y = _b0 * x + _z1;
                    _z1 = _b1 * x - _a1 * y + _z2;
                    _z2 = _b2 * x - _a2 * y;
                    return y;
                }

                private static Biquad FromCoeffs(double b0, double b1, double b2, double a0, double a1, double a2)
                {
                    return new Biquad
                    {
                        _b0 = (float)(b0 / a0),
                        _b1 = (float)(b1 / a0),
                        _b2 = (float)(b2 / a0),
                        _a1 = (float)(a1 / a0),
                        _a2 = (float)(a2 / a0)
                    };
                }

                /// <summary>
                /// LowShelf and HighShelf hold the shelf slope at 1; ApplyTileDsp builds its
                /// shelves with the Q variants.
                /// </summary>
                public static Biquad LowShelf(int rate, float fc, float gainDb)
                {
                    double a = Math.Pow(10d, gainDb / 40d);
                    double w0 = 2d * Math.PI * fc / rate;
                    double cos = Math.Cos(w0);
                    double sin = Math.Sin(w0);
                    double shelf = 1d;
                    double alpha = sin / 2d * Math.Sqrt((a + 1d / a) * (1d / shelf - 1d) + 2d);
                    double k = 2d * Math.Sqrt(a) * alpha;
                    return FromCoeffs(a * (a + 1d - (a - 1d) * cos + k), 2d * a * (a - 1d - (a + 1d) * cos), a * (a + 1d - (a - 1d) * cos - k),
                                      a + 1d + (a - 1d) * cos + k, -2d * (a - 1d + (a + 1d) * cos), a + 1d + (a - 1d) * cos - k);
                }

                public static Biquad HighShelf(int rate, float fc, float gainDb)
                {
                    double a = Math.Pow(10d, gainDb / 40d);
                    double w0 = 2d * Math.PI * fc / rate;
                    double cos = Math.Cos(w0);
                    double sin = Math.Sin(w0);
                    double shelf = 1d;
                    double alpha = sin / 2d * Math.Sqrt((a + 1d / a) * (1d / shelf - 1d) + 2d);
                    double k = 2d * Math.Sqrt(a) * alpha;
                    return FromCoeffs(a * (a + 1d + (a - 1d) * cos + k), -2d * a * (a - 1d + (a + 1d) * cos), a * (a + 1d + (a - 1d) * cos - k),
                                      a + 1d - (a - 1d) * cos + k, 2d * (a - 1d - (a + 1d) * cos), a + 1d - (a - 1d) * cos - k);
                }

                public static Biquad Peaking(int rate, float fc, float q, float gainDb)
                {
                    // A = 10^(gain/40), so a +6 dB peak gives A ≈ 1.41; alpha = sin(w0)/(2Q) sets
                    // the bandwidth.
                    double a = Math.Pow(10d, gainDb / 40d);
                    double w0 = 2d * Math.PI * fc / rate;
                    double cos = Math.Cos(w0);
                    double alpha = Math.Sin(w0) / (2f * q);
                    return FromCoeffs(1d + alpha * a, -2d * cos, 1d - alpha * a, 1d + alpha / a, -2d * cos, 1d - alpha / a);
                }

                /// <summary>
                /// Shelf whose alpha comes from Q; at 200 Hz and 48 kHz, w0 ≈ 0.0262 rad.
                /// </summary>
                public static Biquad LowShelfQ(int rate, float fc, float q, float gainDb)
                {
                    double a = Math.Pow(10d, gainDb / 40d);
                    double w0 = 2d * Math.PI * fc / rate;
                    double cos = Math.Cos(w0);
                    double alpha = Math.Sin(w0) / (2f * q);
                    double k = 2d * Math.Sqrt(a) * alpha;
                    return FromCoeffs(a * (a + 1d - (a - 1d) * cos + k), 2d * a * (a - 1d - (a + 1d) * cos), a * (a + 1d - (a - 1d) * cos - k),
                                      a + 1d + (a - 1d) * cos + k, -2d * (a - 1d + (a + 1d) * cos), a + 1d + (a - 1d) * cos - k);
                }

                public static Biquad HighShelfQ(int rate, float fc, float q, float gainDb)
                {
                    double a = Math.Pow(10d, gainDb / 40d);
                    double w0 = 2d * Math.PI * fc / rate;
                    double cos = Math.Cos(w0);
                    double alpha = Math.Sin(w0) / (2f * q);
                    double k = 2d * Math.Sqrt(a) * alpha;
                    return FromCoeffs(a * (a + 1d + (a - 1d) * cos + k), -2d * a * (a - 1d + (a + 1d) * cos), a * (a + 1d + (a - 1d) * cos - k),
                                      a + 1d - (a - 1d) * cos + k, 2d * (a - 1d - (a + 1d) * cos), a + 1d - (a - 1d) * cos - k);
                }

                /// <summary>
                /// Second-order high-pass; with Q 0.7071 the response is Butterworth.
                /// </summary>
                public static Biquad HighPass(int rate, float fc, float q)
                {
                    double w0 = 2d * Math.PI * fc / rate;
                    double cos = Math.Cos(w0);
                    double alpha = Math.Sin(w0) / (2f * q);
                    return FromCoeffs((1d + cos) / 2d, -(1d + cos), (1d + cos) / 2d, 1d + alpha, -2d * cos, 1d - alpha);
                }

                public static Biquad LowPass(int rate, float fc, float q)
                {
                    double w0 = 2d * Math.PI * fc / rate;
                    double cos = Math.Cos(w0);
                    double alpha = Math.Sin(w0) / (2f * q);
                    return FromCoeffs((1d - cos) / 2d, 1d - cos, (1d - cos) / 2d, 1d + alpha, -2d * cos, 1d - alpha);
                }
            }
        }

        /// <summary>
        /// Describes one tile: its path, its placement, the live mix controls and the processing
        /// settings ApplyTileDsp reads at decode time. Changing processing fields requires a new
        /// channel; only volume, pan, mute, solo, offset and mono sum can be pushed to a loaded
        /// channel.
        /// </summary>
        public sealed class TrackRequest
        {
            public string TileId { get; set; }
            public TrackKind Kind { get; set; }
            public string Path { get; set; }
            public float Volume { get; set; } = 1f;
            public float Pan { get; set; }
            public bool Mute { get; set; }
            public bool Solo { get; set; }
            public int StartOffsetMs { get; set; }

            public float GainDb { get; set; }
            /// <summary>
            /// The defaults are neutral: TileHeadroom equal to DefaultHeadroom skips scaling, and
            /// LimiterEnabled with drive 1 skips the limiter stage.
            /// </summary>
            public float TileHeadroom { get; set; } = DefaultHeadroom;
            public bool LimiterEnabled { get; set; } = true;
            public float LimiterDrive { get; set; } = 1f;
            public bool NormalizeEnabled { get; set; }
            public float NormalizeTargetPeak { get; set; } = 0.9f;
            public int FadeInMs { get; set; }
            public int FadeOutMs { get; set; }
            public int TrimStartMs { get; set; }
            public int TrimEndMs { get; set; }

            public bool EqEnabled { get; set; }
            public float EqLowDb { get; set; }
            public float EqLowFreq { get; set; } = 200f;
            public float EqLowQ { get; set; } = 0.7071f;
            public float EqMidDb { get; set; }
            public float EqMidFreq { get; set; } = 1000f;
            public float EqMidQ { get; set; } = 0.8f;
            public float EqHighDb { get; set; }
            public float EqHighFreq { get; set; } = 4000f;
            public float EqHighQ { get; set; } = 0.7071f;
            public bool HpEnabled { get; set; }
            public float HpFreq { get; set; } = 80f;
            public float HpQ { get; set; } = 0.7071f;
            public bool LpEnabled { get; set; }
            public float LpFreq { get; set; } = 12000f;
            public float LpQ { get; set; } = 0.7071f;

            public bool CompEnabled { get; set; }
            public float CompThresholdDb { get; set; } = -18f;
            public float CompRatio { get; set; } = 2f;
            public float CompAttackMs { get; set; } = 10f;
            public float CompReleaseMs { get; set; } = 120f;
            public float CompMakeupDb { get; set; }

            public bool InvertPolarity { get; set; }
            public double PhaseDelaySamples { get; set; }
            public bool MonoSum { get; set; }

            public TrackRequest()
            {
                TileId = "";
                Path = "";
            }
        }

        /// <summary>
        /// Chooses which device StartFreshDevice creates.
        /// </summary>
        public enum OutputBackendKind
        {
            WaveOut = 0,
            Wasapi = 1,
        }

        public enum TrackKind
        {
            WavOrMp3 = 0,
        }
    }
}
