/*
 * Draws live graphs on the studio window's canvases: a limiter transfer curve, a three-band EQ
 * response with optional high-pass and low-pass sections and draggable handles, and a phase and
 * polarity comparison of two sine waves. It also builds a modal prompt that asks for a name. Each
 * SizeChanged handler calls RenderCurves, which redraws every canvas from the current slider and
 * checkbox values, falling back to defaults when a control is null. RenderEqCurve saves the handle
 * x positions in _eqHandleX. Mouse down uses them to pick a handle and sets _eqDrag, mouse move
 * writes frequency and gain into text boxes, and mouse up sets _eqDrag back to -1.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using FENVETIA.Core;

namespace FENVETIA.UI.Controls;

public partial class AudioStudioWindow
{
    /// <summary>
    /// Builds the dialog in code and returns the trimmed text on OK, or null on Cancel, Esc or
    /// close. Because OK is disabled for whitespace-only input, a non-null result is never empty.
    /// </summary>
    string? PromptForName(string title, string initial)
    {
        // Owner plus CenterOwner centres the dialog over this window, and Tb uses theme brushes
        // when present, otherwise the given hex colours.
        var dlg = new Window { Title = title, Width = 380, SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = this, ShowInTaskbar = false,
            Background = Tb("Kt.Surface", "#262C33"), Foreground = Tb("Kt.TextFg", "#E6EDF3") };
        var lbl = new TextBlock { Text = title + ":", Margin = new Thickness(12, 12, 12, 4), TextWrapping = TextWrapping.Wrap };
        var box = new TextBox { Text = initial, Margin = new Thickness(12, 0, 12, 4),
            FontFamily = new System.Windows.Media.FontFamily("Consolas") };
        AutomationProperties.SetAutomationId(box, "StudioNameBox");
        var hint = new TextBlock { Text = "Enter = OK · Esc = Cancel", FontSize = 10,
            Margin = new Thickness(12, 0, 12, 8), Foreground = Tb("Kt.TextDim", "#9AA5B1") };
        // IsDefault makes Enter click OK, and IsCancel makes Esc close the modal dialog with a
        // false result, which is what the hint text says.
        var ok = new Button { Content = "OK", Width = 80, Margin = new Thickness(0, 0, 6, 12), IsDefault = true };
        var cancel = new Button { Content = "Cancel", Width = 80, Margin = new Thickness(0, 0, 12, 12), IsCancel = true };
        // Btn3D style if the theme resources have loaded
        if (Application.Current?.TryFindResource("Btn3D") is Style btn3d) { ok.Style = btn3d; cancel.Style = btn3d; }
        string? result = null;
        // Setting DialogResult to true closes the dialog, and ShowDialog then returns true.
        ok.Click += (_, _) => { result = box.Text.Trim(); dlg.DialogResult = true; };
        box.TextChanged += (_, _) => ok.IsEnabled = !string.IsNullOrWhiteSpace(box.Text);
        // The initial text is set before the TextChanged handler is attached, so no event fires
        // for it, and OK's starting state has to be set by hand.
        ok.IsEnabled = !string.IsNullOrWhiteSpace(box.Text);
        var bar = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        bar.Children.Add(ok); bar.Children.Add(cancel);
        var root = new StackPanel(); root.Children.Add(lbl); root.Children.Add(box); root.Children.Add(hint); root.Children.Add(bar);
        dlg.Content = root;
        // Focus and select all once loaded, so typing replaces the initial name.
        box.Loaded += (_, _) => { box.Focus(); box.SelectAll(); };
        // The captured result is returned only when OK closed the dialog; any other close returns
        // null.
        return dlg.ShowDialog() == true ? result : null;
    }

    // ---- live canvas curves ----
    void LimiterCanvas_SizeChanged(object s, SizeChangedEventArgs e) => RenderCurves();
    // The EQ curve must follow the canvas width too — on first show the canvas has width 0 at load,
    // so the curve would stay blank until a later re-render. All canvases redraw on SizeChanged.
    void EqCanvas_SizeChanged(object s, SizeChangedEventArgs e) => RenderCurves();
    /// <summary>
    /// Each renderer has its own try/catch, so an exception in one still lets the others draw.
    /// Exceptions are swallowed silently.
    /// </summary>
    void RenderCurves() { try { RenderLimiterCurve(); } catch { } try { RenderEqCurve(); } catch { } try { RenderCompCurve(); } catch { } try { RenderPhase(); } catch { } }

    void CompCanvas_SizeChanged(object s, SizeChangedEventArgs e) => RenderCurves();

    /// <summary>Two cycles of a reference sine and its delayed (optionally polarity-flipped) copy.</summary>
    void RenderPhase()
    {
        var c = PhaseCanvas;
        if (c == null) return;
        c.Children.Clear();
        double w = c.ActualWidth, h = c.ActualHeight;
        // Below 10 px the canvas is left cleared and empty; a later SizeChanged redraws it.
        if (w < 10 || h < 10) return;
        bool flip = CPolarity?.IsChecked ?? false;
        double d = SPhase?.Value ?? 0;                 // delay in samples
        // At 48 kHz a 1 kHz cycle is 48 samples, so one sample is 360/48 = 7.5 degrees.
        const double degPerSmp = 7.5;                  // degrees per sample at 1 kHz, 48 kHz
        var axis = B("#26303C"); var mid = B("#39434F"); var dim = B("#9AA7B4"); var line = B("#6B7683");
        var op = B("#4AA3FF");
        double cy = h / 2;
        c.Children.Add(new Line { X1 = 0, X2 = w, Y1 = cy, Y2 = cy, Stroke = mid, StrokeThickness = 1 });
        for (int i = 0; i <= 8; i++)
        {
            double x = (i / 8.0) * w;
            c.Children.Add(new Line { X1 = x, X2 = x, Y1 = 0, Y2 = h, Stroke = axis, StrokeThickness = 0.5 });
        }
        double amp = cy - 10, cycles = 2;
        // This converts the delay to radians of a 1 kHz cycle at 48 samples per cycle. For
        // example, d = 12 gives π/2, which matches the readout of 12 × 7.5 = 90°. With polarity
        // flipped, sign inverts the delayed copy.
        double phase = d / 48.0 * 2 * Math.PI, sign = flip ? -1 : 1;
        var a = new PointCollection(); var b = new PointCollection();
        // 241 points across two cycles; series a is the dashed reference and b is the shifted copy
        // drawn on top.
        for (int i = 0; i <= 240; i++)
        {
            double k = i / 240.0;
            double arg = k * cycles * 2 * Math.PI;
            double x = k * w;
            a.Add(new Point(x, cy - amp * Math.Sin(arg)));
            b.Add(new Point(x, cy - sign * amp * Math.Sin(arg - phase)));
        }
        c.Children.Add(new Polyline { Points = a, Stroke = line, StrokeThickness = 1.2, StrokeDashArray = new DoubleCollection { 3, 3 } });
        c.Children.Add(new Polyline { Points = b, Stroke = op, StrokeThickness = 1.8 });
        // Δt readout @ 1 kHz → samples → degrees
        double deg = d * degPerSmp;
        string flipTag = flip ? "  Ø flipped" : "";
        // The section formats show an explicit + or − sign and print zero unsigned.
        var txt = new TextBlock { Text = $"{d:+0.00;-0.00;0.00} smp = {deg:+0.0;-0.0;0.0}° @1 kHz{flipTag}",
            FontSize = 10, FontFamily = new System.Windows.Media.FontFamily("Consolas"), Foreground = dim };
        Canvas.SetLeft(txt, 6); Canvas.SetTop(txt, 4); c.Children.Add(txt);
        // The unison note appears only when the delay is effectively zero and polarity is not
        // flipped.
        if (Math.Abs(d) < 1e-4 && !flip)
        {
            var uni = new TextBlock { Text = "in unison", FontSize = 9, Foreground = dim };
            Canvas.SetLeft(uni, 6); Canvas.SetTop(uni, h - 14); c.Children.Add(uni);
        }
    }

    void PhaseCanvas_SizeChanged(object s, SizeChangedEventArgs e) => RenderCurves();

    /// <summary>
    /// Creates a new brush from a hex string on every call.
    /// </summary>
    static Brush B(string hex) => (Brush)new BrushConverter().ConvertFromString(hex)!;

    Brush Tb(string key, string fallbackHex) => TryFindResource(key) as Brush ?? B(fallbackHex);

    /// <summary>
    /// Plots output dB against input dB, both spanning −60..0 dB across the canvas.
    /// </summary>
    void RenderLimiterCurve()
    {
        var c = LimiterCanvas;
        if (c == null) return;
        c.Children.Clear();
        double w = c.ActualWidth, h = c.ActualHeight;
        if (w < 10 || h < 10) return; // first layout pass not done yet
        bool on = CLimiter?.IsChecked ?? false;
        // Drive is floored at 0.01 so tanh(drive), the normalising denominator, never reaches
        // zero.
        double drive = SDrive?.Value ?? 1; if (drive < 0.01) drive = 0.01;
        var axis = B("#26303C"); var diag = B("#39434F"); var dim = B("#9AA7B4");
        // Quarter divisions of a 60 dB span give the 15 dB grid.
        for (int i = 0; i <= 4; i++) // 15 dB grid
        {
            double x = i * w / 4, y = i * h / 4;
            c.Children.Add(new Line { X1 = x, X2 = x, Y1 = 0, Y2 = h, Stroke = axis, StrokeThickness = 0.5 });
            c.Children.Add(new Line { X1 = 0, X2 = w, Y1 = y, Y2 = y, Stroke = axis, StrokeThickness = 0.5 });
        }
        // unity diagonal (always shown): the 0 dB transfer reference
        c.Children.Add(new Line { X1 = 0, Y1 = h, X2 = w, Y2 = 0, Stroke = diag, StrokeThickness = 1,
            StrokeDashArray = new DoubleCollection { 3, 3 } });
        // OUTPUT(dB) = 20·log10(|tanh(drive·10^(in/20))| / tanh(drive)), clamped to −60..0 dB
        double den = Math.Tanh(drive);
        var pts = new PointCollection();
        const int N = 120;
        for (int i = 0; i <= N; i++)
        {
            double indb = -60.0 + 60.0 * i / N;
            double lg = Math.Pow(10, indb / 20.0);
            // Dividing by tanh(drive) keeps 0 dB in at 0 dB out. For example, drive 2 and −6 dB in
            // gives lg ≈ 0.501, tanh(1.002) ≈ 0.763, divided by tanh(2) ≈ 0.964 gives 0.791, about
            // −2.0 dB. When the limiter is off, y = lg and the curve lies on the diagonal.
            double y = on ? Math.Tanh(lg * drive) / (den <= 0 ? 1 : den) : lg;
            // The floor keeps Log10 finite (−120 dB), and the next lines clamp the result to the
            // −60 dB edge.
            if (y < 1e-6) y = 1e-6;
            double odb = 20 * Math.Log10(y);
            if (odb < -60) odb = -60;
            if (odb > 0) odb = 0;
            double x = (indb + 60) / 60.0 * w;
            double py = h - (odb + 60) / 60.0 * h;
            pts.Add(new Point(x, py));
        }
        c.Children.Add(new Polyline { Points = pts, Stroke = B(on ? "#4AA3FF" : "#55606E"), StrokeThickness = 1.6 });
        // labels
        foreach (var (t, fx) in new[] { ("-60", 0.0), ("-24", 0.6), ("0 dB", 1.0) })
        {
            var tb = new TextBlock { Text = t, FontSize = 8, Foreground = dim };
            Canvas.SetLeft(tb, Math.Min(fx * w + 2, w - 24)); Canvas.SetTop(tb, h - 12);
            c.Children.Add(tb);
        }
        if (!on)
        {
            var off = new TextBlock { Text = "limiter off", FontSize = 9, Foreground = dim };
            Canvas.SetLeft(off, 6); Canvas.SetTop(off, 4); c.Children.Add(off);
        }
    }

    void RenderEqCurve()
    {
        var c = EqCanvas;
        if (c == null) return;
        c.Children.Clear();
        // live spectrum sits behind the curve (inserted first, under the axes/curve/handles)
        if (_specPoly != null) c.Children.Insert(0, _specPoly);
        double w = c.ActualWidth, h = c.ActualHeight;
        if (w < 10 || h < 10) return; // first layout pass not done yet
        bool on = CEq?.IsChecked ?? false;
        double lowDb = SEqLow?.Value ?? 0, midDb = SEqMid?.Value ?? 0, highDb = SEqHigh?.Value ?? 0;
        double lowF = SEqLowF?.Value ?? EqfLow, midF = SEqMidF?.Value ?? EqfMid, highF = SEqHighF?.Value ?? EqfHigh;
        double lowQ = SEqLowQ?.Value ?? 0.7071, midQ = SEqMidQ?.Value ?? EqQmid, highQ = SEqHighQ?.Value ?? 0.7071;
        // HP/LP biquads are added to the curve when their toggles are on
        bool hp = CHp?.IsChecked ?? false, lp = CLp?.IsChecked ?? false;
        double hpF = SHpF?.Value ?? 80, hpQExp = SHpQ?.Value ?? 0.7071;
        double lpF = SLpF?.Value ?? 12000, lpQExp = SLpQ?.Value ?? 0.7071;
        var axis = B("#26303C"); var dim = B("#9AA7B4");
        const double fmin = 20, fmax = 20000;
        // Log frequency axis: 20 Hz maps to x = 0, 20 kHz to w, and 1 kHz to log10(50)/3 ≈
        // 0.566·w.
        double LX(double f) => (Math.Log10(f) - Math.Log10(fmin)) / (Math.Log10(fmax) - Math.Log10(fmin)) * w;
        // 0 dB is the vertical centre, and ±12 dB lies 8 px from the top or bottom edge.
        double GY(double db) => h / 2 - db / 12.0 * (h / 2 - 8);
        foreach (double f in new[] { 20, 100, 1000, 10000, 20000 })
        {
            double x = LX(f);
            c.Children.Add(new Line { X1 = x, X2 = x, Y1 = 0, Y2 = h, Stroke = axis, StrokeThickness = 0.5 });
            var tb = new TextBlock { Text = f >= 1000 ? $"{f / 1000:0}k" : $"{f:0}", FontSize = 8, Foreground = dim };
            Canvas.SetLeft(tb, Math.Min(x + 2, w - 20)); Canvas.SetTop(tb, h - 12); c.Children.Add(tb);
        }
        c.Children.Add(new Line { X1 = 0, X2 = w, Y1 = h / 2, Y2 = h / 2, Stroke = B("#39434F"), StrokeThickness = 1 });
        // low shelf + peaking mid + high shelf, evaluated at 48 kHz
        double fs48 = 48000.0;
        var pts = new PointCollection();
        // Samples 161 log-spaced frequencies and sums the dB value of each active section at each
        // one; when the EQ is off the line stays flat at 0 dB.
        for (int i = 0; i <= 160; i++)
        {
            double f = Math.Pow(10, Math.Log10(fmin) + (Math.Log10(fmax) - Math.Log10(fmin)) * i / 160);
            double db = 0;
            if (on)
            {
                db = BiquadDb(BiquadLowShelfQ(lowF, lowDb, lowQ, fs48), f, fs48)
                   + BiquadDb(BiquadPeaking(midF, midDb, midQ, fs48), f, fs48)
                   + BiquadDb(BiquadHighShelfQ(highF, highDb, highQ, fs48), f, fs48);
                if (hp) db += BiquadDb(BiquadHighPass(hpF, hpQExp, fs48), f, fs48);
                if (lp) db += BiquadDb(BiquadLowPass(lpF, lpQExp, fs48), f, fs48);
            }
            // Clamped to ±12 dB, so stronger boosts or cuts show as flat at the plot edge.
            if (db > 12) db = 12; if (db < -12) db = -12;
            pts.Add(new Point(i / 160.0 * w, GY(db)));
        }
        c.Children.Add(new Polyline { Points = pts, Stroke = B(on ? "#3FB950" : "#55606E"), StrokeThickness = 1.6 });
        // draggable handles: low/mid/high band dots, then HP/LP markers (NaN when off)
        _eqHandleX = new[] { LX(lowF), LX(midF), LX(highF), hp ? LX(hpF) : double.NaN, lp ? LX(lpF) : double.NaN };
        var gains = new[] { lowDb, midDb, highDb };
        var colors = new[] { "#E0894A", "#3FB950", "#4AA3FF" };
        for (int b = 0; b < 3; b++)
        {
            var dot = new Ellipse { Width = 11, Height = 11, Fill = B(on ? colors[b] : "#55606E"), Stroke = B("#0E1116"), StrokeThickness = 1 };
            // The 5.5 offset centres the 11 px dot on its frequency and gain.
            Canvas.SetLeft(dot, _eqHandleX[b] - 5.5); Canvas.SetTop(dot, GY(gains[b]) - 5.5);
            c.Children.Add(dot);
        }
        // HP/LP markers on the top strip (amber/purple squares)
        if (hp)
        {
            var rHp = new Rectangle { Width = 9, Height = 9, Fill = B(on ? "#C9A227" : "#55606E"), Stroke = B("#0E1116"), StrokeThickness = 1 };
            // HP and LP markers carry no gain, so they sit on a fixed top strip, centred by half
            // their 9 px width.
            Canvas.SetLeft(rHp, _eqHandleX[3] - 4.5); Canvas.SetTop(rHp, 4); c.Children.Add(rHp);
        }
        if (lp)
        {
            var rLp = new Rectangle { Width = 9, Height = 9, Fill = B(on ? "#B85CC4" : "#55606E"), Stroke = B("#0E1116"), StrokeThickness = 1 };
            Canvas.SetLeft(rLp, _eqHandleX[4] - 4.5); Canvas.SetTop(rLp, 4); c.Children.Add(rLp);
        }
        if (!on)
        {
            var off = new TextBlock { Text = "EQ off", FontSize = 9, Foreground = dim };
            Canvas.SetLeft(off, 6); Canvas.SetTop(off, 4); c.Children.Add(off);
        }
    }

    void EqCanvas_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Dragging is ignored while the EQ is off or before the first render has filled
        // _eqHandleX.
        if (!(CEq?.IsChecked ?? false) || _eqHandleX == null) return;
        double mx = e.GetPosition(EqCanvas).X;
        // Hit testing uses only horizontal distance and takes the nearest handle within 18 px.
        // Because the comparison is strict, a tie goes to the lower index.
        int best = -1; double bd = 18;
        for (int i = 0; i < _eqHandleX.Length; i++)
        {
            if (double.IsNaN(_eqHandleX[i])) continue;
            double d = Math.Abs(mx - _eqHandleX[i]);
            if (d < bd) { bd = d; best = i; }
        }
        if (best >= 0)
        {
            _eqDrag = best;
            // Capturing keeps move and up events coming to the canvas even when the pointer leaves
            // it.
            EqCanvas.CaptureMouse();
            // Applies the click position at once, so a click without any movement still sets the
            // values.
            EqCanvas_MouseMove(sender, e);
        }
    }

    void EqCanvas_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (_eqDrag < 0) return;
        double w = EqCanvas.ActualWidth, h = EqCanvas.ActualHeight;
        var p = e.GetPosition(EqCanvas);
        if (w > 10)
        {
            // Inverts LX. For example, the middle of the canvas gives 10^(1.301 + 1.5) ≈ 632 Hz,
            // which is then rounded to whole hertz and clamped to this handle's range.
            double frac = Math.Max(0, Math.Min(1, p.X / w));
            double f = Math.Pow(10, Math.Log10(20) + (Math.Log10(20000) - Math.Log10(20)) * frac);
            f = Math.Max(EqDragFMin[_eqDrag], Math.Min(EqDragFMax[_eqDrag], Math.Round(f)));
            // Maps the drag index to its frequency text box in the same order as _eqHandleX.
            TextBox fb = _eqDrag == 0 ? LEqLowF : _eqDrag == 1 ? LEqMidF : _eqDrag == 2 ? LEqHighF
                : _eqDrag == 3 ? LHpF : LLpF;
            fb.Text = f.ToString("0", System.Globalization.CultureInfo.InvariantCulture);
        }
        // Only the three bands have gain; HP and LP drags change frequency alone.
        if (_eqDrag <= 2)
        {
            // Inverts GY, rounds to 0.1 dB and clamps to ±12. For example, with h = 200 and y =
            // 50, (100 − 50) / 92 × 12 ≈ 6.52, which is written as "+6.5".
            double db = ((h / 2 - p.Y) / (h / 2 - 8)) * 12.0;
            db = Math.Max(-12, Math.Min(12, Math.Round(db * 10) / 10.0));
            TextBox gb = _eqDrag == 0 ? LEqLow : _eqDrag == 1 ? LEqMid : LEqHigh;
            gb.Text = db.ToString("+0.0;-0.0;0.0", System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    void EqCanvas_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Capture is released only if a drag was started, so a stray mouse up does nothing.
        if (_eqDrag >= 0)
        {
            _eqDrag = -1;
            EqCanvas.ReleaseMouseCapture();
        }
    }
}
