/*
 * Models one crystal lattice plane (hkl) for display. It derives the d-spacing and normal from
 * metric tensors, then clips the plane against a box given in fractional coordinates by rangeMin
 * and rangeMax, giving a polygon of up to six vertices held in paired orthogonal and fractional
 * arrays. Position is carried by PointOnPlane and the HasMoved flag: RequestMoveToPoint and
 * RelativePosition set a point, and CalculateIntercepts then rebuilds the polygon there and clears
 * the flag, while MoveToIntercepts and MoveToCentreForRangeMin clip immediately. A chosen box
 * diagonal bounds RelativePosition and the stack of parallel copies, one d-spacing apart, that
 * Intercepts and PlaneCentres produce.
 */
using System;
using System.Collections.Generic;
using CMUtils;
using System.Globalization;
using System.Linq;
using AlreDor.Utils;
namespace AlreDor.Model
{
    public partial class CMLatticePlane: CMIClone<CMLatticePlane>, CMIRedBlueStereo
    {
        public CMVector Indices { get; set; } //!< Miller indices (hkl)
        public bool ShowMultiple { get; set; } //!< YES to show multiple increments of plane
        public bool Show { get; set; } //!< YES to show this plane
        public CMColor Color { get; set; }  //!< Colour of plane
        public double Opacity { get; set; } //!< Opacity of plane
        public double DSpacing { get; set; } //!< The d-spacing of the plane
        public double RelativePosition { //!< Position of the plane between min and max points [0-1]
            get { return GetRelativePosition(); }
            set { this.SetRelativePosition(value); }
        }

        public CMVector OrthoNormal { get; private set; } //!< Orthonormal of the plane (cartesian coordinates divided by magnitude)
        public CMVector FracNormal { get; private set; } //!< Normal using fractional coordinates
        public CMVector PointOnPlane { get; set; } //!< A point on the plane in orthonormal coordinates
        public bool HasMoved { get; set; } //!< YES when plane has been re-positioned since it was created
        public bool UseFourIndexNotation { get; set; } //!< YES to use four index notation (hkil) 

        /// <summary>
        /// Reads and writes go through the Indices vector, so this stays in step with the H
        /// component used by the normal and d-spacing calculations.
        /// </summary>
        public double IndexH {
            get { return this.Indices.H; }
            set { this.Indices.H = value; }
        } //!< The H index
        
        public double IndexK {
            get { return this.Indices.K; }
            set { this.Indices.K = value; }
        } //!< The K index
        
        public double IndexL {
            get { return this.Indices.L; }
            set { this.Indices.L = value; }
        } //!< The L index

        /// <summary>
        /// The i index of four-index notation is always derived as -(h+k), and the setter discards
        /// its value; for (1 1 0) this gives i = -2.
        /// </summary>
        public double IndexI {
            get { return (this.Indices.H + this.Indices.K) * -1; }
            set { }
        }

        /// <summary>
        /// One edge of the clipping box as two endpoints in fractional coordinates;
        /// CalculateInterceptsForPosition builds twelve of these and transforms them to orthogonal
        /// space before the plane test.
        /// </summary>
        class EdgeRec
        {
            public CMVector ptA { get; set; }
            public CMVector ptB { get; set; }
            public EdgeRec()
            {
                this.ptA = new CMVector();
                this.ptB = new CMVector();
            }
        }

        /// <summary>
        /// Polygon vertices in orthogonal coordinates; only the first NumIntercepts slots are
        /// meaningful, and slot i pairs with FracIntercepts[i].
        /// </summary>
        private CMVector[] OrthoIntercepts;
        /// <summary>
        /// The same vertices in fractional coordinates; SortVertices reorders both arrays with one
        /// permutation so the pairing holds.
        /// </summary>
        private CMVector[] FracIntercepts;
        /// <summary>
        /// Count of valid vertices, capped at 6 by the array capacity; fewer than 3 is treated as a
        /// degenerate plane by CalculateIntercepts.
        /// </summary>
        private Int32 NumIntercepts;
        /// <summary>
        /// Orthogonal start of the box diagonal chosen by CalculateEndPoints; with OrthoNormalMax
        /// it defines the 0..1 range of RelativePosition and where stacking of multiple planes
        /// stops.
        /// </summary>
        private CMVector OrthoNormalMin;
        private CMVector OrthoNormalMax;

        /// <summary>
        /// Static and mutable: the constructor clones it, so later edits to one plane's Color do
        /// not change the default.
        /// </summary>
        public static CMColor DefaultColor = new CMColor(1.00, 0.00, 0.00, 1.00);    //!< Default setting: red

        public static CMVector DefaultIndices = new CMVector(1.0, 1.0, 1.0);

        public static double DefaultOpacity = 0.5;

        public static bool DefaultShowMultiple = false;

        /// <summary>
        /// Holds the colour from before OptimizeForRedBlueStereo; only that method sets it, so
        /// RestoreFromRedBlueStereo must follow it.
        /// </summary>
        private CMColor SaveColor;  //!< For red-blue stereo

        /// <summary>
        /// All six slots of both intercept arrays are filled with fresh vectors so Clone, which
        /// copies every slot, never meets an empty one. DSpacing stays 0 until
        /// ApplyNewIndicesWithMetricTensor runs.
        /// </summary>
        public CMLatticePlane()
        {
            this.Indices = DefaultIndices.Clone();
            this.Color = DefaultColor.Clone();
            this.Opacity = DefaultOpacity;
            this.ShowMultiple = DefaultShowMultiple;
            this.DSpacing = 0.0;
            this.Show = true;

            this.FracNormal = new CMVector();
            this.OrthoNormal = new CMVector();

            this.OrthoIntercepts = new CMVector[6];
            this.FracIntercepts = new CMVector[6];
            for (int i = 0; i < 6; i++)
            {
                this.OrthoIntercepts[i] = new CMVector();
                this.FracIntercepts[i] = new CMVector();
            }

            this.NumIntercepts = 0;
            this.OrthoNormalMin = new CMVector(0.0, 0.0, 0.0);
            this.OrthoNormalMax = new CMVector(0.0, 0.0, 0.0);
            this.PointOnPlane = new CMVector(0.0, 0.0, 0.0);
            this.HasMoved = false;
            this.UseFourIndexNotation = false;
        }

