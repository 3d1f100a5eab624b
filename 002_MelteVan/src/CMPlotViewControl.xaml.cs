using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CMUtils;
using VelriRia;

namespace MelteVan
{
	/// <summary>
	/// Interaction logic for CMPlotViewControl.xaml. WPF control for rendering
	/// a CMPlotView.
	/// </summary>
	public partial class CMPlotViewControl : UserControl
	{

		#region Dependency properties
		
		/// <summary>
		/// PlotView dependency property
		/// </summary>
		public static readonly DependencyProperty PlotViewProperty = DependencyProperty.Register(
	        nameof(PlotView),
	        typeof(CMPlotView),
	        typeof(CMPlotViewControl),
	        new FrameworkPropertyMetadata(new CMPlotView(), OnPlotViewPropertyChangedCallback)
        );
		
		/// <summary>
		/// PlotView accessor:
		/// </summary>
		public CMPlotView PlotView
		{
			get => (CMPlotView)GetValue(PlotViewProperty);
			set => SetValue(PlotViewProperty, value);
		}

		/// <summary>
		/// PlotView dependency property callback
		/// </summary>
		/// <param name="d">Dependency object</param>
		/// <param name="e">Event args</param>
		public static void OnPlotViewPropertyChangedCallback(DependencyObject d,
            DependencyPropertyChangedEventArgs e)
		{
			// Each view assigned to this property is told which control renders it. A null value
			// leaves the last view without that call.
			if (d is CMPlotViewControl plotViewControl && e.NewValue != null)
			{
				((CMPlotView)e.NewValue).SetView(plotViewControl);
			}
		}

		public Brush BackgroundColor { get; set; }
		#endregion

		#region PlotView accessors and probing
		/// <summary>
		/// XMin accessor
		/// </summary>
		protected double XMin
		{
			get => PlotView.XMin;
			set => PlotView.XMin = value;
		}

		/// <summary>
		/// XMax accessor
		/// </summary>
		protected double XMax
		{
			get => PlotView.XMax;
			set => PlotView.XMax = value;
		}

		/// <summary>
		/// YMin accessor: gets or sets the YMin property of the plot view.
		/// </summary>
		protected double YMin
		{
			get => PlotView.YMin;
			set => PlotView.YMin = value;
		}

		/// <summary>
		/// YMax accessor: gets or sets the YMax property of the plot view.
		/// </summary>
		protected double YMax
		{
			get => PlotView.YMax;
			set => PlotView.YMax = value;
		}

		/// <summary>
		/// ShowXAxisLabels accessor
		/// </summary>
		protected bool ShowXAxisLabels => PlotView.ShowXAxisLabels;

		/// <summary>
		/// ShowYAxisLabels accessor
		/// </summary>
		protected bool ShowYAxisLabels => PlotView.ShowYAxisLabels;

		/// <summary>
		/// XAxisLabel accessor
		/// </summary>
		protected string XAxisLabel => PlotView.XAxisLabel;

		/// <summary>
		/// YAxisLabel accessor
		/// </summary>
		protected string YAxisLabel => PlotView.YAxisLabel;

		/// <summary>
		/// XAxisUnits accessor
		/// </summary>
		protected string XAxisUnits => PlotView.XAxisUnits;

		/// <summary>
		/// PlotTitle accessor
		/// </summary>
		public string PlotTitle
		{
			get => PlotView.PlotTitle;
			set => PlotView.PlotTitle = value;
		}

		/// <summary>
		/// ShowPlotTitle accessor
		/// </summary>
		public bool ShowPlotTitle => PlotView.ShowPlotTitle;

		/// <summary>
		/// ShowLegend accessor
		/// </summary>
		public bool ShowLegend => PlotView.ShowLegend;

		/// <summary>
		/// ShowGrid accessor
		/// </summary>
		public bool ShowGrid => PlotView.ShowGrid;

		/// <summary>
		/// ShowCursor accessor
		/// </summary>
		protected bool ShowCursor
		{
			get => PlotView.ShowCursor;
			set => PlotView.ShowCursor = value;
		}

		/// <summary>
		/// ShowYCursor accessor
		/// </summary>
		protected bool ShowYCursor
		{
			get => PlotView.ShowYCursor;
			set => PlotView.ShowYCursor = value;
		}

		/// <summary>
		/// ShowZeroLines accessor
		/// </summary>
		protected bool ShowZeroLines => PlotView.ShowZeroLines;

		/// <summary>
		/// HistogramInterval accessor
		/// </summary>
		public double HistogramInterval
		{
			get => PlotView.HistogramInterval;
			set => PlotView.HistogramInterval = value;
		}

		/// <summary>
		/// XCursor accessor
		/// </summary>
		protected double XCursor
		{
			get => PlotView.XCursor;
			set => PlotView.XCursor = value;
		}

		/// <summary>
		/// Plots is delegated to the view
		/// </summary>
		public List<CMPlot> Plots => PlotView.Plots;

		/// <summary>
		/// CMPlotType is delegated to the view
		/// </summary>
		public CMPlotType PlotType => PlotView.PlotType;

		/// <summary>
		/// HideOverlappingLabels is delegated to the view
		/// </summary>
		public bool HideOverlappingLabels => PlotView.HideOverlappingLabels;
		
		/// <summary>
		/// The font in which to draw text.
		/// </summary>
		private CMFont Font => PlotView.Font;

		/// <summary>
		/// The font in which to draw the title text.
		/// </summary>
		private CMFont TitleFont => PlotView.TitleFont;

		/// <summary>
		/// XMinPlot accessor
		/// </summary>
		protected double XMinPlot => PlotView.XMinPlot;

		/// <summary>
		/// XMaxPlot accessor
		/// </summary>
		protected double XMaxPlot => PlotView.XMaxPlot;

		/// <summary>
		/// XScale accessor
		/// </summary>
		public double XScale
		{
			get => PlotView.XScale;
			set => PlotView.XScale = value;
		}

		/// <summary>
		/// YScale accessor
		/// </summary>
		public double YScale
		{
			get => PlotView.YScale;
			set => PlotView.YScale = value;
		}

		/// <summary>
		/// IsXAxisReversed accessor
		/// </summary>
		public bool IsXAxisReversed
		{
			get => PlotView.IsXAxisReversed;
			set => PlotView.IsXAxisReversed = value;
		}

		/// <summary>
		/// <para>XScalePlot accessor</para>
		/// </summary>
		public double XScalePlot => PlotView.XScalePlot;

		/// <summary>
		/// VisiblePlots
		/// </summary>
		protected IList<CMPlot> VisiblePlots => PlotView.Plots?.Where(p => p.Visible).ToList() ?? Enumerable.Empty<CMPlot>().ToList();
		#endregion
		#region members

		#region Graph bounds and scaling

		/// <summary>
		/// To be set during rendering.
		/// </summary>
		protected Rect GraphBounds;

		protected TimeSpan PlotTime;

		/// <summary>
		/// Base values for stacked plots.
		/// </summary>
		private List<Point> HistogramBase;

		/// <summary>
		/// The background color which outer control space.
		/// </summary>
		protected CMColor OuterBackgroundColor;

		/// <summary>
		/// Frame color is the color used to create the graph frame and axis
		/// </summary>
		protected CMColor FrameColor;
		#endregion

		#region Colors and pens

		/// <summary>
		/// CMColor to fill the legend placard
		/// </summary>
		private CMColor LegendFillColor;

		/// <summary>
		/// Color of text
		/// </summary>
		protected CMColor TextColor = new CMColor(0, 0, 0, 1);

		/// <summary>
		/// Whether the y axis is logarithmic
		/// </summary>
		private bool logarithmicYAxis;

		/// <summary>
		/// Drag cursor
		/// </summary>
		protected bool DragCursor;

		/// <summary>
		/// TickPen to draw tickmarks. Color is based on FrameColor.
		/// </summary>
		private Pen TickPen;

		/// <summary>
		/// MajorGridPen
		/// </summary>
		private Pen MajorGridPen;

		/// <summary>
		/// MinorGridPen
		/// </summary>
		private Pen MinorGridPen;
		
		/// <summary>
		/// MicroGridPen
		/// </summary>
		private Pen MicroGridPen;

		/// <summary>
		/// Cursor pen
		/// </summary>
		private Pen CursorPen;

		/// <summary>
		/// Horizontal cursor pen
		/// </summary>
		private Pen HorizontalCursorPen;

		/// <summary>
		/// Outline color for ShowLabel strings. This is drawn around the string in contrast
		/// to the interior string.
		/// </summary>
		private CMColor OutlineColor;
		#endregion

		/// <summary>
		/// Max half-width of cursor hot region
		/// </summary>
		private const double kCursorHotWidth = 10;

		/// <summary>
		/// Font size of cursor text
		/// </summary>
		private const double kCursorTextSize = 11;

		/// <summary>
		/// Offset from plot rect to axis labels
		/// </summary>
		private const double kAxisStandoff = 6;

		/// <summary>
		/// Minimum tickmark spacing
		/// </summary>
		private const int kMinPixelsPerDivision = 4;

		/// <summary>
		/// Scaling factor for safety margins in time-intensive diffraction plot operations.
		/// </summary>
		private const double kDiffractionPlotTimeSafetyFactor = 1.5;

		/// <summary>
		/// Bob radius on points when cursor is active
		/// </summary>
		private const double kBackgroundNodeRadiusPoints = 6.0;

		/// <summary>
		/// Radius of shadow blur for drawing labels, measured in points.
		/// </summary>
		private const double kShadowBlurRadius = 5.0;

		/// <summary>
		/// Grid line widths
		/// </summary>
		private const double kMajorGridLineWidth = 0.5;
		private const double kMinorGridLineWidth = 0.35;
		private const double kMicroGridLineWidth = 0.20;

		/// <summary>
		/// Font point size for graph minor label.
		/// </summary>
		private const double kReferenceLabelFontPointSize = 12.0;

		/// <summary>
		/// Label arrow dimensions
		/// </summary>
		private const double kPlotLabelArrowHeadRadius = 3.0;
		private const double kPlotLabelArrowHeadLength = 5.0;
		private const double kPlotLabelArrowShaftLength = 7.0;
		private const double kPlotLabelArrowLineWidth = 1.0;

		/// <summary>
		/// Label drawing
		/// </summary>
		private double ArrowHeadRadius = 3.0;
		private double ArrowHeadLength = 5.0;
		private double ArrowShaftLength = 7.0;
		private double ArrowLineWidth = 1.0;
		/// <summary>
		/// Label outline pen width in points
		/// </summary>
		private const double kPlotLabelOutlinePenWidth = 2.0;
		/// <summary>
		/// Standoff length for labels.
		/// </summary>
		private const double kPlotLabelStandoff = 5.0;
		/// <summary>
		/// Meta string in XAxisLabel that provides the x axis units string.
		/// </summary>
		private const string CMXAxisUnitsMetaString = "<XAxisUnits>";

		/// <summary>
		/// Mouse wheel delta of one notch.
		/// </summary>
		private const int MOUSEWHEELDELTA = 120;

		/// <summary>
		/// Change to touch behavior for speeding up rendering.
		/// </summary>
		private DateTime SaveTouchTime;
		private double SaveDeltaY;
		#endregion

		/// <summary>
		/// Normal initialize and add our drawing annotation
		/// </summary>
		public CMPlotViewControl()
		{
			InitializeComponent();
			SetCurrentValue(PlotViewProperty, new CMPlotView());
			Init();
			IsEnabledChanged += (s, e) =>
			{
				InvalidateVisual();
			};
			Loaded += CMPlotViewControl_Loaded;
		}

		private void CMPlotViewControl_Loaded(object sender, RoutedEventArgs e)
		{
			// Window.GetWindow is only reached outside the designer. Key presses anywhere in the
			// window are then routed to OnPreviewKeyDown.
			if (!DesignerProperties.GetIsInDesignMode(new DependencyObject()))
			{
				var window = Window.GetWindow(this);
				window.KeyDown += (s, ke) => OnPreviewKeyDown(ke);
			}
		}

		/// <summary>
		/// Initialize to default colors etc.
		/// </summary>
		private void Init()
		{
			// Init members:
			GraphBounds = default(Rect);
			XScale = 0;
			YScale = 0;
			logarithmicYAxis = false;
			LegendFillColor = new CMColor(1, 1, 1);
			FrameColor = new CMColor(0.5, 0.5, 0.5);
			OuterBackgroundColor = new CMColor(1, 1, 1);
			OutlineColor = new CMColor(1, 1, 1);
			BackgroundColor = Brushes.White;
		}

