/*
 * Renders structures made of atoms, bonds, polyhedra, lattice planes, unit cells, surfaces and
 * volumetric data through OpenGL into offscreen framebuffers, and turns them into on-screen
 * frames, preview bitmaps and tiled export images. Shader programmes are compiled from files into
 * a dictionary keyed by name. Per-kind managers collect draw lists, and each frame turns those
 * lists into a background pass, an opaque pass, several depth-peeled transparent layers and a
 * composite pass. A process-wide interlocked busy lock serialises the drawing entry points and
 * makes this engine's context current, so those entry points must not nest. Previews and export
 * reuse the same pipeline by swapping viewport sizes, scale and plot specs, then restoring them.
 */
using AlreDor.Model;
using AlreDor.Utils;
using CMUtils;
using BitmapImage = System.Windows.Media.Imaging.BitmapImage;
using Size = System.Drawing.Size;
using Point = System.Drawing.Point;
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Drawing;
using System.IO;
using System.Diagnostics;
using System.Windows;
using System.Globalization;
using System.Reflection;

namespace AlreDor.CMGraphics {
    public partial class CMGraphicsEngine : CMIGraphicsEngine {
        /// <summary>
        /// Static, so shared by every engine in the process: it holds the engine that owns the busy
        /// lock while the lock is held, and is cleared to null when the lock is released.
        /// </summary>
        public static CMGraphicsEngine BusyGraphicsEngine { get; private set; } = null;

        /// <summary>
        /// Busy lock state shared by all engines: 0 when free, 1 when held. It is changed only
        /// through Interlocked calls in GetBusyLock and ReleaseBusyLock, so two threads cannot both
        /// see it free and take it.
        /// </summary>
        private static int _busyLock = 0;
        /// <summary>
        /// Relative folder joined to the executing assembly's directory. Shader file names are
        /// appended to the result by plain string concatenation, so the trailing slash is needed.
        /// </summary>
        protected const string shaderSourcePath = @"CMGraphics/Shaders/";

        //VIEW PROPERTIES
        public int ViewportWidth { get; set; }
        /// <summary>
        /// RedrawHiQ, the preview methods and ImageForExport overwrite the viewport size for a
        /// while and put it back before they return, so code called during those methods sees the
        /// temporary size.
        /// </summary>
        public int ViewportHeight { get; set; }
        /// <summary>
        /// True only between the start and the end of ImageForExport. While it is true,
        /// OverallProjectionMatrix returns the matrix covering all structures instead of the active
        /// plot specs' matrix.
        /// </summary>
        public bool IsExportingGraphics { get; private set; } = false;

        //GENERAL SHADER PROGRAM CONSTRUCTION
        protected Dictionary<string, uint> ShaderProgrammes = new Dictionary<string, uint>();
        /// <summary>
        /// Folder holding the shader sources. CompileShaderProgrammes sets it before either compile
        /// set runs, and the compatibility set relies on that.
        /// </summary>
        protected string shaderPath;
        /// <summary>
        /// Null until InitialiseWithGraphView runs; DrawWithPlotSpecs and ClearScreen return at
        /// once while it is null.
        /// </summary>
        protected CMIGraphView graphView;
        /// <summary>
        /// Text prepended to each shader stage's source by CompileShaderStage. It is read from a
        /// different constants file for the default and the compatibility context, so it must be
        /// loaded before any stage compiles.
        /// </summary>
        protected string shaderConstantsSource;

        //DYNAMIC OBJECT CARDS
        protected Dictionary<CMStructure, CMGraphicsStructureCard> StructureCards = new Dictionary<CMStructure, CMGraphicsStructureCard>();
        /// <summary>
        /// Used in CompareStructures to decide whether a structure's fresh card matches its cached
        /// one; a mismatch drops that structure's cached atoms, bonds, labels, polyhedra and
        /// vectors.
        /// </summary>
        protected CMGraphicsStructureCardComparer StructureComparer = new CMGraphicsStructureCardComparer();

        /// <summary>
        /// The structures of the current frame, replaced by DrawWithPlotSpecs and by the preview
        /// methods. SetView uses its first entry and DrawAxes searches it for the active structure.
        /// </summary>
        protected List<CMStructure> StructuresToDraw;

        /// <summary>
        /// Vertex array for a quad covering all of clip space, drawn as a four-vertex triangle fan
        /// by the background and composite passes.
        /// </summary>
        protected uint FullScreenVAO;

        /// <summary>
        /// The managers below are created in InitialiseWithGraphView and replaced by
        /// RecompileShaderProgrammes. Each keeps draw lists that are cleared, filled through this
        /// class's Draw* methods and processed before a frame is drawn.
        /// </summary>
        protected CMGraphicsAtomsManager AtomsManager;

        protected CMGraphicsAxesManager AxesManager;

        protected CMGraphicsBondsManager BondsManager;

        /// <summary>
        /// Grid drawn inside the background pass when ShowGrid is set; UpdateGrid is called before
        /// a frame with the largest structure dimension.
        /// </summary>
        protected CMGraphicsGrid GridManager;

        protected CMGraphicsLatticePlaneManager LatticePlaneManager;

        protected CMGraphicsPolyhedraManager PolyManager;

        protected CMGraphicsSurfaceManager SurfaceManager;

        protected CMGraphicsUnitCellManager UnitCellManager;

        protected CMGraphicsVolumeManager VolumeManager;

        //DEPTH CUE SHADER
        protected float[,] DepthProfile = new float[12, 2];

        //STEREO
        protected bool IsViewportSplit = false;

        //EXPORT SCREEN SECTION
        protected int[] ScreenSection;

        //TEXTURE TO SCREEN
        protected uint TTSVAO;
        /// <summary>
        /// Square RGBA texture of kPreviewIconSize texels; BeginPreview and DrawTextureToScreen
        /// copy the bound read framebuffer into it with CopyTexImage2D.
        /// </summary>
        protected uint TTSTexture;
        /// <summary>
        /// Position, texture-coordinate and index buffers of the texture-to-screen quad.
        /// DrawResizedScreen and DrawTextureToScreen both re-upload the coordinate buffer, so it
        /// holds whatever the last of them wrote.
        /// </summary>
        protected uint[] TTSArrayBuffers = new uint[3];

        //WATERMARK - DRAWN LAST AND WITH DEPTH OFF
        protected uint WatermarkVAO;
        protected uint WatermarkTexture;
        /// <summary>
        /// Pixel size of the watermark image, kept for its aspect ratio when the watermark is
        /// fitted to the screen.
        /// </summary>
        protected Size WatermarkTextureSize;

        /// <summary>
        /// Position, texture-coordinate and index buffers for the watermark quad, holding the same
        /// data as the full-screen quad.
        /// </summary>
        protected uint[] WatermarkArrayBuffers = new uint[3];

        //GRAPHICS BUFFERS FOR EACH SECTION OF THE SCREEN (LAYERS, BACKGROUND, ETC)
        protected List<int> TextureUnits = new List<int>();

        /// <summary>
        /// Main on-screen buffer set, sized to BufferWidth by BufferHeight, which is twice the
        /// viewport in supersampling mode.
        /// </summary>
        protected CMGraphicsScreenBuffers ScreenBuffers = new CMGraphicsScreenBuffers();
        /// <summary>
        /// Buffer set for icon previews, fixed at kPreviewIconSize square with a transparent
        /// background. Preview images draw into its lower-left corner at twice the requested size.
        /// </summary>
        protected CMGraphicsScreenBuffers PreviewBuffers = new CMGraphicsScreenBuffers();
        /// <summary>
        /// Buffer set for structure previews, fixed at kPreviewImageSize.
        /// </summary>
        protected CMGraphicsScreenBuffers StructurePreviewBuffers = new CMGraphicsScreenBuffers();
        /// <summary>
        /// Buffer set for exported images, allocated inside ImageForExport at the size of one
        /// export tile.
        /// </summary>
        protected CMGraphicsScreenBuffers ImageExportBuffers = new CMGraphicsScreenBuffers();

        /// <summary>
        /// Single-primitive drawers used by the atom, bond, ellipsoid and polyhedron preview
        /// images.
        /// </summary>
        protected CMGraphicsSphere Spheres;
        protected CMGraphicsCylinder Cylinders;
        protected CMGraphicsTetrahedron Tetrahedra;

        //WATERMARK
        public bool DrawWatermark { get; set; } = false;

        /// <summary>
        /// Ratio of the 640 by 480 drawing size to the requested image size along the longer axis,
        /// set by the structure preview methods.
        /// </summary>
        protected float LabelScale;
        /// <summary>
        /// Largest viewport the context reports, halved right after the query. ImageForExport
        /// splits an export into tiles no larger than this.
        /// </summary>
        protected int[] MaxViewport;
        protected bool DrawingPreview = false;
        /// <summary>
        /// Plot specs for atom, bond, polyhedron and ellipsoid previews: a mid-grey opaque
        /// background with no gradient.
        /// </summary>
        protected CMPlotSpecs PreviewPlotSpecs = new CMPlotSpecs();

        //BACKGROUND IMAGE
        protected CMImage CurrentBackgroundImage;
        /// <summary>
        /// Texture for the user's background picture, replaced by SetBackgroundImage. It is
        /// separate from each buffer set's BackgroundTexture, which holds the drawn background.
        /// </summary>
        protected uint BackgroundTexture;
        /// <summary>
        /// Pixel size of the background picture, used by the scale, centre and tile layouts in
        /// SetBackgroundForShader.
        /// </summary>
        protected float BackgroundImageWidth;
        protected float BackgroundImageHeight;

        //OTHER
        private System.Timers.Timer HiQTimer;

        /// <summary>
        /// Number of export tiles across and down. ImageForExport sets it and resets it to 1 by 1
        /// afterwards. SetView and SetBackgroundForShader divide their extents by it.
        /// </summary>
        protected SizeF ProjectionMatrixScale = new SizeF(1f, 1f);
        /// <summary>
        /// Centre of the current export tile in half-tile units. X runs -(n-1), -(n-3) … n-1 from
        /// left to right, and Y runs from n-1 down to -(n-1) from top to bottom. It is zero outside
        /// export.
        /// </summary>
        protected Point ProjectionMatrixOffset = Point.Empty;

        //FAST MODE
        public bool DrawHiQ { get; private set; } = false;

        public bool UseFastRotationMode { get; set; } = true;

        public bool TurnOffDepthFadingOnFastRotation { get; set; } = false;

        /// <summary>
        /// Null until the first DrawWithPlotSpecs or preview sets it; Redraw and RedrawHiQ skip
        /// drawing while it is null.
        /// </summary>
        public AlreDor.Model.CMPlotSpecs ActivePlotSpecs { get; protected set; }

        /// <summary>
        /// Texture memory figure compared with the estimate in Resize. A value of 0 means unknown
        /// and lets supersampling be chosen on DPI alone.
        /// </summary>
        protected static uint TextureMemorySize { get; set; }

        //GRAPHICS-CARD TEXTURE LIMIT
        protected static int Max3DTextureSize { get; set; }
        /// <summary>
        /// Max3DTextureSize bounds the buffer size for array textures in Resize. While it is 0 the
        /// comparison fails, and the transparency layers use separate textures.
        /// </summary>
        protected static int Max2DTextureSize { get; set; }

        /// <summary>
        /// Tile counts across and down of the current export, written for each tile.
        /// </summary>
        protected int[] ExportDivisions;

        public static wgl.wglCreateContextAttribsARB CreateContextAttribsARB { get; protected set; }

        /// <summary>
        /// Size of ScreenBuffers: the viewport size, or twice it when Resize chooses supersampling.
        /// </summary>
        private int BufferWidth { get; set; }
        private int BufferHeight { get; set; }

        /// <summary>
        /// Raw image size. The ImageWidth getter halves the width for stereo pairs, while
        /// ExportSectionWidth and SetOverallProjection read this raw value.
        /// </summary>
        private double _ImageWidth { get; set; }
        private double _ImageHeight { get; set; }

        /// <summary>
        /// One-dimensional array texture of colour gradients, with one layer per Gradients entry in
        /// the same order.
        /// </summary>
        public uint TransferFunctionTexture { get; protected set; }

        /// <summary>
        /// For a stereo pair each eye gets half the image, so a raw width of 1200 reads back as
        /// 600; the setter stores the full value.
        /// </summary>
        public double ImageWidth {
            get {
                if (ActivePlotSpecs.UseStereo && ActivePlotSpecs.StereoMode == CMStereoMode.kStereoModeStereoPair) {
                    return _ImageWidth * 0.5;
                }
                else {
                    return _ImageWidth;
                }
            }
            set {
                _ImageWidth = value;
            }
        }

        public double ImageHeight {
            get {
                return _ImageHeight;
            }
            set {
                _ImageHeight = value;
            }
        }

        /// <summary>
        /// Number of depth-peeling layers drawn at full quality and the depth of the transparency
        /// texture array; the separate-texture path also makes this many textures.
        /// </summary>
        public const int kMaxTransparentLayers = 9;
        protected const int kFastModeTransparentLayers = 4;
        /// <summary>
        /// Layers peeled per frame in DrawTransparentObjects and passed to the composite shader;
        /// RedrawHiQ resets it to the maximum.
        /// </summary>
        private int TransparentLayers = kMaxTransparentLayers;

        /// <summary>
        /// Four zero floats passed to ClearBufferfv to clear colour attachment 0 of the
        /// transparency framebuffer.
        /// </summary>
        private static float[] clearNull = new float[4];
        /// <summary>
        /// Side of the square preview buffers and of TTSTexture; LoadVolumeGradients also uses 1024
        /// as the number of texels per gradient.
        /// </summary>
        protected const int kPreviewIconSize = 1024;

        private GlmNet.mat4 _OverallProjectionMatrix;
        /// <summary>
        /// During export this is the matrix from SetOverallProjection, which spans all structures
        /// and the whole requested image. Otherwise it is the projection that SetView last stored
        /// in the active plot specs.
        /// </summary>
        public GlmNet.mat4 OverallProjectionMatrix {
            get {
                if (IsExportingGraphics) {
                    return _OverallProjectionMatrix;
                }
                else {
                    return ActivePlotSpecs.ProjectionMatrix;
                }
            }
        }

        /// <summary>
        /// Lighting used by ImageForBond for its cylinder, sphere and outline previews.
        /// </summary>
        private static CMReflectivity PreviewReflectivity = new CMReflectivity(0.25, 0.75, 1.0, 30);
        public static readonly Size kPreviewImageSize = new Size(640, 480);
        public static readonly Size kAtomPreviewSize = new Size(240, 240);
        public static readonly Size kBondPreviewSize = new Size(336, 96);
        public static readonly Size kSelectionBondPreviewSize = new Size(336, 336);
        /// <summary>
        /// Centre offsets for preview atoms: noOffset centres the atom, and the others move it
        /// aside when sticks or an ellipsoid share the picture. kAtomOffset320 is chosen when the
        /// context is not the default version.
        /// </summary>
        protected static GlmNet.vec3 noOffset = new GlmNet.vec3(0, 0, 0);
        protected static GlmNet.vec3 kAtomOffset = new GlmNet.vec3(0.3f, -0.4f, 0);
        protected static GlmNet.vec3 kAtomOffset320 = new GlmNet.vec3(0.4f, -0.1f, 0);
        protected static GlmNet.vec3 kEllipsoidOffset = new GlmNet.vec3(0.3f, -0.5f, 0);
        /// <summary>
        /// Texture unit indices shared with the shaders. DrawAllObjects and the transparency passes
        /// bind the minimum-depth texture to unit 7 and the background texture to unit 6.
        /// </summary>
        public static readonly int kDepthMinimaTexture = 7;
        public static readonly int kBackgroundTexture = 6;

        /// <summary>
        /// Set by SetBackgroundImage; when true, SetBackgroundForShader binds BackgroundTexture and
        /// adds a layout flag.
        /// </summary>
        protected bool UseBackgroundImage = false;
        /// <summary>
        /// Scale factor of the export in progress; it keeps its value after ImageForExport returns.
        /// </summary>
        public double ExportScale { get; private set; }

        //PERFORMANCE ENHANCEMENTS
        protected ConcurrentQueue<uint> BuffersToDelete = new ConcurrentQueue<uint>();
        protected ConcurrentQueue<uint> VertexArraysToDelete = new ConcurrentQueue<uint>();
        protected ConcurrentQueue<uint> TexturesToDelete = new ConcurrentQueue<uint>();
        protected ConcurrentQueue<uint> FramebuffersToDelete = new ConcurrentQueue<uint>();

        /// <summary>
        /// Names created through the Gen* wrappers; CleanUpDeadObjects removes each name it
        /// deletes.
        /// </summary>
        protected List<uint> BuffersInUse = new List<uint>();
        protected List<uint> VertexArraysInUse = new List<uint>();
        protected List<uint> TexturesInUse = new List<uint>();
        protected List<uint> FramebuffersInUse = new List<uint>();

        /// <summary>
        /// Chosen by Resize. It is false until the first Resize, so frames drawn before that have
        /// no supersampling.
        /// </summary>
        private bool UseAntialiasing { get; set; } = false;
        /// <summary>
        /// True keeps the transparency layers in one layered texture; false uses
        /// kMaxTransparentLayers separate textures. It also selects the matching composite shader.
        /// </summary>
        private bool UseArrayTextures { get; set; } = true;

        /// <summary>
        /// Each file's index here is its layer in TransferFunctionTexture, so reordering the list
        /// changes which gradient a layer index selects.
        /// </summary>
        protected static string[] Gradients = { "CMGradientPolar.png", "CMGradientSpectrum.png", "CMGradientSpectrumPastel.png", "CMGradientGreyscale.png", "CMGradientGreyscaleReverse.png", "CMGradientFire.png", "CMGradientIce.png", "CMGradientPlainBlue.png", "CMGradientPlainOrange.png", "CMGradientBandedBlackWhite.png", "CMGradientBandedGreyscale.png", "CMGradientBandedFire.png", "CMGradientBandedSpectrum.png", "CMGradientGreenPink.png", "CMGradientHeat.png" };

        /// <summary>
        /// Width of one export tile: the raw image width divided by the tile count, e.g. 10000 / 2
        /// = 5000.
        /// </summary>
        public int ExportSectionWidth { get {
                return (int)(_ImageWidth / ProjectionMatrixScale.Width);
            } }

        public int ExportSectionHeight { get {
                return (int)(_ImageHeight / ProjectionMatrixScale.Height);
            } }

        /// <summary>
        /// Multiplier that turns the viewport pixel count into the estimate Resize compares with
        /// TextureMemorySize; e.g. 1920 × 1080 = 2,073,600 pixels gives about 632.
        /// </summary>
        private readonly float VRAMConstant = 0.00030517578f;

        //Constructor
        public CMGraphicsEngine() {
            // Any exception from CMOptimus.NvAPI_Initialize is swallowed, so construction does not
            // fail on it.
            try {
                CMOptimus.NvAPI_Initialize();
            }
            catch {

            }
        }

        //Initialisation
        private void GlSystemReport() {
            // Logs limits of the current context for diagnosis; nothing else reads these values.
            int[] data = new int[1] { 0 };
            gl.GetIntegerv(gl.MAX_VARYING_FLOATS, data);

            int[] data2 = new int[1] { 0 };
            gl.GetIntegerv(gl.MAX_VARYING_COMPONENTS, data2);

            string msg = string.Format("Max varying floats is {0}; max varying components is {1}.", data[0], data2[0]);
            Logger.Instance.Info(msg);

            int[] data3 = new int[1];
            gl.GetIntegerv(gl.MAX_VERTEX_ATTRIBS, data3);
            Logger.Instance.Info(string.Format("Max vertex attribs is {0}", data3[0]));
        }

        /// <summary>
        /// Must run once, with the GL context available, before any drawing entry point. Under the
        /// busy lock it compiles shaders, allocates the three fixed buffer sets, creates the
        /// managers and the shared quads, loads the gradients and creates the high-quality timer.
        /// </summary>
        public virtual void InitialiseWithGraphView(object gv) {

            int[] data = new int[1] { 0 };
            gl.GetIntegerv(gl.MAJOR_VERSION, data);
            string msg = "GL version is " + data[0].ToString();
            gl.GetIntegerv(gl.MINOR_VERSION, data);
            msg += "." + data[0].ToString();
            Logger.Instance.Info(msg);

            GlSystemReport();

            // If gv does not implement CMIGraphView the cast yields null, and the next call, which
            // makes the view's context current, throws.
            graphView = gv as CMIGraphView;

            GetBusyLock();

            ViewportWidth = (int)graphView.GLSize.Width;
            ViewportHeight = (int)graphView.GLSize.Height;

            // The screen buffers start at viewport size; Resize later decides whether to double
            // them for supersampling.
            BufferWidth = ViewportWidth;
            BufferHeight = ViewportHeight;

            // In a designer host no shaders are compiled and no gradients are loaded, so the
            // control can be shown without the shader files.
            bool isInDesignMode = DesignerProperties.GetIsInDesignMode(graphView as DependencyObject);
            if (!isInDesignMode) CompileShaderProgrammes();

            // Handles are zeroed first so each Allocate* call creates new GL objects. The
            // transparency allocation also records the set's Width and Height, which the depth
            // blits use.
            InitialiseTexturesAndBuffers(ScreenBuffers);
            AllocateTransparencyBuffers(ScreenBuffers, (uint)BufferWidth, (uint)BufferHeight);
            AllocateIntermediateBuffer(ScreenBuffers, (uint)BufferWidth, (uint)BufferHeight);
            AllocateBackgroundBuffer(ScreenBuffers, (uint)BufferWidth, (uint)BufferHeight);
            AllocateOutputBuffer(ScreenBuffers, (uint)BufferWidth, (uint)BufferHeight);
            ScreenBuffers.IsReady = true;

            // PreviewBuffers is not reset first; each Allocate* call creates objects only for
            // handles that are still 0.
            AllocateTransparencyBuffers(PreviewBuffers, kPreviewIconSize, kPreviewIconSize);
            AllocateIntermediateBuffer(PreviewBuffers, kPreviewIconSize, kPreviewIconSize);
            AllocateBackgroundBuffer(PreviewBuffers, kPreviewIconSize, kPreviewIconSize);
            AllocateOutputBuffer(PreviewBuffers, kPreviewIconSize, kPreviewIconSize);
            PreviewBuffers.IsPreview = true;
            PreviewBuffers.IsReady = true;
            // A transparent background makes the background pass clear with alpha 0 and the
            // composite keep that alpha, which gives icons a see-through background.
            // ImageForBackground turns it off while it draws.
            PreviewBuffers.TransparentBackground = true;

            InitialiseTexturesAndBuffers(StructurePreviewBuffers);
            AllocateIntermediateBuffer(StructurePreviewBuffers, (uint)kPreviewImageSize.Width, (uint)kPreviewImageSize.Height);
            AllocateTransparencyBuffers(StructurePreviewBuffers, (uint)kPreviewImageSize.Width, (uint)kPreviewImageSize.Height);
            AllocateOutputBuffer(StructurePreviewBuffers, (uint)kPreviewImageSize.Width, (uint)kPreviewImageSize.Height);
            AllocateBackgroundBuffer(StructurePreviewBuffers, (uint)kPreviewImageSize.Width, (uint)kPreviewImageSize.Height);
            StructurePreviewBuffers.IsReady = true;
            StructurePreviewBuffers.IsPreview = true;

            // Managers are created after the buffers and shaders; the axes and unit-cell managers
            // receive this engine.
            AtomsManager = new CMGraphicsAtomsManager();
            AxesManager = new CMGraphicsAxesManager(this);
            BondsManager = new CMGraphicsBondsManager();
            GridManager = new CMGraphicsGrid();
            LatticePlaneManager = new CMGraphicsLatticePlaneManager();
            PolyManager = new CMGraphicsPolyhedraManager();
            SurfaceManager = new CMGraphicsSurfaceManager();
            UnitCellManager = new CMGraphicsUnitCellManager(this);
            VolumeManager = new CMGraphicsVolumeManager();

            gl.DepthRange(0.0, 1.0);

            // Creates the full-screen, texture-to-screen and watermark quads and their textures;
            // this needs the current context, which the busy lock provided.
            GenerateFullscreenShaderPrimitives();

            Spheres = new CMGraphicsSphere();
            Cylinders = new CMGraphicsCylinder(true);
            Tetrahedra = new CMGraphicsTetrahedron();

            PreviewPlotSpecs.BackColor = new CMColor(0.75, 0.75, 0.75, 1);
            PreviewPlotSpecs.BackGradient = null;
            PreviewPlotSpecs.UseBackGradient = false;

            MaxViewport = new int[2];
            // Two ints receive the maximum width and height the context accepts for a viewport.
            gl.GetIntegerv(gl.MAX_VIEWPORT_DIMS, MaxViewport);
            Logger.Instance.InfoFormat("OpenGL MaxViewPort Dimensions: {0} x {1}", MaxViewport[0], MaxViewport[1]);

            // Export tiles are limited to half the reported maximum, so a reported 16384 gives
            // tiles of at most 8192 pixels.
            MaxViewport[0] /= 2;
            MaxViewport[1] /= 2;

            ScreenSection = new int[2];
            ExportDivisions = new int[2];

            if (!isInDesignMode) {
                LoadVolumeGradients();
            }

            DrawingPreview = false;
            IsExportingGraphics = false;

            // The timer is created once and reused if initialisation runs again. With AutoReset
            // off it fires once, 1.5 s after Start. Elapsed runs on a pool thread, so RedrawHiQ is
            // invoked on the application dispatcher.
            if (HiQTimer == null) {
                HiQTimer = new System.Timers.Timer(1500.0);
                HiQTimer.Elapsed += (s, ev) => {
                    if (System.Windows.Application.Current.Dispatcher != null)
                        System.Windows.Application.Current.Dispatcher.Invoke(() => RedrawHiQ());
                };
                HiQTimer.AutoReset = false;
            }
            ReleaseBusyLock();
        }

        /// <summary>
        /// Call after ViewportWidth and ViewportHeight hold the new view size. It chooses between
        /// supersampled double-size buffers and plain buffers, then gives the screen buffers new
        /// storage at the chosen size.
        /// </summary>
        public void Resize() {
            GetBusyLock();

            float scalingFactor = DPIScaleFactor();
            int approxMemoryInUse = (int)(ViewportWidth * ViewportHeight * VRAMConstant);
            // Example: an 800 × 600 view gives 480,000 × VRAMConstant ≈ 146. With
            // TextureMemorySize 0 the flag is true whatever the estimate.
            bool vRAMFlag = (TextureMemorySize == 0) || approxMemoryInUse < TextureMemorySize;

            // Supersampling needs a DPI factor of at most 1 and a passing memory check; at 150%
            // DPI the buffers stay at view size.
            if ((scalingFactor <= 1.0) && vRAMFlag) {
                //AA mode -> Render to double-size buffers then scale down.
                BufferWidth = 2 * ViewportWidth;
                BufferHeight = 2 * ViewportHeight;
                UseAntialiasing = true;
            }
            else {
                BufferWidth = ViewportWidth;
                BufferHeight = ViewportHeight;
                UseAntialiasing = false;
            }

            // The image size follows the view, not the buffers; RedrawHiQ switches it to the
            // buffer size while it draws supersampled.
            ImageWidth = ViewportWidth;
            ImageHeight = ViewportHeight;

            // Both buffer sides must be strictly below Max3DTextureSize for array textures: with a
            // limit of 2048, 1600 × 1200 buffers use them and 2048 × 1200 buffers do not.
            UseArrayTextures = BufferWidth < Max3DTextureSize && BufferHeight < Max3DTextureSize;
            // Existing handles are reused. The Allocate* methods create objects only where a
            // handle is 0, then give every texture and renderbuffer new storage at the new size.
            AllocateTransparencyBuffers(ScreenBuffers, (uint)BufferWidth, (uint)BufferHeight);
            AllocateIntermediateBuffer(ScreenBuffers, (uint)BufferWidth, (uint)BufferHeight);
            AllocateBackgroundBuffer(ScreenBuffers, (uint)BufferWidth, (uint)BufferHeight);
            AllocateOutputBuffer(ScreenBuffers, (uint)BufferWidth, (uint)BufferHeight);
            ReleaseBusyLock();
        }

