/*
 * Parses a line-based text description of a crystal or a molecule and adds the result to
 * Structures. The text is a sequence of four-letter control cards, each optionally followed by
 * data lines. Import wraps the stream in DataFile, and LoadData dispatches each card to a Read
 * method that parses the card line or consumes data lines up to the next card. Import then builds
 * either the molecule or the crystal (sites, symmetry, space group, lattice, orientation, atom
 * vectors). The Read methods share state through fields: most of them dereference Structure, so a
 * CELL or MOLE card must come first, and the ATOM block fills Sites, which later OCCU, ERRS and
 * ellipsoid blocks search by label. LoadMetadata is a separate, lighter pass over FilePath that
 * collects only the title, space group, density, volume and notes.
 */
namespace AlreDor.Files {
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Text;
    using AlreDor.Model;
    using AlreDor.Utils;
    using CMUtils;

    public partial class CMTextFileImporter : FileImporter {
        /// <summary>
        /// Card code of the line being dispatched, with trailing spaces removed, so "END " becomes
        /// "END". ReadReflectance reads it to decide which of the four reflectivity settings to
        /// fill.
        /// </summary>
        private string CurrentControlCard;
        /// <summary>
        /// Reader shared by every Read method. Block readers move it past their data lines and,
        /// through GetActualPosition and SetPosition, leave the line of the next control card for
        /// the caller's loop.
        /// </summary>
        private StreamReader DataFile;

        /// <summary>
        /// Set by a successful CELL card. Import builds a crystal only when this and
        /// HasAsymmetricUnit are both true, and Uij ellipsoid blocks fail without it because they
        /// need the reciprocal cell lengths.
        /// </summary>
        private bool HasLatticeParameters;
        /// <summary>
        /// Set when an ATOM or END block yields at least one accepted atom line.
        /// </summary>
        private bool HasAsymmetricUnit;

        /// <summary>
        /// Counts anisotropic ellipsoids for which no tensor could be created.
        /// InvalidEllipsoidString collects the labels of the first nine such sites and then "...",
        /// and Import turns a non-empty string into an Error and ErrorDetail message.
        /// </summary>
        private int    NumEllipsoidWarnings;
        private string InvalidEllipsoidString;

        /// <summary>
        /// Only LoadMetadata assigns these, from DENS and VOLU cards. LoadData has no case for
        /// those cards and passes them to SkipBlock.
        /// </summary>
        public override double Volume  { get; protected set; }
        public override double Density { get; protected set; }

        /// <summary>
        /// LoadMetadata stores the SPGR text with origin markers removed, while ReadSpacegroup
        /// stores the text after column five with only outer whitespace cut. Import copies a
        /// non-null value into the crystal's SpaceGroupSymbol.
        /// </summary>
        public override string SpaceGroupString { get; protected set; }
        public override string Notes            { get; protected set; }

        // Crystal specification
        private CMStructure Structure;
        /// <summary>
        /// The same object as Structure once a CELL card has been read. It gives typed access to
        /// crystal-only properties and stays null for a file that only has a MOLE card.
        /// </summary>
        private CMCrystal Crystal;
        /// <summary>
        /// Atoms or sites in file order from every ATOM or END block. ReadAtomLine adds CMAtom
        /// entries while IsMolecule is set and CMSite entries otherwise, and Import casts the list
        /// accordingly.
        /// </summary>
        private List<CMAtomDescriptor> Sites;
        /// <summary>
        /// Radius and colour entries from TYPE blocks. They are only applied to Sites at the end of
        /// LoadData, so a TYPE block may come before or after the atoms.
        /// </summary>
        private List<CMTextSphereType> SphereTypes;
        /// <summary>
        /// Maps each AVEC vector object to the site label written on its line. ApplyAtomVectors
        /// uses the label to find the host atom after the lattice is generated.
        /// </summary>
        private Dictionary<CMAtomVector, string> AtomVectorToSiteLabel;
        /// <summary>
        /// Label lookup built from Sites the first time SiteWithLabel is called and then reused as
        /// it stands.
        /// </summary>
        private Dictionary<string, CMSite> LabelsToSitesTable;
        /// <summary>
        /// Null until an AVEC block has been read. Import calls ApplyAtomVectors only when it is
        /// set.
        /// </summary>
        private List<CMAtomVector> AtomVectors;
        /// <summary>
        /// Text gathered by ReadNote. LoadData converts it to RTF into Structure.Notes once all
        /// cards have been read.
        /// </summary>
        private string NoteString;

        /// <summary>
        /// RMAT matrix. Import applies it only to molecule atoms, and only when a non-empty matrix
        /// was read.
        /// </summary>
        private bool UseRotationMatrix;
        private CMMatrix RotationMatrix;

        /// <summary>
        /// OMAT matrix. Import uses it only for crystals. For a crystal, ReadOrientationMatrix
        /// keeps it only when it matches the cell lengths and angles.
        /// </summary>
        private bool UseOrientationMatrix;
        private CMMatrix OrientationMatrix;

        /// <summary>
        /// SCAL value, accepted only strictly between 1 and 200. It is copied into PlotSpecs.Scale
        /// after the structure is built, whichever branch Import takes.
        /// </summary>
        private bool UseScale;
        private double Scale;

        /// <summary>
        /// BNCL colour. At the end of LoadData it is copied into both colours of every bond
        /// specification, including specifications from BOND cards that come after the BNCL card.
        /// </summary>
        private CMColor BondColor;
        /// <summary>
        /// Set by whichever of MOLE or CELL came last. It selects the branch in Import and the kind
        /// of object ReadAtomLine creates, and it makes crystal-only cards skip or fail.
        /// </summary>
        private bool IsMolecule;

        /// <summary>
        /// Selects the line layout in ReadThermalEllipsoidsOfType. Uiso lines give a label and one
        /// value. Uij and Bij lines give six tensor components, and only Uij is scaled by the
        /// reciprocal cell lengths.
        /// </summary>
        private const int EllipsoidTypeUiso = 1;
        private const int EllipsoidTypeUij  = 2;
        private const int EllipsoidTypeBij  = 3;

        /// <summary>
        /// Starts with no structure, empty Sites and SphereTypes, identity matrices and both matrix
        /// flags off, so a file without RMAT or OMAT leaves the orientation untouched.
        /// </summary>
        public CMTextFileImporter() : base(null, false) {
            HasLatticeParameters = false;
            HasAsymmetricUnit = false;

            NumEllipsoidWarnings   = 0;
            InvalidEllipsoidString = null;

            SpaceGroupString = null;
            Structure = null;
            Sites = new List<CMAtomDescriptor>();
            SphereTypes = new List<CMTextSphereType>();
            AtomVectorToSiteLabel = null;
            LabelsToSitesTable = null;
            AtomVectors = null;
            BondColor = null;
            NoteString = null;

            UseRotationMatrix = false;
            RotationMatrix = CMMatrixMath.Identity();

            UseOrientationMatrix = false;
            OrientationMatrix = CMMatrixMath.Identity();

            IsMolecule = false;
        }

        // ********************************************************************
        // FileImporter Overrides
        // ********************************************************************

