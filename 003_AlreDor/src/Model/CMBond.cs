/*
 * Represents a bond between two atoms, with its drawing style, two colours, radius, reflectivity
 * and an optional shared CMBondSpecification. Geometry queries read the atoms' orthogonal
 * coordinates. ContainsPoint hit-tests the XY projection of the bond between the atom edges. Two
 * static style classifiers decide which colours count: dual-band styles use atom colours,
 * single-colour styles use Color1, and the rest use both bond colours. SwapAtoms and
 * ShouldHaveSamePreviewAsBond depend on that split. New bonds take the static defaults, and Clone
 * keeps the same atom and specification instances. The red/blue stereo methods save both colours
 * and later restore them.
 */
using System;
using System.Windows;
using System.Globalization;
using AutoMapper;
using CMUtils;

namespace AlreDor.Model
{
    public class CMBond : CMISelection, CMIClone<CMBond>, CMIRedBlueStereo
    {
        #region Defaults

        /// <summary>
        /// These mutable statics are read only by the constructor, so changing them affects bonds
        /// constructed afterwards.
        /// </summary>
        public static CMBondStyle kDefaultBondStyle = CMBondStyle.kBondStyleBlank;
        /// <summary>
        /// The constructor assigns this instance itself, not a copy, so every default-constructed
        /// bond shares it until Color1 is replaced.
        /// </summary>
        public static CMColor kDefaultBondColor1 = new CMColor();
        public static CMColor kDefaultBondColor2 = new CMColor();
        public static CMReflectivity kDefaultBondReflectivity = new CMReflectivity(); // initialized to default by CMReflectivity class code
        public static bool kDefaultBondShowLabel = false;
        public static double kDefaultBondRadius = 1.0;

        public static readonly double TripleBondRadiusFrac = 0.4;
        public static readonly double TripleBondGapFrac = 0.3;

        public static readonly double DoubleBondRadiusFrac = 0.5;
        public static readonly double DoubleBondGapFrac = 0.4;

        #endregion // Defaults

        #region Properties

        /// <summary>
        /// Either atom may be null; the null-checked queries go through HasValidAtoms and return a
        /// neutral value.
        /// </summary>
        public CMAtom Atom1 { get; set; }
        public CMAtom Atom2 { get; set; }
        /// <summary>
        /// Shared, not cloned, by Clone; CompareByBondSpecification orders bonds by its ID.
        /// </summary>
        public CMBondSpecification Spec { get; set; }
        public CMBondStyle Style { get; set; }
        public CMColor Color1 { get; set; }
        public CMColor Color2 { get; set; }
        public CMReflectivity Reflectivity { get; set; }
        public bool ShowLabel { get; set; }
        public bool IsPrimaryBond { get; set; }
        public bool Selected { get; set; }
        /// <summary>
        /// Also the tolerance of ContainsPoint: the perpendicular distance from the axis must be
        /// less than this, and the quick-reject box is never narrower than this.
        /// </summary>
        public double Radius { get; set; }


        #endregion // Properties

        #region Construction

        /// <summary>
        /// Color1, Color2 and Reflectivity receive the static default instances by reference, so
        /// mutating them in place rather than replacing them changes the defaults and every bond
        /// sharing them.
        /// </summary>
        public CMBond()
        {
            Color1 = kDefaultBondColor1;
            Color2 = kDefaultBondColor2;
            Style = kDefaultBondStyle;
            Radius = kDefaultBondRadius;
            Reflectivity = kDefaultBondReflectivity;
            ShowLabel = kDefaultBondShowLabel;
            IsPrimaryBond = true;
            Selected = false;
        }

        #endregion // Construction

        #region Properties

        public bool HasValidAtoms
        {
            get
            {
                return (Atom1 != null && Atom2 != null);
            }
        }

        public bool HasVisibleAtoms
        {
            get
            {
                // Checks HasValidAtoms first so the Visible reads never run on a null atom.
                return (HasValidAtoms && Atom1.Visible && Atom2.Visible);
            }
        }

