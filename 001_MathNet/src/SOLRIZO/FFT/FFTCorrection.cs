/*
 * Holds figures computed from a window's coefficients, and the scalloping tables with a lookup
 * that picks the closest measured sweep step for three observed bin values.
 */
using System.Diagnostics.Contracts;
using System.Windows;
using MathNet.Numerics;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SOLRIZO.FFT
{
    /// <summary>
    /// ProcessingLoss is 4.32 divided by the square of the mean squared coefficient, and CheckSum
    /// is the sum of the coefficients. The constructor that takes only windowType leaves both at
    /// zero.
    /// </summary>
    public class WindowCompensation
    {

        public double ProcessingLoss { get; }
        public double CheckSum { get; }
        public WindowType WindowType { get; }

        public WindowCompensation(WindowType windowType, double[] window)
        {
            ProcessingLoss = 4.32 / Math.Pow(window.Select(a => a * a).Average(), 2);
            CheckSum = window.Sum();
            WindowType = windowType;
        }

        public WindowCompensation(float[] window)
        {
            ProcessingLoss = 4.32 / Math.Pow(window.Select(a => (double)a * a).Average(), 2);
            CheckSum = window.Sum();
        }

        public WindowCompensation( WindowType windowType )
        {

        }

    }


    public class FFTCorrection
    {
        public double[] DifferenceDB { get; set; }
        public double[] CorrectionDB { get; set; }
        public double[] CorrectionPhase { get; set; }

        public List<double[]> FR { get; set; }

        public WindowType WindowType { get; set; }

        public CorrectionData Correct(double m1, double m2, double m3)
        {
            int dbSign = (m1 + m2) < (m3 + m2) ? 1 : -1;
            int dbSearchStart = (m1 - m2) < (m3 - m2) ? 0 : 1;
            int phSign = 1;

            int I = 0;
            double distance = double.MaxValue;
            int capacity = DifferenceDB.Length;
            for (int i = 0; i < capacity; i++)
            {
                double d1 = Math.Abs(DifferenceDB[i] + dbSign * (m2 - m1));
                double d2 = Math.Abs(DifferenceDB[i] + dbSign * (m2 - m3));
                double d = Math.Min(d1, d2) + Math.Abs((d1-d2)/1000);

                if (d < distance)
                {
                    I = i;
                    distance = d;
                }
            }

            double m = m2;
            if (dbSearchStart == 0)
            {
                m = m1;
            }
            else
            {
                m = m3;
            }


            CorrectionData cd = new CorrectionData();
            
            cd.dB = m + dbSign * CorrectionDB[I];
            cd.Phase = CorrectionPhase[I] * phSign;
            cd.F = (double)I / capacity;

            return cd;
        }

        public class CorrectionData
        {
            public double dB;
            public double Phase;
            public double F;
        }



        internal FFTCorrection()
        {
            
        }




    }
}
