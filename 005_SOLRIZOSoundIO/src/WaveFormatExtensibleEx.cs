using System;
using System.Runtime.InteropServices;
using NAudio.Dmo;

namespace NAudio.Wave
{
    /// <summary>
    /// WAVEFORMATEXTENSIBLE with the integer PCM sub-format at every depth. NAudio's
    /// WaveFormatExtensible marks 32 bits as IEEE float, which would turn the 32-bit integer
    /// choice into float. BitsPerSample stays the container size, all bits valid.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    public class WaveFormatExtensibleEx : WaveFormat
    {
        private short wValidBitsPerSample;
        private int dwChannelMask;
        private Guid subFormat;

        public WaveFormatExtensibleEx(int rate, int bits, int channels)
            : base(rate, bits, channels)
        {
            waveFormatTag = WaveFormatEncoding.Extensible;
            extraSize = 22;
            wValidBitsPerSample = (short)bits;
            for (int n = 0; n < channels; n++)
                dwChannelMask |= (1 << n);
            subFormat = AudioMediaSubtypes.MEDIASUBTYPE_PCM;
        }
    }
}
