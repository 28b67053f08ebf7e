/*
 * Records from an active WASAPI capture endpoint in shared mode with NAudio's WasapiCapture.
 * SetDevice lists the input endpoints. SetSampling offers only the rates and depths that the
 * endpoint's audio client reports as supported in shared mode, and pre-checks any single choice.
 * Start builds the capture with the checked rate and depth in 2 channels, copies the format into
 * inherited fields and routes buffers to Zz_DataAvailable. Stop waits for RecordingStopped, then
 * disposes the capture, then the endpoint.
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
    public class SoundRecorderWASAPIShared:SoundRecorder
    {
        Caps Capabilities = new Caps();
        MMDevice device;
        WasapiCapture capture;


        /// <summary>
        /// Init resolves the endpoint by its WASAPI ID. IsSupported asks the endpoint's audio
        /// client whether a format is accepted in shared mode.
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
            // Only active capture endpoints are listed, such as microphones and line inputs.
            var devices = new MMDeviceEnumerator().EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active);

            Device.SetRange(
                devices.Select(a => {
                    return new ListItem() { Name = a.FriendlyName, ID = a.ID };
                })
                );
            
            return base.SetDevice();
        }

        public override string SetSampling()
        {
            // Device.Value must already be set, since its ID is read directly with no null check.
            List<DeviceCapability> lcaps = Capabilities.ListCapabilities(Device.Value.ID);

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

            return base.SetSampling();
        }
        
        public override void Start()
        {

            base.Start();
            MMDeviceEnumerator enumerator = new MMDeviceEnumerator();
            device = enumerator.GetDevice(Device.Value.ID);

            // true selects event-driven capture, and 20 is the buffer length in milliseconds.
            capture = new WasapiCapture(device, true, 20);

            // Shared mode matches the mode in which Caps tested formats, so a format chosen from
            // the lists is one the endpoint reported as supported.
            capture.ShareMode = AudioClientShareMode.Shared;

            // An ID of "-32" selects IEEE float. Any other depth uses a plain PCM WaveFormat of
            // that many bits. Both cases use 2 channels.
            if (BitDepth.Value.ID == "-32")
            {
                capture.WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(Int32.Parse(SampleRate.Value.ID), 2);
            }
            else
            {
                capture.WaveFormat = new WaveFormat(Int32.Parse(SampleRate.Value.ID), Int32.Parse(BitDepth.Value.ID), 2);
            }
            
            capture.DataAvailable += Zz_DataAvailable;

            // Fs is the capture rate times FsMultiplier, truncated to int: 44100 with a multiplier
            // of 1 stays 44100.
            bitDepth = capture.WaveFormat.BitsPerSample;
            Fs = (int)(capture.WaveFormat.SampleRate * FsMultiplier);
            channels = capture.WaveFormat.Channels;
            blockSize = capture.WaveFormat.BlockAlign;
            format = capture.WaveFormat.Encoding;
            
            capture.StartRecording();
        }

        
        public override void Stop()
        {
            // The handler is attached just before stopping, so disposal runs only after the
            // capture reports it has stopped.
            capture.RecordingStopped += Capture_RecordingStopped;
            capture.StopRecording();
        }

        private void Capture_RecordingStopped(object sender, StoppedEventArgs e)
        {

            // The capture is released before the endpoint it was created on, then the base Stop
            // runs.
            capture.Dispose();
            device.Dispose();
            base.Stop();
        }

        
        

        
    }
}
