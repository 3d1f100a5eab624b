using System;

namespace CMUtils
{
    /// <summary>
    /// The shape of a background gradient. The first five are the renderer's own, in the order of
    /// its shader flags (flag = 1 &lt;&lt; value); the rest are drawn as linear gradients there.
    /// The files store the number.
    /// </summary>
    public enum CMGradientStyle
    {
        kGradientStyleLinear = 0,
        /// <summary>
        /// A linear gradient reflected about its centre: stop, start, stop.
        /// </summary>
        kGradientStyleBand = 1,
        kGradientStyleCross = 2,
        kGradientStyleRadial = 3,
        kGradientStyleSquare = 4,
        /// <summary>
        /// Top to bottom, from older files.
        /// </summary>
        kGradientStyleTB = 5,
        /// <summary>
        /// Bottom to top, from older files.
        /// </summary>
        kGradientStyleBT = 6,
        kGradientDiagLeft = 7,
        /// <summary>
        /// No gradient: the plain background colour.
        /// </summary>
        kGradientStyleNone = 8
    }

    /// <summary>
    /// A background gradient between two colours, with its shape, scale and angle in degrees.
    /// </summary>
    [Serializable()]
    public class CMGradient : CMIClone<CMGradient>
    {
        public CMColor StartColor { get; set; }
        public CMColor StopColor { get; set; }
        /// <summary>
        /// The size of the gradient relative to the view; 1 spans it.
        /// </summary>
        public double Scale { get; set; }
        /// <summary>
        /// The direction of the gradient in degrees.
        /// </summary>
        public double Angle { get; set; }
        public CMGradientStyle Style { get; set; }

        /// <summary>
        /// Creates a linear gradient from black to white at scale 1 and angle 0.
        /// </summary>
        public CMGradient() : this(new CMColor(0, 0, 0, 1), new CMColor(1, 1, 1, 1), 1, 0, CMGradientStyle.kGradientStyleLinear) { }

        /// <summary>
        /// Creates a gradient with its colours, scale, angle and style.
        /// </summary>
        /// <param name="startColor"></param>
        /// <param name="stopColor"></param>
        /// <param name="scale"></param>
        /// <param name="angle"></param>
        /// <param name="style"></param>
        public CMGradient(CMColor startColor, CMColor stopColor, double scale, double angle, CMGradientStyle style)
        {
            StartColor = startColor;
            StopColor = stopColor;
            Scale = scale;
            Angle = angle;
            Style = style;
        }

        /// <summary>
        /// Returns the colour halfway between the start and stop colours.
        /// </summary>
        /// <returns></returns>
        public CMColor AverageColor()
        {
            return CMColor.BlendColors(StartColor, StopColor, 0.5);
        }

        /// <summary>
        /// Returns a copy with copies of the colours.
        /// </summary>
        /// <returns></returns>
        public CMGradient Clone()
        {
            return new CMGradient(StartColor?.Clone(), StopColor?.Clone(), Scale, Angle, Style);
        }
    }
}
