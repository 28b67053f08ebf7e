/*
 * Turns MeasurementSettings into a multi-line status text and defines the option enums used across
 * the analyzer, whose Display or Description attributes supply UI labels. SA_Analyzer listens to
 * its Settings and to their child settings and re-raises each change as a Display_Info change, so
 * bound views rebuild the text.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Xml.Serialization;
using static SOLRIZO.UI.SignalAnalyzer;
using SOLRIZO.UI.Tools;

namespace SA01.FFTAnalyzer {
    public class SA_Analyzer : SA_Info {
        /// <summary>
        /// Starts with the mode's selected item, then adds lines by mode: a measurement range for
        /// all modes but Off and PhaseNoise, a phase-noise range for PhaseNoise, a marker bandwidth
        /// for IMD, THD and MultiTone, a carrier threshold for MultiTone, checked products for THD
        /// or IMD, NFE when set, and, whenever Settings exists, the spurs threshold. For THD with
        /// H2 and H3 checked, the text has lines for the mode, range, Mkr BW, "H: H2,H3" and Spurs.
        /// </summary>
        public override string Display_Info {
            get {
                var mode_str = "OFF";
                if (Settings != null) {
                    mode_str = Settings.AnalyzerMode.SelectedItem;
                    if (Settings.AnalyzerMode.Value != SignalAnalyzerMode.Off && Settings.AnalyzerMode.Value != SignalAnalyzerMode.PhaseNoise) {
                        mode_str += $"\r\n{NicifyHz(Settings.BW_MeasurementStart, 0)}..{NicifyHz(Settings.BW_MeasurementStop, 0)}Hz";
                    }
                    if(Settings.AnalyzerMode.Value == SignalAnalyzerMode.PhaseNoise) {
                        mode_str += $"\r\n{NicifyHz(Settings.BW_PN_MeasurementStart, 3)}..{NicifyHz(Settings.BW_PN_MeasurementStop, 0)}Hz";
                    }
                    if (Settings.AnalyzerMode.Value == SignalAnalyzerMode.IMD
                        || Settings.AnalyzerMode.Value == SignalAnalyzerMode.THD
                        || Settings.AnalyzerMode.Value == SignalAnalyzerMode.MultiTone) {
                        mode_str += "\r\nMkr BW: " + NicifyHz(Settings.BW_MeasurementMarker, 0) + "Hz";
                    }
                    if (Settings.AnalyzerMode.Value == SignalAnalyzerMode.MultiTone) {
                        mode_str += $"\r\nThreshold: {Settings.CarrierThreshold}dB";
                    }
                    if (Settings.AnalyzerMode.Value == SignalAnalyzerMode.THD) {
                        // Aggregate without a seed throws on an empty sequence, so the count check
                        // guards the join.
                        if (Settings.THD_Products.Where(a => a.Checked).Count() > 0) {
                            mode_str += $"\r\nH: " + Settings.THD_Products.Where(a => a.Checked).Select(a => a.Name).Aggregate((a, b) => a + "," + b);
                        }
                    }
                    if (Settings.AnalyzerMode.Value == SignalAnalyzerMode.IMD) {
                        if (Settings.IMD_Products.Where(a => a.Checked).Count() > 0) {
                            mode_str += $"\r\nP: " + Settings.IMD_Products.Where(a => a.Checked).Select(a => a.Name).Aggregate((a, b) => a + "," + b);
                        }
                    }
                    if (Settings.NFE) { 
                        mode_str += "\r\nNFE";
                    }
                    mode_str += $"\r\nSpurs: {Settings.SpursThreshold.SafeIntValue}dB";
                }
                return mode_str;
            }
        }

        public MeasurementSettings Settings { 
            get; 
            set;
        } = new MeasurementSettings(true);

        /// <summary>
        /// SubscribeToChildren runs before ChildPropertyChanged is hooked; the handlers attach to
        /// the Settings instance the initializer created.
        /// </summary>
        public SA_Analyzer() : base() {
            Settings.SubscribeToChildren();
            Settings.PropertyChanged += Settings_PropertyChanged;
            Settings.ChildPropertyChanged += Settings_ChildPropertyChanged;
        }

        /// <summary>
        /// Skipping Display_Info itself keeps this handler from re-raising its own notification.
        /// </summary>
        private void Settings_ChildPropertyChanged(object sender, PropertyChangedEventArgs e) {
            if (e.PropertyName != nameof(Display_Info)) {
                OnPropertyChanged(nameof(Display_Info));
            }
        }

        private void Settings_PropertyChanged(object sender, PropertyChangedEventArgs e) {
            if (e.PropertyName != nameof(Display_Info)) {
                OnPropertyChanged(nameof(Display_Info));
            }
        }
    }
    
    public enum AVG_Residual {
        [Description("Average")] Average,
        [Description("Residual")] Residual,
    }

    public enum AVGOutputType {
        [Display("Average")] Average,
        [Display("Delta")] Delta,
    }

    /// <summary>
    /// Each value equals the divisor in its label, so casting gives it directly, e.g. x8 is 8.
    /// </summary>
    public enum DecimateModeEnum {
        [Display("/2")] x2 = 2,
        [Display("/4")] x4 = 4,
        [Display("/8")] x8 = 8,
        [Display("/16")] x16 = 16,
    }

    public enum ResamplerModeEnum {
        [Display("OFF")] Off = 0x00,
        [Display("DIV")] Decimate = 0x02,
        [Display("SRC")] SRC = 0x04,
        [Display("PLL")] PLL = 0x0a,
    }

    public enum ResamplerSyncChannel {
        [Display("L")] Left,
        [Display("R")] Right,
    }

    /// <summary>
    /// Channel combinations run from 0 to 5; spectrum operations start at 1005, and SpecMul and
    /// SpecAVG reuse the labels of Mul and Avg.
    /// </summary>
    public enum ChannelCombinedMath {
        #region Normal
        [Display("L")]
        L,
        [Display("R")]
        R,
        [Display("AVG")]
        Avg,
        [Display("L-R")]
        Diff,
        [Display("L+R")]
        Sum,
        [Display("L*R")]
        Mul,
        #endregion

        [Display("L*R")]
        SpecMul = 1005,
        [Display("L/R")]
        SpecDivAB = 1006,
        [Display("R/L")]
        SpecDivBA = 1007,
        [Display("AVG")]
        SpecAVG = 1008,
        [Display("XCorr")]
        SpecCrossCorrelation = 1009,
        [Display("Merge")]
        SpecMerge = 1019,
    }

    /// <summary>
    /// Value is the group count; D001, a group of one, is labelled OFF.
    /// </summary>
    public enum AverageGroup {
        [Display("OFF")]
        D001 = 1,
        [Display("2")]
        D002 = 2,
        [Display("3")]
        D003 = 3,
        [Display("5")]
        D005 = 5,
        [Display("10")]
        D010 = 10,
    }

    /// <summary>
    /// Value is the depth count; zero is OFF and D1000 is labelled 1K.
    /// </summary>
    public enum AverageDepth {
        [Display("OFF")]
        D000 = 0,
        [Display("5")]
        D005 = 5,
        [Display("20")]
        D020 = 20,
        [Display("50")]
        D050 = 50,
        [Display("1K")]
        D1000 = 1000,
    }

    /// <summary>
    /// Value is the denominator of the fraction in its description, e.g. N032 is 32 for 1/32.
    /// </summary>
    public enum TriggerResolution {
        [Description("1/8")]
        N008 = 8,
        [Description("1/16")]
        N016 = 16,
        [Description("1/32")]
        N032 = 32,
        [Description("1/64")]
        N064 = 64,
        [Description("1/128")]
        N128 = 128,
    }

    public enum NumericMathMode {
        [Display("Vector")]
        Vector,
        [Display("Scalar")]
        Scalar,
    }
}
