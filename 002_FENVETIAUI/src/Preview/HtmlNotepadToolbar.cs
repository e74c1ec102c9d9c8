using System;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using FENVETIA.Core.Services;
using FENVETIA.Core.Utils;
using FENVETIA.UI.Controls;
using FENVETIA.UI.Services;

namespace FENVETIA.UI.Preview;

/// <summary>
/// The rich-text "text tools" strip for editable HTML Text pages — the WebView2 counterpart
/// of <see cref="TextRichToolbar"/>: font family + size in a chosen unit (mm/pt), emphasis
/// (B/I/U/S), text colour, highlight, and the character / word / line count. Every action
/// drives the page's own <c>document.execCommand</c> ("hybrid formatting": toggles and
/// size/font changes apply to the selection — or the caret zone for the next typing),
/// then calls <see cref="HtmlEditPreview.FocusPage"/> so the keystrokes continue there.
///
/// Wiring mirrors the Text toolbar: <see cref="AttachTo"/> binds the currently shown page
/// and seeds the controls from its persisted mini-profile.
/// </summary>
public sealed class HtmlNotepadToolbar : UserControl
{
    private HtmlEditPreview? _page;                 // the shown+active page (tools apply & mirror it)
    private readonly Button _undoBtn, _redoBtn, _gotoBtn;
    private readonly ComboBox _fontCombo, _sizeCombo;
    private readonly Button _unitBtn;               // mm / pt switch for the size combo (Notepad's unit)
    private readonly ToggleButton _boldBtn, _italicBtn, _underlineBtn, _strikeBtn;
    private readonly Button _colourBtn, _highlightBtn;   // text colour / highlight — opens the colour menu
    private readonly Button _newPgBtn;               // create a new next page
    // "Last used" colour buttons — one tap re-applies the user's last colour.
    private readonly Button _lastColourBtn, _lastHighlightBtn;  // ⬜ last colour / highlight — one tap re-applies
    private bool _muteSync;                            // don't echo our own programmatic control sets
    private HtmlFindReplaceWindow? _frWindow;          // the shared, non-modal Find / Find & Replace window
    private TextPageSettingsRepository? _repo;          // per page-type mini-profile (like Notepad)
    private Func<string?>? _sessionGetter;
    private Func<int>? _pageGetter;
    private bool _suppressSave;

    /// <summary>Font-size unit: "mm" (a print-oriented unit — the thing authors actually set)
    /// or "pt". The stored value is always CSS px; <see cref="DispToPx"/>/<see cref="PxToDisp"/>
    /// convert at 1pt = 1.33333px, 1mm = 3.7795275591px. It's the same unit choice Notepad has.</summary>
    private string _unit = "mm";
    /// <summary>
    /// 12pt is 16px.
    /// </summary>
    private const double PxPerPt = 4.0 / 3.0;          // CSS px per typographic point
    /// <summary>
    /// 96px per inch over 25.4mm, so 4mm is about 15.12px.
    /// </summary>
    private const double PxPerMm = 96.0 / 25.4;        // CSS px per millimetre
    private static readonly double[] MmPresets = { 2, 2.5, 3, 3.5, 4, 4.5, 5, 6, 7, 8, 10, 12, 16, 20 };
    private static readonly double[] PtPresets = { 8, 9, 10, 11, 12, 14, 16, 18, 20, 24, 28, 36, 48, 72 };
    private static readonly (string Name, Color Col)[] Palette =
    {
        ("Black", Colors.Black), ("Dark Grey", Color.FromRgb(64, 64, 64)), ("Grey", Colors.Gray),
        ("White", Colors.White), ("Red", Color.FromRgb(192, 0, 0)), ("Orange", Color.FromRgb(227, 108, 9)),
        ("Yellow", Color.FromRgb(255, 217, 102)), ("Green", Color.FromRgb(46, 125, 50)),
        ("Teal", Color.FromRgb(0, 131, 143)), ("Blue", Color.FromRgb(31, 78, 121)),
        ("Light Blue", Color.FromRgb(46, 155, 240)), ("Purple", Color.FromRgb(106, 27, 154)),
    };

