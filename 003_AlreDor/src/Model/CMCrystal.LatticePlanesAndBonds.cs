using MelteVan;
using AlreDor.Utils;
using CMUtils;
using System;
using System.Collections.Generic;
using System.Linq;


namespace AlreDor.Model
{
  public partial class CMCrystal : CMStructure, CMIRedBlueStereo
  {
    public double BondDistanceFromAtom( CMAtom atom1, CMAtom atom2, out double sigma )
    {
      sigma = 0.0;
      // The distance is always returned. Sigma stays 0 when the cell carries no uncertainties,
      // when the two atoms coincide, or when either atom has no site.
      double result = CMVectorMath.VectorDistance( atom1.OrthoCoordinates, atom2.OrthoCoordinates );
      if ( !HasErrors )
      {
        return result;
      }

      // Fractional differences are taken as atom1 minus atom2. Only their squares and pairwise
      // products are used below, so swapping the atoms gives the same sigma.
      CMVector fracDiff = CMVectorMath.SubtractVector( atom1.FracCoordinates, atom2.FracCoordinates );

      double ca = Math.Cos( Alpha.DegreesToRadians() );
      double cb = Math.Cos( Beta.DegreesToRadians() );
      double cc = Math.Cos( Gamma.DegreesToRadians() );

      // Propagate the uncertainties of the cell and of both sites into the distance,
      // where X, Y, Z are the differences along the (x,y,z) unit cell axes.
      double aMult = 2.0 * A * fracDiff.X * fracDiff.X + 2.0 * B * fracDiff.X * fracDiff.Y * cc + 2.0 * C * fracDiff.X * fracDiff.Z * cb;
      // Each multiplier is the partial derivative of d² with respect to one cell parameter or one
      // fractional coordinate. The cosines of alpha, beta and gamma pair with the Y·Z, X·Z and X·Y
      // cross terms.
      double bMult = 2.0 * B * fracDiff.Y * fracDiff.Y + 2.0 * A * fracDiff.X * fracDiff.Y * cc + 2.0 * C * fracDiff.Y * fracDiff.Z * ca;
      double cMult = 2.0 * C * fracDiff.Z * fracDiff.Z + 2.0 * A * fracDiff.X * fracDiff.Z * cb + 2.0 * B * fracDiff.Y * fracDiff.Z * ca;
      // The derivative of cos with respect to the angle is −sin, which is where this sign comes
      // from. The angle sigmas are combined in whatever units SigmaAlpha and the others are held
      // in.
      double alphaMult = 2.0 * B * fracDiff.Y * C * fracDiff.Z * -Math.Sin( Alpha.DegreesToRadians() );
      double betaMult = 2.0 * A * fracDiff.X * C * fracDiff.Z * -Math.Sin( Beta.DegreesToRadians() );
      double gammaMult = 2.0 * A * fracDiff.X * B * fracDiff.Y * -Math.Sin( Gamma.DegreesToRadians() );
      // Both sites share the same derivative with opposite sign. The sign vanishes on squaring, so
      // each site's fractional sigma is added in quadrature below.
      double sigXMult = 2.0 * A * A * fracDiff.X + 2.0 * A * B * fracDiff.Y * cc + 2.0 * A * C * fracDiff.Z * cb;
      double sigYMult = 2.0 * B * B * fracDiff.Y + 2.0 * A * B * fracDiff.X * cc + 2.0 * B * C * fracDiff.Z * ca;
      double sigZMult = 2.0 * C * C * fracDiff.Z + 2.0 * A * C * fracDiff.X * cb + 2.0 * B * C * fracDiff.Y * ca;

      double finalResult = 0;
      if ( result > 0 )
      {
        CMSite site1 = atom1.Site;
        CMSite site2 = atom2.Site;
        if ( site1 != null && site2 != null)
        {
          double squaredSum = aMult * aMult * SigmaA * SigmaA + bMult * bMult * SigmaB * SigmaB + cMult * cMult * SigmaC * SigmaC + alphaMult * alphaMult * SigmaAlpha * SigmaAlpha + betaMult * betaMult * SigmaBeta * SigmaBeta + gammaMult * gammaMult * SigmaGamma * SigmaGamma + sigXMult * sigXMult * ( site1.SigmaFrac.X * site1.SigmaFrac.X + site2.SigmaFrac.X * site2.SigmaFrac.X ) + sigYMult * sigYMult * ( site1.SigmaFrac.Y * site1.SigmaFrac.Y + site2.SigmaFrac.Y * site2.SigmaFrac.Y ) + sigZMult * sigZMult * ( site1.SigmaFrac.Z * site1.SigmaFrac.Z + site2.SigmaFrac.Z * site2.SigmaFrac.Z );
          if ( squaredSum > 0 )
          {
            // Since d(d) = d(d²) / (2d), the sigma of d² is divided by 2·result. For example,
            // squaredSum = 0.04 and result = 2 give 0.2 / 4 = 0.05.
            finalResult = Math.Sqrt( squaredSum ) / ( 2.0 * result );
          }
        }
      }
      sigma = finalResult;

      return result;
    }

