/*
 * Builds readable reports about a structure's atoms, bonds, atom vectors and polyhedra. Some are
 * plain-text, fixed-width tables for the current selection; others are WPF flow-document tables
 * for one bond or vector. Each selection-level Print method gathers the selected items, writes a
 * heading with the structure's Name, and appends one block per item from a per-atom or per-bond
 * builder. The builders print an atom's number as its 1-based position in Atoms and take bonded
 * neighbours from PrimaryBondedNeighbours. IsMolecule chooses between fractional and Cartesian
 * wording. All numbers use the invariant culture, so the decimal separator does not follow the
 * user's locale.
 */
using AlreDor.Utils;
using CMUtils;
using VelriRia;
using log4net;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Colour = System.Windows.Media.Color;

namespace AlreDor.Model
{
    public abstract partial class CMStructure : CMIRedBlueStereo, ICloneable
    {
        #region Loggers

        /// <summary>
        /// Returns an empty string when no atoms are selected; polyhedral vertices are not counted
        /// as selected. Otherwise it returns the heading and then one BondInfoForAtom table per
        /// selected atom, each followed by a newline. An atom with no bonded neighbours adds only
        /// that newline.
        /// </summary>
        public String PrintBondInfoForSelectedAtoms()
        {
            IEnumerable<CMAtom> selAtoms = SelectedAtomsExcludingPolyhedralVertices;
            // Count() enumerates the selection here, and the foreach below enumerates it a second
            // time.
            if (selAtoms == null || selAtoms.Count() == 0)
                return "";
            String string1 = String.Format(CultureInfo.InvariantCulture, "Bond info for structure \" {0}\":-", Name);
            string1 += Environment.NewLine;
            foreach (CMAtom atom in selAtoms)
            {
                string1 += BondInfoForAtom(atom);
                string1 += Environment.NewLine;
            }
            return string1;
        }
        /// <summary>
        /// Works like the bond version but adds no extra newline per atom, because AtomInfoForAtom
        /// already ends its block with one. The heading's leading "\n" puts a blank line above it.
        /// </summary>
        public String PrintAtomInfoForSelectedAtoms()
        {
            IEnumerable<CMAtom> selAtoms = SelectedAtomsExcludingPolyhedralVertices;
            if (selAtoms == null || (selAtoms.Count() == 0))
                return string.Empty;

            String string1 = String.Format(CultureInfo.InvariantCulture, "\nAtom info for structure \" {0}\":-", Name);
            string1 += Environment.NewLine;
            foreach (CMAtom atom in selAtoms)
            {
                string1 += PrintAtomInfoForAtom(atom);
            }
            return string1;
        }

        /// <summary>
        /// Sends the call to the virtual AtomInfoForAtom, so an override in a derived structure
        /// decides the output.
        /// </summary>
        private string PrintAtomInfoForAtom(CMAtom atom)
        {
            return AtomInfoForAtom(atom);
        }

