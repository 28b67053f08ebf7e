/*
 * A WPF control that plots audio curves on a gridded chart and lets the user drag control points,
 * zoom by drawing a rectangle, and step the axis ranges from side strips. A full pass runs
 * Grapher, then GridCalc, then DefineAxis, which builds AxisType objects from Settings, ChartMode
 * and ChartSecondaryMode; their label strings become grid lines and labels, and the axes are kept
 * in Axis. SetLayer overloads store curves in Layers and flag HasChanges; Grapher draws each
 * flagged layer through its axes' Val2Point and then clears the flags. Mouse handlers convert
 * pixels back with Point2Val on DefaultX and DefaultY, update ControlPoints or Settings, and raise
 * OnChange or OnScaleChanged.
 */
namespace SOLRIZO.UI
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Numerics;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Documents;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Windows.Shapes;

    /// <summary>
    /// Interaction logic for AudioPlotter.xaml
    /// </summary>
    public partial class AudioPlotter : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Only an assignment through this CLR setter rebuilds ThemeSettings and repaints; a value
        /// written straight to ThemeProperty with SetValue, as XAML does, only changes the stored
        /// value, which EndInit later reads to build ThemeSettings.
        /// </summary>
        public APTheme Theme
        {
            get { return (APTheme)this.GetValue(ThemeProperty); }
            set
            {
                this.SetValue(ThemeProperty, value);
                // ThemeSettings has to be replaced before Redraw runs, because PutLabel and
                // GridDraw take their brushes from it.
                this.ThemeSettings = new APThemeSettings(value);
                this.Griddy.Background = this.ThemeSettings.Background;
                // Redraw calls Grapher without rebuilding the axes, so only the curves of layers
                // marked as changed are drawn again.
                this.Redraw();
            }
        }

        /// <summary>
        /// The registration has no change callback, so the setter above holds all the work done on
        /// a theme change.
        /// </summary>
        public static readonly DependencyProperty ThemeProperty =
            DependencyProperty.Register("Theme", typeof(APTheme), typeof(AudioPlotter), new PropertyMetadata(APTheme.Light));


        public enum APTheme
        {
            Light,
            Dark,
        }

        

        /// <summary>
        /// These kinds are the keys of the AxisStorage dictionaries and the values returned by
        /// sGraphLayer.XAxisKind and YAxisKind; Grapher draws a layer only when its X kind is
        /// present in Axis.X.
        /// </summary>
        public enum AxisKind
        {
            FrequencyLog = 1,
            Magnitude = 2,
            ImpulseMagnitude = 3,
            ImpulseLength = 4,
            Phase = 5,
            Impedande = 6,
            FrequencyLinear = 7
        }

        /// <summary>
        /// The member name spells the value, with an underscore marking a negative one, so m_5 is
        /// -5.
        /// </summary>
        public enum ImpulseStart
        {
            m10 = 10,
            m5 = 5,
            m1 = 1,
            m0 = 0,
            m_1 = -1,
            m_5 = -5,
            m_10 = -10
        }

        public enum ImpulseEnd
        {
            m10 = 10,
            m5 = 5,
            m1 = 1,
            m0 = 0,
            m_1 = -1,
            m_5 = -5,
            m_10 = -10
        }

        public enum ChartRenderMode
        {
            None,
            Frequency,
            Impedance,
            Impulse,
            Phase,
            FrequencyLinear,
            Dot,
            Gradient,
        }

        public enum GraphTypes
        {
            Magnitude = 0,
            Phase = 1,
            GroupDelay = 2,
            Impedance = 3,
            Impulse = 4,
            FFTAmplitude = 5,
            FFTAmplitudeFreqLinear = 6
        }

        /// <summary>
        /// The member name spells the value in dB, with an underscore for minus, so m_036 is -36.
        /// MagnitudeEnd holds the same set of numbers, so one sorted list of these values serves
        /// both ends in the range-strip handlers.
        /// </summary>
        public enum MagnitudeStart
        {
            m300 = 300, m200 = 200, m180 = 180, m160 = 160, m140 = 140, m120 = 120, m096 = 96, m084 = 84, m072 = 72,
            m060 = 60, m048 = 48, m036 = 36, m024 = 24, m012 = 12, m006 = 6, m003 = 3, m001 = 1, m000 = 0, m_001 = -1,
            m_003 = -3, m_006 = -6, m_012 = -12, m_024 = -24, m_036 = -36, m_048 = -48, m_060 = -60, m_072 = -72,
            m_084 = -84, m_096 = -96, m_120 = -120, m_140 = -140, m_160 = -160, m_180 = -180, m_200 = -200, m_300 = -300
        }

        public enum MagnitudeEnd
        {
            m300 = 300, m200 = 200, m180 = 180, m160 = 160, m140 = 140, m120 = 120, m096 = 096, m084 = 084, m072 = 072,
            m060 = 060, m048 = 048, m036 = 036, m024 = 024, m012 = 012, m006 = 006, m003 = 003, m001 = 001,
            m000 = 000,
            m_001 = -001,
            m_003 = -003,
            m_006 = -006,
            m_012 = -012, m_024 = -024, m_036 = -036, m_048 = -048, m_060 = -060, m_072 = -072, m_084 = -084, 
            m_096 = -096, m_120 = -120, m_140 = -140, m_160 = -160, m_180 = -180, m_200 = -200, m_300 = -300
        }

        /// <summary>
        /// In C# a leading zero is an ordinary decimal digit, so 030 is thirty. Most values are
        /// hertz, but f001 (-10) and f01 (-1) are codes that AxisFreqLog and AxisFreqLin read as
        /// 0.01 Hz and 0.1 Hz.
        /// </summary>
        public enum FreqStart
        {
            f001 = -10, f01 = -1, f1 = 1, f10 = 10, f20 = +20, f30 = 030, f40 = 040, f50 = 050, f60 = 060,
            f70 = 070, f80 = 080, f90 = 090, f100 = 100, f200 = 200, f300 = 300, f400 = 400, f500 = 500, f600 = 600,
            f700 = 700, f800 = 800, f900 = 900, f1k = 1000, f2k = 2000, f3k = 3000, f4k = 4000, f5k = 5000, f6k = 6000,
            f7k = 7000, f8k = 8000, f9k = 9000, f10k = 10000, f20k = 20000, f30k = 30000, f40k = 40000, f50k = 50000,
            f60k = 60000, f70k = 70000, f80k = 80000, f90k = 90000
        }

        /// <summary>
        /// Stop frequencies run from 100 Hz to 100 kHz, and each one is used directly as hertz by
        /// both frequency axes.
        /// </summary>
        public enum FreqStop
        {
            f100 = 100, f200 = 200, f300 = 300, f400 = 400, f500 = 500, f600 = 600, f700 = 700, f800 = 800,
            f900 = 900, f1k = 1000, f2k = 2000, f3k = 3000, f4k = 4000, f5k = 5000, f6k = 6000, f7k = 7000,
            f8k = 8000, f9k = 9000, f10k = 10000, f20k = 20000, f30k = 30000, f40k = 40000, f50k = 50000,
            f60k = 60000, f70k = 70000, f80k = 80000, f90k = 90000, f100k = 100000
        }

        /// <summary>
        /// Each value is a hundred times the number in the member name, so m001 is 1 and m1 is 100.
        /// </summary>
        public enum LengthStartStop
        {
            m0 = 0, m001 = 1, m002 = 2, m003 = 3, m005 = 5, m01 = 10, m02 = 20, m03 = 30, m05 = 50,
            m1 = 100, m2 = 200, m3 = 300, m5 = 500, m10 = 1000, m20 = 2000, m30 = 3000, m50 = 5000, m100 = 10000
        }

        /// <summary>
        /// DrawRect uses the style to choose the shaded area: Start covers the area left of the
        /// line, Stop the area right of it, and Bandwidth the span from f-bw/2 to f+bw/2.
        /// </summary>
        public enum RectStyle
        {
            Start = 1,
            Stop = 2,
            Bandwidth = 3,
        }

        /// <summary>
        /// The visible ranges, read by DefineAxis on every full redraw. The defaults give 20 Hz to
        /// 20 kHz and +6 dB down to -36 dB. Zoom, range-strip and wheel handlers overwrite these
        /// fields and then redraw.
        /// </summary>
        public class AudioPlotterSettings
        {
            public LengthStartStop StartImpulseLength = LengthStartStop.m0;
            public LengthStartStop StopImpulseLength = LengthStartStop.m1;
            public FreqStart StartFrequency = FreqStart.f20;
            public FreqStop StopFrequency = FreqStop.f20k;
            public MagnitudeStart StartMagnitude = MagnitudeStart.m006;
            public MagnitudeEnd EndMagnitude = MagnitudeEnd.m_036;
            public ImpulseStart StartMagnitudeImpulse = ImpulseStart.m1;
            public ImpulseEnd EndMagnitudeImpulse = ImpulseEnd.m_1;
        }

        /// <summary>
        /// DefineAxis adds an X axis only for Frequency, Dot, FrequencyLinear, Gradient, Impedance
        /// and Impulse, so the mode must be one of these for it to find a default X axis.
        /// </summary>
        public ChartRenderMode ChartMode = ChartRenderMode.Frequency;

        /// <summary>
        /// Curves to draw; SetLayer updates an existing entry with the same Name rather than adding
        /// a second one.
        /// </summary>
        public List<sGraphLayer> Layers = new List<sGraphLayer>();
        public SignalAnalyzer.ScaleInfoData ScaleInfo { get; set; } = new SignalAnalyzer.ScaleInfoData();

        double tmpw = -1;
        double tmph = -1;
        /// <summary>
        /// Where the button went down on RangeX or RangeY; UpdateMove measures drag distance from
        /// it.
        /// </summary>
        private Point startPoint = new Point(0, 0);

        /// <summary>
        /// The sorted integer values of the enum a range strip is stepping through; EnumPos indexes
        /// the current value in it.
        /// </summary>
        List<int> EnumArray = new List<int>();

        /// <summary>
        /// One grid line in control coordinates with the offsets already added; IsMain picks which
        /// GridDraw path and brush it goes to.
        /// </summary>
        public class AxisLine 
        {
            public double X1 { get; set; }
            public double Y1 { get; set; }
            public double X2{ get; set; }
            public double Y2 { get; set; }
            public bool IsMain { get; set; }
        }

        /// <summary>
        /// Width is passed to PutLabel as the TextBlock width; any Align other than "Left" gives
        /// right-aligned text.
        /// </summary>
        public class AxisLabel { 
            public double X { get; set; }
            public double Y { get; set; }
            public string Text { get; set; }
            public string Align { get; set; } = "Left";
            public double Width { get; set; } = 24;
        }


        /// <summary>
        /// The field initialisers are the Light theme; Dark replaces all four brushes, including a
        /// fully transparent background instead of a white one at alpha 90.
        /// </summary>
        public class APThemeSettings
        {
            public Brush GridMajor = Brushes.Gray;
            public Brush GridMinor = Brushes.LightGray;
            public Brush AxisLabel = Brushes.Black;
            public Brush Background = new SolidColorBrush(Color.FromArgb(90, 255, 255, 255));
            public APThemeSettings(APTheme theme)
            {
                if (theme == APTheme.Dark)
                {
                    GridMajor = new SolidColorBrush(Color.FromArgb(70, 255, 255, 255));
                    GridMinor = new SolidColorBrush(Color.FromArgb(40, 255, 255, 255));
                    AxisLabel = Brushes.White;
                    Background = new SolidColorBrush(Color.FromArgb(0, 255, 255, 255));

                }
            }
        }

        /// <summary>
        /// The axes from the last full redraw. Until the first one, DefaultX and DefaultY are null,
        /// which AddControlPoints checks before positioning anything.
        /// </summary>
        public AxisStorage Axis = new AxisStorage();

       


        /// <summary>
        /// GridCalc treats the first Y entry as the left axis with grid lines and later ones as
        /// right-hand axes, and DefineAxis takes the first entries as defaults; DefineAxis adds
        /// primary axes before secondary ones.
        /// </summary>
        public class AxisStorage
        {
            
            /// <summary>
            /// Primary axes used for every pixel-to-value conversion of control points, selections
            /// and double-clicks.
            /// </summary>
            public AxisType DefaultX;
            public AxisType DefaultY;
            public Dictionary<AxisKind, AxisType> X = new Dictionary<AxisKind, AxisType>();
            public Dictionary<AxisKind, AxisType> Y = new Dictionary<AxisKind, AxisType>();
        }

        /// <summary>
        /// Lines and labels from every axis are gathered into one ChartInfo by GridCalc;
        /// axisStorage carries the axes back so Grapher can store them in Axis.
        /// </summary>
        public class ChartInfo
        {
            public void Append(ChartInfo info)
            {
                Lines.AddRange(info.Lines);
                Labels.AddRange(info.Labels);
            }
            public List<AxisLine> Lines { get; set; } = new List<AxisLine>();
            public List<AxisLabel> Labels { get; set; } = new List<AxisLabel>();
            public AxisStorage axisStorage = new AxisStorage();
        }

        /// <summary>
        /// Data behind one ControlPointControl, kept in ControlPoints under the same name; F and dB
        /// are placed through DefaultX and DefaultY, and Q sets the shaded band width for markers.
        /// </summary>
        public class ControlPoint
        {
            public ControlPointControl.CPType Style;
            public string Description;
            public double dB;
            public double F;
            public double Q;
        }

        /// <summary>
        /// Left and top margins in pixels: grid lines start at these offsets, labels sit inside
        /// them, and the axes are sized Width - OffsetX and Height - OffsetY.
        /// </summary>
        public double OffsetX = 30;
        public double OffsetY = 30;

        /// <summary>
        /// Q while the right button drags a point: EllipseQStart is the value at the press and
        /// every 100 px of vertical mouse movement changes EllipseQ by 1.
        /// </summary>
        private double EllipseQ = 2;
        private double EllipseQStart = 2;


        /// <summary>
        /// Maps values on one axis to pixels and back. Labels holds "value,flag,text" strings:
        /// field 0 is parsed as the value, field 1 is "y" for a major line or "n" for a minor one,
        /// and field 2 is the label text.
        /// </summary>
        public class AxisType
        {
            public List<string> Labels = new List<string>();
            /// <summary>
            /// The base returns default(AxisKind), which is 0 and not a named member, so every
            /// subclass overrides it.
            /// </summary>
            public virtual AxisKind AxisCategory { get; }

            public virtual double Val2Point(double val)
            {
                return 0;
            }

            public virtual double Point2Val(double point)
            {
                return 0;
            }

            /// <summary>
            /// The default scale leaves a 1 px margin at each end. With Size 302, StartVal 0 and
            /// StopVal 100 the ratio is 300/100 = 3 px per unit, StartScreen is 1 and StopScreen is
            /// 300. Axes that do not override this method use it.
            /// </summary>
            public virtual void CalcRatios(double Size)
            {
                ScreenSize = Size;
                ScreenRatio = (ScreenSize - 2) / (StopVal - StartVal);
                StartScreen = 1;
                StopScreen = ScreenSize - 2;
            }

            public double StartScreen;
            public double StopScreen;
            public double StartVal;
            public double StopVal;
            public double ScreenRatio;
            public double ScreenSize;

            public virtual void DrawAxis()
            {

            }

            public virtual void DefineAxis()
            {

            }

            /// <summary>
            /// IsLarge,Text,Value
            /// </summary>
            public virtual void SetMinMax()
            {
                // The first and last labels are made major so both ends of the range get text, and
                // the axis range is taken from their values. Labels must not be empty and must run
                // in ascending order, because index 0 becomes StartVal.
                Labels[Labels.Count - 1] = Labels[Labels.Count - 1].Replace(",n,", ",y,");
                Labels[0] = Labels[0].Replace(",n,", ",y,");
                this.StartVal = Convert.ToDouble(Labels[0].Split(',')[0], System.Globalization.CultureInfo.InvariantCulture);
                this.StopVal = Convert.ToDouble(Labels[Labels.Count - 1].Split(',')[0], System.Globalization.CultureInfo.InvariantCulture);
            }

            /// <summary>
            /// Builds ascending labels with a major step giving about 15 major lines and a minor
            /// step giving about 40 lines in all. For -36..6 with the magnitude grids, bigStep is 3
            /// (|42/3 - 15| = 1), the ends stay -36 and 6, and minor step 1 scores 0.143 against
            /// 1.857 for 3. That yields 15 major and 28 minor labels. Start must be below stop,
            /// because a zero range makes the later decimal division throw.
            /// </summary>
            public List<string> GenericLabels(decimal start, decimal stop, decimal[] smallGrid, decimal[] bigGrid)
            {
                List<string> ret = new List<string>();
                decimal mul = 1;
                decimal dispRange = stop - start;
                decimal targetBigCount = 15;
                decimal targetTotalCount = 40;

                // The rank is the distance from 15 major steps; OrderBy is stable, so on a tie the
                // earlier array entry wins.
                decimal bigStep = bigGrid.Select((a, i) => new { a, i, rank = Math.Abs(dispRange / (a * mul) - targetBigCount) }).OrderBy(a => a.rank).First().a * mul;

                // The ends are pushed outward to whole major steps, so the shown range can be
                // wider than asked: a linear 20 Hz to 20 kHz axis with step 1000 starts at 0.
                decimal roundedStart = RoundUP(start, bigStep, false);
                decimal roundedStop = RoundUP(stop, bigStep, true);

                dispRange = roundedStop - roundedStart;

                // The first term compares minor steps per major step with the count needed to
                // reach 40 lines. The second adds 100 times the remainder of the major step
                // divided by the minor step, both scaled by 100, so a minor step that does not
                // divide the major step evenly ranks far behind. For bigStep 3, minor 2 scores
                // 10001.357.
                decimal pickedSmallGridRank = smallGrid.Select((a, i) => new
                {
                    a,
                    i,
                    rank =
                    Math.Abs((bigStep / (a * mul)) - ((targetTotalCount) / (dispRange / bigStep))) + 100 * ((int)(100 * a) == 0 ? 0 : (int)(100 * bigStep) % (int)(100 * a))
                }
                ).OrderBy(a => a.rank).First().a * mul;

                decimal curBigLbl = roundedStart;
                while (curBigLbl <= roundedStop)
                {
                    // Each entry is "value,flag,text". Here value and text are the same number,
                    // formatted with at most three decimals, a '.' separator and no unit.
                    ret.Add(string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.###},y,{1:0.###}", curBigLbl, curBigLbl));
                    // Minor labels fill the gap up to the next major value; the check below stops
                    // any from going past the rounded stop.
                    decimal curSmallLbl = curBigLbl + pickedSmallGridRank;
                    while (curSmallLbl < curBigLbl + bigStep)
                    {
                        if (curSmallLbl <= roundedStop)
                        {
                            ret.Add(string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.###},n,{1:0.###}", curSmallLbl, curSmallLbl));
                        }
                        curSmallLbl = curSmallLbl + pickedSmallGridRank;
                    }
                    curBigLbl = curBigLbl + bigStep;
                }

                return ret;
            }

            /// <summary>
            /// Rounds to the nearest multiple of step, then moves one step outward if needed.
            /// RoundUP(7, 3, true) turns 6 into 9, while RoundUP(7, 3, false) keeps 6.
            /// </summary>
            private decimal RoundUP(decimal val, decimal step, bool isUp)
            {
                decimal result = Math.Round(val / step, 0, MidpointRounding.AwayFromZero) * step;
                if (isUp == true && result < val)
                {
                    result = result + step;
                }

                if (isUp == false && result > val)
                {
                    result = result - step;
                }
                return result;
            }
        }

        /// <summary>
        /// Linear frequency axis whose labels come from GenericLabels, so its ends are whole
        /// multiples of the chosen major step.
        /// </summary>
        public class AxisFreqLin : AxisType
        {
            public override AxisKind AxisCategory { get { return AxisKind.FrequencyLinear; } }
            private double PreMulScreenRatio;
            public override double Point2Val(double point)
            {
                // Inverse of Val2Point: adds back the pixel offset of StartVal and divides by
                // pixels per hertz.
                return (point + PreMulScreenRatio) / ScreenRatio;
            }

            public override double Val2Point(double val)
            {
                return val * ScreenRatio - PreMulScreenRatio;
            }

            /// <summary>
            /// No margin is taken from Size: StopVal maps exactly to Size. For 0..20000 Hz on 600
            /// px the ratio is 0.03 px/Hz and 1000 Hz lands at 30 px. StartScreen and StopScreen
            /// then move 1 px inward.
            /// </summary>
            public override void CalcRatios(double Size)
            {
                ScreenSize = Size;
                ScreenRatio = ((Size) / (this.StopVal - this.StartVal));
                PreMulScreenRatio = this.StartVal * ScreenRatio;

                StartScreen = Val2Point(StartVal) + 1;
                StopScreen = Val2Point(StopVal) - 1;
            }

            public AxisFreqLin(FreqStart StartFrequency, FreqStop StopFrequency)
            {
                Labels.Clear();
                // The sub-hertz FreqStart codes -10 and -1 start at 0.01 and 0.1 Hz, as on the log axis.
                Labels = GenericLabels(
                    StartFrequency == FreqStart.f001 ? 0.01m : StartFrequency == FreqStart.f01 ? 0.1m : (int)StartFrequency, (int)StopFrequency,
                    new decimal[] { 1, 2, 5, 10, 20, 50, 
                            100, 200, 500,
                            1000, 2000, 5000,
                            10000, 20000, 50000, 100000, 200000, 500000 },

                    new decimal[] { 1, 2, 5, 10, 20, 50, 
                            100, 200, 500,
                            1000, 2000, 5000,
                            10000, 20000, 50000, 100000, 200000, 500000 });

                // GenericLabels returns every label without units, and SetMinMax takes the rounded
                // ends as StartVal and StopVal.
                SetMinMax();
            }
        }

        /// <summary>
        /// Logarithmic frequency axis that keeps the fixed label table from 0.01 Hz to 100 kHz that
        /// falls inside the chosen range.
        /// </summary>
        public class AxisFreqLog : AxisType
        {
            public override AxisKind AxisCategory { get { return AxisKind.FrequencyLog; } }
            private double PreMulScreenRatio;
            public override double Point2Val(double point)
            {
                return Math.Pow(10, (point + PreMulScreenRatio) / ScreenRatio);
            }

            public override double Val2Point(double val)
            {
                // Pixels are proportional to decades above StartVal. Values at or below zero give
                // -Infinity or NaN, which DrawRect catches.
                return (Math.Log10(val) * ScreenRatio) - PreMulScreenRatio;
            }

            /// <summary>
            /// The whole Size is spread over the decades in range: 20 Hz to 20 kHz on 900 px is 300
            /// px per decade, so 200 Hz lands at 300 and 1 kHz at about 509.7.
            /// </summary>
            public override void CalcRatios(double Size)
            {
                ScreenSize = Size;
                ScreenRatio = ((Size) / (Math.Log10(StopVal) - Math.Log10(StartVal)));
                PreMulScreenRatio = Math.Log10(StartVal) * ScreenRatio;
                StartScreen = Val2Point(StartVal) + 1;
                StopScreen = Val2Point(StopVal) - 1;
            }

            /// <summary>
            /// IsLarge,Text,Value
            /// </summary>
            public AxisFreqLog(FreqStart StartFrequency, FreqStop StopFrequency)
            {
                Labels.Clear();
                Labels.Add("0.01,y,0.01Hz");
                Labels.Add("0.02,n,0.02Hz");
                Labels.Add("0.03,n,0.03Hz");
                Labels.Add("0.04,n,0.04Hz");
                Labels.Add("0.05,n,0.05Hz");
                Labels.Add("0.06,n,0.06Hz");
                Labels.Add("0.07,n,0.07Hz");
                Labels.Add("0.08,n,0.08Hz");
                Labels.Add("0.09,n,0.09Hz");
                Labels.Add("0.1,y,0.1Hz");
                Labels.Add("0.2,n,0.2Hz");
                Labels.Add("0.3,n,0.3Hz");
                Labels.Add("0.4,n,0.4Hz");
                Labels.Add("0.5,n,0.5Hz");
                Labels.Add("0.6,n,0.6Hz");
                Labels.Add("0.7,n,0.7Hz");
                Labels.Add("0.8,n,0.8Hz");
                Labels.Add("0.9,n,0.9Hz");
                Labels.Add("1,y,1Hz");
                Labels.Add("2,n,2Hz");
                Labels.Add("3,n,3Hz");
                Labels.Add("4,n,4Hz");
                Labels.Add("5,n,5Hz");
                Labels.Add("6,n,6Hz");
                Labels.Add("7,n,7Hz");
                Labels.Add("8,n,8Hz");
                Labels.Add("9,n,9Hz");
                Labels.Add("10,y,10Hz");
                Labels.Add("20,n,20Hz");
                Labels.Add("30,n,30Hz");
                Labels.Add("40,n,40Hz");
                Labels.Add("50,n,50Hz");
                Labels.Add("60,n,60Hz");
                Labels.Add("70,n,70Hz");
                Labels.Add("80,n,80Hz");
                Labels.Add("90,n,90Hz");
                Labels.Add("100,y,100Hz");
                Labels.Add("200,n,200Hz");
                Labels.Add("300,n,300Hz");
                Labels.Add("400,n,400Hz");
                Labels.Add("500,n,500Hz");
                Labels.Add("600,n,600Hz");
                Labels.Add("700,n,700Hz");
                Labels.Add("800,n,800Hz");
                Labels.Add("900,n,900Hz");
                Labels.Add("1000,y,1kHz");
                Labels.Add("2000,n,2kHz");
                Labels.Add("3000,n,3kHz");
                Labels.Add("4000,n,4kHz");
                Labels.Add("5000,n,5kHz");
                Labels.Add("6000,n,6kHz");
                Labels.Add("7000,n,7kHz");
                Labels.Add("8000,n,8kHz");
                Labels.Add("9000,n,9kHz");
                Labels.Add("10000,y,10kHz");
                Labels.Add("20000,n,20kHz");
                Labels.Add("30000,n,30kHz");
                Labels.Add("40000,n,40kHz");
                Labels.Add("50000,n,50kHz");
                Labels.Add("60000,n,60kHz");
                Labels.Add("70000,n,70kHz");
                Labels.Add("80000,n,80kHz");
                Labels.Add("90000,n,90kHz");
                Labels.Add("100000,y,100kHz");

                // The loop walks backwards so RemoveAt does not shift entries still to be checked.
                // It keeps labels from the start frequency up to the stop frequency, after mapping
                // the codes -10 and -1 to 0.01 and 0.1 Hz.
                for (int i = Labels.Count - 1; i >= 0; i--)
                {
                    double v = double.Parse(Labels[i].Split(',')[0], System.Globalization.CultureInfo.InvariantCulture);
                    double x = (int)StartFrequency;
                    if (x < -1.5)
                    {
                        x = 0.01;
                    }
                    else if (x < -0.5)
                    {
                        x = 0.1;
                    }

                    if (v < x || v > (int)StopFrequency)
                    {
                        Labels.RemoveAt(i);
                    }
                }

                // Narrow ranges get more major labels. For 100 to 900 Hz only 100 is major, so
                // labels whose text starts with 2 or 5 are promoted, giving 100, 200 and 500;
                // three is still under four, so every label becomes major.
                if (Labels.Where(a => a.Contains(",y,")).Count() < 3)
                {
                    Labels = Labels.Select((a, i) => a.StartsWith("2") || a.StartsWith("5") ? a.Replace(",n,", ",y,") : a).ToList();
                    if (Labels.Where(a => a.Contains(",y,")).Count() < 4)
                    {
                        Labels = Labels.Select((a, i) => a.Replace(",n,", ",y,")).ToList();
                    }
                }
                SetMinMax();
            }
        }

        /// <summary>
        /// Fixed axis from 0 to 32 in steps of 2 with alternate major lines; Point2Val is not
        /// inverted and returns 0.
        /// </summary>
        public class AxisImpedance : AxisType
        {
            public override AxisKind AxisCategory { get { return AxisKind.Impedande; } }
            public override double Point2Val(double point)
            {
                return 0;
            }

            public override double Val2Point(double val)
            {
                // Inverted so larger values are drawn higher: (StopVal - val) * ratio. On 322 px
                // the ratio is 10, so 8 lands at 240 px from the top.
                return (-val * ScreenRatio) + StopVal * ScreenRatio;
            }

            /// <summary>
            /// IsLarge,Text,Value
            /// </summary>
            public AxisImpedance()
            {
                Labels.Clear();
                Labels.Add("32,y,32");
                Labels.Add("30,n,30");
                Labels.Add("28,y,28");
                Labels.Add("26,n,26");
                Labels.Add("24,y,24");
                Labels.Add("22,n,22");
                Labels.Add("20,y,20");
                Labels.Add("18,n,18");
                Labels.Add("16,y,16");
                Labels.Add("14,n,14");
                Labels.Add("12,y,12");
                Labels.Add("10,n,10");
                Labels.Add("8,y,8");
                Labels.Add("6,n,6");
                Labels.Add("4,y,4");
                Labels.Add("2,n,2");
                Labels.Add("0,y,0");
                // The table is written from the top down and reversed here, because SetMinMax
                // needs ascending order.
                Labels.Reverse();
                SetMinMax();
            }
        }

        /// <summary>
        /// Fixed -1 to 1 axis. GenericLabels picks a major step of 0.1 (|2/0.1 - 15| = 5) and a
        /// minor step of 0.05.
        /// </summary>
        public class AxisImpulseMag : AxisType
        {
            public override AxisKind AxisCategory { get { return AxisKind.ImpulseMagnitude; } }
            public override double Point2Val(double point)

            {
                return 0;
            }

            public override double Val2Point(double val)
            {
                // Inverted like the magnitude axes: on 202 px the ratio is 100, so 0.5 lands at (1
                // - 0.5) * 100 = 50.
                return (-val * ScreenRatio) + StopVal * ScreenRatio;
            }

            /// <summary>
            /// IsLarge,Text,Value
            /// </summary>
            public AxisImpulseMag()
            {
                Labels = GenericLabels(-1, 1,
                    new decimal[] { 0.01M, 0.02M, 0.05M, 0.1M, 0.2M, 0.5M, 1.0M, 2.0M, 5.0M },

                    new decimal[] { 0.1M, 0.3M, 1.0M, 3.0M });

                SetMinMax();
            }
        }

        /// <summary>
        /// Fixed 0 to 100 axis that does not depend on Settings. The major candidates 10 and 5 tie
        /// at rank 5, and 10 wins because it comes first in the array. Minor step 2 then scores 1
        /// against 2 for 5.
        /// </summary>
        public class AxisImpulseLength : AxisType
        {
            public override AxisKind AxisCategory { get { return AxisKind.ImpulseLength; } }
            public override double Point2Val(double point)

            {
                return 0;
            }

            public override double Val2Point(double val)
            {
                // Not inverted: pixels grow with the value, measured from StartVal.
                return (val * ScreenRatio) - StartVal * ScreenRatio;
            }

            /// <summary>
            /// IsLarge,Text,Value
            /// </summary>
            public AxisImpulseLength()
            {
                Labels = GenericLabels(0, 100,
                   new decimal[] { 0.001M, 0.002M, 0.005M, 0.01M, 0.02M, 0.05M, .1M, .2M, .5M, 1.0M, 2.0M, 5.0M, 10.0M, 20.0M, 50.0M },

                   new decimal[] { 0.010M, .1M, 1.0M, 10.0M, 100.0M, 0.05M, 0.5M, 5.0M, 50.0M, 500.0M, 0.02M, 0.2M, 2.0M, 20.0M, 200.0M });

                SetMinMax();
            }
        }

        /// <summary>
        /// Fixed -720 to 720 degree axis with major lines every 180 degrees; Point2Val returns 0.
        /// </summary>
        public class AxisPhase : AxisType
        {
            public override AxisKind AxisCategory { get { return AxisKind.Phase; } }
            public override double Point2Val(double point)
            {
                return 0;
            }

            public override double Val2Point(double val)
            {
                // Since StartVal is -720, this is (720 - val) * ratio, the same inverted mapping
                // the other Y axes use. On 362 px the ratio is 0.25 and 0 degrees lands at 180.
                return -(val * this.ScreenRatio + this.StartVal * this.ScreenRatio);
            }

            /// <summary>
            /// IsLarge,Text,Value
            /// </summary>
            public AxisPhase()
            {
                Labels.Clear();
                Labels.Add("720,y,720");
                Labels.Add("630,n,630");
                Labels.Add("540,y,540");
                Labels.Add("450,n,450");
                Labels.Add("360,y,360");
                Labels.Add("270,n,270");
                Labels.Add("180,y,180");
                Labels.Add("90,n,90");
                Labels.Add("0,y,0");
                Labels.Add("-90,n,-90");
                Labels.Add("-180,y,-180");
                Labels.Add("-270,n,-270");
                Labels.Add("-360,y,-360");
                Labels.Add("-450,n,-450");
                Labels.Add("-540,y,-540");
                Labels.Add("-630,n,-630");
                Labels.Add("-720,y,-720");

                Labels.Reverse();
                SetMinMax();
            }
        }



        /// <summary>
        /// Vertical dB axis. GenericLabels receives the lower bound first, because EndMagnitude
        /// holds the bottom value.
        /// </summary>
        public class AxisMagnitude : AxisType
        {
            public override AxisKind AxisCategory { get { return AxisKind.Magnitude; } }
            public override double Point2Val(double point)
            {
                // Inverse of Val2Point without the clamp: StopVal - point / ratio. For -36..6 on
                // 422 px the ratio is 10, so pixel 60 gives 0 dB.
                return (-1 * point + StopVal * ScreenRatio) / ScreenRatio;
            }

            public override double Val2Point(double val)
            {
                // Values outside the range are clamped to the plot edges: with the numbers above,
                // -50 dB would fall at 480 px and is drawn at StopScreen, 420.
                double val2 = (-val * ScreenRatio) + StopVal * ScreenRatio;
                if (val2 < StartScreen) return StartScreen;
                if (val2 > StopScreen) return StopScreen;
                return val2;
            }

            /// <summary>
            /// IsLarge,Text,Value
            /// </summary>
            public AxisMagnitude(MagnitudeStart StartMagnitude, MagnitudeEnd EndMagnitude)
            {
                Labels.Clear();
                Labels = GenericLabels((int)EndMagnitude, (int)StartMagnitude,
                    new decimal[] { 1.0M, 2.0M, 3.0M, 5.0M, 6.0M, 10.0M, 12.0M, 20.0M, 24.0M },
                    new decimal[] { 1.0M, 3.0M, 6.0M, 10.0M, 12.0M, 20.0M, 24.0M, 40.0M, 48.0M, 50.0M });

                SetMinMax();
                SetMinMax();
            }
        }

        /// <summary>
        /// Like AxisMagnitude, but it takes linear amplitudes and plots 20·log10 of them, so 0.5
        /// lands where -6.02 dB would.
        /// </summary>
        public class AxisRawMagnitude : AxisType
        {
            public override AxisKind AxisCategory { get { return AxisKind.Magnitude; } }
            public override double Point2Val(double point)
            {
                // Inverse of Val2Point: the pixel is turned back into dB, and 10 is raised to that
                // dB value divided by 20.
                return Math.Pow(10, (StopVal * ScreenRatio - point) / (20 * ScreenRatio));
            }

            public override double Val2Point(double val)
            {
                double val2 = -Math.Log10(val) * 20 * ScreenRatio + StopVal * ScreenRatio;
                if (val2 < StartScreen) return StartScreen;
                if (val2 > StopScreen) return StopScreen;
                return val2;
            }

            /// <summary>
            /// IsLarge,Text,Value
            /// </summary>
            public AxisRawMagnitude(MagnitudeStart StartMagnitude, MagnitudeEnd EndMagnitude)
            {
                Labels.Clear();
                Labels = GenericLabels((int)EndMagnitude, (int)StartMagnitude,
                    new decimal[] { 1.0M, 3.00M, 6.0M, 12M },
                    new decimal[] { 06M, 12.0M, 24.0M, 48.0M });

                SetMinMax();
                SetMinMax();
            }
        }

        /// <summary>
        /// Labels go to LabelsLayer in Arial at size 9, coloured from ThemeSettings, which must
        /// already be set.
        /// </summary>
        public void PutLabel(string Text, double x, double y, string Align = "Left", int PreferredWidth = 24)
        {
            TextBlock tb = new TextBlock
            {
                Text = Text,
                Foreground = ThemeSettings.AxisLabel,
                TextAlignment = Align == "Left" ? TextAlignment.Left : TextAlignment.Right,
                FontFamily = new System.Windows.Media.FontFamily("Arial"),
                Width = PreferredWidth,
                FontSize = 9,
            };
            Canvas.SetZIndex(tb, 0);
            Canvas.SetTop(tb, y);
            Canvas.SetLeft(tb, x);
            LabelsLayer.Children.Add(tb);
        }

        public PathFigure PutLine(Point StartPoint, Point EndPoint)
        {
            return new PathFigure
            {
                StartPoint = StartPoint,
                Segments = { new LineSegment(EndPoint, true) }
            };
        }

        /// <summary>
        /// Each label becomes a vertical line from Height up to OffsetY at OffsetX plus the mapped
        /// value, and only major labels get text, shifted 10 px left in a 50 px box. A value
        /// mapping to 300 px draws at x = 330.
        /// </summary>
        public ChartInfo DrawXAxis(List<string> axisList, string position, double Width, double Height, Func<double, double> val2point)
        {
            ChartInfo ret = new ChartInfo();
            foreach (string kvp in axisList)
            {
                double val = val2point(Convert.ToDouble(kvp.Split(',')[0], System.Globalization.CultureInfo.InvariantCulture));
                ret.Lines.Add(
                new AxisLine()
                {
                    X1 = OffsetX + val,
                    Y1 = Height,
                    X2 = OffsetX + val,
                    Y2 = OffsetY,
                    IsMain = kvp.Split(',')[1] == "y"
                }
                );
                if (kvp.Split(',')[1] == "y")
                {
                    ret.Labels.Add(new AxisLabel()
                    {
                        Text = kvp.Split(',')[2],
                        X = -10 + OffsetX + val,
                        Y = Height + 2,
                        Width = 50,
                    });
                }
            }
            return ret;
        }

        /// <summary>
        /// Only the first Y axis draws horizontal grid lines; the others add labels alone. Left
        /// labels are right-aligned 26 px inside OffsetX, while right and right2 labels start 2 px
        /// and 22 px past Width.
        /// </summary>
        public ChartInfo DrawYAxis(List<string> axisList, string position, bool DrawGrid, double Width, double Height, Func<double, double> val2point)
        {
            ChartInfo ret = new ChartInfo();
            foreach (string kvp in axisList)
            {
                double val = val2point(Convert.ToDouble(kvp.Split(',')[0], System.Globalization.CultureInfo.InvariantCulture));
                if (DrawGrid)
                {
                    ret.Lines.Add(
                    new AxisLine()
                    {
                        X1 = OffsetX,
                        Y1 = OffsetY + val,
                        X2 = Width,
                        Y2 = OffsetY + val,
                        IsMain = kvp.Split(',')[1] == "y"
                    }
                    );
                }
                if (kvp.Split(',')[1] == "y")
                {
                    if (position == "left")
                    {
                        ret.Labels.Add(new AxisLabel()
                        {
                            Text = kvp.Split(',')[2],
                            X = OffsetX - 26,
                            Y = val + OffsetY - 4,
                            Align = "Right"
                        });
                    }
                    if (position == "right")
                    {
                        ret.Labels.Add(new AxisLabel()
                        {
                            Text = kvp.Split(',')[2],
                            X = Width + 2,
                            Y = val + OffsetY - 4,
                            Align = "Left"
                        });
                    }
                    if (position == "right2")
                    {
                        ret.Labels.Add(new AxisLabel()
                        {
                            Text = kvp.Split(',')[2],
                            X = Width + 2 + 20,
                            Y = val + OffsetY - 4,
                            Align = "Left"
                        });
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Both layers are emptied first, so calling this again replaces the grid instead of
        /// stacking it. Lines flagged IsMain go into geometry with the GridMajor brush and the rest
        /// into geometryBold with GridMinor; pathBold is added first, so major lines paint over
        /// minor ones.
        /// </summary>
        public void GridDraw(ChartInfo info)
        {
            LabelsLayer.Children.Clear();
            GridLayer.Children.Clear();

            PathGeometry geometry = new PathGeometry();
            PathGeometry geometryBold = new PathGeometry();
            foreach (AxisLine line in info.Lines)
            {
                if (line.IsMain)
                {
                    geometry.Figures.Add(PutLine(new Point(line.X1, line.Y1), new Point(line.X2, line.Y2)));
                }
                else
                {
                    geometryBold.Figures.Add(PutLine(new Point(line.X1, line.Y1), new Point(line.X2, line.Y2)));
                }
            }
            foreach (AxisLabel label in info.Labels)
            {
                PutLabel(label.Text, label.X, label.Y, label.Align, (int)label.Width);
            }
            System.Windows.Shapes.Path pathBold = new System.Windows.Shapes.Path();
            pathBold.Data = geometryBold;
            pathBold.Stroke = ThemeSettings.GridMinor;

            geometry.Freeze();

            System.Windows.Shapes.Path path = new System.Windows.Shapes.Path();
            path.Data = geometry;
            path.Stroke = ThemeSettings.GridMajor;

            GridLayer.Children.Add(pathBold);
            GridLayer.Children.Add(path);
        }

        /// <summary>
        /// Returns null for zero width; Grapher checks the width before calling. The first X axis
        /// and the first Y axis go to the bottom and left, the second Y axis to the right, and any
        /// later one further right.
        /// </summary>
        public ChartInfo GridCalc(double Width, double Height, AudioPlotterSettings settings)
        {
            if (Width == 0) return null;

            AxisStorage axis = DefineAxis(Width, Height, settings);
            ChartInfo ret = new ChartInfo() { axisStorage = axis };
            int index = 0;
            foreach (AxisType x in axis.X.Values)
            {
                if (index == 0)
                {
                    ret.Append(DrawXAxis(x.Labels, "bottom", Width, Height, x.Val2Point));
                }
                else
                {
                    ret.Append(DrawXAxis(x.Labels, "top", Width, Height, x.Val2Point));
                }
                index++;
            }

            index = 0;
            foreach (AxisType y in axis.Y.Values)
            {
                if (index == 0)
                {
                    ret.Append(DrawYAxis(y.Labels, "left", true, Width, Height, y.Val2Point));
                }
                else if (index == 1)
                {
                    ret.Append(DrawYAxis(y.Labels, "right", false, Width, Height, y.Val2Point));
                }
                else
                {
                    ret.Append(DrawYAxis(y.Labels, "right2", false, Width, Height, y.Val2Point));
                }
                index++;
            }
            // These two titles are added in every chart mode; only the secondary title depends on
            // ChartSecondaryMode.
            ret.Labels.Add(new AxisLabel() { Text = "F (Hz)", X = Width - 9, Y = Height + 11, Width = 100 });
            ret.Labels.Add(new AxisLabel() { Text = "Magnitude (dB)", X = OffsetX - 27, Y = OffsetY - 15, Width = 100 });

            if (ChartSecondaryMode == ChartRenderMode.Phase)
                ret.Labels.Add(new AxisLabel() { Text = "Phase (deg)", X = Width - 25, Y = OffsetY - 15, Width = 100 });

            if (ChartSecondaryMode == ChartRenderMode.Impedance)
                ret.Labels.Add(new AxisLabel() { Text = "Impedance (Ohm)", X = Width - 25, Y = OffsetY - 15, Width = 30 });

            return ret;
        }

        /// <summary>
        /// Screen DPI divided by the 96 dpi base, read through a GDI+ Graphics for the desktop
        /// window handle, so 144 dpi gives 1.5.
        /// </summary>
        public double GetDPIScale()
        {
            double DpiScale = 1;
            using (System.Drawing.Graphics g = System.Drawing.Graphics.FromHwnd(IntPtr.Zero))
            {
                DpiScale = g.DpiX / 96.0;
            }
            return DpiScale;
        }

        /// <summary>
        /// Builds fresh axes on each call from the current modes and Settings. Y axes are scaled to
        /// Height - OffsetY and X axes to Width - OffsetX. A secondary Phase or Impedance axis is
        /// added after the primary Y axis, so it never becomes DefaultY.
        /// </summary>
        public AxisStorage DefineAxis(double Width, double Height, AudioPlotterSettings settings)
        {
            AxisStorage axis = new AxisStorage();

            if (this.ChartMode == ChartRenderMode.Frequency || this.ChartMode == ChartRenderMode.Dot)
            {
                axis.X.Add(AxisKind.FrequencyLog, new AxisFreqLog(settings.StartFrequency, settings.StopFrequency));

                axis.Y.Add(AxisKind.Magnitude, new AxisMagnitude(settings.StartMagnitude, settings.EndMagnitude));
            }

            if (this.ChartMode == ChartRenderMode.FrequencyLinear || this.ChartMode == ChartRenderMode.Gradient)
            {
                axis.X.Add(AxisKind.FrequencyLinear, new AxisFreqLin(settings.StartFrequency, settings.StopFrequency));

                axis.Y.Add(AxisKind.Magnitude, new AxisMagnitude(settings.StartMagnitude, settings.EndMagnitude));
            }

            if (ChartMode == ChartRenderMode.Impedance)
            {
                axis.X.Add(AxisKind.FrequencyLog, new AxisFreqLog(settings.StartFrequency, settings.StopFrequency));

                axis.Y.Add(AxisKind.Magnitude, new AxisMagnitude(settings.StartMagnitude, settings.EndMagnitude));
            }

            if (ChartMode == ChartRenderMode.Impulse)
            {
                axis.X.Add(AxisKind.ImpulseLength, new AxisImpulseLength());

                axis.Y.Add(AxisKind.ImpulseMagnitude, new AxisImpulseMag());
            }

            if (ChartSecondaryMode == ChartRenderMode.Phase)
            {
                axis.Y.Add(AxisKind.Phase, new AxisPhase());
            }

            if (ChartSecondaryMode == ChartRenderMode.Impedance)
            {
                axis.Y.Add(AxisKind.Impedande, new AxisImpedance());
            }

            // First() throws when no branch above added an axis, so ChartMode must be one of the
            // handled modes.
            axis.DefaultX = axis.X.First().Value;
            axis.DefaultY = axis.Y.First().Value;

            foreach (AxisType ax in axis.Y.Values)
            {
                ax.CalcRatios(Height - OffsetY);
            }

            foreach (AxisType ax in axis.X.Values)
            {
                ax.CalcRatios(Width - OffsetX);
            }

            return axis;
        }

        /// <summary>
        /// Keyed by control point name. The same string becomes the ControlPointControl Name and
        /// the prefix of its RectGraphics keys, so it must be a name WPF accepts for an element.
        /// </summary>
        public Dictionary<string, ControlPoint> ControlPoints = new Dictionary<string, ControlPoint>();

        /// <summary>
        /// Cached Line and Rectangle per control point under name + "Line" and name + "Rect".
        /// Entries stay cached when the shapes leave RangeLayer, so DrawRect reuses them and adds
        /// them back.
        /// </summary>
        private Dictionary<string, object> RectGraphics = new Dictionary<string, object>();

        /// <summary>
        /// During a point drag, the cursor position inside the control point at the press; during a
        /// rectangle selection, the press point on SelectionLayer.
        /// </summary>
        private System.Windows.Point mouseOffset = new Point(0, 0);


        public event OnChangeEventHandler OnChange;
        public event OnChangeEventHandler OnDoubleClick;
        public event OnRefreshEventHandler OnRefresh;
        public event OnPreviewEventHandler OnPreview;

        /// <summary>
        /// Brings existing controls in line with ControlPoints without recreating them: values are
        /// copied, positions are updated unless the point is being dragged, and controls without an
        /// entry are removed with their shading. If fewer controls matched than there are entries,
        /// everything is rebuilt; with three entries and two matching controls, AddControlPoints
        /// runs.
        /// </summary>
        public void UpdateControlPoints()
        {
            int CPCount = 0;
            List<ControlPointControl> CPDelete = new List<ControlPointControl>();
            for (int i = 0; i < this.ControlPointsLayer.Children.Count; i++)
            {
                if (this.ControlPointsLayer.Children[i] is ControlPointControl)
                {
                    ControlPointControl CP = this.ControlPointsLayer.Children[i] as ControlPointControl;
                    string CPName = CP.Name;
                    if (ControlPoints.ContainsKey(CPName))
                    {
                        CP.Description = ControlPoints[CPName].Description;
                        CP.dB = ControlPoints[CPName].dB;
                        CP.Q = ControlPoints[CPName].Q;
                        CP.F = ControlPoints[CPName].F;

                        if (!CP.IsDragging)
                        {
                            Canvas.SetTop(CP, Axis.DefaultY.Val2Point(ControlPoints[CPName].dB));
                            Canvas.SetLeft(CP, Axis.DefaultX.Val2Point(ControlPoints[CPName].F));
                            if (CP.ControlType == ControlPointControl.CPType.Marker)
                            {
                                // Only markers have their band redrawn here; range start and stop
                                // shading keeps its last position.
                                DrawRect(CP.F, CP.Q, RectStyle.Bandwidth, CP.Name);
                            }
                        }
                        CPCount++;
                    }
                    else
                    {
                        CPDelete.Add(CP);
                    }
                }
            }

            foreach (ControlPointControl CP in CPDelete)
            {
                RemoveRect(CP.Name);
                this.ControlPointsLayer.Children.Remove(CP);
            }

            if (CPCount != ControlPoints.Count())
            {
                AddControlPoints();
            }
        }

        /// <summary>
        /// Recreates every control and its shading from ControlPoints. It needs a full redraw first
        /// so DefaultX and DefaultY exist. Clearing RangeLayer drops all shading, which DrawRect
        /// then adds back from the RectGraphics cache.
        /// </summary>
        public void AddControlPoints()
        {
            if (Axis.DefaultX == null) return;
            ControlPointsLayer.Children.Clear();
            RangeLayer.Children.Clear();
            // The entries are copied to a list first, so the loop does not enumerate the
            // dictionary directly.
            foreach (var kvp in ControlPoints.Select(a => a).ToList())
            {
                String Name = kvp.Key;
                double val = kvp.Value.dB;
                double x = kvp.Value.F;

                ControlPointControl CP = new ControlPointControl();
                CP.Name = Name;
                Canvas.SetTop(CP, Axis.DefaultY.Val2Point(val));
                Canvas.SetLeft(CP, Axis.DefaultX.Val2Point(x));

                if (Theme == APTheme.Dark)
                {
                    CP.Theme = ControlPointControl.CPTheme.Dark;
                }
                CP.ControlType = kvp.Value.Style;
                CP.Description = kvp.Value.Description;
                CP.dB = kvp.Value.dB;
                CP.Q = kvp.Value.Q;
                CP.F = kvp.Value.F;
                CP.OnPreview += CPP_OnPreview;
                CP.MouseDown += CPP_MouseDown;

                ControlPointsLayer.Children.Add(CP);


                if (CP.ControlType == ControlPointControl.CPType.RangeStart)
                {
                    DrawRect(CP.F, 0, RectStyle.Start, CP.Name);
                }

                if (CP.ControlType == ControlPointControl.CPType.RangeStop)
                {
                    DrawRect(CP.F, 0, RectStyle.Stop, CP.Name);
                }

                // A marker with Q 0 gets no band shading.
                if (CP.ControlType == ControlPointControl.CPType.Marker && CP.Q != 0)
                {
                    DrawRect(CP.F, CP.Q, RectStyle.Bandwidth, CP.Name);
                }
            }
        }

        private void CPP_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // The time of every press on a point is recorded so that a double-click on the control
            // raised by the same click can be ignored.
            tim = DateTime.Now.Ticks;
            if (e.ClickCount != 2) return;
            var Name = (sender as ControlPointControl).Name;
            e.Handled = true;
            // The "--" prefix and zero values tell OnChange handlers that this is a double-click
            // on a point, not a move.
            OnChange?.Invoke("--" + Name, 0, 0, 0);
        }

        long tim = 0;

        private void UserControl_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // A DateTime tick is 100 ns, so this drops a control double-click that arrives within
            // 10 µs of a press on a control point. The arguments are dB from the Y axis, then
            // frequency from the X axis.
            if (DateTime.Now.Ticks - tim < 100) return;
            OnDoubleClick?.Invoke("!", Axis.DefaultY.Point2Val(e.GetPosition(this.ControlPointsLayer).Y),
                Axis.DefaultX.Point2Val(e.GetPosition(this.ControlPointsLayer).X), 0);
        }

        /// <summary>
        /// While a point is being dragged, hover changes are ignored, so its legend stays as it is.
        /// </summary>
        private void CPP_OnPreview(object sender, string Name, bool isVisible)
        {
            if (isVisible == true && Move == false)
            {
                LegendEllipse = (ControlPointControl)sender;
                LegendEllipse.ShowLegend();
                if (OnPreview != null)
                {
                    OnPreview(sender, Name, isVisible);
                }
            }
            else if (Move == false)
            {
                ((ControlPointControl)sender).HideLegend();
                LegendEllipse = null;
                if (OnPreview != null)
                {
                    OnPreview(sender, Name, isVisible);
                }
            }
        }

        /// <summary>
        /// Handles three cases: resizing a selection rectangle, range dragging that started on a
        /// strip and continued over the plot, and dragging a control point (left button moves it,
        /// right button alone changes its Q).
        /// </summary>
        private void xMouseMove(object Sender, MouseEventArgs args)
        {
            if (SelRect != null)
            {
                if (args.LeftButton != MouseButtonState.Pressed)
                {
                    SelRectStop();
                    return;
                }
                var WH = args.GetPosition(SelectionLayer);
                double mx = mouseOffset.X;
                double my = mouseOffset.Y;

                // A drag up or left moves the rectangle's corner to the cursor, so Width and
                // Height stay positive.
                if (WH.X - mx < 0)
                {
                    Canvas.SetLeft(SelRect, WH.X);
                    SelRect.Width = mx - WH.X;
                }
                else
                {
                    SelRect.Width = WH.X - mx;
                }

                if (WH.Y - my < 0)
                {
                    Canvas.SetTop(SelRect, WH.Y);
                    SelRect.Height = -WH.Y + my;
                }
                else
                {
                    SelRect.Height = WH.Y - my;
                }
            }

            if (this.Move == false && dragDirection != DragDirection.None && args.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
            {
                UpdateMove(args.GetPosition(this.RangeY), false);
            }

            if (Move && args.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
            {
                if (MoveEllipse == null) return;
                System.Windows.Point WH = args.GetPosition(ControlPointsLayer);
                // The control keeps the same offset from the cursor it had at the press, so it
                // does not jump to put its corner under the pointer.
                Canvas.SetLeft(MoveEllipse, WH.X - mouseOffset.X);
                Canvas.SetTop(MoveEllipse, WH.Y - mouseOffset.Y);

                if (MoveEllipse.ControlType == ControlPointControl.CPType.RangeStart)
                {
                    // Shading follows the value at the new position, while the stored value is
                    // updated by CalcPos just below.
                    DrawRect(Axis.DefaultX.Point2Val(WH.X - mouseOffset.X), 0, RectStyle.Start, MoveEllipse.Name);
                }
                else if (MoveEllipse.ControlType == ControlPointControl.CPType.RangeStop)
                {
                    DrawRect(Axis.DefaultX.Point2Val(WH.X - mouseOffset.X), 0, RectStyle.Stop, MoveEllipse.Name);
                }
                else if (MoveEllipse.ControlType == ControlPointControl.CPType.Marker)
                {
                    DrawRect(Axis.DefaultX.Point2Val(WH.X - mouseOffset.X), MoveEllipse.Q, RectStyle.Bandwidth, MoveEllipse.Name);
                }

                CalcPos();
            }
            else if (Move && args.RightButton == System.Windows.Input.MouseButtonState.Pressed && args.LeftButton != System.Windows.Input.MouseButtonState.Pressed)
            {
                if (MoveEllipse == null) return;
                System.Windows.Point WH = args.GetPosition(ControlPointsLayer);
                double y = Canvas.GetTop(MoveEllipse);
                // y is the control's current top, which does not change in this branch: moving the
                // cursor 50 px above it sets Q to EllipseQStart + 0.5.
                EllipseQ = EllipseQStart + (y - WH.Y) / 100.0D;
                CalcPos();
            }
            else
            {
                // Neither button is held any more, so the drag ends here even if the mouse-up was
                // missed.
                if (this.Move)
                {
                    Ellipse_MoveStop();
                    this.CalcPos();
                }
            }
        }

        /// <summary>
        /// Only removes the shapes from RangeLayer; their RectGraphics entries remain for later
        /// reuse.
        /// </summary>
        public void RemoveRect(string CPName)
        {
            if (RectGraphics.ContainsKey(CPName + "Line") &&
                this.RangeLayer.Children.Contains((Line)RectGraphics[CPName + "Line"]))
            {
                this.RangeLayer.Children.Remove((Line)RectGraphics[CPName + "Line"]);
            }
            if (RectGraphics.ContainsKey(CPName + "Rect") &&
                this.RangeLayer.Children.Contains((Rectangle)RectGraphics[CPName + "Rect"]))
            {
                this.RangeLayer.Children.Remove((Rectangle)RectGraphics[CPName + "Rect"]);
            }
        }

        /// <summary>
        /// Places a vertical line at x1 and a shaded rectangle for one control point, reusing
        /// cached shapes. bw is in X-axis value units and is centred on f. On a 20 Hz to 20 kHz log
        /// axis of 900 px, f 1000 with bw 200 shades from about 496.0 to 522.1 px.
        /// </summary>
        public void DrawRect(double f, double bw, RectStyle style, string CPName)
        {
            Line r = null;
            if (RectGraphics.ContainsKey(CPName + "Line"))
            {
                r = (Line)RectGraphics[CPName + "Line"];
            }
            else
            {
                r = new Line();
                r.Name = CPName + "Line";
            }
           
            Rectangle r2;
            if (RectGraphics.ContainsKey(CPName + "Rect"))
            {
                r2 = (Rectangle)RectGraphics[CPName + "Rect"];
            }
            else
            {
                r2 = new Rectangle();
                r2.Name = CPName + "Rect";
            }

            // Nothing is placed when f maps at or left of the axis start; newly made shapes are
            // then not cached.
            if (Axis.DefaultX.Val2Point(f) <= 0)
            {
                return;
            }
            double left = 0;
            double x1 = Axis.DefaultX.Val2Point(f - bw / 2.0);
            double x2 = Axis.DefaultX.Val2Point(f + bw / 2.0);
            // A lower edge at or below 0 Hz on a log axis maps to -Infinity, which this clamps to
            // 0. Math.Max returns NaN when given NaN, so the checks below replace it separately.
            x1 = Math.Max(x1, 0);
            x2 = Math.Max(x2, 0);

            if (double.IsNaN(x1))
            {
                x1 = 0;
            }
            if (double.IsNaN(x2))
            {
                x2 = 0;
            }

            // A band under 1 px, including every range line where bw is 0, is widened to 1 px
            // centred on x1.
            if ((x2 - x1) < 1)
            {
                x2 = x1 + 0.5;
                x1 = x1 - 0.5;
            }

            x1 = Math.Max(x1, 0);
            x2 = Math.Max(x2, 0);

            // Only range start and stop lines get a stroke here.
            if (style != RectStyle.Bandwidth)
            {
                r.Stroke = new SolidColorBrush(Color.FromArgb(50, 0, 0, 0));
            }

            r.X1 = x1;
            r.X2 = x1;
            r.Y1 = 0;
            r.Y2 = this.ActualHeight - OffsetY;
            Canvas.SetTop(r, 0);
            Canvas.SetLeft(r, left);
            if (!RectGraphics.ContainsKey(CPName + "Line")) RectGraphics.Add(CPName + "Line",r);
            if (!this.RangeLayer.Children.Contains(r)) this.RangeLayer.Children.Add(r);


            r2.Fill = new SolidColorBrush(Color.FromArgb(20, 255, 255, 255));
            // Start shades from the left edge to the line, Stop from the line to the control's
            // right edge, and Bandwidth between the two band edges.
            if (style == RectStyle.Start)
            {
                r2.Width = x1;
            }
            else if (style == RectStyle.Stop)
            {
                r2.Width = this.ActualWidth - x1;
            }
            else
            {
                r2.Width = x2 - x1;
            }

            r2.Height = this.ActualHeight - OffsetY;
            Canvas.SetTop(r2, 0);
            if (style == RectStyle.Start)
            {
                Canvas.SetLeft(r2, left);
            }
            else if (style == RectStyle.Stop)
            {
                Canvas.SetLeft(r2, x1);
            }
            else
            {
                Canvas.SetLeft(r2, x1);
            }
            if (!RectGraphics.ContainsKey(CPName + "Rect")) RectGraphics.Add(CPName + "Rect", r2);
            if (!this.RangeLayer.Children.Contains(r2)) this.RangeLayer.Children.Add(r2);
        }

        /// <summary>
        /// Reads MoveEllipse's position back into dB and frequency, stores them with the Q in both
        /// ControlPoints and the control, and raises OnChange. When no point is being dragged,
        /// MoveEllipse is null, the first line throws and the catch only clears Move, so no
        /// OnChange is raised.
        /// </summary>
        public void CalcPos()
        {
            try
            {
                Point WH = new Point(Canvas.GetLeft(MoveEllipse), Canvas.GetTop(MoveEllipse));
                EllipseDB = Axis.DefaultY.Point2Val(WH.Y);
                EllipseFrequency = Axis.DefaultX.Point2Val(WH.X);
                double val = EllipseDB;
                double x = EllipseFrequency;
                double bw = EllipseQ;

                // Non-marker points keep Q between 0.3 and 5, so a right-drag reaching 6.2 stores
                // 5. Markers keep the raw value.
                if (MoveEllipse.ControlType != ControlPointControl.CPType.Marker)
                {
                    if (bw < 0.3) bw = 0.3;
                    if (bw > 5) bw = 5;
                }

                ControlPoints[MoveEllipse.Name].dB = val;
                ControlPoints[MoveEllipse.Name].F = x;
                ControlPoints[MoveEllipse.Name].Q = bw;

                MoveEllipse.dB = val;
                MoveEllipse.Q = bw;
                MoveEllipse.F = x;

                OnChange?.Invoke(MoveEllipse.Name, val, x, bw);
            }
            catch (Exception)
            {
                Move = false;
            }
        }

        /// <summary>
        /// Ends any selection, which may apply a zoom, records the final position if a point was
        /// being dragged, then clears the drag state and every legend.
        /// </summary>
        public void Ellipse_MoveStop()
        { 
            SelRectStop();
            if (Move)
            {
                this.CalcPos();
            }
            Move = false;
            if (this.MoveEllipse != null)
            {
                this.MoveEllipse.IsDragging = false;
            }
            this.MoveEllipse = null;
            if (LegendEllipse != null)
            {
                LegendEllipse.HideLegend();
                LegendEllipse = null;
                foreach (ControlPointControl CP in this.ControlPointsLayer.Children)
                    CP.HideLegend();
            }
        }

        /// <summary>
        /// Returns the nearest member strictly above or below val, after truncating val to int.
        /// GetClosestVal&lt;FreqStop&gt;(true, 1234.5) gives f2k and
        /// GetClosestVal&lt;FreqStart&gt;(false, 1234.5) gives f1k. An exact match is skipped, so
        /// 1000 rounded down gives f900. If nothing qualifies, default(T) is returned, the value 0.
        /// </summary>
        public T GetClosestVal<T>(bool RoundUp, double val) where T : System.Enum
        {
            List<object> lst = new List<object>();
            foreach (var x in Enum.GetValues(typeof(T)))
            {
                lst.Add(x);
            }
            if (RoundUp)
            {
                foreach (var x in lst.OrderBy((a) => (int)a))
                {
                    if ((int)x > (int)val) return (T)x;
                }
            }
            if (RoundUp == false)
            {
                foreach (var x in lst.OrderByDescending((a) => (int)a))
                {
                    if ((int)x < (int)val) return (T)x;
                }
            }
            return default(T);
        }

        private void SelRectStop()
        {
            if (SelRect != null)
            {
                double left = Canvas.GetLeft(SelRect);
                double top = Canvas.GetTop(SelRect);
                double right = left + SelRect.Width;
                double bottom = top + SelRect.Height;
                SelectionLayer.Children.Clear();
                SelRect = null;

                // A selection under 10 px in either direction is treated as a click and changes no
                // range.
                if (right - left < 10 || bottom - top < 10)
                {
                    return;
                }

                // Frequencies are rounded outward and magnitudes too (top up, bottom down), so the
                // new view covers the whole selection. A selection from 150 Hz to 900 Hz becomes
                // f100 to f1k, and -2.5 dB to -20.3 dB becomes -1 to -24. Any result that is empty
                // or inverted is dropped.
                if ((int)this.GetClosestVal<FreqStart>(false, Axis.DefaultX.Point2Val(left)) >= (int)this.GetClosestVal<FreqStop>(true, Axis.DefaultX.Point2Val(right))
                    || (int)this.GetClosestVal<MagnitudeStart>(true, Axis.DefaultY.Point2Val(top)) <= (int)this.GetClosestVal<MagnitudeEnd>(false, Axis.DefaultY.Point2Val(bottom)))
                {
                    return;
                }
                // The old scale is saved before Settings changes, so a right-click can restore it
                // through RecallState.
                StoreScale();



                Settings.StartFrequency = this.GetClosestVal<FreqStart>(false, Axis.DefaultX.Point2Val(left));
                Settings.StopFrequency = this.GetClosestVal<FreqStop>(true, Axis.DefaultX.Point2Val(right));
                Settings.StartMagnitude = this.GetClosestVal<MagnitudeStart>(true, Axis.DefaultY.Point2Val(top));
                Settings.EndMagnitude = this.GetClosestVal<MagnitudeEnd>(false, Axis.DefaultY.Point2Val(bottom));
                this.ScaleChanged();
            }
        }

        /// <summary>
        /// A mouse-up ends both point drags and range-strip drags; it is marked handled only when a
        /// point was being dragged.
        /// </summary>
        private void xMouseUp(object Sender, MouseButtonEventArgs args)
        {
            if (Move)
            {
                args.Handled = true;
            }
            Ellipse_MoveStop();
            dragDirection = DragDirection.None;
        }

        /// <summary>
        /// Hidden or non-hit-testable elements are skipped together with their children, so hidden
        /// control points cannot be picked.
        /// </summary>
        private static HitTestFilterBehavior MyHitTestFilter(DependencyObject target)
        {
            UIElement uie = target as UIElement;
            if (uie != null)
            {
                if (!uie.IsHitTestVisible || !uie.IsVisible)
                {
                    return HitTestFilterBehavior.ContinueSkipSelfAndChildren;
                }
            }
            return HitTestFilterBehavior.Continue;
        }

        /// <summary>
        /// First tries to pick a control point under the cursor and start dragging it. Otherwise a
        /// right press restores the previous zoom, and a left press inside the selection layer
        /// starts a selection rectangle.
        /// </summary>
        private void xMouseDown(object Sender, MouseButtonEventArgs args)
        {
            if (Move) return;

            try
            {
                DependencyObject O = null;

                VisualTreeHelper.HitTest(
                 ControlPointsLayer, new HitTestFilterCallback(MyHitTestFilter),
                         new HitTestResultCallback(
                           delegate (HitTestResult result)
                           {
                               O = result.VisualHit; return HitTestResultBehavior.Stop;
                           }),
                       new PointHitTestParameters(Mouse.GetPosition(ControlPointsLayer)));


                // Walks up from the hit visual to its ControlPointControl. Meeting a non-visible
                // element ends the whole handler, so no selection starts either.
                while (!(O is ControlPointControl) && O != null)
                {
                    // test if cp is visible before taking more on it..
                    if (O is UIElement)
                    {
                        if ((O as UIElement).Visibility != Visibility.Visible) return;
                    }
                    O = VisualTreeHelper.GetParent(O);
                }

                MoveEllipse = O as ControlPointControl;

                if (MoveEllipse != null)
                {
                    MoveEllipse.ShowLegend();
                    MoveEllipse.IsDragging = true;
                    // A name missing from ControlPoints throws here, and the catch undoes the
                    // partly started drag.
                    EllipseQ = ControlPoints[MoveEllipse.Name].Q;
                    EllipseQStart = EllipseQ;
                    mouseOffset = Mouse.GetPosition(MoveEllipse);
                    Move = true;
                }
            }
            catch (Exception)
            {
                if (MoveEllipse != null) { MoveEllipse.IsDragging = false; MoveEllipse.HideLegend(); }
                MoveEllipse = null;
            }

            if (this.MoveEllipse != null) return;
            // Move is set even without a point, so the next mouse move with no button pressed runs
            // Ellipse_MoveStop.
            Move = true;
            System.Windows.Point WH = args.GetPosition(SelectionLayer);
            if (args.RightButton == MouseButtonState.Pressed)
            {
                RecallState();
            }
            if (args.LeftButton != MouseButtonState.Pressed)
            {
                return;
            }
            // Presses left of the selection layer or below its height start no rectangle.
            if (WH.X < 0 || WH.Y > this.SelectionLayer.ActualHeight)
            {
                return;
            }

            SelRect = new Rectangle() { Width = 0, Height = 0 };
            SelRect.Fill = new SolidColorBrush(Color.FromArgb(30, 0, 0, 0));
            SelRect.Stroke = new SolidColorBrush(Color.FromArgb(90, 0, 0, 0));
            mouseOffset = WH;
            Canvas.SetLeft(SelRect, WH.X);
            Canvas.SetTop(SelRect, WH.Y);
            SelectionLayer.Children.Clear(); SelectionLayer.Children.Add(SelRect);
        }

        public event EventHandler OnScaleChanged;

        public delegate void OnChangeEventHandler(string Name, double dB, double F, double Q);

        public delegate void OnPreviewEventHandler(object sender, string Name, bool isVisible);

        public delegate void OnRefreshEventHandler(bool isWhatever);

        /// <summary>
        /// Rebuilds the axes and the control points, then tells listeners, passing null event args.
        /// </summary>
        private void ScaleChanged()
        {
            this.Refresh(false);
            OnScaleChanged?.Invoke(this, null);
          }

        /// <summary>
        /// Returns to a fixed wide view of 20 Hz to 20 kHz and +6 to -140 dB; the history stack is
        /// left as it is.
        /// </summary>
        public void ZoomOut()
        {
            Settings.StartMagnitude = MagnitudeStart.m006;
            Settings.EndMagnitude = MagnitudeEnd.m_140;
            Settings.StartFrequency = FreqStart.f20;
            Settings.StopFrequency = FreqStop.f20k;
            this.ScaleChanged();
        }

        private class RangeState
        {
            public MagnitudeStart SM;
            public MagnitudeEnd EM;
            public FreqStart SF;
            public FreqStop EF;
        }

        /// <summary>
        /// Only SelRectStop pushes scales here; changes from the range strips, the wheel and
        /// ZoomOut are not recorded.
        /// </summary>
        Stack<RangeState> RangeHistory = new Stack<RangeState>();

        private void StoreScale()
        {
            RangeHistory.Push(new RangeState() { SM = this.Settings.StartMagnitude, EM = this.Settings.EndMagnitude, SF = Settings.StartFrequency, EF = Settings.StopFrequency });
        }

        /// <summary>
        /// Each right press undoes one selection zoom, and with nothing stored it falls back to
        /// ZoomOut.
        /// </summary>
        private void RecallState()
        {
            if (RangeHistory.Count > 0)
            {
                RangeState st = RangeHistory.Pop();
                Settings.StartMagnitude = st.SM;
                Settings.EndMagnitude = st.EM;
                Settings.StartFrequency = st.SF;
                Settings.StopFrequency = st.EF;
            }
            else
            {
                ZoomOut();
                return;
            }
            this.ScaleChanged();
        }

        /// <summary>
        /// Leaving the control ends any drag; a pending selection of at least 10 px is applied as a
        /// zoom.
        /// </summary>
        private void xMoueOut(object sender, MouseEventArgs e)
        {
            Ellipse_MoveStop();
        }

        public class sGraphLayer
        {
            public string Name;

            public double[] Frequency;
            public double[] Magnitude;
            public double[] Phase;
            public System.Windows.Media.Brush MagnitudeColor;
            public System.Windows.Media.Brush PhaseColor;

            /// <summary>
            /// Impulse layers use the length axis, FFTAmplitudeFreqLinear uses the linear frequency
            /// axis, and every other type uses the log frequency axis.
            /// </summary>
            public AxisKind XAxisKind
            {
                get
                {

                    if (this.GraphType == GraphTypes.Impulse)
                    {
                        return AxisKind.ImpulseLength;
                    }
                    if (this.GraphType == GraphTypes.FFTAmplitudeFreqLinear)
                    {
                        return AxisKind.FrequencyLinear;
                    }
                    else
                    {
                        return AxisKind.FrequencyLog;
                    }
                }
            }

            /// <summary>
            /// Only Impedance and Impulse have their own Y kinds; every other type, including Phase
            /// and GroupDelay, is drawn against the magnitude axis.
            /// </summary>
            public AxisKind YAxisKind
            {
                get
                {
                    if (this.GraphType == GraphTypes.Impedance)
                    {
                        return AxisKind.Impedande;
                    }
                    else if (this.GraphType == GraphTypes.Impulse)
                    {
                        return AxisKind.ImpulseMagnitude;
                    }
                    else if (this.GraphType == GraphTypes.Magnitude)
                    {
                        return AxisKind.Magnitude;
                    }
                    else if (this.GraphType == GraphTypes.FFTAmplitude)
                    {
                        return AxisKind.Magnitude;
                    }
                    else if (this.GraphType == GraphTypes.FFTAmplitudeFreqLinear)
                    {
                        return AxisKind.Magnitude;
                    }
                    else return AxisKind.Magnitude;
                }
            }

            public GraphTypes GraphType;

            public bool Visible = true;

            /// <summary>
            /// Set when the data is replaced. Grapher uses it to remove the old drawn path and draw
            /// the new one, then clears it.
            /// </summary>
            public bool HasChanges;

            /// <summary>
            /// Without a type argument GraphType stays at its default, 0, which is Magnitude.
            /// </summary>
            public sGraphLayer(string pName, System.Windows.Media.Brush pMagnitudeColor, System.Windows.Media.Brush pPhaseColor, double[] pFrequency, double[] pMagnitude, double[] pPhase)
            {
                this.Name = pName;
                this.Frequency = pFrequency;
                this.Magnitude = pMagnitude;
                this.Phase = pPhase;
                this.MagnitudeColor = pMagnitudeColor;
                this.PhaseColor = pPhaseColor;
                this.HasChanges = true;
            }

            public sGraphLayer(string pName, System.Windows.Media.Brush pMagnitudeColor, System.Windows.Media.Brush pPhaseColor, double[] pFrequency, double[] pMagnitude, double[] pPhase, GraphTypes pType)
            {
                this.Name = pName;
                this.Frequency = pFrequency;
                this.Magnitude = pMagnitude;
                this.Phase = pPhase;
                this.MagnitudeColor = pMagnitudeColor;
                this.PhaseColor = pPhaseColor;
                this.HasChanges = true;
                this.GraphType = pType;
            }
        }

        /// <summary>
        /// Shows or hides the right label.
        /// </summary>
        /// <param name="visible"></param>
        public void SetRightLabelVisibility(bool visible)
        {
            // AAA is shown or collapsed, so a hidden label takes up no layout space.
            if (visible == true)
                this.AAA.Visibility = Visibility.Visible;
            else
                this.AAA.Visibility = Visibility.Collapsed;
        }

        public void SetRightLabelText(string xxx)
        {
            this.AAA.Text = xxx;
        }

        /// <summary>
        /// Shows an element in the background layer.
        /// </summary>
        /// <param name="element"></param>
        public void SetBitmapSource(UIElement element)
        {
            // Only one element is kept: any earlier content of BitmapHolder is removed first.
            this.BitmapHolder.Children.Clear();
            this.BitmapHolder.Children.Add(element);
        }
 
        /// <summary>
        /// Crops or pads the impulse so the origin sample lands at index StopVal / 10 of the length
        /// axis, which is 10 for the fixed 0 to 100 axis. With Origin 4, six zeros are put in
        /// front; with Origin 50, the first 40 samples are dropped. The ImpulseLength axis must
        /// exist, so the control must be in Impulse mode after a full redraw.
        /// </summary>
        public void SetLayer(string pName, System.Windows.Media.Brush pMagnitudeColor, double Fs, double[] Impulse, int Origin)
        {
            // Create Y axis table, take care of the origin to be properly in the middle..

            var CropStart = (Origin - (int)(this.Axis.X[AxisKind.ImpulseLength].StopVal / 10.0D));
            double[] Imp2 = null;
            if (CropStart < 0)
            {
                Imp2 = Enumerable.Repeat(0.0D, -CropStart).Concat(Impulse).ToArray();
            }
            else
            {
                Imp2 = Impulse.Skip(CropStart).ToArray();
            }
            // Each sample index i becomes the X value i * 343 / Fs; at Fs 48000, index 10 maps to
            // about 0.0715.
            var F = Imp2.Select((a, i) => i * 343 / Fs).ToArray();
            SetLayer(pName, pMagnitudeColor, System.Windows.Media.Brushes.Transparent, F, Imp2, null, GraphTypes.Impulse);
        }

        /// <summary>
        /// Impedance layers keep the plain magnitude and other types get 20·log10 of it;
        /// Complex.Phase is turned from radians to degrees, in -180 to 180. DefaultFreq must be set
        /// and as long as FR, or the call stores nothing.
        /// </summary>
        public void SetLayer(string pName, System.Windows.Media.Brush pMagnitudeColor, System.Windows.Media.Brush pPhaseColor, Complex[] FR, GraphTypes type)
        {
            if (DefaultFreq == null) return;
            SetLayer(pName, pMagnitudeColor, pPhaseColor, DefaultFreq,
                type == GraphTypes.Impedance ? FR.Select((a) => a.Magnitude).ToArray() : FR.Select((a) => 20 * Math.Log10(a.Magnitude)).ToArray(),
                FR.Select((a) => a.Phase * 180 / Math.PI).ToArray(), type);
        }

        /// <summary>
        /// Use when you need 10 instead of 20.
        /// </summary>
        public void SetLayer10(string pName, System.Windows.Media.Brush pMagnitudeColor, System.Windows.Media.Brush pPhaseColor, Complex[] FR)
        {
            if (DefaultFreq == null) return;
            SetLayer(pName, pMagnitudeColor, pPhaseColor, DefaultFreq,
                FR.Select((a) => 10 * Math.Log10(a.Magnitude)).ToArray(),
                FR.Select((a) => a.Phase * 180 / Math.PI).ToArray());
        }
 

        /// <summary>
        /// Removes the named layer.
        /// </summary>
        public void ClearLayer(string pName)
        {
            // Only the data is removed: its drawn path stays in GraphLayer until the next full
            // redraw clears it.
            sGraphLayer r = Layers.Where((a) => a.Name == pName).FirstOrDefault();
            if (r != null) Layers.Remove(r);
          }

        /// <summary>
        /// Complex to Magnitude/Phase
        /// </summary>
        public void SetLayer(string pName, System.Windows.Media.Brush pMagnitudeColor, System.Windows.Media.Brush pPhaseColor, Complex[] FR)
        {
             if (DefaultFreq == null) return;
            SetLayer(pName, pMagnitudeColor, pPhaseColor, DefaultFreq,
                FR.Select((a) => 20 * Math.Log10(a.Magnitude)).ToArray(),
                FR.Select((a) => a.Phase * 180 / Math.PI).ToArray());
        }

        public void SetLayer(string pName, System.Windows.Media.Brush pMagnitudeColor, System.Windows.Media.Brush pPhaseColor, double[] pFrequency, double[] pMagnitude, double[] pPhase)
        {
            SetLayer(pName, pMagnitudeColor, pPhaseColor, pFrequency, pMagnitude, pPhase, GraphTypes.Magnitude);
        }

        /// <summary>
        /// Mismatched lengths are ignored silently, except for impulse layers. An existing layer
        /// with the same name gets the new data and type but keeps its original colours.
        /// </summary>
        public void SetLayer(string pName, System.Windows.Media.Brush pMagnitudeColor, System.Windows.Media.Brush pPhaseColor, double[] pFrequency, double[] pMagnitude, double[] pPhase, GraphTypes pType)
        {
            if (pFrequency.Length != pMagnitude.Length && pType != GraphTypes.Impulse) return;

            if (this.Layers.Where(a => a.Name == pName).Count() > 0)
            {
                sGraphLayer LayerData = this.Layers.Where(a => a.Name == pName).First();
                LayerData.Frequency = pFrequency;
                LayerData.Magnitude = pMagnitude;
                LayerData.Phase = pPhase;
                LayerData.HasChanges = true;
                LayerData.GraphType = pType;
                return;
            }

            this.Layers.Add(new sGraphLayer(pName, pMagnitudeColor, pPhaseColor, pFrequency, pMagnitude, pPhase,pType));
        }

        /// <summary>
        /// Stays null until EndInit or the Theme setter creates it, and every label and grid brush
        /// is read from it.
        /// </summary>
        public APThemeSettings ThemeSettings;
        /// <summary>
        /// Which range bound a strip press or wheel step is changing; xMouseMove keeps applying it
        /// while the left button is held over the plot.
        /// </summary>
        private DragDirection dragDirection = DragDirection.None;

        private enum DragDirection
        {
            None,
            XMIN,
            XMAX,
            YMIN,
            YMAX
        }

        /// <summary>
        /// Set while a point is being dragged, and also after any press that missed a point, until
        /// Ellipse_MoveStop clears it.
        /// </summary>
        private bool Move;
        public ControlPointControl MoveEllipse;
        public ControlPointControl LegendEllipse;
        private double EllipseDB;
        private double EllipseFrequency;

        /// <summary>
        /// Grapher draws nothing while the control is hidden, so becoming visible triggers the full
        /// redraw that was skipped.
        /// </summary>
        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            this.Refresh();
        }

        System.Windows.Shapes.Rectangle SelRect;

        /// <summary>
        /// A press in the upper half of the strip changes the top value (StartMagnitude), and one
        /// in the lower half changes the bottom value (EndMagnitude). The shared sorted list has 35
        /// values from -300 to 300.
        /// </summary>
        private void RangeY_MouseDown(object sender, MouseButtonEventArgs e)
        {
            dragDirection = DragDirection.YMAX;
            startPoint = e.GetPosition(RangeY);
            if (RangeY.ActualHeight / 2 < startPoint.Y)
            {
                dragDirection = DragDirection.YMIN;
            }

            // Yes call it stupid.
            List<int> lst = new List<int>();
            foreach (var x in Enum.GetValues(typeof(MagnitudeStart)))
            {
                lst.Add((int)x);
            }
            EnumArray = lst.OrderBy((a) => a).ToList();
            int curValue = (int)Settings.StartMagnitude;
            if (dragDirection == DragDirection.YMIN)
            {
                curValue = (int)Settings.EndMagnitude;
            }
            // EnumPos is fixed at the press, and UpdateMove counts steps from it, not from the
            // last move.
            EnumPos = EnumArray.Select((a, i) => new { a, i }).Where((a) => a.a == curValue).FirstOrDefault().i;
        }

        /// <summary>
        /// A press on the left half changes StartFrequency using the FreqStart values, and one on
        /// the right half changes StopFrequency using the FreqStop values.
        /// </summary>
        private void RangeX_MouseDown(object sender, MouseButtonEventArgs e)
        {
            dragDirection = DragDirection.XMAX;
            startPoint = e.GetPosition(RangeX);
            if (RangeX.ActualWidth / 2 > startPoint.X)
            {
                dragDirection = DragDirection.XMIN;
            }

            if (dragDirection == DragDirection.XMAX)
            {
                List<int> lst2 = new List<int>();
                foreach (var x in Enum.GetValues(typeof(FreqStop)))
                {
                    lst2.Add((int)x);
                }

                EnumArray = lst2.OrderBy((a) => a).ToList();
                EnumPos = EnumArray.Select((a, i) => new { a, i }).Where((a) => a.a == (int)Settings.StopFrequency).FirstOrDefault().i;
            }

            if (dragDirection == DragDirection.XMIN)
            {
                List<int> lst2 = new List<int>();
                foreach (var x in Enum.GetValues(typeof(FreqStart)))
                {
                    lst2.Add((int)x);
                }

                EnumArray = lst2.OrderBy((a) => a).ToList();
                EnumPos = EnumArray.Select((a, i) => new { a, i }).Where((a) => a.a == (int)Settings.StartFrequency).FirstOrDefault().i;
            }
        }

        /// <summary>
        /// With Stop true UpdateMove returns at its first line, so leaving or releasing on a strip
        /// changes no setting and leaves dragDirection as it is.
        /// </summary>
        private void RangeY_MouseLeave(object sender, MouseEventArgs e)
        {
            this.UpdateMove(e.GetPosition(RangeY), true);
        }

        private void RangeX_MouseLeave(object sender, MouseEventArgs e)
        {
            this.UpdateMove(e.GetPosition(RangeX), true);
        }

        private void RangeY_MouseUp(object sender, MouseButtonEventArgs e)
        {
            this.UpdateMove(e.GetPosition(RangeY), true);
        }

        private void RangeX_MouseUp(object sender, MouseButtonEventArgs e)
        {
            this.UpdateMove(e.GetPosition(RangeX), true);
        }

        private void RangeY_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                this.UpdateMove(e.GetPosition(RangeY), false);
            }
        }

        private void RangeX_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                this.UpdateMove(e.GetPosition(RangeX), false);
            }
        }

        int EnumPos;

        /// <summary>
        /// Turns drag distance into whole enum steps from EnumPos and applies the new bound only if
        /// it keeps start below stop. Each change redraws the axes but keeps the existing control
        /// points.
        /// </summary>
        private void UpdateMove(Point point, bool Stop)
        {
            if (Stop) return;
            double width = 0;
            double start = 0;
            double stop = 0;
            if (dragDirection != DragDirection.None)
            {
                if (dragDirection == DragDirection.XMAX || dragDirection == DragDirection.XMIN)
                {
                    width = RangeX.ActualWidth * 2;
                    start = startPoint.X;
                    stop = point.X;
                    // Distance is scaled against twice the strip width, and dragging left raises
                    // the value. On a 400 px strip with the 28 FreqStop values, 100 px to the left
                    // gives (int)(28 * 100 / 800) = 3 steps up.
                    int delta = (int)((EnumArray.Count()) * ((start - stop) / width));
                    
                    if (EnumPos + delta >= 0 && EnumArray.Count() > EnumPos + delta)
                    {
                        if (dragDirection == DragDirection.XMIN && (int)Settings.StopFrequency > EnumArray[EnumPos + delta])
                        {
                            Settings.StartFrequency = (FreqStart)(EnumArray[EnumPos + delta]);
                            this.Refresh(true);
                        }

                        if (dragDirection == DragDirection.XMAX && (int)Settings.StartFrequency < EnumArray[EnumPos + delta])
                        {
                            Settings.StopFrequency = (FreqStop)(EnumArray[EnumPos + delta]);
                            this.Refresh(true);
                        }
                    }

                }

                if (dragDirection == DragDirection.YMAX || dragDirection == DragDirection.YMIN)
                {
                    width = RangeY.ActualHeight * 3;
                    start = startPoint.Y;
                    stop = point.Y;
                    // Scaled against three times the strip height, with the sign flipped: 60 px
                    // down on a 300 px strip with 35 values gives -(int)(-2.33) = 2 steps up the
                    // ascending list.
                    int delta = -1 * (int)((EnumArray.Count()) * ((start - stop) / width));

                    if (EnumPos + delta >= 0 && EnumArray.Count() > EnumPos + delta)
                    {
                        if (dragDirection == DragDirection.YMAX && (int)(Settings.EndMagnitude) < EnumArray[EnumPos + delta])
                        {
                            Settings.StartMagnitude = (MagnitudeStart)(EnumArray[EnumPos + delta]);
                            this.Refresh(true);
                        }

                        if (dragDirection == DragDirection.YMIN && (int)(Settings.StartMagnitude) > EnumArray[EnumPos + delta])
                        {
                            Settings.EndMagnitude = (MagnitudeEnd)(EnumArray[EnumPos + delta]);
                            this.Refresh(true);
                        }
                    }
                }
            }
            if (Stop) dragDirection = DragDirection.None;
        }


        /// <summary>
        /// One wheel notch moves the chosen magnitude bound one step: wheel up lowers it and wheel
        /// down raises it. Nothing changes at either end of the list or when the step would cross
        /// the other bound.
        /// </summary>
        private void RangeY_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            dragDirection = DragDirection.YMAX;
            startPoint = e.GetPosition(RangeY);
            if (RangeY.ActualHeight / 2 < startPoint.Y)
            {
                dragDirection = DragDirection.YMIN;
            }
            // Yes call it stupid.
            List<int> lst = new List<int>();
            foreach (var x in Enum.GetValues(typeof(MagnitudeStart)))
            {
                lst.Add((int)x);
            }
            EnumArray = lst.OrderBy((a) => a).ToList();
            int curValue = (int)Settings.StartMagnitude;
            if (dragDirection == DragDirection.YMIN)
            {
                curValue = (int)Settings.EndMagnitude;
            }
            EnumPos = EnumArray.Select((a, i) => new { a, i }).Where((a) => a.a == curValue).FirstOrDefault().i + ((e.Delta > 0) ? -1 : 1);


            {
                int delta = 0;
                if (EnumPos + delta >= 0 && EnumArray.Count() > EnumPos + delta)
                {
                    if (dragDirection == DragDirection.YMAX && (int)(Settings.EndMagnitude) < EnumArray[EnumPos + delta])
                    {
                        Settings.StartMagnitude = (MagnitudeStart)(EnumArray[EnumPos + delta]);
                        this.Refresh(true);
                    }

                    if (dragDirection == DragDirection.YMIN && (int)(Settings.StartMagnitude) > EnumArray[EnumPos + delta])
                    {
                        Settings.EndMagnitude = (MagnitudeEnd)(EnumArray[EnumPos + delta]);
                        this.Refresh(true);
                    }
                }
            }
            dragDirection = DragDirection.None;
        }

        /// <summary>
        /// Works like the magnitude wheel, on the FreqStart list for the left half and the FreqStop
        /// list for the right half.
        /// </summary>
        private void RangeX_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            dragDirection = DragDirection.XMAX;
            startPoint = e.GetPosition(RangeX);
            if (RangeX.ActualWidth / 2 > startPoint.X)
            {
                dragDirection = DragDirection.XMIN;
            }

            if (dragDirection == DragDirection.XMAX)
            {
                List<int> lst2 = new List<int>();
                foreach (var x in Enum.GetValues(typeof(FreqStop)))
                {
                    lst2.Add((int)x);
                }

                EnumArray = lst2.OrderBy((a) => a).ToList();
                EnumPos = EnumArray.Select((a, i) => new { a, i }).Where((a) => a.a == (int)Settings.StopFrequency).FirstOrDefault().i
                    + ((e.Delta > 0) ? -1 : 1);
            }

            if (dragDirection == DragDirection.XMIN)
            {
                List<int> lst2 = new List<int>();
                foreach (var x in Enum.GetValues(typeof(FreqStart)))
                {
                    lst2.Add((int)x);
                }

                EnumArray = lst2.OrderBy((a) => a).ToList();
                EnumPos = EnumArray.Select((a, i) => new { a, i }).Where((a) => a.a == (int)Settings.StartFrequency).FirstOrDefault().i
                    + ((e.Delta > 0) ? -1 : 1);
            }

            {
                int delta = 0;
                if (EnumPos + delta >= 0 && EnumArray.Count() > EnumPos + delta)
                {
                    if (dragDirection == DragDirection.XMIN && (int)Settings.StopFrequency > EnumArray[EnumPos + delta])
                    {
                        Settings.StartFrequency = (FreqStart)(EnumArray[EnumPos + delta]);
                        this.Refresh(true);
                    }

                    if (dragDirection == DragDirection.XMAX && (int)Settings.StartFrequency < EnumArray[EnumPos + delta])
                    {
                        Settings.StopFrequency = (FreqStop)(EnumArray[EnumPos + delta]);
                        this.Refresh(true);
                    }
                }

            }
            dragDirection = DragDirection.None;
        }



        public AudioPlotterSettings Settings = new AudioPlotterSettings();

        public Action EndInitComplete;
        public Action LoadedComplete;

        /// <summary>
        /// The XAML content is loaded before base.BeginInit runs. A failure is shown and logged
        /// rather than passed on to the caller.
        /// </summary>
        public override void BeginInit()
        {
            try
            {
                this.InitializeComponent();
                base.BeginInit();
            }
            catch (Exception ex)
            {
                CatchException("AP", ex);
            }
        }

        /// <summary>
        /// The message holds up to two levels of inner exception and the stack trace, and only its
        /// first 1000 characters are shown. The hh format is a 12-hour hour field and FFFFFFF drops
        /// trailing zero fractions. File.WriteAllText does not create missing folders, so the crash
        /// folder under Personal must already exist for the log to be written.
        /// </summary>
        private static void CatchException(string source, Exception ex)
        {
            String innerException = "";
            if (ex.InnerException != null)
            {
                innerException = ex.InnerException.Message + "\r\n";
                if (ex.InnerException.InnerException != null)
                {
                    innerException += ex.InnerException.InnerException.Message + "\r\n";
                }
            }

            String crashMsg = ex.Message + "\r\n" + innerException + ex.StackTrace;
            MessageBox.Show("Uh-oh, something bad happenned. Crash has been logged to My Documents\\SOLRIZO SA01\\Crash folder.\r\n" + crashMsg.Substring(0, Math.Min(1000, crashMsg.Length)));
            string cTime = DateTime.Now.ToString("yyyy-MM-dd_hhmmss_FFFFFFF");
            string fileName = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\SOLRIZO SA01\\Crash-";
            fileName += source + "-" + cTime + ".log";
            File.WriteAllText(fileName, crashMsg);
        }

        /// <summary>
        /// Handlers are attached and ThemeSettings is built from the stored Theme here. If
        /// ActualWidth is still 0, Grapher returns at once, Axis stays empty and AddControlPoints
        /// returns at its DefaultX check; SizeChanged then does the first real draw.
        /// </summary>
        public override void EndInit()
        {
            base.EndInit();
            this.Loaded += this.AudioPlotter_OnLoad;
            this.SizeChanged += this.AudioPlotter_SizeChanged;
            this.Loaded += AudioPlotter_Loaded;
            this.ThemeSettings = new APThemeSettings(this.Theme);
            this.Grapher(this.ActualWidth, this.ActualHeight, true);
            AddControlPoints();
            this.Griddy.Background = this.ThemeSettings.Background;
            if (EndInitComplete != null) EndInitComplete();
        }

        public virtual void AudioPlotter_Loaded(object sender, RoutedEventArgs e)
        {
            if (LoadedComplete != null) LoadedComplete();
        }

        public void AudioPlotter_OnLoad(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Flags every layer so the next partial redraw draws them all again.
        /// </summary>
        public void setChanges()
        {
            for (int i = 0; i < this.Layers.Count; i++)
            {
                this.Layers[i].HasChanges = true;
            }
        }

        /// <summary>
        /// Use this for faster redraws.
        /// </summary>
        [Obsolete("Use this for faster redraw.")]
        public void Redraw()
        {
            this.Grapher(this.ActualWidth, this.ActualHeight, false);
        }

        /// <summary>
        /// Use this for faster redraws.
        /// </summary>
        /// <param name="isAsync"></param>
        [Obsolete("Ultra fast redraw.")]
        public void RedrawBit(bool isAsync)
        {
            if (!isAsync)
            {
                this.Grapher(this.ActualWidth, this.ActualHeight, false);
            }
        }

        /// <summary>
        /// Use this only when something major happens, as
        /// it will redraw the axis.
        /// </summary>
        [Obsolete("Stop using this. Really.")]
        public void Refresh()
        {
            this.Refresh(false);
        }

        /// <summary>
        ///  Use this only when something major happens, as
        ///  it will redraw the axis.
        /// </summary>
        /// <param name="keepControlPoints"></param>
        [Obsolete("Stop using this. Really. It's old.")]
        public virtual void Refresh(bool keepControlPoints)
        {
            // Rebuilds the axes and every curve. When keepControlPoints is false the points are
            // recreated at their new positions; when it is true they keep their old pixel
            // positions.
            this.Grapher(this.ActualWidth, this.ActualHeight, true);
            if (!keepControlPoints) AddControlPoints();
            if (OnRefresh != null) OnRefresh(keepControlPoints);
        }

        /// <summary>
        /// Any size change rescales all axes, so curves and control points are rebuilt at the new
        /// scale.
        /// </summary>
        public virtual void AudioPlotter_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            this.Grapher(this.ActualWidth, this.ActualHeight, true);
            this.AddControlPoints();
        }



        /// <summary>
        /// Used only as a sort key: Tweeter, Midrange and Woofer get 0, 1 and 2 in front so they
        /// sort in that order. "L_Woofer" becomes "L__2Woofer" and then "L_2Woofer".
        /// </summary>
        public string DirtyString(string s)
        {
            return s.Replace("Tweeter", "_0Tweeter").Replace("Midrange", "_1Midrange")
                .Replace("Woofer", "_2Woofer").Replace("__","_");
        }
        /// <summary>
        /// Drops digits that follow an underscore, renames zTotal, turns underscores into dots and
        /// trims dots at the ends, so "_1Mid_Left" is shown as "Mid.Left".
        /// </summary>
        public string CleanDisplayStr(string s)
        {
            var c = s;
            for (int i = 0; i < 10; i++)
            {
                c = c.Replace("_" + i.ToString(), "_");
            }
            c = c.Replace("zTotal","Total");
            c = c.Replace('_', '.');
            c = c.Trim('.');
            return c;
        }

        public void DrawLegend()
        {
            Legend.Items.Clear();
            // Layers whose name starts with NOLEGEND_ get no legend entry.
            foreach (var l in this.Layers.Where((a)=>!a.Name.StartsWith("NOLEGEND_")).OrderBy((a) => DirtyString(a.Name)))
            {
                Legend.Items.Add(
                    new LegendItem()
                    {
                        Description = CleanDisplayStr(l.Name),
                        Color1 = l.MagnitudeColor,
                        Color2 = l.PhaseColor,
                    }
                    );
            }
        }

        /// <summary>
        /// Shared frequency array for the Complex SetLayer overloads, which store nothing while it
        /// is null.
        /// </summary>
        public double[] DefaultFreq = null;

        /// <summary>
        /// Adds a Phase or Impedance Y axis and its title, and makes Grapher draw phase curves
        /// against the phase axis.
        /// </summary>
        public ChartRenderMode ChartSecondaryMode = ChartRenderMode.None;

        public GraphTypes GraphType;

        /// <summary>
        /// Draws one curve as a single open polyline. Points outside either axis range are skipped,
        /// and the line joins straight to the next point inside the range. Phase is drawn only
        /// against a phase axis, and a layer without phase data gets no phase curve.
        /// </summary>
        public void DrawLayer(sGraphLayer Layer, AxisType XAxis, AxisType YAxis)
        {
            double[] xValues = Layer.Frequency;
            double[] yValues = Layer.Magnitude;
            if (YAxis.AxisCategory == AxisKind.Phase)
            {
                yValues = Layer.Phase;
                if (yValues == null) return;
            }

            bool firstPoint = true;
            double j = 0, k2 = 0;
            StreamGeometry streamGeometry = new StreamGeometry();

            using (StreamGeometryContext context = streamGeometry.Open())
            {
                // yValues is indexed with the frequency index, so it must be at least as long as
                // Frequency.
                for (int i = 0; i < xValues.Length; i++)
                {
                    if (xValues[i] > XAxis.StopVal) continue;
                    if (xValues[i] < XAxis.StartVal) continue;
                    if (yValues[i] > YAxis.StopVal) continue;
                    if (yValues[i] < YAxis.StartVal) continue;

                    j = XAxis.Val2Point(xValues[i]);
                    k2 = YAxis.Val2Point(yValues[i]);

                    if (firstPoint)
                    {
                        context.BeginFigure(new Point(j, k2), false, false);
                        firstPoint = false;
                    }
                    else
                    {
                        context.LineTo(new Point(j, k2), true, true);
                    }
                }
                context.Close();
            }

            streamGeometry.Freeze();
            // Freezing makes the layer's brushes read-only from now on, including for the code
            // that supplied them.
            if (Layer.MagnitudeColor.CanFreeze)
                Layer.MagnitudeColor.Freeze();

            if (Layer.PhaseColor.CanFreeze)
                Layer.PhaseColor.Freeze();

            System.Windows.Shapes.Path path = new System.Windows.Shapes.Path
            {
                Data = streamGeometry,
                StrokeThickness = 1,
                SnapsToDevicePixels = true,
                Stroke = YAxis.AxisCategory == AxisKind.Phase ? Layer.PhaseColor : Layer.MagnitudeColor,
            };

            if (path.Stroke.CanFreeze)
                path.Stroke.Freeze();
            // Grapher finds this path again by the part of the name before the last underscore.
            // WPF accepts only identifier-like element names, so layer names must use letters,
            // digits and underscores.
            path.Name = "Graph_" + Layer.Name + "_" + Layer.GraphType.ToString();
            GraphLayer.Children.Add(path);
        }

        /// <summary>
        /// Redraw rebuilds the axes and clears every curve. Otherwise only the paths of changed
        /// layers are removed. Changed layers are then drawn again, with the legend. Hidden or
        /// zero-width controls are skipped entirely.
        /// </summary>
        public void Grapher(double Width, double Height, bool Redraw)
        {
            // Width 0 or a hidden control draws nothing and leaves HasChanges set, so the curves
            // are drawn on a later pass.
            if (Width == 0) return;
            if (!IsVisible) return;

            if (Redraw)
            {
                foreach (var x in this.Layers)
                {
                    x.HasChanges = true;
                }

                // Axis is replaced before any curve is drawn, so DrawLayer and later mouse
                // conversions use the new scales.
                var info = this.GridCalc(Width, Height, Settings);
                Axis = info.axisStorage;
                this.GridDraw(info);
            }

            List<int> rem = new List<int>();

            if (Redraw)
            {
                this.GraphLayer.Children.Clear();
            }

            if (!Redraw)     // Remove changed..
            {
                // Indices are collected from the highest down, so RemoveAt in the same order does
                // not shift later ones. Paths are matched by the layer name before the type suffix.
                for (int i = GraphLayer.Children.Count - 1; i >= 0; i += -1)
                {
                    var x = ((System.Windows.Shapes.Path)GraphLayer.Children[i]);
                    foreach (var lyr in this.Layers)
                    {
                        if (!lyr.HasChanges) continue;
                        if (x.Name.Remove(x.Name.LastIndexOf('_')) == "Graph_" + lyr.Name)
                        {
                            rem.Add(i);
                            break;
                        }
                    }
                }
                foreach (var x in rem)
                {
                    this.GraphLayer.Children.RemoveAt(x);
                }
            }

            // Changed layers are drawn on their own axes, and on the phase axis when there is one.
            foreach (sGraphLayer layer in this.Layers.Where(a => a.HasChanges && Axis.X.ContainsKey(a.XAxisKind)))
            {
                foreach (AxisType y in Axis.Y.Values.Where(a => a.AxisCategory == layer.YAxisKind || a.AxisCategory == AxisKind.Phase))
                    DrawLayer(layer, Axis.X[layer.XAxisKind], y);
            }
            DrawLegend();

            // Flags are cleared even for layers that were skipped because their X axis is missing,
            // so those are not drawn until the next full redraw or SetLayer.
            foreach (sGraphLayer layer in this.Layers)
            {
                layer.HasChanges = false;
            }
        }
    }
}
