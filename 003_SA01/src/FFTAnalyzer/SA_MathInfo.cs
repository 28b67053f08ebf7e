/*
 * Holds the channel math settings, driven by one combined selector whose values below 100 are wave
 * math and whose values of 100 and up are spectrum math. SetChannelMath turns a change of that
 * selector into separate wave and spectrum operations, and InitChannelMath splits its items into
 * two lists for the two kinds of choice. The two summaries divide the work: Display_Info gives one
 * line for simple cases, and Measurement_Info returns text only when Display_Info is null, that is
 * for spectrum merge or when a gain is set on a mode other than L or R.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using SOLRIZO.FFT;
using SOLRIZO.SoundIO;
using static SOLRIZO.SoundIO.SoundRecorder;
using SOLRIZO.UI.Tools;

namespace SA01.FFTAnalyzer
{
    public class SA_MathInfo : SA_Info
    {

        /// <summary>
        /// Not serialized; InitChannelMath rebuilds both lists from the selector's items in the
        /// constructor and after deserialization.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public ObservableCollection<EnumItem<ChannelCombinedMath>> DispWaveMath { get; set; } = new ObservableCollection<EnumItem<ChannelCombinedMath>>();
        [System.Xml.Serialization.XmlIgnore]
        public ObservableCollection<EnumItem<ChannelCombinedMath>> DispSpectraMath { get; set; } = new ObservableCollection<EnumItem<ChannelCombinedMath>>();

        public override string Display_Info
        {
            get
            {
                // L and R are spelled out. With mode L and Math_L_dB of -6 the text is Left  -6dB,
                // and the gain of the channel not selected is not shown.
                string Basic = $"{channelCombinedMath.SelectedItem}";
                if (Basic == "R") Basic = "Right";
                if (Basic == "L") Basic = "Left";
                if ((channelCombinedMath.Value == ChannelCombinedMath.L) || (channelCombinedMath.Value == ChannelCombinedMath.R))
                {
                    if (channelCombinedMath.Value == ChannelCombinedMath.L && Math_L_dB != 0.0) return (Basic + $"  {(Math_L_dB > 0 ? "+" : "")}{Math_L_dB}dB");
                    if (channelCombinedMath.Value == ChannelCombinedMath.R && Math_R_dB != 0.0) return (Basic + $"  {(Math_R_dB > 0 ? "+" : "")}{Math_R_dB}dB");
                    return (Basic);
                } else
                {
                    // Any nonzero gain, or spectrum merge, makes this return null so the details
                    // go to Measurement_Info. The numeric mode is added only for selector values
                    // strictly above 100 other than cross-correlation and merge, and
                    // cross-correlation adds its depth.
                    if (Math_L_dB == 0 && Math_R_dB == 0 && channelCombinedMath.Value != ChannelCombinedMath.SpecMerge)
                    {
                        if (channelCombinedMath.IntValue > 100 && channelCombinedMath.Value != ChannelCombinedMath.SpecCrossCorrelation && channelCombinedMath.Value != ChannelCombinedMath.SpecMerge)
                            Basic += $" {NumericMode.SelectedItem}";
                        if (channelCombinedMath.Value == ChannelCombinedMath.SpecCrossCorrelation) Basic += $" {XCorrDepth.SelectedItem}";
                        return (Basic);
                    } else return (null);
                }
            }
        }

        public override string Measurement_Info
        {
            get
            {
                if (Display_Info != null) return (null);

                string Measurement = $"{channelCombinedMath.SelectedItem}";
                if (channelCombinedMath.IntValue > 100 && channelCombinedMath.Value != ChannelCombinedMath.SpecCrossCorrelation  && channelCombinedMath.Value != ChannelCombinedMath.SpecMerge)
                    Measurement += $" {NumericMode.SelectedItem}";
                if (channelCombinedMath.Value == ChannelCombinedMath.SpecCrossCorrelation) Measurement += $" {XCorrDepth.SelectedItem}";
                // Merge adds the merge mode, then the centre and span frequencies on labelled
                // lines, formatted by NicifyHz with precision 3.
                if (channelCombinedMath.Value == ChannelCombinedMath.SpecMerge) Measurement += $" {MergeMode.SelectedItem}\r\nCenter:\t{NicifyHz(Math_Merge_Center)}Hz\r\nSpan:\t{NicifyHz(Math_Merge_Span)}Hz";


                // A gain on a combined mode lists both gains on their own lines, for example Gain
                // L:\t-6dB and Gain R:\t0dB.
                if ((channelCombinedMath.Value == ChannelCombinedMath.L) && Math_L_dB != 0.0) Measurement += $" {(Math_L_dB > 0 ? "+" : "")}{Math_L_dB}dB";
                else if ((channelCombinedMath.Value == ChannelCombinedMath.R) && Math_R_dB != 0.0) Measurement += $" {(Math_R_dB > 0 ? "+" : "")}{Math_R_dB}dB";
                else if (Math_L_dB != 0.0 || Math_R_dB != 0.0) Measurement += $"\r\nGain L:\t{Math_L_dB}dB\r\nGain R:\t{Math_R_dB}dB";

                return (Measurement);
            }
        }

        /// <summary>
        /// Channel gains in dB; a positive gain is written with a leading + in the summaries.
        /// </summary>
        private double _Math_L_dB;
        public double Math_L_dB
        {
            get { return _Math_L_dB; }
            set { SetField(ref _Math_L_dB, value); }
        }

        private double _Math_R_dB;
        public double Math_R_dB
        {
            get { return _Math_R_dB; }
            set { SetField(ref _Math_R_dB, value); }
        }

        /// <summary>
        /// Centre and span in Hz for spectrum merge; they appear only in Measurement_Info.
        /// </summary>
        private double _Math_Merge_Center = 1000;
        public double Math_Merge_Center
        {
            get { return _Math_Merge_Center; }
            set { SetField(ref _Math_Merge_Center, value); }
        }

        private double _Math_Merge_Span = 100;
        public double Math_Merge_Span
        {
            get { return _Math_Merge_Span; }
            set { SetField(ref _Math_Merge_Span, value); }
        }

        public EnumList<WaveMath> WaveMathOperation { get; set; } = new EnumList<WaveMath>(WaveMath.DualChannel, true);
        public EnumList<FFTResult.MathOperations> SpectraMathOperation { get; set; } = new EnumList<FFTResult.MathOperations>(FFTResult.MathOperations.None, true);

        public EnumList<ChannelCombinedMath> channelCombinedMath { get; set; } = new EnumList<ChannelCombinedMath>(ChannelCombinedMath.L, true);
        public EnumList<NumericMathMode> NumericMode { get; set; } = new EnumList<NumericMathMode>(NumericMathMode.Vector, false);
        public EnumList<FFTResult.MergeMode> MergeMode { get; set; } = new EnumList<FFTResult.MergeMode>(FFTResult.MergeMode.Maximize, true);


        public EnumList<AverageDepth> XCorrDepth { get; set; } = new EnumList<AverageDepth>(AverageDepth.D000, true);


        public SA_MathInfo()
        {
            SubscribeToChildren();
            InitChannelMath();
        }

        public override void Deserialized()
        {
            SubscribeToChildren();
            InitChannelMath();
            base.Deserialized();
        }

        /// <summary>
        /// Clears first so repeated calls from the constructor and Deserialized do not duplicate
        /// entries. Count is there only to run the lazy Select, whose lambda does the adding.
        /// </summary>
        public void InitChannelMath()
        {
            DispWaveMath.Clear();
            channelCombinedMath.Items.Where(a => (int)a.Value < 100).Select(a => { DispWaveMath.Add(a); return 1; }).Count();
            DispSpectraMath.Clear();
            channelCombinedMath.Items.Where(a => (int)a.Value >= 100).Select(a => { DispSpectraMath.Add(a); return 1; }).Count();
            OnPropertyChanged("ChannelWaveMath");
            OnPropertyChanged("ChannelSpectraMath");
        }

        public override void OnChildPropertyChanged(string propertyName)
        {
            // Acts only on notifications named channelCombinedMath, and before the base call, so
            // the derived operations are set before the summary notifications go out.
            if (propertyName == "channelCombinedMath") SetChannelMath();

            base.OnChildPropertyChanged(propertyName);
        }

        /// <summary>
        /// Values below 100 cast straight to WaveMath, with spectrum math off. Values of 100 and
        /// above force dual-channel wave and cast to MathOperations, so both enums must share numbering
        /// with ChannelCombinedMath.
        /// </summary>
        public void SetChannelMath()
        {
            if (channelCombinedMath.IntValue < 100)
            {
                WaveMathOperation.Value = (WaveMath)channelCombinedMath.IntValue;
                SpectraMathOperation.Value = FFTResult.MathOperations.None;
            }
            else
            {
                WaveMathOperation.Value = WaveMath.DualChannel;
                SpectraMathOperation.Value = (FFTResult.MathOperations)channelCombinedMath.IntValue;
            }
        }
     
    }
}
