using AlreDor.Services;
using AlreDor.Utils;
using CMUtils;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;

namespace AlreDor.Model
{
    public partial class CMCrystal : CMStructure, CMIRedBlueStereo
    {
        private const double kCavitySearchPrecisionAngstroms = 1e-7;

        /// <summary>
        /// Writes porosity voxel data to the output file specified as a file URI.
        /// The file format is a simple ASCII text format recognised by ZalsaTor
        /// for visualisation purposes. The first three numbers are voxel x/y/z
        /// coordinates; the remaining item is a bool char that is 0 or 1 depending
        /// on whether or not the underlying voxel is empty (0) of filled (1). This
        /// format can be easily modified for ingestion by other applications.
        /// </summary>
        /// <param name="voxels"></param>
        /// <param name="numVoxels"></param>
        /// <param name="outputURI"></param>
        void WritePorosityVoxels(bool[] voxels, CMIntVector numVoxels, bool showVoids, Uri outputURI)
        {
            // FileMode.Create overwrites any existing file. Only the URI's AbsolutePath is used as
            // the file path.
            FileStream file = new FileStream(outputURI.AbsolutePath, FileMode.Create);
            StreamWriter sw = new StreamWriter(file);

            CMVector interval = new CMVector();
            // The interval is the fractional width of one voxel; for example, 40 voxels along X
            // gives 0.025.
            interval.X = 1.0 / numVoxels.X;
            interval.Y = 1.0 / numVoxels.Y;
            interval.Z = 1.0 / numVoxels.Z;

            CMVector origin = new CMVector();
            int index = 0;

            // Walk the voxels X-major with Z fastest, matching the index ix * Ny * Nz + iy * Nz +
            // iz used by FillAtom, so voxels[index++] lines up with each position.
            for (int ix = 0; ix < numVoxels.X; ix++)
            {
                origin.X = ix * interval.X;

                for (int iy = 0; iy < numVoxels.Y; iy++)
                {
                    origin.Y = iy * interval.Y;

                    for (int iz = 0; iz < numVoxels.Z; iz++)
                    {
                        origin.Z = iz * interval.Z;
                        // A voxel is written as '1' only when it is set and showVoids is true;
                        // with showVoids false every line carries '0'.
                        char ch = voxels[index++] && showVoids ? '1' : '0';
                        sw.WriteLine($"{origin.X:F5} {origin.Y:F5} {origin.Z:F5} {ch}\n");
                    }
                }
            }

            sw.Close();
        }

