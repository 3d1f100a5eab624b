/*
 * Parses a SYSTRE net description (plain text) into one crystal model and adds it to Structures.
 * ImportData wraps the stream in a reader, and LoadData scans the lines, sending keyword lines
 * (crystal, name or id, group, cell, atom or node, edge, end) to Read… helpers that fill the
 * shared Sites, Edges and Crystal fields. A file is accepted only when it has a crystal keyword, a
 * cell, a parsable space group and at least one site. After the scan every site gets one radius
 * taken from the cell size. When edges were read, ProcessEdges matches their endpoints to
 * generated atoms and turns them into bond specifications and coloured bonds.
 */
#region Using directives

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Globalization;

using AlreDor.Model;
using AlreDor.Utils;

using CMUtils;
using CMUtils.Internal;

#endregion

namespace AlreDor.Files
{
    /// <summary>
    /// One net edge; each end is given either as a 1-based index into Sites or as a fractional
    /// point, and ProcessEdges fills in a missing point from the indexed site.
    /// </summary>
    public class CMSYSTREEdge
    {
        /// <summary>
        /// 0 means this end was given as FromPoint instead; values above 0 are 1-based, so 1 refers
        /// to Sites[0].
        /// </summary>
        public int FromIndex { get; set; }
        public int ToIndex { get; set; }
        public CMVector FromPoint { get; set; }
        public CMVector ToPoint { get; set; }
    }

    public class CMSYSTREFileImporter : FileImporter
    {
        /// <summary>
        /// Sites and Edges are appended to by the Read… helpers during the scan and read afterwards
        /// by LoadData and ProcessEdges; Crystal is the single model being built.
        /// </summary>
        private List<CMSite>  Sites;
        private List<CMSYSTREEdge> Edges;
        private CMCrystal     Crystal;

        private StreamReader  DataFile;

        private string DatasetName;
        
        private int LineIndex; // index of the next line to read
        
        /// <summary>
        /// Every line of the file text, blank ones included, because the split keeps empty entries.
        /// </summary>
        private string[] Lines;
        private int    NumLines;

        /// <summary>
        /// Both lists are created here and not in LoadData.
        /// </summary>
        public CMSYSTREFileImporter(bool withProgress) : base(null, withProgress)
        {
            Edges = new List<CMSYSTREEdge>();
            Sites = new List<CMSite>();
        }

        public override bool Import(Stream stream, string name)
        { 
            // The real work runs in ImportData, handed to the base class's progress wrapper.
            return ImportWithProgress(ImportData, stream, name);
        }

