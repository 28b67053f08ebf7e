/*
 * Holds the resampler settings (mode Off, SRC, Decimate or PLL, with carrier, target rate,
 * decimation, sync channel and fine tune) and copies them into an SRCSettings object.
 * InitSRCSettings copies every setting at once and runs at construction and after deserialization,
 * while OnPropertyChanged copies only what the changed property affects. Child notifications are
 * routed into the same OnPropertyChanged, so changes reported by the EnumList children pass
 * through the same name checks. Display_Info covers Off, SRC and Decimate in one line, and PLL
 * details go to Measurement_Info.
 */
using System.Windows;
using SOLRIZO.FFT;
using SOLRIZO.SoundIO;
using static SOLRIZO.SoundIO.SoundRecorder;
using SOLRIZO.UI.Tools;

namespace SA01.FFTAnalyzer
{
    public class SA_Resampler : SA_Info
    {
        /// <summary>
        /// XmlSerializer writes public read/write properties, so SyncChannel and ResamplerMode are
        /// what get stored for these fields.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        private EnumList<ResamplerSyncChannel> _SyncChannel = new EnumList<ResamplerSyncChannel>(ResamplerSyncChannel.Left, true);
        public override string Display_Info
        {
            get
            {
                // A mode outside the four leaves an empty, non-null text, which also makes
                // Measurement_Info null. PLL returns null so its details are shown by
                // Measurement_Info.
                string Display = "";
                if (ResamplerMode.Value == ResamplerModeEnum.Off) Display = "OFF";
                else if (ResamplerMode.Value == ResamplerModeEnum.SRC) Display = $"SRC {NicifyHz(TargetSampleRate)}Hz";
                else if (ResamplerMode.Value == ResamplerModeEnum.Decimate) Display = $"Decimate {DecimateMode.Value.GetDescription()}";
                else if (ResamplerMode.Value == ResamplerModeEnum.PLL) Display = null;

                return (Display);
            }
        }

        public override string Measurement_Info
        {
            get
            {
                if (Display_Info != null) return (null);

                string Measurement = "";
                // PLL text is Carrier:\t with the frequency in Hz, then Filtered and Coherent on
                // their own lines when set.
                if (ResamplerMode.Value == ResamplerModeEnum.PLL)
                {
                    Measurement += $"Carrier:\t{NicifyHz(CarrierFrequency)}Hz";
                    if (FilterCarrier) Measurement += "\r\nFiltered";
                    if (CoherentFrequency) Measurement += "\r\nCoherent";
                }

                return (Measurement);
            }
        }

        public EnumList<ResamplerSyncChannel> SyncChannel
        {
            get
            {
                return _SyncChannel;
            }
            set
            {
                SetField(ref _SyncChannel, value);
            }
        }

        [System.Xml.Serialization.XmlIgnore]
        private EnumList<ResamplerModeEnum> _ResamplerMode = new EnumList<ResamplerModeEnum>(ResamplerModeEnum.Off, true);
        public EnumList<ResamplerModeEnum> ResamplerMode
        {
            get
            {
                return _ResamplerMode;
            }
            set
            {
                SetField(ref _ResamplerMode, value);
            }
        }

        public EnumList<DecimateModeEnum> DecimateMode { get; set; } = new EnumList<DecimateModeEnum>(DecimateModeEnum.x2, true);

        private bool _FilterCarrier;
        public bool FilterCarrier
        {
            get
            {
                return _FilterCarrier;
            }
            set
            {
                SetField(ref _FilterCarrier, value);
            }
        }

        private double _CarrierFrequency = 1000;
        public double CarrierFrequency
        {
            get
            {
                return _CarrierFrequency;
            }
            set
            {
                SetField(ref _CarrierFrequency, value);
            }
        }

        private bool _CoherentFrequency;
        public bool CoherentFrequency
        {
            get
            {
                return _CoherentFrequency;
            }
            set
            {
                SetField(ref _CoherentFrequency, value);
            }
        }

        private double _TargetSampleRate = 96000;
        public double TargetSampleRate
        {
            get
            {
                return _TargetSampleRate;
            }
            set
            {
                SetField(ref _TargetSampleRate, value);
            }
        }

        private int _FineTune = 0;
        public int FineTune
        {
            get
            {
                return _FineTune;
            }
            set
            {
                SetField(ref _FineTune, value);
            }
        }       

        public override void OnChildPropertyChanged(string propertyName)
        {
            OnPropertyChanged(propertyName);

            base.OnChildPropertyChanged(propertyName);
        }