    public string GEPStringForAtom( CMAtom theAtom )
    {
      CMSymmetryOperator symmOp = SymmetryOperatorForAtom( theAtom );
      if ( symmOp == null )
      {
        return null;
      }
      return symmOp.ToString();
    }

    public string FormattedGEPStringForAtom( CMAtom theAtom )
    {
      CMSymmetryOperator symmOp = SymmetryOperatorForAtom( theAtom );
      if ( symmOp == null )
      {
        return null;
      }
      // The invariant culture keeps the number formatting inside the operator strings independent
      // of the user's locale.
      return String.Format( System.Globalization.CultureInfo.InvariantCulture, "{0}, {1}, {2}", symmOp.FormattedXString(), symmOp.FormattedYString(), symmOp.FormattedZString() );
    }

    public override void MoveSelection( CMVector deltaVecAngstroms )
    {
      IEnumerable<CMAtom> selAtoms = SelectedAtoms;
      IEnumerable<CMAtomVector> selAtomVectors = SelectedAtomVectors;
      if ( selAtoms == null && selAtomVectors == null )
      {
        return;
      }

      // This works differently from rotating, because moving atoms from one cell to another
      // is only meaningful if the moved atom can be reproduced by symmetry operations from
      // other atoms in the cell.  Therefore we don't move atoms individually, but move their
      // host sites. Also, we don't move atoms for weak bonds (atoms attached by weak bonds
      // are considered to be part of the host atom)
      if ( selAtoms != null && (selAtoms.Count() > 0) && !HasP1Symmetry )
      {
        return;
      }
      else
      {
        CMMatrix unitCellRotMat = new CMMatrix();
        CMMatrixMath.Invert( OriMat, out unitCellRotMat );

        // A site can host several selected atoms. This set makes sure each site is re-based and
        // its unselected equivalents are shifted only once.
        HashSet<CMSite> translatedSites = new HashSet<CMSite>();
        foreach ( CMAtom theAtom in selAtoms )
        {
          CMVector oldSitePos = theAtom.FracCoordinates;
          CMVector newAtomOrtho = CMVectorMath.Add( theAtom.OrthoCoordinates, deltaVecAngstroms );
          CMVector newAtomPos = CMVectorMath.MultiplyMatrix( newAtomOrtho, unitCellRotMat );

          // Shift atom position into [0,1)(etc) cell, and record its shifted position
          CMVector cellAtomPos = CMVectorMath.InsideCell( newAtomPos );

          // Work out how much to translate the atom after all is said and done!
          CMVector newOrigin = new CMVector( Math.Floor( oldSitePos.X ), Math.Floor( oldSitePos.Y ), Math.Floor( oldSitePos.Z ) );

          newAtomPos = CMVectorMath.Add( cellAtomPos, newOrigin );
          CMVector translateVec = CMVectorMath.SubtractVector( newAtomPos, oldSitePos );

          // MoveAtom takes a fractional delta, not the Ångström one passed in.
          MoveAtom( theAtom, translateVec );

          CMSite theSite = theAtom.Site;
          if ( theSite == null )
          {
            Logger.Instance.WarnFormat( "nil site detected for atom: {0}", theAtom.LabelForAtomOrSite() );
            // Returning here leaves the vectors unprocessed and skips the discard and surface
            // refresh below.
            return;
          }

          // Ensure in unit cell
          if ( !translatedSites.Contains( theSite ) )
          {
            translatedSites.Add( theSite );
            // The site itself is stored in the [0,1) cell, while its atoms keep their own cell
            // offsets.
            theSite.FracCoordinates = cellAtomPos;

            // But also need to move symmetry-equivalent sites:
            foreach ( CMAtom otherAtom in Atoms )
            {
              if ( otherAtom.Selected == true )
              {
                // Do not move selected atoms twice!
                continue;
              }

              if ( otherAtom.Site == theSite )
              {
                MoveAtom( otherAtom, translateVec );
              }
            }
          }
        }

        // The vectors can't be moved with the atoms as they might reach an equivalency over many cells - complicated!
        foreach ( CMAtomVector vector in selAtomVectors ?? Enumerable.Empty<CMAtomVector>() )
        {
          // A vector whose host atom is selected is not moved here.
          if ( vector.HostAtom.Selected == true )
          {
            continue;
          }

          vector.OrthoCoordinates = CMVectorMath.Add( vector.OrthoCoordinates, deltaVecAngstroms );
          vector.FracCoordinates = CMMatrixMath.MultiplyVector( unitCellRotMat, vector.OrthoCoordinates );
          vector.Direction = CMVectorMath.SubtractVector( vector.FracCoordinates, vector.HostAtom.FracCoordinates );
          CMVector difference = CMVectorMath.SubtractVector( vector.OrthoCoordinates, vector.HostAtom.OrthoCoordinates );
          vector.Length = difference.Magnitude();
        }

        // This runs after every move so that atoms pushed into the zeroth cell are dropped before
        // the surface is rebuilt.
        DiscardAtomsInZerothCell();
        RequestNewSurface();
      }
    }

