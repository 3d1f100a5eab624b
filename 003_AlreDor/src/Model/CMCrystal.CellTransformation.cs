/*
 * Rebuilds a crystal's unit cell under a 3×3 basis change, and also finds such a basis for a
 * lattice plane and fills supercells with ordered atoms taken from disordered sites.
 * ApplyTransformationMatrix takes a matrix whose rows give each new basis vector in terms of the
 * old ones. It reduces the structure to P1, regenerates the sites that fall inside the new cell,
 * and rewrites the metric tensors, orientation and plane indices. It then calls
 * FindMissingLatticeType to name any centering still present in the new site list.
 * TransformationMatrixForProjectionOntoLatticePlane builds such a matrix from nearby lattice
 * points and checks it with VerifyTransformationMatrix. MakeDisorderedSupercell works on a clone
 * and, when composition is constrained, passes the original's sites and atoms to
 * DisorderSupercellWithMultiplicity as the reference.
 */
using CMUtils;
using AlreDor.Utils;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Media.Media3D;


namespace AlreDor.Model
{
    public partial class CMCrystal : CMStructure, CMIRedBlueStereo
    {
        /// <summary>
        /// Because rows of m give new basis vectors, the direct metric tensor becomes m·G·mᵀ,
        /// fractional coordinates map by (mᵀ)⁻¹ and Miller indices map by m. If the new tensor is
        /// rejected, the method only logs a warning, and symmetry has already been discarded and
        /// sites already moved into the cell by then.
        /// </summary>
        public void ApplyTransformationMatrix(CMMatrix m)
        {
            // Captured before the cell changes, because it is expressed in the old lattice and is
            // converted with invTMat further down.
            CMVector orgVertical = VerticalDirectionAsLatticeVector();
            CMMatrix inverseTransformationMatrix;
            CMMatrixMath.Invert(m, out inverseTransformationMatrix);

            // Despite its name, invT is the transpose mᵀ, which maps new fractional coordinates to
            // old ones; invTMat, its inverse, maps old fractional coordinates to new ones.
            CMMatrix invT = CMMatrixMath.Transpose(m);
            CMMatrix invTMat;
            CMMatrixMath.Invert(invT, out invTMat);

            // |det| is the ratio of new to old cell volume, used for the logged atom count and to
            // cap how many sites are generated; doubling one axis gives det 2.
            double det = CMVectorMath.Determinant(m);

            WindowLogger.Instance.Info("Applying matrix transformation to unit cell (basis) vectors:");
            WindowLogger.Instance.InfoFormat(CultureInfo.InvariantCulture, "     [ x']     [{0,9:0.00000} {1,9:0.00000} {2,9:0.00000} ] [ x ]", m[0, 0], m[0, 1], m[0, 2]);
            WindowLogger.Instance.InfoFormat(CultureInfo.InvariantCulture, "     [ y']  =  [{0,9:0.00000} {1,9:0.00000} {2,9:0.00000} ] [ y ]", m[1, 0], m[1, 1], m[1, 2]);
            WindowLogger.Instance.InfoFormat(CultureInfo.InvariantCulture, "     [ z']     [{0,9:0.00000} {1,9:0.00000} {2,9:0.00000} ] [ z ]", m[2, 0], m[2, 1], m[2, 2]);
            WindowLogger.Instance.InfoFormat(CultureInfo.InvariantCulture, "\nNew unit cell volume is {0:F2} times the old cell ({1:F0} atoms in new cell)\n",Math.Abs(det), NumAtomsInCell * Math.Abs(det));
            WindowLogger.Instance.Info("\nThe inverse transformation matrix (to restore original cell) is:");
            WindowLogger.Instance.InfoFormat(CultureInfo.InvariantCulture, "     [ x ]     [{0,9:0.00000} {1,9:0.00000} {2,9:0.00000} ] [ x']", inverseTransformationMatrix[0, 0], inverseTransformationMatrix[0, 1], inverseTransformationMatrix[0, 2]);
            WindowLogger.Instance.InfoFormat(CultureInfo.InvariantCulture, "     [ y ]  =  [{0,9:0.00000} {1,9:0.00000} {2,9:0.00000} ] [ y']", inverseTransformationMatrix[1, 0], inverseTransformationMatrix[1, 1], inverseTransformationMatrix[1, 2]);
            WindowLogger.Instance.InfoFormat(CultureInfo.InvariantCulture, "     [ z ]     [{0,9:0.00000} {1,9:0.00000} {2,9:0.00000} ] [ z']", inverseTransformationMatrix[2, 0], inverseTransformationMatrix[2, 1], inverseTransformationMatrix[2, 2]);

            // Bounding box, in old fractional coordinates, of the eight corners of the new cell,
            // each corner (i,j,k) mapped by mᵀ; starting at zero changes nothing since corner
            // (0,0,0) maps to the origin.
            CMVector min = new CMVector(0, 0, 0);
            CMVector max = new CMVector(0, 0, 0);
            for (int i = 0; i <= 1; i++)
            {
                for (int j = 0; j <= 1; j++)
                {
                    for (int k = 0; k <= 1; k++)
                    {
                        CMVector orgVec = new CMVector(i, j, k);
                        CMVector newvec = CMMatrixMath.MultiplyVector(invT, orgVec);
                        if (newvec.X < min.X)
                            min.X = newvec.X;
                        if (newvec.X > max.X)
                            max.X = newvec.X;
                        if (newvec.Y < min.Y)
                            min.Y = newvec.Y;
                        if (newvec.Y > max.Y)
                            max.Y = newvec.Y;
                        if (newvec.Z < min.Z)
                            min.Z = newvec.Z;
                        if (newvec.Z > max.Z)
                            max.Z = newvec.Z;
                    }
                }
            }
            // Round outward to whole cells and add one to each upper bound, since the loops below
            // use exclusive limits; m = diag(2,1,1) gives x corners 0..2, so min.X = 0, max.X = 3
            // and translations 0, 1, 2 are tried.
            min.X = CellLimitToInteger(min.X);
            max.X = CellLimitToInteger(max.X) + 1.0;
            min.Y = CellLimitToInteger(min.Y);
            max.Y = CellLimitToInteger(max.Y) + 1.0;
            min.Z = CellLimitToInteger(min.Z);
            max.Z = CellLimitToInteger(max.Z) + 1.0;

            // Sites are expanded to full P1 content and folded into the cell so that adding
            // whole-cell translations reaches every image.
            DiscardSymmetry();
            foreach (CMSite site in Sites)
            {
                site.MoveIntoCell();
            }
            HasErrors = false;

            // G' = m·G·mᵀ; the new lengths and angles come from this tensor, and
            // CalculateCellFromMetricTensor returns false for one it cannot turn into a cell.
            CMMatrix origDirectMatrix = DirectMetricTensor;
            CMMatrix tmpMatrix = CMMatrixMath.MultiplyMatrix(origDirectMatrix, invT);
            CMMatrix newMatrix = CMMatrixMath.MultiplyMatrix(m, tmpMatrix);
            if (!CalculateCellFromMetricTensor(newMatrix))
            {
                Logger.Instance.Warn("Invalid metric tensor at -applyCellTransformationMatrix:");
            }
            else
            {
                DirectMetricTensor = newMatrix;

                CalculateReciprocalCell();
                CalculateMetricTensor();

                // The current down-view direction and the earlier vertical are re-expressed in the
                // new lattice with (mᵀ)⁻¹ so the new orientation matrix keeps the same view.
                CMVector newViewVec = ViewDn;
                CMVector viewVec2 = CMMatrixMath.MultiplyVector(invTMat, newViewVec);

                CMVector verticalVec = CMMatrixMath.MultiplyVector(invTMat, orgVertical);

                CMMatrix newRotation = CMMatrixMath.OrientationMatrixWithVertical(newMatrix, viewVec2, verticalVec);

                int numSitesBeforeTransformation = Sites.Count;
                // Expected site count in the new cell, e.g. 4 sites with det 2 gives 8; all three
                // translation loops stop once this many sites are accepted.
                int numSitesToConsider = CMUtils.MathExtension.NearestInteger(numSitesBeforeTransformation * Math.Abs(det));
                // New fractional coordinates are accepted within [-eps, 1+eps] so sites on a face
                // or corner of the new cell survive rounding.
                double precision1 = 0.0 - CMUtils.MathExtension.MachineEpsilon;
                double precision2 = 1.0 + CMUtils.MathExtension.MachineEpsilon;

                List<CMSite> addSites = new List<CMSite>(numSitesToConsider);
                int numSitesAdded = 0;
                foreach (CMSite site in Sites)
                {
                    string elemSym = site.PrincipalElementSymbol();
                    CMVector vec2 = site.FracCoordinates;
                    CMVector vec = new CMVector();
                    // Every whole-cell translation of the site inside the bounding box is tried
                    // and converted to new fractional coordinates.
                    for (int i = (int)min.X; i < max.X && numSitesAdded < numSitesToConsider; i++)
                    {
                        vec.X = vec2.X + i;
                        for (int j = (int)min.Y; j < max.Y && numSitesAdded < numSitesToConsider; j++)
                        {
                            vec.Y = vec2.Y + j;
                            for (int k = (int)min.Z; k < max.Z && numSitesAdded < numSitesToConsider; k++)
                            {
                                vec.Z = vec2.Z + k;
                                CMVector newVec = CMMatrixMath.MultiplyVector(invTMat, vec);
                                if ((newVec.X < precision1) || (newVec.X > precision2))
                                {
                                    continue;
                                }
                                if ((newVec.Y < precision1) || (newVec.Y > precision2))
                                {
                                    continue;
                                }
                                if ((newVec.Z < precision1) || (newVec.Z > precision2))
                                {
                                    continue;
                                }
                                // A candidate duplicates an accepted site when on every axis the
                                // coordinates differ by at most kMinDeltaX or by nearly a full
                                // cell (at least 0.99989, e.g. 0.0 against 1.0), and the principal
                                // element symbols agree.
                                bool matches = false;
                                foreach (CMSite site2 in addSites)
                                {
                                    double diff = Math.Abs(newVec.X - site2.FracCoordinates.X);
                                    if ((diff > kMinDeltaX) && (diff < 0.99989))
                                    {
                                        continue;
                                    }
                                    diff = Math.Abs(newVec.Y - site2.FracCoordinates.Y);
                                    if ((diff > kMinDeltaX) && (diff < 0.99989))
                                    {
                                        continue;
                                    }
                                    diff = Math.Abs(newVec.Z - site2.FracCoordinates.Z);
                                    if ((diff > kMinDeltaX) && (diff < 0.99989))
                                    {
                                        continue;
                                    }
                                    if (elemSym.Equals(site2.PrincipalElementSymbol()))
                                    {
                                        matches = true;
                                        break;
                                    }
                                }
                                if (!matches)
                                {
                                    // The clone keeps the source site's occupants and display
                                    // settings; its coordinates are set after it is added, which
                                    // affects the same object in the list.
                                    CMSite addSite = (CMSite)site.Clone();
                                    addSite.Visible = true;
                                    addSites.Add(addSite);
                                    numSitesAdded++;
                                    addSite.FracCoordinates = newVec;
                                    // Anisotropic displacement tensors follow the basis change as
                                    // (mᵀ)⁻¹·B·m⁻¹; other thermal ellipsoids are left as cloned.
                                    if ((addSite.ThermalEllipsoid != null) && (addSite.ThermalEllipsoid is CMAnisotropicThermalEllipsoid))
                                    {
                                        CMAnisotropicThermalEllipsoid ellipse = (CMAnisotropicThermalEllipsoid)addSite.ThermalEllipsoid;
                                        CMMatrix tmpBAni = ellipse.BAni;
                                        CMMatrix tmp = CMMatrixMath.MultiplyMatrix(invTMat, tmpBAni);
                                        ellipse.BAni = CMMatrixMath.MultiplyMatrix(tmp, inverseTransformationMatrix);
                                    }
                                }
                            }
                        }
                    }
                }

                // FindMissingLatticeType returns false only for fewer than two sites, and the cell
                // is then treated as primitive.
                char type = 'P';
                if (FindMissingLatticeType(ref type, addSites))
                {
                    LatticeType = type;
                    WindowLogger.Instance.InfoFormat(CultureInfo.InvariantCulture, "\nDetected lattice type: '{0}'\n", type);
                }
                else
                {
                    LatticeType = 'P';
                }
                SetSites(addSites);

                // The space group becomes the lattice letter plus '1', e.g. 'C 1'; atoms, bonds
                // and polyhedra are then cleared so nothing from the old cell remains when the
                // lattice is generated over range 0..1.
                SpaceGroupSymbol = string.Format("{0} 1", LatticeType);

                SetAtoms(Atoms.Empty());
                SetBonds(Bonds.Empty());
                SetPolyhedra(Polyhedra.Empty());

                OriMat = newRotation;
                RangeMin = new CMVector(0, 0, 0);
                RangeMax = new CMVector(1.0, 1.0, 1.0);
                GenerateLatticeForCellChanged(true);
                // Plane indices transform with m itself, e.g. m = diag(2,1,1) turns (1 0 0) into
                // (2 0 0); each plane is then reapplied with the new tensors, orientation and
                // range.
                foreach (CMLatticePlane plane in LatticePlanes)
                {
                    CMVector vec = plane.Indices;
                    plane.Indices = CMMatrixMath.MultiplyVector(m, vec);
                    plane.ApplyNewIndicesWithMetricTensor(DirectMetricTensor, ReciprocalMetricTensor, OriMat, RangeMin, RangeMax);
                }
            }
        }

