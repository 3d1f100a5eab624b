using CMUtils;
using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Linq;
using System.Windows;

namespace AlreDor.Model
{
    public abstract partial class CMStructure : CMIRedBlueStereo, ICloneable
    {
        // ----------------------------------------------------------------------------------------

        public List<List<CMAtom>> RingsThroughAtom(CMAtom targetAtom, int maxAtomsPerRing, bool stopAfterFirst)
        {
            // Search for rings that pass through the target atom - with any shell containing target atom
            // having bonds only to any single neighbour, or to two neighbours (but not both).

            if (maxAtomsPerRing < 3)
                maxAtomsPerRing = 32;

            // If the target atom has fewer than two bonded neighbours, obviously we will find no rings.

            List<CMAtom> targetBondedNeighbours = PrimaryBondedNeighbours(targetAtom);
            if (targetBondedNeighbours.Count < 2)
                return null;

            // Target atom has at least two neighbours, there is at least a chance that we will find one or more rings.

            // Assemble the list of neighbour shells in which we will search for rings containing the target atom.
            // Stop when we find first or any ring unless we are evaluatng overall ring statistics (local ring structure).
            // Each ring must in principle be looked for, in case the maximum length of the ring is changed.
            // The minimum number of atoms in a ring is three; the maximum number per ring must be
            // specified by the user. We will search outward for a maximum of half the set number of atoms.

            int maxShells = 1 + (int)Math.Floor((maxAtomsPerRing / 2.0));

            List<List<CMAtom>> foundRings = new List<List<CMAtom>>();

            // Remember any existing selection of atoms
            List<CMAtom> oldSelection = SelectedAtoms.ToList();
            // The search marks shells by using atom selection flags, so the user's selection is
            // saved here and put back at the end by RestoreSelection.
            DeselectAll();

            // Found rings will contain some number of neighbour shells, each containing atoms that are a single bond from the
            // previous shell.

            // First neighbour shell is the single target atom, itself

            targetAtom.Selected = true;
            List<List<CMAtom>> neighboursInShells = new List<List<CMAtom>> { new List<CMAtom> { targetAtom } };

            bool searchCompleted = false;
            // The loop ends when a shell adds no new atoms, when the shell limit is reached, or,
            // if stopAfterFirst is set, after the first shell that yields a ring.
            while ((searchCompleted == false) && neighboursInShells.Count < maxShells)
            {
                // Look for the next shell of neighbours

                bool foundRingThisShell = false;
                List<CMAtom> oldNeighbours = SelectedAtoms.ToList();
                SelectNearestNeighbours();
                List<CMAtom> allNeighbours = SelectedAtoms.ToList();

                // Split neighbours on this shell into those present in the last shell and new ones:

                List<CMAtom> currentNeighbours = allNeighbours.Except(oldNeighbours).ToList();
                if (currentNeighbours.Count == 0)
                {
                    searchCompleted = true;
                    continue;
                }

                neighboursInShells.Add(currentNeighbours);

                // Search each new neighbour for any that are bonded to two or more neighbours in a previous shell

                foreach (CMAtom selectedAtom in currentNeighbours)
                {                   
                    List<CMAtom> candidateNeighbours = PrimaryBondedNeighbours(selectedAtom);

                    if (candidateNeighbours.Count <= 1)
                        continue;

                    // Neighbour has two or more bonded neighbours, count how many are selected (already processed)
                    // and stop when we encounter two.

                    int selectedCount = 0;
                    foreach (CMAtom testAtom in candidateNeighbours)
                    {
                        if (testAtom.Selected)
                            selectedCount++;

                        // Seeing two already-selected bonded neighbours means two different routes
                        // from the target meet at this atom. That is the signal that a ring may
                        // close in this shell.
                        if (selectedCount > 1)
                        {
                            // At least two primary neighbours outward from the target are also neighbours back to the target itself.
                            // This predicts that one or more close rings of atoms might pass through the target atom.

                            List<List<CMAtom>> rings = RingsForNeighbourShells(neighboursInShells, targetAtom);
                            if (rings != null && rings.Count > 0)
                            {
                                foundRings.AddRange(rings);
                                foundRingThisShell = true;
                            }

                            // Restore the selection of all neighbours found so far

                            foreach (CMAtom atom in allNeighbours)
                                atom.Selected = true;

                            break;
                        }
                    }

                    if (foundRingThisShell)
                        // break out of loop over atoms in this neighbour shell
                        break;
                }

                if ((foundRingThisShell == true) && (stopAfterFirst == true))
                    break;

            }

            // Not really a "clear selection" as such, but it does the trick
            RestoreSelection(oldSelection);

            // A null result, rather than an empty list, means that no ring was found.
            if (foundRings.Count > 0)
                return foundRings;
            else
                return null;
        }

        // ----------------------------------------------------------------------------------------

