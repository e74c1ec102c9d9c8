using FENVETIA.Core.DataCollation;
using Xunit;

namespace FENVETIA.Tests.DataTools
{
    public class ValidationTests
    {
        [Fact]
        public void Validate_FindsAGapAndASpikeAndSetsTheSpikeAside()
        {
            var start = new DateTime(2024, 3, 5, 8, 0, 0);
            var t = new DateTime[150];
            var v = new double[150];
            for (int i = 0; i < t.Length; i++)
            {
                // one reading a minute, with the logger stopped for half an hour after reading 99
                t[i] = start.AddMinutes(i + (i >= 100 ? 30 : 0));
                v[i] = 4.0 + 0.1 * (i % 3);
            }
            v[50] = 9.0;
            var series = new LabSeries { T = t };
            series.Channels.Add(new LabChannel { Name = "Temperature", Unit = "°C", Quantity = Quantity.Temperature, V = v });
            var d = StudyImporter.Make(series, "Fridge in room C1.01", "file");

            var issues = DataValidator.Validate(d);

            var gap = Assert.Single(issues, x => x.Kind == IssueKind.Gap);
            Assert.Equal((t[99], t[100]), (gap.From, gap.To));
            var spike = Assert.Single(issues, x => x.Kind == IssueKind.Spike);
            Assert.Equal((1, t[50]), (spike.Count, spike.From));
            Assert.True(double.IsNaN(d.Valid("Temperature")[50]));
            Assert.Equal(149, d.Valid("Temperature").Count(x => !double.IsNaN(x)));

            // Validating again re-makes its own exclusions rather than stacking them.
            DataValidator.Validate(d);
            Assert.Single(d.Exclusions, x => x.Check == "Spike");
        }
    }
}