        /// <summary>
        /// One candidate centering: its letter, up to three centering translations stored as rows
        /// of trans, how many rows are used, and whether every site has had a partner under each
        /// translation tried so far.
        /// </summary>
        private class LatticeScan
        {
            public char type = 'P';
            public bool found = false;
            public double[,] trans = new double[3, 3];
            public int numTrans = 0;
        }

        /// <summary>
        /// A centering passes only if, for each of its translations, every site has a partner with
        /// the same label and occupancy string at the shifted position. Among passing candidates
        /// the one with most translations wins (F has 3, R has 2, I, A, B and C have 1), otherwise
        /// 'P'. With fewer than two sites it returns false and leaves ltyp untouched; otherwise it
        /// returns true.
        /// </summary>
        private bool FindMissingLatticeType(ref char ltyp, IList<CMSite> sites)
        {
            List<LatticeScan> list = new List<LatticeScan>();
            LatticeScan scan = new LatticeScan();
            scan.type = 'I';
            scan.found = true;
            scan.trans = new double[3, 3] { { 0.5, 0.5, 0.5 }, { 0, 0, 0 }, { 0, 0, 0 } };
            scan.numTrans = 1;
            list.Add(scan);
            scan = new LatticeScan();
            scan.type = 'A';
            scan.found = true;
            scan.trans = new double[3, 3] { { 0, 0.5, 0.5 }, { 0, 0, 0 }, { 0, 0, 0 } };
            scan.numTrans = 1;
            list.Add(scan);
            scan = new LatticeScan();
            scan.type = 'B';
            scan.found = true;
            scan.trans = new double[3, 3] { { 0.5, 0, 0.5 }, { 0, 0, 0 }, { 0, 0, 0 } };
            scan.numTrans = 1;
            list.Add(scan);
            scan = new LatticeScan();
            scan.type = 'C';
            scan.found = true;
            scan.trans = new double[3, 3] { { 0.5, 0.5, 0 }, { 0, 0, 0 }, { 0, 0, 0 } };
            scan.numTrans = 1;
            list.Add(scan);
            scan = new LatticeScan();
            scan.type = 'F';
            scan.found = true;
            scan.trans = new double[3, 3] { { 0, 0.5, 0.5 }, { 0.5, 0.5, 0 }, { 0.5, 0, 0.5 } };
            scan.numTrans = 3;
            list.Add(scan);
            scan = new LatticeScan();
            scan.type = 'R';
            scan.found = true;
            // Obverse rhombohedral centering on hexagonal axes, with translations (2/3,1/3,1/3)
            // and (1/3,2/3,2/3).
            scan.trans = new double[3, 3] { { 2.0 / 3.0, 1.0 / 3.0, 1.0 / 3.0 }, { 1.0 / 3.0, 2.0 / 3.0, 2.0 / 3.0 }, { 0, 0, 0 } };
            scan.numTrans = 2;
            list.Add(scan);
            LatticeScan[] scans = list.ToArray();

            double[] diffvec = new double[3];

            int num = scans.Length;
            int maxTrans = 0;

            int numSites = sites.Count;
            if (numSites < 2)
                return false;
            Dictionary<CMSite, string> occupantsCache = new Dictionary<CMSite, string>();
            // Occupancy strings are cached from the sites argument. Sites that are missing from
            // the cache get null and never match.
            foreach (CMSite site in sites)
            {
                occupantsCache[site] = site.OccupancyString();
            }
            // used marks sites already paired under the current translation and is cleared before
            // each translation.
            bool[] used = new bool[sites.Count];
            for (int scanCnt = 0; scanCnt < num; scanCnt++)
            {
                for (int k = 0; k < scans[scanCnt].numTrans; k++)
                {
                    for (int i = 0; i < numSites; i++)
                    {
                        used[i] = false;
                    }
                    for (int i = 0; i < numSites; i++)
                    {
                        if (used[i])
                        {
                            continue;
                        }
                        CMSite site1 = sites[i];
                        string contact1 = occupantsCache.ContainsKey(site1) ? occupantsCache[site1] : null;
                        for (int j = 0; j < numSites; j++)
                        {
                            if (i == j)
                            {
                                continue;
                            }
                            CMSite site2 = sites[j];
                            if (!site1.Label.Equals(site2.Label))
                            {
                                continue;
                            }
                            string contact2 = occupantsCache.ContainsKey(site2) ? occupantsCache[site2] : null;
                            if ((contact1 == null) || (contact2 == null) || !contact1.Equals(contact2))
                            {
                                continue;
                            }
                            // site1 is shifted by the translation, folded back into the cell once,
                            // and compared with site2 per axis, with a full-cell difference
                            // counted as zero; 0.75 + 0.5 = 1.25 folds to 0.25 and matches a site
                            // at 0.25.
                            for (int r = 0; r < 3; r++)
                            {
                                double x1 = site1.FracCoordinates[r] + scans[scanCnt].trans[k, r];
                                if (x1 < 0)
                                    x1++;
                                else if (x1 >= 1.0)
                                    x1--;
                                diffvec[r] = Math.Abs(x1 - site2.FracCoordinates[r]);
                                if (diffvec[r] >= 1.0)
                                    diffvec[r]--;
                            }
                            // A match marks both sites; the j loop keeps going, so every matching
                            // partner gets marked.
                            if (diffvec[0] < 0.00001 && diffvec[1] < 0.00001 && diffvec[2] < 0.00001)
                            {
                                used[i] = true;
                                used[j] = true;
                            }
                        }
                        // A single unpaired site rules the centering out, and its remaining
                        // translations are skipped.
                        if (!used[i])
                        {
                            scans[scanCnt].found = false;
                            break;
                        }
                    }
                    if (!scans[scanCnt].found)
                    {
                        break;
                    }
                }
            }
            // Strict > keeps the earlier candidate in list order when two have the same number of
            // translations.
            ltyp = 'P';
            for (int i = 0; i < num; i++)
            {
                if (scans[i].found && scans[i].numTrans > maxTrans)
                {
                    maxTrans = scans[i].numTrans;
                    ltyp = scans[i].type;
                }
            }
            return true;
        }