        /// <summary>
        /// FileName must be set before LoadData, which uses it as the default crystal name; any
        /// exception thrown while parsing, such as a Convert failure on a site coordinate, is
        /// logged here and the import returns false.
        /// </summary>
        public bool ImportData(Stream stream, string name)
        {
            try
            {
                FileName = name;
                using (stream)
                {
                    using (var entryStream = DataFile = new StreamReader(stream))
                    {
                        DatasetName = name;
                        return LoadData();
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Warn(string.Format("Error importing SYSTRE file: {0}", e.Message));
            }

            return false;
        }

        public override MemoryStream IconImage()
        {
            return GetIcon("systre");
        }
        
        private bool LoadData()
        {
            // An empty stream fails without setting Error or ErrorDetail.
            if (DataFile.BaseStream.Length == 0) return false;

            // The reader must report Encoding.UTF8 as its current encoding; otherwise a
            // user-facing error is recorded and nothing is parsed.
            if (DataFile.CurrentEncoding != Encoding.UTF8)
            {
                Error    = "Unable to read file!";
                ErrorDetail = $"This file does not appear to contain any readable data. (ZalsaTor expects plain-text ASCII.)";
                return false;
            }

            string fileText = DataFile.ReadToEnd();

            Lines    = fileText.Split(NewLineSeparators, StringSplitOptions.None);
            NumLines = Lines.Count();

            LineIndex = 0;

            // The file name is the fallback name; a later name or id line overwrites it.
            Crystal = NewCrystal();
            Crystal.Name = FileName;

            bool haveCell       = false;
            bool haveSpaceGroup = false;
            bool haveCrystal    = false;
            bool haveSites      = false;
            bool readingSites   = false;

            while (LineIndex < NumLines)
            {
                string lineText = Lines[LineIndex++];
                lineText        = lineText.Trim();

                // Lines are trimmed first, so a line of only spaces counts as blank.
                if (string.IsNullOrEmpty(lineText)) continue;

                string firstLine = CMUtils.StringUtils.ToUTF8(lineText, true);
                // Only the first non-blank character decides the kind of line; lines starting with
                // '#' are comments.
                char firstLetter = firstLine[0];
                switch (firstLetter)
                {
                    case '#':
                        continue;

                    default:
                        break;
                }

                // A line starting with a letter is a keyword line and ends any open block of site
                // lines; any other line counts as data.
                if (firstLetter >= 'a' && firstLetter <= 'z' || firstLetter >= 'A' && firstLetter <= 'Z')
                {
                    readingSites = false;
                }
                else
                {
                    // A data line is read as a site only inside a block opened by a bare atom or
                    // node line; otherwise it is skipped.
                    if (readingSites)
                    {
                        if (!ReadSiteFromString(lineText)) return false;
                        haveSites = true;
                    }
                    continue;
                }

                // The lower-cased copy is used only to match tags; values are cut from the
                // original text so names keep their case.
                string lineTag = lineText.ToLower();
                if (lineTag.StartsWith("crystal"))
                {
                    haveCrystal = true;
                }
                else if (lineTag.StartsWith("name"))
                {
                    // Drops the four characters of the keyword, e.g. "NAME sodalite" gives
                    // "sodalite" after trimming.
                    var theName = lineText.Substring(4);
                    Crystal.Name = theName.Trim();
                }

                else if (lineTag.StartsWith("id"))
                {
                    var theName = lineText.Substring(2);
                    Crystal.Name = theName.Trim();
                }

                else if (lineTag.StartsWith("group"))
                {
                    var theSpaceGroup = lineText.Substring(5);
                    if (!ReadSpaceGroupFromString(theSpaceGroup)) return false;
                    haveSpaceGroup = true;
                }

                else if (lineTag.StartsWith("cell"))
                {
                    var theCell = lineText.Substring(4);
                    if (!ReadCellFromString(theCell)) return false;
                    haveCell = true;
                }

                else if (lineTag.StartsWith("atom") || lineTag.StartsWith("node"))
                {
                    // "atom" and "node" are both four characters long, so one Substring(4) removes
                    // either; an empty remainder opens a block of following site lines.
                    var theAtom = lineText.Substring(4);
                    theAtom     = theAtom.Trim();
                    if (!string.IsNullOrEmpty(theAtom))
                    {
                        if (!ReadSiteFromString(theAtom)) return false;
                        haveSites = true;
                    }
                    else
                    {
                        readingSites = true;
                    }
                }

                else if (lineTag.StartsWith("edge"))
                {
                    var theEdge = lineText.Substring(4);
                    // The result is not checked, so an edge line that cannot be parsed is dropped
                    // without failing the import.
                    ReadEdgeFromString(theEdge);
                }

                else if (lineTag.StartsWith("end"))
                    break;
            }
            // All four conditions must hold; missing any of them returns false without an error
            // message.
            if (!(haveCrystal && haveCell != false && haveSpaceGroup != false && haveSites)) return false;
            if (Sites.Count == 0) return false;
            
            // The radius is a fiftieth of the shortest cell edge, clamped to [0.1, 1.0]: a
            // shortest edge of 10 gives 0.2, 100 gives 2 and is clamped to 1.0, 3 gives 0.06 and
            // is raised to 0.1.
            var minDim    = MathExtension.SmallestOfThree(Crystal.A, Crystal.B, Crystal.C);
            double rAtoms =  minDim / 50.0;
            if (rAtoms > 1.0)
                rAtoms = 1.0;
            else if (rAtoms < 0.1)
                rAtoms = 0.1;
           
            foreach (var site in Sites)
            {
                site.Radius = rAtoms;
            }
            
            Crystal.SetSites(Sites);

            Crystal.PreviewImage = new CMImage(PreviewImage());

            Crystal.CalculateReciprocalCell();
            Crystal.CalculateMetricTensor();

            // With edges the structure is shown as sticks, and bonds are built from the edges
            // rather than only from distances.
            if (Edges.Count > 0)
            {
                Crystal.ModelType      = CMModelType.kModelTypeStick;
                
                // Generates atoms over a wide range first, so edge endpoints lying in neighbouring
                // cells (coordinates down to about -1 or up to about 2) have atoms to match.
                Crystal.RangeMin       = new CMVector(-0.9999, -0.9999, -0.9999);
                Crystal.RangeMax       = new CMVector(1.9999, 1.9999, 1.9999);
                Crystal.Generate();

                ProcessEdges();
                
                // After the edges have produced bond specifications and bond colours, the display
                // range is narrowed to a bit more than one unit cell and regenerated.
                Crystal.RangeMin       = new CMVector(-0.1, -0.1, -0.1);
                Crystal.RangeMax       = new CMVector(1.1, 1.1, 1.1);
                Crystal.Regenerate();
            }
            else
            {
                Crystal.ModelType = CMModelType.kModelTypeBallAndStick;
                Crystal.Generate();
            }
            
            Structures.Add(Crystal);

            // The note is the crystal name, a line break and a fixed sentence, stored as RTF.
            var note = string.Format(CultureInfo.InvariantCulture, "{0}{1}Imported from a SYSTRE file.", Crystal.Name,
                                     Environment.NewLine);
            Crystal.Notes = StringUtils.PlainTextToRtf(note);
            return true;
        }
        
        /// <summary>
        /// Resolves each edge's ends to atoms of the generated crystal, adds a bond specification
        /// per matched pair, rebuilds the bonds, hides every bond, and then shows only those from
        /// edges, one colour per matched edge applied across its symmetry copies.
        /// </summary>
        private void ProcessEdges()
        {
            if (Edges.Count == 0) return;

            var fromAtoms = new List<CMAtom>();
            var toAtoms   = new List<CMAtom>();

            for (int e = 0; e < Edges.Count; e++)
            {
                CMSYSTREEdge edge = Edges[e];

                // Turns a 1-based site index into a copy of that site's fractional coordinates.
                if (edge.FromIndex > 0 && edge.FromPoint == null)
                {
                    int i = edge.FromIndex - 1;
                    // An index past the end of Sites skips the whole edge, not only this end.
                    if (i >= Sites.Count) continue;

                    CMSite site = Sites[i];
                    edge.FromPoint = site.FracCoordinates.Clone();
                }

                if (edge.ToIndex > 0 && edge.ToPoint == null)
                {
                    int i = edge.ToIndex - 1;
                    if (i >= Sites.Count) continue;

                    CMSite site = Sites[i];
                    edge.ToPoint = site.FracCoordinates.Clone();
                }

                CMAtom from = null;
                CMAtom to   = null;
                var fromP = edge.FromPoint.Clone();
                var toP   = edge.ToPoint.Clone();
                // Atoms are matched within 0.001 in fractional coordinates; because of the
                // else-if, one atom can fill only one end.
                foreach (CMAtom atom in Crystal.Atoms)
                {
                    CMVector coords = atom.FracCoordinates;
                    if (CMVectorMath.VectorsAreWithinTolerance(coords, fromP, 0.001))
                    {
                        from = atom;
                    }
                    else if (CMVectorMath.VectorsAreWithinTolerance(coords, toP, 0.001))
                    {
                        to = atom;
                    }
                    // Stops at the first pair found, so if several atoms lie within tolerance,
                    // later ones are not considered.
                    if (from != null && to != null) 
                        break;
                }

                if (from != null && to != null)
                {
                    fromAtoms.Add(from);
                    toAtoms.Add(to);

                    var fromAtomSymbol = from.Site.PrincipalElementSymbol();
                    var toAtomSymbol = to.Site.PrincipalElementSymbol();

                    var distance = CMVectorMath.VectorDistance(from.OrthoCoordinates, to.OrthoCoordinates);
                    // Accepts bond lengths within 10% of the edge length: an edge of 2.0 gives a
                    // range of 1.8 to 2.2.
                    var d2       = distance * 1.1;
                    var d1       = distance * 0.9;

                    var spec     = new CMBondSpecification(fromAtomSymbol, toAtomSymbol, d1, d2);
                    
                    // A specification equal to one already present is not added again, so repeated
                    // or symmetry-equal edges do not pile up duplicates.
                    var spec_found = false;
                    foreach (var bondSpec in Crystal.BondSpecs)
                    {
                        if (bondSpec.IsEqualTo(spec))
                        {
                            spec_found = true;
                            break;
                        }

                    }

                    if (!spec_found)
                    {
                        // BondSpecs may be null on a new crystal, so a list is created before the
                        // first specification is added.
                        var bondSpecs = default(List<CMBondSpecification>);
                        if (Crystal.BondSpecs != null)
                            bondSpecs = Crystal.BondSpecs;
                        else
                            bondSpecs = new List<CMBondSpecification>();

                        bondSpecs.Add(spec);
                        Crystal.BondSpecs = bondSpecs;
                    }
                }
            }

            // Bonds can only be generated after the specifications above are in place; polyhedra
            // follow from those bonds.
            Crystal.CalculateCoordinationNumbers();
            Crystal.GenerateBonds();
            Crystal.GeneratePolyhedra();
            
            // Every bond starts hidden; only bonds traced back to an edge get a visible style
            // below.
            foreach (CMBond bond in Crystal.Bonds)
            {
                bond.Style = CMBondStyle.kBondStyleBlank;
            }

            var newBonds = new List<CMBond>();

            // i counts matched pairs, not entries in Edges, so skipped edges do not use up
            // colours.
            for (int i = 0; i < fromAtoms.Count; i++)
            {
                CMAtom fromAtom = fromAtoms[i];
                CMAtom toAtom   = toAtoms[i];

                CMBond bond = Crystal.Bond(fromAtom, toAtom);
                if (bond == null) continue;

                // Two edges that resolve to the same bond colour it once, using the first edge's
                // colour.
                if (!newBonds.Contains(bond))
                {
                    newBonds.Add(bond);

                    bond.Selected = true;
                    // Selecting the bond and its symmetry copies marks the whole set that the loop
                    // below styles together.
                    Crystal.SelectSymmetryRelatedBonds();

                    // Colours wrap around the table: with its 25 entries, pair 27 uses index 2.
                    int     colour_index = i % kAtomColorRecs.Count;
                    CMColor color       = kAtomColorRecs[colour_index];

                    foreach (CMBond b in Crystal.Bonds)
                    {
                        if (b.Selected)
                        {
                            b.Style  = CMBondStyle.kBondStyleRenderedCylinder;
                            b.Color1 = color;
                        }
                    }

                    // Clears the selection so the next edge's bonds are not styled with the wrong
                    // colour.
                    Crystal.DeselectAllBonds();
                }
            }
        }

        /// <summary>
        /// Expects a, b, c, alpha, beta and gamma as the first six tokens (later tokens are
        /// ignored), read with the invariant culture so '.' is the decimal mark; if a value fails
        /// to parse, false is returned and any values already assigned stay on the crystal.
        /// </summary>
        private bool ReadCellFromString(string text)
        {
            var utf8Text = CMUtils.StringUtils.ToUTF8(text, true);
            string[] tokens = utf8Text.Split(LineSeparators, StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length < 6) return false;

            try
            {
                Crystal.A     = Convert.ToDouble(tokens[0], CultureInfo.InvariantCulture);
                Crystal.B     = Convert.ToDouble(tokens[1], CultureInfo.InvariantCulture);
                Crystal.C     = Convert.ToDouble(tokens[2], CultureInfo.InvariantCulture);
                Crystal.Alpha = Convert.ToDouble(tokens[3], CultureInfo.InvariantCulture);
                Crystal.Beta  = Convert.ToDouble(tokens[4], CultureInfo.InvariantCulture);
                Crystal.Gamma = Convert.ToDouble(tokens[5], CultureInfo.InvariantCulture);
                return true;
            }
            catch
            {
                return false;
            }
        }
        
        /// <summary>
        /// Strips quotes and an optional ':' suffix from the symbol, then looks it up; e.g.
        /// "\"Fd-3m:1\"" becomes "Fd-3m" with origin choice 1.
        /// </summary>
        private bool ReadSpaceGroupFromString(string text)
        {
            var newSymbol = text.Trim();
            newSymbol = newSymbol.Replace("\"", "");
            bool haveOrigin = false;
            var idx = newSymbol.IndexOf(":");
            if (idx != -1)
            {
                var suffix = newSymbol.Substring(idx + 1);
                // An H or R suffix is accepted and simply removed with the rest of the suffix; any
                // other suffix is removed too.
                if (suffix.Equals("H"))
                {

                }
                else if (suffix.Equals("R"))
                {

                }
                else if (suffix.Equals("1") || suffix.Equals("2"))
                {
                    Crystal.OriginChoice = Convert.ToInt32(suffix);
                    haveOrigin = true;
                }
                newSymbol = newSymbol.Substring(0, idx);
            }

            // An unknown symbol returns false, which fails the whole import.
            var ishortSym = CMSpaceGroups.ShortIntlSymbolForCondensedSymbol(newSymbol);
            if (ishortSym != null)
            {
                Crystal.SpaceGroupSymbol = ishortSym;
                if (!haveOrigin)
                {
                    var vs = new double[3];
                    var utf8 = CMUtils.StringUtils.ToUTF8(ishortSym, true);

                    // Without an explicit origin, a group that has two origin settings gets origin
                    // choice 2.
                    if (CMSpaceGroups.IsDualOriginSpacegroup(utf8, ref vs))
                    {
                        Crystal.OriginChoice = 2;
                    }

                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Accepts three forms: six numbers (two points), four tokens (an index and a point, in
        /// either order) and two integers (two indices); any other token count, or values that do
        /// not parse, adds no edge.
        /// </summary>
        private bool ReadEdgeFromString(string text)
        {
            // A '#' at position 0 is kept, since only text after a later '#' is cut.
            text = RemoveEndOfLineCommentFromString(text);

            int fromIndex, toIndex;
            double x1, y1, z1, x2, y2, z2;

            CMSYSTREEdge edge = null;

            var utf8Text = CMUtils.StringUtils.ToUTF8(text, true);

            string[] tokens = utf8Text.Split(LineSeparators, StringSplitOptions.RemoveEmptyEntries);

            if (tokens.Length == 6)
            {
                try
                {
                    x1 = Convert.ToDouble(tokens[0], CultureInfo.InvariantCulture);
                    y1 = Convert.ToDouble(tokens[1], CultureInfo.InvariantCulture);
                    z1 = Convert.ToDouble(tokens[2], CultureInfo.InvariantCulture);
                    x2 = Convert.ToDouble(tokens[3], CultureInfo.InvariantCulture);
                    y2 = Convert.ToDouble(tokens[4], CultureInfo.InvariantCulture);
                    z2 = Convert.ToDouble(tokens[5], CultureInfo.InvariantCulture);
                    edge = new CMSYSTREEdge() { FromPoint = new CMVector(x1, y1, z1), ToPoint = new CMVector(x2, y2, z2) };
                }
                catch
                {
                }
            }

            // The index-first form is tried before the point-first form, and a from-index of 0
            // does not create an edge.
            if (edge == null && tokens.Length == 4)
            {
                try
                {
                    fromIndex = Convert.ToInt32(tokens[0], CultureInfo.InvariantCulture);
                    x2 = Convert.ToDouble(tokens[1], CultureInfo.InvariantCulture);
                    y2 = Convert.ToDouble(tokens[2], CultureInfo.InvariantCulture);
                    z2 = Convert.ToDouble(tokens[3], CultureInfo.InvariantCulture);
                    if (fromIndex > 0)
                        edge = new CMSYSTREEdge() { FromIndex = fromIndex, ToPoint = new CMVector(x2, y2, z2) };
                }
                catch
                {
                }
                // Fallback to point then index: "0 1 1 1" fails the first form (index 0) and
                // becomes the point (0,1,1) with ToIndex 1.
                if (edge == null)
                {
                    try
                    {
                        x1 = Convert.ToDouble(tokens[0], CultureInfo.InvariantCulture);
                        y1 = Convert.ToDouble(tokens[1], CultureInfo.InvariantCulture);
                        z1 = Convert.ToDouble(tokens[2], CultureInfo.InvariantCulture);
                        toIndex = Convert.ToInt32(tokens[3], CultureInfo.InvariantCulture);
                        edge = new CMSYSTREEdge() { FromPoint = new CMVector(x1, y1, z1), ToIndex = toIndex };
                    }
                    catch
                    {
                    }
                }
            }

            // Two integers give an edge resolved entirely from Sites in ProcessEdges.
            if (edge == null && tokens.Length == 2)
            {
                try
                {
                    fromIndex = Convert.ToInt32(tokens[0], CultureInfo.InvariantCulture);
                    toIndex = Convert.ToInt32(tokens[1], CultureInfo.InvariantCulture);                   
                    edge = new CMSYSTREEdge() { FromIndex = fromIndex, ToIndex = toIndex};
                }
                catch
                {
                }
            }

            if (edge != null)
            {
                Edges.Add(edge);
                return true;
            }
            else
            {
                return false;
            }
        }
        
        /// <summary>
        /// Reads a site as: name, integer tag and three coordinates; it appends a CMSite with a
        /// generated label and a colour chosen from the running site count.
        /// </summary>
        private bool ReadSiteFromString(string text)
        {
            // site names can include spaces and comment indicators #
            var lineToken = CMUtils.StringUtils.ToUTF8(text, true);
            var newLine   = string.Empty;
            // A name wrapped in '#' has its inner spaces and tabs replaced by '_', so it stays one
            // token; an unclosed name rejects the line.
            if (lineToken[0] == '#')
            {
                newLine += " ";
                bool commentClosed = false;
                for (int ichar = 1; ichar < lineToken.Length; ichar++)
                {
                    if (lineToken[ichar] == '#')
                    {
                        newLine       += " ";
                        commentClosed =  true;
                        break;
                    }
                    else if (lineToken[ichar] == ' ' || lineToken[ichar] == '\t')
                    {
                        newLine += "_";
                    }
                    else
                    {
                        newLine += lineToken[ichar].ToString();
                    }
                }
                if (!commentClosed) return false;
            }
            else
                newLine = lineToken;
            lineToken = newLine;

            var atomSym = string.Empty;
            int atomTag;
            var coords = new string[3];

            var tokens = lineToken.Split(LineSeparators, StringSplitOptions.RemoveEmptyEntries);

            // At least five tokens are needed; any extra tokens are ignored.
            if (tokens.Length < 5) return false;

            try
            {
                atomSym = tokens[0];
                atomTag = Convert.ToInt32(tokens[1], CultureInfo.InvariantCulture);
                coords[0] = tokens[2];
                coords[1] = tokens[3];
                coords[2] = tokens[4];
            }
            catch (Exception x)
            {
                Logger.Instance.ErrorFormat("Error reading site {0}", x.ToString());
                return false;
            }

            // A coordinate may be a decimal or a fraction like "1/3" (0.3333); a zero numerator or
            // denominator rejects the site, and text that does not parse throws, which ImportData
            // catches.
            var fracCoords = new CMVector();
            for (int i = 0; i < 3; i++)
            {
                var token = CMUtils.StringUtils.ToUTF8(coords[i], true);
                if (token.Contains("/"))
                {
                    int    rslash     = token.IndexOf("/");
                    string numeratorStr = token.Substring(0, rslash);
                    int    numerator    = Convert.ToInt32(numeratorStr);
                    if (numerator == 0) return false;
                    string denominatorStr = token.Substring(rslash + 1);
                    int    denominator    = Convert.ToInt32(denominatorStr);
                    if (denominator == 0) return false;
                    fracCoords[i] = 1.0 * numerator / (1.0 * denominator);
                }
                else
                {
                    fracCoords[i] = Convert.ToDouble(token);
                }
            }

            // The site code is one capital and one lower-case letter taken from the site's
            // position: 0–25 give "Xa"–"Xz", 26–51 "Ya"–"Yz", 52–77 "Za"–"Zz", and from 78 on
            // every site gets "Aa"; e.g. position 27 gives 'Y' and 97+1 = 'b', "Yb".
            var label  = new char[]{'?', '?'};
            var sindex = Sites.Count;
            if (sindex < 26)
            {
                label[0] = 'X';
                label[1] = Convert.ToChar(97 + sindex);
            }
            else if (sindex < 52)
            {
                label[0] = 'Y';
                label[1] = Convert.ToChar(97 + sindex - 26);
            }
            else if (sindex < 78)
            {
                label[0] = 'Z';
                label[1] = Convert.ToChar(97 + sindex - 52);
            }
            else
            {
                label[0] = 'A';
                label[1] = 'a';
            }

            var site = new CMSite(new string(label))
            {
                Radius = 0.1,
                FracCoordinates = fracCoords,
                Label = atomSym
            };

            // Colour is taken from the site's position, wrapping around the colour table.
            int cindex = Sites.Count % kAtomColorRecs.Count;
            site.Color = kAtomColorRecs[cindex];

            Sites.Add(site);
            return true;
        }

        /// <summary>
        /// Cuts the line at the first '!', but only when that '!' is not the first character.
        /// </summary>
        private string RemoveComments(string line)
        {
            int rind = line.IndexOf("!");
            if (rind > 0)
                line = line.Substring(0, rind);
            return line;
        }

        /// <summary>
        /// Cuts the line at the first '#' after position 0; a line starting with '#' comes back
        /// unchanged.
        /// </summary>
        private string RemoveEndOfLineCommentFromString(string line)
        {
            int linePos1 = line.IndexOf("#");
            if (linePos1 > 0)
            {
                return line.Substring(0, linePos1);
            }
            else
            return line;
        }
        
        /// <summary>
        /// Shared colour table used for both site colours and edge-bond colours; both index it
        /// modulo its count.
        /// </summary>
        private static List<CMColor> kAtomColorRecs = new List<CMColor>()
        {
            new CMColor(1.0, 0, 0, 1.0),
            new CMColor(0, 0.5, 0, 1.0),
            new CMColor(0, 0, 1.0, 1.0),
            new CMColor(1.0, 0.5, 0, 1.0),
            new CMColor(0, 1.0, 1.0, 1.0),
            new CMColor(1.0, 0.0, 1.0, 1.0),
            new CMColor(1.0, 1.0, 0, 1.0),
            new CMColor(0.5, 0.3, 0, 1.0),
            new CMColor(0.5, 0.5, 0.5, 1.0),
            new CMColor(0.7, 0.5, 1.0, 1.0),
            new CMColor(0.5, 1.0, 1.0, 1.0),
            new CMColor(1.0, 0.5, 0.5, 1.0),
            new CMColor(0.5, 0.5, 1.0, 1.0),
            new CMColor(0.5, 0.5, 1.0, 1.0),
            new CMColor(1.0, 0.7, 0.3, 1.0),
            new CMColor(0.7, 0.8, 0.8, 1.0),
            new CMColor(0, 0.5, 0.5, 1.0),
            new CMColor(1.0, 0.5, 1.0, 1.0),
            new CMColor(0, 0.5, 1.0, 1.0),
            new CMColor(0.7, 0.5, 1.0, 1.0),
            new CMColor(0.7, 0.5, 0.5, 1.0),
            new CMColor(0.5, 0.0, 0.0, 1.0),
            new CMColor(0, 1.0, 0.0, 1.0),
            new CMColor(0, 0.0, 0.5, 1.0),
            new CMColor(0.2, 0.2, 0.2, 1.0)
        };
    }
}
