using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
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
            // The engine records to the user's documents folder: keep it in a temporary one.
            Environment.SetEnvironmentVariable("HOME", Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
        }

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

        [Fact]
        public void Explore()
        {
            var m = DummyModel("THD");
            m.Analyzer.Settings.AnalyzerMode.Value = SignalAnalyzerMode.THD;
            var e = new FFTAnalyzerBase(m);
            Assert.Null(e.StartRecorder());
            Assert.True(e.StartFFT());
            e.InitThreads();
            var v = NextFrame(e, s => s.Harmonics.ContainsKey("C1"));
            v = NextFrame(e);
            foreach (var h in v.Harmonics) Console.WriteLine($"{h.Key} {h.Value.CenterF} {h.Value.Data.MaxDB} {h.Value.Data.NoiseFloorMaxDB}");
            foreach (var i in m.Performance.SortedItems) Console.WriteLine($"{i.DispDescription} {i.DispValue}");
            e.Dispose();
        }
    }
}