        private List<List<CMAtom>> RingsForNeighbourShells(List<List<CMAtom>> inputNeighboursInShells, CMAtom targetAtom)
        {
            // Takes the first and last shells of an array of shells (each containing neighbour atoms that are a single bond from
            // a previous shell) and searches for any that are members of all intermediate shells. Eliminates any such that
            // "thread" shells (shells that are not the initial or final shell) are neighbours of any atoms in another shell
            // other than the preceding shells (such multi-shell neighbours indicate a small ring).

            // Also calculates the path(s) from the target atom in the first shell to the final shell, and ignores
            // any final-shell neighbours that central atom cannot reach.

            // Returns a list of rings, each containing one or more atoms, beginning with the target atom.
            // The list will be empty if there were no long rings, or null if there were no long rings.

            List<List<CMAtom>> neighboursInShells = new List<List<CMAtom>>();
            foreach (List<CMAtom> shell in inputNeighboursInShells)
            {
                List<CMAtom> neighbourShell = shell.ToList();
                neighboursInShells.Add(neighbourShell);
            }

            // Deselect atoms, building a dictionary of neighbours for use in selection routine

            List<CMAtom> previouslySelectedAtoms = SelectedAtoms.ToList();
            Dictionary<CMAtom, List<CMAtom>> neighboursDict = new Dictionary<CMAtom, List<CMAtom>>();
            foreach (CMAtom selAtom in previouslySelectedAtoms)
            {
                List<CMAtom> neighbours = PrimaryBondedNeighbours(selAtom);
                if (neighbours != null)
                    neighboursDict[selAtom] = neighbours;
            }

            // This loop repeatedly strips selected atoms that have fewer than two selected
            // neighbours, until a pass removes none. What remains is the set of atoms that lie on
            // closed cycles among the shells. If the target itself is stripped, no ring runs
            // through it.
            int numDeSelected;
            do
            {
                numDeSelected = 0;
                foreach (CMAtom selAtom in previouslySelectedAtoms)
                {
                    if (!selAtom.Selected)
                        continue;

                    // Every atom in previouslySelectedAtoms gets a dictionary entry only if
                    // PrimaryBondedNeighbours returned something non-null. A null result there
                    // would make this lookup throw.
                    List<CMAtom> neighbours = neighboursDict[selAtom];
                    int totalSelected = 0;
                    foreach (CMAtom atom in neighbours)
                    {
                        if (atom.Selected)
                            totalSelected++;
                    }

                    if (totalSelected < 2)
                    {
                        selAtom.Selected = false;
                        numDeSelected++;
                    }
                }
            }
            while (numDeSelected > 0);

            if (targetAtom.Selected == false)
                return null;

            // Eliminate any atoms that are no longer selected from our neighbour shells array

            foreach (List<CMAtom> shell in neighboursInShells)
            {
                int i = 0;
                while (i < shell.Count)
                {
                    CMAtom atomInShell = shell[i];

                    if (!atomInShell.Selected)
                    {
                        shell.Remove(atomInShell);
                    }
                    else
                    {
                        i++;
                    }
                }
            }

            // We should have a set of path(s) leading outwards from the central atom. These path(s) should all consist
            // of unique atoms, but the final neighbours of the central atom may not be a part of the ring, because the
            // neighbours may not be linked back to it.

            int count = neighboursInShells.Count;

            // Outward-to-inward path of central atom inside ring

            List<List<CMAtom>> neighboursInShells1 = new List<List<CMAtom>>(neighboursInShells);
            for (int i = count - 2; i >= 0; i--)
            {
                List<CMAtom> atoms = neighboursInShells1[i];
                neighboursInShells1.Add(atoms);
            }

            List<List<CMAtom>> paths1 = FindPaths(neighboursInShells1, targetAtom);

            // Inward-to-outward path of central atom inside ring

            List<List<CMAtom>> neighboursInShells2 = new List<List<CMAtom>>(neighboursInShells);
            for (int i = count - 1; i >= 0; i--)
            {
                List<CMAtom> atoms = neighboursInShells2[i];
                neighboursInShells2.Add(atoms);
            }

            List<List<CMAtom>> paths2 = FindPaths(neighboursInShells2, targetAtom);

            // Merge the two path lists

            if (paths1 == null && paths2 == null)
                return null;

            List<List<CMAtom>> paths = new List<List<CMAtom>>();
            if (paths1 != null)
                paths.AddRange(paths1);

            if (paths2 != null)
                paths.AddRange(paths2);

            // Examine each path to ensure that no atom is bonded to three atoms on the same path,
            // and remove the path if we encounter one

            int i0 = 0;
            while (i0 < paths.Count)
            {
                List<CMAtom> path = paths[i0];

                bool removeFragment = false;
                foreach (CMAtom atomInShell1 in path)
                {
                    // Count how many neighbours this atom has in the current path. If more than two,
                    // the fragment is invalid.

                    List<CMAtom> neighbours = PrimaryBondedNeighbours(atomInShell1);

                    if (neighbours.Count > 2)
                    {
                        int neighboursInPath = 0;
                        foreach (CMAtom neighbourAtom in neighbours)
                        {
                            if (path.Contains(neighbourAtom))
                            {
                                neighboursInPath++;
                                if (neighboursInPath > 2)
                                {
                                    removeFragment = true;
                                    break;
                                }
                            }
                        }
                    }
                }

                if (removeFragment)
                    paths.Remove(path);
                else
                    i0++;
            }

            return paths;
        }

        // ----------------------------------------------------------------------------------------

