using System;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace FENVETIA.UI.Imaging
{
    /// <summary>
    /// A picture as plain bytes the editors work on: four per pixel in the order R, G, B, A, rows
    /// top to bottom. WPF bitmaps come in and go out at 96 dpi, so one pixel is one unit on screen.
    /// </summary>
    public sealed class RgbaImage
    {
        public int Width { get; }
        public int Height { get; }
        public byte[] Pixels { get; }

        /// <summary>A picture of width x height, every pixel transparent black.</summary>
        public RgbaImage(int width, int height)
        {
            Width = width;
            Height = height;
            Pixels = new byte[width * height * 4];
        }

        public Color GetPixel(int x, int y)
        {
            int i = (y * Width + x) * 4;
            return Color.FromArgb(Pixels[i + 3], Pixels[i], Pixels[i + 1], Pixels[i + 2]);
        }

        /// <summary>Draws with WPF into a new transparent picture of width x height.</summary>
        public static RgbaImage Render(int width, int height, Action<DrawingContext> draw)
        {
            var visual = new DrawingVisual();
            using (var dc = visual.RenderOpen()) draw(dc);
            var target = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
            target.Render(visual);
            return FromBitmap(target);
        }

        /// <summary>Any WPF bitmap as RGBA bytes (premultiplied or indexed sources are converted).</summary>
        public static RgbaImage FromBitmap(BitmapSource source)
        {
            BitmapSource bgra = source.Format == PixelFormats.Bgra32 ? source : new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
            var img = new RgbaImage(bgra.PixelWidth, bgra.PixelHeight);
            bgra.CopyPixels(img.Pixels, img.Width * 4, 0);
            SwapRedBlue(img.Pixels);
            return img;
        }

        /// <summary>The picture as a frozen 96 dpi Bgra32 bitmap.</summary>
        public BitmapSource ToBitmap()
        {
            var bgra = (byte[])Pixels.Clone();
            SwapRedBlue(bgra);
            var bmp = BitmapSource.Create(Width, Height, 96, 96, PixelFormats.Bgra32, null, bgra, Width * 4);
            bmp.Freeze();
            return bmp;
        }

        // RGBA <-> BGRA: the same swap both ways.
        private static void SwapRedBlue(byte[] px)
        {
            for (int i = 0; i < px.Length; i += 4) (px[i], px[i + 2]) = (px[i + 2], px[i]);
        }
    }
}
