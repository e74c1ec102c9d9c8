using System.Windows;
using FENVETIA.UI.Controls;

namespace FENVETIA.UI
{
    /// <summary>
    /// Raises a GridButton's GridClicked routed event from code; the event bubbles up to the
    /// button's ancestors.
    /// </summary>
    internal static class GridButtonExtensions
    {
        public static void RaiseGridClicked(this GridButton gb)
        {
            // The button is the event source, so ancestors see it as e.Source.
            gb.RaiseEvent(new RoutedEventArgs(GridButton.GridClickedEvent, gb));
        }
    }
}
