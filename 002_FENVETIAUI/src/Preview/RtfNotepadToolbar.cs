using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using FENVETIA.UI.Controls;

namespace FENVETIA.UI.Preview
{
    /// <summary>
    /// Notepad-style toolbar for the RTF text-page panel. A single OverflowBar
    /// holding the Undo / Redo arrows, a find group (Find, Replace, Go To), the
    /// font family and size (+ unit), character formatting (bold, italic,
    /// underline, strikethrough, superscript, subscript), colour and highlight
    /// with last-used buttons, clear formatting and the format painter, a
    /// paragraph group (styles, alignment, bullets, numbering, indents, line
    /// spacing), an insert menu, a page group and an output group. The font-size
    /// unit defaults to millimetres; clicking on the unit button toggles between
    /// mm and pt — the combo repopulates and the existing size value is converted
    /// into the new unit. The unit, search options and spell check persist per
    /// page (via TextPageSettingsRepository).
    /// Operates on whichever RichTextBox is currently feeding it (set via
    /// AttachTo). The toolbar therefore owns the wire-up — when the user clicks a
    /// member of its group the associated action runs against the active editor,
    /// with no callback needed.
    /// </summary>
    public sealed class RtfNotepadToolbar : UserControl
    {
        // ── font size units ──────────────────────────────────────── the font
        // size combo always holds values in the currently selected unit; the
        // RichTextBox stores the size in WPF device-independent pixels (DIPs,
        // 1 DIP = 1/96 inch). Conversion factors from a font-size unit to
        // DIPs:
        //   pt (typographic point):  1 pt = 1/72 inch = (1/72) * 96 DIP = 1.33333… DIP
        //   mm (millimetre):          1 mm = (1/25.4) inch = (1/25.4) * 96 DIP = 3.77953… DIP
        // The combo items are in the selected unit — the picker shows the value
        // unchanged, and ApplySizeFromCombo / SyncToolbarToSelection convert at
        // the boundary.
        private const double DipPerPt = 96.0 / 72.0;
        /// <summary>
        /// For example, 4 mm × 3.7795 = 15.12 DIP, while 12 pt × 1.3333 = 16 DIP.
        /// </summary>
        private const double DipPerMm = 96.0 / 25.4;
        /// <summary>
        /// Each unit has its own preset list, and RepopulateSizeItems swaps lists when the unit
        /// changes. The lists are not conversions of each other: 12 pt is 4.23 mm, which is not
        /// among the mm values.
        /// </summary>
        private static readonly double[] MmPresets = { 2, 2.5, 3, 3.5, 4, 4.5, 5, 6, 7, 8, 10, 12, 16, 20 };
        private static readonly double[] PtPresets = { 8, 9, 10, 11, 12, 14, 16, 18, 20, 24, 28, 36, 48, 72 };

        // ── text-colour and highlight palette ───────────────────── used by the
        // pickers on the colour and highlight buttons: the monochrome ends and
        // greys first, then the hues from red through to purple.
        private static readonly (string Name, Color Color)[] Palette =
        {
            // monochrome ends + greys
            ("Black",          Colors.Black),
            ("Dark Grey",      Color.FromRgb(64, 64, 64)),
            ("Grey",           Colors.Gray),
            ("White",          Colors.White),
            // by hue — red, then orange, yellow, green …
            ("Red",            Color.FromRgb(192, 0, 0)),
            ("Orange",         Color.FromRgb(227, 108, 9)),
            ("Yellow",         Color.FromRgb(255, 217, 102)),
            ("Green",          Color.FromRgb(46, 125, 50)),
            ("Teal",           Color.FromRgb(0, 131, 143)),
            ("Blue",           Color.FromRgb(31, 78, 121)),
            ("Light Blue",     Color.FromRgb(46, 155, 240)),
            ("Purple",         Color.FromRgb(106, 27, 154)),
        };

        // ── live state ───────────────────────────────────── the editor this
        // toolbar is currently attached to (set by AttachTo when the RTF tab is
        // selected); the controls below are created once in the constructor,
        // while the size combo, current unit, etc. mutate at run-time.
        private System.Windows.Controls.RichTextBox? _rtb;
        private readonly System.Windows.Controls.Button _undoBtn;
        private readonly System.Windows.Controls.Button _redoBtn;
        private readonly System.Windows.Controls.ComboBox _fontCombo;
        private readonly System.Windows.Controls.ComboBox _sizeCombo;
        private readonly System.Windows.Controls.Button _unitBtn;
        private readonly System.Windows.Controls.Primitives.ToggleButton _boldBtn;
        private readonly System.Windows.Controls.Primitives.ToggleButton _italicBtn;
        private readonly System.Windows.Controls.Primitives.ToggleButton _underlineBtn;
        private readonly System.Windows.Controls.Primitives.ToggleButton _strikeBtn;
        private readonly System.Windows.Controls.Button _colourBtn;
        private readonly System.Windows.Controls.Button _highlightBtn;
        private readonly System.Windows.Controls.Button _gotoBtn;
        private readonly System.Windows.Controls.Button _newPgBtn;
        private readonly System.Windows.Controls.Button _lastColourBtn;
        private readonly System.Windows.Controls.Button _lastHighlightBtn;
        private readonly OverflowBar _bar;

        // —— paragraph formatting (paste-fidelity levers) ———————————————— the
        // smallest set that makes Paste Preserved Apply lossless in a flow doc:
        // superscript / subscript, format painter, a heading-style menu, an
        // alignment menu, bullets / numbering / indents and a line-spacing menu.
        private readonly System.Windows.Controls.Primitives.ToggleButton _supBtn;
        private readonly System.Windows.Controls.Primitives.ToggleButton _subBtn;
        private readonly System.Windows.Controls.Primitives.ToggleButton _painterBtn;
        private readonly System.Windows.Controls.Button _styleBtn;
        private readonly System.Windows.Controls.Button _alignBtn;
        private readonly System.Windows.Controls.Button _spacingBtn;

        // —— insert + misc ———————————————————————————————————————————————
        private readonly System.Windows.Controls.Button _insertBtn;

        /// <summary>Copy the painted character format onto the next selection drag —
        /// the same protocol Word's format painter uses: click it (it latches),
        /// make a selection, and that selection takes on the picked-up format.</summary>
        private sealed class PaintedFormat
        {
            /// <summary>
            /// These are object rather than typed fields because GetPropertyValue returns object.
            /// It may return DependencyProperty.UnsetValue for a mixed selection, and OnRtbMouseUp
            /// needs to see that value so it can skip it.
            /// </summary>
            public object? Family, Size, Weight, Style, Fore, Back, Deco, Baseline, Variants;
        }

        // —— feature buttons ———————————————————————————————————————————
        private readonly System.Windows.Controls.Button _rtfMoreBtn;
        /// <summary>"En-GB spell check" toggle state — drives ApplySpell when the
        /// menu item is clicked; also persists per page with the rest of the toolbar
        /// settings.</summary>
        private bool _spell;
        /// <summary>Status line at the right of the toolbar: paragraph / selection
        /// counts plus the word and character totals, refreshed (after a short
        /// debounce) on every edit and every caret move.</summary>
        private readonly System.Windows.Controls.TextBlock _status;
        private readonly System.Windows.Threading.DispatcherTimer _statusTimer;
        /// <summary>The format picked up by the format painter, waiting for the
        /// next selection drag; null when the painter is inactive.</summary>
        private PaintedFormat? _painted;

        // ── flag that suppresses handler back-feedback ───────────────
        private bool _muteSync;

        // ── flag: when true the next LostFocus event of `_fontCombo` /
        // `_sizeCombo` is known to be caused by our own button-focus-and-return
        // dance and should be ignored. Set during ApplyFontFromCombo /
        // ApplySizeFromCombo's brief focus hop and reset on exit. Without this
        // guard a stray LostFocus arrives after the rtb refocus completes — with
        // the combo's LostFocus handler's AddedItems still pointing at the font
        // family the combo holds the combo box at the head of its items list —
        // and applies the combo's visible text a second time as a "commit", which
        // on a per-character selection would set a wrong family on a single
        // character; on a full-body selection it would force-commit the combo.
        private bool _refocusing;

        // —— sizeable Replace dialog ——————————————————————————————————
        private RtfFindReplaceWindow? _frWindow;

        // —— per-page persistence — the font-size unit, the find / replace
        // options and spell check need to survive a page switch. The repo +
        // getters are pushed in by the Builders panel via ConfigurePersistence;
        // when unset the toolbar still works, it just doesn't remember the profile.
        private FENVETIA.Core.Services.TextPageSettingsRepository? _repo;
        /// <summary>
        /// Both getters are called at save and load time rather than once, so they follow page
        /// switches.
        /// </summary>
        private Func<string>? _sessionGetter;
        private Func<int>? _pageGetter;
        /// <summary>Fires when a toolbar member is clicked to save the current page
        /// and open the next page — the Builders panel's handler does the
        /// save+refresh+switch job (the toolbar cannot reach that logic itself).</summary>
        public event EventHandler? SaveCbNewPageRequested;
        /// <summary>True while ApplySettings is filling the controls from persistence
        /// so the bound ComboBox.SelectionChanged handlers (which all call Persist)
        /// don't overwrite the saved JSON with intermediate, half-loaded state.</summary>
        private bool _suppressSave;

        // ── current font-size unit ("mm" or "pt") ─────────────────
        private string _unit = "mm";

        // —— the remembered find / replace options (per page) — the settings
        // window reads them from here, and every change there is handed back here
        // to be saved, but only these two sides know about the per-page store, so
        // the window itself stays reusable.
        private bool _optMatchCase, _optWholeWord, _optInterpretEsc;
        /// <summary>
        /// Wrap-around starts on, while match case, whole word and interpret escapes start off,
        /// until a stored profile says otherwise.
        /// </summary>
        private bool _optWrap = true;