    private void MoveAtom( CMAtom atom, CMVector deltaFrac )
    {
      CMMatrix mat = OriMat;
      // deltaFrac is in fractional units. The ortho position is recomputed from the new fractional
      // one rather than shifted separately.
      atom.FracCoordinates = CMVectorMath.Add( atom.FracCoordinates, deltaFrac );
      atom.OrthoCoordinates = CMMatrixMath.MultiplyVector( mat, atom.FracCoordinates );
      if ( HasEllipsoids )
      {
        CMMatrix temp = CMMatrixMath.TransposeByVector( atom.XPA, deltaFrac );
        atom.XPA = temp;
      }
    }

    public int NumVisibleLatticePlanes()
    {
      return LatticePlanes.Count( l => l.Show);
    }

    public IEnumerable<CMLatticePlane> VisibleLatticePlanes()
    {
      return LatticePlanes.Where( l => l.Show );
    }

    public void MoveLatticePlaneToIntercepts( CMLatticePlane latticePlane )
    {
      latticePlane.MoveToIntercepts( RangeMin, RangeMax, OriMat );
      ReplotAndUpdatePreview();
    }

    public void MoveLatticePlaneToCentre( CMLatticePlane latticePlane )
    {
      latticePlane.MoveToCentreForRangeMin( RangeMin, RangeMax, OriMat );
      ReplotAndUpdatePreview();
    }

    public void SelectAtomsAbovePlane( CMLatticePlane latticePlane )
    {
      if ( latticePlane.Show == false )
      {
        return;
      }
      int selCount = 0;
      int deselCount = 0;
      foreach ( CMAtom atom in Atoms )
      {
        // Every atom is deselected first, so hidden atoms count toward neither side.
        atom.Selected = false;
        if ( !atom.Visible )
        {

        }
        else
        {
          double signedDistance = latticePlane.SignedDistanceToPoint( atom.OrthoCoordinates );
          if ( signedDistance > 0.0 )
          {
            atom.Selected = true;
            selCount++;
          }
          else
          {
            deselCount++;
          }
        }
      }

      // When most visible atoms lie above the plane, the selection is flipped. The smaller side
      // ends up selected.
      if ( selCount > deselCount )
      {
        foreach ( CMAtom atom in Atoms )
        {
          atom.Selected = atom.Visible && !atom.Selected;
        }
      }

      // The view is redrawn only when at least one visible atom lies on or below the plane.
      if ( deselCount > 0 )
      {
        ReplotAndUpdatePreview();
      }
    }

    public void SelectVoxelsAbovePlane( CMLatticePlane latticePlane )
    {
      foreach ( CMVolumetricDataset dataset in Datasets.Where( d => d.Visible ) )
      {
        dataset.SelectVoxelsAbovePlane( latticePlane, OriMat );
      }
    }

    public double MinSpaceToInsertAtLatticePlane( CMLatticePlane latticePlane )
    {
      // With no atoms, this sentinel of 9.999e33 is returned.
      double minDistToAtom = 9.999e33;
      foreach ( CMAtom atom in Atoms )
      {
        double distance = latticePlane.DistanceToPoint( atom.OrthoCoordinates );
        if ( distance < minDistToAtom )
        {
          minDistToAtom = distance;
        }
      }

      return minDistToAtom;
    }