        /// <summary>
        /// Builds four lines: a header with label, occupancy and 1-based number; fractional
        /// coordinates to five decimals; orthogonal coordinates in Å to four decimals; and the
        /// coordination number. For example, an atom at position 4 in Atoms is printed as "No. 5".
        /// </summary>
        public virtual String AtomInfoForAtom(CMAtom atom)
        {
            int index = 1 + Atoms.IndexOf(atom);
            if (index == -1)
                return string.Empty;

            String string1 = String.Format(CultureInfo.InvariantCulture, "Information for highlighted atom \" {0}\" ({1}) No. {2}:-", atom.Label, atom.OccupancyString(), index);
            string1 += Environment.NewLine;
            // The doubled braces print literal braces around the triple, and both F5 and 0.00000
            // give five decimals.
            string1 += String.Format(CultureInfo.InvariantCulture, "                Fractional coordinates:  {{{0:F5},  {1:F5},  {2:0.00000}}}", atom.FracCoordinates.X, atom.FracCoordinates.Y, atom.FracCoordinates.Z);
            string1 += Environment.NewLine;
            string1 += String.Format(CultureInfo.InvariantCulture, "       Orthogonal (window) coordinates:  {{{0:F4} Å, {1:F4} Å, {2:F4} Å}}", atom.OrthoCoordinates.X, atom.OrthoCoordinates.Y, atom.OrthoCoordinates.Z);
            string1 += Environment.NewLine;
            // A null neighbour list is replaced by an empty one, so the line reads "0 (0 visible)"
            // instead of throwing. The first count covers all neighbours; the second counts only
            // those with Visible set.
            List<CMAtom> neighbours = this.PrimaryBondedNeighbours(atom) ?? new List<CMAtom>();
            int visibleCount = neighbours.Count(a => a.Visible);
            string1 += String.Format(CultureInfo.InvariantCulture, "                   Coordination number:  {0} ({1} visible)", neighbours.Count, visibleCount);
            string1 += Environment.NewLine;
            return string1;
        }
        /// <summary>
        /// Covers every visible atom in Atoms, not just the selected ones, and sends all the tables
        /// to the window logger in a single call. Atoms whose angle text is null or empty are
        /// skipped, so atoms with no visible neighbours add nothing.
        /// </summary>
        public virtual void PrintVisibleAngles()
        {
            string string1 = String.Format(CultureInfo.InvariantCulture, "\nAngle info for structure \"{0}\":-\n", Name);
            foreach (CMAtom atom in Atoms)
            {
                if (!atom.Visible)
                    continue;
                string test = VisibleAngleInfoForAtom(atom);
                if (!String.IsNullOrEmpty(test))
                    string1 += test;
            }
            
            WindowLogger.Instance.InfoFormat(string1);
        }
        /// <summary>
        /// In the base class this does nothing and returns false; derived structures can override
        /// it.
        /// </summary>
        public virtual bool PrintVisibleMolecules()
        {
            return false;
        }
        /// <summary>
        /// Turns the selection into a list once, then appends each atom's visible-neighbour angle
        /// table and a newline. When VisibleAngleInfoForAtom returns null, string concatenation
        /// treats it as empty, so only the newline is added.
        /// </summary>
        public String PrintAngleInfoForSelectedAtoms()
        {
            List<CMAtom> selAtoms = (SelectedAtomsExcludingPolyhedralVertices).ToList();
            if (selAtoms == null || selAtoms.Count == 0)
                return "";

            String string1 = String.Format(CultureInfo.InvariantCulture, "Angle info for structure \" {0}\":-", Name);
            string1 += Environment.NewLine;
            foreach (CMAtom atom in selAtoms)
            {
                string1 += VisibleAngleInfoForAtom(atom);
                string1 += Environment.NewLine;
            }
            return string1;
        }
        /// <summary>
        /// Virtual entry point for one atom's bond table; the base class uses the private table
        /// builder below.
        /// </summary>
        public virtual String BondInfoForAtom(CMAtom theAtom)
        {
            return PrintBondInfoForAtom(theAtom);
        }
        /// <summary>
        /// Returns empty when the atom has no bonded neighbours. Otherwise it builds a fixed-width
        /// table: a title, two column-header lines chosen by IsMolecule, a row for the central
        /// atom, then one row per visible neighbour giving its distance in Å. Separator lines frame
        /// each section, and the table ends with a blank line.
        /// </summary>
        private String PrintBondInfoForAtom(CMAtom theAtom)
        {
            int index = 1 + Atoms.IndexOf(theAtom);
            if (index == -1)
                return string.Empty;
            List<CMAtom> coordAtoms = PrimaryBondedNeighbours(theAtom);
            if (coordAtoms == null || coordAtoms.Count == 0)
                return string.Empty;

            String string1 = String.Format(CultureInfo.InvariantCulture, "Table of coordinates and bond distances around {0} ({1}) № {2}", theAtom.LabelForAtomOrSite(), theAtom.OccupancyStringForAtomOrSite(), index);
            string1 += Environment.NewLine;
            string1 += "-------------------------------------------------------------------------------------";
            string1 += Environment.NewLine;
            if (IsMolecule)
            {
                string1 += " Site    Elmt  Atom       Orthogonal Coordinates     Screen Coordinates        d [Å] ";
                string1 += Environment.NewLine;
                string1 += " Label   Sym   Number     x [Å]   y [Å]   z [Å]      x [Å]   y [Å]   z [Å]           ";
            }
            else
            {
                string1 += " Site    Elmt  Atom       Fractional Coordinates     Screen Coordinates        d [Å] ";
                string1 += Environment.NewLine;
                string1 += " Label   Sym   Number     x       y       z          x [Å]   y [Å]   z [Å]           ";
            }
            string1 += Environment.NewLine;
            string1 += "-------------------------------------------------------------------------------------";
            string1 += Environment.NewLine;

            // The element symbol and label go through StringUtils.ToUTF8 before they are padded
            // into columns.
            String symbol = StringUtils.ToUTF8(theAtom.PrincipalElementSymbol(), true);
            String label = StringUtils.ToUTF8(theAtom.LabelForAtomOrSite(), true);
            // Columns are: label left-aligned in 6 characters, symbol in 2, number in 9,
            // FracCoordinates at width 8 with 4 decimals, then OrthoCoordinates at width 8 with 3
            // decimals. The central atom's row leaves the distance column as spaces.
            string1 += String.Format(CultureInfo.InvariantCulture, " {0,-6}  {1,-2}    {2,-9}{3,8:0.0000}{4,8:0.0000}{5,8:0.0000}  {6,8:0.000}{7,8:0.000}{8,8:0.000}           ",
                label, symbol, index, theAtom.FracCoordinates.X, theAtom.FracCoordinates.Y, theAtom.FracCoordinates.Z, theAtom.OrthoCoordinates.X, theAtom.OrthoCoordinates.Y, theAtom.OrthoCoordinates.Z);
            string1 += Environment.NewLine;

            string1 += "-------------------------------------------------------------------------------------";
            string1 += Environment.NewLine;
            // Only visible neighbours get rows. Hidden neighbours still count for the empty check
            // above, so a table can come out with headers and no neighbour rows.
            foreach (CMAtom yatom in coordAtoms.Where(b => b.Visible))
            {
                // index is reused to hold each neighbour's 1-based number.
                index = 1 + Atoms.IndexOf(yatom);
                if (index == -1)
                    continue;
                symbol = StringUtils.ToUTF8(yatom.PrincipalElementSymbol(), true);
                label = StringUtils.ToUTF8(yatom.LabelForAtomOrSite(), true);
                
                // Uses the same layout as the central row, plus a final column: the Cartesian
                // distance between the two atoms' OrthoCoordinates.
                string1 += String.Format(CultureInfo.InvariantCulture, " {0,-6}  {1,-2}    {2,-9}{3,8:0.0000}{4,8:0.0000}{5,8:0.0000}  {6,8:0.000}{7,8:0.000}{8,8:0.000}  {9,8:0.000}",
                    label, symbol, index, yatom.FracCoordinates.X, yatom.FracCoordinates.Y, yatom.FracCoordinates.Z, yatom.OrthoCoordinates.X, yatom.OrthoCoordinates.Y, yatom.OrthoCoordinates.Z, CMVectorMath.VectorDistance(theAtom.OrthoCoordinates, yatom.OrthoCoordinates));
                string1 += Environment.NewLine;
            }
            string1 += "-------------------------------------------------------------------------------------";
            string1 += Environment.NewLine;
            string1 += Environment.NewLine;
            return string1;
        }
        /// <summary>
        /// Public wrapper that asks for angles between visible neighbours only.
        /// </summary>
        public String VisibleAngleInfoForAtom(CMAtom theAtom)
        {
            return AngleInfoForAtom(theAtom, true);
        }

