/*
 * Draws box plots of channel readings, grouped into one section per unit, and renders the same
 * drawing either on screen or into a bitmap. SetData stores the rows and asks for a repaint;
 * OnRender and ToBitmap both go through Paint, and the _paper flag decides whether Res uses theme
 * brushes or fixed light colours. Paint walks the unit groups from top to bottom, fits one value
 * scale per group, then draws each row's label, whiskers, box, median, min/max dots, level diamond
 * and reference lines. Below each group it draws an axis with tick labels.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace FENVETIA.UI.DataCollation;

/// <summary>
/// The distributions: one row per channel, on one value scale per unit. Box = middle half of the
/// readings, whiskers = 5th to 95th percentile, dots = min and max, ◆ = steady level,
/// dotted = set-point, red = limits.
/// </summary>
public sealed class BoxPlotView : FrameworkElement
{
    /// <summary>
    /// One row's summary, with every value in its unit's scale. A null SetPoint, Low or High draws
    /// no line, and a non-finite Level draws no diamond.
    /// </summary>
    public sealed class Item
    {
        public string Label = "", Unit = "";
        public Color Colour = Colors.SteelBlue;
        public double Min, P5, Q1, Median, Q3, P95, Max, Level;
        public double? SetPoint, Low, High;
    }

    /// <summary>
    /// Layout in pixels: row height, unit heading height, axis strip height, label column width and
    /// right margin.
    /// </summary>
    private const double RowH = 34, HeadH = 26, AxisH = 30, LabelW = 250, RightPad = 20;
    private List<Item> _items = [];
    private bool _paper;                     // drawing a picture: fixed light colours, not the theme

    public int Count => _items.Count;

    /// <summary>The height that shows every row: a heading and an axis per unit, and 8 px above and below.</summary>
    public double PreferredHeight => Units().Sum(g => HeadH + g.Count * RowH + AxisH) + 16;

    /// <summary>
    /// A null list becomes empty, so Paint and PreferredHeight can always iterate.
    /// </summary>
    public void SetData(List<Item> items)
    {
        _items = items ?? [];
        InvalidateVisual();
    }

    /// <summary>
    /// Groups keep the order in which each unit first appears. PreferredHeight and Paint both use
    /// this, so the height asked for matches what is drawn. For example, a unit with 3 rows and one
    /// with 1 row need (26+102+30)+(26+34+30)+16 = 264 px.
    /// </summary>
    private List<List<Item>> Units() => _items.GroupBy(i => i.Unit).Select(g => g.ToList()).ToList();

    /// <summary>The chart drawn at the given size in light colours, for the clipboard, a file or a report.</summary>
    public BitmapSource ToBitmap(int width, int height)
    {
        var v = new DrawingVisual();
        // _paper is set only while Paint runs. The finally block restores it, so on-screen
        // rendering returns to the theme even if Paint throws.
        _paper = true;
        try { using (var dc = v.RenderOpen()) Paint(dc, new Size(width, height)); }
        finally { _paper = false; }
        // Each dimension is at least 1 px, at 96 dpi. Freezing makes the bitmap unchangeable, so
        // it can be handed to other threads.
        var bmp = new RenderTargetBitmap(Math.Max(1, width), Math.Max(1, height), 96, 96, PixelFormats.Pbgra32);
        bmp.Render(v);
        bmp.Freeze();
        return bmp;
    }

    /// <summary>
    /// Picks the theme brush for key, or the fixed colour when painting a picture or when the key
    /// is not found.
    /// </summary>
    private Brush Res(string key, Color fallback)
        => _paper ? new SolidColorBrush(fallback) : TryFindResource(key) as Brush ?? new SolidColorBrush(fallback);

    private FormattedText Text(string s, double size, Brush b, bool bold = false) =>
        new(s ?? "", CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal, bold ? FontWeights.SemiBold : FontWeights.Normal, FontStretches.Normal),
            size, b, VisualTreeHelper.GetDpi(this).PixelsPerDip);

    protected override void OnRender(DrawingContext dc) => Paint(dc, new Size(ActualWidth, ActualHeight));

    private void Paint(DrawingContext dc, Size size)
    {
        double w = size.Width;
        var fg = Res("Kt.TextFg", Colors.Black);
        var dim = Res("Kt.TextDim", Colors.DimGray);
        var gridPen = new Pen(Res("Kt.Grid.Lines", Color.FromRgb(225, 229, 233)), 1);
        dc.DrawRectangle(Res("Kt.Surface", Colors.White), null, new Rect(0, 0, w, size.Height));
        // Below 330 px of width (label column, margin and 60 px of plot), the message is drawn
        // instead of the rows.
        if (_items.Count == 0 || w < LabelW + RightPad + 60)
        {
            var e = Text("No channel with enough readings for a box plot", 14, dim);
            dc.DrawText(e, new Point(Math.Max(4, (w - e.Width) / 2), Math.Max(4, (size.Height - e.Height) / 2)));
            return;
        }
        double left = LabelW, right = w - RightPad, y = 8;
        var limitPen = new Pen(new SolidColorBrush(TraceChart.BadC), 1.4) { DashStyle = new DashStyle(new[] { 5.0, 3.0 }, 0) };
        var setPen = new Pen(fg, 1.2) { DashStyle = new DashStyle(new[] { 1.0, 3.0 }, 0) };
        foreach (var group in Units())
        {
            dc.DrawText(Text(group[0].Unit.Length > 0 ? group[0].Unit : "(no unit)", 12, fg, true), new Point(8, y + 4));
            y += HeadH;
            // One scale for the unit: every reading, set-point and limit of its rows, with 5 % to spare.
            var all = group.SelectMany(i => new double?[] { i.Min, i.Max, i.SetPoint, i.Low, i.High })
                           .Where(v => v is double d && double.IsFinite(d)).Select(v => v!.Value).ToList();
            // The scale covers Min, Max, set-point and limits only. With no finite value it is 0
            // to 1. Equal ends widen by 1 each way, so all-20 gives 19 to 21.
            double lo = all.Count > 0 ? all.Min() : 0, hi = all.Count > 0 ? all.Max() : 1;
            if (hi == lo) { lo -= 1; hi += 1; }
            // For example, 0 to 100 pads by 5 and becomes -5 to 105.
            double pad = (hi - lo) * 0.05;
            lo -= pad; hi += pad;
            // Maps a value onto the plot span. With w = 970 the plot runs from 250 to 950, so on
            // the -5 to 105 scale the value 50 lands at 250 + 55/110 × 700 = 600.
            double X(double v) => left + (v - lo) / (hi - lo) * (right - left);
            double top = y, bottom = y + group.Count * RowH;
            // About one tick per 90 px and at least 2, so a 700 px plot asks for 7.
            var ticks = TraceChart.NiceTicks(lo, hi, Math.Max(2, (int)((right - left) / 90)));
            foreach (var t in ticks) dc.DrawLine(gridPen, new Point(X(t), top), new Point(X(t), bottom));

            foreach (var it in group)
            {
                double mid = y + RowH / 2;
                var lab = Text(it.Label, 11.5, fg);
                lab.MaxTextWidth = LabelW - 20;
                lab.MaxLineCount = 1;
                lab.Trimming = TextTrimming.CharacterEllipsis;
                dc.DrawText(lab, new Point(8, mid - lab.Height / 2));
                var col = new SolidColorBrush(it.Colour);
                var pen = new Pen(col, 1.5);
                dc.DrawLine(pen, new Point(X(it.P5), mid), new Point(X(it.P95), mid));
                dc.DrawLine(pen, new Point(X(it.P5), mid - 6), new Point(X(it.P5), mid + 6));
                dc.DrawLine(pen, new Point(X(it.P95), mid - 6), new Point(X(it.P95), mid + 6));
                double q1 = X(it.Q1), q3 = X(it.Q3);
                // Min and Abs keep the box drawable when Q3 lies below Q1. It is always at least 1
                // px wide and filled with the row colour at alpha 90.
                dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(90, it.Colour.R, it.Colour.G, it.Colour.B)), pen,
                    new Rect(Math.Min(q1, q3), mid - 10, Math.Max(1, Math.Abs(q3 - q1)), 20));
                dc.DrawLine(new Pen(col, 2.5), new Point(X(it.Median), mid - 10), new Point(X(it.Median), mid + 10));
                dc.DrawEllipse(col, null, new Point(X(it.Min), mid), 2.5, 2.5);
                dc.DrawEllipse(col, null, new Point(X(it.Max), mid), 2.5, 2.5);
                // A NaN or infinite level skips the diamond, which would otherwise be placed at a
                // non-finite x.
                if (double.IsFinite(it.Level))
                {
                    double lx = X(it.Level);
                    var diamond = new StreamGeometry();
                    using (var g = diamond.Open())
                    {
                        g.BeginFigure(new Point(lx, mid - 6), true, true);
                        g.PolyLineTo(new[] { new Point(lx + 5, mid), new Point(lx, mid + 6), new Point(lx - 5, mid) }, true, false);
                    }
                    dc.DrawGeometry(fg, null, diamond);
                }
                // Reference lines span only this row, inset 3 px, not the whole unit section.
                if (it.SetPoint is double sp) dc.DrawLine(setPen, new Point(X(sp), y + 3), new Point(X(sp), y + RowH - 3));
                if (it.Low is double low) dc.DrawLine(limitPen, new Point(X(low), y + 3), new Point(X(low), y + RowH - 3));
                if (it.High is double high) dc.DrawLine(limitPen, new Point(X(high), y + 3), new Point(X(high), y + RowH - 3));
                y += RowH;
            }
            dc.DrawLine(gridPen, new Point(left, bottom), new Point(right, bottom));
            foreach (var t in ticks)
            {
                var ft = Text(TraceChart.Num(t), 10.5, dim);
                // Labels are centred on their tick but kept between 10 px left of the plot and its
                // right edge.
                dc.DrawText(ft, new Point(Math.Max(left - 10, Math.Min(right - ft.Width, X(t) - ft.Width / 2)), bottom + 4));
            }
            y += AxisH;
        }
    }
}