		/// <summary>
		/// Convenience method for preloading brushes and pens needed to draw the plot.
		/// </summary>
		private void SetPlotResources()
		{
			// And the dotted grid color
			var gridColor = CalculateGridColor();
			// Create cached resources
			TickPen = new Pen(new SolidColorBrush(
				Color.FromScRgb(
					(float)FrameColor.Alpha, 
					(float)FrameColor.Red,
					(float)FrameColor.Green,
					(float)FrameColor.Blue
					)
				),
				1);
			MajorGridPen = new Pen(new SolidColorBrush(
				Color.FromScRgb(
					(float)gridColor.Alpha,
					(float)gridColor.Red, 
					(float)gridColor.Green,
					(float)gridColor.Blue)
				),
				kMajorGridLineWidth);
			MinorGridPen = new Pen(new SolidColorBrush(
				Color.FromScRgb(
					(float)gridColor.Alpha,
					(float)gridColor.Red,
					(float)gridColor.Green,
					(float)gridColor.Blue)
				),
				kMinorGridLineWidth);
			MicroGridPen = new Pen(new SolidColorBrush(
				Color.FromScRgb(
					(float)gridColor.Alpha,
					(float)gridColor.Red,
					(float)gridColor.Green,
					(float)gridColor.Blue)
				),
				kMicroGridLineWidth);
			// The vertical cursor is opaque red. The horizontal cursor uses the same alpha with
			// black and a 1-on, 4-off dash.
			var cursorColor = new CMColor(1, 0, 0);
			CursorPen = new Pen(new SolidColorBrush(
				Color.FromScRgb(
					(float)cursorColor.Alpha,
					(float)cursorColor.Red,
					(float)cursorColor.Green,
					(float)cursorColor.Blue)
				),
				1);
			HorizontalCursorPen = new Pen(new SolidColorBrush(
				Color.FromScRgb(
					(float)cursorColor.Alpha,
					0,
					0,
					0)
				),
				1)
			{
				DashStyle = new DashStyle(new double[] { 1, 4 }, 0)
			};
			// The pens are frozen so WPF can share them across the many draw calls of one render.
			// A frozen pen cannot be changed afterward.
			TickPen.Freeze();
			MajorGridPen.Freeze();
			MinorGridPen.Freeze();
			MicroGridPen.Freeze();
			CursorPen.Freeze();
			HorizontalCursorPen.Freeze();
		}

		protected override void OnRender(DrawingContext drawingContext)
		{
			if (PlotView == null)
			{
				return;
			}

			if (ActualWidth <= 0 || ActualHeight <= 0)
				return;

			// Save draw time:
			var startTime = DateTime.Now; 

			// Update plot resources
			SetPlotResources();

			// Compute the graph bounds and the scale from data to view coordinates.
			double xMax = XMax;
			double xMin = XMin;
			double yMax = YMax;
			double yMin = YMin;
			GraphBounds = CalculateGraphBounds();
			// This hands the current graph height to the view, so its value is set before any
			// drawing code below uses it.
			PlotView.Height = GraphBounds.Height;
			IsXAxisReversed = xMin > xMax;
			// When XMin > XMax the width divides by a negative span. XScale then becomes negative,
			// and every x conversion below mirrors without special cases.
			XScale = GraphBounds.Width / (xMax - xMin);
			YScale = GraphBounds.Height / (yMax - yMin);
			if (logarithmicYAxis)
			{
				// In log mode YScale maps log10(1 + y), not y. The "1 +" keeps y = 0 at log 0, so
				// it is defined.
				YScale = GraphBounds.Height / 
				(Math.Log10(1.0 + yMax) - Math.Log10(1.0 + yMin));
			}
			// The content is drawn before the title and the legend, so the legend box is drawn on
			// top of the curves.
			DrawContent(drawingContext);

			DrawTitle(drawingContext);
			DrawGraphLegend(drawingContext);

			// Save draw time
			var runTime = DateTime.Now - startTime;
			this.PlotTime = runTime;
		}

		/// <summary>
		/// Draw the title
		/// </summary>
		private void DrawTitle(DrawingContext context)
		{
			if (ShowPlotTitle)
			{
				// An empty title is replaced on the view itself, so the view keeps "Untitled"
				// after the first render.
				if (string.IsNullOrEmpty(PlotTitle))
					PlotTitle = "Untitled";
				var size = TitleFont.MeasureString(PlotTitle);
				Point point = new Point(
					GraphBounds.Width * 0.5 - 0.5 * size.Width,
					0.5 * size.Height);
				context.DrawText(new FormattedText(
						PlotTitle,
						CultureInfo.InvariantCulture,
						FlowDirection.LeftToRight,
						TitleFont.Typeface,
						TitleFont.Size,
						new SolidColorBrush(TitleFont.Color),
						VisualTreeHelper.GetDpi(this).PixelsPerDip),
					point);
			}
		}

		/// <summary>
		/// Draw content: each of several types.
		/// </summary>
		private void DrawContent(DrawingContext context)
		{
			// Plot the graph as a graph, accumulation or histogram, etc.
			switch (PlotType)
			{
				case CMPlotType.kPlotTypeArea:
					DrawGraph(context);
					break;
				case CMPlotType.kPlotTypeStackedArea:
					DrawStackedGraph(context);
					break;

				case CMPlotType.kPlotTypeStackedHistogram:
					DrawStackedHistogram(context);
					break;

				case CMPlotType.kPlotTypeHistogram:
					DrawHistogram(context);
					break;

				default:
					break;
			}
		}

		/// <summary>
		/// Draw the frame of the graph and gridlines
		/// </summary>
		private void DrawFrameAndGridLines(DrawingContext context)
		{
			// Draw the white rectangle around the inner grid of the plot
			if (BackgroundColor != null)
			{
				context.DrawRectangle(BackgroundColor, null, GraphBounds);
			}
			else
			{
				context.DrawRectangle(Brushes.Transparent, null, GraphBounds);
			}
			// Draw the axis labels
			DrawXAxisLabel(context);
			DrawYAxisLabel(context);

			// Draw the grids:
			DrawGridlines(context);

			// redraw the plot region rectangle because the gridlines overwrite it
			context.DrawRectangle(null, TickPen, GraphBounds);
		}

		/// <summary>
		/// Draw the graph
		/// </summary>
		private void DrawGraph(DrawingContext context)
		{
			// Root rectangle:
			DrawFrameAndGridLines(context);

			// Draw the graph
			// Clip rectangle to frame
			context.PushClip(new RectangleGeometry(GraphBounds));
			// Now draw content
			foreach (var plot in VisiblePlots)
			{
				DrawGraphForPlot(context, plot);
			}
			// Remove clipping
			context.Pop();
			// Cursor:
			DrawCursor(context);
		} // draw graph

		/// <summary>
		/// Draw graph for individual plot
		/// </summary>
		protected virtual void DrawGraphForPlot(DrawingContext context, CMPlot plot)
		{
			if (plot == null || plot.Points == null || plot.Points.Count == 0)
			{
				return;
			}

			if (!plot.Visible)
			{
				return;
			}

			var data = plot.Points;
			var lastX = data.Last().X;
			var firstX = data.First().X;
			// This is the average x spacing, used to widen the visible range by one step on each
			// side. For 11 points from 0 to 10 it is 10 / 11, about 0.91. The widening lets
			// segments that enter or leave the frame still be drawn.
			double delta = (lastX - firstX) / data.Count;
			var xMin = XMinPlot - Math.Abs(delta);
			var xMax = XMaxPlot + Math.Abs(delta);
			if (plot.FillFromZero || plot.FillFromBaseline)
			{
				var first = new Point(0, 0);
				var last = new Point(0, 0);
				bool firstPoint = true;
				var stGeometry = new StreamGeometry();
				using (StreamGeometryContext ctx = stGeometry.Open())
				{
					foreach (var point in plot.Points)
					{
						last = point;
						var cgpoint = PointForXValue(last.X, last.Y);
						if (firstPoint)
						{
							ctx.BeginFigure(cgpoint, true, true);
							firstPoint = false;
							first = last;
						}
						else
						{
							ctx.LineTo(cgpoint, true, true);
						}
					}
					// Now run to the x-axis
					if (plot.FillFromZero)
					{
						ctx.LineTo(
							PointForXValue(last.X, YMin),
							true,
							true);
						ctx.LineTo(
							PointForXValue(first.X, YMin),
							true,
							true);
					}
					else
					{
						ctx.LineTo(
							PointForXValue(last.X, last.Y),
							true,
							true);
						ctx.LineTo(
							PointForXValue(first.X, first.Y),
							true,
							true);
					}
				}

				// Draw filled region
				var color = FromCMColor(plot.Color);
				color.ScA = (float)plot.Opacity;
				context.DrawGeometry(
					new SolidColorBrush(color),
					null,
					stGeometry);
			}
			if (plot.LineStyle != CMLineStyle.kLineStyleNone)
			{
				var mainPen = new Pen(
					new SolidColorBrush(FromCMColor(plot.Color)),
					plot.LineWidth);
				mainPen.DashStyle = FromCMLineStyle(plot.LineStyle);
				mainPen.EndLineCap = PenLineCap.Round;

				Point? lastPoint = null;
				foreach (var point in plot.Points)
				{
					var x = point.X;
					var y = point.Y;
					// Points outside the widened range are skipped entirely. Points just outside
					// the plot range are pinned to the frame edge below, and the frame edge
					// depends on whether the axis is reversed.
					if (x > xMin && x < xMax)
					{
						// Convert x value to point coordinate
						if (x < XMinPlot)
						{
							if (XMin > XMax)
							{
								x = GraphBounds.Right;
							}
							else
							{
								x = GraphBounds.Left;
							}
						}
						else if (x > XMaxPlot)
						{
							if (XMin > XMax)
							{
								x = GraphBounds.Left;
							}
							else
							{
								x = GraphBounds.Right;
							}
						}
						else
						{
							x = GraphBounds.Left + XScale * (x - XMin);
						}
						y = GraphBounds.Bottom - YScale * (y - YMin);
						if (lastPoint != null)
						{
							// Skip points that are within 1 px of the last drawn point.
							if (Math.Abs(((Point)lastPoint).X - x) <= 1 &&
								Math.Abs(((Point)lastPoint).Y - y) <= 1)
							{
								continue;
							}
							context.DrawLine(mainPen, (Point)lastPoint, new Point(x, y));
							lastPoint = new Point(x, y);
						}
						else
						{
							lastPoint = new Point(x, y);
						}
					}
				}
			}
			// This pops the clip pushed by DrawGraph, so markers near the frame edge are not cut
			// off. The PushClip below restores one level, so DrawGraph's own Pop stays balanced.
			context.Pop();

			if (plot.MarkerStyle != CMMarkerStyle.kMarkerStyleNone)
			{
				foreach (var point in plot.Points)
				{
					var pt = ConvertPointToViewCoordinates(point);
					DrawMarkerAtPoint(context, pt, plot.MarkerStyle, plot.MarkerSize, plot.Color);
				}
			}
			// This re-pushes the graph clip taken off above. Without it, the Pop in DrawGraph
			// would remove a level this method does not own.
			context.PushClip(new RectangleGeometry(GraphBounds));
			
			// Draw labels
			DrawLabels(context, plot.Labels, GraphBounds);
		}

		/// <summary>
		/// Draw a stacked graph 
		/// </summary>
		private void DrawStackedGraph(DrawingContext context)
		{
			DrawFrameAndGridLines(context);

			// Draw the individual curves. We clip to the graph bounds.
			if (Plots.Count > 0)
			{
				context.PushClip(new RectangleGeometry(GraphBounds));
				// The base starts at the plots' x values with zero height. The fill pass adds each
				// plot after drawing it, so each fill sits on the sum of the plots before it.
				CreateHistogramBase();
				foreach (var plot in VisiblePlots)
				{
					DrawStackedGraphFillForPlot(context, plot);
					IncreaseHistogramBaseWithPlot(plot);
				}
				// After the fill pass the base holds the full stack. Walking the plots in reverse
				// and subtracting each one first leaves the base at that plot's bottom, so base +
				// data is its top edge again. Drawing the strokes after all the fills keeps later
				// fills from covering earlier strokes.
				foreach (var plot in VisiblePlots.Reverse())
				{
					ReduceHistogramBaseWithPlot(plot);
					DrawStackedGraphStrokeForPlot(context, plot);
				}
				context.Pop();
			}

			// Draw the cursor
			DrawCursor(context);
		} // draw stacked graph

		/// <summary>
		/// Draw stacked graph fill for the specified plot
		/// </summary>
		private void DrawStackedGraphFillForPlot(DrawingContext context, CMPlot plot)
		{
			if (!plot.FillFromZero)
				return;

			// Copy color and set opacity
			var fillColor = plot.Color.Clone();
			fillColor.Alpha = plot.Opacity;

			// Now the data:
			var points = plot.Points;
			var pointsCount = points.Count;
			var baseCount = HistogramBase.Count;
			Point pt1;
			Point last = default(Point);
			bool firstPoint = true;
			var stGeometry = new StreamGeometry();

			using (var ctx = stGeometry.Open())
			{
				int imin = 0;
				int imax = baseCount;
				double deltaX = XMinPlot - HistogramInterval;
				double xmax = XMaxPlot + HistogramInterval;
				for (var i = imin; i < imax; i++)
				{
					var base_data = HistogramBase[i];
					Point local;
					if (i < pointsCount)
					{
						var data = points[i];
						local = new Point(
							base_data.X,
							base_data.Y + data.Y);
					}
					else
					{
						local = base_data;
					}
					// Draw only within plot range
					if (local.X > deltaX && local.X < xmax)
					{
						pt1 = PointForXValue(local.X, local.Y);
						if (firstPoint)
						{
							ctx.BeginFigure(pt1, true, true);
							last = pt1;
							firstPoint = false;
						}
						else
						{
							ctx.LineTo(pt1, true, true);
						}
					}
				}
				if (firstPoint)
				{
					return;
				}
				// Retrace the base
				for (var j = baseCount - 1; j >= 0; j--)
				{
					var base_data = HistogramBase[j];
					if (base_data.X > deltaX && base_data.X < xmax)
					{
						pt1 = PointForXValue(base_data.X, base_data.Y);
						ctx.LineTo(pt1, true, true);
					}
				}
				// This closes the figure back to its start without a stroke. The fill is
				// unaffected, and no extra edge appears where the retraced base meets the first
				// point.
				ctx.LineTo(last, false, true);
			}

			// Draw
			context.DrawGeometry(new SolidColorBrush(FromCMColor(fillColor)),
				null, stGeometry);
		}

