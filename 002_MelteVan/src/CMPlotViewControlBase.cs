/*
 * Draws a WPF plot control that renders the plots of a CMPlotView as area, stacked-area, histogram
 * or stacked-histogram graphs, with axes, grid, title, legend, data labels and a draggable
 * vertical cursor. Almost all plot state (ranges, scales, flags, plots, fonts, cursor position)
 * lives in the PlotView and is read and written through forwarding properties. The control itself
 * keeps only render-time geometry such as GraphBounds, pens and the stacking base. Each OnRender
 * rebuilds the pens, recomputes GraphBounds and the X and Y scales, then dispatches on PlotType,
 * and every later drawing and hit-test step converts data values to pixels with those results.
 * Mouse handlers move, drag or hide the cursor, pass double-clicks to the PlotView in data
 * coordinates and zoom Y on the wheel, then call InvalidateVisual so the next render shows the
 * change.
 */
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
using Xceed.Wpf.Toolkit;

namespace MelteVan
{
	public partial class CMPlotViewControlBase : UserControl
	{
		/// <summary>
		/// The metadata default CMPlotView is a single shared instance, so each control gives
		/// itself its own CMPlotView in the constructor.
		/// </summary>
		public static readonly DependencyProperty PlotViewProperty = DependencyProperty.Register(nameof(PlotView), typeof(CMPlotView), typeof(CMPlotViewControlBase), new FrameworkPropertyMetadata(new CMPlotView(), OnPlotViewPropertyChangedCallback));

		/// <summary>
		/// Every forwarding property below dereferences this value, so OnRender checks it for null
		/// before touching any of them.
		/// </summary>
		public CMPlotView PlotView {
			get { return (CMPlotView)GetValue(PlotViewProperty); }
			set { SetValue(PlotViewProperty, value); }
		}
		
		/// <summary>
		/// Runs whenever PlotView gets a new value, including the SetCurrentValue in the
		/// constructor, and calls SetView so the new view knows this control; a null value is
		/// ignored.
		/// </summary>
		public static void OnPlotViewPropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			if (d is CMPlotViewControlBase control && e.NewValue != null)
			{
				(e.NewValue as CMPlotView).SetView(control);
			}
		}
		
		/// <summary>
		/// Wall-clock duration of the last OnRender; OnMouseWheel uses it to throttle zoom steps to
		/// the render speed.
		/// </summary>
		protected TimeSpan PlotTime;
		/// <summary>
		/// Running stack base for the stacked plot types: one point per x of the longest visible
		/// plot, whose Y is the sum of the plots stacked so far. CreateHistogramBase rebuilds it at
		/// the start of each stacked draw.
		/// </summary>
		List<Point> HistogramBase;

		/// <summary>
		/// Pixel rectangle of the plot area inside the control, recomputed on every render; the
		/// mouse handlers hit-test against the value from the last render.
		/// </summary>
		protected Rect GraphBounds;
		protected CMColor OuterBackgroundColor;

		public Brush BackgroundColor { get; set; }
		protected CMColor FrameColor;
		CMColor LegendFillColor;
		protected CMColor TextColor = new CMColor(0, 0, 0, 1);

		/// <summary>
		/// When true, Y maps through log10(1 + value) in OnRender, DrawGridlines, DrawYAxisLabel
		/// and the view-coordinate conversions; Init sets it false.
		/// </summary>
		bool logarithmicYAxis;

		/// <summary>
		/// True while a left press that began on the cursor's hot strip is held; mouse moves then
		/// drag XCursor, and OnMouseLeave keeps the override pointer.
		/// </summary>
		protected bool DragCursor = false;

		/// <summary>
		/// Rebuilt and frozen by SetPlotResources at the start of every render.
		/// </summary>
		Pen TickPen;
		Pen MajorGridPen;
		Pen MinorGridPen;
		Pen MicroGridPen;
		Pen CursorPen;
		Pen HorizontalCursorPen;
		CMColor OutlineColor;

		/// <summary>
		/// Width in pixels of the grab strip centred on the cursor line; also reused as a margin
		/// for the legend and the label frames.
		/// </summary>
		const double kCursorHotWidth = 10;
		const double kCursorTextSize = 11;
		const double kAxisStandoff = 6;
		const int kMinPixelsPerDivision = 4;
		const double kBackgroundNodeRadiusPoints = 6;
		const double kShadowBlurRadius = 5;
		const double kMajorGridLineWidth = 0.5;
		const double kMinorGridLineWidth = 0.35;
		const double kMicroGridLineWidth = 0.2;

		const double kReferenceLabelFontPointSize = 12.0;

		const double kPlotLabelArrowHeadRadius = 3;
		const double kPlotLabelArrowHeadLength = 5;
		const double kPlotLabelArrowShaftLength = 7;
		const double kPlotLabelArrowLineWidth = 1;
		const double kPlotLabelOutlinePenWidth = 2;
		const double kPlotLabelStandoff = 5;

		/// <summary>
		/// Token in label text that CreateAttributedStringWithFont replaces with the current
		/// XAxisUnits.
		/// </summary>
		const string CMXAxisUnitsMetaString = "<XAxisUnits>";

		/// <summary>
		/// Instance copies of the arrow constants, read by DrawInRect and RectForPlotBounds.
		/// </summary>
		double ArrowHeadRadius = kPlotLabelArrowHeadRadius;
		double ArrowHeadLength = kPlotLabelArrowHeadLength;
		double ArrowShaftLength = kPlotLabelArrowShaftLength;
		double ArrowLineWidth = kPlotLabelArrowLineWidth;

		/// <summary>
		/// Full-height strip kCursorHotWidth wide, centred on the cursor's pixel column; only the X
		/// of PointForXValue(XCursor) is used. A cursor at pixel 200 gives a strip from 195 to 205.
		/// </summary>
		protected Rect CursorHotRect()
		{
			return new Rect(PointForXValue(XCursor).X - 0.5 * kCursorHotWidth, GraphBounds.Top, kCursorHotWidth, GraphBounds.Height);
		}

		/// <summary>
		/// Everything from here to VisiblePlots forwards to PlotView, so writes such as the XScale
		/// and YScale set in OnRender or the temporary YMin/YMax swap in DrawGridlines change the
		/// shared view, not a copy held here.
		/// </summary>
		protected double XMin { get => PlotView.XMin; set => PlotView.XMin = value; }
		protected double XMax { get => PlotView.XMax; set => PlotView.XMax = value; }
		protected double YMin { get => PlotView.YMin; set => PlotView.YMin = value; }
		protected double YMax { get => PlotView.YMax; set => PlotView.YMax = value; }
		
		protected bool ShowXAxisLabels { get => PlotView.ShowXAxisLabels; }
		protected bool ShowYAxisLabels {get => PlotView.ShowYAxisLabels; }
		
		protected string XAxisLabel { get => PlotView.XAxisLabel; }
		protected string YAxisLabel { get => PlotView.YAxisLabel; }
		protected string XAxisUnits { get => PlotView.XAxisUnits; }
		public string PlotTitle { get => PlotView.PlotTitle; set => PlotView.PlotTitle =  value; }
		public bool ShowPlotTitle { get => PlotView.ShowPlotTitle; }
		public bool ShowLegend { get => PlotView.ShowLegend; }
		
		public bool ShowGrid { get => PlotView.ShowGrid; }
		protected bool ShowCursor { get => PlotView.ShowCursor; set => PlotView.ShowCursor = value; }
		protected bool ShowYCursor { get => PlotView.ShowYCursor; set => PlotView.ShowYCursor = value; }
		protected bool ShowZeroLines { get => PlotView.ShowZeroLines; }

		public double HistogramInterval { get => PlotView.HistogramInterval; set => PlotView.HistogramInterval = value; }
		protected double XCursor { get => PlotView.XCursor; set => PlotView.XCursor = value; }
		public List<CMPlot> Plots { get => PlotView.Plots; }
		public CMPlotType PlotType { get => PlotView.PlotType; }

		public bool HideOverlappingLabels { get => PlotView.HideOverlappingLabels; }

		CMFont Font { get => PlotView.Font; }
		CMFont TitleFont { get => PlotView.TitleFont; }
		
		protected double XMinPlot { get => PlotView.XMinPlot; }
		protected double XMaxPlot { get => PlotView.XMaxPlot; }
		
		public double XScale { get => PlotView.XScale; set => PlotView.XScale = value; } 
		public double YScale { get => PlotView.YScale; set => PlotView.YScale = value; } 
		public bool IsXAxisReversed { get => PlotView.IsXAxisReversed; set => PlotView.IsXAxisReversed = value; }
		public double XScalePlot { get => PlotView.XScalePlot; }

		protected IList<CMPlot>  VisiblePlots { get => PlotView.VisiblePlots; }

		public CMPlotViewControlBase()
		{
			SetCurrentValue(PlotViewProperty, new CMPlotView());
			// Init must come after the line above, because it writes XScale and YScale through
			// PlotView.
			Init();

			IsEnabledChanged += (s, e) => { InvalidateVisual(); };

			Loaded += CMPlotViewControl_Loaded;
		}

		private void CMPlotViewControl_Loaded(object sender, RoutedEventArgs e)
		{
			if (!DesignerProperties.GetIsInDesignMode(new DependencyObject()))
			{
				// At run time, key presses anywhere in the hosting window are routed to this
				// control's OnPreviewKeyDown, even when the control lacks focus; the designer gets
				// no such forwarding.
				Window.GetWindow(this).KeyDown += (s, ke) => OnPreviewKeyDown(ke);
			}
		}

		/// <summary>
		/// Sets the render defaults: zero scales until the first OnRender computes them, linear Y,
		/// a white legend fill, outer background and outline, a grey frame and a white plot
		/// background.
		/// </summary>
		void Init()
		{
            GraphBounds = new Rect();

			XScale = 0;
			YScale = 0;

			logarithmicYAxis = false;

			LegendFillColor = new CMColor(1, 1, 1, 1);
			FrameColor = new CMColor(0.5, 0.5, 0.5, 1);

			OuterBackgroundColor = new CMColor(1, 1, 1, 1);
			OutlineColor = new CMColor(1, 1, 1, 1);

			BackgroundColor = Brushes.White;

		}

		/// <summary>
		/// Builds the pens for one render: ticks and frame in FrameColor, three grid pens that
		/// share CalculateGridColor and differ only in width, a red cursor pen and a dotted
		/// horizontal cursor pen. Freezing makes them unmodifiable for the rest of the render.
		/// </summary>
		void SetPlotResources()
		{
			CMColor gridColor = CalculateGridColor();

			TickPen = new Pen(new SolidColorBrush(Color.FromScRgb((float)FrameColor.Alpha, (float)FrameColor.Red, (float)FrameColor.Green, (float)FrameColor.Blue)), 1.0);
			MajorGridPen = new Pen(new SolidColorBrush(Color.FromScRgb((float)gridColor.Alpha, (float)gridColor.Red, (float)gridColor.Green, (float)gridColor.Blue)), kMajorGridLineWidth);
			MinorGridPen = new Pen(new SolidColorBrush(Color.FromScRgb((float)gridColor.Alpha, (float)gridColor.Red, (float)gridColor.Green, (float)gridColor.Blue)), kMinorGridLineWidth);
			MicroGridPen = new Pen(new SolidColorBrush(Color.FromScRgb((float)gridColor.Alpha, (float)gridColor.Red, (float)gridColor.Green, (float)gridColor.Blue)), kMicroGridLineWidth);

			CMColor cursorColor = new CMColor(1, 0, 0, 1);
			CursorPen = new Pen(new SolidColorBrush(Color.FromScRgb((float)cursorColor.Alpha, (float)cursorColor.Red, (float)cursorColor.Green, (float)cursorColor.Blue)), 1.0);
			// Black with the cursor colour's alpha. The dash array is in pen widths, so at width 1
			// this gives 1 px dashes with 4 px gaps.
			HorizontalCursorPen = new Pen(new SolidColorBrush(Color.FromScRgb((float)cursorColor.Alpha, 0, 0, 0)), 1.0);
			HorizontalCursorPen.DashStyle = new DashStyle(new double[] { 1, 4 }, 0);

			TickPen.Freeze();
			MajorGridPen.Freeze();
			MinorGridPen.Freeze();
			MicroGridPen.Freeze();
			CursorPen.Freeze();
			HorizontalCursorPen.Freeze();
		}

