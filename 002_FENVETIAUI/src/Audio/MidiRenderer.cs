/*
 * Synthesizes MIDI note timelines into audio: each note's samples are added into float mix
 * buffers, one buffer per channel. The buffers are then scaled so the loudest sample lands at 0.89
 * of full scale and written as 16-bit stereo PCM through NAudio. Render copies one mix to both
 * channels, while RenderStereoPair mixes two timelines separately. For a ".mp3" target a temporary
 * ".render.wav" is written first, then Media Foundation encoding is tried, with a ".wav" beside
 * the target as the fallback. AddNote sends channel-9 notes to the drum voice, and all other notes
 * get a three-harmonic tone shaped by Family's per-program envelope.
 */
using System;
using System.IO;
using FENVETIA.Core.Midi;

namespace FENVETIA.UI.Audio
{
    /// <summary>
    /// Renders a <see cref="MidiProgramEditor.MidiTimeline"/> into an audio file.
    /// Each note is synthesized with a GM-family-aware harmonic voice (pure tones
    /// for flutes/sines, rich spectra for brass/pipes, noise bursts for percussion)
    /// with an ADSR envelope, then all notes are mixed, normalized and written as
    /// 16-bit PCM WAV (optionally MP3, graceful if the MF encoder is unavailable).
    /// </summary>
    public static class MidiRenderer
    {
        /// <summary>
        /// All sample indices and times below use this rate, so changing it changes buffer sizes
        /// but not note timing.
        /// </summary>
        private const int SampleRate = 44100;
        /// <summary>
        /// Caps the buffer length: 1800 s × 44100 = 79,380,000 floats per channel.
        /// </summary>
        private const double MaxSeconds = 1800.0;

        public static string Render(
            MidiProgramEditor.MidiTimeline timeline, string outPath)
        {
            try
            {
                // Adds a 1.5 s tail so release phases after the last note are not cut off; a 10 s
                // timeline gives 11.5 s, or 507,150 samples.
                double seconds = Math.Min(MaxSeconds,
                    timeline.Stats.Length.TotalSeconds + 1.5);
                // An empty or very short timeline still yields a half-second silent file instead
                // of a zero-length buffer.
                if (seconds < 0.5) seconds = 0.5;
                var mixL = new float[(int)(seconds * SampleRate)];

                foreach (var n in timeline.Notes)
                    AddNote(mixL, n);

                // Starting above zero avoids dividing by zero on silence; all-zero samples then
                // stay zero despite the huge factor.
                float peak = 1e-6f;
                for (int i = 0; i < mixL.Length; i++)
                    if (Math.Abs(mixL[i]) > peak) peak = Math.Abs(mixL[i]);
                // Example: a peak of 0.44 gives norm ≈ 2.02, so the loudest sample is written as
                // about 0.89 × 32767 ≈ 29162.
                float norm = 0.89f / peak;

                bool wantMp3 = outPath.EndsWith(".mp3",
                    StringComparison.OrdinalIgnoreCase);
                // For "song.mp3" the intermediate file is "song.render.wav", so the requested path
                // is left free for the encoder.
                string wavPath = wantMp3
                    ? Path.ChangeExtension(outPath, ".render.wav") : outPath;

                // The format is stereo although there is one mix; each sample is duplicated into
                // the right channel below.
                var fmt = new NAudio.Wave.WaveFormat(SampleRate, 16, 2);
                using (var wave = new NAudio.Wave.WaveFileWriter(wavPath, fmt))
                {
                    var buf = new byte[4];
                    foreach (var mf in mixL)
                    {
                        short v = (short)(Math.Clamp(mf * norm, -1f, 1f) * 32767f);
                        // 16-bit samples are stored little-endian, low byte first.
                        buf[0] = (byte)(v & 0xFF); buf[1] = (byte)((v >> 8) & 0xFF);
                        buf[2] = buf[0]; buf[3] = buf[1];
                        wave.Write(buf, 0, 4);
                    }
                }

                if (!wantMp3) return wavPath;

                try
                {
                    // Any failure to start or use Media Foundation falls through to the catch,
                    // which keeps the WAV.
                    NAudio.MediaFoundation.MediaFoundationApi.Startup();
                    using (var reader = new NAudio.Wave.WaveFileReader(wavPath))
                        NAudio.Wave.MediaFoundationEncoder.EncodeToMp3(reader, outPath, 192000);
                    // The encoded MP3 already exists at this point, so a failed temp-file delete
                    // is ignored.
                    try { File.Delete(wavPath); } catch { }
                    return outPath;
                }
                catch (Exception ex)
                {
                    // MP3 encoding unavailable (common in bare WPF/wasapi environments)
                    // - keep the WAV so the render still succeeds.
                    FENVETIA.Core.Utils.Logger.Log(
                        "[MidiRenderer] MP3 encoder unavailable (" + ex.Message + ") - WAV kept");
                    // The fallback renames "song.render.wav" to "song.wav", replacing any earlier
                    // file with that name.
                    string wav = Path.ChangeExtension(outPath, ".wav");
                    try { if (File.Exists(wav)) File.Delete(wav); File.Move(wavPath, wav); } catch { }
                    return wav;
                }
            }
            catch (Exception ex)
            {
                FENVETIA.Core.Utils.Logger.Log("[MidiRenderer] Render failed: " + ex.Message);
                // Callers receive null on any failure, including a failure to write the WAV
                // itself.
                return null;
            }
        }

