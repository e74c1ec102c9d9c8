/*
 * Draws a line-number gutter over the left edge of a TextBox as a light strip with a border line
 * and gray, right-aligned numbers for the visible lines. The adorner redraws whenever the text,
 * size or scroll position changes. On each redraw it asks the TextBox where each visible line
 * starts, so the numbers follow scrolling.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace FENVETIA.UI.Preview
{
    internal sealed class LineNumberAdorner : Adorner
    {
        private readonly TextBox _tb; private readonly double _gutter;
        public LineNumberAdorner(TextBox tb, double gutter) : base(tb)
        {
            // Turning off hit testing lets mouse input pass through the gutter to the TextBox
            // underneath.
            _tb=tb; _gutter=gutter; IsHitTestVisible=false;
            tb.TextChanged+= (s,e) => InvalidateVisual();
            tb.SizeChanged+= (s,e) => InvalidateVisual();
            tb.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler((s,e)=> InvalidateVisual()));
        }
        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);
            try {
                double h = _tb.ActualHeight;
                dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(242,242,242)), null, new Rect(0,0,_gutter,h));
                dc.DrawLine(new Pen(new SolidColorBrush(Color.FromRgb(208,208,208)),1), new Point(_gutter-0.5,0), new Point(_gutter-0.5,h));
                int firstLine = _tb.GetFirstVisibleLineIndex();
                int lastLine  = _tb.GetLastVisibleLineIndex();
                // A negative first index or an inverted range means no line layout is available
                // yet, so only the empty gutter is drawn.
                if (firstLine < 0 || lastLine < firstLine) return;
                var tf = new Typeface(_tb.FontFamily, _tb.FontStyle, _tb.FontWeight, _tb.FontStretch);
                var brush = new SolidColorBrush(Color.FromRgb(128,128,128));
                double dpi = VisualTreeHelper.GetDpi(_tb).PixelsPerDip;
                for (int line = firstLine; line <= lastLine; line++)
                {
                    int idx = _tb.GetCharacterIndexFromLineIndex(line);
                    if (idx < 0) continue;
                    var rect = _tb.GetRectFromCharacterIndex(idx);
                    // Lines whose start has no finite position are skipped instead of being drawn
                    // at an invalid point.
                    if (double.IsInfinity(rect.Y) || double.IsNaN(rect.Y)) continue;
                    var fmt = new FormattedText((line+1).ToString(), System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, tf, _tb.FontSize, brush, dpi);
                    if (rect.Y > h) break;
                    // Each number ends 5 units left of the gutter edge: with a gutter of 40 and a
                    // number 12 wide, x is 23.
                    dc.DrawText(fmt, new Point(_gutter - fmt.Width - 5, rect.Y));
                }
            } catch { }
        }
    }
}
