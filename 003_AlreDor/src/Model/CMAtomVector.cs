/*
 * Models a vector drawn from a host atom, most concretely an atom's spin axis.
 * UpdateCoordinatesWithOrientationMatrix turns Direction into the tip position: it orients
 * Direction, normalises it, scales it to Length and adds it to the host atom's orthogonal
 * coordinates. The inverse matrix then gives FracCoordinates. The host atom's OrthoCoordinates
 * must be current before that update, and the update must run before ContainsPoint,
 * ZOrthoCoordinate or Centroid read OrthoCoordinates. Clone shares the host atom instance with the
 * original. OptimizeForRedBlueStereo saves Color so a later RestoreFromRedBlueStereo can put it
 * back.
 */
using System;
using System.Windows;
using AutoMapper;
using CMUtils;

namespace AlreDor.Model
{
    // an atom vector is vector pinned on a host atom
    // most concretely, this is used for atom "spin axis" visualisations

    public class CMAtomVector : CMIClone<CMAtomVector>, CMISelection, CMIRedBlueStereo
    {

        /// <summary>
        /// Cone height over cone radius; ContainsPoint uses a cone radius of 3 × ShaftRadius, so a
        /// ShaftRadius of 0.1 gives a cone 0.6 long.
        /// </summary>
        private const double CMAtomVectorConeHeightToConeRadiusRatio = 2.0;
        private const double CMAtomVectorConeRadiusToBondRadiusRatio = 3.0;

        #region Properties

        /// <summary>
        /// Tip position in fractional coordinates, obtained by mapping OrthoCoordinates through the
        /// inverse matrix.
        /// </summary>
        public CMVector FracCoordinates { get; set; }
        /// <summary>
        /// Tip position in orthogonal coordinates; hit testing and selection ordering read only
        /// this point, not the host atom's.
        /// </summary>
        public CMVector OrthoCoordinates { get; set; }
        /// <summary>
        /// Must be non-null for UpdateCoordinatesWithOrientationMatrix and ContainsPoint, which
        /// dereference it unchecked; IsVisible alone tolerates null.
        /// </summary>
        public CMAtom HostAtom { get; set; }
        public CMColor Color { get; set; }
        /// <summary>
        /// Only its direction matters, because the update normalises it before scaling by Length.
        /// </summary>
        public CMVector Direction { get; set; }
        public bool Selected { get; set; }
        /// <summary>
        /// Distance from the host atom's centre to the tip, in orthogonal units.
        /// </summary>
        public double Length { get; set; }
        /// <summary>
        /// Besides sizing the shaft, this sets both hit-test tolerances: ShaftRadius for the shaft
        /// and 3 × ShaftRadius for the cone.
        /// </summary>
        public double ShaftRadius { get; set; }
        public CMAtomVectorStyle Style { get; set; }

        #endregion // Properties


        #region Construction

        /// <summary>
        /// Coordinates stay at the origin until UpdateCoordinatesWithOrientationMatrix runs, and
        /// HostAtom stays null until the caller sets it.
        /// </summary>
        public CMAtomVector()
        {
            HostAtom = null;
            Color = new CMColor(1, 0, 0, 1);
            Direction = new CMVector(1, 1, 1);
            Length = 2;
            Selected = false;
            Style = CMAtomVectorStyle.kAtomVectorStyleFromAtom;
            FracCoordinates = new CMVector(0, 0, 0);
            OrthoCoordinates = new CMVector(0, 0, 0);
            ShaftRadius = 0.1;
        }

        #endregion // Construction


        #region Coordinates

        public void UpdateCoordinatesWithOrientationMatrix(CMMatrix oriMat, CMMatrix invOriMat)
        {
            // Example: with an identity oriMat, Direction (1,1,1) normalises to about
            // (0.577,0.577,0.577), and Length 2 scales it to about (1.155,1.155,1.155) before it
            // is added to the host position.
            CMVector theOrthoDir = CMMatrixMath.MultiplyVector(oriMat, Direction);
            CMVector theUnitDir = CMVectorMath.Normalize(theOrthoDir);
            theOrthoDir = CMVectorMath.CopyWithScale(theUnitDir, Length);
            OrthoCoordinates = CMVectorMath.Add(HostAtom.OrthoCoordinates, theOrthoDir);
            // FracCoordinates are only as correct as the pairing of invOriMat with oriMat.
            FracCoordinates = CMMatrixMath.MultiplyVector(invOriMat, OrthoCoordinates);
        }

        #endregion // Coordinates


        public bool IsVisible()
        {
            if (HostAtom != null)
                return HostAtom.Visible;
            return false;
        }

        public CMAtomVector Clone()
        {
            var theAtomVector = Mapper.Map<CMAtomVector>(this);
            theAtomVector.HostAtom = HostAtom; // necessary!
            return theAtomVector;
        }

        #region CMISelection

        public double ZOrthoCoordinate()
        {
            return OrthoCoordinates.Z;
        }

        public CMVector Centroid()
        {
            return OrthoCoordinates;
        }

