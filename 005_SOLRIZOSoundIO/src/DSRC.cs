/*
 * Converts a stream of input samples to another sample rate. Each input sample is spread through a
 * lowpass sinc kernel into a ring buffer at Oversampling times the input rate. Output samples are
 * read back from that buffer with a 6-point polynomial interpolator whenever the accumulated input
 * time passes the output period. All periods (T_IN, T_OUT, T2) are kept in microseconds. With PLL
 * set, a crossing detector times level crossings of a tone near TargetFrequency, optionally
 * band-pass filtered first, and rescales T2 from that measurement. An optional second channel
 * follows the first channel's timing exactly.
 */
using SOLRIZO.Tools.Filters;
using System;
using System.Collections.Generic;
using SOLRIZO.Tools;
using System.Linq;
using DM = MathNet.Numerics.LinearAlgebra.Double;
using System.Numerics;

namespace SOLRIZO.SoundIO
{
    /// <summary>
    /// Holds the state of one conversion; Convert is called repeatedly with consecutive blocks, and
    /// DT, the buffer contents and the crossing history carry over from one call to the next.
    /// </summary>
    class DSRC
    {
        /// <summary>
        /// Half-width of the sinc kernel, in input samples
        /// </summary>
        public int KernelSize;
        /// <summary>
        /// At least 4, more is better
        /// </summary>
        public int Oversampling;
        /// <summary>
        /// Lowpassing sinc Kernel
        /// </summary>
        public double[] sinc;
        /// <summary>
        /// ringbuffer for ouput
        /// </summary>
        public QueueDouble buffer;
        /// <summary>
        /// Second-channel buffer, created in Convert on the first call that passes samples2 and
        /// dropped on any call without it, so its history restarts after such a call.
        /// </summary>
        public QueueDouble buffer2;
        /// <summary>
        /// Band-pass filtered copy of buffer, read by the crossing detector when PLL and DoFilter
        /// are both set; it has the same length, so zeroPosition indexes both.
        /// </summary>
        public QueueDouble zeroBuffer;
        /// <summary>
        /// Input sample period in microseconds; for 48000 Hz it is 20.833.
        /// </summary>
        private double T_IN;
        private double T_OUT;
        private bool Bypass;
        public bool PLL;
        public bool DoFilter;
        private double _Fs_IN;
        private double _Fs_OUT;
        public double Fs_IN
        {
            get
            {
                return _Fs_IN;
            }
            set
            {
                _Fs_IN = value;
                // Microseconds are the unit DT, T2 and the crossing detector's TMUL all work in.
                T_IN = 1 / (double)value * 1000000;
            }
        }
        public double Fs_OUT
        {
            get
            {
                return _Fs_OUT;
            }
            set
            {
                var localval = value;
                // An output rate of zero means "same as input", so Fs_IN must already be set; with
                // Fs_IN also zero, T_OUT becomes infinite.
                if (localval == 0)
                    localval = Fs_IN;
                _Fs_OUT = localval;
                T_OUT = 1d / localval * 1000000;
                // Setting the output rate also resets the PLL-adjusted period T2 to the nominal
                // output period.
                T2 = T_OUT;
            }
        }
        public BiquadProcessor ZeroFilter;
        public BiquadProcessor ZeroTimeFilter;
        private CrossingDetector Z0;

        private double[] ZeroFIR;

