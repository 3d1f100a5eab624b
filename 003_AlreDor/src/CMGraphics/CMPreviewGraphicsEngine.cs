/*
 * Builds an offscreen OpenGL engine for preview images as a lazily created single instance that
 * owns a hidden Win32 popup window, its device context, a WGL render context and a 32-bit DIB
 * section. The private constructor runs CreateContext, then Init, then GetGFXCapabilities, and the
 * order matters because both later steps issue gl calls that need a current context. CreateContext
 * picks a hardware pixel format and makes a legacy context so wglCreateContextAttribsARB can be
 * looked up. It then replaces that context with one built from the attribute lists and records the
 * feature level in gl.ContextVersion.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows;

using GlmNet;

using AlreDor.Model;
using AlreDor.Utils;
using CMUtils;
using CMUtils.Internal;
using System.Text;

using Size = System.Drawing.Size;

namespace AlreDor.CMGraphics
{
    // Subclass of engine used for the generator of preview images
    public class CMPreviewGraphicsEngine : CMGraphicsEngine
    {
        /// <summary>
        /// Backing field for the single instance that Instance creates on first read.
        /// </summary>
        public static CMPreviewGraphicsEngine _Instance;

        public static CMPreviewGraphicsEngine Instance
        {
            get
            {
                // The first read of Instance builds the whole engine, including the window and GL
                // context, so UseLatestOpenGL and CheckIntelGraphicsCard must already hold their
                // intended values when this runs.
                if (_Instance == null)
                    _Instance = new CMPreviewGraphicsEngine();
                return _Instance;
            }
        }
    
        // To be set prior to creating the class
        public static bool UseLatestOpenGL { get; set; }
        /// <summary>
        /// Write-only from outside; read only in CreateContext to decide whether to look for
        /// gl.IntelString and gl.IntelXeString in the vendor and renderer strings.
        /// </summary>
        public static bool CheckIntelGraphicsCard { private get; set; }

        /// <summary>
        /// Horizontal and vertical DPI of the hidden window, captured at the end of CreateContext
        /// and read by DPIScaleFactor.
        /// </summary>
        Size DPI;

        // OpenGL info
        IntPtr WindowHandle;
        IntPtr DeviceContextHandle;
        IntPtr RenderContextHandle;
        /// <summary>
        /// DIB section made by CreateBackingImage and selected into DeviceContextHandle; deleted in
        /// the finalizer or when a new one replaces it.
        /// </summary>
        IntPtr BitmapHandle = IntPtr.Zero;
        /// <summary>
        /// True once a pixel format has been set; CreateContext returns at once when it is already
        /// true, and its failure paths reset it to false.
        /// </summary>
        bool Initialised;
        /// <summary>
        /// Receives the address of the DIB section's pixel memory from CreateDIBSection.
        /// </summary>
        IntPtr BitmapBits = IntPtr.Zero;

        private CMPreviewGraphicsEngine() : base()
        {
            // The context must exist and be current before Init runs, because Init issues gl calls
            // straight away.
            CreateContext(kPreviewImageSize.Width, kPreviewImageSize.Height);

            Init();

            GetGFXCapabilities();
        }

        ~CMPreviewGraphicsEngine()
        {
            // Releases the DIB section created by CreateBackingImage.
            CMWin32.DeleteObject(BitmapHandle);
        }

        /// <summary>
        /// Preview rendering has no graph view to attach to, so this override does nothing, and
        /// Init sets graphView to null instead.
        /// </summary>
        public override void InitialiseWithGraphView(object gv)
        {
        }

        void Init()
        {
            // All setup below runs while holding the engine's busy lock, which is released at the
            // end of this method.
            GetBusyLock();

            int[] arrayHolder = new int[1];

            StructuresToDraw = new List<CMStructure>();

            // GL_MAJOR_VERSION and GL_MINOR_VERSION are read into the same one-element array in
            // turn, giving a log line such as "GL version is 4.1".
            gl.GetIntegerv(gl.GL_MAJOR_VERSION, arrayHolder);
            string majorVersion = "GL version is " + arrayHolder[0].ToString();
            gl.GetIntegerv(gl.GL_MINOR_VERSION, arrayHolder);
            majorVersion += "." + arrayHolder[0].ToString();

            Logger.Instance.Info(majorVersion);

            graphView = null;
            ViewportWidth = kPreviewImageSize.Width;
            ViewportHeight = kPreviewImageSize.Height;

            // Shader compilation is skipped when DesignerProperties reports design mode; the same
            // check guards the fullscreen primitives and the volume gradients further down.
            if (!DesignerProperties.GetIsInDesignMode(new DependencyObject()))
            {
                CompileShaderProgrammes();
            }

            ScreenBuffers.IsReady = false;

            // preview graphics lives for the lifetime of the host application so load buffers now rather than doing it for every pic
            AllocateTransparencyBuffers(PreviewBuffers, 1024u, 1024u);
            // PreviewBuffers is sized to a fixed 1024 by 1024 whatever kPreviewImageSize is, and
            // is then flagged as preview, ready and with a transparent background.
            AllocateIntermediateBuffer(PreviewBuffers, 1024u, 1024u);
            AllocateBackgroundBuffer(PreviewBuffers, 1024u, 1024u);
            AllocateOutputBuffer(PreviewBuffers, 1024u, 1024u);
            PreviewBuffers.IsPreview = true;
            PreviewBuffers.IsReady = true;
            PreviewBuffers.TransparentBackground = true;

            // Second set of buffers to use for the preview images for structure (for Compound Docs preview)
            InitialiseTexturesAndBuffers(StructurePreviewBuffers);
            // Unlike PreviewBuffers, StructurePreviewBuffers first goes through
            // InitialiseTexturesAndBuffers and is sized to kPreviewImageSize.
            AllocateIntermediateBuffer(StructurePreviewBuffers, (uint)kPreviewImageSize.Width, (uint)kPreviewImageSize.Height);
            AllocateTransparencyBuffers(StructurePreviewBuffers, (uint)kPreviewImageSize.Width, (uint)kPreviewImageSize.Height);
            AllocateOutputBuffer(StructurePreviewBuffers, (uint)kPreviewImageSize.Width, (uint)kPreviewImageSize.Height);
            AllocateBackgroundBuffer(StructurePreviewBuffers, (uint)kPreviewImageSize.Width, (uint)kPreviewImageSize.Height);
            StructurePreviewBuffers.IsReady = true;
            StructurePreviewBuffers.IsPreview = true;

            // Create the managers
            AtomsManager = new CMGraphicsAtomsManager();
            // The managers are created only after both buffer sets exist; the axes and unit-cell
            // managers receive this engine.
            AxesManager = new CMGraphicsAxesManager(this);
            BondsManager = new CMGraphicsBondsManager();
            GridManager = new CMGraphicsGrid();
            LatticePlaneManager = new CMGraphicsLatticePlaneManager();
            PolyManager = new CMGraphicsPolyhedraManager();
            SurfaceManager = new CMGraphicsSurfaceManager();
            UnitCellManager = new CMGraphicsUnitCellManager(this);
            VolumeManager = new CMGraphicsVolumeManager();
            gl.DepthRange(0, 1); // Stupid Intel Iris graphics driver default value of zero causes all but the first drawn object to not be rendered!

            if (!DesignerProperties.GetIsInDesignMode(new DependencyObject()))
            {
                GenerateFullscreenShaderPrimitives();
            }

            Spheres = new CMGraphicsSphere();
            Cylinders = new CMGraphicsCylinder(forBonds: true);
            Tetrahedra = new CMGraphicsTetrahedron();

            // Preview images get a fully transparent black background with no gradient.
            PreviewPlotSpecs.BackColor = new CMColor(0, 0, 0, 0);
            PreviewPlotSpecs.BackGradient = null;
            PreviewPlotSpecs.UseBackGradient = false;

            // Used to get some idea of how far we can zoom into an image at max resolution, which we can use to clamp the shader matrices.
            MaxViewport = new int[2];
            // GL_MAX_VIEWPORT_DIMS writes the width and height limits into the two slots, and each
            // is then halved, so a reported 16384 becomes 8192.
            gl.GetIntegerv(gl.GL_MAX_VIEWPORT_DIMS, MaxViewport);
            MaxViewport[0] /= 2;    // The filing system could get very sad otherwise!
            MaxViewport[1] /= 2;

            ScreenSection = new int[2];

            if (!DesignerProperties.GetIsInDesignMode(new DependencyObject()))
            {
                LoadVolumeGradients();
            }

            // Finally
            DrawingPreview = true;

            ReleaseBusyLock();
        }

        /// <summary>
        /// Held in a static field so the delegate whose pointer Win32 stores in the window class
        /// stays reachable and is not garbage collected.
        /// </summary>
        private static CMWin32.WndProc wndProcDelegate = new CMWin32.WndProc(WndProc);

        /// <summary>
        /// Creates a popup window of the given size and sets an OpenGL-capable hardware pixel
        /// format on its device context. Initialised becomes false if the window cannot be created
        /// and true once a format is set; it is left unchanged if no format qualifies.
        /// </summary>
        void InitWindowNew(int width, int height)
        {
            // Create a window class that uses the default window procedure
            CMWin32.WNDCLASSEX wndClass;

            wndClass = new CMWin32.WNDCLASSEX();
            wndClass.Init();
            // CS_OWNDC gives the window a private device context, so the pixel format and the DIB
            // later selected into the DC from GetDC stay with it.
            wndClass.style = CMWin32.ClassStyles.CS_VREDRAW | CMWin32.ClassStyles.CS_HREDRAW | CMWin32.ClassStyles.CS_OWNDC;
            wndClass.lpfnWndProc = wndProcDelegate;
            wndClass.cbClsExtra = 0;
            wndClass.cbWndExtra = 0;
            wndClass.hInstance = IntPtr.Zero;
            wndClass.hIcon = IntPtr.Zero;
            wndClass.hCursor = IntPtr.Zero;
            wndClass.hbrBackground = IntPtr.Zero;
            wndClass.lpszMenuName = null;
            wndClass.lpszClassName = "CMGraphViewRenderWindow";
            wndClass.hIconSm = IntPtr.Zero;

            CMWin32.RegisterClassEx(ref wndClass);

            // Create the window to use as a Windows Display Device
            WindowHandle = CMWin32.CreateWindowEx(
                            0,
                            "CMGraphViewRenderWindow",
                            "",
                             CMWin32.WindowStyles.WS_POPUP | CMWin32.WindowStyles.WS_CLIPSIBLINGS | CMWin32.WindowStyles.WS_CLIPCHILDREN,
                            0,
                            0,
                            width,
                            height,
                            IntPtr.Zero,
                            IntPtr.Zero,
                            IntPtr.Zero,
                            IntPtr.Zero);
                
            // WindowHandle
            if (WindowHandle == IntPtr.Zero)
            {
                // GetLastWin32Error is read immediately so no later call can overwrite the error
                // code left by CreateWindowEx.
                int result = Marshal.GetLastWin32Error();
                Logger.Instance.ErrorFormat("CreateWindowEx failed with :{0}", result);
                Initialised = false;
                return;
            }

            // Now found the Device Context Handle for the window
            DeviceContextHandle = CMWin32.GetDC(WindowHandle);

            CMWin32.PIXELFORMATDESCRIPTOR pfd = new CMWin32.PIXELFORMATDESCRIPTOR();
            pfd.nSize = (ushort)Marshal.SizeOf(pfd);

            // CRITICAL - should call DescribePixelFormat with pfd = NULL first!  otherwise
            // we will fail to find certain surfaces on our hardware, though on most
            // systems we will still function because some emulation algorithms will find
            // a surface anyway.
            int totalPixelFormats = CMWin32.DescribePixelFormat(DeviceContextHandle, 1, pfd.nSize, null);

            // With a null descriptor, DescribePixelFormat only returns how many formats the device
            // context offers. Formats are numbered from 1, hence the inclusive loop bounds.
            for (int formatLoopIndex = 1; formatLoopIndex <= totalPixelFormats; formatLoopIndex++)
            {
                CMWin32.DescribePixelFormat(DeviceContextHandle, formatLoopIndex, pfd.nSize, pfd);

                // A candidate needs at least 24 colour bits, 8 alpha bits and 16 depth bits. It
                // must also be RGBA, support OpenGL, drawing to a window and double buffering, and
                // be neither generic nor generic-accelerated; anything else is skipped.
                if ((pfd.cColorBits < 24) ||
                    (pfd.cAlphaBits < 8) ||
                   (pfd.cDepthBits < 16) ||
                   (pfd.iPixelType != CMWin32.PFD_TYPE_RGBA) ||
                   ((pfd.dwFlags & CMWin32.PFD_SUPPORT_OPENGL) == 0) ||
                   ((pfd.dwFlags & CMWin32.PFD_DRAW_TO_WINDOW) == 0) ||
                   ((pfd.dwFlags & CMWin32.PFD_DOUBLEBUFFER) == 0) ||
                   ((pfd.dwFlags & CMWin32.PFD_GENERIC_FORMAT) != 0) ||
                   ((pfd.dwFlags & CMWin32.PFD_GENERIC_ACCELERATED) != 0))
                    continue;

                // ChoosePixelFormat treats the accepted descriptor as a template and returns the
                // index the system matches to it, which need not equal formatLoopIndex.
                int bestPixelFormat = CMWin32.ChoosePixelFormat(DeviceContextHandle, pfd);

                if (bestPixelFormat == 0) // must be able to find a suitable format to get this far.
                {
                    int error = CMWin32.GetLastError();
                    Logger.Instance.ErrorFormat("Couldn't pick an appropriate pixel format: {0}", error);
                    continue;
                }

                // The search ends on the first format that is set successfully; failures are
                // logged and the next candidate is tried.
                if (CMWin32.SetPixelFormat(DeviceContextHandle, bestPixelFormat, pfd) == 0)
                {
                    int error = CMWin32.GetLastError();
                    Logger.Instance.ErrorFormat("Unable to set the pixel format: {0}", error);
                    continue;
                }
                else
                {
                    // Success!
                    Initialised = true;
                    break;
                }
            }
        }

        /// <summary>
        /// Sets up the hidden window, a WGL context at the best available profile and the backing
        /// DIB, then records the feature level in gl.ContextVersion. It throws OpenGLException if
        /// no attribute-based context can be created or the reported version is too low.
        /// </summary>
        void CreateContext(int width, int height)
        {
            if (Initialised)
                return; // Only create if needed!

            Logger.Instance.Info("--------------------------------------------------------------------------------");
            Logger.Instance.Info("Creating context for preview graphics engine");

            // Set to true before the window is made; InitWindowNew and the failure paths below can
            // reset it to false.
            Initialised = true;

            InitWindowNew(width, height);

            // Let's start
            RenderContextHandle = wgl.CreateContext(DeviceContextHandle);

            // This first context is a legacy one, and it must be current before wglGetProcAddress
            // can return the address of wglCreateContextAttribsARB further down.
            if (RenderContextHandle != IntPtr.Zero)
            {
                if (wgl.MakeCurrent(DeviceContextHandle, RenderContextHandle) == 0)
                {
                    Logger.Instance.Error("wglMakeCurrent failed");
                    Initialised = false;
                    return;
                }
            }
            else
            {
                // ****************
                // This is a workaround for VMWare graphic drivers, they fail if you ask for a profile of zero type nullptr when the AGL version is not zero
                // so try to make a new window to work around the issue
                Logger.Instance.Warn("First try at wglCreateContext failed - are we on VMWare?");
                // create new
                InitWindowNew(width, height);
                RenderContextHandle = wgl.CreateContext(DeviceContextHandle);

                if (RenderContextHandle != IntPtr.Zero)
                {
                    if (wgl.MakeCurrent(DeviceContextHandle, RenderContextHandle) == 0)
                    {
                        Logger.Instance.Error("wglMakeCurrent failed");
                        Initialised = false;
                        return; // Now we are stuffed, no big problem we just won't draw anything as we never managed to get a GL Render Context, bummer
                    }
                }
                else
                {
                    Logger.Instance.Error("Couldn't create wiggle render context");
                    Initialised = false;
                    // Without a render context we are stuffed
                    return;
                }
            }

            // ****************

            string glVendor = gl.GetString(gl.GL_VENDOR);
            // Vendor, renderer, version and profile of the legacy context are logged so they can
            // be compared with the final context logged later.
            string glRenderer = gl.GetString(gl.GL_RENDERER);

            int[] currentGLMajorVersion = new int[1];
            int[] currentGLMinorVersion = new int[1];
            int[] currentGLProfileMask = new int[1];
            gl.GetIntegerv(gl.GL_MAJOR_VERSION, currentGLMajorVersion);
            gl.GetIntegerv(gl.GL_MINOR_VERSION, currentGLMinorVersion);
            gl.GetIntegerv(gl.GL_CONTEXT_PROFILE_MASK, currentGLProfileMask);

            Logger.Instance.InfoFormat("wglCreateContext returned an OpenGL context as follows:\n\tVendor: {0}; Renderer: {1}; Version: {2}.{3} {4}", 
                glVendor, glRenderer, currentGLMajorVersion[0], currentGLMinorVersion[0], currentGLProfileMask[0] == gl.GL_CONTEXT_CORE_PROFILE_BIT ? "Core" : "Compatibility");

            // OK, let's now get the right OpenGL version
            IntPtr ptr = wgl.GetProcAddress("wglCreateContextAttribsARB");
            // Without this entry point the legacy context is kept as it is.
            if (ptr == IntPtr.Zero)
            {
                int error = CMWin32.GetLastError();
                Logger.Instance.WarnFormat("Couldn't get an address for wglCreateContextAttribsARB: {0}", error);
                Logger.Instance.Warn("We will attempt to use what we have, but we can't guarantee it will work.");
            }
            else
            {
                CreateContextAttribsARB = Marshal.GetDelegateForFunctionPointer(ptr, typeof(wgl.wglCreateContextAttribsARB)) as wgl.wglCreateContextAttribsARB;

                // The legacy context is released and deleted before its replacement is created on
                // the same device context.
                wgl.MakeCurrent(IntPtr.Zero, IntPtr.Zero);
                wgl.DeleteContext(RenderContextHandle);

                if (UseLatestOpenGL)
                {
                    // With UseLatestOpenGL set, the default attribute list is tried first and the
                    // compatibility list second, and an exception is thrown only if both fail.
                    RenderContextHandle = CreateContextAttribsARB(DeviceContextHandle, IntPtr.Zero, gl.DefaultWGLAttributes);

                    if (RenderContextHandle == IntPtr.Zero)
                    {
                        // We tried, we failed, either start again or leave the GL context as is :(
                        RenderContextHandle = CreateContextAttribsARB(DeviceContextHandle, IntPtr.Zero, gl.CompatibilityWGLAttributes);

                        if (RenderContextHandle == IntPtr.Zero)
                        {
                            throw new OpenGLException("Unable to create the requested profile");
                        }
                    }
                }
                else
                {
                    RenderContextHandle = CreateContextAttribsARB(DeviceContextHandle, IntPtr.Zero, gl.CompatibilityWGLAttributes);

                    if (RenderContextHandle == IntPtr.Zero)
                    {
                        throw new OpenGLException("Unable to create the requested profile");
                    }
                }

                // The replacement is made current so every later gl query reads from it.
                wgl.MakeCurrent(DeviceContextHandle, RenderContextHandle);
            }

            // Re-queried because the replacement context can report a different vendor, renderer,
            // version or profile.
            glVendor = gl.GetString(gl.GL_VENDOR);
            glRenderer = gl.GetString(gl.GL_RENDERER);

            gl.GetIntegerv(gl.GL_MAJOR_VERSION, currentGLMajorVersion);
            gl.GetIntegerv(gl.GL_MINOR_VERSION, currentGLMinorVersion);
            gl.GetIntegerv(gl.GL_CONTEXT_PROFILE_MASK, currentGLProfileMask);

            Logger.Instance.InfoFormat("OpenGL context information:\n\tVendor: {0}; Renderer: {1}; Version: {2}.{3} {4}",
                glVendor, glRenderer, currentGLMajorVersion[0], currentGLMinorVersion[0], currentGLProfileMask[0] == gl.GL_CONTEXT_CORE_PROFILE_BIT ? "Core" : "Compatibility");

            StringComparison compareType = StringComparison.CurrentCultureIgnoreCase;
            // Runs only when CheckIntelGraphicsCard is set. It matches gl.IntelString
            // case-insensitively anywhere in the vendor or renderer string, and gl.IntelXeString
            // is checked only after that match.
            if (CheckIntelGraphicsCard && (glVendor.IndexOf(gl.IntelString, compareType) != -1 ||
                                           glRenderer.IndexOf(gl.IntelString, compareType) != -1))
            {
                gl.UsingIntelGraphics = true;

                if (glVendor.IndexOf(gl.IntelXeString, compareType) != -1 ||
                    glRenderer.IndexOf(gl.IntelXeString, compareType) != -1)
                    gl.UsingIntelXeGraphics = true;
            }

            // Confirm we actually got the right parameters, this will set up the gl.Context variable with the feature set we now have
            if (currentGLMajorVersion[0] >= gl.DefaultGLMajorVersion)
            {
                // >= version 4.1, can use shaders
                if (UseLatestOpenGL && !gl.UsingIntelGraphics)
                {
                    // Set to Default context
                    gl.ContextVersion = GLContextVersion.Default;
                }
                else
                {
                    // Bummer, can't support right GL version, fall back to 3.3
                    gl.ContextVersion = GLContextVersion.Compatibility;
                    // UseLatestOpenGL is static, so clearing it here also affects any later
                    // reader.
                    UseLatestOpenGL = false;
                }
            }
            else if (currentGLMajorVersion[0] == gl.CompatibilityGLMajorVersion && currentGLMinorVersion[0] >= gl.CompatibilityGLMinorVersion)
            {
                // 3.3
                gl.ContextVersion = GLContextVersion.Compatibility;
            }
            else
            {
                // We failed completely, notify the user
                gl.ContextVersion = GLContextVersion.None;
                // Reached when the major version is below gl.DefaultGLMajorVersion and is not
                // exactly the compatibility major with at least the compatibility minor.
                // ContextVersion is set to None before throwing, so the failure is recorded even
                // if the exception is caught.
                throw new OpenGLException($"Your graphics card only supports OpenGL Version {currentGLMajorVersion[0]}.{currentGLMinorVersion[0]}");
            }

            // The DIB and the viewport use the same width and height the window was created with.
            CreateBackingImage(width, height);
            gl.Viewport(0, 0, width, height);

            // DPI comes from a Graphics object made on the hidden window.
            Graphics device = Graphics.FromHwnd(WindowHandle);
            DPI = new Size((int)device.DpiX, (int)device.DpiY);

            Logger.Instance.Info("--------------------------------------------------------------------------------");
        }

        /// <summary>
        /// Window procedure for the hidden window; every message goes to DefWindowProc.
        /// </summary>
        static IntPtr WndProc(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam)
        {
            return CMWin32.DefWindowProc(hWnd, msg, wParam, lParam);
        }

        /// <summary>
        /// Replaces the DIB section behind the device context with a new 32-bit uncompressed one of
        /// the given size. A positive biHeight makes it bottom-up, so the first row in memory is
        /// the bottom of the image.
        /// </summary>
        void CreateBackingImage(int width, int height)
        {
            if (BitmapHandle != IntPtr.Zero)
            {
                CMWin32.DeleteObject(BitmapHandle);
                BitmapHandle = IntPtr.Zero;
            }
            CMWin32.BITMAPINFO bitmapinfo = new CMWin32.BITMAPINFO();
            bitmapinfo.biSize = Marshal.SizeOf(bitmapinfo);
            bitmapinfo.biWidth = width;
            bitmapinfo.biHeight = height;
            bitmapinfo.biCompression = CMWin32.BI_RGB;
            bitmapinfo.biBitCount = 32;
            bitmapinfo.biPlanes = 1;
            
            // On success, BitmapBits points to width * height * 4 bytes of pixel memory; for
            // example, 256 by 256 gives 262144 bytes.
            BitmapHandle = CMWin32.CreateDIBSection(DeviceContextHandle,
                                                    ref bitmapinfo,
                                                    0,
                                                    ref BitmapBits,
                                                    IntPtr.Zero,
                                                    0);
            // A failure is only logged, BitmapHandle stays zero and nothing is selected.
            if (BitmapHandle == IntPtr.Zero)
                Logger.Instance.Error("CreateDIBSection failed with: " + Marshal.GetLastWin32Error().ToString());
            else
                CMWin32.SelectObject(DeviceContextHandle, BitmapHandle);
        }

        /// <summary>
        /// Binds this engine's context to the calling thread; on failure it logs the Win32 error
        /// and returns without throwing.
        /// </summary>
        protected override void MakeContextCurrent()
        {
            if (wgl.MakeCurrent(DeviceContextHandle, RenderContextHandle) == 0)
            {
                int result = CMWin32.GetLastError();
                Logger.Instance.ErrorFormat("Unable to make render context current: {0}", result);
                return;
            }
        }

        /// <summary>
        /// Adds nothing over the base implementation and passes its result through unchanged.
        /// </summary>
        public override Bitmap ImageForAtom(CMAtomDescriptor atom, CMReflectivity reflectivity, Size size)
        {
            Bitmap bitmapToReturn = base.ImageForAtom(atom, reflectivity, size);

            return bitmapToReturn;
        }

        /// <summary>
        /// Reads the 2D and 3D texture size limits from the current context and the available video
        /// memory into inherited properties, holding the busy lock as Init does.
        /// </summary>
        void GetGFXCapabilities()
        {
            GetBusyLock();

            int[] max3DTextureSize = new int[1];
            gl.GetIntegerv(gl.GL_MAX_3D_TEXTURE_SIZE, max3DTextureSize);
            Max3DTextureSize = max3DTextureSize[0];

            int[] max2DTextureSize = new int[1];
            gl.GetIntegerv(gl.GL_MAX_TEXTURE_SIZE, max2DTextureSize);
            Max2DTextureSize = max2DTextureSize[0];

            TextureMemorySize = SystemInfo.MaxVRAMAvailable();

            ReleaseBusyLock();
        }

        /// <summary>
        /// Only the horizontal DPI is used; the vertical value stored in DPI is not consulted.
        /// </summary>
        public override float DPIScaleFactor()
        {
            // Scale relative to the 96 DPI baseline, so 144 DPI gives 1.5.
            return DPI.Width / 96f;
        }
    }
}
