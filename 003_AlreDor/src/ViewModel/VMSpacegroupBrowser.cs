/*
 * Builds a three-level browser over the space-group table for display: crystal system, then
 * lattice type, then individual space-group settings, each row carrying formatted Inline text.
 * GenerateRows assembles the tree from CMSpaceGroups through SpacegroupRowsForCrystalSystem and is
 * rerun when ShowUnconventional changes, because that flag decides which settings and whether the
 * rhombohedral branch appear. Choosing a space group fills the detail fields (symbols, number,
 * system, multiplicity, origin and cell choice) from its table record. FindSpacegroup turns a
 * typed symbol into a table index, finds that index in the tree and sets the three selection
 * properties, whose change handlers refresh the details.
 */
namespace AlreDor.ViewModel
{
    using MelteVan;
    using CMUtils;
    using VelriRia;
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Globalization;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.Windows.Documents;

    /// <summary>
    /// Raises PropertyChanged through __RaisePropertyChanged, and its private On…Changed methods
    /// follow the PropertyChanged.Fody naming convention, so each runs after the property of the
    /// same name is assigned.
    /// </summary>
    public class VMSpacegroupBrowser : INotifyPropertyChanged
    {
        /// <summary>
        /// Tree of rows: top level holds crystal systems plus a final "All Crystal Systems" row,
        /// the second level holds lattice types plus an optional "All Lattice Types" row, and the
        /// leaves carry SpacegroupID.
        /// </summary>
        public IEnumerable<VMSpacegroupRow> Rows { get; private set; }

        /// <summary>
        /// Decides whether settings counted as unconventional and the separate rhombohedral system
        /// row are built into Rows; changing it rebuilds the tree.
        /// </summary>
        public bool ShowUnconventional { get; set; }

        public CMFont GenericFont { get; private set; }

        public CMFont SpacegroupFont { get; private set; }

        public CMFont BigFont { get; private set; }

        /// <summary>
        /// CrystalSystemSelected, LatticeTypeSelected and SpacegroupSelected are set as a
        /// consistent path by FindSpacegroup, or all cleared together when nothing is found.
        /// </summary>
        public VMSpacegroupRow CrystalSystemSelected { get; set; }

        public VMSpacegroupRow LatticeTypeSelected { get; set; }

        public VMSpacegroupRow SpacegroupSelected { get; set; }


        public string Search { get; set; }

        /// <summary>
        /// Short symbol of the selected group, falling back to the full symbol; empty when nothing
        /// is selected.
        /// </summary>
        public string SpacegroupString { get; private set; }

        /// <summary>
        /// OriginChoiceNumber, CellChoiceNumber and CrystalSystemNumber are reset to 0 whenever the
        /// selection is cleared.
        /// </summary>
        public int OriginChoiceNumber { get; private set; }

        public int CellChoiceNumber { get; private set; }

        public int CrystalSystemNumber { get; private set; }

        /// <summary>
        /// The eight Inline fields hold the formatted details of SpacegroupSelected; each is an
        /// empty list rather than null when there is no data.
        /// </summary>
        public IEnumerable<Inline> ShortIntlField { get; set; }

        public IEnumerable<Inline> FullIntlField { get; set; }

        public IEnumerable<Inline> SchoenfliesField { get; set; }

        public IEnumerable<Inline> NumberField { get; set; }

        public IEnumerable<Inline> SystemField { get; set; }

        public IEnumerable<Inline> MultiplicityField { get; set; }

        public IEnumerable<Inline> OriginChoiceField { get; set; }

        public IEnumerable<Inline> CellChoiceField { get; set; }

        public VMSpacegroupBrowser()
        {
            this.GenericFont = new CMFont("Times New Roman") { Size = 13 };
            this.SpacegroupFont = new CMFont("Segoe UI") { Size = 14 };
            this.BigFont = new CMFont("Times New Roman") { Size = 17 };
            this.DisplayColor = new CMColor();
            // Colour given to rows and lattice labels that SpacegroupRowsForCrystalSystem marks as
            // unconventional.
            this.UnconventionalDisplayColor = new CMColor(1, 0.5, 0.5, 1);
            this.ShowUnconventional = true;
            // Fonts and colours must be set before this call, because GenerateRows formats every
            // row with them.
            this.Rows = this.GenerateRows();
            this.Search = "Search";
        }

