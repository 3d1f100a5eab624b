using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

using AlreDor.CMGraphics;
using AlreDor.Model;
using AlreDor.Services;
using AlreDor.Utils;
using CMUtils;
using GlmNet;
using Prism.Commands;
using Prism.Events;
using Prism.Ioc;
using Prism.Mvvm;
using log4net.Plugin;
using Xceed.Wpf.Toolkit;
using Point = System.Windows.Point;
using Size = System.Windows.Size;
using Vector = System.Windows.Vector;

namespace AlreDor.ViewModel
{
	public partial class VMGraphView : BindableBase
    {
        // MODEL
        /// <summary>
		/// Base class that draws on the screen
		/// </summary>
		public CMIGraphicsEngine GraphicsEngine
		{
			get => _GraphicsEngine;
			private set
			{
				if (Equals(_GraphicsEngine, value)) return;
				_GraphicsEngine = value;

				OnPropertyChanged(nameof(GraphicsEngine));
			}
		}
		private CMIGraphicsEngine _GraphicsEngine;

		/// <summary>
		/// The structure that is selected
		/// </summary>
		public CMStructure PrimarySelection
		{
			get => _PrimarySelection;
			set
			{
				if (Equals(_PrimarySelection, value)) return;
				_PrimarySelection = value;

				OnPropertyChanged(nameof(PlotSpecs));
				OnPropertyChanged(nameof(CurrentScale));
				OnPropertyChanged(nameof(NumMinorTicks));
				OnPropertyChanged(nameof(TickLabelInterval));
				OnPropertyChanged(nameof(HiliteColor));
				OnPropertyChanged(nameof(PrimarySelection));
			}
		}
		private CMStructure _PrimarySelection;

		/// <summary>
		/// Toolstrip showing what display options are being used
		/// </summary>
		public VMToolStrip ToolStrip
		{
			get => _ToolStrip;
			protected set
			{
				if (Equals(_ToolStrip, value)) return;
				_ToolStrip = value;

				OnPropertyChanged(nameof(ToolStrip));
			}
		}
		private VMToolStrip _ToolStrip;

		/// <summary>
		/// Structure legend
		/// </summary>
		public VMLegend Legend
		{
			get => _Legend;
			protected set
			{
				if (Equals(_Legend, value)) return;
				_Legend = value;

				OnPropertyChanged(nameof(Legend));
			}
		}
		private VMLegend _Legend;

		/// <summary>
		/// Scale bar
		/// </summary>
		public VMScaleBar ScaleBar
		{
			get => _ScaleBar;
			protected set
			{
				if (Equals(_ScaleBar, value)) return;
				_ScaleBar = value;

				OnPropertyChanged(nameof(ScaleBar));
			}
		}
		private VMScaleBar _ScaleBar;

		/// <summary>
		/// Spin Angles vector
		/// </summary>
		public CMVector SpinAngles
		{
			get => _SpinAngles;
			set
			{
				if (Equals(_SpinAngles, value)) return;
				_SpinAngles = value;

				OnPropertyChanged(nameof(SpinAngleX));
				OnPropertyChanged(nameof(SpinAngleY));
				OnPropertyChanged(nameof(SpinAngleZ));
				OnPropertyChanged(nameof(SpinAngles));
			}
		}
		private CMVector _SpinAngles;

		/// <summary>
		/// Spin oscillation mode flag
		/// </summary>
		public bool SpinOscillationMode
		{
			get => _SpinOscillationMode;
			set
			{
				if (_SpinOscillationMode == value) return;
				_SpinOscillationMode = value;

				OnPropertyChanged(nameof(SpinOscillationMode));
			}
		}
		private bool _SpinOscillationMode;

		/// <summary>
		/// Spin one revolution mode flag
		/// </summary>
		public bool SpinOneRevolution
		{
			get => _SpinOneRevolution;
			set
			{
				if (_SpinOneRevolution == value) return;
				_SpinOneRevolution = value;

				OnPropertyChanged(nameof(SpinOneRevolution));
			}
		}
		private bool _SpinOneRevolution;

		/// <summary>
		/// Spin oscillation mode period
		/// </summary>
		public double SpinOscillationPeriod
		{
			get => _SpinOscillationPeriod;
			set
			{
				if (_SpinOscillationPeriod == value) return;
				_SpinOscillationPeriod = value;

				OnPropertyChanged(nameof(SpinOscillationPeriod));
			}
		}
		private double _SpinOscillationPeriod;

		public bool SpinLockRotationAxis
		{
			get => _SpinLockRotationAxis;
			set
			{
				if (_SpinLockRotationAxis == value) return;
				_SpinLockRotationAxis = value;

				OnPropertyChanged(nameof(SpinLockRotationAxis));
			}
		}
		private bool _SpinLockRotationAxis;

		public bool SpinRestoreOrientation
		{
			get => _SpinRestoreOrientation;
			set
			{
				if (_SpinRestoreOrientation == value) return;
				_SpinRestoreOrientation = value;

				OnPropertyChanged(nameof(SpinRestoreOrientation));
			}
		}
		private bool _SpinRestoreOrientation;

		public double SpinAngleX
		{
			get => SpinAngles.X;
			set
			{
				if (SpinAngleX == value) return;
				SpinAngles.X = value;

				OnPropertyChanged(nameof(SpinAngleX));
			}
		}

		public double SpinAngleY
		{
			get => SpinAngles.Y;
			set
			{
				if (SpinAngleY == value) return;
				SpinAngles.Y = value;

				OnPropertyChanged(nameof(SpinAngleY));
			}
		}

		public double SpinAngleZ
		{
			get => SpinAngles.Z;
			set
			{
				if (SpinAngleZ == value) return;
				SpinAngles.Z = value;

				OnPropertyChanged(nameof(SpinAngleZ));
			}
		}

		public double AnimationTimerPerStructure
		{
			get => AnimationTime.TotalSeconds;
			set
			{
				if (AnimationTimerPerStructure == value) return;
				SetAnimationFrameDelay(value);

				OnAnimationTimerPerStructureChanged();
				OnPropertyChanged(nameof(AnimationTimerPerStructure));
			}
		}

		public bool AnimationLoopBackAndForth
		{
			get => _AnimationLoopBackAndForth;
			set
			{
				if (_AnimationLoopBackAndForth == value) return;
				_AnimationLoopBackAndForth = value;

				OnAnimationLoopBackAndForthChanged();
				OnPropertyChanged(nameof(AnimationLoopBackAndForth));
			}
		}
		private bool _AnimationLoopBackAndForth;

		public bool AnimationSyncScale
		{
			get => _AnimationSyncScale;
			set
			{
				if (_AnimationSyncScale == value) return;
				_AnimationSyncScale = value;

				OnPropertyChanged(nameof(AnimationSyncScale));
			}
		}
		private bool _AnimationSyncScale;

		public bool AnimationSyncRotation
		{
			get => _AnimationSyncRotation;
			set
			{
				if (_AnimationSyncRotation == value) return;
				_AnimationSyncRotation = value;

				OnPropertyChanged(nameof(AnimationSyncRotation));
			}
		}
		private bool _AnimationSyncRotation;

		public bool AnimationAutoRotate
		{
			get => _AnimationAutoRotate;
			set
			{
				if (_AnimationAutoRotate == value) return;
				_AnimationAutoRotate = value;

				OnAnimationAutoRotateChanged();
				OnPropertyChanged(nameof(AnimationAutoRotate));
			}
		}
		private bool _AnimationAutoRotate;

		public ICommand AnimationPresetCommand
		{
			get => _AnimationPresetCommand;
			private set
			{
				if (Equals(_AnimationPresetCommand, value)) return;
				_AnimationPresetCommand = value;

				OnPropertyChanged(nameof(AnimationPresetCommand));
			}
		}
		private ICommand _AnimationPresetCommand;

		public ICommand SlideshowPresetCommand
		{
			get => _SlideshowPresetCommand;
			private set
			{
				if (Equals(_SlideshowPresetCommand, value)) return;
				_SlideshowPresetCommand = value;

				OnPropertyChanged(nameof(SlideshowPresetCommand));
			}
		}
		private ICommand _SlideshowPresetCommand;

		public ICommand AnimationSpeedCommand
		{
			get => _AnimationSpeedCommand;
			private set
			{
				if (Equals(_AnimationSpeedCommand, value)) return;
				_AnimationSpeedCommand = value;

				OnPropertyChanged(nameof(AnimationSpeedCommand));
			}
		}
		private ICommand _AnimationSpeedCommand;

		/// <summary>
		/// Index of current frame
		/// </summary>
		public int FrameIndex
		{
			get => _FrameIndex;
			set
			{
				if (_FrameIndex == value) return;
				_FrameIndex = value;

				OnPropertyChanged(nameof(FrameIndex));
			}
		}
		private int _FrameIndex;

		/// <summary>
		/// Number of frames
		/// </summary>
		public int FrameCount => Structures.Count - 1;

		/// <summary>
		/// default plot settings (for use when there is no structure)
		/// </summary>
		private CMPlotSpecs DefaultPlotSpecs = new CMPlotSpecs();

		/// <summary>
		/// Plot settings for the selected structure
		/// </summary>
		public CMPlotSpecs PlotSpecs
		{
			get
			{
				if (PrimarySelection != null)
					return PrimarySelection.PlotSpecs;
				else
					return DefaultPlotSpecs;
			}
		}

		/// <summary>
		/// (post-zoom) scale
		/// </summary>
		public double CurrentScale => PlotSpecs.Scale;

		/// <summary>
		/// Number of minor ticks used by the ruler
		/// </summary>
		public int NumMinorTicks => PlotSpecs != null ? PlotSpecs.NumMinorTicks : 0;

