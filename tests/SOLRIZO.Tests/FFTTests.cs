/*
 * Tests check window shapes and their compensation figures, the window table, the MKL and MathNet
 * forward transforms, spectral averaging, scalloping correction, and spectral math between two
 * results. Each test builds its own objects, so no state is shared between tests.
 */
using System;
using System.Linq;
using SOLRIZO.FFT;
using SOLRIZO.FFT.MKLWrapper;
using Xunit;

namespace SOLRIZO.Tests
{
    public class FFTTests
    {
        /// <summary>
        /// Sample i is amplitude·sin(2π·bin·i/n). A whole-number bin gives exactly that many
        /// periods in n samples, so the tone lands on one FFT bin; 100.3 puts it between bins 100
        /// and 101.
        /// </summary>
        private static double[] Sine(double bin, int n, double amplitude)
        {
            return Enumerable.Range(0, n).Select(i => amplitude * Math.Sin(2 * Math.PI * bin * i / n)).ToArray();
        }

        [Theory]
        [InlineData(WindowType.Hann, 1.0, 0.0)]
        [InlineData(WindowType.Bartlett, 1.0, 0.0)]
        [InlineData(WindowType.BlackmanHarris, 1.0, 6e-5)]
        [InlineData(WindowType.BlackmanHarris7, 1.0, 0.0)]
        [InlineData(WindowType.Kaiser20, 1.0, 0.011479934537958652)]
        [InlineData(WindowType.KaiserBessel75, 1.0, 7.079745292809081e-10)]
        [InlineData(WindowType.FlatTop_HighPerformance, 4.174947301, -0.0166007569)]
        [InlineData(WindowType.HFT_N70, 4.16344, -0.01646)]
        public void GetWindow_GivesEachFamilysCentreAndEnds(WindowType type, double centre, double end)
        {
            var w = new FFT.FFT().GetWindow(type);
            // An odd width of 1025 puts the centre at index 512 and the ends at 0 and 1024.
            w.Width = 1025;
            w.Precompute();
            double[] c = w.CopyToArray();

            Assert.Equal(centre, c[512], 4);
            Assert.Equal(end, c[0], 4);
            // The two ends must match, so the window is symmetric.
            Assert.Equal(c[0], c[1024], 10);
            // Writing into the returned array leaves the window unchanged, so CopyToArray hands
            // back a copy.
            c[0] = 99;
            Assert.NotEqual(99, w.CopyToArray()[0]);
        }

        [Fact]
        public void WindowCompensation_GivesHannFigures()
        {
            var w = new FFT.FFT().GetWindow(WindowType.Hann);
            w.Width = 4096;
            var comp = new WindowCompensation(WindowType.Hann, w.CopyToArray());

            // For Hann the mean window value is 0.5, so amplitude is corrected by 2. The power
            // correction is 1.633, and 20·log10(1.633) ≈ 4.26 dB. The noise bandwidth is 1.5 bins.
            Assert.Equal(2.0, comp.Amplitude, 2);
            Assert.Equal(1.633, comp.Power, 2);
            Assert.Equal(4.26, comp.PowerDB, 2);
            Assert.Equal(1.5, comp.Noise, 2);
        }

        [Fact]
        public void WinTypes_ListsEveryWindowOnceByItsDisplayText()
        {
            var table = new FFT.FFT().WinTypes(1024);

            // One enum value is left out of the table. The others are keyed by display text, so
            // HFT_N70 is found as "HFT70".
            Assert.Equal(Enum.GetValues(typeof(WindowType)).Length - 1, table.Count);
            Assert.Equal(1.5, table["Hann"].Noise, 2);
            Assert.True(table["HFT70"].Amplitude > 0);
        }

        [Fact]
        public void FFTMKLF_GivesSineLevelAtItsBin()
        {
            var fft = new FFTMKLF();

            // 4096 samples give 2048 bins, each 48000/4096 = 11.71875 Hz wide. After Hann
            // compensation, a 0.5 amplitude sine reads as power 0.25 at bin 100, and as complex
            // magnitude 0.5.
            FFTResult power = fft.ForwardR2C_AVG(48000, Sine(100, 4096, 0.5), WindowType.Hann, 0, false);
            FFTResult complex = fft.ForwardR2C_AVG(48000, Sine(100, 4096, 0.5), WindowType.Hann, 0, false, ResultType.Complex);

            Assert.Equal(ResultType.Power, power.ResultType);
            Assert.Equal(2048, power.Power.Length);
            Assert.Equal(100, Array.IndexOf(power.Power, power.Power.Max()));
            Assert.Equal(0.25, power.Power[100], 6);
            Assert.Equal(48000.0 / 4096, power.BinWidth, 9);
            Assert.Equal(1.5, power.Compensation.Noise, 2);
            Assert.Equal(0.5, Math.Sqrt(complex.RE[100] * complex.RE[100] + complex.IM[100] * complex.IM[100]), 6);
        }

