using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Xps.Packaging;
using FENVETIA.Core.Utils;

namespace FENVETIA.UI.Preview
{
    /// <summary>Text transforms: case, sort, trim, remove blanks and duplicates. Sorting, trimming and removal
    /// work on whole lines so multi-line selections behave.</summary>
    public static class TextTransforms
    {
        public static readonly CultureInfo GB = CultureInfo.GetCultureInfo("en-GB");

        public static string Upper(string s) => s.ToUpper(GB);
        public static string Lower(string s) => s.ToLower(GB);

        /// <summary>UPPER↔lower swap (Word's "Toggle Case").</summary>
        public static string Toggle(string s)
        {
            var sb = new StringBuilder(s.Length);
            // Works on single chars, so the result always has the same length as the input.
            foreach (var ch in s) sb.Append(char.IsUpper(ch) ? char.ToLower(ch, GB) : char.IsLower(ch) ? char.ToUpper(ch, GB) : ch);
            return sb.ToString();
        }

        /// <summary>Capitalise the first letter of every word.</summary>
        public static string Title(string s)
        {
            var sb = new StringBuilder(s.Length);
            bool word = true;
            foreach (var ch in s)
            {
                if (char.IsLetter(ch)) { sb.Append(word ? char.ToUpper(ch, GB) : char.ToLower(ch, GB)); word = false; continue; }
                sb.Append(ch);
                // Letters after an apostrophe or a digit stay lower, so "it's 3rd" becomes "It's
                // 3rd".
                word = ch != '\'' && ch != '’' && !char.IsDigit(ch); // apostrophes continue a word
            }
            return sb.ToString();
        }

        /// <summary>First letter of every sentence upper, the rest lower.</summary>
        public static string Sentence(string s)
        {
            var sb = new StringBuilder(s.Length);
            bool next = true;
            foreach (var ch in s)
            {
                if (char.IsLetter(ch)) { sb.Append(next ? char.ToUpper(ch, GB) : char.ToLower(ch, GB)); next = false; continue; }
                sb.Append(ch);
                // Only letters clear the flag, so spaces after the full stop do not stop the next
                // letter being capitalised.
                if (ch == '.' || ch == '!' || ch == '?' || ch == '\n' || ch == '\r') next = true;
            }
            return sb.ToString();
        }

        /// <summary>The line ending to reassemble with: CRLF, unless the text uses lone LF line endings, which then
        /// stay LF so the edit keeps the text's own line endings.</summary>
        public static string NewLineOf(string s) => s.Contains("\r\n") ? "\r\n" : s.Contains('\n') ? "\n" : "\r\n";

        /// <summary>
        /// The trailing line break is split off and remembered, so "b\na\n" sorts to "a\nb\n"
        /// instead of moving an empty line to the top.
        /// </summary>
        private static (List<string> lines, string nl, bool end) Split(string s)
        {
            // Mixed endings collapse to one style: "a\nb\r\nc" comes back with CRLF throughout,
            // and a lone CR is read as a break but never written.
            string nl = NewLineOf(s);
            string t = s.Replace("\r\n", "\n").Replace('\r', '\n');
            bool end = t.EndsWith("\n");
            if (end) t = t.Substring(0, t.Length - 1);
            return (t.Split('\n').ToList(), nl, end);
        }

        private static string Join(List<string> lines, string nl, bool end) => string.Join(nl, lines) + (end ? nl : "");

        public static string SortAZ(string s) { var (l, nl, e) = Split(s); l.Sort((a, b) => string.Compare(a, b, GB, CompareOptions.IgnoreCase)); return Join(l, nl, e); }
        public static string SortZA(string s) { var (l, nl, e) = Split(s); l.Sort((a, b) => -string.Compare(a, b, GB, CompareOptions.IgnoreCase)); return Join(l, nl, e); }

