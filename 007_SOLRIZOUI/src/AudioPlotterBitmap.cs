using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SOLRIZO.UI.DX11;
using SOLRIZO.UI.Tools;

namespace SOLRIZO.UI
{
    /// <summary>
    /// SA01's chart: an AudioPlotter (axes, grid, zoom) whose image layers show the analyzer's
    /// frames drawn into FastBitmaps. Presets on the overlay are drawn fresh each frame; the others
    /// go to the phosphor layer, where earlier frames persist and fade by Decay. With no preset (or
    /// as the waveform chart) the trace goes to the plain layer. Fade, blur and palette run on the
    /// CPU (FastBitmap); the GPU effects need compiled shaders that are not here.
    /// </summary>
    public class AudioPlotterBitmap : UserControl
    {
        public AudioPlotter AP { get; }

        public ObservableCollection<BitmapOutput.DrawPreset> DisplayCharts = new ObservableCollection<BitmapOutput.DrawPreset>();

        public PhosphorSettings phosphorSettings = new PhosphorSettings();

        private readonly bool isSpectrum;
        private readonly object drawLock = new object();
        private volatile int width, height;
        private volatile bool presentPending;
        private FastBitmap phosphor, phosphorView, plain, overlay;

        /// <param name="isSpectrum">true for the spectrum chart, false for the waveform chart</param>
        public AudioPlotterBitmap(bool isSpectrum)
        {
            this.isSpectrum = isSpectrum;
            AP = new AudioPlotter();
            AP.BeginInit();
            AP.EndInit();
            Content = AP;
            AP.PhosphorLayer.Stretch = AP.NoPhosphorLayer.Stretch = AP.OverlayLayer.Stretch = Stretch.Fill;
            AP.SizeChanged += (s, e) =>
            {
                width = Math.Max(0, (int)(AP.ActualWidth - AP.OffsetX));
                height = Math.Max(0, (int)(AP.ActualHeight - AP.OffsetY));
            };
            // New axes make the persisted frames meaningless.
            AP.OnRefresh += keep => { lock (drawLock) phosphor?.Clear(); };
        }

        /// <summary>
        /// Pixel column of each FFT bin (binWidth Hz apart) on the chart's frequency axis, -1 left
        /// of it and PixelWidth right of it.
        /// </summary>
        public int[] XCache(int bins, double binWidth)
        {
            var axis = AP.Axis.DefaultX;
            int w = width;
            var cache = new int[bins];
            for (int i = 0; i < bins; i++)
            {
                double p = axis == null ? -1 : axis.Val2Point(i * binWidth);
                cache[i] = double.IsNaN(p) || p < -1 ? -1 : p > w ? w : (int)p;
            }
            return cache;
        }

        public int PixelWidth => width;

        /// <summary>
        /// Draws one analyzer frame: each view sample at its pixel column and at the level the
        /// scale settings pick, as dots (Dot) or fading columns (Gradient), then the markers.
        /// </summary>
        public void Draw(SignalAnalyzer.ViewSpan span, SignalAnalyzer.ScaleInfoData scale)
        {
            var axisY = AP.Axis.DefaultY;
            if (span?.Span == null || axisY == null) return;
            bool gradient = AP.ChartMode == AudioPlotter.ChartRenderMode.Gradient || AP.ChartMode == AudioPlotter.ChartRenderMode.FrequencyLinear;
            var presets = DisplayCharts?.ToList() ?? new System.Collections.Generic.List<BitmapOutput.DrawPreset>();
            var ps = phosphorSettings;
            lock (drawLock)
            {
                if (!Allocate()) return;
                int[] ys = span.Span.Select(s => (int)axisY.Val2Point(scale.Level(s))).ToArray();

                if (ps.Pseudo3D) phosphor.Shift(1, -1);
                if (ps.Blur) phosphor.Blur();
                phosphor.Fade(1 - ps.Decay);
                overlay.Clear();
                plain.Clear();

                foreach (var preset in presets)
                {
                    FastBitmap.HueToBgr(preset.Hue, out byte b, out byte g, out byte r);
                    if (preset.OnOverlay)
                        DrawSamples(overlay, span.Span, ys, gradient, b, g, r, preset.Intensity);
                    else
                        DrawSamples(phosphor, span.Span, ys, gradient, b, g, r, preset.Intensity * ps.Intensity / 100);
                }
                if (presets.Count == 0)
                    DrawSamples(plain, span.Span, ys, gradient, 255, 255, 255, 1);

                foreach (var marker in (span.Harmonics?.Values ?? Enumerable.Empty<SignalAnalyzer.Marker>()).Concat(span.Markers?.Values ?? Enumerable.Empty<SignalAnalyzer.Marker>()))
                {
                    int x = marker.Data.XPos, y = (int)axisY.Val2Point(scale.Level(marker.Data));
                    for (int d = -3; d <= 3; d++)
                    {
                        overlay.AddPixel(x + d, y, 255, 255, 255, 1);
                        overlay.AddPixel(x, y + d, 255, 255, 255, 1);
                    }
                }

                if (ps.Mode == PhosphorSettings.PhosphorMode.PhosphorTexture)
                    phosphor.Colorize(phosphorView, FastBitmap.HeatPalette);
                else
                    Buffer.BlockCopy(phosphor.pixelBuffer, 0, phosphorView.pixelBuffer, 0, phosphor.pixelBuffer.Length);
            }
            Present();
        }

