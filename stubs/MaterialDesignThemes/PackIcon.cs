// Stand-in for MaterialDesignThemes' PackIcon (not served here): only the icon kinds the SA01
// window names, each drawn as a simple 24x24 geometry of this stand-in's own. The default template
// (Themes/Generic.xaml) fills the geometry with Foreground, scaled to the icon's size.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MaterialDesignThemes.Wpf
{
    public enum PackIconKind
    {
        WindowMinimize,
        WindowMaximize,
        WindowClose,
        Flashlight,
        TimerSand,
        CheckboxBlankOutline,
        CheckboxMarkedOutline,
        SineWave,
        Waves,
        ArrowExpandVertical,
        ArrowExpandHorizontal,
        Camera,
        Play
    }

    public class PackIcon : Control
    {
        static readonly Dictionary<PackIconKind, Geometry> geometries = new Dictionary<PackIconKind, Geometry>();

        static PackIcon()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(PackIcon), new FrameworkPropertyMetadata(typeof(PackIcon)));

            // Outlines with holes rely on the parser's default even-odd fill.
            const string box = "M3,3H21V21H3Z M5,5V19H19V5Z ";
            Add(PackIconKind.WindowMinimize, "M4,17H20V19H4Z");
            Add(PackIconKind.WindowMaximize, "M4,4H20V20H4Z M6,8V18H18V8Z");
            Add(PackIconKind.WindowClose, "M5,6.4L6.4,5L12,10.6L17.6,5L19,6.4L13.4,12L19,17.6L17.6,19L12,13.4L6.4,19L5,17.6L10.6,12Z");
            Add(PackIconKind.Flashlight, "M6,2H18V6L15,10V22H9V10L6,6Z M11,13V16H13V13Z");
            Add(PackIconKind.TimerSand, "M6,2H18V4H17V7.5L13.5,12L17,16.5V20H18V22H6V20H7V16.5L10.5,12L7,7.5V4H6Z M9,4V7L12,10.5L15,7V4Z M12,14L9,17.5V20H15V17.5Z M9,5H15V7H9Z");
            Add(PackIconKind.CheckboxBlankOutline, box);
            Add(PackIconKind.CheckboxMarkedOutline, box + "M7,12.5L8.4,11.1L10.5,13.2L15.6,8.1L17,9.5L10.5,16Z");
            Add(PackIconKind.SineWave, Wave(12, 7, 20, 1));
            Add(PackIconKind.Waves, Wave(7, 1.5, 20 / 3.0, 1) + Wave(12, 1.5, 20 / 3.0, 1) + Wave(17, 1.5, 20 / 3.0, 1));
            Add(PackIconKind.ArrowExpandVertical, "M12,2L17,7H13V17H17L12,22L7,17H11V7H7Z");
            Add(PackIconKind.ArrowExpandHorizontal, "M2,12L7,7V11H17V7L22,12L17,17V13H7V17Z");
            Add(PackIconKind.Camera, "M3,7H7.5L9,4.5H15L16.5,7H21V20H3Z M12,8.5A4.5,4.5 0 1 0 12,17.5A4.5,4.5 0 1 0 12,8.5Z M12,10.5A2.5,2.5 0 1 1 12,15.5A2.5,2.5 0 1 1 12,10.5Z");
            Add(PackIconKind.Play, "M8,5V19L19,12Z");
        }

        static void Add(PackIconKind kind, string data)
        {
            Geometry geometry = Geometry.Parse(data);
            geometry.Freeze();
            geometries[kind] = geometry;
        }

        /// <summary>
        /// A band 2*half thick that follows centre - amplitude*sin(x) from x=2 to x=22.
        /// </summary>
        static string Wave(double centre, double amplitude, double period, double half)
        {
            StringBuilder upper = new StringBuilder();
            StringBuilder lower = new StringBuilder();
            for (double x = 2; x <= 22.001; x += 0.5)
            {
                double y = centre - amplitude * Math.Sin(2 * Math.PI * (x - 2) / period);
                upper.Append(upper.Length == 0 ? "M" : "L").Append(Point(x, y - half));
                lower.Insert(0, "L" + Point(x, y + half));
            }
            return upper.ToString() + lower.ToString() + "Z ";
        }

        static string Point(double x, double y)
        {
            return x.ToString("0.##", CultureInfo.InvariantCulture) + "," + y.ToString("0.##", CultureInfo.InvariantCulture);
        }

        public static readonly DependencyProperty KindProperty = DependencyProperty.Register(
            "Kind", typeof(PackIconKind), typeof(PackIcon), new PropertyMetadata(PackIconKind.WindowMinimize, KindChanged));

        public PackIconKind Kind
        {
            get { return (PackIconKind)GetValue(KindProperty); }
            set { SetValue(KindProperty, value); }
        }

        /// <summary>
        /// In this stub Data is a Geometry, ready to draw; the library's PackIcon exposes Data as a
        /// read-only string of path markup instead.
        /// </summary>
        static readonly DependencyPropertyKey DataPropertyKey = DependencyProperty.RegisterReadOnly(
            "Data", typeof(Geometry), typeof(PackIcon), new PropertyMetadata(null));

        public static readonly DependencyProperty DataProperty = DataPropertyKey.DependencyProperty;

        /// <summary>
        /// The geometry of Kind, in a 24x24 box.
        /// </summary>
        public Geometry Data
        {
            get { return (Geometry)GetValue(DataProperty); }
        }

        public PackIcon()
        {
            SetValue(DataPropertyKey, geometries[Kind]);
        }

        static void KindChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            d.SetValue(DataPropertyKey, geometries[(PackIconKind)e.NewValue]);
        }
    }
}
