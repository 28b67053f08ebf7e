// Stand-in for ControlzEx (not served here): user32's SendMessage and the message and hit-test
// codes the title-bar drag sends (Windows only at run time).
using System;
using System.Runtime.InteropServices;

namespace ControlzEx.Standard
{
    public enum WM
    {
        NCLBUTTONDOWN = 0x00A1
    }

    public enum HT
    {
        CAPTION = 2
    }

    public static class NativeMethods
    {
        [DllImport("user32.dll", EntryPoint = "SendMessageW")]
        public static extern IntPtr SendMessage(IntPtr hWnd, WM msg, IntPtr wParam, IntPtr lParam);
    }
}