        private List<List<CMAtom>> FindPaths(List<List<CMAtom>> neighboursInShells, CMAtom targetAtom)
        {
            // The number of shells must pass through the atom set and back twice

            if (neighboursInShells.Count < 4)
                return null;

            List<List<CMAtom>> paths = new List<List<CMAtom>>();

            // Trace as many paths as possible from the central atom outwards, checking for coincident neighbours

            List<List<CMAtom>> fragments = new List<List<CMAtom>> { neighboursInShells.First() };
            for (int shell = 1; shell < neighboursInShells.Count; shell++)
            {
                List<CMAtom> currentShell = neighboursInShells[shell];

                List<List<CMAtom>> newFragments = new List<List<CMAtom>>();
                foreach (CMAtom atomInShell1 in currentShell)
                {
                    List<CMAtom> neighbours1 = PrimaryBondedNeighbours(atomInShell1);
                    foreach (List<CMAtom> fragment in fragments)
                    {
                        CMAtom lastAtom = fragment.Last();
                        if (!neighbours1.Contains(lastAtom))
                            continue;

                        // The last atom in this fragment is neighbours with this shell atom
                        if (fragment.Contains(atomInShell1) && atomInShell1 != targetAtom)
                            continue;

                        List<CMAtom> newFragment = fragment.ToList();
                        newFragment.Add(atomInShell1);

                        newFragments.Add(newFragment);
                    }
                }

                fragments = newFragments;
            }

            // Eliminate any duplicate fragments (may occur with certain groupings of atoms)

            foreach (List<CMAtom> fragment in fragments)
            {
                // isNew becomes false only when an existing path equals this fragment read
                // backwards, so each ring is kept in one direction only.
                bool isNew = true;
                foreach (List<CMAtom> existingPath in paths)
                {
                    int numMatch = 0;
                    if (existingPath.Count == fragment.Count)
                    {
                        for (int i = 0; i < fragment.Count; i++)
                        {
                            int invI = fragment.Count - 1 - i;
                            CMAtom fAtom = fragment[i];
                            CMAtom pAtom = existingPath[invI];
                            if (fAtom == pAtom)
                                numMatch++;
                        }
                    }

                    if (numMatch == fragment.Count)
                        isNew = false;
                }

                if (isNew)
                {
                    paths.Add(fragment);
                }
            }

            // Remove the final atom from all paths since it will form a duplicate of the first atom when the ring is closed

            if (paths.Count > 0)
            {
                for (int i1 = 0; i1 < paths.Count; i1++)
                {
                    List<CMAtom> atoms = paths[i1];
                    List<CMAtom> atoms1 = atoms.ToList();
                    // Each path is closed back onto the target, so dropping the final atom leaves
                    // each ring atom listed once, starting with the target.
                    atoms1.RemoveAt(atoms1.Count - 1);
                    paths[i1] = atoms1.ToList();
                }
                return paths;
            }
            else
                return null;
        }

        // ----------------------------------------------------------------------------------------

        public void SelectFragment()
        {
            SelectMolecule(false);
        }

        // ----------------------------------------------------------------------------------------

        /// <summary>
        /// Adds atoms linked to selected atoms via primary bonds, including hidden atoms,
        /// to the current selection.
        /// Bonds must be primary bonds.
        /// </summary>

        protected void SelectMolecule()
        {
            // Pass on to overload
            SelectMolecule(true);
        }

        // ----------------------------------------------------------------------------------------

        public void OLD_SelectMolecule(bool includeHiddenAtoms)
        {
            List<CMBond> bonds = PrimaryBonds();

            int numSelections = 999;
            while (numSelections > 0)
            {
                numSelections = 0;
                foreach (CMBond bond in bonds)
                {
                    CMAtom atom1 = bond.Atom1;
                    CMAtom atom2 = bond.Atom2;
                    if (atom1.Selected)
                    {
                        if (!atom2.Selected)
                        {
                            if (atom2.Visible || includeHiddenAtoms)
                            {
                                atom2.Selected = true;
                                numSelections++;
                            }
                        }
                    }
                    else
                    {
                        if (atom2.Selected)
                        {
                            if (!atom1.Selected)
                            {
                                if (atom1.Visible || includeHiddenAtoms)
                                {
                                    atom1.Selected = true;
                                    numSelections++;
                                }
                            }
                        }
                    }
                }
            }

            ReplotAndUpdatePreview();
        }

        // ----------------------------------------------------------------------------------------

        public struct CMBareAtomRec
        {
            public bool selected;
            public bool visible;
        };

        public struct CMBareBondRec
        {
            public long index1;
            public long index2;
        };

