/*
 * Reads a line-based crystal text format into one CMCrystal, choosing how to handle each line by
 * its first letter: A lines become sites, S lines become the spacegroup symbol or a symmetry
 * operator, N gives notes and C gives the cell. Import owns the stream and reader and LoadData
 * walks the lines. The small parsers return null or false, so a bad atom or operator line is
 * dropped rather than ending the import. Only a parsed cell is required. Without a spacegroup
 * line, the spacegroup is detected from the collected operators plus identity.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using AlreDor.Model;
using AlreDor.Utils;
using CMUtils;

namespace AlreDor.Files
{
    public class CMCCLFileImporter : FileImporter
    {
        StreamReader DataFile;

        const int EllipsoidTypeUiso = 1;
        const int EllipsoidTypeUij = 2;
        const int EllipsoidTypeBij = 3;

        public CMCCLFileImporter() : base(null, false)
        {
        }

        /// <summary>
        /// Returns true only when LoadData builds a crystal. Any exception thrown while parsing is
        /// logged as a warning and becomes false, and the reader and stream are disposed on every
        /// path.
        /// </summary>
        public override bool Import(Stream stream, string name)
        {
            try
            {
                using (stream)
                {
                    using (DataFile = new StreamReader(stream))
                    {
                        if (LoadData())
                        {
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Warn(string.Format("Error importing CMTX file: {0}", ex.Message));
            }

            return false;
        }

        public override System.IO.MemoryStream IconImage()
        {
            return GetIcon("ccl");
        }

        bool LoadData()
        {
            if (DataFile.BaseStream.Length == 0) return false;

            if (DataFile.CurrentEncoding != System.Text.Encoding.UTF8)
            {
                Error = "Unable to read file!";
                ErrorDetail = string.Format("This file does not appear to contain any readable data. (ZalsaTor expects plain-text ASCII.)");
                return false;
            };

            List<CMSite> sites = new List<CMSite>();
            List<CMSymmetryOperator> geps = new List<CMSymmetryOperator>();

            CMCrystal crystal = NewCrystal();

            // haveCellParams follows the last C line, so a later cell line that fails to parse
            // clears an earlier good one.
            bool haveCellParams = false;
            bool haveSpacegroup = false;
            string notes = "";

            // parse sites / geps
            while (!DataFile.EndOfStream)
            {
                var text = DataFile.ReadLine();
                // Blank lines are skipped because text[0] would throw on them; lines starting with
                // any other letter fall through the switch and are ignored.
                if (text.Length == 0) continue;

                char c = text[0];

                switch (c)
                {
                case 'A':
                case 'a':
                    {
                        // atom
                        var site = SiteFromString(text);
                        if (site != null) sites.Add(site);
                    }
                    break;

                case 'S':
                case 's':
                    {
                        // spacegroup or gep

                        var spacegroup = SpacegroupFromString(text);
                        // A null or empty symbol means this S line carries no usable spacegroup,
                        // so it is tried as a symmetry operator instead.
                        if (!string.IsNullOrEmpty(spacegroup))
                        {
                            crystal.SpaceGroupSymbol = spacegroup;

                            var t = StringUtils.ToUTF8(spacegroup, true);
                            // LatticeType takes the first character of the symbol, e.g. 'P' from
                            // "P21/c".
                            crystal.LatticeType = t[0];

                            haveSpacegroup = true;
                        }
                        else
                        {
                            var gep = SymmetryOperatorFromString(text);
                            if (gep != null) geps.Add(gep);
                        }
                    }
                    break;

                case 'N':
                case 'n':
                    {
                        // name
                        notes = text.Substring(1);
                        notes = notes.Trim();
                    }
                    break;

                case 'C':
                case 'c':
                    {
                        // cell
                        haveCellParams = ReadCellParametersFromString(text, crystal);
                    }
                    break;
                }
            }

            // Without a parsed cell nothing is built and Structures is left unchanged.
            if (!haveCellParams) return false;

            // Operators read from the file are used only here; when a spacegroup line was found
            // they are not assigned to the crystal. Identity x,y,z is added so the generated set
            // contains it before detection.
            if (!haveSpacegroup)
            {
                var gep = new CMSymmetryOperator("x,y,z");
                geps.Add(gep);

                crystal.Geps = geps;
                crystal.GenerateAllGeps();
                crystal.DetectSpaceGroup();
            }

            crystal.SetSites(sites);

            notes += "\nImported from a CCL file";
            crystal.Notes = notes;
            crystal.Generate();

            if (UserPreferences.AutoGenerateBondsOnFileImport)
            {
                crystal.AutoGenerateBonds();
            }

            crystal.PreviewImage = new CMImage(PreviewImage());

            Structures = new List<CMStructure> { crystal };
            return true;
        }

        /// <summary>
        /// Splits the text after the leading C with the inherited LineSeparators and takes a, b, c,
        /// alpha, beta, gamma from the first six tokens, using the invariant culture so a period is
        /// the decimal mark. Fewer than six tokens or a failed conversion returns false, but values
        /// converted before the failure stay on the crystal.
        /// </summary>
        bool ReadCellParametersFromString(string text, CMCrystal crystal)
        {
            var s8 = StringUtils.ToUTF8(text.Substring(1), true);
            var lines = s8.Split(LineSeparators, StringSplitOptions.RemoveEmptyEntries);

            if (lines.Length < 6)
                return false;

            try
            {
                crystal.A = Convert.ToSingle(lines[0], CultureInfo.InvariantCulture);
                crystal.B = Convert.ToSingle(lines[1], CultureInfo.InvariantCulture);
                crystal.C = Convert.ToSingle(lines[2], CultureInfo.InvariantCulture);
                crystal.Alpha = Convert.ToSingle(lines[3], CultureInfo.InvariantCulture);
                crystal.Beta = Convert.ToSingle(lines[4], CultureInfo.InvariantCulture);
                crystal.Gamma = Convert.ToSingle(lines[5], CultureInfo.InvariantCulture);
            }
            catch
            {
                return false;
            }

            return true;
        }

        
        /// <summary>
        /// Builds a single-occupant site with occupancy 1.0 from a label followed by x, y and z.
        /// Fewer than four tokens or a non-numeric coordinate gives null, and the atom is skipped.
        /// </summary>
        CMSite SiteFromString(string text)
        {
            text = text.Substring(1);
            var s8 = StringUtils.ToUTF8(text, true);
            float x, y, z;
            string siteLbl;

            var parts = s8.Split(LineSeparators, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 4)
                return null;

            siteLbl = parts[0];

            try
            {
                x = Convert.ToSingle(parts[1], CultureInfo.InvariantCulture);
                y = Convert.ToSingle(parts[2], CultureInfo.InvariantCulture);
                z = Convert.ToSingle(parts[3], CultureInfo.InvariantCulture);
            }
            catch
            {
                return null;
            }

            // convert symbol case
            var elStr = string.Empty;

            var c = siteLbl[0];
            if (c >= 'A' && c <= 'Z')
                elStr += c;
            else
                elStr += char.ToUpper(c);

            if (siteLbl.Length > 1)
            {
                c = siteLbl[1];
                if (c >= 'a' && c <= 'z')
                {
                    elStr += c;
                }
                else if (c >= 'A' && c <= 'Z')
                {
                    elStr += char.ToLower(c);
                }
            }

            var so = new CMSiteOccupant(StringUtils.FromUTF8(elStr), 1.0);
            var site = new CMSite(x, y, z, StringUtils.FromUTF8(siteLbl), new List<CMSiteOccupant> { so }, 1);

            return site;
        }

        /// <summary>
        /// Called only for S lines that gave no spacegroup. A line that still mentions GRUP or GROU
        /// had an empty symbol and is dropped; otherwise everything after the S, trimmed, goes to
        /// CMSymmetryOperator.
        /// </summary>
        CMSymmetryOperator SymmetryOperatorFromString(string text)
        {
            if (text.Contains("GRUP") || text.Contains("GROU"))
            {
                // skip a line labelled as spacegroup-symbol
                return null;
            }

            // skip the leading 'S' token in the string
            text = text.Substring(1).Trim();

            var gep = new CMSymmetryOperator(text);
            return gep;
        }

        /// <summary>
        /// Removes GRUP, GROUP and GROU in that order, then drops the leading S and trims. GROUP
        /// must go before GROU, or "SGROUP P21/c" would keep a stray P. With this order it becomes
        /// "S P21/c" and then "P21/c". Lines with neither marker return null.
        /// </summary>
        string SpacegroupFromString(string text)
        {
            if (text.Contains("GRUP") || text.Contains("GROU"))
            {
                text = text.Replace("GRUP", "");
                text = text.Replace("GROUP", "");
                text = text.Replace("GROU", "");
                text = text.Substring(1).Trim();
                return text;
            }

            return null;
        }
    }
}
