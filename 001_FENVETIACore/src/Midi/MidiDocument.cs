using System.Collections.Generic;

namespace FENVETIA.Core.Midi
{
    /// <summary>
    /// One Standard MIDI File as read by <see cref="MidiProgramEditor.Parse"/>: its header
    /// values, the channels it plays on, the drum notes of channel 10 and the file bytes.
    /// </summary>
    public sealed class MidiDocument
    {
        /// <summary>SMF format from the header: 0 (one track), 1 (parallel tracks) or 2.</summary>
        public int Format { get; set; }
        public int TrackCount { get; set; }

        /// <summary>Keyed by zero-based channel; a channel is listed when it plays a note or
        /// has a Program Change.</summary>
        public Dictionary<int, MidiChannelInfo> Channels { get; } = new();

        /// <summary>Each note played on channel 10 (zero-based 9), with the tick of every
        /// Note On that plays it.</summary>
        public SortedDictionary<int, List<long>> PercussionNotes { get; } = new();

        /// <summary>The whole file. Edits write new bytes here.</summary>
        public byte[] Data { get; set; }

        /// <summary>
        /// The note number each channel-10 Note On/Off had when the file was parsed, in file
        /// order. RemapPercussion matches on these, so swapping two drum sounds in one Apply
        /// does not remap the first remap's result again.
        /// </summary>
        internal List<int> PercussionOrder { get; } = new();
    }

    public sealed class MidiChannelInfo
    {
        /// <summary>Zero-based: 9 is the percussion channel (Channel 10).</summary>
        public int Channel { get; set; }
        /// <summary>Zero-based GM program of the channel's first Program Change; -1 when it has none.</summary>
        public int Program { get; set; } = -1;
    }
}