    public void InsertSpaceAtLatticePlane( CMLatticePlane latticePlane, double width )
    {
      // Only P1 cells can be split. Otherwise the structure is left untouched.
      if ( !HasP1Symmetry )
      {
        return;
      }

      CMMatrix latticeToOrtho = OriMat;
      CMMatrix orthoToLattice = new CMMatrix();
      if ( !CMMatrixMath.Invert( latticeToOrtho, out orthoToLattice ) )
      {
        return;
      }

      // Work out the new axes
      CMVector ogAUp = ViewDn.Clone();
      CMVector ogCUp = VerticalDirectionAsLatticeVector();
      CMVector plainFracNormal = latticePlane.FracNormal;

      // Take out the existing scaling
      CMVector newAxes = new CMVector( A, B, C );

      // Work out the new factors by seeing how all the lattice vectors intersect
      // the plane
      // n(x,y,z) = h a + k b + l c by the rules: a.a = a^2, a.b = a.c = 0 etc.
      // n.plain normal = ... c.normal
      // If we insert a new lattice vector x times bigger, then
      // n = h x a + k b + l c and 
      // x(n.plain normal) = h x a.normal = ... c.normal
      // The distance between the vector, and the plane is (using x)
      // x(n.plainNormal) - n.plainNormal = h x a.normal - h a.normal = h a.normal ( x - 1 )
      // Whereas if we change any lattice vector length y times longer:
      // y n = ... y a instead. 
      // y(n.plain normal) - n.plainNormal = h a.normal ( y - 1 )
      // However, there's a complication because this has either been rotated or horizontal
      // so that the 'normal' to the plain is now say b, in which case:
      // y(n.plain normal) - n.plainNormal = k b.normal ( y - 1 ) which is different
      // cosTheta the angle between ab is not 90 because it isn't rotated!
      // d(cosTheta) = ab to minimum spacing (which is in a direction normal to plain)
      // and y = 1 + d / cosTheta

      for ( int i = 0; i < 3; i++ )
      {
        CMVector testVec = new CMVector( 0, 0, 0 );
        testVec[ i ] = 1;
        // The angle is measured with the metric tensor, so it holds for non-orthogonal cells.
        double angle = CMVectorMath.LatticeVectorsIncludedAngle( testVec, plainFracNormal, DirectMetricTensor );
        if ( angle > 90.0 )
        {
          // So the value of cos(theta) for lattice vector of either sign gives identical results:
          angle = 180.0 - angle;
        }
        double cosTheta = CMUtils.MathExtension.Cosd( angle );
        // An axis lying in the plane (cos near 0) would need an unbounded stretch, so it is left
        // unchanged. Otherwise the axis grows by width/cosθ. For example, width 5 Å at 60° adds 10
        // Å.
        if ( Math.Abs( cosTheta ) > 0.000001 )
        {
          newAxes[ i ] += ( width / cosTheta );
        }
      }

      CMMatrix upsizeMat = CMMatrixMath.Identity();
      upsizeMat[ 0, 0 ] *= newAxes.X / A;
      upsizeMat[ 1, 1 ] *= newAxes.Y / B;
      upsizeMat[ 2, 2 ] *= newAxes.Z / C;
      // The inverse scaling maps the stored lattice-frame directions into the stretched cell.
      CMMatrixMath.Invert( upsizeMat, out CMMatrix upsizeInvMat );

      // Keep the same 'point on the plain' when the plane is translated.
      CMVector planePointOrtho = latticePlane.OrthoCentroid();
      CMVector planePointFrac = latticePlane.FracCentroid();
      CMVector cellOffset = new CMVector( Math.Floor( planePointFrac.X ), Math.Floor( planePointFrac.Y ), Math.Floor( planePointFrac.Z ) );
      // The plane is re-anchored so its centroid falls in the home cell before sites are
      // classified against it.
      if ( !CMVectorMath.IsEmpty( cellOffset ) )
      {
        planePointFrac = CMVectorMath.SubtractVector( planePointFrac, cellOffset );
        planePointOrtho = CMVectorMath.MultiplyMatrix( planePointFrac, latticeToOrtho );

        // Move the new cuboid so this pointOnPlane remains the same point on the plane
        latticePlane.RequestMoveToPoint( planePointOrtho );
        latticePlane.CalculateIntercepts( OriMat, RangeMin, RangeMax );
      }

      // Work out how to update the current layout (of atoms, sites, planes, volumetric datasets)
      // The intended result is the structure is chopped in two at the lattice plane, with the plane
      // as the mid point of a conformal vacuum insert.

      // Work out which side of the plane the origin is on, for both the current axes and
      // the expanded set.
      // There are 8 permutations, signs on two integers (0/1) and two distances:
      CMVector origin = new CMVector( 0.0, 0.0, 0.0 );
      CMVector newOrigin = CMMatrixMath.MultiplyVector( latticeToOrtho, origin );
      // The origin's side of the plane is the reference. Sites on the other side are kept relative
      // to the far corner (1,1,1), and the rest relative to the origin.
      double oldSignedDistance = latticePlane.SignedDistanceToPoint( newOrigin );

      CMVector oldCornerMax = new CMVector( 1.0, 1.0, 1.0 );
      CMVector newCornerMax = CMMatrixMath.MultiplyVector( latticeToOrtho, oldCornerMax );

      CMVector[] orthoOffsetsForSites = new CMVector[ Sites.Count ];
      int[] sideForSites = new int[ Sites.Count ];
      int j = 0;
      foreach ( CMSite site in Sites )
      {
        CMVector oldFrac = site.FracCoordinates;

        CMVector oldOrtho = CMMatrixMath.MultiplyVector( latticeToOrtho, oldFrac );

        double sigDist = latticePlane.SignedDistanceToPoint( oldOrtho );
        CMVector orthoOffset = null;
        // A site exactly on the plane (sigDist 0) goes to the far-corner group only when the
        // origin is also on the plane.
        if ( ( sigDist < 0.0 && oldSignedDistance >= 0.0 ) || ( sigDist > 0.0 && oldSignedDistance <= 0.0 ) )
        {
          sideForSites[ j ] = 1;
          // The ortho offset is re-added to the new corner after the cell grows, which opens the
          // gap between the two halves.
          orthoOffset = CMVectorMath.SubtractVector( oldOrtho, newCornerMax );
        }
        else
        {
          sideForSites[ j ] = 0;
          orthoOffset = CMVectorMath.SubtractVector( oldOrtho, newOrigin );
        }

        orthoOffsetsForSites[ j ] = orthoOffset;
        j++;
      }

      foreach ( CMLatticePlane cutter in LatticePlanes )
      {
        cutter.ClearIntercepts();
        // Plane intercepts belong to the old cell, so every plane is cleared and hidden.
        cutter.Show = false;
      }

      // We could/should intelligently apply all the transformations in a consistent manner
      // including ellipsoids etc. however the safe way is to just delete the ellipsoids!
      if ( HasEllipsoids )
      {
        // Ellipsoids are not transformed with the new cell. They are dropped.
        foreach ( CMSite site in Sites )
        {
          site.ThermalEllipsoid = null;
        }
        HasEllipsoids = false;
      }

      // Apply new cell dimensions
      A = newAxes.X;
      B = newAxes.Y;
      C = newAxes.Z;
      // The metric tensor must be recomputed before OrientationMatrixWithVertical uses it.
      CalculateMetricTensor();

      // Update OriMat so the ↑ is orthogonal with Z and ViewDn still points the same way:
      CMVector newOrthoUp = CMMatrixMath.MultiplyVector( upsizeInvMat, ogAUp );
      CMVector newOrthoVert = CMMatrixMath.MultiplyVector( upsizeInvMat, ogCUp );

      latticeToOrtho = CMMatrixMath.OrientationMatrixWithVertical( DirectMetricTensor, newOrthoUp, newOrthoVert );
      OriMat = latticeToOrtho;

      if ( !CMMatrixMath.Invert( latticeToOrtho, out orthoToLattice ) )
      {
        return;
      }

      ViewDn = newOrthoUp;

      // Now update all sites before updating atom positions
      newOrigin = CMMatrixMath.MultiplyVector( latticeToOrtho, origin );
      // The origin and the far corner are recomputed in the enlarged cell. The stored offsets are
      // added to these.
      newCornerMax = CMMatrixMath.MultiplyVector( latticeToOrtho, oldCornerMax );

      j = 0;
      foreach ( CMSite site in Sites )
      {
        CMVector newOrtho;
        if ( sideForSites[ j ] == 0 )
        {
          newOrtho = CMVectorMath.Add( newOrigin, orthoOffsetsForSites[ j ] );
        }
        else
        {
          newOrtho = CMVectorMath.Add( newCornerMax, orthoOffsetsForSites[ j ] );
        }

        site.FracCoordinates = CMMatrixMath.MultiplyVector( orthoToLattice, newOrtho );
        j++;
      }

      // Copy over GenerateLattice to make the atom positions definitely correct:
      GenerateLatticeForCellChanged( true );
      ReplotAndUpdatePreview();
    }