        /// <summary>
        /// Builds three vertex arrays on the same quad data (full screen, texture to screen,
        /// watermark), plus a preview-sized texture and the watermark texture. Each quad is drawn
        /// with DrawArrays as a four-vertex triangle fan, so those draws do not use the uploaded
        /// index buffers.
        /// </summary>
        protected void GenerateFullscreenShaderPrimitives() {
            uint[] vertexArray = { 0 };
            uint[] arrayBuffers = new uint[3];

            // Corners in fan order: top-left, top-right, bottom-right, bottom-left, each given as
            // x, y, z in clip space.
            float[] vertexData = new float[12] {-1f, 1f, 0f, 1f, 1f, 0f, 1f, -1f, 0f, -1f, -1f, 0f};
            // One u, v pair per corner, in the same order.
            float[] texCoords = new float[8] { 0f, 0f, 1f, 0f, 1f, 1f, 0f, 1f };
            uint[] indices = new uint[6] { 0, 2, 1, 1, 2, 3 };

            GenVertexArrays(1, vertexArray);
            gl.BindVertexArray(vertexArray[0]);
            FullScreenVAO = vertexArray[0];

            GenBuffers(3, arrayBuffers);

            gl.BindBuffer(gl.ARRAY_BUFFER, arrayBuffers[0]);
            // Byte counts are 4 bytes per float times the element count, e.g. 4 × 12 = 48 bytes
            // for the positions.
            gl.BufferData(gl.ARRAY_BUFFER, 4 * 12, vertexData, gl.STATIC_DRAW);
            gl.VertexAttribPointer(0, 3, gl.FLOAT, false, 0, new IntPtr(0));
            gl.EnableVertexAttribArray(0);

            gl.BindBuffer(gl.ARRAY_BUFFER, arrayBuffers[1]);
            gl.BufferData(gl.ARRAY_BUFFER, 4 * 8, texCoords, gl.STATIC_DRAW);
            gl.VertexAttribPointer(1, 2, gl.FLOAT, false, 0, new IntPtr(0));
            gl.EnableVertexAttribArray(1);

            gl.BindBuffer(gl.ELEMENT_ARRAY_BUFFER, arrayBuffers[2]);
            gl.BufferData(gl.ELEMENT_ARRAY_BUFFER, 4 * 6, indices, gl.STATIC_DRAW);

            vertexArray = new uint[1] { 0 };
            GenVertexArrays(1, vertexArray);

            TTSVAO = vertexArray[0];
            gl.BindVertexArray(TTSVAO);

            GenBuffers(3, TTSArrayBuffers);

            gl.BindBuffer(gl.ARRAY_BUFFER, TTSArrayBuffers[0]);
            gl.BufferData(gl.ARRAY_BUFFER, 4 * 12, vertexData, gl.STATIC_DRAW);
            gl.VertexAttribPointer(0, 3, gl.FLOAT, false, 0, new IntPtr(0));
            gl.EnableVertexAttribArray(0);

            gl.BindBuffer(gl.ARRAY_BUFFER, TTSArrayBuffers[1]);
            gl.BufferData(gl.ARRAY_BUFFER, 4 * 8, texCoords, gl.STATIC_DRAW);
            gl.VertexAttribPointer(1, 2, gl.FLOAT, false, 0, new IntPtr(0));
            gl.EnableVertexAttribArray(1);

            gl.BindBuffer(gl.ELEMENT_ARRAY_BUFFER, TTSArrayBuffers[2]);
            gl.BufferData(gl.ELEMENT_ARRAY_BUFFER, 4 * 6, indices, gl.STATIC_DRAW);

            // Storage for kPreviewIconSize × kPreviewIconSize RGBA texels is allocated with no
            // initial data; the copy calls fill it later.
            uint[] textures = new uint[1] { 0 };
            GenTextures(1, textures);

            TTSTexture = textures[0];
            gl.ActiveTexture(gl.TEXTURE0);
            gl.BindTexture(gl.TEXTURE_2D, TTSTexture);

            gl.TexImage2D(gl.TEXTURE_2D, 0, gl.RGBA, kPreviewIconSize, kPreviewIconSize, 0, gl.RGBA, gl.UNSIGNED_BYTE, new IntPtr(0));

            gl.TexParameteri(gl.TEXTURE_2D, gl.TEXTURE_MAG_FILTER, gl.LINEAR);
            gl.TexParameteri(gl.TEXTURE_2D, gl.TEXTURE_MIN_FILTER, gl.LINEAR);
            gl.TexParameteri(gl.TEXTURE_2D, gl.TEXTURE_WRAP_S, gl.CLAMP_TO_EDGE);
            gl.TexParameteri(gl.TEXTURE_2D, gl.TEXTURE_WRAP_T, gl.CLAMP_TO_EDGE);

            //WATERMARK
            vertexArray = new uint[1] { 0 };
            GenVertexArrays(1, vertexArray);

            WatermarkVAO = vertexArray[0];
            gl.BindVertexArray(WatermarkVAO);

            GenBuffers(3, WatermarkArrayBuffers);

            gl.BindBuffer(gl.ARRAY_BUFFER, WatermarkArrayBuffers[0]);
            gl.BufferData(gl.ARRAY_BUFFER, 4 * 12, vertexData, gl.STATIC_DRAW);
            gl.VertexAttribPointer(0, 3, gl.FLOAT, false, 0, new IntPtr(0));
            gl.EnableVertexAttribArray(0);

            gl.BindBuffer(gl.ARRAY_BUFFER, WatermarkArrayBuffers[1]);
            gl.BufferData(gl.ARRAY_BUFFER, 4 * 8, texCoords, gl.STATIC_DRAW);
            gl.VertexAttribPointer(1, 2, gl.FLOAT, false, 0, new IntPtr(0));
            gl.EnableVertexAttribArray(1);

            gl.BindBuffer(gl.ELEMENT_ARRAY_BUFFER, WatermarkArrayBuffers[2]);
            gl.BufferData(gl.ELEMENT_ARRAY_BUFFER, 4 * 6, indices, gl.STATIC_DRAW);

            uint[] watermarkTextures = new uint[1] { 0 };
            GenTextures(1, watermarkTextures);

            WatermarkTexture = watermarkTextures[0];

            gl.BindTexture(gl.TEXTURE_2D, WatermarkTexture);

            // The watermark image comes from the application's packaged resources through a pack
            // URI.
            string source = "pack://application:,,,/Resources/CMDemoBackground.png";
            BitmapImage bmp = new BitmapImage(new Uri(source));
            // The copy assumes 4 bytes per pixel: the buffer holds width × height × 4 bytes and
            // the stride is width × 4.
            int dataSize = bmp.PixelWidth * bmp.PixelHeight * 4;
            byte[] rawData = new byte[dataSize];
            bmp.CopyPixels(new Int32Rect(0, 0, bmp.PixelWidth, bmp.PixelHeight), rawData, bmp.PixelWidth * 4, 0);
            // The pixels are copied to unmanaged memory for the BGRA upload. TexImage2D copies the
            // data before returning, so the memory is freed right after.
            IntPtr watermarkDataPtr = System.Runtime.InteropServices.Marshal.AllocHGlobal(dataSize);
            System.Runtime.InteropServices.Marshal.Copy(rawData, 0, watermarkDataPtr, rawData.Length);
            gl.TexImage2D(gl.TEXTURE_2D, 0, gl.RGBA, (uint)bmp.PixelWidth, (uint)bmp.PixelHeight, 0, gl.BGRA, gl.UNSIGNED_BYTE, watermarkDataPtr);

            gl.TexParameteri(gl.TEXTURE_2D, gl.TEXTURE_MAG_FILTER, gl.LINEAR);
            gl.TexParameteri(gl.TEXTURE_2D, gl.TEXTURE_MIN_FILTER, gl.LINEAR);
            gl.TexParameteri(gl.TEXTURE_2D, gl.TEXTURE_WRAP_S, gl.CLAMP_TO_EDGE);
            gl.TexParameteri(gl.TEXTURE_2D, gl.TEXTURE_WRAP_T, gl.CLAMP_TO_EDGE);

            System.Runtime.InteropServices.Marshal.FreeHGlobal(watermarkDataPtr);
            WatermarkTextureSize = new Size(bmp.PixelWidth, bmp.PixelHeight);
        }

        /// <summary>
        /// Reads the first pixel row of each gradient image and drops every fourth byte, keeping
        /// three bytes per pixel. It packs 1024 pixels per gradient one after another and uploads
        /// them as a one-dimensional array texture with one layer per gradient.
        /// </summary>
        protected void LoadVolumeGradients() {
            // Room for 1024 three-byte pixels per gradient; e.g. 15 gradients need 46,080 bytes.
            byte[] allGradientsColorData = new byte[Gradients.Length * kPreviewIconSize * 3];
            int ix = 0;
            int bitmapRowLength = 1024 * 4;
            int dataSize = 1024 * 3;
            foreach (string gradient in Gradients) {
                string source = string.Format("pack://application:,,,/Resources/Gradients/{0}", gradient);
                BitmapImage bmp = new BitmapImage(new Uri(source));
                byte[] rawBytes = new byte[bitmapRowLength];

                // Only row 0 is read. The buffer holds 1024 four-byte pixels, so a narrower image
                // leaves the rest of the row zero.
                bmp.CopyPixels(new Int32Rect(0, 0, bmp.PixelWidth, 1), rawBytes, bitmapRowLength, 0);
                // Keeps the bytes whose index modulo 4 is 0, 1 or 2: of bytes 0 to 7 it keeps 0,
                // 1, 2, 4, 5 and 6, turning 4096 bytes into 3072.
                byte[] strippedBytes = rawBytes.Where((v, n) => n % 4 != 3).ToArray();
                // Gradient ix lands at byte ix × 3072, so the third gradient starts at byte 6144.
                Array.Copy(strippedBytes, 0, allGradientsColorData, ix * dataSize, dataSize);

                ix++;
            }

            uint[] textures = new uint[1];
            GenTextures(1, textures);

            TransferFunctionTexture = textures[0];
            gl.BindTexture(gl.TEXTURE_1D_ARRAY, TransferFunctionTexture);
            gl.TexParameteri(gl.TEXTURE_1D_ARRAY, gl.TEXTURE_WRAP_S, gl.CLAMP_TO_EDGE);
            gl.TexParameteri(gl.TEXTURE_1D_ARRAY, gl.TEXTURE_MIN_FILTER, gl.LINEAR);
            gl.TexParameteri(gl.TEXTURE_1D_ARRAY, gl.TEXTURE_MAG_FILTER, gl.LINEAR);
            IntPtr dataPtr = System.Runtime.InteropServices.Marshal.AllocHGlobal(dataSize * Gradients.Length);
            System.Runtime.InteropServices.Marshal.Copy(allGradientsColorData, 0, dataPtr, allGradientsColorData.Length);
            // For a 1D array texture, TexImage2D takes the texel count as the width and the layer
            // count as the height; the three-byte pixels are uploaded in BGR order.
            gl.TexImage2D(gl.TEXTURE_1D_ARRAY, 0, gl.RGB, 1024, (uint)Gradients.Length, 0, gl.BGR, gl.UNSIGNED_BYTE, dataPtr);
            System.Runtime.InteropServices.Marshal.FreeHGlobal(dataPtr);
        }

        /// <summary>
        /// Virtual so a subclass can make a different context current; the base makes the view's
        /// context current.
        /// </summary>
        protected virtual void MakeContextCurrent() {
            graphView.MakeCurrent();
        }

        /// <summary>
        /// Spins until it swaps the lock from 0 to 1, sleeping 10 ms between tries. It is not
        /// re-entrant: a thread that already holds the lock and calls it again waits for a release,
        /// which is why DrawWithPlotSpecs releases the lock before calling Redraw.
        /// </summary>
        public void GetBusyLock() {
            while (Interlocked.CompareExchange(ref _busyLock, 1, 0) != 0) {
                Thread.Sleep(10);
            }
            // Once the lock is held, the engine is recorded and its context made current on this
            // thread, so the GL calls that follow target it.
            BusyGraphicsEngine = this;
            MakeContextCurrent();
        }

        /// <summary>
        /// Clears the record and sets the lock to 0 whether or not it was held. The value swapped
        /// out is 1 only if the lock was held; otherwise a warning is logged.
        /// </summary>
        public void ReleaseBusyLock() {
            BusyGraphicsEngine = null;
            int lockValue = Interlocked.Exchange(ref _busyLock, 0);
            if (lockValue != 1) {
                Logger.Instance.WarnFormat("Cannot release lock that has not previously adquired ({0})", this);
            }
        }

        /// <summary>
        /// Builds the on-screen projection from the viewport, the scale and the first structure's
        /// size, and stores it in the active plot specs. With no structure it returns and the
        /// previous matrix stays.
        /// </summary>
        protected void SetView(CMStructure activeStructure) {
            if (activeStructure == null) return;

            GlmNet.mat4 projectionMatrix;

            // Half the visible width in structure units: an 800-pixel view at Scale 40 shows 20
            // units, half of which is 10.
            float viewportWidth = ViewportWidth / (float)ActivePlotSpecs.Scale;
            viewportWidth /= 2;
            float viewportHeight = ViewportHeight / (float)ActivePlotSpecs.Scale;
            viewportHeight /= 2;

            float stereoViewportDivisor = (ActivePlotSpecs.UseStereo & ActivePlotSpecs.StereoMode == CMStereoMode.kStereoModeStereoPair) ? 2 : 1;
            // Export tiles divide the extent by the tile count and a stereo pair halves the width,
            // so 10 units over 2 tiles gives 5 per tile.
            float zoomAdjustWidth = viewportWidth / ProjectionMatrixScale.Width;
            zoomAdjustWidth /= stereoViewportDivisor;
            float zoomAdjustHeight = viewportHeight / ProjectionMatrixScale.Height;
            // Distance to the far side of the structure: ViewDistance plus half its largest
            // dimension, e.g. 40 + 10 / 2 = 45.
            float furthestZ = (float)ActivePlotSpecs.ViewDistance + (float)(activeStructure.MaxDim / 2);

            // Perspective puts the near plane at 1 and the far plane one more MaxDim beyond
            // furthestZ, then moves the structure back by furthestZ so it lies inside the frustum.
            if (ActivePlotSpecs.UsePerspective) {
                float furthestZFrustum = (float)(furthestZ + activeStructure.MaxDim);
                // Dividing by furthestZ scales the extents from the structure's depth to the near
                // plane at distance 1 by similar triangles; e.g. a half-width of 10 at depth 45
                // becomes about 0.22.
                zoomAdjustWidth /= furthestZ;
                zoomAdjustHeight /= furthestZ;
                // With no tile offset the bounds are ±zoomAdjust. With two export tiles and X = -1
                // they run from -2 to 0 times the tile half-width, which is the left half of the
                // view.
                projectionMatrix = GlmNet.glm.frustum(
                    (ProjectionMatrixOffset.X - 1) * zoomAdjustWidth,
                    (ProjectionMatrixOffset.X + 1) * zoomAdjustWidth,
                    (ProjectionMatrixOffset.Y - 1) * zoomAdjustHeight,
                    (ProjectionMatrixOffset.Y + 1) * zoomAdjustHeight,
                    1,
                    furthestZFrustum);
                //Move the structure back into the visible frustum
                GlmNet.mat4 zTranslation = GlmNet.glm.translate(GlmNet.mat4.identity(), new GlmNet.vec3(0, 0, -furthestZ));
                // Right-multiplying applies the translation to vertices before the frustum.
                projectionMatrix *= zTranslation;
            }
            else {
                // The orthographic box spans ±furthestZ in depth, so the whole structure lies
                // between the clip planes.
                projectionMatrix = GlmNet.glm.ortho(
                    (ProjectionMatrixOffset.X - 1) * zoomAdjustWidth,
                    (ProjectionMatrixOffset.X + 1) * zoomAdjustWidth,
                    (ProjectionMatrixOffset.Y - 1) * zoomAdjustHeight,
                    (ProjectionMatrixOffset.Y + 1) * zoomAdjustHeight,
                    -furthestZ,
                    furthestZ);
            }

			// The eye shift is computed from the standout, the scale, half the separation angle
			// and the sign of StereoRotation. A rotation of 0 makes the sign 0, and a standout of
			// 0 makes the shift 0; either way only the rotation remains.
			if (ActivePlotSpecs.UseStereo) {
				double ipd = ActivePlotSpecs.StereoStandout / 2.54 * (72.0 / ActivePlotSpecs.Scale) * Math.Tan(ActivePlotSpecs.StereoSeparation * 0.5 * CMMath.DegToRad) * Math.Sign(ActivePlotSpecs.StereoRotation);

                if (DrawHiQ) {
                    ipd *= 2; //SSAA: if drawing on screen, allow for the double-resolution buffer.
                }

				// Each eye is a rotation about the vertical axis by StereoRotation degrees,
				// followed by the shift along x.
				projectionMatrix *= GlmNet.glm.rotate(GlmNet.mat4.identity(), (float)(CMMath.DegToRad * ActivePlotSpecs.StereoRotation), new GlmNet.vec3(0, 1, 0));
				projectionMatrix *= GlmNet.glm.translate(GlmNet.mat4.identity(), new GlmNet.vec3((float)ipd, 0, 0));
			}

            // Stored on the plot specs, where OverallProjectionMatrix returns it outside export.
            ActivePlotSpecs.ProjectionMatrix = projectionMatrix;
        }

        /// <summary>
        /// Builds the export projection for all structures at the full requested image size.
        /// ImageForExport calls it before it sets the tile scale and offset, so with those at their
        /// resting values of 1 by 1 and zero the matrix covers the whole image rather than one
        /// tile.
        /// </summary>
        private void SetOverallProjection(IEnumerable<CMStructure> structures) {
            //Same calculations as SetView except, replacing furthestZ with the largest dimension of all structures
            float viewportWidth = (float)(_ImageWidth / ActivePlotSpecs.Scale);
            viewportWidth /= 2;
            float viewportHeight = (float)(_ImageHeight / ActivePlotSpecs.Scale);
            viewportHeight /= 2;
            float aspectRatio = (float)_ImageWidth / (float)_ImageHeight;

            float stereoViewportDivisor = (ActivePlotSpecs.UseStereo && ActivePlotSpecs.StereoMode == CMStereoMode.kStereoModeStereoPair) ? 2 : 1;
            float zoomAdjustWidth = viewportWidth / ProjectionMatrixScale.Width;
            zoomAdjustWidth /= stereoViewportDivisor;
            float zoomAdjustHeight = viewportHeight / ProjectionMatrixScale.Height;

            // The largest MaxDim over the structures; with no structures it stays 0 and furthestZ
            // equals ViewDistance.
            double maxDimCenter = 0;
            foreach (CMStructure structure in structures) {
                maxDimCenter = Math.Max(maxDimCenter, structure.MaxDim);
            }
            float furthestZ = (float)ActivePlotSpecs.ViewDistance + (float)(maxDimCenter / 2);

            if (ActivePlotSpecs.UsePerspective) {
                zoomAdjustWidth /= furthestZ;
                zoomAdjustHeight /= furthestZ;
                // The far plane sits one more largest dimension beyond furthestZ and is doubled
                // below.
                float far = furthestZ + (float)maxDimCenter;
                _OverallProjectionMatrix = GlmNet.glm.frustum(
                    (ProjectionMatrixOffset.X - 1) * zoomAdjustWidth,
                    (ProjectionMatrixOffset.X + 1) * zoomAdjustWidth,
                    (ProjectionMatrixOffset.Y - 1) * zoomAdjustHeight,
                    (ProjectionMatrixOffset.Y + 1) * zoomAdjustHeight,
                    1,
                    far * 2); //The doubling here ensures the rotation of the stereopair 
                              //won't clip objects that would otherwise be truncated

                GlmNet.mat4 zTranslation = GlmNet.glm.translate(GlmNet.mat4.identity(), new GlmNet.vec3(0, 0, -furthestZ));
                _OverallProjectionMatrix *= zTranslation;
            }
            else {
                _OverallProjectionMatrix = GlmNet.glm.ortho(
                    (ProjectionMatrixOffset.X - 1) * zoomAdjustWidth,
                    (ProjectionMatrixOffset.X + 1) * zoomAdjustWidth,
                    (ProjectionMatrixOffset.Y - 1) * zoomAdjustHeight,
                    (ProjectionMatrixOffset.Y + 1) * zoomAdjustHeight,
                    -furthestZ,
                    furthestZ);
            }

            // Same eye rotation and shift as in SetView, so exported stereo matches the screen.
            if (ActivePlotSpecs.UseStereo) {
                double ipd = ActivePlotSpecs.StereoStandout / 2.54 * (72.0 / ActivePlotSpecs.Scale) * Math.Tan(ActivePlotSpecs.StereoSeparation * 0.5 * CMMath.DegToRad) * Math.Sign(ActivePlotSpecs.StereoRotation);

                if (DrawHiQ) {
                    ipd *= 2; //if drawing on screen, allow for the double-resolution buffer.
                }

                _OverallProjectionMatrix *= GlmNet.glm.rotate(GlmNet.mat4.identity(), (float)(CMMath.DegToRad * ActivePlotSpecs.StereoRotation), new GlmNet.vec3(0, 1, 0));
                _OverallProjectionMatrix *= GlmNet.glm.translate(GlmNet.mat4.identity(), new GlmNet.vec3((float)ipd, 0, 0));
            }
        }

        //Draw functions which knit together SCREEN BUFFERS with functions that draw objects
        protected void DrawBackgroundWithBuffers(CMGraphicsScreenBuffers buffers) {
            gl.BindFramebuffer(gl.DRAW_FRAMEBUFFER, buffers.BackgroundFramebuffer);
            gl.BindVertexArray(FullScreenVAO);

            // Cloned so the red/blue adjustment does not change the plot specs' colour.
            CMColor drawColor = ActivePlotSpecs.BackColor.Clone();
            if (ActivePlotSpecs.UseRedBlueStereo()) {
                drawColor = drawColor.OptimizeColorForRedBlueStereo(ActivePlotSpecs.UseRedBlueGreyscale);
            }

            // Alpha is 0 for sets with a transparent background and 1 otherwise; the composite
            // pass carries it through.
            gl.ClearColor((float)drawColor.Red, (float)drawColor.Green, (float)drawColor.Blue, buffers.TransparentBackground ? 0 : 1);

            gl.Clear(gl.COLOR_BUFFER_BIT);
            gl.DepthMask(gl.FALSE);
            gl.Disable(gl.DEPTH_TEST);

            uint shader = SetActiveShaderProgram("backgroundShader");
            SetBackgroundForShader(shader);

            gl.DrawArrays(gl.TRIANGLE_FAN, 0, 4);

            if (ActivePlotSpecs.ShowGrid) {
                GridManager.DrawGrid(this);
            }

            gl.Enable(gl.DEPTH_TEST);
            gl.DepthMask(gl.TRUE);
        }

        /// <summary>
        /// Sets the background shader's uniforms from the plot specs. The flags uniform sums one
        /// gradient bit (1 for plain or unlisted styles, 2 band, 4 cross, 8 radial, 16 square) and,
        /// with a picture, one layout bit (32 fill, 64 scale, 128 centre, 256 tile). A radial
        /// gradient with a tiled picture gives 8 + 256 = 264.
        /// </summary>
        protected void SetBackgroundForShader(uint shader) {
            int uniformLocation;
            int flags;
            CMColor colorOne, colorTwo;
            if (ActivePlotSpecs.UseBackGradient) {
                float gradientAngle = ActivePlotSpecs.BackGradient != null ? (float)ActivePlotSpecs.BackGradient.Angle : 0f;
                // Both gradient colours go through the red/blue adjustment when that stereo mode
                // is on.
                colorOne = ActivePlotSpecs.BackGradient.StartColor;
                colorTwo = ActivePlotSpecs.BackGradient.StopColor;
                if (ActivePlotSpecs.UseRedBlueStereo()) {
                    colorOne = colorOne.OptimizeColorForRedBlueStereo(ActivePlotSpecs.UseRedBlueGreyscale);
                    colorTwo = colorTwo.OptimizeColorForRedBlueStereo(ActivePlotSpecs.UseRedBlueGreyscale);
                }
                switch (ActivePlotSpecs.BackGradient.Style) {
                case CMGradientStyle.kGradientStyleBand: flags = 2; break;
                // For the cross style the angle is folded into -45..45 degrees by a quarter turn,
                // so 60 becomes -30 and -70 becomes 20.
                case CMGradientStyle.kGradientStyleCross: flags = 4; if (gradientAngle > 45) gradientAngle -= 90; else if (gradientAngle < -45) gradientAngle += 90; break;
                case CMGradientStyle.kGradientStyleRadial: flags = 8; break;
                case CMGradientStyle.kGradientStyleSquare: flags = 16; break;
                default: flags = 1; break;
                }
                gradientAngle *= (float)CMMath.DegToRad;
                uniformLocation = gl.GetUniformLocation(shader, "backgroundMatrix");
                // The gradient is scaled by the inverse of its Scale; a Scale of 0 or less gives
                // 0.
                float scale = ActivePlotSpecs.BackGradient.Scale > 0 ? 1.0f / (float)ActivePlotSpecs.BackGradient.Scale : 0f;
                // Dividing by the tile counts stretches the gradient across the whole export
                // instead of repeating it in each tile.
                GlmNet.mat4 scalar = GlmNet.glm.scale(GlmNet.mat4.identity(), new GlmNet.vec3(scale / ProjectionMatrixScale.Width, scale / ProjectionMatrixScale.Height, scale));
                GlmNet.mat4 translate = GlmNet.glm.translate(GlmNet.mat4.identity(), new GlmNet.vec3(ProjectionMatrixOffset.X / ((float)ProjectionMatrixScale.Width / 2), -(float)ProjectionMatrixOffset.Y / ((float)ProjectionMatrixScale.Height / 2), 0)); //y is flipped from screen coordinates
                // Scale, then rotation by the negative angle, then the tile translation,
                // multiplied in that order.
                GlmNet.mat4 gradientTransform = scalar * GlmNet.glm.rotate(GlmNet.mat4.identity(), -1f * gradientAngle, new GlmNet.vec3(0, 0, 1));
                gradientTransform *= translate;
                gl.UniformMatrix4fv(uniformLocation, 1, gl.FALSE, gradientTransform.to_array());

                // The cosine and sine of the angle in radians go to the shader as separate
                // uniforms.
                uniformLocation = gl.GetUniformLocation(shader, "backgroundCosAngle");
                gl.Uniform1f(uniformLocation, (float)Math.Cos((double)gradientAngle));

                uniformLocation = gl.GetUniformLocation(shader, "backgroundSinAngle");
                gl.Uniform1f(uniformLocation, (float)Math.Sin((double)gradientAngle));
            }
            else {
                // Without a gradient both colours are the back colour, with flag 1.
                colorOne = ActivePlotSpecs.BackColor.Clone();
                if (ActivePlotSpecs.UseRedBlueStereo()) {
                    colorOne = colorOne.OptimizeColorForRedBlueStereo(ActivePlotSpecs.UseRedBlueGreyscale);
                }
                colorTwo = colorOne.Clone();
                flags = 1;
            }

            if (UseBackgroundImage) {
                uniformLocation = gl.GetUniformLocation(shader, "backgroundImage");
                // A unit from the pool (8 to 15); the sampler uniform takes its index counted from
                // TEXTURE0, e.g. 8.
                uint textureUnit = GetTextureUnit();
                gl.ActiveTexture(textureUnit);
                gl.BindTexture(gl.TEXTURE_2D, BackgroundTexture);
                gl.Uniform1i(uniformLocation, (int)textureUnit - (int)gl.TEXTURE0);

                //in offset format, since offset is done for us in the shaders
                uniformLocation = gl.GetUniformLocation(shader, "backgroundScaleFactor");
                int uniform2 = gl.GetUniformLocation(shader, "backgroundImageOffset");
                float[] offsets = new float[2] { ProjectionMatrixOffset.X, ProjectionMatrixOffset.Y };
                // Tile offsets as fractions of the image. X is column / columns. Y counts rows
                // from the top while the texture's v runs upward, so it is (1 - 1/rows) -
                // row/rows: with 2 rows, row 0 gives 0.5 and row 1 gives 0.
                offsets[0] = ScreenSection[0] / (float)ProjectionMatrixScale.Width;
                float reverseOffset = (1.0f - 1.0f / (float)ProjectionMatrixScale.Height);
                offsets[1] = ScreenSection[1] / (float)ProjectionMatrixScale.Height;
                offsets[1] = reverseOffset - offsets[1];

                gl.Uniform2f(uniform2, offsets[0], offsets[1]);

                switch (ActivePlotSpecs.BackPictureLayout) {
                case CMBackPictureLayout.kBackPictureLayoutFill:
                    flags += 32;
                    gl.Uniform2f(uniformLocation, 1.0f / (float)ProjectionMatrixScale.Width, 1.0f / (float)ProjectionMatrixScale.Height);
                    break;
                case CMBackPictureLayout.kBackPictureLayoutScale:
                    flags += 64;
                    // Compares aspect ratios so the picture covers the view. An 800 × 600 view
                    // (1.33) with a square picture (1.0) takes the first branch, giving a
                    // horizontal factor of 1.33 per tile and 1 vertically.
                    float viewportRatio = (float)ViewportWidth / ViewportHeight;
                    float imageRatio = BackgroundImageWidth / BackgroundImageHeight;
                    if (viewportRatio > imageRatio) {
                        gl.Uniform2f(uniformLocation, viewportRatio / ((float)imageRatio * (float)ProjectionMatrixScale.Width), 1.0f / (float)ProjectionMatrixScale.Height);
                    }
                    else {
                        gl.Uniform2f(uniformLocation, 1.0f / (float)ProjectionMatrixScale.Width, imageRatio / (viewportRatio / (float)ProjectionMatrixScale.Height));
                    }
                    break;
                case CMBackPictureLayout.kBackPictureLayoutCentre:
                    flags += 128;
                    // The factor is view size over picture size per tile; an 800-pixel view and a
                    // 400-pixel picture give 2.
                    gl.Uniform2f(uniformLocation, ViewportWidth / (BackgroundImageWidth * (float)ProjectionMatrixScale.Width), ViewportHeight / (BackgroundImageHeight * (float)ProjectionMatrixScale.Height));
                    break;
                case CMBackPictureLayout.kBackPictureLayoutTile:
                    flags += 256;
                    // Tiling replaces the offset with the tile's pixel origin in picture units;
                    // column 1 of an 800-pixel view with a 200-pixel picture gives 4.
                    gl.Uniform2f(uniform2, (float)ViewportWidth * ScreenSection[0] / BackgroundImageWidth, (float)ViewportHeight * ScreenSection[1] / BackgroundImageHeight);
                    gl.Uniform2f(uniformLocation, ViewportWidth / BackgroundImageWidth, ViewportHeight / BackgroundImageHeight);
                    break;
                }
            }

            uniformLocation = gl.GetUniformLocation(shader, "backgroundColorOne");
            gl.Uniform4f(uniformLocation, (float)colorOne.Red, (float)colorOne.Green, (float)colorOne.Blue, (float)colorOne.Alpha);

            uniformLocation = gl.GetUniformLocation(shader, "backgroundColorTwo");
            gl.Uniform4f(uniformLocation, (float)colorTwo.Red, (float)colorTwo.Green, (float)colorTwo.Blue, (float)colorTwo.Alpha);

            uniformLocation = gl.GetUniformLocation(shader, "backgroundFlags");
            gl.Uniform1i(uniformLocation, flags);

            // The shader receives the viewport size in pixels.
            uniformLocation = gl.GetUniformLocation(shader, "screenSize");
            gl.Uniform2f(uniformLocation, ViewportWidth, ViewportHeight);
        }

        //Support for depth peeling
        protected void BeginTransparency(CMGraphicsScreenBuffers buffers) {
            //Sets the stage for transparency drawing - resetting buffers that track transparency, i.e min depth of objects drawn on screen
            gl.ClearColor(0.0f, 0.0f, 0.0f, 0.0f);
            // Clearing the first minimum-depth buffer to 0 gives the first peeled layer a previous
            // depth of 0 everywhere. The clear depth stays at 0 until the next ClearDepth call.
            gl.ClearDepth(0.0);

            gl.BindFramebuffer(gl.DRAW_FRAMEBUFFER, buffers.ABufferMinDepthFBOOne);
            gl.Clear(gl.DEPTH_BUFFER_BIT);

            gl.Enable(gl.DEPTH_TEST);
            gl.DepthMask(gl.TRUE);

            gl.BindFramebuffer(gl.READ_FRAMEBUFFER, buffers.IntermediateFramebuffer); //depth of the opaque objects comes from the intermediate framebuffer
            // The opaque depth is copied into the second minimum-depth buffer, from which each
            // layer's frame takes its starting depth, so transparent fragments behind opaque ones
            // fail the depth test. The blit copies the set's Width by Height, so both framebuffers
            // must be that size.
            gl.BindFramebuffer(gl.DRAW_FRAMEBUFFER, buffers.ABufferMinDepthFBOTwo);
            gl.BlitFramebuffer(0, 0, (int)buffers.Width, (int)buffers.Height, 0, 0, (int)buffers.Width, (int)buffers.Height, gl.DEPTH_BUFFER_BIT, gl.NEAREST);
        }

