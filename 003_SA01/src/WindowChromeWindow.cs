using System.Windows;

namespace SA01
{
    public class WindowChromeWindow : Window
    {
    }
}
