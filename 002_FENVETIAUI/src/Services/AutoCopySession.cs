        /*
         * Gathers text from successive clipboard changes into an ordered list while a session
         * runs, and joins the list into one string when it stops. Each change is queued to the
         * dispatcher and read as RTF, HTML or plain text. The text is then normalized, optionally
         * split into lines, filtered by length, quick repeats, duplicates and size limits, and
         * stored at the end or the front. The clipboard is cleared after each read so copying the
         * same text again still raises a change, and a short suppression window keeps the
         * session's own writes from being read back.
         */
        using System;
        using System.Collections.Generic;
        using System.Linq;
        using System.Text;
        using System.Text.RegularExpressions;
        using System.Threading.Tasks;
        using System.Windows;
        using System.Windows.Controls;
        using System.Windows.Documents;
        using System.Windows.Threading;
        using FENVETIA.Core;
        using FENVETIA.Core.ClipboardMonitor;

namespace FENVETIA.UI.Services
{
    /// <summary>
    /// Temporarily listens to the clipboard to accumulate many copies (like "Super Copy Paste").
    /// Each change of the system clipboard is read (RTF, HTML or plain text) and added to the session;
    /// the clipboard is then cleared so the next copy raises another change.
    /// End result can be copied once as a single combined text.
    /// </summary>
    public sealed class AutoCopySession : IDisposable
    {
        /// <summary>
        /// Raises ClipboardChanged on clipboard changes; OnClipboardChanged acts on them only while
        /// a session is active and not disposing.
        /// </summary>
        private readonly ClipboardMonitorService _monitor;
        private readonly Dispatcher _dispatcher;

        // Configuration
        private bool _splitMultiline;
        /// <summary>
        /// When dedup is on, _dedupSet holds every stored item, so an exact ordinal repeat anywhere
        /// in the session is dropped.
        /// </summary>
        private bool _dedup;
        private int _minLen;
        private DelimKind _delimKind;
        public enum DelimKind { Tab, CommaCsv, Space, NewLine, Custom }
        private bool _append = true;                 // append vs newest-first
        private string _customDelim = "\t";

        // Limits (could come from Config; keep conservative defaults)
        private const int MAX_ITEMS_DEFAULT = 500;
        private int _maxItems = MAX_ITEMS_DEFAULT;
        private const int MAX_TEXT_BYTES_DEFAULT = 1_000_000; // ~1 MB overall cap
        private int _maxBytes = MAX_TEXT_BYTES_DEFAULT;
        private int _totalChars;

        // Session state
        private bool _active;
        private readonly List<string> _buffer = new(256);
        private readonly HashSet<string> _dedupSet = new(StringComparer.Ordinal);
        /// <summary>
        /// The last piece handled and when, used to drop the same piece arriving again within 200
        /// ms.
        /// </summary>
        private string? _lastCaptured;
        private DateTime _lastCaptureUtc;
        private bool _disposing;

        // Events for UI
        public event Action<bool>? ActiveChanged;
        public event Action<int, int, string[], string?>? StatsChanged; // count, totalChars, lastCopies(3), toast

        // Clipboard suppression to avoid capturing our own writes
        private DateTime _suppressUntilUtc = DateTime.MinValue;

        public AutoCopySession(Dispatcher dispatcher)
        {
            _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
            _monitor = new ClipboardMonitorService(suppressInitially: false);
            _monitor.ClipboardChanged += OnClipboardChanged;
        }

        public void Configure(bool append, bool splitMultiline, bool dedup, int minLen, DelimKind delim, string? customDelimiter, int maxItems = MAX_ITEMS_DEFAULT, int maxBytes = MAX_TEXT_BYTES_DEFAULT)
        {
            _append = append;
            _splitMultiline = splitMultiline;
            _dedup = dedup;
            // Bounds are clamped: a negative minimum length becomes 0, maxItems below 1 becomes 1,
            // and maxBytes below 1024 becomes 1024, so passing 500 gives a cap of 1024.
            _minLen = Math.Max(0, minLen);
            _delimKind = delim;
            _customDelim = ResolveCustom(customDelimiter);
            _maxItems = Math.Max(1, maxItems);
            _maxBytes = Math.Max(1024, maxBytes);
        }

        public bool IsActive => _active;

        public void Start()
        {
            if (_active) return;
            ClearState();
            _active = true;
            ActiveChanged?.Invoke(true);
            RaiseStats("Auto‑copy: session started");
        }

