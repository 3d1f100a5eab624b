/*
 * Builds a periodic map of the distance from each voxel to the nearest atom surface over a block
 * of a crystal cell, and merges nearby sites of the same element. DistanceMap gathers the cell
 * atoms and their copies in the 26 neighbouring cells into one flat array of centres. It hands
 * that array and the grid settings to a DistanceMapScan, then runs ScanVoxel once per voxel in
 * parallel. Each call writes only its own slot of inputData, and a cancel request stops the loop
 * so DistanceMap returns null. SiteMerge groups each element's sites greedily by distance and
 * appends one combined site per group to that element's output list.
 */
using AlreDor.Services;
using CMUtils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace AlreDor.Model
{
    public partial class CMCrystal : CMStructure, CMIRedBlueStereo
    {
        private sealed partial class DistanceMapScan
        {
            public CMIProgressManager progressManager;
            public CMIntVector numVoxels;
            public CMVector deltaRange;
            public CMVector rangeMin;
            public CMMatrix oriMat;
            public int numCellAtoms;
            public CMAtomCentre[] atomCentres;
            public double[] inputData;
            public int factorProgress;

            internal void ScanVoxel(int iVoxel, ParallelLoopState loopState)
            {
                bool isCancelled = progressManager != null && progressManager.IsCancel();
                if (!isCancelled)
                {
                    // The point for this voxel on a unit box is stretched by deltaRange and
                    // shifted by rangeMin. With rangeMin 0.25 and rangeMax 0.75, a unit value of
                    // 0.5 lands at fractional 0.5 (0.5 × 0.5 + 0.25).
                    CMVector point = CMVolumetricDataset.PointForVoxelNumber(iVoxel, numVoxels, new CMVector(), new CMVector(1d, 1d, 1d));
                    for (int axis = 0; axis < 3; axis++)
                    {
                        point[axis] = point[axis] * deltaRange[axis];
                        point[axis] = point[axis] + rangeMin[axis];
                    }

                    // Distances are measured in Cartesian space, so the point goes through the
                    // same oriMat that produced the atom centres' orthoCoordinates.
                    CMVector orthoPoint = CMMatrixMath.MultiplyVector(oriMat, point);
                    // If there are no centres, the voxel keeps double.MaxValue.
                    double minDistance = double.MaxValue;
                    for (int iAtom = 0; iAtom < numCellAtoms; iAtom++)
                    {
                        double distance = CMVectorMath.VectorDistance(orthoPoint, atomCentres[iAtom].orthoCoordinates);
                        // Subtracting the radius measures to the sphere surface, so a point 1.0
                        // from a centre of radius 1.5 gets -0.5.
                        distance -= atomCentres[iAtom].radius;
                        if (distance < minDistance)
                        {
                            minDistance = distance;
                        }
                    }

                    inputData[iVoxel] = minDistance;
                    // With 1,000,000 voxels, factorProgress is 10,000, so progress is reported at
                    // voxels 0, 10,000 and so on, about 100 times over the scan.
                    if (iVoxel % factorProgress == 0)
                    {
                        progressManager?.SetProgress(100);
                    }
                }
                else
                {
                    // This branch runs only when progressManager is non-null and reports a cancel.
                    // Stopping the loop leaves it incomplete, which DistanceMap turns into a null
                    // result.
                    progressManager.Cancel();
                    loopState.Stop();
                }
            }
        }

        /// <summary>
        /// For each voxel of the fractional range rangeMin..rangeMax, the distance in Angstroms from
        /// the voxel to the surface of the nearest atom (negative inside an atom). The atoms of the
        /// cell and their images in the neighbouring cells are measured, so the map is periodic.
        /// Hidden sites count as voids when treatHiddenSitesAsVoids is set. Returns null when
        /// cancelled.
        /// </summary>
        private double[] DistanceMap(CMIntVector numVoxels, CMVector rangeMin, CMVector rangeMax, bool treatHiddenSitesAsVoids,
                                     bool useVanDerWaalsRadii, CMIProgressManager progressManager)
        {
            List<CMAtom> cellAtoms = treatHiddenSitesAsVoids ? VisibleCellAtoms() : GetAtomsInZerothCell();
            CMMatrix oriMat = OriMat;

            List<CMAtomCentre> centres = new List<CMAtomCentre>();
            foreach (CMAtom atom in cellAtoms)
            {
                // The radius is chosen once per atom and shared by all 27 of its copies.
                double radius = useVanDerWaalsRadii ? atom.VanDerWaalsRadius() : atom.Radius;
                // Shifting the fractional coordinates by -1, 0 and +1 on each axis adds 27 centres
                // per atom. This lets a voxel near a cell face see atoms just across it.
                for (int u = -1; u <= 1; u++)
                {
                    for (int v = -1; v <= 1; v++)
                    {
                        for (int w = -1; w <= 1; w++)
                        {
                            CMAtomCentre centre = new CMAtomCentre();
                            centre.fracCoordinates = new CMVector(atom.FracCoordinates.X + u, atom.FracCoordinates.Y + v, atom.FracCoordinates.Z + w);
                            centre.orthoCoordinates = CMMatrixMath.MultiplyVector(oriMat, centre.fracCoordinates);
                            centre.radius = radius;
                            centres.Add(centre);
                        }
                    }
                }
            }

            int numTotalVoxels = numVoxels.X * numVoxels.Y * numVoxels.Z;
            DistanceMapScan scan = new DistanceMapScan();
            scan.progressManager = progressManager;
            scan.numVoxels = numVoxels;
            scan.rangeMin = rangeMin;
            scan.deltaRange = new CMVector(rangeMax.X - rangeMin.X, rangeMax.Y - rangeMin.Y, rangeMax.Z - rangeMin.Z);
            scan.oriMat = oriMat;
            scan.atomCentres = centres.ToArray();
            // numCellAtoms holds the number of centres, 27 per cell atom, not the number of atoms.
            scan.numCellAtoms = scan.atomCentres.Length;
            scan.inputData = new double[numTotalVoxels];
            // Math.Max keeps the divisor at least 1, so grids under 100 voxels report progress on
            // every voxel instead of dividing by zero.
            scan.factorProgress = Math.Max(1, numTotalVoxels / 100);

            ParallelLoopResult loopResult = Parallel.For(0, numTotalVoxels, scan.ScanVoxel);
            // The result is incomplete only when some ScanVoxel call stopped the loop after a
            // cancel.
            if (!loopResult.IsCompleted)
                return null;
            return scan.inputData;
        }

        private sealed class SiteMergeSettings
        {
            public CMMatrix oriMatNew;
            public double mergeDistance;
        }

        private sealed class SiteMerge
        {
            public Dictionary<string, List<CMSite>> dict;
            public List<List<CMSite>> mArrayOfSiteArrays;
            public SiteMergeSettings settings;

            internal void MergeElementSites(int iElmt)
            {
                // The element at position iElmt among the dictionary keys pairs with
                // mArrayOfSiteArrays[iElmt]. Each call therefore appends only to its own output
                // list.
                string element = dict.Keys.ElementAt(iElmt);
                List<CMSite> sites = dict[element];
                List<CMSite> mergedSites = mArrayOfSiteArrays[iElmt];
                List<CMSite> remaining = sites.ToList();
                do
                {
                    // The do-while takes First() before any check, so each element's list must
                    // hold at least one site.
                    CMSite site = remaining.First();
                    remaining.Remove(site);
                    List<CMSite> group = new List<CMSite>();
                    group.Add(site);
                    int index = 0;
                    while (index < remaining.Count)
                    {
                        CMSite other = remaining[index];
                        // Candidates are compared with the seed site only, not with sites already
                        // in the group. With mergeDistance 0.5, sites at 0.3 and 0.8 from the seed
                        // give one group of two, and the farther site seeds the next group.
                        double distance = site.DistanceToSite(other, settings.oriMatNew);
                        if (distance < settings.mergeDistance)
                        {
                            group.Add(other);
                            // The index is not advanced here because the removal shifts the next
                            // candidate into the current slot.
                            remaining.Remove(other);
                        }
                        else
                        {
                            index++;
                        }
                    }

                    mergedSites.Add(CMSite.Create(group));
                } while (remaining.Count > 0);
            }
        }

        /// <summary>
        /// Holds a Cartesian position and a radius, the two values a distance to an atom surface
        /// needs.
        /// </summary>
        public struct CMAtomCentreDistance
        {
            public CMVector orthoCoordinates;
            public double radius;
        }

        private struct CMShowMolecularCellSortRec
        {
            public int index;
            public double distance;
        }

        /// <summary>
        /// Holds a distance together with the fractional and Cartesian coordinates of a point.
        /// </summary>
        private struct CMDistanceMap
        {
            public double distance;
            public CMVector fracCoordinates;
            public CMVector orthoCoordinates;
        }
    }
}
