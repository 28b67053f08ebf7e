/*
 * Turns blocks of real samples into windowed input for FFT back ends and then processes their
 * spectra. The base FFT class builds MathNet windows by type. It caches the last double and float
 * window arrays together with one shared WindowCompensation, and rebuilds them only when the
 * length or type changes. Subclasses override the virtual transform methods, as FFTMathNet does
 * with MathNet's Fourier. ScallopingCompensation measures, for each window type, how a sine's
 * centre and neighbouring bins change as its frequency moves across a bin, and turns this into
 * FFTCorrection tables. FFTAverage keeps running sums between successive FFTResults to average
 * them in place.
 */
using System.Security.Cryptography;
using MathNet.Filtering.Windowing;
using MathNet.Numerics;
using MathNet.Numerics.IntegralTransforms;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Text;
using SOLRIZO.UI.Tools;
using Window = MathNet.Filtering.Windowing.Window;

namespace SOLRIZO.FFT
{
    /// <summary>
    /// The three virtual transform methods return null here, so callers need a subclass that
    /// overrides them. The windowing methods store their window and Compensation in instance
    /// fields, so calls on one instance overwrite each other's cached state.
    /// </summary>
    public class FFT
    {
        /// <summary>
        /// Double window shared by WindowComplex32, WindowComplex and WindowFloatD together with
        /// currentWindow, so each of them reuses a window another built when length and type match.
        /// </summary>
        private double[] window;

        /// <summary>
        /// Float window used only by WindowFloat and tracked by currentWindowF, kept apart from the
        /// double cache so switching paths does not discard the other cache.
        /// </summary>
        private float[] windowf;
        
        private WindowType currentWindow;

        private WindowType currentWindowF;

        /// <summary>
        /// Replaced whenever WindowComplex, WindowFloat or WindowFloatD rebuilds a window, so it
        /// describes the most recent rebuild on either cache; while it is null those three methods
        /// rebuild on their next call.
        /// </summary>
        public WindowCompensation Compensation;

        /// <summary>
        /// Nothing in this class writes to this map; callers fill it.
        /// </summary>
        public Dictionary<WindowType, FFTCorrection> ScallopCorrections = new Dictionary<WindowType, FFTCorrection>();


        public virtual Complex[] ForwardC2C(double[] Data)
        {
            return null;
        }


        public virtual FFTResult ForwardR2C(double fs, double[] Data, WindowType windowType, ResultType resultType)
        {
            return null;
        }

        /// <summary>
        /// ComputeCorrection calls this on an FFTMKLF with depth 0, IsDelta false and a complex
        /// result type to get one spectrum per sine.
        /// </summary>
        public virtual FFTResult ForwardR2C_AVG(double fs, double[] Data, WindowType windowType, int AVG_Depth, bool IsDelta, ResultType resultType)
        {
            return null;
        }




        /// <summary>
        /// Transform sizes as powers of two, from 1 &lt;&lt; 10 = 1024 up to 1 &lt;&lt; 24 =
        /// 16,777,216 points; the Display attribute gives the label for each.
        /// </summary>
        public enum FFTResolution
        {
            [Display("1K")]
            K001 = 1 << 10,
            [Display("2K")]
            K002 = 1 << 11,
            [Display("4K")]
            K004 = 1 << 12,
            [Display("8K")]
            K008 = 1 << 13,
            [Display("16K")]
            K016 = 1 << 14,
            [Display("32K")]
            K032 = 1 << 15,
            [Display("65K")]
            FFT65536 = 1 << 16,
            [Display("131K")]
            K131 = 1 << 17,
            [Display("262K")]
            K262 = 1 << 18,
            [Display("524K")]
            K524 = 1 << 19,
            [Display("1M")]
            M001 = 1 << 20,
            [Display("2M")]
            M002 = 1 << 21,
            [Display("4M")]
            M004 = 1 << 22,
            [Display("8M")]
            M008 = 1 << 23,
            [Display("16M")]
            M016 = 1 << 24,
        }

        // FFT algorithms which use wisdom can use this configuration
        public string WisdomFile = @"c:\xcalc\ws-I22.txt";
        public int CpuCores = 1;
        internal HashSet<int> Learned = new HashSet<int>();

