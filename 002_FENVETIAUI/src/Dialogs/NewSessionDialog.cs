using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace FENVETIA.UI.Dialogs
{
    /// <summary>
    /// New Session: the session name plus the category, title and importance the new deck starts
    /// with. OK needs a name; the caller reads SessionName, Category, Title and Importance after a
    /// true ShowDialog.
    /// </summary>
    public sealed class NewSessionDialog : Window
    {
        private readonly TextBox _name = new TextBox { Height = 24, VerticalContentAlignment = VerticalAlignment.Center };
        private readonly ComboBox _category = new ComboBox { IsEditable = true, Height = 24 };
        private readonly TextBox _title = new TextBox { Height = 24, VerticalContentAlignment = VerticalAlignment.Center };
        private readonly ComboBox _importance = new ComboBox { Height = 24 };

        public string SessionName { get; private set; } = "";
        public string Category { get; private set; } = "";
        /// <summary>The entry title the new session starts with (the window caption stays
        /// "New Session").</summary>
        public new string Title { get; private set; } = "";
        public string Importance { get; private set; } = "";

        public NewSessionDialog()
        {
            base.Title = "New Session";
            Width = 380;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            DialogKit.Theme(this);

            var root = new StackPanel { Margin = new Thickness(16) };
            root.Children.Add(new TextBlock { Text = "Session name:", Margin = new Thickness(0, 0, 0, 4) });
            root.Children.Add(_name);
            root.Children.Add(new TextBlock { Text = "Category:", Margin = new Thickness(0, 10, 0, 4) });
            root.Children.Add(_category);
            root.Children.Add(new TextBlock { Text = "Title:", Margin = new Thickness(0, 10, 0, 4) });
            root.Children.Add(_title);
            root.Children.Add(new TextBlock { Text = "Importance:", Margin = new Thickness(0, 10, 0, 4) });
            root.Children.Add(_importance);

            var ok = DialogKit.Button("OK", primary: true);
            ok.IsDefault = true;
            var cancel = DialogKit.Button("Cancel");
            cancel.IsCancel = true;
            ok.Click += (_, _) =>
            {
                // A blank name keeps the dialog open.
                if (string.IsNullOrWhiteSpace(_name.Text)) { _name.Focus(); return; }
                SessionName = _name.Text.Trim();
                Category = (_category.Text ?? "").Trim();
                Title = (_title.Text ?? "").Trim();
                Importance = _importance.SelectedItem as string ?? "";
                DialogResult = true;
            };
            root.Children.Add(DialogKit.Row(ok, cancel));

            Content = root;
            Loaded += (_, _) => _name.Focus();
        }

        /// <summary>
        /// Fills the choices and preselects the current values. An importance that is not among
        /// the choices selects nothing.
        /// </summary>
        public void Initialize(List<string> categories, string category, string title, List<string> importances, string importance)
        {
            _category.ItemsSource = categories ?? new List<string>();
            _category.Text = category ?? "";
            _title.Text = title ?? "";
            _importance.ItemsSource = importances ?? new List<string>();
            _importance.SelectedItem = importance;
        }
    }
}
