/*
 * Turns a crystal into text reports and into files in several exchange formats. The two report
 * methods clone the crystal and widen the clone's plot range by the largest bond cutoff, measured
 * in fractions of each axis. They then regenerate the clone's lattice and read bonds or polyhedra
 * around its zeroth-cell atoms, so this crystal's own range and atoms are left as they were. Each
 * file writer opens its path with FileMode.Create, which replaces any existing file, and writes
 * cell parameters, symmetry operators and sites or zeroth-cell atoms in that format's layout. The
 * native text format is produced by one private routine that both the file writer and the
 * in-memory string method call.
 */
using MelteVan;
using CMUtils;
using VelriRia;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Windows.Media;
using AlreDor.Utils;
using CMUtils.Internal;

namespace AlreDor.Model
{
    public partial class CMCrystal : CMStructure, CMIRedBlueStereo
    {
        #region Coordination string

        /// <summary>
        /// Builds a report with three parts: the cell parameters, a numbered list of the bond
        /// specifications, and a block for each zeroth-cell atom listing its bonded neighbours with
        /// their coordinates and bond lengths.
        /// </summary>
        public override string CrystalCoordinationString()
        {
            // The text is collected in a MemoryStream and read back at the end. The writer
            // buffers, so the Flush and Seek near the end must come before the reader is created,
            // or the result would be empty or cut short.
            using (Stream outputStream = new MemoryStream())
            {
                using (StreamWriter str = new StreamWriter(outputStream))
                {
                    // Calculate the largest distance of any of the atom specifications

                    double maxDistance = 0.0;

                    // If BondSpecs is empty, maxDistance stays 0.0. The fractional margins below
                    // are then zero and the clone's range is just the unit cell from 0 to 1.
                    foreach (CMBondSpecification bondSpec in BondSpecs)
                    {
                        if (bondSpec.MaxDistance > maxDistance)
                            maxDistance = bondSpec.MaxDistance;
                    }

                    // Figure out the fractional coordinates for specified distance

                    CMVector distFrac = new CMVector();

                    // Dividing the cutoff by the DSpacing value for each axis gives the margin in
                    // fractional units. For example, a 3.0 Å cutoff with DSpacing(1,0,0) of 6.0 Å
                    // gives distFrac.X = 0.5.
                    distFrac.X = maxDistance / DSpacing(1, 0, 0);
                    distFrac.Y = maxDistance / DSpacing(0, 1, 0);
                    distFrac.Z = maxDistance / DSpacing(0, 0, 1);

                    CMIntVector searchRadius = new CMIntVector();

                    searchRadius.X = 1 + (2 * (int)Math.Ceiling(distFrac.X));
                    searchRadius.Y = 1 + (2 * (int)Math.Ceiling(distFrac.Y));
                    searchRadius.Z = 1 + (2 * (int)Math.Ceiling(distFrac.Z));


                    // Make a copy and then re-generate a cavity

                    CMCrystal saveCrystal = (CMCrystal)Clone();

                    // Only the clone is changed here and below, so the caller's display settings
                    // and plot range are unaffected.
                    saveCrystal.ShowSurface = false;

                    // The margin is added on both sides. With distFrac.X = 0.5, x runs from -0.5
                    // to 1.5, so neighbours up to maxDistance away from any zeroth-cell atom on
                    // that axis are present in the clone.
                    saveCrystal.RangeMin = new CMVector(-distFrac.X, -distFrac.Y, -distFrac.Z);
                    saveCrystal.RangeMax = new CMVector(1 + distFrac.X, 1 + distFrac.Y, 1 + distFrac.Z);

                    // Regenerating the lattice fills the clone's Atoms for the widened range.
                    // Every neighbour lookup below reads the clone, never this crystal.
                    saveCrystal.GenerateLatticeInRange();


                    // Write the information

                    str.WriteLine("Ideal coordination data for \"{0}\"", Name);

                    str.WriteLine();
                    str.WriteLine("1. Unit cell parameters:");
                    // Lengths use nine-character fields with five decimals. The next line gives
                    // angles four decimals, in degrees.
                    str.WriteLine("    a = {0,9:F5};    b = {1,9:F5};     c = {2,9:F5} Å", A, B, C);
                    str.WriteLine("alpha = {0,9:F4}; beta = {1,9:F4}; gamma = {2,9:F4} degrees", Alpha, Beta, Gamma);

                    // Write the bond specs

                    str.WriteLine();
                    str.WriteLine("2. Summary of bond specifications:");

                    int i = 0;

                    // i is pre-incremented, so the specifications are numbered from 1 in BondSpecs
                    // order.
                    foreach (CMBondSpecification bondSpec in BondSpecs)
                    {
                        str.WriteLine("{0,-2}. {1,2} -- {2,2}  {3,5:F2} to {4,5:F2} Å",
                            ++i,
                            bondSpec.FromSymbol.ToUTF8(),
                            bondSpec.ToSymbol.ToUTF8(),
                            bondSpec.MinDistance, bondSpec.MaxDistance);
                    }

                    // Write information about each atom and its neighbours

                    str.WriteLine();
                    str.WriteLine();
                    // The header count comes from this crystal's NumAtomsInCell, while the rows
                    // below come from the clone's zeroth-cell atoms.
                    str.WriteLine("3. Listing all {0} atoms in the unit cell, each with its bonded neighbours:", NumAtomsInCell);
                    str.WriteLine("---------------------------------------------------------------------------------------------------------");
                    str.WriteLine("                     Fractional Coordinates                 Orthogonal Coordinates [Å]                 ");
                    str.WriteLine("CN   Elmt Label      x           y           z              xor         yor         zor           d [Å]  ");
                    str.WriteLine("---------------------------------------------------------------------------------------------------------");

                    // Only atoms in the zeroth cell get a row of their own. Atoms in the margin
                    // appear only as neighbours.
                    foreach (CMAtom atom in saveCrystal.Atoms)
                    {
                        if (!atom.IsInZerothCell())
                            continue;

                        // Each row begins with the site's coordination number in brackets,
                        // followed by its principal element and label.
                        CMSite atomSite = atom.Site;

                        // Each atom site

                        str.Write("[{0}] ", atomSite.CoordNum);
                        if (atomSite.CoordNum < kCavitySearchResamplingFactor) str.Write(" "); // align

                        str.Write("{0,2}   {1,6}", atomSite.PrincipalElementSymbol().ToUTF8(), atomSite.Label.ToUTF8());

                        // Each row shows three fractional coordinates with six decimals, then
                        // three orthogonal coordinates in Å with five decimals.
                        str.WriteLine(" {0,12:F6}{1,12:F6}{2,12:F6}  {3,12:F5}{4,12:F5}{5,12:F5}",
                                        atom.FracCoordinates.X, atom.FracCoordinates.Y, atom.FracCoordinates.Z,
                                        atom.OrthoCoordinates.X, atom.OrthoCoordinates.Y, atom.OrthoCoordinates.Z);

                        // Follow by the bonds to each of these

                        List<CMAtom> bondedNeighbours = saveCrystal.PrimaryBondedNeighbours(atom) ?? new List<CMAtom>();

                        // Write these out each on a separate line, after an appropriate space
                        foreach (CMAtom bondedNeighbour in bondedNeighbours)
                        {
                            // Five spaces of indent place each neighbour row under the element
                            // column of its central atom's row.
                            str.Write("     ");

                            // Neighbour rows use the same element, label and coordinate columns as
                            // the central atom, so the two line up.
                            str.Write("{0,2}   {1,6}",
                                bondedNeighbour.Site.PrincipalElementSymbol().ToUTF8(),
                                bondedNeighbour.Site.Label.ToUTF8());

                            str.Write(" {0,12:F6}{1,12:F6}{2,12:F6}  {3,12:F5}{4,12:F5}{5,12:F5}",
                                bondedNeighbour.FracCoordinates.X, bondedNeighbour.FracCoordinates.Y, bondedNeighbour.FracCoordinates.Z,
                                bondedNeighbour.OrthoCoordinates.X, bondedNeighbour.OrthoCoordinates.Y, bondedNeighbour.OrthoCoordinates.Z);

                            // The last column is the distance between the two atoms' orthogonal
                            // coordinates in Å, so it is the actual bond length and not a
                            // fractional difference.
                            str.WriteLine("  {0,12:F5}", CMVectorMath.VectorDistance(atom.OrthoCoordinates, bondedNeighbour.OrthoCoordinates));

                        }

                        // A blank line closes each atom's block. A null neighbour list is treated
                        // as empty, so an unbonded atom gets only its own row and this line.
                        str.WriteLine();
                    }

                    // The clone is not referred to again after this point.
                    saveCrystal = null;

                    // Return

                    str.Flush();
                    // Rewinding to the start lets the reader return everything written. Disposing
                    // the writer at the end of the using block also closes the stream, after
                    // ReadToEnd has already produced the string.
                    outputStream.Seek(0, SeekOrigin.Begin);

                    var sr = new StreamReader(outputStream);
                    return sr.ReadToEnd();
                }
            }
        }
        #endregion

