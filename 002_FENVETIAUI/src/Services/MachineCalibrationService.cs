        using System;
        using System.Diagnostics;
        using System.IO;
        using System.Text.Json;
        using System.Threading;
        using FENVETIA.Core.Config;
        using FENVETIA.Core.Utils;

namespace FENVETIA.UI.Services
{
    /// <summary>One-shot machine benchmark result, stored as <c>machine_profile.json</c> in the data
    /// folder. Measures raw sustained DSP throughput and maps it to a rating (High/Medium/Low) from which
    /// the default Studio mode is derived.</summary>
    public static class MachineCalibrationService
    {
        /// <summary>
        /// Benchmark results are stored here so the JIT cannot drop the loops, and volatile keeps
        /// every store.
        /// </summary>
        private static volatile float _sink;

        private static string ProfilePath => Path.Combine(DataRoot.Path, "machine_profile.json");

        /// <summary>True once a benchmark result has been saved.</summary>
        public static bool IsCalibrated => File.Exists(ProfilePath);

        /// <summary>Previously saved result, or null if the machine has never been benchmarked.</summary>
        public static MachineProfile? Load()
        {
            try
            {
                if (!File.Exists(ProfilePath)) return null;
                // A corrupt or unreadable file also yields null, while IsCalibrated still reports
                // true because the file exists.
                return JsonSerializer.Deserialize<MachineProfile>(File.ReadAllText(ProfilePath));
            }
            catch { return null; }
        }

        /// <summary>Runs the benchmark on a background thread (a few hundred ms of busy work) so the UI
        /// never stalls, saves the result, and invokes <paramref name="onDone"/> (may be null) on that
        /// same background thread when finished.</summary>
        public static void RunCalibrationAsync(Action<MachineProfile>? onDone = null)
        {
            // A dedicated background thread keeps the busy loop off the UI and does not keep the
            // process alive at exit.
            new Thread(() =>
            {
                MachineProfile profile;
                try { profile = RunBenchmark(); }
                catch (Exception ex)
                {
                    Logger.Log($"[Calibration] benchmark failed: {ex.Message} — defaulting to Medium/Static");
                    // A failed run still saves a Medium/Static profile, so IsCalibrated becomes
                    // true either way.
                    profile = new MachineProfile();
                }
                profile.CalibratedUtc = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");
                SaveProfile(profile);
                Logger.Log($"[Calibration] rating={profile.Rating} dsp={profile.DspMegaSamplesPerSec:0.0} MSa/s " +
                           $"cores={profile.LogicalProcessors} ram={profile.TotalMemoryGb:0.0} GB → Studio default {profile.DefaultStudioMode}");
                // Exceptions from onDone are swallowed, because on this thread they would end the
                // process.
                try { onDone?.Invoke(profile); } catch { }
            })
            { IsBackground = true, Priority = ThreadPriority.BelowNormal, Name = "FENVETIA-Calibration" }.Start();
        }

        /// <summary>Atomically writes the profile (temp file then move) so a crash mid-write can never
        /// leave a half-written file that fails to deserialize next startup.</summary>
        private static void SaveProfile(MachineProfile p)
        {
            try
            {
                // A leftover .tmp from an interrupted save is simply overwritten.
                string tmp = ProfilePath + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(p, new JsonSerializerOptions { WriteIndented = true }));
                // File.Replace needs an existing target, hence Move on the first save.
                if (File.Exists(ProfilePath)) File.Replace(tmp, ProfilePath, null); else File.Move(tmp, ProfilePath);
            }
            catch (Exception ex) { Logger.Log($"[Calibration] profile save failed: {ex.Message}"); }
        }

        /// <summary>Diagnostic only. Saves the maximum simultaneous dratano channel count; it is never
        /// enforced or shown to the user.</summary>
        public static void RunChannelCountAsync(Action<int>? onDone = null)
        {
            new Thread(() =>
            {
                int count = 0;
                try { count = MeasureMaxChannels(); }
                catch (Exception ex) { Logger.Log($"[ChanDiag] benchmark failed: {ex.Message}"); }
                // Zero means the measurement failed. Nothing is saved then, but onDone still
                // receives 0.
                if (count > 0)
                {
                    // Load-modify-save keeps the calibration fields. With no profile yet, a
                    // default Medium/Static one is written, which also makes IsCalibrated true.
                    MachineProfile p = Load() ?? new MachineProfile();
                    p.MaxSimultaneousChannels = count;
                    p.ChannelDiagUtc = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");
                    SaveProfile(p);
                    Logger.Log($"[ChanDiag] max simultaneous channels = {count} (100 ms callback, 50% budget) — report only, nothing enforced; saved to machine_profile.json");
                }
                try { onDone?.Invoke(count); } catch { }
            })
            { IsBackground = true, Priority = ThreadPriority.BelowNormal, Name = "FENVETIA-ChanDiag" }.Start();
        }