        /// <summary>
        /// Builds the lowpass kernel at the oversampled rate. The length
        /// 2*(int)(KernelSize*Oversampling*max(1, Fs_IN/Fs_OUT))+1 is always odd. For KernelSize
        /// 30, Oversampling 4 and 48000 to 44100 Hz: 30*4*1.088 = 130.6, giving 261. The cutoff is
        /// 0.45 of the lower rate as a fraction of Fs_IN*Oversampling: 0.45*(44100/48000)/4 =
        /// 0.103. Downsampling lowers the cutoff and lengthens the kernel by the same ratio.
        /// </summary>
        public void Calc_LowPassFIR()
        {
            var _KernelSize = 2 * (int)(KernelSize * Oversampling * Math.Max(1, Fs_IN / Fs_OUT)) + 1;
            var basefreq = Math.Min(Fs_IN, Fs_OUT);
            var cutoff = (0.45 * (basefreq / Fs_IN)) / (double)Oversampling;
            sinc = SOLRIZO.Tools.Filters.FIRFilter.Sinc(cutoff, _KernelSize, Oversampling, 9);
        }
        private ResampleInterpolationMode InterpolationMode = ResampleInterpolationMode.Linear;
        public double TargetFrequency = 1000;
        /// <summary>
        /// Builds the biquad chains at Fs_IN*Oversampling, the rate of the buffer positions fed to
        /// them, so it must be rerun after TargetFrequency, Fs_IN or Oversampling change.
        /// ZeroFilter cascades five lowpass and five highpass 12 dB sections around
        /// TargetFrequency*1.2 and TargetFrequency/1.2 (1200 and 833.3 Hz for 1000 Hz).
        /// ZeroTimeFilter is two 10 kHz lowpass sections.
        /// </summary>
        public void Calc_ZeroCrossing_Filters()
        {
            double LowF = TargetFrequency / 1.2;
            double HighF = TargetFrequency * 1.2;

            ZeroFilter = new BiquadProcessor(new BaseDigiFilter[]
            {
                new DigiBiquadFilters.LowPass12Function(new FilterParam() { dB  = 0, F = HighF, Q = 0.5062 }, (long)(Fs_IN * Oversampling)),
                new DigiBiquadFilters.LowPass12Function(new FilterParam() { dB  = 0, F = HighF, Q = 0.5612 }, (long)(Fs_IN * Oversampling)),
                new DigiBiquadFilters.LowPass12Function(new FilterParam() { dB  = 0, F = HighF, Q = 0.7071 }, (long)(Fs_IN * Oversampling)),
                new DigiBiquadFilters.LowPass12Function(new FilterParam() { dB  = 0, F = HighF, Q = 1.1013 }, (long)(Fs_IN * Oversampling)),
                new DigiBiquadFilters.LowPass12Function(new FilterParam() { dB  = 0, F = HighF, Q = 3.169 }, (long)(Fs_IN * Oversampling)),
                new DigiBiquadFilters.HighPass12Function(new FilterParam() { dB  = 0, F = LowF, Q = 0.5062 }, (long)(Fs_IN * Oversampling)),
                new DigiBiquadFilters.HighPass12Function(new FilterParam() { dB  = 0, F = LowF, Q = 0.5612 }, (long)(Fs_IN * Oversampling)),
                new DigiBiquadFilters.HighPass12Function(new FilterParam() { dB  = 0, F = LowF, Q = 0.7071 }, (long)(Fs_IN * Oversampling)),
                new DigiBiquadFilters.HighPass12Function(new FilterParam() { dB  = 0, F = LowF, Q = 1.1013 }, (long)(Fs_IN * Oversampling)),
                new DigiBiquadFilters.HighPass12Function(new FilterParam() { dB  = 0, F = LowF, Q = 3.169 }, (long)(Fs_IN * Oversampling)),
            });
            ZeroTimeFilter = new BiquadProcessor(new BaseDigiFilter[]
            {
                new DigiBiquadFilters.LowPass12Function(new FilterParam() { dB  = 0, F = 10000, Q = 0.5 }, (long)(Fs_IN * Oversampling)),
                new DigiBiquadFilters.LowPass12Function(new FilterParam() { dB  = 0, F = 10000, Q = 0.5 }, (long)(Fs_IN * Oversampling)),
            });
        }

