// Stand-in for MaterialDesignThemes' ButtonProgressAssist (not served here): the two attached
// properties the SA01 window sets. The MaterialDesignFlatButton template shows a progress bar
// while IsIndicatorVisible is true, running without end while IsIndeterminate is true.
using System.Windows;

namespace MaterialDesignThemes.Wpf
{
    public static class ButtonProgressAssist
    {
        public static readonly DependencyProperty IsIndicatorVisibleProperty = DependencyProperty.RegisterAttached(
            "IsIndicatorVisible", typeof(bool), typeof(ButtonProgressAssist), new FrameworkPropertyMetadata(false));

        public static void SetIsIndicatorVisible(DependencyObject element, bool value)
        {
            element.SetValue(IsIndicatorVisibleProperty, value);
        }

        public static bool GetIsIndicatorVisible(DependencyObject element)
        {
            return (bool)element.GetValue(IsIndicatorVisibleProperty);
        }

        public static readonly DependencyProperty IsIndeterminateProperty = DependencyProperty.RegisterAttached(
            "IsIndeterminate", typeof(bool), typeof(ButtonProgressAssist), new FrameworkPropertyMetadata(false));

        public static void SetIsIndeterminate(DependencyObject element, bool value)
        {
            element.SetValue(IsIndeterminateProperty, value);
        }

        public static bool GetIsIndeterminate(DependencyObject element)
        {
            return (bool)element.GetValue(IsIndeterminateProperty);
        }
    }
}
