/*
 * Reads a CASTEP formatted grid file and builds a crystal that holds one volumetric dataset per
 * channel. Import stores the name and, for file streams, the extension, opens a reader into the
 * shared DataFile field and hands off to LoadData, which does all the parsing. LoadData reads
 * three lattice lines for the cell lengths and angles, then the channel count and grid size. It
 * skips to the data block and fills one flat array per channel from lines that give one-based grid
 * indices followed by values. The extension picks the dataset titles, and the finished crystal is
 * added to Structures.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using AlreDor;
using AlreDor.Model;
using AlreDor.Utils;
using CMUtils;

namespace AlreDor.Files
{
    class CMCASTEPDensityFileImporter : FileImporter
    {
        //=============================================================================
        private StreamReader DataFile;
        private string       Name;
        /// <summary>
        /// Extension of the source path, dot included, such as ".den_fmt". It stays empty for any
        /// stream that is not a FileStream, which sends titles to the name-based fallback.
        /// </summary>
        private string       FileExtension;

        //=============================================================================
        public CMCASTEPDensityFileImporter() : base(null, false)
        {
        }

        //=============================================================================
        public override bool Import(Stream stream, string name)
        {
            Name = name;
            FileExtension = string.Empty;

            // Only a FileStream carries a path, so memory or other streams get no extension.
            if (stream is FileStream)
            {
                FileExtension = Path.GetExtension((stream as FileStream).Name);
            }

            try
            {
                // Both the caller's stream and the reader are disposed here, whatever LoadData
                // returns.
                using (stream)
                using (DataFile = new StreamReader(stream))
                {
                    return LoadData();
                }
            }
            catch (System.Exception exc)
            {
                // Any exception thrown while reading or parsing is logged as a warning, and the
                // import then reports false.
                Logger.Instance.Warn(string.Format("Error importing CASTEP Density file: {0}", exc.Message));
            }

            return false;
        }

        //=============================================================================
        public override MemoryStream IconImage()
        {
            return GetIcon("castep");
        }

        //=============================================================================
        private bool LoadData()
        {
            // An empty file gives false without setting Error.
            if (DataFile.BaseStream.Length == 0)
                return false;

            if (DataFile.CurrentEncoding != Encoding.UTF8)
            {
                Error = "Unable to read file!";
                ErrorDetail = string.Format(@"This file does not appear to contain any readable data. (ZalsaTor expects plain-text ASCII.)");
                return false;
            }
            
            // Read header
            string line = string.Empty;
            string text = string.Empty;

            // All header values start at zero, and TryParse also writes zero into its out target
            // when it fails.
            double xx = 0.0;
            double xy = xx, xz = xx;
            double yx = xx, yy = xx, yz = xx;
            double zx = xx, zy = xx, zz = xx;
            double alpha = xx, beta = xx, gamma = xx;
            double a = xx, b = xx, c = xx;

            // Header - unit cell vectors
            line = DataFile.ReadLine();
            line = line.Trim();

            // After trimming, the first line must start with "BEGIN header", or the import returns
            // false with no error text.
            if (!line.StartsWith("BEGIN header"))
                return false;

            while (!DataFile.EndOfStream)
            {
                line = DataFile.ReadLine();
                line = line.Trim();
                if (line.StartsWith("Real Lattice(A)"))
                    break;
            }

            // Reaching end of stream before the lattice block leaves line unmatched, so the import
            // fails here.
            if (!line.StartsWith("Real Lattice(A)"))
                return false;

            line = DataFile.ReadLine();
            // Labels are stripped before splitting, so only five numbers remain: three vector
            // components, the cell length and the angle. For example, "5.0 0.0 0.0 a = 5.0 alpha =
            // 90.0" becomes the tokens 5.0, 0.0, 0.0, 5.0 and 90.0. "alpha" is removed before "a",
            // otherwise removing every "a" would leave a stray "lph" token.
            line = line.Replace("=", "");
            line = line.Replace("alpha", "");
            line = line.Replace("a", "");
            text = StringUtils.ToUTF8(line, true);
            string[] strparts = text.Split(new char[]{' '}, StringSplitOptions.RemoveEmptyEntries);
            if (strparts.Length < 5 || !double.TryParse(strparts[0], out xx)
            || !double.TryParse(strparts[1], out xy) || !double.TryParse(strparts[2], out xz)
            || !double.TryParse(strparts[3], out a) || !double.TryParse(strparts[4], out alpha))
            {
                ShowAlert("Error reading CASTEP density file", string.Format(CultureInfo.InvariantCulture, "Missing cell parameter(s) at line {0}", line));
            }

            line = DataFile.ReadLine();
            line = line.Replace("=", "");
            // The same order rule applies here: "beta" goes before "b", so no "eta" is left
            // behind.
            line = line.Replace("beta", "");
            line = line.Replace("b", "");
            text = StringUtils.ToUTF8(line, true);
            strparts = text.Split(new char[]{' '}, StringSplitOptions.RemoveEmptyEntries);
            if (strparts.Length < 5 || !double.TryParse(strparts[0], out yx)
            || !double.TryParse(strparts[1], out yy) || !double.TryParse(strparts[2], out yz)
            || !double.TryParse(strparts[3], out b) || !double.TryParse(strparts[4], out beta))
            {
                ShowAlert("Error reading CASTEP density file", string.Format(CultureInfo.InvariantCulture, "Missing cell parameter(s) at line {0}", line));
            }

            line = DataFile.ReadLine();
            line = line.Replace("=", "");
            line = line.Replace("gamma", "");
            line = line.Replace("c", "");
            text = StringUtils.ToUTF8(line, true);
            strparts = text.Split(new char[]{' '}, StringSplitOptions.RemoveEmptyEntries);
            if (strparts.Length < 5 || !double.TryParse(strparts[0], out zx)
            || !double.TryParse(strparts[1], out zy) || !double.TryParse(strparts[2], out zz)
            || !double.TryParse(strparts[3], out c) || !double.TryParse(strparts[4], out gamma))
            {
                ShowAlert("Error reading CASTEP density file", string.Format(CultureInfo.InvariantCulture, "Missing cell parameter(s) at line {0}", line));
            }

            // Build the matrix out of the lattice vectors
            CMMatrix matrix = new CMMatrix(xx, xy, xz, yx, yy, yz, zx, zy, zz);

            // BEGIN DEN_FORMATTED
            DataFile.ReadLine();

            // Get the number of NUM_CHANNELS (spin)
            int nchannels = 0;
            line = DataFile.ReadLine();
            text = StringUtils.ToUTF8(line, true);
            {
                // Only the leading digits after any indent count, so a line such as
                // "   1   ! nspins" yields 1. A line that starts with a label yields an empty
                // string, and the import fails.
                string lineFinal = new string(text.Trim().TakeWhile(car => Char.IsDigit(car)).ToArray()); 

                if (!int.TryParse(lineFinal, out nchannels))
                {
                    Logger.Instance.Error("Failed to read number of datasets");
                    return false;
                }
            }

            // Get the number of data points in each direction
            line = DataFile.ReadLine();

            text = StringUtils.ToUTF8(line, true);
            strparts = text.Split(new char[] {
                ' '
            }, StringSplitOptions.RemoveEmptyEntries);
            int nx = 0, ny = 0, nz = 0;
            // Grid sizes come from the first three tokens, and any further tokens on the line are
            // ignored.
            if (strparts.Length < 3 || !int.TryParse(strparts[0], out nx)
            || !int.TryParse(strparts[1], out  ny) || !int.TryParse(strparts[2], out nz))
            {
                Logger.Instance.Error("Error reading number of datapoints");
                return false;
            }
            // Zero sizes pass this check but are rejected once the point count is formed.
            if (nx < 0 || ny < 0 || nz < 0)
            {
                Logger.Instance.Error("Error reading number of datapoints");
                return false;
            }
            CMIntVector dimensions = new CMIntVector(nx, ny, nz);

            // Skip to the end of the header section
            while (!DataFile.EndOfStream)
            {
                // The scan first reaches "END header:", then the next loop reads up to the first
                // blank line. Data lines are taken to start right after it, so hitting end of
                // stream first fails the import.
                line = DataFile.ReadLine();
                line = line.Trim();
                if (line.StartsWith("END header:"))
                    break;
            }

            while (!DataFile.EndOfStream)
            {
                line = DataFile.ReadLine();
                line = line.Trim();
                if (line.Length == 0)
                    break;
            }

            if (DataFile.EndOfStream)
                return false;

            // Multiplying as long keeps a large grid, such as 2000 x 2000 x 2000 (8e9 points),
            // from wrapping around in int before the limit checks.
            long npTotal = (long)nx * ny * nz;

            if (npTotal == 0)
                return false;

            // Every data point occupies its own line of at least (3 + nchannels) columns
            if (npTotal > int.MaxValue || npTotal * (3L + nchannels) > DataFile.BaseStream.Length)
            {
                // This is a rough lower bound on file size. A 10 x 10 x 10 grid with 2 channels
                // needs at least 1000 * 5 = 5000 bytes, so headers that claim more points than the
                // file could hold are rejected.
                Logger.Instance.Error("Number of datapoints does not match the file size");
                return false;
            }

            int np = (int)npTotal;

            // Load dataset(s)
            double[][] data = new double[nchannels][];
            for (int ns = 0; ns < nchannels; ns++)
            {
                data[ns] = new double[np];
                if (data[ns] == null)
                    return false;
            }

            CMRange[] ranges = new CMRange[nchannels];
            for (int ns = 0; ns < nchannels; ns++)
            {
                // Starting Min at MaxValue and Max at MinValue lets the first value read set both
                // bounds.
                ranges[ns] = new CMRange(double.MaxValue, double.MinValue);
            }

            // Each data line needs three index columns plus one value per channel, so 2 channels
            // need at least 5 columns.
            int datastart = 3 + nchannels;

            for (int p = 0; p < np; p++)
            {
                // If the file ends early the loop stops, and points that were never read stay at
                // zero in every array.
                if (DataFile.EndOfStream)
                    break;

                line = DataFile.ReadLine();
                text = StringUtils.ToUTF8(line, true);
                strparts = text.Split(new char[]{' '}, StringSplitOptions.RemoveEmptyEntries);

                int i = 0,
                    j = 0,
                    k = 0;
                double[] value = new double[4];

                if (strparts.Length < datastart || !int.TryParse(strparts[0], out i)
                || !int.TryParse(strparts[1], out j) || !int.TryParse(strparts[2], out k))
                {
                    Logger.Instance.ErrorFormat(CultureInfo.InvariantCulture, "Expected {0} columns but found only {1} at line {2}", datastart, strparts.Length, line);
                    return false;
                }

                // At most four values after the indices are parsed, and any extra columns are
                // ignored.
                for (int col = 3; col < strparts.Length && col - 3 < 4; col++)
                {
                    if (!double.TryParse(strparts[col], out value[col - 3]))
                    {
                        Logger.Instance.ErrorFormat(CultureInfo.InvariantCulture, "Error reading dataset value at line {0}", line);
                        return false;
                    }
                }

                // Indices in the file are one-based, so they are shifted to zero-based before the
                // range check.
                i--;
                j--;
                k--;

                if (i < 0 || i >= dimensions.X || j < 0 || j >= dimensions.Y || k < 0 || k >= dimensions.Z)
                {
                    Logger.Instance.ErrorFormat(CultureInfo.InvariantCulture, "Data point index out of range at line {0}", line);
                    return false;
                }

                // The third index varies fastest. In a 4 x 5 x 6 grid, file indices 2 3 4 become
                // i=1, j=2, k=3 and land at 1*30 + 2*6 + 3 = 45. A repeated index overwrites the
                // earlier value.
                int add = i * dimensions.Y * dimensions.Z + j * dimensions.Z + k;

                if (add >= np)
                {
                    Logger.Instance.ErrorFormat(CultureInfo.InvariantCulture, "Data overflow (data point {1} > array size {2}) at line {0}", line, add + 1, np);
                    return false;
                }

                // Load dataset data
                for (int ns = 0; ns < nchannels && ns < 4; ns++)
                {
                    double val = value[ns];
                    data[ns][add] = val;

                    // Each channel's range follows the minimum and maximum of the values actually
                    // read.
                    if (ranges[ns].Min > val) ranges[ns].Min = val;
                    if (ranges[ns].Max < val) ranges[ns].Max = val;
                }
            }

            // Title determined by file type as reported by CASTEP
            CMRange range = new CMRange(0.5, 1.0);
            List<CMVolumetricDataset> datasets = new List<CMVolumetricDataset>();
            for (int ns = 0; ns < nchannels; ns++)
            {
                CMVolumetricDataset dataset = new CMVolumetricDataset(data[ns], dimensions, ranges[ns]);

                // The extension comparison is case-sensitive, so ".DEN_FMT" falls through to the
                // name-based title.
                if (FileExtension.Equals(".chdiff_fmt"))
                {
                    dataset.Title = "Electron Density Difference";
                }
                else if (FileExtension.Equals(".elf_fmt"))
                {
                    dataset.Title = "Electron Localization Function";
                }
                else if (FileExtension.Equals(".den_fmt"))
                {
                    // In a density file channel 0 is titled charge and channel 1 spin, and a third
                    // channel becomes "Density 3".
                    if (ns == 0)
                    {
                        dataset.Title = "Charge Density";
                    }
                    else if (ns == 1)
                    {
                        dataset.Title = "Spin Density";
                    }
                    else
                    {
                        dataset.Title = string.Format(CultureInfo.InvariantCulture, "Density {0}", ns + 1);
                    }
                }
                else
                {
                    // For an unknown or empty extension, the title is the import name plus a
                    // one-based channel number, such as "sample 1".
                    dataset.Title = string.Format(CultureInfo.InvariantCulture, "{0} {1}", Name, ns + 1);
                }
                dataset.DisplayMode = CMVolumeDisplayMode.kVolumeDisplayModeIsosurfaceGradient;
                // Every dataset gets the same fixed threshold of 0.5 to 1.0, independent of its
                // own value range.
                dataset.Threshold = range;
                datasets.Add(dataset);
            }

            CMCrystal crystal = NewCrystal();
            crystal.Name = Name;
            crystal.A = a;
            crystal.B = b;
            crystal.C = c;
            crystal.Alpha = alpha;
            crystal.Beta = beta;
            crystal.Gamma = gamma;
            // The crystal gets a single hidden site at the fractional origin, with a small radius,
            // alongside the datasets.
            CMSite origin = new CMSite("Or");
            origin.Label = "Origin";
            origin.FracCoordinates = new CMVector(0.0, 0.0, 0.0);
            origin.Visible = false;
            origin.Radius = 0.1;
            crystal.SetSites(new List<CMSite>{origin});
            crystal.Datasets = datasets;
            // Generate runs only after the cell parameters, the sites and the datasets have all
            // been set.
            crystal.Generate();

            // Only a file that reaches this point adds a crystal, exactly one, to Structures.
            Structures.Add(crystal);

            return true;
        }
    }
}