        /// Stops and returns result (aggregate). Caller decides about putting it on the clipboard.
        public string Stop(out string aggregate)
        {
            if (!_active) { aggregate = string.Empty; return "No active session."; }
            _active = false;
            ActiveChanged?.Invoke(false);

            aggregate = JoinAggregate();
            // Opens the suppression window before writing, so the change caused by SetText is
            // dropped by OnClipboardChanged.
            SuppressFor(300);
            try { System.Windows.Clipboard.SetText(aggregate ?? string.Empty); } catch { /* ignore */ }

            RaiseStats("Aggregate copied to clipboard");
            return "OK";
        }

        public void UndoLast()
        {
            if (_buffer.Count == 0) return;
            string rmv;
            // When appending, the newest item is at the end; when newest-first, it is at the
            // front. That end is the one removed.
            if (_append) { rmv = _buffer[^1]; _buffer.RemoveAt(_buffer.Count - 1); }
            else { rmv = _buffer[0]; _buffer.RemoveAt(0); }
            _totalChars = Math.Max(0, _totalChars - rmv.Length);
            if (_dedup) _dedupSet.Remove(rmv);
            RaiseStats("Undid last item");
        }

        public void Reverse()
        {
            _buffer.Reverse();
            RaiseStats("Reversed order");
        }

        public void Dispose()
        {
            _disposing = true;
            try { _monitor.ClipboardChanged -= OnClipboardChanged; } catch { /* ignore cleanup failures */ }
            try { _monitor.Dispose(); } catch { /* ignore cleanup failures */ }
        }

        // ==== Internal ====

        private void OnClipboardChanged(object? s, EventArgs e)
        {
            if (!_active || _disposing) return;
            if (DateTime.UtcNow <= _suppressUntilUtc) return; // writing aggregate

            // The handler returns at once; the read is queued on the dispatcher at Background
            // priority, and the returned operation is discarded rather than awaited.
            _ = _dispatcher.InvokeAsync(async () =>
            {
                await Task.Delay(100); // allow offscreen formats to surface
                TryCaptureFromClipboard();
            }, DispatcherPriority.Background);
        }

        private void TryCaptureFromClipboard()
        {
            // Prefer RTF → HTML → Text
            var text = ExtractPlainText(out var nonText);
            // Null means nothing readable. Only file lists and images produce a toast, while read
            // errors and other formats are skipped silently.
            if (text == null)
            {
                if (nonText) RaiseStats("Skipped non-text item");
                return;
            }

            var normalized = Normalize(text);
            // A blank or too-short copy returns here, before the clipboard is cleared and before
            // stats are raised.
            if (string.IsNullOrWhiteSpace(normalized) || normalized.Length < _minLen) return;

            List<string> pieces = _splitMultiline ? SplitLines(normalized) : new() { normalized };

            foreach (var piece in pieces)
            {
                if (string.IsNullOrWhiteSpace(piece) || piece.Length < _minLen) continue;

                // Basic debounce of rapid repeats
                var now = DateTime.UtcNow;
                // Example: copying abc at 0 ms and again at 150 ms keeps only the first; a third
                // copy at 250 ms passes this check, since it is compared with the 0 ms capture.
                if (string.Equals(piece, _lastCaptured, StringComparison.Ordinal) &&
                    (now - _lastCaptureUtc).TotalMilliseconds <= 200) continue;

                // Recorded before the limit and duplicate checks, so a piece dropped by those
                // still arms the repeat check.
                _lastCaptured = piece;
                _lastCaptureUtc = now;

                // Reaching either limit ends the loop, so the remaining lines of this copy are
                // dropped as well.
                if (_buffer.Count >= _maxItems || _totalChars + piece.Length > _maxBytes)
                {
                    RaiseStats("Reached session limits");
                    break;
                }

                if (_dedup && _dedupSet.Contains(piece)) continue;

                if (_append) _buffer.Add(piece);
                else _buffer.Insert(0, piece);

                _totalChars += piece.Length;
                if (_dedup) _dedupSet.Add(piece);
            }

            // Clear system clipboard so the next Ctrl+C triggers another change event
            SuppressFor(300);
            // Clearing raises another change; the 300 ms window opened just above makes
            // OnClipboardChanged drop it.
            try { System.Windows.Clipboard.Clear(); } catch { /* ignore */ }

            RaiseStats();
        }

        private string Normalize(string s)
        {
            var t = s.Trim();
            // Without splitting, the text is folded onto one line. An a, a CRLF, two spaces and b
            // become a, three spaces and b after the first replace, then "a b" after the second.
            if (!_splitMultiline)
            {
                t = Regex.Replace(t, @"\r\n|\r|\n", " ");
                t = Regex.Replace(t, @"[ \t]+", " ");
            }
            return t;
        }

        private static List<string> SplitLines(string s)
        {
            // Only CRLF is unified; a lone carriage return stays inside its line, and each line is
            // trimmed so whitespace-only lines drop out.
            return s
                .Replace("\r\n", "\n")
                .Split('\n', StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim())
                .Where(x => x.Length > 0)
                .ToList();
        }

