/*
 * Samples points on the probe-accessible surface of a structure and turns them into a rendered
 * surface, and also lists interatomic distances. GenerateProbeSphere fills ProbePoints with
 * offsets that the two SurfacePointsForProbeCentredAt overloads move to a probe centre, so it must
 * run before either of them. ProbeSpherePositions and VerifyProbeSphereTouchesAtoms find or test
 * probe placements against three atoms. ArcPointsForProbeCentredAt samples the arc of a probe
 * resting against two atoms. ReconstructSurface takes the points from SurfacePointsForProbeRadius
 * and reconstructs a CMGraphicsSurface from them on a background continuation while a progress
 * display is shown.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Windows;
using System.Globalization;
using System.Drawing;
using System.Runtime.InteropServices;
using CMUtils;
using AlreDor.Services;
using AlreDor.CMGraphics.SurfaceReconstruction;
using System.Threading.Tasks;
using System.Linq;

namespace AlreDor.Model
{
    public abstract partial class CMStructure : CMIRedBlueStereo, ICloneable
    {
        private static readonly string[] anions = new string[] { "O", "N", "F", "Cl", "Br", "I", "OH", "Wa" };
        private static readonly string[] aluminosilicate = new string[] { "Al", "Si" };

        /// <summary>
        /// Keeps the ProbePoints, placed around probeCen, that lie outside every contact atom and
        /// inside the patch of the probe sphere bounded by the atoms' contact points. Each kept
        /// point takes the colour of the nearest atom tested. With fewer than three atoms there are
        /// no triangles, so only points that fall inside an atom are returned.
        /// </summary>
        private List<CMColorPoint> SurfacePointsForProbeCentredAt(CMVector probeCen, double probeRadius, ref List<CMAtom> atomsInContact)
        {
            int numBehind = atomsInContact.Count;

            List<CMAtom> atomsBehind = new List<CMAtom>(atomsInContact);

            // The reordering only happens here, and atomsInContact is then reassigned through ref,
            // so the caller sees the sorted order. With three or fewer atoms, the caller's list
            // and its order are left untouched.
            if (numBehind > 3)
            {
                // The possibility exists for more than 3 atoms to be in contact with the probe because of
                // pathological atom packings; the CMVectorMath functions for working out whether a point
                // is within a spherical triangle do not allow triangles with more than 180 degrees between
                // corners. In this special case we find the centroid of the atoms in contact, then sort
                // them by bearing around that point; then continue as before.

                CMVector vecCen = new CMVector(0, 0, 0);
                foreach (CMAtom atom in atomsInContact)
                {
                    vecCen = CMVectorMath.Add(vecCen, atom.OrthoCoordinates);
                }

                vecCen = CMVectorMath.CopyWithScale(vecCen, 1.0 / numBehind);

                // Sorting by bearing about the centroid puts neighbouring atoms next to each
                // other. This is needed because the fan triangles built below join atom 0 to each
                // consecutive pair.
                atomsBehind = atomsBehind.OrderBy(a => CMVectorMath.Bearing(CMVectorMath.SubtractVector(a.OrthoCoordinates, vecCen))).ToList();

                atomsInContact = atomsBehind;

            }

            // atomCentres holds contact points rather than atom centres: for each atom, the point
            // on the probe sphere in the direction of that atom. These contact points are the
            // corners of the spherical triangles.
            CMVector[] atomCentres = new CMVector[numBehind];

            int index = 0;
            foreach (CMAtom atom in atomsInContact)
            {
                CMVector atomCen = atom.OrthoCoordinates;
                CMVector vecAtomToProbe = CMVectorMath.SubtractVector(atomCen, probeCen);
                Double distAtomToProbe = vecAtomToProbe.Magnitude();
                // Rescales the probe-to-atom vector to length probeRadius. For example, an atom
                // 2.9 away with probeRadius 1.4 gives a factor of 1.4/2.9.
                CMVector vecOnAtomSurface = CMVectorMath.CopyWithScale(vecAtomToProbe, probeRadius / distAtomToProbe);

                CMVector surfaceCen = CMVectorMath.Add(vecOnAtomSurface, probeCen);
                atomCentres[index++] = surfaceCen;
            }

            List<CMColorPoint> surfacePoints = new List<CMColorPoint>();

            int numProbePoints = ProbePoints.Count;
            for (index = 0; index < numProbePoints; index++)
            {
                // 'roundProbePoint' is a vector from the probe's centre in 3D space that might be part of the surface; what we need to find out is whether it's in contact with neighbouring atoms.

                CMVector roundProbePoint = CMVectorMath.Add(ProbePoints[index], probeCen);

                // shortDist starts far above any real distance, so the first atom checked always
                // sets closeColor. The transparent black default stays only if the loop breaks on
                // the first atom.
                bool isNeighboured = true;
                double shortDist = 9.999E101;
                CMColor closeColor = new CMColor(0, 0, 0, 0);

                foreach (CMAtom atom in atomsInContact)
                {
                    CMVector atomCen = atom.OrthoCoordinates;
                    double distToAtom = CMVectorMath.VectorDistance(roundProbePoint, atomCen);
                    // A point inside any contact atom is buried by that atom. The loop stops
                    // there, so closeColor reflects only the atoms checked before it.
                    if (distToAtom < atom.Radius)
                    {
                        isNeighboured = false;
                        break;
                    }

                    if (distToAtom < shortDist)
                    {
                        shortDist = distToAtom;
                        closeColor = atom.Color;
                    }
                }

                // isExposed stays true for a point that broke out of the atom loop. Only points
                // outside all atoms go through the triangle test, and for them it starts false.
                bool isExposed = true;

                if (isNeighboured)
                {
                    isExposed = false;
                    // Fans out numBehind-2 triangles from corner 0. Four atoms give (0,1,2) and
                    // (0,2,3); three atoms give just (0,1,2).
                    for (int ix = 0; ix < numBehind - 2; ix++)
                    {
                        int i1 = 0, i2 = ix + 1, i3 = ix + 2;

                        CMVector cornerA = atomCentres[i1];
                        CMVector cornerB = atomCentres[i2];
                        CMVector cornerC = atomCentres[i3];

                        if (CMVectorMath.PointInSphericalTriangle(roundProbePoint, cornerA, cornerB, cornerC, probeCen))
                        {
                            isExposed = true;
                            break;
                        }
                    }
                }

                if (isExposed)
                {
                    CMColorPoint cp = new CMColorPoint();
                    cp.Point = roundProbePoint;
                    cp.ColorRec = closeColor;
                    // The normal runs from the surface point back towards the probe centre.
                    cp.Normal = CMVectorMath.Normalize(CMVectorMath.SubtractVector(probeCen, roundProbePoint));
                    surfacePoints.Add(cp);
                }
            }

            return surfacePoints;
        }
        /// <summary>
        /// Moves the probe centre to a position against both atoms, then samples the arc of the
        /// probe sphere between its contact directions towards the two atom centres. Endpoints are
        /// skipped, and points are kept only within the probe centre's distance of the atom axis.
        /// </summary>
        private List<CMColorPoint> ArcPointsForProbeCentredAt(CMVector probeCen, double probeRadius, CMAtom sourceAtom, CMAtom neighbourAtom)
        {
            var cps = new List<CMColorPoint>();

            CMVector cenA = sourceAtom.OrthoCoordinates;
            CMVector cenB = neighbourAtom.OrthoCoordinates;
            CMVector vecCenToProbeA = CMVectorMath.SubtractVector(probeCen, cenA);
            // Despite its name, vecCenToProbeB is the vector from atom A to atom B. It serves as
            // the axis direction in the angle tests.
            CMVector vecCenToProbeB = CMVectorMath.SubtractVector(cenB, cenA);
            // IncludedAngle is converted with DegToRad, so it works in degrees, while Math.Sin and
            // Math.Acos below need radians.
            Double angCentre = CMMath.DegToRad * CMVectorMath.IncludedAngle(vecCenToProbeA, vecCenToProbeB);
            Double atomDist = CMVectorMath.VectorDistance(cenA, cenB);

            var additionalScaleAtomB = neighbourAtom.Radius + probeRadius;
            Double side1 = atomDist;
            Double side2 = sourceAtom.Radius + probeRadius;
            // Law of cosines on the triangle with sides atomDist, rA+rp and rB+rp; angA is the
            // angle at A between A→B and a probe touching both atoms. For radii 1.5, 1.5, probe
            // 1.4 and distance 3: cosA = (9+8.41-8.41)/(2·3·2.9) ≈ 0.517, so angA ≈ 58.9°.
            Double cosA = (side1 * side1 + side2 * side2 - additionalScaleAtomB * additionalScaleAtomB) / (2.0 * side1 * side2);
            Double angA = Math.Acos(cosA);

            // angleProbeSep is the angle at A between the given probe centre and that touching
            // direction. The chord between them on a circle of radius side2 about A is split,
            // using sines, into a multiple of A→probe and a multiple of A→B, and both are added to
            // probeCen.
            Double angleProbeSep = angCentre - angA;

            Double chordLength = 2.0 * side2 * Math.Sin(0.5 * angleProbeSep);
            Double angleAbet = chordLength / Math.Sin(angCentre);

            Double fracAtomSep = Math.Sin(Math.PI / 2 - 0.5 * angleProbeSep) * angleAbet / atomDist;
            Double fracProbePos = -Math.Sin(Math.PI / 2 - 0.5 * angleProbeSep - angA) * angleAbet / side2;

            CMVector vecToArcCenterA = CMVectorMath.CopyWithScale(vecCenToProbeA, fracProbePos);
            CMVector vecToArcCenterB = CMVectorMath.CopyWithScale(vecCenToProbeB, fracAtomSep);

            probeCen = CMVectorMath.Add(probeCen, vecToArcCenterA);
            probeCen = CMVectorMath.Add(probeCen, vecToArcCenterB);

            // Equation of line from atom to neighbour centre

            Double ldistAtom = CMVectorMath.DistanceToLine(cenA, cenB, probeCen);

            // ldistAtom, computed just above from the shifted centre, is that centre's distance to
            // the A–B line. vec1 and vec2 point from the shifted centre to the two atom centres.
            CMVector vec1 = CMVectorMath.SubtractVector(cenA, probeCen);
            Double magV1 = vec1.Magnitude();
            CMVector vec2 = CMVectorMath.SubtractVector(cenB, probeCen);
            Double magV2 = vec2.Magnitude();

            // arvec1 and arvec2 are the contact directions on the probe sphere. The arc between
            // them has length probeRadius times their angle in radians.
            CMVector arvec1 = CMVectorMath.CopyWithScale(vec1, probeRadius / magV1);
            CMVector arvec2 = CMVectorMath.CopyWithScale(vec2, probeRadius / magV2);

            Double iang = CMMath.DegToRad * CMVectorMath.IncludedAngle(arvec1, arvec2);

            var clen = probeRadius * iang;

            var niarc = clen / kSamplingInterval;
            // steps is the arc length divided by kSamplingInterval, truncated. When it is 0 or 1
            // the loop does not run and no points are returned.
            int steps = (int)niarc;

            for (int step = 1; step < steps; step++)
            {
                // Blends the two contact vectors and renormalises to probeRadius. The weight on
                // arvec1 grows with step, so later steps lie nearer atom A's contact direction.
                CMVector v1 = CMVectorMath.CopyWithScale(arvec1, (1.0 * step) / (1.0 * steps));
                CMVector v2 = CMVectorMath.CopyWithScale(arvec2, 1.0 - (1.0 * step) / (1.0 * steps));

                CMVector vec1f = CMVectorMath.Add(v1, v2);
                CMVector unit = CMVectorMath.Normalize(vec1f);
                vec1f = CMVectorMath.CopyWithScale(unit, probeRadius);
                CMVector vec = CMVectorMath.Add(vec1f, probeCen);

                CMVector nvec = CMVectorMath.SubtractVector(vec, probeCen);
                Double ang2 = CMVectorMath.IncludedAngle(nvec, vecCenToProbeB);
                // dist is the component of the sample offset perpendicular to A→B. Only points
                // nearer to that direction than ldistAtom are kept.
                Double dist = probeRadius * Math.Sin(CMMath.DegToRad * ang2);

                if (dist < ldistAtom)
                {
                    CMColor closeColor;

                    // Uses integer halving: with steps = 5, steps 3 and 4 take the source atom's
                    // colour and steps 1 and 2 take the neighbour's.
                    if (step > steps / 2)
                        closeColor = sourceAtom.Color;
                    else
                        closeColor = neighbourAtom.Color;

                    var cp = new CMColorPoint();
                    cp.Point = vec;
                    cp.ColorRec = closeColor;
                    // As in the three-atom patch, the normal points from the surface point towards
                    // the probe centre.
                    cp.Normal = CMVectorMath.CopyWithScale(unit, -1);
                    cps.Add(cp);
                }
            }

            return cps;

        }

        /// <summary>
        /// The centres at which a probe sphere of probeRadius touches all three atoms: the points
        /// lying radius plus probeRadius from each atom centre. There are two, one on each side of
        /// the plane of the centres, or none when the spheres are too far apart.
        /// </summary>
        private List<CMVector> ProbeSpherePositions(double probeRadius, CMAtom atomA, CMAtom atomB, CMAtom atomC)
        {
            List<CMVector> positions = new List<CMVector>();
            CMVector p1 = atomA.OrthoCoordinates;
            double r1 = atomA.Radius + probeRadius;
            double r2 = atomB.Radius + probeRadius;
            double r3 = atomC.Radius + probeRadius;

            CMVector p2p1 = CMVectorMath.SubtractVector(atomB.OrthoCoordinates, p1);
            CMVector p3p1 = CMVectorMath.SubtractVector(atomC.OrthoCoordinates, p1);
            double d = CMVectorMath.VectorDistance(atomB.OrthoCoordinates, p1);
            // Coincident A and B give no x axis, so the list is returned empty. Collinear centres
            // are rejected below the same way.
            if (d == 0) return positions;
            // Builds an orthonormal frame at A: ex towards B, ey in the plane of the three centres
            // towards C, and ez normal to that plane. j equals eyLength, so it is non-zero by the
            // time y divides by it.
            CMVector ex = CMVectorMath.CopyWithScale(p2p1, 1.0 / d);
            double i = CMVectorMath.Dot(ex, p3p1);
            CMVector eyUnscaled = CMVectorMath.SubtractVector(p3p1, CMVectorMath.CopyWithScale(ex, i));
            double eyLength = CMVectorMath.VectorDistance(eyUnscaled, CMVectorMath.ZeroVector());
            // collinear centres have no unique pair of positions
            if (eyLength == 0) return positions;
            CMVector ey = CMVectorMath.CopyWithScale(eyUnscaled, 1.0 / eyLength);
            CMVector ez = CMVectorMath.Cross(ex, ey);
            double j = CMVectorMath.Dot(ey, p3p1);

            // x, y and z are the frame coordinates of the point at distance r1, r2 and r3 from the
            // centres. A negative z² means the three expanded spheres do not share a point.
            double x = (r1 * r1 - r2 * r2 + d * d) / (2 * d);
            double y = (r1 * r1 - r3 * r3 + i * i + j * j) / (2 * j) - i / j * x;
            double zSquared = r1 * r1 - x * x - y * y;
            if (zSquared < 0) return positions;
            double z = Math.Sqrt(zSquared);

            CMVector inPlane = CMVectorMath.Add(p1, CMVectorMath.Add(CMVectorMath.CopyWithScale(ex, x), CMVectorMath.CopyWithScale(ey, y)));
            // Worked example: A at the origin, B at (2,0,0), C at (0,2,0), each with radius plus
            // probe radius 2, gives x = 1, y = 1, z = √2, so the positions are (1, 1, ±√2). When
            // z² is exactly 0, the two entries are the same point.
            positions.Add(CMVectorMath.Add(inPlane, CMVectorMath.CopyWithScale(ez, z)));
            positions.Add(CMVectorMath.SubtractVector(inPlane, CMVectorMath.CopyWithScale(ez, z)));
            return positions;
        }

        /// <summary>
        /// Returns false as soon as any pair of atoms is too far apart for one probe to bridge,
        /// that is, more than both radii plus two probe radii. Otherwise it compares angles at the
        /// vertex opposite the longest side.
        /// </summary>
        private bool VerifyProbeSphereTouchesAtoms(CMAtom atomA, CMAtom atomB, CMAtom atomC, double probeRadius)
        {
            CMVector cenA = atomA.OrthoCoordinates;
            Double radA = atomA.Radius;
            CMVector cenB = atomB.OrthoCoordinates;
            Double radB = atomB.Radius;
            CMVector cenC = atomC.OrthoCoordinates;
            Double radC = atomC.Radius;

            Double AToBDist = CMVectorMath.VectorDistance(cenA, cenB);
            if (AToBDist > radA + radB + 2 * probeRadius)
                return false;

            Double AToCDist = CMVectorMath.VectorDistance(cenA, cenC);
            if (AToCDist > radA + radC + 2 * probeRadius)
                return false;

            Double BToCDist = CMVectorMath.VectorDistance(cenB, cenC);
            if (BToCDist > radB + radC + 2 * probeRadius)
                return false;

            // Reorder so that the longest side runs from A to C

            bool acLongest = AToCDist >= AToBDist && AToCDist >= BToCDist;

            // Swaps atoms so that the longest side is A–C and B is the vertex opposite it.
            // Swapping A and B exchanges the AC and BC lengths, while swapping B and C exchanges
            // AB and AC. On ties, AC is preferred, so no swap is made.
            if (!acLongest && BToCDist >= AToBDist && BToCDist >= AToCDist)
            {
                CMVector tmp = cenA;
                cenA = cenB;
                cenB = tmp;
                Double tmpr = radA;
                radA = radB;
                radB = tmpr;
                Double tmpd = AToCDist;
                AToCDist = BToCDist;
                BToCDist = tmpd;
            }
            else if (!acLongest && AToBDist >= AToCDist && AToBDist >= BToCDist)
            {
                CMVector tmp = cenB;
                cenB = cenC;
                cenC = tmp;
                Double tmpr = radB;
                radB = radC;
                radC = tmpr;
                Double tmpd = AToBDist;
                AToBDist = AToCDist;
                AToCDist = tmpd;
            }

            Double radAp = radA + probeRadius;
            Double radBp = radB + probeRadius;
            Double radCp = radC + probeRadius;

            // angA is the angle at B between B→C and a probe touching B and C, angC is the same
            // for B→A, and angB is the triangle's own angle at B.
            Double cosa = (BToCDist * BToCDist + radBp * radBp - radCp * radCp) / (2.0 * BToCDist * radBp);

            Double angA = Math.Acos(cosa);

            Double cosc = (AToBDist * AToBDist + radBp * radBp - radAp * radAp) / (2.0 * AToBDist * radBp);

            Double angC = Math.Acos(cosc);

            Double cosb = (AToBDist * AToBDist + BToCDist * BToCDist - AToCDist * AToCDist) / (2.0 * AToBDist * BToCDist);

            Double angB = Math.Acos(cosb);

            Double aSum = angA + angC;

            // The two probe angles must together cover the angle at B. Three atoms of radius 1.5
            // spaced 3 apart with probe 1.4 give 58.9° + 58.9° against 60°, so the method returns
            // true.
            if (aSum < angB)
            {
                /* No probe sphere, so that no points are sampled */
                return false;
            }

            return true; // required probe sphere exists
        }

        /// <summary>
        /// Rings of constant elevation are spaced by kSamplingInterval along the surface. Each ring
        /// holds floor(circumference / interval) points, with a minimum of one, so a pole ring
        /// yields a single point. A ring of radius 1 with interval 0.25 gets 25 points.
        /// </summary>
        private void GenerateProbeSphere(double radius)
        {
            Double angElevation = radius * kMaxElevation;
            var numSteps = (int)(angElevation / kSamplingInterval);
            Double angPerElevationSlice = kMaxElevation / numSteps;
            int npoints = 0;
            Double elevation = 0;
            // The first pass only counts points to size the array. It stops below kMaxElevation,
            // while the filling pass runs through kMaxElevation inclusive.
            while (elevation < kMaxElevation)
            {
                // Elevation 0 is the pole at z = -radius.
                Double theZ = -radius * Math.Cos(elevation);
                Double ringRadius = Math.Sqrt(radius * radius - theZ * theZ);

                // calculate points around the atom
                Double ringCircum = 2.0 * Math.PI * ringRadius;

                var numRingAtoms = (int)(ringCircum / kSamplingInterval);

                if (numRingAtoms < 1) numRingAtoms = 1;

                npoints += numRingAtoms;

                elevation += angPerElevationSlice;
            }

            CMVector[] lprobePoints = new CMVector[npoints];

            int pointsCounter = 0;
            elevation = 0;

            while (elevation <= kMaxElevation)
            {
                Double theZ = -radius * Math.Cos(elevation);
                Double ringRadius = Math.Sqrt(radius * radius - theZ * theZ);

                // calculate points around the atom
                Double ringCircum = 2.0 * Math.PI * ringRadius;

                var numRingAtoms = (int)(ringCircum / kSamplingInterval);
                if (numRingAtoms < 1) numRingAtoms = 1;

                Double angPerRing = 2.0 * Math.PI / numRingAtoms;

                Double bearing = 0.0;
                for (int iatom = 0; iatom < numRingAtoms; iatom++)
                {
                    CMVector pos = new CMVector(ringRadius * Math.Cos(bearing), ringRadius * Math.Sin(bearing), theZ);
                    // Any extra points from the inclusive final ring are dropped here, so the
                    // array sized by the first pass is not overrun.
                    if (pointsCounter >= npoints)
                        break;
                    lprobePoints[pointsCounter++] = pos;
                    bearing += angPerRing;
                }

                elevation += angPerElevationSlice;
            }

            ProbePoints = lprobePoints.ToList();
        }

        /// <summary>
        /// Returns every probe point moved to probeCen, coloured mid grey. Unlike the contact-based
        /// overload, the normals point outward from the probe centre.
        /// </summary>
        private List<CMColorPoint> SurfacePointsForProbeCentredAt(CMVector probeCen)
        {
            List<CMColorPoint> surfacePoints = new List<CMColorPoint>();

            CMColor col = new CMColor(0.5, 0.5, 0.5, 1.0);

            int numPoints = ProbePoints.Count;
            for (int icount = 0; icount < numPoints; icount++)
            {
                CMVector pos = CMVectorMath.Add(ProbePoints[icount], probeCen);

                CMColorPoint cp = new CMColorPoint();
                cp.Point = pos;
                cp.Normal = CMVectorMath.Normalize(ProbePoints[icount]);
                cp.ColorRec = col;
                surfacePoints.Add(cp);
            }

            return surfacePoints;
        }

        /// <summary>
        /// With no surface points, no surface is built and true is returned.
        /// </summary>
        public bool ReconstructSurface(System.Func<string, double> getVanDerWaalsRadius, IProgressBarService progress)
        {
            var ok = true;

            SurfacePoints = SurfacePointsForProbeRadius(SurfaceProbeRadius, getVanDerWaalsRadius);

            if (SurfacePoints.Count > 0)
            {
                GLSurface = new CMGraphicsSurface(SurfacePoints, 1.5, kSamplingInterval);
                // ok is captured by the continuation, so the returned value shows a failure only
                // if Reconstruct has already thrown by the time ShowSync returns.
                var task = Task.Delay(100).ContinueWith((_) =>
                {
                    try
                    {
                        GLSurface.Reconstruct(progress);
                    }
                    catch (Exception ex)
                    {
                        ok = false;
                        AlreDor.Utils.Logger.Instance.ErrorFormat("There was an error generating the surface: {0}", ex.ToString());
                    }
                    finally
                    {
                        // Hide runs whether or not Reconstruct throws, so the progress display is
                        // always closed.
                        progress.Hide();
                    }
                });

                progress.ShowSync("Reconstructing surface");
            }
            return ok;
        }

        /// <summary>
        /// Every distance between minDistance and maxDistance from each of fromAtoms to an atom of
        /// one of toSymbols, shortest first. Without duplicates, a pair of labels at one distance
        /// (symmetry copies, or the same pair seen from its other end) is listed once.
        /// </summary>
        public List<CMDistanceExplorer> DistancesFromAtoms(List<CMAtom> fromAtoms, List<string> toSymbols, double minDistance, double maxDistance,
                                                          bool includeDuplicates, IProgressBarService progress)
        {
            List<CMDistanceExplorer> results = new List<CMDistanceExplorer>();
            HashSet<string> seen = new HashSet<string>();
            // Target atoms are filtered once by principal element symbol rather than for every
            // source atom.
            List<CMAtom> toAtoms = Atoms.Where(atom => toSymbols.Contains(atom.PrincipalElementSymbol())).ToList();
            foreach (CMAtom fromAtom in fromAtoms)
            {
                progress?.IncrementProgress(fromAtoms.Count);
                foreach (CMAtom toAtom in toAtoms)
                {
                    // Reference equality skips an atom's distance to itself. Both range bounds are
                    // inclusive.
                    if (toAtom == fromAtom) continue;
                    double distance = CMVectorMath.VectorDistance(fromAtom.OrthoCoordinates, toAtom.OrthoCoordinates);
                    if (distance < minDistance || distance > maxDistance) continue;
                    if (!includeDuplicates)
                    {
                        string[] labels = { fromAtom.LabelForAtomOrSite(), toAtom.LabelForAtomOrSite() };
                        Array.Sort(labels, StringComparer.Ordinal);
                        // The key joins the two labels in ordinal order with the distance at four
                        // decimals, so A→B and B→A produce the same key. Distances that round
                        // alike, such as 2.00001 and 2.00004, also count as duplicates.
                        if (!seen.Add(string.Format(CultureInfo.InvariantCulture, "{0}|{1}|{2:F4}", labels[0], labels[1], distance))) continue;
                    }
                    results.Add(new CMDistanceExplorer
                    {
                        FromAtom = fromAtom,
                        ToAtom = toAtom,
                        Distance = distance,
                        FromSymbol = fromAtom.PrincipalElementSymbol(),
                        ToSymbol = toAtom.PrincipalElementSymbol()
                    });
                }
            }
            // OrderBy is stable, so equal distances keep the order in which they were found.
            return results.OrderBy(result => result.Distance).ToList();
        }

        public class BondTable
        {
            public string FromAtom;
            public string ToAtom;
            public double BMin;
            public double BMax;

            public BondTable(string f, string t, double min, double max)
            {
                FromAtom = f;
                ToAtom = t;
                BMin = min;
                BMax = max;
            }
        }

        public class CMDistanceExplorer
        {
            public CMAtom FromAtom { get; set; }
            public CMAtom ToAtom { get; set; }
            public double Distance { get; set; }
            /// <summary>
            /// DistancesFromAtoms sets neither SigmaDistance nor Rank, so entries built there carry
            /// 0 for both.
            /// </summary>
            public double SigmaDistance { get; set; }
            public double Rank { get; set; }
            public string FromSymbol { get; set; }
            public string ToSymbol { get; set; }

            public string ToLabel
            {
                get { return ToAtom.LabelForAtomOrSite(); }
            }

            public string FromLabel
            {
                get { return FromAtom.LabelForAtomOrSite(); }
            }

            public string Bond
            {
                get { return string.Format(CultureInfo.InvariantCulture, "{0} - {1}", FromAtom.PrincipalElementSymbol(), ToAtom.PrincipalElementSymbol()); }
            }

            public double DistanceRatio
            {
                // Divides the distance by the summed radii: 3.0 between two atoms of radius 1.5
                // gives 1.0.
                get { return Distance / (FromAtom.Radius + ToAtom.Radius); }
            }
        }

        public class DistanceComparer : IComparer
        {
            public int Compare(object x, object y)
            {
                CMBond bondA = x as CMBond;
                CMBond bondB = y as CMBond;
                // Math.Sign keeps length differences below 1 from collapsing to 0, as an integer
                // cast would.
                return Math.Sign(bondA.Length() - bondB.Length());
            }
        }

        public struct CMAtomCentre
        {
            public CMVector fracCoordinates;
            public CMVector orthoCoordinates;
            public double radius;
        }

        public struct TurboAtom
        {
            public int index;
            public string symbol;
            public CMVector fracCoordinates;
            public CMVector orthoCoordinates;
        }

        private struct TurboBond
        {
            public int index1;
            public int index2;
            public double distance;
        }
    }
}
