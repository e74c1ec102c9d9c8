using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using FENVETIA.Core.Utils;

namespace FENVETIA.UI.Dialogs
{
    /// <summary>
    /// Ctrl+K / Ctrl+Shift+P: a search box over the window's commands. Every typed word must
    /// appear in a command's name; Up / Down move the selection, Enter or a double click runs it,
    /// Esc or clicking elsewhere closes the palette.
    /// </summary>
    public sealed class CommandPaletteWindow : Window
    {
        private readonly IList<CommandCatalog.Entry> _all;
        private readonly TextBox _search = new TextBox { Height = 28, FontSize = 14, VerticalContentAlignment = VerticalAlignment.Center };
        private readonly ListBox _list = new ListBox { Height = 320, Margin = new Thickness(0, 6, 0, 0) };
        private bool _closing;

        public CommandPaletteWindow(IList<CommandCatalog.Entry> items)
        {
            _all = items ?? new List<CommandCatalog.Entry>();
            Title = "Command palette";
            Width = 520;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStyle = WindowStyle.ToolWindow;
            DialogKit.Theme(this);

            var panel = new StackPanel { Margin = new Thickness(10) };
            panel.Children.Add(_search);
            panel.Children.Add(_list);
            Content = panel;

            _search.TextChanged += (_, _) => Filter();
            PreviewKeyDown += OnKeys;
            _list.MouseDoubleClick += (_, _) => RunSelected();
            Deactivated += (_, _) => { if (!_closing) Close(); };
            Closing += (_, _) => _closing = true;
            Loaded += (_, _) => _search.Focus();
            Filter();
        }

        private void Filter()
        {
            var words = (_search.Text ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
            _list.Items.Clear();
            foreach (var e in _all.Where(e => words.All(w => e.Name.Contains(w, StringComparison.OrdinalIgnoreCase))))
                _list.Items.Add(new ListBoxItem
                {
                    Content = e.Gesture.Length > 0 ? e.Name + "    (" + e.Gesture + ")" : e.Name,
                    Tag = e
                });
            if (_list.Items.Count > 0) _list.SelectedIndex = 0;
        }

        private void OnKeys(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Escape: Close(); e.Handled = true; break;
                case Key.Enter: RunSelected(); e.Handled = true; break;
                case Key.Down: Move(1); e.Handled = true; break;
                case Key.Up: Move(-1); e.Handled = true; break;
            }
        }

        private void Move(int step)
        {
            if (_list.Items.Count == 0) return;
            _list.SelectedIndex = Math.Clamp(_list.SelectedIndex + step, 0, _list.Items.Count - 1);
            _list.ScrollIntoView(_list.SelectedItem);
        }

        private void RunSelected()
        {
            if ((_list.SelectedItem as ListBoxItem)?.Tag is not CommandCatalog.Entry entry) return;
            var owner = Owner;
            Close();
            // Run after the palette has gone, with the owner active again, as a menu click would be.
            (owner?.Dispatcher ?? Dispatcher).BeginInvoke(new Action(() =>
            {
                try { owner?.Activate(); entry.Run(); }
                catch (Exception ex) { Logger.Log("[Palette] '" + entry.Name + "' failed: " + ex.Message); }
            }));
        }
    }
}