    public HtmlNotepadToolbar()
    {
        var bar = new OverflowBar
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        System.Windows.Automation.AutomationProperties.SetAutomationId(bar, "HtmlToolbar");

        _undoBtn = MakeBtn("Undo", "Undo the last edit (Ctrl+Z)",
            (s, e) => { _page?.Undo(); _page?.FocusPage(); });
        _redoBtn = MakeBtn("Redo", "Redo the last undone edit (Ctrl+Y)",
            (s, e) => { _page?.Redo(); _page?.FocusPage(); });

        var findBtn = MakeBtn("Find", "Find text in this page (Ctrl+F)",
            (s, e) => OpenFindReplace(replaceFocus: false));
        var replaceBtn = MakeBtn("Replace", "Find and replace text in this page (Ctrl+H)",
            (s, e) => OpenFindReplace(replaceFocus: true));
        _gotoBtn = MakeBtn("Go To", "Go to a line (text block) number (Ctrl+G)", (s, e) => GoToLine());

        // Font family — editable combo so any installed family can be typed; seeded with the system families.
        _fontCombo = new ComboBox
        {
            IsEditable = true,
            Width = 150,
            Height = 24,
            Margin = new Thickness(0, 0, 4, 0),
            VerticalContentAlignment = VerticalAlignment.Center,
            ToolTip = "Font family for the selected text (pick, or type and press Enter)",
        };
        foreach (var f in Fonts.SystemFontFamilies.Select(f => f.Source).OrderBy(n => n))
            _fontCombo.Items.Add(f);
        // AddedItems is empty when a selection is only removed, such as while items are cleared.
        // Typed text that matches no item is applied through the Enter handler instead.
        _fontCombo.SelectionChanged += (s, e) => { if (e.AddedItems.Count > 0) ApplyFont(e.AddedItems[0]?.ToString()); };
        _fontCombo.KeyDown += (s, e) =>
        {
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                ApplyFont(_fontCombo.Text);
                e.Handled = true;
            }
        };

        // Size scale — editable combo in the current unit (mm or pt); converts to CSS px on apply.
        _sizeCombo = new ComboBox
        {
            IsEditable = true,
            Width = 64,
            Height = 24,
            Margin = new Thickness(0, 0, 2, 0),
            VerticalContentAlignment = VerticalAlignment.Center,
            ToolTip = "Font size of the selected text in the current unit (pick, or type and press Enter)",
        };
        RepopulateSizeItems();
        _sizeCombo.SelectionChanged += (s, e) => { if (e.AddedItems.Count > 0) ApplySize(e.AddedItems[0]?.ToString()); };
        _sizeCombo.KeyDown += (s, e) => { if (e.Key == System.Windows.Input.Key.Enter) { ApplySize(_sizeCombo.Text); e.Handled = true; } };

        // Unit switch — mm (print-oriented, default) / pt, like Notepad (changing it re-reads the
        // current font size into the new unit).
        _unitBtn = MakeBtn(_unit, "Font-size unit: mm (click to switch to pt)",
            (s, e) => ToggleUnit());

        // Emphasis — WYSIWYG bold/italic/underline/strikethrough, like Notepad's.
        _boldBtn = MakeToggle(new TextBlock { Text = "B", FontWeight = FontWeights.Bold }, "Bold (Ctrl+B)",
            (s, e) => Cmd("bold"));
        _italicBtn = MakeToggle(new TextBlock { Text = "I", FontStyle = FontStyles.Italic }, "Italic (Ctrl+I)",
            (s, e) => Cmd("italic"));
        _underlineBtn = MakeToggle(new TextBlock { Text = "U", TextDecorations = TextDecorations.Underline }, "Underline (Ctrl+U)",
            (s, e) => Cmd("underline"));
        _strikeBtn = MakeToggle(new TextBlock { Text = "S", TextDecorations = TextDecorations.Strikethrough }, "Strikethrough",
            (s, e) => Cmd("strikeThrough"));

