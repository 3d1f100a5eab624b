/*
 * Shows arbitrary content in a speech-bubble popup whose arrow points at its PlacementTarget, and
 * optionally lets the user drag it free. Setting IsShow to true opens it, and closing resets
 * IsShow, CanBeOpen and IsDetached. On opening it centres itself over the target, compares screen
 * positions to decide whether it sits above or below, and works out how far the arrow must shift;
 * ResizeWindow then draws the outline into UIPath. A zero-sized Thumb receives the popup's
 * left-button presses so dragging moves it, and the first drag turns it into a detached rounded
 * rectangle with a close button.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace MelteVan
{
    public partial class CMPopupWindow : Popup
    {
        /// <summary>
        /// True when the popup ended up above its target, which puts the arrow on the bottom edge.
        /// </summary>
        private bool IsTopPlacement;
        private Thumb Thumb;
        /// <summary>
        /// Horizontal shift of the arrow tip from the middle of the outline, in WPF units; positive
        /// moves it right.
        /// </summary>
        private double ArrowOffset;

        /// <summary>
        /// Subtracted from each side of RootLayout's actual size to get the drawn outline's size.
        /// </summary>
        private static readonly Thickness ContentMargin = new Thickness(14);
        private static readonly Thickness CloseMargin = new Thickness(5);

        /// <summary>
        /// Height of the arrow; the margins and outline heights below are derived from it.
        /// </summary>
        private const int ArrowSize = 15;
        /// <summary>
        /// Half the arrow's base: the base runs from tip X minus 10 to tip X plus 10.
        /// </summary>
        private const int ArrowWidth = 10;
        private const int ShadowRadius = 5;
        private const int CornerRadius = 6;

        public object Content
        {
            get => GetValue(ContentProperty);
            set => SetValue(ContentProperty, value);
        }
        public static readonly DependencyProperty ContentProperty = DependencyProperty.Register(
            "Content", typeof(object), typeof(CMPopupWindow), new PropertyMetadata(null, OnContentChangedCallback));

        /// <summary>
        /// The new value is cast to FrameworkElement, so null passes through but a
        /// non-FrameworkElement value throws InvalidCastException.
        /// </summary>
        public static void OnContentChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is CMPopupWindow control)
            {
                FrameworkElement content = (FrameworkElement)e.NewValue;
                control.TheContent.Content = content;
            }
        }

        public bool IsShow
        {
            get => (bool)GetValue(IsShowProperty);
            set => SetValue(IsShowProperty, value);
        }
        public static readonly DependencyProperty IsShowProperty = DependencyProperty.Register(
            "IsShow", typeof(bool), typeof(CMPopupWindow), new PropertyMetadata(false, OnIsShowChangedCallback));

        /// <summary>
        /// Only opens the popup; setting IsShow to false does not close it.
        /// </summary>
        public static void OnIsShowChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if ((d is CMPopupWindow control) && (bool)e.NewValue && (!control.IsOpen))
            {
                //if this is true and the popup window is not already open
                //we open it
               
                control.IsOpen = true;
            }
            
        }

        public bool CanDetach
        {
            get => (bool)GetValue(CanDetachProperty);
            set => SetValue(CanDetachProperty, value);
        }
        public static readonly DependencyProperty CanDetachProperty = DependencyProperty.Register(
            "CanDetach", typeof(bool), typeof(CMPopupWindow), new PropertyMetadata(true, OnCanDetachChangedCallback));
        public static void OnCanDetachChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is CMPopupWindow control)
            {
                control.CanDetachChanged((bool)e.NewValue);
            }
        }

        public bool IsDetached
        {
            get => (bool)GetValue(IsDetachedProperty);
            set => SetValue(IsDetachedProperty, value);
        }
        public static readonly DependencyProperty IsDetachedProperty = DependencyProperty.Register(
            "IsDetached", typeof(bool), typeof(CMPopupWindow), new PropertyMetadata(false));

        /// <summary>
        /// Written here only: false while the popup is open, true once it is closed or detached.
        /// </summary>
        public bool CanBeOpen
        {
            get => (bool)GetValue(CanBeOpenProperty);
            set => SetValue(CanBeOpenProperty, value);
        }
        public static readonly DependencyProperty CanBeOpenProperty = DependencyProperty.Register(
            "CanBeOpen", typeof(bool), typeof(CMPopupWindow), new PropertyMetadata(true));


        public CMPopupWindow()
        {
            this.InitializeComponent();

            this.Loaded += this.PopupWindow_Loaded;
            // Keeps IsShow in step when the popup closes by itself, so setting it to true again
            // reopens it.
            this.Closed += (s, e) => { this.IsShow = false; };
            this.IsDetached = false;            
            // With StaysOpen false, a click outside closes the popup until it is detached.
            StaysOpen = false;
            PopupAnimation = PopupAnimation.Slide;
        }

        protected override void OnOpened(System.EventArgs e)
        {
            base.OnOpened(e);
            // AddThumb does nothing if a thumb already exists.
            if (CanDetach)
            {
                this.AddThumb();
            }

            CanBeOpen = false;
          
            
            // Centres the popup on the target, e.g. RootLayout width 300 and target width 100 give
            // -(150 - 50) = -100.
            this.HorizontalOffset = -(this.RootLayout.ActualWidth * 0.5 - this.PlacementTarget.RenderSize.Width * 0.5);

            this.CloseButton.Visibility = Visibility.Hidden;

            //get the places the layout for the content and the target object lay
            Point layoutPos = VelriRia.WindowsUtil.ConvertPointToWPFUnits(RootLayout.PointToScreen(new Point(0, 0)));
            // Both points are converted to WPF units so they compare with each other and with
            // layout sizes.
            Point targetPos = VelriRia.WindowsUtil.ConvertPointToWPFUnits(this.PlacementTarget.PointToScreen(new Point(0, 0)));

            // A layout top above the target's top means the popup sits above it; the bottom margin
            // of 23 instead of 8 leaves room for the arrow.
            if (layoutPos.Y < targetPos.Y)
            {
                this.IsTopPlacement = true;
                this.Border.Margin = new Thickness(ArrowSize - 7, ArrowSize - 7, ArrowSize - 7, 2 * ArrowSize - 7);
                this.VerticalOffset = 7.5;
            }
            else
            {
                this.IsTopPlacement = false;
                this.Border.Margin = new Thickness(ArrowSize - 7, 2 * ArrowSize - 7, ArrowSize - 7, ArrowSize - 7);
                this.VerticalOffset = -7.5;
            }

            
            // Horizontal centres of the target and the layout, compared to decide the arrow shift.
            targetPos = VelriRia.WindowsUtil.ConvertPointToWPFUnits(this.PlacementTarget.PointToScreen(new Point(this.PlacementTarget.RenderSize.Width * 0.5, 0)));
            Point layoutCentre = VelriRia.WindowsUtil.ConvertPointToWPFUnits(RootLayout.PointToScreen(new Point(RootLayout.ActualWidth * 0.5, 0)));
            this.ArrowOffset = 0;
            // The popup was pushed left of centre, so the arrow moves right by the gap, e.g.
            // centres 400 and 460 give ArrowOffset 60.
            if (layoutCentre.X < targetPos.X)
            {
                //the centre of the RootLayout is to the left of the centre
                //of the target object
                //calc how far it is and set the offset to the same distance
                this.ArrowOffset = targetPos.X - layoutCentre.X;
            }
            else
            {
                // Where the popup's left edge would be if centred on the target; a negative X
                // means past the left screen edge, e.g. -40 gives ArrowOffset -41.
                targetPos = VelriRia.WindowsUtil.ConvertPointToWPFUnits(this.PlacementTarget.PointToScreen(new Point(this.PlacementTarget.RenderSize.Width * 0.5 - RootLayout.RenderSize.Width * 0.5, 0)));
                if (targetPos.X < 0)
                {
                    //dont want to go beyond the edge of the screen
                    this.ArrowOffset = targetPos.X - 1;
                }
            }

            this.ResizeWindow();

            //hook in an event handler to the content to allow for size changes in the content                
            ((FrameworkElement)this.TheContent.Content).SizeChanged += (s, ev) =>
                {
                    if (ev.PreviousSize != ev.NewSize)
                    {
                        this.ResizeWindow();
                    }
                };
        }

        /// <summary>
        /// Lets the popup be opened again and reattaches it.
        /// </summary>
        protected override void OnClosed(System.EventArgs e)
        {
            base.OnClosed(e);
            this.CanBeOpen = true;
            this.IsDetached = false;
        }
        /// <summary>
        /// Builds UIPath.Data as either a plain rounded rectangle or a rectangle joined with an
        /// arrow; returns early without a target because the arrow needs one.
        /// </summary>
        private void ResizeWindow()
        {
            if (this.PlacementTarget == null)
                return;

            // Outline size is RootLayout less 14 on each side, e.g. 300 x 200 gives 272 x 172.
            double height = (double)(this.RootLayout.ActualHeight) - ContentMargin.Top - ContentMargin.Bottom;
            double width = (double)(this.RootLayout.ActualWidth) - ContentMargin.Left - ContentMargin.Right;

            // The arrow base would reach the corner area; with width 272 this happens for
            // ArrowOffset of at least 110 or below -112, and the arrow is then dropped.
            bool tooFarRight = (width*0.5 + 1 + ArrowOffset + ArrowWidth) >= width - ArrowSize;
            bool tooFarLeft = (width*0.5 + 1 + ArrowOffset - ArrowWidth) < ArrowSize;

            if (this.IsDetached || tooFarRight || tooFarLeft)
            {
                // Plain rounded rectangle with no arrow, and no vertical nudge towards the target.
                this.UIPath.Data = new RectangleGeometry(new Rect(1, 1 , width , height - ArrowSize), CornerRadius, CornerRadius);
                this.Border.Margin = new Thickness(ArrowSize - 7);
                this.VerticalOffset = 0;

                if (this.IsDetached)
                {
                    this.CloseButton.Visibility = Visibility.Visible;
                }
            }
            else
            {
                // Above the target the tip points down at height - 1; below it the tip points up
                // at y = 1. The base sits one unit inside the rectangle's edge so the two shapes
                // overlap.
                var arrowPath = this.IsTopPlacement
                    ? this.BuildArrowPath(new Point(width*0.5 + ArrowOffset, height - 1), new Point(width*0.5 - ArrowWidth + ArrowOffset, height - ArrowSize), new Point(width*0.5 + ArrowWidth + ArrowOffset, height - ArrowSize))
                    : this.BuildArrowPath(new Point(width*0.5 + ArrowOffset, 1), new Point(width*0.5 - ArrowWidth + ArrowOffset, ArrowSize), new Point(width*0.5 + ArrowWidth + ArrowOffset, ArrowSize));

                var rectangle = this.IsTopPlacement
                    ? new RectangleGeometry(new Rect(1, 1, width, height - ArrowSize) , CornerRadius, CornerRadius)
                    : new RectangleGeometry(new Rect(1, ArrowSize, width, height - ArrowSize) , CornerRadius , CornerRadius);


                PathGeometry triangle = new PathGeometry(new List<PathFigure> { arrowPath });
                // Union merges the triangle and rectangle into one outline with no seam between
                // them.
                CombinedGeometry combined = new CombinedGeometry(GeometryCombineMode.Union, rectangle, triangle);
                this.UIPath.Data = combined;

                if (!this.IsTopPlacement)
                {
                    //dont want the close button
                    this.CloseButton.Visibility = Visibility.Hidden;
                }
            }
        }

        /// <summary>
        /// Closed triangle from the tip to the left and right base corners.
        /// </summary>
        private PathFigure BuildArrowPath(Point centre, Point left, Point right)
        {
            return new PathFigure(centre, new List<PathSegment> { new LineSegment(left, true), new LineSegment(right, true) }, true);
        }

        private void PopupWindow_Loaded(object sender, RoutedEventArgs e)
        {
            if (this.CanDetach)
            {
                this.AddThumb();
            }
        }

        /// <summary>
        /// The Thumb has zero size, but forwarding the popup's mouse-down to it starts its drag
        /// tracking, and each DragDelta moves the popup by the change.
        /// </summary>
        private void AddThumb()
        {
            if (this.Thumb == null)
            {
                this.Thumb = new Thumb { Width = 0, Height = 0 };
                this.RootLayout.Children.Add(this.Thumb);

                this.MouseLeftButtonDown += (s, ev) =>
                    {
                        this.Thumb?.RaiseEvent(ev);
                    };
                this.Thumb.DragDelta += (s, ev) =>
                    {
                        this.HorizontalOffset = this.HorizontalOffset + ev.HorizontalChange;
                        this.VerticalOffset = this.VerticalOffset + ev.VerticalChange;

                        // Only on the first drag: marks the popup detached, keeps it open on
                        // outside clicks and redraws it without the arrow, which also shows the
                        // close button.
                        if (!this.IsDetached)
                        {
                            this.IsDetached = true;
                            this.StaysOpen = true;
                            this.CanBeOpen = true;
                            this.ResizeWindow();
                        }
                    };
            }
        }

        /// <summary>
        /// After removal, the mouse-down handler's null check makes the forwarded press do nothing.
        /// </summary>
        private void CanDetachChanged(bool canDetach)
        {
            if (!canDetach)
            {
                if (this.Thumb != null)
                    this.RootLayout.Children.Remove(this.Thumb);

                this.Thumb = null;
            }
            else
                this.AddThumb();
        }
        /// <summary>
        /// Closes the popup and restores the attached defaults, then marks the click handled so it
        /// routes no further.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            this.IsOpen = false;
            this.IsShow = false;
            this.HorizontalOffset = this.VerticalOffset = 0;
            this.IsDetached = false;
            this.StaysOpen = false;
            this.CanBeOpen = true;

            e.Handled = true;
        }
    }
}
