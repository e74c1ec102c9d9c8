using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using FENVETIA.Core.Models;
using FENVETIA.UI.Controls;
using FENVETIA.UI.Services;

namespace FENVETIA.UI.Preview
{
    /// <summary>
    /// One label + URL slot of a URL page: a Select tick, its position, a delete button, the
    /// label (click opens the link, Ctrl+Click opens every link of the page, right-click edits
    /// the label), the URL box, the classification and the score (UrlScoreCalcDialog). Built in
    /// code; the page reads and writes it through GetValues / SetValues.
    /// </summary>
    public sealed class UrlCell : UserControl
    {
        public event EventHandler FirstUrlEntered;
        public event EventHandler ValuesChanged;
        public event EventHandler DeleteRequested;
        public event EventHandler<bool> SelectionChanged;
        public event EventHandler<int> PositionChanged;
        public event EventHandler Activated;

        public TextBox UrlBox { get; }

        private readonly Border _card;
        private readonly CheckBox _selectChk;
        private readonly ComboBox _posBox;
        private readonly TextBlock _labelText;
        private readonly ComboBox _classBox;
        private readonly Button _scoreBtn;

        private string _label = "";
        private UrlScore _score = UrlScore.Default();
        private string _skin = "";
        private bool _highlight, _attention, _hadUrl;
        // Set while the page writes values in, so only the user's own edits raise events.
        private bool _setting;

        public UrlCell()
        {
            Margin = new Thickness(2);

            _selectChk = new CheckBox { Content = "Select", VerticalAlignment = VerticalAlignment.Center };
            _selectChk.Checked += (_, __) => SelectionChanged?.Invoke(this, true);
            _selectChk.Unchecked += (_, __) => SelectionChanged?.Invoke(this, false);

            var delBtn = new Button { Content = "✕", Padding = new Thickness(4, 0, 4, 0), Margin = new Thickness(4, 0, 0, 0), ToolTip = "Delete this URL" };
            delBtn.Click += (_, __) => DeleteRequested?.Invoke(this, EventArgs.Empty);

            _posBox = new ComboBox { MinWidth = 44, Margin = new Thickness(4, 0, 0, 0), ToolTip = "Position on the page" };
            _posBox.SelectionChanged += (_, __) =>
            {
                if (!_setting && _posBox.SelectedItem is int pos) PositionChanged?.Invoke(this, pos);
            };

            var top = new DockPanel { LastChildFill = false };
            DockPanel.SetDock(delBtn, Dock.Right);
            DockPanel.SetDock(_posBox, Dock.Right);
            top.Children.Add(_selectChk);
            top.Children.Add(delBtn);
            top.Children.Add(_posBox);

            _labelText = new TextBlock
            {
                Margin = new Thickness(0, 4, 0, 2), Cursor = Cursors.Hand, FontWeight = FontWeights.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis,
                ToolTip = "Click: open • Ctrl+Click: open all • Right-click: edit the label"
            };
            _labelText.MouseLeftButtonUp += LabelText_MouseLeftButtonUp;
            _labelText.MouseRightButtonUp += LabelText_MouseRightButtonUp;

            UrlBox = new TextBox { Height = 24, VerticalContentAlignment = VerticalAlignment.Center };
            UrlBox.TextChanged += UrlBox_TextChanged;

            _classBox = new ComboBox { ItemsSource = FENVETIA.Core.Config.UrlClassifications.Items, SelectedItem = "NONE", ToolTip = "Classification" };
            _classBox.SelectionChanged += (_, __) => { if (!_setting) ValuesChanged?.Invoke(this, EventArgs.Empty); };

            _scoreBtn = new Button { Padding = new Thickness(6, 0, 6, 0), Margin = new Thickness(4, 0, 0, 0),
                ToolTip = "Score: Technical / Engagement / Conversions (click to calculate)" };
            _scoreBtn.Click += ScoreBtn_Click;

            var bottom = new DockPanel { Margin = new Thickness(0, 4, 0, 0) };
            DockPanel.SetDock(_scoreBtn, Dock.Right);
            bottom.Children.Add(_scoreBtn);
            bottom.Children.Add(_classBox);

            var stack = new StackPanel();
            stack.Children.Add(top);
            stack.Children.Add(_labelText);
            stack.Children.Add(UrlBox);
            stack.Children.Add(bottom);

            _card = new Border { BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4), Padding = new Thickness(6), Child = stack };
            Content = _card;

            GotKeyboardFocus += (_, __) => Activated?.Invoke(this, EventArgs.Empty);
            PreviewMouseLeftButtonDown += (_, __) => Activated?.Invoke(this, EventArgs.Empty);

            RefreshLabel();
            RefreshScore();
            ApplyLook();
        }

        public bool IsEmpty => string.IsNullOrWhiteSpace(UrlBox.Text);

        public bool IsSelected
        {
            get => _selectChk.IsChecked == true;
            set => _selectChk.IsChecked = value;
        }

