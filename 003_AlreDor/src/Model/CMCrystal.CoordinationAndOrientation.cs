/*
 * Computes coordination numbers, orientation changes, selection rotation, clusters and site labels
 * for a crystal model held in fractional coordinates and mapped to Cartesian space through OriMat.
 * Coordination counting takes each bond specification, adds its reverse, builds Cartesian points
 * of the target element over the unit cell plus a margin, and counts neighbours of each source
 * site within the distance window, accumulating into each site's CoordNum. Orientation changes go
 * through ApplyOrientationMatrix, which derives the rotation from the old and new matrices before
 * replacing OriMat, then recomputes lattice plane intercepts and notifies the main window view
 * model. RotateSelection and DefineClusterAroundPoint edit site and atom coordinates or visibility
 * and then refresh cached cell atoms or the plot.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using System.Xml.Serialization;

using AlreDor.Model;
using AlreDor.Utils;
using CMUtils;

using Application = System.Windows.Application;

namespace AlreDor.Model
{
    /// <summary>
    /// CMCrystal is the class holding the model for the complete three-dimensional crystal structure.
    /// </summary>
    /// <seealso cref="CMStructure" />
    /// <seealso cref="CMIRedBlueStereo" />
    public partial class CMCrystal : CMStructure, CMIRedBlueStereo
    {
        /// <summary>
        /// Returns Cartesian positions of every zeroth-cell atom whose site's principal element is
        /// symbol, repeated over neighbouring cells so that the unit cell plus a margin of
        /// distanceToExtend is covered; callers use it as the set of possible bond partners.
        /// </summary>
        private List<CMVector> ArrayOfPointsWithElement(string symbol, double distanceToExtend)
        {
            var zeroCellAtoms = GetAtomsInZerothCell();
            var atoms             = new List<CMAtom>();
            foreach (var atom in zeroCellAtoms)
            {
                if (atom.Site.HasPrincipalElementSymbol(symbol))
                {
                    atoms.Add(atom);
                }
            }
            // The distance is divided by the DSpacing value along each axis to get the margin in
            // fractional units; e.g. with distanceToExtend 3 and DSpacing(1,0,0) returning 5,
            // extendX is 0.6, so h runs from -1 to 1 and x is accepted from -0.6 to 1.6.
            var extendX = distanceToExtend / DSpacing(1, 0, 0);
            var extendY = distanceToExtend / DSpacing(0, 1, 0);
            var extendZ = distanceToExtend / DSpacing(0, 0, 1);
            // Ceiling makes the loop span enough whole-cell translations to reach the margin, and
            // InRange then discards the copies that lie beyond it.
            int minH = -(int)Math.Ceiling(extendX);
            int minK = -(int)Math.Ceiling(extendY);
            int minL = -(int)Math.Ceiling(extendZ);
            int maxH = (int)Math.Ceiling(extendX);
            int maxK = (int)Math.Ceiling(extendY);
            int maxL = (int)Math.Ceiling(extendZ);
            var dashFraction = new CMVector(-extendX, -extendY, -extendZ);
            var plusFraction = new CMVector(1 + extendX, 1 + extendY, 1 + extendZ);
            var resultArray = new List<CMVector> { };
            var matrix = OriMat;
            for (var hNum = minH; hNum <= maxH; hNum++)
            {
                for (var kNum = minK; kNum <= maxK; kNum++)
                {
                    for (var lNum = minL; lNum <= maxL; lNum++)
                    {
                        foreach (var atom in atoms)
                        {
                            var fracCoord = atom.FracCoordinates;
                            var shiftVector = new CMVector(hNum, kNum, lNum);
                            var resultCoord = CMVectorMath.Add(fracCoord, shiftVector);
                            if (CMVectorMath.InRange(resultCoord, dashFraction, plusFraction))
                            {
                                // OriMat maps fractional coordinates to Cartesian ones, so every
                                // returned point is already in Cartesian units.
                                var orthogonalCoord = CMMatrixMath.MultiplyVector(matrix, resultCoord);
                                resultArray.Add(orthogonalCoord);
                            }
                        }
                    }
                }
            }
            return resultArray;
        }

        /// <summary>
        /// Counts bonds from sites with fromSymbol to atoms with toSymbol in the distance window
        /// [MinDistance, MaxDistance), incrementing CoordNum once per partner found; returns true
        /// when at least one bond was counted.
        /// </summary>
        private bool UpdateCoordinationWithDirectionalBondSpecification(CMBondSpecification spec)
        {
            string fromSymbol = spec.FromSymbol;
            string toSymbol = spec.ToSymbol;
            double minDistance = spec.MinDistance;
            double maxDistance = spec.MaxDistance;
            var atoms       = ArrayOfAtomsWithElement(toSymbol, maxDistance);
            int numBonds    = 0;
            CMMatrix matrix = OriMat;
            foreach (var site in Sites)
            {
                if (site.HasPrincipalElementSymbol(fromSymbol))
                {
                    // The source site is first moved into the cell so its position matches the
                    // region covered by ArrayOfAtomsWithElement.
                    CMVector fromFracCoordinatesInBox = CMVectorMath.InsideCell(site.FracCoordinates);
                    CMVector fromOrthoCoordinatesInBox = CMVectorMath.MultiplyMatrix(fromFracCoordinatesInBox, matrix);

                    // quick test to eliminate distant atoms
                    foreach (var atom in atoms)
                    {
                        CMVector toOrthoCoordinates = atom.OrthoCoordinates;
                        // Rejecting partners whose difference on any single axis already exceeds
                        // maxDistance avoids the square root for most distant atoms, since such an
                        // atom cannot be within maxDistance.
                        if (Math.Abs(fromOrthoCoordinatesInBox.X - toOrthoCoordinates.X) > maxDistance ||
                            Math.Abs(fromOrthoCoordinatesInBox.Y - toOrthoCoordinates.Y) > maxDistance ||
                            Math.Abs(fromOrthoCoordinatesInBox.Z - toOrthoCoordinates.Z) > maxDistance)
                        {
                            continue;
                        }
                        var distance = CMVectorMath.VectorDistance(fromOrthoCoordinatesInBox, toOrthoCoordinates);
                        if (distance >= minDistance && distance < maxDistance)
                        {
                            // A partner that belongs to the same site and lies closer than
                            // kMinOccupancyForVisualizingDisorder is skipped, so a site does not
                            // count its own position as a bond.
                            if (distance < kMinOccupancyForVisualizingDisorder && site == atom.Site)
                            {
                                continue;
                            }
                            numBonds++;
                            site.CoordNum++;
                        }
                    }
                }
            }
            return numBonds > 0;
        }

        /// <summary>
        /// Recomputes CoordNum for all sites from scratch for the given specifications; with null
        /// or no specifications every site is left at zero.
        /// </summary>
        private void CalculateCoordinationNumbersForBondSpecifications(IEnumerable<CMBondSpecification> specs)
        {
            // Counts are reset before the empty check so stale values never survive a
            // recalculation.
            foreach (var site in Sites) site.CoordNum = 0;
            if (specs == null || specs.Count() == 0) return;

            // also need reverse specs;

            var reverseSpecs = new List<CMBondSpecification>();
            // Each spec is kept and, when its two symbols differ, a swapped clone is added, so
            // both ends gain counts; e.g. an O to Si spec yields O to Si and Si to O, while an O
            // to O spec is kept once.
            foreach (var spec in specs)
            {
                reverseSpecs.Add(spec);
                if (spec.FromSymbol.Equals(spec.ToSymbol)) continue;
                var revSpec      = spec.Clone() as CMBondSpecification;
                revSpec.FromSymbol = spec.ToSymbol;
                revSpec.ToSymbol   = spec.FromSymbol;
                reverseSpecs.Add(revSpec);
            }

            foreach (var spec in reverseSpecs)
            {
                string symbol1 = spec.FromSymbol;
                string symbol2 = spec.ToSymbol;
                double minDistance = spec.MinDistance;
                double maxDistance = spec.MaxDistance;
                var sitesWithX1   = ArrayOfSitesWithElementSymbol(symbol1);

                if (sitesWithX1.Count == 0)
                {
                    continue;
                }
                // maxDistance is used as the margin so every partner within bonding distance of a
                // site inside the cell is present among the points.
                var pointsWithX2 = ArrayOfPointsWithElement(symbol2, maxDistance);
                int numTurboAtoms = pointsWithX2.Count;
                if (numTurboAtoms == 0)
                {
                    continue;
                }
                // TurboAtom elements are written in place through the array index; the points are
                // cloned so the search works on its own copies.
                var turboAtoms = new TurboAtom[numTurboAtoms];
                int k = 0;
                foreach (var p in pointsWithX2)
                {
                    turboAtoms[k++].orthoCoordinates = p.Clone();
                }
                // Three index arrays are sorted by x, y and z, and the inverse maps give for each
                // point its rank in the y and z orders; TurboBoxAtoms receives these and fills
                // sortedIndices with candidates near the source, returning their count.
                int[] sortX = new int[numTurboAtoms];
                int[] sortY = new int[numTurboAtoms];
                int[] sortZ = new int[numTurboAtoms];
                for (int n = 0; n < numTurboAtoms; n++) sortX[n] = sortY[n] = sortZ[n] = n;
                // The comparers return 0 on equal coordinates, so points sharing a coordinate may
                // appear in either order within a sort.
                Array.Sort(sortX, (index1, index2) =>
                {
                    if (turboAtoms[index1].orthoCoordinates.X > turboAtoms[index2].orthoCoordinates.X)
                        return 1;
                    else if (turboAtoms[index1].orthoCoordinates.X < turboAtoms[index2].orthoCoordinates.X)
                        return -1;
                    return 0;
                });
                Array.Sort(sortY, (index1, index2) =>
                {
                    if (turboAtoms[index1].orthoCoordinates.Y > turboAtoms[index2].orthoCoordinates.Y)
                        return 1;
                    else if (turboAtoms[index1].orthoCoordinates.Y < turboAtoms[index2].orthoCoordinates.Y)
                        return -1;
                    return 0;
                });
                Array.Sort(sortZ, (index1, index2) =>
                {
                    if (turboAtoms[index1].orthoCoordinates.Z > turboAtoms[index2].orthoCoordinates.Z)
                        return 1;
                    else if (turboAtoms[index1].orthoCoordinates.Z < turboAtoms[index2].orthoCoordinates.Z)
                        return -1;
                    return 0;
                });
                int[] inverseSortY = new int[numTurboAtoms];
                int[] inverseSortZ = new int[numTurboAtoms];
                for (int n = 0; n < numTurboAtoms; n++)
                {
                    inverseSortY[sortY[n]] = n;
                    inverseSortZ[sortZ[n]] = n;
                }
                // Sites are processed in parallel; the sorted arrays and turboAtoms are only read,
                // and each iteration writes only the CoordNum of the site it was given.
                Parallel.ForEach(sitesWithX1, site =>
                {
                    CMVector inBoxFracCoordinates   = CMVectorMath.InsideCell(site.FracCoordinates);
                    CMVector fromOrthoCoordinates = CMMatrixMath.MultiplyVector(OriMat, inBoxFracCoordinates);
                    // Each iteration has its own sortedIndices buffer, sized for the case where
                    // every point is a candidate.
                    var sortedIndices               = new int[numTurboAtoms];
                    int num = TurboBoxAtoms(fromOrthoCoordinates, maxDistance, turboAtoms, sortX, sortY, sortZ, inverseSortY, inverseSortZ, numTurboAtoms, sortedIndices);
                    int   count = 0;
                    for (int i = 0; i < num; i++)
                    {
                        int p = sortedIndices[i];
                        TurboAtom p2 = turboAtoms[p];
                        double distance = CMVectorMath.VectorDistance(fromOrthoCoordinates, p2.orthoCoordinates);
                        // Candidates are filtered by exact distance; this path accepts the closed
                        // window [minDistance, maxDistance], including both ends.
                        if (distance < minDistance || distance > maxDistance)
                        {
                            continue;
                        }
                        // Any point closer than kMinOccupancyForVisualizingDisorder is treated as
                        // the site itself and not counted.
                        if (distance < kMinOccupancyForVisualizingDisorder)
                        {
                            continue;
                        }
                        count++;
                    }
                    // Counts add to the existing value because the same site may be the source of
                    // several specifications in the list.
                    site.CoordNum += count;
                });
            }
        }

        /// <summary>
        /// Fills the spec's Min and Max BondsFrom and BondsTo by running the coordination count for
        /// this spec alone, while leaving every site's existing CoordNum unchanged afterwards.
        /// </summary>
        public override void CalculateCoordinationRangeWithBondSpecification(CMBondSpecification inputSpec)
        {
            // Int32.MaxValue and 0 act as start values for the running minimum and maximum; if no
            // site matches a symbol, its minimum stays Int32.MaxValue and its maximum stays 0.
            inputSpec.MinBondsTo     = inputSpec.MinBondsFrom = Int32.MaxValue;
            inputSpec.MaxBondsTo     = inputSpec.MaxBondsFrom = 0;
            // Current counts are saved in Sites order and written back by index in the loop below,
            // so Sites must not change in number or order in between.
            int[] coordNums = Sites.Select(s => s.CoordNum).ToArray();
            foreach (var s in Sites) s.CoordNum = 0;
            CalculateCoordinationNumbersForBondSpecifications(new CMBondSpecification[] { inputSpec });
            string symbol1 = inputSpec.FromSymbol;
            string symbol2 = inputSpec.ToSymbol;
            int index = 0;
            foreach (var site in Sites)
            {
                int coordNum = site.CoordNum;
                // A site matching the from symbol is only counted on the from side because of the
                // else branch.
                if (site.HasPrincipalElementSymbol(symbol1))
                {
                    if (coordNum < inputSpec.MinBondsFrom) inputSpec.MinBondsFrom = coordNum;
                    if (coordNum > inputSpec.MaxBondsFrom) inputSpec.MaxBondsFrom = coordNum;
                }
                else if (site.HasPrincipalElementSymbol(symbol2))
                {
                    if (coordNum < inputSpec.MinBondsTo) inputSpec.MinBondsTo = coordNum;
                    if (coordNum > inputSpec.MaxBondsTo) inputSpec.MaxBondsTo = coordNum;
                }
                site.CoordNum = coordNums[index++];
            }
            // With identical symbols only the from branch ever runs, so the to range is copied
            // from it.
            if (inputSpec.FromSymbol.Equals(inputSpec.ToSymbol))
            {
                inputSpec.MinBondsTo = inputSpec.MinBondsFrom;
                inputSpec.MaxBondsTo = inputSpec.MaxBondsFrom;
            }
            inputSpec.HasPreview = true;

        }

        /// <summary>
        /// Returns oriMat multiplied by the inverse of the current OriMat, i.e. the rotation R with
        /// R times the current matrix equal to oriMat; it must be called before OriMat is replaced.
        /// </summary>
        private CMMatrix RotationMatrixWithOrientationMatrix(CMMatrix oriMat)
        {
            var matrix = OriMat;
            CMMatrixMath.Invert(matrix, out var matrix2);
            var matrix5 = CMMatrixMath.MultiplyMatrix(oriMat, matrix2);
            return matrix5;
        }

        /// <summary>
        /// Applies a new orientation matrix, recalculates the lattice plane intercepts and
        /// notifies the main window of the rotation.
        /// </summary>
        /// <param name="newOriMat">new orientation matrix</param>
        /// <param name="updateViewDn">whether to update the view direction</param>
        /// <param name="allowCache">whether cached data may be used</param>
        public override void ApplyOrientationMatrix(CMMatrix newOriMat, bool updateViewDn, bool allowCache = true)
        {
            var originalOriMat = OriMat;
            // An unchanged matrix returns early, so no intercepts are recomputed and no
            // notification is sent.
            if (CMMatrixMath.AreEqual(newOriMat, originalOriMat)) return;
            // The rotation is taken here, while OriMat still holds the old orientation, because
            // the base call below replaces it.
            var rotationMatrix = RotationMatrixWithOrientationMatrix(newOriMat);

            base.ApplyOrientationMatrix(newOriMat, updateViewDn, allowCache);

            foreach (var plane in LatticePlanes)
            {
                plane.CalculateIntercepts(newOriMat, RangeMin, RangeMax);
            }

            UpdateDepthFadingRange();
            // send to the parent window directly:
            Application.Current.Dispatcher.Invoke(() => {
                if (Application.Current.MainWindow != null)
                    if(Application.Current.MainWindow.DataContext is ViewModel.VMMainWindow vmMainWindow)
                        vmMainWindow.OrientationChanged(this,rotationMatrix);},
                DispatcherPriority.Send);
        }

        /// <summary>
        /// ViewDn is assigned here and false is passed as updateViewDn when the new orientation for
        /// viewVec is applied.
        /// </summary>
        public override void SetViewDirectionWithLatticeVector(CMVector viewVec)
       {
            ViewDn = viewVec;
            var newMat = CMMatrixMath.OrientationMatrixWithViewDirection(DirectMetricTensor, viewVec);
            ApplyOrientationMatrix(newMat, false, true);
            ReplotAndUpdatePreview();
        }

        /// <summary>
        /// Same as the one-vector overload, but the orientation is built so vertVec fixes the
        /// rotation about the view direction.
        /// </summary>
        public override void SetViewDirectionWithLatticeVector(CMVector viewVec, CMVector vertVec)
        {
            ViewDn = viewVec;
            var newMat = CMMatrixMath.OrientationMatrixWithVertical(DirectMetricTensor, viewVec, vertVec);
            ApplyOrientationMatrix(newMat, false, true);
            ReplotAndUpdatePreview();
        }

        /// <summary>
        /// Converts plane indices to their normal lattice vector through DirectMetricTensor, views
        /// along it, then applies Rotate(-90, 0, 0) and CompleteRotation before replotting.
        /// </summary>
        public void ViewLatticePlaneIndicesHorizontally(CMVector indices)
        {
            var planeNormal = CMVectorMath.LatticeVectorFromPlane(indices, DirectMetricTensor);
            ViewDn = planeNormal;
            var newMat = CMMatrixMath.OrientationMatrixWithViewDirection(DirectMetricTensor, planeNormal);
            ApplyOrientationMatrix(newMat, false, true);
            Rotate(-90, 0, 0);
            CompleteRotation();
            ReplotAndUpdatePreview();
        }

        /// <summary>
        /// Rotates the selected atoms about the selection centre in Cartesian space, writes the
        /// resulting fractional positions back to their sites, and moves every other atom of the
        /// same site by the same fractional shift.
        /// </summary>
        public override void RotateSelection(float xDegrees, float yDegrees, float zDegrees)
        {
            var rot = CMMatrixMath.MatrixForRotation(xDegrees, yDegrees, zDegrees);
            var ori = OriMat;
            // The inverse maps Cartesian positions back to fractional ones; without it no new
            // coordinates can be derived, so the method stops after a warning.
            if (!CMMatrixMath.Invert(ori, out var inv))
            {
                Logger.Instance.Warn("error inverting orientation matrix");
                return;
            }

            CMVector cen      = CentreOfSelection();

            CMMatrix fromOrtho = null;
            CMMatrix toOrtho = null;
            double   rCrit   = 0;

            // The transforms and critical value are needed only when principal axes of anisotropic
            // ellipsoids have to be recomputed.
            if (HasEllipsoids)
            {
                fromOrtho = CMMatrixMath.TransformRecipToOrtho(1, 1, 1, Alpha, Beta, Gamma);
                toOrtho   = CMMatrixMath.TransformDirectToOrtho(A, B, C, Alpha, Beta, Gamma);
                rCrit     = CMThermalEllipsoid.CriticalValueForProbability(EllipsoidProbability);
            }

            // The selection is copied to a list before atoms are modified.
            foreach (CMAtom atom in SelectedAtoms.ToList())
            {
                CMSite site = atom.Site;
                if (site == null)
                {
                    Logger.Instance.WarnFormat("Error: invalid site for atom {0}", atom.LabelForAtomOrSite());
                    return;
                }
                else
                {
                    // rotate site frac coords
                    CMVector oldFracCoords = atom.FracCoordinates;
                    // Coordinates are taken relative to the centre so the rotation turns the atom
                    // about the selection centre rather than the origin.
                    CMVector oldOrthoCoords = CMVectorMath.SubtractVector(atom.OrthoCoordinates, cen);
                    CMVector xformed = CMMatrixMath.MultiplyVector(rot, oldOrthoCoords);
                    atom.OrthoCoordinates = CMVectorMath.Add(xformed, cen);
                    CMVector fracPos = CMMatrixMath.MultiplyVector(inv, atom.OrthoCoordinates);
                    // shift is the fractional change of this atom, later applied to all atoms
                    // generated from the same site.
                    CMVector shift = CMVectorMath.SubtractVector(fracPos, oldFracCoords);
                    CMVector newFracCoord = new CMVector();
                    // Each component of the site's new position is passed through
                    // MathExtension.Modf before being stored on the site.
                    newFracCoord.X = MathExtension.Modf(fracPos.X);
                    newFracCoord.Y = MathExtension.Modf(fracPos.Y);
                    newFracCoord.Z = MathExtension.Modf(fracPos.Z);
                    site.FracCoordinates = newFracCoord;
                    CMThermalEllipsoid ellipsoid = site.ThermalEllipsoid;
                    CMMatrix oldPa = null;
                    if (ellipsoid != null)
                    {
                        if (ellipsoid.IsAnisotropic)
                        {
                            CMThermalEllipsoid editable = EditableEllipsoid(ellipsoid);
                            oldPa = editable.PrincipalAxes(toOrtho, fromOrtho, rCrit);
                        }
                        else
                        {
                            // For ellipsoids that are not anisotropic the stored axis ends in XPA
                            // are shifted, taken to Cartesian space, made relative to the atom,
                            // rotated and taken back to fractional space.
                            oldPa = atom.XPA;
                            for (int i = 0; i < 3; i++)              // rotate principal axes
                            {
                                oldPa[i] = CMVectorMath.Add(atom.XPA[i], shift);
                                CMVector of = CMMatrixMath.MultiplyVector(ori, oldPa[i]);
                                of = CMVectorMath.SubtractVector(of, atom.OrthoCoordinates);
                                CMVector p = CMMatrixMath.MultiplyVector(rot, of);
                                oldPa[i] = CMMatrixMath.MultiplyVector(inv, p);
                            }
                        }
                    }
                    // update atoms that correspond to this site

                    foreach (CMAtom at in Atoms)
                    {
                        // Every atom of the same site, selected or not, gets the same shift so all
                        // copies of a site stay consistent.
                        if (at.Site == site)                     // translate atom frac coords by same amounts
                        {
                            CMVector atomFrac = at.FracCoordinates;
                            atomFrac = CMVectorMath.Add(atomFrac, shift);
                            at.FracCoordinates = atomFrac;
                            at.OrthoCoordinates = CMMatrixMath.MultiplyVector(ori, atomFrac);
                            if (ellipsoid != null)
                            {
                                var newPa = new CMMatrix();
                                // Each row of the new axes matrix is an axis end point in
                                // fractional coordinates, formed by adding the axis row to the
                                // atom position.
                                newPa[0] = CMVectorMath.Add(atomFrac, oldPa[0]);
                                newPa[1] = CMVectorMath.Add(atomFrac, oldPa[1]);
                                newPa[2] = CMVectorMath.Add(atomFrac, oldPa[2]);
                                // Transposing, multiplying by OriMat and transposing back converts
                                // each row from fractional to Cartesian coordinates.
                                CMMatrix xT = CMMatrixMath.Transpose(newPa);
                                CMMatrix xO = CMMatrixMath.MultiplyMatrix(ori, xT);
                                at.OrthoAxes = CMMatrixMath.Transpose(xO);
                                at.XPA = newPa;
                            }
                        }
                    }
                }
            }
            // Site coordinates have changed, so the zeroth-cell atoms that
            // ArrayOfPointsWithElement reads through GetAtomsInZerothCell are discarded.
            DiscardAtomsInZerothCell();
        }

		// The simplest lattice direction nearest the vertical: indices up to <111> (h²+k²+l² ≤ 3)
		private CMVector BestLatticeVectorForAutoRotation()
		{
			// With 3 as the limit the candidates are the directions of the 100, 110 and 111
			// families.
			return MostVerticalLatticeVectorToN(3);
		}

		public override CMVector MostVerticalAxis()
		{
			return BestLatticeVectorForAutoRotation();
		}

		public CMVector MostVerticalLatticeVectorToN(int nMax)
		{
			return MostVerticalDirectionToN(nMax, true);
		}

		public CMVector MostVerticalPlaneNormalToN(int nMax)
		{
			return MostVerticalDirectionToN(nMax, false);
		}

		/// <summary>
		/// Tries every nonzero index triple with h squared plus k squared plus l squared at most
		/// nMax, maps it to Cartesian space with OriMat, and returns the triple whose axis makes
		/// the smallest angle with (0,1,0); the indices are returned even when they describe a
		/// plane.
		/// </summary>
		public CMVector MostVerticalDirectionToN(int nMax, bool isLatticeVector)
		{
			int nMin = nMax;
			CMMatrix matrix = OriMat;
			CMMatrix dMatInverse = DirectMetricTensor;
			CMVector someVertical = new CMVector(0, 1, 0);
			CMVector result = someVertical;
			double minAngle = Double.MaxValue;
		    // The sum of squares filter below is what limits the candidates; e.g. with nMax 3 no
		    // index beyond 1 in magnitude passes, since 2 squared is 4.
		    for (int h = -nMin; h <= nMin; h++)
		    {
		        for (int k = -nMin; k <= nMin; k++)
		        {
		            for (int l = -nMin; l <= nMin; l++)
		            {
		                if (h==0 && k==0 && l==0) continue;
						if (h*h + k*k + l*l > nMax) continue;
		                var index = new CMVector(h, k, l);
		                CMVector dirVector;
						if (isLatticeVector) dirVector = index;
						else                 dirVector = CMVectorMath.LatticeVectorFromHKL(h, k, l, dMatInverse);
                        CMVector cameraAxisVector = CMMatrixMath.MultiplyVector(matrix, dirVector);
                        double included = CMVectorMath.VectorsIncludedAngle(someVertical,cameraAxisVector);
                        // An angle of 150 degrees becomes 30, so an axis pointing down competes
                        // equally with one pointing up.
                        if (included > 90) included = 180 - included;         // the opposite direction counts as well
		                // The strict comparison keeps the first triple found when two make the
		                // same angle; if nMax is below 1 no triple qualifies and (0,1,0) is
		                // returned.
		                if(included<minAngle)
		                {	
		                	minAngle=included;
		                    result = index;
		                }
		            }
		        }
		    }
			return result;
        }

        /// <summary>
        /// Centres a cluster on the first site whose label equals label; if no site matches,
        /// nothing changes.
        /// </summary>
        public override void DefineClusterAroundAtomOrSiteWithLabel(string label, double rMin, double rMax)
        {
            bool found = false;
            CMVector fracCoordinatesCen = new CMVector();
            foreach (var s in Sites) if (s.Label.Equals(label))
            {
                fracCoordinatesCen = s.FracCoordinates;
                found            = true;
                break;
            }
            if (!found) return;
            DefineClusterAroundPoint(fracCoordinatesCen, rMin, rMax);
        }

        /// <summary>
        /// Generates the lattice in a box around the centre, then shows only atoms whose distance
        /// from it lies in [rMin, rMax], selects the centre atom itself, and limits visible dataset
        /// voxels to the same shell.
        /// </summary>
        public override void DefineClusterAroundPoint(CMVector fracCoordinatesCen, double rMin, double rMax)
        {
            CMMatrix matrix = OriMat;
            CMVector myOrthoCoordinate = CMMatrixMath.MultiplyVector(matrix, fracCoordinatesCen);
            CMMatrix dMatInverse = DirectMetricTensor;
            var outputFracCoordinates = new CMVector();
            var vectorX = CMVectorMath.LatticeVectorFromHKL(1, 0, 0, dMatInverse);
            var someXAxis = new CMVector(1, 0, 0);
            double angleX1 = CMVectorMath.IncludedAngle(someXAxis, vectorX);
            // rMax is turned into a fractional half width per axis by dividing by the cell edge
            // and the cosine of the angle between that axis and the lattice vector for its index;
            // e.g. rMax 10, A 5 and an angle of 0 give 2 cells each side on x.
            outputFracCoordinates.X = rMax / (A * Math.Cos(CMMath.DegToRad * angleX1));
            var vectorY = CMVectorMath.LatticeVectorFromHKL(0, 1, 0, dMatInverse);
            var someYAxis = new CMVector(0, 1, 0);
            double angleY1 = CMVectorMath.IncludedAngle(someYAxis, vectorY);
            outputFracCoordinates.Y = rMax / (B * Math.Cos(CMMath.DegToRad * angleY1));
            var vectorZ = CMVectorMath.LatticeVectorFromHKL(0, 0, 1, dMatInverse);
            var someZAxis = new CMVector(0, 0, 1);
            double angleZ1 = CMVectorMath.IncludedAngle(someZAxis, vectorZ);
            outputFracCoordinates.Z = rMax / (C * Math.Cos(CMMath.DegToRad * angleZ1));
            RangeMin = CMVectorMath.SubtractVector(fracCoordinatesCen, outputFracCoordinates);
            RangeMax = CMVectorMath.Add(fracCoordinatesCen, outputFracCoordinates);
            GenerateLatticeInRange();
            foreach (var atom in Atoms)
            {
                CMVector orthoCoordinates = atom.OrthoCoordinates;
                var distance      = CMVectorMath.VectorDistance(orthoCoordinates, myOrthoCoordinate);
                // An atom closer than kMinOccupancyForVisualizingDisorder is taken to be at the
                // centre, so it is always shown and selected.
                if (distance < kMinOccupancyForVisualizingDisorder)
                {
                    atom.Visible  = true;
                    atom.Selected = true;
                }
                else
                {
                    atom.Selected = false;
                    atom.Visible = (distance <= rMax && distance >= rMin);
                }
            }
            foreach (var dset in Datasets.Where(d => d.Visible))
            {
                dset.ShowVoxelsAroundPoint(myOrthoCoordinate, rMin, rMax, matrix);
            }
            // The plot is recentred on the remaining atoms and the cell frame is hidden, since the
            // cluster does not follow cell boundaries.
            PlotCentre = CentreOfGravity();
            CellFrame.Show=false;
            RedimensionPlot();
            ReplotAndUpdatePreview();
            UpdateInfo();
        }

        /// <summary>
        /// Returns one entry per site in Sites order, with an empty string for a null or empty
        /// label, so positions match the site order.
        /// </summary>
        public override IEnumerable<string> SiteLabels()
        {
            var list = new List<string>(Sites.Count);
            foreach (var s in Sites)
            {
                if (!String.IsNullOrEmpty(s.Label)) list.Add(s.Label);
                else                                list.Add("");
            }
            return list;
        }

        public override string FirstSiteLabel()
        {
            // FirstOrDefault returns null when Sites is empty, and null is then returned as the
            // label.
            return Sites.FirstOrDefault()?.Label;
        }

        /// <summary>
        /// Relabels sites as element symbol plus a running number per element in Sites order, using
        /// the first occupant's symbol; e.g. sites of O, Si and O become O1, Si1 and O2.
        /// </summary>
        public override void GenerateUniqueSiteLabels()
        {
            var symbols = ArrayOfElementSymbols().ToList();
            int numSymbols  = symbols.Count();
            if (numSymbols == 0) return;
            var symbolCount = new List<int>(numSymbols);
            for (int i = 0; i < numSymbols; i++) symbolCount.Add(0);
            foreach (var site in Sites)
            {
                var occ = site.Occupants.First();
                var sym = occ.Symbol;
                var num = symbols.IndexOf(sym);
                // A site whose first occupant's symbol is not in the symbol list keeps its current
                // label.
                if (num == -1) continue;
                int count = symbolCount[num];
                site.Label = String.Format(CultureInfo.InvariantCulture, "{0}{1}", sym, 1+count);
                count++;
                symbolCount[num] = count;
            }
        }

        /// <summary>
        /// Gets sites as dictionary keys and their unique labels as values.
        /// </summary>
        /// <returns>The map unique labels to sites.</returns>
        private Dictionary<CMSite, string> MapUniqueLabelsToSites()
        {
            // Sites are sorted by label so equal labels lie next to each other; each run of equal
            // labels is handled when the run ends.
            var retDict = new Dictionary<CMSite, string>();
            CMSite[] sitesArray = Sites.ToArray();
            Array.Sort(sitesArray, CMAtomDescriptor.CompareByLabel);

            var duplicateSites = new List<CMSite>();
            int numElements = sitesArray.Length;
            var firstSite = sitesArray.First();
            // The first site of each run keeps its label; later members are gathered in
            // duplicateSites.
            var selfLabel = firstSite.LabelWithoutSpaces();
            retDict[firstSite] = selfLabel;
            for (int iSite = 1; iSite < numElements; iSite++)
            {
                var nextSite = sitesArray[iSite];
                var label = nextSite.LabelWithoutSpaces();
                bool isUnique = false;
                // isUnique is true here when the label repeats the previous one, i.e. the site is
                // a duplicate.
                if (label.Equals(selfLabel))
                {
                    duplicateSites.Add(nextSite);
                    isUnique = true;
                }
                // The run is closed when a different label appears or the last site is reached; in
                // the latter case a final duplicate first gets the plain label and is then
                // overwritten below.
                if(!isUnique || (iSite == (numElements -1)))
                {
                    retDict[nextSite] = label;
                    if (duplicateSites.Count > 0)
                    {
                        var result = selfLabel;
                        result += "_";
                        // find the other labels that are possibly same so that we don't misrepresent
                        var otherLabels = new List<string>();
                        // Following sorted labels already starting with the label plus underscore
                        // are collected so new names do not clash with them; the scan stops at the
                        // first label without that prefix.
                        for (int jSite = iSite; jSite < numElements; jSite++)
                        {
                            var site  = sitesArray[jSite];
                            if (site.LabelWithoutSpaces().StartsWith(result))
                            {
                                otherLabels.Add(site.LabelWithoutSpaces());
                            }
                            else
                            {
                                break;
                            }
                        }
                        int nextLetter = 1;
                        // Duplicates are numbered from 1 and any number already taken is skipped;
                        // e.g. labels C1, C1, C1 and O1 map the second and third C1 sites to C1_1
                        // and C1_2.
                        foreach (var site in duplicateSites)
                        {
                            string newLabel = null;
                            do
                            {
                                newLabel = String.Format(CultureInfo.InvariantCulture, "{0}{1}", result, nextLetter++);
                            } while (otherLabels.Contains(newLabel));
                            retDict[site] = newLabel;
                        }
                        duplicateSites.Clear();
                    }
                    selfLabel = label;
                }
            }
            return retDict;
        }
    }
}