        // ── ctor ──────────────────────────────────────────────────────
        public RtfNotepadToolbar()
        {
            // No section labels — the buttons read for themselves. The leading group: the undo / redo
            // arrows, then the find / replace group: Find, Replace, Go To
            _bar = new OverflowBar { VerticalAlignment = VerticalAlignment.Center };
            System.Windows.Automation.AutomationProperties.SetAutomationId(_bar, "RtfToolbar");

            // ── 1. Undo / Redo — undo-arrow / redo-arrow icons ────────────
            _undoBtn = MakeBtn("Undo", "Undo the last edit (Ctrl+Z)", (_, __) =>
            {
                _rtb?.Undo();
                RefreshUndoRedo();
                _rtb?.Focus();
            });
            _redoBtn = MakeBtn("Redo", "Redo the last undone edit (Ctrl+Y)", (_, __) =>
            {
                _rtb?.Redo();
                RefreshUndoRedo();
                _rtb?.Focus();
            });

            // ── 2. Find / Replace / Go To — Find / Replace glyphs ──────────
            var findBtn = MakeBtn("Find", "Find text in this page (Ctrl+F)", (_, __) => OpenFindReplace(false));
            var replaceBtn = MakeBtn("Replace", "Find and replace text in this page (Ctrl+H)", (_, __) => OpenFindReplace(true));
            _gotoBtn = MakeBtn("Go To", "Go to a line number (Ctrl+G)", (_, __) => GoToLine());

            // ── 4. fonts — family + size ──────────────────────────────
            _fontCombo = new ComboBox
            {
                Width = 150,
                Height = 24,
                Margin = new Thickness(0, 0, 4, 0),
                IsEditable = true,
                VerticalContentAlignment = VerticalAlignment.Center,
                ToolTip = "Font family for the selected text",
            };
            // Only the system fonts — no PDF embedding, no rich-text genealogy — so
            // the family combo names everything WPF can render on this machine.
            foreach (var name in Fonts.SystemFontFamilies.Select(f => f.Source)
                                        .OrderBy(n => n))
                _fontCombo.Items.Add(name);
            // The picked item is passed in because the combo's Text can still hold the previous
            // family when SelectionChanged fires.
            _fontCombo.SelectionChanged += (_, e) =>
                ApplyFontFromCombo(refocus: true, pickedName: e.AddedItems.Count > 0 ? e.AddedItems[0]?.ToString() : null);
            _fontCombo.LostFocus += (_, __) =>
            {
                if (_refocusing) { FENVETIA.Core.Utils.Logger.Log("[RtfTools.Font] LostFocus suppressed (own refocus)"); return; }   // same reasoning as _sizeCombo — see field decl
                ApplyFontFromCombo(refocus: false);
            };
            _fontCombo.KeyDown += (_, e) =>
            {
                // Enter is marked handled so it commits the typed family here and goes no further.
                if (e.Key == Key.Enter)
                {
                    ApplyFontFromCombo(refocus: true);
                    e.Handled = true;
                }
            };

            _sizeCombo = new ComboBox
            {
                Width = 64,           // wide enough for larger variable text, e.g. 24, 26, 28pt
                Height = 24,
                Margin = new Thickness(0, 0, 2, 0),
                IsEditable = true,
                VerticalContentAlignment = VerticalAlignment.Center,
                ToolTip = "Font size of the selected text (in the current unit)",
            };
            // The list is filled before the handlers below are attached, so the initial items
            // cannot trigger an apply. _unit is still mm at this point.
            RepopulateSizeItems();
            _sizeCombo.SelectionChanged += (_, e) =>
                ApplySizeFromCombo(refocus: true, pickedText: e.AddedItems.Count > 0 ? e.AddedItems[0]?.ToString() : null);
            _sizeCombo.LostFocus += (_, __) =>
            {
                // The font-size combo's LostFocus commits the typed size; on a
                // plain typed-Enter, the KeyDown handler already handled the
                // commit. Suppress when caused by our own
                // ApplySizeFromCombo focus-and-return dance — see note on _refocusing.
                if (_refocusing) { FENVETIA.Core.Utils.Logger.Log("[RtfTools.Size] LostFocus suppressed (own refocus)"); return; }
                ApplySizeFromCombo(refocus: false);
            };
            _sizeCombo.KeyDown += (_, e) =>
            {
                // Enter commits the typed size here and is marked handled.
                if (e.Key == Key.Enter)
                {
                    ApplySizeFromCombo(refocus: true);
                    e.Handled = true;
                }
            };

            _unitBtn = MakeBtn(_unit, "Font-size unit: mm (click to switch to pt)", (_, __) => ToggleUnit());

            // ── 4b. character toggles, colour / highlight, with last-used buttons ──
            _boldBtn = MakeToggle(new TextBlock { Text = "B", FontWeight = FontWeights.Bold }, "Bold (Ctrl+B)", (_, __) => { _rtb?.Focus(); if (_rtb != null) EditingCommands.ToggleBold.Execute(null, _rtb); MarkEdited(); SyncToolbarToSelection(); });
            _italicBtn = MakeToggle(new TextBlock { Text = "I", FontStyle = FontStyles.Italic }, "Italic (Ctrl+I)", (_, __) => { _rtb?.Focus(); if (_rtb != null) EditingCommands.ToggleItalic.Execute(null, _rtb); MarkEdited(); SyncToolbarToSelection(); });
            _underlineBtn = MakeToggle(new TextBlock { Text = "U", TextDecorations = TextDecorations.Underline }, "Underline (Ctrl+U)", (_, __) => { ToggleDecoration(TextDecorationLocation.Underline); SyncToolbarToSelection(); });
            _strikeBtn = MakeToggle(new TextBlock { Text = "S", TextDecorations = TextDecorations.Strikethrough }, "Strikethrough", (_, __) => { ToggleDecoration(TextDecorationLocation.Strikethrough); SyncToolbarToSelection(); });
            // _colourBtn is read inside the click lambda, which runs only after the constructor
            // has assigned it.
            _colourBtn = MakeBtn("Colour ▾", "Text colour for the selection", (_, __) => ShowColourMenu(_colourBtn, highlight: false));
            _highlightBtn = MakeBtn("Highlight ▾", "Highlight (background) colour for the selection", (_, __) => ShowColourMenu(_highlightBtn, highlight: true));
            _lastColourBtn = LastColourButton.Create(false, c => ApplyColour(new SolidColorBrush(c), false), "RtfLastColour");
            _lastHighlightBtn = LastColourButton.Create(true, c => ApplyColour(new SolidColorBrush(c), true), "RtfLastHighlight");
            OverflowBar.SetMenuLabel(_lastColourBtn, "Last text colour");
            OverflowBar.SetMenuLabel(_lastHighlightBtn, "Last highlight");

            // ── 5. page functions ──────────────────────────────────────
            _newPgBtn = MakeBtn("New Pg", "Create a new next page via Save CB, then prompt to re-title it", (_, __) =>
            {
                FENVETIA.Core.Utils.Logger.Log("[NewPg] RTF toolbar 'New Pg' clicked");
                SaveCbNewPageRequested?.Invoke(this, EventArgs.Empty);
            });

            // ── 6. output — Count / Print ──────────────────────────────
            var countBtn = MakeBtn("Count", "Character / word / line count for this page", (_, __) => ShowCount());
            var printBtn = MakeBtn("Print", "Print this page (formatting and tables preserved)", (_, __) => DoPrint());

            // —— paragraph formatting ——————————————————————————————————————
            _supBtn = MakeToggle(new TextBlock { Text = "x²" }, "Superscript (Ctrl+Shift+=)", (_, __) => ToggleBaseline(BaselineAlignment.Superscript));
            _subBtn = MakeToggle(new TextBlock { Text = "x₂" }, "Subscript (Ctrl+=)", (_, __) => ToggleBaseline(BaselineAlignment.Subscript));
            OverflowBar.SetMenuLabel(_supBtn, "Superscript");
            OverflowBar.SetMenuLabel(_subBtn, "Subscript");
            var clearFmtBtn = ToolbarKit.Btn("\uE894", "", "Clear formatting of the selection (back to plain text)",
                (_, __) => ClearFormatting(), name: "RtfClearFormat");
            OverflowBar.SetMenuLabel(clearFmtBtn, "Clear formatting");
            _painterBtn = ToolbarKit.Toggle("\uE771", "", "Format painter",
                "Format painter: copies the selection's format; then select the text to paint",
                name: "RtfPainter");
            // Checking the painter captures the current format and unchecking drops it, so the
            // latch and _painted stay in step.
            _painterBtn.Checked += (_, __) => StartPainter();
            _painterBtn.Unchecked += (_, __) => _painted = null;
            OverflowBar.SetMenuLabel(_painterBtn, "Format painter");

            // submenus carry the member label into the overflow chevron / menu strip
            OverflowBar.SetMenuFactory(_colourBtn,
                () => new object[] { SubMenu("Text colour", BuildColourItems(false)) });
            OverflowBar.SetMenuFactory(_highlightBtn,
                () => new object[] { SubMenu("Highlight", BuildColourItems(true)) });

            _styleBtn = ToolbarKit.Btn("\uE8D2", "Styles ▾", "Paragraph style: Heading 1, 2, 3 or Normal", (_, __) => DropMenu(_styleBtn, BuildStyleItems()), name: "RtfStyles");
            OverflowBar.SetMenuFactory(_styleBtn,
                () => new object[] { SubMenu("Styles", BuildStyleItems()) });
            _alignBtn = ToolbarKit.Btn("\uE8E4", "Align ▾", "Alignment: left, centre, right, justified", (_, __) => DropMenu(_alignBtn, BuildAlignItems()), name: "RtfAlign");
            OverflowBar.SetMenuFactory(_alignBtn,
                () => new object[] { SubMenu("Align", BuildAlignItems()) });

            var bulletsBtn = ToolbarKit.Btn("\uE8FD", "", "Bullets", (_, __) => Exec(EditingCommands.ToggleBullets), name: "RtfBullets");
            OverflowBar.SetMenuLabel(bulletsBtn, "Bullets");
            var numberedBtn = ToolbarKit.Btn("\uE9D5", "1.", "Numbering", (_, __) => Exec(EditingCommands.ToggleNumbering), name: "RtfNumbering");
            OverflowBar.SetMenuLabel(numberedBtn, "Numbering");
            var outdentBtn = ToolbarKit.Btn("\uE7A7", "", "Decrease indent", (_, __) => Exec(EditingCommands.DecreaseIndentation), name: "RtfOutdent");
            OverflowBar.SetMenuLabel(outdentBtn, "Decrease indent");
            var indentBtn = ToolbarKit.Btn("\uE7A6", "", "Increase indent", (_, __) => Exec(EditingCommands.IncreaseIndentation), name: "RtfIndent");
            OverflowBar.SetMenuLabel(indentBtn, "Increase indent");

            _spacingBtn = ToolbarKit.Btn("\uE9E9", "Spacing ▾", "Line spacing of the selected paragraphs", (_, __) => DropMenu(_spacingBtn, BuildSpacingItems()), name: "RtfSpacing");
            OverflowBar.SetMenuFactory(_spacingBtn,
                () => new object[] { SubMenu("Line spacing", BuildSpacingItems()) });

            // —— insert ————————————————————————————————————————————————
            _insertBtn = ToolbarKit.Btn("\uE710", "Insert ▾", "Insert a hyperlink, picture, table or the date / time", (_, __) => DropMenu(_insertBtn, BuildInsertItems()), name: "RtfInsert");
            OverflowBar.SetMenuFactory(_insertBtn,
                () => new object[] { SubMenu("Insert", BuildInsertItems()) });

            // —— spell check + print preview ——————————————————————————————
            _rtfMoreBtn = ToolbarKit.Btn("\uE712", "More ▾", "Spell check, print preview", (_, __) => DropMenu(_rtfMoreBtn, BuildRtfMoreItems()), name: "RtfMore");
            OverflowBar.SetMenuFactory(_rtfMoreBtn,
                () => new object[] { SubMenu("More", BuildRtfMoreItems()) });

            // —— accessibility: menu entries take their names from the label
            // the strip already has for them — the overflow menu strip can only
            // report "menu item" to Narrator — and the strip itself is named.
            System.Windows.Automation.AutomationProperties.SetAutomationId(_undoBtn, "RtfUndo");
            System.Windows.Automation.AutomationProperties.SetAutomationId(_redoBtn, "RtfRedo");
            System.Windows.Automation.AutomationProperties.SetAutomationId(findBtn, "RtfFind");
            System.Windows.Automation.AutomationProperties.SetAutomationId(_boldBtn, "RtfBold");
            System.Windows.Automation.AutomationProperties.SetAutomationId(_supBtn, "RtfSuperscript");
            System.Windows.Automation.AutomationProperties.SetAutomationId(_subBtn, "RtfSubscript");
            // toggle faces carry their content in code, which the Name fallback
            // cannot see, so the member label is set for them too.
            OverflowBar.SetMenuLabel(_boldBtn, "Bold");
            OverflowBar.SetMenuLabel(_italicBtn, "Italic");
            OverflowBar.SetMenuLabel(_underlineBtn, "Underline");
            OverflowBar.SetMenuLabel(_strikeBtn, "Strikethrough");
            OverflowBar.SetMenuLabel(_fontCombo, "Font box");
            OverflowBar.SetMenuLabel(_sizeCombo, "Size box");

            // Bar order, left to right: Undo / Redo, Find / Replace / Go To, Font
            // (both boxes and the unit), then Character (Bold / Italic / Underline /
            // Strikethrough, Superscript, Subscript), Colour, Highlight, Clear
            // formatting, format painter, then Styles, Align, Bullets, Numbered,
            // Decrease, Increase, Line spacing.
            _bar.Add(_undoBtn);
            _bar.Add(_redoBtn);
            _bar.AddDivider();

            _bar.Add(findBtn);
            _bar.Add(replaceBtn);
            _bar.Add(_gotoBtn);
            _bar.AddDivider();

            _bar.Add(_fontCombo);
            _bar.Add(_sizeCombo);
            _bar.Add(_unitBtn);
            _bar.AddDivider();

            // Character: Bold / Italic / Underline / Strikethrough.
            _bar.Add(_boldBtn);
            _bar.Add(_italicBtn);
            _bar.Add(_underlineBtn);
            _bar.Add(_strikeBtn);
            _bar.Add(_supBtn);
            _bar.Add(_subBtn);

            _bar.Add(_lastColourBtn);
            _bar.Add(_colourBtn);
            _bar.Add(_lastHighlightBtn);
            _bar.Add(_highlightBtn);
            _bar.Add(clearFmtBtn);
            _bar.Add(_painterBtn);
            _bar.AddDivider();

            _bar.Add(_styleBtn);
            _bar.Add(_alignBtn);
            _bar.Add(bulletsBtn);
            _bar.Add(numberedBtn);
            _bar.Add(outdentBtn);
            _bar.Add(indentBtn);
            _bar.Add(_spacingBtn);
            _bar.AddDivider();

            _bar.Add(_insertBtn);
            _bar.AddDivider();

            _bar.Add(_newPgBtn);
            _bar.AddDivider();

            _bar.Add(countBtn);
            _bar.Add(printBtn);
            _bar.Add(_rtfMoreBtn);

            // ── status line ──────────────────────────────────────────────
            _status = ToolbarKit.StatusLine("RtfStatus");
            // 300 ms debounce for the status recount; see QueueStatus.
            _statusTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
            _statusTimer.Tick += (_, __) => { _statusTimer.Stop(); UpdateStatus(); };

            Content = _bar;
        }

