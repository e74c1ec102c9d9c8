using FENVETIA.Core.DataPlotter;

namespace FENVETIA.UI.DataPlotter;

public sealed partial class PlotView
{
    /// <summary>
    /// The resting status line, after a zoom or pan and when the pointer leaves the plot: what is
    /// loaded, the view, and how to move about. Then OnViewChanged tells the host the view moved.
    /// It reads ViewStart and ViewEnd, not LastGeometry, because the redraw is still to come.
    /// </summary>
    private void ReportStatus()
    {
        if (Data is { Timestamps.Count: > 0 } d)
        {
            var s = ViewStart ?? d.Timestamps[0];
            var e = ViewEnd ?? d.Timestamps[^1];
            string view = d.IsTimeSeries
                ? $"{s:yyyy-MM-dd HH:mm:ss} → {e:yyyy-MM-dd HH:mm:ss}"
                : $"{d.XDisplayLabel} {UniversalDataParser.SmartNumber(d.DecodeX(s))} → {UniversalDataParser.SmartNumber(d.DecodeX(e))}";
            bool yZoom = YZoomRanges.Count > 0 || OverlayYRange != null;
            ReportStatusText($"{d.Timestamps.Count:#,0} rows, {SelectedColumns().Count} of {d.Columns.Count} channels shown. " +
                             $"View {view}{(yZoom ? ", Y zoomed" : "")}.   Wheel = zoom, Shift+wheel = Y zoom, drag = zoom box, " +
                             "right-drag = pan, double-click = everything, click a point = copy its row.");
        }
        else ReportStatusText("Load a logger file or paste a table to begin.");
        OnViewChanged?.Invoke();
    }
}