        /// <summary>
        /// Rounds away from zero to a whole number: 1.2 gives 2, -0.3 gives -1, and exact integers
        /// such as 2.0 stay unchanged.
        /// </summary>
        private static double CellLimitToInteger(double x)
        {
            int num;
            if (x > 0.0)
                num = (int)Math.Ceiling(x);
            else if (x < 0.0)
                num = (int)Math.Floor(x);
            else
                num = 0;
            return num;
        }

        /// <summary>
        /// The first two rows are the two shortest non-parallel lattice vectors lying in the plane
        /// (h k l) through the origin; the third row leaves the plane on the side of their cross
        /// product. With useSmallestCell the third row is the lattice vector giving the smallest
        /// positive volume, otherwise (h,k,l) itself after symmetry is discarded. On any failure
        /// the freshly constructed retMat is returned.
        /// </summary>
        private CMMatrix TransformationMatrixForProjectionOntoLatticePlane(CMIntVector plane, bool useSmallestCell)
        {
            CMMatrix mat = new CMMatrix();
            CMMatrix retMat = new CMMatrix();

            if (!useSmallestCell)
            {
                DiscardSymmetry();
            }
            char type;
            // An 'R' lattice already on rhombohedral axes is primitive, so it is handled as 'P'.
            if (LatticeType == 'R' && AxesAreRhombohedral())
                type = 'P';
            else
                type = LatticeType;
            int num = 0;
            double[,] trans = new double[4, 3];
            CMSpaceGroups.Bravais(type, ref num, trans);

            // Candidates are whole-cell offsets from -maxval to maxval on each axis plus each
            // centering translation; plane (1 1 0) on a P lattice gives maxval 1 and 27 points.
            int maxval = (int)CMUtils.MathExtension.LargestOfThree(Math.Abs(plane.H), Math.Abs(plane.K), Math.Abs(plane.L));
            int maxnum = ((2 * maxval) + 1) * ((2 * maxval) + 1) * ((2 * maxval) + 1) * num;
            CMVector[] ptsArray = new CMVector[maxnum];
            int arrayCnt = 0;

            for (int i = -maxval; i <= maxval; i++)
            {
                for (int j = -maxval; j <= maxval; j++)
                {
                    for (int k = -maxval; k <= maxval; k++)
                    {
                        for (int s = 0; s < num; s++)
                        {
                            ptsArray[arrayCnt] = new CMVector(trans[s, 0] + i, trans[s, 1] + j, trans[s, 2] + k);
                            if (arrayCnt == maxnum)
                            {
                                Logger.Instance.Warn("array overrun at transformationMatrixForProjectionOntoLatticePlane:");
                                return retMat;
                            }
                            arrayCnt++;
                        }
                    }
                }
            }

            // Sorting by squared length of the fractional coordinates lets the scans below meet
            // the shortest vectors first; both scans start at index 1, skipping the shortest
            // point.
            Array.Sort(ptsArray, (CMVector pt1, CMVector pt2) =>
            {
                double mag1 = pt1.X * pt1.X + pt1.Y * pt1.Y + pt1.Z * pt1.Z;
                double mag2 = pt2.X * pt2.X + pt2.Y * pt2.Y + pt2.Z * pt2.Z;
                if (mag1 < mag2) return -1;
                else if (mag1 > mag2) return 1;
                return 0;
            });

            bool foundOne = false;
            bool foundTwo = false;
            bool parallelTest = false;
            CMVector nvec = new CMVector();
            CMVector xvec = new CMVector();
            CMVector yvec = new CMVector();
            CMVector normvec1 = new CMVector();
            CMVector normvec2 = new CMVector();
            CMVector unitplane = new CMVector();

            for (int i = 1; i < maxnum; i++)
            {
                CMVector pt = ptsArray[i];
                // A point lies in the plane through the origin when h·x + k·y + l·z is zero; the
                // first such point becomes xvec and the next one not parallel to it becomes yvec.
                double dot = Math.Abs(plane.H * pt.X + plane.K * pt.Y + plane.L * pt.Z);
                if (dot < 0.0000001)
                {
                    if (!foundOne)
                    {
                        xvec = pt;
                        foundOne = true;
                        normvec1 = CMUtils.CMVectorMath.Normalize(xvec);
                    }
                    else
                    {
                        normvec2 = CMUtils.CMVectorMath.Normalize(pt);
                        parallelTest = CMUtils.CMVectorMath.VectorsAreParallel(normvec1, normvec2);
                        if (!parallelTest)
                        {
                            yvec = pt;
                            foundTwo = true;
                            break;
                        }
                    }
                }
            }
            if (!(foundOne && foundTwo))
            {
                Logger.Instance.WarnFormat("Cannot find two non-parallel vectors in plane (foundX = {0}; foundY = {1})", foundOne, foundTwo);
                return retMat;
            }
            else
            {
                // unitplane is normal to the two in-plane vectors; its sign fixes which side of
                // the plane the third vector must lie on.
                unitplane = CMUtils.CMVectorMath.Cross(normvec1, normvec2);
                CMVector plane2 = CMUtils.CMVectorMath.Normalize(unitplane);
                if (useSmallestCell)
                {
                    double dotMin = 999;
                    double dotMax = 0;
                    CMVector normvec3 = new CMVector();
                    double vol;
                    int maxi = 0;
                    foundOne = false;
                    for (int i = 1; i < maxnum; i++)
                    {
                        CMVector pt = ptsArray[i];
                        // Points in the plane are skipped, and so are points on the far side of
                        // the normal.
                        double scale = Math.Abs(plane.H * pt.X + plane.K * pt.Y + plane.L * pt.Z);
                        if (scale < 0.0000001)
                        {
                            continue;
                        }
                        normvec3 = CMUtils.CMVectorMath.Normalize(pt);
                        double dot = CMUtils.CMVectorMath.Dot(normvec3, plane2);
                        if (dot <= 0.0)
                        {
                            continue;
                        }
                        nvec = pt;
                        // build matrix
                        for (int s = 0; s < 3; s++)
                        {
                            mat[0, s] = xvec[s];
                            mat[1, s] = yvec[s];
                            mat[2, s] = nvec[s];
                        }
                        // vol is the new cell volume in units of the old cell; near-zero or
                        // negative volumes are rejected, keeping the basis right-handed.
                        vol = CMUtils.CMMatrixMath.Determinant(mat);
                        if (vol <= 0.001)
                        {
                            continue;
                        }
                        // dotMin holds the smallest volume so far, starting at 999 so the first
                        // valid point takes the else branch; volumes within 0.001 of it are ties,
                        // won by the larger cosine to the normal, i.e. the point nearest
                        // perpendicular.
                        double diffvol = Math.Abs(Math.Abs(vol) - Math.Abs(dotMin));
                        if (diffvol < 0.001)
                        {
                            if (dot > dotMax)
                            {
                                maxi = i;
                                dotMax = dot;
                            }
                        }
                        else if (vol < dotMin)
                        {
                            dotMin = vol;
                            foundOne = true;
                            maxi = i;
                            dotMax = dot;
                        }
                    }
                    if (!foundOne)
                    {
                        Logger.Instance.Warn("Cannot find perpendicular vector");
                        return retMat;
                    }
                    nvec = ptsArray[maxi];
                }
                else
                {
                    // The plane indices are used as the third row directly, reversed if they point
                    // away from unitplane.
                    nvec.H = plane.H;
                    nvec.K = plane.K;
                    nvec.L = plane.L;
                    double angle = CMUtils.CMVectorMath.IncludedAngle(unitplane, nvec);
                    if (angle > 90.0)
                    {
                        nvec = CMUtils.CMVectorMath.CopyWithScale(nvec, -1.0);
                    }
                }
                // build matrix
                for (int s = 0; s < 3; s++)
                {
                    mat[0, s] = xvec[s];
                    mat[1, s] = yvec[s];
                    mat[2, s] = nvec[s];
                }
                // The matrix is kept only when its determinant fits the lattice centering.
                if (VerifyTransformationMatrix(mat, type))
                {
                    return mat;
                }
                else
                {
                    return retMat;
                }
            }
        }