		private void DrawStackedGraphStrokeForPlot(DrawingContext context, CMPlot plot)
		{
			// Add black shading to boost contrast between plots.
			var color = plot.Color.ToColor().MixColors(Colors.Black, 0.15);

			// Now the data:
			var points = plot.Points;
			var pointsCount = points.Count;
			var baseCount = HistogramBase.Count;
			var firstFigure = true;
			var stGeometry = new StreamGeometry();
			using (var ctx = stGeometry.Open())
			{
				int imin = 0;
				int imax = baseCount;
				Point curveBottomPt = default(Point);
				Point firstCurvePoint = default(Point);
				double deltaX = XMinPlot - HistogramInterval;
				double xmax = XMaxPlot + HistogramInterval;
				for (var i = imin; i < imax; i++)
				{
					var base_data = HistogramBase[i];
					Point local;
					if (i < pointsCount)
					{
						var data = points[i];
						local = new Point(
							base_data.X,
							base_data.Y + data.Y);
					}
					else
					{
						local = base_data;
					}
					// Draw only within plot range
					if (local.X > deltaX && local.X < xmax)
					{
						curveBottomPt = PointForXValue(local.X, local.Y);
						if (firstFigure)
						{
							ctx.BeginFigure(curveBottomPt, true, true);
							firstFigure = false;
							firstCurvePoint = curveBottomPt;
						}
						else
						{
							ctx.LineTo(curveBottomPt, true, true);
						}
					}
				}
				// Trace down to the bottom, and don't draw the bottom edge.
				if (!firstFigure)
				{
					// The outline drops to the frame bottom and the bottom edge is left unstroked
					// (isStroked false). Only the top curve and the right side are outlined.
					curveBottomPt.Y = GraphBounds.Bottom; // bottom
					ctx.LineTo(
						curveBottomPt,
						true,
						true);
					firstCurvePoint.Y = GraphBounds.Bottom; // bottom
					ctx.LineTo(
						firstCurvePoint,
						false,
						true);
				}
			}
			var pen = new Pen(new SolidColorBrush(color),
				plot.LineWidth)
			{
				DashStyle = FromCMLineStyle(plot.LineStyle),
				EndLineCap = PenLineCap.Round
			};
			context.DrawGeometry(null, pen, stGeometry);

			// Draw labels:
			DrawLabels(context, plot.Labels, GraphBounds);
		}

		/// <summary>
		/// Draw a histogram
		/// </summary>
		private void DrawHistogram(DrawingContext context)
		{
			context.DrawRectangle(Brushes.White, null, GraphBounds);
			DrawXAxisLabel(context);
			DrawYAxisLabel(context);
			DrawGridlines(context);

			// redraw the plot region rectangle because the gridlines overwrite it
			context.DrawRectangle(null, TickPen, GraphBounds);
			// Clip rectangle
			context.PushClip(new RectangleGeometry(GraphBounds));
			foreach (var plot in VisiblePlots)
			{
				DrawHistogramForPlot(context, plot);
			}
			// Next to remove clipping:
			context.Pop();

			DrawCursor(context);
		}
		
		/// <summary>
		/// Draw histogram for specified plot
		/// </summary>
		protected virtual void DrawHistogramForPlot(DrawingContext context, CMPlot plot)
		{
			var plotColor = plot.Color;
			var fillColor = new CMColor(plotColor.Red, plotColor.Green, plotColor.Blue, plot.Opacity);

			var pen = new Pen(new SolidColorBrush(FromCMColor(plot.Color)),
				1);
			pen.DashStyle = FromCMLineStyle(plot.LineStyle);
			pen.EndLineCap = PenLineCap.Round;
			var points = plot.Points;
			var pointsCount = points.Count;
			var first = new Point(0, 0);
			var last = new Point(0, 0);
			bool firstPoint = true;
			var stGeometry = new StreamGeometry();
			using (StreamGeometryContext ctx = stGeometry.Open())
			{
				// The lower limit is pulled back one interval so that a bin starting left of the
				// view, but reaching into it, is still drawn.
				double xmin = XMinPlot - HistogramInterval;
				double xmax = XMaxPlot;
				// Top half
				for (var i = 0; i < pointsCount; i++)
				{
					var point = points[i];
					// Draw only within plot range
					if (point.X > xmin && point.X < xmax)
					{
						last = PointForXValue(point.X, point.Y);
						if (firstPoint)
						{
							ctx.BeginFigure(last, true, true);
							first = last;
							firstPoint = false;
						}
						else
						{
							ctx.LineTo(last, true, true);
						}
						// Each histogram point is a flat step from x to x + HistogramInterval. The
						// left edge of the next step joins it with a vertical line.
						last = PointForXValue(point.X + HistogramInterval, point.Y);
						ctx.LineTo(last, true, true);
					}
				}
				if (!firstPoint)
				{
					// Bottom half: run to x-axis
					last.Y = GraphBounds.Bottom; // bottom
					ctx.LineTo(last , true, true);
					first.Y = GraphBounds.Bottom; // bottom
					ctx.LineTo(first, false, true);
				}
			}
			if (plot.FillFromZero)
			{
				context.DrawGeometry(
					new SolidColorBrush(FromCMColor(fillColor)),
					pen,
					stGeometry);
			}
			else
			{
				context.DrawGeometry(
					null,
					pen,
					stGeometry);
			}
			// Draw labels:
			DrawLabels(context, plot.Labels, GraphBounds);
		}

		/// <summary>
		/// Draw a stacked histogram
		/// </summary>
		private void DrawStackedHistogram(DrawingContext context)
		{
			context.DrawRectangle(Brushes.White, null, GraphBounds);
			DrawXAxisLabel(context);
			DrawYAxisLabel(context);
			DrawGridlines(context);
			// overwrite gridlines
			context.DrawRectangle(null, TickPen, GraphBounds);

			// Draw the individual curves. We clip to the graph bounds.
			if (Plots.Count > 0)
			{
				context.PushClip(new RectangleGeometry(GraphBounds));
				CreateHistogramBase();
				foreach (var plot in VisiblePlots)
				{
					DrawStackedHistogramFillForPlot(context, plot);
					IncreaseHistogramBaseWithPlot(plot);
				}
				// This works the same way as the stacked area: subtract first in reverse order, so
				// base + data gives each plot's top while stroking.
				foreach (var plot in VisiblePlots.Reverse())
				{
					ReduceHistogramBaseWithPlot(plot);
					DrawStackedHistogramStrokeForPlot(context, plot);
				}
				context.Pop();
			}

			// Draw the cursor
			DrawCursor(context);
		}

		/// <summary>
		/// Draw stacked histogram fill for the specified plot
		/// </summary>
		private void DrawStackedHistogramFillForPlot(DrawingContext context, CMPlot plot)
		{
			if (!plot.FillFromZero)
				return;

			// Copy color and set opacity
			var fillColor = plot.Color.Clone();
			fillColor.Alpha = plot.Opacity;

			// Now the data:
			var points = plot.Points;
			var pointsCount = points.Count;
			var baseCount = HistogramBase.Count;
			bool firstPoint = true;
			Point pt1, pt2, last;
			last = default(Point);
			var stGeometry = new StreamGeometry();
			using (var ctx = stGeometry.Open())
			{
				int imin = 0;
				int imax = baseCount;
				double xmin = XMinPlot - HistogramInterval;
				double xmax = XMaxPlot;
				for (var i = imin; i < imax; i++)
				{
					var base_data = HistogramBase[i];
					Point local;
					if (i < pointsCount)
					{
						var data = points[i];
						local = new Point(
							base_data.X,
							base_data.Y + data.Y);
					}
					else
					{
						local = base_data;
					}
					// Draw only within plot range
					if (local.X < xmax && local.X > xmin)
					{
						pt1 = PointForXValue(local.X, local.Y);
						if (firstPoint)
						{
							ctx.BeginFigure(pt1, true, true);
							last = pt1;
							firstPoint = false;
						}
						else
						{
							ctx.LineTo(pt1, true, true);
						}
						pt1 = PointForXValue(local.X + HistogramInterval, local.Y);
						ctx.LineTo(pt1, true, true);
					}
				}
				if (firstPoint)
				{
					return;
				}
				// Retrace the base
				for (var j = baseCount - 1; j >= 0; j--)
				{
					var base_data = HistogramBase[j];
					// Draw only within plot range
					if (base_data.X < xmax && base_data.X > xmin)
					{
						pt1 = PointForXValue(base_data.X, base_data.Y);
						// The base is retraced right to left, so each step adds its right end
						// before its left end. This mirrors the top edge.
						pt2 = PointForXValue(base_data.X + HistogramInterval, base_data.Y);
						ctx.LineTo(pt2, true, true);
						ctx.LineTo(pt1, true, true);
					}
				}
				ctx.LineTo(last, false, true);
			}

			// Draw
			context.DrawGeometry(new SolidColorBrush(FromCMColor(fillColor)),
				null, stGeometry);
		}

		private void DrawStackedHistogramStrokeForPlot(DrawingContext context, CMPlot plot)
		{
			// Add black shading to boost contrast between plots.
			var color = plot.Color.ToColor().MixColors(Colors.Black, 0.15);

			// Draw stroke.
			var points = plot.Points;
			var pointsCount = points.Count;
			var baseCount = HistogramBase.Count;
			bool first = true;
			Point pt1, pt2, last, first_pt;
			last = default(Point);
			first_pt = default(Point);
			var stGeometry = new StreamGeometry();
			using (var ctx = stGeometry.Open())
			{
				var xmin = XMinPlot - HistogramInterval;
				var xmax = XMaxPlot;
				for (var i = 0; i < baseCount; i++)
				{
					var base_data = HistogramBase[i];
					Point local;
					if (i < pointsCount)
					{
						var data = points[i];
						local = new Point(
							base_data.X,
							base_data.Y + data.Y);
					}
					else
					{
						local = base_data;
					}
					// Draw only within plot range
					if (local.X < xmax && local.X > xmin)
					{
						pt1 = PointForXValue(local.X, local.Y);
						if (first)
						{
							ctx.BeginFigure(pt1, true, true);
							first = false;
							first_pt = pt1;
						}
						else
						{
							ctx.LineTo(pt1, true, true);
						}
						pt2 = PointForXValue(local.X + HistogramInterval, local.Y);
						ctx.LineTo(pt2, true, true);
						last = pt2;
					}
				}
				// Trace down to the bottom, and don't draw the bottom edge.
				if (!first)
				{
					last.Y = GraphBounds.Bottom;
					ctx.LineTo(last, true, true);
					first_pt.Y = GraphBounds.Bottom;
					ctx.LineTo(first_pt, false, true);
				}
			}
			var pen = new Pen(new SolidColorBrush(color),
				plot.LineWidth)
			{
				DashStyle = FromCMLineStyle(plot.LineStyle),
				EndLineCap = PenLineCap.Round
			};
			context.DrawGeometry(null, pen, stGeometry);

			// Draw labels:
			DrawLabels(context, plot.Labels, GraphBounds);
		}

		/// <summary>
		/// Add the plot's values to the histogram base.
		/// </summary>
		private void IncreaseHistogramBaseWithPlot(CMPlot plot)
		{
			if (plot.Points.Count == 0)
			{
				return;
			}
			var points = plot.Points;
			int pointsCount = points.Count;
			var bases = new List<Point>();
			int i = 0;
			// The new base keeps the base's length. Points beyond the plot's own count are copied
			// unchanged, so plots shorter than the base only raise their own prefix.
			foreach (var base_data in HistogramBase)
			{
				Point local = base_data;
				if (i < pointsCount)
				{
					var data = points[i];
					local.Y += data.Y;
				}
				bases.Add(local);
				++i;
			}
			HistogramBase = bases;
		}
		
		/// <summary>
		/// Starts the stacking base at zero height, at the x values of the visible plot with the
		/// most points, so every plot's points have a base point under them.
		/// </summary>
		private void CreateHistogramBase()
		{
			HistogramBase = new List<Point>();
			CMPlot longest = VisiblePlots.OrderByDescending(p => p.Points.Count).FirstOrDefault();
			if (longest != null)
			{
				foreach (Point point in longest.Points)
					HistogramBase.Add(new Point(point.X, 0));
			}
		}

