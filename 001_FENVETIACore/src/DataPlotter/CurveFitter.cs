/*
 * Fits least-squares curves to paired x and y samples and reports fit quality, an equation string
 * and prediction intervals. Each Fit method builds a design matrix, taking logs of x and/or y for
 * the exponential, logarithmic and power models, and hands it to SolveLinear. SolveLinear solves
 * the normal equations by Gauss-Jordan inversion and stores the coefficients and the inverse in a
 * FitResult. FitResult predicts in the transformed space and exponentiates when the response was
 * logged. FitAuto tries each polynomial order up to MaxOrderFor plus the three transformed models
 * and keeps the best adjusted R², while StudentT supplies the t quantile that sets interval
 * widths.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace FENVETIA.Core.DataPlotter
{
/// <summary>
/// When Ok is false, only Model, Order and Message are set, and Beta and XtXInv stay empty.
/// </summary>
public sealed class FitResult
{
public bool Ok;
public string Message = "";
public FitModel Model;
public int Order = 1;
public int N;
public int P;
public double R2;
public double AdjR2;
public double XMin, XMax;
// internals (transformed space)
internal double[] Beta = Array.Empty<double>();
/// <summary>
/// Inverse of XᵀX for the transformed design matrix; PredictInterval uses it so intervals widen
/// away from the data's centre.
/// </summary>
internal double[,] XtXInv = new double[0, 0];
/// <summary>
/// Residual standard error in transformed space, sqrt(RSS/Df).
/// </summary>
internal double Sigma;
internal int Df;
internal bool LogResponse, LogRegressor;
public string Equation = "";
/// <summary>
/// Sums Beta times the design row, which gives ln y for exponential and power models, so that value
/// is exponentiated; e.g. exponential Beta {ln 2, 0.5} at x=2 gives t = ln 2 + 1 and y = 2e ≈ 5.44.
/// </summary>
public double Predict(double x)
{
var z = DesignRow(x);
double t = 0;
for (int i = 0; i < z.Length; i++) t += Beta[i] * z[i];
return LogResponse ? Math.Exp(t) : t;
}
/// <summary>
/// Prediction interval for a new observation: se = Sigma·sqrt(1 + zᵀ(XᵀX)⁻¹z) and margin = t
/// quantile · se; confidence 0.95 gives alpha 0.05 and the 0.975 quantile. For log-response models
/// the bounds are exponentiated, so the interval is asymmetric and the returned margin is half its
/// width.
/// </summary>
public (double lo, double hi, double margin) PredictInterval(double x, double confidence)
{
var z = DesignRow(x);
int p = z.Length;
double quad = 0;
for (int i = 0; i < p; i++)
{
double s = 0;
for (int k = 0; k < p; k++) s += XtXInv[i, k] * z[k];
quad += z[i] * s;
}
// Max keeps a slightly negative quadratic form caused by rounding from producing NaN.
var se = Sigma * Math.Sqrt(1 + Math.Max(0, quad));
double alpha = 1 - Math.Clamp(confidence, 0.5, 0.9999);
double tc = StudentT.Quantile(1 - alpha / 2, Math.Max(1, Df));
double margin = tc * se;
double mid = 0;
for (int i = 0; i < p; i++) mid += Beta[i] * z[i];
if (LogResponse)
{
var lo = Math.Exp(mid - margin);
var hi = Math.Exp(mid + margin);
return (lo, hi, (hi - lo) / 2);
}
return (mid - margin, mid + margin, margin);
}
/// <summary>
/// Turns the relative half-width margin/|y| into 100/(1+rel); e.g. margin 5 at y=20 gives rel 0.25
/// and 80. The 1e-12 floor prevents division by zero when the prediction is 0.
/// </summary>
public double CertaintyPercent(double x, double confidence)
{
var y = Predict(x);
var (lo, hi, margin) = PredictInterval(x, confidence);
var scale = Math.Max(1e-12, Math.Abs(y));
var rel = margin / scale;
return Math.Clamp(100.0 / (1.0 + rel), 0, 100);
}
/// <summary>
/// Must rebuild exactly the columns used in the fit: 1, x, …, x^Order for polynomials, otherwise an
/// intercept plus x or ln x.
/// </summary>
private double[] DesignRow(double x)
{
if (Model == FitModel.Polynomial)
{
var z = new double[Order + 1];
double p = 1;
for (int i = 0; i <= Order; i++) { z[i] = p; p *= x; }
return z;
}
double u = LogRegressor ? Math.Log(x) : x;
return new double[] { 1, u };
}
}
public static class CurveFitter
{
/// <summary>
/// Caps the order at 6 and at n-2, so each tried order leaves at least one residual degree of
/// freedom, with a floor of 1; e.g. n=5 gives 3 and n=2 gives 1.
/// </summary>
public static int MaxOrderFor(int n) => Math.Max(1, Math.Min(6, n - 2));
public static FitResult FitPolynomial(IReadOnlyList<double> x, IReadOnlyList<double> y, int order)
{
// Only the first min(x.Count, y.Count) pairs are used; extra values in the longer list are
// ignored.
int n = Math.Min(x.Count, y.Count);
order = Math.Max(1, order);
if (n < order + 1) return Fail(FitModel.Polynomial, order, $"Need at least {order + 1} points for an order-{order} fit (have {n}).");
int p = order + 1;
var X = new double[n, p];
var Y = new double[n];
for (int r = 0; r < n; r++)
{
double pow = 1;
for (int j = 0; j < p; j++) { X[r, j] = pow; pow *= x[r]; }
Y[r] = y[r];
}
return SolveLinear(FitModel.Polynomial, order, X, Y, x, y, logResponse: false, logRegressor: false, formatEquation: c => EquationPoly(c));
}
public static FitResult FitExponential(IReadOnlyList<double> x, IReadOnlyList<double> y)
{
int n = Math.Min(x.Count, y.Count);
// The positivity check runs before the count check, so a short list containing a non-positive y
// reports the positivity message.
if (y.Take(n).Any(v => v <= 0)) return Fail(FitModel.Exponential, 1, "Exponential fit needs all y-values > 0.");
if (n < 3) return Fail(FitModel.Exponential, 1, "Need at least 3 points.");
var X = new double[n, 2];
var Y = new double[n];
// Fits ln y = b0 + b1·x, i.e. y = e^b0·e^(b1·x).
for (int r = 0; r < n; r++) { X[r, 0] = 1; X[r, 1] = x[r]; Y[r] = Math.Log(y[r]); }
return SolveLinear(FitModel.Exponential, 1, X, Y, x, y, logResponse: true, logRegressor: false, formatEquation: c => EquationExp(c));
}
public static FitResult FitLogarithmic(IReadOnlyList<double> x, IReadOnlyList<double> y)
{
int n = Math.Min(x.Count, y.Count);
if (x.Take(n).Any(v => v <= 0)) return Fail(FitModel.Logarithmic, 1, "Logarithmic fit needs all x-values > 0.");
if (n < 3) return Fail(FitModel.Logarithmic, 1, "Need at least 3 points.");
var X = new double[n, 2];
var Y = new double[n];
// Fits y = b0 + b1·ln x.
for (int r = 0; r < n; r++) { X[r, 0] = 1; X[r, 1] = Math.Log(x[r]); Y[r] = y[r]; }
return SolveLinear(FitModel.Logarithmic, 1, X, Y, x, y, logResponse: false, logRegressor: true, formatEquation: c => EquationLog(c));
}
public static FitResult FitPower(IReadOnlyList<double> x, IReadOnlyList<double> y)
{
int n = Math.Min(x.Count, y.Count);
if (x.Take(n).Any(v => v <= 0) || y.Take(n).Any(v => v <= 0)) return Fail(FitModel.Power, 1, "Power fit needs all x- and y-values > 0.");
if (n < 3) return Fail(FitModel.Power, 1, "Need at least 3 points.");
var X = new double[n, 2];
var Y = new double[n];
// Fits ln y = b0 + b1·ln x, i.e. y = e^b0·x^b1.
for (int r = 0; r < n; r++) { X[r, 0] = 1; X[r, 1] = Math.Log(x[r]); Y[r] = Math.Log(y[r]); }
return SolveLinear(FitModel.Power, 1, X, Y, x, y, logResponse: true, logRegressor: true, formatEquation: c => EquationPow(c)); }
/// <summary>
/// Failed candidates are dropped. The rest are ranked by adjusted R² descending, with non-finite
/// values ranked last and ties going to fewer parameters, so orders 1 and 2 both at 0.9 pick order
/// 1.
/// </summary>
public static FitResult FitAuto(IReadOnlyList<double> x, IReadOnlyList<double> y)
{
int n = Math.Min(x.Count, y.Count);
var cands = new List<FitResult>();
int maxO = MaxOrderFor(n);
for (int o = 1; o <= maxO; o++)
{
var f = FitPolynomial(x, y, o);
if (f.Ok) cands.Add(f);
}
foreach (var f in new[] { FitExponential(x, y), FitLogarithmic(x, y), FitPower(x, y) })
if (f.Ok) cands.Add(f);
if (cands.Count == 0) return Fail(FitModel.Polynomial, 1, "No model could be fitted to the selected data.");
return cands.OrderByDescending(f => double.IsFinite(f.AdjR2) ? f.AdjR2 : double.NegativeInfinity)
.ThenBy(f => f.P).First();
}
#region core solver
/// <summary>
/// Forms XᵀX and XᵀY, inverts XᵀX and sets beta = (XᵀX)⁻¹XᵀY; xOrig and yOrig are the untransformed
/// data, used for the x range and for R².
/// </summary>
private static FitResult SolveLinear(FitModel model, int order, double[,] X, double[] Yfit,
IReadOnlyList<double> xOrig, IReadOnlyList<double> yOrig, bool logResponse, bool logRegressor,
Func<double[], string> formatEquation)
{
int n = X.GetLength(0), p = X.GetLength(1);
var XtX = new double[p, p];
var XtY = new double[p];
for (int i = 0; i < p; i++)
{
for (int j = 0; j < p; j++) { double s = 0; for (int r = 0; r < n; r++) s += X[r, i] * X[r, j]; XtX[i, j] = s; }
double sy = 0; for (int r = 0; r < n; r++) sy += X[r, i] * Yfit[r]; XtY[i] = sy;
}
var inv = Invert(XtX);
if (inv == null) return Fail(model, order, "The fit is singular (data are collinear or too few distinct points). Try a lower order.");
var beta = new double[p];
for (int i = 0; i < p; i++) { double s = 0; for (int j = 0; j < p; j++) s += inv[i, j] * XtY[j]; beta[i] = s; }
double rss = 0; for (int r = 0; r < n; r++) { double yh = 0; for (int j = 0; j < p; j++) yh += beta[j] * X[r, j]; double e = Yfit[r] - yh; rss += e * e; }
// Df is floored at 1 so sigma stays finite when n equals p.
int df = Math.Max(1, n - p);
double sigma = Math.Sqrt(rss / df);
var res = new FitResult
{
Ok = true, Model = model, Order = order, N = n, P = p,
Beta = beta, XtXInv = inv, Sigma = sigma, Df = df, LogResponse = logResponse, LogRegressor = logRegressor,
Equation = formatEquation(beta),
XMin = xOrig.Take(n).Min(), XMax = xOrig.Take(n).Max()
};
// coefficient of determination on ORIGINAL y
double my = 0; for (int r = 0; r < n; r++) my += yOrig[r]; my /= n;
double ssTot = 0, ssRes = 0;
for (int r = 0; r < n; r++)
{
// Predict maps back out of log space, so R² for transformed models measures error in original y
// units, like the polynomial fits.
double pred = res.Predict(xOrig[r]);
ssRes += (yOrig[r] - pred) * (yOrig[r] - pred);
ssTot += (yOrig[r] - my) * (yOrig[r] - my);
}
// Constant y (ssTot 0) gives R² 1 when every prediction is exact, otherwise 0.
double r2 = ssTot > 0 ? 1 - ssRes / ssTot : (ssRes == 0 ? 1 : 0);
res.R2 = r2;
// E.g. R² 0.9, n 10, p 3 gives 1 - 0.1·9/7 ≈ 0.871; when n equals p it falls back to plain R².
res.AdjR2 = n - p > 0 ? 1 - (1 - r2) * (n - 1.0) / (n - p) : r2;
return res;
}
private static FitResult Fail(FitModel m, int order, string msg) => new FitResult { Ok = false, Model = m, Order = order, Message = msg };
/// <summary>
/// Gauss-Jordan elimination on [A | I] with partial pivoting, after which the right half holds A⁻¹.
/// Returns null if a column's largest available pivot is below 1e-15, which SolveLinear reports as
/// singular.
/// </summary>
private static double[,]? Invert(double[,] a)
{
int n = a.GetLength(0);
var m = new double[n, 2 * n];
for (int r = 0; r < n; r++)
{
for (int c = 0; c < n; c++) m[r, c] = a[r, c];
m[r, n + r] = 1;
}
for (int c = 0; c < n; c++)
{
int piv = c;
double best = Math.Abs(m[c, c]);
for (int r = c + 1; r < n; r++) if (Math.Abs(m[r, c]) > best) { best = Math.Abs(m[r, c]); piv = r; }
if (best < 1e-15) return null;
if (piv != c) for (int k = 0; k < 2 * n; k++) (m[c, k], m[piv, k]) = (m[piv, k], m[c, k]);
double pivv = m[c, c];
for (int k = 0; k < 2 * n; k++) m[c, k] /= pivv;
for (int r = 0; r < n; r++)
{
if (r == c) continue;
double f = m[r, c];
if (f == 0) continue;
for (int k = 0; k < 2 * n; k++) m[r, k] -= f * m[c, k];
}
}
var inv = new double[n, n];
for (int r = 0; r < n; r++) for (int c = 0; c < n; c++) inv[r, c] = m[r, n + c];
return inv;
}
#endregion
#region equations
/// <summary>
/// Both formatters pass 5 to UniversalDataParser.ToSig; Coef writes a spaced sign and formats the
/// absolute value so terms can be chained.
/// </summary>
private static string Num(double v) => UniversalDataParser.ToSig(v, 5);
private static string Coef(double v) => (v >= 0 ? "+ " : "- ") + UniversalDataParser.ToSig(Math.Abs(v), 5);
/// <summary>
/// Writes terms from the highest power down, in the form y = b2·x^2 ± |b1|·x ± |b0|; only the first
/// term carries its own sign.
/// </summary>
private static string EquationPoly(double[] b)
{
var sb = new System.Text.StringBuilder("y = ");
bool first = true;
for (int i = b.Length - 1; i >= 0; i--)
{
if (i == 0) { sb.Append(first ? Num(b[0]) : " " + Coef(b[0])); continue; }
var term = i == 1 ? "x" : $"x^{i}";
if (first) { sb.Append($"{Num(b[i])}·{term}"); first = false; }
else sb.Append($" {Coef(b[i])}·{term}");
}
return sb.ToString();
}
/// <summary>
/// The leading factor is e^b0 because b0 was fitted against ln y.
/// </summary>
private static string EquationExp(double[] b) => $"y = {Num(Math.Exp(b[0]))}·e^({Num(b[1])}·x)";
private static string EquationLog(double[] b) => $"y = {Num(b[0])} {Coef(b[1])}·ln(x)";
private static string EquationPow(double[] b) => $"y = {Num(Math.Exp(b[0]))}·x^({Num(b[1])})";
public static string ModelName(FitResult f) => f.Model switch
{
FitModel.Polynomial => f.Order == 1 ? "Linear (order 1)" : $"Polynomial (order {f.Order})",
FitModel.Exponential => "Exponential",
FitModel.Logarithmic => "Logarithmic",
FitModel.Power => "Power",
_ => f.Model.ToString()
};
#endregion
}
/// <summary>Student-t CDF / quantile via regularized incomplete beta.</summary>
public static class StudentT
{
/// <summary>
/// Solves Cdf(t) = p by bisection on t ≥ 0. It clamps p away from 0 and 1, mirrors p into the upper
/// half, doubles the bracket until it covers the target (capped at 1e8) and halves it 200 times;
/// the sign is restored for p below 0.5.
/// </summary>
public static double Quantile(double p, double df)
{
p = Math.Clamp(p, 1e-9, 1 - 1e-9);
if (df <= 0) df = 1;
bool upper = p >= 0.5;
double q = upper ? p : 1 - p;
// bisection on [0, hi]
double lo = 0, hi = 1;
while (Cdf(hi, df) < q && hi < 1e8) hi *= 2;
for (int it = 0; it < 200; it++)
{
double mid = 0.5 * (lo + hi);
if (Cdf(mid, df) < q) lo = mid; else hi = mid;
}
double x = 0.5 * (lo + hi);
return upper ? x : -x;
}
/// <summary>
/// The area beyond |t| in both tails equals I_x(df/2, 1/2) with x = df/(df+t²), and half of that is
/// one tail; e.g. t=0 gives x=1, tail 0.5 and Cdf 0.5.
/// </summary>
public static double Cdf(double t, double df)
{
double x = df / (df + t * t);
double a = RegularizedIncompleteBeta(df / 2, 0.5, x);
double tail = 0.5 * a;
return t >= 0 ? 1 - tail : tail;
}
/// <summary>Regularized incomplete beta I_x(a,b) via continued fraction (Lentz).</summary>
public static double RegularizedIncompleteBeta(double a, double b, double x)
{
if (x <= 0) return 0;
if (x >= 1) return 1;
// Prefactor x^a(1-x)^b/B(a,b), computed in log space so the gamma terms don't overflow.
double bt = Math.Exp(LogGamma(a + b) - LogGamma(a) - LogGamma(b) + a * Math.Log(x) + b * Math.Log(1 - x));
// The continued fraction is used directly below (a+1)/(a+b+2); above that point the symmetry
// I_x(a,b) = 1 - I_(1-x)(b,a) is applied instead.
if (x < (a + 1) / (a + b + 2)) return bt * ContinuedFraction(a, b, x) / a;
return 1 - bt * ContinuedFraction(b, a, 1 - x) / b;
}
/// <summary>
/// Lentz evaluation: each pass applies an even and an odd term and clamps near-zero values to
/// 1e-30. It stops when a step changes h by under 1e-12 relative, or after 300 passes.
/// </summary>
private static double ContinuedFraction(double a, double b, double x)
{
double qab = a + b, qap = a + 1, qam = a - 1;
double c = 1, d = 1 - qab * x / qap;
if (Math.Abs(d) < 1e-30) d = 1e-30;
d = 1 / d;
double h = d;
for (int m = 1; m <= 300; m++)
{
int m2 = 2 * m;
double aa = m * (b - m) * x / ((qam + m2) * (a + m2));
d = 1 + aa * d; if (Math.Abs(d) < 1e-30) d = 1e-30;
c = 1 + aa / c; if (Math.Abs(c) < 1e-30) c = 1e-30;
d = 1 / d; h *= d * c;
aa = -(a + m) * (qab + m) * x / ((a + m2) * (qap + m2));
d = 1 + aa * d; if (Math.Abs(d) < 1e-30) d = 1e-30;
c = 1 + aa / c; if (Math.Abs(c) < 1e-30) c = 1e-30;
d = 1 / d;
double del = d * c;
h *= del;
if (Math.Abs(del - 1) < 1e-12) break;
}
return h;
}
/// <summary>
/// Below 0.5 the reflection formula Γ(z)Γ(1−z) = π/sin(πz) maps z to 1−z; elsewhere a
/// fixed-coefficient series is summed.
/// </summary>
public static double LogGamma(double z)
{
double[] g = { 676.5203681218851, -1259.1392167224028, 771.3234287776531, -176.6150291621406,
12.507343278686905, -0.13857109526572012, 9.984369578019572e-6, 1.5056327351493116e-7 };
if (z < 0.5) return Math.Log(Math.PI / Math.Sin(Math.PI * z)) - LogGamma(1 - z);
z--;
double x = 0.99999999999980993;
double t = z + 7.5;
for (int i = 0; i < g.Length; i++) x += g[i] / (z + i + 1);
return 0.5 * Math.Log(2 * Math.PI) + (z + 0.5) * Math.Log(t) - t + Math.Log(x);
}
}
}