        /// <summary>
        /// num is the number of lattice points in the centered cell. A determinant above 1 must be
        /// an integer; one in (0, 1] must give an integer times num, so F with det 0.25 gives 1 and
        /// passes while C with det 0.3 gives 0.6 and fails. Zero or negative determinants and
        /// unknown letters return false.
        /// </summary>
        public static bool VerifyTransformationMatrix(CMMatrix m, char latc)
        {
            int num;
            bool isLatticeCentered = true;
            switch (latc)
            {
                case 'P':
                    num = 1;
                    break;
                case 'A':
                case 'B':
                case 'C':
                case 'I':
                    num = 2;
                    break;
                case 'F':
                    num = 4;
                    break;
                case 'R':
                    num = 3;
                    break;
                default:
                    num = 0;
                    isLatticeCentered = false;
                    break;
            }
            if (isLatticeCentered)
            {
                double det = CMVectorMath.Determinant(m);
                if (det > 1.0)
                {
                    isLatticeCentered = CMUtils.MathExtension.IsInteger(det);
                }
                else if (det > 0.0)
                {
                    double check = det * num;
                    isLatticeCentered = CMUtils.MathExtension.IsInteger(check);
                }
                else
                {
                    isLatticeCentered = false;
                }
            }
            return isLatticeCentered;
        }