        /// <summary>Sort by numeric value at the line start, non-numbers after, ties keep order.</summary>
        public static string SortNumeric(string s)
        {
            var (l, nl, e) = Split(s);
            var rx = new Regex(@"^\s*([-+]?\d+(?:[.,]\d+)?)");
            var keyed = l.Select((x, i) =>
            {
                var m = rx.Match(x);
                // Comma and dot are both read as the decimal point, so "2,5 kg" sorts as 2.5
                // whatever the machine culture.
                double? num = m.Success && double.TryParse(m.Groups[1].Value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null;
                return (line: x, idx: i, num);
            })
            .OrderBy(t => t.num.HasValue ? 0 : 1).ThenBy(t => t.num ?? 0).ThenBy(t => t.num.HasValue ? "" : t.line, StringComparer.Create(GB, true)).ThenBy(t => t.idx)
            .Select(t => t.line).ToList();
            return Join(keyed, nl, e);
        }

        public static string Reverse(string s) { var (l, nl, e) = Split(s); l.Reverse(); return Join(l, nl, e); }
        public static string TrimLines(string s) { var (l, nl, e) = Split(s); return Join(l.Select(x => x.Trim()).ToList(), nl, e); }

        /// <summary>Drop exact duplicate lines, keep the first of each; blank lines are all kept.</summary>
        public static string RemoveDuplicates(string s)
        {
            var (l, nl, e) = Split(s);
            var seen = new HashSet<string>(StringComparer.Ordinal);
            // Blank lines short-circuit before seen.Add, so they are never recorded; comparison is
            // ordinal, so "a" and "a " both stay.
            return Join(l.Where(x => x.Trim().Length == 0 || seen.Add(x)).ToList(), nl, e);
        }

        /// <summary>Delete blank (empty or whitespace-only) lines.</summary>
        public static string RemoveEmpty(string s) { var (l, nl, e) = Split(s); return Join(l.Where(x => x.Trim().Length > 0).ToList(), nl, e); }

        /// <summary>Selection statistics for the status bar: words, chars (with spaces), chars without spaces, lines.</summary>
        public static (int words, int chars, int charsNoSpace, int lines) Count(string t)
        {
            int noSpace = 0, words = 0; bool inWord = false;
            foreach (char ch in t)
            {
                bool ws = char.IsWhiteSpace(ch);
                if (!ws) noSpace++;
                if (!ws && !inWord) words++;
                inWord = !ws;
            }
            // A CRLF counts as one break, and a trailing break adds an empty last line: "a\n"
            // counts 2 lines, "" counts 0.
            int lines = t.Length == 0 ? 0 : t.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n').Length;
            return (words, t.Length, noSpace, lines);
        }
    }

    /// <summary>
    /// Round-trip fidelity: state WPF's XAML flattens, so a saved-then-reopened document renders like the
    /// screen. This re-applies what XAML lacks, the line spacing from the RTF text rather than from a stored
    /// parallel list (which would drift out of step with the document).
    /// </summary>
    public static class RtfFidelity
    {
        public static void Restore(FlowDocument doc, string rtf)
        {
            // Each restore runs in its own try so a failure in one still lets the other run;
            // errors are logged, never thrown.
            try { RestoreBaselines(doc); } catch (Exception ex) { Logger.Log("[RtfFidelity] baselines: " + ex.Message); }
            try { RestoreLineSpacing(doc, rtf); } catch (Exception ex) { Logger.Log("[RtfFidelity] spacing: " + ex.Message); }
        }

        /// <summary>Sub/superscript: XAML keeps only Typography.Variants, which draws the script glyphs ON the
        /// baseline, so the baseline alignment is set again from the variants.</summary>
        private static void RestoreBaselines(FlowDocument doc)
        {
            foreach (var run in Runs(doc.Blocks))
            {
                var v = Typography.GetVariants(run);
                // Only written when different, so runs already aligned are not touched; runs with
                // other variants are left as they are.
                if (v == FontVariants.Subscript && run.BaselineAlignment != BaselineAlignment.Subscript)
                    run.BaselineAlignment = BaselineAlignment.Subscript;
                else if (v == FontVariants.Superscript && run.BaselineAlignment != BaselineAlignment.Superscript)
                    run.BaselineAlignment = BaselineAlignment.Superscript;
            }
        }