        /// <summary>
        /// Marks the voxels whose centres lie within the atom's radius. Coordinates are treated as
        /// fractions in the cell spanning 1 to 2 on each axis.
        /// </summary>
        private void FillAtom(CMAtom atom, bool[] voxels, CMVector voxelSize, CMIntVector numVoxels)
        {
            CMVector co = atom.OrthoCoordinates;

            double r = atom.Radius;

            // The search box is the atom's fractional position plus or minus radius / axis length,
            // with one extra voxel of margin. For example, r = 1.5 on A = 10 with voxel 0.025
            // gives a half-width of 0.175.
            CMVector start = new CMVector(atom.FracCoordinates.X - r / A - voxelSize.X,
                                          atom.FracCoordinates.Y - r / B - voxelSize.Y, 
                                          atom.FracCoordinates.Z - r / C - voxelSize.Z);

            CMVector end = new CMVector(atom.FracCoordinates.X + r / A + voxelSize.X,
                                        atom.FracCoordinates.Y + r / B + voxelSize.Y, 
                                        atom.FracCoordinates.Z + r / C + voxelSize.Z);

            // Clamp the box to the cell from 1 to 2, so voxels in neighbouring cells are never
            // touched and the indices stay inside the array.
            for (int i = 0; i < 3; i++)
            {
                if (start[i] < 1.0)
                    start[i] = 1.0;

                if (end[i] > 2.0)
                    end[i] = 2.0;
            }

            // Voxel indices count from the cell origin at 1.0 and truncate; for example, 1.25 with
            // 40 voxels gives index 10.
            CMIntVector startVoxel = new CMIntVector((int)((start.X - 1.0) * numVoxels.X),
                                                     (int)((start.Y - 1.0) * numVoxels.Y),
                                                     (int)((start.Z - 1.0) * numVoxels.Z));

            CMIntVector endVoxel = new CMIntVector((int)((end.X - 1.0) * numVoxels.X),
                                                   (int)((end.Y - 1.0) * numVoxels.Y),
                                                   (int)((end.Z - 1.0) * numVoxels.Z));

            CMVector po = new CMVector();

            CMMatrix oriMat = OriMat;

            for (int ix = startVoxel.X; ix < endVoxel.X; ix++)
            {
                // Each sample is taken at the voxel centre, half a voxel in from its lower corner.
                po.X = 1.0 + ix * voxelSize.X + 0.5 * voxelSize.X;

                for (int iy = startVoxel.Y; iy < endVoxel.Y; iy++)
                {
                    po.Y = 1.0 + iy * voxelSize.Y + 0.5 * voxelSize.Y;

                    for (int iz = startVoxel.Z; iz < endVoxel.Z; iz++)
                    {
                        po.Z = 1.0 + iz * voxelSize.Z + 0.5 * voxelSize.Z;

                        // OriMat turns the fractional sample into orthogonal coordinates, so it
                        // can be compared in Å with the atom's OrthoCoordinates and radius.
                        CMVector tc = oriMat.MultiplyVector(po);

                        if (CMVectorMath.VectorDistance(co, tc) <= r)
                        {
                            // The flat index has Z fastest, matching the order in
                            // WritePorosityVoxels and in the loops above.
                            int n = ix * numVoxels.Y * numVoxels.Z + iy * numVoxels.Z + iz;
                            voxels[n] = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Marks the voxels covered by the atom sphere. Either voxel array may be null;
        /// the boolean array records occupancy, while the fat voxel array counts how many
        /// atoms cover each voxel.
        /// </summary>
        private void FillAtom(CMAtom atom, bool[] voxels, double[] fatVoxels, CMVector voxelSize, CMIntVector numVoxels)
        {
            CMVector centre = atom.OrthoCoordinates;

            double radius = atom.Radius;

            // Same box, clamp and indexing rules as the two-array overload. Only the writes
            // differ: occupancy is set, and the cover count is incremented.
            CMVector lower = new CMVector(atom.FracCoordinates.X - radius / A - voxelSize.X,
                                          atom.FracCoordinates.Y - radius / B - voxelSize.Y,
                                          atom.FracCoordinates.Z - radius / C - voxelSize.Z);

            CMVector upper = new CMVector(atom.FracCoordinates.X + radius / A + voxelSize.X,
                                          atom.FracCoordinates.Y + radius / B + voxelSize.Y,
                                          atom.FracCoordinates.Z + radius / C + voxelSize.Z);

            for (int dim = 0; dim < 3; dim++)
            {
                if (lower[dim] < 1.0)
                    lower[dim] = 1.0;

                if (upper[dim] > 2.0)
                    upper[dim] = 2.0;
            }

            CMIntVector firstVoxel = new CMIntVector((int)((lower.X - 1.0) * numVoxels.X),
                                                     (int)((lower.Y - 1.0) * numVoxels.Y),
                                                     (int)((lower.Z - 1.0) * numVoxels.Z));

            CMIntVector lastVoxel = new CMIntVector((int)((upper.X - 1.0) * numVoxels.X),
                                                    (int)((upper.Y - 1.0) * numVoxels.Y),
                                                    (int)((upper.Z - 1.0) * numVoxels.Z));

            CMVector samplePoint = new CMVector();

            CMMatrix oriMat = OriMat;

            for (int ix = firstVoxel.X; ix < lastVoxel.X; ix++)
            {
                samplePoint.X = 1.0 + ix * voxelSize.X + 0.5 * voxelSize.X;

                for (int iy = firstVoxel.Y; iy < lastVoxel.Y; iy++)
                {
                    samplePoint.Y = 1.0 + iy * voxelSize.Y + 0.5 * voxelSize.Y;

                    for (int iz = firstVoxel.Z; iz < lastVoxel.Z; iz++)
                    {
                        samplePoint.Z = 1.0 + iz * voxelSize.Z + 0.5 * voxelSize.Z;

                        CMVector orthoPoint = oriMat.MultiplyVector(samplePoint);

                        if (CMVectorMath.VectorDistance(centre, orthoPoint) <= radius)
                        {
                            int voxelIndex = ix * numVoxels.Y * numVoxels.Z + iy * numVoxels.Z + iz;

                            if (voxels != null)
                                voxels[voxelIndex] = true;

                            // Each atom adds one to every voxel it covers, so overlapping atoms
                            // give counts above 1.
                            if (fatVoxels != null)
                                fatVoxels[voxelIndex]++;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs a per-voxel scan across the lattice, measuring the distance
        /// of the voxel description from any atoms in the neighbourhood. Higher
        /// numbers implies a larger distance. Proper visualisation of these numbers
        /// is left up to the client, since they permit a wide range of appraches
        /// including sorting, visualisation using surface morphing, isosurfaces,
        /// slices and so on (which are handled a as plot specialisations).
        /// </summary>
        /// <param name="samplingIntervalAngstroms"></param>
        /// <param name="treatHiddenSitesAsVoids"></param>
        /// <param name="progressManager"></param>
        public void VisualizeDistances(double samplingIntervalAngstroms, bool treatHiddenSitesAsVoids, bool useVanDerWaalsRadii, CMIProgressManager progressManager)
        {
            CMVector samplingVec = new CMVector(samplingIntervalAngstroms,
                                   samplingIntervalAngstroms, samplingIntervalAngstroms);

            // The voxel count for the whole cell comes from the requested interval in Å and the
            // limit argument. FindCavities uses 500 with a 0.5 Å step.
            CMIntVector numVoxels = CalculateNumVoxels(samplingVec, 1000);

            if (progressManager != null)
            {
                progressManager.ShowMessage($"Generating distance map...");
            }

            double[] result = DistanceMap(numVoxels, new CMVector(0, 0, 0), new CMVector(1, 1, 1), 
                                          treatHiddenSitesAsVoids, useVanDerWaalsRadii, progressManager);

            // No dataset is added when no map is produced.
            if (result == null)
            {
                return;
            }

            // Starting from MaxValue/MinValue lets the first voxel set both bounds.
            CMRange dataRange = new CMRange(double.MaxValue, double.MinValue);

            int numVoxelsInLattice = numVoxels.X * numVoxels.Y * numVoxels.Z;

            for (int i = 0; i < numVoxelsInLattice; i++)
            {
                double frac = result[i];

                if (frac < dataRange.Min)
                    dataRange.Min = frac;

                if (frac > dataRange.Max)
                    dataRange.Max = frac;
            }

            CMVolumetricDataset mapSet = new CMVolumetricDataset(result, numVoxels, dataRange);

            string dataTitle = "Distance Map";
            // Count existing titles starting with "Distance Map" and append that count; with two
            // already present, the new title is "Distance Map2".
            int conflictingTitles = 0;

            foreach (var dataset in Datasets)
            {
                if (dataset.Title.StartsWith(dataTitle))
                {
                    conflictingTitles++;
                }
            }

            if (conflictingTitles > 0)
            {
                dataTitle += string.Format(CultureInfo.InvariantCulture, "{0}", conflictingTitles);
            }

            mapSet.Title = dataTitle;

            // The lower threshold is where zero falls within the data range, scaled to 0–1; for
            // example, min -1 and max 3 gives 0.25. Voxels with a non-negative distance then lie
            // between it and 1.
            double thresh = (0 - dataRange.Min) / (dataRange.Max - dataRange.Min);

            CMRange thresholdVals = new CMRange(thresh, 1.0);

            mapSet.Threshold = thresholdVals;
            mapSet.DisplayMode = CMVolumeDisplayMode.kVolumeDisplayModeIsosurfaceGradient;

            if (progressManager != null)
            {
                progressManager.ShowMessage($"Tiling voxels across plot range...");
            }

            // Voxels are tiled over the plot range once, before the dataset is added to Datasets.
            mapSet.CreateVoxelsInRange(RangeMin, RangeMax); // tile voxels once!

            Datasets.Add(mapSet);

            if (progressManager != null)
            {
                progressManager.ShowMessage($"Plotting results...");
            }
        }

        /// <summary>
        /// Performs a hunt for unique cavities larger than the supplied minimum radius,
        /// within the volume definition of this crystal structure. The routine invokes
        /// DistanceMap, which sets up a rectilinear grid of points across a single unit
        /// cell, and then calculates the shortest distance from the centre of each point
        /// in the grid to the atoms in the lattice. The results are gathered into an array
        /// of unsorted distances.
        ///
        /// Results are collected and culled for distances less than the supplied minimum
        /// radius, and then ordered in descending distance order, starting with the largest
        /// cavity. The routine iterates across the results array, skipping any candidate
        /// that overlaps a cavity already found, and otherwise refining the cavity centre
        /// with successively finer sampling until it moves by less than the search precision.
        ///
        /// Once a cavity is fully refined, a pseudo-site is placed at the cavity centre and
        /// added to a list of sites. Atoms for this pseudo-site are generated and added to a
        /// list of extended atoms, so that later candidates can be checked against periodic
        /// images of the cavities already found. The located cavities are logged and handed
        /// to the progress manager as the result.
        /// </summary>
        /// <param name="minRadius"></param>
        /// <param name="treatHiddenSitesAsVoids"></param>
        /// <param name="visualize"></param>
        /// <param name="progressManager"></param>
        public void FindCavities(double minRadius, bool treatHiddenSitesAsVoids, bool visualize, CMIProgressManager progressManager)
        {
            // The coarse search samples every 0.5 Å. The same vector is shrunk during refinement
            // and reset before each new candidate.
            CMVector samplingVec = new CMVector(0.5, 0.5, 0.5);
            CMIntVector numVoxels = CalculateNumVoxels(samplingVec, 500);
            int numVoxelsInLattice = numVoxels.X * numVoxels.Y * numVoxels.Z;

            double[] result = DistanceMap(numVoxels, new CMVector(0, 0, 0), new CMVector(1, 1, 1), 
                                         treatHiddenSitesAsVoids, false, progressManager);

            if (result == null)
            {
                return;
            }

            CMDistanceMap[] distanceMap = new CMDistanceMap[numVoxelsInLattice];
            CMMatrix oriMat = OriMat;
            int numResults = 0;
            double maxRadius = 0;

            for (int i = 0; i < numVoxelsInLattice; i++)
            {
                // Voxels whose distance to the nearest atom is below minRadius cannot hold a large
                // enough cavity and are dropped.
                if (result[i] < minRadius)
                {
                    continue;
                }

                if (result[i] > maxRadius)
                {
                    maxRadius = result[i];
                }

                // Survivors are packed to the front of the array, so numResults is both the count
                // and the next free slot.
                distanceMap[numResults].distance = result[i];
                distanceMap[numResults].fracCoordinates = CMVolumetricDataset.PointForVoxelNumber(i, numVoxels, new CMVector(), new CMVector(1, 1, 1));
                distanceMap[numResults].orthoCoordinates = oriMat.MultiplyVector(distanceMap[numResults].fracCoordinates);
                numResults++;
            }

            int newSize = numResults;

            System.Array.Resize(ref distanceMap, newSize);

            // Sort largest first, so the biggest cavities are claimed first and smaller candidates
            // inside them are rejected.
            distanceMap = distanceMap.OrderByDescending(d => d.distance).ToArray();

            List<CMAtom> extendedAtoms = new List<CMAtom>();
            List<CMSite> cavitySites = new List<CMSite>();

            for (int i = 0; i < newSize; i++)
            {
                bool isExisting = false;

                // extendedAtoms holds the periodic images of cavities already accepted. A
                // candidate overlaps when its centre is closer to an image than the sum of the two
                // radii.
                foreach (CMAtom atom in extendedAtoms)
                {
                    double distSqr = CMVectorMath.VectorDistance(distanceMap[i].orthoCoordinates, atom.OrthoCoordinates);

                    if (distSqr < (atom.Site.Radius + distanceMap[i].distance))
                    {
                        isExisting = true;
                        break;
                    }
                }

                if (isExisting)
                {
                    continue;
                }

                CMVector previousCentre = distanceMap[i].orthoCoordinates;
                int numRefinements = 0;
                double maxDistance = 0;

                // Iterate until we converge to the desired precision:-

                do
                {
                    // Each pass re-maps a box around the current centre and then shrinks the step
                    // tenfold: 0.5, 0.05, 0.005 Å and so on. The loop ends once the centre moves
                    // less than kCavitySearchPrecisionAngstroms along every axis.
                    numRefinements++;
                    RefineCavityCentreAtFracCoordinates(ref distanceMap[i].fracCoordinates, ref distanceMap[i].distance, samplingVec,
                                                        treatHiddenSitesAsVoids, false, progressManager);
                    distanceMap[i].orthoCoordinates = oriMat.MultiplyVector(distanceMap[i].fracCoordinates);
                    samplingVec = samplingVec.CopyWithScale(0.1);
                    maxDistance = MathExtension.LargestOfThree(Math.Abs(distanceMap[i].orthoCoordinates.X - previousCentre.X), 
                                  Math.Abs(distanceMap[i].orthoCoordinates.Y - previousCentre.Y), 
                                  Math.Abs(distanceMap[i].orthoCoordinates.Z - previousCentre.Z));
                    previousCentre = distanceMap[i].orthoCoordinates;

                } while (maxDistance > kCavitySearchPrecisionAngstroms);
                
                // Check final radial adjustment to see if it's suddenly touching another atom:-

                foreach (CMAtom atom in extendedAtoms)
                {
                    double distSqr = CMVectorMath.VectorDistance(distanceMap[i].orthoCoordinates, atom.OrthoCoordinates);

                    if (distSqr < (atom.Site.Radius + distanceMap[i].distance))
                    {
                        isExisting = true;
                        break;
                    }
                }
                
                if (isExisting)
                {
                    // Rejected or accepted alike, the sampling step must go back to 0.5 Å, because
                    // refinement left it shrunk for the next candidate.
                    samplingVec = new CMVector(0.5, 0.5, 0.5);  // reset
                    continue;
                }

                List<CMAtom> atomsForThisSite = null;
                // The final, finest sampling step is passed, so the edge tolerance in
                // AddSiteAtCavityCentre is half of it.
                CMSite pseudoSite = AddSiteAtCavityCentre(distanceMap[i].fracCoordinates, samplingVec,
                                                          distanceMap[i].distance, out atomsForThisSite);
                
                cavitySites.Add(pseudoSite);
                // Adding this cavity's images lets later candidates be tested against every
                // periodic copy.
                extendedAtoms.AddRange(atomsForThisSite);
                samplingVec = new CMVector(0.5, 0.5, 0.5);  // reset
            }
            
            if (cavitySites.Count > 0)
            {
                string msg = string.Format(CultureInfo.InvariantCulture, "Located {0} unique cavities with a precision of {1:E1} Å:-", cavitySites.Count, kCavitySearchPrecisionAngstroms);
                WindowLogger.Instance.Info(msg);
                int i1 = 0;

                foreach (var site in cavitySites)
                {
                    msg = string.Format(CultureInfo.InvariantCulture, "Cavity {0,2}: {1} at ({2:F6}, {3:F6}, {4:F6}); radius = {5:F6} Å (volume = {6:F4} Å³)",
                                        ++i1, site.Label, site.FracCoordinates.X, site.FracCoordinates.Y, site.FracCoordinates.Z, site.Radius,
                                        ((4.0 / 3.0) * Math.PI) * (site.Radius * site.Radius * site.Radius));
                    WindowLogger.Instance.Info(msg);
                }
            }

            // The result is always handed over, even when no cavity was found, in which case
            // CavitySites is empty.
            progressManager.SetResult(new FindCavitiesResult()
            {
                CavitySites = cavitySites,
                Visualize = visualize,
                MinRadius = minRadius
            });
        }

        public void VisualizeCavities(List<CMSite> cavitySites)
        {
            // An empty list changes nothing.
            if (cavitySites.Count > 0)
            {
                List<CMSite> allSites = Sites.ToList<CMSite>();
                allSites.AddRange(cavitySites);
                // Sites are replaced before the atoms, and each cavity's atoms are generated from
                // its own site and appended to the existing atoms.
                SetSites(allSites);
                List<CMAtom> allAtoms = Atoms.ToList<CMAtom>();
                
                foreach (var cavitySite in cavitySites)
                {
                    List<CMAtom> atomsForCavity = GenerateAtomsInRangeForSite(cavitySite);
                    allAtoms.AddRange(atomsForCavity);
                }

                SetAtoms(allAtoms);
                DiscardAtomsInZerothCell();
                RedimensionPlot();
                UpdateInfo();
            }
        }
        
        /// <summary>
        /// Creates a fictitious sphere-with-no-radius at the cavity centre position in the
        /// distance map, and returns this as the first part of the result. It restored
        /// the supplied cavity position to its original fractional coordinates, and
        /// returns the atoms per unit cell for the cavity position through the output
        /// argument atomsForSite.
        /// </summary>
        /// <param name="fracCoordinates"></param>
        /// <param name="samplingVec"></param>
        /// <param name="cavityRadius"></param>
        /// <param name="atomsForSite"></param>
        /// <returns></returns>
        private CMSite AddSiteAtCavityCentre(CMVector fracCoordinates, CMVector samplingVec, double cavityRadius, out List<CMAtom> atomsForSite)
        {
            // The pseudo-site is created with radius 0.0, then given the cavity radius below.
            CMSite cavitySite = new CMSite("Zz", 0.0);

            // The label uses the installed UI culture, so 1.5 may read "Cav1.5" or "Cav1,5".
            cavitySite.Label = string.Format(CultureInfo.InstalledUICulture, "Cav{0:F1}", cavityRadius);
            cavitySite.FracCoordinates = fracCoordinates;
            cavitySite.Radius = cavityRadius;
            cavitySite.Color = new CMColor(1.0, 1.0, 0.0, 1.0);
            cavitySite.SphereStyle = CMSphereStyle.kSphereStyleRenderedTranslucent;
            cavitySite.PolyStyle = CMPolyStyle.kPolyStyleAtom;

            // Special step needed for non-P1 symmetry/lattice types:-
            // Given a super cell made of atoms within our current ortho
            // coordinate range, run a search across atoms in the lattice
            // to locate any atoms in the G zero cell that are within 1
            // sampling interval in the basal plane, spanning a 2x2 cell
            // with the current atom(s) in the zeroth lattice in the centre.

            // This handles whether or not the atom(s) hit the exact edge of
            // the zeroth unit cell; including those slightly manipulated
            // by rounding errors.

            // Collecting the discovered atoms all together into an array
            // allows us to generate a new center position for the P1 cell
            // being generated to displat the cavities.

            if (!HasP1Symmetry)
            {
                // Atoms count as the same position when they are within half a sampling step on
                // every axis, either directly or across the opposite cell face (a difference near
                // 1).
                CMVector epsilonRange = samplingVec.CopyWithScale(0.5);

                List<CMAtom> atomsInStructureCell = GenerateAtomsInZerothCellForSite(cavitySite);
                // First() requires at least one atom in the zeroth cell for the site.
                CMAtom zerothAtom = atomsInStructureCell.First();
                List<CMAtom> additionalZerothAtoms = new List<CMAtom>() { zerothAtom };

                for (int i = 1; i < atomsInStructureCell.Count; i++)
                {
                    CMAtom testAtom = atomsInStructureCell[i];
                    CMVector diff = testAtom.FracCoordinates.SubtractVector(zerothAtom.FracCoordinates);
                    diff.X = Math.Abs(diff.X);
                    diff.Y = Math.Abs(diff.Y);
                    diff.Z = Math.Abs(diff.Z);

                    if (diff.X < epsilonRange.X || Math.Abs(diff.X - 1) < epsilonRange.X)
                    {
                        if (diff.Y < epsilonRange.Y || Math.Abs(diff.Y - 1) < epsilonRange.Y)
                        {
                            if (diff.Z < epsilonRange.Z || Math.Abs(diff.Z - 1) < epsilonRange.Z)
                            {
                                additionalZerothAtoms.Add(testAtom);
                            }
                        }
                    }
                }

                if (additionalZerothAtoms.Count > 1)
                {
                    CMVector fracCo = new CMVector();

                    foreach (var atom in additionalZerothAtoms)
                    {
                        fracCo = fracCo.Add(atom.FracCoordinates);
                    }

                    // The site is moved to the mean fractional position of the matched atoms.
                    fracCoordinates = fracCo.CopyWithScale(1.0 / additionalZerothAtoms.Count);
                    cavitySite.FracCoordinates = fracCoordinates;
                }
            }

            // Temporarily widen the range to -1.1…1.1 so that images on all sides of the origin
            // cell are generated, then restore the caller's range.
            CMVector tempRangeMin = RangeMin.Clone();
            CMVector tempRangeMax = RangeMax.Clone();
            RangeMin = new CMVector(-1.1, -1.1, -1.1);
            RangeMax = new CMVector(1.1, 1.1, 1.1);

            atomsForSite = GenerateAtomsInRangeForSite(cavitySite);

            RangeMin = tempRangeMin;
            RangeMax = tempRangeMax;

            return cavitySite;
        }

        /// <summary>
        /// Reduces the sampled sample volume by factor of 1 / 1000 (samplingInterval reduced to 1/10)
        /// for all three plot axis values. Calculates the distance map, and updates the cavity
        /// position coordinates according to the new refined values.
        /// </summary>
        /// <param name="fracCoordinates"></param>
        /// <param name="cavityRadius"></param>
        /// <param name="samplingInterval"></param>
        /// <param name="treatHiddenSitesAsVoids"></param>
        private void RefineCavityCentreAtFracCoordinates(ref CMVector fracCoordinates, ref double cavityRadius, CMVector samplingInterval,
                                                         bool treatHiddenSitesAsVoids, bool useVanDerWaalsRadii, CMIProgressManager progressManager)
        {
            CMVector delta = new CMVector();
            // One sampling step in Å, converted to a fraction of each axis; for example, 0.5 Å on
            // A = 10 gives 0.05. The sub-box spans ±delta around the centre.
            delta.X = 1.0 * samplingInterval.X / A;
            delta.Y = 1.0 * samplingInterval.Y / B;
            delta.Z = 1.0 * samplingInterval.Z / C;

            CMVector rangeMin = fracCoordinates.SubtractVector(delta);
            CMVector rangeMax = fracCoordinates.Add(delta);
            
            // Perform the distance map on a smaller range, centered on the cavity center to be refined:-

            CMIntVector numVoxels = new CMIntVector(20, 20, 20);
            // The sub-map has 20 × 20 × 20 = 8000 voxels, whatever the step size.
            int numVoxelsInLattice = numVoxels.X * numVoxels.Y * numVoxels.Z;

            double[] result = DistanceMap(numVoxels, rangeMin, rangeMax, treatHiddenSitesAsVoids, useVanDerWaalsRadii, progressManager);

            // On a null map the ref arguments are left unchanged.
            if (result == null)
            {
                return;
            }

            // Locate cavity with current biggest radius, and measure its fractional coordinates:-

            double maxRadius = 0;
            int maxRadiusVoxel = 0;

            // The strict > keeps the first voxel on ties. If no voxel is above 0, voxel 0 is used
            // with a radius of 0.
            for (int i = 0; i < numVoxelsInLattice; i++)
            {
                if (result[i] > maxRadius)
                {
                    maxRadius = result[i];
                    maxRadiusVoxel = i;
                }
            }

            // Point coordinates from this search will be 0 - 1 from 0 to 1 across the range
            // of the subsearch area, so we offset them from this tiny localized sample volume
            // to the full size, scaled for a single lattice cell in ortho coordinates.

            CMVector voxPoint = CMVolumetricDataset.PointForVoxelNumber(maxRadiusVoxel, numVoxels, new CMVector(), new CMVector(1, 1, 1));

            for (int dim = 0; dim < 3; dim++)
            {
                // Scale the 0–1 position within the sub-box back to cell fractions; for example,
                // 0.5 across a box from 0.2 to 0.3 gives 0.25.
                voxPoint[dim] = voxPoint[dim] * (rangeMax[dim] - rangeMin[dim]);
                voxPoint[dim] = voxPoint[dim] + rangeMin[dim];
            }

            fracCoordinates.X = voxPoint.X;
            fracCoordinates.Y = voxPoint.Y;
            fracCoordinates.Z = voxPoint.Z;
            cavityRadius = maxRadius;
        }
    }
}
