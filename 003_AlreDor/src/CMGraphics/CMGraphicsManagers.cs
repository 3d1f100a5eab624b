/*
 * Defines snapshot cards that read the appearance values of model objects when they are built:
 * atoms, atom labels, atom vectors, label fonts, ellipsoids, bonds, bond labels, elbow joints,
 * polyhedra, lattice planes, the unit cell and the structure. Each card class except the unit cell
 * and surface cards has a comparer that decides whether two cards match, field by field. Bond and
 * polyhedron cards build nested atom cards and compare them through CMGraphicsAtomCardComparer, so
 * a change to an end or host atom also makes those cards differ. Vector cards compare numbers
 * within a small tolerance, while the others use exact equality. The unit cell card overrides
 * Equals and GetHashCode on itself instead.
 */
using System;
using AlreDor.Model;
using CMUtils;
using System.Collections.Generic;

namespace AlreDor.CMGraphics
{
	//
	// CMGraphicsAtomCard - The data fields that define the appearance of a plotted atom
	//
	public class CMGraphicsAtomCard
    {
		public CMSphereStyle SphereStyle { get; set; }
		public CMEllipsoidStyle EllipsoidStyle { get; set; }
		public bool PlotEllipsoidAsSphere { get; set; }
		public CMAtom Atom { get; set; }
		public float Radius { get; set; }
		public CMColor Color { get; set; }
		public CMVector FracCoordinates { get; set; }
		public bool Selected { get; set; }
		public string Occupancy { get; set; }

		/// <summary>
		/// Each value is read from the atom once, so the bool, float and string fields keep their
		/// construction-time values after the atom changes. Radius is narrowed to float, so a
		/// radius of 1.23456789 is stored as about 1.234568, and the comparer then compares the
		/// float.
		/// </summary>
		public CMGraphicsAtomCard(CMAtom anAtom)
        {
			Atom = anAtom;
			SphereStyle = anAtom.SphereStyle;
			EllipsoidStyle = anAtom.EllipsoidStyle;
			PlotEllipsoidAsSphere = anAtom.PlotEllipsoidAsSphere;
			Radius = (float)anAtom.Radius;
			Color = anAtom.Color;
			FracCoordinates = anAtom.FracCoordinates;
			Selected = anAtom.Selected;
			// The occupancy is kept as the text from OccupancyString, so two cards match on
			// occupancy only when those strings are identical.
			Occupancy = anAtom.OccupancyString();
		}
    }


    public partial class CMGraphicsAtomCardComparer : IEqualityComparer<CMGraphicsAtomCard>
    {
        /// <summary>
        /// Both cards must be non-null, since the first member access would throw otherwise. Atom
        /// uses ==, while Color and FracCoordinates go through the static object.Equals, which
        /// counts two nulls as equal and otherwise calls the first value's own Equals.
        /// </summary>
        public bool Equals(CMGraphicsAtomCard a, CMGraphicsAtomCard b)
        {
            // Equal when the card is for the same atom and every field that sets its appearance
            // matches.
            return (a.Atom == b.Atom) && (a.SphereStyle == b.SphereStyle) && (a.EllipsoidStyle == b.EllipsoidStyle) &&
                (a.PlotEllipsoidAsSphere == b.PlotEllipsoidAsSphere) && (a.Radius == b.Radius) && Equals(a.Color, b.Color) &&
                Equals(a.FracCoordinates, b.FracCoordinates) && (a.Selected == b.Selected) && (a.Occupancy == b.Occupancy);
        }

        public int GetHashCode(CMGraphicsAtomCard card)
        {
            return card.GetHashCode();
        }
    }


	//
	// CMGraphicsAtomLabelCard - The data fields that define the appearance of a plotted atom label
	//
	public class CMGraphicsAtomLabelCard
	{
		public CMAtom Atom { get; set; }
		public float Radius { get; set; }
		public CMVector FracCoordinates { get; set; }

		public string Label { get; set; }
		/// <summary>
		/// The constructor sets this to true, and the label comparer does not look at it.
		/// </summary>
		public bool LabelChanged { get; set; }

