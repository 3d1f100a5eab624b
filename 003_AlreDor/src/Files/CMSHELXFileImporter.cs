/*
 * Reads a SHELX instruction or result file, made of four-letter cards such as CELL, SFAC, FVAR,
 * SYMM and PART plus atom lines, and builds one or more crystal structures from it. LoadData reads
 * the whole text and walks its lines once. It hands each card to a Read helper that fills the
 * template Crystal, the element list, the free variables or the symmetry list, and it files atom
 * lines under the current PART. After the loop the template's symmetry is completed and cloned
 * into a structure holding every part, plus one structure per extra part combined with part 0.
 * Each clone then goes through ProcessCrystal, which converts occupancies using the free
 * variables. A helper returning false, or any exception, ends the import before any structure is
 * added.
 */
using AlreDor.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Text;
using AlreDor.Model;
using AlreDor;
using CMUtils;

namespace AlreDor.Files
{
    internal class CMSHELXFileImporter : FileImporter
    {
        #region Properties

        /// <summary>
        /// Reader set by ImportData for the length of one import; LoadData reads from it once and
        /// then works only on Lines.
        /// </summary>
        private StreamReader DataFile { get; set; }

        /// <summary>
        /// Index of the next unread line, shared by the main loop in LoadData and by ReadSiteLine,
        /// which moves it forward when it joins continuation lines.
        /// </summary>
        private int LineIndex { get; set; }
        /// <summary>
        /// The whole file split into lines; ReadSiteLine indexes into it directly.
        /// </summary>
        private string[] Lines { get; set; }
        private int NumLines { get; set; }

        /// <summary>
        /// Template crystal that receives cell, errors, lattice type and symmetry; the finished
        /// structures are clones of it.
        /// </summary>
        private CMCrystal Crystal { get; set; }
        /// <summary>
        /// Element symbols from all SFAC lines in first-seen order; a site line's second field is a
        /// 1-based index into this list.
        /// </summary>
        private List<string> Elements { get; set; }
        /// <summary>
        /// FVAR values in file order; free variable m is stored at index m - 1, and only the first
        /// NumFreeVars entries hold read values.
        /// </summary>
        private double[] FreeVars { get; set; }

        /// <summary>
        /// Symmetry operators from SYMM cards in file order; they become Crystal.Geps after the
        /// loop.
        /// </summary>
        private List<CMSymmetryOperator> GEPs { get; set; }

        private int NumFreeVars { get; set; }

        /// <summary>
        /// Site lists keyed by the PART number written as an invariant-culture string, so keys sort
        /// as text rather than numerically.
        /// </summary>
        private Dictionary<string, List<CMSite>> SiteArraysForPartNumbers { get; set; }
        /// <summary>
        /// List that new atom lines are appended to; PART cards switch it, and it starts as the
        /// part 0 list.
        /// </summary>
        private List<CMSite> CurrentSites { get; set; }

        #endregion

        #region Constructors

        public CMSHELXFileImporter(bool withProgress) : base(null, withProgress)
        {
            Crystal = null;
            Elements = null;
            NumFreeVars = 0;

            // Fixed capacity for free variables; ReadFreeVarsLine appends to it across every FVAR
            // line.
            FreeVars = new double[1024];
            GEPs = new List<CMSymmetryOperator>();

            SiteArraysForPartNumbers = new Dictionary<string, List<CMSite>>();
            // Registering part 0 here means atoms read before any PART card land in part 0, and
            // part 0 always exists when the substructures are built.
            CurrentSites = AddSiteArrayWithPartNumber(0);
        }

        #endregion

        #region Import

        /// <summary>
        /// Runs ImportData through the base class progress wrapper.
        /// </summary>
        public override bool Import(Stream stream, string name)
        {
            return ImportWithProgress(ImportData, stream, name);
        }

