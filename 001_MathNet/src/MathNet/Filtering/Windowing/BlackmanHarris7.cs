/*
 * Overrides the Window base's ComputeWindowCore to fill a window of the given width with a
 * seven-term cosine sum, one value per sample.
 */
using System;

namespace MathNet.Filtering.Windowing
{
    /// <summary>
    /// 7-term Blackman-Harris window, symmetric (N-1), peak 1.
    /// </summary>
    public class BlackmanHarris7 : Window
    {
        private static readonly double[] coeffs =
        {
            0.27105140069342, -0.43329793923448, 0.21812299954311, -0.06592544638803, 0.01081174209837, -0.00077658482522, 0.00001388721735
        };

        protected override double[] ComputeWindowCore(int width)
        {
            // The step 2π/(width-1) makes i=0 and i=width-1 both give cos(2πj)=1, so both ends are
            // equal and the window is symmetric.
            double a = 2 * Math.PI / (width - 1);
            var window = new double[width];
            for (int i = 0; i < window.Length; i++)
            {
                double sum = 0;
                for (int j = 0; j < coeffs.Length; j++)
                {
                    // At the centre, i=(width-1)/2, cos(jπ) alternates sign like the coefficients,
                    // so the terms add to about 1.0, the peak.
                    sum += coeffs[j] * Math.Cos(j * a * i);
                }
                window[i] = sum;
            }
            return window;
        }
    }
}
