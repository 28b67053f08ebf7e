// Stand-in for MaterialDesignThemes' Card (not served here): a content control whose default
// template (Themes/Generic.xaml) draws a paper-coloured surface with a soft shadow.
using System.Windows;
using System.Windows.Controls;

namespace MaterialDesignThemes.Wpf
{
    public class Card : ContentControl
    {
        static Card()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(Card), new FrameworkPropertyMetadata(typeof(Card)));
        }
    }
}
