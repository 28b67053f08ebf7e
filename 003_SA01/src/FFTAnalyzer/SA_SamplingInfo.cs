/*
 * Holds the FFT size and window choices, defaulting to 65536 points and KaiserBessel75; it adds no
 * summary text, so both summaries inherited from SA_Info are null.
 */
using System.Windows;
using SOLRIZO.FFT;
using SOLRIZO.SoundIO;
using static SOLRIZO.SoundIO.SoundRecorder;
using SOLRIZO.UI.Tools;

namespace SA01.FFTAnalyzer
{
    public class SA_SamplingInfo : SA_Info
    {
        public EnumList<FFT.FFTResolution> FFTResolution { get; set; } = new EnumList<FFT.FFTResolution>(FFT.FFTResolution.FFT65536, false, SOLRIZO.UI.Tools.FlowDirection.RightToLeft, 5);
        public EnumList<WindowType> FFTWindowType { get; set; } = new EnumList<WindowType>(WindowType.KaiserBessel75, true, SOLRIZO.UI.Tools.FlowDirection.LeftToRight, 10);
    }
}
