/*
 * Adorners that draw annotations over a view. An abstract base holds the annotation and draws its
 * two square selection handles. A line overlay maps fractional tip coordinates to screen points
 * and draws a plain line or arrowed shapes. A text overlay hosts a RichTextBox as its single
 * visual child and stores its content as RTF. OnRender writes screen points and handle rectangles
 * back into the annotation model, so those values reflect the last render. Update must run to size
 * the frame and place the text box inside it.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Input;

using MelteVan;
using VelriRia;
using AlreDor.ViewModel;
using AlreDor.Model;

namespace AlreDor.View.Overlays
{
    abstract partial class CMAnnotationOverlay : Adorner, IDisposable
    {
        /// <summary>
        /// Shared model object; subclasses expose it through typed properties that use an as-cast,
        /// which yields null for any other annotation type.
        /// </summary>
        public CMAnnotation Annotation { get; set; }

        //--------------------------------------------------- CMAnnotationOverlay ---------------------------------------------------

        public CMAnnotationOverlay(UIElement adornedElement) : base(adornedElement)
        {
            // Starts hit-test invisible so mouse input falls through to the adorned element; the
            // text overlay turns it on while editing.
            IsHitTestVisible = false;
        }

        /// <summary>
        /// A 6×6 square centred on the point; for example (10,20) gives the rectangle at (7,17)
        /// with size 6×6.
        /// </summary>
        protected Rect SelectionHandleCentredAtPoint(Point pt)
        {
            return new Rect(pt.X - 3.0, pt.Y - 3.0, 6.0, 6.0);
        }

        void DrawSelectionHandle(DrawingContext drawingContext, Rect rect)
        {
            drawingContext.DrawRectangle(Brushes.White, new Pen(Brushes.Black, (double)1.0), rect);
        }

        /// <summary>
        /// Draws the annotation's two selection handles where OnRender last placed them.
        /// </summary>
        protected void DrawSelectionHandles(DrawingContext drawingContext)
        {
            // Uses the rectangles stored on the annotation, which subclasses refresh in OnRender
            // only while the annotation is selected.
            DrawSelectionHandle(drawingContext, Annotation.SelectionHandleA);
            DrawSelectionHandle(drawingContext, Annotation.SelectionHandleB);
        }

        /// <summary>
        /// Empty by default; subclasses that attach handlers override it to detach them.
        /// </summary>
        public virtual void Dispose()
        {
        }
    }

    partial class CMAnnotationLineOverlay : CMAnnotationOverlay
    {
        public CMAnnotationLine AnnotationLine
        {
            get { return Annotation as CMAnnotationLine; }
            set { Annotation = value; }
        }

        public CMAnnotationLineOverlay(UIElement adornedElement) : base(adornedElement)
        {
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            // Brush is frozen; the pen starts at the line width and is thinned below when arrows
            // are drawn.
            SolidColorBrush stroke_brush = new SolidColorBrush(AnnotationLine.StrokeColor.ToColor());
            stroke_brush.Freeze();
            Pen stroke_pen = new Pen(stroke_brush, AnnotationLine.LineWidth);
            Rect view_frame = new Rect(AdornedElement.RenderSize);

            Point pt_a, pt_b;
            // TipA and TipB are fractions of the view. The resulting screen points are stored back
            // on the annotation as PointA and PointB.
            pt_a = ScreenPointForFractionalPoint(AnnotationLine.TipA, view_frame);
            AnnotationLine.PointA = pt_a;
            pt_b = ScreenPointForFractionalPoint(AnnotationLine.TipB, view_frame);
            AnnotationLine.PointB = pt_b;

            if (AnnotationLine.HasArrowA || AnnotationLine.HasArrowB)
            {
                // draw line with arrow(s)
                StreamGeometry geom_a = null;
                StreamGeometry geom_b = null;

                // With arrows at both ends, each arrow runs from the midpoint to its own tip, so
                // the two meet in the middle. For example, A=(0,0) and B=(100,0) share the base
                // (50,0). With a single arrow, its base is moved to the opposite end below.
                Point arrow_base = new Point(0.5 * pt_a.X + 0.5 * pt_b.X, 0.5 * pt_a.Y + 0.5 * pt_b.Y);
                // Arrows are filled shapes that are already a full line width across, so the
                // outline pen is half as thick.
                stroke_pen.Thickness = AnnotationLine.LineWidth / 2.0;

                if (AnnotationLine.HasArrowA)
                {
                    if (!AnnotationLine.HasArrowB)
                        arrow_base = pt_b;
                    geom_a = ArrowFromPoint(arrow_base, pt_a);
                }
                if (AnnotationLine.HasArrowB)
                {
                    if (!AnnotationLine.HasArrowA)
                        arrow_base = pt_a;
                    geom_b = ArrowFromPoint(arrow_base, pt_b);
                }

                if (AnnotationLine.HasArrowA && AnnotationLine.HasArrowB)
                {
                    // CombinedGeometry's default Union mode merges both arrow halves into one
                    // shape, drawn with a single call.
                    CombinedGeometry combinedGeometry = new CombinedGeometry(geom_a, geom_b);
                    drawingContext.DrawGeometry(stroke_brush, stroke_pen, combinedGeometry);
                }
                else
                {
                    if (AnnotationLine.HasArrowA)
                        drawingContext.DrawGeometry(stroke_brush, stroke_pen, geom_a);
                    else
                        drawingContext.DrawGeometry(stroke_brush, stroke_pen, geom_b);
                }
            }
            else
            {
                // Without arrows the line is stroked directly at the full line width.
                drawingContext.DrawLine(stroke_pen, pt_a, pt_b);
            }

            // Handle rectangles are only recomputed while selected; otherwise the previously
            // stored ones remain on the annotation.
            if (Annotation.Selected)
            {
                Annotation.SelectionHandleA = SelectionHandleCentredAtPoint(pt_a);
                Annotation.SelectionHandleB = SelectionHandleCentredAtPoint(pt_b);
                DrawSelectionHandles(drawingContext);
            }
        }

        /// <summary>
        /// A closed arrow from arrowBase to tip: a shaft as wide as the line and a head three line
        /// widths across and four long, ending at the tip.
        /// </summary>
        private StreamGeometry ArrowFromPoint(Point arrowBase, Point tip)
        {
            Vector direction = Point.Subtract(tip, arrowBase);
            double length = direction.Length;
            StreamGeometry geometry = new StreamGeometry();
            // A zero-length arrow returns an empty geometry instead of dividing by zero when
            // normalising.
            if (length == 0) return geometry;
            direction /= length;
            // Unit vector perpendicular to the arrow, used to offset the points sideways.
            Vector across = new Vector(-direction.Y, direction.X);
            double width = AnnotationLine.LineWidth;
            // The head is capped at the whole length so the neck never falls behind the base. For
            // example, width 2 and length 100 give a head 8 long with its neck 92 from the base, a
            // shaft half-width of 1 and a head half-width of 3.
            double headLength = Math.Min(4.0 * width, length);
            Point neck = tip - direction * headLength;

            using (StreamGeometryContext ctx = geometry.Open())
            {
                // One closed, filled figure: it starts at the shaft corner on one side and runs
                // through the head to the shaft corner on the other side, seven points in all.
                ctx.BeginFigure(arrowBase + across * (width / 2), true, true);
                ctx.PolyLineTo(new Point[] {
                    neck + across * (width / 2),
                    neck + across * (1.5 * width),
                    tip,
                    neck - across * (1.5 * width),
                    neck - across * (width / 2),
                    arrowBase - across * (width / 2) }, true, true);
            }
            // Frozen so the geometry can be drawn without change tracking.
            geometry.Freeze();
            return geometry;
        }

        private Point ScreenPointForFractionalPoint(Point pt, Rect viewFrame)
        {
            // Maps −1..1 to 0..size on each axis; for example, on an 800-wide view x=−1 gives 0,
            // x=0 gives 400 and x=0.5 gives 600.
            return new Point(
                (1.0 + pt.X) * 0.5 * viewFrame.Width,
                (1.0 + pt.Y) * 0.5 * viewFrame.Height
                );
        }
    }

    class CMAnnotationTextOverlay : CMAnnotationOverlay
    {
        public CMAnnotationText AnnotationText
        {
            get { return Annotation as CMAnnotationText; }
            set { Annotation = value; }
        }

        #region data
        private FrameworkElement _Child;
        /// <summary>
        /// Protected so the editable subclass can subscribe to the box's TextChanged.
        /// </summary>
        protected RichTextBox _TextBox;
        #endregion

        public CMAnnotationTextOverlay(UIElement adornedElement, CMAnnotationText annotation) : base(adornedElement)
        {
            AnnotationText = annotation;

            // The box takes the annotation's font and has no padding, border or background, so the
            // frame is drawn only by OnRender.
            _TextBox = new RichTextBox()
            {
                FontFamily = AnnotationText.Font.FontFamily,
                FontSize = AnnotationText.Font.Size,
                FontStretch = AnnotationText.Font.Typeface.Stretch,
                FontStyle = AnnotationText.Font.Typeface.Style,
                FontWeight = AnnotationText.Font.Typeface.Weight,
                Foreground = new SolidColorBrush(AnnotationText.Font.Color),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                Padding = new Thickness(0),
                BorderThickness = new Thickness(0),
                Background = null,
            };

            // Goes through the Child setter, which registers the box as this adorner's visual
            // child.
            Child = _TextBox;

            CommandBinding subscriptBinding = new CommandBinding(EditingCommands.ToggleSubscript);
            subscriptBinding.CanExecute += (object sender, CanExecuteRoutedEventArgs e) => { e.CanExecute = false; };

            // A new annotation gets one "Text" paragraph styled from its font. That content is
            // saved immediately as RTF and IsNew is cleared, so any later overlay loads the saved
            // RTF instead.
            if (AnnotationText.IsNew)
            {
                _TextBox.Document.Blocks.Clear();
                _TextBox.Document.FontFamily = AnnotationText.Font.FontFamily;
                _TextBox.Document.FontSize = AnnotationText.Font.Size;
                _TextBox.Document.FontStretch = AnnotationText.Font.Typeface.Stretch;
                _TextBox.Document.FontStyle = AnnotationText.Font.Typeface.Style;
                _TextBox.Document.FontWeight = AnnotationText.Font.Typeface.Weight;
                _TextBox.Document.Foreground = new SolidColorBrush(AnnotationText.Font.Color);
                _TextBox.Document.TextAlignment = AnnotationText.TextAlignment;
                Paragraph paragraph = new Paragraph(new Run("Text"));
                _TextBox.Document.Blocks.Add(paragraph);
                UpdateAnnotationText();
                AnnotationText.IsNew = false;
            }
            else
            {
                // An existing annotation's Text holds RTF; it is written into a memory stream,
                // rewound and loaded into the document, and then the stored alignment is applied.
                using (var stream = new MemoryStream())
                {
                    using (var text_writer = new StreamWriter(stream))
                    {
                        text_writer.Write(AnnotationText.Text);
                        text_writer.Flush();
                        stream.Seek(0, System.IO.SeekOrigin.Begin);
                        TextRange text_range = new TextRange(_TextBox.Document.ContentStart, _TextBox.Document.ContentEnd);
                        text_range.Load(stream, DataFormats.Rtf);
                        _TextBox.Document.TextAlignment = AnnotationText.TextAlignment;
                    }
                }
            }

            // The annotation keeps a reference to the text box as its View.
            AnnotationText.View = _TextBox;
        }

        public void Update()
        {
            // While editing, the box accepts input and the adorner takes hits so clicks reach the
            // box; otherwise both are switched off.
            if (AnnotationText.IsEditing)
            {
                _TextBox.IsReadOnly = false;
                IsHitTestVisible = true;
            }
            else
            {
                _TextBox.IsReadOnly = true;
                IsHitTestVisible = false;
            }

            FormattedText ft = _TextBox.Document.GetFormattedText();

            // A frame size is only derived from the text when none has been set yet.
            if (AnnotationText.FrameSize.IsEmpty)
            {
                Size fr = new Size(Math.Ceiling(ft.WidthIncludingTrailingWhitespace) + CMAnnotationText.WidthFrameMargin + 2 * AnnotationText.TextInset.Width,
                                                            Math.Ceiling(ft.Height) + 2 * AnnotationText.TextInset.Height);
                AnnotationText.FrameSize = fr;
            }

            AnnotationText.Frame = AnnotationText.FrameForView(new Rect(AdornedElement.RenderSize));

            if (!AnnotationText.IsEditing)
            {
                // When not editing, the box is fixed to the frame width less both insets; for
                // example a frame 120 wide with inset 4 gives a box 112 wide.
                _TextBox.Width = AnnotationText.Frame.Width - 2 * AnnotationText.TextInset.Width;
                if (AnnotationText.ManualWidth)
                    _TextBox.MaxWidth = _TextBox.Width;
                else
                    _TextBox.MaxWidth = AdornedElement.RenderSize.Width * 0.5;
            }
            else
            {
                // NaN lets the box size itself to its content while editing, within MaxWidth.
                _TextBox.Width = double.NaN;
                if (AnnotationText.ManualWidth)
                    _TextBox.MaxWidth = AnnotationText.Frame.Width - 2 * AnnotationText.TextInset.Width;
                else
                    _TextBox.MaxWidth = AdornedElement.RenderSize.Width * 0.5;
            }

            _TextBox.Measure(AdornedElement.RenderSize);
            // The frame keeps its width but takes its height from the measured box plus the
            // insets. The frame is then placed again for the view.
            AnnotationText.FrameSize = new Size(AnnotationText.FrameSize.Width, _TextBox.DesiredSize.Height + 2 * AnnotationText.TextInset.Height);
            AnnotationText.Frame = AnnotationText.FrameForView(new Rect(AdornedElement.RenderSize));

            // ArrangeOverride places the child at the origin, so this transform is what moves the
            // box to the frame corner plus the inset.
            _TextBox.RenderTransform = new TranslateTransform(AnnotationText.Frame.Location.X + AnnotationText.TextInset.Width,
                                                                      AnnotationText.Frame.Location.Y + AnnotationText.TextInset.Height);
        }

        void UpdateAnnotationText()
        {
            using (var stream = new MemoryStream())
            {
                using (var text_reader = new StreamReader(stream))
                {
                    var text_range = new TextRange(_TextBox.Document.ContentStart, _TextBox.Document.ContentEnd);
                    text_range.Save(stream, DataFormats.Rtf);
                    text_reader.BaseStream.Seek(0, System.IO.SeekOrigin.Begin);
                    AnnotationText.Text = text_reader.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// While editing, a 1-pixel dark grey outline is drawn around the frame computed for the
        /// view. Otherwise the optional fill and frame are drawn, and a selected annotation also
        /// gets handles at the middle of its left and right edges.
        /// </summary>
        protected override void OnRender(DrawingContext drawingContext)
        {
            SolidColorBrush fill_brush = new SolidColorBrush(AnnotationText.FillColor.ToColor());
            fill_brush.Freeze();
            SolidColorBrush stroke_brush = new SolidColorBrush(AnnotationText.StrokeColor.ToColor());
            stroke_brush.Freeze();
            Pen stroke_pen = new Pen(stroke_brush, AnnotationText.FrameThickness);
            stroke_pen.Freeze();

            // Assigned only in the non-editing branch, which is the only place it is read.
            Rect frame; // make local copy to speed things up

            if (AnnotationText.IsEditing)
            {
                Rect local_frame = AnnotationText.FrameForView(new Rect(AdornedElement.RenderSize));
                Pen local_stroke_pen = new Pen(System.Windows.Media.Brushes.DarkGray, 1.0);
                drawingContext.DrawRectangle(AnnotationText.FillFrame ? fill_brush : null, local_stroke_pen, local_frame);
            }
            else
            {
                frame = AnnotationText.Frame;
                if (AnnotationText.DrawFrame || AnnotationText.FillFrame)
                {
                    drawingContext.DrawRectangle(AnnotationText.FillFrame ? fill_brush : null, AnnotationText.DrawFrame ? stroke_pen : null, AnnotationText.Frame);
                }
                if (AnnotationText.Selected)
                {
                    // A selected annotation with no drawn frame still gets a 1-pixel blue outline
                    // so the selection is visible.
                    if (!AnnotationText.DrawFrame)
                    {
                        // draw selection rect
                        var sel_stroke_brush = new SolidColorBrush(System.Windows.Media.Color.FromScRgb(255f, 0.2627451f, 0.6f, 0.98039216f));
                        Pen sel_stroke_pen = new Pen(sel_stroke_brush, 1.0);
                        drawingContext.DrawRectangle(AnnotationText.FillFrame ? fill_brush : null, sel_stroke_pen, AnnotationText.Frame);
                    }

                    Point pt;
                    pt = new Point(frame.Left, frame.Top + frame.Height * 0.5);
                    AnnotationText.SelectionHandleA = SelectionHandleCentredAtPoint(pt);

                    pt = new Point(frame.Right, frame.Top + frame.Height * 0.5);
                    AnnotationText.SelectionHandleB = SelectionHandleCentredAtPoint(pt);

                    DrawSelectionHandles(drawingContext);
                }
            }
        }

        #region visual children
        /// <summary>
        /// Exactly one visual child, the hosted element; GetVisualChild rejects any other index.
        /// </summary>
        protected override int VisualChildrenCount
        {
            get { return 1; }
        }

        protected override Visual GetVisualChild(int index)
        {
            if (index != 0) throw new ArgumentOutOfRangeException();
            return _Child;
        }

        public FrameworkElement Child
        {
            get { return _Child; }
            // The old child is removed from the visual tree before the new one is added, so the
            // child count stays at one.
            set
            {
                if (_Child != null)
                {
                    RemoveVisualChild(_Child);
                }

                _Child = value;

                if (_Child != null)
                {
                    AddVisualChild(_Child);
                }
            }
        }

        protected override Size MeasureOverride(Size constraint)
        {
            // The child is measured against the full constraint, but the adorner reports the size
            // from the base implementation.
            if (_Child != null) _Child.Measure(constraint);
            return base.MeasureOverride(constraint);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            // The child is arranged at the origin at its desired size; its on-screen position
            // comes from the RenderTransform set in Update.
            if (_Child != null)
                _Child.Arrange(new Rect(0, 0, _Child.DesiredSize.Width, _Child.DesiredSize.Height));

            return finalSize;
        }
        #endregion
    }

}
