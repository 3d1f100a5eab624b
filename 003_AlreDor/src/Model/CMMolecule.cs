/*
 * Builds a molecule on top of CMStructure: atoms with orthogonal coordinates and no crystal sites,
 * plus their bonds, bond specifications and polyhedra. It overrides the text reports, file and
 * HTML export, info panels, editing and matching operations. Most methods read the inherited
 * Atoms, Bonds, BondSpecs, PlotSpecs and OriMat state, and after changing it they call
 * RedimensionPlot, UpdateInfo and ReplotAndUpdatePreview so the display follows. Report methods
 * write into a MemoryStream through a StreamWriter, flush, rewind and read it back as a string.
 * New atoms get fractional coordinates from the inverse of OriMat, and the constructor from a
 * crystal sets OriMat to the identity so that those coordinates equal the orthogonal ones. Merging
 * another structure builds new atom, bond and polyhedron lists and installs them together at the
 * end.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

using CMUtils;
using VelriRia;

using AlreDor.Utils;

namespace AlreDor.Model {
	#region CMMolecule

	public class CMMolecule : CMStructure {

		#region Creating CoordinatesString

		// generate a text string listing all the atoms in the structure, with atoms of same element grouped together
		public override string CoordinatesString() {
			// Disposing the writer also closes the MemoryStream, so the text is read back inside
			// both using blocks before either ends.
			using (Stream stream = new MemoryStream()) {
				using (StreamWriter writer = new StreamWriter(stream)) {
					writer.WriteLine("Coordinates for \"{0}\"", Name);
					writer.WriteLine("");

					CMAtom[] visibleAtoms = VisibleAtoms.ToArray();
					// Visible atoms are reordered with AtomDescriptorComparerByOccupancy. OrderBy
					// is a stable sort, so atoms the comparer ranks equal keep their VisibleAtoms
					// order.
					visibleAtoms = (visibleAtoms.OrderBy(a => a, new AtomDescriptorComparerByOccupancy())).ToArray();

					writer.WriteLine("Listing of all {0} visible atoms:", visibleAtoms.Length);

					writer.WriteLine("------------------------------------------------");
					writer.WriteLine("                 Orthogonal Coordinates [Å]     ");
					writer.WriteLine("Elmt Label       xor         yor         zor    ");
					writer.WriteLine("------------------------------------------------");
					foreach (CMAtom atom in visibleAtoms) {
						string principalSymbol = atom.PrincipalElementSymbol();
						// The symbol is right-aligned in 2 characters and the label in 6, then X,
						// Y and Z follow, each 12 wide with 5 decimals. For example, 1.5 prints as
						// five spaces and 1.50000.
						writer.Write("{0,2}   {1,6} ", StringUtils.ToUTF8(principalSymbol),
							StringUtils.ToUTF8(atom.Label));
						writer.WriteLine("{0,12:F5}{1,12:F5}{2,12:F5}", 
							atom.OrthoCoordinates.X, atom.OrthoCoordinates.Y, atom.OrthoCoordinates.Z);
					}
					writer.WriteLine("------------------------------------------------");

					// The writer buffers its text, so Flush and the rewind to position 0 must come
					// before the reader is created, or ReadToEnd returns a short or empty string.
					writer.Flush();
					stream.Seek(0, SeekOrigin.Begin);
					StreamReader reader = new StreamReader(stream);
					return reader.ReadToEnd();
				}
			}
		}

		public override string VisibleCoordinationString() {
			CMAtom[] visibleAtoms = VisibleAtoms.ToArray();
			// Returns null rather than an empty report when nothing is visible or no bond exists,
			// so callers must handle null. Atoms are listed in VisibleAtoms order without sorting.
			if (visibleAtoms.Count() == 0 || Bonds == null || Bonds.Count == 0) return null;

			using (Stream stream = new MemoryStream()) {
				using (StreamWriter writer = new StreamWriter(stream)) {
					writer.WriteLine("Visible coordination data for \"{0}\"", Name);
					writer.WriteLine("");

					writer.WriteLine("1. Summary of bond specifications:");
					int i = 0;
					// Section 1 numbers each bond specification from 1 and prints its element pair
					// with the distance window. Each limit is 5 wide with 2 decimals, so 0.9
					// prints as ' 0.90'.
					foreach (CMBondSpecification bondSpec in this.BondSpecs) {
						writer.WriteLine("{0,-2}. {1,2} -- {2,2}  {3,5:F2} to {4,5:F2} Å",
							++i, StringUtils.ToUTF8(bondSpec.FromSymbol),
							StringUtils.ToUTF8(bondSpec.ToSymbol),
							bondSpec.MinDistance, bondSpec.MaxDistance);
					}

					writer.WriteLine("");
					writer.WriteLine("");

					writer.WriteLine("2. Listing of all {0} visible atoms:", visibleAtoms.Count());
					writer.WriteLine("----------------------------------------------------------------------");
					writer.WriteLine("                     Orthogonal Coordinates [Å]                    ");
					writer.WriteLine("CN   Elmt Label      xor         yor         zor             d [Å]  ");

					writer.WriteLine("----------------------------------------------------------------------");

					foreach (CMAtom atom in visibleAtoms) {
						string principalSymbol = atom.PrincipalElementSymbol();
						// The CN column counts every primary bonded neighbour, hidden ones
						// included. The indented lines beneath list only the visible neighbours,
						// so CN can exceed the number of listed lines.
						List<CMAtom> neighbours = PrimaryBondedNeighbours(atom);
						char displayedPrefix = ' ';
						writer.Write("{0}{1,-2}  ", displayedPrefix, neighbours.Count);
						writer.Write("{0,2}   {1,-8} ", StringUtils.ToUTF8(principalSymbol), StringUtils.ToUTF8(atom.Label));
						writer.WriteLine("{0,12:F5}{1,12:F5}{2,12:F5}", 
							atom.OrthoCoordinates.X, atom.OrthoCoordinates.Y, atom.OrthoCoordinates.Z);

						CMAtom[] visibleNeighbours = neighbours.Where(b => b.Visible).ToArray();
						foreach (CMAtom visibleNeighbour in visibleNeighbours) {
							// The distance is recomputed from the two atoms' orthogonal
							// coordinates for each printed neighbour.
							double distance = CMVectorMath.VectorDistance(atom.OrthoCoordinates, visibleNeighbour.OrthoCoordinates);
							writer.Write("     ");
							writer.Write("{0,2}   {1,-8} ", StringUtils.ToUTF8(visibleNeighbour.PrincipalElementSymbol()), StringUtils.ToUTF8(visibleNeighbour.Label));
							writer.Write("{0,12:F5}{1,12:F5}{2,12:F5}   ", 
								visibleNeighbour.OrthoCoordinates.X, visibleNeighbour.OrthoCoordinates.Y, visibleNeighbour.OrthoCoordinates.Z);
							writer.WriteLine("{0,12:F5}", distance);
						}
						// A blank line closes each atom's block of neighbours.
						writer.WriteLine("");
					}
					writer.WriteLine("----------------------------------------------------------------------");

					writer.Flush();
					stream.Seek(0, SeekOrigin.Begin);
					StreamReader reader = new StreamReader(stream);
					return reader.ReadToEnd();
				}
			}
		}

		public override string DistancesAndAnglesString() {
			using (Stream stream = new MemoryStream()) {
				using (StreamWriter writer = new StreamWriter(stream)) {
					writer.WriteLine("Distance and angle data for \"{0}\"", Name);
					writer.WriteLine("");
					// Called with true, the same argument BuildInfo uses for its Chemical Formula
					// row. The coordinate table below lists every atom in Atoms regardless of
					// visibility.
					writer.WriteLine("Calculated formula: {0}", StringUtils.ToUTF8(FormulaStringForDisplayedAtomsIncludingHidden(true)));
					writer.WriteLine("");

                    writer.WriteLine("Listing of atomic coordinates");
                    writer.WriteLine("+------------------------------------------------------+");
                    writer.WriteLine("|                        Orthogonal Coordinates        |");
                    writer.WriteLine("|    Num   Label  Elmt   xor        yor        zor     |");
                    writer.WriteLine("+------------------------------------------------------+");
					int iAtom = 0;
                    // Num is the 1-based position in Atoms. The bond list at the end refers to
                    // neighbours by this same number through Atoms.IndexOf.
                    foreach (CMAtom atom in Atoms) {
						writer.WriteLine("|{0,7}   {1,-6}  {2,-2}{3,11:F5}{4,11:F5}{5,11:F5} |", ++iAtom, StringUtils.ToUTF8(atom.Label), 
							StringUtils.ToUTF8(atom.PrincipalElementSymbol()), atom.OrthoCoordinates.X,
							atom.OrthoCoordinates.Y, atom.OrthoCoordinates.Z);
                    }
                    writer.WriteLine("+------------------------------------------------------+");
					writer.WriteLine();

                    CMAtom[] sortedAtoms = Atoms.ToArray();
                    // Atoms are first ordered by occupancy and then sorted by
                    // CMAtom.CompareByAdjustedAtomOrSiteLabel. The second sort decides the final
                    // order used by both sections below.
                    sortedAtoms = (sortedAtoms.OrderBy(a => a, new AtomDescriptorComparerByOccupancy())).ToArray();
                    Array.Sort(sortedAtoms, CMAtom.CompareByAdjustedAtomOrSiteLabel);

                    foreach (CMAtom atom in sortedAtoms) {
                        // bonds to the atom 
                        List<CMAtom> neighbours = PrimaryBondedNeighbours(atom);
                        // Bond lines appear only for atoms with at least one neighbour, and angle
                        // lines only with two or more, because an angle needs two bonds at the
                        // atom. Hidden atoms are included in this section.
                        if (neighbours != null && neighbours.Count > 0) {
                            writer.Write("{0}", BondInfoForAtom(atom));

                            // angles for the atom
                            if (neighbours.Count > 1) {
                                writer.Write("{0}", AngleInfoForAtom(atom, false));
                            }
                        }
                    }

					writer.WriteLine("");

                    // create information about the bonded atoms
					writer.WriteLine("------------------------------- Bond List ------------------------------");
					iAtom = 0;
                    foreach (CMAtom atom in sortedAtoms) {
						// iAtom is incremented before the visibility check, so a hidden atom still
						// uses up its number. This keeps '#' equal to the atom's 1-based position
						// in sortedAtoms.
						++iAtom;
                        List<CMAtom> bonds = PrimaryBondedNeighbours(atom);
						if (!atom.Visible) continue;
                        if (bonds != null && bonds.Count > 0) {
                            writer.Write("{0,-6} ({1,-2})  #{2,4} ", StringUtils.ToUTF8(atom.Label), 
								StringUtils.ToUTF8(atom.PrincipalElementSymbol()), iAtom);
                            foreach (CMAtom bond in bonds) {
								// Neighbours are written as their 1-based index in Atoms, matching
								// the Num column of the coordinate table. IndexOf returns -1 for
								// an atom not in Atoms, which would print as 0.
								writer.Write("{0,6}", Atoms.IndexOf(bond)+1);
							}
                            writer.WriteLine();
                        }
                    }

					writer.Flush();
					stream.Seek(0, SeekOrigin.Begin);
					StreamReader reader = new StreamReader(stream);
					return reader.ReadToEnd();
				}
			}
		}

		#endregion

		#region Writing native .cmtx AlreDor structure files

		// *.cmtx (CM Text Molecule File) functions
		public override void WriteCMTX(String path, String title, String version) {
			// FileMode.Create overwrites any existing file at path. The nested usings close the
			// writer and the stream even if writing throws.
			Stream outStream = new FileStream(path, FileMode.Create);
			using (outStream) {
				TextWriter writer = new StreamWriter(outStream, Encoding.UTF8);
				using (writer) {
					// Each record starts with a keyword. NOTE is followed by free text lines, and
					// each later section is preceded by a '!' comment line that the leading \n
					// separates with a blank line.
					writer.WriteLine("MOLE  ZalsaTor molecule format");
					writer.WriteLine("TITL  {0}", StringUtils.ToUTF8(title));
					writer.WriteLine("FORM  {0}", StringUtils.ToUTF8(FormulaString()));

					writer.WriteLine("NOTE");
					if (String.IsNullOrEmpty(StringNotes)) {
						writer.WriteLine("Data generated by ZalsaTor X for Windows");
					} else {
						// Notes are wrapped to 72 columns before writing. The empty WriteLine then
						// ends the last wrapped line.
						string notes = StringUtils.Wrap(StringNotes, 72);
						writer.Write("{0}", notes);
						writer.WriteLine("");
					}
					writer.WriteLine("VERS  Generated by ZalsaTor {0} for Windows", version);
					// DATE uses local time followed by its UTC offset from the zzz specifier.
					writer.WriteLine("DATE  {0}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss zzz"));

					writer.WriteLine("\n! Model type");
					// MODL stores the numeric value of the ModelType enum, so reordering that enum
					// would change what existing files mean.
					writer.WriteLine("MODL  {0}", (int)this.ModelType);
					writer.WriteLine("\n! Background colour");
					writer.WriteLine("BKCL  {0,6:F4} {1,6:F4} {2,6:F4}", PlotSpecs.BackColor.Red,
						PlotSpecs.BackColor.Green, PlotSpecs.BackColor.Blue);

					writer.WriteLine("\n! Relative bond radii for ball-and-stick and stick plots");
					writer.WriteLine("BRAD  {0,8:F4} {1,8:F4}", BondRadiusFrac, StickRadiusFrac);

					writer.WriteLine("\n! Illumination direction");
					writer.WriteLine("LTDN {0:F6} {1:F6} {2:F6}", PlotSpecs.LightDirection1.U, PlotSpecs.LightDirection1.V, PlotSpecs.LightDirection1.W);

					// DCUE is written only when depth fading is on and PRSP only when perspective
					// is on, so the absence of either record in a file means that feature was off
					// when it was saved.
					if (this.PlotSpecs.UseDepthFading == true) {
						writer.WriteLine("\n! Depth fading settings");
						writer.WriteLine("DCUE  {0:F6} {1:F6} {2:F6}", this.PlotSpecs.DepthOpacityLower,
							this.PlotSpecs.DepthBaseLower, this.PlotSpecs.DepthPlateauLower);
					}

					CMReflectivity atomReflect = AtomReflectivity;
					CMReflectivity bondReflect = BondReflectivity;
					CMReflectivity polyReflect = PolyReflectivity;
					CMReflectivity surfaceReflect = SurfaceReflectivity;
					writer.WriteLine("\n! Atom, bond, polyhedral and surface rendering coefficients");
					writer.WriteLine("AREN  {0:F6} {1:F6} {2:F6} {3}", 
						atomReflect.Ambient, atomReflect.Diffuse, atomReflect.Specular, atomReflect.Focus);
					writer.WriteLine("BREN  {0:F6} {1:F6} {2:F6} {3}",
						bondReflect.Ambient, bondReflect.Diffuse, bondReflect.Specular, bondReflect.Focus);
					writer.WriteLine("PREN  {0:F6} {1:F6} {2:F6} {3}",
						polyReflect.Ambient, polyReflect.Diffuse, polyReflect.Specular, polyReflect.Focus);
					writer.WriteLine("SREN  {0:F6} {1:F6} {2:F6} {3}",
						surfaceReflect.Ambient, surfaceReflect.Diffuse, surfaceReflect.Specular, surfaceReflect.Focus);

					if (this.PlotSpecs.UsePerspective == true) {
						writer.WriteLine("\n! Perspective view distance");
						writer.WriteLine("PRSP  {0:F2}", PlotSpecs.ViewDistance);
					}

					// bond specifications
					if (BondSpecs != null && BondSpecs.Count > 0) writer.WriteLine("\n! Bond Specifications");
					if (BondSpecs != null) foreach (CMBondSpecification spec in BondSpecs) {
						// A spec with a positive minimum becomes a BRNG record with both limits. A
						// minimum of 0 or less becomes BMAX with only the maximum; for example, C
						// to H with limits 0.0 and 1.2 writes 'BMAX C H 1.2000'.
						if (spec.MinDistance > 0.0) writer.WriteLine("BRNG {0} {1} {2:F4}  {3:F4}", StringUtils.ToUTF8(spec.FromSymbol), StringUtils.ToUTF8(spec.ToSymbol),
							spec.MinDistance, spec.MaxDistance); else writer.WriteLine("BMAX {0} {1} {2:F4}", StringUtils.ToUTF8(spec.FromSymbol), StringUtils.ToUTF8(spec.ToSymbol), spec.MaxDistance);
					}

					// element and atom data
					writer.WriteLine("\n! Element and/or atom radius and colour definitions:\nTYPE");
					// TYPE lists each element's radius and RGB colour. After each element come
					// only those of its atoms whose radius or colour differ from the element's
					// values, keyed by atom label; atoms matching the element's values get no
					// line.
					List<CMElement> elements = this.ArrayOfElements();
					foreach (CMElement element in elements) {
						CMColor elementColor = element.Color;
						double elementRadius = element.Radius;
						string elementSymbol = element.Symbol;
						writer.WriteLine("{0} {1:F4} {2:F3} {3:F3} {4:F3}",
							StringUtils.ToUTF8(element.Symbol), element.Radius, element.Color.Red, element.Color.Green, element.Color.Blue);
						List<CMAtom> individualAtoms = ArrayOfAtomsWithElementSymbol(elementSymbol);
						foreach (CMAtom atom in individualAtoms) {
							if (atom.Radius != elementRadius || !CMColor.AreEqual(atom.Color, elementColor)) {
								writer.WriteLine("{0} {1:F4} {2:F3} {3:F3} {4:F3}",
										StringUtils.ToUTF8(atom.Label), atom.Radius, atom.Color.Red, atom.Color.Green, atom.Color.Blue);
							}
						}
					}

					// actual atom data
					writer.WriteLine("\n! Atoms list");
					writer.WriteLine("ATOM");
					foreach (CMAtom atom in this.Atoms) {
						string label = StringUtils.ToUTF8(atom.Label);
						// Only the first occupant's symbol is written for each atom, and First
						// throws InvalidOperationException for an atom with no occupants. Spaces
						// in labels become underscores so each label stays one token on the line.
						CMSiteOccupant occupant = atom.Occupants.First();
						string symbol = StringUtils.ToUTF8(occupant.Symbol);
						writer.WriteLine("{0}  {1,-6}  {2:F6} {3:F6} {4:F6}", symbol, label.Replace(" ","_"), 
							atom.OrthoCoordinates.X,atom.OrthoCoordinates.Y, atom.OrthoCoordinates.Z);
					}
				}
			}
		}

		#endregion

		#region ImageFunctions

		/// <summary>
		/// Writes an HTML fragment to a writer supplied by the caller. It is an outer table of
		/// width kHTMLTableWidth holding one inner table, with a numbered row per visible atom
		/// showing its label, every occupant with its occupancy, and the x, y, z orthogonal
		/// coordinates.
		/// </summary>
		protected override void WriteHTML(System.IO.StreamWriter writer) {
			string occupancy = string.Empty;
			string fracStr;

			// construct table
			writer.WriteLine("\t\t\t<TABLE WIDTH=\"{0}\" BORDER=\"0\" CELLSPACING=\"0\" CELLPADDING=\"0\"><TR><TD>", kHTMLTableWidth);
			writer.WriteLine("\t\t\t\t<CENTER><H3>Molecular Data</H3></CENTER>");

			writer.WriteLine("\t\t\t\t<H4>Orthogonal Coordinates for Displayed Atoms</H4>");
			writer.WriteLine("\t\t\t\t<TABLE WIDTH=\"100%\" BGCOLOR=\"{0}\" BORDER=\"{1}\" CELLSPACING=\"{2}\" CELLPADDING=\"{3}\">", kHTMLTableBorderColor, 0, 1, 3);
			writer.WriteLine("\t\t\t\t\t<TR>");
			writer.WriteLine("\t\t\t\t\t\t<TD BGCOLOR=\"#EEEEEE\"></TD>");
			writer.WriteLine("\t\t\t\t\t\t<TD BGCOLOR=\"#EEEEEE\">Label</TD>");
			writer.WriteLine("\t\t\t\t\t\t<TD BGCOLOR=\"#EEEEEE\">Occupancy</TD>");
			writer.WriteLine("\t\t\t\t\t\t<TD BGCOLOR=\"#EEEEEE\"><TT>&nbsp;&nbsp;&nbsp;</TT>x [&Aring;]</TD>");
			writer.WriteLine("\t\t\t\t\t\t<TD BGCOLOR=\"#EEEEEE\"><TT>&nbsp;&nbsp;&nbsp;</TT>y [&Aring;]</TD>");
			writer.WriteLine("\t\t\t\t\t\t<TD BGCOLOR=\"#EEEEEE\"><TT>&nbsp;&nbsp;&nbsp;</TT>z [&Aring;]</TD>");
			writer.WriteLine("\t\t\t\t\t</TR>");
			int i = 0;
			foreach (CMAtom atom in Atoms.Where(a => a.Visible)) {
				writer.WriteLine("\t\t\t\t\t<TR>");
				writer.WriteLine("\t\t\t\t\t\t<TD BGCOLOR=\"#EEEEEE\" ALIGN=\"RIGHT\"><TT>{0}&nbsp;</TT></TD>", ++i);
				writer.WriteLine("\t\t\t\t\t\t<TD BGCOLOR=\"#FFFFFF\"><TT>{0}</TT></TD>", StringUtils.ToUTF8(atom.LabelForAtomOrSite()));
				writer.Write("\t\t\t\t\t\t<TD BGCOLOR=\"#FFFFFF\"><TT>");
				foreach (CMSiteOccupant occupant in atom.Occupants) {
					// The format 0.0### keeps at least one and at most four decimals: 1 gives
					// '1.0', 0.5 gives '0.5' and 0.33333 gives '0.3333'.
					occupancy = String.Format("{0:0.0###}", occupant.Occupancy);
					string spec = String.Format("{0} {1} ", occupant.Symbol, occupancy);
					writer.Write("{0}", StringUtils.ToUTF8(spec));
				}
				writer.WriteLine("</TT></TD>");
				for (int k = 0; k < 3; k++) {
					writer.Write("\t\t\t\t\t\t<TD BGCOLOR=\"#FFFFFF\"><TT>");
					// Leading padding spaces become &nbsp; so the right-aligned numbers line up,
					// since HTML collapses ordinary spaces.
					fracStr = String.Format("{0,8:F3}", atom.OrthoCoordinates[k]);
					// Example: 1.5 formats to '   1.500', which writes three &nbsp; and then
					// 1.500.
					for (int j = 0; j < fracStr.Length; j++) {
						char c = fracStr[j];
						switch (c) {
							case ' ':
								writer.Write("&nbsp;");
								break;
							default:
								writer.Write("{0}", c);
								break;
						}
					}
					writer.WriteLine("</TT></TD>");
				}
				writer.WriteLine("\t\t\t\t\t</TR>");
			}
			writer.WriteLine("\t\t\t\t</TABLE>");

			// End table cell and cell
			writer.WriteLine("\t\t\t");
			writer.WriteLine("\t\t\t</TD></TR></TABLE>");

		}

		#endregion

		#region Properties

		/// <summary>
		/// IsMolecule and Ranking are constants for this class.
		/// </summary>
		public override bool IsMolecule {
			get { return true; }
		}

        public override int Ranking {
			get { return 2; }
		}

		/// <summary>
		/// Vibrations stays null unless it is set. The copy constructor copies it into a new list
		/// when it is present.
		/// </summary>
		public List<CMVibration> Vibrations { get; set; }

		#endregion

		#region Constructors

		/// <summary>
		/// Protected, so only this class and derived classes can call it. It sets a default name
		/// and a plot scale of 10, and leaves Vibrations null.
		/// </summary>
		protected CMMolecule() {
			Name = "Molecule";
			PlotSpecs.Scale = 10.0;
			Vibrations = null;
		}

		/// <summary>
		/// Builds a molecule from a crystal by keeping only the atoms visible after the base
		/// constructor runs. It takes their labels and occupants from the crystal's atoms and drops
		/// their sites.
		/// </summary>
		public CMMolecule(CMCrystal sourceCrystal) : base(sourceCrystal) {
			Name = String.Format("{0} molecule", sourceCrystal.Name);

			// A thermal-ellipsoid model is switched to ball-and-stick; other model types are kept.
			if (sourceCrystal.ModelType == CMModelType.kModelTypeThermalEllipsoid) ModelType = CMModelType.kModelTypeBallAndStick;

			Datasets = Datasets.Empty();
			PreviewImage = null;
			ReplotAndUpdatePreview();

			List<CMAtom> remainingAtoms = new List<CMAtom>();
			ReadOnlyCollection<CMAtom> moleculeAtoms = sourceCrystal.Atoms;
			int index = 0;
			// this.Atoms and sourceCrystal.Atoms are walked in step by index, so this relies on
			// both lists being in the same order. Each visible atom takes the label and a cloned
			// occupant list of the crystal atom at the same index, and its site link is cleared;
			// hidden atoms are left out of remainingAtoms.
			foreach (CMAtom atom in this.Atoms) {
				if (atom.Visible) {
					CMAtom cmAtom = moleculeAtoms[index];
					if (cmAtom != null) {
						atom.Label = cmAtom.LabelForAtomOrSite();
						atom.Occupants = cmAtom.OccupantsForAtomOrSite().Clone().ToList();
						atom.FracCoordinates = atom.OrthoCoordinates; // set fractional coordinates for the molecule, which match the orthogonal ones
					} else {
						atom.Label = "Undefined";
					}
					remainingAtoms.Add(atom);
					atom.Site = null; // remove the site
				}
				++index;
			}

			// The identity orientation matches the fractional-equals-orthogonal assignment above,
			// so later conversions through inverse(OriMat) leave coordinates unchanged.
			OriMat = CMMatrixMath.Identity();

			// Bonds and polyhedra are purged against the retained atoms before the atom list is
			// replaced. Bond specifications left without use are removed last.
			PurgeUnusedBondsAndPolyhedraForRetainedAtoms(remainingAtoms);
			SetAtoms(remainingAtoms);
			PurgeUnusedBondSpecifications();
		}

		#endregion

		#region Creating Info details
		/// <summary>
		/// Rebuilds InfoOverview as one table with rows for structure type, chemical formula, an
		/// optional display formula, total atoms and molecular mass.
		/// </summary>
		public override void BuildInfo() {
			int numVisibleAtoms = NumVisibleAtoms;
			int numTotalAtoms = Atoms.Count;

			Table table = CreateInfoTable();

			TableRow infoRow = new TableRow();
			table.RowGroups[0].Rows.Add(infoRow);
			
			infoRow.Cells.Add(LabelTableCell(new Paragraph(new Bold(new Run("Structure Type:"))), TextAlignment.Right));
			infoRow.Cells.Add(DataTableCell(DataParagraph(new Run("Molecule")), 1));

			string s = this.FormulaStringForDisplayedAtomsIncludingHidden(true);
			s = CMStructure.TaggedStringForFormulaString(s);
			// The formula is tagged, split to fit a width of 134 in InfoFont and converted to WPF
			// inlines.
			IEnumerable<Inline> inlines = StringFormatting.ConvertTags(SplitFormulaString(s, InfoFont, 134.0), InfoFont);

			TableRow infoRow2 = new TableRow();
			table.RowGroups[0].Rows.Add(infoRow2);
			
			infoRow2.Cells.Add(LabelTableCell(new Paragraph(new Bold(new Run("Chemical Formula:"))), TextAlignment.Right));
			Paragraph para = DataParagraph(inlines);

			infoRow2.Cells.Add(DataTableCell(para, 1));

			// The Display Formula row appears only when some but not all atoms are visible. It is
			// left out when none or all are visible.
			if (numVisibleAtoms > 0 && numVisibleAtoms < numTotalAtoms) {
				s = this.FormulaStringForDisplayedAtomsIncludingHidden(false);
				s = CMStructure.TaggedStringForFormulaString(s);
				inlines = StringFormatting.ConvertTags(SplitFormulaString(s, InfoFont, 134.0), InfoFont);

				TableRow dispFormulaInfoRow = new TableRow();
				table.RowGroups[0].Rows.Add(dispFormulaInfoRow);

				dispFormulaInfoRow.Cells.Add(LabelTableCell(new Paragraph(new Bold(new Run("Display Formula:"))), TextAlignment.Right));
				Paragraph para3 = DataParagraph(inlines);
				dispFormulaInfoRow.Cells.Add(DataTableCell(para3, 1));
			}

			TableRow molecularMassInfoRow = new TableRow();
			table.RowGroups[0].Rows.Add(molecularMassInfoRow);
			molecularMassInfoRow.Cells.Add(LabelTableCell(new Paragraph(new Bold(new Run("Total Atoms:"))), TextAlignment.Right));
			TableRow numAtomsInfoRow = new TableRow();
			table.RowGroups[0].Rows.Add(numAtomsInfoRow);
			numAtomsInfoRow.Cells.Add(LabelTableCell(new Paragraph(new Bold(new Run("Molecular Mass:"))), TextAlignment.Right));

			// Example: 12 atoms with 8 visible shows '12 (8 visible)' and the mass for all atoms
			// and for the visible ones. When every atom is visible the count reads '12 (all
			// visible)'.
			if (numVisibleAtoms < numTotalAtoms) {
				List<Inline> ll = new List<Inline>();
				ll.Add(new Run(numTotalAtoms.ToString(CultureInfo.InvariantCulture)));
				ll.Add(new Run(string.Format(CultureInfo.InvariantCulture, " ({0} visible)", numVisibleAtoms)));
				Paragraph totalParagraph = DataParagraph(ll);
				molecularMassInfoRow.Cells.Add(DataTableCell(totalParagraph, 1));
				ll.Clear();
				ll.Add(new Run(string.Format(CultureInfo.InvariantCulture, "{0:F3}", MolecularMassIncludeHiddenAtoms(true))));
				ll.Add(new Run(string.Format(CultureInfo.InvariantCulture, " ({0:F3} visible)", MolecularMassIncludeHiddenAtoms(false))));
				Paragraph massParagraph = DataParagraph(ll);
				numAtomsInfoRow.Cells.Add(DataTableCell(massParagraph, 1));
			} else {
				molecularMassInfoRow.Cells.Add(
					DataTableCell(
						DataParagraph(new Run(string.Format(CultureInfo.InvariantCulture, "{0} (all visible)", numTotalAtoms))), 1));
				numAtomsInfoRow.Cells.Add(
					DataTableCell(
						DataParagraph(new Run(string.Format(CultureInfo.InvariantCulture, "{0:F3}", MolecularMassIncludeHiddenAtoms(false)))), 1));
			}

			InfoOverview = new List<Block>() { table };
			// Clearing the flag marks InfoOverview as current.
			InfoOverviewHasChanged = false;
		}

		/// <summary>
		/// Rebuilds InfoPositions as a monospaced table: dash rule, header, dash rule, one line per
		/// atom, dash rule. Header tags such as &lt;i&gt; are turned into inlines by ConvertTags.
		/// </summary>
		public override void BuildInfoPositions() {
			CMFont dataFont = new CMFont("Consolas") { Size = 11 };
			string dataType = String.Empty;
			string dash = "–––––––––––––––––––––––––––––––––––––––";

			string header = string.Format(CultureInfo.InvariantCulture,
				"{0,-7}{1,-8}{2}{3}{4}", "Atom", "Occ.", "     <i>x</i> [Å]", "     <i>y</i> [Å]", "     <i>z</i> [Å]");

			// Only the first kMaxInfoPositions atoms are shown.
			IEnumerable<CMAtom> iAtoms = Atoms.Take(kMaxInfoPositions);

			int i = 0;
			foreach (CMAtom atom in iAtoms) {
				string labelString = StringUtils.Truncate(atom.Label, 6);
				string occupancyString = CMStructure.TaggedStringForFormulaString(atom.OccupancyString());
				occupancyString = occupancyString.Replace(" ", "");
				// The label is truncated to 6 characters and the occupancy padded to 8. The values
				// printed are FracCoordinates, each 10 wide with 4 decimals.
				dataType += string.Format(CultureInfo.InvariantCulture,
					"{0,-7}{1,-8}{2,10:F4}{3,10:F4}{4,10:F4}",
					labelString, atom.OccupancyString(), atom.FracCoordinates.X, atom.FracCoordinates.Y, atom.FracCoordinates.Z);
				// A newline separates rows but none follows the last, so three atoms give two
				// newlines. Count() re-evaluates the Take query on every pass.
				if (i++ < iAtoms.Count()-1) dataType += Environment.NewLine;
			}

			InfoPositions = new List<Block>() {
				new Paragraph(new Run(dash)) { 
					LineHeight = 10,
					Padding = new Thickness(0),
					Margin = new Thickness(0)
				},
				DataHeaderParagraph(StringFormatting.ConvertTags(header, dataFont)),
				new Paragraph(new Run(dash)) {
					LineHeight = 10,
					Padding = new Thickness(0),
					Margin = new Thickness(0)
				},
				DataHeaderParagraph(StringFormatting.ConvertTags(dataType, dataFont)),
				new Paragraph(new Run(dash)) {
					LineHeight = 10,
					Padding = new Thickness(0),
					Margin = new Thickness(0)
				},
			};
			InfoPositionsHasChanged = false;
		}

		#endregion

		#region Transformations

		/// <summary>
		/// For a molecule the standard rotation is the current orientation matrix itself.
		/// </summary>
		public override CMMatrix StandardRotationMatrix() {
			return OriMat;
		}

		#endregion

		#region Adding atoms

		/// <summary>
		/// Builds the element dictionary from a copy of the whole Atoms list.
		/// </summary>
		public Dictionary<string, double> FormulaDictionary() {
			return FormulaDictionaryForAtoms(Atoms.ToList(), false);
		}

		/// <summary>
		/// After adding the atom, it refreshes the plot bounds, info panels, surface and preview in
		/// that order.
		/// </summary>
		public override CMAtom NewAtomWithSymbol(string symbol, double occupancy, CMVector orthoPoint) {
			CMAtom newAtom = AddAtomToMolecule(symbol, occupancy, orthoPoint);
			RedimensionPlot();
			UpdateInfo();
			RequestNewSurface();
			ReplotAndUpdatePreview();
			return newAtom;
		}

		private CMAtom AddAtomToMolecule(string symbol, double occupancy, CMVector orthoPoint) {
			// The label is the symbol followed by one more than the current atom count. For
			// example, adding 'C' to a 7-atom molecule gives 'C8'; when Atoms is null the number
			// is 1.
			int atomNumber = 1;
			if (Atoms != null) atomNumber += Atoms.Count;
			string label = String.Format("{0}{1}", symbol, atomNumber);
			CMAtom newAtom = NewAtomInMolecule(symbol, occupancy, label, orthoPoint);
			if (newAtom != null) {
				List<CMAtom> newAtoms = new List<CMAtom>();
				newAtoms.Add(newAtom);
				AddAtomsToMolecule(newAtoms);
			}
			return newAtom;
		}

		/// <summary>
		/// Creates the atom but does not add it; the caller must add it. The atom takes the element
		/// colour when one is found, fractional coordinates from inverse(OriMat)·orthoPoint, and
		/// the molecule's atom reflectivity.
		/// </summary>
		private CMAtom NewAtomInMolecule(string symbol, double occupancy, string label, CMVector orthoPoint) {
			CMAtom newAtom = new CMAtom(symbol, occupancy) {
				OrthoCoordinates = orthoPoint,
			};
			CMColor atomColor = ColorForElementSymbol(symbol);
			if (atomColor != null) {
				newAtom.Color = atomColor;
			}
			CMMatrix ori = CMMatrixMath.Invert(OriMat);
			newAtom.FracCoordinates = CMMatrixMath.MultiplyVector(ori, orthoPoint);
			newAtom.Label = label;
			newAtom.Reflectivity = AtomReflectivity;
			return newAtom;
		}

		/// <summary>
		/// Appends when an atom list already exists; otherwise it installs the given list as the
		/// atom list.
		/// </summary>
		private void AddAtomsToMolecule(List<CMAtom> atoms) {
			if (Atoms != null) {
				AddAtoms(atoms);
			} else {
				SetAtoms(atoms);
			}
		}
		#endregion

		/// <summary>
		/// Merges the visible atoms, bonds and polyhedra of otherStructure into this molecule,
		/// shifted so that the other structure's PlotCentre lands on this one's.
		/// </summary>
		public override void AddAtomsFromStructure(CMStructure otherStructure) {
			// translate other structure so that its centre of gravity coincides with our own
			// transformed coords -> ortho
			CMVector ourCentreOrtho = PlotCentre;
			CMVector theirCentreOrtho = otherStructure.PlotCentre;
			// Example: our centre (0,0,0) and theirs (2,1,0) give disp (-2,-1,0), so an atom at
			// (3,1,0) is placed at (1,0,0).
			CMVector disp = CMVectorMath.SubtractVector(ourCentreOrtho, theirCentreOrtho);

			// [IMPORTANT NOTE:] we translate from Cartesian np coordinates to transformed n'p'
			// coordinates, so *not* the simple relationship
			// ie  x' = Ox * x + Ox * y + Oz * z
			// which would be false if the transformation involved any rotation, since
			// O^-1 * O != 1.
			// The conversion is (r' = O * r) so that (r = O^-1 * r')
			//
			// the reverse matrix
			CMMatrix generalOri = this.OriMat;
			CMMatrix ori;
			CMMatrixMath.Invert(generalOri, out ori);

			// The key to adding atoms to a molecule is converting from n-space to cartesian n'p'
			// coordinates for each atom, such that they match the transformation of the molecule
			// displayed.  We also construct a dictionary of atoms of the other structure to 
			// our *new* atoms.
			Dictionary<CMAtom, CMAtom> otherAtomsToNew = new Dictionary<CMAtom, CMAtom>();
			// The new lists start from copies of the current atoms, bonds and polyhedra. The
			// current lists are not touched until the three Set calls at the end.
			List<CMAtom> atomsCopy = Atoms.ToList();
			foreach (CMAtom atom in otherStructure.Atoms) {
				if (!atom.Visible) continue;

				CMVector vec = CMVectorMath.Add(atom.OrthoCoordinates, disp);
				// Each copy is detached from any site and given the label and cloned occupants of
				// its atom-or-site, so it no longer refers to the other structure's sites.
				CMAtom atomCopy = (CMAtom)atom.Clone();
				atomCopy.Site = null;
				atomCopy.Label = atom.LabelForAtomOrSite();
				List<CMSiteOccupant> occupants = atom.OccupantsForAtomOrSite().Clone().ToList();
				atomCopy.Occupants = occupants;
				atomCopy.FracCoordinates = CMMatrixMath.MultiplyVector(ori, vec);
				atomCopy.OrthoCoordinates = vec;
				atomsCopy.Add(atomCopy);
				// This map from source atom to copy lets the bonds and polyhedra below be
				// re-pointed at the copies.
				otherAtomsToNew[atom] = atomCopy;
			}

			List<CMBond> bondsCopy = Bonds.ToList();
			foreach (CMBond bond in otherStructure.Bonds) {
				// Bonds are skipped unless HasVisibleAtoms is true. The lookups that follow assume
				// both endpoints were copied, because a missing key throws KeyNotFoundException.
				if (!bond.HasVisibleAtoms) continue;
				CMBond bondCopy = bond.Clone();
				bondCopy.Atom1 = otherAtomsToNew[bond.Atom1];
				bondCopy.Atom2 = otherAtomsToNew[bond.Atom2];
				bondsCopy.Add(bondCopy);
			}

			// It's quite complicated to add polyhedra, since the polyhedron vertices must be drawn
			// from the *copied* set of atoms created above. (In practice, this is the easiest
			// way we can map all duplicated polyhedron vertices to the corresponding atom copies
			// for the new structure).
			List<CMPolyhedron> polyhedraCopy = Polyhedra.ToList();
			foreach (CMPolyhedron polyhedron in otherStructure.Polyhedra) {
				// A polyhedron is copied only when all its atoms are visible and its host, if it
				// has one, was copied. A vertex without a copy is dropped from the vertex list
				// instead, and the new polyhedron uses the source's concavity flag and this
				// molecule's tolerance.
				if (!polyhedron.AllAtomsVisible) continue;

				// find the host atom
				CMAtom hostAtomCopy = null;
				if (polyhedron.HostAtom != null) {
					if (!otherAtomsToNew.TryGetValue(polyhedron.HostAtom, out hostAtomCopy)) {
						// don't copy this polyhedron
						continue;
					}
				}

				// find the vertices, if possible
				List<CMAtom> vertices = new List<CMAtom>();
				foreach (CMAtom vertexAtom in polyhedron.Vertices) {
					CMAtom vertexAtomCopy;
					if (!otherAtomsToNew.TryGetValue(vertexAtom, out vertexAtomCopy)) {
						// skip a vertex that was not copied
						continue;
					} else vertices.Add(vertexAtomCopy);
				}

				// now create the polyhedra and configure it
				CMPolyhedron newPolyhedron = CMPolyhedron.Create(hostAtomCopy, vertices, polyhedron.IsConcave(), MaxPolyhedralOutOfPlaneTolerance);
				polyhedraCopy.Add(newPolyhedron);
			}

			// Bond specifications from the other structure are merged before the new lists are
			// installed.
			AddBondSpecificationsForStructure(otherStructure);

			SetAtoms(atomsCopy);
			SetBonds(bondsCopy);
			SetPolyhedra(polyhedraCopy);
			ReplotAndUpdatePreview();
		}

		#region Model transformations

		/// <summary>
		/// Runs the base generation, then refreshes the info panels.
		/// </summary>
		public override void Generate() {
			base.Generate();
			UpdateInfo();
		}

		#endregion

		#region Generating bonds

		/// <summary>
		/// Replaces BondSpecs with generated ones, builds bonds from them and keeps only the specs
		/// that produced bonds. If generation yields none, BondSpecs is left null or empty and no
		/// bonds are built.
		/// </summary>
		public override void AutoGenerateBonds() {
			BondSpecs = AutoGenerateBondSpecifications();
			if (BondSpecs == null || BondSpecs.Count == 0) return;

			GenerateBonds();
			// Coordination ranges are calculated for each spec after bonding; the filter below
			// reads MaxBondsFrom once these calls are done.
			foreach (CMBondSpecification spec in BondSpecs) {
				CalculateCoordinationRangeWithBondSpecification(spec);
			}

			// remove the bond specifications that produced no bonds
			List<CMBondSpecification> bondSpecs = BondSpecs.ToList();
			int i = 0;
			// i advances only past kept specs, because after a removal the next spec shifts into
			// index i. For example, specs with MaxBondsFrom 3, 0 and 2 leave the first and the
			// third.
			while (i < bondSpecs.Count) {
				CMBondSpecification bondSpec = bondSpecs[i];
				if (bondSpec.MaxBondsFrom > 0) {
					++i;
					continue;
				}
				bondSpecs.Remove(bondSpec);
			}
			BondSpecs = bondSpecs;
		}

		#endregion

		#region Define clusters

		/// <summary>
		/// Takes the first atom whose Label is exactly label (ordinal, case-sensitive) and uses its
		/// FracCoordinates as the centre. Nothing changes if no atom matches.
		/// </summary>
		public override void DefineClusterAroundAtomOrSiteWithLabel(string label, double rMin, double rMax) {
			bool atomFound = false;
			CMVector centre = new CMVector();
			foreach (CMAtom atom in Atoms) {
				if (atom.Label.Equals(label)) {
					centre = atom.FracCoordinates;
					atomFound = true;
					break;
				}
			}
			if (!atomFound) return;
			DefineClusterAroundPoint(centre, rMin, rMax);
		}

		public override void DefineClusterAroundPoint(CMVector fracCoordinatesCen, double rMin, double rMax) {

			// convert to ortho coords
			CMMatrix ori = OriMat;
			// The centre arrives in fractional coordinates and OriMat maps it to orthogonal ones,
			// the inverse of the conversion used for new atoms.
			CMVector orthoCen = CMMatrixMath.MultiplyVector(ori, fracCoordinatesCen);

			foreach (CMAtom atom in Atoms) {
				CMVector atomi = atom.OrthoCoordinates;

				double distance = CMVectorMath.VectorDistance(atomi, orthoCen);
				// An atom within 0.001 of the centre counts as the centre atom and is shown and
				// selected. Every other atom is deselected and shown only if rMin ≤ distance ≤
				// rMax; with rMin 0 and rMax 3, an atom at 2.5 is shown and one at 3.2 is hidden.
				if (distance < 1e-3) {
					atom.Visible = true;
					atom.Selected = true;
				} else {
					atom.Selected = false;
					if (distance > rMax || distance < rMin) atom.Visible = false;
					else atom.Visible = true;
				}
			}

			// cluster should 'grow' from highlighted atom
			PlotCentre = CentreOfGravity();
			// Recentring and redimensioning come after the visibility changes so the plot fits the
			// new cluster.
			RedimensionPlot();
			ReplotAndUpdatePreview();
			UpdateInfo();
		}

		#endregion

		/// <summary>
		/// Pairs each atom of this molecule with the nearest template atom that has the same
		/// atom-or-site label and the same occupancy, within 5.0. Both arrays are sorted by label,
		/// so each label's candidates form one run in the template array; its start is looked up
		/// once per new label and reused for later atoms with that label.
		/// </summary>
		protected override Dictionary<CMAtom, CMAtom> MapAtomsToStructure(CMStructure templateStructure, double maxSyncDistance) {

			Dictionary<CMAtom, CMAtom> idsToAtomStructures = new Dictionary<CMAtom, CMAtom>();
			CMAtom[] templateAtomStructures = null;

			// sort by label and then distance to minimize scope for atom sync errors due to atoms not being in network order
			CMAtom[] templateAtoms = templateStructure.Atoms.ToArray();
			Array.Sort(templateAtoms, CMAtomDescriptor.CompareByLabel);
			templateAtomStructures = templateAtoms;
			CMAtom[] atomStructures = this.Atoms.ToArray();
			Array.Sort(atomStructures, CMAtomDescriptor.CompareByLabel);

			int structStartIndex = 0;
			string lastLabel = null;
			foreach (CMAtom atomStructure in atomStructures) {
				string label = atomStructure.LabelForAtomOrSite();
				if (!label.Equals(lastLabel)) {
					structStartIndex = templateStructure.IndexOfFirstAtomOrSiteWithLabel(label, templateAtomStructures);
					lastLabel = label;
					if (structStartIndex < 0) {
						continue; // no matching atom, probably an artificial cell
					}
				}

				// When a label has no template match, lastLabel has still been updated, so this
				// check also skips the remaining atoms with that label.
				if (structStartIndex < 0) continue;

				// find first matching atom
				CMAtom match = FindMatchingAtom(atomStructure, templateAtomStructures, structStartIndex);
				if (match != null) {
					// Add would throw on a duplicate key, but each atom of this molecule is
					// visited only once.
					idsToAtomStructures.Add(atomStructure, match);
				}
			}
			return idsToAtomStructures;
		}

		/// <summary>
		/// Searches a list of atoms (already sorted by label) for an atom with a matching label and position.
		/// </summary>
		/// <param name="srcAtom">The atom object to search for.</param>
		/// <param name="sortedAtoms">The atoms to search, sorted by label.</param>
		/// <param name="iFirst">The index within the sorted array `sortedAtoms` of the first atom in the sub-set being considered to match.</param>
		/// <returns>The closest matching atom, or null if none is found.</returns>
		private CMAtom FindMatchingAtom(CMAtom srcAtom, CMAtom[] sortedAtoms, int iFirst) {
			if (srcAtom == null) return null;
			CMAtom matchAtom = null;
			CMVector vecOrtho = srcAtom.OrthoCoordinates;
			// The scan stops at the first different label, which holds only because sortedAtoms is
			// sorted by label and iFirst starts the run. Among candidates with equal occupancy the
			// nearest one within 5.0 wins, and the strict < keeps the earlier of two equal
			// distances. For example, candidates at 0.3 and 0.1 give the one at 0.1, and a single
			// candidate at 6.0 gives null.
			double minDistance = 999e99;
			string lastLabel = srcAtom.LabelForAtomOrSite();
			for (int i = iFirst; i < sortedAtoms.Length; ++i) {
				CMAtom atom = sortedAtoms[i];
				if (!atom.LabelForAtomOrSite().Equals(lastLabel)) {
					break;
				}

				if (atom.HasSameOccupancyAsAtom(srcAtom)) {
					CMVector vec = atom.OrthoCoordinates;
					double distance = CMVectorMath.VectorDistance(vec, vecOrtho);
					if (distance < 5.0 && distance < minDistance) {
						minDistance = distance;
						matchAtom = atom;
					}
				}
			}
			return matchAtom;
		}

		/// <summary>
		/// Places a hydrogen at fromAtom plus deltaVec, labelled 'H' plus number, appends it to
		/// atomList and bonds it to fromAtom. The caller supplies the number; it is not incremented
		/// here.
		/// </summary>
		void AddHydrogenAtom(CMAtom fromAtom, CMVector deltaVec, int number, List<CMAtom> atomList) {
			CMVector coords = CMVectorMath.Add(fromAtom.OrthoCoordinates, deltaVec);
			string label = String.Format(CultureInfo.InvariantCulture, "H{0}", number);
			CMAtom atom = NewAtomInMolecule("H", 1.0, label, coords);
			atomList.Add(atom);
			AddBond(fromAtom, atom, false);
		}

		/// <summary>
		/// Increments atomCount before building the label, so consecutive calls number hydrogens in
		/// sequence. The bond is made here, but adding the atom to the molecule is left to the
		/// caller.
		/// </summary>
		CMAtom AddHydrogenAtom(CMAtom atom, CMVector deltaVec, ref int atomCount) {
			// atomCount is incremented and passed as a *ref* parameter
			atomCount++;
			CMVector centreSeparation = CMVectorMath.Add(atom.OrthoCoordinates, deltaVec);
			string label = String.Format(CultureInfo.InvariantCulture, "H{0}", atomCount);
			CMAtom newAtom = NewAtomInMolecule("H", 1.0, label, centreSeparation);
			AddBond(atom, newAtom, false);
			return newAtom;
		}

		/// <summary>
		/// For each atom below its valence, places hydrogens at offsets of length about 1.1 chosen
		/// from the valence and the count of missing neighbours, using its existing bonds to orient
		/// them.
		/// </summary>
		public override IEnumerable<CMAtomDescriptor> AddHydrogens() {

            bool hasSelection = this.HasSelection;

			List<int> missingNeighbours = new List<int>();
			int totalMissingNeighbours = 0;
			Dictionary<string, int> valence = this.DictionaryForAddingHydrogens();

			List<CMAtom> hydrogens = new List<CMAtom>();

			// NOTE: potential issues with boundary conditions for arb. axis angles

			foreach (CMAtom atom in Atoms) {
                // If anything is selected, only selected atoms get hydrogens; otherwise every atom
                // is considered.
                if (hasSelection && !atom.Selected) continue;

                int atomSpecificMissingNeighbours = 0;
				int atomValence = 0;

                string s = atom.PrincipalElementSymbol();
				// The missing count is the valence minus the primary bonded neighbours, for
				// elements found in the dictionary; valence 4 with one neighbour gives 3. Elements
				// not in the dictionary, and atoms already at or above their valence, get 0.
				if (valence.ContainsKey(s)) {
					atomValence = valence[s];
					int numPrimaryNeighbours = NumPrimaryBondedNeighbours(atom);
					if (numPrimaryNeighbours < atomValence) {
						atomSpecificMissingNeighbours = atomValence - numPrimaryNeighbours;
					}
				}

				missingNeighbours.Add(atomSpecificMissingNeighbours);
				if (atomSpecificMissingNeighbours > 0) {
					totalMissingNeighbours += atomSpecificMissingNeighbours;
					CMVector delta = new CMVector(0.0, 0.0, 0.0);
					CMVector center = atom.OrthoCoordinates; // for angles
					// Numbering starts after all existing atoms and the hydrogens made so far.
					// With 5 atoms and none added yet, the first new hydrogen is H6.
					int hydrogenAtomCount = this.Atoms.Count + hydrogens.Count;
					List<CMAtom> neighbours = PrimaryBondedNeighbours(atom);

					// With one neighbour, the hydrogen goes on the far side of the atom, along the
					// unit vector from the neighbour through the atom, 1.1 from the atom.
					if (atomValence == 2) {
						if (atomSpecificMissingNeighbours == 1) {
							CMAtom partner = neighbours[0];
							CMVector npartner = partner.OrthoCoordinates;
							delta = CMVectorMath.SubtractVector(center, npartner);
							delta = CMVectorMath.Normalize(delta);
							delta = CMVectorMath.CopyWithScale(delta, 1.1);
							hydrogens.Add(AddHydrogenAtom(atom, delta, ref hydrogenAtomCount));

						} else if (atomSpecificMissingNeighbours == 2) {
							// With no neighbours, two fixed offsets in the xy plane are used. Each
							// has length about 1.09, and they are perpendicular because their dot
							// product is 0.
							delta = new CMVector(-0.7704, -0.7704, 0.0);
							hydrogens.Add(AddHydrogenAtom(atom, delta, ref hydrogenAtomCount));
							delta = new CMVector(0.7704, -0.7704, 0.0);
							hydrogens.Add(AddHydrogenAtom(atom, delta, ref hydrogenAtomCount));
						}
					} else if (atomValence == 4) {
						if (atomSpecificMissingNeighbours == 1) {
							// With three neighbours, unit vectors point from each neighbour to the
							// atom. If the normals of pairs (0,1) and (1,2) are within 0.1 of
							// parallel or antiparallel, the bonds are nearly coplanar, so the
							// plane normal is used, flipped if needed so its dot with vecs[2] is
							// not negative; otherwise the normalized sum of the three is used.
							CMVector[] vecs = new CMVector[3];
							for (int i = 0; i < vecs.Length; ++i) {
								CMAtom partner = neighbours[i];
								CMVector npartner = partner.OrthoCoordinates;
								vecs[i] = CMVectorMath.SubtractVector(center, npartner);
								vecs[i] = CMVectorMath.Normalize(vecs[i]);
							}
							CMVector cross1 = CMVectorMath.Cross(vecs[0], vecs[1]);
							CMVector cross2 = CMVectorMath.Cross(vecs[1], vecs[2]);
							cross1 = CMVectorMath.Normalize(cross1);
							cross2 = CMVectorMath.Normalize(cross2);
							if (Math.Abs(CMVectorMath.Dot(cross1, cross2) + 1.0) < 0.1 || Math.Abs(CMVectorMath.Dot(cross1, cross2) - 1.0) < 0.1) {
								delta = CMVectorMath.Cross(vecs[0], vecs[1]); // general arb. axes
								delta = CMVectorMath.Normalize(delta);
								if (CMVectorMath.Dot(delta, vecs[2]) < 0.0) {
									delta = CMVectorMath.CopyWithScale(delta, -1.0);
									delta = CMVectorMath.Normalize(delta);
								}
							} else {
								delta = CMVectorMath.Add(vecs[0], vecs[1]);
								delta = CMVectorMath.Add(delta, vecs[2]);
								delta = CMVectorMath.Normalize(delta);
							}
							delta = CMVectorMath.CopyWithScale(delta, 1.1);
							hydrogens.Add(AddHydrogenAtom(atom, delta, ref hydrogenAtomCount));

						} else if (atomSpecificMissingNeighbours == 2) {
							// With two neighbours, the two hydrogens lie symmetrically on either
							// side of the plane of the two bonds, at average ± cross scaled to
							// c/2, each normalized to length 1.1.
							CMVector[] vecs = new CMVector[2];
							for (int i = 0; i < vecs.Length; ++i) {
								CMAtom partner = neighbours[i];
								CMVector npartner = partner.OrthoCoordinates;
								vecs[i] = CMVectorMath.SubtractVector(center, npartner);
								vecs[i] = CMVectorMath.Normalize(vecs[i]);
							}

							// angle between vecs[0] and vecs[1]
							double cosineC = CMVectorMath.Dot(vecs[0], vecs[1]);
							double c = CMVectorMath.VectorDistance(vecs[0], vecs[1]);

							CMVector cross = CMVectorMath.Cross(vecs[0], vecs[1]);
							CMVector average = CMVectorMath.Add(vecs[0], vecs[1]);
							average = CMVectorMath.CopyWithScale(average, 0.5);

							// boundary cases
							if (Math.Abs(cosineC - 1.0) < 1e-5 || Math.Abs(cosineC - (-1.0)) < 1e-5) {
								// vecs[0] and vecs[1] are parallel or antiparallel
							    CMVector copyZVec = vecs[0];
								// For parallel or antiparallel bonds the cross product is near
								// zero, so the perpendicular comes from vecs[0] crossed with a
								// copy nudged by 0.5 in Z, and also in X when that copy is still
								// parallel. The spread c is then fixed at 2.2 with a zero average
								// for antiparallel bonds, or at 2.83 for parallel ones.
								copyZVec.Z += 0.5;
								double dot = CMVectorMath.Dot(vecs[0], copyZVec);
								if (Math.Abs(dot + 1.0) < 1e-5 || Math.Abs(dot - 1.0) < 1e-5) {
									copyZVec.X += 0.5;
								}
								cross = CMVectorMath.Cross(vecs[0], copyZVec);
								if (Math.Abs(cosineC - (-1.0)) < 1e-5) {
									c = 2.2;
									average = new CMVector(0.0, 0.0, 0.0);
								} else {
									c = 2.83;
								}
							} else if (cosineC > -0.33) {
								// angle C is less than the tetrahedral angle
								c = Math.Sqrt((1.0 + cosineC) / 2.0);
								// For cosines above -0.33, c = 2·1.415·sqrt((1+cos)/2); bonds at
								// 90° (cos 0) give c ≈ 2.00, so cross is scaled to about 1.00
								// against an average of length about 0.71. At or below -0.33, c
								// stays the distance between the two unit vectors, sqrt(2 − 2cos).
								c = 2.0 * c * 1.415;
							}

							cross = CMVectorMath.Normalize(cross);
							cross = CMVectorMath.CopyWithScale(cross, c * 0.5);

							// add vectors
							CMVector delta1 = CMVectorMath.Add(cross, average);
							delta1 = CMVectorMath.Normalize(delta1);
							delta1 = CMVectorMath.CopyWithScale(delta1, 1.1);
							hydrogens.Add(AddHydrogenAtom(atom, delta1, ref hydrogenAtomCount));

							// Negating cross gives the mirror position on the other side of the
							// plane.
							cross = CMVectorMath.CopyWithScale(cross, -1.0);
							delta1 = CMVectorMath.Add(cross, average);
							delta1 = CMVectorMath.Normalize(delta1);
							delta1 = CMVectorMath.CopyWithScale(delta1, 1.1);
							hydrogens.Add(AddHydrogenAtom(atom, delta1, ref hydrogenAtomCount));


						} else if (atomSpecificMissingNeighbours == 3) {
							// With one neighbour, vec2 points from the atom to it and u is its
							// unit vector, while p is a unit perpendicular from crossing vec2 with
							// a copy of u nudged in Z (and in X if needed). The first hydrogen
							// sits at 1.1·(−0.33375·u + 0.9427·p); that combination has length
							// about 1.0.
							CMAtom partner1 = neighbours[0];
							CMVector vec1 = partner1.OrthoCoordinates;
							CMVector vec2 = CMVectorMath.SubtractVector(vec1, center);
							delta = CMVectorMath.Normalize(vec2); // delta now unit vec
							CMVector deltaCopy = CMVectorMath.Normalize(vec2);
							deltaCopy.Z += 0.5;
							double dot = CMVectorMath.Dot(deltaCopy, vec2);
							if (Math.Abs(dot - 1.0) < 0.0001 || Math.Abs(dot + 1.0) < 0.0001) {
								deltaCopy.X += 0.5;
							}
							CMVector cross = CMVectorMath.Cross(vec2, deltaCopy);
							cross = CMVectorMath.Normalize(cross); // unit vertical vec
							cross = CMVectorMath.CopyWithScale(cross, 0.9427); // vertical of tetrahedron

							delta = CMVectorMath.Normalize(delta); // unit vector
							delta = CMVectorMath.CopyWithScale(delta, -0.333750); // central region projected 1/3 before center
							delta = CMVectorMath.Add(delta, cross);
							delta = CMVectorMath.CopyWithScale(delta, 1.1);
							hydrogens.Add(AddHydrogenAtom(atom, delta, ref hydrogenAtomCount)); // done

							// other delta now is 180 around from this other
							CMVector deltaMOne = new CMVector(-1.0 * vec2.X, -1.0 * vec2.Y, -1.0 * vec2.Z);
							// The other two start from −u and the reversed first offset: they are
							// placed at the average of these plus or minus their normal scaled to
							// half their separation, each renormalized to length 1.1, one on each
							// side of the plane that holds the neighbour and the first hydrogen.
							CMVector noutDelta = new CMVector(-1.0 * delta.X, -1.0 * delta.Y, -1.0 * delta.Z);
							deltaMOne = CMVectorMath.Normalize(deltaMOne);
							noutDelta = CMVectorMath.Normalize(noutDelta);
							double distance = CMVectorMath.VectorDistance(deltaMOne, noutDelta);
							cross = CMVectorMath.Cross(deltaMOne, noutDelta);
							cross = CMVectorMath.Normalize(cross);
							cross = CMVectorMath.CopyWithScale(cross, distance * 0.5);
							CMVector average = CMVectorMath.Add(deltaMOne, noutDelta);
							average = CMVectorMath.CopyWithScale(average, 0.5);
							delta = CMVectorMath.Add(cross, average);
							delta = CMVectorMath.Normalize(delta);
							delta = CMVectorMath.CopyWithScale(delta, 1.1);
							hydrogens.Add(AddHydrogenAtom(atom, delta, ref hydrogenAtomCount));

							cross = CMVectorMath.CopyWithScale(cross, -1.0);
							delta = CMVectorMath.Add(cross, average);
							delta = CMVectorMath.Normalize(delta);
							delta = CMVectorMath.CopyWithScale(delta, 1.1);
							hydrogens.Add(AddHydrogenAtom(atom, delta, ref hydrogenAtomCount));

						} else if (atomSpecificMissingNeighbours == 4) {
							// With no neighbours, four fixed offsets are used, each of length 1.1
							// (0.367125² + 1.036926² ≈ 1.21). The first two have a cosine of about
							// −0.334 between them.
							delta = new CMVector(1.1, 0.0, 0.0);
							hydrogens.Add(AddHydrogenAtom(atom, delta, ref hydrogenAtomCount));
							delta = new CMVector(-0.367125, 1.036926, 0.0);
							hydrogens.Add(AddHydrogenAtom(atom, delta, ref hydrogenAtomCount));
							delta = new CMVector(-0.367125, -0.518463, 0.8980401315600);
							hydrogens.Add(AddHydrogenAtom(atom, delta, ref hydrogenAtomCount));
							delta = new CMVector(-0.367125, -0.518463, -0.8980401315600);
							hydrogens.Add(AddHydrogenAtom(atom, delta, ref hydrogenAtomCount));
						}
					} else if (atomValence == 3) {
						if (atomSpecificMissingNeighbours == 1) {
							// With two neighbours, the hydrogen goes along the sum of the two
							// neighbour-to-atom unit vectors, away from both. If their cosine is
							// within 0.1 of ±1 the sum is unreliable, so their cross product is
							// used instead.
							CMVector[] vecs = new CMVector[2];
							for (int i = 0; i < vecs.Length; ++i) {
								CMAtom partner = neighbours[i];
								CMVector npartner = partner.OrthoCoordinates;
								vecs[i] = CMVectorMath.SubtractVector(center, npartner);
								vecs[i] = CMVectorMath.Normalize(vecs[i]);;
							}

							// find angle between partner vectors and add their sum, or find cross product for ~180'
							double cosine = CMVectorMath.Dot(vecs[0], vecs[1]);
							if (Math.Abs(cosine + 1.0) < 0.1 || Math.Abs(cosine - 1.0) < 0.1)
								delta = CMVectorMath.Cross(vecs[0], vecs[1]);
							else delta = CMVectorMath.Add(vecs[0], vecs[1]);
							delta = CMVectorMath.Normalize(delta);
							delta = CMVectorMath.CopyWithScale(delta, 1.1);

							hydrogens.Add(AddHydrogenAtom(atom, delta, ref hydrogenAtomCount));

						} else if (atomSpecificMissingNeighbours == 2) {
							// With one neighbour, the first hydrogen is at 1.1·(−0.5·u + 0.866·p),
							// whose cosine with u is −0.5. The second lies along the normalized
							// sum of −u and the reversed first offset, which is −0.5·u − 0.866·p
							// and so also has cosine −0.5 with u.
							CMAtom partner1 = neighbours[0];
							CMVector vec1 = partner1.OrthoCoordinates;
							CMVector vec2 = CMVectorMath.SubtractVector(vec1, center);
							delta = CMVectorMath.Normalize(vec2);

							CMVector deltaCopy = CMVectorMath.Normalize(vec2);
							deltaCopy.Z += 0.5;
							double dot = CMVectorMath.Dot(deltaCopy, vec2);
							if (Math.Abs(dot - 1.0) < 0.1 || Math.Abs(dot + 1.0) < 0.1) {
								deltaCopy.X += 0.5;
							}
							CMVector cross = CMVectorMath.Cross(vec2, deltaCopy);
							cross = CMVectorMath.Normalize(cross);
							cross = CMVectorMath.CopyWithScale(cross, 0.866);

							delta = CMVectorMath.Normalize(delta);
							delta = CMVectorMath.CopyWithScale(delta, -0.5);
							delta = CMVectorMath.Add(delta, cross);
							delta = CMVectorMath.CopyWithScale(delta, 1.1);
							hydrogens.Add(AddHydrogenAtom(atom, delta, ref hydrogenAtomCount)); // done

							// other delta now is 180 around from this other
							delta = CMVectorMath.Normalize(delta);
							CMVector deltaMOne = new CMVector(-1.0 * vec2.X, -1.0 * vec2.Y, -1.0 * vec2.Z);
							CMVector noutDelta = new CMVector(-1.0 * delta.X, -1.0 * delta.Y, -1.0 * delta.Z);
							deltaMOne = CMVectorMath.Normalize(deltaMOne);
							noutDelta = CMVectorMath.Normalize(noutDelta);
							delta = CMVectorMath.Add(deltaMOne, noutDelta);
							delta = CMVectorMath.Normalize(delta);
							delta = CMVectorMath.CopyWithScale(delta, 1.1);
							hydrogens.Add(AddHydrogenAtom(atom, delta, ref hydrogenAtomCount));
						} else if (atomSpecificMissingNeighbours == 3) {
							// With no neighbours, three fixed offsets in the xy plane are used,
							// each of length 1.1 and with a pairwise cosine of −0.5.
							CMVector[] vecs = new CMVector[3];
							vecs[0] = new CMVector(1.1, 0.0, 0.0);
							vecs[1] = new CMVector(-0.55, 0.9526, 0.0);
							vecs[2] = new CMVector(-0.55, -0.9526, 0.0);
							for (int i = 0; i < vecs.Length; ++i) {
								hydrogens.Add(AddHydrogenAtom(atom, vecs[i], ref hydrogenAtomCount));
							}
						}
					}
				}
			}

			// Returns null only when no atom was missing any neighbour. A missing count with no
			// branch above adds no hydrogen but still lets the method continue below.
			if (totalMissingNeighbours == 0) {
				return null;
			}

			// The atom list is copied before the hydrogens are appended, so the returned list
			// holds only the atoms that existed beforehand. Hydrogens are added as one batch after
			// the loop, so Atoms does not change while it is being enumerated.
			List<CMAtom> atomsCopy = Atoms.ToList();
			AddAtomsToMolecule(hydrogens);
			UpdateInfo();
			RedimensionPlot();
			PlotCentre = CentreOfGravity();
			PlotSpecs.Scale = 0.0;
			ReplotAndUpdatePreview();

			// The selection is cleared last, after the plot has been refreshed.
			DeselectAll();

			return atomsCopy;
		}

		#region Utility functions

		/// <summary>
		/// Returns the size of the box around all atoms, hidden ones included, with each atom grown
		/// by its radius on every axis. One atom at the origin with radius 0.5 gives (1, 1, 1);
		/// with no atoms it returns a default-constructed CMVector.
		/// </summary>
		public CMVector Dimensions() {
			if (Atoms.Count > 0) {
				// Starting min at MaxValue and max at MinValue lets the first atom set both
				// bounds.
				CMVector min = new CMVector(double.MaxValue, double.MaxValue, double.MaxValue);
				CMVector max = new CMVector(double.MinValue, double.MinValue, double.MinValue);
				foreach (CMAtom atom in Atoms) {
					double radius = atom.Radius;
					CMVector rVec = new CMVector(radius, radius, radius);
					CMVector minRad = CMVectorMath.SubtractVector(atom.OrthoCoordinates, rVec);
					CMVector maxRad = CMVectorMath.Add(atom.OrthoCoordinates, rVec);
					if (minRad.X < min.X) min.X = minRad.X;
					if (minRad.Y < min.Y) min.Y = minRad.Y;
					if (minRad.Z < min.Z) min.Z = minRad.Z;
					if (maxRad.X > max.X) max.X = maxRad.X;
					if (maxRad.Y > max.Y) max.Y = maxRad.Y;
					if (maxRad.Z > max.Z) max.Z = maxRad.Z;
				}
				return CMVectorMath.SubtractVector(max, min);
			} else return new CMVector();
		}

		/// <summary>
		/// Applies the same label flag to every bond in Bonds.
		/// </summary>
		public void ShowBondLabels(bool show) {
			foreach (CMBond bond in Bonds) {
				bond.ShowLabel = show;
			}
		}

		/// <summary>
		/// Logs only the visible atoms, numbered from 1, using invariant-culture formatting so
		/// decimals always use a point.
		/// </summary>
		public override void PrintVisibleCoordinates() {
			WindowLogger.Instance.InfoFormat("\nVisible coordinates for '{0}':-", Name);
			WindowLogger.Instance.Info("------------------------------------------------------------");
			WindowLogger.Instance.Info("                                   Orthogonal Coordinates  ");
			WindowLogger.Instance.Info("         Label    Occupancy        xo [Å]   yo [Å]   zo [Å]   ");
			WindowLogger.Instance.Info("------------------------------------------------------------");
			int i = 1;
			foreach (CMAtom atom in Atoms.Where(a => a.Visible)) {
				WindowLogger.Instance.InfoFormat(CultureInfo.InvariantCulture, " {0,5}.  {1,-8}  {2,-12} {3,9:F4}{4,9:F4}{5,9:F4}", 
					i++, StringUtils.ToUTF8(atom.Label), StringUtils.ToUTF8(atom.OccupancyString()), atom.OrthoCoordinates.X, atom.OrthoCoordinates.Y, atom.OrthoCoordinates.Z);
			}
			WindowLogger.Instance.Info("------------------------------------------------------------");
		}

		#endregion

		#region ICloneable

		/// <summary>
		/// Copy constructor used by Clone. base(molecule) handles the inherited state, and
		/// Vibrations is copied into a new list through CMClone only when the source has one.
		/// </summary>
		protected CMMolecule(CMMolecule molecule) : base(molecule) {
			if (molecule.Vibrations != null) {
				this.Vibrations = molecule.Vibrations.CMClone().ToList();
			}
		}

		/// <summary>
		/// Returns a new CMMolecule built by the copy constructor.
		/// </summary>
		public override object Clone() {
			return new CMMolecule(this);
		}

		#endregion
	}

	#endregion
}