        #region Polyhedral distortion indices string

        /// <summary>
        /// For each site with at least three bonded neighbours, writes three distortion indices of
        /// the first polyhedron in the widened clone whose host atom belongs to that site.
        /// </summary>
        public override string PolyhedralDistortionIndicesString()
        {
            // Calculate the largest distance of any of the bond specifications

            double maxDistance = 0.0;

            // The cutoff, margins and widened clone are built in the same way as in the
            // coordination report, so polyhedra around zeroth-cell hosts have all their vertices.
            foreach (CMBondSpecification bondSpec in BondSpecs)
            {
                if (bondSpec.MaxDistance > maxDistance)
                    maxDistance = bondSpec.MaxDistance;
            }

            // Figure out the fractional coordinates for specified distance

            CMVector distFrac = new CMVector();

            distFrac.X = maxDistance / DSpacing(1, 0, 0);
            distFrac.Y = maxDistance / DSpacing(0, 1, 0);
            distFrac.Z = maxDistance / DSpacing(0, 0, 1);

            CMIntVector searchRadius = new CMIntVector();

            searchRadius.X = 1 + (2 * (int)Math.Ceiling(distFrac.X));
            searchRadius.Y = 1 + (2 * (int)Math.Ceiling(distFrac.Y));
            searchRadius.Z = 1 + (2 * (int)Math.Ceiling(distFrac.Z));

            // Make a copy and then re-generate a cavity

            CMCrystal saveCrystal = (CMCrystal)Clone();

            saveCrystal.ShowSurface = false;

            // With no bond specifications the range is just the unit cell, and polyhedra that need
            // atoms outside it may have fewer vertices.
            saveCrystal.RangeMin = new CMVector(-distFrac.X, -distFrac.Y, -distFrac.Z);
            saveCrystal.RangeMax = new CMVector(1 + distFrac.X, 1 + distFrac.Y, 1 + distFrac.Z);

            saveCrystal.GenerateLatticeInRange();

            // Write the information

            using (Stream outputStream = new MemoryStream())
            {
                // Encoding.UTF8 writes a byte order mark at the start of the stream. The
                // StreamReader below detects it and leaves it out, so the returned string does not
                // start with it.
                using (StreamWriter str = new StreamWriter(outputStream, Encoding.UTF8))
                {
                    str.WriteLine("\nPolyhedral distortion indices for \"{0}\":-", Name);

                    str.WriteLine();

                    // Write information for each site
                    foreach (CMSite polyhedraVertexSite in saveCrystal.Sites)
                    {
                        // Sites with a coordination number below 3 get no line, because they have
                        // no polyhedron to measure.
                        if (polyhedraVertexSite.CoordNum < 3)
                            continue;

                        // Find the corresponding polyhedra (using the highest CN polyhedra starting at the zeroth unit cell).

                        foreach (CMPolyhedron ph in saveCrystal.Polyhedra)
                        {
                            // Polyhedra with no host atom cannot be matched to a site and are
                            // passed over.
                            CMAtom aph = ph.HostAtom;

                            if (aph != null)
                            {
                                if (aph.Site == polyhedraVertexSite) // can do direct pointer comparison because looking in zeroth unit cell
                                {
                                    string principalElementSymbol = polyhedraVertexSite.PrincipalElementSymbol();

                                    List<string> symbols = ph.SymbolsForVertexAtoms();

                                    // When the vertices carry more than one symbol, the labels use
                                    // X for all of them. For example, a site with both O and F
                                    // vertices is written as DI(Si-X).
                                    string firstVertexSiteSymbol = symbols.First();

                                    if (symbols.Count > 1) // more than one type of atom at the vertex sites
                                        firstVertexSiteSymbol = "X";

                                    // The bond-length and edge indices get five decimals and the
                                    // angle index three. A line reads like "Si DI(Si-O): 0.01234
                                    // (bonds) • DI(O-Si-O): 1.234 • DI(O-O): 0.00567 (edges)".
                                    str.WriteLine("{0,8} DI({1}-{2}): {3:F5} (bonds) • DI({4}-{5}-{6}): {7:F3} • DI({8}-{9}): {10:F5} (edges)",
                                            principalElementSymbol,
                                            principalElementSymbol, firstVertexSiteSymbol, ph.DistortionIndexTX(),
                                            firstVertexSiteSymbol, principalElementSymbol, firstVertexSiteSymbol, ph.DistortionIndexXTX(),
                                            firstVertexSiteSymbol, firstVertexSiteSymbol, ph.DistortionIndexXX());


                                    // Only the first matching polyhedron is reported, so each site
                                    // appears at most once even if several of its atoms host
                                    // polyhedra.
                                    break;

                                }
                            }
                        }
                    }

                    // Return

                    str.Flush();
                    outputStream.Seek(0, SeekOrigin.Begin);

                    var sr = new StreamReader(outputStream);
                    return sr.ReadToEnd();
                }
            }
        }
        #endregion