        private CMColor DisplayColor;
        private CMColor UnconventionalDisplayColor;

        private void OnShowUnconventionalChanged()
        {
            // The tree has to be rebuilt because the flag filters rows at build time; existing
            // rows are not updated in place.
            this.Rows = this.GenerateRows();
        }

        private void OnSpacegroupSelectedChanged()
        {
            // Every field is reset first so that a null selection, or a record with an empty
            // symbol, leaves blank displays instead of the previous group's text.
            this.ShortIntlField = new List<Inline>();
            this.FullIntlField = new List<Inline>();
            this.SchoenfliesField = new List<Inline>();
            this.NumberField = new List<Inline>();
            this.SystemField = new List<Inline>();
            this.MultiplicityField = new List<Inline>();
            this.OriginChoiceField = new List<Inline>();
            this.CellChoiceField = new List<Inline>();
            this.SpacegroupString = string.Empty;
            this.OriginChoiceNumber = this.CellChoiceNumber = this.CrystalSystemNumber = 0;
            if (this.SpacegroupSelected == null) return;

            int spacegroupIndex = this.SpacegroupSelected.SpacegroupID;
            // SpacegroupID is a row index into CMSpaceGroups.Spacegroups, not the space-group
            // number; several rows can share one num (different settings).
            CMSpaceGroups.SpacegroupRec spacegroupRec = CMSpaceGroups.Spacegroups[spacegroupIndex];
            string tString;

            // Each symbol field is only replaced when its character array is non-empty; otherwise
            // the empty list set above stays.
            if (spacegroupRec.shortIntl.Length != 0)
            {
                tString = StringUtils.FromUTF8(new string(spacegroupRec.shortIntl));
                this.ShortIntlField = StringFormatting.ConvertTags(CMSpaceGroups.TaggedStringForSpacegroup(tString), this.BigFont, this.DisplayColor.ToColor());
            }
            if (spacegroupRec.fullIntl.Length != 0)
            {
                tString = StringUtils.FromUTF8(new string(spacegroupRec.fullIntl));
                this.FullIntlField = StringFormatting.ConvertTags(CMSpaceGroups.TaggedStringForSpacegroup(tString), this.BigFont, this.DisplayColor.ToColor());
            }
            if (spacegroupRec.schoenflies.Length != 0)
            {
                tString = StringUtils.FromUTF8(new string(spacegroupRec.schoenflies));
                this.SchoenfliesField = StringFormatting.ConvertTags(CMSpaceGroups.TaggedStringForSchoenfliesSymbol(tString), this.BigFont, this.DisplayColor.ToColor());
            }

            List<Inline> tIList = new List<Inline>();
            int originChoiceNumber = Convert.ToInt16(spacegroupRec.originChoice);
            // Only records with an origin choice get origin text; for a record with originChoice 0
            // the OriginChoiceField ends up an empty list.
            if (originChoiceNumber > 0)
            {
                // The other origin is the one the shift is measured from: choice 1 reports "from
                // origin 2", choice 2 reports "from origin 1".
                int altOriginNumber = (originChoiceNumber == 1) ? 2 : 1;
                int colIndex = 0;
                string originShiftString1 = null, originShiftString2 = null, originShiftString3 = null;
                // Linear scan of the offset table for an entry with this num; it stops at the
                // first entry whose Num exceeds 230, so that table must end with such an entry.
                while (CMSpaceGroups.gOffsetSpacegroups[colIndex].Num <= 230)
                {
                    if (CMSpaceGroups.gOffsetSpacegroups[colIndex].Num == spacegroupRec.num)
                    {
                        int offsetSign = 1;
                        // The same stored shift serves both directions: for origin choice 2 each
                        // component is negated before conversion, giving the shift back towards
                        // origin 1.
                        if (originChoiceNumber == 2) offsetSign = -1;

                        originShiftString1 = CMSpaceGroups.StringForFraction(offsetSign * CMSpaceGroups.gOffsetSpacegroups[colIndex].OShift[0]);
                        originShiftString2 = CMSpaceGroups.StringForFraction(offsetSign * CMSpaceGroups.gOffsetSpacegroups[colIndex].OShift[1]);
                        originShiftString3 = CMSpaceGroups.StringForFraction(offsetSign * CMSpaceGroups.gOffsetSpacegroups[colIndex].OShift[2]);
                        break;
                    }
                    colIndex++;
                }

                IEnumerable<Inline> tIList3 = null;
                // The optional origin note is rendered as a symmetry-operator string and inserted
                // between "origin at" and the coordinates.
                if (spacegroupRec.originNote.Length != 0)
                {
                    tIList3 = StringFormatting.ConvertTags(CMSpaceGroups.TaggedStringForSymmetryOperator(StringUtils.FromUTF8(new string(spacegroupRec.originNote))), this.GenericFont, this.DisplayColor.ToColor());
                }
                // Resulting text reads, for example, "ORIGIN CHOICE 2:\norigin at " followed by
                // the note and " at " when a note exists, then "x, y, z from origin 1".
                tString = string.Format(CultureInfo.InvariantCulture, "ORIGIN CHOICE {0}:\norigin at ", originChoiceNumber);
                tIList.AddRange(StringFormatting.ConvertTags(tString, this.GenericFont, this.DisplayColor.ToColor()));
                if (tIList3 != null)
                {
                    tIList.AddRange(tIList3);
                    tIList.AddRange(StringFormatting.ConvertTags(" at ", this.GenericFont, this.DisplayColor.ToColor()));
                }

                // If no offset entry matched, the shift strings stay null and the coordinates part
                // is left out, leaving the header text on its own.
                if (!string.IsNullOrEmpty(originShiftString1) && !string.IsNullOrEmpty(originShiftString2) && !string.IsNullOrEmpty(originShiftString3))
                {
                    tString = string.Format(CultureInfo.InvariantCulture, "{0}, {1}, {2} from origin {3}", originShiftString1, originShiftString2, originShiftString3, altOriginNumber);
                    tIList.AddRange(StringFormatting.ConvertTags(tString, this.GenericFont, this.DisplayColor.ToColor()));
                }
            }

            string tString1 = "";
            if (spacegroupRec.cellChoice > 0)
            {
                string cellChoiceDescription = "";
                // GetCellChoiceDescription reports success through its return value; on false the
                // cell-choice field stays empty.
                if (CMSpaceGroups.GetCellChoiceDescription(spacegroupRec.cellChoice, ref cellChoiceDescription))
                {
                    tString1 = StringUtils.FromUTF8(cellChoiceDescription);
                    this.CellChoiceField = StringFormatting.ConvertTags(new List<Inline> { new Run(tString1) }, this.GenericFont, this.DisplayColor.ToColor());
                }
            }

            int multiplicityNumber = CMSpaceGroups.MultiplicityForSpacegroupIndex(spacegroupIndex);

            this.NumberField = StringFormatting.ConvertTags(string.Format(CultureInfo.InvariantCulture, "No. {0}", spacegroupRec.num), this.GenericFont, this.DisplayColor.ToColor());
            this.MultiplicityField = StringFormatting.ConvertTags(string.Format(CultureInfo.InvariantCulture, "{0}", multiplicityNumber), this.GenericFont, this.DisplayColor.ToColor());
            this.OriginChoiceField = tIList;
            this.SystemField = StringFormatting.ConvertTags(CMSpaceGroups.CrystalSystemNameForSpacegroupID(spacegroupIndex), this.GenericFont, this.DisplayColor.ToColor());

            this.SpacegroupString = StringUtils.FromUTF8(new string(spacegroupRec.shortIntl));
            // Same fallback as the leaf rows use: the full symbol stands in when no short symbol
            // is stored.
            if (this.SpacegroupString.Length == 0) this.SpacegroupString = StringUtils.FromUTF8(new string(spacegroupRec.fullIntl));
            this.OriginChoiceNumber = Convert.ToInt16(spacegroupRec.originChoice);
            this.CellChoiceNumber = Convert.ToInt16(spacegroupRec.cellChoice);
            this.CrystalSystemNumber = CMSpaceGroups.GetCrystalSystem(spacegroupIndex);
        }