        // a string of the hkl indices with macrons for negative values
        public String TaggedLabel()
        {
            // The indices are truncated to integers by the casts, so a fractional index such as
            // 1.7 is labelled as 1.
            string str;
            if (this.UseFourIndexNotation)
                str = CMUtils.StringUtils.FormatHKILMacron((int) this.IndexH, (int) this.IndexK, (int) this.IndexI, (int) this.IndexL);
            else
                str = CMUtils.StringUtils.FormatHKLMacron((int) this.Indices.H, (int) this.Indices.K, (int) this.Indices.L);
            return str;
        }

        // Sets the plane normal
        public void SetNormalWithFracCoordinates(CMVector fracCoordinates, CMVector orthoCoordinates)
        {
            // The vectors are stored as given, not copied, because CMVector is a reference type;
            // later changes to the caller's vectors show through here.
            this.FracNormal = fracCoordinates;
            this.OrthoNormal = orthoCoordinates;
        }

        // Sets the plane intercepts
        public void SetInterceptsWithFracCoordinates(CMVector[] fracCoordinates, CMVector[] orthoCoordinates, Int32 num)
        {
            // num must not exceed 6, the array capacity. The vertices are taken in the given order
            // without sorting or duplicate removal, and PointOnPlane moves to their orthogonal
            // centroid.
            this.NumIntercepts = num;
            for (Int32 i = 0; i < num; i++)
            {
                this.FracIntercepts[i] = fracCoordinates[i];
                this.OrthoIntercepts[i] = orthoCoordinates[i];
            }
            this.PointOnPlane = this.OrthoCentroid();
        }

        // Gets the plane relative position: where PointOnPlane lies along OrthoNormalMin..OrthoNormalMax [0-1]
        private double GetRelativePosition()
        {
            // Projects PointOnPlane onto the diagonal and clamps the result to [0,1]. Example: Min
            // (0,0,0), Max (0,0,10), PointOnPlane (1,2,4) gives span (0,0,10), lengthSquared 100,
            // dot 40, so 0.4. A zero-length diagonal returns 0 instead of dividing by zero.
            CMVector span = CMVectorMath.SubtractVector(this.OrthoNormalMax, this.OrthoNormalMin);
            double lengthSquared = CMVectorMath.Dot(span, span);
            if (lengthSquared == 0.0)
                return 0.0;
            double positionFrac = CMVectorMath.Dot(CMVectorMath.SubtractVector(this.PointOnPlane, this.OrthoNormalMin), span) / lengthSquared;
            return Math.Max(0.0, Math.Min(1.0, positionFrac));
        }

        // Takes up new Miller indices: the d-spacing 1/sqrt(h.G*.h), the normal G*.h (a direct-lattice
        // vector) and the outermost plane of the region between rangeMin and rangeMax
        public void ApplyNewIndicesWithMetricTensor(CMMatrix directMetricTensor, CMMatrix reciprocalMetricTensor, CMMatrix oriMat, CMVector rangeMin, CMVector rangeMax)
        {
            // G*·h in fractional terms gives the normal, and h·G*·h is 1/d². Example: cubic cell
            // with a = 2, G* = diag(0.25), (1 1 1) gives normal (0.25,0.25,0.25), dot 0.75, d =
            // 1/√0.75 ≈ 1.155.
            CMVector fracNormal = CMMatrixMath.MultiplyVector(reciprocalMetricTensor, this.Indices);
            this.DSpacing = 1.0 / Math.Sqrt(CMVectorMath.Dot(this.Indices, fracNormal));
            this.SetNormalWithFracCoordinates(fracNormal, CMVectorMath.Normalize(CMMatrixMath.MultiplyVector(oriMat, fracNormal)));
            // Order matters: MoveToIntercepts sets PointOnPlane and HasMoved, which makes
            // CalculateIntercepts rebuild the polygon at that point and then clear the flag.
            this.MoveToIntercepts(rangeMin, rangeMax, oriMat);
            this.CalculateIntercepts(oriMat, rangeMin, rangeMax);
        }

        // Sets the plane relative position
        private void SetRelativePosition(double positionFrac)
        {
            // Out-of-range fractions are clamped to [0,1], so the target stays on the diagonal
            // between OrthoNormalMin and OrthoNormalMax; e.g. 0.25 on Min (0,0,0), Max (0,0,8)
            // requests (0,0,2).
            if (positionFrac < 0.0)
                positionFrac = 0.0;
            else if (positionFrac > 1.0)
                positionFrac = 1.0;

            CMVector temp = CMVectorMath.SubtractVector(this.OrthoNormalMax, this.OrthoNormalMin);
            CMVector relPoint = CMVectorMath.CopyWithScale(temp, positionFrac);

            relPoint = CMVectorMath.Add(relPoint, this.OrthoNormalMin);

            // Only records the point; the polygon is rebuilt on the next CalculateIntercepts call.
            this.RequestMoveToPoint(relPoint);
        }

        // Moves the plane to be at the middle of the region between rangeMin and rangeMax
        public void MoveToCentreForRangeMin(CMVector rangeMin, CMVector rangeMax, CMMatrix oriMat)
        {
            // The box centre is taken in fractional coordinates, (rangeMin + rangeMax)/2, then
            // transformed to orthogonal space, because the plane is clipped there.
            CMVector temp = CMVectorMath.Add(rangeMin, rangeMax);
            temp = CMVectorMath.CopyWithScale(temp, 0.5);
            CMVector orthoPosition = CMVectorMath.MultiplyMatrix(temp, oriMat);

            this.CalculateInterceptsForPosition(orthoPosition, oriMat, rangeMin, rangeMax);
            this.HasMoved = true;
        }