        /// <summary>
        /// Tries to switch MathNet to the native MKL provider; any exception is swallowed, so
        /// construction does not fail here when it is unavailable.
        /// </summary>
        public FFT()
        {
            try
            {
                Control.UseNativeMKL();
            }
            catch (Exception e)
            {
            }
            
        }


        /// <summary>
        /// Builds one WindowCompensation per window type at length len, keyed by the type's
        /// description text. None is skipped because GetWindow returns null for it. A separate FFT
        /// instance builds the windows, so this object's cached window stays as it was. Two types
        /// with the same description would make Add throw.
        /// </summary>
        public Dictionary<string, WindowCompensation> WinTypes(int len)
        {
            Dictionary<string, WindowCompensation> temp = new Dictionary<string, WindowCompensation>();
            FFT t = new FFT();
            foreach (object i in Enum.GetValues(typeof(WindowType)))
            {
                if ((WindowType)i == WindowType.None)
                    continue;
                Window w = t.GetWindow((WindowType)i);
                w.Width = len;
                w.Precompute();
                temp.Add(((WindowType)i).GetDescription(), new WindowCompensation((WindowType)i, w.CopyToArray()));
            }
            return temp;
        }



        /// <summary>
        /// Returns a window object with no width set; callers must set Width and call Precompute
        /// before copying coefficients. None yields null and any unlisted value falls back to a
        /// Hann window.
        /// </summary>
        public Window GetWindow(WindowType wType)
        {
            switch (wType)
            {
                case WindowType.None:
                    return null;
                case WindowType.BartlettHann:
                    return new BartlettHannWindow();
                case WindowType.Bartlett:
                    return new BartlettWindow();
                case WindowType.BlackmanHarris:
                    return new BlackmanHarrisWindow();
                case WindowType.BlackmanNuttall:
                    return new BlackmanNuttallWindow();
                case WindowType.Blackman:
                    return new BlackmanWindow();
                case WindowType.Cosine:
                    return new CosineWindow();
                case WindowType.Hamming:
                    return new HammingWindow();
                case WindowType.Hann:
                    return new HannWindow();
                case WindowType.Lanczos:
                    return new LanczosWindow();
                // The Kaiser cases differ only in the shape parameter passed in, from 2.0 to 7.5.
                case WindowType.Kaiser20:
                    return new Kaiser(2.0);
                case WindowType.Kaiser25:
                    return new Kaiser(2.5);
                case WindowType.Kaiser30:
                    return new Kaiser(3);
                case WindowType.Kaiser40:
                    return new Kaiser(4);
                case WindowType.Kaiser50:
                    return new Kaiser(5);
                case WindowType.Kaiser60:
                    return new Kaiser(6);
                case WindowType.Kaiser70:
                    return new Kaiser(7);
                case WindowType.KaiserBessel75:
                    return new Kaiser(7.5);
                case WindowType.BlackmanHarris7:
                    return new BlackmanHarris7();
                case WindowType.FlatTop_HighPerformance:
                    return new FTHP();
                case WindowType.FlatTop_NotInverted:
                    return new FTNI();
                case WindowType.FlatTop_SRS:
                    return new FTSRS();
                case WindowType.HFT_N70:
                    return new HFTn(HFTn.HFTnType.N70);
                case WindowType.HFT_N95:
                    return new HFTn(HFTn.HFTnType.N95);
                case WindowType.HFT_N90D:
                    return new HFTn(HFTn.HFTnType.N90D);
                case WindowType.HFT_N116D:
                    return new HFTn(HFTn.HFTnType.N116D);
                case WindowType.HFT_N144D:
                    return new HFTn(HFTn.HFTnType.N144D);
                case WindowType.HFT_N169D:
                    return new HFTn(HFTn.HFTnType.N169D);
                case WindowType.HFT_N196D:
                    return new HFTn(HFTn.HFTnType.N196D);
                case WindowType.HFT_N223D:
                    return new HFTn(HFTn.HFTnType.N223D);
                case WindowType.HFT_N248D:
                    return new HFTn(HFTn.HFTnType.N248D);
                default:
                    return new HannWindow();
            }
        }