        /// <summary>The word/paragraph/selection status element (the panel docks
        /// it into its own bottom bar).</summary>
        public System.Windows.FrameworkElement StatusElement => _status;

        // ── wire-up ──────────────────────────────────────────────────

        /// <summary>
        /// Bind the toolbar to a particular RichTextBox. Called by the Builders
        /// panel when the user switches to the RTF tab or opens a per-page RTF
        /// editor. Calling with null detaches the toolbar (undo / redo / format
        /// members all go disabled).
        /// </summary>
        public void AttachTo(System.Windows.Controls.RichTextBox? rtb)
        {
            // Detaching first means switching pages never leaves handlers on the previous editor
            // or doubles them on this one.
            DetachCurrent();
            _rtb = rtb;
            if (rtb == null)
            {
                RefreshUndoRedo();
                UpdateStatus();
                return;
            }

            rtb.TextChanged += OnRtbTextChanged;
            rtb.SelectionChanged += OnRtbSelectionChanged;
            rtb.PreviewKeyDown += OnRtbPreviewKeyDown;
            rtb.PreviewMouseLeftButtonUp += OnRtbMouseUp;
            System.Windows.Automation.AutomationProperties.SetAutomationId(rtb, "RtfPageText");

            // Reflect current state into the toolbar immediately.
            RefreshUndoRedo();
            SyncToolbarToSelection();
            // At this point _spell still holds the previous page's value. LoadForCurrentPage,
            // queued below, replaces it for this page.
            ApplySpell();
            QueueStatus();

            // Restore the per-page settings (unit, match case, spell check, etc.)
            // once the new rtb is fully laid out — the panel sets the document
            // visibility on the same dispatcher tick as the attach, so the
            // restore is queued at DispatcherPriority.Background to land after.
            Dispatcher.BeginInvoke(new Action(LoadForCurrentPage), System.Windows.Threading.DispatcherPriority.Background);
        }

        private void DetachCurrent()
        {
            if (_rtb != null)
            {
                _rtb.TextChanged -= OnRtbTextChanged;
                _rtb.SelectionChanged -= OnRtbSelectionChanged;
                _rtb.PreviewKeyDown -= OnRtbPreviewKeyDown;
                _rtb.PreviewMouseLeftButtonUp -= OnRtbMouseUp;
            }
        }

        private void OnRtbTextChanged(object? sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            RefreshUndoRedo();
            QueueStatus();
        }

        private void OnRtbSelectionChanged(object? sender, RoutedEventArgs e)
        {
            SyncToolbarToSelection();
            QueueStatus();   // the caret position moved — paragraph N of M
        }

        /// <summary>
        /// Handled at the Preview stage, so these shortcuts reach the toolbar before the
        /// RichTextBox's own key handling.
        /// </summary>
        private void OnRtbPreviewKeyDown(object? sender, KeyEventArgs e)
        {
            var ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
            // The Shift test must stay ahead of the plain OemPlus/Add test, because Ctrl+Shift+=
            // also matches that test. Key.Add is the keypad plus.
            if (ctrl)
            {
                if (e.Key == Key.F) { OpenFindReplace(replaceFocus: false); e.Handled = true; return; }
                if (e.Key == Key.H) { OpenFindReplace(replaceFocus: true); e.Handled = true; return; }
                if (e.Key == Key.G) { GoToLine(); e.Handled = true; return; }
                if (e.Key == Key.K) { InsertHyperlink(); e.Handled = true; return; }
                // Ctrl+Shift+= → superscript; Ctrl+Shift+OemPlus is the other spelling
                if ((e.Key == Key.OemPlus || e.Key == Key.Add) && (Keyboard.Modifiers & ModifierKeys.Shift) != 0)
                { ToggleBaseline(BaselineAlignment.Superscript); e.Handled = true; return; }
                // Ctrl+= → subscript
                if (e.Key == Key.OemPlus || e.Key == Key.Add)
                { ToggleBaseline(BaselineAlignment.Subscript); e.Handled = true; }
            }
        }

        private static MenuItem SubMenu(string header, IEnumerable<object> items)
        {
            var sub = new MenuItem { Header = header };
            foreach (var item in items) sub.Items.Add(item);
            return sub;
        }

        /// <summary>
        /// Opens a dropdown menu beneath an overflowed (vertical) group button —
        /// only reached from an overflow access control, so the drop always opens
        /// downwards under the real button.
        /// </summary>
        private static void DropMenu(System.Windows.Controls.Button anchor, IEnumerable<object> items)
        {
            var menu = new ContextMenu();
            foreach (var it in items) menu.Items.Add(it);
            ToolbarKit.Drop(anchor, menu);
        }

        private void Exec(RoutedUICommand cmd)
        {
            var rtb = _rtb;
            if (rtb == null) return;
            rtb.Focus();
            // CanExecute skips a command the editor refuses in its current state. The page is
            // marked edited either way.
            if (cmd.CanExecute(null, rtb)) cmd.Execute(null, rtb);
            MarkEdited();
            SyncToolbarToSelection();
        }

        /// <summary>Superscript / subscript toggle — like DevExpress' RichTextBox: ON
        /// applies it with the right vertical SHIFT (superscript FontVariants, subscript
        /// a baseline push-down); toggled again it resets the selection to the NORMAL
        /// baseline. The RichTextBox renders OpenType superscript/subscript glyphs, so
        /// the on-screen look tracks Word's own.</summary>
        private void ToggleBaseline(BaselineAlignment which)
        {
            var rtb = _rtb;
            if (rtb == null) return;
            var current = rtb.Selection.GetPropertyValue(Inline.BaselineAlignmentProperty);
            // A mixed selection reads as DependencyProperty.UnsetValue, fails this pattern and so
            // counts as off. The toggle then applies `which` to the whole selection.
            bool on = current is BaselineAlignment b && b == which;
            // The size is read before anything changes. A mixed-size selection is not a double, so
            // each run keeps its own size. Otherwise the run scales by 0.7, rounded to two places.
            // For example, 16 DIP becomes 11.2 when turned on, and 11.2 / 0.7 gives 16 when turned
            // off.
            var before = rtb.Selection.GetPropertyValue(TextElement.FontSizeProperty);
            // Baseline and FontVariants are set together so that both the layout shift and the
            // OpenType glyph choice follow the toggle. Turning off resets both to normal.
            rtb.Selection.ApplyPropertyValue(Inline.BaselineAlignmentProperty,
                                             on ? BaselineAlignment.Baseline : which);
            rtb.Selection.ApplyPropertyValue(Typography.VariantsProperty,
                on ? FontVariants.Normal
                   : (which == BaselineAlignment.Superscript ? FontVariants.Superscript : FontVariants.Subscript));
            // Super / subscript runs are set at 70 % of the size so they read as
            // raised / sunk lines inside the body text. Toggling off divides the
            // run back by the same factor.
            if (before is double f && f > 0)
                rtb.Selection.ApplyPropertyValue(TextElement.FontSizeProperty,
                    on ? Math.Round(f / 0.7, 2) : Math.Round(f * 0.7, 2));
            MarkEdited();
            rtb.Focus();
            SyncToolbarToSelection();
        }