		/// <summary>
		/// Only the atom's own fields are read: its radius, narrowed to float, its fractional
		/// position and its label text.
		/// </summary>
		public CMGraphicsAtomLabelCard(CMAtom anAtom, CMStructure aStructure)
		{
			Atom = anAtom;
			Radius = (float)anAtom.Radius;
			FracCoordinates = anAtom.FracCoordinates;
			Label = anAtom.Label;
			LabelChanged = true;
		}
	}

	public partial class CMGraphicsAtomLabelCardComparer : IEqualityComparer<CMGraphicsAtomLabelCard>
	{
		/// <summary>
		/// The atom reference, the float radius, the position and the label text decide equality;
		/// LabelChanged plays no part. The label strings are compared by value with ordinal ==.
		/// </summary>
		public bool Equals(CMGraphicsAtomLabelCard a, CMGraphicsAtomLabelCard b)
		{
			return (a.Atom == b.Atom) && (a.Radius == b.Radius) && Equals(a.FracCoordinates, b.FracCoordinates) && (a.Label == b.Label);
		}

		public int GetHashCode(CMGraphicsAtomLabelCard card)
		{
			return card.GetHashCode();
		}
	}


	//
	// CMGraphicsAtomVectorCard - The data fields that define the appearance of a plotted atom vector
	//
	public class CMGraphicsAtomVectorCard
	{
		public CMAtomVector Vector { get; set; }
		public double Length { get; set; }
		public CMColor Color { get; set; }
		public double Radius { get; set; }
		public CMVector Direction { get; set; }
		public CMAtomVectorStyle Style { get; set; }
		public CMVector FracCordinates { get; set; }
		public bool Selected { get; set; }

		/// <summary>
		/// The card's Radius comes from the vector's ShaftRadius, and the rest is read from the
		/// vector as it stands when the card is built.
		/// </summary>
		public CMGraphicsAtomVectorCard(CMAtomVector vector)
        {
			Vector = vector;
			Length = vector.Length;
			Color = vector.Color;
			Radius = vector.ShaftRadius;
			Direction = vector.Direction;
			Style = vector.Style;
			FracCordinates = vector.FracCoordinates;
			Selected = vector.Selected;
        }
	}

	public partial class CMGraphicsAtomVectorCardComparer : IEqualityComparer<CMGraphicsAtomVectorCard>
	{
		/// <summary>
		/// Lengths 2.00000 and 2.00005 differ by 0.00005, which is under 0.0001, so they match,
		/// whereas 2.0002 would not. The vector reference, the color, the style and the selection
		/// flag must match exactly.
		/// </summary>
		public bool Equals(CMGraphicsAtomVectorCard a, CMGraphicsAtomVectorCard b)
		{
			// Lengths, radii and vectors match within VectorTolerance.
			return (a.Vector == b.Vector) && (Math.Abs(a.Length - b.Length) < VectorTolerance) && Equals(a.Color, b.Color) &&
				(Math.Abs(a.Radius - b.Radius) < VectorTolerance) && CMVectorMath.AreWithinTolerance(a.Direction, b.Direction, VectorTolerance) &&
				(a.Style == b.Style) && CMVectorMath.AreWithinTolerance(a.FracCordinates, b.FracCordinates, VectorTolerance) && (a.Selected == b.Selected);
		}

		public int GetHashCode(CMGraphicsAtomVectorCard card)
		{
			return card.GetHashCode();
		}

		/// <summary>
		/// The tolerance is absolute: the same 0.0001 applies to lengths, shaft radii and both
		/// vector comparisons, whatever their size.
		/// </summary>
		static readonly double VectorTolerance = 0.0001;
	}


	//
	// CMGraphicsLabelFontCard
	public class CMGraphicsLabelFontCard
	{
		public CMStructure Structure { get; set; }
		public string FontName { get; set; }
		public VelriRia.CMFontStyle FontStyle { get; set; }
		public float FontSize { get; set; }

		/// <summary>
		/// Starts as false in the constructor and is not part of the comparison.
		/// </summary>
		public bool Regenerate { get; set; }

		/// <summary>
		/// The font size is narrowed from the structure's value to float before it is stored, and
		/// the comparer compares the float.
		/// </summary>
		public CMGraphicsLabelFontCard(CMStructure aStructure)
        {
			Structure = aStructure;
			FontName = aStructure.LabelFontName;
			FontSize = (float)aStructure.LabelFontSize;
			FontStyle = aStructure.LabelFontStyle;
			Regenerate = false;
		}
    }