        /// <summary>
        /// Multiplies the samples by the cached window and returns them as Complex32 with zero
        /// imaginary parts, ready for an in-place complex transform. Unlike the other windowing
        /// methods it leaves Compensation unchanged.
        /// </summary>
        public Complex32[] WindowComplex32(double[] resp, WindowType windowType)
        {
            // Rebuilds when the type or cached length differs. With no cached window the
            // null-conditional length never equals resp.Length, so for None this branch runs on
            // every call and finds a null window each time.
            if ((this.window == null && windowType != WindowType.None) || this.window?.Length != resp.Length || this.currentWindow != windowType)
            {
                Window w = GetWindow(windowType);
                if (w != null)
                {
                    w.Width = resp.Length;
                    w.Precompute();
                    this.window = w.CopyToArray();
                    this.currentWindow = windowType;
                } else {
                    // Clearing the cache for None makes the samples pass through unscaled below.
                    this.window = null;
                }
            }

            if (window == null)
            {
                return resp.Select( a => new Complex32((float)a, 0)).ToArray();
            }

            // Zip stops at the shorter array; after the check above both have resp.Length
            // elements.
            return resp.Zip(window, (a, b) => new Complex32((float)(a * b), 0)).ToArray();
        }


        /// <summary>
        /// DataType tells which of DataF, DataD or DataC is filled. WindowFloat sets all three
        /// statistics, WindowFloatD only SignalPower, and WindowComplex none.
        /// </summary>
        public class WindowedResult
        {
            public WindowDataType DataType;
            public float[] DataF;
            public double[] DataD;
            public Complex[] DataC;

            public double SignalPower;
            public double SignalPeak;
            public double SignalDC;

            /// <summary>
            /// Uses the scaled values from WindowFloat, so a sine of amplitude A gives 4A² / 2A² =
            /// 2. With both left at zero it is NaN, and WindowFloatD's results give 0.
            /// </summary>
            public double SignalCrest
            {
                get { return SignalPeak / SignalPower; }
            }

            public enum WindowDataType
            {
                Float = 1,
                Double = 2,
                Complex = 3,
            }
        }


        /// <summary>
        /// Follows the same caching rule as WindowFloatD on the shared double window, but returns
        /// complex samples and no signal statistics.
        /// </summary>
        public WindowedResult WindowComplex(double[] resp, WindowType windowType)
        {
            int N = resp.Length;

            bool compute = false;

            // Four conditions trigger a rebuild, checked in turn: a window is needed but none is
            // cached, Compensation was never set, the cached window has the wrong length or type,
            // or a window is cached but None was requested. Otherwise the cached window and
            // Compensation are reused.
            compute = (window == null) && (windowType != WindowType.None);
            if (Compensation == null)
                compute = true;
            if (!compute && window != null)
                compute = window.Length != N || currentWindow != windowType;

            if (!compute)
                compute = window != null && windowType == WindowType.None;

                if (compute)
            {
                if (windowType != WindowType.None)
                {
                    Window w = GetWindow(windowType);
                    w.Width = N;
                    w.Precompute();
                    window = w.CopyToArray();
                    Compensation = new WindowCompensation(windowType, window);
                    currentWindow = windowType;
                }
                else
                {
                    window = null;
                    // This Compensation is built without coefficients, so its ProcessingLoss and
                    // CheckSum stay zero.
                    Compensation = new WindowCompensation(windowType);
                    currentWindow = windowType;
                }
            }

            if (window == null)
            {
                return new WindowedResult() {
                    DataC = resp.Select(a => new Complex(a, 0)).ToArray(),
                    DataType = WindowedResult.WindowDataType.Complex
                };
            }

            return new WindowedResult()
            {
                DataC = resp.Zip(window, (a, b) => new Complex(a * b, 0)).ToArray(),
                DataType = WindowedResult.WindowDataType.Complex
            };

        }

        /// <summary>
        /// WindowFloat reuses this buffer and returns it as DataF, so the next call overwrites the
        /// previous result's data; it is reallocated only when the length changes.
        /// </summary>
        private float[] windowedData = new float[1];