    // Bilbao "displacement" is an assumption: due to the conventions involved in the input symmetry operator
    // (convert between lattice and ortho descriptions of vector via any offset)
    public bool UpdateWithSiteDisplacements( CMVector[] displacements )
    { 
      if ( displacements == null )
      {
        return false;
      }

      CMMatrix mat = OriMat;

      // Every operator is gathered before any site moves. An atom without one aborts the update
      // before anything changes.
      List<CMSymmetryOperator> symmArray = new List<CMSymmetryOperator>(Atoms.Count);
      foreach ( CMAtom atom in Atoms )
      {
        CMSymmetryOperator symmOp = SymmetryOperatorForAtom( atom );
        if ( symmOp == null )
        {
          return false;
        }
        symmArray.Add( symmOp );
      }

      int i = 0;
      // Move sites first because the transformations are defined by how they interact with fract coordinates
      foreach ( CMSite site in Sites )
      {
        CMVector fracCoordinates = site.FracCoordinates;
        // displacements is indexed by site order and must hold at least Sites.Count entries.
        site.FracCoordinates = CMVectorMath.Add( fracCoordinates, displacements[ i++ ] );
      }

      // Then loop through atoms, and apply displacement from its host site transformed through its symmetry operator:
      int j = 0;
      foreach ( CMAtom atom in Atoms )
      {
        CMSymmetryOperator symmOp = symmArray[ j++ ];
        CMSite site = atom.Site;
        if ( site == null )
        {
          return false;
        }
        int siteIndex = Sites.IndexOf( site );
        if ( siteIndex == -1 )
        {
          return false;
        }

        // The atom gets its host site's displacement, indexed by the site's position in Sites. The
        // displacement is passed through the atom's operator via RotateVector.
        CMVector displacement = displacements[ siteIndex ];

        CMVector fracPos = atom.FracCoordinates.Clone();
        CMVector transformedDisplacement = symmOp.RotateVector( displacement );
        fracPos = CMVectorMath.Add( fracPos, transformedDisplacement );

        CMVector orthoPos = CMMatrixMath.MultiplyVector( mat, fracPos );

        // Don't use AddVector, because we want to COPY the Frac / Ortho values
        atom.OrthoCoordinates = orthoPos;
        atom.FracCoordinates = fracPos;
      }

      // Ellipsoids are cleared because they are not carried along with the displacement.
      if ( HasEllipsoids )
      {
        foreach ( CMSite site in Sites )
        {
          site.ThermalEllipsoid = null;
        }
        HasEllipsoids = false;
      }

      return true;
    }

    public bool CanRelaxSlab()
    {
      bool result = false;
      List<CMLatticePlane> plains = VisibleLatticePlanes().ToList();
      if ( plains.Count >= 2 )
      {
        // Only the first two visible planes are considered. Their indices must be parallel, and at
        // least one atom must lie between them.
        CMLatticePlane planeOne = plains[ 0 ];
        CMLatticePlane planeTwo = plains[ 1 ];

        if ( CMVectorMath.VectorsAreParallel( planeOne.Indices, planeTwo.Indices ) )
        {
          IEnumerable<CMAtom> atomsBetween = AtomsBetweenLatticePlane( planeOne, planeTwo );
          if ( atomsBetween != null && atomsBetween.Count() > 0 )
          {
            result = true;
          }
        }
      }

      return result;
    }

