/*
 * Captures two-channel audio, turns it into doubles, mixes or keeps the channels according to a
 * WaveMath mode, and hands out blocks of fftLength samples for analysis. Capture events reach
 * Zz_DataAvailable, which decodes each frame and passes left/right pairs to SetData. SetData
 * applies the gains and fills the concurrent input queues buffer and buffer2. Buffer drains those
 * queues, writes the first channel to a WAV file and can resample through a DSRC. SlidingBuffer
 * and SyncBuffer move its output into the sliding queues and cut the window; SyncBuffer also
 * aligns each window to a trigger pattern and can average it over calls. SetDevice, SetSampling,
 * Start and Stop are virtual hooks for subclasses such as those listed in the XmlInclude
 * attributes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Xml.Serialization;
using NAudio.Wave;
using SOLRIZO.Tools.Filters;
using SOLRIZO.UI.Tools;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.IO;
using MathNet.Numerics.IntegralTransforms;
using System.Numerics;
using SOLRIZO.Tools;

namespace SOLRIZO.SoundIO
{
    /// <summary>
    /// These attributes let XmlSerializer write and read the listed subclasses wherever a
    /// SoundRecorder is declared, so a saved setup restores the concrete device type.
    /// </summary>
    [XmlInclude(typeof(SoundRecorderWASAPIEx))]
    [XmlInclude(typeof(SoundRecorderASIO))]
    [XmlInclude(typeof(SoundRecorderDUMMY))]
    [XmlInclude(typeof(SoundRecorderWASAPIGlobal))]
    [XmlInclude(typeof(SoundRecorderMME))]
    [XmlInclude(typeof(SoundRecorderWASAPIShared))]
    public class SoundRecorder : SignalGen
    {
        /// <summary>
        /// Holds the resampling options handed to Buffer on every call. Buffer keeps a private
        /// clone and compares each new set against it to decide whether its converter must be
        /// rebuilt.
        /// </summary>
        public class SRCSettings : ChangesNotifier
        {
            /// <summary>
            /// Buffer acts on a result other than Equals, and it checks Init and CleanBuffer to
            /// decide whether the low-pass FIR is recalculated.
            /// </summary>
            public enum EquityLevel { Equals, Parameter, Init, CleanBuffer }

            public SRCSettings()
            {

            }
            private bool _SRC_CoherentSampling = false;
            public bool SRC_CoherentSampling
            {
                get { return _SRC_CoherentSampling; }
                set { SetField(ref _SRC_CoherentSampling, value, "SRC_CoherentSampling"); }
            }
            private bool _SRC_Enabled = false;
            public bool SRC_Enabled
            {
                get { return _SRC_Enabled; }
                set { SetField(ref _SRC_Enabled, value, "SRC_Enabled"); }
            }

            private double _SRC_TargetFs = 0;
            public double SRC_SourceFs
            {
                get { return _SRC_SourceFs; }
                set { SetField(ref _SRC_SourceFs, value, "SRC_SourceFs"); }
            }

            private double _SRC_SourceFs = 0;
            public double SRC_TargetFs
            {
                get { return _SRC_TargetFs; }
                set { SetField(ref _SRC_TargetFs, value, "SRC_TargetFs"); }
            }
            private bool _SRC_PLL = false;
            public bool SRC_PLL
            {
                get { return _SRC_PLL; }
                set { SetField(ref _SRC_PLL, value, "SRC_PLL"); }
            }
            private bool _SRC_PLL_Filter = true;
            public bool SRC_PLL_Filter
            {
                get { return _SRC_PLL_Filter; }
                set { SetField(ref _SRC_PLL_Filter, value, "SRC_PLL_Filter"); }
            }
            private double _SRC_PLL_Carrier = 1000;
            public double SRC_PLL_Carrier
            {
                get { return _SRC_PLL_Carrier; }
                set { SetField(ref _SRC_PLL_Carrier, value, "SRC_PLL_Carrier"); }
            }

            private int _SRC_FineTune = 0;
            public int SRC_FineTune
            {
                get { return _SRC_FineTune; }
                set { SetField(ref _SRC_FineTune, value, "SRC_FineTune"); }
            }

            /// <summary>
            /// This is a plain field, so unlike the properties above it raises no change
            /// notification. It still takes part in Equals and Clone.
            /// </summary>
            public bool LeftChannelSync = true;

            /// <summary>
            /// This overloads object.Equals rather than overriding it. It returns only Equals or
            /// CleanBuffer: a difference in any of the nine compared values gives CleanBuffer.
            /// </summary>
            public EquityLevel Equals(SRCSettings B)
            {
                if (this.SRC_Enabled != B.SRC_Enabled)
                    return EquityLevel.CleanBuffer;

                if (this.SRC_Enabled != B.SRC_Enabled || this.SRC_PLL != B.SRC_PLL ||
                    this.SRC_CoherentSampling != B.SRC_CoherentSampling ||
                    this.SRC_PLL_Carrier != B.SRC_PLL_Carrier ||
                    this.SRC_PLL_Filter != B.SRC_PLL_Filter ||
                    this.SRC_FineTune != B.SRC_FineTune || this.LeftChannelSync != B.LeftChannelSync ||
                    this.SRC_SourceFs != B.SRC_SourceFs || this.SRC_TargetFs != B.SRC_TargetFs)
                    return EquityLevel.CleanBuffer;

                return EquityLevel.Equals;
            }
            /// <summary>
            /// Copies all nine values, so later edits to the caller's settings object do not reach
            /// the copy that Buffer keeps in SRC_Settings.
            /// </summary>
            public SRCSettings Clone()
            {
                return new SRCSettings()
                {
                    SRC_PLL = this.SRC_PLL,
                    SRC_PLL_Filter = this.SRC_PLL_Filter,
                    SRC_Enabled = this.SRC_Enabled,
                    SRC_PLL_Carrier = this.SRC_PLL_Carrier,
                    SRC_TargetFs = this.SRC_TargetFs,
                    SRC_SourceFs = this.SRC_SourceFs,
                    SRC_CoherentSampling = this.SRC_CoherentSampling,
                    SRC_FineTune = this.SRC_FineTune,
                    LeftChannelSync = this.LeftChannelSync
                };
            }


        }

        /// <summary>
        /// Invoked at the end of Stop, after the writer has been closed and IsRunning cleared.
        /// </summary>
        [XmlIgnore]
        public Action OnStop;
        [XmlIgnore]
        public bool IsRunning = false;

        /// <summary>
        /// Created lazily by WriteSamples on the first write after a start, and disposed and
        /// cleared by Stop.
        /// </summary>
        [XmlIgnore]
        public WaveWriter waveWriter;

        #region Parameter
        /// <summary>
        /// bitDepth, format, channels and blockSize (bytes per interleaved frame) together choose
        /// and drive the decoding branch in Zz_DataAvailable. blockSize is used as a divisor there,
        /// so it must be non-zero before data arrives.
        /// </summary>
        internal int bitDepth;
        /// <summary>
        /// Capture rate in Hz. It is the WAV file rate and the input rate of the resampler.
        /// </summary>
        public int Fs;
        public ListItemList Device { get { return _Device; } set { _Device = value; } }
        private ListItemList _Device = new ListItemList();
        public ListItemList SampleRate { get; set; } = new ListItemList();
        public ListItemList BitDepth { get; set; } = new ListItemList();
        public ListItemList Channels { get; set; } = new ListItemList();
        internal int channels = 0;
        public bool WriteToFile { get; set; } = true;
        /// <summary>
        /// An "aaa2" in this path is replaced by the cleaned device name when the file is opened.
        /// </summary>
        public string FilePath { get; set; } = @"c:\s3t\aaa.wav";
        internal int blockSize = 0;
        internal WaveFormatEncoding format;
        string _ErrorMessage;
        public string ErrorMessage { get { return _ErrorMessage; } set { SetField(ref _ErrorMessage, value, "ErrorMessage"); } }
        /// <summary>
        /// The resampling settings Buffer last applied; Buffer replaces this with a clone when the
        /// passed settings differ.
        /// </summary>
        public SRCSettings SRC_Settings = new SRCSettings();
        public WaveMath ChannelMath;


        #endregion
        
        /// <summary>
        /// Scales for integer samples: 16-bit values are divided by shortVal and 32-bit integers by
        /// intVal, which maps full scale to about ±1.
        /// </summary>
        internal double shortVal = 32767.0;
        internal double intVal = 2147483647;
        [XmlIgnore]
        public ConcurrentQueue<double> buffer = new ConcurrentQueue<double>();
        [XmlIgnore]
        public ConcurrentQueue<double> buffer2 = new ConcurrentQueue<double>();

        [XmlIgnore]
        Queue<double> slidingBuffer = new Queue<double>();
        [XmlIgnore]
        Queue<double> slidingBuffer2 = new Queue<double>();
        #region Math
        [XmlIgnore]
        public double Math_L_Gain = 1.0d;
        [XmlIgnore]
        public double Math_R_Gain = 1.0d;
        /// <summary>
        /// Ratio of output to input rate of the resampler, for example 96000 / 48000 = 2. Buffer
        /// sets it back to 1 when resampling is switched off.
        /// </summary>
        public double FsMultiplier = 1;
        public long BufferStart;
        [XmlIgnore]
        private static readonly object _locker = new object();
        
        #endregion

        #region SRC
        public int Decimation = 1;
        public double DecimationNum = 1;
        int DecimationPos = 1;
        double[] B1 = new double[20];
        double[] B2 = new double[20];
        double DecimateC1;
        double DecimateC2;
        DSRC SRC_CH1;
        DSRC SRC_CH2;
        int B_Pos;


        FIRFilter F2 = new FIRFilter(48000, 1100, 909.090909090909090909, 331, FIRFilter.FIRType.LowPass, 4.0);
        BiquadProcessor F3 = new BiquadProcessor(new BaseDigiFilter[] {
            new DigiBiquadFilters.BandPassFunction(new FilterParam { dB = 0, F = 1000, Q = 23.7 }, 48000),
            new DigiBiquadFilters.BandPassFunction(new FilterParam { dB = 0, F = 1000, Q = 23.7 }, 48000),
            new DigiBiquadFilters.PEQFunction(new FilterParam { dB = -140, F = 2800, Q = 26.7 }, 48000),
            new DigiBiquadFilters.PEQFunction(new FilterParam { dB =  -140, F = 357.14285714285717, Q = 26.7 }, 48000) });
        BiquadProcessor F = new BiquadProcessor(new BaseDigiFilter[] {
            new DigiBiquadFilters.BandPassFunction(new FilterParam { dB = 0, F = 1200, Q = 2.7 }, 48000),
            new DigiBiquadFilters.BandPassFunction(new FilterParam { dB = 0, F = 833.3333333333334, Q = 2.7 }, 48000) });

        #endregion
        #region Sliding
        /// <summary>
        /// Shared empty list that Buffer returns as the second channel when not in DualChannel
        /// mode.
        /// </summary>
        readonly List<double> empty_buffer = new List<double>();
        #endregion

        #region Sync
        /// <summary>
        /// Sync state for SyncBuffer. TriggerSignal is the pattern searched for in each new block.
        /// AvgSignal and AvgSignal2 are the running sums for FastMean. prevFFTLength and prevMaxAVG
        /// detect changes that force this state to be rebuilt.
        /// </summary>
        public double[] TriggerSignal = new double[10];
        public double[] AvgSignal = new double[10];
        public double[] AvgSignal2 = new double[10];
        public double MaxAvg = 1000;
        public double AVGCount = 0;
        int prevFFTLength = 0;
        int prevMaxAVG;
        List<double> devStats = new List<double>();

        
        #endregion

        /// <summary>
        /// The base class only raises the flag; device subclasses can override this to open their
        /// capture.
        /// </summary>
        public virtual void Start()
        {
            IsRunning = true;
        }
        /// <summary>
        /// The writer is disposed before IsRunning is cleared and OnStop runs; a new start writes
        /// a new file.
        /// </summary>
        public virtual void Stop()
        {
            if (waveWriter != null)
                waveWriter.Dispose();
            waveWriter = null;
            IsRunning = false;
            OnStop?.Invoke();
        }
        
        /// <summary>
        /// SetDevice is virtual, so an override runs here before the derived class's own
        /// constructor body.
        /// </summary>
        public SoundRecorder()
        {
            ErrorMessage = SetDevice();
        }
        /// <summary>
        /// Re-subscribes to changes of the Device list so that choosing another device refreshes
        /// the sampling options. The (Device as ChangesNotifier) cast relies on ListItemList
        /// deriving from ChangesNotifier.
        /// </summary>
        public virtual string SetDevice()
        {
            if (Device != null)
            {
                // Removed first, so SetDevice running again (after loading) hooks the list once.
                (Device as ChangesNotifier).PropertyChanged -= Device_PropertyChanged;
                (Device as ChangesNotifier).PropertyChanged += new PropertyChangedEventHandler(Device_PropertyChanged);
            }
            return "";
        }

        public virtual string SetSampling()
        {
            return "";
        }

        /// <summary>
        /// Reacts only when the list's Value changes. It empties Channels and lets SetSampling
        /// rebuild them; any exception ends up as text in ErrorMessage instead of propagating.
        /// </summary>
        private void Device_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != "Value") return;
            try
            {
                Channels.Clear();
                ErrorMessage = SetSampling();
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
            }
        }
        /// <summary>
        /// After XML loading, the device hook and sampling options are set up again. Messages from
        /// both calls are joined, so an error from either stays visible.
        /// </summary>
        public override void Deserialized()
        {
            try
            {
                Channels.Clear();
                ErrorMessage = SetDevice();
                ErrorMessage += SetSampling();

            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
            }
            base.Deserialized();
        }
        
        /// <summary>
        /// Replaces each run of characters that are invalid in file names with "_", and also a
        /// trailing run of dots together with any invalid characters before it. For example, "Line:
        /// In." becomes "Line_ In_".
        /// </summary>
        private static string MakeValidFileName(string name)
        {
            string invalidChars = Regex.Escape(new string(Path.GetInvalidFileNameChars()));
            string invalidRegStr = string.Format(@"([{0}]*\.+$)|([{0}]+)", invalidChars);
            return Regex.Replace(name, invalidRegStr, "_");

            
        }
        /// <summary>
        /// Only the first channel (or the mixed mono stream) reaches the file, because Buffer
        /// passes just its first list here, before any resampling.
        /// </summary>
        public void WriteSamples(IEnumerable<double> samples)
        {
            if (!WriteToFile)
                return;
            if (FilePath == null)
                return;
            // The writer is created on the first write, mono at Fs, with "aaa2" in the path
            // replaced by the cleaned device name. A file that cannot be created goes to
            // ErrorMessage and ends the writing; the measurement goes on.
            if (waveWriter == null)
            {
                try
                {
                    waveWriter = new WaveWriter(FilePath.Replace("aaa2", MakeValidFileName(Device.SelectedItem)), Fs, 1);
                }
                catch (Exception ex)
                {
                    ErrorMessage = ex.Message;
                    WriteToFile = false;
                    return;
                }
            }
            waveWriter.Write(samples);
        }
       
        internal void TruncateExcessData()
        {

        }

        /// <summary>
        /// Converts interleaved capture bytes to doubles near ±1 and hands each frame to SetData.
        /// A frame holds one sample per channel; SetData is called on the second channel, paired
        /// with the stored first one, and further channels (loopback of a surround mix) are skipped.
        /// </summary>
        internal void Zz_DataAvailable(object sender, WaveInEventArgs e)
        {
            // Number of whole frames in the event buffer. With 16-bit stereo, blockSize is 4, so
            // 4096 recorded bytes give 1024 frames.
            int bufferLen = e.BytesRecorded / blockSize;
            // Carries the first channel's value of the current frame until channel 1 is reached. A
            // stream with only one channel therefore never calls SetData.
            double ch1 = 0.0;
            if (bitDepth == 16)
            {
                // WaveBuffer lays typed views over the same byte array, so ShortBuffer,
                // FloatBuffer and IntBuffer index samples rather than bytes.
                var wb = new WaveBuffer(e.Buffer);
                for (int n = 0; n < bufferLen; n++)
                {
                    for (int ch = 0; ch < channels; ch++)
                    {
                        var res = (wb.ShortBuffer[n * channels + ch] / shortVal);
                        if (ch == 0)
                            ch1 = res;
                        else if (ch == 1)
                            SetData(ch1, res);
                    }
                }
                TruncateExcessData();
                return;
            }
            // Float samples are already near ±1 and are passed through unscaled.
            if (bitDepth == 32 && format == WaveFormatEncoding.IeeeFloat)
            {
                var wb = new WaveBuffer(e.Buffer);
                for (int n = 0; n < bufferLen; n++)
                {
                    for (int ch = 0; ch < channels; ch++)
                    {
                        double res = (wb.FloatBuffer[n * channels + ch]);
                        if (ch == 0)
                            ch1 = res;
                        else if (ch == 1)
                            SetData(ch1, res);
                    }
                }
                TruncateExcessData();
                return;
            }


            if (bitDepth == 24)
            {
                // Bytes per sample. Stereo 6-byte frames give 3, and 8-byte frames give 4, of
                // which the low three bytes are read.
                int pad = blockSize / channels;
                for (int n = 0; n < bufferLen; n++)
                {
                    for (int ch = 0; ch < channels; ch++)
                    {
                        int idx = (n * channels + ch) * pad;
                        // The three little-endian bytes are placed in the top 24 bits of an int,
                        // so the sign bit of the most significant byte becomes the int's sign.
                        // Dividing by int.MaxValue then gives about ±1; for example, bytes 00 00
                        // 80 give -2147483648 and about -1.0.
                        double res = ((e.Buffer[idx + 2] << 24 | e.Buffer[idx + 1] << 16 | e.Buffer[idx] << 8)) / 2147483647.0;
                        if (ch == 0)
                            ch1 = res;
                        else if (ch == 1)
                            SetData(ch1, res);

                    }
                }
                TruncateExcessData();
                return;
            }
            // 32-bit integer samples are read through IntBuffer using the frame and channel index,
            // and scaled by intVal. Bit depths other than 16, 24 and 32 fall through without
            // queuing anything.
            if (bitDepth == 32 && format != WaveFormatEncoding.IeeeFloat)
            {
                int pad = blockSize / channels;
                var wb = new WaveBuffer(e.Buffer);
                for (int n = 0; n < bufferLen; n++)
                {
                    for (int ch = 0; ch < channels; ch++)
                    {
                        double res = (wb.IntBuffer[n * channels + ch] / intVal);
                        if (ch == 0)
                            ch1 = res;
                        else if (ch == 1)
                            SetData(ch1, res);
                    }
                }
                TruncateExcessData();
                return;
            }

        }
        /// <summary>
        /// Used when the channel math mode changes, because samples already queued were mixed under
        /// the old mode and would be combined with samples mixed the new way.
        /// </summary>
        public virtual void ClearBuffers()
        {
            this.slidingBuffer.Clear();
            this.slidingBuffer2.Clear();
            this.buffer = new ConcurrentQueue<double>();
            this.buffer2 = new ConcurrentQueue<double>();
        }
        /// <summary>
        /// Snapshot of queue sizes and peaks returned with each block, for display of buffer
        /// health.
        /// </summary>
        public class BufferStatusInfo
        {
            public double Peak;
            public double Peak2;
            public int NewSamples;
            public int TruncatedSamples;
            public int AVGCount;
            public int TrigerLength;
            public int InputBufferLen;
            public int SlideBufferLen;
            public int InputBufferLen2;
            public int SlideBufferLen2;
            public int FFTLength;
        }
        public BufferStatusInfo GetBufferInfos(int NewSamples, int TruncatedSamples, int fftLength, double PeakLeft, double PeakRight)
        {
            return new BufferStatusInfo()
            {
                Peak = PeakLeft,
                Peak2 = PeakRight,
                NewSamples = NewSamples,
                TruncatedSamples = TruncatedSamples,
                AVGCount = (int)AVGCount,
                TrigerLength = TriggerSignal.Length,
                InputBufferLen = buffer.Count,
                SlideBufferLen = slidingBuffer.Count,
                InputBufferLen2 = buffer2.Count,
                SlideBufferLen2 = slidingBuffer2.Count,
                FFTLength = fftLength
            };
        }
        public enum FilterType { None, FastMean = 2 }
        public enum TriggerSource { Average = 1, LastMatch = 2, Both = 3 };
        /// <summary>
        /// Returns the newest fftLength samples, continuing from the previous call. Whatever is
        /// left over from earlier calls stays at the front and is dropped once the queue grows past
        /// fftLength. The returned QueueBuffer is this recorder's own slidingBuffer, not a copy, so
        /// the next call changes what the caller holds.
        /// </summary>
        public SoundRecorder.AudioBuffer SlidingBuffer(int fftLength, int slideLength,  CancellationToken ABORT, double CH1Gain, double CH2Gain, WaveMath waveMath, SRCSettings src_settings)
        {

            // Shrinks the sync state back to 10-element arrays. A later SyncBuffer call rebuilds
            // it when its trigger length differs from 10.
            if (this.TriggerSignal.Length > 1)
            {
                this.TriggerSignal = new double[10];
                this.AvgSignal = new double[10];
                this.AvgSignal2 = new double[10];

            }

            int TruncatedSamples = 0;
            int NewSamples = 0;
            Math_L_dB = CH1Gain;
            Math_R_dB = CH2Gain;
            // This condition is true exactly when the stored mode differs from the requested one.
            if ((this.ChannelMath == WaveMath.DualChannel && waveMath != WaveMath.DualChannel) ||
                (this.ChannelMath != waveMath || (this.ChannelMath != WaveMath.DualChannel && waveMath == WaveMath.DualChannel)))
                this.ClearBuffers();
            this.ChannelMath = waveMath;
            // Blocks until at least slideLength new samples (before resampling) have arrived, or
            // until ABORT is signalled.
            var fresh_buff = Buffer(slideLength, ABORT, ref NewSamples, src_settings);
            
            foreach (var s in fresh_buff.Item1)
                this.slidingBuffer.Enqueue(s);
            foreach (var s in fresh_buff.Item2)
                this.slidingBuffer2.Enqueue(s);
            int len = this.slidingBuffer.Count;
            int len2 =this.slidingBuffer2.Count;
            // Drops the oldest samples so that exactly fftLength remain. For example, with 5000
            // queued and fftLength 4096, 904 are dequeued. The second queue is trimmed only in
            // DualChannel mode and only while it still has samples.
            if (len >= fftLength)
                for (int i = 0; i < len - fftLength; i++)
                {
                    TruncatedSamples++;
                    this.slidingBuffer.Dequeue();
                    if (this.ChannelMath == WaveMath.DualChannel && len2 > 0)
                    {
                        this.slidingBuffer2.Dequeue();
                        len2--;
                    }
                }
           
            return new AudioBuffer()
            {
                BufferStatus = GetBufferInfos(NewSamples, TruncatedSamples, fftLength, Peak1, Peak2),
                QueueBuffer = this.slidingBuffer,
                Length = this.slidingBuffer.Count(),
                
                QueueBuffer2 = this.slidingBuffer2.Count() == 0 ? null : this.slidingBuffer2,
                IsDualChannel = this.slidingBuffer2.Count() != 0,
                IsArray = false
            };

        }
        /// <summary>
        /// Reads Length samples in calls of at most 1000 each, checking ABORT between calls, and
        /// appends the results to the sliding queues. Remaining is reduced by the number of samples
        /// after resampling, so the last call may overshoot. It returns false only when cancelled.
        /// </summary>
        bool ReadChunked(int Length,  CancellationToken ABORT, ref int NewDataLength, SRCSettings src_settings)
        {
            int read_limit = Length;
            int Remaining = Length;
            if (read_limit > 1000)
                read_limit = 1000;
            while(Remaining > 0)
            {
                if (ABORT.IsCancellationRequested)
                    return false;
                var buff = Buffer(read_limit, ABORT, ref NewDataLength, src_settings);
                var buff2 = buff.Item1;
                var buff2b = buff.Item2;
                // Count forces the lazy Select to run, and that run is what enqueues each sample.
                Remaining -= buff2.Select(a => { this.slidingBuffer.Enqueue(a); return 0; }).Count();
                if (this.ChannelMath == WaveMath.DualChannel)
                    buff2b.Select(a => { this.slidingBuffer2.Enqueue(a); return 0; }).Count();

            }
            return true;
        }
        /// <summary>
        /// Drains everything available from the input queues, and keeps waiting in 20 ms sleeps
        /// until at least minLength first-channel samples have been collected. ABORT ends the wait
        /// early with what has been read so far. In DualChannel mode, the second queue must supply
        /// a sample for each first-channel sample within one 5 ms retry, otherwise an exception is
        /// thrown. The first list is written to the file, then passed through the resampler if
        /// SRC_Enabled is set.
        /// </summary>
        public Tuple<List<double>, List<double>> Buffer( int minLength,  CancellationToken ABORT, ref int NewDataLength, SRCSettings src_settings)
        {
            int counter = 0;
            // The extra 600 slots leave room for data that arrives beyond minLength before the
            // queue runs dry.
            List<double> buffer = new List<double>(minLength + 600);
            List<double> buffer2 = this.empty_buffer;
            if (this.ChannelMath == WaveMath.DualChannel)
                buffer2 = new List<double>(minLength + 600);
            double tmp = 0;
            while (!ABORT.IsCancellationRequested)
            {
                if (this.buffer.TryDequeue(out tmp))
                {
                    NewDataLength++;
                    buffer.Add(tmp);
                    if (this.ChannelMath == WaveMath.DualChannel)
                    {
                        if (this.buffer2.TryDequeue(out tmp))
                        {
                            buffer2.Add(tmp);
                        }
                        else
                        {
                            Thread.Sleep(5);
                            if (this.buffer2.TryDequeue(out tmp))
                            {
                                buffer2.Add(tmp);
                            }
                            else
                            {
                                throw new Exception("FFFF out of sync");
                            }

                        }
                    }
                    counter++;
                }
                else
                {
                    if (counter >= minLength)
                        break;
                    Thread.Sleep(20);
                }
            }
            
            WriteSamples(buffer);

            if (src_settings.SRC_Enabled)
            {

               
                // Any difference from the kept settings gives CleanBuffer, which both reconfigures
                // and rebuilds the converter below.
                SRCSettings.EquityLevel cleanFilters = this.SRC_Settings.Equals(src_settings);
                if (cleanFilters != SRCSettings.EquityLevel.Equals)
                    this.SRC_Settings = src_settings.Clone();
                
                int dfit = 8;
                double Target = Fs;
                double filter = 1000;
                if (this.SRC_Settings.SRC_PLL)
                {
                    dfit = 4;
                    Target = Fs;
                    if (this.SRC_Settings.SRC_CoherentSampling)
                        filter = ((int)(this.SRC_Settings.SRC_PLL_Carrier * 32 * 1024 / Fs)) * Fs / (32 * 1024.0);
                    else
                        filter = this.SRC_Settings.SRC_PLL_Carrier;
                }
                else if (this.SRC_Settings.SRC_TargetFs / Fs > 1.1)
                {
                    dfit = 4;
                    Target = this.SRC_Settings.SRC_TargetFs;
                }
                else
                {
                    dfit = 4;
                    Target = this.SRC_Settings.SRC_TargetFs;
                }
                // With PLL enabled, Target equals Fs, so the multiplier is 1. Otherwise it is
                // SRC_TargetFs / Fs.
                FsMultiplier = Target / Fs;
                dfit = 4;
                // Updates an existing converter in place. The zero-crossing filters are
                // recalculated only when the tracking frequency really changed.
                if (cleanFilters != SRCSettings.EquityLevel.Equals && SRC_CH1 != null)
                {
                   
                    this.SRC_CH1.Fs_IN = Fs;
                    this.SRC_CH1.Fs_OUT = Target;
                    this.SRC_CH1.Oversampling = dfit;
                    this.SRC_CH1.DoFilter = SRC_Settings.SRC_PLL_Filter;
                    this.SRC_CH1.PLL = SRC_Settings.SRC_PLL;
                    this.SRC_CH1.FineTune = SRC_Settings.SRC_FineTune;
                    if (this.SRC_CH1.TargetFrequency != filter)
                    {
                        this.SRC_CH1.TargetFrequency = filter;
                        this.SRC_CH1.Calc_ZeroCrossing_Filters();
                    }
                    if (cleanFilters == SRCSettings.EquityLevel.Init || cleanFilters == SRCSettings.EquityLevel.CleanBuffer)
                        SRC_CH1.Calc_LowPassFIR();

                }
                // A new converter is built when none exists or when the comparison asked for a
                // clean buffer, replacing the one updated above.
                if (this.SRC_CH1 == null || cleanFilters == SRCSettings.EquityLevel.CleanBuffer)
                    this.SRC_CH1 = new DSRC(fs_in: Fs, fs_out: Target, oversampling: dfit, bypass: false,
                    interpolationMode: DSRC.ResampleInterpolationMode.Quadratic,
                    DoPLL: this.SRC_Settings.SRC_PLL,
                    targetFrequency: filter,
                    doFilter: this.SRC_Settings.SRC_PLL_Filter,
                    fineTune : this.SRC_Settings.SRC_FineTune);



                // The first list passed to Convert is the left channel when LeftChannelSync is
                // set. Otherwise the right channel is passed first and the pair is swapped back,
                // so Item1 always stays the left channel.
                if (ChannelMath == WaveMath.DualChannel)
                {
                    if (this.SRC_Settings.LeftChannelSync)
                        return this.SRC_CH1.Convert(buffer, buffer2);
                    var tmp2 = this.SRC_CH1.Convert(buffer2, buffer);
                    return new Tuple<List<double>, List<double>>(tmp2.Item2, tmp2.Item1);
                }

                // In single-channel mode, only the first list is converted, and the shared empty
                // list is returned as the second.
                return new Tuple<List<double>, List<double>>(this.SRC_CH1.Convert(buffer, null).Item1, buffer2);

            }
            else
            {
                // Dropping the converter means the next enabled call builds a new one.
                // FsMultiplier goes back to 1 because no rate change is applied.
                if (SRC_CH1 != null)
                {
                    SRC_CH1 = null;
                    FsMultiplier = 1;
                }
                return new Tuple<List<double>, List<double>>(buffer, buffer2);
            }
        }
        #region Math
        /// <summary>
        /// Gain in decibels over the linear Math_L_Gain: 6 dB sets about 1.995, -6 dB about 0.501,
        /// and 0 dB sets 1. Math_R_dB works the same way for the right gain.
        /// </summary>
        public double Math_L_dB
        {
            get { return (Math.Log10(Math_L_Gain) * 20); }
            set { Math_L_Gain = Math.Pow(10, value / 20); }
        }
        public double Math_R_dB
        {
            get { return (Math.Log10(Math_R_Gain) * 20); }
            set { Math_R_Gain = Math.Pow(10, value / 20); }
        }
        #endregion
        #region Set-Data
        /// <summary>
        /// CH2 must be at least as long as CH1, since it is indexed with CH1's positions.
        /// </summary>
        public void SetData(double[] CH1, double[] CH2)
        {
           
            for (int i = 0; i < CH1.Length; i++)
            {
                this.SetData(CH1[i], CH2[i]);
            }
        }

        double _Peak1, _Peak2;
        /// <summary>
        /// Read-and-clear: each read returns the largest absolute sample seen since the previous
        /// read, then starts again from 0.
        /// </summary>
        public double Peak1
        {
            get
            {
                var a = _Peak1;
                this._Peak1 = 0;
                return a;
            }            
        }
        public double Peak2
        {
            get
            {
                var a = _Peak2;
                this._Peak2 = 0;
                return a;
            }
        }
        /// <summary>
        /// Peaks are taken from the raw samples before gain. The chosen mode then decides what is
        /// queued: one channel, their mean, difference, product or sum, or both channels into
        /// separate queues for DualChannel. A mode not matched here queues nothing.
        /// </summary>
        public void SetData(double ch1, double ch2)
        {
            if (Math.Abs(ch1) > _Peak1)
                this._Peak1 = Math.Abs(ch1);
            if (Math.Abs(ch2) > _Peak2)
                this._Peak2 = Math.Abs(ch2);
            if (this.ChannelMath == WaveMath.Left)
                this.buffer.Enqueue(ch1 * Math_L_Gain);
            else if (ChannelMath == WaveMath.Right)
                this.buffer.Enqueue(ch2 * Math_R_Gain);
            else if (ChannelMath == WaveMath.Average)
                this.buffer.Enqueue((ch1 * Math_L_Gain + ch2 * Math_R_Gain) / 2);
            else if (ChannelMath == WaveMath.Diff)
                this.buffer.Enqueue((ch1 * Math_L_Gain - ch2 * Math_R_Gain));
            else if (ChannelMath == WaveMath.Mul)
                this.buffer.Enqueue((ch1 * Math_L_Gain * ch2 * Math_R_Gain));
            else if (ChannelMath == WaveMath.Sum)
                this.buffer.Enqueue((ch1 * Math_L_Gain + ch2 * Math_R_Gain));
            else if (ChannelMath == WaveMath.DualChannel)
            {
                this.buffer.Enqueue((ch1 * Math_L_Gain));
                this.buffer2.Enqueue((ch2 * Math_R_Gain));
            }

            return;

        }


        #endregion
        
        /// <summary>
        /// Carries one block to the caller, either as arrays (IsArray true, from SyncBuffer) or as
        /// the live sliding queues (from SlidingBuffer). The second channel is null when the block
        /// is not dual-channel.
        /// </summary>
        public class AudioBuffer
        {
            [XmlIgnore]
            public Queue<double> QueueBuffer;
            [XmlIgnore]
            public double[] ArrayBuffer;

            [XmlIgnore]
            public Queue<double> QueueBuffer2;
            [XmlIgnore]
            public double[] ArrayBuffer2;

            [XmlIgnore]
            public BufferStatusInfo BufferStatus= new BufferStatusInfo();
            public int Length;
            public bool IsArray;
            public bool IsDualChannel;
            public AudioBuffer()
            {
                BufferStatus = new BufferStatusInfo();
                QueueBuffer = new Queue<double>();
                ArrayBuffer = new double[1];
                QueueBuffer2 = new Queue<double>();
                ArrayBuffer2 = new double[1];
                Length = 0;
                IsArray = true;
            }
            /// <summary>
            /// Copies the newest dest.Length values of src into dest. For example, with 10 queued
            /// and dest of length 4, the last 4 values (indexes 6 to 9) are copied. dest must be no
            /// longer than src, or the computed start index is negative.
            /// </summary>
            public void CopyTailTo(Queue<double> src, double[] dest)
            {
                int src_len = src.Count;
                int dest_len = dest.Length;
                if (dest_len == src_len)
                {
                    src.CopyTo(dest, 0);
                    return;
                }
                double[] temp = src.ToArray();
                Array.Copy(temp, temp.Length - dest_len, dest, 0, dest_len);
            }
            public void CopyTailTo(double[] src, double[] dest)
            {
                int src_len = src.Length;
                int dest_len = dest.Length;
                if (dest_len == src_len)
                {
                    Array.Copy(src, 0, dest, 0, dest.Length);
                    return;
                }
                Array.Copy(src, src.Length- dest_len, dest, 0, dest_len);

            }
            /// <summary>
            /// Channel 0 reads the first buffer and channel 1 the second; other channel numbers
            /// leave dest untouched.
            /// </summary>
            public void CopyTailTo(double[] dest, int channel)
            {
                if (channel == 0)
                {
                    if (this.IsArray)
                        CopyTailTo(ArrayBuffer, dest);
                    else
                        CopyTailTo(QueueBuffer, dest);
                }
                if (channel == 1)
                {
                    if (this.IsArray)
                        CopyTailTo(ArrayBuffer2, dest);
                    else
                        CopyTailTo(QueueBuffer2, dest);

                }
            }
        }
        /// <summary>
        /// Builds a window of fftLength samples whose middle matches the trigger pattern from the
        /// previous call, so a periodic signal stays still from block to block. With FastMean, it
        /// can also return the running mean of aligned windows, or with IsDiffOutput the current
        /// window's deviation from that mean. It returns null if ABORT is signalled while reading.
        /// </summary>
        public AudioBuffer SyncBuffer(
            int fftLength,
            int slideLength,
            FilterType filterType,
            int filterDepth,
            TriggerSource triggerSource,
            Int32 triggerResolution,
            bool IsDiffOutput,
            CancellationToken ABORT,
            double CH1Gain, double CH2Gain, WaveMath waveMath, SRCSettings src_settings)
        {
            
            int TruncatedSamples = 0;
            int NewSamples = 0;
            Math_L_dB = CH1Gain;
            Math_R_dB = CH2Gain;
            if ((this.ChannelMath == WaveMath.DualChannel && waveMath != WaveMath.DualChannel) ||
                (this.ChannelMath != waveMath || (this.ChannelMath != WaveMath.DualChannel && waveMath == WaveMath.DualChannel)))
                this.ClearBuffers();
            this.ChannelMath = waveMath;
            this.MaxAvg = filterDepth;
            int BLENGTH = triggerResolution;  // buffer array triger cross resolution;
            // The trigger pattern is fftLength / triggerResolution long, then halved until it is
            // no longer than 100000 / (4 × triggerResolution). For example, fftLength 65536 with
            // resolution 16 starts at 4096; against a limit of 1562 it is halved twice, to 1024.
            int TLENGTH = fftLength / BLENGTH; // check every BLENGTH in the range of TLENGTH
            while (TLENGTH > (100000/(triggerResolution * 4)))
                TLENGTH = TLENGTH / 2;
            int length = TLENGTH /2;
            // The first call fills a whole window. Later calls read half a trigger length, keeping
            // enough for fftLength plus the search range.
            if (this.slidingBuffer.Count() == 0)
                length = fftLength;
            if (this.slidingBuffer.Count() < fftLength + TLENGTH/2 + 10)
                if (!ReadChunked(length, ABORT, ref NewSamples, src_settings))
                    return null;
            


            // A new trigger length or window length makes the old pattern and sums useless. A new
            // pattern is taken from the middle of the current data, and averaging restarts.
            if (TriggerSignal.Length != TLENGTH || prevFFTLength != fftLength)
            {
                prevFFTLength = fftLength;
                TriggerSignal = this.slidingBuffer.Skip(fftLength / 2 - TLENGTH / 2).Take(TLENGTH).ToArray();
                AvgSignal = new double[fftLength];
                AvgSignal2 = new double[this.slidingBuffer2.Count > 0 ? fftLength : 0];
                AVGCount = 0;
            }
            if (prevMaxAVG != filterDepth || AvgSignal == null)
            {
                prevMaxAVG = filterDepth;
                AvgSignal = new double[fftLength];
                AvgSignal2 = new double[this.slidingBuffer2.Count > 0 ? fftLength : 0];
                AVGCount = 0;
            }

            double[] buffer_temp = this.slidingBuffer.ToArray();

            int argmin = 0;
            double minimal = 100000;
            double[] xbias, ybias;


            double Cross = 0;
            // The pattern is tried at every offset from the window's middle minus half the pattern
            // up to the data's end. Each offset is scored by the sum of absolute differences.
            // argmin records the centre of the best match. If no offset scores under 100000,
            // argmin stays 0 and nothing is dropped.
            int startpoint = fftLength / 2 - TLENGTH / 2;
            int endpoint = Math.Min(fftLength + TLENGTH / 2, buffer_temp.Length) - TLENGTH;
            for (int i = startpoint; i < endpoint; i++)
            {
                // check each startIdex point and insert TriggerSignal and check correlation as cross 
                for (int j = 0; j < TriggerSignal.Length; j++)
                {
                    Cross += Math.Abs(buffer_temp[i + j] - TriggerSignal[j]);
                }
                // Find Argmin of correlation
                if (minimal > Cross)
                {
                    minimal = Cross;
                    argmin = i + (TLENGTH / 2);
                }
                Cross = 0;

            }
            // Drops samples so that the best match's centre lands at fftLength / 2. In the example
            // above, a best offset of 32300 gives argmin 32812, and 44 samples are removed. The
            // second queue loses the same count only if it holds at least that many.
            for (int i = 0; i < argmin - fftLength / 2; i++)
            {
                this.slidingBuffer.Dequeue();
                TruncatedSamples++;
            }
            if (this.slidingBuffer2.Count() > (argmin - fftLength / 2 - 1))
                for (int i = 0; i < argmin - fftLength / 2; i++)
                    this.slidingBuffer2.Dequeue();

            // Tops the queue up so that a full window is still present after the trim.
            if (this.slidingBuffer.Count() <= fftLength)
                if (!ReadChunked(fftLength - this.slidingBuffer.Count() + 10, ABORT, ref NewSamples, src_settings))
                    return null;

            xbias = new double[1] { 0 };
            ybias = new double[1] { 0 };
            // AvgSignal and AvgSignal2 hold running sums, not means, and the output divides them
            // by AVGCount. Before the new block is added, the sums are scaled by (count-1)/count
            // until AVGCount + 1 is no more than filterDepth - 0.5. Example with filterDepth 4:
            // the count climbs 1, 2, 3. After that each call scales the sum by 2/3 and adds the
            // new block, and the count stays 3. A steady input x therefore gives a sum of 3x and a
            // mean of x. A filterDepth below 2 counts as 2, the current block alone.
            if(filterType == FilterType.FastMean)
            {
                // The floor of 2 and the 0.5 offset keep this a counted limit that integer
                // filterDepth values do not hit by rounding.
                double _minAvg = Math.Max(this.MaxAvg, 2) - 0.5;
                while (this.AVGCount + 1 > _minAvg)
                {
                    int j = 0;
                    foreach (double value in this.slidingBuffer)
                    {
                        this.AvgSignal[j] = this.AvgSignal[j] - (this.AvgSignal[j] / AVGCount);
                        j++;
                        if (j >= fftLength)
                            break;
                    }
                    j = 0;
                    foreach (double value in this.slidingBuffer2)
                    {
                        AvgSignal2[j] = AvgSignal2[j] - (AvgSignal2[j] / AVGCount);
                        j++;
                        if (j >= fftLength)
                            break;
                    }
                    AVGCount--;
                }
                int i = 0;
                foreach (double value in this.slidingBuffer)
                {
                    if (AVGCount > _minAvg)
                        AvgSignal[i] = AvgSignal[i] - (AvgSignal[i] / (AVGCount)) + value;
                    else
                        AvgSignal[i] = AvgSignal[i] + value;
                    i++;
                    if (i >= fftLength)
                        break;
                }
                i = 0;
                foreach (double value in this.slidingBuffer2)
                {
                    if (AVGCount > _minAvg)
                        AvgSignal2[i] = AvgSignal2[i] - (AvgSignal2[i] / (AVGCount)) + value;
                    else
                        AvgSignal2[i] = AvgSignal2[i] + value;
                    i++;
                    if (i >= fftLength)
                        break;
                }


                AVGCount++;
                if(!IsDiffOutput)
                {
                    xbias = AvgSignal.Select(a => (a) / AVGCount).ToArray();
                    ybias = AvgSignal2.Select(a => (a) / AVGCount).ToArray();

                }

                else
                {
                    xbias = AvgSignal.Select(a => (a) / AVGCount).ToArray();
                    ybias = AvgSignal2.Select(a => (a) / AVGCount).ToArray();
                    int i2 = 0;
                    // Subtracts the current block from the mean, leaving the average minus the
                    // newest aligned window. The second channel is treated only when it has more
                    // than 10 values, matching the dual-channel test on output.
                    foreach(double vv in this.slidingBuffer)
                    {
                        xbias[i2] = (xbias[i2]) - vv;
                        i2++;
                        if (i2 >= xbias.Length)
                            break;
                    }
                    i2 = 0;
                    if (ybias.Length > 10)
                    {
                        foreach (double vv in this.slidingBuffer2)
                        {
                            ybias[i2] = (ybias[i2]) - vv;
                            i2++;
                            if (i2 >= ybias.Length)
                                break;
                        }
                    }
                }
                if (AVGCount > _minAvg)
                    this.AVGCount = MaxAvg;
            }
            // Without filtering, the output is the aligned raw window itself.
            if (filterType == FilterType.None)
            {
                xbias = slidingBuffer.Take(fftLength).ToArray();
                ybias = slidingBuffer2.Take(fftLength).ToArray();
            }

            // Average takes the next pattern from the middle of the averaging sums. LastMatch and
            // Both take it from the newly aligned block.
            if (triggerSource == TriggerSource.Average)
                TriggerSignal = AvgSignal.Skip(fftLength / 2 - TLENGTH / 2).Take(TLENGTH).ToArray();
            else
                TriggerSignal = slidingBuffer.Skip(fftLength / 2 - TLENGTH / 2).Take(TLENGTH).ToArray();
            // Once more than three slide lengths are queued, two slide lengths are dropped from
            // the front, so the backlog stays bounded. For example, with slideLength 1024, more
            // than 3072 queued samples lose 2048.
            if (this.slidingBuffer.Count > 3 * slideLength)
            {
                for (int i = 0; i < 2 * slideLength; i++)
                {
                    this.slidingBuffer.Dequeue();
                    TruncatedSamples++;
                }
                if (this.slidingBuffer2.Count >= 2 * slideLength)
                    for (int i = 0; i < 2 * slideLength; i++)
                    {
                        this.slidingBuffer2.Dequeue();
                    }
            }
            // A second channel shorter than 10 values is treated as absent, so single-channel
            // modes return ArrayBuffer2 as null.
            return new AudioBuffer() {
                BufferStatus = GetBufferInfos(NewSamples, TruncatedSamples, fftLength, Peak1, Peak2),
                ArrayBuffer = xbias, ArrayBuffer2 = ybias.Length < 10 ? null : ybias,
                IsDualChannel = ybias.Length < 10 ? false : true,
                IsArray = true, Length = xbias.Length
            };
             
            
        }
        /// <summary>
        /// True once the samples waiting in the sliding and input queues exceed half of length
        /// minus slideLength. For example, with length 4096 and slideLength 1024, more than 1536
        /// samples are needed.
        /// </summary>
        public bool CanSync(int length, int slideLength)
        {
            if (this.slidingBuffer.Count + this.buffer.Count > ((length - slideLength) / 2))
                return true;
            return false;
        }


    }
}