        public override bool Import(Stream stream, string name) {

            // When importing from a stream, this will set FilePath to the
            // original file path, if stream is was from a file.
            if (stream is FileStream) {
                // Keeping the path lets ReadTypes name the file in its warning and lets
                // LoadMetadata reopen the file later.
                FilePath = (stream as FileStream).Name;
            }

            // Any exception not caught inside a Read method, including a block reader
            // dereferencing a null Structure, ends here. It is logged, and Import returns false.
            try {
                // The caller's stream is disposed when Import returns, whether it succeeds or
                // fails.
                using (stream) {
                    using (DataFile = new StreamReader(stream)) {
                        // LoadData fails on an empty file, a rejected card, a failing block
                        // reader, or a file with neither CELL nor MOLE.
                        if (LoadData()) {
                            // The name argument becomes the structure name. TITL cards are ignored
                            // in LoadData, so the file cannot override it.
                            if (Structure != null) Structure.Name = name;

                            // Build main crystal description
                            if (IsMolecule) {
                                // ReadAtomLine created CMAtom entries with orthogonal coordinates
                                // equal to the file values, and Generate then builds the molecule
                                // from them.
                                Structure.SetAtoms(Sites.Cast<CMAtom>().ToList());
                                Structure.Generate();

                                // Correcting orientation to align with the structure
                                if (UseRotationMatrix) {
                                    // The RMAT matrix is applied to every atom Generate produced,
                                    // multiplying each orthogonal position by the matrix.
                                    foreach (var atom in Structure.Atoms) {
                                        var loc = atom.OrthoCoordinates;
                                        atom.OrthoCoordinates = CMMatrixMath.MultiplyVector(RotationMatrix, loc);
                                    }
                                }

                                // The preview image is made only after the structure has been
                                // added and, for molecules, rotated, so it shows the final
                                // orientation.
                                Structures.Add(Structure);
                                Structure.PreviewImage = new CMImage(PreviewImage());
                            } else {
                                // Both a successful CELL card and at least one atom line are
                                // required. Otherwise Import still returns true but adds no
                                // structure to Structures.
                                if (HasLatticeParameters && HasAsymmetricUnit) {
                                    // LoadData stored the crystal from the CELL card in both
                                    // Structure and Crystal, so this cast finds a CMCrystal.
                                    CMCrystal crystalStructure = Structure as CMCrystal;

                                    // Preserve the spacegroup string just as the user typed it when the file
                                    // is imported (otherwise trailing spaces, in particular, are lost). This
                                    // ensures a direct comparison with the crystal description in the CMTX file.
                                    //
                                    if (SpaceGroupString != null) {
                                        crystalStructure.SpaceGroupSymbol = SpaceGroupString;
                                    }

                                    // Build the asymmetric unit
                                    crystalStructure.SetSites(Sites.Cast<CMSite>().ToList());

                                    // Append symmetry operators for any lattice centring
                                    crystalStructure.AppendLatticeCentringGeps();

                                    // If we're not told explicitly that the sites constitute the asymmetric unit in coordinates
                                    // consistent with the space group's stated origin choice, then merge duplicates here. The
                                    // user can detect duplicates now using the Work With Asymmetric Unit window.
                                    //
                                    crystalStructure.MergeDuplicateSites(UserPreferences.AutoDetectHexagonalFractions);
                                    // Sorting runs after merging, so only the sites that survive
                                    // merging are ordered by label before the space group is
                                    // detected.
                                    crystalStructure.SortSitesByLabel();

                                    // Calculate the space group
                                    crystalStructure.DetectSpaceGroup();

                                    // Build the crystal
                                    crystalStructure.GenerateLatticeForCellChanged(true);

                                    // If the OMAT card came before CELL, Crystal was still null
                                    // when it was read, VerifyOrientationMatrix refused it, and
                                    // this flag stayed false.
                                    if (UseOrientationMatrix) {
                                        crystalStructure.ApplyOrientationMatrix(OrientationMatrix, true, false);
                                    }

                                    // Atom vectors are attached last because they need the
                                    // generated atoms and the final OriMat of the structure.
                                    if (AtomVectors != null) ApplyAtomVectors();

                                    // The crystal is added before the ellipsoid warning is set.
                                    // Invalid tensors are reported to the user but do not fail the
                                    // import.
                                    Structures.Add(crystalStructure);

                                    // InvalidEllipsoidString is non-empty only when at least one
                                    // anisotropic tensor could not be created.
                                    if (!string.IsNullOrEmpty(InvalidEllipsoidString)) {
                                        Error = "Invalid data detected!";
                                        ErrorDetail = string.Format("Invalid thermal ellipsoid data were detected for {0} sites and have been discarded. A diffraction pattern will be plotted, but may not match the expected result. Please check your data for:\\n\\n{1}", NumEllipsoidWarnings, InvalidEllipsoidString);
                                    }

                                    Structure.PreviewImage = new CMImage(PreviewImage());
                                }
                            }

                            // This runs for both branches and uses Structure, which LoadData
                            // guaranteed is non-null.
                            if (UseScale) {
                                Structure.PlotSpecs.Scale = Scale;
                            }

                            return true;
                        }
                    }
                }
            }
            catch (Exception e) {
                // Only a warning is logged. Error is not set here, so the caller learns of the
                // failure from the false return.
                Logger.Instance.Warn(string.Format("Error importing CMTX file: {0}", e.ToString()));
            }

            return false;
        }


        public override MemoryStream IconImage() => GetIcon("cmtx");

        // ********************************************************************
        // Metadata for file previews etc
        // ********************************************************************

        public override bool LoadMetadata() {
            // Scans the file at FilePath for FORM, SPGR, DENS, VOLU and NOTE cards only, skips
            // every other block, and stops once five of these cards have been seen. A repeated
            // card counts again, so two SPGR cards count twice.
            string title = null;
            string notes = null;
            string spacegroup = null;
            double density = 0;
            double volume = 0;

            int NumMetadataFieldsFound = 0;

            // Opens FilePath directly instead of taking a stream. Nothing here catches, so an
            // exception from opening or reading reaches the caller.
            using (var stream = new FileStream(FilePath, FileMode.Open, FileAccess.Read)) {
                using (DataFile = new StreamReader(stream)) {
                    // An empty file gives false, and none of the metadata properties are touched.
                    if (DataFile.BaseStream.Length == 0) return false;

                    // ZalsaTor's text importer cannot read files containing UTF-16, etc,
                    // variants introduced at the start of the file by Windows. Reject
                    // these here, as the user cannot be expected to discover this for themselves,
                    // and we must fix the file to be UTF-8 before attempting to read it properly.
                    if (!(DataFile.CurrentEncoding == Encoding.UTF8)) {
                        return false;
                    }

                    string cs = string.Empty;
                    while (!DataFile.EndOfStream) {
                        cs = DataFile.ReadLine();
                        // Lines shorter than three characters are passed over untrimmed, so a line
                        // holding three or more spaces still goes on to the card check.
                        if (cs.Length < 3) {
                        } // Don't trim! Trailing spaces are very important
                        else {
                            string cd = StringUtils.ToUTF8(cs, true);
                            if (IsCommentCard(cd)) {
                                continue;
                            }

                            // The card code is the first four characters, or the whole line when
                            // it has exactly three. TrimEnd then removes a trailing space, for
                            // example "END " becomes "END", and "SPGR P 21/c" gives "SPGR".
                            string scCard = string.Empty;
                            if (cd.Length >= 4) scCard = cd.Substring(0, 4);
                            else if (cd.Length == 3) scCard = cd.Substring(0, 3);

                            CurrentControlCard = scCard.TrimEnd();
                            if (CurrentControlCard == "FORM") {
                                // The title starts after the first five characters, which are the
                                // card and its separator, plus any further leading whitespace. It
                                // is taken from the raw line, so trailing spaces are kept.
                                int index = Math.Min(5, cd.Length);
                                while (index < cd.Length) {
                                    if (cd[index] > ' ') {
                                        break;
                                    }

                                    index++;
                                }

                                // For example, "FORM   Quartz" starts the scan at index 5, passes
                                // the spaces at 5 and 6, stops at index 7, and gives the title
                                // "Quartz".
                                title = cs.Substring(Math.Min(index, cs.Length));
                                NumMetadataFieldsFound++;
                            } else if (CurrentControlCard == "SPGR") {
                                // Everything after the four letters is taken, origin markers are
                                // removed, and the result is trimmed. For example, "SPGR P 4/n
                                // [origin 2]" gives " P 4/n " and then "P 4/n".
                                string sgStr = cs.Substring(4);
                                sgStr = sgStr.Replace("[origin 1]", "");
                                sgStr = sgStr.Replace("[origin 2]", "");
                                spacegroup = sgStr.Trim();
                                SpaceGroupString = spacegroup;
                                NumMetadataFieldsFound++;
                            } else if (CurrentControlCard == "DENS") {
                                string dnStr = cs.Substring(4);
                                // A value that does not parse leaves 0, because TryParse sets its
                                // out value to 0 on failure, and the card still counts toward the
                                // five.
                                double.TryParse(dnStr, NumberStyles.Float, CultureInfo.InvariantCulture, out density);
                                Density = density;
                                NumMetadataFieldsFound++;
                            } else if (CurrentControlCard == "VOLU") {
                                string vuStr = cs.Substring(4);
                                double.TryParse(vuStr, NumberStyles.Float, CultureInfo.InvariantCulture, out volume);
                                Volume = volume;
                                NumMetadataFieldsFound++;
                            } else if (CurrentControlCard == "NOTE") {
                                // ReadNoteString consumes the note lines that follow, so the loop
                                // resumes at the card after the note.
                                notes = ReadNoteString();
                                Notes = notes;
                                NumMetadataFieldsFound++;
                            } else {
                                // Any other card and its data lines are consumed. SkipBlock stops
                                // at the next control card, so this loop reads that card on its
                                // next pass.
                                SkipBlock();
                            }


                            if (NumMetadataFieldsFound == 5) {
                                break;
                            }
                        }
                    }

                    // Returns true even when none of the five cards were found. Each metadata
                    // property is assigned only when its own card is seen.
                    return true;
                }
            }
        }

        /// <summary>
        /// Joins note lines with single spaces and turns an empty line into two line breaks.
        /// Comment lines are skipped, and the note ends at any control card other than a line that
        /// is exactly "NOTE". For example, "first", "second", "", "third" gives "first second", two
        /// line breaks, then "third".
        /// </summary>
        private string ReadNoteString() {
            string str = string.Empty;
            string prevLine = null;

            while (!DataFile.EndOfStream) {
                // Position before the read, so the card that ends the note can be read again by
                // the caller.
                long lastPos = GetActualPosition(DataFile);
                string line = StringUtils.ToUTF8(DataFile.ReadLine(), true);

                if (line.Length == 0) {
                    str += Environment.NewLine;
                    str += Environment.NewLine;
                } else {
                    string cs = StringUtils.ToUTF8(line, false);
                    if (IsCommentCard(cs)) {
                        continue;
                    }

                    if (IsControlCard(cs)) {
                        if (cs.Length != 4 || cs.Substring(0, 4) != "NOTE") {
                            SetPosition(lastPos, DataFile);
                            break;
                        }

                        line = line.Trim();
                        line = line.Substring(0, 4).Trim();
                    }

                    // After an empty line prevLine is empty, so the next paragraph does not start
                    // with a space.
                    if (!string.IsNullOrEmpty(prevLine)) {
                        str += " ";
                    }

                    str += line;
                }

                prevLine = line;
            }

            return str;
        }

        // ********************************************************************
        // Control Card Methods
        // ********************************************************************