        // Moves the plane to the outermost plane intersecting the defines volume
        public void MoveToIntercepts(CMVector rangeMin, CMVector rangeMax, CMMatrix oriMat)
        {
            // Per axis, range1 becomes the smallest integer not below rangeMin and range2 the
            // largest integer not above rangeMax, swapped if they cross. Example: 0.5..2.5 gives
            // 1..2 and a count of 1; an exact 1.0 stays 1.
            CMVector range1 = new CMVector();
            CMVector range2 = new CMVector();
            CMIntVector range = new CMIntVector();
            for (int i = 0; i < 3; i++)
            {
                range1[i] = Math.Floor(rangeMin[i]);
                if (range1[i] < rangeMin[i])
                    range1[i]++;
                
                range2[i] = Math.Ceiling(rangeMax[i]);
                if (range2[i] > rangeMax[i])
                    range2[i]--;

                if (range1[i] > range2[i])
                {
                    double temp = range1[i];
                    range1[i] = range2[i];
                    range2[i] = temp;
                }

                range[i] = (int) (range2[i] - range1[i]);
            }
            // The value SmallestIndex returns for these integer counts is used below as the
            // right-hand side m of the plane equation h·x = m.
            int maxIndex = CMVectorMath.SmallestIndex(range);
            int num = 0;
            CMVector[] index = new CMVector[3];
            CMVector offset = new CMVector(0, 0, 0);
            // For each non-zero index i, the point range1 + (m/h_i) along axis i lies on h·x = m;
            // for (1 1 1), range1 (0,0,0) and m = 1 this gives (1,0,0), (0,1,0) and (0,0,1).
            for (int i = 0; i < 3; i++)
            {
                index[i] = new CMVector();
                // Indices below 0.001 in magnitude count as zero and add no point, because 1/h
                // would blow up.
                if (Math.Abs(this.Indices[i]) > 0.001)
                {
                    index[i] = range1.Clone();
                    double ind = 1.0 / this.Indices[i];
            
                    index[i][i] += maxIndex * ind;
                    // A negative index puts its point below range1; shifting every point by m on
                    // that axis keeps them all on the plane. Example: (1 -1 0) with m = 1 gives
                    // (1,0,0) and (0,-1,0), shifted to (1,1,0) and (0,0,0), both satisfying x − y
                    // = 0.
                    if (index[i][i] < range1[i])
                        offset[i] += maxIndex;

                    num++;
                }
            }
            if (num > 0)
            {
                CMVector orthoPoint = new CMVector(0.0, 0.0, 0.0);
                for (int i = 0; i < 3; i++)
                {
                    if (!CMVectorMath.IsEmpty(index[i]))
                    {
                        index[i] = CMVectorMath.Add(index[i], offset);
                        CMVector temp = CMVectorMath.MultiplyMatrix(index[i], oriMat);
                        orthoPoint = CMVectorMath.Add(orthoPoint, temp);
                    }
                }
                // The average of points on the plane is itself on the plane, so it serves as the
                // point through which the box is clipped; for (1 1 1) it is (1/3,1/3,1/3).
                orthoPoint = CMVectorMath.CopyWithScale(orthoPoint, 1.0 / num);
                this.CalculateInterceptsForPosition(orthoPoint, oriMat, rangeMin, rangeMax);
                this.HasMoved = true;
            }
            else {
                // Reached only when all three indices are near zero, such as (0 0 0), which has no
                // plane.
                Logger.Instance.WarnFormat(CultureInfo.InvariantCulture, "error finding intercepts for ({0:F1} {1:F1} {2:F1}) at moveLatticePlaneToIntercepts", this.Indices.H, this.Indices.K, this.Indices.L);
            }
        }

        // Clears the lattice plane description
        public void ClearIntercepts()
        {
            // Only the count is reset; the vectors stay in the arrays, and HasIntercepts then
            // returns false.
            this.NumIntercepts = 0;
        }

        // Returns YES if the lattice plane has a valid set of intercepts
        public bool HasIntercepts()
        {
			// Both coordinate sets need at least one vertex that IsEmpty rejects among the first
			// NumIntercepts slots; a count of 0 gives false.
			bool foundFracInt = false;
			bool foundOrthoInt = false;
            if (this.NumIntercepts > 0)
            {
                for (Int32 i = 0; i < this.NumIntercepts; i++)
                {
                    if (!CMVectorMath.IsEmpty(this.FracIntercepts[i]))
                        foundFracInt = true;
                    if (!CMVectorMath.IsEmpty(this.OrthoIntercepts[i]))
                        foundOrthoInt = true;
                }
            }
            return foundFracInt && foundOrthoInt;
        }

        // Updates the orthogonal coordinates of the plane intercepts with the specified orientation matrix
        public void UpdatePointsWithOrientationMatrix(CMMatrix oriMat)
        {
            // Fractional vertices are tied to the lattice and do not change with orientation, so
            // only the orthogonal copies and PointOnPlane are recomputed.
            for (Int32 i = 0; i < this.NumIntercepts; i++)
            {
                this.OrthoIntercepts[i] = CMMatrixMath.MultiplyVector(oriMat, this.FracIntercepts[i]);
            }
            this.PointOnPlane = this.OrthoCentroid();
        }

