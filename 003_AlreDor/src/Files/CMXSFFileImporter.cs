/*
 * Reads an XSF text file into crystals, molecules and 3D volumetric datasets. ImportData opens the
 * stream and calls LoadData, which splits the text into Lines and runs a block loop over the
 * shared LineIndex cursor, dispatching on each line's leading keyword to ReadCrystal,
 * ReadMolecule, SkipDataBlock or ReadDataset. Each reader consumes its block and steps back one
 * line when it meets a keyword that is not its own. PrimitiveVectors persists between blocks so
 * frames giving only coordinates reuse the last lattice; a 3D grid attaches to the first structure
 * read, which must be a crystal.
 */
using AlreDor.Model;
using AlreDor.Services;
using AlreDor.Utils;
using CMUtils;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace AlreDor.Files
{
    // https://www.xcrysden.org/doc/XSF.html

    public partial class CMXSFFileImporter : FileImporter
    {
        // This class attempts to read an XCrysDen Structure File (XSF)
        // and convert its contents for representation within ZalsaTor.
        // Based largely on "crystal.f90" in the XCrysDen source.

        StreamReader DataFile = null;
        /// <summary>
        /// Shared read position in Lines; every reader advances it, and LoadData resumes wherever
        /// the last reader stopped.
        /// </summary>
        int LineIndex;
        string[] Lines;
        int NumLines;

        /// <summary>
        /// Set when the file opens with ANIMSTEPS; the constructor starts it false and
        /// NumStructures at 1.
        /// </summary>
        bool IsAnimated;
        int NumStructures;
        /// <summary>
        /// The last PRIMVEC lattice vectors; the frames of an animation that give only PRIMCOORD
        /// keep them.
        /// </summary>
        CMVector[] PrimitiveVectors;

        const string CMXSFFileImporterNoteString = "Imported from an XCrysDen Structure File (XSF)";
        const string CMXSFFileImporterErrorString = "Error reading XCrystDen file!";

        public CMXSFFileImporter(bool withProgress) : base(null, withProgress)
        {
            IsAnimated = false;
            NumStructures = 1;
            LineIndex = 0;
        }

        public override bool Import(Stream stream, string name)
        {
            return ImportWithProgress(ImportData, stream, name);
        }

        public bool ImportData(Stream stream, string name)
        {
            try
            {
                FileName = name;
                // Disposing both here closes the caller's stream too.
                using (stream)
                using (DataFile = new StreamReader(stream))
                {
                    return LoadData();
                }
            }
            catch (Exception e)
            {
                // Exceptions are logged and the import reports false, including an index error
                // from a dataset header cut off at the end of the file.
                Logger.Instance.Warn(String.Format("Error importing XSF file: {0}", e.Message));
            }
            return false;
        }

        public override MemoryStream IconImage()
        {
            return GetIcon("xsf");
        }

        private bool LoadData()
        {
            if (DataFile.BaseStream.Length == 0)
                return false;

            SetProgressMessage("Preparing to read from an XCrysDen Structure file...");

            // The check runs before any text is read, and it rejects the data unless the reader's
            // encoding is the Encoding.UTF8 instance. Error and ErrorDetail carry the message.
            if (DataFile.CurrentEncoding != Encoding.UTF8)
            {
                Error = "Unable to read file!";
                ErrorDetail = string.Format("This file does not appear to contain any readable data. (ZalsaTor expects plain-text ASCII.)");
                return false;
            }

            // read all of the lines

            SetProgressMessage("Loading data...");

            var text = DataFile.ReadToEnd();
            Lines = text.Split(NewLineSeparators, StringSplitOptions.None);
            NumLines = Lines.Length;
            LineIndex = 0;

            // header

            string line = Lines[LineIndex++];
            line = line.Trim();
            // An optional first line "ANIMSTEPS n" marks an animation; "ANIMSTEPS 10" leaves "
            // 10", which parses as 10. A count below 1 or a non-number rejects the file.
            if (line.StartsWith("ANIMSTEPS"))
            {
                IsAnimated = true;
                line = line.Replace("ANIMSTEPS", "");
                string s = StringUtils.ToUTF8(line, true);
                if (!int.TryParse(s, out NumStructures))
                    return false;
                if (NumStructures < 1)
                    return false;
            }
            else
            {
                // Without ANIMSTEPS the first line is an ordinary keyword line, so the loop must
                // start from it.
                LineIndex = 0;
            }

            // read blocks

            int structureNumber = 0;

            while (LineIndex < NumLines)
            {
                line = Lines[LineIndex++];
                // Lines that match none of the keywords below, including blank ones, are passed
                // over.
                line = StringUtils.ToUTF8(line, true).Trim();
                if (line.StartsWith("#"))
                    continue; // comment

                CMStructure structure = null;

                if (line.StartsWith("CRYSTAL") || line.StartsWith("PRIMVEC") || line.StartsWith("PRIMCOORD"))
                {
                    // PRIMVEC and PRIMCOORD are stepped back so ReadCrystal reads the keyword
                    // itself. CRYSTAL stays consumed because ReadCrystal treats any other keyword
                    // as the end of its block and steps back over it. LoadData would then meet
                    // CRYSTAL again without end.
                    if (!line.StartsWith("CRYSTAL"))
                        LineIndex--;

                    structure = ReadCrystal(Lines);
                }
                else if (line.StartsWith("ATOMS"))
                {
                    structure = ReadMolecule(Lines);
                }
                else if (line.StartsWith("BEGIN_BLOCK_DATAGRID_2D")) // doesn't make sense in ZalsaTor's 3D environment
                {
                    SkipDataBlock(Lines);
                }
                else if (line.StartsWith("BEGIN_DATAGRID_3D"))
                {
                    // The text after the prefix becomes the title, so BEGIN_DATAGRID_3D_density
                    // gives "density".
                    string title = line.Replace("BEGIN_DATAGRID_3D_", "");
                    ReadDataset(title, Lines);
                }

                if (structure != null)
                {
                    Structures.Add(structure);

                    // In an animation, frame names are numbered from 1 and all frames but the
                    // first are hidden. Each later frame takes a clone of the first structure's
                    // plot centre. A single structure is just named after the file.
                    if (IsAnimated)
                    {
                        if (structureNumber > 0)
                            structure.Visible = false;
                        structure.Name = String.Format(CultureInfo.InvariantCulture, "{0} {1}", FileName, ++structureNumber);
                        if (Structures.Count > 1)
                        {
                            var first = Structures.First();
                            structure.PlotCentre = first.PlotCentre.Clone();
                        }
                    }
                    else
                    {
                        structure.Name = FileName;
                    }
                }
            }

            // Reaching the end of the lines returns true whether or not any structure was added.
            return true;
        }

        private void SkipDataBlock(string[] lines)
        {
            int numLines = lines.Length;
            while (LineIndex < numLines)
            {
                var line = lines[LineIndex++];
                line = line.Trim();

                // The END_BLOCK line itself is consumed, so the loop resumes after the skipped
                // block; without one, everything to the end of the file is skipped.
                if (line.StartsWith("END_BLOCK"))
                    return;
            }
        }

        private CMMolecule ReadMolecule(string[] lines)
        {
            int numLines = lines.Length;
            var molecule = FactoryService.NewMolecule();
            var atoms = new List<CMAtom>();
            int serialNum = 0;

            while (LineIndex < numLines)
            {
                string line = lines[LineIndex++];
                line = line.Trim();
                if (line.StartsWith("#"))
                    continue; // comment

                // ATOMS starts the next molecule, for example the next animation frame, and
                // BEGIN_BLOCK starts a data block. Either line is stepped back so LoadData calls
                // the matching reader.
                if (line.StartsWith("ATOMS") || line.StartsWith("BEGIN_BLOCK"))
                {
                    LineIndex--;
                    break;
                }

                string s = StringUtils.ToUTF8(line, true);

                int atomicNum = 0;
                CMVector position = new CMVector();
                string atomReference = String.Empty;

                var components = s.Split(LineSeparators, StringSplitOptions.RemoveEmptyEntries);
                // A line needs at least four tokens, the element then x y z. Shorter lines and
                // lines with unparsable coordinates are skipped, and tokens after z are ignored.
                if (components.Length >= 4)
                {
                    // A leading integer is looked up in CMElements as an atomic number; any other
                    // first token is taken as the element symbol.
                    if (int.TryParse(components[0], out atomicNum)) // element identified by {atomic-number}
                    {
                        atomReference = CMElements.SymbolForAtomicNumber(atomicNum);
                    }
                    else // element identified by {symbol}
                    {
                        atomReference = StringUtils.FromUTF8(components[0]);
                    }

                    try
                    {
                        position.X = Convert.ToDouble(components[1], CultureInfo.InvariantCulture);
                        position.Y = Convert.ToDouble(components[2], CultureInfo.InvariantCulture);
                        position.Z = Convert.ToDouble(components[3], CultureInfo.InvariantCulture);
                    }
                    catch
                    {
                        continue;
                    }
                }
                else
                {
                    continue;
                }

                var atom = new CMAtom(atomReference);

                // Labels number only accepted atoms, from 1: C1, C2, H3.
                atom.Label = String.Format(CultureInfo.InvariantCulture, "{0}{1}", atomReference, serialNum + 1);
                atom.FracCoordinates = position;
                // Molecule positions are Cartesian, so the same value fills both fields, with a
                // clone as the orthogonal copy.
                atom.OrthoCoordinates = position.Clone(); // it's a molecule

                atoms.Add(atom);

                serialNum++;
            }

            molecule.SetAtoms(atoms);
            molecule.Notes = CMXSFFileImporterNoteString;
            molecule.PreviewImage = new CMImage(PreviewImage());
            molecule.Generate();

            if (UserPreferences.AutoGenerateBondsOnFileImport)
            {
                molecule.AutoGenerateBonds();
            }

            return molecule;
        }

        /// <summary>
        /// Reads a periodic block: PRIMVEC (three lattice vectors), an optional CONVVEC (not
        /// needed), then PRIMCOORD: a line with the atom count, and one "symbol-or-number x y z"
        /// line per atom in Cartesian coordinates (forces after them are ignored). Another keyword
        /// ends the block and is left for the block loop. Returns null with no vectors or atoms.
        /// </summary>
        private CMCrystal ReadCrystal(string[] lines)
        {
            int numLines = lines.Length;
            var sites = new List<CMSite>();

            while (LineIndex < numLines)
            {
                string line = StringUtils.ToUTF8(lines[LineIndex++], true).Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                    continue;

                if (line.StartsWith("PRIMVEC"))
                {
                    // All three vector lines must exist; a PRIMVEC too close to the end of the
                    // file yields null.
                    if (LineIndex + 3 > numLines)
                        return null;
                    var vectors = new[] { ParseVector(lines[LineIndex]), ParseVector(lines[LineIndex + 1]), ParseVector(lines[LineIndex + 2]) };
                    LineIndex += 3;
                    if (vectors.Any(v => v == null))
                        return null;
                    // Replaced only when all three vectors parse.
                    PrimitiveVectors = vectors;
                }
                else if (line.StartsWith("CONVVEC"))
                {
                    // CONVVEC's three vector lines are skipped without being read.
                    LineIndex += 3;
                }
                else if (line.StartsWith("PRIMCOORD"))
                {
                    if (LineIndex >= numLines)
                        return null;
                    var count = StringUtils.ToUTF8(lines[LineIndex++], true).Split(LineSeparators, StringSplitOptions.RemoveEmptyEntries);
                    // Only the first token of the count line is used; any further number on that
                    // line is ignored.
                    if (count.Length < 1 || !int.TryParse(count[0], out int numAtoms))
                        return null;
                    // Reading stops after the declared count or at the end of the file, so a
                    // truncated list yields fewer sites without an error. A short or unparsable
                    // row rejects the whole block.
                    for (int i = 0; i < numAtoms && LineIndex < numLines; i++)
                    {
                        var components = StringUtils.ToUTF8(lines[LineIndex++], true).Split(LineSeparators, StringSplitOptions.RemoveEmptyEntries);
                        if (components.Length < 4)
                            return null;
                        string symbol = int.TryParse(components[0], out int atomicNum) ? CMElements.SymbolForAtomicNumber(atomicNum) : StringUtils.FromUTF8(components[0]);
                        var position = new CMVector();
                        try
                        {
                            position.X = Convert.ToDouble(components[1], CultureInfo.InvariantCulture);
                            position.Y = Convert.ToDouble(components[2], CultureInfo.InvariantCulture);
                            position.Z = Convert.ToDouble(components[3], CultureInfo.InvariantCulture);
                        }
                        catch
                        {
                            return null;
                        }
                        var site = new CMSite(symbol);
                        site.Label = String.Format(CultureInfo.InvariantCulture, "{0}{1}", symbol, i + 1);
                        site.FracCoordinates = position;    // Cartesian until the cell is known
                        sites.Add(site);
                    }
                    // The block ends right after the coordinates; no further keywords are read
                    // here.
                    break;
                }
                else
                {
                    LineIndex--;
                    break;
                }
            }

            if (PrimitiveVectors == null || sites.Count == 0)
                return null;

            var crystal = NewCrystal();
            if (!ApplyLatticeVectors(PrimitiveVectors, crystal))
                return null;
            // OriMat is set by ApplyLatticeVectors, which must run first; multiplying by its
            // inverse turns Cartesian positions into fractional ones. For a cubic cell with OriMat
            // diag(4, 4, 4), (2, 2, 0) becomes (0.5, 0.5, 0).
            CMMatrixMath.Invert(crystal.OriMat, out CMMatrix inverse);
            foreach (var site in sites)
                site.FracCoordinates = CMMatrixMath.MultiplyVector(inverse, site.FracCoordinates);
            crystal.SetSites(sites);
            crystal.Notes = CMXSFFileImporterNoteString;
            crystal.PreviewImage = new CMImage(PreviewImage());
            crystal.Generate();

            if (UserPreferences.AutoGenerateBondsOnFileImport)
            {
                crystal.AutoGenerateBonds();
            }

            return crystal;
        }

        private CMVector ParseVector(string line)
        {
            var s = StringUtils.ToUTF8(line, true);
            // Splits on spaces only. A line with fewer than three tokens, or a non-numeric one
            // parsed in the invariant culture, gives null; tokens after the third are ignored.
            var components = s.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

            if (components.Length >= 3)
            {
                var vector = new CMVector();
                try
                {
                    vector.X = Convert.ToDouble(components[0], CultureInfo.InvariantCulture);
                    vector.Y = Convert.ToDouble(components[1], CultureInfo.InvariantCulture);
                    vector.Z = Convert.ToDouble(components[2], CultureInfo.InvariantCulture);
                    return vector;
                }
                catch
                {
                    return null;
                }
            }
            else
            {
                return null;
            }
        }

        private long RemainingCharacters(string[] lines)
        {
            // Counts characters from the cursor to the end. Every value needs at least one
            // character, so a voxel count above this total cannot be in the file: 1000 characters
            // cannot hold a 20x20x20 grid of 8000 values.
            long count = 0;
            for (int i = LineIndex; i < lines.Length; i++)
                count += lines[i].Length;
            return count;
        }

        private CMIntVector ParseIntVector(string line)
        {
            var s = StringUtils.ToUTF8(line, true);
            // Same rules as ParseVector but for integers, with the line split on LineSeparators; a
            // token like 2.5 makes the result null.
            var components = s.Split(LineSeparators, StringSplitOptions.RemoveEmptyEntries);

            if (components.Length >= 3)
            {
                var vector = new CMIntVector();
                try
                {
                    vector.X = Convert.ToInt32(components[0], CultureInfo.InvariantCulture);
                    vector.Y = Convert.ToInt32(components[1], CultureInfo.InvariantCulture);
                    vector.Z = Convert.ToInt32(components[2], CultureInfo.InvariantCulture);
                    return vector;
                }
                catch
                {
                    return null;
                }
            }
            else
            {
                return null;
            }
        }

        private void ReadDataset(string title, string[] lines)
        {
            // XSF files typically define cubic volumes that don't represent the phase of space occupied
            // by a unit cell. And ZalsaTor doesn't yet provide a facility to assign a volumetric dataset
            // to a specific phase of space.

            // Hence we must extend the input range to accommodate the whole dataset. The enclosed voxels will appear
            // as a cube regardless of whether the rest of the crystal has a non-orthogonal structure.

            // If parts of the dataset extend outside the current unit cell, we just extend the plot
            // to accommodate the newly generated atoms.

            // It's assumed that a dataset will only appear after the relevant structure is defined in an earlier block.

            if (Structures.Count == 0)
                return;

            // The grid attaches only to the first structure. If there is none, or it is a
            // molecule, the grid is not read and LoadData passes over its lines, since they match
            // no reader.
            var structure = Structures.FirstOrDefault();
            if (structure == null || structure.IsMolecule)
                return;

            int numLines = lines.Length;

            // read header

            CMIntVector numVoxelsInData;
            // The header is the voxel counts, the origin, then three spanning vectors, each on its
            // own line.
            string line = lines[LineIndex++];
            numVoxelsInData = ParseIntVector(line);
            if (numVoxelsInData == null)
                return;

            CMVector fracOffset;
            line = lines[LineIndex++];
            fracOffset = ParseVector(line);
            if (fracOffset == null)
                return;

            CMVector[] fracVectors = new CMVector[3];

            fracVectors[0] = ParseVector(lines[LineIndex++]);
            if (fracVectors[0] == null)
                return;

            fracVectors[1] = ParseVector(lines[LineIndex++]);
            if (fracVectors[1] == null)
                return;

            fracVectors[2] = ParseVector(lines[LineIndex++]);
            if (fracVectors[2] == null)
                return;

            var crystal = (CMCrystal)structure;

            CMVector[] orthoVectors = new CMVector[3];

            for (int i = 0; i < 3; i++)
            {
                orthoVectors[i] = new CMVector(crystal.OriMat[0][i], crystal.OriMat[1][i], crystal.OriMat[2][i]);
                // Each spanning vector must be parallel to the matching lattice vector, column i
                // of OriMat; otherwise the error is recorded and the values are left unread.
                if (!CMVectorMath.VectorsAreParallel(orthoVectors[i], fracVectors[i]))
                {
                    Error = "Unable to import 3D dataset";
                    ErrorDetail = "Dataset bounding box must be parallel to crystal axes.";
                    return; // not interested
                }
            }

            // The origin plus the three spanning vectors gives the grid's far corner.
            var fracWidth = fracOffset.Clone();
            for (int i = 0; i < 3; i++)
            {
                fracWidth = CMVectorMath.Add(fracWidth, fracVectors[i]);
            }

            // ok, let's go and import a dataset

            var oMat = crystal.OriMat;
            CMUtils.CMMatrixMath.Invert(oMat, out var oInv);

            // Both corners are converted to fractional coordinates; a grid with origin (0, 0, 0)
            // spanning exactly the lattice vectors gives (0, 0, 0) and (1, 1, 1).
            var plotMin = CMUtils.CMMatrixMath.MultiplyVector(oInv, fracOffset);
            var plotMax = CMUtils.CMMatrixMath.MultiplyVector(oInv, fracWidth);

            var plotNone = CMVectorMath.ZeroVector();
            bool minIsNone = CMVectorMath.AreWithinTolerance(plotNone, plotMin, 1e-5);

            var plotOne = CMVectorMath.UnitVector();
            bool maxIsOne = CMVectorMath.AreWithinTolerance(plotOne, plotMax, 1e-5);

            bool voxelBlockIsCuboid = false;
            var numVoxels = numVoxelsInData.Clone();

            // For a grid spanning exactly one cell, the last point along each axis lies on the
            // cell's far face and that layer is dropped. A 5x5x5 file keeps 4x4x4 = 64 voxels.
            if (minIsNone && maxIsOne)
            {
                // simple block with same number of voxels as file dataset
                voxelBlockIsCuboid = true;
                plotMin = plotNone;
                plotMax = plotOne;
                numVoxels.X = numVoxelsInData.X - 1;
                numVoxels.Y = numVoxelsInData.Y - 1;
                numVoxels.Z = numVoxelsInData.Z - 1;
            }

            // Counts below 1, or totals that overflow int or exceed the characters left, abandon
            // the grid before anything is allocated.
            if (numVoxelsInData.X < 1 || numVoxelsInData.Y < 1 || numVoxelsInData.Z < 1)
                return;

            long numPlaneVoxels = (long)numVoxelsInData.X * numVoxelsInData.Y;
            if (numPlaneVoxels > int.MaxValue)
                return;

            long numDeclaredVoxels = numPlaneVoxels * numVoxelsInData.Z;
            if (numDeclaredVoxels > int.MaxValue || numDeclaredVoxels > RemainingCharacters(lines))
                return; // the file cannot hold this many values

            int numTotalVoxels = (int)numDeclaredVoxels;
            // Allocated at the file's full size even in the cuboid case, then trimmed below.
            double[] voxels = new double[numTotalVoxels];
            // Starts inverted so the first stored value sets both ends.
            CMRange range = new CMRange(double.MaxValue, double.MinValue);

            int voxelIndex = 0;
            while (voxelIndex < numTotalVoxels && LineIndex < numLines)
            {
                line = lines[LineIndex++];
                var compLines = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

                foreach (var compLine in compLines)
                {
                    if (compLine.Length > 0)
                    {
                        var compLineCleaned = StringUtils.ToUTF8(compLine, true);

                        double value;
                        // Tokens that do not parse are skipped without using up a voxel index.
                        if (double.TryParse(compLineCleaned, out value))
                        {
                            // The file lists X fastest, so the running count is turned back into
                            // (x, y, z) indices.
                            CMIntVector indices = CMVolumetricDataset.IndicesForVoxelNumber(voxelIndex++, numVoxelsInData, false); // XSF writes x fastest
                            if (voxelBlockIsCuboid)
                            {
                                // Values in the dropped far-face layer are not stored or counted
                                // in the range, but they still count towards the total read.
                                if (indices.X == numVoxels.X || indices.Y == numVoxels.Y || indices.Z == numVoxels.Z)
                                    continue;
                            }

                            // With counts (2, 3, 4), indices (1, 2, 3) land at 1*12 + 2*4 + 3 =
                            // 23. In the cuboid case the strides use the reduced counts, so every
                            // kept value falls below the trimmed length.
                            int offsetFromOriginalData =
                                indices.X * (numVoxels.Y * numVoxels.Z) +
                                indices.Y * numVoxels.Z + indices.Z; // the dataset's order: + Z a one-voxel offset, + Y a row, + X a plane

                            voxels[offsetFromOriginalData] = value;

                            if (value < range.Min)
                                range.Min = value;
                            if (value > range.Max)
                                range.Max = value;
                        }
                    }
                    // Once the declared count is reached, the rest of that line is dropped and
                    // both loops stop, leaving the cursor after that line for LoadData.
                    if (voxelIndex == numTotalVoxels)
                    {
                        break;
                    }
                }
            }

            if (voxelBlockIsCuboid) // need to remove elements that no longer fit within the voxelBlock
            {
                int numTrueVoxels = numVoxels.X * numVoxels.Y * numVoxels.Z;
                // Keeps the first X*Y*Z entries of the reduced counts, 64 of 125 in the example
                // above, which is exactly where the kept values were written.
                Array.Resize(ref voxels, numTrueVoxels);
            }

            var dataset = new CMVolumetricDataset(voxels, numVoxels, range);
            if (dataset == null)
                return;

            dataset.InputPlotRangeMin = plotMin;
            dataset.InputPlotRangeMax = plotMax;

            dataset.VoxelType = CMVolumeVoxelType.kVolumeVoxelTypeFloat;
            dataset.Threshold = new CMRange(0.5, 0.5);
            // The colour range is locked to the values just read.
            dataset.LockDataRange = true;
            dataset.DisplayMode = CMVolumeDisplayMode.kVolumeDisplayModeIsosurfaceColor; // make dataset selectable
            dataset.Opacity = 0.75;

            // if we've imported voxels outside of the unit cell, extend the plot range

            var newRangeMin = crystal.RangeMin.Clone();
            var newRangeMax = crystal.RangeMax.Clone();

            // The crystal's range only grows: each axis takes the smaller minimum and larger
            // maximum of its current range and the grid corners. A range maximum of 1 along x
            // becomes 1.5 for a grid reaching 1.5.
            for (int i = 0; i < 3; i++)
            {
                if (plotMin[i] < newRangeMin[i])
                    newRangeMin[i] = plotMin[i];
                if (plotMax[i] > newRangeMax[i])
                    newRangeMax[i] = plotMax[i];
            }

            crystal.RangeMin = newRangeMin;
            crystal.RangeMax = newRangeMax;

            if (newRangeMin.X < 0 || newRangeMin.Y < 0 || newRangeMin.Z < 0 ||
                newRangeMax.X > 0 || newRangeMin.Y > 0 || newRangeMin.Z > 0)
            {
                // When the condition holds, the lattice is regenerated over the new range, and the
                // plot is re-centred on the centre of gravity and resized.
                crystal.GenerateLatticeInRange();
                crystal.PlotCentre = crystal.CentreOfGravity();
                crystal.RedimensionPlot();
            }

            // now create atoms for voxels outside of the input range, if any...

            int numVoxelsOnInput = dataset.NumInputData.X * dataset.NumInputData.Y * dataset.NumInputData.Z;
            var dataInputVoxels = new CMVoxelRec[numVoxelsOnInput];

            double[] datasetVoxels = dataset.InputData;

            for (int i = 0; i < numVoxelsOnInput; i++)
            {
                CMVoxelRec voxel = default(CMVoxelRec);
                voxel.Value = (float)datasetVoxels[i];
                voxel.Selected = false;
                voxel.Visible = true;
                dataInputVoxels[i] = voxel;
            }

            dataset.Voxels = dataInputVoxels;
            dataset.NumVoxels = dataset.NumInputData.Clone();
            dataset.CreateVoxelsInRange(crystal.RangeMin, crystal.RangeMax);

            crystal.Datasets.Add(dataset);
        }

    }
}
