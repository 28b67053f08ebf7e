/*
 * Shows a CPU-side pixel bitmap in a WPF control by copying it each frame into a Direct3D 11
 * texture and drawing it onto the shared surface of a D3D11Image. Init must run first: it stores
 * the bitmap, builds the device, shaders and a single full-screen triangle through InitD3D, and
 * hooks DoRender as the image's render callback. Render then takes new bitmaps and requests
 * frames. DoRender rebuilds its render target from the shared surface when the surface or size
 * changes, and updateBuffer copies pixel rows into a dynamic texture before the draw. The
 * ForceUpdate flag carries the need to rebuild between these steps, and SWFallBack switches
 * display to a plain WPF image source when Direct3D setup fails.
 */
using Microsoft.Wpf.Interop.DirectX;
using SharpDX;
using SharpDX.D3DCompiler;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml.Serialization;
using Color = SharpDX.Color;
using Device = SharpDX.Direct3D11.Device;
using MapFlags = SharpDX.Direct3D11.MapFlags;

namespace SOLRIZO.UI.DX11
{
    /// <summary>
    /// Interaction logic for D11ImageViewer.xaml
    /// </summary>
    public partial class D3DViewer : UserControl
    {
        /// <summary>
        /// Set by Init when InitD3D throws. From then on, Render shows the bitmap's own WPF image
        /// source, and both DoRender and Resize return at once.
        /// </summary>
        [XmlIgnore]
        public bool SWFallBack = false;

        /// <summary>
        /// Stays null in the designer, since the constructor returns before creating it; the
        /// finalizer checks this.
        /// </summary>
        private D3D11Image InteropImage;

        Texture2D backBuffer = null;
        DeviceContext context = null;
        RenderTargetView renderView = null;
        Surface surface = null;
        SharpDX.D3DCompiler.CompilationResult vertexShaderByteCode;
        VertexShader vertexShader;

        SharpDX.D3DCompiler.CompilationResult pixelShaderByteCode;
        PixelShader pixelShader;
        InputLayout layout;
        SharpDX.Direct3D11.Buffer vertices;


        /// <summary>
        /// tex1 is the dynamic texture that updateBuffer fills from the bitmap each frame, and
        /// tex1View binds it to pixel shader slot 0; initBuffer rebuilds both when the bitmap size
        /// changes.
        /// </summary>
        Texture2D tex1 = null;
        ShaderResourceView tex1View = null;
        Texture2D tex2 = null;
        ShaderResourceView tex2View = null;
        /// <summary>
        /// This device's own handle to the D3D11Image's shared surface, opened in DoRender and
        /// wrapped by _renderTargetView as the draw target.
        /// </summary>
        Texture2D directx11Texture = null;
        Texture2D renderTexture = null;
        RenderTargetView renderTextureView = null;
        Surface surface2 = null;
        private int Width;
        private int Height;
        /// <summary>
        /// Last surface pointer passed in by D3D11Image; a different pointer in DoRender means a
        /// new surface and a new render target view.
        /// </summary>
        private IntPtr _resourcePointer;
        public volatile bool isInit = false;
        /// <summary>
        /// Set at the start of Init, before InitD3D runs; the finalizer releases Direct3D objects
        /// only when it is true.
        /// </summary>
        private bool gotInit = false;

        [XmlIgnore]
        public string ErrorStatus;

        /// <summary>
        /// In design mode the constructor returns before creating the D3D11Image and before
        /// subscribing to SizeChanged. A failure in the try block is logged by CatchException, and
        /// the subscription still happens.
        /// </summary>
        public D3DViewer()
        {
            try
            {
                this.InitializeComponent();

                if (DesignerProperties.GetIsInDesignMode(this))
                {
                    return;
                }

                InteropImage = new D3D11Image(96, 96);
                ImageHost.Source = InteropImage;
            }
            catch (Exception ex)
            {
                CatchException("D3DI", ex);
            }


            this.SizeChanged += OnSizeChanged;
        }

