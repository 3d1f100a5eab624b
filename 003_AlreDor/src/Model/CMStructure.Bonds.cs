/*
 * Generates, edits and prunes the bonds between atoms of a crystal structure, along with the bond
 * specifications (element pairs with a distance range) that drive generation and the polyhedra
 * that must go when their bonds go. Generation flattens atoms into TurboAtom records and sorts the
 * target atoms by X, Y and Z. For each source atom it uses binary searches to collect the atoms
 * inside a cube of half-width bMax, then tests true distances. The resulting TurboBond index pairs
 * become CMBond objects that hold their specification by reference, which is how later updates
 * find and remove them. Specifications can be built from element radii and a default table,
 * extended with hydrogen bonds, or widened from a picked atom pair. Changes to the bond and
 * polyhedron lists go through SetBonds, AddBonds and SetPolyhedra, and many edits end with
 * ReplotAndUpdatePreview.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Media3D;
using CMUtils;
using MelteVan;
using System.Windows;
using System.Threading.Tasks;


namespace AlreDor.Model
{
    public abstract partial class CMStructure : CMIRedBlueStereo, ICloneable
    {
        //
        // MARK: -  Generate Bonds
        // 

        public int TurboBoxAtoms(CMVector orthoCoordinates, double bMax, TurboAtom[] turboAtoms, int[] sortX, int[] sortY, int[] sortZ, int[] inverseSortY, int[] inverseSortZ, int numToAtomIndices, int[] boxedAtoms)
        {
            // Collects into boxedAtoms the indices of to-atoms whose X, Y and Z ranks all fall
            // inside the rank windows around orthoCoordinates ± bMax, and returns how many were
            // written. boxedAtoms must hold at least numToAtomIndices entries, the case where
            // every atom is boxed. This is only a coarse filter: the cube's corners lie outside
            // the bonding sphere, so callers still test the true distance.
            int numBoxedAtoms = 0;

            // Each window is a pair of positions in the sorted arrays, inclusive at both ends.
            // TurboLocateX returns the last position at or below the value, so xMin can point at
            // one atom just under X - bMax, or at position 0 when every atom lies above it; the
            // later distance test discards such extras.
            int xMin = TurboLocateX(orthoCoordinates.X - bMax, 0, turboAtoms, sortX, numToAtomIndices);
            int xMax = TurboLocateX(orthoCoordinates.X + bMax, 0, turboAtoms, sortX, numToAtomIndices);
            int yMin = TurboLocateX(orthoCoordinates.Y - bMax, 1, turboAtoms, sortY, numToAtomIndices);
            int yMax = TurboLocateX(orthoCoordinates.Y + bMax, 1, turboAtoms, sortY, numToAtomIndices);
            int zMin = TurboLocateX(orthoCoordinates.Z - bMax, 2, turboAtoms, sortZ, numToAtomIndices);
            int zMax = TurboLocateX(orthoCoordinates.Z + bMax, 2, turboAtoms, sortZ, numToAtomIndices);

            // Walks only the X window and rejects atoms by their precomputed positions in the Y
            // and Z orders, so those coordinates are never reread. inverseSortY and inverseSortZ
            // must be built from the same sortY and sortZ passed in.
            for (int x = xMin; x <= xMax; x++)
            {
                int index = sortX[x];
                if (inverseSortY[index] < yMin || inverseSortY[index] > yMax)
                {
                    continue;
                }
                if (inverseSortZ[index] < zMin || inverseSortZ[index] > zMax)
                {
                    continue;
                }
                boxedAtoms[numBoxedAtoms++] = index;
            }
            return numBoxedAtoms;
        }

        /// <summary>
        /// Binary search over sortIndices, which must be ordered by the coordinate on axis iAxis
        /// (TurboBoxAtoms passes 0, 1, 2 with X, Y, Z). It returns the last position whose
        /// coordinate is at or below x, or 0 when x is below all of them. Example with coordinates
        /// 1, 2, 3, 4 and x = 2.5: lo=0, hi=4; mid=2 (3 &gt; 2.5) so hi=2; mid=1 (2 &lt;= 2.5) so
        /// lo=1; the loop ends and returns 1. Position 0 is never compared, which is why a
        /// too-small x still yields 0.
        /// </summary>
        private static int TurboLocateX(double x, int iAxis, TurboAtom[] turboAtoms, int[] sortIndices, int count)
        {
            int lo = 0;
            int hi = count;
            while (hi - lo > 1)
            {
                int mid = (hi + lo) / 2;
                if (x >= turboAtoms[sortIndices[mid]].orthoCoordinates[iAxis])
                    lo = mid;
                else
                    hi = mid;
            }
            return lo;
        }


        //
        // MARK: - Generate Bonds
        //

        private void CopyTurboBonds(TurboBond[] turboBonds, int numTurboBonds, CMBondSpecification spec)
        {
            // Starts from a copy of the current bonds, so new bonds are appended to bonds from
            // other specifications rather than replacing them; GenerateBonds relies on this when
            // it calls here once per specification. A null Bonds list is treated as empty.
            List<CMBond> generatedBonds = null;
            if (Bonds != null)
                generatedBonds = Bonds.ToList();
            else
                generatedBonds = new List<CMBond>();

            // Gathers the per-specification appearance once, and each new bond copies it. All
            // bonds from one call share the structure's BondReflectivity and the spec's style,
            // colours and primary flag.
            CMBond prototypicalbond = new CMBond();
            prototypicalbond.Reflectivity = BondReflectivity;
            prototypicalbond.Spec = (CMBondSpecification)spec.Clone();
            prototypicalbond.Style = spec.Style;
            prototypicalbond.Color1 = spec.Color1;
            prototypicalbond.Color2 = spec.Color2;
            prototypicalbond.IsPrimaryBond = spec.IsPrimaryBond;

            for (int iBond = 0; iBond < numTurboBonds; iBond++)
            {
                int index1 = turboBonds[iBond].index1;
                int index2 = turboBonds[iBond].index2;
                // TurboBond indices are used as positions in Atoms, so the TurboAtom index values
                // that TurboBondsFromIndices copies into bonds must line up with the Atoms list.
                CMAtom atom1 = Atoms[index1];
                CMAtom atom2 = Atoms[index2];
                // Pairs for which ContainsBond reports an existing bond are skipped rather than
                // added a second time.
                if (ContainsBond(atom1, atom2))
                {
                    continue;
                }
                CMBond bond = new CMBond
                {
                    Reflectivity = prototypicalbond.Reflectivity,
                    Style = prototypicalbond.Style,
                    Color1 = prototypicalbond.Color1,
                    Color2 = prototypicalbond.Color2,
                    IsPrimaryBond = prototypicalbond.IsPrimaryBond
                };
                bond.Atom1 = atom1;
                bond.Atom2 = atom2;
                // The bond keeps the spec object itself, not the clone held by the prototype.
                // UpdateBondSpecification and RemoveBondsForSpecification find a specification's
                // bonds by comparing this reference.
                bond.Spec = spec;
                generatedBonds.Add(bond);
            }
            SetBonds(generatedBonds);
            ClearBondSearch();
        }

        /// <summary>
        /// Removes duplicate bonds and returns a new array of length numTurboBonds whose first
        /// numUniqueBonds entries are the kept bonds, in input order. Duplicates are sought only
        /// within runs of consecutive bonds whose distances lie within 0.00001 of the run's first
        /// distance, so the input is expected to be ordered by distance. Two bonds are duplicates
        /// when they join the same index pair in either order, or, with siteIndices given, when
        /// they join the same pair of sites and point the same way.
        /// </summary>
        private TurboBond[] UniqueBondsForTurboBonds(TurboBond[] turboBonds, int numTurboBonds, int[] siteIndices, CMAtom[] searchAtoms, ref int numUniqueBonds)
        {
            TurboBond[] uniqueBonds = new TurboBond[numTurboBonds];
            // Starting below any real distance makes the first bond open a new run.
            Double prev = -1;
            int prevStart = 0;
            int numUnique = 0;
            bool checkSiteIndices = siteIndices != null;

            for (int iBond = 0; iBond < numTurboBonds; iBond++)
            {
                bool unique = true;
                TurboBond bond = turboBonds[iBond];
                // A bond more than 0.00001 longer than the run's first distance opens a new run.
                // prevStart marks where that run's kept bonds begin in uniqueBonds, so only those
                // are compared. Example: distances 2.0, 2.000005 and 2.1 give the runs {2.0,
                // 2.000005} and {2.1}.
                if (bond.distance - prev > 0.00001)
                {
                    prevStart = numUnique; prev = bond.distance;
                }
                else
                {
                    for (int x = prevStart; x < numUnique; x++)
                    {
                        TurboBond bond2 = uniqueBonds[x];
                        if (bond2.index1 == bond.index1 && bond2.index2 == bond.index2)
                        {
                            unique = false;
                        }
                        else if (bond2.index1 == bond.index2 && bond2.index2 == bond.index1)
                        {
                            unique = false;
                        }
                        else if (checkSiteIndices)
                        {
                            int site1 = siteIndices[bond.index1];
                            int site2 = siteIndices[bond.index2];
                            int site3 = siteIndices[bond2.index1];
                            int site4 = siteIndices[bond2.index2];
                            if ((site1 == site3 && site2 == site4) || (site1 == site4 && site2 == site3))
                            {
                                CMAtom atom1 = searchAtoms[bond.index1];
                                CMAtom atom2 = searchAtoms[bond.index2];
                                CMAtom atom3 = searchAtoms[bond2.index1];
                                CMAtom atom4 = searchAtoms[bond2.index2];
                                CMVector v1 = CMVectorMath.SubtractVector(atom1.OrthoCoordinates, atom2.OrthoCoordinates);
                                CMVector v2 = CMVectorMath.SubtractVector(atom3.OrthoCoordinates, atom4.OrthoCoordinates);
                                // v1 and v2 each run from a bond's second atom to its first. When
                                // the sites line up in the same order (site1 == site3), equal
                                // vectors mean the same bond, so only a zero sum (opposite
                                // vectors) keeps it. When the order is swapped, the equivalent
                                // bond points the other way, so a non-zero sum keeps it. Example:
                                // v1 = v2 = (1,0,0) gives a sum of length 2, which is dropped if
                                // site1 == site3 and kept otherwise. Bonds that are not parallel
                                // are kept.
                                if (CMVectorMath.VectorsAreParallel(v1, v2))
                                {
                                    CMVector vsum = CMVectorMath.Add(v1, v2);
                                    Double magnitude = vsum.Magnitude();
                                    if (site1 == site3)
                                    {
                                        unique = magnitude < 0.00001;   // both in same direction/orientation, e.g. north pole of ZnO4/TeO3 combo motif
                                    }
                                    else
                                    {
                                        unique = magnitude > 0.00001;   // opposite directions (unless already recognized as the SAME bond), e.g. north pole of ZnO4 and south pole of TeO3 in ZnTe2O6
                                    }
                                }
                            }
                        }
                        // One match is enough to drop the bond, so the scan stops early.
                        if (!unique) break;
                    }
                }
                if (unique)
                {
                    uniqueBonds[numUnique++] = bond;
                }
            }

            numUniqueBonds = numUnique;
            return uniqueBonds;
        }

        /// <summary>
        /// Finds every bond from an atom in fromAtomIndices to an atom in toAtomIndices whose
        /// length d satisfies bMin &lt;= d &lt; bMax, and returns them in a compact array of length
        /// numBondsFound. Both lists hold positions in turboAtoms, and numTurboAtoms must cover
        /// every such position because the inverse rank arrays are indexed by them. An atom is
        /// never bonded to itself, and a pair present in both lists is reported twice, once from
        /// each side with index1 and index2 swapped.
        /// </summary>
        private TurboBond[] TurboBondsFromIndices(int[] fromAtomIndices, int numFromAtomIndices, int[] toAtomIndices, int numToAtomIndices, TurboAtom[] turboAtoms, int numTurboAtoms, double bMin, double bMax, ref int numBondsFound)
        {
            numBondsFound = 0;

            double bMinSq = bMin * bMin;
            double bMaxSq = bMax * bMax;

            // Each parallel iteration gets a boxedAtoms buffer of this size, the most
            // TurboBoxAtoms can write.
            int memorySize = numToAtomIndices;
            int[] sortX = new int[numToAtomIndices];
            int[] sortY = new int[numToAtomIndices];
            int[] sortZ = new int[numToAtomIndices];
            for (int i = 0; i < numToAtomIndices; i++)
                sortX[i] = sortY[i] = sortZ[i] = toAtomIndices[i];

            // Three copies of the to-atom indices, sorted by X, Y and Z respectively, for
            // TurboLocateX to binary-search.
            Array.Sort(sortX, (index1, index2) => { if (turboAtoms[index1].orthoCoordinates.X > turboAtoms[index2].orthoCoordinates.X) return 1; else if (turboAtoms[index1].orthoCoordinates.X < turboAtoms[index2].orthoCoordinates.X) return -1; else return 0; });
            Array.Sort(sortY, (index1, index2) => { if (turboAtoms[index1].orthoCoordinates.Y > turboAtoms[index2].orthoCoordinates.Y) return 1; else if (turboAtoms[index1].orthoCoordinates.Y < turboAtoms[index2].orthoCoordinates.Y) return -1; else return 0; });
            Array.Sort(sortZ, (index1, index2) => { if (turboAtoms[index1].orthoCoordinates.Z > turboAtoms[index2].orthoCoordinates.Z) return 1; else if (turboAtoms[index1].orthoCoordinates.Z < turboAtoms[index2].orthoCoordinates.Z) return -1; else return 0; });

            // Inverse permutations: inverseSortY[atomIndex] is that atom's position in sortY,
            // which lets TurboBoxAtoms test Y and Z membership by rank. Entries for atoms outside
            // toAtomIndices stay 0 but are never read, because only indices taken from sortX are
            // looked up.
            int[] inverseSortY = new int[numTurboAtoms];
            int[] inverseSortZ = new int[numTurboAtoms];

            for (int i = 0; i < numToAtomIndices; i++)
            {
                inverseSortY[sortY[i]] = i;
                inverseSortZ[sortZ[i]] = i;
            }

            // One result slot per from-atom. Each parallel iteration writes only its own slot, so
            // no locking is needed. The merge below runs in from-atom order, which makes the
            // output order independent of thread scheduling.
            int[] numBondsFromAtoms = new int[numFromAtomIndices];
            var bondsFromAtoms = new TurboBond[numFromAtomIndices][];
            for (int i = 0; i < numFromAtomIndices; i++)
            {
                numBondsFromAtoms[i] = 0;
                bondsFromAtoms[i] = null;
            }

            Parallel.For(0, numFromAtomIndices, (iFrom) =>
            {
                int atomIndex1 = fromAtomIndices[iFrom];
                int[] boxedAtoms = new int[memorySize];

                // The cube search narrows the candidates; the squared-distance test below then
                // does the exact check without a square root.
                int numBoxedAtoms = TurboBoxAtoms(turboAtoms[atomIndex1].orthoCoordinates, bMax, turboAtoms, sortX, sortY, sortZ, inverseSortY, inverseSortZ, numToAtomIndices, boxedAtoms);

                // Sized to the candidate count, the most bonds this atom can produce; numFound
                // records how many slots are filled.
                TurboBond[] generatedBonds = new TurboBond[numBoxedAtoms];
                int numFound = 0;

                for (int iBoxedAtom = 0; iBoxedAtom < numBoxedAtoms; iBoxedAtom++)
                {
                    int atomIndex2 = boxedAtoms[iBoxedAtom];
                    if (atomIndex2 == atomIndex1) continue;

                    TurboAtom atom1 = turboAtoms[atomIndex1];
                    TurboAtom atom2 = turboAtoms[atomIndex2];

                    double distSq = TurboDistanceSq(atom1, atom2);
                    // bMax is exclusive and bMin inclusive. With bMin = 0 the lower test never
                    // rejects, so two atoms at the same position still produce a bond of distance
                    // 0.
                    if (distSq >= bMaxSq || distSq < bMinSq)
                        continue;

                    TurboBond bond = default(TurboBond);
                    // Stores the atoms' own index fields, not their positions in turboAtoms;
                    // CopyTurboBonds later uses these as positions in Atoms.
                    bond.index1 = atom1.index;
                    bond.index2 = atom2.index;
                    if (distSq > 0)
                        bond.distance = Math.Sqrt(distSq);
                    else
                        bond.distance = 0;

                    generatedBonds[numFound++] = bond;
                }
                numBondsFromAtoms[iFrom] = numFound;
                bondsFromAtoms[iFrom] = generatedBonds;
            });

            // Concatenates the per-atom results into one array of exact size, copying only the
            // filled part of each slot.
            int numBonds = 0;
            for (int i = 0; i < numFromAtomIndices; i++)
                numBonds += numBondsFromAtoms[i];
            TurboBond[] foundBonds = new TurboBond[numBonds];
            int index = 0;
            for (int i = 0; i < numFromAtomIndices; i++)
            {
                Array.Copy(bondsFromAtoms[i], 0, foundBonds, index, numBondsFromAtoms[i]);
                index += numBondsFromAtoms[i];
            }
            numBondsFound = numBonds;
            return foundBonds;
        }

        /// <summary>
        /// Returns the bonds flagged IsPrimaryBond, in Bonds order; Bonds must be non-null.
        /// </summary>
        protected List<CMBond> PrimaryBonds()
        {
            List<CMBond> primayBonds = new List<CMBond>(Bonds.Count);
            foreach (CMBond bond in Bonds)
            {
                if (bond.IsPrimaryBond)
                {
                    primayBonds.Add(bond);
                }
            }
            return primayBonds;
        }

        public List<CMBond> SortedArrayForOneSidedPrimaryBondSearch()
        {
            return SortedArrayForSearchingBonds(PrimaryBonds());
        }

        public List<CMBond> SortedArrayForOneSidedBondSearch()
        {
            return SortedArrayForSearchingBonds(Bonds);
        }

        /// <summary>
        /// Builds a table in which each bond appears twice, once as stored and once as a copy with
        /// its atoms swapped, and sorts it by Atom1.AtomID. Every bond touching an atom can then be
        /// found among the entries whose Atom1 is that atom. Returns null, not an empty list, when
        /// there are no bonds; n bonds yield 2n entries.
        /// </summary>
        private List<CMBond> SortedArrayForSearchingBonds(IList<CMBond> bondsToSearch)
        {
            if (bondsToSearch == null || bondsToSearch.Count == 0)
                return null;

            List<CMBond> searchTable = new List<CMBond>(bondsToSearch.Count);
            foreach (CMBond bond in bondsToSearch)
            {
                // The clone's atoms and spec are set explicitly, so the swapped copy refers to the
                // same atom and spec objects as the original before SwapAtoms exchanges its ends.
                CMBond bond2 = bond.Clone();
                bond2.Atom1 = bond.Atom1;
                bond2.Atom2 = bond.Atom2;
                bond2.Spec = bond.Spec;
                bond2.SwapAtoms();
                searchTable.Add(bond2);
            }
            searchTable.AddRange(bondsToSearch);
            CMBond[] sortedArray = searchTable.ToArray();

            // Array.Sort is not stable, so entries that share an Atom1.AtomID come out in no
            // defined order; only grouping by atom is guaranteed.
            Array.Sort(sortedArray, (bond1, bond2) => { if (bond1.Atom1.AtomID < bond2.Atom1.AtomID) return -1; else if (bond1.Atom1.AtomID > bond2.Atom1.AtomID) return 1; else return 0; });
            return sortedArray.ToList();
        }

        public void PurgeUnusedBondsAndPolyhedra()
        {
            PurgeUnusedBondsAndPolyhedraForRetainedAtoms(_Atoms);
        }

        /// <summary>
        /// A null or empty retained list clears all bonds and polyhedra; otherwise both are
        /// filtered against the retained atoms.
        /// </summary>
        public void PurgeUnusedBondsAndPolyhedraForRetainedAtoms(List<CMAtom> retainedAtoms)
        {
            if (retainedAtoms == null || retainedAtoms.Count == 0)
            {
                // Clear everything
                SetBonds(Bonds.Empty());
                SetPolyhedra(Polyhedra.Empty());
            }
            else
            {
                PurgeUnusedBondsForRetainedAtoms(retainedAtoms);
                PurgeUnusedPolyhedraForRetainedAtoms(retainedAtoms);
            }
        }

        private void PurgeUnusedBondsForRetainedAtoms(List<CMAtom> retainedAtoms)
        {
            if (retainedAtoms == null || retainedAtoms.Count == 0)
                return;

            List<CMBond> remainingBonds = new List<CMBond>();
            // Matching is by AtomID, not object identity: a bond survives when both of its ends
            // have IDs found in retainedAtoms. Example: with retained IDs {1, 2}, a bond 1-2 stays
            // and a bond 2-3 is dropped.
            HashSet<long> remainingAtomIDs = new HashSet<long>(retainedAtoms.Select(a => a.AtomID));

            foreach (var bond in Bonds)
            {
                if (remainingAtomIDs.Contains(bond.Atom1.AtomID) && remainingAtomIDs.Contains(bond.Atom2.AtomID))
                {
                    remainingBonds.Add(bond);
                }
            }

            // Only update if we actually removed bonds
            if (Bonds.Count > remainingBonds.Count)
            {
                SetBonds(remainingBonds);
            }
        }

        /// <summary>
        /// Keeps only the specifications whose two element symbols both still occur in the
        /// structure; when none qualify, BondSpecs becomes an empty collection.
        /// </summary>
        protected void PurgeUnusedBondSpecifications()
        {
            if (BondSpecs.Count == 0)
                return;

            List<CMBondSpecification> remainingSpecs = new List<CMBondSpecification>();
            HashSet<string> remainingSymbols = new HashSet<string>(ArrayOfElementSymbols());

            foreach (var spec in BondSpecs)
            {
                if (remainingSymbols.Contains(spec.FromSymbol) &&
                    remainingSymbols.Contains(spec.ToSymbol))
                {
                    remainingSpecs.Add(spec);
                }
            }

            if (remainingSpecs.Count > 0)
            {
                BondSpecs = remainingSpecs;
            }
            else
            {
                // Clear all bonding if no valid specs remain
                BondSpecs = BondSpecs.Empty();
            }
        }

        /// <summary>
        /// Does nothing in this class; derived structure types can override it.
        /// </summary>
        public virtual void AutoGenerateBonds()
        {

        }

        /// <summary>
        /// Builds a fresh specification for every element pair present: one self pair per element
        /// and one for each unordered pair of distinct elements. It returns them without assigning
        /// BondSpecs, and as a side effect it first clears all existing bonds and polyhedra.
        /// </summary>
        protected List<CMBondSpecification> AutoGenerateBondSpecifications()
        {
            ClearBonding();

            List<CMElement> elementsInStructure = ArrayOfElements();
            List<string> symbolsInStructure = new List<string>();
            foreach (var element in elementsInStructure)
            {
                symbolsInStructure.Add(element.Symbol);
            }

            // Entries from kDefSpecs whose two symbols both occur in the structure; below, they
            // serve only to raise the computed maximum distances.
            List<CMBondSpecification> generatedSpecs = new List<CMBondSpecification>();

            for (int iSpec = 0; iSpec < kDefSpecs.Count; iSpec++)
            {
                string sym1 = kDefSpecs[iSpec].FromAtom;
                string sym2 = kDefSpecs[iSpec].ToAtom;

                if (symbolsInStructure.Contains(sym1) && symbolsInStructure.Contains(sym2))
                {
                    CMBondSpecification spec = new CMBondSpecification(sym1, sym2, kDefSpecs[iSpec].BMin, kDefSpecs[iSpec].BMax);
                    generatedSpecs.Add(spec);
                }
            }

            List<CMBondSpecification> pairSpecs = new List<CMBondSpecification>();
            int num = elementsInStructure.Count;

            // Self pairs get a maximum of 2.3 × radius and mixed pairs 1.15 × the summed radii,
            // each with minimum 0. Example: radii 1.0 and 0.6 give self limits of 2.3 and 1.38 and
            // a mixed limit of 1.15 × 1.6 = 1.84.
            for (int i = 0; i < num; i++)
            {
                CMElement element1 = elementsInStructure[i];
                Double maxDist = 2.3 * element1.Radius;
                pairSpecs.Add(new CMBondSpecification(element1.Symbol, element1.Symbol, 0, maxDist));

                for (int j = i + 1; j < num; j++)
                {
                    CMElement element2 = elementsInStructure[j];
                    maxDist = 1.15 * (element1.Radius + element2.Radius);
                    pairSpecs.Add(new CMBondSpecification(element1.Symbol, element2.Symbol, 0, maxDist));
                }
            }

            // For each computed pair, the first default-table spec that matches can lengthen the
            // maximum but never shorten it. For a self pair it must contain the symbol and be
            // self-bonded; otherwise it must contain both symbols. Example: a computed 1.84 with a
            // default of 2.1 becomes 2.1; a default of 1.5 leaves 1.84.
            foreach (CMBondSpecification pairSpec in pairSpecs)
            {
                bool selfBonded = pairSpec.SelfBonded();
                string symbol1 = pairSpec.FromSymbol;
                string symbol2 = pairSpec.ToSymbol;
                CMBondSpecification matchingSpec = null;
                foreach (CMBondSpecification generatedSpec in generatedSpecs)
                {
                    if (generatedSpec.HasElementString(symbol1))
                    {
                        if (selfBonded)
                        {
                            if (generatedSpec.SelfBonded())
                            {
                                matchingSpec = generatedSpec;
                                break;
                            }
                        }
                        else
                        {
                            if (generatedSpec.HasElementString(symbol2))
                            {
                                matchingSpec = generatedSpec;
                                break;
                            }
                        }
                    }
                }
                if (matchingSpec != null)
                {
                    if (matchingSpec.MaxDistance > pairSpec.MaxDistance)
                    {
                        // Use '>' rather than '<' because many default specifications are for stylised metal rendering and should be used instead of calculated values. (e.g. Ag)
                        pairSpec.MaxDistance = matchingSpec.MaxDistance;
                    }
                }
            }

            // Filter out anion-anion and/or cation-cation bonds if required by preferences
            if (elementsInStructure.Count > 1)
            {
                // Symbols for which IsAnion is false count as cations here. Mixed anion-cation
                // pairs, in either order, survive both filters.
                var prefs = Preferences<CMPreferences>.Load(false);
                var ignoreAnionAnionbonds = prefs.UserPreferences.AutoBondingIgnoreAnionAnionBonds;
                if (ignoreAnionAnionbonds)
                {
                    List<CMBondSpecification> specsToRemove = new List<CMBondSpecification>();
                    foreach (var pairSpec in pairSpecs)
                    {
                        string symbol1 = pairSpec.FromSymbol;
                        string symbol2 = pairSpec.ToSymbol;
                        if (CMElements.IsAnion(symbol1))
                        {
                            if (symbol1.Equals(symbol2) || CMElements.IsAnion(symbol2))
                            {
                                specsToRemove.Add(pairSpec);
                            }
                        }
                    }
                    // Removal is done in a second pass because the list cannot be changed while
                    // foreach is enumerating it.
                    foreach (var pairSpec in specsToRemove)
                        pairSpecs.Remove(pairSpec);
                }

                var ignoreCationCationBonds = prefs.UserPreferences.AutoBondingIgnoreCationCationBonds;
                if (ignoreCationCationBonds)
                {
                    List<CMBondSpecification> specsToRemove = new List<CMBondSpecification>();
                    foreach (var pairSpec in pairSpecs)
                    {
                        string symbol1 = pairSpec.FromSymbol;
                        string symbol2 = pairSpec.ToSymbol;

                        if (CMElements.IsAnion(symbol1) == false)
                        {
                            if (symbol1.Equals(symbol2) || CMElements.IsAnion(symbol2) == false)
                            {
                                specsToRemove.Add(pairSpec);
                            }
                        }
                    }
                    foreach (var pairSpec in specsToRemove)
                        pairSpecs.Remove(pairSpec);
                }
            }

            return pairSpecs;
        }


        /// <summary>
        /// Adds bonds for every specification in BondSpecs to the existing bonds; to rebuild from
        /// scratch, call ClearBonding first, as ResetBonding does. Nothing happens when there are
        /// no specifications, fewer than two atoms, or no turbo atoms.
        /// </summary>
        public void GenerateBonds()
        {
            if (BondSpecs == null || BondSpecs.Count < 1) return;

            if (Atoms.Count < 2) return;

            int numTurboAtoms = 0;
            // The TurboAtom array is built once and shared, read-only, by all the parallel
            // specification searches.
            TurboAtom[] turboAtoms = TurboAtomsWithCount(ref numTurboAtoms);

            if (turboAtoms == null || numTurboAtoms == 0)
                return;

            object thisLock = new object();
            // The searches run in parallel, but CopyTurboBonds reads Bonds, merges and writes the
            // list back, so it runs under the lock. Two unguarded merges could both start from the
            // same old list, and one's bonds would be lost. The lock object is local, so it
            // serializes only calls made within this GenerateBonds call.
            Parallel.ForEach(BondSpecs, spec =>
            {
                int numTurboBonds = 0;
                TurboBond[] newTurboBonds = NewBondsForSpecification(spec, turboAtoms, numTurboAtoms, ref numTurboBonds);
                if (newTurboBonds != null)
                {
                    lock (thisLock)
                    {
                        CopyTurboBonds(newTurboBonds, newTurboBonds.Length, spec);
                    }
                }
            });
        }

        /// <summary>
        /// Appends the bonds for one specification to the current bonds, without a lock;
        /// AddBondsForSpecification uses it.
        /// </summary>
        private void GenerateBondsForSpecification(CMBondSpecification spec)
        {
            int numTurboAtoms = 0;
            TurboAtom[] turboAtoms = TurboAtomsWithCount(ref numTurboAtoms);
            if (turboAtoms == null || numTurboAtoms == 0)
                return;

            int numTurboBonds = 0;
            TurboBond[] newTurboBonds = NewBondsForSpecification(spec, turboAtoms, numTurboAtoms, ref numTurboBonds);
            CopyTurboBonds(newTurboBonds, numTurboBonds, spec);
        }

        /// <summary>
        /// Full rebuild. Empties bonds and polyhedra, recalculates coordination numbers, then
        /// regenerates bonds from every specification and polyhedra after them, the same order that
        /// AutoGenerateHydrogenBonds and AddBondsForSpecification use.
        /// </summary>
        public void ResetBonding()
        {
            ClearBonding();
            CalculateCoordinationNumbers();
            GenerateBonds();
            GeneratePolyhedra();
        }

        /// <summary>
        /// Replaces bonds and polyhedra with empty collections and leaves BondSpecs unchanged.
        /// </summary>
        private void ClearBonding()
        {
            SetBonds(Bonds.Empty());
            SetPolyhedra(Polyhedra.Empty());
        }

        /// <summary>
        /// True only when hydrogen and at least one element from HydrogenBondAcceptors are both
        /// present.
        /// </summary>
        public bool CanHaveHydrogenBonds()
        {
            string[] elementSymbols = ArrayOfElementSymbols();
            if (elementSymbols.Contains("H"))
            {
                var accepters = HydrogenBondAcceptors.ToList();
                foreach (string acceptorElement in accepters)
                {
                    if (elementSymbols.Contains(acceptorElement))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Adds a hydrogen-bond specification from H to each acceptor element present and keeps
        /// those given a positive MaxBondsFrom by CalculateCoordinationRangeWithBondSpecification.
        /// It appends them to BondSpecs and regenerates bonding. Existing bonds are not cleared, so
        /// GenerateBonds reruns every specification and depends on CopyTurboBonds skipping pairs
        /// that are already bonded.
        /// </summary>
        public void AutoGenerateHydrogenBonds()
        {
            string[] elementSymbols = ArrayOfElementSymbols();
            if (elementSymbols.Contains("H") == false)
                return;

            var accepters = HydrogenBondAcceptors.ToList();
            List<CMBondSpecification> potentialSpecs = new List<CMBondSpecification>();
            // Fixed H-to-acceptor window of 1.58 to 2.0 in the structure's coordinate units; these
            // bonds are drawn as thin segmented cylinders and are not primary.
            Double minDist = 1.58;
            Double maxDist = 2.0;

            foreach (string acceptorElement in accepters)
            {
                if (elementSymbols.Contains(acceptorElement))
                {
                    var spec = new CMBondSpecification("H", acceptorElement, minDist, maxDist);
                    spec.Style = CMBondStyle.kBondStyleRenderedThinSegmentedCylinder;
                    spec.IsPrimaryBond = false;
                    potentialSpecs.Add(spec);
                }
            }

            if (potentialSpecs.Count == 0)
                return;

            foreach (var spec in potentialSpecs)
            {
                CalculateCoordinationRangeWithBondSpecification(spec);
            }

            // The index advances only when nothing was removed, so the element that shifts into
            // the current slot is not skipped.
            int iSpec = 0;
            while (iSpec < potentialSpecs.Count)
            {
                var spec = potentialSpecs[iSpec];
                if (spec.MaxBondsFrom <= 0)
                {
                    potentialSpecs.Remove(spec);
                }
                else
                {
                    iSpec++;
                }
            }

            if (potentialSpecs.Count == 0)
                return;

            List<CMBondSpecification> newSpecs = null;
            // Appends to a copy of the existing specifications, or uses the new list alone when
            // there were none, then assigns the whole list back.
            if (BondSpecs != null && BondSpecs.Count > 0)
            {
                newSpecs = BondSpecs.ToList();
                newSpecs.AddRange(potentialSpecs);
            }
            else
            {
                newSpecs = potentialSpecs;
            }
            BondSpecs = newSpecs;

            CalculateCoordinationNumbers();
            GenerateBonds();
            GeneratePolyhedra();
        }

        /// <summary>
        /// Adds a labelled, dotted-line, non-primary bond without setting a specification. Unlike
        /// AddBond, it does not check for an existing bond between the two atoms and does not touch
        /// polyhedra.
        /// </summary>
        public CMBond AddBondMeasurement(CMAtom atom1, CMAtom atom2)
        {
            CMBond bond = new CMBond();
            bond.Atom1 = atom1;
            bond.Atom2 = atom2;
            bond.Style = CMBondStyle.kBondStyleDottedLine;
            bond.IsPrimaryBond = false;
            bond.ShowLabel = true;
            // Installs a fresh empty list first when Bonds is null or empty.
            if (Bonds != null && Bonds.Count > 0)
            {
                AddBonds(new[] { bond });
            }
            else
            {
                SetBonds(new List<CMBond>());
                AddBonds(new[] { bond });
            }
            ReplotAndUpdatePreview();
            return bond;
        }

        public void AddBond(CMAtom atom1, CMAtom atom2)
        {
            AddBond(atom1, atom2, true);
        }

        /// <summary>
        /// Adds a plain bond between two atoms unless one already exists, then refreshes the
        /// polyhedra of both atoms. Passing replot = false lets a caller add several bonds and
        /// redraw once.
        /// </summary>
        public void AddBond(CMAtom atom1, CMAtom atom2, bool replot)
        {
            if (ContainsBond(atom1, atom2))
                return;

            CMBond bond = new CMBond();
            bond.Atom1 = atom1;
            bond.Atom2 = atom2;
            if (Bonds != null && Bonds.Count > 0)
            {
                AddBonds(new[] { bond });
            }
            else
            {
                SetBonds(new List<CMBond>());
                AddBonds(new[] { bond });
            }

            UpdatePolyhedronForAtom(atom1);
            UpdatePolyhedronForAtom(atom2);

            if (replot)
            {
                ReplotAndUpdatePreview();
            }
        }

        /// <summary>
        /// Removes the bond between the two atoms if one exists. Then it drops every polyhedron
        /// hosted on one of the atoms that has the other as a vertex, and any polyhedron with null
        /// Vertices. The polyhedron filter runs even when no bond was found, and nothing is redrawn
        /// here.
        /// </summary>
        public void DeleteBond(CMAtom atom1, CMAtom atom2)
        {
            CMBond bond = Bond(atom1, atom2);
            if (bond != null)
            {
                var updatedBonds = Bonds.ToList();
                updatedBonds.Remove(bond);
                SetBonds(updatedBonds);
            }

            var updatedPolyhedra = Polyhedra.Where(poly => poly.Vertices != null && (poly.HostAtom != atom1 || poly.Vertices.Contains(atom2) == false) && (poly.HostAtom != atom2 || poly.Vertices.Contains(atom1) == false)).ToList();
            SetPolyhedra(updatedPolyhedra);
        }

        public void DeleteSelectedBonds()
        {
            List<CMBond> deleteBonds = Bonds.Where(b => b.Selected).ToList();
            if (deleteBonds.Count == 0) return;
            DeleteBonds(deleteBonds);
        }

        /// <summary>
        /// Removes the given bonds, keeps only the polyhedra for which no removed bond joins the
        /// host atom to one of its vertices, and redraws.
        /// </summary>
        private void DeleteBonds(List<CMBond> doomedBonds)
        {
            var updatedBonds = Bonds.ToList();
            var updatedPolyhedra = new List<CMPolyhedron>();
            foreach (var bond in doomedBonds)
            {
                updatedBonds.Remove(bond);
            }
            SetBonds(updatedBonds);

            foreach (var poly in Polyhedra)
            {
                bool delete = false;
                foreach (var bond in doomedBonds)
                {
                    if ((poly.HostAtom == bond.Atom1 && poly.Vertices.Contains(bond.Atom2)) || (poly.HostAtom == bond.Atom2 && poly.Vertices.Contains(bond.Atom1)))
                    {
                        delete = true;
                        break;
                    }
                }
                if (!delete)
                {
                    updatedPolyhedra.Add(poly);
                }
            }
            SetPolyhedra(updatedPolyhedra);
            ReplotAndUpdatePreview();
        }

        /// <summary>
        /// Finds the first specification that contains both symbols and widens its range to cover
        /// minDistance to maxDistance, never narrowing it. It then regenerates that spec's bonds
        /// even if nothing changed; with no match, a new spec is added. Example: an existing range
        /// of 0.5 to 2.0 and a request of 1.0 to 2.4 become 0.5 to 2.4.
        /// </summary>
        protected void AddBondSpecificationFromSymbol(string fromSymbol, string toSymbol, Double minDistance, Double maxDistance)
        {
            bool haveSpecification = false;
            foreach (CMBondSpecification spec in BondSpecs)
            {
                if (spec.HasElementString(fromSymbol) && spec.HasElementString(toSymbol))
                {
                    if (spec.MinDistance > minDistance || spec.MaxDistance < maxDistance)
                    {
                        if (spec.MinDistance > minDistance)
                            spec.MinDistance = minDistance;
                        if (spec.MaxDistance < maxDistance)
                            spec.MaxDistance = maxDistance;
                    }
                    UpdateBondSpecification(spec);
                    haveSpecification = true;
                    break;
                }
            }
            if (!haveSpecification)
            {
                CMBondSpecification newSpec = new CMBondSpecification
                {
                    FromSymbol = fromSymbol,
                    ToSymbol = toSymbol,
                    MinDistance = minDistance,
                    MaxDistance = maxDistance
                };
                AddBondSpecification(newSpec);
            }
        }

        /// <summary>
        /// Drops the bonds whose Spec is this exact object, by reference, then regenerates them
        /// with the current distances, recomputes the spec's coordination range and redraws. The
        /// removal must come first: CopyTurboBonds skips pairs that are already bonded, so after a
        /// MaxDistance was lowered, bonds that no longer fit would otherwise stay.
        /// </summary>
        public void UpdateBondSpecification(CMBondSpecification spec)
        {
            if (Bonds != null && Bonds.Count > 0)
            {
                var updatedBonds = new List<CMBond>();
                foreach (CMBond bond in Bonds)
                {
                    if (bond.Spec != spec)
                        updatedBonds.Add(bond);
                }
                SetBonds(updatedBonds);
            }

            AddBondsForSpecification(spec);
            CalculateCoordinationRangeWithBondSpecification(spec);
            ReplotAndUpdatePreview();
        }

        /// <summary>
        /// Removes the bonds that belong to doomedSpec, and every polyhedron whose host atom is
        /// joined by one of them to one of its vertices. The spec itself stays in BondSpecs, and
        /// nothing is redrawn.
        /// </summary>
        public void RemoveBondsForSpecification(CMBondSpecification doomedSpec)
        {
            List<CMBond> updatedBonds = new List<CMBond>();
            List<CMPolyhedron> updatedPolys = Polyhedra.ToList();

            foreach (CMBond bond in Bonds)
            {
                if (bond.Spec == doomedSpec)
                {
                    CMAtom atom1 = bond.Atom1;
                    CMAtom atom2 = bond.Atom2;
                    int iPoly = 0;
                    // The index advances only when no polyhedron was removed, so the next one is
                    // not skipped.
                    while (iPoly < updatedPolys.Count)
                    {
                        CMPolyhedron poly = updatedPolys[iPoly];
                        if ((poly.HostAtom == atom1 && poly.Vertices.Contains(atom2)) || (poly.HostAtom == atom2 && poly.Vertices.Contains(atom1)))
                        {
                            updatedPolys.Remove(poly);
                        }
                        else
                        {
                            iPoly++;
                        }
                    }
                }
                else
                {
                    updatedBonds.Add(bond);
                }
            }
            SetBonds(updatedBonds);
            SetPolyhedra(updatedPolys);
        }

        /// <summary>
        /// Recomputes coordination numbers and appends this spec's bonds, then discards and
        /// rebuilds all polyhedra, not just those near the new bonds.
        /// </summary>
        public void AddBondsForSpecification(CMBondSpecification spec)
        {
            CalculateCoordinationNumbers();
            GenerateBondsForSpecification(spec);
            SetPolyhedra(Polyhedra.Empty());
            GeneratePolyhedra();
        }

        /// <summary>
        /// Registers the spec in BondSpecs before generating its bonds; BondSpecs must be non-null.
        /// </summary>
        public void AddBondSpecification(CMBondSpecification spec)
        {
            BondSpecs.Add(spec);
            AddBondsForSpecification(spec);
            ReplotAndUpdatePreview();
        }

        /// <summary>
        /// Makes the bond between two picked atoms fall inside a specification for their principal
        /// elements. A matching spec is widened; otherwise a new primary spec from 0 to 1.15 ×
        /// their distance is added. Example: atoms 2.0 apart give a limit of 2.3.
        /// </summary>
        public void AddBondSpecification(CMAtom atom1, CMAtom atom2)
        {
            string symbol1 = atom1.PrincipalElementSymbol();
            string symbol2 = atom2.PrincipalElementSymbol();
            bool selfBonded = symbol1.Equals(symbol2);
            double actualDistance = CMVectorMath.VectorDistance(atom1.OrthoCoordinates, atom2.OrthoCoordinates);
            double distance = 1.15 * actualDistance;
            CMBondSpecification foundSpec = null;
            foreach (CMBondSpecification spec in BondSpecs)
            {
                if (spec.HasElementString(symbol1))
                {
                    if (selfBonded)
                    {
                        if (spec.SelfBonded())
                        {
                            foundSpec = spec;
                            break;
                        }
                    }
                    else
                    {
                        if (spec.HasElementString(symbol2))
                        {
                            foundSpec = spec;
                            break;
                        }
                    }
                }
            }

            // The maximum is raised to 1.15 × the distance, and a minimum above the distance is
            // set just below it so that the pair passes the bMin test. Example: a minimum of 2.1
            // with atoms 2.0 apart becomes 1.999.
            if (foundSpec != null)
            {
                if (foundSpec.MaxDistance < distance)
                {
                    foundSpec.MaxDistance = distance;
                }
                if (foundSpec.MinDistance > actualDistance)
                {
                    foundSpec.MinDistance = actualDistance - 0.001;
                }
                UpdateBondSpecification(foundSpec);
            }
            else
            {
                CMBondSpecification spec = new CMBondSpecification(symbol1, symbol2, 0, distance);
                spec.IsPrimaryBond = true;
                AddBondSpecification(spec);
            }
        }

        /// <summary>
        /// Turns on the label of the first bond that contains both atoms, if there is one, and
        /// redraws either way.
        /// </summary>
        public void LabelBond(CMAtom atom1, CMAtom atom2)
        {
            foreach (var bond in Bonds)
            {
                if (bond.ContainsAtom(atom1) && bond.ContainsAtom(atom2))
                {
                    bond.ShowLabel = true;
                    break;
                }
            }
            ReplotAndUpdatePreview();
        }

        public string Name { get; set; }
        public CMPlotSpecs PlotSpecs { get; set; }
        public CMModelType ModelType { get; set; }
        public CMCrystalAxes Axes { get; set; }
        public CMReflectivity AtomReflectivity { get; set; }
        /// <summary>
        /// Copied onto every bond that CopyTurboBonds generates.
        /// </summary>
        public CMReflectivity BondReflectivity { get; set; }
        public CMReflectivity PolyReflectivity { get; set; }
        public CMReflectivity SurfaceReflectivity { get; set; }
        public CMReflectivity PlaneReflectivity { get; set; }
        public Double SphereTranslucency { get; set; }
    }
}