        private string JoinAggregate()
        {
            // Quotes a field holding a comma, quote or line break and doubles inner quotes, so say
            // "hi", ok becomes "say ""hi"", ok".
            string esc(string f)
            {
                if (f.Contains(',') || f.Contains('"') || f.Contains('\r') || f.Contains('\n'))
                    return '"' + f.Replace("\"", "\"\"") + '"';
                return f;
            }
            var delim = _delimKind switch
            {
                DelimKind.Tab => "\t",
                DelimKind.Space => " ",
                DelimKind.NewLine => "\r\n",
                DelimKind.CommaCsv => ",",
                DelimKind.Custom => _customDelim,
                _ => "\t"
            };

            if (_delimKind == DelimKind.CommaCsv)
                return string.Join(delim, _buffer.Select(esc));
            return string.Join(delim, _buffer);
        }

        private string ResolveCustom(string? raw)
        {
            var s = raw ?? "";
            // Turns the two-character sequences backslash-t, backslash-n and backslash-r into tab,
            // line feed and carriage return. Null gives an empty delimiter, so Custom then joins
            // items with nothing between them.
            s = s.Replace("\\t", "\t").Replace("\\n", "\n").Replace("\\r", "\r");
            return s;
        }

        private void ClearState()
        {
            _buffer.Clear();
            _dedupSet.Clear();
            _totalChars = 0;
            _lastCaptured = null;
        }

        private void SuppressFor(int ms) => _suppressUntilUtc = DateTime.UtcNow.AddMilliseconds(ms);

        private void RaiseStats(string? toast = null)
        {
            // Filled from the right with the buffer's last three items; with two items a and b the
            // array is null, a, b.
            var last = new string[3];
            if (_buffer.Count >= 1) last[^1] = _buffer[^1];
            if (_buffer.Count >= 2) last[^2] = _buffer[^2];
            if (_buffer.Count >= 3) last[^3] = _buffer[^3];
            StatsChanged?.Invoke(_buffer.Count, _totalChars, last, toast);
        }

        private string? ExtractPlainText(out bool nonText)
        {
            nonText = false;
            try
            {
                // The first format present wins, in the order RTF, HTML, plain text, so formatted
                // copies are reduced to their text.
                if (System.Windows.Clipboard.ContainsText(System.Windows.TextDataFormat.Rtf))
                    return RtfToText(System.Windows.Clipboard.GetText(System.Windows.TextDataFormat.Rtf) ?? "");

                if (System.Windows.Clipboard.ContainsText(System.Windows.TextDataFormat.Html))
                    return HtmlToText(System.Windows.Clipboard.GetText(System.Windows.TextDataFormat.Html) ?? "");

                if (System.Windows.Clipboard.ContainsText())
                    return System.Windows.Clipboard.GetText() ?? "";

                if (System.Windows.Clipboard.ContainsFileDropList() || System.Windows.Clipboard.ContainsImage())
                {
                    nonText = true;
                    return null;
                }
            }
            catch { /* ignore transient clipboard errors */ }
            return null;
        }

        private static string RtfToText(string rtf)
        {
            try
            {
                var rich = new System.Windows.Controls.RichTextBox();
                var range = new TextRange(rich.Document.ContentStart, rich.Document.ContentEnd);
                using var ms = new System.IO.MemoryStream(Encoding.UTF8.GetBytes(rtf ?? ""));
                range.Load(ms, System.Windows.DataFormats.Rtf);
                return range.Text ?? "";
            }
            catch { return ""; }
        }

        private static string HtmlToText(string html)
        {
            // Clipboard HTML begins with a text header before the markup. Starting at the first
            // <html drops it, and without one the whole string is kept.
            var idx = html.IndexOf("<html", StringComparison.OrdinalIgnoreCase);
            if (idx >= 0) html = html.Substring(idx);
            html = Regex.Replace(html, @"<script[^>]*>[\s\S]*?</script>", "", RegexOptions.IgnoreCase);
            html = Regex.Replace(html, @"<style[^>]*>[\s\S]*?</style>", "", RegexOptions.IgnoreCase);
            // Tags become spaces so words in neighbouring elements stay apart; the final
            // whitespace collapse removes the extras.
            html = Regex.Replace(html, @"<[^>]+>", " ");
            // Entities are decoded only after the tags are gone, so an encoded &lt; cannot be
            // mistaken for a tag.
            html = System.Net.WebUtility.HtmlDecode(html);
            html = Regex.Replace(html, @"\s+", " ").Trim();
            return html;
        }
    }
}
