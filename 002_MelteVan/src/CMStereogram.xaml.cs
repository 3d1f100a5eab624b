/*
 * Provides a disc control on which dragging a handle sets LightVector, a 3D direction drawn as a
 * dip line, a strike line, a bearing arc and a handle over an optional 15-degree net. Nothing is
 * drawn directly: the property callbacks and the constructor call Update, which queues
 * InvalidateArrange, and ArrangeOverride then replaces Content with a newly built canvas. A left
 * press inside the disc starts a drag that maps each mouse position onto a hemisphere to get the
 * vector. A press outside the disc flips the sign of Z through UseShouthHemisphere. The mouse
 * handlers share IsMouseDown and InSouthHemisphere with the drawing code, which keeps the sign of
 * Z and the dashed style steady during a drag.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using CMUtils;

namespace MelteVan
{
	/// <summary>
	/// Interaction logic for CMStereogram.xaml
	/// </summary>
	public partial class CMStereogram : UserControl
	{
/// <summary>
/// 	Attempt to emulate the Strike and Dip Stereogram which is part of Pocket Geologist.
/// </summary>
	#region Properties
		private bool UseSphereEffect;
		/// <summary>
		/// The mouse is currently down and we are manipulating the stereogram
		/// </summary>
		private bool IsMouseDown;
		/// <summary>
		/// Holds the sign that UpdateVectorWithPoint gives Z. It is set from LightVector.Z on each
		/// press and toggled whenever Z is negated, so a drag stays on one side even where Z
		/// reaches 0 at the rim.
		/// </summary>
		private bool InSouthHemisphere;
		
		private SolidColorBrush StereonetLineColor;
		private SolidColorBrush LineColor;
		private SolidColorBrush HiColor;
		/// <summary>
		/// Components are on a 0–1 scale, and the constructor passes them to Color.FromScRgb with
		/// alpha first.
		/// </summary>
		private readonly CMColor kHiliteColorRec = new CMColor(0.11, 0.55, 0.96, 1.0);
		
		/// <summary>
		/// Half of the 19-pixel handle, so offsetting by it centres the handle on the dip point.
		/// </summary>
		private const double kMarkerRadius = 9.5;
		/// <summary>
		/// Shrinks the 140 square to 117, so the bearing arc has radius 58.5 inside the disc's
		/// radius of 70.
		/// </summary>
		private const double kBorderPixels = 11.5;
		private const int HiliteStrokeThickness = 6; // line thickness for the hilight color
		/// <summary>
		/// Used for the dip and strike lines when the vector points below the plane (negative Z).
		/// </summary>
		private readonly DoubleCollection kLineDashes = new DoubleCollection() {1.0, 1.0};
		/// <summary>
		/// Every drawing position comes from this, not from the control's actual size: the disc has
		/// radius 70 and centre (70,70).
		/// </summary>
		private const double kDefaultSize = 140;   // independent of the actual viewport size
		
		#region LightVector Dependency Property
		public CMVector LightVector
		{
			get { return (CMVector)GetValue(LightVectorProperty); }
			set { SetValue(LightVectorProperty, value); }
		}
		
		/// <summary>
		/// Defaults to straight up (0,0,1) and binds two-way by default. Each change re-derives
		/// UseShouthHemisphere and redraws.
		/// </summary>
		public static readonly DependencyProperty LightVectorProperty =
			DependencyProperty.Register("LightVector", typeof(CMVector),
				typeof(CMStereogram), new FrameworkPropertyMetadata(new CMVector(0,0,1),
					FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
					new PropertyChangedCallback(LightVectorChangedCallback)));

		public static void LightVectorChangedCallback(DependencyObject d,
				DependencyPropertyChangedEventArgs e)
		{
			CMStereogram ctrl = d as CMStereogram;
			if (ctrl != null)
			{
				// The hemisphere callback that this triggers sees a value already matching Z < 0,
				// so it does not flip Z again, and the two callbacks stop.
				ctrl.SetValue(UseShouthHemisphereProperty, ctrl.LightVector.Z < 0);
				ctrl.Update();
			}
		}
		#endregion
		
		#region UseStereoNet Dependency Property
		public bool UseStereoNet
		{
			get { return (bool)GetValue(UseStereoNetProperty); }
			set { SetValue(UseStereoNetProperty, value); }
		}
		
		public static readonly DependencyProperty UseStereoNetProperty =
			DependencyProperty.Register("UseStereoNet", typeof(bool),
				typeof(CMStereogram), new PropertyMetadata(false,
					new PropertyChangedCallback(UseStereoNetChangedCallback)));

		public static void UseStereoNetChangedCallback(DependencyObject d,
				DependencyPropertyChangedEventArgs e)
		{
			CMStereogram ctrl = d as CMStereogram;
			if (ctrl != null)
			{
				ctrl.Update();
			}
		}
		#endregion
		
		#region UseShouthHemisphere Dependency Property
		public bool UseShouthHemisphere
		{
			get { return (bool)GetValue(UseShouthHemisphereProperty); }
			set { SetValue(UseShouthHemisphereProperty, value); }
		}
		
		public static readonly DependencyProperty UseShouthHemisphereProperty =
			DependencyProperty.Register("UseShouthHemisphere", typeof(bool),
				typeof(CMStereogram), new PropertyMetadata(false,
					new PropertyChangedCallback(UseShouthHemisphereChangedCallback)));

		/// <summary>
		/// Flips Z only when the requested side differs from the sign of Z. For example, setting
		/// true with (0.6,0,0.8) gives (0.6,0,-0.8), and the LightVector callback then sets true
		/// again, which matches. With Z exactly 0, negating leaves Z not below 0, so that callback
		/// sets the property back to false.
		/// </summary>
		public static void UseShouthHemisphereChangedCallback(DependencyObject d,
				DependencyPropertyChangedEventArgs e)
		{
			CMStereogram ctrl = d as CMStereogram;
			if (ctrl != null)
			{
				bool value = ctrl.LightVector.Z < 0;
				if ((bool)e.NewValue != value)
				{
					ctrl.LightVector = new CMVector(ctrl.LightVector.X, ctrl.LightVector.Y, -1.0*ctrl.LightVector.Z);
					ctrl.InSouthHemisphere = !ctrl.InSouthHemisphere;
				}
			}
		}
		#endregion
		
		#region Thumbnail Dependency Property
		public BitmapSource Thumbnail
		{
			get { return (BitmapSource)GetValue(ThumbnailProperty); }
			set { SetValue(ThumbnailProperty, value); }
		}
		
		public static readonly DependencyProperty ThumbnailProperty =
			DependencyProperty.Register("Thumbnail", typeof(BitmapSource),
				typeof(CMStereogram), new PropertyMetadata(null));
		#endregion
	#endregion
	
		public CMStereogram()
		{
			InitializeComponent();
			
			IsMouseDown = false;
			InSouthHemisphere = false;
			UseSphereEffect = true;
			
			HiColor = new SolidColorBrush(Color.FromScRgb(
				(float)kHiliteColorRec.Alpha, (float)kHiliteColorRec.Red,
				(float)kHiliteColorRec.Green, (float)kHiliteColorRec.Blue));
			LineColor = Brushes.LightGray;
			StereonetLineColor = Brushes.LightGray;
			
			// Freezing makes these brushes shared and unmodifiable, so any colour change elsewhere
			// works on a copied Color and a new brush.
			HiColor.Freeze();
			LineColor.Freeze();
			StereonetLineColor.Freeze();
			
			this.Update();
		}
		
		/// <summary>
		/// Both calls run later on the UI thread, so it is safe to call this from within property
		/// callbacks. The rebuild itself happens in ArrangeOverride.
		/// </summary>
		public void Update()
		{
			this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal,
				(Action)delegate() { InvalidateArrange(); });
			this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, (Action)delegate()
				{
				});
		}
		
		private void OnFlipElevationCommand()
		{
			// Same effect as the hemisphere callback's flip: negating Z fires the LightVector
			// callback, which updates UseShouthHemisphere.
			LightVector = new CMVector(LightVector.X, LightVector.Y, -1.0*LightVector.Z);
			InSouthHemisphere = !InSouthHemisphere;
		}
		
		private Canvas Draw()
		{
			Canvas canvas = new Canvas();
			// A transparent brush, unlike a null one, makes empty canvas areas hit-testable, so
			// presses outside the disc still reach the mouse handlers.
			canvas.Background = Brushes.Transparent;
			canvas.IsHitTestVisible = true;
		
			// Order matters: the disc and net go first so the projection is drawn on top of them.
			this.Draw(canvas);
			this.DrawProjection(canvas);
			
			return canvas;
		}
		
		private void Draw(Canvas canvas)
		{
			double r = this.Radius();
			Point centre = this.CircleCentre();
			
			// Stacks r half-transparent discs, from radius r down to 1, shaded c = 0.2 +
			// 0.8·sqrt(r²−(r−i)²)/r. The rim (i=0) gives byte 51, and i=35 gives m≈60.6, c≈0.893
			// and byte 227, so the centre reads brightest.
			if (this.UseSphereEffect)
			{
				double cMax = 1.0;
				double cMin = 0.2;
				double dc = (cMax - cMin)/r;
				for (int i = 0; i < r; i++)
				{
					double m = Math.Sqrt(r*r - (r-i)*(r-i));
					double c = cMin + dc*m;
					byte rgbcomp = (byte)(255*c);
					Color color = Color.FromArgb(127, rgbcomp, rgbcomp, rgbcomp);
					Ellipse e = new Ellipse();
					e.Width = e.Height = (r-i)*2;
					if (i == 0)
					{
						e.Stroke = new SolidColorBrush(color);
					}
					else
					{
						e.Stroke = new SolidColorBrush(color);
					}
					e.Fill = new SolidColorBrush(color);
					Canvas.SetLeft(e, centre.X - (r-i));
					Canvas.SetTop(e, centre.Y - (r-i));
					canvas.Children.Add(e);
				}
			}
			else
			{
				// Canvas.Left and Canvas.Top are left at 0, which matches the corner of
				// CircleRect.
				Ellipse e = new Ellipse();
				e.Width = e.Height = r*2;
				e.Stroke = LineColor;
				e.Fill = Brushes.White;
				canvas.Children.Add(e);
			}
			
			if (this.UseStereoNet)
			{
				// the stereonet is set up for the western hemisphere, but in our
				// implementation, the origin is in the opposite diction
				Color tempColor = HiColor.Color;
				// Color is a struct, so this changes only the local copy, giving the net 35% alpha
				// without touching the frozen brush.
				tempColor.ScA = 0.35F;
				SolidColorBrush stereonetColorBrush = new SolidColorBrush(tempColor);
				// a. Straight lines -- every 15 degrees
				for(int i = 0; i < 180; i += 15)
				{
					Point p1 = new Point();
					Point p2 = new Point();
					// i runs from 0 to 165, drawing 12 diameters. p2 is p1 mirrored through the
					// centre.
					p1.X = centre.X + r*MathExtension.Cosd(1.0*i);
					p1.Y = centre.Y + r*MathExtension.Sind(1.0*i);
					p2.X = 2.0*centre.X - p1.X;
					p2.Y = 2.0*centre.Y - p1.Y;
					Line l = new Line();
					l.X1 = p1.X;
					l.Y1 = p1.Y;
					l.X2 = p2.X;
					l.Y2 = p2.Y;
					l.Stroke = stereonetColorBrush;
					l.StrokeThickness = 0.5;
					canvas.Children.Add(l);
				}
				// b. Circles -- concentric circles every 15 degrees
				for(int i = 15; i < 90; i += 15)
				{
					// Radius r·cos(elevation) is where UpdateVectorWithPoint places a vector of
					// that elevation: 15° gives ≈67.6, 45° ≈49.5 and 75° ≈18.1.
					double rd = r * MathExtension.Cosd(1.0*i);
					Ellipse e = new Ellipse();
					e.Width = e.Height = rd*2;
					e.Stroke = stereonetColorBrush;
					e.StrokeThickness = 0.5;
					e.Fill = Brushes.Transparent;
					Canvas.SetLeft(e, centre.X - rd);
					Canvas.SetTop(e, centre.Y - rd);
					canvas.Children.Add(e);
				}
			}
		}
		
		private void DrawProjection(Canvas canvas)
		{
			// During a drag the stored side decides the style, because the current Z may be 0 at
			// the rim.
			bool useDashedLines;
			if (this.IsMouseDown)
				useDashedLines = this.InSouthHemisphere;
			else
				useDashedLines = this.LightVector.Z < 0;
			
			double r = this.Radius();
			Point centre = this.CircleCentre();
			CMVector vector = CMVectorMath.Normalize(this.LightVector);
			
			// Draw the dip line
			Point dipPoint = new Point(centre.X + r*vector.X, centre.Y - r*vector.Y);
			Line dipLine = new Line();
			dipLine.X1 = dipPoint.X;
			dipLine.Y1 = dipPoint.Y;
			dipLine.X2 = centre.X;
			dipLine.Y2 = centre.Y;
			dipLine.Stroke = LineColor;
			dipLine.StrokeThickness = HiliteStrokeThickness;
			if (useDashedLines)
				dipLine.StrokeDashArray = kLineDashes;
			canvas.Children.Add(dipLine);
			
			double bearing = CMVectorMath.Bearing(vector);
			// The strike line runs from the handle to r times this vector, built from elevation
			// 0.0 and the same bearing.
			CMVector strikeVector = CMVectorMath.CMVectorFromElevationAndBearing(0.0, bearing);
			Line strikeLine = new Line();
			strikeLine.X1 = dipPoint.X;
			strikeLine.Y1 = dipPoint.Y;
			strikeLine.X2 = centre.X + r*strikeVector.X;
			strikeLine.Y2 = centre.Y - r*strikeVector.Y;
			strikeLine.Stroke = HiColor;
			strikeLine.StrokeThickness = HiliteStrokeThickness;
			if (useDashedLines)
				strikeLine.StrokeDashArray = kLineDashes;
			canvas.Children.Add(strikeLine);
			
			// draw the bearing arc
			double bb = -bearing; // coordinate system is flipped so negate
			// The arc starts at angle 0, to the right of the centre, and sweeps −bearing degrees.
			// CreateArcDrawingGeometry draws a negative sweep counterclockwise and a sweep over
			// 180 as the large arc.
			StreamGeometry geom = DrawExtensions.CreateArcDrawingGeometry(CircleRect(true), 0.0, bb);
			Path path = new Path() {Stroke=HiColor, StrokeThickness=HiliteStrokeThickness};
			path.Data = geom;
			canvas.Children.Add(path);
			
			// Draw the handle
			SolidColorBrush handleFillColor = Brushes.White;
			SolidColorBrush handleStrokeColor = HiColor;
			Color handleShadowColor = Colors.Black;
			
			// The stroke is the highlight colour moved 15% toward black.
			Color tempColor = DrawExtensions.InterpolateColors(HiColor.Color, handleShadowColor, 0.15F);
			handleStrokeColor = new SolidColorBrush(tempColor);
			
			// Fill cases: below the plane and dragging gives light grey; below the plane and idle
			// stays white; above the plane and dragging gives the darkened highlight; otherwise
			// the highlight.
			if (useDashedLines)
			{
				if (this.IsMouseDown)
					handleFillColor = new SolidColorBrush(Color.FromArgb(255, 222, 222, 222));
			}
			else if (this.IsMouseDown)
				handleFillColor = new SolidColorBrush(tempColor);
			else
				handleFillColor = HiColor;
				
			Ellipse e = new Ellipse();
			e.Width = e.Height = 19;
			e.StrokeThickness = 3;
			e.Stroke = handleStrokeColor;
			e.Fill = handleFillColor;
			DropShadowEffect shadow = new DropShadowEffect()
				{ BlurRadius = 1,
				  Color = Colors.LightGray,
				  ShadowDepth = 0.5 };
			e.Effect = shadow;
			Canvas.SetLeft(e, dipPoint.X - kMarkerRadius);
			Canvas.SetTop(e, dipPoint.Y - kMarkerRadius);
			canvas.Children.Add(e);
		}
		
		protected override Size ArrangeOverride(Size finalSize)
		{
			// Each arrange pass discards the previous canvas and its shapes, so every Update
			// rebuilds the whole picture.
			this.Content = this.Draw();
			
			return base.ArrangeOverride(finalSize);
		}
		
		protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
		{
			// Records the current side before any drag, so UpdateVectorWithPoint keeps the sign of
			// Z.
			if (this.LightVector.Z < 0)
				this.InSouthHemisphere = true;
			else
				this.InSouthHemisphere = false;
			
			if (!this.PointInCircle(e.MouseDevice.GetPosition(this)))
			{
				// Going through the property flips Z via its callback rather than starting a drag.
				this.UseShouthHemisphere = !this.UseShouthHemisphere;
			}
			else
			{
				this.IsMouseDown = true;
				// Capture keeps move and release events arriving when the pointer leaves the
				// control mid-drag.
				this.CaptureMouse();
				this.RedrawWithEvent(e);
			}
		}
		
		protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
		{
			this.IsMouseDown = false;
			this.ReleaseMouseCapture();
			// A release outside the disc keeps the last in-disc vector instead of snapping it to
			// the rim.
			if (this.PointInCircle(e.MouseDevice.GetPosition(this)))
				this.RedrawWithEvent(e);
		}
		
		protected override void OnMouseMove(MouseEventArgs e)
		{
			base.OnMouseMove(e);
			if (this.IsMouseDown)
				this.RedrawWithEvent(e);
		}
		
		/// <summary>
		/// The square the circle is drawn in: kDefaultSize across from the top-left corner, whatever
		/// the control's size. Inset moves it in by kBorderPixels on each side, for the bearing arc
		/// drawn inside the rim.
		/// </summary>
		private Rect CircleRect(bool inset)
		{
			Rect rect = new Rect(0, 0, kDefaultSize, kDefaultSize);
			if (inset)
				rect.Inflate(-kBorderPixels, -kBorderPixels);
			return rect;
		}
		
		private double Radius()
		{
			Rect rect = this.CircleRect(false);
			return 0.5*rect.Size.Width;
		}
		
		private Point CircleCentre()
		{
			Rect rect = this.CircleRect(false);
			return new Point(rect.Width*0.5, rect.Height*0.5);
		}
		
		private void RedrawWithEvent(MouseEventArgs theEvent)
		{
			Point p = theEvent.GetPosition(this);
			Point c = this.CircleCentre();
			// Converts to coordinates relative to the centre, which is what UpdateVectorWithPoint
			// expects.
			Point p2 = new Point(p.X - c.X, p.Y - c.Y);
			this.UpdateVectorWithPoint(p2);
		}
		
		// point is the position relative to the center of the view, with origin at the middle.
		// Generate a new normalised vector from the point on the surface of the 
		// sphere and the position of the light on an XY plane.
		private void UpdateVectorWithPoint(Point pt)
		{
			double maxRadius = this.Radius();
			
			// Determine in the (x,y) plane of the unit circle the projected height of the
			// light source above or below the plane of the (x,y) plane.
			double z = 1.0;
			// A coordinate beyond the radius puts the point on the rim (z = 0). Points within the
			// square but outside the disc are caught by n ≤ 0 below.
			if (pt.X > maxRadius)
				z = 0;
			else if (pt.X < -maxRadius)
				z = 0;
			if (pt.Y > maxRadius)
				z = 0;
			else if (pt.Y < -maxRadius)
				z = 0;
			if (z > 0)
			{
				// Inside the disc the point lies on a sphere of radius r, so m = 1/r. For example,
				// (42,0) gives z = 56 and the vector (0.6,0,0.8), while the centre gives (0,0,1).
				// The vector is never zero, because z = r at the centre.
				double n = maxRadius*maxRadius - pt.X*pt.X - pt.Y*pt.Y;
				if (n > 0)
					z = (double)Math.Sqrt(n);
				else
					z = 0;
			}
			
			// normalise y for coordinate system
			double m = 1/Math.Sqrt(pt.X*pt.X + pt.Y*pt.Y + z*z);
			// Screen Y is negated so that up on screen is positive Y.
			this.LightVector = new CMVector(pt.X*m, -pt.Y*m, ((InSouthHemisphere == false) ? 1 : -1)*z*m);
		}
		
		private bool PointInCircle(Point viewPt)
		{
			Point c = this.CircleCentre();
			Point c2 = new Point(viewPt.X - c.X, viewPt.Y - c.Y);

			double m = (c2.X)*(c2.X) + (c2.Y)*(c2.Y);
			double r = this.Radius();
			double size = r*r-m;
			// Points exactly on the rim count as inside.
			if (size < 0)
				return false;
			return true;
		}
	}
}