	public class CMGraphicsLabelFontCardComparer : IEqualityComparer<CMGraphicsLabelFontCard>
	{
		/// <summary>
		/// The structure reference, font name, float size and FontStyle, through its Equals, decide
		/// equality; Regenerate is ignored.
		/// </summary>
		public bool Equals(CMGraphicsLabelFontCard a, CMGraphicsLabelFontCard b)
		{
			return (a.Structure == b.Structure) && (a.FontName == b.FontName) && (a.FontSize == b.FontSize) && a.FontStyle.Equals(b.FontStyle);
		}

		public int GetHashCode(CMGraphicsLabelFontCard card)
		{
			// The hash uses the font name, which Equals also compares.
			return card.FontName == null ? 0 : card.FontName.GetHashCode();
		}
	}


	//
	// CMGraphicsEllipsoidCard - The data fields that define the appearance of a plotted ellipsoid
	//
	public class CMGraphicsEllipsoidCard
    {
		public CMEllipsoidStyle EllipsoidStyle { get; set; }
		public CMAtom Atom { get; set; }
		public float Radius { get; set; }
		public CMColor Color { get; set; }
		public CMVector FracCoordinates { get; set; }
		public bool Selected { get; set; }

		public CMMatrix XPA { get; set; }

		public CMGraphicsEllipsoidCard(CMAtom anAtom)
        {
			Atom = anAtom;
			EllipsoidStyle = anAtom.EllipsoidStyle;
			Radius = (float)anAtom.Radius;
			Color = anAtom.Color;
			FracCoordinates = anAtom.FracCoordinates;
			Selected = anAtom.Selected;
			// When the atom is plotted as a sphere, the card holds the identity matrix instead of
			// the atom's XPA. Two such cards therefore match on XPA whatever the atom's XPA holds,
			// and switching the flag changes the card.
			if(anAtom.PlotEllipsoidAsSphere)
            {
				XPA = CMMatrixMath.Identity();
            }
			else
            {
				XPA = anAtom.XPA;
            }
		}
	}


	public partial class CMGraphicsEllipsoidCardComparer : IEqualityComparer<CMGraphicsEllipsoidCard>
    {
		/// <summary>
		/// No sphere flag is stored or compared here; its effect reaches the comparison only
		/// through XPA, which CMMatrixMath.AreEqual checks.
		/// </summary>
		public bool Equals(CMGraphicsEllipsoidCard a, CMGraphicsEllipsoidCard b)
		{
			return (a.Atom == b.Atom) && (a.EllipsoidStyle == b.EllipsoidStyle) && (a.Radius == b.Radius) && Equals(a.Color, b.Color) &&
				Equals(a.FracCoordinates, b.FracCoordinates) && (a.Selected == b.Selected) && CMMatrixMath.AreEqual(a.XPA, b.XPA);
		}

		public int GetHashCode(CMGraphicsEllipsoidCard card)
        {
			return card.GetHashCode();
        }
	}


	//
	// CMGraphicsBondCard - The data fields that define the appearance of a plotted bond
	//
	public class CMGraphicsBondCard
    {
		public CMBondStyle Style { get; set; }
		public CMBond Bond { get; set; }
		public CMGraphicsAtomCard AtomCard1 { get; set; }
		public CMGraphicsAtomCard AtomCard2 { get; set; }
		public bool Selected { get; set; }
		public CMColor Color1 { get; set; }
		public CMColor Color2 { get; set; }
		public double Radius { get; set; }

		/// <summary>
		/// Fresh atom cards are built for both ends, so a later bond card differs whenever either
		/// end atom's appearance differs, even when the bond itself is unchanged.
		/// </summary>
		public CMGraphicsBondCard(CMBond aBond)
        {
			Style = aBond.Style;
			Bond = aBond;
			AtomCard1 = new CMGraphicsAtomCard(aBond.Atom1);
			AtomCard2 = new CMGraphicsAtomCard(aBond.Atom2);
			Selected = aBond.Selected;
			Color1 = aBond.Color1;
			Color2 = aBond.Color2;
			Radius = aBond.Radius;
        }
	}

