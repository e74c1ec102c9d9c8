using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace FENVETIA.UI.DataCollation;

/// <summary>
/// The collation window's chart of readings over time: traces stacked in panels (one panel per
/// Panel key, each with its own scale), shaded bands, and set-point and limit lines. x is seconds
/// from an origin, read on the axis as the time of day (Clock), minutes or hours. Wheel = zoom,
/// drag = zoom to a stretch or select one (Drag), double-click = everything.
/// </summary>
public sealed class TraceChart : FrameworkElement
{
    public sealed class Trace
    {
        public string Name = "", Unit = "", Panel = "";
        public double[] X = [], Y = [];
        public Color Colour = Colors.SteelBlue;
        /// <summary>Drawn half transparent.</summary>
        public bool Faint;
        /// <summary>Left out of the legend and of the panel's scale.</summary>
        public bool Quiet;
        public double Thickness = 1.5;
    }

    /// <summary>A shaded stretch of x. An empty Panel shades every panel.</summary>
    public sealed class Band
    {
        public double X0, X1;
        public Color Colour = LookC;
        public bool Hatch, Strong;
        public string Panel = "", Label = "";
    }

    /// <summary>A level across one panel: dotted, or dashed red when it is a limit.</summary>
    public sealed class HLine
    {
        public string Panel = "", Label = "";
        public double Y;
        public bool Limit;
    }

    public enum XKind { Clock, Minutes, Hours }
    public enum DragAction { Select, Zoom }

    public static readonly Color[] Palette =
    {
        Color.FromRgb(31, 119, 180), Color.FromRgb(214, 39, 40), Color.FromRgb(44, 160, 44),
        Color.FromRgb(148, 103, 189), Color.FromRgb(255, 127, 14), Color.FromRgb(23, 190, 207),
        Color.FromRgb(140, 86, 75), Color.FromRgb(227, 119, 194), Color.FromRgb(188, 189, 34),
        Color.FromRgb(17, 95, 154),
    };

    // The traffic-light colours: fine, worth a look, out of limits, a note; and set aside.
    public static readonly Color OkC = Color.FromRgb(46, 157, 87);
    public static readonly Color LookC = Color.FromRgb(224, 155, 26);
    public static readonly Color BadC = Color.FromRgb(214, 58, 58);
    public static readonly Color NoteC = Color.FromRgb(74, 120, 176);
    public static readonly Color AsideC = Color.FromRgb(154, 160, 166);

    /// <summary>A reading as a label: fewer decimals the larger it is, so -20, 37.25, 0.125.</summary>
    public static string Num(double v)
    {
        if (!double.IsFinite(v)) return "-";
        double a = Math.Abs(v);
        return v.ToString(a >= 1000 ? "#,0" : a >= 100 ? "0.#" : a >= 10 ? "0.##" : "0.###", CultureInfo.InvariantCulture);
    }

    public DragAction Drag = DragAction.Zoom;
    public string EmptyText = "Nothing to show";
    public bool ShowLegend = true;
    public int TraceCount => _traces.Count;
    /// <summary>Raised when a stretch is dragged with Drag = Select: its x from and to.</summary>
    public event Action<double, double>? Selected;

    private List<Trace> _traces = [];
    private List<Band> _bands = [];
    private List<HLine> _lines = [];
    private XKind _xkind;
    private DateTime _origin;
    private double _min, _max;               // the x every trace spans
    private double _v0, _v1;                 // the x shown
    private (double A, double B)? _mark;     // a selected or focused stretch, boxed in colour
    private Point? _dragFrom;
    private double _dragTo;
    private bool _paper;                     // drawing a picture: fixed light colours, not the theme

    private const double Left = 70, RightPad = 16, Top = 8, BottomH = 42, Gap = 14;

    public TraceChart()
    {
        MinHeight = 200;
        ClipToBounds = true;
    }

    /// <summary>The x shown, from and to.</summary>
    public (double, double) View => (_v0, _v1);

