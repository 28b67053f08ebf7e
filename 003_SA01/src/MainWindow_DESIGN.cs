/*
 * Holds the settings model that is saved to XML and the window layout state kept inside it, plus
 * the named brush list shown in the UI. WindowModel groups analyzer, plotter and phosphor
 * settings; its XmlIgnore properties let controls bind to values stored in PhosphorSettings.
 * WindowSettingsState records the maximized state and the names of expanded widgets by walking the
 * visual tree, and later expands and pins the same widgets again.
 */
using SA01.FFTAnalyzer;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Xml.Serialization;
using Tools = SOLRIZO.UI.Tools;

namespace SA01
{
    public partial class MainWindow : WindowChromeWindow
    {
        /// <summary>
        /// Dependency property, so bindings are notified when MainWindow_PT2 assigns the brush
        /// list.
        /// </summary>
        public static readonly DependencyProperty BrushesProperty = DependencyProperty.Register("Brushes", typeof(List<KeyValuePair<string,Brush>>), typeof(MainWindow), new PropertyMetadata(null));

        public List<KeyValuePair<string, Brush>> Brushes
        {
            get { return (List<KeyValuePair<string, Brush>>)GetValue(BrushesProperty); }
            set { SetValue(BrushesProperty, value); }
        }

        public static IEnumerable<KeyValuePair<string, Color>> GetColors()
        {
            var properties = from prop in typeof(Colors).GetProperties() where typeof(Color).IsAssignableFrom(prop.PropertyType) select prop;

            foreach (var prop in properties)
            {
                yield return new KeyValuePair<string, Color>(prop.Name, (Color)prop.GetValue(null, null));
            }
        }

        /// <summary>
        /// The list begins with a "None" entry holding a null brush, followed by every public Brush
        /// property of the system Brushes class in reflection order.
        /// </summary>
        public static IEnumerable<KeyValuePair<string, Brush>> GetBrushes()
        {
            var properties = from prop in typeof(Brushes).GetProperties() where typeof(Brush).IsAssignableFrom(prop.PropertyType) select prop;

            IEnumerable<KeyValuePair<string, Brush>> Q1 = new KeyValuePair<string, Brush>[] { new KeyValuePair<string, Brush>("None", null) };

            return Q1.Concat(properties.Select(prop => new KeyValuePair<string, Brush>(prop.Name, (Brush)prop.GetValue(null, null))));
        }
        #region << *** SETTINGS CLASS *** >>
        /// <summary>
        /// Serialized inside WindowModel; only the public fields are written.
        /// </summary>
        public class WindowSettingsState
        {
            public bool IsMaximized = false;
            public List<string> MaximizedWidgets = new List<string>();

            public WindowSettingsState() { }

            /// <summary>
            /// It only ever sets Maximized and never restores a normal window. Widgets are matched
            /// by Name, so a widget without a matching name is left as is.
            /// </summary>
            public void SetState(MainWindow window)
            {
                if (IsMaximized)
                {
                    window.WindowState = WindowState.Maximized;
                }

                foreach (var item in FindVisualChildren<MicroWidget>(window))
                {
                    if (item != null)
                    {
                        if (MaximizedWidgets.Contains(item.Name))
                        {
                            item.IsExpanded = true;
                            // Calls the pin handler directly, as if the pin button had been
                            // clicked, so the expanded widget also ends up pinned.
                            item.Pin_Click(null, null);
                        }
                    }
                }

            }
            /// <summary>
            /// Unnamed expanded widgets are stored with an empty name.
            /// </summary>
            public WindowSettingsState(MainWindow window)
            {
                IsMaximized = window.WindowState == WindowState.Maximized;
                var ITEMS = FindVisualChildren<MicroWidget>(window);
                MaximizedWidgets.Clear();
                foreach (var item in ITEMS)
                {
                    if (item != null)
                    {
                        if (item.IsExpanded) { MaximizedWidgets.Add(item.Name); }
                    }
                }
            }