        public void SelectMolecule(bool includeHidden)
        {
            // Build structs that act as transient caches of bonding data. Goal is to eliminate all CMObjectBase instances
            // so we can run C++ style loops operating on native data. Note that we create new CMBondRec's to protect the
            // bonds in the model from being mutated during our parallel_for loop.

            CMBareAtomRec[] bareAtoms = new CMBareAtomRec[Atoms.Count];
            Dictionary<CMAtom, long> atomsToIndexes = new Dictionary<CMAtom, long>();

            long i = 0;
            foreach (CMAtom atom1 in Atoms)
            {
                atomsToIndexes[atom1] = i;
                bareAtoms[i].selected = atom1.Selected;
                bareAtoms[i].visible = atom1.Visible;
                i++;
            }

            List<CMBond> bonds = PrimaryBonds().ToList();
            CMBareBondRec[] bareBonds = new CMBareBondRec[bonds.Count];
            i = 0;
            foreach (CMBond bond in bonds)
            {
                long index;
                // If either end of a primary bond is not in Atoms, the method returns before
                // expanding anything, and the selection stays exactly as it was.
                if (!atomsToIndexes.TryGetValue(bond.Atom1, out index))
                    return;

                bareBonds[i].index1 = index;

                if (!atomsToIndexes.TryGetValue(bond.Atom2, out index))
                    return;

                bareBonds[i].index2 = index;

                i++;
            }

            // Expansion loop

            atomsToIndexes = null;
            
            int numSelections = 999;
            while (numSelections > 0)
            {
                numSelections = 0;
                // Several iterations can set the same atom's flag to true at once. This is
                // harmless because every writer stores the same value, and the counter is only
                // incremented through Interlocked.
                System.Threading.Tasks.Parallel.For(0, bonds.Count, iBond =>
                {
                    CMBareBondRec bareBond = bareBonds[iBond];
                    CMBareAtomRec atom1 = bareAtoms[bareBond.index1];
                    CMBareAtomRec atom2 = bareAtoms[bareBond.index2];
                    if (!includeHidden)
                    {
                        if (!atom1.visible || !atom2.visible)
                            return;
                    }

                    if (atom1.selected)
                    {
                        if (atom2.selected == false)
                        {
                            bareAtoms[bareBond.index2].selected = true;
                            // ElementAt with the bond's stored index relies on Atoms keeping the
                            // same order it had when the index map was built. The model atom is
                            // marked selected as it is found, so the caller sees the grown
                            // selection without a copy-back step.
                            CMAtom currentAtom = Atoms.ElementAt((int)bareBond.index2);
                            currentAtom.Selected = true;
                            System.Threading.Interlocked.Increment(ref numSelections);
                        }
                    }
                    else
                    {
                        if (atom2.selected)
                        {
                            if (atom1.selected == false)
                            {
                                bareAtoms[bareBond.index1].selected = true;
                                CMAtom currentAtom = Atoms.ElementAt((int)bareBond.index1);
                                currentAtom.Selected = true;
                                System.Threading.Interlocked.Increment(ref numSelections);
                            }
                        }
                    }
                });
            }

        }

        // ----------------------------------------------------------------------------------------

        public void SelectBondsBetweenSelectedAtoms()
        {
            foreach (CMBond bond in Bonds)
            {
                if (bond.Atom1.Selected && bond.Atom2.Selected)
                {
                    bond.Selected = true;
                }
            }

            // After the bonds are selected, all atoms are deselected, which leaves only the bonds
            // selected.
            foreach (CMAtom atom in Atoms)
            {
                atom.Selected = false;
            }
        }

        // ----------------------------------------------------------------------------------------

        private IEnumerable<CMPolyhedron> ArrayOfPolyhedraWithSelection(bool selected)
        {
            // Ignores polyhedra with host atoms that are invisible, or polyedra that aren't HostAtom-based
            List<CMPolyhedron> polyhedra = new List<CMPolyhedron>();

            foreach (CMPolyhedron polyhedron in Polyhedra)
            {
                CMAtom host = polyhedron.HostAtom;
                if (host == null || host.Visible == false)
                    continue;

                if (polyhedron.Selected == selected)
                    polyhedra.Add(polyhedron);
            }

            return polyhedra;
        }

        // ----------------------------------------------------------------------------------------

        public virtual void ShowAll()
        {
            foreach (CMAtom atom in Atoms)
                atom.Visible = true;

            RequestNewSurface();
            RedimensionPlot();
            ReplotAndUpdatePreview();
        }

        // ----------------------------------------------------------------------------------------

        public virtual void HideMinimallyBondedAtoms()
        {
            foreach (CMAtom atom in from atom1 in Atoms where atom1.Visible select atom1)
            {
                List<CMAtom> neighbours = PrimaryBondedNeighbours(atom);
                if (neighbours == null || neighbours.Count < 2)
                    atom.Visible = false;
            }

            ReplotAndUpdatePreview();

            RequestNewSurface();
            RedimensionPlot();
        }

        // ----------------------------------------------------------------------------------------

        public bool HideOtherFragments()
        {
            // True is returned both when something was hidden and when there was nothing to act
            // on. False is returned only when the fragment is the whole visible structure.
            if (!HasSelectedAtoms)
                return true;

            List<CMAtom> visibleAtoms = VisibleAtoms.ToList();
            if (visibleAtoms == null || visibleAtoms.Count < 2)
                return true;

            List<CMAtom> previousSelection = SelectedAtoms.ToList();
            SelectFragment();
            List<CMAtom> fragmentSelection = SelectedAtoms.ToList();
            // If the selected fragment already covers every visible atom, the fragment selection
            // is cleared and the previous selection is put back before returning false.
            if (fragmentSelection.Count == visibleAtoms.Count)
            {
                // The fragment is the whole visible structure, so nothing to hide
                foreach (CMAtom atom in fragmentSelection)
                {
                    atom.Selected = false;
                }

                foreach (CMAtom atom in previousSelection)
                {
                    atom.Selected = true;
                }

                return false;
            }

            HideUnselectedAtoms();

            DeselectAll();
            ReplotAndUpdatePreview();
            RedimensionPlot();

            return true;
        }