        /// <summary>
        /// In one pass it windows the samples into a float buffer and sums the square, peak square
        /// and value of the raw, unwindowed samples. For a sine of amplitude A over whole periods
        /// the scaled results are SignalPower 2A², SignalPeak 4A² and SignalDC 0. A constant c
        /// gives SignalDC 2c.
        /// </summary>
        public WindowedResult WindowFloat(double[] resp, WindowType windowType)
        {
            int N = resp.Length;

            bool compute = false;

            compute = (windowf == null) && (windowType != WindowType.None);
            if (Compensation == null)
                compute = true;

            if (!compute && windowf != null)
                compute = windowf.Length != N || currentWindowF != windowType;

            if (!compute)
                compute = windowf != null && windowType == WindowType.None;

            if (compute)
            {
                if (windowType != WindowType.None)
                {
                    Window w = GetWindow(windowType);
                    w.Width = N;
                    w.Precompute();
                    windowf = w.CopyToArray().Select(a => (float)a).ToArray();
                    // The float-array constructor does not set WindowType on the compensation.
                    Compensation = new WindowCompensation(windowf);
                    currentWindowF = windowType;
                }
                else
                {
                    windowf = null;
                    Compensation = new WindowCompensation(windowType);
                    currentWindowF = windowType;
                }
            }

            if (windowedData.Length != N)
            {
                windowedData = new float[N];
            }

            double s2 = 0;
            double m2 = 0;
            double dc = 0;

            double sm;

            if (windowf == null)
            {
                for (int i = 0; i < resp.Length; i++)
                {
                    double v = resp[i];
                    windowedData[i] = (float)v;
                    sm = v * v;
                    s2 += sm;
                    if (m2 < sm)
                        m2 = sm;
                    dc += v;
                }
            }
            else
            {
                for (int i = 0; i < resp.Length; i++)
                {
                    double v = resp[i];
                    // Here the product is formed in float, whereas WindowFloatD multiplies in
                    // double and then converts.
                    windowedData[i] = (float)v * windowf[i];
                    sm = v * v;
                    s2 += sm;
                    if (m2 < sm)
                        m2 = sm;
                    dc += v;
                }
            }
            // Example: A = 1 over N = 1024 samples gives Σv² = 512, so s2 = 4·512/1024 = 2, while
            // m2 = 4·1 = 4.
            s2 = 4 * s2 /N;
            m2 = 4 * m2;
            dc = 2 * dc / N;

            return new WindowedResult() { SignalDC = dc, SignalPeak = m2, SignalPower = s2, DataF = windowedData, DataType = WindowedResult.WindowDataType.Float };
        }





        /// <summary>
        /// Variant that uses the double window but produces float output. The product is formed in
        /// double and then rounded, and only 4·Σv²/N of the raw samples is returned. It allocates a
        /// fresh array on each call, so earlier results stay intact.
        /// </summary>
        public WindowedResult WindowFloatD(double[] resp, WindowType windowType)
        {
            int N = resp.Length;

            bool compute = false;

            compute = (window == null) && (windowType != WindowType.None);
            if (Compensation == null)
                compute = true;
            if (!compute && window != null)
                compute = window.Length != N || currentWindow != windowType;

            if (!compute)
                compute = window != null && windowType == WindowType.None;

            if (compute)
            {
                if (windowType != WindowType.None)
                {
                    Window w = GetWindow(windowType);
                    w.Width = N;
                    w.Precompute();
                    window = w.CopyToArray();
                    Compensation = new WindowCompensation(windowType, window);
                    currentWindow = windowType;
                }
                else
                {
                    window = null;
                    Compensation = new WindowCompensation(windowType);
                    currentWindow = windowType;
                }
            }

            var windowed = new float[N];

            double power = 0;

            if (window == null)
            {
                for (int i = 0; i < resp.Length; i++)
                {
                    double v = resp[i];
                    windowed[i] = (float)v;
                    power += v * v;
                }
            }
            else
            {
                for (int i = 0; i < resp.Length; i++)
                {
                    double v = resp[i];
                    windowed[i] = (float)(v * window[i]);
                    power += v * v;
                }
            }
            power = 4 * power / N;

            return new WindowedResult() { SignalPower = power, DataF = windowed, DataType = WindowedResult.WindowDataType.Float };
        }


        /// <summary>
        /// Gives the frequencies of bins 0 to FFTLength/2 − 1, with bin k at fs·k/FFTLength. For
        /// FFTLength 8 and fs 8000 the result is 0, 1000, 2000, 3000. The Nyquist bin is not
        /// included.
        /// </summary>
        public double[] FFTFrequency(int FFTLength, double fs)
        {
            return Enumerable.Range(0, FFTLength / 2).Select(a => fs * (double)a / FFTLength).ToArray();
        }


