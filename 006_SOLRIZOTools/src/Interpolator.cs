/*
 * iiii scans paired X, Y samples, keeps points inside both MinMax ranges, and sums Y over runs of
 * neighbouring points whose X truncates to the same integer. MinMax holds a range and accumulates
 * the sum and the sum of squares of stored values.
 */
using System;

namespace SOLRIZO.Tools
{
    public static class Interpolator
    {

        private static void iiii(double[] X, double[] Y, MinMax LimX, MinMax LimY)
        {
            //Filter curves

            int PrevF = -100;
            // PrevF starts at −100, so a first point is counted only if its X truncates to −100.
            double avg = 0;
            int total = 0;
            for (int i = 0; i < X.Length; i++)
            {

                if (LimX.isOk(X[i]) && LimY.isOk(Y[i]))
                { //Avg filter
                    if (PrevF == (int)(X[i]))
                    {
                        avg += Y[i];
                        total++;
                    }

                    PrevF = (int)(X[i]);
                }
            }


        }

        class MinMax
        {
            double _Avg;
            double _RMS;
            int steps;

            int prevX = -1;

            public MinMax() { }
            public double Min = double.MaxValue;
            public double Max = double.MinValue;

            public double AVG { get { return _Avg / steps; } }
            public double RMS { get { return Math.Sqrt(_RMS / steps); } }

            /// <summary>
            /// The range is inclusive. A fresh MinMax starts with Min above Max, so it rejects
            /// every value until Store widens it.
            /// </summary>
            public bool isOk(double v)
            {
                if (v > Max) { return false; }
                if (v < Min) { return false; }
                return true;
            }

            /// <summary>
            /// Widens the range to include v. Returns true when x's integer part differs from
            /// prevX.
            /// </summary>
            public bool Store(double v, double x)
            {
                if (Min > v) { Min = v; }
                if (Max < v) { Max = v; }

                _Avg += v;
                _RMS += v * v;
                if (prevX != (int)x)
                {
                    return true;
                }

                prevX = (int)x;
                return false;
            }
        }
    }
}