		/// <summary>
		/// Subtract the plot's values from the histogram base.
		/// </summary>
		private void ReduceHistogramBaseWithPlot(CMPlot plot)
		{
			if (plot.Points.Count == 0)
			{
				return;
			}
			var points = plot.Points;
			int pointsCount = points.Count;
			var bases = new List<Point>();
			int i = 0;
			// This is the exact inverse of IncreaseHistogramBaseWithPlot. It relies on the same
			// plot giving the same points between the two calls.
			foreach (var base_data in HistogramBase)
			{
				Point local = base_data;
				if (i < pointsCount)
				{
					var data = points[i];
					local.Y -= data.Y;
				}
				bases.Add(local);
				++i;
			}
			HistogramBase = bases;
		}

		#region Plot annotations: axes, grids
		/// <summary>
		/// Draw the XAxis Label
		/// </summary>
		private void DrawXAxisLabel(DrawingContext context)
		{
			if (!ShowXAxisLabels)
				return;
			
			string label = XAxisLabel;
			if (!string.IsNullOrEmpty(XAxisUnits))
			{
				label = string.Format(CultureInfo.InvariantCulture, "{0} [{1}]",
					XAxisLabel, XAxisUnits);
			}
			var size = Font.MeasureString(label);
			Point point = new Point(
				GraphBounds.Left + 0.5 * GraphBounds.Size.Width - 0.5 * size.Width,
				this.ActualHeight - 7 - size.Height);
			context.DrawText(new FormattedText(label,
				CultureInfo.InvariantCulture,
				FlowDirection.LeftToRight,
				Font.Typeface,
				Font.Size,
				new SolidColorBrush(Font.Color),
				VisualTreeHelper.GetDpi(this).PixelsPerDip),
				point);
		}

		/// <summary>
		/// Draw the YAxis Label
		/// </summary>
		private void DrawYAxisLabel(DrawingContext context)
		{
			if (!ShowYAxisLabels)
				return;
			
			var secondLineSize = new Size(0, 0);
			// Plot-specific Y axis scaling
			var smallerFont = new CMFont(Font.Typeface.FontFamily.FamilyNames
				.First()
				.Value);
			smallerFont.Size = Font.Size;
			string mainLabel;
			string subLabel = string.Empty;
			if (logarithmicYAxis)
			{
				mainLabel = string.Format(CultureInfo.InvariantCulture,
					"Log({0})", YAxisLabel);
			}
			else
			{
				mainLabel = YAxisLabel;
				// The decade of the y range picks the axis multiplier. A range of 0.05 gives an
				// order of -2. Ranges from 1 up to just under 100 (order 0 or 1) get no "× 10".
				int order = (int)Math.Floor(Math.Log10(Math.Abs(YMax - YMin)));
				if (order < 0 || order > 1)
				{
					mainLabel += " × 10";
					// Only orders below -1 or above 0 get an exponent string. An order of -1 gets
					// the "× 10" suffix without one.
					if (order < -1)
					{
						subLabel = string.Format(CultureInfo.InvariantCulture,
							"{0}", -order);
					}
					else if (order > 0)
					{
						subLabel = string.Format(CultureInfo.InvariantCulture,
							"–{0}", order);
					}
				}
			}
			var firstLineSize = Font.MeasureString(mainLabel);
			if (!string.IsNullOrEmpty(subLabel))
			{
				smallerFont.Size *= 0.75;
				secondLineSize = smallerFont.MeasureString(subLabel);
			}
			context.PushTransform(new RotateTransform(270d, 0, 0));
			// Draw the left y-axis label
			var positionCG = GraphBounds.Top + 0.5 * GraphBounds.Size.Height + 
				0.5 * (firstLineSize.Width + secondLineSize.Width);
			var testSizeForYAxisPositionCG = Font.MeasureString("0.0");
			var heightCG = 0.25 * (GraphBounds.Left - testSizeForYAxisPositionCG.Width 
				- 6d - firstLineSize.Height);
			context.DrawText(new FormattedText(
				mainLabel,
				CultureInfo.InvariantCulture,
				FlowDirection.LeftToRight,
				Font.Typeface,
				Font.Size,
				new SolidColorBrush(Font.Color),
				VisualTreeHelper.GetDpi(this).PixelsPerDip),
				new Point(-positionCG, heightCG));
			if (!string.IsNullOrEmpty(subLabel))
			{
				positionCG -= firstLineSize.Width;
				heightCG -= 0.5 * smallerFont.Size;
				context.DrawText(new FormattedText(
					subLabel,
					CultureInfo.InvariantCulture,
					FlowDirection.LeftToRight,
					smallerFont.Typeface,
					smallerFont.Size,
					new SolidColorBrush(smallerFont.Color),
					VisualTreeHelper.GetDpi(this).PixelsPerDip),
					new Point(-positionCG, heightCG));
			}
			context.Pop();
		}

		/// <summary>
		/// Draw horizontal and vertical gridlines
		/// </summary>
		private void DrawGridlines(DrawingContext context)
		{
			var refsize = Font.MeasureString("0.0");
			double xInt = AxisUtilities
				.AxisInterval(XMaxPlot - XMinPlot, XScalePlot);
			double subdx = AxisUtilities.SubDivide(xInt, XScalePlot,
				kMinPixelsPerDivision * 10);
			double marginXDeltaForGraph = AxisUtilities
				.SubDivide(subdx, XScalePlot, 5);
			// The upper limit is extended by 1% of the range, so a tick falling exactly on
			// XMaxPlot survives floating point drift in the loop.
			double xmax = XMaxPlot + 0.01 * (XMaxPlot - XMinPlot);
			double marginX = 2d * refsize.Width;
			if (ShowXAxisLabels)
			{
				// The finer subdivision is used for labelled ticks only when its pixel width is
				// more than two "0.0" widths. Otherwise the coarser major interval is used, so
				// labels do not overlap.
				if (subdx * Math.Abs(XScalePlot) > marginX)
				{
					if (subdx > 0)
					{
						// The first tick is the first multiple of the step at or above the left
						// limit. With a minimum of 3.2 and a step of 0.5, it is 3.5.
						double start = Math.Ceiling(XMinPlot / subdx) * subdx;
						for (var pt = start; pt < xmax; pt += subdx)
						{
							DrawXAxisTickmark(context, pt, subdx);
						}
					}
				}
				else
				{
					if (xInt > 0)
					{
						double start = Math.Ceiling(XMinPlot / xInt) * xInt;
						for (var pt = start; pt < xmax; pt += xInt)
						{
							DrawXAxisTickmark(context, pt, xInt);
						}
					}
				}
			}
			if (ShowGrid)
			{
				var xstart = XMaxPlot;
				var xendp = XMinPlot;
				// Each grid level is drawn only when its step is positive. A zero step would never
				// advance the loop.
				if (marginXDeltaForGraph > 0)
				{
					var xIntervalStart = Math.Ceiling(xendp / marginXDeltaForGraph) *
						marginXDeltaForGraph;
					for (var i = xIntervalStart; i < xstart; i += marginXDeltaForGraph)
					{
						var x = GraphBounds.Left + XScale * (i - XMin);
						var y = GraphBounds.Top;
						context.DrawLine(MicroGridPen, new Point(x, y), new Point(x,
							y + GraphBounds.Height));
					}
				}
				if (subdx > 0)
				{
					var xIntervalStart = Math.Ceiling(xendp / subdx) * subdx;
					for (var i = xIntervalStart; i < xstart; i += subdx)
					{
						var x = GraphBounds.Left + XScale * (i - XMin);
						var y = GraphBounds.Top;
						context.DrawLine(MinorGridPen, new Point(x, y), new Point(x,
							y + GraphBounds.Height));
					}
				}
				if (xInt > 0)
				{
					var xIntervalStart = Math.Ceiling(xendp / xInt) * xInt;
					for (var i = xIntervalStart; i < xstart; i += xInt)
					{
						var x = GraphBounds.Left + XScale * (i - XMin);
						var y = GraphBounds.Top;
						context.DrawLine(MajorGridPen, new Point(x, y), new Point(x,
							y + GraphBounds.Height));
					}
				}
			}

			// Y-Scale doesn't account for a log plot
			var yMax = YMax;
			var yMin = YMin;
			if (logarithmicYAxis)
			{
				// The grid and tick code below works in log units, so YMax and YMin are replaced
				// with their log10(1 + v) values here. With YMax = 99 and YMin = 0 they become 2
				// and 0. They must be restored before the zero lines and the cursor use them.
				YMax = Math.Log10(1.0 + YMax);
				YMin = Math.Log10(1.0 + YMin);
			}
			double yInt = AxisUtilities.AxisInterval(YMax - YMin, YScale);
			double subdy = AxisUtilities.SubDivide(yInt, YScale,
				kMinPixelsPerDivision * 10);
			double marginYDeltaForGraph = AxisUtilities.SubDivide(subdy,
				YScale, 5);
			double ymax = YMax + 0.01 * (YMax - YMin);
			double marginY = kDiffractionPlotTimeSafetyFactor * refsize.Height;
			if (ShowYAxisLabels)
			{
				// Fine y ticks also require a step of at least 0.1 in data units. Smaller steps
				// fall back to the major interval.
				if (subdy * YScale > marginY && subdy >= 0.1)
				{
					double start = Math.Ceiling(YMin / subdy) * subdy;
					for (var pt = start; pt < ymax; pt += subdy)
					{
						DrawYAxisTickmark(context, pt, subdy);
					}
				}
				else
				{
					if (yInt > 0)
					{
						double start = Math.Ceiling(YMin / yInt) * yInt;
						for (var pt = start; pt < ymax; pt += yInt)
						{
							DrawYAxisTickmark(context, pt, yInt);
						}
					}
				}
			}
			if (ShowGrid)
			{
				var ymin = YMin;
				if (marginYDeltaForGraph > 0)
				{
					var yIntervalStart = Math.Ceiling(ymin / marginYDeltaForGraph) *
						marginYDeltaForGraph;
					for (var i = yIntervalStart; i < YMax; i += marginYDeltaForGraph)
					{
						var x = GraphBounds.Left;
						var y = GraphBounds.Bottom - (i - YMin) * YScale;
						context.DrawLine(MicroGridPen,
							new Point(x, y),
							new Point(x + GraphBounds.Width, y));
					}
				}
				if (subdy > 0)
				{
					var yIntervalStart = Math.Ceiling(ymin / subdy) * subdy;
					for (var i = yIntervalStart; i < YMax; i += subdy)
					{
						var x = GraphBounds.Left;
						var y = GraphBounds.Bottom - (i - YMin) * YScale;
						context.DrawLine(MinorGridPen,
							new Point(x, y),
							new Point(x + GraphBounds.Width, y));
					}
				}
				if (yInt > 0)
				{
					var yIntervalStart = Math.Ceiling(ymin / yInt) * yInt;
					for (var i = yIntervalStart; i < YMax; i += yInt)
					{
						var x = GraphBounds.Left;
						var y = GraphBounds.Bottom - (i - YMin) * YScale;
						context.DrawLine(MajorGridPen,
							new Point(x, y),
							new Point(x + GraphBounds.Width, y));
					}
				}
			}

			// Restore the data (must set to proper scale for cursor annotation)
			if (logarithmicYAxis)
			{
				// This puts back the linear limits saved above. Anything drawn after this line
				// works in data units again.
				YMin = yMin;
				YMax = yMax;
			}
			// The zero lines
			if (ShowZeroLines)
			{
				// Zero lines appear only when zero lies strictly inside the range. A limit equal
				// to zero draws nothing, because the frame already marks it.
				if (XMin < 0 && XMax > 0)
				{
					context.DrawLine(TickPen,
						new Point(GraphBounds.Left + XScale * (0 - XMin),
						GraphBounds.Top),
						new Point(GraphBounds.Left + XScale * (0 - XMin),
						GraphBounds.Top + GraphBounds.Height));
				}
				if (YMin < 0 && YMax > 0)
				{
					context.DrawLine(TickPen,
						new Point(GraphBounds.Left,
						GraphBounds.Bottom - YScale * (0 - YMin)),
						new Point(GraphBounds.Left + GraphBounds.Width,
						GraphBounds.Bottom - YScale * (0 - YMin)));
				}
			}
		}
		
		/// <summary>
		/// Draw XAxis tickmark at specified x-value.
		/// </summary>
		private void DrawXAxisTickmark(DrawingContext context, double x, double deltaX)
		{
			if (x > XMaxPlot || x < XMinPlot)
			{
				return;
			}

			string label = "";
			var tick1 = new Point(GraphBounds.Left + XScale * (x - XMin),
				GraphBounds.Bottom);
			var tick2 = new Point(GraphBounds.Left + XScale * (x - XMin),
				GraphBounds.Bottom + kAxisStandoff);
			context.DrawLine(TickPen, tick1, tick2);
			// The decimals follow the tick spacing's decade. A spacing of 0.05 gives an order of
			// -2 and the format "F2". Spacings of 1 or more show whole numbers.
			int order = (int)Math.Floor(Math.Log10(deltaX));
			if (order >= 0)
			{
				label = string.Format(CultureInfo.InvariantCulture,
						"{0:F0}",
						x);
			}
			else
			{
				string form = "{0:" + string.Format("F{0}", -order) + "}";
				label = string.Format(CultureInfo.InvariantCulture,
						form,
						x);
			}
			var size = Font.MeasureString(label);
			context.DrawText(new FormattedText(
				label,
				CultureInfo.InvariantCulture,
				FlowDirection.LeftToRight,
				Font.Typeface,
				Font.Size,
				new SolidColorBrush(Font.Color),
				VisualTreeHelper.GetDpi(this).PixelsPerDip),
				new Point(tick1.X - size.Width *0.5, tick2.Y));
		}	

