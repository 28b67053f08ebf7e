using System;
using System.IO;
using System.Windows.Media;
using SOLRIZO.UI;

namespace SA01.FFTAnalyzer
{
    /// <summary>
    /// The analyzer engine with its charts: frames are drawn on the spectrum chart and the time
    /// signal on the waveform chart at each WPF render pass.
    /// </summary>
    public class FFTAnalyzerController : FFTAnalyzerBase
    {
        private readonly AudioPlotterBitmap plotter;
        private readonly AudioPlotterBitmap waveform;
        private bool rendering;

        /// <param name="plotter">the spectrum chart</param>
        /// <param name="waveform">the waveform chart, or null</param>
        public FFTAnalyzerController(FFTAnalyzerModel model, AudioPlotterBitmap plotter, AudioPlotterBitmap waveform) : base(model)
        {
            this.plotter = plotter;
            this.waveform = waveform;
        }

        public void SubscribeRender()
        {
            if (rendering) return;
            rendering = true;
            CompositionTarget.Rendering += OnRendering;
        }

        public override void KillThreads()
        {
            base.KillThreads();
            if (rendering)
            {
                CompositionTarget.Rendering -= OnRendering;
                rendering = false;
            }
        }

        /// <summary>
        /// Saves the spectrum chart as a PNG, creating its folder.
        /// </summary>
        public void TakeScreenShot(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            plotter.SaveImage(path);
        }

        private void OnRendering(object sender, EventArgs e)
        {
            if (hasNewFrame) Render();
        }

        protected override void Render()
        {
            base.Render();
            SignalAnalyzer.ViewSpan current;
            double[] wave;
            lock (frameLock)
            {
                current = Display.Current;
                wave = lastWave;
            }
            plotter.Draw(current, Settings.ScaleInfo);
            waveform?.DrawWave(wave);
        }

        protected override int[] PixelMap(int bins, double binWidth, out int width)
        {
            width = plotter.PixelWidth;
            if (width < 1) return base.PixelMap(bins, binWidth, out width);
            return plotter.XCache(bins, binWidth);
        }
    }
}