        /// <summary>
        /// For a central atom, writes one row per unordered pair of neighbours, giving the angle at
        /// the central atom and the three side lengths. With n neighbours there are n(n-1)/2 rows;
        /// for 4 neighbours that is 6 rows: (0,1), (0,2), (0,3), (1,2), (1,3), (2,3). It returns an
        /// empty string when the atom has no neighbours or is not in Atoms. It returns null when
        /// filtering leaves no visible neighbour or a neighbour is not in Atoms.
        /// </summary>
        protected string AngleInfoForAtom(CMAtom theAtom, bool visibleOnly)
        {
            List<CMAtom> coordAtoms = PrimaryBondedNeighbours(theAtom);
            if (coordAtoms == null || coordAtoms.Count == 0)
                return string.Empty;
            int testCoordNumber;
            if (visibleOnly)
            {
                // When visibleOnly is set, hidden neighbours are removed before any pair is
                // formed, so the numbering and row count use only the visible ones.
                List<CMAtom> testCoordAtoms = new List<CMAtom>();
                foreach (CMAtom x in coordAtoms)
                {
                    if (x.Visible)
                        testCoordAtoms.Add(x);
                }
                if (testCoordAtoms.Count == 0)
                    return null;
                coordAtoms = testCoordAtoms.ToList();
            }
            int coordNumber = coordAtoms.Count;
            int index = Atoms.IndexOf(theAtom);
            if (index == -1)
                return "";
            String string1 = String.Format(CultureInfo.InvariantCulture, "Table of bond angles and distances around {0} ({1}) № {2}:",
                theAtom.LabelForAtomOrSite(), theAtom.OccupancyStringForAtomOrSite(), index + 1);
            string1 += Environment.NewLine;
            string1 += "----------------------------------------------------------------------------------------------------";
            string1 += Environment.NewLine;
            string1 += " A                 B                 C                  A-B-C [°]     A-B [Å]    B-C [Å]    C-A [Å] ";
            string1 += Environment.NewLine;
            string1 += "----------------------------------------------------------------------------------------------------";
            string1 += Environment.NewLine;

            // The central atom's padded label and number are built once and reused in the middle
            // (B) column of every row.
            CMAtom A = theAtom;
            String ystring = A.LabelForAtomOrSite().PadLeft(6);
            ystring += String.Format(CultureInfo.InvariantCulture, " (№ {0,5})", index + 1);
            // The outer loop stops one short because the last neighbour has no later partner. With
            // a single neighbour no rows are written, leaving only the headers.
            for (int AB = 0; AB < coordNumber - 1; AB++)
            {
                CMAtom ytest = coordAtoms[AB];
                String zstring = ytest.LabelForAtomOrSite().PadLeft(6);
                testCoordNumber = Atoms.IndexOf(ytest);
                if (testCoordNumber == -1)
                    return null;
                zstring += String.Format(CultureInfo.InvariantCulture, " (№ {0,5})", testCoordNumber + 1);
                double AB_dist = CMVectorMath.VectorDistance(ytest.OrthoCoordinates, A.OrthoCoordinates);
                // A line of spaces separates each group of rows that shares the same first
                // neighbour, but not before the first group.
                if (AB > 0)
                {
                    string1 += "                                                                      ";
                    string1 += Environment.NewLine;
                }
                // The vector from the central atom to the first neighbour of the pair stays fixed
                // through the inner loop. IncludedAngle measures it against the vector to each
                // later neighbour, which gives the angle at the central atom.
                CMVector thevect = CMVectorMath.SubtractVector(ytest.OrthoCoordinates, A.OrthoCoordinates);
                for (int BC = AB + 1; BC < coordNumber; BC++)
                {
                    CMAtom xtest = coordAtoms[BC];
                    CMVector thevect_2 = CMVectorMath.SubtractVector(xtest.OrthoCoordinates, A.OrthoCoordinates);
                    double angle = CMVectorMath.IncludedAngle(thevect, thevect_2);
                    double BC_dist = CMVectorMath.VectorDistance(A.OrthoCoordinates, xtest.OrthoCoordinates);
                    // Printed as A = first neighbour, B = central atom and C = second neighbour.
                    // So AB_dist is neighbour to centre, BC_dist is centre to second neighbour,
                    // and CA_dist is the distance between the two neighbours.
                    double CA_dist = CMVectorMath.VectorDistance(xtest.OrthoCoordinates, ytest.OrthoCoordinates);

                    String xstring = xtest.LabelForAtomOrSite().PadLeft(6);
                    testCoordNumber = Atoms.IndexOf(xtest);
                    if (testCoordNumber == -1)
                        return null;
                    xstring += String.Format(CultureInfo.InvariantCulture, " (№ {0,5})", testCoordNumber + 1);
                    string1 += String.Format(CultureInfo.InvariantCulture, " {0,-6}  {1,-6}  {2,-6}    {3,8:0.0000}   {4,8:0.0000}   {5,8:0.0000}   {6,8:0.0000}  ", zstring, ystring, xstring, angle, AB_dist, BC_dist, CA_dist);
                    string1 += Environment.NewLine;
                };
            };
            string1 += "----------------------------------------------------------------------------------------------------";
            string1 += Environment.NewLine;
            string1 += Environment.NewLine;

            return string1;
        }
        /// <summary>
        /// Returns one two-column flow-document table with rows From, To, Length and a vector row.
        /// For a crystal with HasErrors, the length and its error come from BondDistanceFromAtom.
        /// The error is multiplied by 10000 and printed with no decimals, in the last four-decimal
        /// place: length 1.9876 with error 0.0012 prints "1.9876(12) Å". Otherwise the plain
        /// Cartesian distance is shown.
        /// </summary>
        public IEnumerable<Block> InfoForBond(CMBond selBond)
        {
            bool showErrors = false;
            if (!IsMolecule)
            {
                // Every non-molecule structure reaching this point must be a CMCrystal, or the
                // cast throws InvalidCastException.
                CMCrystal cmCrystal = (CMCrystal)this;
                showErrors = cmCrystal.HasErrors;
            }

            Table table = CreateInfoAtomTable(2);
            CMAtom a = selBond.Atom1, b = selBond.Atom2;
            string symbolString = TaggedStringForFormulaString(a.SymbolOrOccupancyStringForAtomOrSite());
            // The <b> and <grey> tags are turned into formatted inlines by
            // StringFormatting.ConvertTags, after SplitFormulaString has split the text for
            // InfoFont.
            string systemString = $"<b>{a.LabelForAtomOrSite()}</b> ({symbolString})  <grey>№ {1 + Atoms.IndexOf(a)}</grey>";
            IEnumerable<Inline> inlines = StringFormatting.ConvertTags(SplitFormulaString(systemString, InfoFont, 134), InfoFont);
            TableRow aRow = new TableRow();
            table.RowGroups[0].Rows.Add(aRow);
            aRow.Cells.Add(AtomLabelTableCell(new Paragraph(new Run("From:"))));
            var paragraph = DataParagraph(inlines);
            aRow.Cells.Add(DataTableCell(paragraph));
            symbolString = TaggedStringForFormulaString(b.SymbolOrOccupancyStringForAtomOrSite());
            systemString = $"<b>{b.LabelForAtomOrSite()}</b> ({symbolString})  <grey>№ {1 + Atoms.IndexOf(b)}</grey>";
            inlines = StringFormatting.ConvertTags(SplitFormulaString(systemString, InfoFont, 134), InfoFont);
            TableRow bRow = new TableRow();
            table.RowGroups[0].Rows.Add(bRow);
            bRow.Cells.Add(AtomLabelTableCell(new Paragraph(new Run("To:"))));
            paragraph = DataParagraph(inlines);
            bRow.Cells.Add(DataTableCell(paragraph));
            if (showErrors)
            {
                CMCrystal cmCrystal = (CMCrystal)this;
                double error;
                double length = cmCrystal.BondDistanceFromAtom(a, b, out error);
                systemString = String.Format(CultureInfo.InvariantCulture, "{0:F4}({1:F0}) Å", length, 10000*error);
            }
            else
            {
                systemString = String.Format(CultureInfo.InvariantCulture, "{0:F4} Å", CMVectorMath.VectorDistance(a.OrthoCoordinates, b.OrthoCoordinates));
            }
            TableRow lengthRow = new TableRow();
            table.RowGroups[0].Rows.Add(lengthRow);
            lengthRow.Cells.Add(AtomLabelTableCell(new Paragraph(new Run("Length:"))));
            lengthRow.Cells.Add(DataTableCell(DataParagraph(StringFormatting.ConvertTags(new List<Inline>() { new Run(systemString) }, InfoFont))));
            // The vector is b minus a in fractional coordinates, so it points from the From atom
            // to the To atom.
            CMVector vect = CMVectorMath.SubtractVector(b.FracCoordinates, a.FracCoordinates);
            TableRow vectorRow = new TableRow();
            table.RowGroups[0].Rows.Add(vectorRow);
            if (!IsMolecule)
            {
                // The signs of V and W are moved in front of their absolute values so the text
                // reads as a sum. For example, U=0.5, V=-0.25, W=0 prints "0.500 a - 0.250 b +
                // 0.000 c". U keeps its own sign.
                char sign1 = '+'; if (vect.V < 0) sign1 = '-';
                char sign2 = '+'; if (vect.W < 0) sign2 = '-';
                vectorRow.Cells.Add(AtomLabelTableCell(new Paragraph(new Run("Lattice Vector:"))));
                systemString = String.Format(CultureInfo.InvariantCulture, "{0:F3} <b>a</b> {1} {2:F3} <b>b</b> {3} {4:F3} <b>c</b>", vect.U, sign1, Math.Abs(vect.V), sign2, Math.Abs(vect.W));
            }
            else
            {
                // For molecules, the same fractional-coordinate difference is printed as three
                // components with Å units.
                vectorRow.Cells.Add(AtomLabelTableCell(new Paragraph(new Run("Bond Vector:"))));
                systemString = String.Format(CultureInfo.InvariantCulture, "{0:F3} Å, {1:F3} Å, {2:F3} Å", vect.U, vect.V, vect.W);
            }
            vectorRow.Cells.Add(DataTableCell(DataParagraph(StringFormatting.ConvertTags(new List<Inline>() { new Run(systemString) }, InfoFont))));
            return new List<Block>() { table };
        }
        /// <summary>
        /// Returns empty when no bonds are selected; otherwise the heading, then one summary line
        /// per selected bond, each followed by a newline.
        /// </summary>
        public String PrintInfoForSelectedBonds()
        {
            IEnumerable<CMBond> selBonds = SelectedBonds;
            if (selBonds == null || selBonds.Count() == 0)
                return "";
            String string1 = String.Format(CultureInfo.InvariantCulture, "Selected bond info info for structure \" {0}\":-", Name);
            string1 += Environment.NewLine;
            foreach (CMBond bond in selBonds)
            {
                string1 += PrintInfoForBond(bond);
                string1 += Environment.NewLine;
            }
            return string1;
        }
        /// <summary>
        /// Virtual one-line summary: the two labels, the Cartesian distance to three decimals, then
        /// the fractional-coordinate difference b minus a in braces.
        /// </summary>
        protected virtual String PrintInfoForBond(CMBond theBond)
        {
            CMAtom a = theBond.Atom1, b = theBond.Atom2;
            double length = CMVectorMath.VectorDistance(a.OrthoCoordinates, b.OrthoCoordinates);
            
            CMVector vect = CMVectorMath.SubtractVector(b.FracCoordinates, a.FracCoordinates);
            return String.Format(CultureInfo.InvariantCulture, "{0} -> {1}  {2:F3} Å; Vector: {{{3:F3}, {4:F3}, {5:F3} Å}}",
                a.LabelForAtomOrSite(), b.LabelForAtomOrSite(), length, vect.U, vect.V, vect.W);
        }
        /// <summary>
        /// Builds rows in a fixed order: direction, magnitude, then, when the host atom is set, the
        /// host atom, its coordinates and screen position.
        /// </summary>
        public IEnumerable<Block> InfoForAtomVector(CMAtomVector selVector)
        {
            String systemString;
            Table table = CreateInfoAtomTable(2);
            CMAtom atom = selVector.HostAtom;
            // When the host atom is null or not in Atoms, IndexOf gives -1, and the "From Atom"
            // row would show number 0.
            int atomIndex = Atoms.IndexOf(atom);
            TableRow directionRow = new TableRow();
            table.RowGroups[0].Rows.Add(directionRow);

            directionRow.Cells.Add(AtomLabelTableCell(new Paragraph(new Run("Direction:"))));
            if (IsMolecule)
            {
                systemString = String.Format(CultureInfo.InvariantCulture, "[{0:F4}, {1:F4}, {2:F4}]",
                                                        selVector.Direction.U, selVector.Direction.V, selVector.Direction.W);
            }
            else
            {
                // Same sign handling as the bond lattice vector: V and W are shown as absolute
                // values after an explicit + or -.
                char sign1 = '+'; if (selVector.Direction.V < 0) sign1 = '-';
                char sign2 = '+'; if (selVector.Direction.W < 0) sign2 = '-';
                systemString = String.Format(CultureInfo.InvariantCulture, "{0:F3} <b>a</b> {1} {2:F3} <b>b</b> {3} {4:F3} <b>c</b>",
                                            selVector.Direction.U, sign1, Math.Abs(selVector.Direction.V), sign2, Math.Abs(selVector.Direction.W));
            }
            directionRow.Cells.Add(DataTableCell(DataParagraph(StringFormatting.ConvertTags(new List<Inline>() { new Run(systemString) }, InfoFont))));
            TableRow lengthRow = new TableRow();
            table.RowGroups[0].Rows.Add(lengthRow);

            lengthRow.Cells.Add(AtomLabelTableCell(new Paragraph(new Run("Magnitude:"))));
            systemString = String.Format(CultureInfo.InvariantCulture, "{0:F3} Å", selVector.Length);
            lengthRow.Cells.Add(DataTableCell(DataParagraph(StringFormatting.ConvertTags(new List<Inline>() { new Run(systemString) }, InfoFont))));
            // The host-atom, coordinate and screen rows are added only when a host atom is set;
            // every later use of atom depends on this check.
            if (atom != null)
            {
                TableRow aRow = new TableRow();
                table.RowGroups[0].Rows.Add(aRow);

                aRow.Cells.Add(AtomLabelTableCell(new Paragraph(new Run("From Atom:"))));
                systemString = String.Format(CultureInfo.InvariantCulture, "<b>{0}</b> ({1}) <grey>№ {2}</grey>", atom.LabelForAtomOrSite(), atom.SymbolOrOccupancyStringForAtomOrSite(), 1 + atomIndex);
                aRow.Cells.Add(DataTableCell(DataParagraph(StringFormatting.ConvertTags(new List<Inline>() { new Run(systemString) }, InfoFont))));
            TableRow coordRow = new TableRow();
            table.RowGroups[0].Rows.Add(coordRow);
            if (IsMolecule)
            {
                coordRow.Cells.Add(AtomLabelTableCell(new Paragraph(new Italic(new Run("Ortho xyz:")))));
                systemString = String.Format(CultureInfo.InvariantCulture, "{0:F3} Å, {1:F3} Å, {2:F3} Å", atom.FracCoordinates.X, atom.FracCoordinates.Y, atom.FracCoordinates.Z);
            }
            else
            {
                coordRow.Cells.Add(AtomLabelTableCell(new Paragraph(new Italic(new Run("Frac xyz:")))));
                systemString = String.Format(CultureInfo.InvariantCulture, "{0:F4}, {1:F4}, {2:F4}", atom.FracCoordinates.X, atom.FracCoordinates.Y, atom.FracCoordinates.Z);
            }
            coordRow.Cells.Add(DataTableCell(DataParagraph(StringFormatting.ConvertTags(new List<Inline>() { new Run(systemString) }, InfoFont))));
            TableRow screenCoordRow = new TableRow();
            table.RowGroups[0].Rows.Add(screenCoordRow);

            screenCoordRow.Cells.Add(AtomLabelTableCell(new Paragraph(new Italic(new Run("Screen xyz:")))));
            // Screen coordinates are the orthogonal coordinates minus PlotCentre. For example,
            // position (5,2,1) with centre (4,2,0) prints "1.000, 0.000, 1.000 Å".
            systemString = String.Format(CultureInfo.InvariantCulture, "{0:F3}, {1:F3}, {2:F3} Å", atom.OrthoCoordinates.X - PlotCentre.X, atom.OrthoCoordinates.Y - PlotCentre.Y, atom.OrthoCoordinates.Z - PlotCentre.Z);
            screenCoordRow.Cells.Add(DataTableCell(DataParagraph(StringFormatting.ConvertTags(new List<Inline>() { new Run(systemString) }, InfoFont))));
            }
            return new List<Block>() { table };
        }
        /// <summary>
        /// Goes through all of Polyhedra and appends PrintInfoForPolyhedron plus a newline for each
        /// one marked Selected; it does not look at atom selection. If none are selected it returns
        /// an empty string.
        /// </summary>
        public String PrintPolyhedronInfoForSelectedAtoms()
        {
            String retVal = String.Empty;
            foreach (CMPolyhedron polyhedron in Polyhedra)
            {
                if (polyhedron.Selected)
                {
                    retVal += PrintInfoForPolyhedron(polyhedron);
                    retVal += Environment.NewLine;
                }
            }

            return retVal;
        }
        #endregion
    }
}
