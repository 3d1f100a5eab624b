/*
 * Reads a whitespace-separated text format and builds one crystal: a title line, a line with three
 * cell lengths, and then one atom per line until a -1 sentinel or the end of the file. Each atom's
 * Cartesian position is divided by the cell lengths to get fractional coordinates, and its last
 * field is turned into an isotropic B value. Import disposes the stream and reader, and it logs
 * any thrown exception as a false result. Most bad input makes LoadData return false, sometimes
 * after logging, and leaves Structures unchanged.
 */
using AlreDor.Model;
using AlreDor.Utils;
using CMUtils;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace AlreDor.Files
{
    public class CMPrismaticFileImporter : FileImporter
    {
        StreamReader DataFile;

        // Constructor

        public CMPrismaticFileImporter()
        {
        }

        // Overrides

        public override bool Import(Stream stream, string name)
        {
            try
            {
                using (stream)
                using (DataFile = new StreamReader(stream))
                {
                    if (LoadData())
                    {
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Warn($"Error importing Prismatic file: {e.ToString()}");
            }

            return false;
        }

        public override MemoryStream IconImage()
        {
            return GetIcon("atoms");
        }

        // Private methods

        bool LoadData()
        {
            if (DataFile.BaseStream.Length == 0)
            {
                return false;
            }

            if (DataFile.CurrentEncoding != UTF8Encoding.UTF8)
            {
                Error = "Unable to read file!";
                ErrorDetail = string.Format("This file does not appear to contain any readable data. (ZalsaTor expects plain-text ASCII.)");
                return false;
            }

            string allFile = DataFile.ReadToEnd();

            // Empty lines are dropped, so every index below counts only non-blank lines, including
            // the line numbers in log messages.
            string[] lines = allFile.Split(NewLineSeparators, StringSplitOptions.RemoveEmptyEntries);
            int numLines = lines.Length;

            // At least a title, a cell line and one site line are needed.
            if (numLines < 3)
            {
                return false;
            }

            // First line contains the MRC title

            string text = lines[0];
            string line = text.ToUTF8(true);
            string titleText = line;

            // Second line contains the arguments separated by spaces; convert each argument to double

            text = lines[1];
            line = text.ToUTF8(true);
            string[] strings = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

            // The three values become the crystal's A, B and C, and they are also the divisors for
            // fractional coordinates.
            if (strings.Length < 3)
            {
                Logger.Instance.ErrorFormat($"Error reading site at line 1: insufficient parameters");
                return false;
            }

            double dux, duy, tiltz;

            // Invariant culture means a period is always the decimal separator; any bad value
            // returns false without logging.
            try
            {
                dux = Convert.ToDouble(strings[0], CultureInfo.InvariantCulture);
                duy = Convert.ToDouble(strings[1], CultureInfo.InvariantCulture);
                tiltz = Convert.ToDouble(strings[2], CultureInfo.InvariantCulture);
            }
            catch
            {
                return false;
            }

            // Get the sites

            List<CMSite> sites = new List<CMSite>();

            int lineIndex = 2;

            // lineIndex is incremented before it is used in messages, so it gives the 1-based
            // position of the current line among the non-blank lines.
            while (lineIndex < numLines)
            {
                text = lines[lineIndex++];
                line = text.ToUTF8(true);
                strings = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

                if (strings.Length < 1)
                {
                    Logger.Instance.ErrorFormat($"Error reading site at line {lineIndex}: insufficient parameters");
                    return false;
                }

                int Z;

                try
                {
                    // The first field must be a whole number; for example "14.0" throws a
                    // conversion error and the import fails.
                    Z = Convert.ToInt32(strings[0], CultureInfo.InvariantCulture);
                }
                catch
                {
                    return false;
                }

                // A first field of -1 ends the site list, and that line needs no further fields.
                if (Z == -1)
                {
                    break;
                }

                // Site lines are: atomic number, x, y, z, occupancy, and a displacement value.
                if (strings.Length < 6)
                {
                    Logger.Instance.ErrorFormat($"Error reading site at line {lineIndex}: insufficient parameters");
                    return false;
                }

                int z;
                double occ, x, y, z1, deltaB;

                try
                {
                    z = Convert.ToInt32(strings[0], CultureInfo.InvariantCulture);
                    x = Convert.ToDouble(strings[1], CultureInfo.InvariantCulture);
                    y = Convert.ToDouble(strings[2], CultureInfo.InvariantCulture);
                    z1 = Convert.ToDouble(strings[3], CultureInfo.InvariantCulture);
                    occ = Convert.ToDouble(strings[4], CultureInfo.InvariantCulture);
                    deltaB = Convert.ToDouble(strings[5], CultureInfo.InvariantCulture);
                }
                catch
                {
                    return false;
                }

                var pos = new CMVector(x, y, z1);
                string symbol = CMElements.SymbolForAtomicNumber(z);

                if (string.IsNullOrEmpty(symbol))
                {
                    Logger.Instance.ErrorFormat(CultureInfo.InvariantCulture, $"Error reading site at line {lineIndex}: unknown element for atomic number '{z}'");
                    return false;
                }

                // Example: x = 2.5 with a cell length of 5.0 gives fractional X = 0.5; a zero cell
                // length gives infinity or NaN here.
                var fracCoords = new CMVector();
                fracCoords.X = pos.X / dux;
                fracCoords.Y = pos.Y / duy;
                fracCoords.Z = pos.Z / tiltz;

                // The label is the element symbol plus lineIndex - 1, so the first site, on the
                // third non-blank line, is numbered 2, e.g. "Si2".
                var site = new CMSite($"{symbol}{lineIndex - 1}", occ, fracCoords, 0);

                site.Color = CMElements.ColorForElement(symbol);
                site.Radius = CMElements.RadiusForElement(symbol);

                // B = 8π²u²; for example, a displacement of 0.1 gives 8 × 9.8696 × 0.01 ≈ 0.79.
                double B = 8 * Math.PI * Math.PI * deltaB * deltaB;

                site.ThermalEllipsoid = CMThermalEllipsoid.CreateBIso(B);

                sites.Add(site);
            }

            var cr = NewCrystal();

            // Cell angles are not set here, so they keep whatever NewCrystal gives them.
            cr.A = dux;
            cr.B = duy;
            cr.C = tiltz;
            cr.SetSites(sites);
            // Sites are assigned first and duplicates merged before Generate, so generation sees
            // the merged list.
            cr.MergeDuplicateSites(false);
            cr.HasEllipsoids = true;
            cr.Notes = StringUtils.PlainTextToRtf(titleText);
            cr.Generate();
            cr.RequestAutoScale();
            // The preview image is the format icon, not a render of the structure.
            cr.PreviewImage = new CMImage(IconImage());

            // Bonds are generated only when the user preference asks for it.
            if (UserPreferences.AutoGenerateBondsOnFileImport)
            {
                cr.AutoGenerateBonds();
            }

            Structures.Add(cr);

            return true;
        }
    }
}
