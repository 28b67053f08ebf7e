/*
 * Records from a WASAPI capture endpoint in exclusive mode. SetDevice lists the active capture
 * endpoints, and SetSampling offers only the sample rates and bit depths the chosen device reports
 * as supported. Start then opens a stereo capture in the chosen format and hands its data to
 * Zz_DataAvailable. Stop requests the stop, and the capture and device are released only when the
 * stopped event fires.
 */
using NAudio.CoreAudioApi;
using System.Linq;
using System.Text;
using SOLRIZO.UI.Tools;

namespace SOLRIZO.SoundIO
{
    public class SoundRecorderWASAPIEx : SoundRecorder
    {
        MMDevice device;
        WasapiCaptureEx capture;
        /// <summary>
        /// Format probe for one endpoint: Init opens the device by ID, and IsSupported asks its
        /// audio client whether a format works in exclusive mode, the same mode Start uses.
        /// </summary>
        public class Caps : CapabilitiesChecker
        {
            public override void Init(string deviceID)
            {
                var enumerator = new NAudio.CoreAudioApi.MMDeviceEnumerator();
                var _device = enumerator.GetDevice(deviceID);
                Device = _device;
            }
            public override bool IsSupported(NAudio.Wave.WaveFormat format)
            {
                return ((MMDevice)Device).AudioClient.IsFormatSupported(AudioClientShareMode.Exclusive, format);
            }
        }
        public override string SetDevice()
        {
            var enumerator = new NAudio.CoreAudioApi.MMDeviceEnumerator();

            var devices = enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active);
            Device.SetRange(devices.Select(a => new ListItem() { Name = a.FriendlyName, ID = a.ID }));
            return base.SetDevice();
        }
        Caps Capabilities = new Caps();
        public override string SetSampling()
        {
            // Only formats reported as supported are offered, and a list left with a single choice
            // has that choice pre-checked.
            var x = Capabilities.ListCapabilities(Device.Value.ID);

            SampleRate.SetRange(x.Where(a => a.Supported == true).Select(a => a.sampleRate).Distinct().Select(a => new ListItem() { ID = ((int)a).ToString(), Name = a.GetDescription() }));
            if (SampleRate.Items.Count == 1)
                SampleRate.Items[0].Checked = true;

            BitDepth.SetRange(x.Where(a => a.Supported == true).Select(a => a.bitDepth).Distinct().Select(a => new ListItem() { ID = ((int)a).ToString(), Name = a.GetDescription() }));
            if (BitDepth.Items.Count == 1)
                BitDepth.Items[0].Checked = true;

            return base.SetSampling();
        }
        public override void Start()
        {
            base.Start();


            var enumerator = new MMDeviceEnumerator();
            device = enumerator.GetDevice(Device.Value.ID);
            capture = new WasapiCaptureEx(device, true, 20);
            capture.ShareMode = AudioClientShareMode.Exclusive;
            // A bit-depth ID of "-32" selects 32-bit IEEE float; any other ID is parsed as an
            // integer and passed as the bit depth of an extensible format.
            if (BitDepth.Value.ID == "-32")
                capture.WaveFormat = NAudio.Wave.WaveFormat.CreateIeeeFloatWaveFormat(int.Parse(SampleRate.Value.ID), 2);
            else
                capture.WaveFormat = new NAudio.Wave.WaveFormatExtensibleEx(int.Parse(SampleRate.Value.ID), int.Parse(BitDepth.Value.ID), 2);

            capture.DataAvailable += Zz_DataAvailable;

            bitDepth = capture.WaveFormat.BitsPerSample;
            // The reported rate is scaled by FsMultiplier; channels, block size and encoding are
            // copied from the format actually set on the capture.
            Fs = (int)(capture.WaveFormat.SampleRate * FsMultiplier);
            channels = capture.WaveFormat.Channels;
            blockSize = capture.WaveFormat.BlockAlign;
            format = capture.WaveFormat.Encoding;
            capture.StartRecording();
        }

        public override void Stop()
        {
            // Cleanup runs in the RecordingStopped handler, after the capture reports that it has
            // stopped, not here.
            capture.RecordingStopped += Capture_RecordingStopped;
            capture.StopRecording();
        }

        private void Capture_RecordingStopped(object sender, NAudio.Wave.StoppedEventArgs e)
        {
            // Unhooks the data handler, disposes the capture and then the device, and lets the
            // base recorder finish stopping last.
            capture.DataAvailable -= Zz_DataAvailable;
            capture.Dispose();
            device.Dispose();
            base.Stop();
        }
    }
}
