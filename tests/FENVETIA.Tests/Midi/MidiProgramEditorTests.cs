/*
 * Builds a two-track Standard MIDI File byte by byte and runs it through MidiProgramEditor: Parse
 * for channels, programs and drum onsets, and Analyze for note times in seconds through the tempo
 * map. It also runs the byte rewriters BuildMuted, SetProgram and RemapPercussion, and parses or
 * analyses each result again to check it. Parse and Analyze both return null for a WAV header, and
 * Parse also returns null for a truncated song.
 */
using System.Linq;
using System.Text;
using FENVETIA.Core.Midi;
using Xunit;

namespace FENVETIA.Tests.Midi
{
    public class MidiProgramEditorTests
    {
        /// <summary>
        /// Writes the four-letter id, then a big-endian 32-bit length whose top two bytes are zero,
        /// so a body must stay under 65536 bytes; the last cast keeps only the low byte of the
        /// length.
        /// </summary>
        private static byte[] Chunk(string id, params byte[] body)
            => Encoding.ASCII.GetBytes(id).Concat(new[] { (byte)0, (byte)0, (byte)(body.Length >> 8), (byte)body.Length }).Concat(body).ToArray();

        // Format 1, 480 ticks a quarter. Conductor: 120 BPM, 3/4, 240 BPM from tick 480.
        // Music: channel 1 (zero-based 0) Violin note 60 and drum 36 for ticks 0-480; channel 2
        // (no Program Change) note 64 and drum 38 for ticks 480-960, the drum off in running status.
        private static byte[] Song() => Chunk("MThd", 0, 1, 0, 2, 0x01, 0xE0)
            .Concat(Chunk("MTrk",
                0x00, 0xFF, 0x51, 0x03, 0x07, 0xA1, 0x20,
                0x00, 0xFF, 0x58, 0x04, 0x03, 0x02, 0x18, 0x08,
                0x83, 0x60, 0xFF, 0x51, 0x03, 0x03, 0xD0, 0x90,
                0x00, 0xFF, 0x2F, 0x00))
            .Concat(Chunk("MTrk",
                0x00, 0xC0, 40,
                0x00, 0x90, 60, 100,
                0x00, 0x99, 36, 90,
                0x83, 0x60, 0x80, 60, 0,
                0x00, 0x89, 36, 0,
                0x00, 0x91, 64, 80,
                0x00, 0x99, 38, 70,
                0x83, 0x60, 38, 0,
                0x00, 0x81, 64, 0,
                0x00, 0xFF, 0x2F, 0x00)).ToArray();

        /// <summary>
        /// Lists what Analyze reports as "channel:note" pairs sorted by channel, so a silenced note
        /// drops out of the string.
        /// </summary>
        private static string Heard(byte[] data)
            => string.Join(" ", MidiProgramEditor.Analyze(data, null, null).Notes.OrderBy(n => n.Channel).Select(n => n.Channel + ":" + n.Note));

        [Fact]
        public void Parse_ReadsChannelsProgramsAndDrums()
        {
            var doc = MidiProgramEditor.Parse(Song());

            Assert.Equal(1, doc.Format);
            Assert.Equal(2, doc.TrackCount);
            Assert.Equal(new[] { 0, 1, 9 }, doc.Channels.Keys.OrderBy(k => k));
            Assert.Equal(40, doc.Channels[0].Program);
            Assert.Equal(-1, doc.Channels[1].Program);
            Assert.Equal(new[] { 36, 38 }, doc.PercussionNotes.Keys);
        }

        [Fact]
        public void Analyze_TimesNotesThroughTheTempoMap()
        {
            var tl = MidiProgramEditor.Analyze(Song(), null, null);

            var late = tl.Notes.Single(n => n.Note == 64);
            // The delta 0x83 0x60 reads as 3×128+96 = 480 ticks. At 120 BPM (500000 µs a quarter)
            // the first 480 ticks take 0.5 s, and after the change to 240 BPM the next 480 take
            // 0.25 s. That gives note 64's start and duration and the 0.75 s length.
            Assert.Equal(0.5, late.StartSec, 6);
            Assert.Equal(0.25, late.DurSec, 6);
            Assert.Equal(40, tl.Notes.Single(n => n.Note == 60).Program);
            Assert.Equal(0.75, tl.Stats.Length.TotalSeconds, 6);
            Assert.Equal(120, tl.Stats.TempoBpm);
            // Both tempo events are counted, while TempoBpm reports the opening 120.
            Assert.Equal(2, tl.Stats.TempoChanges);
            Assert.Equal("3/4", tl.Stats.TimeSignature);
            Assert.Equal(4, tl.Stats.TotalNotes);
        }

        [Fact]
        public void BuildMuted_SilencesTheMutedChannelAndDrumAndKeepsTheRest()
        {
            var muted = MidiProgramEditor.BuildMuted(Song(), new HashSet<int> { 1 }, new HashSet<int> { 38 });

            // Muting leaves the file's byte count exactly as it was.
            Assert.Equal(Song().Length, muted.Length);
            Assert.Equal("0:60 9:36", Heard(muted));
            // The untouched song yields all four notes, so the muting silenced exactly channel 1's
            // note 64 and drum 38.
            Assert.Equal("0:60 1:64 9:36 9:38", Heard(Song()));
        }

        [Fact]
        public void SetProgram_PatchesOrInsertsAndTheResultParsesAgain()
        {
            var doc = MidiProgramEditor.Parse(Song());
            // Channel 0 already has a Program Change that can be patched; channel 1 has none, so
            // one carrying 56 must be added, and both the reparse and Analyze see it.
            doc.Data = MidiProgramEditor.SetProgram(doc, 0, 0);
            doc.Data = MidiProgramEditor.SetProgram(doc, 1, 56);

            var again = MidiProgramEditor.Parse(doc.Data);
            Assert.Equal(0, again.Channels[0].Program);
            Assert.Equal(56, again.Channels[1].Program);
            Assert.Equal(56, MidiProgramEditor.Analyze(doc.Data, null, null).Notes.Single(n => n.Note == 64).Program);
        }

        [Fact]
        public void RemapPercussion_SwapsTwoDrumsInOneApply()
        {
            var doc = MidiProgramEditor.Parse(Song());
            // The second call does not catch the note the first one moved to 38. The result is a
            // swap, with drum 36 now starting at tick 480 and 38 at tick 0, rather than both notes
            // landing on 36.
            MidiProgramEditor.RemapPercussion(doc, 36, 38);
            MidiProgramEditor.RemapPercussion(doc, 38, 36);

            var again = MidiProgramEditor.Parse(doc.Data);
            Assert.Equal(new long[] { 480 }, again.PercussionNotes[36]);
            Assert.Equal(new long[] { 0 }, again.PercussionNotes[38]);
        }

        [Fact]
        public void Parse_RefusesWhatIsNotAStandardMidiFile()
        {
            var wav = Encoding.ASCII.GetBytes("RIFF\0\0\0\0WAVEfmt \x10\0\0\0");
            Assert.Null(MidiProgramEditor.Parse(wav));
            Assert.Null(MidiProgramEditor.Analyze(wav, null, null));
            // Dropping the last six bytes leaves the second track shorter than its declared
            // length.
            Assert.Null(MidiProgramEditor.Parse(Song()[..^6]));
        }
    }
}
