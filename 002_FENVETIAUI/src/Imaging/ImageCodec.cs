using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace FENVETIA.UI.Imaging
{
    /// <summary>
    /// Reads and writes the picture formats the image editor edits: PNG, BMP, JPEG and GIF (every
    /// frame, with its delay). Format names are the store's tags ("JPEG", not "JPG").
    /// </summary>
    public static class ImageCodec
    {
        /// <summary>The editable format of a picture: the declared one when given, else the one
        /// its file extension names; null when that is not PNG, BMP, JPEG or GIF.</summary>
        public static string FormatOf(string declared, string path)
        {
            string f = (declared ?? "").Trim().ToUpperInvariant();
            if (f.Length == 0) f = (Path.GetExtension(path ?? "") ?? "").TrimStart('.').ToUpperInvariant();
            if (f == "JPG") f = "JPEG";
            return f is "PNG" or "BMP" or "JPEG" or "GIF" ? f : null;
        }

        /// <summary>Encodes the frames. PNG, BMP and JPEG keep the first frame (BMP and JPEG have
        /// no transparency, so it is laid on white); GIF keeps every frame, loops, and shows each
        /// for its DelayMs. quality (1-100) applies to JPEG.</summary>
        public static byte[] Save(IList<EditFrame> frames, string format, int quality)
        {
            string fmt = FormatOf(format, null) ?? throw new NotSupportedException("Not an editable picture format: " + format);
            BitmapEncoder encoder = fmt switch
            {
                "PNG" => new PngBitmapEncoder(),
                "BMP" => new BmpBitmapEncoder(),
                "JPEG" => new JpegBitmapEncoder { QualityLevel = Math.Clamp(quality, 1, 100) },
                _ => new GifBitmapEncoder(),
            };
            var transparentIndex = new List<int>();
            if (fmt == "GIF")
            {
                foreach (var f in frames)
                {
                    encoder.Frames.Add(BitmapFrame.Create(ToIndexed(f.Image, out int t)));
                    transparentIndex.Add(t);
                }
            }
            else
                encoder.Frames.Add(BitmapFrame.Create(fmt == "PNG" ? frames[0].Image.ToBitmap() : OnWhite(frames[0].Image)));

            using var ms = new MemoryStream();
            encoder.Save(ms);
            byte[] data = ms.ToArray();
            return fmt == "GIF" ? WriteGifControl(data, frames.Select(f => f.DelayMs).ToList(), transparentIndex) : data;
        }

        /// <summary>Decodes a picture into frames. A GIF's frames are composed onto its full
        /// canvas the way a viewer shows them, each with its delay; other formats give one frame.</summary>
        public static List<EditFrame> Load(byte[] data, string format)
        {
            var decoder = BitmapDecoder.Create(new MemoryStream(data), BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            var frames = new List<EditFrame>();
            if (FormatOf(format, null) != "GIF")
            {
                frames.Add(new EditFrame(RgbaImage.FromBitmap(decoder.Frames[0]), 100));
                return frames;
            }

            int w = decoder.Frames[0].PixelWidth, h = decoder.Frames[0].PixelHeight;
            try
            {
                // The logical screen can be larger than the first frame.
                if (decoder.Metadata?.GetQuery("/logscrdesc/Width") is ushort lw && decoder.Metadata.GetQuery("/logscrdesc/Height") is ushort lh && lw > 0 && lh > 0)
                { w = lw; h = lh; }
            }
            catch { }
            var canvas = new RgbaImage(w, h);
            foreach (var f in decoder.Frames)
            {
                var part = RgbaImage.FromBitmap(f);
                int left = Query(f, "/imgdesc/Left"), top = Query(f, "/imgdesc/Top"), disposal = Query(f, "/grctlext/Disposal");
                byte[] before = disposal == 3 ? (byte[])canvas.Pixels.Clone() : null;
                Compose(canvas, part, left, top, clear: false);
                var shown = new RgbaImage(w, h);
                Buffer.BlockCopy(canvas.Pixels, 0, shown.Pixels, 0, shown.Pixels.Length);
                frames.Add(new EditFrame(shown, (int)MainWindow.GetGifDelay(f).TotalMilliseconds));
                // Disposal 2 clears the frame's area for the next one; 3 restores what was there.
                if (disposal == 2) Compose(canvas, part, left, top, clear: true);
                else if (before != null) Buffer.BlockCopy(before, 0, canvas.Pixels, 0, before.Length);
            }
            return frames;
        }

        private static int Query(BitmapFrame f, string query)
        {
            try { return f.Metadata is BitmapMetadata m && m.GetQuery(query) is object v ? Convert.ToInt32(v) : 0; }
            catch { return 0; }
        }

        // Lays part's visible pixels onto canvas at (left, top), or clears that area.
        private static void Compose(RgbaImage canvas, RgbaImage part, int left, int top, bool clear)
        {
            for (int y = 0; y < part.Height && top + y < canvas.Height; y++)
                for (int x = 0; x < part.Width && left + x < canvas.Width; x++)
                {
                    int s = (y * part.Width + x) * 4, d = ((top + y) * canvas.Width + left + x) * 4;
                    if (clear) Array.Clear(canvas.Pixels, d, 4);
                    else if (part.Pixels[s + 3] != 0) Buffer.BlockCopy(part.Pixels, s, canvas.Pixels, d, 4);
                }
        }

        // BMP and JPEG: the picture laid on white, as 24-bit colour.
        private static BitmapSource OnWhite(RgbaImage img)
        {
            var px = img.Pixels;
            var bgr = new byte[img.Width * img.Height * 3];
            for (int i = 0, o = 0; i < px.Length; i += 4, o += 3)
            {
                int a = px[i + 3];
                bgr[o] = (byte)((px[i + 2] * a + 255 * (255 - a)) / 255);
                bgr[o + 1] = (byte)((px[i + 1] * a + 255 * (255 - a)) / 255);
                bgr[o + 2] = (byte)((px[i] * a + 255 * (255 - a)) / 255);
            }
            return BitmapSource.Create(img.Width, img.Height, 96, 96, PixelFormats.Bgr24, null, bgr, img.Width * 3);
        }

        // GIF: up to 256 colours chosen from the picture; a picture with see-through pixels
        // (alpha under 128) gives up one colour for a transparent entry, returned in transparentIndex
        // (-1 when there is none).
        private static BitmapSource ToIndexed(RgbaImage img, out int transparentIndex)
        {
            var px = img.Pixels;
            bool clear = false;
            for (int i = 3; i < px.Length && !clear; i += 4) clear = px[i] < 128;
            var colours = new BitmapPalette(img.ToBitmap(), clear ? 255 : 256).Colors.Select(c => Color.FromRgb(c.R, c.G, c.B)).ToList();
            transparentIndex = clear ? colours.Count : -1;
            if (clear) colours.Add(Colors.Transparent);

            var index = new byte[img.Width * img.Height];
            var nearest = new Dictionary<int, byte>();
            for (int p = 0; p < index.Length; p++)
            {
                int i = p * 4;
                if (clear && px[i + 3] < 128) { index[p] = (byte)transparentIndex; continue; }
                int key = px[i] << 16 | px[i + 1] << 8 | px[i + 2];
                if (!nearest.TryGetValue(key, out byte best))
                {
                    int bestDist = int.MaxValue;
                    for (int c = 0; c < colours.Count - (clear ? 1 : 0); c++)
                    {
                        int dr = colours[c].R - px[i], dg = colours[c].G - px[i + 1], db = colours[c].B - px[i + 2];
                        int dist = dr * dr + dg * dg + db * db;
                        if (dist < bestDist) { bestDist = dist; best = (byte)c; }
                    }
                    nearest[key] = best;
                }
                index[p] = best;
            }
            return BitmapSource.Create(img.Width, img.Height, 96, 96, PixelFormats.Indexed8, new BitmapPalette(colours), index, img.Width);
        }

        /// <summary>
        /// The GIF encoder writes no frame timing: this rewrites the block stream with a Graphic
        /// Control Extension before every image (its delay in hundredths of a second, and its
        /// transparent index), and a NETSCAPE2.0 loop-for-ever block when there is more than one
        /// frame. The encoder's own control and application blocks give way to these.
        /// </summary>
        private static byte[] WriteGifControl(byte[] gif, IList<int> delaysMs, IList<int> transparentIndex)
        {
            var o = new MemoryStream();
            int pos = 13;   // header + logical screen descriptor
            if ((gif[10] & 0x80) != 0) pos += 3 << ((gif[10] & 7) + 1);   // global colour table
            o.Write(System.Text.Encoding.ASCII.GetBytes("GIF89a"));
            o.Write(gif, 6, pos - 6);
            if (delaysMs.Count > 1)
                o.Write(new byte[] { 0x21, 0xFF, 0x0B, (byte)'N', (byte)'E', (byte)'T', (byte)'S', (byte)'C', (byte)'A', (byte)'P', (byte)'E', (byte)'2', (byte)'.', (byte)'0', 0x03, 0x01, 0x00, 0x00, 0x00 });
            int frame = 0;
            while (pos < gif.Length && gif[pos] != 0x3B)
            {
                int start = pos;
                if (gif[pos] == 0x21)
                {
                    pos = SkipSubBlocks(gif, pos + 2);
                    if (gif[start + 1] == 0xF9 || gif[start + 1] == 0xFF) continue;
                }
                else if (gif[pos] == 0x2C)
                {
                    int t = frame < transparentIndex.Count ? transparentIndex[frame] : -1;
                    int cs = frame < delaysMs.Count ? (delaysMs[frame] + 5) / 10 : 10;
                    // Disposal 1 (leave in place) for solid frames; 2 (clear) under see-through ones,
                    // so a frame never shows through the next.
                    o.Write(new byte[] { 0x21, 0xF9, 0x04, (byte)(t >= 0 ? 0x09 : 0x04), (byte)cs, (byte)(cs >> 8), (byte)Math.Max(t, 0), 0x00 });
                    byte packed = gif[pos + 9];
                    pos += 10;
                    if ((packed & 0x80) != 0) pos += 3 << ((packed & 7) + 1);   // local colour table
                    pos = SkipSubBlocks(gif, pos + 1);                           // LZW code size, then data
                    frame++;
                }
                else break;
                o.Write(gif, start, pos - start);
            }
            o.WriteByte(0x3B);
            return o.ToArray();
        }

        private static int SkipSubBlocks(byte[] b, int pos)
        {
            while (pos < b.Length && b[pos] != 0) pos += b[pos] + 1;
            return pos + 1;
        }
    }
}
