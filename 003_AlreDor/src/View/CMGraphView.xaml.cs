/*
 * Hosts an OpenGL render target inside a WPF user control and draws interactive WPF adorners over
 * it for selection, measurement and editing tools. When the control gets a size or a new view
 * model, Resize runs. On first use it creates a hidden native window, a pixel format, a render
 * context and a DIB backing image, then attaches the overlays to the adorner layer. Update reads
 * each rendered frame into the DIB memory, and RenderAction copies it into the GLOutput image.
 * Mouse, keyboard and touch handlers convert WPF positions to the engine's bottom-left pixel space
 * and call the view model, whose current tool decides which overlay changes. AdornerLayer is set
 * only in Init, and many handlers depend on it.
 */
using MelteVan;
using AlreDor.CMGraphics;
using AlreDor.Model;
using AlreDor.Utils;
using AlreDor.View.Overlays;
using AlreDor.ViewModel;
using CMUtils;
using VelriRia;
using log4net;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Media;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Color = System.Windows.Media.Color;
using Point = System.Windows.Point;
using Rectangle = System.Drawing.Rectangle;
using Size = System.Windows.Size;
using ScaleTransform = System.Windows.Media.ScaleTransform;
using System.Linq;
using Bond = AlreDor.Model.CMBond;
using System.Windows.Controls;
using System.Windows.Shapes;
using Ellipse = System.Windows.Shapes.Ellipse;
using ComboBox = System.Windows.Controls.ComboBox;
using Rect = System.Windows.Rect;

namespace AlreDor.View
{
	/// <summary>
	/// Interaction logic for GraphView.xaml
	/// </summary>
	public partial class CMGraphView : UserControl, CMGraphics.CMIGraphView
	{
		/// <summary>
		/// Loaded once, on the first access of Preferences, and shared by every instance of the
		/// control.
		/// </summary>
		private static Lazy<Preferences<CMPreferences>> LazyPreferences = new Lazy<Preferences<CMPreferences>>(() => Preferences<CMPreferences>.Load(false));

		/// <summary>
		/// Device DPI of the hidden render window, read through GDI in CreateWindow and again in
		/// each Resize. It stays (0, 0) until then, so the pixel/screen conversions below give
		/// meaningful results only after initialisation.
		/// </summary>
		public Size DPI
		{
			get;
			private set;
		}

		/// <summary>
		/// Falls back to the enum's default value when there is no view model or it has no tool
		/// strip.
		/// </summary>
		public CMDockChoice ToolstripDockChoice
		{
			get
			{
				return this.ViewModel is not null && this.ViewModel.ToolStrip is not null ? this.ViewModel.ToolStrip.DockChoice : default(CMDockChoice);
			}
		}

		/// <summary>
		/// Size of the render target in device pixels, which Resize sets to the control's DIP size
		/// scaled by the DPI. Update and both fill methods do no work while either side is zero.
		/// </summary>
		public Size GLSize { get; private set; } = new Size(0, 0);
		/// <summary>
		/// The native window, its device context and the render context made current on it. All
		/// three are created once in CreateWindow/InitWindow and reused for every frame.
		/// </summary>
		private IntPtr WindowHandle;
		private IntPtr DeviceContextHandle;
		private IntPtr RenderContextHandle;
		/// <summary>
		/// Held in a static field so the delegate stays reachable for as long as the registered
		/// window class can call it.
		/// </summary>
		private static CMWin32.WndProc wndProcDelegate = new CMWin32.WndProc(WndProc);
		Dictionary<string, Delegate> extensionFunctions;

		/// <summary>
		/// Memory device context, DIB section and the DIB's pixel pointer from CreateBackingImage.
		/// BitmapBits is the buffer Update fills and RenderAction copies from. Whenever Resizing
		/// rebuilds the backing image, it points at new memory.
		/// </summary>
		IntPtr DeviceContext = IntPtr.Zero;
		IntPtr BitmapHandle = IntPtr.Zero;
		IntPtr BitmapBits = IntPtr.Zero;

		/// <summary>
		/// Set true at the start of CreateWindow, so Init runs the window and adorner setup only
		/// once per control.
		/// </summary>
		bool initialised = false;

		// Keep track of this so if its null on mouse move we can keep a log of where the cursor is
		// used for drawing things even when the cursor is not there e.g. keyboard events
		Point? LastMousePosition;

		bool MouseMiddleButtonDown = false;


		LegendAdorner LegendOverlay;
		ScaleBarAdorner ScaleBar;

		CMBondDistanceActionOverlay BondDistanceActionOverlay;
		CMAtomOverlay AtomOverlay;
		CMBondOverlay BondOverlay;
		CMPolyhedronOverlay PolyhedronOverlay;
		CMSelectionOverlay SelectionOverlay;
		CMBondDistanceOverlay BondDistanceOverlay;
		CMBondAngleOverlay BondAngleOverlay;
		CMScreenDistanceOverlay ScreenDistanceOverlay;
		CMScreenAngleOverlay ScreenAngleOverlay;
		CMTorsionAngleOverlay TorsionAngleOverlay;
		CMAddDeleteBondOverlay AddDeleteBondOverlay;
		CMAtomVectorOverlay AtomVectorOverlay;
		CMPuffOverlay PuffOverlay;

		/// <summary>
		/// DraggingObject is set on a left press when the Arrow tool hits something.
		/// IsDraggingObject becomes true only once the pointer actually moves, which lets mouse-up
		/// tell a click from a drag.
		/// </summary>
		bool IsDraggingObject;
		bool DraggingObject;

		/// <summary>
		/// WPF-space corner where a rubber-band selection started; the current pointer position is
		/// the opposite corner.
		/// </summary>
		Point SelectionRectStart;

		/// <summary>
		/// WPF-space position of the press that grabbed an object, used to report the total drag
		/// distance while it moves.
		/// </summary>
		Point SaveClick;

		// Timer used for control animations
		Timer PuffAnimationTimer;
		/// <summary>
		/// Built from the embedded ZapSound resource outside design mode only, so it stays null in
		/// the designer.
		/// </summary>
		SoundPlayer PuffSoundPlayer;

		// Everything in the measurement overlay will flip from pixel to WPF coordinates and back for adornment purposes
		// So if there is no measurement at all should be null
		CMIMeasurementOverlay MeasurementOverlay;

		// Whe manipulating controls like rotation when we are in mobile should not be doing redraws all the time so this
		// lets us do it at a reasonable rate
		DateTime LastManipulationTime;

		/// <summary>
		/// The adorner layer above this control, fetched in Init after the native window exists.
		/// Every overlay, annotation, legend and scale bar is added to it.
		/// </summary>
		AdornerLayer AdornerLayer;

		/// <summary>
		/// Null whenever the DataContext is not a VMGraphView. Handlers check for that, or cast
		/// further to VMMainGraphView or VMPackingExplorerGraphView.
		/// </summary>
		private VMGraphView ViewModel
		{
			get
			{
				return DataContext as VMGraphView;
			}
		}

		private CMIGraphicsEngine GraphicsEngine
		{
			get
			{
				return ViewModel == null ? null : ViewModel.GraphicsEngine;
			}
		}

		Point LastMousePositionValue
		{
			get
			{
				return LastMousePosition ?? default(Point);
			}
		}

		/// <summary>
		/// The last atom triple highlighted by HighlightBondAngle, in the order outer, centre,
		/// outer. It is reused while the pointer stays inside their screen triangle.
		/// </summary>
		List<CMAtom> SaveBondAngleAtoms = null;
		/// <summary>
		/// Static, so the cursors loaded by the most recently constructed control are shared by all
		/// instances.
		/// </summary>
		static Cursor RotateCursor;
		static Cursor RotateFistCursor;

		/// <summary>
		/// Settings for copies into GLOutput: 96 DPI for the WPF bitmap and 4-byte BGRA pixels. For
		/// an 800 x 600 target the buffer holds 800 * 600 * 4 = 1,920,000 bytes, with a stride of
		/// 3,200.
		/// </summary>
		double m_dpiX = 96;
		double m_dpiY = 96;
		PixelFormat m_format = PixelFormats.Bgra32;
		int m_bytesPerPixel = 4;
		/// <summary>
		/// Managed copy of the frame. Setting it to null, as Resize does, makes the next fill
		/// reallocate everything for the new GLSize.
		/// </summary>
		byte[] m_imageBuffer = null;
		WriteableBitmap m_writeableBitmap = null;
		Int32Rect m_imageRect;
		int m_imageStride;

		Timer ToolstripTimer;

		private static Preferences<CMPreferences> Preferences
		{
			get
			{
				return LazyPreferences.Value;
			}
		}

		private static CMPreferences UserPreferences
		{
			get
			{
				return Preferences.UserPreferences;
			}
		}

		/// <summary>
		/// Chosen per instance. It is FillBitmapSource by default, and CreateWindow switches it to
		/// FillImageSource when the graphics safety mode preference is on. Update passes it the DIB
		/// pixel pointer.
		/// </summary>
		System.Action<IntPtr> RenderAction;

		/// <summary>
		/// Reuses a single WriteableBitmap across frames and overwrites its pixels. The buffer and
		/// bitmap are allocated only after m_imageBuffer has been cleared.
		/// </summary>
		void FillImageSource(IntPtr bits)
		{

			if (m_imageBuffer == null)
			{
				int width = (int)GLSize.Width;
				int height = (int)GLSize.Height;

				// A zero-sized target leaves the buffer unallocated and skips the frame, so the
				// next call tries again.
				if (width == 0 || height == 0) return;

				int size = width * height * m_bytesPerPixel;
				m_imageBuffer = new byte[size];


				m_writeableBitmap = new WriteableBitmap(width, height, m_dpiX, m_dpiY, m_format, null);
				m_imageRect = new System.Windows.Int32Rect(0, 0, width, height);
				m_imageStride = width * m_bytesPerPixel; // 4 bytes per pixel
			}

			// Copies exactly the buffer's length from the native pointer, so the DIB and the
			// buffer must describe the same width, height and 4-byte pixel layout.
			Marshal.Copy(bits, m_imageBuffer, 0, m_imageBuffer.Length);
			m_writeableBitmap.WritePixels(m_imageRect, m_imageBuffer, m_imageStride, 0);

			GLOutput.Source = m_writeableBitmap;

		}

		/// <summary>
		/// Creates a fresh BitmapSource from the copied buffer on every frame; only the managed
		/// buffer and its stride are cached between calls.
		/// </summary>
		void FillBitmapSource(IntPtr bits)
		{
			BitmapSource bitmapImage;
			if (m_imageBuffer == null)
			{
				int width = (int)GLSize.Width;
				int height = (int)GLSize.Height;

				if (width == 0 || height == 0) return;

				int size = width * height * m_bytesPerPixel;
				m_imageBuffer = new byte[size];
				m_imageStride = width * m_bytesPerPixel;
			}

			Marshal.Copy(bits, m_imageBuffer, 0, m_imageBuffer.Length);

			// Reads GLSize again here, so GLSize must not change between allocating the buffer and
			// this call unless m_imageBuffer is reset too. Resize always changes the two together.
			bitmapImage = BitmapSource.Create((int)GLSize.Width, (int)GLSize.Height, m_dpiX, m_dpiY, m_format, null, m_imageBuffer, m_imageStride);
			GLOutput.Source = bitmapImage;
		}

		/// <summary>
		/// Wires events and builds the overlays, but creates no native window or GL context yet.
		/// That waits for Resize, once both a view model and a non-zero size exist.
		/// </summary>
		public CMGraphView()
		{
			InitializeComponent();

			extensionFunctions = new Dictionary<string, Delegate>();

			// The default frame copier; CreateWindow may replace it with FillImageSource.
			RenderAction = FillBitmapSource;

			this.SizeChanged += OnSizeChanged;

			DataContextChanged += OnDataContextChanged;

			// Hides the whole adorner layer whenever the control is hidden, so the overlays
			// disappear with it.
			IsVisibleChanged += (s, e) =>
			{
				AdornerLayer layer = AdornerLayer.GetAdornerLayer(this);
				if (layer != null)
					layer.Visibility = IsVisible ? Visibility.Visible : Visibility.Hidden;
			};


			ClipToBounds = true;


			// The overlays are created here but attached to the adorner layer only in Init, and
			// only when the view model has a tool strip.
			AtomOverlay = new CMAtomOverlay(this);
			BondOverlay = new CMBondOverlay(this);
			PolyhedronOverlay = new CMPolyhedronOverlay(this);
			SelectionOverlay = new CMSelectionOverlay(this);
			BondDistanceOverlay = new CMBondDistanceOverlay(this);
			BondAngleOverlay = new CMBondAngleOverlay(this);
			ScreenDistanceOverlay = new CMScreenDistanceOverlay(this);
			ScreenAngleOverlay = new CMScreenAngleOverlay(this);
			TorsionAngleOverlay = new CMTorsionAngleOverlay(this);

			AddDeleteBondOverlay = new CMAddDeleteBondOverlay(this);
			AtomVectorOverlay = new CMAtomVectorOverlay(this);
			PuffOverlay = new CMPuffOverlay(this);

			// Fires about 15 times a second on a thread-pool thread, since this
			// System.Timers.Timer has no synchronising object. OnPuffTimer stops it after the
			// fifth frame.
			PuffAnimationTimer = new Timer(66);
			PuffAnimationTimer.Elapsed += OnPuffTimer;
			PuffAnimationTimer.AutoReset = true;


			// Resources are not available in the xaml designer
			if ( !DesignerProperties.GetIsInDesignMode(this) )
			{
				// Skipped in the designer, where these embedded and pack resources are not
				// available, so PuffSoundPlayer and the cursors stay null there.
				var thisAssembly = VMUtils.GetExecutingAssembly();
				var resource = thisAssembly.GetManifestResourceStream("AlreDor.Resources.ZapSound.wav");
				System.IO.Stream stream = resource;
				var streamReader = new System.IO.StreamReader(stream);
				PuffSoundPlayer = new SoundPlayer(streamReader.BaseStream);
				PuffSoundPlayer.Load();

				// The cursors are static, so constructing another control reloads them and
				// replaces them for every instance.
				RotateCursor = new Cursor(Application.GetResourceStream(new Uri("pack://application:,,,/AlreDor;component/Resources/Cursors/CMRotateCursor.cur")).Stream, true);
				RotateFistCursor = new Cursor(Application.GetResourceStream(new Uri("pack://application:,,,/AlreDor;component/Resources/Cursors/CMRotateFistCursor.cur")).Stream, true);
			}

			DraggingObject = false;
			IsDraggingObject = false;

			// Enables touch manipulation. LastManipulationTime seeds the throttle that both touch
			// and mouse-move redraws use.
			IsManipulationEnabled = true;
			LastManipulationTime = System.DateTime.Now;
			ManipulationDelta += GraphView_ManipulationDelta;
			ManipulationInertiaStarting += GraphView_InertiaStarting;
			ManipulationStarting += GraphView_ManipulationStarting;
			ManipulationCompleted += GraphView_ManipulationCompleted;


			// Mirrors the displayed frame top to bottom about its centre, which fits the
			// bottom-left origin this class uses for pixel coordinates.
			GLOutput.RenderTransformOrigin = new System.Windows.Point(0.5, 0.5);
			GLOutput.RenderTransform = new ScaleTransform(1, -1);
		}

