/*
 * Reads a text file whose first line is free-form notes and whose second line holds six cell
 * parameters, and turns it into one crystal with a volumetric dataset. Import records the name
 * and, for file streams, the path, then hands a reader to LoadData, which keeps the split text in
 * Lines and walks it with LineIndex. Problems either set Error and ErrorDetail or throw; thrown
 * exceptions are logged and become a false result.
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
    public class CM3EDFileImporter : FileImporter
    {
        StreamReader DataFile;
        int LineIndex;
        string[] Lines;
        int NumLines;

        // Constructor

        public CM3EDFileImporter() : base()
        {
        }

        /// <summary>
        /// FilePath is only set when the stream is a FileStream, and LoadData later reads the grid
        /// through that path rather than through the stream.
        /// </summary>
        public override bool Import(Stream stream, string name)
        {
            FileName = name;

            if (stream is FileStream fs)
            {
                FilePath = fs.Name;
            }

            try
            {
                // Both the caller's stream and the reader are disposed when this block exits,
                // whether LoadData returns or throws.
                using (stream)
                using (DataFile = new StreamReader(stream))
                {
                    return LoadData();
                }
            }
            catch (Exception e)
            {
                // Exceptions from LoadData end up here, for example indexing past the end of a
                // one-line file, and produce a false result.
                Logger.Instance.Warn($"Error importing 3ED file: {e.ToString()}");
            }

            return false;
        }

        public override MemoryStream IconImage()
        {
            return GetIcon("3ed");
        }

        bool LoadData()
        {
            if (DataFile.BaseStream.Length == 0)
            {
                return false;
            }

            // A reader whose current encoding is not UTF-8 stops the import with a message meant
            // for the user.
            if (DataFile.CurrentEncoding != UTF8Encoding.UTF8)
            {
                Error = "Unable to read file!";
                ErrorDetail = string.Format("This file does not appear to contain any readable data. (ZalsaTor expects plain-text ASCII.)");
                return false;
            }

            string allFile = DataFile.ReadToEnd();

            // Empty entries are kept, so blank lines still count: the notes are always the first
            // physical line and the cell parameters the second.
            Lines = allFile.Split(NewLineSeparators, StringSplitOptions.None);
            NumLines = Lines.Count();

            LineIndex = 0;

            string text = Lines[LineIndex++];
            text = text.Trim();
            string notesText = text;

            // Expected as a, b, c, alpha, beta, gamma separated by one or more spaces; any fields
            // after the sixth are ignored.
            text = Lines[LineIndex++];
            string line = text.ToUTF8(true);
            double a = 0, b = 0, c = 0, alpha = 0, beta = 0, gamma = 0;
            string[] strings = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

            if (strings.Length < 6)
            {
                // Not enough parameters
                return false;
            }

            if (strings.Length >= 6)
            {
                // A parse failure records an error and stops the import.
                if (!double.TryParse(strings[0], out a) ||
                    !double.TryParse(strings[1], out b) ||
                    !double.TryParse(strings[2], out c) ||
                    !double.TryParse(strings[3], out alpha) ||
                    !double.TryParse(strings[4], out beta) ||
                    !double.TryParse(strings[5], out gamma))
                {
                    Error = "Error reading 3ED file";
                    ErrorDetail = "Missing cell parameter(s) at line 2";
                    return false;
                }
            }

            // Create volumetric dataset

            var vd = new CMVolumetricDataset();
            // The grid is read again from the file at FilePath, and a null result ends the import.
            var data = vd.ImportDataFrom3EDFile(FilePath);

            if (data is null)
            {
                Error = "Error reading GRD file";
                ErrorDetail = "Unable to create volumetric data";
                return false;
            }

            vd.Title = Path.GetFileNameWithoutExtension(FilePath);
            vd.DisplayMode = CMVolumeDisplayMode.kVolumeDisplayModeIsosurfaceGradient;
            vd.Threshold = new CMRange(0.05, 1.0);
            vd.InputData = data;

            // Create crystal

            CMCrystal cr = NewCrystal();

            cr.Name = FileName;
            cr.A = a;
            cr.B = b;
            cr.C = c;
            cr.Alpha = alpha;
            cr.Beta = beta;
            cr.Gamma = gamma;

            // The crystal's only site is an invisible marker at fractional (0,0,0), with a small
            // radius.
            var origin = new CMSite("Or");

            origin.Label = "Origin";
            origin.FracCoordinates = new CMVector(0, 0, 0);
            origin.Visible = false;
            origin.Radius = 0.1;

            cr.SetSites(new List<CMSite>() { origin });

            cr.Datasets = new List<CMVolumetricDataset>() { vd };
            cr.StringNotes = notesText;

            // Generate runs only after the cell, site, dataset and notes have all been assigned.
            cr.Generate();

            Structures.Add(cr);

            return true;
        }
    }
}