        /// <summary>Times the mix of a number of stereo channels (4800 frames = 100 ms at 48 k) with a
        /// per-channel gain and a soft clip, and searches for the largest channel count that stays within
        /// 50 ms. Returns 4096 if the knee was not found below that, or 1 if one channel alone already
        /// misses the budget.</summary>
        static int MeasureMaxChannels()
        {
            const int frames = 4800;
            // Interleaved stereo, so 4800 frames take 9,600 floats. Every channel mixes this same
            // source.
            var src = new float[frames * 2];
            for (int i = 0; i < src.Length; i++) src[i] = (float)Math.Sin(i * 0.013);
            var mix = new float[frames * 2];

            double MixOnce(int ch)
            {
                var sw = System.Diagnostics.Stopwatch.StartNew();
                Array.Clear(mix, 0, mix.Length);
                for (int c = 0; c < ch; c++)
                {
                    // left/right gain of each channel
                    float gl = 0.7f + (c & 1) * 0.01f, gr = 0.7f - (c & 1) * 0.01f;
                    int off = 0;
                    for (int f = 0; f < frames; f++)
                    {
                        mix[off]     += src[off]     * gl;
                        mix[off + 1] += src[off + 1] * gr;
                        off += 2;
                    }
                }
                for (int i = 0; i < mix.Length; i++)
                    mix[i] = (float)Math.Tanh(mix[i] * 0.71f);       // output gain + soft clip
                // a single float store is executed by the CPU whatever its value, but the JIT cannot know
                // that, so unlike reading any element of mix it cannot move or drop the mixing work.
                _sink = mix[0];
                sw.Stop();
                return sw.Elapsed.TotalMilliseconds;
            }

            // min of three warm runs: system noise is never faster than the work itself, always slower
            double Timed(int ch)
            {
                // The three swaps sort a, b and c, so b is the middle of the three runs.
                double a = MixOnce(ch), b = MixOnce(ch), c = MixOnce(ch);
                if (a > b) (a, b) = (b, a);
                if (b > c) (b, c) = (c, b);
                if (a > b) (a, b) = (b, a);
                return b;
            }

            const double budget = 50.0;
            MixOnce(8);                                              // JIT and cache warm-up, discarded

            int lo = 0, hi = 1;                                      // doubling search for the knee
            // hi doubles 1, 2, 4 … 4096 until a count misses 50 ms. If 64 fits and 128 misses, lo
            // is 64, hi is 128, and halving continues between them.
            while (hi <= 4096 && Timed(hi) <= budget) { lo = hi; hi *= 2; }
            if (lo == 0) return 1;                                   // not even one channel fits
            // This is reached only when 4096 itself fit, leaving hi at 8192.
            if (lo >= 4096) return 4096;                             // far above any assumption; report the ceiling
            int good = lo, bad = Math.Min(hi, 4096);
            // Invariant: good was measured within budget and bad over it. The loop ends once they
            // are adjacent.
            while (bad - good > 1)
            {
                int m = good + (bad - good) / 2;
                if (Timed(m) <= budget) good = m; else bad = m;
            }
            return good;
        }

        private static MachineProfile RunBenchmark()
        {
            const int buffers = 10, frames = 48000, channels = 2;
            // 10 × 48000 × 2 = 960,000 floats, about 3.8 MB.
            var buf = new float[buffers * frames * channels];
            for (int i = 0; i < buf.Length; i++) buf[i] = (float)Math.Sin(i * 0.01);

            ProcessOnce(buf);                                       // JIT warm-up, not timed

            // Elapsed time is checked only before each pass, so at least one timed pass always
            // runs.
            long total = 0;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            for (int r = 0; r < 6 && sw.ElapsedMilliseconds < 600; r++)  // at most 6 passes, no new pass after 600 ms
            {
                ProcessOnce(buf);
                total += buf.Length;
            }
            sw.Stop();

            // samples (per channel)/second across the whole buffer — the same unit realtime audio rates are quoted in
            double dsp = sw.Elapsed.TotalSeconds > 0 ? (total / sw.Elapsed.TotalSeconds) / 1e6 : 0;
            int cores = Environment.ProcessorCount;
            // memory available to the GC, used as an estimate of physical RAM
            double ramGb = 0;
            try { ramGb = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024.0 * 1024 * 1024); } catch { }

            // 6 passes (5,760,000 samples) in 0.12 s give 48.0, which is High before penalties. 40
            // and up is High, 15 and up Medium, anything else Low.
            int tier = dsp >= 40 ? 2 : dsp >= 15 ? 1 : 0;
            if (cores < 4) tier = Math.Max(0, tier - 1);            // penalties only lower the tier
            // Each penalty drops one tier, with Low as the floor. 50 MSa/s on 2 cores with 3 GB
            // ends at Low. A RAM reading of 0 means unknown and brings no penalty.
            if (ramGb > 0 && ramGb < 4) tier = Math.Max(0, tier - 1);

            // Only High defaults Studio to Dynamic. Medium and Low both get Static.
            return new MachineProfile
            {
                Rating = tier == 2 ? "High" : tier == 1 ? "Medium" : "Low",
                DefaultStudioMode = tier == 2 ? "Dynamic" : "Static",
                DspMegaSamplesPerSec = Math.Round(dsp, 1),
                LogicalProcessors = cores,
                TotalMemoryGb = Math.Round(ramGb, 1),
            };
        }

        private static void ProcessOnce(float[] buf)
        {
            // DSP stand-in: input gain, a biquad, tanh waveshaping and a linear fade over the buffer; the sum
            // goes to _sink so the work cannot be dropped.
            float x1 = 0f, x2 = 0f, y1 = 0f, y2 = 0f;
            // Filter state starts at zero on every call and buf is only read, so every pass does
            // identical work.
            int n = buf.Length;
            float step = 1f / n;
            float sum = 0f;
            for (int i = 0; i < n; i++)
            {
                float x = buf[i] * 1.122f;                          // input gain stage
                float y = 1.02f * x + (-1.9f) * x1 + 0.89f * x2 - (-1.9f) * y1 - 0.91f * y2;
                x2 = x1; x1 = x; y2 = y1; y1 = y;
                y = (float)Math.Tanh(y);                            // waveshaping
                y *= 1f - i * step;                                 // linear fade ramp toward buffer end
                sum += y;
            }
            _sink = sum;
        }
    }
}
