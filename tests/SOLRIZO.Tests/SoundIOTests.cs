/*
 * Tests cover the recorder factory's driver and device selection and its XML round trip, and ASIO
 * channel-pair choice. They also check the dummy recorder's real-time capture and WAV output,
 * generator playback, synchronized buffering, sample decoding at each bit depth, resampling with
 * and without carrier lock, DSRC quadratic fits, and signal generator trees. Amp measures one
 * tone's amplitude. DummyFactory builds a ready dummy factory. Feed pushes raw bytes through the
 * capture handler after setting the recorder's format fields. AssertFrame then pops one decoded
 * sample from each channel queue.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using NAudio.Wave;
using SOLRIZO.SoundIO;
using SOLRIZO.UI.Tools;
using Xunit;
using static SOLRIZO.SoundIO.SoundRecorder;

namespace SOLRIZO.Tests
{
    public class SoundIOTests
    {
        public class CountingDummy : SoundRecorderDUMMY
        {
            /// <summary>
            /// Counts SetSampling calls, to show how many sampling queries one device change
            /// causes.
            /// </summary>
            public int Samplings;
            public override string SetSampling()
            {
                Samplings++;
                return base.SetSampling();
            }
        }

        /// <summary>
        /// Amplitude of the tone f in x (one DFT bin; x holds whole periods).
        /// </summary>
        static double Amp(IList<double> x, double fs, double f)
        {
            // The sums correlate x with a cosine and a sine at f. When x holds whole periods, the
            // bin magnitude is A·N/2, so 2·|X|/N returns the amplitude A. A -6 dB tone reads
            // 10^(-6/20) ≈ 0.501.
            double re = 0, im = 0;
            for (int n = 0; n < x.Count; n++)
            {
                re += x[n] * Math.Cos(2 * Math.PI * f * n / fs);
                im -= x[n] * Math.Sin(2 * Math.PI * f * n / fs);
            }
            return 2 * Math.Sqrt(re * re + im * im) / x.Count;
        }

        static SoundRecorderFactory DummyFactory(string device, string rate, string depth)
        {
            var f = new SoundRecorderFactory();
            // Driver ID "10" is the dummy recorder. Each First throws if the requested ID is not
            // listed.
            f.Driver.Items.First(i => i.ID == "10").Checked = true;
            f.Device.Items.First(i => i.ID == device).Checked = true;
            f.SampleRate.Items.First(i => i.ID == rate).Checked = true;
            f.BitDepth.Items.First(i => i.ID == depth).Checked = true;
            return f;
        }

        [Fact]
        public void Factory_SelectsDummyDriverAndKeepsTheChoiceThroughXml()
        {
            var f = new SoundRecorderFactory();
            // With no driver chosen, CreateInstance throws this message. With a driver but no
            // device, it throws again.
            Assert.Equal("Please select input device.", Assert.Throws<KeyNotFoundException>(() => f.CreateInstance()).Message);

            f.Driver.Items.First(i => i.ID == "10").Checked = true;
            Assert.IsType<SoundRecorderDUMMY>(f.Recorder);
            Assert.Equal("Dummy", f.Recorder.Name);
            Assert.Equal(4, f.Device.Items.Count);
            Assert.Throws<KeyNotFoundException>(() => f.CreateInstance());

            f.Device.Items.First(i => i.ID == "IMD").Checked = true;
            // Choosing a device fills 10 rates and 4 depths. With no rate picked, the instance
            // ends up at 44100.
            Assert.Equal(10, f.SampleRate.Items.Count);
            Assert.Equal(4, f.BitDepth.Items.Count);
            var rec = f.CreateInstance();
            Assert.IsType<SoundRecorderDUMMY>(rec);
            Assert.Equal("IMD", rec.Device.Value.ID);
            Assert.Equal("44100", rec.SampleRate.Value.ID);

            // Driver, device and rate survive a save and load through a temporary XML file.
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
            XMLIO.Save(file, f);
            var g = XMLIO.Load<SoundRecorderFactory>(file);
            File.Delete(file);
            Assert.IsType<SoundRecorderDUMMY>(g.Recorder);
            Assert.Equal("10", g.Driver.Value.ID);
            Assert.Equal("IMD", g.Device.Value.ID);
            Assert.Equal("44100", g.SampleRate.Value.ID);

            // Loading hooks the device list again: one device change still queries sampling once.
            var c = new CountingDummy();
            // Deserialized hooks the device list again. The counter is reset afterwards, so only
            // the one device check is counted.
            c.Deserialized();
            c.Samplings = 0;
            c.Device.Items[1].Checked = true;
            Assert.Equal(1, c.Samplings);
        }

        [Fact]
        public void Asio_BuildsWithoutDriversAndKeepsTheChosenChannelPair()
        {
            var f = new SoundRecorderFactory();
            // Driver ID "1" builds an ASIO recorder with no hardware present. Lists filled by
            // SetRange stand in for what drivers would report.
            f.Driver.Items.First(i => i.ID == "1").Checked = true;
            Assert.IsType<SoundRecorderASIO>(f.Recorder);
            f.Device.SetRange(new[] { new ListItem { ID = "X", Name = "X" } });
            f.Device.Items[0].Checked = true;
            f.SampleRate.SetRange(new[] { new ListItem { ID = "48000", Name = "48K" } });
            f.BitDepth.SetRange(new[] { new ListItem { ID = "-32", Name = "32F" } });
            f.Channels.SetRange(new[] { new ListItem { ID = "0", Name = "1/2" }, new ListItem { ID = "2", Name = "3/4" } });
            f.Channels.Items[1].Checked = true;
            // The second channel pair, ID "2", is carried into the created instance.
            Assert.Equal("2", f.CreateInstance().Channels.Value.ID);
        }

        [Fact]
        public void Dummy_RecordsTheThdSchemeInRealTimeAndWritesChannel1()
        {
            var rec = DummyFactory("THD", "48000", "24").CreateInstance();
            string wav = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".wav");
            rec.FilePath = wav;
            bool stopped = false;
            rec.OnStop = () => stopped = true;

            rec.Start();
            Assert.Equal(48000, rec.Fs);
            // 4800 samples at 48000 Hz is 0.1 s of left-channel capture.
            var block = rec.SlidingBuffer(4800, 4800, CancellationToken.None, 0, 0, WaveMath.Left, new SRCSettings());
            rec.Stop();
            Assert.True(stopped);
            Assert.False(rec.IsRunning);

            var x = new double[4800];
            block.CopyTailTo(x, 0);
            // The THD scheme carries a 1000 Hz tone at 0.501. A peak of 0.501 as well means the
            // other components are small.
            Assert.Equal(0.501, Amp(x, 48000, 1000), 3);
            Assert.Equal(0.501, x.Max(Math.Abs), 2);

            using (var reader = new WaveFileReader(wav))
            {
                Assert.Equal(24, reader.WaveFormat.BitsPerSample);
                Assert.Equal(48000, reader.WaveFormat.SampleRate);
                // The WAV file holds as many samples as the buffer reports as new.
                Assert.Equal(block.BufferStatus.NewSamples, reader.SampleCount);
            }
            File.Delete(wav);

            // A new start writes a new file.
            rec.Start();
            block = rec.SlidingBuffer(4800, 4800, CancellationToken.None, 0, 0, WaveMath.Left, new SRCSettings());
            rec.Stop();
            using (var reader = new WaveFileReader(wav))
                Assert.Equal(block.BufferStatus.NewSamples, reader.SampleCount);
            File.Delete(wav);

            // A file that cannot be created is reported, and the measurement goes on.
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            // The directory does not exist, so the file cannot be created. Capture still delivers
            // at least 4800 samples, and ErrorMessage names the directory.
            rec.FilePath = Path.Combine(dir, "x.wav");
            rec.Start();
            block = rec.SlidingBuffer(4800, 4800, CancellationToken.None, 0, 0, WaveMath.Left, new SRCSettings());
            rec.Stop();
            Assert.True(block.BufferStatus.NewSamples >= 4800);
            Assert.Contains(dir, rec.ErrorMessage);
        }

        [Fact]
        public void Dummy_PlaysTheGeneratorChosenInTheFactoryOnBothChannels()
        {
            // Listed under its display name, with the parameters a default-built sine holds.
            var sine = SignalFactory.Instance.Generators.Single(g => g.Name == "Sine");
            // Default sine parameters are -6 dB, 1000 Hz and 0 degrees, rounded to 6 places. Get
            // builds a GenSine by name from an empty parameter set.
            Assert.Equal(new[] { "Level dB -6", "F Hz 1000", "Phase deg 0" }, sine.Params.Select(p => $"{p.Name} {p.Unit} {Math.Round(p.Value, 6)}"));
            Assert.IsType<GenSine>(SignalFactory.Instance.Get(sine.Name, new Dictionary<string, double>()));
            SignalFactory.Instance.Selected = sine;
            sine.Params.Single(p => p.Name == "F").Value = 3000;
            sine.Params.Single(p => p.Name == "Level").Value = -20;

            var rec = DummyFactory("Generator", "96000", "-32").CreateInstance();
            rec.WriteToFile = false;
            rec.Start();
            var block = rec.SlidingBuffer(9600, 9600, CancellationToken.None, 0, 0, WaveMath.DualChannel, new SRCSettings());
            rec.Stop();
            var l = new double[9600];
            var r = new double[9600];
            block.CopyTailTo(l, 0);
            block.CopyTailTo(r, 1);
            // -20 dB is 10^(-20/20) = 0.1 amplitude at the 3000 Hz set on the selected generator.
            // Both channels must be identical.
            Assert.Equal(0.1, Amp(l, 96000, 3000), 3);
            Assert.Equal(l, r);
        }

        [Fact]
        public void SyncBuffer_AlignsBlocksAndAveragesPerChannel()
        {
            var rec = DummyFactory("THD", "48000", "-32").CreateInstance();
            rec.WriteToFile = false;
            rec.Start();
            var src = new SRCSettings();

            // Left-channel math gives a single-channel result with no second buffer.
            var mono = rec.SyncBuffer(4800, 480, FilterType.FastMean, 4, TriggerSource.LastMatch, 8, false, CancellationToken.None, 0, 0, WaveMath.Left, src);
            Assert.False(mono.IsDualChannel);
            Assert.Null(mono.ArrayBuffer2);
            var single = rec.SyncBuffer(4800, 480, FilterType.FastMean, 1, TriggerSource.LastMatch, 8, false, CancellationToken.None, 0, 0, WaveMath.Left, src);
            // Averaging one block keeps the 1000 Hz amplitude at 0.501.
            Assert.Equal(0.501, Amp(single.ArrayBuffer, 48000, 1000), 3);

            var blocks = Enumerable.Range(0, 3).Select(i => rec.SyncBuffer(4800, 480, FilterType.None, 0, TriggerSource.Both, 8, false, CancellationToken.None, 0, 0, WaveMath.DualChannel, src)).ToList();
            rec.Stop();
            Assert.All(blocks, b => Assert.True(b.IsDualChannel));
            foreach (var b in blocks.Skip(1))
                Assert.True(b.ArrayBuffer.Zip(blocks[0].ArrayBuffer, (p, q) => Math.Abs(p - q)).Max() < 1e-3);
        }

        static void Feed(SoundRecorder r, int bits, WaveFormatEncoding encoding, int channels, int bytes, params byte[][] samples)
        {
            // blockSize is the bytes per frame: channels times bytes per sample.
            r.bitDepth = bits;
            r.format = encoding;
            r.channels = channels;
            r.blockSize = channels * bytes;
            // Take(bytes) keeps the first bytes of each value. For 24 bits, the low 3 bytes of an
            // int give the packed sample.
            var buffer = samples.SelectMany(s => s.Take(bytes)).ToArray();
            // The capture handler is called directly, with a null sender, as an input event would
            // call it.
            r.Zz_DataAvailable(null, new WaveInEventArgs(buffer, buffer.Length));
        }

        static void AssertFrame(SoundRecorder r, double left, double right)
        {
            // Each channel has its own queue. One frame gives one entry in each.
            Assert.True(r.buffer.TryDequeue(out double a));
            Assert.True(r.buffer2.TryDequeue(out double b));
            Assert.Equal(left, a, 4);
            Assert.Equal(right, b, 4);
        }

        [Fact]
        public void CaptureBytes_DecodeAtEveryDepthThenChannelMath()
        {
            var r = new SoundRecorderDUMMY { ChannelMath = WaveMath.DualChannel };
            // 16384/32768 = 0.5 and -8192/32768 = -0.25.
            Feed(r, 16, WaveFormatEncoding.Pcm, 2, 2, BitConverter.GetBytes((short)16384), BitConverter.GetBytes((short)-8192));
            AssertFrame(r, 0.5, -0.25);
            // 24-bit: 2^22/2^23 = 0.5. 32-bit integer: 2^30/2^31 = 0.5. Each depth decodes to the
            // same pair.
            Feed(r, 24, WaveFormatEncoding.Pcm, 2, 3, BitConverter.GetBytes(1 << 22), BitConverter.GetBytes(-(1 << 21)));
            AssertFrame(r, 0.5, -0.25);
            Feed(r, 32, WaveFormatEncoding.Extensible, 2, 4, BitConverter.GetBytes(1 << 30), BitConverter.GetBytes(-(1 << 29)));
            AssertFrame(r, 0.5, -0.25);
            Feed(r, 32, WaveFormatEncoding.IeeeFloat, 2, 4, BitConverter.GetBytes(0.5f), BitConverter.GetBytes(-0.25f));
            AssertFrame(r, 0.5, -0.25);

            // A 6-channel loopback frame passes its first two channels, once per frame.
            var other = BitConverter.GetBytes((short)30000);
            // Twelve 16-bit values form two 6-channel frames. Only channels 1 and 2 of each reach
            // the queues.
            Feed(r, 16, WaveFormatEncoding.Pcm, 6, 2, BitConverter.GetBytes((short)16384), BitConverter.GetBytes((short)-8192), other, other, other, other,
                BitConverter.GetBytes((short)-16384), BitConverter.GetBytes((short)8192), other, other, other, other);
            AssertFrame(r, 0.5, -0.25);
            AssertFrame(r, -0.5, 0.25);
            Assert.True(r.buffer.IsEmpty);

            // Reading Peak1 returns the held peak and clears it, so the second read is 0. Peak2 is
            // |±0.25| = 0.25.
            Assert.Equal(0.5, r.Peak1, 4);
            Assert.Equal(0, r.Peak1);
            Assert.Equal(0.25, r.Peak2, 4);

            r.ChannelMath = WaveMath.Diff;
            // 20·log10(2) dB doubles the left channel. Diff gives 2·0.5 - (-0.25) = 1.25 in the
            // first queue only.
            r.Math_L_dB = 20 * Math.Log10(2);
            r.SetData(0.5, -0.25);
            Assert.True(r.buffer.TryDequeue(out double d));
            Assert.Equal(1.25, d, 6);
            Assert.True(r.buffer2.IsEmpty);
        }

        [Fact]
        public void Resampler_ConvertsRatesAndLocksToTheCarrier()
        {
            var r = new SoundRecorderDUMMY { Fs = 48000, ChannelMath = WaveMath.Left, WriteToFile = false };
            var tone = new GenSine(-6, 48000, 1000, 0);
            int batch = 0;
            Func<SRCSettings, List<double>> run = s =>
            {
                // Each call takes the next batch of a continuous 1000 Hz tone. n reports the 9600
                // input samples consumed.
                var x = tone.Signal(9600, ++batch);
                r.SetData(x, x);
                int n = 0;
                var outp = r.Buffer(1, CancellationToken.None, ref n, s).Item1;
                Assert.Equal(9600, n);
                return outp;
            };

            var up = run(new SRCSettings { SRC_Enabled = true, SRC_TargetFs = 96000 });
            // 48000 to 96000 doubles 9600 to about 19200 samples. The last 9600 keep the 0.501
            // amplitude.
            Assert.InRange(up.Count, 19100, 19300);
            Assert.Equal(0.501, Amp(up.Skip(up.Count - 9600).ToList(), 96000, 1000), 2);
            var down = run(new SRCSettings { SRC_Enabled = true, SRC_TargetFs = 44100 });
            // 9600·44100/48000 = 8820 samples.
            Assert.InRange(down.Count, 8800, 8840);

            // A 1001 Hz carrier is clocked to 1000 Hz: 1.001 output samples per input sample, once locked.
            tone.F = 1001;
            var pll = new SRCSettings { SRC_Enabled = true, SRC_PLL = true, SRC_PLL_Carrier = 1000 };
            // The first run lets the loop lock. The second then yields 9600·1.001 ≈ 9610 samples.
            run(pll);
            Assert.InRange(run(pll).Count, 9605, 9614);

            r.ChannelMath = WaveMath.DualChannel;
            run(new SRCSettings { SRC_Enabled = true, SRC_TargetFs = 96000 });
            run(new SRCSettings { SRC_Enabled = true, SRC_TargetFs = 96000, LeftChannelSync = false });
            // The LeftChannelSync choice passed on the last call is kept in the recorder's
            // settings.
            Assert.False(r.SRC_Settings.LeftChannelSync);

            // Locked to the carrier, a 96000 output keeps its ratio: 2.002 output samples per input sample.
            var locked = new DSRC(48000, 96000, 4, false, DSRC.ResampleInterpolationMode.Linear, true, 1000, true, 0);
            locked.Convert(tone.Signal(9600, ++batch).ToList(), null);
            // Once locked, 9600·2.002 ≈ 19219 samples.
            Assert.InRange(locked.Convert(tone.Signal(9600, ++batch).ToList(), null).Item1.Count, 19210, 19230);
        }

        [Fact]
        public void DSRC_QuadraticsPassThroughTheirPoints()
        {
            // Samples of y = x*x at x 1, 2, 3; the Ex form fits the midpoints (1.5, 2.5), (2, 4), (2.5, 6.5).
            var d = new DSRC(48000, 48000, 4, false, DSRC.ResampleInterpolationMode.Linear, false, 1000, false, 0);
            // The parabola through (1,1), (2,4), (3,9) is x², so at 2.5 it gives 6.25.
            Assert.Equal(6.25, d.QuadraticFullInterpolation(1, 1, 2, 4, 3, 9, 2.5, false), 9);
            Assert.Equal(4, d.QuadraticFullInterpolationEx(1, 1, 2, 4, 3, 9, 2, false), 9);
        }

        [Fact]
        public void SignalGen_TreesModifiersSchemesAndSynthesizer()
        {
            var sine = new GenSine(0, 48000, 1000, 0);
            // The shared leaf is computed once per batch; a plain number is a level in dB.
            var tree = (sine + sine) * -6.0206;
            // Two unit sines sum to 2, and -6.0206 dB halves that to 1.
            Assert.Equal(1, Amp(tree.Signal(480, 1), 48000, 1000), 4);
            var noise = new GenNoiseWhite(0);
            // Both operands share one noise leaf, so the difference is exactly 0.
            Assert.All((noise - noise).Signal(100, 1), v => Assert.Equal(0, v));

            Assert.Equal(0.5, Amp(sine.Gain(-6.0206).Signal(480, 2), 48000, 1000), 4);
            // After Truncate(2), every value is a multiple of 0.25.
            Assert.All(sine.Truncate(2).Signal(480, 3), v => Assert.Equal(0, v * 4 % 1));
            var distorted = sine.Distort(-20, -100, -100, -100, -100).Signal(480, 4);
            // A -20 dB setting as the first Distort argument gives a 0.1 amplitude at 2000 Hz,
            // twice the tone frequency.
            Assert.Equal(0.1, Amp(distorted, 48000, 2000), 4);

            var thd = new SchemeTHD(48000, -140, -130, -130, 1000).Gen(4800);
            // THD, IMD and phase-noise schemes each carry a 0.501 carrier. The IMD pair's first
            // channel keeps its peak below 1.1.
            Assert.Equal(0.501, Amp(thd.Item1, 48000, 1000), 3);
            var imd = new SchemeIMD(48000, -140, -130, -130, 19000, 20000).Gen(4800);
            Assert.Equal(0.501, Amp(imd.Item2, 48000, 19000), 2);
            Assert.True(imd.Item1.Max(Math.Abs) < 1.1);
            var pn = new SchemePhaseNoise(48000, -140, -130, -130, 1000, -100).Gen(4800);
            Assert.Equal(0.501, Amp(pn.Item1, 48000, 1000), 2);

            // Phase noise jitters each step around the tone's frequency.
            var jittered = new Sine(48000, 1000, 0, 0, 0.1);
            // Over 4800 steps, the jittered tone still correlates above 0.9 at 1000 Hz. The
            // distorted variant stays above 0.45.
            Assert.True(Amp(Enumerable.Range(0, 4800).Select(i => jittered.Signal()).ToList(), 48000, 1000) > 0.9);
            var jitteredDist = new SineDist(48000, 1000, 0, 0, 0.1);
            Assert.True(Amp(Enumerable.Range(0, 4800).Select(i => jitteredDist.Signal()).ToList(), 48000, 1000) > 0.45);

            var synth = new Synthesizer();
            // Measured as 50 cycles over 4096 samples, the synthesizer gives 2·10^(-10/20) ≈
            // 0.632.
            Assert.Equal(2 * Math.Pow(10, -10 / 20.0), Amp(synth.Signal(4096, 1), 4096, 50), 6);
        }
    }
}