        /// <summary>
        /// Sets FileName, which later names a single-part structure, then parses; any exception is
        /// logged as a warning and the result is false.
        /// </summary>
        public bool ImportData(Stream stream, string name)
        {
            try
            {
                FileName = name;
                // Both the stream and the reader are disposed when parsing ends, so the caller
                // cannot reuse the stream.
                using (stream)
                using (var d = DataFile = new StreamReader(stream))
                {
                    return LoadData();
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Warn(string.Format("Error importing SHELX file: {0}", e.ToString()));
            }

            return false;
        }

        public override MemoryStream IconImage()
        {
            return GetIcon("shelx");
        }

        #endregion

        #region Load Data

        /// <summary>
        /// Parses Lines top to bottom and then builds the structures. It returns false on an empty
        /// stream, a non-UTF-8 reader encoding, a failed card helper or an atom line seen before a
        /// valid CELL.
        /// </summary>
        private bool LoadData()
        {
            #region Check file is valid

            if (DataFile.BaseStream.Length == 0) return false;

            if (DataFile.CurrentEncoding != Encoding.UTF8)
            {
                Error = "Unable to read file!";
                ErrorDetail = string.Format("This file does not appear to contain any readable data. (ZalsaTor expects plain-text ASCII.)");
                return false;
            }

            #endregion

            #region Read whole file

            // The text is read in one go so that ReadSiteLine can look ahead through Lines when it
            // joins continuation lines.
            var data = DataFile.ReadToEnd();
            Lines = data.Split(NewLineSeparators, StringSplitOptions.None);
            NumLines = Lines.Count();
            LineIndex = 0;

            #endregion

            #region Load Structure

            // Set only by the most recent CELL card; a CELL that fails to parse does not abort but
            // makes any later atom line fail.
            bool hasValidXtal = false;
            string notes = string.Empty;

            Crystal = NewCrystal();

            // LATT code, kept so the sign can decide after the loop whether a centre of symmetry
            // is added.
            var lattIndex = 0;

            while (LineIndex < NumLines)
            {
                SetProgressAmount(1.0 * LineIndex / (1.0 * NumLines));
                var line = Lines[LineIndex++];

                // Reading stops at END, so anything after it, such as an HKLF card, is ignored.
                if (line.StartsWith("END"))
                {
                    break;
                }

                // Lines under four characters can hold neither a card nor a usable atom line, and
                // skipping them keeps the Substring below and the line[0] check in range.
                if (line.Length < 4)
                {
                    continue;
                }

                var utf8Line = line.ToUTF8(true);

                var controlCode = string.Empty;
                if (utf8Line.Length >= 4) controlCode = utf8Line.Substring(0, 4);

                // Any four capital letters count as a card; cards not handled in the switch are
                // skipped, and so is an atom line whose label starts with four capitals.
                if (IsControlCard(controlCode))
                {
                    switch (controlCode)
                    {
                        // Changes which part list later atom lines go to; a malformed PART aborts
                        // the import.
                        case "PART":
                            {
                                if (!ReadPartLine(line))
                                {
                                    return false;
                                }
                            }
                            break;

                        case "CELL":
                            {
                                // The result is stored rather than checked, so a bad CELL disables
                                // atom reading without stopping the loop.
                                hasValidXtal = ReadCellParametersLine(line);
                            }
                            break;

                        case "LATT":
                            {
                                if (!ReadLatticeTypeLine(line, ref lattIndex))
                                {
                                    return false;
                                }
                            }
                            break;

                        case "ZERR":
                            {
                                if (!ReadCellErrorsLine(line))
                                {
                                    return false;
                                }
                            }
                            break;

                        case "FVAR":
                            {
                                if (!ReadFreeVarsLine(line))
                                {
                                    return false;
                                }
                            }
                            break;

                        case "SFAC":
                            {
                                // SFAC lines add to the element list: symbols already present are
                                // skipped and new ones are appended, so the 1-based indices from
                                // earlier lines keep their meaning.
                                var elements = ElementsFromLine(line);
                                if (elements != null)
                                {
                                    List<string> list = new List<string>();
                                    if (Elements != null) list.AddRange(Elements);
                                    var exists = false;
                                    foreach (var e in elements)
                                    {
                                        exists = list.Contains(e);
                                        if (!exists) list.Add(e);
                                    }

                                    Elements = list;
                                }
                            }
                            break;

                        case "SYMM":
                            {
                                if (!GetSymmetryLine(line))
                                {
                                    return false;
                                }
                            }
                            break;

                        case "TITL":
                            {
                                // Every occurrence of TITL is removed and the rest trimmed; a
                                // later TITL replaces an earlier one.
                                notes = line.Replace("TITL", "");
                                notes = notes.Trim();
                            }
                            break;
                    }
                }
                else
                {
                    // Lines that are not cards: L.S. and REM lines are skipped, and so are lines
                    // starting with four spaces.
                    if (line.StartsWith("L.S."))
                    {
                        continue;
                    }

                    if (line.StartsWith("REM "))
                    {
                        continue;
                    }

                    if (line.StartsWith("    "))
                    {
                        continue;
                    }

                    // Only lines starting with a capital letter are read as atoms; lines starting
                    // with digits, lower case or other characters are ignored.
                    char c0 = line[0];
                    if (c0 >= 'A' && c0 <= 'Z')
                    {
                        if (!hasValidXtal)
                        {
                            return false;
                        }

                        if (!ReadSiteLine(line))
                        {
                            return false;
                        }
                    }
                }
            }

            // The title becomes the notes as RTF; with no title the notes are empty.
            Crystal.Notes = !string.IsNullOrEmpty(notes) ? notes.PlainTextToRtf() : string.Empty;
            Crystal.Geps = GEPs;

            // The symmetry steps run on the template before any clone is made, so every structure
            // shares the completed operator list and space group.
            Crystal.VerifySymmetryHasIdentityOperator();

            // A positive LATT code adds the inversion centre, following the SHELX sign rule; a
            // negative or absent code leaves the structure non-centrosymmetric.
            if (lattIndex > 0) Crystal.AddCentreOfSymmetry();
            Crystal.AppendLatticeCentringGeps();

            Crystal.DetectSpaceGroup();

            // merge all of the site arrays into one site array
            List<CMSite> siteArray = new List<CMSite>();
            // Keys are strings, so parts 0, 1, 2 and 10 are added in the order "0", "1", "10",
            // "2".
            foreach (KeyValuePair<string, List<CMSite>> kvp in SiteArraysForPartNumbers.OrderBy(p => p.Key))
            {
                // we need to deep clone all of our sites because they will each have a unique label
                siteArray.AddRange(kvp.Value.Clone());
            }

            // The full structure is a clone of the template given the merged sites and then
            // processed, which converts occupancies and generates the structure.
            var xtal = (CMCrystal)Crystal.Clone();
            xtal.SetSites(siteArray);
            ProcessCrystal(xtal);

            // for entire structure: show atoms
            xtal.Visible = true;
            // Part 0 always has an entry, so Count > 1 means the file used at least one other PART
            // number.
            if (SiteArraysForPartNumbers.Count > 1)
                xtal.Name = "Full Structure";
            else
                xtal.Name = FileName;

            Structures.Add(xtal);

            // For each non-zero part a hidden structure combines part 0 with that part alone, so
            // alternative disorder components can be viewed separately.
            if (SiteArraysForPartNumbers.Count > 1)
            {
                // part 0 should be present in in every structure. If not, we won't build the substructures
                var part0SiteArray = SiteArrayForPartNumber(0);
                if (part0SiteArray != null)
                {
                    foreach (KeyValuePair<string, List<CMSite>> kvp in SiteArraysForPartNumbers.OrderBy(p => p.Key))
                    {
                        if (kvp.Key == "0")
                        {
                            // we already have part0 + everything
                            continue;
                        }

                        // we need to deep clone all of our sites because they will each have a unique label
                        xtal = (CMCrystal)Crystal.Clone();
                        // Part 0 is cloned again for each substructure, while the part's own sites
                        // are added without a further clone.
                        var curSiteArray = new List<CMSite>();
                        curSiteArray.AddRange(part0SiteArray.Clone());
                        curSiteArray.AddRange(kvp.Value);
                        xtal.SetSites(curSiteArray);
                        xtal.Name = string.Format(CultureInfo.InvariantCulture, "Part 0 + Part {0}", kvp.Key);
                        // for sub structures: hide atoms
                        xtal.Visible = false;
                        ProcessCrystal(xtal);
                        Structures.Add(xtal);
                    }
                }
            }


            // Reaching here counts as success; a file with no atom lines returns true even without
            // a valid CELL.
            hasValidXtal = true;

            #endregion

            return hasValidXtal;
        }

        #endregion

        /// <summary>
        /// Turns SHELX site occupation factors into occupancies. A factor sof = 10m + p means p
        /// itself for m = 1, p times free variable m for m > 1, or p times (free variable m - 1)
        /// when sof is negative; a factor below 5 in size is the value itself. SHELX also scales
        /// the factor by the site symmetry, so a site on a special position is scaled back by the
        /// number of general positions over its own multiplicity.
        /// </summary>
        private void ConvertSiteOccupancies(IList<CMSite> sites)
        {
            // Uses the template Crystal's operator count, which already includes the SYMM
            // operators, identity, any inversion centre and the centring operators.
            int numGeneralPositions = Crystal.Geps.Count;
            foreach (var site in sites)
            {
                int multiplicity = Crystal.MultiplicityForPoint(site.FracCoordinates);
                // A ratio of general positions to site multiplicity, e.g. 8 positions and a site
                // with multiplicity 4 gives a factor of 2; a zero on either side leaves the factor
                // at 1.
                double symmetryFactor = (multiplicity > 0 && numGeneralPositions > 0) ? (double)numGeneralPositions / multiplicity : 1.0;

                foreach (var occupant in site.Occupants)
                {
                    double sof = occupant.Occupancy;
                    double value = sof;
                    if (Math.Abs(sof) >= 5.0)
                    {
                        // Example: sof 21.0 gives m = floor(26 / 10) = 2 and p = 21 - 20 = 1, so
                        // the occupancy is 1 times FreeVars[1], the second FVAR value.
                        int m = (int)Math.Floor((Math.Abs(sof) + 5.0) / 10.0);
                        // Example: sof -21.0 gives m = 2 and p = -21 + 20 = -1, so the occupancy
                        // is -1 times (FreeVars[1] - 1), i.e. one minus that free variable.
                        double p = sof > 0 ? sof - 10.0 * m : sof + 10.0 * m;
                        // A free variable beyond those read from FVAR counts as 1.0; sof 11.0
                        // gives m = 1 and p = 1, which is taken as a fixed occupancy of 1.
                        double freeVariable = (m - 1 < NumFreeVars) ? FreeVars[m - 1] : 1.0;
                        if (m == 1)
                            value = Math.Abs(p);
                        else
                            value = sof > 0 ? p * freeVariable : p * (freeVariable - 1.0);
                    }
                    // Occupancies are overwritten in place, so the same site object must not pass
                    // through here twice.
                    occupant.Occupancy = value * symmetryFactor;
                }
            }
        }

        /// <summary>
        /// Order matters: occupancies are converted first, while they still hold the raw SHELX
        /// factors, and only then are duplicates merged and the structure generated.
        /// </summary>
        private void ProcessCrystal(CMCrystal curCrystal)
        {
            ConvertSiteOccupancies(curCrystal.Sites);
            curCrystal.MergeDuplicateSites(UserPreferences.AutoDetectHexagonalFractions);
            curCrystal.Generate();

            // Bonds are made only when the user preference asks for them on import.
            if (UserPreferences.AutoGenerateBondsOnFileImport) curCrystal.AutoGenerateBonds();
            curCrystal.RequestAutoScale();
        }

        /// <summary>
        /// True only when the first four characters are all capital letters A to Z; shorter strings
        /// are rejected.
        /// </summary>
        private bool IsControlCard(string cs)
        {
            if (cs.Length >= 4)
            {
                for (int i = 0; i < 4; i++)
                {
                    if (cs[i] < 'A' || cs[i] > 'Z')
                    {
                        return false;
                    }
                }

                return true;
            }

            return false;
        }

        private bool ReadPartLine(string line)
        {
            var utf8Line = line.ToUTF8(true);
            // Expects "PART n" with n an integer; any further fields on the line are ignored.
            var array = utf8Line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (array.Length < 2) return false;

            string controlCode;
            int partNumber;

            try
            {
                controlCode = array[0];
                partNumber = Convert.ToInt32(array[1], CultureInfo.InvariantCulture);
            }
            catch
            {
                return false;
            }

            // Returning to a part number already seen appends to its existing list rather than
            // starting a new one.
            CurrentSites = SiteArrayForPartNumber(partNumber);
            if (CurrentSites == null)
            {
                CurrentSites = AddSiteArrayWithPartNumber(partNumber);
            }

            return true;
        }

        /// <summary>
        /// Expects CELL, wavelength, a, b, c, alpha, beta, gamma; all seven numbers must parse or
        /// the method returns false.
        /// </summary>
        private bool ReadCellParametersLine(string line)
        {
            var utf8Line = line.ToUTF8(true);
            var array = utf8Line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (array.Length < 7) return false;

            string controlCode;
            double wavelength, x, y, z, a, b, g;

            try
            {
                controlCode = array[0];
                wavelength = Convert.ToDouble(array[1], CultureInfo.InvariantCulture);
                x = Convert.ToDouble(array[2], CultureInfo.InvariantCulture);
                y = Convert.ToDouble(array[3], CultureInfo.InvariantCulture);
                z = Convert.ToDouble(array[4], CultureInfo.InvariantCulture);
                a = Convert.ToDouble(array[5], CultureInfo.InvariantCulture);
                b = Convert.ToDouble(array[6], CultureInfo.InvariantCulture);
                g = Convert.ToDouble(array[7], CultureInfo.InvariantCulture);
            }
            catch
            {
                return false;
            }

            // Edges under 0.1 and angles outside 10 to 180 degrees are rejected, leaving the
            // previous cell values untouched.
            if (x < 0.1 || y < 0.1 || z < 0.1)
            {
                return false;
            }

            if (a < 10.0 || a > 180.0 || b < 10.0 || b > 180.0 || g < 10.0 || g > 180.0)
            {
                return false;
            }

            Crystal.A = x;
            Crystal.B = y;
            Crystal.C = z;
            Crystal.Alpha = a;
            Crystal.Beta = b;
            Crystal.Gamma = g;

            // The reciprocal cell and metric tensor are derived here so that anisotropic atom
            // lines can use AStar, BStar and CStar.
            Crystal.CalculateReciprocalCell();
            Crystal.CalculateMetricTensor();
            return true;
        }

        /// <summary>
        /// ZERR carries Z followed by six standard uncertainties; the first number is parsed but
        /// not stored, and the next six become the sigmas.
        /// </summary>
        private bool ReadCellErrorsLine(string line)
        {
            var utf8Line = line.ToUTF8(true);
            var array = utf8Line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (array.Length < 7) return false;

            string controlCode;
            double x, y, z, a, b, g, extra;

            try
            {
                controlCode = array[0];
                x = Convert.ToDouble(array[1], CultureInfo.InvariantCulture);
                y = Convert.ToDouble(array[2], CultureInfo.InvariantCulture);
                z = Convert.ToDouble(array[3], CultureInfo.InvariantCulture);
                a = Convert.ToDouble(array[4], CultureInfo.InvariantCulture);
                b = Convert.ToDouble(array[5], CultureInfo.InvariantCulture);
                g = Convert.ToDouble(array[6], CultureInfo.InvariantCulture);
                extra = Convert.ToDouble(array[7], CultureInfo.InvariantCulture);
            }
            catch
            {
                return false;
            }

            Crystal.SigmaA = y;
            Crystal.SigmaB = z;
            Crystal.SigmaC = a;
            Crystal.SigmaAlpha = b;
            Crystal.SigmaBeta = g;
            Crystal.SigmaGamma = extra;

            return true;
        }

        /// <summary>
        /// Sets the lattice letter from the absolute LATT code and passes the signed code back
        /// through iCode, so LoadData can use its sign.
        /// </summary>
        private bool ReadLatticeTypeLine(string line, ref int iCode)
        {
            var utf8Line = line.ToUTF8(true);
            var array = utf8Line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (array.Length < 2)
            {
                return false;
            }

            string controlCode;

            try
            {
                controlCode = array[0];
                iCode = Convert.ToInt32(array[1], CultureInfo.InvariantCulture);
                // Codes 1 to 7 map to P, I, R, F, A, B and C; e.g. -7 gives C with no centre of
                // symmetry.
                switch (Math.Abs(iCode))
                {
                    case 1:
                        Crystal.LatticeType = 'P';
                        break;

                    case 2:
                        Crystal.LatticeType = 'I';
                        break;

                    case 3:
                        Crystal.LatticeType = 'R';
                        break;

                    case 4:
                        Crystal.LatticeType = 'F';
                        break;

                    case 5:
                        Crystal.LatticeType = 'A';
                        break;

                    case 6:
                        Crystal.LatticeType = 'B';
                        break;

                    case 7:
                        Crystal.LatticeType = 'C';
                        break;

                    // Any other code, including 0, falls back to a primitive lattice.
                    default:
                        Crystal.LatticeType = 'P';
                        break;
                }
            }
            catch
            {
                return false;
            }

            return true;
        }

        private bool GetSymmetryLine(string line)
        {
            // Removes the card name and all spaces and tabs, so "SYMM -X, 1/2+Y, -Z" becomes
            // "-X,1/2+Y,-Z" before CMSpaceGroups.UpdateSymmCard rewrites it.
            string curLine = line.Replace("SYMM", "");

            curLine = curLine.Replace(" ", "");
            curLine = curLine.Replace("\t", "");

            var utf8Line = curLine.ToUTF8(true);
            string weirdString;
            CMSpaceGroups.UpdateSymmCard(utf8Line, out weirdString);
            var fixString = weirdString.FromUTF8();
            var op = new CMSymmetryOperator(fixString);

            // Always returns true; a malformed operator can only fail by throwing, which ends the
            // import through ImportData's handler.
            GEPs.Add(op);
            return true;
        }

        /// <summary>
        /// Appends every number after FVAR to FreeVars in order, so a second FVAR line continues
        /// the numbering from where the first stopped.
        /// </summary>
        private bool ReadFreeVarsLine(string line)
        {
            var utf8Line = line.ToUTF8(true);
            var vars = new double[15];

            var array = utf8Line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (array.Length < 1) return false;

            string controlCode;
            try
            {
                controlCode = array[0];
            }
            catch
            {
                return false;
            }

            // A value that fails to parse ends the method with false, but values stored before it
            // stay in FreeVars.
            for (int i = 0; i < array.Length - 1; i++)
            {
                try
                {
                    vars[i] = Convert.ToDouble(array[i + 1], CultureInfo.InvariantCulture);
                }
                catch
                {
                    return false;
                }

                if (NumFreeVars > 1024)
                {
                    Logger.Instance.Warn(string.Format("Error reading FreeVars, only 1024 is allowed"));
                    return false;
                }

                FreeVars[NumFreeVars++] = vars[i];
            }

            return true;
        }

        /// <summary>
        /// Reads "label sfac x y z [sof [U11 U22 U33 U23 U13 U12 | Uiso]]" and appends the new site
        /// to the current part's list.
        /// </summary>
        private bool ReadSiteLine(string line)
        {
            var curLine = line.Trim();
            // A trailing "=" marks a continuation: it is removed and the next non-empty line is
            // appended, which advances LineIndex past the lines consumed here.
            if (curLine.EndsWith("="))
            {
                curLine = curLine.Remove(curLine.Length - 1, 1);

                do
                {
                    line = Lines[LineIndex++];
                }
                while (line.Length == 0 && LineIndex < NumLines);
                curLine += line;
            }

            var utf8Line = curLine.ToUTF8(true);

            string label;
            CMUtils.CMVector pos;
            int partType;
            double x, y, z;
            double occupancy = 1.0;
            double ux = 0.0, uy = 0.0, uz = 0.0, uxy = 0.0, uyz = 0.0, uzx = 0.0;

            var array = utf8Line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // Label, element index and the three fractional coordinates are required; without them
            // the line aborts the import.
            if (array.Length < 5) return false;

            try
            {
                label = array[0];
                partType = Convert.ToInt32(array[1], CultureInfo.InvariantCulture);
                x = Convert.ToDouble(array[2], CultureInfo.InvariantCulture);
                y = Convert.ToDouble(array[3], CultureInfo.InvariantCulture);
                z = Convert.ToDouble(array[4], CultureInfo.InvariantCulture);
            }
            catch
            {
                return false;
            }

            pos = new CMVector(x, y, z);

            // Occupancy and displacement values are optional; parsing stops at the first missing
            // or bad field, so fields already read keep their values.
            try
            {
                occupancy = Convert.ToDouble(array[5], CultureInfo.InvariantCulture);
                ux = Convert.ToDouble(array[6], CultureInfo.InvariantCulture);
                uy = Convert.ToDouble(array[7], CultureInfo.InvariantCulture);
                uz = Convert.ToDouble(array[8], CultureInfo.InvariantCulture);
                uyz = Convert.ToDouble(array[9], CultureInfo.InvariantCulture);
                uzx = Convert.ToDouble(array[10], CultureInfo.InvariantCulture);
                uxy = Convert.ToDouble(array[11], CultureInfo.InvariantCulture);
            }
            catch
            {
            }

            string elementName;
            // An element index from 1 to the number of SFAC symbols picks that symbol; otherwise
            // the element is taken from the label.
            if (Elements != null && partType > 0 && partType <= Elements.Count)
            {
                elementName = Elements[partType - 1];
            }
            else
            {
                // Uses the label's first character plus a second letter in lower case, so "CL2"
                // gives "Cl", "Fe1" gives "Fe" and "C12" gives "C".
                string name = string.Empty;
                name += label[0];
                if (label.Length > 1)
                {
                    if (label[1] >= 'A' && label[1] <= 'Z')
                    {
                        name += char.ToLower(label[1]);
                    }
                    else if (label[1] >= 'a' && label[1] <= 'z')
                    {
                        name += label[1];
                    }
                }

                elementName = name.FromUTF8();
            }

            var newSite = new CMSite(elementName);
            newSite.Label = label.FromUTF8();
            var firstOccupant = newSite.Occupants.First();
            // The raw SHELX factor is stored here and converted later by ConvertSiteOccupancies.
            firstOccupant.Occupancy = occupancy;

            newSite.FracCoordinates = pos;

            // The token count decides how displacement is read: 5 or 6 fields give no ellipsoid, 7
            // an isotropic U, 12 an anisotropic tensor; any other count aborts.
            switch (array.Length)
            {
                case 5:
                    break;

                case 6:
                    break;

                // A positive Uiso above 0.001 is used directly; a value between 0 and 0.001 leaves
                // the site without an ellipsoid.
                case 7:
                    if (ux > 0.001f)
                    {
                        newSite.ThermalEllipsoid = CMThermalEllipsoid.CreateUIso(ux);
                    }
                    else if (ux < 0.0)
                    {
                        // A negative value from -0.5 to -5.0 rides on the last site in the current
                        // part, e.g. -1.2 with a previous Uiso of 0.05 gives 0.06; with no
                        // previous ellipsoid none is set.
                        if (ux <= -0.5 && ux >= -5.0 && CurrentSites.Count > 0)
                        {
                            var last = CurrentSites.LastOrDefault();
                            if (last != null && last.ThermalEllipsoid != null)
                            {
                                var te = last.ThermalEllipsoid;

                                double Uiso = te.UIso * -1.0 * ux;
                                newSite.ThermalEllipsoid = CMThermalEllipsoid.CreateUIso(Uiso);
                            }
                        }
                    }

                    break;

                // The six values are read in SHELX order U11, U22, U33, U23, U13, U12 and placed
                // into a symmetric 3x3 tensor.
                case 12:
                    var matrix = new CMMatrix(
                        ux, uxy, uzx,
                        uxy, uy, uyz,
                        uzx, uyz, uz);

                    newSite.ThermalEllipsoid = CMAnisotropicThermalEllipsoid.Create(matrix, Crystal.AStar, Crystal.BStar, Crystal.CStar);
                    break;

                default:
                    return false;
            }

            // Sites go to the list of the most recent PART, which decides which structures they
            // end up in.
            CurrentSites.Add(newSite);

            if (newSite.ThermalEllipsoid != null)
            {
                Crystal.HasEllipsoids = true;
            }

            return true;
        }

        /// <summary>
        /// Collects element symbols from a whole SFAC line; tokens longer than two characters, such
        /// as the card name itself or numeric scattering data, are skipped.
        /// </summary>
        private List<string> ElementsFromLine(string line)
        {
            var array = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            var elements = new List<string>();
            foreach (string s in array)
            {
                if (s.Length > 2)
                {
                    continue;
                }

                if (s.Length == 0)
                {
                    continue;
                }

                // Two-character tokens are case-normalised and kept only if both are letters, so
                // "CL" becomes "Cl" and "12" is dropped.
                if (s.Length > 1)
                {
                    var name = string.Empty;
                    name += char.ToUpper(s[0]);
                    name += char.ToLower(s[1]);
                    if (name[0] >= 'A' && name[0] <= 'Z' && name[1] >= 'a' && name[1] <= 'z')
                    {
                        elements.Add(name);
                    }
                }
                else
                {
                    // A single letter is kept exactly as written, including its case.
                    char c = char.ToUpper(s[0]);
                    if (c >= 'A' && c <= 'Z')
                    {
                        elements.Add(s);
                    }
                }
            }

            return elements;
        }

        /// <summary>
        /// Returns the list for a part number, or null when that part has not been seen.
        /// </summary>
        private List<CMSite> SiteArrayForPartNumber(int partNumber)
        {
            List<CMSite> siteArray;
            // The key is built the same way here and in AddSiteArrayWithPartNumber, so lookups and
            // inserts agree.
            var key = string.Format(CultureInfo.InvariantCulture, "{0}", partNumber);
            if (SiteArraysForPartNumbers.TryGetValue(key, out siteArray)) return siteArray;
            return null;
        }

        /// <summary>
        /// Creates an empty list for the part and registers it, replacing any existing entry under
        /// the same number.
        /// </summary>
        private List<CMSite> AddSiteArrayWithPartNumber(int partNumber)
        {
            var siteArray = new List<CMSite>();
            var key = string.Format(CultureInfo.InvariantCulture, "{0}", partNumber);
            SiteArraysForPartNumbers[key] = siteArray;
            return siteArray;
        }
    }
}