        #endregion // Properties

        #region Simple Queries

        public bool IsThinCylinderStyle()
        {
            // True for the plain and rendered thin variants of the plain, dual-band, multi-band
            // and segmented cylinders; the thin sphere styles are not included.
            return (Style == CMBondStyle.kBondStyleRenderedThinCylinder ||
                     Style == CMBondStyle.kBondStyleRenderedThinDualBandCylinder ||
                      Style == CMBondStyle.kBondStyleRenderedThinMultiBandCylinder ||
                       Style == CMBondStyle.kBondStyleRenderedThinSegmentedCylinder ||
                        Style == CMBondStyle.kBondStyleThinCylinder ||
                         Style == CMBondStyle.kBondStyleThinDualBandCylinder ||
                          Style == CMBondStyle.kBondStyleThinMultiBandCylinder ||
                           Style == CMBondStyle.kBondStyleThinSegmentedCylinder);
        }

        public bool IsDoubleBondStyle()
        {
            return (Style == CMBondStyle.kBondStyleDoubleCylinder || Style == CMBondStyle.kBondStyleRenderedDoubleCylinder);
        }

        public bool IsTripleBondStyle()
        {
            return (Style == CMBondStyle.kBondStyleTripleCylinder || Style == CMBondStyle.kBondStyleRenderedTripleCylinder);
        }
        #endregion // Simple Queries


        #region Queries

        // for bonds:
        // Z coord = 0.5(Z coords of endpoints)
        // centroid = ((x,y) of endpoints)

        public double Length()
        {
            // 3D distance between the atom centres, not the clipped drawn length; returns 0 when
            // either atom is missing.
            if (Atom1 != null && Atom2 != null)
                return CMVectorMath.VectorDistance(Atom1.OrthoCoordinates, Atom2.OrthoCoordinates);
            else
                return 0.0;
        }

        public CMAtom Partner(CMAtom theAtom)
        {
            // Atom1 is checked first, so a bond whose two ends are the same atom returns Atom2; an
            // atom at neither end gives null.
            if (Atom1 == theAtom) return Atom2;
            if (Atom2 == theAtom) return Atom1;
            return null;
        }

        public bool ContainsAtom(CMAtom atom)
        {
            return (Atom1 == atom || Atom2 == atom);
        }

        /// <summary>
        /// For two-colour styles Color1 and Color2 are swapped along with the atoms so each
        /// colour stays with the same end. Single-colour styles draw with Color1 only and dual-band
        /// styles take their colours from the atoms, so only the atoms need swapping.
        /// </summary>
        public void SwapAtoms() // remember to fix up atom colors if appropriate
        {
            CMAtom theAtom = Atom1;
            Atom1 = Atom2;
            Atom2 = theAtom;
            if (!UseSingleColorForStyle(this.Style) && !UseAtomColorsForStyle(this.Style))
            {
                CMColor theColor = Color1.Clone();
                Color1 = Color2.Clone();
                Color2 = theColor;
            }
        }

        /// <summary>
        /// Direction does not matter: Atom1's site must equal fromSite and Atom2's site toSite, or
        /// the reverse. When Atom1 has no site, the result is false whatever is passed.
        /// </summary>
        public bool ConnectsSite(CMSite fromSite, CMSite toSite)
        {
            if (!HasValidAtoms)
                return false;

            bool connects = false;
            CMSite site1 = Atom1.Site;
            // Only Atom1's site is null-checked; a null site on Atom2 can match only a null
            // argument.
            if (site1 != null)
            {
                CMSite site2 = Atom2.Site;
                if (site1 == fromSite)
                {
                    if (site2 == toSite)
                        connects = true;
                }
                else if (site1 == toSite)
                {
                    if (site2 == fromSite)
                        connects = true;
                }
            }
            return connects;
        }
        #endregion  // Queries