        /// <summary>Renders two timelines onto a true 2-channel (stereo) WAV -
        /// left channel from <paramref name="left"/>, right channel from
        /// <paramref name="right"/>. Durations are padded to the longer of the
        /// two channels so they stay aligned. Mono is the degenerate case of
        /// passing the same timeline twice; call this directly when the two
        /// channels are genuinely different.</summary>
        public static string RenderStereoPair(
            MidiProgramEditor.MidiTimeline left, MidiProgramEditor.MidiTimeline right,
            string outPath)
        {
            try
            {
                // Both buffers share the length of the longer timeline, so sample i is the same
                // instant on both channels.
                double seconds = Math.Max(
                    left.Stats.Length.TotalSeconds, right.Stats.Length.TotalSeconds);
                seconds = Math.Min(MaxSeconds, seconds + 1.5);
                if (seconds < 0.5) seconds = 0.5;
                int count = (int)(seconds * SampleRate);
                var mixL = new float[count];
                var mixR = new float[count];

                foreach (var n in left.Notes) AddNote(mixL, n);
                foreach (var n in right.Notes) AddNote(mixR, n);

                // One peak taken over both channels means both are scaled by the same factor, so
                // their relative loudness is kept.
                float peak = 1e-6f;
                for (int i = 0; i < count; i++)
                {
                    if (Math.Abs(mixL[i]) > peak) peak = Math.Abs(mixL[i]);
                    if (Math.Abs(mixR[i]) > peak) peak = Math.Abs(mixR[i]);
                }
                float norm = 0.89f / peak;

                bool wantMp3 = outPath.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase);
                string wavPath = wantMp3
                    ? Path.ChangeExtension(outPath, ".render.wav") : outPath;

                var fmt = new NAudio.Wave.WaveFormat(SampleRate, 16, 2);
                using (var wave = new NAudio.Wave.WaveFileWriter(wavPath, fmt))
                {
                    var buf = new byte[4];
                    for (int i = 0; i < count; i++)
                    {
                        short vl = (short)(Math.Clamp(mixL[i] * norm, -1f, 1f) * 32767f);
                        short vr = (short)(Math.Clamp(mixR[i] * norm, -1f, 1f) * 32767f);
                        buf[0] = (byte)(vl & 0xFF); buf[1] = (byte)((vl >> 8) & 0xFF);
                        // Left sample goes in bytes 0–1 and right in bytes 2–3, matching
                        // interleaved 16-bit stereo frames.
                        buf[2] = (byte)(vr & 0xFF); buf[3] = (byte)((vr >> 8) & 0xFF);
                        wave.Write(buf, 0, 4);
                    }
                }

                if (!wantMp3) return wavPath;

                try
                {
                    NAudio.MediaFoundation.MediaFoundationApi.Startup();
                    using (var reader = new NAudio.Wave.WaveFileReader(wavPath))
                        NAudio.Wave.MediaFoundationEncoder.EncodeToMp3(reader, outPath, 192000);
                    try { File.Delete(wavPath); } catch { }
                    return outPath;
                }
                catch (Exception ex)
                {
                    FENVETIA.Core.Utils.Logger.Log(
                        "[MidiRenderer] stereo MP3 encoder unavailable (" + ex.Message + ") - WAV kept");
                    string wav = Path.ChangeExtension(outPath, ".wav");
                    try { if (File.Exists(wav)) File.Delete(wav); File.Move(wavPath, wav); } catch { }
                    return wav;
                }
            }
            catch (Exception ex)
            {
                FENVETIA.Core.Utils.Logger.Log("[MidiRenderer] Stereo render failed: " + ex.Message);
                return null;
            }
        }