        private void OnSearchChanged()
        {
            // A typed search passes no origin choice, no cell choice and no cell parameters, so an
            // R symbol goes to GetSpacegroupIndex with CellChoiceNone.
            this.FindSpacegroup(this.Search, 0, CMSpaceGroups.CellChoiceNone, null);
        }

        /// <summary>
        /// Returns true and sets all three selections when the symbol maps to a table index present
        /// in Rows; otherwise clears them and returns false. cellPrms, when given, needs at least
        /// six entries with the angles at positions 3 to 5.
        /// </summary>
        public bool FindSpacegroup(string symbol, int originChoice, char cellChoice, double[] cellPrms = null)
        {
            int iSystem = 0;
            int iLtyp = 0;
            int iSpace = 0;
            bool found = false;

            if (!string.IsNullOrEmpty(symbol))
            {
                symbol = symbol.Trim();
                // A whitespace-only symbol returns false here without clearing the current
                // selections, unlike a null or empty symbol, which falls through to the clearing
                // branch.
                if (string.IsNullOrEmpty(symbol)) return false;

                string searchString = StringUtils.ToUTF8(symbol, true);
                // Only the first character is upper-cased, for example "p21/c" becomes "P21/c", so
                // the lattice letter matches the table.
                searchString = StringUtils.ChangeCharacter(searchString, 0, char.ToUpper(searchString[0]));

                // An R symbol is resolved using the cell angles only when the caller gave no
                // explicit cell choice and did supply cell parameters.
                if (searchString[0] == 'R') //R can refer either to rhombohedral cell or hexagonal cell
                {
                    if (cellChoice == CMSpaceGroups.CellChoiceNone)
                    {
                        if (cellPrms != null)
                        {
                            {
                                double alpha = cellPrms[3];
                                double beta = cellPrms[4];
                                double gamma = cellPrms[5];

                                // Angles are compared after rounding: 59.6, 60.2, 60.0 all round
                                // to 60 and select the rhombohedral cell, while 90, 90, 120 select
                                // the hexagonal cell.
                                if (MathExtension.NearestInteger(alpha) == MathExtension.NearestInteger(beta) && MathExtension.NearestInteger(alpha) == MathExtension.NearestInteger(gamma))
                                    cellChoice = CMSpaceGroups.CellChoiceRhombohedral;
                                else
                                    cellChoice = CMSpaceGroups.CellChoiceHexagonal;
                            }
                        }
                    }
                }

                int spacegroupIndex = 0;
                bool symbolfound = CMSpaceGroups.GetSpacegroupIndex(searchString, originChoice, cellChoice, ref spacegroupIndex);
                if (symbolfound)
                {
                    var Spacegroup = CMSpaceGroups.Spacegroups[spacegroupIndex];
                    // A group with no Schoenflies symbol or a rhombohedral cell is only in the
                    // tree when ShowUnconventional is on, so the flag is switched on and the tree
                    // rebuilt before searching it.
                    if (Spacegroup.schoenflies.Length == 0 || Spacegroup.cellChoice == CMSpaceGroups.CellChoiceRhombohedral)
                    {
                        if (!this.ShowUnconventional)
                        {
                            this.ShowUnconventional = true;
                            this.Rows = this.GenerateRows();
                        }
                    }

                    // Rows are walked in build order, so the first match is the group's own
                    // crystal system and lattice type; the "All Lattice Types" and "All Crystal
                    // Systems" copies come later and are only reached if no earlier row holds the
                    // index.
                    foreach (VMSpacegroupRow tRow in this.Rows)
                    {
                        // iLtyp and iSpace restart for each parent, while iSystem keeps counting
                        // across top-level rows, so the three counters give the match's position
                        // at each level.
                        iLtyp = 0;
                        foreach (VMSpacegroupRow tRow1 in tRow.Children) //Lattice type
                        {
                            iSpace = 0;
                            foreach (VMSpacegroupRow tRow2 in tRow1.Children) //Spacegroup
                            {
                                if (tRow2.SpacegroupID == spacegroupIndex)
                                {
                                    found = true;
                                }

                                // Each level tests found after its inner loop so that one match
                                // stops all three loops with the counters still pointing at it.
                                if (found) break;
                                iSpace++;
                            }

                            if (found) break;
                            iLtyp++;
                        }

                        if (found) break;
                        iSystem++;
                    }
                }
            }

            if (found)
            {
                // iSystem is a position in Rows, not a crystal-system number, because empty
                // systems and the hidden rhombohedral row are absent from the list.
                // SpacegroupSelected is assigned last, after its parents, which triggers the
                // detail refresh.
                CrystalSystemSelected = this.Rows.ToList()[iSystem];
                LatticeTypeSelected = CrystalSystemSelected.Children[iLtyp];
                SpacegroupSelected = LatticeTypeSelected.Children[iSpace];

                return true;
            }
            else
            {
                // A failed search clears the selections, which in turn resets the detail fields to
                // empty.
                SpacegroupSelected = null;
                LatticeTypeSelected = null;
                CrystalSystemSelected = null;
                return false;
            }
        }

