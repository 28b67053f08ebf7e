/*
 * Describes the selected recording driver, device, sample rate and sample format from a recorder
 * factory, in a compact form for the panel and a labelled form for measurement text.
 */
using System;
using System.Windows;
using SOLRIZO.FFT;
using SOLRIZO.SoundIO;
using static SOLRIZO.SoundIO.SoundRecorder;
using SOLRIZO.UI.Tools;

namespace SA01.FFTAnalyzer
{
    public class SA_DeviceInfo : SA_Info
    {
        public override string Display_Info
        {
            get
            {
                // The device name is split at its parenthesis, so Speakers (USB Audio) shows as
                // Speakers on one line and USB Audio on the next.
                string Info = $"{RecorderFactory.Driver.Value} {RecorderFactory?.SampleRate?.Value?.ToString().Replace("K", "")}/{RecorderFactory.BitDepth.Value}\r\n{RecorderFactory?.Device?.Value?.ToString().Replace("(", "\r\n").Replace(")", "")}";
                if (RecorderFactory?.Channels?.Value != null) Info += "\r\n" + RecorderFactory?.Channels?.Value;
                return (Info);
            }
        }

        public override string Measurement_Info
        {
            get
            {
                // A bit depth whose text ends in F is written as bit float, and K in the rate name
                // becomes k before Hz.
                return($"Driver:\t{RecorderFactory.Driver.Value}\r\nDevice:\t{RecorderFactory.Device.Value}\r\nFs:\t{RecorderFactory.SampleRate.Value.Name.Replace("K","k")}Hz\r\nFormat:\t{$"{RecorderFactory.BitDepth.Value}bit".Replace("Fbit", "bit float")}");
            }
        }

        public SoundRecorderFactory RecorderFactory { get; set; } = new SoundRecorderFactory();
    }
}
