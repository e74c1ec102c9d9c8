using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using FENVETIA.UI.Imaging;

namespace FENVETIA.UI.Dialogs
{
    /// <summary>
    /// The image editor for a PNG, BMP, JPEG or GIF entry: rotate, flip, crop, resize, brighter /
    /// darker and a pen; a GIF's frames can be stepped through and deleted, and every change but the
    /// pen applies to all of them. Save encodes the picture in its own format into SavedBytes;
    /// Restore original sets RestoreRequested. Both close with a true result.
    /// </summary>
    public sealed class ImageEditorWindow : Window
    {
        private readonly string _fmt;
        private readonly List<EditFrame> _frames;
        private int _index;
        private readonly Image _view = new Image { Stretch = Stretch.None, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
        private readonly Canvas _overlay = new Canvas { Background = Brushes.Transparent, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, ClipToBounds = true };
        private readonly TextBlock _status = new TextBlock { Margin = new Thickness(10, 4, 10, 0) };
        private readonly ToggleButton _crop = new ToggleButton { Content = "Crop", MinWidth = 60, Height = 28, Margin = new Thickness(0, 0, 6, 6), ToolTip = "Drag a rectangle over the picture: the picture is cut to it" };
        private readonly ToggleButton _pen = new ToggleButton { Content = "Pen", MinWidth = 60, Height = 28, Margin = new Thickness(0, 0, 6, 6), ToolTip = "Draw on this frame with the colour beside" };
        private readonly ComboBox _colour = new ComboBox { ItemsSource = new[] { "Black", "Red", "Blue", "Green", "White" }, SelectedIndex = 1, Width = 80, Height = 28, Margin = new Thickness(0, 0, 6, 6) };
        private Polyline _stroke;
        private Rectangle _cropBox;
        private Point _cropStart;

        public byte[] SavedBytes { get; private set; }
        public bool RestoreRequested { get; private set; }

        public ImageEditorWindow(string title, string fmt, List<EditFrame> frames, bool hasOriginal)
        {
            Title = "Edit picture - " + title;
            Width = 1000;
            Height = 720;
            DialogKit.Theme(this);
            _fmt = fmt;
            _frames = frames;

            var tools = new WrapPanel { Margin = new Thickness(10, 10, 10, 4) };
            void Tool(string text, string tip, Action act)
            {
                var b = DialogKit.Button(text);
                b.ToolTip = tip;
                b.Margin = new Thickness(0, 0, 6, 6);
                b.Click += (_, _) => Run(act);
                tools.Children.Add(b);
            }
            Tool("Rotate left", "Turn a quarter to the left", () => Transform(new RotateTransform(-90)));
            Tool("Rotate right", "Turn a quarter to the right", () => Transform(new RotateTransform(90)));
            Tool("Flip ↔", "Mirror left to right", () => Transform(new ScaleTransform(-1, 1)));
            Tool("Flip ↕", "Mirror top to bottom", () => Transform(new ScaleTransform(1, -1)));
            tools.Children.Add(_crop);
            Tool("Resize…", "A new size in pixels", Resize);
            Tool("Brighter", "Lighten every pixel a step", () => Adjust(16));
            Tool("Darker", "Darken every pixel a step", () => Adjust(-16));
            tools.Children.Add(_pen);
            tools.Children.Add(_colour);
            if (fmt == "GIF")
            {
                Tool("◀ Frame", "The previous frame", () => ShowFrame(_index - 1));
                Tool("Frame ▶", "The next frame", () => ShowFrame(_index + 1));
                Tool("Delete frame", "Remove this frame from the GIF", DeleteFrame);
            }
            // Crop and Pen take the mouse in turn.
            _crop.Checked += (_, _) => _pen.IsChecked = false;
            _pen.Checked += (_, _) => _crop.IsChecked = false;

            _overlay.MouseLeftButtonDown += Overlay_Down;
            _overlay.MouseMove += Overlay_Move;
            _overlay.MouseLeftButtonUp += Overlay_Up;
            var surface = new Grid { Margin = new Thickness(10), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
            surface.Children.Add(_view);
            surface.Children.Add(_overlay);
            var scroll = new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = surface };
            scroll.SetResourceReference(Control.BackgroundProperty, "Kt.SurfaceAlt");

            var save = DialogKit.Button("Save", primary: true);
            save.Click += (_, _) => Run(() =>
            {
                SavedBytes = ImageCodec.Save(_frames, _fmt, 92);
                DialogResult = true;
            });
            var cancel = DialogKit.Button("Cancel");
            cancel.IsCancel = true;
            var buttons = DialogKit.Row(save, cancel);
            buttons.Margin = new Thickness(10, 6, 10, 10);
            if (hasOriginal)
            {
                var restore = DialogKit.Button("Restore original");
                restore.ToolTip = "Put the picture back as it was first saved";
                restore.Click += (_, _) => { RestoreRequested = true; DialogResult = true; };
                buttons.Children.Insert(0, restore);
            }

            var root = new DockPanel();
            DockPanel.SetDock(tools, Dock.Top);
            DockPanel.SetDock(buttons, Dock.Bottom);
            DockPanel.SetDock(_status, Dock.Bottom);
            root.Children.Add(tools);
            root.Children.Add(buttons);
            root.Children.Add(_status);
            root.Children.Add(scroll);
            Content = root;
            ShowFrame(0);
        }

        /// <summary>Shows frame i (held to the frames there are) and its size.</summary>
        private void ShowFrame(int i)
        {
            _index = Math.Clamp(i, 0, _frames.Count - 1);
            var img = _frames[_index].Image;
            _view.Source = img.ToBitmap();
            _overlay.Width = img.Width;
            _overlay.Height = img.Height;
            _status.Text = $"{_fmt}  {img.Width} x {img.Height}" +
                (_frames.Count > 1 ? $"  ·  frame {_index + 1} of {_frames.Count}, {_frames[_index].DelayMs} ms" : "");
        }

        private void Run(Action act)
        {
            try { act(); }
            catch (Exception ex)
            {
                FENVETIA.Core.Utils.Logger.Log("[ImageEdit] " + ex.Message);
                KolateMessageBox.Show(this, "That did not work: " + ex.Message, "Edit picture", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void Transform(Transform t)
        {
            foreach (var f in _frames) f.Image = RgbaImage.FromBitmap(new TransformedBitmap(f.Image.ToBitmap(), t));
            ShowFrame(_index);
        }

        private void Crop(Int32Rect r)
        {
            foreach (var f in _frames) f.Image = RgbaImage.FromBitmap(new CroppedBitmap(f.Image.ToBitmap(), r));
            ShowFrame(_index);
        }

        private void Resize()
        {
            var img = _frames[_index].Image;
            var dlg = new NewPictureSizeDialog(img.Width, img.Height) { Owner = this, Title = "Resize picture" };
            if (dlg.ShowDialog() != true) return;
            foreach (var f in _frames)
            {
                var bmp = f.Image.ToBitmap();
                f.Image = RgbaImage.Render(dlg.PixelWidth, dlg.PixelHeight, dc => dc.DrawImage(bmp, new Rect(0, 0, dlg.PixelWidth, dlg.PixelHeight)));
            }
            ShowFrame(_index);
        }

        private void Adjust(int step)
        {
            foreach (var f in _frames)
            {
                var px = f.Image.Pixels;
                for (int i = 0; i < px.Length; i++)
                    if (i % 4 != 3) px[i] = (byte)Math.Clamp(px[i] + step, 0, 255);
            }
            ShowFrame(_index);
        }

        private void DeleteFrame()
        {
            if (_frames.Count < 2) { KolateMessageBox.Show(this, "A GIF keeps at least one frame.", "Delete frame"); return; }
            _frames.RemoveAt(_index);
            ShowFrame(_index);
        }

        private void Overlay_Down(object sender, MouseButtonEventArgs e)
        {
            var at = e.GetPosition(_overlay);
            if (_pen.IsChecked == true)
            {
                var brush = (Brush)new BrushConverter().ConvertFromString((string)_colour.SelectedItem ?? "Black");
                _stroke = new Polyline { Stroke = brush, StrokeThickness = 3, StrokeLineJoin = PenLineJoin.Round, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round };
                _stroke.Points.Add(at);
                _overlay.Children.Add(_stroke);
            }
            else if (_crop.IsChecked == true)
            {
                _cropStart = at;
                _cropBox = new Rectangle { Width = 0, Height = 0, Stroke = Brushes.DodgerBlue, StrokeThickness = 1, StrokeDashArray = new DoubleCollection { 4, 2 } };
                Canvas.SetLeft(_cropBox, at.X);
                Canvas.SetTop(_cropBox, at.Y);
                _overlay.Children.Add(_cropBox);
            }
            else return;
            _overlay.CaptureMouse();
        }

        private void Overlay_Move(object sender, MouseEventArgs e)
        {
            var at = e.GetPosition(_overlay);
            if (_stroke != null) _stroke.Points.Add(at);
            else if (_cropBox != null)
            {
                Canvas.SetLeft(_cropBox, Math.Min(at.X, _cropStart.X));
                Canvas.SetTop(_cropBox, Math.Min(at.Y, _cropStart.Y));
                _cropBox.Width = Math.Abs(at.X - _cropStart.X);
                _cropBox.Height = Math.Abs(at.Y - _cropStart.Y);
            }
        }

        private void Overlay_Up(object sender, MouseButtonEventArgs e)
        {
            _overlay.ReleaseMouseCapture();
            var stroke = _stroke;
            var box = _cropBox;
            _stroke = null;
            _cropBox = null;
            _overlay.Children.Clear();
            if (stroke != null && stroke.Points.Count > 0) Run(() => DrawStroke(stroke));
            else if (box != null)
            {
                var img = _frames[_index].Image;
                int x = (int)Math.Max(0, Canvas.GetLeft(box)), y = (int)Math.Max(0, Canvas.GetTop(box));
                int w = Math.Min((int)box.Width, img.Width - x), h = Math.Min((int)box.Height, img.Height - y);
                // A click or a sliver cuts nothing.
                if (w >= 2 && h >= 2) Run(() => Crop(new Int32Rect(x, y, w, h)));
            }
        }

        // The pen line is drawn into the pixels of the frame on show.
        private void DrawStroke(Polyline stroke)
        {
            var frame = _frames[_index];
            var bmp = frame.Image.ToBitmap();
            var line = new StreamGeometry();
            using (var g = line.Open())
            {
                g.BeginFigure(stroke.Points[0], false, false);
                // A click without a drag leaves one point: a zero-length line, which the round caps show as a dot.
                g.PolyLineTo(stroke.Points.Count > 1 ? stroke.Points.Skip(1).ToList() : new List<Point> { stroke.Points[0] }, true, true);
            }
            var pen = new Pen(stroke.Stroke, stroke.StrokeThickness) { LineJoin = PenLineJoin.Round, StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
            frame.Image = RgbaImage.Render(bmp.PixelWidth, bmp.PixelHeight, dc =>
            {
                dc.DrawImage(bmp, new Rect(0, 0, bmp.PixelWidth, bmp.PixelHeight));
                dc.DrawGeometry(null, pen, line);
            });
            ShowFrame(_index);
        }
    }
}
