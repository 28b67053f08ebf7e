// Stand-in for the MathNet.Filtering package (not served here): windowless sinc FIR
// coefficients of length 2*halforder+1; halforder 0 picks an order that spans one period of the
// lowest cutoff.
using System;

namespace MathNet.Filtering.FIR
{
    public static class FirCoefficients
    {
        public static double[] LowPass(double samplingRate, double cutoff, double dcGain, int halforder)
        {
            int half = Order(samplingRate, cutoff, halforder);
            double nu = 2 * cutoff / samplingRate;
            var c = new double[2 * half + 1];
            for (int i = 0; i < c.Length; i++)
            {
                c[i] = dcGain * nu * Sinc(nu * (i - half));
            }
            return c;
        }

        public static double[] HighPass(double samplingRate, double cutoff, int halforder)
        {
            var c = LowPass(samplingRate, cutoff, 1, halforder);
            for (int i = 0; i < c.Length; i++)
            {
                c[i] = -c[i];
            }
            c[c.Length / 2] += 1;
            return c;
        }

        public static double[] BandPass(double samplingRate, double cutoffLow, double cutoffHigh, int halforder)
        {
            int half = Order(samplingRate, cutoffLow, halforder);
            var low = LowPass(samplingRate, cutoffLow, 1, half);
            var high = LowPass(samplingRate, cutoffHigh, 1, half);
            for (int i = 0; i < high.Length; i++)
            {
                high[i] -= low[i];
            }
            return high;
        }

        private static int Order(double samplingRate, double cutoff, int halforder)
        {
            return halforder > 0 ? halforder : (int)Math.Ceiling(samplingRate / cutoff);
        }

        private static double Sinc(double x)
        {
            return x == 0 ? 1 : Math.Sin(Math.PI * x) / (Math.PI * x);
        }
    }
}
