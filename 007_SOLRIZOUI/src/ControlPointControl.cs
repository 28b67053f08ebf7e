/*
 * Draws one point on a plot as a themed control: either a filter point with a symbol for its kind
 * and Q, gain and frequency text, or a marker with its own info text. Each value lives in a
 * dependency property, and the CLR setters store it and then update the visible elements directly,
 * so values assigned through bindings or SetValue skip those updates. ControlType should be set
 * before Description, because Description picks its target text block from the current type.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;


namespace SOLRIZO.UI
{
    /// <summary>
    /// Interaction logic for ControlPointControl.xaml
    /// </summary>
    public partial class ControlPointControl : UserControl
    {

        public enum CPTheme { Light=1, Dark=2 }
        /// <summary>
        /// Values 1 to 10 are filter or processing kinds, 101 and 102 bound a range and 201 is a
        /// marker; SetCP has no case for Unknown, Mute, Biquad or the range values, so those show
        /// no symbol.
        /// </summary>
        public enum CPType { 
            Unknown = 0,
            LowShelf=1,
            HighShelf=2,
            LowPass=3,
            HighPass=4,
            PEQ=5,
            Gain=6,
            Invert=7,
            Mute=8,
            Biquad=9,
            AllPass=10,
            RangeStart=101,
            RangeStop=102,
            Marker=201
        }
        public static readonly DependencyProperty ThemeProperty =
            DependencyProperty.Register("Theme", typeof(CPTheme), typeof(ControlPointControl), new PropertyMetadata(CPTheme.Light));
        public static readonly DependencyProperty QProperty =
             DependencyProperty.Register("Q", typeof(Double), typeof(ControlPointControl), new PropertyMetadata(0.7));
        public static readonly DependencyProperty dBProperty =
             DependencyProperty.Register("dB", typeof(Double), typeof(ControlPointControl), new PropertyMetadata(-10d));
        public static readonly DependencyProperty FProperty =
             DependencyProperty.Register("F", typeof(Double), typeof(ControlPointControl), new PropertyMetadata(1000d));
        public static readonly DependencyProperty DescriptionProperty =
             DependencyProperty.Register("Description", typeof(String), typeof(ControlPointControl), new PropertyMetadata(""));
    public static readonly DependencyProperty ControlTypeProperty =
                 DependencyProperty.Register("ControlType", typeof(CPType), typeof(ControlPointControl), new PropertyMetadata(CPType.Unknown));


        public CPTheme Theme
        {
            set {
                SetValue(ThemeProperty, value);
                SetTheme(value);
            }
            get { return (CPTheme)GetValue(ThemeProperty); }
        }


        /// <summary>
        /// Changes the brush stored under brushName in place, so every element using that resource
        /// changes with it; the key must exist and hold a SolidColorBrush, since FindResource
        /// throws on a missing key and the cast yields null otherwise.
        /// </summary>
        void SetColor(string brushName, Color color)
        {
            (this.FindResource(brushName) as SolidColorBrush).Color = color;
        }

        void SetTheme(CPTheme theme)
        {
            // M is the foreground level and O the background level: Light gives black (M=0) over
            // white at alpha 150 (O=255), and Dark swaps them to white over black.
            byte M = 0,O=255;
            if (theme == CPTheme.Dark)
            {
                O = 0; M = 255;
            }

            SetColor("Foreground",Color.FromArgb(255, M,M,M));
            SetColor("Background", Color.FromArgb(150, O, O, O));
            SetColor("Border", Color.FromArgb(150, M, M, M));


            // The second set uses the same levels, with the foreground slightly translucent at
            // alpha 225.
            SetColor("Foreground2",Color.FromArgb(225, M, M, M));
            SetColor("Background2", Color.FromArgb(150, O, O, O));
            SetColor("Border2", Color.FromArgb(150, M, M, M));
        }
       public event OnPreviewEventHandler OnPreview;
       public delegate void OnPreviewEventHandler(object sender, string Name, Boolean isVisible);


       /// <summary>
       /// Entries are applied in dictionary enumeration order, and each Replace is case-sensitive.
       /// </summary>
       public Dictionary<string, string> simplify = new Dictionary<string, string>() {
           {"High-Pass","HP"},
           {"Low-Pass","LP"}
       };
        public string Simplify(string s)
        {
            string x = s;
            foreach (var item in simplify.Keys)
            {
                x = x.Replace(item, simplify[item]);
            }
            // Puts a space after each colon and then collapses a doubled space, so "High-Pass:100"
            // becomes "HP: 100", and "Low-Pass: 50" goes to "LP:  50" and then "LP: 50".
            x = x.Replace(":", ": ").Replace(":  ", ": ");
            return x;
        }
        public Double Q
        {
            set {
                SetValue(QProperty , value);
                // F2 shows the default 0.7 as "0.70Q"; dB uses one decimal ("-10.0dB") and F none,
                // rounding 1234.6 to "1235Hz", all with the current culture's decimal separator.
                xQ.Text = string.Format("{0:F2}Q", value);
            }
            get { 
                return (Double)GetValue(QProperty); 
            }
        }
        public Double dB
        {
            set {
                SetValue(dBProperty, value);
                xdB.Text = string.Format("{0:F1}dB", value);
            }
            get { 
                return (Double)GetValue(dBProperty); 
            }
        }
        public Double F
        {
            set {
                SetValue(FProperty, value);
                xF.Text = string.Format("{0:F0}Hz", value);
            }
            get { 
                return (Double)GetValue(FProperty); 
            }
        }
        public string Description
        {
            set {
                SetValue(DescriptionProperty, value);
                // Markers show the raw text in their info block; every other type gets the
                // simplified text in the description block.
                if (ControlType != CPType.Marker)
                    xDescription.Text = string.Format("{0}", Simplify(value));
                else
                {
                    cMarkerInfo.Text =value;
                }
            }
            get { return (string)GetValue(DescriptionProperty); }
        }
        public CPType ControlType
        {
            set {
                SetValue(ControlTypeProperty, value);
                SetCP(value);
            }
            get { return (CPType)GetValue(ControlTypeProperty); }
        }

        /// <summary>
        /// Resets the symbol area first: every UIElement on SymbolCanvas is collapsed, the two
        /// point elements are shown and the marker parts hidden, and then the switch turns on the
        /// one element that matches C.
        /// </summary>
        public void SetCP(CPType C)
        {
            foreach (var item in SymbolCanvas.Children)
            {
                if(item is UIElement)
                    ((UIElement)item).Visibility = Visibility.Collapsed;
            }
            cPoint.Visibility = Visibility.Visible;
            cPoint2.Visibility = Visibility.Visible;
            cMarker.Visibility = Visibility.Collapsed;
            cMarkerHotspot.Visibility = Visibility.Collapsed;


            switch (C)
            {
                case CPType.HighPass:
                    HighPass.Visibility = Visibility.Visible;
                    break;

                case CPType.HighShelf:
                    HighShelf.Visibility = Visibility.Visible;
                    break;

                case CPType.LowPass:
                    LowPass.Visibility = Visibility.Visible;
                    break;

                // PEQ is drawn with the Notch symbol.
                case CPType.PEQ:
                    Notch.Visibility = Visibility.Visible;
                    break;

                case CPType.LowShelf:
                    LowShelf.Visibility = Visibility.Visible;
                    break;
                case CPType.AllPass:
                    AllPass.Visibility = Visibility.Visible;
                    break;

                case CPType.Gain:
                    Gain.Visibility = Visibility.Visible;
                    break;

                case CPType.Invert:
                    PhaseInvert.Visibility = Visibility.Visible;
                    break;

                // A marker hides both point elements and shows its own shape, info text and
                // hotspot instead.
                case CPType.Marker:
                    cMarker.Visibility = Visibility.Visible;
                    cMarkerCanvas.Visibility = Visibility.Visible;
                    cMarkerInfo.Visibility = Visibility.Visible;
                    cMarkerHotspot.Visibility = Visibility.Visible;
                    cPoint.Visibility = Visibility.Collapsed;
                    cPoint2.Visibility = Visibility.Collapsed;
                    break;
            }
        }

        public  ControlPointControl()
        {
            InitializeComponent();
        }
        public Boolean IsDragging=false;
        /// <summary>
        /// Only ShowLegend and HideLegend change this flag; the mouse handlers read it to decide
        /// whether to raise OnPreview.
        /// </summary>
        private Boolean isLegendVisible = false;


        public void ShowLegend()
        {
            // Markers never show the legend, as their text goes to the marker info block.
            if (ControlType == CPType.Marker)
                return;
            if (!isLegendVisible)
            {
                DescRec.Visibility = Visibility.Visible;
                DescGrid.Visibility = Visibility.Visible;
                isLegendVisible = true;
            }
        }
        public void HideLegend()
        {
            if (isLegendVisible)
            {
                DescRec.Visibility = Visibility.Collapsed;
                DescGrid.Visibility = Visibility.Collapsed;
                isLegendVisible = false;
                // Listeners get false only when the panel was open, so repeated calls raise
                // nothing.
                OnPreview?.Invoke(this, this.Name, false);
            }
        }

        /// <summary>
        /// Raises a preview request only while the legend is closed; the handler leaves
        /// isLegendVisible unchanged.
        /// </summary>
        private void Ellipse_MouseEnter(object sender, MouseEventArgs e)
        {
            if (OnPreview != null && !isLegendVisible)
            {
                OnPreview(this, this.Name, true);
            }
        }

        /// <summary>
        /// Mirrors MouseEnter: false is raised only while the legend is open.
        /// </summary>
        private void Ellipse_MouseLeave(object sender, MouseEventArgs e)
        {
            if (OnPreview != null && isLegendVisible)
            {
                OnPreview(this, this.Name, false);
            }
        }
    }
}