		/// <summary>
		/// Draw YAxis tickmark at y-value.
		/// </summary>
		private void DrawYAxisTickmark(DrawingContext context, double y, double deltaY)
		{
			if (y > YMax || y < YMin)
			{
				return;
			}
			var tick1 = new Point(GraphBounds.Left,
				GraphBounds.Bottom - (y - YMin) * YScale);
			var tick2 = new Point(tick1.X - kAxisStandoff,
				tick1.Y);
			context.DrawLine(TickPen, tick1, tick2);
			string label = "";
			// This uses the same decade test as the axis label. Tick values are divided by
			// 10^order so they match the "× 10" label. For a range of 5000 the order is 3, and a
			// tick at 2000 shows as 2.
			int order = (int)Math.Floor(Math.Log10(YMax - YMin));
			if (order > 1 || order < 0)
			{
				double denominator = Math.Pow(10.0, order);
				y /= denominator;
				deltaY /= denominator;
			}
			// The decimals follow the scaled tick spacing: 0 when it is at least 1, 1 when it is
			// at least 0.1, and otherwise 2.
			if (deltaY >= 1.0)
			{
				label = string.Format(CultureInfo.InvariantCulture,
						"{0:F0}",
						y);

			}
			else if (deltaY >= 0.1)
			{
				label = string.Format(CultureInfo.InvariantCulture,
						"{0:F1}",
						y);
			}
			else
			{
				label = string.Format(CultureInfo.InvariantCulture,
						"{0:F2}",
						y);
			}
			var size = Font.MeasureString(label);
			context.DrawText(new FormattedText(
				label,
				CultureInfo.InvariantCulture,
				FlowDirection.LeftToRight,
				Font.Typeface,
				Font.Size,
				new SolidColorBrush(Font.Color),
				VisualTreeHelper.GetDpi(this).PixelsPerDip),
				new Point(tick2.X - size.Width, tick2.Y - 0.5 * size.Height));
		}
		#region Cursor
		/// <summary>
		/// Draw cursor
		/// </summary>
		private void DrawCursor(DrawingContext context)
		{
			if (!ShowCursor)
				return;
			// The cursor is clamped to the plot range and written back to the view. A cursor
			// dragged off the edge stays at the edge afterward.
			if (XCursor < XMinPlot)
			{
				XCursor = XMinPlot;
			}
			else if (XCursor > XMaxPlot)
			{
				XCursor = XMaxPlot;
			}
			var px = PointForXValue(XCursor);
			var px1 = px.X;
			var px2 = GraphBounds.Top;
			context.DrawLine(CursorPen, new Point(px1, px2),
				new Point(px1, px2 + GraphBounds.Height));
			double stackedValue = 0, yValue = 0;
			foreach (var plot in VisiblePlots)
			{
				// The cursor's x is converted back to data units from its pixel position, so every
				// plot is sampled at the same x.
				double xValue = (px.X - GraphBounds.Left) / XScale + XMin;
				switch (PlotType)
				{
					case CMPlotType.kPlotTypeHistogram:
					case CMPlotType.kPlotTypeStackedHistogram:
						var pt = plot.Points.FirstOrDefault();
						// The bin index is the distance from the first point's x divided by the
						// bin width. With a first x of 1, an interval of 0.5 and a cursor at 2.75,
						// the index is 3. Bins are assumed to be evenly spaced from the first
						// point.
						int indx = (int)((xValue - pt.X) / HistogramInterval);
						// When the cursor is before the first bin or after the last one, this plot
						// gets no readout. It also adds nothing to the stacked sum.
						if (indx < 0 || indx >= plot.Points.Count)
						{
							continue;
						}
						var pts = plot.Points[indx];
						if (PlotType == CMPlotType.kPlotTypeStackedHistogram)
						{
							// For stacked histograms the readout is the running total of the plots
							// so far, so the bob sits on that plot's top edge.
							stackedValue += pts.Y;
							yValue = stackedValue;
						}
						else
						{
							yValue = pts.Y;
						}
						break;
					case CMPlotType.kPlotTypeStackedArea:
						stackedValue += plot.YValueAtX(xValue);
						yValue = stackedValue;
						break;
					default:
						yValue = plot.YValueAtX(xValue);
						break;
				}

				// Values above YMax get no bob or y readout. Values below YMin are still drawn.
				if (yValue <= YMax)
				{
					// Draw the y value to the left of the graph along with a
					// horizontal cursor line.
					if (ShowYCursor)
					{
						string yString = string.Empty;
						// Magnitudes strictly between 0.01 and 1000 use fixed notation with three
						// decimals. Larger or smaller nonzero values use exponent form. Exactly
						// zero gives no y text and no horizontal line.
						if (Math.Abs(yValue) > 0.01 && Math.Abs(yValue) < 1000)
						{
							yString = string.Format(CultureInfo.InvariantCulture,
								"{0:F3}",
								yValue);
						}
						else if (yValue != 0)
						{
							yString = string.Format(CultureInfo.InvariantCulture,
								"{0:E3}",
								yValue);
						}
						if (!string.IsNullOrWhiteSpace(yString))
						{
							var px0 = ConvertPointToViewCoordinates(new Point(px1, yValue));
							px0.X = GraphBounds.Left;
							DrawCursorTextLeftOfPoint(context, yString, px0);
							var px3 = ConvertPointToViewCoordinates(new Point(px1, yValue));
							context.DrawLine(HorizontalCursorPen,
								new Point(GraphBounds.Left, px3.Y),
								new Point(GraphBounds.Left + GraphBounds.Width, px3.Y));
						}
					}
					DrawCursorBobAtPoint(context, new Point(xValue, yValue), plot.Color);
				}
			}

			// Draw the x-value below the cursor
			string xValueString = string.Format(CultureInfo.InvariantCulture,
				"{0:F3}",
				XCursor);
			if (!string.IsNullOrEmpty(XAxisUnits))
			{
				xValueString += string.Format(" {0}", XAxisUnits);
			}
			var pt1 = new Point(px.X, GraphBounds.Bottom);
			DrawCursorTextBelowPoint(context, xValueString, pt1);
		} // draw cursor

		/// <summary>
		/// Draw node like the bob of a plumb-line.
		/// </summary>
		private void DrawCursorBobAtPoint(DrawingContext context, Point px, CMColor color)
		{
			// Draw node:
			var cg_px_testpoint = ConvertPointToViewCoordinates(px);
			context.DrawEllipse(
				Brushes.White,
				new Pen(Brushes.Black, 1), 
				cg_px_testpoint,
				kBackgroundNodeRadiusPoints - 2,
				kBackgroundNodeRadiusPoints - 2);
			context.DrawEllipse(
				new SolidColorBrush(FromCMColor(color)),
				null,
				cg_px_testpoint,
				1.5,
				1.5);
		}

		/// <summary>
		/// Draw a marker at the specified point: pt is the test point (i.e., it is already computed)
		/// </summary>
		private void DrawMarkerAtPoint(DrawingContext context,
			Point pt, CMMarkerStyle style,
			double size,
			CMColor color)
		{
			if (style == CMMarkerStyle.kMarkerStyleNone)
			{
				return;
			}
			Brush brush = new SolidColorBrush(FromCMColor(color));
			brush.Freeze();
			var pen = new Pen(brush, 1);
			pen.LineJoin = PenLineJoin.Miter;
			pen.Freeze();
			switch (style)
			{
				case CMMarkerStyle.kMarkerStylePlus:
					var path1 = new Point(pt.X - size, pt.Y);
					var path2 = new Point(pt.X + size, pt.Y);
					context.DrawLine(pen, path1, path2);
					path1 = new Point(pt.X, pt.Y - size);
					path2 = new Point(pt.X, pt.Y + size);
					context.DrawLine(pen, path1, path2);
					break;
				case CMMarkerStyle.kMarkerStyleX:
					// The factor 0.70710678 is 1/√2, so the X arms have length size along the
					// diagonal.
					var offset = size * 0.70710678;
					path1 = new Point(pt.X - offset, pt.Y - offset);
					path2 = new Point(pt.X + offset, pt.Y + offset);
					context.DrawLine(pen, path1, path2);
					path1 = new Point(pt.X - offset, pt.Y + offset);
					path2 = new Point(pt.X + offset, pt.Y - offset);
					context.DrawLine(pen, path1, path2);
					break;
				case CMMarkerStyle.kMarkerStyleDeltaOutline:
				case CMMarkerStyle.kMarkerStyleDeltaSolid:
					var deltaGeometry = new StreamGeometry();
					using (StreamGeometryContext ctx = deltaGeometry.Open())
					{
						var point = new Point(pt.X, (pt.Y - size));
						ctx.BeginFigure(point, true, true);
						// 2nd point
						point = new Point(
							pt.X - (size * 0.8660254),
							pt.Y + (size * 0.5));
						ctx.LineTo(point, true, true);
						// 3rd point
						point = new Point(
							pt.X + (size * 0.8660254),
							pt.Y + (size * 0.5));
						ctx.LineTo(point, true, true);
					}
					if (style == CMMarkerStyle.kMarkerStyleDeltaOutline)
					{
						context.DrawGeometry(Brushes.White, pen, deltaGeometry);
					}
					else
					{
						context.DrawGeometry(brush, pen, deltaGeometry);
					}
					break;
				case CMMarkerStyle.kMarkerStyleNablaOutline:
				case CMMarkerStyle.kMarkerStyleNablaSolid:
					var nablaGeometry = new StreamGeometry();
					using (StreamGeometryContext ctx = nablaGeometry.Open())
					{
						var point = new Point(pt.X, (pt.Y + size));
						ctx.BeginFigure(point, true, true);
						// 2nd point
						point = new Point(
							pt.X - (size * 0.8660254),
							pt.Y - (size * 0.5));
						ctx.LineTo(point, true, true);
						// 3rd point
						point = new Point(
							pt.X + (size * 0.8660254),
							pt.Y - (size * 0.5));
						ctx.LineTo(point, true, true);
					}
					if (style == CMMarkerStyle.kMarkerStyleNablaOutline)
					{
						context.DrawGeometry(Brushes.White, pen, nablaGeometry);
					}
					else
					{
						context.DrawGeometry(brush, pen, nablaGeometry);
					}
					break;
				case CMMarkerStyle.kMarkerStyleDiamondOutline:
				case CMMarkerStyle.kMarkerStyleDiamondSolid:
					var diamondGeometry = new StreamGeometry();
					using (StreamGeometryContext ctx = diamondGeometry.Open())
					{
						// top
						var point = new Point(pt.X, (pt.Y - size));
						ctx.BeginFigure(point, true, true);
						// left
						point = new Point(
							pt.X - size,
							pt.Y);
						ctx.LineTo(point, true, true);
						// bottom
						point = new Point(
							pt.X,
							pt.Y + size);
						ctx.LineTo(point, true, true);
						// right
						point = new Point(
							pt.X + size,
							pt.Y);
						ctx.LineTo(point, true, true);
					}
					if (style == CMMarkerStyle.kMarkerStyleDiamondOutline)
					{
						context.DrawGeometry(Brushes.White, pen, diamondGeometry);
					}
					else
					{
						context.DrawGeometry(brush, pen, diamondGeometry);
					}
					break;
				case CMMarkerStyle.kMarkerStyleSquareOutline:
				case CMMarkerStyle.kMarkerStyleSquareSolid:
					offset = size * 0.70710678;
					// The square is built from two opposite corners, offset by size / √2 on each
					// axis. This gives it the same extent as the X marker.
					var rect = new Rect(new Point(pt.X - offset, pt.Y - -offset), new Point(pt.X + offset, pt.Y - offset));
					if (style == CMMarkerStyle.kMarkerStyleSquareOutline)
					{
						context.DrawRectangle(Brushes.White, pen, rect);
					}
					else
					{
						context.DrawRectangle(brush, pen, rect);
					}
					break;
				case CMMarkerStyle.kMarkerStyleCircleOutline:
				case CMMarkerStyle.kMarkerStyleCircleSolid:
					var radius = size * 0.70710678;
					if (style == CMMarkerStyle.kMarkerStyleCircleOutline)
					{
						context.DrawEllipse(
							Brushes.White,
							pen,
							pt,
							radius,
							radius);
					}
					else
					{
						context.DrawEllipse(
							brush,
							pen,
							pt,
							radius,
							radius);
					}
					break;

				default:
					break;
			}
		}
		#endregion cursor