	public partial class CMGraphicsBondCardComparer : IEqualityComparer<CMGraphicsBondCard>, IComparer<CMGraphicsBondCard>
	{
		public bool Equals(CMGraphicsBondCard a, CMGraphicsBondCard b)
		{
			// The bond's two atoms are compared through their own cards.
			return (a.Bond == b.Bond) && (a.Style == b.Style) && (a.Selected == b.Selected) && Equals(a.Color1, b.Color1) &&
				Equals(a.Color2, b.Color2) && (a.Radius == b.Radius) &&
				AtomCardComparer.Equals(a.AtomCard1, b.AtomCard1) && AtomCardComparer.Equals(a.AtomCard2, b.AtomCard2);
		}

		/// <summary>
		/// Orders cards by the underlying value of their bond style, giving a negative result when
		/// x's style is lower and 0 when the styles are the same. Sorting with it groups cards by
		/// style, and no other field takes part.
		/// </summary>
		public int Compare(CMGraphicsBondCard x, CMGraphicsBondCard y)
		{
			return x.Style - y.Style;
		}

		public int GetHashCode(CMGraphicsBondCard card)
		{
			return card.GetHashCode();
		}

		/// <summary>
		/// One atom-card comparer per bond-card comparer serves both bond ends.
		/// </summary>
		readonly CMGraphicsAtomCardComparer AtomCardComparer = new CMGraphicsAtomCardComparer();
	}


	//
	// CMGraphicsBondLabelCard - The data fields that define the appearance of a plotted bond label
	//
	public class CMGraphicsBondLabelCard
    {
		public CMBond Bond { get; set; }
		public double Length { get; set; }
		public string FontName { get; set; }
		public float FontSize { get; set; }
		public CMBondStyle BondStyle { get; set; }

		/// <summary>
		/// Length is the distance between the two atoms' orthogonal coordinates; for example, atoms
		/// at (0,0,0) and (3,4,0) give 5. It is compared exactly by the label comparer.
		/// </summary>
		public CMGraphicsBondLabelCard(CMBond aBond)
        {
			Bond = aBond;
			Length = CMVectorMath.SubtractVector(aBond.Atom1.OrthoCoordinates, aBond.Atom2.OrthoCoordinates).Magnitude();
			BondStyle = aBond.Style;
		}
	}

	public partial class CMGraphicsBondLabelCardComparer : IEqualityComparer<CMGraphicsBondLabelCard>
	{
		public bool Equals(CMGraphicsBondLabelCard a, CMGraphicsBondLabelCard b)
		{
			return (a.Bond == b.Bond) && (a.Length == b.Length) && (a.FontName == b.FontName) && (a.FontSize == b.FontSize) && (a.BondStyle == b.BondStyle);
		}

		public int GetHashCode(CMGraphicsBondLabelCard obj)
		{
			return obj.GetHashCode();
		}
	}


	//
	// CMGraphicsElbowJointCard - The data fields that define the appearance of an atom to which a bond attaches
	//
	public class CMGraphicsElbowJointCard
	{
		public CMAtom Atom { get; set; }
		public CMBond Bond { get; set; }
		public float Radius { get; set; }
		public bool IsPlain { get; set; }

		/// <summary>
		/// Radius is a fraction of the normal size: with thinBondRadiusFrac 0.3, a thin-style bond
		/// gets 0.3 and any other style gets 1.0. Both the thin test and the plain test are made by
		/// CMGraphicsBondsManager from the bond's style.
		/// </summary>
		public CMGraphicsElbowJointCard(CMAtom atom, CMBond bond, float thinBondRadiusFrac)
        {
			Atom = atom;
			Bond = bond;
			Radius = CMGraphicsBondsManager.IsBondStyleThin(bond.Style) ? thinBondRadiusFrac : 1.0f;
			IsPlain = CMGraphicsBondsManager.IsBondStylePlain(bond.Style);
		}
    }


	public class CMGraphicsElbowJointCardComparer : IEqualityComparer<CMGraphicsElbowJointCard>
    {
		public bool Equals(CMGraphicsElbowJointCard x, CMGraphicsElbowJointCard y)
        {
			return false;
        }

