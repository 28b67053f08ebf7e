/*
 * Tests ViewSpan's measurement modes and Display averaging on made-up spectra. Tones windows and
 * transforms sines placed on exact bins, Floor builds a flat -100 dB power spectrum with chosen
 * lines, and Analyze turns a result into a 512-pixel view in the chosen mode. The random generator
 * has a fixed seed, so every run sees the same data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SOLRIZO.FFT;
using SOLRIZO.FFT.MKLWrapper;
using Xunit;
using static SOLRIZO.UI.SignalAnalyzer;

namespace SOLRIZO.UI.Tests
{
    public class SignalAnalyzerTests
    {
        const double Fs = 48000;
        const int N = 4096;
        /// <summary>
        /// 48000 / 4096 = 11.71875 Hz, so bin k lies at k·BW Hz.
        /// </summary>
        const double BW = Fs / N;

        // A Hann-windowed spectrum of sines on bins (bin, dB re full scale) over a faint noise.
        static FFTResult Tones(params (int bin, double db)[] tones)
        {
            // Seed 1 makes the noise repeatable. Its amplitude is at most 5e-8, far below the
            // weakest -80 dB tone.
            var rnd = new Random(1);
            var wave = Enumerable.Range(0, N).Select(i => 1e-7 * (rnd.NextDouble() - 0.5)
                + tones.Sum(t => Math.Pow(10, t.db / 20) * Math.Sin(2 * Math.PI * t.bin * i / N))).ToArray();
            return new FFTMKLF().ForwardR2C_AVG(Fs, wave, WindowType.Hann, 0, false);
        }

        // A power spectrum at -100 dB a bin with the given bins set (power, not dB).
        static FFTResult Floor(params (int bin, double power)[] lines)
        {
            // 1e-10 power is -100 dB in every bin.
            var p = Enumerable.Repeat(1e-10, N / 2).ToArray();
            foreach (var l in lines) p[l.bin] = l.power;
            return new FFTResult(p, 0, 0, Fs, new WindowCompensation());
        }

        // 4 bins a pixel over 512 pixels, as a linear view.
        static ViewSpan Analyze(FFTResult r, SignalAnalyzerMode mode, Dictionary<string, Marker> markers = null)
        {
            var s = new MeasurementSettings(true);
            s.AnalyzerMode.Value = mode;
            // Bin i goes to pixel i/4: bins 0–3 go to pixel 0 and bin 2047 to pixel 511.
            int[] x = Enumerable.Range(0, N / 2).Select(i => i / 4).ToArray();
            return new ViewSpan(r, 1, x, 512, markers ?? new Dictionary<string, Marker>(), 0, s);
        }

        [Fact]
        public void Thd_MeasuresCarrierCheckedHarmonicsAndUserMarker()
        {
            // M1 is centred on the H2 tone at bin 170 and is 100 wide.
            var markers = new Dictionary<string, Marker> { ["M1"] = Marker.Center(Marker.MarkerCategory.Marker, "M1", "2k", 170 * BW, 100) };
            // The carrier sits at bin 85 (≈996.1 Hz), with H2 at 170 and H3 at 255.
            var v = Analyze(Tones((85, 0), (170, -60), (255, -80)), SignalAnalyzerMode.THD, markers);

            Assert.Equal(85 * BW, v.Harmonics["C1"].CenterF);
            Assert.Equal(0, v.Harmonics["C1"].Data.MaxDB, 2);
            Assert.Equal(-60, v.Harmonics["H2"].Data.MaxDB, 2);
            Assert.Equal(-80, v.Harmonics["H3"].Data.MaxDB, 1);
            // H4 at bin 340 holds only the noise.
            Assert.True(v.Harmonics["H4"].Data.MaxDB < -120);
            Assert.Equal(new[] { "C1", "H2", "H3", "H4", "H5", "H6", "H7", "H8", "H9" }, v.Harmonics.Keys);
            Assert.Equal(-60, v.Markers["M1"].Data.MaxDB, 2);
        }

        [Fact]
        public void OverlappingMarkers_CountEachBinOnceAndKeepTheirMinimum()
        {
            // The spans meet at bin 100. M2 counts 10 bins, so the shared bin is counted only
            // once.
            var markers = new Dictionary<string, Marker>
            {
                ["M1"] = Marker.Span(Marker.MarkerCategory.Marker, "M1", "", 90 * BW, 100 * BW),
                ["M2"] = Marker.Span(Marker.MarkerCategory.Marker, "M2", "", 100 * BW, 110 * BW)
            };
            var m2 = Analyze(Floor((105, 1e-6)), SignalAnalyzerMode.Off, markers).Markers["M2"].Data;

            Assert.Equal(10, m2.Bins);
            Assert.Equal(1e-10, m2.MinPower);
            Assert.Equal(1e-6, m2.MaxPower);
        }

        [Fact]
        public void Imd_FindsBothCarriersAndTheirProducts()
        {
            // Carriers sit at bins 34 and 597. Second-order products lie at 597 ± 34 = 563 and
            // 631, and third-order ones at 597 ± 68 = 529 and 665.
            var v = Analyze(Tones((34, 0), (597, -12), (563, -60), (631, -60), (529, -80), (665, -80)), SignalAnalyzerMode.IMD);
            // Matches on exact centre frequency; Single throws if zero or several markers match.
            Marker At(int bin) => v.Harmonics.Values.Single(m => m.CenterF == bin * BW);

            Assert.Equal(0, v.Harmonics["C1"].Data.MaxDB, 2);
            Assert.Equal(597 * BW, v.Harmonics["C2"].CenterF);
            Assert.Equal(-12, v.Harmonics["C2"].Data.MaxDB, 2);
            foreach (int bin in new[] { 563, 631 })
            {
                Assert.StartsWith("H2_", At(bin).Name);
                Assert.Equal(-60, At(bin).Data.MaxDB, 2);
            }
            Assert.StartsWith("H3_", At(665).Name);
            Assert.Equal(-80, At(529).Data.MaxDB, 1);
        }

        [Fact]
        public void MultiTone_GivesOnlyTheCarriersInFrequencyOrder()
        {
            // The tones are given out of order, and the result is numbered by rising frequency.
            var v = Analyze(Tones((1600, -40), (50, 0), (200, -10), (400, -20), (800, -30)), SignalAnalyzerMode.MultiTone);

            Assert.Equal(new[] { "C1", "C2", "C3", "C4", "C5" }, v.Harmonics.Keys);
            Assert.Equal(new[] { 50 * BW, 200 * BW, 400 * BW, 800 * BW, 1600 * BW }, v.Harmonics.Values.Select(m => m.CenterF));
            Assert.Equal(new[] { 0.0, -10, -20, -30, -40 }, v.Harmonics.Values.Select(m => Math.Round(m.Data.MaxDB, 2)));
        }

        [Fact]
        public void Noise_IntegratesEachDecadeBandOnce()
        {
            var v = Analyze(Floor(), SignalAnalyzerMode.Noise);

            // The decade bands together take all 2048 bins exactly once.
            Assert.Equal(new[] { "H0", "H3", "H4", "H5", "H6" }, v.Harmonics.Keys);
            Assert.Equal(N / 2, v.Harmonics.Values.Sum(m => m.Data.Bins));
            var band = v.Harmonics["H5"];
            Assert.Equal(1000, band.StartF);
            Assert.Equal(10000, band.StopF);
            // 9000 Hz / 11.71875 = 768 bins, each adding 1e-10 to SumPower.
            Assert.Equal(9000 / BW, band.Data.Bins, 0);
            Assert.Equal(1e-10 * band.Data.Bins, band.Data.SumPower, 15);
            // The top band ends at Fs/2.
            Assert.Equal(24000, v.Harmonics["H6"].StopF);
        }

        [Fact]
        public void PhaseNoise_MeasuresBandsAtOffsetsFromTheCarrier()
        {
            // A 0 dB carrier at bin 300 and a -60 dB spur at bin 385 sit on the -100 dB floor.
            var v = Analyze(Floor((300, 1), (385, 1e-6)), SignalAnalyzerMode.PhaseNoise);

            // The offset is in bins, and the carrier itself is reported at 0 Hz.
            Assert.Equal(300, v.FFTFreqOffset);
            Assert.Equal(0, v.Harmonics["C1"].Data.Frequency);
            var band = v.Harmonics["H5"];
            // Drawn where the trace shows the offset: bin 385 - 300 at 4 bins a pixel.
            Assert.Equal(85 / 4, band.Data.XPos);
            Assert.Equal(0, v.Harmonics["C1"].Data.XPos);
            Assert.Equal(950, band.StartF, 9);
            Assert.Equal(1050, band.StopF, 9);
            Assert.Equal(-60, band.Data.MaxDB, 6);
            // The spur's offset of 85 bins is 85·11.72 ≈ 996 Hz, inside the 950–1050 Hz band.
            Assert.Equal(85 * BW, band.Data.MaxFrequency, 9);
            Assert.Equal(-100, v.Harmonics["H4"].Data.MaxDB, 6);
            Assert.Equal(-100, v.Harmonics["H6"].Data.MaxDB, 6);
        }

        [Fact]
        public void CalcNoiseFloor_FlagsSpursAndGivesEveryPixelAndMarkerTheFloor()
        {
            // The single line at bin 1000 falls on pixel 1000/4 = 250.
            var v = Analyze(Floor((1000, 1)), SignalAnalyzerMode.THD);

            ViewSpan.CalcNoiseFloor(ref v, 3);

            Assert.Equal(Marker.MarkerCategory.Spurs, v.Span[250].Category);
            Assert.Equal(Marker.MarkerCategory.Noise, v.Span[100].Category);
            // Every pixel and marker gets a floor of about -100 dB, within 0.2, in spite of the
            // spur.
            Assert.All(v.Span, s => Assert.Equal(-100, s.NoiseFloorMaxDB, 0.2));
            Assert.Equal(-100, v.Harmonics["C1"].Data.NoiseFloorMaxDB, 0.2);
        }

        [Fact]
        public void DisplayInsert_AveragesFramesUpToDepth()
        {
            var markers = new Dictionary<string, Marker> { ["M1"] = Marker.Center(Marker.MarkerCategory.Marker, "M1", "1k", 1000, 100) };
            var d = new Display();
            var second = Floor();
            second.Power = second.Power.Select(p => 3 * p).ToArray();
            var third = Floor();
            third.Power = third.Power.Select(p => 5 * p).ToArray();

            // The frames hold 1, 3 and 5 times the floor. At depth 2 only the last two count:
            // (3+5)/2 = 4, giving 10·log10(4e-10).
            d.Insert(Analyze(Floor(), SignalAnalyzerMode.Off, markers), 2);
            d.Insert(Analyze(second, SignalAnalyzerMode.Off, markers), 2);
            d.Insert(Analyze(third, SignalAnalyzerMode.Off, markers), 2);

            Assert.Equal(2, d.Current.AveragesCount);
            Assert.Equal(Fs, d.Current.Fs);
            Assert.All(d.Current.Span, s => Assert.Equal(10 * Math.Log10(4e-10), s.RMSDB, 9));
            Assert.Equal(10 * Math.Log10(4e-10), d.Current.Markers["M1"].Data.RMSDB, 9);

            var single = Analyze(second, SignalAnalyzerMode.Off, markers);
            // At depth 1 the frame is stored as it is, with no averaging or copy.
            d.Insert(single, 1);
            Assert.Same(single, d.Current);
            Assert.Same(second.Power, d.Current.Power);
        }

        [Fact]
        public void ViewSpan_GroupsEveryBinOnceIntoEveryPixel()
        {
            var v = Analyze(Floor(), SignalAnalyzerMode.Off);

            Assert.Equal(512, v.Span.Length);
            Assert.All(v.Span, s => Assert.Equal(4, s.Bins));
            Assert.Equal(1e-10, v.Span[0].MinPower);
            // The last pixel reports 2048·BW = 24000 Hz, which is Fs/2.
            Assert.Equal(2048 * BW, v.Span[511].Frequency);
        }
    }
}