    public void MakeSlab()
    {
      // Simple version: anything with two cutter planes.  If they are visible, we can form a 'slab'.
      List<CMLatticePlane> plains = VisibleLatticePlanes().ToList();
      if ( plains.Count < 2 )
      {
        return;
      }

      CMLatticePlane planeOne = plains[ 0 ];
      CMLatticePlane planeTwo = plains[ 1 ];

      // We'll consider anything else deselected
      DeselectAll();

      IEnumerable<CMAtom> atomsBetween = AtomsBetweenLatticePlane( planeOne, planeTwo );
      if ( atomsBetween != null && atomsBetween.Count() > 0 )
      {
        foreach ( CMAtom atom in atomsBetween )
        {
          atom.Selected = true;
        }
        foreach ( CMAtom atom in Atoms )
        {
          if ( !atom.Selected )
          {
            // Atoms outside the slab are hidden. Atoms inside end up deselected.
            atom.Visible = false;
          }
          else
          {
            atom.Selected = false;
          }
        }
      }

      foreach ( CMVolumetricDataset dataset in Datasets.Where( d => d.Visible ) )
      {
        dataset.ShowVoxelsBetweenLatticePlane( planeOne, planeTwo, OriMat );
      }

      // The cutters should also be disabled
      planeOne.Show = false;
      planeTwo.Show = false;

      // Move the centre of the slab to a sensible position for rotating the view.
      PlotCentre = CentreOfGravity();

      ReplotAndUpdatePreview();
    }

    public void CalculateInterceptsForLatticePlane( CMLatticePlane latticePlane )
    {
      // MoveToIndices calls calculateFaces of the plain: however this
      // is coded up to work within the current cell limits. Proper 'free standing' lattice planes
      // should be made by considering all the unique indices.
      if ( !latticePlane.HasIntercepts() )
      {
        // The point on the plane is saved before the indices are applied and restored if applying
        // them moved the plane.
        CMVector pointOnPlainAlone = latticePlane.PointOnPlane;
        latticePlane.ApplyNewIndicesWithMetricTensor( DirectMetricTensor, ReciprocalMetricTensor, OriMat, RangeMin, RangeMax );
        if ( latticePlane.HasMoved )
        {
          latticePlane.PointOnPlane = pointOnPlainAlone;
        }
      }

      latticePlane.CalculateIntercepts( OriMat, RangeMin, RangeMax );
    }

    public override void AutoGenerateBonds()
    {
      List<CMBondSpecification> autoSpecs = AutoGenerateBondSpecifications();
      if ( autoSpecs == null ||
           autoSpecs.Count == 0 )
      {
        return;
      }

      foreach ( CMBondSpecification bond in autoSpecs )
      {
        CalculateCoordinationRangeWithBondSpecification( bond );
      }

      var betterSpecs = autoSpecs.ToList();
      int i = 0;
      // The index advances only when a spec is kept, because Remove shifts the later items down.
      // Specs that give no bonds (MaxBondsFrom 0) are discarded.
      while ( i < betterSpecs.Count )
      {
        CMBondSpecification bond = betterSpecs[ i ];
        if ( bond.MaxBondsFrom > 0 )
        {
          i++;
        }
        else
        {
          betterSpecs.Remove( bond );
        }
      }
      BondSpecs = betterSpecs;
      CalculateCoordinationNumbers();
      GenerateBonds();
      GeneratePolyhedra();
    }

    /// <summary>
    /// Adds a centroid to the crystal
    /// </summary>
    public override CMAtom AddCentroid( string label, string symbol, double occupancy, CMCentroidGeneration bondingChoice )
    {
      CMAtom centroid = base.AddCentroid( label, symbol, occupancy, bondingChoice );

      // When there is more than one atom, we can generate bonds among the symmetry-related atoms
      if ( bondingChoice == CMCentroidGeneration.BondsToSelectedAtoms )
      {
        // Bonds are copied to every symmetry-equivalent pair with the same length as each primary
        // bond of the centroid.
        List<CMAtom> neighbours = PrimaryBondedNeighbours( centroid );
        foreach ( CMAtom neighbour in neighbours )
        {
          AddBondsRelatedBySymmetry( centroid, neighbour );
        }
      }

      return centroid;
    }

    // True when an orthogonal point lies in the slab between two parallel planes (to within
    // 0.001 Angstrom), whichever way their normals point
    public static bool PointLiesBetweenPlanes( CMVector orthoPoint, CMLatticePlane planeOne, CMLatticePlane planeTwo )
    {
      double separation = planeOne.DistanceToPoint( planeTwo.OrthoCentroid() );
      return planeOne.DistanceToPoint( orthoPoint ) + planeTwo.DistanceToPoint( orthoPoint ) <= separation + 1.0e-3;
    }

