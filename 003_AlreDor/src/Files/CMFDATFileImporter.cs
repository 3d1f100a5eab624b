/*
 * Reads a fixed-column FDAT text stream into one CMCrystal and adds it to Structures. Import wraps
 * the stream in the DataFile reader and calls LoadData. LoadData reads the record groups strictly
 * in file order, because every ReadRecord method takes lines from that shared reader. Record 1
 * fills CSDRecord with the counts that tell later readers how many lines to take. Record 2 sets
 * the cell and space group, records 3 and 5 are skipped line by line, record 4 builds symmetry
 * operators and record 6 builds sites. Text gathered in StringNotes becomes the crystal's notes,
 * then radii, space-group detection, generation and optional bonding follow.
 */
using AlreDor.Model;
using AlreDor.Utils;
using CMUtils;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace AlreDor.Files
{
    public class CMFDATFileImporter : FileImporter
    {
        /// <summary>
        /// Shared by every ReadRecord method; each one advances it, so the order of calls in
        /// LoadData decides which line each one sees.
        /// </summary>
        private StreamReader DataFile;
        private CMCrystal Crystal;              //current crystal
        /// <summary>
        /// Starts with a fixed header in the constructor; ReadRecord1 appends one labelled line per
        /// field, and LoadData converts the whole string to RTF.
        /// </summary>
        private string StringNotes;             //imported notes
        private double Tolerance;               //bond generation tolerance cf for fdat file
        /// <summary>
        /// Filled by ReadRecord1 and read by later steps for line counts, flags and the
        /// centre-of-symmetry option.
        /// </summary>
        private CSD CSDRecord;                      //e-file record


        public CMFDATFileImporter()
            : base(null, false)
        {
            Crystal = null;
            Tolerance = 0;
            // Each import appends to this header, so the notes start from this value.
            StringNotes = "(Imported from Cambridge Structures Database FDAT file.)\\n";
        }

        public override bool Import(Stream stream, string name)
        {
            try
            {
                // Set before LoadData because the new crystal takes FileName as its name.
                FileName = name;
                // Both the stream and the reader are disposed when Import returns. Any exception,
                // for example a Substring past the end of a short line, is logged and turns into a
                // false result.
                using (stream)
                {
                    using (DataFile = new StreamReader(stream))
                    {
                        return LoadData();
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Warn($"Error importing FDAT file: {e.Message}");
            }
            return false;
        }
        public override System.IO.MemoryStream IconImage()
        {
            // Returns the icon registered under the "fdat" key.
            return GetIcon("fdat");
        }

        private bool LoadData()
        {
            // An empty stream fails with no Error text set, unlike the encoding check below.
            if (DataFile.BaseStream.Length == 0)
            {
                return false;
            }
            // Compares against the Encoding.UTF8 instance; any other encoding reported by the
            // reader rejects the file with a user-facing error.
            if (DataFile.CurrentEncoding != Encoding.UTF8)
            {
                Error = "Unable to read file!";
                ErrorDetail = string.Format("This file does not appear to contain any readable data. (ZalsaTor expects plain-text ASCII.)");
                return false;
            }

            //new crystal
            Crystal = NewCrystal();
            Crystal.Name = FileName;

            // Record 1 must succeed first, because records 3 to 6 size their reads from the counts
            // it stores in CSDRecord.
            if (ReadRecord1() == false)
                return false;
            if (ReadRecord2() == false)
                return false;
            if (ReadRecord3() == false)
                return false;

            // The symmetry lines exist only when the header counts some operators, so this call is
            // skipped for a zero count to keep the reader aligned.
            if (CSDRecord.numSymmOps > 0)
            {
                if (ReadRecord4() == false)
                {
                    Logger.Instance.ErrorFormat("error reading symmetry information from FDAT file");
                    return false;
                }
            }
            // Same rule for the element-radius lines: reading them when none are counted would
            // consume the atom lines.
            if (CSDRecord.numRadElements > 0)
            {
                if (ReadRecord5() == false)
                    return false;
            }

            if (ReadRecord6() == false)
                return false;

            Crystal.Notes = StringUtils.PlainTextToRtf(StringNotes);
            Crystal.PreviewImage = new CMImage(PreviewImage());

            //set radii for atoms based on CSD radii
            var symbols = Crystal.Sites.Select(s => s.PrincipalElementSymbol());
            // The radii list is matched to sites by position, so the i-th radius goes to the i-th
            // site; a null result leaves the radii as they were.
            List<double> radii = CMElements.RadiiForSymbols(symbols.ToList(), "CSD ZalsaTor Covalent Radii");
            if (radii != null)
            {
                int i = 0;
                foreach (var s in Crystal.Sites)
                {
                    s.Radius = radii[i++];
                }
            }

            // Space-group detection runs after ReadRecord4 may have replaced the symbol with an
            // explicit operator list. Generate then builds the structure from it.
            Crystal.DetectSpaceGroup();
            Crystal.Generate();

            if (UserPreferences.AutoGenerateBondsOnFileImport)
            {
                Crystal.AutoGenerateBonds();
            }

            Structures.Add(Crystal);
            return true;
        }

        // Below are functions to read in the various records that represent crystal structures in
        // the Cambridge Structural Database (CSD).
        // I have included the structure of each record as documented at
        // http://www.ccdc.cam.ac.uk/support/solutions/cc5indfil/cc532.htm
        //

        //return true if successful and populate CSDRecord members
        //also encodes relevant information into StringNotes
        bool ReadRecord1()
        {
            // Parses the 80-column header line into CSDRecord and writes the readable summary into
            // StringNotes. A missing line, a line shorter than 80 characters or a zero atom count
            // returns false.
            string it = DataFile.ReadLine();
            if (it == null)
                return false;
            string line = it.ToUTF8(true);
            
            // line should be at least 80 characters long
            
            if (line.Length < 80)
                return false;

            // Fixed columns: the reference code occupies characters 2 to 9, and single-digit flags
            // are read as character minus '0'. A space in a flag column therefore gives -16 rather
            // than 0.
            CSDRecord.refCode = line.Substring(2, 8);
            CSDRecord.crystalSystem = (short)(line[10] - '0');
            CSDRecord.structuralCategory = (short)(line[11] - '0');
            CSDRecord.accessionDate = line.Substring(12, 6);

            // Six character substring starting from character 18 is "Obsolete data".
            // Four character substring starting with character 24 is
            // "Number of fields in this data file"

            CSDRecord.numRecords = (short)SubStringToNum(line, 23, 3);
            // Each count is a three-character field parsed by SubStringToNum, so a blank or
            // non-numeric field reads as 0.
            CSDRecord.numCharsRfactor = (short)SubStringToNum(line, 26, 3);
            CSDRecord.numCharsRemark = (short)SubStringToNum(line, 29, 3);
            CSDRecord.numCharsDisorder = (short)SubStringToNum(line, 32, 3);
            CSDRecord.numCharsError = (short)SubStringToNum(line, 35, 3);
            CSDRecord.numSymmOps = (short)SubStringToNum(line, 38, 3);
            CSDRecord.numRadElements = (short)SubStringToNum(line, 41, 3);
            CSDRecord.numAtoms = (short)SubStringToNum(line, 44, 3);

            if (CSDRecord.numAtoms == 0)
                return false;

            // Six character substring starting at character 50 is "Obsolete data".
            CSDRecord.numSymmetryGeneratedAtoms = (short)SubStringToNum(line, 47, 3);
            // Six character substring starting at character 56 is "Obsolete data".
            CSDRecord.numConnectivityIntegers = (short)SubStringToNum(line, 53, 3);

            // Nineth character is "Obsolete data".
            CSDRecord.hasUnitCellRecord = (short)(line[57] - '0');
            // Flags in columns 58 to 68 are single characters; only the listed values are
            // interpreted in the notes, and everything else falls to the default branches.
            CSDRecord.dataMeasurementFlag = (short)(line[58] - '0');
            CSDRecord.coordFormatType = (short)(line[59] - '0');
            CSDRecord.centreOfSymmetryOrigin = (short)(line[60] - '0');
            CSDRecord.errorStatusFlag = (short)(line[61] - '0');
            CSDRecord.referProblemToAuthor = (short)(line[62] - '0');
            CSDRecord.totalDisorder = (short)(line[63] - '0');
            CSDRecord.partialDisorder = (short)(line[64] - '0');

            // Character 66 is "Obsolete data".
            CSDRecord.correctedBondLengthsMS = (short)(line[66] - '0');
            CSDRecord.avCCBondESD = (short)(line[67] - '0');
            CSDRecord.polymericStructure = (short)(line[68] - '0');

            // Last two characters.

            CSDRecord.publicationYear = (short)SubStringToNum(line, 78, 2);


            //we'll start the notes here....
            StringNotes += string.Format(CultureInfo.InvariantCulture, "Reference code: {0,8}", CSDRecord.refCode);
            // Notes lines use Environment.NewLine, while the constructor's header uses its own
            // separator text.
            StringNotes += Environment.NewLine;

            StringNotes += string.Format(CultureInfo.InvariantCulture, "Year of publication: {0}", CSDRecord.publicationYear);
            StringNotes += Environment.NewLine;

            // The accession date is six digits; digits 2 and 3 give the month. For "850312", d is
            // 3 and the line reads "Accession date: 12-March-85", built from characters 4 and 5,
            // then MonthName(3), then characters 0 and 1.
            int d = SubStringToNum(CSDRecord.accessionDate, 2, 2);
            StringNotes += string.Format(CultureInfo.InvariantCulture, "Accession date: {0}{1}-{2}-{3}{4}", CSDRecord.accessionDate[4], CSDRecord.accessionDate[5], MonthName(d), CSDRecord.accessionDate[0], CSDRecord.accessionDate[1]);
            StringNotes += Environment.NewLine;


            StringNotes += string.Format(CultureInfo.InvariantCulture, "Intensities measured by: ");
            // Values 1 to 3 name the measurement method; 0 and any other value, including a
            // non-digit column, give "unknown".
            switch (CSDRecord.dataMeasurementFlag)
            {
                case 1:
                    {
                        StringNotes += string.Format(CultureInfo.InvariantCulture, "visual");
                        StringNotes += Environment.NewLine;
                        break;
                    }
                case 2:
                    {
                        StringNotes += string.Format(CultureInfo.InvariantCulture, "densitometer");
                        StringNotes += Environment.NewLine;
                        break;
                    }
                case 3:
                    {
                        StringNotes += string.Format(CultureInfo.InvariantCulture, "diffractometer");
                        StringNotes += Environment.NewLine;
                        break;
                    }
                case 0:
                default:
                    {
                        StringNotes += string.Format(CultureInfo.InvariantCulture, "unknown");
                        StringNotes += Environment.NewLine;
                        break;
                    }
            }



            StringNotes += string.Format(CultureInfo.InvariantCulture, "Error status: ");
            // Only a nonzero error flag looks at the refer-to-author flag; either way the line
            // ends with a newline.
            if (CSDRecord.errorStatusFlag == 0)
            {
                StringNotes += string.Format(CultureInfo.InvariantCulture, "(none)");
                StringNotes += Environment.NewLine;
            }
            else
            {
                StringNotes += string.Format(CultureInfo.InvariantCulture, "error(s) in entry remain unresolved");

                if (CSDRecord.referProblemToAuthor == 1)
                {
                    StringNotes += string.Format(CultureInfo.InvariantCulture, " (problems referred to author)");
                    StringNotes += Environment.NewLine;
                }
                else
                {
                    StringNotes += string.Format(CultureInfo.InvariantCulture, "");
                    StringNotes += Environment.NewLine;
                }
            }



            StringNotes += string.Format(CultureInfo.InvariantCulture, "Disorder status: ");
            // Total disorder is checked before partial disorder, so with both flags set to 1 only
            // the "substantial" text is written.
            if (CSDRecord.totalDisorder == 1)
            {
                StringNotes += string.Format(CultureInfo.InvariantCulture, "substantial - all coordinates removed");
                StringNotes += Environment.NewLine;
            }
            else if (CSDRecord.partialDisorder == 1)
            {
                StringNotes += string.Format(CultureInfo.InvariantCulture, "partial - some coordinates removed or suppressed");
                StringNotes += Environment.NewLine;
            }
            else
            {
                StringNotes += string.Format(CultureInfo.InvariantCulture, "(none)");
                StringNotes += Environment.NewLine;
            }


            StringNotes += string.Format(CultureInfo.InvariantCulture, "Average esd of C-C bonds: ");
            // The esd band is chosen by code 1 to 4, with any other value giving "unknown". This
            // is the last notes line and gets no trailing newline.
            switch (CSDRecord.avCCBondESD)
            {
                case 1:
                    {
                        StringNotes += string.Format(CultureInfo.InvariantCulture, "0.001-0.005 Å");
                        break;
                    }
                case 2:
                    {
                        StringNotes += string.Format(CultureInfo.InvariantCulture, "0.006-0.010 Å");
                        break;
                    }
                case 3:
                    {
                        StringNotes += string.Format(CultureInfo.InvariantCulture, "0.011-0.030 Å");
                        break;
                    }
                case 4:
                    {
                        StringNotes += string.Format(CultureInfo.InvariantCulture, "> 0.031 Å");
                        break;
                    }
                case 0:
                default:
                    {
                        StringNotes += string.Format(CultureInfo.InvariantCulture, "unknown");
                        break;
                    }
            }


            return true;
        }

        //return true if successful and populate CSDRecord members
        bool ReadRecord2()
        {
            // Parses the cell line, which must be at least 76 characters, into the crystal: cell
            // edges, angles, their sigmas, space group, lattice type and tolerance.
            string it = DataFile.ReadLine();
            if (it == null)
                return false;
            string line = it.ToUTF8(false);

            // line should be at least 76 characters long
            if (line.Length < 76)
                return false;

            // Set as soon as the line passes the length check, before any cell value is parsed.
            Crystal.HasErrors = true;

            // unit cell parameters

            int sf;

            // Each cell value is a six-digit integer scaled by its own single-digit exponent in
            // columns 36 to 41; the two-digit sigma uses the same exponent. For example, "123456"
            // with exponent 4 gives 12.3456, and a sigma of "12" gives 0.0012.
            sf = SubStringToNum(line, 36, 1);
            Crystal.A = SubStringToNum(line, 0, 6) / Math.Pow(10.0, sf);
            Crystal.SigmaA = SubStringToNum(line, 42, 2) / Math.Pow(10.0, sf);

            sf = SubStringToNum(line, 37, 1);
            Crystal.B = SubStringToNum(line, 6, 6) / Math.Pow(10.0, sf);
            Crystal.SigmaB = SubStringToNum(line, 44, 2) / Math.Pow(10.0, sf);

            sf = SubStringToNum(line, 38, 1);
            Crystal.C = SubStringToNum(line, 12, 6) / Math.Pow(10.0, sf);
            Crystal.SigmaC = SubStringToNum(line, 46, 2) / Math.Pow(10.0, sf);

            sf = SubStringToNum(line, 39, 1);
            Crystal.Alpha = SubStringToNum(line, 18, 6) / Math.Pow(10.0, sf);
            Crystal.SigmaAlpha = SubStringToNum(line, 48, 2) / Math.Pow(10.0, sf);

            sf = SubStringToNum(line, 40, 1);
            Crystal.Beta = SubStringToNum(line, 24, 6) / Math.Pow(10.0, sf);
            Crystal.SigmaBeta = SubStringToNum(line, 50, 2) / Math.Pow(10.0, sf);

            sf = SubStringToNum(line, 41, 1);
            Crystal.Gamma = SubStringToNum(line, 30, 6) / Math.Pow(10.0, sf);
            Crystal.SigmaGamma = SubStringToNum(line, 52, 2) / Math.Pow(10.0, sf);

            int ss = SubStringToNum(line, 60, 3);

            // Space groups are numbered 1 to 230; a blank field (parsed as 0) or any out-of-range
            // number falls back to 1, with an informational message.
            if (ss < 1 || ss > 230)
            {
                WindowLogger.Instance.InfoFormat("Error reading spacegroup number (line 2); will assume P1 symmetry instead");
                ss = 1;
            }

            // The symbol holds the group number as text, for example "14", and ReadRecord4 may
            // clear it later.
            Crystal.SpaceGroupSymbol = ss.ToString(CultureInfo.InvariantCulture);
            // The lattice type is the raw character in column 64.
            Crystal.LatticeType = line[64];
            // The two-digit field is in hundredths, so "35" gives 0.35.
            Tolerance = 0.01 * SubStringToNum(line, 74, 2);

            return true;
        }

        //return true if successful and populate CSDRecord members
        bool ReadRecord3()
        {
            // Skips the text block holding the R-factor, remark, disorder and error strings. Its
            // length is the sum of their character counts, packed 80 per line.
            int numRec = CSDRecord.numCharsRfactor + CSDRecord.numCharsRemark + CSDRecord.numCharsDisorder + CSDRecord.numCharsError;
            if (numRec == 0)
                return true;

            // Ceiling division: 100 characters give 1 full line plus a remainder, so 2 lines are
            // skipped. A total of exactly 80 gives 1 line.
            int numLines = numRec / 80;
            if (numRec > (80 * numLines))
                ++numLines;

            for (int n = 0; n < numLines; n++)
            {
                //read in line
                DataFile.ReadLine();
            }
            return true;
        }

        //return true if successful and populate CSDRecord members and create symmetry operators
        bool ReadRecord4()
        {
            // Reads numSymmOps packed operators, converts them to CMSymmetryOperator values and
            // installs them as the crystal's Geps. It returns false only if the file ends early.
            CSDOpsRec[] csdOps = new CSDOpsRec[200];
            for (int i = 0; i < 200; i++)
            {
                csdOps[i].rot = new short[9];
                csdOps[i].trans = new short[3];
            }
            // Five operators fit on a line, so 7 operators take 2 lines.
            int numLines = CSDRecord.numSymmOps / 5;
            if (CSDRecord.numSymmOps > (5 * numLines))
                ++numLines;

            // opCount runs across lines, so the last line may hold fewer than five operators.
            int opCount = 0;
            for (int n = 0; n < numLines; n++)
            {
                string it = DataFile.ReadLine();
                if (it == null)
                    return false;
                string line = it.ToUTF8(false);
                // five symmetry operators per line

                int charInx = 0;
                // Each operator is 15 characters: for each of three rows, three rotation digits
                // followed by two translation characters.
                for (int m = 0; m < 5 && opCount < CSDRecord.numSymmOps; m++, opCount++)
                {
                    // 3x3 rotation matrix
                    for (int row = 0; row < 3; row++)
                    {
                        // Rotation digits are stored as read (0, 1 or 2);
                        // SymmetryOperatorWithCSDOpsRec maps them to -1, 0 and 1.
                        for (int colm = 0; colm < 3; colm++)
                            csdOps[opCount].rot[row * 3 + colm] = (short)(line[charInx++] - '0');
                        // The two translation characters form an index from 0 to 19: a leading '1'
                        // adds 10, and the second character is added as a digit. "06" gives 6 and
                        // "11" gives 11.
                        char lineChar = line[charInx++];
                        if (lineChar == '1')
                            csdOps[opCount].trans[row] = 10;
                        else
                            csdOps[opCount].trans[row] = 0;
                        lineChar = line[charInx++];
                        csdOps[opCount].trans[row] += (short)(lineChar - '0');
                    } // ends for (int row = 0; row < 3; row ++)
                } // ends for (int m = 0; (m < 5 && opCount < CSDRecord.numSymmOps); m ++, opCount ++)
            } // ends for (int n = 0; n < numLines; n ++)


            // Operators are converted in file order, one CMSymmetryOperator per record entry.
            List<CMSymmetryOperator> ops = new List<CMSymmetryOperator>();
            // convert csdOps to symmetry operators:

            for (int gepCount = 0; gepCount < CSDRecord.numSymmOps; gepCount++)
            {
                CMSymmetryOperator cmOp = SymmetryOperatorWithCSDOpsRec(csdOps[gepCount]);
                ops.Add(cmOp);
            }

            // When the origin is a centre of symmetry, the inverse of each operator read is
            // appended, doubling the count; 4 operators become 8.
            if (CSDRecord.centreOfSymmetryOrigin == 1)
            {
                //add invs
                var gepCount = ops.Count;
                // The bound is taken before the loop so that the appended inverses are not
                // inverted again.
                for (int i = 0; i < gepCount; i++)
                {
                    var op = ops[i];
                    var inv = op.Inverse();
                    ops.Add(inv);
                }
            }

            // An explicit operator list replaces the numeric symbol set by ReadRecord2, clearing
            // it to an empty string.
            if (ops.Count > 0)
            {
                Crystal.SpaceGroupSymbol = "";
                Crystal.Geps = ops;
            }

            return true;
        }

        //return true if successful and populate CSDRecord members
        //i don't think you have to read in these records (they are optional and pertain to radii of elements)
        bool ReadRecord5()
        {
            // Skips the element-radius block, 16 elements per line; 20 elements take 2 lines.
            int numLines = CSDRecord.numRadElements / 16;
            if (CSDRecord.numRadElements > (16 * numLines))
                ++numLines;

            for (int n = 0; n < numLines; n++)
            {
                //read in line
                DataFile.ReadLine();
            }
            return true;
        }

        //return true if successful and populate CSDRecord members and create list of atoms
        bool ReadRecord6()
        {
            // Reads three 27-character atom entries per line, for both counted and
            // symmetry-generated atoms, but builds sites only for the first numAtoms. It fails if
            // a line is missing, if a label is blank or if no site is built.
            int numAtoms = CSDRecord.numAtoms + CSDRecord.numSymmetryGeneratedAtoms;
            // With 4 atoms and 2 generated atoms, 6 entries take 2 lines; 7 entries would take 3.
            int numLines = numAtoms / 3;
            if (numAtoms > (3 * numLines))
                ++numLines;

            string s = string.Empty;
            double xCrd, yCrd, zCrd;
            List<CMSite> sites = new List<CMSite>();

            int atomCount = 0;
            for (int n = 1; n <= numLines; n++)
            {

                string it = DataFile.ReadLine();
                if (it == null)
                    return false;
                string line = it.ToUTF8(false);
                // three atom records per line

                int charInx = 0;
                // atomCount runs across lines, so the last line may hold fewer than three entries.
                for (int m = 0; m < 3 && atomCount < numAtoms; atomCount++, m++)
                {
                    // five character atom label starting from character zero.
                    s = line.Substring(charInx, 5);
                    // The label stops at its first space, so a label whose first character is a
                    // space becomes empty and triggers the error below.
                    s = new string( s.TakeWhile(c => c != ' ').ToArray());
                    if (string.IsNullOrEmpty(s))
                    {
                        ErrorDetail = string.Format(CultureInfo.InvariantCulture, "Invalid site label at line {0}", it);
                        Error = "Error reading FDAT file";
                        return false;
                    }

                    // Entry layout: 5 label characters, 21 coordinate characters (three 7-digit
                    // fields), then 1 separator, for 27 in all.
                    charInx += 5;

                    string coordIndex = line.Substring(charInx, 21);

                    charInx += 21;

                    // skip over the space character
                    charInx += 1;



                    // Symmetry-generated entries are read only to keep charInx and the line count
                    // in step; they never become sites.
                    if (atomCount < CSDRecord.numAtoms)
                    {
                        //read in atom name

                        String atomName = s.FromUTF8();
                        // Turns the label into an element symbol. An upper-case second letter is
                        // lowered ("CL12" becomes "Cl12"), a lower-case one is kept, and anything
                        // else cuts the symbol to one letter ("C12" becomes "C").
                        if (s.Length > 1)
                        {
                            if (s[1] >= 'A' && s[1] <= 'Z')
                            {
                                s = s.ChangeCharacter(1, char.ToLower(s[1]));
                            }
                            else if (s[1] >= 'a' && s[1] <= 'z')
                            {
                                //ignore
                            }
                            else
                            {
                                s = s.Substring(0, 1);
                            }
                        }


                        // Keeps at most two characters, so "Cl12" ends as "Cl". The untouched
                        // label is kept in atomName.
                        if (s.Length > 2)
                            s = s.Substring(0, 2);

                        s = s.FromUTF8();

                        // Each 7-digit field is multiplied by 10e-6, which is 1e-5, so "0012345"
                        // gives 0.12345. A blank field gives 0.
                        xCrd = 10e-6 * SubStringToNum(coordIndex, 0, 7);
                        yCrd = 10e-6 * SubStringToNum(coordIndex, 7, 7);
                        zCrd = 10e-6 * SubStringToNum(coordIndex, 14, 7);

                        CMVector p = new CMVector();

                        p.X = xCrd;
                        p.Y = yCrd;
                        p.Z = zCrd;

                        // The site is built from the derived symbol, while Label keeps the
                        // original file label.
                        CMSite site = new CMSite(s);
                        site.Label = atomName;
                        site.FracCoordinates = p;

                        sites.Add(site);
                    }
                }
            }

            // Sites replace the crystal's list in one SetSites call, only when at least one was
            // read.
            if (sites.Count > 0)
            {
                Crystal.SetSites(sites);
                return true;
            }

            return false;
        }

        //i can't find any usable/useful descriptions of this record type (almost undocumented) so we skip it!

        bool ReadRecord7()
        {
            return true;
        }

        /// <summary>
        /// Maps each rotation digit 0, 1 or 2 to -1, 0 or 1, with any other digit treated as 1.
        /// Each translation index picks a fraction from Trns. For example, a row "200" with index 6
        /// gives R row (1, 0, 0) and translation 0.5.
        /// </summary>
        CMSymmetryOperator SymmetryOperatorWithCSDOpsRec(CSDOpsRec csdOps)
        {
            double[] Trns = new[] { 0.0, 0.125, 0.166667, 0.25, 0.333333, 0.375, 0.5, 0.625, 0.666667, 0.75, 0.833333, 0.875 };

            CMIntMatrix R = new CMIntMatrix();
            CMVector T = new CMVector();
            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 3; j++)
                {
                    switch (csdOps.rot[i * 3 + j])
                    {
                        case 0:
                            R[i, j] = -1;
                            break;
                        case 1:
                            R[i, j] = 0;
                            break;
                        case 2:
                        default:
                            R[i, j] = 1;
                            break;
                    }// end switch (record.rot[i, j])

                }// end for (int j = 0; j < 3; j ++)

                // Indexes 12 to 19 can come from ReadRecord4 but lie past the table, so they give
                // a zero translation.
                if (csdOps.trans[i] < 12)
                    T[i] = Trns[csdOps.trans[i]];
                else
                    T[i] = 0.0;

            }// end for (int i = 0; i < 3; i ++)

            CMSymmetryOperator op = new CMSymmetryOperator();
            op.Rotation = R;
            op.Transformation = T;
            return op;

        }

        int SubStringToNum(string cs, int startIndex, int len)
        {
            // Substring throws when the field runs past the end of the string; Import's catch
            // turns that into a failed import.
            string subStr = cs.Substring(startIndex, len);
            int num = 0;
            // A failed parse leaves num at 0, so blank or non-numeric fields read as 0. Leading
            // and trailing spaces are accepted, so " 12" gives 12.
            int.TryParse(subStr, out num);
            return num;
        }

        /// <summary>
        /// Maps 1 to 12 to English month names; any other value, including 0 from a blank date
        /// field, gives "???".
        /// </summary>
        string MonthName(int i)
        {
            string monthName;
            switch (i)
            {
                case 1:
                    monthName = "January";
                    break;
                case 2:
                    monthName = "February";
                    break;
                case 3:
                    monthName = "March";
                    break;
                case 4:
                    monthName = "April";
                    break;
                case 5:
                    monthName = "May";
                    break;
                case 6:
                    monthName = "June";
                    break;
                case 7:
                    monthName = "July";
                    break;
                case 8:
                    monthName = "August";
                    break;
                case 9:
                    monthName = "September";
                    break;
                case 10:
                    monthName = "October";
                    break;
                case 11:
                    monthName = "November";
                    break;
                case 12:
                    monthName = "December";
                    break;
                default:
                    monthName = "???";
                    break;
            }
            return monthName;
        }
    }
}
