/*
 * Builds a Kaiser window: each sample, mapped onto -1 to 1, is passed through the modified Bessel
 * function I0 and divided by I0(π·Alpha).
 */
using System;

namespace MathNet.Filtering.Windowing
{
    public class Kaiser : Window
    {
        /// <remarks>3 ≤ alpha ≤ 20</remarks>
        public double Alpha = 2.0;

        /// <param name="alpha">3 ≤ alpha ≤ 20</param>
        public Kaiser(double alpha)
        {
            Alpha = alpha;
        }

        public double I0(double x)
        {
            double sum = 1.0;
            double f = 1.0;
            double h = 0.0;

            // Each term is the previous one times x²/(4i²), so the loop stops once a term falls to
            // 1e-20 or below; I0(0) returns 1.
            for(int i=1; Math.Abs(f) > 1e-20; i++)
            {
                h = f * x * x / (4 * i * i);
                sum += h;
                f = h;
            }
            return sum;
        }

        protected override double[] ComputeWindowCore(int width)
        {
            double alpha = Alpha;
            double temp = 0;
            double a2pi = 2 * Math.PI / (width - 1.0);
            var window = new double[width];

            for (int n = 0; n < window.Length; n++)
            {
                // temp runs from -1 to 1, so both ends give 1/I0(π·Alpha) and the center gives 1.
                temp = 2.0 * n / (width - 1.0) - 1.0;

                window[n] = I0(Math.PI * alpha * Math.Sqrt(1.0 - temp * temp)) /
                    I0(Math.PI * alpha);
            }
            return window;
        }
    }
}
