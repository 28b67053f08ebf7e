/*
 * Turns FFT results into chart-ready data. A ViewSpan walks the bins in order through a Slider,
 * which folds each run of bins landing on the same pixel group of XCache into one ViewSample of
 * summed, minimum and maximum power. Along the way it keeps strong pixel peaks as carrier
 * candidates; FindIMDTHD then places carrier markers and, by analyzer mode, THD, IMD, noise-band
 * or phase-noise markers, each integrated by Slider.Integrate with a shared bin set so overlapping
 * bands of one pass do not share summed bins. Display.Insert queues successive ViewSpans and sums
 * them element by element into one averaged span, restarting whenever FFT length, pixel count or
 * mode changes. CalcNoiseFloor smooths per-pixel peak levels to mark spurs and a noise floor, and
 * ScaleInfoData.Level picks the dB value plotted for a sample.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using SOLRIZO.UI.Tools;

namespace SOLRIZO.UI
{
    /// <summary>
    /// Container for the nested analysis types; it holds no state of its own.
    /// </summary>
    public class SignalAnalyzer
    {
        /// <summary>
        /// Averaging state kept between frames: a queue of recent ViewSpans, their running sum in
        /// Current, and the FFT length, pixel count and mode that all queued frames share.
        /// </summary>
        public class Display
        {
            public SignalAnalyzerMode AnalyzerMode;
            /// <summary>
            /// Number of frames to average; Insert overwrites it on every call, so it can change
            /// between frames without a reset.
            /// </summary>
            public int Depth = 10;
            public List<double> Markers = new List<double>();
            public ViewSpan Current;
            /// <summary>
            /// Recent frames, oldest first, summed into Current when Depth is 2 or more.
            /// </summary>
            public Queue<ViewSpan> Data = new Queue<ViewSpan>();
            /// <summary>
            /// FFT length, pixel count and analyzer mode of the queued frames; a frame differing in
            /// any of them clears the queue, because SumSpans adds samples index by index.
            /// </summary>
            public int FFTLenght;
            public int SpanLength;
            /// <summary>
            /// Raw FFT arrays of the newest frame only; Insert strips them from each incoming span
            /// and puts them back on Current.
            /// </summary>
            public double[] CurrentPower;
            public double[] CurrentRe;
            public double[] CurrentIm;

            /// <summary>
            /// Adds one frame and leaves the value to show in Current. A frame without samples,
            /// such as one built from a null FFT result, only updates Depth. With Depth 4 and four
            /// frames queued, the oldest is dropped, the new one queued, and Current becomes their
            /// sum, whose Bins and SumPower hold four frames' worth. With Depth 0 or 1 Current is
            /// just the newest frame.
            /// </summary>
            public void Insert(ViewSpan span, int depth)
            {
                this.Depth = depth;              
                if (span.Span == null)  return;
                    
                    // Keep the newest raw arrays before they are cleared from the span below.
                    CurrentPower = span.Power;
                    CurrentIm = span.Im;
                    CurrentRe = span.Re;
                
                // Queued spans lose their raw arrays so only Current carries them; ViewSpan.Sum
                // builds a new span without them, so they are reattached at the end.
                span.Power = span.Im = span.Re = null;
                if ((FFTLenght != span.FFTLenght || SpanLength != span.Span.Length||span.Settings.AnalyzerMode.Value!=AnalyzerMode))
                {
                    this.Current = null;                   
                    this.Data.Clear();                    
                    this.FFTLenght = span.FFTLenght;
                    this.SpanLength = span.Span.Length;          
                   this.AnalyzerMode=span.Settings.AnalyzerMode.Value;
                }

                // First frame after a reset: shown as is and queued as the start of the average,
                // unless Depth is 0.
                if (this.Current == null)
                {
                    this.Current = span;                        
                    if (Depth > 0)
                        this.Data.Enqueue(this.Current);
                   
                }
                else
                {                   
                    if (Depth >= 2)
                    {

                        // After this trim the queue holds at most Depth - 1 spans, and Depth once
                        // the new frame is enqueued.
                        while (Data.Count >= Depth)
                            Data.Dequeue();

                        Data.Enqueue(span);
                          
                        // Sum does not set FFTLenght, so the shared length is copied onto the new
                        // sum.
                        this.Current = ViewSpan.Sum(this.Data);
                        this.Current.FFTLenght = this.FFTLenght;
                    }
                    else
                    {
                        // No averaging: the newest frame replaces Current and the queue is left as
                        // it is.
                        this.Current = span;
                        this.Current.FFTLenght = this.FFTLenght;
                    }
                }

                // Current is either the new frame itself or a fresh sum, and in both cases
                // receives the newest frame's arrays.
                this.Current.Re = this.CurrentRe;
                this.Current.Im = this.CurrentIm;
                this.Current.Power = this.CurrentPower;
                return;

            }
        }

        /// <summary>
        /// Statistics of one pixel group, marker or band: power values are magnitudes squared (or
        /// power bins as given), SumVoltage adds their square roots and Bins counts the FFT bins
        /// behind the sums. Being a struct, a copy taken out of an array or dictionary must be
        /// written back for changes to stick.
        /// </summary>
        public struct ViewSample
        {
            public int XPos;
            /// <summary>
            /// Frequency is set by the caller (pixel position or marker centre); BinWidth is Hz per
            /// bin and ENBW is the noise factor taken from the FFT result's compensation.
            /// </summary>
            public double Frequency, BinWidth, ENBW;

            public double SumVoltage, SumPower;
            /// <summary>
            /// NoiseFloorMaxDB is filled by CalcNoiseFloor from smoothed peak levels, on the same
            /// dB scale as MaxDB.
            /// </summary>
            public double NoiseFloorMaxDB, NoiseFloorMaxDBMax;
            /// <summary>
            /// Both start at 1 for each sample and grow when samples merge: SumAvg adds SumCount
            /// across frames, SumMarkers adds MarkersCount across markers.
            /// </summary>
            public int SumCount, MarkersCount;
            public int MaxPos;
            public double MaxFrequency;

            /// <summary>
            /// Bins is a count kept as a double; SumSpans adds it across frames, so averages divide
            /// by bins times frames.
            /// </summary>
            public double MinPower, MaxPower, Bins;
            /// <summary>
            /// Set by Slider for groups of two or more bins whose levels both rose and fell.
            /// </summary>
            public bool Rosenfell;
            public double AngleAVG, AngleMax;

            public Marker.MarkerCategory Category;
            public PrecisionInfo precisionInfo;
            public Dictionary<int, int> VHist;
            /// <summary>
            /// One tab-separated line of eleven fields, for logs or copying.
            /// </summary>
            public override string ToString()
            {
                return string.Format("{0}\t{1}\t{2}\t{3}\t{4}\t{5}\t{6}\t{7}\t{8}\t{9}\t{10}", XPos, Frequency, SumVoltage, SumPower, MarkersCount, SumCount, MaxPos, MaxFrequency, MaxPower, Bins, Rosenfell);
            }

            /// <summary>
            /// Peak level in dB after scaling the peak power by NFE_Power, removing the estimated
            /// noise share.
            /// </summary>
            public double MaxDBNoiseCompensated
            {
                get { return Math.Log10(this.MaxPower*NFE_Power) * 10; }
            }

            /// <summary>
            /// Fraction of the peak amplitude lying above the noise floor amplitude; both come from
            /// the same dB scale, since 10log of power equals 20log of amplitude. The floor is
            /// capped at 0.777 of the peak, so for a positive peak the factor stays at or above
            /// 0.223. Example: MaxPower 1 and a floor of -6 dB give 1 - 0.501 = 0.499; a floor at
            /// or above the peak gives 0.223.
            /// </summary>
            public double NFE_Power {
              get
                {

                    double PkV = Math.Sqrt(this.MaxPower); 
                    double NFV = Math.Pow(10, this.NoiseFloorMaxDB/20);

                    if (NFV / PkV > 0.777 ) NFV = 0.777 * PkV;
                    return (PkV-NFV)/PkV; 
                     
                }
            }

            /// <summary>
            /// Turns the dB correction into a factor with 10^(dB/20), half the exponent of a power
            /// ratio; a -3 dB correction gives about 0.708.
            /// </summary>
            public double NoiseDeEmbeddedPowerCorrection
            {
                get
                {
                    
                    return Math.Pow(10,NoiseDeEmbeddedDBCorrection*0.5/10);
                }
            }

            /// <summary>
            /// Correction in dB for a peak NFV dB above the floor, equal to 20log10(1 -
            /// 10^(-NFV/20)), i.e. the floor amplitude subtracted from the peak amplitude. At 20 dB
            /// it is about -0.92 dB; the clamp at 2 dB keeps the log argument positive and limits
            /// the correction to about -13.7 dB.
            /// </summary>
            public double NoiseDeEmbeddedDBCorrection
            {
                get
                {
                    double NFV = (MaxDB - this.NoiseFloorMaxDB);
                    if (NFV < 2) NFV = 2;
                    double P = Math.Log10(Math.Pow(10, NFV / 20) - 1) * 20 - NFV;
                    return P; 


                }
            }

            /// <summary>
            /// Mean amplitude per bin; with Bins at 0 the double division yields infinity or NaN
            /// rather than throwing.
            /// </summary>
            public double AVGV
            {
                get
                {
                    return SumVoltage / Bins;
                }
            }

            /// <summary>
            /// RMS amplitude: square root of the mean bin power.
            /// </summary>
            public double RMSV {
                get {
                    return Math.Sqrt(SumPower / Bins);
                }
            }
            /// <summary>
            /// RMS amplitude per square root of Hz, dividing the power by the band covered, Bins
            /// times BinWidth.
            /// </summary>
            public double RMSV_HZ
            {
                get
                {
                    return Math.Sqrt(SumPower / (Bins*BinWidth));
                }
            }

            /// <summary>
            /// Amplitude of the total power of all summed bins.
            /// </summary>
            public double SumPowerV
            {
                get
                {
                    return Math.Sqrt(this.SumPower);
                }
            }

            /// <summary>
            /// 10log10 of the smallest power; a power of 0 gives negative infinity.
            /// </summary>
            public double MinDB
            {
                get
                {
                    return Math.Log10(MinPower) * 10;
                }
            }

            public double MaxDB
            {
                get
                {
                    return Math.Log10(MaxPower) * 10;
                }
            }

            /// <summary>
            /// 20log10 of the mean amplitude, the level used by the Sample detector.
            /// </summary>
            public double AvgDB
            {
                get
                {
                    return Math.Log10(SumVoltage / Bins) * 20;
                }
            }

            /// <summary>
            /// ENBW in dB; subtracting it from a power level equals dividing that power by ENBW.
            /// </summary>
            public double ENBWDB
            {
                get
                {
                    return Math.Log10(ENBW) * 10;
                }
            }


            public double RMSDB
            {
                get
                {
                    return Math.Log10(SumPower / Bins) * 10;
                }
            }

            /// <summary>
            /// Mean bin power divided by ENBW, the RMS level used when the scale is normalised to
            /// noise.
            /// </summary>
            public double RMSNoiseDB
            {
                get
                {
                    return Math.Log10((SumPower / Bins)/ENBW) * 10;
                }
            }

            /// <summary>
            /// Mean power per Hz: total power over Bins times BinWidth; for 10 bins of 5 Hz the
            /// divisor is 50.
            /// </summary>
            public double RMSDBNorm
            {
                get
                {
                    return Math.Log10(SumPower / (Bins * BinWidth)) * 10;
                }
            }

            /// <summary>
            /// Per-Hz level further divided by ENBW, used for PSD with noise normalisation.
            /// </summary>
            public double RMSNoiseDBNorm
            {
                get
                {
                    return Math.Log10((SumPower / (Bins * BinWidth))/ENBW) * 10;
                }
            }

            /// <summary>
            /// Total power of all bins in the group in dB, without averaging.
            /// </summary>
            public double SquareGroupDB
            {
                get
                {
                    return Math.Log10(SumPower) * 10;
                }
            }

        }

        /// <summary>
        /// Named frequency band with its integrated ViewSample; Frequency is the label text and
        /// CenterF, StartF and StopF are in Hz. Being a struct, dictionary entries are read,
        /// changed and stored back.
        /// </summary>
        public struct Marker
        {
            public string Name;
            public string Frequency;
            public double CenterF,Bandwidth,StartF,StopF;
            public ViewSample Data;
            public MarkerCategory Category;

            /// <summary>
            /// Band from centre and width: fc 1000 and bw 100 give 950 to 1050.
            /// </summary>
            public static Marker Center(MarkerCategory category,string name, string frequency, double fc, double bw)
            {
                return new Marker()
                {
                    Category = category,
                    Name = name,
                    Frequency = frequency,
                    CenterF = fc,
                    Bandwidth = bw,
                    StartF = fc - bw / 2,
                    StopF = fc + bw / 2                   
                };
            }


            /// <summary>
            /// Band from its edges: 900 to 1100 gives centre 1000 and width 200.
            /// </summary>
            public static Marker Span(MarkerCategory category,string name, string frequency, double startf, double stopf)
            {
                return new Marker()
        {
                    Category = category,
                    Name =name,
                    Frequency=frequency,
                    CenterF = (stopf + startf) / 2,
                    Bandwidth = stopf - startf,
                    StartF = startf,
                    StopF = stopf
        };
            }


            /// <summary>
            /// Merges the same marker from a later frame: counts, bins and sums add, minimum and
            /// peak combine, and the label, frequency and bin width follow mkrB. MaxFrequency moves
            /// only when mkrB holds the higher peak.
            /// </summary>
            public void SumAvg(Marker mkrB)
            {
                this.Data.Frequency = mkrB.Data.Frequency;
                this.Frequency = mkrB.Frequency;
                this.Data.SumCount += mkrB.Data.SumCount;
                this.Data.BinWidth = mkrB.Data.BinWidth;
                this.Data.Bins += mkrB.Data.Bins;
                this.Data.SumPower += mkrB.Data.SumPower;
                this.Data.SumVoltage += mkrB.Data.SumVoltage;

                if (this.Data.MinPower > mkrB.Data.MinPower) this.Data.MinPower = mkrB.Data.MinPower;
                if (this.Data.MaxPower < mkrB.Data.MaxPower)
                {
                    this.Data.MaxPower = mkrB.Data.MaxPower;
                    this.Data.MaxFrequency = mkrB.Data.MaxFrequency;
                }
            }

            /// <summary>
            /// Adds another marker into this one as a combined total. With CompensateSignal each
            /// power term is scaled by mkrB's NFE_Power and each amplitude term by its square root:
            /// a factor of 0.25 keeps a quarter of the power and half of the summed voltage.
            /// </summary>
            public void SumMarkers(Marker mkrB, bool CompensateSignal)
            {
                double nfe = 1;
                if (CompensateSignal) nfe = mkrB.Data.NFE_Power;
              
                this.Data.MarkersCount += mkrB.Data.MarkersCount;
                this.Data.BinWidth = mkrB.Data.BinWidth;               
                this.Data.Bins += mkrB.Data.Bins;
                this.Data.SumPower += mkrB.Data.SumPower * nfe;
                this.Data.SumVoltage += mkrB.Data.SumVoltage * Math.Sqrt(nfe);

                if (this.Data.MinPower > mkrB.Data.MinPower*nfe) this.Data.MinPower = mkrB.Data.MinPower*nfe;
                if (this.Data.MaxPower < mkrB.Data.MaxPower * nfe)
                {
                    this.Data.MaxPower = mkrB.Data.MaxPower * nfe;
                    this.Data.MaxFrequency = mkrB.Data.MaxFrequency;
                }
            }

            /// <summary>
            /// Category stored on markers and on pixel samples; CalcNoiseFloor labels every pixel
            /// Spurs or Noise.
            /// </summary>
            public enum MarkerCategory
            {
                Carrier = 10,
                Harmonics = 20,
                Noise = 110,
                Spurs = 120,
                Marker = 200
            }
        }

        /// <summary>
        /// Analysis settings raising change notifications. The parameterless constructor leaves
        /// both product lists empty and unhooked; Init, run by the other constructor with true and
        /// by Deserialized, fills them and hooks their item events.
        /// </summary>
        public class MeasurementSettings:ChangesNotifier
        {
            /// <summary>
            /// Mode starts Off, in which ViewSpan collects no carrier candidates and FindIMDTHD
            /// returns no markers.
            /// </summary>
            public EnumList<SignalAnalyzerMode> AnalyzerMode { get; set; } = new EnumList<SignalAnalyzerMode>(SignalAnalyzerMode.Off,true);
            /// <summary>
            /// Peak level in dB a pixel must exceed to become a carrier candidate; compared with
            /// MaxDB.
            /// </summary>
            double _CarrierThreshold = -50;
            /// <summary>
            /// Width in Hz of carrier and product markers; half of it is also the minimum spacing
            /// between accepted carriers.
            /// </summary>
            double _BW_MeasurementMarker = 100;
            /// <summary>
            /// Carrier search range in Hz; GetCarriers accepts peaks strictly inside it.
            /// </summary>
            double _BW_MeasurementStart = 20;
            double _BW_MeasurementStop = 2e4;
            double _BW_PN_MeasurementStart = 0.01;
            double _BW_PN_MeasurementStop = 1e4;
            public ObservableCollection<ListItem> IMD_Products { get; set; } = new ObservableCollection<ListItem>();
            public ObservableCollection<ListItem> THD_Products { get; set; } = new ObservableCollection<ListItem>();

            public MeasurementSettings()
            {

            }

            public MeasurementSettings(bool init)
            {
                if (init) this.Init();
            }

            bool _NFE;
            public bool NFE
            {
                get { return _NFE; }
                set { SetField(ref _NFE, value, "NFE"); }
            }

           
            public EnumList<SpurThresholds> SpursThreshold { get; set; } = new EnumList<SpurThresholds>(SpurThresholds.DB3, true);


            public double CarrierThreshold
            {
                get { return _CarrierThreshold; }
                set { SetField(ref _CarrierThreshold, value, "CarrierThreshold"); }
            }
    
            public double BW_MeasurementMarker
            {
                get { return _BW_MeasurementMarker; }
                set { SetField(ref _BW_MeasurementMarker, value, "BW_MeasurementMarker"); }
            }

            public double BW_MeasurementStart
            {
                get { return _BW_MeasurementStart; }
                set { SetField(ref _BW_MeasurementStart, value, "BW_MeasurementStart"); }
            }

            public double BW_MeasurementStop
            {
                get { return _BW_MeasurementStop; }
                set { SetField(ref _BW_MeasurementStop, value, "BW_MeasurementStop"); }
            }

            public double BW_PN_MeasurementStart
            {
                get { return _BW_PN_MeasurementStart; }
                set { SetField(ref _BW_PN_MeasurementStart, value, "BW_PN_MeasurementStart"); }
            }

            public double BW_PN_MeasurementStop
            {
                get { return _BW_PN_MeasurementStop; }
                set { SetField(ref _BW_PN_MeasurementStop, value, "BW_PN_MeasurementStop"); }
            }

            /// <summary>
            /// Can run more than once: each handler is removed before being added, so repeated
            /// calls leave one subscription each. A list with the wrong item count, such as an
            /// empty one, is rebuilt with defaults; a list of the right count is kept as loaded.
            /// </summary>
            public void Init()
            {

                this.ChildPropertyChanged -= MeasurementSettings_ChildPropertyChanged;
                this.ChildPropertyChanged += MeasurementSettings_ChildPropertyChanged;
                // IMD orders 2 to 6, all checked; FindIMDTHD parses these IDs as integers.
                if (this.IMD_Products.Count != 5)
                {
                    this.IMD_Products.Clear();
                    IMD_Products.Add(new ListItem() { ID = "2", Name = "2", Checked = true });
                    IMD_Products.Add(new ListItem() { ID = "3", Name = "3", Checked = true });
                    IMD_Products.Add(new ListItem() { ID = "4", Name = "4", Checked = true });
                    IMD_Products.Add(new ListItem() { ID = "5", Name = "5", Checked = true });
                    IMD_Products.Add(new ListItem() { ID = "6", Name = "6", Checked = true });                               
                }

                // THD orders 2 to 11; only 2 to 9 start checked.
                if (THD_Products.Count != 10)
                {
                    this.THD_Products.Clear();
                    for (int i = 2; i < 12; i++)
                        this.THD_Products.Add(new ListItem() { ID = i.ToString(), Name = i.ToString(), Checked = i < 10 });
                }


                // Each item's Checked change is raised as a change of the whole list, so listeners
                // of IMD_Products see toggles.
                foreach (ChangesNotifier item in IMD_Products)
                {
                    item.PropertyChanged -= imd_PropertyChanged;
                    item.PropertyChanged += imd_PropertyChanged;
                }

                foreach (ChangesNotifier item in THD_Products)
                {
                    item.PropertyChanged -= thd_PropertyChanged;
                    item.PropertyChanged += thd_PropertyChanged;
                }
            }

           

            /// <summary>
            /// Forwards a child's change under the child's own property name.
            /// </summary>
            private void MeasurementSettings_ChildPropertyChanged(object sender, PropertyChangedEventArgs e)
            {              
                OnPropertyChanged(e.PropertyName);
            }

            void imd_PropertyChanged(object sender, PropertyChangedEventArgs e)
            {
                if (e.PropertyName == "Checked")
                    OnPropertyChanged("IMD_Products");
            }

            void thd_PropertyChanged(object sender, PropertyChangedEventArgs e)
            {
                if (e.PropertyName == "Checked")
                    OnPropertyChanged("THD_Products");
            }


            /// <summary>
            /// Init runs first so the lists exist and are hooked before children are subscribed and
            /// the base handling runs.
            /// </summary>
            public override void Deserialized()
            {
                Init();
                SubscribeToChildren();
                base.Deserialized();
            }

            /// <summary>
            /// Values equal their dB labels.
            /// </summary>
            public enum SpurThresholds
            {
                [Display("1")]
                DB1 = 1,
                [Display("2")]
                DB2 = 2,
                [Display("3")]
                DB3 = 3,
                [Display("5")]
                DB5 = 5,
                [Display("7")]
                DB7 = 7,
                [Display("10")]
                DB10 = 10
            }


            /// <summary>
            /// Snapshot for one frame: the product lists get new ListItem objects, so later UI
            /// toggles do not reach a ViewSpan's settings. Init is not called, so the copy's items
            /// carry no handlers. AnalyzerMode = { Value = ... } sets Value on the copy's own
            /// default EnumList rather than sharing this one.
            /// </summary>
            public MeasurementSettings Clone()
            {
                return new MeasurementSettings()
                {
                    BW_MeasurementMarker = this.BW_MeasurementMarker,
                    BW_MeasurementStart = this.BW_MeasurementStart,
                    BW_MeasurementStop = this.BW_MeasurementStop,
                    BW_PN_MeasurementStart = this.BW_PN_MeasurementStart,
                    BW_PN_MeasurementStop = this.BW_PN_MeasurementStop,
                    CarrierThreshold = this.CarrierThreshold,
                    IMD_Products = new ObservableCollection<ListItem>(IMD_Products.Select(a => new ListItem() { Name = ((ChangesNotifier)a).Name, ID = a.ID, Checked = a.Checked }).ToList()),
                    NFE = this.NFE,
                    SpursThreshold = new EnumList<SpurThresholds>(this.SpursThreshold.Value, true),                                        
                    THD_Products = new ObservableCollection<ListItem>(THD_Products.Select(a => new ListItem() { Name = ((ChangesNotifier)a).Name, ID = a.ID, Checked = a.Checked}).ToList()),
                    AnalyzerMode = { Value = AnalyzerMode.Value }};                
            }
        }

        /// <summary>
        /// Chooses what FindIMDTHD looks for and how many carriers it accepts.
        /// </summary>
        public enum SignalAnalyzerMode
        {
            [Display("OFF")]
            Off = 0 ,
            [Display("THD")]
            THD = 10 ,
            [Display("IMD")]
            IMD = 20 ,
            [Display("Multi-T")]
            MultiTone = 30,
            [Display("Noise")]
            Noise = 40 ,
            [Display("P.Noise")]
            PhaseNoise = 50
        }

        /// <summary>
        /// Sub-bin estimate of a tone's frequency, amplitude and phase from a peak bin and its two
        /// neighbours.
        /// </summary>
        public class PrecisionInfo
        {
            public double Amplitude, Frequency, Phase;

            /// <summary>
            /// Runs 19 Newton steps from f = 0, clamping f to [-0.5, 0.5] after each step, so a
            /// finite result lies in that range. The derivative used is the fixed d over b squared.
            /// </summary>
            public double fractional_frequency(double ratio, double N)
            {
                //This function is a Newton-Raphson root solver.  It finds the root of
                //( sin(pi*b/N)/sin(pi*(b-1)/N) ) - ratio
                //by optimizing the value of "b"
                //this non-linear optimization depends on a derivative function, d
                //you can see the equation d in the code below.

                double d = (Math.PI / N) * Math.Sin(Math.PI / N);  //set initial value of 'd'
                double f = 0;
                for (int n = 1;n < 20;  n++)
                {
                    double a = Math.Sin(Math.PI * f / N);
                    double b = Math.Sin(Math.PI * (f - 1) / N);
                    double F = ratio - a / b;
                    double D = d / (b * b);
                    f = Math.Max(-0.5, Math.Min(f - F / D, 0.5));
                }
                return f;
        }


            /// <summary>
            /// m needs a bin on each side, so it must lie from 1 to length - 2. Frequency is (m +
            /// f) * Fs / (2N): with m 100, f 0.25, Fs 48000 and N 1024 it is 100.25 * 23.4375,
            /// about 2349.6 Hz. Phase is the centre bin's angle less f times pi, converted to
            /// degrees.
            /// </summary>
            public PrecisionInfo(double[] re,double[] im,int m, double Fs, double N)
            {
                double ALeft = Math.Sqrt(re[m - 1] * re[m - 1] + im[m - 1] * im[m - 1]);
                double ACenter = Math.Sqrt(re[m] * re[m] + im[m] * im[m]);
                double ARight = Math.Sqrt(re[m + 1] * re[m + 1] + im[m + 1] * im[m + 1]);
                double f = 0;
                // The offset is taken toward the larger neighbour; equal neighbours use the
                // right-hand form.
                if (ARight >= ALeft) f = (2 * ARight - ACenter) / (ARight + ACenter); else f = (ACenter - 2 * ALeft) / (ALeft + ACenter);
                this.Frequency = (m + f) * Fs / (N * 2);
                this.Amplitude = 2 * Math.PI * f * ACenter / (2 * N * Math.Sin(Math.PI * f)) * (1 - f * f);
                Phase = Math.Atan2(im[m], re[m]) - f * Math.PI;
                Phase = 180.0 * Phase / Math.PI;

            }
        }
       
        /// <summary>
        /// Chart display options. Any change of its own properties or of a child list also raises
        /// Description, so the caption stays in step.
        /// </summary>
        public class ScaleInfoData:ChangesNotifier
        {
            public string Description
            {
                get {

                    // Scale and detector text, then the normalisation and frequency axis
                    // descriptions; PSD shows /rtHz in place of a detector name.
                    return string.Format("{0}{1}\r\nScale: {2}\r\nFreq: {3}", MagScale.Value.GetDescription(), MagDetector.Value == MagDetectorEnum.PSD ? "/rtHz" : " " + MagDetector.Value.GetDescription(), MagNorm.Value.GetDescription(), FreqScale.Value.GetDescription());
                }
            }                   

           public EnumList<MagDetectorEnum> MagDetector { get; set; } = new EnumList<MagDetectorEnum>(MagDetectorEnum.Peak, true, FlowDirection.Grid, 2);

            public EnumList<MagNormEnum> MagNorm { get; set; } = new EnumList<MagNormEnum>(MagNormEnum.Signal, true, FlowDirection.Grid, 2);

            public EnumList<MagScaleEnum> MagScale { get; set; } = new EnumList<MagScaleEnum>(MagScaleEnum.DBFS, true, FlowDirection.Grid, 2);

            public EnumList<FreqScaleEnum> FreqScale { get; set; } = new EnumList<FreqScaleEnum>(FreqScaleEnum.Log, true, FlowDirection.Grid, 2);

            public bool PhaseNoiseTextDisplay;
            public bool NFE_Display;
            public bool NFE_Measurements;
            /// <summary>
            /// Setting it sets both the measurement and the display flag and raises NFE only when
            /// the value changes.
            /// </summary>
            public bool NFE
            {
                get
                {

                    return this.NFE_Measurements;
                }
                set
                {
                    if (value != this.NFE_Measurements)
                    {
                        this.NFE_Measurements = value;
                        this.NFE_Display = value;
                        OnPropertyChanged("NFE");
                    }
                }
            }



            public double FrequencyOffset { get; set; }
            /// <summary>
            /// Added by Level to every plotted dB value.
            /// </summary>
            public double dB_Offset { get; set; }

            public ScaleInfoData()
            {
                SubscribeToChildren();        
            }

            public override void Deserialized()
            {
                SubscribeToChildren();
                base.Deserialized();
            }

            public override void OnChildPropertyChanged(string propertyName)
            {
                base.OnChildPropertyChanged(propertyName);
                OnPropertyChanged("Description");
            }

            /// <summary>
            /// The inequality stops recursion: raising Description would otherwise raise
            /// Description again without end.
            /// </summary>
            protected override void OnPropertyChanged(string propertyName)
            {
                base.OnPropertyChanged(propertyName);
                if (propertyName != "Description") OnPropertyChanged("Description");
            }




            public bool DeScalloping;

            /// <summary>
            /// The level in dB that the chart shows for a view sample: its peak, voltage average,
            /// RMS or RMS per Hz (MagDetector); as noise, the window's ENBW is taken off
            /// (MagNorm); plus dB_Offset.
            /// </summary>
            public double Level(ViewSample sample)
            {
                bool noise = MagNorm.Value == MagNormEnum.Noise;
                double level;
                switch (MagDetector.Value)
                {
                    // Sample detector: 20log10 of the mean amplitude; noise normalisation does not
                    // change it.
                    case MagDetectorEnum.Sample: level = sample.AvgDB; break;
                    case MagDetectorEnum.RMS: level = noise ? sample.RMSNoiseDB : sample.RMSDB; break;
                    case MagDetectorEnum.PSD: level = noise ? sample.RMSNoiseDBNorm : sample.RMSDBNorm; break;
                    // Peak and any other value: the group's maximum bin. Noise normalisation
                    // subtracts ENBW in dB, so MaxDB -20 with ENBW 1.5 gives about -21.76.
                    default: level = noise ? sample.MaxDB - sample.ENBWDB : sample.MaxDB; break;
                }
                return level + dB_Offset;
            }

            public enum FreqScaleEnum
            {
                [Display("LOG")]
                Log,

                [Display("LIN")]
                Linear
            }


            public enum MagDetectorEnum
            {

                [Display("Peak")]
                Peak = 10,

                [Display("Sample")]
                Sample = 20,

                [Display("RMS")]
                RMS = 30,

                [Display("PSD")]
                PSD = 40
            }

            public enum MagNormEnum
            {
                [Display("Signal")]
                Signal = 10,

                [Display("Noise")]
                Noise = 20
            }

            public enum MagScaleEnum
            {
                [Display("dBFS")]
                DBFS = 10,
                [Display("dBV")]
                DBV = 20,
                [Display("dBm")]
                DBM = 30,
                [Display("%")]
                Percent = 40

            }
        }
       
        /// <summary>
        /// Plain holder for FFT scaling figures, with no behaviour of its own.
        /// </summary>
        public class FFTCompensation
        {
            public double CoherentPowerGain, ENBW, ProcessingGain, BinHzWidth,  FFTLength, Fs;
        }

        /// <summary>
        /// Streams FFT bins in order and groups consecutive bins that fall on the same rounded
        /// pixel. The first bin of a group is only parked in tempX, tempY and tempMaxPos; the
        /// second bin opens the sums with it. A group that never gets a second bin is reported
        /// through the NoData fields as a one-bin sample. With a nonzero BW each bin's value is
        /// replaced by a sum over a window of neighbouring bins.
        /// </summary>
        public class Slider
        {
            
            /// <summary>
            /// Pixel grouping step; pixels are rounded toward zero to a multiple of it, so it must
            /// not be 0.
            /// </summary>
            private int minPixel;

            /// <summary>
            /// Set when a later bin in a group is not below the minimum so far (Rose) or not above
            /// the maximum so far (Fell).
            /// </summary>
            bool Rose, Fell;
            /// <summary>
            /// True while the current group holds only its parked first bin.
            /// </summary>
            bool isNew;
            /// <summary>
            /// True when the group just closed had two or more bins; it chooses which form Sample
            /// returns.
            /// </summary>
            public bool hasData;
            int NoDataMaxPos, tempMaxPos;
            int tempX;
            double tempY;
            public double Min, Max;
            public int Bins;
            public double SumSquared, Sum;

            /// <summary>
            /// Largest single-bin value seen, before any window sum, with the bin index where it
            /// occurred.
            /// </summary>
            public double GlobalMaxY;
            public int GlobalMaxX,GlobalMaxN;
            public double GlobalMaxF;
            /// <summary>
            /// Pixel and value of the parked bin of the group just closed, used when that group had
            /// one bin.
            /// </summary>
            public int NoDataX;
            public double NoDataY;
            int PrevX;
            public int DataX;
            int point;
            /// <summary>
            /// Window bounds [start, stop) over bin indices and its target width bw; a bw of 0
            /// turns the window off.
            /// </summary>
            int start, stop, bw;
            double actual_bw;
            double enbw;
            int prevp;
            int MaxPos;

            /// <summary>
            /// The window starts at offset and first covers BW / 2 + 1 bins, then grows by one per
            /// call until it is BW wide and slides after that. With BW 10 and offset 0, bin 0 sums
            /// bins 0 to 5, bin 4 sums 0 to 9, and bin 5 sums 1 to 10, so each window reaches BW /
            /// 2 bins ahead.
            /// </summary>
            public Slider(int PixelGroup, int BW, int offset, double _enbw)
            {
                this.minPixel = PixelGroup;
                this.prevp = 0;
                this.Rose = false;
                this.Fell = false;
                this.bw = BW;
                this.enbw = _enbw;

                this.start = offset;
                this.stop = 1 + BW / 2 + offset;
                this.actual_bw = 1 + BW / 2;

                this.isNew = true;
                hasData = false;
                // Sentinels far outside real values; Min and Max are overwritten when a group's
                // sums open.
                GlobalMaxY = -1e6;
                GlobalMaxX = -1000000;
                GlobalMaxF = -1e6;
                GlobalMaxN = -1000000;
                Min = 100000;
                Max = -100000;
                MaxPos = -1;
                tempMaxPos = -1;
                NoDataMaxPos = -1;
                Bins = 0;
                Sum = 0;
                SumSquared = 0;
                this.NoDataX = 0;
                NoDataY = 0;
                // No group is open before the first bin, so that bin is parked as a group's first.
                this.PrevX = int.MinValue;
                this.DataX = 0;
                this.point = 0;
                tempX = 0;
                tempY = 0;
            }

            /// <summary>
            /// Multi-bin group: the accumulated sums and extremes. One-bin group: the parked bin
            /// alone, with Bins 1 and SumVoltage its square root.
            /// </summary>
            public ViewSample Sample
            {
                get
                {
                    if (hasData)
                        return new ViewSample
                        {
                            XPos = (int)this.DataX,
                            Bins = this.Bins,
                            SumVoltage = this.Sum,
                            MaxPower = this.Max,
                            MinPower = this.Min,
                            SumPower = this.SumSquared,
                            Rosenfell = this.Rose && this.Fell,
                            ENBW = this.enbw,
                            MaxPos = this.MaxPos,
                            MarkersCount = 1,
                            SumCount = 1
                        };
                    else
                        return new ViewSample
                        {
                            XPos = (int)this.NoDataX,
                            Bins = 1,
                            SumVoltage = Math.Sqrt(this.NoDataY),
                            MaxPower = this.NoDataY,
                            MinPower = this.NoDataY,
                            SumPower = this.NoDataY,
                            Rosenfell = false,
                            ENBW = this.enbw,
                            MaxPos = NoDataMaxPos,
                            MarkersCount = 1,
                            SumCount = 1
                        };
                }
            }
            /// <summary>
            /// Sixteen tab-separated state fields for tracing.
            /// </summary>
            public override string ToString()
            {
                return String.Format(string.Join("", Enumerable.Range(0, 16).Select(a => "{" + a + "}\t")), this.isNew, this.hasData, this.tempX, this.tempY, this.Min, this.Max, this.Bins, this.SumSquared, this.PrevX, this.point, this.DataX, this.NoDataX, this.NoDataY, this.tempMaxPos, this.MaxPos, this.NoDataMaxPos);
            }

            /// <summary>
            /// Rounds toward zero to a multiple of minPixel: with 4, 13 gives 12 and -1 gives 0,
            /// because the C# remainder keeps the sign of x.
            /// </summary>
            public int RoundPixel(int x)
            {
                var a = x - x % minPixel;
                return a;
            }

            /// <summary>
            /// Feeds one FFT bin per call, in bin order, and returns true when the bin opens a new
            /// pixel group after another; at that moment Sample describes the group just closed,
            /// not the one being entered.
            /// </summary>
            public bool Slide(int x, double[] data, double[] data_im, int n)
            {
                // Power of this bin: re² + im² for complex data, or the value as given for power
                // data.
                double y = 0;
                double img = 0;
                double re = 0;
               

                if (data_im != null)
                {
                    re = data[n];
                    img = data_im[n];
                    y = re * re + img * img;
                }
                else
                {
                    y = data[n];
                }

                // The global maximum is tracked on the single-bin value, before any window sum
                // replaces y.
                if (this.GlobalMaxY < y)
                {
                    this.GlobalMaxY = y;
                    this.GlobalMaxX = (int)point;
                    GlobalMaxN = n;                   
                }


                // Window sum: power data adds powers; complex data adds re and im separately and
                // squares the sums, a coherent sum in which opposite phases cancel.
                if (bw != 0)
                {
                    // Near the end the window would pass the last bin; the bin keeps its own
                    // value, but the bounds still advance.
                    if (this.stop <= data.Length)
                    {
                        double a = 0;
                        if (data_im == null)
                        {
                            for (int i = start; i < stop; i++)
                                a += data[i];

                            y = a;
                        }
                        else
                        {
                            double sum_re = 0;
                            double sum_im = 0;
                            for (int i = start; i < stop; i++)
                                sum_re += data[i];
                            re = sum_re;

                            for (int i = start; i < stop; i++)
                                sum_im += data_im[i];

                            img = sum_im;
                            y = re * re + img * img;
                        }
                    }


                    // The window grows by one bin per call until it is bw bins wide, and after
                    // that it slides by moving start, so it keeps a fixed width.
                    if (stop - start < bw) actual_bw++; else start++;
                    stop++;
                    
                }

         
                // The rounded pixel is recomputed only when x changes.
                if (this.prevp != x)
                {
                    this.prevp = x;
                    this.point = x - x % this.minPixel;
                }
                   
                // This bin belongs to the group of the previous bin.
                if (this.point == this.PrevX)
                {
                    // Second bin of the group: the sums start from the parked first bin, and this
                    // bin is added below, so a two-bin group ends with Bins 2.
                    if (isNew)
                    {
                        this.Bins = 1;
                        this.SumSquared = tempY;
                        this.Sum = Math.Sqrt(tempY);
                        this.Min = tempY;
                        this.Max = tempY;
                        this.hasData = true;
                        this.isNew = false;
                        this.DataX = tempX;
                        this.MaxPos = tempMaxPos;
                    }

                    this.Bins++;
                    this.Sum += Math.Sqrt(y);
                    this.SumSquared += y;
                    
                    if (this.Min > y)                    
                        this.Min = y;
                    else
                        this.Rose = true;
                    
                    if (this.Max < y)
                    {
                        this.Max = y;
                        this.MaxPos = n;
                    }
                    else
                        this.Fell = true;

                    return false;
                }

                // This bin starts a new group and is parked; the previous parked bin moves to the
                // NoData fields in case its group stayed at one bin, and hasData tells Sample
                // which case applies to the group just closed.
                tempX = (int)this.point;
                this.NoDataY = tempY;
                tempY = y;
                this.NoDataMaxPos = tempMaxPos;
                tempMaxPos = n;
                hasData = !this.isNew;
                this.isNew = true;
                this.NoDataX = (int)this.PrevX;
                PrevX = point;
                
                // False only for the very first bin, when there is no previous group to report.
                return this.NoDataX != int.MinValue;
            }

            /// <summary>
            /// Closes the group still open after the last bin, so Sample describes it.
            /// </summary>
            public bool Close()
            {
                // Same bookkeeping as a group change, without parking a new bin; returns false if
                // no bin was ever fed.
                hasData = !this.isNew;
                this.NoDataY = tempY;
                this.NoDataMaxPos = tempMaxPos;
                this.NoDataX = this.PrevX;
                return this.NoDataX != int.MinValue;
            }


            /// <summary>
            /// Log-linear interpolation of power, linear in log10 y, evaluated at x2. The slope is
            /// not divided by x3 - x1, so the two points must be one bin apart, as the caller
            /// passes them. With y1 1e-4, y3 1e-2 and x2 half way, the result is 1e-3.
            /// </summary>
            static double Interpolate(double x1,double y1, double x3, double y3, double x2)
            {
                return Math.Pow(10,(x2 - x1) * (Math.Log10(y3) - Math.Log10(y1)) + Math.Log10(y1));
            }      

            /// <summary>
            /// Integrates a marker band over FFT bins. Band edges become bin indices by truncation:
            /// with 10 Hz bins a marker at 1000 Hz, 100 Hz wide, covers bins 95 to 105 inclusive.
            /// In the summing path a bin already in DataHistory is left out and each newly used bin
            /// is added, so a band whose bins were all taken returns Bins 0. A band of a single
            /// bin, away from the ends, is instead interpolated at the exact centre frequency.
            /// </summary>
            public static SignalAnalyzer.ViewSample Integrate(FFT.FFTResult fftResult,Marker marker, int[] XCache, HashSet<int> DataHistory)
            {
                
                int posInterpolate = (int)(marker.CenterF / fftResult.BinWidth);
                int start = (int)(marker.StartF / fftResult.BinWidth);
                int stop = (int)(marker.StopF / fftResult.BinWidth);
                double[] data = fftResult.ResultType == FFT.ResultType.Complex ? fftResult.RE : fftResult.Power;
                double[] data_im = fftResult.ResultType == FFT.ResultType.Complex ? fftResult.IM : null;


                // Out-of-range bands, or an XCache not matching the bin count, give the sentinel
                // XPos and Bins of -100, which callers drop by testing Bins > 0.
                bool Skip = false;
                start = Math.Max(start, 0);
                stop = Math.Min(stop, XCache.Length - 1);

                if (start >= XCache.Length) Skip = true;
                if (stop < 0) Skip = true;
                if (fftResult.ResultType == FFT.ResultType.Complex)
                {
                    if (XCache.Length != fftResult.RE.Length) Skip = true;
                }
                else
                {
                    if (XCache.Length != fftResult.Power.Length) Skip = true;
                }                

               if (Skip)
                    return new SignalAnalyzer.ViewSample()
                    {
                        XPos = -100,
                        Bins = -100
                    };

                // Pixel of the centre bin, where the marker is drawn.
                int noFilterPos = XCache[posInterpolate];
                double MinPower = 0;
                double MaxPower = 0;                
                double AngleMax = 0;
                double reMax = 0;
                double imMax = 0;
                double SumPower = 0;
                int MaxPos = 0;
                int SumCount=0;
                PrecisionInfo precisionInfo=null;

                // The single-bin path needs the band to round to the centre bin alone and that bin
                // to lie from index 3 to length - 3, so v_pos + 1 stays in range.
                bool SkipLoop = (start == posInterpolate && stop == posInterpolate&& posInterpolate<XCache.Length-2 && posInterpolate>2);

                

                if (SkipLoop)
                {
                    // Fractional bin position of the centre: 1003 Hz at 10 Hz per bin gives 100.3,
                    // interpolated between bins 100 and 101. This path neither reads nor fills
                    // DataHistory.
                    double dt = marker.CenterF / fftResult.BinWidth;
                    double interpolate = 0;
                    int v_pos = start;
                    if (start > dt) v_pos = start - 1;

                    if (fftResult.ResultType == FFT.ResultType.Power)
                        interpolate = Interpolate(v_pos, data[v_pos], v_pos + 1, data[v_pos + 1], dt);
                    if (fftResult.ResultType == FFT.ResultType.Complex)
                        interpolate = Interpolate(v_pos, data[v_pos] * data[v_pos] + data_im[v_pos] * data_im[v_pos], v_pos + 1, data[v_pos + 1] * data[v_pos + 1] + data_im[v_pos + 1] * data_im[v_pos + 1], dt);

                    double P = interpolate;
                    MaxPower = P;
                    MinPower = P;
                    SumPower = P;
                    SumCount = 1;
                    MaxPos = posInterpolate;
                  


                }


                if (!SkipLoop && fftResult.ResultType == FFT.ResultType.Power)
                {
                    
                    for (int i = start; i <= stop; i++)
                    {
                      if(DataHistory.Add(i))
                      {

                            var P = data[i];

                            SumPower += P;
                            SumCount += 1;

                            // The first counted bin seeds the extremes.
                            if (SumCount == 1)
                            {
                                MinPower = P;
                                MaxPower = P;
                                MaxPos = i;
                            }

                            if (MinPower > P)
                                MinPower = P;

                            if (MaxPower < P)
                            {
                                MaxPower = P;
                                MaxPos = i;
                                
                            }

                        }
                    }                    
                }

                if (!SkipLoop && fftResult.ResultType == FFT.ResultType.Complex)
                {
                    for (int i = start; i <= stop; i++)
                    {
                        if (DataHistory.Add(i))
                        {

                            var re = data[i];
                            var im = data_im[i];
                            var P = re * re + im * im;

                            // Coherent sums of re and im give AngleAVG; AngleMax is the phase of
                            // the strongest bin.
                            reMax += re;
                            imMax += im;

                            SumPower += P;
                            SumCount += 1;

                            if (SumCount == 1)
                            {
                                MinPower = P;
                                MaxPower = P;
                                MaxPos = i;
                            }

                            if (MinPower > P)
                                MinPower = P;

                            if (MaxPower < P)
                            {
                                MaxPower = P;
                                MaxPos = i;
                                AngleMax = 360 * Math.Atan2(im, re) / (2 * Math.PI);
                            }
                        }
                    }                    
                }

                 // Bins holds the number of bins counted, while SumCount and MarkersCount are 1,
                 // as for one sample. precisionInfo stays null, and for power data both angles are
                 // 0.
                 return new ViewSample
                    {
                        BinWidth = fftResult.BinWidth,
                        Frequency = marker.CenterF,
                        MaxFrequency = MaxPos* fftResult.BinWidth,
                        MaxPos=MaxPos,                        
                        Bins = SumCount,
                        MaxPower = MaxPower,
                        MinPower = MinPower,
                        SumPower = SumPower,
                        XPos = noFilterPos,                        
                        AngleMax = AngleMax,                    
                        AngleAVG = 360 * Math.Atan2(imMax, reMax) / (2 * Math.PI),
                        precisionInfo=precisionInfo,
                        ENBW = fftResult.Compensation.Noise,
                        MarkersCount=1,
                        SumCount=1
                    };
                
            }
        }

        /// <summary>
        /// One analysed frame, or the sum of several: pixel samples in Span, carrier and product
        /// markers in Harmonics, user markers in Markers, plus the raw arrays and a settings
        /// snapshot. Spans built from a null FFT result, or with XCache shorter than the data, keep
        /// Span null.
        /// </summary>
        public class ViewSpan
        {

            /// <summary>
            /// Number of frames merged; Sum adds these up.
            /// </summary>
            public int AveragesCount = 1;
           
            public double SignalPower;
            public double[] Power;
            public double[] Re;
            public double[] Im;
            
            /// <summary>
            /// Bin index the trace starts at: the strongest bin in phase noise mode, 0 otherwise.
            /// </summary>
            public int FFTFreqOffset;
            public int FFTLenght;
            public double Fs;
            /// <summary>
            /// Default for spans not built from an FFT result; the main constructor replaces it
            /// with a clone.
            /// </summary>
            public MeasurementSettings Settings = new MeasurementSettings();

            public ViewSample[] Span;
            public Dictionary<string, Marker> Harmonics;
            public Dictionary<string, Marker> Markers;
            public Dictionary<string, Marker> Spurs;

            public ViewSpan()
            {
            }

            /// <summary>
            /// Mean of squared values over [pos - bw/2, pos + bw/2) clipped to the array: pos 10
            /// and bw 4 average indices 8 to 11. A bw below 2 makes the window empty and the result
            /// 0/0, which is NaN.
            /// </summary>
            public double Decimate(double[] data, int pos, int bw)
            {
                double sum = 0;
                int start = Math.Max(0, pos - bw / 2);
                int stop = Math.Min(pos + bw / 2, data.Length);
                for (int i = start; i < stop; i++)
                    sum += data[i] * data[i];

                return sum / (stop - start);
            }

            /// <summary>
            /// Every pairing of A with B, keeping the sums whose combined order is within MaxOrder.
            /// </summary>
            public List<IMDFreq> IMD_AddFrequencies(List<IMDFreq> A, List<IMDFreq> B, int MaxOrder)
            {

                List<IMDFreq> Result = new List<IMDFreq>();
                foreach (var a in A)
                   foreach (var b in B)
                    {
                        var sum = a.Add(b, MaxOrder);
                        if (sum != null)
                            Result.Add(sum);
                    }
                return Result;
            }

            /// <summary>
            /// A spectral line, or a band when RangeMode is set, labelled by intermodulation order
            /// and by how many carrier terms were combined into it.
            /// </summary>
            public class IMDFreq
            {
                public double Frequency;
                public int Order;
                public int CarriersCount = 1;
                public double StartFrequency, StopFrequency;
                public bool RangeMode;

                /// <summary>
                /// Range bands are labelled by their midpoint, with more decimals below 1 Hz and
                /// below 0.1 Hz; the band 10 to 100 Hz reads 55Hz.
                /// </summary>
                public string Description
                {
                    get
                    {
                        if (RangeMode)
                        {
                            if ((this.StartFrequency + this.StopFrequency) / 2 < 0.1) return string.Format("{0:F2}Hz", (this.StartFrequency + this.StopFrequency) / 2);
                            if ((this.StartFrequency + this.StopFrequency) / 2 < 1) return string.Format("{0:F1}Hz", (this.StartFrequency + this.StopFrequency) / 2);                            
                            return string.Format("{0:F0}Hz", (this.StartFrequency + this.StopFrequency) / 2);
                        }
                        return string.Format("{0:F0}Hz", this.Frequency);
                    }
                }

                /// <summary>
                /// Combines two terms: orders add by absolute value and frequencies add. 2·f1
                /// (order 2) plus -f2 (order -1) gives 2f1 - f2 with order 3 and two carriers; a
                /// pair over MaxOrder gives null.
                /// </summary>
                public IMDFreq Add(IMDFreq B, int MaxOrder)
                {
                    if (B == null) return null;
                    var order = Math.Abs(this.Order) + Math.Abs(B.Order);
                    if (order <= MaxOrder)
                        return new IMDFreq() { Frequency = this.Frequency + B.Frequency, Order = order, CarriersCount = this.CarriersCount + B.CarriersCount };
                    return null;
                }

                /// <summary>
                /// Range bands keep their edges; single lines get a band bw wide around the
                /// frequency.
                /// </summary>
                public Marker ToMarker(string name,Marker.MarkerCategory category,double bw)
                {
                    if(this.RangeMode)
                    {                       
                        return Marker.Span(category,name, this.Description, this.StartFrequency, this.StopFrequency);
                    }
                    else
                    {
                        return Marker.Center(category, name, this.Description, this.Frequency, bw);                       
                    }
                }

            }

            /// <summary>
            /// Seven decade bands from 0.01 Hz to 100 kHz with Order 0 to 6. The band crossing
            /// StopF is cut there and bands ending above it are dropped, so with StopF 24000 the
            /// top band becomes 10000 to 24000. A band must also start above StartF.
            /// </summary>
            public List<IMDFreq> GetNoiseFrequencies(double StartF, double StopF)
            {
                var N = new double[] { 0.01, 0.1, 1, 10, 100, 1000, 10000, 100000 };
                List<IMDFreq> Result = new List<IMDFreq>();
                
                double DCAmplitude = 0;
                
                for (int i = 0; i < N.Length - 1; i++)
                    Result.Add(new IMDFreq() { RangeMode=true, CarriersCount = 1, StartFrequency = DCAmplitude + N[i], StopFrequency = DCAmplitude + N[i + 1], Frequency = DCAmplitude + N[i], Order = i });
               

                foreach (var a in Result)                
                    if (a.StartFrequency < StopF && a.StopFrequency > StopF)
                        a.StopFrequency = StopF;

                return Result.Where(a => a.StartFrequency > StartF && a.StopFrequency <= StopF).ToList();
            }

            /// <summary>
            /// Bands at decade offsets from 0.01 Hz to 100 kHz above the first carrier, each ±5% of
            /// its offset: with a carrier at 1000 Hz, offset 10 covers 1009.5 to 1010.5 Hz. StopF
            /// is handled as in GetNoiseFrequencies; no carriers gives an empty list.
            /// </summary>
            public List<IMDFreq> GetPhaseNoiseFrequencies(List<double> Carriers, double StartF, double StopF)
            {
                if (Carriers.Count == 0) return new List<IMDFreq>();
                var F = Carriers.First();
                var N = new double[] { 0.01, 0.1, 1, 10, 100, 1000, 10000, 100000 };
                List<IMDFreq> Result = new List<IMDFreq>();              
                for (int i = 0; i < N.Length - 1; i++)
                    Result.Add(new IMDFreq() { RangeMode = true, CarriersCount = 1, StartFrequency = F + N[i] * 0.95, StopFrequency = F + N[i] * 1.05, Frequency = F + N[i], Order = i });


                foreach (var a in Result)                    
                    if (a.StartFrequency < StopF && a.StopFrequency > StopF)
                        a.StopFrequency = StopF;                

                return Result.Where(a => a.StartFrequency > StartF && a.StopFrequency <= StopF).ToList();
            }

            /// <summary>
            /// Harmonic n of the first carrier for each checked order n, kept only if strictly
            /// inside the range: a 1000 Hz carrier with orders 2 to 9 gives 2000 to 9000 Hz.
            /// </summary>
            public List<IMDFreq> GetTHDFrequencies(List<double> Carriers, int MaxOrder, double StartF, double StopF,List<int> Products)
            {
                if (Carriers.Count == 0) return new List<IMDFreq>();

                var Carrier = Carriers.First();
                return Products.Where(a=>Carrier * a <StopF && Carrier * a > StartF).Select(a => new IMDFreq() {CarriersCount=1, Frequency = Carrier * a, Order = a }).ToList();
            }

            /// <summary>
            /// Each carrier gets multiples from -MaxOrder to MaxOrder, including 0, and the lists
            /// are combined across carriers, so each result has one term per carrier; terms with
            /// order 0 let single-carrier harmonics appear too. With 1000 and 1100 Hz: f2 - f1 =
            /// 100 (order 2), 2f1 - f2 = 900 (order 3), f1 + f2 = 2100 (order 2). Results are
            /// filtered by order, range and checked products, then sorted by frequency.
            /// </summary>
            public List<IMDFreq> GetIMDFrequencies(List<double> Carriers, int MaxOrder, double StartF, double StopF, List<int> Products)
            {
                if (Carriers.Count == 0) return new List<IMDFreq>();
                var gen = Carriers.ToArray();
                int[] order = Enumerable.Range(-(MaxOrder), 2 * MaxOrder + 1).ToArray();
                var carriersVariations = Enumerable.Range(0, gen.Length).Select(a => new List<IMDFreq>()).ToArray();
                for (int i = 0; i < gen.Length; i++)
                    for (int j = 0; j < order.Length; j++)
                        carriersVariations[i].Add(new IMDFreq() { Frequency = gen[i] * order[j], Order = order[j] });

                var carriersVariationSum = carriersVariations[0];
                for (int i = 1; i < gen.Length; i++)
                    carriersVariationSum = IMD_AddFrequencies(carriersVariationSum, carriersVariations[i], MaxOrder);

                int CarriersCount = gen.Length;
                var Result = new List<IMDFreq>();

                foreach (var item in carriersVariationSum)
                    if (item.CarriersCount == CarriersCount && item.Order > 1 && item.Order <= MaxOrder && item.Frequency > StartF && item.Frequency < StopF && Products.Contains(item.Order))
                        Result.Add(item);

                return Result.OrderBy(a => a.Frequency).ToList();
            }

            /// <summary>
            /// Builds one frame from an FFT result: snapshots the settings, walks the bins through
            /// a Slider to fill Span, collects carrier candidates, builds Harmonics through
            /// FindIMDTHD and integrates the caller's markers. XCache maps each bin, counted from
            /// the start offset, to a pixel.
            /// </summary>
            public ViewSpan(FFT.FFTResult fftResult, int PixelGroup, int[] XCache,  int maxWidth, Dictionary<string, Marker> markers, int BW, MeasurementSettings settings)
            {


                if (fftResult == null)
                {
                    return;
                }
                this.Settings = settings.Clone();

                // Raw arrays are kept as given; Display moves them onto the shown span.
                if (fftResult.ResultType == FFT.ResultType.Power)
                    this.Power = fftResult.Power;
                else
                {
                    
                    this.Re = fftResult.RE;
                    this.Im = fftResult.IM;
                }

                double[] data = fftResult.ResultType == FFT.ResultType.Complex ? fftResult.RE : fftResult.Power;
                double[] data_im = fftResult.ResultType == FFT.ResultType.Complex ? fftResult.IM : null;
                this.SignalPower = fftResult.SignalPower;
                this.FFTLenght = fftResult.FFTLength;
                this.Fs = fftResult.Fs;           
                int offset = 0;

                // Phase noise: the strongest bin becomes the trace start, so the first pixel shows
                // the carrier and the trace shows offsets from it. Ties keep the first bin; if no
                // value exceeds 0 the offset stays 0.
                if (Settings.AnalyzerMode.Value == SignalAnalyzerMode.PhaseNoise)
                {
                    double prev = 0;
                    double current = 0;
                    for (int i = 0; i < data.Length; i++)
                    {
                        if (fftResult.ResultType == FFT.ResultType.Complex)
                            current = data[i] * data[i] + data_im[i] * data_im[i];
                        else
                            current = data[i];

                        if (current > prev)
                        {
                            prev = current;
                            offset = i;
                        }
                    }

                    this.FFTFreqOffset = offset;
                }

                Slider slider = new Slider(PixelGroup, BW, offset, fftResult.Compensation.Noise);
                List<ViewSample> viewSpanList = new List<ViewSample>(maxWidth/PixelGroup+50);
                int FFTLen = data.Length;
                double BinWidth = fftResult.BinWidth;

                double threshold = Settings.CarrierThreshold;
                // A pixel map shorter than the data returns before Span and the markers are set.
                if (XCache.Length < FFTLen)
                    return;

                var DetectCarriers = new Dictionary<int, double>(100);
                // Carrier candidates are collected in every mode except Noise and Off.
                bool detect = (Settings.AnalyzerMode.Value != SignalAnalyzerMode.Noise && Settings.AnalyzerMode.Value!= SignalAnalyzerMode.Off);
                // One step past the last bin closes the last group.
                for (int i = offset; i <= FFTLen; i++)
                {
                    // XCache is indexed from the offset bin; the extra step past the last bin uses
                    // maxWidth and calls Close.
                    var actual_x = i < FFTLen ? XCache[i - offset] : maxWidth;

                    // Pixels are held between -1 and maxWidth.
                    if (actual_x < -1)
                        actual_x = -1;

                    if (actual_x > maxWidth)
                        actual_x = maxWidth;

                    // True when a group has just closed; Sample then describes that group.
                    if (i < FFTLen ? slider.Slide(actual_x, data, data_im, i) : slider.Close())
                    {
                        var sample = slider.Sample;
                        sample.BinWidth = BinWidth;
                        // i is the bin that opened the next group, or FFTLen at close, so this is
                        // the frequency just after the closed group's last bin, measured from the
                        // offset.
                        sample.Frequency = BinWidth * (i - offset);
                        // Groups whose peak passes CarrierThreshold become candidates keyed by
                        // peak bin; each bin belongs to one group only, so keys do not repeat.
                        if (sample.MaxPos > -1 && detect)                                                                                 
                            if (sample.MaxDB > threshold) DetectCarriers.Add(sample.MaxPos, sample.MaxDB);                                                                     
                                        
                        viewSpanList.Add(sample);
                    }
                }

               

                var bw = Settings.BW_MeasurementMarker;             

                // Carrier and product markers, integrated with their own bin set, separate from
                // the user markers below.
                this.Harmonics = FindIMDTHD(fftResult, XCache, DetectCarriers, bw);

                this.Markers = new Dictionary<string, Marker>();

                // One set for all user markers, so overlapping user bands do not sum the same
                // bins; results with Bins 0 or the -100 sentinel are left out.
                var AntyDoubleCount = new HashSet<int>();
                foreach (var mrk in markers.Keys)
                {
                    var mrkRes = Slider.Integrate(fftResult, markers[mrk],  XCache, AntyDoubleCount);
                    
                    if (mrkRes.Bins > 0)
                    {
                        var mkr = markers[mrk];
                        mkr.Data = mrkRes;
                        this.Markers.Add(mrk, mkr);
                    }
                }

                this.Span = viewSpanList.ToArray();

            }

            /// <summary>
            /// Chooses carriers from the candidates and places markers: carriers C1, C2 and so on,
            /// then product bands named H plus the order, by mode. Noise mode needs no carriers;
            /// Off gives nothing. With more than three carriers only the carrier markers are
            /// returned.
            /// </summary>
            Dictionary<string, Marker> FindIMDTHD(FFT.FFTResult fftResult, int[] XCache, Dictionary<int, double> PotentialCarrierList, double MarkerWidth)
            {
                var AnalyzerMode = Settings.AnalyzerMode.Value;

                var result = new Dictionary<string, Marker>();

                if (PotentialCarrierList.Count() == 0&& AnalyzerMode!= SignalAnalyzerMode.Noise)
                    return result;

                if (AnalyzerMode == SignalAnalyzerMode.Off)
                    return result;

                var BinWidth = fftResult.BinWidth;

                // Checked orders from the settings; IDs are parsed as integers.
                var Order = new List<int>();
                if (AnalyzerMode == SignalAnalyzerMode.IMD)                
                    Order = Settings.IMD_Products.Where(a => a.Checked).Select(a => int.Parse(a.ID)).ToList();
                

                if (AnalyzerMode == SignalAnalyzerMode.THD)                
                    Order = Settings.THD_Products.Where(a => a.Checked).Select(a => int.Parse(a.ID)).ToList();

                // Carriers accepted: IMD 2, MultiTone 100, Noise 0, THD and phase noise 1.
                int MaxCarriers = 0;
                if (AnalyzerMode == SignalAnalyzerMode.IMD)
                    MaxCarriers = 2;
                else
                {
                    if (AnalyzerMode == SignalAnalyzerMode.MultiTone)
                        MaxCarriers = 100;
                    else
                    {
                        if (AnalyzerMode == SignalAnalyzerMode.Noise)
                            MaxCarriers = 0;
                        else
                            MaxCarriers = 1;
                    }
                }

                // Half the marker width is the minimum spacing between carriers.
                var CarriersFreq = GetCarriers(PotentialCarrierList, BinWidth, MarkerWidth / 2, MaxCarriers, Settings.BW_MeasurementStart, Settings.BW_MeasurementStop);


                                               
                // Shared by carriers and products, so a product band overlapping a carrier band
                // leaves out the carrier's summed bins.
                var AntyDoubleCount = new HashSet<int>();
                for (int i = 0; i < CarriersFreq.Count; i++)
                {
                    var marker = Marker.Center(Marker.MarkerCategory.Carrier, "C" + (i + 1), CarriersFreq[i].ToString(), CarriersFreq[i], MarkerWidth);
                    var markerData = Slider.Integrate(fftResult, marker, XCache, AntyDoubleCount);

                    // Phase noise reports the carrier at offset 0, drawn at the first pixel.
                    if (AnalyzerMode == SignalAnalyzerMode.PhaseNoise)                    
                    {
                        markerData.Frequency = markerData.Frequency - CarriersFreq[0];                    
                        markerData.XPos = XCache[0];
                    }

                    if (markerData.Bins > 0)
                    {
                        marker.Data = markerData;
                        result.Add(marker.Name, marker);
                    }

                }              

                if (CarriersFreq.Count > 3)
                    return result;

                // MultiTone with three or fewer carriers matches none of these modes and so gets
                // carrier markers only.
                List<IMDFreq> frequences = new List<IMDFreq>();
                if (AnalyzerMode == SignalAnalyzerMode.IMD)
                    frequences = GetIMDFrequencies(CarriersFreq, 6, 0, fftResult.Fs / 2, Order);

                if (AnalyzerMode == SignalAnalyzerMode.THD)
                    frequences = GetTHDFrequencies(CarriersFreq, 10, 0, fftResult.Fs / 2, Order);

                if (AnalyzerMode == SignalAnalyzerMode.PhaseNoise)
                    frequences = GetPhaseNoiseFrequencies(CarriersFreq, 0, fftResult.Fs / 2);

                if (AnalyzerMode == SignalAnalyzerMode.Noise)
                    frequences = GetNoiseFrequencies(0, fftResult.Fs / 2);

                // Phase noise bands get a fresh set, so their bins may overlap the carrier's.
                if (AnalyzerMode == SignalAnalyzerMode.PhaseNoise)
                    AntyDoubleCount = new HashSet<int>();

                foreach (var Freq in frequences)
                {
                    var marker = Freq.ToMarker("H" + Freq.Order, Marker.MarkerCategory.Harmonics, MarkerWidth);                    
                    var frequenceData = Slider.Integrate(fftResult, marker, XCache, AntyDoubleCount);                    

                    // Bands are shifted back to offsets from the carrier and the label is rebuilt
                    // from the shifted edges: the band 1009.5 to 1010.5 Hz around a 1000 Hz
                    // carrier becomes 9.5 to 10.5 and reads 10Hz.
                    if (AnalyzerMode == SignalAnalyzerMode.PhaseNoise)
                    {
                        frequenceData.Frequency -= CarriersFreq[0];
                        frequenceData.MaxFrequency -= CarriersFreq[0];

                        Freq.StartFrequency -= CarriersFreq[0];
                        Freq.StopFrequency -= CarriersFreq[0];
                        marker.Frequency = Freq.Description;
                        marker.CenterF -= CarriersFreq[0];
                        marker.StartF -= CarriersFreq[0];
                        marker.StopF -= CarriersFreq[0];
                        // The trace shows each bin at the pixel of its offset from the carrier, and so
                        // does the marker.
                        frequenceData.XPos = XCache[(int)(marker.CenterF / BinWidth)];
                    }



                    if (frequenceData.Bins > 0)
                    {
                        // IMD can yield several products of one order, so names get a running
                        // suffix: two order-3 products become H3_0 and H3_1.
                        if (AnalyzerMode == SignalAnalyzerMode.IMD)
                            marker.Name = marker.Name+"_"+ result.Keys.Select(a => a).Where(a => a.StartsWith(marker.Name)).Count();
                        
                        marker.Data = frequenceData;
                            result.Add(marker.Name, marker); 
                    }
                }                

                return result;
            }

            /// <summary>
            /// Greedy pick of strong, well-separated peaks: candidates inside (startF, stopF) are
            /// ranked by level, the top 100 examined, and each accepted only if at least dist bins
            /// from every accepted one. The MaxCount strongest survivors are returned in Hz, sorted
            /// by frequency. With 10 Hz bins and MaxDistance 50 (5 bins), peaks at bins 100, 103
            /// and 150 in falling level yield 1000 and 1500 Hz.
            /// </summary>
            private static List<double> GetCarriers(Dictionary<int, double> MaxPosList, double BinWidth, double MaxDistance, int MaxCount, double startF, double stopF)
            {
                var desc = MaxPosList.OrderByDescending(a => a.Value).Where(a => a.Key * BinWidth > startF && a.Key * BinWidth < stopF).Take(100).Select(a => a).ToList();
                int dist = (int)(MaxDistance / BinWidth);
                var ANFrangUsed = new List<int>();
                var AntyDoubleCount = new List<KeyValuePair<int, double>>();
                for (int i = 0; i < desc.Count; i++)
                {
                    bool dup = false;
                    int b = desc[i].Key;
                    foreach (var a in ANFrangUsed)
                    {
                        if (Math.Abs(a - b) < dist)
                        {
                            dup = true;
                            break;
                        }
                    }
                    if (dup) continue;
                    ANFrangUsed.Add(b);
                    AntyDoubleCount.Add(desc[i]);
                }

                var res = new List<double>();
                foreach (var item in AntyDoubleCount.Take(MaxCount).OrderBy(a => a.Key))
                    res.Add(item.Key * BinWidth);

                return res;
            }

            /// <summary>
            /// Adds B's counts into A in place; a null dictionary leaves A unchanged.
            /// </summary>
            public static void SumDict(Dictionary<int,int> A, Dictionary<int, int> B)
            {
                if (A == null || B == null) return;
                foreach (var b in B)
                {
                    if (A.ContainsKey(b.Key))
                        A[b.Key] = A[b.Key] + B[b.Key];
                    else
                        A[b.Key] = B[b.Key];
                }
            }
            
            /// <summary>
            /// Element-wise sum of per-pixel samples over frames: the first array is copied (the
            /// samples are structs), then each later one is added into it. Bins, SumPower and
            /// SumVoltage add, extremes combine, BinWidth and ENBW follow the latest, and other
            /// fields come from the first frame. Later arrays must be at least as long as the
            /// first; an empty sequence returns null.
            /// </summary>
            public static ViewSample[] SumSpans(IEnumerable<ViewSample[]> spans)
            {
                ViewSample[] result = null;
                int Length = 0;

                foreach (ViewSample[] item in spans)
                {
                    if (result == null)
                    {
                        result = item.Select(a => a).ToArray();
                        Length = result.Length;

                        continue;
                    }

                    for (int i = 0; i < Length; i++)
                    {
                        result[i].BinWidth = item[i].BinWidth;

                        result[i].Bins = result[i].Bins + item[i].Bins;
                        result[i].SumPower = result[i].SumPower + item[i].SumPower;
                        result[i].SumVoltage = result[i].SumVoltage + item[i].SumVoltage;
                        result[i].ENBW = item[i].ENBW;

                        if (result[i].MinPower > item[i].MinPower)
                            result[i].MinPower = item[i].MinPower;

                        if (result[i].MaxPower < item[i].MaxPower)
                            result[i].MaxPower = item[i].MaxPower;
                    }
                }

                return result;
            }
            /// <summary>
            /// Merges markers by name over frames with SumAvg, storing each changed struct back; a
            /// name missing from some frames is summed over the frames that have it.
            /// </summary>
            public static Dictionary<string, Marker> AvgMarkers(IEnumerable<Dictionary<string, Marker>> markers)
            {

                var result = new Dictionary<string, Marker>();
                foreach (var dict in markers)
                {
                    foreach (var key in dict.Keys)
                    {
                        if (!result.ContainsKey(key))
                            result.Add(key, dict[key]);
                        else
                        {
                            var val = result[key];
                            val.SumAvg(dict[key]);
                            result[key] = val;
                        }
                    }
                }

                return result;
            }

            /// <summary>
            /// Combines frames into one new span: samples and markers summed, AveragesCount and
            /// SignalPower added, Fs, offset and settings from the last frame. Raw arrays and
            /// FFTLenght are not set. It needs at least one span, since Last throws on an empty
            /// sequence, and it enumerates spans several times.
            /// </summary>
            public static ViewSpan Sum(IEnumerable<ViewSpan> spans)
            {

                var harmonics = spans.Select(a => a.Harmonics);
                var csp = spans.Select(a => a.Span);
                var markers = spans.Select(a => a.Markers);
                var settings = spans.Last().Settings;

                return new ViewSpan()
                {
                    FFTFreqOffset=spans.Last().FFTFreqOffset,
                    Fs = spans.Last().Fs,
                    AveragesCount = spans.Sum(a => a.AveragesCount),                    
                    SignalPower = spans.Sum(a => a.SignalPower),
                    Span = SumSpans(csp),
                    Harmonics = AvgMarkers(harmonics),
                    Markers = AvgMarkers(markers),
                    Settings=settings
                };

            }

            /// <summary>
            /// For each interior index, adds twice the mean absolute gap between data and dataClean
            /// over ±width neighbours; spur indices add 0 but still count. A window of gaps 1, 1
            /// and 1 lifts the point by 2. The first and last outputs stay 0.
            /// </summary>
            public static double[] FilterShiftToMax(double[] data, double[] dataClean, int width, HashSet<int> spursFilter)
            {
                //n = const, bin으로 입력

                double[] returnData = new double[data.Length]; //데이타 재할당
                int count = width;
                for (int i = 1; i < data.Length - 1; i++)
                {
                    double sum = 0; //데이타 합 초기화
                    int num = 0; //count초기화
                    for (int j = Math.Max(i - count, 1); j <= Math.Min(data.Length - 1, i + count); j++)
                    {
                        if (!spursFilter.Contains(j))
                        {
                            sum += Math.Abs(data[j] - dataClean[j]);
                        }
                        else
                        {
                            sum += 0;
                        }
                        num++;
                    }
                    returnData[i] = data[i] + 2*sum / num;
                }
                return returnData;
            }

            /// <summary>
            /// Moving average over ±width pixels of data from index 1 on, for every output. Pixels
            /// already in spursFilter are replaced by the previous output minus prevThreshold, so
            /// spurs do not lift the floor.
            /// </summary>
            public static double[] Filter(double[] data, int width, HashSet<int> spursFilter,double threshold,double prevThreshold, bool SpursFinder)
            {
                //n = const, bin으로 입력

                double[] returnData = new double[data.Length]; //데이타 재할당
                int count = width;
                // Running value for spur substitution, seeded from index 1 because index 0 is
                // never part of a window.
                double prev = data[1];

                for (int i = 0; i < data.Length; i++)
                {
                    double sum = 0; //데이타 합 초기화
                    double current=0;

                    int num = 0; //count초기화
                    for (int j = Math.Max(i - count, 1); j <= Math.Min(data.Length - 1, i + count); j++)
                    {
                        if (!spursFilter.Contains(j))
                        {
                            sum += data[j];
                            current += data[j];
                        }
                        else
                        {
                            sum += (prev - prevThreshold);
                            current += prev;
                        }

                        num++;
                    }

                    returnData[i] = sum / num;
                    // prev becomes this output with spurs counted at prev rather than lowered by
                    // prevThreshold, and feeds the next index.
                    prev = current / num;
                }

                // Marks pixels standing more than threshold above the smoothed curve; the set
                // keeps growing over successive calls.
                if (SpursFinder)
                    for (int i = 1; i < data.Length; i++)
                    {
                        if (data[i] > returnData[i] + threshold)
                        {
                            spursFilter.Add(i);
                        }
                    }

                return returnData;
            }


            /// <summary>
            /// Estimates a per-pixel noise floor from peak levels in dB; spans with fewer than 100
            /// pixels are left unchanged. Three smoothing passes of widths 28, 12 and 16 share one
            /// spur set: the first two mark pixels more than 2·threshold above the curve, the last
            /// more than threshold, and spur pixels are replaced while averaging. With threshold 3
            /// the first pass marks pixels over 6 dB above the ±28-pixel average.
            /// </summary>
            public static void CalcNoiseFloor(ref ViewSpan span, double threshold)
            {
                if (span == null)
                    return;


                double thresholdFilter = threshold;
                bool use10Log=true;

               var spurs= new HashSet<int>();

                double[] d = span.Span.Select(a => a.MaxDB).ToArray();
                if (d.Length < 100) return;
                // Each pass restarts from the raw levels; only the spur set carries forward, and
                // the last pass's curve is the floor.
                double[] f = Filter(d, 28,spurs,2 * thresholdFilter,0, true);
                f = Filter(d, 12, spurs,2 * thresholdFilter,2*thresholdFilter, true);
                f = Filter(d, 16, spurs, thresholdFilter, thresholdFilter,true);

                double[] n = null;
                if(!use10Log)
                    n = Filter(span.Span.Select(a => a.MaxPower).ToArray(), 16, spurs, thresholdFilter,0, true);


                for (int i = 0; i <d.Length; i++)
                {
                    // Each pixel is labelled Spurs or Noise.
                    if (spurs.Contains(i)) span.Span[i].Category = Marker.MarkerCategory.Spurs;
                    else span.Span[i].Category = Marker.MarkerCategory.Noise;

                    if(use10Log)
                            span.Span[i].NoiseFloorMaxDB = f[i];
                    else
                        span.Span[i].NoiseFloorMaxDB = 10 * Math.Log10(n[i]); 
                }

                // Each carrier or product marker takes the floor of the first pixel whose
                // Frequency reaches its own; Data is a struct field, so the marker is copied,
                // changed and stored back. A marker above every pixel keeps its value.
                foreach (var key in span.Harmonics.Keys.ToArray())
                {
                   
                    var posF = span.Harmonics[key].Data.Frequency;
                    for (int i=0;i<d.Length;i++)
                    {                       
                        if (span.Span[i].Frequency>=posF)
                        {
                            var har = span.Harmonics[key];                           
                            if (use10Log)
                                har.Data.NoiseFloorMaxDB = f[i];
                            else
                                har.Data.NoiseFloorMaxDB = 10 * Math.Log10(n[i]);
                            span.Harmonics[key] = har;
                            break;
                        }                        
                    }                    
                }

                // Same lookup for the user markers.
                foreach (var key in span.Markers.Keys.ToArray())
                {
                    var posF = span.Markers[key].Data.Frequency;
                    for (int i = 0; i < d.Length; i++)
                    {
                        if (span.Span[i].Frequency >= posF)
                        {
                            var har = span.Markers[key];
                            if (use10Log)
                                har.Data.NoiseFloorMaxDB = f[i];
                            else
                                har.Data.NoiseFloorMaxDB = 10 * Math.Log10(n[i]);
                            span.Markers[key] = har;
                            break;
                        }
                    }
                }
            }

            /// <summary>
            /// Fills the noise floor and categories of span in place and returns null; results are
            /// read from span.
            /// </summary>
            public static Dictionary<string, Marker> FindSpurs(ViewSpan span, double threshold)
            {
             
              CalcNoiseFloor(ref span, threshold);
                
                return null;
            }

        }

        /// <summary>
        /// Histogram of values on a log scale, bucket (int)(log10(v)·VScale) truncated toward zero.
        /// With VScale 10, v 0.05 gives log10 -1.301, then -13.01 and bucket -13.
        /// </summary>
        public class VHistMaker
        {
            public Dictionary<int,int> VHist = new Dictionary<int, int>();
            public double VScale = 1;

            public void VHistInsert(double v)
            {
                int p = (int)(Math.Log10(v)*VScale);
                if(VHist.ContainsKey(p))
                {
                    int c = VHist[p];
                    VHist[p] = c + 1;
                }
                else
                {
                    VHist.Add(p, 1);
                }
            }
        }
        

    }

}
