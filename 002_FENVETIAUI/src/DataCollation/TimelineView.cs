/*
 * Draws a timeline with one horizontal bar per log, all placed on a clock shared across every row.
 * SetData copies the rows, sets the control's own Height from the row count and asks for a
 * repaint. OnRender finds the earliest start and latest end, maps times linearly onto the plot
 * width, and draws in order: grid lines, each row's label, bar, grey set-aside stretches and event
 * marks, then the axis with two-line tick labels.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace FENVETIA.UI.DataCollation;

/// <summary>
/// When each log ran: one bar per log on a shared clock, grey where it was set aside, an amber
/// mark at each event.
/// </summary>
public sealed class TimelineView : FrameworkElement
{
    /// <summary>
    /// Aside holds from–to pairs that are greyed within the bar. Events are moments marked with a
    /// vertical line.
    /// </summary>
    public sealed class Row
    {
        public string Label = "";
        public DateTime Start, End;
        public Color Colour = Colors.SteelBlue;
        public List<(DateTime, DateTime)> Aside = [];
        public List<DateTime> Events = [];
    }

    /// <summary>
    /// Layout in pixels: row height, axis strip height, label column width and right margin.
    /// </summary>
    private const double RowH = 26, AxisH = 34, LabelW = 220, RightPad = 20;
    private List<Row> _rows = [];

    public void SetData(IEnumerable<Row> rows)
    {
        // For example, 5 rows ask for 5 × 26 + 34 + 8 = 172 px.
        _rows = rows.ToList();
        // Sits in a page that scrolls, so it asks for the height of its rows and axis.
        Height = _rows.Count * RowH + AxisH + 8;
        InvalidateVisual();
    }

    private Brush Res(string key, Color fallback) => TryFindResource(key) as Brush ?? new SolidColorBrush(fallback);

    private FormattedText Text(string s, double size, Brush b) =>
        new(s ?? "", CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            new Typeface("Segoe UI"), size, b, VisualTreeHelper.GetDpi(this).PixelsPerDip);

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth;
        // Filling with Transparent makes the whole area take part in hit testing even where
        // nothing else is drawn.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, w, ActualHeight));
        // With no rows, or under 300 px of width, nothing more is drawn.
        if (_rows.Count == 0 || w < LabelW + RightPad + 60) return;
        var fg = Res("Kt.TextFg", Colors.Black);
        var dim = Res("Kt.TextDim", Colors.DimGray);
        var gridPen = new Pen(Res("Kt.Grid.Lines", Color.FromRgb(225, 229, 233)), 1);
        var t0 = _rows.Min(r => r.Start);
        var t1 = _rows.Max(r => r.End);
        // A single moment still gets a width to draw across.
        if (t1 <= t0) t1 = t0.AddMinutes(1);
        double left = LabelW, right = w - RightPad, bottom = 4 + _rows.Count * RowH;
        // Maps a time onto the plot. From 08:00 to 10:00 with w = 800 (plot 220 to 780), 09:00
        // lands at 220 + 3600/7200 × 560 = 500.
        double X(DateTime t) => left + (t - t0).TotalSeconds / (t1 - t0).TotalSeconds * (right - left);

        // About one clock tick per 110 px, and at least 2.
        var ticks = TraceChart.ClockTicks(t0, t1, Math.Max(2, (int)((right - left) / 110)));
        foreach (var (t, _) in ticks) dc.DrawLine(gridPen, new Point(X(t), 4), new Point(X(t), bottom));

        var aside = new SolidColorBrush(Color.FromArgb(200, TraceChart.AsideC.R, TraceChart.AsideC.G, TraceChart.AsideC.B));
        var eventPen = new Pen(new SolidColorBrush(TraceChart.LookC), 2);
        double y = 4;
        foreach (var r in _rows)
        {
            var lab = Text(r.Label, 12, fg);
            lab.MaxTextWidth = LabelW - 16;
            lab.MaxLineCount = 1;
            lab.Trimming = TextTrimming.CharacterEllipsis;
            dc.DrawText(lab, new Point(4, y + (RowH - lab.Height) / 2));
            // At least 2 px wide, so a log that starts and ends at the same time still shows.
            var bar = new Rect(X(r.Start), y + 6, Math.Max(2, X(r.End) - X(r.Start)), RowH - 12);
            dc.DrawRoundedRectangle(new SolidColorBrush(r.Colour), null, bar, 3, 3);
            foreach (var (a, b) in r.Aside)
            {
                // Only the part inside the log's own bar is greyed.
                double xa = Math.Max(bar.Left, X(a)), xb = Math.Min(bar.Right, X(b));
                // An aside stretch entirely outside the bar gives xb < xa and is skipped. A very
                // short one still gets 1.5 px.
                if (xb >= xa) dc.DrawRectangle(aside, null, new Rect(xa, bar.Top, Math.Max(1.5, xb - xa), bar.Height));
            }
            foreach (var e in r.Events)
                dc.DrawLine(eventPen, new Point(X(e), y + 2), new Point(X(e), y + RowH - 2));
            y += RowH;
        }
        dc.DrawLine(gridPen, new Point(left, bottom), new Point(right, bottom));
        foreach (var (t, label) in ticks)
        {
            var parts = label.Split('\n');
            for (int i = 0; i < parts.Length; i++)
            {
                var ft = Text(parts[i], 10.5, dim);
                dc.DrawText(ft, new Point(Math.Max(left - 10, Math.Min(right - ft.Width, X(t) - ft.Width / 2)), bottom + 3 + i * 13));
            }
        }
    }
}
