/*
 * Carries an elbow's colour and radius for export.
 */
using CMUtils;

namespace AlreDor.CMGraphics
{
    public class CM3DElbowForExport
    {
        public double Radius { get; set; }
        public CMColor Color { get; set; }

        /// <summary>
        /// Parameters come colour first, radius second.
        /// </summary>
        public CM3DElbowForExport(CMColor color, double radius)
        {
            Radius = radius;
            Color = color;
        }
    }
}