        /// <summary>
        /// Constant offset, in oversampled buffer positions, added to every output read position in
        /// Convert.
        /// </summary>
        public int FineTune;
        CrossPosition[] CurrentCrossings = new CrossPosition[3];
        public class CrossPosition
        {
            public long SampleNo;
            public double T;
            public bool Up = true;
        }
        public Queue<CrossPosition> ZeroCrossings = new Queue<CrossPosition>();
        /// <summary>
        /// Finds rising and falling crossings of a level among the Oversampling newest positions
        /// from zeroPosition on. It turns the spacing between successive same-direction crossings
        /// into a corrected input period T2. Its history (x0 to x3, prevint and prevdelta and their
        /// falling-edge pair) persists across calls, so it expects one call after each shift of the
        /// buffer by Oversampling.
        /// </summary>
        public class CrossingDetector
        {
            public double ZeroLevel;
            public int Oversampling;
            public double x0, x1, x2, x3;
            public QueueDouble buffer;
            public QueueDouble buffer2;
            public int zeroPosition;
            /// <summary>
            /// T1 is the nominal input period in microseconds; T2 starts as the value passed in and
            /// is replaced by every accepted measurement.
            /// </summary>
            public double T1;
            public double T2;
            public double currentT;
            double prevdelta;
            int prevint;
            int previntFall;
            double prevdeltaFall;
            double TMUL;
            int XXCount1;
            int XXCount2;
            int XXCount3;
            int XXCount4;
            public CrossingDetector(int oversampling, QueueDouble _buffer, int _zeroPosition, double _T1, double _T2)
            {
                Oversampling = oversampling;
                buffer = _buffer;
                zeroPosition = _zeroPosition;
                T1 = _T1;
                T2 = _T2;
                // Microseconds per buffer position: one input period split over Oversampling
                // positions.
                TMUL = T1 / Oversampling;
            }
            /// <summary>
            /// The ZeroLevel parameter, not the field, is the level compared against. Returns true
            /// only when a crossing was found and its period passed the range check, in which case
            /// T2 holds the new estimate. When several crossings fall into one call, the last one
            /// decides currentT.
            /// </summary>
            public bool DetectCrossing(double ZeroLevel, bool DoFilter, double TargetFrequency)
            {
                bool detectedsomething = false;
                for (int i = 0; i < Oversampling; i++)
                {
                    // After this slide, x1 and x2 are the values at zeroPosition+i-1 and
                    // zeroPosition+i-2, the pair the crossing tests compare.
                    x3 = x2;
                    x2 = x1;
                    x1 = x0;
                    x0 = buffer[zeroPosition + i];
                    // A rising edge means x2 is below the level and x1 is at or above it. The
                    // exact point is then searched between those two positions on the interpolated
                    // curve.
                    if (x2 < ZeroLevel && x1 >= ZeroLevel)// if zero crossing up
                    {
                        // The interpolator's fraction 0 lies at position idx (where x2 was read)
                        // and fraction 1 at idx+1, so y1 and y2 start as the curve values at the
                        // two ends of the bracket.
                        double y2 = i6p5o_x4(buffer, zeroPosition + i - 2, 1);// x2
                        double y1 = i6p5o_x4(buffer, zeroPosition + i - 2, 0);// x1
                        double x11 = 0, x22 = 1;
                        double yy = i6p5o_x4(buffer, zeroPosition + i - 2, (x22 + x11) / 2);
                        // Bisection: each pass halves the bracket [x11, x22] toward the side where
                        // the curve reaches the level. The eight passes plus the final step below
                        // leave a bracket 1/512 of a position wide.
                        for (int j = 0; j < 8; j++)
                        {
                            if (yy > ZeroLevel)// if > 0 going down
                            {
                                x22 = (x22 + x11) / 2;
                                y2 = yy;
                                yy = i6p5o_x4(buffer, zeroPosition + i - 2, (x22 + x11) / 2);

                            }
                            else
                            {
                                x11 = (x22 + x11) / 2;
                                y1 = yy;
                                yy = i6p5o_x4(buffer, zeroPosition + i - 2, (x22 + x11) / 2);

                            }
                        }
                        if (yy > ZeroLevel)
                        {
                            x22 = (x22 + x11) / 2;
                            y2 = yy;
                        }
                        else
                        {
                            x11 = (x22 + x11) / 2;
                            y1 = yy;
                        }
                        // Linear inverse interpolation inside the last bracket gives the
                        // fractional position of the level. Example: y1 = -0.2 at 0.25 and y2 =
                        // 0.6 at 0.5 give 0.25 + 0.2*0.25/0.8 = 0.3125.
                        var v = Interpolate(y1, y2, x11, x22, ZeroLevel);

                        // Time since the previous rising crossing is the whole positions i -
                        // prevint plus the fractional difference, times TMUL. prevint goes
                        // negative because every call moves it back by Oversampling. With
                        // Oversampling 4, a crossing at i = 3, v = 0.25 leaves prevint at -1; a
                        // crossing at i = 2, v = 0.75 in the next call then gives
                        // (2+1+0.75-0.25)*TMUL = 3.5*TMUL.
                        currentT = (i - prevint + v - prevdelta) * TMUL;
                        prevint = i;
                        prevdelta = v;
                        detectedsomething = true;
                    }
                    else if (x2 > ZeroLevel && x1 <= ZeroLevel)//if zero crossing down
                    {
                        double y2 = i6p5o_x4(buffer, zeroPosition + i - 2, 1);// x2
                        double y1 = i6p5o_x4(buffer, zeroPosition + i - 2, 0);// x1
                        double x11 = 0, x22 = 1;
                        double yy = i6p5o_x4(buffer, zeroPosition + i - 2, (x22 + x11) / 2);
                        // Same bisection with the comparison reversed, because here the curve
                        // falls through the level.
                        for (int j = 0; j < 8; j++)
                        {
                            if (yy < ZeroLevel)
                            {
                                x22 = (x22 + x11) / 2;
                                y2 = yy;
                                yy = i6p5o_x4(buffer, zeroPosition + i - 2, (x22 + x11) / 2);
                            }
                            else
                            {
                                x11 = (x22 + x11) / 2;
                                y1 = yy;
                                yy = i6p5o_x4(buffer, zeroPosition + i - 2, (x22 + x11) / 2);
                            }
                        }
                        if (yy < ZeroLevel)
                        {
                            x22 = (x22 + x11) / 2;
                            y2 = yy;
                        }
                        else
                        {
                            x11 = (x22 + x11) / 2;
                            y1 = yy;
                        }
                        var v = Interpolate(y1, y2, x11, x22, ZeroLevel);

                        currentT = (i - previntFall + v - prevdeltaFall) * TMUL;
                        previntFall = i;
                        prevdeltaFall = v;
                        detectedsomething = true;
                    }
                }
                if (detectedsomething)
                {
                    // 1e6/currentT is the measured crossing rate in Hz, T22 is that rate over
                    // TargetFrequency, and ratio divides the input period by it. Example: T1 =
                    // 20.833 (48 kHz), target 1000 Hz, measured 990 µs: 1010.1 Hz, T22 = 1.0101,
                    // ratio = 20.625.
                    var T22 = 1000 * 1000 / currentT / TargetFrequency;
                    var ratio = T1 / T22;
                    // ratio/T1 equals 1/T22, so only a measured rate between half and twice
                    // TargetFrequency is accepted; otherwise T2 is kept and the call reports no
                    // detection.
                    if (ratio / T1 > 0.5 && ratio / T1 < 2)
                        T2 = ratio;
                    else
                        detectedsomething = false;
                }
                // Re-bases the last crossing indexes for the next call, whose positions will have
                // moved by Oversampling.
                prevint -= Oversampling;
                previntFall -= Oversampling;
                return detectedsomething;
            }
        }

