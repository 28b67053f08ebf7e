/*
 * Builds a cosine-sum window whose weights are chosen once, at construction, from a table keyed by
 * HFTnType. The constructor stores the selected entry's array in coeffs. ComputeWindowCore then
 * adds each weight times the cosine of its harmonic to 1 at every sample, so the number of terms
 * follows the array length. The table is an instance field, so each instance builds its own
 * dictionary before the constructor body reads it.
 */
using System;
using System.Collections.Generic;

namespace MathNet.Filtering.Windowing
{
    /// <summary>
    /// Flat Top Window, Non-Sampled
    /// </summary>
    public class HFTn : Window
    {
        /// <summary>
        /// Values start at 1, so default(HFTnType), which is 0, names no table entry and makes the
        /// constructor throw KeyNotFoundException.
        /// </summary>
        public enum HFTnType
        {
            /// <summary>
            /// 3 term Hann = -1.90796
            /// 4 term Hann = 1.07349
            /// 5 term Hann = -0.18199
            /// </summary>
            N70 = 1,

            /// <summary>
            /// 5 term Hann, maximum slope = -60.5 dB/Bin
            /// 
            /// 1.9383379, 1.3045202, 0.4028270, 0.0350665
            /// </summary>
            N95 = 2,

            /// <summary>
            /// 1.942604, 1.340318, 0.440811, 0.043097
            /// </summary>
            N90D = 3,

            /// <summary>
            /// 1.9575375, 1.4780705, 0.6367431, 0.1228389, 0.0066288
            /// </summary>
            N116D = 4,

            /// <summary>
            /// 1.96760033, 1.57983607, 0.81123644, 0.22583558, 0.02773848, 0.00090360
            /// </summary>
            N144D = 5,

            /// <summary>
            /// 1.97441842, 1.65409888, 0.95788186, 0.33673420, 0.06364621, 0.00521942, 0.00010599
            /// </summary>
            N169D = 6,

            /// <summary>
            /// 1.97928042, 1.710288951, 1.081629853, 0.448734314, 0.112376628, 0.015122992, 0.000871252, 1.1896e-05
            /// </summary>
            N196D = 7,

            /// <summary>
            /// 1.98298997309, 1.75556083063, 1.19037717712, 0.56155440797, 0.17296769663, 0.03233247087, 0.00324954578, 0.0001380104, 1.32725e-06
            /// </summary>
            N223D = 8,

            /// <summary>
            /// 1.985844164102, 1.791176438506, 1.282075284005, 0.667777530266, 0.240160796576, 0.056656381764, 0.008134974479, 0.00062454465, 1.9808998e-05, 1.32974e-07
            /// </summary>
            N248D = 9,
        }

        /// <summary>
        /// Holds the same array object that coeffsList stores for the chosen type;
        /// ComputeWindowCore reads only this field and never the dictionary.
        /// </summary>
        double[] coeffs;

        /// <summary>
        /// Every entry alternates sign, starting with a negative weight. At a window endpoint,
        /// where each cosine is 1, the constants therefore largely cancel: for N70, 1 - 1.90796 +
        /// 1.07349 - 0.18199 = -0.01646.
        /// </summary>
        Dictionary<HFTnType, double[]> coeffsList = new Dictionary<HFTnType, double[]>
        {
            { HFTnType.N70, new double[] { -1.90796, 1.07349, -0.18199 } },
            {
                HFTnType.N95, new double[]
                {
                    -1.9383379, 1.3045202, -0.4028270, 0.0350665
                }
            },
            {
                HFTnType.N90D, new double[]
                {
                    -1.942604, 1.340318, -0.440811, 0.043097
                }
            },
            {
                HFTnType.N116D, new double[]
                {
                    -1.9575375, 1.4780705, -0.6367431, 0.1228389, -0.0066288
                }
            },
            {
                HFTnType.N144D, new double[]
                {
                    -1.96760033, 1.57983607, -0.81123644, 0.22583558, -0.02773848, 0.00090360
                }
            },
            {
                HFTnType.N169D, new double[]
                {
                    -1.97441842, 1.65409888, -0.95788186, 0.33673420, -0.06364621, 0.00521942, -0.00010599
                }
            },
            {
                HFTnType.N196D, new double[]
                {
                    -1.97928042, 1.710288951, -1.081629853, 0.448734314, -0.112376628, 0.015122992, -0.000871252, 1.1896e-05
                }
            },
            {
                HFTnType.N223D, new double[]
                {
                    -1.98298997309, 1.75556083063, -1.19037717712, 0.56155440797, -0.17296769663, 0.03233247087, -0.00324954578, 0.0001380104, -1.32725e-06
                }
            },
            {
                HFTnType.N248D, new double[]
                {
                    -1.985844164102, 1.791176438506, -1.282075284005, 0.667777530266, -0.240160796576, 0.056656381764, -0.008134974479, 0.00062454465, -1.9808998e-05, 1.32974e-07
                }
            }
        };

        public HFTn(HFTnType type)
        {
            // A type without an entry, such as a value cast from an unlisted integer, throws here
            // rather than later during window computation.
            coeffs = coeffsList[type];
        }

        protected override double[] ComputeWindowCore(int width)
        {
            // N is the last index, so the angle step a spans 0 to 2π across the samples; at the
            // midpoint N70 reaches 1 + 1.90796 + 1.07349 + 0.18199 = 4.16344.
            double N = width - 1;
            double a = 2 * Math.PI / N;

            double n = 0;

            var window = new double[width];

            for (int i = 0; i < window.Length; i++)
            {
                n = i;

                // Starting at 1 supplies the constant term, which the coefficient arrays leave
                // out.
                double sum = 1;

                for(int j=0; j<coeffs.Length; j++)
                {
                    // coeffs[j] is the weight of the (j + 1)-th harmonic of the angle step.
                    sum += coeffs[j] * Math.Cos((j + 1) * a * n);
                }
                window[i] = sum;
            }

            return window;
        }
    }
}
