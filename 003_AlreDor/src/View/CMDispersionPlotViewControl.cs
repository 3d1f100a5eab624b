/*
 * A plot control for dispersion curves. It owns a CMDispersionPlotView, and while the cursor is
 * shown with a plot selected, Up and Down move the selection to another plot. A single left click
 * does one of four things: it selects the plot nearest the click and puts the x cursor there, it
 * starts dragging the cursor, it clears the selection, or it passes the click on to the base
 * handler. PlotAtPoint picks the visible plot closest in y at the clicked x, within a fixed pixel
 * radius.
 */
using MelteVan;
using AlreDor.ViewModel;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;


namespace AlreDor.View {
    public class CMDispersionPlotViewControl : CMPlotViewControlBase {
        /// <summary>
        /// Hit radius in screen units; PlotAtPoint turns it into data units by dividing by YScale.
        /// </summary>
        const double CMDispersionsPointHotRadius = 10;

        #region Properties

        CMDispersionPlotView DispersionPlotView => PlotView as CMDispersionPlotView;

        #endregion
        
        public CMDispersionPlotViewControl() {
            PlotView = new CMDispersionPlotView();
        }

        #region keyboard and mouse

        protected override void OnPreviewKeyDown(KeyEventArgs e) {
            // Switching plots only makes sense with a current selection and at least two plots;
            // otherwise the key goes straight to the base handler.
            if (ShowCursor && DispersionPlotView.SelectedPlot != null && Plots != null && Plots.Count > 1 ) {
                if (e.Key == Key.Up) {
                    DispersionPlotView.SelectHigherPlot();
                } else if (e.Key == Key.Down) {
                    DispersionPlotView.SelectLowerPlot();
                }
            }
            base.OnPreviewKeyDown(e);
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e) {
            // When the plot view is disabled, the method returns before setting e.Handled, so the
            // click is left unhandled.
            if (!PlotView.Enabled) return;

            var mousePos = e.GetPosition(this);

            if (e.ClickCount > 1) {
                DoubleClickAtPoint(mousePos);
            } else {
                // Cleared on every single click, so a drag only continues if this click lands on
                // the cursor's hot area.
                DragCursor = false;
                // Checks that the cursor lies inside the axis range whichever way round XMin and
                // XMax are, so a reversed axis also works.
                bool cursorPresent = (XCursor >= Math.Min(XMin, XMax) && XCursor <= Math.Max(XMin, XMax));
                var plot = PlotAtPoint(mousePos);


                if (plot != null) {
                    DispersionPlotView.SelectedPlot = plot;
                    ShowCursor = true;
                    XCursor = XValueForPoint(mousePos.X);
                    InvalidateVisual();
                    DispersionPlotView.PointSelectedNotification();
                } else if (ShowCursor && cursorPresent) {
                    if (CursorHotRect().Contains(mousePos)) {
                        DragCursor = true;
                        // Capturing keeps mouse events coming to this control while the cursor is
                        // dragged outside it.
                        CaptureMouse();
                    } else {
                        DispersionPlotView.SelectedPlot = null;
                        ShowCursor = false;
                        InvalidateVisual();
                        DispersionPlotView.PointDeselectedNotification();
                    }
                } else {
                    OnSingleLeftClick(e);
                }
            }
            // Marked handled on every enabled click, including the ones passed to
            // OnSingleLeftClick.
            e.Handled = true;
        }

        #endregion

        CMPlot PlotAtPoint(Point mousePos) {
            var xVal = XValueForPoint(mousePos.X);
            var yVal = YValueForPoint(mousePos.Y);

            // For example, with YScale at 50 the hot zone is 10 / 50 = 0.2 data units.
            double deltaYHotZone = CMDispersionsPointHotRadius / YScale;

            CMPlot closestPlot = null;

            double minDelta = double.MaxValue;
            foreach (var plot in VisiblePlots) {
                double deltaY = Math.Abs(plot.YValueAtX(xVal) - yVal);
                // A strict comparison means that on a tie the earlier plot in VisiblePlots wins;
                // with no visible plots minDelta stays at MaxValue and null is returned.
                if (deltaY < minDelta) {
                    minDelta = deltaY;
                    closestPlot = plot;
                }
            }

            if (minDelta < deltaYHotZone) {
                return closestPlot;
            } else {
                return null;
            }
        }


    }
}