        #region Write CMTX
        //
        // Write CMTX file
        //

        public override void WriteCMTX(string path, string title, string version)
        {
            // FileMode.Create creates the file or truncates an existing one. Disposing the
            // FileStream in the using block closes the file, because the shared routine flushes
            // its writer but does not dispose it.
            Stream outputStream = new FileStream(path, FileMode.Create);

            using (outputStream)
            {
                WriteCMTXToStream(outputStream, title, version);
            }
        }

        // The crystal in the *.cmtx text format that CMTextFileImporter reads: cell, symmetry, range
        // and rendering records, then the sites with their occupancies.
        private void WriteCMTXToStream(Stream outputStream, string title, string version)
        {
            // The writer is not disposed, so the caller's stream stays open; it is flushed at the end.
            StreamWriter writer = new StreamWriter(outputStream, new UTF8Encoding(false));
            writer.WriteLine("TITL  {0}", StringUtils.ToUTF8(title));
            writer.WriteLine("NOTE");
            // The NOTE record is followed by the crystal's notes wrapped at 72 characters, or by a
            // fixed default line when there are no notes.
            writer.WriteLine(String.IsNullOrEmpty(StringNotes) ? "Data generated by ZalsaTor X for Windows" : StringUtils.Wrap(StringNotes, 72));
            writer.WriteLine("VERS  Generated by ZalsaTor {0} for Windows", version);

            writer.WriteLine("\n! Unit cell parameters, lattice type, spacegroup and symmetry operators");
            writer.WriteLine("CELL  {0:F6} {1:F6} {2:F6} {3:F5} {4:F5} {5:F5}", A, B, C, Alpha, Beta, Gamma);
            // ERRC is written only when the crystal carries errors. It lists the six uncertainties
            // in the same order as CELL.
            if (HasErrors)
                writer.WriteLine("ERRC  {0:F6} {1:F6} {2:F6} {3:F5} {4:F5} {5:F5}", SigmaA, SigmaB, SigmaC, SigmaAlpha, SigmaBeta, SigmaGamma);
            writer.WriteLine("LATC  {0}", LatticeType);
            // A null space-group symbol is written as an empty string, so the SPGR record is
            // always present.
            writer.WriteLine("SPGR  {0}", StringUtils.ToUTF8(SpaceGroupSymbol ?? string.Empty));
            // Each symmetry operator gets its own SYMM record, in Geps order.
            foreach (CMSymmetryOperator gep in Geps)
                writer.WriteLine("SYMM  {0}", gep.ConvertToString(true));

            writer.WriteLine("\n! Plot range");
            // Unlike CELL, XYZR interleaves the values as min and max per axis: x min, x max, y
            // min, y max, z min, z max.
            writer.WriteLine("XYZR  {0:F5} {1:F5} {2:F5} {3:F5} {4:F5} {5:F5}", RangeMin.X, RangeMax.X, RangeMin.Y, RangeMax.Y, RangeMin.Z, RangeMax.Z);

            writer.WriteLine("\n! Model type, background colour and relative bond radii");
            // The model type is written as its integer value, not its name.
            writer.WriteLine("MODL  {0}", (int)ModelType);
            writer.WriteLine("BKCL  {0,6:F4} {1,6:F4} {2,6:F4}", PlotSpecs.BackColor.Red, PlotSpecs.BackColor.Green, PlotSpecs.BackColor.Blue);
            writer.WriteLine("BRAD  {0,8:F4} {1,8:F4}", BondRadiusFrac, StickRadiusFrac);

            writer.WriteLine("\n! Atom, bond, polyhedral and surface rendering coefficients");
            // The four rendering records share one layout: ambient, diffuse and specular with six
            // decimals, then the focus in its default format.
            foreach (var record in new[] { Tuple.Create("AREN", AtomReflectivity), Tuple.Create("BREN", BondReflectivity), Tuple.Create("PREN", PolyReflectivity), Tuple.Create("SREN", SurfaceReflectivity) })
                writer.WriteLine("{0}  {1:F6} {2:F6} {3:F6} {4}", record.Item1, record.Item2.Ambient, record.Item2.Diffuse, record.Item2.Specular, record.Item2.Focus);

            // The comment header appears only when there are specifications. A null BondSpecs is
            // replaced by an empty list in the loop, so no records are written for it.
            if (BondSpecs != null && BondSpecs.Count > 0) writer.WriteLine("\n! Bond Specifications");
            foreach (CMBondSpecification spec in BondSpecs ?? new List<CMBondSpecification>())
            {
                // A positive minimum gives a BRNG record with both limits. Otherwise a BMAX record
                // carries only the maximum, with the minimum of zero left implicit.
                if (spec.MinDistance > 0.0)
                    writer.WriteLine("BRNG {0} {1} {2:F4}  {3:F4}", StringUtils.ToUTF8(spec.FromSymbol), StringUtils.ToUTF8(spec.ToSymbol), spec.MinDistance, spec.MaxDistance);
                else
                    writer.WriteLine("BMAX {0} {1} {2:F4}", StringUtils.ToUTF8(spec.FromSymbol), StringUtils.ToUTF8(spec.ToSymbol), spec.MaxDistance);
            }

            // The embedded newline puts the TYPE keyword on its own line, followed by one line per
            // element: radius, then red, green and blue.
            writer.WriteLine("\n! Element radius and colour definitions:\nTYPE");
            foreach (CMElement element in ArrayOfElements())
                writer.WriteLine("{0} {1:F4} {2:F3} {3:F3} {4:F3}", StringUtils.ToUTF8(element.Symbol), element.Radius, element.Color.Red, element.Color.Green, element.Color.Blue);

            // one site per line: principal element, label (spaces made underscores) and fractional coordinates
            writer.WriteLine("\n! Atoms list\nATOM");
            // Only the principal element is written per site. Replacing spaces with underscores
            // keeps each label a single token, so "Si 1" becomes "Si_1".
            foreach (CMSite site in Sites)
                writer.WriteLine("{0}  {1,-6}  {2:F6} {3:F6} {4:F6}", StringUtils.ToUTF8(site.PrincipalElementSymbol()), StringUtils.ToUTF8(site.Label).Replace(" ", "_"),
                    site.FracCoordinates.X, site.FracCoordinates.Y, site.FracCoordinates.Z);

            // every occupant of each site, for sites that are mixed or not fully occupied
            List<CMSite> partialSites = Sites.Where(site => site.Occupants.Count > 1 || site.TotalOccupancy < 1.0).ToList();
            // A site needs an OCCU line when it has more than one occupant or a total occupancy
            // below 1. For example, a label M1 holding Fe and Mg at half each becomes "M1  Fe
            // 0.500000  Mg 0.500000". A fully occupied single-element site is left out.
            if (partialSites.Count > 0)
            {
                writer.WriteLine("\n! Site occupancies\nOCCU");
                foreach (CMSite site in partialSites)
                    writer.WriteLine("{0}  {1}", StringUtils.ToUTF8(site.Label).Replace(" ", "_"),
                        string.Join("  ", site.Occupants.Select(occupant => string.Format("{0} {1:F6}", StringUtils.ToUTF8(occupant.Symbol), occupant.Occupancy))));
            }
            // This flush is required because the writer is never disposed. Without it, text still
            // buffered in the writer would not reach the caller's stream.
            writer.Flush();
        }

