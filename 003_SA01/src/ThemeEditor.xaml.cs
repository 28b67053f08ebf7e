/*
 * A window that edits a list of DrawPreset items through a ThemePreset object set as the data
 * context of the presets element. When it is built from a caller's collection, that same
 * collection is the one edited, so additions and removals show up directly for the caller. After
 * each add or remove the window resizes to one fixed-width slot per preset and moves to the
 * bottom-right corner of the screen's work area.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using SOLRIZO.UI;
using static SOLRIZO.UI.AudioPlotter;
using static SOLRIZO.UI.AudioPlotterBitmap.BitmapOutput;
using SOLRIZO.UI.Tools;

namespace SA01 {
    public partial class ThemeEditor : Window {

        /// <summary>
        /// Used as is by the parameterless constructor and replaced by the constructor that takes a
        /// list.
        /// </summary>
        private ThemePreset themePreset = new ThemePreset();

        public class ThemePreset : ChangesNotifier {
            public ObservableCollection<string> PresetSets { get; set; }
                = new ObservableCollection<string>(){
                    "Overlay","Phosphor", "3D"
                };
            public string Description { get; set; }
            public ObservableCollection<DrawPreset> Presets { get; set; } = new ObservableCollection<DrawPreset>();
            public EnumList<DrawShape> Shapes { get; set; } = new EnumList<DrawShape>();
            public EnumList<DrawSource> Sources { get; set; } = new EnumList<DrawSource>();
            public EnumList<MarkerShape> MarkerShapes { get; set; } = new EnumList<MarkerShape>();
            public EnumList<MarkerSource> MarkerSources { get; set; } = new EnumList<MarkerSource>();
            public void NewPreset() {
                // A fresh preset starts named "New" with intensity 1, hue 60 and shown on the
                // overlay.
                Presets.Add(new DrawPreset() { Name="New", Intensity=1, Hue=60, OnOverlay=true });
            }
        }

        public ThemeEditor() {
            InitializeComponent();
            presets.DataContext = themePreset;
        }

        public ThemeEditor(ObservableCollection<DrawPreset> presetsList) {
            InitializeComponent();            
            // Assigns the caller's collection by reference, so edits here change the caller's
            // list.
            themePreset = new ThemePreset() { Presets = presetsList };
            presets.DataContext = themePreset;
            ResizeToContent();
        }
        public void ResizeToContent() {
            // 97 per preset plus 52, e.g. three presets give 343; the height is left as it is.
            this.Width = 97 * themePreset.Presets.Count + 52;
            Rect rect = SystemParameters.WorkArea;
            // Aligns the right and bottom edges with the work area, which excludes the taskbar.
            this.Left = rect.Right - this.Width;
            this.Top = rect.Bottom - this.Height;
        }
        private void Button_Click(object sender, RoutedEventArgs e) {
            themePreset.NewPreset();
            ResizeToContent();
        }

        private void Button_Click_1(object sender, RoutedEventArgs e) {
            // The clicked button's DataContext is taken to be the preset to remove.
            DrawPreset preset= (DrawPreset) (sender as Button).DataContext;
            themePreset.Presets.Remove(preset);
            ResizeToContent();
        }
    }
}
