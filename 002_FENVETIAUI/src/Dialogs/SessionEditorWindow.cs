using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace FENVETIA.UI.Dialogs
{
    /// <summary>
    /// Edit Sessions: every session is listed; a session is renamed by selecting it, typing the
    /// new name and pressing Rename. Renames are only queued here; OK hands them to the caller,
    /// which applies them (a new name that already exists merges the two sessions).
    /// </summary>
    public sealed class SessionEditorWindow : Window
    {
        /// <summary>The queued renames, in the order they were made.</summary>
        public sealed class EditResult
        {
            public List<(string OldName, string NewName)> Changes { get; } = new();
        }

        private readonly List<string> _sessions;
        // Old name -> new name; a second rename of the same session replaces the first.
        private readonly Dictionary<string, string> _renames = new(StringComparer.Ordinal);
        private readonly List<string> _order = new();
        private readonly ListBox _list = new ListBox { Height = 300 };
        private readonly TextBox _newName = new TextBox { Height = 24, VerticalContentAlignment = VerticalAlignment.Center };

        private SessionEditorWindow(IEnumerable<string> sessions)
        {
            _sessions = (sessions ?? Enumerable.Empty<string>())
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Distinct(StringComparer.Ordinal)
                .OrderBy(s => s, StringComparer.OrdinalIgnoreCase)
                .ToList();

            Title = "Edit Sessions";
            Width = 440;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            DialogKit.Theme(this);

            var root = new StackPanel { Margin = new Thickness(16) };
            root.Children.Add(DialogKit.Hint("Select a session, type its new name and press Rename. " +
                "Typing the name of another session merges the two. Nothing changes until OK."));
            root.Children.Add(_list);

            var renameRow = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
            var rename = DialogKit.Button("Rename");
            DockPanel.SetDock(rename, Dock.Right);
            renameRow.Children.Add(rename);
            renameRow.Children.Add(_newName);
            root.Children.Add(renameRow);

            var ok = DialogKit.Button("OK", primary: true);
            ok.IsDefault = true;
            var cancel = DialogKit.Button("Cancel");
            cancel.IsCancel = true;
            ok.Click += (_, _) => DialogResult = true;
            root.Children.Add(DialogKit.Row(ok, cancel));
            Content = root;

            _list.SelectionChanged += (_, _) =>
            {
                if (_list.SelectedIndex < 0) return;
                string old = _sessions[_list.SelectedIndex];
                _newName.Text = _renames.TryGetValue(old, out var n) ? n : old;
                _newName.SelectAll();
            };
            rename.Click += (_, _) => QueueRename();
            _newName.KeyDown += (_, e) =>
            {
                if (e.Key != System.Windows.Input.Key.Enter) return;
                QueueRename();
                // Enter renames here instead of pressing OK.
                e.Handled = true;
            };
            Refresh();
        }

        private void QueueRename()
        {
            int i = _list.SelectedIndex;
            if (i < 0) return;
            string old = _sessions[i];
            string name = (_newName.Text ?? "").Trim();
            // A blank name, or the session's own name, drops any queued rename of it.
            if (name.Length == 0 || name == old) { _renames.Remove(old); _order.Remove(old); }
            else
            {
                if (!_renames.ContainsKey(old)) _order.Add(old);
                _renames[old] = name;
            }
            Refresh();
            _list.SelectedIndex = i;
        }

        private void Refresh()
        {
            _list.Items.Clear();
            foreach (var s in _sessions)
                _list.Items.Add(_renames.TryGetValue(s, out var n) ? s + "  →  " + n : s);
        }

        /// <summary>
        /// Shows the editor modally over owner. Returns the queued renames, or null when the
        /// editor was cancelled.
        /// </summary>
        public static EditResult Show(Window owner, IEnumerable<string> sessions)
        {
            var w = new SessionEditorWindow(sessions);
            if (owner != null && owner.IsVisible) w.Owner = owner;
            else w.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            if (w.ShowDialog() != true) return null;
            var result = new EditResult();
            foreach (var old in w._order) result.Changes.Add((old, w._renames[old]));
            return result;
        }
    }
}