        /// <summary>Clear the formatting of the selection back to plain text — the
        /// run loses bold / italic / colour / size back to the document
        /// defaults.</summary>
        private void ClearFormatting()
        {
            var rtb = _rtb;
            if (rtb == null) return;
            rtb.Selection.ClearAllProperties();
            MarkEdited();
            // a real-text change: re-layout so the old, smaller/un-toggled
            // glyphs cannot linger between flow rows (see NudgeRelayout)
            NudgeRelayout();
            rtb.Focus();
            SyncToolbarToSelection();
        }

        /// <summary>Format painter: the next left-button-up that leaves a selection
        /// takes on the formats captured from the selection taken here — the protocol
        /// Word's painter uses. The painter latches like a toggle (a second click
        /// cancels).</summary>
        private void StartPainter()
        {
            var sel = _rtb?.Selection;
            // With no editor there is nothing to copy. Unchecking the button here also raises its
            // Unchecked handler, which clears _painted.
            if (sel == null) { _painterBtn.IsChecked = false; return; }
            // Each member keeps exactly what GetPropertyValue returned. That includes
            // DependencyProperty.UnsetValue for any property that differs across the source
            // selection.
            _painted = new PaintedFormat
            {
                Family = sel.GetPropertyValue(TextElement.FontFamilyProperty),
                Size = sel.GetPropertyValue(TextElement.FontSizeProperty),
                Weight = sel.GetPropertyValue(TextElement.FontWeightProperty),
                Style = sel.GetPropertyValue(TextElement.FontStyleProperty),
                Fore = sel.GetPropertyValue(TextElement.ForegroundProperty),
                Back = sel.GetPropertyValue(TextElement.BackgroundProperty),
                Deco = sel.GetPropertyValue(Inline.TextDecorationsProperty),
                Baseline = sel.GetPropertyValue(Inline.BaselineAlignmentProperty),
                Variants = sel.GetPropertyValue(Typography.VariantsProperty),
            };
            // sel was non-null, so _rtb is too. Focus goes back to the editor so the target
            // selection can be dragged straight away.
            _rtb!.Focus();
        }

        private void OnRtbMouseUp(object? sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // A click that leaves the selection empty keeps the painter armed. Only a mouse-up
            // over a real selection consumes the captured format.
            if (_painted == null || _rtb == null || _rtb.Selection.IsEmpty) return;
            var painted = _painted;
            var sel = _rtb.Selection;
            // a mixed-format snapshot still carries DependencyProperty.UnsetValue
            // in every member (the WPF idiom for "this is not shared") — applying
            // that back would insert a literal UnsetValue XAML value, so an unset
            // member is simply skipped and the painted selection keeps its own
            // value there.
            void alw(DependencyProperty dp, object? v)
            {
                if (v != null && !ReferenceEquals(v, DependencyProperty.UnsetValue)) sel.ApplyPropertyValue(dp, v);
            }
            alw(TextElement.FontFamilyProperty, painted.Family);
            alw(TextElement.FontSizeProperty, painted.Size);
            alw(TextElement.FontWeightProperty, painted.Weight);
            alw(TextElement.FontStyleProperty, painted.Style);
            alw(TextElement.ForegroundProperty, painted.Fore);
            alw(TextElement.BackgroundProperty, painted.Back);
            // A null decoration snapshot becomes an empty collection, so the target loses any
            // underline or strikethrough it had. UnsetValue is still skipped by alw.
            alw(Inline.TextDecorationsProperty, painted.Deco ?? new TextDecorationCollection());
            alw(Inline.BaselineAlignmentProperty, painted.Baseline);
            alw(Typography.VariantsProperty, painted.Variants);
            // The painter is one-shot. Setting IsChecked to false also raises Unchecked, which
            // clears _painted a second time; that is harmless.
            _painted = null;
            _painterBtn.IsChecked = false;
            MarkEdited();
            NudgeRelayout();
            SyncToolbarToSelection();
        }

        private IEnumerable<object> BuildStyleItems()
        {
            // Heading sizes are given in points, whatever unit the size box shows. For example,
            // Heading 1 is 20 pt = 26.67 DIP, with 12 pt = 16 DIP of space above.
            yield return ToolbarKit.Item("Heading 1", () => ApplyHeading(20, true, spaceBeforePt: 12), name: "RtfStyleH1");
            yield return ToolbarKit.Item("Heading 2", () => ApplyHeading(16, true, spaceBeforePt: 10), name: "RtfStyleH2");
            yield return ToolbarKit.Item("Heading 3", () => ApplyHeading(13, true, spaceBeforePt: 8), name: "RtfStyleH3");
            yield return new Separator();
            yield return ToolbarKit.Item("Normal", () => ApplyHeading(11, false, 0), name: "RtfStyleNormal");
        }

        private void ApplyHeading(double pt, bool bold, double spaceBeforePt)
        {
            var rtb = _rtb;
            if (rtb == null) return;
            // Every touched paragraph is restyled across its whole content, not just the selected
            // part. Headings get a 4 pt (5.33 DIP) bottom margin. Normal sets the top margin to 0
            // and leaves the bottom margin as it is.
            foreach (var p in SelectedParagraphs(rtb))
            {
                var r = new TextRange(p.ContentStart, p.ContentEnd);
                r.ApplyPropertyValue(TextElement.FontSizeProperty, pt * DipPerPt);
                r.ApplyPropertyValue(TextElement.FontWeightProperty, bold ? FontWeights.Bold : FontWeights.Normal);
                // space before: a real margin, not an empty paragraph
                p.Margin = new Thickness(p.Margin.Left, spaceBeforePt * DipPerPt, p.Margin.Right,
                                         bold ? 4 * DipPerPt : p.Margin.Bottom);
            }
            MarkEdited();
            NudgeRelayout();
            rtb.Focus();
            SyncToolbarToSelection();
        }

        /// <summary>The paragraphs a selection touches, in document order.</summary>
        private static List<Paragraph> SelectedParagraphs(System.Windows.Controls.RichTextBox rtb)
        {
            var list = new List<Paragraph>();
            var start = rtb.Selection.Start.Paragraph;
            var end = rtb.Selection.End.Paragraph;
            if (start == null) return list;
            // Positions are indexes into the flattened paragraph list. A selection running from a
            // body paragraph into a table therefore also covers every cell paragraph in between. A
            // start paragraph that the walk does not reach gives an empty list. A missing end
            // paragraph, or one before the start, narrows the range to the start paragraph alone.
            var all = AllParagraphs(rtb.Document.Blocks).ToList();
            int i = all.IndexOf(start);
            int j = end != null ? all.IndexOf(end) : i;
            if (i < 0) return list;
            if (j < i) j = i;
            for (var k = i; k <= j; k++) list.Add(all[k]);
            return list;
        }

        // a Table is a CONTAINER, not a paragraph: it sits in the block collection beside
        // Paragraph / List rather than inside it, so the walk goes into its cells as
        // it does into List items and Sections.
        private static IEnumerable<Paragraph> AllParagraphs(BlockCollection blocks)
        {
            // Blocks other than Paragraph, List, Section and Table contribute no paragraphs. A
            // BlockUIContainer is one example.
            foreach (var b in blocks)
            {
                if (b is Paragraph p) yield return p;
                else if (b is List l)
                    foreach (var li in l.ListItems)
                        foreach (var nested in AllParagraphs(li.Blocks)) yield return nested;
                else if (b is Section s)
                    foreach (var nested in AllParagraphs(s.Blocks)) yield return nested;
                else if (b is Table t)
                    foreach (var g in t.RowGroups)
                        foreach (var row in g.Rows)
                            foreach (var cell in row.Cells)
                                foreach (var nested in AllParagraphs(cell.Blocks)) yield return nested;
            }
        }

        private IEnumerable<object> BuildAlignItems()
        {
            yield return ToolbarKit.Item("Left (Ctrl+L)", () => Exec(EditingCommands.AlignLeft), "\uE8E4", name: "RtfAlignLeft");
            yield return ToolbarKit.Item("Centre (Ctrl+E)", () => Exec(EditingCommands.AlignCenter), "\uE8E3", name: "RtfAlignCenter");
            yield return ToolbarKit.Item("Right (Ctrl+R)", () => Exec(EditingCommands.AlignRight), "\uE8E2", name: "RtfAlignRight");
            yield return ToolbarKit.Item("Justified (Ctrl+J)", () => Exec(EditingCommands.AlignJustify), name: "RtfAlignJustify");
        }

        private IEnumerable<object> BuildSpacingItems()
        {
            foreach (var (name, factor) in new[] { ("Single (1.0)", 1.0), ("1.15", 1.15), ("1.5", 1.5), ("Double (2.0)", 2.0) })
            {
                var f = factor; // stable capture for the lambda below
                yield return ToolbarKit.Item(name, () => ApplySpacing(f));
            }
        }

        private void ApplySpacing(double factor)
        {
            var rtb = _rtb;
            if (rtb == null) return;
            foreach (var p in SelectedParagraphs(rtb))
            {
                // the line height reads off the paragraph's own font so the
                // spacing is real even with no LineHeight override set yet
                if (Math.Abs(factor - 1.0) < 0.01)
                {
                    // A factor within 0.01 of 1 clears the fixed LineHeight, returning the
                    // paragraph to its default line height instead of storing a fixed value.
                    p.ClearValue(Block.LineHeightProperty);
                    continue;
                }
                // The base is 1.2 × the paragraph's font size, and the factor multiplies that
                // base. For example, a 16 DIP paragraph at 1.5 gets 16 × 1.2 × 1.5 = 28.8 DIP. A
                // paragraph with mixed sizes falls back to the paragraph's own FontSize.
                var fs = new TextRange(p.ContentStart, p.ContentEnd).GetPropertyValue(TextElement.FontSizeProperty);
                double basis = fs is double d && d > 0 ? d : p.FontSize;
                p.LineHeight = Math.Round(basis * 1.2 * factor, 2);   // WPF LineHeight is FIXED
            }
            MarkEdited();
            NudgeRelayout();
            rtb.Focus();
        }

