/*
 * Reads CASTEP output text into a series of crystals, one per block of fractional atom
 * coordinates, so that geometry-optimisation or MD steps become movie frames. ImportData opens the
 * stream and calls LoadData, which splits the whole text into Lines and walks them with the shared
 * LineIndex cursor. Title and lattice-parameter headers update local state that each later atom
 * block copies into its crystal, so a block takes the most recent cell read before it. The first
 * crystal stays visible, while later ones are hidden and given its plot centre. The import
 * succeeds only if at least one block was read.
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

namespace AlreDor.Files
{
    internal class CMCASTEPOutputFileImporter : FileImporter
    {
        // This class attempts to read a CASTEP File and convert its
        // contents for representation within ZalsaTor.
        // It handles geometry optimization and MD loops, which are converted into a set of 3D movie frames.

        StreamReader DataFile = null;
        /// <summary>
        /// Cursor into Lines shared by all parsing steps; each read advances it past the line just
        /// consumed.
        /// </summary>
        int LineIndex;
        string[] Lines;
        int NumLines;

        public int NSString { get; private set; }

        public CMCASTEPOutputFileImporter(bool withProgress) : base(null, withProgress)
        {
            // ok
        }

        public override bool Import(Stream stream, string name)
        {
            // ImportData does the parsing and is passed to ImportWithProgress as a delegate.
            return ImportWithProgress(ImportData, stream, name);
        }

        private bool ImportData(Stream stream, string name)
        {
            try
            {
                FileName = name;
                // Both the stream and the reader are disposed on leaving, so the caller's stream
                // is closed afterwards.
                using (stream)
                using (DataFile = new StreamReader(stream))
                {
                    return LoadData();
                }
            }
            catch (Exception e)
            {
                // Any exception while parsing lands here and the import returns false, such as the
                // one thrown when a header at the very end of the file makes the code read past
                // the last line.
                Logger.Instance.Warn(string.Format("Error importing CASTEP Output file: {0}", e.ToString()));
            }
            return false;
        }

        public override MemoryStream IconImage()
        {
            return GetIcon("castep");
        }

        private bool LoadData()
        {
            if (DataFile.BaseStream.Length == 0)
                return false;

            // The check runs before any text is read, and it rejects the data unless the reader's
            // encoding is the Encoding.UTF8 instance. Error and ErrorDetail carry the message.
            if (DataFile.CurrentEncoding != System.Text.Encoding.UTF8)
            {
                ErrorDetail = "This file does not appear to contain any readable data. (ZalsaTor expects plain-text ASCII.)";
                Error = "Unable to read file!";
                return false;
            }

            // read all of the lines

            string text = DataFile.ReadToEnd();
            Lines = text.Split(NewLineSeparators, StringSplitOptions.None);
            NumLines = Lines.Count();
            LineIndex = 0;

            string title = string.Empty;
            // Cell values start at zero and keep the last parsed values across atom blocks; zero
            // means no cell header has been seen yet.
            double a = 0, b = 0, c = 0;
            double alpha = 0, beta = 0, gamma = 0;

            // It's very hard to determine the infrastructure of a loosely typed file format containing nested groups of data.
            // In a more structured language, I would read forwards until the next structure then rewind and process the block.
            // But I'm a little wary of doing that here.

            int serialNum = 0;
            CMCrystal firstCrystal = null;

            while (LineIndex < NumLines)
            {
                string line;

                line = Lines[LineIndex++];
                if (line.Length < 1)
                    continue;

                // title

                if (line.Equals("************************************ Title ************************************"))
                {
                    // The title is the single line after the banner.
                    line = Lines[LineIndex++];
                    title = line.Trim();
                    continue;
                }

                // cell header

                if (line.Contains("Lattice parameters(A)       Cell Angles"))
                {
                    line = Lines[LineIndex++];
                    // "alpha =" is removed before "a =" because it ends with "a ="; in the other
                    // order the first token would be "alph". Example: "a = 5.430000 alpha =
                    // 90.000000" leaves the tokens 5.430000 and 90.000000.
                    line = line.Replace("alpha =", "");
                    line = line.Replace("a =", "");
                    string s = StringUtils.ToUTF8(line, true);
                    var m = s.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    // A missing or unparsable value on any of the three lines returns false from
                    // the whole import, even if crystals were already built.
                    if (m.Length < 2 || !double.TryParse(m[0], out a) || !double.TryParse(m[1], out alpha))
                        return false;
                    line = Lines[LineIndex++];
                    line = line.Replace("beta  =", "");
                    line = line.Replace("b =", "");
                    s = StringUtils.ToUTF8(line, true);
                    m = s.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (m.Length < 2 || !double.TryParse(m[0], out b) || !double.TryParse(m[1], out beta))
                        return false;
                    line = Lines[LineIndex++];
                    line = line.Replace("gamma =", "");
                    line = line.Replace("c =", "");
                    s = StringUtils.ToUTF8(line, true);
                    m = s.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (m.Length < 2 || !double.TryParse(m[0], out c) || !double.TryParse(m[1], out gamma))
                        return false;
                    continue;
                }

                // atom block

                if (line.Contains("Element    Atom        Fractional coordinates of atoms"))
                {
                    serialNum++;

                    SetProgressMessage(string.Format(CultureInfo.InvariantCulture, "Loading structure {0}", serialNum));
                    SetProgressAmount(1.0 * LineIndex / (1.0 * NumLines));

                    // Skips the two lines after the header so the loop below starts on the first
                    // atom row.
                    LineIndex += 2;

                    var crystal = NewCrystal();

                    crystal.Name = String.Format(CultureInfo.InvariantCulture, "{0} {1}", FileName, serialNum);

                    string notes = "Imported from CASTEP output file";
                    notes += Environment.NewLine;
                    if (title.Length > 0)
                    {
                        notes += title;
                        notes += Environment.NewLine;
                    }
                    notes += string.Format(CultureInfo.InvariantCulture, "{0}{1}Structure {2}", title, Environment.NewLine, serialNum);
                    crystal.Notes = StringUtils.PlainTextToRtf(notes);

                    crystal.RangeMin = new CMVector(-0.1, -0.1, -0.1);
                    crystal.RangeMax = new CMVector(1.1, 1.1, 1.1);

                    // Cell parameters are applied only when all three lengths are positive;
                    // otherwise the crystal keeps whatever NewCrystal set.
                    if (a > 0 && b > 0 && c > 0)
                    {
                        crystal.A = a;
                        crystal.B = b;
                        crystal.C = c;
                        crystal.Alpha = alpha;
                        crystal.Beta = beta;
                        crystal.Gamma = gamma;
                    }

                    // atoms in the cell

                    var sites = new List<CMSite>();

                    while (LineIndex < NumLines)
                    {
                        line = Lines[LineIndex++];

                        // A line containing a run of x characters ends the atom table.
                        if (line.Contains("xxxxxxxxxxxxxxxxxxxxxxx"))
                        {
                            break;
                        }

                        line = line.Trim();
                        // Rows are bordered by x characters, which are removed here so the split
                        // yields element, serial, x, y, z. For example, "x  Si  1  0.25  0.25
                        // 0.25  x" gives a site labelled Si1 at fractional (0.25, 0.25, 0.25).
                        line = line.Trim(new[] { 'x' });
                        var s = StringUtils.ToUTF8(line, true);
                        var reference = string.Empty;

                        var m = s.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        if (m.Length < 5 || !int.TryParse(m[1], out int serialNumber) || !double.TryParse(m[2], out double x) ||
                            !double.TryParse(m[3], out double y) || !double.TryParse(m[4], out double z))
                        {
                            // One malformed row stops the import rather than skipping the atom.
                            ShowAlert("Error reading CASTEP output file at line:", line);
                            return false;
                        }

                        reference = m[0];
                        var position = new CMVector(x, y, z);

                        var site = new CMSite(StringUtils.FromUTF8(reference));
                        site.Label = String.Format(CultureInfo.InvariantCulture, "{0}{1}", reference, serialNumber);
                        site.FracCoordinates = position;

                        sites.Add(site);
                    }

                    crystal.SetSites(sites);

                    crystal.PreviewImage = new CMImage(PreviewImage());
                    crystal.CalculateMetricTensor();
                    crystal.Generate();

                    if (UserPreferences.AutoGenerateBondsOnFileImport)
                    {
                        crystal.AutoGenerateBonds();
                    }

                    crystal.RequestAutoScale();

                    Structures.Add(crystal);

                    // Only the first frame is shown; every later frame is hidden and given the
                    // first crystal's plot centre so the frames line up when played.
                    if (Structures.Count > 1)
                    {
                        crystal.Visible = false;
                        crystal.PlotCentre = firstCrystal.PlotCentre;
                    }
                    else
                    {
                        firstCrystal = crystal;
                    }
                }
            }

            // Success requires at least one atom block.
            if (Structures.Count > 0)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
    }
}
