/*
 * Adds horizontal zoom and scroll to a distance plot, keeping its visible x range between XMinPlot
 * and XMaxPlot inside the limits XMinLimitPlot to XMaxLimitPlot. CMDistancePlotView stores the raw
 * limits XMinLimit and XMaxLimit and exposes them in plot order, swapped when the x axis is
 * reversed. The x extension methods clamp against those plot-order limits. ZoomIn, ZoomOut,
 * ScrollLeft and ScrollRight apply fixed step sizes through the extension methods, and any call
 * that changes the range ends with InvalidateVisual to redraw.
 */
using System;
using System.Windows;
using CMUtils;

namespace MelteVan
{
  internal static class CMPlotExtensions
  {
    /// <summary>
    /// Zooms x by magnification about a point at fraction cenFrac of the visible range, where 0 is
    /// XMinPlot and 1 is XMaxPlot; values above 1 zoom in. It does nothing when asked to zoom out
    /// while the view already spans the limits, or to zoom in to less than a thousandth of the
    /// limit span.
    /// </summary>
    public static void ExpandXWithFactor(this CMDistancePlotView plotView, double magnification, double cenFrac)
    {
      // Do not allow user to attempt to zoom out beyond the limits range.
      if ((magnification < 1.0) && (plotView.XMinPlot <= plotView.XMinLimitPlot) && (plotView.XMaxPlot >= plotView.XMaxLimitPlot))
      {
        return;
      }
      var newRange = Math.Abs(plotView.XMax - plotView.XMin) / magnification;
      if (newRange < Math.Abs(plotView.XMaxLimit - plotView.XMinLimit) / 1000)
      {
        return;
      }
      // Example: range 0 to 10, cenFrac 0.5 and magnification 2 give cen 5, x 5 and a new XMinPlot
      // of 2.5. With XMax - XMin also 10 the new range is 5, so XMaxPlot becomes 7.5 and the
      // center stays at 5.
      var cen = cenFrac * plotView.XMaxPlot + (1.0 - cenFrac) * plotView.XMinPlot;
      var x = cen - plotView.XMinPlot;
      plotView.XMinPlot = (cen) - (x / magnification);
      if (plotView.XMinPlot < plotView.XMinLimitPlot)
      {
        plotView.XMinPlot = plotView.XMinLimitPlot;
      }
      plotView.XMaxPlot = plotView.XMinPlot + newRange;
      // If the right edge overshoots, the window slides left against the upper limit. It is then
      // cut at the lower limit if it is wider than the limits allow.
      if (plotView.XMaxPlot > plotView.XMaxLimitPlot)
      {
        plotView.XMaxPlot = plotView.XMaxLimitPlot;
        plotView.XMinPlot = plotView.XMaxPlot - newRange;
        if (plotView.XMinPlot < plotView.XMinLimitPlot)
        {
            plotView.XMinPlot = plotView.XMinLimitPlot;
        }
      }
      plotView.InvalidateVisual();
    }

    public static void ExpandYWithFactor(this CMPlotView plotView, double magnification)
    {
        // Only YMax changes, divided by the factor: 1.1 lowers YMax by about 9%, which stretches
        // the data upward. A factor within machine epsilon of 1 does nothing.
        if (Math.Abs(magnification - 1.0) > MathExtension.MachineEpsilon)
        {
            plotView.YMax /= magnification;
            plotView.InvalidateVisual();
        }
    }

    /// <summary>
    /// Shifts both visible bounds by deltaX in x units. The shift is trimmed so the window stops at
    /// the limit it is moving toward, and if even the trimmed shift would push the other edge past
    /// its limit, nothing moves.
    /// </summary>
    public static void ScrollX(this CMDistancePlotView plotView, double deltaX)
    {
        var f = deltaX;
        if (deltaX > 0.0)
        {
          // We are scrolling right.
          if (plotView.XMax + deltaX > plotView.XMaxLimitPlot)
          {
            // Example: XMax 9, upper limit 10 and deltaX 3 trim f to 1.
            f = plotView.XMaxLimitPlot - plotView.XMax;
            // Handle over-scroll.
            if (plotView.XMin + f < plotView.XMinLimitPlot)
            {
              f = 0.0;
            }
          }
        }
        else if (deltaX< 0.0)
        {
          // We are scrolling left.
          if (plotView.XMin + deltaX < plotView.XMinLimitPlot)
          {
            f = plotView.XMinLimitPlot - plotView.XMin;
            // Handle over-scroll.
            if (plotView.XMax + f > plotView.XMaxLimitPlot)
            {
              f = 0.0;
            }
          }
        }
        if (Math.Abs(f) > MathExtension.MachineEpsilon)
        {
          plotView.XMinPlot += f;
          plotView.XMaxPlot += f;
          plotView.InvalidateVisual();
        }
    }

  }

  public class CMDistancePlotView: CMPlotView
  {
      private double _xMinLimit;
      public double XMinLimit
      {
          get { return _xMinLimit; }
          set
          {
              if (_xMinLimit == value) { return; }
              _xMinLimit = value;
              // Both plot-order limits are announced when either raw limit changes, because which
              // raw value each one returns depends on the axis direction.
              OnPropertyChanged(P.XMinLimitPlot);
              OnPropertyChanged(P.XMaxLimitPlot);
              OnPropertyChanged(P.XMinLimit);
          }
      }

      private double _xMaxLimit;
      public double XMaxLimit
      {
          get { return _xMaxLimit; }
          set
          {
              if (_xMaxLimit == value) { return; }
              _xMaxLimit = value;
              OnPropertyChanged(P.XMinLimitPlot);
              OnPropertyChanged(P.XMaxLimitPlot);
              OnPropertyChanged(P.XMaxLimit);
          }
      }


    public CMDistancePlotView() : base()
    {
      XMinLimit = XMin;
      // The upper limit starts at twice the initial XMax, which leaves room to scroll past the
      // starting range.
      XMaxLimit = XMax*2;
      ShowYCursor = true;
    }

    private const double kZoomFraction = 0.05;
    private const double kScrollFraction = 0.01;

    public void ZoomOut()
    {
        // Zoom-out uses 0.95 / 1.05, about 0.905, so one zoom-out step shrinks the magnification a
        // little more than one zoom-in step of 1.05 grows it.
        double magnification = (1 - kZoomFraction) / (1.0 + kZoomFraction);
        // We want to zoom at the center, which is at fraction 0.5.
        this.ExpandXWithFactor(magnification, 0.5);
    }

    public void ZoomIn()
    {
        double magnification = 1.0 + kZoomFraction;
        this.ExpandXWithFactor(magnification,0.5);
    }
    public void ScrollLeft()
    {
        // Each scroll step is 1% of the current x span.
        var dxPlot = kScrollFraction * (XMax - XMin);
        this.ScrollX(-dxPlot);
    }

    public void ScrollRight()
    {
        var dxPlot = kScrollFraction * (XMax - XMin);
        this.ScrollX(dxPlot);
    }
    
    public double XMinLimitPlot
    {
        get
        {
            if (this.IsXAxisReversed)
            {
                return XMaxLimit;
            }
            else
            {
                return XMinLimit;
            }
        }
    }
    public double XMaxLimitPlot
    {
        get
        {
            if (this.IsXAxisReversed)
            {
                return XMinLimit;
            }
            else
            {
                return XMaxLimit;
            }
        }
    }
  }

}
