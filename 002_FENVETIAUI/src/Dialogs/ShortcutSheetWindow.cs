using System.Windows;
using System.Windows.Controls;

namespace FENVETIA.UI.Dialogs
{
    /// <summary>The keyboard shortcuts of the main window and its pages, on one sheet.</summary>
    public sealed class ShortcutSheetWindow : Window
    {
        private static readonly (string keys, string what)[] Shortcuts =
        {
            ("Ctrl+K  /  Ctrl+Shift+P", "Command palette: find and run any menu command"),
            ("F1", "User guide"),
            ("F9", "Links open embedded / external"),
            ("F11", "Compact mode on / off"),
            ("Alt+Page Down", "Shortcut grid: older archive set"),
            ("Alt+Page Up", "Shortcut grid: newer archive set"),
            ("Enter", "In the Title or Summary reminder: confirm the entry"),
            ("Ctrl+F", "In a text, RTF or HTML page: find and replace"),
            ("Ctrl+Shift+C", "Auto-copy HUD open: start / stop collecting copies (system-wide)"),
            ("Ctrl+Shift+Z", "Auto-copy HUD open: undo the last collected copy (system-wide)"),
            ("Ctrl+C", "In a message box: copy the message"),
        };

        public ShortcutSheetWindow()
        {
            Title = "Keyboard shortcuts";
            Width = 560;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            DialogKit.Theme(this);

            var grid = new Grid { Margin = new Thickness(16, 14, 16, 4) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            foreach (var (keys, what) in Shortcuts)
            {
                int row = grid.RowDefinitions.Count;
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var k = new TextBlock { Text = keys, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 3, 18, 3) };
                k.SetResourceReference(TextBlock.ForegroundProperty, "Kt.TextHeading");
                var w = new TextBlock { Text = what, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 3) };
                Grid.SetRow(k, row);
                Grid.SetRow(w, row);
                Grid.SetColumn(w, 1);
                grid.Children.Add(k);
                grid.Children.Add(w);
            }

            var close = DialogKit.Button("Close", primary: true);
            close.IsCancel = true;
            close.IsDefault = true;
            // Shown with Show, so IsCancel alone does not close it.
            close.Click += (_, _) => Close();
            var panel = new StackPanel();
            panel.Children.Add(grid);
            var buttons = DialogKit.Row(close);
            buttons.Margin = new Thickness(16, 6, 16, 14);
            panel.Children.Add(buttons);
            Content = panel;
        }
    }
}
