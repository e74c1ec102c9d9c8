/*
 * Enumerates chart types: None plus six kinds such as histogram and pie.
 */
namespace FENVETIA.UI.Statistics
{
    public enum ChartKind { None, Histogram, Bar, Pie, Box, Scatter, Line }
}
