using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using FENVETIA.Core;
using FENVETIA.Core.Services;
using FENVETIA.Core.Storage;
using FENVETIA.Core.Storage.Sqlite;
using FENVETIA.Core.Utils;
using FENVETIA.UI.Config;
using FENVETIA.UI.Containers;

namespace FENVETIA.UI
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        private void CC_ExpandRequested(object sender, bool expanded)
        {
            Logger.Log($"[MW] CC_ExpandRequested ENTRY: sender={sender?.GetType().Name ?? "null"} expanded={expanded}");

            if (sender is not FormatContainer container)
            {
                Logger.Log($"[MW] CC_ExpandRequested EXIT: sender is not FormatContainer");
                return;
            }

            Logger.Log($"[MW] CC_ExpandRequested: fmt={container.Format.Tag()} expanded={expanded} IsExpanded={container.IsExpanded}");
            Logger.Log($"[MW] CC_ExpandRequested: _expandedContainer={_expandedContainer?.Format.Tag() ?? "null"}");

            if (expanded)
            {
                // ── EXPAND PATH - ENSURE SINGLE CONTAINER INVARIANT (RULE 6) ────
                Logger.Log($"[MW] CC_ExpandRequested: EXPAND path - setting _expandedContainer to {container.Format.Tag()}");
                Logger.Log($"[MW] CC_ExpandRequested: RULE 2 & 6 ENFORCEMENT - Hiding and resetting all other containers");

                int hiddenCount = 0;
                int resetCount = 0;
                // Hide ALL other containers and reset them to default size, then expand ONLY this one
                foreach (FormatContainer c in CCCollection)
                {
                    // This is a reference comparison; every other container is hidden and reset,
                    // even ones that were already collapsed.
                    if (c != container)
                    {
                        c.Visibility = Visibility.Collapsed;
                        hiddenCount++;
                        Logger.Log($"[MW] CC_ExpandRequested: Hidden container {c.Format.Tag()}");

                        ResetContainerToDefaultSize(c);
                        resetCount++;
                        Logger.Log($"[MW] CC_ExpandRequested: Reset {c.Format.Tag()} to default size");

                        // If this container was also expanded, collapse it
                        if (c.IsExpanded)
                        {
                            Logger.Log($"[MW] CC_ExpandRequested: RULE 6 - Collapsing previously expanded {c.Format.Tag()}");
                            c.SetExpanded(false);
                        }
                    }
                }
                Logger.Log($"[MW] CC_ExpandRequested: RULE 2 & 6 ENFORCED - Hidden {hiddenCount} containers, reset {resetCount} to default size");
                Logger.Log($"[MW] CC_ExpandRequested: RULE 6 VERIFIED - Only {container.Format.Tag()} is now expanded");

                // This is set only after every other container is collapsed, so it is the single
                // expanded container when sizing is applied.
                _expandedContainer = container;
                Logger.Log($"[MW] CC_ExpandRequested: _expandedContainer set, calling EnsureMeasuredAndApplyExpansion");

                // Wait for MC to be laid out so viewport.Width/Height are real
                EnsureMeasuredAndApplyExpansion(container);
            }
            else
            {
                // ── MINIMIZE: FULLY RESTORE TO DEFAULT ──────────────────────────
                Logger.Log($"[MW] CC_ExpandRequested: MINIMIZE path - attempting to reset");
                Logger.Log($"[MW] CC_ExpandRequested: container={container.Format.Tag()} _expandedContainer={_expandedContainer?.Format.Tag() ?? "null"}");
                Logger.Log($"[MW] CC_ExpandRequested: match={_expandedContainer == container}");

                // Clear _expandedContainer tracking only when it is this container;
                // the size reset below runs in either case
                if (_expandedContainer == container)
                {
                    Logger.Log($"[MW] CC_ExpandRequested: Clearing _expandedContainer (was {container.Format.Tag()})");
                    _expandedContainer = null;
                    Logger.Log($"[MW] CC_ExpandRequested: _expandedContainer cleared, now={_expandedContainer?.Format.Tag() ?? "null"}");
                }
                else
                {
                    Logger.Log($"[MW] CC_ExpandRequested: WARNING - container mismatch, not clearing _expandedContainer");
                }

                Logger.Log($"[MW] CC_ExpandRequested: Calling ResetContainerSizing for {container.Format.Tag()}");
                ResetContainerSizing(container);
                Logger.Log($"[MW] CC_ExpandRequested: ResetContainerSizing completed");

                // RESTORE ALL CONTAINERS VISIBILITY
                Logger.Log($"[MW] CC_ExpandRequested: RULE 2 REVERSAL - Showing all containers after minimize");
                int shownCount = 0;
                foreach (FormatContainer c in CCCollection)
                {
                    // Every container is shown again, including ones that were collapsed before
                    // this expansion began.
                    c.Visibility = Visibility.Visible;
                    shownCount++;
                    Logger.Log($"[MW] CC_ExpandRequested: Shown container {c.Format.Tag()}");
                }
                Logger.Log($"[MW] CC_ExpandRequested: Shown {shownCount} containers");
            }

            Logger.Log($"[MW] CC_ExpandRequested EXIT: expanded={expanded} _expandedContainer={_expandedContainer?.Format.Tag() ?? "null"}");
        }

        /// <summary>
        /// Reset a container to default size (RULE 2).
        /// Preserves content, only changes visual presentation.
        /// </summary>
        private void ResetContainerToDefaultSize(FormatContainer container)
        {
            Logger.Log($"[MW] ResetContainerToDefaultSize ENTRY: fmt={container.Format.Tag()}");

            // RULE 2: Reset to default size (not expanded, not full)
            Logger.Log($"[MW] ResetContainerToDefaultSize: RULE 2 ENFORCEMENT - Resetting to default size");
            Logger.Log($"[MW] ResetContainerToDefaultSize: Before reset - W={container.Width} H={container.Height}");

            // Clear all Min/Max constraints first
            container.ClearValue(FrameworkElement.MinWidthProperty);
            // ClearValue removes the local value so any style or default applies again. The
            // constraints go before Width so a leftover MinWidth or MaxWidth from expansion cannot
            // clamp the default width.
            container.ClearValue(FrameworkElement.MinHeightProperty);
            container.ClearValue(FrameworkElement.MaxWidthProperty);
            container.ClearValue(FrameworkElement.MaxHeightProperty);
            Logger.Log($"[MW] ResetContainerToDefaultSize: Cleared all Min/Max constraints");

            // Set to default width (350px for consistency)
            container.Width = ContainerDefaults.DefaultWidth;
            Logger.Log($"[MW] ResetContainerToDefaultSize: Set Width to {ContainerDefaults.DefaultWidth}");

            // Clear height to allow auto-sizing based on content
            container.ClearValue(FrameworkElement.HeightProperty);
            Logger.Log($"[MW] ResetContainerToDefaultSize: Cleared Height for auto-sizing");

            // If container was expanded, restore to default presentation
            if (container.IsExpanded)
            {
                Logger.Log($"[MW] ResetContainerToDefaultSize: Container was expanded, setting IsExpanded=false");
                container.SetExpanded(false);
                Logger.Log($"[MW] ResetContainerToDefaultSize: RULE 4 ENFORCED - Content preserved, presentation reset");
            }

            Logger.Log($"[MW] ResetContainerToDefaultSize: After reset - W={container.Width} H={container.Height}");
            Logger.Log($"[MW] ResetContainerToDefaultSize: RULE 2 COMPLETE - {container.Format.Tag()} reset to default size");
            Logger.Log($"[MW] ResetContainerToDefaultSize EXIT: fmt={container.Format.Tag()}");
        }

        /// <summary>
        /// Sizes the expanded container to fill MC (RULE 3); nothing when no container is expanded.
        /// </summary>
        private void ApplyExpansionSizing()
        {
            if (_expandedContainer != null) TryApplyExpansionWithRetries(_expandedContainer);
        }

        /// <summary>
        /// Ensure MC is measured before applying expansion. Defer until MC has real dimensions. (RULE 5)
        /// </summary>
        private void EnsureMeasuredAndApplyExpansion(FormatContainer container)
        {
            Logger.Log($"[MW] EnsureMeasuredAndApplyExpansion ENTRY: fmt={container.Format.Tag()}");
            Logger.Log($"[MW] EnsureMeasuredAndApplyExpansion: RULE 3 & 5 ENFORCEMENT - Sizing to fill MC");

            var sv = CCItems?.Parent as ScrollViewer;
            Logger.Log($"[MW] EnsureMeasuredAndApplyExpansion: MC ScrollViewer={(sv != null ? "found" : "null")}");

            if (sv == null)
            {
                // This path is taken when CCItems is null or its parent is not a ScrollViewer.
                Logger.Log($"[MW] EnsureMeasuredAndApplyExpansion: MC ScrollViewer null, deferring...");
                // Force layout update and retry
                try { container.UpdateLayout(); } catch { }
                Dispatcher.BeginInvoke(new Action(() => EnsureMeasuredAndApplyExpansion(container)), DispatcherPriority.Loaded);
                return;
            }

            Logger.Log($"[MW] EnsureMeasuredAndApplyExpansion: MC size={sv.ActualWidth:F0}x{sv.ActualHeight:F0}");
            Logger.Log($"[MW] EnsureMeasuredAndApplyExpansion: MainWindow state={WindowState}");

            // Check if MC is properly sized
            if (sv.ActualWidth < 1 || sv.ActualHeight < 1)
            {
                // Any size under one pixel counts as not laid out. As with the null case above,
                // the method reschedules itself at Loaded priority with no retry count until a
                // ScrollViewer with a real size is found.
                Logger.Log($"[MW] EnsureMeasuredAndApplyExpansion: MC not sized yet, deferring apply (RULE 5)...");
                Dispatcher.BeginInvoke(new Action(() => EnsureMeasuredAndApplyExpansion(container)), DispatcherPriority.Loaded);
                return;
            }

            // MC is ready, apply expansion with DEFERRED re-apply for window resize stability
            Logger.Log($"[MW] EnsureMeasuredAndApplyExpansion: Executing first apply pass");
            ApplyExpansionSizing();

            // Window resize triggers layout passes that override container.Height.
            // Schedule second apply to re-enforce our expansion after layout normalization
            Logger.Log($"[MW] EnsureMeasuredAndApplyExpansion: Scheduling second apply pass at Render priority");
            // Layout that follows a window resize can undo the first pass, so the same sizing runs
            // again once the dispatcher reaches Render priority.
            Dispatcher.BeginInvoke(new Action(() => ApplyExpansionSizing()), DispatcherPriority.Render);
            Logger.Log($"[MW] EnsureMeasuredAndApplyExpansion EXIT");
        }

        /// <summary>
        /// Reset a container back to default presentation (RULE 2 & RULE 4).
        /// Restores to DEFAULT SIZE (350px width, auto height).
        /// Preserves ALL content, only changes visual presentation.
        /// </summary>
        private void ResetContainerSizing(FormatContainer container)
        {
            Logger.Log($"[MW] ResetContainerSizing ENTRY: fmt={container.Format.Tag()}");
            Logger.Log($"[MW] ResetContainerSizing: Before reset - W={container.Width} H={container.Height} MinW={container.MinWidth} MaxW={container.MaxWidth}");

            // RULE 2 DEFAULT SIZING: Container returns to default presentation
            // - Width: 350px (default width from ContainerDefaults constant)
            // - Height: Auto (no height set, allows vertical scroll if content exceeds)
            // - NO Min/Max Width/Height constraints
            // - Content PRESERVED and NEVER MODIFIED

            // Clear all Min/Max constraints first
            container.ClearValue(FrameworkElement.MinWidthProperty);
            Logger.Log($"[MW] ResetContainerSizing: Cleared MinWidth");
            container.ClearValue(FrameworkElement.MinHeightProperty);
            Logger.Log($"[MW] ResetContainerSizing: Cleared MinHeight");
            container.ClearValue(FrameworkElement.MaxWidthProperty);
            Logger.Log($"[MW] ResetContainerSizing: Cleared MaxWidth");
            container.ClearValue(FrameworkElement.MaxHeightProperty);
            Logger.Log($"[MW] ResetContainerSizing: Cleared MaxHeight");

            // Set to default width using canonical constant (RULE 2)
            container.Width = ContainerDefaults.DefaultWidth;
            Logger.Log($"[MW] ResetContainerSizing: Set Width to {ContainerDefaults.DefaultWidth} (using ContainerDefaults constant)");

            // Clear height to allow auto-sizing based on content with vertical scroll
            container.ClearValue(FrameworkElement.HeightProperty);
            Logger.Log($"[MW] ResetContainerSizing: Cleared Height");

            Logger.Log($"[MW] ResetContainerSizing: After reset - W={container.Width} H={container.Height} ActualW={container.ActualWidth:F0} ActualH={container.ActualHeight:F0}");

            // Force layout update on container immediately
            try
            {
                Logger.Log($"[MW] ResetContainerSizing: Calling container.UpdateLayout()");
                // A synchronous layout applies the new width now; any exception is logged and does
                // not stop the reset.
                container.UpdateLayout();
                Logger.Log($"[MW] ResetContainerSizing: container.UpdateLayout() completed");
            }
            catch (Exception ex)
            {
                Logger.Log($"[MW] ResetContainerSizing: container.UpdateLayout() exception: {ex.Message}");
            }

            try
            {
                Logger.Log($"[MW] ResetContainerSizing: Calling CCItems?.UpdateLayout()");
                // When CCItems is null, nothing beyond the container is laid out.
                CCItems?.UpdateLayout();
                Logger.Log($"[MW] ResetContainerSizing: CCItems?.UpdateLayout() completed");
            }
            catch (Exception ex)
            {
                Logger.Log($"[MW] ResetContainerSizing: CCItems?.UpdateLayout() exception: {ex.Message}");
            }

            // Defer a second layout pass so the panel fully processes the new
            // size and visibility state before rendering.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                Logger.Log($"[MW] ResetContainerSizing: Deferred layout pass - ActualW={container.ActualWidth:F0} ActualH={container.ActualHeight:F0} Visibility={container.Visibility}");
                try
                {
                    // This runs at Loaded priority, after the current layout and render; failures
                    // are ignored.
                    container.UpdateLayout();
                }
                catch { }
            }), DispatcherPriority.Loaded);

            Logger.Log($"[MW] ResetContainerSizing EXIT: fmt={container.Format.Tag()}");
        }

        /// <summary>
        /// Check if container is ready to be expanded (fully laid out, not collapsed).
        /// </summary>
        private bool IsContainerReadyForExpansion(FormatContainer container)
        {
            // IsVisible is false when this container or any ancestor is collapsed, so a hidden
            // container never counts as ready even if it keeps an old size.
            return container != null
                && container.IsLoaded
                && container.ActualWidth > 0
                && container.ActualHeight > 0
                && container.IsVisible;
        }

        /// <summary>
        /// Robust method to restore ALL containers to default size.
        /// Uses direct property setting instead of style clearing for reliability.
        /// </summary>
        private void RestoreAllContainersToDefaultSize()
        {
            Logger.Log($"[MW] RestoreAllContainersToDefaultSize()");

            // Clear tracking
            _expandedContainer = null;

            // Apply default size inline on ALL containers
            foreach (FormatContainer c in CCCollection)
            {
                c.Visibility = Visibility.Visible;

                // Directly set Width/Height and constraints
                c.Width = 260;
                // NaN means auto height; MinHeight 200 still sets a floor.
                c.Height = double.NaN;
                c.MinHeight = 200;
                c.MaxHeight = double.MaxValue;
                // MinWidth equal to MaxWidth pins the width at 260 whatever Width holds. These are
                // local values, so they override any style, unlike the ClearValue resets.
                c.MinWidth = 260;
                c.MaxWidth = 260;

                // Ensure all alignment and margin are at defaults
                c.VerticalAlignment = VerticalAlignment.Stretch;
                c.HorizontalAlignment = HorizontalAlignment.Left;
                c.Margin = new Thickness(0, 0, 5, 0);
            }
        }

        /// <summary>
        /// Handler for New Pg event. Seeds the clipboard with a placeholder page
        /// then saves it to the database.
        /// </summary>
        private void Cc_CreateNextPageRequested(object sender, EventArgs e)
        {
            // The clipboard is seeded with a placeholder before save, so New Pg
            // always creates a new placeholder page instead of saving whatever
            // happened to be on the clipboard.
            var srcContainer = sender as FormatContainer;
            // It is recorded before seeding, so it stays set even when seeding fails and the
            // handler returns early.
            _pendingRetitleContainer = srcContainer;
            // A null or non-container sender is treated as a TXT page.
            string fmt = srcContainer?.Format.Tag() ?? "TXT";

            // The RECALL session is required. Read it from the container's own
            // session, falling back to the session reminder and then the session box.
            string session = srcContainer?.CurrentSessionRaw ?? string.Empty;
            // The fallback order is the container's session, then the session reminder, then the
            // session box; whitespace-only text counts as empty.
            if (string.IsNullOrWhiteSpace(session))
                session = SessionReminder?.Text?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(session))
                session = SessionBox?.Text?.Trim() ?? string.Empty;

            // Observe the current max page for this session+format so the re-title
            // prompt can confirm a new (higher-numbered) page actually landed,
            // rather than trusting that the async save succeeded.
            int beforePage;
            // If the page number cannot be read, beforePage is -1 and the placeholder reads "NEW
            // PAGE RE-TITLE REQUIRED 0".
            try { beforePage = _recDb.GetMaxPageNumber(session, fmt); }
            catch { beforePage = -1; }

            // Placeholder text carrying the expected new page number.
            string placeholder = "NEW PAGE RE-TITLE REQUIRED " + (beforePage + 1);

            // Put the clipboard into NEW-PAGE state in the CURRENT page's own format,
            // so a page of that same type is created (TXT->TXT, RTF->RTF, HTML->HTML,
            // PNG/JPEG/BMP/GIF->a blank image of that exact type).
            bool seeded = false;

            if (fmt == "RTF")
            {
                // RTF document holding only the placeholder text
                string rtfBlank = @"{\rtf1\ansi\deff0 " + placeholder + @"\par}";

                // Another process can hold the clipboard open, so each attempt that throws waits
                // 30 ms. Up to six attempts can block the UI thread for about 180 ms. The
                // placeholder holds only letters, spaces and digits, so it needs no RTF escaping.
                for (int i = 0; i < 6 && !seeded; i++)
                {
                    try
                    {
                        var d = new DataObject();
                        d.SetData(DataFormats.Rtf, rtfBlank);
                        // The plain-text copy lets readers that do not take RTF still see the
                        // placeholder.
                        d.SetData(DataFormats.UnicodeText, placeholder);
                        // Passing true keeps the data on the clipboard after this process exits.
                        Clipboard.SetDataObject(d, true);
                        seeded = true;
                    }
                    catch { Thread.Sleep(30); }
                }
            }
            else if (fmt == "HTML")
            {
                // HTML fragment holding only the placeholder text
                string htmlBlank = BuildCfHtml("<p>" + System.Net.WebUtility.HtmlEncode(placeholder) + "</p>");

                for (int i = 0; i < 6 && !seeded; i++)
                {
                    try
                    {
                        var d = new DataObject();
                        d.SetData(DataFormats.Html, htmlBlank);
                        d.SetData(DataFormats.UnicodeText, placeholder);
                        Clipboard.SetDataObject(d, true);
                        seeded = true;
                    }
                    catch { Thread.Sleep(30); }
                }
            }
            else if (fmt == "PNG" || fmt == "JPEG" || fmt == "BMP" || fmt == "GIF")
            {
                // ── PICTURE NEW PG ─────────────────────────────────────────
                // Seed a blank image of the SAME format as the current page,
                // written to a real file and put on the clipboard as a
                // file-drop list.
                string blankPath = MakeBlankPageImage(fmt, beforePage + 1);
                // A null path skips the loop, so seeded stays false and the busy-clipboard warning
                // is shown.
                for (int i = 0; i < 6 && !seeded && blankPath != null; i++)
                {
                    try
                    {
                        // The clipboard carries only the path, so the temp file has to stay on
                        // disk until Save reads it.
                        Clipboard.SetFileDropList(new System.Collections.Specialized.StringCollection { blankPath });
                        seeded = true;
                    }
                    catch { Thread.Sleep(30); }
                }
                // An image carries no body text; log the blank's path instead.
                placeholder = blankPath ?? "(blank picture could not be made)";
            }
            else
            {
                // TXT (and any other plain format) - placeholder text
                for (int i = 0; i < 6 && !seeded; i++)
                {
                    try { Clipboard.SetText(placeholder); seeded = true; }
                    catch { Thread.Sleep(30); }
                }
            }

            Logger.Log($"[NewPg] handler entered: fmt={fmt}, session='{session}', before={beforePage}, seeded={seeded}, body='{placeholder}'");

            // Without a seeded clipboard, Save is not raised and no retitle wait starts.
            if (!seeded)
            {
                Services.Notify.Warning("The new page could not be prepared (the clipboard is busy). Please try New Pg again.", "New page");
                return;
            }

            // The content is already placed on the clipboard, so raise the real
            // Save event here rather than through an asynchronous Send.
            try { SaveButton?.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent)); Logger.Log("[NewPg] Save CB Click raised"); } catch (Exception ex) { Logger.Log("[NewPg] Save CB Click FAILED: " + ex.Message); }

            // Re-title prompt fires only once a new (higher-numbered) page has
            // verifiably landed.
            WaitForNewPageThenRetitle(session, fmt, beforePage);
        }

        /// <summary>
        /// Build a Windows CF_HTML format string for the given HTML fragment.
        /// Header includes Version, StartHTML/EndHTML, StartFragment/EndFragment offsets.
        /// Offsets are byte offsets into the UTF-8 encoded clipboard data.
        /// </summary>
        private static string BuildCfHtml(string fragment)
        {
            const string format = "Version:0.9\r\nStartHTML:{0:D10}\r\nEndHTML:{1:D10}\r\nStartFragment:{2:D10}\r\nEndFragment:{3:D10}\r\n";
            var enc = System.Text.Encoding.UTF8;
            // Every offset is printed as ten digits, so the header is the same length whatever the
            // numbers are. Measuring it with zeros therefore gives the real start of the HTML. The
            // header is ASCII, so its character count equals its byte count: 13 + 22 + 20 + 26 +
            // 24 = 105.
            int headerPlaceholder = string.Format(format, 0, 0, 0, 0).Length;
            int startHtml = headerPlaceholder;
            // Offsets count UTF-8 bytes, not characters, so any non-ASCII text in the fragment
            // moves every later offset. With the 105-byte header, StartFragment = 105 + 34 = 139.
            int startFragment = startHtml + enc.GetByteCount("<html><body>\r\n<!--StartFragment-->");
            int endFragment = startFragment + enc.GetByteCount(fragment);
            // The closing text is 34 bytes, so EndHTML = EndFragment + 34. For example, a 40-byte
            // fragment gives EndFragment 179 and EndHTML 213.
            int endHtml = endFragment + enc.GetByteCount("<!--EndFragment-->\r\n</body></html>");
            return string.Format(format, startHtml, endHtml, startFragment, endFragment)
                 + "<html><body>\r\n"
                 + "<!--StartFragment-->" + fragment + "<!--EndFragment-->"
                 + "\r\n</body></html>";
        }

        /// <summary>
        /// Build and write a blank image OF THE CURRENT PAGE'S OWN FORMAT
        /// (PNG/JPEG/BMP/GIF) for "New Pg" seeding. Returns an absolute file path,
        /// or null if the image could not be made.
        /// </summary>
        private string MakeBlankPageImage(string fmt, int index)
        {
            try
            {
                // Size comes from the picture 'New Pg' request when set; otherwise a plain 800x600.
                int w = _newPgImageW > 0 ? _newPgImageW : 800;
                int h = _newPgImageH > 0 ? _newPgImageH : 600;
                // Each side is held to 16..4000; for example, 10000x5 becomes 4000x16.
                w = Math.Clamp(w, 16, 4000);
                h = Math.Clamp(h, 16, 4000);

                // Blank content with a tiny varying mark in the first pixels.
                // Transparent PNG/GIF keep alpha near 0; all other blanks are white.
                var img = new Imaging.RgbaImage(w, h);
                var px = img.Pixels;
                bool transparent = _newPgImageTransparent;
                // Transparency applies only to PNG and GIF; a JPEG or BMP request falls back to
                // white.
                if (transparent) { string tf = fmt; transparent = tf == "PNG" || tf == "GIF"; }

                // Sixteen bits of varying data, so two blanks with the same index and size still
                // differ. Environment.TickCount can be negative and index * 7919 can wrap, but the
                // mask always leaves 0..65535. For example, index 3 and tick count 1000 give
                // 24757.
                int mark = (index * 7919 + Environment.TickCount) & 0xFFFF;
                if (transparent)
                {
                    // Each of the first four pixels gets one 4-bit nibble of the mark in byte p*4
                    // and an alpha of 1, so the picture still reads as transparent.
                    for (int p = 0; p < 4; p++) { px[p * 4] = (byte)((mark >> (p * 4)) & 0xF); px[p * 4 + 3] = 1; }
                }
                else
                {
                    for (int p = 0; p < px.Length; p++) px[p] = 255;   // solid white
                    // After the white fill, the same nibbles are subtracted, leaving values of
                    // 240..255 in byte p*4 of the first four pixels.
                    for (int p = 0; p < 4; p++) px[p * 4] = (byte)(255 - ((mark >> (p * 4)) & 0xF));
                }
                var bytes = Imaging.ImageCodec.Save(new List<Imaging.EditFrame>
                    { new Imaging.EditFrame(img, 100) }, fmt, 95);

                // Stamp a per-write METADATA token into the encoded JPEG/GIF bytes so
                // the placeholder's raw file bytes differ on every "New Pg" click.
                string stamp = $"Kolate new page {index} {DateTime.Now:yyyyMMddHHmmssfff}";
                // Insertion is skipped unless the encoded data starts with the SOI marker FF D8;
                // otherwise the bytes are written unchanged.
                if (fmt == "JPEG" && bytes.Length > 2 && bytes[0] == 0xFF && bytes[1] == 0xD8)
                {
                    // JPEG: insert a COM (0xFFFE) metadata segment after SOI.
                    var sv = System.Text.Encoding.ASCII.GetBytes(stamp);
                    // The JPEG segment length is big-endian and counts its own two length bytes
                    // plus the text, but not the FF FE marker. A 35-byte stamp (index 3) gives 37,
                    // written as 00 25.
                    int seg = sv.Length + 2;
                    var seg2 = new byte[4 + sv.Length];
                    seg2[0] = 0xFF; seg2[1] = 0xFE; seg2[2] = (byte)(seg >> 8); seg2[3] = (byte)(seg & 0xFF);
                    System.Buffer.BlockCopy(sv, 0, seg2, 4, sv.Length);
                    var outb = new byte[bytes.Length + seg2.Length];
                    System.Buffer.BlockCopy(bytes, 0, outb, 0, 2);          // FF D8
                    System.Buffer.BlockCopy(seg2, 0, outb, 2, seg2.Length); // COM marker
                    // Every byte after the SOI follows the new segment, so the output is the input
                    // length plus 4 plus the stamp length.
                    System.Buffer.BlockCopy(bytes, 2, outb, 2 + seg2.Length, bytes.Length - 2);
                    bytes = outb;
                }
                else if (fmt == "GIF" && bytes.Length > 1 && bytes[bytes.Length - 1] == 0x3B)
                {
                    // GIF: a Comment Extension (0x21 0xFE, len, text, 0x00) just before
                    // the 0x3B trailer. Text is metadata, not a colour.
                    var sv = System.Text.Encoding.ASCII.GetBytes(stamp);
                    // The extension is the introducer, the label, one length byte, the text and a
                    // 0x00 block terminator. A single sub-block holds at most 255 bytes; the stamp
                    // here is about 35.
                    var ext = new byte[2 + 1 + sv.Length + 1];
                    ext[0] = 0x21; ext[1] = 0xFE; ext[2] = (byte)sv.Length;
                    System.Buffer.BlockCopy(sv, 0, ext, 3, sv.Length);
                    ext[ext.Length - 1] = 0x00;
                    var outg = new byte[bytes.Length + ext.Length];
                    // Everything except the trailing 0x3B is copied, the comment follows, and the
                    // trailer is put back as the last byte.
                    System.Buffer.BlockCopy(bytes, 0, outg, 0, bytes.Length - 1); // up to trailer
                    System.Buffer.BlockCopy(ext, 0, outg, bytes.Length - 1, ext.Length);
                    outg[outg.Length - 1] = 0x3B;
                    bytes = outg;
                }
                string ext2 = fmt switch { "JPEG" => ".jpg", "BMP" => ".bmp", "GIF" => ".gif", _ => ".png" };
                var dir = Path.Combine(Path.GetTempPath(), "Kolate_NewPage");
                System.IO.Directory.CreateDirectory(dir);
                // The file name depends only on the index, so a second attempt for the same page
                // number overwrites the earlier file.
                var path = Path.Combine(dir, $"New page {index}{ext2}");
                System.IO.File.WriteAllBytes(path, bytes);
                Logger.Log($"[NewPg] blank {fmt} {w}x{h} {(transparent ? "transparent" : "white")} written: {path} ({bytes.Length} bytes)");
                return path;
            }
            catch (Exception ex)
            {
                // Any failure in encoding or writing returns null, which the caller treats as not
                // seeded.
                Logger.Log("[NewPg] blank " + fmt + " picture failed: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// 'New Pg' for the PICTURE page. Stores the requested size and
        /// transparency for the blank image, finds the live container of that
        /// format and runs the normal new-page hand-off on it.
        /// </summary>
        internal void RequestNewImagePage(string fmt, int width, int height, bool transparent = false)
        {
            // Stash the set dimensions/transparency for the blank image.
            _newPgImageW = width; _newPgImageH = height;
            // Transparency is kept only for PNG and GIF. Sizes are stored as given and clamped
            // when the image is made.
            bool tr = transparent;
            if (tr) { string tf = fmt; tr = tf == "PNG" || tf == "GIF"; }
            _newPgImageTransparent = tr;

            // Act on the live container whose content format matches.
            var container = _live.Values.FirstOrDefault(c => c.Format.Tag() == fmt);
            if (container == null) { Logger.Log("[NewPg] no live " + fmt + " container"); return; }

            Logger.Log($"[NewPg] picture 'New Pg' clicked: {fmt} {width}x{height}{(_newPgImageTransparent ? " transparent" : "")}");

            Cc_CreateNextPageRequested(container, EventArgs.Empty);
        }

        /// <summary>
        /// Wait until Save has actually created a NEW, higher-numbered page for
        /// the current session+format, then pop up the re-title prompt. If no new
        /// page lands (Save failed / no listener / clipboard lost), the prompt is
        /// suppressed.
        ///
        /// Polls the DB rather than trusting the async save: up to ~3s total.
        /// </summary>
        private void WaitForNewPageThenRetitle(string session, string fmt, int before)
        {
            // A second New Pg stops the earlier wait, so only the latest request can show the
            // prompt.
            _retitleWaitTimer?.Stop();
            int tries = 0;
            // The database is polled every 150 ms; with the 20-try limit below, that is about 3 s.
            _retitleWaitTimer = new DispatcherTimer(DispatcherPriority.Normal)
                { Interval = TimeSpan.FromMilliseconds(150) };
            _retitleWaitTimer.Tick += (s, e) =>
            {
                int now;
                // A failed read counts as no new page, so it only uses up a try.
                try { now = _recDb.GetMaxPageNumber(session, fmt); }
                catch { now = before; }

                if (now > before)
                {
                    _retitleWaitTimer.Stop();
                    Logger.Log($"[NewPg] new page landed (before={before}, now={now}) - settling before prompt");

                    // Give Save and the UI a short quiet period before prompting.
                    var settle = new DispatcherTimer(DispatcherPriority.Background)
                        { Interval = TimeSpan.FromMilliseconds(350) };
                    settle.Tick += (a, b) =>
                    {
                        settle.Stop();
                        BeginNewPageRetitlePrompt();
                    };
                    settle.Start();
                }
                else if (++tries >= 20) // ~3s max wait
                {
                    // After 20 ticks without a higher page number, the prompt is never shown for
                    // this request.
                    _retitleWaitTimer.Stop();
                    Logger.Log($"[NewPg] gave up waiting for new page (before={before}, last={now})");
                }
            };
            _retitleWaitTimer.Start();
        }

        /// <summary>
        /// Reddens the Current session card and the title box and focuses the
        /// title box so the user retitles the placeholder page. The original
        /// colours are remembered for restoring once the title edit completes.
        /// </summary>
        private void BeginNewPageRetitlePrompt()
        {
            try
            {
                // Without a title box, nothing is reddened and no colours are remembered.
                if (TitleReminder == null) return;

                // Colours are captured only while unset, so a second prompt does not record red as
                // the original.
                if (_retitleCardBg == null) _retitleCardBg = CurrentEntryCard?.Background;
                if (_retitleTitleBg == null) _retitleTitleBg = TitleReminder.Background;

                TitleReminder.Text = "NEW PAGE RE-TITLE REQUIRED";
                if (CurrentEntryCard != null) CurrentEntryCard.Background = Brushes.Red;
                TitleReminder.Background = Brushes.Red;

                // Focus sets logical focus and Keyboard.Focus sets keyboard focus. SelectAll then
                // makes typing replace the prompt text.
                TitleReminder.Focus();
                Keyboard.Focus(TitleReminder);
                TitleReminder.SelectAll();

                // Removing before adding keeps exactly one subscription when the prompt is shown
                // more than once.
                TitleReminder.TextChanged -= Retitle_TextChanged;
                TitleReminder.TextChanged += Retitle_TextChanged;
                TitleReminder.PreviewKeyDown -= Retitle_TitleKeyDown;
                TitleReminder.PreviewKeyDown += Retitle_TitleKeyDown;
                Logger.Log("[NewPg] retitle prompt shown (card + title reddened, T focused)");
            }
            catch (Exception ex) { Logger.Log("[NewPg] retitle prompt failed: " + ex.Message); }
        }
    }
}
