using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using FENVETIA.Core.Services;
using FENVETIA.Core.Tagging;

namespace FENVETIA.UI.Controls;

/// <summary>
/// Shared tag chip preview component. Renders tags as styled chips from a MicroTagParser
/// summary string like "#CCF (2022), @who?, @why=incident".
/// </summary>
public partial class TagChipPreview : UserControl
{
    /// <summary>
    /// The empty default never raises the callback, so before the first real value only the XAML
    /// placeholder is visible.
    /// </summary>
    public static readonly DependencyProperty SummaryTextProperty =
        DependencyProperty.Register(nameof(SummaryText), typeof(string), typeof(TagChipPreview),
            new PropertyMetadata(string.Empty, OnSummaryTextChanged));

    public string SummaryText
    {
        get => (string)GetValue(SummaryTextProperty);
        set => SetValue(SummaryTextProperty, value);
    }

    private static void OnSummaryTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is TagChipPreview control)
        {
            control.UpdateTagChips();
        }
    }

    public TagChipPreview()
    {
        InitializeComponent();
    }

    private void UpdateTagChips()
    {
        // Every change rebuilds the chips from scratch.
        TagChipsPanel.Children.Clear();

        if (string.IsNullOrWhiteSpace(SummaryText))
        {
            NoTagsText.Visibility = Visibility.Visible;
            return;
        }

        // Any exception from parsing or building a chip shows the placeholder. Chips added before
        // the failure stay in the panel.
        try
        {
            // Parse the summary text using MicroTagParser
            var parser = new MicroTagParser();
            // A new parser is created for each update.
            var tags = parser.Parse(SummaryText, false, false);

            if (tags is null || !tags.Any())
            {
                NoTagsText.Visibility = Visibility.Visible;
                return;
            }

            // The placeholder is hidden only once the parse returned at least one entry.
            NoTagsText.Visibility = Visibility.Collapsed;

            // Create a styled chip for each tag
            foreach (var tag in tags)
            {
                // Null entries are skipped without adding a chip.
                if (tag is null) continue;

                var chip = CreateTagChip(tag);
                TagChipsPanel.Children.Add(chip);
            }
        }
        catch
        {
            // If parsing fails, show a safe placeholder
            NoTagsText.Visibility = Visibility.Visible;
        }
    }

    private Border CreateTagChip(ParsedTag tag)
    {
        var text = GetTagDisplayText(tag);

        var textBlock = new TextBlock
        {
            Text = text,
            Padding = new Thickness(8, 4, 8, 4),
            FontSize = 11,
            Foreground = new SolidColorBrush(Color.FromRgb(51, 51, 51))
        };

        // Chip colours are fixed greys and do not follow StudioTheme.
        var border = new Border
        {
            Child = textBlock,
            Background = new SolidColorBrush(Color.FromRgb(230, 230, 230)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(180, 180, 180)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(3),
            Margin = new Thickness(0, 0, 4, 4)
        };

        return border;
    }

    private string GetTagDisplayText(ParsedTag tag)
    {
        // Format: TagName: Value (or just TagName if no value)
        if (!string.IsNullOrWhiteSpace(tag.Value))
        {
            return $"{tag.TagName}: {tag.Value}";
        }

        // For vocabulary refs, prefix the vocabulary name
        if (!string.IsNullOrWhiteSpace(tag.VocabularyName))
        {
            return $"{tag.VocabularyName}:{tag.TagName}";
        }

        // For standard tags (#CCF), show as is - but ensure # and @ are preserved
        if (tag.TagName != null && tag.TagName.StartsWith("#"))
        {
            return tag.TagName;
        }

        if (tag.TagName != null && tag.TagName.StartsWith("@"))
        {
            return tag.TagName;
        }

        // A null TagName gives a chip with empty text.
        return tag.TagName ?? "";
    }
}
