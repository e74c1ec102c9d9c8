/*
 * Draws the loaded table as one panel per selected column, or as one shared overlay panel, using
 * WPF drawing calls, and turns mouse input into zoom, pan, point-copy and fit-line clicks.
 * OnRender reads the view window, the Y ranges and the display flags, draws everything, and
 * records the pixel layout it used in LastGeometry. Every mouse handler maps pixels back to times
 * and values through that stored layout, so a render must happen before any interaction has an
 * effect. Interaction only changes ViewStart/ViewEnd, OverlayYRange or YZoomRanges and then calls
 * InvalidateVisual, which leads to a new OnRender.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using FENVETIA.Core.DataPlotter;

namespace FENVETIA.UI.DataPlotter;

/// <summary>
/// Cartesian plot rendered with a DrawingContext. Supports separate panels,
/// overlay mode, time/X zoom (wheel and drag), Y zoom (Shift + wheel), selection,
/// fit lines and per-column axis control.
/// </summary>
public sealed partial class PlotView : FrameworkElement
{
    // ---------------- data injection ----------------

    public const string DefaultGridColour = "Light Grey";

    /// <summary>
    /// Source table for every drawing and hit-test step; while it is null, OnRender shows only a
    /// prompt and the input handlers return early.
    /// </summary>
    public ParsedData? Data;

    /// <summary>
    /// Requested visible window; when either end is null, OnRender shows the full timestamp range.
    /// </summary>
    public DateTime? ViewStart;
    public DateTime? ViewEnd;
    /// <summary>
    /// Y range for the single overlay panel; it is ignored unless hi &gt; lo and Mode is overlay.
    /// </summary>
    public (double lo, double hi)? OverlayYRange;

    public Action<string>? OnStatus;
    public Action? OnViewChanged;

    /// <summary>
    /// Regression result drawn over the data when ShowFit is set; only a result with Ok true is
    /// drawn or hit-tested.
    /// </summary>
    public FitResult? Fit;
    public bool ShowFit = false;
    public double? EvalX;                      // green marker at this x
    public Action<double>? OnFitLineClick;     // x (problem units)

    /// <summary>
    /// Layout written by the last OnRender (null when nothing was plotted); zoom, pan and click
    /// handlers read it so their pixel-to-value maths matches what is on screen.
    /// </summary>
    public RenderGeometry? LastGeometry { get; private set; }
    /// <summary>
    /// Pixel height reserved above the first panel for the file name and view caption; BottomH is
    /// the matching reserve below the last panel.
    /// </summary>
    private const int HeaderH = 82;
    private const int BottomH = 78;

    // interaction state
    private int _dragMode = 0; // 0 none, 1 selection box (left drag), 2 pan view via right-drag
    /// <summary>
    /// Mouse position where the current left or right drag began, in element coordinates.
    /// </summary>
    private Point _dragStart;
    /// <summary>
    /// Dashed rubber-band rectangle drawn at the end of OnRender while a left drag is in progress.
    /// </summary>
    private Rect? _selRect;
    /// <summary>
    /// Colours are chosen by column index, not by position in the selection, so a column keeps its
    /// colour when the selection or the mode changes.
    /// </summary>
    private static readonly Color[] TracePalette =
    {
        Color.FromRgb(31,119,180), Color.FromRgb(214,39,40), Color.FromRgb(44,160,44),
        Color.FromRgb(148,103,189), Color.FromRgb(255,127,14), Color.FromRgb(23,190,207),
        Color.FromRgb(140,86,75), Color.FromRgb(227,119,194), Color.FromRgb(188,189,34),
        Color.FromRgb(17,95,154), Color.FromRgb(127,127,127), Color.FromRgb(0,128,128),
    };

    private static Color TraceColour(int columnIndex)
    {
        // The double modulo keeps negative indices in range: with 12 colours, index -1 gives (-1 %
        // 12) = -1, then (-1 + 12) % 12 = 11.
        var n = TracePalette.Length;
        return TracePalette[((columnIndex % n) + n) % n];
    }

    /// <summary>
    /// Keys are matched against GridColourName; OnRender falls back to DefaultGridColour for any
    /// name not in this table.
    /// </summary>
    public static readonly Dictionary<string, Color> GridColours = new()
    {
        ["Light Grey"]     = Color.FromRgb(232,232,232),
        ["Light Blue"]     = Color.FromRgb(224,236,248),
        ["Light Green"]    = Color.FromRgb(226,241,228),
        ["Light Yellow"]   = Color.FromRgb(247,242,218),
        ["Light Pink"]     = Color.FromRgb(247,230,237),
        ["Light Lavender"] = Color.FromRgb(238,232,248),
        ["Light Cyan"]     = Color.FromRgb(226,242,242),
    };

    private static Color BlendWithWhite(Color c, double whiteFraction)
    {
        // Mix captures whiteFraction, so the clamp on the next line still applies to every call
        // made below it. Example: Light Grey 232 with 0.58 gives 232 + 23 × 0.58 = 245.34, rounded
        // to 245.
        byte Mix(byte v) => (byte)Math.Round(v + (255 - v) * whiteFraction);
        whiteFraction = Math.Max(0.0, Math.Min(1.0, whiteFraction));
        return Color.FromRgb(Mix(c.R), Mix(c.G), Mix(c.B));
    }

    /// <summary>
    /// Converts a stored timestamp into the x value used by the fit: seconds since the first sample
    /// for time series, otherwise the value returned by Data.DecodeX.
    /// </summary>
    private double RealX(DateTime t)
    {
        if (Data == null) return 0.0;
        return Data.IsTimeSeries ? (t - Data.Timestamps[0]).TotalSeconds : Data.DecodeX(t);
    }

    /// <summary>
    /// Inverse of RealX, used to place the EvalX marker on the time axis.
    /// </summary>
    private DateTime EncodeRealX(double x)
    {
        if (Data == null) return default;
        return Data.IsTimeSeries ? Data.Timestamps[0] + TimeSpan.FromSeconds(x) : Data.EncodeX(x);
    }

    /// <summary>
    /// Null when there is no data or no rows; otherwise the first and last timestamps, which
    /// assumes Timestamps is sorted ascending.
    /// </summary>
    public (DateTime, DateTime)? FullRange =>
        Data is { Timestamps.Count: > 0 } d ? (d.Timestamps[0], d.Timestamps[^1]) : null;

    /// <summary>
    /// The window actually drawn last, which can differ from ViewStart/ViewEnd after OnRender
    /// clamps them.
    /// </summary>
    public (DateTime, DateTime)? CurrentView =>
        LastGeometry is { } g ? (g.Start, g.End) : null;

    /// <summary>Set the visible window to [start, end] (clamped to the data range) and redraw.</summary>
    public void SetTimeWindow(DateTime start, DateTime end)
    {
        // Inverted or empty requests are ignored. Clamping can still leave end <= start when the
        // request lies wholly outside the data, and OnRender then falls back to the full range.
        if (Data == null || end <= start) return;
        var first = Data.Timestamps[0];
        var lastT = Data.Timestamps[^1];
        if (start < first) start = first;
        if (end > lastT) end = lastT;
        ViewStart = start;
        ViewEnd = end;
        InvalidateVisual();
        ReportStatus();
    }
    public List<int> SelectedIndices = new();     // visible columns selected, in plot order
    /// <summary>
    /// Compared by exact string: only "Overlay selected" turns on overlay, and any other value
    /// gives separate panels.
    /// </summary>
    public string Mode = "Separate panels";
    public bool ShowGrid = true;
    public string GridColourName = DefaultGridColour;
    /// <summary>
    /// Keyed by column index, so a column's Y zoom survives time zoom and panel reordering until
    /// ResetZoom or ResetYZoom clears it.
    /// </summary>
    public Dictionary<int, (double lo, double hi)> YZoomRanges = new(); // per-column Y zoom
    public bool ShowDataLine = true;
    public bool ShowDataMarkers = true;
    /// <summary>
    /// Separate-panel mode draws the fit only in the panel whose column index equals this; -1
    /// matches no column.
    /// </summary>
    public int FitSeriesIndex = -1;            // recorded column the Fit panel pertains to
    public bool ShowFitLine = true;
    public bool ShowBand = true;
    /// <summary>
    /// Confidence level passed to Fit.PredictInterval for the shaded band.
    /// </summary>
    public double FitConfidence = 0.95;
    /// <summary>Height available for the plot (set by the host when bottom-docking). 0 = unknown.</summary>
    public double AvailableHeight;

    public PlotView()
    {
        // Focusable lets the Focus() call in OnMouseLeftButtonDown succeed; ClipToBounds clips
        // drawing, since OnRender never draws narrower than 760 even when ActualWidth is smaller.
        Focusable = true;
        ClipToBounds = true;
    }

    /// <summary>
    /// Pixels per device-independent unit, needed by FormattedText to lay out glyphs at the current
    /// display scaling.
    /// </summary>
    private double Dpi => VisualTreeHelper.GetDpi(this).PixelsPerDip;

    /// <summary>Re-measure height based on the number of panels.</summary>
    public void Refresh()
    {
        // Overlay uses one 320-pixel panel, separate mode 150 pixels per column. Example: 3
        // columns give 82 + 450 + 78 = 610, and an AvailableHeight of 800 raises Height to 800.
        int panels = Mode == "Overlay selected" ? 1 : Math.Max(1, SelectedColumns().Count);
        double per = Mode == "Overlay selected" ? 320.0 : 150.0;
        var natural = HeaderH + panels * per + BottomH;
        Height = Math.Max(natural, AvailableHeight > 0 ? AvailableHeight : natural);
        MinWidth = 760;
        InvalidateVisual();
    }

    /// <summary>
    /// Returns columns in Data.Columns order, so panels follow that order rather than the order of
    /// SelectedIndices; unknown indices are skipped and duplicates collapse.
    /// </summary>
    private List<ColumnInfo> SelectedColumns()
    {
        if (Data == null) return new List<ColumnInfo>();
        var set = new HashSet<int>(SelectedIndices);
        return Data.Columns.Where(c => set.Contains(c.Index)).ToList();
    }

    // ---------------- rendering ----------------

    protected override void OnRender(DrawingContext dc)
    {
        // Layout uses at least 760 pixels of width; height falls back to the Height set by Refresh
        // before the first layout pass.
        double width = Math.Max(760, ActualWidth);
        double height = ActualHeight > 0 ? ActualHeight : Height;
        dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, width, height));

        var selected = SelectedColumns();
        if (Data == null)
        {
            DrawText(dc, "Load a logger file or paste a table to begin.", 40, 50, 16, true, Brushes.Gray);
            LastGeometry = null;
            return;
        }

        if (selected.Count == 0)
        {
            DrawText(dc, "No measurement channels selected.", 40, 50, 18, true, Brushes.Black);
            LastGeometry = null;
            return;
        }

        var p = Data;
        var full0 = p.Timestamps[0];
        var fullN = p.Timestamps[^1];
        DateTime start, end;
        // The requested window is clamped into the data range; if it collapses, the whole range is
        // shown instead.
        if (ViewStart is { } vs && ViewEnd is { } ve)
        {
            start = Max(full0, Min(vs, fullN));
            end = Min(fullN, Max(ve, full0));
            if (end <= start) { start = full0; end = fullN; }
        }
        else
        {
            start = full0;
            end = fullN;
        }

        bool overlay = Mode == "Overlay selected";
        int panels = overlay ? 1 : selected.Count;
        // Space left after the header and footer is split evenly; each panel then gives up 18
        // pixels at its top for the legend and 34 at its bottom for X labels.
        double panelH = (height - HeaderH - BottomH) / Math.Max(1, panels);

        var gridCol = GridColours.TryGetValue(GridColourName, out var gc) ? gc : GridColours[DefaultGridColour];
        // Minor grid lines use the chosen colour blended 58% toward white, so they are lighter
        // than the major lines.
        var gridSoft = BlendWithWhite(gridCol, 0.58);
        var gridPenMajor = Pen(gridCol);
        var gridPenMinor = Pen(gridSoft);
        var axisPen = Pen(Color.FromRgb(80, 80, 80));

        DrawText(dc, TrimName(p.Path), 18, 16, 15, true, Brushes.Black);
        // The 1e-9 floor avoids division by zero when the view or the data has a single timestamp.
        // Example: 3600 s of data viewed over 900 s gives 4.00× zoom.
        double viewSeconds = Math.Max(1e-9, (end - start).TotalSeconds);
        double fullSeconds = Math.Max(1e-9, (fullN - full0).TotalSeconds);
        double timeUnits = fullSeconds / viewSeconds;

        string viewCaption;
        if (p.IsTimeSeries)
            viewCaption = $"View: {start:dd MMM yyyy HH:mm:ss}  →  {end:dd MMM yyyy HH:mm:ss}   " +
                          $"({UniversalDataParser.FormatSeconds(viewSeconds)}; {timeUnits:0.00}× time zoom)";
        else
            viewCaption = $"View: {p.XDisplayLabel}  {UniversalDataParser.SmartNumber(p.DecodeX(start))}  →  {UniversalDataParser.SmartNumber(p.DecodeX(end))}   ({timeUnits:0.00}× X zoom)";
        DrawText(dc, viewCaption, 18, 42, 10, false, new SolidColorBrush(Color.FromRgb(60, 60, 60)));
        // The zoom note appears only when the view is narrower than the full range by more than
        // 0.1%.
        if (timeUnits > 1.001)
            DrawText(dc, p.IsTimeSeries
                    ? "Zoomed view — data are re-rendered at the current time resolution."
                    : "Zoomed view — data are re-rendered at the current X resolution.",
                18, 59, 10, false, new SolidColorBrush(Color.FromRgb(90, 90, 90)));

        // 92 pixels on the left hold the Y tick labels; 28 on the right keep the last X label
        // inside the element.
        double left = 92, right = width - 28;

        // pre-compute geometry object we'll fill in as we render
        var geometry = new RenderGeometry
        {
            Left = left,
            Right = right,
            Top = HeaderH,
            Bottom = HeaderH,
            Start = start,
            End = end
        };

        // helper to convert a time to X pixel in this panel
        double TimeToX(DateTime t) => left + (t - start).TotalSeconds / Math.Max(1e-9, (end - start).TotalSeconds) * (right - left);

        // build panels: for separate mode there's one panel per selected column
        var panelMembers = new List<List<ColumnInfo>>();
        // Overlay puts every selected column into one panel; separate mode wraps each column in
        // its own one-item list.
        if (overlay) panelMembers.Add(selected);
        else panelMembers = selected.Select(c => new List<ColumnInfo> { c }).ToList();

        // visible row slice
        int lo = LowerBound(p.Timestamps, start);
        // Binary searches give the half-open row range [lo, hi) whose timestamps lie in [start,
        // end], which requires Timestamps sorted ascending.
        int hi = UpperBound(p.Timestamps, end);

        // Each pass lays out one panel, draws grid, axes, traces, legend, optional fit and X
        // labels, and records its PanelGeometry for hit testing.
        for (int panelI = 0; panelI < panelMembers.Count; panelI++)
        {
            var members = panelMembers[panelI];
            double top = HeaderH + panelI * panelH + 18;
            double bottom = HeaderH + (panelI + 1) * panelH - 34;
            // Overwritten on every pass, so after the loop Bottom holds the lowest panel's bottom
            // edge.
            geometry.Bottom = bottom;

            // vertical range
            var vals = new List<double>();
            // Y limits come from finite values inside the visible window only, so zooming in time
            // rescales Y to the visible data.
            foreach (var c in members) vals.AddRange(VisibleValues(p.Timestamps, c.Values, start, end));
            // A panel with no visible values is still recorded, with a 0–1 range, so PanelAtY can
            // find it, but nothing is drawn in it.
            if (vals.Count == 0)
            {
                geometry.Panels.Add(new PanelGeometry { Top = top, Bottom = bottom, YMin = 0, YMax = 1, ColumnIndices = members.Select(c => c.Index).ToArray() });
                continue;
            }
            double vmin = vals.Min(), vmax = vals.Max();
            double panelVmin, panelVmax;
            // Priority: overlay range when in overlay mode, then the column's own Y zoom in
            // separate mode, then automatic limits from the data.
            if (overlay && OverlayYRange is { } yr && yr.hi > yr.lo)
            {
                panelVmin = yr.lo;
                panelVmax = yr.hi;
            }
            else
            {
                if (!overlay && members.Count == 1 && YZoomRanges.TryGetValue(members[0].Index, out var zr) && zr.hi > zr.lo)
                {
                    panelVmin = zr.lo;
                    panelVmax = zr.hi;
                }
                else if (vmin == vmax)
                {
                    // Flat data gets a margin of 5% of its value, but at least 1. Example:
                    // constant 200 is shown from 190 to 210.
                    double span = Math.Max(1.0, Math.Abs(vmin) * 0.05);
                    panelVmin = vmin - span;
                    panelVmax = vmax + span;
                }
                else
                {
                    // Otherwise 6% padding on each side. Example: data from 10 to 20 is shown from
                    // 9.4 to 20.6.
                    double pad = (vmax - vmin) * 0.06;
                    panelVmin = vmin - pad;
                    panelVmax = vmax + pad;
                }
            }
            // Guards against a zero or inverted range, which would make ValueToY divide by zero.
            if (panelVmax <= panelVmin) panelVmax = panelVmin + 1;

            var pgeom = new PanelGeometry
            {
                Top = top,
                Bottom = bottom,
                YMin = panelVmin,
                YMax = panelVmax,
                ColumnIndices = members.Select(c => c.Index).ToArray()
            };
            geometry.Panels.Add(pgeom);

            // Copies of the panel's limits for the local mapping functions below.
            double Top_ = top, Bottom_ = bottom;
            double YMin_ = panelVmin, YMax_ = panelVmax;
            // Maps YMin to the panel's bottom edge and YMax to its top edge, because screen y
            // grows downward; ClampedY also pins out-of-range values to those edges.
            double ValueToY(double v) => Bottom_ - (v - YMin_) / (YMax_ - YMin_) * (Bottom_ - Top_);
            double ClampedY(double v) => Math.Max(Top_, Math.Min(Bottom_, ValueToY(v)));

            // grid
            var ticks = NiceTicks(panelVmin, panelVmax, 5);
            // Minor horizontal lines sit halfway between adjacent in-range ticks; the major line
            // at each tick is drawn in the tick loop below.
            if (ShowGrid)
            {
                var sub = ticks.Where(t => t >= panelVmin && t <= panelVmax).ToList();
                for (int i = 1; i < sub.Count; i++)
                {
                    double mid = ValueToY((sub[i - 1] + sub[i]) / 2);
                    dc.DrawLine(gridPenMinor, new Point(left, mid), new Point(right, mid));
                }
                // Nine vertical lines split the plot into tenths, alternating minor and major,
                // with major lines on even tenths.
                for (int i = 1; i < 10; i++)
                {
                    double x = left + i / 10.0 * (right - left);
                    dc.DrawLine(i % 2 == 0 ? gridPenMajor : gridPenMinor, new Point(x, top), new Point(x, bottom));
                }
            }
            // tick lines + tick labels
            foreach (var tk in ticks)
            {
                // NiceTicks can return ticks slightly outside the range, and those are skipped
                // here.
                if (tk < panelVmin || tk > panelVmax) continue;
                double y = ValueToY(tk);
                if (ShowGrid)
                    dc.DrawLine(gridPenMajor, new Point(left, y), new Point(right, y));
                string lbl = UniversalDataParser.SmartNumber(tk);
                var ft = Fmt(lbl, 11, false, new SolidColorBrush(Color.FromRgb(70, 70, 70)));
                // Labels are right-aligned 10 pixels left of the Y axis and raised 7 pixels to
                // centre them on the tick.
                dc.DrawText(ft, new Point(left - 10 - ft.Width, y - 7));
            }
            dc.DrawLine(axisPen, new Point(left, top), new Point(left, bottom));
            dc.DrawLine(axisPen, new Point(left, bottom), new Point(right, bottom));

            // traces and legend in top-left
            double legendX = left + 8;
            // Each column in the panel is drawn as gap-separated segments, then gets a legend
            // entry.
            foreach (var col in members)
            {
                var colour = TraceColour(col.Index);
                var linePen = new Pen(new SolidColorBrush(colour), 2);
                linePen.Freeze();
                // The point budget scales with plot width: an 880-pixel-wide plot allows max(1500,
                // 4400) = 4400 points per segment before thinning.
                var segsOut = DownsampleSegments(p.Timestamps, col.Values, lo, hi, Math.Max(1500, (int)((right - left) * 5)));
                foreach (var seg in segsOut)
                {
                    var pts = new List<Point>(seg.Count);
                    foreach (var (t, v) in seg)
                    {
                        // Points are clamped into the panel, so values outside a zoomed Y range
                        // are drawn along its edge.
                        double xp = Math.Max(left, Math.Min(right, TimeToX(t)));
                        double yp = Math.Max(top, Math.Min(bottom, ValueToY(v)));
                        pts.Add(new Point(xp, yp));
                    }
                    // A segment with one point cannot form a line, so it is drawn as a small dot
                    // instead.
                    if (ShowDataLine && pts.Count >= 2)
                    {
                        dc.DrawGeometry(null, linePen, Polyline(pts));
                    }
                    else if (ShowDataLine && pts.Count == 1)
                    {
                        dc.DrawEllipse(new SolidColorBrush(colour), null, pts[0], 2, 2);
                    }
                    // Markers are drawn only when at most 3000 rows are in view, which keeps wide
                    // views from drawing one ellipse per sample.
                    if (ShowDataMarkers && hi - lo <= 3000)
                    {
                        foreach (var pt in pts)
                            dc.DrawEllipse(new SolidColorBrush(colour), new Pen(Brushes.White, 1), pt, 3, 3);
                    }
                }

                // legend entry
                if (members.Count == 1)
                {
                    // A single-column panel gets one larger legend entry at a fixed position.
                    dc.DrawLine(new Pen(new SolidColorBrush(colour), 4), new Point(left + 8, top + 15), new Point(left + 34, top + 15));
                    DrawText(dc, col.DisplayLabel, left + 42, top + 7, 13, true, Brushes.Black);
                }
                else
                {
                    // Overlay entries run left to right; each advances by its swatch, gap and text
                    // width.
                    string entryLabel = col.DisplayLabel;
                    dc.DrawLine(new Pen(new SolidColorBrush(colour), 3), new Point(legendX, top + 15), new Point(legendX + 24, top + 15));
                    var tf = Fmt(entryLabel, 11, false, Brushes.Black);
                    dc.DrawText(tf, new Point(legendX + 30, top + 7));
                    legendX += 36 + tf.Width;
                }
            }

            // fit overlay
            if (ShowFit && Fit is { Ok: true } ft2 && (overlay || members.Any(c => c.Index == FitSeriesIndex)))
            {
                // The fit is sampled at one point per plot pixel, with at least 60 steps, evenly
                // across the visible window rather than at recorded rows.
                int steps = Math.Max(60, (int)(right - left));
                var fitPts = new List<Point>(steps + 1);
                var hiPts = new List<Point>(steps + 1);
                var loPts = new List<Point>(steps + 1);
                for (int i = 0; i <= steps; i++)
                {
                    double kf = (double)i / steps;
                    var tNew = start + TimeSpan.FromTicks((long)((end - start).Ticks * kf));
                    // The fit works in problem units, so each sample time is converted with RealX
                    // before Predict and PredictInterval.
                    double xReal = RealX(tNew);
                    double yHat = Fit.Predict(xReal);
                    var (lower, upper, _) = Fit.PredictInterval(xReal, FitConfidence);
                    double xp = left + kf * (right - left);
                    // Non-finite predictions are dropped independently for the line, lower bound
                    // and upper bound, so the three lists can differ in length.
                    if (double.IsFinite(yHat)) fitPts.Add(new Point(xp, ClampedY(yHat)));
                    if (double.IsFinite(lower)) loPts.Add(new Point(xp, ClampedY(lower)));
                    if (double.IsFinite(upper)) hiPts.Add(new Point(xp, ClampedY(upper)));
                }
                // The band needs at least two points on each bound to form an area.
                if (ShowBand && hiPts.Count >= 2 && loPts.Count >= 2)
                {
                    var sg = new StreamGeometry();
                    using (var sgc = sg.Open())
                    {
                        // The band is one closed figure: the upper bound left to right, then the
                        // lower bound right to left.
                        sgc.BeginFigure(hiPts[0], true, true);
                        sgc.PolyLineTo(hiPts.GetRange(1, hiPts.Count - 1), true, false);
                        var rev = new List<Point>(loPts);
                        rev.Reverse();
                        sgc.PolyLineTo(rev, true, false);
                    }
                    sg.Freeze();
                    // The band uses the fit-line colour at alpha 46 of 255, so data and grid stay
                    // visible through it.
                    var bandBrush = new SolidColorBrush(Color.FromArgb(46, 176, 0, 32));
                    bandBrush.Freeze();
                    dc.DrawGeometry(bandBrush, null, sg);
                }
                if (ShowFitLine && fitPts.Count >= 2)
                {
                    var fitPen = new Pen(new SolidColorBrush(Color.FromRgb(176, 0, 32)), 2)
                    {
                        DashStyle = new DashStyle(new[] { 6.0, 3.0 }, 0)
                    };
                    fitPen.Freeze();
                    dc.DrawGeometry(null, fitPen, Polyline(fitPts));
                }
                // EvalX is in problem units; it is converted back to a timestamp and drawn only
                // when it falls inside the current window.
                if (EvalX is { } ex)
                {
                    var xr = EncodeRealX(ex);
                    if (xr >= start && xr <= end)
                    {
                        double x = Math.Max(left, Math.Min(right, TimeToX(xr)));
                        double yv = Math.Max(top, Math.Min(bottom, ValueToY(Fit.Predict(ex))));
                        var tickPen = new Pen(new SolidColorBrush(Color.FromRgb(0, 120, 0)), 1) { DashStyle = new DashStyle(new[] { 3.0, 3.0 }, 0) };
                        tickPen.Freeze();
                        dc.DrawLine(tickPen, new Point(x, top), new Point(x, bottom));
                        dc.DrawEllipse(new SolidColorBrush(Color.FromRgb(0, 120, 0)), new Pen(Brushes.White, 1), new Point(x, yv), 4, 4);
                    }
                }
            }

            // X tick labels (include date for time series)
            for (int i = 0; i < 6; i++)
            {
                // Six X ticks are placed at fifths of the window, independent of the Y tick logic.
                double kf = i / 5.0;
                var tt = start + TimeSpan.FromTicks((long)((end - start).Ticks * kf));
                double x = left + kf * (right - left);
                dc.DrawLine(axisPen, new Point(x, bottom), new Point(x, bottom + 5));
                string label = p.IsTimeSeries
                    ? TimeTickFormat(start, end, tt)
                    : UniversalDataParser.SmartNumber(p.DecodeX(tt));
                var parts = label.Split('\n');
                for (int pi = 0; pi < parts.Length; pi++)
                {
                    var tf = Fmt(parts[pi], 10, false, new SolidColorBrush(Color.FromRgb(70, 70, 70)));
                    double labelX = x - tf.Width / 2;
                    // Labels are centred on the tick but shifted so they stay between the left
                    // axis and the right edge.
                    labelX = Math.Max(left - 5, Math.Min(labelX, right - tf.Width));
                    dc.DrawText(tf, new Point(labelX, bottom + 8 + 13 * pi));
                }
            }
            // For non-time data, the X axis name is drawn once, under the last panel.
            if (!p.IsTimeSeries && panelI == panelMembers.Count - 1)
            {
                var lab = Fmt(p.XDisplayLabel, 11, true, new SolidColorBrush(Color.FromRgb(70, 70, 70)));
                double lx = (left + right) / 2 - lab.Width / 2;
                dc.DrawText(lab, new Point(Math.Max(left, lx), bottom + 24));
            }
        }

        // Stored only after every panel is laid out, so handlers never see a partly built layout;
        // the early returns above leave it null.
        LastGeometry = geometry;
        // The rubber-band rectangle is drawn last, so it sits above all traces.
        if (_selRect is { } a)
        {
            var selPen = new Pen(new SolidColorBrush(Color.FromRgb(48, 48, 48)), 1) { DashStyle = new DashStyle(new[] { 4.0, 3.0 }, 0) };
            dc.DrawRectangle(null, selPen, a);
        }
    }

    /// <summary>
    /// Frozen pens cannot be changed afterward, and WPF can render them without tracking changes.
    /// </summary>
    private static Pen Pen(Color c)
    {
        var p = new Pen(new SolidColorBrush(c), 1);
        p.Freeze();
        return p;
    }

    // ---------------- drawing helpers ----------------

    private FormattedText Fmt(string text, double size, bool bold, Brush brush)
    {
        // Every label uses Segoe UI; bold selects the only other weight used.
        var typeface = new Typeface(new System.Windows.Media.FontFamily("Segoe UI"), FontStyles.Normal,
            bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal);
        // Sizes are given in points and converted to device-independent units (96/72), so 12 pt
        // becomes 16 units; a null text becomes empty.
        return new FormattedText(text ?? "", System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            typeface, size * 96.0 / 72.0, brush, Dpi);
    }

    private void DrawText(DrawingContext dc, string text, double x, double y, double size, bool bold, Brush brush)
    {
        dc.DrawText(Fmt(text, size, bold, brush), new Point(x, y));
    }

    /// <summary>
    /// Builds one open, unfilled polyline; callers pass at least two points, and the first point
    /// starts the figure.
    /// </summary>
    private static Geometry Polyline(List<Point> pts)
    {
        var sg = new StreamGeometry();
        using (var c = sg.Open())
        {
            c.BeginFigure(pts[0], isFilled: false, isClosed: false);
            c.PolyLineTo(pts.GetRange(1, pts.Count - 1), isStroked: true, isSmoothJoin: false);
        }
        sg.Freeze();
        return sg;
    }

    /// <summary>Human-friendly axis labels spanning [vmin,vmax] with ~count intervals.</summary>
    private static List<double> NiceTicks(double vmin, double vmax, int count)
    {
        // Non-finite limits give no ticks. Limits that are equal are widened the same way OnRender
        // widens flat data.
        if (!double.IsFinite(vmin) || !double.IsFinite(vmax)) return new List<double>();
        if (vmin == vmax)
        {
            double span = Math.Max(1.0, Math.Abs(vmin) * 0.05);
            vmin -= span; vmax += span;
        }
        // Worked example for 9.4–20.6 with count 5: raw = 11.2 / 4 = 2.8 and exp = 1, so f = 2.8
        // and the step rounds up to 5.
        double raw = (vmax - vmin) / Math.Max(1, count - 1);
        double exp = raw > 0 ? Math.Pow(10, Math.Floor(Math.Log10(raw))) : 1;
        double f = raw / exp;
        double step = f <= 1 ? exp : f <= 2 ? 2 * exp : f <= 2.5 ? 2.5 * exp : f <= 5 ? 5 * exp : 10 * exp;
        // Continuing the example, the grid runs from 5 to 25. The loop keeps values within 0.2
        // step of the limits, giving 10, 15 and 20.
        double start = Math.Floor(vmin / step) * step;
        double end = Math.Ceiling(vmax / step) * step;
        var ticks = new List<double>();
        double v = start;
        // At most 100 ticks are generated, which bounds the loop.
        for (int i = 0; i < 100; i++)
        {
            if (v > end + step * 0.5) break;
            // Tiny values left by repeated addition, for example about 1e-17 instead of 0, are
            // snapped to exactly 0 so the label reads "0".
            if (v >= vmin - step * 0.2 && v <= vmax + step * 0.2)
                ticks.Add(Math.Abs(v) < step * 1e-10 ? 0 : v);
            v += step;
        }
        return ticks;
    }

    /// <summary>
    /// Label detail follows the window length: up to 2 minutes shows seconds (with milliseconds
    /// when not whole), up to 1 hour shows seconds, up to 6 hours shows minutes, up to 90 days
    /// shows day plus time on two lines, and longer spans show the date with year.
    /// </summary>
    private static string TimeTickFormat(DateTime start, DateTime end, DateTime v)
    {
        double total = (end - start).TotalSeconds;
        if (total <= 120) return v.Millisecond == 0 ? v.ToString("HH:mm:ss") : v.ToString("HH:mm:ss.fff");
        if (total <= 3600) return v.ToString("HH:mm:ss");
        if (total <= 6 * 3600) return v.ToString("HH:mm");
        if (total <= 90 * 86400) return v.ToString("dd MMM") + "\n" + v.ToString("HH:mm");
        return v.ToString("dd MMM yyyy");
    }

    /// <summary>
    /// Scans every row rather than a binary-searched slice; both ends are inclusive, and nulls, NaN
    /// and infinities are skipped.
    /// </summary>
    private static List<double> VisibleValues(List<DateTime> times, List<double?> values, DateTime start, DateTime end)
    {
        var result = new List<double>();
        int count = Math.Min(times.Count, values.Count);
        for (int i = 0; i < count; i++)
        {
            // Using the shorter of the two lists avoids indexing past a column that has fewer
            // values than there are timestamps.
            if (times[i] < start || times[i] > end) continue;
            var v = values[i];
            if (v is { } dv && double.IsFinite(dv)) result.Add(dv);
        }
        return result;
    }

    /// <summary>
    /// Split a visible range into segments delimited by valid values and thin each long segment
    /// so it contains at most ~maxPoints (everything is still inside the current view, so zooming
    /// always uses the full resolution again).
    /// </summary>
    private static List<List<(DateTime, double)>> DownsampleSegments(List<DateTime> times, List<double?> values, int lo, int hi, int maxPoints)
    {
        // Rows in [lo, hi) are split wherever a value is null or non-finite, so lines never bridge
        // missing data.
        var segments = new List<List<(DateTime, double)>>();
        var current = new List<(DateTime, double)>();
        int count = Math.Min(hi, Math.Min(times.Count, values.Count));
        for (int i = lo; i < count; i++)
        {
            var v = values[i];
            if (v is not { } dv || !double.IsFinite(dv))
            {
                if (current.Count > 0) { segments.Add(current); current = new(); }
            }
            else current.Add((times[i], dv));
        }
        if (current.Count > 0) segments.Add(current);

        var thinned = new List<List<(DateTime, double)>>();
        foreach (var seg in segments)
        {
            if (seg.Count <= maxPoints) { thinned.Add(seg); continue; }
            // Each chunk of stride rows keeps its first, minimum, maximum and last points.
            // Example: 10000 points with maxPoints 4400 gives stride ceil(10000 / 1466) = 7, so
            // about 1429 chunks of up to four points each.
            int stride = Math.Max(1, (int)Math.Ceiling(seg.Count / (double)Math.Max(1, maxPoints / 3)));
            var kept = new List<(DateTime, double)>();
            int k = 0;
            while (k < seg.Count)
            {
                int end = Math.Min(k + stride, seg.Count);
                if (end > k)
                {
                    var chunk = seg.GetRange(k, end - k);
                    // Spikes survive thinning because each chunk's extremes are kept, not just
                    // evenly spaced rows.
                    var keepIdx = new List<(DateTime, double)> { chunk[0] };
                    keepIdx.Add(chunk.OrderBy(p => p.Item2).First());
                    keepIdx.Add(chunk.OrderByDescending(p => p.Item2).First());
                    keepIdx.Add(chunk[^1]);
                    // A point that is both first and minimum, for example, is kept once; sorting
                    // by time keeps the polyline moving forward.
                    var seen = new HashSet<(DateTime, double)>();
                    foreach (var p in keepIdx.OrderBy(p => p.Item1))
                        if (seen.Add(p)) kept.Add(p);
                }
                k += stride;
            }
            thinned.Add(kept);
        }
        return thinned;
    }

    /// <summary>
    /// Local DateTime min/max helpers for clamping the view window.
    /// </summary>
    private static DateTime Max(DateTime a, DateTime b) => a < b ? b : a;
    private static DateTime Min(DateTime a, DateTime b) => a > b ? b : a;

    /// <summary>
    /// Returns the first index whose timestamp is at or after key, or Count if none is. For [0, 1,
    /// 1, 2] and key 1 it returns 1.
    /// </summary>
    private static int LowerBound(List<DateTime> sorted, DateTime key)
    {
        int lo = 0, hi = sorted.Count;
        while (lo < hi)
        {
            int mid = (lo + hi) / 2;
            if (sorted[mid] < key) lo = mid + 1; else hi = mid;
        }
        return lo;
    }

    /// <summary>
    /// Returns the first index whose timestamp is strictly after key. For [0, 1, 1, 2] and key 1 it
    /// returns 3, so [LowerBound, UpperBound) covers both equal rows.
    /// </summary>
    private static int UpperBound(List<DateTime> sorted, DateTime key)
    {
        int lo = 0, hi = sorted.Count;
        while (lo < hi)
        {
            int mid = (lo + hi) / 2;
            if (sorted[mid] <= key) lo = mid + 1; else hi = mid;
        }
        return lo;
    }

    private static string TrimName(string path)
    {
        // Any exception from Path.GetFileName falls back to showing the whole path.
        try { return Path.GetFileName(path); } catch { return path; }
    }

    // ---------------- zoom ----------------

    /// <summary>Smallest positive gap in the recorded sampling times (used as zoom-in floor).</summary>
    private double MinimumTimeSpan()
    {
        // With fewer than two samples the floor is 1 second.
        if (Data == null || Data.Timestamps.Count < 2) return 1.0;
        double dt = double.PositiveInfinity;
        for (int i = 1; i < Data.Timestamps.Count; i++)
        {
            double g = (Data.Timestamps[i] - Data.Timestamps[i - 1]).TotalSeconds;
            if (g > 0 && g < dt) dt = g;
        }
        // The result is never below 1 ms. If all timestamps are equal, no positive gap is found
        // and 1 second is returned.
        return double.IsFinite(dt) ? Math.Max(0.001, dt) : 1.0;
    }

    /// <summary>
    /// Returns the first panel whose vertical extent contains y; the margins between panels return
    /// null.
    /// </summary>
    private PanelGeometry? PanelAtY(double y)
    {
        if (LastGeometry == null) return null;
        foreach (var g in LastGeometry.Panels)
            if (y >= g.Top && y <= g.Bottom) return g;
        return null;
    }

    /// <summary>
    /// Clears time and all Y zoom, so the next render shows the full range with automatic Y limits.
    /// </summary>
    public void ResetZoom()
    {
        ViewStart = null;
        ViewEnd = null;
        YZoomRanges.Clear();
        OverlayYRange = null;
        InvalidateVisual();
        ReportStatus();
    }

    /// <summary>
    /// Clears only Y zoom and keeps the current time window.
    /// </summary>
    public void ResetYZoom()
    {
        YZoomRanges.Clear();
        OverlayYRange = null;
        InvalidateVisual();
        ReportStatus();
    }

    /// <summary>
    /// Factors below 1 zoom in and above 1 zoom out. The new span is kept between the smallest
    /// sampling gap and the full data span.
    /// </summary>
    public void ZoomX(double factor, double? anchorX = null)
    {
        if (Data == null || LastGeometry == null) return;
        var g = LastGeometry;
        var vs = g.Start;
        var ve = g.End;
        double span = Math.Max(MinimumTimeSpan(), (ve - vs).TotalSeconds);
        var full0 = Data.Timestamps[0];
        var fullN = Data.Timestamps[^1];
        double fullSpan = Math.Max(MinimumTimeSpan(), (fullN - full0).TotalSeconds);
        double newSpan = Math.Max(MinimumTimeSpan(), Math.Min(fullSpan, span * factor));

        // The anchor's fraction across the plot stays fixed on screen; with no anchor, the view
        // zooms about its centre.
        double frac = anchorX is { } ax
            ? Math.Max(0, Math.Min(1, (ax - g.Left) / Math.Max(1, g.Right - g.Left)))
            : 0.5;
        var focus = vs + TimeSpan.FromSeconds((ve - vs).TotalSeconds * frac);
        double fracInWindow = newSpan / span;
        // Example: a view of 0–100 s, factor 0.75 and anchor at 20% give focus 20 s. The new start
        // is 20 − 20 × 0.75 = 5 and the new end is 5 + 75 = 80, so 20 s is still at 20%.
        var ns = focus - TimeSpan.FromSeconds((focus - vs).TotalSeconds * fracInWindow);
        var ne = ns + TimeSpan.FromSeconds((ve - vs).TotalSeconds * fracInWindow);
        // A window pushed past either end of the data is slid back without changing its width.
        if (ns < full0) { var sh = full0 - ns; ns += sh; ne += sh; }
        if (ne > fullN) { var sh = ne - fullN; ns -= sh; ne -= sh; }
        // The final clamp handles a window still wider than the data after sliding.
        ViewStart = ns < full0 ? full0 : ns;
        ViewEnd = ne > fullN ? fullN : ne;
        InvalidateVisual();
        ReportStatus();
    }

    /// <summary>
    /// Factors below 1 narrow the Y range (zoom in). The result is written to OverlayYRange or
    /// YZoomRanges, and OnRender applies it.
    /// </summary>
    public void ZoomY(double factor, double? anchorY = null)
    {
        if (Data == null || LastGeometry == null) return;
        var g = LastGeometry;
        // Clamped before ZoomedRange captures factor, so a zero or negative factor cannot invert
        // the range.
        factor = Math.Max(1e-6, factor);
        // Overlay always zooms its single panel, whatever the anchor.
        if (Mode == "Overlay selected")
        {
            if (g.Panels.Count == 0) return;
            var p = g.Panels[0];
            OverlayYRange = ZoomedRange(p, anchorY);
        }
        else
        {
            // With an anchor, only the panel under it changes, and the margins between panels
            // change nothing; without one, every panel is zoomed.
            var targets = anchorY is { } ay
                ? (PanelAtY(ay) is { } hit ? new List<PanelGeometry> { hit } : new List<PanelGeometry>())
                : g.Panels;
            foreach (var p in targets)
            {
                // Only single-column panels have an entry in YZoomRanges.
                if (p.ColumnIndices.Length != 1) continue;
                YZoomRanges[p.ColumnIndices[0]] = ZoomedRange(p, anchorY);
            }
        }
        InvalidateVisual();
        ReportStatus();

        (double lo, double hi) ZoomedRange(PanelGeometry p, double? anchor)
        {
            // Example: range 0–100, anchor 25% up from the bottom and factor 0.75 give next = 75
            // and keepValue = 25, so the new range is 6.25 to 81.25 with 25 still 25% up.
            double current = Math.Max(1e-15, p.YMax - p.YMin);
            double next = Math.Max(1e-15, current * factor);
            double frac = anchor is { } a
                ? Math.Max(0, Math.Min(1, (p.Bottom - a) / Math.Max(1, p.Bottom - p.Top)))
                : 0.5;
            double keepValue = p.YMin + frac * current; // value that stays fixed
            double lo = keepValue - frac * next;
            return (lo, lo + next);
        }
    }

    // ---------------- hit testing ----------------

    private bool TryFitLineClick(Point p)
    {
        // A click counts only when the fit and its line are shown, a handler is attached and a
        // layout exists.
        if (!ShowFit || !ShowFitLine || Fit is not { Ok: true } || LastGeometry == null || OnFitLineClick == null || Data == null)
            return false;
        var g = LastGeometry;
        if (p.X < g.Left || p.X > g.Right) return false;
        var panel = PanelAtY(p.Y);
        if (panel == null) return false;
        // In separate mode only the panel that holds FitSeriesIndex can be hit.
        if (!(Mode == "Overlay selected") && !panel.ColumnIndices.Contains(FitSeriesIndex)) return false;
        double span = Math.Max(1e-12, (g.End - g.Start).TotalSeconds);
        double f = (p.X - g.Left) / Math.Max(1, g.Right - g.Left);
        // Converts the click's x pixel back to a time with the same linear map OnRender used, then
        // to problem units.
        var t = g.Start + TimeSpan.FromSeconds(span * f);
        double xReal = RealX(t);
        double yHat = Fit.Predict(xReal);
        double yRange = Math.Max(1e-15, panel.YMax - panel.YMin);
        // Same value-to-pixel formula as ValueToY but without clamping, so a predicted value
        // off-panel cannot match a click.
        double pixel = (panel.Bottom - (yHat - panel.YMin) / yRange * (panel.Bottom - panel.Top));
        // Clicks within 18 pixels vertically of the line count as hits; the callback receives x in
        // problem units.
        if (Math.Abs(pixel - p.Y) > 18) return false;
        OnFitLineClick(xReal);
        return true;
    }

    /// <summary>
    /// On a short click, finds the nearest drawn sample within 16 pixels in the clicked panel and
    /// copies its whole source row to the clipboard.
    /// </summary>
    private void CopyPointAt(double cx, double cy)
    {
        if (Data == null || LastGeometry == null) return;
        var g = LastGeometry;
        if (cx < g.Left || cx > g.Right) return;
        var panel = PanelAtY(cy);
        if (panel == null) return;
        double span = Math.Max(1e-12, (g.End - g.Start).TotalSeconds);
        double f = (cx - g.Left) / Math.Max(1, g.Right - g.Left);
        var t = g.Start + TimeSpan.FromSeconds(span * f);
        var timestamps = Data.Timestamps;
        // Only five rows, from two before to two after the first row at or after the clicked time,
        // are tested, which is enough because nearby pixels map to nearby rows.
        int centre = LowerBound(timestamps, t);
        int lo = Math.Max(0, centre - 2);
        int hi = Math.Min(timestamps.Count, centre + 3);
        var panelIdx = new HashSet<int>(panel.ColumnIndices);
        // Candidates are the panel's columns that are still selected.
        var selCols = SelectedColumns().Where(c => panelIdx.Contains(c.Index)).ToList();
        if (selCols.Count == 0) return;

        double best = double.PositiveInfinity;
        int bestI = -1;
        ColumnInfo? bestCol = null;
        double bestVal = 0;
        double yRange = Math.Max(1e-15, panel.YMax - panel.YMin);
        // Rows outside the drawn window are skipped, since their pixels would be off the plot.
        for (int i = lo; i < hi; i++)
        {
            var tt = timestamps[i];
            if (tt < g.Start || tt > g.End) continue;
            double x = g.Left + (tt - g.Start).TotalSeconds / span * (g.Right - g.Left);
            foreach (var c in selCols)
            {
                if (i >= c.Values.Count) continue;
                if (c.Values[i] is not { } v || !double.IsFinite(v)) continue;
                double y = panel.Bottom - (v - panel.YMin) / yRange * (panel.Bottom - panel.Top);
                // Values drawn clamped to a panel edge are skipped, with 2 pixels of tolerance, so
                // the distance is measured to where the point really belongs.
                if (y < panel.Top - 2 || y > panel.Bottom + 2) continue;
                // Squared distances are compared, so the 16-pixel limit below is tested as 256.
                double d = (x - cx) * (x - cx) + (y - cy) * (y - cy);
                if (d < best) { best = d; bestI = i; bestCol = c; bestVal = v; }
            }
        }
        // Too far means no copy, and the status line suggests zooming to markers instead.
        if (bestI < 0 || best > 16 * 16) { ReportStatusText("No recorded point close enough to the click — zoom in and click a point marker."); return; }
        var rowText = ClipboardRowText(bestI);
        if (rowText.Length == 0) return;
        // Any exception from the clipboard call is ignored.
        try { System.Windows.Clipboard.SetText(rowText); } catch { }
        // Counts lines, which equals the number of fields written by ClipboardRowText.
        int n = rowText.Split('\n').Length;
        string unit = bestCol!.Unit.Length > 0 ? " " + bestCol.Unit : "";
        string selCaption = Data.IsTimeSeries
            ? timestamps[bestI].ToString("yyyy-MM-dd HH:mm:ss")
            : $"{Data.XName}={UniversalDataParser.SmartNumber(Data.DecodeX(timestamps[bestI]))}";
        ReportStatusText($"Copied all {n} fields for {selCaption} to clipboard " +
                         $"(clicked {bestCol!.Name}={UniversalDataParser.SmartNumber(bestVal)}{unit}).");
    }

    /// <summary>
    /// Formats one source row as "name = value" lines, one per field; an out-of-range row gives an
    /// empty string.
    /// </summary>
    private string ClipboardRowText(int rowI)
    {
        if (Data == null) return "";
        var pd = Data;
        if (rowI < 0 || rowI >= pd.DataRows.Count) return "";
        var row = pd.DataRows[rowI];
        // The row is padded to the header width, so missing trailing cells appear with an empty
        // value.
        int width = Math.Max(row.Length, pd.HeaderFields.Count);
        // Parsed columns are looked up by their source field index to use their display labels.
        var byIndex = pd.Columns.ToDictionary(c => c.Index);
        var parts = new List<string>(width);
        for (int i = 0; i < width; i++)
        {
            string fv = i < row.Length ? row[i] : "";
            string name;
            if (byIndex.TryGetValue(i, out var col))
                name = col.DisplayLabel;
            else
            {
                // Fields that are not parsed columns use their cleaned header text. Unnamed
                // timestamp fields get "Time", or "Date" then "Time" when the timestamp spans two
                // fields, and other unnamed fields get a 1-based "Field N".
                name = UniversalDataParser.CleanText(i < pd.HeaderFields.Count ? pd.HeaderFields[i] : "");
                if (name.Length == 0)
                {
                    if (pd.TimestampIndices.Item1 <= i && i <= pd.TimestampIndices.Item2)
                        name = pd.IsTimeSeries
                            ? (pd.TimestampIndices.Item1 == pd.TimestampIndices.Item2 ? "Time"
                               : (i == pd.TimestampIndices.Item1 ? "Date" : "Time"))
                            : pd.XDisplayLabel;
                    else
                        name = $"Field {i + 1}";
                }
            }
            parts.Add($"{name} = {fv}");
        }
        return string.Join("\n", parts);
    }

    /// <summary>
    /// Sends a message through OnStatus and does nothing when no handler is set.
    /// </summary>
    private void ReportStatusText(string s) => OnStatus?.Invoke(s);

    // ---------------- input ----------------

    protected override void OnMouseWheel(System.Windows.Input.MouseWheelEventArgs e)
    {
        // Wheel input is ignored until a layout exists, since zoom needs the drawn window.
        if (Data == null || LastGeometry == null) return;
        var p = e.GetPosition(this);
        bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;
        // 0.75 and 4/3 are inverses, so one notch in followed by one notch out restores the same
        // span; Shift routes the zoom to Y.
        double factor = e.Delta > 0 ? 0.75 : 1.3333333333333333;
        if (shift) ZoomY(factor, p.Y);
        else ZoomX(factor, p.X);
        e.Handled = true;
    }

    /// <summary>
    /// Starts a rubber-band selection; a double click resets all zoom instead.
    /// </summary>
    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        if (Data == null || LastGeometry == null) return;
        Focus();
        if (e.ClickCount == 2) { ResetZoom(); e.Handled = true; return; }
        _dragStart = e.GetPosition(this);
        _dragMode = 1;
        _selRect = new Rect(_dragStart, _dragStart);
        // Capturing the mouse makes the button-up event arrive even when the release happens
        // outside the element.
        CaptureMouse();
        e.Handled = true;
    }

    /// <summary>
    /// Updates the rubber band during a left drag; with no drag, reports values under the cursor. A
    /// right drag shows nothing until release.
    /// </summary>
    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (_dragMode == 1)
        {
            var p = e.GetPosition(this);
            _selRect = new Rect(_dragStart, p);
            InvalidateVisual();
        }
        else if (_dragMode == 0 && OnStatus != null && Data != null && LastGeometry != null)
        {
            HoverStatus(e.GetPosition(this));
        }
    }

    /// <summary>
    /// Leaving the element replaces the hover readout via ReportStatus.
    /// </summary>
    protected override void OnMouseLeave(MouseEventArgs e) => ReportStatus();

    /// <summary>
    /// Builds the hover status from the sample nearest the cursor time, not from the pixel's y
    /// position.
    /// </summary>
    private void HoverStatus(Point p)
    {
        var g = LastGeometry!;
        if (p.X < g.Left || p.X > g.Right) return;
        double frac = (p.X - g.Left) / Math.Max(1, g.Right - g.Left);
        var t = g.Start + TimeSpan.FromSeconds((g.End - g.Start).TotalSeconds * frac);
        var times = Data!.Timestamps;
        // LowerBound gives the first sample at or after the time; the previous sample wins when
        // closer. Example: samples at 0 and 10 s with cursor at 4 s pick the sample at 0.
        int i = LowerBound(times, t);
        // A time past the last sample uses the last row.
        if (i >= times.Count) i = times.Count - 1;
        else if (i > 0 && Math.Abs((times[i - 1] - t).TotalSeconds) < Math.Abs((times[i] - t).TotalSeconds)) i--;
        var parts = new List<string>();
        string timePrefix = Data.IsTimeSeries
            ? times[i].ToString("yyyy-MM-dd HH:mm:ss")
            : $"{Data.XDisplayLabel}={UniversalDataParser.SmartNumber(Data.DecodeX(times[i]))}";
        parts.Add(timePrefix);
        var selCols = SelectedColumns();
        // At most eight columns are listed, and null cells are skipped; an ellipsis marks the
        // rest.
        foreach (var c in selCols.Take(8))
        {
            if (i >= c.Values.Count) continue;
            if (c.Values[i] is not { } v) continue;
            parts.Add(c.Name + "=" + UniversalDataParser.SmartNumber(v) + (c.Unit.Length > 0 ? " " + c.Unit : ""));
        }
        if (selCols.Count > 8) parts.Add("…");
        OnStatus!(string.Join("   |   ", parts));
    }

    /// <summary>
    /// Ends a left drag: a small movement is treated as a click, and a larger one zooms X, Y or
    /// both.
    /// </summary>
    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        // A release with no active selection just clears drag state.
        if (_dragMode != 1 || LastGeometry == null)
        {
            _dragMode = 0;
            _selRect = null;
            return;
        }
        var g = LastGeometry;
        var a = _dragStart;
        var b = e.GetPosition(this);
        _dragMode = 0;
        _selRect = null;
        // Drag state is cleared before any early return below, so the next render draws no rubber
        // band.
        ReleaseMouseCapture();

        double dx = Math.Abs(b.X - a.X);
        double dy = Math.Abs(b.Y - a.Y);
        // Movement under 8 pixels on both axes is a click: a fit-line hit takes priority over
        // copying a point.
        if (dx < 8 && dy < 8)
        {
            if (TryFitLineClick(b)) { InvalidateVisual(); return; }
            CopyPointAt(b.X, b.Y);
            InvalidateVisual();
            return;
        }

        bool changed = false;
        // The X and Y tests are independent, so a diagonal drag can zoom both at once.
        if (dx >= 8)
        {
            double fullSpan = (g.End - g.Start).TotalSeconds;
            double xLow = Math.Max(g.Left, Math.Min(g.Right, Math.Min(a.X, b.X)));
            double xHigh = Math.Max(g.Left, Math.Min(g.Right, Math.Max(a.X, b.X)));
            // The box is clamped to the plot and must be at least 5 pixels wide and span at least
            // the smallest sampling gap.
            if (xHigh - xLow >= 5)
            {
                double frac1 = (xLow - g.Left) / Math.Max(1, g.Right - g.Left);
                double frac2 = (xHigh - g.Left) / Math.Max(1, g.Right - g.Left);
                var t1 = g.Start + TimeSpan.FromSeconds(fullSpan * frac1);
                var t2 = g.Start + TimeSpan.FromSeconds(fullSpan * frac2);
                if ((t2 - t1).TotalSeconds >= MinimumTimeSpan())
                {
                    ViewStart = t1;
                    ViewEnd = t2;
                    changed = true;
                }
            }
        }

        if (dy >= 8)
        {
            // Y zoom applies only when both ends of the drag land in the same panel.
            var p1 = PanelAtY(a.Y);
            var p2 = PanelAtY(b.Y);
            if (p1 != null && p1 == p2)
            {
                double yTop = Math.Max(p1.Top, Math.Min(p1.Bottom, Math.Min(a.Y, b.Y)));
                double yBot = Math.Max(p1.Top, Math.Min(p1.Bottom, Math.Max(a.Y, b.Y)));
                if (yBot - yTop >= 5)
                {
                    // Pixel edges map back to values, with the top edge giving the larger value
                    // because y grows downward.
                    double vTop = p1.YMax - (yTop - p1.Top) / Math.Max(1, p1.Bottom - p1.Top) * (p1.YMax - p1.YMin);
                    double vBot = p1.YMax - (yBot - p1.Top) / Math.Max(1, p1.Bottom - p1.Top) * (p1.YMax - p1.YMin);
                    // In separate mode only a single-column panel records a Y zoom.
                    if (vTop > vBot)
                    {
                        if (Mode == "Overlay selected") { OverlayYRange = (vBot, vTop); changed = true; }
                        else if (p1.ColumnIndices.Length == 1) { YZoomRanges[p1.ColumnIndices[0]] = (vBot, vTop); changed = true; }
                    }
                }
            }
        }
        // Always redraws to remove the rubber band, even when nothing changed.
        InvalidateVisual();
        if (changed) ReportStatus();
    }

    /// <summary>
    /// Begins a pan; the shift is applied only on release, not while dragging.
    /// </summary>
    protected override void OnMouseRightButtonDown(MouseButtonEventArgs e)
    {
        if (Data == null || LastGeometry == null) return;
        _dragStart = e.GetPosition(this);
        _dragMode = 2;
        CaptureMouse();
        e.Handled = true;
    }

    /// <summary>
    /// Converts the horizontal drag distance into time and shifts the window by it, keeping its
    /// width.
    /// </summary>
    protected override void OnMouseRightButtonUp(MouseButtonEventArgs e)
    {
        if (_dragMode != 2 || Data == null || LastGeometry == null) { _dragMode = 0; return; }
        var g = LastGeometry;
        double startX = _dragStart.X;
        double endX = e.GetPosition(this).X;
        _dragMode = 0;
        ReleaseMouseCapture();
        double dx = endX - startX;
        // Movements under 2 pixels are ignored.
        if (Math.Abs(dx) < 2) return;
        // Dragging right moves the view earlier. Example: 100 s over 800 pixels is 0.125 s per
        // pixel, so an 80-pixel drag right shifts the window by −10 s.
        double secondsPerPixel = (g.End - g.Start).TotalSeconds / Math.Max(1, g.Right - g.Left);
        double shift = -dx * secondsPerPixel;
        var newStart = g.Start + TimeSpan.FromSeconds(shift);
        var newEnd = g.End + TimeSpan.FromSeconds(shift);
        var first = Data.Timestamps[0];
        var last = Data.Timestamps[^1];
        // A window pushed past the first or last sample is slid back inside while keeping its
        // width.
        if (newStart < first) { newEnd += first - newStart; newStart = first; }
        if (newEnd > last) { newStart -= newEnd - last; newEnd = last; }
        ViewStart = newStart;
        ViewEnd = newEnd;
        InvalidateVisual();
        ReportStatus();
        e.Handled = true;
    }
}
