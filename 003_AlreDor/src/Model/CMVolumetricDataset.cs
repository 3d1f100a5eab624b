/*
 * Holds a 3D grid of scalar values read from several text voxel formats, cuts a window of voxels
 * out of it for a requested plot range, and hands that window to a graphics volume for surface and
 * point-cloud rendering. The import methods overwrite NumInputData, InputDataRange, Title and
 * Threshold and return the flat array without storing it in InputData. CreateVoxelsInRange then
 * fills NumVoxels and Voxels from InputData. The selection, visibility and analysis methods walk
 * Voxels in x-slowest, z-fastest order. Whether InputPlotRangeMin/Max equal (0,0,0) and (1,1,1)
 * decides if the data is treated as periodic, which changes voxel size, voxel origin and how the
 * window is built. Rendering goes through CreateGraphicsSurface, CompleteVolume and then the
 * preview and main-view completion calls, and regenerating a surface clears the completion flags.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Media3D;
using AlreDor.Files;
using CMUtils;
using CMUtils.Internal;

namespace AlreDor.Model
{
    public partial class CMVolumetricDataset : CMIClone<CMVolumetricDataset>, CMIRedBlueStereo
    {
        #region Global Defaults
        /// <summary>
        /// Process-wide defaults that the parameterless constructor reads into each new instance;
        /// changing them affects only datasets created afterwards.
        /// </summary>
        public static CMVolumeDisplayMode DefaultVolumeDisplayMode { get; set; }
        public static CMVolumeColorScale DefaultVolumeColorScale { get; set; }
        /// <summary>
        /// The constructor takes the default colours through Clone(), and the null-conditional call
        /// leaves an instance colour null when its default is null.
        /// </summary>
        public static CMColor DefaultVolumeMinSurfaceColor { get; set; }
        public static CMColor DefaultVolumeMaxSurfaceColor { get; set; }
        public static CMColor DefaultVolumeTruncationColor { get; set; }
        public static double DefaultVolumeMinThreshold { get; set; }
        public static double DefaultVolumeMaxThreshold { get; set; }
        public static double DefaultVolumePointSize { get; set; }
        public static double DefaultVolumeOpacity { get; set; }
        public static bool DefaultLockDataRange { get; set; }
        public static bool DefaultRemapColorScale { get; set; }
        public static bool DefaultShowAbsoluteValues { get; set; }
        public static bool DefaultShowSaturation { get; set; }
        #endregion

        #region Public Properties
        /// <summary>
        /// Replaced by the file name (without extension) on a successful file import; the DEN
        /// importer also appends the 1-based column number.
        /// </summary>
        public string Title { get; set; }
        public bool Visible { get; set; }
        public CMVolumeVoxelType VoxelType { get; set; }
        public CMVolumeDisplayMode DisplayMode { get; set; }
        public CMVolumeColorScale ColorScale { get; set; }
        public CMColor MaxSurfaceColor { get; set; }
        public CMColor MinSurfaceColor { get; set; }
        public CMColor TruncationColor { get; set; }
        /// <summary>
        /// Holds fractions of the adjusted data range rather than data values; RegenerateVolume and
        /// the analysis methods turn it into absolute iso values.
        /// </summary>
        public CMRange Threshold { get; set; }
        public double PointSize { get; set; }
        public double Opacity { get; set; }
        /// <summary>
        /// Grid size of the input data. The importers write its X, Y and Z in place instead of
        /// replacing the object, so a vector handed to the data constructor is changed by a later
        /// import.
        /// </summary>
        public CMIntVector NumInputData { get; set; }
        /// <summary>
        /// Min/max of the imported values. The generic, in-memory and VASP importers set Min and
        /// Max on the existing object; the DEN and CUBE importers replace it.
        /// </summary>
        public CMRange InputDataRange { get; set; }
        /// <summary>
        /// Flat input grid addressed as x * (Y*Z) + y * Z + z using NumInputData, so z varies
        /// fastest.
        /// </summary>
        public double[] InputData { get; set; }
        /// <summary>
        /// Together with InputPlotRangeMax this decides periodicity: exactly the unit cell
        /// (0,0,0)-(1,1,1) means periodic fractional data, anything else means a bounded
        /// non-periodic box.
        /// </summary>
        public CMVector InputPlotRangeMin { get; set; }
        public CMVector InputPlotRangeMax { get; set; }
        /// <summary>
        /// Size of the voxel window in Voxels; for periodic data it is derived from the plot range
        /// in CreateVoxelsInRange and can be larger than NumInputData.
        /// </summary>
        public CMIntVector NumVoxels { get; set; }
        /// <summary>
        /// Window voxels in the same z-fastest order as InputData, each carrying a value plus
        /// Visible and Selected flags that the selection methods toggle.
        /// </summary>
        public CMVoxelRec[] Voxels { get; set; }
        
        /// <summary>
        /// Rebuilt from scratch by every CreateGraphicsSurface call; the Complete* methods require
        /// it to exist.
        /// </summary>
        public AlreDor.CMGraphics.CMGraphicsVolume GraphicsVolume { get; private set; }
        /// <summary>
        /// Set once CompleteVolume has aligned the volume and generated the point cloud; cleared
        /// whenever the graphics volume is rebuilt.
        /// </summary>
        public bool VolumeComplete { get; private set; }
        /// <summary>
        /// True only after both the preview point cloud and the preview surface have reported
        /// completion; RegenerateVolume clears it so the preview is rebuilt.
        /// </summary>
        public bool PreviewComplete { get; private set; }
        public bool MainVolumeComplete { get; private set; }
        /// <summary>
        /// Window bounds last passed to CreateVoxelsInRange; for periodic data PlotRangeMin is also
        /// the start point used when walking voxel positions.
        /// </summary>
        public CMVector PlotRangeMin { get; set; }
        public CMVector PlotRangeMax { get; set; }
        public bool LockDataRange { get; set; }
        public bool RemapColourScale { get; set; }
        public bool ShowAbsoluteValues { get; set; }
        public bool ShowSaturation { get; set; }
        public bool ShowExpandedView { get; set; }
        #endregion

        #region Constructors
        /// <summary>
        /// Starts with empty grids (zero sizes, null InputData and Voxels), so the voxel-walking
        /// methods need an import followed by CreateVoxelsInRange before they can be used.
        /// </summary>
        public CMVolumetricDataset()
        {
            Title = "Volumetric Data";
            DisplayMode = DefaultVolumeDisplayMode;
            ColorScale = DefaultVolumeColorScale;
            // New datasets hold float voxels; only the byte voxel type disables oversampling in
            // CreateGraphicsSurface.
            VoxelType = CMVolumeVoxelType.kVolumeVoxelTypeFloat;
            MinSurfaceColor = DefaultVolumeMinSurfaceColor?.Clone();
            MaxSurfaceColor = DefaultVolumeMaxSurfaceColor?.Clone();
            TruncationColor = DefaultVolumeTruncationColor?.Clone();
            Threshold = new CMRange(DefaultVolumeMinThreshold, DefaultVolumeMaxThreshold);
            PointSize = DefaultVolumePointSize;
            Opacity = DefaultVolumeOpacity;
            LockDataRange = DefaultLockDataRange;
            RemapColourScale = DefaultRemapColorScale;
            ShowAbsoluteValues = DefaultShowAbsoluteValues;
            ShowSaturation = DefaultShowSaturation;
            Visible = true;
            // Zero sizes make CreateVoxelsInRange return at once until an import or caller sets
            // real dimensions.
            NumVoxels = new CMIntVector(0, 0, 0);
            NumInputData = new CMIntVector(0, 0, 0);
            InputDataRange = new CMRange(0.0, 0.0);
            // Input plot range of exactly the unit cell makes a freshly constructed dataset
            // periodic until the caller changes these bounds.
            InputPlotRangeMin = new CMVector(0.0, 0.0, 0.0);
            InputPlotRangeMax = new CMVector(1.0, 1.0, 1.0);
            InputData = null;
            Voxels = null;
            GraphicsVolume = null;
            PlotRangeMin = new CMVector(0.0, 0.0, 0.0);
            PlotRangeMax = new CMVector(0.0, 0.0, 0.0);
            PlotRangeMin = new CMVector();
            PlotRangeMax = new CMVector();
            ShowExpandedView = true;
        }

        /// <summary>
        /// Wraps existing data: runs the parameterless constructor first, then overrides threshold,
        /// point size and opacity and keeps the given array, size vector and range objects by
        /// reference rather than copying them.
        /// </summary>
        public CMVolumetricDataset(double[] theInput, CMIntVector numData, CMRange theRange) : this()
        {
            Title = "Volumetric Data";
            Threshold = new CMRange(0.0, 1.0);
            PointSize = 2.0;
            Opacity = 1.0;
            NumInputData = numData;
            InputDataRange = theRange;
            InputData = theInput;
        }
        #endregion

        #region Import Data

        /// <summary>
        /// GRD layout: two header lines are skipped before the size line, and the data is periodic,
        /// so the size line counts stored points per axis.
        /// </summary>
        public double[] ImportDataFromGRDFile(string path)
        {
            return ImportDataFromGenericVoxelFile(path, 2, true);
        }

        /// <summary>
        /// 3ED layout: two header lines and non-periodic data, where each axis in the file includes
        /// a closing plane that the generic reader drops, leaving one fewer point per axis.
        /// </summary>
        public double[] ImportDataFrom3EDFile(string path)
        {
            return ImportDataFromGenericVoxelFile(path, 2, false);
        }
        /// <summary>
        /// Plain voxel layout: one header line before the size line, periodic data.
        /// </summary>
        public double[] ImportDataFromVoxelFile(string path)
        {
            return ImportDataFromGenericVoxelFile(path, 1, true);
        }

        /// <summary>
        /// Shared text reader for the GRD, 3ED and voxel formats. It splits the whole file into
        /// non-empty lines, reads the X Y Z sizes, then streams whitespace-separated numbers with a
        /// CMScanner in x-slowest, z-fastest order. In non-periodic mode the last value on each
        /// axis is read but discarded. For example a 4 4 4 header gives strides Z=3 and XY=9 and a
        /// 27-element array; of the 64 values read, the 37 with any index equal to 3 are skipped,
        /// and NumInputData ends as 3 3 3.
        /// </summary>
        private double[] ImportDataFromGenericVoxelFile(string path, int numHeaderLines, bool periodic)
        {
            double[] voxelData = null;

            // NOTE: in the 3ed format file, the first three numbers are the number of VALUES
            // versus the ".GRD" Generic Voxel Density file format that uses number of POINTS as first 3 values.
            // I like the density of points approach and that seem more common. so - to provide backward compatibility,
            // I'm including both formats as different types of subclasses.

            FileStream fileStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            // The using block disposes the reader; the file stream is handed to it on the line
            // above.
            StreamReader reader = new StreamReader(fileStream);

            using (reader)
            {
                // Skip header line(s)
                int count = 0;
                // The loop only counts up to numHeaderLines. The lines themselves are skipped
                // afterwards by starting the line index at that count, and because empty lines
                // were removed by the split, blank lines never count as header lines.
                while (count < numHeaderLines)
                {
                    count++;
                }

                // Read in all lines (slow but simple)
                var lines = reader.ReadToEnd().Split(FileImporter.NewLineSeparators, StringSplitOptions.RemoveEmptyEntries);
                int numLines = lines.Length;
                string line;
                // Post-increment, so index starts at numHeaderLines: with two header lines the
                // size line is lines[2].
                int index = count++;
                string[] words;

                // First we need to read the header, which consists of three numbers, the X, Y, Z size of the data set
                line = lines[index++];
                // Tabs and spaces both separate the size values; anything other than exactly three
                // tokens is rejected with an exception here, while the in-memory ImportData
                // returns null in the same case.
                words = line.Split(new char[] { '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length != 3) throw new Exception("Error loading voxel file " + path);
                // Sizes are parsed with the invariant culture, and Convert.ToInt32 throws on a
                // non-integer token, so a malformed size line ends the import with an exception.
                NumInputData.X = Convert.ToInt32(words[0], CultureInfo.InvariantCulture);
                NumInputData.Y = Convert.ToInt32(words[1], CultureInfo.InvariantCulture);
                NumInputData.Z = Convert.ToInt32(words[2], CultureInfo.InvariantCulture);

                int numInputDataX, numInputDataXY, numInputDataZ;
                // Strides for the stored array: in periodic mode they use the full sizes;
                // otherwise each axis loses its last plane, so a file with 5 points per axis is
                // stored as 4 per axis.
                if (periodic)
                {
                    numInputDataZ = NumInputData.Z;
                    numInputDataXY = NumInputData.Y * numInputDataZ;
                    numInputDataX = NumInputData.X * numInputDataXY;
                }
                else
                {
                    numInputDataZ = NumInputData.Z - 1;
                    numInputDataXY = (NumInputData.Y - 1) * numInputDataZ;
                    numInputDataX = (NumInputData.X - 1) * numInputDataXY;
                }
                // A zero-sized grid returns null just below, before any data lines are touched.
                voxelData = new double[numInputDataX];

                // If the data set is empty, we are done
                if (numInputDataX == 0) return null;

                // Now read in the data
                InputDataRange.Min = double.MaxValue;
                InputDataRange.Max = double.MinValue;
                CMScanner scanner = new CMScanner(lines[index++].TrimStart(FileImporter.TrimCharacters), false);
                double val = 0.0;
                int numDataRead = 0;

                for (int ix = 0; ix < NumInputData.X; ix++)
                    for (int iy = 0; iy < NumInputData.Y; iy++)
                    {
                        int iz = 0;
                        while (iz < NumInputData.Z)
                        {
                            // When the current line has no more numbers, the scanner moves on
                            // through following lines until one yields a double. Lines without
                            // numbers are passed over, and if the lines run out the position is
                            // still advanced without storing a value, which the count check below
                            // catches.
                            bool hasNextDouble = scanner.hasNextDouble();
                            if (!hasNextDouble)
                            {
                                while (index < numLines && hasNextDouble == false)
                                {
                                    scanner = new CMScanner(lines[index++].TrimStart(FileImporter.TrimCharacters), false);
                                    hasNextDouble = scanner.hasNextDouble();
                                }
                            }

                            if (hasNextDouble)
                            {
                                val = scanner.nextDouble();   
                                // Drops the closing plane of each axis in non-periodic files. The
                                // value must still be consumed from the scanner so the next
                                // position lines up with the next number.
                                if (!periodic && (ix == NumInputData.X - 1 || iy == NumInputData.Y - 1 || iz == NumInputData.Z - 1))
                                {
                                    iz++;
                                    continue;
                                }
                                // Row-major placement with z fastest; with strides XY=9 and Z=3,
                                // position (1,2,0) lands at 9 + 6 + 0 = 15.
                                voxelData[ix * numInputDataXY + iy * numInputDataZ + iz] = val;
                                if (InputDataRange.Min > val) InputDataRange.Min = val;
                                if (InputDataRange.Max < val) InputDataRange.Max = val;
                                // Only stored values count, so for non-periodic data the total is
                                // compared with the reduced array length, not with the number of
                                // values in the file.
                                numDataRead++;
                            }
                            iz++;
                        }
                        
                    }

                // A short file is reported on the console and null is returned. NumInputData and
                // InputDataRange already hold the header sizes and partial range at that point.
                if (numDataRead < numInputDataX)
                {
                    var stringOut = string.Format("Expected: {0} voxels; read: {1} voxels", numInputDataX, numDataRead);
                    Console.WriteLine(stringOut);

                    return null;
                }

                // Set the title to the file name
                Title = Path.GetFileNameWithoutExtension(path);

                // Set the threshold to some arbitrary value
                Threshold = new CMRange(0.05, 1);
                // Shrinks the sizes only after a complete read, so NumInputData now matches the
                // reduced array that is returned.
                if (!periodic)
                {
                    NumInputData.X -= 1;
                    NumInputData.Y -= 1;
                    NumInputData.Z -= 1;
                }
            }

            // Return the imported data
            return voxelData;
        }
        
        /// <summary>
        /// Reads a sparse point list with optional space-group expansion. The layout is a title
        /// line (one extra line is skipped if it starts with '*'), a line with the point count,
        /// that many data lines, one skipped line, then a line with X Y Z sizes and optional counts
        /// for symmetry operators, a centrosymmetric flag and extra translations, followed by those
        /// operator and translation lines. The data lines are read last, each point is copied to
        /// every symmetry-equivalent grid position, and index picks which value column to use.
        /// </summary>
        public double[] ImportDataFromDENFile(string path, int index)
        {
            FileStream fileStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);

            using (StreamReader reader = new StreamReader(fileStream))
            {
                // Read in all lines (slow but simple)
                var lines = reader.ReadToEnd().Split(FileImporter.NewLineSeparators, StringSplitOptions.RemoveEmptyEntries);
                int numLines = lines.Length;
                int currentIndex = 0;
                string line;

                // While file is 'UTF8', it's interpreted as ASCII/ANSI, so they're basically ANSI characters
                line = lines[currentIndex++];
                line = line.TrimStart();
                // When the title line starts with '*', the following line is skipped as well, so
                // the point count is read from the third line instead of the second.
                if (line.StartsWith("*")) currentIndex++;

                line = lines[currentIndex++];
                line = line.TrimStart();

                // Read the number of data points
                int numDataPoints;
                // The count line is passed through StringUtils.ToUTF8 before parsing; a
                // non-integer count returns null instead of throwing.
                if (!Int32.TryParse(StringUtils.ToUTF8(line, true), out numDataPoints)) return null;
                int dataStart = currentIndex;
                int dataEnd = numDataPoints + currentIndex;

                // Rejects a count of zero or less and a count that leaves no line after the data
                // block.
                if (dataEnd >= numLines || numDataPoints < 1) return null; // No data points

                // Skips lines[dataEnd] and reads the size line from the one after it.
                currentIndex = dataEnd + 1;
                if (currentIndex >= numLines) return null;
                line = lines[currentIndex++];
                int numSymmOps = 0;
                int centrosymmetric = 0;
                int numTranslations = 0;
                string[] words = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length < 3) return null;
                // Unlike the later TryParse calls, these Convert calls throw on a malformed token
                // instead of returning null.
                NumInputData.X = Convert.ToInt32(words[0]);
                NumInputData.Y = Convert.ToInt32(words[1]);
                NumInputData.Z = Convert.ToInt32(words[2]);
                if (words.Length > 3)
                {
                    numSymmOps = Convert.ToInt32(words[3]);
                    if (words.Length > 4)
                    {
                        centrosymmetric = Convert.ToInt32(words[4]);
                        if (words.Length > 5)
                            numTranslations = Convert.ToInt32(words[5]);
                    }
                }

                // Guards before allocation: every axis must be at least 1, the product must fit in
                // an int, the counts must not be negative, and enough lines must remain for all
                // operator and translation lines.
                if (NumInputData.X < 1 || NumInputData.Y < 1 || NumInputData.Z < 1) return null;
                if ((long)NumInputData.X * NumInputData.Y * NumInputData.Z > int.MaxValue) return null;
                if (numSymmOps < 0 || numTranslations < 0) return null;
                if (currentIndex + (long)numSymmOps + numTranslations > numLines) return null;

                List<CMSymmetryOperator> symmetryOperators = new List<CMSymmetryOperator>();

                for (int i = 0; i < numSymmOps; i++)
                {
                    line = lines[currentIndex++];
                    CMIntMatrix rotationMatrix = new CMIntMatrix();
                    CMVector translationMatrix = new CMVector();

                    words = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    // Each operator line needs twelve tokens: nine matrix entries and a three-part
                    // translation.
                    if (words.Length < 12) return null;

                    int a11, a21, a31, a12, a22, a32, a13, a23, a33;
                    // The nine entries are read column by column: the first three tokens fill
                    // column 0 (a11, a21, a31) and so on, which is why a12 comes from token 3.
                    if (Int32.TryParse(words[0], out a11) && Int32.TryParse(words[1], out a21) &&
                        Int32.TryParse(words[2], out a31) && Int32.TryParse(words[3], out a12) &&
                        Int32.TryParse(words[4], out a22) && Int32.TryParse(words[5], out a32) &&
                        Int32.TryParse(words[6], out a13) && Int32.TryParse(words[7], out a23) &&
                        Int32.TryParse(words[8], out a33))
                    {
                        rotationMatrix.Matrix[0, 0] = a11;
                        rotationMatrix.Matrix[0, 1] = a12;
                        rotationMatrix.Matrix[0, 2] = a13;
                        rotationMatrix.Matrix[1, 0] = a21;
                        rotationMatrix.Matrix[1, 1] = a22;
                        rotationMatrix.Matrix[1, 2] = a23;
                        rotationMatrix.Matrix[2, 0] = a31;
                        rotationMatrix.Matrix[2, 1] = a32;
                        rotationMatrix.Matrix[2, 2] = a33;

                        int i18, i19, i20;
                        double tx, ty, tz;
                        // Integer translations are taken as grid steps and divided by the grid
                        // size, so 12 on a 24-point axis becomes 0.5. Otherwise the three tokens
                        // are parsed as fractional doubles, and anything else returns null.
                        if (Int32.TryParse(words[9], out i18) && Int32.TryParse(words[10], out i19) && Int32.TryParse(words[11], out i20))
                        {
                            CMIntVector transIndices = new CMIntVector(i18, i19, i20);
                            translationMatrix = VectorWithIndices(transIndices, NumInputData);
                        }
                        else if (Double.TryParse(words[9], out tx) && Double.TryParse(words[10], out ty) && Double.TryParse(words[11], out tz))
                        {
                            translationMatrix = new CMVector(tx, ty, tz);
                        }
                        else return null;
                    }
                    else { return null; }

                    CMSymmetryOperator symmOp = new CMSymmetryOperator()
                    {
                        Rotation = rotationMatrix,
                        Transformation = translationMatrix
                    };

                    // The operator's translation is passed through TidyTranslations before it is
                    // stored.
                    symmOp.TidyTranslations();
                    symmetryOperators.Add(symmOp);
                }

                // Extra translation vectors, parsed the same way as operator translations: integer
                // grid steps become fractions, or doubles are used as they are.
                CMVector[] solventOffsets = new CMVector[numTranslations];
                for (int i = 0; i < numTranslations; i++)
                {
                    line = lines[currentIndex++];
                    words = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (words.Length < 3) return null;

                    int ix, iy, iz;
                    
                    if (Int32.TryParse(words[0], out ix) && Int32.TryParse(words[1], out iy) && Int32.TryParse(words[2], out iz))
                    {
                        CMIntVector solventTranslation = new CMIntVector(ix, iy, iz);
                        solventOffsets[i] = VectorWithIndices(solventTranslation, NumInputData);
                    }
                    else
                    {
                        double sx, sy, sz;
                        if (Double.TryParse(words[0], out sx) && Double.TryParse(words[1], out sy) && Double.TryParse(words[2], out sz))
                        {
                            solventOffsets[i] = new CMVector(sx, sy, sz);
                        }
                        else return null;
                    }
                }

                // Calculate space group symmetry / translation operators
                if (centrosymmetric == 1)
                {
                    // With the flag equal to 1, Inverse() of each original operator is appended,
                    // doubling the list; the count is captured first so the loop does not run over
                    // the operators it adds.
                    int currentNumSymmetryOperators = numSymmOps;
                    for (int i = 0; i < currentNumSymmetryOperators; i++)
                    {
                        CMSymmetryOperator solventOp = symmetryOperators[i].Inverse();
                        symmetryOperators.Add(solventOp);
                    }
                    numSymmOps = currentNumSymmetryOperators * 2;

                }

                // For every non-empty translation vector, a clone of each of the first numSymmOps
                // operators is shifted by that vector, tidied and appended. Operators added in
                // this loop are not themselves copied again, because the inner bound is not
                // updated.
                for (int i = 0; i < numTranslations; i++)
                {
                    if (CMVectorMath.IsEmpty(solventOffsets[i])) continue;
                    for (int j = 0; j < numSymmOps; j++)
                    {
                        CMSymmetryOperator solventSymOp = (CMSymmetryOperator)symmetryOperators[j].Clone();
                        solventSymOp.AddTranslation(solventOffsets[i]);
                        solventSymOp.TidyTranslations();
                        symmetryOperators.Add(solventSymOp);
                    }
                }
                numSymmOps *= numTranslations;


                // Fixed for the rest of the method; the guard on the size product keeps this
                // multiplication within int.
                int numInputData = NumInputData.X * NumInputData.Y * NumInputData.Z;
                double[] voxelData = new double[numInputData];

                // Grid points that no data line or symmetry image reaches keep this zero.
                for (int i = 0; i < numInputData; i++)
                {
                    voxelData[i] = 0.0;
                }

                int numInputDataYZ = NumInputData.Y * NumInputData.Z;
                int numInputDataZ = NumInputData.Z;

                currentIndex = dataStart;
                while (currentIndex < dataEnd)
                {
                    line = lines[currentIndex++];
                    CMIntVector position = new CMIntVector();
                    double[] voxelValue = new double[5];

                    words = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    // A line needs the three grid indices, the value in column 3, and index more
                    // value columns after it.
                    if (words.Length < 4 + index) return null;

                    int voxelRecOffset = 4;
                    int vx, vy, vz;
                    if (!Int32.TryParse(words[0], out vx) || !Int32.TryParse(words[1], out vy) || !Int32.TryParse(words[2], out vz)) return null;
                    // Grid indices outside the declared sizes make the whole import return null
                    // instead of being wrapped.
                    if (vx < 0 || vx >= NumInputData.X || vy < 0 || vy >= NumInputData.Y || vz < 0 || vz >= NumInputData.Z) return null;
                    position = new CMIntVector(vx, vy, vz);

                    double v0;
                    if (!Double.TryParse(words[3], out v0)) return null;
                    voxelValue[0] = v0;

                    // Extra columns fill voxelValue[1..index], so voxelValue[index] below is
                    // column 3 + index; with index 0 it is column 3 itself. The array has five
                    // slots, which fits index values 0 to 4.
                    for (int i = voxelRecOffset; i < voxelRecOffset + index; i++)
                    {
                        double v1;
                        if (!Double.TryParse(words[i], out v1)) return null;
                        voxelValue[i - (voxelRecOffset - 1)] = v1;
                    }

                    double val = voxelValue[index];

                    int voxelNum = position.X * numInputDataYZ + position.Y * numInputDataZ + position.Z;
                    voxelData[voxelNum] = val;

                    // Fractional position of the grid point, for example (3, 0, 5) on a 10x10x10
                    // grid gives (0.3, 0, 0.5).
                    CMVector fracPos = VectorWithIndices(position, NumInputData);

                    foreach (CMSymmetryOperator symOp in symmetryOperators)
                    {
                        // The identity would map the point onto itself, so it is skipped.
                        if (symOp.IsIdentityOperator()) continue;
                        CMVector symPos = symOp.TransformVector(fracPos);
                        symPos = CMVectorMath.InsideCell(symPos);
                        // The transformed position is brought into the cell by
                        // CMVectorMath.InsideCell and rounded to the nearest grid index on each
                        // axis.
                        CMIntVector symIndices = new CMIntVector(
                                MathExtension.NearestInteger(symPos.X * NumInputData.X),
                                MathExtension.NearestInteger(symPos.Y * NumInputData.Y),
                               MathExtension.NearestInteger(symPos.Z * NumInputData.Z));

                        // Fix indices to map properly to voxelPoints
                        for (int i = 0; i < 3; i++)
                        {
                            // Rounding can reach the grid size itself: a fraction of 0.99 on a
                            // 100-point axis rounds to 99, but 0.996 rounds to 100, which is the
                            // same point as 0 in a periodic cell and is mapped there.
                            if (symIndices[i] >= NumInputData[i]) symIndices[i] = 0;
                        }

                        // Images that land on the source point are not written again; other images
                        // overwrite whatever an earlier point or image left there.
                        if (!CMVectorMath.AreEqual(position, symIndices))
                        {
                            int symVoxelNum = symIndices.X * numInputDataYZ + symIndices.Y * numInputDataZ + symIndices.Z;
                            voxelData[symVoxelNum] = val;
                        }

                    }
                }


                // Calculate data range for histogram
                InputDataRange = new CMRange(Double.MaxValue, Double.MinValue);
                for (int i = 0; i < numInputData; i++)
                {
                    double val = voxelData[i];
                    if (InputDataRange.Min > val) InputDataRange.Min = val;
                    if (InputDataRange.Max < val) InputDataRange.Max = val;
                   
                }

                // A grid whose min and max are both within 1e-10 of zero is treated as having no
                // data and returns null.
                if (Math.Abs(InputDataRange.Min) < 0.0000000001 && Math.Abs(InputDataRange.Max) < 0.0000000001) return null;

                // Set the title to the file name
                Title = String.Format(CultureInfo.InvariantCulture,"{0} {1}", Path.GetFileNameWithoutExtension(path), 1 + index);

                // Set the threshold to some arbitrary value
                Threshold = new CMRange(0.05, 1);

                return voxelData;
            }
        }

        /// <summary>
        /// Converts grid indices to fractions of the cell per axis; indices (12, 6, 0) on a
        /// 24x24x24 grid give (0.5, 0.25, 0). Multiplying by 1.0 forces floating-point division.
        /// </summary>
        private static CMVector VectorWithIndices(CMIntVector indices, CMIntVector numData)
        {
            return new CMVector(indices.X / (1.0 * numData.X), indices.Y / (1.0 * numData.Y), indices.Z / (1.0 * numData.Z));
        }

        /// <summary>
        /// Reads a cube-style grid: two lines are skipped, the third holds the atom count and
        /// origin, the next three hold the point count for X, Y and Z as their first token, and
        /// after the atom lines come the values in x-slowest, z-fastest order, wrapping across
        /// lines as needed.
        /// </summary>
        public double[] ImportDataFromCUBEFile(string path)
        {
            double[] voxelData = null;

            FileStream fileStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);

            using (StreamReader reader = new StreamReader(fileStream))
            {
                // Read in all the lines (slow, but simple)
                var lines = reader.ReadToEnd().Split(FileImporter.NewLineSeparators, StringSplitOptions.RemoveEmptyEntries);
                int numLines = lines.Length;
                int index = 0;
                string line;
                string[] words;

                // Skip useless lines
                index += 2;
                // Get number of data
                line = lines[index];
                words = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                // Atom count read from the first token; it later decides how many atom lines are
                // skipped before the values.
                int numAtoms = Convert.ToInt32(words[0]);
                // Origin
                CMVector origin = new CMVector(
                        Convert.ToDouble(words[1]),
                        Convert.ToDouble(words[2]),
                        Convert.ToDouble(words[3]));
                index++;
                // Get X data
                line = lines[index++];
                words = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                NumInputData.X = Convert.ToInt32(words[0]);
                // A negative count is made positive so it can be used as an array size.
                if (NumInputData.X < 0) NumInputData.X = NumInputData.X * (-1);
                // Get Y data
                line = lines[index++];
                words = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                NumInputData.Y = Convert.ToInt32(words[0]);
                if (NumInputData.Y < 0) NumInputData.Y = NumInputData.Y * (-1);
                // Get Z data
                line = lines[index++];
                words = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                NumInputData.Z = Convert.ToInt32(words[0]);
                if (NumInputData.Z < 0) NumInputData.Z = NumInputData.Z * (-1);
                // Skip atom information
                index += numAtoms;

                // Read in the data
                voxelData = new double[NumInputData.X * NumInputData.Y * NumInputData.Z];
                InputDataRange = new CMRange(Double.MaxValue, Double.MinValue);
                int YZ = NumInputData.Y * NumInputData.Z;
                int Z = NumInputData.Z;
                line = lines[index];
                CMScanner scanner = new CMScanner(line.TrimStart(FileImporter.TrimCharacters), false);

                for (int ix = 0; ix < NumInputData.X; ix++)
                    for (int iy = 0; iy < NumInputData.Y; iy++)
                        for (int iz = 0; iz < NumInputData.Z; iz++)
                        {
                            double val = 0.0;
                            // When the current line is used up, the next line is scanned and its
                            // first value read at once; lines are not searched further for numbers
                            // here.
                            if (!scanner.hasNextDouble())
                            {
                                index++;
                                if (index >= numLines)
                                {
                                    break;
                                }

                                scanner = new CMScanner(lines[index].TrimStart(FileImporter.TrimCharacters), false);
                                val = scanner.nextDouble();
                            }
                            else val = scanner.nextDouble();
                            // Same z-fastest layout as InputData, so no reordering is needed for
                            // this format.
                            voxelData[ix * YZ + iy * Z + iz] = val;
                            if (InputDataRange.Min > val) InputDataRange.Min = val;
                            if (InputDataRange.Max < val) InputDataRange.Max = val;
                        }

                // Set the title to the file name
                Title = Path.GetFileNameWithoutExtension(path);

                // Set the threshold to some arbitrary value
                Threshold = new CMRange(0.5, 1);
            }

            // Return the imported data
            return voxelData;
        }

        /// <summary>
        /// Reads a grid from a VASP charge-density style file: the atom-count line is found, summed
        /// to skip past the atom positions, then the grid sizes and values are read. The file
        /// stores values with x fastest, and each value is moved into the z-fastest layout used by
        /// the rest of the class.
        /// </summary>
        public double[] ImportDataFromVASPFile(string path)
        {
            double[] voxelData = null;

            using (FileStream fileStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                using (StreamReader reader = new StreamReader(fileStream)) //default is utf8
                {
                    // An empty file or a reader whose current encoding does not compare equal to
                    // Encoding.UTF8 returns null before anything is read.
                    if (reader.BaseStream.Length == 0) return null; //Error loading volumetric data /charge file
                    if (reader.CurrentEncoding != Encoding.UTF8) //A CHGCAR file is pure UTF8
                    {
                        return null;
                    }
                    string line1 = reader.ReadToEnd();
                    // Splitting without removing empty entries keeps blank lines, so the fixed
                    // line positions below count them.
                    string[] lines = line1.Split(FileImporter.NewLineSeparators, StringSplitOptions.None);
                    int numLines = lines.Count();
                    int eolIndex = lines.Count() - 1;
                    int index = 5; //6th line contains seperators
                    line1 = lines[index];
                    // Tokens come from splitting on FileImporter.TrimCharacters and dropping empty
                    // pieces.
                    string[] words = line1.Split(FileImporter.TrimCharacters);
                    List<string> wordList = new List<string>();
                    foreach (string item in words)
                    {
                        if (item.Length > 0) wordList.Add(item);
                    }
                    bool missingAtomSection = true;
                    foreach (string item in wordList)
                    {
                        string word1 = StringUtils.ToUTF8(item, true);
                        if (word1[0] >= '1' && word1[0] <= '9') //vaspAtoms contain no numbers
                        {
                            missingAtomSection = false;
                            break;
                        }
                    }
                    if (missingAtomSection)
                    {
                        index++; //Next line
                        line1 = lines[index];
                    }


                    //seperator was a word like Direct or Cartesian - no seperator so all vaspAtoms are on 7th line
                    CMScanner scanner = new CMScanner(line1.TrimStart(FileImporter.TrimCharacters), false);
                    int vaspAtomCount = 0;
                    int nextInt = 0;
                    // Adds up every integer on the count line, so counts "2 1" give 3 atoms.
                    while (scanner.hasNextInt())
                    {
                        nextInt = scanner.nextInt();
                        vaspAtomCount += nextInt;
                    }

                    // The size line is taken as 8 + the atom count, so 3 atoms put it at
                    // lines[11]; past the end of the file, null is returned.
                    index = 7 + vaspAtomCount + 1; //There is always an EOL after the vaspAtoms == odd + 1 == even
                    if (index >= Enumerable.Count(lines)) return null; //No volume data
                    line1 = lines[index++];
                    scanner = new CMScanner(line1.TrimStart(FileImporter.TrimCharacters), false);
                    try
                    {
                        // Get number of data
                        NumInputData.X = scanner.nextInt();
                        NumInputData.Y = scanner.nextInt();
                        NumInputData.Z = scanner.nextInt();
                    }
                    catch (Exception)
                    {
                        return null;
                    }

                    // Read in the data
                    voxelData = new double[NumInputData.X * NumInputData.Y * NumInputData.Z];
                    InputDataRange.Min = Double.MaxValue;
                    InputDataRange.Max = Double.MinValue;

                    line1 = lines[index++]; //for some reason the first line of voxel values can be on the same line as = no EOL after
                    scanner = new CMScanner(line1.TrimStart(FileImporter.TrimCharacters), false);

                    // Loops run with x fastest to follow the file order; for a 2x3x4 grid the
                    // third value read is (ix=0, iy=1, iz=0), stored at 0*12 + 1*4 + 0 = 4.
                    for (int iz = 0; iz < NumInputData.Z; iz++)
                        for (int iy = 0; iy < NumInputData.Y; iy++)
                            for (int ix = 0; ix < NumInputData.X; ix++)
                            {
                                double val = 0.0;
                                if (!scanner.hasNextDouble())
                                {
                                    // Running past the last line leaves the remaining x positions
                                    // of this row unfilled.
                                    if (index > eolIndex)
                                    {
                                        break;
                                    }
                                    scanner = new CMScanner(lines[index++].TrimStart(FileImporter.TrimCharacters), false);
                                    val = scanner.nextDouble();
                                }
                                else val = scanner.nextDouble();
                                int voxelIndex = ix * NumInputData.Y * NumInputData.Z + iy * NumInputData.Z + iz;
                                voxelData[voxelIndex] = val;
                                if (InputDataRange.Min > val) InputDataRange.Min = val;
                                if (InputDataRange.Max < val) InputDataRange.Max = val;
                            }

                    // Set the title to the file name
                    Title = Path.GetFileNameWithoutExtension(path);

                    // Default to isosurface only for VASP file
                    DisplayMode = CMVolumeDisplayMode.kVolumeDisplayModeIsosurfaceGradient;

                    // Set the threshold to some arbitrary value
                    Threshold = new CMRange(0.5, 1);
                }
            }

            // Return the imported data
            return voxelData;
        }

        /// <summary>
        /// Parses an in-memory voxel file (one header line, periodic). On success it uses a large
        /// point size and the full 0..1 threshold; the title is left as it was.
        /// </summary>
        public double[] ImportDataFromVoxelFileData(string[] lines)
        {
            double[] voxelData = ImportData(lines, 1, true);
            if (voxelData != null)
            {
                PointSize = 20;
                Threshold = new CMRange(0.0, 1.0);
                return voxelData;
            }
            else return null;
        }

        /// <summary>
        /// In-memory twin of ImportDataFromGenericVoxelFile with the same scanning, skipping and
        /// size reduction, but it returns null on a null or empty array or a bad size line, and
        /// leaves Title and Threshold alone.
        /// </summary>
        private double[] ImportData(string[] lines, int numHeaderLines, bool periodic)
        {
            if (lines == null || lines.Length == 0) return null;

            // NOTE: in the 3ed format file, the first three numbers are the number of VALUES
            // versus the ".GRD" Generic Voxel Density file format that uses number of POINTS as first 3 values.
            // I like the density of points approach and that seem more common. so - to provide backward compatibility,
            // I'm including both formats as different types of subclasses.
            int numLines = lines.Length;
            // Skip header line(s)
            int index = numHeaderLines;

            // First we need to read the header, which consists of three numbers, the X, Y, Z size of the data set
            string line = lines[index++];
            string[] words = line.Split(new char[] { '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length != 3) return null;
            NumInputData.X = Convert.ToInt32(words[0], CultureInfo.InvariantCulture);
            NumInputData.Y = Convert.ToInt32(words[1], CultureInfo.InvariantCulture);
            NumInputData.Z = Convert.ToInt32(words[2], CultureInfo.InvariantCulture);

            int numInputDataX, numInputDataXY, numInputDataZ;
            if (periodic)
            {
                numInputDataZ = NumInputData.Z;
                numInputDataXY = NumInputData.Y * numInputDataZ;
                numInputDataX = NumInputData.X * numInputDataXY;
            }
            else
            {
                numInputDataZ = NumInputData.Z - 1;
                numInputDataXY = (NumInputData.Y - 1) * numInputDataZ;
                numInputDataX = (NumInputData.X - 1) * numInputDataXY;
            }
            // Allocated before the zero check; a zero-sized grid still returns null.
            double[] voxelData = new double[numInputDataX];

            // If the data set is empty, we are done
            if (numInputDataX == 0) return null;

            // Now read in the data
            InputDataRange.Min = Double.MaxValue;
            InputDataRange.Max = Double.MinValue;
            CMScanner scanner = new CMScanner(lines[index++].TrimStart(FileImporter.TrimCharacters), false);
            double val = 0.0;
            int numDataRead = 0;

            for (int ix = 0; ix < NumInputData.X; ix++)
                for (int iy = 0; iy < NumInputData.Y; iy++)
                {
                    int iz = 0;
                    while (iz < NumInputData.Z)
                    {
                        bool hasNextDouble = scanner.hasNextDouble();
                        if (!hasNextDouble)
                        {
                            // Moves forward through following lines until one yields a number, the
                            // same recovery as the file reader.
                            while (index < numLines && hasNextDouble == false)
                            {
                                scanner = new CMScanner(lines[index++].TrimStart(FileImporter.TrimCharacters), false);
                                hasNextDouble = scanner.hasNextDouble();
                            }
                        }

                        if (hasNextDouble)
                        {
                            val = scanner.nextDouble();
                            if (!periodic && (ix == NumInputData.X - 1 || iy == NumInputData.Y - 1 || iz == NumInputData.Z - 1))
                            {
                                iz++;
                                continue;
                            }
                            voxelData[ix * numInputDataXY + iy * numInputDataZ + iz] = val;
                            if (InputDataRange.Min > val) InputDataRange.Min = val;
                            if (InputDataRange.Max < val) InputDataRange.Max = val;
                            numDataRead++;
                        }
                        iz++;
                    }

                }

            // An incomplete read is reported on the console and null is returned, with
            // NumInputData still holding the header sizes.
            if (numDataRead < numInputDataX)
            {
                var stringOut = string.Format("Expected: {0} voxels; read: {1} voxels", numInputDataX, numDataRead);
                Console.WriteLine(stringOut);

                return null;
            }

            if (!periodic)
            {
                NumInputData.X -= 1;
                NumInputData.Y -= 1;
                NumInputData.Z -= 1;
            }

            // Return the imported data
            return voxelData;
        }
        #endregion

        #region Multi-Format Data Handling
        /// <summary>
        /// Fills or updates the voxel window for a requested range and rebuilds the graphics
        /// volume. Non-periodic data keeps its existing Voxels and only changes visibility.
        /// Periodic data rebuilds Voxels from InputData, and the window can cover several cells.
        /// Nothing is done without InputData or with a zero grid size.
        /// </summary>
        public void CreateVoxelsInRange(CMVector rangeMin, CMVector rangeMax)
        {
            if (InputData == null) return;
            if (NumInputData.X == 0 || NumInputData.Y == 0 || NumInputData.Z == 0) return;

            // Store bounding dimensions
            PlotRangeMin = rangeMin;
            PlotRangeMax = rangeMax;

            // In the non-periodic branch NumVoxels and the voxel values are left unchanged; with
            // Voxels still null the graphics surface is rebuilt from no voxels.
            if (!IsPeriodic())
            {
                // Non-periodic data just gets its visibility changed
                // For performance sake, we assume the data range doesn't change.
                if (Voxels != null)
                {
                    int total = NumVoxels.X * NumVoxels.Y * NumVoxels.Z;
                    Parallel.For(0, total, iVoxel =>
                    {
                        // Each voxel's position comes from its window indices scaled into the
                        // input plot range, then it is shown only if that position lies inside the
                        // new range.
                        CMVector pt = PointForVoxelNumber(iVoxel);
                        // Selection is cleared on every voxel, including those that stay visible.
                        Voxels[iVoxel].Selected = false;    // force deselection when changing range
                        Voxels[iVoxel].Visible = CMVectorMath.InRange(pt, rangeMin, rangeMax);
                    });
                }
            }
            else
            {
                CMVector voxelSize = VoxelSize();
                CMVector offset = new CMVector();
                CMIntVector offsetIndices = new CMIntVector();
                // Calculate number of voxels in each direction
                for (int i = 0; i < 3; i++)
                {
                    // Per axis this finds the first grid step at or above rangeMin and the last at
                    // or below rangeMax. With voxel size 0.25 and range -0.1..1.1: floor(-0.4) =
                    // -1, and -0.25 < -0.1 so min becomes 0; ceil(4.4) = 5, and 1.25 > 1.1 so max
                    // becomes 4. That gives NumVoxels = 5 voxels at 0, 0.25, ..., 1.0, one more
                    // than the 4-point cell.
                    int min = (int)Math.Floor(rangeMin[i] / voxelSize[i]);
                    if (voxelSize[i] * min < rangeMin[i]) min++;
                    int max = (int)Math.Ceiling(rangeMax[i] / voxelSize[i]);
                    if (voxelSize[i] * max > rangeMax[i]) max--;
                    NumVoxels[i] = 1 + max - min;
                    offset[i] = voxelSize[i] * min;
                    offsetIndices[i] = min;
                }
                // Calculate the original point rec array
                int total = NumVoxels.X * NumVoxels.Y * NumVoxels.Z;
                Voxels = new CMVoxelRec[total];
                CMVector offset1 = new CMVector();
                // A negative starting index is raised by whole cells so the modulo below never
                // sees a negative number; a start of -2 on a 4-point axis becomes 2.
                for (int i = 0; i < 3; i++)
                {
                    offset1[i] = offsetIndices[i];
                    while (offset1[i] < 0) offset1[i] += NumInputData[i];
                }

                int numVoxelsYZ = NumVoxels.Y * NumVoxels.Z;
                int numVoxelsZ = NumVoxels.Z;
                int numInputDataYZ = NumInputData.Y * NumInputData.Z;
                int numInputDataX = NumInputData.X;
                int numInputDataY = NumInputData.Y;
                int numInputDataZ = NumInputData.Z;

              
                // Each iteration writes only its own element of Voxels, so the parallel loop does
                // not share writes between iterations.
                Parallel.For(0, total, (iVoxel) =>
                 {
                     CMIntVector indices = new CMIntVector();
                     // Splits the window index into x, y, z (z fastest), for example 23 in a 2x3x4
                     // window gives (1, 2, 3).
                     indices.X = iVoxel / numVoxelsYZ;
                     int index = iVoxel - indices.X * numVoxelsYZ;
                     indices.Y = index / numVoxelsZ;
                     index -= indices.Y * numVoxelsZ;
                     indices.Z = index;
                     // Calculate the index of the original data array
                     indices.X += (int)offset1.X;
                     indices.Y += (int)offset1.Y;
                     indices.Z += (int)offset1.Z;
                     // The modulo wraps window indices back into the cell, so a window longer than
                     // the grid repeats the data periodically.
                     int index1 = (indices.X % numInputDataX) * numInputDataYZ + (indices.Y % numInputDataY) * numInputDataZ + (indices.Z % numInputDataZ);
                     // Values are narrowed from double to float in the voxel record.
                     Voxels[iVoxel].Value = (float)InputData[index1];
                     Voxels[iVoxel].Visible = true;
                     Voxels[iVoxel].Selected = false;
                 });
            }

            // (re)generate surface
            CreateGraphicsSurface();
        }

        /// <summary>
        /// Periodic grids divide the extent by N points, since the last point does not repeat the
        /// first; non-periodic grids divide by N-1 because both ends are stored. For extent 1 and 4
        /// points that is 0.25 versus about 0.333. A non-periodic axis with a single point divides
        /// by zero, giving infinity or NaN.
        /// </summary>
        public CMVector VoxelSize()
        {
            CMVector size = CMVectorMath.SubtractVector(InputPlotRangeMax, InputPlotRangeMin);
            CMVector voxelSize = new CMVector();
            if (IsPeriodic())
            {
                voxelSize.X = size.X / NumInputData.X;
                voxelSize.Y = size.Y / NumInputData.Y;
                voxelSize.Z = size.Z / NumInputData.Z;
            }
            else
            {
                voxelSize.X = size.X / (NumInputData.X - 1);
                voxelSize.Y = size.Y / (NumInputData.Y - 1);
                voxelSize.Z = size.Z / (NumInputData.Z - 1);
            }
            return voxelSize;
        }

        /// <summary>
        /// Looks up the input value at a coordinate using the input grid and input plot range
        /// rather than the voxel window.
        /// </summary>
        private double InputValueAtPoint(CMVector fracCoordinates)
        {
            return InputData[VoxelNumberForPoint(fracCoordinates)];
        }

        private int VoxelNumberForPoint(CMVector fracCoordinates)
        {
            return VoxelNumberForPoint(fracCoordinates, NumInputData, InputPlotRangeMin, InputPlotRangeMax);
        }

        /// <summary>
        /// Linear scan that stops at the first selected voxel; Voxels must already exist.
        /// </summary>
        public bool HasSelectedVoxels()
        {
            int total = NumVoxels.X * NumVoxels.Y * NumVoxels.Z;
            for (int iVoxel = 0; iVoxel < total; iVoxel++)
            {
                if (Voxels[iVoxel].Selected) return true;
            }
            return false;
        }

        /// <summary>
        /// Averages the oriMat-transformed positions of all visible voxels. Positions start at
        /// VoxelOrigin and step by VoxelSize, while voxelIndex walks Voxels in the same z-fastest
        /// order. With no visible voxels the zero vector is returned and returnedCount is not
        /// written.
        /// </summary>
        public CMVector CentreOfGravityForOrientationMatrix(CMMatrix oriMat, ref int returnedCount)
        {
            CMVector center = new CMVector(0.0, 0.0, 0.0);
            int count = 0;
            CMVector voxelSize = VoxelSize();
            CMVector voxelOrigin = VoxelOrigin();
            CMVector point = new CMVector();
            int voxelIndex = 0;
            point.X = voxelOrigin.X;
            for (int ix = 0; ix < NumVoxels.X; ix++)
            {
                point.Y = voxelOrigin.Y;
                for (int iy = 0; iy < NumVoxels.Y; iy++)
                {
                    point.Z = voxelOrigin.Z;
                    for (int iz = 0; iz < NumVoxels.Z; iz++)
                    {
                        if (Voxels[voxelIndex].Visible)
                        {
                            // Positions are multiplied by the orientation matrix before they are
                            // added, so the centre is in the transformed frame.
                            CMVector pt = CMMatrixMath.MultiplyVector(oriMat, point);
                            center = CMVectorMath.Add(center, pt);
                            count++;
                        }
                        voxelIndex++;
                        point.Z += voxelSize.Z;
                    }
                    point.Y += voxelSize.Y;
                }
                point.X += voxelSize.X;
            }
            if (count > 0)
            {
                returnedCount = count;
                center = CMVectorMath.CopyWithScale(center, 1.0 / count);
            }
            return center;
        }

        /// <summary>
        /// Largest distance from thePoint to any visible voxel after transformation by oriMat;
        /// returns 0 when no voxel is visible.
        /// </summary>
        public double MaxDistanceFromPoint(CMVector thePoint, CMMatrix oriMat)
        {
            double maxDistance = 0.0;
            CMVector voxelSize = VoxelSize();
            CMVector voxelOrigin = VoxelOrigin();
            CMVector point = new CMVector();
            int voxelIndex = 0;
            point.X = voxelOrigin.X;
            for (int ix = 0; ix < NumVoxels.X; ix++)
            {
                point.Y = voxelOrigin.Y;
                for (int iy = 0; iy < NumVoxels.Y; iy++)
                {
                    point.Z = voxelOrigin.Z;
                    for (int iz = 0; iz < NumVoxels.Z; iz++)
                    {
                        if (Voxels[voxelIndex].Visible)
                        {
                            CMVector pt = CMMatrixMath.MultiplyVector(oriMat, point);
                            double d = CMVectorMath.VectorDistance(pt, thePoint);
                            if (d > maxDistance) maxDistance = d;
                        }
                        voxelIndex++;
                        point.Z += voxelSize.Z;
                    }
                    point.Y += voxelSize.Y;
                }
                point.X += voxelSize.X;
            }
            return maxDistance;
        }

        /// <summary>
        /// Bounding box of visible voxels after transformation by oriMat. All six bounds are zeroed
        /// first, the first visible voxel sets them all, and the method returns false with zeroed
        /// ranges when nothing is visible.
        /// </summary>
        public bool FoundVisibleVoxels(ref CMRange xRange, ref CMRange yRange, ref CMRange zRange, CMMatrix oriMat)
        {
            bool found = false;
            xRange.Max = xRange.Min = yRange.Max = yRange.Min = zRange.Max = zRange.Min = 0;
            CMVector voxelSize = VoxelSize();
            CMVector voxelOrigin = VoxelOrigin();
            CMVector point = new CMVector();
            int voxelIndex = 0;
            point.X = voxelOrigin.X;
            for (int ix = 0; ix < NumVoxels.X; ix++)
            {
                point.Y = voxelOrigin.Y;
                for (int iy = 0; iy < NumVoxels.Y; iy++)
                {
                    point.Z = voxelOrigin.Z;
                    for (int iz = 0; iz < NumVoxels.Z; iz++)
                    {
                        if (Voxels[voxelIndex].Visible)
                        {
                            CMVector pt = CMMatrixMath.MultiplyVector(oriMat, point);
                            if (found)
                            {
                                if (pt.X > xRange.Max) xRange.Max = pt.X; else if (pt.X < xRange.Min) xRange.Min = pt.X;
                                if (pt.Y > yRange.Max) yRange.Max = pt.Y; else if (pt.Y < yRange.Min) yRange.Min = pt.Y;
                                if (pt.Z > zRange.Max) zRange.Max = pt.Z; else if (pt.Z < zRange.Min) zRange.Min = pt.Z;
                            }
                            else
                            {
                                xRange.Max = xRange.Min = pt.X;
                                yRange.Max = yRange.Min = pt.Y;
                                zRange.Max = zRange.Min = pt.Z;
                                found = true;
                            }
                        }
                        voxelIndex++;
                        point.Z += voxelSize.Z;
                    }
                    point.Y += voxelSize.Y;
                }
                point.X += voxelSize.X;
            }
            return found;
        }

        /// <summary>
        /// The periodic test compares with the unit cell through CMVectorMath.AreEqual and is
        /// repeated on every call, so changing InputPlotRangeMin/Max switches behaviour at once.
        /// </summary>
        public bool IsPeriodic()
        {
            CMVector min = new CMVector();
            CMVector max = new CMVector(1.0, 1.0, 1.0);
            return CMVectorMath.AreEqual(InputPlotRangeMin, min) && CMVectorMath.AreEqual(InputPlotRangeMax, max);
        }

        /// <summary>
        /// Periodic windows start at the requested PlotRangeMin; non-periodic voxels start at the
        /// input box corner.
        /// </summary>
        public CMVector VoxelOrigin()
        {
            if (IsPeriodic())
            {
                return PlotRangeMin;
            }
            else
            {
                return InputPlotRangeMin;
            }
        }

        /// <summary>
        /// Hidden voxels keep their selection state; only visible ones are toggled.
        /// </summary>
        public void InvertSelection()
        {
            int total = NumVoxels.X * NumVoxels.Y * NumVoxels.Z;
            for (int iVoxel = 0; iVoxel < total; iVoxel++)
            {
                if (Voxels[iVoxel].Visible)
                    Voxels[iVoxel].Selected = !Voxels[iVoxel].Selected;
            }
        }

        /// <summary>
        /// Marks visible voxels on the positive side of the plane and clears the rest. If more
        /// ended up selected than unselected, the selection is inverted, so the smaller side is
        /// left selected: 70 above and 30 below leaves the 30 below selected, and a tie leaves the
        /// voxels above selected.
        /// </summary>
        public void SelectVoxelsAbovePlane(CMLatticePlane plane, CMMatrix oriMat)
        {
            int numSelected = 0;
            int numUnselected = 0;
            CMVector voxelSize = VoxelSize();
            CMVector voxelOrigin = VoxelOrigin();
            CMVector point = new CMVector();
            int voxelIndex = 0;
            point.X = voxelOrigin.X;
            for (int ix = 0; ix < NumVoxels.X; ix++)
            {
                point.Y = voxelOrigin.Y;
                for (int iy = 0; iy < NumVoxels.Y; iy++)
                {
                    point.Z = voxelOrigin.Z;
                    for (int iz = 0; iz < NumVoxels.Z; iz++)
                    {
                        if (Voxels[voxelIndex].Visible)
                        {
                            CMVector pt = CMMatrixMath.MultiplyVector(oriMat, point);
                            // A distance of exactly zero counts as not above, so voxels on the
                            // plane are left unselected.
                            double distance = plane.SignedDistanceToPoint(pt);
                            if (distance > 0.0)
                            {
                                Voxels[voxelIndex].Selected = true;
                                numSelected++;
                            }
                            else
                            {
                                Voxels[voxelIndex].Selected = false;
                                numUnselected++;
                            }
                        }
                        voxelIndex++;
                        point.Z += voxelSize.Z;
                    }
                    point.Y += voxelSize.Y;
                }
                point.X += voxelSize.X;
            }

            if (numSelected > numUnselected)
            {
                // mostly selected, so invert selection
                InvertSelection();
            }
        }

        /// <summary>
        /// Adds visible voxels whose transformed x,y fall inside the rectangle, bounds included, to
        /// the selection; z is ignored and existing selections are kept. The return value counts
        /// every matching voxel, including ones already selected.
        /// </summary>
        public int SelectVoxelsInRect(Rect rectangle, CMMatrix oriMat)
        {
            double rectLeft = rectangle.Left;
            double rectTop = rectangle.Top;
            double rectRight = rectangle.Right;
            double rectBottom = rectangle.Bottom;
            int numSelected;
            numSelected = 0;

            CMVector voxelSize = VoxelSize();
            CMVector voxelOrigin = VoxelOrigin();
            CMVector point = new CMVector();
            int voxelIndex = 0;
            point.X = voxelOrigin.X;
            for (int ix = 0; ix < NumVoxels.X; ix++)
            {
                point.Y = voxelOrigin.Y;
                for (int iy = 0; iy < NumVoxels.Y; iy++)
                {
                    point.Z = voxelOrigin.Z;
                    for (int iz = 0; iz < NumVoxels.Z; iz++)
                    {
                        if (Voxels[voxelIndex].Visible)
                        {
                            CMVector pt = CMMatrixMath.MultiplyVector(oriMat, point);
                            if (pt.X < rectLeft || pt.X > rectRight || pt.Y < rectTop || pt.Y > rectBottom) { }
                            else
                            {
                                Voxels[voxelIndex].Selected = true;
                                numSelected++;
                            }
                        }
                        voxelIndex++;
                        point.Z += voxelSize.Z;
                    }
                    point.Y += voxelSize.Y;
                }
                point.X += voxelSize.X;
            }
            return numSelected;
        }

        /// <summary>
        /// Same as the rectangle version, but tests the transformed x,y against a polygon through
        /// CMVectorMath.PolygonContainsPoint, adding matches without clearing earlier selections.
        /// </summary>
        public int SelectVoxelsInPolygon(Point[] pts, CMMatrix oriMat)
        {
            int numSelected = 0;
            CMVector voxelSize = VoxelSize();
            CMVector voxelOrigin = VoxelOrigin();
            CMVector point = new CMVector();
            int voxelIndex = 0;
            point.X = voxelOrigin.X;
            for (int ix = 0; ix < NumVoxels.X; ix++)
            {
                point.Y = voxelOrigin.Y;
                for (int iy = 0; iy < NumVoxels.Y; iy++)
                {
                    point.Z = voxelOrigin.Z;
                    for (int iz = 0; iz < NumVoxels.Z; iz++)
                    {
                        if (Voxels[voxelIndex].Visible)
                        {
                            CMVector pt = CMMatrixMath.MultiplyVector(oriMat, point);
                            Point pto = new Point(pt.X, pt.Y);
                            if (CMVectorMath.PolygonContainsPoint(pts, pto))
                            {
                                Voxels[voxelIndex].Selected = true;
                                numSelected++;
                            }
                        }
                        voxelIndex++;
                        point.Z += voxelSize.Z;
                    }
                    point.Y += voxelSize.Y;
                }
                point.X += voxelSize.X;
            }
            return numSelected;
        }

        // Shows only the voxels lying in the slab between two parallel lattice planes
        public void ShowVoxelsBetweenLatticePlane(CMLatticePlane planeOne, CMLatticePlane planeTwo, CMMatrix oriMat)
        {
            CMVector voxelSize = VoxelSize();
            CMVector voxelOrigin = VoxelOrigin();
            CMVector point = new CMVector();
            int voxelIndex = 0;
            point.X = voxelOrigin.X;
            for (int ix = 0; ix < NumVoxels.X; ix++)
            {
                point.Y = voxelOrigin.Y;
                for (int iy = 0; iy < NumVoxels.Y; iy++)
                {
                    point.Z = voxelOrigin.Z;
                    for (int iz = 0; iz < NumVoxels.Z; iz++)
                    {
                        CMVector pt = CMMatrixMath.MultiplyVector(oriMat, point);
                        Voxels[voxelIndex].Visible = CMCrystal.PointLiesBetweenPlanes(pt, planeOne, planeTwo);
                        voxelIndex++;
                        point.Z += voxelSize.Z;
                    }
                    point.Y += voxelSize.Y;
                }
                point.X += voxelSize.X;
            }
            CreateGraphicsSurface();
        }

        /// <summary>
        /// Shows exactly the voxels whose transformed distance from orthoCenPt lies in [rMin,
        /// rMax], bounds included, and hides all others, replacing earlier visibility.
        /// </summary>
        public void ShowVoxelsAroundPoint(CMVector orthoCenPt, double rMin, double rMax, CMMatrix oriMat)
        {
            CMVector voxelSize = VoxelSize();
            CMVector voxelOrigin = VoxelOrigin();
            CMVector point = new CMVector();
            int voxelIndex = 0;
            point.X = voxelOrigin.X;
            for (int ix = 0; ix < NumVoxels.X; ix++)
            {
                point.Y = voxelOrigin.Y;
                for (int iy = 0; iy < NumVoxels.Y; iy++)
                {
                    point.Z = voxelOrigin.Z;
                    for (int iz = 0; iz < NumVoxels.Z; iz++)
                    {
                        {
                            CMVector pt = CMMatrixMath.MultiplyVector(oriMat, point);
                            double d = CMVectorMath.VectorDistance(orthoCenPt, pt);
                            if (d < rMin || d > rMax)
                            {
                                Voxels[voxelIndex].Visible = false;
                            }
                            else
                            {
                                Voxels[voxelIndex].Visible = true;
                            }
                        }
                        voxelIndex++;
                        point.Z += voxelSize.Z;
                    }
                    point.Y += voxelSize.Y;
                }
                point.X += voxelSize.X;
            }
            CreateGraphicsSurface();
        }

        /// <summary>
        /// Selected voxels become hidden and unselected, so the later selection methods, which skip
        /// hidden voxels, do not see them.
        /// </summary>
        public void HideSelectedVoxels()
        {
            int total = NumVoxels.X * NumVoxels.Y * NumVoxels.Z;
            for (int iVoxel = 0; iVoxel < total; iVoxel++)
            {
                if (Voxels[iVoxel].Selected)
                {
                    Voxels[iVoxel].Selected = false;
                    Voxels[iVoxel].Visible = false;
                }
            }
            CreateGraphicsSurface();
        }

        /// <summary>
        /// Unselected voxels are hidden while selected ones keep their current visibility, so a
        /// hidden selected voxel stays hidden.
        /// </summary>
        public void HideUnselectedVoxels()
        {
            int total = NumVoxels.X * NumVoxels.Y * NumVoxels.Z;
            for (int iVoxel = 0; iVoxel < total; iVoxel++)
            {
                if (!Voxels[iVoxel].Selected)
                {
                    Voxels[iVoxel].Visible = false;
                }
            }
            CreateGraphicsSurface();
        }

        public void WriteVoxelsToURL(string path)
        {
            WriteVoxelsToURL(path, null);
        }

        /// <summary>
        /// Writes the full input grid as text, one line per (x, y) row with Z values. Without cell
        /// parameters the file has one header line before the sizes, the layout
        /// ImportDataFromVoxelFile reads; with them it has two, the layout the GRD import reads.
        /// FileMode.Create replaces an existing file.
        /// </summary>
        public void WriteVoxelsToURL(string path, double[] cellPrms)
        {
            FileStream fileStream = new FileStream(path, FileMode.Create);

            using (CMStreamWriter writer = new CMStreamWriter(fileStream, Encoding.UTF8))
            {
                writer.WriteLine("Voxel data for \"{0}\" exported from ZalsaTor X for Windows", Title);
                if (cellPrms != null)
                {
                    // Exactly six cell parameters are written, so a non-null array needs at least
                    // six entries.
                    writer.WriteLine("{0:F6} {1:F6} {2:F6} {3:F6} {4:F6} {5:F6}", cellPrms[0], cellPrms[1], cellPrms[2], cellPrms[3], cellPrms[4], cellPrms[5]);
                }

                // Output the header
                writer.WriteLine("{0}    {1}    {2}", NumInputData.X, NumInputData.Y, NumInputData.Z);

                // Output the data
                int iData = 0;
                for (int ix = 0; ix < NumInputData.X; ix++)
                {
                    for (int iy = 0; iy < NumInputData.Y; iy++)
                    {
                        string valString = "";
                        for (int iz = 0; iz < NumInputData.Z; iz++)
                        {
                            // Each value is 13 characters wide in exponent form with six decimals
                            // and the invariant culture, so 1.5 is written as 1.500000e+00
                            // whatever the system locale; iData walks InputData in its stored
                            // z-fastest order.
                            valString += String.Format(CultureInfo.InvariantCulture, "{0,13:0.000000e+00}    ", InputData[iData++]);
                        }
                        writer.WriteLine("{0}", StringUtils.ToUTF8(valString, true));
                    }
                }
            }
        }
        #endregion

        #region Graphics Related
        public void CreateGraphicsSurface()
        {
            CreateGraphicsSurface(true);
        }

        /// <summary>
        /// Builds a new graphics volume from the current voxel window, adjusted data range, voxel
        /// size and periodicity, and clears all three completion flags so the next Complete* calls
        /// redo their work.
        /// </summary>
        private void CreateGraphicsSurface(bool allowOversampling)
        {
            CMVector voxelSize = VoxelSize();
            CMRange dataRange = AdjustedInputDataRange();
            // VOXEL TYPE BYTE DOES NOT SUPPORT OVERSAMPLING
            if (VoxelType == CMVolumeVoxelType.kVolumeVoxelTypeByte) allowOversampling = false;
            GraphicsVolume = new AlreDor.CMGraphics.CMGraphicsVolume(Voxels, NumVoxels, dataRange, voxelSize, InputPlotRangeMin, InputPlotRangeMax, IsPeriodic(), ShowAbsoluteValues, allowOversampling);
            VolumeComplete = false;
            MainVolumeComplete = false;
            PreviewComplete = false;
        }

        /// <summary>
        /// Rebuilds the graphics volume with the requested oversampling and generates the surface
        /// at once from the current threshold, using the same iso calculation as RegenerateVolume.
        /// </summary>
        public void EnableOversampling(bool allowOversampling)
        {
            CreateGraphicsSurface(allowOversampling);
            VolumeComplete = false;
            CMRange dataRange = AdjustedInputDataRange();
            float isoMin = (float)(dataRange.Min + Threshold.Min * (dataRange.Max - dataRange.Min));
            float isoMax = (float)(dataRange.Min + Threshold.Max * (dataRange.Max - dataRange.Min));
            GraphicsVolume.GenerateSurface(isoMin, isoMax);
        }

        /// <summary>
        /// Runs once per graphics volume: it creates one if needed, aligns it, builds the point
        /// cloud over PlotRangeMin..PlotRangeMax and generates the surface. VolumeComplete is set
        /// before the work, so a second call returns at once.
        /// </summary>
        public void CompleteVolume()
        {
            if (VolumeComplete)return;
            if (GraphicsVolume == null) CreateGraphicsSurface();
            VolumeComplete = true;
            GraphicsVolume.AlignVolume();
            GraphicsVolume.GeneratePointCloud(PlotRangeMin, PlotRangeMax);
            RegenerateVolume();
        }

        /// <summary>
        /// Meant to be called repeatedly: PreviewComplete turns true only when both the preview
        /// point cloud and the preview surface report completion, and GraphicsVolume must already
        /// exist.
        /// </summary>
        public void CompletePreviewVolume()
        {
            if (!PreviewComplete)
            {
                bool complete = GraphicsVolume.CompletePointCloudForPreview();
                if (complete)
                {
                    complete = GraphicsVolume.CompleteSurfaceForPreview();
                    uint check = GraphicsVolume.GLPreviewTexture;
                    PreviewComplete = complete;
                }
            }
        }

        /// <summary>
        /// Main-view counterpart of the preview completion, with the same two-step check and the
        /// same need for an existing GraphicsVolume.
        /// </summary>
        public void CompleteMainViewVolume()
        {
            if (!MainVolumeComplete)
            {
                bool complete = GraphicsVolume.CompletePointCloudForMainView();
                if (complete)
                {
                    complete = GraphicsVolume.CompleteSurfaceForMainView();
                    uint check = GraphicsVolume.GLTexture;
                    MainVolumeComplete = complete;
                }
            }
        }

        /// <summary>
        /// Maps the threshold fractions onto the adjusted data range. With data -2..8 and threshold
        /// 0.05..1, isoMin = -2 + 0.05*10 = -1.5 and isoMax = 8; with ShowAbsoluteValues the range
        /// becomes 0..8, giving 0.4..8. Both completion flags are cleared so the views pick up the
        /// new surface.
        /// </summary>
        public void RegenerateVolume()
        {
            CMRange dataRange = AdjustedInputDataRange();
            double isoMin = dataRange.Min + Threshold.Min * (dataRange.Max - dataRange.Min);
            double isoMax = dataRange.Min + Threshold.Max * (dataRange.Max - dataRange.Min);
            GraphicsVolume.GenerateSurface((float)isoMin, (float)isoMax);
            MainVolumeComplete = false;
            PreviewComplete = false;
        }

        /// <summary>
        /// AutoMapper copies the mapped properties onto a new instance, then InputData and Voxels
        /// are given new arrays filled with Array.Copy. The sizes come from NumInputData and
        /// NumVoxels, so both arrays must be non-null and at least that long.
        /// </summary>
        public CMVolumetricDataset Clone()
        {
            CMVolumetricDataset data = new CMVolumetricDataset();
            AutoMapper.Mapper.Map(this, data);
            int total = NumInputData.X * NumInputData.Y * NumInputData.Z;
            data.InputData = new double[total];
            Array.Copy(InputData, data.InputData, total);
            total = NumVoxels.X * NumVoxels.Y * NumVoxels.Z;
            data.Voxels = new CMVoxelRec[total];
            Array.Copy(Voxels, data.Voxels, total);
            return data;
        }
        #endregion

        #region Analysis
        /// <summary>
        /// Counts visible voxels whose value, absolute if ShowAbsoluteValues is set, lies inside
        /// the iso range, and multiplies by one voxel's share of the cell. For a periodic 10x10x10
        /// grid the voxel size is 0.1 per axis, so with cellVolume 1000 each counted voxel adds 1.
        /// </summary>
        public double FilledVolumeForCellVolume(double cellVolume)
        {
            // Count visible voxels within the threshold
            int total = NumVoxels.X * NumVoxels.Y * NumVoxels.Z;
            int numVoxelsVisible = 0;
            CMRange dataRange = AdjustedInputDataRange();
            double isoMin = dataRange.Min + Threshold.Min * (dataRange.Max - dataRange.Min);
            double isoMax = dataRange.Min + Threshold.Max * (dataRange.Max - dataRange.Min);
            for (int iVoxel = 0; iVoxel < total; iVoxel++)
            {
                if (Voxels[iVoxel].Visible)
                {
                    double value = ShowAbsoluteValues ? Math.Abs(Voxels[iVoxel].Value) : Voxels[iVoxel].Value;
                    if (value >= isoMin && value <= isoMax)
                    {
                        numVoxelsVisible++;
                    }
                }
            }
            // Calculate volume of one voxel
            CMVector voxelSize = VoxelSize();
            double oneVoxelVol = cellVolume * voxelSize.X * voxelSize.Y * voxelSize.Z;

            // Return the filled volume
            return numVoxelsVisible * oneVoxelVol;
        }

        /// <summary>
        /// Estimates surface area from inside voxels that have at least one exposed face. A face
        /// counts as exposed when its neighbour is hidden or outside the iso range; faces at the
        /// edge of the window are not counted. Voxels are binned by their number of exposed faces,
        /// and bins 1, 2 and 3 are weighted by the squared edge length times 1, √2 and √27/4 (about
        /// 1, 1.414 and 1.299).
        /// </summary>
        public double SurfaceAreaForCellVolume(double cellVolume)
        {
            // This comes from Chem. Phys. Chem 2011, 12, 3309 – 3316
            // http://dx.doi.org/10.1002/cphc.201100594

            // Start at zero
            int totalVoxelsVisible = 0;
            // Offsets to the six face-adjacent neighbours
            CMIntVector[] deltas = new CMIntVector[] {
            new CMIntVector(0, 0, -1), new CMIntVector(0, 0, 1),
            new CMIntVector(0, -1, 0), new CMIntVector(0, 1, 0),
            new CMIntVector(-1, 0, 0), new CMIntVector(1, 0, 0) };
            // Indexed by exposed-face count 0 to 6; only counts 1 to 3 enter the area sum below.
            int[] histogram = new int[7];
            CMRange dataRange = AdjustedInputDataRange();
            double isoMin = dataRange.Min + Threshold.Min * (dataRange.Max - dataRange.Min);
            double isoMax = dataRange.Min + Threshold.Max * (dataRange.Max - dataRange.Min);

            for (int ix = 0; ix < NumVoxels.X; ix++)
            {
                for (int iy = 0; iy < NumVoxels.Y; iy++)
                {
                    for (int iz = 0; iz < NumVoxels.Z; iz++)
                    {
                        // Get this point
                        CMIntVector point = new CMIntVector(ix, iy, iz);
                        // Get the corresponding voxel
                        int pointNum = VoxelNumberForIndices(point);
                        if (!Voxels[pointNum].Visible) continue;
                        // If this point is outside the threshold, move on
                        double value = ShowAbsoluteValues ? Math.Abs(Voxels[pointNum].Value) : Voxels[pointNum].Value;
                        if (value < isoMin || value > isoMax) continue;

                        // See how many nearest neighbours are not in this volume
                        int numExposedFaces = 0;
                        for (int i = 0; i < 6; i++)
                        {
                            // Apply a neighbour offset
                            CMIntVector adjacentPoint = CMVectorMath.Add(point, deltas[i]);
                            // Check that this point is valid
                            if (!IndicesAreValid(adjacentPoint)) continue;
                            int adjacentPointNum = VoxelNumberForIndices(adjacentPoint);
                            if (Voxels[adjacentPointNum].Visible)
                            {
                                double adjacentValue = ShowAbsoluteValues ? Math.Abs(Voxels[adjacentPointNum].Value) : Voxels[adjacentPointNum].Value;
                                if (adjacentValue < isoMin || adjacentValue > isoMax) numExposedFaces++;
                            }
                            else
                            {
                                numExposedFaces++;
                            }
                        }

                        // Update the histogram
                        if (numExposedFaces > 0)
                        {
                            histogram[numExposedFaces]++;
                            totalVoxelsVisible++;
                        }
                    }
                }
            }

            // Calculate volume of one voxel
            CMVector voxelSize = VoxelSize();
            double oneVoxelVol = cellVolume * voxelSize.X * voxelSize.Y * voxelSize.Z;
            // Edge of a cube with one voxel's volume: a voxel volume of 8 gives an edge of 2 and a
            // one-face area of 4.
            double edgeLength = Math.Pow(oneVoxelVol, 1.0 / 3.0);
            double oneSquare = edgeLength * edgeLength;
            double twoSquare = Math.Sqrt(2.0) * oneSquare;
            double threeSquare = 0.25 * Math.Sqrt(27.0) * oneSquare;
            double area = oneSquare * histogram[1] + twoSquare * histogram[2] + threeSquare * histogram[3];
            return area;
        }

        /// <summary>
        /// Bounds check against the voxel window, not the input grid.
        /// </summary>
        private bool IndicesAreValid(CMIntVector indices)
        {
            for (int i = 0; i < 3; i++)
            {
                if (indices[i] < 0) return false;
                if (indices[i] >= NumVoxels[i]) return false;
            }
            return true;
        }

        // Counts of the input values in numBins equal bins across InputDataRange
        private int[] HistogramDataWithBins(int numBins)
        {
            int[] bins = new int[numBins];
            double width = InputDataRange.Max - InputDataRange.Min;
            if (InputData == null || width <= 0) return bins;
            foreach (double value in InputData)
            {
                int bin = (int)((value - InputDataRange.Min) / width * numBins);
                bins[Math.Max(0, Math.Min(numBins - 1, bin))]++;
            }
            return bins;
        }

        /// <summary>
        /// 101 points of (bin index, count) over InputDataRange, in bin order.
        /// </summary>
        public List<Point> Histogram()
        {
            int numBins = 101;
            int[] bins = HistogramDataWithBins(numBins);
            List<Point> points = new List<Point>();
            for (int i = 0; i < numBins; i++)
            {
                points.Add(new Point(i, bins[i]));
            }
            return points;
        }

        /// <summary>
        /// Picks the first bin with the highest count and returns its lower edge: for range 0..10,
        /// bin 50 gives 0 + 10*50/101 ≈ 4.95. If every bin is empty the starting bin 50 is kept.
        /// </summary>
        public double Mode()
        {
            int[] bins = HistogramDataWithBins(101);
            int maxVal = 0;
            int maxBin = 50;
            for (int i = 0; i < 101; i++)
            {
                if (bins[i] > maxVal)
                {
                    maxVal = bins[i];
                    maxBin = i;
                }
            }
            return InputDataRange.Min + (InputDataRange.Max - InputDataRange.Min) * maxBin / 101;
        }

        /// <summary>
        /// Sorts a copy, so InputData keeps its order, and returns the element at count/2. For an
        /// even count that is the upper middle: sorted 1, 2, 3, 4 gives 3.
        /// </summary>
        public double Median()
        {
            int numInputData = NumInputData.X * NumInputData.Y * NumInputData.Z;
            double[] copyOfInput = new double[numInputData];
            Array.Copy(InputData, copyOfInput, InputData.Length);
            Array.Sort(copyOfInput, (a1, a2) =>
            {
                if (a1 > a2) return 1;
                else if (a1 < a2) return -1;
                return 0;
            });
            return copyOfInput[numInputData / 2];
        }

        /// <summary>
        /// Midpoint of the input data range, for example 4 for -2..10.
        /// </summary>
        private double Mid()
        {
            return 0.5 * (InputDataRange.Min + InputDataRange.Max);
        }

        /// <summary>
        /// Reports zero when there is no graphics volume yet.
        /// </summary>
        public int OversamplingAmount()
        {
            if (GraphicsVolume != null)
            {
                return GraphicsVolume.OversampleAmount;
            }
            return 0;
        }
        #endregion

        #region Utility
        /// <summary>
        /// Resizes the periodic input grid by linear interpolation one axis at a time, X, then Y,
        /// then Z, each stage feeding the next. An axis whose size does not change is copied
        /// straight through. A zero-sized stage returns null.
        /// </summary>
        public double[] ResampleInput(CMIntVector numOutputData)
        {
            // Initial array of size of output data (input X only changed)
            CMIntVector numVoxels1 = new CMIntVector(numOutputData.X, NumInputData.Y, NumInputData.Z);
            int total = numVoxels1.X * numVoxels1.Y * numVoxels1.Z;
            double[] voxels1 = new double[total];
            if (total == 0) return null;

            // If x is just cutting along boudary, just read data
            if (numOutputData.X == NumInputData.X)
            {
                Array.Copy(InputData, voxels1, total);
            }
            else
            {
                // scale = old size / new size. Going from 4 to 8 points gives 0.5, so output ix=3
                // samples x=1.5, halfway between input points 1 and 2.
                double scale = 1.0 * NumInputData.X / (1.0 * numOutputData.X);
                for (int iz = 0; iz < NumInputData.Z; iz++)
                    for (int iy = 0; iy < NumInputData.Y; iy++)
                        for (int ix = 0; ix < numVoxels1.X; ix++)
                        {
                            double x = ix * scale;
                            int xx0 = (int)Math.Floor(x);
                            int xx1 = 1 + xx0;
                            // Past the last point the interpolation wraps to point 0: with 4 input
                            // points, x=3.5 blends point 3 with point 0, which treats the data as
                            // periodic.
                            if (xx1 >= NumInputData.X) xx1 = 0;
                            int voxelNum0 = VoxelIndexAt(xx0, iy, iz, NumInputData);
                            int voxelNum1 = VoxelIndexAt(xx1, iy, iz, NumInputData);
                            double value = InputData[voxelNum0];
                            double next = InputData[voxelNum1];
                            int voxelNum = VoxelIndexAt(ix, iy, iz, numVoxels1);
                            voxels1[voxelNum] = value + (next - value) * (x - xx0);
                        }
            }

            // Fill array of output data size with input x,y scaled data
            CMIntVector numVoxels2 = new CMIntVector(numOutputData.X, numOutputData.Y, NumInputData.Z);
            total = numVoxels2.X * numVoxels2.Y * numVoxels2.Z;
            double[] voxels2 = new double[total];
            if (total == 0) return null;

            // If y is just cutting along boudary, just read data
            if (numOutputData.Y == NumInputData.Y)
            {
                Array.Copy(voxels1, voxels2, total);
            }
            else
            {
                // Same interpolation along Y on the X-resized grid, which still has the input's Y
                // and Z sizes.
                double scale = 1.0 * NumInputData.Y / (1.0 * numOutputData.Y);
                for (int iz = 0; iz < numVoxels1.Z; iz++)
                    for (int ix = 0; ix < numVoxels1.X; ix++)
                        for (int iy = 0; iy < numVoxels2.Y; iy++)
                        {
                            double y = iy * scale;
                            int yy0 = (int)Math.Floor(y);
                            int yy1 = 1 + yy0;
                            if (yy1 >= numVoxels1.Y) yy1 = 0;
                            int voxelNum0 = VoxelIndexAt(ix, yy0, iz, numVoxels1);
                            int voxelNum1 = VoxelIndexAt(ix, yy1, iz, numVoxels1);
                            double value = voxels1[voxelNum0];
                            double next = voxels1[voxelNum1];
                            int voxelNum = VoxelIndexAt(ix, iy, iz, numVoxels2);
                            voxels2[voxelNum] = value + (next - value) * (y - yy0);
                        }
            }
            // Fill array of output data size with input x,y,z scaled data
            CMIntVector numVoxels3 = numOutputData.Clone();
            total = numVoxels3.X * numVoxels3.Y * numVoxels3.Z;
            double[] voxels3 = new double[total];
            if (total == 0) return null;
            // If z is just cutting along boudary, just read data
            if (numOutputData.Z == NumInputData.Z)
            {
                Array.Copy(voxels2, voxels3, total);
            }
            else
            {
                // Final stage along Z; its output has exactly the requested sizes on all three
                // axes.
                double scale = 1.0 * NumInputData.Z / (1.0 * numOutputData.Z);
                for (int iy = 0; iy < numVoxels2.Y; iy++)
                    for (int ix = 0; ix < numVoxels2.X; ix++)
                        for (int iz = 0; iz < numVoxels3.Z; iz++)
                        {
                            double z = iz * scale;
                            int zz0 = (int)Math.Floor(z);
                            int zz1 = 1 + zz0;
                            if (zz1 >= numVoxels2.Z) zz1 = 0;
                            int voxelNum0 = VoxelIndexAt(ix, iy, zz0, numVoxels2);
                            int voxelNum1 = VoxelIndexAt(ix, iy, zz1, numVoxels2);
                            double value = voxels2[voxelNum0];
                            double next = voxels2[voxelNum1];
                            int voxelNum = VoxelIndexAt(ix, iy, iz, numVoxels3);
                            voxels3[voxelNum] = value + (next - value) * (z - zz0);
                        }
            }

            // Return the new data
            return voxels3;
        }

        /// <summary>
        /// Z-fastest flat index for any grid: (1, 2, 3) in a 4x5x6 grid gives 1*30 + 2*6 + 3 = 45.
        /// </summary>
        private int VoxelIndexAt(int ix, int iy, int iz, CMIntVector numVoxels)
        {
            return ix * numVoxels.Y * numVoxels.Z + iy * numVoxels.Z + iz;
        }

        /// <summary>
        /// Maps a coordinate to a flat index in a grid of the given size. For a unit-cell range the
        /// coordinate is brought into the cell by CMVectorMath.InsideCell, floored per axis, and an
        /// index equal to the size wraps to 0. For other ranges it is clamped into the box, scaled,
        /// and clamped to the last index: range 0..2 with 4 points maps 1.9 to 3 and 2.0 to 4,
        /// clamped to 3.
        /// </summary>
        public static int VoxelNumberForPoint(CMVector fracCoordinates, CMIntVector numVoxels, CMVector voxelRangeMin, CMVector voxelRangeMax)
        {
            CMVector zero = new CMVector();
            CMVector one = new CMVector(1.0, 1.0, 1.0);
            bool periodic = CMVectorMath.AreEqual(voxelRangeMin, zero) && CMVectorMath.AreEqual(voxelRangeMax, one);

            CMIntVector indices = null;
            if (periodic)
            {
                CMVector frac = CMVectorMath.InsideCell(fracCoordinates);
                indices = new CMIntVector((int)Math.Floor(frac.X * numVoxels.X), (int)Math.Floor(frac.Y * numVoxels.Y), (int)Math.Floor(frac.Z * numVoxels.Z));
                if (indices.X >= numVoxels.X) indices.X = 0;
                if (indices.Y >= numVoxels.Y) indices.Y = 0;
                if (indices.Z >= numVoxels.Z) indices.Z = 0;
            }
            else
            {
                CMVector pt = fracCoordinates;
                indices = new CMIntVector();
                for (int i = 0; i < 3; i++)
                {
                    if (pt[i] < voxelRangeMin[i]) pt[i] = voxelRangeMin[i];
                    else if (pt[i] > voxelRangeMax[i]) pt[i] = voxelRangeMax[i];
                    indices[i] = (int)(numVoxels[i] * (pt[i] - voxelRangeMin[i]) / (voxelRangeMax[i] - voxelRangeMin[i]));
                    if (indices[i] < 0) indices[i] = 0;
                    else if (indices[i] >= numVoxels[i]) indices[i] = numVoxels[i] - 1;
                }
            }
            return indices.X * numVoxels.Y * numVoxels.Z + indices.Y * numVoxels.Z + indices.Z;
        }

        /// <summary>
        /// Z-fastest index into the voxel window, using NumVoxels rather than NumInputData.
        /// </summary>
        private int VoxelNumberForIndices(CMIntVector indices)
        {
            return indices.X * (NumVoxels.Y * NumVoxels.Z) + indices.Y * NumVoxels.Z + indices.Z;
        }

        private CMIntVector IndicesForVoxelNumber(int num)
        {
            return IndicesForVoxelNumber(num, NumVoxels);
        }

        /// <summary>
        /// Defaults to the z-fastest layout used throughout this class.
        /// </summary>
        public static CMIntVector IndicesForVoxelNumber(long voxelIndex, CMIntVector numVoxels)
        {
            return IndicesForVoxelNumber(voxelIndex, numVoxels, true);
        }

        /// <summary>
        /// Inverse of the flat index: 45 in a 4x5x6 grid with z fastest gives (1, 2, 3). With
        /// zFastest false x varies fastest instead.
        /// </summary>
        public static CMIntVector IndicesForVoxelNumber(long voxelIndex, CMIntVector numVoxels, bool zFastest)
        {
            CMIntVector indices = new CMIntVector();
            long index;
            if (zFastest)
            {
                indices.X = (int)voxelIndex / (numVoxels.Z * numVoxels.Y);
                index = voxelIndex - indices.X * (numVoxels.Z * numVoxels.Y);
                indices.Y = (int)index / numVoxels.Z;
                index -= indices.Y * numVoxels.Z;
                indices.Z = (int)index;
            }
            else
            {
                indices.Z = (int)voxelIndex / (numVoxels.X * numVoxels.Y);
                index = voxelIndex - indices.Z * (numVoxels.X * numVoxels.Y);
                indices.Y = (int)index / numVoxels.X;
                index -= indices.Y * numVoxels.X;
                indices.X = (int)index;
            }
            return indices;
        }

        /// <summary>
        /// Position of a grid index with spacing extent / N, so the last index sits one step short
        /// of the max: with range 0..1 and 4 points, index 2 gives 0.5 and index 3 gives 0.75.
        /// </summary>
        public static CMVector PointForVoxelNumber(long voxelNumber, CMIntVector numVoxels, CMVector voxelRangeMin, CMVector voxelRangeMax)
        {
            CMIntVector indices = IndicesForVoxelNumber(voxelNumber, numVoxels);
            CMVector point = new CMVector();
            point.X = voxelRangeMin.X + (voxelRangeMax.X - voxelRangeMin.X) * 1.0 * indices.X / numVoxels.X;
            point.Y = voxelRangeMin.Y + (voxelRangeMax.Y - voxelRangeMin.Y) * 1.0 * indices.Y / numVoxels.Y;
            point.Z = voxelRangeMin.Z + (voxelRangeMax.Z - voxelRangeMin.Z) * 1.0 * indices.Z / numVoxels.Z;
            return point;
        }

        /// <summary>
        /// Uses the window size NumVoxels with the input plot range, which is how
        /// CreateVoxelsInRange places non-periodic voxels.
        /// </summary>
        private CMVector PointForVoxelNumber(int voxelIndex)
        {
            return PointForVoxelNumber(voxelIndex, NumVoxels, InputPlotRangeMin, InputPlotRangeMax);
        }

        /// <summary>
        /// With ShowAbsoluteValues the range is folded to absolute values; otherwise a clone is
        /// returned, so callers can change the result without touching InputDataRange.
        /// </summary>
        public CMRange AdjustedInputDataRange()
        {
            if (ShowAbsoluteValues) return AbsoluteRange(InputDataRange);
            else return InputDataRange.Clone();
        }

        /// <summary>
        /// A range crossing zero becomes 0..largest magnitude, so -5..3 gives 0..5. A range
        /// starting at zero or above keeps its absolute ends in ascending order, so 2..7 stays
        /// 2..7.
        /// </summary>
        private static CMRange AbsoluteRange(CMRange theInputRange)
        {
            CMRange newRange = new CMRange(0.0, 0.0);
            double tempInMax = Math.Abs(theInputRange.Max);
            double tempInMin = Math.Abs(theInputRange.Min);
            if (theInputRange.Min < 0.0)
            {
                newRange.Min = 0.0;
                if (tempInMax > tempInMin) newRange.Max = tempInMax;
                else newRange.Max = tempInMin;
            }
            else
            {
                if (tempInMax > tempInMin)
                {
                    newRange.Min = tempInMin;
                    newRange.Max = tempInMax;
                }
                else
                {
                    newRange.Min = tempInMax;
                    newRange.Max = tempInMin;
                }
            }
            return newRange;
        }
        #endregion

        #region Red/Blue Stereo
        /// <summary>
        /// Colours saved by OptimizeForRedBlueStereo and cleared by RestoreFromRedBlueStereo; null
        /// means nothing is saved.
        /// </summary>
        private CMColor SaveMinSurfaceColor;
        private CMColor SaveMaxSurfaceColor;
        private CMColor SaveTruncationColor;

        /// <summary>
        /// Saves clones of the three colours and replaces them with stereo-optimized versions. All
        /// three colours must be non-null. Call RestoreFromRedBlueStereo before optimizing again,
        /// because a second call saves the already adjusted colours.
        /// </summary>
        public void OptimizeForRedBlueStereo(bool useGreyscale)
        {
            // Save the existing colors
            SaveMinSurfaceColor = MinSurfaceColor.Clone();
            SaveMaxSurfaceColor = MaxSurfaceColor.Clone();
            SaveTruncationColor = TruncationColor.Clone();

            // New colors
            MinSurfaceColor = MinSurfaceColor.OptimizeColorForRedBlueStereo(useGreyscale);
            MaxSurfaceColor = MaxSurfaceColor.OptimizeColorForRedBlueStereo(useGreyscale);
            TruncationColor = TruncationColor.OptimizeColorForRedBlueStereo(useGreyscale);
        }

        /// <summary>
        /// Restores each colour only if a saved copy exists, then clears the saved copies, so a
        /// second restore changes nothing.
        /// </summary>
        public void RestoreFromRedBlueStereo()
        {
            // Restore the saved color settings
            if (SaveMinSurfaceColor != null) MinSurfaceColor = SaveMinSurfaceColor.Clone();
            if (SaveMaxSurfaceColor != null) MaxSurfaceColor = SaveMaxSurfaceColor.Clone();
            if (SaveTruncationColor != null) TruncationColor = SaveTruncationColor.Clone();

            // Release the stored colors
            SaveMinSurfaceColor = null;
            SaveMaxSurfaceColor = null;
            SaveTruncationColor = null;
        }
        #endregion
    }
}