        /// <summary>
        /// Input time in microseconds accumulated since the last output sample: each input adds
        /// T_IN and each output removes T2.
        /// </summary>
        double DT;
        /// <summary>
        /// Current output period in microseconds: nominally T_OUT, adjusted by the PLL in Convert.
        /// </summary>
        double T2;
        /// <summary>
        /// The write point for each new sample's kernel, the output read point and the start of the
        /// crossing search; all three are set once in the constructor from sinc.Length and hold
        /// only for that kernel.
        /// </summary>
        private int bufferPosition;
        private int samplePosition;
        private int zeroPosition;
        /// <summary>
        /// Output count of the previous Convert call, used as a capacity hint for the next one.
        /// </summary>
        int prevCount = 1;

        /// <summary>
        /// The order of steps matters. Fs_IN comes before Fs_OUT, because a zero output rate copies
        /// it. Oversampling and KernelSize come before Calc_LowPassFIR. The kernel comes before the
        /// buffers, whose sizes and positions depend on its length.
        /// </summary>
        public DSRC(double fs_in, double fs_out, int oversampling, bool bypass, ResampleInterpolationMode interpolationMode, bool DoPLL, double targetFrequency, bool doFilter, int fineTune)
        {
            FineTune = fineTune;
            PLL = DoPLL;
            DoFilter = doFilter;
            TargetFrequency = (double)targetFrequency;
            InterpolationMode = interpolationMode;
            Bypass = bypass;
            Fs_IN = fs_in;
            Fs_OUT = fs_out;
            Oversampling = oversampling;
            KernelSize = 30;
            Calc_LowPassFIR();

            // Both buffers start as len = 2*sinc.Length + 100 zeros, so the first outputs are
            // silence until real input reaches the read point.
            var len = sinc.Length * 2 + 100;
            buffer = new QueueDouble(len);
            for (int i = 0; i < len; i++)
                buffer.Enqueue(0d);
            zeroBuffer = new QueueDouble(len);
            for (int i = 0; i < len; i++)
                zeroBuffer.Enqueue(0d);
            Calc_ZeroCrossing_Filters();
            // With a 261-tap kernel, len is 622: bufferPosition 361, samplePosition 622-261-130 =
            // 231 and zeroPosition 235. The read point thus lies half a kernel before the write
            // region, and the crossing search starts Oversampling positions past it.
            bufferPosition = buffer.Count - sinc.Length;
            samplePosition = buffer.Count - sinc.Length - (sinc.Length / 2);
            zeroPosition = samplePosition + Oversampling;
            // The detector starts on the unfiltered buffer, with T_IN as its nominal period and
            // T2, equal to T_OUT at this point, as its initial estimate.
            Z0 = new CrossingDetector(Oversampling, buffer, zeroPosition, T_IN, T2);
            // This local band-pass FIR (0.8 to 1.2 times TargetFrequency, at the oversampled rate)
            // is distinct from the ZeroTimeFilter field; only its taps are kept, in ZeroFIR.
            var ZeroTimeFilter = new FIRFilter(Fs_IN * Oversampling, TargetFrequency * 0.8, TargetFrequency * 1.2, sinc.Length, FIRFilter.FIRType.BandPass, 4);
            ZeroFIR = ZeroTimeFilter.FIR;
        }