        /// <summary>
        /// Prepares one peel layer: attaches the layer's colour target, copies the opaque depth
        /// into the transparency framebuffer's depth renderbuffer and clears the colour to
        /// transparent black. layer must be below kMaxTransparentLayers.
        /// </summary>
        protected void BeginTransparentFrame(CMGraphicsScreenBuffers buffers, int layer) {
            gl.BindFramebuffer(gl.READ_FRAMEBUFFER, buffers.ABufferMinDepthFBOTwo);
            gl.BindFramebuffer(gl.DRAW_FRAMEBUFFER, buffers.ABufferFramebuffer);

            if (UseArrayTextures) {
                // Array path: attach one layer of the layered texture.
                gl.FramebufferTextureLayer(gl.DRAW_FRAMEBUFFER, gl.COLOR_ATTACHMENT0, buffers.ABufferTexture, 0, layer);
            }
            else {
                // Separate path: attach the texture for this layer.
                gl.FramebufferTexture(gl.DRAW_FRAMEBUFFER, gl.COLOR_ATTACHMENT0, buffers.ABufferTextures[layer], 0);
            }

            gl.BlitFramebuffer(0, 0, (int)buffers.Width, (int)buffers.Height, 0, 0, (int)buffers.Width, (int)buffers.Height, gl.DEPTH_BUFFER_BIT, gl.NEAREST);
            //background should always be clear
            gl.ClearColor(0.0f, 0.0f, 0.0f, 0.0f);
            gl.Clear(gl.COLOR_BUFFER_BIT);

            gl.ClearBufferfv(gl.COLOR, 0, clearNull);
        }

        /// <summary>
        /// Copies the depth this layer wrote into the first minimum-depth buffer, whose texture is
        /// bound on unit 7; the next layer reads it as the depth already peeled.
        /// </summary>
        protected void FinishTransparentFrame(CMGraphicsScreenBuffers buffers, int layer) {
            gl.BindFramebuffer(gl.READ_FRAMEBUFFER, buffers.ABufferFramebuffer);
            gl.BindFramebuffer(gl.DRAW_FRAMEBUFFER, buffers.ABufferMinDepthFBOOne);
            gl.BlitFramebuffer(0, 0, (int)buffers.Width, (int)buffers.Height, 0, 0, (int)buffers.Width, (int)buffers.Height, gl.DEPTH_BUFFER_BIT, gl.NEAREST);
        }

        /// <summary>
        /// Depth peeling: every object kind is drawn once per layer, and each layer takes as its
        /// lower bound the depth the previous layer wrote, so the cost grows with
        /// TransparentLayers.
        /// </summary>
        protected void DrawTransparentObjects(CMGraphicsScreenBuffers buffers) {
            BeginTransparency(buffers);

            // Marks the pass as transparent on the plot specs the managers receive through this
            // engine; DrawOpaqueObjects sets it back to false.
            ActivePlotSpecs.Transparent = true;

            // Units 7 and 6 match kDepthMinimaTexture and kBackgroundTexture.
            gl.ActiveTexture(gl.TEXTURE7);
            gl.BindTexture(gl.TEXTURE_2D, buffers.ABufferMinDepthTextureOne);

            gl.ActiveTexture(gl.TEXTURE6);
            gl.BindTexture(gl.TEXTURE_2D, buffers.BackgroundTexture);

            for (int layer = 0; layer < TransparentLayers; layer++) {
                BeginTransparentFrame(buffers, layer);

                AtomsManager.Draw(this);
                BondsManager.Draw(this);
                PolyManager.Draw(this);
                UnitCellManager.Draw(this, true);
                SurfaceManager.DrawSurfaces(this);
                VolumeManager.Draw(this, buffers.IsPreview);
                LatticePlaneManager.Draw(this, VolumeManager, buffers.IsPreview);

                FinishTransparentFrame(buffers, layer);
            }
        }

        /// <summary>
        /// Writes six knots as position/opacity pairs: 0 and the lower base at the lower opacity,
        /// both plateaus at 1, and the upper base and 1 at the upper opacity. With lower opacity
        /// 0.2, lower base 0.1 and lower plateau 0.3, opacity ramps from 0.2 at 0.1 to 1 at 0.3.
        /// </summary>
        protected void GenerateDepthProfile(CMPlotSpecs plotSpecs) {
            plotSpecs.DepthProfile[0] = 0;
            plotSpecs.DepthProfile[1] = (float)plotSpecs.DepthOpacityLower;

            plotSpecs.DepthProfile[2] = (float)plotSpecs.DepthBaseLower;
            plotSpecs.DepthProfile[3] = (float)plotSpecs.DepthOpacityLower;

            plotSpecs.DepthProfile[4] = (float)plotSpecs.DepthPlateauLower;
            plotSpecs.DepthProfile[5] = 1f;

            plotSpecs.DepthProfile[6] = (float)plotSpecs.DepthPlateauUpper;
            plotSpecs.DepthProfile[7] = 1f;

            plotSpecs.DepthProfile[8] = (float)plotSpecs.DepthBaseUpper;
            plotSpecs.DepthProfile[9] = (float)plotSpecs.DepthOpacityUpper;

            plotSpecs.DepthProfile[10] = 1f;
            plotSpecs.DepthProfile[11] = (float)plotSpecs.DepthOpacityUpper;
        }

        /// <summary>
        /// Clears a preview set for a new image: background, output, the first two transparency
        /// layers, and the intermediate colour and depth. Binding FRAMEBUFFER sets both the read
        /// and draw targets, so the following copy into TTSTexture reads the freshly cleared
        /// intermediate buffer. Only layers 0 and 1 are cleared because previews composite two
        /// layers.
        /// </summary>
        protected void BeginPreview(CMGraphicsScreenBuffers buffers) {
            gl.DepthMask(gl.TRUE);
            gl.ClearColor(1.0f, 1.0f, 1.0f, 0.0f);
            gl.ClearDepth(1.0);
            // LEQUAL lets a fragment at the same depth as one already drawn pass the test.
            gl.DepthFunc(gl.LEQUAL);

            gl.BindFramebuffer(gl.DRAW_FRAMEBUFFER, buffers.BackgroundFramebuffer);
            gl.Clear(gl.COLOR_BUFFER_BIT);

            gl.BindFramebuffer(gl.DRAW_FRAMEBUFFER, buffers.OutputFramebuffer);
            gl.Clear(gl.COLOR_BUFFER_BIT);

            gl.BindFramebuffer(gl.DRAW_FRAMEBUFFER, buffers.ABufferFramebuffer);
            gl.FramebufferTextureLayer(gl.DRAW_FRAMEBUFFER, gl.COLOR_ATTACHMENT0, buffers.ABufferTexture, 0, 0);
            gl.Clear(gl.COLOR_BUFFER_BIT);

            gl.FramebufferTextureLayer(gl.DRAW_FRAMEBUFFER, gl.COLOR_ATTACHMENT0, buffers.ABufferTexture, 0, 1);
            gl.Clear(gl.COLOR_BUFFER_BIT);

            gl.BindFramebuffer(gl.FRAMEBUFFER, buffers.IntermediateFramebuffer);
            gl.Clear(gl.COLOR_BUFFER_BIT | gl.DEPTH_BUFFER_BIT);

            gl.ActiveTexture(gl.TEXTURE1);
            gl.BindTexture(gl.TEXTURE_2D, TTSTexture);
            gl.CopyTexImage2D(gl.TEXTURE_2D, 0, gl.RGBA, 0, 0, (int)buffers.Width, (int)buffers.Height, 0);

            gl.ActiveTexture(gl.TEXTURE6);
            gl.BindTexture(gl.TEXTURE_2D, buffers.BackgroundTexture);

            gl.Enable(gl.DEPTH_TEST);
        }

        /// <summary>
        /// The opaque pass: clears the intermediate buffer to transparent black and depth 1, then
        /// draws every kind with Transparent false. It also draws centre-positioned axes so the
        /// scene can hide them. Face culling is left disabled afterwards.
        /// </summary>
        protected void DrawOpaqueObjects(CMGraphicsScreenBuffers buffers) {
            gl.BindFramebuffer(gl.DRAW_FRAMEBUFFER, buffers.IntermediateFramebuffer);
            gl.ClearColor(0.0f, 0.0f, 0.0f, 0.0f);
            gl.ClearDepth(1.0);
            gl.Clear(gl.COLOR_BUFFER_BIT | gl.DEPTH_BUFFER_BIT);

            gl.Enable(gl.DEPTH_TEST);
            gl.DepthMask(gl.TRUE);

            ActivePlotSpecs.Transparent = false;

            AtomsManager.Draw(this);
            BondsManager.Draw(this);
            PolyManager.Draw(this);
            SurfaceManager.DrawSurfaces(this);
            UnitCellManager.Draw(this, true);
            VolumeManager.Draw(this, buffers.IsPreview);
            // Only centre axes are drawn here; corner axes are drawn on top after compositing.
            DrawAxes(false);

            gl.Disable(gl.CULL_FACE);
        }

        /// <summary>
        /// Combines the opaque image (unit 1), the background (unit 2) and the peeled layers (unit
        /// 3, or units 3 onward) into the output framebuffer with a full-screen pass, writing only
        /// the colour channels the plot specs allow. It then clears the output depth and, except
        /// for previews, draws corner axes on top.
        /// </summary>
        protected void DrawComposite(CMGraphicsScreenBuffers buffers, int layers) {
            gl.BindFramebuffer(gl.DRAW_FRAMEBUFFER, buffers.OutputFramebuffer);
            gl.Disable(gl.DEPTH_TEST);

            gl.BindVertexArray(FullScreenVAO);

            // The shader must match how the layers are stored: one layered texture or separate
            // textures.
            uint shader = UseArrayTextures ? SetActiveShaderProgram("transparencyCompositeArrayShader") : SetActiveShaderProgram("transparencyCompositeShader");

            int uniformLocation = gl.GetUniformLocation(shader, "opaqueImage");
            gl.ActiveTexture(gl.TEXTURE1);
            gl.BindTexture(gl.TEXTURE_2D, buffers.IntermediateBuffer);
            gl.Uniform1i(uniformLocation, 1);

            uniformLocation = gl.GetUniformLocation(shader, "backgroundImage");
            gl.ActiveTexture(gl.TEXTURE2);
            gl.BindTexture(gl.TEXTURE_2D, buffers.BackgroundTexture);
            gl.Uniform1i(uniformLocation, 2);

            uniformLocation = gl.GetUniformLocation(shader, "samples");

            if (UseArrayTextures) {
                gl.ActiveTexture(gl.TEXTURE3);
                gl.BindTexture(gl.TEXTURE_2D_ARRAY, buffers.ABufferTexture);
                gl.Uniform1i(uniformLocation, 3);
            }
            else {
                // Element layer of the samples array is set by offsetting the array's location,
                // one texture unit per layer; layer 2 uses unit 5.
                for (uint layer = 0; layer < layers; layer++) {
                    gl.ActiveTexture(gl.TEXTURE3 + layer);
                    gl.BindTexture(gl.TEXTURE_2D, buffers.ABufferTextures[(int)layer]);
                    gl.Uniform1i(uniformLocation + (int)layer, 3 + (int)layer);
                }
            }

            uniformLocation = gl.GetUniformLocation(shader, "layers");
            gl.Uniform1i(uniformLocation, layers);

            uniformLocation = gl.GetUniformLocation(shader, "transparentBackground");
            gl.Uniform1i(uniformLocation, buffers.TransparentBackground ? 1 : 0);

            // Red/blue stereo draws each eye's composite into only some colour channels; alpha is
            // always written.
            gl.ColorMask(ActivePlotSpecs.ColorMask[0], ActivePlotSpecs.ColorMask[1], ActivePlotSpecs.ColorMask[2], true);

            gl.DrawArrays(gl.TRIANGLE_FAN, 0, 4);

            gl.Enable(gl.DEPTH_TEST);
            gl.ClearDepth(1.0);
            // Clearing the depth of the still-bound output framebuffer lets corner axes draw over
            // everything.
            gl.Clear(gl.DEPTH_BUFFER_BIT);

            if (!buffers.IsPreview) {
                gl.BindFramebuffer(gl.DRAW_FRAMEBUFFER, buffers.OutputFramebuffer);
                gl.Clear(gl.DEPTH_BUFFER_BIT);

                DrawAxes(true);
            }
            gl.BindVertexArray(0);
        }

        /// <summary>
        /// Draws the axes of the first visible structure whose plot specs are the active ones (the
        /// same object). onTop false draws them only at the centre position, inside the
        /// depth-tested scene; onTop true draws them only at the other positions, over the
        /// composite.
        /// </summary>
        protected void DrawAxes(bool onTop) {
            CMStructure structure = null;
            foreach (CMStructure str in StructuresToDraw) {
                if (str.Visible && ActivePlotSpecs == str.PlotSpecs) {
                    structure = str;
                    break;
                }
            }

            if (structure != null && structure.Axes.Show) {
                if (onTop) {
                    if (structure.Axes.Position == CMAxialVectorPosition.kAxialVectorPositionCentre) return;
                }
                else {
                    if (!(structure.Axes.Position == CMAxialVectorPosition.kAxialVectorPositionCentre)) return;
                }

                // The axes manager receives the view size and whether an export is running.
                AxesManager.Draw(this, new Size(ViewportWidth, ViewportHeight), ActivePlotSpecs.HiliteColor, IsExportingGraphics);

            }

        }

        /// <summary>
        /// Unit cells drawn with false after compositing go straight into the output framebuffer
        /// that DrawComposite left bound, over the composited image.
        /// </summary>
        protected void DrawUncorrectedUnitCells() {
            UnitCellManager.Draw(this, false);
        }

        /// <summary>
        /// Keeps the per-structure caches in step with the model. A structure whose fresh card
        /// differs from the cached one has its cached atoms, bonds, labels, polyhedra and vectors
        /// cleared and its card replaced. A new structure gets a card, and a cached structure no
        /// longer drawn is cleared and forgotten.
        /// </summary>
        protected void CompareStructures() {
            foreach (CMStructure structure in StructuresToDraw) {
                CMGraphicsStructureCard newCard = new CMGraphicsStructureCard(structure);
                if (StructureCards.ContainsKey(structure)) {
                    CMGraphicsStructureCard oldCard = StructureCards[structure];
                    if (!StructureComparer.Equals(newCard, oldCard)) {
                        //Structure changed.
                        ClearAtomsForStructure(structure);
                        ClearBondsForStructure(structure);
                        ClearLabelsForStructure(structure);
                        ClearPolyhedraForStructure(structure);
                        ClearVectorsForStructure(structure);
                        StructureCards[structure] = newCard;
                    }
                }
                else if (!StructuresToDraw.Contains(structure)) {
                    ClearAtomsForStructure(structure);
                    ClearBondsForStructure(structure);
                    ClearLabelsForStructure(structure);
                    ClearPolyhedraForStructure(structure);
                    ClearVectorsForStructure(structure);
                }
                else {
                    StructureCards[structure] = newCard;
                }
            }
            // Removals are collected first because removing from StructureCards while enumerating
            // its keys would throw InvalidOperationException.
            List<CMStructure> toRemove = new List<CMStructure>();
            foreach (CMStructure oldStructure in StructureCards.Keys) {
                if (!StructuresToDraw.Contains(oldStructure)) {
                    toRemove.Add(oldStructure);
                    ClearAtomsForStructure(oldStructure);
                    ClearBondsForStructure(oldStructure);
                    ClearLabelsForStructure(oldStructure);
                    ClearPolyhedraForStructure(oldStructure);
                    ClearVectorsForStructure(oldStructure);
                }
            }
            foreach (CMStructure removeStructure in toRemove) {
                StructureCards.Remove(removeStructure);
            }
        }

        /// <summary>
        /// Draws one full frame for a buffer set: the depth profile, a transform-feedback pre-pass
        /// on the default context, then the background, opaque, transparent and composite passes,
        /// once or twice for stereo, and finally the watermark. Pooled texture units are released
        /// after each pass.
        /// </summary>
        protected void DrawAllObjects(CMGraphicsScreenBuffers buffers, int viewportWidth, int viewportHeight) {
            // Normals and directions are turned by the structure's rotation from its standard
            // orientation, read with transpose = true like the orientation matrix.
            foreach (CMStructure structure in StructuresToDraw) structure.GLRotationMatrix = structure.StandardRotationMatrix().ToMat4();
            // The depth profile is rebuilt only when depth fading is on; otherwise the plot specs
            // keep their last profile.
            if (ActivePlotSpecs.UseDepthFading) {
                GenerateDepthProfile(ActivePlotSpecs);
            }
            gl.ActiveTexture(gl.TEXTURE7);
            gl.BindTexture(gl.TEXTURE_2D, buffers.ABufferMinDepthTextureOne);

            gl.ActiveTexture(gl.TEXTURE6);
            gl.BindTexture(gl.TEXTURE_2D, buffers.BackgroundTexture);

            // All colour channels are enabled for the composite unless red/blue stereo narrows
            // them below.
            ActivePlotSpecs.ColorMask[0] = true;
            ActivePlotSpecs.ColorMask[1] = true;
            ActivePlotSpecs.ColorMask[2] = true;

            // Transform feedback runs only on the default context. The feedback object and buffer
            // are unbound afterwards so later draws do not capture into them.
            if (gl.ContextVersion == GLContextVersion.Default) {
                AtomsManager.DrawTransformFeedback(this);
                BondsManager.DrawBondsForTransformFeedback(this);
                gl.BindTransformFeedback(gl.TRANSFORM_FEEDBACK, 0);
                gl.BindBuffer(gl.TRANSFORM_FEEDBACK_BUFFER, 0);
            }

            if (ActivePlotSpecs.UseStereo) {
                // Side-by-side pair: StereoStandout 0 removes the eye shift in SetView, leaving
                // only the rotation. The left half uses +separation/2 and the right half
                // -separation/2, so a separation of 6 gives +3 and -3 degrees.
                if (ActivePlotSpecs.StereoMode == CMStereoMode.kStereoModeStereoPair) {
                    ActivePlotSpecs.StereoStandout = 0;
                    ActivePlotSpecs.StereoRotation = (float)ActivePlotSpecs.StereoSeparation / 2f;

                    gl.Viewport(0, 0, viewportWidth / 2, viewportHeight); //side-by-side viewports;
                    SetView(StructuresToDraw.FirstOrDefault());

                    // Each half runs every pass with the same buffers; the viewport set above
                    // decides where in the output the composite lands.
                    DrawBackgroundWithBuffers(buffers);
                    DrawOpaqueObjects(buffers);
                    DrawTransparentObjects(buffers);
                    DrawComposite(buffers, TransparentLayers);
                    DrawUncorrectedUnitCells();
                    ReleaseAllTextureUnits();

                    ActivePlotSpecs.StereoRotation = -(float)ActivePlotSpecs.StereoSeparation / 2f;

                    //Second half of viewport
                    gl.Viewport(viewportWidth / 2, 0, viewportWidth / 2, viewportHeight); //side-by-side viewports;

                    SetView(StructuresToDraw.FirstOrDefault());

                    DrawBackgroundWithBuffers(buffers);
                    DrawOpaqueObjects(buffers);
                    DrawTransparentObjects(buffers);
                    DrawComposite(buffers, TransparentLayers);
                    DrawUncorrectedUnitCells();
                    ReleaseAllTextureUnits();

                    ActivePlotSpecs.StereoRotation = -(float)ActivePlotSpecs.StereoSeparation;

                    // Remembers the split so the next frame that is not a pair restores the full
                    // viewport.
                    IsViewportSplit = true;
                }
                else if (ActivePlotSpecs.StereoMode == CMStereoMode.kStereoModeRedBlue) {
                    // Red/blue: the background is drawn once, then each eye draws its objects and
                    // composites into the same output with its own channel mask. The +separation/2
                    // eye writes red, and the -separation/2 eye writes green and blue.
                    if (IsViewportSplit) {
                        gl.Viewport(0, 0, viewportWidth, viewportHeight);
                        IsViewportSplit = false;
                    }

                    ReleaseAllTextureUnits();
                    DrawBackgroundWithBuffers(buffers);

                    //Red drawn first, 'behind'
                    ActivePlotSpecs.StereoRotation = (float)ActivePlotSpecs.StereoSeparation / 2f;
                    SetView(StructuresToDraw.FirstOrDefault());


                    DrawOpaqueObjects(buffers);
                    DrawTransparentObjects(buffers);

                    ActivePlotSpecs.ColorMask[0] = true;
                    ActivePlotSpecs.ColorMask[1] = ActivePlotSpecs.ColorMask[2] = false;

                    DrawComposite(buffers, TransparentLayers);
                    DrawUncorrectedUnitCells();
                    ReleaseAllTextureUnits();

                    // The GL mask is reset so the second eye's opaque pass clears and writes every
                    // channel of the intermediate buffer.
                    gl.ColorMask(true, true, true, true);

                    ActivePlotSpecs.StereoRotation = -(float)ActivePlotSpecs.StereoSeparation / 2f;
                    SetView(StructuresToDraw.FirstOrDefault());

                    DrawOpaqueObjects(buffers);
                    DrawTransparentObjects(buffers);

                    ActivePlotSpecs.ColorMask[0] = false;
                    ActivePlotSpecs.ColorMask[1] = ActivePlotSpecs.ColorMask[2] = true;

                    DrawComposite(buffers, TransparentLayers);
                    DrawUncorrectedUnitCells();
                    ReleaseAllTextureUnits();

                    ActivePlotSpecs.ColorMask[0] = true;
                    ActivePlotSpecs.ColorMask[1] = true;
                    ActivePlotSpecs.ColorMask[2] = true;

                    // Structures tinted for red/blue when the lists were built are restored once
                    // both eyes are drawn.
                    foreach (CMStructure structure in StructuresToDraw) {
                        if (structure.Visible) structure.RestoreFromRedBlueStereo();
                    }
                }
                else {
                    if (IsViewportSplit) {
                        gl.Viewport(0, 0, ViewportWidth, ViewportHeight);
                        IsViewportSplit = false;
                    }

                    // A rotation of 0 also zeroes the stereo shift, since SetView multiplies the
                    // shift by the sign of the rotation.
                    ActivePlotSpecs.StereoRotation = 0;

                    SetView(StructuresToDraw.FirstOrDefault());

                    DrawBackgroundWithBuffers(buffers);
                    DrawOpaqueObjects(buffers);
                    DrawTransparentObjects(buffers);
                    DrawComposite(buffers, TransparentLayers);
                    DrawUncorrectedUnitCells();
                    ReleaseAllTextureUnits();
                }

            }
            else {
                if (IsViewportSplit) {
                    gl.Viewport(0, 0, ViewportWidth, ViewportHeight);
                    IsViewportSplit = false;
                }

                ActivePlotSpecs.StereoRotation = 0;

                SetView(StructuresToDraw.FirstOrDefault());

                DrawBackgroundWithBuffers(buffers);
                DrawOpaqueObjects(buffers);
                DrawTransparentObjects(buffers);
                DrawComposite(buffers, TransparentLayers);
                DrawUncorrectedUnitCells();
                ReleaseAllTextureUnits();
            }
            gl.ColorMask(true, true, true, true);

            // The watermark goes last, over the output framebuffer, with depth off.
            if (DrawWatermark) DrawWatermarkWithBuffers(buffers);

        }

        /// <summary>
        /// Draws the watermark image centred at 25% opacity with alpha blending. If its aspect
        /// ratio differs from the screen's by more than 0.01, it is rotated and sized to run corner
        /// to corner; a 2:1 image on an 800 × 600 screen turns by about 0.38 rad and becomes about
        /// 718 × 359 pixels.
        /// </summary>
        protected void DrawWatermarkWithBuffers(CMGraphicsScreenBuffers buffers) {
            gl.BindVertexArray(WatermarkVAO);

            gl.DepthMask(gl.FALSE);
            gl.Disable(gl.DEPTH_TEST);

            gl.BlendFunc(gl.SRC_ALPHA, gl.ONE_MINUS_SRC_ALPHA);
            gl.Enable(gl.BLEND);

            uint shader = SetActiveShaderProgram("watermarkShader");

            int uniformLoc = gl.GetUniformLocation(shader, "watermark");
            int uniformLoc2 = gl.GetUniformLocation(shader, "opacity");
            int uniformLoc3 = gl.GetUniformLocation(shader, "projectionMatrix");
            int uniformLoc4 = gl.GetUniformLocation(shader, "modelviewMatrix");

            // A pooled unit, given back after the draw.
            uint texUnit = GetTextureUnit();

            gl.ActiveTexture(texUnit);
            gl.BindTexture(gl.TEXTURE_2D, WatermarkTexture);


            float screenWidth = ViewportWidth;
            float screenHeight = ViewportHeight;

            float watermarkWidth = WatermarkTextureSize.Width;
            float watermarkHeight = WatermarkTextureSize.Height;
            // Pixel-sized orthographic projection centred on the screen, so the quad's ±1 corners
            // scaled by half the size give the size in pixels.
            GlmNet.mat4 projectionMatrix = GlmNet.glm.ortho(-screenWidth / 2.0f, screenWidth / 2.0f, -screenHeight / 2.0f, screenHeight / 2.0f, -10, 10);
            gl.UniformMatrix4fv(uniformLoc3, 1, gl.FALSE, projectionMatrix.to_array());

            float watermarkAspect = watermarkWidth / watermarkHeight;
            float screenAspect = screenWidth / screenHeight;
            float angle = 0;
            if (Math.Abs(watermarkAspect - screenAspect) > .01) {
                // Angle from the two aspect ratios: with watermark aspect 2 and screen aspect
                // 1.33, atan(0.67 / 1.67) ≈ 0.38 rad.
                angle = (float)Math.Atan((watermarkAspect - screenAspect) / (screenAspect * watermarkAspect - 1));

                // Width chosen so the rotated image spans the screen width: 800 / (cos 0.38 + sin
                // 0.38 / 2) ≈ 718, and the height is 718 / 2 ≈ 359.
                watermarkWidth = (float)(screenWidth / (Math.Cos(angle) + Math.Sin(angle) / watermarkAspect));
                watermarkHeight = watermarkWidth / (float)watermarkAspect;
            }
            GlmNet.mat4 newMatrix = GlmNet.glm.rotate(GlmNet.mat4.identity(), angle, new GlmNet.vec3(0, 0, 1)) * GlmNet.glm.scale(GlmNet.mat4.identity(), new GlmNet.vec3(watermarkWidth * .5f, watermarkHeight * .5f, 1));

            gl.UniformMatrix4fv(uniformLoc4, 1, gl.FALSE, newMatrix.to_array());

            gl.Uniform1i(uniformLoc, (int)(texUnit - gl.TEXTURE0));
            gl.Uniform1f(uniformLoc2, 0.25f);

            // The attributes are pointed at the watermark buffers again before the draw.
            gl.BindBuffer(gl.ARRAY_BUFFER, WatermarkArrayBuffers[0]);
            gl.VertexAttribPointer(0, 3, gl.FLOAT, false, 0, new IntPtr(0));
            gl.EnableVertexAttribArray(0);

            gl.BindBuffer(gl.ARRAY_BUFFER, WatermarkArrayBuffers[1]);
            gl.VertexAttribPointer(1, 2, gl.FLOAT, false, 0, new IntPtr(0));
            gl.EnableVertexAttribArray(1);

            gl.DrawArrays(gl.TRIANGLE_FAN, 0, 4);

            ReleaseTextureUnit(texUnit);

            gl.Disable(gl.BLEND);
            gl.Enable(gl.DEPTH_TEST);
            gl.DepthMask(gl.TRUE);

            gl.BindVertexArray(0);
        }

        /// <summary>
        /// Deletion is deferred: the name is queued and the GL object is freed by the next
        /// CleanUpDeadObjects, so this may be called from any thread without the context.
        /// </summary>
        public void DeleteBuffer(uint buffer) {
            BuffersToDelete.Enqueue(buffer);
        }

        public void DeleteVertexArray(uint varray) {
            VertexArraysToDelete.Enqueue(varray);
        }

        public void DeleteTexture(uint texture) {
            TexturesToDelete.Enqueue(texture);
        }

        public void DeleteFramebuffer(uint framebuffer) {
            FramebuffersToDelete.Enqueue(framebuffer);
        }

        /// <summary>
        /// Creates n names and records each in BuffersInUse; the array must hold at least n
        /// entries. The other Gen* wrappers do the same for their kinds.
        /// </summary>
        public void GenBuffers(int n, uint[] buffers) {
            gl.GenBuffers(n, buffers);
            for (int i = 0; i < n; i++) {
                BuffersInUse.Add(buffers[i]);
            }
        }

        public void GenVertexArrays(int n, uint[] vertexArrays) {
            gl.GenVertexArrays(n, vertexArrays);
            for (int i = 0; i < n; i++) {
                VertexArraysInUse.Add(vertexArrays[i]);
            }
        }

        public void GenTextures(uint n, uint[] textures) {
            gl.GenTextures(n, textures);
            for (int i = 0; i < n; i++) {
                TexturesInUse.Add(textures[i]);
            }
        }

        public void GenFramebuffers(uint n, uint[] framebuffers) {
            gl.GenFramebuffers(n, framebuffers);
            for (int i = 0; i < n; i++) {
                FramebuffersInUse.Add(framebuffers[i]);
            }
        }

        /// <summary>
        /// Rebuilds the draw lists. It clears the managers' lists, drops the caches of changed or
        /// removed structures, submits each structure (crystals with their planes and cell) and has
        /// the managers process the lists before drawing.
        /// </summary>
        private void PlotAllStructures(IEnumerable<CMStructure> structures) {
            AtomsManager.ClearDrawLists();
            BondsManager.ClearDrawLists();
            PolyManager.ClearDrawLists();
            LatticePlaneManager.ClearDrawLists();
            AxesManager.ClearDrawLists();
            UnitCellManager.ClearDrawLists();
            VolumeManager.ClearDrawLists();

            CompareStructures();

            bool useRedBlueStereo = ActivePlotSpecs.UseRedBlueStereo();
            foreach (CMStructure structure in structures) {
                // Tinting happens before submission so the submitted colours are the red/blue
                // ones; DrawAllObjects restores the structures after drawing.
                if (useRedBlueStereo) structure.OptimizeForRedBlueStereo(ActivePlotSpecs.UseRedBlueGreyscale);
                if (structure is CMCrystal) {
                    DrawCrystalWithEngine(this, structure as CMCrystal);
                }
                else {
                    DrawStructureWithEngine(this, structure);
                }
            }

            AtomsManager.ProcessLists(this);
            BondsManager.ProcessLists(this);
            PolyManager.ProcessLists();
            LatticePlaneManager.ProcessLists();
            UnitCellManager.ProcessLists();
            SurfaceManager.ProcessSurfaceLists();
        }

        /// <summary>
        /// Deletes each queued GL object one at a time through a one-element array and drops its
        /// name from the matching in-use list. It needs the context current; ClearScreen calls it
        /// under the busy lock.
        /// </summary>
        protected void CleanUpDeadObjects() {
            uint deleteObject;
            uint[] buffer = new uint[1];
            while (BuffersToDelete.TryDequeue(out deleteObject)) {
                buffer[0] = deleteObject;
                gl.DeleteBuffers(1, buffer);
                BuffersInUse.Remove(deleteObject);
            }

            while (VertexArraysToDelete.TryDequeue(out deleteObject)) {
                buffer[0] = deleteObject;
                gl.DeleteVertexArrays(1, buffer);
                VertexArraysInUse.Remove(deleteObject);
            }

            while (TexturesToDelete.TryDequeue(out deleteObject)) {
                buffer[0] = deleteObject;
                gl.DeleteTextures(1, buffer);
                TexturesInUse.Remove(deleteObject);
            }

            while (FramebuffersToDelete.TryDequeue(out deleteObject)) {
                buffer[0] = deleteObject;
                gl.DeleteFramebuffers(1, buffer);
                FramebuffersInUse.Remove(deleteObject);
            }
        }