		/// <summary>
		/// Tick label interval used by the ruler
		/// </summary>
		public float TickLabelInterval => PlotSpecs != null ? PlotSpecs.TickLabelInterval : 0;

		/// <summary>
		/// Width of the image
		/// </summary>
		public double ActualWidth
		{
			get => _ActualWidth;
			set
			{
				if (_ActualWidth == value) return;
				_ActualWidth = value;

				OnPropertyChanged(nameof(BackingScaleFactor));
				OnActualWidthChanged();
				OnPropertyChanged(nameof(ActualWidth));
			}
		}
		private double _ActualWidth;

		/// <summary>
		/// Height of the image
		/// </summary>
		public double ActualHeight
		{
			get => _ActualHeight;
			set
			{
				if (_ActualHeight == value) return;
				_ActualHeight = value;

				OnActualHeightChanged();
				OnPropertyChanged(nameof(ActualHeight));
			}
		}
		private double _ActualHeight;

		/// <summary>
		/// Width of the image at 96 DPI
		/// </summary>
		public double ActualWidthResolutionIndependent
		{
			get => _ActualWidthResolutionIndependent;
			set
			{
				if (_ActualWidthResolutionIndependent == value) return;
				_ActualWidthResolutionIndependent = value;

				OnPropertyChanged(nameof(BackingScaleFactor));
				OnPropertyChanged(nameof(ActualWidthResolutionIndependent));
			}
		}
		private double _ActualWidthResolutionIndependent;

		/// <summary>
		/// Height of the image at 96 DPI
		/// </summary>
		public double ActualHeightResolutionIndependent
		{
			get => _ActualHeightResolutionIndependent;
			set
			{
				if (_ActualHeightResolutionIndependent == value) return;
				_ActualHeightResolutionIndependent = value;

				OnPropertyChanged(nameof(ActualHeightResolutionIndependent));
			}
		}
		private double _ActualHeightResolutionIndependent;

		/// <summary>
		/// Ratio of high-DPI display to normal DPI (1 for normal, 2 for retina)
		/// </summary>
		public double BackingScaleFactor => (ActualWidth / ActualWidthResolutionIndependent);

		/// <summary>
		/// Screen units per ortho unit: the plot scale, in the units of the view's own size.
		/// </summary>
		public double ScreenScale() => CurrentScale / BackingScaleFactor;

		/// <summary>
		/// Highlight color - use value from active plot specs.
		/// </summary>
		public CMColor HiliteColor => PlotSpecs.HiliteColor;

		/// <summary>
		/// Time to redraw the image, in seconds
		/// </summary>
		public double DrawTime
		{
			get => _DrawTime;
			private set
			{
				if (_DrawTime == value) return;
				_DrawTime = value;

				OnPropertyChanged(nameof(DrawTime));
			}
		}
		private double _DrawTime;

		/// <summary>
		/// Mouse button state
		/// </summary>
		public bool IsMouseDown
		{
			get => _IsMouseDown;
			set
			{
				if (_IsMouseDown == value) return;
				_IsMouseDown = value;

				OnPropertyChanged(nameof(IsMouseDown));
			}
		}
		private bool _IsMouseDown;

		public IEnumerable<CMStructure> VisibleStructures
			=> Structures.Where((CMStructure s) => s.Visible);

        // VIEW-MODEL

        /// <summary>
        /// View-Model for graph
        /// </summary>
        public VMGraphView()
		{
			if (!DesignerProperties.GetIsInDesignMode(new DependencyObject()))
			{
				EventAggregator = ContainerLocator.Container.Resolve<IEventAggregator>();
				DisplayMessage = ContainerLocator.Container.Resolve<IDisplayMessage>();
				NavigationService = ContainerLocator.Container.Resolve<INavigationService>();

				HiliteColorEvent = EventAggregator.GetEvent<HiliteColorEvent>();

				Preferences = Preferences<CMPreferences>.Load();
			}

			GraphicsEngine = new CMGraphicsEngine();            //CREATE GRAPHICS ENGINE

			Structures = new List<CMStructure>();               //LIST OF STRUCTURES IN GRAPH

			Legend = null;
            ToolStrip = null;

			ScaleBar = new VMScaleBar();

			//CREATE SPIN ANGLES & SETTINGS
			SpinOscillationMode = false;
			SpinOscillationPeriod = 8;
			SpinOneRevolution = false;
			SpinAngles = new CMVector(0, 1, 0);
			SpinLockRotationAxis = false;
			SpinRestoreOrientation = false;
			AnimationLoopBackAndForth = true;
			AnimationSyncScale = true;
			AnimationSyncRotation = false;
			AnimationAutoRotate = false;
			AnimationPaused = false;

			AnimationPresetCommand = new DelegateCommand(() =>
			{
				AnimationTimerPerStructure = 0.05;
				AnimationLoopBackAndForth = true;
				AnimationSyncScale = true;
				AnimationSyncRotation = true;
				AnimationAutoRotate = false;
			});
			SlideshowPresetCommand = new DelegateCommand(() =>
			{
				AnimationTimerPerStructure = 5;
				AnimationLoopBackAndForth = false;
				AnimationSyncScale = false;
				AnimationSyncRotation = false;
				AnimationAutoRotate = true;
			});
			AnimationSpeedCommand = new DelegateCommand<string>((string fps) =>
			{
				if (double.TryParse(fps, out var val))
					AnimationTimerPerStructure = 1 / val;
			});

			_HiliteColor = null;
			IsMouseDown = false;
        }

        public void SetLegend(VMLegend legend)
        {
            Legend = legend;
        }

		/// <summary>
		/// Clear all structures from the collection
		/// </summary>
		public void ClearStructures()
		{
			Structures.Clear();
			PrimarySelection = null;
		}

		/// <summary>
		/// Remove a structure from the collection
		/// </summary>
		/// <param name="structure"></param>
		public void RemoveStructure(CMStructure structure)
		{
			if (PrimarySelection == structure)
				PrimarySelection = null;
			Structures.Remove(structure);
		}

		/// <summary>
		/// Adds the specified structure to the next index.
		/// </summary>
		/// <param name="structure"></param>
		public void AddStructure(CMStructure structure)
		{
			Structures.Add(structure);
		}

        /// <summary>
        /// Adds the structure in the preferred index position
        /// </summary>
        /// <param name="structure"></param>
        /// <param name="startIndex"></param>
        public void AddStructure(CMStructure structure, int startIndex)
        {
            // Duplicates are skipped here but not by the single-argument overload.
            if (!Structures.Contains(structure))
                Structures.Insert(startIndex, structure);
        }

		/// <summary>
		/// Replaces the current Structures with the provided list
		/// </summary>
		/// <param name="structures"></param>
		public void SetStructures(IEnumerable<CMStructure> structures)
		{
			// Replaces the list reference; PrimarySelection is left as it is, even when it is not
			// in the new list.
			Structures = structures.ToList();
		}

		/// <summary>
		/// calculate new optimal view distance and redraw
		/// </summary>
		public void RequestUpdateViewDistance()
		{
			if (PlotSpecs.UsePerspective && PlotSpecs.AutoCalculateViewDistance)
			{
				UpdateViewDistance();
			}
		}

		/// <summary>
		/// Sets the view distance for the current structure,
		/// in accordance with the user's preference for
		/// how far the eyes should be (in cm) from the object
		/// being viewed.
		/// </summary>
		private void UpdateViewDistance()
		{
			var newDistance = CalculateViewDistance();

			PlotSpecs.ViewDistance = newDistance;

			foreach (var structure in VisibleStructures.ToList())
            {
				structure.PlotSpecs.ViewDistance = newDistance;
			}
		}

		/// <summary>
		/// convert user preference to pixels
		/// </summary>
		/// <returns></returns>
		private double CalculateViewDistance()
		{
			// The view width in device-independent units is divided by the DPI to get a physical
			// width; the user preference is converted from metres to inches.
			var res = VelriRia.WindowsUtil.GetDPI().Value.Width;

			var w = ActualWidth;
			var actualWidthCm = ActualWidthResolutionIndependent / res;

			var userFactor = Preferences.UserPreferences.UserViewDistance * 100 / 2.54;
			var viewDistanceFactor = 0.5 * actualWidthCm / userFactor;

			var scale = PlotSpecs.Scale;
			var scaledImg = w / scale;

			var viewDistancePx = scaledImg / viewDistanceFactor;

			if (PlotSpecs.UseRedBlueStereo())
			{
				var standoutPx = 2 * PlotSpecs.StereoStandout / scale;
				var standoutScaled = standoutPx / viewDistanceFactor;
				// In red/blue stereo the viewing distance is shortened by the scaled stand-out so
				// the image appears in front of the screen.
				viewDistancePx -= standoutScaled;
			}

			return viewDistancePx;
		}

		/// <summary>
		/// Clear the screen
		/// </summary>
		public void ClearScreen()
		{
			GraphicsEngine.ClearScreen();
		}

		/// <summary>
		/// Clears any highlights on structure
		/// </summary>
		public void ClearHighlights()
		{
			GraphicsEngine.ClearHighlights();
		}

		/// <summary>
		/// Clears any highlights on polyhedra
		/// </summary>
		public void ClearPolyHighlights()
		{
			GraphicsEngine.ClearPolyHighlights();
		}

