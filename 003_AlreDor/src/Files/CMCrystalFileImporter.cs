/*
 * Reads a binary crystal or molecule document into one CMStructure, and answers preview, icon,
 * notes and formula queries straight from the file at FilePath. The document is a 4-byte type tag,
 * a version header, the offset of a file map, and then a run of tagged cards. Import hands the
 * stream to LoadCrystalFile, which reads the header through GetFileType and creates a crystal or a
 * molecule. LoadCrystal then loads the map and sends each card tag to its Get… reader. The readers
 * share the File reader, theStructure and lookup tables such as Sites, AtomNumber, SphereIndices,
 * Spheres and the neighbour lists, so a card that needs atoms or the orientation matrix sees them
 * only if their cards came earlier. After the cards, MakeAtoms, MakeBonds and MakePoly turn those
 * tables into sphere styles, bonds and polyhedron colours; crystals are then tiled around their
 * display range, and each query member reopens FilePath with a fresh reader.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MelteVan;
using AlreDor.Model;
using AlreDor.Utils;
using CMUtils;
using VelriRia;

namespace AlreDor.Files
{
    /// <summary>
    /// The card readers pass data through the fields below rather than through parameters or return
    /// values, so the order of calls inside LoadCrystal decides what each reader can see.
    /// </summary>
    public class CMCrystalFileImporter : FileImporter
    {
        /// <summary>
        /// One offset per card, in file order, each pointing at the card's 4-byte tag, so the body
        /// of card i is FileMap[i+1] - FileMap[i] - 4 bytes long. Example: offsets 32 and 88 give a
        /// 52-byte body.
        /// </summary>
        List<uint> FileMap;
        /// <summary>
        /// Reader over the stream being scanned. Each file-scanning member assigns a new one inside
        /// a using block, so it is only valid within that block, and GetFileType sets its byte
        /// order before any other read.
        /// </summary>
        CMBinaryReader File;
        /// <summary>
        /// The crystal or molecule being filled; it is created in LoadCrystalFile before any card
        /// reader runs.
        /// </summary>
        CMStructure theStructure;
        /// <summary>
        /// Atom count per site, appended only for crystal sites in GetAsymmetricUnit.
        /// </summary>
        List<int> NumAtomsPerSite;
        /// <summary>
        /// Sphere records from the SPH7 card, looked up by the sphere numbers stored with each site
        /// and each atom.
        /// </summary>
        List<CMSphere> Spheres;
        /// <summary>
        /// Maps each site and each atom to its sphere number; MakeAtoms applies the matching sphere
        /// and then sets this to null.
        /// </summary>
        Dictionary<CMAtomDescriptor, uint> SphereIndices;
        /// <summary>
        /// Bonded partners per atom, resolved in GetAtoms from the stored bond IDs; MakeBonds turns
        /// them into bonds.
        /// </summary>
        Dictionary<CMAtom, List<CMAtom>> AtomToNeighboursArray;
        /// <summary>
        /// Sites in file order, indexed by the site number stored with each atom; GetAtoms sets it
        /// to null for molecules once their data is copied.
        /// </summary>
        List<CMSite> Sites { get; set; }
        /// <summary>
        /// Set by GetFileType from the type tag; true only for the CMMF tag.
        /// </summary>
        bool IsMolecule = false;
        /// <summary>
        /// Largest atom ID seen in the ATO7 card.
        /// </summary>
        UInt32 MaxAtomID;
        UInt32[] AtomIDToAtomIndex;
        private int MaxAtomIndex;
        /// <summary>
        /// Count read from the CBO7 card. MakeBonds loops over this many CustomBonds entries, so it
        /// stays 0 when the file has no such card.
        /// </summary>
        private UInt32 NumCustomBonds;
        CMCustomBond[] CustomBonds;
        /// <summary>
        /// Version number taken from the header by GetFileType. Only 5 to 9 are accepted, and the
        /// annotation readers use it to choose the font-name layout.
        /// </summary>
        private int FileFormat;
        /// <summary>
        /// Maps each atom ID from the file to the atom created for it. GetAtomWithID looks IDs up
        /// here, so cards that refer to atoms resolve only after GetAtoms has filled it.
        /// </summary>
        Dictionary<uint, CMAtom> AtomNumber = [];

        public override bool IsNativeFormat => false;

        /// <summary>
        /// Read from the file on every get, so each access scans the whole card list again.
        /// </summary>
        public override string? Notes
        {
            get
            {
                return ReadPreviewNotes();
            }
        }

        public CMCrystalFileImporter() : this(null)
        {
        }

        /// <summary>
        /// Starts with empty tables and no custom bonds; false is passed unchanged to the base
        /// constructor.
        /// </summary>
        public CMCrystalFileImporter( string? path = null) : base(path, false)
        {
            NumAtomsPerSite = [];
            Spheres = [];
            Sites = [];
            SphereIndices = [];
            AtomToNeighboursArray = [];
            AtomIDToAtomIndex = null;
            MaxAtomIndex = 0;
            MaxAtomID = 0;
            NumCustomBonds = 0;
            CustomBonds = null;
        }

        /// <summary>
        /// On success the structure is added to Structures and then given its name; on failure
        /// nothing is added.
        /// </summary>
        public override bool Import(Stream stream, string name)
        {
            if (LoadCrystalFile(stream))
            {
                Structures.Add(theStructure);
                theStructure.Name = name;
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Scans the card list for a PRVW card and returns that card's image bytes as a new stream.
        /// </summary>
        public override MemoryStream PreviewImage()
        {
            MemoryStream previewImage = null;

            // Without a file on disk there is nothing to scan, so null is returned before anything
            // else.
            if (!System.IO.File.Exists(FilePath))
                return null;

            try
            {
                string fileType = "";
                // FileShare.Read lets other readers keep the file open while it is scanned.
                using (FileStream stream = new (FilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (File = new CMBinaryReader(stream))
                {
                    if (!GetFileType(out fileType))
                        return null;

                    // After the type tag and the 14- and 10-char header blocks, this uint sits at
                    // byte 28, so the first card starts at byte 32.
                    uint fmapPos = File.ReadEndiannessUInt32();

                    // Return to this position afterwards
                    long pos = File.BaseStream.Position;

                    // Jump to the file map first so that card lengths are known before any card
                    // body is walked.
                    File.BaseStream.Position = fmapPos;

                    if (!GetFileMap())
                    {
                        return null;
                    }

                    // Back to the first card, right after the map offset.
                    File.BaseStream.Position = pos;

                    int i = 0;
                    // Walks the cards in file order; i counts cards, so FileMap[i] and
                    // FileMap[i+1] bracket the current card.
                    while (File.BaseStream.Position < File.BaseStream.Length)
                    {
                        string card = new string(File.ReadChars(4));
                        // The map is stored as the last card, so reaching its tag ends the scan.
                        if (card == "FMAP")
                        {
                            break;
                        }

                        // Body length without the 4-byte tag just read; used to step over cards
                        // that are not of interest.
                        uint cardLength = FileMap[i + 1] - FileMap[i] - 4;

                        if (card == "PRVW")
                        {
                            // Four skipped bytes, then a width and a height that are read and not
                            // used, then the byte count of the image data.
                            File.ReadBytes(4);
                            int dummy0 = File.ReadEndiannessInt32(); 
                            int dummy1 = File.ReadEndiannessInt32();
                            uint num = File.ReadEndiannessUInt32();
                            if (num == 0)
                                return null;
                            // ReadBytes takes an int, so a count above int.MaxValue is refused
                            // rather than cast to a negative size.
                            if (num > int.MaxValue)
                                return null;
                            byte[] imageData = File.ReadBytes((int)num);
                            return new MemoryStream(imageData);
                        }

                        // Any other card is stepped over by its length from the map.
                        File.BaseStream.Position += cardLength;
                        ++i;
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Exception caught in CrystalFileImporter.LoadCrystal: {0}", e.Message);
                Console.WriteLine(e.StackTrace);
            }
            finally
            {
                // When the scan ends without a PRVW card, or throws, the result falls back to the
                // type icon; returns inside the try have already fixed their value.
                if (previewImage == null)
                    previewImage = IconImage();
            }

            return previewImage;
        }

        /// <summary>
        /// Picks the icon by type tag and passes the lower-case tag, "cmmf" or "cmdf", to GetIcon.
        /// </summary>
        public override MemoryStream IconImage()
        {
            string fileType;
            using (FileStream stream = new(FilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (File = new CMBinaryReader(stream))
            {
                if (!GetFileType(out fileType))
                    return null;
                if (fileType != "CMMF" && fileType != "CMDF")
                    return null;
                return GetIcon(fileType.ToLower());
            }
        }

        /// <summary>
        /// Runs the same card walk as PreviewImage but collects notes text. Each matching card
        /// overwrites notes, so the last notes card in the file wins.
        /// </summary>
        private string ReadPreviewNotes()
        {
            string notes = string.Empty;

            // A missing file gives null, while a file without notes cards gives the empty string
            // set above.
            if (!System.IO.File.Exists(FilePath))
                return null;

            try
            {
                string fileType = "";
                using (FileStream stream = new (FilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (File = new CMBinaryReader(stream))
                {
                    if (!GetFileType(out fileType))
                        return null;

                    uint fmapPos = File.ReadEndiannessUInt32();

                    // Return to this position afterwards
                    long pos = File.BaseStream.Position;

                    File.BaseStream.Position = fmapPos;

                    if (!GetFileMap())
                    {
                        return null;
                    }

                    File.BaseStream.Position = pos;

                    int i = 0;
                    while (File.BaseStream.Position < File.BaseStream.Length)
                    {
                        string card = new string(File.ReadChars(4));
                        if (card == "FMAP")
                        {
                            break;
                        }

                        uint cardLength = FileMap[i + 1] - FileMap[i] - 4;

                        if (card == "NOTR")
                        {
                            // RTF notes are stored as a char count followed by chars, and are
                            // converted to plain text here.
                            int length = File.ReadEndiannessInt32();
                            notes = StringUtils.RTFToText(new string(File.ReadChars(length)));
                        }
                        else if (card == "NOTU" || card == "NOTE")
                        {
                            int length = File.ReadEndiannessInt32();
                            byte[] bytes = File.ReadBytes(length);
                            // Unicode and plain notes are stored as a byte count and decoded with
                            // the reader's encoding.
                            notes = File.GetEncoding().GetString(bytes);
                        }
                        else
                        {
                            // Notes cards consume their own body, so only other cards are skipped
                            // by their map length.
                            File.BaseStream.Position += cardLength;
                        }
                        ++i;
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Exception caught in CrystalFileImporter.LoadCrystal: {0}", e.Message);
                Console.WriteLine(e.StackTrace);
            }
            finally
            {}

            return notes;
        }

        /// <summary>
        /// Takes the raw CFOR card body. Its first byte is a length, and that many following bytes
        /// are UTF-8 formula text; for example, a first byte of 5 takes bytes 1 to 5. An empty
        /// formula becomes "?", and a file without the card gives null.
        /// </summary>
        public override List<string> Formulae
        {
            get
            {
                byte[] data;
                if (LocateDataCard("CFOR", out  data))
                {
                    int stringLength = Convert.ToInt32(data[0]);
                    string formula = System.Text.Encoding.UTF8.GetString(data.Skip(1).Take(stringLength).ToArray());
                    if (!string.IsNullOrEmpty(formula))
                        return [formula];
                    else
                        return ["?"];
                }
                else
                    return null;
            }
        }

        /// <summary>
        /// True only for the CMDF type tag; each get reopens the file to read the tag.
        /// </summary>
        public override bool ContainsCrystal
        {
            get
            {
                string fileType;
                using (FileStream stream = new(FilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (File = new CMBinaryReader(stream))
                {
                    if (!GetFileType(out fileType))
                        return false;
                    return fileType == "CMDF";
                }
            }
        }

        /// <summary>
        /// True only for the CMMF type tag; each get reopens the file to read the tag.
        /// </summary>
        public override bool ContainsMolecule
        {
            get
            {
                string fileType;
                using (FileStream stream = new (FilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (File = new CMBinaryReader(stream))
                {
                    if (!GetFileType(out fileType))
                        return false;
                    return fileType == "CMMF";
                }
            }
        }

        /// <summary>
        /// Reads the 4-byte type tag and the 24-char version header, and sets the reader's byte
        /// order for everything read after it.
        /// </summary>
        private bool GetFileType(out string fileType)
        {
            bool success = false;
            // Reset so that a crystal read after a molecule does not keep the flag.
            IsMolecule = false;

            fileType = new string(File.ReadChars(4));

            switch (fileType)
            {
                case "CMDF":
                    success = true;
                    break;
                case "CMMF":
                    success = true;
                    IsMolecule = true;
                    break;
                default:
                    // Any other tag throws instead of returning false, so callers without their
                    // own catch pass the exception on.
                    throw new Exception("Not implemented");
            }

            if (success)
            {
                FileFormat = 0;
                // The version is the 14th char of the first header block. If that block starts
                // with '(', FileFormat stays 0 and the file is refused below.
                char[] s1 = File.ReadChars(14);
                char[] s2 = File.ReadChars(10);

                if (s1[0] != '(')
                {
                    FileFormat = s1[13];
                }
                // Accepted versions are 5 to 9; Error and ErrorDetail are set for the caller to
                // report.
                if (FileFormat < 5 || FileFormat > 9)
                {
                    Error = "Error importing Crystal file";
                    ErrorDetail = "File format not supported";
                    return false;
                }

                // Files written by swift programs (v0.3 and higher) are written in little-endian order
                File.FlipBytes = false;

                // Files written by C programs (v0.2 and higher) are written in big-endian order, regardless of which platform wrote the file
                if (FileFormat < 9)
                    File.FlipBytes = true;
            }
            return success;
        }

        /// <summary>
        /// Reads a whole document from the stream. The using declaration disposes the caller's
        /// stream when the method ends.
        /// </summary>
        private bool LoadCrystalFile(Stream stream)
        {
            try
            {
                string fileType;
                using Stream stream2 = stream;
                using (File = new CMBinaryReader(stream))
                {
                    if (GetFileType(out fileType))
                    {
                        // The type tag decides which kind of structure is built, and every later
                        // card reader branches on theStructure.IsMolecule.
                        if (IsMolecule)
                            theStructure = NewMolecule();
                        else
                            theStructure = NewCrystal();

                        // Card-level exceptions are caught inside LoadCrystal, and a missing file
                        // map makes it return early, so this reaches true unless the header, the
                        // final assembly steps or tiling throw. Those exceptions land in the catch
                        // below and give false.
                        LoadCrystal();
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                // Logged as a warning only; the structure is not added to Structures.
                Logger.Instance.Warn($"Error importing Crystal file: {e.Message}");
            }
            return false;
        }

        /// <summary>
        /// Reads the map offset, loads the file map, returns to the first card, and dispatches each
        /// card by tag in file order. Every reader must consume exactly its card body, because only
        /// unknown tags are skipped using the map length.
        /// </summary>
        private void LoadCrystal()
        {
            uint fmapPos = File.ReadEndiannessUInt32();

            // Return to this position afterwards
            long pos = File.BaseStream.Position;

            File.BaseStream.Position = fmapPos;

            // Without a valid map there are no card lengths, so loading stops before any card or
            // assembly step runs.
            if (!GetFileMap())
            {
                return;
            }

            File.BaseStream.Position = pos;

            int i = 0;
            try
            {
                // Example: with FileMap offsets 32, 60 and 200, card 0 spans bytes 32 to 59 with a
                // 24-byte body, and the FMAP tag read at byte 200 ends the loop.
                while (File.BaseStream.Position < File.BaseStream.Length)
                {
                    string card = new string(File.ReadChars(4));
                    if (card == "FMAP")
                    {
                        break;
                    }

                    uint cardLength = FileMap[i + 1] - FileMap[i] - 4;

                    // Cards read shared state at the moment they appear. ATO7 uses OriMat from
                    // VIEW, Sites from AUN7 and MaxDim from SCAL. ATEL, AVE7 and POL7 resolve atom
                    // IDs filled in by ATO7, while AUEL, AUES and ERR7 index the crystal sites
                    // from AUN7. DOPC sets the upper depth values that DCUE resets to 1.
                    switch (card)
                    {
                        case "ATEL":
                            GetPrincipalAxes();
                            break;
                        case "ATO7":
                            GetAtoms();
                            break;
                        case "AUEL":
                            GetEllipsoids();
                            break;
                        case "AUES":
                            GetEllipsoidsAsSpheres();
                            break;
                        case "AUN7":
                            GetAsymmetricUnit();
                            break;
                        case "AVE7":
                            GetAtomVectors();
                            break;
                        case "AXES":
                            GetAxes();
                            break;
                        case "BACK":
                            GetLegacyBackground();
                            break;
                        case "BAKG":
                            GetBackgroundGradient();
                            break;
                        case "BCOL":
                            GetBackgroundColor();
                            break;
                        case "BON7":
                            GetBondSpecs();
                            break;
                        case "BRAD":
                            GetBondRadius();
                            break;
                        case "BSSR":
                            GetBSSphereRadius();
                            break;
                        case "CBO7":
                            GetCustomBonds();
                            break;
                        case "CELL":
                            GetUnitCell();
                            break;
                        case "DCUE":
                            GetDepthCueing();
                            break;
                        case "DOPC":
                            GetDepthOpacity();
                            break;
                        case "ELPR":
                            GetEllipsoidProbability();
                            break;
                        case "ELSR":
                            GetEllipsoidSphereRadius();
                            break;
                        case "ERR7":
                            GetErrors();
                            break;
                        case "GRID":
                            GetGrid();
                            break;
                        case "LABL":
                            GetLabelSettings();
                            break;
                        case "LABX":
                            GetLabelExtras();
                            break;
                        case "LATP":
                            GetLatticePlane();
                            break;
                        case "MODL":
                            GetModelType();
                            break;
                        case "NOTE":
                            GetNotes();
                            break;
                        case "NOTU":
                            GetUnicodeNotes();
                            break;
                        case "NOTR":
                            GetRTFNotes();
                            break;
                        case "POL7":
                            GetPolyhedra();
                            break;
                        case "PRSP":
                            GetPerspective();
                            break;
                        case "PRVW":
                            GetPreview();
                            break;
                        case "RAN7":
                            GetRange();
                            break;
                        case "REND":
                            GetRendering();
                            break;
                        case "SCAL":
                            GetPlotCentre();
                            break;
                        case "SPH7":
                            GetSpheres();
                            break;
                        case "STER":
                            GetStereo();
                            break;
                        case "SURF":
                            GetSurface();
                            break;
                        case "SYMM":
                            GetSymmetry();
                            break;
                        case "TBXU":
                            GetAnnotations();
                            break;
                        case "UCEL":
                            GetUnitCellFrame();
                            break;
                        case "VIEW":
                            GetView();
                            break;
                        default:
                            // Unknown tags are stepped over by their map length, so an unfamiliar
                            // card type does not stop the load.
                            File.BaseStream.Position += cardLength;
                            break;
                    }
                    ++i;
                }
            }
            catch (Exception e)
            {
                // An exception from a card reader ends card reading but keeps what was already
                // loaded, and the assembly steps below still run on it.
                Console.WriteLine("Exception caught in CrystalFileImporter.LoadCrystal: {0}", e.Message);
                Console.WriteLine(e.StackTrace);
            }
            // Order matters here: MakeAtoms gives atoms their sphere colours, which MakePoly then
            // copies to the polyhedra.
            MakeAtoms();
            MakeBonds();
            MakePoly();

            // Molecules are always shown with a view along +z and an identity orientation,
            // replacing any values from a VIEW card.
            if (theStructure.IsMolecule)
            {
                theStructure.ViewDn = new CMVector(0, 0, 1);
                theStructure.OriMat = CMMatrixMath.Identity();
            }
            else
            {
                (theStructure as CMCrystal).CalculateMetricTensor();
                // Crystals get their metric tensor first; tiling then adds hidden copies of the
                // unit-cell atoms around the display range.
                TileAtomsForStructure(theStructure);
            }
            // Fixed display defaults applied after all cards, so no card can set them.
            theStructure.PlotSpecs.Scale = 0;
            theStructure.AtomBondLineWidth = 1;
            theStructure.LatticePlaneEdgeWidth = 2;
        }

        /// <summary>
        /// ATEL card: a count, then for each entry an atom ID, two skipped bytes and a 3x3 matrix
        /// read row by row.
        /// </summary>
        private void GetPrincipalAxes()
        {
            // Returns before reading anything when no atoms exist yet.
            if (theStructure.Atoms == null)
                return;

            int number = File.ReadEndiannessInt32();

            for (int i = 0; i < number; ++i)
            {
                uint atomID = File.ReadEndiannessUInt32();

                File.BaseStream.Position += 2; // unused shortint

                // Legacy: Principal axes
                CMMatrix xpac = CMMatrixMath.Identity();
                for (int j = 0; j < 3; ++j)
                {
                    for (int k = 0; k < 3; ++k)
                    {
                        xpac.Matrix[j, k] = File.ReadEndiannessSingle();
                    }
                }

                CMAtom atom = GetAtomWithID(atomID);
                if (atom != null)
                {
                    atom.XPA = xpac;

                    // Principle axes matrix in cartesian coords (e.g. PAs in frac coorids -> ortho coordinates)
                    CMMatrix oriMat = theStructure.OriMat;
                    // Each row of the stored matrix is carried through OriMat, so row r of
                    // OrthoAxes is row r of XPA expressed in cartesian coordinates.
                    CMMatrix xpam = CMMatrixMath.Transpose(xpac);
                    CMMatrix cart = CMMatrixMath.MultiplyMatrix(oriMat, xpam);
                    atom.OrthoAxes = CMMatrixMath.Transpose(cart);

                    if (atom.Site != null)
                    {
                        // The site's as-sphere flag, set by an AUES card, is copied so the atom
                        // follows its site.
                        atom.PlotEllipsoidAsSphere = atom.Site.PlotEllipsoidAsSphere;
                    }
                }
                else
                {
                    // An unknown ID is logged and skipped; the entry's bytes have already been
                    // consumed, so the card stays in step.
                    Logger.Instance.DebugFormat("Error reading principal axes for atomID = {0} (atom not found)", atomID);
                }
            }
        }

        /// <summary>
        /// AUN7 card: a site count, then for each site its occupants, sphere number, label,
        /// coordination number and two style bytes. Crystal sites also carry coordinates, 8 skipped
        /// bytes and an atom count. Each record ends with a visibility byte.
        /// </summary>
        private void GetAsymmetricUnit()
        {
            uint numSites = File.ReadEndiannessUInt32();

            // A second AUN7 card replaces the list rather than appending to it.
            Sites = [];

            int numAtoms = 0;

            for (uint i = 0; i < numSites; ++i)
            {
                if (File.BaseStream.Position > File.BaseStream.Length)
                    return;

                // Each occupant record is a 2-byte symbol followed by a 4-byte occupancy.
                byte numOccupants = File.ReadByte();

                List<CMSiteOccupant> symbols = new (numOccupants);
                if (numOccupants > 0)
                {
                    for (int j = 0; j < numOccupants; ++j)
                    {
                        // Some files contain atoms like 'LI' which when converted to an "int" will be out of range
                        ushort symbolShort = File.ReadEndiannessUInt16();
                        float occupancy = File.ReadEndiannessSingle();
                        // The high byte is the first letter. A space in second place cuts the
                        // symbol to one letter, and trailing spaces and NULs are trimmed. Example:
                        // high byte 'C' and low byte ' ' give "C".
                        char[] s = [HiByte(symbolShort), LoByte(symbolShort)];
                        string symbol = new string(s);
                        if (symbol[1] == ' ')
                            symbol = symbol.Remove(1);
                        symbols.Add(new CMSiteOccupant(symbol.TrimEnd([' ', '\0']), occupancy));
                    }
                }
                else
                {
                    // A site with no occupants gets one placeholder occupant at full occupancy, so
                    // later code always sees at least one occupant.
                    symbols.Add(new CMSiteOccupant("ZZ", 1.0));
                    // Warning: not fatal, but indicates a problem with the file
                    Console.WriteLine("Crystal site found with no occupants defined!");
                }

                // The sphere number is kept in SphereIndices for MakeAtoms, keyed by the site
                // created below.
                int sphereIndex = (int)File.ReadEndiannessUInt32();
                // The label length is a single char, followed by that many label chars.
                char labelLength = File.ReadChar();
                string label = new string(File.ReadChars(labelLength));
                uint coordinationNumber = File.ReadEndiannessUInt32();
                CMPolyStyle polyStyle = EnumConverter<CMPolyStyle>.ToEnum(File.ReadByte());
                CMSphereStyle sphereStyle = EnumConverter<CMSphereStyle>.ToEnum(File.ReadByte());

                // Molecule records carry no coordinates or atom count here, so each molecule site
                // counts as one atom at the origin.
                int numAtomsInSite = 1;
                float x = 0.0f;
                float y = 0.0f;
                float z = 0.0f;
                if (!theStructure.IsMolecule)
                {
                    x = File.ReadEndiannessSingle();
                    y = File.ReadEndiannessSingle();
                    z = File.ReadEndiannessSingle();

                    // Read/Ignore D/I ratio since no ADP is coded in the file
                    File.BaseStream.Position += 8;
                    // Read and recorded only for crystals, matching the crystal-only layout above.
                    numAtomsInSite = File.ReadEndiannessInt32();
                    NumAtomsPerSite.Add(numAtomsInSite);
                }
                numAtoms += numAtomsInSite;

                // Visible is the last byte of the record and is read inside the initializer, after
                // the constructor arguments have been read.
                CMSite site = new (x, y, z, label, symbols, numAtomsInSite)
                {
                    Visible = File.ReadBoolean(),
                    SphereStyle = sphereStyle,
                    PolyStyle = CMPolyhedron.ValidatePolyStyle(polyStyle),
                    CoordNum = (int)coordinationNumber
                };


                Sites.Add(site);
                // The site itself becomes a key; atoms are added as keys later in GetAtoms, so
                // sphere data reaches both.
                SphereIndices[site] = (uint)sphereIndex;
            }

            // Only crystals keep the site list on the structure; molecule sites are used just
            // while their atoms are built.
            if (!theStructure.IsMolecule)
            {
                (theStructure as CMCrystal).SetSites(Sites);
            }
        }

        /// <summary>
        /// AVE7 card: a count, then for each vector a host atom ID, colour, direction vector,
        /// selected flag and style byte.
        /// </summary>
        private void GetAtomVectors()
        {
            uint nVectors = File.ReadEndiannessUInt32();

            if (nVectors != 0)
            {
                CMMatrix o = theStructure.OriMat;
                CMMatrix io = new CMMatrix();
                // The inverse orientation is computed once and shared by all vectors in the card.
                CMMatrixMath.Invert(o, out io);

                List<CMAtomVector> vectors = [];
                for (uint i = 0; i < nVectors; ++i)
                {
                    CMAtomVector v = new CMAtomVector();
                    uint atomID = File.ReadEndiannessUInt32();
                    // Resolved through AtomNumber, so ATO7 must come earlier; an unknown ID leaves
                    // HostAtom null.
                    CMAtom atom = GetAtomWithID(atomID);   // transient
                    v.HostAtom = atom;
                    v.Color = File.ReadColor();


                    CMVector c = File.ReadVector();
                    v.Direction = c;
                    v.Selected = File.ReadBoolean();
                    v.Style = EnumConverter<CMAtomVectorStyle>.ToEnum(File.ReadByte());

                    // The length is the cartesian magnitude of the stored direction, and a
                    // through-atom vector, which spans both sides, is doubled. Example: a
                    // direction mapping to (3, 4, 0) gives 5, or 10 for the through-atom style.
                    CMVector ortho = CMMatrixMath.MultiplyVector(o, c);
                    v.Length = ortho.Magnitude();
                    if (v.Style == CMAtomVectorStyle.kAtomVectorStyleThroughAtom)
                    {
                        v.Length *= 2;
                    }

                    v.UpdateCoordinatesWithOrientationMatrix(o, io);
                    v.UpdateCoordinatesWithOrientationMatrix(o, io);

                    vectors.Add(v);

                    // not sure why cdxRec supports this, since vector tail = atom position (at least on LH)
                    if (theStructure.IsMolecule)
                    {
                        // For molecules the fractional and cartesian coordinates coincide, and the
                        // direction is recomputed from the host atom to the vector's updated
                        // coordinates.
                        v.FracCoordinates = v.OrthoCoordinates;
                        v.Direction = CMVectorMath.SubtractVector(v.OrthoCoordinates, v.HostAtom.OrthoCoordinates);
                    }
                }
                // Set only when the card holds at least one vector; a zero count leaves the
                // previous vectors.
                theStructure.AtomVectors = vectors;
            }
        }

        /// <summary>
        /// AXES card: a show flag and a type byte; the position is always bottom left.
        /// </summary>
        private void GetAxes()
        {
            theStructure.Axes.Show = File.ReadBoolean();
            theStructure.Axes.Type = EnumConverter<CMAxialVectorType>.ToEnum(File.ReadByte());
            theStructure.Axes.Position = CMAxialVectorPosition.kAxialVectorPositionBottomLeft;
        }

        /// <summary>
        /// BACK card: two colours and a gradient mode byte. Mode 0 turns the gradient off. Modes 1
        /// and 2 give a top-to-bottom gradient, with 2 swapping the colours. Modes 3 and 4 give a
        /// linear gradient at offset 45, with 3 swapping them. Any other non-zero mode keeps the BT
        /// style at offset 0. Example: mode 4 with colours A and B gives a linear A-to-B gradient
        /// at 45.
        /// </summary>
        private void GetLegacyBackground()
        {
            // Legacy 2-color background
            CMColor backColor1 = File.ReadColor();
            CMColor backColor2 = File.ReadColor();
            byte useGradient = File.ReadByte();
            // The first colour is the plain background whatever the mode.
            theStructure.PlotSpecs.BackColor = backColor1;
            if (useGradient == 0)
            {
                theStructure.PlotSpecs.UseBackGradient = false;
            }
            else
            {
                theStructure.PlotSpecs.UseBackGradient = true;
                if (useGradient < 0)
                    useGradient = 1;

                CMGradientStyle style = CMGradientStyle.kGradientStyleBT;
                double offset = 0;
                double slope = 1;

                switch (useGradient)
                {
                    case 1: // Top to bottom (original ZalsaTor implementation)
                    case 2: // Top to bottom (inverted colors)
                        style = CMGradientStyle.kGradientStyleTB;
                        if (useGradient == 2)
                        {
                            // Cloned so that swapping does not leave both variables pointing at
                            // one colour object.
                            CMColor tmp = backColor1.Clone();
                            backColor1 = backColor2.Clone();
                            backColor2 = tmp;
                        }
                        break;
                    case 3: //  Different colors to be used with hypergraphics
                    case 4: //  Different colors to be used with hypergraphics
                        style = CMGradientStyle.kGradientStyleLinear;
                        offset = 45;
                        if (useGradient == 3)
                        {
                            CMColor tmp = backColor1.Clone();
                            backColor1 = backColor2.Clone();
                            backColor2 = tmp;
                        }
                        break;
                }
                theStructure.PlotSpecs.BackGradient = new CMGradient(backColor1, backColor2, slope, offset, style);
            }
        }

        /// <summary>
        /// BAKG card: two colours, an on flag, a 2-byte style, offset, slope and 4 skipped bytes.
        /// </summary>
        private void GetBackgroundGradient()
        {
            CMColor backColor1 = File.ReadColor();
            CMColor backColor2 = File.ReadColor();
            theStructure.PlotSpecs.UseBackGradient = File.ReadBoolean();
            CMGradientStyle gradientType = CMUtils.EnumConverter<CMGradientStyle>.ToEnum(File.ReadEndiannessUInt16());
            double offset = File.ReadEndiannessSingle();
            double slope = File.ReadEndiannessSingle();
            File.BaseStream.Position += 4; // rgbm unused in current version
            // Replaces any gradient built from a BACK card read earlier.
            theStructure.PlotSpecs.BackGradient = new CMGradient(backColor1, backColor2, slope, offset, gradientType);
        }

        private void GetBackgroundColor()
        {
            theStructure.PlotSpecs.BackColor = File.ReadColor();
        }

        /// <summary>
        /// BON7 card: for each spec, two 2-byte element symbols, a distance range, a 2-byte style,
        /// two colours and two skipped bytes.
        /// </summary>
        private void GetBondSpecs()
        {
            uint numBondSpecs = File.ReadEndiannessUInt32();
            if (numBondSpecs == 0)
                return;

            var bondSpecs = new List<CMBondSpecification>();
            for (int i = 0; i < numBondSpecs; ++i)
            {
                var bS = new CMBondSpecification();
                string fromSymbol = "??";

                ushort atomSpec1 = File.ReadEndiannessUInt16();
                // Each symbol short becomes two chars, has trailing spaces and NULs trimmed, and
                // is then passed through UTF-8 conversion.
                fromSymbol = StringUtils.ShortToTwoChars(atomSpec1);
                fromSymbol = fromSymbol.TrimEnd([' ', '\0']);
                bS.FromSymbol = StringUtils.FromUTF8(fromSymbol);

                ushort atomSpec2 = File.ReadEndiannessUInt16();
                fromSymbol = StringUtils.ShortToTwoChars(atomSpec2);
                fromSymbol = fromSymbol.TrimEnd([' ', '\0']);
                bS.ToSymbol = StringUtils.FromUTF8(fromSymbol);

                bS.MinDistance = File.ReadEndiannessSingle();
                bS.MaxDistance = File.ReadEndiannessSingle();
                bS.Style = EnumConverter<CMBondStyle>.ToEnum(File.ReadEndiannessUInt16());
                bS.Color1 = File.ReadColor();
                bS.Color2 = File.ReadColor();
                // Every spec read from the file is marked primary.
                bS.IsPrimaryBond = true;

                bondSpecs.Add(bS);

                File.BaseStream.Position += 2; // Unused shortint
            }
            // Replaces the structure's bond specs; an empty card returns early and leaves them as
            // they were.
            theStructure.BondSpecs = bondSpecs;
        }

        private void GetBondRadius()
        {
            theStructure.BondRadiusFrac = File.ReadEndiannessSingle();
            theStructure.StickRadiusFrac = File.ReadEndiannessSingle();
        }

        private void GetBSSphereRadius()
        {
            theStructure.MinBSSphereRadius = File.ReadEndiannessSingle();
            theStructure.BSSphereRadiusFrac = File.ReadEndiannessSingle();
        }

        // Load per-bond style and color (key is combination of atoms)
        private void GetCustomBonds()
        {
            // The count comes before records of at least 12 bytes each, and CheckRecordCount
            // throws before allocation when the rest of the file cannot hold that many.
            NumCustomBonds = File.ReadEndiannessUInt32();

            CheckRecordCount(NumCustomBonds, 12);
            CustomBonds = new CMCustomBond[NumCustomBonds];
            for (int i = 0; i < NumCustomBonds; ++i)
            {
                CMCustomBond c;
                c = new CMCustomBond();
                // These values are looked up as atom IDs by MakeBonds after all cards are read, so
                // CBO7 may come before or after ATO7.
                c.atomIndex1 = File.ReadEndiannessUInt32();
                c.atomIndex2 = File.ReadEndiannessUInt32();
                c.style = File.ReadEndiannessUInt16();
                c.color1 = File.ReadColor();
                c.color2 = File.ReadColor();
                CustomBonds[i] = c;
                File.BaseStream.Position += 2; // Unused shortint
            }
        }

        /// <summary>
        /// CELL card: six floats, the lengths a, b and c and then the three angles. Molecules skip
        /// all 24 bytes.
        /// </summary>
        private void GetUnitCell()
        {
            if (theStructure.IsMolecule)
            {
                File.BaseStream.Position += 24;
            }
            else // crystal
            {
                CMCrystal crystal = theStructure as CMCrystal;
                if (crystal == null)
                    throw new Exception("Structure encountered which is neither crystal nor molecule!");

                crystal.A = File.ReadEndiannessSingle();
                crystal.B = File.ReadEndiannessSingle();
                crystal.C = File.ReadEndiannessSingle();

                crystal.Alpha = File.ReadEndiannessSingle();
                crystal.Beta = File.ReadEndiannessSingle();
                crystal.Gamma = File.ReadEndiannessSingle();

                // The reciprocal cell is derived at once from the six values just set.
                crystal.CalculateReciprocalCell();
            }
        }

        /// <summary>
        /// DCUE card: a fading flag and three lower depth values. The upper values are reset to 1,
        /// so they keep a DOPC card's values only when that card comes later.
        /// </summary>
        private void GetDepthCueing()
        {
            theStructure.PlotSpecs.UseDepthFading = File.ReadBoolean();
            theStructure.PlotSpecs.DepthOpacityLower = File.ReadEndiannessSingle();
            theStructure.PlotSpecs.DepthBaseLower = File.ReadEndiannessSingle();
            theStructure.PlotSpecs.DepthPlateauLower = File.ReadEndiannessSingle();
            theStructure.PlotSpecs.DepthOpacityUpper = 1;
            theStructure.PlotSpecs.DepthBaseUpper = 1;
            theStructure.PlotSpecs.DepthPlateauUpper = 1;
        }

        /// <summary>
        /// DOPC card: the three upper depth values, overriding the reset done by DCUE.
        /// </summary>
        private void GetDepthOpacity()
        {
            theStructure.PlotSpecs.DepthOpacityUpper = File.ReadEndiannessSingle();
            theStructure.PlotSpecs.DepthBaseUpper = File.ReadEndiannessSingle();
            theStructure.PlotSpecs.DepthPlateauUpper = File.ReadEndiannessSingle();
        }

        /// <summary>
        /// The float is always read to keep the card in step, but it is stored only for crystals.
        /// </summary>
        private void GetEllipsoidProbability()
        {
            double prob = File.ReadEndiannessSingle();
            if (!theStructure.IsMolecule)
            {
                var c = (CMCrystal)theStructure;
                c.EllipsoidProbability = prob;
            }
        }

        /// <summary>
        /// The float is always read to keep the card in step, but it is stored only for crystals.
        /// </summary>
        private void GetEllipsoidSphereRadius()
        {
            double sphereRad = File.ReadEndiannessSingle();
            if (!theStructure.IsMolecule)
            {
                var c = (CMCrystal)theStructure;
                c.EllipsoidSphereRadius = sphereRad;
            }
        }

        /// <summary>
        /// ERR7 card: six cell errors, then a count and one fractional error vector per site, in
        /// site order. Molecules step over the same layout by its sizes.
        /// </summary>
        private void GetErrors()
        {
            if (theStructure.IsMolecule)
            {
                File.BaseStream.Position += 24;
                UInt32 num = File.ReadEndiannessUInt32();
                // 12 bytes per entry, the size of one three-float vector.
                File.BaseStream.Position += num * 12;
            }
            else
            {
                CMCrystal crystal = (CMCrystal)theStructure;
                crystal.SigmaA = File.ReadEndiannessSingle();
                crystal.SigmaB = File.ReadEndiannessSingle();
                crystal.SigmaC = File.ReadEndiannessSingle();
                crystal.SigmaAlpha = File.ReadEndiannessSingle();
                crystal.SigmaBeta = File.ReadEndiannessSingle();
                crystal.SigmaGamma = File.ReadEndiannessSingle();

                uint num = File.ReadEndiannessUInt32();
                for (int i = 0; i < num; ++i)
                {
                    // Indexed by position, so the count must not exceed the number of sites read
                    // from AUN7.
                    CMSite s = crystal.Sites[i];
                    s.SigmaFrac = File.ReadVector();
                }
                // Marks the crystal as carrying error values, even when the per-site count is 0.
                crystal.HasErrors = true;
            }
        }

        /// <summary>
        /// GRID card, 8 bytes: a show flag, one spare byte and 6 skipped bytes.
        /// </summary>
        private void GetGrid()
        {
            theStructure.PlotSpecs.ShowGrid = File.ReadBoolean();
            File.ReadByte(); // spare char (now grid color)
            File.BaseStream.Position += 6; // unused short, shortint, float
        }

        /// <summary>
        /// LABL card: label type and position bytes, a length-prefixed font name, and a 2-byte size
        /// that is read only to move past it.
        /// </summary>
        private void GetLabelSettings()
        {
            theStructure.AtomLabelType = EnumConverter<CMAtomLabelType>.ToEnum(File.ReadByte());
            theStructure.AtomLabelPosition = EnumConverter<CMAtomLabelPosition>.ToEnum(File.ReadByte());

            byte fontLength = File.ReadByte();
            theStructure.LabelFontName = new string(File.ReadChars(fontLength));
            // Fonts not installed on the system fall back to Arial, and the size is always set to
            // 11.
            if (!SystemFontNames.Contains(theStructure.LabelFontName))
                theStructure.LabelFontName = "Arial";
            theStructure.LabelFontSize = 11;
            double labelSize = 1.0 * File.ReadEndiannessUInt16();
        }

        private void GetLabelExtras()
        {
            // LABX card: an auto-position flag, an ignored flag and an ignored float; the size is
            // again set to 11.
            theStructure.AtomLabelAutoPosition = File.ReadBoolean();
            bool dummy = File.ReadBoolean(); // used to be a single :-/
            theStructure.LabelFontSize = 11.0f;
            File.ReadEndiannessSingle(); // was labelsize, the font size card holds the info
        }

        /// <summary>
        /// LATP card: plane indices, 12 skipped bytes, normal, intercept, 4 skipped bytes, a count
        /// of edge pairs each followed by 4 skipped bytes, then colour and transparency. For
        /// molecules everything is read and dropped.
        /// </summary>
        private void GetLatticePlane()
        {
            // load in lattice plane indices
            CMVector h = File.ReadVector();
            File.BaseStream.Position += 12; // skip ortho

            // load in lattice plane normal
            CMVector n = File.ReadVector();
            CMVector i1 = File.ReadVector();

            File.BaseStream.Position += 4; // Skip Real shift

            // for here on in we assume a crystal
            ushort num = File.ReadEndiannessUInt16();
            // Room for six edge pairs, filled up to the stored count.
            CMVector[] n1 = new CMVector[6];
            CMVector[] n2 = new CMVector[6];
            for (int i = 0; i < num; ++i)
            {
                n1[i] = File.ReadVector();
                n2[i] = File.ReadVector();
                File.BaseStream.Position += 4; // skip real shift
            }

            CMColor color = File.ReadColor();
            double transparency = File.ReadEndiannessSingle();

            if (!theStructure.IsMolecule)
            {
                var crystal = (CMCrystal)theStructure;
                var l = new CMLatticePlane();
                // The crystal holds one plane, and any earlier list is replaced.
                crystal.LatticePlanes = new List<CMLatticePlane>() { l };
                l.Indices = h;
                l.SetNormalWithFracCoordinates(n, i1);
                l.SetInterceptsWithFracCoordinates(n1, n2, num);
                // The d-spacing is computed from the plane indices through the crystal cell.
                l.DSpacing = crystal.DSpacing(h[0], h[1], h[2]);
                l.Color = color;
                // The stored transparency is inverted, so 0.25 gives an opacity of 0.75.
                l.Opacity = 1 - transparency;
            }
        }

        private void GetModelType()
        {
            theStructure.ModelType = EnumConverter<CMModelType>.ToEnum(File.ReadByte());
        }

        /// <summary>
        /// NOTE card: a char count then chars, used only when the structure has no notes yet.
        /// </summary>
        private void GetNotes()
        {
            int length = File.ReadEndiannessInt32();
            string notes = new string(File.ReadChars(length));
            if (string.IsNullOrEmpty(theStructure.Notes))
            {
                theStructure.Notes = notes;
            }
        }

        /// <summary>
        /// NOTU card: a byte count then bytes decoded with the reader's encoding, used only when
        /// the structure has no notes yet.
        /// </summary>
        private void GetUnicodeNotes()
        {
            int length = File.ReadEndiannessInt32();
            string notes = File.GetEncoding().GetString(File.ReadBytes(length));
            if (string.IsNullOrEmpty(theStructure.Notes))
            {
                theStructure.Notes = notes;
            }
        }

        /// <summary>
        /// NOTR card: always overwrites, so RTF notes win over plain or Unicode notes whatever the
        /// card order. The text is kept as RTF, unlike ReadPreviewNotes.
        /// </summary>
        private void GetRTFNotes()
        {
            int length = File.ReadEndiannessInt32();
            string notes = new string(File.ReadChars(length));
            theStructure.Notes = notes;
        }

        /// <summary>
        /// POL7 card: a count of polyhedra, each with a facet count, host atom ID, style byte and 4
        /// skipped bytes, then per facet an atom count and atom IDs.
        /// </summary>
        private void GetPolyhedra()
        {
            int number = File.ReadEndiannessInt32();
            // Each polyhedron header takes at least 13 bytes: two 4-byte numbers, the style byte
            // and the skipped int.
            CheckRecordCount(number, 13);
            var xPolys = new List<CMPolyhedron>(number);
            for (int i = 0; i < number; ++i)
            {
                // Any unresolved host or vertex ID drops that polyhedron but still consumes its
                // bytes, so the next record starts in the right place.
                bool success = true;

                int numFacets = File.ReadEndiannessInt32();
                uint number2 = File.ReadEndiannessUInt32();
                CMAtom hostAtom = GetAtomWithID(number2);
                if (hostAtom == null)
                    success = false;
                int style = File.ReadByte();
                File.BaseStream.Position += 4; // unused int

                // Each facet needs at least its own 4-byte atom count, and each atom 4 bytes.
                CheckRecordCount(numFacets, 4);
                List<List<CMAtom>> atomsList = new List<List<CMAtom>>(numFacets);

                for (int j = 0; j < numFacets; ++j)
                {
                    int numAtoms = File.ReadEndiannessInt32();
                    CheckRecordCount(numAtoms, 4);
                    if (success)
                    {
                        List<CMAtom> atoms = new(numAtoms);

                        for (int k = 0; k < numAtoms; ++k)
                        {
                            uint atomID = File.ReadEndiannessUInt32();
                            CMAtom atom = GetAtomWithID(atomID);
                            if (atom != null)
                            {
                                atoms.Add(atom);
                            }
                            else
                            {
                                // The rest of this facet is still read, and later facets of the
                                // same polyhedron are stepped over by their size.
                                success = false;
                            }
                        }
                        atomsList.Add(atoms);
                    }
                    else
                    {
                        // skip over
                        File.BaseStream.Position += 4 * numAtoms;
                    }
                }
                if (success)
                {
                    var xp = CMPolyhedron.Create(hostAtom, atomsList);

                    // A host atom with a site, as crystal atoms have, takes the site's poly style;
                    // otherwise the stored style byte is used.
                    if (hostAtom.Site != null)
                    {
                        xp.Style = hostAtom.Site.PolyStyle;
                    }
                    else
                    {
                        xp.Style = EnumConverter<CMPolyStyle>.ToEnum(style);
                    }
                    xp.ValidateStyle();
                    xPolys.Add(xp);
                }
            }
            // Replaces the structure's polyhedra, with an empty list when none resolved.
            theStructure.SetPolyhedra(xPolys);
        }

        /// <summary>
        /// PRSP card: a perspective flag and a view distance.
        /// </summary>
        private void GetPerspective()
        {
            theStructure.PlotSpecs.UsePerspective = File.ReadBoolean();
            theStructure.PlotSpecs.ViewDistance = File.ReadEndiannessSingle();
        }

        /// <summary>
        /// PRVW card: 4 skipped bytes, a width and a height read and not used, then a byte count
        /// and image bytes. These are decoded as a bitmap and kept as the structure's preview.
        /// </summary>
        private void GetPreview()
        {
            // Thumbnail image
            File.ReadBytes(4); // BMP
            int previewWidth = File.ReadEndiannessInt32();
            int previewHeight = File.ReadEndiannessInt32();
            uint num = File.ReadEndiannessUInt32();
            if (num == 0)
                return;
            byte[] previewImageData = File.ReadBytes((int)num);
            var xImage = new BitmapImage();
            xImage.BeginInit();
            xImage.StreamSource = new MemoryStream(previewImageData);
            xImage.EndInit();
            theStructure.PreviewImage = new CMImage(ImageUtils.BitmapImage2Bitmap(xImage));
            // The flag is cleared because the preview came from the file.
            theStructure.PreviewImageNeedsUpdate = false;
        }

        /// <summary>
        /// RAN7 card: six floats as min/max pairs per axis, X then Y then Z. Example: -0.5, 1.5, 0,
        /// 1, 0, 1 gives min (-0.5, 0, 0) and max (1.5, 1, 1). Molecules skip all 24 bytes.
        /// </summary>
        private void GetRange()
        {
            if (theStructure.IsMolecule)
            {
                // Reading is sufficient; no need to use result.
                File.BaseStream.Position += 24;
            }
            else
            {
                CMCrystal crystal = (CMCrystal)theStructure;
                CMVector min = new ();
                CMVector max = new ();
                min.X = File.ReadEndiannessSingle();
                max.X = File.ReadEndiannessSingle();
                min.Y = File.ReadEndiannessSingle();
                max.Y = File.ReadEndiannessSingle();
                min.Z = File.ReadEndiannessSingle();
                max.Z = File.ReadEndiannessSingle();
                crystal.RangeMin = min;
                crystal.RangeMax = max;
            }
        }

        /// <summary>
        /// ATO7 card: a total count; for crystals, the atoms-in-cell count and 12 skipped bytes;
        /// then per atom its ID, site number, sphere number, flag byte, fractional coordinates and
        /// bond list.
        /// </summary>
        private void GetAtoms()
        {
            // Total number of atoms in cell and site info
            int atomCount = File.ReadEndiannessInt32(); // NB I don't trust this
            if (!theStructure.IsMolecule)
            {
                int numAtomsInCell = File.ReadEndiannessInt32();
                (theStructure as CMCrystal).NumAtomsInCell = numAtomsInCell;
                File.BaseStream.Position += 12; // unused int and 2 doubles
            }

            // Save off atom data locally
            CheckRecordCount(atomCount, 29);
            var atomData = new AtomData[atomCount];
            MaxAtomID = 0;

            for (int j = 0; j < atomCount; ++j)
            {
                // Stops the card early if the stream position has moved past its end.
                if (File.BaseStream.Position > File.BaseStream.Length)
                    return;

                AtomData theAtom;
                theAtom = new AtomData();
                theAtom.atomID = File.ReadEndiannessUInt32();
                if (theAtom.atomID > MaxAtomID)
                    MaxAtomID = theAtom.atomID;

                theAtom.siteID = File.ReadEndiannessUInt32();
                theAtom.sphereID = File.ReadEndiannessUInt32();
                // Flag bits: 1 is visible, 2 is show label, 4 is selected. Example: 5 gives a
                // visible, selected atom without a label.
                byte theByte = File.ReadByte();
                theAtom.visible = (theByte & 1) > 0;
                theAtom.showLabel = (theByte & 2) > 0;
                theAtom.selected = (theByte & 4) > 0;
                float x = File.ReadEndiannessSingle();
                float y = File.ReadEndiannessSingle();
                float z = File.ReadEndiannessSingle();
                theAtom.fracCoordinates = new CMVector(x, y, z);
                int numBonds = File.ReadEndiannessInt32();
                theAtom.numBonds = (uint)numBonds;
                // Bond entries are partner atom IDs, resolved further down once every atom exists.
                if (numBonds > 0)
                {
                    CheckRecordCount(numBonds, 4);
                    theAtom.bonds = new uint[numBonds];
                    for (int m = 0; m < numBonds; ++m)
                    {
                        theAtom.bonds[m] = File.ReadEndiannessUInt32();
                    }
                }
                else
                    theAtom.bonds = null;

                atomData[j] = theAtom;
            }

            // Build reverse lookup table
            List<CMAtom> atoms = new List<CMAtom>(atomCount);
            // Index of the last atom in this card.
            MaxAtomIndex = atomCount - 1;
            AtomNumber = [];
            for (int j = 0; j < atomCount; ++j)
            {
                atoms.Add(null);
            }

            // retrieve simple values first
            CMMatrix oriMat = theStructure.OriMat;
            bool isMolecule = theStructure.IsMolecule;

            // Atoms are built in record order, with cartesian coordinates from OriMat, so a VIEW
            // card must come before ATO7 for them to use its orientation.
            for (int j = 0; j < atomCount; ++j)
            {
                CMAtom atom = CMAtom.CreateEmtpy();
                atoms[j] = atom;

                AtomData anAtom = atomData[j];
                atom.Visible = anAtom.visible;
                atom.ShowLabel = anAtom.showLabel;
                atom.Selected = anAtom.selected;

                atom.OrthoCoordinates = CMMatrixMath.MultiplyVector(oriMat, anAtom.fracCoordinates);
                // Molecules keep the transformed vector in both coordinate fields.
                if (isMolecule)
                    atom.FracCoordinates = atom.OrthoCoordinates;
                else
                    atom.FracCoordinates = anAtom.fracCoordinates;
            }
            theStructure.SetAtoms(atoms);
            // Filled after SetAtoms from the structure's list at the same positions, so bond
            // partners stored later in the file can be found in the next loop.
            for (int j = 0; j < atomCount; ++j)
            {
                AtomNumber[atomData[j].atomID] = theStructure.Atoms[j];
            }

            // Starts at the lowest float, so after the loop it holds the highest z of any visible
            // atom with a site.
            float zVal = float.MinValue;
            // retrieve more complex values: site and sphere data
            int k = 0;
            foreach (CMAtom atom in theStructure.Atoms)
            {
                AtomData anAtom = atomData[k++];
                // The site number indexes the AUN7 list, so that card must come before ATO7.
                CMSite site = Sites[(int)anAtom.siteID];
                if (site != null)
                {
                    // respect the plot visibility
                    if (!site.Visible)
                        atom.Visible = false;

                    // retrieve style for atom type from site
                    atom.SphereStyle = site.SphereStyle;
                    atom.PolyStyle = CMPolyhedron.ValidatePolyStyle(site.PolyStyle);
                    atom.EllipsoidStyle = site.EllipsoidStyle;
                    atom.PlotEllipsoidAsSphere = site.PlotEllipsoidAsSphere;

                    // Molecule atoms copy occupants and label because molecule sites are dropped
                    // at the end; crystal atoms keep a reference to their site instead.
                    if (theStructure.IsMolecule)
                    {
                        atom.Occupants = site.Occupants;
                        atom.Label = site.Label;
                    }
                    else
                    {
                        atom.Site = site;
                    }

                    // add to sphere wants list
                    SphereIndices[atom] = anAtom.sphereID;

                    // add bond IDs to reconstruct later
                    if (anAtom.numBonds > 0 && anAtom.bonds != null)
                    {
                        // Unresolved partner IDs are dropped, and an atom with no resolved
                        // partners gets no entry.
                        var atomsList = new List<CMAtom>((int)anAtom.numBonds);
                        for (int n = 0; n < anAtom.numBonds; ++n)
                        {
                            UInt32 atomID = anAtom.bonds[n];
                            CMAtom bondMate = GetAtomWithID(atomID);
                            if (bondMate != null)
                                atomsList.Add(bondMate);
                        }
                        if (atomsList.Count > 0)
                        {
                            AtomToNeighboursArray.Add(atom, atomsList);
                        }
                    }

                    // Find max z-value for enclosing structure clipping planes
                    if (atom.Visible)
                    {
                        if (atom.OrthoCoordinates.Z > zVal)
                            zVal = (float)atom.OrthoCoordinates.Z;
                    }
                }
            }
            // AtomZMin lies MaxDim below the highest visible atom, using MaxDim from an earlier
            // SCAL card if there was one. Example: a top z of 4.0 with MaxDim 10 gives 4.0 and
            // -6.0.
            theStructure.AtomZMax = zVal;
            theStructure.AtomZMin = theStructure.AtomZMax - theStructure.MaxDim;

            // For molecules the sites are released once their data has been copied to the atoms.
            if (theStructure.IsMolecule)
                Sites = null; // not needed / invalid
        }

        /// <summary>
        /// AUEL card: a count, then 32-byte records holding a style, a type, an isotropic U and six
        /// tensor components.
        /// </summary>
        private void GetEllipsoids()
        {
            // Read all data first
            int num = File.ReadEndiannessInt32();
            // Each record takes 32 bytes: two 2-byte numbers and seven floats.
            CheckRecordCount(num, 32);
            LegacyADPRec[] recs = new LegacyADPRec[num];
            for (int i = 0; i < num; ++i)
            {
                if (File.BaseStream.Position > File.BaseStream.Length)
                    return;

                recs[i].style = File.ReadEndiannessUInt16();
                recs[i].type = File.ReadEndiannessUInt16();
                recs[i].uIso = File.ReadEndiannessSingle();
                recs[i].u1 = File.ReadEndiannessSingle();
                recs[i].u2 = File.ReadEndiannessSingle();
                recs[i].u3 = File.ReadEndiannessSingle();
                recs[i].u4 = File.ReadEndiannessSingle();
                recs[i].u5 = File.ReadEndiannessSingle();
                recs[i].u6 = File.ReadEndiannessSingle();
            }

            // Molecules read and discard the records.
            if (!theStructure.IsMolecule)
            {
                var crystal = (CMCrystal)theStructure;
                CMSite[] sites = crystal.Sites.ToArray();
                if (sites == null)
                {
                    throw new Exception("Error retrieving crystal sites for ellipsoid creation");
                }
                // Records must match the AUN7 sites one for one; a mismatch throws, which ends
                // card reading in LoadCrystal.
                if (num != sites.Count())
                {
                    throw new Exception("Number of saved ellipsoids does not match number of saved sites");
                }

                bool wasBroken = false;
                for (int i = 0; i < num; ++i)
                {
                    CMSite site = sites[i];
                    site.EllipsoidStyle = (CMEllipsoidStyle)recs[i].style;

                    CMMatrix tensor = CMMatrixMath.CMTensorFromComponents(recs[i].u1, recs[i].u2, recs[i].u3, recs[i].u4, recs[i].u5, recs[i].u6);

                    // check versus old bug in u3, 1-1 component
                    if (recs[i].type == 3 || recs[i].type == 2) // aniso ellipsoid or crystal tensor
                    {
                        // An invalid anisotropic tensor is downgraded to type 0, so that site gets
                        // no ellipsoid, and a single alert is shown after the loop.
                        if (!CMAnisotropicThermalEllipsoid.IsTensorValid(tensor))
                        {
                            wasBroken = true;
                            recs[i].type = 0;
                        }
                    }

                    CMThermalEllipsoid ellipsoid = null;

                    // Type 1 is isotropic from uIso, type 3 a cartesian tensor used as is, and
                    // type 2 a tensor combined with the reciprocal axes of the cell; 0 and other
                    // types give no ellipsoid.
                    switch (recs[i].type)
                    {
                        case 0: // None
                            break;
                        case 1: // UIso
                            ellipsoid = CMThermalEllipsoid.CreateUIso(recs[i].uIso);
                            break;
                        case 3: // "Cartesian Tensor)
                            ellipsoid = CMAnisotropicThermalEllipsoid.Create(tensor);
                            break;
                        case 2: // Crystal Tensor
                            ellipsoid = CMAnisotropicThermalEllipsoid.Create(tensor, crystal.AStar, crystal.BStar, crystal.CStar);
                            break;
                        default:
                            break; // we ignore crystal tensors (= type 4)
                    }
                    if (ellipsoid != null)
                    {
                        site.ThermalEllipsoid = ellipsoid;
                        // Called for every site that receives an ellipsoid.
                        crystal.VerifyHasEllipsoids();
                    }
                }
                if (wasBroken)
                {
                    ShowAlert("Error in atomic displacement parameters!", "This structure has been saved with one or more invalid atomic displacement parameters. These data have been discarded for the relevant sites. Please edit this structure in ZalsaTor to review the problem.");
                }
            }
        }

        /// <summary>
        /// AUES card: a count, then site numbers whose ellipsoids are drawn as spheres.
        /// </summary>
        private void GetEllipsoidsAsSpheres()
        {
            int num = File.ReadEndiannessInt32();
            CheckRecordCount(num, 4);
            uint[] theSites = new uint[num];
            for (int i = 0; i < num; ++i)
            {
                theSites[i] = File.ReadEndiannessUInt32();
            }

            if (!theStructure.IsMolecule)
            {
                CMCrystal crystal = (CMCrystal)theStructure;

                for (int i = 0; i < num; ++i)
                {
                    // The first out-of-range number stops the rest of the list, leaving the sites
                    // marked before it.
                    if (theSites[i] >= crystal.Sites.Count)
                    {
                        Logger.Instance.Debug("Invalid siteID detected at getEllipsoidsAsSpheresForStructure");
                        return;
                    }
                    
                    CMSite site = crystal.Sites.ElementAt((int)theSites[i]);

                    if (site != null)
                    {
                        site.PlotEllipsoidAsSphere = true;
                    }
                }
            }
        }

        /// <summary>
        /// FMAP card: the tag, a 2-byte count and one 4-byte offset per card. It fails on a wrong
        /// tag or when reading runs past the end. Example: count 3 reads 12 bytes of offsets.
        /// </summary>
        private bool GetFileMap()
        {
            string fmap = new string(File.ReadChars(4));
            if (fmap != "FMAP")
            {
                return false;
            }

            // Read offsets for all RDL structures
            FileMap = [];
            // The count is a ushort, so the map holds at most 65535 offsets.
            ushort num = File.ReadEndiannessUInt16();
            for (int i = 0; i < num; ++i)
            {
                FileMap.Add(File.ReadEndiannessUInt32());

                if (File.BaseStream.Position > File.BaseStream.Length)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// SCAL card: MaxDim, 4 skipped bytes and the plot centre vector; MaxDim later sets
        /// AtomZMin in GetAtoms.
        /// </summary>
        private void GetPlotCentre()
        {
            theStructure.MaxDim = File.ReadEndiannessSingle();
            File.BaseStream.Position += 4; // Skip pad
            theStructure.PlotCentre = File.ReadVector();
        }

        /// <summary>
        /// REND card: light direction, ambient and point intensities, three reflectivities, a frame
        /// style byte and one skipped byte. Spotlights 2 to 4 are always turned off.
        /// </summary>
        private void GetRendering()
        {
            theStructure.PlotSpecs.LightDirection1 = File.ReadVector();
            theStructure.PlotSpecs.AmbientIntensity = File.ReadEndiannessSingle();
            theStructure.PlotSpecs.PointIntensity1 = File.ReadEndiannessSingle();
            theStructure.PlotSpecs.UseSpotlight2 = false;
            theStructure.PlotSpecs.UseSpotlight3 = false;
            theStructure.PlotSpecs.UseSpotlight4 = false;
            theStructure.AtomReflectivity = File.ReadReflectivity();
            theStructure.BondReflectivity = File.ReadReflectivity();
            theStructure.PolyReflectivity = File.ReadReflectivity();
            theStructure.PolyFrameStyle = EnumConverter<CMPolyFrameStyle>.ToEnum(File.ReadByte());
            File.BaseStream.Position += 1; // unused byte
        }

        /// <summary>
        /// Reads 8 skipped bytes and then a float scale.
        /// </summary>
        private void GetScale()
        {
            File.BaseStream.Position += 8; // 2 doubles (legacy SGPlotSpecs->ModelXCen/ModelYCen)
            theStructure.PlotSpecs.Scale = File.ReadEndiannessSingle();
        }

        /// <summary>
        /// SPH7 card: for each sphere, 2 skipped bytes, a style byte, a float radius and a colour;
        /// the position in the list is the sphere number.
        /// </summary>
        private void GetSpheres()
        {
            Spheres = [];
            uint numSpheres = File.ReadEndiannessUInt32();
            for (int i = 0; i < numSpheres; ++i)
            {
                File.BaseStream.Position += 2; // gap
                CMSphereStyle style = (CMSphereStyle)File.ReadByte();
                double radius = File.ReadEndiannessSingle();
                CMColor color = File.ReadColor();
                var sphere = new CMSphere(color, radius, style);
                Spheres.Add(sphere);
            }
        }

        /// <summary>
        /// STER card: mode 1 turns stereo off, 2 selects red-blue, and any other value selects a
        /// stereo pair. Separation and standout are always read.
        /// </summary>
        private void GetStereo()
        {
            int mode = File.ReadByte();
            if (mode == 1) // was named kStereoModeNone
            {
                theStructure.PlotSpecs.UseStereo = false;
            }
            else
            {
                theStructure.PlotSpecs.UseStereo = true;
                if (mode == 2)
                    theStructure.PlotSpecs.StereoMode = CMStereoMode.kStereoModeRedBlue;
                else
                    theStructure.PlotSpecs.StereoMode = CMStereoMode.kStereoModeStereoPair;
            }
            theStructure.PlotSpecs.StereoSeparation = File.ReadEndiannessSingle();
            theStructure.PlotSpecs.StereoStandout = File.ReadEndiannessSingle();
        }

        /// <summary>
        /// SURF card: a show flag, a style byte, a float choosing the surface type, a colour flag,
        /// a colour, an opacity and a reflectivity.
        /// </summary>
        private void GetSurface()
        {
            theStructure.ShowSurface = File.ReadBoolean();

            // Bytes 1 and 2 give dots; 3 and any other value give a smooth surface.
            switch (File.ReadByte())
            {
                case 1:
                case 2:
                    theStructure.SurfaceStyle = CMSurfaceStyle.kSurfaceStyleDots;
                    break;
                case 3:
                default:
                    theStructure.SurfaceStyle = CMSurfaceStyle.kSurfaceStyleSmooth;
                    break;
            }

            float dummyFloat = File.ReadEndiannessSingle();
            // Values above 1 select van der Waals: 1.2 gives van der Waals, and 1.0 gives space
            // filling.
            if (dummyFloat > 1)
                theStructure.SurfaceType = CMSurfaceType.kSurfaceTypeVanDerWaals;
            else
                theStructure.SurfaceType = CMSurfaceType.kSurfaceTypeSpaceFilling;

            theStructure.UseSurfaceColor = File.ReadBoolean();
            theStructure.SurfaceColor = File.ReadColor();
            theStructure.SurfaceOpacity = File.ReadEndiannessSingle();
            theStructure.SurfaceReflectivity = File.ReadReflectivity();
        }

        /// <summary>
        /// SYMM card: a 21-char symbol, a lattice char, an origin vector, a 2-byte count and 4-byte
        /// encoded operators. Molecules return before reading anything.
        /// </summary>
        private void GetSymmetry()
        {
            if (theStructure.IsMolecule) // just annoying :_(... I'd like the structure class to do this.
                return;
            CMCrystal crystal = theStructure as CMCrystal;
            if (crystal == null)
                throw new Exception("Structure encountered which is neither crystal nor molecule!");

            Int16 numSymmGen = 0;

            UInt32 symmetrySpecUInt;
            char[] symmetrySpecChar = new char[32];

            string symbol = new string(File.ReadChars(21));
            // The symbol is the text before the first NUL of the 21 chars.
            crystal.SpaceGroupSymbol = symbol.Substring(0, symbol.IndexOf('\0'));
            crystal.LatticeType = File.ReadChar();

            CMVector originChoice = new CMVector(File.ReadEndiannessSingle(), File.ReadEndiannessSingle(), File.ReadEndiannessSingle());

            // Inferred background setting (if original origin shift has been altered set origin choice to -1)
            crystal.OriginChoice = CMSpaceGroups.GetSavedSGOriginChoice(crystal.SpaceGroupSymbol, ref originChoice);
            // The lookup may adjust the vector through ref, and the adjusted vector becomes the
            // origin shift.
            crystal.OriginShift = new CMVector(originChoice[0], originChoice[1], originChoice[2]);

            numSymmGen = File.ReadEndiannessInt16();
            if (numSymmGen > 0)
            {
                for (int i = 0; i < numSymmGen; ++i)
                {
                    symmetrySpecUInt = File.ReadEndiannessUInt32();
                    // Each operator is decoded into the 32-char buffer and then parsed as a
                    // symmetry operator.
                    CMSpaceGroups.DecodeSymmCard(symmetrySpecUInt, ref symmetrySpecChar);
                    string decoded = new string(symmetrySpecChar);
                    CMSymmetryOperator gep = new CMSymmetryOperator(decoded);
                    crystal.Geps.Add(gep);
                }

                // The 21-char read is never empty, so this comes down to a NUL first char. In that
                // case centring operators are added and the group is detected from the operators.
                if (string.IsNullOrEmpty(symbol) || symbol[0] == 0) // new file format doesn't need the following (we get the symmetry gens directly)
                {
                    crystal.AppendLatticeCentringGeps();
                    crystal.DetectSpaceGroup();
                }
            }
            else // ... as does the following
            {
                // With no stored operators, a named space group generates its own.
                if (!string.IsNullOrEmpty(crystal.SpaceGroupSymbol))
                {
                    crystal.GenerateGEPs();
                }
            }
        }

        /// <summary>
        /// TBXU card: a 2-byte count, each entry a type byte then its record. Type 1 is text with
        /// an optional leader line, 2 is a line, and 3 is a scale bar read as a line; other types
        /// read only the type byte.
        /// </summary>
        private void GetAnnotations()
        {
            // The graph view's current size is used later to place leader lines relative to the
            // text frame.
            Size size = (Application.Current.MainWindow as MainWindow).GraphView.RenderSize;
            int number = File.ReadEndiannessInt16();
            if (number == 0)
                return;
            
            List<CMAnnotation> annotations = new (number);

            for (int i = 0; i < number; ++i)
            {
                byte tbType = File.ReadByte();
                switch (tbType)
                {
                    case 1:
                        annotations.AddRange(GetArrayWithTextAndLineAnnotations(size));
                        break;
                    case 2:
                        annotations.Add(GetLineAnnotation());
                        break;
                    case 3:
                        annotations.Add(GetLineAnnotationFromScalebar());
                        break;
                }
            }

            // Replaces the structure's annotations; a zero count returns early and leaves them as
            // they were.
            theStructure.Annotations = annotations;
        }

        /// <summary>
        /// Reads one text-block record and returns the text annotation, preceded by its leader line
        /// when the record has one.
        /// </summary>
        private List<CMAnnotation> GetArrayWithTextAndLineAnnotations(Size graphSize)
        {
            int len;
            string fontName = null;
            TextAlignment textAlign = TextAlignment.Left;

            // Text Annotation
            var textAnnotation = new CMAnnotationText() { IsNew = false };
            textAnnotation.Selected = File.ReadBoolean();
            File.ReadBoolean(); // ignored UseLine
            File.BaseStream.Position += 1; // colorMode
            textAnnotation.StrokeColor = File.ReadColor();
            textAnnotation.FillColor = File.ReadColor();
            // The label colour is a copy of the stroke colour.
            CMColor labelColor = textAnnotation.StrokeColor.Clone();

            // Formats below 8 store a 2-byte field here. From format 8 on, it is a count of 2-byte
            // units followed by the font name, decoded with the reader's encoding.
            if (FileFormat < 8)
            {
                File.BaseStream.Position += 2; // shortInt
            }
            else
            {
                len = File.ReadEndiannessInt16(); // shortInt
                if (len > 0)
                {
                    fontName = File.GetEncoding().GetString(File.ReadBytes(len * 2));
                }
            }

            File.BaseStream.Position += 2; // size [must do as two bytes as CdxFont only retains current size, wheras this byte value is actually the font index]

            short fontSize = File.ReadEndiannessInt16();

            int dummy;
            // Alignment 1 is left, 2 centre, 3 right and 4 justify; other values fall back to
            // left.
            switch (dummy = File.ReadEndiannessInt16())
            {
                case 1:
                    textAlign = TextAlignment.Left;
                    break;
                case 2:
                    textAlign = TextAlignment.Center;
                    break;
                case 3:
                    textAlign = TextAlignment.Right;
                    break;
                case 4:
                    textAlign = TextAlignment.Justify;
                    break;
                default:
                    textAlign = TextAlignment.Left; // originally kLeftText
                    break;
            }
            textAnnotation.DrawFrame = File.ReadBoolean();
            textAnnotation.FillFrame = File.ReadBoolean();

            File.BaseStream.Position += 1; // unused byte

            File.BaseStream.Position += 1; // line weight (byte)

            File.BaseStream.Position += 4; // unused int

            bool showLine = File.ReadBoolean(); // do not immediately construct CDXCdxLine as may not want one...
            bool manualPos = File.ReadBoolean();
            byte lineFrom = File.ReadByte();

            // Line (optional)
            CMAnnotationLine lineAnnotation = null;
            // The line part is an arrow byte plus four floats, 17 bytes, and is stepped over whole
            // when no line is shown.
            if (showLine)
            {
                lineAnnotation = new ();
                lineAnnotation.LineWidth = 1;
                lineAnnotation.StrokeColor = textAnnotation.StrokeColor.Clone();
                byte arrowState = File.ReadByte();
                // Arrow byte: 0 is none, 1 tip A only, 2 both tips.
                switch (arrowState)
                {
                    case 0:
                        lineAnnotation.HasArrowA = false;
                        lineAnnotation.HasArrowB = false;
                        break;
                    case 1:
                        lineAnnotation.HasArrowA = true;
                        lineAnnotation.HasArrowB = false;
                        break;
                    case 2:
                        lineAnnotation.HasArrowA = true;
                        lineAnnotation.HasArrowB = true;
                        break;
                }

                // Stored positions from 0 to 1 map to -1 to 1: x becomes 2x - 1 and y becomes 2y -
                // 1, so (0.25, 0.75) gives (-0.5, 0.5).
                lineAnnotation.TipA = new Point((2 * File.ReadEndiannessSingle()) - 1, -((-2 * File.ReadEndiannessSingle()) + 1));
                lineAnnotation.TipB = new Point((2 * File.ReadEndiannessSingle()) - 1, -((-2 * File.ReadEndiannessSingle()) + 1));
            }
            else
            {
                File.BaseStream.Position += 17;
            }

            Point l_RelCen = new Point((2 * File.ReadEndiannessSingle()) - 1, -((-2 * File.ReadEndiannessSingle()) + 1));
            textAnnotation.RelCen = l_RelCen;
            Point center = l_RelCen;

            // Frame size in pixels, two 2-byte values.
            Size frameSize = new Size(1 * File.ReadEndiannessInt16(), 1 * File.ReadEndiannessInt16());
            textAnnotation.FrameSize = frameSize;
            textAnnotation.ManualWidth = true;

            // Textblock text
            len = File.ReadEndiannessInt32();
            // The length counts 2-byte units, decoded with the reader's encoding.
            string text = File.GetEncoding().GetString(File.ReadBytes(len * 2));

            if (lineAnnotation != null)
            {
                // Without manual placement, TipB snaps to one of nine points on the text frame.
                if (!manualPos)
                {
                    // The frame size is scaled into the same -1 to 1 units, so a 100-pixel frame
                    // in a 400-pixel view is 0.5 wide.
                    Size normSize = new Size(2 * frameSize.Width / graphSize.Width, 2 * frameSize.Height / graphSize.Height);

                    // Values 1 to 3 use the left edge, 4 to 6 the centre column and 7 to 9 the
                    // right edge; within each group come lower y, centre, then higher y. Example:
                    // lineFrom 1 with centre (0, 0) and normSize (0.5, 0.2) gives (-0.25, -0.1).
                    switch (lineFrom)
                    {
                        case 1:
                            lineAnnotation.TipB = new Point(center.X - (0.5 * normSize.Width), center.Y - (0.5 * normSize.Height));
                            break;
                        case 2:
                            lineAnnotation.TipB = new Point(center.X - (0.5 * normSize.Width), center.Y);
                            break;
                        case 3:
                            lineAnnotation.TipB = new Point(center.X - (0.5 * normSize.Width), center.Y + (0.5 * normSize.Height));
                            break;
                        case 4:
                            lineAnnotation.TipB = new Point(center.X, center.Y - (0.5 * normSize.Height));
                            break;
                        case 5:
                            lineAnnotation.TipB = center;
                            break;
                        case 6:
                            lineAnnotation.TipB = new (center.X, center.Y + (0.5 * normSize.Height));
                            break;
                        case 7:
                            lineAnnotation.TipB = new (center.X + (0.5 * normSize.Width), center.Y - (0.5 * normSize.Height));
                            break;
                        case 8:
                            lineAnnotation.TipB = new(center.X + (0.5 * normSize.Width), center.Y);
                            break;
                        case 9:
                        default:
                            lineAnnotation.TipB = new Point(center.X + (0.5 * normSize.Width), center.Y + (0.5 * normSize.Height));
                            break;
                    }
                }
            }

            // Font Settings
            var font = new CMFont(fontName)
            {
                Size = fontSize,
                Color = labelColor.ToColor() // originally got converted to CGColor, not sure how they got back to a CMColor
            };
            // The same font object also styles the RTF document built below.
            textAnnotation.Font = font;

            // Create text
            using (MemoryStream mem = new MemoryStream())
            using (StreamReader reader = new StreamReader(mem))
            {
                // The text is placed in a FlowDocument with the font, colour and alignment, saved
                // as RTF into memory, and read back as the annotation text.
                FlowDocument fDoc = new FlowDocument();

                fDoc.FontFamily = font.FontFamily;
                fDoc.FontSize = font.Size;
                fDoc.FontStretch = font.Typeface.Stretch;
                fDoc.FontStyle = font.Typeface.Style;
                fDoc.FontWeight = font.Typeface.Weight;
                fDoc.Foreground = new SolidColorBrush(font.Color);
                fDoc.TextAlignment = textAlign;

                Paragraph p = new Paragraph(new Run(text));
                fDoc.Blocks.Add(p);

                TextRange textRange = new TextRange(fDoc.ContentStart, fDoc.ContentEnd);
                textRange.Save(mem, DataFormats.Rtf);

                // Rewinds because Save leaves the stream at its end.
                reader.BaseStream.Seek(0, System.IO.SeekOrigin.Begin);
                textAnnotation.Text = reader.ReadToEnd();
            }

            // Add to graph notes
            if (lineAnnotation != null)
                return [lineAnnotation, textAnnotation];
            else
                return [textAnnotation];
        }

        /// <summary>
        /// Reads a type 2 line record: flags, stroke colour, arrow byte, 5 skipped bytes and two
        /// tip points.
        /// </summary>
        private CMAnnotationLine GetLineAnnotation()
        {
            var a = new CMAnnotationLine();

            a.LineWidth = 1;
            a.Selected = File.ReadBoolean();
            File.ReadBoolean(); // ignored UseLine
            File.BaseStream.Position += 1; // used to be colorMode, now Line Position
            a.StrokeColor = File.ReadColor();

            byte arrowState = File.ReadByte();
            // Here 1 means tip A only.
            switch (arrowState)
            {
                case 0:
                    a.HasArrowA = false;
                    a.HasArrowB = false;
                    break;
                case 1:
                    a.HasArrowA = true;
                    a.HasArrowB = false;
                    break;
                case 2:
                    a.HasArrowA = true;
                    a.HasArrowB = true;
                    break;
            }

            File.BaseStream.Position += 1; // Line Weight
            File.BaseStream.Position += 4; // unused int

            // A legacy line was always diagonal top-left to bottom-right. Suffices to load TipA, TipB.

            // Convert legacy line coordinates into cartesian coords as used in the Graph
            Point a_1 = new Point((2 * File.ReadEndiannessSingle()) - 1, -((-2 * File.ReadEndiannessSingle()) + 1));
            // Same mapping as for text annotations, each coordinate v becoming 2v - 1.
            a.TipA = a_1;
            a.TipB = new Point((2 * File.ReadEndiannessSingle()) - 1, -((-2 * File.ReadEndiannessSingle()) + 1));

            return a;
}

        /// <summary>
        /// Reads a type 3 scale-bar record and keeps only its line: flags, two colours, a font
        /// field, 7 skipped bytes, an arrow byte, 5 skipped bytes and two points.
        /// </summary>
        private CMAnnotationLine GetLineAnnotationFromScalebar()
        {
            var line = new CMAnnotationLine();
            line.LineWidth = 1;
            line.Selected = File.ReadBoolean();
            File.ReadBoolean(); // ignored UseLine
            File.BaseStream.Position += 1; // used to be colorMode
            line.StrokeColor = File.ReadColor();
            line.FillColor = File.ReadColor();

            // Font attribute
            if (FileFormat < 8)
            {
                File.BaseStream.Position += 2; // shortInt
            }
            else
            {
                // From format 8 on, the font name's 2-byte units are skipped without decoding.
                int len = File.ReadEndiannessInt16(); // shortInt
                File.BaseStream.Position += 2 * len;
            }

            File.BaseStream.Position += 7; // size_[must do as two bytes as CDXFont only retains current size, wheras this byte value is actually the font index], LinePosition, LineWeight, Style, shortInt, Attrbits

            // Here 1 means tip B only, unlike plain line records, where 1 is tip A.
            byte arrowState = File.ReadByte();
            switch (arrowState)
            {
                case 0:
                    line.HasArrowA = false;
                    line.HasArrowB = false;
                    break;
                case 1:
                    line.HasArrowA = false;
                    line.HasArrowB = true;
                    break;
                case 2:
                    line.HasArrowA = true;
                    line.HasArrowB = true;
                    break;
            }

            File.BaseStream.Position += 1; // alignment

            File.BaseStream.Position += 4; // unused int

            // A legacy line was always diagonal top-left to bottom-right. Suffices to load TipA, TipB.

            // Convert legacy line coordinates into cartesian coords as used in the Graph
            line.TipA = new Point(File.ReadEndiannessSingle(), -File.ReadEndiannessSingle());
            // Scale-bar points are used as stored, with y negated and without the 2v - 1 mapping,
            // so (0.3, 0.4) gives (0.3, -0.4).
            line.TipB = new (File.ReadEndiannessSingle(), -File.ReadEndiannessSingle());

            return line;
        }

        /// <summary>
        /// UCEL card: five flags, a line width and a colour. Molecules skip 15 bytes.
        /// </summary>
        private void GetUnitCellFrame()
        {
            if (theStructure.IsMolecule)
            {
                File.BaseStream.Position += 15;
            }
            else
            {
                CMCrystal crystal = (CMCrystal)theStructure;
                // An existing frame is reused, and only the fields read here are changed.
                if (crystal.CellFrame == null)
                    crystal.CellFrame = new CMUnitCellFrame();
                CMUnitCellFrame frame = crystal.CellFrame;
                frame.Show = File.ReadBoolean();
                frame.Single = File.ReadBoolean();
                bool useDashedOutline = File.ReadBoolean();
                if (useDashedOutline)
                    frame.Style = CMCellFrameStyle.kCellFrameStyleDashed;
                else
                    frame.Style = CMCellFrameStyle.kCellFrameStyleSolid;
                frame.UseOverlapCorrection = File.ReadBoolean();
                // Always turned on, whatever the file holds.
                frame.EmphasizeFrontEdges = true;
                frame.ShowLabels = File.ReadBoolean();
                frame.LineWidth = File.ReadEndiannessSingle();
                frame.LineColor = File.ReadColor();
            }
        }

        /// <summary>
        /// VIEW card: three skipped floats, then a 3x3 orientation matrix read row by row.
        /// </summary>
        private void GetView()
        {
            File.ReadEndiannessSingle(); // was scale / unused in new RDL format
            File.ReadEndiannessSingle(); // was modelCentreX / unused in new RDL format
            File.ReadEndiannessSingle(); // was modelCentreY / unused in new RDL format
            CMMatrix o = new CMMatrix();

            for (int i = 0; i < 3; ++i)
            {
                for (int j = 0; j < 3; ++j)
                {
                    o.Matrix[i, j] = File.ReadEndiannessSingle();
                }
            }
            CMMatrix oi;
            // ViewDn is the inverse orientation applied to (0, 0, -1).
            CMMatrixMath.Invert(o, out oi);
            CMVector w = new CMVector(0, 0, -1);
            CMVector v = CMMatrixMath.MultiplyVector(oi, w);
            theStructure.ViewDn = v;
            // GetAtoms, GetAtomVectors and GetPrincipalAxes read this matrix, so VIEW must come
            // before those cards to affect them.
            theStructure.OriMat = o;
        }

        /// <summary>
        /// The keys are both sites and atoms. A sphere number beyond the SPH7 list leaves that
        /// entry unchanged.
        /// </summary>
        private void MakeAtoms()
        {
            foreach (CMAtomDescriptor atom in SphereIndices.Keys)
            {
                uint index = SphereIndices[atom];
                if (index < Spheres.Count)
                {
                    CMSphere sphere = Spheres[(int)index];
                    atom.Color = sphere.Color;
                    atom.SphereStyle = sphere.SphereStyle;
                    atom.Radius = sphere.Radius;
                    atom.PlotRadius = sphere.Radius;
                }
            }

            // Released once applied; GetAsymmetricUnit and GetAtoms write into this map, so they
            // must not run after this point.
            SphereIndices = null;

            foreach (CMAtom atom in theStructure.Atoms)
            {
                // Each atom gets its own copy of the structure's atom reflectivity.
                atom.Reflectivity = theStructure.AtomReflectivity.Clone();
            }
        }

        /// <summary>
        /// Builds custom bonds first, then bonds from the stored neighbour lists, styled by the
        /// first matching bond spec.
        /// </summary>
        private void MakeBonds()
        {
            List<CMBond> bonds = [];

            CMBond b = new CMBond();
            b.Reflectivity = theStructure.BondReflectivity;

            // Process all custom bonds
            for (int j = 0; j < NumCustomBonds; ++j)
            {
                CMBond bond = new CMBond();
                CMAtom bondAtom1 = GetAtomWithID(CustomBonds[j].atomIndex1);
                CMAtom bondAtom2 = GetAtomWithID(CustomBonds[j].atomIndex2);
                // Pairs with an unknown atom ID are skipped.
                if (bondAtom1 == null || bondAtom2 == null)
                    continue;
                bond.Atom1 = bondAtom1;
                bond.Atom2 = bondAtom2;

                bond.Color1 = CustomBonds[j].color1.Clone();
                bond.Color2 = CustomBonds[j].color2.Clone();
                bond.Style = EnumConverter<CMBondStyle>.ToEnum(CustomBonds[j].style);

                bonds.Add(bond);
            }

            // A copy of the custom bonds, checked before each automatic bond is added.
            List<CMBond> customs = bonds.ToList<CMBond>();

            foreach (CMAtom atom in theStructure.Atoms)
            {
                string symbol1 = atom.PrincipalElementSymbol();

                // convert array to list of atoms
                List<CMAtom> aList = null; // originally autoreleasepool
                if (!AtomToNeighboursArray.TryGetValue(atom, out aList))
                    continue;
                if (aList == null)
                    continue;

                foreach (CMAtom atom2 in aList)
                {
                    // Each pair appears in both atoms' neighbour lists, so only the direction
                    // whose partner has the higher AtomID is kept, giving one bond per pair.
                    if (atom2.AtomID <= atom.AtomID)
                        continue;

                    // Omit if custom bond exists for this combination
                    bool hasCustomBond = false;
                    // Linear scan over all custom bonds for every pair.
                    foreach (CMBond testIt in customs)
                    {
                        if (testIt.ContainsAtom(atom))
                        {
                            if (testIt.ContainsAtom(atom2))
                            {
                                hasCustomBond = true;
                                break;
                            }
                        }
                    }
                    if (hasCustomBond)
                        continue;

                    string symbol2 = atom2.PrincipalElementSymbol();

                    var tmpBond = new CMBond();
                    tmpBond.Atom1 = atom;
                    tmpBond.Atom2 = atom2;

                    // Work out length of bond
                    CMVector v1 = atom.OrthoCoordinates;
                    CMVector v2 = atom2.OrthoCoordinates;
                    double distance = CMVectorMath.VectorDistance(v1, v2);
                    // The first spec naming both element symbols, in either order, with the
                    // distance inside its inclusive range sets the style and colours; with no
                    // match the bond keeps its defaults. Example: a spec from 1.0 to 2.0 matches a
                    // distance of 2.0 but not 2.05.
                    if (theStructure.BondSpecs != null)
                    {
                        foreach (CMBondSpecification bSpec in theStructure.BondSpecs)
                        {
                            if ((bSpec.FromSymbol.Equals(symbol1) && bSpec.ToSymbol.Equals(symbol2)) || (bSpec.FromSymbol.Equals(symbol2) && bSpec.ToSymbol.Equals(symbol1)))
                            {
                                if (distance >= bSpec.MinDistance && distance <= bSpec.MaxDistance)
                                {
                                    tmpBond.Spec = bSpec;
                                    tmpBond.Style = bSpec.Style;
                                    tmpBond.Color1 = bSpec.Color1;
                                    tmpBond.Color2 = bSpec.Color2;
                                    break;
                                }
                            }
                        }
                    }

                    // Added whether or not a spec matched.
                    bonds.Add(tmpBond);
                }
            }

            // The structure's bonds are set only when at least one bond was built.
            if (bonds.Count > 0)
            {
                theStructure.SetBonds(bonds);
            }
        }

        /// <summary>
        /// Runs after MakeAtoms, so host atoms already have their sphere colours.
        /// </summary>
        private void MakePoly()
        {
            foreach (CMPolyhedron p in theStructure.Polyhedra)
            {
                p.Color = p.HostAtom.Color;
                p.Reflectivity = theStructure.PolyReflectivity;
                p.FrameStyle = theStructure.PolyFrameStyle;
            }
        }

        /// <summary>
        /// Keeps atoms inside the half-open box from 0 to below 1 on each axis: (0.5, 0, 0.99) is
        /// kept, while (1.0, 0.2, 0.2) and (-0.1, 0.5, 0.5) are dropped.
        /// </summary>
        private List<CMAtom> CellAtomsForStructure(CMCrystal xp)
        {
            List<CMAtom> unitCell = new List<CMAtom>(xp.NumAtomsInCell);
            foreach (CMAtom atom in xp.Atoms)
            {
                CMVector frac = atom.FracCoordinates;
                if (frac.X < 0 || frac.Y < 0 || frac.Z < 0)
                    continue; // no negative coordinates
                if (frac.X < 1.0 && frac.Y < 1.0 && frac.Z < 1.0)
                {
                    unitCell.Add(atom);
                }
            }
            return unitCell;
        }

        /// <summary>
        /// Adds hidden copies of the home-cell atoms in every cell touching the range, leaving out
        /// copies whose positions fall inside the range, and puts the original atoms at the end.
        /// </summary>
        private void TileAtomsForStructure(CMStructure theStructure)
        {
            // Get all atoms within the zeroth unit cell (plus zero, for consistency)
            CMCrystal xp = (CMCrystal)theStructure;
            List<CMAtom> unitCellAtoms = CellAtomsForStructure(xp);

            // Check numbe add up...
            if (unitCellAtoms.Count != xp.NumAtomsInCell)
            {
                Logger.Instance.ErrorFormat(System.Globalization.CultureInfo.InvariantCulture, "Error: number of atoms extracted for zeroth unit cell ({0}) does not match number predicted ({1})!", unitCellAtoms.Count, xp.NumAtomsInCell);
                return;
            }

            // Make list of PA that enclose the required range
            CMIntVector minCell = new ();
            CMIntVector maxCell = new ();
            CMVector rangeMin = xp.RangeMin;
            CMVector rangeMax = xp.RangeMax;
            // Flooring gives whole cells. Example: rangeMin (-0.5, 0, 0) and rangeMax (1.5, 1, 1)
            // give cells -1 to 1, 0 to 1 and 0 to 1, so 3 x 2 x 2 = 12 cells.
            for (int k = 0; k < 3; ++k)
            {
                minCell[k] = (int)Math.Floor(rangeMin[k]);
                maxCell[k] = (int)Math.Floor(rangeMax[k]);
            }

            CMIntVector theDims = new ();
            theDims.X = 1 + maxCell.X - minCell.X;
            theDims.Y = 1 + maxCell.Y - minCell.Y;
            theDims.Z = 1 + maxCell.Z - minCell.Z;

            // Used only as the list's starting capacity.
            int tiledSize = xp.NumAtomsInCell * theDims.X * theDims.Y * theDims.Z;
            List<CMAtom> tiledAtoms = new List<CMAtom>(tiledSize);

            // Add all tiled atoms
            CMMatrix oriMat = xp.OriMat;
            for (int i = minCell[0]; i <= maxCell[0]; ++i)
            {
                for (int j = minCell[1]; j <= maxCell[1]; ++j)
                {
                    for (int k = minCell[2]; k <= maxCell[2]; ++k)
                    {
                        CMVector cellOrigin = new CMVector(i, j, k);
                        foreach (CMAtom unitCellAtom in unitCellAtoms)
                        {
                            // Skip those in central cell
                            if (i == 0 && j == 0 && k == 0)
                                continue;

                            // Skip those in required range
                            CMVector newFrac = CMVectorMath.Add(unitCellAtom.FracCoordinates, cellOrigin);
                            // Shifted positions inside the range are skipped, so only atoms
                            // outside the range are added.
                            if (CMVectorMath.InRange(newFrac, rangeMin, rangeMax))
                                continue;

                            // Add a tiled atom adjusted to the correct coordinate system
                            CMAtom newAtom = (CMAtom)unitCellAtom.Clone();
                            newAtom.FracCoordinates = newFrac;
                            newAtom.OrthoCoordinates = CMVectorMath.MultiplyMatrix(newFrac, oriMat);
                            newAtom.Visible = false;
                            CMMatrix a = unitCellAtom.XPA;
                            CMMatrix newXPA = new ();

                            // Each row of the home atom's XPA is shifted by the cell origin and
                            // then carried through OriMat into OrthoAxes.
                            newXPA[0] = CMVectorMath.Add(a[0], cellOrigin);
                            newXPA[1] = CMVectorMath.Add(a[1], cellOrigin);
                            newXPA[2] = CMVectorMath.Add(a[2], cellOrigin);

                            newAtom.XPA = newXPA;

                            CMMatrix ortho = new ();
                            ortho[0] = CMVectorMath.MultiplyMatrix(newXPA[0], oriMat);
                            ortho[1] = CMVectorMath.MultiplyMatrix(newXPA[1], oriMat);
                            ortho[2] = CMVectorMath.MultiplyMatrix(newXPA[2], oriMat);

                            newAtom.OrthoAxes = ortho;
                            tiledAtoms.Add(newAtom);
                        }
                    }
                }
            }

            // Add back central atoms last
            foreach (CMAtom atom in xp.Atoms)
            {
                // The original atoms are appended after all copies.
                tiledAtoms.Add(atom);
            }

            xp.SetAtoms(tiledAtoms);
        }

        /// <summary>
        /// Returns the atom mapped to a file atom ID, or null when GetAtoms did not record that ID.
        /// </summary>
        private CMAtom GetAtomWithID(uint atomID)
        {
            if (AtomNumber.TryGetValue(atomID, out CMAtom atom))
            {
                return atom;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Throws when the count is negative or count times minRecordSize exceeds the bytes left;
        /// the long product keeps int counts from overflowing. Example: 100 atoms at 29 bytes need
        /// 2900, so 2000 remaining bytes throw.
        /// </summary>
        private void CheckRecordCount(long count, int minRecordSize)
        {
            if (count < 0 || count * minRecordSize > File.BaseStream.Length - File.BaseStream.Position)
                throw new InvalidDataException("Record count exceeds the remaining file data");
        }

        /// <summary>
        /// One ATO7 record, held until all atoms exist so that bonds and sites can be linked.
        /// </summary>
        private struct AtomData
        {
            public uint atomID;
            public uint siteID;
            public uint sphereID;
            public bool visible;
            public bool selected;
            public bool showLabel;
            public CMVector fracCoordinates;
            public uint[] bonds;
            public uint numBonds;
        }

        /// <summary>
        /// One AUEL record: style, ellipsoid type, isotropic U and six tensor components.
        /// </summary>
        private struct LegacyADPRec
        {
            public int style;
            public int type;
            public float uIso;
            public float u1;
            public float u2;
            public float u3;
            public float u4;
            public float u5;
            public float u6;
        }

        private char LoByte(ushort value)
        {
            // The low 8 bits as a char.
            return (char)(value & 0xff);
        }

        private char HiByte(ushort value)
        {
            // The high 8 bits as a char.
            return (char)(value >> 8);
        }

        /// <summary>
        /// Finds the first card with the given tag and returns its body without the tag. It gives
        /// false when the file, the header or the map fails, when the tag is absent, or on an
        /// exception.
        /// </summary>
        private bool LocateDataCard(string theCard, out byte[] data)
        {
            data = null;

            if (!System.IO.File.Exists(FilePath))
                return false;

            try
            {
                string fileType = "";
                using (FileStream stream = new FileStream(FilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (File = new CMBinaryReader(stream))
                {
                    if (!GetFileType(out fileType))
                        return false;

                    uint fmapPos = File.ReadEndiannessUInt32();

                    // Return to this position afterwards
                    long pos = File.BaseStream.Position;

                    File.BaseStream.Position = fmapPos;

                    if (!GetFileMap())
                    {
                        return false;
                    }

                    File.BaseStream.Position = pos;

                    int i = 0;
                    while (File.BaseStream.Position < File.BaseStream.Length)
                    {
                        string card = new string(File.ReadChars(4));
                        if (card == "FMAP")
                        {
                            break;
                        }

                        uint cardLength = FileMap[i + 1] - FileMap[i] - 4;

                        if (card == theCard)
                        {
                            // The body length comes from the file map, so only the card's own
                            // bytes are returned.
                            data = File.ReadBytes((int)cardLength);
                            return true;
                        }

                        File.BaseStream.Position += cardLength;
                        ++i;
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Exception caught in CrystalFileImporter.LoadCrystal: {0}", e.Message);
                Console.WriteLine(e.StackTrace);
            }
            finally
            {}
            return false;
        }
    }
}
