/*
 * A WPF user control that shows one slot of a grid: a one-character label, a background colour
 * that depends on the format, and a tooltip describing the item assigned to the slot. Its state
 * lives in dependency properties, and their change callbacks rebuild the tooltip; the
 * assigned-item properties also refresh the opacity and the border. Content arrives through
 * BindShortcut, which first turns RTF or HTML summaries into plain text, or through AssignContent.
 * Reset and ResetButton return the slot to an empty TXT state. Each left click counts itself, up
 * to a cap of three, and then raises the bubbling GridClicked event.
 */
using System;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using FENVETIA.Core.Models;

namespace FENVETIA.UI.Controls
{
    public partial class GridButton : UserControl
    {
        /// <summary>
        /// The event bubbles, so a parent container can handle clicks from all of its GridButtons
        /// with one handler and read the clicked button from the event source.
        /// </summary>
        public static readonly RoutedEvent GridClickedEvent = EventManager.RegisterRoutedEvent(
            nameof(GridClicked), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(GridButton));

        public event RoutedEventHandler GridClicked
        {
            add => AddHandler(GridClickedEvent, value);
            remove => RemoveHandler(GridClickedEvent, value);
        }

        /// <summary>
        /// Holds "index|label", for example "12|C" for slot 12. The initial "0|0" matches
        /// SlotIndex's default of 0, because OnSlotIndexChanged does not run for a default value.
        /// </summary>
        private string _fullLabel = "0|0";

        public GridButton()
        {
            InitializeComponent();
            // Clicks are taken from the mouse-up event, so RaiseClick runs once per completed left
            // click on the control.
            MouseLeftButtonUp += (_, __) => RaiseClick();
            // Builds the unassigned tooltip from the defaults, giving "Slot: 0|0 | Format: TXT |
            // Click count: 1".
            UpdateTooltip();
        }

        public string Label
        {
            get => (string)GetValue(LabelProperty);
            set => SetValue(LabelProperty, value);
        }

        public string Format
        {
            get => (string)GetValue(FormatProperty);
            set => SetValue(FormatProperty, value);
        }

        public int ClickCount
        {
            get => (int)GetValue(ClickCountProperty);
            set => SetValue(ClickCountProperty, value);
        }

        public Brush FormatColor
        {
            get => (Brush)GetValue(FormatColorProperty);
            set => SetValue(FormatColorProperty, value);
        }

        public string TooltipText
        {
            get => (string)GetValue(TooltipTextProperty);
            set => SetValue(TooltipTextProperty, value);
        }

        public string AssignedTitle
        {
            get => (string)GetValue(AssignedTitleProperty);
            set => SetValue(AssignedTitleProperty, value);
        }

        public string AssignedSummary
        {
            get => (string)GetValue(AssignedSummaryProperty);
            set => SetValue(AssignedSummaryProperty, value);
        }

        public DateTime AssignedDate
        {
            get => (DateTime)GetValue(AssignedDateProperty);
            set => SetValue(AssignedDateProperty, value);
        }

        public bool IsAssigned
        {
            get => (bool)GetValue(IsAssignedProperty);
            set => SetValue(IsAssignedProperty, value);
        }

