/*
 * Generates a sine sample by sample. The step w (2π·f/fs) accumulates in tempSeed, and degPhase
 * becomes a fixed radian offset. An optional uniform amplitude noise in [-Noise, Noise] is added.
 * For example, fs = 48000 and f = 1000 give w ≈ 0.1309 rad, so one cycle takes 48 samples.
 */
using System;


namespace SOLRIZO.SoundIO
{
      public class Sine : SignalGen
    {

        double Fs, F;
        private double w;
        private double phase;
        private double tempSeed;
        private double v;
        private double PhaseNoise;
        private double Noise;
        private System.Random R = new System.Random(Guid.NewGuid().GetHashCode());
        private double maxPhase = Math.PI * 2;
        /// <summary>
        /// Leaves w and Noise at zero, so Signal returns sin(0) = 0 on every call.
        /// </summary>
        public Sine()
        {

        }

        public Sine(double fs, double f, double degPhase, double noise, double phaseNoise)
        {
            Fs = fs;
            F = f;
            w = Math.PI * 2 * f / fs;
            this.phase = Math.PI * 2 * degPhase / 360;
            this.PhaseNoise = phaseNoise;
            this.Noise = noise;
        }

        /// <summary>
        /// PhaseNoise and Noise stay zero here, giving a clean sine.
        /// </summary>
        public Sine(double fs, double f, double degPhase)
        {
            Fs = fs;
            F = f;
            w = Math.PI * 2 * f / fs;
            this.phase = Math.PI * 2 * degPhase / 360;
        }

        public override double Signal()
        {
            // The random factor scales this step only, so the frequency jitters around f rather
            // than walking away from it.
            tempSeed += w * (1 + (R.NextDouble() - 0.5) * PhaseNoise);
            // Wrapping keeps the accumulator within about one turn, so precision does not degrade
            // over long runs.
            if (tempSeed > maxPhase)
            {
                tempSeed -= maxPhase;
            }
            v = 1 * Math.Sin(tempSeed + phase) + (2 * R.NextDouble() - 1) * Noise;
            return v;
        }
    }
}
