/*
 * Generates a ±1 square wave. The step w = 2f/fs is the fraction of a half period covered per
 * sample. Each time tempSeed passes 1, the level flips. For example, fs = 48000 and f = 1000 give
 * w = 1/24, so the level flips about every 24 samples and one period takes 48.
 */
using System;


namespace SOLRIZO.SoundIO
{
      public class Square : SignalGen
    {

        double Fs, F;
        private double w;
        /// <summary>
        /// Holds the current level, true meaning +1; the constructor argument picks the starting
        /// level.
        /// </summary>
        private bool phase;
        private double tempSeed;
        private double v;
        private double PhaseNoise;
        private double Noise;
        private double time;
        private System.Random R = new System.Random(Guid.NewGuid().GetHashCode());
        private double maxPhase = Math.PI * 2;
        public Square()
        {

        }

        public Square(double fs, double f, bool Phase, double noise, double phaseNoise)
        {
            Fs = fs;
            F = f;
            w = 2 * f / fs;
            this.phase = Phase;
            this.PhaseNoise = phaseNoise;
            this.Noise = noise;
        }

        public Square(double fs, double f, bool Phase)
        {
            Fs = fs;
            F = f;
            w = 2 * f / fs;
            this.phase = Phase;
        }

        public override double Signal()
        {
            // The random factor multiplies w itself and persists, so the frequency random-walks
            // away from f instead of jittering around it.
            w *= 1 + (R.NextDouble() - 0.5) * PhaseNoise;
            tempSeed += w;
            if (tempSeed > 1)
            {
                tempSeed -= 1;
                // Subtracting 1 rather than zeroing keeps the fractional overshoot, so flip timing
                // stays accurate on average.
                this.phase = !this.phase;
            }
            if (phase)
            {
                v = 1 + (2 * R.NextDouble() - 1) * Noise;
            }
            else
            {
                v = -1 + (2 * R.NextDouble() - 1) * Noise;
            }

            return v;
        }
    }
}
