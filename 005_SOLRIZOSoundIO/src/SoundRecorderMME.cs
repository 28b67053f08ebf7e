/*
 * Records audio from legacy waveIn devices through NAudio's WaveInEvent. The inherited Device,
 * SampleRate and BitDepth lists are filled in the order SetDevice, then SetSampling. Start then
 * builds the capture from the checked items, copies the resulting format into inherited fields and
 * routes each buffer to Zz_DataAvailable. Stop waits for the RecordingStopped event before it
 * disposes the device and runs the base Stop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using NAudio.Wave;
using NAudio;
using NAudio.CoreAudioApi;
using SOLRIZO.UI.Tools;

namespace SOLRIZO.SoundIO
{
    public class SoundRecorderMME:SoundRecorder
    {

        Caps Capabilities = new Caps();
        WaveInEvent device;

        /// <summary>
        /// Init parses the device ID as a waveIn device index. IsSupported answers true for any
        /// format, so the device is never asked to confirm a format.
        /// </summary>
        public class Caps : CapabilitiesChecker
        {
            public override void Init(string deviceID)
            {
                Device = WaveInEvent.GetCapabilities(Int32.Parse(deviceID));
            }

            public override bool IsSupported(WaveFormat format)
            {
                return true;
            }
        }

        
        public override string SetDevice()
        {
            List<ListItem> devices = new List<ListItem>();
            // Each item's ID is its index string n. A device whose capability query throws is left
            // out of the list, which leaves a gap in the IDs.
            for (int n = 0; n < WaveInEvent.DeviceCount; n++)
            {
                try
                {
                    devices.Add(new ListItem() { Name = WaveInEvent.GetCapabilities(n).ProductName, ID = n.ToString() });
                }
                catch(Exception)
                {

                }
            }
                

            Device.SetRange(devices);
                

            return base.SetDevice();
        }

        public override string SetSampling()
        {

            // Only supported entries are kept, with duplicate rates and depths dropped. When a
            // single choice remains, it is pre-checked so the user need not pick it.
            List<DeviceCapability> lcaps = Capabilities.ListCapabilities(Device?.Value?.ID);


            SampleRate.SetRange(
                lcaps.Where(a => a.Supported).Select(a => a.sampleRate).Distinct().Select(a => {
                    return new ListItem() { ID = ((int)a).ToString(), Name = a.GetDescription() };
                })
            );

            if (SampleRate.Items.Count == 1)
            {
                SampleRate.Items[0].Checked = true;
            }

            BitDepth.SetRange(
                lcaps.Where(a => a.Supported).Select(a => a.bitDepth).Distinct().Select(a => {
                    return new ListItem() { ID = ((int)a).ToString(), Name = a.GetDescription() };
                })
            );

            if (BitDepth.Items.Count == 1)
            {
                BitDepth.Items[0].Checked = true;
            }


            // This prefix is added before the base result every time, whatever the lists contain.
            return "Can't determine supported sample rates, choose yourself:" + base.SetSampling();
        }

        public override void Start()
        {

            base.Start();

            // The device number is the index string stored by SetDevice, so the chosen device must
            // still sit at that index.
            device = new WaveInEvent() { DeviceNumber = int.Parse(Device.Value.ID) };

            

            // An ID of "-32" selects 32-bit IEEE float. Any other depth builds an extensible PCM
            // format with that many bits. Both cases use 2 channels.
            if (BitDepth.Value.ID == "-32")
            {
                device.WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(Int32.Parse(SampleRate.Value.ID), 2);
            }
            else
            {
                device.WaveFormat = new WaveFormatExtensibleEx(Int32.Parse(SampleRate.Value.ID), Int32.Parse(BitDepth.Value.ID), 2);
            }

            device.DataAvailable += Zz_DataAvailable;

            // These fields describe the format in use for the data handler. Fs is the rate scaled
            // by FsMultiplier and truncated to int: a multiplier of 2 at 48000 gives 96000.
            bitDepth = device.WaveFormat.BitsPerSample;
            Fs = (int)(device.WaveFormat.SampleRate * FsMultiplier);
            channels = device.WaveFormat.Channels;
            blockSize = device.WaveFormat.BlockAlign;
            format = device.WaveFormat.Encoding;

            // All the fields above are set before recording starts, so the first DataAvailable
            // callback already sees them.
            device.StartRecording();
        }

        public override void Stop()
        {
            // Disposal is left to the RecordingStopped handler, so the device is released only
            // once recording has actually ended.
            device.RecordingStopped += Capture_RecordingStopped;
            device.StopRecording();
        }

        private void Capture_RecordingStopped(object sender, StoppedEventArgs e)
        {
            device.Dispose();
            base.Stop();
        }
    }
}
