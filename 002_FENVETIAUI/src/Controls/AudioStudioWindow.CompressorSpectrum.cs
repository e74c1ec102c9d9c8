/*
 * Draws the compressor's transfer curve and attack/release envelope from slider values, and lets
 * the user drag the threshold node to set the threshold label. It also paints a live spectrum
 * behind the EQ canvas by running a radix-2 FFT over the engine's sample tap, and supplies biquad
 * coefficient builders plus a magnitude evaluator for EQ response curves. Finally it moves the
 * section host's children into fourteen bordered blocks and applies the saved arrangement.
 * RenderCompCurve stores _compDotX, which the mouse handlers read; the FFT buffers are allocated
 * once and reused on every spectrum update.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using FENVETIA.UI.Audio;
using FENVETIA.Core.Utils;
using Forms = System.Windows.Forms;
using Shapes = System.Windows.Shapes;

namespace FENVETIA.UI.Controls;

public partial class AudioStudioWindow
{
    // ---- Componente (disenador) -----------------------------------
    private void RenderCompCurve()
    {
        // The canvas is rebuilt from scratch on every call, so each redraw starts from an empty
        // children list.
        var cv = CompCanvas; if (cv == null) return; cv.Children.Clear();
        // Skips drawing until layout has given the canvas a usable size.
        double w = cv.ActualWidth, h = cv.ActualHeight; if (w < 10 || h < 10) return;
        bool on = CComp?.IsChecked == true;
        // Falls back to defaults when sliders are null; ratio is floored at 1 so the slope above
        // threshold never exceeds unity.
        double thr = SThr?.Value ?? -18, ratio = Math.Max(1, SRatio?.Value ?? 2), mk = SMakeup?.Value ?? 0;
        // Maps -60..0 dB input linearly across the width, e.g. -30 dB lands at w/2.
        double X(double dbIn) => (dbIn + 60) / 60.0 * w;            // entrada -60..0 dB
        // Clamps output to -60..0 dB and keeps 6 px margins; with h = 112, 0 dB maps to 6 and -60
        // dB to 106.
        double Y(double dbOut) => h - 6 - (Math.Max(-60, Math.Min(0, dbOut)) + 60) / 60.0 * (h - 12); // salida 0 (top) .. -60 (abajo)
        // Hard knee: with thr -18, ratio 2 and input -6, output is -18 + 12/2 = -12 dB before
        // makeup.
        double OutDb(double dbIn) => (dbIn <= thr ? dbIn : thr + (dbIn - thr) / ratio) + mk;           // + makeup
        var grid = B("#26303C"); var lbl = B("#9AA7B4");
        // Grid every 12 dB on both axes; the labels show the input value along the bottom edge.
        foreach (double g in new double[] { -48, -36, -24, -12 })
        {
            cv.Children.Add(new Shapes.Line { X1 = X(g), X2 = X(g), Y1 = 0, Y2 = h, Stroke = grid, StrokeThickness = .5 });
            cv.Children.Add(new Shapes.Line { X1 = 0, X2 = w, Y1 = Y(g), Y2 = Y(g), Stroke = grid, StrokeThickness = .5 });
            var t = new TextBlock { Text = $"{g:0}", FontSize = 8, Foreground = lbl };
            Canvas.SetLeft(t, X(g) + 2); Canvas.SetTop(t, h - 12); cv.Children.Add(t);
        }
        // diagonal unidad (sin compresion)
        cv.Children.Add(new Shapes.Line { X1 = X(-60), Y1 = Y(-60), X2 = X(0), Y2 = Y(0), Stroke = B("#39434F"), StrokeThickness = 1 });
        // curva de compresion con rodilla
        var below = new PointCollection(); var above = new PointCollection();
        // 161 samples across -60..0 dB, a step of 0.375 dB.
        const int N = 160;
        for (int i = 0; i <= N; i++)
        {
            double di = -60 + 60.0 * i / N, o = OutDb(di);
            var p = new System.Windows.Point(X(di), Y(o));
            // Splitting at the threshold lets the part below and the part above the knee take
            // different colours.
            if (di <= thr) below.Add(p); else above.Add(p);
        }
        // Samples rarely fall exactly on thr, so the knee point is prepended to join the upper
        // segment to the lower one.
        if (above.Count > 0) above.Insert(0, new System.Windows.Point(X(thr), Y(OutDb(thr))));
        cv.Children.Add(new Shapes.Polyline { Points = below, Stroke = B(on ? "#3FB950" : "#55606E"), StrokeThickness = 1.6 });
        cv.Children.Add(new Shapes.Polyline { Points = above, Stroke = B(on ? "#56B6C2" : "#55606E"), StrokeThickness = 1.6 });
        // nodo arrastrable (umbral horizontal)
        _compDotX = X(thr);
        var dot = new Shapes.Ellipse { Width = 11, Height = 11, Fill = B(on ? "#E05561" : "#55606E"), Stroke = B("#0E1116"), StrokeThickness = 1 };
        // Offsets by half the 11 px size to centre the node on the knee.
        Canvas.SetLeft(dot, _compDotX - 5.5); Canvas.SetTop(dot, Y(OutDb(thr)) - 5.5);
        cv.Children.Add(dot);
        if (!on) cv.Children.Add(new TextBlock { Text = "Comp off", FontSize = 9, Foreground = lbl, Margin = new Thickness(6, 4, 0, 0) });
        RenderCompEnv(on);
    }

    /// <summary>
    /// Draws a schematic envelope: attack occupies a share of the width proportional to its time,
    /// and release fills the rest.
    /// </summary>
    private void RenderCompEnv(bool on)
    {
        var cv = CompEnvCanvas; if (cv == null) return; cv.Children.Clear();
        double w = cv.ActualWidth, h = cv.ActualHeight; if (w < 10 || h < 10) return;
        // Attack is floored at 0.1 ms and release at 5 ms; with 10 and 120 ms the attack segment
        // ends at w·10/130 ≈ 0.077w.
        double A = Math.Max(0.1, SAtk?.Value ?? 10), R = Math.Max(5, SRel?.Value ?? 120);
        double ax = w * (A / (A + R));                // knee visual: tramo attack / release
        double y0 = 6, y1 = h - 8;                    // y0 arriba, y1 abajo
        cv.Children.Add(new Shapes.Line { X1 = 0, X2 = w, Y1 = y0, Y2 = y0, Stroke = B("#26303C"), StrokeThickness = .5 });
        // attack: curva exponencial
        var att = new PointCollection();
        // Attack falls from the top line as 1 - e^(-4t), reaching about 98% of the drop at t = 1.
        for (int i = 0; i <= 40; i++) { double t = i / 40.0, v = Math.Exp(-4 * t); att.Add(new System.Windows.Point(ax * t, y0 + (1 - v) * (y1 - y0))); }
        cv.Children.Add(new Shapes.Polyline { Points = att, Stroke = B(on ? "#E8B849" : "#55606E"), StrokeThickness = 1.6 });
        // release: vuelta exponencial
        var rel = new PointCollection();
        // Release starts at the bottom line at ax and decays back toward the top as e^(-4t).
        for (int i = 0; i <= 60; i++) { double t = i / 60.0, v = Math.Exp(-4 * t); rel.Add(new System.Windows.Point(ax + (w - ax) * t, y0 + v * (y1 - y0))); }
        cv.Children.Add(new Shapes.Polyline { Points = rel, Stroke = B(on ? "#9E6BD9" : "#55606E"), StrokeThickness = 1.6 });
        var la = new TextBlock { Text = $"attack {A:0.0} ms", FontSize = 8, Foreground = B(on ? "#E8B849" : "#8794A1") };
        Canvas.SetLeft(la, 4); Canvas.SetTop(la, h - 12); cv.Children.Add(la);
        var lr = new TextBlock { Text = $"release {R:0} ms", FontSize = 8, Foreground = B(on ? "#9E6BD9" : "#8794A1") };
        // Keeps the release label at least 70 px from the left edge so it clears the attack label.
        Canvas.SetLeft(lr, Math.Max(ax + 6, 70)); Canvas.SetTop(lr, h - 12); cv.Children.Add(lr);
    }

    private void CompCanvas_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Ignored while the compressor is off, or while no node position is recorded (NaN).
        if (CComp?.IsChecked != true || double.IsNaN(_compDotX)) return;
        // Only the horizontal distance is checked, with an 18 px tolerance either side of the
        // node.
        if (Math.Abs(e.GetPosition(CompCanvas).X - _compDotX) > 18) return; // solo si se agarra el nodo
        // Capturing keeps move events coming when the pointer leaves the canvas; the immediate
        // move call snaps the threshold to the press point.
        _compDrag = true; CompCanvas.CaptureMouse(); CompCanvas_MouseMove(sender, e);
    }
    private void CompCanvas_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_compDrag) return;
        double w = CompCanvas.ActualWidth; if (w < 10) return;
        double x = Math.Max(0, Math.Min(1, e.GetPosition(CompCanvas).X / w));
        // Rounds to 0.1 dB; a pointer at 70% of the width gives -18.0.
        double thr = Math.Round((-60 + 60 * x) * 10) / 10.0;   // umbral 0.1 dB
        // Invariant culture keeps the decimal point a '.', whatever the system locale.
        LThr.Text = thr.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
    }
    private void CompCanvas_MouseUp(object sender, MouseButtonEventArgs e)
    { if (_compDrag) { _compDrag = false; CompCanvas.ReleaseMouseCapture(); } }

    private void UpdateSpectrum()
    {
        // Works only while the EQ panel is visible, so no FFT runs for a hidden panel.
        var cv = EqCanvas; if (cv == null || PanelEq == null || PanelEq.Visibility != Visibility.Visible) return;
        var eng = AudioEngineService.I;
        if (!eng.IsPlaying)
        {
            // A stopped engine flattens the spectrum; a paused one keeps the last frame.
            if (!eng.IsPaused && _specPoly != null && _specPoly.Points.Count > 0) _specPoly.Points = new PointCollection(); // silencio = liso, congela en pausa
            return;
        }
        double w = cv.ActualWidth, h = cv.ActualHeight; if (w < 10 || h < 10) return;
        int cap = eng.SpectrumTapCapacity;
        // Sized by the capacity reported on the first call and reused afterwards.
        _specTap ??= new float[cap];
        // Fewer than 512 samples leaves the previous frame on screen.
        int n = eng.CopySpectrumTap(_specTap); if (n < 512) return;
        // FFT radix-2 sobre las ultimas N muestras (ventana Hann)
        int N = 1; while (N * 2 <= n) N *= 2; if (N > 4096) N = 4096;
        _specRe ??= new double[4096]; _specIm ??= new double[4096];
        // The offset selects the most recent N samples of the tap.
        int off = n - N;
        for (int i = 0; i < N; i++)
        {
            // Hann window; it tapers the block ends to limit spectral leakage.
            double ham = 0.5 * (1 - Math.Cos(2 * Math.PI * i / (N - 1)));
            _specRe[i] = _specTap[off + i] * ham; _specIm[i] = 0;
        }
        FftRadix2(_specRe!, _specIm!, N);
        // 128 log-spaced bands from 20 Hz to 20 kHz, computed assuming a 48 kHz rate.
        const int BINS = 128; double fMin = 20, fMax = 20000, rate = 48000;
        // 2/N scales a one-sided spectrum, and a further ×2 offsets the Hann window's 0.5 coherent
        // gain.
        double gain = 4.0 / N; // normaliza amplitud de la FFT
        var pts = new PointCollection(BINS + 2);
        // Starting at the bottom-left and ending at the bottom-right closes the filled polygon
        // along the baseline.
        pts.Add(new System.Windows.Point(0, h));
        double logMin = Math.Log10(fMin), logSpan = Math.Log10(fMax) - logMin;
        for (int b = 0; b < BINS; b++)
        {
            // Band edges grow by a factor of 1000^(1/128), so band 0 spans 20 Hz to about 21.1 Hz.
            double f0 = Math.Pow(10, logMin + logSpan * b / BINS), f1 = Math.Pow(10, logMin + logSpan * (b + 1) / BINS);
            // i0 ≥ 1 skips the DC bin, i1 stays below Nyquist, and i1 ≥ i0 gives narrow low bands
            // at least one FFT bin; with N = 4096 each bin is about 11.7 Hz wide.
            int i0 = Math.Max(1, (int)(f0 * N / rate)), i1 = Math.Min(N / 2 - 1, Math.Max(i0, (int)Math.Ceiling(f1 * N / rate)));
            double mag = 0;
            for (int i = i0; i <= i1; i++) { double m = Math.Sqrt(_specRe![i] * _specRe[i] + _specIm![i] * _specIm[i]); if (m > mag) mag = m; } // pico del bin
            // The 1e-9 term keeps the logarithm finite for silent bins.
            double db = 20 * Math.Log10(mag * gain + 1e-9);
            const double floorDb = -78; if (db < floorDb) db = floorDb; if (db > 0) db = 0;
            double px = (b + 0.5) / BINS * w;
            // Maps 0 dB to y = 4 and the -78 dB floor to h - 4.
            double py = 4 + (0 - db) / (0 - floorDb) * (h - 8);
            pts.Add(new System.Windows.Point(px, py));
        }
        pts.Add(new System.Windows.Point(w, h));
        _specPoly ??= new Shapes.Polygon { Fill = B("#2656B6C2"), Stroke = B("#6656B6C2"), StrokeThickness = 1, IsHitTestVisible = false };
        // Inserted at index 0 so it draws behind the other EQ canvas elements; hit testing is off
        // so it does not block mouse input.
        if (!EqCanvas.Children.Contains(_specPoly)) EqCanvas.Children.Insert(0, _specPoly);
        _specPoly.Points = pts;
    }

    /// <summary>
    /// In-place iterative Cooley-Tukey; n must be a power of two and both arrays must hold at least
    /// n values.
    /// </summary>
    private static void FftRadix2(double[] re, double[] im, int n)
    {
        for (int i = 1, j = 0; i < n; i++)
        {
            // Increments j as a bit-reversed counter, so j is the bit reversal of i.
            int bit = n >> 1; for (; (j & bit) != 0; bit >>= 1) j ^= bit; j ^= bit;
            // The i < j test swaps each pair only once.
            if (i < j) { (re[i], re[j]) = (re[j], re[i]); (im[i], im[j]) = (im[j], im[i]); }
        }
        for (int len = 2; len <= n; len <<= 1)
        {
            // Twiddle step for this stage; each butterfly group rotates by it.
            double ang = -2 * Math.PI / len, cos = Math.Cos(ang), sin = Math.Sin(ang);
            for (int i = 0; i < n; i += len)
            {
                double wr = 1, wi = 0;
                for (int k = 0; k < len / 2; k++)
                {
                    int a = i + k, b = i + k + len / 2;
                    double tr = re[b] * wr - im[b] * wi, ti = re[b] * wi + im[b] * wr;
                    re[b] = re[a] - tr; im[b] = im[a] - ti; re[a] += tr; im[a] += ti;
                    // Advances the twiddle by complex multiplication instead of calling Cos and
                    // Sin for every k.
                    double nwr = wr * cos - wi * sin; wi = wr * sin + wi * cos; wr = nwr;
                }
            }
        }
    }

    // ---- Biquads RBJ (cálculo de la respuesta del EQ) --
    /// Shelf low / peaking / shelf high RBJ → (b0,b1,b2,a0,a1,a2).
    private static double[] BiquadLowShelf(double f0, double dbGain, double sr)
    {
        // A = 10^(dB/40) is the square root of the linear gain; with Q fixed at 1 the (1/Q - 1)
        // term vanishes, leaving al = sin(w0)/√2. At 0 dB, A = 1 and the numerator equals the
        // denominator, so the response is flat.
        double A = Math.Pow(10, dbGain / 40), w0 = 2 * Math.PI * f0 / sr, cw = Math.Cos(w0), sw = Math.Sin(w0), Q = 1.0;
        double al = sw / 2 * Math.Sqrt((A + 1 / A) * (1 / Q - 1) + 2), ta = 2 * Math.Sqrt(A) * al;
        double b0 = A * ((A + 1) - (A - 1) * cw + ta), b1 = 2 * A * ((A - 1) - (A + 1) * cw), b2 = A * ((A + 1) - (A - 1) * cw - ta);
        double a0 = (A + 1) + (A - 1) * cw + ta, a1 = -2 * ((A - 1) + (A + 1) * cw), a2 = (A + 1) + (A - 1) * cw - ta;
        return new[] { b0, b1, b2, a0, a1, a2 };
    }
    /// <summary>
    /// Mirror of the low shelf, with the signs of the (A - 1)·cos terms flipped.
    /// </summary>
    private static double[] BiquadHighShelf(double f0, double dbGain, double sr)
    {
        double A = Math.Pow(10, dbGain / 40), w0 = 2 * Math.PI * f0 / sr, cw = Math.Cos(w0), sw = Math.Sin(w0), Q = 1.0;
        double al = sw / 2 * Math.Sqrt((A + 1 / A) * (1 / Q - 1) + 2), ta = 2 * Math.Sqrt(A) * al;
        double b0 = A * ((A + 1) + (A - 1) * cw + ta), b1 = -2 * A * ((A - 1) + (A + 1) * cw), b2 = A * ((A + 1) + (A - 1) * cw - ta);
        double a0 = (A + 1) - (A - 1) * cw + ta, a1 = 2 * ((A - 1) - (A + 1) * cw), a2 = (A + 1) - (A - 1) * cw - ta;
        return new[] { b0, b1, b2, a0, a1, a2 };
    }
    private static double[] BiquadPeaking(double f0, double dbGain, double Q, double sr)
    {
        // The bandwidth term is sin(w0)/(2Q); at 0 dB, b equals a and the filter is flat.
        double A = Math.Pow(10, dbGain / 40), w0 = 2 * Math.PI * f0 / sr, cw = Math.Cos(w0), al = Math.Sin(w0) / (2 * Q);
        double b0 = 1 + al * A, b1 = -2 * cw, b2 = 1 - al * A, a0 = 1 + al / A, a1 = -2 * cw, a2 = 1 - al / A;
        return new[] { b0, b1, b2, a0, a1, a2 };
    }
    /// Respuesta en dB de un biquad en frecuencia f.
    private static double BiquadDb(double[] c, double f, double sr)
    {
        // Evaluates |H(e^jw)| from the real and imaginary parts of the numerator and denominator,
        // returning 0 dB when the denominator is near zero.
        double w = 2 * Math.PI * f / sr, cw = Math.Cos(w), cw2 = Math.Cos(2 * w), sw = Math.Sin(w), sw2 = Math.Sin(2 * w);
        double b0 = c[0], b1 = c[1], b2 = c[2], a0 = c[3], a1 = c[4], a2 = c[5];
        double nr = b0 + b1 * cw + b2 * cw2, ni = -(b1 * sw + b2 * sw2), dr = a0 + a1 * cw + a2 * cw2, di = -(a1 * sw + a2 * sw2);
        double num = Math.Sqrt(nr * nr + ni * ni), den = Math.Sqrt(dr * dr + di * di);
        return den < 1e-12 ? 0 : 20 * Math.Log10(num / den);
    }
    // Variantes con Q editable
    private static double[] BiquadLowShelfQ(double f0, double dbGain, double Q, double sr)
    {
        // Same shelf as above, except the slope term is sin(w0)/(2Q), with Q supplied by the
        // caller.
        double A = Math.Pow(10, dbGain / 40), w0 = 2 * Math.PI * f0 / sr, cw = Math.Cos(w0), sw = Math.Sin(w0), al = sw / (2 * Q), ta = 2 * Math.Sqrt(A) * al;
        return new[] { A * ((A + 1) - (A - 1) * cw + ta), 2 * A * ((A - 1) - (A + 1) * cw), A * ((A + 1) - (A - 1) * cw - ta), (A + 1) + (A - 1) * cw + ta, -2 * ((A - 1) + (A + 1) * cw), (A + 1) + (A - 1) * cw - ta };
    }
    private static double[] BiquadHighShelfQ(double f0, double dbGain, double Q, double sr)
    {
        double A = Math.Pow(10, dbGain / 40), w0 = 2 * Math.PI * f0 / sr, cw = Math.Cos(w0), sw = Math.Sin(w0), al = sw / (2 * Q), ta = 2 * Math.Sqrt(A) * al;
        return new[] { A * ((A + 1) + (A - 1) * cw + ta), -2 * A * ((A - 1) + (A + 1) * cw), A * ((A + 1) + (A - 1) * cw - ta), (A + 1) - (A - 1) * cw + ta, 2 * ((A - 1) - (A + 1) * cw), (A + 1) - (A - 1) * cw - ta };
    }
    /// Cortes HP/LP — coeficientes estándar.
    private static double[] BiquadHighPass(double f0, double Q, double sr) { double w0 = 2 * Math.PI * f0 / sr, cw = Math.Cos(w0), al = Math.Sin(w0) / (2 * Q); return new[] { (1 + cw) / 2, -(1 + cw), (1 + cw) / 2, 1 + al, -2 * cw, 1 - al }; }
    /// <summary>
    /// At DC the numerator sums to 2(1 - cos w0) and the denominator to 2 - 2cos w0, giving exactly
    /// 0 dB.
    /// </summary>
    private static double[] BiquadLowPass(double f0, double Q, double sr) { double w0 = 2 * Math.PI * f0 / sr, cw = Math.Cos(w0), al = Math.Sin(w0) / (2 * Q); return new[] { (1 - cw) / 2, 1 - cw, (1 - cw) / 2, 1 + al, -2 * cw, 1 - al }; }

    /// <summary>
    /// The foreground is a resource reference, so the header follows later changes to the
    /// Kt.TextDim theme resource.
    /// </summary>
    private static System.Windows.Controls.TextBlock MiniHead(string t)
    {
        var head = new System.Windows.Controls.TextBlock { Text = t, FontSize = 11, FontWeight = System.Windows.FontWeights.SemiBold, Margin = new Thickness(0, 4, 0, 2) };
        head.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "Kt.TextDim");
        return head;
    }

    // ---- BLOQUES REORDENABLES -----------------------------------------
    /// <summary>The direct child of SectionsHost that holds el.</summary>
    private UIElement FirstChildContaining(FrameworkElement el)
    {
        // Passes SectionOf a holder of SectionsHost by reference to find which host child contains
        // el.
        var r = new SectionsHostRef { host = SectionsHost };
        return SectionOf(el, ref r);
    }

    private void InitBlockLayout()
    {
        try
        {
            var host = SectionsHost;   // cuerpo: todos los bloques viven como hermanos directos
            var children = host.Children;
            // Each entry names the first and last element of a block; a coupled block also takes
            // the separator just before it.
            var map = new (string id, FrameworkElement from, FrameworkElement to, bool coupledJoiner)[]
            {
                ("B1", TglMeters, PanelMeters, false),
                ("B2", CmbPreset, CmbPreset, true),
                ("B3", TglWave, BtnTpPlayPause, false),
                ("B4", SVol, SVol, true),
                ("B5", CLimiter, CLimiter, true),
                ("B6", TglLimiter, PanelLimiter, false),
                ("B7", LblFileLen, STrimEndMs, false),
                ("B8", TglEq, PanelEq, false),
                ("B9", CEq, CEq, false),
                ("B10", TglComp, PanelComp, false),
                ("B11", CComp, CComp, false),
                ("B12", CPolarity, CPolarity, true),
                ("B13", TglPhase, PanelPhase, false),
                ("B14", CMute, CMute, true),
            };
            var ranges = new List<(string id, int first, int last)>();
            foreach (var (id, from, to, coupled) in map)
            {
                // IndexOf returns -1 for an element not found in the host, and the check below
                // then rejects the range.
                int f = children.IndexOf(FirstChildContaining(from)), l = children.IndexOf(FirstChildContaining(to));
                if (coupled) f--;                       // arrastra el separador previo (joiner)
                // Every range is checked before any child is removed, so a bad range leaves the
                // host untouched and the catch keeps the classic layout.
                if (f < 0 || l < f) throw new InvalidOperationException($"bad block range {id} ({f}..{l})");
                ranges.Add((id, f, l));
            }
            var payload = new Dictionary<string, List<UIElement>>();
            // Removing from the highest start index first keeps the indices of ranges not yet
            // processed valid; Insert(0) restores each block's original child order.
            foreach (var r in ranges.OrderByDescending(r => r.first))
            {
                var got = new List<UIElement>();
                for (int i = r.last; i >= r.first; i--) { got.Insert(0, children[i]); children.RemoveAt(i); }
                payload[r.id] = got;
            }
            foreach (var r in ranges)
            {
                // Def reports whether the block is a visualisation; other blocks get a
                // horizontal-only ScrollViewer.
                var def = Services.StudioLayoutService.Def(r.id);
                UIElement content;
                var inner = new StackPanel();
                if (r.id == "B9") inner.Children.Add(MiniHead("EQ CONTROLS"));            // cabeceras de las partes
                if (r.id == "B11") inner.Children.Add(MiniHead("COMPRESSOR CONTROLS"));
                foreach (var el in payload[r.id]) inner.Children.Add(el);
                content = inner;
                if (!def.IsViz)
                {
                    var sv = new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled, Content = content };
                    content = sv;
                }
                _blk[r.id] = new Border { Child = content, Padding = new Thickness(0, 0, 6, 0) };
            }
            // Records the limiter and phase canvas heights as they were before any layout is
            // applied.
            _blkOrigH["B6"] = LimiterCanvas.Height; _blkOrigH["B13"] = PhaseCanvas.Height;
            // The ready flag is set before the saved layout is applied.
            _blocksReady = true;
            ApplyBlockLayout(Services.StudioLayoutService.Load());
            Logger.Log("[StudioLayout] 14 blocks extracted; saved arrangement applied.");
        }
        catch (Exception ex) { Logger.Log("[StudioLayout] init failed — classic layout kept: " + ex.Message); }
    }
}
