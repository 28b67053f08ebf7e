using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SOLRIZO.UI.DX11
{
    public static class BitmapFactory
    {
        public static FastBitmap New(int width, int height)
        {
            return new FastBitmap(width, height);
        }
    }

    /// <summary>
    /// A premultiplied BGRA32 pixel buffer with no row padding (PixelWidth * 4 bytes a row),
    /// uploaded by D3DViewer or shown through Source3. Light is added to it: alpha is kept equal to
    /// the brightest colour channel, so empty pixels stay transparent.
    /// </summary>
    public class FastBitmap
    {
        public int PixelWidth { get; }
        public int PixelHeight { get; }
        public byte[] pixelBuffer;

        private WriteableBitmap source;

        public FastBitmap(int width, int height)
        {
            PixelWidth = width;
            PixelHeight = height;
            pixelBuffer = new byte[width * height * 4];
        }

        /// <summary>
        /// A WriteableBitmap of the same size, made on first use (on the UI thread); Invalidate2
        /// copies the buffer into it.
        /// </summary>
        public ImageSource Source3
        {
            get
            {
                if (source == null)
                    source = new WriteableBitmap(PixelWidth, PixelHeight, 96, 96, PixelFormats.Pbgra32, null);
                return source;
            }
        }

        public void Invalidate2()
        {
            ((WriteableBitmap)Source3).WritePixels(new Int32Rect(0, 0, PixelWidth, PixelHeight), pixelBuffer, PixelWidth * 4, 0);
        }

        public void Clear()
        {
            Array.Clear(pixelBuffer, 0, pixelBuffer.Length);
        }

        /// <summary>
        /// Adds the colour times intensity (0..1) to the pixel, saturating at 255; pixels outside
        /// the bitmap are skipped.
        /// </summary>
        public void AddPixel(int x, int y, byte b, byte g, byte r, double intensity)
        {
            if (x < 0 || y < 0 || x >= PixelWidth || y >= PixelHeight) return;
            int i = (y * PixelWidth + x) * 4;
            byte[] p = pixelBuffer;
            p[i] = (byte)Math.Min(255, p[i] + b * intensity);
            p[i + 1] = (byte)Math.Min(255, p[i + 1] + g * intensity);
            p[i + 2] = (byte)Math.Min(255, p[i + 2] + r * intensity);
            p[i + 3] = Math.Max(p[i], Math.Max(p[i + 1], p[i + 2]));
        }

        /// <summary>
        /// A vertical line from yTop down to yBottom whose light falls from intensity to 0.
        /// </summary>
        public void DrawGradient(int x, int yTop, int yBottom, byte b, byte g, byte r, double intensity)
        {
            double span = Math.Max(1, yBottom - yTop);
            for (int y = Math.Max(0, yTop); y <= Math.Min(yBottom, PixelHeight - 1); y++)
            {
                AddPixel(x, y, b, g, r, intensity * (1 - (y - yTop) / span));
            }
        }

        /// <summary>
        /// Multiplies every pixel by keep (0..1): the phosphor decay of one frame.
        /// </summary>
        public void Fade(double keep)
        {
            int k = (int)(Math.Max(0, Math.Min(1, keep)) * 256);
            byte[] p = pixelBuffer;
            for (int i = 0; i < p.Length; i++)
            {
                p[i] = (byte)((p[i] * k) >> 8);
            }
        }

        /// <summary>
        /// Each pixel becomes the mean of itself and its four neighbours (those inside the bitmap).
        /// </summary>
        public void Blur()
        {
            byte[] src = (byte[])pixelBuffer.Clone();
            int w = PixelWidth, h = PixelHeight, row = w * 4;
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    int i = y * row + x * 4;
                    for (int c = 0; c < 4; c++)
                    {
                        int sum = src[i + c], n = 1;
                        if (x > 0) { sum += src[i + c - 4]; n++; }
                        if (x < w - 1) { sum += src[i + c + 4]; n++; }
                        if (y > 0) { sum += src[i + c - row]; n++; }
                        if (y < h - 1) { sum += src[i + c + row]; n++; }
                        pixelBuffer[i + c] = (byte)(sum / n);
                    }
                }
            }
        }

        /// <summary>
        /// Moves the image dx pixels right and dy pixels down; what comes in is empty.
        /// </summary>
        public void Shift(int dx, int dy)
        {
            byte[] src = (byte[])pixelBuffer.Clone();
            Clear();
            int w = PixelWidth, h = PixelHeight;
            for (int y = Math.Max(0, dy); y < Math.Min(h, h + dy); y++)
            {
                int x0 = Math.Max(0, dx), x1 = Math.Min(w, w + dx);
                if (x1 > x0)
                    Buffer.BlockCopy(src, ((y - dy) * w + x0 - dx) * 4, pixelBuffer, (y * w + x0) * 4, (x1 - x0) * 4);
            }
        }

        /// <summary>
        /// Writes into target (same size) the brightness of each pixel mapped through a 256-entry
        /// BGRA palette.
        /// </summary>
        public void Colorize(FastBitmap target, uint[] palette)
        {
            byte[] p = pixelBuffer;
            for (int i = 0; i < p.Length; i += 4)
            {
                uint c = palette[p[i + 3]];
                target.pixelBuffer[i] = (byte)c;
                target.pixelBuffer[i + 1] = (byte)(c >> 8);
                target.pixelBuffer[i + 2] = (byte)(c >> 16);
                target.pixelBuffer[i + 3] = (byte)(c >> 24);
            }
        }

        /// <summary>
        /// Heat palette, premultiplied BGRA: transparent black through blue, red and yellow to
        /// white.
        /// </summary>
        public static readonly uint[] HeatPalette = MakeHeatPalette();

        private static uint[] MakeHeatPalette()
        {
            double[][] stops =
            {
                new double[] { 0, 0, 0 }, new double[] { 0, 0, 1 }, new double[] { 1, 0, 0 }, new double[] { 1, 1, 0 }, new double[] { 1, 1, 1 }
            };
            var palette = new uint[256];
            for (int i = 0; i < 256; i++)
            {
                double pos = i / 255.0 * (stops.Length - 1);
                int s = Math.Min((int)pos, stops.Length - 2);
                double f = pos - s;
                double a = i / 255.0;
                uint r = (uint)(255 * a * (stops[s][0] + (stops[s + 1][0] - stops[s][0]) * f));
                uint g = (uint)(255 * a * (stops[s][1] + (stops[s + 1][1] - stops[s][1]) * f));
                uint b = (uint)(255 * a * (stops[s][2] + (stops[s + 1][2] - stops[s][2]) * f));
                palette[i] = ((uint)i << 24) | (r << 16) | (g << 8) | b;
            }
            return palette;
        }

        /// <summary>
        /// Full-saturation colour of a hue in degrees (0 red, 120 green, 240 blue).
        /// </summary>
        public static void HueToBgr(double hue, out byte b, out byte g, out byte r)
        {
            double h = ((hue % 360) + 360) % 360 / 60;
            double x = 1 - Math.Abs(h % 2 - 1);
            double[] rgb;
            if (h < 1) rgb = new[] { 1, x, 0 };
            else if (h < 2) rgb = new[] { x, 1, 0 };
            else if (h < 3) rgb = new[] { 0, 1, x };
            else if (h < 4) rgb = new[] { 0, x, 1 };
            else if (h < 5) rgb = new[] { x, 0, 1 };
            else rgb = new[] { 1, 0, x };
            r = (byte)(255 * rgb[0]);
            g = (byte)(255 * rgb[1]);
            b = (byte)(255 * rgb[2]);
        }
    }
}
