using AlreDor.Model;
using CMUtils;
using PropertyChanged;
using System.Collections.Generic;
using System.Drawing;
namespace AlreDor.ViewModel
{
    /// <summary>
    /// A ViewModel to bind to the Atom Selection Form
    /// part of the Main form's MVVM model of the
    /// currently-selected atom state.
    /// </summary>
    [AddINotifyPropertyChangedInterface]
    public class VMAtomSelection
    {
        /// <summary>
        /// Should we show the atom's label?
        /// </summary>
        public bool ShowLabel { get; set; }

        /// <summary>
        /// The Atom's label.
        /// </summary>
        public string Label { get; set; }

        /// <summary>
        /// The Atom's color.
        /// </summary>
        public CMColor Color { get; set; }

        /// <summary>
        /// The Atom's radius.
        /// </summary>
        public double Radius { get; set; }

        /// <summary>
        /// The Atom's sphere style.
        /// </summary>
        public CMSphereStyle SphereStyle { get; set; }

        /// <summary>
        /// The Atom's polyhedron style.
        /// </summary>
        public CMPolyStyle PolyStyle { get; set; }

        /// <summary>
        /// The Atom's ellipsoid style.
        /// </summary>
        public CMEllipsoidStyle EllipsoidStyle { get; set; }

        /// <summary>
        /// Should the Atom be drawn as a sphere?
        /// </summary>
        public bool PlotEllipsoidAsSphere { get; set; }

        /// <summary>
        /// The Atom's list of site occupants.
        /// </summary>
        public List<CMSiteOccupant> Occupants { get; set; }

        /// <summary>
        /// The Atom's Preview image.
        /// </summary>
        public object Preview { get; set; }

        /// <summary>
        /// Description for the preview image.
        /// </summary>
        public string PreviewDescription { get; set; }

        /// <summary>
        /// A copy of the Atom.
        /// </summary>
        public CMAtom Descriptor { get; set; }

        /// <summary>
        /// Whether polyhedra can be drawn with solid volume.
        /// </summary>
        public bool CanDrawSolidPolyhedra { get; set; }

        /// <summary>
        /// Standard size for the preview image.
        /// </summary>
        public static readonly Size Size = new Size(60, 60);
    }
}
