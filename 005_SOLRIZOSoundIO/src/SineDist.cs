/*
 * Produces a half-amplitude sine with the same phase stepping, step jitter and phase offset as
 * Sine. It adds five tiny harmonics and uniform noise in [-Noise/2, Noise/2]. With fs = 48000 and
 * f = 1000, w ≈ 0.1309 rad per sample.
 */
using System;


namespace SOLRIZO.SoundIO
{
      public class SineDist : SignalGen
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
        /// Leaves w at zero, so the phase never advances and the output is fixed at the harmonic
        /// offsets alone.
        /// </summary>
        public SineDist()
        {
            
        }

        public SineDist(double fs,double f,double degPhase,double noise,double phaseNoise)
        {
            Fs = fs;
            F =f;
            w= Math.PI*2*f/fs;
            this.phase = Math.PI*2*degPhase/360;
            this.PhaseNoise=phaseNoise;
            this.Noise = noise;
        }

        public SineDist(double fs, double f, double degPhase)
        {
            Fs = fs;
            F = f;
            w = Math.PI * 2 * f / fs;
            this.phase = Math.PI * 2 * degPhase / 360;
        }

        public override double Signal()
        {
            // The random factor in [1 − PhaseNoise/2, 1 + PhaseNoise/2) scales only this step, so
            // the frequency jitters without drifting.
            tempSeed += w * (1+(R.NextDouble()-0.5)* PhaseNoise);
            if (tempSeed > maxPhase)
            {
                tempSeed -= maxPhase;
            }
            v = 0.5*Math.Sin(tempSeed + phase) + (R.NextDouble()-0.5) * Noise;
            // Harmonics 2 to 6 each have amplitude 0.00005 and offsets of 10, 20, 30, 40 and 50
            // degrees. The peak, without noise, stays within 0.5 + 5·0.00005 = 0.50025.
            v += 0.5 * Math.Sin((tempSeed + phase)*2 +Math.PI/180*10) * 0.0001;
            v += 0.5 * Math.Sin((tempSeed + phase)*3 + Math.PI / 180 * 20) * 0.0001;
            v += 0.5 * Math.Sin((tempSeed + phase)*4 + Math.PI / 180 * 30) * 0.0001;
            v += 0.5 * Math.Sin((tempSeed + phase)*5 + Math.PI / 180 * 40) * 0.0001;
            v += 0.5 * Math.Sin((tempSeed + phase)*6 + Math.PI / 180 * 50) * 0.0001;
            return v;
        }
    }
}
