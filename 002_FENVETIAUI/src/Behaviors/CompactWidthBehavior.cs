/*
 * Attached properties that let any FrameworkElement report, through IsCompact, whether its actual
 * width is at or below a threshold. Setting Threshold or Watch hooks the element's Loaded and
 * SizeChanged events, and those events and the property change itself all rerun one width check.
 * The check does nothing while Watch is false, so after Watch is turned off IsCompact keeps its
 * last value.
 */
using System.Windows;
using System.Windows.Controls;

namespace FENVETIA.UI.Behaviors;

/// <summary>
/// Sets IsCompact=True when ActualWidth <= Threshold.
/// Use directly on the element you want to "watch" (e.g., Border/WrapPanel), with Watch=True.
/// </summary>
public static class CompactWidthBehavior
{
    /// <summary>
    /// The default is 660, and the comparison is inclusive, so an element exactly 660 wide counts
    /// as compact.
    /// </summary>
    public static readonly DependencyProperty ThresholdProperty =
        DependencyProperty.RegisterAttached(
            "Threshold", typeof(double), typeof(CompactWidthBehavior),
            new PropertyMetadata(660.0, OnAnyChanged));

    /// <summary>
    /// IsCompact has no change callback and is written only by UpdateCompactState, as an output for
    /// styles or bindings to read.
    /// </summary>
    public static readonly DependencyProperty IsCompactProperty =
        DependencyProperty.RegisterAttached(
            "IsCompact", typeof(bool), typeof(CompactWidthBehavior),
            new PropertyMetadata(false));

    public static readonly DependencyProperty WatchProperty =
        DependencyProperty.RegisterAttached(
            "Watch", typeof(bool), typeof(CompactWidthBehavior),
            new PropertyMetadata(false, OnAnyChanged));

    public static void SetThreshold(FrameworkElement element, double value) => element.SetValue(ThresholdProperty, value);
    public static double GetThreshold(FrameworkElement element) => (double)element.GetValue(ThresholdProperty);
    public static void SetIsCompact(FrameworkElement element, bool value) => element.SetValue(IsCompactProperty, value);
    public static bool GetIsCompact(FrameworkElement element) => (bool)element.GetValue(IsCompactProperty);
    public static void SetWatch(FrameworkElement element, bool value) => element.SetValue(WatchProperty, value);
    public static bool GetWatch(FrameworkElement element) => (bool)element.GetValue(WatchProperty);

    private static void OnAnyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Setting these properties on a non-FrameworkElement does nothing, since that element has
        // no ActualWidth or size events.
        if (d is not FrameworkElement fe)
            return;

        // Wire events safely (avoid duplicates)
        fe.Loaded -= FeOnLoaded;
        // Removing before adding keeps one subscription per element when both Threshold and Watch
        // are set, because removing a handler that is not attached has no effect.
        fe.SizeChanged -= FeOnSizeChanged;

        fe.Loaded += FeOnLoaded;
        fe.SizeChanged += FeOnSizeChanged;

        // Running the check right away makes a new threshold apply without waiting for a resize.
        UpdateCompactState(fe);
    }

    private static void FeOnLoaded(object sender, RoutedEventArgs e)
        => UpdateCompactState((FrameworkElement)sender);

    private static void FeOnSizeChanged(object sender, SizeChangedEventArgs e)
        => UpdateCompactState((FrameworkElement)sender);

    private static void UpdateCompactState(FrameworkElement element)
    {
        if (!GetWatch(element))
            return;

        double threshold = GetThreshold(element);
        // With a threshold of 660, a width of 640 gives true and 700 gives false. Before layout
        // ActualWidth is 0, so a watched element reads as compact until Loaded or SizeChanged
        // reruns the check.
        bool compact = element.ActualWidth <= threshold;
        SetIsCompact(element, compact);
    }
}