    /// <summary>
    /// New traces, bands and lines. The view goes back to everything unless keep is set and there
    /// is a view to keep.
    /// </summary>
    public void SetData(List<Trace> traces, List<Band> bands, List<HLine> lines, XKind xkind, DateTime origin = default, bool keep = false)
    {
        _traces = traces ?? [];
        _bands = bands ?? [];
        _lines = lines ?? [];
        _xkind = xkind;
        _origin = origin;
        _min = double.PositiveInfinity;
        _max = double.NegativeInfinity;
        foreach (var t in _traces)
            foreach (var x in t.X)
                if (double.IsFinite(x)) { _min = Math.Min(_min, x); _max = Math.Max(_max, x); }
        if (!(_max >= _min)) { _min = 0; _max = 1; }
        // A single time still gets a width to draw across.
        if (_max == _min) _max = _min + 1;
        if (!keep || !(_v1 > _v0)) { _v0 = _min; _v1 = _max; _mark = null; }
        InvalidateVisual();
    }

    public void SetView(double x0, double x1)
    {
        if (!(x1 > x0)) return;
        // Kept inside the data, and never narrower than a hundred-thousandth of it.
        double minSpan = Math.Max((_max - _min) / 1e5, 1e-3);
        _v0 = Math.Max(_min, x0);
        _v1 = Math.Min(_max, x1);
        if (_v1 - _v0 < minSpan) { double c = (x0 + x1) / 2; _v0 = c - minSpan / 2; _v1 = c + minSpan / 2; }
        InvalidateVisual();
    }

    /// <summary>Show one stretch with some of what comes before and after it, boxed in colour.</summary>
    public void FocusRange(double x0, double x1)
    {
        if (x1 < x0) (x0, x1) = (x1, x0);
        _mark = (x0, x1);
        // 60 % of the stretch on either side, at least 2 % of the whole log.
        double pad = Math.Max((x1 - x0) * 0.6, (_max - _min) * 0.02);
        SetView(x0 - pad, x1 + pad);
    }

    public void ShowAll()
    {
        _v0 = _min;
        _v1 = _max;
        InvalidateVisual();
    }

    public void ClearMark()
    {
        _mark = null;
        InvalidateVisual();
    }

    /// <summary>The chart drawn at the given size in light colours, for the clipboard, a file or a report.</summary>
    public BitmapSource ToBitmap(int width, int height)
    {
        var v = new DrawingVisual();
        _paper = true;
        try { using (var dc = v.RenderOpen()) Paint(dc, new Size(width, height)); }
        finally { _paper = false; }
        var bmp = new RenderTargetBitmap(Math.Max(1, width), Math.Max(1, height), 96, 96, PixelFormats.Pbgra32);
        bmp.Render(v);
        bmp.Freeze();
        return bmp;
    }

    // ---------------------------------------------------------------- drawing

    private Brush Res(string key, Color fallback)
        => _paper ? new SolidColorBrush(fallback) : TryFindResource(key) as Brush ?? new SolidColorBrush(fallback);