        /// <summary>
        /// Not serialized; InitSRCSettings rebuilds its contents from the properties, and
        /// Deserialized calls it last.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public SRCSettings SRCSettings = new SRCSettings();
        /// <summary>
        /// Enabled for any mode but Off, and fine tune applies only in PLL and is 0 otherwise. The
        /// target rate is written only for SRC, Decimate and PLL, so in Off it keeps its previous
        /// value. Decimate divides the source rate by the mode's integer value, so a divider of 4
        /// turns 192000 into 48000, and PLL sets target equal to source.
        /// </summary>
        public void InitSRCSettings()
        {
            if (SRCSettings == null) SRCSettings = new SRCSettings();
            SRCSettings.SRC_Enabled = ResamplerMode.Value != ResamplerModeEnum.Off;
            SRCSettings.SRC_PLL = ResamplerMode.Value == ResamplerModeEnum.PLL;
            SRCSettings.SRC_PLL_Filter = FilterCarrier;
            SRCSettings.SRC_PLL_Carrier = CarrierFrequency;
            SRCSettings.SRC_CoherentSampling = CoherentFrequency;
            SRCSettings.LeftChannelSync = SyncChannel.Value == ResamplerSyncChannel.Left;
            SRCSettings.SRC_FineTune = (ResamplerMode.Value == ResamplerModeEnum.PLL) ? FineTune : 0;

            // set target samplerate
            if (ResamplerMode.Value == ResamplerModeEnum.SRC) SRCSettings.SRC_TargetFs = TargetSampleRate;
            if (ResamplerMode.Value == ResamplerModeEnum.Decimate) SRCSettings.SRC_TargetFs = SRCSettings.SRC_SourceFs / DecimateMode.IntValue;
            if (ResamplerMode.Value == ResamplerModeEnum.PLL) SRCSettings.SRC_TargetFs = SRCSettings.SRC_SourceFs;
        }


        public SA_Resampler() : base() 
        {
            SubscribeToChildren();
            InitSRCSettings();
        }

        /// <summary>
        /// SRCSettings is recreated if null so the copies below always have an object to write to.
        /// A ResamplerMode change sets the flags in the first block and then, since no earlier name
        /// matches, reaches InitSRCSettings at the end of the chain, which also sets the target
        /// rate for the new mode.
        /// </summary>
        protected override void OnPropertyChanged(string propertyName)
        {
            if (SRCSettings == null) SRCSettings = new SRCSettings();
            if (propertyName == "ResamplerMode")
            {
                SRCSettings.SRC_Enabled = ResamplerMode.Value != ResamplerModeEnum.Off;
                SRCSettings.SRC_PLL = ResamplerMode.Value == ResamplerModeEnum.PLL;
                SRCSettings.SRC_FineTune = (ResamplerMode.Value == ResamplerModeEnum.PLL) ? FineTune : 0;
            }
            // Only one branch runs per name. Target rate changes depend on the mode:
            // TargetSampleRate counts only in SRC and resets target to source in PLL, and
            // DecimateMode counts only in Decimate.
            if (propertyName == "FilterCarrier") SRCSettings.SRC_PLL_Filter = FilterCarrier;
            else if (propertyName == "CarrierFrequency") SRCSettings.SRC_PLL_Carrier = CarrierFrequency;
            else if (propertyName == "CoherentFrequency") SRCSettings.SRC_CoherentSampling = CoherentFrequency;
            else if (propertyName == "TargetSampleRate" && (ResamplerMode.Value == ResamplerModeEnum.SRC)) SRCSettings.SRC_TargetFs = TargetSampleRate;
            else if (propertyName == "DecimateMode" && (ResamplerMode.Value == ResamplerModeEnum.Decimate)) SRCSettings.SRC_TargetFs = SRCSettings.SRC_SourceFs / DecimateMode.IntValue;
            else if (propertyName == "TargetSampleRate" && (ResamplerMode.Value == ResamplerModeEnum.PLL)) SRCSettings.SRC_TargetFs = SRCSettings.SRC_SourceFs;
            else if (propertyName == "SyncChannel") SRCSettings.LeftChannelSync = SyncChannel.Value == ResamplerSyncChannel.Left;
            else if (propertyName == "FineTune") SRCSettings.SRC_FineTune = (ResamplerMode.Value == ResamplerModeEnum.PLL) ? FineTune : 0;
            else if (propertyName == "ResamplerMode") InitSRCSettings();
            
            // The base then raises the summary notifications, after SRCSettings has been brought
            // up to date.
            base.OnPropertyChanged(propertyName);
        }

        /// <summary>
        /// InitSRCSettings runs last, copying the loaded property values into SRCSettings.
        /// </summary>
        public override void Deserialized()
        {
            SubscribeToChildren();
            base.Deserialized();
            InitSRCSettings();
        }
    }
}
