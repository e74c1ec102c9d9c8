using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace FENVETIA.UI
{
    /// <summary>
    /// Attached property that lets a Button (or any ContentControl) display a Segoe MDL2 icon
    /// glyph alongside its plain-text content without requiring a ControlTemplate override.
    /// The content is rebuilt once the control has loaded.
    /// </summary>
    public static class IconAssist
    {
        public static readonly DependencyProperty GlyphProperty =
            DependencyProperty.RegisterAttached(
                "Glyph", typeof(string), typeof(IconAssist),
                new PropertyMetadata(null, OnGlyphChanged));

        /// <summary>
        /// One font instance is shared by every decorated control.
        /// </summary>
        private static readonly FontFamily IconFont = new("Segoe MDL2 Assets");

        public static void SetGlyph(DependencyObject o, string value) => o.SetValue(GlyphProperty, value);
        public static string? GetGlyph(DependencyObject o) => (string?)o.GetValue(GlyphProperty);

        private static void OnGlyphChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not ContentControl cc) return; // Buttons are ContentControls.
            // A null or empty glyph leaves the content unchanged.
            if (e.NewValue is not string str || string.IsNullOrEmpty(str)) return;

            // Defer until the control has loaded.
            void Handler(object s, RoutedEventArgs e2)
            {
                // The handler unsubscribes itself, so each deferred subscription runs Apply only
                // once.
                cc.Loaded -= Handler;
                Apply(cc);
            }

            if (cc.IsLoaded)
            {
                Apply(cc);
            }
            else
            {
                cc.Loaded += Handler;
            }
        }

        private static void Apply(ContentControl cc)
        {
            // The glyph is read again at apply time, so a value changed before Loaded is the one
            // used.
            var glyph = GetGlyph(cc);
            if (string.IsNullOrEmpty(glyph)) return;

            // Rebuild Content into a StackPanel: [icon][text]. Preserves existing text.
            var plainText = cc.Content as string;
            // After the first rebuild, Content is a StackPanel, so later glyph changes stop here
            // and the first icon stays.
            if (plainText == null) return; // Only plain-text ContentControls are supported.

            var icon = new TextBlock
            {
                Text = glyph,
                FontFamily = IconFont,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, plainText.Length > 0 ? 6 : 0, 0)
            };

            var sp = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            sp.Children.Add(icon);
            if (plainText.Length > 0)
            {
                // AccessText renders the "_" mnemonic as an access key while showing a literal "__" as "_".
                sp.Children.Add(new AccessText
                {
                    Text = plainText,
                    VerticalAlignment = VerticalAlignment.Center
                });
            }

            cc.Content = sp;
        }
    }
}
