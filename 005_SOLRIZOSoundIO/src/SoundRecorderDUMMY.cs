using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using NAudio.Wave;
using SOLRIZO.UI.Tools;

namespace SOLRIZO.SoundIO
{
    /// <summary>
    /// Records from no device: its devices are the test-signal schemes of the analyzer modes THD,
    /// IMD and phase noise, and the generator chosen in SignalFactory (on both channels). Both
    /// channels of the chosen scheme are pushed through SetData, paced in real time by a thread of
    /// its own.
    /// </summary>
    public class SoundRecorderDUMMY : SoundRecorder
    {
        SignalScheme scheme;
        Thread producer;
        volatile bool producing;
        int rate;

        public override string SetDevice()
        {
            Device.SetRange(new[]
            {
                new ListItem() { ID = "THD", Name = "THD 1 kHz" },
                new ListItem() { ID = "IMD", Name = "IMD 19 kHz + 20 kHz" },
                new ListItem() { ID = "PhaseNoise", Name = "Phase Noise 1 kHz" },
                new ListItem() { ID = "Generator", Name = "Generator" },
            });
            return base.SetDevice();
        }

        /// <summary>
        /// No device limits the format, so every rate and depth is offered.
        /// </summary>
        public override string SetSampling()
        {
            var lcaps = DeviceCapability.GetAll();
            SampleRate.SetRange(lcaps.Select(a => a.sampleRate).Distinct().Select(a => new ListItem() { ID = ((int)a).ToString(), Name = a.GetDescription() }));
            BitDepth.SetRange(lcaps.Select(a => a.bitDepth).Distinct().Select(a => new ListItem() { ID = ((int)a).ToString(), Name = a.GetDescription() }));
            return base.SetSampling();
        }

        public override void Start()
        {
            base.Start();
            rate = int.Parse(SampleRate.Value.ID);
            int depth = int.Parse(BitDepth.Value.ID);
            Fs = (int)(rate * FsMultiplier);
            channels = 2;
            bitDepth = Math.Abs(depth);
            format = depth < 0 ? WaveFormatEncoding.IeeeFloat : WaveFormatEncoding.Pcm;

            if (Device.Value.ID == "IMD")
                scheme = new SchemeIMD(rate, -140, -130, -130, 19000, 20000);
            else if (Device.Value.ID == "PhaseNoise")
                scheme = new SchemePhaseNoise(rate, -140, -130, -130, 1000, -100);
            else if (Device.Value.ID == "Generator")
            {
                // The parameters as the generator view left them, at this recorder's rate.
                var chosen = SignalFactory.Instance.Selected;
                var values = chosen.Params.ToDictionary(a => a.Name, a => a.Value);
                values["Fs"] = rate;
                var gen = SignalFactory.Instance.Get(chosen.Name, values);
                scheme = new SignalScheme() { Fs = rate, out_l = gen, out_r = gen };
            }
            else
                scheme = new SchemeTHD(rate, -140, -130, -130, 1000);
            // Integer depths are quantised as a converter of that depth would (sign bit apart).
            if (depth > 0)
            {
                scheme.out_l = scheme.out_l.Truncate(depth - 1);
                scheme.out_r = scheme.out_r.Truncate(depth - 1);
            }

            producing = true;
            producer = new Thread(Produce) { IsBackground = true, Name = "SoundRecorderDUMMY" };
            producer.Start();
        }

        /// <summary>
        /// Every 10 ms, generates the samples that the elapsed time is due.
        /// </summary>
        void Produce()
        {
            var clock = Stopwatch.StartNew();
            long sent = 0;
            while (producing)
            {
                long due = (long)(clock.Elapsed.TotalSeconds * rate);
                if (due > sent)
                {
                    var block = scheme.Gen((int)(due - sent));
                    SetData(block.Item1, block.Item2);
                    sent = due;
                }
                Thread.Sleep(10);
            }
        }

        public override void Stop()
        {
            producing = false;
            producer?.Join();
            base.Stop();
        }
    }
}