		/// <summary>
		/// Each render recomputes the layout before drawing, in this order: pens, GraphBounds, the
		/// reversal flag, then the scales. Every Draw method converts values with GraphBounds,
		/// XScale and YScale.
		/// </summary>
		protected override void OnRender(DrawingContext drawingContext)
		{
            if (PlotView == null)
            {
                return;
            }

            // Nothing is drawn before layout has given the control a size.
            if (ActualWidth <= 0 || ActualHeight <= 0)
            {
                return;
            }
			DateTime startTime = DateTime.Now;

			SetPlotResources();

			GraphBounds = CalculateGraphBounds();
			PlotView.Height = GraphBounds.Height;
			IsXAxisReversed = XMin > XMax;

			// Pixels per data unit. When XMin > XMax the scale is negative, which mirrors the X
			// axis: a width of 400 with XMin 100 and XMax 0 gives -4, so x = 100 lands on the left
			// edge and x = 0 lands 400 px to the right.
			XScale = GraphBounds.Width / (XMax - XMin);
			YScale = GraphBounds.Height / (YMax - YMin);
			if (logarithmicYAxis)
			{
				// In log mode the same height spans log10(1 + YMax) - log10(1 + YMin); for YMin 0
				// and YMax 99 that span is 2, so a 300 px plot gets 150 px per unit of log10.
				YScale = GraphBounds.Height / (Math.Log10(1 + YMax) - Math.Log10(1 + YMin));
			}
			// Content goes first, then title and legend, so those two sit on top of the plot.
			DrawContent(drawingContext);
			DrawTitle(drawingContext);
			DrawGraphLegend(drawingContext);
			PlotTime = DateTime.Now - startTime;
		}

		/// <summary>
		/// Centres the title on half the graph width, half a text line from the top. An empty title
		/// is replaced with "Untitled" and written back to PlotView. Because CalculateGraphBounds
		/// runs before this in OnRender, room for that fallback title is reserved only from the
		/// next render on.
		/// </summary>
		private void DrawTitle(DrawingContext context)
		{
			if (ShowPlotTitle)
			{
				if (string.IsNullOrEmpty(PlotTitle))
				{
					PlotTitle = "Untitled";
				}
				Size textSize = TitleFont.MeasureString(PlotTitle);
				Point origin = new Point(GraphBounds.Width * 0.5 - 0.5 * textSize.Width, 0.5 * textSize.Height);
				context.DrawText(new FormattedText(PlotTitle, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, TitleFont.Typeface, TitleFont.Size, new SolidColorBrush(TitleFont.Color), VisualTreeHelper.GetDpi(this).PixelsPerDip), origin);
			}
		}