        /// <summary>
        /// Measures scalloping by transforming sines whose frequency sweeps half a bin up from an
        /// exact bin centre, and records how the centre bin and its neighbours respond.
        /// </summary>
        public class ScallopingCompensation
        {

            /// <summary>
            /// f counts cycles per buffer, not hertz. The phase advances 2π·f/Samples per sample,
            /// so f = 2048 over 16384 samples gives exactly 2048 periods. Wrapping the phase keeps
            /// the sine argument small.
            /// </summary>
            public double[] Sine(double f, int Samples)
            {
                double[] d = new double[Samples];

                double v = 0;
                double vStep = 2 * Math.PI * f / Samples;
                for (int i = 0; i < Samples; i++)
                {
                    d[i] = Math.Sin(v);
                    v += vStep;
                    if (v > 2 * Math.PI)
                        v -= 2 * Math.PI;
                }
                return d;
            }



            /// <summary>
            /// With N = 16·1024 = 16384, frequencies run from fmin = 2048 to 2048.5 cycles in 33
            /// steps of 0.5/33, giving 34 spectra. Each is one complex spectrum taken at a nominal
            /// 44100 Hz with depth 0.
            /// </summary>
            public FFTCorrection ComputeCorrection(WindowType windowType)
            {
                int nn = 16;
                int N = nn*1024;


                double fmin = (double)N / 8;
                double fmax = fmin + 0.5;



                int fsteps = 33;

                MKLWrapper.FFTMKLF fft = new MKLWrapper.FFTMKLF();

                FFTCorrection correction = new FFTCorrection();

                List<List<FTTBin>> check = new List<List<FTTBin>>();
            
                for (int i = 0; i <= fsteps; i++)
                {
                    double f = fmin + i * (fmax - fmin) / fsteps;
                    double[] sine = this.Sine(f, N);

                    FFTResult result = fft.ForwardR2C_AVG(44100, sine, windowType, 0, false, ResultType.Complex);
                    
                    List<FTTBin> dls = new List<FTTBin>();
                    for (int j = 0; j < result.IM.Length; j++)
                    {
                        // Keeps bins 2047 to 4096. List index 0 is the bin below the tone, index 1
                        // is bin 2048 where the sweep starts, index 2 is the bin above, and the
                        // rest trace the leakage tail.
                        if (j >= 128 * nn - 1 && j <= 128 * nn + 2048)
                        {
                            dls.Add(new FTTBin() { RE = result.RE[j], IM = result.IM[j], n = j, N = N / 2 });
                        }
                    }

                    check.Add(dls);
                }

                correction.WindowType = windowType;

                // DifferenceDB is the level of the upper neighbour relative to the centre bin at
                // each step. CorrectionDB and CorrectionPhase are the centre bin's level and phase
                // relative to the first, exactly on-bin, step.
                correction.DifferenceDB = check.Select(a => a[2].dB - a[1].dB).ToArray();
                correction.CorrectionDB = check.Select(a => a[1].dB - check[0][1].dB).ToArray();
                correction.CorrectionPhase = check.Select(a => a[1].Phase - check[0][1].Phase).ToArray();

                // checkfirst ends as the largest list index from 1 to 2047, over all steps, whose
                // power is more than 1e-12 of the centre bin's (within 120 dB). It sets how far
                // the leakage profile in FR reaches.
                int checkfirst = 0;
                for (int i = 0; i < check.Count; i++)
                {
                    double alpha = Math.Pow(10, -12);
                    double last = 2048;
                    double corr = check[i][1].Pow;

                    for (int j = 1; j < last; j++)
                    {
                        if ((check[i][j].Pow / corr > alpha) && (j > checkfirst))
                            checkfirst = j;
                    }
                }


                List<double[]> fr = new List<double[]>();
                for (int i = 0; i < check.Count; i++)
                {
                    double corr = check[i][1].Pow;
                    // For each step, holds the powers of list indices 1 to checkfirst divided by
                    // the centre bin's power, so the centre bin itself appears as 1.
                    fr.Add(check[i].Skip(1).Take(checkfirst).Select(a => a.Pow/corr).ToArray());
                }

                correction.FR = fr;
                return correction;
            }