    private FormattedText Text(string s, double size, Brush b, bool bold = false) =>
        new(s ?? "", CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal, bold ? FontWeights.SemiBold : FontWeights.Normal, FontStretches.Normal),
            size, b, VisualTreeHelper.GetDpi(this).PixelsPerDip);

    private static Brush Alpha(Color c, byte a) => new SolidColorBrush(Color.FromArgb(a, c.R, c.G, c.B));

    protected override void OnRender(DrawingContext dc) => Paint(dc, new Size(ActualWidth, ActualHeight));

    private void Paint(DrawingContext dc, Size size)
    {
        double w = size.Width, h = size.Height;
        var bg = Res("Kt.Surface", Colors.White);
        var fg = Res("Kt.TextFg", Colors.Black);
        var dim = Res("Kt.TextDim", Colors.DimGray);
        var gridPen = new Pen(Res("Kt.Grid.Lines", Color.FromRgb(225, 229, 233)), 1);
        var framePen = new Pen(Res("Kt.Border", Color.FromRgb(170, 176, 182)), 1);
        var accent = (Res("Kt.Accent", Color.FromRgb(45, 125, 246)) as SolidColorBrush)?.Color ?? Color.FromRgb(45, 125, 246);
        var veil = Alpha((bg as SolidColorBrush)?.Color ?? Colors.White, 210);   // behind text on the traces
        dc.DrawRectangle(bg, null, new Rect(0, 0, w, h));

        var panels = _traces.Select(t => t.Panel).Distinct().ToList();
        if (panels.Count == 0 || w < Left + RightPad + 40 || h < Top + BottomH + 40)
        {
            var e = Text(EmptyText, 14, dim);
            dc.DrawText(e, new Point(Math.Max(4, (w - e.Width) / 2), Math.Max(4, (h - e.Height) / 2)));
            return;
        }

        double right = w - RightPad, bottom = h - BottomH;
        double ph = (bottom - Top - Gap * (panels.Count - 1)) / panels.Count;
        double span = Math.Max(1e-9, _v1 - _v0);
        double X(double x) => Left + (x - _v0) / span * (right - Left);

        // vertical grid lines and the x labels under the last panel
        var ticks = XTicks(right - Left);
        foreach (var (x, _) in ticks)
            dc.DrawLine(gridPen, new Point(X(x), Top), new Point(X(x), bottom));

        for (int pi = 0; pi < panels.Count; pi++)
        {
            var key = panels[pi];
            var rect = new Rect(Left, Top + pi * (ph + Gap), right - Left, Math.Max(10, ph));
            var mine = _traces.Where(t => t.Panel == key).ToList();
            var (lo, hi) = YRange(mine, key);
            double Y(double v) => rect.Bottom - (v - lo) / (hi - lo) * rect.Height;

            foreach (var tk in NiceTicks(lo, hi, Math.Max(2, (int)(rect.Height / 38))))
            {
                double y = Y(tk);
                if (y < rect.Top - 0.5 || y > rect.Bottom + 0.5) continue;
                dc.DrawLine(gridPen, new Point(Left, y), new Point(right, y));
                var ft = Text(Num(tk), 10.5, dim);
                dc.DrawText(ft, new Point(Left - 6 - ft.Width, y - ft.Height / 2));
            }

            dc.PushClip(new RectangleGeometry(rect));
            foreach (var b in _bands.Where(b => b.Panel.Length == 0 || b.Panel == key))
            {
                double x0 = Math.Max(rect.Left, X(Math.Min(b.X0, b.X1))), x1 = Math.Min(rect.Right, X(Math.Max(b.X0, b.X1)));
                if (x1 <= x0) continue;
                var br = new Rect(x0, rect.Top, Math.Max(1, x1 - x0), rect.Height);
                dc.DrawRectangle(Alpha(b.Colour, b.Strong ? (byte)80 : (byte)40), null, br);
                if (b.Hatch)
                {
                    // Diagonal lines 8 px apart across the band.
                    var hp = new Pen(Alpha(b.Colour, 200), 1);
                    dc.PushClip(new RectangleGeometry(br));
                    for (double s = br.Left - br.Height; s < br.Right; s += 8)
                        dc.DrawLine(hp, new Point(s, br.Bottom), new Point(s + br.Height, br.Top));
                    dc.Pop();
                }
                // A band on every panel is labelled once, on the first.
                if (b.Label.Length > 0 && (b.Panel.Length > 0 || pi == 0))
                    dc.DrawText(Text(b.Label, 10, fg, true), new Point(x0 + 2, rect.Top + 1));
            }
            foreach (var l in _lines.Where(l => l.Panel == key))
            {
                double y = Y(l.Y);
                var pen = l.Limit
                    ? new Pen(new SolidColorBrush(BadC), 1.3) { DashStyle = new DashStyle(new[] { 6.0, 4.0 }, 0) }
                    : new Pen(dim, 1.2) { DashStyle = new DashStyle(new[] { 1.0, 3.0 }, 0) };
                dc.DrawLine(pen, new Point(rect.Left, y), new Point(rect.Right, y));
                var ft = Text(l.Label, 10, l.Limit ? new SolidColorBrush(BadC) : dim);
                dc.DrawText(ft, new Point(rect.Right - ft.Width - 4, y - ft.Height - 1));
            }
            foreach (var t in mine) DrawTrace(dc, t, X, Y, rect);
            dc.Pop();
            dc.DrawRectangle(null, framePen, rect);

            // The panel's name, then the legend: a colour stroke and a name per trace.
            double lx = rect.Left + 8, ly = rect.Top + 4;
            var head = Text(key, 11, fg, true);
            dc.DrawRectangle(veil, null, new Rect(lx - 3, ly, head.Width + 6, head.Height));
            dc.DrawText(head, new Point(lx, ly));
            lx += head.Width + 14;
            if (!ShowLegend) continue;
            foreach (var t in mine.Where(t => !t.Quiet))
            {
                var ft = Text(t.Name, 11, fg);
                if (lx + 24 + ft.Width > rect.Right - 8) { lx = rect.Left + 8; ly += ft.Height + 2; }
                if (ly + ft.Height > rect.Bottom) break;
                dc.DrawRectangle(veil, null, new Rect(lx - 3, ly, ft.Width + 30, ft.Height));
                dc.DrawLine(new Pen(new SolidColorBrush(t.Colour), 3), new Point(lx, ly + ft.Height / 2), new Point(lx + 18, ly + ft.Height / 2));
                dc.DrawText(ft, new Point(lx + 24, ly));
                lx += 24 + ft.Width + 16;
            }
        }

        foreach (var (x, label) in ticks)
        {
            var parts = label.Split('\n');
            for (int i = 0; i < parts.Length; i++)
            {
                var ft = Text(parts[i], 10.5, dim);
                dc.DrawText(ft, new Point(Math.Max(Left - 10, Math.Min(right - ft.Width, X(x) - ft.Width / 2)), bottom + 4 + i * 13));
            }
        }
        var caption = _xkind switch
        {
            XKind.Minutes => "minutes" + (_origin > DateTime.MinValue ? " from " + _origin.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture) : " from the start"),
            XKind.Hours => "hours from each log's start",
            _ => "",
        };
        if (caption.Length > 0)
        {
            var ft = Text(caption, 10.5, dim);
            dc.DrawText(ft, new Point(right - ft.Width, h - ft.Height - 2));
        }

        if (_mark is { } m)
        {
            double a = Math.Max(Left, X(m.A)), b = Math.Min(right, X(m.B));
            if (b >= a) dc.DrawRectangle(Alpha(accent, 36), new Pen(new SolidColorBrush(accent), 1.6), new Rect(a, Top, Math.Max(2, b - a), bottom - Top));
        }
        if (_dragFrom is { } df)
        {
            double a = Math.Max(Left, Math.Min(df.X, _dragTo)), b = Math.Min(right, Math.Max(df.X, _dragTo));
            if (b > a) dc.DrawRectangle(Alpha(accent, 28), new Pen(new SolidColorBrush(accent), 1) { DashStyle = new DashStyle(new[] { 4.0, 3.0 }, 0) }, new Rect(a, Top, b - a, bottom - Top));
        }
    }

    /// <summary>The panel's scale: its readings in view (quiet traces left out) and its lines, with 6 % to spare.</summary>
    private (double, double) YRange(List<Trace> mine, string key)
    {
        double lo = double.PositiveInfinity, hi = double.NegativeInfinity;
        foreach (var t in mine.Where(t => !t.Quiet))
        {
            int n = Math.Min(t.X.Length, t.Y.Length);
            for (int i = 0; i < n; i++)
            {
                if (t.X[i] < _v0 || t.X[i] > _v1 || !double.IsFinite(t.Y[i])) continue;
                lo = Math.Min(lo, t.Y[i]); hi = Math.Max(hi, t.Y[i]);
            }
        }
        foreach (var l in _lines.Where(l => l.Panel == key && double.IsFinite(l.Y))) { lo = Math.Min(lo, l.Y); hi = Math.Max(hi, l.Y); }
        if (!(hi >= lo)) return (0, 1);
        if (hi == lo) { double s = Math.Max(1, Math.Abs(lo) * 0.05); return (lo - s, hi + s); }
        double pad = (hi - lo) * 0.06;
        return (lo - pad, hi + pad);
    }

    /// <summary>
    /// One polyline per stretch without gaps (a NaN breaks the line). With more readings than
    /// pixels, each pixel column keeps its lowest, highest and last reading, so peaks survive.
    /// </summary>
    private void DrawTrace(DrawingContext dc, Trace t, Func<double, double> X, Func<double, double> Y, Rect rect)
    {
        int n = Math.Min(t.X.Length, t.Y.Length);
        // x rises along the trace, so the stretch in view is found by halving, one reading either side.
        int i0 = Math.Max(0, LowerBound(t.X, n, _v0) - 1), i1 = Math.Min(n, LowerBound(t.X, n, _v1) + 1);
        if (i1 - i0 < 2) return;
        bool thin = i1 - i0 > 4 * rect.Width;
        double PY(double v) => Math.Max(rect.Top - 1000, Math.Min(rect.Bottom + 1000, Y(v)));
        var geo = new StreamGeometry();
        using (var g = geo.Open())
        {
            bool open = false;
            int col = int.MinValue;
            double ymin = 0, ymax = 0, ylast = 0;
            void Flush()
            {
                if (col == int.MinValue) return;
                g.LineTo(new Point(col, PY(ymin)), true, false);
                g.LineTo(new Point(col, PY(ymax)), true, false);
                g.LineTo(new Point(col, PY(ylast)), true, false);
                col = int.MinValue;
            }
            for (int i = i0; i < i1; i++)
            {
                double x = t.X[i], y = t.Y[i];
                if (!double.IsFinite(x) || !double.IsFinite(y)) { Flush(); open = false; continue; }
                double px = X(x);
                if (!thin)
                {
                    var p = new Point(px, PY(y));
                    if (open) g.LineTo(p, true, false); else { g.BeginFigure(p, false, false); open = true; }
                    continue;
                }
                int c = (int)Math.Floor(px);
                if (!open) { g.BeginFigure(new Point(c, PY(y)), false, false); open = true; col = c; ymin = ymax = y; }
                else if (c != col) { Flush(); col = c; ymin = ymax = y; }
                else { ymin = Math.Min(ymin, y); ymax = Math.Max(ymax, y); }
                ylast = y;
            }
            Flush();
        }
        geo.Freeze();
        dc.DrawGeometry(null, new Pen(t.Faint ? Alpha(t.Colour, 115) : new SolidColorBrush(t.Colour), t.Thickness) { LineJoin = PenLineJoin.Round }, geo);
    }

    private static int LowerBound(double[] xs, int n, double key)
    {
        int lo = 0, hi = n;
        while (lo < hi)
        {
            int mid = (lo + hi) / 2;
            if (xs[mid] < key) lo = mid + 1; else hi = mid;
        }
        return lo;
    }

    /// <summary>Ticks at 1, 2, 2.5 or 5 times a power of ten, about count of them across [lo, hi].</summary>
    internal static List<double> NiceTicks(double lo, double hi, int count)
    {
        var list = new List<double>();
        double raw = (hi - lo) / Math.Max(1, count);
        if (!(raw > 0) || !double.IsFinite(raw)) return list;
        double mag = Math.Pow(10, Math.Floor(Math.Log10(raw)));
        double step = new[] { 1, 2, 2.5, 5, 10 }.Select(f => f * mag).First(s => s >= raw * 0.999);
        for (double v = Math.Ceiling(lo / step) * step; v <= hi + step * 1e-9 && list.Count < 100; v += step)
            list.Add(Math.Abs(v) < step * 1e-9 ? 0 : v);
        return list;
    }

    /// <summary>The x labels: clock times (the date under the first and at each new day), or minutes or hours.</summary>
    private List<(double X, string Label)> XTicks(double width)
    {
        int count = Math.Max(2, (int)(width / 110));
        var list = new List<(double, string)>();
        if (_xkind != XKind.Clock)
        {
            double unit = _xkind == XKind.Minutes ? 60 : 3600;
            foreach (var v in NiceTicks(_v0 / unit, _v1 / unit, count)) list.Add((v * unit, Num(v)));
            return list;
        }
        foreach (var (t, label) in ClockTicks(_origin.AddSeconds(_v0), _origin.AddSeconds(_v1), count))
            list.Add(((t - _origin).TotalSeconds, label));
        return list;
    }

    private static readonly int[] ClockSteps = { 1, 2, 5, 10, 15, 30, 60, 120, 300, 600, 900, 1800, 3600, 7200, 10800, 21600, 43200, 86400, 172800, 604800 };

    /// <summary>About count round clock times between from and to, labelled; also the time line's axis.</summary>
    internal static List<(DateTime T, string Label)> ClockTicks(DateTime from, DateTime to, int count)
    {
        var list = new List<(DateTime, string)>();
        double secs = (to - from).TotalSeconds;
        if (!(secs > 0)) return list;
        int step = ClockSteps.FirstOrDefault(s => s >= secs / Math.Max(1, count));
        if (step == 0) step = ClockSteps[^1];
        long stepTicks = TimeSpan.TicksPerSecond * step;
        var t = new DateTime((from.Ticks + stepTicks - 1) / stepTicks * stepTicks);
        DateTime? prev = null;
        for (; t <= to && list.Count < 200; t = t.AddSeconds(step))
        {
            string time = step >= 86400 ? "" : t.ToString(step < 60 ? "HH:mm:ss" : "HH:mm", CultureInfo.InvariantCulture);
            bool newDay = prev is null || prev.Value.Date != t.Date;
            string day = newDay || step >= 86400 ? t.ToString("dd/MM", CultureInfo.InvariantCulture) : "";
            list.Add((t, time.Length == 0 ? day : day.Length == 0 ? time : time + "\n" + day));
            prev = t;
        }
        return list;
    }

    // ---------------------------------------------------------------- input

    private double XOf(double px)
    {
        double right = ActualWidth - RightPad;
        double f = Math.Max(0, Math.Min(1, (px - Left) / Math.Max(1, right - Left)));
        return _v0 + f * (_v1 - _v0);
    }

    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        if (_traces.Count == 0) return;
        // The reading under the pointer stays where it is; one notch shows 80 % or 125 % of the span.
        double at = XOf(e.GetPosition(this).X);
        double f = e.Delta > 0 ? 0.8 : 1.25;
        double a = at - (at - _v0) * f, b = at + (_v1 - at) * f;
        // Shifted back inside the data rather than cut, so the span is kept.
        if (a < _min) { b += _min - a; a = _min; }
        if (b > _max) { a -= b - _max; b = _max; }
        SetView(a, b);
        e.Handled = true;
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        if (_traces.Count == 0) return;
        if (e.ClickCount == 2) { ShowAll(); e.Handled = true; return; }
        _dragFrom = e.GetPosition(this);
        _dragTo = _dragFrom.Value.X;
        CaptureMouse();
        e.Handled = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (_dragFrom == null) return;
        _dragTo = e.GetPosition(this).X;
        InvalidateVisual();
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        if (_dragFrom is not { } from) return;
        _dragFrom = null;
        ReleaseMouseCapture();
        double px = e.GetPosition(this).X;
        // Under 4 px is a click, not a stretch.
        if (Math.Abs(px - from.X) >= 4)
        {
            double a = XOf(Math.Min(from.X, px)), b = XOf(Math.Max(from.X, px));
            if (Drag == DragAction.Zoom) SetView(a, b);
            else { _mark = (a, b); Selected?.Invoke(a, b); }
        }
        InvalidateVisual();
        e.Handled = true;
    }
}