    // The atoms in the slab between two parallel planes
    public IEnumerable<CMAtom> AtomsBetweenLatticePlane( CMLatticePlane planeOne, CMLatticePlane planeTwo )
    {
      return Atoms.Where( atom => PointLiesBetweenPlanes( atom.OrthoCoordinates, planeOne, planeTwo ) ).ToList();
    }

    public void AddBondsRelatedBySymmetry( CMAtom atomOne, CMAtom atomTwo )
    {
      List<CMAtom> atomsForSiteOne = AtomsForSite( atomOne.Site );
      List<CMAtom> atomsForSiteTwo;

      if ( atomTwo.Site == atomOne.Site )
      {
        atomsForSiteTwo = atomsForSiteOne;
      }
      else
      {
        atomsForSiteTwo = AtomsForSite( atomTwo.Site );
      }

      double distance = CMVectorMath.VectorDistance( atomOne.OrthoCoordinates, atomTwo.OrthoCoordinates );

      foreach ( var mainAtom in atomsForSiteOne )
      {
        foreach ( var secondAtom in atomsForSiteTwo )
        {
          if ( secondAtom == mainAtom )
          {
            continue;
          }
          double newDistance = CMVectorMath.VectorDistance( mainAtom.OrthoCoordinates, secondAtom.OrthoCoordinates );
          // The purpose of this check is to avoid adding bonds involved in symmetry BETWEEN mixed atoms (e.g. half
          // O would primarily introduce lots of Ti-Ti, O-O equivalent bonds, which would be confusing.  You WILL
          // want bonds around Ti to-be-added O, at their reduced distance though!
          if ( Math.Abs( newDistance - distance ) < kMinOccupancyForVisualizingDisorder )
          {
            if ( Bond( mainAtom, secondAtom ) == null )
            {
              AddBond( mainAtom, secondAtom );
            }
          }
        }
      }
    }

    private List<CMAtom> BondsArrayForSite( CMSite theSite )
    {
      // Null means no primary bond spec involves this site's principal element.
      if ( BondSpecs.Count < 1 )
        return null;

      string siteSymbol = theSite.PrincipalElementSymbol();
      bool symbolMatchesBond = false;
      foreach ( CMBondSpecification bondSpec in BondSpecs ) {
        if ( ( bondSpec.IsPrimaryBond ) && ( bondSpec.HasElementString( siteSymbol ) ) )
        {
          symbolMatchesBond = true;
          break;
        }
      }
      if ( !symbolMatchesBond )
        return null;

      // Only bother with the primary ones!
      List<CMBondSpecification> coordBondSpecs = BondSpecs.Where(b => b.IsPrimaryBond).Select(b => (CMBondSpecification)b.Clone()).ToList();

      // Unify bond specs that overlap:
      int i = 0, j = 1;
      // When two specs overlap, their ranges are merged into the earlier spec and the later one is
      // removed. j stays put so the item shifted into slot j is checked next.
      while ( i < coordBondSpecs.Count - 1 )
      {
        CMBondSpecification firstSpec = coordBondSpecs[ i ];
        j = i + 1;
        while ( j < coordBondSpecs.Count )
        {
          CMBondSpecification secondSpec = coordBondSpecs[ j ];
          if ( firstSpec.OverlapsBondSpecification( secondSpec ) )
          {
            double min = Math.Min( firstSpec.MinDistance, secondSpec.MinDistance );
            double max = Math.Max( firstSpec.MaxDistance, secondSpec.MaxDistance );

            firstSpec.MinDistance = min;
            firstSpec.MaxDistance = max;

            coordBondSpecs.Remove( secondSpec );
          }
          else
          {
            j++;
          }
        }
        i++;
      }

      CMVector theFracCoordinates = theSite.FracCoordinates;
      CMVector theFracCoord = CMVectorMath.InsideCell( theFracCoordinates );
      // The site is moved into the home cell for the search. Found atoms are later shifted back by
      // this same offset.
      CMVector fracDelta = CMVectorMath.SubtractVector( theFracCoord, theFracCoordinates );

      // Get the key data for the atom...
      CMMatrix mat = OriMat;
      CMVector theOrthoCoord = CMMatrixMath.MultiplyVector( mat, theFracCoord );

      List<CMAtom> resultsArray = new List<CMAtom>();

      int results = 0;
      foreach ( var specToMakeBonds in coordBondSpecs )
      {
        string bondingPartner = "??";
        if ( specToMakeBonds.FromSymbol.Equals( siteSymbol ) )
        {
          bondingPartner = specToMakeBonds.ToSymbol;
        }
        else if ( specToMakeBonds.ToSymbol.Equals( siteSymbol ) )
        {
          bondingPartner = specToMakeBonds.FromSymbol;
        }
        else
        {
          continue;
        }

        double maxBondLength = specToMakeBonds.MaxDistance;
        double minBondLength = specToMakeBonds.MinDistance;

        List<CMAtom> newArray = ArrayOfAtomsWithElement( bondingPartner, maxBondLength );

        foreach ( var itemToScreen in newArray )
        {
          CMVector itemOrthoCoords = itemToScreen.OrthoCoordinates;
          // This is a cheap per-axis box test before the full distance.
          if (
            ( Math.Abs( theOrthoCoord.X - itemOrthoCoords.X ) > maxBondLength ) ||
            ( Math.Abs( theOrthoCoord.Y - itemOrthoCoords.Y ) > maxBondLength ) ||
            ( Math.Abs( theOrthoCoord.Z - itemOrthoCoords.Z ) > maxBondLength ) )
          {
            continue;
          }

          double distance = CMVectorMath.VectorDistance( theOrthoCoord, itemOrthoCoords );

          if ( ( distance >= minBondLength ) &&
            ( distance < maxBondLength ) )
          {
            // A near-zero distance to an atom of the same site is treated as the site itself and
            // skipped.
            if ( !( distance < kMinOccupancyForVisualizingDisorder && theSite == itemToScreen.Site ) )
            {
              resultsArray.Add( itemToScreen );
              results++;
            }
          }
          // The search stops once the site's coordination number is reached, across all specs.
          if ( results == theSite.CoordNum )
          {
            break;
          }
        }
        if ( results == theSite.CoordNum )
        {
          break;
        }
      }

      // Moving the atoms in the site back to the [0,1...) cell generally leaves them the right distance from
      // the main atom (unless it's a weird structure where the atom is between [1,2) for example).
      foreach ( var myAtom in resultsArray )
      {
        // This writes new positions into the found atoms themselves.
        CMVector coords = myAtom.FracCoordinates.Clone();
        coords = CMVectorMath.SubtractVector( coords, fracDelta );
        myAtom.FracCoordinates = coords;
        myAtom.OrthoCoordinates = CMMatrixMath.MultiplyVector( mat, coords );
      }

      return resultsArray;
    }

