using System.Windows;
using System.Windows.Controls;

namespace FENVETIA.UI.Dialogs
{
    /// <summary>
    /// Asks what to do with unsaved page edits before the page is left: Save, Don't save or
    /// Cancel. Closing the window, or Esc, is Cancel, so abandoning the prompt costs nothing.
    /// </summary>
    public sealed class UnsavedChangesDialog : Window
    {
        private UnsavedChangesChoice _choice = UnsavedChangesChoice.Cancel;

        private UnsavedChangesDialog()
        {
            Title = "Unsaved changes";
            SizeToContent = SizeToContent.WidthAndHeight;
            ResizeMode = ResizeMode.NoResize;
            MinWidth = 380;
            DialogKit.Theme(this);

            var root = new StackPanel { Margin = new Thickness(18, 16, 18, 14) };
            root.Children.Add(new TextBlock
            {
                Text = "This page has changes that are not saved yet.\nSave them before leaving?",
                TextWrapping = TextWrapping.Wrap,
                FontSize = 13,
                MaxWidth = 420
            });

            var save = DialogKit.Button("Save", primary: true);
            save.IsDefault = true;
            var discard = DialogKit.Button("Don't save");
            var cancel = DialogKit.Button("Cancel");
            cancel.IsCancel = true;
            save.Click += (_, _) => { _choice = UnsavedChangesChoice.Save; DialogResult = true; };
            discard.Click += (_, _) => { _choice = UnsavedChangesChoice.Discard; DialogResult = true; };
            root.Children.Add(DialogKit.Row(save, discard, cancel));

            Content = root;
            Loaded += (_, _) => save.Focus();
        }

        /// <summary>Shows the prompt modally over owner and returns the choice.</summary>
        public static UnsavedChangesChoice Ask(Window owner)
        {
            var dlg = new UnsavedChangesDialog();
            // WPF only accepts a shown window as Owner.
            if (owner != null && owner.IsVisible) dlg.Owner = owner;
            else dlg.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            dlg.ShowDialog();
            return dlg._choice;
        }
    }
}
