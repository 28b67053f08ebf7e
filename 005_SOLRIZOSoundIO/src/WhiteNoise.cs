/*
 * Returns uniform noise in [-1, 1) by doubling NextDouble's [0, 1) and shifting it.
 */
using System;

namespace SOLRIZO.SoundIO
{
      public class WhiteNoise : SignalGen
    {
          private System.Random  r = new System.Random();

        public override double Signal()
        {
            return r.NextDouble()*2-1;
        }
    }
}