        private IEnumerable<object> BuildInsertItems()
        {
            yield return ToolbarKit.Item("Hyperlink… (Ctrl+K)", InsertHyperlink, "\uE71B", name: "RtfInsertLink");
            yield return ToolbarKit.Item("Picture…", InsertPicture, "\uEB9F", name: "RtfInsertPicture");
            yield return ToolbarKit.Item("Table…", InsertTable, "\uE80A", name: "RtfInsertTable");
            var dt = new MenuItem { Header = "Date / time" };
            foreach (var (label, stamp) in DateTimeInserts.Now())
            {
                var s = stamp; // stable capture for the lambda below
                dt.Items.Add(ToolbarKit.Item(label, () => InsertPlain(s)));
            }
            yield return dt;
        }

        private void InsertPlain(string v)
        {
            var rtb = _rtb;
            if (rtb == null) return;
            rtb.Selection.Text = v;
            // The selection collapses to the end of the inserted text so the next keystroke types
            // after it rather than replacing it.
            rtb.Selection.Select(rtb.Selection.End, rtb.Selection.End);
            MarkEdited();
            rtb.Focus();
        }

        private void InsertHyperlink()
        {
            var rtb = _rtb;
            if (rtb == null) return;
            var selected = rtb.Selection.Text ?? "";
            var initial = selected.Trim().StartsWith("http", StringComparison.OrdinalIgnoreCase)
                ? selected.Trim() : "https://";
            var dlg = new RtfInputWindow("Insert hyperlink", "Address (https://...):", initial)
            {
                Owner = Window.GetWindow(this)
            };
            if (dlg.ShowDialog() != true) return;
            var address = dlg.Value.Trim();
            // Only an absolute URI is accepted. A relative or malformed entry gives a warning and
            // leaves the document unchanged.
            if (!Uri.TryCreate(address, UriKind.Absolute, out var uri))
            {
                FENVETIA.UI.Services.Notify.Warning("That is not a complete web address (e.g. https://www.company.example).", "Insert hyperlink");
                return;
            }
            try
            {
                // with nothing selected the address itself becomes the anchor
                if (rtb.Selection.IsEmpty) rtb.Selection.Text = address;
                // The Hyperlink wraps the selected range in place. A range it cannot wrap throws,
                // and the catch below turns that into the cross-paragraph warning.
                var link = new Hyperlink(rtb.Selection.Start, rtb.Selection.End)
                {
                    NavigateUri = uri,
                    // the tip shows the real target
                    ToolTip = address,
                };
                // The selection collapses to just past the link so new typing lands outside it.
                rtb.Selection.Select(link.ElementEnd, link.ElementEnd);
                MarkEdited();
            }
            catch (Exception ex)
            {
                FENVETIA.Core.Utils.Logger.Log("[RtfTools] hyperlink: " + ex.Message);
                FENVETIA.UI.Services.Notify.Warning(
                    "A link cannot be made across paragraphs - select text inside one paragraph.",
                    "Insert hyperlink");
            }
            rtb.Focus();
        }

        private void InsertPicture()
        {
            var rtb = _rtb;
            if (rtb == null) return;
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Insert picture",
                Filter = "Pictures (*.png;*.jpg;*.jpeg;*.bmp;*.gif)|*.png;*.jpg;*.jpeg;*.bmp;*.gif",
            };
            // Owner-less Window.ShowDialog() lets the dialog float behind the
            // main window during a focus swap — Owner pins it on top regardless
            // of the toolbar's flyout parent.
            var owner = Window.GetWindow(this);
            if ((owner != null ? dlg.ShowDialog(owner) : dlg.ShowDialog()) != true) return;
            try
            {
                // navigate-then-Freeze on a Uri-sourced BitmapImage fails (the
                // pixel decode is deferred to first use and a frozen image then
                // throws); load to CacheOption.OnLoad instead, which decodes at
                // EndInit and is freeze-safe.
                var bmp = new System.Windows.Media.Imaging.BitmapImage();
                bmp.BeginInit();
                bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bmp.UriSource = new Uri(dlg.FileName);
                bmp.EndInit();
                bmp.Freeze();
                // insert at most 600 DIPs wide (~15.9 cm at 96 DPI), keeping
                // the aspect ratio.
                double w = bmp.Width, h = bmp.Height;
                // The width is capped at 600 DIP and the height scales with it. For example, 1200
                // × 800 becomes 600 × 400, and a picture 600 wide or narrower keeps its size.
                // bmp.Width and bmp.Height are in DIPs, so the file's DPI is already taken into
                // account.
                const double maxWidth = 600;
                if (w > maxWidth) { h = h * maxWidth / w; w = maxWidth; }
                var image = new System.Windows.Controls.Image
                {
                    Source = bmp,
                    Width = w,
                    Height = h,
                    Stretch = System.Windows.Media.Stretch.Uniform,
                };
                // A single inline — the container flows WITH the surrounding
                // text (a paragraph-level block container would jump out of the
                // line the caret is on). Inserted AT the selection start, the
                // native Word convention: replaces the selected text.
                var caret = rtb.Selection.IsEmpty ? rtb.CaretPosition : rtb.Selection.Start;
                // The start position was captured before the selected text is deleted, so the
                // image goes in where that text began.
                if (!rtb.Selection.IsEmpty) rtb.Selection.Text = "";
                var inlineUi = new InlineUIContainer(image,
                    caret.GetInsertionPosition(LogicalDirection.Forward));
                // The caret goes after the image so typing continues beyond it.
                rtb.CaretPosition = inlineUi.ElementEnd;
                MarkEdited();
            }
            catch (Exception ex)
            {
                FENVETIA.Core.Utils.Logger.Log("[RtfTools] picture: " + ex.Message);
                FENVETIA.UI.Services.Notify.Error("The picture could not be inserted: " + ex.Message,
                    "Insert picture");
            }
            rtb.Focus();
        }

        private void InsertTable()
        {
            var rtb = _rtb;
            if (rtb == null) return;
            var dlg = new RtfInputWindow("Insert table", "Rows x columns (e.g. 3x4):", "3x3")
            {
                Owner = Window.GetWindow(this)
            };
            if (dlg.ShowDialog() != true) return;
            // The separator may be x, * or a comma, in any case and with spaces, so "3 X 4" and
            // "3,4" both parse. Three numbers, a non-number, or anything below 1 row or column or
            // above 100 rows or 20 columns gives a warning and inserts nothing.
            var parts = dlg.Value.ToLowerInvariant().Replace(" ", "").Split(new[] { 'x', '*', ',' });
            if (parts.Length != 2 || !int.TryParse(parts[0], out var rows) || !int.TryParse(parts[1], out var cols)
                || rows < 1 || cols < 1 || rows > 100 || cols > 20)
            {
                FENVETIA.UI.Services.Notify.Warning("Type rows x columns, e.g. 3x4 (up to 100 rows, 20 columns).",
                    "Insert table");
                return;
            }
            var table = new Table { CellSpacing = 0 };
            table.BorderBrush = Brushes.Gray;
            table.BorderThickness = new Thickness(0.5);
            for (int c = 0; c < cols; c++) table.Columns.Add(new TableColumn());
            var group = new TableRowGroup();
            for (int r = 0; r < rows; r++)
            {
                var row = new TableRow();
                for (int c = 0; c < cols; c++)
                {
                    // Every cell starts with an empty Paragraph so that it has a caret position.
                    // The caret is put into the first of these after insertion.
                    row.Cells.Add(new TableCell(new Paragraph())
                    {
                        BorderBrush = Brushes.Gray,
                        BorderThickness = new Thickness(0.5),
                        Padding = new Thickness(4, 2, 4, 2)
                    });
                }
                group.Rows.Add(row);
            }
            table.RowGroups.Add(group);
            var doc = rtb.Document;
            // Insert after the block holding the selection end (the caret
            // paragraph's ancestor), not simply appended at the end — pasting
            // a table mid-document is the common case.
            Block? anchor = rtb.CaretPosition.Paragraph;
            // Climbs from the caret paragraph to its top-level block: from a list item up to its
            // List, and from a block in a Section up to that Section. If the climb reaches an
            // ancestor that is not a Block, anchor ends up null. A table cell, whose parent is a
            // row, is one such case. The table is then appended at the end of the document, as it
            // also is when the caret has no paragraph.
            while (anchor != null && !ReferenceEquals(anchor.Parent, doc))
            {
                var inner = (anchor.Parent as System.Windows.Documents.TextElement)?.Parent as Block;
                anchor = inner ?? anchor.Parent as Block;
            }
            if (anchor != null && ReferenceEquals(anchor.Parent, doc))
                doc.Blocks.InsertAfter(anchor, table);
            else
                doc.Blocks.Add(table);
            var firstCell = (table.RowGroups[0].Rows[0].Cells[0].Blocks.FirstBlock as Paragraph)?.ContentStart;
            if (firstCell != null) rtb.CaretPosition = firstCell;
            MarkEdited();
            rtb.Focus();
        }

        private IEnumerable<object> BuildRtfMoreItems()
        {
            // The menu is rebuilt each time it opens, so IsChecked always shows the current
            // _spell.
            var spellMi = new MenuItem
            {
                Header = "Spell check (English UK)",
                IsCheckable = true,
                IsChecked = _spell
            };
            System.Windows.Automation.AutomationProperties.SetAutomationId(spellMi, "RtfSpellCheck");
            spellMi.Click += (_, __) =>
            {
                // An IsCheckable item flips IsChecked before Click is raised, so it already holds
                // the new state here.
                _spell = spellMi.IsChecked;
                ApplySpell();
                UpdateStatus();
                Persist();
            };
            yield return spellMi;
            yield return new Separator();
            yield return ToolbarKit.Item("Print Preview…", DoPrintPreview, name: "RtfPrintPreview");
        }

        /// <summary>Turn the spell checker on or off for this page — en-GB language
        /// plus SpellingService.Attach on top of WPF's SpellCheck.</summary>
        private void ApplySpell()
        {
            var rtb = _rtb;
            if (rtb == null) return;
            try
            {
                // The language is set only when spell check turns on. Turning it off disables
                // checking but leaves the en-GB language in place.
                if (_spell)
                    rtb.Language = System.Windows.Markup.XmlLanguage.GetLanguage("en-GB");
                SpellCheck.SetIsEnabled(rtb, _spell);
                if (_spell) FENVETIA.UI.Services.SpellingService.Attach(rtb);
            }
            catch (Exception ex) { FENVETIA.Core.Utils.Logger.Log("[RtfTools] spell check: " + ex.Message); }
        }

