using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Threading;

namespace FENVETIA.UI.Helpers
{
    /// <summary>One result flash for every immediate operation button, at one
    /// moment and in one language: #E53935 = working/waiting (red,
    /// semantically "busy"), #CCFFCC = done (green) for 0.75s. Extracted with
    /// the behaviour unchanged from <c>Button_Click</c>'s inline copy —
    /// CandidateBank's Add/Done buttons are itemized immediate operations and
    /// were the only ones that silently did not flash.</summary>
    public static class UxFeedback
    {
        public const int DoneMs = 750;

        /// <summary>The visual ancestor of type <typeparamref name="T"/> of
        /// <paramref name="start"/>. Immediate click handlers read
        /// <c>((Button)sender).DataContext</c> directly, which is the unit row
        /// ONLY while the clicked button paints itself — a HighlightText or
        /// SentenceInlines click lands on a Run/Hyperlink/TextBlock whose
        /// DataContext is null, silently no-oping a visible button and forcing
        /// batch decisions through the unit editor. Resolve DataContext from
        /// the clicked child instead. Walks the visual tree first, then
        /// crosses template/popup boundaries via the logical tree (visual
        /// parents break at PopupRoot/template borders).</summary>
        public static T? FindAncestor<T>(DependencyObject? start) where T : DependencyObject
        {
            // The start element itself is tested first. Non-visual nodes such as a Run, and visual
            // nodes with no visual parent, continue through the logical parent.
            for (var d = start; d != null;
                d = (d is Visual || d is System.Windows.Media.Media3D.Visual3D
                        ? System.Windows.Media.VisualTreeHelper.GetParent(d) : null)
                    ?? System.Windows.LogicalTreeHelper.GetParent(d))
                if (d is T match) return match;
            return null;
        }

        private static Brush Frozen(Color c)
        {
            var b = new SolidColorBrush(c);
            b.Freeze();
            return b;
        }

        public static readonly Brush Busy = Frozen(Color.FromRgb(229, 57, 53));   // #E53935
        public static readonly Brush Done = Frozen(Color.FromRgb(204, 255, 204)); // #CCFFCC

        /// <summary>Immediate green flash for controls whose own handler performs
        /// a side effect (jump, refresh) rather than running under a busy
        /// wrapper. <see cref="Run"/> flashes automatically instead and must not
        /// be combined with this.</summary>
        public static void FlashDone(Control? c)
        {
            if (c == null) return;
            var original = c.Background;
            c.Background = Done;
            var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(DoneMs) };
            // One-shot: the timer stops on its first tick.
            t.Tick += (_, __) => { t.Stop(); c.Background = original; };
            t.Start();
        }

        /// <summary>Busy-flash a control, run its work on the next dispatcher
        /// pass (so disk/network work never blocks the busy paint), then flash
        /// green and restore. If <paramref name="c"/> is null the work still
        /// runs, just without flashes. This is the one operation-button wrapper.</summary>
        public static void Run(Control? c, Action? work)
        {
            // Without a control, the work runs synchronously right here instead of being deferred.
            if (c == null) { work?.Invoke(); return; }
            // The original background is captured before Busy is painted, so the timer restores it
            // and not the red.
            var original = c.Background;
            var origContent = (c as ContentControl)?.Content;
            c.Background = Busy;
            // The control is disabled while busy so a second click cannot queue the work again.
            c.IsEnabled = false;
            if (c is ContentControl cc) cc.Content = "Processing";
            // Background priority runs after rendering, so the red busy state and the Processing
            // text paint before the work starts.
            c.Dispatcher.BeginInvoke(new Action(() =>
            {
                // The finally block restores the content, re-enables the control and flashes green
                // even if the work throws. The exception still propagates out of the dispatcher
                // callback.
                try { work?.Invoke(); }
                finally
                {
                    if (c is ContentControl ccc) ccc.Content = origContent;
                    c.IsEnabled = true;
                    c.Background = Done;
                    var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(DoneMs) };
                    t.Tick += (_, __) => { t.Stop(); c.Background = original; };
                    t.Start();
                }
            }), DispatcherPriority.Background);
        }
    }
}
