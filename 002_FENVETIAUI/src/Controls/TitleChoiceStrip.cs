// ============================================================================
// Kolate — UI/Controls/TitleChoiceStrip.cs
// Strip shown after an entry was saved: head line = the saved title; title
// row = base title / suggestion buttons, an own-title box + OK and a close
// icon; summary row = the summary box (grows while focused) with
// [Suggested | Previous | Apply]. Assist buttons only fill the box;
// Enter/Apply raises the chosen event.
// ============================================================================
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;

namespace FENVETIA.UI.Controls;

/// <summary>
/// A banner offering title and summary choices after a save. It only raises events; callers apply a
/// choice and report back via UpdateSaved or UpdateSummarySaved.
/// </summary>
public sealed class TitleChoiceStrip : Border
{
    /// <summary>Summary box size while collapsed to one line.</summary>
    private const double SummaryCompactWidth = 260, SummaryCompactHeight = 24;
    /// <summary>…and while focused, so the summary can be read and edited.</summary>
    private const double SummaryOpenWidth = 480, SummaryOpenHeight = 88;

    private static readonly Brush AccentBrush = new SolidColorBrush(Color.FromRgb(224, 154, 26));
    private static readonly Brush StripBrush = new SolidColorBrush(Color.FromRgb(255, 246, 224));
    private static readonly Brush DimText = new SolidColorBrush(Color.FromRgb(85, 85, 85));
    private static readonly Brush StripText = new SolidColorBrush(Color.FromRgb(29, 39, 51));

    private readonly TextBlock _headLabel;
    private readonly TextBlock _savedAs;
    private readonly Button _btnBase, _btnSuggest, _btnOwn;
    private readonly TextBox _ownBox;
    private readonly TextBlock _ownHint;
    private readonly TextBlock _note;
    private readonly TextBox _summaryBox;
    private readonly Button _btnSumSuggest, _btnSumPrevious, _btnSumApply;
    private string _sumSuggestion = "", _sumPrevious = "", _sumSaved = "";
    /// <summary>True once the user clicks the strip; sticky until Show resets it.</summary>
    private bool _engaged;
    /// <summary>Last pointer position over the strip, so only real motion counts.</summary>
    private Point? _lastMouse;
    /// <summary>
    /// This holds the time of the last counted move. It is read by InUse.
    /// </summary>
    private DateTime _lastMouseMove = DateTime.MinValue;

    /// <summary>User picked a title (base title, suggestion, or own).</summary>
    public event Action<string>? ChoiceMade;
    /// <summary>ESC / close icon — keep what is saved.</summary>
    public event Action? Dismissed;
    /// <summary>User saved a summary by hand (Enter / Apply).</summary>
    public event Action<string>? SummaryChosen;
    /// <summary>Strip clicked, focused, typed in or hovered with real pointer motion.</summary>
    public event Action? Activity;

