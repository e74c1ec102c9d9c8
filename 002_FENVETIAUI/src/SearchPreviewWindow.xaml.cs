/*
 * Shows search results one at a time in a window and previews each record's file by its format:
 * text, HTML, RTF, WAV/MP3 audio, common image types, or a plain info block. The constructor fixes
 * the start index, and once the window is loaded it fills the page and slot boxes and calls
 * RefreshView. Every navigation step goes through RefreshView, which updates the header, the
 * Prev/Next buttons and the preview host. The action buttons write SelectedAction, SelectedPage,
 * SelectedSlot or SelectedRecord for the caller to read once the window is gone. FlashDoneAsync
 * then shows "DONE" on the button for a second, and for assign, recall and close it also closes
 * the window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Documents;


namespace FENVETIA.UI
{
    public partial class SearchPreviewWindow : Window
    {
        /// <summary>
        /// After the constructor this list always holds at least one row, so _index can always
        /// point at an element.
        /// </summary>
        private readonly List<FENVETIA.Core.Services.SearchRow> _results;
        /// <summary>
        /// Zero-based position of the record being shown. The constructor clamp, the clamp in
        /// RefreshView and the guarded Prev/Next handlers keep it within 0..Count-1.
        /// </summary>
        private int _index;
        /// <summary>
        /// Holds the enum's default value until the assign, recall or close handler sets it.
        /// </summary>
        public SearchPreviewAction SelectedAction { get; private set; }
        /// <summary>
        /// RefreshView updates this each time it runs, so it names the record last shown even if no
        /// action button was pressed.
        /// </summary>
        public FENVETIA.Core.Services.SearchRow? SelectedRecord { get; private set; }
        /// <summary>
        /// Set only by BtnAssign_Click, after its clamping, so it is at least 1 once assigned.
        /// </summary>
        public int SelectedPage { get; private set; }
        /// <summary>
        /// Set only by BtnAssign_Click, clamped to the range 0..35.
        /// </summary>
        public int SelectedSlot { get; private set; }
        /// <summary>
        /// Read only once, in the Loaded handler, so set it before the window is shown. A value of
        /// 0 or less becomes page 1, and a negative InitialSlot becomes slot 0.
        /// </summary>
        public int InitialPage { get; set; }
        public int InitialSlot { get; set; }

        public SearchPreviewWindow(List<FENVETIA.Core.Services.SearchRow> results, int startIndex)
        {
            InitializeComponent();
            // A null list is replaced by an empty one, and an empty list gets a blank placeholder
            // row. If the caller passes an empty list, the placeholder is added to that same list
            // object.
            _results = results ?? new List<FENVETIA.Core.Services.SearchRow>();
            if (_results.Count == 0) _results.Add(new FENVETIA.Core.Services.SearchRow());
            // Example: startIndex 7 with 3 results gives 2, and -1 gives 0.
            _index = Math.Clamp(startIndex, 0, _results.Count - 1);
            // This work waits for Loaded because object-initializer values for InitialPage and
            // InitialSlot are assigned after the constructor body has finished.
            Loaded += (_, __) =>
            {
                int page = InitialPage > 0 ? InitialPage : 1;
                int slot = InitialSlot >= 0 ? InitialSlot : 0;
                PageBox.Text = page.ToString();
                SlotBox.Text = slot.ToString();
                RefreshView();
            };
        }

        // Back-compat ctor (single record)
        public SearchPreviewWindow(FENVETIA.Core.Services.SearchRow row)
            : this(new List<FENVETIA.Core.Services.SearchRow> { row ?? new FENVETIA.Core.Services.SearchRow() }, 0)
        { }

        // ---------- UI logic ----------
        void RefreshView()
        {
            // Clamping again keeps the list index valid before the row is read.
            _index = Math.Clamp(_index, 0, _results.Count - 1);
            var r = _results[_index];

            SelectedRecord = r;

            TxtTitle.Text = r?.Title ?? "(untitled)";
            TxtFormat.Text = string.IsNullOrWhiteSpace(r?.Format) ? "?" : r!.Format;
            // Shown one-based: index 0 of 3 results reads "1 of 3".
            TxtIndex.Text = $"{_index + 1} of {_results.Count}";
            // Prev is disabled on the first record and Next on the last, so with a single record
            // both are off.
            BtnPrev.IsEnabled = _index > 0;
            BtnNext.IsEnabled = _index < _results.Count - 1;

            // A null entry in the list still gets here, and BuildControlFor turns it into a "(no
            // record)" text.
            RenderPreview(r!);
        }

        /// <summary>
        /// If building the control throws, for example on a failed read, a bad RTF stream or an
        /// image that won't decode, the preview shows a short error text and the exception does not
        /// reach the navigation handlers.
        /// </summary>
        private void RenderPreview(FENVETIA.Core.Services.SearchRow r)
        {
            try
            {
                PreviewHost.Content = BuildControlFor(r);
            }
            catch
            {
                PreviewHost.Content = new TextBlock { Text = "Preview error.", Margin = new Thickness(6) };
            }
        }

        /// <summary>
        /// Chooses the control by Format, upper-cased so "txt" and "Txt" both match. Each branch
        /// also needs the file to exist, so a known format with a missing file falls through to the
        /// info block.
        /// </summary>
        private FrameworkElement BuildControlFor(FENVETIA.Core.Services.SearchRow r)
        {
            if (r is null) return new TextBlock { Text = "(no record)" };

            var fmt = (r.Format ?? string.Empty).ToUpperInvariant();
            var path = r.FullPath;

            // ---------- TXT ----------
            if (fmt == "TXT" && File.Exists(path))
            {
                // The whole file is read through MediaVault into a read-only box. The caret stays
                // visible so text can still be selected and copied.
                var tb = new TextBox
                {
                    Text = FENVETIA.Core.Security.MediaVault.ReadAllText(path),
                    IsReadOnly = true,
                    IsReadOnlyCaretVisible = true,
                    TextWrapping = TextWrapping.Wrap,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                    FontFamily = new FontFamily("Consolas"),
                    FontSize = 12,
                    BorderThickness = new Thickness(0),
                    Background = Brushes.Transparent,
                    Margin = new Thickness(6)
                };
                return tb;
            }

            // ---------- HTML (trim + WebBrowser NavigateToString) ----------
            if (fmt == "HTML" && File.Exists(path))
            {
                var htmlRaw = FENVETIA.Core.Security.MediaVault.ReadAllText(path);

                // Try to cut junk lines before first <html>
                var start = htmlRaw.IndexOf("<html", StringComparison.OrdinalIgnoreCase);
                // Worked example: for "junk<html>…</html>tail", start is the position of "<html"
                // and end is the last "</html>". The substring length end - start + 7 keeps the
                // closing tag. If either tag is missing, or the close comes before the open, the
                // raw text is used unchanged.
                var end = htmlRaw.LastIndexOf("</html>", StringComparison.OrdinalIgnoreCase);
                if (start >= 0 && end > start)
                    htmlRaw = htmlRaw.Substring(start, end - start + "</html>".Length);

                // The (possibly trimmed) content goes into the body of a new page with a small
                // stylesheet, so a trimmed document ends up nested inside it. Braces are doubled
                // because this is an interpolated string.
                var html = $@"
<!doctype html><html><head><meta charset='utf-8' />
<style>
html,body{{height:100%;margin:0}}
body{{overflow:auto;padding:6px;font-family:'Segoe UI',Arial,sans-serif;font-size:12px}}
img,video,object{{max-width:100%}}
</style></head><body>{htmlRaw}</body></html>";

                var browser = new WebBrowser();
                // The page is rendered straight from the string; no file is written for it.
                browser.NavigateToString(html); // write-free preview

                // Put it in a container so the host style doesn’t stretch it weirdly
                var wrap = new DockPanel { LastChildFill = true };
                wrap.Children.Add(browser);
                return wrap;
            }

            // ---------- RTF (RichTextBox Rtf stream) ----------
            if (fmt == "RTF" && File.Exists(path))
            {
                var rtb = new RichTextBox
                {
                    IsReadOnly = true,
                    BorderThickness = new Thickness(0),
                    FontSize = 12,
                    HorizontalAlignment = HorizontalAlignment.Stretch,   // fill host
                    VerticalAlignment = VerticalAlignment.Stretch,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto
                };

                // The range covers the whole empty document, and Load replaces it with the RTF
                // parsed from the stream.
                var range = new TextRange(rtb.Document.ContentStart, rtb.Document.ContentEnd);
                // The using block disposes the MediaVault stream once loading ends, and also when
                // it throws.
                using (var fs = FENVETIA.Core.Security.MediaVault.OpenRead(path))
                {
                    range.Load(fs, DataFormats.Rtf); // stream load, no temp
                }

                // prevent huge line wrap weirdly
                rtb.Document.PageWidth = 2000;
                // Together with the fixed 2000 page width, lines wider than the host scroll
                // sideways instead of wrapping again.
                rtb.Document.PagePadding = new Thickness(6);

                // The box already stretches to fill the host, so it is returned as it is.
                return rtb;
            }

            // ---------- AUDIO (WAV/MP3 via MediaElement) ----------
            if ((fmt == "WAV" || fmt == "MP3") && File.Exists(path))
            {
                // This horizontal row holds the transport buttons and the volume slider above the
                // player.
                var panel = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Margin = new Thickness(6, 6, 6, 0)
                };

              // With Manual loaded behavior, playback starts only from the buttons. Stop on unload
              // ends the sound when the preview content is replaced or the window closes.
              var media = new MediaElement
                {
                    LoadedBehavior = MediaState.Manual,
                    UnloadedBehavior = MediaState.Stop
                };
                // The player gets a URI built from MediaVault.PlainPath, not a stream, so that
                // path must form an absolute URI or the Uri constructor throws into
                // RenderPreview's catch.
                media.Source = new Uri(FENVETIA.Core.Security.MediaVault.PlainPath(r!.FullPath!));

                var play = new Button { Content = "Play", Margin = new Thickness(0,0,6,0) };
                var pause = new Button { Content = "Pause", Margin = new Thickness(0,0,6,0) };
                var stop = new Button { Content = "Stop",  Margin = new Thickness(0,0,12,0) };

                var volLabel = new TextBlock { Text = "Vol", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0,0,6,0) };
                // The slider's 0..1 range matches MediaElement.Volume. The 0.8 starting value is
                // applied only after the first ValueChanged, so until the slider moves the player
                // keeps its own default volume.
                var vol = new Slider { Minimum = 0.0, Maximum = 1.0, Value = 0.8, Width = 120 };

                // Play always rewinds first, so Play after Pause restarts from the beginning
                // instead of resuming.
                play.Click += (_, __) => { media.Position = TimeSpan.Zero; media.Play(); };
                pause.Click += (_, __) => media.Pause();
                // After Stop the position is reset explicitly to zero.
                stop.Click += (_, __) => { media.Stop(); media.Position = TimeSpan.Zero; };
                vol.ValueChanged += (_, e) => media.Volume = e.NewValue;

                panel.Children.Add(play);
                panel.Children.Add(pause);
                panel.Children.Add(stop);
                panel.Children.Add(volLabel);
                panel.Children.Add(vol);

                // The button row docks at the top, and the player, as the last child, fills the
                // rest; for audio it draws nothing visible.
                var root = new DockPanel { LastChildFill = true };
                DockPanel.SetDock(panel, Dock.Top);
                root.Children.Add(panel);
                root.Children.Add(media);
                return root;
            }

            // ---------- IMAGES ----------
            if ((fmt == "PNG" || fmt == "JPG" || fmt == "JPEG" || fmt == "BMP" || fmt == "GIF") && File.Exists(path))
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                // OnLoad decodes the whole image during EndInit instead of leaving the file to be
                // read later. Freeze then makes the bitmap immutable.
                bmp.CacheOption = BitmapCacheOption.OnLoad;   // decode immediately
                bmp.UriSource = new Uri(FENVETIA.Core.Security.MediaVault.PlainPath(r!.FullPath!), UriKind.Absolute);
                bmp.EndInit();
                bmp.Freeze();

                var img = new Image
                {
                    Source = bmp,
                    Stretch = Stretch.Uniform,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(6)
                };

                // The ScrollViewer lets images larger than the preview area be scrolled, with
                // scrollbars shown only when needed.
                var sv = new ScrollViewer
            {
                Content = img,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto
            };
            // Only this image branch returns a ScrollViewer.
            return sv;
        }
        
            // ---------- fallback: show basic info ----------
            return new TextBlock
            {
                Text = $"{r.Title}\r\n\r\nFormat: {r.Format}\r\nFile: {r.FullPath ?? "(unknown)"}",
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(6)
            };
        }        
        
        /// <summary>
        /// Builds a text-only form of a record. For an existing TXT, RTF, HTML or URL file it
        /// returns the raw file text, so RTF and HTML come back as markup. Other existing files get
        /// an info block with a note, and a missing path or a read error gets the info block alone.
        /// </summary>
        private static string BuildPreviewText(FENVETIA.Core.Services.SearchRow r)
        {
            if (r is null) return "(no record)";

            var path = r.FullPath;

            // Any exception from the checks or the read is swallowed here, and execution falls
            // through to the plain info block below.
            try
            {
                if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                {
                    var fmt = (r.Format ?? string.Empty).ToUpperInvariant();
                    if (fmt == "TXT" || fmt == "RTF" || fmt == "HTML" || fmt == "URL")
                        return FENVETIA.Core.Security.MediaVault.ReadAllText(path);

                    return
                        $"{r.Title}\r\n\r\n" +
                        $"Format: {r.Format}\r\n" +
                        $"File: {path}\r\n\r\n" +
                        "This format is not shown as text here.";
                }
            }
            catch
            {

            }

            // Fallback info block
            return
                $"{r.Title}\r\n\r\n" +
                $"Format: {r.Format}\r\n" +
                $"File: {path ?? "(unknown)"}";
        }

        // ---------- Button handlers ----------
        private void BtnPrev_Click(object sender, RoutedEventArgs e)
        {
            // This check keeps _index in range even though the button is also disabled at the
            // first record.
            if (_index > 0) { _index--; RefreshView(); }
        }

        private void BtnNext_Click(object sender, RoutedEventArgs e)
        {
            if (_index < _results.Count - 1) { _index++; RefreshView(); }
        }
        /// <summary>
        /// Example: a page of "abc" becomes 1 and "-3" also becomes 1. A slot the helper can't
        /// parse becomes 0, and 40 is capped to 35. The record assigned is SelectedRecord as last
        /// set by RefreshView.
        /// </summary>
        private async void BtnAssign_Click(object sender, RoutedEventArgs e)
        {
            // Parse Page (>=1)
            if (!int.TryParse(PageBox.Text, out int page)) page = 1;

            // Parse Slot
            if (!FENVETIA.UI.Helpers.SlotInput.TryParse(SlotBox.Text, out int slot)) slot = 0;

            if (page < 1) page = 1;
            if (slot < 0) slot = 0;
            if (slot > 35) slot = 35;

            SelectedPage = page;
            SelectedSlot = slot;
            SelectedAction = SearchPreviewAction.AssignToGrid;

            // After the flash the window closes, with DialogResult true where that can be set.
            await FlashDoneAsync(BtnAssign, true);
        }
        private async void BtnRecallCCC_Click(object sender, RoutedEventArgs e)
        {
            SelectedAction = SearchPreviewAction.RecallFirstCCC;
            // This reads the row straight from the list instead of trusting SelectedRecord.
            SelectedRecord = _results[_index]; // keep latest record

            await FlashDoneAsync(BtnRecallCCC, true);
        }
        /// <summary>
        /// Copies according to format. RTF and HTML are copied as raw file text under the matching
        /// clipboard format, images as a decoded bitmap, and TXT as plain text. Anything else
        /// copies the title, then the path if the title is blank, and nothing if both are blank.
        /// </summary>
        private async void BtnCopy_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // A null list entry is replaced by a blank row, so the later checks need no null
                // tests.
                var r   = _results[_index] ?? new FENVETIA.Core.Services.SearchRow();
                var fmt = (r.Format ?? string.Empty).ToUpperInvariant();
                var path = r.FullPath ?? string.Empty;

                var hasFile = !string.IsNullOrWhiteSpace(path) && File.Exists(path);

                if (fmt == "RTF" && hasFile)
                {
                    System.Windows.Clipboard.SetText(
                        FENVETIA.Core.Security.MediaVault.ReadAllText(path),
                        System.Windows.TextDataFormat.Rtf);
                }
                else if (fmt == "HTML" && hasFile)
                {
                    System.Windows.Clipboard.SetText(
                        FENVETIA.Core.Security.MediaVault.ReadAllText(path),
                        System.Windows.TextDataFormat.Html);
                }
                else if ((fmt == "PNG" || fmt == "JPG" || fmt == "JPEG" || fmt == "BMP" || fmt == "GIF") && hasFile)
                {
                    var bmp = new System.Windows.Media.Imaging.BitmapImage();
                    bmp.BeginInit();
                    bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    bmp.UriSource = new Uri(FENVETIA.Core.Security.MediaVault.PlainPath(path), UriKind.Absolute);
                    bmp.EndInit();
                    bmp.Freeze();
                    System.Windows.Clipboard.SetImage(bmp);
                }
                else if (fmt == "TXT" && hasFile)
                {
                    System.Windows.Clipboard.SetText(
                        FENVETIA.Core.Security.MediaVault.ReadAllText(path),
                        System.Windows.TextDataFormat.Text);
                }
                else
                {
                    if (!string.IsNullOrWhiteSpace(r.Title))
                        System.Windows.Clipboard.SetText(r.Title, System.Windows.TextDataFormat.Text);
                    else if (!string.IsNullOrWhiteSpace(path))
                        System.Windows.Clipboard.SetText(path, System.Windows.TextDataFormat.Text);
                }
            }
            catch
            {
                // ignore clipboard errors silently
            }

            // The flash runs after a success or a swallowed error, and the window stays open
            // because closeAfter is false.
            await FlashDoneAsync(BtnCopy);
        }
        private async void BtnOpen_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var r   = _results[_index] ?? new FENVETIA.Core.Services.SearchRow();
                var fmt = (r.Format ?? string.Empty).ToUpperInvariant();
                var path = r.FullPath ?? string.Empty;

                string? urlToOpen = null;

                // .URL file: parse "URL=http://..."
                if (fmt == "URL" && File.Exists(path))
                {
                    try
                    {
                        // Lines are trimmed before the prefix check, so indented entries also
                        // match.
                        foreach (var line in FENVETIA.Core.Security.MediaVault.ReadAllLines(path))
                        {
                            var t = line.Trim();
                            if (t.StartsWith("URL=", StringComparison.OrdinalIgnoreCase))
                            {
                                urlToOpen = t.Substring(4).Trim();
                                break;
                            }
                        }
                    }
                    catch { /* ignore */ }
                }
                // Local HTML/TXT — we need a real file path for the browser
                else if ((fmt == "HTML" || fmt == "TXT") && File.Exists(path))
                {
                    urlToOpen = FENVETIA.Core.Security.MediaVault.PlainPath(path);
                }
                // Fallback: if path looks like an http(s) URL, open that
                else if (!string.IsNullOrWhiteSpace(path) &&
                         (path.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                          path.StartsWith("https://", StringComparison.OrdinalIgnoreCase)))
                {
                    urlToOpen = path;
                }

                if (!string.IsNullOrWhiteSpace(urlToOpen))
                {
                    // Because no owner is passed, whatever opens is not tied to this window.
                    Services.UrlNavigationService.Open(urlToOpen, owner: null, refreshCaptions: true);
                }
                await FlashDoneAsync(BtnOpen);
            }
            catch
            {
                await FlashDoneAsync(BtnOpen);
            }
        }
        
        // Safe setter to avoid InvalidOperationException when the window isn't modal
        private void SetDialogResultSafe(bool value)
        {
            // Assigning DialogResult throws InvalidOperationException unless the window was shown
            // with ShowDialog. Catching it lets the callers go on to Close as normal.
            try { DialogResult = value; }
            catch (System.InvalidOperationException) { /* non-modal: ignore */ }
        }
        /// <summary>
        /// Saves the button's content, weight and brush, shows a bold green "DONE" for one second,
        /// then puts them back. When closeAfter is set it runs preCloseAction, sets DialogResult to
        /// true where allowed, and closes.
        /// </summary>
        private async System.Threading.Tasks.Task FlashDoneAsync(Button btn, bool closeAfter = false, Action? preCloseAction = null)
        {
            // Backup
            var oldContent = btn.Content;
            var oldWeight = btn.FontWeight;
            var oldBrush = btn.Foreground;

            // DONE appearance
            btn.Content = "DONE";
            btn.FontWeight = FontWeights.Bold;
            btn.Foreground = System.Windows.Media.Brushes.Green;

            // The await resumes on the UI thread, so the restore and Close below may touch the
            // controls.
            await System.Threading.Tasks.Task.Delay(1000);

            // Restore
            btn.Content = oldContent;
            btn.FontWeight = oldWeight;
            btn.Foreground = oldBrush;

            if (closeAfter)
            {
                // optional action before Close (e.g., Let caller know apply/assign, etc.)
                preCloseAction?.Invoke();
                // Any earlier DialogResult is overwritten here when the window is still open as a
                // modal dialog.
                SetDialogResultSafe(true);
                Close();
            }
        }
        private async void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            SelectedAction = SearchPreviewAction.None;
            // Under ShowDialog, setting DialogResult closes the window at once, so the caller gets
            // false with SelectedAction None. When the window isn't modal the exception is
            // ignored, and the window closes after the flash.
            SetDialogResultSafe(false);

            await FlashDoneAsync(BtnClose, closeAfter: true);
        }        
    }
}
