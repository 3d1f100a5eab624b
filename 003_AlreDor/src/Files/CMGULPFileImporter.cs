/*
 * Reads a plain-text lattice-simulation output log and turns each configuration in it into two
 * crystals, one for the input structure and one for the final structure. LoadData splits the text
 * into Lines and moves one shared cursor, LineIndex, through it: first to the configuration count,
 * then through every configuration's input block, then through every final block, so the file's
 * sections must appear in that order. Each private Get* helper parses one section starting at the
 * cursor, moves the cursor past what it read, and writes into whichever crystal the Crystal field
 * points to at that moment. After parsing, each crystal that has sites is merged, styled,
 * generated and added to Structures, and one of them is made visible.
 */
using AlreDor.Model;
using AlreDor.Utils;
using CMUtils;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace AlreDor.Files
{
    /// <summary>
    /// Parse state lives in fields shared by LoadData and its helpers instead of being passed
    /// between them, so helpers must be called only after Crystal and LineIndex are set.
    /// </summary>
    public class CMGULPFileImporter : FileImporter
    {
        /// <summary>
        /// Section headings are matched with StartsWith against trimmed lines, so each text,
        /// including its inner runs of spaces, must match the log exactly. Where a heading carries
        /// its value on the same line, the code strips the heading with Replace and parses what is
        /// left.
        /// </summary>
        private const string kNumberOfConfigurationsTitle = "Total number of configurations input =";
        private const string kSpacegroupCentrosymmetricTitle = "Space group (centrosymmetric)    :";
        private const string kSpacegroupNonCentrosymmetricTitle = "Space group (noncentrosymmetric) :";
        private const string kCellParametersTitle = "Cell parameters (Angstroms/Degrees):";
        /// <summary>
        /// Two column headings on one line. GetCellParametersAtLine uses this heading to switch to
        /// four-number rows and keep only the last two numbers of each row.
        /// </summary>
        private const string kFullCellParametersTitle = "Primitive cell parameters :            Full cell parameters :";
        private const string kOriginShiftTitle = "Shift of the origin              :";
        private const string kFractionalCoordinatesTitle = "Fractional coordinates of asymmetric unit :";
        private const string kFinalFractionalCoordinatesTitle = "Final asymmetric unit coordinates :";
        private const string kFinalFractionalCoordinatesTitle2 = "Final fractional coordinates of atoms :";
        private const string kFinalCellParametersTitle = "Final cell parameters and derivatives :";
        private const string kFinalNonPrimitiveCellParametersTitle = "Non-primitive lattice parameters :";
        private const string kFinalEnergyTitle = "Final energy =";
        private const string kElectrostaticPotentialTitle = "Electrostatic potential on a grid :";
        private const string kGridSizeTitle = "Grid size       =";
        private const string kGridNumberOfStepsTitle = "Number of steps =";
        /// <summary>
        /// Ends coordinate tables. It is compared with Equals against the untrimmed line, so any
        /// leading or trailing spaces keep it from matching and the table loop runs on.
        /// </summary>
        private const string kDividerLine = "--------------------------------------------------------------------------------";

        /// <summary>
        /// Reader over the imported stream. ImportData sets it and LoadData reads it once.
        /// </summary>
        private StreamReader DataFile;
        /// <summary>
        /// The crystal the Get* helpers write into. LoadData points it at the right input or final
        /// crystal before each pass that calls them.
        /// </summary>
        private CMCrystal Crystal;

        /// <summary>
        /// Parallel lists: entry i of each belongs to configuration i. The final pass copies
        /// symmetry from InputCrystals[i] into FinalCrystals[i].
        /// </summary>
        private List<CMCrystal> InputCrystals;
        private List<CMCrystal> FinalCrystals;

        /// <summary>
        /// Parsed from the configuration-count heading. It stays zero when the heading is missing,
        /// and the import then fails.
        /// </summary>
        private int NumConfigurations;

        /// <summary>
        /// Read cursor into Lines, shared by every parser. Each helper starts on the line after its
        /// heading and leaves the cursor after the last line it consumed.
        /// </summary>
        private int LineIndex;
        private string[] Lines;
        private int NumLines;

        /// <summary>
        /// Base name for the crystal names and for the potential dataset title.
        /// </summary>
        private string Name;

        /// <summary>
        /// Starts with no current crystal and empty lists. Only LoadData fills the lists.
        /// </summary>
        public CMGULPFileImporter(bool withProgress) : base(null, withProgress)
        {
            Crystal = null;
            InputCrystals = new List<CMCrystal>();
            FinalCrystals = new List<CMCrystal>();
            NumConfigurations = 0;
        }

        /// <summary>
        /// Passes ImportData, the stream and the name to ImportWithProgress.
        /// </summary>
        public override bool Import(Stream stream, string name)
        {
            return ImportWithProgress(ImportData, stream, name);
        }

        /// <summary>
        /// Both the stream and its reader are disposed on exit. Any exception thrown while parsing
        /// is logged as a warning and turned into a false result, for example indexing Lines past
        /// its end inside a helper that reads a fixed number of rows.
        /// </summary>
        public bool ImportData(Stream stream, string name)
        {
            Name = name;

            try
            {
                using (stream)
                using (var reader = DataFile = new StreamReader(stream))
                {
                    return LoadData();
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Warn($"Error importing GULP file: {e.ToString()}");
            }

            return false;
        }

        public override MemoryStream IconImage()
        {
            return GetIcon("gulp");
        }

        private bool LoadData()
        {
            // An empty stream fails without setting Error, unlike the encoding check below.
            if (DataFile.BaseStream.Length == 0)
            {
                return false;
            }

            SetProgressMessage("Preparing to read from a GULP file...");

            // If it's not a plain-text ASCII file, ZalsaTor doesn't know how to read it.
            if (DataFile.CurrentEncoding != Encoding.UTF8)
            {
                Error = "Unable to read file!";
                ErrorDetail = string.Format("This file does not appear to contain any readable data. (ZalsaTor expects plain-text ASCII.)");
                return false;
            }

            var data = DataFile.ReadToEnd();
            // Splitting with StringSplitOptions.None keeps blank lines, so the fixed line skips
            // inside the helpers count them too.
            Lines = data.Split(NewLineSeparators, StringSplitOptions.None);
            NumLines = Lines.Count();

            LineIndex = 0;

            // Inputs of fewer than three lines are rejected before any scanning.
            if (NumLines < 3)
            {
                return false;
            }

            // Find Number of configurations for each block
            while (LineIndex < NumLines)
            {
                string line = Lines[LineIndex++];
                // Only lines whose very first character is '*' count as comments, because this
                // check runs before Trim.
                if (line.StartsWith("*"))
                {
                    continue;                // Comment
                }
                line = line.Trim();
                if (line.Length < 1)
                {
                    continue;           // Skip blank lines
                }
                if (line.StartsWith(kNumberOfConfigurationsTitle))
                {
                    // For example, 'Total number of configurations input =   2' leaves '   2'.
                    // int.TryParse accepts the surrounding spaces and gives 2.
                    line = line.Replace(kNumberOfConfigurationsTitle, "");
                    string str = StringUtils.ToUTF8(line);
                    if (!int.TryParse(str, out NumConfigurations))
                    {
                        return false;
                    }
                    break;
                }
            }

            // Reached when the heading never appears, or when it states zero.
            if (NumConfigurations == 0)
            {
                Logger.Instance.Error($"Failed to load any configurations from a GULP file!");
                return false;
            }

            // Both crystals for every configuration are created up front, so the later passes can
            // index them by i.
            for (int i = 0; i < NumConfigurations; i++)
            {
                var inputCrystal = NewCrystal();
                var finalCrystal = NewCrystal();

                string name = Name;

                // Numbers are added only for files with more than one configuration. With the name
                // 'run' and two configurations, the crystals become 'run - 1 (input)', 'run - 1
                // (final)', 'run - 2 (input)' and 'run - 2 (final)'.
                if (NumConfigurations > 1)
                {
                    name += string.Format(CultureInfo.InvariantCulture, " - {0}", i+1);
                }

                inputCrystal.Name = name + " (input)";
                finalCrystal.Name = name + " (final)";

                inputCrystal.StringNotes = "Imported from GULP file (input structure)";
                finalCrystal.StringNotes = "Imported from GULP file (final structure)";

                InputCrystals.Add(inputCrystal);
                FinalCrystals.Add(finalCrystal);
            }

            SetProgressMessage(string.Format(CultureInfo.InvariantCulture, "Loading {0} configurations from GULP file", NumConfigurations));

            // Input pass. Each configuration consumes lines from the cursor up to its
            // fractional-coordinate table, which ends that configuration's scan, so the i-th table
            // found belongs to configuration i.
            for (int i = 0; i < NumConfigurations; i++)
            {
                Crystal = InputCrystals[i];

                // These flags only feed the warnings and the empty-site fallback below. A missing
                // space group leaves SpaceGroupSymbol as NewCrystal set it.
                bool hasSpacegroup = false;
                bool hasCellParam = false;
                bool hasAsymmetricUnit = false;

                while (LineIndex < NumLines)
                {
                    string line = Lines[LineIndex++];
                    if (line.StartsWith("*"))
                    {
                        continue;                // Comment
                    }
                    line = line.Trim();
                    if (line.Length < 1)
                    {
                        continue;           // Skip blank lines
                    }

                    if (line.StartsWith(kSpacegroupCentrosymmetricTitle) || line.StartsWith(kSpacegroupNonCentrosymmetricTitle))
                    {
                        GetSpacegroupAtLine(line);
                        hasSpacegroup = true;
                    }
                    else if (line.StartsWith(kOriginShiftTitle))
                    {
                        // A shift that cannot be parsed leaves OriginShift unchanged, and scanning
                        // goes on.
                        if (!GetOriginOffsetAtLine(line))
                        {
                            continue;
                        }
                    }
                    else if (line.StartsWith(kCellParametersTitle) || line.StartsWith(kFullCellParametersTitle))
                    {
                        // A later cell heading in the same block overwrites an earlier one, and a
                        // failed parse clears the flag even if an earlier parse succeeded.
                        hasCellParam = GetCellParametersAtLine(line);
                    }
                    else if (line.StartsWith(kFractionalCoordinatesTitle))
                    {
                        // The break happens whether or not the table parsed, so a malformed table
                        // still ends this configuration's input scan.
                        hasAsymmetricUnit = GetInputAsymmetricUnit();
                        break;
                    }
                }

                if (!hasSpacegroup)
                    Logger.Instance.WarnFormat("No spacegroup found for input crystal {0}", i);
                if (!hasCellParam)
                    Logger.Instance.WarnFormat("No cell parameters found for input crystal {0}", i);
                if (!hasAsymmetricUnit)
                    Logger.Instance.WarnFormat("No asymmetric unit found for input crystal {0}", i);

                // Without a cell or atoms the structure cannot be generated. No sites make the
                // generation pass skip this crystal and keep it from being chosen as the visible
                // one.
                if ((!hasCellParam) || (!hasAsymmetricUnit))
                {
                    Crystal.SetSites(new List<CMSite>());
                }
            }

            // Holds the energy text from the most recent final-energy heading. Each final
            // crystal's notes are written as the heading is read.
            string energy = null;

            // Get the final structure + electrostatic potential, if it exists
            for (int i = 0; i < NumConfigurations; i++)
            {
                CMCrystal input = InputCrystals[i];

                Crystal = FinalCrystals[i];

                // Final blocks carry no space-group line, so symmetry comes from the matching
                // input crystal. LatticeType must be set here because the cell-parameter branch
                // below tests it.
                Crystal.SpaceGroupSymbol = input.SpaceGroupSymbol;
                Crystal.LatticeType = input.LatticeType;
                Crystal.OriginShift = input.OriginShift;

                bool hasCellParameters = false;
                bool hasAtoms = false;

                // Scanning for one configuration stops only at an energy heading seen after its
                // atoms, or at the end of Lines.
                while (LineIndex < NumLines)
                {
                    string line = Lines[LineIndex++];
                    if (line.StartsWith("*"))
                    {
                        continue;                // Comment
                    }

                    line = line.Trim();
                    if (line.Length < 1)
                    {
                        continue;           // Skip blank lines
                    }

                    if (line.StartsWith(kFinalEnergyTitle))
                    {
                        // If we've already parsed the final structure, we're done.
                        if (hasAtoms)
                        {
                            // Stepping back one line lets the next configuration's scan start on
                            // this energy heading. Trace: configuration 1 has energy A, then its
                            // final cell, then its final coordinates, and energy B follows. At B,
                            // hasAtoms is true, so the cursor rewinds and configuration 2 records
                            // B.
                            LineIndex--;
                            break;
                        }

                        line = line.Replace(kFinalEnergyTitle, "");
                        energy = line.Trim();

                        // Notes are rebuilt from StringNotes each time, so when two energy
                        // headings come before the atoms, only the second one is kept.
                        string notes = Crystal.StringNotes;
                        notes += Environment.NewLine;
                        notes += string.Format(CultureInfo.InvariantCulture, "Final Energy: {0}", energy);
                        notes += Environment.NewLine;
                        Crystal.Notes = StringUtils.PlainTextToRtf(notes);
                    }
                    else if (line.StartsWith(kFinalFractionalCoordinatesTitle) || line.StartsWith(kFinalFractionalCoordinatesTitle2))
                    {
                        // Final rows are paired with input.Sites by order. A malformed final table
                        // aborts the whole import, unlike a malformed input table.
                        if (!GetFinalAsymmetricUnitWithInputSites(input.Sites))
                            return false;
                        hasAtoms = true;
                    }
                    else if (line.StartsWith(kFinalCellParametersTitle))
                    {
                        // Unless the lattice type is 'P' or the input crystal-system value is 6,
                        // this block is skipped. The cell then comes from the non-primitive block
                        // or, failing both, from the input crystal.
                        if (Crystal.LatticeType != 'P' && input.CrystalSystem != 6)
                            continue;

                        hasCellParameters = GetFinalCellParameters();
                    }
                    else if (line.StartsWith(kFinalNonPrimitiveCellParametersTitle))
                    {
                        // A malformed non-primitive block also aborts the whole import.
                        if (!GetFinalNonPrimitiveCellParameters())
                            return false;

                        hasCellParameters = true;
                    }
                    else if (line.StartsWith(kElectrostaticPotentialTitle))
                    {
                        // A broken grid is reported but does not stop the import. The cursor stays
                        // wherever the grid parse stopped.
                        if (!GetElectrostaticPotential())
                        {
                            ShowAlert("Error reading electrostatic potential!", "The structure is loaded without the potential grid.");
                        }

                    }
                }

                // Without final cell values, the final crystal reuses the input cell.
                if (!hasCellParameters)
                {
                    Logger.Instance.WarnFormat(CultureInfo.InvariantCulture, "No cell parameters found for final crystal {0}", i);
                    Crystal.A = input.A;
                    Crystal.B = input.B;
                    Crystal.C = input.C;
                    Crystal.Alpha = input.Alpha;
                    Crystal.Beta = input.Beta;
                    Crystal.Gamma = input.Gamma;
                }

                // No sites are copied from the input here. Whatever Sites holds decides below
                // whether this crystal is generated.
                if (!hasAtoms)
                {
                    Logger.Instance.WarnFormat(CultureInfo.InvariantCulture, "No asymmetric unit found for final crystal {0}", i);
                }
            }

            SetProgressMessage("Generating structure from GULP file");

            // Generation pass over each input/final pair, input first, so Structures receives them
            // in that order for each configuration.
            for (int i = 0; i < NumConfigurations; i++)
            {
                CMCrystal inputCrystal = InputCrystals[i];
                CMCrystal finalCrystal = FinalCrystals[i];

                var crystals = new List<CMCrystal> { inputCrystal, finalCrystal };
                foreach (var crystal in crystals)
                {
                    // Crystals with no sites (such as a single-point run's final crystal) are left
                    // out of Structures completely.
                    if (crystal.Sites.Count == 0)
                        continue;

                    // Merging runs before styling, so the occupant counts below include merged
                    // occupants.
                    crystal.MergeDuplicateSites(UserPreferences.AutoDetectHexagonalFractions);

                    foreach (var site in crystal.Sites)
                    {
                        // Three or more occupants get the beach-ball style, exactly two get
                        // two-tone, and one or none get the plain rendered style.
                        if (site.Occupants.Count > 2)
                            site.SphereStyle = CMSphereStyle.kSphereStyleRenderedBeachBall;
                        else if (site.Occupants.Count > 1)
                            site.SphereStyle = CMSphereStyle.kSphereStyleRenderedTwoTone;
                        else
                            site.SphereStyle = CMSphereStyle.kSphereStyleRendered;
                    }

                    crystal.Generate();

                    if (UserPreferences.AutoGenerateBondsOnFileImport)
                    {
                        crystal.AutoGenerateBonds();
                    }

                    crystal.PreviewImage = new CMImage(PreviewImage());
                    crystal.RequestAutoScale();
                    Structures.Add(crystal);

                    // Every added crystal starts hidden. The selection below turns exactly one
                    // back on.
                    crystal.Visible = false;
                }
            }

            // A final structure is preferred, and the first input structure with sites is used
            // only when no final crystal has any. The result is true exactly when some crystal was
            // shown, which also means Structures received at least one crystal.
            bool visibleStructure = false;

            foreach (var fc in FinalCrystals)
            {
                if (fc.Sites.Count > 0)
                {
                    fc.Visible = true;
                    visibleStructure = true;
                    break;
                }
            }

            if (!visibleStructure)
            {
                foreach (var ic in InputCrystals)
                {
                    if (ic.Sites.Count > 0)
                    {
                        ic.Visible = true;
                        visibleStructure = true;
                        break;
                    }
                }
            }

            return visibleStructure;
        }

        /// <summary>
        /// Strips whichever heading the line starts with, then converts the remaining symbol with
        /// CMSpaceGroups.ConvertSpacegroupSymbol.
        /// </summary>
        private void GetSpacegroupAtLine(string line)
        {
            string sgSymbol = null;

            if (line.StartsWith(kSpacegroupCentrosymmetricTitle))
            {
                line = line.Replace(kSpacegroupCentrosymmetricTitle, "");
            }
            else if (line.StartsWith(kSpacegroupNonCentrosymmetricTitle))
            {
                line = line.Replace(kSpacegroupNonCentrosymmetricTitle, "");
            }

            sgSymbol = line.Trim();

            // When conversion succeeds, both the symbol and LatticeType come from the converted
            // text, with LatticeType taken as its first character. When it fails, the trimmed raw
            // symbol is stored and LatticeType is left as it was. The latticeType value returned
            // by reference is not used.
            if (!string.IsNullOrEmpty(sgSymbol))
            {
                string symbol = StringUtils.ToUTF8(sgSymbol);
                int latticeType = 0;
                if (CMSpaceGroups.ConvertSpacegroupSymbol(ref symbol, ref latticeType))
                {
                    sgSymbol = StringUtils.FromUTF8(symbol);
                    Crystal.LatticeType = symbol[0];
                }
            }
            else
            {
                // A heading with no symbol falls back to 'P 1' without touching LatticeType.
                sgSymbol = "P 1";
            }

            Crystal.SpaceGroupSymbol = sgSymbol;
        }

        /// <summary>
        /// Reads three shift tokens after the heading and stores their negated fractions as
        /// OriginShift. A short or non-numeric token returns false before OriginShift is changed.
        /// </summary>
        private bool GetOriginOffsetAtLine(string line)
        {
            line = line.Replace(kOriginShiftTitle, "");
            string str = StringUtils.ToUTF8(line);

            var shift = new string[3];
            var parts = str.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 3)
            {
                return false;
            }

            shift[0] = parts[0];
            shift[1] = parts[1];
            shift[2] = parts[2];

            var offset = new CMVector();

            for (int i = 0; i < 3; i++)
            {
                // Any token whose first character is '0' is taken as zero without parsing.
                if (shift[i][0] == '0')
                {
                    offset[i] = 0.0;
                }
                else
                {
                    parts = shift[i].Split(new char[] { ' ', '/' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length < 2)
                    {
                        return false;
                    }
                    int num, den;
                    if (!int.TryParse(parts[0], out num))
                    {
                        return false;
                    }
                    if (!int.TryParse(parts[1], out den))
                    {
                        return false;
                    }
                    // The value is negated: '1/4' splits into 1 and 4 and gives -0.25, while
                    // '-1/2' gives 0.5. A token with no slash yields one part and fails above.
                    offset[i] = (-1.0 * num) / (1.0 * den);
                }
            }

            Crystal.OriginShift = offset;
            return true;
        }

        /// <summary>
        /// Skips the two lines after the heading, then reads six lines in the fixed order a, b, c,
        /// alpha, beta, gamma, taking the first number after the label on each. Crystal is written
        /// only after all six parse, so a failure leaves the cell untouched.
        /// </summary>
        private bool GetFinalCellParameters()
        {
            LineIndex++;
            LineIndex++;

            //       a =       5.10968

            string line = Lines[LineIndex++];
            // Removing '=' and every letter 'a' puts the number first: '      a =       5.10968'
            // leaves 5.10968 as the first token, and any later columns on the line are ignored.
            line = line.Replace("=", "");
            line = line.Replace("a", "");
            string str = StringUtils.ToUTF8(line).Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
            if (!double.TryParse(str, out double a))
            {
                return false;
            }

            //       b =       5.10968

            line = Lines[LineIndex++];
            line = line.Replace("=", "");
            line = line.Replace("b", "");
            str = StringUtils.ToUTF8(line).Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
            if (!double.TryParse(str, out double b))
            {
                return false;
            }

            //       c =       5.10968

            line = Lines[LineIndex++];
            line = line.Replace("=", "");
            line = line.Replace("c", "");
            str = StringUtils.ToUTF8(line).Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
            if (!double.TryParse(str, out double c))
            {
                return false;
            }

            //   alpha =      90.00000

            line = Lines[LineIndex++];
            line = line.Replace("=", "");
            // The whole word is removed rather than one letter, so no label text is left before
            // the number.
            line = line.Replace("alpha", "");
            str = StringUtils.ToUTF8(line).Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
            if (!double.TryParse(str, out double alpha))
            {
                return false;
            }

            //   beta  =      90.00000

            line = Lines[LineIndex++];
            line = line.Replace("=", "");
            line = line.Replace("beta", "");
            str = StringUtils.ToUTF8(line).Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
            if (!double.TryParse(str, out double beta))
            {
                return false;
            }

            //   gamma =      90.00000

            line = Lines[LineIndex++];
            line = line.Replace("=", "");
            line = line.Replace("gamma", "");
            str = StringUtils.ToUTF8(line).Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
            if (!double.TryParse(str, out double gamma))
            {
                return false;
            }

            Crystal.A = a;
            Crystal.B = b;
            Crystal.C = c;
            Crystal.Alpha = alpha;
            Crystal.Beta = beta;
            Crystal.Gamma = gamma;

            return true;
        }

        /// <summary>
        /// Skips one line after the heading, then reads all three lengths from one line and all
        /// three angles from the next. Crystal is written only when all six values parse.
        /// </summary>
        private bool GetFinalNonPrimitiveCellParameters()
        {
            LineIndex++;

            //   a =       5.10968  b =       5.10968  c =       5.10968 
            string line = Lines[LineIndex++];
            // Trace: '   a =       5.10968  b =       5.10968  c =       5.10968' loses '=' and
            // the letters a, b and c, leaving three tokens in a, b, c order.
            line = line.Replace("=", "");
            line = line.Replace("a", "");
            line = line.Replace("b", "");
            line = line.Replace("c", "");
            string str = StringUtils.ToUTF8(line);
            string[] parts = str.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 3)
            {
                return false;
            }
            if (!double.TryParse(parts[0], out double a))
            {
                return false;
            }
            if (!double.TryParse(parts[1], out double b))
            {
                return false;
            }
            if (!double.TryParse(parts[2], out double c))
            {
                return false;
            }

            //   alpha =      90.00000  beta  =      90.00000  gamma =      90.00000

            line = Lines[LineIndex++];
            line = line.Replace("=", "");
            line = line.Replace("alpha", "");
            line = line.Replace("beta", "");
            line = line.Replace("gamma", "");
            str = StringUtils.ToUTF8(line);
            parts = str.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 3)
            {
                return false;
            }
            if (!double.TryParse(parts[0], out double alpha))
            {
                return false;
            }
            if (!double.TryParse(parts[1], out double beta))
            {
                return false;
            }
            if (!double.TryParse(parts[2], out double gamma))
            {
                return false;
            }

            Crystal.A = a;
            Crystal.B = b;
            Crystal.C = c;
            Crystal.Alpha = alpha;
            Crystal.Beta = beta;
            Crystal.Gamma = gamma;

            return true;
        }

        /// <summary>
        /// Skips one line, then reads three rows, each holding a length and an angle: a with alpha,
        /// b with beta, c with gamma.
        /// </summary>
        private bool GetCellParametersAtLine(string theLine)
        {
            // Each row normally holds two numbers. Under the combined primitive/full heading it
            // holds four, and only the last two (the full-cell length and angle) are kept; the
            // first two are parsed into the discarded i.
            int numCols = 2;

            if (theLine.StartsWith(kFullCellParametersTitle))
            {
                numCols = 4;
            }

            LineIndex++;

            double a, b, c, d, e, f, i;

            string line = Lines[LineIndex++];
            // 'alpha =' must be removed before 'a =', because 'alpha =' ends in 'a =' and the
            // reverse order would leave 'alph' among the tokens. Four-column trace: 'a = 4.2 alpha
            // = 60.0 a = 5.9 alpha = 90.0' becomes 4.2, 60.0, 5.9, 90.0, so a is 5.9 and its angle
            // is 90.0.
            line = line.Replace("alpha =", "");
            line = line.Replace("a =", "");
            string str = StringUtils.ToUTF8(line);
            if (numCols == 4)
            {
                string[] parts = str.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 4)
                {
                    return false;
                }
                if (!double.TryParse(parts[0], out i))
                {
                    return false;
                }
                if (!double.TryParse(parts[1], out i))
                {
                    return false;
                }
                if (!double.TryParse(parts[2], out a))
                {
                    return false;
                }
                if (!double.TryParse(parts[3], out d))
                {
                    return false;
                }
            }
            else
            {
                string[] parts = str.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 2)
                {
                    return false;
                }
                if (!double.TryParse(parts[0], out a))
                {
                    return false;
                }
                if (!double.TryParse(parts[1], out d))
                {
                    return false;
                }
            }

            line = Lines[LineIndex++];
            line = line.Replace("beta  =", "");
            line = line.Replace("b =", "");
            str = StringUtils.ToUTF8(line);

            if (numCols == 4)
            {
                string[] parts = str.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 4)
                {
                    return false;
                }
                if (!double.TryParse(parts[0], out i))
                {
                    return false;
                }
                if (!double.TryParse(parts[1], out i))
                {
                    return false;
                }
                if (!double.TryParse(parts[2], out b))
                {
                    return false;
                }
                if (!double.TryParse(parts[3], out e))
                {
                    return false;
                }
            }
            else
            {
                string[] parts = str.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 2)
                {
                    return false;
                }
                if (!double.TryParse(parts[0], out b))
                {
                    return false;
                }
                if (!double.TryParse(parts[1], out e))
                {
                    return false;
                }
            }

            line = Lines[LineIndex++];
            line = line.Replace("gamma =", "");
            line = line.Replace("c =", "");
            str = StringUtils.ToUTF8(line);

            if (numCols == 4)
            {
                string[] parts = str.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 4)
                {
                    return false;
                }
                if (!double.TryParse(parts[0], out i))
                {
                    return false;
                }
                if (!double.TryParse(parts[1], out i))
                {
                    return false;
                }
                if (!double.TryParse(parts[2], out c))
                {
                    return false;
                }
                if (!double.TryParse(parts[3], out f))
                {
                    return false;
                }
            }
            else
            {
                string[] parts = str.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 2)
                {
                    return false;
                }
                if (!double.TryParse(parts[0], out c))
                {
                    return false;
                }
                if (!double.TryParse(parts[1], out f))
                {
                    return false;
                }
            }

            // All six values are assigned only after the three rows parse. The angles come from
            // the second kept number of each row.
            Crystal.A = a;
            Crystal.B = b;
            Crystal.C = c;

            Crystal.Alpha = d;
            Crystal.Beta = e;
            Crystal.Gamma = f;

            return true;
        }

        /// <summary>
        /// Skips five header lines after the heading, then reads one site per row until the divider
        /// line or the end of Lines.
        /// </summary>
        private bool GetInputAsymmetricUnit()
        {
            LineIndex += 5;
            string line;

            var sites = new List<CMSite>();

            while (LineIndex < NumLines)
            {
                line = Lines[LineIndex++];
                if (line.Equals(kDividerLine))
                {
                    break;
                }
                // A ' * ' marker between columns is blanked, so it does not become a token and
                // shift the columns that follow.
                line = line.Replace(" * ", "   ");
                string str = StringUtils.ToUTF8(line);

                string[] StrArr = str.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                // A row needs eight tokens: number, element, core/shell type, x, y, z, charge and
                // occupancy; the charge is parsed but not stored. Any short or non-numeric row
                // fails the whole table, and no sites are set.
                if (StrArr.Length < 8)
                {
                    return false;
                }
                if (!int.TryParse(StrArr[0], out int iD))
                {
                    return false;
                }
                string elementSymbol = StrArr[1];
                string coreshell = StrArr[2];
                if (!double.TryParse(StrArr[3], out double x))
                {
                    return false;
                }
                if (!double.TryParse(StrArr[4], out double y))
                {
                    return false;
                }
                if (!double.TryParse(StrArr[5], out double z))
                {
                    return false;
                }
                if (!float.TryParse(StrArr[6], out float charge))
                {
                    return false;
                }
                if (!float.TryParse(StrArr[7], out float occupancy))
                {
                    return false;
                }

                var coordinates = new CMVector(x, y, z);

                // Shell rows are dropped only after parsing, so a malformed shell row still fails
                // the table.
                if (coreshell[0] == 's')    // exclude brel shells
                {
                    continue;
                }

                var site = new CMSite(StringUtils.FromUTF8(elementSymbol), occupancy, coordinates, iD);

                sites.Add(site);
            }

            // An empty table returns false, which LoadData treats like a missing table and clears
            // the crystal's sites.
            if (sites.Count > 0)
            {
                Crystal.SetSites(sites);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Uses the same table layout as GetInputAsymmetricUnit but with seven tokens per row; the
        /// seventh is parsed as radius and not used. The final coordinates give the positions, and
        /// every other site property comes from the input sites.
        /// </summary>
        private bool GetFinalAsymmetricUnitWithInputSites(IList<CMSite> inputSites)
        {
            string line;

            LineIndex += 5;

            var sites = new List<CMSite>();

            int siteIdx = 0;

            while (LineIndex < NumLines)
            {
                line = Lines[LineIndex++];
                if (line.Equals(kDividerLine))
                {
                    break;
                }

                string str = StringUtils.ToUTF8(line);

                var StrArr = str.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (StrArr.Length < 7)
                {
                    return false;
                }
                if (!int.TryParse(StrArr[0], out int iD))
                {
                    return false;
                }
                var elementSymbol = StrArr[1];
                var coreshell = StrArr[2];
                if (!double.TryParse(StrArr[3], out double x))
                {
                    return false;
                }
                if (!double.TryParse(StrArr[4], out double y))
                {
                    return false;
                }
                if (!double.TryParse(StrArr[5], out double z))
                {
                    return false;
                }
                if (!float.TryParse(StrArr[6], out float radius))
                {
                    return false;
                }
                var coordinates = new CMVector(x, y, z);

                if (coreshell[0] == 's')    // exclude brel shells
                {
                    continue;
                }

                CMSite site;

                // The n-th kept core row is paired with inputSites[n]. The order lines up because
                // input sites are stored in row order with shells dropped and are not merged until
                // the generation pass, which runs after all parsing.
                if (inputSites != null && inputSites.Count > 0)
                {
                    var inputSite = inputSites[siteIdx++];

                    // Occupants, label, radius and colour come from the input site. Only
                    // FracCoordinates comes from this row.
                    var occupants = inputSite.Occupants.Clone();

                    site = new CMSite();
                    site.Occupants = occupants.ToList();
                    site.Label = inputSite.Label;
                    site.Radius = inputSite.Radius;
                    site.Color = inputSite.Color.Clone();
                    site.FracCoordinates = coordinates;
                }
                else
                {
                    // Without input sites, the site is built from the row's element symbol with
                    // occupancy 1.0.
                    site = new CMSite(StringUtils.FromUTF8(elementSymbol), 1.0, coordinates, iD);
                }

                sites.Add(site);
            }

            // Returns true once the loop ends, even with no rows. In that case the final crystal
            // gets an empty site list and is not generated.
            Crystal.SetSites(sites);

            return true;
        }

        /// <summary>
        /// Reads two header lines that give gridDimension and gridSize, then one 'x y z value' row
        /// per point. The values are attached to Crystal as a volumetric dataset together with a
        /// single (0 0 1) lattice plane.
        /// </summary>
        private bool GetElectrostaticPotential()
        {
            // skip a line
            LineIndex++;

            // grid size line
            string line = Lines[LineIndex++];
            line = line.Trim();

            CMIntVector gridDimension, gridSize;

            if (line.StartsWith(kGridNumberOfStepsTitle))
            {
                // Removing the 'X' separators turns '10 X 10 X 12' into three tokens, so
                // gridDimension becomes (10, 10, 12).
                line = line.Replace(kGridNumberOfStepsTitle, "");
                line = line.Replace("X", "");
                var str = StringUtils.ToUTF8(line);

                // see "example 26.23.gui"
                var parts = str.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 3)
                {
                    return false;
                }
                if (!int.TryParse(parts[0], out int x))
                {
                    return false;
                }
                if (!int.TryParse(parts[1], out int y))
                {
                    return false;
                }
                if (!int.TryParse(parts[2], out int z))
                {
                    return false;
                }
                gridDimension = new CMIntVector(x, y, z);
            }
            else
            {
                return false;
            }

            line = Lines[LineIndex++];
            line = line.Trim();

            if (line.StartsWith(kGridSizeTitle))
            {
                // Parsed the same way as the line above, but into gridSize, which sets how many
                // data rows the loop reads.
                line = line.Replace(kGridSizeTitle, "");
                line = line.Replace("X", "");
                var str = StringUtils.ToUTF8(line);

                // see "example 26.23.gui"
                var parts = str.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 3)
                {
                    return false;
                }
                if (!int.TryParse(parts[0], out int x))
                {
                    return false;
                }
                if (!int.TryParse(parts[1], out int y))
                {
                    return false;
                }
                if (!int.TryParse(parts[2], out int z))
                {
                    return false;
                }
                gridSize = new CMIntVector(x, y, z);
            }
            else
            {
                return false;
            }


            // skip 5 lines (header)
            LineIndex += 5;

            // Negative dimensions are rejected before their product is used as an array length.
            if (gridDimension.X < 0 || gridDimension.Y < 0 || gridDimension.Z < 0)
            {
                return false;
            }

            // each grid value is read from its own line
            long numGridPoints = (long)gridDimension.X * gridDimension.Y * gridDimension.Z;
            // The product is computed as a long so that large dimensions do not wrap, and it may
            // not exceed the lines left. For example, dimensions (10, 10, 12) need 1200 remaining
            // lines.
            if (numGridPoints > NumLines - LineIndex)
            {
                return false;
            }

            var elecPotential = new double[numGridPoints];
            if (elecPotential == null)
            {
                return false;
            }

            // Starts inverted, so the first stored value sets both Min and Max.
            var range = new CMRange(double.MaxValue, double.MinValue);
            int eIdx = 0;

            // One line is read for each index up to gridSize, in x-outer, z-inner order. Only rows
            // whose indices fall inside gridDimension are stored, and they fill elecPotential in
            // that same order.
            for (int x = 0; x < gridSize.X; x++)
            {
                for (int y = 0; y < gridSize.Y; y++)
                {
                    for (int z = 0; z < gridSize.Z; z++)
                    {
                        if (LineIndex >= NumLines)
                            return false;

                        line = Lines[LineIndex++];
                        string str = StringUtils.ToUTF8(line);

                        double elec = 0.0, r = 0.0;
                        double gx = 0.0, gy = 0.0, gz = 0.0;

                        var parts = str.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

                        var success = true;
                        // A row needs four numbers: a position, then the value. The position only
                        // builds gridPosition, which is not kept. Any bad row aborts the grid.
                        if (parts.Length < 4)
                        {
                            success = false;
                        }
                        else
                        {
                            if (!double.TryParse(parts[0], out gx))
                                success = false;

                            if (!double.TryParse(parts[1], out gy))
                                success = false;

                            if (!double.TryParse(parts[2], out gz))
                                success = false;

                            if (!double.TryParse(parts[3], out elec))
                                success = false;
                        }

                        if (!success)
                        {
                            Logger.Instance.WarnFormat("Error reading electrostatic potential grid at line: " + line);
                            return false;
                        }

                        var gridPosition = new CMVector(gx, gy, gz);

                        if (x < gridDimension.X && y < gridDimension.Y && z < gridDimension.Z)
                        {
                            elecPotential[eIdx++] = elec;
                            if (range.Min > elec) range.Min = elec;
                            if (range.Max < elec) range.Max = elec;
                        }
                    }
                }
            }

            // The dataset takes its shape from gridDimension and its value range from the observed
            // minimum and maximum. It is shown as a projection with a polar colour scale and a 0
            // to 1 threshold.
            var dataset = new CMVolumetricDataset(elecPotential, gridDimension, range);

            dataset.Title = Name;
            dataset.DisplayMode = CMVolumeDisplayMode.kVolumeDisplayModeProjection;
            dataset.Threshold = new CMRange(0, 1);
            dataset.ColorScale = CMVolumeColorScale.kVolumeColorScalePolar;

            // Replaces any datasets already on the crystal.
            Crystal.Datasets = new List<CMVolumetricDataset> { dataset };

            var latticePlane = new CMLatticePlane();
            var indices = new CMVector(0, 0, 1);
            latticePlane.Indices = indices;
            latticePlane.Opacity = 0.1;
            latticePlane.HasMoved = true;

            // The plane passes through the origin. Its normal is the normalized (0 0 1) index
            // vector multiplied by OriMat, and intercepts are computed before the plane list
            // replaces the crystal's existing planes.
            var matrix = Crystal.OriMat;
            var normal = CMVectorMath.Normalize(indices);
            latticePlane.SetNormalWithFracCoordinates(new CMVector(), CMMatrixMath.MultiplyVector(matrix, normal));
            Crystal.CalculateInterceptsForLatticePlane(latticePlane);

            Crystal.LatticePlanes = new List<CMLatticePlane> { latticePlane };

            return true;
        }
    }
}