        /// <summary>
        /// Downsamples the supersampled output: the double-size OutputBuffer is drawn with the
        /// antialiasing shader into the intermediate framebuffer at the viewport the caller set.
        /// The shader receives the source size in texels.
        /// </summary>
        private void DrawResizedScreen(CMGraphicsScreenBuffers buffers) {
            uint shader = SetActiveShaderProgram("aaShader");
            gl.BindFramebuffer(gl.FRAMEBUFFER, buffers.IntermediateFramebuffer);

            gl.ActiveTexture(gl.TEXTURE0);
            gl.BindTexture(gl.TEXTURE_2D, buffers.OutputBuffer);
            gl.BindVertexArray(TTSVAO);

            // These coordinates replace the shared quad's coordinate buffer; later users of the
            // quad see them unless they upload their own, as DrawTextureToScreen does.
            float[] textureCoords = new float[8] { 0, 1, 1, 1, 1, 0, 0, 0 };
            gl.BindBuffer(gl.ARRAY_BUFFER, TTSArrayBuffers[1]);
            gl.BufferData(gl.ARRAY_BUFFER, sizeof(float) * 8, textureCoords, gl.STATIC_DRAW);
            gl.VertexAttribPointer(1, 2, gl.FLOAT, false, 0, new IntPtr(0));
            gl.EnableVertexAttribArray(1);

            gl.BindBuffer(gl.ARRAY_BUFFER, TTSArrayBuffers[0]);
            gl.VertexAttribPointer(0, 3, gl.FLOAT, false, 0, new IntPtr(0));
            gl.EnableVertexAttribArray(0);

            gl.BindBuffer(gl.ELEMENT_ARRAY_BUFFER, TTSArrayBuffers[2]);

            int uniformLoc = gl.GetUniformLocation(shader, "tex");
            gl.Uniform1i(uniformLoc, 0);

            uniformLoc = gl.GetUniformLocation(shader, "textureSize");
            gl.Uniform2i(uniformLoc, BufferWidth, BufferHeight);

            gl.Disable(gl.DEPTH_TEST);
            gl.Disable(gl.CULL_FACE);

            gl.DrawArrays(gl.TRIANGLE_FAN, 0, 4);

            gl.Enable(gl.DEPTH_TEST);
        }

        /// <summary>
        /// Copies the lower-left kPreviewIconSize square of the output framebuffer into TTSTexture
        /// and draws part of it back over the same framebuffer. Binding FRAMEBUFFER sets both the
        /// read and draw targets, so the copy reads the composited output. The quad samples from
        /// 1/size up to textureCoords; a 120-pixel preview drawn at 240 samples up to about 0.233.
        /// </summary>
        protected void DrawTextureToScreen(CMGraphicsScreenBuffers buffers, SizeF textureCoords, Size viewport) {
            uint shader = SetActiveShaderProgram("textureToScreenShader");
            gl.BindFramebuffer(gl.FRAMEBUFFER, buffers.OutputFramebuffer);

            gl.ActiveTexture(gl.TEXTURE0);
            gl.BindTexture(gl.TEXTURE_2D, TTSTexture);
            gl.CopyTexImage2D(gl.TEXTURE_2D, 0, gl.RGBA, 0, 0, kPreviewIconSize, kPreviewIconSize, 0);
            gl.BindVertexArray(TTSVAO);

            // Corner order matches the quad: the top corners use textureCoords.Height and the
            // bottom corners one texel above 0.
            float[] posCoords = new float[8] { 1f / viewport.Width, textureCoords.Height, textureCoords.Width, textureCoords.Height, textureCoords.Width, 1f / viewport.Height, 1f / viewport.Width, 1f / viewport.Height };
            gl.BindBuffer(gl.ARRAY_BUFFER, TTSArrayBuffers[1]);
            gl.BufferData(gl.ARRAY_BUFFER, sizeof(float) * 8, posCoords, gl.STATIC_DRAW);
            gl.VertexAttribPointer(1, 2, gl.FLOAT, false, 0, new IntPtr(0));
            gl.EnableVertexAttribArray(1);

            gl.BindBuffer(gl.ARRAY_BUFFER, TTSArrayBuffers[0]);
            gl.VertexAttribPointer(0, 3, gl.FLOAT, false, 0, new IntPtr(0));
            gl.EnableVertexAttribArray(0);

            gl.BindBuffer(gl.ELEMENT_ARRAY_BUFFER, TTSArrayBuffers[2]);

            int uniformLoc = gl.GetUniformLocation(shader, "tex");
            gl.Uniform1i(uniformLoc, 0);

            uniformLoc = gl.GetUniformLocation(shader, "textureSize");
            gl.Uniform1i(uniformLoc, kPreviewIconSize);

            gl.Disable(gl.DEPTH_TEST);
            gl.Disable(gl.CULL_FACE);

            gl.DrawArrays(gl.TRIANGLE_FAN, 0, 4);

            gl.Enable(gl.DEPTH_TEST);
        }

        /// <summary>
        /// Draws the structures with the given plot specs: the draw lists are rebuilt from the
        /// model unless onlyRedraw, then a fast frame is drawn at once and, unless animating, a
        /// high-quality frame once the timer runs out. Before the engine is initialised with its
        /// view there is nothing to draw into, and nothing is drawn.
        /// </summary>
        public void DrawWithPlotSpecs(CMPlotSpecs plotSpecs, IEnumerable<CMStructure> structures, bool isAnimating, bool onlyRedraw) {
            // Null plot specs or a null structure list also return without drawing.
            if (plotSpecs == null || structures == null || graphView == null) return;
            // A pending high-quality redraw is cancelled, so it runs only after the latest call.
            HiQTimer?.Stop();

            GetBusyLock();
            ActivePlotSpecs = plotSpecs;
            StructuresToDraw = structures.ToList();
            // Lists are rebuilt only when asked and only once the screen buffers exist; onlyRedraw
            // reuses the lists already built.
            if (!onlyRedraw && ScreenBuffers.IsReady) {
                PlotAllStructures(StructuresToDraw);
            }
            // Released before Redraw, which takes the lock itself.
            ReleaseBusyLock();

            Redraw();

            // When not animating the timer restarts, so RedrawHiQ follows 1.5 s after the last
            // such call.
            if (!isAnimating) HiQTimer?.Start();
        }

        /// <summary>
        /// Draws a fast frame at view size without supersampling; only the atom and bond draw lists
        /// are cleared here. The view is updated even when nothing could be drawn.
        /// </summary>
        public void Redraw() {
            GetBusyLock();
            if (ScreenBuffers.IsReady && ActivePlotSpecs != null) {
                gl.Viewport(0, 0, ViewportWidth, ViewportHeight);
                AtomsManager.ClearDrawLists();
                BondsManager.ClearDrawLists();
                // The grid and the ruler's ticks follow the current scale and view size.
                GridManager.UpdateGrid(this, StructuresToDraw == null ? 0 : StructuresToDraw.Select(s => (float)s.MaxDim).DefaultIfEmpty().Max());

                DrawAllObjects(ScreenBuffers, ViewportWidth, ViewportHeight);
            }
            // The output framebuffer is left bound for reading when the view updates.
            gl.BindFramebuffer(gl.READ_FRAMEBUFFER, ScreenBuffers.OutputFramebuffer);
            graphView.Update();
            ReleaseBusyLock();
        }

        /// <summary>
        /// Draws the high-quality frame with the full layer count. In supersampling mode the
        /// viewport, image size and scale are doubled for the draw, so 800 × 600 at Scale 40
        /// becomes 1600 × 1200 at Scale 80. They are then halved back, and the result is
        /// downsampled into the intermediate buffer, which is left bound for reading.
        /// </summary>
        public void RedrawHiQ() {
            Stopwatch sw = Stopwatch.StartNew();
            HiQTimer.Stop();

            int[] viewportSize = new int[2] { ViewportWidth, ViewportHeight };

            GetBusyLock();

            TransparentLayers = kMaxTransparentLayers;

            // If OpenGL is not doing multisample antialiasing,
            // use supersampling by drawing to a larger offscreen buffer
            // and then resizing it when we're done.
            if (UseAntialiasing && ActivePlotSpecs != null) {
                ViewportWidth = BufferWidth;
                ViewportHeight = BufferHeight;
                ImageWidth = BufferWidth;
                ImageHeight = BufferHeight;
                // Doubling the scale keeps the structure filling the doubled buffer; the halving
                // later returns it to the same value.
                ActivePlotSpecs.Scale *= 2.0;
                // DrawHiQ doubles the stereo shift in SetView to suit the larger buffer.
                DrawHiQ = true;
            }

            if (ScreenBuffers.IsReady && ActivePlotSpecs != null) {
                gl.Viewport(0, 0, ViewportWidth, ViewportHeight);

                foreach (var s in StructuresToDraw) {
                    // Each structure's plot bounds are recalculated before drawing.
                    s.CalculatePlotBounds();
                }

                AtomsManager.ClearDrawLists();
                BondsManager.ClearDrawLists();
                LatticePlaneManager.ClearDrawLists();
                PolyManager.ClearDrawLists();
                SurfaceManager.ClearDrawLists();
                UnitCellManager.ClearDrawLists();

                DrawAllObjects(ScreenBuffers, ViewportWidth, ViewportHeight);
            }

            if (UseAntialiasing && ActivePlotSpecs != null) {
                ViewportWidth = viewportSize[0];
                ViewportHeight = viewportSize[1];
                ImageWidth = viewportSize[0];
                ImageHeight = viewportSize[1];
                ActivePlotSpecs.Scale *= 0.5;
                DrawHiQ = false;

                gl.Viewport(0, 0, ViewportWidth, ViewportHeight);
                // The supersampled output is drawn into the intermediate framebuffer at the
                // restored viewport, and that framebuffer then serves as the view's read source.
                DrawResizedScreen(ScreenBuffers);
                gl.BindFramebuffer(gl.READ_FRAMEBUFFER, ScreenBuffers.IntermediateFramebuffer);
            }
            else {
                gl.BindFramebuffer(gl.READ_FRAMEBUFFER, ScreenBuffers.OutputFramebuffer);
            }
            graphView.Update();

            ReleaseBusyLock();
        }

        /// <summary>
        /// Does not take the busy lock. With no primary selection, or nothing drawn, the
        /// annotations are cleared; otherwise every annotation of the given structures is passed to
        /// the view in one list.
        /// </summary>
        public void DrawAnnotations(CMStructure primarySelection, IEnumerable<CMStructure> structures) {
            if ((primarySelection == null) || (StructuresToDraw == null) || (StructuresToDraw.Count == 0))
                graphView.ClearAnnotations();
            else
                graphView.DrawAnnotations(
                    structures
                        .SelectMany(s => s.Annotations)
                        .ToList());
        }

        /// <summary>
        /// Clears the output to mid grey, releases pooled texture units, updates the view and
        /// clears its annotations and screen tools. It then frees the GL objects queued for
        /// deletion while the context is current.
        /// </summary>
        public void ClearScreen() {
            if (graphView == null) return;
            GetBusyLock();
            gl.BindFramebuffer(gl.FRAMEBUFFER, ScreenBuffers.OutputFramebuffer);
            gl.ClearColor(0.75f, 0.75f, 0.75f, 1);
            gl.Clear(gl.COLOR_BUFFER_BIT);
            ReleaseAllTextureUnits();
            graphView.Update();
            graphView.ClearAnnotations();
            graphView.ClearScreenTools();

            CleanUpDeadObjects();

            ReleaseBusyLock();
        }

        public void ClearHighlights() {
            graphView.ClearHighlights();
        }

        public void ClearPolyHighlights() {
            graphView.ClearPolyHighlight();
        }

        /// <summary>
        /// These forward per-structure cache clearing to the managers; CompareStructures calls them
        /// for changed or removed structures. Vectors and labels are held by the atoms manager.
        /// </summary>
        public void ClearAtomsForStructure(CMStructure structure) {
            AtomsManager.ClearAtomsForStructure(structure);
        }

        public void ClearBondsForStructure(CMStructure structure) {
            BondsManager.ClearBondsForStructure(structure);
        }

        public void ClearPolyhedraForStructure(CMStructure structure) {
            PolyManager.ClearPolyhedraForStructure(structure);
        }

        public void ClearVectorsForStructure(CMStructure structure) {
            AtomsManager.ClearVectorsForStructure(structure);

        }

        public void ClearLabelsForStructure(CMStructure structure) {
            AtomsManager.ClearLabelsForStructure(structure);

        }

        /// <summary>
        /// Blank styles are dropped here, so the manager receives only drawable atoms;
        /// DrawEllipsoid, DrawBond and DrawPolyhedron filter their blank styles the same way.
        /// </summary>
        public void DrawAtom(CMAtom atom, CMStructure structure) {
            if (atom.SphereStyle == CMSphereStyle.kSphereStyleBlank) return;
            AtomsManager.DrawAtom(atom, structure);
        }

        public void DrawEllipsoid(CMAtom atom, CMStructure structure) {
            if (atom.EllipsoidStyle == CMEllipsoidStyle.kEllipsoidStyleBlank) return;
            AtomsManager.DrawEllipsoid(atom, structure);
        }

        public void DrawVolumetricDataset(CMVolumetricDataset dataset, CMStructure structure) {
            VolumeManager.DrawVolumetricDataset(dataset, structure);
        }

        public void DrawBond(CMBond bond, CMStructure structure) {
            if (bond.Style == CMBondStyle.kBondStyleBlank) return;
            BondsManager.DrawBond(bond, structure);
        }

        /// <summary>
        /// There is no blank check here; DrawWireFrameModel skips blank bonds before calling it.
        /// </summary>
        public void DrawWireBond(CMBond bond, CMStructure structure) {
            BondsManager.DrawWireBond(bond, structure);
        }

        public void DrawElbowJoint(CMAtom atom, CMBond bond, CMStructure structure) {
            AtomsManager.DrawElbowJoint(atom, bond, structure);
        }

        public void DrawPolyhedron(CMPolyhedron poly, CMStructure structure) {
            if (poly.Style == CMPolyStyle.kPolyStyleBlank) return;
            PolyManager.DrawPolyhedron(poly, structure);
            // A polyhedron also queues its host atom's label when that label is shown.
            if (poly.HostAtom.ShowLabel) {
                AtomsManager.DrawAtomLabel(poly.HostAtom, structure);
            }
        }

        public void DrawLatticePlane(CMLatticePlane plane, CMStructure structure) {
            LatticePlaneManager.DrawLatticePlane(plane, structure);
        }

        public void DrawAtomVector(CMAtomVector vector, CMStructure structure) {
            AtomsManager.DrawAtomVector(vector, structure);

        }

        public void DrawStructureAxes(CMStructure structure) {
            AxesManager.DrawAxes(structure);
        }

        public void DrawSurface(CMStructure structure) {
            SurfaceManager.DrawSurfacePointsForStructure(structure.SurfacePoints, structure);
        }

        public void DrawUnitCell(CMStructure structure) {
            UnitCellManager.DrawUnitCell(structure);
        }

        //Construction of Shaders
        protected void CompileShaderProgrammes() {
            // Shaders are read from a folder beside the executing assembly. The context version
            // selects the ellipsoid, transform-feedback and bond sets. The atom, polyhedron and
            // other sets follow for both versions and pick version-specific files inside.
            string path = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            shaderPath = Path.Combine(path, shaderSourcePath);

            // This step loads shaderConstantsSource, which every later compile prepends, so it
            // must come first.
            if (gl.ContextVersion == GLContextVersion.Default) {
                CompileDefaultShaderProgrammes();
            }
            else {
                CompileCompatibilityShaderPorgrammes();
            }

            CompileAtomShaders();
            CompilePolyShaders();
            CompileOtherShaders();
        }

        /// <summary>
        /// Under the lock, deletes every linked programme and compiles them again, then replaces
        /// all managers, discarding the draw data they held.
        /// </summary>
        public void RecompileShaderProgrammes() {
            GetBusyLock();

            foreach (uint s in ShaderProgrammes.Values) {
                gl.DeleteProgram(s);
            }
            CompileShaderProgrammes();

            AtomsManager = new CMGraphicsAtomsManager();
            AxesManager = new CMGraphicsAxesManager(this);
            BondsManager = new CMGraphicsBondsManager();
            GridManager = new CMGraphicsGrid();
            LatticePlaneManager = new CMGraphicsLatticePlaneManager();
            PolyManager = new CMGraphicsPolyhedraManager();
            SurfaceManager = new CMGraphicsSurfaceManager();
            UnitCellManager = new CMGraphicsUnitCellManager(this);
            VolumeManager = new CMGraphicsVolumeManager();

            ReleaseBusyLock();
        }

        protected void CompileDefaultShaderProgrammes() {
            string path = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            shaderPath = Path.Combine(path, shaderSourcePath);

            // Constants file for the default context; every stage source is prefixed with its
            // text.
            string shaderConstantsPath = Path.Combine(shaderPath, @"_constants410.glsl");

            try {
                StreamReader shaderConstantsFile = new StreamReader(new System.IO.FileStream(shaderConstantsPath, FileMode.Open, FileAccess.Read));
                shaderConstantsSource = shaderConstantsFile.ReadToEnd();
                shaderConstantsFile.Close();
            }
            catch (Exception e) {
                // A failed read is rethrown as OpenGLException carrying only the underlying
                // message.
                throw new OpenGLException(e.Message);
            }

            // On this context the ellipsoid programmes use tessellation control and evaluation
            // stages; several share those stages and differ only in the fragment shader.
            CompileShaderProgramme("ellipsoidShader.vert", "ellipsoidShader.tcnt", "ellipsoidShader.tevl", null, "ellipsoidRenderedShader.frag", "ellipsoidRenderedShader");
            CompileShaderProgramme("ellipsoidShader.vert", "ellipsoidShader.tcnt", "ellipsoidShader.tevl", null, "ellipsoidFilledShader.frag", "ellipsoidFilledShader");
            CompileShaderProgramme("ellipsoidShader.vert", "ellipsoidShader.tcnt", "ellipsoidShader.tevl", null, "ellipsoidHollowShader.frag", "ellipsoidHollowShader");
            CompileShaderProgramme("ellipsoidEquatorShader.vert", "ellipsoidEquatorShader.tcnt", "ellipsoidEquatorShader.tevl", null, "ellipsoidEquatorShader.frag", "ellipsoidEquatorShader");
            CompileShaderProgramme("ellipsoidAxesShader.vert", null, null, "ellipsoidAxesShader.geom", "ellipsoidAxesShader.frag", "ellipsoidAxesShader");
            CompileShaderProgramme("ellipsoidOutlineShader3.vert", "ellipsoidOutlineShader3.tcnt", "ellipsoidOutlineShader3.tevl", null, "ellipsoidOutlineShader.frag", "ellipsoidOutlineShader");

            //Bonds
            CompileDefaultBondShaders();

            //Transform Feedback
            string[] varyings = {"gl_SkipComponents3", "gl_SkipComponents3", "gl_SkipComponents3", "gl_SkipComponents3", "gl_SkipComponents4",
                    "gl_SkipComponents1", "gl_SkipComponents1", "gl_SkipComponents2", "gl_SkipComponents2", "gl_SkipComponents2",
                    "gl_SkipComponents1", "gl_SkipComponents4", "tfAlpha", "tfLocation", "tfStyle", "tfAxes", "gl_SkipComponents1"};
            // The varyings list, in order, the vertex outputs captured into the interleaved
            // feedback buffer. Each gl_SkipComponentsN leaves N floats unwritten, so captured
            // values land at their offsets in the record. Here 29 floats are skipped before
            // tfAlpha, and one more after tfAxes.
            CompileShaderProgramWithVaryings("atomTFShader", varyings);

            string[] varyings3 = { "gl_SkipComponents3", "gl_SkipComponents1", "gl_SkipComponents4", "gl_SkipComponents3",
                                    "tfAlpha", "tfLocation", "tfStyle" };
            // 11 floats are skipped before tfAlpha.
            CompileShaderProgramWithVaryings("atomLabelTFShader", varyings3);

            string[] varyings4 = { "gl_SkipComponents3", "gl_SkipComponents4", "gl_SkipComponents4", "gl_SkipComponents4",
                                    "gl_SkipComponents4", "gl_SkipComponents1", "gl_SkipComponents3", "gl_SkipComponents1",
                                    "tfLocation", "tfAlpha", "tfStyle" };
            // 24 floats are skipped before tfLocation.
            CompileShaderProgramWithVaryings("atomVectorTFShader", varyings4);

            string[] varyings5 = { "gl_SkipComponents3", "gl_SkipComponents3", "gl_SkipComponents3", "gl_SkipComponents3", "gl_SkipComponents4",
                    "gl_SkipComponents1", "gl_SkipComponents1", "gl_SkipComponents2", "gl_SkipComponents4", "gl_SkipComponents4",
                    "gl_SkipComponents4", "gl_SkipComponents4", "gl_SkipComponents3", "gl_SkipComponents1", "gl_SkipComponents1",
                    "tfLocation", "tfLength", "tfAlpha", "tfStyle", "gl_SkipComponents1"};
            // 41 floats are skipped before tfLocation, and one after tfStyle.
            CompileShaderProgramWithVaryings("bondTFShader", varyings5);

            string[] varyings6 = { "gl_SkipComponents3", "gl_SkipComponents3", "gl_SkipComponents1", "gl_SkipComponents1",
                                    "tfAlpha", "tfStyle", "tfLocation" };
            // 8 floats are skipped before tfAlpha.
            CompileShaderProgramWithVaryings("dottedBondTFShader", varyings6);

            string[] varyings7 = { "gl_SkipComponents3", "gl_SkipComponents3", "gl_SkipComponents4", "gl_SkipComponents1",
                                    "gl_SkipComponents2", "gl_SkipComponents3", "gl_SkipComponents1", "gl_SkipComponents1",
                                    "gl_SkipComponents2", "gl_SkipComponents4", "gl_SkipComponents4", "gl_SkipComponents4",
                                    "gl_SkipComponents4", "gl_SkipComponents2", "tfLocation", "tfAlpha", "tfStyle", "tfBondDir", "tfBondLength" };
            // 38 floats are skipped before tfLocation.
            CompileShaderProgramWithVaryings("bondOutlineTFShader", varyings7);



        }

        /// <summary>
        /// Compatibility set: no tessellation stages and the same programme names, so drawing code
        /// picks programmes by name on either context. It uses shaderPath as the caller set it.
        /// </summary>
        protected void CompileCompatibilityShaderPorgrammes() {
            string shaderConstantsPath = Path.Combine(shaderPath, @"_constants320.glsl");

            try {
                StreamReader shaderConstantsFile = new StreamReader(new System.IO.FileStream(shaderConstantsPath, FileMode.Open, FileAccess.Read, FileShare.Read));
                shaderConstantsSource = shaderConstantsFile.ReadToEnd();
                shaderConstantsFile.Close();
            }
            catch (Exception e) {
                throw new OpenGLException(e.Message);
            }

            CompileShaderProgramme("ellipsoidCutoutShader320.vert", null, null, "ellipsoidCutoutShader320.geom", "ellipsoidRenderedShader320.frag", "ellipsoidRenderedShader");
            CompileShaderProgramme("ellipsoidHollowShader320.vert", null, null, "ellipsoidHollowShader320.geom", "ellipsoidHollowShader.frag", "ellipsoidHollowShader");
            CompileShaderProgramme("ellipsoidCutoutShader320.vert", null, null, "ellipsoidCutoutShader320.geom", "ellipsoidFilledShader.frag", "ellipsoidFilledShader");
            CompileShaderProgramme("ellipsoidOutlineShader320.vert", null, null, null, "ellipsoidOutlineShader.frag", "ellipsoidOutlineShader");
            CompileShaderProgramme("ellipsoidEquatorShader320.vert", null, null, null, "ellipsoidEquatorShader.frag", "ellipsoidEquatorShader");
            CompileShaderProgramme("ellipsoidAxesShader320.vert", null, null, "ellipsoidAxesShader.geom", "ellipsoidAxesShader.frag", "ellipsoidAxesShader");

            //Bonds
            CompileCompatibilityBondShaders();
        }

        /// <summary>
        /// The atom programmes share one vertex shader, chosen by context version, and one geometry
        /// shader; the fragment shader gives each sphere style.
        /// </summary>
        protected void CompileAtomShaders() {
            string vertexShader = gl.ContextVersion == GLContextVersion.Default ? "atomShader.vert" : "atomShader320.vert";
            CompileShaderProgramme(vertexShader, null, null, "atomShader.geom", "atomPlainWhiteShader.frag", "atomPlainWhiteShader");
            CompileShaderProgramme(vertexShader, null, null, "atomShader.geom", "atomPlainBlackShader.frag", "atomPlainBlackShader");
            CompileShaderProgramme(vertexShader, null, null, "atomShader.geom", "atomHollowShader.frag", "atomHollowShader");
            CompileShaderProgramme(vertexShader, null, null, "atomShader.geom", "atomFilledShader.frag", "atomFilledShader");
            CompileShaderProgramme(vertexShader, null, null, "atomShader.geom", "atomFilledInsetShader.frag", "atomFilledInsetShader");
            CompileShaderProgramme(vertexShader, null, null, "atomShader.geom", "atomTwoToneShader.frag", "atomFilledTwoToneShader");
            CompileShaderProgramme(vertexShader, null, null, "atomShader.geom", "atomRandomFillShader.frag", "atomRandomFillShader");
            CompileShaderProgramme(vertexShader, null, null, "atomShader.geom", "atomRenderedShader.frag", "atomRenderedShader");
            CompileShaderProgramme(vertexShader, null, null, "atomShader.geom", "atomRenderedTwoToneShader.frag", "atomRenderedTwoToneShader");
            CompileShaderProgramme(vertexShader, null, null, "atomShader.geom", "atomRenderedTranslucentShader.frag", "atomRenderedTranslucentShader");
            CompileShaderProgramme(vertexShader, null, null, "atomShader.geom", "atomHollowDashedShader.frag", "atomHollowDashedShader");
            CompileShaderProgramme(vertexShader, null, null, "atomShader.geom", "atomHollowStripedShader.frag", "atomHollowStripedShader");
            CompileShaderProgramme(vertexShader, null, null, "atomShader.geom", "atomHollowHatchedShader.frag", "atomHollowHatchedShader");
            CompileShaderProgramme(vertexShader, null, null, "atomShader.geom", "atomRenderedBeachBallShader.frag", "atomRenderedBeachBallShader");
            CompileShaderProgramme(vertexShader, null, null, "atomShader.geom", "atomFilledBeachBallShader.frag", "atomFilledBeachBallShader");
            CompileShaderProgramme(vertexShader, null, null, "atomShader.geom", "atomHollowDashedVacancyShader.frag", "atomHollowDashedVacancyShader");
            CompileShaderProgramme(vertexShader, null, null, "atomShader.geom", "atomHollowVacancyShader.frag", "atomHollowVacancyShader");
            CompileShaderProgramme(vertexShader, null, null, "atomShader.geom", "atomFilledVacancyShader.frag", "atomFilledVacancyShader");
            CompileShaderProgramme(vertexShader, null, null, "atomShader.geom", "atomFilledSmileyShader.frag", "atomFilledSmileyShader");
            CompileShaderProgramme(vertexShader, null, null, "atomShader.geom", "atomFilledFrownyShader.frag", "atomFilledFrownyShader");
            CompileShaderProgramme(vertexShader, null, null, "atomShader.geom", "atomHollowEquatorialShader.frag", "atomHollowEquatorialShader");
            CompileShaderProgramme(vertexShader, null, null, "atomShader.geom", "atomFilledEquatorialShader.frag", "atomFilledEquatorialShader");
            CompileShaderProgramme(vertexShader, null, null, "atomShader.geom", "atomFilledFuzzyShader.frag", "atomFilledFuzzyShader");
            CompileShaderProgramme(vertexShader, null, null, "atomShader.geom", "atomRenderedFuzzyShader.frag", "atomRenderedFuzzyShader");


            string vertexShader2 = gl.ContextVersion == GLContextVersion.Default ? "atomMultiColoredShader.vert" : "atomMultiColoredShader320.vert";
            CompileShaderProgramme(vertexShader2, null, null, "atomMultiColoredShader.geom", "atomFilledPieChartShader.frag", "atomFilledPieChartShader");
            CompileShaderProgramme(vertexShader2, null, null, "atomMultiColoredShader.geom", "atomRenderedPieChartShader.frag", "atomRenderedPieChartShader");


            string vertexShader3 = gl.ContextVersion == GLContextVersion.Default ? "atomLabelShader.vert" : "atomLabelShader320.vert";
            CompileShaderProgramme(vertexShader3, null, null, "atomLabelShader.geom", "atomLabelShader.frag", "atomLabelShader");


            string vertexShader4 = gl.ContextVersion == GLContextVersion.Default ? "atomVectorShader.vert" : "atomVector320Shader.vert";
            CompileShaderProgramme(vertexShader4, null, null, "atomVectorShader.geom", "atomVectorShader.frag", "atomVectorShader");
        }

        /// <summary>
        /// The 3D polyhedron outline uses tessellation on the default context and a plain vertex
        /// shader otherwise, under one name.
        /// </summary>
        protected void CompilePolyShaders() {
            CompileShaderProgramme("polyShader.vert", null, null, "polyShader.geom", "polySolidShadedShader.frag", "polySolidShadedShader");
            CompileShaderProgramme("polyShader.vert", null, null, "polyShader.geom", "polyTranslucentShader.frag", "polyTranslucentShader");
            CompileShaderProgramme("polyShader.vert", null, null, "polyShader.geom", "polySolidShader.frag", "polySolidShader");
            CompileShaderProgramme("polyShader.vert", null, null, "polySolidStripedShader.geom", "polySolidStripedShader.frag", "polySolidStripedShader");
            CompileShaderProgramme("polyOutlineShader2.vert", null, null, "polyOutlineShader2.geom", "polyOutlineShader2.frag", "polyOutlineShader2");
            CompileShaderProgramme("polyPreviewOutlineShader.vert", null, null, "polyPreviewOutlineShader.geom", "polyPreviewOutlineShader.frag", "polyPreviewOutlineShader");

            if (gl.ContextVersion == GLContextVersion.Compatibility) {
                CompileShaderProgramme("polyOutline3DShader320.vert", null, null, null, "polyOutline3DShader.frag", "polyOutline3DShader");
            }
            else {
                CompileShaderProgramme("polyOutline3DShader.vert", "polyOutline3DShader.tcnt", "polyOutline3DShader.tevl", null, "polyOutline3DShader.frag", "polyOutline3DShader");
            }
        }