		#region Legend
		/// <summary>
		/// Draws legend in the upper right corner of the graph.
		/// </summary>
		private void DrawGraphLegend(DrawingContext context)
		{
			if (!ShowLegend)
				return;
			if (Plots.Count == 0)
				return;

			// Initialize the legend sizes: Get the legend text height
			var size = Font.MeasureString("ZZZ");
			double textHeight = size.Height;
			double lineHeight = 1.75 * textHeight;
			double excessHeight = 0.5 * (lineHeight - textHeight);
			// What label is longest?
			double maxLabelWidth = 0;
			
			double totalHeight = 2 * excessHeight;
			int count = 0;
			// The legend stops adding entries once the next one would pass the graph height less
			// the top inset. count then limits the drawing loop to the same entries.
			int graphHeight = (int)GraphBounds.Size.Height;
			int graphWidth = (int)GraphBounds.Size.Width;
			foreach (var plot in VisiblePlots)
			{
				var plotSize = Font.MeasureString(plot.Title);
				// Don't render to the point that it extends outside the graph bounds.
				if ((kCursorHotWidth + totalHeight + plotSize.Height) > 
					graphHeight)
				{
					break;
				}
				totalHeight += lineHeight;
				if (plotSize.Width > maxLabelWidth)
				{
					maxLabelWidth = plotSize.Width;
				}
				count++;
			}
			if (count == 0)
			{
				return;
			}

			// Include space for the line and markup
			maxLabelWidth += 50;
			// The lengend is below the cursor hot region on the right side.
			var legendRect = new Rect(
				GraphBounds.Left + graphWidth - maxLabelWidth - kCursorHotWidth,
				GraphBounds.Top + kCursorHotWidth,
				maxLabelWidth,
				totalHeight);
			// The legend should not draw beyond the left side of the 
			// graph frame.
			if (legendRect.Left < GraphBounds.Left)
			{
				// If the widest title does not fit inside the frame, the legend is skipped
				// entirely rather than clipped.
				return;
			}
			if (legendRect.Top < GraphBounds.Top)
			{
				return;
			}
			
			// Draw the fill
			context.DrawRoundedRectangle(
				new SolidColorBrush(LegendFillColor.ToColor()),
				MajorGridPen,
				legendRect,
				8,
				8);
			// Draw the text and lines:
			Point pt = default(Point);
			Rect plotRect = new Rect(legendRect.Left + 1, 
				legendRect.Top + excessHeight + lineHeight - textHeight, 
				legendRect.Width - 2, 
				lineHeight);
			// The text starts after a 6-unit margin, the 32-unit swatch and another 6-unit margin.
			pt.X = legendRect.Left + 6 + 32 + 6;
			pt.Y = legendRect.Top + excessHeight + 0.5 * lineHeight - 0.5 * textHeight - 1;
			int index = 1;
			foreach(var plot in VisiblePlots)
			{
				// index runs from 1, so once it passes count the remaining plots are ones the
				// sizing loop did not fit.
				if (index++ > count)
				{
					return;
				}
				// Draw the legend entry:
				string plotTitle = plot.Title;
				if (plot.FillFromZero)
				{
					var rect = new Rect(
						legendRect.Left + 6,
						plotRect.Top,
						32,
						0.5 * lineHeight);
					CMColor fillColor = plot.Color.Clone();
					fillColor.Alpha = plot.Opacity;
					context.DrawRectangle(
						new SolidColorBrush(fillColor.ToColor()),
						null,
						rect);
				}
				if (plot.LineStyle != CMLineStyle.kLineStyleNone)
				{
					var p1 = new Point(legendRect.Left + 6, plotRect.Top);
					var p2 = new Point(p1.X + 32, p1.Y);
					// Draw the test pen:
					var pen = new Pen(
						new SolidColorBrush(plot.Color.ToColor()), 
						plot.LineWidth);
					pen.DashStyle = FromCMLineStyle(plot.LineStyle);
					context.DrawLine(pen, p1, p2);
				}
				if (plot.MarkerStyle != CMMarkerStyle.kMarkerStyleNone)
				{
					var p = new Point(legendRect.Left + 6 + 16, plotRect.Top);
					DrawMarkerAtPoint(context, p, plot.MarkerStyle, plot.MarkerSize,
						plot.Color);
				}
				var plotTitleSize = Font.MeasureString(plotTitle);
			
				context.DrawText(new FormattedText(
					plotTitle,
					CultureInfo.InvariantCulture,
					FlowDirection.LeftToRight,
					Font.Typeface,
					Font.Size,
					new SolidColorBrush(Font.Color),
					VisualTreeHelper.GetDpi(this).PixelsPerDip),
					pt);
				pt.Y += lineHeight;
				plotRect.Y += lineHeight;
			}
		}
		#endregion 

		/// <summary>
		/// Draw dataset labels: labels are an array of CMPlotLabel objects. 
		/// </summary>
		/// <param name="context">Context</param>
		/// <param name="labels">Labels</param>
		/// <param name="plotRect">Plot rectangle</param>
		private void DrawLabels(DrawingContext context,
			IList<CMPlotLabel> labels, 
			Rect plotRect)
		{
			// Convert points to plot rectangle
			foreach (var label in labels)
			{
				var pt = ConvertPointToViewCoordinates(new Point(label.DataPoint.X,
					label.DataPoint.Y));
				switch (label.Alignment)
				{
					case CMLabelAlignment.Top:
						// Top and Bottom alignments pin the label to the frame edge, whatever the
						// data y is.
						pt.Y = plotRect.Top;
						break;
					case CMLabelAlignment.Bottom:
						pt.Y = plotRect.Bottom;
						break;
					default: // float
						break;
				}
				// Each label keeps its view position. DrawInRect and RectForPlotBounds read it
				// from the label rather than recomputing it.
				label.Point = pt;
			}
			if (HideOverlappingLabels)
			{
				// Keep a list of the labels that do not intersect other labels,
				// I.E. filter out those whose rectangle intersects another label's 
				// rectangle.
				var filteredLabels = new List<CMPlotLabel>();
				// First sort all of the labels by data value:
				var sortedLabels = labels.ToArray();
				// Labels are sorted by ascending data y. Lower-valued labels are placed first and
				// win when two overlap.
				Array.Sort(sortedLabels, (label1, label2) =>
				{
					if (label1.DataPoint.Y > label2.DataPoint.Y)
					{
						return 1;
					}
					if (label1.DataPoint.Y < label2.DataPoint.Y)
					{
						return -1;
					}
					return 0;
				}
				);
				// Filter out overlapping labels
				foreach (var sortedLabel in sortedLabels)
				{
					bool intersection = false;
					// This call also stores the label's Frame, which the later checks in this loop
					// compare against.
					var frame = RectForPlotBounds(plotRect, sortedLabel);
					// Then check all of the labels in the FilteredLabels list:
					// If there is an intersection then skip the label, else
					// add label to the FilteredLabels list
					foreach (var filteredLabel in filteredLabels)
					{
						if (frame.IntersectsWith(filteredLabel.Frame))
						{
							intersection = true;
							break;
						}
					}

					// If we didn't find an intersection draw the label and
					// add to the list of labels already drawn.
					if (!intersection)
					{
						DrawInRect(context, plotRect, sortedLabel);
						filteredLabels.Add(sortedLabel);
					}
				}
			}
			else
			{
				foreach (var label in labels)
				{
					DrawInRect(context, plotRect, label);
				}
			}
		}

		/// <summary>
		/// Create converted string for label:
		/// </summary>
		private FormattedText CreateAttributedStringWithFont(CMPlotLabel label, 
			CMFont font, double magnification, string xAxisUnits)
		{
			string labelString = label.Text;
			if (!string.IsNullOrEmpty(labelString))
			{
				// Handle <XAxisUnits> substitution, set to empty by default.
				if (labelString.IndexOf(CMXAxisUnitsMetaString) != -1)
				{
					labelString = labelString.Replace(CMXAxisUnitsMetaString, 
						xAxisUnits);
				}
				return new FormattedText(
					labelString,
					CultureInfo.InvariantCulture,
					FlowDirection.LeftToRight,
					font.Typeface,
					font.Size,
					new SolidColorBrush(font.Color),
					VisualTreeHelper.GetDpi(this).PixelsPerDip);
			}
			return null;
		}