        #region CMISelection

        public double ZOrthoCoordinate()
        {
            if (HasValidAtoms)
                return 0.5 * (Atom1.OrthoCoordinates.Z + Atom2.OrthoCoordinates.Z);
            return 0f;
        }

        public CMVector Centroid()
        {
            if (HasValidAtoms)
                return CMVectorMath.Divide(CMVectorMath.Add(Atom1.OrthoCoordinates, Atom2.OrthoCoordinates), 2.0);
            return new CMVector(0f, 0f, 0f);
        }

        /// <summary>
        /// Tests the point against the bond's XY projection. The segment is clipped to the atom
        /// edges, and the point must fall in its bounding box and lie within Radius of the axis.
        /// Unlike the atom vector, the box is widened to at least Radius, not inflated.
        /// </summary>
        public bool ContainsPoint(Point pt)
        {
            if (!HasValidAtoms)
                return false;

            if (!Atom1.Visible || !Atom2.Visible)
                return false;

            double theRad = Radius; // arbitrary

            // result is stored here
            bool contains = false;

            // values here will be cropped at atom borders (rather than atom centres)
            Point theFirstPlotPoint = new Point(Atom1.OrthoCoordinates.X, Atom1.OrthoCoordinates.Y);
            Point theSecondPlotPoint = new Point(Atom2.OrthoCoordinates.X, Atom2.OrthoCoordinates.Y);

            // this code is in various places (search PlotRadius)
            Point theBondDirPlotPoint = new Point(theSecondPlotPoint.X - theFirstPlotPoint.X, theSecondPlotPoint.Y - theFirstPlotPoint.Y);
            double theBondLength = Math.Sqrt(theBondDirPlotPoint.X * theBondDirPlotPoint.X + theBondDirPlotPoint.Y * theBondDirPlotPoint.Y);
            Point theUnitPlotPoint = new Point(theBondDirPlotPoint.X / theBondLength, theBondDirPlotPoint.Y / theBondLength);
            // Endpoints move inward by each atom's PlotRadius. Example: atoms at (0,0) and (4,0)
            // with PlotRadius 1 leave the segment (1,0)–(3,0), so clicks on the atom discs fall to
            // the atoms.
            theFirstPlotPoint.X += Atom1.PlotRadius * theUnitPlotPoint.X;
            theFirstPlotPoint.Y += Atom1.PlotRadius * theUnitPlotPoint.Y;
            theSecondPlotPoint.X -= Atom2.PlotRadius * theUnitPlotPoint.X;
            theSecondPlotPoint.Y -= Atom2.PlotRadius * theUnitPlotPoint.Y;

            double theX1, theX2, theY1, theY2;
            if (theFirstPlotPoint.X < theSecondPlotPoint.X)
            {
                theX1 = theFirstPlotPoint.X;
                theX2 = theSecondPlotPoint.X;
            }
            else
            {
                theX1 = theSecondPlotPoint.X;
                theX2 = theFirstPlotPoint.X;
            }
            if (theFirstPlotPoint.Y < theSecondPlotPoint.Y)
            {
                theY1 = theFirstPlotPoint.Y;
                theY2 = theSecondPlotPoint.Y;
            }
            else
            {
                theY1 = theSecondPlotPoint.Y;
                theY2 = theFirstPlotPoint.Y;
            }
            Rect theBondRect = new Rect(theX1, theY1, theX2 - theX1, theY2 - theY1);

            // logical rect is never less than bond radius wide
            if (theBondRect.Width < theRad)
                theBondRect.Width = theRad;
            if (theBondRect.Height < theRad)
                theBondRect.Height = theRad;

            // quick check
            if (theBondRect.Contains(pt))
            {
                // point is (probably) between atoms
                // let's calculate it's perpendicular distance from the central axis...
                // a = theBond.Length()
                // b = distanceFromPointToAtom1
                // c = distanceFromPointToAtom2
                // cos A = (c²+a²-b²) / 2ca
                // height = c sin A
                // technically the perpendicular height is only valid when the point is within the bond... 
                // but we've already established this above

                double theDistBonds = CMVectorMath.DistanceBetweenPoints(theFirstPlotPoint, theSecondPlotPoint);
                double theDistFromP1 = CMVectorMath.DistanceBetweenPoints(pt, theFirstPlotPoint);
                double theDistFromP2 = CMVectorMath.DistanceBetweenPoints(pt, theSecondPlotPoint);
                // Requiring both distances to be under the segment length rejects points far
                // beyond either end before the perpendicular height is computed.
                if (theDistFromP1 < theDistBonds && theDistFromP2 < theDistBonds)
                {

                    // Same law-of-cosines construction as in CMAtomVector, taken at the second
                    // endpoint; the height is the point's distance from the axis line.
                    double theCosA = (theDistFromP2 * theDistFromP2 + theDistBonds * theDistBonds - theDistFromP1 * theDistFromP1) / (2 * theDistFromP2 * theDistBonds);
                    double theAngleA = Math.Acos(theCosA);
                    double theHeight = theDistFromP2 * Math.Sin(theAngleA);
                    if (theHeight < theRad)
                    {
                        contains = true;
                    }
                }
            }

            return contains;
        }