        /// <summary>
        /// Programmes compiled the same way for both context versions: labels, lattice planes,
        /// axes, unit cells, grid, compositing, background, texture copy, downsampling, volume
        /// data, surfaces and the watermark.
        /// </summary>
        protected void CompileOtherShaders() {
            CompileShaderProgramme("bondOutlinePreviewShader.vert", null, null, "bondOutlinePreviewShader.geom", "bondOutlinePreviewShader.frag", "bondOutlinePreviewShader");
            CompileShaderProgramme("bondLabelShader.vert", null, null, "bondLabelShader.geom", "bondLabelShader.frag", "bondLabelShader");
            CompileShaderProgramme("axisLabelShader.vert", null, null, "axisLabelShader.geom", "axisLabelShader.frag", "axisLabelShader");
            CompileShaderProgramme("unitCellLabelShader.vert", null, null, "unitCellLabelShader.geom", "unitCellLabelShader.frag", "unitCellLabelShader");
            CompileShaderProgramme("latticePlaneShader.vert", null, null, null, "latticePlaneShader.frag", "latticePlaneShader");
            CompileShaderProgramme("latticePlaneSliceShader.vert", null, null, null, "latticePlaneSliceShader.frag", "latticePlaneSliceShader");
            CompileShaderProgramme("latticePlaneSliceShaderOld.vert", null, null, null, "latticePlaneSliceShaderOld.frag", "latticePlaneSliceShaderOld");
            CompileShaderProgramme("latticePlaneOutlineShader.vert", null, null, "latticePlaneOutlineShader.geom", "latticePlaneOutlineShader.frag", "latticePlaneOutlineShader");
            CompileShaderProgramme("axesShader.vert", null, null, "axesShader.geom", "axesShader.frag", "axesShader");
            CompileShaderProgramme("unitCellFrameShader.vert", null, null, "unitCellFrameShader.geom", "unitCellFrameShader.frag", "unitCellFrameShader");
            CompileShaderProgramme("unitCellFaceShader.vert", null, null, null, "unitCellFaceShader.frag", "unitCellFaceShader");
            CompileShaderProgramme("gridLineShader.vert", null, null, null, "gridLineShader.frag", "gridLineShader");

            CompileShaderProgramme("gridWallShader.vert", null, null, null, "gridWallShader.frag", "gridWallShader");

            // Both composite variants share a vertex shader; DrawComposite chooses between them by
            // UseArrayTextures.
            CompileShaderProgramme("transparencyCompositeShader.vert", null, null, null, "transparencyCompositeShader.frag", "transparencyCompositeShader");
            CompileShaderProgramme("transparencyCompositeShader.vert", null, null, null, "transparencyCompositeArrayShader.frag", "transparencyCompositeArrayShader");
            CompileShaderProgramme("backgroundShader.vert", null, null, null, "backgroundShader.frag", "backgroundShader");
            CompileShaderProgramme("textureToScreenShader.vert", null, null, null, "textureToScreenShader.frag", "textureToScreenShader");
            CompileShaderProgramme("aaShader.vert", null, null, null, "aaShader.frag", "aaShader");
            CompileShaderProgramme("pointCloudShader.vert", null, null, "pointCloudSizeShader.geom", "pointCloudSizeShader.frag", "pointCloudSizeShader");
            CompileShaderProgramme("pointCloudShader.vert", null, null, "pointCloudGradientShader.geom", "pointCloudGradientShader.frag", "pointCloudGradientShader");
            CompileShaderProgramme("isosurfaceGradientShader.vert", null, null, null, "isosurfaceGradientShader.frag", "isosurfaceGradientShader");
            CompileShaderProgramme("isosurfaceShader.vert", null, null, "isosurfaceShader.geom", "isosurfaceConstantColorShader.frag", "isosurfaceConstantColorShader");
            CompileShaderProgramme("isolineShader.vert", null, null, "isolineShader.geom", "isolineShader.frag", "isolineShader");
            CompileShaderProgramme("surfaceShader.vert", null, null, null, "surfaceShader.frag", "surfaceShader");
            CompileShaderProgramme("discShader.vert", null, null, "discShader.geom", "discShader.frag", "discShader");
            CompileShaderProgramme("watermarkShader.vert", null, null, null, "watermarkShader.frag", "watermarkShader");
        }

        /// <summary>
        /// Default-context bonds tessellate cylinders. The evaluation shader picks the plain, dual
        /// or multi variant, and the fragment shader picks rendered or solid shading.
        /// </summary>
        protected void CompileDefaultBondShaders() {
            //Rendered cylinders
            CompileShaderProgramme("bondSingleShader.vert", "bondSingleShader.tcnt", "bondSinglePlainShader.tevl", null, "bondRenderedShader.frag", "bondRenderedSinglePlainShader");
            CompileShaderProgramme("bondSingleShader.vert", "bondSingleShader.tcnt", "bondSingleDualShader.tevl", null, "bondRenderedShader.frag", "bondRenderedSingleDualShader");
            CompileShaderProgramme("bondSingleShader.vert", "bondSingleShader.tcnt", "bondSingleMultiShader.tevl", null, "bondRenderedShader.frag", "bondRenderedSingleMultiShader");

            //Solid cylinders
            CompileShaderProgramme("bondSingleShader.vert", "bondSingleShader.tcnt", "bondSinglePlainShader.tevl", null, "bondCylinderShader.frag", "bondCylinderSinglePlainShader");
            CompileShaderProgramme("bondSingleShader.vert", "bondSingleShader.tcnt", "bondSingleDualShader.tevl", null, "bondCylinderShader.frag", "bondCylinderSingleDualShader");
            CompileShaderProgramme("bondSingleShader.vert", "bondSingleShader.tcnt", "bondSingleMultiShader.tevl", null, "bondCylinderShader.frag", "bondCylinderSingleMultiShader");

            //Multiple bonds
            CompileShaderProgramme("bondMultiShader.vert", "bondMultiShader.tcnt", "bondMultiPlainShader.tevl", null, "bondRenderedShader.frag", "bondRenderedMultiPlainShader");
            CompileShaderProgramme("bondMultiShader.vert", "bondMultiShader.tcnt", "bondMultiPlainShader.tevl", null, "bondCylinderShader.frag", "bondCylinderMultiPlainShader");

            //Wireframe cylinders
            CompileShaderProgramme("wireShader.vert", null, null, "wireShader.geom", "wireSolidShader.frag", "wireSolidShader");
            CompileShaderProgramme("wireShader.vert", null, null, "wireShader.geom", "wireDashedShader.frag", "wireDashedShader");
            CompileShaderProgramme("wireShader.vert", null, null, "wireShader.geom", "wireBandedShader.frag", "wireBandedShader");
            CompileShaderProgramme("wireShader.vert", null, null, "wireShader.geom", "wireTwoToneShader.frag", "wireTwoToneShader");
            CompileShaderProgramme("wireShader.vert", null, null, "wireShader.geom", "wireDottedShader.frag", "wireDottedShader");

            //Outline cylinders + rings
            CompileShaderProgramme("bondOutlineShader.vert", null, null, "bondOutlineShader.geom", "bondOutlineShader.frag", "bondOutlineShader");
            CompileShaderProgramme("bondRingShader.vert", null, null, "bondRingShader.geom", "bondRingShader.frag", "bondRingShader");

            //Dotted bonds
            CompileShaderProgramme("dottedBondShader.vert", null, null, "dottedBondShader.geom", "atomRenderedShader.frag", "bondRenderedSphereShader");
            // Dotted bonds reuse the atom fragment shaders, and elbow joints reuse the atom vertex
            // and fragment shaders with their own geometry shader.
            CompileShaderProgramme("dottedBondShader.vert", null, null, "dottedBondShader.geom", "atomFilledShader.frag", "bondSphereShader");

            //Elbow joints
            CompileShaderProgramme("atomShader.vert", null, null, "elbowJointShader.geom", "atomRenderedShader.frag", "elbowRenderedShader");
            CompileShaderProgramme("atomShader.vert", null, null, "elbowJointShader.geom", "atomFilledShader.frag", "elbowFilledShader");
        }

        /// <summary>
        /// The compatibility bond set draws cylinders without tessellation, with one vertex shader
        /// per variant.
        /// </summary>
        protected void CompileCompatibilityBondShaders() {
            //Rendered cylinders
            CompileShaderProgramme("bondShader320.vert", null, null, null, "bondRenderedShader.frag", "bondRenderedSinglePlainShader");
            CompileShaderProgramme("bondShader320Dual.vert", null, null, null, "bondRenderedShader.frag", "bondRenderedSingleDualShader");
            CompileShaderProgramme("bondShader320Multi.vert", null, null, null, "bondRenderedShader.frag", "bondRenderedSingleMultiShader");

            CompileShaderProgramme("bondMultiShader320.vert", null, null, null, "bondRenderedShader.frag", "bondRenderedMultiPlainShader");


            //Solid cylinders
            CompileShaderProgramme("bondShader320.vert", null, null, null, "bondCylinderShader.frag", "bondCylinderSinglePlainShader");
            CompileShaderProgramme("bondShader320Dual.vert", null, null, null, "bondCylinderShader.frag", "bondCylinderSingleDualShader");
            CompileShaderProgramme("bondShader320Multi.vert", null, null, null, "bondCylinderShader.frag", "bondCylinderSingleMultiShader");

            CompileShaderProgramme("bondMultiShader320.vert", null, null, null, "bondCylinderShader.frag", "bondCylinderMultiPlainShader");

            //Wireframe cylinders
            CompileShaderProgramme("wireShader320.vert", null, null, "wireShader.geom", "wireSolidShader.frag", "wireSolidShader");
            CompileShaderProgramme("wireShader320.vert", null, null, "wireShader.geom", "wireDashedShader.frag", "wireDashedShader");
            CompileShaderProgramme("wireShader320.vert", null, null, "wireShader.geom", "wireBandedShader.frag", "wireBandedShader");
            CompileShaderProgramme("wireShader320.vert", null, null, "wireShader.geom", "wireTwoToneShader.frag", "wireTwoToneShader");
            CompileShaderProgramme("wireShader320.vert", null, null, "wireShader.geom", "wireDottedShader.frag", "wireDottedShader");

            //Outline cylinders + rings
            CompileShaderProgramme("bondOutlineShader320.vert", null, null, "bondOutlineShader.geom", "bondOutlineShader.frag", "bondOutlineShader");
            CompileShaderProgramme("bondRingShader320.vert", null, null, "bondRingShader.geom", "bondRingShader.frag", "bondRingShader");

            //Dotted bonds
            CompileShaderProgramme("dottedBondShader320.vert", null, null, "dottedBondShader.geom", "atomRenderedShader.frag", "bondRenderedSphereShader");
            CompileShaderProgramme("dottedBondShader320.vert", null, null, "dottedBondShader.geom", "atomFilledShader.frag", "bondSphereShader");

            //Elbow joints
            CompileShaderProgramme("atomShader320.vert", null, null, "elbowJointShader.geom", "atomRenderedShader.frag", "elbowRenderedShader");
            CompileShaderProgramme("atomShader320.vert", null, null, "elbowJointShader.geom", "atomFilledShader.frag", "elbowFilledShader");
        }

        /// <summary>
        /// Builds one programme from up to five stage files, skipping null paths: each file is
        /// read, compiled with the constants prefix and attached, then the programme is linked and
        /// the stages detached. A linked programme is stored under name, replacing any earlier
        /// entry. On link failure the log is written, the stages are deleted and nothing is stored.
        /// </summary>
        protected void CompileShaderProgramme(string vertexShaderSourcePath, string tessControlShaderSourcePath, string tessEvalShaderSourcePath, string geometryShaderSourcePath, string fragmentShaderSourcePath, string name) {
            uint shaderProgramme = gl.CreateProgram();

            List<uint> shaders = new List<uint>();

            try {
                if (vertexShaderSourcePath != null) {
                    StreamReader vsFile = new StreamReader(new System.IO.FileStream(shaderPath + vertexShaderSourcePath, FileMode.Open, FileAccess.Read));
                    string vsSource = vsFile.ReadToEnd();
                    uint vs = CompileShaderStage(vsSource, gl.VERTEX_SHADER, vertexShaderSourcePath);
                    shaders.Add(vs);
                    vsFile.Close();
                }

                if (tessControlShaderSourcePath != null) {
                    StreamReader tcFile = new StreamReader(new System.IO.FileStream(shaderPath + tessControlShaderSourcePath, FileMode.Open, FileAccess.Read));
                    string tcSource = tcFile.ReadToEnd();
                    uint tc = CompileShaderStage(tcSource, gl.TESS_CONTROL_SHADER, tessControlShaderSourcePath);
                    shaders.Add(tc);
                    tcFile.Close();
                }

                if (tessEvalShaderSourcePath != null) {
                    StreamReader teFile = new StreamReader(new System.IO.FileStream(shaderPath + tessEvalShaderSourcePath, FileMode.Open, FileAccess.Read));
                    string teSource = teFile.ReadToEnd();
                    uint te = CompileShaderStage(teSource, gl.TESS_EVALUATION_SHADER, tessEvalShaderSourcePath);
                    shaders.Add(te);
                    teFile.Close();
                }

                if (geometryShaderSourcePath != null) {
                    StreamReader gsFile = new StreamReader(new System.IO.FileStream(shaderPath + geometryShaderSourcePath, FileMode.Open, FileAccess.Read));
                    string gsSource = gsFile.ReadToEnd();
                    uint gs = CompileShaderStage(gsSource, gl.GEOMETRY_SHADER, geometryShaderSourcePath);
                    shaders.Add(gs);
                    gsFile.Close();
                }

                if (fragmentShaderSourcePath != null) {
                    StreamReader fsFile = new StreamReader(new System.IO.FileStream(shaderPath + fragmentShaderSourcePath, FileMode.Open, FileAccess.Read));
                    string fsSource = fsFile.ReadToEnd();
                    uint fs = CompileShaderStage(fsSource, gl.FRAGMENT_SHADER, fragmentShaderSourcePath);
                    shaders.Add(fs);
                    fsFile.Close();
                }
            }
            catch (IOException e) {
                // IO errors pass through; other failures become OpenGLException.
                throw e;
            }
            catch (Exception e) {
                throw new OpenGLException(e.Message);
            }

            foreach (var s in shaders) {
                gl.AttachShader(shaderProgramme, s);
            }
            gl.LinkProgram(shaderProgramme);

            int[] linked = { 0 };
            gl.GetProgramiv(shaderProgramme, gl.LINK_STATUS, linked);
            // Detaching after linking leaves the linked programme usable.
            foreach (var s in shaders) {
                gl.DetachShader(shaderProgramme, s);
            }
            if (linked[0] != 1) {
                Logger.Instance.ErrorFormat("Failed to link programme: " + name);

                int[] length = { 0 };
                gl.GetProgramiv(shaderProgramme, gl.INFO_LOG_LENGTH, length);

                // The log buffer is sized from INFO_LOG_LENGTH.
                StringBuilder log = new StringBuilder(length[0]);
                gl.GetProgramInfoLog(shaderProgramme, (uint)length[0], IntPtr.Zero, log);
                Logger.Instance.Error(log.ToString());
                foreach (var s in shaders) {
                    gl.DeleteShader(s);
                }
            }
            else {
                //We're good, add it to our programmes dictionary.
                ShaderProgrammes[name] = shaderProgramme;
            }
        }

        /// <summary>
        /// Builds a vertex-only programme from shaderName.vert whose listed outputs are captured by
        /// transform feedback. It stores the programme under shaderName and returns it, or logs and
        /// returns 0 when linking fails.
        /// </summary>
        protected uint CompileShaderProgramWithVaryings(string shaderName, string[] varyings) {
            uint shaderProgramme = gl.CreateProgram();

            string vsSource = null;
            try {
                StreamReader vsFile = new System.IO.StreamReader(new System.IO.FileStream(shaderPath + shaderName + ".vert", FileMode.Open, FileAccess.Read));
                vsSource = vsFile.ReadToEnd();
                vsFile.Close();
            }
            catch (Exception e) {
                throw new OpenGLException(e.Message);
            }

            uint vs = CompileShaderStage(vsSource, gl.VERTEX_SHADER, shaderName);
            gl.AttachShader(shaderProgramme, vs);
            gl.TransformFeedbackVaryings(shaderProgramme, (uint)varyings.Length, varyings, gl.INTERLEAVED_ATTRIBS); //the transform feedback data will reside in the varyings buffer attachment for this programme
            // Feedback varyings take effect only when the programme is linked, so they are set
            // before this call.
            gl.LinkProgram(shaderProgramme);

            int[] linked = { 0 };
            gl.GetProgramiv(shaderProgramme, gl.LINK_STATUS, linked);

            gl.DetachShader(shaderProgramme, vs);

            if (linked[0] == 1) {
                ShaderProgrammes[shaderName] = shaderProgramme;
                return shaderProgramme;
            }
            else {
                Logger.Instance.ErrorFormat("Linking of {0} with transform feedback varyings failed", shaderName);
                int[] length = { 0 };
                gl.GetProgramiv(shaderProgramme, gl.INFO_LOG_LENGTH, length);

                StringBuilder log = new StringBuilder(length[0]);
                gl.GetProgramInfoLog(shaderProgramme, (uint)length[0], IntPtr.Zero, log);
                Logger.Instance.Error(log.ToString());

                gl.DeleteShader(vs);
                return 0;
            }
        }

        /// <summary>
        /// Compiles one stage with the constants prefix and returns the shader name, or 0 after
        /// logging the compile log. The shaderPath parameter, which hides the field, is used only
        /// in the log.
        /// </summary>
        protected uint CompileShaderStage(string source, uint stage, string shaderPath) {
            uint shader = gl.CreateShader(stage);
            string src = shaderConstantsSource + source;

            // The length is in characters, which matches the byte count for ASCII sources.
            int[] length = { src.Length };
            string[] str = { src };
            gl.ShaderSource(shader, 1, str, length);

            gl.CompileShader(shader);

            int[] status = { 0 };
            gl.GetShaderiv(shader, gl.COMPILE_STATUS, status);
            if (status[0] != 0) {
                //Compilation went well! Return the newly created shader.
                return shader;
            }
            else {
                int[] logLen = { 0 };
                gl.GetShaderiv(shader, gl.INFO_LOG_LENGTH, logLen);

                StringBuilder log = new StringBuilder(logLen[0]);
                gl.GetShaderInfoLog(shader, (uint)logLen[0], IntPtr.Zero, log);
                Logger.Instance.ErrorFormat("Shader compilation failed for {0}", shaderPath);
                Logger.Instance.Error(log.ToString());

                return 0;
            }
        }

        /// <summary>
        /// Makes the named programme current and returns it; for a null or unknown name it returns
        /// 0 and leaves the current programme as it was.
        /// </summary>
        public uint SetActiveShaderProgram(string shaderName) {
            if (shaderName == null)
                return 0;
            else if (ShaderProgrammes.ContainsKey(shaderName)) {
                uint programme = ShaderProgrammes[shaderName];
                gl.UseProgram(programme);
                return programme;
            }
            else
                return 0;
        }

        /// <summary>
        /// Checks the framebuffer bound to the draw target and, when it is incomplete, only logs a
        /// warning. A status of 0 means the check itself raised an error.
        /// </summary>
        protected void CheckFBO() {
            uint status = gl.CheckFramebufferStatus(gl.FRAMEBUFFER);
            if (status == gl.FRAMEBUFFER_COMPLETE) {
                //success
            }
            else {
                //failure
                switch (status) {
                case gl.FRAMEBUFFER_UNDEFINED:
                    Logger.Instance.Warn("Framebuffer error: Undefined framebuffer");
                    break;
                case gl.FRAMEBUFFER_INCOMPLETE_ATTACHMENT:
                    Logger.Instance.Warn("Framebuffer error: Incomplete attachment");
                    break;
                case gl.FRAMEBUFFER_INCOMPLETE_MISSING_ATTACHMENT:
                    Logger.Instance.Warn("Framebuffer error: Incomplete missing attachment");
                    break;
                case gl.FRAMEBUFFER_INCOMPLETE_DRAW_BUFFER:
                    Logger.Instance.Warn("Framebuffer error: Incomplete draw buffer");
                    break;
                case gl.FRAMEBUFFER_INCOMPLETE_READ_BUFFER:
                    Logger.Instance.Warn("Framebuffer error: Incomplete read buffer");
                    break;
                case gl.FRAMEBUFFER_UNSUPPORTED:
                    Logger.Instance.Warn("Framebuffer error: Unsupported");
                    break;
                case gl.FRAMEBUFFER_INCOMPLETE_MULTISAMPLE:
                    Logger.Instance.Warn("Framebuffer error: Incomplete multisample");
                    break;
                case gl.FRAMEBUFFER_INCOMPLETE_LAYER_TARGETS:
                    Logger.Instance.Warn("Framebuffer error: Incomplete layer targets");
                    break;
                case 0:
                    Logger.Instance.Warn("Framebuffer error: Unknown error");
                    break;
                default:
                    Logger.Instance.Warn("Framebuffer error: An, apparently, unknown error occurred!");
                    break;
                }
            }
        }

        /// <summary>
        /// Zeroes every handle in the set without deleting GL objects, so the Allocate* methods
        /// create new ones. Only element 0 of ABufferTextures is reset because the allocator tests
        /// just that element.
        /// </summary>
        protected void InitialiseTexturesAndBuffers(CMGraphicsScreenBuffers buffers) {
            buffers.IntermediateBuffer = 0;
            buffers.IntermediateFramebuffer = 0;
            buffers.ABufferFramebuffer = 0;
            buffers.ABufferMinDepthFBOTwo = buffers.ABufferMinDepthFBOOne = 0;
            buffers.ABufferMinDepthTextureTwo = buffers.ABufferMinDepthTextureOne = 0;
            buffers.ABufferTexture = 0;
            buffers.ABufferTextures[0] = 0;
            buffers.BackgroundTexture = 0;
            buffers.BackgroundFramebuffer = 0;
            buffers.OutputBuffer = 0;
            buffers.OutputFramebuffer = 0;
            buffers.OutputRenderbuffer = 0;
            buffers.IsPreview = false;
            buffers.IsReady = false;
            buffers.TransparentBackground = false;
        }

        /// <summary>
        /// Sets up a set's peeling targets at width × height: the transparency framebuffer with a
        /// depth renderbuffer and either one layered texture or separate layer textures, plus two
        /// minimum-depth textures, each in its own framebuffer. Objects are created only for zero
        /// handles, and storage is given anew on each call. Switching storage mode deletes the
        /// other mode's textures.
        /// </summary>
        protected void AllocateTransparencyBuffers(CMGraphicsScreenBuffers buffers, uint width, uint height) {
            if (buffers.ABufferFramebuffer == 0) {
                uint[] temp = { 0 };
                GenFramebuffers(1, temp);
                buffers.ABufferFramebuffer = temp[0];

                uint[] renderTemp = { 0 };
                gl.GenRenderbuffers(1, renderTemp);
                buffers.ABufferDepthRenderbuffer = renderTemp[0];
            }

            gl.BindFramebuffer(gl.DRAW_FRAMEBUFFER, buffers.ABufferFramebuffer);

            if (UseArrayTextures) {
                Logger.Instance.Info("Rendering using array textures.");
                if (buffers.ABufferTextures[0] != 0) {
                    gl.DeleteTextures(kMaxTransparentLayers, buffers.ABufferTextures);
                    buffers.ABufferTextures[0] = 0;
                }

                if (buffers.ABufferTexture == 0) {
                    uint[] temp = { 0 };
                    GenTextures(1, temp);
                    buffers.ABufferTexture = temp[0];
                }

                gl.BindTexture(gl.TEXTURE_2D_ARRAY, buffers.ABufferTexture);
                gl.TexParameteri(gl.TEXTURE_2D_ARRAY, gl.TEXTURE_MAG_FILTER, gl.LINEAR);
                gl.TexParameteri(gl.TEXTURE_2D_ARRAY, gl.TEXTURE_MIN_FILTER, gl.LINEAR);
                gl.TexParameteri(gl.TEXTURE_2D_ARRAY, gl.TEXTURE_WRAP_S, gl.CLAMP_TO_EDGE);
                gl.TexParameteri(gl.TEXTURE_2D_ARRAY, gl.TEXTURE_WRAP_T, gl.CLAMP_TO_EDGE);

                // One RGBA8 texture with kMaxTransparentLayers layers; with no data, only storage
                // is allocated.
                gl.TexImage3D(gl.TEXTURE_2D_ARRAY, 0, gl.RGBA8, width, height, kMaxTransparentLayers, 0, gl.RGBA, gl.UNSIGNED_BYTE, new IntPtr());

                gl.FramebufferTextureLayer(gl.DRAW_FRAMEBUFFER, gl.COLOR_ATTACHMENT0, buffers.ABufferTexture, 0, 0);
            }
            else {
                Logger.Instance.Info("Rendering using an array of textures.");
                if (buffers.ABufferTexture != 0) {
                    uint[] temp = { buffers.ABufferTexture };
                    gl.DeleteTextures(1, temp);
                    buffers.ABufferTexture = 0;
                }
                if (buffers.ABufferTextures[0] == 0) {
                    GenTextures(kMaxTransparentLayers, buffers.ABufferTextures);
                }

                // Gives each of the nine separate textures RGBA storage; no data is uploaded.
                for (int k = 0; k < 9; ++k) {
                    gl.BindTexture(gl.TEXTURE_2D, buffers.ABufferTextures[k]);
                    gl.TexParameteri(gl.TEXTURE_2D, gl.TEXTURE_MAG_FILTER, gl.LINEAR);
                    gl.TexParameteri(gl.TEXTURE_2D, gl.TEXTURE_MIN_FILTER, gl.LINEAR);
                    gl.TexParameteri(gl.TEXTURE_2D, gl.TEXTURE_WRAP_S, gl.CLAMP_TO_EDGE);
                    gl.TexParameteri(gl.TEXTURE_2D, gl.TEXTURE_WRAP_T, gl.CLAMP_TO_EDGE);

                    gl.TexImage2D(gl.TEXTURE_2D, 0, gl.RGBA, width, height, 0, gl.RGBA, gl.FLOAT, new IntPtr());
                }

                gl.FramebufferTexture(gl.DRAW_FRAMEBUFFER, gl.COLOR_ATTACHMENT0, buffers.ABufferTextures[0], 0);
            }

            gl.BindRenderbuffer(gl.RENDERBUFFER, buffers.ABufferDepthRenderbuffer);
            // All depth attachments are DEPTH_COMPONENT32F. A depth blit copies only between
            // matching formats, and the peeling blits copy between this renderbuffer, the
            // intermediate buffer and the minimum-depth textures.
            gl.RenderbufferStorage(gl.RENDERBUFFER, gl.DEPTH_COMPONENT32F, width, height);
            // For attachment calls the FRAMEBUFFER target means the draw binding, where the
            // transparency framebuffer is bound.
            gl.FramebufferRenderbuffer(gl.FRAMEBUFFER, gl.DEPTH_ATTACHMENT, gl.RENDERBUFFER, buffers.ABufferDepthRenderbuffer);

            if (buffers.ABufferMinDepthTextureOne == 0) {
                uint[] temp = { 0, 0 };
                GenTextures(2, temp);
                buffers.ABufferMinDepthTextureOne = temp[0];
                buffers.ABufferMinDepthTextureTwo = temp[1];

                gl.BindTexture(gl.TEXTURE_2D, temp[0]);
            }

            // Unit 7 is kDepthMinimaTexture, so after allocation the first minimum-depth texture
            // is already bound where the shaders read it.
            gl.ActiveTexture(gl.TEXTURE7);
            gl.BindTexture(gl.TEXTURE_2D, buffers.ABufferMinDepthTextureOne);
            gl.TexParameteri(gl.TEXTURE_2D, gl.TEXTURE_MAG_FILTER, gl.LINEAR);
            gl.TexParameteri(gl.TEXTURE_2D, gl.TEXTURE_MIN_FILTER, gl.LINEAR);
            gl.TexParameteri(gl.TEXTURE_2D, gl.TEXTURE_WRAP_S, gl.CLAMP_TO_EDGE);
            gl.TexParameteri(gl.TEXTURE_2D, gl.TEXTURE_WRAP_T, gl.CLAMP_TO_EDGE);
            gl.TexImage2D(gl.TEXTURE_2D, 0, gl.DEPTH_COMPONENT32F, width, height, 0, gl.DEPTH_COMPONENT, gl.FLOAT, new IntPtr());

            gl.BindTexture(gl.TEXTURE_2D, buffers.ABufferMinDepthTextureTwo);
            gl.TexParameteri(gl.TEXTURE_2D, gl.TEXTURE_MAG_FILTER, gl.LINEAR);
            gl.TexParameteri(gl.TEXTURE_2D, gl.TEXTURE_MIN_FILTER, gl.LINEAR);
            gl.TexParameteri(gl.TEXTURE_2D, gl.TEXTURE_WRAP_S, gl.CLAMP_TO_EDGE);
            gl.TexParameteri(gl.TEXTURE_2D, gl.TEXTURE_WRAP_T, gl.CLAMP_TO_EDGE);
            gl.TexImage2D(gl.TEXTURE_2D, 0, gl.DEPTH_COMPONENT32F, width, height, 0, gl.DEPTH_COMPONENT, gl.FLOAT, new IntPtr());

            //Setting for colour attachment 0 here
            uint[] slots = { gl.COLOR_ATTACHMENT0 };
            gl.DrawBuffers((uint)slots.Length, slots);
            CheckFBO();

            // The two minimum-depth framebuffers are created once, and each gets one depth texture
            // as its only attachment.
            if (buffers.ABufferMinDepthFBOOne == 0) {
                uint[] temp = { 0, 0 };
                GenFramebuffers(2, temp);
                buffers.ABufferMinDepthFBOOne = temp[0];
                buffers.ABufferMinDepthFBOTwo = temp[1];
            }

            gl.BindFramebuffer(gl.DRAW_FRAMEBUFFER, buffers.ABufferMinDepthFBOOne);
            gl.FramebufferTexture2D(gl.DRAW_FRAMEBUFFER, gl.DEPTH_ATTACHMENT, gl.TEXTURE_2D, buffers.ABufferMinDepthTextureOne, 0);
            CheckFBO();

            gl.BindFramebuffer(gl.DRAW_FRAMEBUFFER, buffers.ABufferMinDepthFBOTwo);
            gl.FramebufferTexture2D(gl.DRAW_FRAMEBUFFER, gl.DEPTH_ATTACHMENT, gl.TEXTURE_2D, buffers.ABufferMinDepthTextureTwo, 0);
            CheckFBO();

            // Recorded last; every blit in the peeling steps uses these sizes for both source and
            // destination.
            buffers.Width = width;
            buffers.Height = height;
        }

