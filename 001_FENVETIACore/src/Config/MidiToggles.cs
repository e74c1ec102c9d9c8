using System;
using System.Collections.Generic;
using System.Linq;

namespace FENVETIA.Core.Config
{
    /// <summary>
    /// Per-file MIDI channel/percussion mute+solo decisions as plain metadata.
    /// Stored inside the .mid.meta.json sibling via the generic MidiMeta key/value
    /// (chOff/percOff/chSolo), so deleting the sibling restores the defaults.
    /// </summary>
    public static class MidiToggles
    {
        /// <summary>
        /// Invalid and negative tokens are dropped, and repeats merge: "3, 9,x,-2,,9" gives {3, 9}.
        /// </summary>
        public static HashSet<int> Parse(string csv)
            => new(csv.Split(',', StringSplitOptions.RemoveEmptyEntries)
                      .Select(t => int.TryParse(t.Trim(), out int v) ? v : -1)
                      .Where(v => v >= 0));

        /// <summary>
        /// Sorted ascending: {9, 3} gives "3,9". An empty set gives "", which Parse reads back as
        /// empty.
        /// </summary>
        public static string ToCsv(IEnumerable<int> vals)
            => string.Join(",", vals.OrderBy(v => v));

        public static HashSet<int> ChannelsOff(string midiPath) => Parse(MidiMeta.GetValue(midiPath, "chOff"));
        public static HashSet<int> PercussionOff(string midiPath) => Parse(MidiMeta.GetValue(midiPath, "percOff"));
        public static HashSet<int> ChannelsSolo(string midiPath) => Parse(MidiMeta.GetValue(midiPath, "chSolo"));

        /// <summary>
        /// Each SetValue reads and rewrites the sibling file, so this is three separate writes.
        /// </summary>
        public static void Save(string midiPath, IEnumerable<int> chOff, IEnumerable<int> percOff, IEnumerable<int> chSolo)
        {
            MidiMeta.SetValue(midiPath, "chOff", ToCsv(chOff));
            MidiMeta.SetValue(midiPath, "percOff", ToCsv(percOff));
            MidiMeta.SetValue(midiPath, "chSolo", ToCsv(chSolo));
        }

        /// <summary>Which channels are effectively silenced given the stored decisions and
        /// the song's actual channel set: explicit mutes, percussion mutes applied by
        /// the caller, and (solo active) every used channel that is not soloed.</summary>
        public static (HashSet<int> chOff, HashSet<int> percOff) Effective(string midiPath, IEnumerable<int> channelsUsed)
        {
            var chOff = ChannelsOff(midiPath);
            var percOff = PercussionOff(midiPath);
            var solo = ChannelsSolo(midiPath);
            // Solo mutes every used channel not soloed: used {0, 1, 9} with solo {1} adds 0 and 9.
            // Percussion mutes are unaffected.
            if (solo.Count > 0)
                foreach (int ch in channelsUsed)
                    if (!solo.Contains(ch)) chOff.Add(ch);
            return (chOff, percOff);
        }

        public static bool AnyActive(string midiPath)
            => ChannelsOff(midiPath).Count > 0 || PercussionOff(midiPath).Count > 0 || ChannelsSolo(midiPath).Count > 0;
    }
}