        /// <summary>
        /// Joins the exception message, at most two levels of inner-exception messages and the
        /// stack trace. It shows only the first 1000 characters but writes the full text to a crash
        /// log under My Documents, named from source and a timestamp.
        /// </summary>
        private static void CatchException(string source, Exception ex)
        {



            string innerExceptionStr = "";

            if (ex.InnerException != null)
            {
                innerExceptionStr = ex.InnerException.Message + "\r\n";
                if (ex.InnerException.InnerException != null)
                {
                    innerExceptionStr += ex.InnerException.InnerException.Message + "\r\n";
                }
            }

            string msg = ex.Message + "\r\n" + innerExceptionStr + ex.StackTrace;
            MessageBox.Show("Uh-oh, something bad happenned. Crash has been logged to My Documents\\SOLRIZO SA01\\Crash folder." + "\r\n" + msg.Substring(0, Math.Min(1000, msg.Length)));

            string timestamp = DateTime.Now.ToString("yyyy-MM-dd_hhmmss_FFFFFFF");
            var docs = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            string path = docs + "\\SOLRIZO SA01\\Crash-";
            path += source + "-" + timestamp + ".log";
            File.WriteAllText(path, msg);

        }
        public static Stream GenerateStreamFromString(string s)
        {
            var stream = new MemoryStream();
            // ASCII encoding writes one byte per character and turns each character outside the
            // ASCII range into '?'.
            byte[] data = System.Text.Encoding.ASCII.GetBytes(s);
            stream.Write(data, 0, data.Length);
            // Rewinds so that a reader starts at the first byte rather than at the end left by
            // Write.
            stream.Position = 0;
            return stream;
        }

        private int bmpW;
        private int bmpH;
        private int texW;
        private int texH;

