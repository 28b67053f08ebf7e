/*
 * Builds a window from a fixed four-term cosine sum sampled across width points.
 */
using System;

namespace MathNet.Filtering.Windowing
{
    public class FTHP : Window
    {
        protected override double[] ComputeWindowCore(int width)
        {
            double N = width - 1;
            double a = 2 * Math.PI / N;

            double n = 0;

            var window = new double[width];

            for (int i = 0; i < window.Length; i++)
            {
                n = i;
                // At i = 0 this gives about -0.1166; at the midpoint, where a·n = π, it gives
                // about 4.1749.
                window[i] = 1 - 1.912510941 * Math.Cos(a * n) + 1.079173272 * Math.Cos(2 * a * n) - 0.1832630879 * Math.Cos(3 * a * n);
            }

            return window;
        }
    }
}
