/*
 * Shows a DepthParameters value as an editable six-point trapezoid of visibility against depth,
 * and writes user edits back into it. UpdateGraph turns the parameters into one plot whose X
 * values are 1 minus the stored positions. UpdateFromPoints reverses that mapping and assigns a
 * new DepthParameters, whose change callback calls UpdateGraph again, so every edit makes the full
 * round trip. Marker dragging, Ctrl or Shift with the wheel, and the shading all work on the first
 * plot's points, indexed 0 to 5 from left to right. The plain wheel changes DepthZoom instead.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using CMUtils;
using System.Windows.Interop;
using PropertyChanged;

namespace MelteVan
{
  /// <summary>
  /// Derived user control class (not shared) for rendering XY plots
  /// Loosely based on LabPlot
  /// </summary>
  public class CMDepthPlotViewControl : CMPlotViewControl
  {
    #region Dependency Properties
    /// <summary>
    /// Defaults to 0; OnMouseWheel keeps it within 0..1.
    /// </summary>
    public static readonly DependencyProperty DepthZoomProperty = DependencyProperty.Register(nameof(DepthZoom), typeof(double), typeof(CMDepthPlotViewControl), new PropertyMetadata(0.0));
    public double DepthZoom
    {
      get { return (double)GetValue(DepthZoomProperty); }
      set { SetValue(DepthZoomProperty, value); }
    }

    public static readonly DependencyProperty DepthParametersProperty = DependencyProperty.Register(nameof(DepthParameters), typeof(DepthParameters), typeof(CMDepthPlotViewControl), new PropertyMetadata(null, DepthParametersChangedCallback));
    public DepthParameters DepthParameters
    {
      get { return (DepthParameters)this.GetValue(DepthParametersProperty); }
      set { this.SetValue(DepthParametersProperty, value); }
    }
    /// <summary>
    /// Runs whenever the property gets a different reference; UpdateFromPoints always assigns a new
    /// instance, so every edit redraws.
    /// </summary>
    static void DepthParametersChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      (d as CMDepthPlotViewControl).UpdateGraph();
    }
    #endregion

    #region Private Properties

    /// <summary>
    /// True from a left press on a marker until the release; while it is true, mouse moves drag
    /// SelectedPoint.
    /// </summary>
    private bool IsPointSelected;
    /// <summary>
    /// Set only by MouseMoved, and only when it finds a hit.
    /// </summary>
    private int SelectedPoint; // 0 to 5

    #endregion

    #region Constructor

    /// <summary>
    /// Constructor -- set up defaults
    /// </summary>
    public CMDepthPlotViewControl()
      : base()
    {
      IsPointSelected = false;
      SelectedPoint = 0;

      // DepthParameters is still null here, so this returns at once; the plot first appears when
      // the property is set.
      UpdateGraph();
    }

    #endregion

    #region Public Methods

    /// <summary>
    /// Rebuilds the single plot from DepthParameters and fixes X to 0..1 with a Y maximum of 1,
    /// which the shading step and the drag limits rely on.
    /// </summary>
    public void UpdateGraph()
    {
      // Make sure we have something to show
      if (DepthParameters == null)
        return;

      // Create lines to draw
      PlotView.PlotTitle = "";
      PlotView.ShowPlotTitle = false;
      PlotView.XAxisLabel = "Depth";
      PlotView.XAxisUnits = "";
      PlotView.YAxisLabel = "Visibility";
      YMax = 1.0;
      XMin = 0;
      XMax = 1;
      FrameColor = new CMColor(31, 31, 31);
      ShowCursor = false;

      // Example: base upper 0.8, plateau upper 0.6, plateau lower 0.4 and base lower 0.2 give X
      // values 0, 0.2, 0.4, 0.6, 0.8 and 1; the two middle points sit at full visibility 1.
      Point[] pts = new[]
      {
        new Point(0,DepthParameters.DepthOpacityUpper),
        new Point(1-DepthParameters.DepthBaseUpper,DepthParameters.DepthOpacityUpper),
        new Point(1-DepthParameters.DepthPlateauUpper,1),
        new Point(1-DepthParameters.DepthPlateauLower,1),
        new Point(1-DepthParameters.DepthBaseLower,DepthParameters.DepthOpacityLower),
        new Point(1,DepthParameters.DepthOpacityLower)
      };

      var plot1 = new CMPlot();
      plot1.Points = pts.ToList();
      plot1.FillFromZero = false;
      plot1.Color = new CMColor(1.0, 0.0, 0.0, 1.0);
      plot1.Visible = true;
      plot1.MarkerSize = 6;
      plot1.MarkerStyle = CMMarkerStyle.kMarkerStyleCircleSolid;
      plot1.LineStyle = CMLineStyle.kLineStyleSolid;

      PlotView.Plots.Clear();
      PlotView.Plots.Add(plot1);

      this.InvalidateVisual();

    }
    /// <summary>
    /// Inverse of the mapping in UpdateGraph; it needs six points. Opacity is read only from points
    /// 0 and 5, so the Y values of points 1 and 4 survive only because the edit code keeps each
    /// pair equal.
    /// </summary>
    private void UpdateFromPoints(Point[] pts)
    {
      // Assigning the property fires DepthParametersChangedCallback, which rebuilds the plot
      // points from these values.
      DepthParameters = new DepthParameters()
      {
        DepthBaseLower = 1.0 - pts[4].X,
        DepthPlateauLower = 1.0 - pts[3].X,
        DepthPlateauUpper = 1.0 - pts[2].X,
        DepthBaseUpper = 1.0 - pts[1].X,
        DepthOpacityLower = pts[5].Y,
        DepthOpacityUpper = pts[0].Y,
        Name = "Custom"
      };
    }
    #endregion

    #region Overridden Methods

    /// <summary>
    /// Draws the shaded area under the plot, then the base plot
    /// </summary>
    /// <param name="context">Rendering context</param>
    protected override void DrawGraphForPlot(DrawingContext context, CMPlot plot)
    {
      // Saved so that the marker style changed in the disabled branch can be restored after the
      // base class draws.
      CMMarkerStyle mstyle = plot.MarkerStyle;

      if (this.IsEnabled)
      {
        // Because X spans 0..1, this makes one step per pixel column; a 500-pixel-wide graph steps
        // by 0.002.
        double resX = 1.0 / GraphBounds.Width; // X units per pixel

        float r = 0, g = 0, b = 1.0f;

        // To speed things up, step over the X range by fractions of the number of pixels in the X direction
        for (double xValue = XMin; xValue < XMax; xValue += resX)
        {
          double yValue = plot.YValueAtX(xValue);
          // Becomes the alpha of a blue fill; with YMin 0 and YMax 1, a curve value of 0.25 gives
          // a blue column at 25% alpha.
          float r1 = (float)((yValue - YMin) / (YMax - YMin));
          var point = PointForXValue(xValue, yValue);
          var height = GraphBounds.Bottom - point.Y;
          // Each one-pixel column runs from the curve down to the graph bottom; the height is
          // clamped to 0 when the point lies below the bottom.
          var rect = new Rect(point.X, point.Y, 1, height > 0 ? height : 0);
          context.DrawRectangle(new SolidColorBrush(Color.FromScRgb(r1, r, g, b)), null, rect);
        }
      }
      else
      {
        // When disabled, no shading is drawn and the markers are hidden for the base draw.
        plot.MarkerStyle = CMMarkerStyle.kMarkerStyleNone;
      }

      // Call the base class for markers
      base.DrawGraphForPlot(context, plot);
      // Restores the style so the hidden markers return once the control is enabled again.
      plot.MarkerStyle = mstyle;

    }
    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
      if (!IsEnabled) return;
      // Capturing the mouse keeps move and up events coming to this control while the pointer is
      // outside it during a drag.
      IsPointSelected = MouseMoved(e, ref SelectedPoint);
      if (IsPointSelected)
        CaptureMouse();
      e.Handled = true;
    }
    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
      if (!IsEnabled) return;
      IsPointSelected = false; // Mark as not selected
      ReleaseMouseCapture();
      e.Handled = true;
    }
    protected override void OnMouseLeave(MouseEventArgs e)
    {
      base.OnMouseLeave(e);
      // During a drag the override cursor is kept, because the captured pointer may leave and come
      // back.
      if (!IsPointSelected)
        Mouse.OverrideCursor = null;
    }
    protected override void OnMouseMove(MouseEventArgs e)
    {
      if (!IsEnabled) return;
      // Mouse is down - see if we are near a point on the graph
      if (IsPointSelected)
      {
        if (SelectedPoint < 0 || SelectedPoint >= 6)
          return;
        var mousept = e.GetPosition(this);
        var newpos = ConvertPointFromViewCoordinates(mousept);
        // Works on a copy; the changes reach the plot only through UpdateFromPoints and the
        // UpdateGraph call it triggers.
        var pts = new Point[PlotView.Plots.First().Points.Count];
        PlotView.Plots.First().Points.CopyTo(pts);

        #region Boundary Checks

        // Check 0..1 range
        if (newpos.X < XMin) newpos.X = XMin;
        else if (newpos.X > XMax) newpos.X = XMax;
        // Keeps the dragged point inside the axis ranges before the ordering rules below apply.
        if (newpos.Y < YMin) newpos.Y = YMin;
        else if (newpos.Y > YMax) newpos.Y = YMax;

        // Do not allow this point's X to go over a lower point's X
        if (SelectedPoint > 0 && newpos.X < pts[SelectedPoint - 1].X) newpos.X = pts[SelectedPoint - 1].X;
        // Do not allow this point's X to go under an upper point's X 
        if (SelectedPoint < 5 && newpos.X > pts[SelectedPoint + 1].X) newpos.X = pts[SelectedPoint + 1].X;

        switch (SelectedPoint)
        {
          // The outer points stay pinned at X 0 and X 1, and their Y is copied to points 1 and 4
          // so each shoulder stays flat.
          case 0:
            newpos.X = 0;
            pts[1].Y = newpos.Y;
            break;
          // A shoulder point moves both ways and carries point 0's Y with it.
          case 1:
            if (newpos.X > pts[2].X)
              newpos.X = pts[2].X;
            pts[0].Y = newpos.Y;
            break;
          // Plateau points slide only sideways, held at Y 1 and kept between their neighbours.
          case 2:
            if (newpos.X < pts[1].X)
              newpos.X = pts[1].X;
            else if (newpos.X > pts[3].X)
              newpos.X = pts[3].X;
            newpos.Y = 1.0;
            break;
          case 3:
            if (newpos.X < pts[2].X)
              newpos.X = pts[2].X;
            else if (newpos.X > pts[4].X)
              newpos.X = pts[4].X;
            newpos.Y = 1.0;
            break;
          case 4:
            if (newpos.X < pts[3].X)
              newpos.X = pts[3].X;
            else if (newpos.X > 1.0)
              newpos.X = 1.0;
            pts[5].Y = newpos.Y;
            break;
          case 5:
            pts[4].Y = newpos.Y;
            newpos.X = 1.0;
            break;
          default:
            break;
        }

        #endregion


        // Writes the adjusted position, after the partner updates above, so the pair values stay
        // consistent.
        pts[SelectedPoint] = newpos;

        // Update graphics
        UpdateFromPoints(pts);
        this.InvalidateVisual();
      }
      else
      {
        // While hovering, the cursor shows the allowed direction: vertical for the ends, free for
        // the shoulders, horizontal for the plateau.
        int selected = 0;
        if (MouseMoved(e, ref selected))
        {
          switch (selected)
          {
            case 0:
            case 5:
              Mouse.OverrideCursor = Cursors.SizeNS;
              break;
            case 1:
            case 4:
              Mouse.OverrideCursor = Cursors.Cross;
              break;
            case 2:
            case 3:
              Mouse.OverrideCursor = Cursors.SizeWE;
              break;
            default:
              Mouse.OverrideCursor = Cursors.No;
              break;
          }
        }
        else
          Mouse.OverrideCursor = null;
      }
      e.Handled = true;
    }
    /// <summary>
    /// Returns the index of the first point whose screen position lies within MarkerSize pixels of
    /// the mouse on both axes, which makes a square zone. whichPoint is left unchanged on a miss.
    /// Example: with MarkerSize 6 and a marker at (100,50), a mouse at (105,46) hits and one at
    /// (106,50) misses.
    /// </summary>
    private bool MouseMoved(MouseEventArgs e, ref int whichPoint)
    {
      if (!IsEnabled) return false;

      if (PlotView.Plots.Count == 0)
        return false;

      var plot = PlotView.Plots.First();
      var mousept = e.GetPosition(this);
      var markerSize = plot.MarkerSize;
      bool near = false;
      int ind = 0;

      foreach (Point pt in plot.Points)
      {
        var origpos = PointForXValue(pt.X, pt.Y);
        if (Math.Abs(origpos.X - mousept.X) < markerSize &&
            Math.Abs(origpos.Y - mousept.Y) < markerSize)
        {
          near = true;
          break;
        }

        ind += 1;
      }

      if (near)
        whichPoint = ind;

      return near;
    }
    /// <summary>
    /// With both modifiers held, the Ctrl branch wins because it is tested first.
    /// </summary>
    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
      if (!IsEnabled) return;
      if (e.Delta == 0)
        return;

      bool ctrlDown = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;
      bool shiftDown = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;

      // One forward notch (Delta 120) on a 400-pixel-wide control raises the zoom by 1/400 =
      // 0.0025.
      if (!ctrlDown && !shiftDown)
      {
        // Which way did the wheel go? Note 120 = one scroll
        double delta = e.Delta / 120 / this.ActualWidth;

        // Adjust the depth zoom
        var zoom = DepthZoom;
        zoom += delta;
        if (zoom > 1.0)
          zoom = 1.0;
        else if (zoom < 0.0)
          zoom = 0.0;

        DepthZoom = zoom;
      }
      // Control key -- move the left, right lines up and down -- this changes opacity
      else if (ctrlDown)
      {
        if (PlotView.Plots.Count == 0)
          return;
        // Get the current mouse position
        var pos = e.GetPosition(this);

        var pts = new Point[PlotView.Plots.First().Points.Count];
        PlotView.Plots.First().Points.CopyTo(pts);

        // The screen X of the two shoulders splits the control into left, middle and right zones,
        // and the pointer's zone picks which opacities change.
        var point1 = ConvertPointToViewCoordinates(pts[1]);
        var point2 = ConvertPointToViewCoordinates(pts[4]);

        // Get the change in height
        double heightChangeW = e.Delta / 120; // Whole wheel notches
        heightChangeW /= this.ActualHeight;
        // The sign is flipped, so one forward notch on a 300-pixel-tall control lowers each
        // affected Y by 1/300.
        heightChangeW *= -1.0;
        // Find out which of the three lines is closest based on X position
        if (pos.X < point1.X)
        {
          pts[0].Y += heightChangeW;
          pts[1].Y += heightChangeW;
        }
        else if (pos.X > point2.X)
        {
          pts[4].Y += heightChangeW;
          pts[5].Y += heightChangeW;
        }
        else
        {
          pts[0].Y += heightChangeW;
          pts[1].Y += heightChangeW;
          pts[4].Y += heightChangeW;
          pts[5].Y += heightChangeW;
        }

        // Make sure new heights are 0..1
        for (int i = 0; i < 6; i++)
        {
          // Only the shoulder pairs moved; the plateau points stay at 1 and pass this clamp
          // unchanged.
          if (pts[i].Y > 1.0)
            pts[i].Y = 1.0;
          else if (pts[i].Y < 0.0)
            pts[i].Y = 0.0;
        }
        UpdateFromPoints(pts);

        this.InvalidateVisual();
      }
      else if (shiftDown)
      {
        if (PlotView.Plots.Count == 0)
          return;
        // Get the current points
        var pts = new Point[PlotView.Plots.First().Points.Count];
        PlotView.Plots.First().Points.CopyTo(pts);

        // Change X of point 1 and 4, forming a trapezoid
        double wdelta = 0.5 * (pts[4].X - pts[1].X) * (e.Delta / 120 / this.ActualWidth);
        // Points 1 and 4 move apart by equal amounts. With shoulders at 0.2 and 0.8, one notch on
        // a 600-pixel-wide control gives 0.5 × 0.6 × 1/600 = 0.0005.
        pts[1].X -= wdelta;
        pts[4].X += wdelta;

        // Reassign points
        if (pts[1].X < pts[0].X)
          pts[1].X = pts[0].X;
        else if (pts[1].X > pts[2].X)
          pts[1].X = pts[2].X;

        // Keeps each shoulder between its outer point and its plateau point so the X order stays
        // valid.
        if (pts[4].X < pts[3].X)
          pts[4].X = pts[3].X;
        else if (pts[4].X > pts[5].X)
          pts[4].X = pts[5].X;

        UpdateFromPoints(pts);

        this.InvalidateVisual();
      }

      e.Handled = true;
    }
    #endregion
  }
}
