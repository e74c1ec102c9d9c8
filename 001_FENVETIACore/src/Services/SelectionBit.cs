using System;

namespace FENVETIA.Core.Services
{
    /// <summary>
    /// Start/End bit math for waveform selections.
    ///
    /// A "bit" is a chunk of seconds chosen from a fixed list. The start bit moves the
    /// selection's start to the right and the end bit moves its end to the left, so the
    /// selection shrinks inward by those amounts.
    /// </summary>
    public static class SelectionBit
    {
        /// <summary>
        /// Standard bit options, in seconds. 0 means "no bit" and leaves that edge untouched.
        /// </summary>
        public static readonly double[] Choices = { 0.0, 0.25, 0.5, 1.0, 2.0, 5.0 };

        /// <summary>Snap a raw duration to the closest choice.</summary>
        public static double Snap(double seconds)
        {
            // The strict < keeps the earlier, smaller choice on ties: 0.75 snaps to 0.5 and 3.5 to
            // 2.0. Negative input snaps to 0.0, and so does NaN, since every comparison with it is
            // false.
            double best = Choices[0];
            double bestDiff = double.MaxValue;
            foreach (var c in Choices)
            {
                double d = Math.Abs(c - seconds);
                if (d < bestDiff)
                {
                    bestDiff = d;
                    best = c;
                }
            }
            return best;
        }

        /// <summary>
        /// Apply start-bit shift (right) to raw start and end-bit shift (left) to raw end
        /// milliseconds, clamp to clip length, and keep at least the minimum span where possible.
        /// </summary>
        public static (double start, double end) ApplyInward(double rawStartMs, double rawEndMs,
            double startBitSec, double endBitSec, double clipLenMs, double minSpanMs = 1)
        {
            // Swapping reversed input means callers may pass the edges in either order.
            double s = Math.Min(rawStartMs, rawEndMs);
            double e = Math.Max(rawStartMs, rawEndMs);

            // Negative bits are ignored rather than widening the selection.
            s += Math.Max(0, startBitSec) * 1000.0;
            e -= Math.Max(0, endBitSec) * 1000.0;

            s = Math.Max(0, Math.Min(s, clipLenMs));
            e = Math.Max(0, Math.Min(e, clipLenMs));

            // The end is extended first, and the start is pulled back only if the end hit clip
            // length. With clip 1000, both edges at 999.5 give 999–1000. A clip shorter than
            // minSpanMs stays shorter.
            if (e - s < minSpanMs)
            {
                e = Math.Min(clipLenMs, s + minSpanMs);
                if (e - s < minSpanMs)
                    s = Math.Max(0, e - minSpanMs);
            }

            return (s, e);
        }

        /// <summary>Format a millisecond value as MM:SS.mmm for the start/end readouts.</summary>
        public static string FormatMs(double ms)
        {
            if (ms < 0) ms = 0;
            var ts = TimeSpan.FromMilliseconds(ms);
            // TotalMinutes stops the minutes from wrapping at an hour: 75 minutes shows as
            // "75:00.000".
            return $"{(int)ts.TotalMinutes:00}:{ts.Seconds:00}.{ts.Milliseconds:000}";
        }
    }
}