        private void DoPrintPreview()
        {
            var rtb = _rtb;
            if (rtb == null) return;
            try
            {
                var page = PrintPreviewWindow.A4(landscape: false);
                var clone = CloneForPrint(rtb);
                clone.PagePadding = new Thickness(72); // 1" margins, like Word's default
                var pv = new PrintPreviewWindow(clone, page, "RTF page")
                {
                    Owner = Window.GetWindow(this)
                };
                pv.ShowDialog();
            }
            catch (Exception ex)
            {
                FENVETIA.Core.Utils.Logger.Log("[RtfTools] print preview: " + ex.Message);
                FENVETIA.UI.Services.Notify.Error("The print preview could not be made: " + ex.Message,
                    "Print preview");
            }
        }

        /// <summary>A print twin of the page: everything the RTF round-trip keeps
        /// (fonts, tables, hyperlinks, images, alignment), with what the engine
        /// drops restored by RtfFidelity, laid out in a single text column on a
        /// white background. The live page keeps its own layout.</summary>
        private static FlowDocument CloneForPrint(System.Windows.Controls.RichTextBox rtb)
        {
            var clone = new FlowDocument();
            var range = new TextRange(rtb.Document.ContentStart, rtb.Document.ContentEnd);
            using (var ms = new MemoryStream())
            {
                // The live document is written out as RTF and read back into a separate
                // FlowDocument. Page size and padding set for print therefore never touch the
                // editor. The same bytes, read as UTF-8, are handed to RtfFidelity, and the stream
                // is rewound before the load.
                range.Save(ms, DataFormats.Rtf);
                var rtfText = System.Text.Encoding.UTF8.GetString(ms.ToArray());
                ms.Position = 0;
                new TextRange(clone.ContentStart, clone.ContentEnd).Load(ms, DataFormats.Rtf);
                RtfFidelity.Restore(clone, rtfText); // engine drops: shading, spacing, fields…
            }
            clone.ColumnWidth = double.PositiveInfinity;
            clone.Background = Brushes.White;
            return clone;
        }

        // ── status line ─────────────────────────────────────────────

        /// <summary>Coalesce a burst of keystrokes into ONE status recount — the
        /// count walks the whole document text, so it must not run per key.</summary>
        private void QueueStatus()
        {
            // Stop then Start restarts the 300 ms interval. Keystrokes 100 ms apart keep pushing
            // it back, and a single recount runs 300 ms after the last one. The Tick handler stops
            // the timer, so it fires once per burst.
            _statusTimer.Stop();
            _statusTimer.Start();
        }

        private void UpdateStatus()
        {
            var rtb = _rtb;
            if (rtb == null) { _status.Text = ""; return; }
            try
            {
                var (words, chars, _, _) = TextTransforms.Count(
                    new TextRange(rtb.Document.ContentStart, rtb.Document.ContentEnd).Text);
                var paras = AllParagraphs(rtb.Document.Blocks).ToList();
                // IndexOf gives -1 for a caret paragraph outside the walk, so at becomes 0 and
                // only the total is shown. For example, a caret in the third of 12 paragraphs
                // reads "Paragraph 3 of 12".
                int at = rtb.CaretPosition.Paragraph != null
                    ? paras.IndexOf(rtb.CaretPosition.Paragraph) + 1 : 0;
                string where = at > 0 ? $"Paragraph {at} of {paras.Count}" : $"{paras.Count} paragraphs";
                // This counts the characters of the selection's plain text, line-break characters
                // included.
                int selected = rtb.Selection.IsEmpty ? 0 : rtb.Selection.Text.Length;
                if (selected > 0) where += $"   ·   {selected:N0} selected";
                where += $"   ·   {words:N0} words   ·   {chars:N0} characters";
                if (_spell) where += "   ·   spell check en-GB";
                if (_painted != null) where += "   ·   format painter: select the text to paint";
                _status.Text = where;
            }
            catch { /* transient mid-edit document states */ }
        }

        // ── sizeable Replace dialog ────────────────────────────────

        /// <summary>
        /// The find / replace dialog is a plain, draggable, resizable window. It is
        /// created once on first use and bound to the toolbar's active RichTextBox
        /// through a getter, so it always targets the page currently attached
        /// regardless of how many pages have been switched through. <paramref
        /// name="replaceFocus"/> chooses which box gets the caret when it opens.
        /// </summary>
        private void OpenFindReplace(bool replaceFocus)
        {
            var owner = Window.GetWindow(this);
            if (_frWindow == null)
            {
                // One window is kept until it closes. The getter reads _rtb on every call, so the
                // window follows whichever page is attached. Closed drops the reference, so the
                // next call builds a fresh window.
                _frWindow = new RtfFindReplaceWindow(() => _rtb, this) { Owner = owner };
                _frWindow.Closed += (_, __) => _frWindow = null;
            }
            if (!_frWindow.IsVisible) _frWindow.Show();
            _frWindow.Activate();
            _frWindow.FocusFor(replaceFocus);
        }

        /// <summary>Go To Line…: the dialog is the shared v2 window that points its
        /// line-number box at this page's line count. OK only ever moves the
        /// selection to the chosen line — it never replaces text.</summary>
        private void GoToLine()
        {
            var rtb = _rtb;
            if (rtb == null) return;
            var count = CountLines(rtb);
            var dlg = new GoToLineWindow(count) { Owner = Window.GetWindow(this) };
            if (dlg.ShowDialog() != true) return;
            // The v2 window enforces the maximum itself; the clamp stays as a pin
            // so a page that has shrunk since the dialog opened still cannot jump
            // to a line it no longer has.
            var line = Math.Max(1, Math.Min(dlg.Line, Math.Max(1, count)));
            var tp = rtb.Document.ContentStart.GetLineStartPosition(line - 1) ?? rtb.Document.ContentEnd;
            rtb.Selection.Select(tp, tp);
            rtb.Focus();
            // the rect of the new caret is enough; when it left the viewport,
            // pull the scroll offset down by the distance it is off-screen
            try
            {
                var rect = tp.GetCharacterRect(LogicalDirection.Forward);
                // rect is relative to the viewport. Adding its Top to the current offset brings
                // the target line to the top edge.
                if (rect.Top < 0 || rect.Bottom > rtb.ViewportHeight)
                    rtb.ScrollToVerticalOffset(rtb.VerticalOffset + rect.Top);
            }
            catch { /* mid-build documents can have no layout yet */ }
        }

        private static int CountLines(System.Windows.Controls.RichTextBox rtb)
        {
            int lines = 0;
            // This counts laid-out, wrapped lines rather than paragraphs, hopping one line start
            // at a time. The CompareTo check ends the walk on a hop that does not move forward. An
            // empty document still counts as one line.
            for (var tp = rtb.Document.ContentStart; tp != null;)
            {
                lines++;
                var next = tp.GetLineStartPosition(1);
                if (next == null || next.CompareTo(tp) <= 0) break;
                tp = next;
            }
            return Math.Max(1, lines);
        }

        // ── per-page settings persistence ──────────────────────────
        /// <summary>The RTF toolbar is shared by every RTF tab the user switches
        /// through, so its persisted settings need to follow the *current page*,
        /// not the toolbar's lifetime. The Builders panel passes in a repo + a tab
        /// getter + a page-index getter; later, when the toolbar attaches to a
        /// particular rtb (AttachTo + LoadForCurrentPage), it pulls the right
        /// profile via the getters.</summary>
        public void ConfigurePersistence(FENVETIA.Core.Services.TextPageSettingsRepository repo,
                                         Func<string> sessionGetter,
                                         Func<int> pageGetter)
        {
            _repo = repo;
            _sessionGetter = sessionGetter;
            _pageGetter = pageGetter;
        }

        // ── find / replace options handed out by the sizeable dialog ───────

        /// <summary>The match-case / whole-word / wrap / interpret-Esc state, so
        /// the sizeable dialog can join the toolbar's remembered options. Returned as
        /// a tuple rather than a named options class — the four flags travel together
        /// and nothing else needs to see them by name.</summary>
        public (bool, bool, bool, bool) GetSearchOptions()
            => (_optMatchCase, _optWholeWord, _optWrap, _optInterpretEsc);

        /// <summary>Apply one of the dialog's option checkboxes and remember it for
        /// the page. The toolbar is the single place these are stored.</summary>
        public void SetSearchOptions(bool matchCase, bool wholeWord, bool wrap, bool interpretEsc)
        {
            _optMatchCase = matchCase;
            _optWholeWord = wholeWord;
            _optWrap = wrap;
            _optInterpretEsc = interpretEsc;
            Persist();
        }
        private RtfPageSettings CaptureSettings()
            => new RtfPageSettings
            {
                Unit = _unit,
                MatchCase = _optMatchCase,
                WholeWord = _optWholeWord,
                WrapAround = _optWrap,
                InterpretEsc = _optInterpretEsc,
                SpellCheck = _spell,
            };
        private void ApplySettings(RtfPageSettings s)
        {
            _suppressSave = true;
            try
            {
                // Anything other than "pt", including null or an unknown value, reads as mm.
                _unit = s.Unit == "pt" ? "pt" : "mm";
                _unitBtn.Content = _unit;
                _unitBtn.ToolTip = _unit == "mm"
                    ? "Font-size unit: mm (click to switch to pt)"
                    : "Font-size unit: pt (click to switch to mm)";
                // Muted so that refilling the size list for the loaded unit is not applied to the
                // selection.
                _muteSync = true;
                RepopulateSizeItems();
                _muteSync = false;
                _optMatchCase = s.MatchCase;
                _optWholeWord = s.WholeWord;
                _optWrap = s.WrapAround;
                _optInterpretEsc = s.InterpretEsc;
                _spell = s.SpellCheck;
                ApplySpell();
                // An open Find/Replace window is brought into line with the loaded options.
                _frWindow?.SyncOptions(_optMatchCase, _optWholeWord, _optWrap, _optInterpretEsc);
                SyncToolbarToSelection();
            }
            catch
            {
                // settings is decoration — a malformed profile entry must not stop
                // the rest of the load
            }
            finally { _suppressSave = false; }
        }
        private void Persist()
        {
            // _suppressSave blocks writes while ApplySettings fills the controls from a stored
            // profile. With no repository configured, nothing is written.
            if (_suppressSave || _repo == null) return;
            try
            {
                var json = System.Text.Json.JsonSerializer.Serialize(CaptureSettings());
                var session = _sessionGetter?.Invoke();
                var page = _pageGetter?.Invoke() ?? 0;
                // Settings are saved per page when a session and a page above 0 are known. They
                // are always also saved as the __GLOBAL__ entry at page 0, so the latest change
                // becomes the default for pages that have no entry of their own.
                if (!string.IsNullOrWhiteSpace(session) && page > 0)
                    _repo.Save(session, "RTF", page, json);
                _repo.Save("__GLOBAL__", "RTF", 0, json);
            }
            catch { /* persistence is best-effort */ }
        }
        private void LoadForCurrentPage()
        {
            if (_repo == null) return;
            try
            {
                var session = _sessionGetter?.Invoke();
                var page = _pageGetter?.Invoke() ?? 0;
                string? json = null;
                // The page's own entry wins. A page without one, or a call with no session or
                // page, falls back to the __GLOBAL__ entry. With neither entry present, the
                // current settings stay.
                if (!string.IsNullOrWhiteSpace(session) && page > 0)
                    json = _repo.Load(session, "RTF", page);
                json ??= _repo.Load("__GLOBAL__", "RTF", 0);
                if (json == null) return;
                var s = System.Text.Json.JsonSerializer.Deserialize<RtfPageSettings>(json);
                if (s != null) ApplySettings(s);
            }
            catch { /* repository not initialised — first-launch state, leave defaults */ }
        }
        private void RefreshUndoRedo()
        {
            _undoBtn.IsEnabled = _rtb != null && _rtb.CanUndo;
            _redoBtn.IsEnabled = _rtb != null && _rtb.CanRedo;
        }