        /// <summary>
        /// Sets up the opaque-pass target: an RGBA8 colour texture on unit 1 and a 32-bit float
        /// depth renderbuffer. Objects are created only for zero handles, and storage is given anew
        /// on each call.
        /// </summary>
        protected void AllocateIntermediateBuffer(CMGraphicsScreenBuffers buffers, uint width, uint height) {
            if (buffers.IntermediateBuffer == 0) {
                uint[] temp1 = { 0 };
                GenTextures(1, temp1);
                buffers.IntermediateBuffer = temp1[0];
                uint[] renderTemp = { 0 };
                gl.GenRenderbuffers(1, renderTemp);
                buffers.IntermediateRenderbuffer = renderTemp[0];
            }

            gl.ActiveTexture(gl.TEXTURE1);
            gl.BindTexture(gl.TEXTURE_2D, buffers.IntermediateBuffer);
            gl.TexParameteri(gl.TEXTURE_2D, gl.TEXTURE_MAG_FILTER, gl.LINEAR);
            gl.TexParameteri(gl.TEXTURE_2D, gl.TEXTURE_MIN_FILTER, gl.LINEAR);
            gl.TexParameteri(gl.TEXTURE_2D, gl.TEXTURE_WRAP_S, gl.CLAMP_TO_EDGE);
            gl.TexParameteri(gl.TEXTURE_2D, gl.TEXTURE_WRAP_T, gl.CLAMP_TO_EDGE);
            gl.TexImage2D(gl.TEXTURE_2D, 0, gl.RGBA, width, height, 0, gl.RGBA, gl.UNSIGNED_BYTE, new IntPtr());

            if (buffers.IntermediateFramebuffer == 0) {
                uint[] temp2 = { 0 };
                GenFramebuffers(1, temp2);
                buffers.IntermediateFramebuffer = temp2[0];
            }

            gl.BindFramebuffer(gl.DRAW_FRAMEBUFFER, buffers.IntermediateFramebuffer);
            gl.FramebufferTexture2D(gl.DRAW_FRAMEBUFFER, gl.COLOR_ATTACHMENT0, gl.TEXTURE_2D, buffers.IntermediateBuffer, 0);
            gl.BindRenderbuffer(gl.RENDERBUFFER, buffers.IntermediateRenderbuffer);
            gl.RenderbufferStorage(gl.RENDERBUFFER, gl.DEPTH_COMPONENT32F, width, height);
            gl.FramebufferRenderbuffer(gl.DRAW_FRAMEBUFFER, gl.DEPTH_ATTACHMENT, gl.RENDERBUFFER, buffers.IntermediateRenderbuffer);

            uint[] slots = { gl.COLOR_ATTACHMENT0 };
            gl.DrawBuffers(1, slots);

            CheckFBO();
        }

        /// <summary>
        /// Sets up the background target: one RGBA8 texture on unit 6 (kBackgroundTexture), with no
        /// depth attachment.
        /// </summary>
        protected void AllocateBackgroundBuffer(CMGraphicsScreenBuffers buffers, uint width, uint height) {
            if (buffers.BackgroundTexture == 0) {
                uint[] temp = { 0 };
                GenTextures(1, temp);
                buffers.BackgroundTexture = temp[0];
            }

            gl.ActiveTexture(gl.TEXTURE6);
            gl.BindTexture(gl.TEXTURE_2D, buffers.BackgroundTexture);
            gl.TexParameteri(gl.TEXTURE_2D, gl.TEXTURE_MAG_FILTER, gl.LINEAR);
            gl.TexParameteri(gl.TEXTURE_2D, gl.TEXTURE_MIN_FILTER, gl.LINEAR);
            gl.TexParameteri(gl.TEXTURE_2D, gl.TEXTURE_WRAP_S, gl.CLAMP_TO_EDGE);
            gl.TexParameteri(gl.TEXTURE_2D, gl.TEXTURE_WRAP_T, gl.CLAMP_TO_EDGE);
            gl.TexImage2D(gl.TEXTURE_2D, 0, gl.RGBA, width, height, 0, gl.RGBA, gl.UNSIGNED_BYTE, new IntPtr());

            if (buffers.BackgroundFramebuffer == 0) {
                uint[] temp = { 0 };
                GenFramebuffers(1, temp);
                buffers.BackgroundFramebuffer = temp[0];
            }

            gl.BindFramebuffer(gl.DRAW_FRAMEBUFFER, buffers.BackgroundFramebuffer);
            gl.FramebufferTexture2D(gl.DRAW_FRAMEBUFFER, gl.COLOR_ATTACHMENT0, gl.TEXTURE_2D, buffers.BackgroundTexture, 0);
            uint[] slots = { gl.COLOR_ATTACHMENT0 };
            gl.DrawBuffers(1, slots);

            CheckFBO();
        }

        /// <summary>
        /// Sets up the composite target: an RGBA8 texture on unit 0 and a depth renderbuffer, so
        /// axes drawn after compositing are depth tested among themselves.
        /// </summary>
        protected void AllocateOutputBuffer(CMGraphicsScreenBuffers buffers, uint width, uint height) {
            if (buffers.OutputBuffer == 0) {
                uint[] temp1 = { 0 };
                GenTextures(1, temp1);
                buffers.OutputBuffer = temp1[0];
            }

            gl.ActiveTexture(gl.TEXTURE0);
            gl.BindTexture(gl.TEXTURE_2D, buffers.OutputBuffer);
            gl.TexParameteri(gl.TEXTURE_2D, gl.TEXTURE_MAG_FILTER, gl.LINEAR);
            gl.TexParameteri(gl.TEXTURE_2D, gl.TEXTURE_MIN_FILTER, gl.LINEAR);
            gl.TexParameteri(gl.TEXTURE_2D, gl.TEXTURE_WRAP_S, gl.CLAMP_TO_EDGE);
            gl.TexParameteri(gl.TEXTURE_2D, gl.TEXTURE_WRAP_T, gl.CLAMP_TO_EDGE);
            gl.TexImage2D(gl.TEXTURE_2D, 0, gl.RGBA, width, height, 0, gl.RGBA, gl.UNSIGNED_BYTE, new IntPtr());

            if (buffers.OutputFramebuffer == 0) {
                uint[] temp1 = { 0 };
                GenFramebuffers(1, temp1);
                buffers.OutputFramebuffer = temp1[0];
            }

            gl.BindFramebuffer(gl.FRAMEBUFFER, buffers.OutputFramebuffer);
            gl.FramebufferTexture2D(gl.FRAMEBUFFER, gl.COLOR_ATTACHMENT0, gl.TEXTURE_2D, buffers.OutputBuffer, 0);

            if (buffers.OutputRenderbuffer == 0) {
                uint[] temp = { 0 };
                gl.GenRenderbuffers(1, temp);
                buffers.OutputRenderbuffer = temp[0];
            }

            gl.BindRenderbuffer(gl.RENDERBUFFER, buffers.OutputRenderbuffer);
            gl.RenderbufferStorage(gl.RENDERBUFFER, gl.DEPTH_COMPONENT32F, width, height);
            gl.FramebufferRenderbuffer(gl.DRAW_FRAMEBUFFER, gl.DEPTH_ATTACHMENT, gl.RENDERBUFFER, buffers.OutputRenderbuffer);
            uint[] slots = { gl.COLOR_ATTACHMENT0 };
            gl.DrawBuffers((uint)slots.Length, slots);

            CheckFBO();
        }

        /// <summary>
        /// Hands out a free unit from 8 to 15, leaving 0 to 7 to the passes' fixed assignments. It
        /// returns the GL enum value TEXTURE0 + i, so with 8 and 9 taken it returns TEXTURE0 + 10;
        /// it returns 0 when all eight are taken.
        /// </summary>
        public uint GetTextureUnit() {
            int i = 8;
            while (i < 16) {
                if (TextureUnits.Contains(i)) {
                    //Nothing to do, but try the next unit.
                }
                else {
                    //We found an unused number, let's take it.
                    TextureUnits.Add(i);
                    return (uint)(gl.TEXTURE0 + i);
                }
                i++;
            }
            return 0;
        }

        public void ReleaseTextureUnit(uint unit) {
            // Converts the enum back to an index, so TEXTURE0 + 10 frees 10.
            TextureUnits.Remove((int)unit - (int)gl.TEXTURE0);
        }

        public void ReleaseAllTextureUnits() {
            // The pool is emptied after each pass in DrawAllObjects and by ClearScreen.
            TextureUnits.Clear();
        }

        /// <summary>
        /// Draws one structure into the 640 × 480 structure preview buffers and returns the pixels
        /// as a bitmap.
        /// </summary>
        public virtual Bitmap PreviewImageForStructure(CMStructure structure, CMPlotSpecs plotSpecs, Size size) {
            // As every draw, a preview runs under the busy lock, which makes this engine's context
            // current and lets the buffers it creates find their engine.
            GetBusyLock();
            // The view size is saved, and the 640 × 480 preview size is used while drawing and
            // then restored.
            int[] viewportSize = new int[2] { ViewportWidth, ViewportHeight };

            ViewportWidth = kPreviewImageSize.Width;
            ViewportHeight = kPreviewImageSize.Height;

            ActivePlotSpecs = plotSpecs;

            AtomsManager.ClearDrawLists();
            BondsManager.ClearDrawLists();
            PolyManager.ClearDrawLists();
            UnitCellManager.ClearDrawLists();
            LatticePlaneManager.ClearDrawLists();
            SurfaceManager.ClearDrawLists();
            VolumeManager.ClearDrawLists();

            CMStructure previewStructure = null;
            // Drawing the structure as a preview leaves its VisibleObjects untouched.
            DrawPreviewWithEngine(this, structure);
            previewStructure = structure;

            if (structure == null) {
                throw new Exception("Plot specs for preview image don't correspond to a structure you are drawing!");
            }

            AtomsManager.ProcessLists(this);
            BondsManager.ProcessLists(this);
            PolyManager.ProcessLists();
            UnitCellManager.ProcessLists();
            LatticePlaneManager.ProcessLists();
            SurfaceManager.ProcessSurfaceLists();

            double tempScale = ActivePlotSpecs.Scale;

            StructuresToDraw = new List<CMStructure>() { structure };
            // The scale fits the largest dimension to the preview width, so a MaxDim of 20 gives
            // 32 pixels per unit; the caller's scale is restored at the end.
            ActivePlotSpecs.Scale = (float)(kPreviewImageSize.Width / previewStructure.MaxDim);

            gl.Viewport(0, 0, kPreviewImageSize.Width, kPreviewImageSize.Height);

            // LabelScale is the preview size over the requested size along the longer side; a 320
            // × 240 request gives 640 / 320 = 2.
            if (size.Height > size.Width) {
                LabelScale = (float)kPreviewImageSize.Height / size.Height;
            }
            else {
                LabelScale = (float)kPreviewImageSize.Width / size.Width;
            }
            GridManager.UpdateGrid(this, (float)previewStructure.MaxDim);

            DrawAllObjects(StructurePreviewBuffers, kPreviewImageSize.Width, kPreviewImageSize.Height);

            // The preview's cached entries are removed so they do not linger in the managers
            // afterwards.
            AtomsManager.ClearAtomsForStructure(structure);
            AtomsManager.ClearLabelsForStructure(structure);
            AtomsManager.ClearVectorsForStructure(structure);
            BondsManager.ClearBondsForStructure(structure);
            PolyManager.ClearPolyhedraForStructure(structure);
            LatticePlaneManager.ClearPlanesForStructure(structure);
            VolumeManager.ClearDrawLists();

            gl.BindFramebuffer(gl.FRAMEBUFFER, StructurePreviewBuffers.OutputFramebuffer);
            Bitmap newBitmap = new Bitmap(size.Width, size.Height);
            byte[] byteData = new byte[4 * kPreviewImageSize.Width * kPreviewImageSize.Height];
            byte[] newByteData = new byte[4 * kPreviewImageSize.Width * kPreviewImageSize.Height];

            int rowLength = kPreviewImageSize.Width * 4;
            gl.ReadPixels(0, 0, kPreviewImageSize.Width, kPreviewImageSize.Height, gl.BGRA, gl.UNSIGNED_BYTE, byteData);

            System.Drawing.Imaging.BitmapData bmpData = newBitmap.LockBits(new System.Drawing.Rectangle(0, 0, kPreviewImageSize.Width, kPreviewImageSize.Height), System.Drawing.Imaging.ImageLockMode.ReadWrite, System.Drawing.Imaging.PixelFormat.Format32bppArgb);

            int j = 0;
            // ReadPixels returns rows bottom-up while the bitmap is top-down, so row 479 of the
            // read becomes row 0.
            for (int i = kPreviewImageSize.Height - 1; i >= 0; i--, j++) {
                int rowOffset = rowLength * i;
                Array.Copy(byteData, rowOffset, newByteData, j * rowLength, rowLength);
            }

            for (int r = 0; r < kPreviewImageSize.Height; r++) {
                // Rows are copied one at a time at the bitmap's stride.
                Marshal.Copy(newByteData, r * rowLength, IntPtr.Add(bmpData.Scan0, r * bmpData.Stride), rowLength);
            }

            newBitmap.UnlockBits(bmpData);

            ViewportWidth = viewportSize[0];
            ViewportHeight = viewportSize[1];
            gl.Viewport(0, 0, ViewportWidth, ViewportHeight);

            gl.BindFramebuffer(gl.FRAMEBUFFER, 0);

            // The scale put back here was saved before the preview scale was applied.
            ActivePlotSpecs.Scale = tempScale;
            ReleaseBusyLock();

            return newBitmap;
        }

        /// <summary>
        /// Like PreviewImageForStructure, but for several structures at once, fitted to a screen
        /// shape and with the background picture; the result is always 640 × 480.
        /// </summary>
        public virtual Bitmap ImageForStructures(List<CMStructure> structures, CMPlotSpecs plotSpecs, Size screenSize) {
            GetBusyLock();
            Size viewportSize = new Size(ViewportWidth, ViewportHeight);

            ViewportWidth = kPreviewImageSize.Width;
            ViewportHeight = kPreviewImageSize.Height;
            _ImageWidth = kPreviewImageSize.Width;
            _ImageHeight = kPreviewImageSize.Height;

            ActivePlotSpecs = plotSpecs;

            AtomsManager.ClearDrawLists();
            BondsManager.ClearDrawLists();
            PolyManager.ClearDrawLists();
            UnitCellManager.ClearDrawLists();
            LatticePlaneManager.ClearDrawLists();
            SurfaceManager.ClearDrawLists();
            VolumeManager.ClearDrawLists();

            CMStructure previewStructure = null;
            foreach (CMStructure structure in structures) {
                DrawPreviewWithEngine(this, structure);
                // The structure drawn with exactly these plot specs sets the grid size; if none
                // matches, the grid is not updated.
                if (structure.PlotSpecs == plotSpecs) previewStructure = structure;
            }

            if (structures == null) {
                throw new Exception("Plot specs for preview image don't correspond to a structure you are drawing!");
            }

            AtomsManager.ProcessLists(this);
            BondsManager.ProcessLists(this);
            PolyManager.ProcessLists();
            UnitCellManager.ProcessLists();
            LatticePlaneManager.ProcessLists();
            SurfaceManager.ProcessSurfaceLists();

            double tempScale = ActivePlotSpecs.Scale;

            StructuresToDraw = structures;

            double outputAspect = (double)screenSize.Width / screenSize.Height;
            double imageAspect = (double)kPreviewImageSize.Width / kPreviewImageSize.Height;

            double overallScale = 1.0;
            // Fits the preview to the screen's limiting side: a 1280 × 720 screen (1.78, wider
            // than 1.33) gives 480 / 720 ≈ 0.67. The scale is then also divided by the DPI factor.
            if (outputAspect > imageAspect) {
                overallScale = (double)kPreviewImageSize.Height / screenSize.Height;
            }
            else {
                overallScale = (double)kPreviewImageSize.Width / screenSize.Width;
            }

            ActivePlotSpecs.Scale *= overallScale;
            ActivePlotSpecs.Scale /= DPIScaleFactor();

            gl.Viewport(0, 0, kPreviewImageSize.Width, kPreviewImageSize.Height);

            if (screenSize.Height > screenSize.Width) {
                // Ratio of the preview size to the screen size along the longer axis.
                LabelScale = (float)kPreviewImageSize.Height / screenSize.Height;
            }
            else {
                LabelScale = (float)kPreviewImageSize.Width / screenSize.Width;
            }

            if (previewStructure != null)
                GridManager.UpdateGrid(this, (float)previewStructure.MaxDim);

            if (plotSpecs.BackPicture != null) {
                SetBackgroundImage(plotSpecs.BackPicture);
            }

            DrawAllObjects(StructurePreviewBuffers, kPreviewImageSize.Width, kPreviewImageSize.Height);

            gl.BindFramebuffer(gl.FRAMEBUFFER, StructurePreviewBuffers.OutputFramebuffer);
            Bitmap newBitmap = new Bitmap(kPreviewImageSize.Width, kPreviewImageSize.Height);
            byte[] byteData = new byte[4 * kPreviewImageSize.Width * kPreviewImageSize.Height];
            byte[] newByteData = new byte[4 * kPreviewImageSize.Width * kPreviewImageSize.Height];


            int rowLength = kPreviewImageSize.Width * 4;
            gl.ReadPixels(0, 0, kPreviewImageSize.Width, kPreviewImageSize.Height, gl.BGRA, gl.UNSIGNED_BYTE, byteData);

            System.Drawing.Imaging.BitmapData bmpData = newBitmap.LockBits(new System.Drawing.Rectangle(0, 0, kPreviewImageSize.Width, kPreviewImageSize.Height), System.Drawing.Imaging.ImageLockMode.ReadWrite, System.Drawing.Imaging.PixelFormat.Format32bppArgb);

            int j = 0;
            for (int i = kPreviewImageSize.Height - 1; i >= 0; i--, j++) {
                int rowOffset = rowLength * i;
                Array.Copy(byteData, rowOffset, newByteData, j * rowLength, rowLength);
            }

            // One copy is enough because a 32-bit bitmap's stride equals width × 4.
            Marshal.Copy(newByteData, 0, bmpData.Scan0, newByteData.Length);

            newBitmap.UnlockBits(bmpData);

            ViewportWidth = viewportSize.Width;
            ViewportHeight = viewportSize.Height;
            gl.Viewport(0, 0, ViewportWidth, ViewportHeight);

            gl.BindFramebuffer(gl.FRAMEBUFFER, 0);

            ActivePlotSpecs.Scale = tempScale;
            ReleaseBusyLock();

            return newBitmap;
        }

