/*
 * Tests, written with xUnit, for the SOLRIZO DSP tools. They cover the filter registry and the
 * biquad designs, both streaming and at a single frequency, plus FIR filters, arithmetic and XML
 * storage of transfer functions, filter fitting, import and processing of measured responses,
 * impulse operations, miniDSP and APO device files, and small utilities. The helpers P, Db and
 * Temp are shared by all tests: P builds filter settings, Db turns a complex response into
 * decibels, and Temp writes text to a file that the loaders then read by path. Each test builds
 * its own objects, so the tests share no state beyond the files Temp writes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Xml.Linq;
using System.Xml.Serialization;
using SOLRIZO.Tools;
using SOLRIZO.Tools.Filters;
using SOLRIZO.Tools.Filters.Devices;
using Xunit;
using static SOLRIZO.Tools.Filters.DigiBiquadFilters;

namespace SOLRIZO.Tests
{
    public class DSPToolsTests
    {
        /// <summary>
        /// F is the frequency in Hz, dB the gain and Q the quality factor. Tests that ignore
        /// frequency, such as those for gain or invert, still pass a value.
        /// </summary>
        private static FilterParam P(double f, double dB, double q) => new FilterParam { F = f, dB = dB, Q = q };

        /// <summary>
        /// A magnitude of exactly 0 gives negative infinity, because Math.Log10(0) is -Infinity.
        /// The MuteFunction row expects that result.
        /// </summary>
        private static double Db(Complex c) => 20 * Math.Log10(c.Magnitude);

        /// <summary>
        /// The GUID name gives each call its own file, so no two tests write to the same path.
        /// </summary>
        private static string Temp(string text)
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// Each row designs the named filter at 1000 Hz and 48 kHz, then probes one frequency. A
        /// second-order low or high pass with Q 0.5 sits at -6.02 dB at its cutoff, which is
        /// 20*log10(0.5). The 24 dB/octave forms use two such sections, so they sit at -12.04 dB. A
        /// -6 dB shelf is halfway, at -3 dB, at its corner. The skew filters are probed at the far
        /// end, where they expect 0 dB.
        /// </summary>
        [Theory]
        [InlineData("InvertFunction", 0, 0.7, 1000, 0)]
        [InlineData("MuteFunction", 0, 0.7, 1000, double.NegativeInfinity)]
        [InlineData("GainFunction", -6, 0.7, 5000, -6)]
        [InlineData("PassThruFunction", 0, 0.7, 5000, 0)]
        [InlineData("BandPassFunction", 0, 2, 1000, 0)]
        [InlineData("BandPassSteepFunction", 0, 2, 1000, 6.0206)]
        [InlineData("LowPass12Function", 0, 0.5, 1000, -6.0206)]
        [InlineData("HighPass12Function", 0, 0.5, 1000, -6.0206)]
        [InlineData("LowPass24Function", 0, 0.5, 1000, -12.0412)]
        [InlineData("HighPass24Function", 0, 0.5, 1000, -12.0412)]
        [InlineData("PEQFunction", -6, 2, 1000, -6)]
        [InlineData("LowShelfFunction", -6, 0.7, 1000, -3)]
        [InlineData("HighShelfFunction", -6, 0.7, 1000, -3)]
        [InlineData("LowSkewFunction", -6, 0.7, 20000, 0)]
        [InlineData("HighSkewFunction", -6, 0.7, 20, 0)]
        public void RegisteredFilter_GivesItsLevelAtItsSettings(string name, double dB, double q, double probe, double expected)
        {
            IFilter f = GetFilter(name, P(1000, dB, q), 48000);

            // The check is to one decimal place, which is why -6.0206 and -6 both pass.
            Assert.Equal(expected, Db(f.Calculate(probe)), 1);
            // The single-frequency and array overloads of Calculate must agree exactly.
            Assert.Equal(f.Calculate(probe), f.Calculate(new[] { probe })[0]);
            Assert.Equal(name, f.Attributes.Name);
        }

        [Fact]
        public void Registry_FindsFiltersByNameDescriptionAndClass()
        {
            // 15 is the number of rows in the theory above, one for each registered filter.
            Assert.Equal(15, Filters.Count);
            // Registry lookups work by description here: "Notch" resolves to the PEQ design.
            Assert.IsType<PEQFunction>(GetFilterByDesc("Notch", P(1000, -3, 1), 48000));
            Assert.Equal("LowPass12Function", FilterMatchInfo(FilterClass.LowPass).Name);
            Assert.Equal(FilterClass.HighShelf, FilterInfo("Shelf High").Class);
            // Get() returns the biquad sections. The 24 dB/octave low pass has two of them, which
            // matches the -12 dB it shows at cutoff.
            Assert.Equal(2, GetFilter("LowPass24Function", P(1000, 0, 0.5), 48000).Get().Count);
            Assert.Equal(0, Db(Default.One.Calculate(1000)), 9);
            Assert.Equal(0, Default.Null.Calculate(1000).Magnitude);
        }

        [Fact]
        public void FastCalcAndImpulse_AgreeWithTheDesignedBiquad()
        {
            foreach (var f in new BaseDigiFilter[] { new BandPassFunction(P(1500, 0, 2), 48000), new BandPassSteepFunction(P(1500, 0, 2), 48000),
                new PEQFunction(P(1500, -4, 2), 48000), new LowShelfFunction(P(1500, 5, 0.7), 48000), new HighPass12Function(P(1500, 0, 0.7), 48000) })
            {
                // The last argument is the angular frequency 2*pi*1500/48000, about 0.196 rad a
                // sample. FastCalc works in double precision, so it is compared to the designed
                // decimal coefficients to 9 places.
                FilterBiquadFast fast = f.FastCalc(f.Parameters.dB, 1500, f.Parameters.Q, 2 * Math.PI * 1500 / 48000);
                Assert.Equal((double)f.Biquad.b0, fast.b0, 9);
                Assert.Equal((double)f.Biquad.b1, fast.b1, 9);
                Assert.Equal((double)f.Biquad.b2, fast.b2, 9);
                Assert.Equal((double)f.Biquad.a1, fast.a1, 9);
                Assert.Equal((double)f.Biquad.a2, fast.a2, 9);
            }

            var lp = new LowPass12Function(P(1000, 0, 0.7), 48000);
            Impulse imp = lp.Impulse();
            // This runs 90 samples of a unit impulse, 1 at n = 0 and 0 after, through the filter's
            // own state.
            double[] direct = Enumerable.Range(0, 90).Select(n => lp.ProcessSample(n == 0 ? 1 : 0)).ToArray();
            Assert.Equal(10, imp.origin);
            // Impulse() expects 10 leading samples before time zero, so output sample n lands at
            // index n + 10.
            Assert.All(Enumerable.Range(0, 90), n => Assert.Equal(direct[n], imp.impulse[n + 10], 12));
        }

        [Fact]
        public void Streaming_BiquadsAndFIR_FilterTheSignal()
        {
            var chain = new BiquadProcessor(new BaseDigiFilter[] { new GainFunction(P(0, -6, 0.7), 48000), new InvertFunction(P(0, 0, 0.7), 48000) });
            // A -6 dB gain followed by an inversion should turn every input of 1 into -10^(-6/20)
            // = -10^-0.3, about -0.501.
            Assert.All(chain.Process(new[] { 1.0, 1.0 }), y => Assert.Equal(-Math.Pow(10, -0.3), y, 12));

            var peq = new BiquadProcessor(new PEQFunction(P(1000, -6, 2), 48000));
            // At 48 kHz, 4800 samples of a 1000 Hz sine are 100 cycles. The first 2400 samples are
            // skipped so that the start-up transient is out of the peak.
            var sine = peq.Process(Enumerable.Range(0, 4800).Select(n => Math.Sin(2 * Math.PI * 1000 * n / 48000)));
            Assert.Equal(Math.Pow(10, -0.3), sine.Skip(2400).Max(), 3);

            var designed = new PEQFunction(P(1000, -6, 2), 48000);
            var dec = new PEQFunction(P(1000, -6, 2), 48000);
            var b = designed.Biquad;
            // Every coefficient is doubled, including a0 = 2. The response and the output still
            // match the PEQ, so GenericBiquadFunction is expected to divide through by a0.
            var generic = new GenericBiquadFunction(new FilterBiquad { b0 = 2 * b.b0, b1 = 2 * b.b1, b2 = 2 * b.b2, a0 = 2, a1 = 2 * b.a1, a2 = 2 * b.a2 }, 48000);
            Assert.Equal(-6, Db(generic.Calculate(1000)), 9);
            for (int n = 0; n < 5; n++)
            {
                double expected = designed.ProcessSample(n == 0 ? 1 : 0);
                Assert.Equal(expected, generic.ProcessSample(n == 0 ? 1 : 0), 12);
                // The decimal path, ProcessSampleDec, must give the same impulse response as the
                // double path to 12 places.
                Assert.Equal(expected, (double)dec.ProcessSampleDec(n == 0 ? 1 : 0), 12);
            }

            var fir = new FIRFilter(48000, 1000, 0, 101, FIRFilter.FIRType.LowPass, 4);
            // Taps that sum to 1 mean a DC gain of 1. The band-pass and high-pass checks further
            // down expect a sum of 0, meaning no DC.
            Assert.Equal(1, fir.FIR.Sum(), 9);
            double[] step = fir.Convolver.Convolve(Enumerable.Repeat(1.0, 200).ToArray());
            Assert.Equal(0, step[0]);
            // A step of 200 ones should start at 0 and settle at 1 by the last sample.
            Assert.Equal(1, step[199], 6);
            // An alternating +1/-1 input is the Nyquist frequency, 24 kHz. Past sample 150 it must
            // be damped below 0.01.
            Assert.InRange(fir.Convolver.Convolve(Enumerable.Range(0, 200).Select(n => n % 2 == 0 ? 1.0 : -1.0)).Skip(150).Max(x => Math.Abs(x)), 0, 0.01);
            Assert.Equal(0, new FIRFilter(48000, 500, 2000, 101, FIRFilter.FIRType.BandPass, 4).FIR.Sum(), 9);
            Assert.Equal(0, new FIRFilter(48000, 1000, 0, 101, FIRFilter.FIRType.HighPass, 4).FIR.Sum(), 9);
        }

        [Fact]
        public void TransferFunction_CombinesUnwrapsAndStoresInAnyCulture()
        {
            // Linear(0, 20000, 100) yields 101 points 200 Hz apart, so index 5 is 1000 Hz, the PEQ
            // centre.
            double[] f = Sequences.Linear(0, 20000, 100);
            var peq = new TransferFunction(new PEQFunction(P(1000, -6, 2), 48000), f);

            // Products add in dB: -6 + -6 = -12. A quotient cancels to 0 dB everywhere. A factor
            // of 2 adds 20*log10(2), about 6.02 dB.
            Assert.Equal(-12, (peq * peq).Magnitude[5], 9);
            Assert.All((peq / peq).Magnitude, m => Assert.Equal(0, m, 9));
            Assert.Equal(-6 + 20 * Math.Log10(2), (2.0 * peq).Magnitude[5], 9);
            Assert.Equal(0, (peq - peq).Amplitude.Max(), 12);

            // This is a pure 1 ms delay. At 20000 Hz the unwrapped phase is -360 * 20000 * 0.001 =
            // -7200 degrees, so Phase must not wrap into -180..180.
            var delay = new TransferFunction(Sequences.Linear(0, 20000, 1000).Select(x => Complex.FromPolarCoordinates(1, -2 * Math.PI * x * 0.001)).ToArray());
            Assert.Equal(-7200, delay.Phase.Last(), 6);

            var serializer = new XmlSerializer(typeof(TransferFunction));
            var text = new StringWriter();
            serializer.Serialize(text, peq);
            var culture = CultureInfo.CurrentCulture;
            var comma = (CultureInfo)CultureInfo.InvariantCulture.Clone();
            comma.NumberFormat.NumberDecimalSeparator = ",";
            comma.NumberFormat.NumberGroupSeparator = ".";
            try
            {
                // A culture with a comma decimal separator is set while reading. The stored XML
                // must read back to the same Response whatever the current culture is. The finally
                // block restores the original culture for the other tests.
                CultureInfo.CurrentCulture = comma;
                var back = (TransferFunction)serializer.Deserialize(new StringReader(text.ToString()));
                Assert.Equal(peq.Response, back.Response);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void DSPMatch_IdentifiesABiquadAndFitsATransferFunction()
        {
            // FindMatch returns a pair, and Item2 is the match. From the bare coefficients of a
            // 1234 Hz, -5 dB, Q 2.5 PEQ it should recover the class and settings within small
            // ranges.
            var found = new DSPMatch(48000).FindMatch(new PEQFunction(P(1234, -5, 2.5), 48000).Biquad).Item2;
            Assert.Equal(FilterClass.PEQ, found.FilterType);
            Assert.InRange(found.F, 1220, 1250);
            Assert.InRange(found.dB, -5.1, -4.9);
            Assert.InRange(found.Q, 2.4, 2.6);
            Assert.Equal(-5, Db(found.Filter.Calculate(1234)), 1);

            // Log(30, 18000, 20) gives 21 points spaced evenly in log frequency, in the same way
            // that Log(10, 1000, 2) gives 10, 100, 1000.
            double[] F = Sequences.Log(30, 18000, 20);
            var target = new TransferFunction(new PEQFunction(P(2000, -4, 1.5), 96000), F);
            var fit = new DSPMatch(96000).FindMatch(target, FilterClass.PEQ, F).Item2;
            Assert.InRange(fit.F, 1900, 2100);
            Assert.InRange(fit.dB, -4.5, -3.5);
            Assert.InRange(fit.Q, 1.3, 1.7);

            // The target is designed at 48 kHz, with 12 kHz at a quarter of the sample rate. The
            // fitted BiquadSlow coefficients, run through a generic biquad, should still give -4
            // dB at 12 kHz when rounded to whole dB.
            var high = new DSPMatch(48000).FindMatch(new TransferFunction(new PEQFunction(P(12000, -4, 1.5), 48000), F), FilterClass.PEQ, F).Item2;
            Assert.Equal(-4, Db(new GenericBiquadFunction(high.BiquadSlow, 48000).Calculate(12000)), 0);
        }

        [Fact]
        public void ResponseIO_ImportsAndProcessesAMeasuredResponse()
        {
            var design = new PEQFunction(P(1000, -6, 1), 40000);
            double[] F = Sequences.Log(10, 20000, 400);
            // The file is a header line, "Freq\tdB", then 401 tab-separated lines of frequency and
            // level. The numbers are written in the invariant culture, and the file has no phase
            // column.
            string path = Temp("Freq\tdB\n" + string.Join("\n", F.Select(x => string.Format(CultureInfo.InvariantCulture, "{0}\t{1}", x, Db(design.Calculate(x))))));

            FrequencyResponse fr = ResponseIO.Import(path);
            Assert.Equal(F.Length, fr.Frequency.Length);
            Assert.True(fr.HasFR);
            Assert.False(fr.HasPhase);

            // HilbertPhase should rebuild the phase from the level alone. The check compares it,
            // to whole degrees, with the phase of the designed PEQ at the first frequency above
            // 700 Hz.
            FrequencyResponse mp = ResponseIO.HilbertPhase(fr);
            int i = Array.FindIndex(F, x => x > 700);
            Assert.Equal(design.Calculate(F[i]).Phase * 180 / Math.PI, mp.Phase[i], 0);

            FrequencyResponse smooth = ResponseIO.Smooth(mp, 12, ResponseIO.SmoothType.MagComplex);
            // Smoothing resamples the response onto 50001 frequencies, whatever the input had.
            Assert.Equal(50001, smooth.Frequency.Length);
            Assert.InRange(20 * Math.Log10(ResponseIO.Interpolate(new[] { 1000.0 }, smooth.Frequency, smooth.Amplitude)[0]), -6, -4);

            FrequencyResponse moved = ResponseIO.Offset(mp, 3, 100, true);
            FrequencyResponse simple = ResponseIO.Simplify(moved, new[] { 343.0, 1000.0 });
            // The PEQ is -6 dB at 1000 Hz. After Offset by 3 the test expects -3 dB there, and at
            // 343 Hz a phase of +36 + 180 degrees from the unmoved one.
            Assert.Equal(-3, simple.Magnitude[1], 1);
            Assert.Equal(ResponseIO.Simplify(mp, new[] { 343.0 }).Phase[0] + 36 + 180, simple.Phase[0], 6);

            // In five-column rows the third column is read as phase in degrees. The test expects
            // 45 and 90.
            FrequencyResponse five = ResponseIO.Import(Temp("100,-1,45,0,9\n200,-2,90,0,9\n"));
            Assert.True(five.HasPhase);
            Assert.Equal(new[] { 45.0, 90.0 }, five.Phase);

            // The real part of the result must give back the input exactly, to 9 places.
            Assert.Equal(new[] { 1.0, 2, 3, 4, 5 }, ResponseIO.MatlabHilbert(new[] { 1.0, 2, 3, 4, 5 }).Select(c => Math.Round(c.Real, 9)));
        }

        [Fact]
        public void Impulse_LoadsShapesAndInverts()
        {
            // The peak, 0.1 at index 2, is scaled to 1. The test expects three samples to be kept,
            // with the origin at the peak's index within them, which is 1.
            Impulse imp = Impulse.Load(Temp("0;0.0001\n1;0.05\n2;0.1\n3;-0.02\n4;0.01\n5;0.00001\n"), 0.001);
            Assert.Equal(new[] { 0.5, 1.0, -0.2 }, imp.impulse.Select(x => Math.Round(x, 9)));
            Assert.Equal(1, imp.origin);
            Assert.Equal(-1, imp.Multiply(-4).Normalize().impulse.Min(), 12);

            // Shift moves only the origin, from 1 to 4. Trim(0.1) then expects two samples and
            // moves the origin back to 1.
            Impulse shifted = imp.Shift(3);
            Assert.Equal(4, shifted.origin);
            Assert.Equal(new[] { 0.5, 1.0 }, shifted.Trim(0.1).impulse.Select(x => Math.Round(x, 9)));
            Assert.Equal(1, shifted.Trim(0.1).origin);

            // These are two unit pulses at indices 100 and 400 of a 1000-sample impulse, the
            // second at half height. The Gate calls expect 228 samples without a fade and 241 with
            // a fade of 0.1. The main pulse stays at index 100 with value 1.
            Impulse room = Impulse.Dirac(1000, 100) + Impulse.Dirac(1000, 400) * 0.5;
            Assert.Equal(228, room.Gate(1).impulse.Length);
            Impulse faded = room.Gate(1, 0.1);
            Assert.Equal(241, faded.impulse.Length);
            Assert.Equal(1, faded.impulse[100]);

            // The sum of an impulse is its gain at DC. The low pass keeps about 1, while the high
            // pass and the band pass keep about 0.
            Assert.InRange(Impulse.Dirac(200, 0).LowPass(4000).impulse.Sum(), 0.8, 1.2);
            Assert.InRange(Impulse.Dirac(200, 0).HighPass(4000).impulse.Sum(), -0.2, 0.2);
            Assert.InRange(Impulse.Dirac(200, 0).BandPass(1000, 5000).impulse.Sum(), -0.2, 0.2);

            var a = new Impulse { impulse = new[] { 1, 0.5, 0.25 } };
            var b = new Impulse { impulse = new[] { 2, -1, 0.0 } };
            // a * b convolves the two. c / b is expected to give a back in its first three
            // samples, and a.DeConvolve2(c) to give b.
            Impulse c = a * b;
            Assert.Equal(a.impulse, (c / b).impulse.Take(3).Select(x => Math.Round(x, 12)));
            Assert.Equal(b.impulse, a.DeConvolve2(c).impulse.Select(x => Math.Round(x, 9)));

            // This is 0.3 then 1, followed by 14 zeros, 16 samples in all. Convolved with its
            // Inverse() it should give 1 at index 15 and near 0 elsewhere, so the inverse is
            // expected to carry a delay of 15 samples.
            var x0 = new Impulse { impulse = new[] { 0.3, 1 }.Concat(new double[14]).ToArray() };
            double[] y = (x0 * x0.Inverse()).impulse;
            Assert.Equal(1, y[15], 3);
            Assert.InRange(y.Where((v, n) => n != 15).Max(v => Math.Abs(v)), 0, 1e-3);
            // 2.0 / x0 is expected to be twice the inverse, which gives 2 at the same index 15.
            Assert.Equal(2, (x0 * (2.0 / x0)).impulse[15], 3);
        }

        /// <summary>
        /// This builds a minimal miniDSP filter element with peaking type, 1000 Hz, Q 0.7 and 0 dB,
        /// marked as bypassed. The test expects loading a designed filter to clear that bypass.
        /// </summary>
        private static XElement Filter(string name, int addr) => new XElement("filter", new XAttribute("name", name), new XAttribute("addr", addr),
            new XElement("freq", "1000"), new XElement("q", "0.7"), new XElement("boost", "0"), new XElement("type", "PK"), new XElement("bypass", "1"),
            new XElement("dec", "0,0,1,0,0,"), new XElement("hex", "00000000,00000000,3f800000,00000000,00000000,"));

        [Fact]
        public void MiniDSP_LoadsTakesDesignedFiltersAndSaves()
        {
            // The names pair the 5 and 6 suffixes with channel indices 5 and 6. The label Output1
            // is expected to name channel index 4, and channel 5 to fall in the tweeter group.
            var xml = new XElement("setting",
                new XElement("item", new XAttribute("name", "DGain_5_0"), new XAttribute("addr", "1"), new XElement("dec", "0"), new XElement("hex", "0")),
                new XElement("item", new XAttribute("name", "DGain_6_0"), new XAttribute("addr", "2"), new XElement("dec", "0"), new XElement("hex", "0")),
                new XElement("label", new XAttribute("name", "Output1"), new XAttribute("text", "Tweeter L")),
                new XElement("fir", new XAttribute("name", "FIR_5"), new XAttribute("addr", "3"),
                    new XElement("para", new XAttribute("count", "2"), new XAttribute("rows", "1"), new XElement("subpara", new XAttribute("row", "0"), "0.5,-0.0625"))),
                Filter("PEQ_5_1", 10), Filter("PEQ_6_1", 11), Filter("BPF_5_1", 12), Filter("BPF_6_1", 13), Filter("BPF_5_5", 14), Filter("BPF_6_5", 15));
            string path = Temp(xml.ToString());

            DSPDevice device = new MiniDSP.MiniDevice(path);
            Assert.Equal("miniDSP", device.Name);
            Assert.Equal("Tweeter L", device.Channels[4].Description);
            Assert.Equal(ChannelGroup.Tweeter, device.Channels[5].Group);

            var peq = new PEQFunction(P(1234, -4, 2), 48000);
            // The list holds the PEQ, a -3 dB gain and a 2000 Hz low pass. After saving, the gain
            // lands in DGain_6_0, the PEQ in PEQ_5_1 and the low pass in BPF_6_1, as the
            // assertions on the reloaded file show.
            device.SetIFilterGroup(ChannelGroup.Tweeter, new List<IFilter> { peq, new GainFunction(P(0, -3, 0.7), 48000), new LowPass12Function(P(2000, 0, 0.5), 48000) });
            ((MiniDSP.MiniDevice)device).Save(path);

            var saved = new MiniDSP.MiniDevice(path);
            Assert.Equal(-3, saved.Items.Single(a => a.name == "DGain_6_0").Value);
            MiniDSP.MiniFilter peq5 = saved.Filters.Single(a => a.name == "PEQ_5_1");
            Assert.Equal(1234, peq5.F);
            Assert.False(peq5.Bypass);
            // The biquad coefficients must survive the save and reload to 15 places. The FIR taps
            // in the untouched fir element must also come back unchanged.
            Assert.Equal((double)peq.Biquad.b0, (double)peq5.Biquads[0].b0, 15);
            Assert.Equal((double)peq.Biquad.a1, (double)peq5.Biquads[0].a1, 15);
            Assert.Equal(2000, saved.Filters.Single(a => a.name == "BPF_6_1").F);
            Assert.Equal(new[] { 0.5, -0.0625 }, saved.FIRs[0].Taps);
            // The device object that was written still reports the PEQ at -4 dB at 1234 Hz.
            Assert.Equal(-4, Db(device.GetIFilterGroup(ChannelGroup.Tweeter)[0].Calculate(1234)), 6);
        }

        [Fact]
        public void APOChannel_WritesDesignedFiltersInFull()
        {
            var device = new DSPDevice();
            device.Channels.Add(new APOEQ.APOChannel { Name = "L", Description = "L", Group = ChannelGroup.Global });
            var peq = new PEQFunction(P(50, -6, 2), 48000);
            device.SetIFilterGroup(ChannelGroup.Global, new List<IFilter> { new GainFunction(P(0, -2.5, 0.7), 48000), peq });

            string text = ((APOEQ.APOChannel)device.Channels[0]).Save();
            string[] lines = text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
            Assert.Equal("Channel: L", lines[0]);
            Assert.Equal("Preamp: -2.50 dB", lines[2]);
            Assert.StartsWith("#FIL PEQ F=50.000", lines[3]);
            // Decimal parsing in the invariant culture is used, so exact equality with the
            // designed decimal coefficients proves they were written with no rounding. The order
            // is b0 b1 b2 a0 a1 a2.
            decimal[] coefs = lines[4].Substring("Filter: ON IIR Order 2 Coefficients ".Length).Split(' ').Select(s => decimal.Parse(s, CultureInfo.InvariantCulture)).ToArray();
            Assert.Equal(new[] { peq.Biquad.b0, peq.Biquad.b1, peq.Biquad.b2, peq.Biquad.a0, peq.Biquad.a1, peq.Biquad.a2 }, coefs);
        }

        [Fact]
        public void Utilities_FormatParseAndQueue()
        {
            Assert.Equal("2200", FriendlyValue.Parse("2.2k"));
            Assert.Equal(0.00001, double.Parse(FriendlyValue.Parse("10uF"), CultureInfo.InvariantCulture), 12);
            Assert.Equal("4700.000uF", FriendlyValue.Unparse(0.0047, "C"));
            Assert.Equal("4.7", ComponentsDB.GetExpression("R1", "4.7"));
            // A value with a unit suffix, such as "4.7k", gives an empty expression, while a plain
            // number is returned as it is.
            Assert.Equal("", ComponentsDB.GetExpression("R1", "4.7k"));
            Assert.Contains(ComponentsDB.Randomize('C'), ComponentsDB.DBC);

            Assert.Equal(new[] { 10.0, 100, 1000 }, Sequences.Log(10, 1000, 2).Select(x => Math.Round(x, 9)));
            Assert.Equal(new[] { 0.0, 0.5, 1 }, Sequences.Linear(0, 1, 2));
            // Both results show three significant digits with a unit prefix, for example 1.50M and
            // 48.0k.
            Assert.Equal("1.50M", Nicify.NicifyHz(1500000));
            Assert.Equal("48.0k", Nicify.NicifyHz(48000));

            var q = new QueueDouble(8, 6);
            // Starting at position 4, the four values times 2 are written, giving 2, 4, 6, 8 at
            // positions 4 to 7.
            q.MultiplyAdd(4, new[] { 1.0, 2, 3, 4 }, 2);
            Assert.Equal(new[] { 0.0, 0, 0, 0, 2, 4, 6, 8 }, Enumerable.Range(0, 8).Select(i => q[i]));
            // DeqEnq returns the head value, 0, and the Count of 6 is the same again after an
            // Enqueue and Dequeue pair.
            Assert.Equal(0, q.DeqEnq(5));
            Assert.Equal(8, q.Max());
            q.Enqueue(1);
            Assert.Equal(0, q.Dequeue());
            Assert.Equal(6, q.Count);
            var s = new QueueDouble(8);
            // MultiplyAddS writes into the raw backing array from index 1, so _array holds 2, 4,
            // 6, 8, 10 at indices 1 to 5.
            s.MultiplyAddS(1, new[] { 1.0, 2, 3, 4, 5 }, 2);
            Assert.Equal(new[] { 0.0, 2, 4, 6, 8, 10, 0, 0 }, s._array);

            // 3! = 6 orderings, all of them distinct.
            Assert.Equal(6, Permutator.Permute(3).Select(p => string.Join("", p)).Distinct().Count());
            Assert.Equal(8, Permutator.PermuteAll(3, 1).Count);
        }
    }
}