		/// <summary>
		/// Query the graphic engine to draw the visible structures with the plot settings of
		/// the selected structure.
		/// </summary>
		public virtual void Draw(bool onlyRedraw = false)
		{
			// A shown surface whose points were cleared (RequestNewSurface) is rebuilt once, as
			// switching it on does.
			foreach (var structure in VisibleStructures.Where(s => s.ShowSurface && s.SurfacePoints == null).ToList())
				structure.ReconstructSurface(CMElements.VanDerWaalsRadiusForElement, ContainerLocator.Container.Resolve<IProgressBarService>());
			GraphicsEngine.DrawWithPlotSpecs(PlotSpecs, VisibleStructures, IsAnimating, onlyRedraw);
			// Every change of scale ends in a draw: the ruler reads the scale and ticks again.
			OnPropertyChanged(nameof(CurrentScale));
			OnPropertyChanged(nameof(NumMinorTicks));
			OnPropertyChanged(nameof(TickLabelInterval));
		}

		/// <summary>
		/// Query the graphic engine to draw the annotations. If any structures are also
		/// visible they will be combined with the primary structure's annotation into a
		/// sorted list and drawn in sequence.
		/// </summary>
		public virtual void DrawAnnotations()
		{
			GraphicsEngine.DrawAnnotations(PrimarySelection, VisibleStructures);
		}

		/// <summary>
		/// Examine the annotations to see if any are in the state 'editing', which means
		/// that we are inside the temporary text block and awaiting the final click.
		/// </summary>
		/// <returns>true if currently entering text and we are awaiting the final click.</returns>
		public bool IsEditingAnnotation()
		{
			if (PrimarySelection == null)
				return false;

			var ant = PrimarySelection.Annotations
				.Where(a => a is CMAnnotationText)
				.Cast<CMAnnotationText>()
				.FirstOrDefault(a => a.IsEditing);

			if (ant == null)
				return false;

			return true;
		}

		/// <summary>
		/// Constructs the polygon for the supplied CMPolyhedron. The polygon is only
		/// constructed for the vertices that are on the outside - in crowded environments
		/// where polyhedra are squeezed together some fraction of the polyhedron may be
		/// invisible (covered by adjacent units). This method filters out those interior
		/// vertices.
		/// </summary>
		/// <param name="poly"></param>
		/// <param name="structure"></param>
		/// <returns></returns>
        public List<Point> PolygonForPolyhedron(CMPolyhedron poly, CMStructure structure)
        {
			List<Point> polygonPoints = new List<Point>();
			
            List<CMAtom> vertices = poly.Vertices;
			foreach (var vertex in vertices)
			{
				// A vertex counts as part of the outline only if no face that excludes it covers
				// its screen point.
				bool hole = true;
				var vertexPt = ScreenPointForAtom(vertex, structure);

				foreach (List<CMAtom> face in poly.Faces)
				{
					// no need to examine faces which have this vertex
					if (face.Contains(vertex))
						continue;

					// OK - convert the points on this face to a polygon
					List<Point> facePoints = new List<Point>();
					foreach(var atom in face)
					{
						facePoints.Add(ScreenPointForAtom(atom, structure));
					}
					if (facePoints.ToArray().PolygonContainsPoint(vertexPt))
					{
						hole = false;
						break;
					}
				}
				if (hole)
				{
					polygonPoints.Add(vertexPt);
                }
			}
			return polygonPoints.SortPointsInPolygon();
        }

        /// <summary>
        /// Resize if in float
        /// </summary>
        public void Resize()
        {
			NavigationService.ShowPlaybackControlsWindow(true);
        }

		/// <summary>
		/// generate an image suitable for preview in open/save dialogs and for the clipboard
		/// </summary>
		public CMImage PreviewImage()
		{
			try
			{
				return new CMImage(CMPreviewGraphicsEngine.Instance.ImageForStructures(
					VisibleStructures.ToList(),
					GraphicsEngine.ActivePlotSpecs,
					new System.Drawing.Size((int)ActualWidth, (int)ActualHeight))
				);
			}
			catch (Exception ex)
			{
				Logger.Instance.ErrorFormat("Document preview exception: {0}", ex.ToString());
				return null;
			}
		}

        /// <summary>
        /// Updates the red/blue image preview and replots all structures.
        /// </summary>
        protected virtual void ReplotAndUpdatePreview(bool onlyRedraw = false)
        {
            // During auto-rotation the rotation thread waits for each draw, so the steps cannot
            // queue up faster than they are drawn. The token lets StopAutoRotation break that
            // wait.
            if (IsAutoRotating && RotationThreadCancellation != null)
            {
                try
                {
					if (Application.Current != null)
					{
						var future = Application.Current.Dispatcher.InvokeAsync(() =>
							Draw(false), System.Windows.Threading.DispatcherPriority.Input, RotationThreadCancellation.Token);
						future.Wait();
					}
                }
                catch (Exception ex)
                {
                    Logger.Instance.WarnFormat("Rotate exception: {0}", ex.ToString());
                }
            }
            else Application.Current.Dispatcher.InvokeAsync(() => Draw(false));
        }

		/// <summary>
		/// Chooses an appropriate value for plot scaling so that all visible structures
		/// will fit upon the main window with room to spare.
		/// 
		/// Use document properties to determine how must screen space to leave at the
		/// edges.
		/// </summary>
		/// <param name="maxDim">The maximum size of the resulting image.</param>
		/// <returns>Scaling factor to use.</returns>
		private double CalculateScaleToFitLength(double maxDim)
		{
			double w = ActualWidth;
			double h = ActualHeight;

			double currentMaxImageSide;
			// The shorter side is used so the fitted length fits in both directions; for example a
			// 400 px height and a maxDim of 20 give 20.
			if (w > h)
				currentMaxImageSide = h / maxDim;
			else
				currentMaxImageSide = w / maxDim;

			return currentMaxImageSide;
		}

		/// <summary>
		/// Reconfigures the graph engine for the current image size.
		/// </summary>
		private void ApplyNewScale(float scale)
		{
			int w = (int)ActualWidth;
			int h = (int)ActualHeight;

			GraphicsEngine.ViewportWidth = w;
			GraphicsEngine.ViewportHeight = h;
			GraphicsEngine.ImageWidth = w;
			GraphicsEngine.ImageHeight = h;
		}

		void OnActualHeightChanged()
		{
			if (Legend != null)
				Legend.MaxHeight = ActualHeight;
		}

		void OnActualWidthChanged()
		{
			if (Legend != null)
				Legend.MaxWidth = ActualWidth;
		}

		//AUTO ROTATION PROPERTIES AND METHODS

		/// <summary>
		/// Our CancellationToken.
		/// </summary>
        public CancellationTokenSource RotationThreadCancellation { get; protected set; }

		/// <summary>
		/// Reset auto-rotation bookkeeping to account for changes in spin settings
		/// </summary>
		public void ResetAutoRotate()
		{
			bool running = IsAutoRotating;
			if (running)
				StopAutoRotation();

			CalculateMaxRotations();

			if (running)
				StartAutoRotation();
		}

		/// <summary>
		/// Calculate the max rotations that are needed.
		/// </summary>
		private void CalculateMaxRotations()
		{
			if (SpinOscillationMode)
			{
				var angle = SpinAngles.Magnitude();
				// The period is divided by the step size to get a step count; NumRotations starts
				// at half of it so the first swing, which begins at the rest position, covers only
				// half the arc.
				MaxRotations = MathExtension.NearestInteger(
					SpinOscillationPeriod / angle);
				NumRotations = MaxRotations / 2;
			}
			else if (SpinOneRevolution)
			{
				var rateSquared =
					SpinAngles.X * SpinAngles.X +
					SpinAngles.Y * SpinAngles.Y +
					SpinAngles.Z * SpinAngles.Z;

				// rate zero means animation mode off
				if (rateSquared > 0.01)
				{
					MaxRotations = MathExtension.NearestInteger(360 / Math.Sqrt(rateSquared));
				}
				NumRotations = 0;
			}
			else
			{
				MaxRotations = 0;
				NumRotations = 0;
			}
		}

		/// <summary>
		/// Toggle an automatic rotation of the current model to the user.
		/// </summary>
		/// <param name="autoStop"></param>
		public void AutoRotate(Action autoStop = null)
		{
			AutoStopRotate = autoStop;
			if (IsAutoRotating)
			{
				StopAutoRotation();
			}
			else
			{
				StartAutoRotation();
			}
		}

		/// <summary>
		/// Start the rotation thread.
		/// </summary>
		private void StartAutoRotation()
		{
			// for speed, cache rotation matrix, axis, and angle
			CMStructure structure = PrimarySelection;

			if (structure == null)
				return;

			// save lattice rotation matrices so that we can restore if use wants
			SaveOrientationMatrices();

			// do setup for rotation
			CalculateMaxRotations();

			// The spin axis is stored in structure coordinates so the axis can turn with the
			// lattice when it is not locked.
			CMMatrix mat = structure.OriMat;
			CMMatrix invmat;
			mat.Invert(out invmat);

			// save current angles and rotation matrix that implements them for speed
			OrthoRotationAxis = SpinAngles.Clone();

			// the instantaneous axis is the inverse applied to the ortho axis
			StructureRotationAxis = CMMatrixMath.MultiplyVector(invmat, OrthoRotationAxis);

			// save the current angle so increments don't spoil it
			DeltaTheta = SpinAngles.Magnitude();

			// clear the flag to stop rotating
			RotationCompleted = false;

			// OK now make a thread to rotate the structure in the background
			RotationThread = new Thread(DoRotateThread) { IsBackground = true, Name = "RotationThread" };
            RotationThread.Start();

			RaisePropertyChanged(nameof(IsAutoRotating));
		}