        /// <summary>
        /// Returns the same text that WriteCMTX writes to disk, with the crystal's Name as the
        /// title.
        /// </summary>
        public string CMTXRepresentation(string version)
        {
            MemoryStream outputStream = new MemoryStream();

            using (outputStream)
            {
                WriteCMTXToStream(outputStream, Name, version);

                // The shared routine has already flushed, so after rewinding the stream holds the
                // whole text. Its encoding writes no byte order mark, so the string starts
                // directly with the TITL record.
                outputStream.Position = 0; // Rewind

                // Disposing the reader also disposes the MemoryStream. The outer using then
                // disposes it a second time, which a MemoryStream accepts.
                using (var sr = new StreamReader(outputStream))
                {
                    return sr.ReadToEnd(); // Read it
                }
            }
        }


        #endregion



        #region Write CIF

        //
        // Write a CIF
        //

        public override void WriteCIF(string path, string title)
        {

            // FileMode.Create replaces any existing file at path.
            Stream outputStream = new FileStream(path, FileMode.Create);

            using (outputStream)
            {
                using (StreamWriter str = new StreamWriter(outputStream))
                {
                    // Create a data block name from the title, with spaces replaced by underscores

                    string filename = title.Replace(' ', '_');

                    // The data block name is the title with its spaces turned into underscores, so
                    // a title of "Low quartz" gives "data_Low_quartz".
                    str.WriteLine("data_{0}", StringUtils.ToUTF8(filename,true));

                    // Create entry inspired by the GOLD version

                    str.WriteLine("_audit_creation_method         'generated by ZalsaTor X for Windows'");

                    // Translate the unit cell paramaters.

                    if (HasErrors)
                    {
                        // A standard uncertainty is written in brackets in units of the last
                        // decimal written, with the decimals that give it one or two digits:
                        // sigma 0.0003 gives 5.4000(3), 0.02 gives 101.50(2), 0.0012 gives (12).
                        // A value with no sigma is written with six decimals alone.
                        string WithSigma(double value, double sigma)
                        {
                            if (sigma <= 0.0) return value.ToString("F6");
                            // Because decimals is the ceiling of log10(1.95/sigma), sigma times
                            // 10^decimals lies between 1.95 and 19.5, so the bracketed figure
                            // rounds to 2–19. For sigma 0.0003, 1.95/0.0003 = 6500, log10 is 3.81
                            // and the ceiling is 4, giving "(3)". When sigma exceeds 1.95,
                            // decimals is clamped to 0 and the bracket holds the rounded sigma
                            // itself, e.g. "(25)".
                            int decimals = Math.Max(0, (int)Math.Ceiling(Math.Log10(1.95 / sigma)));
                            return string.Format("{0}({1})", value.ToString("F" + decimals), (sigma * Math.Pow(10, decimals)).NearestInteger());
                        }
                        // Each cell value is right-aligned in a 12-character field. The field
                        // widens when the value and its uncertainty need more room.
                        str.WriteLine(@"_cell_length_a               {0,12}", WithSigma(A, SigmaA));
                        str.WriteLine(@"_cell_length_b               {0,12}", WithSigma(B, SigmaB));
                        str.WriteLine(@"_cell_length_c               {0,12}", WithSigma(C, SigmaC));
                        str.WriteLine(@"_cell_angle_alpha            {0,12}", WithSigma(Alpha, SigmaAlpha));
                        str.WriteLine(@"_cell_angle_beta             {0,12}", WithSigma(Beta, SigmaBeta));
                        str.WriteLine(@"_cell_angle_gamma            {0,12}", WithSigma(Gamma, SigmaGamma));
                    }
                    else
                    {
                        // Without errors, every value is written with six decimals and no bracket.
                        str.WriteLine(@"_cell_length_a               {0,12:F6}", A);
                        str.WriteLine(@"_cell_length_b               {0,12:F6}", B);
                        str.WriteLine(@"_cell_length_c               {0,12:F6}", C);
                        str.WriteLine(@"_cell_angle_alpha            {0,12:F6}", Alpha);
                        str.WriteLine(@"_cell_angle_beta             {0,12:F6}", Beta);
                        str.WriteLine(@"_cell_angle_gamma            {0,12:F6}", Gamma);
                    }

                    // Print the X-H-M space group symbol

                    str.WriteLine("");
                    // The symbol is single-quoted because Hermann–Mauguin symbols contain spaces.
                    str.Write("_symmetry_space_group_name_H-M     '{0}'\n", SpaceGroupSymbol.ToUTF8());

                    // Translate the symmetry operators

                    str.Write("\nloop_\n");
                    str.Write("_symmetry_equiv_pos_as_xyz\n");

                    foreach (CMSymmetryOperator op in Geps)
                    {
                        str.Write("'{0}'\n", op.ConvertToString(true/* trailing comma */).ToUTF8());
                    }

                    // Extra blank line

                    str.WriteLine();

                    // Get the unique labels

                    Dictionary<CMSite, string> labelForSites = MapUniqueLabelsToSites();

                    // Translate the sites.

                    bool requiredAnisoTHW = false;

                    // This loop header names the columns that each occupant row below must supply
                    // in the same order.
                    str.Write("loop_\n");
                    str.Write("_atom_site_label\n");
                    str.Write("_atom_site_type_symbol\n");
                    str.Write("_atom_site_occupancy\n");
                    str.Write("_atom_site_fract_x\n");
                    str.Write("_atom_site_fract_y\n");
                    str.Write("_atom_site_fract_z\n");
                    // When HasEllipsoids is true, every row gets this column. Sites without an
                    // ellipsoid get the CIF "." so the rows keep the same number of values.
                    if (HasEllipsoids) str.Write("_atom_site_U_iso_or_equiv\n");

                    foreach(CMSite site in Sites)
                    {
                        // Can't do sanity checks here because the tab-shifting and partial occupancies work differently, so we'll do them after

                        if (site.ThermalEllipsoid != null && site.ThermalEllipsoid.IsAnisotropic)
                            requiredAnisoTHW = true;

                        string uniqueSiteLabel;

                        // Get the unique label for this site

                        if (!labelForSites.TryGetValue(site, out uniqueSiteLabel))
                        {
                            // A site missing from the unique-label map is logged and skipped. The
                            // anisotropic loop applies the same rule, so such a site appears in
                            // neither loop.
                            Logger.Instance.WarnFormat("Could not find site in unique labels sites");
                            continue;
                        }

                        // No need to use HasMultiOccupants here because this is CIF-based

                        foreach (CMSiteOccupant occupant in site.Occupants)
                        {
                            // Each occupant gets its own row, so a mixed site gives several rows
                            // with the same label and coordinates but different symbols and
                            // occupancies.
                            if (HasErrors)
                            {
                                // Coordinates are shifted by OriginShift. Their uncertainties are
                                // given in units of the eighth decimal, so 0.12345678 with sigma
                                // 0.00012 is written as 0.12345678(12000). The occupancy format
                                // keeps at least one decimal, so 1 becomes "1.0".
                                str.Write(" {0}  {1} {2:0.0#######}  {3:F8}({4})  {5:F8}({6})  {7:F8}({8})",
                                    uniqueSiteLabel.ToUTF8(), occupant.Symbol.ToUTF8(), occupant.Occupancy,

                                    site.FracCoordinates.X + OriginShift.X,
                                    (100000000 * site.SigmaFrac.X).NearestInteger(),
                                    site.FracCoordinates.Y + OriginShift.Y,
                                    (100000000 * site.SigmaFrac.Y).NearestInteger(),
                                    site.FracCoordinates.Z + OriginShift.Z,
                                    (100000000 * site.SigmaFrac.Z).NearestInteger());
                            }
                            else
                            {
                                // Without errors, the coordinate format keeps at least one and at
                                // most twelve decimals and drops trailing zeros, so 0.25 is
                                // written as "0.25".
                                str.Write(" {0}  {1} {2:0.0#######}  {3:0.0###########}  {4:0.0###########}  {5:0.0###########}",
                                    uniqueSiteLabel.ToUTF8(), occupant.Symbol.ToUTF8(), occupant.Occupancy,
                                    site.FracCoordinates.X + OriginShift.X,
                                    site.FracCoordinates.Y + OriginShift.Y,
                                    site.FracCoordinates.Z + OriginShift.Z);
                            }

                            if (HasEllipsoids)
                            {
                                if (site.ThermalEllipsoid != null)
                                {
                                    str.Write("  {0:F5}", site.ThermalEllipsoid.UIso);
                                }
                                else
                                {
                                    str.Write("  .  "); // CIF placeholder for a missing value
                                }
                            }

                            // Explicit "\n" endings are used throughout the CIF instead of the
                            // platform line ending.
                            str.Write("\n");
                        }
                    }

                    str.Write("\n");

                    // Take care of TLS if required.

                    if (requiredAnisoTHW)
                    {
                        // This loop is written only if the site loop found at least one
                        // anisotropic ellipsoid.
                        str.Write("loop_\n");
                        str.Write("_atom_site_aniso_label\n");
                        str.Write("_atom_site_aniso_U_11\n");
                        str.Write("_atom_site_aniso_U_22\n");
                        str.Write("_atom_site_aniso_U_33\n");
                        str.Write("_atom_site_aniso_U_23\n");
                        str.Write("_atom_site_aniso_U_13\n");
                        str.Write("_atom_site_aniso_U_12\n");

                        foreach (CMSite site in Sites)
                        {
                            // Only sites with anisotropic thermal ellipsoids, but don't re-recheck for multi-occupancy

                            if (site.ThermalEllipsoid == null || !site.ThermalEllipsoid.IsAnisotropic)
                                continue;

                            string uniqueSiteLabel;

                            // Get the unique label for this site

                            if (!labelForSites.TryGetValue(site, out uniqueSiteLabel))
                            {
                                Logger.Instance.WarnFormat("Could not find site in unique labels sites");
                                continue;
                            }

                            // The check above guarantees the ellipsoid reports itself as
                            // anisotropic before this cast.
                            var te = site.ThermalEllipsoid as CMAnisotropicThermalEllipsoid;

                            // Uij takes the three reciprocal cell lengths. Its matrix is written
                            // in CIF order U11, U22, U33, U23, U13, U12, which uses indices [0,0],
                            // [1,1], [2,2], [1,2], [0,2] and [0,1].
                            var uijMat = te.Uij(AStar, BStar, CStar);

                            str.Write("{0}   {1:F5} {2:F5} {3:F5} {4:F5} {5:F5} {6:F5}\n",
                                uniqueSiteLabel.ToUTF8(),
                                uijMat.Matrix[0, 0],
                                uijMat.Matrix[1, 1],
                                uijMat.Matrix[2, 2],
                                uijMat.Matrix[1, 2],
                                uijMat.Matrix[0, 2],
                                uijMat.Matrix[0, 1]);
                        }
                    }
                }
            }
        }
        #endregion