        // ----------------------------------------------------------------------------------------

        public void HideSelectedAtoms()
        {
            foreach (CMAtom atom in Atoms)
            {
                if (atom.Selected)
                {
                    atom.Selected = false;
                    atom.Visible = false;
                }
            }

            RequestNewSurface();
            RedimensionPlot();
            ReplotAndUpdatePreview();
        }

        // ----------------------------------------------------------------------------------------

        public void HideUnselectedAtoms()
        {
            foreach (CMAtom atom in Atoms)
            {
                if (atom.Selected)
                {
                    atom.Selected = false;
                }
                else
                {
                    atom.Visible = false;
                }
            }

            RequestNewSurface();
            RedimensionPlot();
            ReplotAndUpdatePreview();
        }

        // ----------------------------------------------------------------------------------------

        public void HideSelectedVoxels()
        {
            foreach (var dataset in Datasets)
            {
                dataset.HideSelectedVoxels();
            }
            
            RedimensionPlot();
            ReplotAndUpdatePreview();
        }

        // ----------------------------------------------------------------------------------------

        public void HideUnselectedVoxels()
        {
            foreach (var dataset in Datasets)
            {
                if (dataset.Visible == false) continue;
                dataset.HideUnselectedVoxels();
            }

            RedimensionPlot();
            ReplotAndUpdatePreview();
        }

        // ----------------------------------------------------------------------------------------

        public virtual bool RepairSelectedMolecule()
        {
            // Return true if we made any repairs
            if (!HasSelectedAtoms)
                return false;

            // Unhide all the atoms so we can hide any not part of the current selection
            foreach (CMAtom atom in Atoms)
                atom.Visible = true;

            // Expand selection from currently selected atoms to include all atoms connected to them
            SelectMolecule(true);

            // Hide all not-part-of-this-molecule atoms
            HideUnselectedAtoms();
            
            // Finish up
            DeselectAll();

            RedimensionPlot();

            // Once at least one atom is selected, the method always reports a repair.
            return true;
        }

        // ----------------------------------------------------------------------------------------

        public virtual void GrowSelection()
        {
            List<CMAtom> previousSelectedAtoms = SelectedAtoms.ToList();
            // Each originally selected atom is deselected. Only neighbours that were hidden are
            // shown and selected, so visible neighbours do not join the new selection.
            foreach (CMAtom atom in previousSelectedAtoms)
            {
                atom.Selected = false;

                List<CMAtom> neighbours = PrimaryBondedNeighbours(atom);
                if (neighbours == null)
                    continue;

                foreach (CMAtom atom2 in neighbours)
                {
                    if (atom2.Visible == false)
                    {
                        atom2.Visible = true;
                        atom2.Selected = true;
                    }
                }
            }

            ReplotAndUpdatePreview();
            RequestNewSurface();
            RedimensionPlot();
        }

        // ----------------------------------------------------------------------------------------

        public void DetachSelection()
        {
            // Gets rid off all bonds that link an atom to something that's not selected.
            List<CMBond> newBonds = new List<CMBond>();
            foreach (CMBond bond in Bonds)
            {
                // Only bonds with exactly one selected end are collected, so bonds inside the
                // selection and bonds outside it are kept.
                if (bond.Atom1.Selected != bond.Atom2.Selected)
                    newBonds.Add(bond);
            }

            DeleteBonds(newBonds);
        }

        // ----------------------------------------------------------------------------------------

