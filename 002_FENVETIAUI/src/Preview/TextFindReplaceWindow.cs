/*
 * Builds a modeless Find & Replace dialog entirely in code and runs its searches against whatever
 * text box the supplied callback returns at the moment of each action. Every action (Find Next,
 * Replace, Replace All, Highlight all) reads the current Find, Replace and option states, then
 * takes either a .NET regex path or a literal ordinal path. Both paths report their outcome, or
 * any error, in a status line instead of throwing. Highlight all hands the list of matches to an
 * adorner on the page. The window tracks that page and unsubscribes and clears the highlight when
 * the page's text changes, the Find text is edited, or the window is hidden or closed.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace FENVETIA.UI.Preview
{
    /// <summary>
    /// A dialog that never owns the text it edits: each operation fetches the target through the
    /// callback, finds matches, and writes the result back through the text box's selection.
    /// </summary>
    internal sealed class TextFindReplaceWindow : Window
    {
        /// <summary>
        /// Called fresh on every action so operations follow the page that is current now; a null
        /// result means there is nothing to search, and each action then stops with "No text
        /// page.".
        /// </summary>
        private readonly Func<TextBox?> _getTb;
        private readonly TextBox _find;
        private readonly TextBox _replace;
        /// <summary>
        /// Option check boxes are read at the moment of each action, so toggling one takes effect
        /// on the next click without any other bookkeeping.
        /// </summary>
        private readonly CheckBox _matchCase, _wholeWord, _wrapAround, _interpretEsc, _regex;
        private readonly TextBlock _status;
        // The field Insert-token applies to: the Find or Replace box the user last focused.
        private TextBox _lastField;
        // The text page the last Highlight-all applied to, so the highlight can be
        // cleared when that page's text changes or the window closes.
        private TextBox? _highlighted;

        public TextFindReplaceWindow(Func<TextBox?> getTb)
        {
            _getTb = getTb;
            Title = "Find & Replace";
            Width = 430;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            // A 3-column grid (label, stretching field, fixed-width button) with five auto-height
            // rows: Find, Replace, options, Advanced expander with Highlight all, and the status
            // line with Close.
            var grid = new Grid { Margin = new Thickness(10) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            for (int i = 0; i < 5; i++) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var lbl1 = new TextBlock { Text = "Find:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 6) };
            Grid.SetRow(lbl1, 0); Grid.SetColumn(lbl1, 0); grid.Children.Add(lbl1);
            _find = new TextBox { Height = 24, VerticalContentAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 0, 6) };
            Grid.SetRow(_find, 0); Grid.SetColumn(_find, 1); grid.Children.Add(_find);
            var btnFind = new Button { Content = "Find Next", Width = 92, Height = 24, Margin = new Thickness(6, 0, 0, 6) };
            btnFind.Click += (s, e) => DoFindNext();
            Grid.SetRow(btnFind, 0); Grid.SetColumn(btnFind, 2); grid.Children.Add(btnFind);

            var lbl2 = new TextBlock { Text = "Replace:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 6) };
            Grid.SetRow(lbl2, 1); Grid.SetColumn(lbl2, 0); grid.Children.Add(lbl2);
            _replace = new TextBox { Height = 24, VerticalContentAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 0, 6) };
            Grid.SetRow(_replace, 1); Grid.SetColumn(_replace, 1); grid.Children.Add(_replace);
            var btnRep = new Button { Content = "Replace", Width = 92, Height = 24, Margin = new Thickness(6, 0, 0, 6) };
            btnRep.Click += (s, e) => DoReplace();
            Grid.SetRow(btnRep, 1); Grid.SetColumn(btnRep, 2); grid.Children.Add(btnRep);

            var opts = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
            _matchCase = new CheckBox { Content = "Match case", Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
            _wholeWord = new CheckBox { Content = "Whole word", Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
            _wrapAround = new CheckBox { Content = "Wrap around", IsChecked = true, Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
            _regex = new CheckBox { Content = "Regex", VerticalAlignment = VerticalAlignment.Center,
                ToolTip = "Regular expression (.NET): e.g. \\d+ for numbers, ^ for line start.\nIn Replace, $1 inserts group 1." };
            AutomationProperties.SetAutomationId(_regex, "TxtFindRegex");
            opts.Children.Add(_matchCase); opts.Children.Add(_wholeWord); opts.Children.Add(_wrapAround); opts.Children.Add(_regex);
            Grid.SetRow(opts, 2); Grid.SetColumn(opts, 1); grid.Children.Add(opts);
            var btnAll = new Button { Content = "Replace All", Width = 92, Height = 24, Margin = new Thickness(6, 0, 0, 6) };
            btnAll.Click += (s, e) => DoReplaceAll();
            Grid.SetRow(btnAll, 2); Grid.SetColumn(btnAll, 2); grid.Children.Add(btnAll);

            // Rarely needed: literal \r \n \t \xA0 inside Find/Replace, for composite line
            // endings and unusual whitespace. OFF by default so \t etc pass through as
            // regex escapes / plain text and nothing is rewritten behind the user's back.
            var advanced = new StackPanel();
            _interpretEsc = new CheckBox { Content = "Interpret \\ escapes in Find/Replace (e.g. \\t, \\r\\n, \\xA0)", Margin = new Thickness(0, 2, 0, 6) };
            advanced.Children.Add(_interpretEsc);
            var tokens = new WrapPanel();
            // Plain literals: the panel writes the two-character sequence "\r".."\xA0"
            // into the field (selection replaced, cursor after the insert) for the user
            // to edit or combine.
            foreach (var td in new[] {
                ("\\r\\n", "Carriage return + line feed (CRLF)"), ("\\n", "Line feed (LF)"),
                ("\\r", "Carriage return (CR)"), ("\\t", "Tab"), ("\\0", "Null character"),
                ("\\xA0", "Non-breaking space (NBSP)"), ("\\x20", "Space"),
                ("\\f", "Form feed"), ("\\s", "Whitespace (space)"), ("\\v", "Vertical tab") })
            {
                // Each button's click handler inserts its own two-character token, such as
                // backslash followed by t, not the character the token stands for.
                var tok = td.Item1;
                var b = new Button { Content = tok, ToolTip = td.Item2,
                    Margin = new Thickness(0, 0, 4, 4), Padding = new Thickness(6, 1, 6, 1), MinWidth = 36 };
                b.Click += (s, e) => InsertToken(tok);
                tokens.Children.Add(b);
            }
            advanced.Children.Add(tokens);
            var advExp = new Expander { Header = "Advanced", Content = advanced, Margin = new Thickness(0, 0, 0, 6) };
            Grid.SetRow(advExp, 3); Grid.SetColumn(advExp, 0); Grid.SetColumnSpan(advExp, 2); grid.Children.Add(advExp);
            var btnMark = new Button { Content = "Highlight all", Width = 92, Height = 24,
                Margin = new Thickness(6, 0, 0, 6), VerticalAlignment = VerticalAlignment.Top,
                ToolTip = "Mark every match on the page (cleared when the text changes or this window closes)" };
            AutomationProperties.SetAutomationId(btnMark, "TxtFindHighlightAll");
            btnMark.Click += (s, e) => DoHighlightAll();
            Grid.SetRow(btnMark, 3); Grid.SetColumn(btnMark, 2); grid.Children.Add(btnMark);

            _status = new TextBlock { Foreground = Brushes.DimGray, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetRow(_status, 4); Grid.SetColumn(_status, 0); Grid.SetColumnSpan(_status, 2); grid.Children.Add(_status);
            var btnClose = new Button { Content = "Close", Width = 92, Height = 24 };
            // Close hides the window instead of closing it, so the same instance and its field
            // contents remain available for the next FocusFor.
            btnClose.Click += (s, e) => Hide();
            Grid.SetRow(btnClose, 4); Grid.SetColumn(btnClose, 2); grid.Children.Add(btnClose);

            Content = grid;
            // Starts on Find so Insert-token has a target before either box has been focused.
            _lastField = _find;
            _find.GotFocus += (s, e) => _lastField = _find;
            _replace.GotFocus += (s, e) => _lastField = _replace;
            _find.KeyDown += (s, e) => { if (e.Key == Key.Enter) { DoFindNext(); e.Handled = true; } };
            // Editing the Find text invalidates the highlight - clear it.
            _find.TextChanged += (s, e) => ClearHighlight();
            AutomationProperties.SetAutomationId(_find, "TxtFindText");
            AutomationProperties.SetAutomationId(_replace, "TxtReplaceText");
            AutomationProperties.SetAutomationId(_status, "TxtFindStatus");
            AutomationProperties.SetAutomationId(btnFind, "TxtFindNext");
            AutomationProperties.SetAutomationId(btnAll, "TxtReplaceAll");
            // Hiding the window must drop the highlight, not leave a stale mark behind.
            IsVisibleChanged += (s, e) => { if (!IsVisible) ClearHighlight(); };
            Closed += (s, e) => ClearHighlight();
            _replace.KeyDown += (s, e) => { if (e.Key == Key.Enter) { DoReplace(); e.Handled = true; } };
            // Handled in PreviewKeyDown so Escape hides the window even while a child text box has
            // focus.
            PreviewKeyDown += (s, e) => { if (e.Key == Key.Escape) { Hide(); e.Handled = true; } };
        }

        /// <summary>
        /// Shows the chosen field with its text selected, so typing replaces the previous query.
        /// </summary>
        public void FocusFor(bool replaceFocus)
        {
            // Queued on the dispatcher at Input priority instead of run directly, so the focus
            // change happens after the work currently being processed, such as showing the window.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (replaceFocus) { _replace.SelectAll(); _replace.Focus(); }
                else { _find.SelectAll(); _find.Focus(); }
            }), System.Windows.Threading.DispatcherPriority.Input);
        }

        private void SetStatus(string msg) => _status.Text = msg;

        // Applies backslash escapes to a Find/Replace string, but only when the
        // "Interpret \ escapes" toggle is on (otherwise the string passes through
        // untouched, so \t etc reach the regex engine / plain search as typed).
        private string Prep(string s) => _interpretEsc.IsChecked == true ? Unescape(s) : s;

        // Inserts a literal escape from the token panel into whichever field the user
        // last used (the Find or Replace box), replacing the selection there and
        // leaving the caret after the insert.
        private void InsertToken(string tok)
        {
            // Clamps a caret position that lies outside the text to the end. The selected range is
            // removed only when it lies wholly inside the text. For example, text "ab", selection
            // start 1, length 1, token "\n" gives "a\n" with the caret at 3.
            var box = _lastField ?? _find;
            string text = box.Text ?? "";
            int start = box.SelectionStart;
            if (start < 0 || start > text.Length) start = text.Length;
            if (box.SelectionLength > 0 && start + box.SelectionLength <= text.Length)
                text = text.Remove(start, box.SelectionLength);
            box.Text = text.Insert(start, tok);
            box.SelectionStart = start + tok.Length;
            box.SelectionLength = 0;
            box.Focus();
        }

        // Replaces literal two-character escape sequences (typed as "\r", "\n", "\t",
        // ...) with the characters they stand for; "\s" becomes a space. Any other
        // escaped character is kept without its backslash. This makes whole-document
        // line-ending changes doable from the find box: Find "\r\n" -> Replace "\n", etc.
        private static string Unescape(string s)
        {
            // Strings without a backslash come back unchanged, with no builder allocated.
            if (string.IsNullOrEmpty(s) || s.IndexOf('\\') < 0) return s;
            var sb = new System.Text.StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                // A backslash at the very end has nothing after it to escape and is copied as a
                // plain character, so "ab\" stays "ab\".
                if (c != '\\' || i + 1 >= s.Length) { sb.Append(c); continue; }
                // Consumes the escaped character. Unknown letters fall to default and lose their
                // backslash, so "\q" becomes "q".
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
                        // Needs exactly two hex digits after x. When they are present, the two
                        // digits are parsed as one character code and skipped, so "\x41b" consumes
                        // four characters and then copies "b". With fewer digits, as in "\x4",
                        // only "x" is written and the "4" is copied on the next pass.
                        if (i + 2 < s.Length && Uri.IsHexDigit(s[i + 1]) && Uri.IsHexDigit(s[i + 2]))
                        {
                            sb.Append((char)Convert.ToInt32(s.Substring(i + 1, 2), 16));
                            i += 2;
                        }
                        else sb.Append('x');
                        break;
                    default: sb.Append(n); break;
                }
            }
            return sb.ToString();
        }

        private bool UseRegex => _regex.IsChecked == true;

        // The Find box read as a .NET regex. Returns null (with the error shown in the
        // status line) when the pattern does not parse, so Find Next / Replace can bail.
        private Regex? MakeRegex()
        {
            // The raw Find text is used as the pattern, so the regex engine parses it on its own
            // terms.
            string pattern = _find.Text ?? "";
            if (pattern.Length == 0) { SetStatus("Enter a pattern to find."); return null; }
            // The non-capturing group keeps alternations bound inside both boundaries. "cat|dog"
            // becomes "\b(?:cat|dog)\b", not "\bcat|dog\b".
            if (_wholeWord.IsChecked == true) pattern = "\\b(?:" + pattern + ")\\b";
            // Multiline makes ^ and $ match at every line break, not just at the text ends.
            // CultureInvariant keeps case-insensitive matching independent of the current culture.
            var opts = RegexOptions.Multiline | RegexOptions.CultureInvariant;
            if (_matchCase.IsChecked != true) opts |= RegexOptions.IgnoreCase;
            try
            {
                // Matching with this regex throws RegexMatchTimeoutException after two seconds.
                // Every caller that matches catches it and shows a status message.
                return new Regex(pattern, opts, TimeSpan.FromSeconds(2));
            }
            catch (ArgumentException ex)
            {
                SetStatus("Pattern error: " + ex.Message);
                return null;
            }
        }

        // Regex.Match wrapped so an empty match (e.g. pattern "x?") still makes progress
        // and the next call starts on a fresh character.
        private static Match? RegexFrom(Regex rx, string hay, int start)
        {
            // Loops past zero-length matches one index at a time. Pattern "x?" on "abx" from 0
            // gives an empty match at 0, then an empty match at 1, then returns "x" at 2. Returns
            // null when no non-empty match exists before the end.
            if (start < 0) start = 0;
            while (start <= hay.Length)
            {
                var m = rx.Match(hay, start);
                if (!m.Success) return null;
                if (m.Length > 0) return m;
                start = m.Index + 1;
            }
            return null;
        }

        // (index, length) of every match of the Find text - regex or literal - in the
        // page. Empty matches (a regex that can match nothing) are skipped: there is
        // nothing to highlight in them.
        private List<(int idx, int len)>? AllMatches(string hay)
        {
            var list = new List<(int idx, int len)>();
            if (UseRegex)
            {
                var rx = MakeRegex();
                if (rx == null) return null;
                try
                {
                    // Matches are enumerated inside the try because Matches runs lazily, so a
                    // timeout can be raised during the foreach.
                    foreach (Match m in rx.Matches(hay))
                        if (m.Length > 0) list.Add((m.Index, m.Length));
                }
                catch (RegexMatchTimeoutException)
                {
                    SetStatus("The pattern took too long - simplify it.");
                    return null;
                }
                return list;
            }
            string needle = Prep(_find.Text);
            if (needle.Length == 0) { SetStatus("Enter text to find."); return null; }
            bool matchCase = _matchCase.IsChecked == true;
            bool wholeWord = _wholeWord.IsChecked == true;
            // Literal matches never overlap, because the scan resumes past each hit. Needle "aa"
            // in "aaaa" is found at 0 and at 2, and the search from 4 finds nothing.
            for (int p = 0; p <= hay.Length;)
            {
                int i = FindFrom(hay, needle, p, matchCase, wholeWord);
                if (i < 0) break;
                list.Add((i, needle.Length));
                p = i + Math.Max(1, needle.Length);
            }
            return list;
        }

        private void DoHighlightAll()
        {
            // Null from AllMatches means an error is already in the status line. An empty list
            // means a valid search that found nothing.
            var tb = _getTb();
            if (tb == null) { SetStatus("No text page."); return; }
            // Clearing first also detaches the TextChanged handler from whichever page was
            // highlighted before, which may differ from tb.
            ClearHighlight();   // re-mark rather than stacking a second set of highlights
            var matches = AllMatches(tb.Text ?? "");
            if (matches == null) return;   // error already in the status line
            if (matches.Count == 0) { SetStatus("Not found."); return; }
            // For may return null, and then no highlight is set and _highlighted stays cleared.
            var adorner = MatchHighlightAdorner.For(tb, create: true);
            if (adorner == null) { SetStatus("Cannot highlight here."); return; }
            adorner.SetMatches(matches);
            _highlighted = tb;
            // A stale mark on altered text is worse than none: drop the highlight on
            // the next edit.
            tb.TextChanged += OnHighlightedTextChanged;
            SetStatus($"{matches.Count} match{(matches.Count == 1 ? "" : "es")} highlighted.");
        }

        private void OnHighlightedTextChanged(object? sender, TextChangedEventArgs e) => ClearHighlight();

        /// <summary>
        /// Safe to call repeatedly from Find-text edits, hide, close and page edits. The null check
        /// makes every call after the first do nothing until the next Highlight all.
        /// </summary>
        private void ClearHighlight()
        {
            if (_highlighted == null) return;
            // Unsubscribes before clearing so that this page's later edits no longer call back
            // into this window.
            _highlighted.TextChanged -= OnHighlightedTextChanged;
            MatchHighlightAdorner.Clear(_highlighted);
            _highlighted = null;
        }

        private void DoFindNext()
        {
            var tb = _getTb();
            if (tb == null) { SetStatus("No text page."); return; }

            if (UseRegex)
            {
                var rx = MakeRegex();
                if (rx == null) return;          // error already in the status line
                try
                {
                    // Searching starts at the end of the current selection, so repeated Find Next
                    // steps past the match it just selected instead of finding it again.
                    int from = tb.SelectionStart + tb.SelectionLength;
                    var m = RegexFrom(rx, tb.Text ?? "", from);
                    // The wrap search restarts at 0, so when the only match is the current
                    // selection it is found and selected again.
                    if (m == null && _wrapAround.IsChecked == true) m = RegexFrom(rx, tb.Text ?? "", 0);
                    if (m == null) { SetStatus("Not found."); return; }
                    SelectInto(tb, m.Index, m.Length);
                    SetStatus("");
                }
                catch (RegexMatchTimeoutException)
                {
                    SetStatus("The pattern took too long - simplify it.");
                }
                return;
            }

            string needle = Prep(_find.Text);
            if (needle.Length == 0) { SetStatus("Enter text to find."); return; }
            bool matchCase = _matchCase.IsChecked == true;
            bool wholeWord = _wholeWord.IsChecked == true;
            int start = tb.SelectionStart + tb.SelectionLength;
            // The literal path calls FindFrom, which clamps the start position to the text's
            // bounds.
            int idx = FindFrom(tb.Text, needle, start, matchCase, wholeWord);
            if (idx < 0 && _wrapAround.IsChecked == true)
                idx = FindFrom(tb.Text, needle, 0, matchCase, wholeWord);
            if (idx < 0) { SetStatus("Not found."); return; }
            // The selection length is the length of the needle after Prep. Case-insensitive
            // ordinal comparison matches the same length.
            SelectInto(tb, idx, needle.Length);
            SetStatus("");
        }

        private void DoReplace()
        {
            var tb = _getTb();
            if (tb == null) { SetStatus("No text page."); return; }

            if (UseRegex)
            {
                var rx = MakeRegex();
                if (rx == null) return;
                try
                {
                    // Only replace when the current selection matches the pattern as a
                    // whole (so a stray selection elsewhere is never clobbered), using
                    // $1 .. $9 / ${name} group references in the Replace text.
                    var cur = tb.SelectionLength > 0 ? rx.Match(tb.Text ?? "", tb.SelectionStart) : null;
                    if (cur != null && cur.Success && cur.Index == tb.SelectionStart && cur.Length == tb.SelectionLength)
                    {
                        int at = tb.SelectionStart;
                        // Result expands $1, ${name} and similar group references from this match
                        // into the Replace text, after Prep has applied any escapes.
                        string rep = cur.Result(Prep(_replace.Text ?? ""));
                        tb.SelectedText = rep;
                        // The caret is left after the inserted text, so the following DoFindNext
                        // searches from there and never rescans the replacement. Replacing "a"
                        // with "aa" does not loop.
                        tb.Select(at + rep.Length, 0);
                    }
                }
                catch (Exception ex) { SetStatus("Replace error: " + ex.Message); return; }
                DoFindNext();
                return;
            }

            // The literal path replaces only when the selected text equals the needle in full
            // under the chosen case rule. Any other selection is left alone and the call acts as
            // Find Next.
            string needle = Prep(_find.Text);
            if (needle.Length == 0) { SetStatus("Enter text to find."); return; }
            var cmp = _matchCase.IsChecked == true ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            if (tb.SelectionLength == needle.Length &&
                string.Equals(tb.SelectedText, needle, cmp))
            {
                int at = tb.SelectionStart;
                tb.SelectedText = Prep(_replace.Text);
                tb.Select(at + Prep(_replace.Text).Length, 0);
            }
            DoFindNext();
        }

        private void DoReplaceAll()
        {
            var tb = _getTb();
            if (tb == null) { SetStatus("No text page."); return; }

            if (UseRegex)
            {
                var rx = MakeRegex();
                if (rx == null) return;
                try
                {
                    // tb.Text and Replace.Text are read once; empty matches are left
                    // as they are and not counted.
                    int n = 0;
                    string haystack = tb.Text ?? "";
                    string pattern = Prep(_replace.Text ?? "");
                    // The evaluator returns each empty match's own (empty) value, so zero-length
                    // hits leave the text unchanged.
                    string result = rx.Replace(haystack, m =>
                    {
                        if (m.Length == 0) return m.Value;
                        n++;
                        return m.Result(pattern);
                    });
                    // The page is rewritten only when something was replaced, so a search with no
                    // hits causes no text change.
                    if (n > 0) { tb.SelectAll(); tb.SelectedText = result; }
                    SetStatus(n > 0 ? $"Replaced {n}." : "Not found.");
                }
                catch (Exception ex) { SetStatus("Replace error: " + ex.Message); }
                return;
            }

            string needle = Prep(_find.Text);
            if (needle.Length == 0) { SetStatus("Enter text to find."); return; }
            bool matchCase = _matchCase.IsChecked == true;
            bool wholeWord = _wholeWord.IsChecked == true;
            var cmp = matchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            string hay = tb.Text ?? "";
            string repWith = Prep(_replace.Text);
            var sb = new StringBuilder();
            int p = 0, count = 0;
            // Copies the text into a builder, replacing each accepted hit and skipping past it.
            // With whole word on, needle "cat", replacement "dog" and text "cats cat", the hit at
            // 0 is rejected, so "c" is copied and the scan goes on from 1. The hit at 5 is copied
            // through as "ats " plus "dog" and p moves to 8. No further hit remains, so the empty
            // tail is copied and the result is "cats dog".
            while (p <= hay.Length)
            {
                int i = hay.IndexOf(needle, p, cmp);
                // When no further hit exists, the rest of the text from p is appended before the
                // loop ends, so nothing after the last replacement is lost.
                if (i < 0) { sb.Append(hay, p, hay.Length - p); break; }
                if (wholeWord && !IsWholeWord(hay, i, needle.Length))
                {
                    // A rejected hit copies just its first character and resumes one position
                    // later, so a valid hit that overlaps the rejected one can still be found.
                    sb.Append(hay, p, i + 1 - p);
                    p = i + 1;
                    continue;
                }
                sb.Append(hay, p, i - p);
                sb.Append(repWith);
                count++;
                // Resumes after the replaced hit, so literal replacements never overlap and the
                // inserted text is never searched again.
                p = i + needle.Length;
            }
            if (count > 0)
            {
                tb.SelectAll();
                tb.SelectedText = sb.ToString();
            }
            SetStatus(count > 0 ? $"Replaced {count}." : "Not found.");
        }

        private static int FindFrom(string hay, string needle, int start, bool matchCase, bool wholeWord)
        {
            if (start < 0) start = 0;
            // Clamping lets a start at or past the end fall through to a -1 result, instead of the
            // out-of-range exception that IndexOf throws.
            if (start > hay.Length) start = hay.Length;
            var cmp = matchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            int p = start;
            while (p <= hay.Length)
            {
                int i = hay.IndexOf(needle, p, cmp);
                if (i < 0) return -1;
                if (!wholeWord || IsWholeWord(hay, i, needle.Length)) return i;
                // After a rejected hit the scan advances by one character, not by the needle's
                // length, so overlapping candidates are still tested.
                p = i + 1;
            }
            return -1;
        }

        private static bool IsWholeWord(string s, int start, int len)
        {
            // Only letters and digits count as word characters here. In "my_cat" the literal
            // whole-word search accepts "cat", whereas the regex \b treats the underscore as part
            // of the word.
            bool leftWord = start > 0 && char.IsLetterOrDigit(s[start - 1]);
            int end = start + len;
            bool rightWord = end < s.Length && char.IsLetterOrDigit(s[end]);
            return !leftWord && !rightWord;
        }

        private static void SelectInto(TextBox tb, int idx, int len)
        {
            // The selection is made before focusing, so it stays visible once the page gets focus.
            tb.Select(idx, len);
            tb.Focus();
            try
            {
                // Line lookup and scrolling are best-effort. Any exception they throw is
                // swallowed, and the selection that was already made stays in place.
                int line = tb.GetLineIndexFromCharacterIndex(idx);
                if (line >= 0) tb.ScrollToLine(line);
            }
            catch { }
        }
    }
}
