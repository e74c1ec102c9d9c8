/*
 * Builds a themed modal window in code: a row of two boxes, filled with the starting width and
 * height, then a hint and the OK and Cancel buttons. The OK handler checks each box and stops at
 * the first box that fails. The two properties are written only after both boxes pass, and just
 * before DialogResult is set.
 */
using System.Windows;
using System.Windows.Controls;

namespace FENVETIA.UI.Dialogs
{
    /// <summary>
    /// A picture size in pixels: width and height, starting from the given values. OK needs two
    /// whole numbers from 16 to 4000; the caller reads PixelWidth and PixelHeight after a true
    /// ShowDialog.
    /// </summary>
    public sealed class NewPictureSizeDialog : Window
    {
        private readonly TextBox _w = new TextBox { Width = 90, Height = 24, VerticalContentAlignment = VerticalAlignment.Center };
        private readonly TextBox _h = new TextBox { Width = 90, Height = 24, VerticalContentAlignment = VerticalAlignment.Center };

        /// <summary>
        /// These stay 0 until OK accepts both sides, so they only hold usable values after a true
        /// result.
        /// </summary>
        public int PixelWidth { get; private set; }
        public int PixelHeight { get; private set; }

        public NewPictureSizeDialog(int width, int height)
        {
            Title = "Picture size";
            SizeToContent = SizeToContent.WidthAndHeight;
            ResizeMode = ResizeMode.NoResize;
            DialogKit.Theme(this);
            _w.Text = width.ToString();
            _h.Text = height.ToString();

            var root = new StackPanel { Margin = new Thickness(16) };
            var fields = new StackPanel { Orientation = Orientation.Horizontal };
            fields.Children.Add(new TextBlock { Text = "Width:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
            fields.Children.Add(_w);
            fields.Children.Add(new TextBlock { Text = "Height:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 6, 0) });
            fields.Children.Add(_h);
            fields.Children.Add(new TextBlock { Text = "pixels", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) });
            root.Children.Add(fields);
            root.Children.Add(DialogKit.Hint("From 16 to 4000 on each side."));

            var ok = DialogKit.Button("OK", primary: true);
            ok.IsDefault = true;
            var cancel = DialogKit.Button("Cancel");
            // Enter clicks OK, and Escape closes the dialog with a false result.
            cancel.IsCancel = true;
            ok.Click += (_, _) =>
            {
                // A side that is not a whole number in range keeps the dialog open on that box.
                if (!int.TryParse(_w.Text.Trim(), out int w) || w < 16 || w > 4000) { _w.Focus(); _w.SelectAll(); return; }
                // Width is checked first. For example, with "12" and "5000", only the width box is
                // focused and selected.
                if (!int.TryParse(_h.Text.Trim(), out int h) || h < 16 || h > 4000) { _h.Focus(); _h.SelectAll(); return; }
                PixelWidth = w;
                PixelHeight = h;
                // Setting DialogResult closes the modal window, so the properties must already be
                // set when ShowDialog returns.
                DialogResult = true;
            };
            root.Children.Add(DialogKit.Row(ok, cancel));

            Content = root;
            // Selecting the text on load means typing replaces the starting value.
            Loaded += (_, _) => { _w.Focus(); _w.SelectAll(); };
        }
    }
}