        public string Classification
        {
            // "NONE" is the no-selection row; it reads as empty.
            get
            {
                var s = _classBox.SelectedItem as string ?? "";
                return string.Equals(s, "NONE", StringComparison.OrdinalIgnoreCase) ? "" : s;
            }
            set
            {
                _setting = true;
                string v = (value ?? "").Trim();
                _classBox.SelectedItem = FENVETIA.Core.Config.UrlClassifications.Items
                    .FirstOrDefault(x => string.Equals(x, v, StringComparison.OrdinalIgnoreCase)) ?? "NONE";
                _setting = false;
            }
        }

        public string SkinColour
        {
            get => _skin;
            set { _skin = value ?? ""; ApplyLook(); }
        }

        public (string Label, string Url, UrlScore Score) GetValues() => (_label, UrlBox.Text ?? "", _score);

        public void SetValues(string label, string url, UrlScore score)
        {
            _setting = true;
            _label = label ?? "";
            _score = score;
            UrlBox.Text = url ?? "";
            _setting = false;
            RefreshLabel();
            RefreshScore();
        }

        public void SetHighlight(bool on) { _highlight = on; ApplyLook(); }
        public void ClearHighlight() => SetHighlight(false);

        /// <summary>Clears the opened-link mark OpenUrl leaves on the label.</summary>
        public void ResetAttention() { _attention = false; ApplyLook(); }

        public void SetOrdinalAndMax(int ordinal, int max)
        {
            _setting = true;
            if (_posBox.Items.Count != max)
            {
                _posBox.Items.Clear();
                for (int i = 1; i <= max; i++) _posBox.Items.Add(i);
            }
            _posBox.SelectedItem = ordinal;
            _setting = false;
        }

        /// <summary>Opens the link; <paramref name="switching"/> (a single link, not a batch)
        /// lets Close on switch close the one opened before.</summary>
        public void OpenUrl(bool switching = false)
        {
            string url = (UrlBox.Text ?? "").Trim();
            if (url.Length == 0) return;
            UrlNavigationService.OpenTracked(url, _label, switching);
            _attention = true;
            ApplyLook();
        }

        private void UrlBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            RefreshLabel();
            bool had = _hadUrl;
            _hadUrl = !IsEmpty;
            if (_setting) return;
            // The first URL typed into an empty cell.
            if (!had && _hadUrl) FirstUrlEntered?.Invoke(this, EventArgs.Empty);
            ValuesChanged?.Invoke(this, EventArgs.Empty);
        }

        private void LabelText_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control) && Parent is Panel page)
            {
                foreach (var c in page.Children.OfType<UrlCell>()) c.OpenUrl();
                return;
            }
            OpenUrl(switching: true);
        }

        private void LabelText_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            string result = Microsoft.VisualBasic.Interaction.InputBox("Label for this URL:", "Edit Label", _label);
            // InputBox returns an empty string on Cancel, so Cancel and blank input keep the label.
            string newLabel = result?.Trim() ?? "";
            if (newLabel.Length == 0 || newLabel == _label) return;
            _label = newLabel;
            RefreshLabel();
            ValuesChanged?.Invoke(this, EventArgs.Empty);
        }

        private void ScoreBtn_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new FENVETIA.UI.Dialogs.UrlScoreCalcDialog { Owner = Window.GetWindow(this) };
            if (dlg.ShowDialog() != true) return;
            _score = dlg.ResultScore;
            RefreshScore();
            ValuesChanged?.Invoke(this, EventArgs.Empty);
        }

        private void RefreshLabel()
        {
            string url = (UrlBox.Text ?? "").Trim();
            _labelText.Text = _label.Trim().Length > 0 ? _label : (url.Length > 0 ? url : "(empty)");
        }

        private void RefreshScore() =>
            _scoreBtn.Content = "Score " + new string(new[] { _score.T, _score.E, _score.C });

        private void ApplyLook()
        {
            bool skinned = SkinColors.Accent.TryGetValue(_skin ?? "", out var accent);
            _card.Background = skinned ? Hex(SkinColors.Tint(accent, 0.14)) : Brushes.Transparent;
            if (_highlight)
            {
                _card.BorderBrush = Brushes.DodgerBlue;
                _card.BorderThickness = new Thickness(2);
            }
            else
            {
                _card.BorderBrush = skinned ? Hex(SkinColors.Tint(accent, 0.55)) : Brushes.LightGray;
                _card.BorderThickness = new Thickness(1);
            }
            // An opened link shows in the visited-link colour until ResetAttention.
            if (_attention) _labelText.Foreground = Hex("#6A1B9A");
            else _labelText.SetResourceReference(TextBlock.ForegroundProperty, "Kt.TextFg");
        }

        private static SolidColorBrush Hex(string hex) => (SolidColorBrush)new BrushConverter().ConvertFromString(hex);
    }
}
