/*
 * Captures whatever a render endpoint is playing, using NAudio's WASAPI loopback capture.
 * SetDevice lists active output endpoints. SetSampling fills the rates from shared-mode capability
 * checks and pins bit depth to 32-bit float. Start opens the endpoint, takes every format field
 * from the capture itself and routes buffers to Zz_DataAvailable. Stop disposes the capture and
 * then the endpoint once RecordingStopped fires.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using NAudio.Wave;
using NAudio;
using NAudio.CoreAudioApi;
using SOLRIZO.UI.Tools;

namespace SOLRIZO.SoundIO
{
    public class SoundRecorderWASAPIGlobal : SoundRecorder
    {
        Caps Capabilities = new Caps();
        MMDevice device;
        WasapiLoopbackCapture capture;
        /// <summary>
        /// Init resolves an endpoint from its WASAPI ID string. IsSupported asks that endpoint's
        /// audio client whether the format works in shared mode.
        /// </summary>
        public class Caps : CapabilitiesChecker
        {
            public override void Init(string deviceID)
            {
                var enumerator = new MMDeviceEnumerator();
                var device = enumerator.GetDevice(deviceID);
                Device = device;
            }

            public override bool IsSupported(WaveFormat format)
            {
                var device = Device as MMDevice;
                return device.AudioClient.IsFormatSupported(AudioClientShareMode.Shared, format);
            }
        }
        
        public override string SetDevice()
        {

            // Only active render endpoints are listed, because loopback records an output device's
            // stream.
            var devices = new MMDeviceEnumerator().EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active);

            Device.SetRange(
                devices.Select(a => {
                    return new ListItem() { Name = a.FriendlyName, ID = a.ID };
                })
                );
            return base.SetDevice();
        }

        public override string SetSampling()
        {
            // Returns a message when no device is chosen and leaves every list untouched.
            if (Device?.Value?.ID == null) return "device not set";

            List<DeviceCapability> lcaps = Capabilities.ListCapabilities(Device.Value.ID);

            
            SampleRate.SetRange(
                lcaps.Where(a=>a.Supported).Select(a=> a.sampleRate).Distinct().Select(a => {
                    return new ListItem() { ID = ((int)a).ToString(), Name = a.GetDescription() };
                })
            );

            if (SampleRate.Items.Count == 1)
            {
                SampleRate.Items[0].Checked = true;
            }
            
            // The bit depth list is emptied and its value fixed to the "-32" float entry. Start
            // never reads it.
            BitDepth.Items.Clear();
            BitDepth.Value = new ListItem() { ID = "-32", Name = "32F", Checked = true };
            
            return base.SetSampling();
        }

       


        public SoundRecorderWASAPIGlobal():base()
        {

        }

        public override void Start()
        {
            
            base.Start();
            MMDeviceEnumerator enumerator = new MMDeviceEnumerator();
            device = enumerator.GetDevice(Device.Value.ID);
            // No format is assigned to the capture, so the selected sample rate is not applied
            // here. Fs and the other fields come from the capture's own format.
            capture = new WasapiLoopbackCapture(device);
            capture.DataAvailable += Zz_DataAvailable;
            
            bitDepth = capture.WaveFormat.BitsPerSample;

            
            Fs = (int)(capture.WaveFormat.SampleRate*FsMultiplier);
            channels = capture.WaveFormat.Channels;
            blockSize = capture.WaveFormat.BlockAlign;
            format = capture.WaveFormat.Encoding;
            

            
            capture.StartRecording();
        }

        public override void Stop()
        {
            capture.RecordingStopped += Capture_RecordingStopped;
            capture.StopRecording();
            
        }

        private void Capture_RecordingStopped(object sender, StoppedEventArgs e)
        {

            // The capture is disposed before the endpoint it uses, and only then does the base
            // Stop run.
            capture.Dispose();
            device.Dispose();
            base.Stop();
        }
    }
}