        /// <summary>
        /// Precondition: bitmap must already be set, since the vertex data and viewport read its
        /// size, and Init assigns it first. Errors are shown in a message box and rethrown to Init.
        /// </summary>
        public void InitD3D(IntPtr resourcePointer)
        {
            try
            {




                // A zero width and height in ModeDescription let DXGI take the buffer size from
                // the window's client area.
                SwapChainDescription swapChainDescription = new SwapChainDescription
                {
                    OutputHandle = resourcePointer,
                    BufferCount = 1,
                    Flags = SwapChainFlags.AllowModeSwitch,
                    IsWindowed = true,
                    ModeDescription = new ModeDescription(0, 0, new Rational(60, 1), Format.B8G8R8A8_UNorm),
                    SampleDescription = new SampleDescription(1, 0),
                    SwapEffect = SwapEffect.Discard,
                    Usage = Usage.RenderTargetOutput | Usage.Shared
                };

                Device.CreateWithSwapChain(DriverType.Hardware, DeviceCreationFlags.BgraSupport, swapChainDescription, out _device, out _swapChain);
                context = _device.ImmediateContext;


                // create a view of our render target, which is the backbuffer of the swap chain we just created
                backBuffer = Texture2D.FromSwapChain<Texture2D>(_swapChain, 0);
                renderView = new RenderTargetView(_device, backBuffer);
                surface = backBuffer.QueryInterface<Surface>();


                string vertShaderSource = "";
                using (Stream str = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("SOLRIZO.UI.DX11.minitri.fx"))
                using (StreamReader reader = new StreamReader(str))
                {
                    vertShaderSource = reader.ReadToEnd();
                }
                // Both entry points come from the one embedded source: VS is compiled as a vs_4_0
                // vertex shader and PS as a ps_4_0 pixel shader.
                vertexShaderByteCode = ShaderBytecode.Compile(vertShaderSource, "VS", "vs_4_0");
                pixelShaderByteCode = ShaderBytecode.Compile(vertShaderSource, "PS", "ps_4_0");

                vertexShader = new VertexShader(_device, vertexShaderByteCode);
                pixelShader = new PixelShader(_device, pixelShaderByteCode);

                // The layout is checked against the vertex shader's input signature. Each vertex
                // is two float4 values, POSITION at byte 0 and COLOR at byte 16, so this must
                // match what VS declares or the constructor throws.
                layout = new InputLayout(
                    _device,
                    ShaderSignature.GetInputSignature(vertexShaderByteCode),
                    new[]
                    {
                        new InputElement("POSITION", 0, Format.R32G32B32A32_Float, 0, 0),
                        new InputElement("COLOR", 0, Format.R32G32B32A32_Float, 16, 0)
                    });

                int texWidth = bitmap.PixelWidth;
                int texHeight = bitmap.PixelHeight;

                // The clip-space points (-1,3), (3,-1) and (-1,-1) form one triangle that covers
                // the whole -1..1 viewport square, so Draw(3, 0) fills the target. The second
                // float4 of each vertex passes the bitmap width and height through the COLOR slot.
                vertices = SharpDX.Direct3D11.Buffer.Create(_device, BindFlags.VertexBuffer, new[]
                {
                   new Vector4(-1f, 3f, 1.0f, 1)      , new Vector4(texWidth, texHeight, 0,1),  
                    new Vector4(3f, -1f, 1.0f, 1)      , new Vector4(texWidth, texHeight, 0,1), 
                    new Vector4(-1f, -1f, 1.0f, 1)     ,new Vector4(texWidth   , texHeight, 1, 1)
                });

                // The stride is two Vector4s, 32 bytes: one POSITION and one COLOR per vertex.
                var vertexBufferBinding = new VertexBufferBinding(vertices, Utilities.SizeOf<Vector4>() * 2, 0);

                context.InputAssembler.InputLayout = layout;
                context.InputAssembler.PrimitiveTopology = PrimitiveTopology.TriangleList;
                context.InputAssembler.SetVertexBuffers(0, vertexBufferBinding);

                context.VertexShader.Set(vertexShader);

                // This viewport uses the bitmap size; DoRender replaces it with the control's
                // pixel size once it binds the shared surface.
                context.Rasterizer.SetViewport(new Viewport(0, 0, texWidth, texHeight));

                context.PixelShader.Set(pixelShader);

                context.OutputMerger.SetTargets(renderView);

            }
            catch (Exception ex)
            {
                MessageBox.Show("DX Init error: " + ex.Message + "\r\nStack trace: " + ex.StackTrace);
                throw;
            }
        }

        private FastBitmap bitmap = null;
        /// <summary>
        /// Must run before Render can draw. The bitmap is created first because InitD3D reads its
        /// size.
        /// </summary>
        public void Init(Window parentWindow, int width, int height)
        {
            gotInit = true;
            bitmap = BitmapFactory.New(width, height);
            IntPtr parentWindowPtr = new WindowInteropHelper(parentWindow).Handle;
            try
            {
                InitD3D(parentWindowPtr);

            }
            catch (Exception ex)
            {
                ErrorStatus = ex.Message;
                MessageBox.Show(ErrorStatus);
                 // On failure, ErrorStatus keeps the message and the method returns before
                 // OnRender is wired, so DoRender is never called.
                 SWFallBack = true;
                return;
            }
            InteropImage.SetPixelSize(width, height);
            InteropImage.WindowOwner = parentWindowPtr;

            InteropImage.OnRender = DoRender;
            // Setting ForceUpdate makes the first DoRender open the shared surface and build tex1.
            ForceUpdate = true;
            InteropImage.RequestRender();
        }
        DataStream dataStream = null;
        /// <summary>
        /// Rebuilds tex1 and the vertex buffer when asked, or when the bitmap size differs from
        /// bmpW/bmpH, then copies every bitmap row into tex1. Clearing ForceUpdate here is what
        /// ends the rebuild cycle that DoRender starts.
        /// </summary>
        private void updateBuffer(bool ReInit)
        {

            if (ReInit || (bitmap.PixelWidth != bmpW || bitmap.PixelHeight != bmpH))
            {


                ForceUpdate = false;
                disposeBuffer();
                initBuffer();
            }

            // WriteDiscard needs a Dynamic texture with CPU write access, which is how initBuffer
            // creates tex1. The previous contents are discarded, so every mapped row has to be
            // rewritten. The map hands back a new stream, so the one held so far is released
            // first.
            Utilities.Dispose(ref dataStream);
            DataBox dBox = context.MapSubresource(tex1, 0, MapMode.WriteDiscard, MapFlags.None, out dataStream);



            // numRows holds the row pitch in pixels, at 4 bytes per BGRA pixel: a row padded to a
            // 4096-byte pitch gives 1024.
            int numRows = dBox.RowPitch / 4;
            // When the map yields no data pointer the copy is skipped, but the texture is still
            // unmapped.
            if (dBox.IsEmpty == false)
                for (int i = 0; i < bmpH; i++)
                {
// Each write copies the bmpW * 4 bytes of source row i to offset i * RowPitch in the mapped
// texture. For example, with bmpW = 1000 the source row starts at i * 4000.
dataStream.Position = (long)i * numRows * 4;
dataStream.Write(bitmap.pixelBuffer,i * bmpW * 4, bmpW * 4);
                }


            // Unmapping returns the texture to the GPU before DoRender issues the draw that reads
            // it.
            context.UnmapSubresource(tex1, 0);
        }