        private List<VMSpacegroupRow> GenerateRows()
        {
            // Stays true here, so the per-system "All Lattice Types" rows and the "All Crystal
            // Systems" row are always built.
            bool showRhombohedral = true;

            var tStrings = CMSpaceGroups.CrystalSystemStrings;
            // Lattice letters are tried in this order, which fixes the order of second-level rows;
            // a space group falls under the letter that starts its full symbol.
            string latticeStrings = "PABCIFR";

            int latticeCount = latticeStrings.Length;
            List<VMSpacegroupRow> rows = new List<VMSpacegroupRow>();

            // Starts at 1, so entry 0 of CrystalSystemStrings never becomes a crystal-system row;
            // the numbers match the cases in SpacegroupRowsForCrystalSystem, where 6 is
            // rhombohedral.
            for (int iSystem = 1; iSystem < tStrings.Count(); iSystem++)
            {
                string tString = tStrings[iSystem];
                VMSpacegroupRow newRow = new VMSpacegroupRow();

                // The rhombohedral system is skipped entirely when unconventional settings are
                // hidden, and otherwise drawn in the unconventional colour.
                if (iSystem == 6)
                {
                    if (this.ShowUnconventional)
                    {
                        newRow.DisplayString = tString;
                        newRow.Display = StringFormatting.ConvertTags(new List<Inline> { new Run(tString) }, this.GenericFont, this.UnconventionalDisplayColor.ToColor());
                    }
                    else continue;
                }
                else
                {
                    newRow.DisplayString = tString;
                    newRow.Display = StringFormatting.ConvertTags(new List<Inline> { new Run(tString) }, this.GenericFont, this.DisplayColor.ToColor());
                }

                int tTotal = 0;

                List<VMSpacegroupRow> crystalSystemChildren = new List<VMSpacegroupRow>();
                for (int iLtyp = 0; iLtyp < latticeCount; iLtyp++)
                {
                    char tLtyp = latticeStrings[iLtyp];
                    // Under the rhombohedral system only the R lattice is tried.
                    if (iSystem == 6 && tLtyp != 'R') continue; //Rhombohedral has only R
                    bool unconventionalLatticeOnly;
                    //count spacegroups for this lattice type
                    List<VMSpacegroupRow> tRows = this.SpacegroupRowsForCrystalSystem(iSystem, tLtyp, out unconventionalLatticeOnly);

                    //if there are rows for this lattice type, add them to 2nd level array
                    if (tRows != null && tRows.Count > 0)
                    {
                        CMColor color = this.DisplayColor;
                        // A lattice label is shown in the unconventional colour only when every
                        // group under it is unconventional.
                        if (unconventionalLatticeOnly) color = this.UnconventionalDisplayColor;

                        VMSpacegroupRow newRow1 = new VMSpacegroupRow();
                        newRow1.DisplayString = string.Format(CultureInfo.InvariantCulture, "{0}", tLtyp);
                        newRow1.Display = StringFormatting.ConvertTags(new List<Inline> { new Run(newRow1.DisplayString) }, this.GenericFont, color.ToColor());

                        newRow1.Children = tRows;
                        crystalSystemChildren.Add(newRow1);
                        // tTotal holds the row count of the last lattice type that produced rows,
                        // and a crystal system is kept only when it is non-zero.
                        tTotal = tRows.Count;
                    }
                }

                // An "All Lattice Types" row is only useful when the system has two or more
                // lattice types; the '\0' lattice argument tells SpacegroupRowsForCrystalSystem to
                // include every lattice.
                if (crystalSystemChildren != null && crystalSystemChildren.Count > 1 && showRhombohedral)
                {
                    string tString1 = "<i>All Lattice Types</i>";
                    VMSpacegroupRow newRow1 = new VMSpacegroupRow();
                    newRow1.DisplayString = tString1;
                    newRow1.Display = StringFormatting.ConvertTags(newRow1.DisplayString, this.GenericFont, this.DisplayColor.ToColor());
                    newRow1.Children = this.SpacegroupRowsForCrystalSystem(iSystem, '\0', out var unconventionalLatticeOnly);
                    
                    if (newRow1.Children != null && newRow1.Children.Count > 0)
                    {
                        crystalSystemChildren.Add(newRow1);
                    }
                }
                if (crystalSystemChildren.Count > 0)
                {
                    newRow.Children = new List<VMSpacegroupRow>(crystalSystemChildren);
                }

                if (tTotal != 0)
                {
                    rows.Add(newRow);
                }
            }

            // Adds a final top-level row covering space groups 1 to 230: system 0 reaches the
            // default range, and the rules that split trigonal from rhombohedral settings do not
            // apply, so both cell settings appear here.
            if (showRhombohedral)
            {
                VMSpacegroupRow newRow = new VMSpacegroupRow();
                newRow.DisplayString = "<i>All Crystal Systems</i>";
                newRow.Display = StringFormatting.ConvertTags(newRow.DisplayString, this.GenericFont, this.DisplayColor.ToColor());

                List<VMSpacegroupRow> tList = new List<VMSpacegroupRow>();

                //load crystal system rows now
                for (int iLtyp = 0; iLtyp < latticeCount; iLtyp++)
                {
                    char tLtyp = latticeStrings[iLtyp];
                    bool unconventionalLatticeOnly;
                    List<VMSpacegroupRow> tRows = this.SpacegroupRowsForCrystalSystem(0, tLtyp, out unconventionalLatticeOnly);

                    if (tRows != null && tRows.Count > 0)
                    {
                        CMColor color = this.DisplayColor;
                        if (unconventionalLatticeOnly) color = this.UnconventionalDisplayColor;
                        VMSpacegroupRow newRow1 = new VMSpacegroupRow();
                        // Lattice labels in this row are wrapped in italic tags, and the marked-up
                        // text is passed as a plain Run.
                        newRow1.DisplayString = string.Format(CultureInfo.InvariantCulture, "<i>{0}</i>", tLtyp);
                        newRow1.Display = StringFormatting.ConvertTags(new List<Inline> { new Run(newRow1.DisplayString) }, this.GenericFont, color.ToColor());
                        newRow1.Children = tRows;
                        tList.Add(newRow1);
                    }
                }

                string tString = "<i>All Lattice Types</i>";
                VMSpacegroupRow newRow2 = new VMSpacegroupRow();
                newRow2.DisplayString = tString;
                newRow2.Display = new ObservableCollection<Inline>(StringFormatting.ConvertTags(newRow2.DisplayString, this.GenericFont, this.DisplayColor.ToColor()));
                // Convert.ToChar(0) is '\0', the same "all lattice types" value as above.
                newRow2.Children = this.SpacegroupRowsForCrystalSystem(0, Convert.ToChar(0), out var unc);
                tList.Add(newRow2);

                newRow.Children = new List<VMSpacegroupRow>(tList);

                rows.Add(newRow);
            }

            return rows;
        }