        // Calculates the intercepts of the plane through orthoPoint with a rectangular region defined by rangeMin and rangeMax
        public void CalculateInterceptsForPosition(CMVector orthoPoint, CMMatrix oriMat, CMVector rangeMin, CMVector rangeMax)
        {
            // Clips the plane through orthoPoint, with normal OrthoNormal, against the box and
            // stores the polygon. Edges 0-3 run along X, 4-7 along Y and 8-11 along Z, each fixed
            // at one combination of the other two bounds.
            EdgeRec[] edges = new EdgeRec[12];
            for (Int32 j = 0; j < edges.Length; j++)
                edges[j] = new EdgeRec();
            
            // A box flatter than 0.0001 on an axis is widened by 0.00005 each side so the edges
            // along that axis have length. This writes into the caller's rangeMin and rangeMax
            // objects, since CMVector is a reference type.
            if (rangeMax.X - rangeMin.X < 0.0001)
            {
                rangeMax.X += 0.00005;
                rangeMin.X -= 0.00005;
            }
            if (rangeMax.Y - rangeMin.Y < 0.0001)
            {
                rangeMax.Y += 0.00005;
                rangeMin.Y -= 0.00005;
            }
            if (rangeMax.Z - rangeMin.Z < 0.0001)
            {
                rangeMax.Z += 0.00005;
                rangeMin.Z -= 0.00005;
            }
            // Generate a list of 12 edges - screen out those outside range later
            edges[0].ptA.X = rangeMin.X; edges[0].ptB.X = rangeMax.X; edges[0].ptA.Y = edges[0].ptB.Y = rangeMin.Y; edges[0].ptA.Z = edges[0].ptB.Z = rangeMin.Z;
            edges[1].ptA.X = rangeMin.X; edges[1].ptB.X = rangeMax.X; edges[1].ptA.Y = edges[1].ptB.Y = rangeMax.Y; edges[1].ptA.Z = edges[1].ptB.Z = rangeMin.Z;
            edges[2].ptA.X = rangeMin.X; edges[2].ptB.X = rangeMax.X; edges[2].ptA.Y = edges[2].ptB.Y = rangeMin.Y; edges[2].ptA.Z = edges[2].ptB.Z = rangeMax.Z;
            edges[3].ptA.X = rangeMin.X; edges[3].ptB.X = rangeMax.X; edges[3].ptA.Y = edges[3].ptB.Y = rangeMax.Y; edges[3].ptA.Z = edges[3].ptB.Z = rangeMax.Z;
            edges[4].ptA.X = edges[4].ptB.X = rangeMin.X;  edges[4].ptA.Y = rangeMin.Y;    edges[4].ptB.Y = rangeMax.Y;    edges[4].ptA.Z = edges[4].ptB.Z = rangeMin.Z;
            edges[5].ptA.X = edges[5].ptB.X = rangeMax.X;  edges[5].ptA.Y = rangeMin.Y;    edges[5].ptB.Y = rangeMax.Y;    edges[5].ptA.Z = edges[5].ptB.Z = rangeMin.Z;
            edges[6].ptA.X = edges[6].ptB.X = rangeMin.X;  edges[6].ptA.Y = rangeMin.Y;    edges[6].ptB.Y = rangeMax.Y;    edges[6].ptA.Z = edges[6].ptB.Z = rangeMax.Z;
            edges[7].ptA.X = edges[7].ptB.X = rangeMax.X;  edges[7].ptA.Y = rangeMin.Y;    edges[7].ptB.Y = rangeMax.Y;    edges[7].ptA.Z = edges[7].ptB.Z = rangeMax.Z;
            edges[8].ptA.X = rangeMin.X;   edges[8].ptA.Y = rangeMin.Y;    edges[8].ptA.Z = rangeMin.Z;      edges[8].ptB.X = rangeMin.X;  edges[8].ptB.Y = rangeMin.Y;    edges[8].ptB.Z = rangeMax.Z;
            edges[9].ptA.X = rangeMax.X;   edges[9].ptA.Y = rangeMin.Y;    edges[9].ptA.Z = rangeMin.Z;      edges[9].ptB.X = rangeMax.X;  edges[9].ptB.Y = rangeMin.Y;    edges[9].ptB.Z = rangeMax.Z;
            edges[10].ptA.X = rangeMin.X;  edges[10].ptA.Y = rangeMax.Y;   edges[10].ptA.Z = rangeMin.Z;     edges[10].ptB.X = rangeMin.X; edges[10].ptB.Y = rangeMax.Y;   edges[10].ptB.Z = rangeMax.Z;
            edges[11].ptA.X = rangeMax.X;  edges[11].ptA.Y = rangeMax.Y;   edges[11].ptA.Z = rangeMin.Z;     edges[11].ptB.X = rangeMax.X; edges[11].ptB.Y = rangeMax.Y;   edges[11].ptB.Z = rangeMax.Z;

            this.NumIntercepts = 0;

            // Corners are shared by three edges, so one vertex can be found several times.
            // Example: unit box, identity matrix, plane x+y+z = 1: edges 0, 1, 2, 4, 5 and 6
            // return (1,0,0), (0,1,0), (0,0,1) twice each, then the cap of 6 stops the loop and
            // duplicate removal leaves a triangle.
            for (Int32 i = 0; i < 12; i++)
            {
                CMVector ptA = CMVectorMath.MultiplyMatrix(edges[i].ptA, oriMat);
                CMVector ptB = CMVectorMath.MultiplyMatrix(edges[i].ptB, oriMat);
                CMVector inter1;
                Int32 result = this.GetLinePlaneIntercept(ptA, ptB, this.OrthoNormal, orthoPoint, out inter1);
                switch (result)
                {
                    case 0:
                        break;
                    case 1:
                        // A single crossing adds one vertex; an edge lying in the plane adds both
                        // of its endpoints.
                        this.OrthoIntercepts[this.NumIntercepts++] = inter1;
                        break;
                    case 2:
                        this.OrthoIntercepts[this.NumIntercepts] = ptA;
                        this.OrthoIntercepts[this.NumIntercepts + 1] = ptB;
                        this.NumIntercepts += 2;
                        break;
                }
                // Stops at the capacity of the six-slot arrays, since a box section has at most
                // six distinct corners.
                if (this.NumIntercepts == 6) 
                    break;
            }
            if (this.NumIntercepts > 0)
            { 
                // Duplicates must go before the fractional coordinates are derived, because only
                // the orthogonal array is compacted.
                this.RemoveDuplicateVertices();
                CMMatrix invertMatrix;
                try
                {
                    // Fractional vertices are recovered by applying the inverse of oriMat. If
                    // inversion throws, the method returns after the warning, leaving
                    // OrthoIntercepts updated while FracIntercepts, the order and PointOnPlane are
                    // as before.
                    invertMatrix = CMMatrixMath.Invert(oriMat);
                }
                catch (Exception e) {
                    Logger.Instance.WarnFormat("couldn't invert the matrix: {0}", e.Message);
                    return;
                }
                for (int i = 0; i < this.NumIntercepts; i++)
                {
                    FracIntercepts[i] = CMVectorMath.MultiplyMatrix(OrthoIntercepts[i], invertMatrix);
                }
                // Sorting needs both arrays filled, because it reorders them together; the
                // centroid is order independent.
                this.SortVertices();
                this.PointOnPlane = this.OrthoCentroid();
            }
            else {
                // no valid interc found -> leave
            }
        }
        