        [Fact]
        public void FFTMKLF_WithNoWindow_StillGivesCompensation()
        {
            // Even with no window, a compensation is attached. A unit sine reads as power 1.0 at
            // bin 64.
            var result = new FFTMKLF().ForwardR2C_AVG(48000, Sine(64, 1024, 1), WindowType.None, 0, false);

            Assert.NotNull(result.Compensation);
            Assert.Equal(1.0, result.Power[64], 6);
        }

        [Fact]
        public void FFTMathNet_PutsSineAtItsBin()
        {
            // 1024 samples give 512 bins. Hann leakage at bin 200, 150 bins from the tone, stays
            // below 1e-6.
            var result = new FFTMathNet().ForwardR2C(48000, Sine(50, 1024, 1), WindowType.Hann, ResultType.Power);

            Assert.Equal(512, result.Power.Length);
            Assert.Equal(50, Array.IndexOf(result.Power, result.Power.Max()));
            Assert.True(result.Power[200] < 1e-6);
        }

        [Fact]
        public void FFTAverage_AveragesAndFollowsDepthChanges()
        {
            var avg = new FFT.FFT.FFTAverage();
            // Each frame is a two-bin power result holding the value v.
            FFTResult Frame(double v) => new FFTResult(new[] { v, v }, 0, 0, 48000, null);

            var off = Frame(3);
            // A depth of 0 leaves the frame as it is.
            avg.Average(off, 0);
            Assert.Equal(3, off.Power[0]);

            var a = Frame(1);
            avg.Average(a, 4);
            var b = Frame(3);
            avg.Average(b, 4);
            // At depth 4, frames 1 then 3 average to 2, the mean of the frames seen so far.
            Assert.Equal(2, b.Power[0], 9);

            var steady = new FFT.FFT.FFTAverage();
            for (int i = 0; i < 10; i++) steady.Average(Frame(1), 10);
            var lowered = Frame(1);
            // After ten frames at depth 10, dropping the depth to 4 still gives 1 for a constant
            // input.
            steady.Average(lowered, 4);
            Assert.Equal(1, lowered.Power[0], 9);
        }

        [Fact]
        public void ScallopingCorrection_RecoversToneBetweenBins()
        {
            var correction = new FFT.FFT.ScallopingCompensation().ComputeCorrection(WindowType.Hann);
            var r = new FFTMKLF().ForwardR2C_AVG(48000, Sine(100.3, 4096, 1), WindowType.Hann, 0, false);

            // The three bins around the peak of a tone at bin 100.3 give offset 0.3 and a
            // corrected power of 1. FixF gives 100.3·11.71875 ≈ 1175.4 Hz, compared at zero
            // decimals.
            var cd = correction.Correct(r.Power[99], r.Power[100], r.Power[101]);

            Assert.Equal(0.3, cd.FrequencyOffset, 2);
            Assert.Equal(1.0, cd.FixPower(r.Power[100]), 2);
            Assert.Equal(100.3 * 48000 / 4096, cd.FixF(100, 4096, 48000), 0);
        }

        [Fact]
        public void FFTResultMath_DividesAndMergesChannels()
        {
            // Each result holds four equal complex bins.
            FFTResult C(double re, double im) => new FFTResult(new[] { re, re, re, re }, new[] { im, im, im, im }, 0, 0, 48000, null);

            // SpecDivAB: 4 / 2i = -2i, so RE 0 and IM -2. SpecDivBA: 2i / 4 = 0.5i.
            var lr = FFTResult.Math(C(4, 0), C(0, 2), FFTResult.MathOperations.SpecDivAB, true, FFTResult.MergeMode.LRL, 0, 0);
            Assert.Equal(0, lr.RE[0], 9);
            Assert.Equal(-2, lr.IM[0], 9);
            var rl = FFTResult.Math(C(4, 0), C(0, 2), FFTResult.MathOperations.SpecDivBA, true, FFTResult.MergeMode.LRL, 0, 0);
            Assert.Equal(0.5, rl.IM[0], 9);

            var sum = FFTResult.Math(C(1, 0), C(2, 0), FFTResult.MathOperations.SpecAdd, false, FFTResult.MergeMode.LRL, 0, 0);
            // With the flag false, the result is 5 = 1² + 2², the sum of the two powers, not the
            // power 9 of the complex sum.
            Assert.Equal(5, sum.Power[0], 9);

            var merged = FFTResult.Math(C(1, 0), C(2, 0), FFTResult.MathOperations.SpecMerge, true, FFTResult.MergeMode.LRL, 2, 2);
            // Merging with 2 and 2 takes bins 1 and 2 from the second result and keeps the rest
            // from the first.
            Assert.Equal(new[] { 1.0, 2, 2, 1 }, merged.RE);

            var louder = new FFTResult(new[] { 1.0, 5, 1, 5 }, 0, 0, 48000, null);
            var max = FFTResult.Math(louder, new FFTResult(new[] { 3.0, 3, 3, 3 }, 0, 0, 48000, null), FFTResult.MathOperations.SpecMerge, false, FFTResult.MergeMode.Maximize, 0, 0);
            // Maximize keeps the larger power in each bin: max(1,3)=3 and max(5,3)=5.
            Assert.Equal(new[] { 3.0, 5, 3, 5 }, max.Power);
        }
    }
}
