/*
 * Reads a plain-text Cartesian coordinate listing and turns it into one molecule that is added to
 * Structures. The first line gives the atom count. Each later line with exactly five
 * space-separated fields gives an element symbol, an index, and x, y and z values. Import opens
 * the shared DataFile reader and calls LoadData, which fills the Atoms field. Import then builds
 * the molecule from that list, so LoadData only works while Import's using block is open. Any
 * exception is logged, and the import reports failure.
 */
using MelteVan;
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
    public class CMChem3DFileImporter : FileImporter
    {
        /// <summary>
        /// Assigned and disposed inside Import's using block, and read only by LoadData during that
        /// time.
        /// </summary>
        private StreamReader DataFile;
        /// <summary>
        /// Replaced with a fresh list on each load and handed to the molecule through SetAtoms.
        /// </summary>
        private List<CMAtom> Atoms;

        public CMChem3DFileImporter() : base(null, false)
        {
        }

        public override bool Import(Stream stream, string name)
        {
            try
            {
                FileName = name;
                // Disposing here closes the caller's stream once the import finishes, whether it
                // succeeds or fails.
                using (stream)
                {
                    using (DataFile = new StreamReader(stream))
                    {
                        if (LoadData()) 
                        {
                            var newMolecule = NewMolecule();
                            newMolecule.Name = FileName;
                            newMolecule.OriMat = CMMatrixMath.Identity();
                            newMolecule.SetAtoms(Atoms);
                            newMolecule.Notes = "Imported from Chem3D Cartesian file";
                            // Generate runs after SetAtoms so the atoms exist first; optional bond
                            // generation follows it.
                            newMolecule.Generate();

                            if (UserPreferences.AutoGenerateBondsOnFileImport)
                            {
                                newMolecule.AutoGenerateBonds();
                            }
                            
                            newMolecule.PreviewImage = new CMImage(PreviewImage());
                            Structures.Add(newMolecule);
                            return true;
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                // Parse errors end up here, such as a non-numeric first line making
                // Convert.ToInt32 throw, and Import then returns false.
                Logger.Instance.Warn($"Error importing Chem3D file: {ex.Message}");
            }

            return false;
        }

        public override MemoryStream IconImage()
        {
            return GetIcon("chem3d");
        }

        private bool LoadData()
        {
            // An empty stream fails without setting Error, so no message is shown for it.
            if (DataFile.BaseStream.Length == 0)
                return false;

            if (DataFile.CurrentEncoding != Encoding.UTF8)
            {
                Error = "Unable to read file!";
                ErrorDetail = string.Format("This file does not appear to contain any readable data. " +
                    "(ZalsaTor expects plain-text ASCII.)");
                return false;
            }

            string line = DataFile.ReadLine();
            // A zero or negative count rejects the file; a first line that is not an integer
            // throws instead.
            int atomsCount = Convert.ToInt32(line);
            if (atomsCount <= 0)
                return false;

            Atoms = new List<CMAtom>();
            while (!DataFile.EndOfStream)
            {
                if (Atoms.Count > atomsCount)
                    break;

                line = DataFile.ReadLine();
                // Blank lines are skipped and add nothing to the atom list.
                if (line.Length == 0)
                    continue;

                string lineUTF8 = StringUtils.ToUTF8(line, true);
                string elementSymbol = string.Empty;
                CMVector coords = new CMVector();
                // Only spaces separate fields, so a tab-separated line does not yield five parts
                // and is ignored.
                var chem3DParts = lineUTF8.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                // Lines with any other field count are silently skipped. For example, "C 1 0.0 1.2
                // -0.5" gives symbol C, label "1" and coordinates (0, 1.2, -0.5).
                if (chem3DParts.Length == 5)
                {
                    elementSymbol = StringUtils.FromUTF8(chem3DParts[0]);
                    try
                    {
                        int index = Convert.ToInt32(chem3DParts[1], System.Globalization.CultureInfo.InvariantCulture);
                        coords.X = Convert.ToDouble(chem3DParts[2], System.Globalization.CultureInfo.InvariantCulture);
                        coords.Y = Convert.ToDouble(chem3DParts[3], System.Globalization.CultureInfo.InvariantCulture);
                        coords.Z = Convert.ToDouble(chem3DParts[4], System.Globalization.CultureInfo.InvariantCulture);
                        CMAtom newAtom = new CMAtom(elementSymbol);
                        // The file's index column becomes the atom label, formatted with the
                        // invariant culture.
                        newAtom.Label = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}", index);
                        newAtom.OrthoCoordinates = coords;
                        // Fractional coordinates are given the same values as the Cartesian ones.
                        newAtom.FracCoordinates = coords.Clone();
                        Atoms.Add(newAtom);
                    }
                    catch
                    {
                        // A single bad number in a five-field line abandons the whole file, and no
                        // molecule is created.
                        return false;
                    }
                }
            }

            return true;
        }
    }
}