		/// <summary>
		/// The finalizer releases the backing DIB and memory DC from CreateBackingImage.
		/// </summary>
		~CMGraphView()
		{
			CMWin32.DeleteObject(BitmapHandle);
			CMWin32.DeleteDC(DeviceContext);
		}

		/// <summary>
		/// Makes this view's render context current on the hidden window's device context; Update
		/// calls it before its GL calls.
		/// </summary>
		public void MakeCurrent()
		{
			wgl.MakeCurrent(DeviceContextHandle, RenderContextHandle);
		}

		/// <summary>
		/// Copies the current frame to the screen. After the viewport is reset to the full GLSize,
		/// the ReadPixels call targets the DIB memory at BitmapBits in BGRA byte order, the layout
		/// both fill methods expect. RenderAction then moves it into GLOutput; with a zero width or
		/// height nothing happens.
		/// </summary>
		public void Update()
		{
			if (GLSize.Width > 0 && GLSize.Height > 0)
			{
				MakeCurrent();
				gl.Viewport(0, 0, (int)GLSize.Width, (int)GLSize.Height);
				gl.ReadPixels(0, 0, (int)GLSize.Width, (int)GLSize.Height, gl.GL_BGRA, gl.GL_UNSIGNED_BYTE, BitmapBits);

				RenderAction(BitmapBits);
			}
		}


		/// <summary>
		/// Reprojects the atoms of the active measurement overlay after the view changes, so the
		/// markers follow their atoms. It does nothing while MeasurementOverlay is null or hidden.
		/// </summary>
		public void UpdateMeasurements()
		{
			//
			// Flip the y coords from WPF coords to screen coords
			// then update the size in pixels to screensize
			//
			if (MeasurementOverlay != null && MeasurementOverlay.Visible)
			{
				// Grab a list of the atoms to update
				Dictionary<CMAtom, CMAtomOverlayData> pointsWPFScreen = new Dictionary<CMAtom, CMAtomOverlayData>();


				// Works on a copy without null entries; atoms are removed from this list as they
				// are matched.
				var atoms = MeasurementOverlay.Atoms.Where(a => a != null).ToList();
				if (atoms.Count > 0)
				{
					// Get a copy of the visible structures here because we can't naively loop over them because one or more
					// might be off screen already
					VMMainGraphView VM = ViewModel as VMMainGraphView;
					// Only the main graph view can project atoms, so other view models leave the
					// overlay untouched.
					if (VM == null)
						return;

					foreach (var structure in VM.VisibleStructures)
					{
						// The index advances only when no atom was removed, because a removal
						// shifts the next atom into the same slot. Each atom is therefore placed
						// using the first visible structure that contains it. Atoms in no visible
						// structure get no entry.
						for (var idx = 0; idx < atoms.Count; )
						{
							var atom = atoms[idx];
							if (structure.Atoms.Contains(atom))
							{
								CMAtomOverlayData overlayData = new CMAtomOverlayData();
								var pt = VM.ScreenPointForAtom(atom, structure);
								pt = PixelPointToScreenPoint(pt);
								// Engine points have a bottom-left origin, so subtracting from
								// ActualHeight gives the top-left WPF position. With ActualHeight
								// 600 at 96 DPI, a pixel y of 450 ends at y 150.
								pt.Y = ActualHeight - pt.Y;

								overlayData.Location = pt;
								// Marker size uses the depth-dependent scale, so in perspective
								// views nearer and farther atoms get different sizes.
								overlayData.Scale = PixelLengthToScreenLength(ScreenScaleAtDepth(atom.OrthoCoordinates.Z));
								pointsWPFScreen[atom] = overlayData;
								atoms.Remove(atom);
							}
							else
							{
								++idx;
							}
						}
					}
				}

				// Update the overlay with the data for the atoms
				MeasurementOverlay.UpdateWithPointsForAtoms(pointsWPFScreen, PixelLengthToScreenLength(GraphicsEngine.ActivePlotSpecs.Scale));

				// Lays out and re-renders the adorners now instead of waiting for the next layout
				// pass.
				AdornerLayer.Update();

			}

		}

		/// <summary>
		/// Just adds an atom overlay which will draw a sphere around the atom at the passed point
		/// </summary>
		void AddAtomToOverlay(CMAtom atom, CMStructure structure, CMIBondOverlay overlay)
		{
			// Needs the main view model for GetScreenPointForAtom; other view models are skipped
			// without a message.
			var VM = DataContext as VMMainGraphView;
			if (VM == null)
				return;

			Point ptTwo = GetScreenPointForAtom(atom, structure);

			var orthoZ = atom.OrthoCoordinates.Z;
			var atomScale = ScreenScaleAtDepth(orthoZ);
			// The overlay gets the atom's WPF position and its size at its depth in DIPs. Counting
			// clicks and choosing slots is left to the overlay.
			overlay.AtomClicked(atom, structure, ptTwo, PixelLengthToScreenLength(atomScale));
		}

		/// <summary>
		/// Acts on a press according to the current tool. LastMousePosition keeps the WPF position
		/// and pt2 the same point with the Y axis flipped to a bottom-left origin. pt is the
		/// stereo-adjusted point converted to device pixels. View-model hit tests take pt, and some
		/// also take pt2.
		/// </summary>
		protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
		{
			bool redraw = false;

			base.OnMouseLeftButtonDown(e);

			// Focuses this control in the main window, so keyboard handlers such as Escape, Shift
			// and the arrow keys get input after a click.
			FocusManager.SetFocusedElement(System.Windows.Application.Current.MainWindow, this);

			Point pt;

			var VM = DataContext as VMMainGraphView;
			if (VM == null)
			{
				// The packing explorer handles only Arrow (select) and BondDistance clicks, and
				// never sets the mouse-down state.
				var PEVM = DataContext as VMPackingExplorerGraphView;
				if ( PEVM is not null )
				{
					switch (PEVM.ToolStrip.CurrentTool)
					{
						case CMWindowTool.Arrow:
							{
								Point thePt = e.GetPosition(this);
								// Same conversion as the main path: flip WPF y, adjust for stereo,
								// then convert to device pixels.
								thePt.Y = ActualHeight - thePt.Y;
								Point scrPt = ScreenPointToPixelPoint(AdjustPointForStereo(thePt));
								PEVM.SelectAtomAtPoint(scrPt);
								break;
							}


						case CMWindowTool.BondDistance:
							{
								Point thePt = e.GetPosition(this);
								thePt.Y = ActualHeight - thePt.Y;
								Point scrPt = ScreenPointToPixelPoint(AdjustPointForStereo(thePt));
								PEVM.MeasureDistanceAtPoint(scrPt);
								break;
							}
					}
					return;
				}

				// Any other view model gets the closed-fist rotate cursor while the button is
				// down; mouse-up restores the open-hand cursor.
				Mouse.OverrideCursor = RotateFistCursor;
				return;
			}

			// Nothing is selected or measured until the engine has active plot specs. Returning
			// here also leaves IsMouseDown unchanged.
			if (GraphicsEngine.ActivePlotSpecs == null)
				return;
			// Stays true until mouse-up, mouse-leave or an add/delete-bond click clears it.
			VM.IsMouseDown = true;

			Point pt2 = e.GetPosition(this);
			LastMousePosition = new Point(pt2.X, pt2.Y);
			pt2.Y = ActualHeight - pt2.Y;

			// Example at 144 DPI without stereo, in a 600-DIP-high control: a click at (100, 100)
			// flips to (100, 500) and converts to (150, 750) device pixels.
			pt = ScreenPointToPixelPoint(AdjustPointForStereo(pt2));

			VM.StopEditingAnnotation();

			// A case that sets redraw gets one shared adorner refresh after the switch.
			switch (VM.ToolStrip.CurrentTool)
			{
				case CMWindowTool.Arrow:

					// The below draws line on selection for things that can have lines like bonds or polyhedra
					CMISelection resel = VM.SelectAtPoint(pt, pt2, Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift));

					ViewModel.ScaleBar.IsSelected = false;
					ViewModel.Legend.IsSelected = false;

					// A hit starts an object drag measured from SaveClick. A miss starts a
					// rubber-band rectangle from SelectionRectStart, which OnMouseMove then fills
					// in.
					DraggingObject = resel != null;
					if (!DraggingObject)
					{
						SelectionRectStart = LastMousePosition.Value;
					}
					else
					{
						SaveClick = LastMousePosition.Value;
					}

					break;

				// Rotation itself happens in OnMouseMove; here only the tool strip's cursor is
				// refreshed.
				case CMWindowTool.Rotate:
					VM.ToolStrip.UpdateCursor();
					break;

				// Remembers the primary structure's plot centre at the start of a move.
				case CMWindowTool.Move:
					VM.SavePlotCentre = VM.PrimarySelection.PlotCentre;
					break;

				// Without Shift, the previous selection is cleared before the lasso starts at the
				// press position.
				case CMWindowTool.Lasso:
					if (!Keyboard.IsKeyDown(Key.LeftShift) && !Keyboard.IsKeyDown(Key.RightShift))
						VM.ClearSelection();

					SelectionOverlay.Points.Add(LastMousePositionValue);
					VM.Draw(false);
					break;

				case CMWindowTool.Polygon:
					if (!Keyboard.IsKeyDown(Key.LeftShift) && !Keyboard.IsKeyDown(Key.RightShift))
						VM.ClearSelection();

					// Each click adds the point twice. After the first click the list holds two
					// points, fewer than the three ShouldClosePolygon needs, so a polygon can
					// close only on a later click.
					SelectionOverlay.Points.Add(LastMousePositionValue);
					SelectionOverlay.Points.Add(LastMousePositionValue);

					VM.Draw(false);

					// A click within 8 DIPs of the first vertex closes the polygon. Selection then
					// runs on both the pixel-space outline and the stereo-adjusted WPF outline,
					// and the overlay is reset.
					if (ShouldClosePolygon(LastMousePositionValue))
					{
						var thePoints = SelectionOverlay.Points.Select(p => AdjustPointForStereo(new Point(p.X, p.Y)));
						// Pixel-space vertices: flip y, adjust for stereo, then scale by DPI, the
						// same order used for single clicks.
						var p1 = SelectionOverlay.Points.Select(p => new Point(p.X, ActualHeight - p.Y)).Select(p => ScreenPointToPixelPoint(AdjustPointForStereo(p))).ToArray();
						VM.SelectInPolygon(p1, thePoints.ToArray());
						SelectionOverlay.Clear();
						redraw = true;
						SelectionOverlay.DrawStarterSquare = false;
					}

					break;

				// A pair can be picked in two ways. With no atom chosen yet, clicking a bond sets
				// both ends at once and prints the distance. Otherwise atoms are added one click
				// at a time: the first click sets Atom1 and the second sets Atom2.
				case CMWindowTool.BondDistance:
					{
						CMStructure structure;
						if (BondDistanceOverlay.Clicks == 0)
						{
							// When a bond is hit, the case ends after handling it, so the atom
							// path below does not also run for the same click.
							CMBond targetBond = VM.BondAtPoint(pt, out structure) as CMBond;
							if (targetBond != null)
							{
								VM.SetAtom1(targetBond.Atom1, structure);
								VM.SetAtom2(targetBond.Atom2, structure);

								AddAtomToOverlay(targetBond.Atom1, structure, BondDistanceOverlay);
								AddAtomToOverlay(targetBond.Atom2, structure, BondDistanceOverlay);

								VM.PrintBondDistance(BondDistanceOverlay.AtomOne, BondDistanceOverlay.AtomTwo);

								// Sort out the intra structure bond distance adorner
								if (VM.Structure1 == VM.Structure2 && !AdornerLayer.GetAdorners(this).Contains(BondDistanceActionOverlay))
								{
									// The action overlay is offered only when both atoms belong to
									// the same structure.
									AdornerLayer.Add(BondDistanceActionOverlay);
								}

								redraw = true;
								break;
							}
						}

						// Clicks is read after AddAtomToOverlay, so it already counts this click:
						// 1 means this atom became the first end, 2 the second.
						CMISelection selection = VM.AtomAtPoint(pt, out structure);
						CMAtom targetAtom = selection as CMAtom;
						if (targetAtom != null)
						{
							AddAtomToOverlay(targetAtom, structure, BondDistanceOverlay);
							redraw = true;

							if (BondDistanceOverlay.Clicks == 1)
							{
								VM.SetAtom1(targetAtom, structure);

								// Sort out whether or not we need to show the intra structure adorner for the bond distance
								if (AdornerLayer.GetAdorners(this).Contains(BondDistanceActionOverlay))
								{
									AdornerLayer.Remove(BondDistanceActionOverlay);
								}
							}
							else if (BondDistanceOverlay.Clicks == 2)
							{
								VM.SetAtom2(targetAtom, structure);
								VM.PrintBondDistance(BondDistanceOverlay.AtomOne, BondDistanceOverlay.AtomTwo);

								// Sort out whether or not we need to show the intra structure adorner for the bond distance
								if (VM.Structure1 == VM.Structure2 && !AdornerLayer.GetAdorners(this).Contains(BondDistanceActionOverlay))
								{
									AdornerLayer.Add(BondDistanceActionOverlay);
								}
							}
						}
						else
						{
							// Clicking empty space before any atom, or after a finished pair,
							// clears the measurement and its action overlay. A miss with one atom
							// chosen keeps that atom.
							if (BondDistanceOverlay.Clicks == 2 || BondDistanceOverlay.Clicks == 0)
							{
								BondDistanceOverlay.Clear();
								// Clear the taping of several bond distances
								if (AdornerLayer.GetAdorners(this).Contains(BondDistanceActionOverlay))
								{
									AdornerLayer.Remove(BondDistanceActionOverlay);
								}
							}
						}

						redraw = true;
						break;

					}

				// Three clicks collect the outer, centre and outer atoms, and the angle prints
				// once a third atom exists. ShowAtoms tells a clicked measurement from a hover
				// highlight made by HighlightAngle, which sets it false.
				case CMWindowTool.BondAngle:
					{
						CMStructure structure;
						CMAtom targetAtom = VM.AtomAtPoint(pt, out structure) as CMAtom;

						// If we are finished
						if (BondAngleOverlay.NumberOfClicks == 3 && BondAngleOverlay.ShowAtoms)
						{
							// A click after a finished three-atom measurement only clears it; the
							// next click starts a new one.
							BondAngleOverlay.Clear();
							redraw = true;
						}
						else
						{
							if (targetAtom != null)
							{
								AddAtomToOverlay(targetAtom, structure, BondAngleOverlay);

								BondAngleOverlay.ShowAtoms = true;
								redraw = true;
								if (BondAngleOverlay.AtomThree != null)
								{
									VM.PrintBondAngle(BondAngleOverlay.AtomOne, BondAngleOverlay.AtomTwo, BondAngleOverlay.AtomThree, BondAngleOverlay.Angle);
								}
							}
							else
							{
								// A miss clears only a complete set of three and leaves a partial
								// measurement in place.
								if (BondAngleOverlay.NumberOfClicks == 3)
								{
									BondAngleOverlay.Clear();
									redraw = true;
								}
							}
						}

						break;
					}

				// Four clicks collect the torsion atoms. Each atom's structure goes into the slot
				// that matches the click count, and the angle prints on the fourth click. A fifth
				// click only clears.
				case CMWindowTool.TorsionAngle:
					{
						CMStructure structure;
						CMAtom targetAtom = VM.AtomAtPoint(pt, out structure) as CMAtom;

						// If we are finished
						if (TorsionAngleOverlay.NumberOfClicks == 4)
						{
							TorsionAngleOverlay.Clear();
							redraw = true;
						}
						else
						{
							if (targetAtom != null)
							{
								AddAtomToOverlay(targetAtom, structure, TorsionAngleOverlay);

								redraw = true;
								// NumberOfClicks already includes this click, so it picks the slot
								// for this atom's structure.
								if (TorsionAngleOverlay.NumberOfClicks == 1)
									VM.Structure1 = structure;
								else if (TorsionAngleOverlay.NumberOfClicks == 2)
									VM.Structure2 = structure;
								else if (TorsionAngleOverlay.NumberOfClicks == 3)
									VM.Structure3 = structure;
								else if (TorsionAngleOverlay.NumberOfClicks == 4)
								{
									VM.Structure4 = structure;
									VM.PrintTorsionAngle(TorsionAngleOverlay.AtomOne, TorsionAngleOverlay.AtomTwo, TorsionAngleOverlay.AtomThree,
										TorsionAngleOverlay.AtomFour, TorsionAngleOverlay.TorsionAngle);
								}
							}
						}

						break;
					}


				// Screen tools measure in the flat WPF plane. The overlay gets the stereo-adjusted
				// WPF point, the plot scale converted to DIPs, and the Shift state. Two clicks
				// complete a distance.
				case CMWindowTool.ScreenDistance:
					{
						// Update the visuals
						ScreenDistanceOverlay.Click(AdjustPointForStereo(LastMousePositionValue), PixelLengthToScreenLength(GraphicsEngine.ActivePlotSpecs.Scale),
							Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift));

						redraw = true;

						// Update the info
						if (ScreenDistanceOverlay.NumberOfClicks == 2)
						{
							VM.PrintScreenDistance(ScreenDistanceOverlay.Length);
						}

						break;
					}

