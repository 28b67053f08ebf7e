/*
 * Gives the custom title bar the behaviour of a standard window caption. A single left press hands
 * the drag to the OS by sending a non-client caption click to the window handle, which is read
 * through reflection. A double click toggles maximize and restore, and a right-button release
 * opens the system menu. The remaining handlers minimize, maximize, restore, toggle or close the
 * window.
 */
using ControlzEx.Native;
using ControlzEx.Standard;
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Input;

#region << *** WINDOW CHROME *** >>
namespace SA01
{

    public partial class MainWindow : WindowChromeWindow
    {
        /// <summary>
        /// Reads the non-public CriticalHandle of Window once, so each title-bar press can get the
        /// native window handle.
        /// </summary>
        static readonly PropertyInfo criticalHandlePropertyInfo = typeof(System.Windows.Window).GetProperty("CriticalHandle", BindingFlags.Instance | BindingFlags.NonPublic);

        static readonly object[] emptyObjectArray = new Object[] { };

        #region << *** Common Title Bar Event Handling *** >>
        void TitleBarGrid_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount == 1)
            {
                e.Handled = true;
                this.VerifyAccess();
                // The mouse capture is released so the OS can take the drag that the caption
                // message starts.
                UnsafeNativeMethods.ReleaseCapture();
                IntPtr hwnd = (IntPtr)criticalHandlePropertyInfo.GetValue(this, emptyObjectArray);
                Point position = this.PointToScreen(Mouse.GetPosition(this));
                Int32 x = (int)position.X;
                Int32 y = (int)position.Y;
                // lParam packs screen coordinates as x in the low 16 bits and y in the high 16
                // bits. x is masked to its 16 bits, so a negative x (a monitor left of the
                // primary) does not sign-extend into the y half.
                NativeMethods.SendMessage(hwnd, ControlzEx.Standard.WM.NCLBUTTONDOWN, new IntPtr((int)(HT.CAPTION)), new System.IntPtr((x & 0xFFFF) | (y << 16)));
                return;
            }
            // Presses with three or more clicks are ignored.
            if (e.ClickCount != 2)
            {
                return;
            }
            if (this.ResizeMode == System.Windows.ResizeMode.NoResize)
            {
                return;
            }
            e.Handled = true;
            // A window in CanMinimize mode is restored instead of maximized, as are maximized and
            // minimized windows.
            if ((this.WindowState == System.Windows.WindowState.Maximized || this.WindowState == System.Windows.WindowState.Minimized) || this.ResizeMode == System.Windows.ResizeMode.CanMinimize)
            {
                System.Windows.SystemCommands.RestoreWindow(this);
                return;
            }
            System.Windows.SystemCommands.MaximizeWindow(this);

        }
        /// <summary>
        /// The system menu opens where the right button was released.
        /// </summary>
        void TitleBarGrid_OnMouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            ControlzEx.Windows.Shell.SystemCommands.ShowSystemMenu(this, e);
        }
        #endregion



        #region << *** Common Window Button Handling *** >>
        void ButtonMinimizeOnClick(object sender, RoutedEventArgs e)
        {
            SystemCommands.MinimizeWindow(this);
        }

        void ButtonMaximizeOnClick(object sender, RoutedEventArgs e)
        {
            SystemCommands.MaximizeWindow(this);
        }

        void ButtonRestoreOnClick(object sender, RoutedEventArgs e)
        {
            SystemCommands.RestoreWindow(this);
        }

        #endregion

        private void WClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Toggles: a maximized window becomes normal, and a normal or minimized one is maximized.
        /// </summary>
        private void WRestore_Click(object sender, RoutedEventArgs e)
        {
            if (WindowState == System.Windows.WindowState.Maximized)
            {
                this.WindowState = System.Windows.WindowState.Normal;
            }
            else
            {
                this.WindowState = System.Windows.WindowState.Maximized;
            }

        }

        private void WMinimize_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = System.Windows.WindowState.Minimized;
        }


    }
}

#endregion
