/*
 * Checks that one AudioTileSettings with adjustment points and sections comes back unchanged
 * through AudioTileSettingsRepository and through the AudioStudioPresets store. It also checks
 * that a preset store holding unreadable text is left as it is when a save fails. The constructor
 * points AppPaths at a sandbox under the test root before anything touches the presets file.
 */
using System.IO;
using System.Linq;
using FENVETIA.Core.Config;
using FENVETIA.Core.Models;
using FENVETIA.Core.Services;
using FENVETIA.Core.Storage;
using Xunit;

namespace FENVETIA.Tests.Models
{
    [Collection("DataRoot")]
    public class AudioTileSettingsTests : DataRootTest
    {
        public AudioTileSettingsTests()
        {
            // presets.json lives under AppData, so the app data folders go to a sandbox here.
            AppPaths.UseSandbox(Path.Combine(Root, "sandbox"));
        }

        private static AudioTileSettings Sample() => new AudioTileSettings
        {
            Volume = 0.5f, GainDb = -3f, EqEnabled = true, EqMidFreq = 2500f, TrimEndMs = -1200, PhaseDelaySamples = 12f,
            AdjustmentPoints = { new AudioTileSettings.AdjustmentPoint { PositionMs = 1500, Note = "breath" } },
            Sections = { new AudioTileSettings.SectionMark { StartMs = 0, EndMs = 4000, Name = "Intro", Colour = "#FF8800" } },
            MaxPointButtons = 12,
        };

        private static void AssertSame(AudioTileSettings a, AudioTileSettings b)
        {
            // Sample never sets Headroom, so its default value must come back too.
            Assert.Equal((a.Volume, a.GainDb, a.EqEnabled, a.EqMidFreq, a.TrimEndMs, a.PhaseDelaySamples, a.MaxPointButtons, a.Headroom),
                         (b.Volume, b.GainDb, b.EqEnabled, b.EqMidFreq, b.TrimEndMs, b.PhaseDelaySamples, b.MaxPointButtons, b.Headroom));
            Assert.Equal(a.AdjustmentPoints.Select(p => (p.PositionMs, p.Note)), b.AdjustmentPoints.Select(p => (p.PositionMs, p.Note)));
            Assert.Equal(a.Sections.Select(s => (s.StartMs, s.EndMs, s.Name, s.Colour)), b.Sections.Select(s => (s.StartMs, s.EndMs, s.Name, s.Colour)));
        }

        [Fact]
        public void TileSettings_WithPointsAndSections_SurviveTheRepositoryAndPresets()
        {
            var s = Sample();
            var repo = new AudioTileSettingsRepository(Db.StoreDbPath);
            // The settings are saved under " Live " and an empty second key, then found as "Live"
            // and "WAV": the repository trims the first key, and the test expects an empty second
            // key to mean WAV.
            repo.Save(" Live ", "", 2, 7, s);
            AssertSame(s, repo.Load("Live", "WAV", 2, 7));
            AssertSame(s, repo.LoadForPage("Live", "WAV", 2)[7]);
            // Only slot 7 was saved, so slot 8 on the same page holds nothing.
            Assert.Null(repo.Load("Live", "WAV", 2, 8));

            Assert.True(AudioStudioPresets.Save("Warm voice", s, "note"));
            // The preset is found by its lower-case name, while Names keeps the case it was saved
            // with.
            AssertSame(s, AudioStudioPresets.Get("warm voice").Settings);
            Assert.Equal(new[] { "Warm voice" }, AudioStudioPresets.Names());

            // A store that cannot be read is kept, not replaced by one holding only the new preset.
            File.WriteAllText(AudioStudioPresets.StorePath, "{ not json");
            Assert.False(AudioStudioPresets.Save("Bright", s));
            Assert.Equal("{ not json", File.ReadAllText(AudioStudioPresets.StorePath));
        }
    }
}