				// Three clicks complete a screen angle.
				case CMWindowTool.ScreenAngle:
					{
						if (GraphicsEngine.ActivePlotSpecs == null)
							return;

						ScreenAngleOverlay.Click(AdjustPointForStereo(LastMousePositionValue), PixelLengthToScreenLength(GraphicsEngine.ActivePlotSpecs.Scale),
							Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift));
						redraw = true;

						// Update the info
						if (ScreenAngleOverlay.NumberOfClicks == 3)
						{
							VM.PrintScreenAngle(ScreenAngleOverlay.Angle);
						}

						break;
					}

				// If ObjectAtPoint returns something other than an atom, nothing happens and
				// IsMouseDown stays set.
				case CMWindowTool.AddDeleteBond:
					CMStructure structure2;
					CMAtom atomClicked = VM.ObjectAtPoint(pt, pt2, out structure2) as CMAtom;


					// Returns -1 for deleting bond, 1 for adding bonds, 0 for nothing
					if (atomClicked != null)
					{
						// The overlay decides from its own click state whether this click
						// completes an add or a delete.
						Point screenPt = GetScreenPointForAtom(atomClicked, structure2);

						var atomScale = ScreenScaleAtDepth(atomClicked.OrthoCoordinates.Z);
						int add = AddDeleteBondOverlay.AtomClicked(atomClicked, structure2, screenPt, PixelLengthToScreenLength(atomScale));

						// A positive result creates a bond between the two overlay atoms through
						// the view model, which needs Atom1 and Atom2 set first.
						if (add > 0)
						{
							VM.SetAtom1(AddDeleteBondOverlay.AtomOne, structure2);
							VM.SetAtom2(AddDeleteBondOverlay.AtomTwo, structure2);

							VM.GenerateBond();
						}
						else if (add < 0)
						{
							// Remove the bond and draw the "Puff" animation
							structure2.DeleteBond(AddDeleteBondOverlay.AtomOne, AddDeleteBondOverlay.AtomTwo);

							// The puff appears at the midpoint of the removed bond: the two pixel
							// positions are averaged, converted to DIPs and flipped. For ends at
							// (100, 100) and (300, 200), the midpoint is (200, 150) before
							// conversion.
							Point one = VM.ScreenPointForAtom(AddDeleteBondOverlay.AtomOne, AddDeleteBondOverlay.AtomOneStructure);
							Point two = VM.ScreenPointForAtom(AddDeleteBondOverlay.AtomTwo, AddDeleteBondOverlay.AtomOneStructure);
							Point three = Point.Add(one, 0.5 * Point.Subtract(two, one));
							three = PixelPointToScreenPoint(three);
							three.Y = ActualHeight - three.Y;
							PuffOverlay.SetLocation(three);

							// Starts the five-frame puff animation driven by OnPuffTimer, together
							// with the zap sound.
							PuffAnimationTimer.Start();
							PuffSoundPlayer.Play();
						}

						// Clears the mouse-down state at once and redraws the scene to show the
						// changed bonds.
						VM.IsMouseDown = false;
						VM.Draw(false);

						redraw = true;
					}

