using System;
using System.Windows;

namespace SA01
{
    /// <summary>
    /// Base of the windows that draw their own title bar: the EmptyWindow style (App.xaml) takes the
    /// system frame away and keeps the resize border.
    /// </summary>
    public class WindowChromeWindow : Window
    {
        /// <summary>
        /// A frameless window maximized by the system reaches past the screen by its resize border,
        /// so that much border keeps the title bar and the window buttons on screen.
        /// </summary>
        protected override void OnStateChanged(EventArgs e)
        {
            base.OnStateChanged(e);
            BorderThickness = WindowState == WindowState.Maximized ? SystemParameters.WindowResizeBorderThickness : new Thickness(0);
        }
    }
}