        /// <summary>Line spacing: XAML has no per-paragraph equivalent of the RTF \sl control word, so it is read back
        /// from the RTF text: the \par markers enumerate the paragraphs in document order and the \sl / \slmult values
        /// are tracked across braces, which is how RTF scopes them. \pard resets them; \bin data is skipped.
        /// </summary>
        public static List<(int twips, bool multiple)?> ParagraphSpacings(string rtf)
        {
            var spacings = new List<(int twips, bool multiple)?>();
            var stack = new Stack<(int? twips, bool multiple)>();
            var cur = ((int? twips, bool multiple))default;
            int i = 0, n = rtf.Length;
            while (i < n)
            {
                char c = rtf[i];
                // Formatting is scoped by groups: the state is saved at '{' and restored at '}',
                // and a '}' with nothing to restore falls back to no spacing.
                if (c == '{') { stack.Push(cur); i++; continue; }
                if (c == '}') { cur = stack.Count > 0 ? stack.Pop() : ((int? twips, bool multiple))default; i++; continue; }
                if (c != '\\') { i++; continue; }
                i++;
                if (i >= n) break;
                // Control symbols are skipped one character at a time; for \'hh the hex digits are
                // then read as plain text, which changes no tracked state.
                if (!char.IsLetter(rtf[i])) { i++; continue; }   // \{ \} \\ escapes
                int ks = i;
                while (i < n && char.IsLetter(rtf[i])) i++;
                string kw = rtf.Substring(ks, i - ks);
                int vs = i;
                if (i < n && (rtf[i] == '-' || char.IsDigit(rtf[i]))) { i++; while (i < n && char.IsDigit(rtf[i])) i++; }
                string val = rtf.Substring(vs, i - vs);
                if (i < n && rtf[i] == ' ') i++;                 // one delimiter space
                switch (kw)
                {
                    case "pard": cur = ((int?)null, false); break;                       // reset paragraph formatting
                    // \sl0 or an unreadable value means automatic spacing and is stored as null,
                    // so that paragraph is left alone.
                    case "sl": cur = (int.TryParse(val, out int v) && v != 0 ? v : (int?)null, cur.multiple); break;
                    // Only \slmult1 marks multiple-of-line spacing; any other value keeps the
                    // twips as a fixed height.
                    case "slmult": cur = (cur.twips, val == "1"); break;
                    // One entry per \par, null where no \sl is in force, so the list lines up with
                    // the paragraphs index for index.
                    case "par": spacings.Add(cur.twips.HasValue ? ((int twips, bool multiple)?)(cur.twips.Value, cur.multiple) : null); break;
                    case "bin":                              // skip raw bytes: they may contain braces or backslashes
                        // The byte count starts after the single delimiter space consumed above,
                        // and is clamped to the end of the text.
                        if (int.TryParse(val, out int bin) && bin > 0) i = Math.Min(n, i + bin);
                        break;
                }
            }
            return spacings;
        }

        private static void RestoreLineSpacing(FlowDocument doc, string rtf)
        {
            // Fast path only: "\sl" also matches \slmult, and the parser decides what is really
            // present.
            if (string.IsNullOrEmpty(rtf) || !rtf.Contains(@"\sl")) return;
            var spacings = ParagraphSpacings(rtf);
            var paras = Paragraphs(doc.Blocks, false).ToList();
            // Spacings are matched to paragraphs purely by position, so any difference in count
            // applies nothing rather than shifting every value onto the wrong paragraph.
            if (spacings.Count != paras.Count)               // the document changed under the reader: declining beats guessing
            {
                Logger.Log($"[RtfFidelity] line spacing not restored: {spacings.Count} \\par for {paras.Count} paragraphs");
                return;
            }
            int restored = 0;
            for (int i = 0; i < paras.Count; i++)
            {
                var spv = spacings[i];
                if (!spv.HasValue) continue;
                int twips = spv.Value.twips;
                bool multiple = spv.Value.multiple;
                // 240 twips is one line in RTF's multiple mode and 1.2 × FontSize stands in for a
                // single line's height, so \sl360\slmult1 at FontSize 16 gives 16 × 1.2 × 360 /
                // 240 = 28.8. Exact spacing converts twips to DIPs at 1440 / 96 = 15 per DIP, so
                // \sl-360 gives 24; the sign is dropped.
                double height = multiple
                    ? ((Paragraph)paras[i]).FontSize * 1.2 * Math.Abs(twips) / 240.0
                    : Math.Abs(twips) / 15.0;
                // Heights of half a DIP or less are treated as no spacing and left unset.
                if (height > 0.5) { paras[i].LineHeight = Math.Round(height, 2); restored++; }
            }
            if (restored > 0)
                Logger.Log($"[RtfFidelity] line spacing restored on {restored} paragraph(s)");
        }

        /// <summary>Paragraphs in document order, including list items and sections, but NOT cells inside tables.</summary>
        private static IEnumerable<Paragraph> Paragraphs(BlockCollection blocks, bool insideTable)
        {
            foreach (var b in blocks)
            {
                if (b is Paragraph p) { yield return p; continue; }
                if (b is List list)
                {
                    foreach (ListItem li in list.ListItems)
                        foreach (var q in Paragraphs(li.Blocks, insideTable)) yield return q;
                    continue;
                }
                if (b is Section sec)
                {
                    foreach (var q in Paragraphs(sec.Blocks, insideTable)) yield return q;
                    continue;
                }
            }
        }