		/// <summary>
		/// PlotType values not listed here draw nothing, not even the frame.
		/// </summary>
		void DrawContent(DrawingContext context)
		{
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
			}
		}

		/// <summary>
		/// Fills the background, then draws axis labels and gridlines, and draws the frame outline
		/// last so the border sits on top of the grid.
		/// </summary>
		private void DrawFrameAndGridLines(DrawingContext context)
		{
			if( BackgroundColor != null)
			{
				context.DrawRectangle(BackgroundColor, null, GraphBounds);
			}
			else
			{
				context.DrawRectangle(Brushes.Transparent, null, GraphBounds);
			}

			DrawXAxisLabel(context);
			DrawYAxisLabel(context);
			DrawGridlines(context);

			context.DrawRectangle(null, TickPen, GraphBounds);
		}

		/// <summary>
		/// The clip pushed here is the one DrawGraphForPlot pops and re-pushes for each plot, so
		/// the Pop after the loop still matches a pushed clip.
		/// </summary>
		void DrawGraph(DrawingContext context)
		{
			DrawFrameAndGridLines(context);

			context.PushClip(new RectangleGeometry(GraphBounds));

			foreach (CMPlot plot in VisiblePlots)
			{
				DrawGraphForPlot(context, plot);
			}

			context.Pop();

			DrawCursor(context);
		}

		/// <summary>
		/// Draws one plot's optional fill polygon and line inside the caller's clip. It then pops
		/// that clip to draw markers unclipped and pushes a new clip over GraphBounds before the
		/// labels, leaving the clip stack as deep as it found it. The early returns skip both the
		/// Pop and the re-push, which keeps that balance for empty or hidden plots.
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

			// Average x spacing, (last x - first x) / count. For ten points from 0 to 9 that is
			// 0.9, so the line keeps points with x between XMinPlot - 0.9 and XMaxPlot + 0.9, and
			// segments that cross an edge still reach it. Abs covers plots stored in descending x.
			double binSize = plot.Points.Last().X;
			binSize -= plot.Points.First().X;
			binSize /= plot.Points.Count;
			double xClipBegin = XMinPlot - Math.Abs(binSize);
			double xClipEnd = XMaxPlot + Math.Abs(binSize);

			Point startPoint = new Point(0, 0);
			Point nextPoint = new Point(0, 0);

			// The fill polygon follows every point in data order without x clipping and is drawn
			// unstroked, relying on the caller's clip.
			if (plot.FillFromZero || plot.FillFromBaseline)
			{
				Point lastPoint = new Point(0, 0);
				bool isFirst = true;
				StreamGeometry polygonGeometry = new StreamGeometry();
				using (StreamGeometryContext geometryContext = polygonGeometry.Open())
				{
					foreach (Point p in plot.Points)
					{
						nextPoint = p;

						Point tp = PointForXValue(nextPoint.X, nextPoint.Y);

						if (isFirst)
						{
							geometryContext.BeginFigure(tp, true, true);
							isFirst = false;
							startPoint = nextPoint;
						}
						else
						{
							geometryContext.LineTo(tp, true, true);
						}
					}

					// bottom edge
					if (plot.FillFromZero)
					{
						// Closes the polygon down to YMin under the last and the first point, so
						// the area reaches the bottom of the axis range.
						geometryContext.LineTo(PointForXValue(nextPoint.X, YMin), true, true);
						geometryContext.LineTo(PointForXValue(startPoint.X, YMin), true, true);
					}
					else
					{
						// first point
						startPoint = plot.Points.First();
						// Closes the figure straight from the last point back to the first, so the
						// fill lies between the curve and that chord.
						geometryContext.LineTo(PointForXValue(nextPoint.X, nextPoint.Y), true, true);
						geometryContext.LineTo(PointForXValue(startPoint.X, startPoint.Y), true, true);
					}
				}

				// The fill uses the plot colour with its alpha replaced by the plot's opacity; the
				// line below keeps the unmodified colour.
				Color color = FromCMColor(PlotView.ColorForPlot(plot));
				color.ScA = (float)plot.Opacity;
				context.DrawGeometry(new SolidColorBrush(color), null, polygonGeometry);
			}

			// The line is drawn segment by segment in pixels. Points outside the widened clip
			// window are skipped. Points inside it but beyond the visible range are pinned to the
			// left or right edge, and the side depends on whether the axis is reversed.
			if (plot.LineStyle != CMLineStyle.kLineStyleNone)
			{
				Pen lineStrokePen = new Pen(new SolidColorBrush(FromCMColor(PlotView.ColorForPlot(plot))), plot.LineWidth);
				lineStrokePen.DashStyle = FromCMLineStyle(plot.LineStyle);
				lineStrokePen.EndLineCap = PenLineCap.Round;

				Point? lastPoint = null;

				foreach (Point p in plot.Points)
				{
					double x = p.X;
					double y = p.Y;
					if (x > xClipBegin && x < xClipEnd)
					{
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
						// Y is left unclamped; the caller's clip trims anything above or below the
						// plot area.
						y = GraphBounds.Bottom - YScale * (y - YMin);

						if (lastPoint != null)
						{
							// too close, Pen can't handle it
							if (Math.Abs(lastPoint.Value.X - x) <= 1 && Math.Abs(lastPoint.Value.Y - y) <= 1)
							{
								// A skipped point does not become lastPoint, so the next segment
								// starts from the last drawn point and the line has no gaps.
								continue;
							}

							context.DrawLine(lineStrokePen, lastPoint.Value, new Point(x, y));
							lastPoint = new Point(x, y);
						}
						else
						{
							lastPoint = new Point(x, y);
						}
					}
				}
			}

			// Pops the caller's clip so the markers below may extend past the plot area.
			context.Pop();

			// markers are not clipped
			if (plot.MarkerStyle != CMMarkerStyle.kMarkerStyleNone)
			{
				foreach (Point p in plot.Points)
				{
					// Markers use the full data-to-view conversion, which follows the log Y mode,
					// and every point gets one, including points off screen.
					Point pt = ConvertPointToViewCoordinates(p);
					DrawMarkerAtPoint(context, pt, plot.MarkerStyle, plot.MarkerSize, PlotView.ColorForPlot(plot));
				}
			}

			// labels are clipped
			context.PushClip(new RectangleGeometry(GraphBounds));
			// This re-pushed clip is the one the caller's Pop, or the next plot's Pop, removes;
			// DrawInRect briefly pops and restores it around label text.
			DrawLabels(context, plot.Labels, GraphBounds);
		}

		/// <summary>
		/// Stacked areas take two passes over the same running base. Going forward, each plot's
		/// fill spans from the current base to base plus its values, then the base is raised by
		/// that plot. Going backward, the base is lowered first, so each stroke runs along the top
		/// of its own band, and the first plot's stroke is drawn last, on top.
		/// </summary>
		void DrawStackedGraph(DrawingContext context)
		{
			DrawFrameAndGridLines(context);

			if (Plots.Count > 0)
			{
				// draw fills from back to front
				context.PushClip(new RectangleGeometry(GraphBounds));

				// Every visible plot raises the base, even one whose fill is skipped because
				// FillFromZero is off.
				CreateHistogramBase();
				foreach (CMPlot plot in VisiblePlots)
				{
					DrawStackedGraphFillForPlot(context, plot);
					IncreaseHistogramBaseWithPlot(plot);
				}

				// draw strokes from front to back
				foreach (CMPlot plot in VisiblePlots.Reverse())
				{
					ReduceHistogramBaseWithPlot(plot);
					DrawStackedGraphStrokeForPlot(context, plot);
				}

				context.Pop();
			}

			DrawCursor(context);
		}

		/// <summary>
		/// Fills the band between HistogramBase and HistogramBase plus this plot, pairing values by
		/// index rather than by x: point i of the plot sits on base point i. Where the plot is
		/// shorter than the base, the top edge falls back to the base itself, giving a zero-height
		/// band there.
		/// </summary>
		private void DrawStackedGraphFillForPlot(DrawingContext context, CMPlot plot)
		{
			if (!plot.FillFromZero)
			{
				return;
			}

			CMColor color = plot.Color;
			CMColor theColor = plot.Color.Clone();
			theColor.Alpha = plot.Opacity;

			List<Point> yData = plot.Points;
			int yCount = yData.Count;
			int count = HistogramBase.Count;

			Point p, lastPoint;
			lastPoint = new Point();
			bool isFirst = true;
			StreamGeometry metricPolygonGeometry = new StreamGeometry();
			using (StreamGeometryContext geometryContext = metricPolygonGeometry.Open())
			{
				// Points are kept only strictly inside the visible x range widened by one
				// HistogramInterval on each side.
				double lowClip = XMinPlot - HistogramInterval;
				double highClip = XMaxPlot + HistogramInterval;

				// forward pass for top edge of polygon

				for (int i = 0; i < count; i++)
				{
					Point b = HistogramBase[i];
					Point dp;
					if (i < yCount)
					{
						Point xyp = yData[i];
						dp = new Point(b.X, b.Y + xyp.Y);
					}
					else
					{
						dp = b;
					}
					if (dp.X > lowClip && dp.X < highClip)
					{
						p = PointForXValue(dp.X, dp.Y);
						if (isFirst)
						{
							// The figure starts at the first kept top point, and lastPoint
							// remembers it for the final unstroked closing line.
							geometryContext.BeginFigure(p, true, true);
							lastPoint = p;
							isFirst = false;
						}
						else
						{
							geometryContext.LineTo(p, true, true);
						}
					}
				}

				// With no top point in range there is nothing to fill; returning ends the using
				// block, and the empty geometry is never drawn.
				if (isFirst)
				{
					return;
				}
				// reverse pass for bottom edge of polygon
				for (int i = count - 1; i >= 0; i--)
				{
					Point b = HistogramBase[i];
					if (b.X > lowClip && b.X < highClip)
					{
						p = PointForXValue(b.X, b.Y);
						geometryContext.LineTo(p, true, true);
					}
				}
				geometryContext.LineTo(lastPoint, false, true);
			}
			context.DrawGeometry(new SolidColorBrush(FromCMColor(theColor)), null, metricPolygonGeometry);
		}

		/// <summary>
		/// Strokes the top of this plot's band using the base as lowered by
		/// ReduceHistogramBaseWithPlot, so it must run after that call. The stroke colour is the
		/// plot colour mixed with black by ColorExtension.MixColors at 0.15. After the top edge,
		/// the path drops to the plot bottom at the last kept point (stroked) and runs back along
		/// the bottom, unstroked, to below the first point.
		/// </summary>
		private void DrawStackedGraphStrokeForPlot(DrawingContext context, CMPlot plot)
		{
			Color strokeColor = ColorExtension.MixColors(plot.Color.ToColor(), Colors.Black, 0.15);

			List<Point> yData = plot.Points;
			int yCount = yData.Count;
			int count = HistogramBase.Count;

			bool isFirstPoint = true;

			StreamGeometry polyLinesGeometry = new StreamGeometry();
			using (StreamGeometryContext geometryContext = polyLinesGeometry.Open())
			{
				double lowClip = XMinPlot - HistogramInterval;
				double highClip = XMaxPlot + HistogramInterval;

				Point p = new Point();
				Point finalP = new Point();

				for (int i = 0; i < count; i++)
				{
					Point b = HistogramBase[i];
					Point dp;
					if (i < yCount)
					{
						Point xyp = yData[i];
						dp = new Point(b.X, b.Y + xyp.Y);
					}
					else
					{
						dp = b;
					}
					if (dp.X > lowClip && dp.X < highClip)
					{
						p = PointForXValue(dp.X, dp.Y);
						if (isFirstPoint)
						{
							geometryContext.BeginFigure(p, true, true);
							isFirstPoint = false;
							finalP = p;
						}
						else
						{
							geometryContext.LineTo(p, true, true);
						}
					}
				}

				if (!isFirstPoint)
				{
					p.Y = GraphBounds.Bottom;
					geometryContext.LineTo(p, true, true);
					finalP.Y = GraphBounds.Bottom;
					geometryContext.LineTo(finalP, false, true);
				}
			}

			Pen plotPen = new Pen(new SolidColorBrush(strokeColor), plot.LineWidth);
			plotPen.DashStyle = FromCMLineStyle(plot.LineStyle);
			plotPen.EndLineCap = PenLineCap.Round;

			context.DrawGeometry(null, plotPen, polyLinesGeometry);

			// Labels draw inside the clip that DrawStackedGraph pushed before its loops.
			DrawLabels(context, plot.Labels, GraphBounds);
		}

		/// <summary>
		/// Plain histograms always fill the plot area white, whatever BackgroundColor holds, then
		/// follow the same labels, grid, frame and clip sequence as DrawFrameAndGridLines.
		/// </summary>
		void DrawHistogram(DrawingContext context)
		{
			context.DrawRectangle(Brushes.White, null, GraphBounds);
			DrawXAxisLabel(context);
			DrawYAxisLabel(context);
			DrawGridlines(context);

			context.DrawRectangle(null, TickPen, GraphBounds);

			context.PushClip(new RectangleGeometry(GraphBounds));

			foreach (CMPlot plot in VisiblePlots)
			{
				DrawHistogramForPlot(context, plot);
			}

			context.Pop();

			DrawCursor(context);
		}

		/// <summary>
		/// Builds one step outline for the plot: each point x becomes a flat bar top from x to x +
		/// HistogramInterval at its y. For interval 1 and points (0, 2) and (1, 3), the path runs
		/// (0,2) to (1,2) to (1,3) to (2,3), then drops to the plot bottom and returns unstroked
		/// under the first bar. The geometry is filled with the opacity colour only when
		/// FillFromZero is set; the 1 px stroke in the plot colour is always drawn.
		/// </summary>
		protected virtual void DrawHistogramForPlot(DrawingContext context, CMPlot plot)
		{
			// this will modify alpha
			CMColor color = plot.Color;
			CMColor theColor = new CMColor(color.Red, color.Green, color.Blue, plot.Opacity);

			// this gets used to fill as well
			Pen lineStrokePen = new Pen(new SolidColorBrush(FromCMColor(plot.Color)), 1.0);
			lineStrokePen.DashStyle = FromCMLineStyle(plot.LineStyle);
			lineStrokePen.EndLineCap = PenLineCap.Round;

			List<Point> yData = plot.Points;
			int yCount = yData.Count;

			Point startPoint = new Point(0.0, 0.0);
			Point nextPoint = new Point(0.0, 0.0);
			bool isFirstPoint = true;

			StreamGeometry integratedPlotGeometry = new StreamGeometry();
			using (StreamGeometryContext geometryContext = integratedPlotGeometry.Open())
			{
				// The low limit is widened by one interval so a bar that starts left of the
				// visible range but reaches into it is still drawn; the high limit is not widened,
				// since a bar starting at XMaxPlot lies wholly outside.
				double lowClip = XMinPlot - HistogramInterval;
				double highClip = XMaxPlot;

				for (int i = 0; i < yCount; i++)
				{
					Point dataPoint = yData[i];

					// If low clip is not included, steep
					if (dataPoint.X > lowClip && dataPoint.X < highClip)
					{
						nextPoint = PointForXValue(dataPoint.X, dataPoint.Y);
						if (isFirstPoint)
						{
							geometryContext.BeginFigure(nextPoint, true, true);
							startPoint = nextPoint;
							isFirstPoint = false;
						}
						else
						{
							geometryContext.LineTo(nextPoint, true, true);
						}

						nextPoint = PointForXValue(dataPoint.X + HistogramInterval, dataPoint.Y);
						geometryContext.LineTo(nextPoint, true, true);
					}
				}

				if (!isFirstPoint)
				{
					nextPoint.Y = GraphBounds.Bottom;
					geometryContext.LineTo(nextPoint, true, true);
					startPoint.Y = GraphBounds.Bottom;
					geometryContext.LineTo(startPoint, false, true);
				}
			}

			if (plot.FillFromZero)
			{
				context.DrawGeometry(new SolidColorBrush(FromCMColor(theColor)), lineStrokePen, integratedPlotGeometry);
			}
			else
			{
				context.DrawGeometry(null, lineStrokePen, integratedPlotGeometry);
			}

			DrawLabels(context, plot.Labels, GraphBounds);
		}

		/// <summary>
		/// Uses the same two-pass stacking as DrawStackedGraph, but with step-shaped bands and the
		/// white background of DrawHistogram.
		/// </summary>
		void DrawStackedHistogram(DrawingContext context)
		{
			context.DrawRectangle(Brushes.White, null, GraphBounds);
			DrawXAxisLabel(context);
			DrawYAxisLabel(context);
			DrawGridlines(context);

			context.DrawRectangle(null, TickPen, GraphBounds);

			if (Plots.Count > 0)
			{
				// draw fills from back to front
				context.PushClip(new RectangleGeometry(GraphBounds));

				CreateHistogramBase();
				foreach (CMPlot plot in VisiblePlots)
				{
					DrawStackedHistogramFillForPlot(context, plot);
					IncreaseHistogramBaseWithPlot(plot);
				}

				// draw strokes from front to back
				foreach (CMPlot plot in VisiblePlots.Reverse())
				{
					ReduceHistogramBaseWithPlot(plot);
					DrawStackedHistogramStrokeForPlot(context, plot);
				}

				context.Pop();
			}

			DrawCursor(context);
		}

		/// <summary>
		/// Fills one band with step edges. The top edge runs forward with one flat step per index.
		/// The bottom edge runs backward along the base and visits each base point at x +
		/// HistogramInterval before x, so the outline traces the base's steps in reverse.
		/// </summary>
		private void DrawStackedHistogramFillForPlot(DrawingContext context, CMPlot plot)
		{
			if (!plot.FillFromZero)
			{
				return;
			}

			CMColor color = plot.Color;
			CMColor theColor = plot.Color.Clone();
			theColor.Alpha = plot.Opacity;

			List<Point> yData = plot.Points;
			int yCount = yData.Count;
			int count = HistogramBase.Count;

			Point lastPoint, p0, p;
			lastPoint = new Point();

			bool firstPoint = true;

			StreamGeometry integratedPolygonGeometry = new StreamGeometry();
			using (StreamGeometryContext geometryContext = integratedPolygonGeometry.Open())
			{
				double xClipLow = XMinPlot - HistogramInterval;
				double xClipHigh = XMaxPlot;

				// forward pass for top edge of polygon
				for (int i = 0; i < count; i++)
				{
					Point b = HistogramBase[i];
					Point dp;
					if (i < yCount)
					{
						Point xyp = yData[i];
						dp = new Point(b.X, b.Y + xyp.Y);
					}
					else
					{
						dp = b;
					}
					if (dp.X < xClipHigh && dp.X > xClipLow)
					{
						p = PointForXValue(dp.X, dp.Y);
						if (firstPoint)
						{
							geometryContext.BeginFigure(p, true, true);
							lastPoint = p;
							firstPoint = false;
						}
						else
						{
							geometryContext.LineTo(p, true, true);
						}

						p = PointForXValue(dp.X + HistogramInterval, dp.Y);
						geometryContext.LineTo(p, true, true);
					}
				}
				if (firstPoint)
				{
					return;
				}
				// reverse pass for bottom edge of polygon
				for (int i = count - 1; i >= 0; i--)
				{
					Point b = HistogramBase[i];
					// This bottom-edge test uses the same plot limits as the top edge, so both
					// edges keep the same set of bars.
					if (b.X < xClipHigh && b.X > xClipLow)
					{
						p0 = PointForXValue(b.X, b.Y);
						p = PointForXValue(b.X + HistogramInterval, b.Y);
						geometryContext.LineTo(p, true, true);
						geometryContext.LineTo(p0, true, true);
					}
				}
				geometryContext.LineTo(lastPoint, false, true);
			}

			context.DrawGeometry(new SolidColorBrush(FromCMColor(theColor)), null, integratedPolygonGeometry);
		}

		/// <summary>
		/// Strokes the top steps of this plot's band after ReduceHistogramBaseWithPlot has lowered
		/// the base to the plots beneath it. It uses the same darkened stroke colour and bottom
		/// drop as DrawStackedGraphStrokeForPlot.
		/// </summary>
		private void DrawStackedHistogramStrokeForPlot(DrawingContext context, CMPlot plot)
		{
			Color strokeColor = ColorExtension.MixColors(plot.Color.ToColor(), Colors.Black, 0.15);

			List<Point> yData = plot.Points;
			int yCount = yData.Count;
			int count = HistogramBase.Count;

			bool isFirstPoint = true;

			StreamGeometry polyLinesGeometry = new StreamGeometry();
			using (StreamGeometryContext geometryContext = polyLinesGeometry.Open())
			{
				double xClipLow = XMinPlot - HistogramInterval;
				double xClipHigh = XMaxPlot;

				Point p = new Point(0, 0);
				Point finalP = new Point(0, 0);

				// forward pass for top edge of polygon
				for (int i = 0; i < count; i++)
				{
					Point b = HistogramBase[i];
					Point dp;
					if (i < yCount)
					{
						Point xyp = yData[i];
						dp = new Point(b.X, b.Y + xyp.Y);
					}
					else
					{
						dp = b;
					}
					if (dp.X < xClipHigh && dp.X > xClipLow)
					{
						p = PointForXValue(dp.X, dp.Y);
						if (isFirstPoint)
						{
							geometryContext.BeginFigure(p, true, true);
							isFirstPoint = false;
							finalP = p;
						}
						else
						{
							geometryContext.LineTo(p, true, true);
						}

						p = PointForXValue(dp.X + HistogramInterval, dp.Y);
						geometryContext.LineTo(p, true, true);
					}
				}

				if (!isFirstPoint)
				{
					p.Y = GraphBounds.Bottom;
					geometryContext.LineTo(p, true, true);
					finalP.Y = GraphBounds.Bottom;
					geometryContext.LineTo(finalP, false, true);
				}
			}

			Pen plotPen = new Pen(new SolidColorBrush(strokeColor), plot.LineWidth);
			plotPen.DashStyle = FromCMLineStyle(plot.LineStyle);
			plotPen.EndLineCap = PenLineCap.Round;

			context.DrawGeometry(null, plotPen, polyLinesGeometry);

			DrawLabels(context, plot.Labels, GraphBounds);
		}

		/// <summary>
		/// Starts the stacking base at zero height, at the x values of the visible plot with the
		/// most points, so every plot's points have a base point under them.
		/// </summary>
		private void CreateHistogramBase()
		{
			HistogramBase = new List<Point>();
			// OrderByDescending is a stable sort, so a tie in point count keeps the first such
			// plot in VisiblePlots order. With no visible plots the base stays empty, and the draw
			// loops do nothing.
			CMPlot longest = VisiblePlots.OrderByDescending(p => p.Points.Count).FirstOrDefault();
			if (longest != null)
			{
				foreach (Point point in longest.Points)
					HistogramBase.Add(new Point(point.X, 0));
			}
		}

		/// <summary>
		/// Adds this plot's Y to each base point by index and swaps in the new list; base points
		/// beyond the plot's length keep their height, and an empty plot leaves the base unchanged.
		/// ReduceHistogramBaseWithPlot undoes it, so calling the two in mirrored order walks the
		/// base back down.
		/// </summary>
		private void IncreaseHistogramBaseWithPlot(CMPlot plot)
		{
			if (plot.Points.Count == 0)
			{
				return;
			}

			List<Point> yData = plot.Points;
			int count = yData.Count;
			List<Point> newBase = new List<Point>();

			int idx = 0;
			foreach (Point p in HistogramBase)
			{
				Point o = p;
				if (idx < count)
				{
					Point xyp = yData[idx];
					o.Y += xyp.Y;
				}
				newBase.Add(o);
				idx++;
			}
			HistogramBase = newBase;
		}

		/// <summary>
		/// Subtracts this plot's Y by index, undoing IncreaseHistogramBaseWithPlot for the same
		/// plot.
		/// </summary>
		private void ReduceHistogramBaseWithPlot(CMPlot plot)
		{
			if (plot.Points.Count == 0)
			{
				return;
			}

			List<Point> yData = plot.Points;
			int count = yData.Count;
			List<Point> newBase = new List<Point>();

			int idx = 0;
			foreach (Point baseValue in HistogramBase)
			{
				Point o = baseValue;
				if (idx < count)
				{
					Point xyp = yData[idx];
					o.Y -= xyp.Y;
				}
				newBase.Add(o);
				idx++;
			}
			HistogramBase = newBase;
		}

		/// <summary>
		/// Centres the X axis label under the plot area, 7 px above the control's bottom edge, and
		/// adds the units in brackets when set: label "Time" with units "s" becomes "Time [s]".
		/// </summary>
		private void DrawXAxisLabel(DrawingContext context)
		{
			if (!ShowXAxisLabels)
			{
				return;
			}

			string xAxisLabel = XAxisLabel;

			if (!string.IsNullOrEmpty(XAxisUnits))
			{
				xAxisLabel = string.Format(CultureInfo.InvariantCulture, "{0} [{1}]", XAxisLabel, XAxisUnits);
			}

			Size size = Font.MeasureString(xAxisLabel);
			Point origin = new Point(GraphBounds.Left + 0.5 * GraphBounds.Size.Width - 0.5 * size.Width, this.ActualHeight - 7.0 - size.Height);

			context.DrawText(new FormattedText(xAxisLabel, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, Font.Typeface, Font.Size, new SolidColorBrush(Font.Color), VisualTreeHelper.GetDpi(this).PixelsPerDip), origin);
		}

		/// <summary>
		/// Draws the Y axis label rotated to read bottom to top, centred on the plot height in the
		/// left margin. In linear mode, a range whose order of magnitude is below 0 or above 1 gets
		/// " × 10" appended, plus a smaller exponent string when the order is below -1 or above 0.
		/// This goes with the scaling DrawYAxisTickmark applies to the tick labels.
		/// </summary>
		private void DrawYAxisLabel(DrawingContext context)
		{
			if (!ShowYAxisLabels)
			{
				return;
			}

			Size secondarySize = new Size(0, 0);
			CMFont secondaryFont = new CMFont(Font.Typeface.FontFamily.FamilyNames.First().Value)
			{
				Size = Font.Size
			};
			string primaryYAxisLabel;
			string secondaryYAxisLabel = string.Empty;
			
			if (logarithmicYAxis)
			{
				primaryYAxisLabel = string.Format(CultureInfo.InvariantCulture, "Log({0})", YAxisLabel);
			}
			else
			{
				primaryYAxisLabel = YAxisLabel;

				// Order of magnitude of the visible range, floor(log10(|YMax - YMin|)): a range of
				// 0.05 gives -2 and a range of 250 gives 2.
				int orderOfMagnitude = (int)Math.Floor(Math.Log10(Math.Abs(YMax - YMin)));
				if (orderOfMagnitude < 0 || orderOfMagnitude > 1)
				{
					primaryYAxisLabel += " × 10";
					if (orderOfMagnitude < -1)
					{
						secondaryYAxisLabel = string.Format(CultureInfo.InvariantCulture, "{0}", -orderOfMagnitude);
					}
					else if (orderOfMagnitude > 0)
					{
						secondaryYAxisLabel = string.Format(CultureInfo.InvariantCulture, "–{0}", orderOfMagnitude);
					}
				}
			}

			Size primarySize = Font.MeasureString(primaryYAxisLabel);
			if (!string.IsNullOrEmpty(secondaryYAxisLabel))
			{
				// The exponent is drawn at three quarters of the label font size.
				secondaryFont.Size *= 0.75;
				secondarySize = secondaryFont.MeasureString(secondaryYAxisLabel);
			}

			// Under a 270 degree rotation about the origin, drawing at (-y, x) lands at screen
			// point (x, y), which is why both DrawText calls pass that pair.
			context.PushTransform((new RotateTransform(270, 0, 0)));

			// Rotated text runs upward from its origin, so starting half the combined text width
			// below the plot's vertical centre centres the label.
			double y = GraphBounds.Top + 0.5 * GraphBounds.Size.Height + 0.5 * (primarySize.Width + secondarySize.Width);
			Size exp0 = Font.MeasureString("0.0");
			double x = 0.25 * (GraphBounds.Left - exp0.Width - kAxisStandoff - primarySize.Height);

			context.DrawText(new FormattedText(primaryYAxisLabel, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, Font.Typeface, Font.Size, new SolidColorBrush(Font.Color), VisualTreeHelper.GetDpi(this).PixelsPerDip), new Point(-y, x));

			if (!string.IsNullOrEmpty(secondaryYAxisLabel))
			{
				// The exponent starts where the primary text ends and is shifted half its font
				// size toward the top of the rotated glyphs, so it reads as a superscript.
				y -= primarySize.Width;
				x -= 0.5 * secondaryFont.Size;
				context.DrawText(new FormattedText(secondaryYAxisLabel, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, secondaryFont.Typeface, secondaryFont.Size, new SolidColorBrush(secondaryFont.Color), VisualTreeHelper.GetDpi(this).PixelsPerDip), new Point(-y, x));
			}

			context.Pop();
		}

		/// <summary>
		/// Draws X tick labels, vertical gridlines, Y tick labels, horizontal gridlines and zero
		/// lines, in that order. Pitches come from CMUtils.AxisUtilities: a major step for the
		/// range and scale, a finer step subdivided from it with kMinPixelsPerDivision * 10 as the
		/// argument, and a finer step still subdivided with 5. The finest step is drawn with the
		/// thinnest pen and the major step with the thickest, so coarser lines land on top of finer
		/// ones.
		/// </summary>
		void DrawGridlines(DrawingContext context)
		{
			Size exp0 = Font.MeasureString("0.0");

			double deltaX = CMUtils.AxisUtilities.AxisInterval(XMaxPlot - XMinPlot, XScalePlot);
			double microXPitch = CMUtils.AxisUtilities.SubDivide(deltaX, XScalePlot, kMinPixelsPerDivision * 10);
			double minorXPitch = CMUtils.AxisUtilities.SubDivide(microXPitch, XScalePlot, 5);

			// The tick loop runs 1% of XMaxPlot past the end, so a tick meant to land exactly on
			// XMaxPlot is not lost to floating-point drift; DrawXAxisTickmark still rejects
			// anything beyond the range.
			double maxVisibleX = XMaxPlot + 0.01 * XMaxPlot;
			double deltaXTolerance = 2 * exp0.Width;

			if (ShowXAxisLabels)
			{
				// Ticks use the finer step only when its spacing in pixels exceeds two widths of
				// "0.0", so labels do not crowd; otherwise they use the major step.
				if (microXPitch * Math.Abs(XScalePlot) > deltaXTolerance)
				{
					// draw the minor tick marks underneath the major tick marks and labels
					if (microXPitch > 0)
					{
						// First multiple of the step at or above the start: for XMinPlot -3.7 and
						// step 2, Ceiling(-1.85) is -1, giving -2.
						double firstX = Math.Ceiling(XMinPlot / microXPitch) * microXPitch;
						for (double x = firstX; x < maxVisibleX; x += microXPitch)
						{
							DrawXAxisTickmark(context, x, microXPitch);
						}
					}
				}
				else if (deltaX > 0)
				{
					double firstX = Math.Ceiling(XMinPlot / deltaX) * deltaX;
					for (double x = firstX; x < maxVisibleX; x += deltaX)
					{
						DrawXAxisTickmark(context, x, deltaX);
					}
				}
			}

			// draw the gridlines over the plot area
			if (ShowGrid)
			{
				double maxVisibleX2 = XMaxPlot;
				double minVisibleX = XMinPlot;
				if (minorXPitch > 0)
				{
					double firstX = Math.Ceiling(minVisibleX / minorXPitch) * minorXPitch;
					for (double x = firstX; x < maxVisibleX2; x += minorXPitch)
					{
						double px = GraphBounds.Left + XScale * (x - XMin);
						double py = GraphBounds.Top;
						context.DrawLine(MicroGridPen, new Point(px, py), new Point(px, py + GraphBounds.Height));
					}
				}
				if (microXPitch > 0)
				{
					double firstX = Math.Ceiling(minVisibleX / microXPitch) * microXPitch;
					for (double x = firstX; x < maxVisibleX2; x += microXPitch)
					{
						double px = GraphBounds.Left + XScale * (x - XMin);
						double py = GraphBounds.Top;
						context.DrawLine(MinorGridPen, new Point(px, py), new Point(px, py + GraphBounds.Height));
					}
				}
				if (deltaX > 0)
				{
					double firstX = Math.Ceiling(minVisibleX / deltaX) * deltaX;
					for (double x = firstX; x < maxVisibleX2; x += deltaX)
					{
						double px = GraphBounds.Left + XScale * (x - XMin);
						double py = GraphBounds.Top;
						context.DrawLine(MajorGridPen, new Point(px, py), new Point(px, py + GraphBounds.Height));
					}
				}
			}

			// In log mode, YMin and YMax are replaced in PlotView itself by log10(1 + value), so
			// the Y pitch, tick and grid code below works in log units. They are restored before
			// the zero lines, which need the real range.
			double yMaxSave = YMax;
			double yMinSave = YMin;
			if (logarithmicYAxis)
			{
				YMax = Math.Log10(1 + YMax);
				YMin = Math.Log10(1 + YMin);
			}
			double deltaY = AxisUtilities.AxisInterval(YMax - YMin, YScale);
			double microYPitch = AxisUtilities.SubDivide(deltaY, YScale, kMinPixelsPerDivision * 10);
			double minorYPitch = AxisUtilities.SubDivide(microYPitch, YScale, 5);

			double deltaYTolerance = 1.5 * exp0.Height;

			double maxVisibleY = YMax + 0.01 * (YMax - YMin);

			// tick marks
			if (ShowYAxisLabels)
			{
				// Besides the pixel-spacing test against 1.5 text heights, the finer Y step is
				// used only when it is at least 0.1.
				if (microYPitch * YScale > deltaYTolerance && microYPitch >= 0.1)
				{
					double firstY = Math.Ceiling(YMin / microYPitch) * microYPitch;
					for (double y = firstY; y < maxVisibleY; y += microYPitch)
					{
						DrawYAxisTickmark(context, y, microYPitch);
					}
				}
				else if (deltaY > 0)
				{
					double firstY = Math.Ceiling(YMin / deltaY) * deltaY;
					for (double y = firstY; y < maxVisibleY; y += deltaY)
					{
						DrawYAxisTickmark(context, y, deltaY);
					}
				}
			}
			if (ShowGrid)
			{
				if (minorYPitch > 0)
				{
					// gridlines
					double firstY = Math.Ceiling(YMin / minorYPitch) * minorYPitch;
					for (double y = firstY; y < YMax; y += minorYPitch)
					{
						double px = GraphBounds.Left;
						double py = GraphBounds.Bottom - (y - YMin) * YScale;
						context.DrawLine(MicroGridPen, new Point(px, py), new Point(px + GraphBounds.Width, py));
					}
				}
				if (microYPitch > 0)
				{
					double firstY = Math.Ceiling(YMin / microYPitch) * microYPitch;
					for (double y = firstY; y < YMax; y += microYPitch)
					{

						double px = GraphBounds.Left;
						double py = GraphBounds.Bottom - (y - YMin) * YScale;
						context.DrawLine(MinorGridPen, new Point(px, py), new Point(px + GraphBounds.Width, py));
					}
				}
				if (deltaY > 0)
				{
					double firstY = Math.Ceiling(YMin / deltaY) * deltaY;
					for (double y = firstY; y < YMax; y += deltaY)
					{
						double px = GraphBounds.Left;
						double py = GraphBounds.Bottom - (y - YMin) * YScale;
						context.DrawLine(MajorGridPen, new Point(px, py), new Point(px + GraphBounds.Width, py));
					}
				}
			}

			if (logarithmicYAxis)
			{
				YMin = yMinSave;
				YMax = yMaxSave;
			}

			// Zero lines in the tick pen mark x = 0 and y = 0 when a range strictly straddles
			// zero.
			if ((ShowZeroLines))
			{
				if (XMin < 0 && XMax > 0)
				{
					context.DrawLine(TickPen, new Point(GraphBounds.Left + XScale * (0 - XMin), GraphBounds.Top), new Point(GraphBounds.Left + XScale * (0 - XMin), GraphBounds.Top + GraphBounds.Height));
				}
				if (YMin < 0 && YMax > 0)
				{
					context.DrawLine(TickPen, new Point(GraphBounds.Left, GraphBounds.Bottom - YScale * (0 - YMin)), new Point(GraphBounds.Left + GraphBounds.Width, GraphBounds.Bottom - YScale * (0 - YMin)));
				}
			}
		}

		/// <summary>
		/// Draws one X tick below the plot with a centred label; values outside XMinPlot..XMaxPlot
		/// are ignored.
		/// </summary>
		void DrawXAxisTickmark(DrawingContext context, double x, double deltaX)
		{
			if (x > XMaxPlot || x < XMinPlot)
			{
				return;
			}

			string text = "";
			double px = GraphBounds.Left + XScale * (x - XMin);
			double py = GraphBounds.Bottom;

			context.DrawLine(TickPen, new Point(px, py), new Point(px, py + kAxisStandoff));

			// Figure out precision based on order magnitude of delta
			// Example:
			// XMax is 400, XMin is -400
			// deltaX is 200
			// the smallest number is 10^2 (200) because log10(200) = 2.3 => floor(2.3) = 2
			// So we want to print that smallest number's decimals wide
			// Now check out smaller scale, shall we
			// XMax is 120, XMin is -120
			// deltaX is 10
			// the smallest number is 10^1 (10) because log10(10) = 1 => floor(1) = 1
			// if that number is positive, no decimals
			// if that number is negative, decimals: (-1)
			int delta = (int)Math.Floor(Math.Log10(deltaX));

			// With deltaX 0.05, log10 is about -1.3 and the floor is -2, so labels get two
			// decimals and 0.15 prints as "0.15".
			if (delta >= 0)
			{
				text = string.Format(CultureInfo.InvariantCulture, "{0:F0}", x);
			}
			else
			{
				String outputFormat = "{0:" + String.Format("F{0}", -delta) + "}";
				text = string.Format(CultureInfo.InvariantCulture, outputFormat, x);
			}

			Size stringSize = Font.MeasureString(text);

			context.DrawText(new FormattedText(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, Font.Typeface, Font.Size, new SolidColorBrush(Font.Color), VisualTreeHelper.GetDpi(this).PixelsPerDip), new Point(px - stringSize.Width * 0.5, py + kAxisStandoff));
		}

		/// <summary>
		/// Draws one Y tick left of the plot, with its label right-aligned to the tick and centred
		/// vertically on it.
		/// </summary>
		void DrawYAxisTickmark(DrawingContext context, double y, double deltaY)
		{
			if (y > YMax || y < YMin)
			{
				return;
			}

			double px = GraphBounds.Left;
			double py = GraphBounds.Bottom - (y - YMin) * YScale;

			context.DrawLine(TickPen, new Point(px, py), new Point(px - kAxisStandoff, py));

			string text = "";

			// When the range's order of magnitude is above 1 or below 0, both the value and the
			// step are divided by 10^order. For YMin 0 and YMax 2000 the order is 3, so a tick at
			// 500 with step 500 becomes 0.5 with step 0.5 and prints as "0.5".
			int order = (int)Math.Floor(Math.Log10(YMax - YMin));

			// Scale
			if (order > 1 || order < 0)
			{
				double scale = Math.Pow(10.0, order);
				y /= scale;
				deltaY /= scale;
			}

			// Figure out precision based on order magnitude of delta
			// deltaY should indicate final precision
			if (deltaY >= 1.0)
			{
				text = string.Format(CultureInfo.InvariantCulture, "{0:F0}", y);
			}
			else if (deltaY >= 0.1)
			{
				text = string.Format(CultureInfo.InvariantCulture, "{0:F1}", y);
			}
			else
			{
				text = string.Format(CultureInfo.InvariantCulture, "{0:F2}", y);
			}

			Size stringSize = Font.MeasureString(text);

			context.DrawText(new FormattedText(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, Font.Typeface, Font.Size, new SolidColorBrush(Font.Color), VisualTreeHelper.GetDpi(this).PixelsPerDip), new Point(px - kAxisStandoff - stringSize.Width, py - 0.5 * stringSize.Height));
		}

		/// <summary>
		/// Clamps XCursor into the visible range and writes the clamped value back to PlotView. It
		/// then draws the red cursor line, a value bob for each cursor plot and the X value below
		/// the axis.
		/// </summary>
		void DrawCursor(DrawingContext context)
		{
			if (!ShowCursor)
			{
				return;
			}

			if (XCursor < XMinPlot)
			{
				XCursor = XMinPlot;
			}
			else if (XCursor > XMaxPlot)
			{
				XCursor = XMaxPlot;
			}

			Point ptA = PointForXValue(XCursor);
			double px = ptA.X;
			double py = GraphBounds.Top;
			context.DrawLine(CursorPen, new Point(px, py), new Point(px, py + GraphBounds.Height));

			double sum = 0;
			double yTemp = 0;

			foreach (CMPlot plot in PlotView.PlotsForCursor())
			{
				// The cursor's data x is recomputed from its pixel column after the clamp.
				double xValue = (ptA.X - GraphBounds.Left) / XScale + XMin;

				switch (PlotType)
				{
					case CMPlotType.kPlotTypeHistogram:
					case CMPlotType.kPlotTypeStackedHistogram:
						{
							Point firstPlot = plot.Points.FirstOrDefault();
							// Histogram bars are looked up by index, (x - first x) /
							// HistogramInterval truncated to an int. With the first bar at 10,
							// interval 2 and the cursor at 15, that is 2.5, so bar 2 is read; an
							// index outside the list skips the plot.
							int item = (int)((xValue - firstPlot.X) / HistogramInterval);
							if (item < 0 || item >= plot.Points.Count)
							{
								continue;
							}
							Point py1 = plot.Points[item];

							if (PlotType == CMPlotType.kPlotTypeStackedHistogram)
							{
								// Stacked types accumulate across PlotsForCursor in order, so each
								// bob sits at the top of its plot's band rather than at the plot's
								// own value.
								sum += py1.Y;
								yTemp = sum;
							}
							else
							{
								yTemp = py1.Y;
							}
						}
						break;
					case CMPlotType.kPlotTypeStackedArea:
						sum += plot.YValueAtX(xValue);
						yTemp = sum;
						break;
					default:
						yTemp = plot.YValueAtX(xValue);
						break;
				}

				// Values above YMax get neither a bob nor a readout.
				if (yTemp <= YMax)
				{
					if (ShowYCursor)
					{
						string strY = string.Empty;

						// Readout format: three decimals for magnitudes strictly between 0.01 and
						// 1000, scientific with three decimals otherwise, and nothing for exactly
						// zero; 0.005 prints as "5.000E-003".
						if (Math.Abs(yTemp) > 0.01 && Math.Abs(yTemp) < 1000)
						{
							strY = string.Format(CultureInfo.InvariantCulture, "{0:F3}", yTemp);
						}
						else if (yTemp != 0)
						{
							strY = string.Format(CultureInfo.InvariantCulture, "{0:E3}", yTemp);
						}

						if (!string.IsNullOrWhiteSpace(strY))
						{
							Point pt = ConvertPointToViewCoordinates(new Point(px, yTemp));

							// very approximate
							pt.X = GraphBounds.Left;
							// The readout is pinned to the plot's left edge at the value's height,
							// with its panel rotated into the left margin.
							DrawCursorTextLeftOfPoint(context, strY, pt);

							Point pty = ConvertPointToViewCoordinates(new Point(px, yTemp));
							// A dotted line across the full plot width marks the value's height.
							context.DrawLine(HorizontalCursorPen, new Point(GraphBounds.Left, pty.Y), new Point(GraphBounds.Left + GraphBounds.Width, pty.Y));
						}
					}

					DrawCursorBobAtPoint(context, new Point(xValue, yTemp), plot.Color);
				}
			}

			// draw the X value at the Cursor location
			string strX = string.Format(CultureInfo.InvariantCulture, "{0:F3}", XCursor);
			// Units follow the value after a space, giving for example "12.500 ms".
			if (!string.IsNullOrEmpty(XAxisUnits))
			{
				strX += string.Format(" {0}", XAxisUnits);
			}
			Point pt2 = new Point(ptA.X, GraphBounds.Bottom);
			DrawCursorTextBelowPoint(context, strX, pt2);
		}

		/// <summary>
		/// Draws a white 4 px ring with a black outline and a 1.5 px dot in the plot colour, at a
		/// point given in data coordinates.
		/// </summary>
		void DrawCursorBobAtPoint(DrawingContext context, Point px, CMColor color)
		{
			Point p = ConvertPointToViewCoordinates(px);

			context.DrawEllipse(Brushes.White, new Pen(Brushes.Black, 1), p, 4, 4);
			context.DrawEllipse(new SolidColorBrush(FromCMColor(color)), null, p, 1.5, 1.5);
		}

		/// <summary>
		/// Draws one marker centred on a pixel point, where size is roughly the centre-to-tip
		/// distance of the shape. Outline styles fill white and solid styles fill with the plot
		/// colour; both stroke with a 1 px miter-joined pen in that colour.
		/// </summary>
		void DrawMarkerAtPoint(DrawingContext context, Point pt, CMMarkerStyle style, double size, CMColor color)
		{
			if (style == CMMarkerStyle.kMarkerStyleNone)
			{
				return;
			}

			Brush brush = new SolidColorBrush(FromCMColor(color));
			brush.Freeze();

			Pen pen = new Pen(brush, 1.0);
			pen.LineJoin = PenLineJoin.Miter;
			pen.Freeze();

			switch (style)
			{
				case CMMarkerStyle.kMarkerStylePlus:
					context.DrawLine(pen, new Point(pt.X - size, pt.Y), new Point(pt.X + size, pt.Y));
					context.DrawLine(pen, new Point(pt.X, pt.Y - size), new Point(pt.X, pt.Y + size));
					break;

				case CMMarkerStyle.kMarkerStyleX:
					{
						// Scaling by 1/√2 on each axis makes each diagonal arm exactly size long,
						// like the arms of the plus.
						double delta = size * 0.70710678;
						context.DrawLine(pen, new Point(pt.X - delta, pt.Y - delta), new Point(pt.X + delta, pt.Y + delta));
						context.DrawLine(pen, new Point(pt.X - delta, pt.Y + delta), new Point(pt.X + delta, pt.Y - delta));
						break;
					}
				case CMMarkerStyle.kMarkerStyleDeltaOutline:
				case CMMarkerStyle.kMarkerStyleDeltaSolid:
					{
						StreamGeometry geometry = new StreamGeometry();
						using (StreamGeometryContext geometryContext = geometry.Open())
						{
							// Vertices lie on a circle of radius size (0.8660254 and 0.5 are cos
							// 30° and sin 30°), giving an equilateral triangle with its tip up;
							// the nabla below mirrors it to point down.
							geometryContext.BeginFigure(new Point(pt.X, pt.Y - size), true, true);
							geometryContext.LineTo(new Point(pt.X - size * 0.8660254, pt.Y + size * 0.5), true, true);
							geometryContext.LineTo(new Point(pt.X + size * 0.8660254, pt.Y + size * 0.5), true, true);
						}

						if (style == CMMarkerStyle.kMarkerStyleDeltaOutline)
						{
							context.DrawGeometry(Brushes.White, pen, geometry);
						}
						else
						{
							context.DrawGeometry(brush, pen, geometry);
						}

						break;
					}
				case CMMarkerStyle.kMarkerStyleNablaOutline:
				case CMMarkerStyle.kMarkerStyleNablaSolid:
					{
						StreamGeometry geometry = new StreamGeometry();
						using (StreamGeometryContext geometryContext = geometry.Open())
						{
							geometryContext.BeginFigure(new Point(pt.X, pt.Y + size), true, true);
							geometryContext.LineTo(new Point(pt.X - size * 0.8660254, pt.Y - size * 0.5), true, true);
							geometryContext.LineTo(new Point(pt.X + size * 0.8660254, pt.Y - size * 0.5), true, true);
						}

						if (style == CMMarkerStyle.kMarkerStyleNablaOutline)
						{
							context.DrawGeometry(Brushes.White, pen, geometry);
						}
						else
						{
							context.DrawGeometry(brush, pen, geometry);
						}

						break;
					}
				case CMMarkerStyle.kMarkerStyleDiamondOutline:
				case CMMarkerStyle.kMarkerStyleDiamondSolid:
					{
						StreamGeometry geometry = new StreamGeometry();
						using (StreamGeometryContext geometryContext = geometry.Open())
						{
							geometryContext.BeginFigure(new Point(pt.X, pt.Y - size), true, true);
							geometryContext.LineTo(new Point(pt.X - size, pt.Y), true, true);
							geometryContext.LineTo(new Point(pt.X, pt.Y + size), true, true);
							geometryContext.LineTo(new Point(pt.X + size, pt.Y), true, true);
						}

						if (style == CMMarkerStyle.kMarkerStyleDiamondOutline)
						{
							context.DrawGeometry(Brushes.White, pen, geometry);
						}
						else
						{
							context.DrawGeometry(brush, pen, geometry);
						}

						break;
					}
				case CMMarkerStyle.kMarkerStyleSquareOutline:
				case CMMarkerStyle.kMarkerStyleSquareSolid:
					{
						double delta = size * 0.70710678;
						Rect r = new Rect(new Point(pt.X - delta, pt.Y - -delta), new Point(pt.X + delta, pt.Y - delta));
						if (style == CMMarkerStyle.kMarkerStyleSquareOutline)
						{
							context.DrawRectangle(Brushes.White, pen, r);
						}
						else
						{
							context.DrawRectangle(brush, pen, r);
						}

						break;
					}
				case CMMarkerStyle.kMarkerStyleCircleOutline:
				case CMMarkerStyle.kMarkerStyleCircleSolid:
					{
						// The radius is size / √2, the same inset the X marker uses.
						double delta = size * 0.70710678;
						if (style == CMMarkerStyle.kMarkerStyleCircleOutline)
						{
							context.DrawEllipse(Brushes.White, pen, pt, delta, delta);
						}
						else
						{
							context.DrawEllipse(brush, pen, pt, delta, delta);
						}

						break;
					}
			}
		}

		/// <summary>
		/// Draws the legend as a rounded box in the top-right corner of the plot area, inset by
		/// kCursorHotWidth. Each visible plot gets a row with a 32 px preview and its title, and
		/// rows stop once the next one would no longer fit in the plot height.
		/// </summary>
		void DrawGraphLegend(DrawingContext context)
		{
			if (!ShowLegend)
			{
				return;
			}

			if (Plots.Count == 0)
			{
				return;
			}
			
			Size exp0 = Font.MeasureString("ZZZ");
			
			// Rows are 1.75 text heights tall, with the spare space split above and below; for a
			// text height of 16, a row is 28 px and the padding 6 px.
			double lineHeight = exp0.Height * 1.75;
			double textStandoff = 0.5 * (lineHeight - exp0.Height);
			double legendHeight = 2.0 * textStandoff;
			double legendWidth = 0;
			
			int titlecount = 0;
			int height = (int)GraphBounds.Size.Height;
			int width = (int)GraphBounds.Size.Width;
			
			foreach (CMPlot plot in VisiblePlots)
			{
				Size s = Font.MeasureString(plot.Title);
				// Once an entry would not fit, the loop stops, so titlecount counts only rows that
				// fit, and the drawing loop below draws the same first titlecount plots.
				if ((kCursorHotWidth + legendHeight + s.Height) > height)
				{
					break; // not enough room for next item
				}
			
				legendHeight += lineHeight;
				if (s.Width > legendWidth)
				{
					legendWidth = s.Width;
				}
				titlecount++;
			}
			
			if (titlecount == 0)
			{
				return;
			}
			
			legendWidth += 50; // enough room for the legend preview
			
			Rect legend = new Rect(GraphBounds.Left + width - legendWidth - kCursorHotWidth, GraphBounds.Top + kCursorHotWidth, legendWidth, legendHeight);
			
			// A legend that, with its 10 px inset, is wider than the plot area is not drawn at
			// all.
			if (legend.Left < GraphBounds.Left)
			{
				return;
			}
			if (legend.Top < GraphBounds.Top)
			{
				return;
			}
			
			context.DrawRoundedRectangle(new SolidColorBrush(LegendFillColor.ToColor()), MajorGridPen, legend, 8.0, 8.0);
			
			Point pt = new Point();
			Rect r = new Rect(legend.Left + 1, legend.Top + textStandoff + lineHeight - exp0.Height, legend.Width - 2, lineHeight);
			// Title text starts after a 6 px margin, the 32 px preview and another 6 px gap.
			pt.X = legend.Left + 6.0 + 32.0 + 6.0;
			pt.Y = legend.Top + textStandoff + 0.5 * lineHeight - 0.5 * exp0.Height - 1.0;
			int i = 1;

			foreach (CMPlot plot in VisiblePlots)
			{
				if (i++ > titlecount)
				{
					break; // no more room
				}

				string plotLegend = plot.Title;

				// The preview layers, in order, a filled swatch for filled plots, a sample line in
				// the plot's dash style, and the plot's marker at the middle of the preview.
				if (plot.FillFromZero)
				{
					// Line and Bar
					Rect r1 = new Rect(legend.Left + 6.0, r.Top, 32, 0.5 * lineHeight);
					CMColor color = plot.Color.Clone();
					color.Alpha = plot.Opacity;
					context.DrawRectangle(new SolidColorBrush(color.ToColor()), null, r1);
				}
				if (plot.LineStyle != CMLineStyle.kLineStyleNone)
				{
					Point p1 = new Point(legend.Left + 6.0, r.Top);
					Point p2 = new Point(p1.X + 32, p1.Y);
                    Pen lineStrokePen = new Pen(new SolidColorBrush(plot.Color.ToColor()), plot.LineWidth)
                    {
                        DashStyle = FromCMLineStyle(plot.LineStyle)
                    };

                    context.DrawLine(lineStrokePen, p1, p2);
				}
				if (plot.MarkerStyle != CMMarkerStyle.kMarkerStyleNone)
				{
					Point p1 = new Point(legend.Left + 6.0 + 16, r.Top);
					DrawMarkerAtPoint(context, p1, plot.MarkerStyle, plot.MarkerSize, plot.Color);
				}
				Font.MeasureString(plotLegend);
				context.DrawText(new FormattedText(plotLegend, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, Font.Typeface, Font.Size, new SolidColorBrush(Font.Color), VisualTreeHelper.GetDpi(this).PixelsPerDip), pt);
			
				pt.Y += lineHeight;
				r.Y += lineHeight;
			}
		}

		/// <summary>
		/// Positions every label at its data point in pixels, moves Top and Bottom labels onto the
		/// edge of the plot rectangle, and stores the result in label.Point. With
		/// HideOverlappingLabels, labels are tried from lowest data Y to highest. Each is drawn
		/// only if its frame from RectForPlotBounds misses the frames of those already drawn, so
		/// lower labels win.
		/// </summary>
		void DrawLabels(DrawingContext context, IList<CMPlotLabel> labels, Rect plotRect)
		{
			foreach (CMPlotLabel label in labels)
			{
				Point pt = ConvertPointToViewCoordinates(new Point(label.DataPoint.X, label.DataPoint.Y));

				// corner them if necessary
				switch (label.Alignment)
				{
					case CMLabelAlignment.Top:
						pt.Y = plotRect.Top;
						break;

					case CMLabelAlignment.Bottom:
						pt.Y = plotRect.Bottom;
						break;
						
					case CMLabelAlignment.Float:
						break;

				}

				label.Point = pt;
			}

			if (HideOverlappingLabels)
			{
				// sort bottom to top, and throw out overlapping labels
				List<CMPlotLabel> placedLabels = new List<CMPlotLabel>();
				CMPlotLabel[] sortedLabels = labels.ToArray();
				// Array.Sort is not stable, so labels with equal Y may be tried in any order.
				Array.Sort(sortedLabels, (label1, label2) =>
				{
					if (label1.DataPoint.Y > label2.DataPoint.Y) return 1;
					if (label1.DataPoint.Y < label2.DataPoint.Y) return -1;
					return 0;
				});

				foreach (CMPlotLabel label in sortedLabels)
				{
					bool collision = false;
					Rect labelFrame = RectForPlotBounds(plotRect, label);

					foreach (CMPlotLabel placedLabel in placedLabels)
					{
						if (labelFrame.IntersectsWith(placedLabel.Frame))
						{
							collision = true;
							break;
						}
					}

					if (collision == false)
					{
						DrawInRect(context, plotRect, label);
						placedLabels.Add(label);
					}
				}
			}
			else
			{
				foreach (CMPlotLabel label in labels)
				{
					DrawInRect(context, plotRect, label);
				}
			}
		}

		/// <summary>
		/// Returns null for null or empty text, which callers treat as a label with an arrow only.
		/// The units token is replaced with xAxisUnits, and a null xAxisUnits removes the token.
		/// </summary>
		FormattedText CreateAttributedStringWithFont(CMPlotLabel label, CMFont font, double magnification, string xAxisUnits)
		{
			string theString = label.Text;
			if (!string.IsNullOrEmpty(theString))
			{
				// replace "<XAxisUnits>" in places where appropriate
				if (theString.IndexOf(CMXAxisUnitsMetaString) != -1)
				{
					theString = theString.Replace(CMXAxisUnitsMetaString, xAxisUnits);
				}

				FormattedText aString = new FormattedText(theString, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, font.Typeface, font.Size, new SolidColorBrush(font.Color), VisualTreeHelper.GetDpi(this).PixelsPerDip);

				return aString;
			}

			return null;
		}

		/// <summary>
		/// Draws one label: an optional rounded frame, a leader line with an optional arrowhead,
		/// and the text. Here ptText is the point the arrow touches, just off the data point, and
		/// ptTip is the text origin. By default the text sits above the point with the arrow
		/// pointing down to it. Top alignment, and floating labels that would pass the plot's top
		/// edge, put the text below instead.
		/// </summary>
		void DrawInRect(DrawingContext context, Rect bounds, CMPlotLabel label)
		{
			// Labels whose x lies outside the plot are not drawn.
			if (label.Point.X < bounds.Left || label.Point.X > bounds.Right)
			{
				return; // not visible
			}

			Pen boxPen = new Pen(new SolidColorBrush(label.Color.ToColor()), 1);
			Pen boxShadow = new Pen(Brushes.White, 2);
			Pen arrow = new Pen(new SolidColorBrush(label.Color.ToColor()), ArrowLineWidth);
			arrow.LineJoin = PenLineJoin.Round;
			Pen arrowOutline = new Pen(new SolidColorBrush(OutlineColor.ToColor()), ArrowLineWidth + kPlotLabelOutlinePenWidth);
			arrowOutline.LineJoin = PenLineJoin.Round;
			Point ptText = new Point();
			Point ptTip = new Point();
			ptTip.X = label.Point.X;

			Size textSize = new Size();

			bool tipBelow = true; // label above tip
			bool labelIsPositioned = false;

			Point ptTipSave = label.Point;

			// create attributed text

			CMFont labelFont = new CMFont(Font.FamilyName)
			{
				FamilyTypeface = Font.FamilyTypeface,
				Size = Font.Size,
				Color = label.Color.ToColor()
			};

			FormattedText attributedString = CreateAttributedStringWithFont(label, labelFont, 1.0, XAxisUnits);

			if (attributedString != null)
			{
				labelIsPositioned = true;
				textSize.Width = attributedString.Width;
				// Text height is padded by 20%, the same padding RectForPlotBounds uses.
				textSize.Height = attributedString.Height * 1.2;
			}

			// extentH is the label's vertical extent: the text height, or its width when the text
			// is rotated.
			double extentH;
			if (label.Rotate)
			{
				extentH = textSize.Width;
			}
			else
			{
				extentH = textSize.Height;
			}

			ptTip.X = ptTipSave.X;
			// Default placement, text above the point. For a point at y = 100, extentH 20, shaft 7
			// and head 5, ptTip.Y = 100 - 10 - 20 - 12 = 58 and ptText.Y = 58 + 5 + 20 + 12 = 95,
			// so the arrow ends 5 px above the point and the text starts at 58.
			ptTip.Y = ptTipSave.Y - kCursorHotWidth - extentH - ArrowShaftLength - ArrowHeadLength;
			ptText.X = ptTipSave.X;
			ptText.Y = ptTip.Y + kPlotLabelStandoff + extentH + ArrowShaftLength + ArrowHeadLength;

			if (label.Alignment == CMLabelAlignment.Top)
			{
				if (textSize.Width > 0)
				{
					// Top labels hang below the edge: the arrow point sits 5 px under it, and the
					// text starts 17 px (standoff, shaft and head) further down.
					ptText.Y = ptTipSave.Y + kPlotLabelStandoff;
					ptTip.Y = ptText.Y + kPlotLabelStandoff + ArrowShaftLength + ArrowHeadLength;
				}
				else
				{
					ptText.Y = ptTipSave.Y + kPlotLabelStandoff;
					ptTip.Y = ptText.Y + kPlotLabelStandoff + ArrowShaftLength + ArrowHeadLength;
				}
				tipBelow = false;
			}
			else if (label.Alignment == CMLabelAlignment.Bottom)
			{
				// below node, above bounds
				if (textSize.Width > 0)
				{
					ptTip.Y = ptTipSave.Y - kCursorHotWidth - extentH - ArrowShaftLength - ArrowHeadLength;
					ptText.Y = ptTip.Y + kPlotLabelStandoff + extentH + ArrowShaftLength + ArrowHeadLength;
				}
				else
				{
					ptTip.Y = ptTipSave.Y - kCursorHotWidth - extentH - ArrowShaftLength - ArrowHeadLength;
					ptText.Y = ptTip.Y + kPlotLabelStandoff + extentH + ArrowShaftLength + ArrowHeadLength;
				}
				tipBelow = true;
			}
			else
			{
				// A floating label flips below the point when its text top would pass the plot's
				// top edge; FloatBelow labels always flip.
				if (label.Alignment != CMLabelAlignment.FloatBelow)
				{
					double tipPointY;
					if (extentH > 0)
					{
						tipPointY = ptTip.Y - kPlotLabelStandoff;
					}
					else
					{
						tipPointY = ptTip.Y;
					}

					if (tipPointY < bounds.Top)
					{
						tipBelow = false;
					}
				}
				else
				{
					tipBelow = false;
				}

				if (tipBelow == false)
				{
					// For text below the point, a point above the plot is treated as sitting on
					// the top edge.
					if (ptTipSave.Y < bounds.Top)
					{
						ptTipSave.Y = bounds.Top;
					}

					ptText.Y = ptTipSave.Y + kPlotLabelStandoff;
					ptTip.Y = ptText.Y + ArrowHeadLength + ArrowShaftLength + kPlotLabelStandoff + extentH;

					if (ptTip.Y + textSize.Height > bounds.Bottom)
					{
						double delta = bounds.Bottom - ptTip.Y;
						ptTip.Y += delta;
						ptText.Y += delta;
					}

					// Subtracting the same extent added above leaves the text starting 17 px
					// (standoff, shaft, head) below the arrow point.
					if (label.Rotate)
					{
						ptTip.Y -= textSize.Width;
					}
					else
					{
						ptTip.Y -= textSize.Height;
					}

				}
			}

			Rect? labelIconSurroundRect = null;

			// The frame is the text box grown by kCursorHotWidth in both directions, starting 5 px
			// above the text origin and centred on the point's x; for rotated text, width and
			// height are swapped. It is drawn only when ShowFrame is set.
			if (labelIsPositioned)
			{
				Point labelOrigin = ptTip;
				Size labelSize = textSize;

				labelSize.Width += kCursorHotWidth;
				labelSize.Height += kCursorHotWidth;

				labelOrigin.Y -= kPlotLabelStandoff;

				Rect r2;
				if (label.Rotate)
				{
					labelOrigin.X -= 0.5 * labelSize.Height;
					r2 = new Rect(labelOrigin.X, labelOrigin.Y, labelSize.Height, labelSize.Width);
				}
				else
				{
					labelOrigin.X -= 0.5 * labelSize.Width;
					r2 = new Rect(labelOrigin.X, labelOrigin.Y, labelSize.Width, labelSize.Height);
				}

				if (label.ShowFrame)
				{
					labelIconSurroundRect = r2;
				}
			}

			if (labelIconSurroundRect != null)
			{
				context.DrawRoundedRectangle(Brushes.White, arrow, labelIconSurroundRect.Value, 4, 4);
			}

			// arrow
			double sign = 1;
			// sign -1 sends the leader up from ptText when the text is above; +1 sends it down.
			if (tipBelow)
			{
				sign = -1;
			}

			StreamGeometry arrowheadLeader = new StreamGeometry();

			using (StreamGeometryContext geometryContext = arrowheadLeader.Open())
			{
				geometryContext.BeginFigure(ptText, true, true);
				Point ptEnd = new Point();

				ptEnd.X = ptText.X;
				ptEnd.Y = ptText.Y + (ArrowHeadLength + ArrowShaftLength) * sign;
				geometryContext.LineTo(ptEnd, true, true);
			}

			Geometry leaderGeom = arrowheadLeader;

			// The arrowhead is an open V with its point at ptText, ArrowHeadRadius to each side
			// and ArrowHeadLength deep.
			if (label.ShowArrowHead)
			{
				StreamGeometry arrowheadTip = new StreamGeometry();
				using (StreamGeometryContext geometryContext = arrowheadTip.Open())
				{
					Point ptEnd = new Point();

					ptEnd.X = ptText.X - ArrowHeadRadius;
					ptEnd.Y = ptText.Y + ArrowHeadLength * sign;
					geometryContext.BeginFigure(ptEnd, true, false);
					geometryContext.LineTo(ptText, true, true);
					ptEnd.X += 2.0 * ArrowHeadRadius;
					geometryContext.LineTo(ptEnd, true, true);
				}

				GeometryGroup combined = new GeometryGroup();
				combined.Children.Add(arrowheadLeader);
				combined.Children.Add(arrowheadTip);
				leaderGeom = combined;
			}

			// With ShowOutline, a wider pen in OutlineColor is drawn first as a halo behind the
			// leader.
			if (label.ShowOutline)
			{
				context.DrawGeometry(null, arrowOutline, leaderGeom);
			}
			context.DrawGeometry(null, arrow, leaderGeom);
			if (labelIsPositioned)
			{
				if (label.Rotate)
				{
					ptTip.X -= 0.5 * attributedString.Height;
					ptTip.Y += textSize.Width;
				}
				else
				{
					ptTip.X -= 0.5 * textSize.Width;
				}

				// Pops the clip the caller pushed so label text may extend past the plot area; the
				// PushClip at the end of this block restores it. Both happen only for labels with
				// text, and the frame and arrow, drawn earlier, stay clipped.
				context.Pop();

				// Rotated text is turned 270 degrees about its origin so it reads bottom to top;
				// the origin was moved down by the text width above, so the turned text rises back
				// over the arrow.
				if (label.Rotate)
				{
					context.PushTransform(new RotateTransform(270, ptTip.X, ptTip.Y));
				}

				if (label.ShowOutline)
				{
					// The halo is the text's outline geometry scaled up 5% about its centre,
					// filled white and stroked with a 2 px white pen, and drawn before the text
					// itself.
					Geometry t = attributedString.BuildGeometry(ptTip);

					context.PushTransform(new ScaleTransform(1.05, 1.05, ptTip.X + t.Bounds.Width * 0.5, ptTip.Y + t.Bounds.Height * 0.5));
					context.DrawGeometry(Brushes.White, boxShadow, t);
					context.Pop();
				}
				context.DrawText(attributedString, ptTip);
				if (label.Rotate)
				{
					context.Pop();
				}
				context.PushClip(new RectangleGeometry(GraphBounds));
			}
		}

		/// <summary>
		/// Computes the box used for overlap tests and also stores it in label.Frame: the text size
		/// plus room for the arrow and frame margin, centred on the x of label.Point and starting
		/// kPlotLabelStandoff below it. A label without text reserves only the arrowhead's width
		/// and the leader's length.
		/// </summary>
		Rect RectForPlotBounds(Rect bounds, CMPlotLabel label)
		{
			// This method is used with CMPlotLabels that have their Point value set.
			// It then calculates the box relative to that point.

			Size labelSize = new Size();
			if (string.IsNullOrEmpty(label.Text) == false)
			{
				Size textSize = new Size();

				// copied from DrawInRect()
				FormattedText attributedString = CreateAttributedStringWithFont(label, Font, 1.0, XAxisUnits);

				if (attributedString != null)
				{
					textSize.Width = attributedString.Width;
				}

				textSize.Height = 1.2 * attributedString.Height;

				// room where the arrow goes, plus the bottom half of the icon
				Size arrowSize = new Size(kCursorHotWidth, ArrowHeadLength + ArrowShaftLength + kCursorHotWidth);

				// rotated?
				if (label.Rotate)
				{
					labelSize.Width = arrowSize.Width + textSize.Height;
					labelSize.Height = arrowSize.Height + textSize.Width;
				}
				else
				{
					// For text 40 × 15, the padded height is 18; unrotated, the box is 10 + 40 =
					// 50 wide and 22 + 18 = 40 tall, where 22 is head 5 + shaft 7 + margin 10.
					labelSize.Width = arrowSize.Width + textSize.Width;
					labelSize.Height = arrowSize.Height + textSize.Height;
				}
			}
			else
			{
				labelSize.Width = 2.0 * ArrowHeadRadius;
				labelSize.Height = ArrowHeadLength + ArrowShaftLength;
			}

			Rect result = new Rect(label.Point.X - 0.5 * labelSize.Width, label.Point.Y + kPlotLabelStandoff, labelSize.Width, labelSize.Height);

			// Don't make any part of the result Rect stay above bounds.Top:
			double boundsTop = bounds.Top;
			if (result.Top < boundsTop)
			{
				// move it down until the top is fixed
				result.Y = label.Point.Y + kPlotLabelStandoff;
				if (result.Top > boundsTop)
				{
					result.Y = boundsTop;
				}
			}

			label.Frame = result;
			return result;
		}

		#region Calculations

		/// <summary>
		/// Reserves margins around the plot area from the size of "999.99" in the label font: 6 px
		/// left, plus two text heights and 6 px of gaps when Y labels show; 12 px right; 6 px
		/// bottom, plus the same allowance when X labels show; and a top of 12 px or twice the
		/// title height, whichever is larger. With a text height of 16 and both label sets shown,
		/// the plot is inset 44 left, 12 right, 44 bottom and at least 12 top.
		/// </summary>
		Rect CalculateGraphBounds()
		{
			Size exp0 = Font.MeasureString("999.99");
			
			double titleHeight = 0;
			if (ShowPlotTitle)
			{
				if (!string.IsNullOrEmpty(PlotTitle))
				{
					Size titleSize = TitleFont.MeasureString(PlotTitle);
					titleHeight = 2.0 * titleSize.Height;
				}
			}

			double origLeftEdge = 6.0;
			double leftEdge = origLeftEdge;

			if (ShowYAxisLabels)
			{
				leftEdge += 2.0 + exp0.Height + 2.0 + exp0.Height + 2.0; // exponent is slightly smaller
			}
			double rightEdge = kReferenceLabelFontPointSize;

			double bottomEdge = 6.0;
			double origTopEdge = kReferenceLabelFontPointSize;
			double topEdge = origTopEdge;

			if (ShowXAxisLabels)
			{
				bottomEdge += 2.0 + exp0.Height + 2.0 + exp0.Height + 2.0;
			}

			if (topEdge <  titleHeight)
			{
				topEdge = titleHeight;
			}
			// The Rect is built at full control size and then resized, so only the position from
			// the first two arguments carries over.
			return new Rect(leftEdge, topEdge, this.ActualWidth, this.ActualHeight)
			{
				Size = new Size(this.ActualWidth - (leftEdge + rightEdge), this.ActualHeight - (bottomEdge + topEdge))
			};
		}

		/// <summary>
		/// Maps x to a pixel column. The Y it returns is the middle of the data range in data
		/// units, not a pixel; callers in this class read only X.
		/// </summary>
		protected Point PointForXValue(double x)
		{
			return new Point(GraphBounds.Left + (x - XMin) * XScale, 0.5 * (YMin + YMax));
		}

		/// <summary>
		/// Linear data-to-pixel mapping that ignores the log Y mode. With Left 44, Bottom 300, XMin
		/// 0, XScale 2, YMin 0 and YScale 3, the point (50, 10) maps to (144, 270).
		/// </summary>
		protected Point PointForXValue(double x, double y)
		{
			return new Point(GraphBounds.Left + (x - XMin) * XScale, GraphBounds.Bottom - (y - YMin) * YScale);
		}

		/// <summary>
		/// Inverse of the X mapping; on a reversed axis XScale is negative, and pixels still map
		/// back into the reversed data range.
		/// </summary>
		protected double XValueForPoint(double x)
		{
			return ((x - GraphBounds.Left) / XScale) + XMin;
		}

		protected double YValueForPoint(double y)
		{
			return -((y - GraphBounds.Bottom) / YScale) + YMin;
		}
		#endregion

		/// <summary>
		/// Data-to-pixel conversion that follows the log Y mode. In log mode, the height above the
		/// bottom edge is YScale times log10(1 + (y - YMin)), and values at or below YMin stay on
		/// the bottom edge.
		/// </summary>
		protected Point ConvertPointToViewCoordinates(Point pt)
		{
			double px = GraphBounds.Left + XScale * (pt.X - XMin);
			double py = GraphBounds.Bottom;
			if (logarithmicYAxis)
			{
				if (pt.Y > YMin)
				{
					py -= YScale * Math.Log10(1 + (pt.Y - YMin));
				}
			}
			else
			{
				py -= (pt.Y - YMin) * YScale;
			}

			return new Point(px, py);
		}

		/// <summary>
		/// Pixel-to-data conversion, used for double-click notifications.
		/// </summary>
		protected Point ConvertPointFromViewCoordinates(Point p)
		{
			double px = ((p.X - GraphBounds.Left) / XScale) + XMin;
			double py = -((p.Y - GraphBounds.Bottom) / YScale) + YMin;
			if (logarithmicYAxis)
			{
				py = Math.Pow(10.0, (-py + GraphBounds.Bottom) / YScale) + YMin - 1.0;
			}

			return new Point(px, py);
		}

		#region Draw Cursor

		/// <summary>
		/// The X readout sits in a panel below the point, with its arrow pointing up at the axis.
		/// </summary>
		void DrawCursorTextBelowPoint(DrawingContext context, string text, Point arrowPoint)
		{
			DrawCursorText(context, text, arrowPoint, false, false, kCursorTextSize);
		}

		/// <summary>
		/// Y readouts use the panel-above layout rotated 270 degrees about the point, which turns
		/// the panel to lie left of the point with the text reading bottom to top.
		/// </summary>
		void DrawCursorTextLeftOfPoint(DrawingContext context, string text, Point arrowPoint)
		{
			DrawCursorText(context, text, arrowPoint, true, true, kCursorTextSize);
		}

		/// <summary>
		/// Draws a callout panel: a triangle with its tip at arrowTip, joined to a rectangle one
		/// gap away. The shape is filled once with a shade gradient and once more, shrunk by about
		/// 2 px, with a lighter gradient so a thin rim shows, and white text is centred in the
		/// panel. The gap is 7 px for fonts below kReferenceLabelFontPointSize and scales with size
		/// above it, so size 18 gives 10.5 px and an arrow 15.75 px wide.
		/// </summary>
		void DrawCursorText(DrawingContext context, string taggedText, Point arrowTip, bool labelAbove, bool rotate, double fontSize)
		{
			// The panel colours are greys made from white by ChangeLightness: shade 0.75,
			// highlight 0.15, top 0.5 and bottom 0.25 of full brightness; the text itself stays
			// white.
			CMColor textcolor = new CMColor(1, 1, 1, 1);
			ChangeLightness(textcolor, 0.3);

			// make a darker version of the result for shading
			CMColor shade = ChangeLightness(textcolor, 0.75);

			// and make a less heavy version to cast on the result
			CMColor highlight = ChangeLightness(textcolor, 0.15);
			CMColor labelpanelOutline = new CMColor(0, 1, 0, 1);
			CMColor top = ChangeLightness(textcolor, 0.5);
			CMColor bottom = ChangeLightness(textcolor, 0.25);

			var font = new CMFont(Font.Typeface.FontFamily.FamilyNames.First().Value) { Size = fontSize };
			Size s = font.MeasureString(taggedText);

			double textWidth = s.Width;
			// The panel is 1.9 text heights tall and padded by half that height on each side of
			// the text.
			double textHeight = s.Height * 1.9;

			double hExt = 0.5 * textHeight;
			double gap = font.Size < kReferenceLabelFontPointSize ? 7 : 7 * font.Size / kReferenceLabelFontPointSize;
			double arrowW = 1.5 * gap;
			double labelWidth = hExt + textWidth + hExt;

			StreamGeometry arrow = new StreamGeometry();
			using (StreamGeometryContext path = arrow.Open())
			{
				Point pt = new Point();

				if (labelAbove == false)
				{
					pt.X = arrowTip.X + 0.5 * arrowW;
					pt.Y = arrowTip.Y + gap;
					path.BeginFigure(pt, true, true);
					pt = arrowTip;
					path.LineTo(pt, true, true);
					pt.X -= 0.5 * arrowW;
					pt.Y += gap;
					path.LineTo(pt, true, true);
				}
				else
				{
					pt.X = arrowTip.X + 0.5 * arrowW;
					pt.Y = arrowTip.Y - gap;
					path.BeginFigure(pt, true, true);
					pt = arrowTip;
					path.LineTo(pt, true, true);
					pt.X -= 0.5 * arrowW;
					pt.Y -= gap;
					path.LineTo(pt, true, true);
				}
			}

			Rect labelRect = new Rect(arrowTip.X - 0.5 * labelWidth, !labelAbove ? arrowTip.Y + gap : arrowTip.Y - gap - textHeight, labelWidth, textHeight);
			RectangleGeometry label = new RectangleGeometry(labelRect);

			CombinedGeometry combined = new CombinedGeometry(arrow, label);

			// A LinearGradientBrush with angle 90 runs its gradient from top to bottom.
			LinearGradientBrush brushA = new LinearGradientBrush(top.ToColor(), bottom.ToColor(), 90.0);
			LinearGradientBrush brushB = new LinearGradientBrush(shade.ToColor(), highlight.ToColor(), 90.0);

			if (rotate)
			{
				context.PushTransform(new RotateTransform(270, arrowTip.X, arrowTip.Y));
			}

			context.DrawGeometry(brushB, null, combined);

			if (rotate)
			{
				context.Pop();
			}

			if (rotate)
			{
				context.PushTransform(new RotateTransform(270, arrowTip.X, arrowTip.Y));
			}

			// The inner pass scales the combined shape by 1 - 2 / size about the panel's top-left
			// and shifts it by half the shrink; for a shape 100 px wide, the scale is 0.98 and the
			// shift 1 px.
			double scaleFactorX = 1 - 2 / combined.Bounds.Width;
			double scaleFactorY = 1 - 2 / combined.Bounds.Height;
			context.PushTransform(new ScaleTransform(scaleFactorX, scaleFactorY, labelRect.Left, labelRect.Top));
			double translateX = (1 - scaleFactorX) * combined.Bounds.Width * 0.5;
			double translateY = (1 - scaleFactorY) * combined.Bounds.Height * 0.5;
			context.PushTransform(new TranslateTransform(translateX, translateY));
			context.DrawGeometry(brushA, null, combined);
			context.Pop();
			context.Pop();

			if (rotate)
			{
				context.Pop();
			}

			// place the text inside the label panel
			Point textOrigin = new Point();
			textOrigin.X = arrowTip.X - 0.5 * textWidth;
			double halfTextHeight = s.Height * 0.5;
			if (!labelAbove)
			{
				textOrigin.Y = arrowTip.Y + gap + halfTextHeight;
			}
			else
			{
				textOrigin.Y = arrowTip.Y - gap - textHeight + halfTextHeight;
			}

			TransformGroup textTransform = new TransformGroup();
			// For rotated text, the group rotates first and then moves to arrowTip, and the text
			// is drawn relative to arrowTip, so the net effect is a rotation about arrowTip that
			// matches the panel.
			if (rotate)
			{
				textTransform.Children.Add(new RotateTransform(270));
				textTransform.Children.Add(new TranslateTransform(arrowTip.X, arrowTip.Y));
				context.PushTransform(textTransform);
				context.DrawText(new FormattedText(taggedText, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, font.Typeface, font.Size, new SolidColorBrush(textcolor.ToColor()), VisualTreeHelper.GetDpi(this).PixelsPerDip), new Point(textOrigin.X - arrowTip.X, textOrigin.Y - arrowTip.Y));
			}
			else
			{
				textTransform.Children.Add(new TranslateTransform(textOrigin.X, textOrigin.Y));
				context.PushTransform(textTransform);
				context.DrawText(new FormattedText(taggedText, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, font.Typeface, font.Size, new SolidColorBrush(textcolor.ToColor()), VisualTreeHelper.GetDpi(this).PixelsPerDip), new Point());
			}
			context.Pop();
		}
		#endregion

		/// <summary>
		/// Channels go to FromScRgb, so WPF reads them as scRGB floats, nominally 0 to 1.
		/// </summary>
		Color FromCMColor(CMColor cmcolor)
		{
			return Color.FromScRgb((float)cmcolor.Alpha, (float)cmcolor.Red, (float)cmcolor.Green, (float)cmcolor.Blue);
		}

		#region Utilities

		DashStyle FromCMLineStyle(CMLineStyle lineStyle)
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
			}

			return null;
		}

		/// <summary>
		/// Grid lines are black at 15% alpha.
		/// </summary>
		CMColor CalculateGridColor()
		{
			return new CMColor(0, 0, 0, 0.15);
		}

		/// <summary>
		/// Returns a new colour with red, green and blue scaled by coef and alpha kept; a coef
		/// below 1 darkens.
		/// </summary>
		public static CMColor ChangeLightness(CMColor color, double coef)
		{
			return new CMColor(color.Red * coef, color.Green * coef, color.Blue * coef, color.Alpha);
		} 
		#endregion

		#region Input Handling

		/// <summary>
		/// A click inside the plot shows the cursor at the clicked x; clicks in the margins change
		/// nothing.
		/// </summary>
		protected virtual void OnSingleLeftClick(MouseButtonEventArgs e)
		{
			Point pos = e.GetPosition(this);
			if (GraphBounds.Contains(pos))
			{
				ShowCursor = true;
				XCursor = XValueForPoint(pos.X);
				InvalidateVisual();
			}
		}


		/// <summary>
		/// Handles a left press. A double-click goes to DoubleClickAtPoint. A single press on the
		/// hot strip of a visible, in-range cursor starts a drag and captures the mouse, so moves
		/// and the release arrive even outside the control. A press elsewhere while the cursor
		/// shows moves it there and then hides it, so clicking away dismisses the cursor; with no
		/// visible cursor, the press shows one. Nothing is handled while PlotView is disabled.
		/// </summary>
		protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
		{
			if (!PlotView.Enabled)
			{
				return;
			}

			Point pos = e.GetPosition(this);
			if (e.ClickCount > 1)
			{
				DoubleClickAtPoint(pos);
			}
			else
			{
				DragCursor = false;
				// Either orientation of the X range counts, so the test also holds on a reversed
				// axis.
				bool cursorIsValid = XCursor >= Math.Min(XMin, XMax) && XCursor <= Math.Max(XMin, XMax);
				if (ShowCursor && cursorIsValid)
				{
					if (CursorHotRect().Contains(pos))
					{
						DragCursor = true;
						CaptureMouse();
					}
					else
					{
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
		/// Ends any drag, releases capture and repaints.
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

		/// <summary>
		/// Mouse.OverrideCursor applies to the whole application, so the hover pointer is reset on
		/// leaving unless a drag is still running.
		/// </summary>
		protected override void OnMouseLeave(MouseEventArgs e)
		{
			base.OnMouseLeave(e);
			if (!DragCursor)
				Mouse.OverrideCursor = null;
		}

		/// <summary>
		/// While dragging, XCursor follows the pointer even past the plot edges, and DrawCursor
		/// clamps it on the next render. Otherwise the resize pointer shows while the mouse hovers
		/// over the cursor's hot strip.
		/// </summary>
		protected override void OnMouseMove(MouseEventArgs e)
		{
			if (!PlotView.Enabled)
			{
				return;
			}

			Point pos = e.GetPosition(this);
			if (ShowCursor && DragCursor)
			{
				XCursor = XValueForPoint(pos.X);

				InvalidateVisual();
			}
			else if (ShowCursor)
			{
				if (CursorHotRect().Contains(pos))
				{
					Mouse.OverrideCursor = Cursors.SizeWE;
				}
				else
				{
					Mouse.OverrideCursor = null;
				}
			}
			e.Handled = true;
		}

		/// <summary>
		/// Passes a double-click inside the plot to PlotView in data coordinates; outside the plot
		/// it is ignored.
		/// </summary>
		protected void DoubleClickAtPoint(Point mousePos)
		{
			if (GraphBounds.Contains(mousePos))
			{
				Point offsetLocation = ConvertPointFromViewCoordinates(mousePos);
				PlotView.DoubleClickNotification(offsetLocation);
			}
		}

		const int MOUSEWHEELDELTA = 120;	// the Win32 value of MOUSEWHEELDELTA on the reference platform
		/// <summary>
		/// Multiplier on the last render time that sets the minimum gap between accepted wheel
		/// steps.
		/// </summary>
		const double kDiffractionPlotTimeSafetyFactor = 1.5;
		DateTime SaveTouchTime;
		double SaveDeltaY;

		/// <summary>
		/// Throttles wheel zoom to the render speed: an event acts only if more than 1.5 times the
		/// last render time has passed since the last accepted one, so 60 ms after a 40 ms render.
		/// Each accepted step calls ExpandYWithFactor with 1.1 for a positive delta, 0.9 for a
		/// negative one, and 1 for zero. Events in between only update SaveDeltaY.
		/// </summary>
		protected override void OnMouseWheel(MouseWheelEventArgs e)
		{
			double newYHeight = (1 + e.Delta / MOUSEWHEELDELTA) * SaveDeltaY;
			if ((DateTime.Now - SaveTouchTime).TotalMilliseconds > kDiffractionPlotTimeSafetyFactor * PlotTime.TotalMilliseconds)
			{
				// Always zoom the Y axis!
				double factor = newYHeight / GraphBounds.Height;
				PlotView.ExpandYWithFactor(1 + Math.Sign(e.Delta) * 0.1);
				SaveTouchTime = DateTime.Now;
				SaveDeltaY = 1.0;
			}
			else
			{
				SaveDeltaY = newYHeight;
			}
		}
		#endregion
	}
}