        // Mark the attached editor as edited by setting its Tag to true.
        private void MarkEdited()
        {
            // This only ever sets Tag to true; nothing in this toolbar clears it.
            if (_rtb != null) _rtb.Tag = true;
        }

        /// <summary>
        /// Force a fresh full-document re-layout. WPF's FlowDocument pagination
        /// cache can hang on to the line geometry of a font size that no longer
        /// matches the run — the document then paints at the ghost size and a
        /// click beneath it has nothing to land on — until something forces a
        /// re-measure. A real narrow-then-restore PageWidth change invalidates
        /// the pagination cache. Called after the formatting changes that alter
        /// glyph metrics.
        /// </summary>
        private void NudgeRelayout()
        {
            if (_rtb?.Document == null) return;
            try
            {
                var doc = _rtb.Document;
                // The width changes for real twice, with a layout pass after each. For example, a
                // 794 DIP page goes to 793 and then back to 794. An auto (NaN) width, or one of 1
                // or less, is taken as 2000.
                var w = doc.PageWidth;
                if (double.IsNaN(w) || w <= 1) w = 2000;
                doc.PageWidth = w - 1;
                _rtb.UpdateLayout();
                doc.PageWidth = w;
                _rtb.UpdateLayout();
                double extent = 0;
                try { extent = _rtb.ExtentHeight; } catch { }
                Core.Utils.Logger.Log($"[RtfTools.Relayout] forced UpdateLayout, extentHeight={extent:F0}");
            }
            catch (Exception ex) { Core.Utils.Logger.Log("[RtfTools.Relayout] " + ex.Message); }
        }

        // ── font family ───────────────────────────────────────────
        private void ApplyFontFromCombo(bool refocus, string? pickedName = null)
        {
            int sl = -1;
            try { if (_rtb != null) sl = new TextRange(_rtb.Selection.Start, _rtb.Selection.End).Text.Length; } catch { }
            Core.Utils.Logger.Log($"[RtfTools.Font] enter text='{_fontCombo.Text}' picked='{pickedName}' muteSync={_muteSync} rtbNull={_rtb == null} selLen={sl} refocus={refocus}");
            // _muteSync is raised while SyncToolbarToSelection, ApplySettings or ToggleUnit write
            // into the combos. Without this return, those writes would be applied to the selection
            // as if the user had picked them.
            if (_muteSync || _rtb == null) return;
            // A SelectionChanged-path call passes the just-picked item's text — the
            // combo's Text property can lag the selection change one event, so at that
            // moment it still holds the previously applied family; commit the pick
            // itself. A typed-and-Entered family arrives with pickedName null and
            // reads from the combo.
            var name = !string.IsNullOrWhiteSpace(pickedName) ? pickedName! : _fontCombo.Text;
            // An empty name applies nothing, whether the user typed a blank or a mixed-font
            // selection left the box blank.
            if (string.IsNullOrWhiteSpace(name)) return;
            // Apply-then-read-back in one timed block: the read-back settles whether
            // the family property survived WPF's item visual-parent re-homing (the
            // candidate cause of a silent no-op), and sl shows what was selected.
            _rtb.Selection.ApplyPropertyValue(TextElement.FontFamilyProperty, new FontFamily(name));
            MarkEdited();
            var back = _rtb.Selection.GetPropertyValue(TextElement.FontFamilyProperty);
            Core.Utils.Logger.Log($"[RtfTools.Font] applied '{name}' selLen={sl} readback={(back as FontFamily)?.Source ?? back?.ToString() ?? "mixed/null"}");
            NudgeRelayout();
            if (refocus)
            {
                // See note on _refocusing — keep a one-shot guard set while we bounce
                // focus so the combo's own LostFocus, which fires a moment later
                // when we take focus away from the combo, cannot re-apply the wrong
                // (item-head) family text as a fake commit. Finally-clause clears
                // the guard even if Focus() synchronously throws.
                _refocusing = true;
                try { _rtb.Focus(); } finally { _refocusing = false; }
            }
        }

        // ── font size + unit support ─────────────────────────────────
        private void ApplySizeFromCombo(bool refocus, string? pickedText = null)
        {
            int sl = -1;
            try { if (_rtb != null) sl = new TextRange(_rtb.Selection.Start, _rtb.Selection.End).Text.Length; } catch { }
            Core.Utils.Logger.Log($"[RtfTools.Size] enter text='{_sizeCombo.Text}' picked='{pickedText}' muteSync={_muteSync} rtbNull={_rtb == null} selLen={sl} refocus={refocus}");
            // Same mute rule as ApplyFontFromCombo: text written by the toolbar itself is never
            // applied as a size.
            if (_muteSync || _rtb == null) return;
            // Resolve the right text — see ApplyFontFromCombo; the same SelectionChanged
            // timing applies to the size combo (an edit-then-Enter passes null).
            var text = !string.IsNullOrWhiteSpace(pickedText) ? pickedText! : _sizeCombo.Text;
            // Parse in the current unit → DIPs for the WPF property.
            if (!double.TryParse(text, out var disp)) { Core.Utils.Logger.Log($"[RtfTools.Size] parse-fail '{text}'"); return; }
            // A value that does not parse in the current culture changes nothing. That includes
            // the empty box left by a mixed-size selection. A value that parses is clamped to
            // 1–1000 DIP. For example, 0.2 mm is 0.76 DIP and becomes 1, and 300 mm is 1133.9 DIP
            // and becomes 1000.
            var dip = DispToDip(disp);
            if (dip < 1) dip = 1;
            if (dip > 1000) dip = 1000;
            _rtb.Selection.ApplyPropertyValue(TextElement.FontSizeProperty, dip);
            MarkEdited();
            // Apply-then-read-back in one timed block (see ApplyFontFromCombo).
            var back = _rtb.Selection.GetPropertyValue(TextElement.FontSizeProperty);
            Core.Utils.Logger.Log($"[RtfTools.Size] applied disp={disp} dip={dip} selLen={sl} readback={(back is double d ? d.ToString() : (back?.ToString() ?? "mixed/null"))}");
            NudgeRelayout();
            if (refocus)
            {
                // same one-shot guard as ApplyFontFromCombo — see note on _refocusing
                _refocusing = true;
                try { _rtb.Focus(); } finally { _refocusing = false; }
            }
        }
        private void RepopulateSizeItems()
        {
            _sizeCombo.Items.Clear();
            var presets = _unit == "mm" ? MmPresets : PtPresets;
            foreach (var v in presets) _sizeCombo.Items.Add(FmtNum(v));
        }
        private void ToggleUnit()
        {
            // Capture current value in the current unit, switch unit, re-format,
            // and convert the combo's text to the new unit so the displayed
            // size represents the same physical size.
            var cur = _sizeCombo.Text;
            bool hadValue = double.TryParse(cur, out var disp);
            // The DIP value is taken while _unit still names the old unit, and after the flip
            // DipToDisp reads it in the new unit. For example, 4 mm becomes 15.118 DIP, which is
            // 11.34 pt. Going back, 11.34 pt becomes 15.12 DIP, which shows as 4 mm, so the
            // physical size survives the switch.
            var dipNow = hadValue ? DispToDip(disp) : 0;
            _unit = _unit == "mm" ? "pt" : "mm";
            _unitBtn.Content = _unit;
            _unitBtn.ToolTip = _unit == "mm"
                ? "Font-size unit: mm (click to switch to pt)"
                : "Font-size unit: pt (click to switch to mm)";
            // Muted so that clearing the items and writing the converted text cannot reach
            // ApplySizeFromCombo and restyle the selection. A unit switch changes only what the
            // box shows, never the text's size.
            _muteSync = true;
            RepopulateSizeItems();
            if (hadValue) _sizeCombo.Text = FmtNum(DipToDisp(dipNow));
            _muteSync = false;
            Persist();
        }
        /// <summary>
        /// Both conversions read the current _unit, so any value must be converted before _unit
        /// flips. For example, 12 pt × 1.3333 gives 16 DIP, and 16 DIP ÷ 3.7795 gives 4.23 mm.
        /// </summary>
        private double DispToDip(double disp) => _unit == "mm" ? disp * DipPerMm : disp * DipPerPt;
        private double DipToDisp(double dip) => _unit == "mm" ? dip / DipPerMm : dip / DipPerPt;
        /// <summary>
        /// At most two decimals, written in the current culture, which matches the culture
        /// double.TryParse reads back in. For example, 4.2333 shows as "4.23" and 12.0 shows as
        /// "12".
        /// </summary>
        private static string FmtNum(double v) => v.ToString("0.##"); // trims trailing ".00" but keeps e.g. 3.5

        // ── style toggles ────────────────────────────────────────

        // Bold / italic are not toggled here — they run System.Windows.Documents.EditingCommands
        // ToggleBold / ToggleItalic straight on the editor, which apply the formatting to the
        // current selection (or the next typed run, when the selection is empty).

        private void ToggleDecoration(TextDecorationLocation loc)
        {
            if (_rtb == null) return;
            // A mixed selection reads as UnsetValue, which the `as` cast turns into null. It
            // therefore counts as having no decorations, and the result is just the decoration
            // being toggled.
            var current = _rtb.Selection.GetPropertyValue(Inline.TextDecorationsProperty) as TextDecorationCollection;
            var next = new TextDecorationCollection();
            bool wasOn = false;
            if (current != null)
            {
                // Other decorations are carried over and only entries at this location are
                // dropped. That is how removing strikethrough keeps an underline.
                foreach (var d in current)
                {
                    if (d.Location == loc) wasOn = true;
                    else next.Add(d);
                }
            }
            if (!wasOn)
                foreach (var d in loc == TextDecorationLocation.Underline
                    ? TextDecorations.Underline
                    : TextDecorations.Strikethrough)
                    next.Add(d);
            _rtb.Selection.ApplyPropertyValue(Inline.TextDecorationsProperty, next);
            MarkEdited();
            _rtb.Focus();
        }
        private bool HasDecoration(TextDecorationLocation loc)
        {
            if (_rtb == null) return false;
            var current = _rtb.Selection.GetPropertyValue(Inline.TextDecorationsProperty) as TextDecorationCollection;
            return current != null && current.Any(d => d.Location == loc);
        }

