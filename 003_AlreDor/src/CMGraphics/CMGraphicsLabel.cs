/*
 * Holds one label's text, offsets, texture-coordinate corners and size; it only stores values and
 * has no behavior.
 */
using System.Drawing;

namespace AlreDor.CMGraphics
{
    public class CMGraphicsLabel
    {
        public string Content { get; set; }

        public float XOffset { get; set; }
        public float YOffset { get; set; }

        public PointF TexCoordTopLeft { get; set; }
        public PointF TexCoordBottomRight { get; set; }

        public SizeF LabelSize { get; set; }
    }
}
