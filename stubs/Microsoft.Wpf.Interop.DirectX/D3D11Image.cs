// Stand-in for Microsoft.Wpf.Interop.DirectX (not served here): a D3DImage with the members
// D3DViewer calls. It shares no Direct3D 9 surface with Direct3D 11, so OnRender is never
// called and nothing is composed through it; D3DViewer's software fallback (SWFallBack) shows
// the bitmap instead.
using System;
using System.Windows.Interop;

namespace Microsoft.Wpf.Interop.DirectX
{
    public class D3D11Image : D3DImage
    {
        public D3D11Image(double dpiX, double dpiY) : base(dpiX, dpiY) { }

        public IntPtr WindowOwner { get; set; }

        public Action<IntPtr, bool> OnRender { get; set; }

        public void SetPixelSize(int pixelWidth, int pixelHeight) { }

        public void RequestRender() { }
    }
}