        // Load & store cards, setting up any objects needed
        private bool LoadData() {
            // ZalsaTor's text importer cannot read files containing UTF-16, etc,
            // variants introduced at the start of the file by Windows. Reject
            // these here, as the user cannot be expected to discover this for themselves,
            // and we must fix the file to be UTF-8 before attempting to read it properly.
            if (DataFile.BaseStream.Length == 0) return false;
            if (!(DataFile.CurrentEncoding == Encoding.UTF8)) {
                Error = "Unable to read file!";
                ErrorDetail = string.Format("This file does not appear to contain any readable data. (ZalsaTor expects plain-text ASCII.)");

                return false;
            }

            // We don't enforce Text as the expected file format here - it could be stored as a .MSTM file

            // Go to the start of the file
            SetPosition(0, DataFile);

            // Reads every card to the end of the stream. A failing block reader stops the loop
            // through the ok check below, while unknown cards are skipped.
            string cs = string.Empty;
            while (!DataFile.EndOfStream) {
                cs = DataFile.ReadLine();
                if (cs.Length < 3) {
                } // Don't trim! Trailing spaces are very important
                else {
                    string cd = StringUtils.ToUTF8(cs, true);
                    if (IsCommentCard(cd)) {
                        continue;
                    }

                    // Cards with no parsing, such as TITL, MOLE and the default case, keep ok
                    // true.
                    bool ok = true;

                    string scCard = string.Empty;
                    if (cd.Length >= 4) scCard = cd.Substring(0, 4);
                    else if (cd.Length == 3) scCard = cd.Substring(0, 3);

                    // Records the card code and dispatches in one step. Readers handed cd parse
                    // only the card line. AVEC, ERRS, NOTE, TYPE, ATOM/END, OCCU, UISO, UANI and
                    // BANI read further data lines from DataFile up to the next control card.
                    switch (CurrentControlCard = scCard.TrimEnd()) {
                        case "FVAT":
                        case "L.S.":
                        case "LATT":
                        case "OMIT":
                        case "SFAC":
                        case "UNIT":
                        case "WGHT":
                        case "ZERR":
                            // These are all command codes from the SHELX format, so this looks
                            // like a SHELX .res/.ins file. We can't import these 'as-is' so
                            // reject the file explicitly here.
                            Error = "Invalid control cards encountered!";
                            ErrorDetail = "Is this a 'SHELX' input file?";

                            ok = false;
                            break;

                        case "AREN":
                        case "BREN":
                        case "PREN":
                        case "SREN":
                            // ReadReflectance picks the target from CurrentControlCard, which the
                            // switch has just set.
                            ok = ReadReflectance(cd);
                            break;

                        case "AVEC":
                            ok = ReadVectors();
                            break;

                        case "BMAX":
                        case "BOND":
                        case "BRNG":
                            // The three codes are not told apart. ReadBondSpecification chooses
                            // between minimum-and-maximum and maximum-only by counting fields.
                            ok = ReadBondSpecification(cd);
                            break;

                        case "BNCL":
                            ok = ReadBondColor(cd);
                            break;

                        case "DCUE":
                            ok = ReadDepthCueing(cd);
                            break;

                        case "ERRC":
                            ok = ReadCellParameterErrors(cd);
                            break;

                        case "ERRS":
                            ok = ReadSiteErrors();
                            break;

                        case "LTDN":
                            ok = ReadLightDirection(cd);
                            break;

                        case "NOTE":
                            ok = ReadNote();
                            break;

                        case "OMAT":
                            ok = ReadOrientationMatrix(cd);
                            break;

                        case "PLTC":
                            ok = ReadPlotCentre(cd);
                            break;

                        case "PRSP":
                            ok = ReadPerspective(cd);
                            break;

                        case "RMAT":
                            ok = ReadRotationMatrix(cd);
                            break;

                        case "SCAL":
                            ok = ReadScale(cd);
                            break;

                        case "SHCL":
                            ok = ReadShowCell(cd);
                            break;

                        case "VIEW":
                            ok = ReadViewDirection(cd);
                            break;

                        case "XYZR":
                            ok = ReadRange(cd);
                            break;

                        case "TITL":
                            break; // Ignore the structure title string - we let this be set on import

                        // Generic molecule (12/10/21)
                        case "MOLE":
                            // A MOLE card reads nothing from its own line. The atoms come from the
                            // following ATOM or END block, and Crystal keeps whatever an earlier
                            // CELL card gave it.
                            IsMolecule = true;
                            Structure = NewMolecule();
                            break;

                        // Standard crystal structure
                        case "CELL":
                            // A later CELL card replaces Structure and Crystal. Sites, SphereTypes
                            // and other fields gathered so far are kept and apply to the new
                            // crystal.
                            IsMolecule = false;
                            Structure = Crystal = NewCrystal();
                            ok = ReadCell(cd);
                            break;

                        case "LATC":
                            ok = ReadLatticeType(cd);
                            break;

                        case "SPGR":
                            // Only stores the text. Import hands it to the crystal after the whole
                            // file has been read.
                            ok = ReadSpacegroup(cd);
                            break;

                        case "SYMM":
                            ok = ReadGeneralEquivalentPosition(cd);
                            break;

                        case "BKCL":
                            ok = ReadBackgroundColor(cd);
                            break;

                        case "BRAD":
                            ok = ReadBondRadii(cd);
                            break;

                        case "MODL":
                            ok = ReadModelType(cd);
                            break;

                        // When we reach the 'ATOM' block then atom types will be known and
                        // we can sort these into alphabetical order
                        case "TYPE":
                            ok = ReadTypes();
                            break;

                        case "ATOM":
                        case "END":  // For molecules, the structure is defined in a TYPE block, so END marks the end of the ATOM block
                            ok = ReadAtoms();
                            break;

                        case "OCCU":
                            ok = ReadSiteOccupancies();
                            break;

                        case "OSHF":
                            ok = ReadOriginShift(cd);
                            break;

                        case "UISO":
                            ok = ReadThermalEllipsoidsOfType(EllipsoidTypeUiso);
                            break;

                        case "UANI":
                            ok = ReadThermalEllipsoidsOfType(EllipsoidTypeUij);
                            break;

                        case "BANI":
                            ok = ReadThermalEllipsoidsOfType(EllipsoidTypeBij);
                            break;

                        default:
                            // Unknown cards and their data lines are skipped without error.
                            SkipBlock();
                            break;
                    }

                    // A single failing card aborts the load, and Import then adds nothing.
                    if (!ok) return false;
                }
            }

            // Without a CELL or MOLE card there is no structure to return, so the load fails even
            // if other cards parsed.
            if (Structure == null) return false;
            if (!string.IsNullOrEmpty(NoteString)) {
                Structure.Notes = StringUtils.PlainTextToRtf(NoteString);
            }

            // Overide types defined here with anything in ATOM section
            if (SphereTypes.Count > 0) {
                foreach (var site in Sites) {
                    var sym = site.PrincipalElementSymbol();
                    CMTextSphereType sphereType = null;

                    foreach (var sphere in SphereTypes) {
                        if (site.Label.Equals(sphere.Symbol)) { 
                            sphereType = sphere;
                            break;
                        }
                    }

                    if (sphereType == null) {
                        foreach (var sphere in SphereTypes) {
                            if (sym.Equals(sphere.Symbol)) {
                                sphereType = sphere;
                                break;
                            }
                        }
                    }

                    if (sphereType != null) {
                        site.Radius = sphereType.Radius;
                        site.Color = sphereType.Color.Clone();
                    }
                }
            }

            // Runs after all cards, so the colour reaches bond specifications read after the BNCL
            // card as well as before it.
            if (BondColor != null && Structure.BondSpecs != null) {
                foreach (CMBondSpecification spec in Structure.BondSpecs) {
                    spec.Color1 = BondColor.Clone();
                    spec.Color2 = BondColor.Clone();
                }
            }

            return true;
        }

        // XYZR PRGCMTX_MIN_COORD PRGCMTX_MAX_COORD
        private bool ReadRange(string line) {
            if (IsMolecule) return false; // No range for molecules, to ignore

            CMVector startVec = new CMVector();
            CMVector endVec = new CMVector();

            // Values come in min/max pairs per axis. For example, "XYZR 0 1 0 2 -1 1" gives
            // RangeMin (0, 0, -1) and RangeMax (1, 2, 1). Fields beyond the seventh are ignored.
            string[] aLines = line.Split(LineSeparators, StringSplitOptions.RemoveEmptyEntries);
            if (aLines.Length < 7) {
                return false;
            }

            string scCommand = aLines[0];

            try {
                startVec.X = Convert.ToDouble(aLines[1], CultureInfo.InvariantCulture);
                startVec.Y = Convert.ToDouble(aLines[3], CultureInfo.InvariantCulture);
                startVec.Z = Convert.ToDouble(aLines[5], CultureInfo.InvariantCulture);
                endVec.X = Convert.ToDouble(aLines[2], CultureInfo.InvariantCulture);
                endVec.Y = Convert.ToDouble(aLines[4], CultureInfo.InvariantCulture);
                endVec.Z = Convert.ToDouble(aLines[6], CultureInfo.InvariantCulture);
            }
            catch {
                return false;
            }

            // Only a crystal stores the range.
            if (Structure != null && !IsMolecule) {
                Crystal.RangeMax = endVec;
                Crystal.RangeMin = startVec;
            }

            return true;
        }

        // VIEW VIEW_DIRECTION_X VIEW_DIRECTION_Y VIEW_DIRECTION_Z
        private bool ReadViewDirection(string line) {
            CMVector direction = new CMVector();

            // Needs the card plus three numbers, and extra fields are ignored. Structure must
            // already exist; otherwise the assignment below throws and Import's handler ends the
            // import.
            string[] aLines = line.Split(LineSeparators, StringSplitOptions.RemoveEmptyEntries);
            if (aLines.Length < 4) {
                return false;
            }

            string scCommand = aLines[0];

            try {
                direction.U = Convert.ToDouble(aLines[1], CultureInfo.InvariantCulture);
                direction.V = Convert.ToDouble(aLines[2], CultureInfo.InvariantCulture);
                direction.W = Convert.ToDouble(aLines[3], CultureInfo.InvariantCulture);
            }
            catch {
                return false;
            }

            Structure.ViewDn = direction;
            return true;
        }