        private static void DrawSamples(FastBitmap target, SignalAnalyzer.ViewSample[] samples, int[] ys, bool gradient, byte b, byte g, byte r, double intensity)
        {
            for (int i = 0; i < samples.Length; i++)
            {
                if (gradient)
                    target.DrawGradient(samples[i].XPos, ys[i], target.PixelHeight - 1, b, g, r, intensity);
                else
                    target.AddPixel(samples[i].XPos, ys[i], b, g, r, intensity);
            }
        }

        /// <summary>
        /// Draws the time signal across the chart, full scale (±1) over the full height.
        /// </summary>
        public void DrawWave(double[] signal)
        {
            if (signal == null || signal.Length == 0) return;
            lock (drawLock)
            {
                if (!Allocate()) return;
                plain.Clear();
                int w = plain.PixelWidth, h = plain.PixelHeight;
                for (int i = 0; i < signal.Length; i++)
                {
                    plain.AddPixel((int)((long)i * w / signal.Length), (int)((1 - signal[i]) * (h - 1) / 2), 255, 255, 255, 1);
                }
            }
            Present();
        }

        /// <summary>
        /// Saves the whole chart (axes and layers) as a PNG; call on the UI thread.
        /// </summary>
        public void SaveImage(string path)
        {
            var image = new RenderTargetBitmap(Math.Max(1, (int)ActualWidth), Math.Max(1, (int)ActualHeight), 96, 96, PixelFormats.Pbgra32);
            image.Render(this);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(image));
            using (var stream = File.Create(path))
                encoder.Save(stream);
        }

        private bool Allocate()
        {
            int w = width, h = height;
            if (w < 1 || h < 1) return false;
            if (phosphor == null || phosphor.PixelWidth != w || phosphor.PixelHeight != h)
            {
                phosphor = BitmapFactory.New(w, h);
                phosphorView = BitmapFactory.New(w, h);
                plain = BitmapFactory.New(w, h);
                overlay = BitmapFactory.New(w, h);
            }
            return true;
        }

        /// <summary>
        /// Copies the bitmaps into the image layers on the UI thread, at most one pending copy.
        /// </summary>
        private void Present()
        {
            if (presentPending) return;
            presentPending = true;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                presentPending = false;
                lock (drawLock)
                {
                    if (phosphorView == null) return;
                    phosphorView.Invalidate2();
                    plain.Invalidate2();
                    overlay.Invalidate2();
                    AP.PhosphorLayer.Source = phosphorView.Source3;
                    AP.NoPhosphorLayer.Source = plain.Source3;
                    AP.OverlayLayer.Source = overlay.Source3;
                }
            }));
        }

        public class PhosphorSettings
        {
            /// <summary>
            /// Brightness of the phosphor presets, 0..100.
            /// </summary>
            public double Intensity = 50;
            /// <summary>
            /// Share of the phosphor light lost each frame, 0..1.
            /// </summary>
            public double Decay = 0.2;
            public bool Blur;
            /// <summary>
            /// Earlier frames drift up and right, like a waterfall seen from the side.
            /// </summary>
            public bool Pseudo3D;
            public PhosphorMode Mode = PhosphorMode.PhosphorTexture;

            public enum PhosphorMode
            {
                /// <summary>
                /// The phosphor's brightness coloured through the heat palette.
                /// </summary>
                [Display("Heat")]
                PhosphorTexture,
                /// <summary>
                /// Each preset keeps its own hue.
                /// </summary>
                [Display("Hue")]
                Hue,
            }
        }

        public class BitmapOutput
        {
            /// <summary>
            /// One trace of the spectrum chart: its colour (Hue 0..360, Intensity 0..1) and layer.
            /// </summary>
            public class DrawPreset : ChangesNotifier
            {
                public double Intensity { get; set; }
                public double Hue { get; set; }
                public bool OnOverlay { get; set; }
            }

            public enum DrawShape
            {
                Dot,
                Gradient,
            }

            public enum DrawSource
            {
                Spectrum,
                Waveform,
            }

            public enum MarkerShape
            {
                Cross,
            }

            public enum MarkerSource
            {
                Harmonics,
                Markers,
            }
        }
    }
}