        // ── colour pickers — one swatch entry per Palette colour, a "No
        // highlight" entry for the highlight picker, and a "More colours…"
        // tail entry that opens the Windows colour dialog for anything beyond
        // the palette.
        private IEnumerable<object> BuildColourItems(bool highlight)
        {
            // These entries feed the overflow submenu, and ShowColourMenu builds the button's own
            // drop-down. Both iterate Palette, so a palette change shows in both. The "No
            // highlight" and "More colours…" entries are written out separately in each.
            foreach (var (name, color) in Palette)
            {
                var brush = new SolidColorBrush(color);
                var mi = new MenuItem
                {
                    Header = name,
                    Icon = new Border
                    {
                        Width = 14,
                        Height = 14,
                        Background = brush,
                        BorderBrush = Brushes.Gray,
                        BorderThickness = new Thickness(1),
                    },
                };
                mi.Click += (_, __) => ApplyColour(brush, highlight);
                yield return mi;
            }
            if (highlight)
                yield return ToolbarKit.Item("No highlight", () => ApplyColour(Brushes.Transparent, highlight: true));
            yield return ToolbarKit.Item("More colours…", () => PickCustomColour(highlight));
        }

        private void ShowColourMenu(System.Windows.Controls.Button anchor, bool highlight)
        {
            var menu = new ContextMenu { PlacementTarget = anchor, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
            foreach (var (name, color) in Palette)
            {
                var brush = new SolidColorBrush(color);
                var mi = new MenuItem
                {
                    Header = name,
                    Icon = new Border
                    {
                        Width = 14,
                        Height = 14,
                        Background = brush,
                        BorderBrush = Brushes.Gray,
                        BorderThickness = new Thickness(1),
                    },
                };
                mi.Click += (_, __) => ApplyColour(brush, highlight);
                menu.Items.Add(mi);
            }
            if (highlight)
            {
                menu.Items.Add(new Separator());
                var none = new MenuItem { Header = "No highlight" };
                none.Click += (_, __) => ApplyColour(Brushes.Transparent, highlight);
                menu.Items.Add(none);
            }
            menu.Items.Add(new Separator());
            var more = new MenuItem { Header = "More colours…" };
            more.Click += (_, __) => PickCustomColour(highlight);
            menu.Items.Add(more);
            menu.IsOpen = true;
        }

        private void ApplyColour(System.Windows.Media.Brush brush, bool highlight)
        {
            if (_rtb == null) return;
            _rtb.Selection.ApplyPropertyValue(
                highlight ? TextElement.BackgroundProperty : TextElement.ForegroundProperty,
                brush);
            // Any solid brush becomes the remembered last colour, including the Transparent brush
            // from "No highlight".
            if (brush is SolidColorBrush scb)
                FENVETIA.UI.Services.ProfileService.SetLastColour(highlight, scb.Color);
            MarkEdited();
            _rtb.Focus();
        }

        private void PickCustomColour(bool highlight)
        {
            using (var dlg = new System.Windows.Forms.ColorDialog { FullOpen = true })
            {
                if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    var c = dlg.Color;
                    // The Windows Forms colour is copied channel by channel, alpha included, into
                    // a WPF Color.
                    var brush = new SolidColorBrush(Color.FromArgb(c.A, c.R, c.G, c.B));
                    ApplyColour(brush, highlight);
                }
            }
        }

        // ── selection sync ───────────────────────────────────────
        private void SyncToolbarToSelection()
        {
            if (_rtb == null) return;
            // The mute covers the whole read, so writing combo text and toggle states cannot apply
            // formatting back to the selection. The finally clears it even if a read throws.
            _muteSync = true;
            try
            {
                var familyObj = _rtb.Selection.GetPropertyValue(TextElement.FontFamilyProperty);
                // Mixed families leave the box empty.
                _fontCombo.Text = familyObj is FontFamily f ? f.Source : "";

                var sizeObj = _rtb.Selection.GetPropertyValue(TextElement.FontSizeProperty);
                // For example, 16 DIP shows as "12" in pt or "4.23" in mm. A mixed size leaves the
                // box empty.
                _sizeCombo.Text = sizeObj is double d && d > 0 ? FmtNum(DipToDisp(d)) : "";

                var weight = _rtb.Selection.GetPropertyValue(TextElement.FontWeightProperty);
                _boldBtn.IsChecked = weight is FontWeight fw && fw == FontWeights.Bold;

                var italic = _rtb.Selection.GetPropertyValue(TextElement.FontStyleProperty);
                _italicBtn.IsChecked = italic is FontStyle fs && fs == FontStyles.Italic;

                _underlineBtn.IsChecked = HasDecoration(TextDecorationLocation.Underline);
                _strikeBtn.IsChecked = HasDecoration(TextDecorationLocation.Strikethrough);
                var bl = _rtb.Selection.GetPropertyValue(Inline.BaselineAlignmentProperty);
                _supBtn.IsChecked = bl is BaselineAlignment a1 && a1 == BaselineAlignment.Superscript;
                _subBtn.IsChecked = bl is BaselineAlignment a2 && a2 == BaselineAlignment.Subscript;
            }
            finally { _muteSync = false; }
        }

        // ── output ──────────────────────────────────────────────
        private void ShowCount()
        {
            var text = _rtb == null ? "" : new TextRange(_rtb.Document.ContentStart, _rtb.Document.ContentEnd).Text;
            int length = text.Length;
            int nonWs = 0; foreach (var ch in text) if (!char.IsWhiteSpace(ch)) nonWs++;
            // Words are runs between whitespace characters. Lines count breaks in the plain text
            // after \r\n and \r are normalised, so this number can differ from the wrapped lines
            // that Go To counts. Empty text gives 0 lines.
            int words = text.Split(new[] { ' ', '\t', '\r', '\n', '\f', '\v' },
                StringSplitOptions.RemoveEmptyEntries).Length;
            int lines = text.Length == 0 ? 0 :
                text.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n').Length;

            KolateMessageBox.Show(Window.GetWindow(this),
                $"Characters (with spaces): {length}\n" +
                $"Characters (no spaces): {nonWs}\n" +
                $"Words: {words}\n" +
                $"Lines: {lines}",
                "Character / Word Count", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void DoPrint()
        {
            var rtb = _rtb;
            if (rtb == null) return;
            var dlg = new System.Windows.Controls.PrintDialog();
            // Printer choices are restored from, and remembered under, the "RTF" key.
            FENVETIA.UI.Services.ProfileService.RestorePrint(dlg, "RTF");
            if (dlg.ShowDialog() != true) return;
            FENVETIA.UI.Services.ProfileService.RememberPrint(dlg, "RTF");

            var clone = CloneForPrint(rtb);
            // One text column the width of the printable area: the content
            // re-paginates at printer width, one column per page.
            clone.ColumnWidth = double.PositiveInfinity;
            // 48 DIP is half an inch of padding on each side.
            clone.PagePadding = new Thickness(48);
            // The page and the paginator are both sized to the printable area, so the clone
            // re-paginates at the printer's width.
            clone.PageWidth = dlg.PrintableAreaWidth;
            clone.PageHeight = dlg.PrintableAreaHeight;
            var paginator = ((System.Windows.Documents.IDocumentPaginatorSource)clone).DocumentPaginator;
            paginator.PageSize = new System.Windows.Size(dlg.PrintableAreaWidth, dlg.PrintableAreaHeight);
            dlg.PrintDocument(paginator, "Dratano — RTF page");
        }

        // ── shared scratch styling helpers ─────────────────────
        /// <summary>Standard 24 px RTF button. <paramref name="text"/>
        /// accepts any short caption; known captions also get an icon glyph.</summary>
        private static System.Windows.Controls.Button MakeBtn(string text, string tip, System.Windows.RoutedEventHandler onClick)
        {
            var btn = new System.Windows.Controls.Button
            {
                Content = text,
                Height = 24,
                Padding = new Thickness(8, 0, 8, 0),
                Margin = new Thickness(0, 0, 4, 0),
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = tip,
            };
            // Find and Replace get the primary style. When the resource is not found, the button
            // keeps the default WPF look.
            var styleKey = (text == "Find" || text == "Replace") ? "BtnPrimary3D" : "Btn3D";
            if (Application.Current?.TryFindResource(styleKey) is System.Windows.Style btnStyle)
                btn.Style = btnStyle;
            // Glyphs match on the exact caption, so renaming a caption drops its icon.
            string glyph = text switch
            {
                "Undo"          => "\uE7A7",
                "Redo"          => "\uE7A6",
                "Find"          => "\uE721",
                "Replace"       => "\uE8AB",
                "Go To"         => "\uE8AD",
                "New Pg"        => "\uE710",
                "Count"         => "\uE8EF",
                "Print"         => "\uE749",
                "Colour ▾"      => "\uE8D3",
                "Highlight ▾"   => "\uE7E6",
                _               => ""
            };
            if (glyph.Length > 0) IconAssist.SetGlyph(btn, glyph);
            // The ▾ is dropped from the automation name so a screen reader says "Colour" rather
            // than reading the arrow.
            System.Windows.Automation.AutomationProperties.SetName(btn,
                text.Replace("▾", "").Trim());
            btn.Click += onClick;
            return btn;
        }

        /// <summary>Toggle button styled with the Tgl3D look.</summary>
        private static System.Windows.Controls.Primitives.ToggleButton MakeToggle(object content, string tip, System.Windows.RoutedEventHandler onClick)
        {
            var btn = new System.Windows.Controls.Primitives.ToggleButton
            {
                Content = content,
                Height = 24,
                MinWidth = 26,
                Padding = new Thickness(8, 0, 8, 0),
                Margin = new Thickness(0, 0, 4, 0),
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = tip,
            };
            if (Application.Current?.TryFindResource("Tgl3D") is System.Windows.Style togStyle)
                btn.Style = togStyle;
            btn.Click += onClick;
            return btn;
        }

        /// <summary>Toolbar divider — a 1 px soft-grey vertical line.</summary>
        private static System.Windows.Controls.Border MakeDivider() =>
            new()
            {
                Width = 1,
                Margin = new Thickness(2, 3, 4, 3),
                Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(200, 200, 200)),
            };
    }
}
