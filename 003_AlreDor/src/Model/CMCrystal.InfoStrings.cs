/*
 * Formats a crystal's atom, bond, coordinate and displacement data as fixed-width text for the
 * info panel, the log window and the text and HTML exports. The bond tables call
 * PrimaryBondedNeighbours for the centre atom and BondDistanceFromAtom for each pair, and add a ±
 * standard deviation only when HasErrors is set. Atom numbers in every table are 1-based positions
 * in the full Atoms list, so the numbers of hidden atoms leave gaps. DistancesAndAnglesString
 * chains the virtual BondInfoForAtom with AngleInfoForAtom for each visible bonded atom. Most
 * numeric formatting passes the invariant culture, so the decimal separator does not follow the
 * user's locale.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;


using CMUtils;
using CMUtils.Internal;
using AlreDor.Utils;
using System.Globalization;

namespace AlreDor.Model
{
	// MARK: -
	// MARK: class CMCrystal

	public partial class CMCrystal : CMStructure, CMUtils.CMIRedBlueStereo
	{

		// MARK: -
		// MARK: Bond information

		public override string BondInfoForAtom(CMAtom theAtom)
		{
			// When the crystal carries standard uncertainties, the bond table is built here so
			// each distance can carry its ± value; otherwise the base class table is returned
			// unchanged.
			if (HasErrors)
				return BondErrorAndInfoForAtom(theAtom);
			else
				return base.BondInfoForAtom(theAtom);
		}

		/// <summary>
		/// Builds the bond table around theAtom: a title, a two-line header, the centre atom's own
		/// row with no distance, then one row per primary bonded neighbour with its distance.
		/// Returns an empty string when the neighbour list is null or empty.
		/// </summary>
		private string BondErrorAndInfoForAtom(CMAtom theAtom)
		{
			if (!HasErrors)
				return string.Empty;

			// Atom numbers are 1-based positions in Atoms, matching the numbering used by the
			// coordinate tables.
			int atomNo = 1 + Atoms.IndexOf(theAtom);
			if (atomNo == -1)
				return string.Empty;

			// Get bonds
			List<CMAtom> atoms = PrimaryBondedNeighbours(theAtom);
			if (atoms == null || atoms.Count == 0)
				return string.Empty;

			string theString = string.Format(CultureInfo.InvariantCulture, "Table of coordinates and bond distances around {0} ({1}) № {2}", theAtom.LabelForAtomOrSite(), theAtom.OccupancyStringForAtomOrSite(), atomNo);
			theString += Environment.NewLine;
			string divString = string.Empty;
			// The longer divider spans the ' ± sd' suffix that neighbour rows get under HasErrors.
			if (HasErrors)
			{
				divString += "----------------------------------------------------------------------------------------------";
			}
			else
			{
				divString += "-------------------------------------------------------------------------------------";
			}
			theString += divString;
			theString += Environment.NewLine;
			theString += " Site    Elmt  Atom       Fractional Coordinates    Screen Coordinates         d [Å] ";
			theString += Environment.NewLine;
			theString += " Label   Sym   Number     x       y       z         x [Å]   y [Å]   z [Å]           ";
			theString += Environment.NewLine;
			theString += divString;
			theString += Environment.NewLine;

			string elementSymbol = StringUtils.ToUTF8(theAtom.PrincipalElementSymbol());
			string atomLabel = StringUtils.ToUTF8(theAtom.LabelForAtomOrSite());
			// The centre atom's row leaves the distance column blank; fractional coordinates print
			// to four decimals and screen coordinates to three, each right-aligned in eight
			// characters.
			theString += string.Format(CultureInfo.InvariantCulture, " {0,-6}  {1,-2}    {2,-9}{3,8:0.0000}{4,8:0.0000}{5,8:0.0000}  {6,8:0.000}{7,8:0.000}{8,8:0.000}           ", atomLabel, elementSymbol, atomNo, theAtom.FracCoordinates.X, theAtom.FracCoordinates.Y, theAtom.FracCoordinates.Z, theAtom.OrthoCoordinates.X, theAtom.OrthoCoordinates.Y, theAtom.OrthoCoordinates.Z);
			theString += Environment.NewLine;
			theString += divString;
			theString += Environment.NewLine;

			foreach (CMAtom atom in atoms)
			{
				// For a hidden neighbour the orthogonal coordinates are recomputed from its
				// fractional ones through OriMat and written back onto the atom, so building this
				// text changes that atom's state before its row is printed.
				if (!atom.Visible)
				{
					CMVector fracCoord = atom.FracCoordinates;
					CMMatrix ortho = OriMat;
					atom.OrthoCoordinates = CMUtils.CMMatrixMath.MultiplyVector(ortho, fracCoord);
				}

				int thisAtomNo = 1 + Atoms.IndexOf(atom);
				if (thisAtomNo == -1)
					continue;

				double sd = 0;
				// len is the bond length in Å and sd receives its standard deviation, which is
				// appended only when HasErrors is set.
				double len = BondDistanceFromAtom(theAtom, atom, out sd);

				elementSymbol = StringUtils.ToUTF8(atom.PrincipalElementSymbol());
				atomLabel = StringUtils.ToUTF8(atom.LabelForAtomOrSite());
				theString += string.Format(CultureInfo.InvariantCulture, " {0,-6}  {1,-2}    {2,-9}{3,8:0.0000}{4,8:0.0000}{5,8:0.0000}  {6,8:0.000}{7,8:0.000}{8,8:0.000}  {9,8:0.000}", atomLabel, elementSymbol, thisAtomNo, atom.FracCoordinates.X, atom.FracCoordinates.Y, atom.FracCoordinates.Z, atom.OrthoCoordinates.X, atom.OrthoCoordinates.Y, atom.OrthoCoordinates.Z, len);

				if (HasErrors)
				{
					theString += string.Format(CultureInfo.InvariantCulture, " ± {0,6:0.0000}", sd);
				}
				theString += Environment.NewLine;
			}

			theString += divString;
			theString += Environment.NewLine;

			return theString;
		}
		/// <summary>
		/// Describes one bond as 'A -&gt; B  length' followed by the fractional difference atom2 −
		/// atom1 as a lattice vector. U keeps its own sign while V and W print as a sign character
		/// and an absolute value; a difference of (1, −0.5, 0) prints '1.000 a - 0.500 B + 0.000
		/// c'.
		/// </summary>
		protected override string PrintInfoForBond(CMBond theBond)
		{
			CMAtom atom1 = theBond.Atom1;
			CMAtom atom2 = theBond.Atom2;
			double sd = 0;
			double len = BondDistanceFromAtom(atom1, atom2, out sd);

			CMVector diff = CMVectorMath.SubtractVector(atom2.FracCoordinates, atom1.FracCoordinates);
			char vSignChar = '+';
			if (diff.V < 0)
				vSignChar = '-';
			char wSignChar = '+';
			if (diff.W < 0)
				wSignChar = '-';

			string theString = string.Format(CultureInfo.InvariantCulture, "{0} -> {1}  {2:F4}", atom1.LabelForAtomOrSite(), atom2.LabelForAtomOrSite(), len);
			if(HasErrors)
			{
				theString += string.Format(CultureInfo.InvariantCulture, " ± {0:F4}", sd);
			}

			theString += string.Format(CultureInfo.InvariantCulture, " Å; Lattice Vector:\t{0:F3} a {1} {2:F3} B {3} {4:F3} c", diff.U, vSignChar, Math.Abs(diff.V), wSignChar, Math.Abs(diff.W));
			theString += Environment.NewLine;
			theString += Environment.NewLine;
			return theString;
		}

		/// <summary>
		/// Logs the visible atoms of visible sites with occupancy and both coordinate sets. The No.
		/// column is the 1-based index in the full Atoms list, so with atoms 3 and 4 hidden the
		/// column reads 1, 2, 5.
		/// </summary>
		public override void PrintVisibleCoordinates()
		{
			WindowLogger.Instance.InfoFormat("\nVisible coordinates for '{0}':-", Name);
			WindowLogger.Instance.Info("------------------------------------------------------------------------------------------");
			WindowLogger.Instance.Info("                                Fractional Coordinates          Orthogonal Coordinates  ");
			WindowLogger.Instance.Info(" No.     Label   Occupancy      x         y         z           xo [Å]   yo [Å]   zo [Å]   ");
			WindowLogger.Instance.Info("------------------------------------------------------------------------------------------");

			foreach (CMAtom atom in Atoms.Where(a => a.Visible))
			{
				CMSite s = atom.Site;
				// An atom with no site, or whose site is hidden, is skipped even when the atom
				// itself is visible.
				if (s == null || !s.Visible)
					continue;

				WindowLogger.Instance.InfoFormat(CultureInfo.InvariantCulture, " {0,5}.  {1,-6}  {2,-12} {3,10:F6}{4,10:F6}{5,10:F6} {6,9:F4}{7,9:F4}{8,9:F4}", Atoms.IndexOf(atom) + 1, StringUtils.ToUTF8(s.Label), StringUtils.ToUTF8(s.OccupancyString()), atom.FracCoordinates.X, atom.FracCoordinates.Y, atom.FracCoordinates.Z, atom.OrthoCoordinates.X, atom.OrthoCoordinates.Y, atom.OrthoCoordinates.Z);
			}

			WindowLogger.Instance.Info("------------------------------------------------------------------------------------------");
		}

		/// <summary>
		/// The coordinates export: the visible atoms of visible sites in the table that
		/// PrintVisibleCoordinates logs.
		/// </summary>
		public override string CoordinatesString()
		{
			using (var writer = new StringWriter(CultureInfo.InvariantCulture))
			{
				writer.WriteLine("Coordinates for \"{0}\"", Name);
				writer.WriteLine();
				writer.WriteLine("------------------------------------------------------------------------------------------");
				writer.WriteLine("                                Fractional Coordinates          Orthogonal Coordinates  ");
				writer.WriteLine(" No.     Label   Occupancy      x         y         z           xo [Å]   yo [Å]   zo [Å]   ");
				writer.WriteLine("------------------------------------------------------------------------------------------");
				// Same filter and numbering as PrintVisibleCoordinates, with the site checks
				// folded into the predicate.
				foreach (CMAtom atom in Atoms.Where(a => a.Visible && a.Site != null && a.Site.Visible))
					writer.WriteLine(" {0,5}.  {1,-6}  {2,-12} {3,10:F6}{4,10:F6}{5,10:F6} {6,9:F4}{7,9:F4}{8,9:F4}", Atoms.IndexOf(atom) + 1, StringUtils.ToUTF8(atom.Site.Label), StringUtils.ToUTF8(atom.Site.OccupancyString()), atom.FracCoordinates.X, atom.FracCoordinates.Y, atom.FracCoordinates.Z, atom.OrthoCoordinates.X, atom.OrthoCoordinates.Y, atom.OrthoCoordinates.Z);
				writer.WriteLine("------------------------------------------------------------------------------------------");
				return writer.ToString();
			}
		}

		/// <summary>
		/// The visible coordination export: the bond specifications, then each visible atom with
		/// its coordination number and its visible neighbours, in the columns of
		/// CrystalCoordinationString.
		/// </summary>
		public override string VisibleCoordinationString()
		{
			// The visible atoms are taken once, so the count in the heading matches the blocks
			// written below.
			CMAtom[] visibleAtoms = VisibleAtoms.ToArray();
			using (var writer = new StringWriter(CultureInfo.InvariantCulture))
			{
				writer.WriteLine("Visible coordination data for \"{0}\"", Name);
				writer.WriteLine();
				writer.WriteLine("1. Summary of bond specifications:");
				int i = 0;
				// Specifications are numbered from 1 in enumeration order, with their distance
				// range to two decimals.
				foreach (CMBondSpecification bondSpec in BondSpecs)
					writer.WriteLine("{0,-2}. {1,2} -- {2,2}  {3,5:F2} to {4,5:F2} Å", ++i, bondSpec.FromSymbol.ToUTF8(), bondSpec.ToSymbol.ToUTF8(), bondSpec.MinDistance, bondSpec.MaxDistance);
				writer.WriteLine();
				writer.WriteLine();
				writer.WriteLine("2. Listing of all {0} visible atoms, each with its visible bonded neighbours:", visibleAtoms.Length);
				writer.WriteLine("---------------------------------------------------------------------------------------------------------");
				writer.WriteLine("                     Fractional Coordinates                 Orthogonal Coordinates [Å]                 ");
				writer.WriteLine("CN   Elmt Label      x           y           z              xor         yor         zor           d [Å]  ");
				writer.WriteLine("---------------------------------------------------------------------------------------------------------");
				foreach (CMAtom atom in visibleAtoms)
				{
					// CN counts every primary bonded neighbour; only the visible ones are listed.
					List<CMAtom> neighbours = PrimaryBondedNeighbours(atom) ?? new List<CMAtom>();
					writer.WriteLine("[{0}] {1,2}   {2,6} {3,12:F6}{4,12:F6}{5,12:F6}  {6,12:F5}{7,12:F5}{8,12:F5}", neighbours.Count, atom.PrincipalElementSymbol().ToUTF8(), atom.LabelForAtomOrSite().ToUTF8(),
						atom.FracCoordinates.X, atom.FracCoordinates.Y, atom.FracCoordinates.Z, atom.OrthoCoordinates.X, atom.OrthoCoordinates.Y, atom.OrthoCoordinates.Z);
					// The distance column here is the Euclidean distance between the two
					// orthogonal coordinate vectors, with no standard deviation.
					foreach (CMAtom neighbour in neighbours.Where(b => b.Visible))
						writer.WriteLine("     {0,2}   {1,6} {2,12:F6}{3,12:F6}{4,12:F6}  {5,12:F5}{6,12:F5}{7,12:F5}  {8,12:F5}", neighbour.PrincipalElementSymbol().ToUTF8(), neighbour.LabelForAtomOrSite().ToUTF8(),
							neighbour.FracCoordinates.X, neighbour.FracCoordinates.Y, neighbour.FracCoordinates.Z, neighbour.OrthoCoordinates.X, neighbour.OrthoCoordinates.Y, neighbour.OrthoCoordinates.Z,
							CMVectorMath.VectorDistance(atom.OrthoCoordinates, neighbour.OrthoCoordinates));
					writer.WriteLine();
				}
				writer.WriteLine("---------------------------------------------------------------------------------------------------------");
				return writer.ToString();
			}
		}

		/// <summary>
		/// The distances and angles export: for each visible atom with neighbours, the crystal's
		/// bond table (with standard deviations when the crystal has errors) and its angle table.
		/// </summary>
		public override string DistancesAndAnglesString()
		{
			using (var writer = new StringWriter(CultureInfo.InvariantCulture))
			{
				writer.WriteLine("Distance and angle data for \"{0}\"", Name);
				writer.WriteLine();
				writer.WriteLine("Calculated formula: {0}", StringUtils.ToUTF8(FormulaStringForDisplayedAtomsIncludingHidden(true)));
				writer.WriteLine("Unit cell: a = {0:F5} Å, b = {1:F5} Å, c = {2:F5} Å, alpha = {3:F4}°, beta = {4:F4}°, gamma = {5:F4}°", A, B, C, Alpha, Beta, Gamma);
				writer.WriteLine();
				CMAtom[] sortedAtoms = VisibleAtoms.ToArray();
				// Atoms are ordered by CompareByAdjustedAtomOrSiteLabel, so the blocks follow
				// label order rather than the order of Atoms.
				Array.Sort(sortedAtoms, CMAtom.CompareByAdjustedAtomOrSiteLabel);
				foreach (CMAtom atom in sortedAtoms)
				{
					List<CMAtom> neighbours = PrimaryBondedNeighbours(atom);
					// An atom with no bonded neighbours produces no block at all.
					if (neighbours == null || neighbours.Count == 0)
						continue;
					// Going through the virtual BondInfoForAtom means the ± column appears exactly
					// when HasErrors is set.
					writer.Write("{0}", BondInfoForAtom(atom));
					// An angle needs two bonds at the atom, so the angle table is written only for
					// two or more neighbours.
					if (neighbours.Count > 1)
						writer.Write("{0}", AngleInfoForAtom(atom, false));
				}
				return writer.ToString();
			}
		}

		/// <summary>
		/// The HTML export's body: the cell, the space group and the fractional coordinates of
		/// the sites.
		/// </summary>
		protected override void WriteHTML(StreamWriter writer)
		{
			writer.WriteLine("\t\t\t<TABLE WIDTH=\"{0}\" BORDER=\"0\" CELLSPACING=\"0\" CELLPADDING=\"0\"><TR><TD>", kHTMLTableWidth);
			writer.WriteLine("\t\t\t\t<CENTER><H3>Crystal Data</H3></CENTER>");
			writer.WriteLine(string.Format(CultureInfo.InvariantCulture, "\t\t\t\t<P>a = {0:F5} &Aring;, b = {1:F5} &Aring;, c = {2:F5} &Aring;, &alpha; = {3:F4}&deg;, &beta; = {4:F4}&deg;, &gamma; = {5:F4}&deg;</P>", A, B, C, Alpha, Beta, Gamma));
			writer.WriteLine("\t\t\t\t<P>Space group: {0}</P>", StringUtils.ToUTF8(SpaceGroupSymbol ?? string.Empty));
			writer.WriteLine("\t\t\t\t<H4>Fractional Coordinates of the Sites</H4>");
			writer.WriteLine("\t\t\t\t<TABLE WIDTH=\"100%\" BGCOLOR=\"{0}\" BORDER=\"{1}\" CELLSPACING=\"{2}\" CELLPADDING=\"{3}\">", kHTMLTableBorderColor, 0, 1, 3);
			writer.WriteLine("\t\t\t\t\t<TR><TD BGCOLOR=\"#EEEEEE\"></TD><TD BGCOLOR=\"#EEEEEE\">Label</TD><TD BGCOLOR=\"#EEEEEE\">Occupancy</TD><TD BGCOLOR=\"#EEEEEE\">x</TD><TD BGCOLOR=\"#EEEEEE\">y</TD><TD BGCOLOR=\"#EEEEEE\">z</TD></TR>");
			int i = 0;
			// Every site is listed, hidden or not, numbered from 1 in Sites order, with fractional
			// coordinates to five decimals.
			foreach (CMSite site in Sites)
				writer.WriteLine(string.Format(CultureInfo.InvariantCulture, "\t\t\t\t\t<TR><TD BGCOLOR=\"#EEEEEE\" ALIGN=\"RIGHT\"><TT>{0}</TT></TD><TD BGCOLOR=\"#FFFFFF\"><TT>{1}</TT></TD><TD BGCOLOR=\"#FFFFFF\"><TT>{2}</TT></TD><TD BGCOLOR=\"#FFFFFF\" ALIGN=\"RIGHT\"><TT>{3:F5}</TT></TD><TD BGCOLOR=\"#FFFFFF\" ALIGN=\"RIGHT\"><TT>{4:F5}</TT></TD><TD BGCOLOR=\"#FFFFFF\" ALIGN=\"RIGHT\"><TT>{5:F5}</TT></TD></TR>",
					++i, StringUtils.ToUTF8(site.Label), StringUtils.ToUTF8(site.OccupancyString()), site.FracCoordinates.X, site.FracCoordinates.Y, site.FracCoordinates.Z));
			writer.WriteLine("\t\t\t\t</TABLE>");
			writer.WriteLine("\t\t\t</TD></TR></TABLE>");
		}

		/// <summary>
		/// Builds the highlighted-atom text: site label and occupancy, fractional coordinates with
		/// uncertainties when present, window coordinates, displacement parameters when the crystal
		/// has ellipsoids, then the coordination number and polyhedron details. Returns a fixed
		/// message when the atom has no site.
		/// </summary>
		public override string AtomInfoForAtom(CMAtom atom)
		{
			int atomNo = 1 + Atoms.IndexOf(atom);
			if (atomNo == -1)
				return string.Empty;

			CMSite site = atom.Site;
			if (site == null)
				return "No site information for atom";

			string theString = string.Format(CultureInfo.InvariantCulture, "Information for highlighted atom \" {0}\" ({1}) No. {2}:-", site.Label, site.OccupancyString(), atomNo);
			theString += Environment.NewLine;

            CMVector sigmaFrac = site.SigmaFrac;
			// Uncertainties print in parenthesised form, scaled to units of the fifth decimal: x =
			// 0.12345 with sigma 0.00012 gives 0.12345(12). If any component is positive all three
			// get the bracket, a zero one showing (0).
			if (HasErrors && (sigmaFrac.X > 0 || sigmaFrac.Y > 0 || sigmaFrac.Z > 0))
            {
				theString += string.Format(CultureInfo.InvariantCulture, "                Fractional coordinates:  {0:F5}({1:F0}),  {2:F5}({3:F0}),  {4:F5}({5:F0})", atom.FracCoordinates.X, 100000 * sigmaFrac.X, atom.FracCoordinates.Y, 100000 * sigmaFrac.Y, atom.FracCoordinates.Z, 100000 * sigmaFrac.Z);
				theString += Environment.NewLine;
			}
            else
            {
				theString += string.Format(CultureInfo.InvariantCulture, "                Fractional coordinates:  {0:F5},  {1:F5},  {2:0.00000}", atom.FracCoordinates.X, atom.FracCoordinates.Y, atom.FracCoordinates.Z);
				theString += Environment.NewLine;
			}

			theString += string.Format(CultureInfo.InvariantCulture, "       Orthogonal (window) coordinates:  {0:F4} Å, {1:F4} Å, {2:F4} Å", atom.OrthoCoordinates.X, atom.OrthoCoordinates.Y, atom.OrthoCoordinates.Z);
			theString += Environment.NewLine;

			if (HasEllipsoids)
			{
				CMThermalEllipsoid ellipsoid = atom.Site.ThermalEllipsoid;
				if (ellipsoid != null)
				{
					theString += Environment.NewLine;

					// Get attributes
					CMMatrix ortho = OriMat;
					// The cast relies on IsAnisotropic being true only for
					// CMAnisotropicThermalEllipsoid instances; the tensor is built from AStar,
					// BStar and CStar and printed as a 3×3 block with its label on the middle row.
					if( ellipsoid.IsAnisotropic )
					{
						CMAnisotropicThermalEllipsoid anisoellipsoid = ellipsoid as CMAnisotropicThermalEllipsoid;
						CMMatrix Uij = anisoellipsoid.Uij(AStar, BStar, CStar);
						theString += string.Format(CultureInfo.InvariantCulture, "                                         [{0,8:F5}  {1,8:F5}  {2,8:F5}]", Uij[0,0], Uij[0,1], Uij[0,2]);
						theString += Environment.NewLine;
						theString += string.Format(CultureInfo.InvariantCulture,"  Anisotropic displacement tensor, Uij:  [{0,8:F5}  {1,8:F5}  {2,8:F5}]", Uij[1, 0], Uij[1, 1], Uij[1, 2]);
						theString += Environment.NewLine;
						theString += string.Format(CultureInfo.InvariantCulture, "                                         [{0,8:F5}  {1,8:F5}  {2,8:F5}]", Uij[2,0], Uij[2,1], Uij[2,2]);
						theString += Environment.NewLine;
						theString += Environment.NewLine;

						// Each row of XPA is a fractional point at the end of a principal axis;
						// its difference from the atom gives the axis in lattice components, and
						// its orthogonal distance from the atom gives the magnitude.
						CMMatrix xpa = atom.XPA;
						for (int i = 0; i < 3; i++)
						{
							CMVector diff = CMVectorMath.SubtractVector(xpa[i], atom.FracCoordinates);
							CMVector xpaOrtho = CMUtils.CMMatrixMath.MultiplyVector(ortho, xpa[i]);
							char[] signChar = new char[3];
							// The first component gets a leading space when non-negative and the
							// others a '+', so (0.01, −0.02, 0.003) prints ' 0.01000 a - 0.02000 b
							// + 0.00300 c'.
							for (int j = 0; j < 3; j++)
							{
								if (diff[j] < 0)
									signChar[j] = '-';
								else if (j > 0)
									signChar[j] = '+';
								else
									signChar[j] = ' ';
							}
							double len = CMVectorMath.VectorDistance(xpaOrtho, atom.OrthoCoordinates);
							theString += string.Format(CultureInfo.InvariantCulture, "                      Principal Axis {0}: {1}{2:F5} a {3} {4:F5} b {5} {6:F5} c  (magnitude: {7:F5} Å)", i+1, signChar[0], Math.Abs(diff.X), signChar[1], Math.Abs(diff.Y) ,signChar[2], Math.Abs(diff.Z), len);
							theString += Environment.NewLine;
						}
					}
					else
					{
						theString += string.Format(CultureInfo.InvariantCulture, "Isotropic displacement parameter, Uiso:  {0:F5}", ellipsoid.UIso);
					}
				}
				else
				{
					theString += string.Format(CultureInfo.InvariantCulture, "(No atomic displacement parameters defined for this site.)");
					theString += Environment.NewLine;
				}
				theString += Environment.NewLine;
			}

			List<CMAtom> bonds = PrimaryBondedNeighbours(atom);
			// Only visible neighbours count towards 'all bonds shown'; a null neighbour list
			// counts as zero.
			int visibleCount = bonds != null ? bonds.Count(a => a.Visible) : 0;

			// Polyhedron details are given only when the visible count equals the site's CoordNum;
			// otherwise the neighbour total and visible count are reported, as in '6 (4 visible)'.
			if (visibleCount == atom.Site.CoordNum)
			{
				theString += string.Format(CultureInfo.InvariantCulture, "                   Coordination number:  {0} (all bonds shown)", atom.Site.CoordNum);
				theString += Environment.NewLine;

				CMPolyhedron poly = PolyhedronWithHostAtom(atom);
				if (poly != null)
				{
					// A polyhedron with a single face gets no polyhedron lines at all.
					if (poly.Faces.Count > 1)
					{
						theString += string.Format(CultureInfo.InvariantCulture, "               Coordination polyhedron:  {0} faces, {1} vertices (volume: {2:F3} Å³)", poly.Faces.Count, poly.Vertices.Count, poly.Volume());
						theString += Environment.NewLine;

						Dictionary<string, int> dict = poly.CountsOfFacesByVertices();

						// Keys are vertex counts held as strings, so they are sorted as integers
						// to put '10' after '4'; Convert.ToInt32 throws if a key is not an
						// integer.
						IOrderedEnumerable<string> keys = dict.Keys.OrderBy(k => Convert.ToInt32(k));
						foreach (string key in keys)
						{
							int count = dict[key];
							int intKey = Convert.ToInt32(key);
							string str = "                                         • {0} faces with {1} vertices";
							// Singular wording for one face, as in '1 face with 3 vertices'.
							if (count == 1)
								str = str.Replace("faces", "face");
							theString += string.Format(CultureInfo.InvariantCulture, str, count, intKey);
							theString += Environment.NewLine;
						}

						theString += string.Format(CultureInfo.InvariantCulture, "         Polyhedral Distortion Indices:  DI(T-X) = {0:F5}; DI(X-T-X) = {1:F5}; DI(X-X) = {2:F5}", poly.DistortionIndexTX(), poly.DistortionIndexXTX(), poly.DistortionIndexXX());
						theString += Environment.NewLine;
					}
				}
			}
			else
			{
				theString += string.Format(CultureInfo.InvariantCulture, "                   Coordination number:  {0} ({1} visible)", bonds != null ? bonds.Count : 0, visibleCount);
				theString += Environment.NewLine;
			}

			return theString;
		}
	}
}