		/// <summary>
		/// Stop the rotation thread, if running.
		/// </summary>
		public void StopAutoRotation()
		{
			if (!IsAutoRotating)
				return;

			// kill rotation thread if running
			if (RotationThread != null)
			{
				// set the flag to TRUE so that the running thread will exit soon
				RotationCompleted = true;

				if (RotationThreadCancellation != null) RotationThreadCancellation.Cancel();

				// test if the animation thread has exited
				if (RotationThread.IsAlive)
					RotationThread.Join();

				RotationThread = null;
                RotationThreadCancellation = null;
			}

			// ResetAutoRotate sees IsAutoRotating as false at this point, so it only recomputes
			// the step counts and does not start a new rotation.
			ResetAutoRotate();

			// auto stop could want to restore orientations
			if (SpinRestoreOrientation)
			{
				CMStructure structure = PrimarySelection;
				CMVector spinAxis = null;

				// if we are supposed to stick with the structure's ortho axis
				if (structure != null && !SpinLockRotationAxis)
				{
					// need to take the ortho axis through the structure orientation matrix
					// to find the inherent structure angle that we are going to impose on
					// the structure after we put it back into place
					CMMatrix mat = structure.OriMat;
					CMMatrix invmat;
					mat.Invert(out invmat);

					// current ortho angles
					CMVector orthoAngles = SpinAngles;

					spinAxis = CMMatrixMath.MultiplyVector(invmat, orthoAngles);
				}

				// OK, put the structure back where it was
				RestoreOrientationMatrices();

				// do we need to restore the angles text in the spin controls, too?
				// better do it now, redun is normal if not lock mode
				if (structure != null && !SpinLockRotationAxis)
				{
					CMMatrix mat = structure.OriMat;
					CMVector newAngles = CMMatrixMath.MultiplyVector(mat, spinAxis);

					// these properties are bound to the UI
					SpinAngleX = newAngles.X;
					SpinAngleY = newAngles.Y;
					SpinAngleZ = newAngles.Z;
				}
			}

			RaisePropertyChanged(nameof(IsAutoRotating));
		}

		public bool IsAutoRotating
		{
			get
			{
				// Auto-rotation counts as running exactly while RotationThread is non-null;
				// StopAutoRotation clears it only after the thread has been joined.
				return (RotationThread != null);
			}
		}

		/// <summary>
		/// Method for rotation thread.
		/// </summary>
		private void DoRotateThread()
		{
			// Used to cancel the task if hold condition fails
            RotationThreadCancellation = new CancellationTokenSource();

			// make sure the structure has a chance to be seen
			Thread.Sleep(100);

			while (!RotationCompleted)
			{
				int time1 = Environment.TickCount;

				// rotate by fixed number of degrees one time
				DoRotate();

				time1 = Environment.TickCount - time1;
				// Targets one step every 100 ms: a step that took 30 ms sleeps 70 ms, and a step
				// longer than 100 ms does not sleep at all.
				int pause = 100 - time1;
				if (pause < 0)
					pause = 0;

				try
				{
					Thread.Sleep(pause);
				}
				catch
				{
				}
			}
		}

		/// <summary>
		/// Rotate the structure by a fixed amount.
		/// </summary>
		private void DoRotate()
		{
			// In one-revolution mode the stopwatch restarts at each lap so the logged elapsed time
			// covers only the lap just finished.
			if (SpinOneRevolution && NumRotations == 0)
			{
				SpinStartDate = Stopwatch.StartNew();
			}

			// rotate by fixed amount about our chosen axis
			if (SpinLockRotationAxis)
			{
				RotateAboutOrthoVector(OrthoRotationAxis, DeltaTheta);
			}
			else
			{
				RotateAboutLatticeVector(StructureRotationAxis, PrimarySelection, DeltaTheta);
			}

			NumRotations++;           // count how many times we drew
			
			if (SpinOscillationMode)
			{
				// check for oscillation
				if (NumRotations > MaxRotations)
				{
					// reverse increment
					DeltaTheta *= -1;
					NumRotations = 0;
				}
			}
			else if (SpinOneRevolution)
			{
				// check for end of the only round
				if (NumRotations >= MaxRotations)
				{
					WindowLogger.Instance.InfoFormat("Autorotation through {0} steps took {1:F3} s", NumRotations, SpinStartDate.Elapsed.TotalSeconds);

					// reset and clear flag
					NumRotations = 0;

					// beginInvoke in case we have been called from the graph view
					// we really want to run without waiting around for completion
					// (we are not worried about xthreading here as we are about to
					//  be extinguished)
					Application.Current.Dispatcher.BeginInvoke(new Action(() =>
					{
                        AutoStopRotate?.Invoke();
                    }));
				}
			}
		}

		/// <summary>
		/// Takes a structure's rotation vector as coded in the spin
		/// angles and rotates the structure about it.
		/// </summary>
		/// <param name="structureRotationAxis"></param>
		/// <param name="theStructure"></param>
		/// <param name="theta"></param>
		private void RotateAboutLatticeVector(CMVector structureRotationAxis, CMStructure theStructure, double theta)
		{
			if (theStructure == null)
				return;

			// structure rotates with the lattice axis so need to calculate instantaneous axis 
			// as well
			CMMatrix mat = theStructure.OriMat;
			CMVector axisOrthoCoords = CMMatrixMath.MultiplyVector(mat, structureRotationAxis);

			// rotate by fixed amount about our chosen axis
			RotateAboutOrthoVector(axisOrthoCoords, theta);

			// now update angles for spin controls
			CMVector xOrthoAxis = new CMVector(1, 0, 0);
			CMVector yOrthoAxis = new CMVector(0, 1, 0);
			CMVector zOrthoAxis = new CMVector(0, 0, 1);

			// our current axis
			double angleinX = axisOrthoCoords.VectorsIncludedAngle(xOrthoAxis);
			double angleinY = axisOrthoCoords.VectorsIncludedAngle(yOrthoAxis);
			double angleinZ = axisOrthoCoords.VectorsIncludedAngle(zOrthoAxis);

			double newAngleX = theta * MathExtension.Cosd(angleinX);
			double newAngleY = theta * MathExtension.Cosd(angleinY);
			double newAngleZ = theta * MathExtension.Cosd(angleinZ);

			// update rotation text in spin pane
			SpinAngleX = newAngleX;
			SpinAngleY = newAngleY;
			SpinAngleZ = newAngleZ;
		}

		/// <summary>
		/// Rotates around the supplied ortho-vector by applying a ratation matrix.
		/// </summary>
		/// <param name="orthoRotationAxis"></param>
		/// <param name="theta"></param>
		public void RotateAboutOrthoVector(CMVector orthoRotationAxis, double theta)
		{
			// number of degrees to be rotated
			double azimuth = orthoRotationAxis.Bearing();
			double altitude = orthoRotationAxis.Elevation();

			//How to rotate a vector n degrees about an axis (x,y,z)
			// phi about z, theta about y, psi about x.
			//
			//STEP 1:
			// rotate frame so as to make axis coincident with z axis
			var m1 = CMMatrixMath.MatrixForRotation(0, 0, (90 - azimuth));
			var m2 = CMMatrixMath.MatrixForRotation(-altitude, 0, 0);

			//STEP 2: perform R = Rx(theta)
			var m3 = CMMatrixMath.MatrixForRotation(0, theta, 0);
			

			//STEP 3: Undo step 1
			var m4 = CMMatrixMath.MatrixForRotation(altitude, 0, 0);
			var m5 = CMMatrixMath.MatrixForRotation(0, 0, azimuth - 90);

			// OK, time to do the math...
			CMMatrix mFinal = new CMMatrix();

			mFinal = CMMatrixMath.MultiplyMatrix(m2, m1);
			mFinal = CMMatrixMath.MultiplyMatrix(m3, mFinal);
			mFinal = CMMatrixMath.MultiplyMatrix(m4, mFinal);
			mFinal = CMMatrixMath.MultiplyMatrix(m5, mFinal);

			ApplyRotationMatrix(mFinal);
		}

		/// <summary>
		/// Applies the supplied rotation matrix to the current ortho angles of the currently selected structure.
		/// </summary>
		/// <param name="rotMat"></param>
		private void ApplyRotationMatrix(CMMatrix rotMat)
		{
			// issue all structure rotations
			foreach (var structure in Structures.Where((CMStructure s) => !s.IsLocked))
			{
				// Hidden frames rotate together with the visible one only during synced animation,
				// so every frame keeps the same orientation as the playback moves through them.
				if (structure.Visible || (IsAnimating && AnimationSyncRotation))
				{
                    try
                    {
                        structure.ApplyRotationMatrix(rotMat);
                        structure.CompleteRotation();
                    }
                    catch (Exception)
                    {
                        
                    }
				}
			}

			// update bond cache, annotation positions, etc.
			ReplotAndUpdatePreview();
		}

		/// <summary>
		/// Take a snapshot of current structure rotations for possible later restore
		/// </summary>
		private void SaveOrientationMatrices()
		{
			SaveOrientationsForStructures = new Dictionary<CMStructure, CMMatrix>();

			foreach (CMStructure structure in Structures)
			{
				// The matrices are cloned because the rotation changes each OriMat as it runs.
				SaveOrientationsForStructures.Add(structure, structure.OriMat.Clone());
			}
		}

		/// <summary>
		/// Restores the rotation matrices.
		/// </summary>
		protected virtual void RestoreOrientationMatrices()
		{
			if (SaveOrientationsForStructures == null || SaveOrientationsForStructures.Count == 0)
			{
				Logger.Instance.DebugFormat("Error restoring orientation matrices");
				return;
			}

			// reset to original orientations
			foreach (CMStructure structure in Structures)
			{
				// try to get matrix
				CMMatrix mat;
				if (SaveOrientationsForStructures.TryGetValue(structure, out mat))
				{
					CMMatrix currentMat = structure.OriMat;

					// see if it has changed, only reset if it has
					if (!mat.AreEqual(currentMat))
					{
						structure.ApplyOrientationMatrix(mat);
						structure.ReplotAndUpdatePreview();
					}
				}
			}

			// once done we set it to no shapshot, this is so we can tell if something
			// changes the rotation matrices afterwards and that this variable is in a
			// valid state
			SaveOrientationsForStructures = null;
			
			// replot
			ReplotAndUpdatePreview();
		}

