/*
 * Builds a window from a fixed three-term cosine sum sampled across width points.
 */
using System;

namespace MathNet.Filtering.Windowing
{
    public class FTNI : Window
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
                // The endpoints come to -0.0417934, and the midpoint, where a·n = π, comes to
                // about 1.000001.
                window[i] = 0.2810639 - 0.5208972 * Math.Cos(a * n) + 0.1980399 * Math.Cos(2 * a * n);
            }

            return window;
        }
    }
}
