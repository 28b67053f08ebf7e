/*
 * Holds the analyzer's persisted settings: sub-objects for scale, resampler, math, averaging,
 * device, sampling and analyzer options, each set through SetField so replacing one raises a
 * notification. Markers live in a concurrent dictionary that XML skips; they are written through
 * ExportMarkers and rebuilt in Deserialized. The constructor and Deserialized both call
 * SubscribeEvents, which carries analyzer-setting changes into ScaleInfo. Processing and recording
 * states feed the derived IsAlive flag.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml.Serialization;
using static SOLRIZO.UI.SignalAnalyzer;
using SOLRIZO.UI.Tools;

namespace SA01.FFTAnalyzer
{
    [Serializable]
    public class FFTAnalyzerModel : ChangesNotifier {
        [XmlIgnore]
        private ScaleInfoData _ScaleInfo = new ScaleInfoData();
        public ScaleInfoData ScaleInfo {
            get { return _ScaleInfo; }
            set { SetField(ref _ScaleInfo, value); }
        }

        [XmlIgnore]
        private SA_Resampler _ResamplerInfo = new SA_Resampler();
        public SA_Resampler ResamplerInfo {
            get { return _ResamplerInfo; }
            set { SetField(ref _ResamplerInfo, value); }
        }

        [XmlIgnore]
        private SA_MathInfo _MathInfo = new SA_MathInfo();
        public SA_MathInfo MathInfo {
            get { return _MathInfo; }
            set { SetField(ref _MathInfo, value); }
        }

        [XmlIgnore]
        private SA_AVGInfo _AVGInfo = new SA_AVGInfo();
        public SA_AVGInfo AVGInfo {
            get { return _AVGInfo; }
            set { SetField(ref _AVGInfo, value); }
        }

        [XmlIgnore]
        private SA_DeviceInfo _DeviceInfo = new SA_DeviceInfo();
        public SA_DeviceInfo DeviceInfo {
            get { return _DeviceInfo; }
            set { SetField(ref _DeviceInfo, value); }
        }

        [XmlIgnore]
        private SA_SamplingInfo _SamplingInfo = new SA_SamplingInfo();
        public SA_SamplingInfo SamplingInfo {
            get { return _SamplingInfo; }
            set { SetField(ref _SamplingInfo, value); }
        }

        [XmlIgnore]
        private SA_Analyzer _Analyzer = new SA_Analyzer();
        public SA_Analyzer Analyzer {
            get { return _Analyzer; }
            set { SetField(ref _Analyzer, value); }
        }

        /// <summary>
        /// Builds a four-line summary: the sample rate name with "K" lowered to "k", the FFT
        /// resolution and window descriptions, and RBW as the sample rate ID parsed as a number
        /// divided by the resolution's integer value. With ID "48000" and a resolution of 4096, RBW
        /// prints as 11.7188Hz; with no selected rate the name is empty and RBW is 0.0000Hz.
        /// </summary>
        public string Sampling_Info {
            get {
                string text0 = "";
                string text1 = "0";
                if (DeviceInfo.RecorderFactory.Recorder.SampleRate.Value != null) {
                    text0 = DeviceInfo.RecorderFactory.Recorder.SampleRate.Value.Name;
                    text1 = DeviceInfo.RecorderFactory.Recorder.SampleRate.Value.ID;
                }
                // Argument order differs from display order: {1}, the rate name, is printed first
                // and {0}, the FFT description, second.
                return string.Format(
                    "Fs:\t{1}Hz\r\nFFT:\t{0}\r\nRBW:\t{2:F4}Hz\r\nWindow:\t{3}\r\n",
                    SamplingInfo.FFTResolution.Value.GetDescription(),
                    text0.Replace("K", "k"),
                    double.Parse(text1) / (int)SamplingInfo.FFTResolution?.Value,
                    SamplingInfo.FFTWindowType.Value.GetDescription()
                );
            }
        }

        /// <summary>
        /// Rebuilds Markers from the loaded list; TryAdd keeps the first frequency when two entries
        /// share a name. Subscribing again puts the handlers on whatever Analyzer and Settings
        /// objects loading left in place.
        /// </summary>
        public override void Deserialized() {
            base.Deserialized();
            if (_ExportMarkers != null) {
                foreach (MarkerExport item in _ExportMarkers) {
                    Markers.TryAdd(item.Name, item.Frequency);
                }
            }
            SubscribeEvents();
        }

        [XmlIgnore]
        private List<MarkerExport> _ExportMarkers;
        /// <summary>
        /// Markers is excluded from XML, so markers persist through this list. The getter stores
        /// the snapshot it returns in _ExportMarkers, so a loader that assigns a list and one that
        /// fills the returned list both leave the entries where Deserialized reads them.
        /// </summary>
        [XmlArray]
        [XmlArrayItem(ElementName = "MarkerExport")]
        public List<MarkerExport> ExportMarkers {
            get {
                _ExportMarkers = Markers.ToList().Select(a => new MarkerExport(a)).ToList();
                return _ExportMarkers;
            }
            set {
                _ExportMarkers = value;
            }
        }

        /// <summary>
        /// Flat name/frequency pair; XmlSerializer needs the parameterless constructor to create
        /// items while loading.
        /// </summary>
        public class MarkerExport {
            public string Name;
            public double Frequency;

            public MarkerExport() {
            }

            public MarkerExport(KeyValuePair<string, double> data) {
                Name = data.Key;
                Frequency = data.Value;
            }

            public KeyValuePair<string, double> ToKVP() {
                return new KeyValuePair<string, double>(Name, Frequency);
            }
        }

        [XmlIgnore]
        public PerformanceData Performance { get; set; } = new PerformanceData();

        /// <summary>
        /// XmlSerializer does not write readonly fields, so these keep their initial values.
        /// </summary>
        public readonly double FPS = 260.0;
        public readonly int ThreadCount = 1;

        /// <summary>
        /// Volatile so every read sees the latest write from any thread.
        /// </summary>
        [XmlIgnore]
        private volatile FFTAnalyzerBase.ProcessingStates _ProcessingState;
        [XmlIgnore]
        public FFTAnalyzerBase.ProcessingStates ProcessingState {
            get {
                return _ProcessingState;
            }
            set {
                // IsAlive has no setter, so its notification is raised here, and only when
                // SetField returns true.
                if (SetField(ref _ProcessingState, value)) {
                    OnPropertyChanged(nameof(IsAlive));
                }
            }
        }
        [XmlIgnore]
        private volatile FFTAnalyzerBase.ProcessingStates _RecordingState;
        [XmlIgnore]
        public FFTAnalyzerBase.ProcessingStates RecordingState {
            get {
                return _RecordingState;
            }
            set {
                if (SetField(ref _RecordingState, value)) {
                    OnPropertyChanged(nameof(IsAlive));
                }
            }
        }

        /// <summary>
        /// True while either state differs from Ready, so recording Ready with processing in any
        /// other state still counts as alive.
        /// </summary>
        [XmlIgnore]
        public bool IsAlive {
            get {
                return (RecordingState != FFTAnalyzerBase.ProcessingStates.Ready || this.ProcessingState != FFTAnalyzerBase.ProcessingStates.Ready);
            }
        }
        public bool HasWWW {
            get;
            set;
        } = true;

        [XmlIgnore]
        public ConcurrentDictionary<string, double> Markers = new ConcurrentDictionary<string, double>();

        private string _ChartTitle1;
        public string ChartTitle1 {
            get {
                return _ChartTitle1;
            }
            set {
                SetField(ref _ChartTitle1, value);
            }
        }

        private string _ChartTitle2;
        public string ChartTitle2 {
            get {
                return _ChartTitle2;
            }
            set {
                SetField(ref _ChartTitle2, value);
            }
        }


        private string _ChartTitle3;
        public string ChartTitle3 {
            get {
                return _ChartTitle3;
            }
            set {
                SetField(ref _ChartTitle3, value);
            }
        }

        public FFTAnalyzerModel() : base() {
            SubscribeEvents();
        }

        /// <summary>
        /// Removing each handler before adding it keeps one subscription per event when this runs
        /// twice on the same objects. SpursThreshold changes go to Analyzer_PropertyChanged, which
        /// ignores every name but NFE.
        /// </summary>
        private void SubscribeEvents() {
            Analyzer.Settings.PropertyChanged -= Analyzer_PropertyChanged;
            Analyzer.Settings.PropertyChanged += Analyzer_PropertyChanged;
            Analyzer.Settings.AnalyzerMode.PropertyChanged -= AnalyzerMode_PropertyChanged;
            Analyzer.Settings.AnalyzerMode.PropertyChanged += AnalyzerMode_PropertyChanged;
            Analyzer.Settings.SpursThreshold.PropertyChanged -= Analyzer_PropertyChanged;
            Analyzer.Settings.SpursThreshold.PropertyChanged += Analyzer_PropertyChanged;
        }

        /// <summary>
        /// Only a change of the mode's Value sets the phase-noise text flag, true exactly when the
        /// mode is PhaseNoise.
        /// </summary>
        private void AnalyzerMode_PropertyChanged(object sender, PropertyChangedEventArgs e) {
            if (e.PropertyName == "Value") {
                ScaleInfo.PhaseNoiseTextDisplay = Analyzer.Settings.AnalyzerMode.Value == SignalAnalyzerMode.PhaseNoise;
            }
        }

        /// <summary>
        /// Mirrors the NFE flag into ScaleInfo.
        /// </summary>
        private void Analyzer_PropertyChanged(object sender, PropertyChangedEventArgs e) {
            if (e.PropertyName == nameof(Analyzer.Settings.NFE)) {
                ScaleInfo.NFE = Analyzer.Settings.NFE;
            }
        }
    }
}