        // PLTC PLOT_CENTRE_X PLOT_CENTRE_Y PLOT_CENTRE_Z
        private bool ReadPlotCentre(string line) {
            CMVector location = new CMVector();

            // Same layout and preconditions as VIEW: three numbers after the card, with Structure
            // already created.
            string[] aLines = line.Split(LineSeparators, StringSplitOptions.RemoveEmptyEntries);
            if (aLines.Length < 4) {
                return false;
            }

            string scCommand = aLines[0];

            try {
                location.U = Convert.ToDouble(aLines[1], CultureInfo.InvariantCulture);
                location.V = Convert.ToDouble(aLines[2], CultureInfo.InvariantCulture);
                location.W = Convert.ToDouble(aLines[3], CultureInfo.InvariantCulture);
            }
            catch {
                return false;
            }

            Structure.PlotCentre = location;
            return true;
        }

        // SHCL SHOW_CELL
        private bool ReadShowCell(string line) {
            // None of this in a molecule file
            if (IsMolecule) {
                return true;
            }

            int num;
            string[] aLines = line.Split(LineSeparators, StringSplitOptions.RemoveEmptyEntries);
                
            if (aLines.Length < 2) {
                return false;
            }

            string scCommand = aLines[0];

            try {
                // Convert.ToInt32 rejects text such as "1.0", which fails the card.
                num = Convert.ToInt32(aLines[1], CultureInfo.InvariantCulture);
            }
            catch {
                return false;
            }

            if (Structure != null && !IsMolecule) {
                // Only exactly 1 shows the cell frame. Any other integer, including 2, hides it.
                if (num == 1) Crystal.CellFrame.Show = true;
                else Crystal.CellFrame.Show = false;
            }

            return true;
        }

        // SCAL SCALE_FACTOR
        private bool ReadScale(string line) {
            double scale;
            string[] aLines = line.Split(LineSeparators, StringSplitOptions.RemoveEmptyEntries);

            if (aLines.Length < 2) {
                return false;
            }

            string scCommand = aLines[0];

            try {
                scale = Convert.ToDouble(aLines[1], CultureInfo.InvariantCulture);
            }
            catch {
                return false;
            }

            // Values outside the open interval (1, 200) are dropped without an error. For example,
            // "SCAL 1" and "SCAL 250" leave UseScale false, while "SCAL 40" sets Scale to 40.
            if (scale < 200 && scale > 1) {
                Scale = scale;
                UseScale = true;
            }

            return true;
        }

        // PRSP PERSPECTIVE
        private bool ReadPerspective(string line) {
            double perspective;
            string[] aLines = line.Split(LineSeparators, StringSplitOptions.RemoveEmptyEntries);

            if (aLines.Length < 2) {
                return false;
            }

            string scCommand = aLines[0];

            try {
                perspective = Convert.ToDouble(aLines[1], CultureInfo.InvariantCulture);
            }
            catch {
                return false;
            }

            // Any parsed value switches perspective on. The value is stored as the view distance
            // without a range check.
            Structure.PlotSpecs.ViewDistance = perspective;
            Structure.PlotSpecs.UsePerspective = true;
            return true;
        }

        // RMAT 
        // RMAT_XX
        // RMAT_XY
        // RMAT_XZ
        // RMAT_YX
        // RMAT_YY
        // RMAT_YZ
        // RMAT_ZX
        // RMAT_ZY
        // RMAT_ZZ

        private bool ReadRotationMatrix(string line) {
            CMMatrix matrix = new CMMatrix();

            // The nine values fill the matrix row by row. For example, "RMAT 1 0 0 0 1 0 0 0 1"
            // gives the identity.
            string[] aLines = line.Split(LineSeparators, StringSplitOptions.RemoveEmptyEntries);
            if (aLines.Length < 10) {
                return false;
            }

            string scCommand = aLines[0];

            try {
                matrix[0, 0] = Convert.ToDouble(aLines[1], CultureInfo.InvariantCulture);
                matrix[0, 1] = Convert.ToDouble(aLines[2], CultureInfo.InvariantCulture);
                matrix[0, 2] = Convert.ToDouble(aLines[3], CultureInfo.InvariantCulture);
                matrix[1, 0] = Convert.ToDouble(aLines[4], CultureInfo.InvariantCulture);
                matrix[1, 1] = Convert.ToDouble(aLines[5], CultureInfo.InvariantCulture);
                matrix[1, 2] = Convert.ToDouble(aLines[6], CultureInfo.InvariantCulture);
                matrix[2, 0] = Convert.ToDouble(aLines[7], CultureInfo.InvariantCulture);
                matrix[2, 1] = Convert.ToDouble(aLines[8], CultureInfo.InvariantCulture);
                matrix[2, 2] = Convert.ToDouble(aLines[9], CultureInfo.InvariantCulture);
            }
            catch {
                return false;
            }

            // A matrix rejected by CMMatrixMath.IsEmpty fails the card and so aborts the load.
            if (CMMatrixMath.IsEmpty(matrix)) {
                return false;
            }

            RotationMatrix = matrix;
            UseRotationMatrix = true;

            return true;
        }

        /// <summary>
        /// Uses the same row-by-row nine-value layout as RMAT. For a crystal, a matrix that
        /// VerifyOrientationMatrix rejects still lets the card succeed, but OrientationMatrix and
        /// UseOrientationMatrix stay unchanged.
        /// </summary>
        private bool ReadOrientationMatrix(string line) {
            CMMatrix matrix = new CMMatrix();

            string[] aLines = line.Split(LineSeparators, StringSplitOptions.RemoveEmptyEntries);
            if (aLines.Length < 10) {
                return false;
            }

            string scCommand = aLines[0];

            try {
                matrix[0, 0] = Convert.ToDouble(aLines[1], CultureInfo.InvariantCulture);
                matrix[0, 1] = Convert.ToDouble(aLines[2], CultureInfo.InvariantCulture);
                matrix[0, 2] = Convert.ToDouble(aLines[3], CultureInfo.InvariantCulture);
                matrix[1, 0] = Convert.ToDouble(aLines[4], CultureInfo.InvariantCulture);
                matrix[1, 1] = Convert.ToDouble(aLines[5], CultureInfo.InvariantCulture);
                matrix[1, 2] = Convert.ToDouble(aLines[6], CultureInfo.InvariantCulture);
                matrix[2, 0] = Convert.ToDouble(aLines[7], CultureInfo.InvariantCulture);
                matrix[2, 1] = Convert.ToDouble(aLines[8], CultureInfo.InvariantCulture);
                matrix[2, 2] = Convert.ToDouble(aLines[9], CultureInfo.InvariantCulture);
            }
            catch {
                return false;
            }

            if (CMMatrixMath.IsEmpty(matrix)) {
                return false;
            }

            if (!IsMolecule && !VerifyOrientationMatrix(matrix)) {
                // The orientation matrix provided would be incompatible with the 
                // the lattice cell! Just drop this matrix.
            } else {
                OrientationMatrix = matrix;
                UseOrientationMatrix = true;
            }

            return true;
        }

        /// <summary>
        /// Six sigma values for a, b, c, alpha, beta and gamma follow the card. For molecules, or
        /// before any CELL card, only the field count is checked and nothing is parsed.
        /// </summary>
        private bool ReadCellParameterErrors(string line) {
            string[] aLines = line.Split(LineSeparators, StringSplitOptions.RemoveEmptyEntries);
            if (aLines.Length < 7) {
                return false;
            }

            string scCommand = aLines[0];

            try {

                if (Structure != null && !IsMolecule) {
                    // Skipped for molecules
                    Crystal.SigmaA = Convert.ToDouble(aLines[1], CultureInfo.InvariantCulture);
                    Crystal.SigmaB = Convert.ToDouble(aLines[2], CultureInfo.InvariantCulture);
                    Crystal.SigmaC = Convert.ToDouble(aLines[3], CultureInfo.InvariantCulture);
                    Crystal.SigmaAlpha = Convert.ToDouble(aLines[4], CultureInfo.InvariantCulture);
                    Crystal.SigmaBeta = Convert.ToDouble(aLines[5], CultureInfo.InvariantCulture);
                    Crystal.SigmaGamma = Convert.ToDouble(aLines[6], CultureInfo.InvariantCulture);

                    // HasErrors becomes true if any sigma is positive. All-zero sigmas leave it
                    // unchanged.
                    if (Crystal.SigmaA > 0 || Crystal.SigmaB > 0 || Crystal.SigmaC > 0 || Crystal.SigmaAlpha > 0 || Crystal.SigmaBeta > 0 || Crystal.SigmaGamma > 0)
                        Crystal.HasErrors = true;
                }
            }
            catch {
                return false;
            }

            return true;
        }

        // DCUE DCUE_OPACITY DCUE_BASE DCUE_PLATEAU
        private bool ReadDepthCueing(string line) {
            string scCommand;
            double lowerOpacity;
            double lowerBase;
            double lowerPlateau;
            string[] aLines = line.Split(LineSeparators, StringSplitOptions.RemoveEmptyEntries);

            if (aLines.Length < 4) {
                return false;
            }

            scCommand = aLines[0];

            try {
                lowerOpacity = Convert.ToDouble(aLines[1], CultureInfo.InvariantCulture);
                lowerBase = Convert.ToDouble(aLines[2], CultureInfo.InvariantCulture);
                lowerPlateau = Convert.ToDouble(aLines[3], CultureInfo.InvariantCulture);
            }
            catch {
                return false;
            }

            // The file gives opacity, base and plateau in that order, and they set only the lower
            // depth-cue settings. The upper settings are always reset to 1.0 here.
            Structure.PlotSpecs.DepthOpacityLower = lowerOpacity;
            Structure.PlotSpecs.DepthPlateauLower = lowerPlateau;
            Structure.PlotSpecs.DepthBaseLower = lowerBase;

            Structure.PlotSpecs.DepthOpacityUpper = 1.0;
            Structure.PlotSpecs.DepthBaseUpper = 1.0;
            Structure.PlotSpecs.DepthPlateauUpper = 1.0;

            return true;
        }

