/*
 * Builds a window from a fixed five-term cosine sum sampled across width points.
 */
using System;

namespace MathNet.Filtering.Windowing
{
    public class FTSRS : Window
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
                // The five constants cancel to 0 at both ends, where every cosine is 1; the
                // midpoint, where a·n = π, reaches 4.636.
                window[i] = 1 - 1.93 * Math.Cos(a * n) + 1.29 * Math.Cos(2 * a * n) - 0.388 * Math.Cos(3 * a * n) + 0.028 * Math.Cos(4 * a * n);
            }

            return window;
        }
    }
}
