/*
 * Designs windowed-sinc FIR filters and streams samples through them. FIRFilter turns its cutoffs
 * into fractions of the sample rate and asks Sinc for one or two Kaiser-windowed sinc kernels. It
 * combines them into low-pass, high-pass, band-pass or band-stop coefficients and hands those to a
 * Convolver. The Convolver keeps its buffer between calls, so successive samples, sequences or
 * arrays are filtered as one continuous stream.
 */
using System;
using System.Collections.Generic;

namespace SOLRIZO.Tools.Filters
{
    public class Kaiser
    {

        public double Alpha = 2.0; // Default 2
        public Kaiser(double alpha)
        {
            Alpha = alpha;
        }

        /// <summary>
        /// Sums the power series of the zeroth-order modified Bessel function: each term is the
        /// previous one times x²/(4i²), and the loop stops once a term is 1e-20 or smaller. I0(0)
        /// returns 1.
        /// </summary>
        public double I0(double x)
        {
            double k = 1;
            double b = 1;
            double y = 0;

            int i = 1;

            while (Math.Abs(b) > .00000000000000000001)
            {
                y = b * x * x / (4 * i * i);
                k += y;
                b = y;
                i++;
            }

            return k;
        }
        /// <summary>
        /// a runs from -1 to 1 across the window (width 5 gives -1, -0.5, 0, 0.5, 1), so the centre
        /// tap is 1 and both ends are 1/I0(πα).
        /// </summary>
        public double[] ComputeWindowCore(int width)
        {
            double beta = this.Alpha;
            double a = 0.0;

            var window = new double[width];
            for (int index = 0; index < window.Length; ++index)
            {
                a = (2.0 * index) / (width - 1) - 1;
                window[index] = I0(Math.PI * beta * Math.Sqrt(1 - a * a)) / I0(Math.PI * beta);
            }
            return window;
        }
    }

    public class Convolver
    {
        /// <summary>
        /// Zero-filled at construction and kept across calls, so contributions scattered by one
        /// call come out in later calls.
        /// </summary>
        private QueueDouble buffer;
        private double[] FIR;

        public Convolver(double[] fir)
        {
            FIR = fir;
            buffer = new QueueDouble(fir.Length + 10);
            for (int i = 0; i < buffer.Capacity; i++)
            {
                buffer.Enqueue(0);
            }
        }

        public double[] Convolve(double[] inBuffer)
        {
            if (buffer.Count == 0)
            {
                buffer.Count = FIR.Length;
            }
            double[] outBuffer = new double[inBuffer.Length];

            for (int i = 0; i < inBuffer.Length; i++)
            {
                outBuffer[i] = buffer.DeqEnq(0);
                for (int j = 0; j < FIR.Length; j++)
                {
                    buffer[j + 5] += inBuffer[i] * FIR[j];
                }
            }

            return outBuffer;
        }
        public List<double> Convolve(IEnumerable<double> samples)
        {
            var outb = new List<double>();
            foreach (var sample in samples)
            {
                outb.Add(Convolve(sample));
            }
            return outb;
        }
        /// <summary>
        /// Takes the value accumulated at the head, then adds sample×FIR[j] five slots further in
        /// for each tap, so each output sums earlier inputs weighted by FIR.
        /// </summary>
        public double Convolve(double sample)
        {
            var outsample = buffer.DeqEnq(0);

            for (int j = 0; j < FIR.Length; j++)
            {
                buffer[j + 5] += sample * FIR[j];
            }

            return outsample;

        }
    }

    public class FIRFilter
    {
        public Convolver Convolver;
        public double[] FIR;
        private double Fs;
        private double Fc1;
        private double Fc2;
        private int Length;
        public enum FIRType
        {
            LowPass, HighPass, BandPass, BandStop
        }
        private FIRType Type;
        /// <summary>
        /// Scales the windowed sinc so the taps sum to gain. With gain -1 they sum to -1, and
        /// adding 1 at the centre brings the sum to 0, which turns the low-pass into the matching
        /// high-pass.
        /// </summary>
        public static double[] Sinc(double fc, int Length, double gain, double KaiserAlpha)
        {
            var NL = new double[Length];
            int halfLength = Length - 1;

            var kk = new Kaiser(KaiserAlpha);
            var coefs = kk.ComputeWindowCore(NL.Length);

            double gcd = 0.0;
            double sum1 = 0.0;
            double hammingWindow = 0.0;

            for (int n = 0; n < NL.Length; n++)
            {
                // For Length 5 the centre is index 2 and m runs -2..2. For Length 6 integer
                // division gives m = -2..3.
                int m = n - halfLength / 2;
                if (m != 0)
                {
                    gcd = Math.Sin(2 * Math.PI * fc * m) / (2 * Math.PI * fc * m);
                    hammingWindow = (0.42 - 0.5 * Math.Cos(2.0 * Math.PI * n / halfLength) + 0.08 * Math.Cos(4.0 * Math.PI * n / halfLength));
                    hammingWindow = coefs[n];

                }
                else
                {
                    gcd = 1;
                    hammingWindow = (0.42 - 0.5 * Math.Cos(2.0 * Math.PI * n / halfLength) + 0.08 * Math.Cos(4.0 * Math.PI * n / halfLength));
                    hammingWindow = coefs[n];

                }
                NL[n] = gcd * hammingWindow;
                sum1 += gcd * hammingWindow;
            }


            //sum -> normalize to 0dB gain none inverted
            for (int n = 0; n < NL.Length; n++)
            {
                NL[n] = gain * NL[n] / sum1;
            }
            if (gain < 0)
                NL[halfLength / 2] = NL[halfLength / 2] + 1;


            return NL;
        }
        public FIRFilter(double fs, double fc1, double fc2, int length, FIRType type, double KaiserAlpha)
        {
            Fs = fs;
            // 4410 Hz at fs 44100 becomes 0.1, the fraction Sinc expects.
            Fc1 = fc1 / fs;
            Fc2 = fc2 / fs;
            Length = length;
            Type = type;
            if (Type == FIRType.LowPass)
            {
                FIR = Sinc(Fc1, Length, +1.0, KaiserAlpha);
            }
            if (Type == FIRType.HighPass)
            {
                FIR = Sinc(Fc1, Length, -1.0, KaiserAlpha);
            }
            // -(high-pass at Fc2 + low-pass at Fc1) + 1 at the centre is a unit impulse minus both
            // filters, which passes the range between Fc1 and Fc2. The tap sum is -(0 + 1) + 1 =
            // 0.
            if (Type == FIRType.BandPass)
            {
                //inverted bandpass HP->LP because of the gain optimization in the sinc functions
                var lp = Sinc(Fc1, Length, +1.0, KaiserAlpha);
                FIR = Sinc(Fc2, Length, -1.0, KaiserAlpha);
                for (int j = 0; j < FIR.Length; j++) { FIR[j] = -(FIR[j] + lp[j]); }
                FIR[Length / 2] = FIR[Length / 2] + 1.0;
            }
            // Adds the gain +1 kernel held in hp to the high-pass at Fc2, rejecting the range
            // between the two cutoffs while keeping unit DC gain.
            if (Type == FIRType.BandStop)
            {
                //normal bandstop LP->HP
                var hp = Sinc(Fc1, Length, 1, KaiserAlpha);
                FIR = Sinc(Fc2, Length, -1, KaiserAlpha);
                for (int j = 0; j < FIR.Length; j++) { FIR[j] = (FIR[j] + hp[j]); }
            }

            Convolver = new Convolver(FIR);
        }
    }
}