		public int GetHashCode(CMGraphicsElbowJointCard obj)
		{
			return obj.GetHashCode();
		}
	}


	//
	// CMGraphicsPolyhedronCard - The data fields that define the appearance of a polyhedron
	//
	class CMGraphicsPolyhedronCard
    {
		public CMPolyStyle Style { get; set; }
		public CMColor Color { get; set; }
		public CMPolyhedron Poly { get; set; }
		public CMGraphicsAtomCard HostAtomCard { get; set; }
		public bool Selected { get; set; }

		/// <summary>
		/// The host atom gets its own fresh atom card, so a change to the host atom's appearance
		/// also changes the polyhedron card.
		/// </summary>
		public CMGraphicsPolyhedronCard(CMPolyhedron aPoly)
		{
			Style = aPoly.Style;
			Color = aPoly.Color;
			Poly = aPoly;
			HostAtomCard = new CMGraphicsAtomCard(aPoly.HostAtom);
			// Reads through the Poly property, so it must come after Poly is assigned; moved
			// earlier, it would read a null Poly and throw.
			Selected = Poly.Selected;
		}
	}


	partial class CMGraphicsPolyhedronCardComparer : IEqualityComparer<CMGraphicsPolyhedronCard>
	{
		public bool Equals(CMGraphicsPolyhedronCard a, CMGraphicsPolyhedronCard b)
		{
			// The host atom is compared through its own card.
			return (a.Poly == b.Poly) && (a.Style == b.Style) && Equals(a.Color, b.Color) && (a.Selected == b.Selected) &&
				AtomCardComparer.Equals(a.HostAtomCard, b.HostAtomCard);
		}

		public int GetHashCode(CMGraphicsPolyhedronCard card)
		{
			return card.GetHashCode();
		}

		/// <summary>
		/// One shared atom-card comparer is used for the host-atom check.
		/// </summary>
		readonly CMGraphicsAtomCardComparer AtomCardComparer = new CMGraphicsAtomCardComparer();
	}


	//
	// CMGraphicsLatticePlaneCard - Data fields that define the appearance of crystal lattice planes
	//
	public class CMGraphicsLatticePlaneCard
    {
		public bool ShowMultiple { get; set; }
		public CMVector Indices { get; set; }
		public double RelativePosition { get; set; }
		public CMColor Color { get; set; }
		public double Opacity { get; set; }
		public CMLatticePlane Plane { get; set; }

		public CMGraphicsLatticePlaneCard(CMLatticePlane plane)
        {
			ShowMultiple = plane.ShowMultiple;
			Indices = plane.Indices;
			RelativePosition = plane.RelativePosition;
			Color = plane.Color;
			Opacity = plane.Opacity;
			Plane = plane;
        }
	}


	public partial class CMGraphicsLatticePlaneCardComparer : IEqualityComparer<CMGraphicsLatticePlaneCard>
	{
		public bool Equals(CMGraphicsLatticePlaneCard a, CMGraphicsLatticePlaneCard b)
		{
			// The plane reference and every copied value must match, with Indices and Color going
			// through object.Equals and RelativePosition and Opacity compared exactly.
			return (a.Plane == b.Plane) && (a.ShowMultiple == b.ShowMultiple) && Equals(a.Indices, b.Indices) &&
				(a.RelativePosition == b.RelativePosition) && Equals(a.Color, b.Color) && (a.Opacity == b.Opacity);
		}

		public int GetHashCode(CMGraphicsLatticePlaneCard obj)
		{
			return obj.GetHashCode();
		}
	}


	//
	// CMGraphicsUnitCellCard - Data fields that define the appearance and content of the unit cell
	//
	public class CMGraphicsUnitCellCard
    {
		public CMCrystal Crystal { get; set; }
		public CMVector RangeMin { get; set; }
		public CMVector RangeMax { get; set; }
		public CMIntVector NumCells { get; set; }

