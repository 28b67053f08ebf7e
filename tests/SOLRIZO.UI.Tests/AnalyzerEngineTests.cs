/*
 * Runs the whole FFTAnalyzerBase engine against the recorder driver with ID "10", configured by
 * DummyModel, and reads results from Display.Current and the model's Performance data. Start runs
 * the fixed sequence StartRecorder, StartFFT, InitThreads, and NextFrame polls for a newer frame
 * that passes a test. The cases cover measurement levels, preset files, frame computation while
 * the chart holds the lock, handing a running recorder to a new engine, averaging, channel math,
 * the web socket feed, model XML round trips and performance formatting.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using SA01.FFTAnalyzer;
using SOLRIZO.FFT;
using Xunit;
using static SOLRIZO.UI.SignalAnalyzer;

namespace SOLRIZO.UI.Tests
{
    public class AnalyzerEngineTests
    {
        static AnalyzerEngineTests()
        {
            // The engine records to the user's documents folder: a home that does not exist makes
            // that path relative, so the recording lands in the test's own folder.
            Environment.SetEnvironmentVariable("HOME", Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
        }

        /// <summary>
        /// Every setting is chosen by checking the list item with the wanted ID, which makes it the
        /// list's value. HasWWW is off so no web server starts unless a test turns it on.
        /// </summary>
        static FFTAnalyzerModel DummyModel(string scheme)
        {
            var m = new FFTAnalyzerModel { HasWWW = false };
            var f = m.DeviceInfo.RecorderFactory;
            f.Driver.Items.First(i => i.ID == "10").Checked = true;
            f.Device.Items.First(i => i.ID == scheme).Checked = true;
            f.SampleRate.Items.First(i => i.ID == "48000").Checked = true;
            f.BitDepth.Items.First(i => i.ID == "-32").Checked = true;
            m.SamplingInfo.FFTResolution.Value = FFT.FFT.FFTResolution.K016;
            return m;
        }

        /// <summary>
        /// Keeps the frame shown at entry and returns the first non-null frame that is a different
        /// object and passes done. It polls every 20 ms and throws TimeoutException after 15 s, so
        /// a frame whose content changes in place is never reported.
        /// </summary>
        static ViewSpan NextFrame(FFTAnalyzerBase engine, Func<ViewSpan, bool> done = null)
        {
            var clock = Stopwatch.StartNew();
            var first = engine.Display.Current;
            while (clock.ElapsedMilliseconds < 15000)
            {
                var v = engine.Display.Current;
                if (v != null && v != first && (done == null || done(v))) return v;
                Thread.Sleep(20);
            }
            throw new TimeoutException("no frame");
        }

        /// <summary>
        /// StartRecorder signals success with null and StartFFT with true. InitThreads comes last,
        /// after both have succeeded; the lock test uses the same order.
        /// </summary>
        static FFTAnalyzerBase Start(FFTAnalyzerModel model)
        {
            var engine = new FFTAnalyzerBase(model);
            Assert.Null(engine.StartRecorder());
            Assert.True(engine.StartFFT());
            engine.InitThreads();
            return engine;
        }

        /// <summary>
        /// Uses the first item of the given type; First throws if the data has no such item.
        /// </summary>
        static double Db(PerformanceData data, PerformanceData.PerformanceItemType type) => data.Items.First(i => i.ItemType == type).Value;

        [Fact]
        public void Measurement_OnDummyThd_ShowsCarrierHarmonicsAndStatistics()
        {
            var m = DummyModel("THD");
            m.Analyzer.Settings.AnalyzerMode.Value = SignalAnalyzerMode.THD;
            var engine = Start(m);
            // Early frames may carry no carrier marker, so the wait is for a frame that has C1.
            var v = NextFrame(engine, s => s.Harmonics.ContainsKey("C1"));
            engine.Dispose();

            // The 16K FFT at 48 kHz has bins of 48000/16384 ≈ 2.93 Hz, hence the 997–1003 Hz
            // window around 1 kHz.
            Assert.InRange(v.Harmonics["C1"].CenterF, 997, 1003);
            // Precision 0 rounds both sides to whole numbers: -6.02 becomes -6, so MaxDB must
            // round to -6, which is 20·log10(0.5) for a half-scale tone.
            Assert.Equal(-6.02, v.Harmonics["C1"].Data.MaxDB, 0);
            Assert.InRange(v.Harmonics["H2"].Data.MaxDB, -110, -100);
            Assert.InRange(v.Harmonics["H9"].Data.MaxDB, -200, -140);
            // The resampler's source rate follows the 48000 rate picked in DummyModel.
            Assert.Equal(48000, m.ResamplerInfo.SRCSettings.SRC_SourceFs);

            var p = m.Performance;
            Assert.Equal(-6.02, Db(p, PerformanceData.PerformanceItemType.Level), 1);
            Assert.Equal(50, Db(p, PerformanceData.PerformanceItemType.ADCLeft), 0);
            // The FFT item combines the 16K resolution with the 48 kHz rate.
            Assert.Equal("16k/48k", p.Items.First(i => i.ItemType == PerformanceData.PerformanceItemType.FFT).DispValue);
            // The sorted list shows the level rounded to one decimal with its unit.
            Assert.Contains(p.SortedItems, i => i.DispDescription == "Level" && i.DispValue == "-6.0dB");
        }

        // The program's preset files as SA01 reads them (XMLIO.Load of a WindowModel), as far as
        // Linux allows: the WindowModel's Analyzer element, read as the FFTAnalyzerModel it holds.
        static FFTAnalyzerModel Preset(string name)
        {
            // The file is read from the Presets folder beside the test binaries. ReadToDescendant
            // moves to the first Analyzer element, and a serializer whose root is named Analyzer
            // reads only that element. Deserialized is then called by hand, since XMLIO.Load,
            // which calls it once, is not used here.
            using (var reader = XmlReader.Create(Path.Combine(AppContext.BaseDirectory, "Presets", name + ".xml")))
            {
                reader.ReadToDescendant("Analyzer");
                var model = (FFTAnalyzerModel)new XmlSerializer(typeof(FFTAnalyzerModel), new XmlRootAttribute("Analyzer")).Deserialize(reader);
                model.Deserialized();
                return model;
            }
        }

        [Fact]
        public void Presets_GiveTheirModeAndTheThdPresetMeasures()
        {
            // Each preset file is named after the mode it selects.
            foreach (var mode in new[] { SignalAnalyzerMode.THD, SignalAnalyzerMode.IMD, SignalAnalyzerMode.MultiTone, SignalAnalyzerMode.Noise, SignalAnalyzerMode.PhaseNoise })
                Assert.Equal(mode, Preset(mode.ToString()).Analyzer.Settings.AnalyzerMode.Value);

            // LoadSettings keeps the device in use.
            var m = Preset("THD");
            // Only DeviceInfo is replaced, so the preset's own sampling settings stay in force.
            m.DeviceInfo = DummyModel("THD").DeviceInfo;
            m.HasWWW = false;
            var engine = Start(m);
            var v = NextFrame(engine, s => s.Harmonics.ContainsKey("C1"));
            engine.Dispose();

            // The preset keeps its 65536-point FFT instead of DummyModel's 16K. Bins of
            // 48000/65536 ≈ 0.73 Hz allow the tighter 999–1001 Hz window.
            Assert.Equal(FFT.FFT.FFTResolution.FFT65536, m.SamplingInfo.FFTResolution.Value);
            Assert.InRange(v.Harmonics["C1"].CenterF, 999, 1001);
            Assert.Equal(new[] { "C1", "H2", "H3", "H4", "H5", "H6", "H7", "H8", "H9" }, v.Harmonics.Keys);
            Assert.InRange(v.Harmonics["H2"].Data.MaxDB, -110, -100);
        }

        // The chart's render pass holds frameLock while it reads a frame; the frame thread still
        // waits for samples and computes its spectra meanwhile.
        class HeldEngine : FFTAnalyzerBase
        {
            /// <summary>
            /// Set on the first PixelMap call, marking that the frame thread has got past waiting
            /// for samples and is computing.
            /// </summary>
            public readonly ManualResetEventSlim Viewing = new ManualResetEventSlim();
            public HeldEngine(FFTAnalyzerModel model) : base(model) { }
            /// <summary>
            /// Exposes the protected lock so the test can hold it the way the chart does.
            /// </summary>
            public object FrameLock => frameLock;
            protected override int[] PixelMap(int bins, double binWidth, out int width)
            {
                Viewing.Set();
                return base.PixelMap(bins, binWidth, out width);
            }
        }

        [Fact]
        public void Frame_IsComputedWhileTheChartHoldsTheLock()
        {
            var engine = new HeldEngine(DummyModel("THD"));
            Assert.Null(engine.StartRecorder());
            Assert.True(engine.StartFFT());
            // While the test holds the lock, the frame thread must reach PixelMap within 15 s. If
            // that step needed frameLock, the thread would block and Wait would return false.
            lock (engine.FrameLock)
            {
                engine.InitThreads();
                Assert.True(engine.Viewing.Wait(15000));
            }
            // Once the lock is released, a complete frame must still arrive.
            NextFrame(engine);
            engine.Dispose();
        }

        [Fact]
        public void Restart_HandsTheRunningRecorderOnAndCloseStopsIt()
        {
            var m = DummyModel("THD");
            var engine = Start(m);
            NextFrame(engine);
            // KillThreads stops the threads and leaves the model Suspended. RunOnceSync then
            // computes on the caller's thread and replaces the shown frame.
            engine.KillThreads();
            Assert.Equal(FFTAnalyzerBase.ProcessingStates.Suspended, m.ProcessingState);
            var shown = engine.Display.Current;
            engine.RunOnceSync(2);
            Assert.NotSame(shown, engine.Display.Current);

            var recorder = engine.Recorder;
            engine.Dispose();
            // Disposing this engine leaves its recorder running, so it can be passed on.
            Assert.True(recorder.IsRunning);

            // The second engine takes the recorder through the property and skips StartRecorder.
            // Disposing it stops the recorder and clears IsAlive.
            var next = new FFTAnalyzerBase(m) { Recorder = recorder };
            Assert.True(next.StartFFT());
            next.InitThreads();
            NextFrame(next);
            next.Dispose();
            Assert.False(recorder.IsRunning);
            Assert.False(m.IsAlive);
        }

        [Fact]
        public void Averaging_OnWaveSpectraAndDisplay_KeepsTheLevel()
        {
            var m = DummyModel("THD");
            m.Analyzer.Settings.AnalyzerMode.Value = SignalAnalyzerMode.THD;
            // All three averaging stages, time, synchronous FFT and display, use the same depth.
            m.AVGInfo.AVG_SyncTime.Value = AverageDepth.D005;
            m.AVGInfo.AVG_SyncFFT.Value = AverageDepth.D005;
            m.AVGInfo.AVG_ViewFFT.Value = AverageDepth.D005;
            var engine = Start(m);
            // First waits until the display holds at least five frames, so the measured frame is
            // fully averaged.
            NextFrame(engine, s => engine.Display.Data.Count >= 5);
            var v = NextFrame(engine, s => s.Harmonics.ContainsKey("C1"));
            engine.Dispose();

            // Averaging at any stage must not shift the carrier level.
            Assert.Equal(-6.02, v.Harmonics["C1"].Data.MaxDB, 0);
            Assert.True(Db(m.Performance, PerformanceData.PerformanceItemType.AVG_Wave) > 0);
            // The display average reports its full depth of 5.
            Assert.Equal(5, Db(m.Performance, PerformanceData.PerformanceItemType.AVG_Display));
        }

        [Fact]
        public void ChannelMath_OnWaveAndSpectra()
        {
            var m = DummyModel("THD");
            m.Analyzer.Settings.AnalyzerMode.Value = SignalAnalyzerMode.THD;
            m.MathInfo.channelCombinedMath.Value = ChannelCombinedMath.Diff;
            var engine = Start(m);
            NextFrame(engine);
            // Two new frames are taken so that the measured one comes after the mode change.
            var diff = NextFrame(engine);
            engine.KillThreads();
            // The difference has no carrier and a level below -100 dB, so the two channels cancel.
            Assert.False(diff.Harmonics.ContainsKey("C1"));
            Assert.True(Db(m.Performance, PerformanceData.PerformanceItemType.Level) < -100);

            // Changing the combined mode updates the wave math at once, before any restart. The
            // same engine then resumes with InitThreads.
            m.MathInfo.channelCombinedMath.Value = ChannelCombinedMath.SpecAVG;
            Assert.Equal(SOLRIZO.SoundIO.WaveMath.DualChannel, m.MathInfo.WaveMathOperation.Value);
            engine.InitThreads();
            var avg = NextFrame(engine, s => s.Harmonics.ContainsKey("C1"));
            engine.Dispose();
            Assert.NotNull(avg.Re);
            Assert.Equal(-6.02, avg.Harmonics["C1"].Data.MaxDB, 0);
        }

        [Fact]
        public void WebSocketClient_OnLoopback_ReceivesFrames()
        {
            var m = DummyModel("THD");
            m.HasWWW = true;
            var engine = Start(m);
            string received = null;
            using (var client = new WebSocketSharp.WebSocket("ws://localhost:80/FFT"))
            {
                // Only the first message is kept. The loop waits up to 15 s for it, and the client
                // is closed before the engine is disposed.
                client.OnMessage += (s, e) => received = received ?? e.Data;
                client.Connect();
                var clock = Stopwatch.StartNew();
                while (received == null && clock.ElapsedMilliseconds < 15000) Thread.Sleep(20);
            }
            engine.Dispose();

            var message = Newtonsoft.Json.JsonConvert.DeserializeObject<SA01.WebMessage<double[]>>(received);
            Assert.Equal("ChartData", message.Category);
            // 8192 values is half the 16K FFT size.
            Assert.Equal(8192, message.Data.Length);
        }

        [Fact]
        public void Model_RoundTripsThroughXmlAndSummarizes()
        {
            var m = DummyModel("THD");
            // Markers maps a marker name to its frequency, here 1000 Hz.
            m.Markers["M1"] = 1000;
            m.ResamplerInfo.ResamplerMode.Value = ResamplerModeEnum.Decimate;
            m.ResamplerInfo.DecimateMode.Value = DecimateModeEnum.x4;
            m.MathInfo.channelCombinedMath.Value = ChannelCombinedMath.SpecMerge;
            m.Analyzer.Settings.AnalyzerMode.Value = SignalAnalyzerMode.THD;
            string file = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".xml");
            SOLRIZO.UI.Tools.XMLIO.Save(file, m);
            var loaded = SOLRIZO.UI.Tools.XMLIO.Load<FFTAnalyzerModel>(file);

            Assert.Equal(1000, loaded.Markers["M1"]);
            // Decimate mode turns the sample-rate converter on after loading.
            Assert.True(loaded.ResamplerInfo.SRCSettings.SRC_Enabled);
            loaded.ResamplerInfo.SRCSettings.SRC_SourceFs = 192000;
            loaded.ResamplerInfo.DecimateMode.Value = DecimateModeEnum.x2;
            // The target rate is derived when read: 192000 / 2 = 96000 for the x2 setting made
            // after loading.
            Assert.Equal(96000, loaded.ResamplerInfo.SRCSettings.SRC_TargetFs);
            Assert.Equal(FFTResult.MathOperations.SpecMerge, loaded.MathInfo.SpectraMathOperation.Value);
            Assert.Equal(6, loaded.MathInfo.DispSpectraMath.Count);

            // The summary uses tab and CRLF separators. RBW is 48000/16384 = 2.9297 Hz, and the
            // window, which DummyModel does not set, comes out as Kaiser 7.5.
            Assert.Equal("Fs:\t48kHz\r\nFFT:\t16K\r\nRBW:\t2.9297Hz\r\nWindow:\tKaiser 7.5\r\n", loaded.Sampling_Info);
            Assert.StartsWith("THD\r\n", loaded.Analyzer.Display_Info);
            Assert.Contains("Mkr BW: 100Hz", loaded.Analyzer.Display_Info);
            // The summary reflects the x2 setting changed after loading, not the saved x4.
            Assert.Equal("Decimate /2", loaded.ResamplerInfo.Display_Info);
            Assert.Equal("OFF", loaded.AVGInfo.Display_Info);
            Assert.StartsWith("Merge Max\r\nCenter:", loaded.MathInfo.Measurement_Info);
            loaded.MathInfo.channelCombinedMath.Value = ChannelCombinedMath.R;
            Assert.Equal(SOLRIZO.SoundIO.WaveMath.Right, loaded.MathInfo.WaveMathOperation.Value);
        }

        [Fact]
        public void PerformanceData_FormatsShowsAndDivides()
        {
            var p = new PerformanceData();
            // A zero second argument still shows a level item but hides AVG_Display. Once it gets
            // 2 of 5, that item appears last as 2/5 = 40%.
            p.Update(PerformanceData.PerformanceItemType.LevelLeft, -0.5, 0);
            p.Update(PerformanceData.PerformanceItemType.BUF_FFT, 50, 100);
            p.Update(PerformanceData.PerformanceItemType.AVG_Display, 0, 0);

            Assert.Equal(new[] { "-0.5dB", "25%" }, p.SortedItems.Select(i => i.DispValue));
            p.Update(PerformanceData.PerformanceItemType.AVG_Display, 2, 5);
            Assert.Equal("40%", p.SortedItems.Last().DispValue);
        }
    }
}