        public bool ContainsPoint(Point pt)
        {
            bool contains = false;

            if (!HostAtom.Visible)
                return false;

            // Cone radius, three shaft radii; it also pads the quick-reject box on every side.
            double theRad = 3.0 * ShaftRadius;
            Point theVectorOrthoPoint = new Point(OrthoCoordinates.X, OrthoCoordinates.Y);
            Point theHostOrthoPoint = new Point(HostAtom.OrthoCoordinates.X, HostAtom.OrthoCoordinates.Y);
            Point theDeltaPoint = CMVectorMath.DifferenceBetweenPoints(theVectorOrthoPoint, theHostOrthoPoint);
            double theMag = CMVectorMath.MagnitudeForPoint(theDeltaPoint);
            Point theUnitPoint = new Point(theDeltaPoint.X / theMag, theDeltaPoint.Y / theMag);            
            // The shaft is tested from the host atom's drawn edge, PlotRadius along the projected
            // direction, so clicks on the atom disc itself don't select the vector.
            Point theConeStartOrthoPoint = new Point(theHostOrthoPoint.X + HostAtom.PlotRadius * theUnitPoint.X, theHostOrthoPoint.Y + HostAtom.PlotRadius * theUnitPoint.Y);

            // first check plain-old cylinder
            double theX1, theX2, theY1, theY2;
            // The endpoints are ordered so the rectangle gets a non-negative width and height.
            if (theConeStartOrthoPoint.X < theVectorOrthoPoint.X)
            {
                theX1 = theConeStartOrthoPoint.X;
                theX2 = theVectorOrthoPoint.X;
            }
            else
            {
                theX1 = theVectorOrthoPoint.X;
                theX2 = theConeStartOrthoPoint.X;
            }
            if (theConeStartOrthoPoint.Y < theVectorOrthoPoint.Y)
            {
                theY1 = theConeStartOrthoPoint.Y;
                theY2 = theVectorOrthoPoint.Y;
            }
            else
            {
                theY1 = theVectorOrthoPoint.Y;
                theY2 = theConeStartOrthoPoint.Y;
            }
            Rect theBondRect = new Rect(theX1, theY1, theX2 - theX1, theY2 - theY1);
            // Example: shaft from (0,0) to (2,0) with ShaftRadius 0.1 gives a box from (-0.3,-0.3)
            // to (2.3,0.3), wide enough to cover the cone.
            theBondRect.Inflate(theRad, theRad);

            // quick check
            if (theBondRect.Contains(pt))
            {
                // point is (probably) between atoms
                // let's calculate it's perpendicular distance from the central axis...
                // a = theBond.Length()
                // b = distanceFromPointToAtom1
                // c = distanceFromPointToAtom2
                // cos A = (c²+a²-b²) / 2ca
                // height = c sin A
                // technically the perpendicular height is only valid when the point is within the bond... 
                // but we've already established this above

                double theDistBonds = CMVectorMath.DistanceBetweenPoints(theConeStartOrthoPoint, theVectorOrthoPoint);
                double theDistFromP1 = CMVectorMath.DistanceBetweenPoints(pt, theConeStartOrthoPoint);
                double theDistFromP2 = CMVectorMath.DistanceBetweenPoints(pt, theVectorOrthoPoint);
                if (theDistFromP1 < theDistBonds && theDistFromP2 < theDistBonds)
                {
                    // Law of cosines at the tip vertex; the height is then the perpendicular
                    // distance to the axis. For pt (1,0.05) on the shaft (0,0)–(2,0), both
                    // distances are about 1.00125, cos A is about 0.99875 and the height is about
                    // 0.05, so under 0.1 it hits.
                    double theCosA = (theDistFromP2 * theDistFromP2 + theDistBonds * theDistBonds - theDistFromP1 * theDistFromP1) / (2 * theDistFromP2 * theDistBonds);
                    double theAngleA = Math.Acos(theCosA);
                    double theHeight = theDistFromP2 * Math.Sin(theAngleA);
                    if (theHeight < ShaftRadius)
                    {
                        contains = true;
                    }
                }

                if (!contains)
                {
                    // check for cone
                    double theConeHeight = CMAtomVectorConeHeightToConeRadiusRatio * theRad;
                    // Base of the cone, one cone height back from the tip along the projected
                    // direction.
                    Point theConeToOrthoPoint = new Point(theVectorOrthoPoint.X - theConeHeight * theUnitPoint.X, theVectorOrthoPoint.Y - theConeHeight * theUnitPoint.Y);
                    // The cone is approximated by a circle of the cone radius around its midpoint.
                    // For a tip at (2,0) and ShaftRadius 0.1, the base is at (1.4,0) and the
                    // centre at (1.7,0), so points within 0.3 of the centre hit.
                    Point theConeCentreOrthoPoint = new Point(0.5 * (theConeToOrthoPoint.X + theVectorOrthoPoint.X), 0.5 * (theConeToOrthoPoint.Y + theVectorOrthoPoint.Y));
                    double theConeDistance = CMVectorMath.DistanceBetweenPoints(pt, theConeCentreOrthoPoint);
                    if (theConeDistance < theRad)
                    {
                        contains = true;
                    }
                }

            }

            return contains;
        }

        #endregion // CMISelection

        #region CMIRedBlueStereo

        /// <summary>
        /// Holds a separate copy of Color between the optimise and restore calls; it is null until
        /// OptimizeForRedBlueStereo runs.
        /// </summary>
        private CMColor SaveColor;

        public void OptimizeForRedBlueStereo(bool useGreyscale)
        {
            SaveColor = Color.Clone();
            Color = Color.OptimizeColorForRedBlueStereo(useGreyscale);
        }

        public void RestoreFromRedBlueStereo()
        {
            // Restores a clone so the saved copy stays untouched and can be restored again.
            Color = SaveColor.Clone();
        }

        #endregion // CMIRedBlueStereo



    }
}
