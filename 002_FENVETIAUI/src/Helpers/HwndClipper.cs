using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using FENVETIA.Core.Utils;

namespace FENVETIA.UI.Helpers
{
    /// <summary>
    /// Clips a platform host (an embedded OS window such as WebView2) to the part of it
    /// that its WPF ancestors leave visible. A child HWND is composited by the OS, not by
    /// WPF, so it would otherwise paint over everything around it.
    ///
    /// On every layout pass the host's bounds are intersected with each ancestor
    /// ScrollViewer viewport and each ancestor with ClipToBounds set, measured in the
    /// host's own coordinates. The result is converted to physical pixels and applied
    /// as the window region via SetWindowRgn. Attach with a null host does nothing.
    /// </summary>
    public static class HwndClipper
    {
        [DllImport("user32.dll")]
        private static extern int SetWindowRgn(IntPtr hWnd, IntPtr hRgn, bool bRedraw);

        [DllImport("gdi32.dll")]
        private static extern IntPtr CreateRectRgn(int nLeft, int nTop, int nRight, int nBottom);

        public static void Attach(HwndHost host)
        {
            if (host == null) return;
            // The last region that was applied. Equal layouts are skipped, because LayoutUpdated
            // fires on every layout pass anywhere in the tree.
            Rect last = new Rect(-1, -1, 0, 0);
            EventHandler onLayout = (_, __) => Apply();
            host.Loaded += (_, __) =>
            {
                // fresh pass on every Loaded: forget the last region, hook layout once
                last = new Rect(-1, -1, 0, 0);
                // Removing the handler before adding it keeps exactly one subscription, even when
                // Loaded fires again after an Unloaded.
                host.LayoutUpdated -= onLayout;
                host.LayoutUpdated += onLayout;
                Apply();
            };
            // Layout is not tracked while unloaded. The next Loaded re-hooks it and recomputes
            // from scratch.
            host.Unloaded += (_, __) => host.LayoutUpdated -= onLayout;
            // already loaded - hook layout and clip right away
            if (host.IsLoaded)
            {
                host.LayoutUpdated += onLayout;
                Apply();
            }

            void Apply()
            {
                try
                {
                    // There is no native window to clip until the host has created its handle.
                    if (host.Handle == IntPtr.Zero) return;
                    if (!host.IsLoaded) return;
                    if (host.ActualWidth <= 0 || host.ActualHeight <= 0) return;

                    Rect visible = new Rect(0, 0, host.ActualWidth, host.ActualHeight);
                    // Each ancestor is mapped into the host's coordinates, so every intersection
                    // happens in the host's own space. The loop stops early once nothing is left
                    // visible.
                    for (DependencyObject anc = VisualTreeHelper.GetParent(host);
                         anc != null && !visible.IsEmpty;
                         anc = VisualTreeHelper.GetParent(anc))
                    {
                        if (anc is ScrollViewer sv)
                        {
                            // fall back to the actual size when the viewport size
                            // is not known yet
                            double w = sv.ViewportWidth > 0 ? sv.ViewportWidth : sv.ActualWidth;
                            double h = sv.ViewportHeight > 0 ? sv.ViewportHeight : sv.ActualHeight;
                            if (w > 0 && h > 0)
                            {
                                Rect vp = sv.TransformToDescendant(host)
                                    .TransformBounds(new Rect(0, 0, w, h));
                                visible.Intersect(vp);
                            }
                        }
                        // An element with ClipToBounds="True" clips its children to its
                        // own size - intersect with its bounds the same way
                        else if (anc is FrameworkElement fe
                                 && fe.ClipToBounds
                                 && fe.ActualWidth > 0
                                 && fe.ActualHeight > 0)
                        {
                            Rect clipEdge = fe.TransformToDescendant(host)
                                .TransformBounds(new Rect(0, 0, fe.ActualWidth, fe.ActualHeight));
                            visible.Intersect(clipEdge);
                        }
                    }

                    // Skipping unchanged rectangles avoids creating a region and redrawing on
                    // every layout pass.
                    if (visible == last) return;
                    last = visible;

                    int rx, ry, rr, rb;
                    if (visible.IsEmpty)
                    {
                        // A zero-size region leaves no part of the window visible.
                        rx = ry = rr = rb = 0;   // nothing visible - an empty region hides the host
                    }
                    else
                    {
                        // SetWindowRgn coordinates are physical window pixels; layout
                        // is in DIPs. Convert with the scale of the monitor the host is on.
                        DpiScale dpiInfo = VisualTreeHelper.GetDpi(host);
                        // Edges are rounded outward so partly covered pixels stay visible. At
                        // scale 1.5, X 10.3 becomes 15 and Right 100.5 becomes 151.
                        rx = (int)Math.Floor(visible.X * dpiInfo.DpiScaleX);
                        ry = (int)Math.Floor(visible.Y * dpiInfo.DpiScaleY);
                        rr = (int)Math.Ceiling(visible.Right * dpiInfo.DpiScaleX);
                        rb = (int)Math.Ceiling(visible.Bottom * dpiInfo.DpiScaleY);
                    }
                    // The region handle is not deleted here, because once SetWindowRgn succeeds
                    // the system owns it.
                    IntPtr region = CreateRectRgn(rx, ry, rr, rb);
                    SetWindowRgn(host.Handle, region, true);
                }
                catch (Exception ex)
                {
                    Logger.Log($"[HwndClipper] Apply failed: {ex.Message}");
                }
            }
        }
    }
}
