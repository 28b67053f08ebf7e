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
    /// A BGRA32 pixel buffer with no row padding (PixelWidth * 4 bytes a row), uploaded by
    /// D3DViewer or shown through Source3.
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
        /// A WriteableBitmap of the same size; Invalidate2 copies the buffer into it.
        /// </summary>
        public ImageSource Source3
        {
            get
            {
                if (source == null)
                    source = new WriteableBitmap(PixelWidth, PixelHeight, 96, 96, PixelFormats.Bgra32, null);
                return source;
            }
        }

        public void Invalidate2()
        {
            ((WriteableBitmap)Source3).WritePixels(new Int32Rect(0, 0, PixelWidth, PixelHeight), pixelBuffer, PixelWidth * 4, 0);
        }
    }
}