		/// <summary>
		/// Given the user moves the mouse we can calculate how much to rotate
		/// in terms of the effect on the ortho angles of the selected structure.
		/// </summary>
		/// <param name="xAmount"></param>
		/// <param name="yAmount"></param>
		/// <param name="zAmount"></param>
		/// <param name="redraw">flag to plot graph immediately</param>
		public virtual void Rotate(double xAmount, double yAmount, double zAmount, bool redraw = true)
		{
			// issue all structure rotations
			foreach (var structure in Structures.Where((CMStructure s) => !s.IsLocked))
			{
				if (structure.Visible || (IsAnimating && AnimationSyncRotation))
				{
					structure.Rotate((float)xAmount, (float)yAmount, (float)zAmount);
                    structure.CompleteRotation();
                }
			}

			// update cached structures
			if (redraw)
			{
				ReplotAndUpdatePreview();
			}
		}

		/// <summary>
		/// Used when the user drags the mouse and we want animation.
		///
		/// We break the mouse drag up into the same number of steps as it took
		/// to draw the last frame, and draw them all at once to achieve a smooth
		/// animation.
		///
		/// We make sure that the total animation time is always below the cutoff
		/// time of 500 ms.
		/// </summary>
		/// <param name="rX"></param>
		/// <param name="rY"></param>
		/// <param name="rZ"></param>
		/// <param name="requestAnimation"></param>
		public void RotateWithAnimation(double rX, double rY, double rZ, bool requestAnimation)
		{
			bool animate = false;

			if (requestAnimation)
			{
				// we accept animation for short draw times, but not for longer
				// draw times
				if (DrawTime < 0.5)
				{
					// if any of the X, Y or Z rotations is large
					if (Math.Abs(rX) > 5 || Math.Abs(rY) > 5 || Math.Abs(rZ) > 5)
					{
						animate = true;
					}
				}
			}

			if (animate)
			{
				// break up the move into small steps
				int steps = (int)(1 / DrawTime);

				if (steps > 10)
					steps = 10;

				// pad out the total time so we always use no more than 1/2 second
				// for the move
				double delay = 1 - (steps * DrawTime);

				// break up the move into ever smaller pieces
				double stepX = rX / (1 * steps);
				double stepY = rY / (1 * steps);
				double stepZ = rZ / (1 * steps);

				// here are our timed callbacks, using lambda-delegate variables
				for (int step = 0; step < steps; step++)
				{
					System.Threading.Timer timedCallbackInstance =
						new System.Threading.Timer(
							(state) =>
							{
								var op = Application.Current.Dispatcher.BeginInvoke(new Action(() =>
								{
                                    Rotate(stepX, stepY, stepZ, false);

									Draw(true);
							}));
                                // Each timer callback runs on a pool thread and blocks until the
                                // UI thread has drawn its step.
                                op.Wait();
							},
							null,

							TimeSpan.FromMilliseconds(delay / (1 * steps)),

							// prevent re-entrancy
							TimeSpan.FromMilliseconds(-1));
				}

				// will downsample when shorter delay than timespan
				StartRotationTimer();
			}
			else
			{
				Rotate(rX, rY, rZ, true);
			}
		}

		/// <summary>
		/// Start the rotation downsampling timer
		/// </summary>
		protected void StartRotationTimer()
		{
			if (RotationTimer == null)
			{
				RotationTimer = new System.Timers.Timer(
					((DrawTime != 0.0) ? DrawTime : 1)
					*
					10)     // ten times where we expect the critical draw time to be
				{AutoReset = false};

				RotationTimer.Elapsed += OnRotationTimer;
				RotationTimer.Start();
			}
			else
			{
				// Restarting the timer on every call pushes the final coherent redraw to just
				// after the last rotation event.
				RotationTimer.Stop();
				RotationTimer.Start();
			}
		}

		/// <summary>
		/// Process motion events
		/// </summary>
		/// <param name="o"></param>
		/// <param name="args"></param>
		private void OnRotationTimer(object o, ElapsedEventArgs args)
		{
			// user is not dragging
			if (!IsMouseDown)
			{
				var future = Application.Current.Dispatcher.BeginInvoke(new Action(() =>
				{
					// make coherent
					foreach (var structure in Structures.Where((CMStructure s) => !s.IsLocked))
					{
						if (structure.Visible)
						{
							// for fast rotation, our preceding Transformation calls did
							// not cache rotations, so we must do that now
							if (GraphicsEngine.UseFastRotationMode)
							{
								// A zero rotation makes the structure cache the transformations
								// that fast rotation mode skipped.
								structure.Rotate(0, 0, 0);
							}

							// now update bonds etc.
							structure.CompleteRotation();
						}
					}

					// reply and update preview in fast rotation mode
					if (GraphicsEngine.UseFastRotationMode)
						ReplotAndUpdatePreview(true);

					// update selection text in case an atom moved about
					PrimarySelection?.UpdateInfoPositions();
				}));

                future.Wait();
			}
			else
			{
				// postpone again for each event
				StartRotationTimer();
			}

			// never repeat, we do this to redraw
		}

		/// <summary>
		/// Stop the timer that is downsampling the screen
		/// </summary>
		public void StopRotationTimer()
		{
			if (RotationTimer != null)
			{
				RotationTimer.Stop();
			}
		}

		/// <summary>
		/// Reset the scale of the image.
		/// 
		/// Only trims down the scale if the current scale factor
		/// is too small to give reasonable zoom range.
		/// </summary>
		public double ResetScaleToFitContent()
		{
			if (IsAnimating)
			{
				double maxDim = 0;

				foreach (CMStructure structure in Structures)
				{
					structure.RedimensionPlot();

					if (structure.MaxDim > maxDim)
						maxDim = structure.MaxDim;
				}

				double scale = kDefaultScreenScale;
				if (maxDim > 0)
					scale = (float)CalculateScaleToFitLength(maxDim);

				// lock all scale factors together
				PlotSpecs.Scale = scale;
				ApplyNewScale((float)PlotSpecs.Scale);

				foreach (CMStructure structure in Structures)
				{
					// lock scale factors together
					structure.PlotSpecs.Scale = scale;
				}
			}
			else
			{
				CMRange xRangeTotal, yRangeTotal, zRangeTotal;

				// OK calculate an ortho box that contains the image with our rotation
				if (CalculateOrtho(out xRangeTotal, out yRangeTotal, out zRangeTotal))
				{
					// shift coordinate extremes to center of view because we rotate arond origin
					CMVector o = new CMVector(xRangeTotal.Min, yRangeTotal.Min, zRangeTotal.Min);
					CMVector p = new CMVector(xRangeTotal.Max, yRangeTotal.Max, zRangeTotal.Max);

					// find largest diagonal
					double dim = CMVectorMath.VectorDistance(o, p);
					if (dim > 0)
						PlotSpecs.Scale = CalculateScaleToFitLength((float)dim);
				}

				// apply new scale
				ApplyNewScale((float)PlotSpecs.Scale);
			}

			return PlotSpecs.Scale;
		}
            
		/// <summary>
		/// Calculates the centroid of the visible structures.
		/// </summary>
		/// <returns></returns>
		public CMVector CentroidForVisibleStructures()
		{
			CMVector centroid = new CMVector(0, 0, 0);

			CMRange xRangeTotal, yRangeTotal, zRangeTotal;

			// OK calculate an ortho box that contains the image with our rotation
			if (CalculateOrtho(out xRangeTotal, out yRangeTotal, out zRangeTotal))
			{
				centroid.X = 0.5 * (xRangeTotal.Min + xRangeTotal.Max);
				centroid.Y = 0.5 * (yRangeTotal.Min + yRangeTotal.Max);
				centroid.Z = 0.5 * (zRangeTotal.Min + zRangeTotal.Max);
			}

			return centroid;
		}
        
		/// <summary>
		/// Calculate an ortho box that contains all visible structures
		/// </summary>
		/// <param name="xRangeTotal"></param>
		/// <param name="yRangeTotal"></param>
		/// <param name="zRangeTotal"></param>
		/// <returns></returns>
		private bool CalculateOrtho(out CMRange xRangeTotal, out CMRange yRangeTotal, out CMRange zRangeTotal)
		{
			bool foundOrtho = false;
			// The ranges start out inverted (min = MaxValue, max = MinValue) so the first
			// structure found replaces both ends.
			xRangeTotal = new CMRange(double.MaxValue, double.MinValue);
			yRangeTotal = new CMRange(double.MaxValue, double.MinValue);
			zRangeTotal = new CMRange(double.MaxValue, double.MinValue);

			// for each visible structure
			foreach (CMStructure structure in Structures)
			{
				if (structure.Visible)
				{
					CMRange xRange, yRange, zRange;
					if (structure.FoundOrtho(out xRange, out yRange, out zRange))
					{
						// shift coordinate extremes to center on plot centroid
						xRange.Min -= structure.PlotCentre.X;
						xRange.Max -= structure.PlotCentre.X;
						yRange.Min -= structure.PlotCentre.Y;
						yRange.Max -= structure.PlotCentre.Y;
						zRange.Min -= structure.PlotCentre.Z;
						zRange.Max -= structure.PlotCentre.Z;

						if (xRange.Min < xRangeTotal.Min) xRangeTotal.Min = xRange.Min;
						if (xRange.Max > xRangeTotal.Max) xRangeTotal.Max = xRange.Max;

						if (yRange.Min < yRangeTotal.Min) yRangeTotal.Min = yRange.Min;
						if (yRange.Max > yRangeTotal.Max) yRangeTotal.Max = yRange.Max;

						if (zRange.Min < zRangeTotal.Min) zRangeTotal.Min = zRange.Min;
						if (zRange.Max > zRangeTotal.Max) zRangeTotal.Max = zRange.Max;
					}
					// This is set for every visible structure, even one whose FoundOrtho failed;
					// in that case the ranges can stay inverted while true is still returned.
					foundOrtho = true;
				}
			}

			return foundOrtho;
		}