        public virtual void DuplicateSelection(double deltaX, double deltaY, double deltaZ)
        {
            // Cache the currently selected atoms.
            List<CMAtom> selectedAtoms = SelectedAtoms.ToList();

            // Extend the atom set with copies of the selected atoms
            System.Collections.Generic.IList<CMAtom> cloneAtoms = selectedAtoms.Clone();

            Dictionary<CMAtom, CMAtom> originalToClonedAtomMap = new Dictionary<CMAtom, CMAtom>();
            Dictionary<CMAtom, CMAtom> clonedToOriginalAtomMap = new Dictionary<CMAtom, CMAtom>();
            int clonedIndex = 0;
            foreach (CMAtom origAtom in selectedAtoms)
            {
                CMAtom clonedAtom = cloneAtoms[clonedIndex++];
                // These two dictionaries hold the opposite of what their names say.
                // "originalToClonedAtomMap" is keyed by the clone and returns the original atom,
                // and "clonedToOriginalAtomMap" is keyed by the original and returns the clone.
                // The lookups further down use them in that reversed sense.
                originalToClonedAtomMap[clonedAtom] = origAtom;
                clonedToOriginalAtomMap[origAtom] = clonedAtom;
            }

            // Extend the bond set:
            // 1. If a bond connects two atoms that were selected, create a new bond that links their offspring.
            // 2. If a bond connects any other two atoms, duplicate the propertires but don't change the connected atoms.

            List<CMBond> newBonds = new List<CMBond>();
            foreach (CMAtom clonedAtom in cloneAtoms)
            {
                CMAtom origAtom;
                if (!originalToClonedAtomMap.TryGetValue(clonedAtom, out origAtom))
                    continue;

                if (origAtom == null)
                    continue;

                List<CMAtom> neighbours = PrimaryBondedNeighbours(origAtom);
                if (neighbours == null)
                    continue;

                foreach (CMAtom neighbour in neighbours)
                {
                    if (!neighbour.Selected)
                        continue;

                    // Find the clones of the orig / neighbours atoms
                    CMAtom neighbourClone;
                    if (!clonedToOriginalAtomMap.TryGetValue(neighbour, out neighbourClone))
                        continue;

                    // Since we are traversing both ways, ensure we don't duplicate any bonds
                    if (clonedAtom.AtomID >= neighbourClone.AtomID)
                        continue;

                    // Create a clone of the bond, but connect it to clones of the atoms
                    foreach (CMBond origBond in Bonds)
                    {
                        if (origBond.ContainsAtom(origAtom) && origBond.ContainsAtom(neighbour))
                        {
                            CMBond newBond = origBond.Clone();
                            newBond.Atom1 = clonedAtom;
                            newBond.Atom2 = neighbourClone;
                            newBonds.Add(newBond);
                            break;
                        }
                    }
                }
            }

            // Extend the atom set with the selected atoms
            List<CMAtom> atoms = Atoms.Concat(cloneAtoms).ToList();
            SetAtoms(atoms);

            // If we created any new bonds, combine them with the existing set and save

            if (newBonds.Count > 0)
            {
                // The new bonds come first and the existing bonds follow them. SetBonds is skipped
                // when there are no new bonds, which leaves the bond list unchanged.
                newBonds.AddRange(Bonds);
                SetBonds(newBonds.ToList());
            }

            // Extend the set of atom vectors 
            if (AtomVectors.Count > 0)
            {
                List<CMAtomVector> newAtomVectors = new List<CMAtomVector>();
                HashSet<CMAtom> selectedAtomSet = new HashSet<CMAtom>(selectedAtoms);
                foreach (CMAtomVector vector in AtomVectors)
                {
                    CMAtom atom = vector.HostAtom;
                    if (!selectedAtomSet.Contains(atom))
                        continue;

                    // Host atom is selected, clone the atom vector, link it to the new host, 
                    // and add it to the queue of new vectors.
                    CMAtomVector clonedVector = vector.Clone();
                    // The stored value here is the clone of the host atom, so the copied vector
                    // attaches to the duplicated atom and not to the original.
                    clonedVector.HostAtom = clonedToOriginalAtomMap[atom];

                    newAtomVectors.Add(clonedVector);
                }

                if (newAtomVectors.Count > 0)
                {
                    IEnumerable<CMAtomVector> vectors = AtomVectors.Concat(newAtomVectors);
                    AtomVectors = vectors.ToList();
                }
            }

            // Deselect the original atoms, but leave the new ones selected
            foreach (CMAtom origAtom in selectedAtoms)
                origAtom.Selected = false;

            // Clear vector selection since the coordinates stored in the session manipulation data objects
            // may become invalid after resetting the structure data
            DeselectAllVectors();

            // Only the clones are still selected at this point, so only the duplicates move by the
            // offset.
            MoveSelection(new CMVector(deltaX, deltaY, deltaZ));
        }

        // ----------------------------------------------------------------------------------------

        public void DuplicateAnnotations(double deltaX, double deltaY)
        {
            List<CMAnnotation> selectedAnnotations = SelectedAnnotations.ToList();
            if (selectedAnnotations == null || selectedAnnotations.Count == 0)
                return;

            // Extend the annotation set with copies of the selected annotations
            System.Collections.Generic.IList<CMAnnotation> cloneAnnotations = selectedAnnotations.CMClone();
            DeselectAllAnnotations();

            // The clones are inserted at the front of the list, and the originals are deselected
            // before the insert. The offset arguments are not applied here.
            Annotations.InsertRange(0, cloneAnnotations);
        }

        // ----------------------------------------------------------------------------------------

        public double BendRadiusForSelection()
        {
            // Calculate a bend radius based on the selected atoms - smaller for a smaller extent
            // in x-coordinate in orthogonal space, since it is applied in screen space and hence lies
            // in the xy-plane.

            // Determine the extent of the selection in orthogonal space. Note that nothing has been
            // mutated, so we can apply our bend/twist in screen space rather than coordinate space.

            List<CMAtom> atoms = SelectedAtoms.ToList();
            if (!atoms.Any())
                return 0.0;

            double minX = double.MaxValue, maxX = double.MinValue;
            foreach (CMAtom atom in atoms)
            {
                double x = atom.OrthoCoordinates.X;

                if (x < minX)
                    minX = x;

                if (x > maxX)
                    maxX = x;
            }

            // Using an ad hoc factor to reduce the effect overall

            return 0.5 * (maxX - minX) / kMaxElevation;
        }

        // ----------------------------------------------------------------------------------------

