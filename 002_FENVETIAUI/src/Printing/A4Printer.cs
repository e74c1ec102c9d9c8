/*
 * Prints a laid-out WPF element on one A4 sheet. It first rasterizes the element to a 150 DPI
 * bitmap, then fits that bitmap inside the printer's printable area, less a margin, using one
 * uniform scale. The print dialog is preset to A4, with an orientation that follows the element's
 * shape, and handed to ProfileService both before it is shown and after the user confirms. Errors
 * during rendering or printing end in a warning box rather than an exception.
 */
using System;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows;

namespace FENVETIA.UI.Printing;

/// <summary>
/// Raster-renders the element in view and prints it, scaled uniformly, into the printable area of an A4 sheet.
/// </summary>
public static class A4Printer
{
    public static void Print(FrameworkElement? target, string jobName)
    {
        // An element under one DIP in either dimension, such as one not yet laid out, is refused
        // before any dialog opens.
        if (target is null || target.ActualWidth < 1 || target.ActualHeight < 1)
        {
            FENVETIA.UI.Services.Notify.Info("There is no page in view to print.", "Print A4");
            return;
        }

        var dialog = new PrintDialog();
        FENVETIA.UI.Services.ProfileService.RestorePrint(dialog, "A4");
        // A square element counts as landscape.
        bool landscape = target.ActualWidth >= target.ActualHeight;
        try
        {
            // If the driver rejects these ticket settings, the empty catch lets the dialog open
            // with whatever ticket it already had.
            var ticket = dialog.PrintTicket ?? new System.Printing.PrintTicket();
            ticket.PageOrientation = landscape ? System.Printing.PageOrientation.Landscape : System.Printing.PageOrientation.Portrait;
            ticket.PageMediaSize = new System.Printing.PageMediaSize(System.Printing.PageMediaSizeName.ISOA4);
            dialog.PrintTicket = ticket;
        }
        catch { }

        if (dialog.ShowDialog() != true) return;
        FENVETIA.UI.Services.ProfileService.RememberPrint(dialog, "A4");

        try
        {
            // Render fine-grained bitmap source, then let WPF scale it into the DPI-independent printable A4 box.
            double oneHundredPercent = 150d / 96d;
            // Example: an 800 DIP wide element gives 800 × 150/96 = 1250 pixels; Ceiling keeps
            // partial pixels, and Max keeps at least one.
            int pixelWidth = Math.Max(1, (int)Math.Ceiling(target.ActualWidth * oneHundredPercent));
            int pixelHeight = Math.Max(1, (int)Math.Ceiling(target.ActualHeight * oneHundredPercent));
            var rendered = new RenderTargetBitmap(pixelWidth, pixelHeight, 150, 150, PixelFormats.Pbgra32);
            var drawing = new DrawingVisual();
            using (var dc = drawing.RenderOpen())
            {
                var brush = new VisualBrush(target)
                {
                    Stretch = Stretch.None,
                };
                // The white fill under the brush makes transparent parts of the element opaque
                // white in the bitmap.
                dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, target.ActualWidth, target.ActualHeight));
                dc.DrawRectangle(brush, null, new Rect(0, 0, target.ActualWidth, target.ActualHeight));
            }
            rendered.Render(drawing);

            double availableWidth = dialog.PrintableAreaWidth;
            double availableHeight = dialog.PrintableAreaHeight;
            double safetyDip = 24;
            double printableWidthDip = Math.Max(1, availableWidth - safetyDip * 2);
            double printableHeightDip = Math.Max(1, availableHeight - safetyDip * 2);
            // One scalar only: never X/Y separately, so no stretching and retained text measurements.
            double scale = Math.Min(printableWidthDip / rendered.Width, printableHeightDip / rendered.Height);
            if (scale <= 0 || double.IsInfinity(scale)) scale = 1;
            var image = new Image
            {
                Source = rendered,
                Width = rendered.Width * scale,
                Height = rendered.Height * scale,
                Stretch = Stretch.Fill,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            // The grid fills the whole printable area, so centering the image leaves at least 24
            // DIPs on each side.
            var host = new Grid { Width = availableWidth, Height = availableHeight, Background = Brushes.White };
            host.Children.Add(image);
            image.HorizontalAlignment = HorizontalAlignment.Center;
            image.VerticalAlignment = VerticalAlignment.Center;
            var pageSize = new Size(availableWidth, availableHeight);
            // The host never joins a window's visual tree, so it must be measured and arranged
            // here or PrintVisual would print an unsized visual.
            host.Measure(pageSize);
            host.Arrange(new Rect(new Point(0, 0), pageSize));
            host.UpdateLayout();
            dialog.PrintVisual(host, jobName);
        }
        catch (Exception ex)
        {
            KolateMessageBox.Show("Printing failed: " + ex.Message, "Print A4", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
