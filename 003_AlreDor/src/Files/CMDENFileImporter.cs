/*
 * Reads a DEN text file into one crystal that carries one or more volumetric datasets. Import
 * records the name and, for a FileStream, the path; LoadData then reads the whole stream into
 * Lines and walks it with the shared LineIndex cursor. It reads an optional starred header line, a
 * count of extra lines, the cell parameters found that many lines further on, and a grid header
 * whose trailing numbers set how many datasets exist. Each dataset's values are loaded again from
 * the file path, and the datasets that load are attached to a new crystal with one hidden origin
 * site.
 */
using AlreDor.Model;
using AlreDor.Utils;
using CMUtils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace AlreDor.Files
{
    public class CMDENFileImporter : FileImporter
    {
        public CMDENFileImporter() : base(null, false)
        {
        }

        private const string kNumberOfConfigurationsTitle = "Total number of configurations input =";
        private const string kSpacegroupCentrosymmetricTitle = "Space group (centrosymmetric)    :";
        private const string kSpacegroupNonCentrosymmetricTitle = "Space group (noncentrosymmetric) :";
        private const string kCellParametersTitle = "Cell parameters (Angstroms/Degrees):";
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
        private const string kDividerLine =   "--------------------------------------------------------------------------------";

        private StreamReader DataFile;

        private string[] Lines;
        private int NumLines;
        private int LineIndex = 0;

        /// <summary>
        /// Disposes the stream and reader once LoadData returns. Any exception from parsing, such
        /// as an index past the end of Lines on a short file, is caught here, logged as a warning
        /// and turned into a false result.
        /// </summary>
        public override bool Import(Stream stream, string name)
        {
            this.FileName = name;

            // FilePath is set only for file streams; the dataset loader further down reads by this
            // path, not from the stream.
            if (stream is FileStream)
            {
                FilePath = (stream as FileStream).Name;
            }

            try
            {
                using (stream)
                using (this.DataFile = new StreamReader(stream))
                {
                    return LoadData();
               }
            }
            catch (Exception e)
            {
                Logger.Instance.Warn($@"Error importing DEN file: {e.ToString()}");
            }
            return false;
        }

        public override MemoryStream IconImage()
        {
            return GetIcon("den");
        }

        private bool LoadData()
        {
            // An empty stream is rejected without setting any Error text.
            if (DataFile.BaseStream.Length == 0)
                return false;

            // Only a reader whose current encoding is the UTF8 instance passes; any other encoding
            // is reported as unreadable.
            if (DataFile.CurrentEncoding != UTF8Encoding.UTF8)
            {
                Error = "Unable to read file!";
                ErrorDetail = $@"This file does not appear to contain any readable data. (ZalsaTor expects plain-text ASCII.)";
                return false;
            }

            var lines = DataFile.ReadToEnd();
            // Blank lines are kept, with StringSplitOptions.None, so that array positions match
            // file lines.
            Lines = lines.Split(NewLineSeparators, System.StringSplitOptions.None);

            NumLines = Lines.Count();
            LineIndex = 0;

            string line = Lines[LineIndex++];
            line = line.TrimStart();

            // A first line starting with '*' makes the next line be skipped too, so the count is
            // read from the third line instead of the second.
            if (line.StartsWith("*"))
                LineIndex++;

            line = Lines[LineIndex++];
            line = line.TrimStart();
            var uncommented = StringUtils.ToUTF8(line, true);
            int numExtraLines;
            // The count must parse and be smaller than the number of lines. For example, with a
            // starred header and a count of 2, LineIndex is 3 after this line, so the cell line is
            // Lines[5].
            if (!int.TryParse(uncommented, out numExtraLines) || numExtraLines >= NumLines)
            {
                Error = "Error reading DEN file";
                ErrorDetail = $@"Missing or invalid data line number at line 3";
                return false;
            }

            // LineIndex is not advanced here. The cell line is reached by offset while the cursor
            // stays on the line right after the count.
            line = Lines[LineIndex + numExtraLines];
            uncommented = StringUtils.ToUTF8(line, true);
            double a = 0, b = 0, c = 0, alpha = 0, beta = 0, gamma = 0;
            var words = uncommented.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length < 6 ||
                !double.TryParse(words[0], out a) ||
                !double.TryParse(words[1], out b) ||
                !double.TryParse(words[2], out c) ||
                !double.TryParse(words[3], out alpha) ||
                !double.TryParse(words[4], out beta) ||
                !double.TryParse(words[5], out gamma))
            {
                Error = "Error reading DEN file";
                ErrorDetail = $@"Missing cell parameter(s) in file";
                return false;
            }

            // The grid header is read from the line straight after the count: three integer grid
            // sizes followed by at least one numeric value.
            line = Lines[LineIndex++];
            uncommented = StringUtils.ToUTF8(line, true);
            words = uncommented.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

            int NKX, NKY, NKZ = 0;
            double FO = 0;
            if (words.Length < 4 ||
                !int.TryParse(words[0], out NKX) ||
                !int.TryParse(words[1], out NKY) ||
                !int.TryParse(words[2], out NKZ) ||
                !double.TryParse(words[3], out FO))
            {
                Error = "Error reading DEN file";
                ErrorDetail = $@"File must contain at least one dataset!";
                return false;
            }

            // Every word after the fourth must also be numeric. II ends equal to the word count.
            int II = 4;
            while (II < words.Length)
            {
                if (!double.TryParse(words[II], out FO))
                {
                    Error = "Error reading DEN file";
                    ErrorDetail = $@"Incorrect format line ({LineIndex})";
                    return false;
                }
                II++;
            }
            // One dataset per numeric value after the grid sizes: 4 words give II = 4 and 1
            // dataset, and 6 words give 3 datasets.
            int numDatasets = II - 3;

            var datasets = new List<CMVolumetricDataset>();

            // Each dataset is parsed from the file at FilePath by its index ds. A failure sets
            // Error and ErrorDetail but only skips that dataset.
            for (int ds = 0; ds < numDatasets; ds++)
            {
                var v = new CMVolumetricDataset();
                var data = v.ImportDataFromDENFile(FilePath, ds);
                if (data == null)
                {
                    Error = "Error reading DEN file";
                    ErrorDetail = "Unable to create volumetric data";
                    continue;
                }
                v.InputData = data;
                datasets.Add(v);
            }

            // The import fails only when no dataset at all could be built.
            if (datasets.Count == 0)
            {
                Error = "Error reading DEN file";
                ErrorDetail = "Unable to create volumetric data for this file - please check the file for syntax errors";
                return false;
            }

            var crystal = NewCrystal();
            crystal.Name = FileName;
            crystal.A = a;
            crystal.B = b;
            crystal.C = c;
            crystal.Alpha = alpha;
            crystal.Beta = beta;
            crystal.Gamma = gamma;

            // A single hidden origin site at fractional 0,0,0 gives the crystal a site list, since
            // the file supplies no atoms.
            var site = new CMSite("Or");
            site.Label = "Origin";
            site.FracCoordinates = new CMVector(0, 0, 0);
            site.Visible = false;
            site.Radius = 0.1;
            crystal.SetSites(new List<CMSite>() { site });
            crystal.Datasets = datasets;

            crystal.StringNotes = "Loaded from a DEN file";
            // Generate runs after the cell, sites and datasets are set, and the crystal reaches
            // Structures only on this successful path.
            crystal.Generate();
            Structures.Add(crystal);
            return true;
        }
    }
}