        public bool HideOtherMolecules()
        {
            if (!HasSelectedAtoms)
                return true;

            List<CMAtom> visibleAtoms = VisibleAtoms.ToList();
            if (visibleAtoms == null || visibleAtoms.Count < 2)
                return true;

            // This starts from the first visible atom, not from a selected one. The hide step that
            // follows expands from the current selection instead.
            CMAtom targetAtom = visibleAtoms.First();
            List<CMAtom> moleculeSelection = MoleculeContainingAtom(targetAtom, null);

            if (moleculeSelection.Count == visibleAtoms.Count)
            {
                // The molecule is the whole visible structure, so nothing to hide
                return false;
            }

            SelectMolecule(true); // Includes hidden atoms
            HideUnselectedAtoms();

            DeselectAll();

            ReplotAndUpdatePreview();
            RedimensionPlot();

            return true;
        }

        // ----------------------------------------------------------------------------------------

        public void DeselectAll()
        {
            DeselectAllAtoms();
            DeselectAllBonds();
            DeselectAllVectors();
            DeselectAllAnnotations();
        }

        // ----------------------------------------------------------------------------------------

        public virtual void CalculateCoordinationRangeWithBondSpecification(CMBondSpecification spec)
        {
            // The minimums start at 9999 and the maximums at 0. If no atom matches a symbol, that
            // side of the spec is left at 9999 and 0.
            spec.MinBondsTo = spec.MinBondsFrom = 9999;
            spec.MaxBondsTo = spec.MaxBondsFrom = 0;
            string fromSymbol = spec.FromSymbol;
            string toSymbol = spec.ToSymbol;

            // Get range of possible distances in Angstroms
            double bMin = spec.MinDistance;
            double bMax = spec.MaxDistance;

            // Go through all the atoms looking for fromAtoms
            int[] atomCoordinationNumbers = new int[Atoms.Count];

            // Search has an N-2 bond lookup dependency. Because "Atom1" and "Atom2" (see what we did
            // there ?) may be searched in either order by NumBondsFromAtom, we prepopulate sorted arrays
            // for one-sided bond searches in parallel, which makes the call to NumBondsFromAtom race-condition
            // free, cutting calculation time in half.

            if (CachedBondsToSearch == null)
            {
                // The sorted bond array is cached on the structure and built only when it is
                // missing. The parallel NumBondsFromAtom calls then read from this shared list.
                CachedBondsToSearch = SortedArrayForOneSidedBondSearch();
            }

            System.Threading.Tasks.Parallel.For(0, Atoms.Count, iAtom =>
            {
                CMAtom atom1 = Atoms[iAtom];
                if (atom1.HasPrincipalElementSymbol(fromSymbol))
                {
                    // An atom that matches neither symbol keeps a count of 0, and the pass below
                    // ignores it.
                    atomCoordinationNumbers[iAtom] = NumBondsFromAtom(atom1, toSymbol, bMin, bMax);
                }
                else if (atom1.HasPrincipalElementSymbol(toSymbol))
                {
                    atomCoordinationNumbers[iAtom] = NumBondsFromAtom(atom1, fromSymbol, bMin, bMax);
                }
            });

            // // Go through all the atoms looking for fromAtoms

            int j = 0;
            foreach (CMAtom iAtom in Atoms)
            {
                int i = atomCoordinationNumbers[j++];
                if (iAtom.HasPrincipalElementSymbol(fromSymbol))
                {
                    if (i < spec.MinBondsFrom)
                        spec.MinBondsFrom = i;

                    if (i > spec.MaxBondsFrom)
                        spec.MaxBondsFrom = i;
                }
                else if (iAtom.HasPrincipalElementSymbol(toSymbol))
                {
                    if (i < spec.MinBondsTo)
                        spec.MinBondsTo = i;
                    if (i > spec.MaxBondsTo)
                        spec.MaxBondsTo = i;
                }
            }

            // If fromSymbol to toSymbol, then both ranges have the same min/max
            if (spec.FromSymbol.Equals(spec.ToSymbol))
            {
                spec.MinBondsTo = spec.MinBondsFrom;
                spec.MaxBondsTo = spec.MaxBondsFrom;
            }

            spec.HasPreview = true;
        }

        // ----------------------------------------------------------------------------------------
        // ----------------------------------------------------------------------------------------

        public Tuple<List<string>, List<List<CMAtomDescriptor>>> MoleculesAndFormulaeForAtoms()
        {
            List <List<CMAtomDescriptor>> atomDescsA = new List<List<CMAtomDescriptor>>();
            List<string> formulaAStrings = new List<string>();

            List<List<CMAtom>> moleculesA = ArrayOfMolecules();
            if (moleculesA != null)
            {
                foreach (List<CMAtom> molecule in moleculesA)
                {
                    string formula = FormulaStringForAtoms(molecule, false);
                    // Spaces are removed so that each formula is a single token.
                    formula = formula.Replace(" ", "");
                    formulaAStrings.Add(formula);
                    atomDescsA.Add(molecule.ToList<CMAtomDescriptor>());
                }
            }

            return new Tuple<List<string>, List<List<CMAtomDescriptor>>>(formulaAStrings, atomDescsA);
        }

        // ----------------------------------------------------------------------------------------

