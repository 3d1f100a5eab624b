/*
 * Builds the WPF flow-document tables shown in the info panel for a selected atom, for a group of
 * selected atoms, and for a multi-selection title. InfoForAtom fills one table top to bottom: a
 * label row, coordinate rows, an optional GEP row, and a bond summary. When bonds exist it adds a
 * distance-sorted bond list, then mean length, coordination and polyhedron rows.
 * InfoForSelectedAtoms averages the positions of the selection and reports the centroid and the
 * mean spread around it. Each method returns its table as a single Block, and rows are always
 * appended to RowGroups[0] of the table that CreateInfoAtomTable or CreateTitleTable returns.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using CMUtils;
using VelriRia;
using log4net;
using Microsoft.Win32;
using Table = System.Windows.Documents.Table;
namespace AlreDor.Model
{
    public abstract partial class CMStructure : CMIRedBlueStereo, ICloneable
    {
        /// <summary>  Information string for selected atom
        /// </summary>
        public IEnumerable<Block> InfoForAtom(CMAtom selAtom)
        {
            // Both values stay at their defaults for molecules, so the GEP row and the error
            // columns below only appear for crystals.
            string formattedGep = null;
            bool hasErrors = false;
            if (!IsMolecule)
            {
                // Any structure that is not a molecule must be a CMCrystal, or this cast throws
                // InvalidCastException.
                CMCrystal crystal = (CMCrystal)this;
                hasErrors = crystal.HasErrors;
                formattedGep = crystal.FormattedGEPStringForAtom(selAtom);
            }

            CMSite site = selAtom.Site;
            // The position in Atoms is shown 1-based after the № sign, so index 0 displays as № 1.
            int atomNum = Atoms.IndexOf(selAtom);

            Table table = CreateInfoAtomTable(3, new[] {42.0,42.0, 92.0});
            
            // (atom number and formula string)
            string formula = TaggedStringForFormulaString( selAtom.SymbolOrOccupancyStringForAtomOrSite());
            // The header text mixes inline tags (<b>, <grey>) with plain text. It is split with
            // InfoFont and then passed through ConvertTags to become Inlines.
            string t = $"<b>{selAtom.LabelForAtomOrSite()}</b> ({formula}) <grey>№ {1 + atomNum}</grey>";
            IEnumerable<Inline> raw = SplitFormulaString( t, InfoFont, 134);
            IEnumerable<Inline> lines = raw.ConvertTags(InfoFont);
            // Create a TableRow containing a label-cell (left) and a data-cell (span rest)
            var row = new TableRow();
            table.RowGroups[0].Rows.Add(row); // add a row to the first table group
                                              // left label cell
            row.Cells.Add(AtomLabelTableCell(new Paragraph(new Run("Atom:"))));
            var p = DataParagraph(lines);
            row.Cells.Add(DataTableCell(p, 3, TextAlignment.Left));
            
            TableRow xyzRow = new TableRow();
            table.RowGroups[0].Rows.Add(xyzRow);
            // Molecules get a three-decimal ångström line. Crystals get four-decimal fractional
            // coordinates, with standard uncertainties when the crystal reports errors.
            if (IsMolecule)
            {
                xyzRow.Cells.Add(AtomLabelTableCell(new Paragraph(new Run("Ortho xyz:"))));
                t = string.Format( CultureInfo.InvariantCulture,"{0:F3}, {1:F3}, {2:F3} Å", selAtom.FracCoordinates.X, selAtom.FracCoordinates.Y, selAtom.FracCoordinates.Z);
            }
            else
            {
                xyzRow.Cells.Add(AtomLabelTableCell(new Paragraph(new Run("Frac xyz:"))));
                CMVector sigma = site.SigmaFrac;
                // Uncertainties are printed only when HasErrors is set and at least one sigma
                // component is positive; an all-zero sigma falls back to plain coordinates.
                if (hasErrors && ( sigma.X > 0 || sigma.Y > 0 || sigma.Z > 0))
                {
                     // <coords>(<errors>)
                    double precision = 10000.0;
                    // Each sigma is scaled by 10^4 and rounded to an integer to give the usual
                    // parenthesised last-digit notation. For example, X = 0.12345 with sigma
                    // 0.00023 prints as 0.1235(2).
                    t = string.Format( CultureInfo.InvariantCulture,"{0:F4}({1:F0}), {2:F4}({3:F0}), {4:F4}({5:F0})",
                            selAtom.FracCoordinates.X, precision * sigma.X,
                            selAtom.FracCoordinates.Y, precision * sigma.Y,
                            selAtom.FracCoordinates.Z, precision * sigma.Z);
                }
                else
                {
                    t = string.Format( CultureInfo.InvariantCulture,"{0:F4}, {1:F4}, {2:0.0000}",selAtom.FracCoordinates.X, selAtom.FracCoordinates.Y, selAtom.FracCoordinates.Z);
                }
            }
            xyzRow.Cells.Add(DataTableCell(DataParagraph( new List<Inline>(){new Run(t)}.  ConvertTags(InfoFont)), 3, TextAlignment.Left));

            var row1 = new TableRow();
            table.RowGroups[0].Rows.Add(row1);
            row1.Cells.Add(AtomLabelTableCell(new Paragraph(new Run("Screen xyz:"))));
            // Screen coordinates are the orthogonal coordinates relative to PlotCentre, so an atom
            // at the plot centre shows 0.000 Å on each axis.
            t = string.Format( CultureInfo.InvariantCulture,"{0:F3} Å, {1:F3} Å, {2:F3} Å",
                selAtom.OrthoCoordinates.X - PlotCentre.X, selAtom.OrthoCoordinates.Y - PlotCentre.Y, selAtom.OrthoCoordinates.Z - PlotCentre.Z);
            row1.Cells.Add(DataTableCell(DataParagraph( new List<Inline>(){new Run(t)}.  ConvertTags(InfoFont)), 3, TextAlignment.Left));

            // The GEP row is added only for crystals whose FormattedGEPStringForAtom result is
            // non-empty.
            if (!string.IsNullOrEmpty(formattedGep))
            {
                TableRow gepRow = new TableRow();
                table.RowGroups[0].Rows.Add(gepRow);
                gepRow.Cells.Add(AtomLabelTableCell(new Paragraph(new Run("GEP:"))));
                t = string.Format( CultureInfo.InvariantCulture, "{0}", formattedGep);
                gepRow.Cells.Add(DataTableCell(DataParagraph( new List<Inline>(){new Run(t)}.  ConvertTags(InfoFont)), 3, TextAlignment.Left));
            }
        
            
            // bonds
            double meanBondDistance = 0;
            // A null result from BondsContainingAtom is treated as no bonds, so the counting and
            // listing below work on an empty array.
            List<CMBond> bonds = BondsContainingAtom(selAtom);
            CMBond[] bonds_array = bonds?.ToArray() ?? Array.Empty<CMBond>();
            int numBonds = bonds_array.Length;
            int numBondsV = 0;
            int numPBonds = 0;
            int numSBonds = 0;
            int numPBondsV = 0;
            int numSBondsV = 0;
            // A single pass counts all bonds, primary and secondary bonds, and how many of each
            // have visible atoms. These counts drive the summary text and the mean length.
            foreach (CMBond bond in bonds_array)
            {
                bool vis = bond.HasVisibleAtoms;
                if (vis)
                    numBondsV++;
                if (bond.IsPrimaryBond)
                {
                    numPBonds++;
                    if (vis)
                        numPBondsV++;
                }
                else
                {
                    numSBonds++;
                    if (vis)
                        numSBondsV++;
                }
            }
            int coordNum;
            // Molecules take the coordination number from the primary bond count. Crystals use the
            // site's stored CoordNum, which can differ from the number of bonds listed.
            if (IsMolecule)
                coordNum = numPBonds;
            else
                coordNum = site.CoordNum;

            // Example: 4 visible primary bonds out of a coordination of 6, plus 2 visible
            // secondary bonds, gives "4 of 6 primary visible:-" followed by a grey line "plus 2
            // secondary bonds". When no bond is visible, the text is "0 of N visible", or "None"
            // if the coordination number is 0.
            if (numBondsV > 0)
            {
                t = string.Format( CultureInfo.InvariantCulture,"{0} of {1} primary visible:-", numPBondsV, coordNum);
                if (numSBonds > 0)
                {
                    t += string.Format(CultureInfo.InvariantCulture, "\n<grey>plus {0} secondary bond</grey>", numSBondsV);
                    if (numSBonds > 1) t += "<grey>s</grey>";
                }
            }
            else
            {
                if (coordNum > 0)
                    t = string.Format( CultureInfo.InvariantCulture,"{0} of {1} visible", numBondsV, coordNum);
                else
                    t = "None";
            }                    
   
            var row2 = new TableRow();
            table.RowGroups[0].Rows.Add(row2);
            row2.Cells.Add(AtomLabelTableCell(new Paragraph(new Run("Bonds:"))));

            row2.Cells.Add(DataTableCell(DataParagraph( new List<Inline>(){new Run(t)}.  ConvertTags(InfoFont)), 3, TextAlignment.Left));

            // The bond list, its headers and everything after it are only built when the atom has
            // at least one bond.
            if (numBonds > 0)
            {
                // Sorting with DistanceComparer fixes the row order. The running number 1 + x
                // shown in each row follows this sorted order, not the order of the original bond
                // list.
                Array.Sort(bonds_array, new DistanceComparer());
                TableRow hr1 = new TableRow();
                table.RowGroups[0].Rows.Add(hr1);
                // The rule rows have an empty first cell and a second cell spanning three, so the
                // line sits under the Atom, № and d columns.
                hr1.Cells.Add(ShortDataTableCell(new Paragraph(new Run("")), 1, TextAlignment.Left));
                hr1.Cells.Add(ShortDataTableCell(new Paragraph(new Run("—————————————")), 3, TextAlignment.Left));
                                                 
                TableRow blank = new TableRow();
                table.RowGroups[0].Rows.Add(blank);
                blank.Cells.Add(DataTableCell(new Paragraph(new Run("")), 1, TextAlignment.Left));
                // Column headers for the per-bond rows: partner label, partner number and bond
                // distance in ångström.
                blank.Cells.Add(DataTableCell(DataParagraph( new List<Inline>(){new Run("Atom")}.  ConvertTags(InfoFont)), 1, TextAlignment.Left));
                blank.Cells.Add(DataTableCell(DataParagraph( new List<Inline>(){new Run("<grey>№</grey>")}.  ConvertTags(InfoFont)), 1, TextAlignment.Left));
                blank.Cells.Add(DataTableCell(DataParagraph( new List<Inline>(){new Run("d [Å]")}.  ConvertTags(InfoFont)), 1, TextAlignment.Left));
                TableRow hr2 = new TableRow();
                table.RowGroups[0].Rows.Add(hr2);
                hr2.Cells.Add(ShortDataTableCell(new Paragraph(new Run("")), 1, TextAlignment.Left));
                hr2.Cells.Add(ShortDataTableCell(new Paragraph(new Run("—————————————")), 3, TextAlignment.Left));
                for (int x = 0; x < numBonds; x++)
                {
                    CMBond bond = bonds_array[x];
                    CMAtom a = null;
                    // The partner is whichever end of the bond is not the selected atom.
                    if (bond.Atom1 == selAtom)
                        a = bond.Atom2;
                    else
                        a = bond.Atom1;
                    string atomNumStr = string.Empty;
                    int n = Atoms.IndexOf(a);
                    // A partner missing from Atoms gets "?" instead of a number; otherwise it gets
                    // its 1-based index.
                    if (n == -1)
                        atomNumStr = "?";
                    else
                        atomNumStr = string.Format( CultureInfo.InvariantCulture,"{0}", 1 + n);
                    TableRow row3 = new TableRow();
                    table.RowGroups[0].Rows.Add(row3);

                    string start = string.Empty;
                    string end = string.Empty;
                    string pre = string.Empty;
                    
                    // Style tags are built as matching open/close pairs: bonds with hidden atoms
                    // are italic with a "Hidden → " prefix, and secondary bonds are grey. The
                    // closing grey tag is prepended to end so the tags nest in reverse order. A
                    // hidden secondary bond x = 0 gives "<i><grey>Hidden → 1.</grey></i>".
                    if (!bond.HasVisibleAtoms)
                    {
                        start += "<i>";
                        end += "</i>";
                        pre = "Hidden → ";
                    }
                    if (!bond.IsPrimaryBond)
                    {
                        start += "<grey>";
                        end = "</grey>" + end;
                    }                   
                       
                    // For crystals with errors, BondDistanceFromAtom writes meanBondDistance
                    // through its out parameter. That value is printed scaled by 10^4 in
                    // parentheses after the length. Without errors, the variable is not used.
                    if (hasErrors)
                    {
                        CMCrystal crystal = (CMCrystal)this;
                        crystal.BondDistanceFromAtom(selAtom, a, out meanBondDistance);
                    }

                    string strType = a.LabelForAtomOrSite();
                    // Labels longer than 8 characters are cut to their first 8 characters plus
                    // "...", keeping the label column narrow.
                    if (strType.Length > 8)
                    {
                        strType = strType.Substring(0, 8) + "...";
                    }
                    // Secondary rows are already grey through start/end. Primary rows grey only
                    // the running number, leaving the dot and the rest of the row in normal
                    // colour.
                    if (!bond.IsPrimaryBond)
                    {
                        string num = string.Format( CultureInfo.InvariantCulture,"{1}{3}{0}.{2}", 1 + x, start, end, pre);
                        row3.Cells.Add(LabelTableCell(DataParagraph(new List<Inline>(){new Run(num)}.  ConvertTags(InfoFont)), TextAlignment.Right));
                    }
                    else
                    {
                        string num = string.Format( CultureInfo.InvariantCulture,"{1}{3}<grey>{0}</grey>.{2}", 1 + x, start, end, pre);
                        row3.Cells.Add(LabelTableCell(DataParagraph(new List<Inline>(){new Run(num)}.  ConvertTags(InfoFont)), TextAlignment.Right));
                    }
                    
                    string t1 = string.Format( CultureInfo.InvariantCulture,"{1}{0}{2}", strType, start, end);
                    row3.Cells.Add(DataTableCell(DataParagraph( new List<Inline>(){new Run(t1)}.  ConvertTags(InfoFont)), 1, TextAlignment.Left));
                    
                    // The partner number follows the same rule: greyed explicitly for primary
                    // bonds, and greyed by the wrapper tags for secondary bonds.
                    if (!bond.IsPrimaryBond)
                        row3.Cells.Add(DataTableCell(DataParagraph( new List<Inline>(){new Run(string.Format( CultureInfo.InvariantCulture,"{1}{0}{2}", atomNumStr, start, end))}.  ConvertTags(InfoFont)), 1, TextAlignment.Left));
                    else
                        row3.Cells.Add(DataTableCell(DataParagraph( new List<Inline>(){new Run(string.Format( CultureInfo.InvariantCulture,"{1}<grey>{0}</grey>{2}", atomNumStr, start, end))}.  ConvertTags(InfoFont)), 1, TextAlignment.Left));

                    // The distance column shows bond.Length() to four decimals, with the scaled
                    // uncertainty in parentheses only when the crystal has errors.
                    if (!hasErrors)
                        row3.Cells.Add(DataTableCell(DataParagraph( new List<Inline>(){new Run(string.Format( CultureInfo.InvariantCulture,"{1}{0:F4}{2}",bond.Length(), start, end))}.  ConvertTags(InfoFont)), 1, TextAlignment.Left));
                    else
                        row3.Cells.Add(DataTableCell(DataParagraph( new List<Inline>(){new Run(string.Format( CultureInfo.InvariantCulture,"{1}{0:F4}({3:F0}){2}",
                            bond.Length(), start, end, meanBondDistance * 10000))}.  ConvertTags(InfoFont)), 1, TextAlignment.Left));                         
                }
                TableRow hr3 = new TableRow();
                table.RowGroups[0].Rows.Add(hr3);
                hr3.Cells.Add(ShortDataTableCell(new Paragraph(new Run("")), 1, TextAlignment.Left));
                hr3.Cells.Add(ShortDataTableCell(new Paragraph(new Run("—————————————")), 3, TextAlignment.Left));
                // The mean is taken over primary bonds only, so the numPBonds > 0 guard keeps the
                // division defined. For example, primary lengths 2.0 and 2.2 Å give "2.100 Å".
                // When secondary bonds also exist, the text ends with "(primary bonds)" to say
                // which bonds were averaged.
                if (numPBonds > 0)
                {
                    double meanBondLength = 0;     
                    foreach (CMBond bond in bonds_array)
                    {
                        if (bond.IsPrimaryBond)
                        {
                            meanBondLength += bond.Length();
                        }
                    }
                    meanBondLength /= numPBonds;

                    t = string.Format( CultureInfo.InvariantCulture,"{0:F3} Å", meanBondLength);
                    if (numPBonds < bonds_array.Count())
                    {
                        t += string.Format( CultureInfo.InvariantCulture," (primary bonds)");
                    }
                    
                    TableRow mBondLength = new TableRow();
                    table.RowGroups[0].Rows.Add(mBondLength);
                    mBondLength.Cells.Add(AtomLabelTableCell(new Paragraph(new Run("Mean Length:"))));
                    mBondLength.Cells.Add(DataTableCell(DataParagraph( new List<Inline>(){new Run(t)}.  ConvertTags(InfoFont)), 3, TextAlignment.Left));
                }
                    
                // The coordination row appears only when CoordinationStringForAtomDescriptor
                // returns a non-empty string.
                string coordStr = CoordinationStringForAtomDescriptor(selAtom);
                if (!String.IsNullOrEmpty(coordStr))
                {
                    TableRow coord = new TableRow();
                    table.RowGroups[0].Rows.Add(coord);
                    coord.Cells.Add(AtomLabelTableCell(new Paragraph(new Run("Coordination:"))));                      
                    coord.Cells.Add(DataTableCell(DataParagraph( new List<Inline>(){new Run(coordStr)}.  ConvertTags(InfoFont)), 3, TextAlignment.Left));
                }

                
                // polyhedra
                if (bonds_array.Length >= 3)
                { 
                    // A polyhedron is only looked up for atoms with three or more bonds, and
                    // PolyhedronWithHostAtom may still return null, in which case no polyhedron
                    // rows are added.
                    CMPolyhedron polyhedron = PolyhedronWithHostAtom(selAtom);
                    if (polyhedron != null)
                    {
                        // The face/volume row needs more than one face. The distortion row below
                        // is added whenever a polyhedron exists, whatever its face count.
                        if (polyhedron.Faces.Count > 1)
                        {
                            t = string.Format( CultureInfo.InvariantCulture,"{0} faces: {1} -  {2:F3} Å³", polyhedron.Faces.Count, polyhedron.FaceSummaryAsTaggedString(), polyhedron.Volume());
                            TableRow face = new TableRow();
                            table.RowGroups[0].Rows.Add(face);
                            face.Cells.Add(AtomLabelTableCell(new Paragraph(new Run("Polyhedron:"))));                      
                            face.Cells.Add(DataTableCell(DataParagraph( new List<Inline>(){new Run(t)}.  ConvertTags(InfoFont)), 3, TextAlignment.Left));
                        }

                        // The three distortion indices are shown side by side to three decimals,
                        // separated by bullets.
                        t = string.Format( CultureInfo.InvariantCulture,"{0:F3} TX • {1:F3} XTX • {2:F3} XX",
                                    polyhedron.DistortionIndexTX(),
                                    polyhedron.DistortionIndexXTX(),
                                    polyhedron.DistortionIndexXX());
               
                        TableRow distDesk2 = new TableRow();
                        table.RowGroups[0].Rows.Add(distDesk2);
                        distDesk2.Cells.Add(AtomLabelTableCell(new Paragraph(new Run("Distortion:"))));
                        distDesk2.Cells.Add(DataTableCell(DataParagraph(
                                                new List<Inline>() { new Run(t) }.
                                                ConvertTags(InfoFont)),
                                            3, TextAlignment.Left));
                    }
                }
            }

            return
                new List<Block>() { table };
        }
                                   
        /// <summary> Info string for selection of atoms
        /// </summary>
        public IEnumerable<Block> InfoForSelectedAtoms()
        {
            string s = string.Empty;
            // The selection is copied to a list once, so the counts, centroid and distance loop
            // all work on the same snapshot of SelectedAtoms.
            List<CMAtom> selectedAtoms = SelectedAtoms.ToList();
            
            Table table = CreateInfoAtomTable(4);
            TableRow row1 = new TableRow();
            table.RowGroups[0].Rows.Add(row1);
            row1.Cells.Add(AtomLabelTableCell(new Paragraph(new Run("Selection:"))));
            row1.Cells.Add(DataTableCell(DataParagraph(new Run(string.Format( CultureInfo.InvariantCulture,"{0} atoms", selectedAtoms.Count))), 3, TextAlignment.Left));
            
            // Both centroids are built by summing coordinates and then scaling by 1/count. The
            // summing loop assigns the return value of Add back to the running vector.
            CMVector centreFrac = new CMVector();
            CMVector centreOrtho = new CMVector();
            foreach (var atom in selectedAtoms) 
            {
                centreFrac = atom.FracCoordinates.Add(centreFrac);
                centreOrtho = atom.OrthoCoordinates.Add(centreOrtho);
            }
            centreFrac = centreFrac.CopyWithScale(1.0 / selectedAtoms.Count);
            centreOrtho = centreOrtho.CopyWithScale(1.0 / selectedAtoms.Count);
            
            TableRow r2 = new TableRow();
            table.RowGroups[0].Rows.Add(r2);
            // In the molecule branch the label says "Ortho xyz", but the value printed is
            // centreFrac. In the crystal branch the same centroid is shown as fractional
            // coordinates to four decimals.
            if (IsMolecule)
            {
                r2.Cells.Add(AtomLabelTableCell(new Paragraph(new Run("Ortho xyz:"))));
                s = string.Format( CultureInfo.InvariantCulture,"{0:F3} Å, {1:F3} Å, {2:F3} Å", centreFrac.X, centreFrac.Y, centreFrac.Z);
            }
            else
            {
                r2.Cells.Add(AtomLabelTableCell(new Paragraph(new Run("Frac xyz:"))));
                s = string.Format( CultureInfo.InvariantCulture,"{0:F4}, {1:F4}, {2:F4}", centreFrac.X, centreFrac.Y, centreFrac.Z);
            }
            
            r2.Cells.Add(DataTableCell(DataParagraph(new List<Inline>(){new Run(s)}.ConvertTags(InfoFont)), 3, TextAlignment.Left));

            TableRow r3 = new TableRow();
            table.RowGroups[0].Rows.Add(r3);
            r3.Cells.Add(AtomLabelTableCell(new Paragraph(new Run("Screen xyz:"))));
            // As in the single-atom view, screen coordinates are the orthogonal centroid minus
            // PlotCentre.
            s = string.Format( CultureInfo.InvariantCulture,"{0:F3} Å, {1:F3} Å, {2:F3} Å", centreOrtho.X - PlotCentre.X, centreOrtho.Y - PlotCentre.Y, centreOrtho.Z - PlotCentre.Z);
            r3.Cells.Add(DataTableCell(DataParagraph(new List<Inline>(){new Run(s)}.ConvertTags(InfoFont)), 3, TextAlignment.Left));

                    
            // mean distance from centre
            double sumDist = 0;
            // The mean distance is the average orthogonal distance of each selected atom from the
            // orthogonal centroid. For example, atoms at (0,0,0) and (2,0,0) have centroid
            // (1,0,0), giving "1.0000 Å".
            foreach (CMAtom a in selectedAtoms)
            {
                sumDist += CMVectorMath.VectorDistance(centreOrtho, a.OrthoCoordinates);
            }
            sumDist /= 1.0 * selectedAtoms.Count;
            s = string.Format( CultureInfo.InvariantCulture,"{0:F4} Å", sumDist);
            TableRow r4 = new TableRow();
            table.RowGroups[0].Rows.Add(r4);
            r4.Cells.Add(AtomLabelTableCell(new Paragraph(new Run("Mean Distance:"))));
            r4.Cells.Add(DataTableCell(DataParagraph(new List<Inline>(){new Run(s)}.ConvertTags(InfoFont)), 3, TextAlignment.Left));
                    
            return
                new List<Block>() { table };
        }
        
        /// <summary> Single-column table in the selection font
        /// </summary>
        protected Table CreateTitleTable()
        {
            // The table takes its font family, size, style, weight and stretch from SelectionFont
            // and has no border.
            var table = new Table
            {
                FontFamily = SelectionFont.Typeface.FontFamily,
                FontSize = SelectionFont.Size,
                FontStyle = SelectionFont.Typeface.Style,
                FontWeight = SelectionFont.Typeface.Weight,
                FontStretch = SelectionFont.Typeface.Stretch,
                BorderThickness = new Thickness(0),
            };
            var column = new TableColumn();
            table.Columns.Add(column);
            // One row group is added here because callers append their rows to RowGroups[0].
            table.RowGroups.Add(new TableRowGroup());
            return table;
        }
                
        /// <summary> Information about multi-selection of stuff
        /// (bonds, structures, etc)
        /// </summary>
        public IEnumerable<Block> InfoForMultiSelected(string elementName, int numSelectedAtoms)
        {
            // With elementName "bonds" and numSelectedAtoms 3, this produces "(3 bonds selected)".
            string s = string.Format(CultureInfo.InvariantCulture, "({0} {1} selected)", numSelectedAtoms, elementName);
            Table table = CreateTitleTable();
            TableRow r1 = new TableRow();
            table.RowGroups[0].Rows.Add(r1);
            TableCellCollection c1 = r1.Cells;
            // The run sets its own size, weight, grey colour and font family, overriding the
            // table's SelectionFont for this text. The cell centres it across the single column.
            var topText = new TableCell(
                    new Paragraph(
                        new Run(s)
                        {
                            FontSize = 16,
                            FontWeight = FontWeights.Bold,
                            Foreground = Brushes.Gray,
                            FontFamily = new System.Windows.Media.FontFamily("Segoe UI")
                        }))
            { TextAlignment = TextAlignment.Center };
            c1.Add(topText);

            return
                new List<Block>(){ table };
            }
        }  // end class CMStructure
}  // end namespace AlreDor.Model
