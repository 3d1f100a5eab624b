/*
 * Hosts one child element over an adorned element at one of eight dock positions, lets the user
 * drag it with a Thumb and snaps it to the nearest dock position on release. Subclasses supply
 * Inset, MaxDeltaCen and DockChoice storage, assign Child and Thumb, and then call Init.
 * CurrentPosition, the child's top-left in the adorned element's coordinates, is shared by
 * dragging, arranging and docking. It is null until the first placement. A size change in either
 * the adorned element or the child re-docks the child to the current DockChoice.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using AlreDor.Model;
using System.Windows.Controls.Primitives;

namespace AlreDor.View {
    public abstract class DockableAdorner: Adorner {
        protected abstract Thickness Inset { get; }
        protected abstract double MaxDeltaCen { get; }
        protected abstract CMDockChoice DockChoice { get; set; }
        protected abstract void DockChoiceChange(CMDockChoice dockChoice);
        private FrameworkElement _AdornedElement;
        private FrameworkElement _Child;
        /// <summary>
        /// While this is null, ArrangeOverride arranges nothing and the Loaded handler does the
        /// first placement. DragDelta and NearestCorner read Value, so both require a placement to
        /// have happened first.
        /// </summary>
        private Point? CurrentPosition;
        protected Thumb Thumb;
        public DockableAdorner(FrameworkElement adornedElement)
            : base(adornedElement) {
            IsHitTestVisible = true;
            _AdornedElement = adornedElement;
            CurrentPosition = null;
            _AdornedElement.SizeChanged += _InternalAdornedElement_SizeChanged;
            Loaded += (s, e) => {
                // Child is dereferenced here, so a subclass must assign Child before the adorner
                // loads.
                Child.SizeChanged += Child_SizeChanged;
                if (!CurrentPosition.HasValue) {
                    UpdatePosition();
                }
            };
            Focusable = false;
        }

        /// <summary>
        /// Must be called after Thumb is assigned; without a Thumb it throws. Each call adds
        /// another set of handlers.
        /// </summary>
        protected void Init() {
            if (Thumb != null) {
                this.MouseLeftButtonDown += (s, ev) => {
                    // Re-raises the press on the Thumb so that a press on the adorner can start
                    // the Thumb's drag.
                    Thumb.RaiseEvent(ev);
                };
                Thumb.DragDelta += (s, ev) => {
                    double left = CurrentPosition.Value.X + ev.HorizontalChange;
                    double top = CurrentPosition.Value.Y + ev.VerticalChange;
                    // Positions change only once the adorner is loaded, when the adorned element's
                    // size is known.
                    if (IsLoaded) {
                        SetPosition(left, top);
                    }
                };
                Thumb.DragCompleted += (s, ev) => {
                    // On release the child snaps to the closest dock position; DockChoiceChange
                    // runs only when that position differs from the current one.
                    CMDockChoice? nearestCorner = NearestCorner();
                    if (nearestCorner != DockChoice) {
                        DockChoiceChange(nearestCorner.Value);
                    }
                    UpdatePosition();
                };
            }
            else {
                throw new Exception("Dockable Adorner needs a Thumb");
            }
        }

        /// <summary>
        /// Clamps the child to stay wholly inside the adorned element and arranges it there. With a
        /// 400 wide element and a 100 wide child, x = 350 becomes 300. Insets are not applied here.
        /// </summary>
        private void SetPosition(double x, double y) {
            if (x < 0) {
                x = 0;
            }
            else if (x + _Child.DesiredSize.Width > _AdornedElement.ActualWidth) {
                x = _AdornedElement.ActualWidth - _Child.DesiredSize.Width;
            }
            if (y < 0) {
                y = 0;
            }
            else if (y + _Child.DesiredSize.Height > _AdornedElement.ActualHeight) {
                y = _AdornedElement.ActualHeight - _Child.DesiredSize.Height;
            }
            _Child.Arrange(new Rect(x, y, _Child.DesiredSize.Width, _Child.DesiredSize.Height));
            CurrentPosition = new Point(x, y);
        }

        private void Child_SizeChanged(object sender, SizeChangedEventArgs e) {
            UpdatePosition();
        }

        private void _InternalAdornedElement_SizeChanged(object sender, SizeChangedEventArgs e) {
            UpdatePosition();
        }

        /// <summary>
        /// Snaps to the frame for the current DockChoice and records its location as the new
        /// CurrentPosition.
        /// </summary>
        protected void UpdatePosition() {
            Rect frame = CalculateFrameWithSize(Child.DesiredSize);
            CurrentPosition = frame.Location;
            Child.Arrange(frame);
        }

        /// <summary>
        /// Example: a 400 by 300 element, a 100 by 50 child and zero inset give BottomRight (300,
        /// 250) and MiddleLeft (0, 125). Right and bottom insets are added, not subtracted. A
        /// DockChoice not listed leaves the location at (0, 0).
        /// </summary>
        private Rect CalculateFrameWithSize(Size newSize) {
            Rect frame = new Rect(newSize);
            switch (DockChoice) {
                case CMDockChoice.kLegendDockChoiceTopLeft:
                    frame.Location = new Point(0 + Inset.Left, 0 + Inset.Top);
                    break;
                case CMDockChoice.kLegendDockChoiceMiddleLeft:
                    frame.Location = new Point(0 + Inset.Left, _AdornedElement.ActualHeight * 0.5 - newSize.Height * 0.5);
                    break;
                case CMDockChoice.kLegendDockChoiceBottomLeft:
                    frame.Location = new Point(0 + Inset.Left, _AdornedElement.ActualHeight - newSize.Height + Inset.Bottom);
                    break;
                case CMDockChoice.kLegendDockChoiceTopCentre:
                    frame.Location = new Point(_AdornedElement.ActualWidth * 0.5 - newSize.Width * 0.5, 0 + Inset.Top);
                    break;
                case CMDockChoice.kLegendDockChoiceBottomCentre:
                    frame.Location = new Point(_AdornedElement.ActualWidth * 0.5 - newSize.Width * 0.5, _AdornedElement.ActualHeight - newSize.Height + Inset.Bottom);
                    break;
                case CMDockChoice.kLegendDockChoiceTopRight:
                    frame.Location = new Point(_AdornedElement.ActualWidth - newSize.Width + Inset.Right, 0 + Inset.Top);
                    break;
                case CMDockChoice.kLegendDockChoiceMiddleRight:
                    frame.Location = new Point(_AdornedElement.ActualWidth - newSize.Width + Inset.Right, _AdornedElement.ActualHeight * 0.5 - newSize.Height * 0.5);
                    break;
                case CMDockChoice.kLegendDockChoiceBottomRight:
                    frame.Location = new Point(_AdornedElement.ActualWidth - newSize.Width + Inset.Right, _AdornedElement.ActualHeight - newSize.Height + Inset.Bottom);
                    break;
            }
            return frame;
        }

        /// <summary>
        /// First picks a row by comparing distances to the top, the vertical centre and the bottom,
        /// then a column. Example: a 400 by 300 element and a 100 by 50 child at (150, 10) give
        /// distTop 10, distCenY 115 and distBottom 240, so the top row. distCenX is 0, below
        /// MaxDeltaCen, so TopCentre. Each branch assigns a value, so the result is never null.
        /// </summary>
        private CMDockChoice? NearestCorner() {
            CMDockChoice? dockChoice = null;
            Rect boundsArea = new Rect(new Size(_AdornedElement.ActualWidth, _AdornedElement.ActualHeight));
            Rect LegendRect = new Rect(CurrentPosition.Value, Child.DesiredSize);
            double distLeft = LegendRect.Left;
            double distCenX = Math.Abs(boundsArea.Width * 0.5 - (LegendRect.Left + LegendRect.Width * 0.5));
            double distRight = boundsArea.Right - LegendRect.Right;
            double distBottom = Math.Abs(boundsArea.Bottom - LegendRect.Bottom);
            double distCenY = Math.Abs(boundsArea.Height * 0.5 - (LegendRect.Top + LegendRect.Height * 0.5));
            double distTop = Math.Abs(LegendRect.Top - boundsArea.Top);
            // Strict comparisons send ties to the later branches; a child equally far from top and
            // bottom lands in the bottom row.
            if (distTop < distBottom && distTop < distCenY) {
                if (distCenX < MaxDeltaCen) {
                    dockChoice = CMDockChoice.kLegendDockChoiceTopCentre;
                }
                else if (distLeft < distRight) {
                    dockChoice = CMDockChoice.kLegendDockChoiceTopLeft;
                }
                else {
                    dockChoice = CMDockChoice.kLegendDockChoiceTopRight;
                }
            }
            else if (distCenY < distTop && distCenY < distBottom) {
                // The middle row has no centre option; it picks only left or right.
                if (distLeft < distRight) {
                    dockChoice = CMDockChoice.kLegendDockChoiceMiddleLeft;
                }
                else {
                    dockChoice = CMDockChoice.kLegendDockChoiceMiddleRight;
                }
            }
            else {
                if (distCenX < MaxDeltaCen) {
                    dockChoice = CMDockChoice.kLegendDockChoiceBottomCentre;
                }
                else if (distLeft < distRight) {
                    dockChoice = CMDockChoice.kLegendDockChoiceBottomLeft;
                }
                else {
                    dockChoice = CMDockChoice.kLegendDockChoiceBottomRight;
                }
            }
            return dockChoice;
        }

        /// <summary>
        /// Exactly one visual child is reported, so Child must be set before WPF walks the visual
        /// tree.
        /// </summary>
        protected override int VisualChildrenCount {
            get {
                return 1;
            }
        }

        protected override Visual GetVisualChild(int index) {
            if (index != 0)
                throw new ArgumentOutOfRangeException();

            return _Child;
        }
        
        public FrameworkElement Child {
            get {
                return _Child;
            }

            set {
                if (_Child != null) {
                    RemoveVisualChild(_Child);
                }
                _Child = value;
                if (_Child != null) {
                    AddVisualChild(_Child);
                }
            }
        }

        protected override Size MeasureOverride(Size constraint) {
            // The child gets the full constraint, so DesiredSize reflects its unclipped size; the
            // adorner's own size comes from the base class.
            _Child.Measure(constraint);
            return base.MeasureOverride(constraint);
        }

        /// <summary>
        /// After load, if the nearest dock position no longer matches DockChoice, as after
        /// DockChoice is changed elsewhere, only CurrentPosition is moved to the dock frame.
        /// Otherwise the child is clamped and arranged at its current position.
        /// </summary>
        protected override Size ArrangeOverride(Size finalSize) {
            if (!CurrentPosition.HasValue)
                return finalSize;
            double left = CurrentPosition.Value.X;
            double top = CurrentPosition.Value.Y;

            if (IsLoaded) {
                CMDockChoice? nearestCorner = NearestCorner();
                if (nearestCorner != DockChoice) {
                    Rect frame = CalculateFrameWithSize(Child.DesiredSize);
                    CurrentPosition = frame.Location;
                }
                else {
                    SetPosition(left, top);
                }
            }
            return finalSize;
        }

        /// <summary>
        /// Hook for subclasses; the base does nothing. LegendAdorner overrides it.
        /// </summary>
        protected virtual void OnDockChoiceChanged() {
        }
    }
}