            /// <summary>
            /// Depth-first and parent-first; matches nested inside a match are returned too, and a
            /// null root yields nothing.
            /// </summary>
            public static IEnumerable<T> FindVisualChildren<T>(DependencyObject depObj) where T : DependencyObject
            {
                if (depObj != null)
                {
                    int i = 0;
                    for (i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
                    {
                        DependencyObject child = VisualTreeHelper.GetChild(depObj, i);
                        if (child != null && child is T)
                        {
                            yield return (T)child;
                        }

                        foreach (T childOfChild in FindVisualChildren<T>(child))
                        {
                            yield return childOfChild;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Serialized as a whole by the settings load and save; the setter of Analyzer raises
        /// change notification through SetField.
        /// </summary>
        public class WindowModel : Tools.ChangesNotifier
        {
            public WindowSettingsState WindowSettings = new WindowSettingsState();
            public bool IsAttatched = false;

            public FFTAnalyzerModel Analyzer
            {
                get
                {
                    return _Analyzer;
                }
                set
                {
                    SetField(ref _Analyzer, value);
                }
            }
            FFTAnalyzerModel _Analyzer = new FFTAnalyzerModel();

            public SOLRIZO.UI.AudioPlotter.AudioPlotterSettings PlotterSettings = new SOLRIZO.UI.AudioPlotter.AudioPlotterSettings();
            public SOLRIZO.UI.AudioPlotterBitmap.PhosphorSettings PhosphorSettings = new SOLRIZO.UI.AudioPlotterBitmap.PhosphorSettings();

            [XmlIgnore]
            public double Intensity { get { return PhosphorSettings.Intensity; } set { PhosphorSettings.Intensity = value; OnPropertyChanged(nameof(Intensity)); } }
            [XmlIgnore]
            public double Decay { get { return System.Math.Acos(1 - PhosphorSettings.Decay); } set { PhosphorSettings.Decay = 1 - System.Math.Cos(value); OnPropertyChanged(nameof(Decay)); } }
            [XmlIgnore]
            public bool Blur { get { return PhosphorSettings.Blur; } set { PhosphorSettings.Blur = value; OnPropertyChanged(nameof(Blur)); } }
            [XmlIgnore]
            public bool Pseudo3D { get { return PhosphorSettings.Pseudo3D; } set { PhosphorSettings.Pseudo3D = value; OnPropertyChanged(nameof(Pseudo3D)); } }
            
            public Tools.EnumList<SOLRIZO.UI.AudioPlotterBitmap.PhosphorSettings.PhosphorMode> PhosphorMode { get; set; } = new Tools.EnumList<SOLRIZO.UI.AudioPlotterBitmap.PhosphorSettings.PhosphorMode>(SOLRIZO.UI.AudioPlotterBitmap.PhosphorSettings.PhosphorMode.PhosphorTexture, true);
            public ObservableCollection<SOLRIZO.UI.AudioPlotterBitmap.BitmapOutput.DrawPreset> DisplayCharts { get; set; } = new ObservableCollection<SOLRIZO.UI.AudioPlotterBitmap.BitmapOutput.DrawPreset>();

            /// <summary>
            /// Removing the handler before adding it keeps one subscription when Deserialized runs
            /// on an object the constructor already hooked.
            /// </summary>
            void Init()
            {
                PhosphorMode.PropertyChanged -= PhosphorMode_PropertyChanged;
                PhosphorMode.PropertyChanged += PhosphorMode_PropertyChanged;
            }

            public WindowModel() : base()
            { Init(); }

            /// <summary>
            /// Deserialization may replace PhosphorMode, so the handler is attached again to the
            /// current instance.
            /// </summary>
            public override void Deserialized()
            {
                Init();
                base.Deserialized();
            }

            /// <summary>
            /// Only changes of Value are copied into PhosphorSettings.Mode, which the plotter
            /// reads.
            /// </summary>
            private void PhosphorMode_PropertyChanged(object sender, PropertyChangedEventArgs e)
            {
                if (e.PropertyName == "Value")
                {
                    this.PhosphorSettings.Mode = PhosphorMode.Value;
                }
            }
        }
        #endregion

    }
}
