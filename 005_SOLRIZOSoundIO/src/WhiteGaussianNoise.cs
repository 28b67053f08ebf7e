/*
 * Draws normally distributed samples with the Box–Muller transform. Each call consumes two uniform
 * draws and returns one value scaled by StdDev and shifted by Mean. The parameterless constructor
 * gives a standard normal distribution.
 */
using System;


namespace SOLRIZO.SoundIO
{
      public class WhiteGaussianNoise : SignalGen
    {
        private System.Random  r = new System.Random(Guid.NewGuid().GetHashCode());
        public double Mean;
        public double StdDev;

        public WhiteGaussianNoise()
        {
            this.Mean = 0;
            this.StdDev = 1;
        }
        public WhiteGaussianNoise(double mean, double stdDev)
        {
            this.Mean = mean;
            this.StdDev = stdDev;
        }
        public override double Signal()
        {
            // Subtracting NextDouble from 1.0 means u1 is never 0, so Log never receives zero.
            double u1 = 1.0 - r.NextDouble(); //{uniform(0,1] random doubles}  
            double u2 = 1.0 - r.NextDouble();
            double randStdNormal = Math.Sqrt(-2.0 * Math.Log(u1)) *
                                   Math.Sin(2.0 * Math.PI * u2); //{random normal(0,1)}  
            return Mean + StdDev * randStdNormal; //{random normal(mean,stdDev ^ 2)}  
        }
    }
}