        /// <summary>
        /// Picks the first of four box diagonals whose direction EqualSigns accepts together with
        /// FracNormal and stores its ends in orthogonal form. The direction signs are (+,+,+),
        /// (+,−,+), (−,−,+) and (−,+,+), so each has positive Z. If none is accepted, the previous
        /// OrthoNormalMin and OrthoNormalMax remain.
        /// </summary>
        private void CalculateEndPoints(CMVector rangeMin, CMVector rangeMax, CMMatrix oriMat)
        {
            CMVector[] ptA = {
                    rangeMin.Clone(), rangeMin.Clone(), rangeMin.Clone(), rangeMin.Clone()
                }, ptB = {
                    rangeMax.Clone(), rangeMax.Clone(), rangeMax.Clone(), rangeMax.Clone()
            };

            ptA[1].Y = rangeMax.Y;

            ptA[2].X = rangeMax.X; ptA[2].Y = rangeMax.Y;
            ptA[3].X = rangeMax.X;

            ptB[1].Y = rangeMin.Y;

            ptB[2].X = rangeMin.X;
            ptB[2].Y = rangeMin.Y;

            ptB[3].X = rangeMin.X;

            for (int i = 0; i < 4; i++)
            {
                CMVector dir = CMVectorMath.SubtractVector(ptB[i], ptA[i]);
                if (CMVectorMath.EqualSigns(this.FracNormal, dir))
                {
                    this.OrthoNormalMin = CMVectorMath.MultiplyMatrix(ptA[i], oriMat);
                    this.OrthoNormalMax = CMVectorMath.MultiplyMatrix(ptB[i], oriMat); ;
                    break;
                }
            }
        }

        // Calculates the intercepts of the plane with a rectangular region defined by rangeMin and rangeMax
        public void CalculateIntercepts(CMMatrix oriMat, CMVector rangeMin, CMVector rangeMax)
        {
            // The diagonal is refreshed first, because RelativePosition and the stacking in
            // Intercepts depend on it.
            this.CalculateEndPoints(rangeMin, rangeMax, oriMat);
            if (this.HasMoved)
            {
                // A pending move rebuilds the polygon at PointOnPlane; otherwise the existing
                // fractional vertices are reused and only reprojected below.
                this.CalculateInterceptsForPosition(this.PointOnPlane, oriMat, rangeMin, rangeMax);
            }
            // With fewer than three vertices there is no polygon, and the orthogonal vertices and
            // normal are left unchanged.
            if (this.NumIntercepts >= 3)
            {
                for (Int32 i = 0; i < this.NumIntercepts; i++)
                {
                    // Orthogonal vertices and the normal are recomputed from fractional data, so
                    // the polygon follows a changed oriMat without clipping again.
                    this.OrthoIntercepts[i] = CMMatrixMath.MultiplyVector(oriMat, this.FracIntercepts[i]);
                }
                CMVector fracNormalVector = CMMatrixMath.MultiplyVector(oriMat, this.FracNormal);
                this.OrthoNormal = CMVectorMath.Normalize(fracNormalVector);
                if (!this.HasMoved)
                {
                    this.PointOnPlane = this.OrthoCentroid();
                }
            }
            else {
                // degenerate plane - ignore
            }
            // Cleared in every case, so a later call reuses the stored vertices instead of
            // clipping again.
            this.HasMoved = false;
        }

        // Returns the intercepts of the plane in array of arrays of CMVector
        public List<List<CMVector>> Intercepts(CMMatrix oriMat, CMVector rangeMin, CMVector rangeMax)
        {
            // The first list is always this plane's own fractional polygon; with ShowMultiple,
            // copies toward OrthoNormalMax come next and then copies toward OrthoNormalMin.
            List<List<CMVector>> result = new List<List<CMVector>>();
            result.Add(FracIntercepts.ToList().GetRange(0, this.NumIntercepts));
            if (this.ShowMultiple)
            {
                CMVector orthCentroid = this.OrthoCentroid();

                CMVector onPlanePoint;
                // Copies are only made when the plane cuts the Min-to-Max diagonal, which gives
                // the distances to each end.
                Int32 result2 = this.GetLinePlaneIntercept(OrthoNormalMin, OrthoNormalMax, OrthoNormal, orthCentroid, out onPlanePoint);
                if (result2 == 1)
                {
                    CMVector step = CMVectorMath.CopyWithScale(this.OrthoNormal, this.DSpacing);
                    CMVector temp = CMVectorMath.SubtractVector(this.OrthoNormalMax, this.OrthoNormalMin);
                    // The step is one d-spacing along the normal, flipped if needed so that adding
                    // it moves toward OrthoNormalMax.
                    if (CMVectorMath.Dot(step, temp) < 0.0)
                        step = CMVectorMath.CopyWithScale(step, -1);

                    double dist = CMVectorMath.VectorDistance(this.OrthoNormalMax, onPlanePoint);
                    // The number of copies on this side is the whole number of d-spacings that
                    // fit; a distance of 2.5 with d = 1.0 gives two copies at +1 and +2 steps.
                    Int32 num = (Int32)Math.Floor(dist / this.DSpacing);


                    CMVector pos = orthCentroid.Clone();
                    for (Int32 i = 0; i < num; i++)
                    {
                        // Each copy is a deep clone with ShowMultiple off, so it does not recurse;
                        // moving it and calling CalculateIntercepts clips it at the new point.
                        CMLatticePlane tempPlane = this.Clone();
                        tempPlane.ShowMultiple = false;
                        
                        pos = CMVectorMath.Add(pos, step);
                        tempPlane.RequestMoveToPoint(pos);
                        tempPlane.CalculateIntercepts(oriMat, rangeMin, rangeMax);
                        result.Add(tempPlane.FracIntercepts.ToList().GetRange(0, tempPlane.NumIntercepts));
                    }
                    dist = CMVectorMath.VectorDistance(this.OrthoNormalMin, onPlanePoint);
                    num = (int) Math.Floor(dist / this.DSpacing);

                    pos = orthCentroid.Clone();
                    for (Int32 i = 0; i < num; i++)
                    {
                        CMLatticePlane tempPlane = this.Clone();
                        tempPlane.ShowMultiple = false;

                        pos = CMVectorMath.SubtractVector(pos, step);
                        tempPlane.RequestMoveToPoint(pos);
                        tempPlane.CalculateIntercepts(oriMat, rangeMin, rangeMax);
                        result.Add(tempPlane.FracIntercepts.ToList().GetRange(0, tempPlane.NumIntercepts));
                    }
                }
            }
            return result;
        }

