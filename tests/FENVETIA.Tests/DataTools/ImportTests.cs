using System.Text;
using FENVETIA.Core.DataCollation;
using FENVETIA.Core.DataPlotter;
using Xunit;

namespace FENVETIA.Tests.DataTools
{
    public class ImportTests : IDisposable
    {
        readonly string dir = Directory.CreateTempSubdirectory("fenvetia-import-").FullName;

        public void Dispose() => Directory.Delete(dir, true);

        string Temp(string name, byte[] bytes)
        {
            string path = Path.Combine(dir, name);
            File.WriteAllBytes(path, bytes);
            return path;
        }

        static string Csv(int rows)
        {
            var sb = new StringBuilder("Time,Temperature (°C),RH (%)\n");
            for (int i = 0; i < rows; i++)
                sb.Append($"2024-03-05 10:{i:00}:00,{-20 + 0.1 * (i % 3):0.0},{35 + i % 2}\n");
            return sb.ToString();
        }

        static byte[] Mi70(int rows)
        {
            var sb = new StringBuilder("#MI70\tTitle\tHall 3\n#MI70\tInterval\t0410\n\tT\tRH\n\t°C\t%RH\n");
            for (int i = 0; i < rows; i++)
                sb.Append($"24-03-05 {10 + i / 6:00}:{i % 6 * 10:00}:00\t{21 + 0.1 * i:0.0}\t{40 + i}\n");
            return Encoding.Latin1.GetBytes(sb.ToString());
        }

        [Fact]
        public void FromFile_ReadsACsvLogAndAnMi70FileIntoDatasets()
        {
            var csv = StudyImporter.FromFile(Temp("Freezer_Minus20 in room B4.12.csv", Encoding.UTF8.GetBytes(Csv(12))));
            Assert.Equal(12, csv.Series.Count);
            Assert.Equal(new[] { ("Temperature", "°C", Quantity.Temperature), ("Relative Humidity (RH)", "%", Quantity.Humidity) },
                csv.Channels.Select(c => (c.Name, c.Unit, c.Quantity)));
            // The name tells the instrument, its set-point and its room.
            Assert.Equal("freezer", csv.ProfileId);
            Assert.Equal("B4.12", csv.Location);
            Assert.Equal(-20, csv.Channels[0].SetPoint);

            var mi70 = StudyImporter.FromFile(Temp("hall.m70", Mi70(12)));
            Assert.Equal(new[] { ("T", "°C", Quantity.Temperature), ("RH", "%RH", Quantity.Humidity) },
                mi70.Channels.Select(c => (c.Name, c.Unit, c.Quantity)));
            Assert.Equal(600, mi70.Series.Dt);
            Assert.Contains("Logging interval: 10 min", mi70.SourceNotes);
            Assert.Equal(22.1, mi70.Series.Channels[0].V[^1], 9);
        }

        [Fact]
        public void FromFile_RefusesALogOfFewerThanTenRows()
        {
            Assert.Throws<InvalidOperationException>(() => StudyImporter.FromFile(Temp("short.csv", Encoding.UTF8.GetBytes(Csv(9)))));
            Assert.Throws<InvalidDataException>(() => StudyImporter.FromFile(Temp("short.m70", Mi70(9))));
            Assert.Throws<FileNotFoundException>(() => StudyImporter.FromFile(Path.Combine(dir, "no-such-log.csv")));
        }

        // The Data Plotter keeps a table under its "Name [unit]" labels; read back, it keeps its units.
        [Fact]
        public void PlotterTable_KeptUnderItsLabels_ReadsBackWithItsUnits()
        {
            var lines = Csv(12).Split('\n');
            var first = UniversalDataParser.ParseTextContent(Csv(12));
            string kept = string.Join("\n", new[] { string.Join("\t", new[] { "Time" }.Concat(first.Columns.Select(c => c.DisplayLabel))) }
                .Concat(lines.Skip(1).Select(l => l.Replace(',', '\t'))));

            var back = UniversalDataParser.ParseTextContent(kept, "kept", "Saved table");

            Assert.Contains(first.Columns, c => c.Unit == "°C");
            Assert.Equal(first.Columns.Select(c => (c.Name, c.Unit)), back.Columns.Select(c => (c.Name, c.Unit)));
        }
    }
}