        /// <summary>
        /// Evaluates a 6-point, degree-5 polynomial built from y[idx-2] to y[idx+3] at fraction x
        /// between position idx (x = 0) and idx+1 (x = 1). Shifting x by 0.5 centres it between the
        /// two middle points. The sums s0, s2 and s4 then feed the even coefficients, the
        /// differences s1, s3 and s5 the odd ones, and the result is evaluated in Horner form.
        /// Indexes idx-2 to idx+3 must exist in the queue.
        /// </summary>
        public static double i6p5o_x2(QueueDouble y, int idx, double x)
        {

            x -= 0.5;
            double s0, s1, s2, s3, s4, s5, c0, c1, c2, c3, c4, c5;
            s0 = (y[1 + idx] + y[idx]);
            s1 = (y[1 + idx] - y[idx]);
            s2 = (y[2 + idx] + y[-1 + idx]);
            s3 = (y[2 + idx] - y[-1 + idx]);
            s4 = (y[3 + idx] + y[-2 + idx]);
            s5 = (y[3 + idx] - y[-2 + idx]);

            c0 = s0 * 0.40513396007145713 + s2 * 0.09251794438424393 + s4 * 0.0023480660357067;
            c1 = s1 * 0.2834280633890669 + s3 * 0.217032770240549 + s5 * 0.01309294748731515;
            c2 = s0 * -0.19133768254035194 + s2 * 0.16187844487943592 + s4 * 0.02946017143111912;
            c3 = s1 * -0.16471626190554542 + s3 * -0.00154547203542499 + s5 * 0.03399271444851909;
            c4 = s0 * 0.03845798729588149 + s2 * -0.05712936104242644 + s4 * 0.0186675092992107;
            c5 = s1 * 0.04317950185225609 + s3 * -0.01802814255926417 + s5 * 0.00152170021558204;

            return (((((c5 * x + c4) * x + c3) * x + c2) * x + c1) * x + c0);
        }
        /// <summary>
        /// Same scheme as i6p5o_x2, with its own coefficient set.
        /// </summary>
        public static double i6p5o_x16(QueueDouble y, int idx, double x)
        {

            x -= 0.5;
            double s0, s1, s2, s3, s4, s5, c0, c1, c2, c3, c4, c5;
            s0 = (y[1 + idx] + y[idx]);
            s1 = (y[1 + idx] - y[idx]);
            s2 = (y[2 + idx] + y[-1 + idx]);
            s3 = (y[2 + idx] - y[-1 + idx]);
            s4 = (y[3 + idx] + y[-2 + idx]);
            s5 = (y[3 + idx] - y[-2 + idx]);

            c0 = s0 * 0.418099892545499 + s2 * 0.0804933994627331 + s4 * 0.00140670799165932;
            c1 = s1 * 0.32767596257424964 + s3 * 0.20978189376640677 + s5 * 0.00859567104974701;
            c2 = s0 * -0.20694461811296 + s2 * 0.18541689550861262 + s4 * 0.02152772260740132;
            c3 = s1 * -0.2168609541303405 + s3 * 0.02509557922091643 + s5 * 0.028314847513638;
            c4 = s0 * 0.04163046817137675 + s2 * -0.06244556931623735 + s4 * 0.02081510113314315;
            c5 = s1 * 0.07990500783668089 + s3 * -0.03994519162531633 + s5 * 0.00798609327859495;

            return (((((c5 * x + c4) * x + c3) * x + c2) * x + c1) * x + c0);
        }
        /// <summary>
        /// Same scheme as i6p5o_x2, with its own coefficient set.
        /// </summary>
        public static double i6p5o_x32(QueueDouble y, int idx, double x)
        {

            x -= 0.5;
            double s0, s1, s2, s3, s4, s5, c0, c1, c2, c3, c4, c5;
            s0 = (y[1 + idx] + y[idx]);
            s1 = (y[1 + idx] - y[idx]);
            s2 = (y[2 + idx] + y[-1 + idx]);
            s3 = (y[2 + idx] - y[-1 + idx]);
            s4 = (y[3 + idx] + y[-2 + idx]);
            s5 = (y[3 + idx] - y[-2 + idx]);

            c0 = s0 * 0.4268598340937938 + s2 * 0.0723812351117003 + s4 * 0.00075893079450573;
            c1 = s1 * 0.3583177234889326 + s3 * 0.20451644554758297 + s5 * 0.00562658797241955;
            c2 = s0 * -0.21700917722129243 + s2 * 0.20051376594086157 + s4 * 0.01649541128040211;
            c3 = s1 * -0.2511271534374099 + s3 * 0.04223025992200458 + s5 * 0.02488727472995134;
            c4 = s0 * 0.04166946673533273 + s2 * -0.06250420114356986 + s4 * 0.02083473440841799;
            c5 = s1 * 0.08349799235675044 + s3 * -0.04174912841630993 + s5 * 0.00834987866042734;

            return (((((c5 * x + c4) * x + c3) * x + c2) * x + c1) * x + c0);
        }
        /// <summary>
        /// Same scheme as i6p5o_x2, with its own coefficient set.
        /// </summary>
        public static double i6p5o_x8(QueueDouble y, int idx, double x)
        {

            x -= 0.5;
            double s0, s1, s2, s3, s4, s5, c0, c1, c2, c3, c4, c5;
            s0 = (y[1 + idx] + y[idx]);
            s1 = (y[1 + idx] - y[idx]);
            s2 = (y[2 + idx] + y[-1 + idx]);
            s3 = (y[2 + idx] - y[-1 + idx]);
            s4 = (y[3 + idx] + y[-2 + idx]);
            s5 = (y[3 + idx] - y[-2 + idx]);

            c0 = s0 * 0.41660797292569773 + s2 * 0.08188468587188069 + s4 * 0.00150734119050266;
            c1 = s1 * 0.3223278082272698 + s3 * 0.2107632199742202 + s5 * 0.00907649978070957;
            c2 = s0 * -0.2052199939614715 + s2 * 0.18282942057327367 + s4 * 0.02239057377093268;
            c3 = s1 * -0.21022298520246224 + s3 * 0.02176417471349534 + s5 * 0.02898626924395209;
            c4 = s0 * 0.04149963966704384 + s2 * -0.06224707096203808 + s4 * 0.02074742969707599;
            c5 = s1 * 0.07517133281176167 + s3 * -0.03751837438141215 + s5 * 0.00747588873055296;

            return (((((c5 * x + c4) * x + c3) * x + c2) * x + c1) * x + c0);
        }
        /// <summary>
        /// Same scheme as i6p5o_x2, with its own coefficients; this is the variant that Convert and
        /// the crossing detector read the buffers with.
        /// </summary>
        public static double i6p5o_x4(QueueDouble y, int idx, double x)
        {

            x -= 0.5;
            double s0, s1, s2, s3, s4, s5, c0, c1, c2, c3, c4, c5;
            s0 = (y[1 + idx] + y[idx]);
            s1 = (y[1 + idx] - y[idx]);
            s2 = (y[2 + idx] + y[-1 + idx]);
            s3 = (y[2 + idx] - y[-1 + idx]);
            s4 = (y[3 + idx] + y[-2 + idx]);
            s5 = (y[3 + idx] - y[-2 + idx]);

            c0 = s0 * 0.41496902959240894 + s2 * 0.08343081932889224 + s4 * 0.00160015038681571;
            c1 = s1 * 0.31625515004859783 + s3 * 0.21197848565176958 + s5 * 0.00956166668408054;
            c2 = s0 * -0.20327189654887537 + s2 * 0.1798990843224928 + s4 * 0.02337283412161328;
            c3 = s1 * -0.20209241069835732 + s3 * 0.01760734419526 + s5 * 0.02985927012435252;
            c4 = s0 * 0.0410094885876191 + s2 * -0.06147760875085254 + s4 * 0.02046802954581191;
            c5 = s1 * 0.06607747864416924 + s3 * -0.0325507921195362 + s5 * 0.00628989632244913;

            return (((((c5 * x + c4) * x + c3) * x + c2) * x + c1) * x + c0);
        }


