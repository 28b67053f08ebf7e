using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using SOLRIZO.FFT;
using SOLRIZO.FFT.MKLWrapper;
using SOLRIZO.SoundIO;
using SOLRIZO.Tools;
using SOLRIZO.UI;
using static SOLRIZO.SoundIO.SoundRecorder;
using static SA01.FFTAnalyzer.PerformanceData;

namespace SA01.FFTAnalyzer
{
    /// <summary>
    /// The analyzer engine without its charts: runs the recorder, and per frame on its own
    /// thread takes a block of samples (SlidingBuffer, or SyncBuffer when wave averaging is on),
    /// its spectrum (FFTMKLF), the spectra math of both channels and the measurement view
    /// (SignalAnalyzer), fills the statistics and sends the frame to the web socket clients.
    /// </summary>
    public class FFTAnalyzerBase : IDisposable
    {
        public enum ProcessingStates
        {
            Ready = 0,
            Starting = 2,
            Alive = 4,
            /// <summary>
            /// Threads stopped, last spectrum kept: RunOnceSync shows it again.
            /// </summary>
            Suspended = 5,
            Shutdown = 6
        }

        public FFTAnalyzerModel Settings { get; private set; }

        private SoundRecorder recorder;
        private bool recorderHandedOn;
        private CancellationTokenSource abort;
        private readonly List<Thread> threads = new List<Thread>();
        protected readonly object frameLock = new object();
        private readonly FFTMKLF fftLeft = new FFTMKLF();
        private readonly FFTMKLF fftRight = new FFTMKLF();
        private readonly FFT.FFTAverage xcorrAverage = new FFT.FFTAverage();
        private readonly Stopwatch fpsClock = new Stopwatch();
        private readonly Stopwatch webClock = Stopwatch.StartNew();
        private int fpsFrames, spectraCount, xcorrCount;
        private double fps;
        private FFTResult lastResult;
        protected double[] lastWave;
        protected volatile bool hasNewFrame;
        private static WebServer web;

        /// <summary>
        /// The frames shown; Display.Current is the newest averaged view.
        /// </summary>
        public SignalAnalyzer.Display Display { get; } = new SignalAnalyzer.Display();

        public FFTAnalyzerBase(FFTAnalyzerModel model)
        {
            Settings = model;
        }

        /// <summary>
        /// Reading it hands the recorder on (RESTART keeps it running for the next controller), so
        /// Dispose no longer stops it.
        /// </summary>
        public SoundRecorder Recorder
        {
            get
            {
                recorderHandedOn = true;
                return recorder;
            }
            set
            {
                recorder = value;
                recorderHandedOn = false;
                Settings.RecordingState = value != null && value.IsRunning ? ProcessingStates.Alive : ProcessingStates.Ready;
            }
        }

        /// <summary>
        /// Creates and starts the recorder the device settings describe; null when it runs, else
        /// the error to show.
        /// </summary>
        public string StartRecorder()
        {
            try
            {
                Settings.RecordingState = ProcessingStates.Starting;
                recorder = Settings.DeviceInfo.RecorderFactory.CreateInstance();
                recorderHandedOn = false;
                // The recording goes to the program's documents folder; "aaa2" becomes the device
                // name.
                recorder.FilePath = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\SOLRIZO SA01\\aaa2.wav";
                recorder.Start();
                Settings.RecordingState = ProcessingStates.Alive;
                return null;
            }
            catch (Exception ex)
            {
                recorder = null;
                Settings.RecordingState = ProcessingStates.Ready;
                return ex.Message;
            }
        }

        public void StopRecorder()
        {
            recorder?.Stop();
            recorder = null;
            Settings.RecordingState = ProcessingStates.Ready;
        }

        /// <summary>
        /// Prepares the analysis of the recorder's rate (the resampler's source rate, also for a
        /// recorder handed on); false when there is no recorder.
        /// </summary>
        public bool StartFFT()
        {
            if (recorder == null) return false;
            Settings.ResamplerInfo.SRCSettings.SRC_SourceFs = recorder.Fs;
            Settings.ResamplerInfo.InitSRCSettings();
            Settings.ProcessingState = ProcessingStates.Starting;
            if (Settings.HasWWW && web == null) web = new WebServer();
            return true;
        }

        public void InitThreads()
        {
            abort = new CancellationTokenSource();
            var token = abort.Token;
            fpsClock.Restart();
            for (int i = 0; i < Settings.ThreadCount; i++)
            {
                var thread = new Thread(() => Loop(token)) { IsBackground = true, Name = "FFT " + i };
                threads.Add(thread);
                thread.Start();
            }
            Settings.ProcessingState = ProcessingStates.Alive;
        }

