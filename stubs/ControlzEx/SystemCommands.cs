// Stand-in for ControlzEx (not served here): opens the window's system menu where the mouse
// button was released, through WPF's own SystemCommands.
using System.Windows;
using System.Windows.Input;

namespace ControlzEx.Windows.Shell
{
    public static class SystemCommands
    {
        public static void ShowSystemMenu(Window window, MouseButtonEventArgs e)
        {
            // WPF wants the point in device-independent screen units; PointToScreen gives pixels.
            Point position = window.PointToScreen(e.GetPosition(window));
            PresentationSource source = PresentationSource.FromVisual(window);
            if (source != null && source.CompositionTarget != null)
            {
                position = source.CompositionTarget.TransformFromDevice.Transform(position);
            }
            System.Windows.SystemCommands.ShowSystemMenu(window, position);
        }
    }
}
