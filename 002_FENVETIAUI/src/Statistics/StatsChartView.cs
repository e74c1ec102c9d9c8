/*
 * Draws statistics charts with WPF drawing calls rather than child controls. A Show method stores
 * the chart kind and its data in fields and invalidates the element; OnRender then passes the
 * element's size to Paint, which clears the background and hands off to one Draw method chosen by
 * the stored kind. Each Draw method first calls DrawTitle to learn where the plot may begin, then
 * maps data to pixels with local functions. Scatter, box and line charts share Axis and Frame for
 * round tick ranges, grid lines and axis titles. Colours come from theme resources unless Paper is
 * set, and ToBitmap runs the same Paint into an off-screen visual, so screen output and export
 * come from one drawing path.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using FENVETIA.Core.Statistics;

namespace FENVETIA.UI.Statistics;

/// <summary>One drawing surface that draws every chart type the statistics engine can build:
/// histograms, bars, pies, box plots, scatter plots and line series, with labelled axes and
/// legends. Call one Show...() method; the chart is re-drawn from the stored data at any size.</summary>
public sealed class StatsChartView : FrameworkElement
{
    /// <summary>
    /// _kind decides which Draw method Paint runs. Each Show method overwrites only the fields its
    /// own chart reads, so values from earlier charts stay in the fields the new kind ignores.
    /// </summary>
    private ChartKind _kind;
    /// <summary>
    /// _empty is the message for ChartKind.None; when it is empty, Paint shows its default text
    /// instead.
    /// </summary>
    private string _title = "", _xLabel = "", _yLabel = "", _empty = "";
    private List<HistogramBin> _bins = [];
    /// <summary>
    /// NaN means no mean or standard deviation. The histogram checks for a finite mean before
    /// drawing the mean line, and for a positive deviation before drawing the curve.
    /// </summary>
    private double _mean = double.NaN, _sd = double.NaN;
    private bool _normal;
    private List<CategoryGroup> _groups = [];
    /// <summary>
    /// Stays null until ShowPie is called; while it is null, DrawPie stops after the title.
    /// </summary>
    private PieResult? _pie;
    private List<BoxStats> _boxes = [];
    private List<(double X, double Y)> _points = [];
    /// <summary>
    /// Optional regression drawn over the scatter points, with a prediction band when it carries
    /// enough data.
    /// </summary>
    private RegressionResult? _fit;
    /// <summary>
    /// _diagonal gives both scatter axes one shared range and draws the y = x line; _zeroLine pulls
    /// 0 into the Y range and draws a horizontal line there.
    /// </summary>
    private bool _diagonal, _zeroLine;
    /// <summary>
    /// One entry per row; a null or non-finite entry is a gap that breaks the drawn line.
    /// </summary>
    private Nullable<double>[] _series = [];
    private Nullable<double>[] _smooth = [];
    private string _seriesName = "", _smoothName = "";

    public StatsChartView()
    {
        MinHeight = 220;
        // Loaded can fire more than once when the element leaves the tree and returns, so the
        // handler unsubscribes before subscribing to keep exactly one subscription. Unloaded
        // removes it, so the static event stops redrawing an element that is not shown.
        Loaded += (_, _) => { FENVETIA.UI.Services.ThemeService.ThemeChanged -= OnTheme; FENVETIA.UI.Services.ThemeService.ThemeChanged += OnTheme; };
        Unloaded += (_, _) => FENVETIA.UI.Services.ThemeService.ThemeChanged -= OnTheme;
    }

    /// <summary>
    /// BeginInvoke queues the redraw on this element's dispatcher, so it runs on the UI thread
    /// whichever thread raises ThemeChanged. The theme name is ignored; Res looks the brushes up
    /// again at the next paint.
    /// </summary>
    void OnTheme(string theme) => Dispatcher.BeginInvoke(new Action(InvalidateVisual));

    public void ShowEmpty(string message) { _kind = ChartKind.None; _empty = message; InvalidateVisual(); }

    public void ShowHistogram(List<HistogramBin> bins, string title, string xLabel, double mean, double sd, bool normalCurve)
    {
        // The list is stored by reference, so changes the caller makes to it show up at the next
        // redraw. The Y title is fixed because the bars are always counts.
        _kind = ChartKind.Histogram; _bins = bins; _title = title; _xLabel = xLabel; _yLabel = "Number of values";
        // mean drives the dashed mean line. The normal curve is drawn only when normalCurve is
        // true and sd is positive.
        _mean = mean; _sd = sd; _normal = normalCurve;
        InvalidateVisual();
    }

    public void ShowBars(List<CategoryGroup> groups, string title, string valueLabel)
    {
        _kind = ChartKind.Bar; _title = title; _yLabel = valueLabel;
        // Keeps the first MaxBars groups in the order given and counts the rest in _moreBars. For
        // example, 42 groups keep 30 and record 12; DrawBars then makes room for the note and
        // writes it.
        _groups = groups.Take(MaxBars).ToList(); _moreBars = Math.Max(0, groups.Count - MaxBars);
        InvalidateVisual();
    }
    /// <summary>
    /// Also quoted in the note that DrawBars writes under the chart.
    /// </summary>
    public const int MaxBars = 30;
    public ChartKind Kind => _kind;
    public string Title => _title;
    /// <summary>
    /// Number of groups dropped by ShowBars; zero when every group fits.
    /// </summary>
    int _moreBars;

    public void ShowPie(PieResult pie, string title, string valueLabel)
    { _kind = ChartKind.Pie; _pie = pie; _title = title; _yLabel = valueLabel; InvalidateVisual(); }

    public void ShowBoxes(List<BoxStats> boxes, string title, string valueLabel)
    { _kind = ChartKind.Box; _boxes = boxes; _title = title; _yLabel = valueLabel; InvalidateVisual(); }

    public void ShowScatter(List<(double X, double Y)> points, string title, string xLabel, string yLabel,
                            RegressionResult? fit = null, bool diagonal = false, bool zeroLine = false)
    {
        // The optional flags and fit below are kept together with the points, so one call sets up
        // the whole scatter chart.
        _kind = ChartKind.Scatter; _points = points; _title = title; _xLabel = xLabel; _yLabel = yLabel;
        _fit = fit; _diagonal = diagonal; _zeroLine = zeroLine;
        InvalidateVisual();
    }

    public void ShowLine(Nullable<double>[] series, Nullable<double>[] smooth, string title, string seriesName, string smoothName)
    {
        // Both arrays are indexed from zero and drawn at x = index + 1. They may differ in length,
        // but the X axis follows _series alone.
        _kind = ChartKind.Line; _series = series; _smooth = smooth; _title = title; _seriesName = seriesName; _smoothName = smoothName;
        _xLabel = "Row"; _yLabel = seriesName;
        InvalidateVisual();
    }

    // When set, the fixed fallback colours are used instead of the theme's (for printing and export).
    public bool Paper { get; set; }
    /// <summary>
    /// Paper skips the resource lookup entirely. Otherwise a missing key, or a resource that is not
    /// a Brush, also falls back to the given colour. The lookup runs on every read, so a theme
    /// switch takes effect at the next paint.
    /// </summary>
    Brush Res(string key, Color fallback)
        => Paper ? new SolidColorBrush(fallback)
                 : TryFindResource(key) as Brush ?? new SolidColorBrush(fallback);
    Brush Bg => Res("Kt.WindowBg", Colors.White);
    Brush Fg => Res("Kt.TextFg", Colors.Black);
    Brush Dim => Res("Kt.TextDim", Colors.DimGray);
    Brush GridBrush => Res("Kt.Grid.Lines", Colors.Gainsboro);
    Brush Heading => Res("Kt.TextHeading", Color.FromRgb(31, 78, 140));

    /// <summary>
    /// Every label is built here with this element's DPI scale, so text is measured in the same
    /// device-independent units as the layout. The measured Width and Height set the margins of
    /// each chart.
    /// </summary>
    FormattedText Text(string s, double size, Brush b, bool bold = false) =>
        new(s, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal, bold ? FontWeights.SemiBold : FontWeights.Normal, FontStretches.Normal),
            size, b, VisualTreeHelper.GetDpi(this).PixelsPerDip);

    /// <summary>
    /// Every tick and value label goes through this one formatter.
    /// </summary>
    public static string Fmt(double v) => StatsText.Num(v);

    /// <summary>
    /// Draws at the element's laid-out size; ToBitmap calls Paint with a size of its own.
    /// </summary>
    protected override void OnRender(DrawingContext dc) => Paint(dc, new Size(ActualWidth, ActualHeight));

    void Paint(DrawingContext dc, Size size)
    {
        // The background is painted first in every case, so exported bitmaps get the background
        // colour and a chart with no room still clears old content.
        dc.DrawRectangle(Bg, null, new Rect(size));
        // When either side is under 60 pixels, only the background is drawn.
        if (size.Width < 60 || size.Height < 60) return;
        switch (_kind)
        {
            case ChartKind.Histogram: DrawHistogram(dc, size); break;
            case ChartKind.Bar: DrawBars(dc, size); break;
            case ChartKind.Pie: DrawPie(dc, size); break;
            case ChartKind.Box: DrawBoxes(dc, size); break;
            case ChartKind.Scatter: DrawScatter(dc, size); break;
            case ChartKind.Line: DrawLine(dc, size); break;
            default:
                // ChartKind.None and any other unhandled kind show the stored message, centred and
                // wrapped within the width minus 20 pixels on each side.
                var e = Text(_empty.Length > 0 ? _empty : "Nothing to show yet.", 14, Dim);
                e.MaxTextWidth = Math.Max(50, size.Width - 40); e.TextAlignment = TextAlignment.Center;
                dc.DrawText(e, new Point(20, size.Height / 2 - e.Height / 2));
                break;
        }
    }

    /// <summary>
    /// Draws the title on one line, cut with an ellipsis when it is too wide. Returns the y where
    /// the plot may start: 8 pixels of margin, plus the text height, plus a 6-pixel gap. Every Draw
    /// method calls it first, so the title shows even when the data is empty.
    /// </summary>
    double DrawTitle(DrawingContext dc, Size size)
    {
        var t = Text(_title, 15, Heading, true);
        t.MaxTextWidth = Math.Max(50, size.Width - 24); t.Trimming = TextTrimming.CharacterEllipsis; t.MaxLineCount = 1;
        dc.DrawText(t, new Point(12, 8));
        return 8 + t.Height + 6;
    }

    /// <summary>A round step (1, 2, 2.5 or 5 times a power of ten) that splits the range into about
    /// the given number of ticks.</summary>
    public static double NiceStep(double range, int ticks)
    {
        // Zero, negative and NaN ranges all fail this test and get a step of 1.
        if (!(range > 0)) return 1;
        double raw = range / Math.Max(1, ticks);
        // mag is the power of ten at or below raw, so norm lies in [1, 10). For example, range
        // 0.73 with 5 ticks gives raw 0.146, mag 0.1 and norm 1.46, rounded up to 2, so the step
        // is 0.2. Range 37 gives norm 7.4, rounded up to 10, so the step is 10.
        double mag = Math.Pow(10, Math.Floor(Math.Log10(raw)));
        double norm = raw / mag;
        // Always rounds up, so range divided by step never exceeds the tick count asked for.
        double step = norm <= 1 ? 1 : norm <= 2 ? 2 : norm <= 2.5 ? 2.5 : norm <= 5 ? 5 : 10;
        return step * mag;
    }

    void DrawHistogram(DrawingContext dc, Size size)
    {
        double top = DrawTitle(dc, size);
        if (_bins.Count == 0) return;
        // At least 1, so the Y scale never divides by zero when every bin is empty.
        int maxCount = Math.Max(1, _bins.Max(b => b.Count));
        // The X scale runs from the first bin's lower edge to the last bin's upper edge, so the
        // bins are read as ascending.
        double lo = _bins[0].Lo, hi = _bins[^1].Hi;
        int n = _bins.Sum(b => b.Count);
        // width is the average bin width. n * width * density turns the normal density into an
        // expected count per bin, putting the curve on the bars' scale. The density peaks at the
        // mean, so it is evaluated there to find the curve's height.
        double width = (hi - lo) / _bins.Count;
        double curveMax = 0;
        if (_normal && _sd > 0) curveMax = n * width * StatsEngine.NormalPdf(_mean, _mean, _sd);
        double yMax = Math.Max(maxCount, curveMax);
        // Counts are whole numbers, so the step is rounded up to an integer of at least 1. For
        // example, a tallest bar of 7 gives NiceStep 2, and yMax becomes 8 with ticks at 0, 2, 4,
        // 6 and 8.
        double step = Math.Max(1, Math.Ceiling(NiceStep(yMax, 5)));
        yMax = Math.Ceiling(yMax / step) * step;

        // The top tick's label is measured to set the left margin.
        var yLabel = Text(Fmt(yMax), 11, Dim);
        double left = 16 + yLabel.Width + 8;
        double right = size.Width - 16;
        // The 52 pixels below the axis hold the bin limits and the X title.
        double bottom = size.Height - 52;
        double X(double v) => left + (v - lo) / (hi - lo) * (right - left);
        double Y(double v) => bottom - v / yMax * (bottom - top);
        // X and Y are only used after this check, so nothing beyond the title is drawn when the
        // plot would be under 40 pixels in either direction.
        if (right - left < 40 || bottom - top < 40) return;

        var grid = new Pen(GridBrush, 1);
        // The tiny tolerance keeps the top tick when repeated addition drifts slightly past yMax.
        for (double v = 0; v <= yMax + 1e-9; v += step)
        {
            double y = Y(v);
            dc.DrawLine(grid, new Point(left, y), new Point(right, y));
            var tl = Text(Fmt(v), 11, Dim);
            dc.DrawText(tl, new Point(left - 6 - tl.Width, y - tl.Height / 2));
        }
        var barBrush = new SolidColorBrush(Palette[0]);
        // Bars are outlined in the background colour, so neighbouring bars stay visibly apart.
        var barEdge = new Pen(Bg, 1);
        foreach (var b in _bins)
        {
            // Empty bins get neither a rectangle nor a label.
            if (b.Count == 0) continue;
            var r = new Rect(new Point(X(b.Lo), Y(b.Count)), new Point(X(b.Hi), bottom));
            dc.DrawRectangle(barBrush, barEdge, r);
            // A count label sits just above its bar, and only when the bar is wider than 18 pixels
            // and taller than the label plus 4.
            if (r.Width > 18)
            {
                var cl = Text(b.Count.ToString(CultureInfo.InvariantCulture), 10.5, Fg);
                if (r.Height > cl.Height + 4)
                    dc.DrawText(cl, new Point(r.X + (r.Width - cl.Width) / 2, r.Y - cl.Height - 1));
            }
        }
        var axis = new Pen(Fg, 1);
        dc.DrawLine(axis, new Point(left, bottom), new Point(right, bottom));
        // Bin limits under the axis, thinned so they never overlap.
        int every = 1;
        // Labels are thinned by keeping every k-th bin edge: k grows until k bins span the upper
        // limit's label width plus 10 pixels. For example, 400 pixels over 20 bins is 20 pixels a
        // bin, so a 35-pixel span gives k = 2. The last edge, hi, gets a label only when the bin
        // count is a multiple of k.
        double span = Text(Fmt(hi), 11, Dim).Width + 10;
        while ((right - left) / _bins.Count * every < span && every < _bins.Count) every++;
        for (int k = 0; k <= _bins.Count; k += every)
        {
            // There is no bin at index Count, so the final edge takes the last bin's upper limit.
            double v = k == _bins.Count ? hi : _bins[k].Lo;
            double x = X(v);
            dc.DrawLine(axis, new Point(x, bottom), new Point(x, bottom + 4));
            var t = Text(Fmt(v), 11, Dim);
            // Clamping keeps the first and last labels inside the element.
            dc.DrawText(t, new Point(Math.Clamp(x - t.Width / 2, 2, size.Width - t.Width - 2), bottom + 6));
        }
        var xl = Text(_xLabel, 12, Fg);
        dc.DrawText(xl, new Point(left + (right - left - xl.Width) / 2, bottom + 26));

        // The normal curve, scaled to the counts.
        if (_normal && _sd > 0)
        {
            var geo = new StreamGeometry();
            using (var g = geo.Open())
            {
                bool first = true;
                // 201 evenly spaced samples across the bin range keep the curve smooth at any
                // width; the figure is open and unfilled.
                for (int k = 0; k <= 200; k++)
                {
                    double v = lo + (hi - lo) * k / 200.0;
                    var p = new Point(X(v), Y(n * width * StatsEngine.NormalPdf(v, _mean, _sd)));
                    if (first) { g.BeginFigure(p, false, false); first = false; }
                    else g.LineTo(p, true, false);
                }
            }
            geo.Freeze();
            dc.DrawGeometry(null, new Pen(new SolidColorBrush(Palette[1]), 2.2), geo);
        }
        // The dashed mean line is drawn only when the mean lies inside the bin range. Its label
        // moves to the left of the line when it would pass the right edge.
        if (double.IsFinite(_mean) && _mean >= lo && _mean <= hi)
        {
            var meanPen = new Pen(new SolidColorBrush(Palette[3]), 1.6) { DashStyle = DashStyles.Dash };
            dc.DrawLine(meanPen, new Point(X(_mean), top), new Point(X(_mean), bottom));
            var ml = Text("mean " + Fmt(_mean), 11, Fg);
            double mx = X(_mean) + 4;
            if (mx + ml.Width > right) mx = X(_mean) - 4 - ml.Width;
            dc.DrawText(ml, new Point(mx, top));
        }
    }

    void DrawBars(DrawingContext dc, Size size)
    {
        double top = DrawTitle(dc, size);
        if (_groups.Count == 0) return;
        // Including 0 at both ends keeps the zero line inside the axis, so bars grow from zero
        // even when all values share a sign.
        double max = Math.Max(0, _groups.Max(g => g.Value));
        double min = Math.Min(0, _groups.Min(g => g.Value));
        // When all values are zero, the range would be empty; 0 to 1 keeps the scale finite.
        if (max == min) max = min + 1;
        double step = NiceStep(max - min, 5);
        // The ends are rounded outward to whole steps. For example, values from -3 to 17 span 20,
        // the step is 5, and the axis runs from -5 to 20.
        max = Math.Ceiling(max / step) * step;
        min = Math.Floor(min / step) * step;

        // The label column is as wide as the widest label plus 4 pixels, but at most 35 % of the
        // width; longer labels get an ellipsis. The 70-pixel right margin leaves room for the
        // value written after each bar.
        double labelW = Math.Min(size.Width * 0.35, _groups.Max(g => Text(g.Label, 12, Fg).Width) + 4);
        double left = 12 + labelW + 8, right = size.Width - 70;
        // Extra bottom space is reserved for the note about groups that were left out.
        double bottom = size.Height - (_moreBars > 0 ? 64 : 46);
        if (right - left < 40 || bottom - top < 20) return;
        // Each group gets an equal band. For example, 30 groups in 300 pixels get 10 pixels each,
        // so labels and values are skipped because they need 11.
        double bandH = (bottom - top) / _groups.Count;
        // Bars are kept between 3 and 28 pixels high; labels and numbers are left out when the band is too thin.
        double barH = Math.Max(3, Math.Min(28, bandH * 0.7));

        double X(double v) => left + (v - min) / (max - min) * (right - left);
        var grid = new Pen(GridBrush, 1);
        for (double v = min; v <= max + step * 1e-9; v += step)
        {
            double x = X(v);
            dc.DrawLine(grid, new Point(x, top), new Point(x, bottom));
            var tl = Text(Fmt(v), 11, Dim);
            dc.DrawText(tl, new Point(x - tl.Width / 2, bottom + 4));
        }
        // The solid axis line marks zero.
        dc.DrawLine(new Pen(Fg, 1), new Point(X(0), top), new Point(X(0), bottom));

        for (int i = 0; i < _groups.Count; i++)
        {
            var g = _groups[i];
            double cy = top + bandH * (i + 0.5);
            var lab = Text(g.Label, 12, Fg);
            lab.MaxTextWidth = labelW; lab.MaxLineCount = 1; lab.Trimming = TextTrimming.CharacterEllipsis;
            // Labels are right-aligned against the bar area.
            if (bandH >= 11) dc.DrawText(lab, new Point(12 + labelW - Math.Min(labelW, lab.Width), cy - lab.Height / 2));

            double x0 = X(0), x1 = X(g.Value);
            // Bars run from zero to the value, so negative values extend left of the zero line.
            var r = new Rect(new Point(Math.Min(x0, x1), cy - barH / 2), new Point(Math.Max(x0, x1), cy + barH / 2));
            dc.DrawRectangle(new SolidColorBrush(Palette[i % Palette.Length]), null, r);
            if (bandH >= 11)
            {
                var vl = Text(Fmt(g.Value), 11, Fg);
                dc.DrawText(vl, new Point(r.Right + 4, cy - vl.Height / 2));
            }
        }
        var xl = Text(_yLabel, 12, Fg);
        dc.DrawText(xl, new Point(left + (right - left - xl.Width) / 2, bottom + 24));
        if (_moreBars > 0)
        {
            var note = Text($"The {_moreBars} smallest groups are not shown (largest {MaxBars} only).", 11, Dim);
            dc.DrawText(note, new Point(12, size.Height - note.Height - 4));
        }
    }

    void DrawPie(DrawingContext dc, Size size)
    {
        double top = DrawTitle(dc, size);
        // Only the title is drawn when there are no slices or the total is not positive, which
        // includes a NaN total.
        if (_pie == null || _pie.Slices.Count == 0 || !(_pie.Total > 0)) return;
        // The legend gets up to 330 pixels or 45 % of the width. The pie fills what is left,
        // limited by the height under the title.
        double legendW = Math.Min(330, size.Width * 0.45);
        double diameter = Math.Min(size.Width - legendW - 36, size.Height - top - 16);
        // When that leaves under 60 pixels, the pie drops the legend's share and uses the smaller
        // of width and height minus 24. The radius is never under 20.
        if (diameter < 60) diameter = Math.Min(size.Width, size.Height - top) - 24;
        double r = Math.Max(20, diameter / 2);
        var center = new Point(16 + r, top + 8 + r);

        // In WPF's y-down coordinates, -90 degrees points straight up, so slices start at twelve
        // o'clock and run clockwise in list order.
        double angle = -90;
        var edge = new Pen(Bg, 1.5);
        for (int i = 0; i < _pie.Slices.Count; i++)
        {
            var s = _pie.Slices[i];
            // For example, a value of 30 out of 120 sweeps 90 degrees.
            double sweep = s.Value / _pie.Total * 360;
            var brush = new SolidColorBrush(s.IsOther ? OtherColour : Palette[i % Palette.Length]);
            // A single slice is drawn as a full circle, because an arc that ends where it starts
            // would draw nothing.
            if (_pie.Slices.Count == 1) dc.DrawEllipse(brush, edge, center, r, r);
            else dc.DrawGeometry(brush, edge, Slice(center, r, angle, sweep));

            // Percentages inside the slices they belong to, large slices only.
            double share = s.Value / _pie.Total;
            // Slices under 5 % get no inside label; their share still appears in the legend.
            if (share >= 0.05)
            {
                // The label is centred on the slice's middle angle, at 62 % of the radius.
                double mid = (angle + sweep / 2) * Math.PI / 180;
                var lab = Text(StatsText.Percent(share), 12, Brushes.White, true);
                var p = new Point(center.X + Math.Cos(mid) * r * 0.62 - lab.Width / 2,
                                  center.Y + Math.Sin(mid) * r * 0.62 - lab.Height / 2);
                // The text is turned into geometry so it can be stroked for the halo and then
                // filled on top.
                var geo = lab.BuildGeometry(p);
                // A dark halo keeps the number readable on every slice colour.
                dc.DrawGeometry(null, new Pen(new SolidColorBrush(Color.FromArgb(176, 0, 0, 0)), 2.4) { LineJoin = PenLineJoin.Round }, geo);
                dc.DrawGeometry(Brushes.White, null, geo);
            }
            angle += sweep;
        }
        double lx = center.X + r + 24, ly = top + 8, lw = size.Width - lx - 10;
        // The legend repeats the slice order and colour choice, so swatch i matches slice i, and
        // Other slices use OtherColour in both places.
        for (int i = 0; i < _pie.Slices.Count; i++)
        {
            var s = _pie.Slices[i];
            var sw = new SolidColorBrush(s.IsOther ? OtherColour : Palette[i % Palette.Length]);
            dc.DrawRectangle(sw, null, new Rect(lx, ly + 3, 14, 14));
            var t = Text($"{s.Label}  -  {Fmt(s.Value)} ({StatsText.Percent(s.Value / _pie.Total)})", 12, Fg);
            t.MaxTextWidth = Math.Max(40, lw - 20); t.MaxLineCount = 2; t.Trimming = TextTrimming.CharacterEllipsis;
            dc.DrawText(t, new Point(lx + 20, ly));
            // Each row moves down by its text height plus 4, and by at least 20 pixels, since a
            // label may wrap to two lines.
            ly += Math.Max(20, t.Height + 4);
        }
        var total = Text("Total " + _yLabel.ToLowerInvariant() + ": " + Fmt(_pie.Total), 11.5, Dim);
        total.MaxTextWidth = Math.Max(40, lw);
        dc.DrawText(total, new Point(lx, ly + 6));
        // The note appears only when the pie result reports groups left out.
        if (_pie.LeftOutNotPositive > 0)
        {
            var note = Text($"{_pie.LeftOutNotPositive} group(s) with a total of zero or less are not in the pie.", 11, Dim);
            note.MaxTextWidth = Math.Max(40, lw);
            dc.DrawText(note, new Point(lx, ly + 10 + total.Height));
        }
    }

    /// <summary>
    /// Builds a closed wedge: from the centre to the start point on the circle, then a clockwise
    /// arc to the end point, then back to the centre. The large-arc flag is set above 180 degrees,
    /// so a 216-degree slice takes the long way round.
    /// </summary>
    static Geometry Slice(Point c, double r, double startDeg, double sweepDeg)
    {
        double a0 = startDeg * Math.PI / 180, a1 = (startDeg + sweepDeg) * Math.PI / 180;
        var p0 = new Point(c.X + r * Math.Cos(a0), c.Y + r * Math.Sin(a0));
        var p1 = new Point(c.X + r * Math.Cos(a1), c.Y + r * Math.Sin(a1));
        var geo = new StreamGeometry();
        using (var g = geo.Open())
        {
            g.BeginFigure(c, true, true);
            g.LineTo(p0, true, true);
            g.ArcTo(p1, new Size(r, r), 0, sweepDeg > 180, SweepDirection.Clockwise, true, true);
        }
        geo.Freeze();
        return geo;
    }

    // The axis of a plot: from round numbers around the data, evenly spaced.
    static (double Lo, double Hi, double Step) Axis(double lo, double hi, int ticks = 6)
    {
        // Non-finite bounds fall back to 0 to 1, and equal bounds are widened by 1 each way, so a
        // single value still gets an axis. For example, 3.2 to 17.9 with 6 ticks gives a step of
        // 2.5 and an axis from 2.5 to 20.
        if (!double.IsFinite(lo) || !double.IsFinite(hi)) { lo = 0; hi = 1; }
        if (hi == lo) { lo -= 1; hi += 1; }
        double step = NiceStep(hi - lo, ticks);
        return (Math.Floor(lo / step) * step, Math.Ceiling(hi / step) * step, step);
    }

    /// <summary>Draws the frame (grid, labelled ticks, both axes, both titles) and returns the data
    /// area, or Rect.Empty when there is no room. Vertical grid lines and X ticks are optional.</summary>
    Rect Frame(DrawingContext dc, Size size, double top,
               (double, double, double) xa, (double, double, double) ya, bool xTicks = true)
    {
        // The Y tick labels are measured first, so the plot area's left edge sits 22 pixels past
        // the widest one.
        double yw = 0;
        for (double v = ya.Item1; v <= ya.Item2 + ya.Item3 * 1e-9; v += ya.Item3)
            yw = Math.Max(yw, Text(Fmt(v), 11, Dim).Width);
        // The bottom 48 pixels hold the X tick labels and the X title.
        var area = new Rect(new Point(16 + yw + 22, top + 4), new Point(size.Width - 18, size.Height - 48));
        if (area.Width < 40 || area.Height < 40) return Rect.Empty;

        var grid = new Pen(GridBrush, 1);
        for (double v = ya.Item1; v <= ya.Item2 + ya.Item3 * 1e-9; v += ya.Item3)
        {
            // Values map linearly from the axis range to pixels, with larger values higher up.
            double y = area.Bottom - (v - ya.Item1) / (ya.Item2 - ya.Item1) * area.Height;
            dc.DrawLine(grid, new Point(area.Left, y), new Point(area.Right, y));
            var l = Text(Fmt(v), 11, Dim);
            dc.DrawText(l, new Point(area.Left - 6 - l.Width, y - l.Height / 2));
        }
        // Box plots pass false, since their X positions are categories and not values.
        if (xTicks)
            for (double v = xa.Item1; v <= xa.Item2 + xa.Item3 * 1e-9; v += xa.Item3)
            {
                double x = area.Left + (v - xa.Item1) / (xa.Item2 - xa.Item1) * area.Width;
                dc.DrawLine(grid, new Point(x, area.Top), new Point(x, area.Bottom));
                var l = Text(Fmt(v), 11, Dim);
                dc.DrawText(l, new Point(x - l.Width / 2, area.Bottom + 4));
            }
        var axis = new Pen(Fg, 1);
        dc.DrawLine(axis, new Point(area.Left, area.Bottom), new Point(area.Right, area.Bottom));
        dc.DrawLine(axis, new Point(area.Left, area.Top), new Point(area.Left, area.Bottom));
        var xl = Text(_xLabel, 12, Fg);
        dc.DrawText(xl, new Point(area.Left + (area.Width - xl.Width) / 2, area.Bottom + 22));
        var yl = Text(_yLabel, 12, Fg);
        // yx is the left edge plus 6 pixels plus one text height.
        double yx = 6 + yl.Height;
        // Rotate the Y title; FormattedText has no rotation of its own.
        dc.PushTransform(new RotateTransform(-90, yx, area.Top + area.Height / 2));
        // After the -90 degree turn about (yx, mid-height), text centred on yx reads bottom to
        // top. It lies between 6 pixels and 6 plus its height from the left edge, centred on the
        // plot height.
        dc.DrawText(yl, new Point(yx - yl.Width / 2, area.Top + area.Height / 2 - yl.Height));
        dc.Pop();
        // Callers check IsEmpty before drawing into the returned area.
        return area;
    }

    void DrawBoxes(DrawingContext dc, Size size)
    {
        double top = DrawTitle(dc, size);
        if (_boxes.Count == 0) return;
        // One shared Y axis spans the lowest Min to the highest Max of all boxes, so boxes compare
        // by height.
        double lo = _boxes.Min(b => b.Min), hi = _boxes.Max(b => b.Max);
        var ya = Axis(lo, hi);
        // X ticks are turned off, so the X range given here is not drawn.
        var box = Frame(dc, size, top, (0, 1, 1), ya, false);
        if (box.IsEmpty) return;
        double bandW = box.Width / _boxes.Count;
        // Each box takes 45 % of its band, at most 90 pixels; the whisker caps are half the box
        // width.
        double boxW = Math.Min(90, bandW * 0.45);
        var thin = new Pen(Fg, 1.4);
        double Y(double v) => box.Bottom - (v - ya.Item1) / (ya.Item2 - ya.Item1) * box.Height;
        for (int i = 0; i < _boxes.Count; i++)
        {
            var b = _boxes[i];
            double cx = box.Left + bandW * (i + 0.5);
            // The palette colour at alpha 176 of 255 lets grid lines show faintly through the box.
            var fill = new SolidColorBrush(Color.FromArgb(176, Palette[i % Palette.Length].R, Palette[i % Palette.Length].G, Palette[i % Palette.Length].B));
            // Whiskers and caps.
            dc.DrawLine(thin, new Point(cx, Y(b.WhiskerHigh)), new Point(cx, Y(b.Q3)));
            dc.DrawLine(thin, new Point(cx, Y(b.Q1)), new Point(cx, Y(b.WhiskerLow)));
            dc.DrawLine(thin, new Point(cx - boxW / 4, Y(b.WhiskerHigh)), new Point(cx + boxW / 4, Y(b.WhiskerHigh)));
            dc.DrawLine(thin, new Point(cx - boxW / 4, Y(b.WhiskerLow)), new Point(cx + boxW / 4, Y(b.WhiskerLow)));
            // The box (the middle half), the median and the mean.
            dc.DrawRectangle(fill, thin, new Rect(new Point(cx - boxW / 2, Y(b.Q3)), new Point(cx + boxW / 2, Y(b.Q1))));
            dc.DrawLine(new Pen(Fg, 2.6), new Point(cx - boxW / 2, Y(b.Median)), new Point(cx + boxW / 2, Y(b.Median)));
            // The mean is a diamond 10 pixels across, filled with the background colour so it
            // stands out over the box and the median.
            double my = Y(b.Mean);
            var geo = new StreamGeometry();
            using (var g = geo.Open()) { g.BeginFigure(new Point(cx, my - 5), true, true); g.LineTo(new Point(cx + 5, my), true, false); g.LineTo(new Point(cx, my + 5), true, false); g.LineTo(new Point(cx - 5, my), true, false); }
            geo.Freeze();
            dc.DrawGeometry(Bg, new Pen(Fg, 1.2), geo);
            // Outliers, outside the whiskers.
            foreach (double ov in b.Outliers)
                dc.DrawEllipse(null, new Pen(new SolidColorBrush(Palette[3]), 1.6), new Point(cx, Y(ov)), 4, 4);
            // The label is limited to the band width minus 6 and centred under its box.
            var lab = Text(b.Label, 12, Fg);
            lab.MaxTextWidth = Math.Max(30, bandW - 6); lab.MaxLineCount = 1; lab.Trimming = TextTrimming.CharacterEllipsis;
            dc.DrawText(lab, new Point(cx - Math.Min(lab.Width, bandW - 6) / 2, box.Bottom + 4));
        }
        // The key wraps to the width and sits on the bottom margin.
        var keyText = Text("Box = middle half (Q1 to Q3)   thick line = median   ◇ = mean   whiskers = range without outliers   ○ = outlier", 10.5, Dim);
        keyText.MaxTextWidth = Math.Max(60, size.Width - 24);
        dc.DrawText(keyText, new Point(12, size.Height - keyText.Height - 2));
    }

    void DrawScatter(DrawingContext dc, Size size)
    {
        double top = DrawTitle(dc, size);
        if (_points.Count == 0) return;
        // The ranges come from the raw points first; the options below can only widen them.
        double xMin = _points.Min(p => p.X), xMax = _points.Max(p => p.X);
        double yMin = _points.Min(p => p.Y), yMax = _points.Max(p => p.Y);
        // With _diagonal, both axes come from the same bounds, so the y = x line runs from corner
        // to corner of the plot.
        if (_diagonal) { xMin = yMin = Math.Min(xMin, yMin); xMax = yMax = Math.Max(xMax, yMax); }
        if (_zeroLine) { yMin = Math.Min(yMin, 0); yMax = Math.Max(yMax, 0); }
        var xa = Axis(xMin, xMax);
        var ya = Axis(yMin, yMax);
        var box = Frame(dc, size, top, xa, ya);
        if (box.IsEmpty) return;

        // Maps data to pixels inside the plot area, with Y growing upwards.
        Point P(double x, double y) => new(box.Left + (x - xa.Item1) / (xa.Item2 - xa.Item1) * box.Width,
                                            box.Bottom - (y - ya.Item1) / (ya.Item2 - ya.Item1) * box.Height);

        // Everything up to the matching Pop is clipped to the plot area, so the fitted line, the
        // band and edge dots stay off the axes.
        dc.PushClip(new RectangleGeometry(box));
        // Reference lines first, so the data and the fitted line stay in front of them.
        if (_diagonal)
            dc.DrawLine(new Pen(Dim, 1.5) { DashStyle = DashStyles.Dash }, P(xa.Item1, xa.Item1), P(xa.Item2, xa.Item2));
        if (_zeroLine)
            dc.DrawLine(new Pen(Dim, 1.5) { DashStyle = DashStyles.Dash }, P(xa.Item1, 0), P(xa.Item2, 0));
        if (_fit != null)
        {
            // The 95 % prediction range around the line, as a soft band.
            bool band = _fit.N >= 3 && double.IsFinite(_fit.ResidualStdError);
            var geo = new StreamGeometry();
            // The band needs at least 3 points and a finite residual standard error. It traces the
            // upper limit left to right over 61 samples, then the lower limit right to left, and
            // the figure closes back to its start. Lower points that are not finite are skipped.
            if (band)
            {
                using (var g = geo.Open())
                {
                    for (int k = 0; k <= 60; k++)
                    {
                        double xv = xa.Item1 + (xa.Item2 - xa.Item1) * k / 60.0;
                        var r95 = _fit.PredictionRange(xv, 0.95);
                        if (k == 0) g.BeginFigure(P(xv, r95.High), true, true);
                        else g.LineTo(P(xv, r95.High), true, false);
                    }
                    for (int k = 60; k >= 0; k--)
                    {
                        double xv = xa.Item1 + (xa.Item2 - xa.Item1) * k / 60.0;
                        var r95 = _fit.PredictionRange(xv, 0.95);
                        if (double.IsFinite(r95.Low)) g.LineTo(P(xv, r95.Low), true, false);
                    }
                }
            }
            // Frozen even when it is empty; only the band flag decides whether it is drawn.
            geo.Freeze();
            var fitColour = Palette[1];
            if (band) dc.DrawGeometry(new SolidColorBrush(Color.FromArgb(48, fitColour.R, fitColour.G, fitColour.B)), null, geo);
            // The fitted line joins its predictions at the two axis ends; the clip trims it where
            // it leaves the Y range.
            dc.DrawLine(new Pen(new SolidColorBrush(fitColour), 2.4), P(xa.Item1, _fit.Predict(xa.Item1)), P(xa.Item2, _fit.Predict(xa.Item2)));
        }
        var dot = new SolidColorBrush(Palette[0]);
        // Dots get a rim in the background colour, so overlapping points stay apart.
        var dotEdge = new Pen(Bg, 1.0);
        foreach (var p in _points)
            dc.DrawEllipse(dot, dotEdge, P(p.X, p.Y), 4.2, 4.2);
        dc.Pop();

        // Only one key is shown: a fit takes precedence over the diagonal, and the diagonal over
        // the zero line.
        string key =
            _fit != null ? "● data   — fitted line   shaded = 95 % prediction range" :
            _diagonal ? "● rows   - - perfect prediction (predicted = actual)" :
            _zeroLine ? "● residual (actual - predicted)   - - zero" : "";
        if (key.Length > 0)
        {
            var k = Text(key, 10.5, Dim);
            // The key is right-aligned to the plot and placed just above it, never above 8 pixels
            // from the top.
            dc.DrawText(k, new Point(Math.Max(box.Left, box.Right - k.Width), Math.Max(8, top - k.Height - 1)));
        }
    }

    /// <summary>The series and its smoothed companion against the row number, with dots on the
    /// series when it has at most 120 values.</summary>
    void DrawLine(DrawingContext dc, Size size)
    {
        double top = DrawTitle(dc, size);
        // The scale covers the finite values of both series.
        var all = _series.Concat(_smooth).Where(v => v.HasValue && double.IsFinite(v.Value)).Select(v => v!.Value).ToList();
        // Only the title is drawn when neither series has a finite value or the main series is
        // empty.
        if (all.Count == 0 || _series.Length == 0) return;
        var xa = Axis(1, Math.Max(2, _series.Length), 8);
        // The X axis runs exactly from row 1 to the last row, with at least 2 so the range is not
        // zero, and the step is rounded up to whole rows. For example, 250 rows give a step of 50,
        // with ticks at 1, 51, 101, 151 and 201.
        xa = (1, Math.Max(2, _series.Length), Math.Max(1, Math.Ceiling(xa.Item3)));
        var ya = Axis(all.Min(), all.Max());
        var box = Frame(dc, size, top, xa, ya);
        // Rows are numbered from 1, so array index i is drawn at x = i + 1.
        Point P(double x1, double y1) => new(box.Left + (x1 - xa.Item1) / (xa.Item2 - xa.Item1) * box.Width,
                                             box.Bottom - (y1 - ya.Item1) / (ya.Item2 - ya.Item1) * box.Height);

        // One polyline per run of defined values; a blank or a non-number breaks it.
        void Series(Nullable<double>[] s, Brush b, double w, bool dots)
        {
            var geo = new StreamGeometry();
            using (var g = geo.Open())
            {
                // A run of defined values starts a new open, unfilled figure. A gap sets open to
                // false, so the next value begins another figure instead of joining across the
                // gap.
                bool open = false;
                for (int i = 0; i < s.Length; i++)
                {
                    var v = s[i];
                    if (v.HasValue && double.IsFinite(v.Value))
                    {
                        var p = P(i + 1, v.Value);
                        if (!open) { g.BeginFigure(p, false, false); open = true; }
                        else g.LineTo(p, true, false);
                    }
                    else open = false;
                }
            }
            geo.Freeze();
            dc.DrawGeometry(null, new Pen(b, w) { LineJoin = PenLineJoin.Round }, geo);
            // Dots are drawn only when the caller asks for them and the series has at most 120
            // values.
            if (dots && s.Length <= 120)
                for (int i = 0; i < s.Length; i++)
                {
                    var v = s[i];
                    if (v.HasValue && double.IsFinite(v.Value)) dc.DrawEllipse(b, null, P(i + 1, v.Value), 2.6, 2.6);
                }
        }

        // Series and P run only after this check, so an empty plot area leaves just the title.
        if (box.IsEmpty) return;
        // The clip reaches 4 pixels past the plot area, so dots on the edges are not cut in half.
        dc.PushClip(new RectangleGeometry(new Rect(box.Left - 4, box.Top - 4, box.Width + 8, box.Height + 8)));
        Series(_series, new SolidColorBrush(Palette[0]), 1.4, true);
        // The smoothed series is drawn second and thicker, so it sits on top of the raw series.
        Series(_smooth, new SolidColorBrush(Palette[1]), 3.0, false);
        dc.Pop();

        // Legend in the top left corner of the plot.
        double lx = box.Left + 8, ly = box.Top + 4;
        // Legend entries run left to right: 24 pixels for the swatch, then the text width, then a
        // 20-pixel gap.
        foreach (var (t, col) in new[] { (_seriesName, Palette[0]), (_smoothName, Palette[1]) })
        {
            dc.DrawRectangle(new SolidColorBrush(col), null, new Rect(lx, ly + 6, 18, 4));
            var l = Text(t, 11.5, Fg);
            dc.DrawText(l, new Point(lx + 24, ly));
            lx += 24 + l.Width + 20;
        }
    }

    /// <summary>The chart as a bitmap, at the given size or the current one, scaled for print or export.</summary>
    public System.Windows.Media.Imaging.BitmapSource ToBitmap(double scale = 1.5, double width = 0, double height = 0)
    {
        // Without an explicit size, the laid-out size is used when it is over 60 pixels; otherwise
        // 960 by 600.
        double w = width > 0 ? width : (ActualWidth > 60 ? ActualWidth : 960);
        double h = height > 0 ? height : (ActualHeight > 60 ? ActualHeight : 600);
        // The bitmap has scale times the pixels at 96 times scale DPI, so drawing in
        // device-independent units fills it exactly. For example, 800 by 400 at a scale of 1.5
        // gives 1200 by 600 pixels at 144 DPI.
        var bmp = new System.Windows.Media.Imaging.RenderTargetBitmap(
            Math.Max(1, (int)Math.Ceiling(w * scale)), Math.Max(1, (int)Math.Ceiling(h * scale)),
            96 * scale, 96 * scale, PixelFormats.Pbgra32);
        var v = new DrawingVisual();
        // The same Paint as on screen runs into a DrawingVisual, so the element does not need to
        // be shown; set Paper first for the fixed colours.
        using (var dc = v.RenderOpen()) Paint(dc, new Size(w, h));
        bmp.Render(v);
        // A frozen bitmap can be read from other threads.
        bmp.Freeze();
        return bmp;
    }

    // A qualitative palette, used per bar / wedge / box.
    public static readonly Color[] Palette =
    {
        Color.FromRgb(0x2E, 0x7D, 0xD7), Color.FromRgb(0xE8, 0x83, 0x3A), Color.FromRgb(0x3B, 0xA5, 0x5C),
        Color.FromRgb(0xD6, 0x45, 0x5D), Color.FromRgb(0x8E, 0x6B, 0xD1), Color.FromRgb(0xC9, 0xA2, 0x27),
        Color.FromRgb(0x2B, 0xB3, 0xB1), Color.FromRgb(0xD4, 0x6A, 0xB0),
    };
    /// <summary>
    /// Slices flagged IsOther use this colour in both the pie and its legend, outside the palette's
    /// cycle.
    /// </summary>
    public static readonly Color OtherColour = Color.FromRgb(0x8A, 0x96, 0xA3);
}
