/*
 * Builds the atoms of a crystal from its sites and answers questions about them. Each site is run
 * through every symmetry operator in Geps, wrapped into the zeroth unit cell and de-duplicated,
 * with thermal-ellipsoid axis endpoints carried along. Those cell atoms are then copied into every
 * integer cell offset that covers RangeMin to RangeMax. The zeroth-cell list is cached in
 * AtomsInZerothUnitCell until DiscardAtomsInZerothCell clears it, so code that changes Sites must
 * discard it before the next lookup. Other members merge overlapping partly occupied sites, derive
 * the reciprocal cell and metric tensors (CalculateReciprocalCell must run before
 * CalculateMetricTensor), and add sites from Cartesian points or from another structure by
 * converting through OriMat and its inverse.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AutoMapper;
using AlreDor.Utils;
using CMUtils;
using log4net;

namespace AlreDor.Model
{
    public partial class CMCrystal : CMStructure, CMIRedBlueStereo
    {
        /// <summary>
        /// Takes the site's zeroth-cell atoms and shifts a copy into every cell whose integer index
        /// lies between floor(RangeMin) and floor(RangeMax) on each axis. For example, a RangeMin x
        /// of -0.2 and a RangeMax x of 1.5 give cells -1, 0 and 1.
        /// </summary>
        private List<CMAtom> GenerateAtomsInRangeForSite(CMSite site)
        {
            CMIntVector range = new CMIntVector();
            CMIntVector startInt = new CMIntVector();
            CMIntVector finishInt = new CMIntVector();

            for (int k=0; k<3; k++)
            {
                startInt[k] = (int)Math.Floor(RangeMin[k]);
                finishInt[k] = (int)Math.Floor(RangeMax[k]);
                // Cells are counted inclusively: a range from 0.0 to 1.0 floors to 0 and 1, so two
                // cells are covered on that axis.
                range[k] = 1 + finishInt[k] - startInt[k];
            }

            List<CMAtom> atomsInUnitCell = GenerateAtomsInZerothCellForSite(site);
            // Used only as the initial capacity, so the list does not regrow while every cell's
            // copies are appended.
            int totalAtomsInRange = atomsInUnitCell.Count * range.X * range.Y * range.Z;
            List<CMAtom> theAtoms = new List<CMAtom>(totalAtomsInRange);

            var cellOffset = new CMIntVector();
            // cellOffset is changed in place on each pass, but CopyAtomsFromUnitCell reads its
            // components into a new vector at entry, so each call sees the current offset.
            for (cellOffset.X = startInt.X; cellOffset.X <= finishInt.X; ++cellOffset.X)
            {
                for (cellOffset.Y = startInt.Y; cellOffset.Y <= finishInt.Y; ++cellOffset.Y)
                {
                    for (cellOffset.Z = startInt.Z; cellOffset.Z <= finishInt.Z; ++cellOffset.Z)
                    {
                        List<CMAtom> copiedAtoms = CopyAtomsFromUnitCell(atomsInUnitCell, cellOffset);
                        theAtoms.AddRange(copiedAtoms);
                    }
                }
            }
            
            // Set visibility for atoms in range
            foreach (CMAtom atom in theAtoms)
            {
                // Check if site is visible first
                if (atom.Site.Visible)
                {
                    // Copies in the edge cells can lie outside the fractional range. They stay in
                    // the list but are hidden, so whole cells are kept while only points inside
                    // RangeMin..RangeMax are shown.
                    atom.Visible = CMVectorMath.InRange(atom.FracCoordinates, RangeMin, RangeMax);
                }
                else
                {
                    atom.Visible = false;
                }
            }

            return theAtoms;
        }

        /// <summary>
        /// Filters by fractional position alone and ignores both the atom's Visible flag and its
        /// site's visibility.
        /// </summary>
        public List<CMAtom> AtomsInRange()
        {
            var retList = new List<CMAtom>();
            foreach (var atom in Atoms)
            {
                if (CMVectorMath.InRange(atom.FracCoordinates, RangeMin, RangeMax))
                {
                    retList.Add(atom);
                }
            }
            return retList;
        }

        /// <summary>
        /// Joins the per-site lists in the order of Sites and stores the total in NumAtomsInCell.
        /// Each per-site call also sets that site's NumInCell.
        /// </summary>
        private List<CMAtom> GenerateAtomsInZerothCell()
        {
            List<CMAtom> theAtoms = new List<CMAtom>();

            foreach (CMSite site in Sites)
            {
                theAtoms.AddRange(GenerateAtomsInZerothCellForSite(site));
            }
            NumAtomsInCell = theAtoms.Count;
            return theAtoms;
        }

        /// <summary>
        /// The next GetAtomsInZerothCell call then rebuilds the list from the current Sites.
        /// </summary>
        public void DiscardAtomsInZerothCell()
        {
            AtomsInZerothUnitCell = null;
        }

        /// <summary>
        /// Builds the zeroth-cell atoms lazily and returns the same cached list until it is
        /// discarded.
        /// </summary>
        protected override List<CMAtom> GetAtomsInZerothCell()
        {
            if (AtomsInZerothUnitCell == null)
            {
                AtomsInZerothUnitCell = GenerateAtomsInZerothCell();
            }
            return AtomsInZerothUnitCell;
        }

        /// <summary>
        /// Maps each visible atom back to the zeroth-cell atom of the same site whose position
        /// matches the wrapped position within MinMarchRValue. Cell atoms whose site is null or
        /// hidden are dropped first. A matched cell atom is removed from the working list, so it is
        /// returned at most once even when several visible atoms are images of it. The result
        /// follows the order of VisibleAtoms.
        /// </summary>
        protected override List<CMAtom> VisibleCellAtoms()
        {
            List<CMAtom> cellAtoms = GetAtomsInZerothCell();
            List<CMAtom> theAtoms = new List<CMAtom>();
            List<CMAtom> atomsInCell = new List<CMAtom>();

            foreach (var atom in cellAtoms)
            {
                if (atom.Site != null && atom.Site.Visible)
                {
                    atomsInCell.Add(atom);
                }
            }

            var visibleAtoms = VisibleAtoms;
            foreach (CMAtom atom in visibleAtoms)
            {
                CMVector ptInCell = CMVectorMath.InsideCell(atom.FracCoordinates);
                foreach (CMAtom cellAtom in atomsInCell)
                {
                    if (cellAtom.Site != atom.Site)
                    {
                        continue;
                    }

                    if (CMVectorMath.AreWithinTolerance(ptInCell, cellAtom.FracCoordinates, MinMarchRValue))
                    {
                        theAtoms.Add(cellAtom);
                        // The break right after Remove stops the inner enumeration before the
                        // modified list would be enumerated again.
                        atomsInCell.Remove(cellAtom);
                        break;
                    }
                }
            }
            return theAtoms;
        }

        /// <summary>
        /// Matches by reference to the site object and preserves the order of Atoms.
        /// </summary>
        public List<CMAtom> AtomsForSite(CMSite theSite)
        {
            List < CMAtom > theAtoms = new List<CMAtom>();
            foreach (CMAtom atom in Atoms)
            {
                if (atom.Site == theSite)
                {
                    theAtoms.Add(atom);
                }
            }
            return theAtoms;
         }

        /// <summary>
        /// Picks one atom per requested site whose fractional coordinates match the site's on each
        /// axis within MinMarchRValue. This is a single merge pass: sites are in ascending SiteID
        /// order and atoms in CMAtom.CompareBySite order. Atoms of a lower SiteID are skipped, and
        /// an atom of a higher SiteID ends the scan. A site with no matching atom therefore also
        /// leaves every later site unmatched, and the shortfall is logged as a warning.
        /// </summary>
        public List<CMAtom> AtomsAtSamePositionsAsSites(List<CMSite> theSites)
        {
            List<CMAtom> theAtoms = new List<CMAtom>();
            List<CMSite> sitesByID = theSites.OrderBy(s => s.SiteID).ToList();
            CMAtom[] sortedAtoms = Atoms.ToArray();
            Array.Sort(sortedAtoms, CMAtom.CompareBySite);

            int idx = 0;

            CMSite nextSite = sitesByID[idx];
            foreach (var atom in sortedAtoms)
            {
                if (atom.Site.SiteID < nextSite.SiteID)
                {
                    continue;
                }
                else if (atom.Site.SiteID > nextSite.SiteID)
                {
                    break;
                }

                // The comparison is per axis, so it tests a box rather than a sphere, and there is
                // no wrapping by whole cells. The atom must sit in the same cell as the site's
                // stored coordinates.
                if (Math.Abs(atom.FracCoordinates.X - nextSite.FracCoordinates.X) > MinMarchRValue)
                {
                    continue;
                }
                if (Math.Abs(atom.FracCoordinates.Y - nextSite.FracCoordinates.Y) > MinMarchRValue)
                {
                    continue;
                }
                if (Math.Abs(atom.FracCoordinates.Z - nextSite.FracCoordinates.Z) > MinMarchRValue)
                {
                    continue;
                }

                theAtoms.Add(atom);
                if (++idx >= sitesByID.Count)
                {
                    break;
                }
                nextSite = sitesByID[idx];
            }

            if (theAtoms.Count < theSites.Count)
            {
                Logger.Instance.Warn("WARNING: failed to match all site positions in existing atoms array!");
            }
            return theAtoms;
        }

        /// <summary>
        /// Returns false for a null or hidden site even if some of its atoms are flagged visible.
        /// </summary>
        public bool HasVisibleAtomsForSite(CMSite site)
        {
            if (site == null || !site.Visible)
            {
                return false;
            }

            return Atoms.Any(a => a.Visible && a.Site == site);
        }

        /// <summary>
        /// The index is the site's position in Sites. Dictionary.Add throws if two entries of Sites
        /// compare equal as keys.
        /// </summary>
        protected override Dictionary<CMSite, int> SiteIndicesForSites()
        {
            var indexForSite = new Dictionary<CMSite, int>();
            var idx = 0;
            foreach (var site in Sites)
            {
                indexForSite.Add(site, idx++);
            }
            return indexForSite;
        }

        /// <summary>
        /// Applies each operator in Geps, with OriginShift, to the site position and wraps the
        /// result into the cell. Any result within kMinDeltaX of a position already kept is
        /// skipped, so a site on a special position yields fewer atoms than there are operators.
        /// Each new atom copies its colour, radius and styles from the site. When ellipsoids are
        /// enabled, each atom also gets the ellipsoid's axis endpoints transformed by the same
        /// operator.
        /// </summary>
        public List<CMAtom> GenerateAtomsInZerothCellForSite(CMSite site)
        {
            CMReflectivity reflectivity = AtomReflectivity;
            List<CMAtom> theAtoms = new List<CMAtom>();

            var atomOrigFracPt = new CMVector(site.FracCoordinates.X, site.FracCoordinates.Y, site.FracCoordinates.Z);
            var tensorTransform = new CMMatrix();

            // First get probability ellipse.
            if (HasEllipsoids && site.ThermalEllipsoid != null)
            {
                // The reciprocal-to-orthogonal matrix is built with unit reciprocal lengths and
                // only the cell angles, while the direct-to-orthogonal matrix also uses A, B and
                // C.
                CMMatrix matrix_mrto = CMMatrixMath.TransformRecipToOrtho(1.0, 1.0, 1.0, Alpha, Beta, Gamma);
                CMMatrix matrix_dto = CMMatrixMath.TransformDirectToOrtho(A, B, C, Alpha, Beta, Gamma);

                // rv scales the principal axes so that the drawn surface encloses
                // EllipsoidProbability.
                double rv = CMThermalEllipsoid.CriticalValueForProbability(EllipsoidProbability);
                var ellipsoid = EditableEllipsoid(site.ThermalEllipsoid);
                tensorTransform = ellipsoid.PrincipalAxes(matrix_dto, matrix_mrto, rv);
                // Each row becomes an absolute endpoint by adding the site position. This lets the
                // symmetry operator, which includes a translation, move the endpoints exactly as
                // it moves the atom.
                tensorTransform[0] = CMVectorMath.Add(tensorTransform[0], atomOrigFracPt);
                tensorTransform[1] = CMVectorMath.Add(tensorTransform[1], atomOrigFracPt);
                tensorTransform[2] = CMVectorMath.Add(tensorTransform[2], atomOrigFracPt);
            }
            var tr = OriMat;
            foreach (CMSymmetryOperator gep in Geps)
            {
                bool dupe = false;
                CMVector symOrigFracPt = gep.TransformVector(atomOrigFracPt, OriginShift);
                CMVector symOrigInFracPt = CMVectorMath.InsideCell(symOrigFracPt);
                // delta is the lattice translation applied by wrapping. For example, a transformed
                // x of 1.25 wraps to 0.25, giving a delta x of -1. The same delta is added to the
                // axis endpoints below so they follow the atom into the cell.
                var delta = CMVectorMath.SubtractVector(symOrigInFracPt, symOrigFracPt);

                foreach (CMAtom atom in theAtoms)
                {
                    CMVector atomPosFrac = atom.FracCoordinates;
                    if (CMVectorMath.AreFractionalCoordinatesWithinTolerance(atomPosFrac, symOrigInFracPt, kMinDeltaX))
                    {
                        dupe = true;
                        break;
                    }
                }

                if (!dupe)
                {
                    var atom = CMAtom.CreateEmtpy();
                    atom.FracCoordinates = symOrigInFracPt;
                    // The Cartesian position is derived from the wrapped fractional point through
                    // OriMat.
                    atom.OrthoCoordinates = CMVectorMath.MultiplyMatrix(symOrigInFracPt, tr);
                    atom.Site = site;
                    atom.Color = site.Color;
                    atom.Radius = site.Radius;
                    atom.PlotRadius = site.PlotRadius;
                    atom.Reflectivity = reflectivity;
                    atom.Visible = true;
                    atom.PlotEllipsoidAsSphere = site.PlotEllipsoidAsSphere;
                    atom.SphereStyle = site.SphereStyle;
                    atom.EllipsoidStyle = site.EllipsoidStyle;
                    atom.PolyStyle = site.PolyStyle;

                    if (HasEllipsoids && site.ThermalEllipsoid != null)
                    {
                        var hReturned = new CMMatrix();
                        // Row j of tensorTransform is one absolute axis endpoint. It is
                        // transformed by the same operator and then shifted by delta.
                        for (int j = 0; j < 3; j++)
                        {
                            CMVector vector = new CMVector(tensorTransform[j, 0], tensorTransform[j, 1], tensorTransform[j, 2]);
                            CMVector temp = CMVectorMath.Add(gep.TransformVector(vector, OriginShift), delta);
                            hReturned[j, 0] = temp[0];
                            hReturned[j, 1] = temp[1];
                            hReturned[j, 2] = temp[2];
                        }

                        // Transposing before and after the product lets OriMat act on each
                        // endpoint row as a column vector. This gives the Cartesian endpoints in
                        // rows, while XPA keeps the fractional ones.
                        var htrans = CMMatrixMath.Transpose(hReturned);
                        var ptrans = CMMatrixMath.MultiplyMatrix(tr, htrans);
                        atom.OrthoAxes = CMMatrixMath.Transpose(ptrans);
                        atom.XPA = hReturned;
                    }
                    theAtoms.Add(atom);
                }
            }

            // Records the number of distinct positions after de-duplication, not the number of
            // operators.
            site.NumInCell = theAtoms.Count;
            return theAtoms;
        }

        /// <summary>
        /// Shifts each atom in the copy by a whole-cell offset: the fractional position and each
        /// XPA endpoint row move by the offset, and the Cartesian position and OrthoAxes are
        /// recomputed through OriMat. An offset of (1,0,-1) moves (0.25,0.5,0.1) to
        /// (1.25,0.5,-0.9).
        /// </summary>
        private List<CMAtom> CopyAtomsFromUnitCell(List<CMAtom> cellAtoms, CMIntVector cellOffset)
        {
            CMVector cellOffsetVector = new CMVector(cellOffset.X, cellOffset.Y, cellOffset.Z);
            IList<CMAtom> atomCopies = cellAtoms.Clone();
            var tr = OriMat;

            foreach (var atom in atomCopies)
            {
                var fracPointOrig = atom.FracCoordinates.Clone();
                var fracPointNew = CMVectorMath.Add(fracPointOrig, cellOffsetVector);
                atom.FracCoordinates = fracPointNew;
                atom.OrthoCoordinates = CMVectorMath.MultiplyMatrix(fracPointNew, tr);

                var origMatrix = atom.XPA;
                var newMatrix = new CMMatrix();
                newMatrix[0] = CMVectorMath.Add(origMatrix[0], cellOffsetVector);
                newMatrix[1] = CMVectorMath.Add(origMatrix[1], cellOffsetVector);
                newMatrix[2] = CMVectorMath.Add(origMatrix[2], cellOffsetVector);
                atom.XPA = newMatrix;

                CMMatrix ortho = new CMMatrix();
                ortho[0] = CMVectorMath.MultiplyMatrix(newMatrix[0], tr);
                ortho[1] = CMVectorMath.MultiplyMatrix(newMatrix[1], tr);
                ortho[2] = CMVectorMath.MultiplyMatrix(newMatrix[2], tr);
                atom.OrthoAxes = ortho;
            }
            return atomCopies.ToList();
        }

        /// <summary>
        /// True for hexagonal axes: a = b, alpha = beta = 90 and gamma = 120 degrees, each to within
        /// 0.01.
        /// </summary>
        private bool AxesAreHexagonal()
        {
            const double tolerance = 0.01;
            return Math.Abs(A - B) < tolerance && Math.Abs(Alpha - 90.0) < tolerance && Math.Abs(Beta - 90.0) < tolerance && Math.Abs(Gamma - 120.0) < tolerance;
        }

        /// <summary>
        /// Snaps any fractional coordinate within MinMarchRValue of 1/6, 1/3, 2/3 or 5/6 to that
        /// exact value, for example 0.33331 to 1/3. It does this only when the axes are hexagonal
        /// and the flag is set. The coordinates are edited on a clone, and the result is written
        /// back only if a value changed.
        /// </summary>
        private void DetectHexagonalFractions(bool autoDetectHexagonalFractions = false)
        {
            if (!AxesAreHexagonal())
                return;

            if (!autoDetectHexagonalFractions)
                return;

            double[] hexagonalFractions = { 1.0 / 6, 1.0 / 3, 2.0 / 3, 5.0 / 6 };

            // Check each site's FracCoordinates (in Sites array) for close to hex fractions
            foreach (CMSite site in Sites)
            {
                var changed = false;
                var fracCoords = site.FracCoordinates.Clone();

                for (int i =0; i < 3; i++)
                {
                    for (int j = 0; j < 4; j++)
                    {
                        double diff = Math.Abs(fracCoords[i] - hexagonalFractions[j]);
                        if (diff < MinMarchRValue)
                        {
                            fracCoords[i] = hexagonalFractions[j];
                            changed = true;
                        }
                    }
                }

                if (changed)
                    site.FracCoordinates = fracCoords;
            }
        }

        /// <summary>
        /// Folds partly occupied sites into an earlier site at the same position. A site can be
        /// merged only if the earlier site's free occupancy, 1 minus its total, can hold the later
        /// site's total. For example, an earlier site with Fe at 0.6 can take a later Ni 0.4: Ni is
        /// added as a new occupant and the later site is removed. Occupants with the same symbol
        /// have their occupancies summed instead. The earlier site takes the later site's radius
        /// and colour when the later principal occupant is larger.
        /// </summary>
        public void MergeDuplicateSites(bool autoDetectHexagonalFractions = false)
        {
            DetectHexagonalFractions(autoDetectHexagonalFractions);
            var sites = Sites.ToList();
            var numSites = sites.Count;
            var currentID = 1;
            const double kMinVFracValue = 1.0e-5f;

            // A while loop is needed because removing a site shifts the following ones down. The
            // index is not advanced after a removal, so the site that moves into that slot is
            // checked next. Index 0 has no earlier site to merge into.
            while (currentID < sites.Count)
            {
                CMSite currentSite = sites[currentID];
                bool dupe = false;

                // Sites at full occupancy are never merged away, though they can still receive
                // occupants from later sites.
                if (currentSite.TotalOccupancy > 0.9999f)
                {
                    currentID++;
                    continue;
                }

                var currentPrincipalOccupant = currentSite.PrincipalOccupant();

                for (int pull = 0; pull < currentID; pull++)
                {
                    var testSite = sites[pull];
                    var t1 = currentSite.FracCoordinates;
                    var t2 = testSite.FracCoordinates;
                    if (CMVectorMath.AreFractionalCoordinatesWithinTolerance(t1, t2, kMinVFracValue))
                    {
                        var testOcc = 1.0 - testSite.TotalOccupancy;
                        if (testOcc >= currentSite.TotalOccupancy)
                        {
                            var testPrincipalOccupant = testSite.PrincipalOccupant();
                            foreach (var cmo in currentSite.Occupants)
                            {
                                dupe = true;

                                bool nomatch = true;
                                foreach (var occupant in testSite.Occupants)
                                {
                                    if (occupant.Symbol.Equals(cmo.Symbol))
                                    {
                                        occupant.Occupancy += cmo.Occupancy;
                                        nomatch = false;
                                        break;
                                    }
                                }
                                if (nomatch)
                                {
                                    testSite.Occupants.Add((CMSiteOccupant) cmo.Clone());
                                }
                            }

                            if (currentPrincipalOccupant != null && 
                                testPrincipalOccupant != null &&
                                currentPrincipalOccupant.Occupancy > testPrincipalOccupant.Occupancy)
                            {
                                testSite.Radius = currentSite.Radius;
                                testSite.Color = currentSite.Color.Clone();
                            }

                            sites.Remove(currentSite);
                            break;
                        }
                    }
                }
                if (!dupe)
                    currentID++;
            }

            // SetSites is called only if at least one site was removed, but occupants are
            // re-sorted on every remaining site either way.
            if (sites.Count < numSites)
            {
                SetSites(sites);
            }
            foreach (var site in Sites)
            {
                site.SortOccupants();
            }
        }

        /// <summary>
        /// Recomputes ellipsoid axes for existing atoms after EllipsoidProbability changes, without
        /// regenerating their positions. For each site it regenerates the zeroth-cell atoms, whose
        /// axes now reflect the new scale. It finds the cell atom that each existing atom is an
        /// image of, shifts that atom's XPA rows by the lattice offset, and rebuilds OrthoAxes.
        /// </summary>
        public void ResetEllipsoidsAfterProbabilityChanged()
        {
            if (!HasEllipsoids)
                return;

            var orimat = OriMat;

            foreach (var site in Sites)
            {
                var atomsInCell = GenerateAtomsInZerothCellForSite(site);
                var theAtoms = AtomsForSite(site);

                foreach (var atomInRange in theAtoms)
                {
                    var ptInCell = CMVectorMath.InsideCell(atomInRange.FracCoordinates);
                    foreach (CMAtom atom in atomsInCell)
                    {
                        if (CMVectorMath.AreWithinTolerance(ptInCell, atom.FracCoordinates, MinMarchRValue))
                        {
                            // dp is the whole-cell translation from the image back to the atom.
                            // For example, an atom at (1.25,0,0) wraps to (0.25,0,0), giving dp
                            // (1,0,0).
                            var dp = CMVectorMath.SubtractVector(atomInRange.FracCoordinates, ptInCell);
                            var hReturned = atom.XPA;
                            var transf = new CMMatrix();
                            for (int j = 0; j < 3; j++)
                            {
                                transf[j] = CMVectorMath.Add(hReturned[j], dp);
                            }
                            atomInRange.XPA = transf;
                            var htrans = CMMatrixMath.Transpose(transf);
                            var ptrans = CMMatrixMath.MultiplyMatrix(orimat, htrans);
                            atomInRange.OrthoAxes = CMMatrixMath.Transpose(ptrans);
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Converts the Cartesian point to fractional coordinates with the inverse of OriMat, wraps
        /// it into the cell and appends a new site. It then adds that site's atoms in range and
        /// returns the visible atom of the new site lying within
        /// kMinOccupancyForVisualizingDisorder of the point. The result is null if no such atom is
        /// found.
        /// </summary>
        private CMAtom AddAtomToCrystal(string symbol, double occupancy, CMVector orthoPoint)
        {
            CMSite newSite = new CMSite(symbol, occupancy);
            CMColor newColor = ColorForElementSymbol(symbol);

            if (newColor != null)
            {
                newSite.Color = newColor;
            }

            CMMatrix m = CMMatrixMath.Invert(OriMat);
            CMVector fracPoint = CMMatrixMath.MultiplyVector(m, orthoPoint);
            newSite.FracCoordinates = CMVectorMath.InsideCell(fracPoint);

            var numSites = 1;
            if (Sites != null)
                numSites = Sites.Count;

            // The label uses the site count before the append. With four existing sites, symbol Fe
            // gives "Fe4"; when Sites is null the count is taken as 1.
            newSite.Label = $"{symbol}{numSites}";

            _Sites.Add(newSite);
            List<CMAtom> atomsInRange = GenerateAtomsInRangeForSite(newSite);
            AddAtoms(atomsInRange);
            // The cache is cleared so the next zeroth-cell lookup includes the new site.
            DiscardAtomsInZerothCell();

            CMAtom retAtom = null;
            foreach (var atom in Atoms)
            {
                // Is this an atom at that point
                if (!atom.Visible)
                    continue;
                if (atom.Site != newSite)
                    continue;
                if (CMVectorMath.VectorsAreWithinTolerance(orthoPoint, atom.OrthoCoordinates, kMinOccupancyForVisualizingDisorder))
                {
                    retAtom = atom;
                    break;
                }
            }

            return retAtom;
        }

        /// <summary>
        /// Builds a new combined list and passes it to SetSites rather than editing Sites in place.
        /// </summary>
        private void AddSitesToCrystal(IList<CMSite> newSites)
        {
            if (Sites != null)
            {
                var sites = Sites.ToList();
                sites.AddRange(newSites);
                SetSites(sites);
            }
            else
            {
                SetSites(newSites);
            }
        }

        /// <summary>
        /// Creates a site with a wrapped position and an element colour when one is known. It does
        /// not add the site to the crystal.
        /// </summary>
        private CMSite NewSiteInCrystalWithSymbol(string symbol, string label, CMVector fracPt)
        {
            CMSite newSite = new CMSite(symbol);
            newSite.Label = label;
            CMColor newColor = ColorForElementSymbol(symbol);

            if (newColor != null)
            {
                newSite.Color = newColor;
            }

            newSite.FracCoordinates = CMVectorMath.InsideCell(fracPt);
            return newSite;
        }

        /// <summary>
        /// Averages the centres of gravity of the datasets that report a count above zero. Datasets
        /// centred at (0,0,0) and (2,0,0) give (1,0,0). returnedPoint is left unchanged when the
        /// method returns false.
        /// </summary>
        private bool HasVisibleDatasetsCentredAt(ref CMVector returnedPoint)
        {
            int num = 0;
            CMVector origin = new CMVector(0.0, 0.0, 0.0);

            foreach (CMVolumetricDataset dataset in Datasets)
            {
                int count = 0;
                var ptmp = dataset.CentreOfGravityForOrientationMatrix(OriMat, ref count);

                if (count > 0)
                {
                    origin = CMVectorMath.Add(origin, ptmp);
                    num++;
                }
            }

            if (num > 0)
            {
                returnedPoint = CMVectorMath.CopyWithScale(origin, 1.0 / num);
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Wraps the point into the zeroth cell by a round trip through fractional coordinates. It
        /// then reports whether any cached zeroth-cell atom lies within
        /// kMinOccupancyForVisualizingDisorder of it, regardless of visibility. Reassigning orthoPt
        /// changes only the local parameter.
        /// </summary>
        public override bool FindAtomAtOrthoCoordinates(CMVector orthoPt)
        {
            CMMatrix inv;
            var ori = OriMat;
            CMMatrixMath.Invert(ori, out inv);
            var frac = CMMatrixMath.MultiplyVector(inv, orthoPt);
            frac = CMVectorMath.InsideCell(frac);
            orthoPt = CMMatrixMath.MultiplyVector(ori, frac);

            List<CMAtom> atomsInCell = GetAtomsInZerothCell();

            foreach (CMAtom atom in atomsInCell)
            {
                if (CMVectorMath.VectorDistance(atom.OrthoCoordinates, orthoPt) < kMinOccupancyForVisualizingDisorder)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Derives the reciprocal angles from cos alpha* = (cos beta cos gamma - cos alpha) / (sin
        /// beta sin gamma) and its cyclic forms, and the lengths from a* = 1 / (a sin beta* sin
        /// gamma). For a cubic cell with a = 4, all angles stay at 90 and a* is 0.25.
        /// </summary>
        public void CalculateReciprocalCell()
        {
            double alpha = Alpha.DegreesToRadians();
            double beta = Beta.DegreesToRadians();
            double gamma = Gamma.DegreesToRadians();

            // See International Tables Vol A Chapter 1.3
            AlphaStar = CMMath.RadToDeg * Math.Acos((Math.Cos(beta) * Math.Cos(gamma) - Math.Cos(alpha))
                / (Math.Sin(beta) * Math.Sin(gamma)));
            BetaStar = CMMath.RadToDeg * Math.Acos((Math.Cos(gamma) * Math.Cos(alpha) - Math.Cos(beta))
                / (Math.Sin(alpha) * Math.Sin(gamma)));
            GammaStar = CMMath.RadToDeg * Math.Acos((Math.Cos(alpha) * Math.Cos(beta) - Math.Cos(gamma))
                / (Math.Sin(alpha) * Math.Sin(beta)));

            // Sind takes degrees, so the starred angles just stored in degrees can be passed
            // straight in.
            AStar = 1.0 / (A * BetaStar.Sind() * Math.Sin(gamma));
            BStar = 1.0 / (B * GammaStar.Sind() * Math.Sin(alpha));
            CStar = 1.0 / (C * AlphaStar.Sind() * Math.Sin(beta));
        }

        /// <summary>
        /// Fills both symmetric tensors with dot products of the cell vectors. It reads AStar and
        /// AlphaStar to CStar and GammaStar, so CalculateReciprocalCell must have run after the
        /// last cell change. A cubic cell with a = 4 gives 16 on the direct diagonal, 1/16 on the
        /// reciprocal diagonal, and zeros elsewhere.
        /// </summary>
        public void CalculateMetricTensor()
        {
            double alpha = Alpha.DegreesToRadians();
            double beta = Beta.DegreesToRadians();
            double gamma = Gamma.DegreesToRadians();

            double alphaStar = AlphaStar.DegreesToRadians();
            double betaStar = BetaStar.DegreesToRadians();
            double gammaStar = GammaStar.DegreesToRadians();

            DirectMetricTensor.Matrix[0, 0] = A * A;
            DirectMetricTensor.Matrix[1, 1] = B * B;
            DirectMetricTensor.Matrix[2, 2] = C * C;

            DirectMetricTensor.Matrix[2, 1] = DirectMetricTensor.Matrix[1, 2] = B * C * Math.Cos(alpha);
            DirectMetricTensor.Matrix[0, 2] = DirectMetricTensor.Matrix[2, 0] = A * C * Math.Cos(beta);
            DirectMetricTensor.Matrix[0, 1] = DirectMetricTensor.Matrix[1, 0] = A * B * Math.Cos(gamma);

            ReciprocalMetricTensor.Matrix[0, 0] = AStar * AStar;
            ReciprocalMetricTensor.Matrix[1, 1] = BStar * BStar;
            ReciprocalMetricTensor.Matrix[2, 2] = CStar * CStar;

            ReciprocalMetricTensor.Matrix[2, 1] = ReciprocalMetricTensor.Matrix[1, 2] = BStar * CStar * Math.Cos(alphaStar);
            ReciprocalMetricTensor.Matrix[0, 2] = ReciprocalMetricTensor.Matrix[2, 0] = AStar * CStar * Math.Cos(betaStar);
            ReciprocalMetricTensor.Matrix[0, 1] = ReciprocalMetricTensor.Matrix[1, 0] = AStar * BStar * Math.Cos(gammaStar);
        }

        /// <summary>
        /// Reverses the direct metric tensor: lengths are the square roots of the diagonal, and the
        /// cosines are off-diagonal terms divided by the two lengths. For example, a diagonal of 16
        /// with entry [0,1] of -8 gives a = b = 4, cos gamma = -0.5 and gamma = 120. Every check
        /// comes before any assignment, so a false result leaves the cell unchanged.
        /// </summary>
        private bool CalculateCellFromMetricTensor(CMMatrix mt)
        {
            if (mt[0, 0] <= 0.0 || mt[1, 1] <= 0.0 || mt[2, 2] <= 0.0)
                return false;

            var na = Math.Sqrt(mt[0, 0]);
            var nb = Math.Sqrt(mt[1, 1]);
            var nc = Math.Sqrt(mt[2, 2]);

            var cosalpha = mt[2, 1] / (nb*nc);
            if (cosalpha < -1.0 || cosalpha > 1.0)
                return false;

            var cosbeta = mt[0, 2] / (na*nc);
            if (cosbeta < -1.0 || cosbeta > 1.0)
                return false;

            var cosgamma = mt[0, 1] / (na*nb);
            if (cosgamma < -1.0 || cosgamma > 1.0)
                return false;

            A = na;
            B = nb;
            C = nc;
            Alpha = CMMath.RadToDeg * Math.Acos(cosalpha);
            Beta = CMMath.RadToDeg * Math.Acos(cosbeta);
            Gamma = CMMath.RadToDeg * Math.Acos(cosgamma);

            return true;
        }

        /// <summary>
        /// Turns each visible atom of the other structure into a new site. The atom is shifted by
        /// the difference of the plot centres so the other structure's centre lands on this one's,
        /// then converted to fractional coordinates with the inverse of OriMat and wrapped. The
        /// site is mapped from the atom with its own label and cloned occupants. Bond
        /// specifications are copied before the sites are set, the crystal is regenerated and then
        /// replotted.
        /// </summary>
        public override void AddAtomsFromStructure(CMStructure otherStructure)
        {
            CMVector p1Centre = PlotCentre;
            CMVector p2Centre = otherStructure.PlotCentre;
            CMVector offset = CMVectorMath.SubtractVector(p1Centre, p2Centre);

            CMMatrix p1Mat = OriMat;
            CMMatrixMath.Invert(p1Mat, out CMMatrix p1InvMat);

            List<CMSite> sites = Sites.ToList();
            foreach (CMAtom atom in otherStructure.Atoms)
            {
                if (!atom.Visible)
                    continue;

                var orthoPtShifted = CMVectorMath.Add(atom.OrthoCoordinates, offset);
                var newSite = Mapper.Map<CMSite>(atom);
                newSite.Label = atom.LabelForAtomOrSite();
                
                var occupants = atom.OccupantsForAtomOrSite().Clone();
                newSite.Occupants = occupants.ToList();

                CMVector atomShiftedFracPt = CMMatrixMath.MultiplyVector(p1InvMat, orthoPtShifted);
                newSite.FracCoordinates = CMVectorMath.InsideCell(atomShiftedFracPt);
                sites.Add(newSite);
            }

            AddBondSpecificationsForStructure(otherStructure);

            SetSites(sites);
            Generate();
            ReplotAndUpdatePreview();
        }

        /// <summary>
        /// Adds the atom and then refreshes the surface, plot dimensions, info and preview. The
        /// returned atom may be null, as described for AddAtomToCrystal.
        /// </summary>
        public override CMAtom NewAtomWithSymbol(string symbol, double occupancy, CMVector orthoPoint)
        {
            CMAtom atom = AddAtomToCrystal(symbol, occupancy, orthoPoint);

            RequestNewSurface();
            RedimensionPlot();
            UpdateInfo();
            ReplotAndUpdatePreview();

            return atom;
        }
    }
}
