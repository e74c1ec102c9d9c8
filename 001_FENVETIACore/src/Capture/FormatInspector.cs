/*
 * Reads the WPF clipboard and turns the first supported content into a ClipboardPayload of raw
 * bytes, a lowercase format string such as "png" and an upper-case name such as "PNG". GetPayload
 * calls GetPayloadOnce in a loop, retrying only exceptions that IsClipboardBusy recognises, with
 * growing sleeps until about three seconds have passed. GetPayloadOnce tests formats in a fixed
 * priority and returns on the first match, so content offered as both RTF and text is stored as
 * RTF, and it returns null when nothing matches. TrimRtf cuts clipboard RTF down to its first
 * balanced group. WPF clipboard calls must run on an STA thread, which the retry sleeps block.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Text;
using System.Diagnostics;
using System.Threading;
using System.Linq;
using System.Text.Json;
using FENVETIA.Core.Utils;
using FENVETIA.Core.Security;
using FENVETIA.Core.Storage.Sqlite;
using FENVETIA.Core;

namespace FENVETIA.Core.Capture
{
    public class FormatInspector
    {
        /// <summary>
        /// Returns the text from the first "{\rtf" to its matching closing brace, after cutting
        /// everything from the first NUL on. Example: "x{\rtf1 {\b a}}\0junk" is cut at the NUL to
        /// "x{\rtf1 {\b a}}", then the scan counts depth 1, 2, 1, 0 and returns "{\rtf1 {\b a}}",
        /// dropping the leading "x". Null gives an empty string. Text with no "{\rtf", text
        /// containing "\bin", and text whose braces never balance come back with only the NUL cut
        /// applied.
        /// </summary>
        public static string TrimRtf(string rtf)
        {
            if (string.IsNullOrEmpty(rtf))
                return rtf ?? string.Empty;

            // Clipboard RTF frequently has a trailing '\0' and junk after the group.
            int nul = rtf.IndexOf('\0');
            if (nul >= 0)
                rtf = rtf.Substring(0, nul);

            int start = rtf.IndexOf("{\\rtf", StringComparison.Ordinal);
            if (start < 0)
                return rtf;

            // Binary data may hold unbalanced braces; leave such RTF untouched.
            if (rtf.IndexOf("\\bin", StringComparison.Ordinal) >= 0)
                return rtf;

            // Keep only the first complete RTF group.
            int depth = 0;
            for (int i = start; i < rtf.Length; i++)
            {
                char c = rtf[i];
                // A backslash skips the character after it, so "\{", "\}" and an escaped backslash
                // never change the depth. A backslash as the last character simply ends the loop.
                if (c == '\\')
                {
                    i++;
                    continue;
                }
                if (c == '{')
                    depth++;
                else if (c == '}')
                {
                    depth--;
                    if (depth == 0)
                        return rtf.Substring(start, i - start + 1);
                }
            }

            return rtf;
        }

        /// <summary>
        /// A retry happens only while IsClipboardBusy accepts the exception and less than 3000 ms
        /// have passed at the moment it is thrown. Any other exception, or a busy one after that
        /// window, propagates to the caller. Because the check runs at throw time, the last attempt
        /// can start just before 3000 ms and finish later.
        /// </summary>
        public ClipboardPayload GetPayload()
        {
            // The clipboard is a shared resource; another app can hold it open for a few ms.
            // Retry transient errors within a bounded window instead of failing.
            var sw = Stopwatch.StartNew();
            int attempt = 1;
            while (true)
            {
                try
                {
                    return GetPayloadOnce();
                }
                catch (Exception ex) when (IsClipboardBusy(ex) && sw.ElapsedMilliseconds < 3000)
                {
                    Logger.Log($"FormatInspector.GetPayload: clipboard busy (attempt {attempt}, {sw.ElapsedMilliseconds} ms) - {ex.Message}");
                    // The back-off grows by 60 ms per attempt and is capped at 250 ms, so the
                    // waits run 60, 120, 180, 240 ms and then 250 ms for every later attempt.
                    Thread.Sleep(Math.Min(60 * attempt, 250));
                    attempt++;
                }
            }
        }

        /// <summary>
        /// Walks the exception and each inner exception, so a clipboard COM error wrapped in
        /// another exception still counts as busy. A null argument returns false. HResult is
        /// reinterpreted as unsigned so it can be compared with the hexadecimal literals, which
        /// exceed the range of int.
        /// </summary>
        public static bool IsClipboardBusy(Exception ex)
        {
            for (Exception e = ex; e != null; e = e.InnerException)
            {
                uint hr = unchecked((uint)e.HResult);
                // CLIPBRD_E_CANT_OPEN, CLIPBRD_E_CANT_EMPTY, CLIPBRD_E_CANT_SET, CLIPBRD_E_CANT_CLOSE
                if (hr == 0x800401D0 || hr == 0x800401D1 || hr == 0x800401D2 || hr == 0x800401D4)
                    return true;
            }
            return false;
        }

        private ClipboardPayload GetPayloadOnce()
        {
            Logger.Log("FormatInspector.GetPayload: Checking clipboard content");
            
            // Check in priority order: RTF > HTML > SVG > text (SVG, URL, WAV path, TXT) > files > image > PDF > audio
            
            if (Clipboard.ContainsData(DataFormats.Rtf))
            {
                var data = TrimRtf((string)Clipboard.GetData(DataFormats.Rtf) ?? string.Empty);
                var bytes = Encoding.UTF8.GetBytes(data);
                Logger.Log($"FormatInspector.GetPayload: Detected format=RTF, bytes={bytes.Length}");
                return new ClipboardPayload(bytes, "rtf", "RTF");
            }
            
            if (Clipboard.ContainsData(DataFormats.Html))
            {
                var data = (string)Clipboard.GetData(DataFormats.Html) ?? string.Empty;
                var bytes = Encoding.UTF8.GetBytes(data);
                Logger.Log($"FormatInspector.GetPayload: Detected format=HTML, bytes={bytes.Length}");
                return new ClipboardPayload(bytes, "html", "HTML");
            }

            // SVG can arrive as text or as an explicit registered format.
            // Try registered SVG formats first (preserves original bytes).
            foreach (var svgFormat in new[] { "image/svg+xml", "image/x-inkscape-svg", "SVG Image" })
            {
                try
                {
                    // Each registered name is probed inside its own try. A failure on one name,
                    // busy errors included, is logged and the next name is tried rather than
                    // retried. A MemoryStream yields its whole buffer and a string is UTF-8
                    // encoded. Any other type, or an empty result, moves on to the next name.
                    if (!Clipboard.ContainsData(svgFormat)) continue;
                    var raw = Clipboard.GetData(svgFormat);
                    byte[]? svgBytes = raw switch
                    {
                        MemoryStream ms => ms.ToArray(),
                        byte[] arr      => arr,
                        string s        => Encoding.UTF8.GetBytes(s),
                        _               => null
                    };
                    if (svgBytes != null && svgBytes.Length > 0)
                    {
                        Logger.Log($"FormatInspector.GetPayload: Detected format=SVG via registered format '{svgFormat}', bytes={svgBytes.Length}");
                        return new ClipboardPayload(svgBytes, "svg", "SVG");
                    }
                }
                catch (Exception svgEx)
                {
                    Logger.Log($"FormatInspector.GetPayload: registered SVG check '{svgFormat}' failed - {svgEx.Message}");
                }
            }
            
            // Check for any text-based format (SVG, URL, TXT, WAV path)
            if (Clipboard.ContainsText())
            {
                var textContent = Clipboard.GetText();
                
                // Check if it's SVG (XML starting with <svg or containing <svg)
                var trimmedText = textContent.TrimStart();
                // Leading whitespace is ignored only for the prefix test. Text starting with
                // "<?xml" qualifies only if "<svg" appears somewhere in it, and the stored bytes
                // come from the untrimmed text.
                if (trimmedText.StartsWith("<svg", StringComparison.OrdinalIgnoreCase) ||
                    (trimmedText.StartsWith("<?xml", StringComparison.OrdinalIgnoreCase) &&
                     textContent.IndexOf("<svg", StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    var bytes = Encoding.UTF8.GetBytes(textContent);
                    Logger.Log($"FormatInspector.GetPayload: Detected format=SVG, bytes={bytes.Length}");
                    return new ClipboardPayload(bytes, "svg", "SVG");
                }
                
                // Check if it's a URL or URL collection (one or more absolute URLs)
                var lines = textContent.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
                var urlCount = lines.Count(line => 
                {
                    // Each line is judged by its last field: the last tab-separated field if the
                    // line has a tab, otherwise the last space-separated word. So a title followed
                    // by a space and an absolute URL counts as a URL line.
                    var trimmedLine = line.Contains('\t') ? line.Split('\t').Last().Trim() : line.Trim().Split(' ', '\t').Last().Trim();
                    return Uri.IsWellFormedUriString(trimmedLine, UriKind.Absolute);
                });
                
                // The required URL count is lines × 8 / 10 rounded down, but never below one: 1
                // line needs 1, 3 lines need 2, 5 need 4, and 10 need 8. Whitespace-only lines
                // survive RemoveEmptyEntries and count toward the total, while empty text gives no
                // lines and falls through.
                if (lines.Length >= 1 && urlCount >= Math.Max(1, lines.Length * 8 / 10))
                {
                    var bytes = Encoding.UTF8.GetBytes(textContent);
                    Logger.Log($"FormatInspector.GetPayload: Detected format=URL, bytes={bytes.Length}");
                    var preview = $"URL Collection ({urlCount} links)";
                    return new ClipboardPayload(bytes, "urlgroup", "URL", preview, $"Contains {urlCount} URLs");
                }
                
                // Check if it's a WAV file path
                if (!string.IsNullOrWhiteSpace(textContent) && 
                    System.IO.File.Exists(textContent) &&
                    string.Equals(Path.GetExtension(textContent), ".wav", StringComparison.OrdinalIgnoreCase))
                {
                    // The whole text must be the path of an existing .wav file, so anything around
                    // the path, such as a trailing newline, makes File.Exists return false. A
                    // failed read is logged and the text is stored as TXT instead.
                    try
                    {
                        var wavBytes = MediaVault.ReadAllBytes(textContent);
                        Logger.Log($"FormatInspector.GetPayload: Detected WAV path in text, bytes={wavBytes.Length}");
                        return new ClipboardPayload(wavBytes, "wav", "WAV");
                    }
                    catch (Exception wavEx)
                    {
                        Logger.Log($"FormatInspector.GetPayload: WAV path read failed - {wavEx.Message}");
                    }
                }
                
                // Every remaining text ends here, so whenever text is on the clipboard the
                // file-list, image, PDF and audio checks below are never reached.
                var txtBytes = Encoding.UTF8.GetBytes(textContent);
                Logger.Log($"FormatInspector.GetPayload: Detected format=TXT, bytes={txtBytes.Length}");
                return new ClipboardPayload(txtBytes, "txt", "TXT");
            }

            // File drop list (files copied from a file manager)
            if (Clipboard.ContainsFileDropList())
            {
                var files = Clipboard.GetFileDropList();
                if (files != null && files.Count > 0)
                {
                    // Single-file: detect type by extension and pass Path for media types
                    if (files.Count == 1)
                    {
                        var singleFile = files[0];
                        var ext = (Path.GetExtension(singleFile) ?? "").ToLowerInvariant();
                        // WAV and MP3 both pass "WAV" as the name, with "wav" or "mp3" as the
                        // format string, and pass only the file name rather than the full path. A
                        // failed read drops to the extension switch below, which has no audio
                        // entry, so the file ends up as a one-item collection.
                        if (ext == ".wav" || ext == ".mp3")
                        {
                            try
                            {
                                var audioBytes = MediaVault.ReadAllBytes(singleFile);
                                var singleAudioFmt = ext.TrimStart('.'); // "wav" or "mp3"
                                Logger.Log($"FormatInspector.GetPayload: Detected single {singleAudioFmt.ToUpper()} file, bytes={audioBytes.Length}");
                                return new ClipboardPayload(audioBytes, singleAudioFmt, "WAV",
                                    Path.GetFileName(singleFile));
                            }
                            catch (Exception fdEx)
                            {
                                Logger.Log($"FormatInspector.GetPayload: audio read failed - {fdEx.Message}");
                            }
                        }

                        // The extension was lowercased, so ".PNG" matches. The format string is
                        // the extension without its dot, so ".jpg" gives "jpg" and ".jpeg" gives
                        // "jpeg", both named JPEG.
                        var singleFmt = ext switch
                        {
                            ".svg"         => "SVG",
                            ".pdf"         => "PDF",
                            ".png"         => "PNG",
                            ".bmp"         => "BMP",
                            ".jpg"         => "JPEG",
                            ".jpeg"        => "JPEG",
                            ".gif"         => "GIF",
                            ".mid" or ".midi" => "MIDI",
                            _              => null
                        };
                        if (singleFmt != null)
                        {
                            try
                            {
                                var fileBytes = MediaVault.ReadAllBytes(singleFile);
                                var fileFmt   = ext.TrimStart('.');
                                Logger.Log($"FormatInspector.GetPayload: Detected single {singleFmt} file, bytes={fileBytes.Length}");
                                return new ClipboardPayload(fileBytes, fileFmt, singleFmt,
                                    Path.GetFileName(singleFile), "", singleFile);
                            }
                            catch (Exception sfEx)
                            {
                                Logger.Log($"FormatInspector.GetPayload: {singleFmt} file read failed - {sfEx.Message}");
                            }
                        }
                    }

                    // This is reached for several files, and also for a single file with an
                    // unmapped extension or a failed read. Only the first 25 paths are serialised
                    // to a JSON array, so with 30 files the rest are dropped and the preview reads
                    // "File Collection (25 files)".
                    var filePaths = files.Cast<string>().Take(25).ToArray(); // Limit to 25 files
                    var collection = JsonSerializer.Serialize(filePaths);
                    var collBytes = Encoding.UTF8.GetBytes(collection);
                    
                    var preview = $"File Collection ({filePaths.Length} files)";
                    // Up to five file names are listed in full. Beyond that, the first three are
                    // named and the rest counted, so 8 files end with "+5 more".
                    var description = filePaths.Length <= 5 
                        ? string.Join(", ", filePaths.Select(Path.GetFileName))
                        : $"{string.Join(", ", filePaths.Take(3).Select(Path.GetFileName))}, . +{filePaths.Length - 3} more";
                    
                    Logger.Log($"FormatInspector.GetPayload: Detected format=FILECOLLECTION, bytes={collBytes.Length}");
                    return new ClipboardPayload(collBytes, "filecoll", "FILECOLLECTION", preview, description);
                }
            }
            
            

            // Image (bitmap)
            if (Clipboard.ContainsImage())
            {
                var image = Clipboard.GetImage();
                if (image != null)
                {
                    var converted = new System.Windows.Media.Imaging.FormatConvertedBitmap(image, System.Windows.Media.PixelFormats.Bgr32, null, 0);
                    // Bgr32 uses four bytes per pixel, so the stride is the width × 4. For
                    // example, a 100 × 50 image needs a 400-byte stride and a 20,000-byte buffer.
                    var stride = converted.PixelWidth * 4;
                    var pixels = new byte[stride * converted.PixelHeight];
                    converted.CopyPixels(pixels, stride, 0);
                    // The fourth byte of each Bgr32 pixel is unused padding. Setting offsets 3, 7,
                    // 11 and so on to 255 keeps any leftover values from the source out of the
                    // bitmap handed to the encoder.
                    for (int o = 3; o < pixels.Length; o += 4)
                    {
                        pixels[o] = 255;
                    }
                    var opaque = new System.Windows.Media.Imaging.WriteableBitmap(converted.PixelWidth, converted.PixelHeight, 96, 96, System.Windows.Media.PixelFormats.Bgr32, null);
                    opaque.WritePixels(new System.Windows.Int32Rect(0, 0, converted.PixelWidth, converted.PixelHeight), pixels, stride, 0);

                    using var stream = new MemoryStream();
                    var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
                    encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(opaque));
                    encoder.Save(stream);
                    var bytes = stream.ToArray();
                    Logger.Log($"FormatInspector.GetPayload: Detected format=PNG, bytes={bytes.Length}");
                    return new ClipboardPayload(bytes, "png", "PNG");
                }
            }

            // PDF (raw PDF data on the clipboard)
            if (Clipboard.ContainsData("Portable Document Format"))
            {
                var pdfData = Clipboard.GetData("Portable Document Format");
                // Only a MemoryStream is accepted; any other object under this format falls
                // through to the audio check.
                if (pdfData is MemoryStream ms)
                {
                    var bytes = ms.ToArray();
                    Logger.Log($"FormatInspector.GetPayload: Detected format=PDF, bytes={bytes.Length}");
                    return new ClipboardPayload(bytes, "pdf", "PDF");
                }
            }

            // Audio (WAV stream on the clipboard)
            if (Clipboard.ContainsAudio())
            {
                using var ms = new MemoryStream();
                var stream = Clipboard.GetAudioStream();
                // A null audio stream is skipped by the null-conditional copy. An empty stream
                // leaves nothing to store, so the method goes on to return null.
                stream?.CopyTo(ms);
                if (ms.Length > 0)
                {
                    var bytes = ms.ToArray();
                    Logger.Log($"FormatInspector.GetPayload: Detected format=WAV, bytes={bytes.Length}");
                    return new ClipboardPayload(bytes, "wav", "WAV");
                }
            }

            Logger.Log("FormatInspector.GetPayload: No supported format found");
            return null;
        }
    }
}