        /// <summary>
        /// Renders the structures at scale times the view size. Sizes over the tile limit are split
        /// into tiles. Each tile is drawn with the tile scale and offset set so SetView and the
        /// background cover only that tile, then read back and placed into one image. The image is
        /// deinterleaved for stereo pairs and given the view's overlays.
        /// </summary>
        public virtual Bitmap ImageForExport(IEnumerable<CMStructure> allStructures, CMPlotSpecs plotSpecs, double scale, bool useTransparency) {
            GetBusyLock();

            IsExportingGraphics = true;
            ExportScale = scale;

            // The caller's plot specs are restored before returning.
            CMPlotSpecs savedPlotSpecs = ActivePlotSpecs;
            ActivePlotSpecs = plotSpecs;

            int[] viewportSize = new int[2] { ViewportWidth, ViewportHeight };

            // E.g. a 1000 × 800 view at scale 10 requests 10000 × 8000 pixels.
            Size requestedSize = new Size((int)(viewportSize[0] * scale), (int)(viewportSize[1] * scale));

            //Firstly, choose boundaries so that we never exceed the maximum viewport dimensions for OpenGL
            int[] divisorProportions = new int[2] { 1, 1 };
            Size expandedSize = new Size();
            // Tile counts double until a tile fits: 10000 wide with an 8192 limit needs 2 columns
            // of 5000, while 8000 high needs 1 row.
            if (requestedSize.Width > MaxViewport[0] || requestedSize.Height > MaxViewport[1]) {
                while (requestedSize.Width / divisorProportions[0] > MaxViewport[0]) divisorProportions[0] *= 2;
                while (requestedSize.Height / divisorProportions[1] > MaxViewport[1]) divisorProportions[1] *= 2;

                // Tile sides round up and the requested size is rebuilt from them, so a width of
                // 10001 in 2 columns becomes 5001 × 2 = 10002.
                expandedSize.Width = (int)Math.Ceiling((double)requestedSize.Width / divisorProportions[0]);
                expandedSize.Height = (int)Math.Ceiling((double)requestedSize.Height / divisorProportions[1]);

                requestedSize.Width = expandedSize.Width * divisorProportions[0];
                requestedSize.Height = expandedSize.Height * divisorProportions[1];
            }
            else {
                //just use the same size but still go through the motions
                expandedSize = requestedSize;
            }


            //Inject overall ratio into the projection matrix (Scaling Factor)
            ImageWidth = requestedSize.Width;
            ImageHeight = requestedSize.Height;
            // SetOverallProjection reads the full image size set just above.
            SetOverallProjection(allStructures);

            gl.Viewport(0, 0, expandedSize.Width, expandedSize.Height);

            Logger.Instance.InfoFormat("Exporting image info", Array.Empty<object>());
            Logger.Instance.InfoFormat("\t\tRequest size: {0}, {1}", requestedSize.Width, requestedSize.Height);
            Logger.Instance.InfoFormat("\t\tViewport size: {0}, {1}", expandedSize.Width, expandedSize.Height);
            Logger.Instance.InfoFormat("\t\tDivisors: {0}, {1}", divisorProportions[0], divisorProportions[1]);
            Logger.Instance.InfoFormat("", Array.Empty<object>());

            //Create graphics buffers for it
            AllocateIntermediateBuffer(ImageExportBuffers, (uint)expandedSize.Width, (uint)expandedSize.Height);
            AllocateTransparencyBuffers(ImageExportBuffers, (uint)expandedSize.Width, (uint)expandedSize.Height);
            AllocateOutputBuffer(ImageExportBuffers, (uint)expandedSize.Width, (uint)expandedSize.Height);
            AllocateBackgroundBuffer(ImageExportBuffers, (uint)expandedSize.Width, (uint)expandedSize.Height);
            ImageExportBuffers.IsReady = true;
            ImageExportBuffers.IsPreview = false;
            // The export set follows the caller's transparency choice: with it, the background is
            // cleared with alpha 0 and the composite keeps that alpha.
            ImageExportBuffers.TransparentBackground = useTransparency;

            byte[] byteData = new byte[4 * expandedSize.Width * expandedSize.Height];
            // Row length of the whole image in bytes; tile rows are copied into rows of this
            // length.
            int rowLength = requestedSize.Width * 4;

            AtomsManager.ClearDrawLists();
            AxesManager.ClearDrawLists();
            BondsManager.ClearDrawLists();
            PolyManager.ClearDrawLists();
            VolumeManager.ClearDrawLists();
            LatticePlaneManager.ClearDrawLists();
            UnitCellManager.ClearDrawLists();

            // allStructures must not be empty, since First throws on an empty sequence.
            DrawAnnotations(allStructures.First(), allStructures);

            foreach (CMStructure structure in allStructures) {
                // Labels are cleared before each structure is submitted again for the export.
                AtomsManager.ClearLabelsForStructure(structure);
                if (structure is CMCrystal) {
                    DrawCrystalWithEngine(this, structure as CMCrystal);
                }
                else {
                    DrawStructureWithEngine(this, structure);
                }
            }

            AtomsManager.ProcessLists(this);
            BondsManager.ProcessLists(this);
            PolyManager.ProcessLists();
            LatticePlaneManager.ProcessLists();
            UnitCellManager.ProcessLists();
            SurfaceManager.ProcessSurfaceLists();

            // From here on, SetView and SetBackgroundForShader divide the view among the tiles.
            ProjectionMatrixScale.Width = divisorProportions[0];
            ProjectionMatrixScale.Height = divisorProportions[1];

            gl.Viewport(0, 0, expandedSize.Width, expandedSize.Height);

            // Tile size in screen pixels for the axes; a 5000-pixel tile at scale 10 is 500.
            Size drawingSize = new Size((int)(expandedSize.Width / scale), (int)(expandedSize.Height / scale));
            int expandedRowLength = expandedSize.Width * 4;

            byte[] imageData = new byte[4 * requestedSize.Width * requestedSize.Height];

            // Tile centres in half-tile units: with 2 columns X is -1 then 1, and with 4 it is -3,
            // -1, 1, 3. Y starts at rows - 1, so row 0 is the top tile.
            ProjectionMatrixOffset.X = -(divisorProportions[0] - 1);

            for (int x = 0; x < divisorProportions[0]; x++) {
                ScreenSection[0] = x;
                ProjectionMatrixOffset.Y = divisorProportions[1] - 1;
                for (int y = 0; y < divisorProportions[1]; y++) {
                    ScreenSection[1] = y;

                    ExportDivisions[0] = divisorProportions[0];
                    ExportDivisions[1] = divisorProportions[1];

                    // Each tile is a complete frame, with every pass drawn at the tile size.
                    DrawAllObjects(ImageExportBuffers, expandedSize.Width, expandedSize.Height);

                    foreach (CMStructure structure in allStructures) {
                        if (structure.PlotSpecs == plotSpecs) {
                            // Corner axes are drawn only in the tile holding that corner, with the
                            // export flag lowered so they are drawn at screen size.
                            if (AxesInQuad(x, y, divisorProportions[0], divisorProportions[1], structure)) {
                                IsExportingGraphics = false;
                                AxesManager.Draw(this, drawingSize, ActivePlotSpecs.HiliteColor, IsExportingGraphics);
                                IsExportingGraphics = true;
                            }
                        }
                    }

                    gl.BindFramebuffer(gl.READ_FRAMEBUFFER, ImageExportBuffers.OutputFramebuffer);

                    // Byte offsets of the tile in the full image: its rows start at y × tile
                    // height and its columns at x × tile width × 4.
                    long fromColumnOffset = y * expandedSize.Height * rowLength;
                    long toColumnOffset = x * expandedSize.Width * 4;

                    gl.ReadPixels(0, 0, expandedSize.Width, expandedSize.Height, gl.BGRA, gl.UNSIGNED_BYTE, byteData);

                    // Each destination row i takes read row H - 1 - i, which flips the bottom-up
                    // read; with H = 8000, i = 0 takes read row 7999.
                    for (int i = expandedSize.Height - 1; i >= 0; i--) {
                        long rowOffset = expandedRowLength * (expandedSize.Height - 1 - i);
                        long totalOffset = fromColumnOffset + (i * rowLength) + toColumnOffset;

                        Array.Copy(byteData, rowOffset, imageData, totalOffset, expandedRowLength);
                    }

                    // Move to the next tile down.
                    ProjectionMatrixOffset.Y -= 2;
                }
                ProjectionMatrixOffset.X += 2;
            }
            // The scale and offset return to 1 by 1 and zero, so later screen frames cover the
            // whole view.
            ProjectionMatrixOffset = Point.Empty;
            ProjectionMatrixScale = new SizeF(1f, 1f);

            Bitmap newBitmap = new Bitmap(requestedSize.Width, requestedSize.Height);
            System.Drawing.Imaging.BitmapData bmpData = newBitmap.LockBits(new System.Drawing.Rectangle(new Point(0, 0), newBitmap.Size), System.Drawing.Imaging.ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            Marshal.Copy(imageData, 0, bmpData.Scan0, imageData.Length);
            newBitmap.UnlockBits(bmpData);

            gl.BindVertexArray(0);

            ViewportWidth = viewportSize[0];
            ViewportHeight = viewportSize[1];
            gl.Viewport(0, 0, viewportSize[0], viewportSize[1]);

            ImageWidth = viewportSize[0];
            ImageHeight = viewportSize[1];

            IsExportingGraphics = false;
            ActivePlotSpecs = savedPlotSpecs;

            // The lock is released before the bitmap is post-processed; the remaining steps work
            // on the bitmap and the view.
            ReleaseBusyLock();


            int stereoOffset = divisorProportions[0];
            // Deinterleaving applies only when there is more than one tile column and the active
            // plot specs use a stereo pair.
            if (stereoOffset > 1) {
                if (ActivePlotSpecs.UseStereo && ActivePlotSpecs.StereoMode == CMStereoMode.kStereoModeStereoPair) {
                    newBitmap = DeinterleaveStereoPairImage(newBitmap, stereoOffset);
                }
            }
            // Overlays are drawn at the export scale times the DPI factor and painted over the
            // image from its top-left corner.
            var overlay = graphView.DrawOverlaysForExport(newBitmap, out var rectangle, scale * DPIScaleFactor());
            if (overlay != null) {
                var graphics = Graphics.FromImage(newBitmap);
                graphics.DrawImage(overlay, 0, 0, rectangle, GraphicsUnit.Pixel);
                graphics.Dispose();
            }

            return newBitmap;
        }

        /// <summary>
        /// Each tile column holds one left-eye and one right-eye strip side by side, so the strips
        /// alternate eyes across the image. Strips are W / (2n) wide; even source strips move into
        /// the left half in order and odd ones into the right half. With W = 2000 and n = 2 the
        /// strips are 500 pixels, and sources at 0, 500, 1000, 1500 land at 0, 1000, 500, 1500.
        /// </summary>
        private Bitmap DeinterleaveStereoPairImage(Bitmap srcImage, int numVerticalStrips) {
            Bitmap newImage = new Bitmap(srcImage.Width, srcImage.Height);
            double oneStripWidth = srcImage.Width / (2.0 * numVerticalStrips);
            Rect stripRect = new Rect(0, 0, oneStripWidth, srcImage.Height);
            Rect leftEyeStripRectSrc = stripRect;
            Rect rightEyeStripRectSrc = stripRect;
            rightEyeStripRectSrc.Offset(0.5 * srcImage.Width, 0);
            Graphics graphics = Graphics.FromImage(newImage);
            for (int n = 0; n < numVerticalStrips; n++) {
                System.Drawing.Rectangle stripRectToDraw = new System.Drawing.Rectangle((int)stripRect.X, (int)stripRect.Y, (int)stripRect.Width, (int)stripRect.Height);

                graphics.DrawImage(srcImage, (float)leftEyeStripRectSrc.X, (float)leftEyeStripRectSrc.Y, stripRectToDraw, GraphicsUnit.Pixel);
                stripRect.X += oneStripWidth;

                stripRectToDraw = new System.Drawing.Rectangle((int)stripRect.X, (int)stripRect.Y, (int)stripRect.Width, (int)stripRect.Height);

                graphics.DrawImage(srcImage, (float)rightEyeStripRectSrc.X, (float)rightEyeStripRectSrc.Y, stripRectToDraw, GraphicsUnit.Pixel);
                stripRect.X += oneStripWidth;

                leftEyeStripRectSrc.X += oneStripWidth;
                rightEyeStripRectSrc.X += oneStripWidth;
            }
            graphics.Dispose();
            return newImage;
        }

        /// <summary>
        /// Renders only the background for the given specs into the preview buffers at twice the
        /// requested size. It runs empty peel frames so the layers are clear, then composites and
        /// shrinks the result to a bitmap. The background is opaque while drawing and transparent
        /// again afterwards.
        /// </summary>
        public virtual Bitmap ImageForBackground(CMPlotSpecs plotSpecs, Size size) {
            GetBusyLock();
            CMPlotSpecs previousPlotSpecs = ActivePlotSpecs;
            ActivePlotSpecs = plotSpecs;

            gl.Viewport(0, 0, size.Width * 2, size.Height * 2);

            PreviewBuffers.TransparentBackground = false;
            gl.ColorMask(true, true, true, true);
            gl.ClearColor(1.0f, 1.0f, 1.0f, 0.0f);
            gl.BindFramebuffer(gl.FRAMEBUFFER, PreviewBuffers.IntermediateFramebuffer);
            gl.Clear(gl.COLOR_BUFFER_BIT | gl.DEPTH_BUFFER_BIT);

            DrawBackgroundWithBuffers(PreviewBuffers);
            BeginTransparency(PreviewBuffers);

            for (int layer = 0; layer < TransparentLayers; layer++) {
                BeginTransparentFrame(PreviewBuffers, layer);
                FinishTransparentFrame(PreviewBuffers, layer);
            }

            Bitmap image = FinishPreview(size);
            PreviewBuffers.TransparentBackground = true;

            ActivePlotSpecs = previousPlotSpecs;
            gl.BindVertexArray(0);
            ReleaseBusyLock();

            return image;
        }

        /// <summary>
        /// Loads a background picture into its own texture, replacing the previous one, or switches
        /// the picture off when there is no image. The bitmap is locked as 32-bit RGB, uploaded as
        /// BGRA and set to repeat, which the tile layout needs.
        /// </summary>
        private void SetBackgroundImage(CMImage backgroundImage) {
            CurrentBackgroundImage = backgroundImage;

            if ((CurrentBackgroundImage == null) || (CurrentBackgroundImage.Image == null)) {
                UseBackgroundImage = false;
            }
            else {
                UseBackgroundImage = true;
                BackgroundImageWidth = CurrentBackgroundImage.Image.Width;
                BackgroundImageHeight = CurrentBackgroundImage.Image.Height;
                Bitmap backgroundBitmap = CurrentBackgroundImage.Image;

                if (BackgroundTexture != 0) {
                    // The old texture is deleted at once rather than queued; this runs under the
                    // busy lock with the context current.
                    gl.DeleteTextures(1, new uint[] { BackgroundTexture });
                    TexturesInUse.Remove(BackgroundTexture);
                }
                uint[] p1 = new uint[1];
                GenTextures(1, p1);
                BackgroundTexture = p1[0];

                gl.BindTexture(gl.TEXTURE_2D, BackgroundTexture);

                int backgroundBitmapSize = backgroundBitmap.Width * backgroundBitmap.Height * 4;

                byte[] rawData = new byte[backgroundBitmapSize];

                System.Drawing.Imaging.BitmapData bmpData = backgroundBitmap.LockBits(
                    new System.Drawing.Rectangle(0, 0, backgroundBitmap.Width, backgroundBitmap.Height),
                    System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppRgb);

                gl.TexImage2D(gl.TEXTURE_2D, 0, gl.RGBA, (uint)backgroundBitmap.Width, (uint)backgroundBitmap.Height, 0, gl.BGRA, gl.UNSIGNED_BYTE, bmpData.Scan0);
                gl.TexParameteri(gl.TEXTURE_2D, gl.TEXTURE_MAG_FILTER, gl.LINEAR);
                gl.TexParameteri(gl.TEXTURE_2D, gl.TEXTURE_MIN_FILTER, gl.LINEAR);
                gl.TexParameteri(gl.TEXTURE_2D, gl.TEXTURE_WRAP_S, gl.REPEAT);
                gl.TexParameteri(gl.TEXTURE_2D, gl.TEXTURE_WRAP_T, gl.REPEAT);
                backgroundBitmap.UnlockBits(bmpData);
            }
        }

        /// <summary>
        /// Draws one atom at twice the requested size into the preview buffers and shrinks it to a
        /// bitmap. Opaque styles are drawn before peeling; the translucent style is drawn in layer
        /// 0 with alpha 0.75, and layer 1 stays empty. A style with no shader returns null after
        /// the viewport and plot specs are restored.
        /// </summary>
        public virtual Bitmap ImageForAtom(CMAtomDescriptor atom, CMReflectivity reflectivity, List<CMVector> spotlightVectors, List<double> spotlightIntensities, double ambientIntensity, Size size) {
            GetBusyLock();
            Size previousViewport = new Size(ViewportWidth, ViewportHeight);

            CMSphereStyle style = atom.SphereStyle;
            CMColor color = atom.Color;

            CMPlotSpecs previousPlotSpecs = ActivePlotSpecs;
            ActivePlotSpecs = PreviewPlotSpecs;

            ViewportWidth = size.Width * 2;
            ViewportHeight = size.Height * 2;
            gl.Viewport(0, 0, size.Width * 2, size.Height * 2);
            CMReflectivity previewReflectivity = new CMReflectivity(0.75, 0.25, 1.0, 15);

            string shaderName = AtomsManager.ShaderForSphereStyle(style);

            if (shaderName == null) {
                ViewportWidth = previousViewport.Width;
                ViewportHeight = previousViewport.Height;
                gl.Viewport(0, 0, ViewportWidth, ViewportHeight);
                ActivePlotSpecs = previousPlotSpecs;
                ReleaseBusyLock();
                return null;
            }

            uint shader = SetActiveShaderProgram(shaderName);

            GlmNet.vec3 offset = new GlmNet.vec3(0, 0, 0);

            BeginPreview(PreviewBuffers);

            if (style != CMSphereStyle.kSphereStyleRenderedTranslucent) {
                Spheres.DrawSingleSphere(shader, atom, reflectivity, spotlightVectors, spotlightIntensities, ambientIntensity, CMGraphicsSphere.kSpherePreviewRadius, offset, size, false, true, true);
            }

            BeginTransparency(PreviewBuffers);
            BeginTransparentFrame(PreviewBuffers, 0);


            if (style == CMSphereStyle.kSphereStyleRenderedTranslucent) {
                gl.ActiveTexture(gl.TEXTURE7);
                gl.BindTexture(gl.TEXTURE_2D, PreviewBuffers.ABufferMinDepthTextureOne);
                CMColor oldAlphaColor = atom.Color.Clone();
                // The alpha of the atom's colour is changed for the draw and restored by assigning
                // the saved clone, so afterwards atom.Color is a different object with the earlier
                // values.
                atom.Color.Alpha = 0.75;
                Spheres.DrawSingleSphere(shader, atom, reflectivity, spotlightVectors, spotlightIntensities, ambientIntensity, CMGraphicsSphere.kSpherePreviewRadius, offset, size, true, true, true);
                atom.Color = oldAlphaColor;
            }

            FinishTransparentFrame(PreviewBuffers, 0);
            BeginTransparentFrame(PreviewBuffers, 1);
            FinishTransparentFrame(PreviewBuffers, 1);

            Bitmap image = FinishPreview(size);

            ViewportWidth = previousViewport.Width;
            ViewportHeight = previousViewport.Height;
            gl.Viewport(0, 0, ViewportWidth, ViewportHeight);

            ActivePlotSpecs = previousPlotSpecs;
            gl.BindVertexArray(0);
            ReleaseBusyLock();

            return image;
        }

        /// <summary>
        /// Default lighting: one spotlight from the upper left front at intensity 1, three more at
        /// intensity 0, and ambient intensity 1.
        /// </summary>
        public virtual Bitmap ImageForAtom(CMAtomDescriptor atom, CMReflectivity reflectivity, Size size) {
            double[] values = { 1.0, 0.0, 0.0, 0.0 };
            CMVector[] vectors = { new CMVector(-0.57, 0.57, 0.57), new CMVector(0.0, 0.0, 1.0), new CMVector(0.0, 0.0, 1.0),
                    new CMVector(0.0, 0.0, 1.0) };

            double nonId = 1.0;

            return ImageForAtom(atom, reflectivity, vectors.ToList(), values.ToList(), nonId, size);
        }

        /// <summary>
        /// Draws a bond preview at twice the requested size. Line styles and cylinders go through
        /// the cylinder drawer, dotted styles are drawn as spheres, and plain cylinder styles get
        /// outlines added.
        /// </summary>
        public virtual Bitmap ImageForBond(CMBondStyle style, CMColor color1, CMColor color2, CMReflectivity reflectivity, Size size) {
            GetBusyLock();
            Size previousViewport = new Size(ViewportWidth, ViewportHeight);
            CMPlotSpecs previousPlotSpecs = ActivePlotSpecs;
            ActivePlotSpecs = PreviewPlotSpecs;

            ViewportWidth = size.Width * 2;
            ViewportHeight = size.Height * 2;
            gl.Viewport(0, 0, size.Width * 2, size.Height * 2);

            BeginPreview(PreviewBuffers);

            uint shader;
            if (Cylinders.IsLineStyle(style)) {
                shader = SetActiveShaderProgram(BondsManager.ShaderForBondStyle(style));
                Cylinders.DrawBondPreview(shader, style, color1, color2, PreviewReflectivity, size);
            }
            else if (style == CMBondStyle.kBondStyleRenderedSpheres || style == CMBondStyle.kBondStyleRenderedThinSpheres) {
                shader = SetActiveShaderProgram("atomRenderedShader");
                Spheres.DottedBondPreview(shader, CMSphereStyle.kSphereStyleRendered, color1, PreviewReflectivity, size);
            }
            else if (style == CMBondStyle.kBondStyleSpheres || style == CMBondStyle.kBondStyleThinSpheres) {
                shader = SetActiveShaderProgram("atomFilledShader");
                Spheres.DottedBondPreview(shader, CMSphereStyle.kSphereStyleFilled, color1, PreviewReflectivity, size);
            }
            else {
                shader = SetActiveShaderProgram(BondsManager.ShaderForBondStyle(style));
                Cylinders.DrawBondPreview(shader, style, color1, color2, PreviewReflectivity, size);

                if (CMGraphicsBondsManager.IsBondStylePlain(style)) {
                    shader = SetActiveShaderProgram("bondOutlinePreviewShader");
                    if (style == CMBondStyle.kBondStyleDoubleCylinder) {
                        // Outline offsets follow the cylinders: ±0.4 for double bonds, and ±0.5
                        // and 0 for triple bonds.
                        Cylinders.DrawBondOutlines(shader, style, 0.4f, 0);
                        Cylinders.DrawBondOutlines(shader, style, -0.4f, 0);
                    }
                    else if (style == CMBondStyle.kBondStyleTripleCylinder) {
                        Cylinders.DrawBondOutlines(shader, style, 0.5f, 0);
                        Cylinders.DrawBondOutlines(shader, style, -0.5f, 0);
                        Cylinders.DrawBondOutlines(shader, style, 0f, 0);
                    }
                    else if (style == CMBondStyle.kBondStyleSegmentedCylinder || style == CMBondStyle.kBondStyleThinSegmentedCylinder) {
                        for (int i = 0; i < 5; i++) {
                            // Five outlines at -1.5, -0.75, 0, 0.75 and 1.5 along y for segmented
                            // cylinders.
                            float dy = i * 0.75f - 1.5f;
                            Cylinders.DrawBondOutlines(shader, style, 0.0f, dy);
                        }
                    }
                    else {
                        Cylinders.DrawBondOutlines(shader, style, 0, 0);
                    }
                }
            }

            BeginTransparency(PreviewBuffers);
            BeginTransparentFrame(PreviewBuffers, 0);

            BeginTransparentFrame(PreviewBuffers, 1);

            Bitmap image = FinishPreview(size);

            ActivePlotSpecs = previousPlotSpecs;
            ViewportWidth = previousViewport.Width;
            ViewportHeight = previousViewport.Height;
            gl.BindVertexArray(0);
            ReleaseBusyLock();

            return image;
        }

        /// <summary>
        /// Draws a polyhedron preview at twice the requested size. Bonds and the central atom
        /// follow the poly style, an opaque polyhedron is drawn before peeling, and transparent
        /// polyhedra and atoms are drawn in two peel layers. Depth fading is switched off on the
        /// shared preview plot specs.
        /// </summary>
        public virtual Bitmap ImageForPolyhedron(CMAtomDescriptor atom, CMReflectivity reflectivity, Size size, bool useEllipsoid, CMPolyFrameStyle frameStyle) {
            GetBusyLock();
            Size previousViewport = new Size(ViewportWidth, ViewportHeight);

            CMPlotSpecs previousPlotSpecs = ActivePlotSpecs;
            ActivePlotSpecs = PreviewPlotSpecs;
            ActivePlotSpecs.UseDepthFading = false;

            ViewportWidth = size.Width * 2;
            ViewportHeight = size.Height * 2;
            gl.Viewport(0, 0, ViewportWidth, ViewportHeight);

            BeginPreview(PreviewBuffers);

            string shaderName = BondsManager.ShaderForBondStyle(CMBondStyle.kBondStyleRenderedThinCylinder);
            CMColor polyColor = atom.Color.Clone();
            switch (atom.PolyStyle) {
            case CMPolyStyle.kPolyStyleAtomSticks:
                Cylinders.DrawPolyPreviewBonds(SetActiveShaderProgram(shaderName), CMBondStyle.kBondStyleRenderedThinCylinder, polyColor, polyColor, reflectivity, size);
                DrawPolyCentralAtom(atom, reflectivity, size, false, useEllipsoid);
                break;
            case CMPolyStyle.kPolyStyleAtom:
                DrawPolyCentralAtom(atom, reflectivity, size, false, useEllipsoid);
                break;
            case CMPolyStyle.kPolyStyleTranslucentAtomSticks:
                Cylinders.DrawPolyPreviewBonds(SetActiveShaderProgram(shaderName), CMBondStyle.kBondStyleRenderedThinCylinder, polyColor, polyColor, reflectivity, size);
                DrawPolyCentralAtom(atom, reflectivity, size, false, useEllipsoid);
                break;
            case CMPolyStyle.kPolyStyleTranslucentAtom:
                DrawPolyCentralAtom(atom, reflectivity, size, false, useEllipsoid);
                break;
            case CMPolyStyle.kPolyStyleSticks:
                Cylinders.DrawPolyPreviewBonds(SetActiveShaderProgram(shaderName), CMBondStyle.kBondStyleRenderedThinCylinder, polyColor, polyColor, reflectivity, size);
                break;
            case CMPolyStyle.kPolyStyleOpenAtom:
            case CMPolyStyle.kPolyStyleOpenAtomSticks:
            case CMPolyStyle.kPolyStyleAtomWires:
            case CMPolyStyle.kPolyStyleWires:
                // Obsolete styles draw nothing here; a beep sounds and a debug message is logged.
                Console.Beep();
                Logger.Instance.DebugFormat(CultureInfo.InvariantCulture, "An obsolete polyhedral style ({0}) was detected!", atom.PolyStyle);
                break;
            }
            gl.BindVertexArray(0);

            CMPolyStyle drawnPolyStyle = atom.PolyStyle;
            // Transparent parts are drawn only inside the peel layers below; the central atom's
            // translucency depends on whether it is drawn as an ellipsoid.
            bool polyIsTransparent = PolyStyleIsTransparent(drawnPolyStyle);
            bool sphereIsTransparent = useEllipsoid ? EllipsoidStyleIsTransparent(atom.EllipsoidStyle) : atom.SphereStyle == CMSphereStyle.kSphereStyleRenderedTranslucent;

            if (!polyIsTransparent && drawnPolyStyle != CMPolyStyle.kPolyStyleAtom) {
                DrawPolyhedron(drawnPolyStyle, polyColor, reflectivity, size, frameStyle);
            }

            BeginTransparency(PreviewBuffers);
            for (int layer = 0; layer < 2; layer++) {
                BeginTransparentFrame(PreviewBuffers, layer);
                if (polyIsTransparent) {
                    DrawPolyhedron(drawnPolyStyle, polyColor, reflectivity, size, frameStyle);
                }
                if (sphereIsTransparent) {
                    DrawPolyCentralAtom(atom, reflectivity, size, true, useEllipsoid);
                }
                FinishTransparentFrame(PreviewBuffers, layer);
            }

            Bitmap image = FinishPreview(size);

            ActivePlotSpecs = previousPlotSpecs;
            ViewportWidth = previousViewport.Width;
            ViewportHeight = previousViewport.Height;
            gl.BindVertexArray(0);
            ReleaseBusyLock();

            return image;
        }

        /// <summary>
        /// Draws the central atom of a preview according to the poly style. Styles with sticks
        /// place a smaller atom at an offset, the atom-only style centres a full-size one, and
        /// other styles draw nothing. transparent selects the pass and gives the ellipsoid colour
        /// alpha 0.25.
        /// </summary>
        protected void DrawPolyCentralAtom(CMAtomDescriptor atom, CMReflectivity reflectivity, Size size, bool transparent, bool useEllipsoid) {
            CMSphereStyle sphereStyle = atom.SphereStyle;
            CMEllipsoidStyle ellipsoidStyle = atom.EllipsoidStyle;
            CMPolyStyle polyStyle = atom.PolyStyle;
            CMColor color = atom.Color.Clone();

            if (transparent) {
                color.Alpha = 0.25;
            }

            switch (polyStyle) {
            case CMPolyStyle.kPolyStyleAtomSticks:
                if (useEllipsoid) {
                    DrawEllipsoid(ellipsoidStyle, atom.PlotEllipsoidAsSphere, color, reflectivity, CMGraphicsSphere.kPolyhedralPreviewEllipsoidRadius, kEllipsoidOffset, transparent, size);
                }
                else {
                    // The sphere offset depends on the context version.
                    DrawSphere(atom, reflectivity, CMGraphicsSphere.kPolyhedralPreviewSphereRadius, gl.ContextVersion == GLContextVersion.Default ? kAtomOffset : kAtomOffset320, transparent, size);
                }
                break;
            case CMPolyStyle.kPolyStyleAtom:
                if (useEllipsoid) {
                    DrawEllipsoid(ellipsoidStyle, atom.PlotEllipsoidAsSphere, color, reflectivity, CMGraphicsSphere.kEllipsoidPreviewRadius, noOffset, transparent, size);
                }
                else {
                    DrawSphere(atom, reflectivity, CMGraphicsSphere.kSpherePreviewRadius, noOffset, transparent, size);
                }
                break;
            case CMPolyStyle.kPolyStyleTranslucentAtomSticks:
            case CMPolyStyle.kPolyStyleTranslucentAtom:
                if (useEllipsoid) {
                    DrawEllipsoid(ellipsoidStyle, atom.PlotEllipsoidAsSphere, color, reflectivity, CMGraphicsSphere.kPolyhedralPreviewEllipsoidRadius, kEllipsoidOffset, transparent, size);
                }
                else {
                    DrawSphere(atom, reflectivity, CMGraphicsSphere.kPolyhedralPreviewSphereRadius, gl.ContextVersion == GLContextVersion.Default ? kAtomOffset : kAtomOffset320, transparent, size);
                }
                break;
            }
        }

        /// <summary>
        /// Draws only when the style's translucency matches the pass, so calling it in both the
        /// opaque and the transparent pass draws the sphere once; a translucent sphere is skipped
        /// on the opaque pass. The lighting is the same default set as in the short ImageForAtom
        /// overload.
        /// </summary>
        protected void DrawSphere(CMAtomDescriptor atom, CMReflectivity reflectivity, float radius, GlmNet.vec3 offset, bool transparent, Size size) {
            string shaderName = AtomsManager.ShaderForSphereStyle(atom.SphereStyle);
            if (shaderName == null) return;

            uint shader = SetActiveShaderProgram(shaderName);

            if ((atom.SphereStyle == CMSphereStyle.kSphereStyleRenderedTranslucent) == transparent) {
                gl.ActiveTexture(gl.TEXTURE7);
                gl.BindTexture(gl.TEXTURE_2D, PreviewBuffers.ABufferMinDepthTextureOne);
                double[] values = { 1.0, 0.0, 0.0, 0.0 };
                CMVector[] vectors = { new CMVector(-0.57, 0.57, 0.57), new CMVector(0.0, 0.0, 1.0), new CMVector(0.0, 0.0, 1.0), new CMVector(0.0, 0.0, 1.0) };
                double nonId = 1.0;
                Spheres.DrawSingleSphere(shader, atom, reflectivity, vectors.ToList(), values.ToList(), nonId, radius, offset, size, transparent, true, true);
            }
        }

        /// <summary>
        /// Draws a tetrahedron standing in for the polyhedron: fills at alpha 0.75 for translucent
        /// styles (otherwise 1), then outlines at alpha 0.9 (otherwise 1) with the frame style.
        /// Styles without faces return at once, as does a style with no shader.
        /// </summary>
        protected void DrawPolyhedron(CMPolyStyle polyStyle, CMColor polyColor, CMReflectivity reflectivity, Size size, CMPolyFrameStyle frameStyle) {
            if (polyStyle == CMPolyStyle.kPolyStyleBlank || polyStyle == CMPolyStyle.kPolyStyleAtom || polyStyle == CMPolyStyle.kPolyStyleAtomSticks || polyStyle == CMPolyStyle.kPolyStyleSticks) return;
            CMColor color = polyColor.Clone();

            string shaderName = CMGraphicsPolyhedraManager.ShaderForPolyStyle(polyStyle);
            if (shaderName == null) return;
            uint shader = SetActiveShaderProgram(shaderName);

            int location = gl.GetUniformLocation(shader, "depthMinima");
            gl.ActiveTexture(gl.TEXTURE7);
            gl.BindTexture(gl.TEXTURE_2D, PreviewBuffers.ABufferMinDepthTextureOne);
            // The depth-minima sampler is pointed at unit 7, where the minimum-depth texture was
            // just bound.
            gl.Uniform1i(location, CMGraphicsEngine.kDepthMinimaTexture);

            //Render fills
            color.Alpha = PolyStyleIsTransparent(polyStyle) ? 0.75f : 1f;
            Tetrahedra.DrawTetrahedron(this, polyStyle, color, reflectivity, shader, size);

            //Render outlines
            shader = SetActiveShaderProgram("polyPreviewOutlineShader");

            location = gl.GetUniformLocation(shader, "depthMinima");
            gl.ActiveTexture(gl.TEXTURE7);
            gl.BindTexture(gl.TEXTURE_2D, PreviewBuffers.ABufferMinDepthTextureOne);
            gl.Uniform1i(location, CMGraphicsEngine.kDepthMinimaTexture);

            location = gl.GetUniformLocation(shader, "edgeHiliteStyle");
            gl.Uniform1i(location, (int)frameStyle);

            color.Alpha = PolyStyleIsTransparent(polyStyle) ? 0.9f : 1f;
            Tetrahedra.DrawTetrahedron(this, polyStyle, color, reflectivity, shader, size);
        }

        /// <summary>
        /// The three translucent poly styles; their faces are drawn in the peel layers.
        /// </summary>
        protected bool PolyStyleIsTransparent(CMPolyStyle style) {
            return style == CMPolyStyle.kPolyStyleTranslucent ||
                   style == CMPolyStyle.kPolyStyleTranslucentAtom ||
                   style == CMPolyStyle.kPolyStyleTranslucentAtomSticks;
        }

        /// <summary>
        /// Draws an ellipsoid preview at twice the requested size: the opaque parts first, then,
        /// for translucent styles, the body at alpha 0.5 in two peel layers.
        /// </summary>
        public virtual Bitmap ImageForEllipsoid(CMEllipsoidStyle style, bool plotSphere, CMColor color, CMReflectivity reflectivity, Size size) {
            GetBusyLock();
            Size previousViewport = new Size(ViewportWidth, ViewportHeight);

            CMPlotSpecs previousPlotSpecs = ActivePlotSpecs;
            ActivePlotSpecs = PreviewPlotSpecs;

            ViewportWidth = size.Width * 2;
            ViewportHeight = size.Height * 2;
            gl.Viewport(0, 0, size.Width * 2, size.Height * 2);

            bool styleIsTransparent = EllipsoidStyleIsTransparent(style);

            BeginPreview(PreviewBuffers);

            gl.ActiveTexture(gl.TEXTURE6);
            gl.BindTexture(gl.TEXTURE_2D, PreviewBuffers.BackgroundTexture);

            color.Alpha = 1;

            DrawEllipsoid(style, plotSphere, color, reflectivity, CMGraphicsSphere.kEllipsoidPreviewRadius, noOffset, false, size);

            BeginTransparency(PreviewBuffers);
            for (int layer = 0; layer < 2; layer++) {
                BeginTransparentFrame(PreviewBuffers, layer);
                if (styleIsTransparent) {
                    color.Alpha = 0.5;
                    gl.ActiveTexture(gl.TEXTURE7);
                    gl.BindTexture(gl.TEXTURE_2D, PreviewBuffers.ABufferMinDepthTextureOne);
                    DrawEllipsoid(style, plotSphere, color, reflectivity, CMGraphicsSphere.kEllipsoidPreviewRadius, noOffset, true, size);
                }
                FinishTransparentFrame(PreviewBuffers, layer);
            }

            Bitmap image = FinishPreview(size);

            ViewportWidth = previousViewport.Width;
            ViewportHeight = previousViewport.Height;
            gl.Viewport(0, 0, ViewportWidth, ViewportHeight);

            ActivePlotSpecs = previousPlotSpecs;
            gl.BindVertexArray(0);
            ReleaseBusyLock();

            return image;
        }

        /// <summary>
        /// Draws an ellipsoid's parts for one pass: the body only when its translucency matches the
        /// pass, axes and equators only on the opaque pass, and the outline on every call when the
        /// style has one.
        /// </summary>
        protected void DrawEllipsoid(CMEllipsoidStyle style, bool plotSphere, CMColor color, CMReflectivity previewReflectivity, float radius, GlmNet.vec3 offset, bool transparent, Size size) {
            string shaderName = AtomsManager.ShaderForEllipsoidStyle(style);
            uint shader = SetActiveShaderProgram(shaderName);

            if (EllipsoidStyleIsTransparent(style) == transparent) {
                gl.ActiveTexture(gl.TEXTURE6);
                gl.BindTexture(gl.TEXTURE_2D, PreviewBuffers.BackgroundTexture);
                Spheres.DrawSingleEllipsoid(shader, style, plotSphere, color, previewReflectivity, radius, offset, size);
            }

            if (EllipsoidStyleHasAxes(style) && !transparent) {
                shader = SetActiveShaderProgram("ellipsoidAxesShader");
                Spheres.DrawSingleEllipsoidAxes(shader, style, plotSphere, radius, offset, size);
            }

            if (EllipsoidStyleHasEquators(style) && !transparent) {
                shader = SetActiveShaderProgram("ellipsoidEquatorShader");
                Spheres.DrawSingleEllipsoidEquators(shader, style, plotSphere, color, radius, offset, size);
            }

            if (CMGraphicsAtomsManager.DoesEllipsoidStyleHaveOutline(style)) {
                shader = SetActiveShaderProgram("ellipsoidOutlineShader");
                Spheres.DrawSingleEllipsoidOutline(shader, color, style, plotSphere, radius, offset, size);
            }
        }

        /// <summary>
        /// Ellipsoid styles whose body is drawn in the transparent pass.
        /// </summary>
        protected bool EllipsoidStyleIsTransparent(CMEllipsoidStyle style) {
            return style == CMEllipsoidStyle.kEllipsoidStyleRenderedTranslucent ||
                   style == CMEllipsoidStyle.kEllipsoidStyleRenderedTranslucentAxes ||
                   style == CMEllipsoidStyle.kEllipsoidStyleRenderedTranslucentEquatorial ||
                   style == CMEllipsoidStyle.kEllipsoidStyleRenderedTranslucentEquatorialAxes ||
                   style == CMEllipsoidStyle.kEllipsoidStyleTranslucentFrame ||
                   style == CMEllipsoidStyle.kEllipsoidStyleTranslucentFrameAxes ||
                   style == CMEllipsoidStyle.kEllipsoidStyleTranslucentFrameEquatorial ||
                   style == CMEllipsoidStyle.kEllipsoidStyleTranslucentFrameEquatorialAxes;
        }

        /// <summary>
        /// Styles that add principal axes.
        /// </summary>
        protected bool EllipsoidStyleHasAxes(CMEllipsoidStyle style) {
            return style == CMEllipsoidStyle.kEllipsoidStyleTranslucentFrameAxes ||
                   style == CMEllipsoidStyle.kEllipsoidStyleTranslucentFrameEquatorialAxes ||
                   style == CMEllipsoidStyle.kEllipsoidStyleRenderedTranslucentAxes ||
                   style == CMEllipsoidStyle.kEllipsoidStyleRenderedTranslucentEquatorialAxes;
        }

        /// <summary>
        /// Styles that add equator lines.
        /// </summary>
        protected bool EllipsoidStyleHasEquators(CMEllipsoidStyle style) {
            return style == CMEllipsoidStyle.kEllipsoidStyleFilledEquatorial ||
                   style == CMEllipsoidStyle.kEllipsoidStyleFilledEquatorialOctant ||
                   style == CMEllipsoidStyle.kEllipsoidStyleFilledFrameEquatorial ||
                   style == CMEllipsoidStyle.kEllipsoidStyleFilledFrameEquatorialOctant ||
                   style == CMEllipsoidStyle.kEllipsoidStyleTranslucentFrameEquatorial ||
                   style == CMEllipsoidStyle.kEllipsoidStyleTranslucentFrameEquatorialAxes ||
                   style == CMEllipsoidStyle.kEllipsoidStyleHollowEquatorial ||
                   style == CMEllipsoidStyle.kEllipsoidStyleHollowEquatorialOctant ||
                   style == CMEllipsoidStyle.kEllipsoidStyleRenderedEquatorial ||
                   style == CMEllipsoidStyle.kEllipsoidStyleRenderedEquatorialOctant ||
                   style == CMEllipsoidStyle.kEllipsoidStyleRenderedTranslucentEquatorial ||
                   style == CMEllipsoidStyle.kEllipsoidStyleRenderedTranslucentEquatorialAxes;
        }

        /// <summary>
        /// Composites the two preview layers at the doubled viewport, then shrinks the drawn 2w ×
        /// 2h corner into a w × h viewport and reads the result back; a 120 × 120 image samples up
        /// to (240 - 1) / 1024 ≈ 0.233 of TTSTexture.
        /// </summary>
        protected Bitmap FinishPreview(Size imageSize) {
            DrawComposite(PreviewBuffers, 2);

            gl.Viewport(0, 0, imageSize.Width, imageSize.Height);
            Size drawingSize = new Size(kPreviewIconSize, kPreviewIconSize);
            SizeF location = new SizeF(((imageSize.Width * 2) - 1f) / kPreviewIconSize, ((imageSize.Height * 2) - 1f) / kPreviewIconSize);

            DrawTextureToScreen(PreviewBuffers, location, drawingSize);

            return CompletePreviewImage(imageSize);
        }

        /// <summary>
        /// Reads w × h pixels from the preview output, flips the rows from bottom-up to top-down
        /// and copies them into a 32-bit bitmap in one block, then restores the viewport and the
        /// default framebuffer.
        /// </summary>
        protected Bitmap CompletePreviewImage(Size imageSize) {
            gl.BindFramebuffer(gl.FRAMEBUFFER, PreviewBuffers.OutputFramebuffer);

            Bitmap newBitmap = new Bitmap(imageSize.Width, imageSize.Height);
            byte[] byteData = new byte[4 * imageSize.Width * imageSize.Height];
            byte[] newByteData = new byte[4 * imageSize.Width * imageSize.Height];

            int rowLength = imageSize.Width * 4;
            gl.ReadPixels(0, 0, imageSize.Width, imageSize.Height, gl.BGRA, gl.UNSIGNED_BYTE, byteData);

            System.Drawing.Imaging.BitmapData bmpData = newBitmap.LockBits(new System.Drawing.Rectangle(0, 0, imageSize.Width, imageSize.Height),
                    System.Drawing.Imaging.ImageLockMode.ReadWrite, System.Drawing.Imaging.PixelFormat.Format32bppArgb);

            for (int i = imageSize.Height - 1, j = 0; i >= 0; i--, j++) {
                int rowOffset = rowLength * i;
                Array.Copy(byteData, rowOffset, newByteData, j * rowLength, rowLength);
            }

            Marshal.Copy(newByteData, 0, bmpData.Scan0, byteData.Length);

            newBitmap.UnlockBits(bmpData);

            gl.Viewport(0, 0, ViewportWidth, ViewportHeight);
            gl.BindFramebuffer(gl.FRAMEBUFFER, 0);

            return newBitmap;
        }

        /// <summary>
        /// Sets DrawingPreview for the duration, so the structure's VisibleObjects is neither
        /// cleared nor added to while previewing.
        /// </summary>
        private void DrawPreviewWithEngine(CMGraphicsEngine graphicsEngine, CMStructure structure) {
            structure.DrawingPreview = true;
            if (structure is CMCrystal) {
                DrawCrystalWithEngine(graphicsEngine, structure as CMCrystal);
            }
            else {
                DrawStructureWithEngine(graphicsEngine, structure);
            }
            structure.DrawingPreview = false;
        }

        /// <summary>
        /// Submits a structure's objects in its model type, then its atom vectors, axes, visible
        /// volumetric datasets and surface. The visible objects are collected afresh.
        /// </summary>
        protected void DrawStructureWithEngine(CMGraphicsEngine graphicsEngine, CMStructure structure) {
            if (!structure.DrawingPreview) structure.VisibleObjects.Clear();
            structure.GLRotationMatrix = structure.StandardRotationMatrix().ToMat4();

            // A model type not listed here draws no atoms or bonds, but the vectors, axes,
            // datasets and surface below are still drawn.
            switch (structure.ModelType) {
            case CMModelType.kModelTypeBallAndStick: DrawBallAndStickModel(graphicsEngine, structure); break;
            case CMModelType.kModelTypeSpaceFilling: DrawSpaceFillingModel(graphicsEngine, structure); break;
            case CMModelType.kModelTypePolyhedral: DrawPolyhedralModel(graphicsEngine, structure); break;
            case CMModelType.kModelTypeWireFrame: DrawWireFrameModel(graphicsEngine, structure); break;
            case CMModelType.kModelTypeStick: DrawStickModel(graphicsEngine, structure); break;
            case CMModelType.kModelTypeThermalEllipsoid: DrawThermalEllipsoidModel(graphicsEngine, structure); break;
            }

            DrawAtomVectors(graphicsEngine, structure);

            if (structure.Axes != null && structure.Axes.Show) {
                graphicsEngine.DrawStructureAxes(structure);
            }

            foreach (CMVolumetricDataset dataset in structure.Datasets.Where(d => d.Visible)) {
                graphicsEngine.DrawVolumetricDataset(dataset, structure);
            }

            if (structure.ShowSurface && structure.SurfacePoints != null) {
                // With no atom shown the point list is empty and there is no mesh to load: the
                // structure's old buffers are dropped instead, so the next points are loaded anew.
                if (structure.SurfacePoints.Count > 0) graphicsEngine.DrawSurface(structure);
                else graphicsEngine.SurfaceManager.ClearSurfacesForStructure(structure);
            }
        }

        /// <summary>
        /// Lattice planes come first. A plane with no intercepts gets its indices applied from the
        /// metric tensors, keeping its point if it had been moved, and intercepts are recalculated
        /// on every draw. The crystal is then drawn as a structure, with its unit cell when shown,
        /// and its range limits are cached last.
        /// </summary>
        protected void DrawCrystalWithEngine(CMGraphicsEngine graphicsEngine, CMCrystal crystal) {
            foreach (CMLatticePlane plane in crystal.LatticePlanes.Where(l => l.Show)) {
                if (!plane.HasIntercepts()) {
                    //Reapply our indices when the plane is first drawn per structure
                    CMVector oldPoint = plane.PointOnPlane;
                    plane.ApplyNewIndicesWithMetricTensor(crystal.DirectMetricTensor,
                            crystal.ReciprocalMetricTensor,
                            crystal.OriMat,
                            crystal.RangeMin, crystal.RangeMax);
                    if (plane.HasMoved) {
                        plane.PointOnPlane = oldPoint;
                    }
                }
                plane.CalculateIntercepts(crystal.OriMat, crystal.RangeMin, crystal.RangeMax);

                graphicsEngine.DrawLatticePlane(plane, crystal);
            }

            graphicsEngine.DrawStructureWithEngine(graphicsEngine, crystal);

            if (crystal.CellFrame != null && crystal.CellFrame.Show) {
                graphicsEngine.DrawUnitCell(crystal);
            }

            crystal.CacheRangeLimits();
        }

        /// <summary>
        /// Fills rows 0 to 5 with the six fractional knots, the same values GenerateDepthProfile
        /// writes.
        /// </summary>
        private void GenerateDepthProfileForPlotSpecs(CMPlotSpecs plotSpecs) {
            DepthProfile[0, 0] = 0;
            DepthProfile[0, 1] = (float)plotSpecs.DepthOpacityLower;

            DepthProfile[1, 0] = (float)plotSpecs.DepthBaseLower;
            DepthProfile[1, 1] = (float)plotSpecs.DepthOpacityLower;

            DepthProfile[2, 0] = (float)plotSpecs.DepthPlateauLower;
            DepthProfile[2, 1] = 1f;

            DepthProfile[3, 0] = (float)plotSpecs.DepthPlateauUpper;
            DepthProfile[3, 1] = 1f;

            DepthProfile[4, 0] = (float)plotSpecs.DepthBaseUpper;
            DepthProfile[4, 1] = (float)plotSpecs.DepthOpacityUpper;

            DepthProfile[5, 0] = 1f;
            DepthProfile[5, 1] = (float)plotSpecs.DepthOpacityUpper;
        }

        /// <summary>
        /// Rows 6 to 11 map the knots' fractional positions into the structure's atom z range; with
        /// zmin -5 and zmax 5, a knot at 0.25 lands at z = -2.5. Rows 0 to 5 are rebuilt only when
        /// depth fading is on; otherwise their previous values are used.
        /// </summary>
        protected void GenerateDepthProfileForStructure(CMStructure structure) {
            if (ActivePlotSpecs == null) return;

            if (ActivePlotSpecs.UseDepthFading) {
                GenerateDepthProfileForPlotSpecs(ActivePlotSpecs);
            }

            float depthProfileRange = (float)(structure.AtomZMax - structure.AtomZMin);
            float depthProfileBase = (float)(structure.AtomZMin);

            DepthProfile[6, 0] = DepthProfile[0, 0] * depthProfileRange + depthProfileBase;
            DepthProfile[6, 1] = DepthProfile[0, 1];

            DepthProfile[7, 0] = DepthProfile[1, 0] * depthProfileRange + depthProfileBase;
            DepthProfile[7, 1] = DepthProfile[1, 1];

            DepthProfile[8, 0] = DepthProfile[2, 0] * depthProfileRange + depthProfileBase;
            DepthProfile[8, 1] = DepthProfile[2, 1];

            DepthProfile[9, 0] = DepthProfile[3, 0] * depthProfileRange + depthProfileBase;
            DepthProfile[9, 1] = DepthProfile[3, 1];

            DepthProfile[10, 0] = DepthProfile[4, 0] * depthProfileRange + depthProfileBase;
            DepthProfile[10, 1] = DepthProfile[4, 1];

            DepthProfile[11, 0] = DepthProfile[5, 0] * depthProfileRange + depthProfileBase;
            DepthProfile[11, 1] = DepthProfile[5, 1];

            // Multidimensional arrays enumerate row by row, so the 24 floats come out as
            // position/opacity pairs for rows 0 to 11.
            float[] plotProfile = Enumerable.Cast<float>(DepthProfile).ToArray();
            Array.Copy(plotProfile, structure.PlotSpecs.DepthProfile, 24);
            Array.Copy(plotProfile, ActivePlotSpecs.DepthProfile, 24);
        }

        /// <summary>
        /// Previews do not add to the structure's selectable objects.
        /// </summary>
        protected void AddVisibleObject(CMISelection visibleObject, CMStructure structure) {
            if (structure.DrawingPreview) return;
            structure.VisibleObjects.Add(visibleObject);
        }

        /// <summary>
        /// Draws the vectors of visible host atoms after updating their coordinates for the
        /// orientation. Vectors without a host are skipped, and if the orientation matrix cannot be
        /// inverted none are drawn.
        /// </summary>
        protected void DrawAtomVectors(CMGraphicsEngine graphicsEngine, CMStructure structure) {
            if (structure.AtomVectors == null) return;
            CMMatrix inverseOriMat;
            try {
                inverseOriMat = CMMatrixMath.Invert(structure.OriMat);
            }
            catch (Exception e) {
                Logger.Instance.WarnFormat("DrawAtomVectors: we can't get the inverse orientation matrix -> {0}", e.ToString());
                return;
            }
            // The shaft radius equals the ball-and-stick bond radius, e.g. 0.2 × 0.5 = 0.1.
            double newVectorRadius = structure.BondRadiusFrac * structure.MinBallRadius;

            foreach (CMAtomVector atomVector in structure.AtomVectors) {
                //Radius needs to be calculated just before drawing, as we don't know the spatial scale earlier
                atomVector.ShaftRadius = newVectorRadius;
                if (atomVector.HostAtom != null) {
                    atomVector.UpdateCoordinatesWithOrientationMatrix(structure.OriMat, inverseOriMat);
                    if (atomVector.HostAtom.Visible) {
                        graphicsEngine.DrawAtomVector(atomVector, structure);
                        AddVisibleObject(atomVector, structure);
                    }
                }
            }
        }

        /// <summary>
        /// Ball-and-stick: atoms are drawn as scaled spheres, and bonds between two visible atoms
        /// get a radius from the smallest ball, scaled once for thin, double or triple styles.
        /// </summary>
        protected void DrawBallAndStickModel(CMGraphicsEngine graphicsEngine, CMStructure structure) {
            if (structure.Atoms != null) {
                foreach (CMAtom atom in structure.Atoms) {
                    DrawBallAndStickAtom(atom, graphicsEngine, structure);
                    AddVisibleObject(atom, structure);
                }
            }

            double newBondRadius = structure.BondRadiusFrac * structure.MinBallRadius;

            if (structure.Bonds != null) {
                foreach (CMBond bond in structure.Bonds) {
                    if (bond.Style == CMBondStyle.kBondStyleBlank || !bond.Atom1.Visible || !bond.Atom2.Visible) {
                        continue;
                    }
                    bond.Radius = newBondRadius;
                    // Only the first matching style factor applies.
                    if (bond.IsThinCylinderStyle()) bond.Radius *= structure.ThinBondRadiusFrac;
                    else if (bond.IsDoubleBondStyle()) bond.Radius *= CMBond.DoubleBondRadiusFrac;
                    else if (bond.IsTripleBondStyle()) bond.Radius *= CMBond.TripleBondRadiusFrac;
                    graphicsEngine.DrawBond(bond, structure);
                    AddVisibleObject(bond, structure);
                }
            }
        }

        /// <summary>
        /// The radius is the structure's fraction of the atom radius, raised to the minimum: 0.4 ×
        /// 1.0 = 0.4 becomes 0.5 with a minimum of 0.5.
        /// </summary>
        protected void DrawBallAndStickAtom(CMAtom atom, CMGraphicsEngine graphicsEngine, CMStructure structure) {
            if (!atom.Visible) return;
            double oldRadius = structure.BSSphereRadiusFrac * atom.Radius;
            if (oldRadius < structure.MinBSSphereRadius) oldRadius = structure.MinBSSphereRadius;
            atom.PlotRadius = oldRadius;
            graphicsEngine.DrawAtom(atom, structure);
        }

        protected void DrawSpaceFillingModel(CMGraphicsEngine graphicsEngine, CMStructure structure) {
            if (structure.Atoms != null) {
                foreach (CMAtom atom in structure.Atoms) {
                    if (!atom.Visible) {
                        continue;
                    }
                    // Space filling draws each visible atom at its full radius.
                    atom.PlotRadius = atom.Radius;
                    graphicsEngine.DrawAtom(atom, structure);
                    AddVisibleObject(atom, structure);
                }
            }
        }

        /// <summary>
        /// An atom with a thermal ellipsoid is drawn as an ellipsoid, with the structure's sphere
        /// radius or its shortest principal axis as plot radius; axes 0.3, 0.5 and 0.4 give 0.3.
        /// Atoms without one fall back to a ball-and-stick sphere.
        /// </summary>
        protected void DrawThermalEllipsoidForAtom(CMAtom atom, CMGraphicsEngine graphicsEngine, CMStructure structure) {
            if (!atom.Visible) return;
            double oldRadius = structure.BSSphereRadiusFrac * atom.Radius;
            if (oldRadius < structure.MinBSSphereRadius) oldRadius = structure.MinBSSphereRadius;

            CMSite cmSite = atom.Site;
            if (cmSite != null && cmSite.ThermalEllipsoid != null) {
                if (atom.PlotEllipsoidAsSphere) {
                    atom.PlotRadius = structure.EllipsoidSphereRadius;
                }
                else {
                    CMVector vec = atom.PrincipleAxesLengths();
                    atom.PlotRadius = Math.Min(vec.X, Math.Min(vec.Y, vec.Z));
                }
                graphicsEngine.DrawEllipsoid(atom, structure);
            }
            else {
                atom.PlotRadius = oldRadius;
                graphicsEngine.DrawAtom(atom, structure);
            }
        }

        /// <summary>
        /// Ellipsoids for the atoms, with bonds as in ball-and-stick.
        /// </summary>
        protected void DrawThermalEllipsoidModel(CMGraphicsEngine graphicsEngine, CMStructure structure) {
            if (structure.Atoms != null) {
                foreach (CMAtom atom in structure.Atoms) {
                    if (!atom.Visible) {
                        continue;
                    }
                    graphicsEngine.DrawThermalEllipsoidForAtom(atom, graphicsEngine, structure);
                    AddVisibleObject(atom, structure);
                }
            }
            double newBondRadius = structure.BondRadiusFrac * structure.MinBallRadius;

            if (structure.Bonds != null) {
                foreach (CMBond bond in structure.Bonds) {
                    if (bond.Style == CMBondStyle.kBondStyleBlank || !bond.Atom1.Visible || !bond.Atom2.Visible) {
                        continue;
                    }
                    bond.Radius = newBondRadius;
                    if (bond.IsThinCylinderStyle()) bond.Radius *= structure.ThinBondRadiusFrac;
                    else if (bond.IsDoubleBondStyle()) bond.Radius *= CMBond.DoubleBondRadiusFrac;
                    else if (bond.IsTripleBondStyle()) bond.Radius *= CMBond.TripleBondRadiusFrac;
                    graphicsEngine.DrawBond(bond, structure);
                    AddVisibleObject(bond, structure);
                }
            }
        }

        /// <summary>
        /// Polyhedral model: atoms with the atom or atom-and-sticks style are drawn in the first
        /// loop, and bonds are sized by the heavier of their two ends. The polyhedra loop draws
        /// faces, plus the host atoms of translucent-atom styles.
        /// </summary>
        protected void DrawPolyhedralModel(CMGraphicsEngine graphicsEngine, CMStructure structure) {
            double newBondRadius = structure.BondRadius;

            foreach (CMAtom atom in structure.Atoms) {
                if (!atom.Visible) {
                    continue;
                }
                switch (atom.PolyStyle) {
                case CMPolyStyle.kPolyStyleAtom:
                    if (structure.UseEllipsoidsInPolyhedra)
                        graphicsEngine.DrawThermalEllipsoidForAtom(atom, graphicsEngine, structure);
                    else
                        graphicsEngine.DrawBallAndStickAtom(atom, graphicsEngine, structure);
                    AddVisibleObject(atom, structure);
                    break;
                case CMPolyStyle.kPolyStyleAtomSticks:
                    if (structure.UseEllipsoidsInPolyhedra)
                        graphicsEngine.DrawThermalEllipsoidForAtom(atom, graphicsEngine, structure);
                    else
                        graphicsEngine.DrawBallAndStickAtom(atom, graphicsEngine, structure);
                    AddVisibleObject(atom, structure);
                    break;
                case CMPolyStyle.kPolyStyleSticks:
                    AddVisibleObject(atom, structure);
                    break;
                }
            }

            Dictionary<CMAtom, CMPolyhedron> polyHost = structure.IndexPolyhedraByHostAtom();

            foreach (CMBond bond in structure.Bonds) {
                CMAtom atom1 = bond.Atom1;
                CMAtom atom2 = bond.Atom2;
                if (bond.HasVisibleAtoms) {
                    // Values come from PolyBondStyleThicknessIndex. A value of 1 draws the bond at
                    // BondRadius and 2 at StickRadius, both with elbows at sticks-style ends; -1
                    // draws a bond only when an end hosts a visible polyhedron with the
                    // translucent atom-and-sticks style.
                    int thicknessIndex = PolyBondStyleThicknessIndex(atom1, atom2);
                    if (thicknessIndex == 1) {
                        bond.Radius = structure.BondRadius;
                        if (bond.IsThinCylinderStyle()) bond.Radius *= structure.ThinBondRadiusFrac;
                        else if (bond.IsDoubleBondStyle()) bond.Radius *= CMBond.DoubleBondRadiusFrac;
                        else if (bond.IsTripleBondStyle()) bond.Radius *= CMBond.TripleBondRadiusFrac;
                        DrawBond(bond, structure);
                        AddVisibleObject(bond, structure);
                        if (atom1.PolyStyle == CMPolyStyle.kPolyStyleSticks && structure.ShouldDrawElbow1(bond))
                            DrawElbowJoint(atom1, bond, structure);
                        if (atom2.PolyStyle == CMPolyStyle.kPolyStyleSticks && structure.ShouldDrawElbow2(bond))
                            DrawElbowJoint(atom2, bond, structure);
                    }
                    else if (thicknessIndex == 2) {
                        bond.Radius = structure.StickRadius;
                        if (bond.IsThinCylinderStyle()) bond.Radius *= structure.ThinBondRadiusFrac;
                        else if (bond.IsDoubleBondStyle()) bond.Radius *= CMBond.DoubleBondRadiusFrac;
                        else if (bond.IsTripleBondStyle()) bond.Radius *= CMBond.TripleBondRadiusFrac;
                        DrawBond(bond, structure);
                        AddVisibleObject(bond, structure);
                        if (atom1.PolyStyle == CMPolyStyle.kPolyStyleSticks && structure.ShouldDrawElbow1(bond)) {
                            DrawElbowJoint(atom1, bond, structure);
                        }
                        if (atom2.PolyStyle == CMPolyStyle.kPolyStyleSticks && structure.ShouldDrawElbow2(bond)) {
                            DrawElbowJoint(atom2, bond, structure);
                        }
                    }

                    else if (thicknessIndex == 0) {
                        DrawWireBond(bond, structure);
                        AddVisibleObject(bond, structure);
                    }
                    else if (atom1.PolyStyle == CMPolyStyle.kPolyStyleTranslucentAtomSticks || atom2.PolyStyle == CMPolyStyle.kPolyStyleTranslucentAtomSticks) {
                        bond.Radius = structure.BondRadius;
                        polyHost.TryGetValue(atom1, out var poly1);
                        polyHost.TryGetValue(atom2, out var poly2);
                        // Only one of the two ends' polyhedra needs to qualify, and the bond is
                        // drawn once.
                        if (poly1 != null && poly1.Visible && poly1.Style == CMPolyStyle.kPolyStyleTranslucentAtomSticks) {
                            if (bond.IsThinCylinderStyle()) bond.Radius *= structure.ThinBondRadiusFrac;
                            else if (bond.IsDoubleBondStyle()) bond.Radius *= CMBond.DoubleBondRadiusFrac;
                            else if (bond.IsTripleBondStyle()) bond.Radius *= CMBond.TripleBondRadiusFrac;
                            DrawBond(bond, structure);
                            AddVisibleObject(bond, structure);
                        }
                        else if (poly2 != null && poly2.Visible && poly2.Style == CMPolyStyle.kPolyStyleTranslucentAtomSticks) {
                            if (bond.IsThinCylinderStyle()) bond.Radius *= structure.ThinBondRadiusFrac;
                            else if (bond.IsDoubleBondStyle()) bond.Radius *= CMBond.DoubleBondRadiusFrac;
                            else if (bond.IsTripleBondStyle()) bond.Radius *= CMBond.TripleBondRadiusFrac;
                            DrawBond(bond, structure);
                            AddVisibleObject(bond, structure);
                        }
                    }
                }
            }

            // Atom and sticks styles have no faces here; their atoms were drawn above.
            foreach (CMPolyhedron poly in structure.Polyhedra) {

                if (poly.Visible) {
                    switch (poly.Style) {
                    case CMPolyStyle.kPolyStyleBlank: break;
                    case CMPolyStyle.kPolyStyleAtom:
                    case CMPolyStyle.kPolyStyleAtomSticks:
                    case CMPolyStyle.kPolyStyleSticks:
                        break;
                    // Translucent-atom styles draw their host atom here, since the first loop
                    // skips them.
                    case CMPolyStyle.kPolyStyleTranslucentAtom:
                    case CMPolyStyle.kPolyStyleTranslucentAtomSticks:
                        if (structure.UseEllipsoidsInPolyhedra) {
                            graphicsEngine.DrawThermalEllipsoidForAtom(poly.HostAtom, graphicsEngine, structure);
                        }
                        else {
                            graphicsEngine.DrawBallAndStickAtom(poly.HostAtom, graphicsEngine, structure);
                        }
                        graphicsEngine.DrawPolyhedron(poly, structure);
                        AddVisibleObject(poly, structure);
                        AddVisibleObject(poly.HostAtom, structure);
                        break;
                    default:
                        AddVisibleObject(poly.HostAtom, structure);
                        graphicsEngine.DrawPolyhedron(poly, structure);
                        AddVisibleObject(poly, structure);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Wire frame: no spheres, only labels of visible atoms, and wire bonds at BondRadius
        /// between visible atoms.
        /// </summary>
        protected void DrawWireFrameModel(CMGraphicsEngine graphicsEngine, CMStructure structure) {
            double newBondRadius = structure.BondRadius;

            foreach (CMAtom atom in structure.Atoms) {
                if (atom.Visible) {
                    AddVisibleObject(atom, structure);
                    if (atom.ShowLabel) {
                        AtomsManager.DrawAtomLabel(atom, structure);
                    }
                }
            }
            foreach (CMBond bond in structure.Bonds) {
                if (bond.Style == CMBondStyle.kBondStyleBlank || !bond.Atom1.Visible || !bond.Atom2.Visible) {
                    continue;
                }
                bond.Radius = newBondRadius;
                graphicsEngine.DrawWireBond(bond, structure);
                AddVisibleObject(bond, structure);
            }
        }

        /// <summary>
        /// Stick model: labels for visible atoms, and bonds at StickRadius with elbows where the
        /// structure asks for them; DrawBond filters out blank bonds.
        /// </summary>
        protected void DrawStickModel(CMGraphicsEngine graphicsEngine, CMStructure structure) {
            double newBondRadius = structure.StickRadius;

            foreach (CMAtom atom in structure.Atoms) {
                if (!atom.Visible) {
                    continue;
                }
                AddVisibleObject(atom, structure);
                if (atom.ShowLabel) {
                    AtomsManager.DrawAtomLabel(atom, structure);
                }
            }
            foreach (CMBond bond in structure.Bonds) {
                if (!bond.Atom1.Visible || !bond.Atom2.Visible) {
                    continue;
                }
                bond.Radius = newBondRadius;
                if (bond.IsThinCylinderStyle()) bond.Radius *= structure.ThinBondRadiusFrac;
                else if (bond.IsDoubleBondStyle()) bond.Radius *= CMBond.DoubleBondRadiusFrac;
                else if (bond.IsTripleBondStyle()) bond.Radius *= CMBond.TripleBondRadiusFrac;
                graphicsEngine.DrawBond(bond, structure);
                if (structure.ShouldDrawElbow1(bond)) graphicsEngine.DrawElbowJoint(bond.Atom1, bond, structure);
                if (structure.ShouldDrawElbow2(bond)) graphicsEngine.DrawElbowJoint(bond.Atom2, bond, structure);
                AddVisibleObject(bond, structure);
            }
        }

        /// <summary>
        /// AtomSticks counts 1, Sticks 2 and any other style -1, and the larger end wins: Sticks
        /// with AtomSticks gives 2, AtomSticks with a translucent style gives 1, and two
        /// translucent ends give -1.
        /// </summary>
        private int PolyBondStyleThicknessIndex(CMAtom atom1, CMAtom atom2) {
            int cylinderThickness = 0;
            switch (atom1.PolyStyle) {
            case CMPolyStyle.kPolyStyleAtomSticks: cylinderThickness = 1; break;
            case CMPolyStyle.kPolyStyleSticks: cylinderThickness = 2; break;
            default: cylinderThickness = -1; break;
            }
            int otherCylinderThickness = 0;
            switch (atom2.PolyStyle) {
            case CMPolyStyle.kPolyStyleAtomSticks: otherCylinderThickness = 1; break;
            case CMPolyStyle.kPolyStyleSticks: otherCylinderThickness = 2; break;
            default: otherCylinderThickness = -1; break;
            }
            return Math.Max(cylinderThickness, otherCylinderThickness);
        }

        /// <summary>
        /// Horizontal DPI over 96, so 144 DPI gives 1.5.
        /// </summary>
        public virtual float DPIScaleFactor() {
            return (float)graphView.DPI.Width / 96f;
        }

        /// <summary>
        /// Checks that transform feedback works. One atom at 0.5, 0.5, 0.5 with a zero transformed
        /// location goes through atomTFShader with identity matrices, and the test passes if the
        /// captured transformed x is no longer 0. Only OpenGLException is caught, and the result is
        /// then false.
        /// </summary>
        public unsafe bool RunTransformFeedbackTest() {
            //quick sanity test
            bool result = false;
            try {
                uint[] newArray = { 0 };
                gl.GenTransformFeedbacks(1, newArray);
                gl.BindTransformFeedback(gl.TRANSFORM_FEEDBACK, newArray[0]);

                //begin load-out/load-in
                uint[] buffers = new uint[2];
                gl.GenBuffers(2, buffers);

                CMGraphicsAtom defaultProps = default(CMGraphicsAtom);
                defaultProps.locationX = defaultProps.locationY = defaultProps.locationZ = 0.5f;
                defaultProps.transformedLocationX = defaultProps.transformedLocationY = defaultProps.transformedLocationZ = 0f;

                IntPtr atom = Marshal.AllocHGlobal(CMGraphicsAtom.Size);
                Marshal.StructureToPtr(defaultProps, atom, false);
                gl.BindBuffer(gl.ARRAY_BUFFER, buffers[0]);
                // Both buffers get the same record. The attribute reads from buffers[1], the last
                // buffer bound to ARRAY_BUFFER, while the output goes to buffers[0].
                gl.BufferData(gl.ARRAY_BUFFER, CMGraphicsAtom.Size, atom, gl.STATIC_COPY);
                gl.BindBuffer(gl.ARRAY_BUFFER, buffers[1]);
                gl.BufferData(gl.ARRAY_BUFFER, CMGraphicsAtom.Size, atom, gl.STATIC_COPY);

                uint shader = SetActiveShaderProgram("atomTFShader");

                int orientationMatrix = gl.GetUniformLocation(shader, "orientationMatrix");
                int structureCentre = gl.GetUniformLocation(shader, "structureCentre");
                int isDepthFading = gl.GetUniformLocation(shader, "isDepthFading");
                int depthProfile = gl.GetUniformLocation(shader, "depthProfile");
                int furthestZ = gl.GetUniformLocation(shader, "furthestZ");
                int maxDim = gl.GetUniformLocation(shader, "maxDim");
                int oriMat = gl.GetUniformLocation(shader, "oriMat");

                // The feedback output goes to binding point 0.
                gl.BindBufferBase(gl.TRANSFORM_FEEDBACK_BUFFER, 0, buffers[0]);

                GlmNet.mat4 modelMatrix = GlmNet.mat4.identity();
                gl.UniformMatrix4fv(orientationMatrix, 1, gl.TRUE, modelMatrix.to_array());
                gl.Uniform4f(structureCentre, 0, 0, 0, 0);

                GlmNet.mat3 oriMatrix = GlmNet.mat3.identity();
                gl.UniformMatrix3fv(oriMat, 1, gl.TRUE, oriMatrix.to_array());

                gl.Uniform1i(isDepthFading, 0);

                gl.BeginTransformFeedback(gl.POINTS);
                gl.VertexAttribPointer(0, 3, gl.FLOAT, false, CMGraphicsAtom.Size, new IntPtr(0));

                gl.EnableVertexAttribArray(0);
                gl.VertexAttribDivisor(0, 0);
                gl.DrawArrays(gl.POINTS, 0, 1);
                gl.EndTransformFeedback();

                IntPtr data = gl.MapBuffer(gl.TRANSFORM_FEEDBACK_BUFFER, gl.READ_ONLY);
                CMGraphicsAtom* atomPtr = (CMGraphicsAtom*)data.ToPointer();
                // The mapped buffer is read as one CMGraphicsAtom record through an unsafe
                // pointer.
                CMGraphicsAtom outAtom = *atomPtr;
                //end load-out/load-in

                if (outAtom.transformedLocationX != 0) result = true;

                //teardown
                gl.UnmapBuffer(gl.TRANSFORM_FEEDBACK_BUFFER);
                gl.BindTransformFeedback(gl.TRANSFORM_FEEDBACK, 0);
                gl.DeleteTransformFeedbacks(1, newArray);
                gl.DeleteBuffers(2, buffers);
                Marshal.FreeHGlobal(atom);
            }
            catch (OpenGLException) {
                //compilations didn't work
            }
            return result;
        }

        /// <summary>
        /// True when the structure's axes are shown at a corner and (x, y) is that corner's tile,
        /// with y = 0 as the top row; with 2 × 2 tiles, top-right is x = 1, y = 0. Centre axes give
        /// false.
        /// </summary>
        private bool AxesInQuad(int x, int y, int boundsX, int boundsY, CMStructure structure) {
            bool result = false;
            if (structure.Axes.Show) {
                switch (structure.Axes.Position) {
                case CMAxialVectorPosition.kAxialVectorPositionTopLeft:
                    result |= x == 0 && y == 0;
                    break;
                case CMAxialVectorPosition.kAxialVectorPositionTopRight:
                    result |= x == boundsX - 1 && y == 0;
                    break;
                case CMAxialVectorPosition.kAxialVectorPositionBottomLeft:
                    result |= x == 0 && y == boundsY - 1;
                    break;
                case CMAxialVectorPosition.kAxialVectorPositionBottomRight:
                    result |= x == boundsX - 1 && y == boundsY - 1;
                    break;
                }
            }

            return result;
        }

    }

}