        // Returns centres of the planes in array of CMVector
        public List<CMVector> PlaneCentres(CMMatrix oriMat, CMVector rangeMin, CMVector rangeMax)
        {
            // The centres match Intercepts one for one: first this plane's centroid, then points
            // stepped toward OrthoNormalMax, then toward OrthoNormalMin, using the same steps and
            // counts.
            List<CMVector> result = new List<CMVector>();
            result.Add(this.OrthoCentroid());
            if (this.ShowMultiple)
            {
                // This starting value is replaced by the centroid before any step is taken.
                CMVector pos = PointOnPlane.Clone();
                CMVector orthCentroid = this.OrthoCentroid();
                CMVector onPlanePoint = new CMVector();
                Int32 result2 = this.GetLinePlaneIntercept(this.OrthoNormalMin, this.OrthoNormalMax, this.OrthoNormal, orthCentroid, out onPlanePoint);
                if (result2 == 1)
                {
                    CMVector step = CMVectorMath.CopyWithScale(this.OrthoNormal, DSpacing);
                    CMVector temp = CMVectorMath.SubtractVector(this.OrthoNormalMax, this.OrthoNormalMin);
                    if (CMVectorMath.Dot(temp, step) < 0.0)
                        step = CMVectorMath.CopyWithScale(step, -1);

                    double dist1 = CMVectorMath.VectorDistance(this.OrthoNormalMax, onPlanePoint);
                    Int32 num1 = (Int32)Math.Floor(dist1 / this.DSpacing);
                    pos = orthCentroid.Clone();
                    for (Int32 i = 0; i < num1; i++)
                    {   
                        pos = CMVectorMath.Add(pos, step);
                        result.Add(pos.Clone());
                    }

                    double dist2 = CMVectorMath.VectorDistance(OrthoNormalMin, onPlanePoint);
                    Int32 num2 = (Int32) Math.Floor(dist2 / this.DSpacing);
                    pos = orthCentroid.Clone();
                    for (Int32 i = 0; i < num2; i++)
                    {
                        pos = CMVectorMath.SubtractVector(pos, step);
                        result.Add(pos.Clone());
                    }
                }
            }
            return result;
        }
        
        // Calculates the d-spacing with a reciprocal metric tensor
        private double DSpacingWithReciprocalMetricTensor(CMMatrix rMT)
        {
            // Expands h·G*·h from the diagonal and upper-triangle terms, doubling the cross terms,
            // which matches a symmetric tensor. Example: cubic a = 2 and (1 1 1) give 0.75, so d ≈
            // 1.155.
            double h = (double)this.Indices.H;
            double k = (double)this.Indices.K;
            double l = (double)this.Indices.L;
            double temp1 = (h * h * rMT.Matrix[0, 0] + k * k * rMT.Matrix[1, 1] + l * l * rMT.Matrix[2, 2]) +
                           (2.0 * h * k * rMT.Matrix[0, 1]) +
                           (2.0 * h * l * rMT.Matrix[0, 2]) +
                           (2.0 * k * l * rMT.Matrix[1, 2]);
            // A non-positive sum has no real square root; 0 is returned after the console message.
            if (temp1 > 0.0)
            {
                return 1.0 / Math.Sqrt(temp1);
            }
            
            Console.WriteLine("Error calculating d-spacing for plane ({0} {1} {2})", h, k, l);
            return 0.0;
        }

        // Returns the orthocentre of the plane
        public CMVector OrthoCentroid()
        {
            // Mean of the valid orthogonal vertices; with none, the zero vector is returned and a
            // debug line logged.
            CMVector result = new CMVector(0.0, 0.0, 0.0);
            if (this.NumIntercepts > 0)
            {
                for (Int32 i = 0; i < this.NumIntercepts; i++)
                {
                    result = CMVectorMath.Add(result, OrthoIntercepts[i]);
                }
                result = CMVectorMath.CopyWithScale(result, 1.0 / this.NumIntercepts);
            }
            else {
                Logger.Instance.Debug("-orthoCentroid called with no intercepts");
            }
            return result;
        }

        // Returns the fractional (depth cued) centroid of the polygon
        public CMVector FracCentroid()
        {
            // Mean of the valid fractional vertices, computed the same way as OrthoCentroid but
            // with no check for a zero count.
            CMVector result = new CMVector(0.0, 0.0, 0.0);
            for (Int32 i = 0; i < this.NumIntercepts; i++)
            {
                result = CMVectorMath.Add(result, FracIntercepts[i]);
            }
            result = CMVectorMath.CopyWithScale(result, 1.0 / this.NumIntercepts);
            return result;
        }

