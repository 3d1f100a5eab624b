/*
 * Reads a tag-structured text file of crystal or molecule data and builds one CMStructure from it,
 * which is added to Structures. Import passes ImportData through the base progress wrapper.
 * ImportData opens the stream, and LoadData splits the whole text into Lines and scans them,
 * handing each line that starts with a known tag to a Read method. Those readers share the
 * LineIndex cursor: a section reader consumes its own lines up to a terminator line, and the scan
 * resumes after them. Most readers only collect data into fields that FinalizeStructure combines
 * at the end, but some write straight to Crystal or the current structure, so the CRYSTAL or
 * MOLECULE tag must come before them. Any reader returning false, or any exception, makes the
 * import fail.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using System.Globalization;

using CMUtils;
using AlreDor.Model;
using AlreDor.Utils;

namespace AlreDor.Files
{
    public partial class CMVESTAFileImporter : FileImporter
    {
        /// <summary>
        /// Tags are matched with StartsWith against each raw line in LoadData, so a line only has
        /// to begin with the tag; this one opens the version line that ReadFileFormat checks.
        /// </summary>
        const string CMVESTAFileFormatTag               = "#VESTA_FORMAT_VERSION";

        /// <summary>
        /// Several of these tags open a block of data lines that the matching method reads up to a
        /// terminator line; the others take values from the tag line itself or from the one or two
        /// lines after it.
        /// </summary>
        const string CMVESTAAnisotropicDataTag          = "THERM";
        const string CMVESTAAnisotropicTypeTag          = "THERT";
        const string CMVESTATagTypesTag                 = "ATOMT";
        const string CMVESTAAxesTag                     = "COMPS";
        const string CMVESTABackgroundTag               = "BKGRC";
        const string CMVESTABondsTag                    = "SBOND";
        const string CMVESTABoundsTag                   = "BOUND";
        const string CMVESTACellParameterTag            = "CELLP";
        const string CMVESTACrystalTag                  = "CRYSTAL";
        const string CMVESTASpacegroupTag               = "GROUP";
        const string CMVESTAIsotropicDataTag            = "THERI";
        const string CMVESTAModelTag                    = "MODEL";
        const string CMVESTAMoleculeTag                 = "MOLECULE";
        const string CMVESTASitesTag                    = "SITET";
        const string CMVESTAStructureTag                = "STRUC";

        /// <summary>
        /// ATOMS and BONDS take their values from the tag line itself, SYMOP opens a block of
        /// operator lines, and TITLE and UCOLP read the single line after the tag.
        /// </summary>
        const string CMVESTAAtomStyleTag                = "ATOMS";
        const string CMVESTABondStyleTag                = "BONDS";
        const string CMVESTASymmetryTag                 = "SYMOP";
        const string CMVESTATitleTag                    = "TITLE";
        const string CMVESTAUnitCellTag                 = "UCOLP";

        /// <summary>
        /// Set by ImportData and read in full by LoadData; it is disposed when ImportData's using
        /// block ends.
        /// </summary>
        StreamReader DataFile = null;
        /// <summary>
        /// Cursor into Lines shared by LoadData and every section reader: each reader moves it past
        /// the lines it consumes, so the main scan carries on after the section.
        /// </summary>
        int LineIndex;
        /// <summary>
        /// Splitting keeps empty entries, so blank lines survive; most block readers skip them, and
        /// ReadStructure treats one in place of an uncertainty line as the end of its section.
        /// </summary>
        string[] Lines;
        int NumLines;

        /// <summary>
        /// Set by the CRYSTAL or MOLECULE tag. CurrentStructure prefers Crystal when both exist,
        /// while IsMolecule follows whichever tag came last and decides whether STRUC and SITET
        /// create CMAtom or CMSite entries.
        /// </summary>
        CMCrystal Crystal = null;
        CMMolecule Molecule = null;
        bool IsMolecule = false;

        /// <summary>
        /// Isotropic ellipsoids come from THERI and anisotropic ones from THERM, both in file
        /// order; FinalizeStructure pairs them with sites by position, and only when a list's count
        /// equals the site count.
        /// </summary>
        List<CMThermalEllipsoid> EllipsoidsUiso;
        List<CMThermalEllipsoid> EllipsoidsUij;
        /// <summary>
        /// Per-element color and radius from ATOMT, looked up by symbol when the structure is
        /// finished.
        /// </summary>
        List<CMElement> Elements;
        /// <summary>
        /// Bond rules from SBOND; every one of them gets BondStyle at the end.
        /// </summary>
        List<CMBondSpecification> BondSpecs;
        /// <summary>
        /// Atoms or sites shared by STRUC and SITET. Whichever section comes first creates the
        /// entries and the later one updates them by position, so both must list them in the same
        /// order and the later one must not have more rows.
        /// </summary>
        List<CMAtomDescriptor> AtomsOrSites;

        /// <summary>
        /// Defaults that stay in force when the related tag is missing or unreadable.
        /// </summary>
        CMBondStyle BondStyle = CMBondStyle.kBondStyleRenderedCylinder;
        bool ShowAxes = true;
        bool UseBiso = false;
        bool UseBij = true;
        /// <summary>
        /// Stays null unless BKGRC parses; while null, the plot background is left alone.
        /// </summary>
        CMColor BackColor = null;
        string Title = null;

        /// <summary>
        /// The structure being built. Crystal wins over Molecule, and the result is null when
        /// neither tag has been seen, which makes ReadModelType and FinalizeStructure fail.
        /// </summary>
        CMStructure CurrentStructure
        {
            get {
                if (Crystal != null) return Crystal;
                if (Molecule != null) return Molecule;
                return null;
            }
        }

        /// <summary>
        /// Starts with no structure and with empty collections. The lists are only ever added to in
        /// this class.
        /// </summary>
        public CMVESTAFileImporter(bool withProgress) : base(null, withProgress)
        {
            Crystal = null;
            Molecule = null;
            EllipsoidsUiso = new List<CMThermalEllipsoid>();
            EllipsoidsUij = new List<CMThermalEllipsoid>();
            AtomsOrSites = new List<CMAtomDescriptor>();
            Elements = new List<CMElement>();
            BondSpecs = new List<CMBondSpecification>();
        }


        //---- ImportData method:

        public override bool Import(Stream stream, string name)
        {
            // Runs ImportData through the base class's progress wrapper with the same stream and
            // name.
            return ImportWithProgress(ImportData, stream, name);
        }

        public bool ImportData(Stream stream, string name)
        {
            // Any exception from parsing, including an index running past the end of Lines or
            // AtomsOrSites, is logged as a warning and gives a false result.
            try {
                // The name becomes the Name of the crystal or molecule once its tag is read.
                FileName = name;
                // The stream and the reader are both disposed when loading ends, whether it
                // returns or throws.
                using (stream) {
                    using (DataFile = new StreamReader(stream)) {
                        return LoadData();
                    }
                }
            }
            catch (Exception e) {
                Logger.Instance.Warn(string.Format("Error importing VESTA file: {0}", e.ToString()));
            }
            return false;
        }


        public override MemoryStream IconImage()
        {
            return GetIcon("vesta");
        }


        //---- Internal methods:

        bool LoadData()
        {
            // An empty stream fails at once, without setting Error.
            if (DataFile.BaseStream.Length == 0) {
                return false;
            }

            SetProgressMessage("Preparing to read from an XYZ file...");
            // Loading only goes on when the reader reports UTF-8; otherwise Error and ErrorDetail
            // tell the caller why it failed.
            if (DataFile.CurrentEncoding != Encoding.UTF8) {
                Error = "Unable to read file!";
                ErrorDetail = string.Format("This file does not appear to contain any readable data. (ZalsaTor expects plain-text ASCII.)");
                return false;
            }

            SetProgressMessage("Loading data...");
            string line;
            // The whole text is read first, so that section readers can step through Lines by
            // index instead of reading from the stream.
            string alllines = DataFile.ReadToEnd();
            var enterAndReturn = NewLineSeparators;
            // StringSplitOptions.None keeps an empty string for every blank line, and those empty
            // strings matter to the section readers.
            Lines = alllines.Split(enterAndReturn, StringSplitOptions.None);

            NumLines = Lines.Length;
            LineIndex = 0;

            while (LineIndex < NumLines) {
                SetProgressAmount(1.0 * LineIndex / (1.0 * NumLines));
                // The index moves on before dispatch, so a reader that takes "the next line" gets
                // the first line after its tag.
                line = Lines[LineIndex++];
                bool ok = true;

                // The version line is tested on its own. It starts with '#', so it cannot also
                // match one of the tags below.
                if (line.StartsWith(CMVESTAFileFormatTag))      { ok = ReadFileFormat(line); }
                // Only the first matching tag is acted on. Lines that match no tag, including the
                // data of sections this importer does not read, are passed over one at a time.
                if (line.StartsWith(CMVESTAAnisotropicDataTag)) { ok = ReadAnisotropicData(line); }
                else if (line.StartsWith(CMVESTAAnisotropicTypeTag)) { ok = ReadAnisotropicType(line); }
                else if (line.StartsWith(CMVESTATagTypesTag))   { ok = ReadAtomTypes(line); }
                else if (line.StartsWith(CMVESTAAxesTag))       { ok = ReadAxesDisplay(line); }
                else if (line.StartsWith(CMVESTABackgroundTag)) { ok = ReadBackgroundColor(line); }
                else if (line.StartsWith(CMVESTABondsTag))      { ok = ReadBonds(line); }
                else if (line.StartsWith(CMVESTABoundsTag))     { ok = ReadBounds(line); }
                else if (line.StartsWith(CMVESTACellParameterTag)) { ok = ReadCellParameters(line); }
                else if (line.StartsWith(CMVESTACrystalTag))    { IsMolecule = false; Crystal = NewCrystal(); Crystal.Name = FileName; }
                else if (line.StartsWith(CMVESTASpacegroupTag)) { ok = ReadSpacegroup(line); }
                else if (line.StartsWith(CMVESTAIsotropicDataTag)) { ok = ReadIsotropicTemperatureFactors(line); }
                else if (line.StartsWith(CMVESTAModelTag))      { ok = ReadModelType(line); }
                else if (line.StartsWith(CMVESTAMoleculeTag))   { IsMolecule = true; Molecule = NewMolecule(); Molecule.Name = FileName; }
                else if (line.StartsWith(CMVESTASitesTag))      { ok = ReadSiteTypes(line); }
                else if (line.StartsWith(CMVESTAStructureTag))  { ok = ReadStructure(line); }
                else if (line.StartsWith(CMVESTAAtomStyleTag))  { ok = ReadAtomStyle(line); }
                else if (line.StartsWith(CMVESTABondStyleTag))  { ok = ReadBondStyle(line); }
                else if (line.StartsWith(CMVESTASymmetryTag))   { ok = ReadSymmetry(line); }
                else if (line.StartsWith(CMVESTATitleTag))      { ok = ReadTitle(line); }
                else if (line.StartsWith(CMVESTAUnitCellTag))   { ok = ReadUnitCellDisplay(line); }

                // A single failing reader ends the whole import with no structure added.
                if (!ok) return false;
            }

            // The collected data is merged only after the last line, so ATOMT colors, for example,
            // still reach sites when that section comes before STRUC.
            var result = FinalizeStructure();
            if (result != null) {
                Structures.Add(result);
                return true;
            }
            return false;
        }


        /// <summary>
        /// Combines the collected fields into CurrentStructure and returns it. It returns null when
        /// there is no structure or when a site has no principal element symbol.
        /// </summary>
        CMStructure FinalizeStructure()
        {
            // With neither CRYSTAL nor MOLECULE seen there is nothing to fill, and LoadData
            // reports failure.
            CMStructure structure = CurrentStructure;
            if (structure == null) return null;

            // Apply bond properties:
            // VESTA doesn't distinguish bonds singly, just a style per file, so apply that style to them all:
            foreach (var spec in BondSpecs) {
                spec.Style = BondStyle;
            }
            
            // And save them:
            structure.BondSpecs = BondSpecs;

            //---- Apply site labels/colors etc:

            foreach (var site in AtomsOrSites) {
                // Determine the element/type for this site:
                string symbol = site.PrincipalElementSymbol();
                // One site without a principal element aborts the whole structure, not just that
                // site.
                if (symbol == null) return null;

                // Search for its defined colors and radii:
                foreach (var element in Elements) {
                    // Symbols are compared exactly. ATOMT symbols were title-cased ("NA" became
                    // "Na"), so a site symbol must be written the same way to match. The first
                    // match wins, and its color and radius replace any that SITET set.
                    if (element.Symbol == symbol) {
                        site.Color = element.Color.Clone();
                        site.Radius = element.Radius;
                        break;
                    }
                }
            }

            if (Crystal != null) {

                // The shared list goes to the crystal as sites or, below, to the molecule as
                // atoms, cast to the type that IsMolecule chose when the entries were created.
                Crystal.SetSites(AtomsOrSites.Cast<CMSite>().ToList());

            } else if (Molecule != null) {

                Molecule.SetAtoms(AtomsOrSites.Cast<CMAtom>().ToList());

            }

            //--- Thermal ellipsoids:
            if (Crystal != null && (EllipsoidsUij.Count > 0 || EllipsoidsUiso.Count > 0)) {

                // A list is used only when it has exactly one entry per site, because entries are
                // matched to sites by position. With 4 sites, 4 THERM rows and 3 THERI rows, only
                // the anisotropic data can be used.
                bool hasCorrectNumberOfUij = EllipsoidsUij.Count == Crystal.Sites.Count;
                bool hasCorrectNumberOfUiso = EllipsoidsUiso.Count == Crystal.Sites.Count;

                // The crystal is flagged as having ellipsoids when at least one list matches the
                // site count.
                Crystal.HasEllipsoids = hasCorrectNumberOfUij || hasCorrectNumberOfUiso;

                // Convert Uij tensors to Bij...
                if (hasCorrectNumberOfUij) {
                    // Build reciprocal cell first, so we can calculate from Uij tensors:
                    Crystal.CalculateReciprocalCell();

                    // If UseBij is false, then we need to convert to these coords explicitly:
                    if (!UseBij) {
                        // These are treated as Uij ellipsoids, but need to convert Uij tensors in fractional coordinates to unit cell axes:

                        var n = EllipsoidsUij.Count;

                        // Each anisotropic entry is rebuilt as a full symmetric 3×3 matrix, with
                        // mirrored positions taking the same stored member. It is then converted
                        // using the crystal's AStar, BStar and CStar, which
                        // CalculateReciprocalCell has just set.
                        for (int i = 0; i < n; i++) {
                            var ellipsoid = EllipsoidsUij[i] as CMThermalEllipsoidUij;
                            if (ellipsoid != null) {

                                CMMatrix U = new CMMatrix(ellipsoid.U1, ellipsoid.U6, ellipsoid.U5,
                                                          ellipsoid.U6, ellipsoid.U2, ellipsoid.U4,
                                                          ellipsoid.U5, ellipsoid.U4, ellipsoid.U3);

                                var UAniEllipsoid = CMAnisotropicThermalEllipsoid.Create(U, Crystal.AStar, Crystal.BStar, Crystal.CStar);
                                if (UAniEllipsoid != null) {
                                    // On success the list entry is replaced by the converted
                                    // ellipsoid, which is the type that the assignment loop below
                                    // casts to.
                                    EllipsoidsUij[i] = UAniEllipsoid;
                                } else {
                                    // Bad data, so invalidate:
                                    var U2 = new CMMatrix();
                                    // On failure the original entry stays in the list with a fresh
                                    // matrix. The assignment loop uses it only if it casts to
                                    // CMAnisotropicThermalEllipsoid and passes IsValid.
                                    ellipsoid.UAni = U2;
                                }
                            }
                        }
                    }
                }
                    
                // And assign these to the relevant sites when they have no other present:
                if (Crystal.HasEllipsoids) {
                    // n walks the sites in order, so the first entry of each list goes to the
                    // first site, and so on.
                    int n = 0;
                    foreach (var site in Crystal.Sites) {
                        CMAnisotropicThermalEllipsoid anisotropicEllipsoid = null;
                        CMThermalEllipsoid isotropicEllipsoid = null;
                        if (hasCorrectNumberOfUij)
                            anisotropicEllipsoid = EllipsoidsUij[n] as CMAnisotropicThermalEllipsoid;
                        if (hasCorrectNumberOfUiso)
                            isotropicEllipsoid = EllipsoidsUiso[n];

                        // An anisotropic ellipsoid is used only when it passes IsValid. Otherwise
                        // the isotropic one is used if that list also matched the site count, and
                        // if neither applies the site keeps what it had.
                        if (hasCorrectNumberOfUij && anisotropicEllipsoid != null && anisotropicEllipsoid.IsValid()) {
                            site.ThermalEllipsoid = anisotropicEllipsoid;
                        } else if (hasCorrectNumberOfUiso) {
                            site.ThermalEllipsoid = isotropicEllipsoid;
                        }
                        n++;
                    }
                }
            }

            //--- Space group symmetry:
            
            if (Crystal != null) {
                // Duplicates are merged before the lattice letter and symmetry are worked out, so
                // those steps see the merged site list.
                Crystal.MergeDuplicateSites(UserPreferences.AutoDetectHexagonalFractions);

                // Automatically detect hexagonal lattices:
                if (!string.IsNullOrEmpty(Crystal.SpaceGroupSymbol)) {
                    string sg = StringUtils.FromUTF8(Crystal.SpaceGroupSymbol);
                    // The first character of the symbol is used as the lattice letter only when it
                    // is a letter. ReadSpacegroup stores the numeric group there, so the letter set
                    // from GROUP is kept.
                    if (Char.IsLetter(sg[0])) Crystal.LatticeType = sg[0];
                }

                // Attempt to match spacegroup symbol/number to the symmetry ops, ignore errors:
                if (Crystal.Geps != null && Crystal.Geps.Count > 0) {
                    // These run only when SYMOP supplied at least one operator; otherwise the
                    // crystal keeps the lattice letter and numeric group from GROUP.
                    Crystal.VerifySymmetryHasIdentityOperator();
                    Crystal.DetectSpaceGroup();
                }
            }

            //--- Title:
            
            if (!string.IsNullOrEmpty(Title)) {
                // Any title from TITLE comes first, then a fixed line. With the title "NaCl", the
                // notes hold "NaCl", a line break, the fixed sentence and another line break.
                Title += Environment.NewLine;
            } else {
                Title = string.Empty;
            }
            Title += string.Format(CultureInfo.InvariantCulture, "Data rescued from a \"VESTA\" file");
            Title += Environment.NewLine;

            // The plain text is stored in the structure's notes as RTF.
            structure.Notes = StringUtils.PlainTextToRtf(Title);

            //--- Color properties:

            if (BackColor != null && structure.PlotSpecs != null) {
                // The background color is applied only when BKGRC parsed and the structure has
                // plot settings.
                structure.PlotSpecs.BackColor = BackColor;
            }

            // Generate is called last, once sites, ellipsoids, symmetry and notes have all been
            // set.
            structure.Generate();

            return structure;
        }


        //---- Data reading methods:

        bool ReadFileFormat(string line)
        {
            // Only the leading digits of the second word count, so a version word of "3.5.4" gives
            // "3" and thus format 3. A word starting with a non-digit gives an empty string, which
            // fails to convert and returns false.
            string uline = StringUtils.ToUTF8(line, true);
            int format = 0;

            var words = uline.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // Exactly two words are required; anything else fails the import without an alert.
            if (words.Length == 2) {
                try {
                    var s = words[1];
                    format = Convert.ToInt32(new string(s.TakeWhile((c) => Char.IsDigit(c)).ToArray()), CultureInfo.InvariantCulture);

                    // Any major version other than 3 shows an alert before failing.
                    if (format != 3) {
                        ShowAlert(string.Format(CultureInfo.InvariantCulture, "Unsupported file format ({0})", format), "Sorry, ZalsaTor can only read from VESTA 3 files");
                        return false;
                    }
                } catch {
                    return false;
                }
            } else {
                return false;
            }
            return true;
        }



        /// <summary>
        /// Reads THERM rows into EllipsoidsUij until it reaches a line of eight zero integers or
        /// the end of the file. Any row that is not eight words, or that fails to parse, returns
        /// false.
        /// </summary>
        bool ReadAnisotropicData(string aline)
        {
            while (LineIndex < NumLines) {
                string line = Lines[LineIndex++];
                if (line.Length == 0) continue;

                string uline = StringUtils.ToUTF8(line, true);
                var words = uline.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

                try {
                    // A row of eight integers that are all zero ends the section. A data row has a
                    // symbol as its second word, so its conversion throws and the empty catch lets
                    // the row fall through to be parsed as data.
                    if (words.Length == 8) {
                        int index = Convert.ToInt32(words[0], CultureInfo.InvariantCulture);
                        int isotropic = Convert.ToInt32(words[1], CultureInfo.InvariantCulture);
                        int eR = Convert.ToInt32(words[2], CultureInfo.InvariantCulture);
                        int eG = Convert.ToInt32(words[3], CultureInfo.InvariantCulture);
                        int eB = Convert.ToInt32(words[4], CultureInfo.InvariantCulture);
                        int wR = Convert.ToInt32(words[5], CultureInfo.InvariantCulture);
                        int wG = Convert.ToInt32(words[6], CultureInfo.InvariantCulture);
                        int wB = Convert.ToInt32(words[7], CultureInfo.InvariantCulture);
                        if (index == 0 && isotropic == 0 && eR == 0 && eG == 0 && eB == 0 && wR == 0 && wG == 0 && wB == 0) {
                            break;      // exit loop
                        }
                    }
                } catch { }

                CMMatrix U = new CMMatrix();

                words = uline.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length != 8) return false;
                try {
                    // The first word is only checked to be an integer, and the symbol is read but
                    // not stored, so rows meet sites by order, not by name.
                    Convert.ToInt32(words[0], CultureInfo.InvariantCulture);
                    string element = words[1];
                    double U11 = Convert.ToDouble(words[2], CultureInfo.InvariantCulture);
                    double U22 = Convert.ToDouble(words[3], CultureInfo.InvariantCulture);
                    double U33 = Convert.ToDouble(words[4], CultureInfo.InvariantCulture);
                    double U12 = Convert.ToDouble(words[5], CultureInfo.InvariantCulture);
                    double U13 = Convert.ToDouble(words[6], CultureInfo.InvariantCulture);
                    double U23 = Convert.ToDouble(words[7], CultureInfo.InvariantCulture);
                    // The row holds the six distinct components of a symmetric tensor in the order
                    // U11 U22 U33 U12 U13 U23, as in "1 Na 0.01 0.02 0.03 0.001 0 0".
                    U[0, 0] = U11;
                    U[1, 1] = U22;
                    U[2, 2] = U33;
                    U[0, 1] = U12;
                    U[0, 2] = U13;
                    U[1, 2] = U23;
                } catch {
                    return false;
                }

                // The lower triangle is mirrored from the upper one so the matrix is symmetric.
                U[1, 0] = U[0, 1];
                U[2, 0] = U[0, 2];
                U[2, 1] = U[1, 2];

                var ellipsoid = new CMThermalEllipsoidUij(U);
                EllipsoidsUij.Add(ellipsoid);
            }

            return true;
        }


        /// <summary>
        /// THERT takes one integer from its own line. A value of 0 sets UseBij to false, so
        /// FinalizeStructure converts the anisotropic tensors through the reciprocal cell; any
        /// other value keeps them as read.
        /// </summary>
        bool ReadAnisotropicType(string line)
        {
            string uline = StringUtils.ToUTF8(line, true);

            int tensorType = 0;
            var words = uline.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // Exactly two words are required; anything else, or a non-integer, fails the import.
            if (words.Length == 2) {
                try {
                    tensorType = Convert.ToInt32(words[1], CultureInfo.InvariantCulture);
                } catch {
                    return false;
                }
            } else {
                return false;
            }

            // This controls whether Uij are in fractional space, or if they're cartesian computed from the unit cell vectors:
            if (tensorType == 0) UseBij = false;
            else UseBij = true;

            return true;
        }


        /// <summary>
        /// Reads ATOMT rows into Elements until a line of six zero integers. Each row needs at
        /// least six words: index, symbol, radius, then red, green and blue from 0 to 255.
        /// </summary>
        bool ReadAtomTypes(string aline)
        {
            while (LineIndex < NumLines) {
                string line = Lines[LineIndex++];
                if (line.Length == 0) continue;

                string uline = StringUtils.ToUTF8(line, true);
                var words = uline.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

                // Only a row of six integers that are all zero is a terminator; a data row fails
                // the conversion at its symbol and is parsed below.
                try {
                    if (words.Length == 6) {
                        int index = Convert.ToInt32(words[0], CultureInfo.InvariantCulture);
                        int r1 = Convert.ToInt32(words[1], CultureInfo.InvariantCulture);
                        int g1 = Convert.ToInt32(words[2], CultureInfo.InvariantCulture);
                        int b1 = Convert.ToInt32(words[3], CultureInfo.InvariantCulture);
                        int i1 = Convert.ToInt32(words[4], CultureInfo.InvariantCulture);
                        int i2 = Convert.ToInt32(words[5], CultureInfo.InvariantCulture);
                        if (index == 0 && r1 == 0 && g1 == 0 && b1 == 0 && i1 == 0 && i2 == 0) {
                            break;      // exit loop
                        }
                    }
                } catch { }


                if (words.Length < 6) return false;

                string symbol;
                float radius;
                int R = 0, G = 0, B = 0;
                try {
                    Convert.ToInt32(words[0], CultureInfo.InvariantCulture);
                    symbol = words[1];
                    radius = Convert.ToSingle(words[2], CultureInfo.InvariantCulture);
                    R = Convert.ToInt32(words[3], CultureInfo.InvariantCulture);
                    G = Convert.ToInt32(words[4], CultureInfo.InvariantCulture);
                    B = Convert.ToInt32(words[5], CultureInfo.InvariantCulture);
                } catch {
                    return false;
                }

                // Symbols are lower-cased and then title-cased, so "NA", "na" and "Na" all become
                // "Na", the form used for the lookup in FinalizeStructure.
                var elementName = CultureInfo.InvariantCulture.TextInfo.ToTitleCase(StringUtils.FromUTF8(symbol).ToLower());

                // Channels are scaled to 0–1, so 255 128 0 gives 1.0, about 0.502 and 0.0; the
                // fourth argument is always 1.0.
                var color = new CMColor(R / 255.0, G / 255.0, B / 255.0, 1.0);

                var element = new CMElement() { Symbol = elementName, Color = color, Radius = radius };
                Elements.Add(element);
            }

            return true;
        }


        /// <summary>
        /// COMPS reads one integer from the tag line: any non-zero value sets ShowAxes and zero
        /// clears it. A malformed line is ignored and does not fail the import.
        /// </summary>
        bool ReadAxesDisplay(string line)
        {
            string uline = StringUtils.ToUTF8(line, true);

            var words = uline.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 2) {
                try {
                    int show = Convert.ToInt32(words[1], CultureInfo.InvariantCulture);
                    // Only pay attention to explicit "no" - per VESTA doc, this is weird:
                    ShowAxes = show != 0;
                } catch { }
            }
            return true;
        }


        /// <summary>
        /// BKGRC values sit on the next line, which is consumed even when it cannot be used. A
        /// blank line fails the import, while a line without exactly three integers leaves
        /// BackColor unset.
        /// </summary>
        bool ReadBackgroundColor(string aline)
        {
            string line = Lines[LineIndex++];
            if (line.Length == 0) return false;

            string uline = StringUtils.ToUTF8(line, true);
            var words = uline.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

            if (words.Length == 3) {
                int R=0, G=0, B=0;
                try {
                    R = Convert.ToInt32(words[0], CultureInfo.InvariantCulture);
                    G = Convert.ToInt32(words[1], CultureInfo.InvariantCulture);
                    B = Convert.ToInt32(words[2], CultureInfo.InvariantCulture);
                    BackColor = new CMColor(R / 255.0, G / 255.0, B / 255.0, 1.0);
                } catch { }
            }

            return true;
        }


        /// <summary>
        /// Reads SBOND rows into BondSpecs until a line of four zero integers. Each row needs at
        /// least fifteen words. The two symbols, the minimum and maximum lengths and the RGB color
        /// in words 12–14 are kept, while words 5–11 are only checked to parse.
        /// </summary>
        bool ReadBonds(string aline)
        {
            while (LineIndex < NumLines) {
                string line = Lines[LineIndex++];
                if (line.Length == 0) continue;

                string uline = StringUtils.ToUTF8(line, true);
                var words = uline.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

                try {
                    if (words.Length == 4) {
                        int index = Convert.ToInt32(words[0], CultureInfo.InvariantCulture);
                        int d1 = Convert.ToInt32(words[1], CultureInfo.InvariantCulture);
                        int d2 = Convert.ToInt32(words[2], CultureInfo.InvariantCulture);
                        int d3 = Convert.ToInt32(words[3], CultureInfo.InvariantCulture);
                        if (index == 0 && d1 == 0 && d2 == 0 && d3 == 0) {
                            break;      // exit loop
                        }
                    }
                } catch { }



                if (words.Length < 15) return false;

                string symbola, symbolb;
                double minimum, maximum;
                int R = 0, G = 0, B = 0;

                try {
                    Convert.ToInt32(words[0], CultureInfo.InvariantCulture);
                    symbola = words[1];
                    symbolb = words[2];
                    // Lengths are parsed as single precision and then widened to double.
                    minimum = Convert.ToSingle(words[3], CultureInfo.InvariantCulture);
                    maximum = Convert.ToSingle(words[4], CultureInfo.InvariantCulture);

                    /*int searchOption1 = */ Convert.ToInt32(words[5], CultureInfo.InvariantCulture);
                    /*int polyhedra0 = */ Convert.ToInt32(words[6], CultureInfo.InvariantCulture);
                    /*int polyhedra1 = */ Convert.ToInt32(words[7], CultureInfo.InvariantCulture);
                    /*int polyhedra2 = */ Convert.ToInt32(words[8], CultureInfo.InvariantCulture);
                    /*int polyhedra3 = */ Convert.ToInt32(words[9], CultureInfo.InvariantCulture);

                    /*float tolerance = */ Convert.ToSingle(words[10], CultureInfo.InvariantCulture);
                    /*float ipoetnail = */ Convert.ToSingle(words[11], CultureInfo.InvariantCulture);

                    // Bond color is in RGB:
                    R = Convert.ToInt32(words[12], CultureInfo.InvariantCulture);
                    G = Convert.ToInt32(words[13], CultureInfo.InvariantCulture);
                    B = Convert.ToInt32(words[14], CultureInfo.InvariantCulture);
                    
                } catch {
                    return false;
                }

                // Symbols are title-cased as in ReadAtomTypes, except that "OH" is turned back to
                // upper case, since title-casing would give "Oh".
                var symbol1 = CultureInfo.InvariantCulture.TextInfo.ToTitleCase(StringUtils.FromUTF8(symbola).ToLower());
                if (symbol1 == "Oh") symbol1 = "OH";

                var symbol2 = CultureInfo.InvariantCulture.TextInfo.ToTitleCase(StringUtils.FromUTF8(symbolb).ToLower());
                if (symbol2 == "Oh") symbol2 = "OH";

                var bondSpec = new CMBondSpecification(symbol1, symbol2, minimum, maximum);
                // Only Color1 is set from the row's color.
                bondSpec.Color1 = new CMColor(R / 255.0, G / 255.0, B / 255.0, 1.0);

                BondSpecs.Add(bondSpec);
            }

            return true;
        }


        /// <summary>
        /// BOUND fails the import unless CRYSTAL came first. Its values are on the next line.
        /// </summary>
        bool ReadBounds(string aline)
        {
            if (Crystal == null) return false;

            string line = Lines[LineIndex++];
            if (line.Length == 0) return false;

            string uline = StringUtils.ToUTF8(line, true);
            var words = uline.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

            CMVector min, max;
            // The six numbers come as a min/max pair per axis: "0 1 0 1 0 1" gives RangeMin
            // (0,0,0) and RangeMax (1,1,1).
            if (words.Length == 6) {
                try {
                    double minx = Convert.ToDouble(words[0], CultureInfo.InvariantCulture);
                    double maxx = Convert.ToDouble(words[1], CultureInfo.InvariantCulture);
                    double miny = Convert.ToDouble(words[2], CultureInfo.InvariantCulture);
                    double maxy = Convert.ToDouble(words[3], CultureInfo.InvariantCulture);
                    double minz = Convert.ToDouble(words[4], CultureInfo.InvariantCulture);
                    double maxz = Convert.ToDouble(words[5], CultureInfo.InvariantCulture);
                    min = new CMVector(minx, miny, minz);
                    max = new CMVector(maxx, maxy, maxz);

                } catch {
                    return false;
                }
            } else {
                return false;
            }
            Crystal.RangeMin = min;
            Crystal.RangeMax = max;

            return true;
        }


        /// <summary>
        /// CELLP is followed by two lines: a, b, c, alpha, beta and gamma, then their uncertainties
        /// in the same order. Both lines need at least six numbers, and CRYSTAL must come first.
        /// </summary>
        bool ReadCellParameters(string aline)
        {
            if (Crystal == null) return false;

            string line = Lines[LineIndex++];
            if (line.Length == 0) return false;

            string uline = StringUtils.ToUTF8(line, true);
            var words = uline.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

            if (words.Length < 6) return false;

            double a, b, c, alpha, beta, gamma;
            try {
                a = Convert.ToDouble(words[0], CultureInfo.InvariantCulture);
                b = Convert.ToDouble(words[1], CultureInfo.InvariantCulture);
                c = Convert.ToDouble(words[2], CultureInfo.InvariantCulture);
                alpha = Convert.ToDouble(words[3], CultureInfo.InvariantCulture);
                beta = Convert.ToDouble(words[4], CultureInfo.InvariantCulture);
                gamma = Convert.ToDouble(words[5], CultureInfo.InvariantCulture);
            } catch {
                return false;
            }

            // The uncertainty line is required, and a blank one fails the import.
            line = Lines[LineIndex++];
            if (line.Length == 0) return false;

            uline = StringUtils.ToUTF8(line, true);
            words = uline.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

            if (words.Length < 6) return false;

            double sigA, sigB, sigC, sigAlpha, sigBeta, sigGamma;
            try {
                sigA = Convert.ToDouble(words[0], CultureInfo.InvariantCulture);
                sigB = Convert.ToDouble(words[1], CultureInfo.InvariantCulture);
                sigC = Convert.ToDouble(words[2], CultureInfo.InvariantCulture);
                sigAlpha = Convert.ToDouble(words[3], CultureInfo.InvariantCulture);
                sigBeta = Convert.ToDouble(words[4], CultureInfo.InvariantCulture);
                sigGamma = Convert.ToDouble(words[5], CultureInfo.InvariantCulture);
            } catch {
                return false;
            }

            Crystal.A = a;
            Crystal.B = b;
            Crystal.C = c;
            Crystal.Alpha = alpha;
            Crystal.Beta = beta;
            Crystal.Gamma = gamma;
            // The uncertainties are stored, and HasErrors set, only when at least one is positive;
            // if all are zero, the crystal's Sigma values are left as they were.
            if (sigA > 0 || sigB > 0 || sigC > 0 || sigAlpha > 0 || sigBeta > 0 || sigGamma > 0) {
                Crystal.HasErrors = true;
                Crystal.SigmaA = sigA;
                Crystal.SigmaB = sigB;
                Crystal.SigmaC = sigC;
                Crystal.SigmaAlpha = sigAlpha;
                Crystal.SigmaBeta = sigBeta;
                Crystal.SigmaGamma = sigGamma;
            }


            return true;
        }


        /// <summary>
        /// GROUP data is on the next line: the group number, a setting and a one-character lattice
        /// letter, so "225 1 F m -3 m" gives 225 and 'F'. A third word longer than one character
        /// fails to convert and stops the import.
        /// </summary>
        bool ReadSpacegroup(string aline)
        {
            string line = Lines[LineIndex++];
            if (line.Length == 0) return false;
            line = line.Trim();

            string uline = StringUtils.ToUTF8(line, true);
            var words = uline.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

            if (words.Length < 3) return false;

            int spacegroup;
            char latticetype;

            try {
                spacegroup = Convert.ToInt32(words[0], CultureInfo.InvariantCulture);
                /*int setting = */ Convert.ToInt32(words[1], CultureInfo.InvariantCulture);
                latticetype = Convert.ToChar(words[2], CultureInfo.InvariantCulture);
            } catch {
                return false;
            }

            // Without a crystal the line is consumed but nothing is stored.
            if (Crystal != null) {
                Crystal.LatticeType = latticetype;
                // The symbol holds the group number as text, which FinalizeStructure then checks
                // for a leading letter.
                Crystal.SpaceGroupSymbol = string.Format(CultureInfo.InvariantCulture, "{0}", spacegroup);
            }

            return true;
        }


        /// <summary>
        /// SYMOP: one operator per line, the translation t1 t2 t3 and then the rotation matrix row
        /// by row (and a multiplicity that is not needed); the line "-1.0 -1.0 -1.0 0 0 0 ..." ends
        /// the list.
        /// </summary>
        bool ReadSymmetry(string aline)
        {
            // Operators are gathered locally and assigned only when at least one was read, so an
            // empty block leaves Geps as it was.
            var geps = new List<CMSymmetryOperator>();
            while (LineIndex < NumLines) {
                string line = Lines[LineIndex++];
                if (line.Length == 0) continue;

                string uline = StringUtils.ToUTF8(line, true);
                // Unlike the other readers, this one also splits words on tabs.
                var words = uline.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                // Every line, the terminator included, needs twelve words that parse, because the
                // terminator is recognized only after parsing.
                if (words.Length < 12) return false;

                var translation = new CMVector();
                var rotation = new CMIntMatrix();
                try {
                    for (int i = 0; i < 3; i++)
                        translation[i] = Convert.ToDouble(words[i], CultureInfo.InvariantCulture);
                    // The nine rotation integers fill the matrix row by row: word 3+i goes to row
                    // i/3, column i%3, so i=5 (word 8) lands at row 1, column 2.
                    for (int i = 0; i < 9; i++)
                        rotation.Matrix[i / 3, i % 3] = Convert.ToInt32(words[3 + i], CultureInfo.InvariantCulture);
                } catch {
                    return false;
                }
                // Only a translation of exactly -1 in all three components ends the block, and the
                // rotation read from that line is dropped.
                if (translation.X == -1.0 && translation.Y == -1.0 && translation.Z == -1.0) break;

                geps.Add(new CMSymmetryOperator { Rotation = rotation, Transformation = translation });
            }

            if (Crystal != null && geps.Count > 0) Crystal.Geps = geps;
            return true;
        }


        /// <summary>
        /// THERI has a unit flag on the tag line, followed by rows of index, symbol and value until
        /// a line of three zero integers.
        /// </summary>
        bool ReadIsotropicTemperatureFactors(string line)
        {
            string uline = StringUtils.ToUTF8(line, true);
            int unitType = 0;   // temperature factor... in Angstroms^2

            var words = uline.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length < 2) return false;

            try {
                unitType = Convert.ToInt32(words[1], CultureInfo.InvariantCulture);
            } catch {
                return false;
            }
            // A flag of 0 means B values and anything else means U values; it picks CreateBIso or
            // CreateUIso for every row that follows.
            UseBiso = unitType == 0;        // other option is Uiso

            while (LineIndex < NumLines) {
                line = Lines[LineIndex++];
                if (line.Length == 0) continue;

                uline = StringUtils.ToUTF8(line, true);
                words = uline.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

                try {
                    if (words.Length == 3) {
                        int index1, index2, index3;
                        // TryParse makes a data row such as "1 Na 0.5" fail the terminator test,
                        // because its second word is not a number.
                        if (int.TryParse(words[0], out index1) && int.TryParse(words[1], out index2) && int.TryParse(words[2], out index3)) {
                            if (index1 == 0 && index2 == 0 && index3 == 0) {
                                break;      // exit loop
                            }
                        }
                    }
                } catch { }


                words = uline.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length < 3) return false; 

                string element;
                float uiso;
                try {
                    // The symbol is read but not kept, so rows meet sites by position, as THERM
                    // rows do.
                    Convert.ToInt32(words[0], CultureInfo.InvariantCulture);
                    element = words[1];
                    uiso = Convert.ToSingle(words[2], CultureInfo.InvariantCulture);
                } catch {
                    return false;
                }

                CMThermalEllipsoid ellipse = null;
                if (UseBiso) ellipse = CMThermalEllipsoid.CreateBIso(uiso);
                else ellipse = CMThermalEllipsoid.CreateUIso(uiso);

                EllipsoidsUiso.Add(ellipse);
            }

            return true;
        }


        /// <summary>
        /// MODEL reads integers from its own line: words 1 and 3 pick the model type and the
        /// surface display, and word 2 is only checked to parse.
        /// </summary>
        bool ReadModelType(string line)
        {
            string uline = StringUtils.ToUTF8(line, true);
            int model, surface;

            var words = uline.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length < 4) return false;

            try {
                model = Convert.ToInt32(words[1], CultureInfo.InvariantCulture);
                /*int polyhedra = */ Convert.ToInt32(words[2], CultureInfo.InvariantCulture);
                surface = Convert.ToInt32(words[3], CultureInfo.InvariantCulture);

            } catch {
                return false;
            }

            CMStructure structure = CurrentStructure;
            // A MODEL line that comes before CRYSTAL or MOLECULE fails the import.
            if (structure == null) return false;

            // Values outside 0–4 leave ModelType unchanged.
            switch (model) {
                case 0: structure.ModelType = CMModelType.kModelTypeBallAndStick; break;
                case 1: structure.ModelType = CMModelType.kModelTypeSpaceFilling; break;
                case 2: structure.ModelType = CMModelType.kModelTypePolyhedral; break;
                case 3: structure.ModelType = CMModelType.kModelTypeWireFrame; break;
                case 4: structure.ModelType = CMModelType.kModelTypeStick; break;   // PolyStick
            }
            // Any non-zero surface value turns the surface on.
            structure.ShowSurface = surface != 0;

            return true;
        }


        /// <summary>
        /// Reads SITET rows until a line of six zero integers. Each row needs at least eleven
        /// words: index, name, radius, RGB, four integers that are only checked, and a label flag
        /// as the eleventh word.
        /// </summary>
        bool ReadSiteTypes(string aline)
        {
            // When STRUC came first, rows update its entries in order; otherwise each row creates
            // a new entry of the kind chosen by IsMolecule.
            bool hasAtomsOrSites = AtomsOrSites.Count > 0;
            int atomOrSiteIndex = 0;    // if we've previously parsed a STRUC section

            while (LineIndex < NumLines) {
                string line = Lines[LineIndex++];
                if (line.Length == 0) continue;     // skip blank lines

                string uline = StringUtils.ToUTF8(line, true);
                var words = uline.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

                try {
                    if (words.Length == 6) {
                        int index = Convert.ToInt32(words[0], CultureInfo.InvariantCulture);
                        int d0 = Convert.ToInt32(words[1], CultureInfo.InvariantCulture);
                        int d1 = Convert.ToInt32(words[2], CultureInfo.InvariantCulture);
                        int d2 = Convert.ToInt32(words[3], CultureInfo.InvariantCulture);
                        int d3 = Convert.ToInt32(words[4], CultureInfo.InvariantCulture);
                        int d4 = Convert.ToInt32(words[5], CultureInfo.InvariantCulture);
                        if (index == 0 && d0 == 0 && d1 == 0 && d2 == 0 && d3 == 0 && d4 == 0) {
                            break;      // exit loop
                        }
                    }
                } catch { }

                if (words.Length < 11) return false;

                string symbol;
                float radius;
                int R = 0, G = 0, B = 0;
                bool showLabel = false;

                try {
                    Convert.ToInt32(words[0], CultureInfo.InvariantCulture);
                    symbol = words[1];
                    radius = Convert.ToSingle(words[2], CultureInfo.InvariantCulture);
                    R = Convert.ToInt32(words[3], CultureInfo.InvariantCulture);
                    G = Convert.ToInt32(words[4], CultureInfo.InvariantCulture);
                    B = Convert.ToInt32(words[5], CultureInfo.InvariantCulture);
                    Convert.ToInt32(words[6], CultureInfo.InvariantCulture);
                    Convert.ToInt32(words[7], CultureInfo.InvariantCulture);
                    Convert.ToInt32(words[8], CultureInfo.InvariantCulture);
                    Convert.ToInt32(words[9], CultureInfo.InvariantCulture);
                    int i5 = Convert.ToInt32(words[10], CultureInfo.InvariantCulture);
                    // Only exactly 1 turns the label on; 0 or any other value leaves it off.
                    if (i5 == 1) showLabel = true;
                } catch {
                    return false;
                }

                var name = StringUtils.FromUTF8(symbol);

                var color = new CMColor(R / 255.0, G / 255.0, B / 255.0, 1.0);

                CMAtomDescriptor atomOrSite;
                if (hasAtomsOrSites) {
                    // Reusing by position throws once rows outnumber the existing entries, and
                    // ImportData catches that as a failed import.
                    atomOrSite = AtomsOrSites[atomOrSiteIndex++];

                } else {
                    if (IsMolecule) atomOrSite = CMAtom.CreateEmtpy();
                    else atomOrSite = new CMSite();
                    AtomsOrSites.Add(atomOrSite);

                    // Names are set only on new entries, so entries created by STRUC keep their
                    // labels.
                    atomOrSite.Label = name;
                }
                // FinalizeStructure may later replace this radius and color with those of an ATOMT
                // element whose symbol matches.
                atomOrSite.Radius = radius;
                atomOrSite.Color = color;
                atomOrSite.ShowLabel = showLabel;
            }

            return true;
        }


        /// <summary>
        /// Reads STRUC entries until a line of seven zero integers. Each entry is a data line
        /// (index, two names, a value, then x, y, z), followed by a line of three coordinate
        /// uncertainties.
        /// </summary>
        bool ReadStructure(string aLine)
        {
            // When SITET came first its entries are updated in order; otherwise new ones are
            // created.
            bool hasAtomsOrSites = AtomsOrSites.Count > 0;
            int atomOrSiteIndex = 0;    // in case we've previously parsed a SITET section

            while (LineIndex < NumLines) {
                string line = Lines[LineIndex++];
                if (line.Length == 0) continue;     // skip blank lines

                string uline = StringUtils.ToUTF8(line, true);
                var words = uline.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

                try {
                    // A data line that has exactly seven words but is not made of seven integers
                    // fails the conversion and is parsed as data below.
                    if (words.Length == 7) {
                        int index = Convert.ToInt32(words[0], CultureInfo.InvariantCulture);
                        int e0 = Convert.ToInt32(words[1], CultureInfo.InvariantCulture);
                        int e1 = Convert.ToInt32(words[2], CultureInfo.InvariantCulture);
                        int e2 = Convert.ToInt32(words[3], CultureInfo.InvariantCulture);
                        int e3 = Convert.ToInt32(words[4], CultureInfo.InvariantCulture);
                        int e4 = Convert.ToInt32(words[5], CultureInfo.InvariantCulture);
                        int e5 = Convert.ToInt32(words[6], CultureInfo.InvariantCulture);
                        if (index == 0 && e0 == 0 && e1 == 0 && e2 == 0 && e3 == 0 && e4 == 0 && e5 == 0) {
                            break;      // exit loop
                        }
                    }
                } catch { }

                string name = string.Empty, element = string.Empty;
                // Fewer than seven words fails the import.
                if (words.Length < 7) return false;
                float massOrOccupancy;
                float x, y, z;
                try {
                    Convert.ToInt32(words[0], CultureInfo.InvariantCulture);
                    name = words[1];
                    element = words[2];
                    massOrOccupancy = Convert.ToSingle(words[3], CultureInfo.InvariantCulture);
                    x = Convert.ToSingle(words[4], CultureInfo.InvariantCulture);
                    y = Convert.ToSingle(words[5], CultureInfo.InvariantCulture);
                    z = Convert.ToSingle(words[6], CultureInfo.InvariantCulture);
                } catch {
                    return false;
                }

                // The second word becomes the occupant symbol and the third becomes the label;
                // only the symbol gets the "Oh" to "OH" change.
                var label = StringUtils.FromUTF8(element);
                var symbol = StringUtils.FromUTF8(name);
                if (symbol == "Oh") symbol = "OH";

                //---- Now read the uncertainties line that follows each site:

                float sigmaX = 0, sigmaY = 0, sigmaZ = 0;

                // The line after each entry is always taken as its uncertainties. A blank line
                // there ends the section and drops the entry just read.
                line = Lines[LineIndex++];
                if (line.Length == 0) {
                    // Terminates this section:
                    break;
                }

                uline = StringUtils.ToUTF8(line, true);
                var uwords = uline.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                // An uncertainty line with fewer than three words, or one that does not parse,
                // skips the entry without adding it, and reading goes on with the next line.
                if (uwords.Length < 3) {
                    // Indicates wrong format, skip this site:
                    continue;
                }

                try {
                    sigmaX = Convert.ToSingle(uwords[0], CultureInfo.InvariantCulture);
                    sigmaY = Convert.ToSingle(uwords[1], CultureInfo.InvariantCulture);
                    sigmaZ = Convert.ToSingle(uwords[2], CultureInfo.InvariantCulture);

                } catch {
                    continue;
                }

                // Add new atom or reuse existing one?
                CMAtomDescriptor atom = null;
                // On reuse only the first occupant's symbol is replaced; this line's fourth value
                // is not applied to the existing entry.
                if (hasAtomsOrSites) {
                    atom = AtomsOrSites[atomOrSiteIndex++];

                    // Update symbol
                    var occ = atom.Occupants.First();
                    occ.Symbol = symbol;

                } else {
                    // For a new entry, the fourth word goes to the constructor of the type that
                    // IsMolecule chose.
                    if (IsMolecule) atom = new CMAtom(symbol, massOrOccupancy);
                    else atom = new CMSite(symbol, massOrOccupancy);
                    AtomsOrSites.Add(atom);
                }

                atom.Label = label;     // may not be molecule type, but we allow editing of labels for crystals

                // Coordinates are stored as fractions for both kinds of entry.
                atom.FracCoordinates = new CMVector(x, y, z);
                if (IsMolecule) {
                    var molecule = atom as CMAtom;
                    // For molecule, ortho coordinates usually same as frac coordinates:
                    molecule.OrthoCoordinates = molecule.FracCoordinates.Clone();
                } else {
                    var site = atom as CMSite;
                    // The sigmas are always stored on the site, and any positive one marks the
                    // crystal as having errors.
                    site.SigmaFrac = new CMVector(sigmaX, sigmaY, sigmaZ);
                    if (Crystal != null) {
                        if (sigmaX > 0 || sigmaY > 0 || sigmaZ > 0) Crystal.HasErrors = true;
                    }
                }
            }

            return true;
        }


        /// <summary>
        /// ATOMS reads two integers from its own line. A non-zero third word switches a crystal to
        /// the thermal-ellipsoid model, overriding a MODEL value read earlier, while a later MODEL
        /// line overrides this in turn.
        /// </summary>
        bool ReadAtomStyle(string line)
        {
            line = line.Trim();
            string uline = StringUtils.ToUTF8(line, true);

            int type = 0;
            var words = uline.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 3) {
                try {
                    /*int maybeindex = */ Convert.ToInt32(words[1], CultureInfo.InvariantCulture);
                    type = Convert.ToInt32(words[2], CultureInfo.InvariantCulture);
                    if (type != 0) {
                        if (Crystal != null) {
                            Crystal.ModelType = CMModelType.kModelTypeThermalEllipsoid;
                        }
                    }
                } catch { }
            }

            return true;
        }


        /// <summary>
        /// BONDS maps 0–5 onto BondStyle, which FinalizeStructure applies to every bond spec.
        /// Unknown values or a malformed line keep the previous style.
        /// </summary>
        bool ReadBondStyle(string line)
        {
            string uline = StringUtils.ToUTF8(line, true);

            int style = 0;
            var words = uline.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 2) {
                try {
                    style = Convert.ToInt32(words[1], CultureInfo.InvariantCulture);
                    switch(style) {
                        case 0: BondStyle = CMBondStyle.kBondStyleRenderedCylinder; break;  // thick
                        case 1: BondStyle = CMBondStyle.kBondStyleRenderedDualBandCylinder; break;
                        case 2: BondStyle = CMBondStyle.kBondStyleRenderedThinCylinder; break;
                        case 3: BondStyle = CMBondStyle.kBondStyleRenderedThinDualBandCylinder; break;
                        case 4: BondStyle = CMBondStyle.kBondStyleRenderedSpheres; break;
                        case 5: BondStyle = CMBondStyle.kBondStyleRenderedThinSegmentedCylinder; break;
                    }
                } catch { }
            }

            return true;
        }


        /// <summary>
        /// The line after TITLE is consumed even when blank; only a non-blank line, once trimmed,
        /// replaces Title.
        /// </summary>
        bool ReadTitle(string aline)
        {
            string line = Lines[LineIndex++];
            line = line.Trim();
            if (line.Length > 0) {
                Title = line;
            }
            return true;
        }


        /// <summary>
        /// UCOLP values are on the next line: style, edge flag, line width and RGB. Fewer than six
        /// words or a bad number fails the import.
        /// </summary>
        bool ReadUnitCellDisplay(string aline)
        {
            string line = Lines[LineIndex++];
            string uline = StringUtils.ToUTF8(line, true);

            int type = 0, edge = 0;
            float frameWidth = 0;
            int R = 0, G = 0, B = 0;

            var words = uline.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);  
            if (words.Length < 6) return false;

            try {
                type = Convert.ToInt32(words[0], CultureInfo.InvariantCulture);
                edge = Convert.ToInt32(words[1], CultureInfo.InvariantCulture);
                frameWidth = Convert.ToSingle(words[2], CultureInfo.InvariantCulture);
                R = Convert.ToInt32(words[3], CultureInfo.InvariantCulture);
                G = Convert.ToInt32(words[4], CultureInfo.InvariantCulture);
                B = Convert.ToInt32(words[5], CultureInfo.InvariantCulture);

            } catch {
                return false;
            }

            // Without a crystal or a cell frame the values are dropped. Style 0 gives a solid
            // frame and any other value a dashed one.
            if (Crystal != null && Crystal.CellFrame != null) {

                Crystal.CellFrame.LineWidth = frameWidth;
                // Convert.ToBoolean of an integer is true for any non-zero value.
                Crystal.CellFrame.Show = Convert.ToBoolean(edge);
                Crystal.CellFrame.LineColor = new CMColor(R / 255.0, G / 255.0, B / 255.0, 1.0);
                
                // Dashed outline:
                if (type == 0) Crystal.CellFrame.Style = CMCellFrameStyle.kCellFrameStyleSolid;
                else Crystal.CellFrame.Style = CMCellFrameStyle.kCellFrameStyleDashed;
            }
            return true;
        }

    }
}
