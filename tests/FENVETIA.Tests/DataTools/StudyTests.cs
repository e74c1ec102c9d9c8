using System.IO.Compression;
using System.Text;
using FENVETIA.Core.DataCollation;
using Newtonsoft.Json;
using Xunit;

namespace FENVETIA.Tests.DataTools
{
    public class StudyTests
    {
        static StudyResult Analyse(Study st) =>
            StudyAnalyzer.Analyse(st, st.Datasets.SelectMany(DataValidator.Validate).ToList(), true);

        [Fact]
        public void ExampleStudy_AnalysesIntoFindingsAComparisonAndExports()
        {
            var st = StudySamples.Make("incubators");
            var r = Analyse(st);

            // Incubator B was made to read low on CO₂: it fails its limits and reads 0.72 % below A.
            Assert.Contains(r.Findings, f => f.Severity == Severity.Fail && f.Title.Contains("CO2 runs at 4.37 %"));
            Assert.Equal(3, r.Comparisons.Count);
            var co2 = Assert.Single(r.Comparisons, c => c.A.Setup.Quantity == Quantity.Gas);
            Assert.True(co2.Paired);
            Assert.Equal(0.72, co2.MeanDiff, 2);
            Assert.True(co2.CiHalf < 0.1);
            Assert.Equal(2, r.InstrumentChecks.Count);
            Assert.StartsWith("2 logs", r.Summary);

            var tidy = new StringWriter();
            long rows = StudyExport.WriteTidy(st, tidy);
            Assert.Equal(st.Datasets.Sum(d => d.Series.Count * d.Series.Channels.Count), rows);
            Assert.Equal(rows + 1, tidy.ToString().TrimEnd().Split('\n').Length);
            var summary = StudyExport.Summary(st, r, '\t').TrimEnd().Split('\n');
            Assert.Equal(1 + r.Channels.Count, summary.Length);
            Assert.StartsWith("Log\tGroup\tLocation\tChannel", summary[0]);
            Assert.Equal(1 + r.Events.Sum(e => e.Parts.Count), StudyExport.Events(st, r).TrimEnd().Split('\n').Length);
        }

        [Fact]
        public void LabAnalyzer_JudgesTheThermalCyclerAndLightSamples()
        {
            // Three probe-pair runs: matched, a slow (unseated) second probe, an overshooting one.
            var pcr = LabAnalyzer.Analyse(LabSamples.Make("pcr"), LabProfiles.ThermalCycler);
            Assert.Equal(3, pcr.PairRuns.Count);
            Assert.Equal(new[] { false, true, false }, pcr.PairRuns.Select(x => x.Probe2NotSeated));
            Assert.All(pcr.PairRuns[0].Steps, s => Assert.NotNull(s.Settle2));
            Assert.Equal(Severity.Fail, pcr.Verdict);

            var light = LabAnalyzer.Analyse(LabSamples.Make("light"), LabProfiles.Light);
            Assert.Contains(light.Findings, f => f.Title == "Output 450 nm warmed up in 13 min");
        }

        [Fact]
        public void StudyStore_SavesAStudyAndLoadsItBackEqual()
        {
            var st = StudySamples.Make("freezer");
            Analyse(st);
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + StudyStore.Extension);
            StudyStore.Save(st, path);
            var back = StudyStore.Load(path);

            var json = new JsonSerializerSettings { DateTimeZoneHandling = DateTimeZoneHandling.Unspecified };
            Assert.Equal(JsonConvert.SerializeObject(st, json), JsonConvert.SerializeObject(back, json));
            Assert.NotEmpty(back.Datasets[0].Exclusions);
            Assert.Equal(st.Datasets[0].Series.T, back.Datasets[0].Series.T);
            Assert.Equal(st.Datasets[0].Series.Channels.Select(c => (c.Name, c.Unit, c.Quantity, c.V)),
                back.Datasets[0].Series.Channels.Select(c => (c.Name, c.Unit, c.Quantity, c.V)));

            // Another gzip JSON file is refused.
            using (var gz = new GZipStream(File.Create(path), CompressionLevel.Fastest))
                gz.Write(Encoding.UTF8.GetBytes("{\"Format\":\"Something else\"}"));
            Assert.Throws<InvalidDataException>(() => StudyStore.Load(path));
            File.Delete(path);
        }
    }
}