        #endregion

        #region CMCloneable

        public bool IsVisible()
        {
            // Unlike HasVisibleAtoms, this dereferences both atoms without a null check, so
            // callers must ensure both are set.
            return Atom1.Visible && Atom2.Visible;
        }

        /// <summary>
        /// Comparison delegate: orders by Atom1's label, then by Atom2's label when those tie,
        /// using string.CompareTo. For example, C1–O2 sorts after C1–O1. Any missing atom makes the
        /// pair compare equal.
        /// </summary>
        public static int CompareByAtomLabels(CMBond bond, CMBond otherBond)
        {
            if (bond.Atom1 == null || bond.Atom2 == null || otherBond.Atom1 == null || otherBond.Atom2 == null)
                return 0;

            string theStr1 = bond.Atom1.LabelForAtomOrSite();
            string theStr2 = otherBond.Atom1.LabelForAtomOrSite();
            int theCompare = theStr1.CompareTo(theStr2);
            if (theCompare == 0)
            {
                theStr1 = bond.Atom2.LabelForAtomOrSite();
                theStr2 = otherBond.Atom2.LabelForAtomOrSite();
                theCompare = theStr1.CompareTo(theStr2);
            }
            return theCompare;
        }

        /// <summary>
        /// Orders by ascending BondSpecificationID; a missing specification on either bond makes
        /// the pair compare equal.
        /// </summary>
        public static int CompareByBondSpecification(CMBond bond, CMBond otherBond)
        {
            if (bond.Spec == null || otherBond.Spec == null)
                return 0;
            if (bond.Spec.BondSpecificationID < otherBond.Spec.BondSpecificationID)
                return -1;
            if (bond.Spec.BondSpecificationID > otherBond.Spec.BondSpecificationID)
                return 1;
            return 0;
        }