        // CELL
        // CELL_A
        // CELL_B
        // CELL_C
        // CELL_ALPHA
        // CELL_BETA
        // CELL_GAMMA
        private bool ReadCell(string line) {
            // LoadData created Crystal just before this call, so the six values go into the new
            // crystal.
            string[] aLines = line.Split(LineSeparators, StringSplitOptions.RemoveEmptyEntries);
            if (aLines.Length < 7) {
                return false;
            }

            string scCommand = aLines[0];

            try {
                Crystal.A = Convert.ToDouble(aLines[1], CultureInfo.InvariantCulture);
                Crystal.B = Convert.ToDouble(aLines[2], CultureInfo.InvariantCulture);
                Crystal.C = Convert.ToDouble(aLines[3], CultureInfo.InvariantCulture);
                Crystal.Alpha = Convert.ToDouble(aLines[4], CultureInfo.InvariantCulture);
                Crystal.Beta = Convert.ToDouble(aLines[5], CultureInfo.InvariantCulture);
                Crystal.Gamma = Convert.ToDouble(aLines[6], CultureInfo.InvariantCulture);
            }
            catch {
                return false;
            }

            // The reciprocal cell is computed at once because Uij ellipsoid blocks later read
            // AStar, BStar and CStar from it.
            Crystal.CalculateReciprocalCell();
            HasLatticeParameters = true;

            return true;
        }

        private bool ReadReflectance(string line) {
            string[] aLines = line.Split(LineSeparators, StringSplitOptions.RemoveEmptyEntries);
            // Four values follow the card: ambient, diffuse, specular and an integer focus. A
            // non-integer focus such as "50.5" makes Convert.ToInt32 throw, which fails the card.
            if (aLines.Length < 5) {
                return false;
            }

            string scCommand = aLines[0];

            CMReflectivity reflectance = new CMReflectivity();

            try {
                reflectance.Ambient = Convert.ToDouble(aLines[1], CultureInfo.InvariantCulture);
                reflectance.Diffuse = Convert.ToDouble(aLines[2], CultureInfo.InvariantCulture);
                reflectance.Specular = Convert.ToDouble(aLines[3], CultureInfo.InvariantCulture);
                reflectance.Focus = Convert.ToInt32(aLines[4], CultureInfo.InvariantCulture);
            }
            catch {
                return false;
            }

            // Out-of-range values are replaced rather than rejected. Fractions outside [0, 1]
            // become 0.5, and a focus outside 1..1000 becomes 100. For example, "AREN 1.2 0.3 0.7
            // 5000" gives 0.5, 0.3, 0.7 and 100.
            if (reflectance.Ambient < 0 || reflectance.Ambient > 1) reflectance.Ambient = 0.5;
            if (reflectance.Diffuse < 0 || reflectance.Diffuse > 1) reflectance.Diffuse = 0.5;
            if (reflectance.Specular < 0 || reflectance.Specular > 1) reflectance.Specular = 0.5;
            if (reflectance.Focus < 1 || reflectance.Focus > 1000) reflectance.Focus = 100;
            // Each card code fills its own reflectivity with a separate clone.
            switch (CurrentControlCard) {
                case "AREN":
                    Structure.AtomReflectivity = reflectance.Clone();
                    break;
                case "BREN":
                    Structure.BondReflectivity = reflectance.Clone();
                    break;
                case "PREN":
                    Structure.PolyReflectivity = reflectance.Clone();
                    break;
                case "SREN":
                    Structure.SurfaceReflectivity = reflectance.Clone();
                    break;
            }
            return true;
        }

        private bool ReadLightDirection(string line) {
            string[] aLines;
            string scCommand;
            CMVector direction = new CMVector();

            aLines = line.Split(LineSeparators, StringSplitOptions.RemoveEmptyEntries);
            if (aLines.Length < 4) {
                return false;
            }

            scCommand = aLines[0];

            try {
                direction.U = Convert.ToDouble(aLines[1], CultureInfo.InvariantCulture);
                direction.V = Convert.ToDouble(aLines[2], CultureInfo.InvariantCulture);
                direction.W = Convert.ToDouble(aLines[3], CultureInfo.InvariantCulture);
            }
            catch {
                return false;
            }

            // A direction rejected by IsEmpty fails the card. Otherwise the direction is stored
            // normalized, so only its orientation matters.
            if (CMVectorMath.IsEmpty(direction)) {
                return false;
            }

            Structure.PlotSpecs.LightDirection1 = CMVectorMath.Normalize(direction);
            return true;
        }

        private bool ReadLatticeType(string line) {
            string scCommand;

            string[] strings = line.Split(LineSeparators, StringSplitOptions.RemoveEmptyEntries);
            scCommand = strings[0];

            if (Structure != null && !Structure.IsMolecule) {
                if (strings.Length > 1) { // Correct CMTX files have this info
                    // Convert.ToChar(string) requires exactly one character. Any other length
                    // throws, and as there is no catch here, Import's handler ends the import.
                    Crystal.LatticeType = Convert.ToChar(strings[1]);
                } else {
                    Crystal.LatticeType = 'P'; // In case of missing
                }
            }

            return true;
        }

        /// <summary>
        /// Consumes lines until one passes IsControlCard, then restores the position before that
        /// line so the caller reads it next. Data and comment lines in between are discarded.
        /// Reaching the end of the stream also ends it, and it always returns true.
        /// </summary>
        private bool SkipBlock() {
            while (!DataFile.EndOfStream) {
                long lastPos = GetActualPosition(DataFile);
                string cs = DataFile.ReadLine();

                if (IsControlCard(StringUtils.ToUTF8(cs, true))) {
                    SetPosition(lastPos, DataFile);
                    break;
                }
            }

            return true;
        }

        // Strip out unwanted spaces only, for this one:
        // If we alter inner spacing, we must update +++
        // local variables (eg in Phonons).

        private bool ReadSpacegroup(string line) {
            // For example, "SPGR P 21/c  " gives "P 21/c". Inner spacing and any origin marker are
            // kept, unlike in LoadMetadata.
            SpaceGroupString = TrimLineChars(line);
            return true;
        }

        /// <summary>
        /// Each SYMM card adds one operator, built from the trimmed text after column five, to the
        /// end of the crystal's list. Molecules, and cards before any structure exists, are
        /// ignored.
        /// </summary>
        private bool ReadGeneralEquivalentPosition(string line) {
            // See above
            string symm = TrimLineChars(line);

            if (Structure != null && !Structure.IsMolecule) {
                // Skipped for molecules
                var crystal = Structure as CMCrystal;
                var geps = new CMSymmetryOperator(symm);

                if (crystal.Geps != null) {
                    List<CMSymmetryOperator> gepList = crystal.Geps.ToList();
                    gepList.Add(geps);

                    // Triggers PropertyChanged (force space group / symmetry updates)
                    crystal.Geps = gepList;
                } else {
                    // Triggers PropertyChanged (force space group / symmetry updates)
                    crystal.Geps = new List<CMSymmetryOperator>() { geps };
                }
            }

            return true;
        }

        /// <summary>
        /// Each NOTE card starts NoteString afresh, so a later NOTE block replaces an earlier one.
        /// Lines join with single spaces and a blank line adds one line break. For example, "a",
        /// "b", "", "c" gives "a b", a line break, then "c".
        /// </summary>
        private bool ReadNote() {
            NoteString = string.Empty;
            string prevLine = null;

            while (!DataFile.EndOfStream) {
                long lastPos = GetActualPosition(DataFile);
                string line = DataFile.ReadLine();

                if (line.Length == 0) {
                    NoteString += Environment.NewLine;
                } else {
                    string cs = StringUtils.ToUTF8(line, false);
                    if (IsCommentCard(cs)) {
                        continue;
                    }

                    if (IsControlCard(cs)) {
                        // A card shorter than four characters, such as "END", ends the note. Any
                        // card other than NOTE ends the note and is rewound.
                        if (cs.Length < 4 || cs.Substring(0, 4) != "NOTE") {
                            SetPosition(lastPos, DataFile);
                            break;
                        }

                        line = line.Trim();
                        line = line.Substring(0, 4).Trim();
                    }

                    if (!string.IsNullOrEmpty(prevLine)) {
                        NoteString += " ";
                    }

                    NoteString += line;
                }

                prevLine = line;
            }

            return true;
        }