        private static IEnumerable<Run> Runs(BlockCollection blocks)
        {
            foreach (var b in blocks)
            {
                if (b is Paragraph p) { foreach (var r in InlineRuns(p.Inlines)) yield return r; continue; }
                if (b is List list)
                {
                    foreach (ListItem li in list.ListItems)
                        foreach (var r in Runs(li.Blocks)) yield return r;
                    continue;
                }
                if (b is Section sec)
                {
                    foreach (var r in Runs(sec.Blocks)) yield return r;
                    continue;
                }
                if (b is Table t)                                  // table cells also hold text runs
                    foreach (TableRowGroup g in t.RowGroups)
                        foreach (TableRow row in g.Rows)
                            foreach (TableCell c in row.Cells)
                                foreach (var r in Runs(c.Blocks)) yield return r;
            }
        }

        private static IEnumerable<Run> InlineRuns(InlineCollection inlines)
        {
            foreach (var inl in inlines)
            {
                // Bold, Italic, Underline and Hyperlink derive from Span, so their text is reached
                // here; other inline kinds are skipped.
                if (inl is Run r) yield return r;
                else if (inl is Span s) foreach (var nested in InlineRuns(s.Inlines)) yield return nested;
            }
        }
    }

    /// <summary>Date/time inserts: rendered at call time so the list never shows a stale clock. Label and value are
    /// the same formatted text, except the ISO form whose label is marked as such.</summary>
    public static class DateTimeInserts
    {
        /// <summary>
        /// An iterator: the clock is read when enumeration starts, and each new enumeration reads
        /// it again.
        /// </summary>
        public static IEnumerable<(string label, string value)> Now()
        {
            var now = DateTime.Now;
            var gb = TextTransforms.GB; // date/time always in British form, regardless of the UI culture
            var formats = new[] { "dd/MM/yyyy", "dd/MM/yyyy HH:mm", "d MMMM yyyy", "dddd, d MMMM yyyy", "yyyy-MM-dd", "HH:mm", "HH:mm:ss" };
            foreach (var f in formats) { var v = now.ToString(f, gb); yield return (v, v); }
            // Invariant culture keeps the separators fixed; the value carries no time-zone offset.
            var iso = now.ToString("yyyy-MM-ddTHH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
            yield return (iso + "  (ISO 8601)", iso);
        }
    }

    /// <summary>Paints a soft highlight behind every find match, so the user sees WHERE the matches are, not only
    /// how many. One adorner per text box, repainted on resize and scroll; only matches on the visible lines are
    /// drawn. Zero matches means zero visual effect.</summary>
    internal sealed class MatchHighlightAdorner : Adorner
    {
        private readonly TextBox _tb;
        private List<(int start, int len)> _matches = new();   // indices into _tb.Text
        private static readonly Brush Fill = new SolidColorBrush(Color.FromArgb(0x66, 0xFF, 0xD5, 0x4F));
        private static readonly Pen Edge = new(new SolidColorBrush(Color.FromArgb(0xAA, 0xE0, 0xA0, 0x00)), 1);

        static MatchHighlightAdorner() { Fill.Freeze(); Edge.Freeze(); }
        public MatchHighlightAdorner(TextBox tb) : base(tb)
        {
            _tb = tb;
            // Clicks pass through to the text box underneath.
            IsHitTestVisible = false;
            _tb.SizeChanged += (_, _) => InvalidateVisual();
            // ScrollChanged is routed up from the text box's inner ScrollViewer, so it is caught
            // with AddHandler.
            _tb.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler((_, _) => InvalidateVisual()));
        }

        public int Count => _matches.Count;
        /// <summary>
        /// Keeps the caller's list itself; offsets must refer to the current _tb.Text and go stale
        /// after an edit.
        /// </summary>
        public void SetMatches(List<(int start, int len)> m) { _matches = m; InvalidateVisual(); }