		/// <summary>
		/// Sets the scaling factor of the matrix in response to zoom events.
		/// </summary>
		/// <param name="scale"></param>
		/// <param name="redraw"></param>
		public void Scale(float scale, bool redraw = true)
		{
			// lock all scale factors together
			PlotSpecs.Scale *= scale;
			// The scale bar works in device-independent units, so the scale is divided by
			// BackingScaleFactor, e.g. 2 on a display with twice the normal pixel density.
			ScaleBar.Scale = CurrentScale * 1/BackingScaleFactor;
            if (IsAnimating && AnimationSyncScale)
			{
				foreach (CMStructure structure in Structures)
				{
					structure.PlotSpecs.Scale = (float)CurrentScale;
				}
			}

			if (redraw)
			{
				ReplotAndUpdatePreview(true);
			}
			Application.Current.Dispatcher.InvokeAsync(() => ClearPolyHighlights());
		}
       
        /// <summary>
        /// Return the selectable with the highest z-order coordinate. We only can look for one class at a time.
        /// </summary>
        /// <param name="pt">window point (CMView)</param>
        /// <param name="screenPt">window point (screen)</param>
        /// <param name="inStructure">structure containing the clicked object</param>
        /// <returns></returns>
        public CMISelection ObjectAtPoint(Point pt, Point screenPt, out CMStructure inStructure)
        {
            // Annotations are hit-tested with a Y axis measured from the bottom of the view.
            Point screenPtInverted = new Point(screenPt.X, -screenPt.Y + this.ActualHeightResolutionIndependent);

            // check annotations - those take precedence
            foreach (CMStructure structure in Structures)
            {
                if (!structure.Visible)
                    continue;

                // annotations are tested against the inverted screen point
                List<CMAnnotation> annotations = 
                    structure.Annotations.ToList<CMAnnotation>(); 
                foreach (CMAnnotation ant in annotations)
                {
                    if (ant.ContainsPoint(screenPtInverted))
                    {
                        inStructure = structure;
                        return ant;
                    }
                }
            }

            // now look for atoms, bonds, polyhedra
            List<CMISelection> sels = new List<CMISelection>();
            List<CMStructure> structs = new List<CMStructure>();

            // in perspective mode it can be that closest object is no longer detected
            // as test object is pulled in close to viewer - we pass on perspective info
            // to provide a correction term
            double viewDistance = 0;

            if (GraphicsEngine.ActivePlotSpecs == null)
            {
                inStructure = null;
                return null;
            }
            
            if (GraphicsEngine.ActivePlotSpecs.UsePerspective)
                viewDistance = GraphicsEngine.ActivePlotSpecs.ViewDistance;

            CMISelection sel;
            
            sel = null;

            // OK now go through each structure
            foreach (CMStructure structure in Structures)
            {
                if (!structure.Visible)
                    continue;
                
                Point orthoPt = OrthoCoordinatesForScreenPoint(pt, structure);
                
                // test structure against this one
                sel = structure.ObjectAtPoint(orthoPt, viewDistance);
                if (sel != null)
                {
                    sels.Add(sel);
                    structs.Add(structure);
                }
            }

            // for now we screen by identifying the atoms with max z-order
            inStructure = null;
            if (sels.Count == 1)
            {
                sel = sels.First<CMISelection>();
                inStructure = structs.First<CMStructure>();
            }
            else if (sels.Count > 1)
            {
                double zOrderMax = double.MinValue;
                int index = 0;
                foreach (CMISelection test in sels)
                {
                    CMStructure structure = structs[index++];
                    // Z values are measured from each structure's PlotCentre so the depths of
                    // objects in different structures can be compared.
                    double zOrder = test.ZOrthoCoordinate() - structure.PlotCentre.Z;
                    
                    if (zOrder > zOrderMax)
                    {
                        zOrderMax = zOrder;
                        sel = test;
                        inStructure = structure;
                    }
                }
            }

            return sel;
        }

		/// <summary>
		/// Return the selectable with the highest z-order coordinate. We only can look for one class at a time.
		/// </summary>
		/// <param name="pt">window point</param>
		/// <param name="classType">specific class to look for</param>
		/// <param name="inStructure">structure containing the clicked object</param>
		/// <returns></returns>
		public CMISelection ObjectAtPoint(Point pt, Type classType, out CMStructure inStructure)
		{
			List<CMISelection> sels = new List<CMISelection>();
			List<CMStructure> structs = new List<CMStructure>();

			// in perspective mode it can be that closest object is no longer detected
			// as test object is pulled in close to viewer - we pass on perspective info
			// to provide a correction term
			double viewDistance = 0;
			if (GraphicsEngine.ActivePlotSpecs.UsePerspective)
				viewDistance = GraphicsEngine.ActivePlotSpecs.ViewDistance;

            CMISelection sel;
            
            // sel must be reset before the loop because a classType other than atom or bond never
            // assigns it inside the loop.
            sel = null;

            // OK now go through each structure
            foreach (CMStructure structure in Structures)
			{
				if (!structure.Visible)
					continue;

				Point orthoPt = OrthoCoordinatesForScreenPoint(pt, structure);

				// test structure
				if (classType == typeof(CMAtom))
				{
					// test structure against this one
					sel = structure.AtomAtPoint(orthoPt, viewDistance);
				}
				else if (classType == typeof(CMBond))
				{
					// test structure against this one
					sel = structure.BondAtPoint(orthoPt, viewDistance);
				}
				
				if (sel != null)
				{
					sels.Add(sel);
					structs.Add(structure);
				}
			}

			// we only care about the closest one
			inStructure = null;
			if (sels.Count == 1)
			{
				sel = sels.First<CMISelection>();
				inStructure = structs.First<CMStructure>();
			}
			else if (sels.Count > 1)
			{
				// need to find the one that has the maximum depth, the one
				// closest to the viewer, i.e. we need to use the PlotCentre
				// as the normalizer, as that is what ties the ortho
				// coordinates of each structure into a common Z-order reference plane

				double zOrderMax = double.MinValue;
				int index = 0;
				foreach (CMISelection test in sels)
				{
					CMStructure structure = structs[index++];

					double zOrder = structure.RelativeHeightForZCoordinate(test.ZOrthoCoordinate());
					if (zOrder > zOrderMax)
					{
						zOrderMax = zOrder;
						sel = test;
						inStructure = structure;
					}
				}
			}

			return sel;
		}
		
		/// <summary>
		/// Find if an atom is at a screen point, and return the atom. Priority is given to
		/// the atom with the maximum Z-offset from the centroid
		/// </summary>
		/// <param name="windowPt">window point</param>
		/// <param name="inStructure">structure containing the clicked object</param>
		/// <returns></returns>
		public CMISelection AtomAtPoint(Point windowPt, out CMStructure inStructure)
		{
			CMISelection anAtom = ObjectAtPoint(windowPt, typeof(CMAtom), out inStructure);
			return anAtom;
		}

		/// <summary>
		/// Find if a bond is at a screen point, and return the bond. Priority is given to
		/// the bond with the maximum Z-offset from the centroid.
		/// </summary>
		/// <param name="windowPt">window point</param>
		/// <param name="inStructure">structure containing the clicked object</param>
		/// <returns></returns>
		public CMISelection BondAtPoint(Point windowPt, out CMStructure inStructure)
		{
			CMISelection aBond = ObjectAtPoint(windowPt, typeof(CMBond), out inStructure);
			return aBond;
		}

		/// <summary>
		/// Find if a polyhedron is at a screen point, and return the polyhedron.
		/// </summary>
		/// <param name="windowPt">window point</param>
		/// <param name="inStructure">structure containing the clicked object</param>
		/// <returns></returns>
		public CMISelection PolyAtPoint(Point windowPt, out CMStructure inStructure)
		{
			Point pt = windowPt;

			// now look for clicked atoms, bonds, polyhedra
			List<CMISelection> sels = new List<CMISelection>();
			List<CMStructure> structs = new List<CMStructure>();

			CMISelection sel = null;

			// OK now go through each structure
			foreach (CMStructure structure in Structures)
			{
				if (!structure.Visible)
					continue;

				Point orthoPt = OrthoCoordinatesForScreenPoint(pt, structure);

				// test structure
				sel = structure.PolyAtPoint(orthoPt, PlotSpecs.ViewDistance);
				
				if (sel != null)
				{
					sels.Add(sel);
					structs.Add(structure);
				}
			}

			// we only care about the closest one
			inStructure = null;
			if (sels.Count == 1)
			{
				sel = sels.First<CMISelection>();
				inStructure = structs.First<CMStructure>();
			}
			else if (sels.Count > 1)
			{
				// need to find the one that has the maximum depth, the one
				// closest to the viewer, i.e. we need to use the PlotCentre
				// as the normalizer, as that is what ties the ortho
				// coordinates of each structure into a common Z-order reference plane

				double zOrderMax = double.MinValue;
				int index = 0;
				foreach(CMISelection test in sels)
				{
					CMStructure structure = structs[index++];

					double zOrder = structure.RelativeHeightForZCoordinate(test.ZOrthoCoordinate());
					if (zOrder > zOrderMax)
					{
						zOrderMax = zOrder;
						sel = test;
						inStructure = structure;
					}
				}
			}

			return sel;
		}

