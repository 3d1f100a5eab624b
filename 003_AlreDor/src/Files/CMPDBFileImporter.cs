/*
 * Reads a Protein Data Bank text file line by line into molecules, or into crystals when a usable
 * CRYST1 cell is present, and adds them to Structures. LoadData dispatches each record by its
 * leading keyword. Header records append tagged text to NoteString, and CRYST1 and SCALE records
 * set the cell and the conversion matrices. ATOM and HETATM records add entries to Atoms, and
 * ANISOU records attach ellipsoids to sites already read. A MODEL record and the end of the file
 * hand the collected atoms to SavePDBStructure, which builds one structure with the notes
 * converted to RTF. Only Atoms is replaced per model; the notes, cell and matrices are set up once
 * in the constructor and carry over to later models.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Globalization;
using System.Windows.Media.Media3D;
using System.Windows;

using CMUtils;
using AlreDor.Model;
using AlreDor.Utils;

namespace AlreDor.Files
{
    partial class CMPDBFileImporter:FileImporter
    {
        private StreamReader DataFile;
        /// <summary>
        /// Atoms of the model being read. It holds CMAtom objects while IsMolecule is true and
        /// CMSite objects otherwise, matching the casts in SavePDBStructure.
        /// </summary>
        private List<CMAtomDescriptor> Atoms;
        /// <summary>
        /// Notes text with &lt;b&gt; and &lt;i&gt; tags, converted by TaggedTextToRTF when a
        /// structure is saved.
        /// </summary>
        private string NoteString;
        /// <summary>
        /// Cell edges and angles in degrees, read from CRYST1.
        /// </summary>
        private double A,B,C,Alpha,Beta,Gamma;
        /// <summary>
        /// Reciprocal cell lengths computed by ReadCrystalLine and used to turn ANISOU values into
        /// thermal ellipsoids.
        /// </summary>
        private double AStar, BStar, CStar;
        /// <summary>
        /// OriMat maps fractional to orthogonal coordinates and InvOriMat does the reverse. CRYST1
        /// sets both; each SCALE line replaces one row of InvOriMat and recomputes OriMat.
        /// </summary>
        private CMMatrix OriMat, InvOriMat;
        /// <summary>
        /// Origin shift from the SCALE lines, added after the InvOriMat product.
        /// </summary>
        private CMVector OffsetVec;
        /// <summary>
        /// Reset to true by InitNewStructure and set by each CRYST1 line. It decides whether atoms
        /// become CMAtom or CMSite and whether ANISOU lines are read.
        /// </summary>
        private bool IsMolecule;
        private string Spacegroup;

        /// <summary>
        /// Each flag is set once its heading has been written, so later lines of that record extend
        /// the same heading.
        /// </summary>
        private bool HasJournalTag;
        private bool HasAuthorTag;
        private bool HasCompoundTag;
        private bool HasSourceTag;
        private bool HasKeywordTag;

        public CMPDBFileImporter( bool withProgress ):base(null, withProgress)
        {
            InitNewStructure();
        }

        public override bool Import(Stream stream, string name)
        {
            return ImportWithProgress( ImportData, stream, name) ;
        }

        /// <summary>
        /// Times the load and prints the seconds to the console. Exceptions are logged with their
        /// message only and reported as false, and the using block disposes the stream passed in.
        /// </summary>
        public bool ImportData(Stream stream, string name)
        {
            try
            {
                FileName = name;
                using (stream)
                {
                    DataFile = new StreamReader(stream);
                    DateTime t1 = DateTime.Now;
                    bool isLoadSuccessful = LoadData();
                    DateTime t2 = DateTime.Now;
                    Console.WriteLine("Loaded structure in {0} seconds", t2.Subtract(t1).TotalSeconds);
                    return isLoadSuccessful;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Warn(string.Format("Error importing PDB file: {0}", ex.Message));
            }
            return false;
        }

        public override MemoryStream IconImage()
        {
            return GetIcon("pdb");
        }

        // http://www.wwpdb.org/documentation/format33/sect7.html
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

            string Line = string.Empty;
            string tempStr = string.Empty;
            while (!DataFile.EndOfStream)
            {
                Line = DataFile.ReadLine();

                // Lines under four characters, such as END, match no record and are skipped.
                if (Line.Length < 4)
                    continue;
                else if (Line.StartsWith("MODEL")) // NMR structures & the ensemble of NMR models
                {
                    // A MODEL line closes the previous model, so atoms read so far are saved
                    // before a new atom list is started. SavePDBStructure does nothing when no atoms were
                    // read yet, so a leading MODEL line produces no empty structure.
                    SavePDBStructure();
                    if (UserCancelledImport()) {
                        break;
                    }
                    // Without a fresh list, the next model's atoms would be appended after the
                    // previous model's and saved again with them.
                    Atoms = new List<CMAtomDescriptor>();
                    SetProgressMessage(string.Format(CultureInfo.InvariantCulture, "Loading structure {0}", Structures.Count + 1));

                } else if (Line.StartsWith("HEADER") || Line.StartsWith("TITLE"))
                {
                    // classification
                    tempStr = SubstringFromLine(Line, 10, 40);
                    // TITLE lines take the same path as HEADER, so each one adds classification,
                    // date and ID notes read from columns 11-50, 51-59 and 63-66. A line too short
                    // for a field gives null, which string.Format renders as empty.
                    if (NoteString.Length > 0)
                        NoteString += Environment.NewLine;
                    AddNotes(string.Format(CultureInfo.InvariantCulture, "<b>Classification:</b>: {0}", tempStr));

                    // deposition date
                    tempStr = SubstringFromLine(Line, 50, 9);
                    NoteString += Environment.NewLine;
                    AddNotes(string.Format(CultureInfo.InvariantCulture, "<b>Deposition Date:</b>: {0}", tempStr));

                    // ID Code
                    tempStr = SubstringFromLine(Line, 62, 4);
                    NoteString += Environment.NewLine;
                    AddNotes(string.Format(CultureInfo.InvariantCulture, "<b>ID code:</b>: {0}", tempStr));
                    
                } else if (Line.StartsWith("KEYWDS"))
                {
                    // KEYWDS lines share one heading, with each later line's text from columns
                    // 11-70 joined by a comma.
                    tempStr = SubstringFromLine(Line, 10, 60);
                    if (!HasKeywordTag)
                    {
                        if (NoteString.Length > 0)
                            NoteString += Environment.NewLine;
                        NoteString += "<b>Keywords:</b>";
                        HasKeywordTag = true;
                    }
                    else
                    {
                        NoteString += ",";
                    }
                    AddNotes(string.Format(CultureInfo.InvariantCulture, " {0}", tempStr));
                } else if (Line.StartsWith("COMPND"))
                {
                    // COMPND lines share one heading, with later lines appended after a space;
                    // SOURCE and AUTHOR below work the same way.
                    tempStr = SubstringFromLine(Line, 10, 60);
                    if (!HasCompoundTag)
                    {
                        if (NoteString.Length > 0)
                            NoteString += Environment.NewLine;
                        NoteString += "<b>Compound:</b>";
                        HasCompoundTag = true;
                    }
                    AddNotes(string.Format(CultureInfo.InvariantCulture, " {0}", tempStr));
                }else if (Line.StartsWith("SOURCE"))
                {
                    tempStr = SubstringFromLine(Line, 10, 60);
                    if (!HasSourceTag)
                    {
                        if (NoteString.Length > 0)
                            NoteString += Environment.NewLine;
                        NoteString += "<b>Source:</b>";
                        HasSourceTag = true;
                    }
                    AddNotes(string.Format(CultureInfo.InvariantCulture, " {0}", tempStr));
                } else if (Line.StartsWith("AUTHOR"))
                {
                    tempStr = SubstringFromLine(Line, 10, 60);
                    if (!HasAuthorTag)
                    {
                        if (NoteString.Length > 0)
                            NoteString += Environment.NewLine;
                        NoteString += "<b>Author:</b>";
                        HasAuthorTag = true;
                    }
                    AddNotes(string.Format(CultureInfo.InvariantCulture, " {0}", tempStr));
                } else if (Line.StartsWith("JRNL"))
                {
                    // Example: "JRNL        TITL   A TITLE" trims to "TITL   A TITLE". Dropping
                    // the five characters of the keyword and its separator leaves "  A TITLE",
                    // which alone is wrapped in italic tags; other subrecord names stay in the
                    // text.
                    tempStr = SubstringFromLine(Line, 10, 60);
                    tempStr = tempStr.Trim();
                    bool isTitle = false;
                    if (tempStr.StartsWith("TITL"))
                        isTitle = true;
                    
                    if (tempStr.StartsWith("AUTH") || tempStr.StartsWith("TITL") || tempStr.StartsWith("REF ") || tempStr.StartsWith("REFN"))
                    {
                        if (tempStr.Length > 5)
                            tempStr = tempStr.Substring(5);
                        else
                            tempStr = "";
                    }

                    if (!HasJournalTag)
                    {
                        if (NoteString.Length > 0)
                            NoteString += Environment.NewLine;
                        NoteString += "<b>Journal:</b>";
                        HasJournalTag = true;
                    }

                    if (isTitle)
                        NoteString += "<i>";
                    AddNotes(string.Format(CultureInfo.InvariantCulture, " {0}", tempStr));
                    if (isTitle)
                        NoteString += "</i>";
                }else if (Line.StartsWith("REMARK"))
                {
                    // REMARK records add nothing.
                    continue;
                } else if (Line.StartsWith("CRYST1"))
                {
                    // A CRYST1 line that fails to parse or has a non-positive edge sets molecule
                    // mode, so atoms read afterwards keep their orthogonal coordinates.
                    if (ReadCrystalLine(Line))
                        IsMolecule = false;
                    else
                        IsMolecule = true;

                } else if (Line.StartsWith("SCALE"))
                {
                    if (!ReadScaleLine(Line))
                        return false;
                } else if (Line.StartsWith("ANISOU"))
                {
                    // The result is ignored, so an ANISOU line with no matching site or with
                    // unreadable values is simply skipped.
                    ReadAnisotropicLine(Line);
                }else if (Line.StartsWith("ATOM") || Line.StartsWith("HETATM"))
                {
                    if (!ReadAtomLine(Line))
                        return false;
                }
            }

            // save any hanging structure
            SavePDBStructure();

            return true;
        }

        /// <summary>
        /// Sets molecule mode, empty notes and space group, identity matrices, a new offset, an
        /// empty atom list and cleared heading flags; only the constructor calls it.
        /// </summary>
        private void InitNewStructure()
        {
            IsMolecule = true;
            NoteString = string.Empty;
            Spacegroup = string.Empty;
            OriMat = CMMatrixMath.Identity();
            InvOriMat = CMMatrixMath.Identity();
            Atoms = new List<CMAtomDescriptor>();
            OffsetVec = new CMVector();
            HasJournalTag = false;
            HasAuthorTag = false;
            HasCompoundTag = false;
            HasSourceTag = false;
            HasKeywordTag = false;
        }

        /// <summary>
        /// Builds a structure from Atoms and adds it to Structures, or returns false and does
        /// nothing when no atoms were read. In molecule mode the atoms get an identity OriMat. In
        /// crystal mode the cell, space group, OriMat and sites are passed on and HasEllipsoids is
        /// set if any site has a thermal ellipsoid. The crystal is then generated and its
        /// asymmetric unit shown.
        /// </summary>
        private bool SavePDBStructure()
        {
            if (Atoms == null || Atoms.Count == 0)
                return false;
            SetProgressMessage(string.Format(CultureInfo.InvariantCulture, "Generating structure {0}...", Structures.Count + 1));
            CMStructure structure;
            if (IsMolecule)
            {
                CMMolecule mol = NewMolecule();
                mol.SetAtoms(Atoms.Cast<CMAtom>().ToList());
                mol.OriMat = CMMatrixMath.Identity();
                mol.RequestAutoScale();
                mol.PreviewImage = new CMImage(PreviewImage());
                structure = mol;
                
            } else
            {
                CMCrystal cryst = NewCrystal();
                cryst.A = A;
                cryst.B = B;
                cryst.C = C;
                cryst.Alpha = Alpha;
                cryst.Beta = Beta;
                cryst.Gamma = Gamma;
                cryst.SpaceGroupSymbol = Spacegroup;
                cryst.OriMat = OriMat;
                cryst.SetSites(Atoms.Cast<CMSite>().ToList());
                cryst.CellFrame.Show = false;

                foreach(CMSite site in cryst.Sites)
                {
                    if (site.ThermalEllipsoid != null)
                    {
                        cryst.HasEllipsoids = true;
                        break;
                    }
                }
                cryst.Generate();
                cryst.ShowAsymmetricUnit();
                cryst.RequestAutoScale();
                structure = cryst;
            }

            // add notes
            structure.Notes = TaggedTextToRTF(this.NoteString);
            structure.PreviewImage = new CMImage(PreviewImage());
            // Bonds are generated only when the user preference asks for it.
            if (UserPreferences.AutoGenerateBondsOnFileImport)
            {
                SetProgressMessage(string.Format(CultureInfo.InvariantCulture, "Generating bonds for structure {0}...", Structures.Count + 1));
                structure.AutoGenerateBonds();
            }
            // add structure to list
            Structures.Add(structure);

            if (Structures.Count > 1)
            {
                structure.Name = string.Format(CultureInfo.InvariantCulture, "{0} - {1}", FileName, Structures.Count - 1);
                structure.Visible = false;
            }
            else
            {
                structure.Name = FileName;
            }
            return true;
        }

        // http://www.wwpdb.org/documentation/format33/sect5.html#ANISOU
        /// <summary>
        /// COLUMNS        DATA  TYPE    FIELD        DEFINITION
        /// ------------------------------------------------------------
        /// 1 -  6        Record name   "ANISOU"
        /// 7 - 11        Integer       serial       Atom serial number.
        /// 
        /// 29 - 35        Integer       u[0][0]    
        /// 36 - 42        Integer       u[1][1]    
        /// 43 - 49        Integer       u[2][2]    
        /// 50 - 56        Integer       u[0][1]    
        /// 57 - 63        Integer       u[0][2]    
        /// 64 - 70        Integer       u[1][2]    
        /// </summary>
        private bool ReadAnisotropicLine(string line)
        {
            // Ellipsoids need the reciprocal cell lengths, so molecule mode ignores ANISOU lines.
            if (IsMolecule)
                return false;

            
            string tempStr = SubstringFromLine(line, 6, 5);
            tempStr = StringUtils.ToUTF8(tempStr, false);
            int atomSerialNumber;
            if (!int.TryParse(tempStr, out atomSerialNumber))
                return false;

            // find atom. assume it is the last one in the list
            CMSite atom = null;
            // Sites are searched from the end, so the most recently read site is tried first. Each
            // site's serial is recovered by deleting its PrincipalElementSymbol text from the
            // label built in ReadAtomLine; for example, a symbol Fe and a label Fe12 leave 12.
            foreach (CMSite site in Atoms.Reverse<CMAtomDescriptor>())
            {
                string label = site.PrincipalElementSymbol();
                string num = site.Label.Replace(label, "");
                int numInt = Convert.ToInt32(num);
                if (numInt == atomSerialNumber)
                {
                    atom = site;
                    break;
                }
            }

            if (atom == null)
                return false;
            
            // Columns 29-70 hold six 7-character integers in the order u11, u22, u33, u12, u13,
            // u23.
            tempStr = SubstringFromLine(line, 28, 42);
            tempStr = StringUtils.ToUTF8(tempStr, false);
            int u11, u22, u33, u12, u13, u23;
            if (!int.TryParse(tempStr.Substring(0, 7), out u11))
                return false;
            if (!int.TryParse(tempStr.Substring(7, 7), out u22))
                return false;
            if (!int.TryParse(tempStr.Substring(14, 7), out u33))
                return false;
            if (!int.TryParse(tempStr.Substring(21, 7), out u12))
                return false;
            if (!int.TryParse(tempStr.Substring(28, 7), out u13))
                return false;
            if (!int.TryParse(tempStr.Substring(35, 7), out u23))
                return false;

            // matrix
            CMIntMatrix mat = new CMIntMatrix();
            mat[0, 0] = u11;
            mat[1, 1] = u22;
            mat[2, 2] = u33;
            mat[0, 1] = u12;
            mat[0, 2] = u13;
            mat[1, 2] = u23;
            
            // symmetry
            mat[1, 0] = mat[0, 1];
            mat[2, 0] = mat[0, 2];
            mat[2, 1] = mat[1, 2];

            // scale the matrix by 1e4 to get the proper value.
            CMMatrix temp = new CMMatrix();
            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 3; j++)
                {
                    // Example: a stored 1234 becomes 0.1234.
                    temp[i, j] = 1e-4 * mat[i, j];
                }
            }
            // The ellipsoid comes from the symmetric U matrix and the reciprocal lengths set by
            // ReadCrystalLine.
            CMAnisotropicThermalEllipsoid thermalEllipsoid = CMAnisotropicThermalEllipsoid.Create(temp, AStar, BStar, CStar);
            atom.ThermalEllipsoid = thermalEllipsoid;
            return true;

        }

        // http://www.wwpdb.org/documentation/format33/sect8.html#CRYST1
        /// <summary>
        /// Columns 7-15, 16-24 and 25-33 hold a, b and c, 34-40, 41-47 and 48-54 the angles, and
        /// 56-66 the space group. The cell's standard PDB orthogonalization (a along x, b in the
        /// xy plane) serves until SCALE records replace it.
        /// </summary>
        private bool ReadCrystalLine(string line)
        {
            var values = new double[6];
            int[] starts = { 6, 15, 24, 33, 40, 47 };
            int[] widths = { 9, 9, 9, 7, 7, 7 };
            for (int i = 0; i < 6; i++)
            {
                string field = SubstringFromLine(line, starts[i], widths[i]);
                // Values parse with the invariant culture. A field cut off by the line end, or one
                // that is not numeric, rejects the line.
                if (field == null || !double.TryParse(StringUtils.ToUTF8(field, true), NumberStyles.Float, CultureInfo.InvariantCulture, out values[i]))
                    return false;
            }
            A = values[0];
            B = values[1];
            C = values[2];
            Alpha = values[3];
            Beta = values[4];
            Gamma = values[5];
            if (A <= 0 || B <= 0 || C <= 0)
                return false;

            string group = SubstringFromLine(line, 55, 11);
            Spacegroup = group != null ? StringUtils.ToUTF8(group, true).Trim().FromUTF8() : string.Empty;

            // The volume is V = abc·sqrt(1 − cos²α − cos²β − cos²γ + 2·cosα·cosβ·cosγ), and a* =
            // bc·sinα/V, with b* and c* following the same pattern. Example: a cube of edge 10
            // with right angles gives V = 1000 and a* = 100/1000 = 0.1.
            double ca = Math.Cos(Alpha * Math.PI / 180.0), cb = Math.Cos(Beta * Math.PI / 180.0), cg = Math.Cos(Gamma * Math.PI / 180.0);
            double sa = Math.Sin(Alpha * Math.PI / 180.0), sb = Math.Sin(Beta * Math.PI / 180.0), sg = Math.Sin(Gamma * Math.PI / 180.0);
            double volume = A * B * C * Math.Sqrt(1.0 - ca * ca - cb * cb - cg * cg + 2.0 * ca * cb * cg);
            AStar = B * C * sa / volume;
            BStar = A * C * sb / volume;
            CStar = A * B * sg / volume;

            // OriMat's columns are the a, b and c vectors in orthogonal space, with a along x and
            // b in the xy plane. For the 10-edge cube, the filled entries are 10 on the diagonal
            // and 0 above it.
            OriMat = new CMMatrix();
            OriMat[0, 0] = A;
            OriMat[0, 1] = B * cg;
            OriMat[0, 2] = C * cb;
            OriMat[1, 1] = B * sg;
            OriMat[1, 2] = C * (ca - cb * cg) / sg;
            OriMat[2, 2] = volume / (A * B * sg);
            // ReadAtomLine uses the inverse to turn orthogonal positions into fractional ones
            // until SCALE lines replace its rows.
            CMMatrixMath.Invert(OriMat, out InvOriMat);
            return true;
        }

        // http://www.wwpdb.org/documentation/format33/sect9.html#ATOM
        /// <summary>
        /// Columns 7-11 hold the serial number, 13-16 the atom name, 31-38, 39-46 and 47-54 the
        /// orthogonal x, y and z, 55-60 the occupancy and 77-78 the element; without an element
        /// column the element comes from the first two columns of the name. The label is the
        /// element and the serial number, as ANISOU records find it. A crystal takes the position
        /// through the SCALE matrix and offset into fractional coordinates.
        /// </summary>
        private bool ReadAtomLine(string line)
        {
            int serial;
            string serialField = SubstringFromLine(line, 6, 5);
            if (serialField == null || !int.TryParse(StringUtils.ToUTF8(serialField, true).Trim(), out serial))
                return false;

            var position = new CMVector();
            for (int i = 0; i < 3; i++)
            {
                // The coordinates are three 8-character fields starting at column 31.
                string field = SubstringFromLine(line, 30 + 8 * i, 8);
                double value;
                if (field == null || !double.TryParse(StringUtils.ToUTF8(field, true), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                    return false;
                position[i] = value;
            }

            double occupancy;
            string occupancyField = SubstringFromLine(line, 54, 6);
            if (occupancyField == null || !double.TryParse(StringUtils.ToUTF8(occupancyField, true), NumberStyles.Float, CultureInfo.InvariantCulture, out occupancy))
                occupancy = 1.0;

            string element = SubstringFromLine(line, 76, 2);
            element = element != null ? StringUtils.ToUTF8(element, true).Trim() : string.Empty;
            if (element.Length == 0)
            {
                // Example fallbacks from the first two characters of the atom name: "FE" keeps
                // both letters, " C" trims to C, and "1H" drops the leading digit to give H.
                string name = SubstringFromLine(line, 12, 2) ?? string.Empty;
                name = StringUtils.ToUTF8(name, true);
                element = (name.Length > 1 && char.IsLetter(name[0])) ? name : name.Trim().TrimStart('0', '1', '2', '3', '4', '5', '6', '7', '8', '9');
            }
            if (element.Length == 0)
                return false;
            // Title casing turns FE into Fe.
            element = CultureInfo.InvariantCulture.TextInfo.ToTitleCase(element.ToLower()).FromUTF8();

            // The label is the element followed by the serial, such as Fe12; ReadAnisotropicLine
            // relies on this form to find the site.
            string label = string.Format(CultureInfo.InvariantCulture, "{0}{1}", element, serial);
            if (IsMolecule)
            {
                var atom = new CMAtom(element, occupancy);
                atom.Label = label;
                atom.OrthoCoordinates = position;
                atom.FracCoordinates = position.Clone();
                Atoms.Add(atom);
            }
            else
            {
                var site = new CMSite(element, occupancy);
                site.Label = label;
                // Example: if InvOriMat is 0.1 times the identity and the offset is zero, position
                // (5, 0, 0) gives fractional (0.5, 0, 0).
                site.FracCoordinates = CMVectorMath.Add(CMMatrixMath.MultiplyVector(InvOriMat, position), OffsetVec);
                Atoms.Add(site);
            }
            return true;
        }

        // http://www.wwpdb.org/documentation/format33/sect8.html#SCALEn
        private bool ReadScaleLine(string line)
        {
            string tempStr = SubstringFromLine(line, 6, 60);
            tempStr = StringUtils.ToUTF8(tempStr, true);
            string[] items = tempStr.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (items.Length < 4)
                return false;
            double val;
            double offset;
            if (!double.TryParse(items[0], out val))
                return false;
            CMVector row = new CMVector(val, 0, 0);
            if (!double.TryParse(items[1], out val))
                return false;
            row.Y = val;
            if (!double.TryParse(items[2], out val))
                return false;
            row.Z = val;
            // offset
            if (!double.TryParse(items[3], out offset))
                return false;

            int i;
            if (line.StartsWith("SCALE1"))
                i = 0;
            else if (line.StartsWith("SCALE2"))
                i = 1;
            else if (line.StartsWith("SCALE3"))
                i = 2;
            else
                return false;

            InvOriMat[i] = row;
            OffsetVec[i] = offset;
            // store both matrices
            CMMatrixMath.Invert(InvOriMat, out OriMat);
            return true;
        }

        private void AddNotes(string notes)
        {
            NoteString += notes;
        }

        /// <summary>
        /// Returns up to length characters starting at index min, cut short at the line end, or
        /// null when min is at or past the end. Example: a 58-character line with min 54 and length
        /// 6 gives 4 characters; a 54-character line gives null.
        /// </summary>
        private string SubstringFromLine(string line, int min, int length)
        {
            if (length + min > line.Length)
            {
                length = line.Length - min;
                if (length <= 0)
                    return null;
        }
            return line.Substring(min, length);
        }
    }
}
