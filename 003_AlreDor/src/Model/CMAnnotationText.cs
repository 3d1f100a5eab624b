/*
 * Text annotation whose content is kept as an RTF string. Its position is stored as RelCen, the
 * frame centre offset from the view centre in fractional -1..1 units, while FrameSize is in
 * pixels, so FrameForView can rebuild a pixel rectangle for any view size. Move widens or narrows
 * the frame when a handle was grabbed, and otherwise shifts RelCen only if the whole frame stays
 * in view. Frame, which this class reads but never assigns, drives hit, rectangle and polygon
 * tests, and StopEditing converts it back into RelCen.
 */
using AutoMapper;
using VelriRia;
using CMUtils;
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace AlreDor.Model
{
    public class CMAnnotationText : CMAnnotation
    {
        public string Text { get; set; } // RTF string
        public CMFont Font { get; set; }
        public TextAlignment TextAlignment { get; set; }
        public Rect Frame { get; set; }
        public Size FrameSize { get; set; }
        public Size TextInset { get; set; }
        public double FrameThickness { get; set; }
        public bool DrawFrame { get; set; }
        public bool FillFrame { get; set; }
        public bool IsEditing { get; set; }
        public bool IsNew { get; set; }
        public bool ManualWidth { get; set; }
        public RichTextBox View { get; set; }
        public Point RelCen { get; set; } // Position is frame centre shifted relative to view centre (in fractional coordinates)

        public CMAnnotationText()
        {
            Font = new CMFont("Segoe UI");
            // Padding inside the frame on each side: 8 px horizontally and 4 px vertically,
            // doubled when sizes are computed.
            TextInset = new Size(8.0, 4.0);
            RelCen = new Point(0.0, 0.0);

            Text = null;
            TextAlignment = TextAlignment.Left;
            // Only the text-and-font constructor replaces this empty size with a measured one.
            FrameSize = Size.Empty;
            FrameThickness = 1;
            DrawFrame = false;
            FillFrame = false;
            IsEditing = false;
            IsNew = true;
            ManualWidth = false;
        }

        public CMAnnotationText(CMColor color)
        : this()
        {
            StrokeColor = color.Clone();
            // Picks a fill that contrasts with the stroke, ignoring alpha: any colour whose RGB
            // sum is above zero, such as white at 3.0, gets a black fill, and pure black gets a
            // white fill.
            if (color.Red + color.Green + color.Blue > 0.0)
                FillColor = new CMColor(0.0, 0.0, 0.0, 1.0);
            else
                FillColor = new CMColor(1.0, 1.0, 1.0, 1.0);
        }

        // Designated initialiser

        public CMAnnotationText(string text, CMFont font, TextAlignment textAlignment)
        : this()
        {
            // Builds a one-paragraph FlowDocument in the given font, saves it as RTF into the
            // memory stream, and reads it back through a reader over that same stream; disposing
            // the reader also closes the stream.
            using (MemoryStream stream = new MemoryStream())
            {
                using (StreamReader reader = new StreamReader(stream))
                {
                    FlowDocument document = new FlowDocument();

                    document.FontFamily = font.FontFamily;
                    document.FontSize = font.Size;
                    document.FontStretch = font.Typeface.Stretch;
                    document.FontStyle = font.Typeface.Style;
                    // The weight is set to bold whatever the font's typeface weight is.
                    document.FontWeight = FontWeights.Bold;
                    document.Foreground = new SolidColorBrush(font.Color);
                    document.TextAlignment = textAlignment;

                    Paragraph paragraph = new Paragraph(new Run(text));
                    document.Blocks.Add(paragraph);

                    TextRange range = new TextRange(document.ContentStart, document.ContentEnd);

                    range.Save(stream, DataFormats.Rtf);

                    // Save leaves the stream position at the end, so without this rewind ReadToEnd
                    // would return an empty string.
                    reader.BaseStream.Seek(0, SeekOrigin.Begin);

                    Text = reader.ReadToEnd();

                    FormattedText formattedText = document.GetFormattedText();
                    // Width is the rounded-up text width plus WidthFrameMargin plus both side
                    // insets, and height is the rounded-up text height plus both vertical insets.
                    // For example, text measuring 123.4 x 18.2 gives 124+10+16 = 150 by 19+8 = 27.
                    Size size = new Size(Math.Ceiling(formattedText.WidthIncludingTrailingWhitespace) + WidthFrameMargin + (2.0 * TextInset.Width), Math.Ceiling(formattedText.Height) + (2.0 * TextInset.Height));

                    FrameSize = size;
                }
            }

            Font = font;
        }

        // Returns the annotation frame in view coordinates (ontop of given view frame)
        public Rect FrameForView(Rect viewFrame)
        {
            // Turns RelCen into a pixel centre: in an 800x600 view, RelCen (0.5, -0.5) gives (600,
            // 150). The returned rectangle is not stored.
            Point centre = new Point(0.5 * viewFrame.Width * (1.0 + RelCen.X), 0.5 * viewFrame.Height * (1 + RelCen.Y));

            Rect frame = new Rect(centre.X - 0.5 * FrameSize.Width, centre.Y - 0.5 * FrameSize.Height, FrameSize.Width, FrameSize.Height);

            // Slides the frame back by each edge's overshoot, top before bottom and left before
            // right. A frame taller than the view therefore ends flush with the bottom, with its
            // top outside.
            if (!viewFrame.Contains(frame))
            {
                if (frame.Top < viewFrame.Top)
                {
                    frame.Offset(new Vector(0, Math.Abs(viewFrame.Top - frame.Top)));
                }

                if (frame.Bottom > viewFrame.Bottom)
                {
                    frame.Offset(new Vector(0, -Math.Abs(frame.Bottom - viewFrame.Bottom)));
                }

                if (frame.Left < viewFrame.Left)
                {
                    frame.Offset(new Vector(Math.Abs(frame.Left - viewFrame.Left), 0));
                }

                if (frame.Right > viewFrame.Right)
                {
                    frame.Offset(new Vector(-Math.Abs(viewFrame.Right - frame.Right), 0));
                }
            }

            return frame;
        }

        /// <summary>
        /// Static, so it is shared by all instances and only affects sizes measured after it
        /// changes.
        /// </summary>
        public static double WidthFrameMargin = 10;

        public override bool ContainsPoint(Point pt)
        {
            if (base.ContainsPoint(pt))
            {
                return true;
            }
            else
            {
                return Frame.Contains(pt);
            }
        }

        // Updates the position of the centre based on change in start position of drag gesture and current position of drag gesture

        public override void Move(CMVector deltaV, Rect viewFrame)
        {
            // A handle drag changes only the width. Handle A acts as the left edge, so dragging
            // right shrinks the frame, and handle B acts as the right edge. Each guard keeps the
            // content width (width minus both insets) positive: with width 40 and content 24,
            // handle A with deltaV.X 30 is ignored.
            if (ClickedHandleA || ClickedHandleB)
            {
                ManualWidth = true;

                double newWidth = FrameSize.Width;

                if (ClickedHandleA)
                {
                    if (FrameSize.Width - (2.0 * TextInset.Width) - deltaV.X > 0.0)
                        newWidth -= deltaV.X;
                }
                else if (ClickedHandleB)
                {
                    if (FrameSize.Width - (2.0 * TextInset.Width) + deltaV.X > 0.0)
                        newWidth += deltaV.X;
                }

                FrameSize = new Size(newWidth, FrameSize.Height);

                double relY = RelCen.Y;
                // Shifting the centre by deltaV.X/Width fractional units moves it by half the drag
                // in pixels, which keeps the opposite edge fixed; in an 800-wide view a 20 px drag
                // adds 0.025, or 10 px.
                double relX = RelCen.X + deltaV.X / viewFrame.Width;
                RelCen = new Point(relX, relY);
            }
            else
            {
                // A pixel delta becomes 2*d/size fractional units, for example 40 px in 800 gives
                // 0.1, and Y is negated as in the line annotation. The move is dropped if the new
                // frame would leave the view.
                Point newRelCen = new Point(RelCen.X + 2.0 * deltaV.X / viewFrame.Width, RelCen.Y + 2.0 * -deltaV.Y / viewFrame.Height);
                Point newCen = new Point(0.5 * viewFrame.Width * (1.0 + newRelCen.X), 0.5 * viewFrame.Height * (1.0 + newRelCen.Y));

                Rect newFrame = new Rect(newCen.X - 0.5 * FrameSize.Width, newCen.Y - 0.5 * FrameSize.Height, FrameSize.Width, FrameSize.Height);

                if (viewFrame.Contains(newFrame))
                {
                    RelCen = newRelCen;
                }
            }
        }

        public void StopEditing(Rect viewFrame)
        {
            // RelCen is recomputed from the current Frame before the selection and editing flags
            // are cleared.
            ResizeToFitTextForViewFrame(viewFrame);
            Selected = false;
            IsEditing = false;
        }

        public void ResizeToFitTextForViewFrame(Rect viewFrame)
        {
            // Centre of Frame (Left plus half of FrameSize.Width) minus the view centre, scaled by
            // 2/size. In a view at (0,0,800,600), Frame.Left 550 with a width of 100 gives
            // (600-400)*2/800 = 0.5.
            RelCen = new Point(2.0 * (Frame.Left + FrameSize.Width * 0.5 - (viewFrame.Left + viewFrame.Width * 0.5)) / viewFrame.Width, 2.0 * (Frame.Top + FrameSize.Height * 0.5 - (viewFrame.Top + viewFrame.Height * 0.5)) / viewFrame.Height);
        }

        public override CMAnnotation Clone()
        {
            CMAnnotationText clone = new CMAnnotationText();

            AutoMapper.Mapper.Map(this, clone);

            // The clone gets its own CMFont built from the original's family, colour, size and
            // typeface, and is detached from the edit control and from editing state.
            clone.Font = new CMFont(Font.FamilyName) { Color = this.Font.Color, Size = this.Font.Size, FamilyTypeface = this.Font.FamilyTypeface };
            clone.Text = this.Text;
            clone.IsEditing = false;
            clone.View = null;

            return clone;
        }

        public override bool IsInRectangle(Rect rect)
        {
            // Any one frame corner inside the rectangle counts, and the polygon test below applies
            // the same corner rule.
            if (rect.Contains(Frame.TopLeft)) return true;

            if (rect.Contains(Frame.TopRight)) return true;

            if (rect.Contains(Frame.BottomLeft)) return true;

            if (rect.Contains(Frame.BottomRight)) return true;

            return false;
        }

        public override bool IsInPolygon(Point[] points)
        {
            if (CMVectorMath.PolygonContainsPoint(points, Frame.TopLeft)) return true;

            if (CMVectorMath.PolygonContainsPoint(points, Frame.TopRight)) return true;

            if (CMVectorMath.PolygonContainsPoint(points, Frame.BottomLeft)) return true;

            if (CMVectorMath.PolygonContainsPoint(points, Frame.BottomRight)) return true;

            return false;
        }
    }
}