        /// <summary>
        /// Evaluates the straight line through (x1, y1) and (x3, y3) at x2, returning 0 when x1
        /// equals x3. The crossing detector passes values as x and positions as y, which yields the
        /// position where a value is reached.
        /// </summary>
        public static double Interpolate(double x1, double x3, double y1, double y3, double x2)
        {
            if (x3 == x1)
                return 0;
            return (y1 + (x2 - x1) * (y3 - y1) / (x3 - x1));
        }
        /// <summary>
        /// Linear blend at fraction x2: y1 at 0 and y3 at 1.
        /// </summary>
        double InterpolateFast(double y1, double y3, double x2)
        {
            return (y1 + x2 * (y3 - y1));
        }
        /// <summary>
        /// Fits y = A x² + B x + C through the middle point and the midpoints of the two outer
        /// segments, not through the outer points themselves. With GetX false, it returns the
        /// curve's value at V. With GetX true, V is ignored and it returns a root: x_1 when
        /// non-negative, else x_2, or 0 when the discriminant is not positive.
        /// </summary>
        public double QuadraticFullInterpolationEx(double x0, double y0, double x1, double y1, double x2, double y2, double V, bool GetX)
        {


            var xx0 = (x0 + x1) / 2;
            var xx1 = x1;
            var xx2 = (x1 + x2) / 2;

            var yy0 = (y0 + y1) / 2;
            var yy1 = y1;
            var yy2 = (y1 + y2) / 2;


            var xx0_2 = xx0 * xx0;
            var xx1_2 = xx1 * xx1;
            var xx2_2 = xx2 * xx2;

            var A = (xx1 * (yy0 - yy2) + xx0 * (yy2 - yy1) + xx2 * (yy1 - yy0)) / (xx0 * (xx2_2 - xx1_2) + xx1 * (xx0_2 - xx2_2) + xx2 * (xx1_2 - xx0_2));
            var B = ((yy0 - yy2) - A * (xx0_2 - xx2_2)) / (xx0 - xx2);
            var C = yy0 - B * xx0 - A * xx0_2;

            if (!GetX)
            {
                return A * V * V + B * V + C;
            }
            else
            {
                var D = B * B - 4 * A * C;
                if (D > 0)
                    D = Math.Sqrt(D);
                else
                    return 0;
                var x_1 = (-B + D) / (2 * A);
                var x_2 = (-B - D) / (2 * A);
                if (x_1 >= 0)
                    return x_1;
                else
                    return x_2;
            }
        }
        /// <summary>
        /// Same as QuadraticFullInterpolationEx, except the parabola passes through the three given
        /// points.
        /// </summary>
        public double QuadraticFullInterpolation(double X0, double Y0, double X1, double Y1, double X2, double Y2, double V, bool GetX)
        {
            var X0_2 = X0 * X0;
            var X1_2 = X1 * X1;
            var X2_2 = X2 * X2;

            var A = (X1 * (Y0 - Y2) + X0 * (Y2 - Y1) + X2 * (Y1 - Y0)) / (X0 * (X2_2 - X1_2) + X1 * (X0_2 - X2_2) + X2 * (X1_2 - X0_2));
            var B = ((Y0 - Y2) - A * (X0_2 - X2_2)) / (X0 - X2);
            var C = Y0 - B * X0 - A * X0_2;

            if (!GetX)
            {
                return A * V * V + B * V + C;
            }
            else
            {
                var D = B * B - 4 * A * C;
                if (D > 0)
                    D = Math.Sqrt(D);
                else
                    return 0;
                var x_1 = (-B + D) / (2 * A);
                var x_2 = (-B - D) / (2 * A);
                if (x_1 >= 0)
                    return x_1;
                else
                    return x_2;
            }
        }
        /// <summary>
        /// Treats the values as a quadratic Bézier over t from 0 to 1, starting at (Y0+Y1)/2,
        /// ending at (Y1+Y2)/2, with Y1 as control point, which gives a t² + b t + l1. Returns the
        /// t where the curve is zero, or 0 when a is 0 or no real roots exist. Example: Y0 = -2, Y1
        /// = 0, Y2 = 1 gives a = -0.5, b = 2, D = √2 and t = 0.586.
        /// </summary>
        public double InverseQuadraticInterpolate(double Y0, double Y1, double Y2)
        {
            var l1 = (Y0 + Y1) / 2;
            var l2 = Y1;
            var l3 = (Y1 + Y2) / 2;

            var x = l1;
            var b = 2 * (l2 - l1);
            var a = l3 - 2 * l2 + l1;
            if (a == 0) return 0;
            var D = b * b - 4 * a * x;
            if (D > 0)
                D = Math.Sqrt(D);
            else
                return 0;
            var x_1 = (-b + D) / (2 * a);
            var x_2 = (-b - D) / (2 * a);
            if (x_1 >= 0)
                return x_1;
            else
                return x_2;
        }
        /// <summary>
        /// Uses the same curve and roots as InverseQuadraticInterpolate. Without real roots, or
        /// with a = 0, it falls back to the straight-line zero between Y0 at 0 and Y1 at 1. X
        /// cancels in the comparison, so the smaller root is returned.
        /// </summary>
        public double QuadraticInterpolateI(double Y0, double Y1, double Y2, double X, double Y)
        {
            var l1 = (Y0 + Y1) / 2;
            var l2 = Y1;
            var l3 = (Y1 + Y2) / 2;

            var x = l1;
            var b = 2 * (l2 - l1);
            var a = l3 - 2 * l2 + l1;
            var D = b * b - 4 * a * x;
            if (D > 0)
                D = Math.Sqrt(D);
            else
                return Interpolate(Y0, Y1, 0, 1, 0); ;
            if (a == 0)
                return Interpolate(Y0, Y1, 0, 1, 0); ;

            var x_1 = (-b + D) / (2 * a);
            var x_2 = (-b - D) / (2 * a);
            if (x_1 - X < x_2 - X)
                return x_1;
            else
                return x_2;
        }
        /// <summary>
        /// Quadratic Bézier from Y0 to Y2 with Y1 as control point, evaluated at t = X.
        /// </summary>
        public double QuadraticInterpolate2(double Y0, double Y1, double Y2, double X)
        {

            var l1 = Y0;
            var l2 = Y1;
            var l3 = Y2;
            var x = l1;
            var b = 2 * (l2 - l1);
            var a = l3 - 2 * l2 + l1;
            return a * X * X + b * X + x;
        }
        /// <summary>
        /// The Bézier of InverseQuadraticInterpolate evaluated at t = X; Y0 = 0, Y1 = 1, Y2 = 0 at
        /// X = 0.5 gives 0.75.
        /// </summary>
        public double QuadraticInterpolate(double Y0, double Y1, double Y2, double X)
        {

            var l1 = (Y0 + Y1) / 2;
            var l2 = Y1;
            var l3 = (Y1 + Y2) / 2;
            var x = l1;
            var b = 2 * (l2 - l1);
            var a = l3 - 2 * l2 + l1;
            return a * X * X + b * X + x;
        }
        /// <summary>
        /// Four-point cubic that passes through y1 at mu = 0 and y2 at mu = 1, with y0 and y3
        /// shaping the ends.
        /// </summary>
        double CubicInterpolate(double y0, double y1,
   double y2, double y3,
   double mu)
        {
            double a0, a1, a2, a3, mu2;
            mu2 = mu * mu;
            a0 = y3 - y2 - y0 + y1;
            a1 = y0 - y1 - a0;
            a2 = y2 - y0;
            a3 = y1;
            return (a0 * mu * mu2 + a1 * mu2 + a2 * mu + a3);
        }
        /// <summary>
        /// Catmull-Rom cubic between y1 (mu = 0) and y2 (mu = 1); its end slopes are half of y2 -
        /// y0 and half of y3 - y1.
        /// </summary>
        double CubicInterpolate2(double y0, double y1,
   double y2, double y3,
   double mu)
        {
            double a0, a1, a2, a3, mu2;
            mu2 = mu * mu;
            a0 = -0.5 * y0 + 1.5 * y1 - 1.5 * y2 + 0.5 * y3;
            a1 = y0 - 2.5 * y1 + 2 * y2 - 0.5 * y3;
            a2 = -0.5 * y0 + 0.5 * y2;
            a3 = y1;
            return (a0 * mu * mu2 + a1 * mu2 + a2 * mu + a3);
        }
        public enum ResampleInterpolationMode
        {
            Sample,
            Linear,
            Bilinear,
            Trilinear,
            Cubic,
            Quadratic
        }
        /// <summary>
        /// Processes one block of consecutive input samples. It returns the outputs produced, whose
        /// count depends on the rate ratio and T2, paired with the second channel's outputs, or
        /// null when samples2 is null. samples2 is indexed in step with samples, so it needs at
        /// least as many items. Because state carries over between calls, blocks must arrive in
        /// order.
        /// </summary>
        public Tuple<List<double>, List<double>> Convert(List<double> samples, List<double> samples2)
        {
            var output = new List<double>(prevCount + 50);
            List<double> output2 = null;
            bool doPair = false;
            if (samples2 != null)
            {
                output2 = new List<double>(prevCount + 50);
                doPair = true;
                // Created with buffer's capacity and count, so the same positions index both
                // channels.
                if (buffer2 == null)
                    buffer2 = new QueueDouble(buffer.Capacity, buffer.Count);
            }
            else
            {
                if (buffer2 != null)
                    buffer2 = null;
            }
            double samp = 0;
            double Ox = Oversampling;
            int ij = -1;
            foreach (var sa in samples)
            {
                ij++;
                // Bypass emits Oversampling buffer values per input sample and skips the timing
                // loop below, so the output runs at Oversampling times the input rate.
                if (Bypass)
                    for (int i = 0; i < Oversampling; i++)
                        output.Add(buffer[i + sinc.Length / 2]);
                samp = sa;
                // Each input sample enters the buffer through the sinc kernel at bufferPosition,
                // and the buffer then moves on by Oversampling positions, one input period at the
                // oversampled rate. The second channel takes the identical step, so the two stay
                // aligned.
                buffer.MultiplyAdd(bufferPosition, sinc, samp);
                buffer.Shift(Oversampling);
                if (doPair)
                {
                    buffer2.MultiplyAdd(bufferPosition, sinc, samples2[ij]);
                    buffer2.Shift(Oversampling);
                }
                if (PLL && !Bypass)
                {
                    if (DoFilter)
                    {
                        // The filtered copy shifts in step with buffer and receives the
                        // Oversampling newest filtered values 2*Oversampling past zeroPosition.
                        // The biquads run in sample order, so their state stays continuous.
                        zeroBuffer.Shift(Oversampling);
                        for (int jh = 0; jh < Oversampling; jh++)
                            zeroBuffer[zeroPosition + jh + 2 * Oversampling] = ZeroFilter.ProcessSample(buffer[zeroPosition + jh]);
                        // Points the detector at the filtered copy once; zeroPosition is the same
                        // index in both buffers.
                        if (Z0.buffer != zeroBuffer)
                        {
                            Z0.buffer = zeroBuffer;
                            Z0.zeroPosition = zeroPosition;
                        }
                    }

                    if (Z0.DetectCrossing(0, DoFilter, TargetFrequency))
                    {
                        // The detector corrects the input period; the same correction scales the
                        // output period, so the conversion ratio is kept.
                        T2 = Z0.T2 * T_OUT / T_IN;
                    }
                }
                // Without filtering, the detector goes back to the raw buffer, so switching
                // DoFilter off takes effect on the next sample.
                if (!PLL || !DoFilter)
                {
                    if (Z0.buffer == zeroBuffer)
                    {
                        Z0.buffer = buffer;
                        Z0.zeroPosition = zeroPosition;
                    }
                }

                if (!Bypass)
                {
                    // Each input adds one input period, and every time more than T2 has
                    // accumulated one output sample is due. With T_IN 20.833 and T2 22.676 (48 kHz
                    // to 44.1 kHz), that is about 0.919 outputs per input.
                    DT += T_IN;
                    while (DT > T2)
                    {
                        // interpolant is the overshoot DT - T2 measured in oversampled positions.
                        // Its whole part moves the read point to lower indexes from
                        // samplePosition, and its fraction becomes the interpolator's 1 - x.
                        // Example: Oversampling 4, overshoot 7.5 µs, T_IN 20: interpolant 1.5, pos
                        // 0, x 0.5, read at samplePosition + FineTune with fraction 0.5.
                        var interpolant = Ox * (DT - T2) / T_IN;
                        var pos = (int)Math.Truncate(interpolant) - 1;
                        var x = interpolant - Math.Truncate(interpolant);
                        var pos2 = samplePosition - pos + FineTune;

                        output.Add(i6p5o_x4(buffer, pos2, 1 - x));
                        if (doPair)
                            output2.Add(i6p5o_x4(buffer2, pos2, 1 - x));

                        DT -= T2;
                    }
                }

            }
            // Remembered so the next call can size its output lists.
            prevCount = output.Count;
            return new Tuple<List<double>, List<double>>(output, output2);
        }
    }
}
