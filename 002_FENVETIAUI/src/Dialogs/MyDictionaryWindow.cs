using System.Linq;
using System.Windows;
using System.Windows.Controls;
using FENVETIA.UI.Services;

namespace FENVETIA.UI.Dialogs
{
    /// <summary>
    /// My dictionary: the words added to the spell check (SpellingService). Words can be added
    /// and removed here; every change is saved at once and re-checks the open text boxes.
    /// </summary>
    public sealed class MyDictionaryWindow : Window
    {
        private readonly ListBox _list = new ListBox { SelectionMode = SelectionMode.Extended };
        private readonly TextBox _word = new TextBox { Height = 24, VerticalContentAlignment = VerticalAlignment.Center };

        public MyDictionaryWindow()
        {
            Title = "My dictionary";
            Width = 360;
            Height = 440;
            DialogKit.Theme(this);

            var panel = new DockPanel { Margin = new Thickness(14) };
            var hint = DialogKit.Hint("Words here are never marked as misspelt.");
            DockPanel.SetDock(hint, Dock.Top);
            panel.Children.Add(hint);

            var close = DialogKit.Button("Close");
            close.IsCancel = true;
            var remove = DialogKit.Button("Remove");
            remove.Click += (_, _) =>
            {
                foreach (var w in _list.SelectedItems.Cast<string>().ToList()) SpellingService.Remove(w);
            };
            var bottom = DialogKit.Row(remove, close);
            DockPanel.SetDock(bottom, Dock.Bottom);
            panel.Children.Add(bottom);

            var addRow = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
            var add = DialogKit.Button("Add", primary: true);
            add.IsDefault = true;
            add.Click += (_, _) =>
            {
                // Add rejects blanks and anything that is not one word.
                if (SpellingService.Add(_word.Text)) _word.Clear();
                _word.Focus();
            };
            DockPanel.SetDock(add, Dock.Right);
            addRow.Children.Add(add);
            addRow.Children.Add(_word);
            DockPanel.SetDock(addRow, Dock.Bottom);
            panel.Children.Add(addRow);

            panel.Children.Add(_list);
            Content = panel;

            Refresh();
            // SpellingService is static: the handler goes when the window closes.
            SpellingService.Changed += Refresh;
            Closed += (_, _) => SpellingService.Changed -= Refresh;
            Loaded += (_, _) => _word.Focus();
        }

        private void Refresh() => _list.ItemsSource = SpellingService.Words();
    }
}
