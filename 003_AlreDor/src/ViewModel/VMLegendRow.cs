/*
 * Plain mutable data holder pairing a label with a color, radius, style settings and an atom
 * descriptor; it has no logic or validation.
 */
using AlreDor.Model;
using CMUtils;

namespace AlreDor.ViewModel
{
    public class VMLegendRow
    {
        public string Label { get; set; }
        public CMColor Color { get; set; }
        public double Radius { get; set; }
        public CMSphereStyle SphereStyle { get; set; }
        public CMPolyStyle PolyStyle { get; set; }
        public CMEllipsoidStyle EllipsoidStyle { get; set; }
        public bool PlotEllipsoidAsSphere { get; set; }
        public CMAtomDescriptor Descriptor { get; set; }

        /// <summary>
        /// Typed as object, so readers must cast whatever value was stored.
        /// </summary>
        public object Preview { get; set; }
    }
}