        private bool ReadVectors() {
            var vectors = new List<CMAtomVector>();

            // A new AVEC block replaces both the label map and, at the end, AtomVectors, so only
            // the last block's vectors survive.
            AtomVectorToSiteLabel = new Dictionary<CMAtomVector, string>();
            while (!DataFile.EndOfStream) {
                long lastPos = GetActualPosition(DataFile);
                string line = DataFile.ReadLine();

                if (line.Length < 3) {
                } // Don't trim! Trailing spaces are very important
                else {
                    string cs = StringUtils.ToUTF8(line, true);
                    if (IsCommentCard(cs)) {
                        continue;
                    }

                    if (IsControlCard(cs)) {
                        SetPosition(lastPos, DataFile);
                        break;
                    }

                    CMVector loc = new CMVector();
                    CMVector dir = new CMVector();
                    double length;
                    CMColor col = new CMColor();
                    string siteLabel;
                    int style;

                    string[] aLines = line.Split(LineSeparators, StringSplitOptions.RemoveEmptyEntries);
                    // A data line needs exactly twelve fields: site label, fractional x y z,
                    // direction u v w, length, red, green, blue and style. A line with any other
                    // count ends the block, and that line is not restored.
                    if (aLines.Length != 12) {
                        break;
                    }

                        siteLabel = aLines[0];
                        try {
                            loc.X = Convert.ToDouble(aLines[1], CultureInfo.InvariantCulture);
                            loc.Y = Convert.ToDouble(aLines[2], CultureInfo.InvariantCulture);
                            loc.Z = Convert.ToDouble(aLines[3], CultureInfo.InvariantCulture);
                            dir.U = Convert.ToDouble(aLines[4], CultureInfo.InvariantCulture);
                            dir.V = Convert.ToDouble(aLines[5], CultureInfo.InvariantCulture);
                            dir.W = Convert.ToDouble(aLines[6], CultureInfo.InvariantCulture);
                            length = Convert.ToDouble(aLines[7], CultureInfo.InvariantCulture);
                            col.Red = Convert.ToDouble(aLines[8], CultureInfo.InvariantCulture);
                            col.Green = Convert.ToDouble(aLines[9], CultureInfo.InvariantCulture);
                            col.Blue = Convert.ToDouble(aLines[10], CultureInfo.InvariantCulture);
                            style = Convert.ToInt32(aLines[11], CultureInfo.InvariantCulture);
                        }
                        catch {
                            return false;
                        }

                        if (aLines.Length == 12) {
                            // A vector whose direction IsEmpty rejects is dropped without failing
                            // the block.
                            if (CMVectorMath.IsEmpty(dir)) {
                                continue;
                            }

                            // A length of zero or less is replaced by the direction's Magnitude().
                            if (length <= 0) length = dir.Magnitude();
                            // Each colour component is clamped to [0, 1], so 1.4 becomes 1 and
                            // -0.2 becomes 0. Alpha is fixed at 1, and a style other than 1 or 2
                            // becomes 1.
                            if (col.Red > 1) col.Red = 1;
                            else if (col.Red < 0) col.Red = 0;
                            if (col.Green > 1) col.Green = 1;
                            else if (col.Green < 0) col.Green = 0;
                            if (col.Blue > 1) col.Blue = 1;
                            else if (col.Blue < 0) col.Blue = 0;
                            col.Alpha = 1.0;
                            if (style < 1 || style > 2) style = 1;

                            var vectorsPoint = new CMAtomVector();
                            vectorsPoint.Color = col;
                            vectorsPoint.Direction = dir;
                            vectorsPoint.Selected = false;
                            vectorsPoint.Style = EnumConverter<CMAtomVectorStyle>.ToEnum(style);
                            vectorsPoint.Length = length;
                            vectorsPoint.FracCoordinates = loc;

                            vectors.Add(vectorsPoint);
                            // Keyed by the vector object itself, so ApplyAtomVectors can look up
                            // the label for each entry of AtomVectors.
                            AtomVectorToSiteLabel[vectorsPoint] = StringUtils.FromUTF8(siteLabel);

                        }

                    
                }
            }

            AtomVectors = vectors;
            return true;
        }

