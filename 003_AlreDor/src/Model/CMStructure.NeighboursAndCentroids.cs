using AlreDor.Utils;
using CMUtils;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace AlreDor.Model
{
    public abstract partial class CMStructure : CMIRedBlueStereo, ICloneable
    {
        #region Polyhedron debug

        /// <summary>
        /// Debug function to print information about a selected polyhedron.
        /// </summary>
        /// <param name="thePolyhedron"> Polyhedron to print out information about</param>
        /// <returns>The information text, or an empty string if there is no polyhedron</returns>
        private string PrintInfoForPolyhedron(CMPolyhedron thePolyhedron)
        {
            // A null polyhedron gives an empty report.
            if (thePolyhedron == null) return string.Empty;

            string finalString = String.Empty;
            var theVertexArray = thePolyhedron.Vertices;
            var theCentralAtom = thePolyhedron.HostAtom;
            finalString += Environment.NewLine;
            // InvariantCulture keeps the decimal point fixed, so the coordinate output can be
            // parsed back regardless of locale.
            finalString += String.Format(System.Globalization.CultureInfo.InvariantCulture, "Polyhedron around \"{0}\" at {{{1:F4}, {2:F4}, {3:0.0000}}} has {4} vertices:", theCentralAtom.LabelForAtomOrSite(), theCentralAtom.FracCoordinates.X, theCentralAtom.FracCoordinates.Y, theCentralAtom.FracCoordinates.Z, theVertexArray.Count);
            finalString += Environment.NewLine;
            finalString += "-----------------------------------------------------------------------";
            finalString += Environment.NewLine;
            finalString += "Vert  Label     Fractional Coordinates       Screen Coordinates        ";
            finalString += Environment.NewLine;
            finalString += "                x/a     y/b     z/c          x [Å]     y [Å]     z [Å] ";
            finalString += Environment.NewLine;
            finalString += "-----------------------------------------------------------------------";
            finalString += Environment.NewLine;
            int count = 0;
            foreach (var thisAtom in theVertexArray)
            {
                // Each row prints the host atom's label, not the vertex's own label.
                finalString += String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0,2}    {1} {2,7:0.0000} {3,7:0.0000} {4,7:0.0000}    {5,9:0.0000} {6,9:0.0000} {7,9:0.0000}",
                    ++count, theCentralAtom.LabelForAtomOrSite().PadRight(8, ' '), thisAtom.FracCoordinates.X, thisAtom.FracCoordinates.Y, thisAtom.FracCoordinates.Z,
                    thisAtom.OrthoCoordinates.X, thisAtom.OrthoCoordinates.Y, thisAtom.OrthoCoordinates.Z);
                finalString += Environment.NewLine;
            }
            finalString += "-----------------------------------------------------------------------";
            finalString += Environment.NewLine;
            finalString += Environment.NewLine;
            finalString += Environment.NewLine;

            finalString += String.Format(System.Globalization.CultureInfo.InvariantCulture, "Total of {0} faces:", thePolyhedron.Faces.Count);
            finalString += Environment.NewLine;
            finalString += "--------------------------------";
            finalString += Environment.NewLine;
            finalString += "Face   Count    Vertices        ";
            finalString += Environment.NewLine;
            finalString += "--------------------------------";
            finalString += Environment.NewLine;
            int faceCount = 0;
            foreach (var theFace in thePolyhedron.Faces)
            {
                finalString += String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0,2}      {1,2}     ", ++faceCount, theFace.Count);
                foreach (var thisAtom in theFace)
                {
                    // Face indices come from each face atom's position in the vertex list: 1-based
                    // in the table, 0-based in the summary and the XML. An atom not in the vertex
                    // list would print as 0 in the table and as -1 elsewhere.
                    int index = theVertexArray.IndexOf(thisAtom);
                    finalString += String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0} ", 1 + index);
                }
                finalString += Environment.NewLine;
            }

            finalString += "--------------------------------";
            finalString += Environment.NewLine;
            finalString += Environment.NewLine;
            finalString += "Summary for Computation (n.b., zero-based):";
            finalString += Environment.NewLine;

            finalString += "Vertices: { ";
            count = 0;
            foreach (var thisAtom in theVertexArray)
            {
                finalString += String.Format(System.Globalization.CultureInfo.InvariantCulture, "{{{0:0.0000}, {1:0.0000}, {2:0.0000}}}", thisAtom.FracCoordinates.X, thisAtom.FracCoordinates.Y, thisAtom.FracCoordinates.Z);
                if (++count < theVertexArray.Count) finalString += ", ";
            }
            finalString += " }";
            finalString += Environment.NewLine;

            finalString += "Faces:    { ";
            int polygonCount = 0;
            foreach (var theFace in thePolyhedron.Faces)
            {
                finalString += "{";
                count = 0;
                foreach (var thisAtom in theFace)
                {
                    int index = theVertexArray.IndexOf(thisAtom);
                    finalString += String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}", index);
                    if (++count < theFace.Count) finalString += ", ";
                }
                finalString += "}";
                if (++polygonCount < thePolyhedron.Faces.Count) finalString += ", ";
            }
            finalString += " }";
            finalString += Environment.NewLine;
            finalString += Environment.NewLine;
            finalString += "<?xml version=\"1.0\" encoding=\"UTF-8\"?>";
            finalString += Environment.NewLine;
            finalString += String.Format(System.Globalization.CultureInfo.InvariantCulture, "<model named=\"{0}\">", Name);
            finalString += Environment.NewLine;
            finalString += "\t<vertices>";
            finalString += Environment.NewLine;
            foreach (var thisAtom in theVertexArray)
            {
                finalString += String.Format(System.Globalization.CultureInfo.InvariantCulture, "\t\t<vertex>{0:0.0000}, {1:0.0000}, {2:0.0000}</vertex>", thisAtom.FracCoordinates.X, thisAtom.FracCoordinates.Y, thisAtom.FracCoordinates.Z);
                finalString += Environment.NewLine;
            }
            finalString += "\t</vertices>";
            finalString += Environment.NewLine;
            finalString += "\t<faces>";
            finalString += Environment.NewLine;
            foreach (var theFace in thePolyhedron.Faces)
            {
                count = 0;
                finalString += "\t\t<face>";
                foreach (var thisAtom in theFace)
                {
                    int index = theVertexArray.IndexOf(thisAtom);
                    finalString += String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}", index);
                    if (++count < theFace.Count) finalString += ", ";
                }
                finalString += "</face>";
                finalString += Environment.NewLine;
            }
            finalString += "\t</faces>";
            finalString += Environment.NewLine;
            finalString += "</model>";
            finalString += Environment.NewLine;
            return finalString;
        }

        #endregion // polyhedron debug

        /// <summary>
        /// Determines whether an atom is totally bonded within the plotting volume
        /// </summary>
        /// <param name="theAtom"> The atom to check whether all of its bond-to-neighbours are visible</param>
        /// <returns>Bool indicating whether ALL the atom's bond-to-neighbours are visible</returns>
        public bool IsFullyVisiblyBonded(CMAtom theAtom)
        {
            List<CMAtom> theNeighbourArray = PrimaryBondedNeighbours(theAtom);
            if (theNeighbourArray != null)
            {
                // A site's CoordNum acts as the expected bond count. Having fewer primary
                // neighbours counts as not fully bonded, even if every neighbour found is visible.
                if ((theAtom.Site != null) && (theNeighbourArray.Count < theAtom.Site.CoordNum)) return false;
                foreach (var thisAtom in theNeighbourArray)
                {
                    if (!thisAtom.Visible) return false;
                }
            }
            // A null neighbour list (null atom or no bonds) counts as fully bonded.
            return true;
        }


        #region Bonding

        /// <summary>
        /// Returns a list of all the bonded neighbours of the atom;
        /// </summary>
        /// <param name="theAtom"> The atom specifying the array of bonds</param>
        /// <returns>List of bonded neighbouring atoms</returns>
        public List<CMAtom> BondedNeighbours(CMAtom theAtom) => BondedNeighbours(theAtom, true);

        /// <summary>
        /// Returns a list of the primary bonded neighbours of the atom;
        /// </summary>
        /// <param name="theAtom"> The atom specifying the array of bonds</param>
        /// <returns>List of bonded neighbouring atoms</returns>
        public List<CMAtom> PrimaryBondedNeighbours(CMAtom theAtom) => BondedNeighbours(theAtom, false);

        /// <summary>
        /// Returns the number of primary bonded neighbours of the atom;
        /// </summary>
        /// <param name="theAtom"> The atom specifying the array of bonds</param>
        /// <returns>Number of primary bonded neighbouring atoms</returns>
        public int NumPrimaryBondedNeighbours(CMAtom theAtom)
        {
            var primaryBonds = PrimaryBondedNeighbours(theAtom);
            if (primaryBonds != null) { return primaryBonds.Count; }
                  return 0;
        }

        public int NumVisiblePrimaryBondedNeighbours(CMAtom theAtom)
        {
            int returnValue = 0;
            var primaryBonds = PrimaryBondedNeighbours(theAtom);
            if (primaryBonds != null)
            {
                returnValue = primaryBonds.Count(a => a.Visible);
            }
            return returnValue;
        }

        /// <summary>
        /// Returns a list of the bonded neighbours of the atom; if bool includeSecondary is true, than all bonds
        /// specified, otherwise only specified as 'primary' bonds
        /// </summary>
        /// <param name="theAtom"> The atom specifying the array of bonds</param>
        /// <param name="includeSecondary"> Flag that includes secondary bonds; otherwise only primary bonds</param>
        /// <returns>List of bonded neighbouring atoms</returns>
        private List<CMAtom> BondedNeighbours(CMAtom theAtom, bool includeSecondary)
        {
            if (theAtom == null) return null;

            List<CMAtom> finalArray = new List<CMAtom>();

            if (CachedBondsToSearch == null)
            {
                // The sorted bond list is built lazily and reused. Whatever changes the bonds must
                // clear CachedBondsToSearch, or lookups will use stale bonds.
                CachedBondsToSearch = SortedArrayForOneSidedBondSearch();
            }
            int theCount = (CachedBondsToSearch == null) ? 0 : CachedBondsToSearch.Count;
            // Returns null, not an empty list, when there are no bonds at all. With bonds present
            // but none for this atom, the result is an empty list. Callers must handle both cases.
            if (theCount == 0) return null;
            if (FindBondWithAtom1(theAtom, CachedBondsToSearch, out int index))
            {
                // Bonds for one Atom1 lie next to each other in the sorted list. The scan stops at
                // the first bond with a different Atom1; secondary bonds are skipped but do not
                // end the scan.
                while (index < theCount)
                {
                    var theBond = CachedBondsToSearch[index++];
                    if ((!theBond.IsPrimaryBond) && (!includeSecondary))
                    {
                        continue; // i.e. ignore this bond
                    }
                    // Only bonds where theAtom is Atom1 are followed. This assumes
                    // SortedArrayForOneSidedBondSearch lists each bond from both ends, otherwise
                    // neighbours held as Atom2 would be missed.
                    if (theBond.Atom1 == theAtom)
                    {
                        finalArray.Add(theBond.Atom2);
                    }
                    else
                    {
                        break; // done find all bonds starting from Atom1
                    }
                }
            }
            return finalArray;
        }

        /// <summary>
        /// Returns a list of the primary bonds for this atom
        /// </summary>
        /// <param name="theAtom"> The atom specifying the array of bonds</param>
        /// <returns>List of bonded neighbouring atoms</returns>
        private List<CMBond> PrimaryBondsContainingAtom(CMAtom theAtom)
        {
            var allBonds = BondsContainingAtom(theAtom);
            if ((allBonds != null) && (allBonds.Count > 0))
            {
                List<CMBond> primaryBonds = new List<CMBond>();
                foreach (var thisBond in allBonds)
                {
                    if (thisBond.IsPrimaryBond)
                    {
                        primaryBonds.Add(thisBond);
                    }
                }
                if (primaryBonds.Count > 0)
                {
                    return primaryBonds;
                }
            }
            // Returns null, never an empty list, when the atom has no primary bonds.
            // NumBondsFromAtom checks for both.
            return null;
        }


        /// <summary>
        /// Returns the number of bonds of the atom that are 'primary', long and of type to; for example, how many bonds
        /// this atom has of a type C-H and with lengths between 1.1 and 2.1. No explicit check whether the element actually
        /// bonds to themselves
        /// </summary>
        /// <param name="theAtom"> The atom in question</param>
        /// <param name="symbol"> Count type -- the element of the bonded neighbours</param>
        /// <param name="bMin"> Minimum length of bonds to count</param>
        /// <param name="bMax"> Maximum length of bonds to count</param>
        /// <returns>The number of bonds found that fulfil those conditions</returns>
        private int NumBondsFromAtom(CMAtom theAtom, string symbol, double bMin, double bMax)
        {
            var primaryBonds = PrimaryBondsContainingAtom(theAtom);
            if ((primaryBonds == null) || primaryBonds.Count == 0) return 0;

            int count = 0;
            foreach (var theBond in primaryBonds)
            {
                var theDistance = theBond.Length();
                // Both ends are inclusive: a bond exactly at bMin or bMax is counted.
                if ((theDistance < bMin) || (theDistance > bMax)) continue;
                var theNeighbour = theBond.Partner(theAtom);
                // Partner returning null means the bond does not hold theAtom. This is only
                // logged, and the bond is not counted.
                if (theNeighbour == null)
                {
                    Logger.Instance.WarnFormat(System.Globalization.CultureInfo.InvariantCulture, "Logic failure at -numBondsFromAtom:{0} toElementSymbol:{1} inRange:{2} to:{3}", theAtom.LabelForAtomOrSite(), symbol, bMin, bMax);
                }
                else if (theNeighbour.HasPrincipalElementSymbol(symbol))
                {
                    count++;
                }
            }
            return count;
        }



        /// <summary>
        /// Returns bonds per atom; note no check as to whether the element actually bonds to itself
        /// </summary>
        /// <param name="theAtom"> The atom in question</param>
        /// <returns>Array of bonds containing the atom</returns>
        public List<CMBond> BondsContainingAtom(CMAtom theAtom)
        {
            List<CMBond> bondList = new List<CMBond>();
            if (CachedBondsToSearch == null)
            {
                CachedBondsToSearch = SortedArrayForOneSidedBondSearch();
            }
            int theCount = (CachedBondsToSearch == null) ? 0 : CachedBondsToSearch.Count;
            // Same null-versus-empty rule as BondedNeighbours: null only when the cache has no
            // bonds.
            if (theCount == 0) return null;
            if (FindBondWithAtom1(theAtom, CachedBondsToSearch, out int index))
            {
                while (index < theCount)
                {
                    var theBond = CachedBondsToSearch[index++];
                    if (theBond.Atom1 == theAtom)
                    {
                        bondList.Add(theBond);
                    }
                    else
                    {
                        break; // done find all bonds starting from Atom1
                    }
                }
            }
            return bondList;
        }


        /// <summary>
        /// Finds one of the bonds in the array containing theAtom as atom1; need to return the list FIRST/lowest
        /// instance for that atom
        /// </summary>
        /// <param name="theAtom">The atom that is search target.</param>
        /// <param name="theArray">The array to search</param>
        /// <param name="indexFound">Pointer for the index search found</param>
        /// <returns> Whether the atom was found</returns>
        private bool FindBondWithAtom1(CMAtom theAtom, List<CMBond> theArray, out int indexFound)
        {
            bool hasFound = false;
            indexFound = 0;
            CMBond theBond = null;
            int theRightMarker = theArray.Count - 1;
            int theLeftMarker = 0;

            // Throws if theArray is empty; callers only reach here after checking that the cached
            // bond count is non-zero.
            theBond = theArray[theLeftMarker];
            // Early exits: if the ID lies below the first bond's Atom1 or above the last bond's,
            // it cannot be present.
            if (theBond.Atom1.AtomID > theAtom.AtomID) return false;
            theBond = theArray[theRightMarker];
            if (theBond.Atom1.AtomID < theAtom.AtomID) return false;

            // then successively narrow down the search from left and right
            // find the one containing the atom...
            while (((theRightMarker - theLeftMarker) > 1) && (!hasFound))
            {
                // The midpoint always lies strictly between the markers while they are more than
                // one apart, so each pass narrows the range. The sum cannot overflow for any list
                // size that fits in memory.
                int theCentreMarker = (theLeftMarker + theRightMarker) / 2;
                theBond = theArray[theCentreMarker];

                if (theBond.Atom1.AtomID > theAtom.AtomID)
                {
                    theRightMarker = theCentreMarker;
                }
                else if (theBond.Atom1.AtomID < theAtom.AtomID)
                {
                    theLeftMarker = theCentreMarker;
                }
                else
                { // found one
                    hasFound = true;
                    indexFound = theCentreMarker;
                }
            }
            // Once the markers are adjacent, the loop cannot test them. Both ends are compared
            // directly, covering matches at the first or last element.
            if (!hasFound)
            {
                theBond = theArray[theLeftMarker];
                if (theBond.Atom1.AtomID == theAtom.AtomID)
                {
                    hasFound = true;
                    indexFound = theLeftMarker;
                }
                else
                {
                    theBond = theArray[theRightMarker];
                    if (theBond.Atom1.AtomID == theAtom.AtomID)
                    {
                        hasFound = true;
                        indexFound = theRightMarker;
                    }
                }
            }

            // then go back and push to a lower index
            if (hasFound)
            {
                int i = indexFound;
                while (i > 0)
                {
                    var thisBond = theArray[--i];
                    if (thisBond.Atom1.AtomID != theAtom.AtomID) { break; }
                    indexFound = i;
                }
            }
            return hasFound;
        }


        public CMBond Bond(CMAtom atom1, CMAtom atom2)
        {
            if ((atom1 != null) && (atom2 != null))
            {
                // A linear scan over all Bonds that ignores direction, so (a,b) and (b,a) find the
                // same bond. ContainsBond uses the sorted cache instead.
                foreach (var theBond in Bonds)
                {
                    if (theBond.ContainsAtom(atom1) && theBond.ContainsAtom(atom2))
                    {
                        return theBond;
                    }
                }
            }
            return null;
        }

        public bool ContainsBond(CMAtom atom1, CMAtom atom2)
        {
            if ((atom1 != null) && (atom2 != null))
            {
                var theBondList = BondsContainingAtom(atom1);
                if (theBondList == null) return false;
                foreach (var theBond in theBondList)
                {
                    if (theBond.ContainsAtom(atom2))
                    {
                        return true;
                    }
                }
            }
            return false;
        }


        /// <summary>
        /// Needs theArray sorted by HostAtom.AtomID and non-empty; an empty array would throw on
        /// the first index. Same search shape as FindBondWithAtom1, but any match is returned
        /// without moving to the lowest index.
        /// </summary>
        private CMPolyhedron PolyhedronWithHostAtom(CMAtom theAtom, CMPolyhedron[] theArray)
        {
            int theLeftMarker = 0;
            int theRightMarker = theArray.Length - 1;
            CMPolyhedron thePolyhedron = null;
            thePolyhedron = theArray[theLeftMarker];
            if (thePolyhedron.HostAtom.AtomID > theAtom.AtomID) return null;
            thePolyhedron = theArray[theRightMarker];
            if (thePolyhedron.HostAtom.AtomID < theAtom.AtomID) return null;

            // then successively narrow down the search from left and right, find the one containing the atom...
            while ((theRightMarker - theLeftMarker) > 1)
            {
                int theCentreMarker = (theLeftMarker + theRightMarker) / 2;
                thePolyhedron = theArray[theCentreMarker];

                if (thePolyhedron.HostAtom.AtomID > theAtom.AtomID)
                {
                    theRightMarker = theCentreMarker;
                }
                else if (thePolyhedron.HostAtom.AtomID < theAtom.AtomID)
                {
                    theLeftMarker = theCentreMarker;
                }
                else
                { // found one
                    return thePolyhedron;
                }
            }
            thePolyhedron = theArray[theLeftMarker];
            if (thePolyhedron.HostAtom.AtomID == theAtom.AtomID) return thePolyhedron;
            thePolyhedron = theArray[theRightMarker];
            if (thePolyhedron.HostAtom.AtomID == theAtom.AtomID) return thePolyhedron;
            return null;
        }

        /// <summary>
        /// A linear search by reference over Polyhedra that returns the first match; null if
        /// nothing matches or the input is missing.
        /// </summary>
        public CMPolyhedron PolyhedronWithHostAtom(CMAtom theAtom)
        {
            if ((Polyhedra != null) && (Polyhedra.Count > 0) && (theAtom != null))
            {
                foreach (var polyhedron in Polyhedra)
                {
                    if (polyhedron.HostAtom == theAtom)
                    {
                        return polyhedron;
                    }
                }
            }
            return null;
        }

        private CMPolyhedron PolyhedronWithHostSite(CMSite theSite)
        {
            if ((Polyhedra != null) && (Polyhedra.Count > 0) && (theSite != null))
            {
                foreach (var thePolyhedron in Polyhedra)
                {
                    // Matches on the site, so for a site with several atoms the first polyhedron
                    // in list order is returned.
                    if ((thePolyhedron.HostAtom != null) && thePolyhedron.HostAtom.Site == theSite)
                    {
                        return thePolyhedron;
                    }
                }
            }
            return null;
        }


        #endregion // Bonding

        /// <summary>
        /// Finds all the atoms in the structure with a given element symbol, so this is the element symbol
        /// of the 'dominant' (first) occupant of the site.
        /// </summary>
        /// <param name="symbol">The element symbol being searched for</param>
        /// <returns>A list of the atoms found, empty if there are none</returns>
        public List<CMAtom> ArrayOfAtomsWithElementSymbol(string symbol)
        {
            List<CMAtom> theArray = new List<CMAtom>();
            foreach (var anAtom in Atoms)
            {
                if (anAtom.HasPrincipalElementSymbol(symbol))
                {
                    theArray.Add(anAtom);
                }
            }
            return theArray;
        }

        /// <summary>
        /// This function returns the position of the atom relative to the global plot centre,
        /// used in recentering plot; gets rid of having to calc many, many times
        /// </summary>
        /// <param name="atom"> The atom to calc position for</param>
        /// <returns>Vector containing the atom's position relative to the plot centre</returns>
        public CMVector RelativeCoordinatesForAtom(CMAtom atom) => CMVectorMath.SubtractVector(atom.OrthoCoordinates, PlotCentre);


        #region Graphics

        /// <summary>
        /// This function calculates whether to draw an elbow or a cap on a given atom bond - e.g.
        /// if one bond is visible it will have a cap and elbow; if it's semi-transparent it will have just a cap
        /// - note the way this is calculates is hugely inefficient
        /// </summary>
        /// <param name="bond">The bond in question</param>
        /// <param name="atom">Which atom-end we are in question of</param>
        /// <returns>Whether to draw an elbow or not</returns>
        protected bool ShouldDrawElbowJoint(CMBond bond, CMAtom atom)
        {
            // Thin-sphere styles never get elbows, whatever their neighbours.
            if ((bond.Style == CMBondStyle.kBondStyleThinSpheres) || (bond.Style == CMBondStyle.kBondStyleRenderedThinSpheres))
            {
                return false;
            }
            var neighbour = bond.Partner(atom);
            if ((neighbour == null) || (bond.Style == CMBondStyle.kBondStyleBlank)) return false;
            var theNeighbourArray = BondedNeighbours(atom);
            // An elbow is needed only if the atom has at least one other visible bonded neighbour
            // besides this bond's partner. Secondary bonds count here.
            if ((theNeighbourArray != null) && (theNeighbourArray.Count > 1))
            {
                foreach (var thisAtom in theNeighbourArray )
                {
                    if (thisAtom != neighbour)
                    {
                        if (thisAtom.Visible)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Convenience wrapper for shouldDrawElbowJoint for the atom1 end
        /// </summary>
        /// <param name="bond">The bond in question</param>
        public bool ShouldDrawElbow1(CMBond bond) => ShouldDrawElbowJoint(bond, bond.Atom1);

        /// <summary>
        /// Convenience wrapper for shouldDrawElbowJoint for the atom2 end
        /// </summary>
        /// <param name="bond">The bond in question</param>
        public bool ShouldDrawElbow2(CMBond bond) => ShouldDrawElbowJoint(bond, bond.Atom2);

        /// <summary>
        /// This function calculates the vector normal to the bonding plane defined between two atoms
        /// </summary>
        /// <param name="theBond">Bond to calc plane vector for</param>
        /// <returns>The normal vector for the bonding plane</returns>
        public CMVector VectorNormalToBondingPlane(CMBond theBond)
        {
            CMVector defaultReturn = new CMVector(0.0, 0.0, 1.0);
            var theArray1 = PrimaryBondedNeighbours(theBond.Atom1);
            var theArray2 = PrimaryBondedNeighbours(theBond.Atom2);
            if ((theArray1 == null) || (theArray2 == null))
            {
                Logger.Instance.ErrorFormat(System.Globalization.CultureInfo.InvariantCulture, "Error plotting bond between {0} and {1}: nil bond array", theBond.Atom1.LabelForAtomOrSite(), theBond.Atom2.LabelForAtomOrSite());
                return defaultReturn;
            }
            // Neighbours of both ends go into one point set. The bond's own atoms appear in each
            // other's lists, so they are included too.
            int theCount = theArray1.Count + theArray2.Count;
            CMVector[] thePlanePoints = new CMVector[theCount];
            int i = 0;
            foreach (var atom in theArray1)
            {
                thePlanePoints[i++] = atom.OrthoCoordinates;
            }
            foreach (var atom in theArray2)
            {
                thePlanePoints[i++] = atom.OrthoCoordinates;
            }
            CMVector result = new CMVector();
            // Two points (a single bond with no other neighbours) cannot define a plane, so the
            // fixed +Z normal is used.
            if (theCount > 2)
            {// then start drawing bond plane, have to calc normal...
                CMVector centroid = new CMVector();
                for (i = 0; i < theCount; ++i)
                {
                    centroid = CMVectorMath.Add(centroid, thePlanePoints[i]);
                }
                // Centroid = mean of the points. For example, (0,0,0) and (2,0,0) give (1,0,0).
                centroid = CMVectorMath.CopyWithScale(centroid, 1.0 / (1.0 * theCount)); // i.e. get average...
                CMVector vector1 = CMVectorMath.SubtractVector(thePlanePoints[0], centroid);
                vector1 = CMVectorMath.Normalize(vector1);
                int validNormalCount = 0;
                for (i = 1; i < theCount; ++i)
                {
                    CMVector vector2 = CMVectorMath.SubtractVector(thePlanePoints[i], centroid);
                    // Points at the centroid, or nearly collinear with the first direction (within
                    // 1 degree of 0 or 180), give an unreliable cross product and are skipped.
                    if (CMVectorMath.IsEmpty(vector2)) { continue; }
                    double theAngle = CMVectorMath.IncludedAngle(vector2, vector1);
                    if ((theAngle < 1.0) || (theAngle > 179.0)) { continue; }
                    vector2 = CMVectorMath.Normalize(vector2);
                    CMVector vector3 = CMVectorMath.Cross(vector2, vector1);
                    vector3 = CMVectorMath.Normalize(vector3);
                    // Cross products can point to either side of the plane. Each one after the
                    // first is flipped to face the running sum, so they add up instead of
                    // cancelling. Invert's result is not assigned, so this relies on Invert
                    // changing vector3 in place.
                    if (i > 1)
                    { // then also has to check against the angle of the last normal vector from previous points
                        theAngle = CMVectorMath.IncludedAngle(vector3, result);
                        if (theAngle > 90.0) CMVectorMath.Invert(vector3);
                    }
                    result = CMVectorMath.Add(result, vector3);
                    validNormalCount++;
                }
                if (validNormalCount > 0)
                {// then need to average the effect of the normal - doesn't seem to matter for coplanar atoms, but does seem tomatter somewhat for non-coplanar atoms
                    // The sum of unit normals is divided by the number used. The result is not
                    // normalised again, so it can be shorter than unit length for non-coplanar
                    // points.
                    result = CMVectorMath.CopyWithScale(result, (1.0 / (1.0 * validNormalCount)));
                }
                else
                {
                    result = defaultReturn;
                }
            }
            else
            {
                result = defaultReturn;
            }

            return result;
        }

        #endregion // Graphics

        #region Atoms

        /// <summary>
        /// Adds an atom or site to the centroid of the current selection
        /// </summary>
        /// <param name="label">Label for atom</param>
        /// <param name="symbol">Element symbol</param>
        /// <param name="occupancy">Occupancy</param>
        /// <param name="bondingChoice">Bond setting for new atom.</param>
        public virtual CMAtom AddCentroid(string label, string symbol, double occupancy, CMCentroidGeneration bondingChoice)
        {
            // Empty inputs fall back to the defaults "Cen" and "?".
            if (string.IsNullOrEmpty(label)) label = "Cen";
            if (string.IsNullOrEmpty(symbol)) symbol = "?";
            CMVector cen = CentreOfSelection();
            CMAtom theAtom = NewAtomWithSymbol(symbol, occupancy, cen);

            // An atom that belongs to a site is labelled through its site, so the label is shared
            // with the other atoms on that site.
            if (theAtom.Site != null)
            {
                theAtom.Site.Label = label;
            }
            else
            {
                theAtom.Label = label;
            }

            if (bondingChoice == CMCentroidGeneration.AllBonds)
            { // generate bonds from the bond list to the centroid
                // this is more complex: I need to add new bonding specifications based on the minimum and maximum separation between this atom and the ones in the selection
                AddBondSpecificationsFromSelectionToCentroid(theAtom);
            }
            else if ((bondingChoice == CMCentroidGeneration.SymmetryBonds) || (bondingChoice == CMCentroidGeneration.BondsToSelectedAtoms))
            { // then bonds from the selected atoms to the new atom, ignoring symmetry settings
                // Direct bonds to each selected atom; the third argument passes false. The
                // polyhedron of the new atom is then updated to include these bonds.
                foreach (var thisAtom in SelectedAtoms)
                {
                    AddBond(thisAtom, theAtom, false);
                }
                UpdatePolyhedronForAtom(theAtom);
            }
            else
            { // no bonding
            }
            return theAtom;
        }

        private void AddBondSpecificationsFromSelectionToCentroid(CMAtom cenAtom)
        {
            var inputBondPair = SelectedAtoms.ToArray();

            string firstElementSymbol = cenAtom.PrincipalElementSymbol();
            // Sorting groups the selection so that equal element symbols sit next to each other.
            // The loop below opens a new specification only when the symbol changes from the
            // previous atom, so any repeat that is not adjacent produces a duplicate
            // specification.
            Array.Sort(inputBondPair, CMAtomDescriptor.CompareByOccupancy);
            List<CMBondSpecification> newBondSpecs = new List<CMBondSpecification>();
            string secondElementSymbol = null;
            CMBondSpecification currentBondSpec = null;
            foreach (var thisAtom in inputBondPair)
            {
                double thisDistance = CMVectorMath.VectorDistance(thisAtom.OrthoCoordinates, cenAtom.OrthoCoordinates);
                var currentSecondElementSymbol = thisAtom.PrincipalElementSymbol();
                if (currentSecondElementSymbol != secondElementSymbol)
                { // different species pair
                    secondElementSymbol = currentSecondElementSymbol;
                    // The first atom of a species starts a range of zero width at its distance;
                    // later atoms of that species widen it.
                    currentBondSpec = new CMBondSpecification(firstElementSymbol, secondElementSymbol, thisDistance, thisDistance);
                    newBondSpecs.Add(currentBondSpec);
                }
                else
                { // update bond lengths
                    if (currentBondSpec != null)
                    {
                        if (thisDistance < currentBondSpec.MinDistance) currentBondSpec.MinDistance = thisDistance;
                        if (thisDistance > currentBondSpec.MaxDistance) currentBondSpec.MaxDistance = thisDistance;
                    }
                }
            }

            // then after summarizing the required bonding pairs, go in and fix any overlaps, tacking on the ends and then propagating
            for (int count = 0; count < newBondSpecs.Count; )
            {
                CMBondSpecification thisSpec = newBondSpecs[count];
                // Widen by 0.001 at each end so that distances at the boundary still fall inside
                // the range despite rounding.
                thisSpec.MinDistance -= 0.001;
                thisSpec.MaxDistance += 0.001;
                bool foundOverlap = false;
                foreach (var existingSpec in BondSpecs)
                {
                    // An overlapping new specification is merged into the existing one, which is
                    // widened as needed, and the new one is dropped, so BondSpecs gets no
                    // overlapping entries.
                    if (thisSpec.OverlapsBondSpecification(existingSpec))
                    {
                        if (thisSpec.MinDistance < existingSpec.MinDistance)
                        {
                            existingSpec.MinDistance = thisSpec.MinDistance;
                        }
                        if (thisSpec.MaxDistance > existingSpec.MaxDistance)
                        {
                            existingSpec.MaxDistance = thisSpec.MaxDistance;
                        }
                        foundOverlap = true;
                        newBondSpecs.Remove(thisSpec);
                        break;
                    }
                }
                if (!foundOverlap)
                {
                    ++count;
                }
            }
            // Important!! drop the old ones, don't accumulate to achieve update
            newBondSpecs.AddRange(BondSpecs);
            BondSpecs = newBondSpecs;

            ResetBonding();
        }



        /// <summary>
        /// Returns an array of the names assigned to the Atoms, limited to the first kMaxInfoPositions labels,
        /// sorted - used for lookup/rename/delete of atoms
        /// </summary>
        /// <returns>Site labels, at most kMaxInfoPositions of them</returns>
        public virtual IEnumerable<string> SiteLabels()
        {
            // The capacity is capped at kMaxInfoPositions, and so is the list; labels after that
            // cap are ignored before sorting.
            List<string> finalList = new List<string>((Atoms.Count < kMaxInfoPositions) ? Atoms.Count : kMaxInfoPositions);
            foreach (var thisAtom in Atoms)
            {
                if (!string.IsNullOrEmpty(thisAtom.Label))
                    finalList.Add(thisAtom.Label);
                else
                    finalList.Add("");
                if (finalList.Count >= kMaxInfoPositions)
                {
                    break;
                }
            }
            finalList.Sort();
            return finalList;
        }

        /// <summary>
        /// used in replacing undefined atoms
        /// </summary>
        /// <returns>The label of the first atom, or null if there are no atoms</returns>
        public virtual string FirstSiteLabel()
        {
             return Atoms.FirstOrDefault()?.Label;
        }

        /// <summary>
        /// Cleans up site labels, provided no site label is defined twice, labelling uniquely with the index
        /// E.g. O1, O2 ... will happen if there are, e.g. 4 atoms with the O element symbol
        /// </summary>
        public virtual void GenerateUniqueSiteLabels()
        {
            // The counters run parallel to elementSymbols, one counter per symbol index.
            List<string> elementSymbols = ArrayOfElementSymbols().ToList();
            int count = elementSymbols.Count();
            if (count == 0 ) return;
            List<int> typeCounts = new List<int>(count);
            for(int i = 0;  i < count; i++)
                    typeCounts.Add(0);
            // If there are 6 atoms with element symbol O in the structure, the last one will therefore be site number O6
            foreach (var thisAtom in Atoms)
            {
                // Only the first occupant decides the symbol. An atom with no occupants would make
                // First() throw.
                var theFirstOccupant = thisAtom.Occupants.First();
                string theElementSymbolString = theFirstOccupant.Symbol;
                int indexInES = elementSymbols.IndexOf(theElementSymbolString);
                // Atoms whose symbol is not in the list keep their current labels.
                if (indexInES == -1) { continue; }

                int theIndexAccumulator = typeCounts[indexInES];
                // Numbers start at 1 for each symbol in Atoms order, for example O1, O2, O3.
                // Existing labels are overwritten even when they are already unique.
                thisAtom.Label = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}{1}", theElementSymbolString, 1 + theIndexAccumulator);
                ++theIndexAccumulator;
                typeCounts[indexInES] = theIndexAccumulator;
            }
        }

        /// <summary>
        /// This function is intended to allow cluster generation around highlighted atoms, e.g. that can be
        /// selected in the Info window. Can be modified for other selection types...
        /// </summary>
        /// <param name="rMin"> The inner radius of the cluster</param>
        /// <param name="rMax"> The size of the cluster</param>
        public void DefineClusterAroundSelectionFrom(double rMin, double rMax)
        {
            CMVector cluster_center = new CMVector(0.0, 0.0, 0.0);
            int count = 0;
            foreach (var anAtom in Atoms)
            {
                if (anAtom.Visible && anAtom.Selected)
                {
                    var theFracCoord = anAtom.FracCoordinates;
                    // The centre is the mean in fractional coordinates. Only atoms that are both
                    // visible and selected count.
                    cluster_center = CMVectorMath.Add(cluster_center, theFracCoord);
                    count++;
                }
            }
            // Without any qualifying atom no cluster is defined; this also avoids dividing by
            // zero.
            if (count < 1) return;
            cluster_center = CMVectorMath.CopyWithScale(cluster_center, (1.0 / (1.0 * count)));
            DefineClusterAroundPoint(cluster_center, rMin, rMax);
        }

        /// <summary>
        /// This function actually turns cluster show on or off - for atoms, e.g. in Info list.
        /// </summary>
        /// <param name="cen"> Fractional coordinates of cluster center</param>
        /// <param name="rMin"> The inner radius of the cluster</param>
        /// <param name="rMax"> The size of the cluster</param>
        public virtual void DefineClusterAroundPoint(CMVector cen, double rMin, double rMax) { }

        /// <summary>
        /// This function actually turns cluster show on or off - for atoms, e.g. in Info list.
        /// Cluster is the atom or site with label.
        /// </summary>
        /// <param name="label"> Label of the atom or site at the cluster center</param>
        /// <param name="rMin"> The inner radius of the cluster</param>
        /// <param name="rMax"> The size of the cluster</param>
        public virtual void DefineClusterAroundAtomOrSiteWithLabel(string label, double rMin, double rMax) { }

        /// <summary>
        /// This function returns the n({=1,2,...}) nearest neighbours around an atom with each iterative step
        /// </summary>
        /// <param name="theAtom"> The atom in question</param>
        /// <param name="n"> Number of close neighbours to iterate to</param>
        /// <returns>The nearest neighbours</returns>
        private List<CMAtom> Neighbours(CMAtom theAtom, int n)
        {
            // theNeighbours holds the current shell; n = 0 returns the atom itself.
            List<CMAtom> theNeighbours = new List<CMAtom>() { theAtom };
            List<CMAtom> theCachedFrameworkAtoms = new List<CMAtom>() { theAtom };

            for (int i = 1; i <= n; ++i)
            {
                // Earlier shells (including the starting atom) are excluded, so each step yields
                // only new atoms. Duplicates within a shell are not removed.
                theCachedFrameworkAtoms.AddRange(theNeighbours);
                List<CMAtom> newAtomsToCheck = new List<CMAtom>();
                foreach (var theAtom2 in theNeighbours)
                {
                    var bonds = PrimaryBondedNeighbours(theAtom2);
                    // A null neighbour list is skipped; this can happen when the
                    // structure has no bonds at all.
                    if (bonds != null) newAtomsToCheck.AddRange(bonds);  // so we want the ones immediately around the atom
                }
                foreach (var theAtom3 in theCachedFrameworkAtoms)
                {
                    newAtomsToCheck.RemoveAll(a => a == theAtom3);
                }
                theNeighbours = newAtomsToCheck.ToList() ;
            }
            return theNeighbours;
         }
        #endregion

        #region Selection
        public void ClearSelection() => DeselectAll();

        /// <summary>
        /// After selection in a rectangle the range will highlight visible atoms and atoms that might be covered by visible atoms; this function
        /// selects them atoms and returns the number selected
        /// </summary>
        /// <param name="selectionRect"> Rectangle defining selection</param>
        /// <param name="viewDistance"> Viewpoint distance</param>
        /// <returns>Number of atoms selected</returns>
        public int SelectAtomsInRectangle(Rect selectionRect, double viewDistance)
        {
            double left = selectionRect.Left;
            double right = selectionRect.Right;
            double top = selectionRect.Top;
            double bottom = selectionRect.Bottom;

            int selectCount = 0;
            if (Atoms != null)
            {
                foreach (var thisAtom in Atoms.Where(a => a.Visible))
                {
                    // Only visible atoms are tested. Both edges of the rectangle are inclusive.
                    // Selected flags are set but never cleared, so a selection adds to what is
                    // already selected.
                    Point thePoint = ScreenPointForCoordinates(thisAtom.OrthoCoordinates, viewDistance);
                    if (thePoint.X < left)
                    {
                        continue;
                    }
                    if (thePoint.X > right)
                        continue;

                    if (thePoint.Y < top)
                        continue;
                    if (thePoint.Y > bottom)
                        continue;
                    thisAtom.Selected = true;
                    selectCount++;
                }
            }
            return selectCount;
        }

        /// <summary>
        /// After selection in a polygon the range will highlight visible atoms within the polygon; this function
        /// selects them atoms and returns the number selected.
        /// </summary>
        /// <param name="points"> Points of polygon</param>
        /// <param name="viewDistance"> Viewpoint distance</param>
        /// <returns>Number of atoms selected</returns>
        public int SelectAtomsInPolygon(Point[] points, double viewDistance)
        {
            int selectCount = 0;
            foreach (var thisAtom in Atoms)
            {
                if (!thisAtom.Visible) continue;
                Point thePoint = ScreenPointForCoordinates(thisAtom.OrthoCoordinates, viewDistance);

                // Like the rectangle case, this only adds atoms to the selection.
                if (CMVectorMath.PolygonContainsPoint(points, thePoint))
                {
                    thisAtom.Selected = true;
                    selectCount++;
                }
            }
            return selectCount;
        }


        /// <summary>
        /// After selection in a rectangle the range will highlight visible voxels within the rectangle; this function
        /// selects them voxels and returns the number selected
        /// </summary>
        /// <param name="rect"> Rectangle defining selection</param>
        /// <param name="viewDistance"> Viewpoint distance</param>
        /// <returns>Number of voxels selected</returns>
        public int SelectVoxelsInRect(Rect rect, double viewDistance)
        {
            double left = rect.Left;
            double right = rect.Right;
            double top = rect.Top;
            double bottom = rect.Bottom;

            int selectCount = 0;
            foreach (var dataset in Datasets)
            {
                if (!dataset.Visible) continue;
                var voxSize = dataset.VoxelSize();
                var min = dataset.VoxelOrigin();
                var theVoxels = dataset.Voxels;

                CMVector ortho_point = new CMVector();
                // The index follows the voxel storage order: k (Z) runs fastest, then j, then i.
                // Voxels must be laid out in that order for index to match the coordinates.
                int index = 0;
                var numVox = dataset.NumVoxels;
                ortho_point.X = min.X;
                for (int i = 0; i < numVox.X; ++i)
                {
                    ortho_point.Y = min.Y;
                    for (int j = 0; j < numVox.Y; ++j)
                    {
                        ortho_point.Z = min.Z;
                        for (int k = 0; k < numVox.Z; ++k)
                        {
                            if (theVoxels[index].Visible)
                            {
                                // Voxel points are rotated by OriMat before projection; atom
                                // OrthoCoordinates are projected without this step.
                                CMVector result = CMMatrixMath.MultiplyVector(OriMat, ortho_point);
                                Point thePoint = ScreenPointForCoordinates(result, viewDistance);
                                if (!((thePoint.X < left) || (thePoint.X > right) || (thePoint.Y < top) || (thePoint.Y > bottom)))
                                {
                                    theVoxels[index].Selected = true;
                                    selectCount++;
                                }
                            }
                            // The index advances for invisible voxels too, so that it stays
                            // aligned with the grid.
                            index++;
                            ortho_point.Z += voxSize.Z;
                        }
                        ortho_point.Y += voxSize.Y;
                    }
                    ortho_point.X += voxSize.X;
                }
            }
            return selectCount;
        }
        #endregion // Selection
    }
}
