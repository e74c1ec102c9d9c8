/*
 * Builds a modeless find/replace dialog in code and runs each search on whatever HtmlEditPreview
 * the page callback returns when a button is pressed, so it follows a page change without being
 * rebuilt. The option checkboxes start from the toolbar's GetSearchOptions, and every user click
 * writes all four back through SetSearchOptions; SyncOptions lets the toolbar push state the other
 * way. Find Next, Replace and Replace All each pass the Find and Replace texts through Prep, which
 * unescapes them only when the escape option is checked. They then drive the page through
 * FindAsync, GetSelectionTextAsync, ReplaceSelection and CollapseToStart. Results are reported as
 * a single line of status text.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

// Find / Replace dialog (the toolbar's "Find" button). Closing only hides it, so the host can show it again.
// Match case / Whole word / Wrap around / escapes are stored in HtmlNotepadToolbar (GetSearchOptions /
// SetSearchOptions). Works on the preview returned by the _getPage callback.
namespace FENVETIA.UI.Preview;

internal sealed class HtmlFindReplaceWindow : Window
{
    /// <summary>
    /// Called afresh on each action, and a null result is reported as nothing to find or replace.
    /// </summary>
    private readonly Func<HtmlEditPreview?> _getPage;
    private readonly HtmlNotepadToolbar _owner;

    private readonly TextBox _find;
    private readonly TextBox _replace;
    private readonly CheckBox _matchCase, _wholeWord, _wrapAround, _interpretEsc;
    private readonly TextBlock _status;

    // The last text box focused (Find or Replace) — the escape token buttons insert into it.
    private TextBox? _lastField;

    /// <summary>
    /// Lays out three columns and five rows. Labels sit in the auto-width first column, the text
    /// fields in the star column that takes the rest of the 430-pixel width, and the action buttons
    /// in the auto third column. The window's height follows its content.
    /// </summary>
    public HtmlFindReplaceWindow(Func<HtmlEditPreview?> getPage, HtmlNotepadToolbar owner)
    {
        _getPage = getPage;
        _owner = owner;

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
        for (int i = 0; i < 5; i++) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        // row 0 — Find
        var findLabel = new TextBlock { Text = "Find:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 6) };
        Grid.SetRow(findLabel, 0); Grid.SetColumn(findLabel, 0); grid.Children.Add(findLabel);

        _find = new TextBox { Height = 24, VerticalContentAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 0, 6) };
        Grid.SetRow(_find, 0); Grid.SetColumn(_find, 1); grid.Children.Add(_find);

        var findBtn = new Button { Content = "Find Next", Width = 92, Height = 24, Margin = new Thickness(6, 0, 0, 6) };
        findBtn.Click += (s, e) => DoFindNext();
        Grid.SetRow(findBtn, 0); Grid.SetColumn(findBtn, 2); grid.Children.Add(findBtn);

        // row 1 — Replace
        var replaceLabel = new TextBlock { Text = "Replace:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 6) };
        Grid.SetRow(replaceLabel, 1); Grid.SetColumn(replaceLabel, 0); grid.Children.Add(replaceLabel);

        _replace = new TextBox { Height = 24, VerticalContentAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 0, 6) };
        Grid.SetRow(_replace, 1); Grid.SetColumn(_replace, 1); grid.Children.Add(_replace);

        var replaceBtn = new Button { Content = "Replace", Width = 92, Height = 24, Margin = new Thickness(6, 0, 0, 6) };
        replaceBtn.Click += (s, e) => DoReplace();
        Grid.SetRow(replaceBtn, 1); Grid.SetColumn(replaceBtn, 2); grid.Children.Add(replaceBtn);

        // row 2 — options
        var opts = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
        _matchCase = new CheckBox { Content = "Match case", Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
        _wholeWord = new CheckBox { Content = "Whole word", Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
        // Checked here only as a default, because the toolbar's stored options overwrite it
        // further down.
        _wrapAround = new CheckBox { Content = "Wrap around", IsChecked = true, VerticalAlignment = VerticalAlignment.Center };
        opts.Children.Add(_matchCase);
        opts.Children.Add(_wholeWord);
        opts.Children.Add(_wrapAround);
        Grid.SetRow(opts, 2); Grid.SetColumn(opts, 1); grid.Children.Add(opts);

        var allBtn = new Button { Content = "Replace All", Width = 92, Height = 24, Margin = new Thickness(6, 0, 0, 6) };
        allBtn.Click += (s, e) => DoReplaceAll();
        Grid.SetRow(allBtn, 2); Grid.SetColumn(allBtn, 2); grid.Children.Add(allBtn);

        // row 3 — Advanced: Interpret \ escapes (+ token buttons)
        var advanced = new StackPanel();
        _interpretEsc = new CheckBox
        {
            Content = "Interpret \\ escapes in Find/Replace (e.g. \\t, \\r\\n, \\xA0)",
            Margin = new Thickness(0, 2, 0, 6)
        };
        advanced.Children.Add(_interpretEsc);

        var tokenPanel = new WrapPanel();
        (string Token, string Tip)[] tokens =
        {
            ("\\r\\n", "Carriage return + line feed (CRLF)"),
            ("\\n", "Line feed (LF)"),
            ("\\r", "Carriage return (CR)"),
            ("\\t", "Tab"),
            ("\\0", "Null character"),
            ("\\xA0", "Non-breaking space (NBSP)"),
            ("\\x20", "Space"),
            ("\\f", "Form feed"),
            ("\\s", "Whitespace (space)"),
            ("\\v", "Vertical tab"),
        };
        // Each button inserts its literal backslash text, such as the four characters of \r\n, not
        // the control character itself. The text is only converted when the escape option is on at
        // search time.
        foreach ((string tok, string tip) in tokens)
        {
            var b = new Button { Content = tok, ToolTip = tip, Margin = new Thickness(0, 0, 4, 4), Padding = new Thickness(6, 1, 6, 1), MinWidth = 36 };
            string captured = tok;
            b.Click += (s, e) => InsertToken(captured);
            tokenPanel.Children.Add(b);
        }
        advanced.Children.Add(tokenPanel);

        var expander = new Expander { Header = "Advanced", Content = advanced, Margin = new Thickness(0, 0, 0, 6) };
        // Spanning all three columns gives the escape checkbox and token buttons the full dialog
        // width when expanded.
        Grid.SetRow(expander, 3); Grid.SetColumn(expander, 0); Grid.SetColumnSpan(expander, 3); grid.Children.Add(expander);

        // row 4 — status + Close
        _status = new TextBlock { Foreground = Brushes.DimGray, VerticalAlignment = VerticalAlignment.Center };
        // The status spans the label and field columns, leaving the third column for Close.
        Grid.SetRow(_status, 4); Grid.SetColumn(_status, 0); Grid.SetColumnSpan(_status, 2); grid.Children.Add(_status);

        var close = new Button { Content = "Close", Width = 92, Height = 24 };
        close.Click += (s, e) => Hide();
        Grid.SetRow(close, 4); Grid.SetColumn(close, 2); grid.Children.Add(close);

        Content = grid;

        // initial option state handed over by the toolbar
        var o = _owner.GetSearchOptions();
        _matchCase.IsChecked = o.Item1;
        _wholeWord.IsChecked = o.Item2;
        _wrapAround.IsChecked = o.Item3;
        _interpretEsc.IsChecked = o.Item4;

        _matchCase.Click += (s, e) => PushOptions();
        _wholeWord.Click += (s, e) => PushOptions();
        _wrapAround.Click += (s, e) => PushOptions();
        _interpretEsc.Click += (s, e) => PushOptions();

        // Token buttons take focus when clicked, but only the two text boxes update this field. It
        // therefore keeps pointing at the box the user was last in, and Find is the target until
        // either box gets focus.
        _lastField = _find;
        _find.GotFocus += (s, e) => _lastField = _find;
        _replace.GotFocus += (s, e) => _lastField = _replace;

        // Enter in Find triggers Find Next, Enter in Replace triggers Replace.
        _find.KeyDown += (s, e) => { if (e.Key == Key.Enter) { DoFindNext(); e.Handled = true; } };
        _replace.KeyDown += (s, e) => { if (e.Key == Key.Enter) { DoReplace(); e.Handled = true; } };
        // PreviewKeyDown tunnels from the window downward, so Escape hides the dialog before any
        // child control handles the key.
        PreviewKeyDown += (s, e) => { if (e.Key == Key.Escape) { Hide(); e.Handled = true; } };
    }

    // Focuses and selects the Replace field when replaceFocus is set, otherwise the Find field.
    public void FocusFor(bool replaceFocus)
    {
        // Queued on the dispatcher at Input priority instead of run at once, so the
        // select-and-focus runs after the work in progress on the UI thread.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (replaceFocus) { _replace.SelectAll(); _replace.Focus(); }
            else { _find.SelectAll(); _find.Focus(); }
        }), System.Windows.Threading.DispatcherPriority.Input);
    }

    private void SetStatus(string msg) => _status.Text = msg;

    // Escape interpretation applies to the Find/Replace texts only — never the text being searched.
    private string Prep(string s) => _interpretEsc.IsChecked == true ? Unescape(s) : s;

    // Sets the dialog's checkboxes to the given option state.
    public void SyncOptions(bool mc, bool ww, bool wrap, bool esc)
    {
        _matchCase.IsChecked = mc;
        _wholeWord.IsChecked = ww;
        _wrapAround.IsChecked = wrap;
        _interpretEsc.IsChecked = esc;
    }

    /// <summary>
    /// Sends all four values together, with a null IsChecked treated as false, so the toolbar's
    /// copy matches the whole dialog after any single change.
    /// </summary>
    private void PushOptions() =>
        _owner.SetSearchOptions(_matchCase.IsChecked == true, _wholeWord.IsChecked == true,
            _wrapAround.IsChecked == true, _interpretEsc.IsChecked == true);

    /// <summary>
    /// Inserts at the caret and ignores any selection length, so selected text is kept. Example: if
    /// Find holds "ab" with the caret at 1, inserting \t gives "a\tb" and moves the caret to 3,
    /// just after the token.
    /// </summary>
    private void InsertToken(string tok)
    {
        var box = _lastField ?? _find;
        string text = box.Text ?? "";
        int start = box.SelectionStart;
        // A caret position outside the text makes the token go at the end.
        if (start < 0 || start > text.Length) start = text.Length;
        box.Text = text.Substring(0, start) + tok + text.Substring(start);
        box.SelectionStart = start + tok.Length;
        box.Focus();
    }

    /// <summary>
    /// The page and all options are read when the button is clicked. The status only reports
    /// whether FindAsync returned true, with wrapping taken from the Wrap around checkbox.
    /// </summary>
    private async void DoFindNext()
    {
        var page = _getPage();
        string find = Prep(_find.Text ?? "");
        if (page == null || find.Length == 0) { SetStatus("Nothing to find."); return; }
        bool found = await page.FindAsync(find, _matchCase.IsChecked == true, _wholeWord.IsChecked == true,
            _wrapAround.IsChecked == true, false);
        SetStatus(found ? "Found." : "Not found.");
    }

    /// <summary>
    /// The in-place check ignores Whole word and compares the whole selection with the prepared
    /// Find text. A selection that merely contains the text is not replaced, and the call just
    /// moves to the next match. After an in-place replace, the status stays "Replaced." unless no
    /// further match is found.
    /// </summary>
    private async void DoReplace()
    {
        var page = _getPage();
        string what = Prep(_find.Text ?? ""), with = Prep(_replace.Text ?? "");
        if (page == null || what.Length == 0) { SetStatus("Nothing to replace."); return; }

        // If the current selection is exactly the searched text, replace it in place; then move on to the next match.
        string sel = await page.GetSelectionTextAsync();
        // With Match case off, a selected "Foo" counts as a match for a Find of "foo".
        var cmp = _matchCase.IsChecked == true ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        bool replacedInPlace = false;
        if (sel.Length > 0 && string.Equals(sel, what, cmp))
        {
            page.ReplaceSelection(with);
            replacedInPlace = true;
            SetStatus("Replaced.");
        }
        bool found = await page.FindAsync(what, _matchCase.IsChecked == true, _wholeWord.IsChecked == true,
            _wrapAround.IsChecked == true, false);
        if (!found) SetStatus(replacedInPlace ? "Replaced. No more matches." : "Not found.");
    }

    /// <summary>
    /// The Wrap around checkbox is ignored here. Each pass searches forward from the previous
    /// replacement until FindAsync fails.
    /// </summary>
    private async void DoReplaceAll()
    {
        var page = _getPage();
        string what = Prep(_find.Text ?? ""), with = Prep(_replace.Text ?? "");
        if (page == null || what.Length == 0) { SetStatus("Nothing to replace."); return; }

        // Collapse to the very start so the first Find matches anything, then loop replacing whatever is selected.
        page.CollapseToStart();
        int count = 0;
        // The cap is tested before each search, so at most 100000 replacements are made even if
        // matches remain.
        while (count < 100000 && await page.FindAsync(what, _matchCase.IsChecked == true, _wholeWord.IsChecked == true,
                                                      false, false))   // no wrap — only the occurrences after the start
        {
            // The selection is the match FindAsync selected; the loop is capped in case replacing keeps producing matches.
            page.ReplaceSelection(with);
            count++;
        }
        // Example: one replacement gives "Replaced 1 occurrence.", and three give "Replaced 3
        // occurrences.".
        SetStatus(count == 0 ? "Not found." : $"Replaced {count} occurrence{(count == 1 ? "" : "s")}.");
        // The logged texts are the prepared ones. With escapes on, they hold the control
        // characters rather than the backslash forms.
        FENVETIA.Core.Utils.Logger.Log($"[HtmlTools] ReplaceAll '{what}' -> '{with}' count={count}");
    }

    // Supported escapes: \t \r \n \0 \f \v \s \\ \xNN; any other escaped character stands for itself.
    private static string Unescape(string s)
    {
        // Null, empty or backslash-free input is returned as it is, without building a copy.
        if (string.IsNullOrEmpty(s) || s.IndexOf('\\') < 0) return s;
        var sb = new StringBuilder(s.Length);
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            // A backslash as the last character has nothing after it to escape and is kept, so
            // "ab\" stays unchanged.
            if (c != '\\' || i + 1 >= s.Length) { sb.Append(c); continue; }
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
                // Both following characters must be hex digits. If not, the when clause fails,
                // default appends the letter x, and the next characters are copied as plain text.
                // Example: \xA0 becomes the single character with code 0xA0 and i skips both
                // digits, while \xZ1 becomes xZ1.
                case 'x' when i + 2 < s.Length && Uri.IsHexDigit(s[i + 1]) && Uri.IsHexDigit(s[i + 2]):
                    sb.Append((char)Convert.ToInt32(s.Substring(i + 1, 2), 16));
                    i += 2;
                    break;
                // Example: \q becomes q and \. becomes a period.
                default: sb.Append(n); break;
            }
        }
        return sb.ToString();
    }
}