        /// <summary>
        /// Returns one leaf row per table entry with num in the system's range, filtered by lattice
        /// letter and by the unconventional rules; unconventionalLattice reports whether all
        /// returned rows are unconventional.
        /// </summary>
        private List<VMSpacegroupRow> SpacegroupRowsForCrystalSystem(int iSystem, char ltyp, out bool unconventionalLattice)
        {
            //this routine collects the spacegroups for a particular crystal system and lattice type
            //if the lattice type is 0, that means to collect all spacegroups for the crystal system

            int index1, index2;
            // Ranges are space-group numbers per crystal system; trigonal and rhombohedral share
            // 143 to 167 and are told apart by cell choice below, and any other value, such as 0,
            // covers all 230.
            switch (iSystem)
            {
                case 1: //triclinic
                    index1 = 1;
                    index2 = 2;
                    break;
                case 2: //monoclinic
                    index1 = 3;
                    index2 = 15;
                    break;
                case 3: //orthorhombic
                    index1 = 16;
                    index2 = 74;
                    break;
                case 4: //tetragonal
                    index1 = 75;
                    index2 = 142;
                    break;
                case 5: //trigonal
                    index1 = 143;
                    index2 = 167;
                    break;
                case 6: //rhombohedral
                    index1 = 143;
                    index2 = 167;
                    break;
                case 7: //hexagonal
                    index1 = 168;
                    index2 = 194;
                    break;
                case 8: //cubic
                    index1 = 195;
                    index2 = 230;
                    break;
                default: //all crystal systems   
                    index1 = 1;
                    index2 = 230;
                    break;
            }

            List<VMSpacegroupRow> tArray = new List<VMSpacegroupRow>();

            int unconventionalCount = 0;

            // Scans from the first table row and stops at the first num above index2, so the table
            // must be ordered by num and, for index2 of 230, contain an entry with a larger num
            // after the last group.
            for (int iRow = 0; CMSpaceGroups.Spacegroups[iRow].num <= index2; iRow++)
            {
                var Currspacegroup = CMSpaceGroups.Spacegroups[iRow];
                if (Currspacegroup.num >= index1)
                {
                    // A non-zero ltyp keeps only entries whose full symbol starts with that
                    // letter; '\0' keeps them all.
                    if (ltyp > 0 && !(Currspacegroup.fullIntl[0] == ltyp)) continue;

                    // Unconventional when the system is 6, the cell is rhombohedral, or there is
                    // no Schoenflies symbol; for example, a rhombohedral-cell setting under system
                    // 0 counts as unconventional, while a hexagonal-cell setting with a
                    // Schoenflies symbol does not.
                    bool unconventional = (!(iSystem != 6 && Currspacegroup.cellChoice != CMSpaceGroups.CellChoiceRhombohedral) || Currspacegroup.schoenflies.Length == 0);

                    if (unconventional && !this.ShowUnconventional) continue; //unconventional

                    // The trigonal list leaves out rhombohedral-cell settings and the rhombohedral
                    // list leaves out hexagonal-cell settings, so each setting appears under only
                    // one of the two.
                    if (iSystem == 5 && Currspacegroup.cellChoice == CMSpaceGroups.CellChoiceRhombohedral) continue;

                    if (iSystem == 6 && Currspacegroup.cellChoice == CMSpaceGroups.CellChoiceHexagonal) continue;

                    if (unconventional) unconventionalCount++;

                    string s;
                    if (Currspacegroup.shortIntl.Length != 0)
                        s = StringUtils.FromUTF8(new string(Currspacegroup.shortIntl));
                    else s = StringUtils.FromUTF8(new string(Currspacegroup.fullIntl));

                    CMColor color = this.DisplayColor;
                    if (unconventional) color = this.UnconventionalDisplayColor;
                    string s1 = CMSpaceGroups.TaggedStringForSpacegroup(s);

                    // The origin suffix keeps settings that share one symbol apart, for example "
                    // [origin 2]" after the tagged symbol.
                    if (this.ShowUnconventional && Currspacegroup.originChoice > 0)
                    {
                        s1 += string.Format(CultureInfo.InvariantCulture, " [origin {0}]", Convert.ToInt16(Currspacegroup.originChoice));
                    }

                    VMSpacegroupRow newRow = new VMSpacegroupRow();
                    newRow.DisplayString = s1;
                    newRow.Display = StringFormatting.ConvertTags(s1, this.SpacegroupFont, color.ToColor());
                    // Stores the table row index, which OnSpacegroupSelectedChanged and
                    // FindSpacegroup use as the group's identity.
                    newRow.SpacegroupID = iRow;
                    tArray.Add(newRow);
                }
            }

            // With ShowUnconventional on, an empty result also gives true, because 0 equals 0;
            // callers only use the flag for non-empty lists.
            if (this.ShowUnconventional && unconventionalCount == tArray.Count)
            {
                unconventionalLattice = true;
            }
            else
            {
                unconventionalLattice = false;
            }

            return tArray;
        }



        #region Property changed logic. This region was generated by Fody/PropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;

        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("PropertyChanged.Fody", "3.4.1.0")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        protected void __RaisePropertyChanged(PropertyChangedEventArgs eventArgs)
        {
            // The handler is copied to a local first so that a subscriber removed between the null
            // check and the call cannot turn it into a null invocation.
            PropertyChangedEventHandler handler = this.PropertyChanged;
            if (handler != null) handler(this, eventArgs);
        }
        #endregion

    }
}