        // Removes duplicate polgon vertices
        private void RemoveDuplicateVertices()
        {
            // Keeps the first of any vertices within 0.001 of each other and preserves their
            // order; at most six vertices make the nested scan cheap.
            CMVector[] temp = new CMVector[6];
            temp[0] = this.OrthoIntercepts[0];
            int num = 1;
            for (Int32 j = 1; j < this.NumIntercepts; j++)
            {
                bool dif = true;
                for (Int32 k = 0; k < num; k++)
                {
                    if (CMVectorMath.VectorsAreWithinTolerance(this.OrthoIntercepts[j], temp[k], 0.001))
                    {
                        dif = false;
                        break;
                    }
                }
                if (dif)
                {
                    temp[num++] = this.OrthoIntercepts[j];
                }
            }
            this.NumIntercepts = num;
            for (Int32 i = 0; i < num; i++)
            {
                this.OrthoIntercepts[i] = temp[i];
            }
        }

        // Sorts the vertices of the polygon into clockwize order
        private void SortVertices()
        {
            // Vertex 0 is the reference and keeps its place; the others get an angle in [0, 2π)
            // around the centroid measured from it. Triangles return unchanged, since any order of
            // three points is already a cycle.
            if (this.NumIntercepts == 0)
            {
                Console.WriteLine("invalid plane detected at sortVertices");
                return;
            }
            if (this.NumIntercepts <= 3)
                return;
            double[] angle = new double[this.NumIntercepts];
            Int32[] index = new Int32[this.NumIntercepts];
            CMVector norm, centre, p;
            CMVector end = this.OrthoIntercepts[0];
            CMVector start = CMVectorMath.SubtractVector(end, OrthoCentroid());
            double magStart = start.Magnitude();

            norm = this.OrthoNormal;

            for (Int32 i = 0; i < this.NumIntercepts; i++)
            {
                angle[i] = 0.0;
                index[i] = i;
            }

            centre = this.OrthoCentroid();

            for (Int32 i = 1; i < this.NumIntercepts; i++)
            {
                p = this.OrthoIntercepts[i];
                CMVector sweep = CMVectorMath.SubtractVector(p, centre);
                double magSweep = sweep.Magnitude();
                double cosAngle = CMVectorMath.Dot(start, sweep) / (magStart * magSweep);
                double tempAngle;
                // A cosine within 0.00001 of ±1 is snapped to 0 or π, so rounding past ±1 cannot
                // reach Acos.
                if (Math.Abs(cosAngle) > 0.99999)
                {
                    if (cosAngle > 0.0)
                        tempAngle = 0.0;
                    else
                        tempAngle = Math.PI;
                }
                else {
                    tempAngle = Math.Acos(cosAngle);
                }
                // Acos alone gives only 0..π; when every non-negligible component of sweep × start
                // has the opposite sign to the normal, the vertex lies on the far side and its
                // angle becomes 2π minus it.
                CMVector cross = CMVectorMath.Cross(sweep, start);
                Int32 temp1 = 0;
                Int32 temp2 = 0;
                for (Int32 j = 0; j < 3; j++)
                {
                    if (Math.Abs(cross[j]) > 0.0000001)
                    {
                        temp2++;
                        if (Math.Sign(cross[j]) != Math.Sign(norm[j]))
                        {
                            temp1++;
                        }
                    }
                }
                if (temp1 == temp2)
                {
                    tempAngle = 2.0 * Math.PI - tempAngle;
                }
                angle[i] = tempAngle;
            }

            // Bubble sort starting at position 1, so vertex 0 with angle 0 stays first; the index
            // array records where each sorted vertex came from.
            Int32 doSwap = 1;
            while (doSwap > 0)
            {
                doSwap = 0;
                for (Int32 i = 1; i < this.NumIntercepts - 1; i++)
                {
                    if (angle[i] > angle[i + 1])
                    {
                        double tempAngle = angle[i];
                        angle[i] = angle[i + 1];
                        angle[i + 1] = tempAngle;
                        double ind = index[i];
                        index[i] = index[i + 1];
                        index[i + 1] = (Int32) ind;
                        doSwap++;
                    }
                }
            }

            // Both arrays are rebuilt with the same permutation, keeping each orthogonal vertex
            // paired with its fractional one.
            CMVector[] orthoTemp = new CMVector[6];
            CMVector[] fracTemp = new CMVector[6];
            for (Int32 i = 0; i < this.NumIntercepts; i++)
            {
                Int32 j = index[i];
                orthoTemp[i] = this.OrthoIntercepts[j];
                fracTemp[i] = this.FracIntercepts[j];
            }
            for (Int32 i = 0; i < this.NumIntercepts; i++)
            {
                this.OrthoIntercepts[i] = orthoTemp[i];
                this.FracIntercepts[i] = fracTemp[i];
            }
        }

        // Calculates the intercept of a line segment (AB) and a plane defined by a normal (n) and a point on plane (ptOnPlane)
        // returns: 0 if no intercept, 1 if intercept, 2 if the line segment lies in the plane
        private Int32 GetLinePlaneIntercept(CMVector ptA, CMVector ptB, CMVector n, CMVector ptOnPlane, out CMVector anIntercept)
        {
            // The plane is n·x = d through ptOnPlane. When the segment is nearly parallel (|n·dir|
            // < 0.00001), the result depends only on whether ptA lies on the plane.
            double d = CMVectorMath.Dot(ptOnPlane, n);
            CMVector dir = CMVectorMath.SubtractVector(ptB, ptA);
            double dv = CMVectorMath.Dot(dir, n);
            if (Math.Abs(dv) < 0.00001)
            {
                dv = CMVectorMath.Dot(ptA, n);
                anIntercept = new CMVector(0.0, 0.0, 0.0);
                if (Math.Abs(dv - d) < 0.00001)
                    return 2;
                else
                    return 0;
            }
            else
            {
                // Solves n·(A + t·dir) = d for t; t in [0,1] lies on the segment, widened by
                // 0.00001 so endpoint hits count. Example: A (0,0,0), B (2,0,0), n (1,0,0), plane
                // point (0.5,0,0) gives t = 0.25 and (0.5,0,0).
                double t = (d - CMVectorMath.Dot(ptA, n)) / CMVectorMath.Dot(dir, n);
                CMVector temp = CMVectorMath.CopyWithScale(dir, t);
                anIntercept = CMVectorMath.Add(ptA, temp);
                if (t > 1.00001 || t < -0.00001)
                {
                    return 0;
                }
                else
                    return 1;
            }
        }