        // Colour — text colour (a dropdown of the palette like Notepad, + "more…") and highlight
        // (background). Applies to the selection (WYSIWYG-only; the stored HTML carries the CSS).
        _colourBtn = MakeBtn("Colour \u25be", "Text colour for the selection", (s, e) => ShowColourMenu(_colourBtn, highlight: false));
        _highlightBtn = MakeBtn("Highlight \u25be", "Highlight (background) colour for the selection",
            (s, e) => ShowColourMenu(_highlightBtn, highlight: true));
        // Last-used colour buttons — one tap re-applies.
        _lastColourBtn = LastColourButton.Create(false,
            rgb => ApplyColour(rgb, highlight: false), "HtmlLastColour");
        _lastHighlightBtn = LastColourButton.Create(true,
            rgb => ApplyColour(rgb, highlight: true), "HtmlLastHighlight");

        // The toolbar only raises the event; creating and titling the page is left to its
        // subscribers.
        _newPgBtn = MakeBtn("New Pg", "Create a new next page via Save CB, then prompt to re-title it",
            (s, e) => { Logger.Log("[NewPg] HTML toolbar 'New Pg' clicked"); SaveCbNewPageRequested?.Invoke(this, EventArgs.Empty); });
        System.Windows.Automation.AutomationProperties.SetAutomationId(_newPgBtn, "HtmlNewPgButton");

        var countBtn = MakeBtn("Count", "Character / word / line count for this page", (s, e) => ShowCount());
        var printBtn = MakeBtn("Print", "Print this page (rendered HTML)", (s, e) => _page?.Print());