        public virtual void KillThreads()
        {
            abort?.Cancel();
            foreach (var thread in threads) thread.Join(2000);
            threads.Clear();
            Settings.ProcessingState = ProcessingStates.Suspended;
        }

        /// <summary>
        /// Stops the threads and, unless it was handed on, the recorder.
        /// </summary>
        public void Dispose()
        {
            KillThreads();
            if (!recorderHandedOn) StopRecorder();
            Settings.ProcessingState = ProcessingStates.Ready;
        }

        public void SwitchSettings(FFTAnalyzerModel model)
        {
            lock (frameLock)
            {
                model.ProcessingState = Settings.ProcessingState;
                model.RecordingState = Settings.RecordingState;
                Settings = model;
            }
        }

        /// <summary>
        /// Computes the view of the last spectrum again, frames times, and shows it (resize and
        /// zoom while suspended).
        /// </summary>
        public void RunOnceSync(int frames)
        {
            for (int i = 0; i < frames && lastResult != null; i++)
            {
                View(lastResult);
                Render();
            }
        }

        /// <summary>
        /// Shows the newest frame; the engine alone has nothing to show it on.
        /// </summary>
        protected virtual void Render()
        {
            hasNewFrame = false;
        }

        /// <summary>
        /// Pixel column of each bin and the view's width: one pixel a bin without a chart.
        /// </summary>
        protected virtual int[] PixelMap(int bins, double binWidth, out int width)
        {
            width = bins;
            return Enumerable.Range(0, bins).ToArray();
        }

        private void Loop(CancellationToken token)
        {
            var pace = Stopwatch.StartNew();
            while (!token.IsCancellationRequested)
            {
                pace.Restart();
                try
                {
                    Frame(token);
                }
                catch (Exception)
                {
                    Thread.Sleep(100);
                }
                int wait = (int)(1000 / Settings.FPS - pace.ElapsedMilliseconds);
                if (wait > 0) Thread.Sleep(wait);
            }
        }

        /// <summary>
        /// One frame: samples, spectra, spectra math, view, statistics.
        /// </summary>
        private void Frame(CancellationToken token)
        {
            var model = Settings;
            var rec = recorder;
            if (rec == null) return;
            var math = model.MathInfo;
            var avg = model.AVGInfo;
            int N = (int)model.SamplingInfo.FFTResolution.Value;
            int slide = Math.Max(1, Math.Min(N, (int)(rec.Fs / model.FPS)));
            WaveMath waveMath = math.WaveMathOperation.Value;

            AudioBuffer buffer;
            if (avg.AVG_SyncTime.IntValue > 1)
                buffer = rec.SyncBuffer(N, slide, FilterType.FastMean, avg.AVG_SyncTime.IntValue, avg.AVG_SyncTriggerSource.Value, avg.AVG_SyncTriggerResolution.IntValue,
                    avg.AVG_Residual.Value == AVG_Residual.Residual, token, math.Math_L_dB, math.Math_R_dB, waveMath, model.ResamplerInfo.SRCSettings);
            else
                buffer = rec.SlidingBuffer(N, slide, token, math.Math_L_dB, math.Math_R_dB, waveMath, model.ResamplerInfo.SRCSettings);
            if (token.IsCancellationRequested || buffer.Length < N) return;

            var left = new double[N];
            buffer.CopyTailTo(left, 0);
            double[] right = null;
            if (buffer.IsDualChannel)
            {
                right = new double[N];
                buffer.CopyTailTo(right, 1);
            }

            double fs = rec.Fs * rec.FsMultiplier;
            var operation = math.SpectraMathOperation.Value;
            bool vector = math.NumericMode.Value == NumericMathMode.Vector || operation == FFTResult.MathOperations.CrossCorrelation;
            var type = right != null && vector && operation != FFTResult.MathOperations.None ? ResultType.Complex : ResultType.Power;
            var window = model.SamplingInfo.FFTWindowType.Value;
            int spectraDepth = avg.AVG_SyncFFT.IntValue;
            FFTResult result = fftLeft.ForwardR2C_AVG(fs, left, window, spectraDepth, false, type);
            if (right != null && operation != FFTResult.MathOperations.None)
            {
                FFTResult resultRight = fftRight.ForwardR2C_AVG(fs, right, window, spectraDepth, false, type);
                result = FFTResult.Math(result, resultRight, operation, vector, math.MergeMode.Value,
                    (int)(math.Math_Merge_Center / result.BinWidth), (int)(math.Math_Merge_Span / result.BinWidth));
                if (result == null) return;
                if (operation == FFTResult.MathOperations.CrossCorrelation)
                {
                    xcorrAverage.Average(result, math.XCorrDepth.IntValue);
                    xcorrCount = Math.Min(xcorrCount + 1, math.XCorrDepth.IntValue);
                }
            }
            spectraCount = Math.Min(spectraCount + 1, spectraDepth);

            View(result);
            lock (frameLock)
            {
                lastResult = result;
                lastWave = left;
            }
            hasNewFrame = true;

            Statistics(buffer.BufferStatus, N, fs, left, right);
            Publish();
        }

