using FENVETIA.Core.DataPlotter;
using Xunit;

namespace FENVETIA.Tests.DataTools
{
    public class CurveFitterTests
    {
        static readonly double[] X = { 1, 2, 3, 4, 5, 6, 7, 8 };

        [Theory]
        [InlineData(FitModel.Polynomial)]
        [InlineData(FitModel.Exponential)]
        [InlineData(FitModel.Logarithmic)]
        [InlineData(FitModel.Power)]
        public void EachModel_FitsItsCurveAndPredictsAPoint(FitModel model)
        {
            Func<double, double> f = model switch
            {
                FitModel.Polynomial => x => 1 + 2 * x - 0.5 * x * x,
                FitModel.Exponential => x => 2 * Math.Exp(0.3 * x),
                FitModel.Logarithmic => x => 1 + 2 * Math.Log(x),
                _ => x => 3 * Math.Pow(x, 1.5),
            };
            var y = X.Select(f).ToArray();
            var fit = model switch
            {
                FitModel.Polynomial => CurveFitter.FitPolynomial(X, y, 2),
                FitModel.Exponential => CurveFitter.FitExponential(X, y),
                FitModel.Logarithmic => CurveFitter.FitLogarithmic(X, y),
                _ => CurveFitter.FitPower(X, y),
            };
            Assert.True(fit.Ok, fit.Message);
            Assert.Equal(model, fit.Model);
            Assert.Equal(1.0, fit.R2, 9);
            Assert.Equal(f(10), fit.Predict(10), 6);
        }

        [Fact]
        public void FitAuto_PicksTheModelAndRefusesImpossibleOnes()
        {
            Assert.Equal(FitModel.Exponential, CurveFitter.FitAuto(X, X.Select(x => 2 * Math.Exp(0.5 * x)).ToArray()).Model);

            // On noisy data the 95 % interval of a new reading holds the true curve's value.
            var noise = new[] { 0.3, -0.2, 0.1, -0.4, 0.2, 0.3, -0.1, -0.2 };
            var y = X.Select((x, i) => 5 + 3 * x * x + noise[i]).ToArray();
            var fit = CurveFitter.FitPolynomial(X, y, 2);
            var (lo, hi, _) = fit.PredictInterval(9, 0.95);
            Assert.InRange(fit.Predict(9), lo, hi);
            Assert.InRange(248, lo, hi);

            var negative = X.Select(x => x - 4).ToArray();
            Assert.False(CurveFitter.FitExponential(X, negative).Ok);
            Assert.False(CurveFitter.FitLogarithmic(negative, y).Ok);
            Assert.False(CurveFitter.FitPolynomial(X.Take(2).ToList(), y, 2).Ok);
        }
    }
}