        protected override void OnRender(DrawingContext dc)
        {
            if (_matches.Count == 0) return;
            try
            {
                int firstLine = _tb.GetFirstVisibleLineIndex();
                int lastLine = _tb.GetLastVisibleLineIndex();
                // -1 means no layout yet, so nothing is drawn.
                if (firstLine < 0) return;
                int viewStart = _tb.GetCharacterIndexFromLineIndex(firstLine);
                int viewEnd = (lastLine + 1 < _tb.LineCount) ? _tb.GetCharacterIndexFromLineIndex(lastLine + 1) : _tb.Text.Length;
                foreach (var (ms, ml) in _matches)
                {
                    if (ms + ml < viewStart || ms > viewEnd) continue;
                    // A match wrapping onto several visual lines is painted as one rectangle per visual line.
                    int i = ms, end = ms + ml;
                    while (i < end)
                    {
                        int line = _tb.GetLineIndexFromCharacterIndex(i);
                        int lineEnd = (line + 1 < _tb.LineCount) ? _tb.GetCharacterIndexFromLineIndex(line + 1) : _tb.Text.Length;
                        int segEnd = Math.Min(end, lineEnd);
                        var r1 = _tb.GetRectFromCharacterIndex(i);
                        // The trailing edge of the segment's last character gives its right side;
                        // Math.Max keeps the index from falling before i.
                        var r2 = _tb.GetRectFromCharacterIndex(Math.Max(i, segEnd - 1), true);
                        if (!r1.IsEmpty && !r2.IsEmpty && !double.IsInfinity(r1.X) && !double.IsInfinity(r2.X))
                            dc.DrawRectangle(Fill, Edge, new Rect(new Point(r1.Left, r1.Top), new Point(Math.Max(r2.Right, r1.Left + 2), r1.Bottom)));
                        if (segEnd <= i) break; // defensive: never spin
                        i = segEnd;
                    }
                }
            }
            catch { /* adornment trouble never reaches the user */ }
        }

        public static MatchHighlightAdorner? For(TextBox tb, bool create)
        {
            var layer = AdornerLayer.GetAdornerLayer(tb);
            if (layer == null) return null;
            var existing = layer.GetAdorners(tb)?.OfType<MatchHighlightAdorner>().FirstOrDefault();
            // Returning the existing adorner keeps one per text box, since each constructor
            // subscribes its own handlers.
            if (existing != null || !create) return existing;
            var a = new MatchHighlightAdorner(tb);
            layer.Add(a);
            return a;
        }

        public static void Clear(TextBox? tb)
        {
            if (tb == null) return;
            try
            {
                var layer = AdornerLayer.GetAdornerLayer(tb);
                var existing = layer?.GetAdorners(tb)?.OfType<MatchHighlightAdorner>().FirstOrDefault();
                if (existing != null) layer!.Remove(existing);
            }
            catch { }
        }
    }

    // ---- print preview ----

    /// <summary>
    /// Print preview that pages like printing will: the FlowDocument is laid out to the page size and shown
    /// through an XPS DocumentViewer in its own window.
    /// </summary>
    public sealed class PrintPreviewWindow : Window
    {
        private readonly Package _pkg;
        private readonly Uri _uri;
        private readonly XpsDocument _xps;
        private readonly MemoryStream _ms = new();

        public PrintPreviewWindow(FlowDocument doc, Size pageSize, string title)
        {
            Title = "Print preview - " + title;
            Width = 900; Height = 860;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;
            AutomationProperties.SetAutomationId(this, "PrintPreviewWindow");
            doc.PageWidth = pageSize.Width;
            doc.PageHeight = pageSize.Height;
            // An infinite column width gives one column per page, as printing lays it out; the
            // caller's document keeps these page settings afterwards.
            doc.ColumnWidth = double.PositiveInfinity;
            var paginator = ((IDocumentPaginatorSource)doc).DocumentPaginator;
            paginator.PageSize = pageSize;

            // An XPS pipeline needs an in-memory package + a session URI for the viewer.
            _pkg = Package.Open(_ms, FileMode.Create, FileAccess.ReadWrite);
            // PackageStore is process-wide, so the GUID keeps concurrent previews from colliding.
            _uri = new Uri("pack://dratano-preview-" + Guid.NewGuid().ToString("N") + ".xps");
            PackageStore.AddPackage(_uri, _pkg);
            _xps = new XpsDocument(_pkg, CompressionOption.NotCompressed, _uri.AbsoluteUri);
            XpsDocument.CreateXpsDocumentWriter(_xps).Write(paginator);

            var viewer = new DocumentViewer
            {
                Document = _xps.GetFixedDocumentSequence(),
            };
            AutomationProperties.SetAutomationId(viewer, "PrintPreviewViewer");
            Content = viewer;
            Closed += (_, _) =>
            {
                // Closed in reverse order of creation; the memory stream backs the package and
                // must stay alive while the viewer shows it.
                try { _xps.Close(); } catch { }
                try { PackageStore.RemovePackage(_uri); } catch { }
                try { _pkg.Close(); } catch { }
                _ms.Dispose();
            };
        }

        /// <summary>
        /// A4 at 96 DIPs per inch: 210 mm is 8.27 in, 793.7 DIPs; 297 mm is 11.69 in, 1122.5 DIPs.
        /// </summary>
        public static Size A4(bool landscape) => landscape ? new Size(1122.5, 793.7) : new Size(793.7, 1122.5);
    }
}