        // ---- overflow (identical shape to the Text toolbar's, per the shared-control rule) ---
        // Priority order = the original row left→right: history, find, unit, emphasis, colours,
        // n-pg, count, print.
        bar.Add(_undoBtn); bar.Add(_redoBtn); bar.AddDivider();
        bar.Add(findBtn); bar.Add(replaceBtn); bar.Add(_gotoBtn); bar.AddDivider();
        bar.Add(_fontCombo); bar.Add(_sizeCombo); bar.Add(_unitBtn); bar.AddDivider();
        bar.Add(_boldBtn); bar.Add(_italicBtn); bar.Add(_underlineBtn); bar.Add(_strikeBtn); bar.AddDivider();
        bar.Add(_lastColourBtn); bar.Add(_colourBtn); bar.Add(_lastHighlightBtn); bar.Add(_highlightBtn); bar.AddDivider();
        bar.Add(_newPgBtn); bar.AddDivider();
        bar.Add(countBtn); bar.Add(printBtn);
        // Drop-down labels for the toggles and combo pickers.
        OverflowBar.SetMenuLabel(_boldBtn, "Bold");
        OverflowBar.SetMenuLabel(_italicBtn, "Italic");
        OverflowBar.SetMenuLabel(_underlineBtn, "Underline");
        OverflowBar.SetMenuLabel(_strikeBtn, "Strikethrough");
        OverflowBar.SetMenuLabel(_fontCombo, "Font box");
        OverflowBar.SetMenuLabel(_sizeCombo, "Size box");
        Content = bar;
    }

    /// <summary>Raised when the user asks to spawn a new next page (before titling).</summary>
    public event EventHandler? SaveCbNewPageRequested;

    /// <summary>Bind to the currently-shown HTML page and pull its persisted mini-profile.</summary>
    public void AttachTo(HtmlEditPreview page)
    {
        // Unhook the previous page first so it stops driving the controls after a switch.
        // Re-attaching the same page does not subscribe twice.
        if (_page != null) _page.SelectionStateChanged -= OnSelectionState;
        _page = page;
        if (page != null) page.SelectionStateChanged += OnSelectionState;
        Logger.Log($"[HtmlTools] AttachTo page={page != null}");
        // The persisted settings (unit, Find/Replace options) are applied a beat later.
        Dispatcher.BeginInvoke(new Action(LoadForCurrentPage), System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>Mirror the caret context into the controls (bold/italic/size…), without
    /// round-tripping back into the page.</summary>
    private void OnSelectionState(HtmlEditPreview.SelectionState st)
    {
        // Setting the combo texts can raise SelectionChanged; with the mute on, ApplyFont and
        // ApplySize return early, so mirroring the caret never writes formatting back into the
        // page.
        _muteSync = true;
        try
        {
            _boldBtn.IsChecked = st.Bold;
            _italicBtn.IsChecked = st.Italic;
            _underlineBtn.IsChecked = st.Underline;
            _strikeBtn.IsChecked = st.Strike;
            // Font name of the text under the caret (or typing zone) — lets fonts be copied
            // between areas like the size scale already is.
            if (!string.IsNullOrEmpty(st.FontName)) _fontCombo.Text = st.FontName;
            // Font size under the caret — shown in the unit currently selected (mm/pt).
            if (st.FontSizePx > 0) _sizeCombo.Text = FmtNum(PxToDisp(st.FontSizePx));
        }
        finally { _muteSync = false; }
    }

    // ===== session persistence — per page-type mini-profile (exactly like Notepad):
    //   last-used unit + Find/Replace search options, saved for the current page and to the
    //   __GLOBAL__ tier, which applies to pages with no profile of their own. ==========

    /// <summary>App-level hookup: the Text/HTML page-type repository + getters.</summary>
    public void ConfigurePersistence(TextPageSettingsRepository repo, Func<string?> sessionGetter, Func<int> pageGetter)
    {
        _repo = repo;
        _sessionGetter = sessionGetter;
        _pageGetter = pageGetter;
    }

    // === Find-&-Replace search options (shared app-level state, read by the Find/Replace window). ===
    private bool _optMatchCase, _optWholeWord, _optInterpretEsc;
    private bool _optWrap = true;
    /// <summary>
    /// The tuple order is MatchCase, WholeWord, WrapAround, InterpretEsc, the same order as
    /// SetSearchOptions' parameters.
    /// </summary>
    public (bool MatchCase, bool WholeWord, bool WrapAround, bool InterpretEsc) GetSearchOptions() => (_optMatchCase, _optWholeWord, _optWrap, _optInterpretEsc);
    public void SetSearchOptions(bool matchCase, bool wholeWord, bool wrap, bool interpretEsc)
    {
        _optMatchCase = matchCase; _optWholeWord = wholeWord; _optWrap = wrap; _optInterpretEsc = interpretEsc;
        // Every options change is saved at once, both per page and to the global tier.
        Persist();
    }

    private HtmlPageSettings CaptureSettings() => new()
    {
        Unit = _unit,
        MatchCase = _optMatchCase, WholeWord = _optWholeWord, WrapAround = _optWrap, InterpretEsc = _optInterpretEsc,
    };

    private void ApplySettings(HtmlPageSettings s)
    {
        // Persist returns early while this is set, so applying a loaded profile never writes it
        // straight back to the repository or the global tier.
        _suppressSave = true;
        try
        {
            // Any stored unit other than "pt" (null, missing or unknown) falls back to mm, so the
            // size combo always holds one of the two preset lists.
            _unit = s.Unit == "pt" ? "pt" : "mm";
            _unitBtn.Content = _unit;
            _unitBtn.ToolTip = _unit == "mm" ? "Font-size unit: mm (click to switch to pt)" : "Font-size unit: pt (click to switch to mm)";
            // Clearing and refilling the items can raise SelectionChanged; the mute makes
            // ApplySize return early so no size is pushed into the page.
            _muteSync = true; RepopulateSizeItems(); _muteSync = false;
            _optMatchCase = s.MatchCase; _optWholeWord = s.WholeWord; _optWrap = s.WrapAround; _optInterpretEsc = s.InterpretEsc;
            _frWindow?.SyncOptions(_optMatchCase, _optWholeWord, _optWrap, _optInterpretEsc);
        }
        catch { }
        finally { _suppressSave = false; }
    }

    private void Persist()
    {
        if (_suppressSave || _repo == null) return;
        try
        {
            string json = JsonSerializer.Serialize(CaptureSettings());
            string? session = _sessionGetter?.Invoke();
            int idx = _pageGetter?.Invoke() ?? 0;
            // Remember this page's profile…
            if (!string.IsNullOrWhiteSpace(session) && idx > 0) _repo.Save(session, "HTML", idx, json);
            // …and always refresh the Global tier so newly-shown pages (and other sessions) adopt it.
            _repo.Save("__GLOBAL__", "HTML", 0, json);
        }
        catch { }
    }

    /// <summary>On the current-page changed event: apply the page's persisted profile; with none
    /// for this page, fall back to the app-level Global tier (most recent wins).</summary>
    private void LoadForCurrentPage()
    {
        if (_repo == null) return;
        try
        {
            string? session = _sessionGetter?.Invoke();
            int idx = _pageGetter?.Invoke() ?? 0;
            string? json = null;
            if (!string.IsNullOrWhiteSpace(session) && idx > 0)
                json = _repo.Load(session, "HTML", idx);
            // The global tier is read only when there is no per-page profile.
            json ??= _repo.Load("__GLOBAL__", "HTML", 0);
            // If no profile exists anywhere, the current unit and search options stay as they are.
            if (json == null) return;
            var s = JsonSerializer.Deserialize<HtmlPageSettings>(json);
            if (s != null) ApplySettings(s);
        }
        catch { }
    }

    /// <summary>Find / Find &amp; replace — the one shared, non-modal window (Notepad-style),
    /// created on first use and focused on the find or the replace field.</summary>
    private void OpenFindReplace(bool replaceFocus)
    {
        var w = Window.GetWindow(this);
        if (_frWindow == null)
        {
            // The window gets a getter rather than the page itself, so it always acts on whichever
            // page is attached at the time.
            _frWindow = new HtmlFindReplaceWindow(() => _page, this) { Owner = w };
            // A closed WPF window cannot be shown again, so the field is cleared and the next open
            // builds a new one.
            _frWindow.Closed += (s, e) => _frWindow = null;
        }
        if (!_frWindow.IsVisible) _frWindow.Show();
        _frWindow.Activate();
        _frWindow.FocusFor(replaceFocus);
    }

    /// <summary>Notepad Ctrl+G parity: jump to a numbered "line" — the page's block index.
    /// The number is clamped to the page's block count.</summary>
    private async void GoToLine()
    {
        var p = _page;
        if (p == null) return;
        // The page is held in p across the await, so the count and the jump target the same page
        // even if another page is attached meanwhile.
        int max = await p.CountBlocksAsync();
        var dlg = new GoToLineWindow(max) { Owner = Window.GetWindow(this) };
        if (dlg.ShowDialog() != true) return;
        int target = Math.Max(1, Math.Min(dlg.Line, Math.Max(1, max)));
        Logger.Log($"[HtmlTools] GoTo block {target}/{max}");
        p.GoToBlock(target);
        p.FocusPage();
    }

    /// <summary>Character / word / line count for the shown page (Notepad-style metrics: total
    /// characters, characters without spaces, whitespace-separated words, newline-terminated
    /// lines) — over the page's inner text in the WebView2.</summary>
    private async void ShowCount()
    {
        string text = _page == null ? "" : await _page.GetInnerTextAsync();
        int chars = text.Length;
        int charsNoSpaces = text.Count(ch => !char.IsWhiteSpace(ch));
        // Only these ASCII whitespace characters separate words, while charsNoSpaces uses
        // char.IsWhiteSpace. Other whitespace, such as a non-breaking space, is dropped from the
        // no-spaces count but does not split words.
        int words = text.Split(new[] { ' ', '\t', '\r', '\n', '\f', '\v' }, StringSplitOptions.RemoveEmptyEntries).Length;
        // Line breaks are normalised first, so "a\r\nb" counts 2 lines. Each newline adds one
        // entry, so a trailing newline counts one more line. Empty text is 0 lines, not 1.
        int lines = text.Length == 0 ? 0 : text.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n').Length;
        KolateMessageBox.Show(
            Window.GetWindow(this),
            $"Characters (with spaces): {chars}\n" +
            $"Characters (no spaces): {charsNoSpaces}\n" +
            $"Words: {words}\n" +
            $"Lines: {lines}",
            "Character / Word Count", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void Cmd(string command)
    {
        if (_page == null) return;
        Logger.Log($"[HtmlTools] cmd {command}");
        // Emphasis commands carry no value; toggling applies to the selection, or to the caret
        // zone for the next typing.
        _page.ExecCommand(command, null);
        _page.FocusPage();
    }

    private void ApplyFont(string? name)
    {
        // Blank or whitespace names are ignored, so clearing the font box sends nothing to the
        // page.
        if (_muteSync || _page == null || string.IsNullOrWhiteSpace(name)) return;
        Logger.Log($"[HtmlTools.Font] apply '{name}'");
        _page.SetFontName(name);
        _page.FocusPage();
    }

    private void ApplySize(string? text)
    {
        if (_muteSync || _page == null) return;
        // Both this parse and FmtNum use the current culture, so the values the toolbar displays
        // parse back the same way.
        if (!double.TryParse(text, out var sizeDisp)) { Logger.Log($"[HtmlTools.Size] parse-fail '{text}'"); return; }
        // Clamp in CSS px after converting mm/pt → px, so a runaway value can't blow out the layout.
        var px = DispToPx(sizeDisp);
        // The clamp is applied in px whatever the unit. For example, 300 mm is about 1133.9px and
        // becomes 1000; 0.2 pt is about 0.27px and becomes 1.
        if (px < 1) px = 1; if (px > 1000) px = 1000;
        Logger.Log($"[HtmlTools.Size] apply disp={sizeDisp} px={px:0.##}");
        _page.SetFontSizePx(px);
        _page.FocusPage();
    }

    // ===== mm / pt unit (Notepad parity) =====

    /// <summary>Repopulate the size drop-down with the presets of the current unit.</summary>
    private void RepopulateSizeItems()
    {
        _sizeCombo.Items.Clear();
        foreach (var v in _unit == "mm" ? MmPresets : PtPresets) _sizeCombo.Items.Add(FmtNum(v));
    }

    /// <summary>Switch the size combo's unit, converting what's shown (so mid-edit text isn't
    /// clobbered): re-read the current font size in the new unit.</summary>
    private void ToggleUnit()
    {
        // Read the shown value as px before flipping the unit, because DispToPx depends on _unit.
        // For example, "4" mm is 15.12px, which then shows as "11.34" pt.
        bool had = double.TryParse(_sizeCombo.Text, out var shown);
        double px = had ? DispToPx(shown) : 0;
        _unit = _unit == "mm" ? "pt" : "mm";
        _unitBtn.Content = _unit;
        _unitBtn.ToolTip = _unit == "mm" ? "Font-size unit: mm (click to switch to pt)" : "Font-size unit: pt (click to switch to mm)";
        _muteSync = true;
        RepopulateSizeItems();
        // Text that didn't parse is not converted into the new unit.
        if (had) _sizeCombo.Text = FmtNum(PxToDisp(px));
        _muteSync = false;
        Persist();   // remember the unit choice app-wide (like Notepad)
    }

    /// <summary>Display value (in the current unit) → CSS px.</summary>
    private double DispToPx(double disp) => _unit == "mm" ? disp * PxPerMm : disp * PxPerPt;

    /// <summary>CSS px → display value (in the current unit).</summary>
    private double PxToDisp(double px) => _unit == "mm" ? px / PxPerMm : px / PxPerPt;

    private static string FmtNum(double v) => v.ToString("0.##");

    /// <summary>Notepad-parity colour menu: a palette of named swatches + "More colours…"
    /// (the .NET colour dialog); the highlight menu also offers "No highlight".</summary>
    private void ShowColourMenu(Button anchor, bool highlight)
    {
        var menu = new ContextMenu { PlacementTarget = anchor, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        foreach (var (name, col) in Palette)
        {
            var swatch = new Border { Width = 14, Height = 14, Background = new SolidColorBrush(col), BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1) };
            var mi = new MenuItem { Header = name, Icon = swatch };
            mi.Click += (s, e) => ApplyColour(col, highlight);
            menu.Items.Add(mi);
        }
        if (highlight)
        {
            menu.Items.Add(new Separator());
            var none = new MenuItem { Header = "No highlight" };
            // "transparent" goes straight to CSS and is not recorded as a last-used colour.
            none.Click += (s, e) => ApplyColourCss("transparent", highlight: true);
            menu.Items.Add(none);
        }
        menu.Items.Add(new Separator());
        var more = new MenuItem { Header = "More colours\u2026" };
        more.Click += (s, e) => PickCustomColour(highlight);
        menu.Items.Add(more);
        menu.IsOpen = true;
    }

    /// <summary>Apply a colour (text colour or highlight/background) to the selection in the page
    /// as a CSS hex value, and remember it for the "last used" button.</summary>
    private void ApplyColour(Color col, bool highlight)
    {
        // Alpha is dropped, so Color.FromRgb(227, 108, 9) becomes "#E36C09".
        ApplyColourCss($"#{col.R:X2}{col.G:X2}{col.B:X2}", highlight);
        // The colour is remembered for the "last used" button only when a page is attached, which
        // matches ApplyColourCss doing nothing without one.
        if (_page != null)
            ProfileService.SetLastColour(highlight, col);   // one-tap "last used" button
    }

    private void ApplyColourCss(string css, bool highlight)
    {
        if (_page == null) return;
        Logger.Log($"[HtmlTools] {(highlight ? "highlight" : "colour")} {css}");
        _page.SetColour(css, highlight);
        _page.FocusPage();
    }

    private void PickCustomColour(bool highlight)
    {
        using var dlg = new System.Windows.Forms.ColorDialog { FullOpen = true };
        // Only the RGB channels of the chosen colour are used.
        if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            ApplyColour(Color.FromRgb(dlg.Color.R, dlg.Color.G, dlg.Color.B), highlight);
    }

    // ===== helpers =====
    private static Button MakeBtn(string text, string tip, RoutedEventHandler onClick)
    {
        var btn = new Button { Content = text, Height = 24, Padding = new Thickness(8, 0, 8, 0), Margin = new Thickness(0, 0, 4, 0), FontSize = 12, VerticalAlignment = VerticalAlignment.Center, ToolTip = tip };
        // Find / Replace are the primary editing tools → primary "3D" style.
        string sKeyBtn = (text == "Find" || text == "Replace") ? "BtnPrimary3D" : "Btn3D"; // Find / Replace stand out
        // If the style resource is absent, the button keeps the default WPF look.
        if (Application.Current?.TryFindResource(sKeyBtn) is System.Windows.Style s) btn.Style = s;
        // These keys must equal the labels passed to MakeBtn, including the ▾ suffix, or the
        // button shows no glyph.
        string glyphBtn = text switch { // buttons show a flat Segoe glyph beside the label
            "Undo" => "\uE7A7", "Redo" => "\uE7A6", "Find" => "\uE721", "Replace" => "\uE8AB",
            "Go To" => "\uE8AD", "New Pg" => "\uE710", "Count" => "\uE8EF", "Print" => "\uE749",
            "Colour \u25be" => "\uE8D3", "Highlight \u25be" => "\uE7E6", _ => "" };
        // "Colour ▾" is exposed to automation as "Colour".
        System.Windows.Automation.AutomationProperties.SetName(btn, text.Replace("▾", "").Trim());
        if (glyphBtn.Length > 0) IconAssist.SetGlyph(btn, glyphBtn);
        btn.Click += onClick;
        return btn;
    }

    private static ToggleButton MakeToggle(object content, string tip, RoutedEventHandler onClick)
    {
        var btn = new ToggleButton { Content = content, Height = 24, MinWidth = 26, Padding = new Thickness(8, 0, 8, 0), Margin = new Thickness(0, 0, 4, 0), FontSize = 12, VerticalAlignment = VerticalAlignment.Center, ToolTip = tip };
        if (Application.Current?.TryFindResource("Tgl3D") is System.Windows.Style s) btn.Style = s;
        btn.Click += onClick;
        return btn;
    }

    private static Border MakeDivider() => new()
    {
        Width = 1, Margin = new Thickness(2, 3, 4, 3),
        Background = new SolidColorBrush(Color.FromRgb(200, 200, 200))
    };
}
