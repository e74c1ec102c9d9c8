using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using FENVETIA.UI.Controls;

namespace FENVETIA.UI.Preview
{
    /// <summary>
    /// Shared builders for the Text and RTF notepad toolbars: glyph buttons and toggles in the
    /// 3D look, menu items, a drop-down menu under its button and the status line.
    /// </summary>
    internal static class ToolbarKit
    {
        private static readonly FontFamily IconFont = new("Segoe MDL2 Assets");

        /// <summary>24 px button with a Segoe glyph beside its caption (an empty caption
        /// shows the glyph alone).</summary>
        public static Button Btn(string glyph, string caption, string tip, RoutedEventHandler onClick, string name = null)
        {
            var btn = new Button
            {
                Content = caption,
                Height = 24,
                MinWidth = 26,
                Padding = new Thickness(8, 0, 8, 0),
                Margin = new Thickness(0, 0, 4, 0),
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = tip,
            };
            if (Application.Current?.TryFindResource("Btn3D") is Style s) btn.Style = s;
            IconAssist.SetGlyph(btn, glyph);
            // "Styles ▾" is exposed to automation as "Styles".
            if (caption.Trim().Length > 0) AutomationProperties.SetName(btn, caption.Replace("▾", "").Trim());
            if (name != null) AutomationProperties.SetAutomationId(btn, name);
            btn.Click += onClick;
            return btn;
        }

        /// <summary>Toggle in the Tgl3D look; <paramref name="label"/> names it in the
        /// overflow menu and to automation.</summary>
        public static ToggleButton Toggle(string glyph, string caption, string label, string tip, string name = null)
        {
            var btn = new ToggleButton
            {
                Content = caption,
                Height = 24,
                MinWidth = 26,
                Padding = new Thickness(8, 0, 8, 0),
                Margin = new Thickness(0, 0, 4, 0),
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = tip,
            };
            if (Application.Current?.TryFindResource("Tgl3D") is Style s) btn.Style = s;
            IconAssist.SetGlyph(btn, glyph);
            OverflowBar.SetMenuLabel(btn, label);
            AutomationProperties.SetName(btn, label);
            if (name != null) AutomationProperties.SetAutomationId(btn, name);
            return btn;
        }

        /// <summary>Menu entry running <paramref name="onClick"/>, with an optional glyph icon.</summary>
        public static MenuItem Item(string header, Action onClick, string glyph = null, string name = null)
        {
            var mi = new MenuItem { Header = header };
            if (!string.IsNullOrEmpty(glyph))
                mi.Icon = new TextBlock { Text = glyph, FontFamily = IconFont, FontSize = 13 };
            if (name != null) AutomationProperties.SetAutomationId(mi, name);
            mi.Click += (_, __) => onClick();
            return mi;
        }

        /// <summary>Opens the menu straight beneath its button.</summary>
        public static void Drop(FrameworkElement anchor, ContextMenu menu)
        {
            menu.PlacementTarget = anchor;
            menu.Placement = PlacementMode.Bottom;
            menu.IsOpen = true;
        }

        /// <summary>The one-line status readout the container docks under the toolbar.</summary>
        public static TextBlock StatusLine(string name)
        {
            var tb = new TextBlock
            {
                Margin = new Thickness(4, 2, 4, 2),
                FontSize = 11,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
            };
            tb.SetResourceReference(TextBlock.ForegroundProperty, "Kt.TextFg");
            AutomationProperties.SetAutomationId(tb, name);
            return tb;
        }
    }
}