        /// <summary>
        /// Returns null when there is no disorder; otherwise a clone, expanded n×n×n for
        /// multiplicity above 1 or reduced to P1, whose disordered sites get single occupants,
        /// leaving this crystal unchanged.
        /// </summary>
        public CMCrystal MakeDisorderedSupercell(int multiplicity, bool constrainComposition)
        {
            if (!HasDisorder())
                return null;
            CMCrystal that = (CMCrystal)this.Clone();
            if (multiplicity > 1)
            {
                that.MakeSupercell(multiplicity, multiplicity, multiplicity);
                that.Name = this.Name + string.Format(" {0}x{1}x{2} Supercell", multiplicity, multiplicity, multiplicity);
            }
            else
            {
                that.DiscardSymmetry();
                that.Name = this.Name + " (P1)";
            }
            if (constrainComposition)
            {
                // Reference sites and atoms come from this crystal, not the clone, so the
                // occupancies read are the original fractional ones.
                that.DisorderSupercellWithMultiplicity(multiplicity, Sites, AtomsInZerothUnitCell);
            }
            else
            {
                that.RandomDisorderSupercell();
            }
            return that;
        }

        /// <summary>
        /// For each disordered reference site, collects the supercell sites that are images of its
        /// atoms, shares them among its occupants and any vacancy in proportion to occupancy,
        /// assigns them at random, and finally calls Generate.
        /// </summary>
        private void DisorderSupercellWithMultiplicity(int multiplicity, IEnumerable<CMSite> referenceSites, List<CMAtom> referenceAtoms)
        {
            foreach (CMSite refSite in referenceSites)
            {
                if (!refSite.HasDisorder())
                    continue;
                // Number of positions for this site in the supercell, e.g. 4 per cell with
                // multiplicity 2 gives 32.
                int numAtomsOfThisSite = refSite.NumInCell * multiplicity * multiplicity * multiplicity;
                List<CMSite> sitesToDisorder = new List<CMSite>();
                foreach (CMAtom atom in referenceAtoms)
                {
                    if (!object.ReferenceEquals(atom.Site, refSite))
                        continue;
                    CMVector vec1 = atom.FracCoordinates;
                    foreach (CMSite site in Sites)
                    {
                        CMVector vec2 = site.FracCoordinates;
                        // Scaling supercell coordinates by the multiplicity and folding into the
                        // cell gives the position in the original cell; with multiplicity 2, 0.75
                        // becomes 1.5 and then 0.5. The match tolerance is
                        // kMinOccupancyForVisualizingDisorder.
                        CMVector vec3 = CMVectorMath.CopyWithScale(vec2, multiplicity);
                        vec3.X = CMUtils.MathExtension.MoveIntoCell(vec3.X);
                        vec3.Y = CMUtils.MathExtension.MoveIntoCell(vec3.Y);
                        vec3.Z = CMUtils.MathExtension.MoveIntoCell(vec3.Z);
                        if (CMVectorMath.AreWithinTolerance(vec3, vec1, kMinOccupancyForVisualizingDisorder))
                        {
                            sitesToDisorder.Add(site);
                        }
                    }
                }

                List<CMSiteOccupant> occ = new List<CMSiteOccupant>();
                double tot = 0;
                // Occupants below kMinOccupancyForVisualizingDisorder take no positions; tot sums
                // the kept shares so the counts below are normalized.
                foreach (CMSiteOccupant occupant in refSite.Occupants)
                {
                    if (occupant.Occupancy < kMinOccupancyForVisualizingDisorder)
                        continue;
                    occ.Add(occupant);
                    tot += occupant.Occupancy;
                }
                if (refSite.TotalOccupancy < 1.0)
                {
                    // Missing occupancy becomes a vacancy occupant "Vc" when it is large enough to
                    // count.
                    double occupancy = 1.0 - refSite.TotalOccupancy;
                    if (occupancy >= kMinOccupancyForVisualizingDisorder)
                    {
                        CMSiteOccupant v = new CMSiteOccupant("Vc", occupancy);
                        occ.Add(v);
                        tot += occupancy;
                    }
                }

                foreach (CMSiteOccupant occupant in occ)
                {
                    // Fe 0.6 and Ni 0.4 over 32 positions give Fe round(19.2) = 19; Ni, being
                    // last, takes every position still unassigned.
                    int counted = CMUtils.MathExtension.NearestInteger(numAtomsOfThisSite * occupant.Occupancy / tot);
                    if (occupant == occ.Last<CMSiteOccupant>()) // last one gets the rest of the atoms
                        counted = sitesToDisorder.Count;

                    Random rand = new Random();
                    for (int i = 0; i < counted; i++)
                    {
                        if (sitesToDisorder.Count == 0)
                        {
                            break;
                        }
                        // Each picked site is removed from the list so no position gets two
                        // occupants, and the loop ends early when positions run out.
                        double index = rand.NextDouble();
                        int ival = (int)(index * sitesToDisorder.Count);
                        CMSite site = sitesToDisorder[ival];
                        sitesToDisorder.Remove(site);

                        CMSiteOccupant newOccupant = (CMSiteOccupant)occupant.Clone();
                        // Vacancies stay as invisible hollow sites with zero occupancy; real
                        // occupants become fully occupied.
                        if (newOccupant.Symbol.Equals("Vc"))
                        {
                            newOccupant.Occupancy = 0;
                            site.Visible = false;
                            site.SphereStyle = CMSphereStyle.kSphereStyleHollowVacancy;
                        }
                        else
                        {
                            newOccupant.Occupancy = 1.0;
                        }
                        site.Occupants = new List<CMSiteOccupant>() { newOccupant };
                        site.ResetColorAndRadius();
                    }
                }
            }
            // Generate runs once, after every disordered reference site has had its positions
            // reassigned.
            Generate();
        }
    }
}
