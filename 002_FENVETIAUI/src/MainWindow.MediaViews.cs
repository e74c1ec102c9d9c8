/*
 * Builds preview controls for animated GIFs, SVGs and PDFs, and handles several window actions:
 * syncing the importance combo box, the notification bell, the command palette and the shortcut
 * sheet. The GIF view decodes straight from a path or from bytes. The SVG and PDF views first call
 * ResolvePreviewFile, which either returns an existing path or writes the bytes into a
 * content-named cache file. Both then host a WebView2 beneath a zoom toolbar. Each preview builder
 * catches its own exceptions and returns a small TextBlock message instead, so callers get an
 * element back either way.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Security.Cryptography;
using System.IO;
using System.Text;
using FENVETIA.Core.Utils;
using FENVETIA.Core.Config;
using FENVETIA.Core.Security;

namespace FENVETIA.UI
{
    public partial class MainWindow
    {
        /// <summary>
        /// Synchronise le ComboBox "Importance" avec la valeur chargée.
        /// On cherche l'élément dont le libellé correspond (sans tenir compte de la casse) et on le sélectionne ;
        /// sinon on sélectionne l'index 1.
        /// </summary>
        private void SetImportanceSelection(string importance)
        {
            // If anything throws while walking the items, it is swallowed and the current
            // selection is left as it was.
            try
            {
                foreach (var item in ImportanceBox.Items)
                {
                    // The label comes from a ComboBoxItem's string Content, else the item's
                    // ToString, else an empty string, so it is never null.
                    var label = (item is ComboBoxItem ci ? ci.Content as string : null) ?? item?.ToString() ?? "";
                    // The comparison ignores case, so "HIGH" selects an item labelled "High". A
                    // null importance never equals the non-null label and drops through to the
                    // fallback.
                    if (string.Equals(label, importance, StringComparison.OrdinalIgnoreCase))
                    {
                        // With duplicate labels, the first matching item wins because the loop
                        // returns right away.
                        ImportanceBox.SelectedItem = item;
                        return;
                    }
                }
                // Fallback : pas de match → index 1
                ImportanceBox.SelectedIndex = 1;
            }
            catch { }
        }

        /// <summary>
        /// Returns at once; the toggle is queued at Background priority and any exception it throws
        /// is discarded.
        /// </summary>
        private void ShowNotifications_Click(object sender, RoutedEventArgs e)
        {
            // The bell walks the alert history and rebuilds panels - run it after
            // this click has finished routing so the popup feels instant.
            Dispatcher.BeginInvoke(new Action(() => { try { NotifyBell?.Toggle(); } catch { } }), System.Windows.Threading.DispatcherPriority.Background);
        }

        // ---------- Command palette (Ctrl+K / Ctrl+Shift+P) ----------
        private bool TryPaletteKey(System.Windows.Input.KeyEventArgs e)
        {
            // Modifiers are compared with ==, so an extra modifier such as Ctrl+Alt+K matches
            // neither shortcut.
            var m = Keyboard.Modifiers;
            bool ctrlK = e.Key == Key.K && m == ModifierKeys.Control;
            bool ctrlShiftP = e.Key == Key.P && m == (ModifierKeys.Control | ModifierKeys.Shift);
            // Returning false lets the caller keep handling the key normally.
            if (!ctrlK && !ctrlShiftP) return false;
            // Let a focused RichTextBox keep plain Ctrl+K.
            if (ctrlK && Keyboard.FocusedElement is System.Windows.Controls.RichTextBox) return false;
            OpenCommandPalette();
            // Marking the event handled stops the key from reaching other handlers once the
            // palette opens.
            e.Handled = true;
            return true;
        }

        /// <summary>Opens the searchable command palette over this window.</summary>
        private void OpenCommandPalette()
        {
            try
            {
                // The catalog is collected again each time the palette opens, so it reflects the
                // window's current state.
                var items = FENVETIA.UI.Dialogs.CommandCatalog.Collect(this);
                FENVETIA.Core.Utils.Logger.Log($"[Palette] opened with {items.Count} commands");
                // Owner keeps the palette above this window; Show is modeless, so the method
                // returns while the palette stays open.
                var win = new FENVETIA.UI.Dialogs.CommandPaletteWindow(items) { Owner = this };
                win.Show();
                win.Activate();
            }
            catch (Exception ex)
            {
                FENVETIA.Core.Utils.Logger.Log("[Palette] failed: " + ex.Message);
                // A failure is both logged and shown to the user, with the exception message in
                // each.
                FENVETIA.UI.Services.Notify.Error("The command palette could not open: " + ex.Message, "Command palette");
            }
        }

        // Ribbon entry point — the same palette the Ctrl+K / Ctrl+Shift+P keys open.
        private void OpenCommandPalette_Click(object sender, RoutedEventArgs e)
            => OpenCommandPalette();

        /// <summary>Opens the keyboard-shortcut sheet.</summary>
        private void OpenShortcuts_Click(object sender, RoutedEventArgs e)
        {
            // The sheet is modeless and owned by this window; a failure is only logged.
            try { new FENVETIA.UI.Dialogs.ShortcutSheetWindow { Owner = this }.Show(); }
            catch (Exception ex) { FENVETIA.Core.Utils.Logger.Log("[Shortcuts] failed: " + ex.Message); }
        }

        // Animated GIF preview — cycles through the frames while the image is loaded.
        // Accepts either a disk path OR raw bytes.
        private static FrameworkElement BuildAnimatedGif(string path, byte[]? bytes = null)
        {
            try
            {
                BitmapDecoder decoder;
                // An existing file path takes priority over bytes. Existence is checked on the
                // given path, while the URI is built from MediaVault.PlainPath of it.
                if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                    decoder = new GifBitmapDecoder(new Uri(MediaVault.PlainPath(path)), BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                else if (bytes != null && bytes.Length > 0)
                    decoder = new GifBitmapDecoder(new System.IO.MemoryStream(bytes), BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                else
                    return new TextBlock { Text = "GIF preview: no data", Margin = new Thickness(5) };

                var img = new System.Windows.Controls.Image
                {
                    Stretch = System.Windows.Media.Stretch.Uniform,
                    Margin = new Thickness(5)
                };
                // If there are no frames, indexing frame 0 throws and the catch returns the error
                // text.
                var frames = decoder.Frames;
                img.Source = frames[0];
                if (frames.Count > 1)
                {
                    // The index is captured by the Tick closure and persists between ticks.
                    int idx = 0;
                    var timer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Render);
                    // Each frame's own delay, from GetGifDelay, sets how long that frame stays up.
                    timer.Interval = GetGifDelay(frames[0]);
                    timer.Tick += (_, __) =>
                    {
                        // The modulo wraps the index, so three frames play 0, 1, 2, 0, and so on.
                        idx = (idx + 1) % frames.Count;
                        img.Source = frames[idx];
                        timer.Interval = GetGifDelay(frames[idx]);
                    };
                    // The timer runs only while the image is in the visual tree. On reload it
                    // resumes from the last shown frame.
                    img.Loaded += (_, __) => timer.Start();
                    img.Unloaded += (_, __) => timer.Stop();
                }
                return img;
            }
            catch (Exception ex)
            {
                Logger.Log("BuildAnimatedGif error: " + ex.Message);
                return new TextBlock { Text = "GIF preview error", Margin = new Thickness(5) };
            }
        }

        // BuildSvgView — hosts Microsoft WebView2 (Edge engine), so the preview renders
        // whatever the browser can. Falls back to raw markup if building the view fails.
        private static FrameworkElement BuildSvgView(string path, byte[]? bytes = null, FrameworkElement? extraButtons = null)
        {
            try
            {
                // Gets a real file for the WebView, either the given path or a cache file written
                // from the bytes.
                var filePath = ResolvePreviewFile(path, bytes, ".svg");
                if (filePath == null)
                    return new TextBlock { Text = "SVG preview: no data", Margin = new Thickness(5) };

                // Cache-buster: append LastWriteTime so the WebView re-reads a fresh file.
                var uri = new UriBuilder(new Uri(MediaVault.PlainPath(filePath)))
                {
                    // The query is set to the file's last-write ticks, so rewriting the file
                    // changes the URI.
                    Query = "v=" + File.GetLastWriteTimeUtc(filePath).Ticks.ToString()
                }.Uri;

                var web = new Microsoft.Web.WebView2.Wpf.WebView2
                {
                    Source = uri,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    VerticalAlignment = VerticalAlignment.Stretch
                };
                FENVETIA.UI.Helpers.HwndClipper.Attach(web);

                // Zoom toolbar. WebView2 supports Ctrl+= / Ctrl+- / Ctrl+0 + Ctrl+mouse-wheel
                // out of the box on the Edge engine, but most users don't know those — give
                // them explicit on-screen buttons too.
                var btnStyle = System.Windows.Application.Current?.TryFindResource("Btn3D") as Style;
                var pct = new TextBlock
                {
                    Text = "100%",
                    Width = 44,
                    TextAlignment = TextAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    FontWeight = FontWeights.SemiBold
                };
                // Keeps the percentage label in step when zoom changes through the keyboard or
                // mouse wheel rather than the buttons.
                web.ZoomFactorChanged += (_, __) => pct.Text = $"{(int)Math.Round(web.ZoomFactor * 100)}%";
                // A local factory gives every toolbar button the same padding, margin and style.
                Button Btn(string txt, string tip) => new Button
                {
                    Content = txt, Padding = new Thickness(10, 2, 10, 2),
                    MinWidth = 0, Margin = new Thickness(2), ToolTip = tip, Style = btnStyle
                };
                var btnOut   = Btn("−",      "Zoom out (Ctrl+Mouse wheel works too)");
                var btnIn    = Btn("+",      "Zoom in (Ctrl+Mouse wheel works too)");
                var btnReset = Btn("100%",   "Actual size");
                var btnOpen  = Btn("Open ▸", "Open in your default SVG viewer");
                // Zoom moves in 0.10 steps clamped to 0.10–5.00. For example, 0.15 − 0.10 gives
                // 0.05, which is raised to 0.10 and shown as "10%".
                btnOut.Click   += (s, e) => { web.ZoomFactor = Math.Max(0.10, web.ZoomFactor - 0.10); pct.Text = $"{(int)Math.Round(web.ZoomFactor * 100)}%"; };
                btnIn.Click    += (s, e) => { web.ZoomFactor = Math.Min(5.00, web.ZoomFactor + 0.10); pct.Text = $"{(int)Math.Round(web.ZoomFactor * 100)}%"; };
                btnReset.Click += (s, e) => { web.ZoomFactor = 1.0; pct.Text = "100%"; };
                // UseShellExecute opens the file with its associated application; any failure to
                // start it is ignored.
                btnOpen.Click  += (s, e) => { try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(MediaVault.PlainPath(filePath)) { UseShellExecute = true }); } catch { } };

                var bar = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Margin = new Thickness(4, 3, 4, 3)
                };
                bar.Children.Add(new TextBlock { Text = "Zoom:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0), FontWeight = FontWeights.SemiBold });
                bar.Children.Add(btnOut);
                bar.Children.Add(pct);
                bar.Children.Add(btnIn);
                bar.Children.Add(btnReset);
                // An empty 10-pixel Border acts as a spacer before the Open button.
                bar.Children.Add(new Border { Width = 10 });
                bar.Children.Add(btnOpen);
                // Caller-supplied controls go at the end of the toolbar, after Open.
                if (extraButtons != null)
                    bar.Children.Add(extraButtons);

                // The bar is docked to the top and added first, and LastChildFill lets the WebView
                // take all the remaining space.
                var dock = new DockPanel { LastChildFill = true };
                DockPanel.SetDock(bar, Dock.Top);
                dock.Children.Add(bar);
                dock.Children.Add(web);
                return dock;
            }
            catch (Exception ex)
            {
                Logger.Log("BuildSvgView error: " + ex.Message);
                try
                {
                    // The fallback shows the raw markup, preferring the bytes over the path. Text
                    // longer than 500 characters is cut to 500 and followed by "...".
                    string raw = bytes != null && bytes.Length > 0 ? Encoding.UTF8.GetString(bytes) : MediaVault.ReadAllText(path);
                    return new TextBlock
                    {
                        Text = raw.Length > 500 ? raw.Substring(0, 500) + "..." : raw,
                        TextWrapping = TextWrapping.Wrap,
                        FontFamily = new System.Windows.Media.FontFamily("Consolas"),
                        FontSize = 10,
                        Margin = new Thickness(5)
                    };
                }
                catch { return new TextBlock { Text = "SVG preview error", Margin = new Thickness(5) }; }
            }
        }

        private static FrameworkElement BuildPdfView(string path, byte[]? bytes = null)
        {
            try
            {
                var filePath = ResolvePreviewFile(path, bytes, ".pdf");
                if (filePath == null)
                    return new TextBlock { Text = "PDF preview: no data", Margin = new Thickness(5) };

                // Unlike the SVG view, the URI gets no last-write query, and zoom starts
                // explicitly at 1.0.
                var web = new Microsoft.Web.WebView2.Wpf.WebView2
                {
                    Source = new Uri(MediaVault.PlainPath(filePath)),
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    VerticalAlignment = VerticalAlignment.Stretch,
                    ZoomFactor = 1.0
                };
                FENVETIA.UI.Helpers.HwndClipper.Attach(web);

                // Zoom toolbar — buttons use the Btn3D style when the application provides it.
                var btnStyle = System.Windows.Application.Current?.TryFindResource("Btn3D") as Style;
                var pct = new TextBlock
                {
                    Text = "100%",
                    Width = 44,
                    TextAlignment = TextAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    FontWeight = FontWeights.SemiBold,
                    ToolTip = "Current zoom - Ctrl+Mouse wheel also zooms"
                };
                web.ZoomFactorChanged += (_, __) => pct.Text = $"{(int)Math.Round(web.ZoomFactor * 100)}%";
                Button Btn(string txt, string tip) => new Button
                {
                    Content = txt, Padding = new Thickness(10, 2, 10, 2),
                    MinWidth = 0, Margin = new Thickness(2), ToolTip = tip, Style = btnStyle
                };
                var btnOut   = Btn("−",      "Zoom out (Ctrl+Mouse wheel works too)");
                var btnIn    = Btn("+",      "Zoom in (Ctrl+Mouse wheel works too)");
                var btnReset = Btn("100%",   "Actual size");
                var btnPrint = Btn("Print…", "Print this PDF");
                var btnOpen  = Btn("Open ▸", "Open in your default PDF application");
                btnOut.Click   += (s, e) => { web.ZoomFactor = Math.Max(0.10, web.ZoomFactor - 0.10); pct.Text = $"{(int)Math.Round(web.ZoomFactor * 100)}%"; };
                btnIn.Click    += (s, e) => { web.ZoomFactor = Math.Min(5.00, web.ZoomFactor + 0.10); pct.Text = $"{(int)Math.Round(web.ZoomFactor * 100)}%"; };
                btnReset.Click += (s, e) => { web.ZoomFactor = 1.0; pct.Text = "100%"; };
                btnOpen.Click  += (s, e) => { try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(MediaVault.PlainPath(filePath)) { UseShellExecute = true }); } catch { } };
                // CoreWebView2 is null until the control has finished initializing, so an early
                // click throws and the exception is swallowed.
                btnPrint.Click += async (s, e) => {
                    try { await web.CoreWebView2.ExecuteScriptAsync("window.print()"); } catch { }
                };

                var bar = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Margin = new Thickness(4, 3, 4, 3),
                    VerticalAlignment = VerticalAlignment.Center
                };
                bar.Children.Add(new TextBlock { Text = "Zoom:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0), FontWeight = FontWeights.SemiBold });
                bar.Children.Add(btnOut);
                bar.Children.Add(pct);
                bar.Children.Add(btnIn);
                bar.Children.Add(btnReset);
                bar.Children.Add(new Border { Width = 10 });
                bar.Children.Add(btnPrint);
                bar.Children.Add(btnOpen);

                var dock = new DockPanel { LastChildFill = true };
                DockPanel.SetDock(bar, Dock.Top);
                dock.Children.Add(bar);
                dock.Children.Add(web);
                return dock;
            }
            catch (Exception ex)
            {
                Logger.Log("BuildPdfView error: " + ex.Message);
                // N0 adds group separators, so 1234567 bytes shows as "1,234,567" in an en-US
                // culture. Shows 0 when the preview came from a path and no bytes were given.
                return new TextBlock { Text = $"PDF ({(bytes != null ? bytes.Length : 0):N0} bytes) — preview unavailable", Margin = new Thickness(5) };
            }
        }

        private static string? ResolvePreviewFile(string? path, byte[]? bytes, string ext)
        {
            // An existing file is used in place and not copied into the cache.
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path)) return path;
            // With no usable path and no bytes there is nothing to preview, and callers show their
            // "no data" text.
            if (bytes == null || bytes.Length == 0) return null;
            // The cache folder lives under DataRoot in PreviewCache, resolved through
            // MediaVault.WorkDir.
            var dir = MediaVault.WorkDir(Path.Combine(DataRoot.Path, "PreviewCache"), "PreviewCache");
            Directory.CreateDirectory(dir);
            string name;
            // The file name is the SHA-1 of the content as 40 upper-case hex digits plus the
            // extension, so identical bytes always map to the same file.
            using (var sha1 = SHA1.Create()) name = Convert.ToHexString(sha1.ComputeHash(bytes)) + ext;
            var file = Path.Combine(dir, name);
            // A cached file with that name already holds the same content, so it is not written
            // again.
            if (!File.Exists(file)) File.WriteAllBytes(file, bytes);
            return file;
        }
    }
}
