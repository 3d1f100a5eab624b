/*
 * Represents a plotted atom: fractional and orthogonal coordinates, axis matrices, surface
 * reflectivity, and an optional CMSite that overrides the inherited element and occupancy data.
 * Every construction path, including Clone, draws a new AtomID from a shared static counter under
 * a lock, so IDs keep rising even across threads. Symbol, occupancy and occupant queries ask the
 * Site when one is set and fall back to the atom's own descriptor. Label queries instead prefer
 * the atom's own Label over the Site's. Static comparers sort atoms by site ID, label or principal
 * element symbol, and geometry helpers hit-test and size the atom in plotting coordinates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using AutoMapper;
using CMUtils;
using System.Globalization;

namespace AlreDor.Model
{
    public class CMAtom : CMAtomDescriptor, ICloneable, CMISelection
    {
        public static CMReflectivity kDefaultReflectivity;

        public CMSite Site { get; set; }
        public CMVector OrthoCoordinates { get; set; }
        public CMMatrix XPA { get; set; }
        public CMMatrix OrthoAxes { get; set; }

        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }

        /// <summary>
        /// Assigned once per instance from GlobalAtomID; the private setter lets Clone give the
        /// copy a fresh value.
        /// </summary>
        public long AtomID { get; private set; }
        private static readonly object IDGeneratorLocking = new object();
        private static long GlobalAtomID = 0;

        public CMReflectivity Reflectivity { get; set; }

        public double LabelBearing { get; set; }

        /// <summary> 
        /// Private constructor used by CreateEmpty().
        /// 
        private CMAtom()
        {
        }

        public CMAtom(String symbol) : base(symbol)
        {
            Init();
        }

        public CMAtom(String symbol, double occupancy) : base(symbol, occupancy)
        {
            Init();
        }

        /// <summary>
        /// The this(...) call runs Init with the element symbol taken from inputLabel.
        /// </summary>
        public CMAtom(String inputLabel, double inputOccupancy, CMVector inputCoordinates, int atomID) : this(CMElements.ElementSymbolWithSiteLabel(inputLabel))
        {
            var inputSym = CMElements.ElementSymbolWithSiteLabel(inputLabel);

            // Only the first occupant's occupancy is overwritten.
            CMSiteOccupant firstOccupant = Occupants.First();
            firstOccupant.Occupancy = inputOccupancy;
            // A bare symbol label gets the ID appended: "Fe" with atomID 3 becomes "Fe3", while
            // "Fe2", or any label with atomID 0, is kept as inputLabel.
            if (inputLabel.Equals(inputSym) && atomID > 0)
                Label = String.Format("{0}{1}", inputSym, atomID);
            else
                Label = inputLabel;
            FracCoordinates = inputCoordinates;
            // Orthogonal coordinates start out equal to the fractional ones.
            OrthoCoordinates = FracCoordinates.Clone();
            Selected = false;
        }

        /// <summary>
        /// Atoms made here run Init, so they get an ID, identity axes and default reflectivity; the
        /// private constructor on its own sets none of these.
        /// </summary>
        public static CMAtom CreateEmtpy()
        {
            CMAtom atom = new CMAtom();
            atom.Init();
            return atom;
        }

        /// <summary>
        /// Shared setup for the symbol constructors and CreateEmtpy; the merge and blend
        /// constructors set these fields themselves instead of calling it.
        /// </summary>
        private void Init()
        {
            lock (IDGeneratorLocking) { AtomID = GlobalAtomID++; }
            Site = null;
            XPA = CMMatrixMath.Identity();
            OrthoAxes = CMMatrixMath.Identity();
            OrthoCoordinates = new CMVector();
            LabelBearing = 0.0;
            Reflectivity = new CMReflectivity(0.25, 0.75, 1.0, 30);
        }

        private static NewNaturalComparer NaturalComparer = new NewNaturalComparer();

        /// <summary> 
        /// Merged atom constructor
        /// </summary>
        public CMAtom(List<CMAtom> atomsToMerge) : base(atomsToMerge.Cast<CMAtomDescriptor>().ToList())
        {
            // The position is the mean of the inputs' orthogonal coordinates; two atoms at x = 0
            // and x = 2 give x = 1. On an empty list, First() below throws.
            CMVector avgPos = new CMVector(0.0, 0.0, 0.0);

            foreach (CMAtom atom in atomsToMerge)
            {
                avgPos = CMVectorMath.Add(avgPos, atom.OrthoCoordinates);
            }

            avgPos = CMVectorMath.CopyWithScale(avgPos, 1.0 / atomsToMerge.Count);

            OrthoCoordinates = avgPos;

            Site = null;
            // Unlike the other constructors, a merged atom starts selected.
            Selected = true;
            XPA = CMMatrixMath.Identity();
            OrthoAxes = CMMatrixMath.Identity();
            LabelBearing = 0;

            CMAtom firstAtom = atomsToMerge.First();
            // Reflectivity comes from the first atom only, not an average.
            Reflectivity = firstAtom.Reflectivity.Clone();

            lock (IDGeneratorLocking) { AtomID = GlobalAtomID++; }
        }

        /// <summary>
        /// Interpolates between two atoms, with weight xA for atomA and 1 − xA for atomB, and takes
        /// atomA's Site.
        /// </summary>
        protected CMAtom(CMAtom atomA, CMAtom atomB, double xA) : base(atomA, atomB, xA)
        {
            Site = atomA.Site;
            Selected = false;
            XPA = CMMatrixMath.Identity();
            OrthoAxes = CMMatrixMath.Identity();
            double xB = 1.0 - xA;
            OrthoCoordinates = new CMVector();
            OrthoCoordinates.X = xA * atomA.OrthoCoordinates.X + xB * atomB.OrthoCoordinates.X;
            OrthoCoordinates.Y = xA * atomA.OrthoCoordinates.Y + xB * atomB.OrthoCoordinates.Y;
            OrthoCoordinates.Z = xA * atomA.OrthoCoordinates.Z + xB * atomB.OrthoCoordinates.Z;
            LabelBearing = 0.0;
            Reflectivity = new CMReflectivity();
            Reflectivity.Ambient = xA * atomA.Reflectivity.Ambient + xB * atomB.Reflectivity.Ambient;
            Reflectivity.Diffuse = xA * atomA.Reflectivity.Diffuse + xB * atomB.Reflectivity.Diffuse;
            Reflectivity.Specular = xA * atomA.Reflectivity.Specular + xB * atomB.Reflectivity.Specular;
            // The int cast truncates: xA = 0.5 with focus 30 and 45 gives 37.5, stored as 37.
            Reflectivity.Focus = (int)(xA * atomA.Reflectivity.Focus + xB * atomB.Reflectivity.Focus);
            lock (IDGeneratorLocking) { AtomID = GlobalAtomID++; }
        }

        /// <summary>
        /// A set Site takes priority over the atom's own occupants; PrincipalElementSymbol and the
        /// occupancy helpers below follow the same rule.
        /// </summary>
        public override bool HasPrincipalElementSymbol(String theSymbol)
        {
            if (Site != null)
            {
                return Site.HasPrincipalElementSymbol(theSymbol);
            }
            else
            {
                return base.HasPrincipalElementSymbol(theSymbol);
            }
        }

        public override string PrincipalElementSymbol()
        {
            if (Site != null)
            {
                return Site.PrincipalElementSymbol();
            }
            else
            {
                return base.PrincipalElementSymbol();
            }
        }

        /// <summary>
        /// Label lookup runs the other way: the atom's own Label wins, then the Site's, then "?".
        /// </summary>
        public override String LabelForAtomOrSite()
        {
            if ((this.Label != null))
                return Label;
            else if ((Site != null))
                return Site.Label;
            else
                return "?";
        }

        public override String LabelForAtomOrSiteWithoutSpaces()
        {
            if ((this.Label != null))
            {
                return LabelWithoutSpaces();
            }
            else if (Site != null)
            {
                return Site.LabelWithoutSpaces();
            }
            else
                return "?";
        }

        public String SymbolOrOccupancyStringForAtomOrSite()
        {
            if (Site != null)
            {
                return Site.SymbolOrOccupancyString();
            }
            else
            {
                return SymbolOrOccupancyString();
            }
        }

        /// <summary>
        /// When a Site is set, only the Site's occupants change and the atom's own Occupants stay
        /// as they were.
        /// </summary>
        public void SetOccupantsForAtomOrSite(List<CMSiteOccupant> newOccupants)
        {
            if (Site != null)
            {
                Site.Occupants = newOccupants;
            }
            else
            {
                Occupants = newOccupants;
            }
        }

        public List<CMSiteOccupant> OccupantsForAtomOrSite()
        {
            if (Site != null)
            {
                return Site.Occupants;
            }
            else
            {
                return Occupants;
            }
        }

        public String OccupancyStringForAtomOrSite()
        {
            if (Site != null)
            {
                return Site.OccupancyString();
            }
            else
            {
                return OccupancyString();
            }
        }

        /// <summary>
        /// A square of side 2·PlotRadius centred on the orthogonal X and Y; Z is ignored.
        /// </summary>
        public Rect Bounds()
        {
            return new Rect(OrthoCoordinates.X - PlotRadius, OrthoCoordinates.Y - PlotRadius, 2.0 * PlotRadius, 2.0 * PlotRadius);
        }

        /// <summary>
        /// Treats each row of OrthoAxes as a point and measures its distance from OrthoCoordinates.
        /// </summary>
        public CMVector PrincipleAxesLengths()
        {
            CMVector lengths = new CMVector();
            CMVector centroid = OrthoCoordinates;

            for (int i = 0; i < 3; ++i)
            {
                CMVector axis = new CMVector(OrthoAxes.Matrix[i, 0], OrthoAxes.Matrix[i, 1], OrthoAxes.Matrix[i, 2]);
                lengths[i] = CMVectorMath.VectorDistance(axis, centroid);
            }

            return lengths;
        }

        public Double ZOrthoCoordinate()
        {
            return OrthoCoordinates.Z;
        }

        public CMVector Centroid()
        {
            return OrthoCoordinates;
        }

        /// <summary>
        /// The per-axis checks are a quick square test before the circular one: with PlotRadius 1,
        /// an offset of (0.8, 0.8) passes both, but r ≈ 1.13, so the point is outside.
        /// </summary>
        public bool ContainsPoint(System.Windows.Point pt)
        {
            Double x = Math.Abs(pt.X - OrthoCoordinates.X);
            Double y = Math.Abs(pt.Y - OrthoCoordinates.Y);
            Double r = Math.Sqrt(x * x + y * y);
            if (x < PlotRadius)
                if (y < PlotRadius)
                    return r < PlotRadius;

            return false;
        }

        /// <summary>
        /// A blank sphere style hides the atom even when Visible is true.
        /// </summary>
        public bool IsVisible()
        {
            return Visible && SphereStyle != CMSphereStyle.kSphereStyleBlank;
        }

        public double Volume()
        {
            // V = 4.0 * pi * r^3 / 3.0 = 4.18879 r^3
            return 4.0 * Math.PI / 3.0 * Math.Pow(Radius, 3.0);
        }

        /// <summary>
        /// Both atoms need a non-null Site; atoms are ordered by ascending SiteID.
        /// </summary>
        public static int CompareBySite(CMAtom atom1, CMAtom anAtom)
        {
            //Compares the position of this object in a sorted collection with another
            //object of the same type. It returns an integer that indicates whether
            //the current instance precedes, follows, or occurs in the same position
            //in the sort order as the other object.
            if (atom1.Site.SiteID > anAtom.Site.SiteID)
                return 1;
            else if (atom1.Site.SiteID < anAtom.Site.SiteID)
                return -1;
            else
                return 0;
        }

        public static int CompareByAtomOrSiteLabel(CMAtom atom1, CMAtom anAtom)
        {
            // A null second atom returns -1, so atom1 sorts before it; atom1 itself must not be
            // null.
            if (anAtom == null) return -1;
            String str1 = atom1.LabelForAtomOrSite();
            String str2 = anAtom.LabelForAtomOrSite();
            return str1.CompareTo(str2);
        }

        /// <summary>
        /// Labels of equal length use String.CompareTo; otherwise the natural comparer decides, so
        /// "C2" sorts before "C12".
        /// </summary>
        public static int CompareByAdjustedAtomOrSiteLabel(CMAtom atom1, CMAtom anAtom)
        {
            if (anAtom == null) return -1;
            String str1 = atom1.LabelForAtomOrSite();
            String str2 = anAtom.LabelForAtomOrSite();
            if (str1.Length == str2.Length)
            {
                return str1.CompareTo(str2);
            }
            else
            {
                return new NewNaturalComparer().Compare(str1, str2);
            }
        }

        public static int CompareByPrincipalElementSymbol(CMAtom atom1, CMAtom anAtom)
        {
            if (anAtom == null) return -1;
            //  Natural ordering means 0 < 12, 1 < 12, 2 < 12 etc.
            //    In non-natural ordering, 12 < 2 because "1" < "2"

            String str1 = atom1.PrincipalElementSymbol();
            String str2 = anAtom.PrincipalElementSymbol();
            return NaturalComparer.Compare(str1, str2);
        }

        /// <summary>
        /// The private constructor skips Init, so the copy's ID is drawn here. AutoMapper fills the
        /// inherited descriptor fields, and the remaining fields are copied by hand.
        /// </summary>
        public object Clone()
        {
            CMAtom result = new CMAtom();
            Mapper.Map<CMAtomDescriptor, CMAtom>(this, result);
            lock (IDGeneratorLocking) { result.AtomID = GlobalAtomID++; }
            result.X = X;
            result.Y = Y;
            result.Z = Z;
            result.LabelBearing = LabelBearing;
            // Site is assigned directly, not cloned, so the copy and the original refer to the
            // same site object.
            result.Site = Site;
            result.OrthoCoordinates = OrthoCoordinates.Clone();
            result.XPA = XPA.Clone();
            result.OrthoAxes = OrthoAxes.Clone();
            // When Reflectivity is null, the copy's Reflectivity is not assigned.
            if (Reflectivity != null)
                result.Reflectivity = Reflectivity.Clone();
            return result;
        }

        public override String ToString()
        {
            String str = System.Environment.NewLine;
            // Invariant culture keeps the decimal separator fixed. Doubled braces print literal
            // braces, and each coordinate is 8 wide with 4 decimals.
            str += String.Format(CultureInfo.InvariantCulture, "Label: {0}; x: {{{1,8:F4}, {2,8:F4}, {3,8:F4}}}; xo: {{{4,8:F4}, {5,8:F4}, {6,8:F4}}}", LabelForAtomOrSite(),
                FracCoordinates.X, FracCoordinates.Y, FracCoordinates.Z, OrthoCoordinates.X, OrthoCoordinates.Y, OrthoCoordinates.Z);

            // The site line appears only when a Site is set.
            if (Site != null)
            {
                str += System.Environment.NewLine;
                str += String.Format(CultureInfo.InvariantCulture, "    Site: {0}", Site);
            }
            str += System.Environment.NewLine;
            str += String.Format(CultureInfo.InvariantCulture, "    Visible = {0}; Selected = {1}", Visible, Selected);
            return str;
        }
    }
}
