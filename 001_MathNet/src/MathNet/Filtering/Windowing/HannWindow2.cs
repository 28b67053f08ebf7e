using System;

namespace MathNet.Filtering.Windowing
{
    public class HannWindow2 : Window
    {
        /// <summary>
        /// Creates a Hann window of the requested size.
        /// </summary>
        /// <param name="width">The width, or size, of the window.</param>
        /// <returns>The window coefficients.</returns>
        protected override double[] ComputeWindowCore(int width)
        {
            // With width - 1 as the divisor, the first and last coefficients are both 0 and the
            // window is symmetric. Width 1 gives NaN.
            double a2pi = 2 * Math.PI / (width - 1.0);
            var window = new double[width];
            for (int i = 0; i < window.Length; i++)
            {
                window[i] = 0.5 - 0.5 * Math.Cos(i * a2pi);
            }

            return window;
        }
    }
}
