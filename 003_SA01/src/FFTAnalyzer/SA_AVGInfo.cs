/*
 * Holds the averaging settings and turns them into summary text. Measurement_Info lists each
 * averaging depth or group above 1, and Display_Info shows OFF only when that list is empty, so
 * exactly one of the two carries text. The trigger and residual settings are held here but appear
 * in neither summary.
 */
using System;
using System.Linq;
using System.Windows;
using SOLRIZO.FFT;
using SOLRIZO.SoundIO;
using static SOLRIZO.SoundIO.SoundRecorder;
using SOLRIZO.UI.Tools;

namespace SA01.FFTAnalyzer
{
    public class SA_AVGInfo : SA_Info
    {
        /// <summary>
        /// Lines come in the order VBW, Display, Spectra, Wave, Bins. The final \r\n is cut off,
        /// and every 1000 in the text becomes 1K, so a display depth of 1000 reads Display:\t1K.
        /// </summary>
        public override string Measurement_Info
        {
            get
            {
                string Result = "";
                if (AVG_VBW.IntValue > 1) Result += $"VBW:\t{AVG_VBW.IntValue}\r\n";
                if (AVG_ViewFFT.IntValue > 1) Result += $"Display:\t{AVG_ViewFFT.IntValue}\r\n";
                if (AVG_SyncFFT.IntValue > 1) Result += $"Spectra:\t{AVG_SyncFFT.IntValue}\r\n";
                if (AVG_SyncTime.IntValue > 1) Result += $"Wave:\t{AVG_SyncTime.IntValue}\r\n";
                if (AVG_Bins.IntValue > 1) Result += $"Bins:\t{AVG_Bins.IntValue}\r\n";   

                if (Result == "") return (null);
                else return (Result.Substring(0, Result.Length - 2).Replace("1000", "1K"));
            }
        }

        public override string Display_Info
        {
            get
            {
                if (Measurement_Info == null) return ("OFF");
                else return (null);
            }
        }

        public EnumList<AverageDepth> AVG_SyncFFT { get; set; } = new EnumList<AverageDepth>(AverageDepth.D000, true);
        public EnumList<AverageGroup> AVG_Bins { get; set; } = new EnumList<AverageGroup>(AverageGroup.D001, true);
        public EnumList<AverageDepth> AVG_ViewFFT { get; set; } = new EnumList<AverageDepth>(AverageDepth.D000, true);

        public EnumList<AverageDepth> AVG_SyncTime { get; set; } = new EnumList<AverageDepth>(AverageDepth.D000, true);

        public EnumList<TriggerResolution> AVG_SyncTriggerResolution { get; set; } = new EnumList<TriggerResolution>(TriggerResolution.N064, true);
        public EnumList<TriggerSource> AVG_SyncTriggerSource { get; set; } = new EnumList<TriggerSource>(TriggerSource.Both, true);

        public EnumList<AverageGroup> AVG_VBW { get; set; } = new EnumList<AverageGroup>(AverageGroup.D001, true);
        public EnumList<AVG_Residual> AVG_Residual { get; set; } = new EnumList<AVG_Residual>(SA01.FFTAnalyzer.AVG_Residual.Average, true);





    }
}