					break;
			}

			// Any case that changed an overlay set redraw, so the adorner layer repaints once
			// after all updates.
			if ( redraw )
			{
				AdornerLayer.Update();
			}

		}

		/// <summary>
		/// Finishes the gesture started on press. Other view models only get their cursor restored,
		/// and the packing explorer not even that. pt keeps the WPF position, pt2 the flipped one
		/// and pt1 the pixel point.
		/// </summary>
		protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
		{

			base.OnMouseLeftButtonUp(e);

			var VM = DataContext as VMMainGraphView;
			if (VM == null)
			{
				if (!(DataContext is VMPackingExplorerGraphView))
				{
					Mouse.OverrideCursor = RotateCursor;
				}
				return;
			}

			// Cleared before the tool switch, so every tool sees the button as released.
			VM.IsMouseDown = false;

			// Flip the y coords from WPF coords to screen coords
			// So we have a left handed coordinate system
			Point pt2 = e.GetPosition(this);
			Point pt = new Point(pt2.X, pt2.Y);
			pt2.Y = ActualHeight - pt2.Y;

			Point pt1 = ScreenPointToPixelPoint(AdjustPointForStereo(pt2));

			switch (VM.ToolStrip.CurrentTool)
			{
				// Three outcomes: a rubber-band rectangle is resolved, a click on an already
				// selected text annotation starts editing it, or a finished drag triggers a
				// redraw.
				case CMWindowTool.Arrow:
					// OnMouseMove writes four corners for a rubber band, so three or more points
					// with no grabbed object mean a rectangle was drawn. A plain click leaves
					// fewer points.
					if (!DraggingObject && SelectionOverlay.Points != null && SelectionOverlay.Points.Count >= 3)
					{
						// These two corners are flipped and stereo-adjusted to build the
						// pixel-space rectangle; the next two keep WPF y for the on-screen
						// rectangle. Both go to SelectInRectangle with the Shift state.
						Point pt3 = AdjustPointForStereo(new Point(SelectionRectStart.X, ActualHeight - SelectionRectStart.Y));
						Point pt4 = AdjustPointForStereo(new Point(pt.X, ActualHeight - pt.Y));

						Point pt1_actual = AdjustPointForStereo(new Point(SelectionRectStart.X, SelectionRectStart.Y));
						Point pt2_actual = AdjustPointForStereo(new Point(pt.X, pt.Y));

						VM.SelectInRectangle(new Rect(ScreenPointToPixelPoint(pt3), ScreenPointToPixelPoint(pt4)),
							new Rect(pt1_actual, pt2_actual), Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift));
						SelectionOverlay.Clear();
						AdornerLayer.Update();
						VM.Draw(false);
					}
					else if (!IsDraggingObject)
					{
						// A click without a drag matters only when it hits something already
						// selected, since the selection itself happened on press.
						CMStructure structure;
						CMISelection selection = VM.ObjectAtPoint(pt1, pt2, out structure);
						if (selection != null)
						{
							if (selection.Selected)
							{
								CMAnnotationText annotation = selection as CMAnnotationText;
								if (annotation != null)
								{
									// If we mouse down on an annotation right before this happens we don't want to 
									// start editing it in that case, or if the shift key is down because that would mean we are adding to the 
									// selection
									if (!VM.AnnotationSelectedOnMouseDown && (!Keyboard.IsKeyDown(Key.LeftShift) && !Keyboard.IsKeyDown(Key.RightShift)))
									{
										// Edit mode is recorded on both the view model and the
										// annotation before the annotations are redrawn.
										VM.AnnotationTextEditing = annotation;
										annotation.IsEditing = true;
										VM.DrawAnnotations();
									}
								}
							}
						}
					}
					else if (IsDraggingObject)
					{
						// After a drag the whole scene is redrawn once, since OnMouseMove redraws
						// at most once per DrawTime.
						VM.Draw(false);
					}
					// Reset on every Arrow release, whichever branch ran.
					IsDraggingObject = false;
					break;

				case CMWindowTool.Magnifier:
					// Offset from the click to the control's centre, in WPF units. In an 800 x 600
					// control a click at (500, 200) gives (-100, 100). The Shift state goes to
					// Magnify with it.
					Point mag = new Point(ActualWidth / 2.0 - pt.X, ActualHeight / 2.0 - pt.Y);
					VM.Magnify(mag, Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift));
					break;

				// Closes the traced outline on release, using the same two outline forms as the
				// polygon tool.
				case CMWindowTool.Lasso:
					{
						var thePoints = SelectionOverlay.Points.Select(p => AdjustPointForStereo(new Point(p.X, p.Y)));
						var p1 = SelectionOverlay.Points.Select(p => new Point(p.X, ActualHeight - p.Y)).Select(p => ScreenPointToPixelPoint(AdjustPointForStereo(p))).ToArray();
						// With fewer than two points nothing is selected and the outline is left
						// as it is.
						if (p1.Length < 2)
							return;

						VM.SelectInPolygon(p1, thePoints.ToArray());
						SelectionOverlay.Clear();
						AdornerLayer.Update();
						break;
					}

				case CMWindowTool.Zapper:
					{
						Point zapPt;
						// When the view model reports a zap it also returns the pixel location.
						// That location is converted to DIPs and flipped for the puff overlay
						// before the animation and sound start.
						if (VM.MouseUpWithZapperTool(pt1, out zapPt))
						{
							// Change the point from pixels to WPF coords with a screen left handed coord system
							zapPt = PixelPointToScreenPoint(zapPt);
							PuffOverlay.SetLocation(new Point(zapPt.X, ActualHeight - zapPt.Y));
							AdornerLayer.Update();

							PuffAnimationTimer.Start();
							PuffSoundPlayer.Play();
							AtomOverlay.Clear();
						}

						break;
					}

				// The add-atom tool acts on release, using the pixel point.
				case CMWindowTool.AddAtom:
					VM.MouseDownWithAddAtomTool(pt1);
					break;

				case CMWindowTool.Rotate:
					VM.ToolStrip.UpdateCursor();
					break;


				case CMWindowTool.RotateSelection:
					break;


				case CMWindowTool.Move:
					break;


				case CMWindowTool.Polygon:
					break;



			}
		}

		/// <summary>
		/// Drags with the left button pressed: Rotate and RotateSelection turn the view (a drag
		/// across the whole control is a full turn, as a touch drag), Move moves the structures or
		/// the selection by the pointer's travel, Arrow drags the object clicked or spans the
		/// rubber-band rectangle from where the press began, and Lasso traces its outline. With no
		/// button pressed the add-atom tool follows the pointer.
		/// </summary>
		protected override void OnMouseMove(MouseEventArgs e)
		{
			base.OnMouseMove(e);

			VMMainGraphView VM = ViewModel as VMMainGraphView;
			// Without the main view model, a tool strip and active plot specs the move is ignored,
			// and LastMousePosition is not updated either.
			if (VM == null || VM.ToolStrip == null || GraphicsEngine?.ActivePlotSpecs == null)
				return;

			Point pt = e.GetPosition(this);

			// With no button pressed, or no recorded press position, the move gives only hover
			// feedback: the add-atom tool gets the y-flipped WPF point. LastMousePosition is not
			// updated on this path.
			if (e.LeftButton != MouseButtonState.Pressed || !LastMousePosition.HasValue)
			{
				if (VM.ToolStrip.CurrentTool == CMWindowTool.AddAtom)
					VM.MouseMovedWithAddAtomTool(new Point(pt.X, ActualHeight - pt.Y));
				return;
			}

			// Motion since the last handled move, in WPF units. A zero delta skips all work,
			// including the redraw throttle.
			Vector delta = Point.Subtract(pt, LastMousePosition.Value);
			if (delta.Length == 0)
				return;

			switch (VM.ToolStrip.CurrentTool)
			{
				case CMWindowTool.Rotate:
				case CMWindowTool.RotateSelection:
					// Vertical motion turns the view about one axis and horizontal motion about
					// the other. With ActualWidth 800, a 20-DIP vertical drag gives 20 / 800 * 360
					// = 9 degrees.
					VM.Rotate(delta.Y / ActualWidth * 360.0, delta.X / ActualHeight * 360.0, 0, false);
					break;

				// WPF y grows downward, so it is negated to match the engine's upward y.
				case CMWindowTool.Move:
					VM.Move(new Vector(delta.X, -delta.Y));
					break;

				case CMWindowTool.Arrow:
					if (DraggingObject)
					{
						// Marks that the grab became a real drag, which mouse-up uses to skip
						// annotation editing.
						IsDraggingObject = true;
						VM.MoveSelection(new Vector(delta.X, -delta.Y), delta);
						// Total travel from the press, divided by the plot scale so the distance
						// is reported in plot units rather than pixels; y is negated as for Move.
						Vector dragged = Point.Subtract(pt, SaveClick);
						double scale = GraphicsEngine.ActivePlotSpecs.Scale;
						VM.ShowDraggingDistance(dragged.X / scale, -dragged.Y / scale);
					}
					else
					{
						// The rectangle is rebuilt each move as four corners starting at the press
						// point, which is the point count mouse-up checks for.
						SelectionOverlay.Points.Clear();
						SelectionOverlay.Points.Add(SelectionRectStart);
						SelectionOverlay.Points.Add(new Point(pt.X, SelectionRectStart.Y));
						SelectionOverlay.Points.Add(pt);
						SelectionOverlay.Points.Add(new Point(SelectionRectStart.X, pt.Y));
						SelectionOverlay.DrawStarterSquare = false;
						// Reports the rectangle size in plot units: the DIP extents divided by the
						// plot scale converted to DIPs. At 96 DPI with a scale of 50, a 200 x 100
						// DIP box reports 4 x 2.
						double scale = PixelLengthToScreenLength(GraphicsEngine.ActivePlotSpecs.Scale);
						VM.ShowRectangleSelectionSize(Math.Abs(pt.X - SelectionRectStart.X) / scale, Math.Abs(pt.Y - SelectionRectStart.Y) / scale);
						AdornerLayer?.Update();
					}
					break;

				// Lasso points are added one per move event, with no thinning.
				case CMWindowTool.Lasso:
					SelectionOverlay.Points.Add(pt);
					SelectionOverlay.DrawStarterSquare = false;
					AdornerLayer?.Update();
					break;

				default:
					break;
			}

			// Updated only after a handled drag, so each delta is measured from the previous drag
			// position.
			LastMousePosition = pt;

			// As for touch gestures, redraws come at most once per DrawTime milliseconds.
			if (VM.ToolStrip.CurrentTool != CMWindowTool.Lasso && System.DateTime.Now.Subtract(LastManipulationTime).TotalMilliseconds >= VM.DrawTime)
			{
				// Lasso drawing never triggers a scene redraw. Other tools redraw once at least
				// DrawTime milliseconds have passed since the last redraw.
				VM.Draw(false);
				LastManipulationTime = System.DateTime.Now;
			}
		}

		protected override void OnMouseDown(MouseButtonEventArgs e)
		{
			// Only the middle button's state is tracked.
			if (e.ChangedButton == MouseButton.Middle)
			{
				MouseMiddleButtonDown = (e.MiddleButton == MouseButtonState.Pressed);
			}
		}

		protected override void OnMouseUp(MouseButtonEventArgs e)
		{
			if (e.ChangedButton == MouseButton.Middle)
			{
				MouseMiddleButtonDown = (e.MiddleButton == MouseButtonState.Pressed);
			}
		}


		protected override void OnMouseLeave(MouseEventArgs e)
		{
			base.OnMouseLeave(e);

			bool redraw = false;

			// If the BondDistanceActionOverlay is under the mouse you don't remove the atom etc
			if (BondDistanceActionOverlay != null)
			{
				// Moving onto the bond distance action overlay also raises this event, and in that
				// case the highlights are kept. If that overlay does not exist yet, nothing is
				// cleared either.
				if (!BondDistanceActionOverlay.IsMouseOver)
					redraw = true;
			}

			if (redraw)
			{
				// The add-atom tool keeps its atom highlight after the pointer leaves.
				if (ViewModel.ToolStrip.CurrentTool != CMWindowTool.AddAtom)
					AtomOverlay.Clear();

				Mouse.OverrideCursor = null;
				if (ViewModel.ToolStrip.CurrentTool != CMWindowTool.AddAtom)
					ClearAtomOverlay();

				AdornerLayer.Update();
			}

			// With no stored position, OnMouseMove treats moves as hover until a new press records
			// one.
			LastMousePosition = null;

			ViewModel.IsMouseDown = false;

			// Views other than the main and packing explorer ones set the rotate cursors
			// themselves, so the override is removed when the pointer leaves.
			if (!(ViewModel is VMMainGraphView) && !(ViewModel is VMPackingExplorerGraphView))
			{
				Mouse.OverrideCursor = null;
			}
		}

		protected override void OnMouseWheel(MouseWheelEventArgs e)
		{
			base.OnMouseWheel(e);
			// Each wheel unit changes the scale by 0.1 percent: a delta of 120 gives 1.12 and -120
			// gives 0.88. A delta of -1000 or less would give a zero or negative factor and is
			// ignored.
			var scale = (1 + 0.001f * e.Delta);
			if (scale > 0)
			{
				ViewModel.Scale(scale, true);
				AtomOverlay.Clear();
				AdornerLayer.Update();
			}
		}

		protected override void OnMouseEnter(MouseEventArgs e)
		{
			base.OnMouseEnter(e);

			// Matches the mouse-down flag to the real button state, so a press that began outside
			// the control counts.
			ViewModel.IsMouseDown = Mouse.LeftButton == MouseButtonState.Pressed;

			// While an annotation is being edited, the cursor is left alone.
			if (ViewModel.IsEditingAnnotation())
				return;

			// Matches OnMouseLeftButtonDown/Up: closed fist while the button is held, open hand
			// otherwise.
			if (!(ViewModel is VMMainGraphView) && !(ViewModel is VMPackingExplorerGraphView))
			{
				Mouse.OverrideCursor = Mouse.LeftButton == MouseButtonState.Pressed ? RotateFistCursor : RotateCursor;
			}
		}


		protected override void OnKeyDown(KeyEventArgs e)
		{
			var vmPlot = DataContext as VMMainGraphView;
			if ( vmPlot != null )
			{
				// Escape cancels one thing at a time, in this order: a running animation, then
				// auto-rotation, then the measurement tools' overlays. It never reaches the base
				// handler.
				if (e.Key == Key.Escape)
				{
					// Clear any animation
					if (vmPlot.IsAnimating)
					{
						vmPlot.StopAnimation();
					}
					// Clear any auto rotation
					else if (vmPlot.IsAutoRotating)
					{
						vmPlot.StopAutoRotation();
					}
					// Clear any selection
					else if (vmPlot.ToolStrip.CurrentTool == CMWindowTool.BondAngle ||
						vmPlot.ToolStrip.CurrentTool == CMWindowTool.BondDistance ||
						vmPlot.ToolStrip.CurrentTool == CMWindowTool.TorsionAngle)
					{
						ClearScreenTools();
					}
					return;
				}

				// Shift is handled on both press and release, so tools can react to it being held.
				if (e.Key == Key.LeftShift || e.Key == Key.RightShift)
				{
					ProcessShiftKey(e);
					return;
				}

				// Arrow keys without Ctrl nudge the view by 1 unit, or 10 with Shift. Ctrl
				// combinations go to the base handler.
				if ((e.Key == Key.Left || e.Key == Key.Right || e.Key == Key.Up || e.Key == Key.Down) &&
					(!Keyboard.IsKeyDown(Key.LeftCtrl) && !Keyboard.IsKeyDown(Key.RightCtrl)))
				{
					double inc = 1;
					if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
						inc *= 10;

					switch (e.Key)
					{
						case Key.Left: vmPlot.Move(new Vector(-inc, 0)); break;
						case Key.Right: vmPlot.Move(new Vector(inc, 0)); break;
						// Down uses a negative y because the move vector uses the engine's upward
						// y.
						case Key.Down: vmPlot.Move(new Vector(0, -inc)); break;
						case Key.Up: vmPlot.Move(new Vector(0, inc)); break;
					}
					// Marked handled so the key does not travel further.
					e.Handled = true;
					return;
				}

			}
			base.OnKeyDown(e);
		}

		protected override void OnKeyUp(KeyEventArgs e)
		{
			if (e.Key == Key.LeftShift || e.Key == Key.RightShift)
			{
				ProcessShiftKey(e);
			}
			else
			{
				base.OnKeyUp(e);
			}
		}

		/// <summary>
		/// Reacts to Shift going down or up, for three tools. The magnifier refreshes its cursor.
		/// Bond distance switches its action and re-shows the action overlay when the view model
		/// reports a change. Add-atom rebuilds its overlays to show or hide the Shift preview.
		/// </summary>
		void ProcessShiftKey(KeyEventArgs e)
		{
			if (DataContext is VMMainGraphView vm)
			{
				if (vm.ToolStrip.CurrentTool == CMWindowTool.Magnifier)
				{
					vm.ToolStrip.UpdateCursor();
				}
				else if (vm.ToolStrip.CurrentTool == CMWindowTool.BondDistance)
				{
					if (vm.ChangeBondDistanceAction())
					{
						UpdateBondDistanceAction();
					}
					e.Handled = true;
				}
				else if (vm.ToolStrip.CurrentTool == CMWindowTool.AddAtom)
				{
					UpdateOverlays();
					e.Handled = true;
				}
			}
		}

		void UpdateBondDistanceAction()
		{
			// Only an overlay already on display is cycled: it is removed now and added again
			// about 100 ms later.
			if (AdornerLayer.GetAdorners(this).Contains(BondDistanceActionOverlay))
			{
				AdornerLayer.Remove(BondDistanceActionOverlay);

				// The continuation may run off the UI thread, so adding the adorner goes back to
				// the UI thread through the dispatcher.
				Task.Delay(100).ContinueWith((_) =>
				{
					Dispatcher.Invoke(() =>
						{
							AdornerLayer.Add(BondDistanceActionOverlay);
						});
				});
			}
		}

		/// <summary>
		/// Rebuilds the annotation adorners from the given list. Line adorners are always
		/// recreated. Text adorners are kept and refreshed while their annotation is still in the
		/// list, and removed otherwise. Stacking follows list order, set through the non-public
		/// SetAdornerZOrder method of AdornerLayer, found by reflection.
		/// </summary>
		public void DrawAnnotations(IEnumerable<CMAnnotation> annotations)
		{
			if (AdornerLayer == null) return;

			// This array is taken before any change, and the later lookups of existing text
			// adorners search this snapshot.
			var adorners = AdornerLayer.GetAdorners(this);
			if (adorners == null) return;

			// Used to set the z order of the annotation adorners
			MethodInfo SetAdornerZOrder = AdornerLayer.GetType().GetMethod("SetAdornerZOrder", BindingFlags.NonPublic | BindingFlags.Instance);


			//
			// Remove the old line adorners
			//
			foreach ( var adorner in adorners.Where(a => (a is CMAnnotationLineOverlay) ))
			{
				// Line adorners are never reused: every call removes them all and creates new ones
				// below.
				AdornerLayer.Remove(adorner);
			}


			var textAnnotations = annotations.Where(a => a is CMAnnotationText);
			// Text adorners whose annotation is not in the new list are dropped; annotations are
			// compared by reference.
			var toRemove = adorners.Where(a => a is CMAnnotationEditableTextOverlay).Cast<CMAnnotationEditableTextOverlay>().Where(a => !textAnnotations.Any(t => t == a.AnnotationText));
			foreach (var adorner in toRemove)
			{
				AdornerLayer.Remove(adorner);
			}

			// Draw the annotation lines here
			// Now insert all of the new ones
			int zOrder = 0;
			// Each annotation in turn passes the next lower value to SetAdornerZOrder: 0 for the
			// first, then -1, -2 and so on.
			foreach (var annotation in annotations)
			{
				if (annotation is CMAnnotationLine)
				{
					CMAnnotationLineOverlay adorner = new CMAnnotationLineOverlay(this) 
					{
						AnnotationLine = annotation as CMAnnotationLine
					};
					AdornerLayer.Add(adorner);
					SetAdornerZOrder.Invoke(AdornerLayer, new object[] { adorner, zOrder-- });
				}
				else if (annotation is CMAnnotationText)
				{
					CMAnnotationText textAnnotation = annotation as CMAnnotationText;
					CMAnnotationEditableTextOverlay textAnnotationAdorner = (adorners.Where(a => a is CMAnnotationEditableTextOverlay).
						FirstOrDefault(a => (a as CMAnnotationEditableTextOverlay).AnnotationText == textAnnotation) as CMAnnotationEditableTextOverlay);

					CMAnnotationEditableTextOverlay adorner;
					// A text annotation with no View, or with no existing adorner, gets a new
					// adorner; otherwise the existing one is updated and invalidated.
					if (textAnnotation.View == null || textAnnotationAdorner == null)
					{
						adorner = new CMAnnotationEditableTextOverlay(this, annotation as CMAnnotationText);
						adorner.Update();
						AdornerLayer.Add(adorner);
						textAnnotationAdorner = adorner;
					}
					else
					{
						// Then we only needed to update visuals
						if (textAnnotationAdorner != null)
						{
							// Dispatcher.Invoke runs the invalidation synchronously, and runs it
							// directly when already on the UI thread.
							textAnnotationAdorner.Update();
							Dispatcher.Invoke(() => textAnnotationAdorner.InvalidateVisual());
						}
					}

					// Applies the z value whether the text adorner is new or reused.
					SetAdornerZOrder.Invoke(AdornerLayer, new object[] { textAnnotationAdorner, zOrder-- });
				}
			}
		}




        /// <summary>
        /// Renders the annotation adorners and the legend into a transparent bitmap, scaling each
        /// by scale. The bitmap is large enough for the image plus the control's offset within its
        /// window. outputRegion tells the caller where the GL image goes in the result: at that
        /// offset, at the image's own size. Without an adorner layer it returns null with an empty
        /// region.
        /// </summary>
        public Bitmap DrawOverlaysForExport(Bitmap image, out Rectangle outputRegion, double scale)
        {
			if (AdornerLayer == null)
			{
				outputRegion = new Rectangle(0, 0, 0, 0);
				return null;
			}

			var adorners = AdornerLayer.GetAdorners(this);
			if (adorners == null)
			{
				outputRegion = new Rectangle(0, 0, 0, 0);
				return null;
			}

			// This gives us the position of the GL control
			// we need to overlap the two
			var window = Window.GetWindow(this);
			// Position of the control's top-left corner in window coordinates; the bitmap grows by
			// this offset on each axis. For an 800 x 600 image at offset (10, 40), the bitmap is
			// 810 x 640.
			var pos = TranslatePoint(new Point(0, 0), window);

			// Create an image big enough to hold both the GL control image passed
			// and the adorners which are not part of the GL control
			var rtb = new RenderTargetBitmap(
			  image.Width + (int)Math.Round(pos.X),
			  image.Height + (int)Math.Round(pos.Y),
			  96,
			  96,
			  PixelFormats.Pbgra32);


			// Use all the annotation adorners
			var overlays = adorners.Where(a => (a is CMAnnotationOverlay )).Cast<CMAnnotationOverlay>();
			// Each overlay gets the export scale, is laid out and rendered, then gets its previous
			// transform back and is laid out again, because it stays on screen.
			foreach (var overlay in overlays)
			{
				// Have to apply the scale factor to each adorner individually
				var transform = overlay.LayoutTransform;
				overlay.LayoutTransform = new ScaleTransform(scale, scale);
				overlay.UpdateLayout();
				rtb.Render(overlay);

                // Now need to restore the scalings of each overlay as we are still using them
                overlay.LayoutTransform = transform;
				overlay.UpdateLayout();
			}


			{
				// The legend is rendered the same way after the annotations, and it must exist at
				// this point.
				var transform = LegendOverlay.LayoutTransform;
				LegendOverlay.LayoutTransform = new ScaleTransform(scale, scale);
				LegendOverlay.UpdateLayout();
				rtb.Render(LegendOverlay);

				// Now need to restore the scalings of each overlay as we are still using them
				LegendOverlay.LayoutTransform = transform;
				LegendOverlay.UpdateLayout();
			}

			// Now convert to a bitmap and fit the original image inside it
			var newbmp = new Bitmap(rtb.PixelWidth, rtb.PixelHeight, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
			// Copies the rendered pixels row by row into a 32-bit System.Drawing bitmap through
			// LockBits, using the bitmap's stride on both sides.
			var bmpData = newbmp.LockBits(new System.Drawing.Rectangle(0, 0, newbmp.Width, newbmp.Height),
				System.Drawing.Imaging.ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);

			var pixels = new byte[bmpData.Stride * bmpData.Height];
			rtb.CopyPixels(pixels, bmpData.Stride, 0);
			System.Runtime.InteropServices.Marshal.Copy(pixels, 0, bmpData.Scan0, bmpData.Stride * bmpData.Height);
			newbmp.UnlockBits(bmpData);

			// We want an output region to help us stitch together the GL portion
			// in the calling module
			outputRegion = new Rectangle((int)pos.X, (int)pos.Y, image.Width, image.Height);

			return newbmp;
		}




		/// <summary>
		/// Removes every annotation adorner, lines and text alike; other overlays stay.
		/// </summary>
		public void ClearAnnotations()
		{
			if (AdornerLayer == null) return;

			var adorners = AdornerLayer.GetAdorners(this);
			if (adorners == null) return;

			// Remove the annotation adorners
			IEnumerable<Adorner> newadorners = adorners.Where(a => a is CMAnnotationOverlay );

			foreach (var adorner in newadorners)
			{
				AdornerLayer.Remove(adorner);
			}
		}





		/// <summary>
		/// Resets every measurement and highlight overlay, removes the bond distance action
		/// overlay, then repaints. Escape calls it, and so does every change of the current tool.
		/// </summary>
		public void ClearScreenTools()
		{
			AddDeleteBondOverlay.Clear();
			AtomOverlay.Clear();
			BondAngleOverlay.Clear();
			BondDistanceOverlay.Clear();
			BondOverlay.Clear();
			PolyhedronOverlay.Clear();
			ScreenAngleOverlay.Clear();
			ScreenDistanceOverlay.Clear();
			SelectionOverlay.Clear();
			TorsionAngleOverlay.Clear();
			AtomVectorOverlay.Clear();

			// Remove the bond distance adorner as we can't guarantee there is anything selected
			if (AdornerLayer.GetAdorners(this).Contains(BondDistanceActionOverlay))
			{
				AdornerLayer.Remove(BondDistanceActionOverlay);
			}

			AdornerLayer.Update();
		}

		/// <summary>
		/// Clears the hover highlights (the atom with its bond arrows, the bond, the polyhedron and
		/// the vector) but leaves measurements in place.
		/// </summary>
		public void ClearHighlights()
		{
			ClearAtomOverlay();
			BondOverlay.Clear();
			PolyhedronOverlay.Clear();
			AtomVectorOverlay.Clear();

			AdornerLayer.Update();
		}

		public void ClearPolyHighlight()
		{
			PolyhedronOverlay.Clear();

			AdornerLayer.Update();
		}

		/// <summary>
		/// The bond arrows are separate adorners in the layer, so each is removed before the
		/// overlay forgets them.
		/// </summary>
		void ClearAtomOverlay()
		{
			foreach (var bond in AtomOverlay.Bonds)
			{
				AdornerLayer.Remove(bond);
			}
			AtomOverlay.Clear();
		}

		/// <summary>
		/// Says whether hovering should highlight atoms for a tool. It is false once a torsion has
		/// four atoms or a clicked bond angle has three. For bond distance it is true only before
		/// the first atom or after a complete pair.
		/// </summary>
		bool ToolNeedsAtomHighlight(CMWindowTool tool)
		{
			switch (tool)
			{
				case CMWindowTool.Arrow:
				case CMWindowTool.Zapper:
				case CMWindowTool.AddDeleteBond:
					return true;
				case CMWindowTool.TorsionAngle:
					if (TorsionAngleOverlay.NumberOfClicks == 4)
						return false;
					return true;
				case CMWindowTool.BondAngle:
					if (BondAngleOverlay.NumberOfClicks == 3 && BondAngleOverlay.ShowAtoms)
						return false;
					return true;
				case CMWindowTool.BondDistance:
					if (BondDistanceOverlay.Clicks == 2 || BondDistanceOverlay.Clicks == 0)
						return true;
					return false;
				case CMWindowTool.AddAtom:
					return true;
				default:
					return false;
			}
		}

		/// <summary>
		/// Recomputes the hover highlights at LastMousePosition. It hit-tests in pixel space,
		/// clears the old highlights, then fills the overlay that matches the object type and tool.
		/// With the add-atom tool it instead draws Atom1 and, while Shift is held, a preview up to
		/// the pointer. Finally the stereo flag is copied onto each highlight overlay.
		/// </summary>
		void UpdateOverlays()
		{
			var adorners = AdornerLayer.GetAdorners(this);
			VMMainGraphView VM = DataContext as VMMainGraphView;
			if (VM == null)
				return;

			CMStructure structure = null;
			CMWindowTool tool = VM.ToolStrip.CurrentTool;
			// Uses the last recorded position; once the pointer has left, that is the point (0, 0)
			// before flipping.
			Point pt = LastMousePositionValue;
			pt.Y = ActualHeight - pt.Y;
			Point scrPt = ScreenPointToPixelPoint(AdjustPointForStereo(pt));
			// pt is the flipped WPF point and scrPt the stereo-adjusted pixel point, as in the
			// mouse handlers.
			CMISelection selectable = VM.ObjectAtPoint(scrPt, pt, out structure);

			ClearHighlights();

			if (selectable != null && tool != CMWindowTool.AddAtom)
			{
				// Normal selection
				CMAtom atom = selectable as CMAtom;
				// In polyhedral models, an atom whose style draws an opaque polyhedron is treated
				// as that polyhedron, so hovering highlights the shape rather than the host atom.
				if (atom != null && structure.ModelType == CMModelType.kModelTypePolyhedral && CMGraphicsPolyhedraManager.PolyStyleHasPoly(atom.PolyStyle) &&
					!CMPolyhedron.IsTranslucentStyle(atom.PolyStyle))
				{
					selectable = structure.PolyhedronWithHostAtom(atom);
					atom = null;
				}

				if (atom != null)
				{
					Point pt1 = VM.ScreenPointForAtom(atom, structure);
					pt1 = PixelPointToScreenPoint(pt1);
					pt1.Y = ActualHeight - pt1.Y;

					// The highlight radius in pixels depends on the model. Stick models use the
					// bond radius at depth plus one pixel, wire frames a fixed 2, and other models
					// the atom's plot radius at depth.
					double r;
					if (structure.ModelType == CMModelType.kModelTypeStick)
					{
						r = structure.BondRadius * ScreenScaleAtDepth(atom.OrthoCoordinates.Z) + 1;
					}
					else if (structure.ModelType == CMModelType.kModelTypeWireFrame)
					{
						r = 2;
					}
					else
					{
						r = atom.PlotRadius * ScreenScaleAtDepth(atom.OrthoCoordinates.Z);
					}
					AtomOverlay.SetAtomOne(atom, pt1, PixelLengthToScreenLength(r));

					// Space-filling models get no bond arrows.
					bool atomCanBond = true;
					if (structure.ModelType == CMModelType.kModelTypeSpaceFilling)
					{
						atomCanBond = false;
					}

					if (atomCanBond)
					{
						List<CMBondOverlay> bonds = new List<CMBondOverlay>();
						var neighbours = structure.BondedNeighbours(atom);
						// Arrows to visible bonded neighbours are drawn only for the Arrow tool.
						// Each arrow is its own adorner and is tracked in AtomOverlay.Bonds, so
						// ClearAtomOverlay can remove it later.
						if (neighbours != null && tool == CMWindowTool.Arrow)
						{
							foreach (var neighbour in neighbours.Where(a => a.Visible))
							{
								Point pt2 = VM.ScreenPointForAtom(neighbour, structure);
								pt2 = PixelPointToScreenPoint(pt2);
								pt2.Y = ActualHeight - pt2.Y;
								CMBondOverlay bond = new CMBondOverlay(this);
								bond.StartPoint = pt1;
								bond.AtomOneArrowHead = false;
								bond.EndPoint = pt2;
								bond.AtomTwoArrowHead = true;
								// A neighbour with a smaller Z than the hovered atom is drawn
								// dashed. The length passed is the distance between the two atoms'
								// orthogonal coordinates.
								bond.Dashed = neighbour.OrthoCoordinates.Z < atom.OrthoCoordinates.Z;
								bond.SetLength(CMVectorMath.SubtractVector(atom.OrthoCoordinates, neighbour.OrthoCoordinates).Magnitude());
								bond.IsClipEnabled = true;
								AdornerLayer.Add(bond);
								AtomOverlay.Bonds.Add(bond);
							}
						}
					}

					if (adorners != null)
					{
						if (!adorners.Contains(AtomOverlay))
						{
							AtomOverlay.IsClipEnabled = true;
						}
					}
				}
				else
				{
					// Hitting something other than an atom drops any atom highlight and its
					// arrows.
					foreach (var bond in AtomOverlay.Bonds)
					{
						AdornerLayer.Remove(bond);
					}
					AtomOverlay.Clear();
				}

				// Bonds are highlighted with arrowheads at both ends, but only for the Arrow and
				// BondDistance tools.
				CMBond chosenBond = selectable as CMBond;
				if (chosenBond != null && (tool == CMWindowTool.Arrow || tool == CMWindowTool.BondDistance))
				{
					Point pt1 = VM.ScreenPointForAtom(chosenBond.Atom1, structure);
					pt1 = PixelPointToScreenPoint(pt1);
					pt1.Y = ActualHeight - pt1.Y;

					Point pt2 = VM.ScreenPointForAtom(chosenBond.Atom2, structure);
					pt2 = PixelPointToScreenPoint(pt2);
					pt2.Y = ActualHeight - pt2.Y;

					BondOverlay.StartPoint = pt1;
					BondOverlay.AtomOneArrowHead = true;
					BondOverlay.EndPoint = pt2;
					BondOverlay.AtomTwoArrowHead = true;
					BondOverlay.Dashed = false;
					BondOverlay.SetLength(CMVectorMath.SubtractVector(chosenBond.Atom1.OrthoCoordinates, chosenBond.Atom2.OrthoCoordinates).Magnitude());
					BondOverlay.IsClipEnabled = true;

				}

				CMPolyhedron polyhedron = selectable as CMPolyhedron;
				if (polyhedron != null)
				{
					if (tool == CMWindowTool.Arrow)
					{
						// The Arrow tool outlines the polyhedron's screen polygon; the Zapper tool
						// instead highlights its host atom.
						var points = VM.PolygonForPolyhedron(polyhedron, structure);
						points = points.Select(p => PixelPointToScreenPoint(p)).Select(p => new Point(p.X, ActualHeight - p.Y)).ToList();
						PolyhedronOverlay.Polygon = points;
						PolyhedronOverlay.IsClipEnabled = true;
						PolyhedronOverlay.IsHitTestVisible = false;
						PolyhedronOverlay.SetLabelForPoly(polyhedron);
					}
					else if (tool == CMWindowTool.Zapper)
					{
						Point pt1 = VM.ScreenPointForAtom(polyhedron.HostAtom, structure);
						pt1 = PixelPointToScreenPoint(pt1);
						pt1.Y = ActualHeight - pt1.Y;
						AtomOverlay.SetAtomOne(polyhedron.HostAtom, pt1, polyhedron.HostAtom.PlotRadius * ScreenScaleAtDepth(polyhedron.HostAtom.OrthoCoordinates.Z));
					}
				}

				CMAtomVector vector = selectable as CMAtomVector;
				if ( vector is not null)
				{
					if (tool == CMWindowTool.Arrow)
					{
						AtomVectorOverlay.SetAtomVector(vector);

						CMVector atomLoc = vector.HostAtom.OrthoCoordinates;

						Point scrPoint1 = VM.ScreenPointForAtom(vector.HostAtom, structure);
						scrPoint1 = PixelPointToScreenPoint(scrPoint1);
						scrPoint1.Y = ActualHeight - scrPoint1.Y;

						// End point of the vector: its direction is rotated by the structure's
						// orientation matrix, normalised, scaled to the vector's length and added
						// to the host atom's orthogonal coordinates. The result is then projected
						// like an atom.
						CMVector pt2 = CMMatrixMath.MultiplyVector(structure.OriMat, vector.Direction);
						CMVectorMath.NormalizeInPlace(pt2);
						pt2 = CMVectorMath.CopyWithScale(pt2, vector.Length);
						pt2 = CMVectorMath.Add(pt2, atomLoc);

						Point scrPoint2 = VM.ScreenPointForCoordinates(pt2, structure);
						scrPoint2 = PixelPointToScreenPoint(scrPoint2);
						scrPoint2.Y = ActualHeight - scrPoint2.Y;

						AtomVectorOverlay.StartPoint = scrPoint1;
						AtomVectorOverlay.EndPoint = scrPoint2;
					}
				}
			}
			else
			{
				// The add-atom preview appears only when the view model already has an Atom1.
				if (tool == CMWindowTool.AddAtom && VM.Atom1 != null)
				{
					CMAtom atom = VM.Atom1;
					double r = VM.Atom1.PlotRadius * ScreenScaleAtDepth(VM.Atom1.OrthoCoordinates.Z);

					var orgPt = VM.ScreenPointForAtom(atom, VM.Structure1);
					var pt1 = PixelPointToScreenPoint(orgPt);

					var gEngine = GraphicsEngine as CMGraphicsEngine;
					// On this path, pixel lengths and points are divided by the engine's DPI scale
					// factor instead of going through PixelLengthToScreenLength.
					float dpiscale = gEngine.DPIScaleFactor();

					pt1.Y = ActualHeight - pt1.Y;
					AtomOverlay.SetAtomOne(VM.Atom1, pt1, r/dpiscale);


					// Holding Shift shows the opposite corner of a parallelogram at the pointer
					// and the pointer's distance from Atom1 in plot units. If the pointer is over
					// an atom, that atom is marked as the second atom.
					if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
					{
						var orthoTwo = VM.OrthoCoordinatesForScreenPoint(AdjustPointForStereo(pt), VM.Structure1);

                        // This is the point in the opposite corner of the parallelogram, it is in the WPF left handed coordinate system
                        Point otherpt = new Point(scrPt.X/dpiscale, ActualHeight - scrPt.Y/dpiscale);

						// The pixel distance from Atom1 to the pointer, divided by the plot scale.
						// With a scale of 50, a 100-pixel gap reports 2.
						AtomOverlay.SetMouseLocation(otherpt, Point.Subtract(scrPt, orgPt).Length/VM.PlotSpecs.Scale);

						CMStructure s;
						CMISelection atomselection = VM.ObjectAtPoint(scrPt, pt, out s);
						if (atomselection is CMAtom)
						{
							CMAtom atom2 = atomselection as CMAtom;
							r = atom2.PlotRadius * ScreenScaleAtDepth(atom2.OrthoCoordinates.Z);

							pt1 = VM.ScreenPointForOrthoPoint(new Point(atom2.OrthoCoordinates.X, atom2.OrthoCoordinates.Y), s);
							pt1 = PixelPointToScreenPoint(pt1);
							pt1.Y = ActualHeight - pt1.Y;
							AtomOverlay.SetAtomTwo(atom2, pt1, r/dpiscale);
						}
						else
						{
							AtomOverlay.SetAtomTwo(null, new Point(0, 0), 0);
						}
					}
					else
					{
						// Without Shift, the second atom and the pointer marker are cleared, so
						// releasing Shift removes the preview through ProcessShiftKey.
						AtomOverlay.SetAtomTwo(null, new Point(0, 0), 0);
						AtomOverlay.ClearMouseLocation();
					}
				}
			}

			// The stereo flag is set again on every update, so toggling stereo takes effect on the
			// next hover.
			AtomOverlay.UseStereoPair = IsStereoPairVisible();
			foreach (var bond in AtomOverlay.Bonds)
			{
				bond.UseStereoPair = IsStereoPairVisible();
			}
			BondOverlay.UseStereoPair = IsStereoPairVisible();
			AtomVectorOverlay.UseStereoPair = IsStereoPairVisible();
			PolyhedronOverlay.UseStereoPair = IsStereoPairVisible();


			AdornerLayer.Update();
		}

		/// <summary>
		/// True when there are at least three points and pt lies within 8 WPF units of the first
		/// one. With the first point at (100, 100), a click at (105, 104) is about 6.4 away and
		/// closes the polygon.
		/// </summary>
		bool ShouldClosePolygon(Point pt)
		{
			if (SelectionOverlay.Points.Count < 3)
				return false;

			Point pt1 = SelectionOverlay.Points.First();
			return Point.Subtract(pt, pt1).Length < 8;
		}

		/// <summary>
		/// Pixels per plot unit at depth z. This is the plot scale, multiplied in perspective mode
		/// by the primary structure's relative scale at that height for the current view distance.
		/// It needs active plot specs and, in perspective, a primary selection.
		/// </summary>
		double ScreenScaleAtDepth(double z)
		{
			var scale = GraphicsEngine.ActivePlotSpecs.Scale;

			if (GraphicsEngine.ActivePlotSpecs.UsePerspective)
			{
				var structure = ViewModel.PrimarySelection;
				double distance = structure.RelativeScaleAtHeight(z, GraphicsEngine.ActivePlotSpecs.ViewDistance);
				scale *= distance;
			}

			return scale;
		}

		// Picks the three atoms and causes the angle to highlight, or returns false if we didn't do that
		bool HighlightBondAngle(Point viewPt)
		{
			// Finds the visible atom nearest the pointer that has at least two visible primary
			// bonded neighbours. It then looks for a pair of those neighbours whose triangle with
			// the atom contains the pointer, and highlights that angle.
			CMStructure theStructure;
			Point ptO;

			VMMainGraphView VM = DataContext as VMMainGraphView;
			if (VM == null)
				return false;

			// Works only on the primary structure.
			theStructure = VM.PrimarySelection;
			if (theStructure == null)
				return false;

			var orgPoint = new Point(viewPt.X, viewPt.Y);
			viewPt = AdjustPointForStereo(orgPoint);

			// Here we store all bonded atoms become their screenpoints in our 3 d view
			// We are looking for pairs of atoms with the origin atom that resides within the triangle the points form

			if (SaveBondAngleAtoms != null && SaveBondAngleAtoms.Count == 3)
			{
				// Fast path: while the pointer stays inside the last highlighted triangle, the
				// same atoms are highlighted again without a search. Leaving the triangle drops
				// the cache.
				CMAtom atomA2 = SaveBondAngleAtoms[0];
				CMAtom ptO2 = SaveBondAngleAtoms[1];
				CMAtom atomB2 = SaveBondAngleAtoms[2];
				Point ptA2 = GetScreenPointForAtom(atomA2, theStructure);
				Point ptO3 = GetScreenPointForAtom(ptO2, theStructure);
				Point ptB2 = GetScreenPointForAtom(atomB2, theStructure);

				if (CMVectorMath.TriangleContainsPoint(ptA2, ptO3, ptB2, viewPt))
				{
					HighlightAngle(atomA2, ptO2, atomB2, theStructure);
					return true;
				}
				else
				{
					SaveBondAngleAtoms = null;
				}
			}

			// Compares squared distances, so no square roots are needed. Atoms with one visible
			// primary neighbour or none are skipped as centres.
			double closestDist = double.MaxValue;
			CMAtom closestAtom = null;
			foreach (CMAtom atom in theStructure.Atoms.Where(a => a.Visible))
			{
				var scrPos = GetScreenPointForAtom(atom, theStructure);
				double distSq = CMVectorMath.DistanceSqBetweenPoints(viewPt, scrPos);

				if (distSq < closestDist)
				{
					// Lets see if there are enough visible bonds for us to anchor this around
					if (theStructure.NumVisiblePrimaryBondedNeighbours(atom) > 1)
					{
						closestDist = distSq;
						closestAtom = atom;
					}
				}
			}

			if (closestAtom == null)
				return false;
			List<CMAtom> neighbours = theStructure.PrimaryBondedNeighbours(closestAtom);
			List<CMAtom> neighbours2 = new List<CMAtom>();

			foreach (CMAtom atom in neighbours)
			{
				if (atom.Visible)
				{
					neighbours2.Add(atom);
				}
			}

			// Visibility is checked again on the full neighbour list, so the centre must still
			// have two visible neighbours.
			if (neighbours2.Count < 2)
				return false;

			ptO = GetScreenPointForAtom(closestAtom, theStructure);
			var tempAtoms = neighbours2.ToArray();

			// Now we need to convert the coordinates to angles around our selected point so we can orient our triangles properly
			// sorts by descending angle so the ptOAtoms are neighbours
			Array.Sort(tempAtoms, (atomA, atomB) =>
			{
				// Neighbours are ordered by their bearing around the centre atom, largest first,
				// so consecutive entries are angular neighbours.
				var ptA = GetScreenPointForAtom(atomA, theStructure);
				var ptB = GetScreenPointForAtom(atomB, theStructure);
				ptA = CMVectorMath.DifferenceBetweenPoints(ptA, ptO);
				ptB = CMVectorMath.DifferenceBetweenPoints(ptB, ptO);
				double ptAAngle = CMVectorMath.BearingForPoint(ptA);
				double ptBAngle = CMVectorMath.BearingForPoint(ptB);

				return ptAAngle < ptBAngle ? 1 : -1;
			});


			// Now rotate with an offset to fix the bug
			int tempAtomsLength = tempAtoms.Length;

			double lastAngle = 0;
			// If two consecutive bearings differ by 180 degrees or more, the array is rotated to
			// start at the second of them. The cyclic order stays the same; only the starting
			// point moves.
			for (int i = 0; i < tempAtomsLength; ++i)
			{
				var atomC = tempAtoms[i];
				var ptC = GetScreenPointForAtom(atomC, theStructure);
				ptC = CMVectorMath.DifferenceBetweenPoints(ptC, ptO);
				double ptCAngle = CMVectorMath.BearingForPoint(ptC);

				if (i > 0)
				{
					double diffAngle = ptCAngle - lastAngle;
					if (diffAngle >= 180)
					{
						List<CMAtom> tempAtoms2 = new List<CMAtom>();

						// Copies every entry from index i onward, wrapping to 0. With four atoms
						// and i = 2, the order becomes 2, 3, 0, 1.
						for (int j = i, count = 0; count < tempAtomsLength; ++count)
						{
							var atom2 = tempAtoms[j];
							tempAtoms2.Add(atom2);
							++j;

							if (j == tempAtomsLength) j = 0;
						}
						tempAtoms = tempAtoms2.ToArray();
						break;
					}
				}

				lastAngle = ptCAngle;
			}

			// Now rotate with the offset to fix the bug
			// As we loop over the triangle we can end up in the non appropriate order for our non rotated triangle
			double angle = 0;
			var count2 = tempAtoms.Length;
			// Walks consecutive pairs while adding up the angles they make at the centre. The
			// wrap-around pair of last and first is tried only when that sum exceeds 180 degrees;
			// otherwise the search ends.
			for (int i = 0; i < count2; ++i)
			{
				int iNext = i + 1;
				if (iNext == tempAtoms.Length)
				{
					if (angle > 180)
					{
						iNext = 0;
					}
					else
					{
						break;
					}
				}

				CMAtom ptOAtomOne = tempAtoms[i];
				CMAtom ptOAtomTwo = tempAtoms[iNext];
				Point ptA = GetScreenPointForAtom(ptOAtomOne, theStructure);
				Point ptB = GetScreenPointForAtom(ptOAtomTwo, theStructure);

				double zz = CMVectorMath.AngleBetweenPoints(ptA, ptO, ptB);
				angle += zz;

				// The first pair whose triangle with the centre contains the pointer wins, and it
				// is cached for the fast path.
				if (CMVectorMath.TriangleContainsPoint(ptO, ptA, ptB, viewPt))
				{
					HighlightAngle(ptOAtomOne, closestAtom, ptOAtomTwo, theStructure);
					SaveBondAngleAtoms = new List<CMAtom>() { ptOAtomOne, closestAtom, ptOAtomTwo };
					return true;
				}
				else
				{
					// 3 Points so no need to search any more
					if (tempAtoms.Count() == 2)
					{
						// With only two neighbours there is a single pair, so one miss ends the
						// search.
						break;
					}
				}
			}

			return false;
		}

		/// <summary>
		/// Feeds the three atoms to the bond angle overlay in order, each with its screen point and
		/// depth-scaled size. Setting ShowAtoms to false marks the result as a hover highlight
		/// rather than a clicked measurement.
		/// </summary>
		void HighlightAngle(CMAtom atomA, CMAtom closestAtom, CMAtom atomB, CMStructure theStructure)
		{
			var atomScale = ScreenScaleAtDepth(atomA.OrthoCoordinates.Z);
			BondAngleOverlay.AtomClicked(atomA, theStructure, GetScreenPointForAtom(atomA, theStructure), PixelLengthToScreenLength(atomScale));

			atomScale = ScreenScaleAtDepth(closestAtom.OrthoCoordinates.Z);
			BondAngleOverlay.AtomClicked(closestAtom, theStructure, GetScreenPointForAtom(closestAtom, theStructure), PixelLengthToScreenLength(atomScale));

			atomScale = ScreenScaleAtDepth(atomB.OrthoCoordinates.Z);
			BondAngleOverlay.AtomClicked(atomB, theStructure, GetScreenPointForAtom(atomB, theStructure), PixelLengthToScreenLength(atomScale));

			BondAngleOverlay.ShowAtoms = false;
		}

		/// <summary>
		/// Advances the puff animation on the timer thread and stops the timer once the overlay
		/// reports frame 5 or later.
		/// </summary>
		private void OnPuffTimer(object source, ElapsedEventArgs e)
		{
			PuffOverlay.Update();
			if (PuffOverlay.Frame >= 5)
			{
				PuffAnimationTimer.Stop();
			}

			// Needs to be on the UI thread to call the methods in the AdornerLayer
			Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, new Action(() =>
				AdornerLayer.GetAdornerLayer(this).Update()));
		}

		/// <summary>
		/// Adds the legend back when it exists but is not on the layer; HideAdorners removes it.
		/// </summary>
		public void ShowAdorners()
		{
			var adorners = AdornerLayer.GetAdorners(this);
			if (adorners != null)
			{
				if (LegendOverlay != null && !adorners.Contains(LegendOverlay)) AdornerLayer.Add(LegendOverlay);
				AdornerLayer.Update();
			}
		}

		public void HideAdorners()
		{
			var adorners = AdornerLayer.GetAdorners(this);
			if (adorners != null)
			{
				if (LegendOverlay != null && adorners.Contains(LegendOverlay)) AdornerLayer.Remove(LegendOverlay);
				AdornerLayer.Update();
			}
		}

		// WPF AdornerView needs it's coordinates with the bottom left corner of the window like OpenGL, ending in a left handed coordinate system, otherwise you need
		// to flip every coordinate yourself
		Point GetScreenPointForAtom(CMAtom atom, CMStructure structure)
		{
			VMMainGraphView VM = DataContext as VMMainGraphView;

			// Returns the atom's position in WPF units with a top-left origin: engine pixel point,
			// then DPI conversion, then y flip.
			Point pt = VM.ScreenPointForAtom(atom, structure);
			pt = PixelPointToScreenPoint(pt);
			pt.Y = ActualHeight - pt.Y;
			return pt;
		}

		/// <summary>
		/// Converts DIPs to device pixels. At 144 DPI, (100, 50) becomes (150, 75).
		/// </summary>
		Point ScreenPointToPixelPoint(Point screenPoint)
		{
			return new Point(screenPoint.X / 96.0 * DPI.Width, screenPoint.Y / 96.0 * DPI.Height);
		}

		/// <summary>
		/// Inverse of ScreenPointToPixelPoint: at 144 DPI, (150, 75) becomes (100, 50).
		/// </summary>
		Point PixelPointToScreenPoint(Point pixelPoint)
		{
			return new Point(pixelPoint.X / DPI.Width * 96.0, pixelPoint.Y / DPI.Height * 96.0);
		}

		/// <summary>
		/// Lengths use only the horizontal DPI, so both length conversions assume equal horizontal
		/// and vertical DPI.
		/// </summary>
		double ScreenLengthToPixelLength(double length)
		{
			return length / 96.0 * DPI.Width;
		}

		double PixelLengthToScreenLength(double length)
		{
			return length / DPI.Width * 96.0;
		}


		/// <summary>
		/// In stereo-pair mode a point is shifted by a quarter of the control's width: left if it
		/// lies right of the middle, right otherwise. In an 800-wide control, x 600 becomes 500 and
		/// x 100 becomes 300; y is unchanged.
		/// </summary>
		Point AdjustPointForStereo(Point pt)
		{
			if (IsStereoPairVisible())
			{
				double theWidth = 0.5 * this.ActualWidth;
				if (pt.X > theWidth)
					return new Point(pt.X - 0.5 * theWidth, pt.Y);
				else
					return new Point(pt.X + 0.5 * theWidth, pt.Y);
			}
			else return pt;
		}

		/// <summary>
		/// True only when there is a graphics engine with active plot specs, stereo is on and the
		/// stereo mode is the stereo pair.
		/// </summary>
		bool IsStereoPairVisible()
		{
			if (GraphicsEngine == null)
				return false;

			var plotSpecs = GraphicsEngine.ActivePlotSpecs;
			return (plotSpecs != null && plotSpecs.UseStereo && plotSpecs.StereoMode == CMStereoMode.kStereoModeStereoPair);
		}
		#region "Window Setup"

		/// <summary>
		/// Registers a window class with the static WndProc and creates a popup window of the given
		/// size. It then sets a double-buffered RGBA pixel format with 24 colour, 8 alpha and 32
		/// depth bits on the window's device context. Each failure is logged, clears initialised
		/// and returns false.
		/// </summary>
		bool InitWindow(int width, int height)
		{
			CMWin32.WNDCLASSEX wndClass;
			wndClass = new CMWin32.WNDCLASSEX();
			wndClass.Init();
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

			// No WS_VISIBLE style is given, so the window is never shown; it serves as the source
			// of the device context for rendering.
			WindowHandle = CMWin32.CreateWindowEx(0, "CMGraphViewRenderWindow", "",
				CMWin32.WindowStyles.WS_POPUP | CMWin32.WindowStyles.WS_CLIPSIBLINGS | CMWin32.WindowStyles.WS_CLIPCHILDREN,
				0, 0, width, height, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);

			if (WindowHandle == IntPtr.Zero)
			{
				int iError = Marshal.GetLastWin32Error();
				Logger.Instance.ErrorFormat("CreateWindowEx failed with {0}", iError);
				initialised = false;
				return false;
			}

			DeviceContextHandle = CMWin32.GetDC(WindowHandle);
			CMWin32.PIXELFORMATDESCRIPTOR pfd = new CMWin32.PIXELFORMATDESCRIPTOR();
			pfd.nSize = (ushort)Marshal.SizeOf(pfd);
			pfd.nVersion = 1;
			pfd.dwFlags = CMWin32.PFD_DRAW_TO_WINDOW | CMWin32.PFD_SUPPORT_OPENGL | CMWin32.PFD_DOUBLEBUFFER;
			pfd.iPixelType = CMWin32.PFD_TYPE_RGBA;
			pfd.cColorBits = 24;
			pfd.cAlphaBits = 8;
			pfd.cDepthBits = 32;
			pfd.cStencilBits = 0;
			pfd.iLayerType = CMWin32.PFD_MAIN_PLANE;

			int pixelFormat = 0;

			pixelFormat = CMWin32.ChoosePixelFormat(DeviceContextHandle, pfd);
			if (pixelFormat == 0)
			{
				Logger.Instance.Error("Couldn't pick an appropriate pixel format");
				initialised = false;
				return false;
			}

			if (CMWin32.SetPixelFormat(DeviceContextHandle, pixelFormat, pfd) == 0)
			{
				Logger.Instance.Error("Unable to set the pixel format");
				initialised = false;
				return false;
			}

			return true;
		}

		/// <summary>
		/// One-time GL setup; returns false if already initialised. It creates the window, picks
		/// RenderAction from the safety-mode preference, creates the render context and logs what
		/// the driver reports. Then it builds the DIB backing image, reads the DPI and lets the
		/// graphics engine initialise against this view.
		/// </summary>
		private bool CreateWindow(int width, int height)
		{
			if (initialised)
				return false;

			Logger.Instance.Info("--------------------------------------------------------------------------------");
			Logger.Instance.Info("GraphicView initialising");
			// Set before the window is built, so a second call returns false at once.
			initialised = true;


			InitWindow(width, height);

			// FillImageSource keeps one writable bitmap, while the default creates a new bitmap
			// every frame.
			if (UserPreferences.UseGraphicsSafetyMode)
			{
				RenderAction = FillImageSource;
			}

			// Should be incompatible with GraphicsSafetyMode
			if (UserPreferences.UseLatestOpenGL)
			{
				// With the latest-OpenGL preference, the default attribute set is tried first and
				// the compatibility set is used if that yields no context. Without the preference,
				// only the compatibility set is used.
				RenderContextHandle = CMGraphicsEngine.CreateContextAttribsARB(DeviceContextHandle, IntPtr.Zero, gl.DefaultWGLAttributes);
				// Backup option for some older video cards
				if (RenderContextHandle == IntPtr.Zero)
				{
					RenderContextHandle = CMGraphicsEngine.CreateContextAttribsARB(DeviceContextHandle, IntPtr.Zero, gl.CompatibilityWGLAttributes);
				}
			}
			else
			{
				RenderContextHandle = CMGraphicsEngine.CreateContextAttribsARB(DeviceContextHandle, IntPtr.Zero, gl.CompatibilityWGLAttributes);
			}


			wgl.MakeCurrent(DeviceContextHandle, RenderContextHandle);

			string vendor = gl.GetString(gl.GL_VENDOR);
			string renderer = gl.GetString(gl.GL_RENDERER);
			int[] version = new int[1];
			int[] minorVersion = new int[1];
			int[] contextType = new int[1];

			gl.GetIntegerv(gl.GL_MAJOR_VERSION, version);
			gl.GetIntegerv(gl.GL_MINOR_VERSION, minorVersion);
			gl.GetIntegerv(gl.GL_CONTEXT_PROFILE_MASK, contextType);

			// Logs the vendor, renderer and version, and reports the profile as Core when the
			// profile mask equals 1, otherwise as Compatibility.
			Logger.Instance.InfoFormat("OpenGL context information:{2}\tVendor: {0}; Renderer: {1}; Version: {3}.{4} {5}", vendor, renderer, Environment.NewLine, version[0], minorVersion[0], contextType[0] == 1 ? "Core" : "Compatibility");

			// The backing DIB is created at the initial size; Resizing rebuilds it later.
			CreateBackingImage(width, height);
			gl.Viewport(0, 0, width, height);

			// The DPI comes from GDI for the hidden window; Resize refreshes it.
			Graphics g = Graphics.FromHwnd(WindowHandle);
			DPI = new Size(g.DpiX, g.DpiY);

			if (!System.ComponentModel.DesignerProperties.GetIsInDesignMode(this))
			{
				// The engine is initialised here only when the view model already supplies one.
				if (GraphicsEngine != null)
				{
					GraphicsEngine.InitialiseWithGraphView(this);
				}
			}

			Logger.Instance.Info("--------------------------------------------------------------------------------");



			return true;
		}




		/// <summary>
		/// Every message goes to the default window procedure; the window handles nothing itself.
		/// </summary>
		private static IntPtr WndProc(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam)
		{
			return CMWin32.DefWindowProc(hWnd, msg, wParam, lParam);
		}

		/// <summary>
		/// Releases the hidden window, its device context and the backing DIB, but only if a window
		/// was created.
		/// </summary>
		private void Destroy()
		{
			if (WindowHandle != IntPtr.Zero)
			{
				CMWin32.DestroyWindow(WindowHandle);
				CMWin32.DeleteDC(DeviceContextHandle);
				CMWin32.DeleteObject(BitmapHandle);
			}
		}

		/// <summary>
		/// A view model that arrives after the control has its size initialises the GL window
		/// at once; before that, the first SizeChanged does it.
		/// </summary>
		private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			// Resizes from a zero previous size. That makes the scale ratio in Resize infinite, so
			// the plot scale is left as it is.
			if (ViewModel != null && ActualWidth > 0 && ActualHeight > 0)
				Resize(new Size(ActualWidth, ActualHeight), new Size(0, 0));
		}

		private void OnSizeChanged(object sender, SizeChangedEventArgs args)
		{
			// Size changes before a view model arrives are ignored; OnDataContextChanged catches
			// up later.
			if (ViewModel != null) Resize(args.NewSize, args.PreviousSize);
		}

		/// <summary>
		/// Makes sure GL is initialised, then resizes everything to the new DIP size. It drops the
		/// frame buffer copy, refreshes the DPI, stores both DIP and pixel sizes on the view model,
		/// and resizes the window and backing image. It then informs the engine and rescales the
		/// plot so the shorter side keeps its content.
		/// </summary>
		private void Resize(Size newSize, Size previousSize)
		{
			// True only when GL existed before this call. Together with an unchanged scale, it
			// selects a plain engine redraw over a full view-model draw.
			bool redraw = initialised;
			Init();

			if (initialised)
			{
				// Makes the fill methods reallocate for the new size on the next frame.
				m_imageBuffer = null;

				var g = Graphics.FromHwnd(WindowHandle);
				DPI = new Size(g.DpiX, g.DpiY);

				// The control can be resized even when it is not the front tab, they stay alive
				int width = (int)newSize.Width;
				int height = (int)newSize.Height;

				ViewModel.ActualWidthResolutionIndependent = width;
				ViewModel.ActualHeightResolutionIndependent = height;

				// Converts DIPs to device pixels: 800 x 600 DIPs at 144 DPI give 1200 x 900
				// pixels.
				width = (int)(width / 96.0f * g.DpiX);
				height = (int)(height / 96.0f * g.DpiY);

				ViewModel.ActualWidth = width;
				ViewModel.ActualHeight = height;

				GLSize = new Size(width, height);

				CMWin32.SetWindowPos(WindowHandle, IntPtr.Zero, 0, 0, width, height,
									 CMWin32.SetWindowPosFlags.SWP_NOMOVE | CMWin32.SetWindowPosFlags.SWP_NOACTIVATE | CMWin32.SetWindowPosFlags.SWP_NOCOPYBITS | CMWin32.SetWindowPosFlags.SWP_NOOWNERZORDER);

				Resizing(width, height);

				if (GraphicsEngine != null)
				{
					GraphicsEngine.ViewportWidth = width;
					GraphicsEngine.ViewportHeight = height;

					// The scale follows the shorter side: new pixels divided by the previous size
					// in pixels. Going from 800 x 600 to 800 x 400 DIPs at 96 DPI gives 400 / 600,
					// so the scale becomes two thirds. Going to 1000 x 600 gives 1 and leaves it
					// unchanged.
					double change = 1;

					if (width < height)
					{
						change = width / ScreenLengthToPixelLength(previousSize.Width);
					}
					else
					{
						change = height / ScreenLengthToPixelLength(previousSize.Height);
					}

					// An infinite ratio, which comes from a zero previous size, leaves the scale
					// untouched. Any applied change forces a full view-model draw.
					if (GraphicsEngine.ActivePlotSpecs != null && !float.IsInfinity((float)change))
					{
						GraphicsEngine.ActivePlotSpecs.Scale *= (float)change;
						redraw = false;
					}

					CMGraphicsEngine Engine = GraphicsEngine as CMGraphicsEngine;
					Engine.Resize();
					// Draw(true) follows a scale change or a first initialisation; otherwise the
					// engine only redraws.
					if (!redraw)
					{
						ViewModel.Draw(true);
					}
					else
					{
						Engine.Redraw();
					}


					// The packing explorer gets no annotation redraw, but measurements are
					// reprojected for every view model.
					if (!(ViewModel is VMPackingExplorerGraphView))
						ViewModel.DrawAnnotations();

					UpdateMeasurements();
				}
			}
		}

		/// <summary>
		/// Resizes the hidden window and rebuilds the DIB backing image at the pixel size, which
		/// moves BitmapBits to new memory.
		/// </summary>
		private void Resizing(int width, int height)
		{
			CMWin32.SetWindowPos(WindowHandle, IntPtr.Zero, 0, 0, width, height,
				CMWin32.SetWindowPosFlags.SWP_NOMOVE | CMWin32.SetWindowPosFlags.SWP_NOACTIVATE | CMWin32.SetWindowPosFlags.SWP_NOCOPYBITS | CMWin32.SetWindowPosFlags.SWP_NOOWNERZORDER);

			CreateBackingImage(width, height);
		}

		/// <summary>
		/// One-time setup, skipped in design mode and until a view model exists. After CreateWindow
		/// it takes the adorner layer and attaches the legend, scale bar and tool strip adorners.
		/// It then hooks tool changes, adds the overlays, hands the bond distance actions to the
		/// view model and pulls a first frame.
		/// </summary>
		void Init()
		{
			if (DesignerProperties.GetIsInDesignMode(new DependencyObject()))
				return;

			if (!initialised)
			{
				if (ViewModel == null)
					return;
				if (!CreateWindow((int)ActualWidth, (int)ActualHeight))
					return;

				// AdornerLayer stays null until this line.
				AdornerLayer = AdornerLayer.GetAdornerLayer(this);

				// The legend is added now if it exists; otherwise it is added as soon as the view
				// model reports a change to its Legend property.
				if (ViewModel.Legend != null)
				{
					AddLegend();
				}
				else
				{
					((INotifyPropertyChanged)ViewModel).PropertyChanged += (s, e) =>
					{
						if (e.PropertyName == StaticReflection.GetMemberName<VMGraphView>(ViewModel, v => v.Legend))
						{
							AddLegend();
						}
					};
				}

				if (ViewModel.ScaleBar != null)
				{
					// Shows the scale bar only when there is a primary selection and the bar is
					// marked visible. It runs again on every change of the bar's visibility or of
					// the selection.
					Action scaleBarAction = () =>
					{
						if (ViewModel.PrimarySelection != null && ViewModel.ScaleBar.IsVisible)
						{
							AddAdorner(ScaleBar);
						}
						else
						{
							RemoveAdorner(ScaleBar);
						}
					};

					ScaleBar = new ScaleBarAdorner(this, ViewModel.ScaleBar);
					scaleBarAction();

					// We need to listen to Model to see the visibility
					ViewModel.ScaleBar.PropertyChanged += (s, e) =>
					{
						if (e.PropertyName == nameof(ViewModel.ScaleBar.IsVisible))
						{
							scaleBarAction();
						}
					};


					// We need to listen to the VM to see the selection changed
					((INotifyPropertyChanged)ViewModel).PropertyChanged += (s, e) =>
					{
						if (e.PropertyName == nameof(VMGraphView.PrimarySelection))
						{
							scaleBarAction();
						}
					};
				}

				if (ViewModel.ToolStrip != null)
				{
					// Adds the tool strip adorner, then a handler for tool changes. It refreshes
					// the cursor when the pointer is over the control and clears all screen tools.
					// For the main view it also resets the chosen atoms and points
					// MeasurementOverlay at the overlay for the new tool.
					AddAdorner(new ToolStripAdorner(this, ViewModel.ToolStrip));
					ViewModel.ToolStrip.PropertyChanged += (s, e) =>
					{
						if (e.PropertyName == StaticReflection.GetMemberName<VMToolStrip>(ViewModel.ToolStrip, t => t.CurrentTool))
						{
							if (IsMouseOver) ViewModel.ToolStrip.UpdateCursor();

							ClearScreenTools();

							// Reset the atom clicks and the measurement overlay
							VMMainGraphView VM = ViewModel as VMMainGraphView;
							if (VM != null)
							{
								VM.SetAtom1(null, null);
								VM.SetAtom2(null, null);
								VM.ClearLastClickedElements();
								// Stays null for tools without measurements, which makes
								// UpdateMeasurements skip its work.
								MeasurementOverlay = null;

								switch (ViewModel.ToolStrip.CurrentTool)
								{
									case CMWindowTool.Rotate:
									case CMWindowTool.RotateSelection:
									case CMWindowTool.Arrow:
									case CMWindowTool.Move:
									case CMWindowTool.Magnifier:
									case CMWindowTool.Lasso:
									case CMWindowTool.Polygon:
									case CMWindowTool.Zapper:
									case CMWindowTool.AddDeleteBond:
									case CMWindowTool.AddAtom:
										break;
									case CMWindowTool.BondDistance:
										MeasurementOverlay = BondDistanceOverlay;
										break;
									case CMWindowTool.ScreenDistance:
										MeasurementOverlay = ScreenDistanceOverlay;
										break;
									case CMWindowTool.BondAngle:
										MeasurementOverlay = BondAngleOverlay;
										break;
									case CMWindowTool.TorsionAngle:
										MeasurementOverlay = TorsionAngleOverlay;
										break;
									case CMWindowTool.ScreenAngle:
										MeasurementOverlay = ScreenAngleOverlay;
										break;
								}
							}
						}
					};


					// All overlays are attached once here, in this order. The bond distance action
					// overlay is not among them; it is added and removed as needed.
					AdornerLayer.Add(AtomOverlay);
					AdornerLayer.Add(BondOverlay);
					AdornerLayer.Add(PolyhedronOverlay);
					AdornerLayer.Add(SelectionOverlay);
					AdornerLayer.Add(BondDistanceOverlay);
					AdornerLayer.Add(BondAngleOverlay);
					AdornerLayer.Add(ScreenDistanceOverlay);
					AdornerLayer.Add(ScreenAngleOverlay);
					AdornerLayer.Add(TorsionAngleOverlay);
					AdornerLayer.Add(AddDeleteBondOverlay);
					AdornerLayer.Add(PuffOverlay);
					AdornerLayer.Add(AtomVectorOverlay);


					// Handed to the main view model along with the next action. This one clears
					// the bond distance measurement and its action overlay; the other plays the
					// puff at the midpoint between Atom1 and Atom2.
					Action hideBondDistanceAction = () =>
					{
						BondDistanceOverlay.Clear();

						// Clear any tiling of distance overlays
						var layer = AdornerLayer.GetAdornerLayer(this);
						if (layer.GetAdorners(this).Contains(BondDistanceActionOverlay))
						{
							layer.Remove(BondDistanceActionOverlay);
						}

						layer.Update();
					};

					Action tileBondDistanceAction = () =>
					{
						VMMainGraphView vm = DataContext as VMMainGraphView;
						if (vm != null)
						{
							// Midpoint in pixels: for atoms at (100, 100) and (300, 200) it is
							// (200, 150), which is then converted to DIPs and flipped like other
							// puff locations.
							Point pt1 = vm.ScreenPointForAtom(vm.Atom1, vm.Structure1);
							Point pt2 = vm.ScreenPointForAtom(vm.Atom2, vm.Structure2);
							Point midPoint = Point.Add(pt1, Vector.Multiply(0.5, Point.Subtract(pt2, pt1)));
							midPoint = PixelPointToScreenPoint(midPoint);
							midPoint.Y = ActualHeight - midPoint.Y;
							PuffOverlay.SetLocation(midPoint);

							PuffAnimationTimer.Start();
							PuffSoundPlayer.Play();
						}
					};


					(ViewModel as VMMainGraphView)?.SetActions(hideBondDistanceAction, tileBondDistanceAction);

					// Created last, with the tool strip's dock choice at that moment.
					BondDistanceActionOverlay = new CMBondDistanceActionOverlay(this, ViewModel, ViewModel.ToolStrip.DockChoice);
				}

				// Pulls a first frame into GLOutput now that the context and backing image exist.
				Update();
			}
		}


		/// <summary>
		/// Returns a device context/bitmap that we render into
		/// </summary>
		private void CreateBackingImage(int width, int height)
		{
			// Any earlier memory DC and DIB are released before new ones are created, so repeated
			// resizes do not pile up GDI objects.
			if (DeviceContext != IntPtr.Zero)
				CMWin32.DeleteDC(DeviceContext);

			DeviceContext = CMWin32.CreateCompatibleDC(IntPtr.Zero);

			if (BitmapHandle != IntPtr.Zero)
			{
				CMWin32.DeleteObject(BitmapHandle);
				BitmapHandle = IntPtr.Zero;
			}

			CMWin32.BITMAPINFO bmi;
			bmi = new CMWin32.BITMAPINFO();
			bmi.biSize = Marshal.SizeOf(bmi);
			bmi.biWidth = width;
			// A positive height makes this a bottom-up DIB, and 32 bits per pixel matches the
			// 4-byte pixels the fill methods copy. Its pixel memory comes back through BitmapBits.
			bmi.biHeight = height;
			bmi.biCompression = CMWin32.BI_RGB;
			bmi.biBitCount = 32;
			bmi.biPlanes = 1;


			BitmapHandle = CMWin32.CreateDIBSection(DeviceContext, ref bmi, CMWin32.DIB_RGB_COLORS, ref BitmapBits, IntPtr.Zero, 0);

			// On failure the error code is written to the console and no bitmap is selected into
			// the DC.
			if (BitmapHandle == IntPtr.Zero)
			{
				Console.WriteLine("CreateDIBSection failed with: " + Marshal.GetLastWin32Error().ToString());
				return;
			}

			CMWin32.SelectObject(DeviceContext, BitmapHandle);

			// Also sets a pixel format with 32-bit colour and 24-bit depth on the memory DC;
			// failures are only written to the console.
			CMWin32.PIXELFORMATDESCRIPTOR pfd = new CMWin32.PIXELFORMATDESCRIPTOR();

			pfd.cColorBits = 32;
			pfd.cDepthBits = 24;
			pfd.iPixelType = CMWin32.PFD_TYPE_RGBA;
			pfd.iLayerType = CMWin32.PFD_MAIN_PLANE;

			int pixelFormat = CMWin32.ChoosePixelFormat(DeviceContext, pfd);
			if (pixelFormat == 0)
			{
				Console.WriteLine("Couldn't pick a pixel format");
			}
			else
			{
				int pfSuccess = CMWin32.SetPixelFormat(DeviceContext, pixelFormat, pfd);

				if (pfSuccess == 0)
				{
					Console.WriteLine("Unable to set pixel format");
				}
			}
		}

		/// <summary>
		/// Adds a new legend adorner only when the current one is not on the layer. The legend's
		/// pointer enter and leave events run this control's enter and leave handlers.
		/// </summary>
		void AddLegend()
		{
			var adorners = AdornerLayer.GetAdorners(this);
			if (adorners == null || !adorners.Contains(LegendOverlay))
			{
				LegendOverlay = new LegendAdorner(this, ViewModel.Legend);
				LegendOverlay.MouseLeave += (s, e) => OnMouseLeave(null);
				LegendOverlay.MouseEnter += (s, e) => OnMouseEnter(null);
				AdornerLayer.Add(LegendOverlay);
			}
		}

		/// <summary>
		/// Follows the same pattern as AddLegend for the scale bar, creating a new adorner whenever
		/// the current one is missing.
		/// </summary>
		void AddScaleBar()
		{
			var adorners = AdornerLayer.GetAdorners(this);
			if (adorners == null || !adorners.Contains(ScaleBar))
			{
				ScaleBar = new ScaleBarAdorner(this, ViewModel.ScaleBar);
				AdornerLayer.Add(ScaleBar);
			}
		}

		/// <summary>
		/// Accepts null and never adds an adorner that is already on the layer.
		/// </summary>
		void AddAdorner(Adorner adorner)
		{
			if (adorner is null)
				return;

			var adorners = AdornerLayer.GetAdorners(this);
			if (adorners == null || !adorners.Contains(adorner))
			{
				Logger.Instance.DebugFormat("Adding adorner {0}", adorner);
				AdornerLayer.Add(adorner);
			}
		}

		/// <summary>
		/// Accepts null; removing an adorner that is not on the layer does nothing.
		/// </summary>
		void RemoveAdorner(Adorner adorner)
		{
			if (adorner is null)
				return;

			var adorners = AdornerLayer.GetAdorners(this);
			if (adorners != null && adorners.Contains(adorner))
			{
				AdornerLayer.Remove(adorner);
			}
		}

		#endregion

		#region "Touch Manipulation"
		/// <summary>
		/// Makes this control the manipulation container, so deltas come in its coordinates, and
		/// marks the event handled.
		/// </summary>
		private void GraphView_ManipulationStarting(object sender, ManipulationStartingEventArgs e)
		{
			e.ManipulationContainer = this;
			e.Handled = true;
		}

		private void GraphView_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
		{
			e.Handled = true;
		}

		/// <summary>
		/// Handle the manipulations that are happening in this view
		/// </summary>
		private void GraphView_ManipulationDelta(object sender, ManipulationDeltaEventArgs e)
		{
			// Touch gestures scale, twist or turn the view. Without a tool strip, the Rotate tool
			// is assumed.
			var vmGraphView = DataContext as VMGraphView;
			CMWindowTool tool = (vmGraphView.ToolStrip != null ? vmGraphView.ToolStrip.CurrentTool : CMWindowTool.Rotate);
			bool redraw = false;

			// Handle scale
			float scaleChange = (float)e.DeltaManipulation.Scale.X;
			// Pinch scaling applies whenever the factor differs from 1 by more than 1e-5, whatever
			// the tool.
			if (scaleChange < 1 - 1E-5 || scaleChange > 1 + 1E-5)
			{
				ViewModel.Scale(scaleChange, false);
				redraw = true;
			}

			// Handle rotation
			const double epsilon = 1E-5;
			if (Math.Abs(e.DeltaManipulation.Rotation) > epsilon)
			{
				// Twisting turns the view about the viewing axis, with the angle negated, and only
				// with the rotate tools.
				if (tool == CMWindowTool.Rotate || tool == CMWindowTool.RotateSelection)
				{
					ViewModel.Rotate(0, 0, -e.DeltaManipulation.Rotation, false);
					redraw = true;
				}
			}

			// Handle translation
			if (!redraw && e.DeltaManipulation.Translation.Length > 0.0)
			{
				// A drag turns the view only when this delta neither scaled nor twisted. With
				// m_dpiX and m_dpiY at their default of 96 the divisor is 1, so a horizontal drag
				// of ActualHeight DIPs turns 360 degrees.
				if (tool == CMWindowTool.Rotate || tool == CMWindowTool.RotateSelection)
				{
					// 96 DPI is not a standard anymore, we need up to 4K in Retina Mode
					var DpiX = m_dpiX;
					var DpiY = m_dpiY;

					double dy = e.DeltaManipulation.Translation.X / (96.0 / DpiX);
					double dx = e.DeltaManipulation.Translation.Y / (96.0 / DpiY);
					dy /= ActualHeight;
					dy *= 360.0;
					dx /= ActualWidth;
					dx *= 360.0;
					ViewModel.Rotate(dx, dy, 0, false);
				}
			}

			e.Handled = true;

			// Same throttle as mouse moves: at most one redraw per DrawTime milliseconds. Deltas
			// in between change the view model without drawing.
			if (System.DateTime.Now.Subtract(LastManipulationTime).TotalMilliseconds >= ViewModel.DrawTime)
			{
				ViewModel.Draw(false);
				LastManipulationTime = System.DateTime.Now;
			}
		}

		private void GraphView_InertiaStarting(object sender, ManipulationInertiaStartingEventArgs e)
		{
			// Decelerations are in DIPs or degrees per millisecond squared. Expansion slows at
			// 9.6e-6 DIP/ms², which is 0.1 inch per second squared; rotation slows at 720 degrees
			// per second squared.
			e.ExpansionBehavior.DesiredDeceleration = 0.1 * 96.0 / (1000.0 * 1000.0);
			e.RotationBehavior.DesiredDeceleration = 720.0 / (1000.0 * 1000.0);
			e.Handled = true;
		}

		#endregion
	}
}