		/// <summary>
		/// Draw label in rect, with callout.
		/// Callout is drawn with the following attributes:
		/// (1) Pointed end of the arrow lands on the marker.
		/// Labels:
		/// For labels the graph boundaries, the text of the label is drawn so
		/// that it does not extend past the graph boundaries.
		/// Call this function with the reduced/adjusted plot bounds rect
		/// that is updated when the graph/plotview is updated.
		/// </summary>
		/// <param name="context">Context</param>
		/// <param name="bounds">Bounds</param>
		/// <param name="label">Label</param>
		private void DrawInRect(DrawingContext context, Rect bounds, CMPlotLabel label)
		{
			// A label's value point even if on a data point
			// must be converted using the CoordinateForDataPoint method.
			if (label.Point.X < bounds.Left ||
				label.Point.X > bounds.Right)
			{
				return;
			}
			var outlineStrokeRect = new Pen(Brushes.White,
				kPlotLabelOutlinePenWidth);
			var outlineStrokeArrow = new Pen(new SolidColorBrush(label.Color.ToColor()),
				ArrowLineWidth);
			outlineStrokeArrow.LineJoin = PenLineJoin.Round;
			var underlyingStrokeArrow = new Pen(new SolidColorBrush(OutlineColor.ToColor()),
					ArrowLineWidth + kPlotLabelOutlinePenWidth);
			underlyingStrokeArrow.LineJoin = PenLineJoin.Round;
			// outline is drawn first, and then an opaque mask is drawn on top
			// of it.
			Point arrowShaftBegin = default(Point);
			Point labelPoint = default(Point);
			Size textSize = default(Size);
			bool polarityAbove = true;
			bool insideGraph = false;
			var center = label.Point;
			var _font = new CMFont(Font.FamilyName)
			{
				FamilyTypeface = Font.FamilyTypeface,
				Size = Font.Size,
				Color = label.Color.ToColor()
			};
			var plotLabelText = CreateAttributedStringWithFont(label, _font,
				1.0, XAxisUnits);
			if (plotLabelText != null)
			{
				insideGraph = true;
				textSize.Width = plotLabelText.Width;
				textSize.Height = 1.2 * plotLabelText.Height;
			}
			double prop;
			if (label.Rotate)
			{
				prop = textSize.Width;
			}
			else
			{
				prop = textSize.Height;
			}
			labelPoint.X = center.X;
			// By default the text sits above the point, separated by the hot width, the arrow
			// length and the text extent. prop is the text height, or its width when rotated.
			labelPoint.Y = center.Y - kCursorHotWidth - prop -
				ArrowShaftLength - ArrowHeadLength;
			arrowShaftBegin.X = center.X;
			// Y is begin of the text, which is in the wrong place in the current legacy logic.
			arrowShaftBegin.Y = labelPoint.Y + 5 + prop + ArrowShaftLength + ArrowHeadLength;
			// First determine if we fit vertically above the curve point. If we do
			// we plot the label 
			if (label.Alignment == CMLabelAlignment.Top)
			{
				polarityAbove = false;
				if (textSize.Width > 0)
				{
					arrowShaftBegin.Y = center.Y + 5;
					labelPoint.Y = arrowShaftBegin.Y + 5 + ArrowShaftLength + ArrowHeadLength;
				}
				else
				{
					arrowShaftBegin.Y = center.Y + 5;
					labelPoint.Y = arrowShaftBegin.Y + 5 + ArrowShaftLength + ArrowHeadLength;
				}
			}
			// Next determine if we fit vertically below. If not, we draw above the
			// point and draw the text so that it doesn't extend beyond the top.
			else if (label.Alignment == CMLabelAlignment.Bottom)
			{
				polarityAbove = true;
				if (textSize.Width > 0)
				{
					labelPoint.Y = center.Y - kCursorHotWidth - prop -
						ArrowShaftLength - ArrowHeadLength;
					arrowShaftBegin.Y = labelPoint.Y + 5 + prop + ArrowShaftLength + ArrowHeadLength;
				}
				else
				{
					labelPoint.Y = center.Y - kCursorHotWidth - prop -
						ArrowShaftLength - ArrowHeadLength;
					arrowShaftBegin.Y = labelPoint.Y + 5 + prop + ArrowShaftLength + ArrowHeadLength;
				}
			}
			else // Floats
			{	
				// Override with FloatBelow
				if (label.Alignment == CMLabelAlignment.FloatBelow)
				{
					polarityAbove = false;
				}
				else // else float above 
				{
					double result;
					if (prop > 0)
					{
						result = labelPoint.Y - 5;
					}
					else
					{
						result = labelPoint.Y;
					}
					// Override if the label will not be visible
					if (result < bounds.Top)
					{
						polarityAbove = false;
					}
				}
				if (!polarityAbove)
				{
					if (center.Y < bounds.Top)
					{
						center.Y = bounds.Top;
					}
					arrowShaftBegin.Y = center.Y + 5;
					labelPoint.Y = arrowShaftBegin.Y + ArrowHeadLength +
						ArrowShaftLength + 5 + prop;
					// When a label below the point would pass the frame bottom, it is shifted to
					// end at the bottom edge. The arrow start moves with it.
					if (labelPoint.Y + textSize.Height > bounds.Bottom)
					{
						double delta = bounds.Bottom - labelPoint.Y;
						labelPoint.Y += delta;
						arrowShaftBegin.Y += delta;
					}
					if (label.Rotate)
					{
						labelPoint.Y -= textSize.Width;
					}
					else
					{
						labelPoint.Y -= textSize.Height;
					}
				}
			}

			// Draw the string box with round corners.
			Rect? rectToDraw = null;
			if (insideGraph)
			{
				// draw the label outline.
				var labelOutlineOrigin = labelPoint;
				var labelOutlineSize = textSize;
				// Curved corner margins are handled by adding extra width and height.
				labelOutlineSize.Width += kCursorHotWidth;
				labelOutlineSize.Height += kCursorHotWidth;
				// Move the text up a bit relative to the frame using a magic number.
				labelOutlineOrigin.Y -= 5;
				Rect labelRect;
				if (label.Rotate)
				{
					labelOutlineOrigin.X -= 0.5 * labelOutlineSize.Height;
					labelRect = new Rect(labelOutlineOrigin.X,
							labelOutlineOrigin.Y,
							labelOutlineSize.Height,
							labelOutlineSize.Width);
				}
				else
				{
					labelOutlineOrigin.X -= 0.5 * labelOutlineSize.Width;
					labelRect = new Rect(labelOutlineOrigin.X,
							labelOutlineOrigin.Y,
							labelOutlineSize.Width,
							labelOutlineSize.Height);
				}
				if (label.ShowFrame)
				{
					rectToDraw = labelRect;
					
				}
			}
			if (rectToDraw != null)
			{
				context.DrawRoundedRectangle(Brushes.White,
					outlineStrokeArrow,
					(Rect)rectToDraw,
					4.0,
					4.0);
			}
			// Draw the label's tail:
			double sign = 1.0;
			// The sign flips the arrow direction: up toward the text when it is above the point,
			// down when it is below.
			if (polarityAbove)
			{
				sign = -1.0;
			}

			StreamGeometry tailGeom = new StreamGeometry();
			using (StreamGeometryContext ctx = tailGeom.Open())
			{
				
				// Draw the tail:
				ctx.BeginFigure(arrowShaftBegin, true, true);
				Point arrowTail = new Point(arrowShaftBegin.X, arrowShaftBegin.Y + (ArrowHeadLength +
					ArrowShaftLength) * sign);
				// line to the tail point
				ctx.LineTo(arrowTail, true, true);
			}
			Geometry tailGeometry = tailGeom;
			// Include the arrowhead geometry if appropriate
			if (label.ShowArrowHead)
			{
				// Draw the arrow head:
				StreamGeometry headGeom = new StreamGeometry();
				using (StreamGeometryContext ctx = headGeom.Open())
				{
					Point arrowheadPoint = new Point(arrowShaftBegin.X - ArrowHeadRadius, 
						arrowShaftBegin.Y + (ArrowHeadLength * sign));
					ctx.BeginFigure(arrowheadPoint, true, false);
					ctx.LineTo(arrowShaftBegin, true, true);
					arrowheadPoint.X += (2 * ArrowHeadRadius);
					ctx.LineTo(arrowheadPoint, true, true);
				}
				// Join both geometries and draw one object
				var arrowHeadGeometry = new GeometryGroup();
				arrowHeadGeometry.Children.Add(tailGeom);
				arrowHeadGeometry.Children.Add(headGeom);
				tailGeometry = arrowHeadGeometry; 
			}
			if (label.ShowOutline)
			{
				context.DrawGeometry(null, underlyingStrokeArrow,
					tailGeometry);
			}
			context.DrawGeometry(null, outlineStrokeArrow,
				tailGeometry);
			// Draw the text
			if (insideGraph)
			{
				if (label.Rotate)
				{
					labelPoint.X -= 0.5 * plotLabelText.Height;
					labelPoint.Y += textSize.Width;
				}
				else
				{
					labelPoint.X -= (0.5 * textSize.Width);
				}
				// This pops the clip pushed by the caller, so label text can extend past the graph
				// frame. The PushClip at the end of this block restores that level for the
				// caller's Pop.
				context.Pop();
				if (label.Rotate)
				{
					context.PushTransform(new RotateTransform(270, labelPoint.X, labelPoint.Y));
				}
				if (label.ShowOutline)
				{
					var geometry = plotLabelText.BuildGeometry(labelPoint);
					// The white outline copy is scaled to 105% about its own center and drawn
					// under the text. This gives a halo around the glyphs.
					context.PushTransform(new ScaleTransform(1.05, 1.05,
						labelPoint.X + geometry.Bounds.Width * 0.5,
						labelPoint.Y + geometry.Bounds.Height * 0.5));
					context.DrawGeometry(Brushes.White,
						outlineStrokeRect, geometry);
					context.Pop();
				}
				context.DrawText(plotLabelText, labelPoint);
				if (label.Rotate)
				{
					context.Pop();
				}
				// This re-pushes the clip taken off before the text, keeping the push and pop
				// count balanced. It only happens when the label has text, the same condition as
				// the Pop.
				context.PushClip(new RectangleGeometry(GraphBounds));
			}
		} // Draw in rect

		/// <summary>
		/// Compute the rectangle in which the label to be drawn is bounded.
		/// We have to compute this when deciding what labels to omit for labels
		/// that overlap so that we can perform rectangle intersection for labels
		/// lying within the graph rectangle.
		/// </summary>
		private Rect RectForPlotBounds(Rect bounds,
			CMPlotLabel label)
		{
			Size totalSize = default(Size);
			// We need this rect to determine whether the label intersects plot
			// content or not. This method is isomorphic to the method that draws the
			// label.
			if (!string.IsNullOrEmpty(label.Text))
			{
				// If the label has text, compute the attributed string text for that
				// text, which is only used to compute size.
				// 
				Size textSize = default(Size);
				var plotLabelText = CreateAttributedStringWithFont(label, Font, 
					1.0, XAxisUnits);
				if (plotLabelText != null)
				{
					textSize.Width = plotLabelText.Width;
				}
				// This uses a 1.2 × height factor, like DrawInRect, so the overlap rectangle
				// matches the drawn text box.
				textSize.Height = 1.2 * plotLabelText.Height;
				// The label size is the text width/height size plus the lower arrow.
				var lowerArrowSize = new Size(kCursorHotWidth,
						ArrowHeadLength + ArrowShaftLength + kCursorHotWidth);
				if (label.Rotate)
				{
					totalSize.Width = lowerArrowSize.Width + textSize.Height;
					totalSize.Height = lowerArrowSize.Height + textSize.Width;
				}
				else
				{
					totalSize.Width = lowerArrowSize.Width + textSize.Width;
					totalSize.Height = lowerArrowSize.Height + textSize.Height;
				}
			}
			else
			{
				// The label has no text: there are no details, essentially,
				// about how the arrow is drawn, we just use a generic marker size.
				totalSize.Width = 2 * ArrowHeadRadius;
				totalSize.Height = ArrowHeadLength + ArrowShaftLength;
			}
			// Draw a close to marker positioned below the marker:
			var rect = new Rect(label.Point.X - 0.5 * totalSize.Width,
					label.Point.Y + 5,
					totalSize.Width,
					totalSize.Height);
			// same code as in DrawInRect: struggle because we need a rect to do the determination,
			// and the determination gives us the rect.
			var topExtent = bounds.Top;
			if (rect.Top < topExtent)
			{
				rect.Y = label.Point.Y + 5;
				if (rect.Top > topExtent)
				{
					rect.Y = topExtent;
				}
			}
			label.Frame = rect;
			return rect;
		}
		#endregion

		#region "Touch"
		/// <summary>
		/// Returns the graph bound rect, which is inset from its super view.
		/// </summary>
		/// <returns>graph bound rect</returns>
		private Rect CalculateGraphBounds()
		{
			// Size of text value for Y min
			var valueSize = Font.MeasureString("999.99");

			// Size of title text if available (margin for title label)
			double titleSize = 0;
			if (ShowPlotTitle && !string.IsNullOrEmpty(PlotTitle))
			{
				var plotTitleSize = TitleFont.MeasureString(PlotTitle);
				titleSize = 2 * plotTitleSize.Height;
			}
			// Size of Y axis label height (margin)
			// X boundary offset measured from edge of plot view to left edge of graph tick marks.
			double boundX = kAxisStandoff;
			if (ShowYAxisLabels)
			{
				// The y label margin reserves two text lines, for the tick values and the axis
				// title, each measured with "999.99", plus 2-unit gaps.
				boundX += 2 + valueSize.Height + 2 + valueSize.Height + 2;
			}
			// Y boundary offset measured from the top of the plot view to the top of the graph.
			double boundWidth = kReferenceLabelFontPointSize;
			double boundY = boundWidth;
			// Size of X axis label height (margin)
			double footer = kAxisStandoff;
			if (ShowXAxisLabels)
			{
				footer += 2 + valueSize.Height + 2 + valueSize.Height + 2;
			}
			// max(Title size, boundY)
			if (boundY < titleSize)
			{
				boundY = titleSize;
			}
			// Create a rect with space for Titleview above and space below for axis.
			var boundingRect = new Rect(boundX, boundY, ActualWidth, ActualHeight);
			// Inset height by the top and bottom margins
			// Inset width by the left and right margins
			boundingRect.Size = new Size(ActualWidth - (boundX + boundWidth), 
				ActualHeight - (footer + boundY));
			return boundingRect;
		}

		/// <summary>
		/// Convenience method for translating data coordinates into
		/// plot view coordinates. Not affected by anti-aliasing because it
		/// does not call ConvertPointToViewCoordinates.
		/// </summary>
		/// <param name="x">Point.X</param>
		protected Point PointForXValue(double x)
		{
			// This returns only x in view units. The y is the mid value of the data range, not a
			// pixel position.
			return new Point(GraphBounds.Left + ((x - XMin) * XScale),
				0.5d * (YMin + YMax));
		}

		/// <summary>
		/// Convenience method for translating data coordinates into
		/// plot view coordianates. Not affected by anti-aliasing because it
		/// does not call ConvertPointToViewCoordinates.
		/// </summary>
		/// <param name="x">Point.X</param>
		/// <param name="y">Point.Y</param>
		protected Point PointForXValue(double x, double y)
		{
			return new Point(GraphBounds.Left + ((x - XMin) * XScale),
				GraphBounds.Bottom - ((y - YMin) * YScale));
		}

		/// <summary>
		/// Convenience method for translation from graph coordinates to
		/// data coordinates.
		/// </summary>
		/// <param name="x">X coordinate value</param>
		protected double XValueForPoint(double x)
		{
			return (x - GraphBounds.Left) / XScale + XMin;
		}

		/// <summary>
		/// Convenience method for translation from graph coordinates to 
		/// data coordinates
		/// </summary>
		/// <param name="y">Y coordinate value</param>
		protected double YValueForPoint(double y)
		{
			double value = -((y - GraphBounds.Bottom) / YScale) + YMin;
			return value;
		}

		/// <summary>
		/// Convenience method for converting from data coordinates to
		/// graph coordinates
		/// </summary>
		protected Point ConvertPointToViewCoordinates(Point pt)
		{
			// Convert x value to point coordinate
			var x = GraphBounds.Left + XScale * (pt.X - XMin);
			var y = GraphBounds.Bottom;
			if (logarithmicYAxis)
			{
				// In log mode, values at or below YMin stay on the bottom edge. Above it, the
				// height is log10(1 + (y - YMin)) times YScale.
				if (pt.Y > YMin)
				{
					y -= YScale * Math.Log10(1.0 + (pt.Y - YMin));
				}
			}
			else
			{
				y -= ((pt.Y - YMin) * YScale);
			}
			return new Point(x, y);
		}

		/// <summary>
		/// Convenience method. This is the inverse of ConvertPointToViewCoordinates
		/// that converts from view to data coordinates.
		/// </summary>
		protected Point ConvertPointFromViewCoordinates(Point p)
		{
			var x = (p.X - GraphBounds.Left) / XScale + XMin;
			var y = -((p.Y - GraphBounds.Bottom) / YScale) + YMin;
			if (logarithmicYAxis)
			{
				// In log mode the linear y from the line above is dropped and rebuilt from the
				// pixel offset, undoing ConvertPointToViewCoordinates: 10^(pixels above bottom /
				// YScale) + YMin - 1.
				y = Math.Pow(10, (-y + GraphBounds.Bottom) / YScale) + YMin - 1;
			}
			return new Point(x, y);
		}

		private Color FromCMColor(CMColor cmcolor)
		{
			return Color.FromScRgb(
					(float)cmcolor.Alpha,
					(float)cmcolor.Red,
					(float)cmcolor.Green,
					(float)cmcolor.Blue
				);
		}

		/// <summary>
		/// Cursor hot region
		/// </summary>
		protected Rect CursorHotRect() =>
			new Rect(PointForXValue(XCursor).X - 5, GraphBounds.Top,
			kCursorHotWidth, GraphBounds.Height);