    public TitleChoiceStrip()
    {
        Background = StripBrush;
        TextElement.SetForeground(this, StripText);
        BorderBrush = AccentBrush;
        BorderThickness = new Thickness(1.5);
        CornerRadius = new CornerRadius(8);
        Padding = new Thickness(8, 5, 6, 5);
        Effect = new DropShadowEffect { BlurRadius = 10, ShadowDepth = 2, Opacity = 0.35, Color = Colors.Black };
        Focusable = false;
        MaxWidth = 900;

        // Head line: "Saved as:" + the saved title + a hint.
        var stack = new StackPanel { Orientation = Orientation.Vertical };
        var head = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 4) };
        _headLabel = new TextBlock { Text = "Saved as:  ", Foreground = DimText, FontSize = 11, VerticalAlignment = VerticalAlignment.Center };
        head.Children.Add(_headLabel);
        _savedAs = new TextBlock { FontWeight = FontWeights.SemiBold, FontSize = 11, TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = 420, VerticalAlignment = VerticalAlignment.Center };
        head.Children.Add(_savedAs);
        head.Children.Add(new TextBlock { Text = "   - pick another title, or ignore to keep it",
            Foreground = DimText, FontSize = 10, FontStyle = FontStyles.Italic, VerticalAlignment = VerticalAlignment.Center });
        stack.Children.Add(head);

        // Title row: base title, suggestion, own-title box + OK, close icon.
        var titleRow = new WrapPanel { Orientation = Orientation.Horizontal };
        _btnBase = MakeChoiceButton();
        _btnBase.Click += (_, __) => Raise(_btnBase.Tag as string);
        titleRow.Children.Add(_btnBase);
        _btnSuggest = MakeChoiceButton();
        _btnSuggest.Click += (_, __) => Raise(_btnSuggest.Tag as string);
        titleRow.Children.Add(_btnSuggest);

        _ownBox = new TextBox { FontSize = 11, VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(3, 0, 3, 0),
            ToolTip = "3 - type your own title, then Enter or OK" };
        // The hint ignores hit tests, so clicks on it reach the box underneath.
        _ownHint = new TextBlock { Text = "3  Own title...", Foreground = Brushes.Gray, FontSize = 11,
            Margin = new Thickness(7, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false };
        // This reads _btnOwn, which is assigned further down, so the box text must not change
        // before then.
        _ownBox.TextChanged += (_, __) =>
        {
            // The hint hides on any text, but OK needs non-blank text. Whitespace alone hides the
            // hint and leaves OK disabled.
            _ownHint.Visibility = _ownBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            _btnOwn.IsEnabled = _ownBox.Text.Trim().Length > 0;
        };
        _ownBox.KeyDown += (_, e) =>
        {
            // Enter on a blank box is left unhandled and raises nothing.
            if (e.Key == Key.Return && _ownBox.Text.Trim().Length > 0)
            {
                Raise(_ownBox.Text); e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                // Unlike the summary box, ESC here raises Dismissed.
                Dismissed?.Invoke(); e.Handled = true;
            }
        };
        // The hint overlays the empty own-title box.
        var ownCol = new Grid { Width = 170, Height = SummaryCompactHeight, Margin = new Thickness(0, 0, 2, 4),
            VerticalAlignment = VerticalAlignment.Center };
        ownCol.Children.Add(_ownBox);
        ownCol.Children.Add(_ownHint);
        titleRow.Children.Add(ownCol);
        _btnOwn = new Button { Content = "OK", MinWidth = 36, Height = SummaryCompactHeight, Margin = new Thickness(0, 0, 6, 4),
            IsEnabled = false, Focusable = false, ToolTip = "Apply your own title" };
        ApplyStyle(_btnOwn, "BtnSave3D");
        _btnOwn.Click += (_, __) => Raise(_ownBox.Text);
        titleRow.Children.Add(_btnOwn);

        // Close icon ends the title row.
        var btnClose = new Button { Content = new TextBlock { Text = "\uE711", FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = 10, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
            Width = SummaryCompactHeight, Height = SummaryCompactHeight, Margin = new Thickness(0, 0, 0, 4), Focusable = false,
            ToolTip = "Close - keep the saved title" };
        ApplyStyle(btnClose, "Btn3D");
        btnClose.Click += (_, __) => Dismissed?.Invoke();
        titleRow.Children.Add(btnClose);

        stack.Children.Add(titleRow);

        // Summary row: "Summary:" label, the box (compact; enlarges while
        // focused), then the assist buttons and Apply.
        var sumRow = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 0) };
        sumRow.Children.Add(new TextBlock { Text = "Summary:", Foreground = DimText, FontSize = 11,
            Margin = new Thickness(0, 0, 6, 4), VerticalAlignment = VerticalAlignment.Center });
        _summaryBox = new TextBox { Width = SummaryCompactWidth, Height = SummaryCompactHeight, FontSize = 11,
            VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(3, 0, 3, 0),
            Margin = new Thickness(0, 0, 6, 4), ToolTip = "Summary of the entry just saved - edit it, then Enter or Apply" };
        // Apply is enabled only when the trimmed text differs from the trimmed saved summary, so
        // whitespace-only edits leave it disabled. This reads _btnSumApply, which is assigned
        // further down, so the box text must not change before then.
        _summaryBox.TextChanged += (_, __) => _btnSumApply.IsEnabled = _summaryBox.Text.Trim() != _sumSaved.Trim();
        _summaryBox.AcceptsReturn = true;          // Shift+Enter = newline,
        // AcceptsReturn makes the TextBox take Enter itself, so Enter must be caught in
        // PreviewKeyDown, before the box inserts a newline.
        _summaryBox.PreviewKeyDown += (_, e) =>    // Enter saves like the own title;
        {                                          // ESC restores the saved summary
            if (e.Key == Key.Return && (Keyboard.Modifiers & ModifierKeys.Shift) == 0)
            {
                RaiseSummary();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                _summaryBox.Text = _sumSaved;
                // The own-title box dismisses on ESC instead.
                e.Handled = true;  // swallowed: ESC here does not close the strip
            }
        };
        _summaryBox.GotKeyboardFocus += (_, __) => SetSummaryOpen(true);
        _summaryBox.LostKeyboardFocus += (_, __) => SetSummaryOpen(false);
        // Left → right: [ Summary | Suggested | Previous | Apply ].
        sumRow.Children.Add(_summaryBox);
        _btnSumSuggest = MakeSmallButton("Suggested", "Fill in Kolate's summary taken from the content");
        _btnSumSuggest.Click += (_, __) => _summaryBox.Text = _sumSuggestion;
        sumRow.Children.Add(_btnSumSuggest);
        _btnSumPrevious = MakeSmallButton("Previous", "Fill in the summary of the entry saved before this one");
        _btnSumPrevious.Click += (_, __) => _summaryBox.Text = _sumPrevious;
        sumRow.Children.Add(_btnSumPrevious);
        _btnSumApply = new Button { Content = "Apply", MinWidth = 50, Height = SummaryCompactHeight, Margin = new Thickness(0, 0, 6, 4),
            IsEnabled = false, Focusable = false, ToolTip = "Save this summary on the entry" };
        ApplyStyle(_btnSumApply, "BtnSave3D");
        _btnSumApply.Click += (_, __) => RaiseSummary();
        sumRow.Children.Add(_btnSumApply);
        stack.Children.Add(sumRow);
        // Note line in orange, hidden while empty.
        _note = new TextBlock { Foreground = new SolidColorBrush(Color.FromRgb(176, 64, 0)),
            FontSize = 11, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap,
            MaxWidth = 640, Margin = new Thickness(0, 2, 0, 0), Visibility = Visibility.Collapsed };
        stack.Children.Add(_note); // below the rows — rows keep their layout slot
        Child = stack;

        // Only real pointer motion counts as activity (a pointer that does not
        // move is ignored); a click engages the strip until Show resets it.
        PreviewMouseMove += (_, e) =>
        {
            var p = PointToScreen(e.GetPosition(this));
            // Positions are compared in screen coordinates, so a still pointer over a strip whose
            // layout shifts (for example while Pulse animates the border) does not count as
            // motion. Moves under 1 px on both axes are ignored.
            if (_lastMouse is { } last && Math.Abs(last.X - p.X) < 1 && Math.Abs(last.Y - p.Y) < 1) return;
            _lastMouse = p; _lastMouseMove = DateTime.Now;
            Activity?.Invoke();
        };
        // After re-entry, the first move counts even at the old position.
        MouseLeave += (_, __) => _lastMouse = null; // leaving forgets the last position
        // This tunnels, so clicks on child buttons also engage the strip. The flag stays set until
        // the next Show.
        PreviewMouseDown += (_, __) => { _engaged = true; Activity?.Invoke(); };
        // This tunneling handler on the strip runs before any child's PreviewKeyDown, so Activity
        // fires even for keys a child then marks handled.
        PreviewKeyDown += (_, __) => Activity?.Invoke();   // handlers below may still consume
        GotKeyboardFocus += (_, __) => Activity?.Invoke();

        // UI Automation ids.
        AutomationProperties.SetAutomationId(this, "TitleChoiceStrip");
        AutomationProperties.SetAutomationId(_savedAs, "TitleSavedAs");
        AutomationProperties.SetAutomationId(_btnBase, "TitleChoice1");
        AutomationProperties.SetAutomationId(_btnSuggest, "TitleChoice2");
        AutomationProperties.SetAutomationId(_ownBox, "TitleOwnBox");
        AutomationProperties.SetAutomationId(_btnOwn, "TitleOwnOk");
        AutomationProperties.SetAutomationId(btnClose, "TitleChoiceClose");
        AutomationProperties.SetAutomationId(_summaryBox, "TitleSummaryBox");
        AutomationProperties.SetAutomationId(_btnSumSuggest, "TitleSummarySuggest");
        AutomationProperties.SetAutomationId(_btnSumPrevious, "TitleSummaryPrevious");
        AutomationProperties.SetAutomationId(_btnSumApply, "TitleSummaryApply");
        AutomationProperties.SetAutomationId(_note, "TitleNote");
    }

    /// <summary>Show the strip: head line = what is saved,
    /// buttons = base title / suggestion. Blank strings hide the buttons.</summary>
    public void Show(string savedTitle, string baseTitle, string suggestion,
        string savedSummary, string summarySuggestion, string previousSummary, string note, string headLabel = "Saved as:  ")
    {
        _headLabel.Text = headLabel;
        _savedAs.Text = savedTitle;
        SetChoice(_btnBase, "1", baseTitle, "1 - use the title you set for this session");
        SetChoice(_btnSuggest, "2", suggestion, "2 - use Kolate's suggestion taken from the content");
        // Clearing raises TextChanged, which disables OK and shows the hint again.
        _ownBox.Text = "";
        _sumSaved = savedSummary ?? "";
        _sumSuggestion = summarySuggestion ?? "";
        _sumPrevious = previousSummary ?? "";
        _summaryBox.Text = _sumSaved;
        // Only empty sources hide these buttons. A whitespace-only suggestion or previous summary
        // still shows its button.
        _btnSumSuggest.Visibility = _sumSuggestion.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        _btnSumPrevious.Visibility = _sumPrevious.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        // If the box already held the saved summary, setting the same text raises no TextChanged,
        // so Apply is disabled explicitly here.
        _btnSumApply.IsEnabled = false;
        SetNote(note);
        // Engagement is reset for each new save, so InUse starts from focus and hover only.
        _engaged = false;
        Visibility = Visibility.Visible;
        Opacity = 1;
        Pulse();
    }

    /// <summary>Switch the saved title in place (a button was clicked).</summary>
    public void UpdateSaved(string title, string note)
    {
        _savedAs.Text = title;
        _ownBox.Text = "";
        SetNote(note);
        Pulse();
    }

    /// <summary>Switch the saved summary in place (assist button or Apply).</summary>
    public void UpdateSummarySaved(string summary)
    {
        _sumSaved = summary ?? "";
        _summaryBox.Text = _sumSaved;
        _btnSumApply.IsEnabled = false;
        Pulse();
    }

    /// <summary>True while the summary box has focus, or holds text that differs
    /// from what is saved.</summary>
    public bool SummaryPending =>
        _summaryBox.IsKeyboardFocusWithin ? true : (_summaryBox.Text ?? "").Trim() != _sumSaved.Trim();

    /// <summary>True while the own-title box has focus or holds typed but
    /// unapplied text.</summary>
    public bool OwnTitlePending =>
        _ownBox.IsKeyboardFocusWithin ? true : (_ownBox.Text ?? "").Trim().Length > 0;

    /// <summary>True while engaged (clicked; sticky until Show resets it), while
    /// keyboard focus is inside, or while the mouse is over the strip and really
    /// moved within the last 4 seconds.</summary>
    public bool InUse =>
        _engaged || IsKeyboardFocusWithin
        || (IsMouseOver && (DateTime.Now - _lastMouseMove).TotalSeconds < 4);

    /// <summary>
    /// This is the sticky click flag alone, without the focus and hover parts of InUse.
    /// </summary>
    public bool Engaged => _engaged;

    /// <summary>Summary box: the single spot where it grows/shrinks (on focus).</summary>
    private void SetSummaryOpen(bool open)
    {
        _summaryBox.Width = open ? SummaryOpenWidth : SummaryCompactWidth;
        _summaryBox.Height = open ? SummaryOpenHeight : SummaryCompactHeight;
        _summaryBox.TextWrapping = open ? TextWrapping.Wrap : TextWrapping.NoWrap;
        _summaryBox.VerticalContentAlignment = open ? VerticalAlignment.Top : VerticalAlignment.Center;
        _summaryBox.VerticalScrollBarVisibility = open ? ScrollBarVisibility.Auto : ScrollBarVisibility.Hidden;
        _summaryBox.Padding = open ? new Thickness(3, 2, 3, 2) : new Thickness(3, 0, 3, 0);
        // A collapsed box shows its first line, not wherever the caret had scrolled to.
        if (!open) _summaryBox.ScrollToHome();
    }

    private void SetNote(string note)
    {
        _note.Text = note ?? "";
        // A null, empty or whitespace note collapses the line.
        _note.Visibility = string.IsNullOrWhiteSpace(note) ? Visibility.Collapsed : Visibility.Visible;
    }

    private void RaiseSummary()
    {
        string text = (_summaryBox.Text ?? "").Trim();
        // The event gets the trimmed text. An emptied box over a non-empty saved summary raises an
        // empty string.
        if (text == _sumSaved.Trim()) return; // nothing to decide — no pointless update
        SummaryChosen?.Invoke(text);
    }

    private static Button MakeSmallButton(string text, string tip)
    {
        var b = new Button { Content = text, Height = SummaryCompactHeight, MinWidth = 60, Margin = new Thickness(0, 0, 6, 4),
            Padding = new Thickness(6, 0, 6, 0), Focusable = false, ToolTip = tip };
        ApplyStyle(b, "Btn3D");
        return b;
    }

    private void Raise(string? title)
    {
        // A hidden choice button has a null Tag, which becomes empty here, so it raises nothing.
        // Own titles are trimmed before ChoiceMade.
        string? t = (title ?? "").Trim();
        if (t is null || t.Length == 0) return;
        ChoiceMade?.Invoke(t);
    }

    private static Button MakeChoiceButton()
    {
        var b = new Button
        {
            Height = SummaryCompactHeight, MinWidth = 60, MaxWidth = SummaryCompactWidth, Margin = new Thickness(0, 0, 6, 4),
            Padding = new Thickness(8, 0, 8, 0), Focusable = false, // Focusable=false: ESC goes to the window, not the button
        };
        ApplyStyle(b, "BtnPrimary3D");
        return b;
    }

    private static void SetChoice(Button b, string number, string value, string tip)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            b.Visibility = Visibility.Collapsed;
            b.Tag = null;
            return;
        }
        b.Visibility = Visibility.Visible;
        b.Tag = value;
        // A TextBlock is used so that CharacterEllipsis applies within the button's MaxWidth. The
        // text is for example "2  " followed by the suggestion.
        b.Content = new TextBlock { Text = number + "  " + value, TextTrimming = TextTrimming.CharacterEllipsis };
        // The full value goes in the tooltip, since the label may be trimmed.
        b.ToolTip = tip + "\n" + value;
    }

    private static void ApplyStyle(Button b, string key)
    {
        // Without a running Application or the style key, the button keeps the default look.
        if (Application.Current?.TryFindResource(key) is Style st) b.Style = st;
    }

    private void Pulse()
    {
        var a = new ThicknessAnimation(new Thickness(3), new Thickness(1.5),
            TimeSpan.FromMilliseconds(900));
        // Each call replaces any running border animation. It ends on and holds 1.5, the same as
        // the constructor's thickness.
        BeginAnimation(BorderThicknessProperty, a);
    }
}