        // Requests that a plane should move to a certain position on the next render
        public void RequestMoveToPoint(CMVector orthoPoint)
        {
            // HasMoved makes the next CalculateIntercepts clip the plane at this point instead of
            // reusing the current vertices.
            this.PointOnPlane = orthoPoint;
            this.HasMoved = true;
        }

        // Returns the signed distance toa point (+ if in direction of normal, otherwise -)
        public double SignedDistanceToPoint(CMVector orthoPoint)
        {
            // Computed as (centroid − point)·normal; example: centroid (0,0,1), normal (0,0,1),
            // point (0,0,3) gives −2.
            CMVector oc = this.OrthoCentroid();
            return ((oc.X - orthoPoint.X) * this.OrthoNormal.X + (oc.Y - orthoPoint.Y) * this.OrthoNormal.Y + (oc.Z - orthoPoint.Z) * this.OrthoNormal.Z);
        }

        // Returns the unsigned distance to a point
        public double DistanceToPoint(CMVector orthoPoint)
        {
            return Math.Abs(this.SignedDistanceToPoint(orthoPoint));
        }
        
        // Read a set of hkl indices, returns YES on success
        public static bool Read(out Int32 h, out Int32 k, out Int32 l, string text)
        {
            // The out values are zeroed first, so they are defined on every failing return. Empty
            // text beeps and fails.
            Int32 temp1, temp2, temp3;
            {
                l = k = h = 0;
            }

            if (String.IsNullOrEmpty(text))
            {
                Console.Beep();
                return false;
            }
            string temp = text.Trim();
            temp3 = temp2 = temp1 = 0;
            // Three or more space-separated tokens are parsed as integers and any further tokens
            // ignored; "1 -1 0" gives (1,-1,0).
            string[] values = text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (values.Length >= 3)
            {
                if (!Int32.TryParse(values[0], out temp1) || !Int32.TryParse(values[1], out temp2) || !Int32.TryParse(values[2], out temp3))
                    return false;
            }
            else
            {
                Int32 length = temp.Length;
                // Exactly three characters must each parse on their own, so "111" gives (1,1,1)
                // while "1-1" fails on the minus sign.
                if (length == 3)
                {
                    if (!Int32.TryParse(temp[0].ToString(), out temp1) || !Int32.TryParse(temp[1].ToString(), out temp2) || !Int32.TryParse(temp[2].ToString(), out temp3))
                        return false;

                    if (temp1 > 9 || temp2 > 9 || temp3 > 9)
                        return false;
                }
                else if (length > 3)
                {
                    // Longer compact text is read one digit per index, with a '-' negating the
                    // next digit: "1-10" gives (1,-1,0). Digits after the third are ignored, and
                    // any character other than a digit or '-' fails.
                    bool foundH = false;
                    bool foundK = false;
                    bool foundL = false;
                    int sign = 1;
                    for (Int32 i = 0; i < length; i++)
                    {
                        if (temp[i] >= '0' && temp[i] <= '9')
                        {
                            if (!foundH)
                            {
                                temp1 = sign * Convert.ToInt32(temp[i].ToString());
                                foundH = true;
                                sign = 1;
                            }
                            else if (!foundK)
                            {
                                temp2 = sign * Convert.ToInt32(temp[i].ToString());
                                foundK = true;
                                sign = 1;
                            }
                            else if (!foundL)
                            {
                                temp3 = sign * Convert.ToInt32(temp[i].ToString());
                                foundL = true;
                                sign = 1;
                            }
                        }
                        else if (temp[i] == '-')
                        {
                            sign = -1;
                        }
                        else
                        {
                            return false;
                        }
                    }
                    if (!(foundH && foundK) || !foundL)
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }
            h = temp1;
            k = temp2;
            l = temp3;
            return true;
        }


        /// <summary>
        /// MemberwiseClone copies the scalar settings and the SaveColor reference; every vector,
        /// including all six slots of both intercept arrays, is then cloned so the copy can be
        /// moved without touching this plane. HasMoved starts false.
        /// </summary>
        public CMLatticePlane Clone()
        {
            CMLatticePlane cloned = (CMLatticePlane)MemberwiseClone();

            cloned.Indices = this.Indices.Clone();
            cloned.Color = this.Color.Clone();
            cloned.OrthoNormal = this.OrthoNormal.Clone();
            cloned.FracNormal = this.FracNormal.Clone();
            cloned.HasMoved = false;
            cloned.NumIntercepts = this.NumIntercepts;
            cloned.FracIntercepts = new CMVector[6];
            cloned.OrthoIntercepts = new CMVector[6];
            for (Int32 i = 0; i < 6; i++)
            {
                cloned.FracIntercepts[i] = this.FracIntercepts[i].Clone();
                cloned.OrthoIntercepts[i] = this.OrthoIntercepts[i].Clone();
            }
            cloned.OrthoNormalMin = this.OrthoNormalMin.Clone();
            cloned.OrthoNormalMax = this.OrthoNormalMax.Clone();
            cloned.PointOnPlane = this.PointOnPlane.Clone();

            return cloned;
        }

        /// <summary>
        /// The current colour is saved before it is replaced, so RestoreFromRedBlueStereo can put
        /// it back.
        /// </summary>
        public void OptimizeForRedBlueStereo(bool useGreyscale)
        {
            this.SaveColor = this.Color.Clone();
            this.Color = this.Color.OptimizeColorForRedBlueStereo(useGreyscale);
        }

        /// <summary>
        /// Only valid after OptimizeForRedBlueStereo has set SaveColor; a clone is assigned so that
        /// later changes to Color leave the saved value as it is.
        /// </summary>
        public void RestoreFromRedBlueStereo()
        {
            this.Color = this.SaveColor.Clone();
        }
    }
}