        private static void OnLabelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is GridButton button) button.UpdateTooltip();
        }

        private static void OnFormatChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is GridButton button) button.UpdateTooltip();
        }

        private static void OnClickCountChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is GridButton button) button.UpdateTooltip();
        }

        /// <summary>
        /// The brush is copied straight into Background, so setting FormatColor also recolours the
        /// button.
        /// </summary>
        private static void OnFormatColorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is GridButton button)
            {
                button.Background = (Brush)e.NewValue;
                button.UpdateTooltip();
            }
        }

        private static void OnTooltipTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is GridButton button)
                button.ToolTip = e.NewValue?.ToString() ?? "";
        }

        /// <summary>
        /// Shared by the four assigned-item properties, so a change to any of them refreshes both
        /// the tooltip and the opacity and border.
        /// </summary>
        private static void OnAssignedDataChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is GridButton button)
            {
                button.UpdateTooltip();
                button.UpdateVisualState();
            }
        }

        public int SlotIndex
        {
            get => (int)GetValue(SlotIndexProperty);
            set => SetValue(SlotIndexProperty, value);
        }

        public static readonly DependencyProperty LabelProperty =
            DependencyProperty.Register(nameof(Label), typeof(string), typeof(GridButton),
                new PropertyMetadata("", OnLabelChanged));

        public static readonly DependencyProperty FormatProperty =
            DependencyProperty.Register(nameof(Format), typeof(string), typeof(GridButton),
                new PropertyMetadata("TXT", OnFormatChanged));

        public static readonly DependencyProperty ClickCountProperty =
            DependencyProperty.Register(nameof(ClickCount), typeof(int), typeof(GridButton),
                new PropertyMetadata(1, OnClickCountChanged));

        public static readonly DependencyProperty FormatColorProperty =
            DependencyProperty.Register(nameof(FormatColor), typeof(Brush), typeof(GridButton),
                new PropertyMetadata(Brushes.LightGray, OnFormatColorChanged));

        public static readonly DependencyProperty TooltipTextProperty =
            DependencyProperty.Register(nameof(TooltipText), typeof(string), typeof(GridButton),
                new PropertyMetadata("", OnTooltipTextChanged));

        public static readonly DependencyProperty AssignedTitleProperty =
            DependencyProperty.Register(nameof(AssignedTitle), typeof(string), typeof(GridButton),
                new PropertyMetadata("", OnAssignedDataChanged));

        public static readonly DependencyProperty AssignedSummaryProperty =
            DependencyProperty.Register(nameof(AssignedSummary), typeof(string), typeof(GridButton),
                new PropertyMetadata("", OnAssignedDataChanged));

        public static readonly DependencyProperty AssignedDateProperty =
            DependencyProperty.Register(nameof(AssignedDate), typeof(DateTime), typeof(GridButton),
                new PropertyMetadata(DateTime.MinValue, OnAssignedDataChanged));

        public static readonly DependencyProperty IsAssignedProperty =
            DependencyProperty.Register(nameof(IsAssigned), typeof(bool), typeof(GridButton),
                new PropertyMetadata(false, OnAssignedDataChanged));

        public static readonly DependencyProperty SlotIndexProperty =
            DependencyProperty.Register(nameof(SlotIndex), typeof(int), typeof(GridButton),
                new PropertyMetadata(0, OnSlotIndexChanged));

        /// <summary>
        /// Slots 0 to 9 are labelled with their digit and slots from 10 upward with letters. For
        /// example, 10 gives "A" and 12 gives "C", because 'A' + 2 is 'C'.
        /// </summary>
        private static void OnSlotIndexChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not GridButton btn) return;
            int idx = (int)e.NewValue;
            string label = idx < 10 ? idx.ToString() : ((char)('A' + (idx - 10))).ToString();
            btn.Label = label;
            btn._fullLabel = $"{idx}|{label}";
            btn.UpdateTooltip();
        }

        /// <summary>
        /// A null shortcut returns at once and leaves the button unchanged. Each property set below
        /// can fire its own callback, and IsAssigned is set after the title, summary and date. Its
        /// callback therefore rebuilds the tooltip and visuals with all of those fields in place.
        /// </summary>
        public void BindShortcut(GridShortcut? shortcut)
        {
            if (shortcut == null) return;

            Format = shortcut.FormatTag;
            AssignedTitle = shortcut.Title;
            AssignedSummary = DecodeSummary(shortcut.Summary);
            AssignedDate = shortcut.SavedAt;

            ClickCount = 1;
            IsAssigned = true;

            // The background is taken from the format tag here, not through FormatColor, so
            // FormatColor keeps whatever value it held before.
            Background = ColourForFormat(shortcut.FormatTag);

            // Page is padded to two digits. Page 3 on slot "B" with a PNG tag gives "PNG 03/B →
            // Title", then the decoded summary on the next line.
            Tag = $"{shortcut.FormatTag} {shortcut.Page:D2}/{Label} → {shortcut.Title}\n{AssignedSummary}";
        }

        /// <summary>
        /// The RTF check runs first, so RTF text that also contains angle brackets is handled as
        /// RTF. Text that is neither RTF nor markup is returned unchanged, and null or whitespace
        /// becomes empty.
        /// </summary>
        private string DecodeSummary(string summary)
        {
            if (string.IsNullOrWhiteSpace(summary)) return string.Empty;


            if (summary.Contains("{\\rtf"))
            {
                // The replacements run from the inside out: \par becomes a newline, hex escapes
                // and control words with braces become spaces, and all whitespace then collapses
                // to single spaces. "{\rtf1\ansi Hello\par World}" comes out as "Hello World"; the
                // newline from \par is also folded into a space.
                return System.Text.RegularExpressions.Regex.Replace(
                    System.Text.RegularExpressions.Regex.Replace(
                        System.Text.RegularExpressions.Regex.Replace(
                            System.Text.RegularExpressions.Regex.Replace(summary, @"\\par[d]?", "\n", System.Text.RegularExpressions.RegexOptions.IgnoreCase),
                            @"\\'[0-9a-fA-F]{2}", " "
                        ),
                        @"\\[a-zA-Z]+-?\d* ?|[{}]", " "
                    ),
                    @"\s+", " "
                ).Trim();
            }


            // Any text holding both '<' and '>' is treated as markup. Entities are decoded only
            // after tags are stripped, so a decoded "&lt;b&gt;" stays as visible text and is not
            // removed as a tag.
            if (summary.Contains("<") && summary.Contains(">"))
            {
                // Each tag becomes a space so that words on either side stay apart. "<b>Hi</b>
                // &amp; bye" is stripped to "Hi &amp; bye" and decoded to "Hi & bye".
                var stripped = System.Text.RegularExpressions.Regex.Replace(
                    System.Text.RegularExpressions.Regex.Replace(summary, @"<[^>]+>", " "),
                    @"\s+", " "
                ).Trim();
                return WebUtility.HtmlDecode(stripped);
            }

            return summary;
        }

        /// <summary>
        /// The match ignores case, so "png" and "PNG" both give yellow. Any tag not listed falls
        /// back to light grey.
        /// </summary>
        internal static Brush ColourForFormat(string fmt) => fmt.ToUpperInvariant() switch
        {
            "TXT" => Brushes.Green,
            "RTF" => Brushes.Blue,
            "HTML" => Brushes.Red,
            "PNG" => Brushes.Yellow,
            "BMP" => Brushes.Orange,
            "JPEG" => Brushes.Purple,
            "WAV" => Brushes.Violet,
            "MIDI" => Brushes.Teal,
            "PDF" => Brushes.Cyan,
            "SVG" => Brushes.DeepPink,
            "GIF" => Brushes.Lime,
            "URL" => Brushes.Black,
            "FILECOLLECTION" => Brushes.Brown,
            _ => Brushes.LightGray,
        };
        public void ResetButton()
        {
            AssignedTitle = "";
            AssignedSummary = "";
            AssignedDate = DateTime.MinValue;
            IsAssigned = false;
            Format = "TXT";
            FormatColor = Brushes.LightGray;
            // Background is assigned explicitly because FormatColor's callback only runs when its
            // value changes. If FormatColor was already light grey, Background would otherwise
            // keep a colour set by BindShortcut.
            Background = FormatColor;
            ClickCount = 1;
            // These are called directly because the property callbacks do not fire for values that
            // are already at these settings.
            UpdateVisualState();
            UpdateTooltip();
        }


        private Brush GetColorForFormat(string format) => FormatColors.Get(format);

        private void UpdateTooltip()
        {
            string tooltipText;

            // The detailed form is used only when the slot is assigned and has a non-empty title;
            // otherwise the one-line summary form is used.
            if (IsAssigned && !string.IsNullOrEmpty(AssignedTitle))
            {
                tooltipText =
                    $"Slot: {_fullLabel}\n" +
                    $"Format: {Format}\n" +
                    $"Title: {AssignedTitle}\n" +
                    $"Summary: {TruncateText(AssignedSummary, 100)}\n" +
                    $"Assigned: {AssignedDate:yyyy-MM-dd HH:mm}\n" +
                    $"Clicks: {ClickCount}\n" +
                    $"Click to recall this item";
            }
            else
            {
                tooltipText = $"Slot: {_fullLabel} | " +
                              $"Format: {Format} | Click count: {ClickCount}";
            }

            TooltipText = tooltipText;
            // ToolTip is written as well because OnTooltipTextChanged does not run when the text
            // is unchanged.
            ToolTip = tooltipText;
        }

        private void UpdateVisualState()
        {
            Opacity = IsAssigned ? 1.0 : 0.7;
            // The border width follows the click count, clamped to the range 1 to 3.
            var thickness = Math.Min(Math.Max(ClickCount, 1), 3);
            BorderThickness = new Thickness(thickness);
        }

        private string TruncateText(string text, int maxLength)
        {
            if (string.IsNullOrEmpty(text) || text.Length <= maxLength)
                return text ?? "";

            // The result keeps the length limit: a 150-character summary with a limit of 100
            // becomes its first 97 characters plus "...".
            return text.Substring(0, maxLength - 3) + "...";
        }

        private void RaiseClick()
        {
            // The count runs 1, 2, 3 and then stays at 3. Its change callback rebuilds the tooltip
            // before the event is raised.
            ClickCount = Math.Min(ClickCount + 1, 3);
            UpdateVisualState();
            RaiseEvent(new RoutedEventArgs(GridClickedEvent, this));
        }

        public void Reset()
        {
            ClickCount = 1;
            AssignedTitle = "";
            AssignedSummary = "";
            AssignedDate = DateTime.MinValue;
            IsAssigned = false;
            FormatColor = Brushes.LightGray;
            // Background is set directly for the same reason as in ResetButton: FormatColor may
            // already hold light grey, in which case its callback does not run.
            Background = FormatColor;
            Format = "TXT";
            UpdateVisualState();
            UpdateTooltip();
        }

        public void AssignContent(string format, string title, string summary, Brush color)
        {
            Format = format;
            AssignedTitle = title;
            AssignedSummary = summary;
            // The timestamp is in UTC, and the tooltip prints it as yyyy-MM-dd HH:mm without
            // converting it.
            AssignedDate = DateTime.UtcNow;
            IsAssigned = true;
            // Setting FormatColor also recolours Background through its change callback when the
            // colour differs from the current one.
            FormatColor = color;
            ClickCount = 1;
            // The visuals and tooltip are refreshed explicitly, so the button updates even when
            // none of the values above actually changed.
            UpdateVisualState();
            UpdateTooltip();
        }

        public override string ToString()
        {
            return $"GridButton[{Label}] Format:{Format} Assigned:{IsAssigned} Clicks:{ClickCount}";
        }
    }
}
