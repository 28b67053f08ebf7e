using System;
using System.Linq;
using NAudio.Wave;
using SOLRIZO.UI.Tools;

namespace SOLRIZO.SoundIO
{
    /// <summary>
    /// Records a pair of inputs of an ASIO driver, addressed by driver name. NAudio hands the
    /// samples over as float, so 32F is the only depth.
    /// </summary>
    public class SoundRecorderASIO : SoundRecorder
    {
        AsioOut device;

        /// <summary>
        /// The driver names come from the registry; where it or ASIO is missing the list stays
        /// empty and the reason goes to ErrorMessage.
        /// </summary>
        public override string SetDevice()
        {
            string error = "";
            try
            {
                Device.SetRange(AsioOut.GetDriverNames().Select(a => new ListItem() { Name = a, ID = a }));
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }
            return error + base.SetDevice();
        }

        /// <summary>
        /// Opens the driver to read the rates it accepts and its inputs, offered as pairs whose ID
        /// is the first input's index.
        /// </summary>
        public override string SetSampling()
        {
            if (Device?.Value?.ID == null) return "device not set";

            using (var asio = new AsioOut(Device.Value.ID))
            {
                SampleRate.SetRange(DeviceCapability.GetAll().Select(a => a.sampleRate).Distinct().Where(a => asio.IsSampleRateSupported((int)a)).Select(a => new ListItem() { ID = ((int)a).ToString(), Name = a.GetDescription() }));
                Channels.SetRange(Enumerable.Range(0, asio.DriverInputChannelCount / 2).Select(n => new ListItem() { ID = (n * 2).ToString(), Name = asio.AsioInputChannelName(n * 2) + " / " + asio.AsioInputChannelName(n * 2 + 1) }));
            }
            if (SampleRate.Items.Count == 1)
                SampleRate.Items[0].Checked = true;

            BitDepth.SetRange(new[] { new ListItem() { ID = "-32", Name = "32F" } });
            BitDepth.Items[0].Checked = true;

            return base.SetSampling();
        }

        public override void Start()
        {
            base.Start();
            int rate = int.Parse(SampleRate.Value.ID);

            device = new AsioOut(Device.Value.ID);
            device.InputChannelOffset = int.Parse(Channels.Value.ID);
            device.AudioAvailable += Device_AudioAvailable;

            bitDepth = 32;
            Fs = (int)(rate * FsMultiplier);
            channels = 2;
            format = WaveFormatEncoding.IeeeFloat;

            // Record only: no playback source, two inputs from InputChannelOffset on.
            device.InitRecordAndPlayback(null, 2, rate);
            device.Play();
        }

        float[] samples = new float[0];
        private void Device_AudioAvailable(object sender, AsioAudioAvailableEventArgs e)
        {
            if (samples.Length < e.SamplesPerBuffer * 2)
                samples = new float[e.SamplesPerBuffer * 2];
            e.GetAsInterleavedSamples(samples);
            for (int n = 0; n < e.SamplesPerBuffer; n++)
                SetData(samples[n * 2], samples[n * 2 + 1]);
        }

        public override void Stop()
        {
            device.Stop();
            device.AudioAvailable -= Device_AudioAvailable;
            device.Dispose();
            base.Stop();
        }
    }
}
