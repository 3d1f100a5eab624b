/*
 * Parses a volumetric CUBE file into a crystal with atom sites and one grid dataset. After two
 * comment lines it reads the atom count and origin, then three axis lines that each hold a voxel
 * count and a step vector, then the atom lines, then the grid values. Lengths are converted from
 * Bohr to Angstrom. The cell lengths and angles come from the full edge vectors, and atom
 * positions are mapped to fractional coordinates through the inverse of the edge matrix. There is
 * no exception handling, so a malformed number or a missing line throws to the caller.
 */
using AlreDor.Model;
using AlreDor.Utils;
using CMUtils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace AlreDor.Files
{
    internal class CMCubeFileImporter : FileImporter
    {
        public CMCubeFileImporter() : base(null, false)
        {
        }

        public override MemoryStream IconImage()
        {
            return GetIcon("cube");
        }

        public override bool Import(Stream stream, string name)
        {
            // An empty stream fails without an error message.
            if (stream.Length == 0)
                return false;
            StreamReader dataFile = new StreamReader(stream);
            // RemoveEmptyEntries drops blank lines, so every index below counts only non-empty
            // lines, and the first two of those are skipped as comments.
            string[] lines = dataFile.ReadToEnd().Split(NewLineSeparators, StringSplitOptions.RemoveEmptyEntries);
            int numLines = lines.Length;

            CMCrystal newCrystal = NewCrystal();
            newCrystal.Name = name;

            int lineIndex = 0;
            lineIndex += 2;

            // 3rd line contains number of atoms and whether or not multiple data sets follow.
            // Only single data sets are supported by this import function.
            String line = lines[lineIndex];
            // NUL characters at either end are stripped before splitting.
            line = line.Trim('\0');
            string[] keywords = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            int numAtoms = Convert.ToInt32(keywords[0]);
            if (numAtoms < 0)
            {
                Error = "Unable to import \"CUBE\" file:";
                ErrorDetail = "Negative number of atoms specified - multiple data sets not supported by this program.";
                return false;
            }

            // Last 3 numbers of the 3 line contain origin, which
            // must apply to the whole dataset
            CMVector originOffset = new CMVector(Convert.ToDouble(keywords[1]), Convert.ToDouble(keywords[2]), Convert.ToDouble(keywords[3]));
            // The origin is converted to Angstrom so it can be subtracted from atom positions
            // converted the same way.
            originOffset = CMVectorMath.CopyWithScale(originOffset, CMMath.BohrToAngstrom);
            lineIndex++;

            // Next 3 lines contain the voxel edges and counts
            CMVector incA, incB, incC;
            // Holds the number of grid points along each of the three axes.
            var steps = new CMIntVector();

            // the sign of the number of steps may be negative, so here we'll take the absolute value:
            line = lines[lineIndex++].Trim('\0');
            keywords = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            steps.X = Convert.ToInt32(keywords[0]);
            if (steps.X < 0) steps.X *= -1;
            incA = new CMVector(Convert.ToDouble(keywords[1]), Convert.ToDouble(keywords[2]), Convert.ToDouble(keywords[3]));

            line = lines[lineIndex++].Trim('\0');
            keywords = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            steps.Y = Convert.ToInt32(keywords[0]);
            if (steps.Y < 0) steps.Y *= -1;
            incB = new CMVector(Convert.ToDouble(keywords[1]), Convert.ToDouble(keywords[2]), Convert.ToDouble(keywords[3]));

            line = lines[lineIndex++].Trim('\0');
            keywords = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            steps.Z = Convert.ToInt32(keywords[0]);
            if (steps.Z < 0) steps.Z *= -1;
            incC = new CMVector(Convert.ToDouble(keywords[1]), Convert.ToDouble(keywords[2]), Convert.ToDouble(keywords[3]));

            // Each per-voxel step is multiplied by its count, giving the whole cell edge in
            // Angstrom. For example, 40 steps of 0.25 Bohr become a 10 Bohr edge before
            // conversion.
            incA = CMVectorMath.CopyWithScale(incA, steps.X * CMMath.BohrToAngstrom);
            incB = CMVectorMath.CopyWithScale(incB, steps.Y * CMMath.BohrToAngstrom);
            incC = CMVectorMath.CopyWithScale(incC, steps.Z * CMMath.BohrToAngstrom);

            // The edge vector lengths become the cell lengths a, b and c.
            newCrystal.A = incA.Magnitude();
            newCrystal.B = incB.Magnitude();
            newCrystal.C = incC.Magnitude();

            var incANorm = CMVectorMath.Normalize(incA);
            var incBNorm = CMVectorMath.Normalize(incB);
            var incCNorm = CMVectorMath.Normalize(incC);
            // Each angle comes from the dot product of two unit edges: alpha between b and c, beta
            // between a and c, gamma between a and b. For orthogonal edges the dot product is 0,
            // and acos gives 90 degrees.
            newCrystal.Alpha = CMMath.RadToDeg * Math.Acos(CMVectorMath.Dot(incBNorm, incCNorm));
            newCrystal.Beta = CMMath.RadToDeg * Math.Acos(CMVectorMath.Dot(incANorm, incCNorm));
            newCrystal.Gamma = CMMath.RadToDeg * Math.Acos(CMVectorMath.Dot(incANorm, incBNorm));

            // These need the lengths and angles set just above.
            newCrystal.CalculateReciprocalCell();
            newCrystal.CalculateMetricTensor();

            // parity is in HKL so needs a fractional transformation matrix
            var hTransform = new CMMatrix();
            // The columns are the edge vectors A, B and C, so the inverse maps a Cartesian offset
            // to fractional coordinates. With orthogonal 10 Å edges, an offset of (5, 0, 0) maps
            // to (0.5, 0, 0).
            for (int i = 0; i < 3; i++)
            {
                hTransform[i, 0] = incA[i];
                hTransform[i, 1] = incB[i];
                hTransform[i, 2] = incC[i];
            }
            var hTransformInverted = new CMMatrix();
            CMMatrixMath.Invert(hTransform, out hTransformInverted);

            // next numAtoms number of lines contain atoms!
            var sites = new List<CMSite>();
            for(int i = 0; i < numAtoms; ++i)
            {
                // Each atom line holds the atomic number, the charge, then x, y and z in Bohr;
                // unlike the header lines, it is not stripped of NULs.
                keywords = lines[lineIndex++].Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                int atomicNumber = Convert.ToInt32(keywords[0]);
                double charge = Convert.ToDouble(keywords[1]);
                CMVector coordinates = new CMVector(Convert.ToDouble(keywords[2]), Convert.ToDouble(keywords[3]), Convert.ToDouble(keywords[4]));
                coordinates = CMVectorMath.CopyWithScale(coordinates, CMMath.BohrToAngstrom);
                // Subtracting the origin makes fractional coordinates relative to the grid corner
                // rather than the file's coordinate origin.
                coordinates = CMVectorMath.SubtractVector(coordinates, originOffset);
                CMVector fracCoords = CMMatrixMath.MultiplyVector(hTransformInverted, coordinates);
                string symbol = CMElements.SymbolForAtomicNumber(atomicNumber);
                CMSite newSite = new CMSite(symbol);
                // Labels combine the element with the 1-based position in the file, for example
                // "O1".
                newSite.Label = $"{symbol}{i + 1}";
                newSite.FracCoordinates = fracCoords;
                newSite.Charge = charge;
                // The charge is also written into the site notes as text.
                newSite.Notes = $"Charge: {charge}";
                sites.Add(newSite);
            }
            newCrystal.SetSites(sites);

            newCrystal.Notes = StringUtils.PlainTextToRtf($"Imported from CUBE file");

            // every grid value takes at least one character of the file, so a grid
            // larger than the file itself cannot be described by it
            long numVoxels = (long)steps.X * steps.Y * steps.Z;
            if (steps.X < 0 || steps.Y < 0 || steps.Z < 0 || numVoxels > stream.Length)
            {
                Error = "Unable to import \"CUBE\" file:";
                ErrorDetail = "The volumetric grid dimensions do not match the data in the file.";
                return false;
            }

            // One slot per voxel. Slots never reached by the loop below keep their default of
            // zero.
            var volumes = new double[numVoxels];
            // The range starts inverted, so the first value read sets both the minimum and the
            // maximum.
            var volumeRange = new CMRange(double.MaxValue, double.MinValue);
            line = lines[lineIndex];
            // The scanner starts on the first line after the atoms, with TrimCharacters removed
            // from its start.
            CMScanner scanner = new CMScanner(line.TrimStart(TrimCharacters), false);
            int volumeIndex = 0;
            // The outer loop runs over steps.X and the inner loop over steps.Z, so values are
            // stored in the order they appear in the file, with the last index changing fastest.
            for (int yi = 0; yi < steps.X; ++yi)
            {
                for (int zi = 0; zi < steps.Y; ++zi)
                {
                    for (int xi = 0; xi < steps.Z; ++xi)
                    {
                        double value = 0.0;

                        if (!scanner.hasNextDouble())
                        {
                            // the CUBE format unfortunately doesn't constrain the number of columns
                            // we encounter in a single line, so we have to manually go through
                            // each line to make sure we don't miss any...
                            lineIndex++;
                            // The break leaves only the innermost loop. Later iterations take this
                            // branch again and break at once, so after the data run out,
                            // volumeIndex stops advancing and the remaining voxels stay zero.
                            if (lineIndex >= numLines)
                                break;
                            scanner = new CMScanner(lines[lineIndex].TrimStart(TrimCharacters), false);
                            // A new line is assumed to start with a number; blank lines were
                            // already removed at the split.
                            value = scanner.nextDouble();
                        }
                        else
                            value = scanner.nextDouble();

                        volumes[volumeIndex++] = value;
                        if (volumeRange.Min > value)
                            volumeRange.Min = value;
                        if (volumeRange.Max < value)
                            volumeRange.Max = value;
                    }
                }
            }
            // The dataset receives the flat values, the grid dimensions and the observed minimum
            // and maximum.
            CMVolumetricDataset newDataset = new CMVolumetricDataset(volumes, steps, volumeRange);
            newDataset.Title = name;
            newDataset.DisplayMode = CMVolumeDisplayMode.kVolumeDisplayModeIsosurfaceGradient;
            // The display mode and threshold are fixed defaults and do not depend on the value
            // range just measured.
            newDataset.Threshold = new CMRange(0.5, 1.0);
            newCrystal.Datasets = new List<CMVolumetricDataset>();
            newCrystal.Datasets.Add(newDataset);

            newCrystal.PreviewImage = new CMImage(PreviewImage());
            // The lattice is generated after the sites and datasets are attached.
            newCrystal.GenerateLatticeForCellChanged(true);

            Structures.Add(newCrystal);

            return true;
        }
    }
}