        /// <summary>
        /// Releases the shader view before the texture it wraps, then any held map stream;
        /// Utilities.Dispose also sets each field to null.
        /// </summary>
        private void disposeBuffer()
        {
            if (tex1View != null)
            {
                Utilities.Dispose(ref tex1View);
            }
            if (tex1 != null)
            {
                Utilities.Dispose(ref tex1);
            }
            if (dataStream != null)
            {
                Utilities.Dispose(ref dataStream);
            }
        }

        /// <summary>
        /// Caches the bitmap size in bmpW/bmpH, which updateBuffer compares against to detect
        /// resizes. It then builds a new tex1, its view, and a vertex buffer carrying that size.
        /// </summary>
        private void initBuffer()
        {
            bmpW =(int) bitmap.PixelWidth;
            bmpH = (int)bitmap.PixelHeight;
            // Rounds each side down to a multiple of 32 and adds 32: bmpW = 1000 gives 992 + 32 =
            // 1024, and an exact 1024 gives 1056.
            int newRplane = bmpW / 32 * 32 + 32;
            int newCplane = bmpH / 32 * 32 + 32;
            dataStream = new DataStream(4 * newRplane * newCplane, true, true);

            // Dynamic usage with CPU write access is what permits the WriteDiscard map in
            // updateBuffer; shaders can read the texture but cannot draw into it.
            tex1 = new Texture2D(_device,
                           new Texture2DDescription()
                           {
                               Width = bmpW,
                               Height = bmpH,
                               ArraySize = 1,
                               BindFlags = BindFlags.ShaderResource,
                               Usage = ResourceUsage.Dynamic,
                               CpuAccessFlags = CpuAccessFlags.Write,
                               Format = Format.B8G8R8A8_UNorm,
                               MipLevels = 1,
                               OptionFlags = ResourceOptionFlags.None,
                               SampleDescription = new SampleDescription(1, 0),
                           });
            tex1View = new ShaderResourceView(_device, tex1);
            context.PixelShader.SetShaderResource(0, tex1View);

            // The old vertex buffer is released, and the new one is bound at slot 0 with the same
            // 32-byte stride so that the shader sees the new bitmap size.
            Utilities.Dispose(ref vertices);
            vertices = SharpDX.Direct3D11.Buffer.Create(_device, BindFlags.VertexBuffer, new[]
            {
                new Vector4(-1f, 3f, 1.0f, 1)      , new Vector4(bmpW, bmpH, 0,1),
                new Vector4(3f, -1f, 1.0f, 1)      , new Vector4(bmpW, bmpH, 0,1),
                new Vector4(-1f, -1f, 1.0f, 1)     , new Vector4(bmpW, bmpH, 1,1)
            });
            var vertexBufferBinding = new VertexBufferBinding(vertices, Utilities.SizeOf<Vector4>() * 2, 0);

            context.InputAssembler.SetVertexBuffers(0, vertexBufferBinding);
        }
        /// <summary>
        /// Sizes the interop surface to the control's size in device pixels, rounding up: an
        /// ActualWidth of 401 at a 1.5 scale gives 601.5, so 602 pixels.
        /// </summary>
        private void Resize()
        {
            if (SWFallBack)
            {
                return;
            }
            var hwndTarget = PresentationSource.FromVisual(this).CompositionTarget as HwndTarget;
            if (hwndTarget != null)
            {
                // M11 of TransformToDevice is the horizontal scale from device-independent units
                // to pixels, 1.0 at 96 DPI and 1.5 at 144 DPI; it is used for the height as well.
                this.dpiScale = hwndTarget.TransformToDevice.M11;
            }

            // Force DirextX to change backbuffer size, otherwise scaled DX-image will apear.
            int newWidth = (int)(this.ActualWidth < 0 ? 0 : Math.Ceiling(this.ActualWidth * this.dpiScale));
            int newHeight = (int)(this.ActualHeight < 0 ? 0 : Math.Ceiling(this.ActualHeight * this.dpiScale));
            this.InteropImage.SetPixelSize(newWidth, newHeight);
        }

