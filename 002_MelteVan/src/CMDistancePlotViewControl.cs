/*
 * Turns mouse input on a distance plot into panning and zooming of its CMDistancePlotView. When
 * the base's DragCursor is off, a left click captures the mouse and starts a drag. Each mouse move
 * during the drag converts pixel movement into x units and scrolls, and releasing the button ends
 * the drag. The wheel zooms x with Control held and y otherwise, but only after enough time has
 * passed since the last accepted wheel step. Wheel events inside that wait only store scaled
 * deltas.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using CMUtils;

namespace MelteVan
{
  public class CMDistancePlotViewControl : CMPlotViewControl
  {
    private const double TouchTimeThreshold = 1.5;

    private CMDistancePlotView DistancePlotView
    {
      get { return PlotView as CMDistancePlotView; }
    }

    private bool Dragging;
    private double DragStartPosition;
    private double DragDeltaX;
    private DateTime DragTime;
    private Cursor HandCursor = new Cursor(Application.GetResourceStream(new Uri("pack://application:,,,/MelteVan;Component/Resources/CMRotateFistCursor.cur")).Stream, true);
    private const int MOUSEWHEELDELTA = 120;
    private const double kDiffractionPlotTimeSafetyFactor = 1.5;
    private DateTime SaveTouchTime;
    protected double SaveDeltaX;
    private double SaveDeltaY;

    public CMDistancePlotViewControl() : base()
    {
      SaveDeltaX = 1.0;
    }

    protected override void OnSingleLeftClick(MouseButtonEventArgs e)
    {
      if (!DragCursor)
      {
          Dragging = true;
          CaptureMouse();
          DragStartPosition = e.GetPosition(this).X;
          DragDeltaX = 0;
          DragTime = DateTime.Now;
      }
       base.OnSingleLeftClick(e);
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
      var p = e.GetPosition(this);
      Dragging = false;
      if (!DragCursor) { Mouse.OverrideCursor = null; }
      base.OnMouseLeftButtonUp(e);
    }

      protected override void OnMouseMove(System.Windows.Input.MouseEventArgs e)
    {
      var p = e.GetPosition(this);
      if (Dragging)
      {
          Mouse.OverrideCursor = HandCursor;
        // Movement is measured from the previous move, not the drag start, and negated, so
        // dragging right moves the view toward smaller x. For example, an x span of 10 over a
        // 500-pixel graph turns a 50-pixel drag right into a scroll of -1.
        var dx = (p.X - DragStartPosition);
        DragStartPosition = p.X;
        var dxPlot = -(XMax - XMin) / GraphBounds.Width * dx + DragDeltaX;
        if (Math.Abs(dxPlot) > 0)
        {
          var now = DateTime.Now;
          DistancePlotView.ScrollX(dxPlot);
          DragTime = now;
          DragDeltaX = 0;
        }
      }
      else
      {
        base.OnMouseMove(e);
      }
      e.Handled = true;
    }


    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
      var dx = SaveDeltaX * (1 + (e.Delta / MOUSEWHEELDELTA));
      var dy = (1 + (e.Delta / MOUSEWHEELDELTA)) * SaveDeltaY;
      // A wheel step is accepted only when more than TouchTimeThreshold (1.5) times
      // PlotTime.Milliseconds has elapsed since SaveTouchTime.
      if ((DateTime.Now - SaveTouchTime).TotalMilliseconds > TouchTimeThreshold * PlotTime.Milliseconds)
      {

        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            var x = e.GetPosition(this).X;
            var xmin = this.PointForXValue(XMin).X;
            x -= xmin;
            // The zoom center is the cursor's fraction across the graph, measured from the XMin
            // pixel. One notch gives a factor of 1.1 forward or 0.9 backward.
            DistancePlotView.ExpandXWithFactor(1 + Math.Sign(e.Delta)*0.1, x/GraphBounds.Width);
        }
        else
        {
            var hFrac = dy / GraphBounds.Height;
            PlotView.ExpandYWithFactor(1 + Math.Sign(e.Delta)*0.1);
        }
        SaveTouchTime = DateTime.Now;
        SaveDeltaX = 1.0;
        SaveDeltaY = 1.0;
      }
      else
      {
        SaveDeltaX = dx;
        SaveDeltaY = dy;
      }
    }
  }
}
