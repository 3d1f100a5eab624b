using CMUtils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MelteVan
{
	/// <summary>
	/// Interaction logic for CMRangeSlider.xaml
	/// </summary>
	public partial class CMRangeSlider : UserControl
    {
		#region Dependency Properties

		/// <summary>
		/// Dependency properties for thumb values
		/// </summary>
		public static readonly DependencyProperty MinThumbValueProperty = DependencyProperty.Register("MinThumbValue", typeof(double), typeof(CMRangeSlider),
			new FrameworkPropertyMetadata(0.25, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, CMRangeSlider.OnThumbValuePropertyChangedCallback));

		public static readonly DependencyProperty MaxThumbValueProperty = DependencyProperty.Register("MaxThumbValue", typeof(double), typeof(CMRangeSlider),
			new FrameworkPropertyMetadata(0.75, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, CMRangeSlider.OnThumbValuePropertyChangedCallback));

		/// <summary>
		/// Dependency property to specify whether the track range image should be scaled or tiled (true is scale)
		/// </summary>
		public static readonly DependencyProperty RescaleTrackImageProperty = DependencyProperty.Register("RescaleTrackImage", typeof(bool), typeof(CMRangeSlider), new PropertyMetadata(true));

		/// <summary>
		/// Dependency property for the track range image
		/// </summary>
		public static readonly DependencyProperty TrackRangeImageProperty = DependencyProperty.Register("TrackRangeImage", typeof(BitmapImage), typeof(CMRangeSlider), new PropertyMetadata(null, OnRescaleTrackImagePropertyChangedCallback));

		/// <summary>
		/// Dependency properties for thumb colors
		/// </summary>
		public static readonly DependencyProperty MinThumbColorProperty = DependencyProperty.Register("MinThumbColor", typeof(CMColor), typeof(CMRangeSlider), new PropertyMetadata(new CMColor(1.0, 1.0, 1.0, 1.0)));

		public static readonly DependencyProperty MaxThumbColorProperty = DependencyProperty.Register("MaxThumbColor", typeof(CMColor), typeof(CMRangeSlider), new PropertyMetadata(new CMColor(1.0, 1.0, 1.0, 1.0)));

		/// <summary>
		/// Dependency properties for track color
		/// </summary>
		public static readonly DependencyProperty TrackRangeColorProperty = DependencyProperty.Register("TrackRangeColor", typeof(CMColor), typeof(CMRangeSlider), new PropertyMetadata(new CMColor(1.0, 0.25, 0.25, 1.0)));

		/// <summary>
		/// Dependency property for whether the range is locked, meaning the joined thumbs
		/// will maintain their difference, so moving one thumb will move the other thumb, whereas
		/// otherwise they can move apart
		/// </summary>
		public static readonly DependencyProperty LockedProperty = DependencyProperty.Register("Locked", typeof(bool), typeof(CMRangeSlider), new PropertyMetadata(false));

		/// <summary>
		/// Indicates if either thumb slider is being moved
		/// </summary>
		public static readonly DependencyProperty IsSliderMovingProperty = DependencyProperty.Register("IsSliderMoving", typeof(bool), typeof(CMRangeSlider), new PropertyMetadata(false));

		/// <summary>
		/// Indicates that the track outside the range is colored by the thumb color at each thumb
		/// </summary>
		public static readonly DependencyProperty ShowSaturationProperty = DependencyProperty.Register("ShowSaturation", typeof(bool), typeof(CMRangeSlider), new PropertyMetadata(false));

		#endregion

		#region Track Methods

		public static void OnThumbValuePropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			CMRangeSlider range = d as CMRangeSlider;
			if (range != null)
			{
				if (e.NewValue != null)
				{
					range.InvalidateVisual();
				}
			}

		}

		public static void OnRescaleTrackImagePropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			CMRangeSlider range = d as CMRangeSlider;
			if (range != null)
			{
				if (e.NewValue != null)
				{
					range.InvalidateVisual();
				}
			}
		}

		#endregion

		#region Properties

		/// <summary>
		/// Get/set position of minimum thumb
		/// </summary>
		public double MinThumbValue
		{
			get { return (double)GetValue(MinThumbValueProperty); }
			set { SetValue(MinThumbValueProperty, value); }
		}

		/// <summary>
		/// Get/set position of maximum thumb
		/// </summary>
		public double MaxThumbValue
		{
			get { return (double)GetValue(MaxThumbValueProperty); }
			set { SetValue(MaxThumbValueProperty, value); }
		}

		/// <summary>
		/// Get/set track range image property (image to fill range track with)
		/// </summary>
		public BitmapImage TrackRangeImage
		{
			get { return (BitmapImage)GetValue(TrackRangeImageProperty); }
			set { SetValue(TrackRangeImageProperty, value); }
		}

		/// <summary>
		/// public getter and setter for RescaleTrackImage dependency property,
		/// specifies if the image is to be scaled or tiled (true is scale)
		/// </summary>
		public bool RescaleTrackImage
		{
			get { return (bool)GetValue(RescaleTrackImageProperty); }
			set { SetValue(RescaleTrackImageProperty, value); }

		}

		/// <summary>
		/// public getter and setter for MinThumbColor dependency property
		/// </summary>
		public CMColor MinThumbColor
		{
			get { return (CMColor) GetValue(MinThumbColorProperty); }
			set { SetValue(MinThumbColorProperty, value); }
		}

		/// <summary>
		/// public getter and setter for MaxThumbColor dependency property
		/// </summary>
		public CMColor MaxThumbColor
		{
			get { return (CMColor)GetValue(MaxThumbColorProperty); }
			set { SetValue(MaxThumbColorProperty, value); }
		}

		/// <summary>
		/// public getter and setter for TrackRangeColor dependency property
		/// </summary>
		public CMColor TrackRangeColor
		{
			get { return (CMColor)GetValue(TrackRangeColorProperty); }
			set { SetValue(TrackRangeColorProperty, value); }
		}

		/// <summary>
		/// public getter and setter for Locked dependency property
		/// </summary>
		public bool Locked
		{
			get { return (bool)GetValue(LockedProperty); }
			set { SetValue(LockedProperty, value); }
		}

		/// <summary>
		/// public getter and setter for IsSliderMoving dependency property
		/// </summary>
		public bool IsSliderMoving
		{
			get { return (bool)GetValue(IsSliderMovingProperty); }
			set { SetValue(IsSliderMovingProperty, value); }
		}

		/// <summary>
		/// public getter and setter for ShowSaturation dependency property
		/// </summary>
		public bool ShowSaturation
		{
			get { return (bool)GetValue(ShowSaturationProperty); }
			set { SetValue(ShowSaturationProperty, value); }
		}

		/// <summary>
		/// getter and setter for the location of the tick marks, true is above the slider, false is below
		/// </summary>
		public bool PointsUp { get; set; }

		/// <summary>
		/// getter and setter for the number of tick marks to draw
		/// </summary>
		public int NumTickMarks { get; set; }

		#endregion

		#region Private Fields

		/// <summary>
		/// color of the background track of the slider
		/// </summary>
		private CMColor TrackColor;


		/// <summary>
		/// minimum value of the slider track
		/// </summary>
		private double Min;

		/// <summary>
		/// maximum value of the slider track
		/// </summary>
		private double Max;

		// flag to show the track
		private bool ShowTrack;

		/// <summary>
		/// rectangle the track spans
		/// </summary>
		private Rect TrackRect;

		// value to scale the track rectangle to scrollable pixel range
		private double Scale;

		// color of the thumb stroke
		private CMColor StrokeColor;

		// flag to indicate the min thumb is being dragged
		private bool MinThumbDown;

		// flag to indicate the max thumb is being dragged
		private bool MaxThumbDown;

		// saved mouse position  to support thumb drag operation
		private Point SaveMousePosition;

		#endregion

		#region Constants

		// inset of the slider top and bottom margins
		private const double kSliderInset = 1;

		// width of each thumb, includes margins
		private const double kThumbWidth = 12;

		// height of each thumb, includes margins
		private const double kThumbHeight = 12;

		// height of the thumb pointer part
		private const double kThumbPointerHeight = 6;

		// pixel inset starting from bottom of track to thumb base
		private const double kThumbBaseInset = 1;

		// height of the slider track
		private const double kTrackHeight = 3;

		// offset into the slider to align with thumb center
		private const double kTrackOffset = 6;

		// height of tick marks
		private const double kTickMarkHeight = 4;

		// distance between tickmarks and the track
		private const double kTickMarkOffset = 4;

	

		#endregion

		#region Initialization

		public CMRangeSlider()
		{
			InitializeComponent();
			SetDefaults();
		}

		private void SetDefaults()
		{
			Min = 0.0;
			Max = 1.0;

			ShowTrack = true;
			PointsUp = true;
			MinThumbDown = false;
			MaxThumbDown = false;
			NumTickMarks = 6;
			Locked = false;
			RescaleTrackImage = true;

			// background thumb and drag pointer color
			StrokeColor = new CMColor(.75, .75, .75, 1);
			TrackColor = new CMColor(.75, .75, .75, 1);
			TrackRangeImage = null;

			// Default these to squelch undefined initialization warnings
			TrackRect = System.Windows.Rect.Empty; ;

			SaveMousePosition = new System.Windows.Point();
		}

		#endregion

		#region Rendering

		/// <summary>
		/// Get called when sliders size changes
		/// </summary>
		/// <param name="sizeInfo"></param>
		protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
		{
			base.OnRenderSizeChanged(sizeInfo);
			// TrackRect depends on ActualWidth and ActualHeight, so it is rebuilt only here; Scale
			// depends on it and has to follow.
			TrackRect = CalculateTrackRect();
			CalculateScale();

			// force a redraw if sizes changed
			InvalidateVisual();
		}

		/// <summary>
		/// OnRender is called to draw the range slider
		/// </summary>
		/// <param name="drawingContext"></param>
		protected override void OnRender(DrawingContext drawingContext)
		{
			base.OnRender(drawingContext);

			// Scale is recomputed on every render, not just on resize, so it stays in step with
			// TrackRect.
			CalculateScale();
			DrawTrack(drawingContext);
			DrawMinThumb(drawingContext);
			DrawMaxThumb(drawingContext);
		}

		/// <summary>
		/// Draws the scrollable track of the slider
		/// </summary>
		private void DrawTrack(DrawingContext drawingContext)
		{
			// get out of here if there's nothing to do
			if (!ShowTrack || TrackRect.IsEmpty) return;

			// create the background track color and stroke
			Brush trackColor = TrackColor.ToBrush();     // background track fill color
			Pen trackPen = new Pen(trackColor, 1);

			// create the thumb fill color and pen
			Brush trackRangeColor = TrackRangeColor.ToBrush(); // track range color
			Pen borderPen = new Pen(StrokeColor.ToBrush(), 1);

			// the whole thing
			double pill = 0.5 * TrackRect.Height;
			drawingContext.DrawRoundedRectangle(trackColor, borderPen, TrackRect, pill, pill);

			// the range track
			Rect range = TrackRect;
			// The range fill starts one thumb width in from the track's left edge and shrinks by a
			// thumb width, so it spans the gap between the two thumb pointers; with Scale 100 and
			// values 0.25 to 0.75 it runs from x 38 to 76, 38 pixels wide.
			range.X = kSliderInset + kThumbWidth + (MinThumbValue - Min) * Scale;
			double width = Scale * (MaxThumbValue - MinThumbValue);
			// When the thumbs are closer than one thumb width the fill width is clamped to zero
			// rather than going negative, which Rect would reject.
			range.Width = width > kThumbWidth ? width - kThumbWidth : 0;

			if (TrackRangeImage != null)
			{
				// fudge the track color alpha to bring in the track range image
				CMColor baseColor = new CMColor(TrackColor.Red, TrackColor.Green, TrackColor.Blue, 1.0);
				Pen baseColorPen = new Pen(baseColor.ToBrush(), 1);

				if (MinThumbValue > Min)
				{
					CMColor colorL = baseColor.Clone();

					if (ShowSaturation)		// use gradient saturation
					{
						// With saturation on, each outside segment takes the colour the image
						// gives at that thumb; a null result means the value lies off the image,
						// so the thumb's own colour is used.
						colorL = ColorForThumbAt(MinThumbValue);
						if (colorL == null) colorL = MinThumbColor;     // off the end of color array
					}
					Brush brushL = colorL.ToBrush();
					Pen penL = new Pen(brushL, 1);

					// track to left of range
					Rect l = TrackRect;
					// The left segment runs from the track start to the min thumb's centre so it
					// meets the rounded end of the track under the thumb.
					l.Width = kTrackOffset + (MinThumbValue - Min) * Scale;
					drawingContext.DrawRoundedRectangle(brushL, penL, l, pill, pill);
				}

				if (MaxThumbValue < Max)
				{
					CMColor colorR = baseColor.Clone();

					if (ShowSaturation)		// use gradient saturation
					{
						colorR = ColorForThumbAt(MaxThumbValue);
						if (colorR == null) colorR = MaxThumbColor;     // off the end of color array
					}
					Brush brushR = colorR.ToBrush();
					Pen penR = new Pen(brushR, 1);

					// track to right of range to max
					Rect r = TrackRect;
					r.Width = kTrackOffset + (Max - MaxThumbValue) * Scale;
					// The right segment starts at the max thumb's centre and runs to the track
					// end, mirroring the left segment.
					r.X = kTrackOffset + (MaxThumbValue - Min) * Scale;
					drawingContext.DrawRoundedRectangle(brushR, penR, r, pill, pill);
				}


				if (RescaleTrackImage)
				{
					// simple option of scale the track image to fit the range
					drawingContext.DrawImage(TrackRangeImage, range);
				}
				else
				{
					// draw the image across the whole track
					Rect imageRect = TrackRect;
					// Shrinking by kTrackOffset on both sides keeps the unscaled image between the
					// two extreme thumb centres, so it stays still while only the range window
					// moves.
					imageRect.Inflate(-kTrackOffset, 0);
					drawingContext.DrawImage(TrackRangeImage, imageRect);
				}
			}
			else
			{
				// simple option of just draw a range track rectangle
				drawingContext.DrawRectangle(trackRangeColor, null, range);
			}

			// draw the tick marks
			if (NumTickMarks > 1)
			{
				// Ticks share the same pixel range as the thumbs, so with the default six marks on
				// a 102 pixel track they fall every 18 pixels, one per 0.2 of the value range.
				double tickStride = (TrackRect.Width - kThumbWidth) / (NumTickMarks - 1.0 * 1);

				Point leftStart = new Point(TrackRect.Left + kTrackOffset, 0);
				Point leftEnd = new Point(leftStart.X, 0);

				// always start the tick marks at the left
				if (PointsUp)
				{
					leftStart.Y = TrackRect.Top - kTickMarkOffset;
					leftEnd.Y = leftStart.Y - kTickMarkHeight;
				}
				else
				{
					leftStart.Y = TrackRect.Bottom + kTickMarkOffset;
					leftEnd.Y = leftStart.Y + kTickMarkHeight;
				}

				// draw a tick mark at the stride width
				for (int i = 0; i < NumTickMarks; i++)
				{
					drawingContext.DrawLine(trackPen, leftStart, leftEnd);
					leftStart.X += tickStride;
					leftEnd.X += tickStride;
				}
			}
		}

		/// <summary>
		/// draws the minimum thumb of the slider
		/// </summary>
		private void DrawMinThumb(DrawingContext drawingContext)
		{
			DrawThumb(drawingContext, MinThumbValue, MinThumbColor, MinThumbDown);
		}

		/// <summary>
		/// draws the maximum thumb of the slider
		/// </summary>
		private void DrawMaxThumb(DrawingContext drawingContext)
		{
			DrawThumb(drawingContext, MaxThumbValue, MaxThumbColor, MaxThumbDown);
		}

		private void DrawThumb(DrawingContext drawingContext, double x, CMColor inputColor, bool hilite)
		{
			// use a gradient through the loaded "track range image" indexed by the thumb value
			CMColor color = ColorForThumbAt(x);

			// when off either end of the image used, just use the input thumb color
			if (color == null) color = inputColor;

			// hilite the color for thumb dragging
			if (hilite) color = CMColor.BlendColors(color, new CMColor(0.0, 0.0, 0.0, 1.0), 0.85);

			// the shape to draw, path geometry
			Geometry thumb = ThumbPathAt(x);

			// create the thumb fill color
			Brush fillColor = color.ToBrush();
			Pen borderPen = new Pen(StrokeColor.ToBrush(), 1);

			// actually draw the range track and thumb pointer 
			drawingContext.DrawGeometry(fillColor, borderPen, thumb);
		}

		/// <summary>
		/// Generates a path geometry shape to draw the thumb with
		/// </summary>
		/// <returns></returns>
		private Geometry MinThumbPath()
		{
			return ThumbPathAt(MinThumbValue);
		}

		private Geometry MaxThumbPath()
		{
			return ThumbPathAt(MaxThumbValue);

		}

		/// <summary>
		/// Get the thumb shape as a path geometry located relative to the track
		/// </summary>
		/// <returns></returns>
		private Geometry ThumbPathAt(double x)
		{
			int orient = 0;
			double pointLength = kThumbPointerHeight - kThumbBaseInset;
			Point thumbCenter = new Point();

			// The thumb tip sits kTrackOffset, half a thumb width, in from the track's left edge,
			// matching the margin Scale leaves on each side.
			thumbCenter.X = TrackRect.Left + kTrackOffset + (x - Min) * Scale;
			if (PointsUp)
			{
				orient = -1;
				// orient flips every vertical step of the arrow path, so one set of segments draws
				// the thumb above the track when PointsUp and below it otherwise.
				thumbCenter.Y = TrackRect.Top + kTrackOffset + orient * kThumbHeight;
			}
			else
			{
				orient = 1;
				thumbCenter.Y = TrackRect.Bottom - kTrackOffset + orient * kThumbHeight;
			}

			// path geometry is an arrow shape with it's bottom (point) aligned with
			// the calculated location x given in value/position on the track
			Point p = thumbCenter;
			// The tip is split half a pixel either side of the centre so the closing segment
			// leaves a one pixel flat point rather than a single vertex.
			p.X -= 0.5;

			PathFigure figure = new PathFigure(p,
				new List<PathSegment>() { 
				new LineSegment( new Point(p.X = thumbCenter.X - kTrackOffset, p.Y = p.Y - orient * kTrackOffset), true ),
				new LineSegment( new Point(p.X , p.Y = p.Y - orient * pointLength), true ),
				new LineSegment( new Point(p.X = p.X + 1, p.Y = p.Y - orient * kThumbBaseInset), true ),
				new LineSegment( new Point(p.X = p.X + kThumbWidth - 2 * kThumbBaseInset, p.Y), true ),
				new LineSegment( new Point(p.X = p.X + 1, p.Y = p.Y + orient * kThumbBaseInset), true ),
				new LineSegment( new Point(p.X, p.Y = p.Y + orient * pointLength), true ),    
				new LineSegment( new Point(thumbCenter.X + 0.5, thumbCenter.Y), true )
			}, true);

			// return an array of path figures, well just one path figure
			return new PathGeometry(new List<PathFigure>() { figure });
		}

		/// <summary>
		/// Calculates a value used to scale the minimum/maximum range to the scrollable 
		/// slider
		/// </summary>
		private void CalculateScale()
		{
			// Scale maps value units to pixels over the track width less one thumb width, so a
			// thumb centred at Min and one at Max both stay inside the control; a 102 pixel track
			// with Min 0 and Max 1 gives 90 pixels per unit. A zero-width track gives a negative
			// Scale.
			Scale = (TrackRect.Width - kThumbWidth) / (Max - Min);
		}

		/// <summary>
		/// Calculates the rectangle that the track into, which is a small centered horizontal
		/// rectangle
		/// </summary>
		/// <returns></returns>
		private Rect CalculateTrackRect()
		{
			return new Rect(kSliderInset, (this.ActualHeight * 0.5 - kTrackHeight * 0.5), this.ActualWidth - (2 * kSliderInset), kTrackHeight);
		}

		#endregion

		#region Helpers
		/// <summary>
		/// The colour of the track range image under a thumb value, read from the image's middle
		/// row. A rescaled image spans the range between the thumbs, otherwise the whole track.
		/// Null when there is no image or the value lies off either end of it.
		/// </summary>
		private CMColor ColorForThumbAt(double x)
		{
			if (TrackRangeImage == null) return null;

			double fraction = RescaleTrackImage ? (x - MinThumbValue) / (MaxThumbValue - MinThumbValue) : (x - Min) / (Max - Min);
			if (double.IsNaN(fraction) || fraction < 0.0 || fraction > 1.0) return null;

			FormatConvertedBitmap image = new FormatConvertedBitmap(TrackRangeImage, PixelFormats.Bgra32, null, 0);
			int column = (int)Math.Round(fraction * (image.PixelWidth - 1));
			byte[] pixel = new byte[4];
			image.CopyPixels(new Int32Rect(column, image.PixelHeight / 2, 1, 1), pixel, 4, 0);
			return new CMColor(pixel[2], pixel[1], pixel[0], pixel[3]);
		}

		/// <summary>
		/// Calculate the distance between the min and max thumb positions
		/// </summary>
		/// <returns></returns>
		private double DeltaRange()
		{
			return MaxThumbValue - MinThumbValue;
		}

		#endregion

		#region Events
		/// <summary>
		/// Called when the mouse button is depressed on the track slider
		/// Does a hit test for the thumb slider, and if hit, handles scrolling the thumb
		/// </summary>
		/// <param name="e"></param>
		protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
		{
			base.OnMouseLeftButtonDown(e);

			Point p = e.MouseDevice.GetPosition(this);

			// The max thumb is tested first, so when both thumbs overlap a press grabs the max
			// thumb; that lets thumbs stacked at Min be pulled apart.
			if (MaxThumbPath().Bounds.Contains(p))
			{
				MaxThumbDown = true;
				SaveMousePosition = p;
				// Capturing the mouse keeps move and up events arriving while the pointer leaves
				// the control mid-drag.
				CaptureMouse();
				IsSliderMoving = true;
			}
			else if (MinThumbPath().Bounds.Contains(p))
			{
				MinThumbDown = true;
				SaveMousePosition = p;
				CaptureMouse();
				IsSliderMoving = true;
			}

			e.Handled = true;
		}

		/// <summary>
		/// called when the mouse button is released on the track slider
		/// if we were dragging a thumb we were hit when the capture was in effect,
		/// so close it
		/// </summary>
		/// <param name="e"></param>
		protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
		{
			base.OnMouseLeftButtonUp(e);

			// were we dragging a thumb before getting this mouse up?
			bool dragging = MinThumbDown || MaxThumbDown;

			if (MinThumbDown)
			{
				MinThumbDown = false;
			}
			else if (MaxThumbDown)
			{
				MaxThumbDown = false;
			}

			e.Handled = true;

			// Capture is released and IsSliderMoving cleared only if a drag was started by a press
			// on a thumb.
			if (dragging)
			{
				IsSliderMoving = false;
				ReleaseMouseCapture();
				InvalidateVisual();
			}
		}

		/// <summary>
		/// called when the mouse is moved over the track slider
		/// if we are dragging a thumb calculate the new thumb position and
		/// redraw
		/// </summary>
		/// <param name="e"></param>
		protected override void OnMouseMove(MouseEventArgs e)
		{
			base.OnMouseMove(e);

			// The gap is read before either thumb moves, so locked dragging keeps the spacing the
			// user had at the press.
			double delta = MaxThumbValue - MinThumbValue;
			Point p = e.MouseDevice.GetPosition(this);

			// Mouse movement is turned into value units, and SaveMousePosition is reset after each
			// step, so every move applies only the change since the last event.
			double deltaX = (p.X - SaveMousePosition.X) / Scale;
			double minX = MinThumbValue;
			double maxX = MaxThumbValue;

			// we only need to do the dragging calculations if one of the thumbs is down (the mouse down event handler only does a hit test so far)
			if (MaxThumbDown)
			{
				// Each assignment to MaxThumbValue raises the property callback and any two-way
				// binding, so the bound source may briefly see unclamped values.
				MaxThumbValue += deltaX;			// add the diff to the current value
				if (MaxThumbValue < Min) MaxThumbValue = Min;
				if (MaxThumbValue > Max) MaxThumbValue = Max;

				if (Locked)
				{
					// moves min thumb to stay the same distance behind the max thumb
					MinThumbValue = MaxThumbValue - delta;
					if (MinThumbValue < Min)
					{
						MinThumbValue = Min;
						// When the min thumb hits Min the max thumb is pushed back so the locked
						// gap is kept; the range therefore stops at the end instead of shrinking.
						MaxThumbValue = MinThumbValue + delta;
					}
				}
				else
				{
					// keeps min/max thumbs from crossing
					if (MaxThumbValue < MinThumbValue) MaxThumbValue = MinThumbValue;
				}

				SaveMousePosition = p;
				InvalidateVisual();
			}
			else if (MinThumbDown)
			{
				// The min thumb path clamps local copies and writes both values once at the end,
				// so bindings never see the thumbs crossed or outside Min and Max.
				minX += deltaX;
				if (minX < Min) minX = Min;
				if (minX > Max) minX = Max;

				if (Locked)
				{
					maxX = minX + delta;
					if (maxX > Max)
					{
						maxX = Max;
						// Pinning max at Max pulls min back by the locked gap, so the range stops
						// rather than shrinking.
						minX = maxX - delta;
					}
				}
				else if (minX > maxX)
				{
					minX = maxX;
				}

				SaveMousePosition = p;
				MinThumbValue = minX;
				MaxThumbValue = maxX;
				InvalidateVisual();
			}
			e.Handled = true;

		}



		#endregion

	}
}