        #region Write VASP POSCAR
        //
        // Write a VASP POSCAR
        //

        public override void WriteVASP(string path, string title)
        {
            // FileMode.Create replaces any existing file at path.
            Stream outputStream = new FileStream(path, FileMode.Create);

            using (outputStream)
            {
                using (StreamWriter str = new StreamWriter(outputStream)) // default encoding is UTF-8 without BOM
                {
                    // Line 1, comment
                    str.WriteLine("{0} (Generated by ZalsaTor X for Windows)", title.ToUTF8());

                    // Line 2, write the universal scale factor (set to 1.0)
                    str.WriteLine("    1.0");

                    // Lines 3-5, write the lattice vectors as rows [Å]
                    str.WriteLine("    {0,15:F10} {1,15:F10} {2,15:F10}", OriMat[0, 0], OriMat[1, 0], OriMat[2, 0]);
                    // Each output row is one column of OriMat: the first row holds column 0, then
                    // column 1, then column 2.
                    str.WriteLine("    {0,15:F10} {1,15:F10} {2,15:F10}", OriMat[0, 1], OriMat[1, 1], OriMat[2, 1]);
                    str.WriteLine("    {0,15:F10} {1,15:F10} {2,15:F10}", OriMat[0, 2], OriMat[1, 2], OriMat[2, 2]);

                    // Line 6 write all the elements in occurrence order
                    // Need to count how many of each element there are in the unit cell

                    string[] elementSymbolArray = ArrayOfElementSymbols(); // principal element in occurrence order..

                    // An element's count is the sum of NumInCell over sites whose principal
                    // element matches it. For example, two Si sites with 3 and 6 atoms in the cell
                    // give 9.
                    List<int> numberOfEachElement = new List<int>();

                    foreach(string sym in elementSymbolArray)
                    {
                        int cnt = 0;

                        foreach (CMSite site in Sites)
                        {
                            if (site.PrincipalElementSymbol().Equals(sym))
                            {
                                cnt += site.NumInCell;
                            }
                        }

                        numberOfEachElement.Add(cnt);
                    }

                    foreach (string sym in elementSymbolArray)
                    {
                        // Symbols are written in the same order as the counts on the next line, so
                        // the two lines pair up position by position.
                        str.Write(" {0} ", sym.ToUTF8());
                    }

                    str.WriteLine();

                    // Line 7, write the number of each element in occurrence order

                    foreach (int cnt in numberOfEachElement)
                    {
                        str.Write(" {0} ", cnt);
                    }

                    str.WriteLine();

                    // Line 8, write 'Direct' as key word

                    str.WriteLine("Direct");

                    // Line 9 onwards, write the element by element fractional coordinates in occurrence order

                    List<CMAtom> atomsInZerothCell = GetAtomsInZerothCell();

                    // Assert: Assuming two occupants may occur on the same site (generally true)

                    foreach (string sym in elementSymbolArray)
                    {
                        // Coordinates follow the same element order: for each element, each of its
                        // sites, then that site's zeroth-cell atoms. The count line is correct
                        // only if each site has exactly NumInCell atoms in the zeroth cell.
                        foreach (CMSite site in Sites)
                        {
                            if(site.PrincipalElementSymbol().Equals(sym))
                            {
                                // Find all the atoms corresponding to this site

                                foreach (CMAtom atom in atomsInZerothCell)
                                {
                                    if(atom.Site == site)
                                    {
                                        str.WriteLine("    {0,15:F10} {1,15:F10} {2,15:F10}", atom.FracCoordinates.X, atom.FracCoordinates.Y, atom.FracCoordinates.Z);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
        #endregion

        #region Write DL_POLY

        // 
        // Write DL_POLY CONFIG file
        //
        // levcfg      = 0
        // imcon       = 3  (periodic boundary conditions: 0=none, 1=cubic, 2=orthorhombic, 3=any other [triclinic])
        // natoms      = number of atoms in the config file
        // rtot        = not used/required (it seems)
        // unit cell vectors
        // atom names (left justified, 8 significant characters) followed by nuclear index (%-5d)
        // coordinates in Å
        //
        // levcfg  - see below
        // imcon   - see below
        // natms   - total number of atoms in CONFIG
        // rtot    - [OPTIONAL] total radius of material [Å]
        // cell    - [OPTIONAL] cell vectors of simulation cell [Å]

        public override void WriteDLPOLY(string path, string title)
        {
            // FileMode.Create replaces any existing file at path.
            Stream outputStream = new FileStream(path, FileMode.Create);

            using (outputStream)
            {
                using (StreamWriter str = new StreamWriter(outputStream))
                {
                    // Title in first line

                    str.WriteLine("{0} (output from ZalsaTor X for Windows)", title.ToUTF8());

                    // Line 1, header ''levcfg       imcon          natms           rtot        ,'

                    int levcfg = 0;
                    int imcon = 3;
                    // natms is taken from NumAtomsInCell, while the records written below come
                    // from the zeroth-cell atoms. A reader expects these two numbers to agree.
                    int natms = NumAtomsInCell;
                    float rtot = 0;

                    // The first three header fields are 20 characters wide and the last is 16 wide
                    // with six decimals.
                    str.WriteLine("{0,20}{1,20}{2,20}{3,16:F6}", levcfg, imcon, natms, rtot);

                    // Lines 3 to 5 are the unit cell vectors

                    str.WriteLine("{0,20:F10}{1,20:F10}{2,20:F10}", OriMat[0, 0], OriMat[1, 0], OriMat[2, 0]);
                    str.WriteLine("{0,20:F10}{1,20:F10}{2,20:F10}", OriMat[0, 1], OriMat[1, 1], OriMat[2, 1]);
                    str.WriteLine("{0,20:F10}{1,20:F10}{2,20:F10}", OriMat[0, 2], OriMat[1, 2], OriMat[2, 2]);

                    // Find the corresponding atoms in the unit cell

                    CMAtom[] atoms = GetAtomsInZerothCell().ToArray();

                    // Sorting by site comes first. The OrderBy below is a stable sort, so atoms
                    // the occupancy comparer treats as equal keep the site order set here.
                    Array.Sort(atoms, CMAtom.CompareBySite);

                    atoms = atoms.OrderBy(a => a, new AtomDescriptorComparerByOccupancy()).ToArray();

                    // Write the coordinates of these atoms [Å]

                    int atomCount = 1;

                    foreach (CMAtom atom in atoms)
                    {
                        // We make heavy use of DL_POLY tagging here..

                        string tag = atom.Site.PrincipalElementSymbol();

                        // The element is left-justified in eight characters, then a running index
                        // left-justified in five, counting from 1.
                        str.WriteLine("{0,-8} {1,-5}", tag.ToUTF8(), atomCount++);

                        // Convert atom's fractional coordinates into orthogonal coordinates

                        atom.OrthoCoordinates = CMMatrixMath.MultiplyVector(OriMat, atom.FracCoordinates);

                        // The Å values written here are OriMat times the fractional coordinates,
                        // recomputed just above. That assignment also sets OrthoCoordinates on the
                        // atom objects held in the array.
                        str.WriteLine("{0,20:F10}{1,20:F10}{2,20:F10}", atom.OrthoCoordinates.X, atom.OrthoCoordinates.Y, atom.OrthoCoordinates.Z);
                    }
                }
            }
        }
        #endregion

        #region Write CASTEP

        //
        // Write a CASTEP CELL file
        //

        public override void WriteCASTEPCell(string path, string title, string version)
        {
            // FileMode.Create replaces any existing file at path.
            Stream outputStream = new FileStream(path, FileMode.Create);

            using (outputStream)
            {
                using (StreamWriter str = new StreamWriter(outputStream))
                {
                    // The zeroth-cell atoms are written below in the order this call returns them,
                    // with no sorting.
                    List<CMAtom> zerothAtoms = GetAtomsInZerothCell();

                    // Write header

                    str.WriteLine("# {0}",title.ToUTF8());
                    // The date comes from the current clock, written as day, abbreviated month
                    // name and four-digit year in the current culture.
                    str.WriteLine("# CELL written by ZalsaTor X ({0}) for Windows. {1}", version, DateTime.Now.ToString("dd MMM yyyy"));
                    str.WriteLine("#");

                    // Write A, B, C

                    str.WriteLine("%block LATTICE_ABC");
                    str.WriteLine("ang");
                    // The ang unit line declares the lengths as Å. The next line holds the angles
                    // in degrees, all with fifteen decimals.
                    str.WriteLine("{0:F15}  {1:F15}  {2:F15}", A, B, C);
                    str.WriteLine("{0:F15}  {1:F15}  {2:F15}", Alpha, Beta, Gamma);
                    str. WriteLine("%endblock LATTICE_ABC");

                    // Blank line
                    str.WriteLine("");

                    // Write fractional positions

                    str.WriteLine("%block POSITIONS_FRAC");

                    foreach (CMAtom atom  in zerothAtoms)
                    {
                        // Only the principal element is written for each atom, one line per
                        // zeroth-cell atom.
                        string truncatedSymbolUTF8 = atom.PrincipalElementSymbol().ToUTF8().Truncate(3);

                        str.WriteLine("   {0,2}            {1,18:F15}      {2,18:F15}      {3,18:F15}",truncatedSymbolUTF8,atom.FracCoordinates.X,atom.FracCoordinates.Y,atom.FracCoordinates.Z);
                    }

                    str.WriteLine("%endblock POSITIONS_FRAC");

                    // Write GEPs if the number of GEPs > 1 (there is always at least 1 GEP)

                    if (Geps != null && Geps.Count > 1)
                    {
                        // Write the symmetry matrices

                        str.WriteLine("");
                        // Each operator gets a comment line with its 1-based number and string
                        // form, three rotation rows, and then a row holding its translation.
                        str.WriteLine("%block SYMMETRY_OPS");

                        int count = 0;

                        foreach (CMSymmetryOperator op in Geps)
                        {
                            str.WriteLine("# Symm. op {0} ({1})", ++count, op.ConvertToString(false).ToUTF8());
                            str.WriteLine("         {0,18:F15}      {1,18:F15}      {2,18:F15}", (double)op.Rotation[0, 0], (double)op.Rotation[0, 1], (double)op.Rotation[0, 2]);
                            str.WriteLine("         {0,18:F15}      {1,18:F15}      {2,18:F15}", (double)op.Rotation[1, 0], (double)op.Rotation[1, 1], (double)op.Rotation[1, 2]);
                            str.WriteLine("         {0,18:F15}      {1,18:F15}      {2,18:F15}", (double)op.Rotation[2, 0], (double)op.Rotation[2, 1], (double)op.Rotation[2, 2]);
                            str.WriteLine("         {0,18:F15}      {1,18:F15}      {2,18:F15}", op.Transformation.X, op.Transformation.Y, op.Transformation.Z);
                        }

                        str.WriteLine("%endblock SYMMETRY_OPS");
                    }
                }
            }
        }

        #endregion

        #region Write RMC++

        //
        // Write a RMC++ configuration file
        //

        public override void WriteRMC(string path, string title, string version)
        {
            // FileMode.Create replaces any existing file at path.
            Stream outputStream = new FileStream(path, FileMode.Create);

            using (outputStream)
            {
                using (StreamWriter str = new StreamWriter(outputStream))
                {
                    CMAtom[] atoms = GetAtomsInZerothCell().ToArray();

                    Array.Sort(atoms, CMAtom.CompareByPrincipalElementSymbol);
                    Array.Sort(atoms, CMAtom.CompareByAdjustedAtomOrSiteLabel);

                    // Write header

                    str.WriteLine("(Version 6f format configuration file)");
                    str.WriteLine("(Generated by ZalsaTor X for Windows {0})", version);
                    // The date comes from the current clock, written as day, month number and
                    // four-digit year.
                    str.WriteLine("Metadata date:      {0}", DateTime.Now.ToString("dd-M-yyyy"));

                    // Element types are sorted by the default string comparer. The types line and
                    // the counts line both use this order, so they pair up.
                    List<string> distinctAtomTypes = ArrayOfElementSymbols().OrderBy(s => s).ToList();

                    // Write atom types

                    str.WriteLine("Number of types of atoms: {0}", distinctAtomTypes.Count);
                    str.Write("Atom types present:        ");

                    foreach (string atomType in distinctAtomTypes)
                    {
                        str.Write(" {0}", atomType.ToUTF8());
                    }
                    str.WriteLine();

                    // For each atom type count the number of atoms
                    str.Write("Number of each atom type:  ");

                    foreach (string atomType in distinctAtomTypes)
                    {
                        int count = 0;

                        foreach (CMSite site in Sites)
                        {
                            string siteElementSymbol = site.PrincipalElementSymbol();

                            if (siteElementSymbol.Equals(atomType))
                            {
                                // As in the POSCAR writer, the count adds up NumInCell over every
                                // site whose principal element matches.
                                count += site.NumInCell;
                            }
                        }

                        str.Write(" {0}", count);
                    }

                    str.WriteLine();

                    // For each atom

                    str.WriteLine("Number of atoms:    {0}", atoms.Count());

                    // The file describes a single unit cell, so the supercell is 1 by 1 by 1.
                    str.WriteLine("Supercell dimensions:    1 1 1");

                    // Write unit cell

                    str.WriteLine("Cell (Ang/deg):    {0,12:F6} {1,12:F6} {2,12:F6} {3,12:F6} {4,12:F6} {5,12:F6}", A, B, C, Alpha, Beta, Gamma);

                    // Write atoms

                    str.WriteLine("Atoms:");

                    // Starting from null guarantees the first atom's symbol differs, so its index
                    // begins at 1.
                    CMSite currentSite  = null;
                    string currentSiteSymbol = null;
                    int atomCount = 1;
                    int index = 1;

                    // New site label => index=1
                    // Increment index only when site is different

                    foreach (CMAtom atom in atoms)
                    {
                        CMSite site = atom.Site;
                        string siteSymbol = site.PrincipalElementSymbol();

                        // The bracketed index restarts at 1 when the element changes and goes up
                        // by one when the site changes within the same element. For atoms in order
                        // O(O1), O(O1), O(O2), Si(Si1), the indices are 1, 1, 2, 1.
                        if(siteSymbol!=currentSiteSymbol)
                        {
                            index = 1;
                        }
                        else
                        {
                            if(site!=currentSite)
                            {
                                index++;
                            }
                        }

                        // Update

                        currentSite = site;
                        currentSiteSymbol = siteSymbol;
                        
                        // Write the actual line

                        str.WriteLine("{0} {1} [{2}] {3,12:F6} {4,12:F6} {5,12:F6} {6} 0 0 0", atomCount, siteSymbol.ToUTF8(), index,
                            atom.FracCoordinates.X, atom.FracCoordinates.Y, atom.FracCoordinates.Z, atomCount);
                        // atomCount is written twice: as the first field and again after the
                        // coordinates, followed by three zeros.
                        atomCount++;
                    }
                }
            }
        }
        #endregion


        #region Write PDB

        //
        // Write a PDB
        //

        public void WritePDBCrystal(string path, string title)
        {
            // Currently just writes out the primitive cell

            WritePrimitivePDB(path, title);
        }
        #endregion

    }
}