        private void OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            this.Resize();
            // Setting the flag after resizing makes the next DoRender rebuild the render target
            // view for the resized surface.
            this.ForceUpdate = true;
        }

        private void OnClosing(object sender, CancelEventArgs e)
        {
        }

        private void OnCompositionTargetRendering(object sender, EventArgs e)
        {

        }

        private bool isFirstBitmap = true;
        /// <summary>
        /// A different bitmap object, the first call or a size change stores the bitmap and sets
        /// ForceUpdate. In fallback mode it also points ImageHost at the bitmap's Source3 once,
        /// then calls Invalidate2 on every call instead of requesting a Direct3D frame.
        /// </summary>
        public void Render(FastBitmap fastBitmap)
        {
            if (bitmap != fastBitmap || this.isFirstBitmap || fastBitmap.PixelWidth != bitmap.PixelWidth || fastBitmap.PixelHeight != bitmap.PixelHeight)
            {
                bitmap = fastBitmap;
                isFirstBitmap = false;
                ForceUpdate = true;
                if (SWFallBack)
                {
                    ImageHost.Source = fastBitmap.Source3;
                }
            }
            if (SWFallBack)
            {
                fastBitmap.Invalidate2();
                return;
            }
            this.InteropImage.RequestRender();
        }

        volatile bool pinpong = true;
        volatile bool isFirst = true;
        /// <summary>
        /// Render callback of the D3D11Image, which passes a pointer to its shared surface; reInit,
        /// like ForceUpdate, triggers the render target check and a buffer rebuild.
        /// </summary>
        private void DoRender(IntPtr resourcePointer, bool reInit)
        {
            if (SWFallBack)
            {
                return;
            }

            // Only update on Resize or renew interop texture
            if (reInit || this.ForceUpdate)
            {
                // A new surface pointer or a pending ForceUpdate drops the old view, unless none
                // exists yet (the pointer is still zero), and records the new pointer.
                if (this._resourcePointer != resourcePointer || this.ForceUpdate)
                {
                    if (this._resourcePointer != IntPtr.Zero)
                    {
                        this._renderTargetView.Dispose();
                        this._renderTargetView = null;
                    }
                    this._resourcePointer = resourcePointer;
                }
                else
                {
                    // Otherwise the same surface came back with reInit set, so the view is kept
                    // only if its texture still matches the control's pixel size. ResourceAs
                    // returns a new reference, which is released after the check.
                    var frontRenderView2D = this._renderTargetView.ResourceAs<Texture2D>();
                    // Release resources if target size changes.
                    if (frontRenderView2D.Description.Width != (int)(this.ActualWidth * this.dpiScale)
                        || frontRenderView2D.Description.Height != (int)(this.ActualHeight * this.dpiScale))
                    {
                        this._renderTargetView.Dispose();
                        this._renderTargetView = null;
                    }
                    frontRenderView2D.Dispose();
                }

                if (this._renderTargetView == null)
                {
                    SharpDX.DXGI.Resource resource;
                    // The raw pointer is wrapped only to query its DXGI resource, whose shared
                    // handle lets this device open the same surface as its own Texture2D.
                    using (var comObject = new SharpDX.ComObject(resourcePointer))
                    {
                        resource = comObject.QueryInterface<SharpDX.DXGI.Resource>();
                    }
                    if (this.directx11Texture != null)
                    {
                        SharpDX.Utilities.Dispose(ref this.directx11Texture);
                        this.directx11Texture = null;
                    }
                    this.directx11Texture = this._device.OpenSharedResource<Texture2D>(resource.SharedHandle);
                    resource.Dispose();
                    this._renderTargetView = new RenderTargetView(this._device, this.directx11Texture);

                    // The viewport now matches the control's pixel size rather than the bitmap
                    // size set in InitD3D.
                    this.context.Rasterizer.SetViewport(0, 0, (float)(this.ActualWidth * this.dpiScale), (float)(this.ActualHeight * this.dpiScale), 0.0f, 1.0f);
                    this.context.OutputMerger.SetRenderTargets(this._renderTargetView);
                    this.context.ClearRenderTargetView(this._renderTargetView, (Color4)Color.Red);
                }
            }

            pinpong = !pinpong;
            // Every frame starts from black before the triangle is drawn over the viewport.
            this.context.ClearRenderTargetView(this._renderTargetView, (Color4)Color.Black);

            // This runs after the view block because it clears ForceUpdate; calling it first would
            // stop the view from being rebuilt.
            updateBuffer(reInit || this.ForceUpdate);
            this.context.Draw(3, 0);

            // Flush submits the queued commands to the GPU without waiting for them to finish.
            context.Flush();
        }
        /// <summary>
        /// Releases the Direct3D objects built by InitD3D only if Init ran. Every exception is
        /// swallowed, because one escaping a finalizer ends the process.
        /// </summary>
        ~D3DViewer()
        {
            try
            {
                // In the designer the constructor creates no D3D11Image. The designer check reads
                // a dependency property, which throws on the finalizer thread.
                if (InteropImage == null)
                {
                    return;
                }

                if (gotInit)
                {
                    vertexShaderByteCode.Dispose();
                    vertexShader.Dispose();
                    pixelShaderByteCode.Dispose();
                    pixelShader.Dispose();
                    vertices.Dispose();
                    layout.Dispose();
                    renderView.Dispose();
                    backBuffer.Dispose();
                    if (!context.IsDisposed)
                    {
                        // ClearState unbinds shaders, buffers and targets from the context before
                        // the device is released.
                        context.ClearState();
                    }
                    _device.Dispose();
                    context?.Dispose();
                    _swapChain.Dispose();
                }

            }
            catch (Exception)
            {


            }
        }







        private double dpiScale = 1.0; // Default value for 96 DPI

        #region DirectX
        private Device _device;
        private SwapChain _swapChain;
        /// <summary>
        /// View on the shared D3D11Image surface, rebuilt by DoRender; renderView on the swap chain
        /// back buffer stays bound only until DoRender sets this one.
        /// </summary>
        private RenderTargetView _renderTargetView;

        #endregion

        /// <summary>
        /// Set by Init, Render and OnSizeChanged, and cleared only by updateBuffer when it
        /// rebuilds; while it is true, DoRender recreates the render target view.
        /// </summary>
        private bool ForceUpdate;
    }
}
