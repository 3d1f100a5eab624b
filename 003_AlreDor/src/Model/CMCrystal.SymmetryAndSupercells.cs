/*
 * Handles a crystal's symmetry operators (Geps) and sites. It expands a site into its distinct
 * symmetry images and lowers the crystal to P 1 by turning every generated atom into its own site.
 * It finds symmetry-equivalent lattice planes, adds centring and inversion operators, prunes
 * duplicate operators and sites, and derives per-site positional constraints and multiplicities.
 * It also reshapes the cell through transformation matrices. Most of the work is comparing points
 * or vectors within kMinDeltaX after folding them into the unit cell. Methods that move or rebuild
 * sites first empty the bonds, polyhedra, atoms and atom vectors and then call Regenerate, so
 * nothing built from the old sites is kept.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CMUtils;
using AlreDor.Utils;
using System.Xml.Serialization;
using System.Windows.Media.Media3D;
using System.Xml.Schema;

namespace AlreDor.Model
{
  /// <summary>
  /// A crystal is a structure that has periodic boundary conditions.
  /// </summary>
  public partial class CMCrystal : CMStructure, CMIRedBlueStereo
  {
    ///////////////////////////////////////////////////////////////////////

    private List<CMVector> PointsForSite(CMSite site)
    {
      site.MoveIntoCell();
      List<CMVector> ptArray = new List<CMVector>();
      CMVector fracCoordinate = site.FracCoordinates;
      // Each operator maps the point and InsideCell folds the image back into the cell. The image
      // is kept only if no stored point lies within kMinDeltaX of it, so the list holds the
      // distinct images. For example, a point lying on a mirror maps onto itself under that
      // mirror, so the two operators give one point.
      foreach (CMSymmetryOperator p in Geps) {
        bool match = false;
        CMVector thePt = p.TransformVector(fracCoordinate, OriginShift);
        CMVector thePt2 = CMVectorMath.InsideCell(thePt);
        foreach (CMVector v in ptArray) {
          CMVector pt2 = v.Clone();
          if (CMVectorMath.AreWithinTolerance(pt2, thePt2, kMinDeltaX)) {
            match = true;
            break;
          }
        }
        if (!match) {
          CMVector p1 = thePt2.Clone();
          ptArray.Add(p1);
        }
      }
      return ptArray;
    }

    ///////////////////////////////////////////////////////////////////////

    public  void DiscardSymmetry()
    {
      // Generate sites using geps to find qualifying ops for each site.
      List<CMSite> decs = Sites.ToList();
      // In P 1 each site occurs once per cell, so every existing site's count is reset to 1 before
      // the images are turned into sites.
      foreach (CMSite site in Sites) {
        site.NumInCell = 1;
      }

      List<CMAtom> zerothAtoms = GetAtomsInZerothCell();
      // Sorting by SiteID makes all atoms generated from one site adjacent, and OrderBy keeps
      // their relative order. The loop below compares each atom only with lastSite, so it depends
      // on this grouping.
      zerothAtoms = zerothAtoms.OrderBy(a => a.Site.SiteID).ToList();

      CMMatrix cell = OriMat;
      CMMatrix invCell;
      CMMatrixMath.Invert(cell, out invCell);
      CMSite lastSite = null;
      int count = 1;
      foreach (CMAtom theAtom in zerothAtoms) {

        // The first atom of each site group keeps the original site. Every later atom becomes a
        // clone labelled with a running suffix: a site O1 with three atoms in the cell gives O1,
        // O1_2 and O1_3, because count is reset to 1 and pre-incremented.
        if (theAtom.Site == lastSite) {
          CMSite dec1 = (CMSite)lastSite.Clone();
          dec1.FracCoordinates = theAtom.FracCoordinates.Clone();
          dec1.Label = string.Format("{0}_{1}", lastSite.Label, ++count);
          CMSymmetryOperator geh = SymmetryOperatorForAtom(theAtom);
          CMIntMatrix rot = geh.Rotation;
          // The integer rotation part of the operator that produced this atom is copied into a
          // double matrix so it can be multiplied with the thermal tensor and the error vector.
          CMMatrix rot1 = new CMMatrix(rot[0, 0], rot[0, 1], rot[0, 2], rot[1, 0], rot[1, 1], rot[1, 2], rot[2, 0], rot[2, 1], rot[2, 2]);

          // apply symmetry to anisotropic thermal ellipsoid

          if (lastSite.ThermalEllipsoid != null) {
            if (lastSite.ThermalEllipsoid.IsAnisotropic) {
              // The ellipsoid is cloned so that rotating it does not alter the parent site. The
              // tensor becomes R·B·Rᵀ, the usual change of frame for a second-rank tensor.
              CMAnisotropicThermalEllipsoid te = (CMAnisotropicThermalEllipsoid)lastSite.ThermalEllipsoid.Clone();
              CMMatrix ue = te.BAni;
              CMMatrix rt = CMMatrixMath.Transpose(rot1);
              CMMatrix ur = CMMatrixMath.MultiplyMatrix(ue, rt);
              te.BAni = CMMatrixMath.MultiplyMatrix(rot1, ur);
              dec1.ThermalEllipsoid = te;
            }
          }

          // apply symmetry to off-diagonal errors
          CMVector sigmaFrac = lastSite.SigmaFrac;
          // Errors are rotated only when some component is positive. A rotation can flip signs,
          // for example taking (σx, σy, 0) to (−σy, σx, 0), so absolute values keep the
          // uncertainties non-negative.
          if (sigmaFrac.X > 0.0 || sigmaFrac.Y > 0.0 || sigmaFrac.Z > 0.0) {
            CMVector rotSigmaFrac = CMMatrixMath.MultiplyVector(rot1, sigmaFrac);
            dec1.SigmaFrac = new CMVector(Math.Abs(rotSigmaFrac.X), Math.Abs(rotSigmaFrac.Y), Math.Abs(rotSigmaFrac.Z));
          }
          // decs started as a copy of the original sites, so it ends up holding the originals plus
          // one clone for every extra atom in the cell.
          decs.Add(dec1);
        }
        else {
          lastSite = theAtom.Site;
          count = 1;
        }
      }

      
      CMSite[] theSites = decs.ToArray();
      Array.Sort(theSites, CMAtomDescriptor.CompareByLabel);
      SetSites(theSites);

      // update lattice info

      SpaceGroupSymbol = "P 1";
      OriginChoice = 0;
      LatticeType = 'P';
      GenerateGEPs();
      AtomsHasChanged = true;
      UpdateInfo();

      // remove old atoms, bonds, etc.

      DiscardAtomsInZerothCell();

      Generate();
    }

    ///////////////////////////////////////////////////////////////////////

    public IEnumerable<CMIntVector> PlanesRelatedBySymmetryTo(CMIntVector plane)
    {
      // At most one entry is stored per operator, so this buffer holds every result as long as
      // Geps has no more than MaxGEPs operators.
      CMVector[] symPlanes = new CMVector[CMSpaceGroups.MaxGEPs];

      int numSymPlanes = 0;
      
      CMMatrix dirMetrix = DirectMetricTensor;
      // The hkl indices are turned into a vector with the direct metric tensor so that the
      // operators' rotations can act on it. The results are turned back with the reciprocal metric
      // tensor further down.
      CMVector latticeVector = CMVectorMath.LatticeVectorFromHKL(plane.H, plane.K, plane.L, dirMetrix);
      foreach (CMSymmetryOperator geh in Geps) {
        
        CMVector newSPlane = geh.RotateVector(latticeVector);
        bool match = false;
        for (int i = 0; i < numSymPlanes; i++) {
          if (CMVectorMath.AreWithinTolerance(newSPlane, symPlanes[i], kMinDeltaX)) {
            match = true;
            break;
          }
        }
        if (!match) {
          // The first stored vector comes from the first operator. UniquePlanesForMaxIndex skips
          // entry 0 as the plane itself, which holds when that operator leaves vectors unchanged.
          symPlanes[numSymPlanes++] = newSPlane;
        }
      }

      List<CMIntVector> uniqueSymPlanes = new List<CMIntVector>(numSymPlanes);
      CMMatrix recMetrix = ReciprocalMetricTensor;
      for (int i = 0; i < numSymPlanes; i++) {
        CMVector newSPlane = CMVectorMath.LatticeVectorFromPlane(symPlanes[i], recMetrix);
        // Components are rounded to the nearest integers, so small numerical drift from the metric
        // round trip does not survive into the indices.
        uniqueSymPlanes.Add(new CMIntVector(MathExtension.NearestInteger(newSPlane.H), MathExtension.NearestInteger(newSPlane.K), MathExtension.NearestInteger(newSPlane.L)));
      }

      return uniqueSymPlanes;
    }

    ///////////////////////////////////////////////////////////////////////
    // Friedel planes just change the sign of the plane indices.

    public IEnumerable<CMIntVector> PlanesRelatedBySymmetryTo(CMIntVector plane, bool includeFriedel)
    {
      CMVector[] symPlanes = new CMVector[CMSpaceGroups.MaxGEPs];

      int numSymPlanes = 0;
      
      // The original d-spacing is kept so that results whose rounding moved them onto a different
      // plane can be rejected below.
      double d = DSpacing(plane.H, plane.K, plane.L);
      CMMatrix dirMetrix = DirectMetricTensor;
      CMVector latticeVector = CMVectorMath.LatticeVectorFromHKL(plane.H, plane.K, plane.L, dirMetrix);
      CMVector latticeVector2 = CMVectorMath.CopyWithScale(latticeVector, -1.0);
      // With an inversion operator the negated planes already come out of Geps, so the Friedel
      // pass is only run when no inversion operator is present.
      bool useFriedel = includeFriedel && !HasInversionOperator;
      foreach (CMSymmetryOperator geh in Geps) {
        
        CMVector newSPlane = geh.RotateVector(latticeVector);
        // This runs at most twice per operator: once for the rotated plane and once for the
        // rotated Friedel mate. It breaks after the first pass when Friedel mates are not wanted.
        for (int jj = 0; jj < 2; jj++) {
          bool match = false;
          for (int i = 0; i < numSymPlanes; i++) {
            if (CMVectorMath.AreWithinTolerance(newSPlane, symPlanes[i], kMinDeltaX)) {
              match = true;
              break;
            }
          }
          if (!match) {
            symPlanes[numSymPlanes++] = newSPlane;
          }

          if (!useFriedel) {
            break;
          }
          newSPlane = geh.RotateVector(latticeVector2);
        }

      }

      List<CMIntVector> uniqueSymPlanes = new List<CMIntVector>(numSymPlanes);
      CMMatrix recMetrix = ReciprocalMetricTensor;
      for (int i = 0; i < numSymPlanes; i++) {
        
        CMVector newSPlane = CMVectorMath.LatticeVectorFromPlane(symPlanes[i], recMetrix);
        // A result is kept only if its indices are near-rational and the rounded plane has the
        // same d-spacing within kMinDeltaX.
        if (CMVectorMath.HasRationalIndices(newSPlane)) {
          CMIntVector uniqueSymPlane = new CMIntVector(MathExtension.NearestInteger(newSPlane.H), MathExtension.NearestInteger(newSPlane.K), MathExtension.NearestInteger(newSPlane.L));
          double checkSpacing = DSpacing(uniqueSymPlane.H, uniqueSymPlane.K, uniqueSymPlane.L);
          if (Math.Abs(d - checkSpacing) < kMinDeltaX) {
            uniqueSymPlanes.Add(uniqueSymPlane);
          }
        }
      }

      return uniqueSymPlanes;
    }

    ///////////////////////////////////////////////////////////////////////

    public void AppendLatticeCentringGeps()
    {
      char latT = LatticeType;

      // support rhombohedral crystals

      if (latT == 'R' && AxesAreRhombohedral()) {
        latT = 'P';
      }

      // get lattice centring operators, or exit if primitive

      const int kMaxCentringGeps = 3;

      double[,] centreLatticeIds = new double[kMaxCentringGeps+1, 3];
      int nLatticeIds = 0;
      // Bravais fills the rows of centring translations, with row 0 as the primitive entry. A
      // count of one or less therefore means there is nothing to add.
      CMSpaceGroups.Bravais(latT, ref nLatticeIds, centreLatticeIds);
      if (nLatticeIds <= 1) {
        return;
      }

      // Add combinations of Geps and centring operators.

      List<CMSymmetryOperator> curGeps = new List<CMSymmetryOperator>(Geps);
      // The count is taken before the loop, so only the original operators are combined with
      // centring vectors and the added operators are not combined again.
      int numGehs = curGeps.Count;
      for (int i = 0; i < numGehs; i++) {
        CMSymmetryOperator oldGeh = curGeps[i];
        CMVector trans = oldGeh.Transformation;
        for (int j = 1; j < nLatticeIds; j++) {
          CMVector latVec = new CMVector(centreLatticeIds[j, 0], centreLatticeIds[j, 1], centreLatticeIds[j, 2]);
          CMVector newTrans = CMVectorMath.Add(trans, latVec);
          for (int k = 0; k < 3; k++) {
            // Each sum is folded back by one unit toward the range (−1, 1). For example, a
            // translation of 0.75 plus a centring of 0.5 gives 1.25, which becomes 0.25.
            if (newTrans[k] >= 1.0) {
              newTrans[k] -= 1.0;
            } else if (newTrans[k] <= -1.0) {
              newTrans[k] += 1.0;
            }
          }
          CMSymmetryOperator newGeh = (CMSymmetryOperator)oldGeh.Clone();
          newGeh.Transformation = newTrans;

          bool gehIsUnique = true;
          // Uniqueness is checked against the growing list, including operators added earlier in
          // this loop.
          foreach (CMSymmetryOperator geh in curGeps) {
            if (geh.IsEqualTo(newGeh)) {
              gehIsUnique = false;
              break;
            }
          }
          if (gehIsUnique) {
            curGeps.Add(newGeh);
          }
        }
      }
      Geps = curGeps;
    }

    ///////////////////////////////////////////////////////////////////////

    public void AddCentreOfSymmetry()
    {
      // Inverse() is applied to every operator and the results are appended to the existing
      // operators. Duplicates are removed afterwards, so operators that were already present are
      // not doubled.
      List<CMSymmetryOperator> newGeps = Geps.ToList();
      foreach (var geh in Geps) {
        CMSymmetryOperator newGeh = geh.Inverse();
        newGeps.Add(newGeh);
      }
      Geps = newGeps;
      RemoveDuplicateGeps();
    }
    
    ///////////////////////////////////////////////////////////////////////

    private void RemoveDuplicateGeps()
    {
      Geps = RemoveDuplicateGeps(Geps);
    }
    
    ///////////////////////////////////////////////////////////////////////

    private List<CMSymmetryOperator> RemoveDuplicateGeps(List<CMSymmetryOperator> inputGeps)
    {
      // Keeps the first occurrence of each operator in input order. Every operator is compared
      // with IsEqualTo against all operators kept so far.
      List<CMSymmetryOperator> theGeps = new List<CMSymmetryOperator>();
      foreach (var geh in inputGeps) {
        bool match = false;
        foreach (var geh2 in theGeps) {
          if (geh.IsEqualTo(geh2)) {
            match = true;
            break;
          }
        }
        if (!match) {
          theGeps.Add(geh);
        }
      }
      return theGeps;
    }
    
    ///////////////////////////////////////////////////////////////////////

    private List<CMIntVector> UniquePlanesForMaxIndex(int maxIndex, ref int numUnique)
    {
      // The table is a cube of side 2·maxIndex+1. For maxIndex 2 the side is 5, giving 125
      // entries.
      int width = 2*maxIndex + 1;

      // Fill a table with every index combination, then scan it: planes related by symmetry
      // to one already visited are set to 0,0,0 and skipped, so only unique planes are kept.

      List<CMIntVector> intensePlanes = new List<CMIntVector>(width*width*width);
      int n = 0;
      CMIntVector plane = new CMIntVector();
      for (plane.H = -maxIndex; plane.H <= maxIndex; plane.H++) {
        for (plane.K = -maxIndex; plane.K <= maxIndex; plane.K++) {
          for (plane.L = -maxIndex; plane.L <= maxIndex; plane.L++) {
            // Each entry is a separate clone because symmetry-equivalent entries are zeroed in
            // place below.
            intensePlanes.Add(plane.Clone());
            n++;
          }
        }
      }

      int numIntense = n;
      int numStored = 0;

      List<CMIntVector> uniquePlanes = new List<CMIntVector>(numIntense);

      for (int ii = 0; ii < numIntense; ii++) {
        CMIntVector thisPlane = intensePlanes[ii];
        // Zeroed entries, and the 0 0 0 entry itself, mark planes already covered and are skipped.
        if (CMVectorMath.IsEmpty(thisPlane)) {
          continue;
        }
        
        int numSymPlanes = 0;

        List<CMIntVector> symPlanes = PlanesRelatedBySymmetryTo(thisPlane).ToList();
        numSymPlanes = symPlanes.Count;

        for (int jj = 1; jj < numSymPlanes; jj++) {
          CMIntVector symPlane = symPlanes[jj];
          // Equivalent planes with any index outside ±maxIndex have no slot in the table.
          if (Math.Abs(symPlane.H) > maxIndex || Math.Abs(symPlane.K) > maxIndex || Math.Abs(symPlane.L) > maxIndex) {
            continue;
          }
          int i2 = symPlane.H + maxIndex, j2 = symPlane.K + maxIndex, k2 = symPlane.L + maxIndex;
          // This index matches the loop nesting, with H outermost and L innermost. For maxIndex 1,
          // plane (1 0 −1) gives 2·9 + 1·3 + 0 = 21.
          int index = i2*width*width + j2*width + k2;
          intensePlanes[index].H = 0;
          intensePlanes[index].K = 0;
          intensePlanes[index].L = 0;
        }
        // Multiples such as (2 2 0) of (1 1 0) are dropped, so each plane is kept in its lowest
        // form.
        if (!IsDuplicateZoneAxis(thisPlane)) {
          uniquePlanes.Add(thisPlane);
          numStored++;
        }
      }
      numUnique = numStored;
      return uniquePlanes;
    }

    ///////////////////////////////////////////////////////////////////////

    private bool IsDuplicateZoneAxis(CMIntVector indices)
    {
      bool isDupl = false;
      int u = Math.Abs(indices.U);
      int v = Math.Abs(indices.V);
      int w = Math.Abs(indices.W);
      int uvw = u + v + w;
      // A zero vector counts as a duplicate, so it is never kept.
      if (uvw == 0) {
        return true;
      }
      // When the magnitudes add up to one there is a single unit index, so the vector cannot be a
      // multiple of another.
      if (uvw == 1) {
        return false;
      }

      // maxHkl ends as the smallest non-zero magnitude. Divisors from 2 up to it are tried, and
      // any common divisor makes the vector a duplicate. For (2 4 0), i = 2 gives 1, 2, 0 and the
      // vector is rejected. For (2 3 0), 3/2 leaves a fraction and the vector is kept.
      int maxHkl = 0xffff;
      if (u > 0 && u < maxHkl) maxHkl = u;
      if (v > 0 && v < maxHkl) maxHkl = v;
      if (w > 0 && w < maxHkl) maxHkl = w;

      for (int i = 2; i <= maxHkl; i++) {
        double fu = (float)u / i;
        double fv = (float)v / i;
        double fw = (float)w / i;

        if (fu - (int)fu > 0.0 || fv - (int)fv > 0.0 || fw - (int)fw > 0.0) {
          continue;
        }

        isDupl = true;
        break;
      }

      return isDupl;
    }
    
    ///////////////////////////////////////////////////////////////////////
    // Remove sites that are related by symmetry

    public void RemoveSymmetryRelatedSites()
    {
      // not for "P 1" symmetry

      if (LatticeType == 'P' && Geps.Count < 2) return;

      // go through sites and generate arrays for 'safe' sites and 'rejects', i.e. sites related by symmetry to a safe site

      if (Sites == null || Sites.Count == 0) return;

      // The first site is kept unconditionally. Every later site is tested against the sites kept
      // so far, so each set of equivalent sites keeps its earliest member in the original order.
      List<CMSite> safeSites = new List<CMSite>() { Sites.First() };
      Dictionary<CMSite, string> siteStates = new Dictionary<CMSite, string>();
      foreach(CMSite site in Sites) {
        // Occupancy strings are cached per site, and two sites can only be equivalent if their
        // strings are equal.
        siteStates.Add(site, site.OccupancyString());
      }

      for (int i = 1; i < Sites.Count; i++) {

        CMSite inputSite = Sites[i];
        bool hit = false;
        string inputSiteState = siteStates[inputSite];

        foreach (CMSymmetryOperator geh in Geps) {

          CMVector newPt = geh.TransformVector(inputSite.FracCoordinates, OriginShift);
          newPt = CMVectorMath.InsideCell(newPt);

          foreach (CMSite site in safeSites) {

            string siteState = siteStates[site];
            if (siteState.Equals(inputSiteState)) {
              CMVector pt1 = CMVectorMath.InsideCell(site.FracCoordinates);
              CMVector diff = new CMVector();
              for (int j = 0; j < 3; j++) {
                diff[j] = Math.Abs(pt1[j] - newPt[j]);
                // The difference is wrapped across the cell edge. Coordinates 0.999 and 0.001
                // differ by 0.998, which becomes 0.002 and can then fall under kMinDeltaX.
                if (diff[j] > kMinDeltaX) diff[j] = 1.0 - diff[j];
              }

              // it is a symmetry equivalent site if they differ in each dimension by just a small amount (or a transposition of 1.0, e.g. 1+0.001 or 1-0.001)
              if (diff[0] < kMinDeltaX && diff[1] < kMinDeltaX && diff[2] < kMinDeltaX) {
                hit = true;
                break;
              }
            }

            if (hit) {
              break;
            }
          }

          if (hit) {
            break;
          }
        }
        if (!hit) {
          safeSites.Add(inputSite);
        }
      }

      SetSites(safeSites);
    }

    ///////////////////////////////////////////////////////////////////////

    public CMIntVector[] SymmetryConstraints()
    {
      // doesn't apply for molecules

      if (IsMolecule) return null;

      int numGehs = Geps.Count;

      // One vector is produced per site. The default 1, 3, 5 (that is, 1 + 2i) marks all three
      // coordinates as free.
      CMIntVector[] constraints = new CMIntVector[Sites.Count];

      int count = 0;
      foreach (CMSite inputSite in Sites) {
        constraints[count] = new CMIntVector(1, 3, 5);
        // A site counted fewer times than there are operators sits on a special position, so its
        // coordinates may be tied by symmetry.
        if (inputSite.NumInCell < numGehs) {
          const double dx = 0.0991382;
          int num = 0;
          for (int i = 0; i < 3; i++) {
            var fc = inputSite.FracCoordinates.Clone();
            fc[i] += dx;
            // Each coordinate is nudged by dx on its own. If the multiplicity rises, the move left
            // the special position and that coordinate is fixed to 0. For example, on a mirror at
            // z = 0, shifting z doubles the images.
            int mult = MultiplicityForPoint(fc);
            if (mult > inputSite.NumInCell) {
              constraints[count][i] = 0;
              num++;
            } else {
              constraints[count][i] = 1 + 2 * i;
            }
          }
          // When some coordinate is fixed, combined steps are tried. A step such as (1 −1 0) that
          // keeps the multiplicity shows x and y move together with opposite signs. The first such
          // step wins, and its non-zero components overwrite the constraint.
          if (num > 0) {
            CMIntVector[] stepsToSearch = {
            new CMIntVector(1, 1, 0), new CMIntVector(1, 0, 1), new CMIntVector(0, 1, 1), new CMIntVector(1, -1, 0), new CMIntVector(1, 0, -1), new CMIntVector(0, 1, -1),
            new CMIntVector(1, 2, 0), new CMIntVector(2, 1, 0), new CMIntVector(1, 1, 1), new CMIntVector(1, 1, -1), new CMIntVector(1, -1, 1), new CMIntVector(-1, 1, 1)
            };
            // Only the first numStepsToSearch entries of the twelve-entry table are tried, so this
            // constant must not exceed twelve.
            const int numStepsToSearch = kCavitySearchResamplingFactor;

            for (int jj = 0; jj < numStepsToSearch; jj++) {
              CMVector addVec = new CMVector(stepsToSearch[jj].X * dx, stepsToSearch[jj].Y * dx, stepsToSearch[jj].Z * dx);
              CMVector p = inputSite.FracCoordinates;
              p = CMVectorMath.Add(p, addVec);
              int newMulti = MultiplicityForPoint(p);
              if (newMulti > inputSite.NumInCell) {
                continue;
              }
              for (int i = 0; i < 3; i++) {
                if (stepsToSearch[jj][i] != 0) {
                  constraints[count][i] = stepsToSearch[jj][i];
                }
              }
              break;
            }
          }
        }
        count++;
      }
      return constraints;
    }

    ///////////////////////////////////////////////////////////////////////
    
    public int MultiplicityForPoint(CMVector inputPt)
    {
      // doesn't apply for molecules

      if (IsMolecule) return 0;

      int count = 0;
      // Counts the distinct images of the point under Geps, using a fixed tolerance of 0.00001. A
      // general point under four operators gives 4, and a point on a symmetry element gives fewer.
      CMVector principalPt = CMVectorMath.InsideCell(inputPt);
      CMVector[] uniquePts = new CMVector[Geps.Count];
      foreach (var geh in Geps) {
        
        CMVector newPt = geh.TransformVector(principalPt, OriginShift);
        newPt = CMVectorMath.InsideCell(newPt);
        
        bool match = false;
        for (int i = 0; i < count; i++) {
          if (CMVectorMath.AreWithinTolerance(newPt, uniquePts[i], 0.00001)) {
            match = true;
            break;
          }
        }
        if (!match) {
          uniquePts[count++] = newPt;
        }
      }
      return count;
    }
    
    ///////////////////////////////////////////////////////////////////////
    
    public void MoveOriginToPoint(CMVector newOrigin)
    {
      // a bit tricky - we derive a new symmetry shift (so that it doesn't apply for P1).

      if (!HasP1Symmetry) {
        // For non-P 1 crystals the shift is added to OriginShift so that the operators act about
        // the new origin. In P 1 only the sites are moved.
        OriginShift = CMVectorMath.Add(OriginShift, newOrigin);
      }

      foreach (CMSite site in Sites) {
        site.FracCoordinates = CMVectorMath.SubtractVector(site.FracCoordinates, newOrigin);
      }

      // display range

      CMVector newRangeMin = RangeMin.Clone();
      // The display range is moved by the same vector, so the same region of the structure stays
      // in view.
      CMVector newRangeMax = RangeMax.Clone();
      newRangeMin = CMVectorMath.SubtractVector(newRangeMin, newOrigin);
      newRangeMax = CMVectorMath.SubtractVector(newRangeMax, newOrigin);
      RangeMin = newRangeMin;
      RangeMax = newRangeMax;
      // Derived bonds, polyhedra, atoms and atom vectors are emptied so that Regenerate rebuilds
      // them from the moved sites.
      SetBonds(Bonds.Empty());
      SetPolyhedra(Polyhedra.Empty());
      SetAtoms(Atoms.Empty());
      AtomVectors = AtomVectors.Empty();
      Regenerate();
    }
    
    ///////////////////////////////////////////////////////////////////////

    public void MakeSupercell(int numX, int numY, int numZ)
    {
      // A diagonal matrix scales each axis independently. For example, 2, 2, 1 doubles a and b and
      // leaves c unchanged.
      CMMatrix transMat = CMMatrixMath.Identity();
      transMat[0, 0] = numX;
      transMat[1, 1] = numY;
      transMat[2, 2] = numZ;
      ApplyTransformationMatrix(transMat);
    }
    
    ///////////////////////////////////////////////////////////////////////

    // The inverse of MakeSupercell: the cell shrinks to 1/numX x 1/numY x 1/numZ of its edges, the
    // sites folding onto each other; with mergeDistance above zero, sites of one element closer
    // than mergeDistance (Angstroms) are then merged into one, element by element in parallel.
    public void CollapseSupercell(int numX, int numY, int numZ, double mergeDistance)
    {
      CMMatrix transMat = CMMatrixMath.Identity();
      transMat[0, 0] = 1.0 / numX;
      transMat[1, 1] = 1.0 / numY;
      transMat[2, 2] = 1.0 / numZ;
      ApplyTransformationMatrix(transMat);

      // With no merging requested, or no sites, the method ends after the transformation and does
      // not clear or regenerate the derived data.
      if (mergeDistance <= 0.0 || Sites.Count == 0) return;

      SiteMergeSettings settings = new SiteMergeSettings();
      // The settings take OriMat after the transformation, so merge distances are measured in the
      // collapsed cell.
      settings.oriMatNew = OriMat;
      settings.mergeDistance = mergeDistance;
      SiteMerge merge = new SiteMerge();
      merge.settings = settings;
      // Sites are grouped by principal element symbol, so only sites of one element can be merged
      // together.
      merge.dict = Sites.GroupBy(site => site.PrincipalElementSymbol()).ToDictionary(group => group.Key, group => group.ToList());
      // One empty output list per element is created before the parallel loop. The lists are then
      // concatenated to form the new site set.
      merge.mArrayOfSiteArrays = merge.dict.Keys.Select(key => new List<CMSite>()).ToList();
      Parallel.For(0, merge.dict.Count, merge.MergeElementSites);

      SetSites(merge.mArrayOfSiteArrays.SelectMany(sites => sites).ToList());
      SetBonds(Bonds.Empty());
      SetPolyhedra(Polyhedra.Empty());
      SetAtoms(Atoms.Empty());
      AtomVectors = AtomVectors.Empty();
      Regenerate();
    }

    ///////////////////////////////////////////////////////////////////////

    public bool ProjectCellOntoPlane(CMIntVector plane)
    {
      CMMatrix projectCrystalMat = TransformationMatrixForProjectionOntoLatticePlane(plane, true);		// re-orientate crystal onto new plane

      // An empty matrix signals that no projection could be found. The crystal is left unchanged
      // and false is returned.
      if (CMMatrixMath.IsEmpty(projectCrystalMat)) {
        WindowLogger.Instance.InfoFormat("Error getting projection matrix for ({0} {1} {2})", plane.H, plane.K, plane.L);
        return false;
      }

      WindowLogger.Instance.InfoFormat(CultureInfo.InvariantCulture,"Projecting lattice plane onto ({0} {1} {2}). The new x and y axes will lie in this plane. with z out of the plane.", plane.H, plane.K, plane.L);
      ApplyTransformationMatrix(projectCrystalMat);
      return true;
    }
  }
}