        /// <summary>
        /// Two stages. First, the principal element symbols must match in either order, so C–O
        /// matches O–C. Second, the styles must be equal and the colours the style uses must agree
        /// within 0.1. Only this bond's atoms are null-checked; otherBond must have both atoms.
        /// </summary>
        public bool ShouldHaveSamePreviewAsBond(CMBond otherBond)
        {
            if (!HasValidAtoms)
                return false;

            bool retval = false;

            // first part is reasonably computationally expensive so we split out the test
            string theSymb1 = Atom1.PrincipalElementSymbol();
            string theSymb2 = Atom2.PrincipalElementSymbol();
            string theOtherSymb1 = otherBond.Atom1.PrincipalElementSymbol();
            string theOtherSymb2 = otherBond.Atom2.PrincipalElementSymbol();
            if (theSymb1.Equals(theOtherSymb1) && theSymb2.Equals(theOtherSymb2))
            {
                retval = true;
            }
            // The reversed pairing is tested too, so a bond stored in the opposite direction still
            // matches.
            if (theSymb1.Equals(theOtherSymb2) && theSymb2.Equals(theOtherSymb1))
            {
                retval = true;
            }

            if (!retval)
                return false;

            // second part is cheap(ish) so we based it on that
            // we only test colours that matter for a given style type
            if (Style != otherBond.Style)
                return false;
            if (UseAtomColorsForStyle(Style))
            {
                CMColor atomColA1 = Atom1.Color;
                CMColor atomColA2 = Atom2.Color;
                CMColor atomColB1 = otherBond.Atom1.Color;
                CMColor atomColB2 = otherBond.Atom2.Color;
                // Atom colours are compared in both pairings, mirroring the symbol check above.
                if (atomColA1.AreWithinTolerance(atomColB1, 0.1) && atomColA2.AreWithinTolerance(atomColB2, 0.1))
                {
                    return true;
                }
                if (atomColA1.AreWithinTolerance(atomColB2, 0.1) && atomColA2.AreWithinTolerance(atomColB1, 0.1))
                {
                    return true;
                }
            }
            else
            {
                // Single-colour styles compare only Color1. The remaining two-colour styles
                // compare Color1 with Color1 and Color2 with Color2, without trying the swapped
                // order.
                CMColor bondCol = otherBond.Color1;
                if (Color1.AreWithinTolerance(bondCol, 0.1))
                {
                    if (UseSingleColorForStyle(Style))
                    {
                        return true;
                    }
                    else
                    {
                        CMColor otherBondColor2 = otherBond.Color2;
                        if (Color2.AreWithinTolerance(otherBondColor2, 0.1))
                            return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Only the five dual-band styles take their colours from the atoms.
        /// </summary>
        public static bool UseAtomColorsForStyle(CMBondStyle theStyle)
        {
            switch (theStyle)
            {
                case CMBondStyle.kBondStyleRenderedDualBandCylinder:
                case CMBondStyle.kBondStyleDualBandLine:
                case CMBondStyle.kBondStyleDualBandCylinder:
                case CMBondStyle.kBondStyleThinDualBandCylinder:
                case CMBondStyle.kBondStyleRenderedThinDualBandCylinder:
                    return true;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Styles in neither this list nor UseAtomColorsForStyle, such as Blank and the multi-band
        /// styles, count as two-colour styles in SwapAtoms and ShouldHaveSamePreviewAsBond.
        /// </summary>
        public static bool UseSingleColorForStyle(CMBondStyle theStyle)
        {
            switch (theStyle)
            {
                case CMBondStyle.kBondStyleRenderedCylinder:
                case CMBondStyle.kBondStyleLine:
                case CMBondStyle.kBondStyleDashedLine:
                case CMBondStyle.kBondStyleDottedLine:
                case CMBondStyle.kBondStyleCylinder:
                case CMBondStyle.kBondStyleStriatedCylinder:
                case CMBondStyle.kBondStyleSegmentedCylinder:
                case CMBondStyle.kBondStyleSpheres:
                case CMBondStyle.kBondStyleDoubleCylinder:
                case CMBondStyle.kBondStyleTripleCylinder:
                case CMBondStyle.kBondStyleThinCylinder:
                case CMBondStyle.kBondStyleThinSegmentedCylinder:
                case CMBondStyle.kBondStyleThinSpheres:
                case CMBondStyle.kBondStyleRenderedSegmentedCylinder:
                case CMBondStyle.kBondStyleRenderedSpheres:
                case CMBondStyle.kBondStyleRenderedDoubleCylinder:
                case CMBondStyle.kBondStyleRenderedTripleCylinder:
                case CMBondStyle.kBondStyleRenderedThinCylinder:
                case CMBondStyle.kBondStyleRenderedThinSegmentedCylinder:
                case CMBondStyle.kBondStyleRenderedThinSpheres:
                    return true;

                default:
                    return false;
            }
        }

        #endregion // global statics

        /// <summary>
        /// Sphere styles are described as "Dotted Cylinder". Any value without a case, for example
        /// kBondStyleDualBandLine, gets "Bond Style: Unknown".
        /// </summary>
        public static string DescriptionForStyle(CMBondStyle style)
        {
            string descr = string.Empty;
            switch (style)
            {
                case CMBondStyle.kBondStyleBlank:
                    descr = "Bond Style: Blank";
                    break;
                case CMBondStyle.kBondStyleLine:
                    descr = "Bond Style: Line";
                    break;
                case CMBondStyle.kBondStyleDashedLine:
                    descr = "Bond Style: Dashed Line";
                    break;
                case CMBondStyle.kBondStyleDottedLine:
                    descr = "Bond Style: Dotted Line";
                    break;
                case CMBondStyle.kBondStyleMultiBandLine:
                    descr = "Bond Style: Multi-Band Line";
                    break;
                case CMBondStyle.kBondStyleStriatedCylinder:
                    descr = "Bond Style: Striated Cylinder";
                    break;
                case CMBondStyle.kBondStyleCylinder:
                    descr = "Bond Style: Plain Cylinder";
                    break;
                case CMBondStyle.kBondStyleDualBandCylinder:
                    descr = "Bond Style: Plain Dual-Band Cylinder";
                    break;
                case CMBondStyle.kBondStyleMultiBandCylinder:
                    descr = "Bond Style: Plain Multi-Band Cylinder";
                    break;
                case CMBondStyle.kBondStyleSegmentedCylinder:
                    descr = "Bond Style: Plain Segmented Cylinder";
                    break;
                case CMBondStyle.kBondStyleSpheres:
                    descr = "Bond Style: Plain Dotted Cylinder";
                    break;
                case CMBondStyle.kBondStyleDoubleCylinder:
                    descr = "Bond Style: Plain Double Cylinder";
                    break;
                case CMBondStyle.kBondStyleTripleCylinder:
                    descr = "Bond Style: Plain Triple Cylinder";
                    break;
                case CMBondStyle.kBondStyleThinCylinder:
                    descr = "Bond Style: Plain Thin Cylinder";
                    break;
                case CMBondStyle.kBondStyleThinDualBandCylinder:
                    descr = "Bond Style: Plain Thin Dual-Band Cylinder";
                    break;
                case CMBondStyle.kBondStyleThinMultiBandCylinder:
                    descr = "Bond Style: Plain Thin Multi-Band Cylinder";
                    break;
                case CMBondStyle.kBondStyleThinSegmentedCylinder:
                    descr = "Bond Style: Plain Thin Segmented Cylinder";
                    break;
                case CMBondStyle.kBondStyleThinSpheres:
                    descr = "Bond Style: Plain Thin Dotted Cylinder";
                    break;
                case CMBondStyle.kBondStyleRenderedCylinder:
                    descr = "Bond Style: Rendered Cylinder";
                    break;
                case CMBondStyle.kBondStyleRenderedDualBandCylinder:
                    descr = "Bond Style: Rendered Dual-Band Cylinder";
                    break;
                case CMBondStyle.kBondStyleRenderedMultiBandCylinder:
                    descr = "Bond Style: Rendered Multi-Band Cylinder";
                    break;
                case CMBondStyle.kBondStyleRenderedSegmentedCylinder:
                    descr = "Bond Style: Rendered Segmented Cylinder";
                    break;
                case CMBondStyle.kBondStyleRenderedSpheres:
                    descr = "Bond Style: Rendered Dotted Cylinder";
                    break;
                case CMBondStyle.kBondStyleRenderedDoubleCylinder:
                    descr = "Bond Style: Rendered Double Cylinder";
                    break;
                case CMBondStyle.kBondStyleRenderedTripleCylinder:
                    descr = "Bond Style: Rendered Triple Cylinder";
                    break;
                case CMBondStyle.kBondStyleRenderedThinCylinder:
                    descr = "Bond Style: Rendered Thin Cylinder";
                    break;
                case CMBondStyle.kBondStyleRenderedThinDualBandCylinder:
                    descr = "Bond Style: Rendered Thin Dual-Band Cylinder";
                    break;
                case CMBondStyle.kBondStyleRenderedThinMultiBandCylinder:
                    descr = "Bond Style: Rendered Thin Multi-Band Cylinder";
                    break;
                case CMBondStyle.kBondStyleRenderedThinSegmentedCylinder:
                    descr = "Bond Style: Rendered Thin Segmented Cylinder";
                    break;
                case CMBondStyle.kBondStyleRenderedThinSpheres:
                    descr = "Bond Style: Rendered Thin Dotted Cylinder";
                    break;
                default:
                    descr = "Bond Style: Unknown";
                    break;
            }
            return descr;
        }

        public CMBond Clone()
        {
            var theBond = Mapper.Map<CMBond>(this);
            // Atoms and specification are set back to the original instances, so the copy still
            // joins the same atoms and shares the specification object.
            theBond.Atom1 = Atom1; // necessary!
            theBond.Atom2 = Atom2;
            theBond.Spec = Spec; // these aren't clones
            return theBond;
        }

        public override string ToString()
        {
            string theStr = string.Empty;
            string theAtom1Str = "(undefined)";
            string theAtom2Str = "(undefined)";
            CMVector theAtom1V = new CMVector();
            CMVector theAtom2V = new CMVector();

            if (Atom1 != null)
            {
                theAtom1Str = Atom1.LabelForAtomOrSite();
                theAtom1V = Atom1.OrthoCoordinates;
            }
            if (Atom2 != null)
            {
                theAtom2Str = Atom2.LabelForAtomOrSite();
                theAtom2V = Atom2.OrthoCoordinates;
            }

            // Uses the invariant culture so decimals always use a point. Doubled braces print
            // literal braces around each coordinate triple. A missing atom prints "(undefined)"
            // and contributes a default CMVector to the distance.
            theStr = string.Format(CultureInfo.InvariantCulture, "\nBond from {0} at {{{1:F3}, {2:F3}, {3:F3}}} to {4} at {{{5:F3}, {6:F3}, {7:F3}}}. Distance = {8:F4} Å; Bond style = {9}; isPrimary = {10}; selected = {11}", 
                                        theAtom1Str, theAtom1V.X, theAtom1V.Y, theAtom1V.Z, 
                                        theAtom2Str, theAtom2V.X, theAtom2V.Y, theAtom2V.Z, CMVectorMath.VectorDistance(theAtom1V, theAtom2V), 
                                        Style, IsPrimaryBond, Selected);
            return theStr;
        }

        #region CMIRedBlueStereo

        /// <summary>
        /// Copies of both colours held between the optimise and restore calls; both stay null until
        /// OptimizeForRedBlueStereo runs.
        /// </summary>
        private CMColor SaveColor1;
        private CMColor SaveColor2;

        public void OptimizeForRedBlueStereo(bool useGreyscale)
        {
            // Both colours are saved before either is changed, so RestoreFromRedBlueStereo puts
            // back the exact pre-stereo pair.
            SaveColor1 = Color1.Clone();
            SaveColor2 = Color2.Clone();
            Color1 = Color1.OptimizeColorForRedBlueStereo(useGreyscale);
            Color2 = Color2.OptimizeColorForRedBlueStereo(useGreyscale);
        }

        public void RestoreFromRedBlueStereo()
        {
            Color1 = SaveColor1.Clone();
            Color2 = SaveColor2.Clone();
        }

        #endregion // CMIRedBlueStereo


    }
}
