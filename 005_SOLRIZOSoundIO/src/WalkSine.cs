/*
 * Generates a sine whose frequency wanders. A second phase, tempSeed2, advances at 0.1 Hz (w2 =
 * 0.2π/fs). Each sample it nudges w by WalkRange/(100·Fs)·sin(tempSeed2), so the pitch rises and
 * falls over a 10-second cycle. Uniform amplitude noise in [-Noise, Noise] is added.
 */
using System;


namespace SOLRIZO.SoundIO
{
      public class WalkSine : SignalGen
    {

        double Fs, F;
        private double w;
        private double w2;
        private double phase;
        private double tempSeed;
        private double tempSeed2;
        private double v;
        private double WalkRange;
        private double Noise;
        private System.Random R = new System.Random(Guid.NewGuid().GetHashCode());
        private double maxPhase = Math.PI * 2;
        public WalkSine()
        {

        }

        public WalkSine(double fs, double f, double degPhase, double noise, double walkRange)
        {
            Fs = fs;
            F = f;
            w = Math.PI * 2 * f / fs;
            w2 = 0.1 * Math.PI * 2 / fs;
            this.phase = Math.PI * 2 * degPhase / 360;
            this.WalkRange = walkRange;
            this.Noise = noise;
        }

        /// <summary>
        /// Here w2 and WalkRange stay zero, so w never changes and the output is a plain sine.
        /// </summary>
        public WalkSine(double fs, double f, double degPhase)
        {
            Fs = fs;
            F = f;
            w = Math.PI * 2 * f / fs;
            this.phase = Math.PI * 2 * degPhase / 360;
        }

        public override double Signal()
        {
            tempSeed += w;
            tempSeed2 += w2;
            // The nudges accumulate in w. Summing sin from a zero start stays non-negative over
            // each cycle, so w swings up from its starting value and returns near it roughly every
            // 10 seconds.
            w += WalkRange/(100 * Fs)*Math.Sin(tempSeed2);
            if (tempSeed > maxPhase)
            {
                tempSeed -= maxPhase;
            }
            if (tempSeed2 > maxPhase)
            {
                tempSeed2 -= maxPhase;
            }
            v = 1 * Math.Sin(tempSeed + phase) + (2 * R.NextDouble() - 1) * Noise;
            return v;
        }
    }
}
