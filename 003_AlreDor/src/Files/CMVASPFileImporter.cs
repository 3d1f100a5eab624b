/*
 * Reads a plain-text crystal structure file into the inherited Structures list, including
 * multi-frame trajectories and volumetric grid data that may follow the atoms. Import runs
 * ImportData under the base class's progress wrapper, and ImportData reads the whole stream into
 * Lines. LoadData then walks Lines with the shared cursor LineIndex, which every helper advances
 * as it consumes lines. The first structure takes its lattice, symbols and counts from the header,
 * and later frames that start with a coordinate flag clone the first crystal and reuse
 * TemplateSymbols and TemplateSiteCounts. A line of exactly three integers switches to reading one
 * or two grids, which are attached to the first crystal, and then loading stops.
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
    /// Adds this format's parser on top of FileImporter, which supplies Structures, progress
    /// reporting, error fields and logging helpers.
    /// </summary>
    public class CMVASPFileImporter : FileImporter
    {
        /// <summary>
        /// Reader over the import stream; it is valid only inside ImportData's using block, which
        /// is where LoadData reads it.
        /// </summary>
        StreamReader DataFile;
        /// <summary>
        /// Default title for every volumetric dataset loaded; set to the import name.
        /// </summary>
        string DatasetName;
        /// <summary>
        /// Cursor into Lines shared by all parsing methods: each consumes a line by
        /// post-incrementing it, and LoadData and SkipBlankLines step it back to re-read a line.
        /// </summary>
        int LineIndex;
        string[] Lines;
        int NumLines;
        /// <summary>
        /// Count tokens from the most recent full header, kept so that template frames can rebuild
        /// the same atom list without a header of their own.
        /// </summary>
        string[] TemplateSiteCounts;
        /// <summary>
        /// Symbols matching TemplateSiteCounts by position, or null when the header had no symbol
        /// line and letters are substituted.
        /// </summary>
        string[] TemplateSymbols;
        /// <summary>
        /// Scale factor from the most recent header's second line; LoadNewCrystalWithTemplate
        /// multiplies Cartesian atom positions by it before converting them.
        /// </summary>
        double Scale;

        const string kVASPAugmentationOccupancyString = "augmentation occupancies";

        const int kVASPNumGlobalHeaderLines = 7;

        const int kVASPNumStructureHeaderLines = 1;

        /// <summary>
        /// Constructor.
        /// </summary>
        public CMVASPFileImporter(bool withProgress) : base(null, withProgress)
        {
            // LoadData resets LineIndex itself, so these starting values only matter before the
            // first import.
            Lines = null;
            LineIndex = 0;
            NumLines = 0;
            TemplateSiteCounts = null;
            TemplateSymbols = null;
        }

        /// <summary>
        /// FileImporter class override.
        /// </summary>
        public override bool Import(Stream stream, string name)
        {
            // ImportData is handed over as a delegate so that the base class can run it with
            // progress reporting, and its boolean result is passed straight back.
            return ImportWithProgress(ImportData, stream, name);
        }

        /// <summary>
        /// Main import routine.
        /// </summary>
        public bool ImportData(Stream stream, string name)
        {
            // Any exception thrown while reading or parsing, including int.Parse failures on count
            // lines, is logged as a warning and becomes a false return.
            try
            {
                FileName = name;
                // The stream is disposed here, so a caller must not use it after Import returns.
                using (stream)
                using (var r = DataFile = new StreamReader(stream))
                {
                    DatasetName = name;
                    // DataFile must already be assigned, because LoadData reads through it.
                    return LoadData();
                }
            }
            catch (Exception e)
            {
                // Only the exception message is logged; Error and ErrorDetail are not set on this
                // path.
                Logger.Instance.Warn(string.Format("Error importing VASP file: {0}", e.Message));
            }

            return false;
        }

        public override MemoryStream IconImage()
        {
            // Icon key handed to the base class lookup.
            return GetIcon("vasp");
        }

        /// <summary>
        /// Overall loop for loading VASP data
        /// </summary>
        bool LoadData()
        {
            // Check it has some data!
            if (DataFile.BaseStream.Length == 0)
                return false;

            // The file should have an encoding of UTF-8, which includes ASCII as a subset.
            // VASP does offer ASCII-only options, if you turn on high_prec = .FALSE. flag,
            // but let's not worry about that.
            if (DataFile.CurrentEncoding != Encoding.UTF8)
            {
                // The reader's CurrentEncoding must compare equal to Encoding.UTF8; otherwise the
                // import stops with this message and nothing is parsed.
                Error = "Unable to read file!";
                ErrorDetail = string.Format("This file does not appear to contain any readable data. (ZalsaTor expects plain-text ASCII.)");
                return false;
            }

            // Fully read the file and break up into lines.
            string contents = DataFile.ReadToEnd();
            // StringSplitOptions.None keeps blank lines, so each index in Lines is one physical
            // line and empty separators stay visible to the parsers.
            Lines = contents.Split(NewLineSeparators, StringSplitOptions.None);
            NumLines = Lines.Count();

            // Start the reading at the beginning of the file (i.e. line zero)
            LineIndex = 0;

            // Create the first dataset
            var theCrystal = LoadNewCrystalWithTemplate(null);
            // A null result means the first header or atom block could not be read; nothing is
            // added and the import reports failure.
            if (theCrystal == null)
                return false;

            // Iterate over datasets
            SkipBlankLines();
            // Each pass handles one block after the first structure: either a grid-size line or
            // another structure. Cancellation is checked only between blocks.
            while (LineIndex < NumLines && !UserCancelledImport())
            {
                // This line is read only to classify the block; for structures the cursor is
                // stepped back below.
                string line = Lines[LineIndex++].Trim();

                // Is this a volumetric data header? If so, load it.
                string temp = RemoveComments(StringUtils.ToUTF8(line));
                // Text after '!' is dropped before tokenising, so a trailing note does not change
                // the token count.
                string[] split = temp.Split(TrimCharacters, StringSplitOptions.RemoveEmptyEntries);
                // A line of exactly three integers such as "48 48 60" is a grid header. A frame
                // line such as "Direct configuration= 2" fails this test and is handled as a
                // structure.
                if (split.Length == 3 && int.TryParse(split[0], out int x) && int.TryParse(split[1], out int y) && int.TryParse(split[2], out int z))
                {
                    // Load the volumetric dataset
                    LoadVolumetricDataForCrystal(theCrystal, new CMIntVector(x, y, z));
                    // Grid data ends the import, so no structures after it are read.
                    break;
                }

                // Add crystal we've just worked on
                if (Structures.Count == 0)
                {
                    // The first crystal is added only once a second block shows up, and it gets
                    // its one-unit-cell range here because AddNewCrystal sets range limits only
                    // for later structures.
                    theCrystal.SetRangeLimitsToOneUnitCell();
                    AddNewCrystal(theCrystal);
                }

                // unread the first line of the structure
                this.LineIndex--;

                // Create a new atomic structure
                CMCrystal newCrystal = null;
                // An empty classified line leaves newCrystal null, which ends the loop below.
                if (temp.Length > 0)
                {
                    char c = temp[0];
                    // A first character of c/C/d/D is read as a "Cartesian" or "Direct" flag,
                    // which starts a frame sharing the first crystal's lattice. Anything else is
                    // treated as the title line of a full new header.
                    if (c == 'c' || c == 'C' || c == 'd' || c == 'D')
                        newCrystal = LoadNewCrystalWithTemplate(theCrystal);
                    else
                        newCrystal = LoadNewCrystalWithTemplate(null);
                }

                // Check if loading failed somewhere.
                if (newCrystal != null)
                    AddNewCrystal(newCrystal);
                else
                    break;

                // Announce progress if we can
                if (Structures.Count > 1)
                {
                    // Progress is the fraction of lines consumed so far.
                    double progress = 1.0 * this.LineIndex / this.NumLines;
                    // Average number of lines per structure so far, used to estimate the total
                    // count shown to the user.
                    double progressPerStructure = 1.0 * this.LineIndex / (1.0 * Structures.Count);
                    // For example, 300 lines consumed over 3 structures gives 100 lines each, so a
                    // 1000-line file is shown as 10 structures.
                    int numStructures = (int)System.Math.Ceiling(NumLines / progressPerStructure);
                    string message = string.Format("Loading structure {0} of {1}", Structures.Count, numStructures);
                    SetProgressMessage(message);
                    SetProgressAmount(progress);
                }
            }

            // If we loaded anything else OK (e.g. DOSCAR) then the crystal might have never been added.
            if (Structures.Count == 0)
            {
                // Reached when only one structure was read, or when grid data followed the first
                // structure; the crystal is added after its datasets were attached.
                AddNewCrystal(theCrystal);
            }

            // Progress is forced to complete however the loop ended.
            SetProgressAmount(1.0);
            return true;
        }

        /// <summary>
        /// Create a new crystal.
        /// </summary>
        CMCrystal LoadNewCrystalWithTemplate(CMCrystal templateCrystal)
        {
            // Allocate and initialise a new crystal structure

            CMCrystal newCrystal = null;
            // Both arrays are indexed in step: entry n of the symbols names the atoms counted by
            // entry n of the counts.
            string[] line_elementSymbols = null;
            string[] line_siteCounts = null;
            string line = string.Empty;
            string buffer;

            // Template frames keep the clone's lattice and reuse the saved counts and symbols, and
            // LineIndex must already point at the coordinate-flag line.
            if (templateCrystal != null)
            {
                // Use the previous lattice vectors
                newCrystal = (CMCrystal)templateCrystal.Clone();
                line_elementSymbols = this.TemplateSymbols;
                line_siteCounts = this.TemplateSiteCounts;
            }
            else
            {
                // Start a fresh crystal with its own vectors
                newCrystal = NewCrystal();

                // Load the three lattice vectors
                CMVector[] lattice = LoadLatticeVectors();
                // LoadLatticeVectors has already logged the reason for a null result.
                if (lattice == null)
                    return null;

                // Apply the new lattice vectors
                bool ok = ApplyLatticeVectors(lattice, newCrystal);
                if (ok == false)
                    return null;

                // Load element symbols
                line = RemoveComments(Lines[this.LineIndex++]);
                // This line is read as symbols, and every token must start with an ASCII letter
                // for it to count as a symbol line.
                line_elementSymbols = line.Split(TrimCharacters, StringSplitOptions.RemoveEmptyEntries);
                bool didLoadSymbols = true;
                foreach (string s in line_elementSymbols)
                {
                    string asciiText = StringUtils.ToUTF8(s);
                    if ((asciiText[0] >= 'A' && asciiText[0] <= 'Z') || (asciiText[0] >= 'a' && asciiText[0] <= 'z'))
                        continue;
                    didLoadSymbols = false;
                    break;
                }

                if (didLoadSymbols)
                {
                    // Load the counts line
                    line = Lines[this.LineIndex++];
                    // The line that follows the symbols holds one atom count per symbol.
                    line_siteCounts = line.Split(TrimCharacters, StringSplitOptions.RemoveEmptyEntries);

                    // If this count line is the same size as the symbol line, then we really loaded the symbols successfully
                    if (line_siteCounts.Length != line_elementSymbols.Length)
                        didLoadSymbols = false;
                }
                else
                {
                   // The warning is shown only while the first structure is being loaded, so
                   // trajectories do not repeat it.
                   if (Structures.Count == 0)
                   {
                        WindowLogger.Instance.InfoFormat("Warning: Loaded VASP file without finding element symbols. Dummy element symbols were assigned to the atoms, but you should edit these yourself.\\n");
                   }

                    // The line that failed the letter test was really the count line, so its
                    // tokens become the counts and the symbols stay null.
                    line_siteCounts = line_elementSymbols;
                    line_elementSymbols = null;
                }

                // Saved so that later template frames can reuse them through LoadData.
                this.TemplateSiteCounts = line_siteCounts;
                this.TemplateSymbols = line_elementSymbols;
            }

            // Every crystal starts with the file name; AddNewCrystal renames all but the first.
            newCrystal.Name = FileName;

            // Only the first character of this line is inspected, so "Direct", "direct" and "D"
            // all match.
            line = Lines[this.LineIndex++].Trim();
            buffer = RemoveComments(StringUtils.ToUTF8(line));

            // Is this a selective dynamics flag?
            char c = buffer[0];
            // A line starting with s/S is the selective-dynamics marker, and the coordinate flag
            // is on the line after it.
            if (c == 's' || c == 'S')
            {
                line = Lines[this.LineIndex++].Trim();
                buffer = RemoveComments(StringUtils.ToUTF8(line));
                c = buffer[0];
            }

            // Load up "Direct" / "Cartesian" / "Lattice" flag
            bool isDirectCoordinate = true;
            if (c == 'D' || c == 'd')
            {
                isDirectCoordinate = true;
            }
            else if (c == 'C' || c == 'c')
            {
                isDirectCoordinate = false;
            }
            else
            {
                Logger.Instance.WarnFormat(CultureInfo.InvariantCulture, "Invalid coordinate flag (\"{0}\") encountered at line {1}; should be either \"Direct\" or \"Cartesian\"", line, this.LineIndex);
                // Returning null here also makes LoadData stop reading further blocks.
                return null;
            }

            // Load up the atoms themselves
            CMMatrix matrix = newCrystal.OriMat;
            // The inverse of the orientation matrix maps scaled Cartesian positions into
            // fractional coordinates.
            CMMatrixMath.Invert(matrix, out CMMatrix inverse);

            List<CMSite> newAtoms = new List<CMSite>();
            int atomType = 0;
            // Each count token is one atom type, taken in file order, and its symbol sits at the
            // same index.
            foreach (var sc in line_siteCounts)
            {
                var siteCount = int.Parse(sc);
                string elementSymbol = "??";
                if (line_elementSymbols != null)
                {
                    elementSymbol = line_elementSymbols[atomType];
                }
                else
                {
                    // Without symbols, types are lettered: type 0 becomes "A", type 2 becomes "C"
                    // and type 25 becomes "Z". From 26 onwards the decimal index is used, for
                    // example "26".
                    if (atomType < 26)
                    {
                        string t = string.Empty;
                        t += Convert.ToChar(65 + atomType).ToString();
                        elementSymbol = StringUtils.FromUTF8(t);
                    }
                    else
                    {
                        string t = string.Format("{0}", atomType);
                        elementSymbol = StringUtils.FromUTF8(t);
                    }
                }

                // Create atom of this type, as many times as specified.
                for (int i = 0; i < siteCount; i++)
                {
                    // Each atom has its own line; only the first three tokens are read, so extra
                    // columns such as selective-dynamics flags are ignored.
                    line = Lines[this.LineIndex++];
                    string horseshit = RemoveComments(StringUtils.ToUTF8(line));
                    CMVector coord = new CMVector();
                    string[] atomline = horseshit.Split(TrimCharacters, StringSplitOptions.RemoveEmptyEntries);
                    if (atomline.Length >= 3)
                    {
                        try
                        {
                            coord.X = Convert.ToDouble(atomline[0], CultureInfo.InvariantCulture);
                            coord.Y = Convert.ToDouble(atomline[1], CultureInfo.InvariantCulture);
                            coord.Z = Convert.ToDouble(atomline[2], CultureInfo.InvariantCulture);
                        }
                        catch
                        {
                            Logger.Instance.WarnFormat(CultureInfo.InvariantCulture, "Error reading atomic coordinates at line {0} (\"{1}\")", this.LineIndex, line);
                            return null;
                        }
                    }
                    else
                    {
                        Logger.Instance.WarnFormat(CultureInfo.InvariantCulture, "Error reading atomic coordinates at line {0} (\" {1}\")", this.LineIndex, line);
                        return null;
                    }

                    // Create it
                    CMSite atom = new CMSite(elementSymbol);
                    // Labels are numbered from 1 within each type, so the second atom of "O" is
                    // labelled "O2".
                    atom.Label = string.Format(CultureInfo.InvariantCulture, "{0}{1}", elementSymbol, i + 1);
                    if (isDirectCoordinate == true)
                    {
                        // Direct coordinates are already fractional and are stored as read.
                        atom.FracCoordinates = coord;
                    }
                    else
                    {
                        // Cartesian positions get the same scale as the lattice vectors before the
                        // inverse matrix converts them to fractional coordinates.
                        atom.FracCoordinates = CMMatrixMath.MultiplyVector(inverse, CMVectorMath.CopyWithScale(coord, Scale));
                    }
                    newAtoms.Add(atom);
                }

                atomType++;
            }
            // The whole atom list replaces any sites the template clone carried.
            newCrystal.SetSites(newAtoms);

            return newCrystal;
        }

        /// <summary>
        /// Load the three lattice vectors from the current crystal file.
        /// See VASP Wiki at https://cms.mpi.univie.ac.at/wiki/index.php/Crystal_structure_input_(POSCAR)
        /// </summary>
        CMVector[] LoadLatticeVectors()
        {
            // A header needs at least five lines from the cursor: title, scale and three vectors.
            if (NumLines < this.LineIndex + 5)
                return null;        // not enough data!

            // Stage 0: Skip title line
            this.LineIndex++;

            // Line 2: Scaling constant, for this and all to follow
            string line = Lines[this.LineIndex++];
            string temp = RemoveComments(StringUtils.ToUTF8(line));
            double scale = 1.0;
            // The whole line, with any comment removed, must parse as one number, so a line such
            // as "1.0 1.0" fails.
            if (double.TryParse(temp, NumberStyles.Float, CultureInfo.InvariantCulture, out scale) == false)
            {
                Logger.Instance.ErrorFormat("Invalid scaling factor at line 2");
                return null;
            }
            // A zero or negative value is replaced by 1.0 before it is stored.
            if (scale <= 0.0) scale = 1.0;
            Scale = scale;

            // Line 3: lattice vector a
            line = Lines[this.LineIndex++];
            temp = RemoveComments(StringUtils.ToUTF8(line));
            CMVector a = new CMVector();
            string[] tokens = temp.Split(TrimCharacters, StringSplitOptions.RemoveEmptyEntries);
            // Exactly three tokens are required, so a line with a fourth token is rejected.
            if (tokens.Length == 3)
            {
                try
                {
                    a.X = Convert.ToDouble(tokens[0], CultureInfo.InvariantCulture);
                    a.Y = Convert.ToDouble(tokens[1], CultureInfo.InvariantCulture);
                    a.Z = Convert.ToDouble(tokens[2], CultureInfo.InvariantCulture);
                }
                catch
                {
                    Logger.Instance.ErrorFormat("Invalid lattice vector at line 3");
                    return null;
                }
            }
            else
            {
                Logger.Instance.ErrorFormat("Invalid lattice vector at line 3");
                return null;
            }
            // The vectors are scaled here; Cartesian positions are scaled by Scale as they are read.
            a = CMVectorMath.CopyWithScale(a, scale);

            // Line 4: lattice vector b
            line = Lines[this.LineIndex++];
            temp = RemoveComments(StringUtils.ToUTF8(line));
            CMVector b = new CMVector();
            tokens = temp.Split(TrimCharacters, StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length == 3)
            {
                try
                {
                    b.X = Convert.ToDouble(tokens[0], CultureInfo.InvariantCulture);
                    b.Y = Convert.ToDouble(tokens[1], CultureInfo.InvariantCulture);
                    b.Z = Convert.ToDouble(tokens[2], CultureInfo.InvariantCulture);
                }
                catch
                {
                    Logger.Instance.ErrorFormat("Invalid lattice vector at line 4");
                    return null;
                }
            }
            else
            {
                Logger.Instance.ErrorFormat("Invalid lattice vector at line 4");
                return null;
            }
            b = CMVectorMath.CopyWithScale(b, scale);

            // Line 5: lattice vector c
            line = Lines[this.LineIndex++];
            temp = RemoveComments(StringUtils.ToUTF8(line));
            CMVector c = new CMVector();
            tokens = temp.Split(TrimCharacters, StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length == 3)
            {
                try
                {
                    c.X = Convert.ToDouble(tokens[0], CultureInfo.InvariantCulture);
                    c.Y = Convert.ToDouble(tokens[1], CultureInfo.InvariantCulture);
                    c.Z = Convert.ToDouble(tokens[2], CultureInfo.InvariantCulture);
                }
                catch
                {
                    Logger.Instance.ErrorFormat("Invalid lattice vector at line 5");
                    return null;
                }
            }
            else
            {
                Logger.Instance.ErrorFormat("Invalid lattice vector at line 5");
                return null;
            }
            c = CMVectorMath.CopyWithScale(c, scale);

            // Order a, b, c is what ApplyLatticeVectors receives.
            CMVector[] lattice = new CMVector[3]{ a, b, c };
            return lattice;
        }

        /// <summary>
        /// Finish up loading a crystal.
        /// </summary>
        void AddNewCrystal(CMCrystal newCrystal)
        {
            string notes = "Imported from VASP file";
            // The first structure in Structures acts as the base; when it exists, this crystal is
            // a later frame.
            CMCrystal baseCrystal = (CMCrystal)Structures.FirstOrDefault();
            if (baseCrystal != null)
            {
                // A third structure from "POSCAR" is named "POSCAR3", hidden, and given the notes
                // suffix " (structure 3)".
                newCrystal.Name = baseCrystal.Name + string.Format("{0}", Structures.Count + 1);
                newCrystal.Visible = false;
                newCrystal.SetRangeLimitsToOneUnitCell();
                notes += string.Format(" (structure {0})", Structures.Count + 1);
            }
            newCrystal.Notes = notes;
            newCrystal.PreviewImage = new CMImage(PreviewImage());

            // Generate runs before the optional bond generation.
            newCrystal.Generate();

            if (UserPreferences.AutoGenerateBondsOnFileImport)
            {
                newCrystal.AutoGenerateBonds();
            }

            // Later frames copy the base's plot centre, so all frames share one view point.
            if (baseCrystal != null)
                newCrystal.PlotCentre = baseCrystal.PlotCentre.Clone();

            Structures.Add(newCrystal);
        }

        /// <summary>
        /// If this crystal has a volumetric dataset attached, load it.
        /// </summary>
        void LoadVolumetricDataForCrystal(CMCrystal theCrystal, CMIntVector numData)
        {
            SetProgressMessage("Loading volumetric dataset");
            // Progress jumps to the fraction of lines already consumed before the grid is read.
            SetProgressAmount(1.0 * this.LineIndex / this.NumLines);

            // Load up a seed dataset.
            CMVolumetricDataset ds = LoadVolumetricDataset(numData);
            if (ds != null)
            {
                List<CMVolumetricDataset> datasets = new List<CMVolumetricDataset>();
                datasets.Add(ds);
                // Titles are chosen by exact file-name match; any other name keeps DatasetName as
                // the title set by LoadVolumetricDataset.
                if (FileName.Equals("CHGCAR") || FileName.Equals("CHG") || FileName.Equals("PARCHG"))
                {
                    ds.Title = "Charge Density";
                }
                else if (FileName.Equals("ELFCAR"))
                {
                    ds.Title = "Electron Localization";
                }

                // Attempt to see if there's a second dataset
                bool secondDatasetFollowing = false;
                // Scans forward for a line whose three integers equal the first grid size; lines
                // with other token counts, such as augmentation occupancy rows, are skipped.
                while (this.LineIndex < this.NumLines)
                {
                    string line = Lines[this.LineIndex++];
                    string temp = RemoveComments(StringUtils.ToUTF8(line));
                    CMIntVector num = new CMIntVector();
                    string[] tokens = temp.Split(TrimCharacters, StringSplitOptions.RemoveEmptyEntries);
                    if (tokens.Length == 3)
                    {
                        try
                        {
                            num.X = Convert.ToInt32(tokens[0], CultureInfo.InvariantCulture);
                            num.Y = Convert.ToInt32(tokens[1], CultureInfo.InvariantCulture);
                            num.Z = Convert.ToInt32(tokens[2], CultureInfo.InvariantCulture);
                            if (CMVectorMath.AreEqual(numData, num))
                            {
                                secondDatasetFollowing = true;
                                break;
                            }
                        }
                        catch
                        {
                            // A three-token line that is not all integers ends the search without
                            // a second dataset.
                            secondDatasetFollowing = false;
                            break;
                        }
                    }
                }

                // Load a second dataset!
                if (secondDatasetFollowing)
                {
                    SetProgressMessage("Loading second volumetric dataset");
                    SetProgressAmount(1.0 * this.LineIndex / this.NumLines);
                    CMVolumetricDataset ds2 = LoadVolumetricDataset(numData);
                    if (ds2 != null)
                    {
                        datasets.Add(ds2);
                        // In a CHGCAR the second grid is taken as magnetization, and the first is
                        // retitled as total charge.
                        if (FileName.Equals("CHGCAR"))
                        {
                            ds2.Title = "Magnetization Density";
                            ds.Title = "Total Charge Density";
                        }
                        else
                            ds2.Title = "Second Dataset";
                    }
                }

                // The grids are attached to the crystal passed in, which LoadData always gives as
                // the first structure.
                theCrystal.Datasets = datasets;
            }
        }

        /// <summary>
        /// Load one volumetric dataset.
        /// </summary>
        CMVolumetricDataset LoadVolumetricDataset(CMIntVector numData)
        {
            // Check the grid dimensions: each value needs at least one character of the remaining text
            if (numData.X <= 0 || numData.Y <= 0 || numData.Z <= 0 ||
                (double)numData.X * numData.Y * numData.Z > RemainingCharacterCount())
            {
                Logger.Instance.Warn(string.Format("Invalid volumetric grid size ({0} x {1} x {2}) in VASP file at line {3}", numData.X, numData.Y, numData.Z, this.LineIndex));
                return null;
            }

            // Initialize scanning variables
            int problemLine = -1;
            // The size check above multiplies in double so that large dimensions cannot wrap
            // around before the comparison.
            double[] d = new double[numData.X * numData.Y * numData.Z];
            // The range starts inverted so that the first value read sets both ends.
            CMRange range = new CMRange(double.MaxValue, double.MinValue);

            // A convoluted way of extracting a double at a time from the matrix
            // Note that VASP's axis order is backwards to Zalsator: it expects j to increment most slowly and k to increment fastest
            string line = Lines[this.LineIndex++];
            // One scanner per line; a new one is created whenever the current line runs out of
            // values.
            CMScanner scanner = new CMScanner(line.TrimStart(TrimCharacters), true);
            // Values are read with i varying fastest and stored with k fastest; for a 2×3×4 grid
            // the second value read (i=1, j=0, k=0) goes to index 12.
            for (int k = 0; k < numData.Z; k++)
            {
                for (int j = 0; j < numData.Y; j++)
                {
                    for (int i = 0; i < numData.X; i++)
                    {
                        double t = 0.0;
                        if (!scanner.hasNextDouble())
                        {
                            // At the end of the text only the innermost loop breaks, so later
                            // cells keep the array's default of zero and are left out of the
                            // range.
                            if (this.LineIndex >= NumLines)
                                break;

                            line = Lines[this.LineIndex++];
                            scanner = new CMScanner(line.TrimStart(TrimCharacters), true);
                        }

                        try
                        {
                            t = scanner.nextDouble();
                        }
                        catch (Exception e)
                        {
                            Logger.Instance.Warn(string.Format("Error reading volumetric value in line {0}: {1}", this.LineIndex, e.Message));
                            t = 0.0;
                            // problemLine keeps the zero-based index of the first line that failed
                            // to read, and later failures do not change it.
                            if (problemLine < 0) problemLine = this.LineIndex - 1;
                        }

                        int index = i * numData.Y * numData.Z + j * numData.Z + k;
                        d[index++] = t;

                        // keep track of the minimum and maximum data points
                        if (range.Min > t) range.Min = t;
                        if (range.Max < t) range.Max = t;
                    }
                }
            }

            /// Create a new dataset
            CMVolumetricDataset newDataset = new CMVolumetricDataset(d, numData, range);

            // give it a title (same as the filename)
            newDataset.Title = DatasetName;

            // specify a display mode which looks good
            double threshold = 0.5;
            if (range.Max > range.Min)
            {
                double median = newDataset.Median();
                // The threshold is the median's relative position in the range; with a minimum of
                // 0, a maximum of 10 and a median of 2 it is 0.2. An all-equal grid keeps 0.5.
                threshold = (median - range.Min) / (range.Max - range.Min);
            }
            newDataset.DisplayMode = CMVolumeDisplayMode.kVolumeDisplayModeIsosurfaceGradient;
            newDataset.Threshold = new CMRange(threshold, threshold);
            // The data range is locked and colours are not remapped, so the stored range stays as
            // computed here.
            newDataset.LockDataRange = true;
            newDataset.RemapColourScale = false;

            // report any data errors
            if (problemLine >= 0)
            {
                Logger.Instance.Warn(string.Format("Error reading volumetric data from VASP file, starting at line {0}", 1 + problemLine));

                // The line is reported as 1-based, and the alert is shown once per dataset however
                // many values failed.
                ShowAlert("Invalid data detected", string.Format("Warning: this file contains one or more invalid data values, starting at line {0}. Offending data points have been reset to zero.", 1 + problemLine));
            }

            return newDataset;
        }

        /// <summary>
        /// Counts the characters left from the cursor, plus one per line for its separator, as an
        /// upper bound on how many values the remaining text can hold.
        /// </summary>
        long RemainingCharacterCount()
        {
            long count = 0;
            for (int n = this.LineIndex; n < this.NumLines; n++)
                count += Lines[n].Length + 1;
            return count;
        }

        string RemoveComments(string line)
        {
            // Everything from the first '!' onwards is dropped, so "Direct ! frac" becomes "Direct
            // ". A '!' at position 0 leaves the line unchanged.
            int pos = line.IndexOf("!");
            if (pos > 0)
                line = line.Substring(0, pos);

            return line;
        }

        /// <summary>
        /// Moves LineIndex to the first line holding a character above a space, or to NumLines if
        /// every remaining line is blank.
        /// </summary>
        void SkipBlankLines()
        {
            while (this.LineIndex < this.NumLines)
            {
                // Read line
                string line = Lines[this.LineIndex++];

                // Is it blank
                if (string.IsNullOrEmpty(line))
                    continue;

                // Check if it only contains a control characters
                bool isBlank = true;
                string temp = StringUtils.ToUTF8(line, false);
                for (int i = 0; i < line.Length; i++)
                {
                    // Spaces, tabs and other control characters count as blank.
                    if (temp[i] > ' ')
                    {
                        isBlank = false;
                        break;
                    }
                }
                if (!isBlank)
                {
                    // Stepping back leaves the non-blank line for the caller to read.
                    this.LineIndex--;
                    return;
                }
            }
        }
    }
}
