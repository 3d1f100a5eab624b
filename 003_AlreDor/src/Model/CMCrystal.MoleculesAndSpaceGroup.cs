namespace AlreDor.Model
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using AlreDor.Utils;
    using CMUtils;

    public partial class CMCrystal : CMStructure, CMIRedBlueStereo
    {
        #region Public Methods

        /// <summary>
        /// Adds a new collection of sites to a crystal, one for each molecular centroid
        /// </summary>
        public bool AddMolecularCentroids(string symbol)
        {
            // we first change the range of all atoms to our asymmetric unit so consider
            // the operation by using that 'single unit cell'
            CMVector rangeMinAt = RangeMin.Clone();
            // The ranges are cloned here because ShowMolecularCell changes them; they are put back
            // only when at least one centroid is added, so on an early return or an empty result
            // the changed range stays.
            CMVector rangeMaxAt = RangeMax.Clone();

            WindowLogger.Instance.InfoFormat(
                string.Format(CultureInfo.InvariantCulture, "Adding molecular centroids for {0}:", Name));

            // Everything after this relies on the molecular cell view; when it cannot be shown,
            // the method returns false and the crystal is left as it is.
            if (!ShowMolecularCell()) return false;

            List<List<CMAtom>> mols = ArrayOfMolecules();
            if (mols == null || mols.Count == 0)
            {
                return false;
            }

            WindowLogger.Instance.InfoFormat(
                string.Format(CultureInfo.InvariantCulture, "...found a total of {0} molecules", mols.Count));

            List<CMSite> newSiteArray = new List<CMSite>();
            int mol_count = 0;
            foreach (List<CMAtom> molecule in mols)
            {
                if (molecule.Count == 0)
                {
                    WindowLogger.Instance.InfoFormat("Empty molecule detected!");
                    continue;
                }

                // Single-atom molecules are skipped but not counted in mol_count, so the later
                // "rejected" figure is mols.Count - mol_count, which also includes any empty
                // molecules.
                if (molecule.Count == 1)
                {
                    continue;
                }

                mol_count++;
                // The centroid uses visible atoms only; if none of the molecule's atoms are
                // visible, the scale is 1/0 and the coordinates become non-finite.
                CMVector cenVector = FracCentreOfGravityForAtomsArray(molecule);
                // The centroid is wrapped into the unit cell so the duplicate test compares
                // positions within a single cell.
                cenVector = CMVectorMath.InsideCell(cenVector);
                CMSite ns = new CMSite(symbol, 0.0);
                ns.FracCoordinates = cenVector;
                ns.Label = string.Format(CultureInfo.InvariantCulture, "Cen{0}", mol_count);

                newSiteArray.Add(ns);
            }

            if (mol_count < mols.Count)
            {
                WindowLogger.Instance.InfoFormat(string.Format(CultureInfo.InvariantCulture,
                    "...(rejected {0} monatomic molecules)", mols.Count - mol_count));
            }

            // remove duplicates
            for (int j = 0; j < newSiteArray.Count - 1; j++)
            {
                CMSite ns = newSiteArray[j];
                // PointsForSite gives the symmetry-equivalent positions of the centroid; any later
                // centroid within kMinDeltaX of one of them is a duplicate of this one.
                List<CMVector> antivectors = PointsForSite(ns);
                for (int k = j + 1; k < newSiteArray.Count; k++)
                {
                    CMSite test = newSiteArray[k];
                    foreach (CMVector v in antivectors)
                    {
                        if (CMVectorMath.AreWithinTolerance(v, test.FracCoordinates, kMinDeltaX))
                        {
                            newSiteArray.Remove(test);
                            // Stepping k back after Remove keeps the loop on the item that slid
                            // into the removed slot, so no candidate is skipped.
                            k--;
                            break;
                        }
                    }
                }
            }

            // Centroids that a symmetry operator maps onto an earlier centroid are removed, so
            // each remaining site is symmetry-unique; the count is taken before the original sites
            // are appended.
            int count = newSiteArray.Count;
            if (newSiteArray.Count > 0)
            {
                // hide the current sites (typically representing the molecule) and mix new sites
                // in with our current collection to get real crystal

                // hide existing atoms
                HideAtomsOrSites(Sites.Cast<CMAtomDescriptor>());

                // add all the original sites in too
                newSiteArray.AddRange(Sites);

                // reinitialise our sites collection
                SetSites(newSiteArray);

                // restore original ranges
                RangeMin = rangeMinAt;
                // The ranges must be restored before the lattice is regenerated, otherwise the new
                // lattice would be built over the molecular-cell range.
                RangeMax = rangeMaxAt;

                // bonds etc. but not changing cell
                GenerateLatticeForCellChanged(true);

                WindowLogger.Instance.InfoFormat(string.Format(CultureInfo.InvariantCulture,
                    "...operation complete; {0} centroid sites", count));
            }

            return true;
        }

        public override void ColorByMolecule()
        {
            // SitesAndFormulaeForMolecules returns null when no molecules are found, and then
            // nothing is coloured.
            Tuple<List<string>, List<List<CMAtomDescriptor>>, List<int>> pair =
                SitesAndFormulaeForMolecules();
            if (pair == null) return;

            List<List<CMAtomDescriptor>> sitesForMols = pair.Item2;
            WindowLogger.Instance.InfoFormat(CultureInfo.InvariantCulture,
                "Found {0} unique molecules in \" {1}\"", sitesForMols.Count, Name);

            // Hues are spread over 0 to 240 degrees, so the first and last molecule lie at the two
            // ends; for example, 4 molecules get hues 0, 80, 160 and 240. With a single molecule c
            // stays 0 and the one colour is hue 0.
            double c = 0;
            if (sitesForMols.Count > 1)
                c = 240.0/(sitesForMols.Count - 1);
            double h = 0;

            foreach (List<CMAtomDescriptor> sda in sitesForMols)
            {
                CMColor color = CMColor.FromHSL(h, 100.0, 50, 100);

                // Each site gets its own clone of the colour so that changing one site's colour
                // later does not change the others.
                foreach (CMSite s in sda) s.Color = color.Clone();

                h += c;
            }

            // now color the atoms
            foreach (CMAtom a in Atoms) a.Color = a.Site.Color;
        }

        /// <summary>
        /// Return a collecton of parallel arrays, one for site coordinates which defines the
        /// molecule, one for each molecule's component atoms sites in order, and one an array
        /// of strings of the formulae.
        /// </summary>
        /// <returns>
        /// a tuple with Item1 array of molecules' formulae, Item2 parallel arrays if the polyhedrons' defining sites,
        /// Item3 array of molecules' multiplicities in the lattice
        /// </returns>
        public Tuple<List<string>, List<List<CMAtomDescriptor>>, List<int>> SitesAndFormulaeForMolecules()
        {
            // clone this to remove any lattice-generated sites because we only want the original ones
            CMCrystal crystal = (CMCrystal) Clone();

            // mapping so we can look up the actual sites we want to pass back eventually
            Dictionary<CMSite, CMSite> cloneMap = new Dictionary<CMSite, CMSite>();
            // This relies on the clone listing its sites in the same order as the original, so the
            // index lines up each cloned site with its original.
            int siteCount = 0;
            foreach (CMSite site in crystal.Sites)
            {
                CMSite original = Sites.ElementAt(siteCount++);
                cloneMap[site] = original;
            }

            // select all those seen which are considered part of the asymmetric unit  ...
            crystal.ShowAsymmetricUnit();

            // smarten up molecular fragments
            crystal.RepairMolecularFragments();

            // now look for molecules
            List<List<CMAtom>> mols = crystal.ArrayOfMolecules();
            // A null result means no molecules were found; callers must check for it.
            if (mols == null || mols.Count == 0) return null;

            List<CMAtomDescriptor> allSites = new List<CMAtomDescriptor>();
            List<List<CMAtomDescriptor>> sitesForMols = new List<List<CMAtomDescriptor>>();
            List<string> formulae = new List<string>();
            List<int> mults = new List<int>();

            foreach (List<CMAtom> molecule in mols)
            {
                // skip molecule if it overlaps any current molecule because sites are already there
                bool isCoincidenceFound = false;
                foreach (CMAtom atom in molecule)
                {
                    CMSite s = atom.Site;
                    if (s == null) continue;
                    // A molecule that shares any site with one already recorded is a symmetry
                    // copy, so it is skipped and each unique molecule is listed once.
                    if (allSites.Contains(s))
                    {
                        isCoincidenceFound = true;
                        break;
                    }
                }

                if (isCoincidenceFound) continue;

                List<CMAtomDescriptor> sda = new List<CMAtomDescriptor>();
                foreach (CMAtom atom in molecule)
                {
                    CMSite s = atom.Site;
                    if (s == null) continue;
                    if (allSites.Contains(s)) continue;
                    allSites.Add(s);

                    // get the original site equivalent and add that to list
                    CMSite os;
                    // Only sites that existed before cloning are in cloneMap, so sites made by the
                    // asymmetric-unit or repair steps are left out of the returned list.
                    if (cloneMap.TryGetValue(s, out os))
                        sda.Add(os);
                }

                sitesForMols.Add(sda);

                // generate formula for this molecule
                string form = FormulaStringForAtoms(molecule, false);
                form = form.Replace(" ", "");
                formulae.Add(form);

                // work out where the molecule's centre is and get the multiplicity for that
                CMVector centre = CMVectorMath.ZeroVector();
                foreach (CMAtom atom in molecule)
                {
                    centre = CMVectorMath.Add(centre, atom.FracCoordinates);
                }

                // This is an unweighted mean over all atoms, visible or not, which differs from
                // FracCentreOfGravityForAtomsArray. For example, atoms at x 0.1 and 0.3 give a
                // centre at 0.2.
                centre = CMVectorMath.CopyWithScale(centre, 1.0/molecule.Count);
                int mult = MultiplicityForPoint(centre);
                mults.Add(mult);
            }

            return new Tuple<List<string>, List<List<CMAtomDescriptor>>, List<int>>(
                formulae, sitesForMols, mults);
        }

        /// <summary>
        /// Prints a list of molecules to the output window
        /// </summary>
        /// <returns>true if unique molecules had been found</returns>
        public override bool PrintVisibleMolecules()
        {
            List<List<CMAtom>> mols = ArrayOfMolecules();
            if (mols == null || !mols.Any()) return false;

            WindowLogger.Instance.InfoFormat(CultureInfo.InvariantCulture,
                "Total of {0} molecules (including fragments) for current plot range:\n", mols.Count);

            int molCount = 0;
            foreach (List<CMAtom> molecule in mols)
            {
                // Atoms go in reverse alphabetical order of element symbol, then of label; atoms
                // with the same symbol and label compare equal.
                molecule.Sort((atomA, atomB) =>
                {
                    CMSite sa = atomA.Site;
                    CMSite sb = atomB.Site;

                    int rval = string.Compare(sa.PrincipalElementSymbol(), sb.PrincipalElementSymbol(), true);
                    if (rval > 0)
                        return -1;
                    else if (rval == 0)
                    {
                        rval = string.Compare(sa.Label, sb.Label, true);
                        if (rval > 0)
                            return -1;

                        return rval == 0 ? 0 : 1;
                    }

                    return 1;
                });

                WindowLogger.Instance.InfoFormat(CultureInfo.InvariantCulture,
                    "\nMolecule {0} has {1} atoms:-",
                    ++molCount, molecule.Count);
                WindowLogger.Instance.Info("---------------------------------------------------------------------------");
                WindowLogger.Instance.Info("Label    Symbol        x       y       z       xo [Å]     yo [Å]     zo [Å]");
                WindowLogger.Instance.Info("---------------------------------------------------------------------------");

                foreach (CMAtom atom in molecule)
                {
                    CMSite s = atom.Site;
                    // Each atom printed must have a site, because the label and symbol come from
                    // it.
                    if (s == null) throw new Exception("Site cannot be null");

                    string label = s.Label.PadRight(8);
                    string symbol = s.PrincipalElementSymbol().PadRight(4);
                    WindowLogger.Instance.InfoFormat(CultureInfo.InvariantCulture,
                        "{0} {1}    {2,7:F4} {3,7:F4} {4,7:F4}   {5,10:F5} {6,10:F5} {7,10:F5}",
                        label, symbol,
                        atom.FracCoordinates.X, atom.FracCoordinates.Y, atom.FracCoordinates.Z,
                        atom.OrthoCoordinates.X, atom.OrthoCoordinates.Y, atom.OrthoCoordinates.Z);
                }

                WindowLogger.Instance.Info("---------------------------------------------------------------------------");
                WindowLogger.Instance.Info("");
            }

            return true;
        }

        /// <summary>
        /// Returns whether a lattice structure is interconnected network,
        /// implying that the sites are arranged in a bonded network that is
        /// formally infinite
        /// </summary>
        public bool IsInterconnectedStructure()
        {
            List<CMBond> primeBonds = PrimaryBonds();
            if (primeBonds == null || primeBonds.Count == 0) return false;

            // All work happens on a clone with no datasets, so this object's lattice and selection
            // are not changed; only the original's site visibility is set by the next call.
            CMCrystal copy = Clone() as CMCrystal;
            copy.Datasets = copy.Datasets.Empty();

            // final killer check for sheets and layers
            ShowAtomsOrSites(copy.Sites.Cast<CMAtomDescriptor>());
            copy.RangeMin = new CMVector(0, 0, 0);
            // A range just under 2 cells on each axis gives a 2x2x2 block that holds two copies of
            // each site along every axis without the third boundary copy; cent is then close to
            // (1, 1, 1).
            copy.RangeMax = new CMVector(2.0 - 0.001, 2.0 - 0.001, 2.0 - 0.001);
            copy.GenerateLatticeInRange();
            CMVector min = copy.RangeMin.Clone();
            CMVector max = copy.RangeMax.Clone();
            CMVector cent = CMVectorMath.Average(min, max);

            bool moleculesFound = false;

            // for each site which has at least one coordination (i.e one bond),
            // pick one of its atoms which is closest to the centre of the plot range
            // select it then do a MS. If the molecule exceeds our centrally-closest 
            // atom, we already know it's a
            // molecule; otherwise deselect these atoms and move to the next site
            double kTinyDelta = 0.00001;
            HashSet<CMSite> doneSites = new HashSet<CMSite>();

            foreach (CMSite site in copy.Sites)
            {
                if (site.CoordNum == 0) continue;

                // if we have already done this one as a member of a larger molecule we 
                // need to exclude it from checking
                if (doneSites.Contains(site)) continue;

                copy.DeselectAllAtoms();

                List<CMAtom> atomsForSite = copy.AtomsForSite(site);
                double smallest = double.MaxValue;
                CMAtom atomCentral = null;

                foreach (CMAtom atom in atomsForSite)
                {
                    if (!atom.Visible) continue;

                    // Squared distance is enough here because only the ordering matters.
                    double kDist = CMVectorMath.VectorDistanceSquared(cent, atom.FracCoordinates);

                    // store atom if it's the smallest so far
                    if (kDist < smallest)
                    {
                        smallest = kDist;
                        atomCentral = atom;
                    }
                }

                // select atom
                atomCentral.Selected = true;

                // select the molecule
                copy.SelectMolecule();

                // go through all the selected atoms for the site checking if any
                // is related to the central atom by a lattice translation
                foreach (CMAtom atom in atomsForSite)
                {
                    if (!atom.Visible) continue;
                    if (!atom.Selected) continue;

                    CMVector cvr = CMVectorMath.SubtractVector(
                        atom.FracCoordinates,
                        atomCentral.FracCoordinates);
                    // When a selected copy of the same site is a non-zero lattice translation away
                    // from the central atom, the bonded unit repeats itself across cells, which
                    // marks it as an interconnected network.
                    if (CMVectorMath.HasRationalIndices(cvr))
                    {
                        if (Math.Abs(cvr.X) < kTinyDelta
                            && Math.Abs(cvr.Y) < kTinyDelta
                            && Math.Abs(cvr.Z) < kTinyDelta) continue;

                        moleculesFound = true;
                        break;
                    }
                }

                if (moleculesFound) break;

                // now just cache all of those sites to avoid this whole procedure
                // in reversed site order
                IEnumerable<CMAtom> atomsSelected = copy.SelectedAtoms;
                foreach (CMAtom selA in atomsSelected)
                {
                    CMSite s = selA.Site;
                    if (!doneSites.Contains(s))
                    {
                        doneSites.Add(s);
                    }
                }
            }

            return moleculesFound;
        }

        /// <summary>
        /// The true flag makes every call to this method a compile error.
        /// </summary>
        [Obsolete("This method is deprecated", true)]
        public bool IsFrameworkStructure()
        {
            List<CMBond> primeBonds = PrimaryBonds();
            if (primeBonds == null || primeBonds.Count == 0) return false;

            CMCrystal copy = Clone() as CMCrystal;

            // final killer check for sheets and layers
            foreach (CMSite site in copy.Sites)
            {
                site.Visible = true;
            }

            copy.RangeMin = new CMVector(0, 0, 0);
            copy.RangeMax = new CMVector(2.0 - 0.001, 2.0 - 0.001, 2.0 - 0.001);
            copy.GenerateLatticeInRange();
            CMVector min = copy.RangeMin.Clone();
            CMVector max = copy.RangeMax.Clone();
            CMVector cent = CMVectorMath.Average(min, max);

            bool moleculesFound = false;

            // for each site which has at least one coordination (i.e one bond),
            // pick one of its atoms which is closest to the centre of the plot range
            // select it then do a MS. If we can select this number plus everything
            // else, we already know it's a molecule; otherwise do a full check
            HashSet<CMSite> doneSites = new HashSet<CMSite>();

            foreach (CMSite site in copy.Sites)
            {
                if (site.CoordNum == 0) continue;

                // if we have already done this one as a member of a larger molecule we 
                // need to exclude it from checking
                if (doneSites.Contains(site)) continue;

                copy.DeselectAllAtoms();

                List<CMAtom> atomsForSite = copy.AtomsForSite(site);
                double smallest = double.MaxValue;
                CMAtom atomCentral = null;

                foreach (CMAtom atom in atomsForSite)
                {
                    if (!atom.Visible) continue;

                    double kDist = CMVectorMath.VectorDistance(cent, atom.FracCoordinates);

                    // store atom if it's the smallest so far
                    if (kDist < smallest)
                    {
                        smallest = kDist;
                        atomCentral = atom;
                    }
                }

                // select atom
                atomCentral.Selected = true;

                // select the molecule
                copy.SelectMolecule(true);

                // go through all the atoms for the site checking if
                // none of them are selected; and also experimentally
                // count the number of selected atoms, which is a good
                // hint of a molecule if it exceeds site.NumInCell
                moleculesFound = true;
                int selCount = 0;
                foreach (CMAtom atom in atomsForSite)
                {
                    if (!atom.Visible) continue;
                    if (atom.Selected)
                    {
                        selCount++;
                    }
                    else
                    {
                        moleculesFound = false;
                    }
                }

                // tweak it so the first atom is always selected
                if (!moleculesFound)
                {
                    // Selecting more copies of the site than NumInCell is taken as a sign of an
                    // extended network even when some copies were not reached.
                    if (selCount > site.NumInCell)
                    {
                        moleculesFound = true;
                    }
                }

                if (moleculesFound) break;

                // if molecules weren't found, now just cache all of those sites to avoid this whole procedure
                // in reversed site order
                IEnumerable<CMAtom> atomsSelected = copy.SelectedAtoms;
                foreach (CMAtom selA in atomsSelected)
                {
                    CMSite s = selA.Site;
                    if (!doneSites.Contains(s))
                    {
                        doneSites.Add(s);
                    }
                }
            }

            return moleculesFound;
        }

        public bool VisibleAtomsAreInterconnected()
        {
            bool result = false;

            List<CMAtom> visAtoms = VisibleAtoms.ToList();

            // SelectedAtoms is enumerated lazily, so it is copied before the deselection loop for
            // the restore loop below.
            IEnumerable<CMAtom> selA = SelectedAtoms.ToList();
            foreach (CMAtom atom in selA)
            {
                atom.Selected = false;
            }

            // First() throws when there are no visible atoms.
            visAtoms.First().Selected = true;

            SelectMolecule(true);
            int numsel = NumSelectedAtoms;

            // The atoms are interconnected when one molecule selection starting from a single atom
            // reaches every visible atom.
            if (numsel == visAtoms.Count)
            {
                result = true;
            }

            // restore selections to what they were before
            foreach (CMAtom atom in visAtoms)
            {
                atom.Selected = false;
            }

            foreach (CMAtom atom in selA)
            {
                atom.Selected = true;
            }

            return result;
        }

        #endregion

        #region Private Methods

        private void HideAtomsOrSites(IEnumerable<CMAtomDescriptor> atomsOrSites)
        {
            foreach (CMAtomDescriptor at in atomsOrSites)
            {
                at.Visible = false;
            }
        }

        private void ShowAtomsOrSites(IEnumerable<CMAtomDescriptor> atomsOrSites)
        {
            foreach (CMAtomDescriptor at in atomsOrSites)
            {
                at.Visible = true;
            }
        }

        private CMVector FracCentreOfGravityForAtomsArray(IEnumerable<CMAtom> atomsArray)
        {
            CMVector kOffset = new CMVector(0.0, 0.0, 0.0);
            int visCount = 0;
            foreach (CMAtom atom in atomsArray)
            {
                if (!atom.Visible)
                    continue;

                kOffset = CMVectorMath.Add(kOffset, atom.FracCoordinates);
                visCount++;
            }

            kOffset = CMVectorMath.CopyWithScale(kOffset, 1.0/visCount);
            return kOffset;
        }

        private bool IsMoleculerelatedByCellTranslation(List<CMAtom> molecule1, List<CMAtom> molecule2)
        {
            // Different atom counts rule out a translation straight away, before any centroids are
            // computed.
            if (molecule1.Count != molecule2.Count) return false;

            CMVector vec1 = FracCentreOfGravityForAtomsArray(molecule1);

            CMVector vec2 = FracCentreOfGravityForAtomsArray(molecule2);

            /* if the molecules are related by a cell translation then their
             *  centres of gravity must have the same fractional coords, allowing for
             *  rounding errors.
             */

            CMVector kDelta = CMVectorMath.SubtractVector(vec1, vec2);

            // The centroids must differ by a whole cell, taking 0 or 1 on each axis with
            // tolerance; a shift of 2 or more cells fails this test.
            if (!(IsAlmostZeroOrOne(kDelta.X) && IsAlmostZeroOrOne(kDelta.Y) && IsAlmostZeroOrOne(kDelta.Z))) return false;

            // looks at each atom and sees if it has a translational relationship to an atom in the other molecule
            int numFound = 0;
            foreach (CMAtom atom1 in molecule1)
            {
                bool atomFoundRelated = false;
                foreach (CMAtom atom2 in molecule2)
                {
                    // Atoms are only paired with copies of the same site.
                    if (atom1.Site != atom2.Site) continue;

                    /*
                     * An exact comparison would be too strict because floating-point arithmetic
                     * will mean that the atomXYZ coordinates can be off by about 1E-7.
                     */
                    CMVector pt = CMVectorMath.SubtractVector(atom1.FracCoordinates, atom2.FracCoordinates);
                    if (!(IsAlmostZeroOrOne(pt.X) && IsAlmostZeroOrOne(pt.Y) && IsAlmostZeroOrOne(pt.Z))) continue;
                    atomFoundRelated = true;
                    numFound++;
                    break;
                }

                if (atomFoundRelated) continue;
                // The first atom with no translated partner ends the search, so numFound is below
                // the count and the result is false.
                break;
            }

            if (numFound != molecule1.Count)
                Utils.Logger.Instance.WarnFormat("*** NOT MATCHED ***");

            return numFound == molecule1.Count;
        }

        private bool IsAlmostZeroOrOne(double num)
        {
            // The tolerance is an Angstrom constant but it is compared with fractional differences
            // here.
            double kPrecision = kCavitySearchPrecisionAngstroms;

            if (Math.Abs(num) < kPrecision) return true;

            if (Math.Abs(Math.Abs(num) - 1.0F) < kPrecision) return true;

            return false;
        }

        #endregion

        #region Symmetry operations

        /// <summary>
        /// Generate all unique GEPs from the given set (may do nothing if they are all unique)
        /// </summary>
        public void GenerateAllGeps()
        {
            Geps = GenerateAllGeps(Geps);
        }

        /// <summary>
        /// Given a collection of GEPs defining a shape, this generates neighbour GEPs until they are all
        /// accounted for
        /// </summary>
        /// <param name="inputGeps">The starting set of GEPs, one of which may be identity</param>
        /// <returns>A new list of GEPs that completely define the shape</returns>
        public static List<CMSymmetryOperator> GenerateAllGeps(List<CMSymmetryOperator> inputGeps)
        {
            // The loop keeps combining pairs until a whole pass adds nothing new, which gives the
            // closure of the set under composition. This ends only if the operators make a finite
            // group under IsEqualTo.
            List<CMSymmetryOperator> workArray = inputGeps.ToList();

            // loop looking for neighbours until no new transforms are found

            int origLength;
            do
            {
                origLength = workArray.Count;
                // newItems begins as a copy so that the pair loops run over a list that does not
                // change in the same pass.
                List<CMSymmetryOperator> newItems = workArray.ToList();

                for (int p = 0; p < workArray.Count; p++)
                {
                    CMSymmetryOperator firstGep = workArray[p];

                    for (int q = p + 1; q < workArray.Count; q++)
                    {
                        CMSymmetryOperator secondGep = workArray[q];
                        CMSymmetryOperator combined = firstGep.ApplyOperator(secondGep);

                        bool isDuplicated = false;
                        foreach (CMSymmetryOperator test in newItems)
                        {
                            if (combined.IsEqualTo(test))
                            {
                                isDuplicated = true;
                                break;
                            }
                        }
                        if (!isDuplicated)
                        {
                            newItems.Add(combined);
                        }
                    }
                }

                workArray = newItems;
            }
            while (workArray.Count > origLength);

            return workArray;
        }

        public void GenerateGEPs()
        {
            int nGEPs = 0;
            // The buffer is 48 operators of 26 characters each, the fixed size that SpaceG fills.
            char[][] cvalues = new char[48][];
            char lat = LatticeType;
            for (int i = 0; i < cvalues.Length; i++)
            {
                cvalues[i] = new char[26];
            }

            if (string.IsNullOrEmpty(SpaceGroupSymbol))
            {
                SpaceGroupSymbol = "P 1";
            }

            string spaceSymbol = SpaceGroupSymbol;

            CMSpaceGroups.SpaceG(spaceSymbol, OriginChoice, Alpha, Beta, Gamma, ref lat,
                ref nGEPs, ref cvalues);
            LatticeType = lat;

            if (nGEPs > 0)
            {
                // Store new GEPs
                Geps = new List<CMSymmetryOperator>();
                for (int i = 0; i < nGEPs; i++)
                {
                    CMSymmetryOperator gep = new CMSymmetryOperator(new string(cvalues[i]));
                    Geps.Add(gep);
                }

                // Centring operators are added only for symbols SpaceG recognises; the fallback
                // below uses P 1 with the identity only.
                AppendLatticeCentringGeps();
            }
            else
            {
                // lat is a local variable here, so the fallback does not change LatticeType, which
                // keeps the value SpaceG returned.
                lat = 'P';
                SpaceGroupSymbol = "P 1";
                CMSymmetryOperator p1 = new CMSymmetryOperator("+x +y +z");
                Geps = new List<CMSymmetryOperator> {p1};
            }
        }

        public CMSymmetryOperator SymmetryOperatorForAtom(CMAtom atom)
        {
            CMSymmetryOperator matchingOp = null;

            if (IsMolecule) return null;
            if (atom.Site == null) return null;

            if (Geps == null || Geps.Count == 0) return null;

            // With a single operator that operator is returned without any position check.
            if (Geps.Count == 1) return Geps.First();

            CMSite s = atom.Site;
            CMVector lvec = s.FracCoordinates;

            CMVector atomFracCoords = atom.FracCoordinates;
            atomFracCoords = CMVectorMath.InsideCell(atomFracCoords);

            foreach (CMSymmetryOperator gep in Geps)
            {
                // The site's position is transformed and wrapped into the cell, then matched
                // against the atom's wrapped position, so atoms in other cells still map to their
                // operator.
                CMVector otherSite = gep.TransformVector(lvec, OriginShift);
                otherSite = CMVectorMath.InsideCell(otherSite);

                if (CMVectorMath.AreWithinTolerance(atomFracCoords, otherSite, MinMarchRValue))
                {
                    matchingOp = gep;
                    break;
                }
            }

            if (matchingOp == null)
            {
                Utils.Logger.Instance.WarnFormat(
                    "unable to find symmetry operator for atom {0} at {{{1:F4}, {2:F4}, {3:F4}}}",
                    atom.LabelForAtomOrSite(),
                    atom.FracCoordinates.X, atom.FracCoordinates.Y, atom.FracCoordinates.Z
                    );
            }

            return matchingOp;
        }

        #endregion

        private int CalculateCrystalSystem()
        {
            if (!IsMolecule)
            {
                if (!string.IsNullOrEmpty(SpaceGroupSymbol))
                {
                    // The switch in CrystalSystemString maps the returned codes 1 to 8 to names; 0
                    // means molecule, no symbol, or a check that failed, and reads as Unknown.
                    string utf8SpaceGroupSymbol = StringUtils.ToUTF8(SpaceGroupSymbol, true);

                    int kCrystalSystem = 0;
                    bool kResult = CMSpaceGroups.CheckSymmetry(
                        ref utf8SpaceGroupSymbol,
                        OriginChoice,
                        Alpha,
                        Beta,
                        Gamma,
                        ref kCrystalSystem);

                    if (kResult)
                    {
                        return kCrystalSystem;
                    }
                }
            }

            return 0;
        }

        public string CrystalSystemString()
        {
            int sys = CalculateCrystalSystem();

            switch (sys)
            {
                case 8:
                    return "Cubic";
                case 7:
                    return "Hexagonal";
                case 2:
                    return "Monoclinic";
                case 3:
                    return "Orthorhombic";
                case 6:
                    return "Rhombohedral";
                case 4:
                    return "Tetragonal";
                case 1:
                    return "Triclinic";
                case 5:
                    return "Trigonal";
                default:
                    return "Unknown";
            }
        }

        private bool AxesAreRhombohedral()
        {
            return (MathExtension.NearestInteger(Alpha) == MathExtension.NearestInteger(Beta)) &&
                   (MathExtension.NearestInteger(Beta) == MathExtension.NearestInteger(Gamma));
        }

        public bool IsPolar
        {
            get
            {
                bool testMe = false;
                string ss = StringUtils.ToUTF8(SpaceGroupSymbol, true);
                // A group number of 0 means the symbol was not recognised; polarity then falls
                // back to whether there is only one operator.
                int nSpaceGroup = CMSpaceGroups.GetSpacegroupNumber(ss, OriginChoice, Convert.ToChar(0));
                switch (nSpaceGroup)
                {
                    case 0:
                        testMe = HasP1Symmetry;
                        break;

                    case 1:
                    case 3:
                    case 4:
                    case 5:
                    case 6:
                    case 7:
                    case 8:
                    case 9:
                    case 25:
                    case 26:
                    case 27:
                    case 28:
                    case 29:
                    case 30:
                    case 31:
                    case 32:
                    case 33:
                    case 34:
                    case 35:
                    case 36:
                    case 37:
                    case 38:
                    case 39:
                    case 40:
                    case 41:
                    case 42:
                    case 43:
                    case 44:
                    case 45:
                    case 46:
                    case 75:
                    case 76:
                    case 77:
                    case 78:
                    case 79:
                    case 80:
                    case 99:
                    case 100:
                    case 101:
                    case 102:
                    case 103:
                    case 104:
                    case 105:
                    case 106:
                    case 107:
                    case 108:
                    case 109:
                    case 110:
                    case 143:
                    case 144:
                    case 145:
                    case 146:
                    case 156:
                    case 157:
                    case 158:
                    case 159:
                    case 160:
                    case 161:
                    case 168:
                    case 169:
                    case 170:
                    case 171:
                    case 172:
                    case 173:
                    case 183:
                    case 184:
                    case 185:
                    case 186:
                        testMe = true;
                        break;

                    default:
                        testMe = false;
                        break;
                }

                return testMe;
            }
        }

        public void VerifySymmetryHasIdentityOperator()
        {
            bool found = false;

            foreach (CMSymmetryOperator gep in Geps)
            {
                if (!gep.IsIdentityOperator())
                    continue;

                found = true;
                break;
            }

            if (!found)
            {
                // The identity operator is added when none is present, so later symmetry
                // generation always includes x, y, z.
                CMSymmetryOperator gep = new CMSymmetryOperator("x y z");
                Geps.Add(gep);
            }
        }

        public bool AllowsChirality
        {
            get
            {
                bool testMe = false;
                string ss = StringUtils.ToUTF8(SpaceGroupSymbol, true);
                // A group number of 0 means the symbol was not recognised; chirality then falls
                // back to whether there is only one operator.
                int nSpaceGroup = CMSpaceGroups.GetSpacegroupNumber(ss, OriginChoice, Convert.ToChar(0));
                switch (nSpaceGroup)
                {
                    case 0:
                        testMe = HasP1Symmetry;
                        break;

                    case 1:
                    case 3:
                    case 4:
                    case 5:
                    case 16:
                    case 17:
                    case 18:
                    case 19:
                    case 20:
                    case 21:
                    case 22:
                    case 23:
                    case 24:
                    case 75:
                    case 76:
                    case 77:
                    case 78:
                    case 79:
                    case 80:
                    case 89:
                    case 90:
                    case 91:
                    case 92:
                    case 93:
                    case 94:
                    case 95:
                    case 96:
                    case 97:
                    case 98:
                    case 143:
                    case 144:
                    case 145:
                    case 146:
                    case 149:
                    case 150:
                    case 151:
                    case 152:
                    case 153:
                    case 154:
                    case 155:
                    case 168:
                    case 169:
                    case 170:
                    case 171:
                    case 172:
                    case 173:
                    case 177:
                    case 178:
                    case 179:
                    case 180:
                    case 181:
                    case 182:
                    case 195:
                    case 196:
                    case 197:
                    case 198:
                    case 199:
                    case 207:
                    case 208:
                    case 209:
                    case 210:
                    case 211:
                    case 212:
                    case 213:
                    case 214:
                        testMe = true;
                        break;

                    default:
                        testMe = false;
                        break;
                }

                return testMe;
            }
        }

        private bool SymmetryIncludesInversion()
        {
            bool result = false;
            foreach (CMSymmetryOperator gep in Geps)
            {
                if (!gep.IsInversionOperator())
                    continue;

                result = true;
                break;
            }

            return result;
        }

        public bool HasP1Symmetry
        {
            get { return Geps.Count == 1; }
        }

        public List<CMSymmetryOperator> UniqueGeps()
        {
            if (Geps == null || Geps.Count == 0)
            {
                // With no operators this returns identity only, so callers always get at least one
                // operator.
                return new List<CMSymmetryOperator> {new CMSymmetryOperator("x y z")};
            }
            else
            {
                return UniqueGeps(Geps, LatticeType);
            }
        }

        private List<CMSymmetryOperator> UniqueGeps(List<CMSymmetryOperator> inputGeps, char latticeType)
        {
            // Bravais fills up to 4 centring translations; kTransform is sized to match.
            double[,] bravais = new double[4, 3];

            int bravaisSize = 0;
            CMSpaceGroups.Bravais(latticeType, ref bravaisSize, bravais);

            if (bravaisSize > 1)
            {
                CMVector[] kTransform = new CMVector[4];
                for (int i = 0; i < bravaisSize; i++)
                {
                    kTransform[i] = new CMVector(bravais[i, 0], bravais[i, 1], bravais[i, 2]);
                }

                // remove centering symmetry elements from full GEPs array
                List<CMSymmetryOperator> shorterGeps = new List<CMSymmetryOperator>();

                foreach (CMSymmetryOperator kOp in inputGeps)
                {
                    bool isRelated = false;

                    foreach (CMSymmetryOperator check in shorterGeps)
                    {
                        for (int j = 0; j < bravaisSize; j++)
                        {
                            // An operator that differs from a kept one only by a centring
                            // translation is dropped, so one operator is kept for each coset of
                            // the centring.
                            if (kOp.IsRelatedTo(check, kTransform[j]))
                            {
                                isRelated = true;
                                break;
                            }
                        }

                        if (isRelated)
                        {
                            break;
                        }
                    }

                    if (!isRelated)
                    {
                        shorterGeps.Add(kOp);
                    }
                }

                return shorterGeps;
            }
            else
            {
                // With primitive lattices the input list itself is returned, not a copy.
                return inputGeps;
            }
        }

        public bool DetectSpaceGroup()
        {
            bool res = true;

            if (Geps.Count > 0)
            {
                string[] gepsArray = new string[CMSpaceGroups.MaxGEPs];

                string spaceGroupSymbol = "";
                int originChoice = OriginChoice;
                int nGeps = Geps.Count;
                char latticeType = LatticeType;

                int ind = 0;
                foreach (CMSymmetryOperator gep in Geps)
                {
                    gepsArray[ind++] = gep.ConvertToString(false);
                    // Input is capped at MaxGEPs; any further operators are dropped with a
                    // warning.
                    if (ind >= CMSpaceGroups.MaxGEPs)
                    {
                        Utils.Logger.Instance.Warn("Error: too many GEPs detected!");
                        nGeps = CMSpaceGroups.MaxGEPs;
                        break;
                    }
                }

                res = CMSpaceGroups.GetSpacegroupFromGEPs(gepsArray, nGeps, ref latticeType, ref spaceGroupSymbol,
                    ref originChoice);

                CMVector originVector = OriginShift.Clone();

                // Origin-shift detection runs only after the direct lookup fails. When it finds a
                // setting, SpaceG rebuilds the operators for it; when it does not, the operators
                // handed in are kept.
                if (!res)
                {
                    // try again with shifted origin
                    res = CMSpaceGroups.GetSpacegroupAndOriginOffsetFromGEPs(gepsArray, nGeps, ref latticeType,
                        ref spaceGroupSymbol, ref originChoice, ref originVector);
                    if (!res) return false;

                    // Amend the GEPs to match the new origin
                    // Amend the xyz GEPS
                    char[][] newGeps = new char[48][];

                    for (int i = 0; i < newGeps.Length; i++)
                    {
                        newGeps[i] = new char[26];
                    }

                    CMSpaceGroups.SpaceG(
                        spaceGroupSymbol,
                        originChoice,
                        Alpha,
                        Beta,
                        Gamma,
                        ref latticeType,
                        ref nGeps,
                        ref newGeps);

                    List<CMSymmetryOperator> shiftedGeps = new List<CMSymmetryOperator>();
                    // Store new GEPs
                    for (int i = 0; i < nGeps; i++)
                    {
                        CMSymmetryOperator gep = new CMSymmetryOperator(new string(newGeps[i]));
                        shiftedGeps.Add(gep);
                    }

                    Geps = shiftedGeps;
                    AppendLatticeCentringGeps();
                }

                // Symbol, origin choice, lattice and shift are written only on success.
                if (res)
                {
                    SpaceGroupSymbol = spaceGroupSymbol;
                    OriginChoice = originChoice;
                    LatticeType = latticeType;
                    OriginShift = originVector;
                }
            }

            return res;
        }
    }
}