		private DashStyle FromCMLineStyle(CMLineStyle lineStyle)
		{
			switch (lineStyle)
			{
				case CMLineStyle.kLineStyleNone:
					return null;
				case CMLineStyle.kLineStyleSolid:
					return DashStyles.Solid;
				case CMLineStyle.kLineStyleDashed:
					return DashStyles.Dash;
				case CMLineStyle.kLineStyleDotted:
					return DashStyles.Dot;
				case CMLineStyle.kLineStyleDotDash:
					return DashStyles.DashDot;
				default:
					return null;
			}
		}

		/// <summary>
		/// Convenience method for drawing gridlines: computes gridline color.
		/// </summary>
		private CMColor CalculateGridColor()
		{
			return new CMColor(0, 0, 0, 0.15);
		}

		public static CMColor ChangeLightness(CMColor color, double coef)
		{
			return new CMColor(color.Red * coef, color.Green * coef, 
				color.Blue * coef, color.Alpha);
		}

		/// <summary>
		/// Draw cursor label text below the arrow tip point with a gradient fill
		/// </summary>
		private void DrawCursorTextBelowPoint(DrawingContext context,
			string text,
			Point arrowTip)
		{
			DrawCursorText(context, text, arrowTip, false, false, kCursorTextSize);
		}

		/// <summary>
		/// Draw cursor label text left of the arrow tip point with a gradient fill.
		/// </summary>
		private void DrawCursorTextLeftOfPoint(DrawingContext context,
			string text,
			Point arrowTip)
		{
			DrawCursorText(context, text, arrowTip, true, true, kCursorTextSize);
		}

		/// <summary>
		/// Draw cursor label text below the arrow tip point with a gradient fill
		/// parameterized by which direction the label is located (above or below),
		/// and whether it is rotated (rotated): text rotation is measured by 
		/// rotating the 'anchor' of the text at its geometric center.
		/// </summary>
		private void DrawCursorText(DrawingContext context, string taggedText, 
			Point arrowTip, bool labelAbove, bool rotate, double fontSize)
		{
			// Parameterize:
			var fillColor = new CMColor(1,1,1,1);
			var gradientTopColor = ChangeLightness(fillColor, 0.75);
			var gradientBottomColor = ChangeLightness(fillColor, 0.15);
			var spanStartColor = ChangeLightness(fillColor, 0.5);
			var spanEndColor = ChangeLightness(fillColor, 0.25);

			var keypair = Font.Typeface.FontFamily.FamilyNames.First();
			var smallerFont = new CMFont(keypair.Value);
			smallerFont.Size = fontSize;
			// Get the font size and determine the maximum y path for the arrow.
			var textSize = smallerFont.MeasureString(taggedText);
			double textWidth = textSize.Width;
			// The box height is 1.9 times the text height, which leaves vertical padding around
			// one line.
			double textHeight = textSize.Height * 1.9;
			var textHeightHalf = 0.5 * textHeight;
			double arrowSpanY;
			if (smallerFont.Size < kReferenceLabelFontPointSize)
			{
				arrowSpanY = 7;
			}
			else
			{
				arrowSpanY = 7 * (smallerFont.Size / 
					kReferenceLabelFontPointSize);
			}
			// The arrow base is 1.5 times its height. At the 11-point cursor size the height is 7,
			// so the base is 10.5.
			double arrowSpanX = kDiffractionPlotTimeSafetyFactor * arrowSpanY;
			// The box width is the text width plus half a box height of padding on each side.
			var maxX = textHeightHalf + textWidth + textHeightHalf;

			// Create a path from the arrow tip: either from below the tip or above the tip
			StreamGeometry stArrow = new StreamGeometry();
			Point ch = default(Point);
			using (StreamGeometryContext ctx = stArrow.Open())
			{
				if (!labelAbove)
				{
					// bottom
					ch = new Point(arrowTip.X + 0.5 * arrowSpanX, arrowTip.Y + arrowSpanY);
					ctx.BeginFigure(ch, true, true);
					// middle
					ch = arrowTip;
					ctx.LineTo(ch, true, true);
					// right
					ch.X -= 0.5 * arrowSpanX;
					ch.Y += arrowSpanY;
					ctx.LineTo(ch, true, true);
				}
				else
				{
					// top
					ch = new Point(arrowTip.X + 0.5 * arrowSpanX, arrowTip.Y - arrowSpanY);
					ctx.BeginFigure(ch, true, true);
					// middle
					ch = arrowTip;
					ctx.LineTo(ch, true, true);
					// right
					ch.X -= 0.5 * arrowSpanX;
					ch.Y -= arrowSpanY;
					ctx.LineTo(ch, true, true);
				}
			}

			// create a rect
			var textRect = new Rect(arrowTip.X - 0.5 * maxX,
					labelAbove ? arrowTip.Y - arrowSpanY - textHeight : arrowTip.Y + arrowSpanY,
					maxX,
					textHeight);
			var rt = new RectangleGeometry(textRect);
			var combinedGeometry = new CombinedGeometry(stArrow, rt);

			var gradientBrush = new LinearGradientBrush(
				spanStartColor.ToColor(),
				spanEndColor.ToColor(),
				90);
			var gradientBrushFill = new LinearGradientBrush(
				gradientTopColor.ToColor(),
				gradientBottomColor.ToColor(),
				90);
			// bbox inner rounded
			if (rotate)
			{
				context.PushTransform(
					new RotateTransform(270, arrowTip.X, arrowTip.Y));
			}
			context.DrawGeometry(gradientBrushFill, null, combinedGeometry);
			if (rotate)
			{
				context.Pop();
			}
			// Fill gradient span triangle and rect inner: need to compute centers for
			// computing scale. Render the same curve a little smaller than the gradient fill
			// curve with a different brush in a different context.
			if (rotate)
			{
				context.PushTransform(new RotateTransform(270, arrowTip.X, arrowTip.Y));
			}
			// Scale curve down by 2px in each dimension and center it.
			var shadowBlurPixels = 2;
			// The inner gradient is shrunk by 2 units overall and centred. For a 100-unit-wide
			// shape the scale is 0.98 and the shift is 1 unit, which leaves a 1-unit rim of the
			// outer fill.
			double shadowScaleX = 1 - shadowBlurPixels / combinedGeometry.Bounds.Width;
			double shadowScaleY = 1 - shadowBlurPixels / combinedGeometry.Bounds.Height;
			context.PushTransform(new ScaleTransform(shadowScaleX, shadowScaleY, 
				textRect.Left, textRect.Top));
			var shadowDx = (1 - shadowScaleX) * combinedGeometry.Bounds.Width * 0.5;
			var shadowDy = (1 - shadowScaleY) * combinedGeometry.Bounds.Height * 0.5;
			context.PushTransform(new TranslateTransform(shadowDx, shadowDy));
			context.DrawGeometry(gradientBrush, null, combinedGeometry);
			context.Pop(); // translate
			context.Pop(); // scale
			if (rotate)
			{
				context.Pop(); //rotate
			}
			// Position text for rotation
			ch.X = arrowTip.X - 0.5 * textWidth;
			var textHeightHalfGraph = textSize.Height * 0.5;
			if (!labelAbove)
			{
				ch.Y = arrowTip.Y + arrowSpanY + textHeightHalfGraph;
			}
			else
			{
				ch.Y = arrowTip.Y - arrowSpanY - textHeight + textHeightHalfGraph;
			}
			TransformGroup transformGroup = new TransformGroup();
			if (rotate)
			{
				// When rotated, the text is turned 270° about the arrow tip. The text position is
				// given relative to the tip so it rotates with the box.
				transformGroup.Children.Add(new RotateTransform(270));
				transformGroup.Children.Add(new TranslateTransform(arrowTip.X, arrowTip.Y));
				context.PushTransform(transformGroup);
				context.DrawText(new FormattedText(
					taggedText,
					CultureInfo.InvariantCulture,
					FlowDirection.LeftToRight,
					smallerFont.Typeface,
					smallerFont.Size,
					new SolidColorBrush(fillColor.ToColor()),
					VisualTreeHelper.GetDpi(this).PixelsPerDip),
				new Point(ch.X - arrowTip.X, ch.Y - arrowTip.Y));
			}
			else
			{
				transformGroup.Children.Add(new TranslateTransform(ch.X, ch.Y));
				context.PushTransform(transformGroup);
				context.DrawText(new FormattedText(
					taggedText,
					CultureInfo.InvariantCulture,
					FlowDirection.LeftToRight,
					smallerFont.Typeface,
					smallerFont.Size,
					new SolidColorBrush(fillColor.ToColor()),
					VisualTreeHelper.GetDpi(this).PixelsPerDip),
				new Point(0, 0));
			}
			context.Pop();
		} // draw cursor text
		#endregion

		#region Mouse Events
		/// <summary>
		/// Perform an action in response to a single click which may or may not
		/// have involved a drag: respond to the end of a mouse down.
		/// </summary>
		/// <param name="e">Mouse button event args</param>
		protected virtual void OnSingleLeftClick(MouseButtonEventArgs e)
		{
			// Enable the cursor and move it here:
			var pt = e.GetPosition(this);
			if (GraphBounds.Contains(pt))
			{
				ShowCursor = true;
				XCursor = XValueForPoint(pt.X);
				InvalidateVisual();
			}
		}

		/// <summary>
		/// Left button down
		/// </summary>
		protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
		{
			if (!PlotView.Enabled)
			{
				return;
			}
			var mousePos = e.GetPosition(this);
			if (e.ClickCount > 1)
			{
				DoubleClickAtPoint(mousePos);
			}
			else
			{
				DragCursor = false;
				// A drag can only start when the stored cursor lies within the current limits.
				// Otherwise a click just moves the cursor.
				var inBounds = XCursor >= Math.Min(XMin, XMax) && XCursor <= Math.Max(XMin, XMax);
				if (ShowCursor && inBounds)
				{
					if (CursorHotRect().Contains(mousePos))
					{
						DragCursor = true;
						CaptureMouse();
					}
					else
					{
						// A click away from the cursor first moves the cursor there, then hides
						// it. Clicking off the cursor toggles it off.
						OnSingleLeftClick(e);
						ShowCursor = false;
						InvalidateVisual();
					}
				}
				else
				{
					OnSingleLeftClick(e);
				}
			}
			e.Handled = true;
		}

		/// <summary>
		/// Left button up
		/// </summary>
		protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
		{
			if (!PlotView.Enabled)
			{
				return;
			}
			DragCursor = false;
			ReleaseMouseCapture();
			InvalidateVisual();
			e.Handled = true;
		}

		protected override void OnMouseLeave(MouseEventArgs e)
		{
			base.OnMouseLeave(e);
			if (!DragCursor)
				Mouse.OverrideCursor = null;
		}

		/// <summary>
		/// Mouse move
		/// </summary>
		protected override void OnMouseMove(MouseEventArgs e)
		{
			if (!PlotView.Enabled)
			{
				return;
			}
			var mousePos = e.GetPosition(this);
			if (ShowCursor && DragCursor)
			{
				XCursor = XValueForPoint(mousePos.X);
				InvalidateVisual();
			}
			else
			{
				if (ShowCursor)
				{
					if (CursorHotRect().Contains(mousePos))
					{
						// The resize pointer shows only while the cursor is visible and the
						// pointer is inside its hot rect.
						Mouse.OverrideCursor = Cursors.SizeWE;
					}
					else
					{
						Mouse.OverrideCursor = null;
					}
				}
			}
			e.Handled = true;
		}

		/// <summary>
		/// Double-click action
		/// </summary>
		protected void DoubleClickAtPoint(Point mousePos)
		{
			// We only handle double clicks on the graph
			if (GraphBounds.Contains(mousePos))
			{
				// The data point derived from the view dimensions is used. This is required
				// because applying the view transformation to the double can lead to
				// an inaccurate value.
				var pt = ConvertPointFromViewCoordinates(mousePos);
				PlotView.DoubleClickNotification(pt);
			}
	    }

		/// <summary>
		/// Stock mouse wheel event
		/// </summary>
	    protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
	        // e.Delta / MOUSEWHEELDELTA is integer division. One notch (120) gives 2 * SaveDeltaY,
	        // and a partial delta of 60 gives 1 * SaveDeltaY.
	        double delta = 
				(1 + e.Delta / MOUSEWHEELDELTA) * SaveDeltaY;
	        // Prevents "flooding" the drawing context with messages by
	        // only re-rendering when the save time is longer than plot time. This keeps
	        // the command queue for drawing on touch devices from stacking up and hanging
	        // the device.
            if ((DateTime.Now - SaveTouchTime).TotalMilliseconds >
                kDiffractionPlotTimeSafetyFactor * PlotTime.TotalMilliseconds)
			{
                PlotView.ExpandYWithFactor(1 + Math.Sign(e.Delta) * 0.1);
                SaveTouchTime = DateTime.Now;
				SaveDeltaY = 1;
			}
            else
            {
                SaveDeltaY = delta;
            }
        }
		#endregion
    }
}
