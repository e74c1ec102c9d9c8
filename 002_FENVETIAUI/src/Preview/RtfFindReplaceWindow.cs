/*
 * Runs a modeless find-and-replace dialog against whichever RichTextBox the supplied delegate
 * returns at the moment of each action. Every action starts with BuildMap, which flattens the
 * FlowDocument into one string plus a list of segments that tie flat offsets back to TextPointers.
 * Searches run on that string with ordinal comparisons, and PointerAt and FlatIndexOf convert
 * between flat indexes and document positions in both directions. The option checkboxes are loaded
 * from the owner toolbar at construction, pushed back to it on every click, and overwritten by
 * SyncOptions. Backslash escapes in Find and Replace are decoded only while the interpret checkbox
 * is ticked.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace FENVETIA.UI.Preview
{
    /// <summary>
    /// The "Find &amp; Replace" dialog: Find Next / Replace / Replace All on the RTF page,
    /// with Match-case / Whole-word / Wrap-around options, whose checkbox state is shared
    /// with the owner toolbar. The find/replace itself works off a flat-text map of the
    /// RichTextBox document.
    /// </summary>
    internal sealed class RtfFindReplaceWindow : Window
    {
        /// <summary>
        /// Called afresh by each action, so the dialog follows the current page; a null result or a
        /// null document is reported as "No RTF page." by every action.
        /// </summary>
        private readonly Func<RichTextBox> _getRtb;
        private readonly RtfNotepadToolbar _owner;
        private readonly TextBox _find, _replace;
        private readonly CheckBox _matchCase, _wholeWord, _wrapAround, _interpretEsc;
        private readonly TextBlock _status;
        /// <summary>
        /// Whichever of Find or Replace last gained focus; it starts as Find and is the target of
        /// the escape insert buttons.
        /// </summary>
        private TextBox _lastField;

        // Per-call state, rebuilt by BuildMap: the flat (UTF-16) text and a TextPointer for the
        // start of each text run. LineBreaks and paragraph ends are recorded as their own
        // one-char [\n] segments.
        private FlowDocument _doc;
        private string _flat = "";
        private List<Seg> _segs = new List<Seg>();
        /// <summary>
        /// Flat is the segment's start offset in _flat and Len its character count. Ptr is the
        /// position at its start. Synth marks the one-char '\n' added for a LineBreak or paragraph
        /// end, which has no text in the document, so its Ptr sits at an element edge.
        /// </summary>
        private readonly struct Seg { public Seg(int flat, int len, TextPointer ptr, bool synth) { Flat = flat; Len = len; Ptr = ptr; Synth = synth; } public int Flat { get; } public int Len { get; } public TextPointer Ptr { get; } public bool Synth { get; } }

        public RtfFindReplaceWindow(Func<RichTextBox> getRtb, RtfNotepadToolbar owner)
        {
            _getRtb = getRtb; _owner = owner;
            Title = "Find & Replace";
            Width = 430;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            var grid = new Grid { Margin = new Thickness(10) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // Five auto rows: Find, Replace, options with Replace All, the Advanced expander, then
            // status with Close.
            for (int i = 0; i < 5; i++) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var findLbl = new TextBlock { Text = "Find:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 6) };
            Grid.SetRow(findLbl, 0); Grid.SetColumn(findLbl, 0); grid.Children.Add(findLbl);
            _find = new TextBox { Height = 24, VerticalContentAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 0, 6) };
            Grid.SetRow(_find, 0); Grid.SetColumn(_find, 1); grid.Children.Add(_find);
            var findNext = new Button { Content = "Find Next", Width = 92, Height = 24, Margin = new Thickness(6, 0, 0, 6) };
            findNext.Click += (s, e) => DoFindNext();
            Grid.SetRow(findNext, 0); Grid.SetColumn(findNext, 2); grid.Children.Add(findNext);

            var replLbl = new TextBlock { Text = "Replace:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 6) };
            Grid.SetRow(replLbl, 1); Grid.SetColumn(replLbl, 0); grid.Children.Add(replLbl);
            _replace = new TextBox { Height = 24, VerticalContentAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 0, 6) };
            Grid.SetRow(_replace, 1); Grid.SetColumn(_replace, 1); grid.Children.Add(_replace);
            var replBtn = new Button { Content = "Replace", Width = 92, Height = 24, Margin = new Thickness(6, 0, 0, 6) };
            replBtn.Click += (s, e) => DoReplace();
            Grid.SetRow(replBtn, 1); Grid.SetColumn(replBtn, 2); grid.Children.Add(replBtn);

            var optsRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
            _matchCase = new CheckBox { Content = "Match case", Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
            _wholeWord = new CheckBox { Content = "Whole word", Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
            // This default is replaced almost at once by the owner's stored value further down the
            // constructor.
            _wrapAround = new CheckBox { Content = "Wrap around", IsChecked = true, VerticalAlignment = VerticalAlignment.Center };
            optsRow.Children.Add(_matchCase); optsRow.Children.Add(_wholeWord); optsRow.Children.Add(_wrapAround);
            Grid.SetRow(optsRow, 2); Grid.SetColumn(optsRow, 1); grid.Children.Add(optsRow);
            var replAllBtn = new Button { Content = "Replace All", Width = 92, Height = 24, Margin = new Thickness(6, 0, 0, 6) };
            replAllBtn.Click += (s, e) => DoReplaceAll();
            Grid.SetRow(replAllBtn, 2); Grid.SetColumn(replAllBtn, 2); grid.Children.Add(replAllBtn);

            // Advanced: "\"-escape toggle + the common-escape insert buttons.
            var adv = new StackPanel();
            _interpretEsc = new CheckBox { Content = "Interpret \\ escapes in Find/Replace (e.g. \\t, \\r\\n, \\xA0)", Margin = new Thickness(0, 2, 0, 6) };
            adv.Children.Add(_interpretEsc);
            var escRow = new WrapPanel();
            // Each token is a literal backslash sequence (verbatim string), so inserting it only
            // changes the search once Unescape runs on it while the interpret checkbox is ticked.
            foreach (var (tok, label) in new[] { (@"\r\n", "Carriage return + line feed (CRLF)"), (@"\n", "Line feed (LF)"), (@"\r", "Carriage return (CR)"), (@"\t", "Tab"), (@"\0", "Null character"), (@"\xA0", "Non-breaking space (NBSP)"), (@"\x20", "Space"), (@"\f", "Form feed"), (@"\s", "Whitespace (space)"), (@"\v", "Vertical tab") })
            {
                // Captured per button so each click inserts its own token.
                string t = tok;
                var b = new Button { Content = tok, ToolTip = label, Margin = new Thickness(0, 0, 4, 4), Padding = new Thickness(6, 1, 6, 1), MinWidth = 36 };
                b.Click += (s, e) => InsertToken(t);
                escRow.Children.Add(b);
            }
            adv.Children.Add(escRow);
            var adLbl = new Expander { Header = "Advanced", Content = adv, Margin = new Thickness(0, 0, 0, 6) };
            Grid.SetRow(adLbl, 3); Grid.SetColumn(adLbl, 0); Grid.SetColumnSpan(adLbl, 3); grid.Children.Add(adLbl);

            _status = new TextBlock { Foreground = Brushes.DimGray, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetRow(_status, 4); Grid.SetColumn(_status, 0); Grid.SetColumnSpan(_status, 2); grid.Children.Add(_status);
            var closeBtn = new Button { Content = "Close", Width = 92, Height = 24 };
            // Hide rather than Close keeps this window instance reusable; a closed WPF window
            // cannot be shown again.
            closeBtn.Click += (s, e) => Hide();
            Grid.SetRow(closeBtn, 4); Grid.SetColumn(closeBtn, 2); grid.Children.Add(closeBtn);

            Content = grid;

            // Restore shared options from the owner (also kept in sync via SyncOptions from Prefs).
            var (mc, ww, wrap, esc) = _owner.GetSearchOptions();
            // Setting IsChecked in code does not raise Click, so neither this nor SyncOptions
            // pushes values back to the owner in a loop.
            _matchCase.IsChecked = mc; _wholeWord.IsChecked = ww; _wrapAround.IsChecked = wrap; _interpretEsc.IsChecked = esc;
            _matchCase.Click += (s, e) => PushOptions();
            _wholeWord.Click += (s, e) => PushOptions();
            _wrapAround.Click += (s, e) => PushOptions();
            _interpretEsc.Click += (s, e) => PushOptions();

            _lastField = _find;
            _find.GotFocus += (s, e) => _lastField = _find;
            _replace.GotFocus += (s, e) => _lastField = _replace;
            // Handled stops the TextBox from processing Enter itself after the action runs.
            _find.KeyDown += (s, e) => { if (e.Key == Key.Enter) { DoFindNext(); e.Handled = true; } };
            _replace.KeyDown += (s, e) => { if (e.Key == Key.Enter) { DoReplace(); e.Handled = true; } };
            // Escape hides the (modeless) dialog back to the page.
            PreviewKeyDown += (s, e) => { if (e.Key == Key.Escape) { Hide(); e.Handled = true; } };
        }

        /// <summary>Focus the Find or Replace entry with its text selected.</summary>
        public void FocusFor(bool replaceFocus)
        {
            // Queued at Input priority instead of run at once, so the focus and select-all happen
            // after work already pending on the dispatcher, such as showing the window.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (replaceFocus) { _replace.SelectAll(); _replace.Focus(); }
                else { _find.SelectAll(); _find.Focus(); }
            }), System.Windows.Threading.DispatcherPriority.Input);
        }
        private void SetStatus(string msg) => _status.Text = msg;
        /// <summary>
        /// With the box unticked the text is searched literally, so typing \t looks for a backslash
        /// followed by t.
        /// </summary>
        private string Prep(string s) => _interpretEsc.IsChecked == true ? Unescape(s) : s;
        /// <summary>Called by the owner when Preferences changed the shared options.</summary>
        public void SyncOptions(bool mc, bool ww, bool wrap, bool esc)
        { _matchCase.IsChecked = mc; _wholeWord.IsChecked = ww; _wrapAround.IsChecked = wrap; _interpretEsc.IsChecked = esc; }
        /// <summary>
        /// Sends all four flags together whenever any one of the boxes is clicked.
        /// </summary>
        private void PushOptions() => _owner.SetSearchOptions(_matchCase.IsChecked == true, _wholeWord.IsChecked == true, _wrapAround.IsChecked == true, _interpretEsc.IsChecked == true);

        // Insert an escape token into whichever of Find / Replace was focused last, at its caret.
        private void InsertToken(string tok)
        {
            var tb = _lastField ?? _find;
            string t = tb.Text ?? "";
            int pos = tb.SelectionStart;
            // Clamps an out-of-range caret to the end of the text.
            if (pos < 0 || pos > t.Length) pos = t.Length;
            // A selection is typed over: with "abcd" and "c" selected (pos 2, length 1), inserting
            // the two-char token \t gives "ab\td" with the caret at 4.
            if (tb.SelectionLength > 0 && pos + tb.SelectionLength <= t.Length) t = t.Remove(pos, tb.SelectionLength);
            tb.Text = t.Insert(pos, tok);
            tb.SelectionStart = pos + tok.Length; tb.SelectionLength = 0;
            tb.Focus();
        }

        // Decode "\"-escapes in a string. An unknown escape yields the character after the
        // backslash; a trailing backslash stays a literal backslash.
        private static string Unescape(string s)
        {
            // Returns the input unchanged, null included, when there is nothing to decode.
            if (string.IsNullOrEmpty(s) || s.IndexOf('\\') < 0) return s;
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                // A backslash in the last position has no following char, so it is kept as is.
                if (c != '\\' || i + 1 >= s.Length) { sb.Append(c); continue; }
                // Advances past the backslash so the loop's own increment then skips the escape
                // letter.
                char n = s[++i];
                switch (n)
                {
                    case 'r': sb.Append('\r'); break;
                    case 'n': sb.Append('\n'); break;
                    case 't': sb.Append('\t'); break;
                    case '0': sb.Append('\0'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'v': sb.Append('\v'); break;
                    case 's': sb.Append(' '); break;
                    case '\\': sb.Append('\\'); break;
                    case 'x':
                        // Needs exactly two hex digits. "\x20" becomes a space with i moved past
                        // both digits; "\x4" at the end yields "x" and the loop then appends "4"
                        // as plain text.
                        if (i + 2 < s.Length && Uri.IsHexDigit(s[i + 1]) && Uri.IsHexDigit(s[i + 2]))
                        { sb.Append((char)Convert.ToInt32(s.Substring(i + 1, 2), 16)); i += 2; }
                        else sb.Append("x");
                        break;
                    default: sb.Append(n); break;
                }
            }
            return sb.ToString();
        }

        // Flatten the RichTextBox document into (_flat, segments): text runs as their own
        // segments, one-char [\n] synth segments at every LineBreak and paragraph end.
        private RichTextBox BuildMap()
        {
            var rtb = _getRtb();
            // Cleared first, so a missing document leaves an empty map rather than one from the
            // previous call.
            _flat = ""; _segs = new List<Seg>();
            _doc = rtb?.Document;
            if (_doc == null) return null;
            var sb = new StringBuilder();
            var p = _doc.ContentStart;
            while (p != null)
            {
                var cx = p.GetPointerContext(LogicalDirection.Forward);
                if (cx == TextPointerContext.Text)
                {
                    string t = p.GetTextInRun(LogicalDirection.Forward);
                    // An empty run falls through to the normal step to the next context position.
                    if (t.Length > 0)
                    {
                        _segs.Add(new Seg(sb.Length, t.Length, p, false));
                        sb.Append(t);
                        // Jumps straight past the run; the continue skips the extra step below.
                        // Paragraphs "Hi" and "Yo" give "Hi\nYo\n" with segments at 0 (run, 2), 2
                        // (synth), 3 (run, 2) and 5 (synth).
                        p = p.GetPositionAtOffset(t.Length, LogicalDirection.Forward);
                        continue;
                    }
                }
                else if (cx == TextPointerContext.ElementStart && p.GetAdjacentElement(LogicalDirection.Forward) is LineBreak)
                { _segs.Add(new Seg(sb.Length, 1, p, true)); sb.Append('\n'); }
                else if (cx == TextPointerContext.ElementEnd && p.GetAdjacentElement(LogicalDirection.Forward) is Paragraph)
                { _segs.Add(new Seg(sb.Length, 1, p, true)); sb.Append('\n'); }
                // Element tags and embedded objects add nothing to _flat; only text, LineBreaks
                // and paragraph ends do.
                p = p.GetNextContextPosition(LogicalDirection.Forward);
            }
            _flat = sb.ToString();
            return rtb;
        }

        /// <summary>
        /// The range check includes the end of a text segment, and the first match wins. An index on a
        /// run/synth boundary therefore maps to the end of the earlier run, an index at a synth's
        /// end maps to the following segment, and any other index within a synth maps to its
        /// recorded pointer. Indexes past every segment map to
        /// ContentEnd.
        /// </summary>
        private TextPointer PointerAt(int idx)
        {
            if (_doc == null) return null;
            // A zero index maps to ContentStart, not to the first run's start.
            if (idx <= 0) return _doc.ContentStart;
            // With "Hi\nYo\n": 2 is the end of "Hi", 3 is the start of "Yo", 5 is the recorded
            // pointer of the final paragraph end, and 6 falls through to ContentEnd.
            foreach (var s in _segs)
                if (idx >= s.Flat && (s.Synth ? idx < s.Flat + s.Len : idx <= s.Flat + s.Len))
                    return s.Synth ? s.Ptr : (s.Ptr.GetPositionAtOffset(idx - s.Flat, LogicalDirection.Forward) ?? s.Ptr);
            return _doc.ContentEnd;
        }
        /// <summary>
        /// Converts a document position to a flat index by scanning the text segments in order. A
        /// position before a segment snaps to that segment's start, so a caret between paragraphs
        /// maps to the next run's first char and skips the synth '\n'. A position after every run
        /// gives _flat.Length.
        /// </summary>
        private int FlatIndexOf(TextPointer tp)
        {
            foreach (var s in _segs)
            {
                if (s.Synth) continue;
                int off = s.Ptr.GetOffsetToPosition(tp);
                // A negative offset means the position lies before this segment, having fallen
                // between earlier segments.
                if (off < 0) return s.Flat;
                if (off <= s.Len) return s.Flat + off;
            }
            return _flat.Length;
        }
        private void SelectFlat(RichTextBox rtb, int idx, int len)
        {
            var start = PointerAt(idx);
            var end = PointerAt(idx + len);
            if (start == null || end == null) return;
            rtb.Selection.Select(start, end);
            rtb.Focus();
            // Scrolls only when the match's start is outside the viewport, moving it to the top.
            // Layout errors are swallowed so the selection still stands.
            try { var r = start.GetCharacterRect(LogicalDirection.Forward); if (r.Top < 0 || r.Bottom > rtb.ViewportHeight) rtb.ScrollToVerticalOffset(rtb.VerticalOffset + r.Top); } catch { }
        }

        /// <summary>
        /// The search starts at the selection end, so repeated clicks step forward. With matches at
        /// 4 and 10 and the selection ending at 7, it finds 10; the next call starts past that
        /// match, finds nothing and, with wrap on, restarts at 0 and finds 4.
        /// </summary>
        private void DoFindNext()
        {
            var rtb = BuildMap(); if (rtb == null) { SetStatus("No RTF page."); return; }
            string f = Prep(_find.Text);
            // Checked after Prep, so an input that decodes to nothing is also rejected.
            if (f.Length == 0) { SetStatus("Enter text to find."); return; }
            bool mc = _matchCase.IsChecked == true, ww = _wholeWord.IsChecked == true;
            int caret = FlatIndexOf(rtb.Selection.End);
            int i = FindFrom(_flat, f, caret, mc, ww);
            if (i < 0 && _wrapAround.IsChecked == true) i = FindFrom(_flat, f, 0, mc, ww);
            if (i < 0) { SetStatus("Not found."); return; }
            SelectFlat(rtb, i, f.Length);
            SetStatus("");
        }

        /// <summary>
        /// Replaces only when the current selection equals the find text under the case option
        /// (whole-word is not checked here), then moves on. A first click with no matching
        /// selection therefore just finds.
        /// </summary>
        private void DoReplace()
        {
            var rtb = BuildMap(); if (rtb == null) { SetStatus("No RTF page."); return; }
            string f = Prep(_find.Text), r = Prep(_replace.Text);
            if (f.Length == 0) { SetStatus("Enter text to find."); return; }
            var cmp = _matchCase.IsChecked == true ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            string sel = rtb.Selection.Text ?? "";
            if (sel.Length == f.Length && string.Equals(sel, f, cmp))
            {
                rtb.Selection.Text = r;
                // Collapsing to the end of the inserted text makes the following search start
                // after the replacement, so it is not matched again.
                rtb.Selection.Select(rtb.Selection.End, rtb.Selection.End); // deselect, caret after; search resumes
            }
            // DoFindNext rebuilds the map, which is needed because the document has just changed.
            DoFindNext();
        }

        // Walk non-overlapping matches, building TextRanges up front and replacing in
        // reverse so earlier boundaries stay valid.
        private void DoReplaceAll()
        {
            var rtb = BuildMap(); if (rtb == null) { SetStatus("No RTF page."); return; }
            string f = Prep(_find.Text);
            if (f.Length == 0) { SetStatus("Enter text to find."); return; }
            bool mc = _matchCase.IsChecked == true, ww = _wholeWord.IsChecked == true;
            var cmp = mc ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            string r = Prep(_replace.Text);
            var idxs = new List<(int i, int len)>();
            int from = 0;
            // Accepted matches jump by the find length, so "aa" in "aaaa" matches at 0 and 2 only;
            // a whole-word rejection advances by one.
            while (from <= _flat.Length)
            {
                int i = _flat.IndexOf(f, from, cmp);
                if (i < 0) break;
                if (ww && !IsWholeWord(_flat, i, f.Length)) { from = i + 1; continue; }
                idxs.Add((i, f.Length));
                from = i + f.Length;
            }
            if (idxs.Count == 0) { SetStatus("Not found."); return; }
            var ranges = new List<TextRange>(idxs.Count);
            // All ranges are built from the unchanged map before any text is edited.
            foreach (var m in idxs) ranges.Add(new TextRange(PointerAt(m.i), PointerAt(m.i + m.len)));
            for (int i = ranges.Count - 1; i >= 0; i--) ranges[i].Text = r;
            // The count is the number of matches found, taken before replacing.
            SetStatus($"Replaced {idxs.Count}.");
            rtb.Focus(); // keep the caret visible (modeless dialog may have taken focus)
        }

        // Scans for needle starting at index `start`, honouring case and whole-word. Returns the
        // match's index into `hay` or -1. A char counts as a "word char" if it is a letter or a
        // digit (including non-ASCII letters), so a whole-word match doesn't split around them.
        private static int FindFrom(string hay, string needle, int start, bool matchCase, bool wholeWord)
        {
            // Clamps the start into 0..hay.Length.
            if (start < 0) start = 0;
            if (start > hay.Length) start = hay.Length;
            var cmp = matchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            int s = start;
            while (s <= hay.Length)
            {
                int i = hay.IndexOf(needle, s, cmp);
                if (i < 0) return -1;
                if (!wholeWord || IsWholeWord(hay, i, needle.Length)) return i;
                // A rejected candidate is retried one char later. Whole word "ab" in "xab ab": 1
                // is rejected (x before it), the search resumes at 2 and returns 4.
                s = i + 1;
            }
            return -1;
        }
        /// <summary>
        /// String ends count as word edges, and so does a '\n' from the map. The underscore is
        /// neither letter nor digit, so "foo" counts as a whole word inside "foo_bar".
        /// </summary>
        private static bool IsWholeWord(string s, int start, int len)
        {
            bool before = start == 0 || !char.IsLetterOrDigit(s[start - 1]);
            int end = start + len;
            bool after = end >= s.Length || !char.IsLetterOrDigit(s[end]);
            return before && after;
        }

    }
}