        /// <summary>
        /// Data lines need exactly four fields: a site label and three fractional sigmas. Any other
        /// count fails the load. A sigma is attached only if one value is positive and the label
        /// matches a site already read, so ERRS must come after ATOM.
        /// </summary>
        private bool ReadSiteErrors() {
            while (!DataFile.EndOfStream) {
                long lastPos = GetActualPosition(DataFile);
                string line = DataFile.ReadLine();

                // Lines of two characters or fewer are ignored.
                if (line.Length > 2) {
                    string cs = StringUtils.ToUTF8(line, true);
                    if (!IsCommentCard(cs)) {
                        if (IsControlCard(cs)) {
                            SetPosition(lastPos, DataFile);
                            break;
                        }

                        string[] aLines = line.Split(LineSeparators, StringSplitOptions.RemoveEmptyEntries);

                        if (aLines.Length == 4) {
                            string siteLabel = StringUtils.FromUTF8(aLines[0]);

                            double errU, errV, errW;
                            try {
                                errU = Convert.ToDouble(aLines[1], CultureInfo.InvariantCulture);
                                errV = Convert.ToDouble(aLines[2], CultureInfo.InvariantCulture);
                                errW = Convert.ToDouble(aLines[3], CultureInfo.InvariantCulture);
                            }
                            catch {
                                return false;
                            }

                            if (errU > 0 || errV > 0 || errW > 0) {
                                if (Structure != null && !IsMolecule) {
                                    // Skipped for molecules
                                    CMSite site = SiteWithLabel(siteLabel);
                                    if (site != null) {
                                        site.SigmaFrac = new CMVector(errU, errV, errW);
                                        Crystal.HasErrors = true;
                                    }
                                }
                            }
                        } else return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Lines that ReadAtomLine rejects are skipped silently. The block still needs at least one
        /// accepted line, or the load fails. Several ATOM blocks accumulate in Sites.
        /// </summary>
        private bool ReadAtoms() {
            int readCount = 0;

            while (!DataFile.EndOfStream) {
                long lastPos = GetActualPosition(DataFile);
                string line = StringUtils.ToUTF8(DataFile.ReadLine(), true);

                if (line.Length > 2) {
                    if (!IsCommentCard(line)) {
                        if (IsControlCard(line)) {
                            SetPosition(lastPos, DataFile);
                            break;
                        }

                        if (ReadAtomLine(line)) {
                            readCount++;
                        }
                    }
                }
            }

            if (readCount == 0) {
                Logger.Instance.Warn("No atoms found in CMTX file\n");
                return false;
            }

            HasAsymmetricUnit = true;

            return true;
        }

        private bool ReadAtomLine(string cs) {
            double x, y, z;
            string siteLabel;

            string[] aLines = cs.Split(LineSeparators, StringSplitOptions.RemoveEmptyEntries);
            // Five fields give an element, a number or label, then x y z. If the second field is
            // an integer, the label is the element followed by the number, so "Si 1 0.47 0 0"
            // gives "Si1". Otherwise the second field is the label, so "O O2a 0.41 0.27 0.12"
            // gives "O2a".
            if (aLines.Length == 5) {
                int instanceAsInt;
                bool parsedOk = true;
                
                if(Int32.TryParse(aLines[1], out instanceAsInt)) {
                    parsedOk = true;
                } else {
                    parsedOk = false;
                }

                if (parsedOk) {
                    siteLabel = string.Format("{0}{1}", aLines[0], aLines[1]);
                } else {
                    siteLabel = StringUtils.FromUTF8(aLines[1]);
                }

                try {
                    x = Convert.ToDouble(aLines[2], CultureInfo.InvariantCulture);
                    y = Convert.ToDouble(aLines[3], CultureInfo.InvariantCulture);
                    z = Convert.ToDouble(aLines[4], CultureInfo.InvariantCulture);
                }
                catch {
                    return false;
                }
            } else if (aLines.Length == 4) {
                // With four fields, the first field is both the label and the occupant element.
                // For example, "Na1 0 0 0" gives site Na1 with occupant Na1.
                siteLabel = StringUtils.FromUTF8(aLines[0]);

                try {
                    x = Convert.ToDouble(aLines[1], CultureInfo.InvariantCulture);
                    y = Convert.ToDouble(aLines[2], CultureInfo.InvariantCulture);
                    z = Convert.ToDouble(aLines[3], CultureInfo.InvariantCulture);
                }
                catch {
                    return false;
                }
            } else {
                return false;
            }

            // Every site starts with one occupant at occupancy 1.0, named from the first field. An
            // OCCU block can later replace it.
            CMSiteOccupant occ = new CMSiteOccupant(StringUtils.FromUTF8(aLines[0]), 1.0);
            List<CMSiteOccupant> occList = new List<CMSiteOccupant>() { occ };

            if (IsMolecule) {
                // For molecules the same three numbers serve as both fractional and orthogonal
                // coordinates.
                CMAtom atom = CMAtom.CreateEmtpy();
                atom.FracCoordinates = new CMVector(x, y, z);
                atom.OrthoCoordinates = atom.FracCoordinates.Clone();

                atom.Occupants = occList;
                atom.Label = siteLabel;

                Sites.Add(atom);
            } else {
                CMSite site = new CMSite(x, y, z, siteLabel, occList, 1);
                Sites.Add(site);
            }


            return true;
        }

        private bool ReadSiteOccupancies() {
            while (!DataFile.EndOfStream) {
                long lastPos = GetActualPosition(DataFile);
                string line = DataFile.ReadLine();

                if (line.Length < 3) {
                } // Don't trim! Trailing spaces are very important
                else {
                    string cs = StringUtils.ToUTF8(line, true);
                    if (IsCommentCard(cs)) {
                        continue;
                    }

                    if (IsControlCard(cs)) {
                        SetPosition(lastPos, DataFile);
                        break;
                    }

                    // Each line holds a label followed by element and occupancy pairs. For
                    // example, "Fe1 Fe 0.7 Mn 0.3" replaces Fe1's occupants with Fe 0.7 and Mn
                    // 0.3. Occupancies are stored as given, without normalising.
                    string[] aLines = line.Split(LineSeparators, StringSplitOptions.RemoveEmptyEntries);
                    // Integer division drops an odd trailing field. For example, six fields give
                    // (6 - 1) / 2 = 2 pairs, and a line with only a label gives 0 and is skipped.
                    int dwNumPairs = (aLines.Length - 1) / 2;

                    if (dwNumPairs < 1) {
                        continue;
                    }

                    string siteLabel = aLines[0];

                    // Unknown labels are skipped without error. A non-numeric occupancy below
                    // throws with no catch here, which ends the import in Import's handler.
                    CMAtomDescriptor site = SiteWithLabel(siteLabel);
                    if (site != null) {
                        site.Occupants.Clear();

                        int ix = 1;
                        for (int dwIndex = 0; dwIndex < dwNumPairs; dwIndex++) {
                            var atomName = aLines[ix++];
                            var atomOccupancy = aLines[ix++];

                            var dOccupancy = Convert.ToDouble(atomOccupancy, CultureInfo.InvariantCulture);
                            CMSiteOccupant occ = new CMSiteOccupant(atomName, dOccupancy);

                            site.Occupants.Add(occ);
                        }
                    }
                }
            }

            return true;
        }

        // WARNING If we support this in future, we need to check how MakeFrac(), MakeOrtho() are handled in the 2D plot, as they are different for the slicer
        private bool ReadOriginShift(string line) {
            string[] strings;
            string scCommand;

            strings = line.Split(LineSeparators, StringSplitOptions.RemoveEmptyEntries);
            // Exactly the card plus three values is required. The conversions below are unguarded,
            // so a non-numeric value throws to Import's handler.
            if (strings.Length != 4) {
                return false;
            }

            scCommand = strings[0];

            double originX = Convert.ToDouble(strings[1], CultureInfo.InvariantCulture);
            double originY = Convert.ToDouble(strings[2], CultureInfo.InvariantCulture);
            double originZ = Convert.ToDouble(strings[3], CultureInfo.InvariantCulture);

            if (Structure != null && !IsMolecule) {
                // Skipped for molecules
                Crystal.OriginShift = new CMVector(originX, originY, originZ);
            }

            return true;
        }

        private bool ReadThermalEllipsoidsOfType(int ellipsoidType) {
            // Fails the load for molecules, and for an ellipsoid card that comes before any CELL
            // or MOLE card.
            if (Structure == null || IsMolecule) return false;

            string szSite;
            double semiAxis = 0;
            double U11 = 0, U22 = 0, U33 = 0, U23 = 0, U13 = 0, U12 = 0;

            while (!DataFile.EndOfStream) {
                long lastPos = GetActualPosition(DataFile);
                string line = DataFile.ReadLine();

                if (line.Length < 3) {
                } // Don't trim! Trailing spaces are very important
                else {
                    string cs = StringUtils.ToUTF8(line, true);
                    if (IsCommentCard(cs)) {
                        continue;
                    }

                    if (IsControlCard(cs)) {
                        SetPosition(lastPos, DataFile);
                        break;
                    }

                    string[] aLines = cs.Split(LineSeparators, StringSplitOptions.RemoveEmptyEntries);
                    // A Uiso line is a label and one value, and the value is passed to CreateUIso.
                    // Missing or non-numeric values fail the load.
                    if (ellipsoidType == EllipsoidTypeUiso) {
                        // Uiso
                        if (aLines.Length < 2) {
                            return false;
                        }

                        szSite = aLines[0];
                        if (!double.TryParse(aLines[1], NumberStyles.Float, CultureInfo.InvariantCulture, out semiAxis)) {
                            return false;
                        }
                    } else {
                        // Uij or Bij
                        if (aLines.Length < 7) {
                            return false;
                        }

                        try {
                            szSite = aLines[0];
                            // The file order is U11 U22 U33 U12 U13 U23. The matrix below mirrors
                            // each off-diagonal value so it is symmetric.
                            U11 = Convert.ToDouble(aLines[1], CultureInfo.InvariantCulture);
                            U22 = Convert.ToDouble(aLines[2], CultureInfo.InvariantCulture);
                            U33 = Convert.ToDouble(aLines[3], CultureInfo.InvariantCulture);
                            U12 = Convert.ToDouble(aLines[4], CultureInfo.InvariantCulture);
                            U13 = Convert.ToDouble(aLines[5], CultureInfo.InvariantCulture);
                            U23 = Convert.ToDouble(aLines[6], CultureInfo.InvariantCulture);
                        }
                        catch {
                            return false;
                        }
                    }

                    string szGotSite = StringUtils.FromUTF8(szSite);
                    CMSite site = SiteWithLabel(szGotSite);

                    // Lines whose label matches no site are skipped silently.
                    if (site != null) {
                        if (ellipsoidType == EllipsoidTypeUiso) {
                            CMThermalEllipsoid ellipsoid = CMThermalEllipsoid.CreateUIso(semiAxis);
                            site.ThermalEllipsoid = ellipsoid;
                        } else {
                            CMAnisotropicThermalEllipsoid tensor = null;
                            CMMatrix U = new CMMatrix();
                            U.Matrix[0, 0] = U11;
                            U.Matrix[1, 1] = U22;
                            U.Matrix[2, 2] = U33;
                            U.Matrix[1, 0] = U.Matrix[0, 1] = U12;
                            U.Matrix[2, 0] = U.Matrix[0, 2] = U13;
                            U.Matrix[2, 1] = U.Matrix[1, 2] = U23;

                            // NOTE: We create UIJs with components that are suitable for orthogonal coordinate scaling, while we create
                            // BIJs with components that are suitable for fractional coordinate scaling
                            if (ellipsoidType == EllipsoidTypeBij) {
                                // BIJ
                                tensor = CMAnisotropicThermalEllipsoid.Create(U);
                            } else {
                                // UIJ
                                // Guard against inability to parse lattice properties.
                                if (!HasLatticeParameters) return false;
                                // Uses the reciprocal lengths that ReadCell computed, so a UANI
                                // block depends on the CELL card that came before it.
                                tensor = CMAnisotropicThermalEllipsoid.Create(U, Crystal.AStar, Crystal.BStar, Crystal.CStar);
                            }

                            // A null tensor keeps the site's earlier ellipsoid, if any, and is
                            // counted for the warning shown after the import.
                            if (tensor != null) {
                                site.ThermalEllipsoid = tensor;
                            } else {
                                ++NumEllipsoidWarnings;

                                // With twelve failures, the string holds nine labels, each
                                // followed by two spaces, then "..." once at the tenth failure.
                                // Later failures only raise the count.
                                if (string.IsNullOrEmpty(InvalidEllipsoidString)) InvalidEllipsoidString = "";
                                if (NumEllipsoidWarnings < 10) {
                                    InvalidEllipsoidString += string.Format("{0}  ", site.Label);
                                } else if(NumEllipsoidWarnings == 10) {
                                    InvalidEllipsoidString += "...";
                                } else {
                                    // Don't keep adding to the warning list, which is clearly going to be unreadable at the end.
                                }
                            }
                        }

                        // Set once any site ends up with an ellipsoid, whether from this line or
                        // from an earlier block.
                        if (site.ThermalEllipsoid != null) Structure.HasEllipsoids = true;
                    }
                }
            }

            return true;
        }


        // BMAX FROM TO MAX, or BRNG (or BOND) FROM TO MIN MAX: a bond specification between two
        // element symbols, added to the structure read so far
        private bool ReadBondSpecification(string line) {
            if (Structure == null) return false;

            string[] aLines = line.Split(LineSeparators, StringSplitOptions.RemoveEmptyEntries);
            if (aLines.Length < 4) {
                return false;
            }

            double minimum = 0.0;
            double maximum;
            try {
                // With five or more fields, the fourth and fifth are the minimum and maximum. With
                // exactly four, the minimum is 0. For example, "BMAX Si O 2.0" gives Si to O from
                // 0 to 2.0, and "BRNG Si O 1.5 1.8" gives 1.5 to 1.8.
                if (aLines.Length >= 5) {
                    minimum = Convert.ToDouble(aLines[3], CultureInfo.InvariantCulture);
                    maximum = Convert.ToDouble(aLines[4], CultureInfo.InvariantCulture);
                } else {
                    maximum = Convert.ToDouble(aLines[3], CultureInfo.InvariantCulture);
                }
            }
            catch {
                return false;
            }

            // The list is created on first use, and each card appends one specification without
            // checking for duplicates.
            if (Structure.BondSpecs == null) Structure.BondSpecs = new List<CMBondSpecification>();
            Structure.BondSpecs.Add(new CMBondSpecification(StringUtils.FromUTF8(aLines[1]), StringUtils.FromUTF8(aLines[2]), minimum, maximum));
            return true;
        }

        // An orientation matrix suits the cell when its columns, the lattice vectors a, b and c in
        // orthogonal space, have the cell's lengths and angles (to within 0.1%)
        private bool VerifyOrientationMatrix(CMMatrix matrix) {
            // Returns false before any CELL card, so an OMAT card must come after CELL for a
            // crystal to keep its matrix.
            if (Crystal == null) return false;

            var axes = new CMVector[3];
            for (int i = 0; i < 3; i++) {
                axes[i] = new CMVector(matrix[0, i], matrix[1, i], matrix[2, i]);
            }
            double[] lengths = { Crystal.A, Crystal.B, Crystal.C };
            double[] cosines = { Math.Cos(Crystal.Alpha * Math.PI / 180.0), Math.Cos(Crystal.Beta * Math.PI / 180.0), Math.Cos(Crystal.Gamma * Math.PI / 180.0) };
            const double tolerance = 1.0e-3;
            for (int i = 0; i < 3; i++) {
                double length = Math.Sqrt(CMVectorMath.Dot(axes[i], axes[i]));
                // The length check is relative. For example, with a = 5.000 the first column must
                // have a length between 4.995 and 5.005.
                if (Math.Abs(length - lengths[i]) > tolerance * lengths[i]) return false;
            }
            for (int i = 0; i < 3; i++) {
                // the angle opposite axis i lies between the other two
                int j = (i + 1) % 3, k = (i + 2) % 3;
                double cosine = CMVectorMath.Dot(axes[j], axes[k]) / (lengths[j] * lengths[k]);
                // Cosines are compared absolutely within 0.001. For gamma = 90 this accepts angles
                // from about 89.94 to 90.06 degrees.
                if (Math.Abs(cosine - cosines[i]) > tolerance) return false;
            }
            return true;
        }

        // Hangs each AVEC vector on the atom of its site at the vector's fractional position
        private void ApplyAtomVectors() {
            // The inverse is computed once and shared by every vector's coordinate update.
            CMMatrix oriMat = Structure.OriMat;
            CMMatrixMath.Invert(oriMat, out CMMatrix invOriMat);
            var hosted = new List<CMAtomVector>();
            foreach (var vector in AtomVectors) {
                // A vector is hosted by the first generated atom with the same label whose
                // fractional coordinates lie within 1e-3 of the vector's, as AreWithinTolerance
                // judges. Vectors without such an atom are dropped.
                if (!AtomVectorToSiteLabel.TryGetValue(vector, out string label)) continue;
                vector.HostAtom = Structure.Atoms.FirstOrDefault(atom => atom.LabelForAtomOrSite() == label
                                                                 && CMVectorMath.AreWithinTolerance(atom.FracCoordinates, vector.FracCoordinates, 1.0e-3));
                if (vector.HostAtom == null) continue;
                vector.UpdateCoordinatesWithOrientationMatrix(oriMat, invOriMat);
                hosted.Add(vector);
            }
            // Hosted vectors are appended to any vectors the structure already holds.
            Structure.AtomVectors = (Structure.AtomVectors ?? new List<CMAtomVector>()).Concat(hosted).ToList();
        }

        private bool ReadBondColor(string line) {
            string szAtom = string.Empty;
            double Red;
            double Green;
            double Blue;
            string[] aLines = line.Split(LineSeparators, StringSplitOptions.RemoveEmptyEntries);
            // Exactly the card plus three colour values is required. Unlike AVEC colours, these
            // are not clamped, and the last BNCL card wins.
            if (aLines.Length == 4) {
                szAtom = StringUtils.FromUTF8(aLines[0]);

                try {
                    Red = Convert.ToDouble(aLines[1], CultureInfo.InvariantCulture);
                    Green = Convert.ToDouble(aLines[2], CultureInfo.InvariantCulture);
                    Blue = Convert.ToDouble(aLines[3], CultureInfo.InvariantCulture);
                }
                catch {
                    return false;
                }

                BondColor = new CMColor(Red, Green, Blue, 1.0);
                return true;
            } else return false;
        }

        private bool ReadBackgroundColor(string line) {
            string szAtom = string.Empty;
            double Red;
            double Green;
            double Blue;
            string[] aLines = line.Split(LineSeparators, StringSplitOptions.RemoveEmptyEntries);
            // Same layout as BNCL. The colour goes straight into PlotSpecs, so Structure must
            // already exist.
            if (aLines.Length == 4) {
                szAtom = StringUtils.FromUTF8(aLines[0]);

                try {
                    Red = Convert.ToDouble(aLines[1], CultureInfo.InvariantCulture);
                    Green = Convert.ToDouble(aLines[2], CultureInfo.InvariantCulture);
                    Blue = Convert.ToDouble(aLines[3], CultureInfo.InvariantCulture);
                }
                catch {
                    return false;
                }

                Structure.PlotSpecs.BackColor = new CMColor(Red, Green, Blue, 1.0);
                return true;
            } else return false;
        }

        private bool ReadBondRadii(string line) {
            // compatiblity
            string szAtom = string.Empty;
            double BSSphereRadiusFrac;
            double StickRadiusFrac;
            string[] aLines = line.Split(LineSeparators, StringSplitOptions.RemoveEmptyEntries);
            // Exactly two values follow the card: the ball-and-stick sphere radius fraction and
            // the stick radius fraction.
            if (aLines.Length == 3) {
                szAtom = StringUtils.FromUTF8(aLines[0]);

                try {
                    BSSphereRadiusFrac = Convert.ToDouble(aLines[1], CultureInfo.InvariantCulture);
                    StickRadiusFrac = Convert.ToDouble(aLines[2], CultureInfo.InvariantCulture);
                }
                catch {
                    return false;
                }

                Structure.BSSphereRadiusFrac = BSSphereRadiusFrac;
                Structure.StickRadiusFrac = StickRadiusFrac;
                return true;
            } else return false;
        }

        private bool ReadModelType(string line) {
            string szType = string.Empty;
            int modelType;
            string[] aLines = line.Split(LineSeparators, StringSplitOptions.RemoveEmptyEntries);
            if (aLines.Length == 2) {
                szType = StringUtils.FromUTF8(aLines[0]);

                // Anything thrown by the integer parse or by the enum conversion fails the card.
                try {
                    modelType = Convert.ToInt32(aLines[1], CultureInfo.InvariantCulture);
                    Structure.ModelType = EnumConverter<CMModelType>.ToEnum(modelType);
                }
                catch {
                    return false;
                }

                return true;
            } else return false;
        }

        // Read atom types from TYPE block
        private bool ReadTypes() {
            // TYPE lines accumulate across blocks. A block with no accepted line fails the load.
            int readCount = 0;

            while (!DataFile.EndOfStream) {
                long lastPos = GetActualPosition(DataFile);
                string line = StringUtils.ToUTF8(DataFile.ReadLine(), true);

                if (line.Length > 2) {
                    if (!IsCommentCard(line)) {
                        if (IsControlCard(line)) {
                            SetPosition(lastPos, DataFile);
                            break;
                        }

                        if (ReadTypeLine(line)) {
                            readCount++;
                        }
                    }
                }
            }

            if (readCount == 0) {
                Logger.Instance.WarnFormat("No sphere types found in Text file \"{0}\"", FilePath);
                return false;
            }

            return true;
        }

        private bool ReadTypeLine(string cs) {
            string symbol = string.Empty;
            double rad;
            double red;
            double green;
            double blue;

            string[] aLines = cs.Split(LineSeparators, StringSplitOptions.RemoveEmptyEntries);
            // Exactly five fields are needed: symbol, radius, red, green and blue. For example, "O
            // 0.6 1 0 0" gives a red sphere of radius 0.6.
            if (aLines.Length == 5) {  
                    symbol = StringUtils.FromUTF8(aLines[0]);
                    try {
                        rad   = Convert.ToDouble(aLines[1], CultureInfo.InvariantCulture);
                        red   = Convert.ToDouble(aLines[2], CultureInfo.InvariantCulture);
                        green = Convert.ToDouble(aLines[3], CultureInfo.InvariantCulture);
                        blue  = Convert.ToDouble(aLines[4], CultureInfo.InvariantCulture);
                    }
                    catch {
                        return false;
                    }

                    CMTextSphereType sP = new CMTextSphereType() {
                        Symbol = symbol,
                        Radius = rad,
                        Color = new CMColor(red, green, blue, 1.0)
                    };

                    SphereTypes.Add(sP);
                }
                else {
                    return false;
                }

            return true;
        }

        // ********************************************************************
        // Support methods
        // ********************************************************************

        private CMSite SiteWithLabel(string labelString) {
            CMSite foundSite;

            // Safe to assume SiteList contains CMSites, as this method only used for
            // crystal structures.
            if (LabelsToSitesTable == null) {
                LabelsToSitesTable = new Dictionary<string, CMSite>();

                foreach (CMSite site in Sites) {
                    // When two sites share a label, the one later in Sites wins. Sites added after
                    // this table is built are not found.
                    LabelsToSitesTable[site.Label] = site;
                }
            }

            foundSite = null;
            // TryGetValue leaves foundSite null for an unknown label, and callers treat that as
            // "skip this line".
            LabelsToSitesTable.TryGetValue(labelString, out foundSite);

            return foundSite;
        }

        private string TrimLineChars(string line) {
            int iCount = line.Length;
            int startPos = 0;
            int endPos = 0;

            // find first non space char
            for (int iStart = 5; iStart < iCount; iStart++) {
                if (line[iStart] > ' ') {
                    startPos = iStart;
                    break;
                }
            }

            // Scans back from the end to the last character above space. The text between the two
            // positions, inner spaces included, is returned.
            for (int iEnd = iCount - 1; iEnd > startPos; iEnd--) {
                if (line[iEnd] > ' ') {
                    endPos = iEnd;
                    break;
                }
            }

            string outStr = string.Empty;
            int c = 0;
            for (int iPos = startPos; iPos <= endPos; iPos++) {
                outStr += line[iPos].ToString();
                c++;
            }

            return outStr;
        }

        private bool IsCommentCard(string cs) {
            bool bIsComment = false;

            // Lines starting with "!" or "*" are comments, as are lines starting with "//". A
            // single "/" or an empty string is not a comment.
            if (cs.Length > 0) {
                switch (cs[0]) {
                    case '!':
                    case '*':
                        bIsComment = true;
                        break;

                    case '/':
                        if (cs.Length > 1 && cs[1] == cs[0]) bIsComment = true;
                        break;
                }
            }

            return bIsComment;
        }

        private bool IsControlCard(string cs) {
            bool bIsControlCard = true;

            // END, with or without one trailing space, is the only three-letter control card.
            if (cs == "END " || cs == "END") return true;
            // A fifth character, if present, must be a space or tab. So "ATOMS" and "Si1 0 0 0"
            // are not control cards, while "SPGR P1" is.
            if (cs.Length > 4) {
                if (cs[4] == ' ' || cs[4] == '\t') {
                }
                else {
                    return false;
                }
            }

            if (cs.Length >= 4) {
                // Each of the first four characters must be an upper-case letter A to Z or an
                // underscore. So "Atom" fails, and an atom line whose label is four capital
                // letters followed by a space would be taken for a card.
                for (int i = 0; i < 4; i++) {
                    if (cs[i] == '_') {
                    } // 17/5/12 This is a control card, as used in the Vectors block
                    else if (cs[i] < 'A' || cs[i] > 'Z') {
                        bIsControlCard = false;
                        break;
                    }
                }
            }
            else {
                bIsControlCard = false;
            }

            return bIsControlCard;
        }
    }
}