		public CMGraphicsUnitCellCard(CMCrystal crystal)
        {
			Crystal = crystal;
			// The bounds are recalculated from the crystal's current range before NumCells is
			// read, so the cell counts stored below match RangeMin and RangeMax. New CMIntVector
			// and CMVector objects are built from these values rather than keeping the crystal's
			// own vector objects.
			crystal.CellFrame.CalculateBounds(crystal.RangeMin, crystal.RangeMax);
			NumCells = new CMIntVector(crystal.CellFrame.NumCells);
			RangeMin = new CMVector(crystal.RangeMin);
			RangeMax = new CMVector(crystal.RangeMax);
		}

		public override bool Equals(object obj)
		{
			// A null argument or any object that is not a unit cell card fails the pattern match
			// and gives false.
			if (!(obj is CMGraphicsUnitCellCard a)) return false;
			// The cell counts are compared component by component, and the ranges with ==. The
			// Crystal reference is not compared, so cards for different crystals with the same
			// counts and ranges can match.
			return (a.NumCells.X == NumCells.X) && (a.NumCells.Y == NumCells.Y) && (a.NumCells.Z == NumCells.Z) && (a.RangeMin == RangeMin) && (a.RangeMax == RangeMax);
		}

		/// <summary>
		/// For counts (1, 2, 3), since an int hashes to its own value: (1*31 + 2)*31 + 3 = 1026.
		/// The unchecked block lets large counts wrap around instead of throwing.
		/// </summary>
		public override int GetHashCode()
		{
			// The hash comes from the cell counts, which Equals also compares.
			return unchecked((NumCells.X.GetHashCode() * 31 + NumCells.Y.GetHashCode()) * 31 + NumCells.Z.GetHashCode());
		}

	}


	//
	// CMGraphicsStructureCard - Data fields that define the appearance and content of a structure
	//
	public class CMGraphicsStructureCard
    {
		public bool IsMolecule { get; set; }
		public double A { get; set; }
		public double B { get; set; }
		public double C { get; set; }
		public double Alpha { get; set; }
		public double Beta { get; set; }
		public double Gamma { get; set; }
		public CMModelType ModelType { get; set; }
		public bool Visible { get; set; }

		public CMAtomLabelType LabelType { get; set; }
		public double EllipsoidSphereRadius { get; set; }
		public double EllipsoidProbability { get; set; }

		public CMGraphicsStructureCard(CMStructure structure)
        {
			IsMolecule = structure.IsMolecule;
			Visible = structure.Visible;
			ModelType = structure.ModelType;
			LabelType = structure.AtomLabelType;
			EllipsoidSphereRadius = structure.EllipsoidSphereRadius;
			EllipsoidProbability = structure.EllipsoidProbability;
			// A structure that is not a molecule must be a CMCrystal, because otherwise the as
			// cast gives null and reading A throws. For molecules, A through Gamma stay at 0, so
			// two molecule cards always match on those six fields.
			if (!IsMolecule)
            {
				CMCrystal a = structure as CMCrystal;
				A = a.A;
				B = a.B;
				C = a.C;
				Alpha = a.Alpha;
				Beta = a.Beta;
				Gamma = a.Gamma;
			}
        }
	}


	public partial class CMGraphicsStructureCardComparer : IEqualityComparer<CMGraphicsStructureCard>
	{
		public bool Equals(CMGraphicsStructureCard a, CMGraphicsStructureCard b)
		{
			// All twelve fields are compared exactly, with doubles compared by ==, so even a tiny
			// change to a cell length or angle makes the cards differ.
			return (a.IsMolecule == b.IsMolecule) && (a.A == b.A) && (a.B == b.B) && (a.C == b.C) && (a.Alpha == b.Alpha) &&
				(a.Beta == b.Beta) && (a.Gamma == b.Gamma) && (a.ModelType == b.ModelType) && (a.Visible == b.Visible) &&
				(a.LabelType == b.LabelType) && (a.EllipsoidSphereRadius == b.EllipsoidSphereRadius) && (a.EllipsoidProbability == b.EllipsoidProbability);
		}

		public int GetHashCode(CMGraphicsStructureCard obj)
		{
			return obj.GetHashCode();
		}
	}


	public class CMGraphicsSurfaceCard
	{
		/// <summary>
		/// The count is set separately from Points, and nothing here keeps it equal to the list's
		/// Count.
		/// </summary>
		public int NumberOfPoints { get; set; }
		public List<CMColorPoint> Points { get; set; }
	}
}