    /// <summary>
    /// Calculates the co-ordination number for each site in the crystal.
    /// </summary>
    public override void CalculateCoordinationNumbers()
    {
      foreach ( CMSite site in Sites )
      {
        // Every site is reset first, so sites with no matching spec end with 0.
        site.CoordNum = 0;
      }

      if ( BondSpecs != null && BondSpecs.Count > 0 )
      {
        List<CMBondSpecification> specsToUse = new List<CMBondSpecification>();
        foreach ( CMBondSpecification bond in BondSpecs )
        {
          if ( bond.IsPrimaryBond )
          {
            // The specs are cloned so that merging overlaps does not change the stored BondSpecs.
            specsToUse.Add( (CMBondSpecification)bond.Clone() );
          }
        }

        int i = 0, j = 1;
        while ( i < specsToUse.Count - 1 )
        {
          CMBondSpecification firstSpec = specsToUse[ i ];
          j = i + 1;
          while ( j < specsToUse.Count )
          {
            CMBondSpecification secondSpec = specsToUse[ j ];
            if ( firstSpec.OverlapsBondSpecification( secondSpec ) )
            {
              double min = Math.Min( firstSpec.MinDistance, secondSpec.MinDistance );
              double max = Math.Max( firstSpec.MaxDistance, secondSpec.MaxDistance );

              firstSpec.MinDistance = min;
              firstSpec.MaxDistance = max;

              specsToUse.Remove( secondSpec );
            }
            else
            {
              j++;
            }
          }
          i++;
        }
        CalculateCoordinationNumbersForBondSpecifications( specsToUse );
      }
    }

    private List<CMSite> ArrayOfSitesWithElementSymbol( string symbol )
    {
      List<CMSite> resultArray = new List<CMSite>();
      foreach ( CMSite site in Sites )
      {
        if ( site.HasPrincipalElementSymbol( symbol ) )
        {
          resultArray.Add( site );
        }
      }

      return resultArray;
    }

    private Dictionary<string, List<CMSite>> DictionaryWithSitesAndSymbols()
    {
      if ( Sites == null || Sites.Count == 0 )
      {
        return null;
      }

      // Sort the sites by PrincipalElementSymbol, then add them to a hash table with the sites as keys, and
      // that symbol as the key - so the sites are sorted neatly by PE symbol.
      CMSite[] arrayOfSites = Sites.ToArray();
      // Grouping below depends on this sort. Each run of equal symbols becomes one list.
      Array.Sort( arrayOfSites, CMAtomDescriptor.CompareByPrincipalElementSymbol );

      Dictionary<string, List<CMSite>> resultsDictionary = new Dictionary<string, List<CMSite>>();

      string lastKey = "";
      List<CMSite> lastArray = null;

      foreach ( var item in arrayOfSites )
      {
        string currentKey = item.PrincipalElementSymbol();
        if ( currentKey.Equals( lastKey ) == false )
        {
          if (lastArray != null && lastArray.Count > 0 )
          {
            resultsDictionary[ lastKey ] = lastArray;
          }

          lastArray = new List<CMSite>();
          lastKey = currentKey;
        }

        lastArray.Add( item );
      }

      // The final run has no following key change, so it is stored after the loop.
      resultsDictionary[ lastKey ] = lastArray;

      return resultsDictionary;
    }
  }
}
