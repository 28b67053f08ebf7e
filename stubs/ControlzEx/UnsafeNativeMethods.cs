// Stand-in for ControlzEx (not served here): user32's ReleaseCapture, as the title-bar drag calls it
// (Windows only at run time).
using System.Runtime.InteropServices;

namespace ControlzEx.Native
{
    public static class UnsafeNativeMethods
    {
        [DllImport("user32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool ReleaseCapture();
    }
}
