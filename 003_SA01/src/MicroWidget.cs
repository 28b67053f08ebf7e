using System.Windows;
using System.Windows.Controls;
using MaterialDesignThemes.Wpf;

namespace SA01
{
    public class MicroWidget : Control
    {
        public static Card NoClickCard;

        public object TitleContent { get; set; }
        public object MicroContent { get; set; }
        public object DetailContent { get; set; }
        public bool IsPopupOpen { get; set; }
        public bool IsExpanded { get; set; }

        public void Pin_Click(object sender, RoutedEventArgs e)
        {
        }
    }
}
