/*
 * Mixes generators into a two-channel block of samples. Insert wraps a generator and gain in
 * SignalSource and files it under CH1, CH2 or mono, or files a modifier the same way. Signal first
 * zeroes both buffers. It then sums every source into them, and last passes each sample through
 * the modifiers. Mono sources and modifiers touch both channels, and the returned tuple holds the
 * two reused buffers.
 */
using System;
using System.Collections.Generic;
using SOLRIZO.UI.Tools;


namespace SOLRIZO.SoundIO
{
    public class SignalMerge : ChangesNotifier
    {        
        /// <summary>
        /// Insert fills these lists with SignalSource wrappers, but a SignalGen added directly is
        /// summed at unit gain.
        /// </summary>
        public List<SignalGen> CH1=new List<SignalGen>();
        public List<SignalGen> CH2=new List<SignalGen>();
        /// <summary>
        /// A mono generator is sampled once per index, and that single value is added to both
        /// channels.
        /// </summary>
        public List<SignalGen> CH_Mono=new List<SignalGen>();

        public List<SignalModifier> CH1_Mod = new List<SignalModifier>();
        public List<SignalModifier> CH2_Mod = new List<SignalModifier>();
        public List<SignalModifier> CH_Mono_Mod= new List<SignalModifier>();
        
        /// <summary>
        /// These buffers persist between calls and are reallocated only when samples differs from
        /// their length. The arrays returned by one call are therefore overwritten by the next call
        /// of the same size.
        /// </summary>
        private double[] ret1=new double[1];
        private double[] ret2 = new double[1];

        public Tuple<double[],double[]> Signal(int samples)
        {
            if(ret1.Length!=samples)
            {
                ret1 = new double[samples];
            }
            if (ret2.Length != samples)
            {
                ret2 = new double[samples];
            }
            for (int i = 0; i < samples; i++)
            {
                ret1[i] = 0;
            }
            for (int i = 0; i < samples; i++)
            {
                ret2[i] = 0;
            }
            // Each source fills the whole block before the next one runs, so a generator listed
            // twice advances two samples per index.
            foreach (var src in CH1)
            {
                for (int i = 0; i < samples; i++)
                {
                    ret1[i] +=src.Signal();
                }
            }
            foreach (var src in CH2)
            {
                for (int i = 0; i < samples; i++)
                {
                    ret2[i] += src.Signal();
                }
            }
            foreach (var src in CH_Mono)
            {
                for (int i = 0; i < samples; i++)
                {
                    var val= src.Signal();
                    ret1[i] += val;
                    ret2[i] += val;
                }
            }
            // Modifiers run only after all sources are summed. CH1 modifiers go first, then CH2,
            // then mono, each over the whole block and in list order.
            foreach (var src in CH1_Mod)
            {
                for (int i = 0; i < samples; i++)
                {
                    ret1[i] = src.Apply(ret1[i]);
                }
            }
            foreach (var src in CH2_Mod)
            {
                for (int i = 0; i < samples; i++)
                {
                    ret2[i] = src.Apply(ret2[i]);
                }
            }
            foreach (var src in CH_Mono_Mod)
            {
                for (int i = 0; i < samples; i++)
                {
                    // Apply on a mono modifier is called twice per index, first with the
                    // channel-one sample and then with channel two.
                    ret1[i] = src.Apply(ret1[i]);
                    ret2[i] = src.Apply(ret2[i]);
                }
            }

            return new Tuple<double[], double[]>(ret1, ret2);
        }

        public enum TargetChannel
        {
            CH1,
            CH2,
            Mono
        }
        /// <summary>
        /// Gain and Gen are public fields, so changing them after insertion takes effect on the
        /// next Signal call.
        /// </summary>
        public class SignalSource : SignalGen
        {
            public double Gain;

            public SignalGen Gen;

            public SignalSource(SignalGen gen,double gain)
            {
                Gen = gen;
                Gain = gain;
            }
            public override double Signal()
            {
                return Gain * Gen.Signal();
            }
        }


        /// <summary>
        /// A channel value outside the three enum members adds nothing.
        /// </summary>
        public void Insert(SignalModifier mod, SignalMerge.TargetChannel channel)
        {
            if (channel == TargetChannel.CH1)
            {
                this.CH1_Mod.Add(mod);
            }
            else if (channel == TargetChannel.CH2)
            {
                this.CH2_Mod.Add(mod);
            }
            else if (channel == TargetChannel.Mono)
            {
                this.CH_Mono_Mod.Add(mod);
            }

        }

        public void Insert(SignalGen gen,double gain, SignalMerge.TargetChannel channel)
        {
            if (channel == TargetChannel.CH1)
            {
                this.CH1.Add(new SignalSource(gen,gain));
            }
            else if(channel== TargetChannel.CH2)
            {
                this.CH2.Add(new SignalSource(gen, gain));
            }
            else if (channel == TargetChannel.Mono)
            {
                this.CH_Mono.Add(new SignalSource(gen, gain));
            }
        }

    }
}
