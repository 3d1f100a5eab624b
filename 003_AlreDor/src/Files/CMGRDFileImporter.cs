/*
 * Reads a GRD grid file into a crystal holding one volumetric dataset. LoadData takes the first
 * line as a title and the second as the six cell parameters. The grid values themselves are loaded
 * by CMVolumetricDataset from the file path, not from the lines already read. The dataset is shown
 * as a coloured isosurface and attached, with a hidden origin site, to a new crystal that is added
 * to Structures.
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
    public class CMGRDFileImporter : FileImporter
    {
        public CMGRDFileImporter() : base(null, false)
        {
        }

        private StreamReader DataFile;

        private string[] Lines;
        private int NumLines;
        private int LineIndex = 0;

        /// <summary>
        /// Disposes the stream and reader after LoadData. Exceptions, such as those from a file
        /// with fewer than two lines, are logged and give false.
        /// </summary>
        public override bool Import(Stream stream, string name)
        {
            this.FileName = name;

            // FilePath is set only for file streams, and ImportDataFromGRDFile further down reads
            // by that path.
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
                Logger.Instance.Warn($@"Error importing GRD file: {e.ToString()}");
            }
            return false;
        }

        public override MemoryStream IconImage()
        {
            return GetIcon("grd");
        }

        private bool LoadData()
        {
            // An empty stream fails without setting any Error text.
            if (DataFile.BaseStream.Length == 0)
                return false;

            if (DataFile.CurrentEncoding != UTF8Encoding.UTF8)
            {
                Error = "Unable to read file!";
                ErrorDetail = $@"This file does not appear to contain any readable data. (ZalsaTor expects plain-text ASCII.)";
                return false;
            }

            var lines = DataFile.ReadToEnd();
            Lines = lines.Split(NewLineSeparators, System.StringSplitOptions.None);

            NumLines = Lines.Count();
            LineIndex = 0;

            // The first line, trimmed, becomes the crystal's StringNotes.
            string line = Lines[LineIndex++];
            line = line.Trim();

            string title = line;

            line = Lines[LineIndex++];
            var uncommented = StringUtils.ToUTF8(line, true);
            double a = 0, b = 0, c = 0, alpha = 0, beta = 0, gamma = 0;
            var words = uncommented.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length < 6)
                return false;   // no cell parameters means not a valid GRD file

            // The cell line holds a, b and c followed by alpha, beta and gamma, in that order; any
            // words after the sixth are ignored.
            if (words.Length < 6 ||
                !double.TryParse(words[0], out a) ||
                !double.TryParse(words[1], out b) ||
                !double.TryParse(words[2], out c) ||
                !double.TryParse(words[3], out alpha) ||
                !double.TryParse(words[4], out beta) ||
                !double.TryParse(words[5], out gamma))
            {
                Error = "Error reading GRD file";
                ErrorDetail = $@"Missing cell parameter(s) at line 2";
                return false;
            }

            var v = new CMVolumetricDataset();
            // A null result fails the whole import, unlike the DEN importer, which skips a dataset
            // that fails.
            var data = v.ImportDataFromGRDFile(FilePath);
            if (data == null)
            {
                Error = "Error reading GRD file";
                ErrorDetail = "Unable to create volumetric data";
                return false;
            }

            // The dataset takes its title from the file name without its extension and is shown as
            // a coloured isosurface with a threshold range of 0.5 to 1.
            v.Title = Path.GetFileNameWithoutExtension(FilePath);
            v.DisplayMode = CMVolumeDisplayMode.kVolumeDisplayModeIsosurfaceColor;
            v.Threshold = new CMRange(0.5, 1);
            v.InputData = data;

            var crystal = NewCrystal();
            crystal.Name = FileName;
            crystal.A = a;
            crystal.B = b;
            crystal.C = c;
            crystal.Alpha = alpha;
            crystal.Beta = beta;
            crystal.Gamma = gamma;

            // A single hidden origin site at 0,0,0 gives the crystal a site list, as the file
            // supplies no atoms.
            var site = new CMSite("Or");
            site.Label = "Origin";
            site.FracCoordinates = new CMVector(0, 0, 0);
            site.Visible = false;
            site.Radius = 0.1;
            crystal.SetSites(new List<CMSite>() { site });
            crystal.Datasets = new List<CMVolumetricDataset>() { v };

            crystal.StringNotes = title;
            crystal.Generate();
            Structures.Add(crystal);
            return true;
        }
    }
}