		/// <summary>
		/// Convert a window point to ortho coordinates for use in our internal engine. Ortho coordinate is
		/// in point units (1 pt = 1/72 inch) and is origined at the lower left corner of image.
		/// </summary>
		/// <param name="screenPt">window point inside CMView</param>
		/// <param name="structure">structure with process representation</param>
		/// <returns></returns>
		public Point OrthoCoordinatesForScreenPoint(Point screenPt, CMStructure structure)
		{
			// convert from screen units to ortho units, noting that ortho Y axis has opposite sense
			double scale = ScreenScale();

			// get current image size
			Point size = new Point(ActualWidth / 2 , ActualHeight / 2);

			// convert to ortho units, since all cordinates are in ortho units
			Point scaledSize = new Point(size.X / scale, size.Y / scale);
			Point scaledScreenPt = new Point(screenPt.X / scale, screenPt.Y / scale);

			// must adjust for external back-shift in rendering of that structure caused by
			// activation of perspective and/or X-dimension level separations in perspective mode
			Point backShift = new Point(structure.PlotCentre.X - scaledSize.X,
										structure.PlotCentre.Y - scaledSize.Y);

			// make the shift
			return new Point(scaledScreenPt.X + backShift.X, scaledScreenPt.Y + backShift.Y);
		}

		/// <summary>
		/// Convert a coordinate on structure to Window (CMView) coordinates
		/// </summary>
		/// <param name="orthoPt">point expressed in ortho units</param>
		/// <param name="structure">structure with projection matrix</param>
		/// <returns></returns>
		public Point ScreenPointForOrthoPoint(Point orthoPt, CMStructure structure)
		{
			// convert from screen units to orthunits and ortho Y axis has opposite sense
			double scale = ScreenScale();

			// get current image size
			Point size = new Point(ActualWidth / 2 , ActualHeight / 2);

			// convert to ortho units, since all cordinates are in ortho units
			Point scaledSize = new Point(size.X / scale, size.Y / scale);

			// must adjust for external back-shift in rendering of that structure caused by
			// activation of perspective and/or X-dimension level separations in perspective mode
			Point backShift = new Point(structure.PlotCentre.X - scaledSize.X,
										structure.PlotCentre.Y - scaledSize.Y);

			// scaled offsets
			Point scaledOffsets = new Point(orthoPt.X - backShift.X,
											orthoPt.Y - backShift.Y);

			// screen offsets
			Point screenOffsets = new Point(scaledOffsets.X * scale,
											scaledOffsets.Y * scale);

			return screenOffsets;
		}

		/// <summary>
		/// Convert a coordinate on structure to selectable's window (CMView) coordinates
		/// </summary>
		/// <param name="atom">an atom in the selected structure's reference frame</param>
		/// <param name="structure">selected structure used to calculate atom location</param>
		/// <returns></returns>
		public Point ScreenPointForAtom(CMAtom atom, CMStructure structure)
		{
            var plot = PlotSpecs;
			if (plot == null) return new Point(0, 0);

            // orthoPt contains atom location and depth is needed when perspective is active
            Point orthoPt;
			
            if (plot.UsePerspective)
			{
				orthoPt = structure.ScreenPointForCoordinates(atom.OrthoCoordinates, plot.ViewDistance + 1);
			}
			else
			{
				orthoPt = new Point(atom.OrthoCoordinates.X, atom.OrthoCoordinates.Y);
			}

            // convert ortho point into window (CMView) point
            return ScreenPointForOrthoPoint(orthoPt, structure);
		}

		/// <summary>
		/// Convert a coordinate on structure to window (CMView) coordinates
		/// </summary>
		/// <param name="orthoCoordinates">ortho coordinates of an object in structure's frame</param>
		/// <param name="structure">structure used to calculate atom location</param>
		/// <returns></returns>
		public Point ScreenPointForCoordinates(CMVector orthoCoordinates, CMStructure structure)
		{
			// orthoPt contains atom location and depth is needed when perspective is active
			Point orthoPt;
            CMPlotSpecs plot = this.PlotSpecs;

            if (plot.UsePerspective)
			{
				orthoPt = structure.ScreenPointForCoordinates(orthoCoordinates, plot.ViewDistance + 1);
			}
			else
			{
				orthoPt = new Point(orthoCoordinates.X, orthoCoordinates.Y);
			}

			// convert ortho point into window (CMView) point
			return ScreenPointForOrthoPoint(orthoPt, structure);
		}
        
		/// <summary>
		/// Magnify or de-magnify the center about the clicked point
		/// </summary>
		/// <param name="clickPt"></param>
        /// <param name="zoomOut"></param>
		public void Magnify(Point clickPt, bool zoomOut)
		{
            CMPlotSpecs plot = this.PlotSpecs;

            // get current scale
            double currentScale = plot.Scale;

			// scale the point to substract
			CMVector th = new CMVector(clickPt.X / currentScale, clickPt.Y / currentScale, 0);

			// this amounts to the change in magnification
			double changeInMag = zoomOut ? 0.5 : 2.0;
			
			// apply the magnification effect to the centre position
			CMVector delta = new CMVector();

			// Zooming by 2 moves the centre by half the scaled click offset, so the clicked point
			// keeps its screen position; zooming by 0.5 moves it by the full offset in the other
			// direction.
			delta.X = th.X * ((1 / (changeInMag)) - 1);
			delta.Y = th.Y * ((1 / (changeInMag)) - 1);

			// issue all structure translations
			foreach (var structure in Structures)
			{
				if (structure.Visible || IsAnimating)
				{
					// change the position
					CMVector ctr = structure.PlotCentre;
					structure.PlotCentre = CMVectorMath.Add(ctr, delta);

                    // Scale is specified on a frame basis, so change it here
					structure.PlotSpecs.Scale *= changeInMag;
				}
			}

			Draw(false);
		}

		/// <summary>
		/// generate a new hilite color
		/// </summary>
		public void CalculateHiliteColor()
		{
			// The highlight colour stays fixed during playback or spin, which avoids publishing a
			// colour event on every frame.
			if (IsAnimating || IsAutoRotating)
				return;

			// modify hilite color according to background color, achieving desired color contrast
			if (PlotSpecs != null)
			{
				PlotSpecs.CalculateHiliteColor();
                HiliteColorEvent.Publish(HiliteColor);
            }
		}

		/// <summary>
		/// Offsets the entire structure by a fixed amount.
		/// </summary>
		/// <param name="deltaV"></param>
		public virtual void MoveStructures(Vector deltaV)
		{

		}

		//ANIMATION PROPERTIES AND METHODS

		/// <summary>
		/// Adaptative mode for animation
		/// </summary>
		public bool AdaptativeAnimation
		{
			get => _AdaptativeAnimation;
			set
			{
				if (_AdaptativeAnimation == value) return;
				_AdaptativeAnimation = value;

				OnPropertyChanged(nameof(AdaptativeAnimation));
			}
		}
		private bool _AdaptativeAnimation = false;

