using FENVETIA.Core.Statistics;
using Xunit;

namespace FENVETIA.Tests.DataTools
{
    public class StatisticsTests
    {
        [Fact]
        public void PastedTable_GivesMeanPercentileRegressionAndCorrelation()
        {
            var t = StatsTable.Parse("Month\tUnits\tPrice\tSales\nJan\t12\t£24.50\t294\nFeb\t8\t£32\t256\nMar\t15\t£24.50\t367.5\n" +
                "Apr\t5\t£58\t290\nMay\t11\t£32\t352\nJun\t9\t£24.50\t220.5\nJul\t14\t£29\t406\nAug\t6\t£28\t168\n");
            Assert.True(t.HasHeader);
            Assert.Equal(("Tab", 8), (t.Delimiter, t.Rows));
            Assert.Equal(new[] { "Units", "Price", "Sales" }, t.NumericColumns.Select(c => c.Name));
            var units = t.Columns[1].Numbers;
            var sales = t.Columns[3].Numbers;

            var s = StatsEngine.Describe(units);
            Assert.Equal((8, 10.0, 10.0), (s.Count, s.Mean, s.Median));
            Assert.Equal(14.3, StatsEngine.Percentile(s.Sorted, 0.9), 9);

            var reg = StatsEngine.LinearRegression(units, sales);
            Assert.Equal(16.8152174, reg.Slope, 6);
            Assert.Equal(126.0978261, reg.Intercept, 6);
            Assert.Equal(294.25, reg.Predict(10), 9);
            Assert.Equal(0.7684813, StatsEngine.Correlation(units, sales), 6);
            Assert.Equal(1.0, StatsEngine.CorrelationMatrix(new[] { units, sales })[1, 1]);
        }

        [Fact]
        public void Parse_TakesOtherPasteShapes()
        {
            // One line of numbers is turned into a column; empty cells and words are counted apart.
            var line = StatsTable.Parse("Sales 10 20 30");
            Assert.Equal(new double?[] { 10, 20, 30 }, line.Columns[0].Numbers);

            var t = StatsTable.Parse("Score;Grade\n12%;A\n;B\n7.5%;n/a\n");
            Assert.Equal("Semicolon", t.Delimiter);
            Assert.Equal(new double?[] { 12, null, 7.5 }, t.Columns[0].Numbers);
            Assert.Equal((1, true), (t.Columns[0].Empty, t.Columns[0].IsNumeric));
            Assert.False(t.Columns[1].IsNumeric);

            // Labels beside numbers with no title row: the first row is data too.
            var untitled = StatsTable.Parse("Apple\t3\nPear\t5\nFig\t7\n");
            Assert.False(untitled.HasHeader);
            Assert.Equal(new double?[] { 3, 5, 7 }, untitled.Columns[1].Numbers);

            // A constant x has no regression line.
            Assert.Null(StatsEngine.LinearRegression(new double?[] { 1, 1, 1 }, new double?[] { 1, 2, 3 }));
        }
    }
}
