/*
 * Checks pixel-level chart routines on small FastBitmaps from BitmapFactory, reading raw bytes
 * through At, and checks the dB level ScaleInfoData derives from a ViewSample. Each test builds
 * fresh bitmaps, so nothing is shared between cases.
 */
using System.Linq;
using SOLRIZO.UI.DX11;
using Xunit;
using static SOLRIZO.UI.SignalAnalyzer;

namespace SOLRIZO.UI.Tests
{
    // The pure parts of AudioPlotterBitmap's drawing: placing samples, fade, blur, palette,
    // pseudo-3D shift, and the level the scale settings pick.
    public class ChartBitmapTests
    {
        /// <summary>
        /// Four bytes per pixel, row by row, with channel 3 holding the intensity. For example,
        /// (2,1) on an 8-wide bitmap starts at (1·8+2)·4 = 40.
        /// </summary>
        static int At(FastBitmap b, int x, int y, int channel) => b.pixelBuffer[(y * b.PixelWidth + x) * 4 + channel];

        [Fact]
        public void Samples_AddLightAtTheirPixelAndColumnsFadeDownwards()
        {
            var b = BitmapFactory.New(8, 6);
            FastBitmap.HueToBgr(120, out byte blue, out byte green, out byte red);
            b.AddPixel(2, 1, blue, green, red, 0.5);
            // Adding at 0.5 and then 1 saturates the pixel at 255 rather than wrapping.
            b.AddPixel(2, 1, blue, green, red, 1);
            // x = 9 lies outside the 8-wide bitmap and is dropped; the intensity total stays at
            // the single lit pixel's 255.
            b.AddPixel(9, 1, 255, 255, 255, 1);

            Assert.Equal(new[] { 0, 255, 0, 255 }, new[] { At(b, 2, 1, 0), At(b, 2, 1, 1), At(b, 2, 1, 2), At(b, 2, 1, 3) });
            Assert.Equal(255, b.pixelBuffer.Where((v, i) => i % 4 == 3).Sum(v => v));

            var c = BitmapFactory.New(3, 5);
            // The rows above the start stay dark, the start row is full red, and each lower row is
            // dimmer.
            c.DrawGradient(1, 1, 5, 0, 0, 255, 1);
            Assert.Equal(0, At(c, 1, 0, 2));
            Assert.Equal(255, At(c, 1, 1, 2));
            Assert.True(At(c, 1, 2, 2) > At(c, 1, 3, 2) && At(c, 1, 3, 2) > At(c, 1, 4, 2));
        }

        [Fact]
        public void Phosphor_FadesBlursShiftsAndColours()
        {
            var b = BitmapFactory.New(5, 5);
            b.AddPixel(2, 2, 200, 200, 200, 1);
            // Fade scales intensity: 200 · 0.5 = 100.
            b.Fade(0.5);
            Assert.Equal(100, At(b, 2, 2, 3));

            // The 100 spreads to 20 at the centre and at the pixel above, with nothing on the
            // diagonal, which fits a five-way split.
            b.Blur();
            Assert.Equal(20, At(b, 2, 2, 3));
            Assert.Equal(20, At(b, 2, 1, 3));
            Assert.Equal(0, At(b, 1, 1, 3));

            // Shift(1, -1) moves everything one right and one up: (2,2) goes to (3,1), and (2,1)
            // to (3,0).
            b.Shift(1, -1);
            Assert.Equal(20, At(b, 3, 1, 3));
            Assert.Equal(20, At(b, 3, 0, 3));

            var heat = BitmapFactory.New(2, 1);
            heat.AddPixel(0, 0, 255, 255, 255, 1);
            var view = BitmapFactory.New(2, 1);
            // Full intensity maps through HeatPalette to all bytes 255, and zero intensity leaves
            // the target pixel all zero.
            heat.Colorize(view, FastBitmap.HeatPalette);
            Assert.Equal(new byte[] { 255, 255, 255, 255, 0, 0, 0, 0 }, view.pixelBuffer);
        }

        [Fact]
        public void Level_FollowsDetectorNormAndOffset()
        {
            // With default settings the level is 10·log10(MaxPower) = 0 dB. RMS uses SumPower/Bins
            // = 0.1, giving -10 dB. PSD divides again by BinWidth 10, giving 0.01 or -20 dB. Noise
            // norm subtracts 10·log10(ENBW) and the offset adds 3 dB.
            var s = new ViewSample { MaxPower = 1, SumPower = 0.4, Bins = 4, BinWidth = 10, ENBW = 1.5 };
            var scale = new ScaleInfoData();

            Assert.Equal(0, scale.Level(s), 9);
            scale.MagDetector.Value = ScaleInfoData.MagDetectorEnum.RMS;
            Assert.Equal(-10, scale.Level(s), 9);
            scale.MagDetector.Value = ScaleInfoData.MagDetectorEnum.PSD;
            Assert.Equal(-20, scale.Level(s), 9);
            scale.MagNorm.Value = ScaleInfoData.MagNormEnum.Noise;
            scale.dB_Offset = 3;
            Assert.Equal(-20 - 10 * System.Math.Log10(1.5) + 3, scale.Level(s), 9);
        }
    }
}
