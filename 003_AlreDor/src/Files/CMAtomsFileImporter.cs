/*
 * Reads Atoms crystal-structure text files in two layouts and turns them into a crystal or
 * molecule ready for display. Import opens a reader on the stream, and LoadData checks the first
 * line. A line starting "ATUNIV2" goes to the card-based reader ReadAtomsFile, and any other
 * "ATUNIV" line goes to the fixed-layout reader ReadAtoms4File. The card reader dispatches each
 * line to a small handler, and those handlers share state through the importer's fields: the site
 * list, the per-site type/symbol table AtomsSpheres, the polyhedron centroid type and the
 * centre-of-symmetry flag. Card order therefore matters. VerifyData is a separate static check
 * that decides whether a stream looks like one of these files.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Globalization;

using AlreDor.Model;
using CMUtils;
using AlreDor.Utils;


namespace AlreDor.Files
{
    //
    // Imports Atoms version 5 and Atoms version 4 files.
    //
    public class CMAtomsFileImporter : FileImporter
    {
        /// <summary>
        /// Shared reader for one Import call; LoadData and every Read* method pull lines from it in
        /// sequence, so each one leaves the position just past what it consumed.
        /// </summary>
        StreamReader DataFile = null;
        /// <summary>
        /// Set only by a POBAS1 card; Import uses it after loading to choose the polyhedral model
        /// type instead of ball-and-stick.
        /// </summary>
        bool HasPolyhedra = false;
        /// <summary>
        /// Set by the SYMI card and applied only at the end of ReadAtomsFile, after all SYMXYZ
        /// operators have been collected.
        /// </summary>
        bool HasCentreOfSymmetry = false;
        /// <summary>
        /// Centroid atom type from the most recent POBAS1 card; ReadAtomsPolyColor uses it to find
        /// which sites to colour, so POBAS2 only has an effect after a POBAS1 card.
        /// </summary>
        int PolyCentroidAtomType = 0;
        /// <summary>
        /// Declared site count, from the GNNM1 card in card files or from the third header line in
        /// version 4 files; it sizes AtomsSpheres and the version 4 label table.
        /// </summary>
        int NumAtomsOrSites = 0;
        /// <summary>
        /// Parallel to Sites by index: entry p holds the Atoms type number and element symbol of
        /// the p-th ATBAS1 site, which is how type numbers on bond and polyhedron cards are turned
        /// into element symbols.
        /// </summary>
        AtomsSphere[] AtomsSpheres = null;

        /// <summary>
        /// Filled in file order by ReadAtomsSite; the colour and ellipsoid cards always modify its
        /// last entry, so they must follow the ATBAS1 line they belong to.
        /// </summary>
        private List<CMAtomDescriptor> Sites = null; // used for ATUNIV 2 files
        //
        CMStructure Structure = null;
        /// <summary>
        /// Points to the same object as Structure when the result is a crystal; it stays null when
        /// a version 4 file is read as a molecule, and ReadAtoms4File checks that to decide how to
        /// build each atom record.
        /// </summary>
        CMCrystal Crystal = null;
        CMMolecule Molecule = null;

        const int EllipsoidTypeUiso = 1;
        const int EllipsoidTypeUij  = 2;
        const int EllipsoidTypeBij  = 3;

        public CMAtomsFileImporter() : base(null, false)
        {
        }

        /// <summary>
        /// Returns true only when LoadData succeeds; the structure then gets a preview image, a
        /// model type, crystal or molecule post-processing, and the given name before being added
        /// to Structures. Any exception, including one from a card handler, is logged as a warning
        /// and gives false.
        /// </summary>
        public override bool Import(Stream stream, string name)
        {
            try
            {
                // Both the caller's stream and the reader are disposed when this block ends,
                // whether loading succeeds or not.
                using (stream)
                using (DataFile = new StreamReader(stream))
                {
                    if (LoadData())
                    {
                        Structure.PreviewImage      = new CMImage(PreviewImage());
                        if (HasPolyhedra)
                            Structure.ModelType     = CMModelType.kModelTypePolyhedral;
                        else
                            Structure.ModelType     = CMModelType.kModelTypeBallAndStick;
                        if (Structure.IsMolecule)
                        {
                            // Molecules only need their geometry generated; the lattice steps
                            // below apply to crystals.
                            Structure.Generate();
                        }
                        else
                        {
                            CMMatrix oriMat         = new CMMatrix();
                            Structure.OriMat        =  oriMat;
                            // Sites listed twice are merged before sorting and lattice generation,
                            // so later steps see each position once; the user preference decides
                            // whether hexagonal fractions are auto-detected during the merge.
                            Crystal.MergeDuplicateSites(FileImporter.UserPreferences.AutoDetectHexagonalFractions);
                            Crystal.SortSitesByLabel();
                            Crystal.GenerateLatticeForCellChanged(true);
                        }
                        Structure.Name              = name;
                        Structures.Add(Structure);
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Warn(String.Format("Error importing Atoms file: {0}", e.ToString()));
            }
            return false;
        }

        //
        // Icon for Atoms files
        //
        public override MemoryStream IconImage()
        {
            return GetIcon("atoms");
        }

        //
        // verify data stream is a valid file
        //
        public static bool VerifyData(Stream stream)
        {
            string line = null;
            string[] words = null;

            try
            {
                StreamReader dataFile = new StreamReader(stream);
                // An empty stream can never match, so it is rejected before any line is read.
                if (dataFile.BaseStream.Length == 0) return false;

                // only ASCII supported
                if (dataFile.CurrentEncoding != System.Text.Encoding.UTF8) return false;

                // try to find all of the known cards
                long correctPos = FileImporter.GetActualPosition(dataFile);
                // First test: the file passes as soon as each of these four card names has
                // appeared as the first space-separated word of some line, in any order and
                // anywhere in the file.
                string[] goodStrings = { "VERS", "GNIN1", "GNFP1", "ATBAS1" };
                Dictionary<string, bool> foundHash = new Dictionary<string, bool>();
                foreach (string s in goodStrings)
                {
                    // Each card name starts as unseen so that repeats of the same card are counted
                    // only once.
                    foundHash[s] = false;
                }
                int v = 0;
                while (!dataFile.EndOfStream)
                {
                    line = dataFile.ReadLine();
                    line = line.ToUTF8(true);
                    if (String.IsNullOrEmpty(line))
                    {
                        continue;
                    }
                    words = line.Split(' ');
                    if (words == null || words.Length == 0)
                    {
                        continue;
                    }
                    string theCard = words.FirstOrDefault();
                    if (String.IsNullOrEmpty(theCard)) continue;
                    foreach (string nextCard in goodStrings)
                    {
                        if (theCard.Equals(nextCard))
                        {
                            bool found = foundHash[nextCard];
                            if (!found)
                            {
                                v++;
                                foundHash[nextCard] = true;
                                // v counts distinct cards seen; for example, after VERS, GNFP1,
                                // VERS and ATBAS1 it is 3, and the first GNIN1 line then makes it
                                // 4 and ends the check.
                                if (v == foundHash.Count)
                                {
                                    return true;
                                }
                            }
                        }
                    }
                }

                // gave up - restore position
                FileImporter.SetPosition(correctPos, dataFile);

                // first line must be ATUNIV
                line = dataFile.ReadLine().ToUTF8(true);
                if (String.IsNullOrEmpty(line)) return false;
                words = line.Split(' ');
                // Only the first word is compared, so "ATUNIV" followed by other text still passes
                // this step.
                if (words != null || words.Length != 0)
                {
                    string firstWord = words.FirstOrDefault();
                    if (!firstWord.Equals("ATUNIV")) return false;
                }
                dataFile.ReadLine(); // blank

                // next line begins with "   4."
                line = dataFile.ReadLine();
                if (String.IsNullOrEmpty(line)) return false;
                string line2 = line.ToUTF8(false);
                // The third line must begin with exactly three spaces and "4."; a line shorter
                // than five characters throws here and the outer catch returns false.
                if (!line2.Substring(0, 5).Equals("   4.")) return false;
                // following lines hold nine integers each
                for (int i = 5; i < 10; i++)
                {
                    line = dataFile.ReadLine();
                    if (String.IsNullOrEmpty(line)) return false;
                    line2 = line.ToUTF8(true);
                    string[] cols = line2.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (cols.Length < 9) return false;
                    int[] temp = new int[9];
                    try
                    {
                        temp[0] = Convert.ToInt32(cols[0], CultureInfo.InvariantCulture);
                        temp[1] = Convert.ToInt32(cols[1], CultureInfo.InvariantCulture);
                        temp[2] = Convert.ToInt32(cols[2], CultureInfo.InvariantCulture);
                        temp[3] = Convert.ToInt32(cols[3], CultureInfo.InvariantCulture);
                        temp[4] = Convert.ToInt32(cols[4], CultureInfo.InvariantCulture);
                        temp[5] = Convert.ToInt32(cols[5], CultureInfo.InvariantCulture);
                        temp[6] = Convert.ToInt32(cols[6], CultureInfo.InvariantCulture);
                        temp[7] = Convert.ToInt32(cols[7], CultureInfo.InvariantCulture);
                        temp[8] = Convert.ToInt32(cols[8], CultureInfo.InvariantCulture);
                    }
                    catch
                    {
                        return false;
                    }
                }
                // Then three lines of at least three numbers each must follow; a non-numeric entry
                // rejects the stream.
                for (int i = 10; i < 13; i++)
                {
                    line = dataFile.ReadLine();
                    if (String.IsNullOrEmpty(line)) return false;
                    line2 = line.ToUTF8(true);
                    string[] cols = line2.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (cols.Length < 3) return false;

                    float[] temp = new float[3];
                    try
                    {
                        temp[0] = Convert.ToSingle(cols[0], CultureInfo.InvariantCulture);
                        temp[1] = Convert.ToSingle(cols[1], CultureInfo.InvariantCulture);
                        temp[2] = Convert.ToSingle(cols[2], CultureInfo.InvariantCulture);
                    }
                    catch
                    {
                        return false;
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                Logger.Instance.Warn(String.Format("Error verifying Atoms file: {0}", e.Message));
            }
            return false;
        }

        //
        // main loop
        //
        private bool LoadData()
        {
            // A zero-length stream fails without setting Error, unlike the encoding check below.
            if (DataFile.BaseStream.Length == 0) return false;
            // only ASCII supported
            if (DataFile.CurrentEncoding != System.Text.Encoding.UTF8)
            {
                Error      = "Unable to read file!";
                ErrorDetail = string.Format("This file does not appear to contain any readable data. (ZalsaTor expects plain-text ASCII.)");
                return false;
            }

            // Reading restarts at the beginning so the ATUNIV line is consumed here; both readers
            // expect to start on the line after it.
            FileImporter.SetPosition(0L, DataFile);
            string theLine = string.Empty;
            theLine = DataFile.ReadLine();
            if (theLine == null)
            {
                Error      = "No data in file";
                ErrorDetail = "This file does not appear to contain any readable lines of data.";
                return false;
            }

            bool result = false;
            // Any first line that does not start with ATUNIV fails without an error message.
            if (!theLine.StartsWith("ATUNIV"))
            {
                result = false;
            }
            else
            {
                // "ATUNIV2" also begins with "ATUNIV", so the more specific prefix must be tested
                // first.
                if (theLine.StartsWith("ATUNIV2"))
                {
                    result = ReadAtomsFile();
                }
                else
                {
                    result = ReadAtoms4File();
                }
            }
            return result;
        }

        //
        // Atoms Version 5 file
        //
        private bool ReadAtomsFile()
        {
            // Card files always produce a crystal; Structure and Crystal refer to the same object
            // for the rest of this method.
            Crystal = NewCrystal();
            Sites = new List<CMAtomDescriptor>();
            Structure = Crystal;

            while (!DataFile.EndOfStream)
            {
                // read next line
                string theLine = DataFile.ReadLine().ToUTF8(true);
                // The split uses single spaces, so the first word is everything before the first
                // space; a line that starts with a space gives an empty card and is skipped.
                string[] words = theLine.Split(' ');
                if (words == null || words.Length == 0)
                {
                    continue;
                }
                string theCard = words.First();
                // A line that is only a card name, or an empty line, carries no data and is
                // skipped.
                if (String.IsNullOrEmpty(theCard) || theCard.Length == theLine.Length)
                {
                    continue;
                }
                // The data is everything after the card name and its separating space, trimmed;
                // for "GNFP1 5.0 5.0 5.0 90 90 90" it is "5.0 5.0 5.0 90 90 90".
                string rest = theLine.Substring(theCard.Length + 1).Trim();
                string theData = rest.ToUTF8(true);

                // Cards not listed below leave ok true and are ignored; any handler that returns
                // false stops the whole import.
                bool ok = true;
                if (theCard.Equals("ATBAS1"))
                {
                    ok = ReadAtomsSite(theData);
                }
                else if (theCard.Equals("ATBAS2"))
                {
                    ok = ReadAtomsSiteColor(theData);
                }
                else if (theCard.Equals("ATTFS"))
                {
                    ok = ReadAtomsEllipsoid(theData);
                }
                else if (theCard.Equals("BOBAS1"))
                {
                    ok = ReadAtomsBondSpec(theData);
                }
                else if (theCard.Equals("BOBAS2"))
                {
                    ok = ReadAtomsBondColor(theData);
                }
                else if (theCard.Equals("CRGB2"))
                {
                    ok = ReadAtomsBackColor(theData);
                }
                else if (theCard.Equals("GNFP1"))
                {
                    ok = ReadAtomsCell(theData);
                }
                else if (theCard.Equals("GNNM1"))
                {
                    ok = ReadAtomsNumbers(theData);
                }
                else if (theCard.Equals("POBAS1"))
                {
                    ok = ReadAtomsPolySpec(theData);
                }
                else if (theCard.Equals("POBAS2"))
                {
                    ok = ReadAtomsPolyColor(theData);
                }
                else if (theCard.Equals("SYMI"))
                {
                    ok = ReadAtomsLatticeType(theData);
                }
                else if (theCard.Equals("SYMXYZ"))
                {
                    ok = ReadAtomsSymm(theData);
                }
                else if (theCard.Equals("TITL"))
                {
                    ok = ReadAtomsTitle(theData);
                }
                if (!ok) return false;
            }

            if (Crystal != null)
            {
                // Sites are handed over only once the whole file is read, so ATBAS2 and ATTFS
                // cards could keep editing them until this point.
                Crystal.SetSites(Sites.Cast<CMSite>().ToList());
                // The centre of symmetry is added only if the SYMI card asked for it and the
                // SYMXYZ operators do not already contain one.
                if (HasCentreOfSymmetry && !Crystal.HasCentreOfSymmetry())
                {
                    Crystal.AddCentreOfSymmetry();
                }

                // Lattice-centring operators are appended after the explicit ones so space-group
                // detection sees the full set.
                Crystal.AppendLatticeCentringGeps();
                Crystal.DetectSpaceGroup();
            }
            return true;
        }

        /// <summary>
        /// Handles ATBAS1: element label, Atoms type number, fractional x y z, radius and an
        /// isotropic thermal value, in that order, seven fields at minimum. It fills the next
        /// AtomsSpheres slot and appends a site.
        /// </summary>
        private bool ReadAtomsSite(string cData)
        {
            int type;
            float x, y, z;
            float radius, oldu;
            string elt;
            // The new site's index is the current count, so AtomsSpheres[p] lines up with the site
            // added at the end of this method.
            int p = Sites.Count;

            string[] words = cData.Split(new char[] {' '}, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length < 7) return false;

            elt = words[0];
            try
            {
                type = Convert.ToInt32(words[1], CultureInfo.InvariantCulture);
                x = Convert.ToSingle(words[2], CultureInfo.InvariantCulture);
                y = Convert.ToSingle(words[3], CultureInfo.InvariantCulture);
                z = Convert.ToSingle(words[4], CultureInfo.InvariantCulture);
                radius = Convert.ToSingle(words[5], CultureInfo.InvariantCulture);
                oldu = Convert.ToSingle(words[6], CultureInfo.InvariantCulture);
            }
            catch
            {
                return false;
            }
            
            // Builds the element symbol from the label: the first character is uppercased and a
            // second letter is lowercased. For example "CL1" gives "Cl", "fe" gives "Fe" and "O2"
            // gives "O".
            string elt2 = string.Empty;
            elt2 += Char.ToUpper(elt[0]);
            if (elt.Length > 1)
            {
                if (elt[1] >= 'a' && elt[1] <= 'z')
                {
                    elt2 += Char.ToLower(elt[1]);
                }
                else if (elt[1] >= 'A' && elt[1] <= 'Z')
                {
                    elt2 += Char.ToLower(elt[1]);
                }
                else
                {
                }
            }

            // AtomsSpheres exists only after a GNNM1 card, so ATBAS1 before GNNM1, or more sites
            // than GNNM1 declared, fails the import.
            if (AtomsSpheres == null || p < 0 || p >= AtomsSpheres.Length) return false;

            AtomsSpheres[p].AtomType = type;
            AtomsSpheres[p].Symbol = elt2;

            CMSiteOccupant rrr = new CMSiteOccupant(elt2, 1.0);
            CMSite theSite = new CMSite(x, y, z, elt.FromUTF8(), new List<CMSiteOccupant> { rrr }, 1);
            // Zero or negative radii keep the site's default radius.
            if (radius > 0) theSite.Radius = radius;

            // A positive isotropic value gives the site a spherical ellipsoid and marks the
            // crystal as having ellipsoids.
            if (oldu > 0)
            {
                Crystal.HasEllipsoids = true;
                theSite.ThermalEllipsoid = CMThermalEllipsoid.CreateUIso(oldu);
            }

            Sites.Add(theSite);
            return true;
        }

        /// <summary>
        /// Handles ATBAS2. Of the thirteen integers and one float, only the last three integers are
        /// used; they become the RGB colour of the most recently read site.
        /// </summary>
        private bool ReadAtomsSiteColor(string cData)
        {
            float bm;
            int[] atomsType = new int[3];
            int p, type, delta;
            int[] ccl = new int[3];
            int[] dex = new int[3];
            int ke;

            string[] words = cData.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length < 13) return false;

            try
            {
                p = Convert.ToInt32(words[0], CultureInfo.InvariantCulture);
                type = Convert.ToInt32(words[1], CultureInfo.InvariantCulture);
                delta = Convert.ToInt32(words[2], CultureInfo.InvariantCulture);

                atomsType[0] = Convert.ToInt32(words[3], CultureInfo.InvariantCulture);
                atomsType[1] = Convert.ToInt32(words[4], CultureInfo.InvariantCulture);
                atomsType[2] = Convert.ToInt32(words[5], CultureInfo.InvariantCulture);

                bm = Convert.ToSingle(words[6], CultureInfo.InvariantCulture);

                ccl[0] = Convert.ToInt32(words[7], CultureInfo.InvariantCulture);
                ccl[1] = Convert.ToInt32(words[8], CultureInfo.InvariantCulture);
                ccl[2] = Convert.ToInt32(words[9], CultureInfo.InvariantCulture);

                dex[0] = Convert.ToInt32(words[10], CultureInfo.InvariantCulture);
                dex[1] = Convert.ToInt32(words[11], CultureInfo.InvariantCulture);
                dex[2] = Convert.ToInt32(words[12], CultureInfo.InvariantCulture);
            }
            catch
            {
                return false;
            }
            for (ke = 0; ke < 3; ke++)
            {
                // Negative channel values are shifted up by 65535 before scaling, and each channel
                // is then divided by 65535, so 65535 gives 1.0 and 32768 gives about 0.5.
                if (dex[ke] < 0) dex[ke] += 65535;
            }

            // Last() throws on an empty list, so an ATBAS2 card before any ATBAS1 makes Import log
            // the exception and return false.
            CMSite final = Sites.Last() as CMSite;
            if (final == null) return false;

            final.Color = new CMColor(dex[0] / 65535.0, dex[1] / 65535.0, dex[2] / 65535.0, 1.0);
            return true;
        }

        /// <summary>
        /// Handles ATTFS: a type number and six thermal values for the most recently read site.
        /// All-zero values leave the site unchanged.
        /// </summary>
        private bool ReadAtomsEllipsoid(string cData)
        {
            float thermal1, thermal2, thermal3, thermal4, thermal5, thermal6;
            int type;

            string[] words = cData.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length < 7) return false;

            try
            {
                type = Convert.ToInt32(words[0], CultureInfo.InvariantCulture);
                thermal1 = Convert.ToSingle(words[1], CultureInfo.InvariantCulture);
                thermal2 = Convert.ToSingle(words[2], CultureInfo.InvariantCulture);
                thermal3 = Convert.ToSingle(words[3], CultureInfo.InvariantCulture);
                thermal4 = Convert.ToSingle(words[4], CultureInfo.InvariantCulture);
                thermal5 = Convert.ToSingle(words[5], CultureInfo.InvariantCulture);
                thermal6 = Convert.ToSingle(words[6], CultureInfo.InvariantCulture);
            }
            catch
            {
                return false;
            }

            if (Math.Abs(thermal1) + Math.Abs(thermal2) + Math.Abs(thermal3) +
                Math.Abs(thermal4) + Math.Abs(thermal5) + Math.Abs(thermal6) > 0)
            {
                CMSite final = Sites.Last() as CMSite;
                if (final == null) return false;

                // With either the second or third value at zero the card is taken as isotropic:
                // the first value is divided by the critical value for the crystal's ellipsoid
                // probability and squared. For example, 3.0 with a critical value of 1.5 gives
                // Uiso 4.0; a non-positive first value adds nothing.
                if (thermal2 == 0 || thermal3 == 0)
                {
                    if (thermal1 > 0)
                    {
                        double crit = CMThermalEllipsoid.CriticalValueForProbability(Crystal.EllipsoidProbability);
                        double uIso = (thermal1 / crit) * (thermal1 / crit);  // spherical, isotropic: a b c parameters are all the same

                        final.ThermalEllipsoid = CMThermalEllipsoid.CreateUIso(uIso);
                        Crystal.HasEllipsoids = true;
                    }
                }
                else
                {
                    // Otherwise the six values fill a symmetric matrix in the order 11, 22, 33,
                    // 12, 13, 23. The anisotropic ellipsoid is built with the crystal's current
                    // reciprocal axes, which ReadAtomsCell sets when a GNFP1 card has been read.
                    CMMatrix B = new CMMatrix(thermal1, thermal4, thermal5, thermal4, thermal2, thermal6, thermal5, thermal6, thermal3);
                    final.ThermalEllipsoid = CMAnisotropicThermalEllipsoid.Create(B, Crystal.AStar, Crystal.BStar, Crystal.CStar);
                    Crystal.HasEllipsoids = true;
                }
            }
            return true;
        }

        /// <summary>
        /// Handles BOBAS1: two Atoms type numbers and a distance range, maximum first and then
        /// minimum. The types are turned into element symbols and the result is merged into the
        /// structure's bond specifications.
        /// </summary>
        private bool ReadAtomsBondSpec(string cData)
        {
            float bmin, bmax;
            string fromSymbol = null, toSymbol = null;
            int i, fromIndex, toIndex;

            string[] words = cData.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length < 4) return false;

            try
            {
                fromIndex = Convert.ToInt32(words[0], CultureInfo.InvariantCulture);
                toIndex = Convert.ToInt32(words[1], CultureInfo.InvariantCulture);
                bmax  = Convert.ToSingle(words[2], CultureInfo.InvariantCulture);
                bmin  = Convert.ToSingle(words[3], CultureInfo.InvariantCulture);
            }
            catch
            {
                return false;
            }
            // Only sites already read are searched; the scan stops at the first index where both
            // symbols are known, and when both types are the same one matching site sets both.
            for (i = 0; i < Sites.Count; i++)
            {
                if (AtomsSpheres[i].AtomType == fromIndex)
                {
                    fromSymbol = AtomsSpheres[i].Symbol.FromUTF8();
                }
                if (AtomsSpheres[i].AtomType == toIndex)
                {
                    toSymbol = AtomsSpheres[i].Symbol.FromUTF8();
                }
                if (fromSymbol != null && toSymbol != null)
                {
                    break;
                }
            }
            // If either type matches no site, the card is accepted but adds no bond.
            if (fromSymbol != null && toSymbol != null)
            {
                AddAtomsBondSpec(fromSymbol, toSymbol, bmin, bmax);
            }
            return true;
        }

        /// <summary>
        /// Handles BOBAS2: three RGB triples, of which only the third is applied, as the first
        /// colour of the most recently added bond specification.
        /// </summary>
        private bool ReadAtomsBondColor(string cData)
        {
            int[] i1 = new int[3];
            int[] i2 = new int[3];
            int[] i3 = new int[3];
            int i;

            string[] words = cData.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length < 9) return false;

            try
            {
                i1[0] = Convert.ToInt32(words[0], CultureInfo.InvariantCulture);
                i1[1] = Convert.ToInt32(words[1], CultureInfo.InvariantCulture);
                i1[2] = Convert.ToInt32(words[2], CultureInfo.InvariantCulture);

                i2[0] = Convert.ToInt32(words[3], CultureInfo.InvariantCulture);
                i2[1] = Convert.ToInt32(words[4], CultureInfo.InvariantCulture);
                i2[2] = Convert.ToInt32(words[5], CultureInfo.InvariantCulture);

                i3[0] = Convert.ToInt32(words[6], CultureInfo.InvariantCulture);
                i3[1] = Convert.ToInt32(words[7], CultureInfo.InvariantCulture);
                i3[2] = Convert.ToInt32(words[8], CultureInfo.InvariantCulture);
            } 
            catch
            {
                return false;
            }

            for (i = 0; i < 3; i++)
            {
                // Negative values are shifted up by 65536 and then scaled by 65535, so -1 becomes
                // 65535 and gives full intensity.
                if (i2[i] < 0) i2[i] += 65536;
                if (i3[i] < 0) i3[i] += 65536;
            }

            if (Structure.BondSpecs != null)
            {
                // This is the last specification in the list, which is the one BOBAS1 just added
                // only when that card created a new entry rather than widening an existing one.
                CMBondSpecification lastOne = Structure.BondSpecs.LastOrDefault();
                if (lastOne != null)
                {
                    lastOne.Color1 = new CMColor(i3[0] / 65535.0, i3[1] / 65535.0, i3[2] / 65535.0, 1.0);
                    lastOne.Style = CMBondStyle.kBondStyleRenderedCylinder;
                }
            }
            return true;
        }

        /// <summary>
        /// Handles CRGB2: two RGB triples, of which the second becomes the plot background colour,
        /// with negative values shifted up by 65536 and every channel scaled by 65535.
        /// </summary>
        private bool ReadAtomsBackColor(string cData)
        {
            int[] i1 = new int[3];
            int[] i2 = new int[3];
            int i;

            string[] words = cData.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length < 6) return false;

            try
            {
                i1[0] = Convert.ToInt32(words[0], CultureInfo.InvariantCulture);
                i1[1] = Convert.ToInt32(words[1], CultureInfo.InvariantCulture);
                i1[2] = Convert.ToInt32(words[2], CultureInfo.InvariantCulture);

                i2[0] = Convert.ToInt32(words[3], CultureInfo.InvariantCulture);
                i2[1] = Convert.ToInt32(words[4], CultureInfo.InvariantCulture);
                i2[2] = Convert.ToInt32(words[5], CultureInfo.InvariantCulture);
            }
            catch
            {
                return false;
            }

            for (i = 0; i < 3; i++)
            {
                if (i2[i] < 0) i2[i] += 65536;
            }

            Structure.PlotSpecs.BackColor = new CMColor(i2[0] / 65535.0, i2[1] / 65535.0, i2[2] / 65535.0, 1.0);
            return true;
        }

        /// <summary>
        /// Handles GNFP1: cell lengths a, b, c, then angles alpha, beta, gamma, followed by the
        /// reciprocal cell that the anisotropic ellipsoids need.
        /// </summary>
        private bool ReadAtomsCell(string cData)
        {
            string[] words = cData.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length < 6) return false;

            try
            {
                Crystal.A     = Convert.ToDouble(words[0], CultureInfo.InvariantCulture);
                Crystal.B     = Convert.ToDouble(words[1], CultureInfo.InvariantCulture);
                Crystal.C     = Convert.ToDouble(words[2], CultureInfo.InvariantCulture);
                Crystal.Alpha = Convert.ToDouble(words[3], CultureInfo.InvariantCulture);
                Crystal.Beta  = Convert.ToDouble(words[4], CultureInfo.InvariantCulture);
                Crystal.Gamma = Convert.ToDouble(words[5], CultureInfo.InvariantCulture);
            }
            catch
            {
                return false;
            }
            Crystal.CalculateReciprocalCell();
            return true;
        }

        /// <summary>
        /// Handles GNNM1: the first of three integers is the site count, which allocates a fresh
        /// AtomsSpheres table; the other two are parsed and discarded.
        /// </summary>
        private bool ReadAtomsNumbers(string cData)
        {
            string[] words = cData.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length < 3) return false;

            int foo, yy;
            try
            {
                NumAtomsOrSites = Convert.ToInt32(words[0], CultureInfo.InvariantCulture);
                yy = Convert.ToInt32(words[1], CultureInfo.InvariantCulture);
                foo = Convert.ToInt32(words[2], CultureInfo.InvariantCulture);
            }
            catch
            {
                return false;
            }

            // every site needs at least one line of its own in the file
            if (NumAtomsOrSites < 0 || NumAtomsOrSites > DataFile.BaseStream.Length) return false;

            // Allocating here replaces any earlier table, so ATBAS1 cards must come after this
            // card for their types and symbols to be kept.
            AtomsSpheres = CreateAtomsSpheres();
            return true;
        }

        /// <summary>
        /// Handles POBAS1: a style number, a centroid atom type, seven neighbour types and a
        /// distance range, maximum first. Centroid sites may become solid polyhedra, neighbour
        /// sites are marked blank, and each centroid–neighbour pair gets a bond specification so
        /// the polyhedra can be built.
        /// </summary>
        private bool ReadAtomsPolySpec(string cData)
        {
            float bmin, bmax;
            int polySpecType = 0, centroidType = 0, kjl = 0, n;
            int[] type;
            int i;
            string centroidSymbol = null;
            string neighborSymbol = null;

            type = new int[7];

            string[] words = cData.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length < 11) return false;

            try
            {
                polySpecType = Convert.ToInt32(words[0], CultureInfo.InvariantCulture);
                centroidType = Convert.ToInt32(words[1], CultureInfo.InvariantCulture);
                type[0] = Convert.ToInt32(words[2], CultureInfo.InvariantCulture); // neighbour types

                type[1] = Convert.ToInt32(words[3], CultureInfo.InvariantCulture);
                type[2] = Convert.ToInt32(words[4], CultureInfo.InvariantCulture);
                type[3] = Convert.ToInt32(words[5], CultureInfo.InvariantCulture);
                type[4] = Convert.ToInt32(words[6], CultureInfo.InvariantCulture);
                type[5] = Convert.ToInt32(words[7], CultureInfo.InvariantCulture);
                type[6] = Convert.ToInt32(words[8], CultureInfo.InvariantCulture);

                bmax = Convert.ToSingle(words[9], CultureInfo.InvariantCulture);
                bmin = Convert.ToSingle(words[10], CultureInfo.InvariantCulture);
            }
            catch
            {
                return false;
            }

            PolyCentroidAtomType = centroidType;
            // Scans the declared site count; the centroid symbol comes from the first matching
            // site, and only style numbers of 3 or above make the centroid sites solid.
            for (n = 0; n < NumAtomsOrSites; n++)
            {
                if (AtomsSpheres[n].AtomType == centroidType)
                {
                    if (centroidSymbol == null)
                    {
                        centroidSymbol = AtomsSpheres[n].Symbol.FromUTF8();
                    }
                    if (polySpecType >= 3)
                    {
                        CMSite site = Sites[n] as CMSite;
                        if (site != null)
                        {
                            site.PolyStyle = CMPolyStyle.kPolyStyleSolid;
                        }
                    }
                }
            }

            // iterate over each neighbour type
            kjl = 0;
            // Neighbour types are read until the first type that is zero or negative, at most
            // seven; for example, types 8 and 9 followed by 0 give two passes.
            while (kjl < type.Length && type[kjl] > 0)
            {
                neighborSymbol = null;
                for (i = 0; i < NumAtomsOrSites; i++)
                {
                    if (AtomsSpheres[i].AtomType == type[kjl])
                    {
                        if (neighborSymbol == null)
                        {
                            neighborSymbol = AtomsSpheres[i].Symbol.FromUTF8();
                        }
                        CMSite site = Sites[i] as CMSite;
                        if (site != null)
                        {
                            site.PolyStyle = CMPolyStyle.kPolyStyleBlank;
                        }
                    }
                }
                // A bond is added only when both the centroid type and this neighbour type matched
                // at least one site.
                if (centroidSymbol != null && neighborSymbol != null)
                {
                    AddAtomsBondSpec(centroidSymbol, neighborSymbol, bmin, bmax);
                }
                kjl++;
            }

            // Set even when no bond was added, so any POBAS1 card switches the model to
            // polyhedral.
            HasPolyhedra = true;

            return true;
        }

        /// <summary>
        /// Handles POBAS2: of five integers, a scale value and two RGB triples, only the last
        /// triple is used; it colours every site whose type equals the centroid type from the last
        /// POBAS1 card.
        /// </summary>
        private bool ReadAtomsPolyColor(string cData)
        {
            float sf;
            int[] x1 = new int[5];
            int[] x2 = new int[3];
            int[] x3 = new int[3];
            int hij;
            int i;

            string[] words = cData.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length < 12) return false;

            try
            {
                x1[0] = Convert.ToInt32(words[0], CultureInfo.InvariantCulture);
                x1[1] = Convert.ToInt32(words[1], CultureInfo.InvariantCulture);
                x1[2] = Convert.ToInt32(words[2], CultureInfo.InvariantCulture);
                x1[3] = Convert.ToInt32(words[3], CultureInfo.InvariantCulture);
                x1[4] = Convert.ToInt32(words[4], CultureInfo.InvariantCulture);
                sf = Convert.ToSingle(words[5], CultureInfo.InvariantCulture);

                x2[0] = Convert.ToInt32(words[6], CultureInfo.InvariantCulture);
                x2[1] = Convert.ToInt32(words[7], CultureInfo.InvariantCulture);
                x2[2] = Convert.ToInt32(words[8], CultureInfo.InvariantCulture);
                x3[0] = Convert.ToInt32(words[9], CultureInfo.InvariantCulture);
                x3[1] = Convert.ToInt32(words[10], CultureInfo.InvariantCulture);
                x3[2] = Convert.ToInt32(words[11], CultureInfo.InvariantCulture);

            }
            catch
            {
                return false;
            }

            for (hij = 0; hij < 3; hij++)
            {
                // Negative channels are shifted up by 65535 before the usual division by 65535.
                if (x2[hij] < 0) x2[hij] += 65535;
                if (x3[hij] < 0) x3[hij] += 65535;
            }

            for (i = 0; i < NumAtomsOrSites; i++)
            {
                if (AtomsSpheres[i].AtomType == PolyCentroidAtomType)
                {
                    CMSite site = Sites[i] as CMSite;
                    if (site != null)
                    {
                        site.Color = new CMColor(x3[0] / 65535.0, x3[1] / 65535.0, x3[2] / 65535.0, 1.0);
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Handles SYMI: at least eight fields; the fourth is an integer flag and the eighth a
        /// single-character lattice symbol.
        /// </summary>
        private bool ReadAtomsLatticeType(string cData)
        {
            int fhg = 0;
            char mc;

            string[] words = cData.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length < 8) return false;

            try
            {
                fhg = Convert.ToInt32(words[3], CultureInfo.InvariantCulture);
                // Convert.ToChar needs a string of exactly one character, so a longer eighth field
                // throws and the card fails.
                mc = Convert.ToChar(words[7], CultureInfo.InvariantCulture);
            }
            catch
            {
                return false;
            }

            // A zero flag requests a centre of symmetry; ReadAtomsFile adds one at the end if the
            // operators lack it.
            if (fhg == 0)
                HasCentreOfSymmetry = true;
            else
                HasCentreOfSymmetry = false;

            Crystal.LatticeType = mc;
            return true;
        }

        /// <summary>
        /// Handles SYMXYZ: the card text is rewritten into an operator string by UpdateSymmCard,
        /// parsed, and appended to the crystal's operator list.
        /// </summary>
        private bool ReadAtomsSymm(string cData)
        {
            string format;

            CMSpaceGroups.UpdateSymmCard(cData, out format);
            var symm = new CMSymmetryOperator(format.FromUTF8());
            if (symm != null && Crystal != null)
            {
                // The operator list is copied, extended and assigned back rather than modified in
                // place.
                var geps = Crystal.Geps.ToList();
                geps.Add(symm);
                Crystal.Geps = geps;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Handles TITL: the title becomes the structure notes, with a suffix recording the source
        /// format.
        /// </summary>
        private bool ReadAtomsTitle(string cData)
        {
            Structure.Notes = String.Format(CultureInfo.InvariantCulture, "{0}. Imported from Atoms 5 file.", cData);
            return true;
        }

        //
        // Atoms Version 4 file
        //
        private bool ReadAtoms4File()
        {
            string curLine, theLine;
            int totalNumberLines;
            int[] x1 = new int[3];
            int[] x2 = new int[3];

            // lines 1-4
            string theLine1 = DataFile.ReadLine().ToUTF8(true);
            if (String.IsNullOrEmpty(theLine1)) return false;

            string theLine2 = DataFile.ReadLine().ToUTF8(true);
            float fileVersion;
            // The version line must parse as a number; it is only used, truncated to an integer,
            // in the notes text.
            if (!float.TryParse(theLine2, out fileVersion)) return false;

            string theLine3 = theLine2 = DataFile.ReadLine().ToUTF8(true);
            if (String.IsNullOrEmpty(theLine3)) return false;

            string[] words3 = theLine3.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words3.Length < 2) return false;

            try
            {
                // The first header number is the atom count and the second is how many bond
                // records follow the atoms.
                NumAtomsOrSites = Convert.ToInt32(words3[0], CultureInfo.InvariantCulture);
                totalNumberLines = Convert.ToInt32(words3[1], CultureInfo.InvariantCulture);
            }
            catch
            {
                return false;
            }

            // every atom needs at least one line of its own in the file
            if (NumAtomsOrSites < 0 || NumAtomsOrSites > DataFile.BaseStream.Length) return false;

            // seek ahead - jump to line 20 (after comment lines)
            for (int i = 0; i < 16; i++)
            {
                theLine = DataFile.ReadLine().ToUTF8(true);
                if (String.IsNullOrEmpty(theLine)) return false;
            }

            // Styling Parameters - line 21 - 25, but read only line 21
            theLine = DataFile.ReadLine();
            if (String.IsNullOrEmpty(theLine)) return false;

            string a = theLine.ToUTF8(true);
            words3 = a.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words3.Length < 6) return false;

            try
            {
                x1[0] = Convert.ToInt32(words3[0], CultureInfo.InvariantCulture);
                x1[1] = Convert.ToInt32(words3[1], CultureInfo.InvariantCulture);
                x1[2] = Convert.ToInt32(words3[2], CultureInfo.InvariantCulture);

                x2[0] = Convert.ToInt32(words3[3], CultureInfo.InvariantCulture);
                x2[1] = Convert.ToInt32(words3[4], CultureInfo.InvariantCulture);
                x2[2] = Convert.ToInt32(words3[5], CultureInfo.InvariantCulture);
            }
            catch
            {
                return false;
            }

            // One line between the style line and the cell line is skipped without any check.
            DataFile.ReadLine();

            // Cell Parameters - line 26
            theLine = DataFile.ReadLine();
            if (String.IsNullOrEmpty(theLine)) return false;
            a = theLine.ToUTF8(true);
            words3 = a.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words3.Length < 6) return false;

            // Reading x, y, z, a, b, c
            float xcel, ycel, zcel, aalf, balf, calf;

            try
            {
                xcel = Convert.ToSingle(words3[0], CultureInfo.InvariantCulture);
                ycel = Convert.ToSingle(words3[1], CultureInfo.InvariantCulture);
                zcel = Convert.ToSingle(words3[2], CultureInfo.InvariantCulture);
                aalf = Convert.ToSingle(words3[3], CultureInfo.InvariantCulture);
                balf = Convert.ToSingle(words3[4], CultureInfo.InvariantCulture);
                calf = Convert.ToSingle(words3[5], CultureInfo.InvariantCulture);
            }
            catch
            {
                return false;
            }

            // Line 27 - has the lattice type and centre of symmetry flag
            theLine = DataFile.ReadLine();
            // The lattice line must reach column 13, because the lattice letter sits at index 12.
            if (String.IsNullOrEmpty(theLine) || theLine.Length < 13) return false;
            a = theLine.ToUTF8(false);

            // lattice
            char symChar;
            switch (a[12])
            {
                case 'A':
                case 'B':
                case 'C':
                case 'F':
                case 'I':
                case 'P':
                    symChar = a[12];
                    break;
                default:
                    symChar = 'P';
                    break;
            }

            // '1' if centre of symmetry
            bool dal = (a[0] == '1');

            // One line after the lattice line is skipped before the symmetry operators.
            DataFile.ReadLine();

            List<CMSymmetryOperator> geps = new List<CMSymmetryOperator>();

            int kok = 0;
            // Symmetry lines continue until one starting with two spaces; reaching an empty line
            // or the end of the file first fails the import.
            while (true)
            {
                curLine = DataFile.ReadLine();
                if (String.IsNullOrEmpty(curLine))
                {
                    return false;
                }
                string xyz = curLine.ToUTF8(false);
                if (xyz[0] == ' ' && xyz[1] == ' ')
                {
                    break;
                }

                string temp = String.Empty; 
                // Each line is split at semicolons and each finished piece becomes one operator;
                // text after the last semicolon on a line is dropped when temp is reset for the
                // next line. For example "x,y,z;-x,-y,-z;" gives two operators.
                kok = 0;
                for (int i = 0; i < curLine.Length; i++)
                {
                    char c = xyz[i];
                    switch (c)
                    {
                        case ';':
                            {
                                kok = 0;
                                string symmCard;
                                CMSpaceGroups.UpdateSymmCard(temp, out symmCard);
                                string symmCard2 = symmCard.FromUTF8();
                                var symOp = new CMSymmetryOperator(symmCard2);
                                geps.Add(symOp);
                                temp = String.Empty;
                                break;
                            }
                        default:
                        {
                            temp += xyz[i];
                            break;
                        }
                    }
                }
            }

            // A file with no operators still gets one default operator, so the crystal always has
            // a non-empty list.
            if (geps.Count < 1)
            {
                CMSymmetryOperator symOp = new CMSymmetryOperator(); // empty one
                geps.Add(symOp);
            }

            bool isMol = false;
            // The file is treated as a molecule only with at most one operator and a cell of
            // exactly 1, 1, 1 with all angles 90; for example a 5.43 Å cubic cell with one
            // operator stays a crystal.
            if (geps.Count > 1)
            {
                isMol = false;
            }
            else
            {
                isMol = (xcel == 1.0f && ycel == 1.0f && zcel == 1.0f && aalf == 90.0f && balf == 90.0f && calf == 90.0f);
            }

            if (isMol)
            {
                Molecule = NewMolecule();
                Structure = Molecule;
            }
            else
            {
                Crystal = NewCrystal();
                Structure = Crystal;
            }

            // Crystal setup happens here, before the atoms are read, so the atoms are later added
            // to a crystal that already has its cell, lattice type and operators.
            if (!isMol)
            {
                Crystal.A = xcel;
                Crystal.B = ycel;
                Crystal.C = zcel;
                Crystal.Alpha = aalf;
                Crystal.Beta = balf;
                Crystal.Gamma = calf;
                Crystal.LatticeType = symChar;
                Crystal.Geps = geps;

                // A '1' in the first column of the lattice line requests a centre of symmetry; it
                // is added only if the operators lack one.
                if (dal)
                {
                    if ( !Crystal.HasCentreOfSymmetry())
                    {
                        Crystal.AddCentreOfSymmetry();
                    }
                }
                Crystal.AppendLatticeCentringGeps();
                Crystal.DetectSpaceGroup();
            }

            // atom records
            bool found = false;
            long old = 0;
            // Skips lines until one begins with an ASCII letter, which marks the first atom label;
            // the position before each read is kept so the reader can be moved back onto that
            // line.
            while (!found)
            {
                old = FileImporter.GetActualPosition(DataFile);
                theLine = DataFile.ReadLine();
                if (String.IsNullOrEmpty(theLine))
                {
                    return false;
                }

                string ztu = theLine.ToUTF8(true);
                if ( (ztu[0] >= 'A' && ztu[0] <= 'Z') || (ztu[0] >= 'a' && ztu[0] <= 'z'))
                {
                    found = true;
                }
            }
            if ( !found) return false;

            // Steps back so the atom loop reads the label line found above as its first line.
            FileImporter.SetPosition(old, DataFile);

            string ohm = string.Empty;
            List<CMAtomDescriptor> atomList = new List<CMAtomDescriptor>();
            // One slot per declared atom, filled with each atom's element symbol by its 1-based
            // index; bond records later look up symbols here, and slots never filled stay empty
            // strings.
            List<String> labels = new List<string>();
            for (int i = 0; i < NumAtomsOrSites; i++)
            {
                labels.Add(string.Empty);
            }

            // Each atom takes three lines: label and a number, then an index with x, y, z and a
            // radius, then a colour line.
            for (int o = 0; o < NumAtomsOrSites; o++)
            {
                // Label
                theLine = DataFile.ReadLine();
                if (String.IsNullOrEmpty(theLine)) return false;
                theLine = theLine.ToUTF8(true);
                words3 = theLine.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (words3.Length < 2) return false;

                int en;
                string tf;
                try
                {
                    tf = words3[0];
                    en = Convert.ToInt32(words3[1], CultureInfo.InvariantCulture);
                }
                catch
                {
                    return false;
                }

                // Same symbol rule as ReadAtomsSite: first character uppercased and a second
                // letter lowercased, so "SI2" gives "Si".
                ohm = string.Empty;
                ohm += Char.ToUpper(tf[0]);
                if (tf.Length > 1)
                {
                    if (tf[1] >= 'a' && tf[1] <= 'z')
                    {
                        ohm += Char.ToLower(tf[1]);
                    }
                    else if (tf[1] >= 'A' && tf[1] <= 'Z')
                    {
                        ohm += Char.ToLower(tf[1]);
                    }
                    else
                    {
                    }
                }

                string elt = ohm.FromUTF8();
                var occupant = new CMSiteOccupant(elt, 1.0);

                string label = tf.FromUTF8();

                // X, Y, Z, Orientation, Radius
                theLine = DataFile.ReadLine();
                if (String.IsNullOrEmpty(theLine))
                    return false;

                theLine = theLine.ToUTF8(true);
                words3 = theLine.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (words3.Length < 5)
                    return false;

                int xjo;
                float cam, con, amn, bar;

                try
                {
                    xjo = Convert.ToInt32(words3[0], CultureInfo.InvariantCulture);
                    cam = Convert.ToSingle(words3[1], CultureInfo.InvariantCulture);
                    con = Convert.ToSingle(words3[2], CultureInfo.InvariantCulture);
                    amn = Convert.ToSingle(words3[3], CultureInfo.InvariantCulture);
                    bar = Convert.ToSingle(words3[4], CultureInfo.InvariantCulture);
                }
                catch
                {
                    return false;
                }

                // The first value on the coordinate line is the atom's 1-based slot in labels;
                // values of 0 or above the atom count reject the file. For example, index 3 stores
                // the symbol in labels[2].
                if (xjo < 1 || xjo > labels.Count) return false;
                labels[xjo - 1] = elt;
                CMAtomDescriptor atom = null;
                CMSite site = null;
                CMAtom anAtom = null;

                // Crystal is null only in the molecule case, so this picks between a site with
                // fractional coordinates and a molecule atom.
                if (Crystal != null)
                {
                    site = new CMSite(cam, con, amn, label, new List<CMSiteOccupant>{ occupant }, 1);
                    if ( bar > 0) site.Radius = bar;
                    atom = site;
                }
                else
                {
                    anAtom = CMAtom.CreateEmtpy();
                    // The three coordinates are stored unchanged as both fractional and orthogonal
                    // positions for molecule atoms.
                    anAtom.FracCoordinates = new CMVector(cam, con, amn);
                    anAtom.OrthoCoordinates = new CMVector(cam, con, amn);
                    anAtom.Label = label;
                    anAtom.Occupants = new List<CMSiteOccupant> { occupant };
                    atom = anAtom;
                }

                // Colours
                theLine = DataFile.ReadLine();
                if (String.IsNullOrEmpty(theLine)) return false;
                theLine = theLine.ToUTF8(true);
                words3 = theLine.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (words3.Length < 6) return false;

                try
                {
                    x1[0] = Convert.ToInt32(words3[0], CultureInfo.InvariantCulture);
                    x1[1] = Convert.ToInt32(words3[1], CultureInfo.InvariantCulture);
                    x1[2] = Convert.ToInt32(words3[2], CultureInfo.InvariantCulture);

                    x2[0] = Convert.ToInt32(words3[3], CultureInfo.InvariantCulture);
                    x2[1] = Convert.ToInt32(words3[4], CultureInfo.InvariantCulture);
                    x2[2] = Convert.ToInt32(words3[5], CultureInfo.InvariantCulture);
                }
                catch
                {
                    return false;
                }

                // Only the second triple on the colour line is used; negative values are shifted
                // up by 65536 and then scaled by 65535.
                for (int i=0; i<3; i++)
                {
                    if (x2[i] < 0) x2[i] += 65536;
                }
                atom.Color = new CMColor(x2[0] / 65535.0, x2[1] / 65535.0, x2[2] / 65535.0, 1.0);
                atomList.Add(atom);
            }

            // The casts rely on every record having been built by the branch that matches isMol.
            if (isMol)
                Molecule.SetAtoms(atomList.Cast<CMAtom>().ToList());
            else
                Crystal.SetSites(atomList.Cast<CMSite>().ToList());

            var wires = new List<CMBondSpecification>();
            // Reads the number of bond records given in the header; each has two 1-based atom
            // indexes, at positions two and three, and a distance range, maximum first.
            for (int k = 0; k < totalNumberLines; k++)
            {
                theLine = DataFile.ReadLine();
                if (String.IsNullOrEmpty(theLine)) return false;

                curLine = theLine.ToUTF8(true);

                curLine = theLine.ToUTF8(true);
                words3 = curLine.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (words3.Length < 5) return false;

                int mq, zn, so;
                float xmax, xmin;

                try
                {
                    mq = Convert.ToInt32(words3[0], CultureInfo.InvariantCulture);
                    zn = Convert.ToInt32(words3[1], CultureInfo.InvariantCulture);
                    so = Convert.ToInt32(words3[2], CultureInfo.InvariantCulture);
                    xmax = Convert.ToSingle(words3[3], CultureInfo.InvariantCulture);
                    xmin = Convert.ToSingle(words3[4], CultureInfo.InvariantCulture);
                }
                catch
                {
                    return false;
                }

                // Indexes are converted to 0-based; for example indexes 1 and 2 bond labels[0] to
                // labels[1].
                zn--;
                if (zn >= 0 && zn < labels.Count)
                {
                    string str = labels[zn];
                    so--;

                    // A colour line is read only when both indexes are in range; for a record with
                    // an out-of-range index no colour line is consumed and no bond is added.
                    if (so >= 0 && so < labels.Count)
                    {
                        string str2 = labels[so];

                        theLine = DataFile.ReadLine();
                        if (String.IsNullOrEmpty(theLine)) return false;
                        theLine = theLine.ToUTF8(true);
                        words3 = theLine.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        if (words3.Length < 6) return false;

                        int kdj;
                        try
                        {
                            x1[0] = Convert.ToInt32(words3[0], CultureInfo.InvariantCulture);
                            x1[1] = Convert.ToInt32(words3[1], CultureInfo.InvariantCulture);
                            x1[2] = Convert.ToInt32(words3[2], CultureInfo.InvariantCulture);

                            x2[0] = Convert.ToInt32(words3[3], CultureInfo.InvariantCulture);
                            x2[1] = Convert.ToInt32(words3[4], CultureInfo.InvariantCulture);
                            x2[2] = Convert.ToInt32(words3[5], CultureInfo.InvariantCulture);
                        }
                        catch
                        {
                            return false;
                        }

                        for (kdj = 0; kdj < 3; kdj++)
                        {
                            if (x1[kdj] < 0) x1[kdj] += 65536;
                            if (x2[kdj] < 0) x2[kdj] += 65536;
                        }

                        // The bond uses the element symbols of the two atoms rather than their
                        // labels, so it applies to every pair of those elements.
                        CMBondSpecification aWire = new CMBondSpecification(str, str2, xmin, xmax);

                        CMColor cc = new CMColor(x2[0] / 65535.0, x2[1] / 65535.0, x2[2] / 65535.0, 1.0);
                        aWire.Color1 = cc;

                        wires.Add(aWire);
                    }
                }
            }

            // The list built here replaces any bond specifications the structure already had.
            Structure.BondSpecs = wires;

            // The version is truncated for the note, so a version line of "4.2" gives ". Imported
            // from Atoms 4 file." after the title.
            string importMsg = string.Format(". Imported from Atoms {0} file.", (int)fileVersion);
            theLine1 += importMsg;

            Structure.Notes = theLine1;
            return true;
        }

        //
        // Helper Routines
        //
        private AtomsSphere[] CreateAtomsSpheres()
        {
            // Each entry starts with AtomType 0 until ATBAS1 fills it, so entries for sites not
            // yet read match only type 0.
            AtomsSphere[] spheres = new AtomsSphere[NumAtomsOrSites];
            for (int h = 0; h<NumAtomsOrSites; h++)
            {
                spheres[h] = new AtomsSphere
                {
                    AtomType = 0
                };
            }
            return spheres;
        }

        /// <summary>
        /// Merges a bond range into the structure's specifications: an existing specification
        /// covering the symbol pair is widened to include the new range, and otherwise a new one is
        /// appended. For example, an existing 1.8–2.2 merged with 1.6–2.0 becomes 1.6–2.2.
        /// </summary>
        private void AddAtomsBondSpec(string fromSymbol, string toSymbol, float bmin, float bmax)
        {
            if (Structure == null || fromSymbol == null || toSymbol == null) return;

            bool found = false;
            foreach (var wireSpec in Structure.BondSpecs)
            {
                if (wireSpec.HasElement(fromSymbol, toSymbol))
                {
                    // Only widening is possible; a narrower new range leaves the existing limits
                    // unchanged.
                    if (wireSpec.MinDistance > bmin) wireSpec.MinDistance = bmin;
                    if (wireSpec.MaxDistance < bmax) wireSpec.MaxDistance = bmax;
                    found = true;
                    break;
                }
            }

            if (!found)
            {
                var aWire = new CMBondSpecification(fromSymbol, toSymbol, bmin, bmax);

                // The list is copied, extended and reassigned, so the loop above is never
                // iterating a list that changes under it.
                var specs = Structure.BondSpecs.ToList();
                specs.Add(aWire);
                Structure.BondSpecs = specs;
            }
        }
    }
}