            /// <summary>
            /// Produces one correction per WindowType value, None included, and each one costs 34
            /// transforms of 16384 points.
            /// </summary>
            public List<FFTCorrection> GetCorrections()
            {
                List<FFTCorrection> corrections = new List<FFTCorrection>();
                foreach(object i in Enum.GetValues(typeof(WindowType)))
                {
                    FFTCorrection c = ComputeCorrection((WindowType)i);
                    corrections.Add(c);
                }
                return corrections;
            }
        
            /// <summary>
            /// Diagnostic that sweeps a Blackman window over 21 frequencies and keeps only bins
            /// 2047 to 2049. It compares measured levels with what Correct returns, and puts the
            /// tab-separated table on the clipboard.
            /// </summary>
            public void Test()
            {
                WindowType wType = WindowType.Blackman;
                int nn = 16;

                int N = nn*1024;

                double fmin = (double)N / 8;
                double fmax = fmin + 0.5;

                int fsteps = 20;

                MKLWrapper.FFTMKLF fft = new MKLWrapper.FFTMKLF();

                List<List<FTTBin>> check = new List<List<FTTBin>>();

                for (int i = 0; i <= fsteps; i++)
                {
                    double f = fmin + i * (fmax - fmin) / fsteps;
                    double[] sine = this.Sine(f, N);

                    FFTResult result = fft.ForwardR2C_AVG(44100, sine, wType, 0, false, ResultType.Complex);

                    List<FTTBin> dls = new List<FTTBin>();
                    for (int j = 0; j < result.IM.Length; j++)
                    {
                        if (j >= 128 * nn - 1 && j <= 128 * nn + 1)
                        {
                            dls.Add(new FTTBin() { RE = result.RE[j], IM = result.IM[j], n = j, N = N / 2 });
                        }
                    }

                    check.Add(dls);
                }

                FFTCorrection correction = ComputeCorrection(wType);


                StringBuilder sb = new StringBuilder();

                
                int n = 10;
                correction.Correct(check[n][0].Pow, check[n][1].Pow, check[n][2].Pow);
                
                for (int i = 0; i < check.Count; i++)
                {
                    FFTCorrection.CorrectionData cd = correction.Correct(check[i][0].Pow, check[i][1].Pow, check[i][2].Pow);

                    sb.AppendLine(string.Format("{0}\t{1}\t", check[i][1].dB, check[i][1].Phase) + string.Format("{1}\t{2}\t{3}",check[i][1].dB, cd.GainDB, cd.FrequencyOffset, cd.Phase));
                }

                // After the per-step lines, writes one row per kept bin with its dB across all
                // steps, then the same for phase.
                for (int i = 0; i < check[0].Count; i++)
                {
                    sb.AppendLine(check.Select(a => a[i].dB).Select(a => a.ToString()).Aggregate((a, b) => a + "\t" + b));
                }

                for (int i = 0; i < check[0].Count; i++)
                {
                    sb.AppendLine(check.Select(a => a[i].Phase).Select(a => a.ToString()).Aggregate((a, b) => a + "\t" + b));
                }


                System.Windows.Clipboard.SetText(sb.ToString());

            }


            /// <summary>
            /// N is set to half the sample count, so F = n/N is a fraction of the Nyquist
            /// frequency; bin 2048 with N = 8192 gives 0.25. A zero bin has dB of negative
            /// infinity.
            /// </summary>
            public class FTTBin
            {
                public double RE;
                public double IM;
                public int n;
                public int N;
                public double Pow
                {
                    get { return RE*RE + IM*IM; }
                }

                public double V
                {
                    get { return Math.Sqrt(RE * RE + IM * IM); }
                }

                public double dB
                {
                    get { return Math.Log10(Pow) * 10; }
                }

                public double Phase
                {
                    get { return Math.Atan2(IM, RE); }
                }

                public double F
                {
                    get { return n / (double)N; }
                }

            }





        }

        /// <summary>
        /// Keeps the running average between calls; AverageCount counts the spectra in the current
        /// average, up to the requested depth.
        /// </summary>
        public class FFTAverage
        {
            public int AverageCount;
            private double[] RE;
            private double[] IM;
            private double[] P;