        private static void AddNote(float[] mix, MidiProgramEditor.MidiNote n)
        {
            // Velocity scales a 0.22 base amplitude, so many overlapping notes leave headroom;
            // velocity 127 gives 0.22 and 64 gives about 0.111.
            double amp = 0.22 * (n.Velocity / 127.0);
            int start = (int)(n.StartSec * SampleRate);
            // Notes starting after the end of the buffer are dropped entirely.
            if (start >= mix.Length) return;

            // Zero-based channel 9 is the General MIDI drum channel, where the note number selects
            // a drum sound instead of a pitch.
            if (n.Channel == 9)
            {
                AddPercussion(mix, start, n.Note, amp);
                return;
            }

            // Equal temperament with note 69 at 440 Hz; note 60 gives about 261.63 Hz.
            double freq = 440.0 * Math.Pow(2, (n.Note - 69) / 12.0);
            var (h2, h3, attack, release, sustain, perc) = Family(n.Program);

            // Sustain is capped at 12 s, and the loop also runs through the program's release time
            // after the note ends.
            double noteSec = Math.Min(n.DurSec, 12.0);
            int total = (int)((noteSec + release) * SampleRate);
            double w = 2 * Math.PI * freq / SampleRate;

            for (int i = 0; i < total; i++)
            {
                int p = start + i;
                if (p >= mix.Length) break;
                double ts = i / (double)SampleRate;

                double env;
                // The attack ramps linearly from 0 to 1. During the note, percussive families
                // decay freely, and others decay toward the sustain level. After the note ends,
                // the level decays with time constant release/4, at least 0.02 s.
                if (ts < attack)
                    env = ts / attack;
                else if (ts < noteSec)
                    env = perc ? Math.Exp(-2.6 * (ts - attack))
                               : sustain + (1 - sustain) * Math.Exp(-3.0 * (ts - attack));
                else
                    env = (perc ? Math.Exp(-2.6 * (noteSec - attack)) : sustain)
                          * Math.Exp(-(ts - noteSec) / Math.Max(0.02, release / 4));

                double ang = w * i;
                double s = Math.Sin(ang) + h2 * Math.Sin(2 * ang) + h3 * Math.Sin(3 * ang);
                // Dividing by 1 + h2 + h3 keeps the summed waveform's peak within amp × env; for
                // pianos the divisor is 1.6.
                mix[p] += (float)(amp * env * s / (1 + h2 + h3));
            }
        }

        /// <summary>GM family -> harmonic recipe:
        /// (2nd harmonic, 3rd harmonic, attack s, release s, sustain level, percussive-decay).</summary>
        private static (double, double, double, double, double, bool) Family(int program)
        {
            // Programs are grouped in blocks of eight, the General MIDI families; values above 95
            // take the final default recipe.
            if (program <= 7) return (0.42, 0.18, 0.004, 0.35, 0, true);     // pianos (bell)
            if (program <= 15) return (0.25, 0.50, 0.003, 0.40, 0, true);    // chromatic perc (marimba)
            if (program <= 23) return (0.55, 0.30, 0.030, 0.15, 0.85, false);// organs
            if (program <= 31) return (0.35, 0.12, 0.004, 0.30, 0, true);    // guitars (pluck)
            if (program <= 39) return (0.20, 0.05, 0.005, 0.25, 0, true);    // bass (pluck)
            if (program <= 47) return (0.50, 0.28, 0.060, 0.50, 0.75, false);// strings
            if (program <= 55) return (0.55, 0.30, 0.120, 0.70, 0.80, false);// ensemble (slow swell)
            if (program <= 63) return (0.65, 0.40, 0.025, 0.20, 0.80, false);// brass
            if (program <= 71) return (0.45, 0.32, 0.035, 0.20, 0.78, false);// reed
            if (program <= 79) return (0.18, 0.06, 0.030, 0.18, 0.80, false);// pipe (whistle)
            if (program <= 87) return (0.70, 0.45, 0.010, 0.20, 0.85, false);// synth lead
            if (program <= 95) return (0.50, 0.25, 0.250, 1.00, 0.85, false);// pad
            return (0.40, 0.20, 0.010, 0.40, 0.50, false);
        }

        /// <summary>
        /// A single fixed-seed generator shared by every render supplies drum noise, so its
        /// sequence continues across calls.
        /// </summary>
        private static readonly Random _rng = new(12345);

        private static void AddPercussion(float[] mix, int start, int note, double amp)
        {
            // General MIDI drum numbers: 35–36 kick, 38/40 snare, 42/44/46 hi-hats; other notes
            // get the generic noise voice.
            bool low = note is >= 35 and <= 36;
            bool snare = note is 38 or 40;
            bool hat = note is 42 or 44 or 46;
            // Higher values fade faster: a hat's envelope falls to exp(−34 × 0.12) ≈ 0.017 by the
            // end of its 0.12 s.
            double decay = low ? 9 : snare ? 14 : hat ? 34 : 18;
            int total = (int)((low ? 0.35 : hat ? 0.12 : 0.28) * SampleRate);
            double f0 = low ? 110 : 0;
            for (int i = 0; i < total; i++)
            {
                int p = start + i;
                if (p >= mix.Length) break;
                double ts = i / (double)SampleRate;
                double env = Math.Exp(-decay * ts);
                double v = 0;
                if (low)
                {
                    // The kick sweeps from 155 Hz at onset down toward 45 Hz.
                    double f = f0 * Math.Exp(-6 * ts) + 45;
                    v = Math.Sin(2 * Math.PI * f * ts) * 1.2;
                }
                // All non-kick drums are white noise, and hats are scaled to 0.7.
                if (!low || snare)
                    v += (_rng.NextDouble() * 2 - 1) * (hat ? 0.7 : 1.0); // noise body
                mix[p] += (float)(amp * env * v * 0.9);
            }
        }
    }
}
