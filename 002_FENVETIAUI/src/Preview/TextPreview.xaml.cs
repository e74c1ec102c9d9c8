/*
 * Three modal dialogs built entirely in code (a font chooser, a page setup box and a go-to-line
 * prompt) plus an editable text preview pane. Each dialog copies its constructor arguments into
 * public properties and lets the user change controls. It overwrites those properties from the
 * controls only when OK is clicked, so a caller reads them after ShowDialog returns true, and
 * Cancel leaves the starting values in place. TextPreview is filled by LoadBytes, which decodes
 * UTF-8, and hands back the editor's current text either as UTF-8 bytes or as a string.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Clipboard = System.Windows.Clipboard;

namespace FENVETIA.UI.Preview
{
    /// <summary>
    /// Font dialog laid out as five grid rows: family list, size box, style check boxes, sample
    /// text and buttons. Every control change refreshes the sample at once, but the public
    /// properties change only in CommitAndClose.
    /// </summary>
    internal sealed class FontChooserWindow : Window
    {
        private readonly ListBox _families;
        private readonly ComboBox _sizes;
        private readonly CheckBox _boldChk, _italicChk, _underlineChk;
        private readonly TextBlock _preview;

        /// <summary>
        /// These start as the constructor arguments, so after Cancel a caller reading them gets
        /// back exactly what it passed in.
        /// </summary>
        public System.Windows.Media.FontFamily SelectedFamily { get; private set; }
        public double SelectedSize { get; private set; }
        public bool Bold { get; private set; }
        public bool Italic { get; private set; }
        public bool Underline { get; private set; }

        public FontChooserWindow(System.Windows.Media.FontFamily current, double size,
                                 bool bold, bool italic, bool underline)
        {
            SelectedFamily = current; SelectedSize = size;
            Bold = bold; Italic = italic; Underline = underline;

            Title = "Font";
            Width = 420; Height = 480;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ResizeMode = ResizeMode.CanResize;

            // Only row 0 is star-sized, so resizing the window grows or shrinks the family list
            // while the other rows keep their natural height.
            var root = new System.Windows.Controls.Grid { Margin = new Thickness(10) };
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            root.RowDefinitions.Add(new RowDefinition { Height = System.Windows.GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = System.Windows.GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = System.Windows.GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = System.Windows.GridLength.Auto });

            _families = new ListBox();
            // The list holds family names as strings sorted by Source, not FontFamily objects, so
            // selection and lookups compare by name.
            foreach (var f in System.Windows.Media.Fonts.SystemFontFamilies.OrderBy(f => f.Source))
                _families.Items.Add(f.Source);
            // When current is null or its name is not among the listed families, nothing is
            // selected. The handler is attached afterwards so this initial selection does not
            // trigger a refresh.
            _families.SelectedItem = current?.Source;
            _families.SelectionChanged += (s, e) => UpdatePreview();
            System.Windows.Controls.Grid.SetRow(_families, 0);
            root.Children.Add(_families);

            var sizeRow = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
            sizeRow.Children.Add(new System.Windows.Controls.TextBlock { Text = "Size:", VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
            _sizes = new ComboBox { IsEditable = true, Width = 72 };
            // These are presets only; the combo box is editable, so any typed text also reaches
            // UpdatePreview and CommitAndClose.
            foreach (var s in new[] { 8, 9, 10, 11, 12, 14, 16, 18, 20, 24, 28, 32, 36, 48, 72 })
                _sizes.Items.Add(s);
            // Shows the size rounded to a whole number, e.g. 11.6 becomes "12". Pressing OK
            // without editing therefore commits 12, not 11.6.
            _sizes.Text = ((int)Math.Round(size)).ToString();
            // Deferred because when SelectionChanged fires, an editable combo box's Text still
            // holds the previous entry. BeginInvoke lets Text catch up before UpdatePreview reads
            // it.
            _sizes.SelectionChanged += (s, e) => Dispatcher.BeginInvoke(new Action(UpdatePreview));
            // Listens for the routed TextChanged of the combo box's inner text box, so typed sizes
            // update the sample too, not just list picks.
            _sizes.AddHandler(System.Windows.Controls.Primitives.TextBoxBase.TextChangedEvent,
                              new TextChangedEventHandler((s, e) => UpdatePreview()));
            sizeRow.Children.Add(_sizes);
            System.Windows.Controls.Grid.SetRow(sizeRow, 1);
            root.Children.Add(sizeRow);

            var styleRow = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
            styleRow.Children.Add(new System.Windows.Controls.TextBlock { Text = "Style:", VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
            _boldChk      = new CheckBox { Content = "Bold",      IsChecked = bold,      Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center };
            _italicChk    = new CheckBox { Content = "Italic",    IsChecked = italic,    Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center };
            _underlineChk = new CheckBox { Content = "Underline", IsChecked = underline, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            // Both Checked and Unchecked are needed because clearing a box raises only Unchecked.
            _boldChk.Checked   += (s, e) => UpdatePreview();  _boldChk.Unchecked   += (s, e) => UpdatePreview();
            _italicChk.Checked += (s, e) => UpdatePreview();  _italicChk.Unchecked += (s, e) => UpdatePreview();
            _underlineChk.Checked += (s, e) => UpdatePreview(); _underlineChk.Unchecked += (s, e) => UpdatePreview();
            styleRow.Children.Add(_boldChk);
            styleRow.Children.Add(_italicChk);
            styleRow.Children.Add(_underlineChk);
            System.Windows.Controls.Grid.SetRow(styleRow, 2);
            root.Children.Add(styleRow);

            // Character trimming cuts the sample with an ellipsis when a large size would not fit
            // the bordered area.
            _preview = new TextBlock
            {
                Text = "AaBbYyZz 0123",
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            var previewBorder = new Border
            {
                BorderBrush     = System.Windows.Media.Brushes.Gray,
                BorderThickness = new Thickness(1),
                Padding         = new Thickness(6),
                Margin          = new Thickness(0, 10, 0, 10),
                MinHeight       = 52,
                Child           = _preview
            };
            System.Windows.Controls.Grid.SetRow(previewBorder, 3);
            root.Children.Add(previewBorder);

            var btns = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
            var ok = new Button { Content = "OK", Width = 80, Margin = new Thickness(0, 0, 8, 0), IsDefault = true };
            var cancel = new Button { Content = "Cancel", Width = 80, IsCancel = true };
            // Cancel needs no handler: IsCancel closes the dialog with a false result and the
            // properties stay untouched.
            ok.Click += (s, e) => CommitAndClose();
            btns.Children.Add(ok); btns.Children.Add(cancel);
            System.Windows.Controls.Grid.SetRow(btns, 4);
            root.Children.Add(btns);

            Content = root;
            // Applies the incoming family, size and styles to the sample once, since no change
            // event has fired yet.
            UpdatePreview();
        }

        /// <summary>
        /// Copies the current control state onto the sample only. Sizes of 1 or more are shown, and
        /// text that fails to parse leaves the previous size in place. Any exception is swallowed,
        /// so a bad value leaves the sample as it was.
        /// </summary>
        private void UpdatePreview()
        {
            try
            {
                if (_families.SelectedItem is string name && name.Length > 0)
                    _preview.FontFamily = new System.Windows.Media.FontFamily(name);
                if (double.TryParse(_sizes.Text, out var sz) && sz >= 1) _preview.FontSize = sz;
                _preview.FontWeight = _boldChk.IsChecked == true ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal;
                _preview.FontStyle  = _italicChk.IsChecked == true ? System.Windows.FontStyles.Italic : System.Windows.FontStyles.Normal;
                _preview.TextDecorations = _underlineChk.IsChecked == true ? System.Windows.TextDecorations.Underline : null;
            }
            catch { }
        }

        /// <summary>
        /// Uses a narrower size range than the sample: a typed "4" previews but SelectedSize keeps
        /// its earlier value, as does anything above 72. With no family selected, SelectedFamily
        /// keeps its earlier value too. Setting DialogResult closes the window.
        /// </summary>
        private void CommitAndClose()
        {
            if (_families.SelectedItem is string name && name.Length > 0)
                SelectedFamily = new System.Windows.Media.FontFamily(name);
            if (double.TryParse(_sizes.Text, out var sz) && sz >= 6 && sz <= 72) SelectedSize = sz;
            Bold      = _boldChk.IsChecked == true;
            Italic    = _italicChk.IsChecked == true;
            Underline = _underlineChk.IsChecked == true;
            DialogResult = true;
        }
    }

    // Page Setup modal. Orientation (Portrait/Landscape) + Unit (mm/in) + Margin.
    // Margins are stored internally in millimetres regardless of display unit; switching
    // the unit radio converts the on-screen value to the new unit.
    internal sealed class PageSetupWindow : Window
    {
        private readonly RadioButton _portrait, _landscapeRb, _mmRb, _inRb;
        private readonly TextBox _margin;
        private readonly TextBlock _unitLbl;
        /// <summary>
        /// True while code itself rewrites the margin text. SwitchUnit returns immediately in that
        /// state.
        /// </summary>
        private bool _updating;

        public bool   Landscape { get; private set; }
        public double MarginMm  { get; private set; }
        public string Unit      { get; private set; } // "mm" or "in"

        /// <summary>
        /// Any unit other than "in", including null, is treated as millimetres.
        /// </summary>
        public PageSetupWindow(bool landscape, double marginMm, string unit)
        {
            Landscape = landscape;
            MarginMm  = marginMm;
            Unit      = unit == "in" ? "in" : "mm";

            Title = "Page Setup";
            Width = 320;
            SizeToContent = SizeToContent.Height;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ResizeMode = ResizeMode.NoResize;

            var root = new System.Windows.Controls.Grid { Margin = new Thickness(12) };
            // Seven auto-height rows: orientation label, two orientation radios, unit label, unit
            // row, margin row and buttons.
            for (int i = 0; i < 7; i++) root.RowDefinitions.Add(new RowDefinition { Height = System.Windows.GridLength.Auto });

            // Orientation row
            var orientLbl = new System.Windows.Controls.TextBlock { Text = "Orientation:", FontWeight = FontWeights.SemiBold };
            System.Windows.Controls.Grid.SetRow(orientLbl, 0); root.Children.Add(orientLbl);

            // The two group names keep the orientation pair and the unit pair independently
            // mutually exclusive.
            _portrait = new RadioButton { Content = "Portrait", GroupName = "orient", IsChecked = !landscape, Margin = new Thickness(0, 6, 0, 0) };
            _landscapeRb = new RadioButton { Content = "Landscape", GroupName = "orient", IsChecked = landscape, Margin = new Thickness(0, 3, 0, 0) };
            System.Windows.Controls.Grid.SetRow(_portrait, 1); root.Children.Add(_portrait);
            System.Windows.Controls.Grid.SetRow(_landscapeRb, 2); root.Children.Add(_landscapeRb);

            // Units row
            var unitLbl = new System.Windows.Controls.TextBlock { Text = "Units:", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 12, 0, 0) };
            System.Windows.Controls.Grid.SetRow(unitLbl, 3); root.Children.Add(unitLbl);

            var unitRow = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
            _mmRb = new RadioButton { Content = "mm", GroupName = "unit", IsChecked = Unit == "mm", Margin = new Thickness(0, 0, 12, 0) };
            _inRb = new RadioButton { Content = "inch", GroupName = "unit", IsChecked = Unit == "in" };
            unitRow.Children.Add(_mmRb);
            unitRow.Children.Add(_inRb);
            System.Windows.Controls.Grid.SetRow(unitRow, 4); root.Children.Add(unitRow);

            // Margin row
            var marginRow = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
            marginRow.Children.Add(new System.Windows.Controls.TextBlock { Text = "Margin:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
            _margin = new TextBox { Width = 70, VerticalContentAlignment = VerticalAlignment.Center };
            _unitLbl = new System.Windows.Controls.TextBlock { Text = Unit, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) };
            marginRow.Children.Add(_margin);
            marginRow.Children.Add(_unitLbl);
            System.Windows.Controls.Grid.SetRow(marginRow, 5); root.Children.Add(marginRow);

            // OK / Cancel
            var btns = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 14, 0, 0) };
            var ok = new Button { Content = "OK", Width = 80, Margin = new Thickness(0, 0, 8, 0), IsDefault = true };
            var cancel = new Button { Content = "Cancel", Width = 80, IsCancel = true };
            btns.Children.Add(ok); btns.Children.Add(cancel);
            System.Windows.Controls.Grid.SetRow(btns, 6); root.Children.Add(btns);

            Content = root;
            // Runs before the unit handlers are attached, so writing the initial text cannot
            // trigger a conversion.
            ShowMarginInCurrentUnit();

            // Only Checked is handled. Checking one radio in a group unchecks the other, so each
            // unit change produces exactly one SwitchUnit call.
            _mmRb.Checked += (s, e) => SwitchUnit("mm");
            _inRb.Checked += (s, e) => SwitchUnit("in");

            // Reads the box in whichever unit is selected now, e.g. "1" with inch selected stores
            // 25.4. Negative or unparsable text keeps MarginMm, which a unit switch may already
            // have updated.
            ok.Click += (s, e) =>
            {
                Landscape = _landscapeRb.IsChecked == true;
                Unit = _inRb.IsChecked == true ? "in" : "mm";
                if (double.TryParse(_margin.Text, out var v) && v >= 0)
                    MarginMm = Unit == "in" ? v * 25.4 : v;
                DialogResult = true;
            };
        }

        /// <summary>
        /// Converts the stored millimetres for display: 20 mm in inches is 0.7874…, shown as
        /// "0.787". Inches get three decimals and millimetres two.
        /// </summary>
        private void ShowMarginInCurrentUnit()
        {
            _updating = true;
            bool inInch = _inRb.IsChecked == true;
            double displayed = inInch ? MarginMm / 25.4 : MarginMm;
            _margin.Text = displayed.ToString(inInch ? "0.###" : "0.##");
            _unitLbl.Text = inInch ? "in" : "mm";
            _updating = false;
        }

        /// <summary>
        /// Called when the new radio becomes checked, so "to" names the new unit and the box still
        /// holds a value in the other one. Switching to mm means the box held inches, which are
        /// multiplied by 25.4: "1" becomes 25.4 and shows "25.4". If the text does not parse, the
        /// stored MarginMm is redisplayed, replacing what was typed.
        /// </summary>
        private void SwitchUnit(string to)
        {
            if (_updating) return;
            // first convert whatever's currently in the box to mm using the OLD unit
            if (double.TryParse(_margin.Text, out var current))
            {
                bool wasMm = (to == "mm");
                MarginMm = wasMm ? current * 25.4 : current;
            }
            // Raised around the text write so the guard at the top of this method holds during the
            // rewrite.
            _updating = true;
            bool nowInch = (to == "in");
            double display = nowInch ? MarginMm / 25.4 : MarginMm;
            _margin.Text = display.ToString(nowInch ? "0.###" : "0.##");
            _unitLbl.Text = nowInch ? "in" : "mm";
            _updating = false;
        }
    }

    // Small modal that asks for a line number; OK returns the value via Line + DialogResult.
    internal sealed class GoToLineWindow : Window
    {
        private readonly TextBox _box;
        /// <summary>
        /// Stays 1 unless OK is pressed with a valid entry.
        /// </summary>
        public int Line { get; private set; } = 1;

        public GoToLineWindow(int maxLine)
        {
            Title = "Go To Line";
            Width = 260;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            var grid = new System.Windows.Controls.Grid { Margin = new Thickness(12) };
            grid.RowDefinitions.Add(new RowDefinition { Height = System.Windows.GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = System.Windows.GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = System.Windows.GridLength.Auto });

            // The bound appears only in the label; a maxLine of 0 or less shows "1 - 1". OK
            // accepts any integer of 1 or more, so the caller must clamp to the real line count.
            int max = maxLine > 0 ? maxLine : 1;
            var lbl = new System.Windows.Controls.TextBlock { Text = $"Line number (1 - {max}):", Margin = new Thickness(0, 0, 0, 6) };
            System.Windows.Controls.Grid.SetRow(lbl, 0);
            grid.Children.Add(lbl);

            _box = new TextBox { Height = 24, VerticalContentAlignment = System.Windows.VerticalAlignment.Center };
            System.Windows.Controls.Grid.SetRow(_box, 1);
            grid.Children.Add(_box);

            var btns = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0) };
            var ok = new Button { Content = "OK", Width = 76, Margin = new Thickness(0, 0, 8, 0), IsDefault = true };
            var cancel = new Button { Content = "Cancel", Width = 76, IsCancel = true };
            // Invalid or empty input sets DialogResult to false, which closes the dialog as if
            // cancelled and leaves Line unchanged.
            ok.Click += (s, e) =>
            {
                if (int.TryParse(_box.Text, out int n) && n >= 1)
                {
                    Line = n;
                    DialogResult = true;
                }
                else DialogResult = false;
            };
            btns.Children.Add(ok); btns.Children.Add(cancel);
            System.Windows.Controls.Grid.SetRow(btns, 2);
            grid.Children.Add(btns);

            Content = grid;
            // Focus and select-all wait for Loaded so the user can type a number straight away,
            // replacing any existing text.
            Loaded += (s, e) => { _box.Focus(); _box.SelectAll(); };
        }
    }

    // Editable text viewer.
    public partial class TextPreview : System.Windows.Controls.UserControl, IPreviewPane
    {
        /// <summary>
        /// Placeholder shown until LoadBytes supplies the file name.
        /// </summary>
        public string Title { get; private set; } = "(text)";

        public TextPreview()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Re-encodes the editor text fresh on each read. Input that was not valid UTF-8 when
        /// loaded has already been replaced during decoding, so the result is not byte-identical to
        /// the original.
        /// </summary>
        public byte[] EditedBytes => System.Text.Encoding.UTF8.GetBytes(Editor.Text);
        // Plain text as the user currently sees it (reflects any edits).
        public string DisplayedText => Editor.Text ?? string.Empty;

        /// <summary>
        /// Always decodes as UTF-8, whatever the file's real encoding, and replaces the whole
        /// editor content.
        /// </summary>
        public void LoadBytes(byte[] bytes, string fileName)
        {
            Title = fileName;
            Editor.Text = System.Text.Encoding.UTF8.GetString(bytes);
        }

        /// <summary>
        /// Copies the entire editor text, not just the current selection.
        /// </summary>
        private void Copy_Click(object s, System.Windows.RoutedEventArgs e)
            => System.Windows.Clipboard.SetText(Editor.Text);
    }
}