            /// <summary>
            /// storage holds a weighted sum, not a mean. While filling (AverageCount &lt; count),
            /// each spectrum is added and the sum divided by AverageCount + 1, so the first call
            /// returns src and the second (s1 + s2)/2. Once full, the sum decays by (count −
            /// 1)/count before each addition, so the newest spectrum gets weight 1/count. src is
            /// read only in the first loop, so src and dest may be the same array.
            /// </summary>
            public void Average(double[] src, double[] dest, double[] storage, int count)
            {
                // The depth was lowered below the current count, so the sum is rescaled to about
                // count − 1 spectra before the new one is added.
                if (AverageCount > count)
                {
                    double corr = (count-1) / (double)AverageCount;
                    for (int i = 0; i < storage.Length; i++)
                    {
                        storage[i] = storage[i] * corr + src[i];
                    }
                } else if (AverageCount < count)
                {
                    for (int i = 0; i < storage.Length; i++)
                    {
                        storage[i] += src[i];
                    }
                } else // (AverageCount == count)
                {
                    double corr = (count - 1) / (double)count;
                    for (int i = 0; i < storage.Length; i++)
                    {
                        storage[i] = src[i] + storage[i] * corr;
                    }
                }
                
                double corr2 = 1.0 / count;
                if (AverageCount < count )
                    corr2 = 1.0 / (AverageCount+1);
                for (int i = 0; i < src.Length; i++)
                {
                    dest[i] = storage[i] * corr2;
                }

            }
            


            /// <summary>
            /// Switching between ReIm and power results discards the other accumulator. A length
            /// change or a switch resets the count so that old spectra are not mixed in. A depth
            /// below 1 leaves the data as it is and starts the next average afresh.
            /// </summary>
            public void Average(FFTResult data, int avgCount)
            {
                if (avgCount < 1)
                {
                    AverageCount = 0;
                    RE = IM = P = null;
                    return;
                }
                if (data.ResultType == ResultType.Complex)
                {
                    if (P != null)
                    {
                        P = null;
                        AverageCount = 0;
                    }
                    if (RE != null)
                    {
                        if (RE.Length != data.RE.Length)
                        {
                            RE = null;
                            IM = null;
                            AverageCount = 0;
                        }
                    }
                }
                else
                {
                    if (RE != null)
                    {
                        RE = null;
                        IM = null;
                        AverageCount = 0;
                    }
                    if (P != null)
                    {
                        if (P.Length != data.Power.Length)
                        {
                            P = null;
                            AverageCount = 0;
                        }
                    }
                }

                // Averaging works in place: the arrays inside data are overwritten with the
                // averaged values.
                if (data.ResultType == ResultType.Complex)
                {
                    if (RE == null)
                    {
                        RE = new double[data.RE.Length];
                        IM = new double[data.IM.Length];
                    }
                    Average(data.RE, data.RE, RE, avgCount);
                    Average(data.IM, data.IM, IM, avgCount);
                }


                if (data.ResultType == ResultType.Power)
                {
                    if (P == null)
                    {
                        P = new double[data.Power.Length];
                    }

                    Average(data.Power, data.Power, P, avgCount);
                }

                // The counter rises by one per call until it reaches the depth, and drops straight
                // to a lowered depth.
                if (AverageCount < avgCount)
                {
                    AverageCount++;
                }
                else if (AverageCount > avgCount)
                {
                    AverageCount = avgCount;
                } 
            }
        }
    }


    /// <summary>
    /// MathNet back end for magnitude spectra. It windows the whole signal, transforms it in place
    /// and keeps the magnitudes of the first half scaled by 8/N, which is 8/1024 = 0.0078125 for
    /// 1024 samples. The signal length sets the transform size.
    /// </summary>
    public class FFTMathNet : FFT
    {
        public override FFTResult ForwardR2C(double fs, double[] signal, WindowType windowType, ResultType resultType)
        {
            int FFTLength = signal.Length;
            double normFactor = 8.0 / FFTLength;
            var fft = WindowComplex32(signal, windowType);

            Fourier.Forward(fft, FourierOptions.AsymmetricScaling);

            return new FFTResult(fft.Take(FFTLength / 2).Select(a => normFactor * a.Magnitude).ToArray(), 0, 0, fs, null);
        }
    }
}
