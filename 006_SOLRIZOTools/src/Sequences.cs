/*
 * Builds frequency grids. Log returns N+1 points evenly spaced in log10 from start to stop
 * inclusive, and Linear returns N+1 evenly spaced points. FreqCalc has 101 points from 30 Hz to 18
 * kHz, and FreqDisplay has 1001 points from 20 Hz to 20 kHz.
 */
using System;

namespace SOLRIZO.Tools
{
    public static class Sequences
    {

        public static double[] FreqCalc = Log(30, 18000, 100);
        public static double[] FreqDisplay = Log(20, 20000, 1000);

        /// <summary>
        /// StartF and StopF must be positive. Example: Log(20, 20000, 3) gives 20, 200, 2000 and
        /// 20000.
        /// </summary>
        public static double[] Log(int StartF, int StopF, int N)
        {
            double[] f = new double[N + 1];

            double LOGStartF = Math.Log10(StartF);
            double LogStep = (Math.Log10(StopF) - LOGStartF) / N;

            for (int i = 0; i <= N; i++)
            {
                f[i] = Math.Pow(10, LOGStartF + LogStep * (double)(i));
            }
            return f;
        }

        public static double[] Log(double StartF, double StopF, int N)
        {
            double[] f = new double[N + 1];

            double LOGStartF = Math.Log10(StartF);
            double LogStep = (Math.Log10(StopF) - LOGStartF) / N;

            for (int i = 0; i <= N; i++)
            {
                f[i] = Math.Pow(10, LOGStartF + LogStep * (double)(i));
            }
            return f;
        }


        /// <summary>
        /// Example: Linear(0, 20000, 4) gives 0, 5000, 10000, 15000 and 20000.
        /// </summary>
        public static double[] Linear(double StartF, double StopF, int N)
        {
            double[] f = new double[N + 1];

            double Start = StartF;
            double Step = (StopF - Start) / N;

            for (int i = 0; i <= N; i++)
            {
                f[i] =  Start + Step * (double)(i);
            }
            return f;
        }
    }
}