        /// <summary>
        /// Measurement view of a spectrum on the chart's pixels, with the model's markers, noise
        /// floor and display averaging.
        /// </summary>
        private void View(FFTResult result)
        {
            var model = Settings;
            var measurement = model.Analyzer.Settings;
            int bins = result.ResultType == ResultType.Complex ? result.RE.Length : result.Power.Length;
            int[] xcache = PixelMap(bins, result.BinWidth, out int width);
            var markers = model.Markers.ToDictionary(m => m.Key, m => SignalAnalyzer.Marker.Center(SignalAnalyzer.Marker.MarkerCategory.Marker, m.Key, Nicify.NicifyHz(m.Value), m.Value, measurement.BW_MeasurementMarker));
            int bw = model.AVGInfo.AVG_Bins.IntValue > 1 ? model.AVGInfo.AVG_Bins.IntValue : 0;
            var span = new SignalAnalyzer.ViewSpan(result, model.AVGInfo.AVG_VBW.IntValue, xcache, width, markers, bw, measurement);
            if (span.Span == null) return;
            SignalAnalyzer.ViewSpan.CalcNoiseFloor(ref span, measurement.SpursThreshold.IntValue);
            lock (frameLock) Display.Insert(span, model.AVGInfo.AVG_ViewFFT.IntValue);
        }

        private void Statistics(BufferStatusInfo status, int N, double fs, double[] left, double[] right)
        {
            var performance = Settings.Performance;
            var avg = Settings.AVGInfo;
            fpsFrames++;
            if (fpsClock.ElapsedMilliseconds >= 1000)
            {
                fps = fpsFrames * 1000.0 / fpsClock.ElapsedMilliseconds;
                fpsFrames = 0;
                fpsClock.Restart();
            }
            performance.Update(PerformanceItemType.ADCLeft, status.Peak * 100, 100);
            performance.Update(PerformanceItemType.ADCRight, status.Peak2 * 100, 100);
            performance.Update(PerformanceItemType.BUF_New, status.NewSamples, N);
            performance.Update(PerformanceItemType.BUF_Old, status.TruncatedSamples, N);
            performance.Update(PerformanceItemType.BUF_Input, status.InputBufferLen, N);
            performance.Update(PerformanceItemType.BUF_FFT, status.SlideBufferLen, N);
            performance.Update(PerformanceItemType.FPS, fps, Settings.FPS);
            performance.Update(PerformanceItemType.FFT, N, fs);
            performance.Update(PerformanceItemType.Level, Level(left), 0);
            if (right != null)
            {
                performance.Update(PerformanceItemType.LevelLeft, Level(left), 0);
                performance.Update(PerformanceItemType.LevelRight, Level(right), 0);
            }
            performance.Update(PerformanceItemType.AVG_Wave, status.AVGCount, avg.AVG_SyncTime.IntValue);
            performance.Update(PerformanceItemType.AVG_Spectra, spectraCount, avg.AVG_SyncFFT.IntValue);
            performance.Update(PerformanceItemType.AVG_Display, Display.Data.Count, avg.AVG_ViewFFT.IntValue);
            performance.Update(PerformanceItemType.AVG_XCorr, xcorrCount, Settings.MathInfo.XCorrDepth.IntValue);
        }

        /// <summary>
        /// RMS level in dB, 0 dB for a full-scale sine.
        /// </summary>
        private static double Level(double[] signal)
        {
            return 10 * Math.Log10(2 * signal.Sum(a => a * a) / signal.Length);
        }

        /// <summary>
        /// Sends the view's levels to the web socket clients, at most every 20 ms.
        /// </summary>
        private void Publish()
        {
            if (!Settings.HasWWW || web == null || webClock.ElapsedMilliseconds < 20 || Display.Current?.Span == null) return;
            webClock.Restart();
            var scale = Settings.ScaleInfo;
            web.Send(new WebMessage<double[]> { Category = "ChartData", Data = Display.Current.Span.Select(s => scale.Level(s)).ToArray() });
        }
    }
}
