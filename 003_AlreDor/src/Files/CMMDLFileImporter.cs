/*
 * Reads a text file in the MDL molfile layout, which may hold several records one after another,
 * into molecules that it adds to Structures. LoadData reads every line into Lines and walks them
 * with the shared LineIndex cursor. When ReadCountsLine accepts a line, the cursor moves back to
 * that record's first header line. ReadMolecule then consumes the header, atom block and bond
 * block, and leaves LineIndex just past the bonds so the scan resumes there. The first molecule
 * takes the file name; later ones are numbered and hidden.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Globalization;
using System.Windows.Media.Media3D;


using AlreDor.Model;
using AlreDor.Utils;
using CMUtils;

namespace AlreDor.Files
{
    public class CMMDLFileImporter : FileImporter
    {
        /// <summary>
        /// Reader over the caller's stream; LoadData uses it to check the stream length and
        /// encoding and to read the whole text.
        /// </summary>
        StreamReader DataFile;

        /// <summary>
        /// Index of the next entry in Lines to read. LoadData and ReadMolecule both advance it, so
        /// ReadMolecule must be entered with it on a record's name line.
        /// </summary>
        int LineIndex;
        /// <summary>
        /// Every line of the file, empty ones included, so that a record's three header lines sit
        /// at fixed offsets before its counts line.
        /// </summary>
        string[] Lines;
        /// <summary>
        /// Count of Lines; it bounds the scan and both block loops.
        /// </summary>
        int NumLines;

        public CMMDLFileImporter(bool withProgress) : base(null, withProgress)
        {
        }

        /// <summary>
        /// Hands ImportData, the stream and the name to the base class's ImportWithProgress.
        /// </summary>
        public override bool Import(Stream stream, string name)
        {
                return ImportWithProgress( ImportData, stream, name) ;
        }

        /// <summary>
        /// Records the name, reads the stream and parses it. Any exception is logged with its full
        /// text and reported as false. The using block disposes the stream passed in, so callers
        /// must not use it afterwards.
        /// </summary>
        public bool ImportData(Stream stream, string name)
        {
            try
            {
                FileName = name;
                using (stream)
                {
                    DataFile = new StreamReader(stream);
                    return LoadData();
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Warn(string.Format("Error importing MDL file: {0}", e.ToString()));
            }
            return false;
        }

        public override MemoryStream IconImage()
        {
            return GetIcon("mol");
        }

        /// <summary>
        /// Returns false for an empty stream, for a reader whose CurrentEncoding is not
        /// Encoding.UTF8, or for a counts line found among the first three lines. Otherwise it
        /// returns true when at least one molecule was read.
        /// </summary>
        private bool LoadData()
        {
            if (DataFile.BaseStream.Length == 0)
                return false;

            if (DataFile.CurrentEncoding != System.Text.Encoding.UTF8)
            {
                Error = "Unable to read file!";
                ErrorDetail = string.Format("This file does not appear to contain any readable data. (ZalsaTor expects plain-text ASCII.)");
                return false;
            }

            // read the whole file into memory
            string content = DataFile.ReadToEnd();

            // split the lines
            Lines = content.Split(NewLineSeparators, StringSplitOptions.None);

            // get the total number of lines
            NumLines = Lines.Count();

            // reset the line index
            LineIndex = 0;
            // Counts the records found, including one whose reading fails; it numbers the names of
            // molecules after the first.
            int structIndex = 0;
            int numAtoms;
            int numBonds;
            string line = string.Empty;
            
            // continually look for counts lines describing a molecular structure
            while (LineIndex < NumLines)
            {
                // Progress is the fraction of lines scanned; for example, 50 of 200 lines gives
                // 0.25.
                SetProgressAmount((double)LineIndex / NumLines);
                line = Lines[LineIndex++];
                // Lines shorter than 33 characters or with non-numeric count fields are skipped;
                // this is how the scan moves from one record to the next.
                if (!ReadCountsLine(line, out numAtoms, out numBonds))
                    continue;
                // The counts line is a record's fourth line, so after the increment LineIndex must
                // be at least 4 to leave room for the name, software and comment lines. A counts
                // line earlier than that ends the whole import with false.
                if (LineIndex < 4)
                    return false;
                // Example: a counts line at index 3 leaves LineIndex at 4, and subtracting 4 puts
                // it on the name line at index 0, where ReadMolecule starts.
                LineIndex -= 4;
                structIndex++;
                CMMolecule mol = ReadMolecule(numAtoms, numBonds);
                if (mol != null)
                {
                    if (structIndex > 1)
                    {
                        mol.Name = string.Format(CultureInfo.InvariantCulture, "{0} - {1}", FileName, structIndex - 1);
                        mol.Visible = false;
                    }
                    else
                    {
                        mol.Name = FileName;
                    }                    
                    //let the model auto scale itself on the first time rendering
                    mol.RequestAutoScale();
                    mol.PreviewImage = new CMImage(PreviewImage());
                    Structures.Add(mol);
                }
                else
                {
                    // A record that fails to read stops the scan; molecules read before it are
                    // kept and still returned.
                    break;
                }
            }
            return (Structures.Count > 0);
        }

        /// <summary>
        /// Reads one record, starting with LineIndex on its name line. The name and comment lines
        /// become the notes, the software and counts lines are skipped, then numAtoms atom lines
        /// and numBonds bond lines are read. It returns null after an alert for a bad atom line, a
        /// short bond line or an out-of-range atom reference. It also returns null, without an
        /// alert, when a bond's atom numbers do not parse.
        /// </summary>
        private CMMolecule ReadMolecule(int numAtoms, int numBonds)
        {
            string line;
            string notes = string.Empty;

            // name line
            line = Lines[LineIndex++];
            notes += line;

            // software line
            LineIndex++;

            // comment
            line = Lines[LineIndex++];
            // A line break is added only when text already precedes it, so empty name and comment
            // lines leave just the import note.
            if (notes.Length > 0)
                notes += Environment.NewLine;
            notes += line;
            if (notes.Length > 0)
                notes += Environment.NewLine;
            notes += "Imported from MDL file";

            // create a molecule
            CMMolecule mol = NewMolecule();
            mol.Notes = notes.PlainTextToRtf();

            // counts line
            LineIndex++;

            // Both blocks stop early at the end of Lines, so a truncated file gives fewer atoms or
            // bonds than the counts line announced.
            List<CMAtom> atoms = new List<CMAtom>(numAtoms);
            // atom block
            for (int i = 0; i < numAtoms && LineIndex < NumLines; i++)
            {
                line = Lines[LineIndex++];
                SetProgressAmount((double)LineIndex / NumLines);
                CMAtom atom = LoadAtomFromString(line);
                if (atom == null)
                {
                    ShowAlert("Error reading atom from MDL file!", string.Format(CultureInfo.InvariantCulture, "Error at line {0}:\" {1}\"", LineIndex, line));
                    
                    return null;
                }
                // Each label becomes the element text plus the 1-based position in the atom block;
                // for example, the third atom with symbol C becomes C3.
                atom.Label += string.Format(CultureInfo.InvariantCulture, "{0}", i + 1);
                atoms.Add(atom);
            }

            mol.SetAtoms(atoms);

            // bond block
            for (int i = 0; i < numBonds && LineIndex < NumLines; i++)
            {
                line = Lines[LineIndex++];
                // convert to characters
                string str = StringUtils.ToUTF8(line);
                // The two atom numbers are the first two 3-character fixed-width fields, so six
                // characters are the least a bond line can have.
                if (str.Length < 6)
                {
                    ShowAlert("Error reading bond from MDL file!", string.Format(CultureInfo.InvariantCulture, "Error at line {0}:\" {1}\"", LineIndex, line));
                    return null;
                }

                // read references to the two atoms of this bond
                int[] index = new int[2];
                for (int j = 0; j < 2; j++)
                {
                    string temp = string.Empty;
                    for (int k = 0; k < 3; k++)
                    {
                        temp += str[j * 3 + k];
                    }
                    // Example: "  1  2  1" gives "  1" and "  2", which int.TryParse reads as 1
                    // and 2 because it accepts leading spaces; they become list indices 0 and 1
                    // below.
                    if (!int.TryParse(temp, out index[j]))
                        return null;
                }
                int refAtom1 = index[0];
                int refAtom2 = index[1];

                // check that the reference is within bounds
                if (refAtom1 < 1 || refAtom1 > numAtoms || refAtom2 < 1 || refAtom2 > numAtoms)
                {
                    ShowAlert("Invalid atom references found in MDL bond specification", string.Format(CultureInfo.InvariantCulture, "Error at line {0}:\" {1}\"", LineIndex, line));
                    return null;
                }

                // subtract 1 to account for 0-indexing
                refAtom1--;
                refAtom2--;

                CMAtom atom1 = atoms[refAtom1];
                CMAtom atom2 = atoms[refAtom2];

                // add bond betwen atoms
                mol.AddBond(atom1, atom2, false);
                
                // load the natural bond!
                mol.AddBondSpecification(atom1, atom2);
            }
            return mol;
        }

        /// <summary>
        /// Splits the line on spaces and takes x, y, z and the element text from the first four
        /// fields. It returns null when fewer than four fields remain or a coordinate does not
        /// parse. The same Cartesian vector serves as the fractional coordinates and, as a clone,
        /// as the orthogonal ones.
        /// </summary>
        private CMAtom LoadAtomFromString(string line)
        {
            string str = StringUtils.ToUTF8(line, true);
            // split
            string[] parts = str.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 4)
                return null;
            double x = 0;
            double y = 0;
            double z = 0;
            string atomDescriptor;
            // convert to doubles
            if (!double.TryParse(parts[0], out x))
                return null;
            if (!double.TryParse(parts[1], out y))
                return null;
            if (!double.TryParse(parts[2], out z))
                return null;
            atomDescriptor = parts[3];

            
            CMVector cartCoords = new CMVector(x, y, z);
            string args = StringUtils.FromUTF8(atomDescriptor);
            CMAtom atom = new CMAtom(args);
            atom.FracCoordinates = cartCoords;
            atom.OrthoCoordinates = cartCoords.Clone();

            atom.Label = args;
            return atom;
        }

        /// <summary>
        /// Accepts a line of at least 33 characters whose 3-character fields at offsets 0, 3, 6, 9,
        /// 12, 15 and 30 all parse as integers and whose atom count is above zero; characters 18 to
        /// 29 are not checked. Example: "  5  4  0  0  0  0  0  0  0  0999 V2000" gives 5 atoms and
        /// 4 bonds. On rejection both out values stay -1.
        /// </summary>
        private bool ReadCountsLine(string line, out int numAtoms, out int numBonds)
        {
            numAtoms = numBonds = -1;
            if (string.IsNullOrEmpty(line))
                return false;
            string str = StringUtils.ToUTF8(line);
            long len = str.Length;
            if (len < 33)
                return false;
            int atoms = 0;
            int bonds = 0;
            int shit;

            string name;

            if(!int.TryParse(str.Substring(0, 3), out atoms))
                return false;
            if (!int.TryParse(str.Substring(3, 3), out bonds))
                return false;
            if (!int.TryParse(str.Substring(6, 3), out shit))
                return false;
            if (!int.TryParse(str.Substring(9, 3), out shit))
                return false;
            if (!int.TryParse(str.Substring(12, 3), out shit))
                return false;
            if (!int.TryParse(str.Substring(15, 3), out shit))
                return false;
            name = str.Substring(18, 12);
            if (!int.TryParse(str.Substring(30, 3), out shit))
                return false;
            if (atoms > 0)
            {
                // make sure this is a version 2000 mol file
                if (len > 38)
                {
                    // version tag is on characters
                    // len - 1 to account for 0-indexing
                    if (str[34] == 'V' && str[35] == '2' && str[36] == '0' && str[37] == '0' && str[38] == '0')
                    {

                    }
                    else
                    {
                        // A missing V2000 tag is only logged; the line is still accepted as a
                        // counts line.
                        WindowLogger.Instance.Info("ERROR! Input MDL file missing version tag");
                    }
                }
                numAtoms = atoms;
                numBonds = bonds;
                return true;
            }
            return false;
        }
    }
}
