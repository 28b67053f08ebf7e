/*
 * Emits a pulse train of 1s on an otherwise zero output: 100 ones first, then idle calls start a
 * 10000-sample burst with odds of 1 in 100000 each, and the triggering call itself still returns
 * 0.
 */
using System;
using SOLRIZO.UI.Tools;

namespace SOLRIZO.SoundIO
{
      public class Jumpy : SignalGen
    {
        
          private System.Random r = new System.Random();
        private int N=18;
        private double Span = 100000;
        private int seqLen = 100;
        private int SeqLen = 10000;
        public override double Signal()
        {
            if (seqLen > 0)
           
            {
                seqLen--;
                return 1;
            }
            else
            {
                if ((int)(r.NextDouble() *Span ) == N)
                {
                    seqLen = SeqLen;
                }
            }
            return 0;
        }
    }
}