        public List<List<CMAtom>> ArrayOfMolecules()
        {
            // Generates an array of lists of molecules.

            if (Bonds == null || Bonds.Count == 0)
                return null;

            IEnumerable<CMAtom> visibleAtomsA = from objA in Atoms where objA.Visible select objA;
            if (visibleAtomsA.Count() == 0)
                return null;

            List<CMBond> bonds = SortedArrayForOneSidedPrimaryBondSearch();
            if (bonds == null || bonds.Count == 0)
                return null;

            List<List<CMAtom>> molecules = new List<List<CMAtom>>();

            List<CMAtom> atoms = visibleAtomsA.ToList();

            // Each pass takes the first remaining visible atom, collects its molecule, and removes
            // that molecule's atoms from the list of atoms still to process.
            while (atoms.Count > 0)
            {
                CMAtom startAtom = atoms.First();
                List<CMAtom> molecule = MoleculeContainingAtom(startAtom, bonds.ToArray());

                if (molecule != null && molecule.Count > 0)
                    molecules.Add(molecule);

                foreach (CMAtom atomInMolecule in molecule)
                {
                    atoms.Remove(atomInMolecule);
                }
            }

            return molecules;
        }
        // ----------------------------------------------------------------------------------------

        /// <summary>
        /// How much perspective enlarges a point at depth z, seen from the renderer's eye distance
        /// (viewDistance plus half the structure's size in front of the plot centre); a view
        /// distance of zero means no perspective, a factor of 1.
        /// </summary>
        public double RelativeScaleAtHeight(double z, double viewDistance)
        {
            if (viewDistance <= 0)
                return 1.0;
            double eye = viewDistance + MaxDim / 2;
            return eye / (eye - (z - PlotCentre.Z));
        }

        /// <summary>
        /// Perspective projection onto the plane through the plot centre.
        /// </summary>
        public Point ScreenPointForCoordinates(CMVector orthoCoordinates, double viewDistance)
        {
            double scale = RelativeScaleAtHeight(orthoCoordinates.Z, viewDistance);
            return new Point(PlotCentre.X + (orthoCoordinates.X - PlotCentre.X) * scale, PlotCentre.Y + (orthoCoordinates.Y - PlotCentre.Y) * scale);
        }

        /// <summary>
        /// The inverse of ScreenPointForCoordinates: the point at depth z that projects onto pt.
        /// </summary>
        public CMVector CoordinatesForScreenPoint(Point pt, double z, double viewDistance)
        {
            double scale = RelativeScaleAtHeight(z, viewDistance);
            return new CMVector(PlotCentre.X + (pt.X - PlotCentre.X) / scale, PlotCentre.Y + (pt.Y - PlotCentre.Y) / scale, z);
        }

        public CMISelection ObjectAtPoint(Point pt, double viewDistance)
        {
            return ObjectAtPoint(pt, viewDistance, null);
        }

        // ----------------------------------------------------------------------------------------

        public CMISelection ObjectAtPoint(Point pt, double viewDistance, Type requestedClass)
        {
            if (VisibleObjects.Count == 0)
                return null;

            // Get the coordinates of the point in screen space, just in front of the largest-z atom.

            CMVector screenPoint = CoordinatesForScreenPoint(pt, AtomZMax, viewDistance);
            Point testPoint = new Point(screenPoint.X, screenPoint.Y);

            // Test whether the test point lies within the plot area
            if (!PlotBounds.Contains(testPoint))
                return null;

            // Sort visible objects in z-order (if necessary)
            if (VisibleObjectsAreSorted == false)
                VisibleObjects = (VisibleObjects.OrderByDescending(o => o.ZOrthoCoordinate())).ToList();

            VisibleObjectsAreSorted = true;

            // Test each object for intersection from closest, i.e. from largest orthogonal z-coordinate

            foreach (var selectableObject in VisibleObjects)
            {
                if (!selectableObject.IsVisible())
                    continue;

                // The screen point is re-projected at each object's own depth, because under
                // perspective the same pixel maps to different x and y at different z.
                CMVector ptInScreenSpace = CoordinatesForScreenPoint(pt, selectableObject.ZOrthoCoordinate(), viewDistance);
                testPoint = new Point(ptInScreenSpace.X, ptInScreenSpace.Y);
                var objA = selectableObject;

                if (!objA.ContainsPoint(testPoint))
                    continue;

                Type objType = objA.GetType();
                if (requestedClass != null)
                {
                    // When a class is requested, only an exact type match is returned, so
                    // subclasses are skipped. An object that is hit but has the wrong type does
                    // not stop the search for objects behind it.
                    if (requestedClass == objType)
                    {
                        return objA;
                    }
                }
                else
                {
                    // Default case: Any object will be returned, but in the case of a polyhedron, the actual 
                    // triangle intersecting the screen test point will be returned.

                    if (objA.GetType() == typeof(CMPolyhedron))
                    {
                        // For a polyhedron, the triangle under the point is returned instead of
                        // the whole polyhedron.
                        return ObjectAt(testPoint, objA as CMPolyhedron);
                    }
                    else
                    {
                        return objA;
                    }
                }
            }

            return null;
        }
    }
}
