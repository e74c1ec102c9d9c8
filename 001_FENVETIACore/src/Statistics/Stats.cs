/*
 * Plain result holders for descriptive statistics, box-plot data and simple linear regression. The
 * calculating code fills them in. RegressionResult also predicts Y from its own fields and builds
 * a two-sided prediction interval for a new observation. That interval uses the value
 * StatsEngine.TInverse returns at N − 2 degrees of freedom.
 */
using System;
using System.Collections.Generic;

namespace FENVETIA.Core.Statistics
{
    public sealed class StatsSummary
    {
        public int Count, Missing, NotNumbers;
        public double Sum, Mean, Median, Min, Max, Range, Q1, Q3, Iqr;
        public List<double> Modes = new();
        public int ModeFrequency;
        /// <summary>
        /// These start as NaN, so any the filling code leaves unset read as NaN instead of 0.
        /// </summary>
        public double VarianceSample = double.NaN, VariancePopulation = double.NaN;
        public double SdSample = double.NaN, SdPopulation = double.NaN;
        public double CoefficientOfVariation = double.NaN;
        public double Skewness = double.NaN, Kurtosis = double.NaN;
        public double StandardError = double.NaN;
        public double CiLow = double.NaN, CiHigh = double.NaN, TCritical = double.NaN;
        public double[] Sorted = Array.Empty<double>();
    }

    public sealed class BoxStats
    {
        public int Count;
        public double Min, Q1, Median, Q3, Max, Mean;
        public double WhiskerLow, WhiskerHigh;
        public List<double> Outliers = new();
        public string Label = "";
    }

    /// <summary>Проста лінійна регресія найменших квадратів: Y = Intercept + Slope·X.</summary>
    public sealed class RegressionResult
    {
        public int N;
        public double Slope, Intercept, R, RSquared, MeanX, MeanY;
        public double SlopeStdError = double.NaN, InterceptStdError = double.NaN;
        public double ResidualStdError = double.NaN;
        public double Sxx;
        public double PValue = double.NaN;

        public double Predict(double x) => Intercept + Slope * x;

        /// <summary>Інтервал прогнозу Y для заданого x (типово 95%).</summary>
        public (double Low, double High) PredictionRange(double x, double level = 0.95)
        {
            // Fewer than 3 points leaves N − 2 below one degree of freedom. Sxx that is 0 (all x
            // equal), negative or NaN also fails !(Sxx > 0), because a comparison with NaN is
            // false; both cases return a NaN pair.
            if (N < 3 || !(Sxx > 0)) return (double.NaN, double.NaN);
            // Two-sided: level 0.95 gives 1 − 0.05/2 = 0.975.
            double t = StatsEngine.TInverse(1 - (1 - level) / 2, N - 2);
            // The spread widens as x moves from MeanX; at x = MeanX with N = 10 the factor is
            // sqrt(1.1) ≈ 1.049.
            double se = ResidualStdError * Math.Sqrt(1 + 1.0 / N + (x - MeanX) * (x - MeanX) / Sxx);
            double y = Predict(x);
            return (y - t * se, y + t * se);
        }
    }
}