		/// <summary>
		/// Start the animation
		/// </summary>
		public void StartAnimation(Action<CMStructure> showNextFrame = null)
		{
            // Stopping first ensures only one animation thread ever runs; it also restores the
            // visibility and selection saved by any earlier session.
            StopAnimation();
            ShowNextFrameAction = showNextFrame;

            // if zero or one frames, do nothing
            if (Structures.Count < 2)
				return;

			// save which structures are visible so we can restore after animation ends
			SaveStartStructures = new List<CMStructure>();

			SavePrimarySelection = PrimarySelection;

			foreach (CMStructure structure in Structures)
			{
				if (structure.Visible)
				{
					SaveStartStructures.Add(structure);
				}
				// Every frame is hidden, so the frame loop below starts from frame 0.
				structure.Visible = false;
			}

			// if we want to sync scale then pick the scale of the first structure 
			// and force all structures to that value
			if (AnimationSyncScale)
			{
				// Falls back to the first frame when no structure was visible at the start.
				CMStructure firstStructure = SaveStartStructures.FirstOrDefault() ?? Structures.First();

				double scale = firstStructure.PlotSpecs.Scale;

				foreach (CMStructure structure in Structures)
				{
					structure.PlotSpecs.Scale = scale;
				}
			}

			// OK now start the animation thread - it will always animate, though user may
			// rapidly turn the animation off again - repeated calls to StopAnimation() protect
			// against multiple calls
			AnimationCompleted = false;
			// Animation counts as running exactly while AnimationThread is non-null.
			AnimationThread = new Thread(ShowNextFrame) { IsBackground = true, Name = "AnimationThread" };
			AnimationThread.Start();

			RaisePropertyChanged(nameof(IsAnimating));

			if (AnimationAutoRotate)
			{
				StopAutoRotation();
				// hack to avoid main thread collision between next frame and spin autorotation
				var timer = Task.Delay(100).ContinueWith((task) =>
				{
					Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
					{
						if (IsAnimating && AnimationAutoRotate && !IsAutoRotating)
							StartAutoRotation();
					}));
				});
			}
        }

		/// <summary>
		/// Pause animation.
		/// </summary>
		public void PauseAnimation()
		{
			if (IsAnimating)
			{
				StopAnimation();

				// Set the flag so that the next call
				// will continue the animation
				AnimationPaused = true;
			}
			else if (AnimationPaused)
			{
                StartAnimation(ShowNextFrameAction);
				AnimationPaused = false;
			}
        }

        /// <summary>
        /// Stops animating the structures.
        /// </summary>
        public void StopAnimation()
        {
			bool didStopRunning = false;

			// stopping the animation stops it fooling with the visibility state of
			// each structure - back to normal then
			if (AnimationThread != null)
			{
                AnimationCompleted = true;

                if (AnimationThreadCancellation != null) AnimationThreadCancellation.Cancel();

				if (AnimationThread.IsAlive)
                    AnimationThread.Join();

                AnimationThread = null;
                AnimationThreadCancellation = null;

				RaisePropertyChanged(nameof(IsAnimating));

				didStopRunning = true;
			}

			// Visibility is restored only when this call actually stopped a running thread;
			// otherwise a repeated stop would change the visibility the user has set since.
			if (didStopRunning && SaveStartStructures != null && SaveStartStructures.Count > 0)
			{
				// rehide the ones that were visible at the start of the animation		
				foreach (var structure in Structures)
				{
					structure.Visible = false;
				}

				foreach (var structure in SaveStartStructures)
				{
					structure.Visible = true;
				}

				PrimarySelection = SavePrimarySelection;
				if (PrimarySelection != null)
				{
					PrimarySelection.Visible = true;
					FrameIndex = Structures.IndexOf(PrimarySelection);
				}

				// replot screen and image
				ReplotAndUpdatePreview();

				SaveStartStructures = null;
			}

			if (AnimationAutoRotate)
			{
				StopAutoRotation();
			}
		}

        /// <summary>
        /// Test whether we are inside the animation loop
        /// </summary>
		public bool IsAnimating
		{
			get
			{
				return (AnimationThread != null);
			}
		}

		/// <summary>
		/// Method to show the next frame.
		/// </summary>
		/// <param name="state"></param>
		private void ShowNextFrame(object state)
		{
			// Used to cancel the task if hold condition fails
			AnimationThreadCancellation = new CancellationTokenSource();

			// continue until user hits stop
			while (AnimationCompleted != true)
			{
				int time1 = Environment.TickCount;

				// get ourselves into position to display next frame
				PlotNextFrameTask = Application.Current.Dispatcher.InvokeAsync(() =>
				{
					// start the next animation cycle by finding current visible structure and hiding it
					int currentFrame = 0;
					bool foundVisibleFrame = false;
					foreach (CMStructure structure in Structures)
					{
						if (structure.Visible)
						{
							structure.Visible = false;
							foundVisibleFrame = true;
						}

						// currentFrame ends at the index of the first visible structure, or at
						// Count when none is visible.
						if (!foundVisibleFrame)
							currentFrame++;
					}

					// if moving through loop, find next frame to view and adjust looping direction in the process
					if (foundVisibleFrame)
					{
						if (AnimationLoopBackAndForth)
						{
							if (ReverseAnimate)
							{
								currentFrame--;
								if (currentFrame < 0)
								{
									ReverseAnimate = false;
									// On reaching either end the direction reverses and the end
									// frame is not repeated: going back past frame 0 lands on 1,
									// and going forward past the last frame lands on Count-2.
									currentFrame += 2;
								}
							}
							else
							{
								currentFrame++;
								if (currentFrame > Structures.Count - 1)
								{
									ReverseAnimate = true;
									currentFrame -= 2;
								}
							}
						}
						else
						{
							// need to make this robust in case someone flips back to animation after rearranging images
							currentFrame++;
							if (currentFrame > Structures.Count - 1)
							{
								currentFrame = 0;
							}
						}
					}
					else
					{
						ReverseAnimate = false;
						currentFrame = 0;
					}

					// show next frame
					FrameIndex = currentFrame;
					Structures[currentFrame].Visible = true;

					// update graphic with new visible frame
					PrimarySelection = Structures[currentFrame];
					Draw(false);

					// update annotations with new visible frame
					DrawAnnotations();

					ShowNextFrameAction?.Invoke(PrimarySelection);
				},
				System.Windows.Threading.DispatcherPriority.Normal, AnimationThreadCancellation.Token);

				try
				{
					if (PlotNextFrameTask.Status != System.Windows.Threading.DispatcherOperationStatus.Aborted)
						PlotNextFrameTask.Task.Wait(AnimationThreadCancellation.Token);
				}
				catch (Exception ex)
				{
					Logger.Instance.DebugFormat("PlotNextFrameTask was cancelled: {0}", ex.ToString());
				}

				time1 = Environment.TickCount - time1;
				// Each frame lasts AnimationTime overall, and the time spent drawing is subtracted
				// from the sleep.
				int pause = (int)AnimationTime.TotalMilliseconds - time1;
				if (pause < 0)
					pause = 0;

				// should we adapt animation time (if draws are too slow prevent storms of multiple frames from being painted)
				if (AdaptativeAnimation)
				{
					// DrawTime is in seconds elsewhere but is compared here with milliseconds.
					if (DrawTime > (AnimationTime.TotalMilliseconds * 4))
					{
						Logger.Instance.InfoFormat("Draw Time: {0,8:F0} ms", AnimationTime.TotalMilliseconds);

						AnimationTime = TimeSpan.FromMilliseconds(AnimationTime.TotalMilliseconds * 1.1);

						Logger.Instance.InfoFormat("Increased to: {0,8:F0} ms", AnimationTime.TotalMilliseconds);
					}
				}

				// fixed delay of about AnimationTimeout between frames (and don't hog thread so we count up OK)
				try
				{
					Thread.Sleep(pause);
				}

				catch
				{
				}
			}
        }

		public void SetAnimationFrameDelay(double timeSecs)
		{
			this.AnimationTime = TimeSpan.FromSeconds(timeSecs);
		}

		private void OnAnimationTimerPerStructureChanged()
		{
			// The setters restart playback so the new timing, looping or auto-rotate setting takes
			// effect at once.
			if (IsAnimating)
			{
				StartAnimation(ShowNextFrameAction);
			}
		}

		private void OnAnimationLoopBackAndForthChanged()
		{
			if (IsAnimating)
			{
				StartAnimation(ShowNextFrameAction);
			}
		}

		private void OnAnimationAutoRotateChanged()
		{
			if (IsAnimating)
			{
				StartAnimation(ShowNextFrameAction);
			}
		}

		/// <summary>
		/// Structures shown in the graph
		/// </summary>
		protected List<CMStructure> Structures;

		/// <summary>
		/// Event aggregator service
		/// </summary>
		protected IEventAggregator EventAggregator;

		HiliteColorEvent HiliteColorEvent;

		/// <summary>
		/// Display message service
		/// </summary>
		protected IDisplayMessage DisplayMessage;

		/// <summary>
		/// Navigation service
		/// </summary>
		protected INavigationService NavigationService;

		/// <summary>
		/// Are we paused?
		/// </summary>
		bool AnimationPaused;

		/// <summary>
		/// Timer for update calculations
		/// </summary>
		Stopwatch StartTime;

		private CMColor _HiliteColor;

		/// <summary>
		/// A disposable downsampling timer
		/// </summary>
		private System.Timers.Timer RotationTimer;

		/// <summary>
		/// User Preferences object
		/// </summary>
		Preferences<CMPreferences> Preferences;

		/// <summary>
		/// Default screen scale factor, to use when
		/// better scaling cannot be determined
		/// </summary>
		const double kDefaultScreenScale = 50;

		/// <summary>
		/// Our rotation thread object
		/// </summary>
		private Thread RotationThread;

		/// <summary>
		/// Flags rotation has finished
		/// </summary>
		private bool RotationCompleted;

		/// <summary>
		/// Number of rotations so far
		/// </summary>
		private int NumRotations;

		/// <summary>
		/// Oscillation mode count of rotations
		/// </summary>
		private int MaxRotations;

		/// <summary>
		/// delegate to invoke when rotation wants to stop
		/// </summary>
		private Action AutoStopRotate;

		/// <summary>
		/// Used to recall old orientation
		/// </summary>
		private Dictionary<CMStructure, CMMatrix> SaveOrientationsForStructures;

		/// <summary>
		/// Hold watch for spin start date
		/// </summary>
		Stopwatch SpinStartDate;

		/// <summary>
		/// Instantaneous axis of rotation of structure
		/// </summary>
		CMVector StructureRotationAxis;

		/// <summary>
		/// Orthographic axis of rotation
		/// </summary>
		CMVector OrthoRotationAxis;

		/// <summary>
		/// angle of rotation per step (instantaneous user rotation
		/// is about a specific axis by a specific amount, 
		/// here we break that up into steps to rotate smoothly.
		/// We cache them for rotation timer as well).
		/// </summary>
		double DeltaTheta;

		/// <summary>
		/// Animation callback to invoke after frame rendering
		/// </summary>
		Action<CMStructure> ShowNextFrameAction;

		/// <summary>
		/// Used to recall which structures were visible at start of animation session
		/// </summary>
		protected List<CMStructure> SaveStartStructures;

		protected CMStructure SavePrimarySelection;

        /// <summary>
		/// Animation thread object
		/// </summary>
		Thread AnimationThread;

		/// <summary>
		/// Flag that animation has stopped
		/// </summary>
		bool AnimationCompleted;

		/// <summary>
		/// Our CancellationToken.
		/// </summary>
		protected CancellationTokenSource AnimationThreadCancellation;

		/// <summary>
		/// Time each animation frame is shown
		/// </summary>
		private TimeSpan AnimationTime = new TimeSpan(0, 0, 0, 0, 100);

		/// <summary>
		/// Animation is running backwards through the frames
		/// </summary>
		private bool ReverseAnimate = false;

		/// <summary>
		/// Pending operation that plots the next animation frame
		/// </summary>
		private System.Windows.Threading.DispatcherOperation PlotNextFrameTask = null;
    }
}
