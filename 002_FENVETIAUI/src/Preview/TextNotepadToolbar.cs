/*
 * Builds a notepad-style toolbar strip that drives whichever page TextBox is attached, and keeps
 * that page's display, delimiter, spell and print settings in its own fields. AttachTo unhooks the
 * previous editor, subscribes to the new one and either pushes the toolbar's state onto it or
 * adopts the editor's own look. It then schedules LoadForCurrentPage, which restores stored
 * settings once the page is in place. ConfigurePersistence must supply the repository and the
 * session and page getters first. Every user change goes through ApplyDisplay, which updates the
 * editor, and Persist, which writes the same JSON as the page record and as the session default.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Markup;
using System.Windows.Automation;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using FENVETIA.Core.Services;
using FENVETIA.Core.Utils;
using FENVETIA.UI.Controls;
using FENVETIA.UI.Services;

namespace FENVETIA.UI.Preview
{
    /// <summary>
    /// Notepad-style formatting toolbar docked above the TXT page viewer:
    /// Undo / Redo | Find / Replace / Go To | Font / Size / Wrap | Text tools |
    /// delimiter combo + COL/ROW + Apply | New Pg | More (Word Wrap, Line
    /// Numbers, Spell check, Count, Print Preview, Print, Page Setup).
    /// Wrap toggles TextBox.TextWrapping on the real page editor.
    /// </summary>
    public sealed class TextNotepadToolbar : UserControl
    {
        /// <summary>
        /// Host strip for every strip control added in the constructor; it is the control's
        /// Content, so the status line is not inside it.
        /// </summary>
        private readonly OverflowBar _bar;
        /// <summary>
        /// Button fields kept for later use: enabled-state refresh, menu placement targets and
        /// overflow menu factories.
        /// </summary>
        private readonly Button _undoBtn, _redoBtn, _moreBtn, _fontBtn, _sizeBtn, _gotoBtn;
        private readonly Button _newPgBtn;
        private readonly System.Windows.Controls.Primitives.ToggleButton _wrapBtn;
        private readonly Button _textBtn;
        private readonly TextBlock _status;
        /// <summary>
        /// One-shot 200 ms debounce timer: QueueStatus restarts it on each edit or caret move, and
        /// its Tick stops it before calling UpdateStatus, so a burst of keystrokes yields a single
        /// status refresh.
        /// </summary>
        private readonly DispatcherTimer _statusTimer;

        /// <summary>Bottom-edge status line (the viewer embeds this).</summary>
        public FrameworkElement StatusElement => _status;

        /// <summary>
        /// Page editor currently attached, or null between pages; each action copies it into a
        /// local and returns when it is null.
        /// </summary>
        private TextBox _tb;
        /// <summary>
        /// Display state of the attached page. ApplyDisplay pushes it onto _tb, CaptureSettings
        /// serializes it and ApplySettings restores it; these defaults match the fallbacks
        /// ApplySettings uses for blank or out-of-range values.
        /// </summary>
        private bool _wrap = true;
        private double _fontSize = 12;
        private FontFamily _fontFamily = new FontFamily("Consolas");
        private bool _bold, _italic, _underline;
        private bool _hasUserPrefs;     // user explicitly styled this page
        private bool _landscape;        // notepad page orientation
        private double _marginMm = 20;  // notepad page margin (uniform, mm)
        private string _marginUnit = "mm"; // display unit for the margin
        private bool _lineNumbers;      // optional line-number gutter
        // Remembers the last non-empty delimiter + what mode applied it, so an
        // Apply with no delimiter left toggles back to the original.
        private string _lastDelim = ",";
        /// <summary>
        /// Records which replacement the last successful Apply made, so the toggle-back branch of
        /// ApplyDelim knows whether to turn TABs or line breaks back into _lastDelim.
        /// </summary>
        private enum DelimMode { Col, Row }
        private DelimMode _lastMode = DelimMode.Col;
        /// <summary>
        /// True after an Apply that actually replaced the delimiter; the next Apply on a body with
        /// no delimiter left then reverts instead of doing nothing. AttachTo resets it, and it is
        /// cleared when settings come from the session default.
        /// </summary>
        private bool _delimApplied;
        /// <summary>
        /// Adorner that draws the line numbers on the current editor; null whenever no gutter is
        /// drawn, which is what ApplyLineNumbers checks to avoid adding a second one.
        /// </summary>
        private LineNumberAdorner _lnAdorner;
        private MenuItem _lineNumItem;
        /// <summary>
        /// Left padding in device-independent pixels reserved for the numbers; the same width is
        /// passed to LineNumberAdorner so the numbers and the text line up.
        /// </summary>
        private const double GutterWidth = 44;
        private readonly ComboBox _delimCombo;
        private readonly CheckBox _colChk, _rowChk;
        private readonly Button _applyDelimBtn;
        /// <summary>
        /// Set while code changes COL/ROW itself, so their Checked handlers skip the
        /// mutual-exclusion step and do not recurse into each other.
        /// </summary>
        private bool _muteChk;

        // ---- per-page displayed-text settings (persisted) ----
        // One settings record per NOTEPAD page (session|TXT|pageNo); the page
        // picks it up when it changes and saves its own edits back.
        private TextPageSettingsRepository _repo;
        /// <summary>
        /// Getters are called at save and load time, not at configuration time, so they report the
        /// page shown at that moment; a blank session or a page number of 0 or less means there is
        /// no per-page record to use.
        /// </summary>
        private Func<string> _sessionGetter;
        private Func<int> _pageGetter;
        /// <summary>
        /// True while ApplySettings restores a record, so any Persist reached synchronously during
        /// the restore returns without writing a half-applied state back.
        /// </summary>
        private bool _suppressSave;
        private bool _spell;                       // off per page
        private MenuItem _spellItem;               // More menu mirror

        // More-menu controls. Every item below is also in BuildMoreItems
        // (the cog overflow of this same strip).
        private ContextMenu _moreMenu;
        /// <summary>
        /// Word Wrap item of the persistent More menu; ShowMoreMenu copies _wrap into it before
        /// each opening.
        /// </summary>
        private MenuItem _wrapItem;

        // Find & Replace (modeless, own window).
        private TextFindReplaceWindow _frWindow;

        /// <summary>
        /// Raised by New Pg; the toolbar only logs the click, and the handler decides how the new
        /// page is made.
        /// </summary>
        public event EventHandler SaveCbNewPageRequested;

        /// <summary>
        /// Creates the controls, wires their handlers and adds them to the strip in display order.
        /// Apply Delim starts disabled; the enabled state of Undo and Redo is first set when
        /// AttachTo calls RefreshUndoRedo.
        /// </summary>
        public TextNotepadToolbar()
        {
            _bar = new OverflowBar { VerticalAlignment = VerticalAlignment.Center };
            AutomationProperties.SetAutomationId(_bar, "TxtToolbar");

            // Undo and Redo act on the attached editor's own undo stack, refresh both buttons
            // because CanUndo and CanRedo have just changed, and hand focus back so typing carries
            // on in the page.
            _undoBtn = MakeBtn("Undo", "Undo the last edit (Ctrl+Z)", (s, e) =>
            {
                _tb?.Undo(); RefreshUndoRedo(); _tb?.Focus();
            });
            _redoBtn = MakeBtn("Redo", "Redo the last undone edit (Ctrl+Y)", (s, e) =>
            {
                _tb?.Redo(); RefreshUndoRedo(); _tb?.Focus();
            });
            // Find and Replace open the same modeless window; the flag only selects which field
            // gets focus.
            var findBtn = MakeBtn("Find", "Find text in this page (Ctrl+F)", (s, e) => OpenFindReplace(false));
            var replaceBtn = MakeBtn("Replace", "Find and replace text in this page (Ctrl+H)", (s, e) => OpenFindReplace(true));
            _fontBtn = MakeBtn("Font", "Font family and size for this page", (s, e) => ChooseFont());
            _sizeBtn = MakeBtn("Size", "Displayed text size for this page", (s, e) => ChooseSize());
            _gotoBtn = MakeBtn("Go To", "Go to a line number (Ctrl+G)", (s, e) => GoToLine());
            _moreBtn = MakeBtn("More ▾", "More text tools: Word Wrap, Line Numbers, Spell check, Count, Print preview, Print, Page Setup",
                (s, e) => ShowMoreMenu());
            // Every More item is also offered in the cog overflow, so the
            // controls behind this button stay reachable when the strip shrinks.
            OverflowBar.SetMenuFactory(_moreBtn, () => new object[]
            {
                SubMenu("More", "\uE712", BuildMoreItems()),
            });
            // Size gets its own presets flyout in the overflow.
            OverflowBar.SetMenuFactory(_sizeBtn, () => new object[]
            {
                SubMenu("Size", "\uE8E9", BuildSizeItems()),
            });
            // Word Wrap is a first-class toggle in the strip; the More menu's
            // Word Wrap item mirrors it.
            _wrapBtn = ToolbarKit.Toggle("\uE751", "Wrap", "Wrap",
                "Word wrap - long lines continue on the next line",
                "TxtWrap");
            // Both toggle events route through SetWrap, which ignores them while SyncWrapButton is
            // writing IsChecked, so only a user click counts as a wrap choice.
            _wrapBtn.Checked += (s, e) => SetWrap(true);
            _wrapBtn.Unchecked += (s, e) => SetWrap(false);
            _textBtn = MakeBtn("Text ▾",
                "Text tools: change case, sort / trim / de-duplicate lines, insert date and time\n" +
                "(acts on the selection, or on the page body below the title line)",
                (s, e) => ShowTextMenu());
            AutomationProperties.SetAutomationId(_textBtn, "TxtTextTools");
            OverflowBar.SetMenuFactory(_textBtn, () => new object[]
            {
                SubMenu("Text tools", "\uE8D2", BuildTextItems()),
            });

            // Editable combo: ApplyDelim and CaptureSettings read its Text rather than the
            // selected item, so any typed string, including one of several characters, works as
            // the delimiter.
            _delimCombo = new ComboBox { IsEditable = true, Width = 62, Height = 24,
                                         Margin = new Thickness(0, 0, 4, 0),
                                         VerticalContentAlignment = VerticalAlignment.Center,
                                         ToolTip = "Delimiter - pick one or type your own (the box text IS the delimiter)" };
            foreach (var d in new[] { ",", ";", "|", ":" }) _delimCombo.Items.Add(d);
            _delimCombo.Text = ",";
            // The delimiter is saved when a preset is picked or the box loses focus; typing alone
            // does not save it. A pick reaches the box text only after SelectionChanged.
            _delimCombo.SelectionChanged += (s, e) => Dispatcher.BeginInvoke(new Action(Persist));
            // Losing focus is the moment a typed delimiter gets saved.
            _delimCombo.LostFocus += (s, e) => Persist();

            _colChk = new CheckBox { Content = "COL", VerticalAlignment = VerticalAlignment.Center,
                                     Margin = new Thickness(0, 0, 4, 0),
                                     ToolTip = "Columns: replace the delimiter with TAB" };
            _rowChk = new CheckBox { Content = "ROW", VerticalAlignment = VerticalAlignment.Center,
                                     Margin = new Thickness(0, 0, 4, 0),
                                     ToolTip = "Rows: replace the delimiter with a new line (CR/LF)" };
            // COL and ROW exclude each other: ticking one clears the other under _muteChk. For
            // example, with COL ticked, ticking ROW clears COL, and Apply stays enabled with ROW
            // alone; the cleared box's Unchecked handler just recomputes Apply.
            _colChk.Checked += (s, e) => { if (_muteChk) return; if (_rowChk.IsChecked == true) { _muteChk = true; _rowChk.IsChecked = false; _muteChk = false; } UpdateApplyEnabled(); };
            _colChk.Unchecked += (s, e) => UpdateApplyEnabled();
            _rowChk.Checked += (s, e) => { if (_muteChk) return; if (_colChk.IsChecked == true) { _muteChk = true; _colChk.IsChecked = false; _muteChk = false; } UpdateApplyEnabled(); };
            _rowChk.Unchecked += (s, e) => UpdateApplyEnabled();

            _applyDelimBtn = MakeBtn("Apply Delim", "Apply the delimiter change to the page body (the title line is left alone)",
                (s, e) => ApplyDelim());
            _applyDelimBtn.IsEnabled = false;   // until COL or ROW is ticked

            // Logs the click and raises SaveCbNewPageRequested with no arguments; nothing here
            // creates or re-titles a page.
            _newPgBtn = MakeBtn("New Pg", "Create a new next page via Save CB, then prompt to re-title it",
                (s, e) => { Logger.Log("[NewPg] toolbar 'New Pg' clicked"); SaveCbNewPageRequested?.Invoke(this, EventArgs.Empty); });

            // Automation ids for UI tests.
            AutomationProperties.SetAutomationId(_undoBtn, "TxtUndo");
            AutomationProperties.SetAutomationId(_redoBtn, "TxtRedo");
            AutomationProperties.SetAutomationId(findBtn, "TxtFind");
            AutomationProperties.SetAutomationId(replaceBtn, "TxtReplace");
            AutomationProperties.SetAutomationId(_moreBtn, "TxtMore");
            // Order: Undo/Redo first (edit history), then Find / Replace /
            // Go To, then Font / Size / Wrap, Text tools, the delimiter
            // group, New Pg and More.
            _bar.Add(_undoBtn);
            _bar.Add(_redoBtn);
            _bar.AddDivider();
            _bar.Add(findBtn);
            _bar.Add(replaceBtn);
            _bar.Add(_gotoBtn);
            _bar.AddDivider();
            _bar.Add(_fontBtn);
            _bar.Add(_sizeBtn);
            _bar.Add(_wrapBtn);
            _bar.AddDivider();
            _bar.Add(_textBtn);
            _bar.AddDivider();
            // The four delimiter controls share one horizontal StackPanel, so the strip adds them
            // as a single item.
            var delimGroup = new StackPanel { Orientation = Orientation.Horizontal,
                                              VerticalAlignment = VerticalAlignment.Center };
            delimGroup.Children.Add(_delimCombo);
            delimGroup.Children.Add(_colChk);
            delimGroup.Children.Add(_rowChk);
            delimGroup.Children.Add(_applyDelimBtn);
            // The delimiter combo's overflow entry names itself in the
            // layout (a combo has no glyph/title of its own to read).
            OverflowBar.SetMenuLabel(_delimCombo, "Delimiter box");
            _bar.Add(delimGroup);
            _bar.AddDivider();
            _bar.Add(_newPgBtn);
            _bar.AddDivider();
            _bar.Add(_moreBtn);
            // Built once here; the More button opens this persistent menu, while the overflow copy
            // is rebuilt by BuildMoreItems each time it is shown.
            BuildMoreMenu();

            // Status line (line/words/characters) - updates on selection and
            // edit, debounced so typing stays responsive.
            _status = ToolbarKit.StatusLine("TxtStatus");

            // 200 ms after the last queued change the status line is recomputed.
            _statusTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
            _statusTimer.Tick += (s, e) => { _statusTimer.Stop(); UpdateStatus(); };

            Content = _bar;   // status lives on the viewer's bottom edge
        }

        // ---------------- attach view + persistence ----------------

        public void AttachTo(TextBox tb)
        {
            // Unhooks the previous editor's handlers, highlights and adorner first, so the toolbar
            // never listens to two editors after a page switch.
            DetachCurrent();
            _tb = tb;
            // With no editor, Undo and Redo become disabled and the status line is cleared; the
            // display fields stay as they are for the next page.
            if (tb == null) { RefreshUndoRedo(); UpdateStatus(); return; }
            // Once the user has styled a page or settings were loaded, the toolbar's fields are
            // forced onto the new editor; otherwise the toolbar adopts the editor's wrap, font and
            // style so a later Persist saves what the page actually shows. Any text decoration at
            // all counts as underline.
            if (_hasUserPrefs) ApplyDisplay();                 // user choices win
            else { _wrap = tb.TextWrapping != TextWrapping.NoWrap;
                   _fontFamily = tb.FontFamily; _fontSize = tb.FontSize;
                   _bold = tb.FontWeight == FontWeights.Bold;
                   _italic = tb.FontStyle == FontStyles.Italic;
                   _underline = tb.TextDecorations != null && tb.TextDecorations.Count > 0;
                   tb.HorizontalScrollBarVisibility = _wrap ? ScrollBarVisibility.Disabled : ScrollBarVisibility.Auto;
                   SyncWrapButton(); ApplySpell(); }           // per-page statuses stay default until set
            // Subscribed after DetachCurrent, so each handler is attached once to the current
            // editor only.
            tb.TextChanged += OnTbTextChanged;
            tb.PreviewKeyDown += OnTbPreviewKeyDown;
            tb.SelectionChanged += OnTbSelectionChanged;
            AutomationProperties.SetAutomationId(tb, "TxtPageText");
            RefreshUndoRedo(); QueueStatus();
            // Per-page transformer state: a newly selected notepad page starts
            // fresh (Apply unticked), even though the toolbar instance is shared.
            _delimApplied = false;
            // The boxes are cleared under _muteChk, then Apply's enabled state is recomputed for
            // the new editor.
            _muteChk = true;
            _colChk.IsChecked = false; _rowChk.IsChecked = false;
            _muteChk = false;
            UpdateApplyEnabled();
            // Line numbers were torn off with the old view - rewire them to this
            // freshly-built page.
            _lnAdorner = null;
            // The adorner layer is looked up from the editor, which needs the new page in the
            // visual tree, so the gutter is rebuilt at Loaded priority instead of now.
            if (_lineNumbers)
                Dispatcher.BeginInvoke(new Action(ApplyLineNumbers),
                    System.Windows.Threading.DispatcherPriority.Loaded);
            // deferred until the new page is in place
            Dispatcher.BeginInvoke(new Action(LoadForCurrentPage),
                System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Reverses what AttachTo added to the editor. Removing the adorner may throw if its layer
        /// is gone; that exception is swallowed and the field is cleared either way, so the next
        /// attach can rebuild the gutter.
        /// </summary>
        private void DetachCurrent()
        {
            if (_tb != null)
            {
                _tb.TextChanged -= OnTbTextChanged;
                _tb.PreviewKeyDown -= OnTbPreviewKeyDown;
                _tb.SelectionChanged -= OnTbSelectionChanged;
                MatchHighlightAdorner.Clear(_tb);
                if (_lnAdorner != null)
                {
                    try { AdornerLayer.GetAdornerLayer(_tb)?.Remove(_lnAdorner); }
                    catch { }
                    _lnAdorner = null;
                }
            }
        }

        /// <summary>
        /// Undo and Redo are refreshed at once on each edit; the status line waits for the
        /// debounce.
        /// </summary>
        private void OnTbTextChanged(object sender, TextChangedEventArgs e)
        {
            RefreshUndoRedo(); QueueStatus();
        }

        /// <summary>
        /// Caret and selection moves only change the position part of the status, so they go
        /// through the debounce as well.
        /// </summary>
        private void OnTbSelectionChanged(object sender, RoutedEventArgs e) => QueueStatus();

        // Find / Go To keystrokes while the page body has focus: the strip's
        // buttons only carry the shortcut hint in their tooltip, so Ctrl+F /
        // Ctrl+H / Ctrl+G must work on the page editor too.
        private void OnTbPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Only the Control bit is tested, so Ctrl+Shift+F and similar also match; Handled
            // stops the TextBox from treating these keys itself.
            if ((Keyboard.Modifiers & ModifierKeys.Control) != 0)
            {
                if (e.Key == System.Windows.Input.Key.F) { OpenFindReplace(false); e.Handled = true; }
                else if (e.Key == System.Windows.Input.Key.H) { OpenFindReplace(true); e.Handled = true; }
                else if (e.Key == System.Windows.Input.Key.G) { GoToLine(); e.Handled = true; }
            }
        }

        /// <summary>
        /// Writes every display field onto the attached editor. The horizontal scrollbar is
        /// disabled while wrapping because no line is then wider than the view; the gutter, wrap
        /// toggle and spell check are re-synced so all views agree with the fields.
        /// </summary>
        private void ApplyDisplay()
        {
            var tb = _tb;
            if (tb == null) return;
            tb.TextWrapping = _wrap ? TextWrapping.Wrap : TextWrapping.NoWrap;
            tb.HorizontalScrollBarVisibility = _wrap
                ? ScrollBarVisibility.Disabled
                : ScrollBarVisibility.Auto;
            tb.FontFamily = _fontFamily;
            tb.FontSize = _fontSize;
            tb.FontWeight = _bold ? FontWeights.Bold : FontWeights.Normal;
            tb.FontStyle = _italic ? FontStyles.Italic : FontStyles.Normal;
            tb.TextDecorations = _underline ? System.Windows.TextDecorations.Underline : null;
            if (_lineNumbers) ApplyLineNumbers();
            SyncWrapButton();                                  // tandem with the More item
            ApplySpell();
        }

        // Wrap lives in the panel as a toggle; the one flag feeds the page
        // view and the More menu's copy.
        private bool _muteWrap;
        /// <summary>
        /// The toggle's Checked or Unchecked event fires synchronously inside this assignment;
        /// SetWrap sees _muteWrap and returns, so a sync neither marks the page as user-styled nor
        /// saves it. The finally clause always resets the flag.
        /// </summary>
        private void SyncWrapButton()
        {
            _muteWrap = true;
            try { _wrapBtn.IsChecked = _wrap; }
            finally { _muteWrap = false; }
        }
        /// <summary>
        /// User path for the strip toggle: stores the choice, marks the page as user-styled,
        /// updates the editor, then saves.
        /// </summary>
        private void SetWrap(bool on)
        {
            if (_muteWrap) return;
            _wrap = on;
            _hasUserPrefs = true;
            ApplyDisplay();
            Persist();
        }

        // Spell check stays off by default on every page.
        private void ApplySpell()
        {
            // The language is set only when spell check turns on; turning it off just disables
            // checking. Failures are logged, not rethrown, so a toggle never breaks the toolbar.
            var tb = _tb;
            if (tb == null) return;
            try
            {
                if (_spell) tb.Language = System.Windows.Markup.XmlLanguage.GetLanguage("en-GB");
                System.Windows.Controls.SpellCheck.SetIsEnabled(tb, _spell);
                if (_spell) SpellingService.Attach(tb);   // Ignore All / Add to Dictionary on wavy words
            }
            catch (Exception ex) { Logger.Log("[TxtTools] spell check: " + ex.Message); }
        }

        /// <summary>
        /// Stop then Start restarts the interval; keystrokes 100 ms apart keep pushing it back, and
        /// the status updates 200 ms after the last one.
        /// </summary>
        private void QueueStatus() { _statusTimer.Stop(); _statusTimer.Start(); }

        /// <summary>
        /// A note is shown only while DateTime.Now is before _statusNoteUntil; UpdateStatus checks
        /// this on every refresh.
        /// </summary>
        private DateTime _statusNoteUntil = DateTime.MinValue;
        private string _statusNote = "";
        /// <summary>Shows a note in the status line for a few seconds.</summary>
        private void SetStatusNote(string note)
        {
            // The note lasts 5 seconds; a separate 5.2-second timer fires just after that deadline
            // so UpdateStatus runs once more and drops the note. Each call starts its own timer,
            // and an older timer firing early only refreshes while the newer note is still in
            // force.
            _statusNote = note;
            _statusNoteUntil = DateTime.Now.AddSeconds(5);
            UpdateStatus();
            var t = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5.2) };
            t.Tick += (s, e) => { t.Stop(); UpdateStatus(); };
            t.Start();
        }

        /// <summary>
        /// Position is computed directly from the text: the line is 1 plus the LFs before the
        /// caret, and the column is the offset from the last LF. For "ab\ncd" with the caret at 4,
        /// one LF precedes it, so Ln 2; the line starts at 3, so Col 2. Any exception leaves the
        /// previous status text in place.
        /// </summary>
        private void UpdateStatus()
        {
            var tb = _tb;
            if (tb == null) { _status.Text = ""; return; }
            try
            {
                string text = tb.Text ?? "";
                // The caret is clamped into 0..Length, so a stale CaretIndex cannot index past the
                // text.
                int caret = Math.Max(0, Math.Min(tb.CaretIndex, text.Length));
                int line = 1;
                for (int i = 0; i < caret; i++) if (text[i] == '\n') line++;
                // A caret at 0 is special-cased because LastIndexOf with a start index of -1 is
                // not valid.
                int ls = caret == 0 ? 0 : text.LastIndexOf('\n', caret - 1) + 1;
                int col = caret - ls + 1;
                // Word, character and line counts come from TextTransforms.Count; the no-space
                // count is not shown here.
                var (words, chars, charsNoSpace, lines) = TextTransforms.Count(text);
                string pos = $"Ln {line}, Col {col}";
                if (tb.SelectionLength > 0) pos += $"   ·   {tb.SelectionLength:N0} selected";
                string counts = $"   ·   {words:N0} words   ·   {chars:N0} characters   ·   {lines:N0} lines";
                string extra = _spell ? "   ·   spell check en-GB" : "";
                string note = (_statusNote.Length > 0 && DateTime.Now < _statusNoteUntil)
                    ? "   ·   " + _statusNote : "";
                _status.Text = pos + counts + extra + note;
            }
            catch { }
        }

        // ---------------- line numbers ----------------

        // Opt-in, per page: a gutter is padded into the left edge and the
        // numbers are drawn by an adorner.
        private void ApplyLineNumbers()
        {
            // Turning numbers on sets the left padding to GutterWidth, keeps the other sides, and
            // adds an adorner only when a layer exists and none is present; if the layer is not
            // yet available only the padding is set, and a later call adds the adorner. Turning
            // them off removes the adorner and zeroes the left padding.
            var tb = _tb;
            if (tb == null) return;
            var layer = AdornerLayer.GetAdornerLayer(tb);
            if (_lineNumbers)
            {
                tb.Padding = new Thickness(GutterWidth, tb.Padding.Top, tb.Padding.Right, tb.Padding.Bottom);
                if (layer != null && _lnAdorner == null)
                {
                    _lnAdorner = new LineNumberAdorner(tb, GutterWidth);
                    layer.Add(_lnAdorner);
                }
                // Forces a redraw so the numbers follow the new padding and the current text.
                _lnAdorner?.InvalidateVisual();
            }
            else
            {
                if (_lnAdorner != null)
                {
                    try { layer?.Remove(_lnAdorner); } catch { }
                    _lnAdorner = null;
                }
                tb.Padding = new Thickness(0, tb.Padding.Top, tb.Padding.Right, tb.Padding.Bottom);
            }
        }

        // ---------------- per-page persistence ----------------

        public void ConfigurePersistence(TextPageSettingsRepository repo,
                                         Func<string> sessionGetter, Func<int> pageGetter)
        {
            // Until this runs, _repo is null and both Persist and LoadForCurrentPage return
            // without doing anything.
            _repo = repo; _sessionGetter = sessionGetter; _pageGetter = pageGetter;
        }

        /// <summary>
        /// Snapshot of all persisted state; a null font family falls back to "Consolas" and a
        /// missing combo to ",". The delimiter mode is stored as the strings "Row" or "Col".
        /// </summary>
        private NotepadPageSettings CaptureSettings() => new NotepadPageSettings
        {
            Wrap = _wrap,
            Font = _fontFamily?.Source ?? "Consolas",
            Size = _fontSize,
            Bold = _bold, Italic = _italic, Underline = _underline,
            LineNumbers = _lineNumbers,
            Delimiter = _delimCombo?.Text ?? ",",
            DelimMode = _lastMode == DelimMode.Row ? "Row" : "Col",
            DelimApplied = _delimApplied,
            LastDelim = _lastDelim,
            Landscape = _landscape,
            MarginMm = _marginMm,
            MarginUnit = _marginUnit,
            SpellCheck = _spell,
        };

        /// <summary>
        /// Restores a stored record, repairing bad values. A size outside 6..72 becomes 12 (so 0
        /// becomes 12, and 72 is kept), a margin of 0 or less becomes 20 mm, any unit other than
        /// "in" becomes mm, and a blank font becomes Consolas.
        /// </summary>
        private void ApplySettings(NotepadPageSettings s)
        {
            _suppressSave = true;
            try
            {
                _wrap = s.Wrap;
                _fontFamily = new FontFamily(string.IsNullOrWhiteSpace(s.Font) ? "Consolas" : s.Font);
                _fontSize = s.Size >= 6 && s.Size <= 72 ? s.Size : 12;
                _bold = s.Bold; _italic = s.Italic; _underline = s.Underline;
                _lineNumbers = s.LineNumbers; _spell = s.SpellCheck;
                _landscape = s.Landscape;
                _marginMm = s.MarginMm > 0 ? s.MarginMm : 20;
                _marginUnit = s.MarginUnit == "in" ? "in" : "mm";
                _lastMode = s.DelimMode == "Row" ? DelimMode.Row : DelimMode.Col;
                _lastDelim = string.IsNullOrEmpty(s.LastDelim) ? "," : s.LastDelim;
                _delimApplied = s.DelimApplied;
                // Loaded settings count as user choices, so a later AttachTo pushes them onto the
                // editor instead of adopting its defaults.
                _hasUserPrefs = true;
                if (_delimCombo != null) _delimCombo.Text = string.IsNullOrEmpty(s.Delimiter) ? "," : s.Delimiter;
                ApplyDisplay();
                // Called explicitly because ApplyDisplay only reaches ApplyLineNumbers when
                // numbers are on; this also tears down a gutter the loaded page does not want.
                ApplyLineNumbers();
            }
            catch { }
            finally { _suppressSave = false; }
        }

        /// <summary>
        /// Writes the same JSON twice: once under (session, "TXT", page) and once as the global
        /// default, so the last styling saved becomes the starting point for pages with no record
        /// of their own. Nothing is written without a session or a positive page number, and any
        /// failure is swallowed.
        /// </summary>
        private void Persist()
        {
            if (_suppressSave || _repo == null) return;
            try
            {
                string session = _sessionGetter?.Invoke();
                int pageNo = _pageGetter?.Invoke() ?? 0;
                if (string.IsNullOrWhiteSpace(session) || pageNo <= 0) return;
                string json = System.Text.Json.JsonSerializer.Serialize(CaptureSettings());
                _repo.Save(session, "TXT", pageNo, json);
                _repo.SaveGlobal(json);   // session default for pages with no settings of their own
            }
            catch { }
        }

        /// <summary>
        /// Looks up the page's own record first, then the global default. If neither exists, the
        /// toolbar keeps its current fields. Loading from the default does not persist anything, so
        /// the page gets its own record only on its first change.
        /// </summary>
        private void LoadForCurrentPage()
        {
            if (_repo == null) return;
            try
            {
                string session = _sessionGetter?.Invoke();
                int pageNo = _pageGetter?.Invoke() ?? 0;
                // per-page settings first; a notepad page never styled
                // inherits the last styling used
                string json = null;
                if (!string.IsNullOrWhiteSpace(session) && pageNo > 0)
                    json = _repo.Load(session, "TXT", pageNo);
                bool fromGlobal = false;
                if (json == null) { json = _repo.LoadGlobal(); fromGlobal = true; }
                if (json == null) return;
                var s = System.Text.Json.JsonSerializer.Deserialize<NotepadPageSettings>(json);
                if (s != null)
                {
                    // The session default carries no applied-delimiter state of its own page.
                    if (fromGlobal) s.DelimApplied = false;
                    ApplySettings(s);
                }
            }
            catch { }
        }

        private void RefreshUndoRedo()
        {
            // Both buttons are disabled when no editor is attached.
            _undoBtn.IsEnabled = _tb != null && _tb.CanUndo;
            _redoBtn.IsEnabled = _tb != null && _tb.CanRedo;
        }

        // ---------------- menus ----------------

        private void BuildMoreMenu()
        {
            // Checkable items toggle IsChecked before Click fires, so each handler reads the new
            // state. The Word Wrap path bypasses SetWrap and marks the page as user-styled itself;
            // ApplyDisplay then re-syncs the strip toggle.
            _moreMenu = new ContextMenu();
            AutomationProperties.SetAutomationId(_moreMenu, "TxtMoreMenu");
            _wrapItem = new MenuItem { Header = "Word Wrap", IsCheckable = true };
            _wrapItem.Click += (s, e) => { _wrap = _wrapItem.IsChecked; _hasUserPrefs = true; ApplyDisplay(); Persist(); };
            _moreMenu.Items.Add(_wrapItem);
            _lineNumItem = new MenuItem { Header = "Line Numbers", IsCheckable = true };
            _lineNumItem.Click += (s, e) => { _lineNumbers = _lineNumItem.IsChecked; ApplyLineNumbers(); Persist(); };
            _moreMenu.Items.Add(_lineNumItem);
            _spellItem = new MenuItem { Header = "Spell check (English UK)", IsCheckable = true };
            AutomationProperties.SetAutomationId(_spellItem, "TxtSpellCheck");
            _spellItem.Click += (s, e) => { _spell = _spellItem.IsChecked; ApplySpell(); UpdateStatus(); Persist(); };
            _moreMenu.Items.Add(_spellItem);
            _moreMenu.Items.Add(new Separator());
            var miCount = new MenuItem { Header = "Character / Word Count…" };
            miCount.Click += (s, e) => ShowCount();
            _moreMenu.Items.Add(miCount);
            _moreMenu.Items.Add(new Separator());
            var miPrev = new MenuItem { Header = "Print Preview…" };
            AutomationProperties.SetAutomationId(miPrev, "TxtPrintPreview");
            miPrev.Click += (s, e) => DoPrintPreview();
            var miPrint = new MenuItem { Header = "Print…" };
            miPrint.Click += (s, e) => DoPrint();
            var miSetup = new MenuItem { Header = "Page Setup…" };
            miSetup.Click += (s, e) => DoPageSetup();
            _moreMenu.Items.Add(miPrev); _moreMenu.Items.Add(miPrint); _moreMenu.Items.Add(miSetup);
        }

        // Every More item - each one is also in the cog overflow, which
        // builds from this same source (one ownership per rendering).
        private IEnumerable<object> BuildMoreItems()
        {
            // An iterator: items are created when the overflow enumerates it, with checks taken
            // from the fields at that moment. New MenuItems are made on every call, since a WPF
            // element can have only one logical parent.
            var wrap = new MenuItem { Header = "Word Wrap", IsCheckable = true, IsChecked = _wrap };
            wrap.Click += (s, e) => { _wrap = wrap.IsChecked; _hasUserPrefs = true; ApplyDisplay(); Persist(); };
            yield return wrap;

            var ln = new MenuItem { Header = "Line Numbers", IsCheckable = true, IsChecked = _lineNumbers };
            ln.Click += (s, e) => { _lineNumbers = ln.IsChecked; ApplyLineNumbers(); Persist(); };
            yield return ln;

            var sp = new MenuItem { Header = "Spell check (English UK)", IsCheckable = true, IsChecked = _spell };
            sp.Click += (s, e) => { _spell = sp.IsChecked; ApplySpell(); UpdateStatus(); Persist(); };
            yield return sp;

            yield return new Separator();
            yield return ToolbarKit.Item("Character / Word Count…", ShowCount);

            yield return new Separator();
            yield return ToolbarKit.Item("Print Preview…", DoPrintPreview);
            yield return ToolbarKit.Item("Print…", DoPrint);
            yield return ToolbarKit.Item("Page Setup…", DoPageSetup);
        }

        // One More-style submenu item with its own glyph, shared by the
        // strip buttons and the overflow offering.
        private static MenuItem SubMenu(string header, string glyph,
            IEnumerable<object> items)
        {
            // The glyph is drawn as text in the Segoe MDL2 Assets icon font, and the given items
            // become the children of the submenu.
            var mi = new MenuItem
            {
                Header = header,
                Icon = new TextBlock { Text = glyph,
                    FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 13 },
            };
            foreach (object it in items) mi.Items.Add(it);
            return mi;
        }

        private void ShowTextMenu()
        {
            // a fresh tree per rendering (one ownership per rendering)
            var m = new ContextMenu();
            AutomationProperties.SetAutomationId(m, "TxtTextMenu");
            foreach (object it in BuildTextItems()) m.Items.Add(it);
            ToolbarKit.Drop(_textBtn, m);
        }

        // The Text ▾ tree, built fresh per rendering.
        private IEnumerable<object> BuildTextItems()
        {
            // Case changes work on characters, so wholeLines is false; line operations pass true
            // so a partial selection grows to whole lines.
            var cases = new MenuItem { Header = "Change case" };
            cases.Items.Add(ToolbarKit.Item("UPPER CASE", () => Transform(TextTransforms.Upper, false, "upper case"), null, "TxtCaseUpper"));
            cases.Items.Add(ToolbarKit.Item("lower case", () => Transform(TextTransforms.Lower, false, "lower case"), null, "TxtCaseLower"));
            cases.Items.Add(ToolbarKit.Item("Title Case", () => Transform(TextTransforms.Title, false, "title case"), null, "TxtCaseTitle"));
            cases.Items.Add(ToolbarKit.Item("Sentence case.", () => Transform(TextTransforms.Sentence, false, "sentence case"), null, "TxtCaseSentence"));
            cases.Items.Add(ToolbarKit.Item("tOGGLE cASE", () => Transform(TextTransforms.Toggle, false, "toggled case"), null, "TxtCaseToggle"));
            yield return cases;

            var lines = new MenuItem { Header = "Lines" };
            lines.Items.Add(ToolbarKit.Item("Sort A → Z", () => Transform(TextTransforms.SortAZ, true, "sorted A-Z"), null, "TxtSortAZ"));
            lines.Items.Add(ToolbarKit.Item("Sort Z → A", () => Transform(TextTransforms.SortZA, true, "sorted Z-A"), null, "TxtSortZA"));
            lines.Items.Add(ToolbarKit.Item("Sort by number (2 before 10)", () => Transform(TextTransforms.SortNumeric, true, "sorted by number"), null, "TxtSortNum"));
            lines.Items.Add(ToolbarKit.Item("Reverse order", () => Transform(TextTransforms.Reverse, true, "reversed"), null, "TxtReverse"));
            lines.Items.Add(new Separator());
            lines.Items.Add(ToolbarKit.Item("Trim spaces at both ends", () => Transform(TextTransforms.TrimLines, true, "trimmed"), null, "TxtTrim"));
            lines.Items.Add(ToolbarKit.Item("Remove duplicate lines", () => Transform(TextTransforms.RemoveDuplicates, true, "duplicates removed"), null, "TxtDedup"));
            lines.Items.Add(ToolbarKit.Item("Remove empty lines", () => Transform(TextTransforms.RemoveEmpty, true, "empty lines removed"), null, "TxtNoEmpty"));
            yield return lines;

            yield return new Separator();
            var dt = new MenuItem { Header = "Insert date / time" };
            // SubmenuOpened bubbles up from nested menus, so only this item's own opening rebuilds
            // the list; each label and value pair becomes an item that inserts the value at the
            // caret.
            dt.SubmenuOpened += (s, e) =>   // built fresh so the clock is current
            {
                if (!ReferenceEquals(e.OriginalSource, dt)) return;
                dt.Items.Clear();
                foreach (var (label, what) in DateTimeInserts.Now())
                {
                    string v = what;
                    dt.Items.Add(ToolbarKit.Item(label, () => InsertText(v)));
                }
            };
            // A disabled placeholder gives the item a child, so it shows as a submenu and can open
            // at all; the handler replaces it.
            dt.Items.Add(new MenuItem { Header = "(opening...)", IsEnabled = false });
            yield return dt;
        }

        /// <summary>
        /// Rewrites the selection, or - with nothing selected - the page body
        /// (the title line is kept out of it).
        /// Whole-line operations always touch complete lines.
        /// </summary>
        private void Transform(Func<string, string> f, bool wholeLines, string what)
        {
            var tb = _tb;
            if (tb == null) return;
            string text = tb.Text ?? "";
            int start, len;
            bool hadSel = tb.SelectionLength > 0;
            if (hadSel)
            {
                start = tb.SelectionStart; len = tb.SelectionLength;
                // Whole-line growth, for example with "zeta\nalpha\nbeta" and a selection from 7
                // of length 5: the start moves back to 5 and the end moves forward to 15, giving
                // "alpha\nbeta". A selection ending right after an LF does not pull in the next
                // line, and a trailing CR is left out.
                if (wholeLines)
                {
                    int end = start + len;
                    int ls = start == 0 ? 0 : text.LastIndexOf('\n', start - 1) + 1;
                    int ee = end > start && text[end - 1] == '\n' ? end - 1 : end;
                    int le = text.IndexOf('\n', ee);
                    if (le < 0) le = text.Length;
                    if (le > ls && text[le - 1] == '\r') le--;
                    start = ls; len = Math.Max(0, le - ls);
                }
            }
            else
            {
                // no selection: the body is everything after the title line
                int tle = text.IndexOfAny(new[] { '\r', '\n' });
                if (tle < 0) { start = 0; len = text.Length; }
                else
                {
                    // A CRLF after the title skips two characters: for "Title\r\nx", tle is 5 and
                    // the body starts at 7.
                    int s0 = (text[tle] == '\r' && tle + 1 < text.Length && text[tle + 1] == '\n') ? tle + 2 : tle + 1;
                    start = s0; len = text.Length - s0;
                }
            }
            // Only a title line, or an empty selection after growth, leaves nothing to change, and
            // no edit is made.
            if (len <= 0) { SetStatusNote("nothing to change"); return; }
            string slice = text.Substring(start, len);
            string res = f(slice);
            // An unchanged result makes no edit, so no empty step is added to the undo history.
            if (res == slice) { SetStatusNote("nothing to change - already " + what); return; }
            tb.Select(start, len);
            tb.SelectedText = res;     // one undo step
            // The result stays selected; a following Transform then acts on that selection instead
            // of recomputing the body.
            tb.Select(start, res.Length);
            tb.Focus();
            SetStatusNote(what + (hadSel ? "" : " (page body - the title line is kept)"));
        }

        private void InsertText(string v)
        {
            var tb = _tb;
            if (tb == null) return;
            // The start is read before replacing, so the caret lands right after the inserted
            // text.
            int at = tb.SelectionStart;
            tb.SelectedText = v;
            tb.Select(at + v.Length, 0);
            tb.Focus();
        }

        private IEnumerable<object> BuildSizeItems()
        {
            // Same presets as ChooseSize. An item is ticked when the size is within 0.5 of it, so
            // 11.6 ticks 12.
            foreach (var sz in new[] { 8, 9, 10, 11, 12, 14, 16, 18, 20, 24, 28, 32, 36, 48, 72 })
            {
                int s = sz;
                var item = new MenuItem { Header = sz.ToString(), IsCheckable = true,
                                          IsChecked = Math.Abs(_fontSize - sz) < 0.5 };
                item.Click += (s2, e2) => { _fontSize = s; _hasUserPrefs = true; ApplyDisplay(); Persist(); };
                yield return item;
            }
        }

        private void ShowMoreMenu()
        {
            // State can change through the strip toggle, the overflow copy or a loaded record, so
            // the checks are copied from the fields before each opening.
            _wrapItem.IsChecked = _wrap;
            _lineNumItem.IsChecked = _lineNumbers;
            _spellItem.IsChecked = _spell;
            _moreMenu.PlacementTarget = _moreBtn;
            _moreMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            _moreMenu.IsOpen = true;
        }

        // ---------------- Find & Replace - modeless, own window ----------------

        private void OpenFindReplace(bool replaceFocus)
        {
            var owner = Window.GetWindow(this);
            if (_frWindow == null)
            {
                // The window gets a getter rather than an editor, so after AttachTo switches pages
                // it works on the new editor; Owner is set only when the window is created.
                _frWindow = new TextFindReplaceWindow(() => _tb) { Owner = owner };
                _frWindow.Closed += (s, e) => _frWindow = null;
            }
            if (!_frWindow.IsVisible) _frWindow.Show();
            _frWindow.Activate();
            _frWindow.FocusFor(replaceFocus);
        }

        // ---------------- Font & Size (per page only) ----------------

        private void ChooseFont()
        {
            var owner = Window.GetWindow(this);
            // The dialog opens with the current values; only OK applies and saves them, and Cancel
            // leaves the page untouched.
            var dlg = new FontChooserWindow(_fontFamily, _fontSize, _bold, _italic, _underline) { Owner = owner };
            if (dlg.ShowDialog() == true)
            {
                _fontFamily = dlg.SelectedFamily;
                _fontSize = dlg.SelectedSize;
                _bold = dlg.Bold; _italic = dlg.Italic; _underline = dlg.Underline;
                _hasUserPrefs = true;
                ApplyDisplay();
                Persist();
            }
        }

        private void ChooseSize()
        {
            // Builds a new preset menu on each click and drops it below the Size button.
            var menu = new ContextMenu();
            foreach (var sz in new[] { 8, 9, 10, 11, 12, 14, 16, 18, 20, 24, 28, 32, 36, 48, 72 })
            {
                int s = sz;
                var item = new MenuItem { Header = sz.ToString(), IsCheckable = true,
                                          IsChecked = Math.Abs(_fontSize - sz) < 0.5 };
                item.Click += (s2, e2) => { _fontSize = s; _hasUserPrefs = true; ApplyDisplay(); Persist(); };
                menu.Items.Add(item);
            }
            menu.PlacementTarget = _sizeBtn;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            menu.IsOpen = true;
        }

        // ---------------- Go To line (Ctrl+G) - dialog ----------------

        private void GoToLine()
        {
            var tb = _tb;
            if (tb == null) return;
            // Lines are counted as in the status line: 1 plus the LFs in the text, so wrapping
            // does not change the numbering.
            string text = tb.Text ?? "";
            // Lines are counted as in the status line: 1 plus the LFs in the text, so wrapping
            // does not change the numbering.
            int total = 1;
            foreach (char ch in text) if (ch == '\n') total++;
            var dlg = new GoToLineWindow(total) { Owner = Window.GetWindow(this) };
            if (dlg.ShowDialog() == true)
            {
                // The requested line is clamped to 1..total. The view scrolls only when layout
                // can map the caret to a visual line.
                int line = Math.Max(1, Math.Min(dlg.Line, total));
                int idx = 0;
                for (int n = 1; n < line; n++) idx = text.IndexOf('\n', idx) + 1;
                if (idx >= 0)
                {
                    tb.Select(idx, 0);
                    tb.Focus();
                    // The visual index counts wrapped rows and is -1 while layout is not ready, in
                    // which case the caret moves but the view is not scrolled.
                    int visual = tb.GetLineIndexFromCharacterIndex(idx);
                    if (visual >= 0) tb.ScrollToLine(visual);
                }
            }
        }

        // ---------------- Delimiter apply / revert ----------------

        // Apply is enabled only while exactly one of COL / ROW is ticked
        // and a page is attached.
        private void UpdateApplyEnabled()
        {
            // XOR of the two ticks; Apply also needs an attached editor.
            bool exactlyOne = (_colChk.IsChecked == true) ^ (_rowChk.IsChecked == true);
            _applyDelimBtn.IsEnabled = exactlyOne && _tb != null;
        }

        /// <summary>
        /// Apply: replaces the delimiter by TAB (COL) or CR/LF (ROW) on every
        /// line EXCEPT the first. If the body has no delimiter left,
        /// toggles back to the last non-empty delimiter.
        /// </summary>
        private void ApplyDelim()
        {
            var tb = _tb;
            if (tb == null) return;
            // The typed box text is the delimiter, and an empty box ends the call at once.
            string delim = _delimCombo.Text ?? "";
            if (delim.Length == 0) return;          // empty delimiter - do nothing
            bool wantCol = _colChk.IsChecked == true;
            bool wantRow = _rowChk.IsChecked == true;
            if (wantCol == wantRow) return;         // exactly one must be ticked

            string text = tb.Text ?? "";
            // split off the first line so it is never touched
            string first, restSep, rest;
            // The first line and its exact terminator (CRLF, LF or CR) are kept aside and rejoined
            // unchanged at the end.
            int tle = text.IndexOfAny(new[] { '\r', '\n' });
            if (tle < 0) { first = text; restSep = ""; rest = ""; }
            else if (text[tle] == '\r' && tle + 1 < text.Length && text[tle + 1] == '\n')
            { first = text.Substring(0, tle);   restSep = "\r\n"; rest = text.Substring(tle + 2); }
            else { first = text.Substring(0, tle);   restSep = text[tle].ToString();  rest = text.Substring(tle + 1); }

            string replacement = wantCol ? "\t" : "\r\n";
            string newRest;
            // For example, with COL, "," and the body "a,b\r\nc,d", the result is "a\tb\r\nc\td",
            // and the mode and delimiter are remembered. A second Apply finds no "," left and
            // takes the toggle-back branch, which turns TABs back into "," using the remembered
            // mode, not the box that is ticked now.
            if (rest.Contains(delim))
            {
                newRest = rest.Replace(delim, replacement);
                _lastMode = wantCol ? DelimMode.Col : DelimMode.Row;
                _lastDelim = delim;
                _delimApplied = true;
            }
            else if (_delimApplied)
            {
                // toggle back
                newRest = _lastMode == DelimMode.Col
                    ? rest.Replace("\t", _lastDelim)
                    : rest.Replace("\r\n", _lastDelim).Replace("\n", _lastDelim).Replace("\r", _lastDelim);
                _delimApplied = false;
            }
            else newRest = rest;   // nothing to do

            string newText = first + restSep + newRest;
            // The whole text is replaced through the selection so the edit goes onto the TextBox
            // undo stack.
            tb.SelectAll();
            tb.SelectedText = newText;
            tb.Focus();

            // unselect both after every outcome
            _muteChk = true;
            _colChk.IsChecked = false; _rowChk.IsChecked = false;
            _muteChk = false;
            UpdateApplyEnabled();
            // Saves the applied flag, the mode and the last delimiter, so the toggle-back still
            // works when the page is shown again.
            Persist();
        }

        // ---------------- Character / Word count ----------------

        private void ShowCount()
        {
            // Counts are computed here independently of the status line. For "one two\r\nthree":
            // 14 characters, 11 without spaces, 3 words and 2 lines; a trailing line break adds
            // one empty segment to the line count.
            string text = _tb?.Text ?? "";
            int withSpaces = text.Length;
            int noSpaces = 0;
            foreach (char ch in text) if (!char.IsWhiteSpace(ch)) noSpaces++;
            int words = text.Split(new[] { ' ', '\t', '\r', '\n', '\f', '\v' },
                                   StringSplitOptions.RemoveEmptyEntries).Length;
            // Lines: the number of newline-separated segments (0 for an empty page).
            int lines = text.Length == 0 ? 0
                : text.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n').Length;
            KolateMessageBox.Show(Window.GetWindow(this),
                $"Characters (with spaces): {withSpaces}\n" +
                $"Characters (no spaces): {noSpaces}\n" +
                $"Words: {words}\n" +
                $"Lines: {lines}",
                "Character / Word Count",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }

        // ---------------- Page Setup ----------------

        private void DoPageSetup()
        {
            var owner = Window.GetWindow(this);
            // Only stores the choices: the orientation is used by Print and Print Preview, the
            // margin by BuildPrintDocument, and the unit only by the dialog's display.
            var dlg = new PageSetupWindow(_landscape, _marginMm, _marginUnit) { Owner = owner };
            if (dlg.ShowDialog() == true)
            {
                _landscape = dlg.Landscape;
                _marginMm = dlg.MarginMm;
                _marginUnit = dlg.Unit;
                Persist();
            }
        }

        // ---------------- Print ----------------

        private void DoPrint()
        {
            var tb = _tb;
            if (tb == null) return;
            var dlg = new System.Windows.Controls.PrintDialog();
            // The remembered printer is restored first, and the page's orientation is then written
            // over the restored ticket before the dialog shows it.
            ProfileService.RestorePrint(dlg, "TXT");   // remembered printer
            // The page's Portrait/Landscape choice wins over whatever the
            // remembered ticket says.
            try
            {
                var ticket = dlg.PrintTicket ?? new System.Printing.PrintTicket();
                ticket.PageOrientation = _landscape
                    ? System.Printing.PageOrientation.Landscape
                    : System.Printing.PageOrientation.Portrait;
                dlg.PrintTicket = ticket;
            }
            catch { /* driver exposes no orientation - dimensions still rule */ }
            // The printer choice is remembered only when the dialog is confirmed.
            if (dlg.ShowDialog() != true) return;
            ProfileService.RememberPrint(dlg, "TXT");

            var doc = BuildPrintDocument(tb, dlg.PrintableAreaWidth, dlg.PrintableAreaHeight);
            var paginator = ((System.Windows.Documents.IDocumentPaginatorSource)doc).DocumentPaginator;
            // The paginator is sized to the printer's printable area, matching the page size
            // passed to BuildPrintDocument.
            paginator.PageSize = new Size(dlg.PrintableAreaWidth, dlg.PrintableAreaHeight);
            dlg.PrintDocument(paginator, "Dratano — Text page");
        }

        private System.Windows.Documents.FlowDocument BuildPrintDocument(TextBox tb, double pageW, double pageH)
        {
            // Millimetres to WPF units at 96 per inch: 20 mm gives 20 / 25.4 * 96, about 75.6, on
            // every side.
            double marginPx = _marginMm / 25.4 * 96.0;
            var doc = new System.Windows.Documents.FlowDocument
            {
                FontFamily = _fontFamily,
                FontSize = _fontSize,
                FontWeight = _bold ? FontWeights.Bold : FontWeights.Normal,
                FontStyle = _italic ? FontStyles.Italic : FontStyles.Normal,
                PagePadding = new Thickness(marginPx),
                ColumnWidth = double.PositiveInfinity,
                PageWidth = pageW,
                PageHeight = pageH,
                Background = System.Windows.Media.Brushes.White,
                Foreground = System.Windows.Media.Brushes.Black,
            };
            var para = new System.Windows.Documents.Paragraph();
            string content = tb.Text ?? "";
            // Each source line becomes a Run separated by LineBreaks in one Paragraph, so the
            // page's own line breaks survive in print; mixed CRLF, CR and LF are all normalised
            // first.
            string[] lines = content.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                para.Inlines.Add(new System.Windows.Documents.Run(lines[i]));
                if (i < lines.Length - 1)
                    para.Inlines.Add(new System.Windows.Documents.LineBreak());
            }
            doc.Blocks.Add(para);
            return doc;
        }

        private void DoPrintPreview()
        {
            var tb = _tb;
            if (tb == null) return;
            try
            {
                // Notepad pages preview on A4 in the chosen orientation.
                Size pageSz = PrintPreviewWindow.A4(_landscape);
                var doc = BuildPrintDocument(tb, pageSz.Width, pageSz.Height);
                new PrintPreviewWindow(doc, pageSz, "Text page")
                {
                    Owner = Window.GetWindow(this)
                }.ShowDialog();
            }
            catch (Exception ex)
            {
                Logger.Log("[TxtTools] print preview: " + ex.Message);
                Notify.Error("The print preview could not be made: " + ex.Message, "Print preview");
            }
        }

        // ---------------- shared widgets ----------------

        private static Button MakeBtn(string text, string tip, RoutedEventHandler onClick)
        {
            // The caption also selects the style and the glyph below, so renaming a caption
            // changes both mappings.
            var b = new Button
            {
                Content = text,
                Height = 24,
                Padding = new Thickness(8, 0, 8, 0),
                Margin = new Thickness(0, 0, 4, 0),
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = tip
            };
            // Find / Replace use the primary style; the rest stay plain 3D
            var btnStyle = (text == "Find" || text == "Replace") ? "BtnPrimary3D" : "Btn3D";
            if (System.Windows.Application.Current?.TryFindResource(btnStyle) is Style btn3dStyle)
                b.Style = btn3dStyle;
            // Glyph toolbar buttons; the caption stays the automation name
            // and overflow menu label.
            string glyph = text switch {
                "Undo" => "\uE7A7", "Redo" => "\uE7A6",
                "Find" => "\uE721", "Replace" => "\uE8AB", "Go To" => "\uE8AD",
                "Font" => "\uE8D2", "Size" => "\uE8E9",
                "Apply Delim" => "\uE8FD", "New Pg" => "\uE710",
                "More ▾" => "\uE712", "Text ▾" => "\uE8C1",
                _ => ""
            };
            if (glyph.Length > 0) IconAssist.SetGlyph(b, glyph);
            // The automation name is the caption without the dropdown mark, so "More ▾" becomes
            // "More".
            AutomationProperties.SetName(b, text.Replace("▾", "").Trim());
            b.Click += onClick;
            return b;
        }

        /// <summary>
        /// Builds a plain 1-pixel light-grey vertical rule with small margins.
        /// </summary>
        private static Border MakeDivider()
        {
            return new Border
            {
                Width = 1,
                Margin = new Thickness(2, 3, 4, 3),
                Background = new SolidColorBrush(Color.FromRgb(200, 200, 200))
            };
        }
    }
}
