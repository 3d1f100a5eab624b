using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using AlreDor.Utils;
using Prism.Ioc;
using CMUtils;
using GlmNet;

namespace AlreDor.CMGraphics.SurfaceReconstruction
{
	/// <summary>
	/// A class that given a point cloud generates a triangulated surface representing the surface of the body.
	/// based on: Real-Time Reconstruction of Solvent Excluded Surfaces for Molecular Dynamics
	/// https://arxiv.org/pdf/1810.07778.pdf
	/// </summary>
	public class CMGraphicsSurface
	{
		
		// We use mu to adjust the radius of the ball pivoting around a point.
		// used to search for neighbouring points around the seed point, seed edge and surface points.
		// neighbour search 100% over-estimates the search radius to account for meandering folds and deep curvature of the surface
		const int kNumThreads = 8;
		/// <summary>
		/// This factor scales the search radius into the neighbour radius and the edge-length
		/// limit, for example 2.0 × 1.5 = 3.0.
		/// </summary>
		public const double kMu = 1.5;
		const double kMinAngle = 0.0;
		const double kMaxAngle = 3.1416;
		const int kMaxSearchIterations = 1;
		List<KDPoint> rawPoints;
		CMKDTree tree;				// our K-D tree
		KDSurface finalSurface;		// surface returned from this function. Contains points and all triangles in surface.
		List<KDPoint> allPoints;	// all the points in the surface

		KDPoint nextQPoint;
		double sampleInterval;
		double searchRadius;        // search radius to find neighbours
		double neighbourRadius;     // initial search radius for neighbouring points
		double maxDistance;         // while creating, don't allow triangles with vertices longer than this
		double maxMergeDistance;    // while merging overlapping atoms, don't join if atoms further apart than this
		double maxEdgeLength;       // bail if an edge is greater than this distance

		double maxverticalDistance; // while merging overlapping atoms, don't join if atoms components (relative to surface) further apart than this (the detector hits surfaces at steep angles)

		bool terminateEarly;

		List<KDPoint> unsafePoints;

		uint iterations;
		double Mu;
		/// <summary>
		/// This is 3π/4. Unsafe points with a planar angle below it are closed with a single
		/// triangle.
		/// </summary>
		const float   kCloseableMin = 2.35619449f; //135o

		public CMGraphicsSurface( List<CMColorPoint> points, double newMu, double interval)
		{
			Mu = newMu;

			// copy raw points into vector
			rawPoints = new List<KDPoint>();
			ulong idx = 0;
			foreach( CMColorPoint point in points)
			{
				KDPoint p = new KDPoint( point);
				p.idx = idx++;
				rawPoints.Add( p);
			}

			terminateEarly = false;
			unsafePoints = new List<KDPoint>();
			nextQPoint = null;


			// alphe shape interval
			sampleInterval = interval;

			// Worked example with interval 1.0 and Mu 2.0: searchRadius 2.0, neighbourRadius 3.0,
			// maxDistance 1.125, maxMergeDistance 0.25, maxEdgeLength 3.0, maxverticalDistance
			// 10.25.
			searchRadius = sampleInterval * Mu;
			neighbourRadius = searchRadius * kMu;
			maxDistance = sampleInterval * 1.125;
			maxMergeDistance = sampleInterval * 0.25;
			maxEdgeLength = searchRadius * kMu;
			maxverticalDistance = sampleInterval * 10.25;

			// set up state
			iterations = 0;

		}

		vec3 UnitOrthoNormal( vec3 vec)
		{
			// When vec points almost straight along +y, its cross product with +y is near zero.
			// The x axis is used instead.
			if (vec.y >= 0.99)
				return new vec3( 1.0f, 0.0f, 0.0f);

			return glm.cross( vec, new vec3( 0.0f, 1.0f, 0.0f));
		}

		// compute area of triangle
		float Sign( vec2 p1, vec2 p2, vec2 p3)
		{
			// The sign of this value tells which side of the line p2→p3 the point p1 lies on. Zero
			// means it is on the line.
			return (p1.x - p3.x) * (p2.y - p3.y) - (p2.x - p3.x) * (p1.y - p3.y);
		}
		/// <summary>
		/// The point counts as inside when all three edge tests fall on the same side, so either
		/// winding of A, B, C works. A zero test counts as the non-negative side.
		/// </summary>
		bool PointInTriangle( vec2 pt, vec2 A, vec2 B, vec2 C)
		{
			float	d1 = Sign( pt, A, B);
			float	d2 = Sign( pt, B, C);
			float	d3 = Sign( pt, C, A);
			
			bool	neg = d1 < 0.0f;
			bool	pos = d2 < 0.0f;
			bool	neg2 = d3 < 0.0f;
			
			return (neg == pos && pos == neg2);
		}

		/// <summary>
		/// Reconstruct a surface from a point cloud using ball pivoting
		/// </summary>
		public void Reconstruct( AlreDor.Services.IProgressBarService Progress)
		{
			
			// generate the KD-tree from the raw points
			tree = new CMKDTree( rawPoints);
			
			// set up final surface
			finalSurface = new KDSurface();

			// do a merge of overlapping points
			MergeClosePoints();

			// find a seed triangle and use this as the basis for ball pivoting
			CreateTriangles();

			// This local hides the iterations field that AddTriangles and PickNextPoint use for
			// their periodic work. The loop runs at most twice the point count. unusedLimit allows
			// one point in a thousand to stay unused, for example 50 out of 50,000.
			int iterations = 0;
			int maxItterations = allPoints.Count * 2;
			int unusedPoints = allPoints.Count;
			int unusedLimit = unusedPoints / 1000;

			Progress.Show( "Generating solvent excluded surface. Please wait, as this may take some time.", null, maxItterations);

			while( (unusedPoints > unusedLimit || finalSurface.pointsInOrder.Count > 1) && maxEdgeLength < (10.0 * sampleInterval) && iterations < maxItterations)
			{
				Progress.IncrementProgress( maxItterations);

				AddTriangles();

				if( iterations % 1000 == 0)
					Logger.Instance.DebugFormat(System.Globalization.CultureInfo.InvariantCulture, "Reconstructing surface, {0} iterations complete", iterations);

				iterations++;

				// we haven't got an edge, but there we still have atoms to use, so adjust the search distance and search radius to improve our chances
				if( finalSurface.pointsInOrder.Count == 0 || maxEdgeLength >= (10.0 * sampleInterval))
				{
					searchRadius = sampleInterval * Mu;
					neighbourRadius = searchRadius * kMu;
					maxDistance = sampleInterval * 1.125;
					maxMergeDistance = sampleInterval * 0.25;
					maxEdgeLength = searchRadius * kMu;

					bool	created = false;

					// Each attempt multiplies the search radius by Mu until a seed is made or the
					// radius reaches 10 intervals. With an interval of 1 and Mu of 2, the radii
					// tried are 2, 4 and 8, and 16 stops the loop.
					while( !created && searchRadius < (10.0 * sampleInterval))
					{
						created = CreateTriangles();
						searchRadius *= Mu;
					}

					terminateEarly = false;
					searchRadius = sampleInterval * Mu;
					unusedPoints = allPoints.Count( p => p.ptType == PointType.Unused);
					
					// nothing left to do here, quit early
					if (unusedPoints == 0)
					{
						Logger.Instance.Debug("Nothing to work with, breaking out early");
						break;
					}
				}
			}

			// The length limit is lifted for the final pass that closes the remaining edge points.
			maxEdgeLength = double.MaxValue;

			// close any stray triangles here
			List<KDPoint> edgePoints = allPoints.Where( p => p.ptType == PointType.Edge).ToList();
			foreach( KDPoint point in edgePoints)
			{
				if( point.ptType != PointType.Finished)
					CloseWithExtremePrejudice( point);
			}

			unusedPoints = allPoints.Count( p => p.ptType == PointType.Unused);
			Logger.Instance.DebugFormat(System.Globalization.CultureInfo.InvariantCulture, "Completed surface reconstruction over {0} iterations in some seconds, with a mere {1} points left unused!", iterations, unusedPoints);
		}

		// merge points that are incredibly close together (overlapping atoms in MD run)
		void MergeClosePoints()
		{


			// use the grid sample interval to search for points to merge
			// atoms over a certain distance apart (5%) are unlikely
			double verticalRange = this.sampleInterval * 2.0;
			double horizontalRange = this.sampleInterval * 0.75;

			// set up results structures
			List<KDPoint> srcPoints = rawPoints.Select( x => x).ToList();


			Console.WriteLine("Reducing point set through successive merges...");

			int mergeIterations = 0;
			int numPoints = srcPoints.Count;

			// mark any atoms within a certain vertical and horizonal distance of each other
			Parallel.For( 0, kNumThreads, (int idx) => 
			{
				List<KDPoint> nearest = new List<KDPoint>();

				// point cloud order is not important at this point
				for( int i = idx; i < numPoints; i += kNumThreads)
				{
					KDPoint p = srcPoints[i];

					// reset nearest struct
					nearest.Clear();

					// find any points within search radius
					tree.FindNearestNeighboursToPointMT( p, verticalRange, ref nearest);

					if (nearest.Count == 0)
						continue;

					// construct ortho-normal basis from surface normal
					vec3 Z = glm.normalize(new vec3( p.nx, p.ny, p.nz));
					vec3 X = glm.normalize(UnitOrthoNormal(Z));
					vec3 Y = glm.normalize(glm.cross( Z, X));

					// for each other atom, check distance from point
					foreach( KDPoint point in nearest)
					{
						vec3 V3 = new vec3( point.x - p.x, point.y - p.y, point.z - p.z);
						vec2 V2 = new vec2( glm.dot(X,V3), glm.dot(Y,V3));

						// if the vertical and radial component of the point from this one is too great, it cannot be merged, bail!
						if (glm.length(V2) < horizontalRange && glm.dot(Z, V3) < verticalRange)
						{
							// 11 is a flag value, not an angle. The second pass only processes
							// points carrying it.
							p.angle = 11f; // mark as 'to merge'
							break;
						}
					}
				}
			});

			// Marking uses three quarters of the interval, but averaging gathers everything within
			// a full interval across the plane.
			horizontalRange = sampleInterval;

			// perform the merging process
			List<KDPoint>[] NewPoints = new List<KDPoint>[kNumThreads];
			Parallel.For( 0, kNumThreads, (idx) => 
			{
				// results structures
				List<KDPoint> nearest = new List<KDPoint>();
				List<KDPoint> newPoints = new List<KDPoint>();

				// point cloud order is not important at this point
				for( int i = idx; i < numPoints; i += kNumThreads)
				{
					KDPoint p = srcPoints[i];

					// skip points that are not marked for merging
					if (p.angle != 11.0f)
						continue;

					// reset structures
					nearest.Clear();
					// find any points within search radius
					tree.FindNearestNeighboursToPointMT( p, verticalRange, ref nearest);
					// add the point itself to the results set
					nearest.Add( p);
					
					// construct ortho-normal basis from surface normal
					vec3 Z = glm.normalize(new vec3( p.nx, p.ny, p.nz));
					vec3 X = glm.normalize(UnitOrthoNormal(Z));
					vec3 Y = glm.normalize(glm.cross( Z, X));
					
					// for each other atom, check distance from point
					float[] psum = new float[3];
					float[] nsum = new float[3];
					float[] csum = new float[3];
					float count = 0;

					foreach( KDPoint point in nearest)
					{
						vec3 V3 = new vec3( point.x - p.x, point.y - p.y, point.z - p.z);
						vec2 V2 = new vec2( glm.dot(X,V3), glm.dot(Y,V3));
						if (glm.length(V2) < horizontalRange)
						{
							psum[0] += point.x;
							psum[1] += point.y;
							psum[2] += point.z;
							
							nsum[0] += point.nx;
							nsum[1] += point.ny;
							nsum[2] += point.nz;
							
							csum[0] += point.r;
							csum[1] += point.g;
							csum[2] += point.b;

							point.angle = 10;
							count += 1.0f;
						}
					}

					// assimilate point into new point
					KDPoint newPoint = new KDPoint();
					newPoint.x = psum[0] / count;
					newPoint.y = psum[1] / count;
					newPoint.z = psum[2] / count;
					
					newPoint.nx = nsum[0] / count;
					newPoint.ny = nsum[1] / count;
					newPoint.nz = nsum[2] / count;
					
					newPoint.r = csum[0] / count;
					newPoint.g = csum[1] / count;
					newPoint.b = csum[2] / count;

					newPoint.angle = 0; // mark as 'merged'

					newPoints.Add( newPoint);
					p.angle = 10; // mark as 'merged'
				}
				NewPoints[idx] = newPoints;
			});

			// NOTE: probably a better way to do this
			// assimilate the points together, and filter any that have merged
			List<KDPoint> tmpList = srcPoints.Where( x => x.angle < 10.0).ToList();
			for( int j = 0; j < kNumThreads; j++)
			{
				tmpList.AddRange( NewPoints[j]);
			}
			
			// The tree is rebuilt because the one made in Reconstruct still holds the raw,
			// unmerged points.
			tree = new CMKDTree( tmpList);
			
			// reset points array
			allPoints = tmpList;

			// update state
			numPoints = allPoints.Count;
			// From here on idx is a point's position in allPoints. Triangle signatures and the
			// index buffers in LoadSurface depend on this.
			for( int pidx = 0; pidx < numPoints; pidx++)
				allPoints[ pidx].idx = (ulong) pidx;

			Console.WriteLine("Merged close points for a new total of {0}", numPoints);
			mergeIterations++;
		}
		
		// Creating surface from nothing by finding a seed edge
		// This would be a seed triangle in most cases, but we need another routine to begin extrapolating triangles
		// Basically this performs the ball pivot step above, but adjusted points are moved onto the final surface
		bool CreateTriangles()
		{

			KDPoint point;
			// we're going to increase the search radius if necessary
			// we may set the search radius ourselves if we're trying to close the surface early, go with that
			// find a seed triangle
			int unusedPoints = 0;
			bool seedCreated = false;
			Neighbour[] neighbours = null;

			while( !seedCreated && unusedPoints < allPoints.Count)
			{
				// get an atom that's belongs to no surface
				point = allPoints[unusedPoints];
				
				// if we've filled up the array, terminate
				while( point.ptType != PointType.Unused && unusedPoints < allPoints.Count)
				{
					point = allPoints[unusedPoints];
					unusedPoints++;
				}
				
				// Returns false when the scan runs past the end without finding an unused point.
				// Reconstruct uses this to grow the search radius.
				if (unusedPoints >= allPoints.Count)
				{
					return false;
				}


				// search for neighbours that are unused and within a certain distance
				List<KDPoint> neighbourCandidates = tree.FindNearestUnusedNeighboursToPoint( point, searchRadius);
				
				// if there are no point enlarge the search radius
				if (neighbourCandidates.Count == 0)
				{
					double searchRad = searchRadius;
					for( int isearch = 0; isearch < kMaxSearchIterations; isearch++)
					{
						searchRad *= 1.25;
						neighbourCandidates = tree.FindNearestUnusedNeighboursToPoint( point, searchRad);
						if (neighbourCandidates.Count > 0)
							break;
					}
				}

				int count = neighbourCandidates.Count;
			
				neighbours = new Neighbour[count];
				
				// seed edge plane normal
				vec3 pN = new vec3( point.x, point.y, point.z);
				vec3 A = new vec3( point.nx, point.ny, point.nz);

				vec3 B;
				// This builds the same in-plane basis as UnitOrthoNormal, but tests the absolute
				// y, so both poles fall back to the x axis.
				if (Math.Abs( A.y) >= 0.99)
					B = new vec3( 1.0f, 0.0f, 0.0f);
				else
					B = glm.cross(A, new vec3( 0.0f, 1.0f, 0.0f));
				vec3 C = glm.cross( A, B);
								
				// return array containing points and their angles with respect to the seed edge normal
				for( int i = 0; i < count; i++)
				{
					KDPoint neighbour = neighbourCandidates[i];
					Neighbour n = new Neighbour();
					
					vec3 P = (new vec3( neighbour.x, neighbour.y, neighbour.z)) - pN;
					n.relativePosition = new vec2( glm.dot( P, B), glm.dot( P, C));
					n.relativeDistance = glm.length( n.relativePosition);
					// The angle is in degrees, from 0 to 180, measured from axis C. Neighbours
					// with negative x are mirrored to 180..360 so the ring sorts in one direction.
					n.relativeAngle = (float) (CMMath.RadToDeg * Math.Acos( n.relativePosition.y / n.relativeDistance));
					
					if (n.relativePosition.x < 0.0f)
					{
						n.relativeAngle = 360.0f - n.relativeAngle;
					}
					
					n.index = allPoints.IndexOf(neighbour);
					neighbours[i] = n;
				}

				// we need at least 4 points if the above algorithm is to work (i.e. not be 0) we'll give it three though
				if( count < 4)
				{
					point.ptType = PointType.Finished;
					unusedPoints++;
					continue;
				}



				// sort the neighbours by distance
				neighbours = neighbours.OrderBy( n=> n.relativeDistance).ToArray();

				// keep at least four neighbours, then cut off any beyond the maximum distance
				int cut = 0;
				// This cut always keeps the first four neighbours. It then stops at the first one
				// beyond maxDistance, and that first far neighbour is still kept. Example with
				// maxDistance 1.125 and sorted distances 0.2, 0.4, 0.5, 0.7, 0.9, 1.3, 1.6: cut
				// becomes 5 and count becomes 6, so 1.3 is kept and 1.6 is dropped.
				for( ; cut < count; cut++)
				{
					if (cut > 3 && neighbours[cut].relativeDistance > maxDistance)
						break;
				}

				if (cut < count)
					count = cut + 1;

				// sort neighbours by angle
				neighbours = neighbours.Take( count).OrderBy( n => n.relativeAngle).ToArray();

				if (count < 3)
				{
					point.ptType = PointType.Finished;
					unusedPoints++;
					continue;
				}

				// create triangles from consecutive atoms in the angle list (these neighbouring atoms) and add them to the surface
				for( int j = 0; j < count; j++)
				{
					// This fans triangles around the seed. Each neighbour is paired with the one
					// before it in angle order, and j == 0 pairs the last neighbour with the first
					// to close the ring.
					Neighbour n2;
					if (j == 0) n2 = neighbours[count - 1];
					else n2 = neighbours[j-1];
					
					Neighbour n3 = neighbours[j];
					
					// indices stored in the KDPoints relate to their index in the global allPoints vector
					KDTriangle tri = new KDTriangle();
					tri.A = allPoints[n2.index];
					tri.B = allPoints[n3.index];
					tri.C = point;
					
					tri.A.ptType = PointType.Edge;
					tri.B.ptType = PointType.Edge;

					// point in surface is reference point
					tri.A.pointInSurface = point.MidPointWithReferenceTo(tri.B);	// can pivot from A (seed) point around B
					tri.B.pointInSurface = point.MidPointWithReferenceTo(tri.A);	// can pivot from B (seed) point around A
					
					// sanitise order of points in triangle hash
					int n2idx = n2.index;
					int n3idx = n3.index;
					int pidx = (int) point.idx;
					
					// insertion sort to min/max
					if( n2idx > n3idx)
					{
						n2idx ^= n3idx;
						n3idx = n2idx ^ n3idx;
						n2idx ^= n3idx;
					}
					if( n3idx > pidx)
					{
						n3idx ^= pidx;
						pidx = n3idx ^ pidx;
						n3idx ^= pidx;
					}
					if( n2idx > n3idx)
					{
						n2idx ^= n3idx;
						n3idx = n2idx ^ n3idx;
						n2idx ^= n3idx;
					}
					
					tri.Signature = String.Format("{0}-{1}-{2}", n2idx, n3idx, pidx);
					
					// add the triangles as they're made
					finalSurface.AddTriangle( tri);
				}
				// since we're starting from scratch, we have to push the seed point onto the queue ourselves
				point.ptType = PointType.Finished;
				seedCreated = true;
			}

			Console.WriteLine("Completed surface initialisation.");
			return true;
		}

		// close a triangle pointing at a given point
		void CloseWithExtremePrejudice( KDPoint point)
		{
			KDTriangle tri = TriangleWithPoints( point, point.next, point.prev);

			// add the triangle as it's made
			finalSurface.AddTriangle( tri);
		}

		// go around the contour trying to make triangles
		void AddTriangles()
		{
			iterations++;

			// we're done
			if (finalSurface.pointsInOrder.Count < 2)
			{
				finalSurface.pointsInOrder.Clear();
				return;
			}

			KDPoint point;
			
			// pick our next point
			if (nextQPoint != null && finalSurface.pointsInOrder.Contains(nextQPoint))
			{
				point = nextQPoint;
			}
			else
				point = PickNextPoint();
			
			if (point.ptType == PointType.Finished)
			{
				point = PickNextPoint();
			}

			bool finished = false;
			// edge points for current 'final' 'contour'
			List<KDPoint> neighbourCandidates;

			while( !finished)
			{
				if (finalSurface.pointsInOrder.Count < 2)
				{
					Console.WriteLine("Not enough points to do anything with.");
					return;
				}

				if (terminateEarly)
				{
					Console.WriteLine("Terminating early");
					if (finalSurface.pointsInOrder.Count < 3)
					{
						Console.WriteLine("Not enough points for a final triangle");
						finalSurface.pointsInOrder.Clear();
						return;
					}

					// Once the contour is down to three points, they are closed as one last
					// triangle and the contour is emptied.
					KDTriangle tri = TriangleWithPoints( finalSurface.pointsInOrder[0], finalSurface.pointsInOrder[1], finalSurface.pointsInOrder[2]);
					finalSurface.allTriangles[tri.Signature] = tri;

					finalSurface.pointsInOrder.Clear();
					return;
				}
	
				// get the next point in preference order, if we have not reached a solution, or if the solution to the point exceeds max bend distance
				while( point == null || point.angle == 10.0f)
				{
					point = PickNextPoint();
				}

				// grab the three candidate points, to limit our search to places the surface can go forwards
				KDPoint ptA = point.prev;
				KDPoint ptB = point.next;
				KDPoint ptNext = ptB.next;
				KDPoint ptPrev = ptA.prev;
				
				// end points may not switch back, there can only be two ends
				if (ptA.ptType == PointType.Finished || ptB.ptType == PointType.Finished)
				{
					point.angle = 10.0f;
					finished = true;
					break;
				}
				
				// we know we're going at least one round the point
				vec3 v31 = new vec3( ptA.x - point.x,	ptA.y - point.y, ptA.z - point.z);
				vec3 v32 = new vec3( ptB.x-point.x,	ptB.y - point.y, ptB.z - point.z);
				
				// basis vectors
				vec3 p = glm.normalize(new vec3(point.nx, point.ny, point.nz));     // surface normal
				vec3 v = new vec3( point.x - point.pointInSurface.x, point.y - point.pointInSurface.y, point.z - point.pointInSurface.z);           // point towards current surface point
				// pt21 and pt31 form an in-plane basis built from the predecessor direction and
				// the surface normal. All 2D tests below project onto it.
				vec3 pt21 = glm.normalize(glm.cross(v31, p));                       // planar basis along the predecessor
				vec3 pt31 = glm.cross(p, pt21);                                     // planar basis perpendicular to it



				// ------------
				// ball pivoting
				// ------------
				neighbourCandidates = tree.FindNearestUnusedNeighboursToPoint(point, searchRadius);

				if (neighbourCandidates.Count == 0)
				{
					double searchRad = searchRadius;
					for (int isearch = 0; isearch < kMaxSearchIterations; isearch++)
					{
						searchRad *= 1.25;
						neighbourCandidates = tree.FindNearestUnusedNeighboursToPoint(point, searchRad);
						if (neighbourCandidates.Count > 0)
							break;
					}
				}

				// we didn't find any points on the pivot ball
				if (neighbourCandidates.Count == 0)
				{
					// ------------
					// contour stitching
					// ------------
					// enlarge the search distance to find any other points reachable from this one
					double searchRad = searchRadius;
					for (int isearch = 0; isearch < kMaxSearchIterations; isearch++)
					{
						searchRad *= 1.25;
						neighbourCandidates = tree.FindNearestEdgeNeighboursToPoint(point, searchRad);
						if (neighbourCandidates.Count > 0)
							break;
					}


					// if we have results, check them for viability
					neighbourCandidates.Remove(point);

					// adjacent points are also unsuitable
					neighbourCandidates.Remove(ptA);
					neighbourCandidates.Remove(ptPrev);
					neighbourCandidates.Remove(ptB);
					neighbourCandidates.Remove(ptNext);

					// we have some candidates, but they might be mangled, so for all candidates, check them for viability
					if (neighbourCandidates.Count > 0)
					{
						// ------------
						// contour stitching part 2
						// ------------
						vec3 stitchU = glm.normalize(glm.cross(v, p));
						vec3 stitchV = glm.normalize(glm.cross(p, stitchU));

						// vec from point to predecessor
						vec2 pf1 = new vec2(glm.dot( v31, stitchU), glm.dot( v31, stitchV));
						float pt1angle = (float) Math.Acos(pf1.y/glm.length(pf1));

						// vec from point to successor
						vec2 pf2 = new vec2(glm.dot( v32, stitchU), glm.dot( v32, stitchV));
						float pt2angle = (float) Math.Acos(pf2.y/glm.length(pf2));

						// if relative angle crosses other side, add PI
						//		 |
						// 1.0===|===1.0
						//		 |
						float neighbourAngle;
						// If the predecessor and successor lie on the same side of stitchV, no
						// offset is needed. Otherwise the angle range is shifted so it starts at
						// zero on the side the predecessor or successor sits.
						if( Math.Sign(pf1.x) == Math.Sign(pf2.x))
						{
							neighbourAngle = 0.0f;
						}
						else
						{
							// front angle is from pt to pt1 i.e. from start
							if (pf1.x < 0.0)
							{
								neighbourAngle = pt1angle;
								pt2angle += pt1angle;
								pt1angle = 0.0f;
							}
							else
							{
								neighbourAngle = pt2angle;
								pt1angle += pt2angle;
								pt2angle = 0.0f;
							}
						}

						float	searchStart = Math.Min( pt1angle, pt2angle);
						float	searchEnd = Math.Max( pt1angle, pt2angle);

						// points that are candidates for a new thang
						KDPoint	goodPoint = null;
						// smallest distance
						float	smallestDistance = float.MaxValue;
						
						// do a sneaky circle/triangle intersection test
						foreach (KDPoint nC in neighbourCandidates)
						{
							vec3 pt3 = new vec3(nC.x - point.x, nC.y - point.y, nC.z - point.z);
							vec2 pf3 = new vec2(glm.dot(pt3, stitchU), glm.dot(pt3, stitchV));
							float pf3mag = glm.length(pf3);
							float pf3angle = (float) Math.Acos(pf3.y / pf3mag);

							if (pf3.x < 0.0f)
								pf3angle = (float) (Math.PI * 2.0) - pf3angle;

							// if the angle of the point isn't within our margin use it
							pf3angle += neighbourAngle;
							if (searchStart < pf3angle && searchEnd > pf3angle
								&& pf3mag < smallestDistance
							&& point.PointInFront(nC))
							{
								goodPoint = nC;
								smallestDistance = pf3mag;
							}
						}


						if (goodPoint != null)
						{
							float	dIP = (float) ptA.SquareDistanceToPoint( goodPoint);
							float	dIN = (float) ptB.SquareDistanceToPoint( goodPoint);
							
							// join the circle intersection points
							KDPoint otherPoint = dIP < dIN ? ptA : ptB;
							
							// if failed mark A as not useable
							if (JoinContourPointsABWithC( point, goodPoint, otherPoint) != 0)
								MarkPointUnsafe(point);
							else
							{	
								CheckContourStartAtPoint( goodPoint, pt21, pt31);
								CheckContourStartAtPoint( point, pt21, pt31);
							}
							
							finished = true;

							continue;
						}
					}



					// if we didn't find anything, and the angle includes a PI difference, mark the point as unuseable
					// make sure only contours that can wrap around get marked as uuseable
					double angle = point.PlanarAngle();
					
					// A reflex planar angle (above π) cannot be closed from this point, so it is
					// deferred as unsafe.
					if (angle > Math.PI)
					{
						MarkPointUnsafe(point);
						finished = true;
						break;
					}
				
					// can't mark points prioritised for munching as unsafe as this will turn them back in to unused points
					// restore the original search radius and try again with extended search
					
					// if we've still got stuff left, enlarge the search radius and try again, we need something to turn triangles back on
					// re-search for any neighbours that are unused with respect to the newly generated grid sample interval
					double neighbourRad = Math.Max(ptB.DistanceToPoint(point), ptA.DistanceToPoint(point));
					neighbourCandidates = tree.FindNearestNeighboursToPoint( point, neighbourRad);

					neighbourCandidates.Remove( point);

					neighbourCandidates.Remove( ptA);
					neighbourCandidates.Remove( ptB);


					if( neighbourCandidates.Count == 0)
					{
						// check for any points between the the points we bridged, then these points are useless
						pt21 = glm.normalize(glm.cross(v, p));
						pt31 = glm.normalize(glm.cross(p, pt21));
						
						vec2 pt21n = new vec2(glm.dot( v31, pt21), glm.dot( v31, pt31));
						vec2 pt31n = new vec2(glm.dot( v32, pt21), glm.dot( v32, pt31));

						if( Math.Sign(pt21n.x) == Math.Sign( pt31n.x))
						{
							finished = true;
						}
						else
						{
							float	pt1AngleN = (float) Math.Acos(pt21n.y/glm.length(pt21n));
							float	pt2AngleN = (float) Math.Acos(pt31n.y/glm.length(pt31n));
							
							// sanity check that this was a good move
							if( pt1AngleN + pt2AngleN < Math.PI)
							{
								finished = true;
							}
							else
							{
								finished = false;
							}
						}
						
						if( finished)
						{
							// if we're converging on a three point contour, mark it done
							int result = TriangleWithPointOnContour( point, ptA, ptB, pt21, pt31);
							if (result != 0)
								MarkPointUnsafe( point);
						}
						else
						{
							MarkPointUnsafe( point);
							finished = true;
						}
					}
					else
					{
						// contour contains points, have to evaluate this point inversely
						finished = true;
						
						vec2	pt22nn = new vec2( glm.dot( v31, pt21),	glm.dot( v31, pt31));
						vec2	pt23nn = new vec2( glm.dot( v32, pt21),	glm.dot( v32, pt31));
						vec2	pfd = new vec2(0.0f, 0.0f);
						
						foreach( KDPoint foundPoint in neighbourCandidates)
						{
							vec3 PT4 = new vec3( foundPoint.x - point.x,	foundPoint.y - point.y, foundPoint.z - point.z);
							vec2 trip4 = new vec2( glm.dot( PT4, pt21),	glm.dot( PT4, pt31));
							
							// Any other point inside the triangle (point, ptA, ptB) as seen in the
							// plane blocks the direct close.
							if( PointInTriangle( trip4, pt22nn, pt23nn, pfd))
							{
								finished = false;
								break;
							}
						}
						
						if (finished)
						{
							int result = TriangleWithPointOnContour( point, ptA, ptB, pt21, pt31);
							if (result != 0)
								MarkPointUnsafe(point);
						}
						else
						{
							MarkPointUnsafe(point);
							finished = true;
						}
					}
				}
				else
				{
					int ptA_Idx = allPoints.IndexOf(ptA);
					int ptB_Idx = allPoints.IndexOf(ptB);
					
					// we have to limit our contour candidates to other contour points
					if( !neighbourCandidates.Contains(ptA))
						neighbourCandidates.Add( ptA);

					if( !neighbourCandidates.Contains(ptB))
						neighbourCandidates.Add( ptB);

					// based on the surface distance get the growth radius
					double ptneighbourRadius = Math.Max(ptB.DistanceToPoint(point), ptA.DistanceToPoint(point));
					maxDistance = ptneighbourRadius * kMu;
					
					// also add any nearby points that sit on the edge of contour linking ptA
					double prevDistance = ptPrev.DistanceToPoint(point);
					int ptPrev_Idx = -1;
					if( prevDistance < neighbourRadius)
					{
						neighbourCandidates.Add( ptPrev);
						ptPrev_Idx = allPoints.IndexOf(ptPrev);
					}

					// and for ptB
					double nextDistance = ptNext.DistanceToPoint(point);
					int ptNext_Idx = -1;
					if( nextDistance < neighbourRadius)
					{
						neighbourCandidates.Add( ptNext);
						ptNext_Idx = allPoints.IndexOf(ptNext);
					}
					
					// polar points to evaluate
					int	count = neighbourCandidates.Count;

					// Only ptA and ptB remain, so the only choice is the triangle that closes the
					// corner, and only if the corner is convex.
					if (count == 2)
					{
						int result = 1;
						if (point.PlanarAngle() < Math.PI)
							result = TriangleWithPointOnContour(point, ptA, ptB, pt21, pt31);
						
						if (result != 0)
							MarkPointUnsafe( point);
						finished = true;
						continue;
					}

					Neighbour[] neighbours = new Neighbour[count];
					
					vec3 pN = new vec3( point.x, point.y, point.z);
					
					for( int i = 0; i < count; i++)
					{
						KDPoint neighbour = neighbourCandidates[i];
						Neighbour n = new Neighbour();
						
						vec3 P = new vec3( neighbour.x, neighbour.y, neighbour.z) - pN;
						n.relativePosition = new vec2( glm.dot( P, pt21), glm.dot( P, pt31));
						float length = glm.length( n.relativePosition);
						// set
						n.relativeDistance = neighbour != ptA && neighbour != ptB ? length : 0.01f;
						
						// the first point here must always be ptA
						if (neighbour == ptA)
						{
							// ptA is the zero of the angular ordering. Every other neighbour is
							// measured against it, so ptA always sorts to index 0.
							n.relativeAngle = 0.0f;
						}
						else
						{
							n.relativeAngle = (float) Math.Acos(n.relativePosition.y / length);
							
							if (n.relativePosition.x < 0.0f)
								n.relativeAngle = (float) (Math.PI * 2.0) - n.relativeAngle;
						}
						
						n.index = (int) neighbour.idx;
						
						neighbours[i] = n;
					}

					// sort the neighbours by distance
					neighbours = neighbours.Take( count).OrderBy( n=> n.relativeDistance).ToArray();
					
					// Unlike the seed cut, there is no minimum of four here. ptA and ptB are kept
					// only because of their forced 0.01 distance.
					int cut = 0;
					for( ; cut < count; cut++)
					{
						if (neighbours[cut].relativeDistance > maxDistance)
							break;
					}

					if (cut < count)
						count = cut + 1;

					// sort them by angle
					neighbours = neighbours.Take( count).OrderBy( n=> n.relativeAngle).ToArray();
					
					// find out where each of our candidate points has been sorted
					int	ptAn = -1;
					int	ptBn = -1;
					int	ptPrevn = -1;
					int	ptNextn = -1;
					
					// first point is A
					for( int i = 0; i < count; i++)
					{
						if (ptA_Idx == neighbours[i].index)
							ptAn = i;
						
						if (ptB_Idx == neighbours[i].index)
							ptBn = i;
						
						if (ptPrev_Idx == neighbours[i].index)
							ptPrevn = i;
						
						if (ptNext_Idx == neighbours[i].index)
							ptNextn = i;
					}

					// check for edge surface intrusions
					// if the previous point is empty fill it in as needed
					bool resort = false;
					if (ptPrevn > -1 && ptPrevn > (ptAn + 1) && ptPrevn < ptBn)
					{
						bool surfacePointFound = false;
						
						vec2 pt2 = new vec2( glm.dot( v31, pt21), glm.dot( v31, pt31));
						vec2 pt3 = new vec2( glm.dot( v32, pt21), glm.dot( v32, pt31));
						vec2 pointZero = new vec2( 0.0f, 0.0f);
						
						for( int i = ptAn + 1; i < ptPrevn; i++)
						{
							KDPoint foundPoint = allPoints[neighbours[i].index];
							vec3 v33 = new vec3( foundPoint.x - point.x,	foundPoint.y - point.y, foundPoint.z - point.z);
							vec2 trip2 = new vec2( glm.dot( v33, pt21), glm.dot( v33, pt31));
							
							if( PointInTriangle( trip2, pt2, pt3, pointZero))
							{
								surfacePointFound = true;
								break;
							}
						}
						
						// push the shortest distance
						if (surfacePointFound)
						{
							// An angle of 10 is larger than any real angle (at most 2π, about
							// 6.283), so the re-sort moves this neighbour to the end. Clearing
							// ptPrev_Idx stops the position search from finding it again.
							neighbours[ptPrevn].relativeAngle = 10.0f;
							ptPrev_Idx = -1;
							resort = true;
						}
						else
						{
							int result = TriangleWithPointOnContour( point, ptA, ptPrev, pt21, pt31);
							
							if (result != 0)
								MarkPointUnsafe( point);
							
							finished = true;
							continue;
						}
					}
					
					if (ptNextn > -1 && ptNextn < (ptBn - 1) && ptBn > ptAn)
					{
						bool surfacePointFound = false;
						
						vec3 v33 = new vec3( ptNext.x - point.x, ptNext.y - point.y, ptNext.z - point.z);
						vec2 pt3 = new vec2( glm.dot( v33, pt21), glm.dot( v33, pt31));
						vec2 pt2 = new vec2( glm.dot( v32, pt21), glm.dot( v32, pt31));
						vec2 pointZero = new vec2( 0.0f, 0.0f);
						
						for( int i = ptNextn; i < ptBn; i++)
						{
							KDPoint foundPoint = allPoints[neighbours[i].index];
							v33 = new vec3( foundPoint.x - point.x,	foundPoint.y - point.y, foundPoint.z - point.z);
							
							vec2 trip2 = new vec2( glm.dot( v33, pt21),	glm.dot( v33, pt31));
							
							if( PointInTriangle( trip2, pt3, pt2, pointZero))
							{
								surfacePointFound = true;
								break;
							}
						}
						
						// push the shortest distance
						if (surfacePointFound)
						{
							// Same as above: angle 10 moves ptNext past every real angle, and
							// clearing ptNext_Idx drops it from the position search.
							neighbours[ptNextn].relativeAngle = 10.0f;
							ptNext_Idx = -1;
							resort = true;
						}
						else
						{
							int result = TriangleWithPointOnContour( point, ptNext, ptB, pt21, pt31);
							if (result != 0)
								MarkPointUnsafe(point);
							
							finished = true;
							continue;
						}
					}
					
					if (resort)
					{
						neighbours = neighbours.Take( count).OrderBy( n=> n.relativeAngle).ToArray();

						// find out where ptA, ptB and ptPrev are now
						for( int i = 0; i < count; i++)
						{
							if (ptA_Idx == neighbours[i].index)
								ptAn = i;
							
							if (ptB_Idx == neighbours[i].index)
								ptBn = i;
							
							if (ptPrev_Idx == neighbours[i].index)
								ptPrevn = i;

							if (ptNext_Idx == neighbours[i].index)
								ptNextn = i;
						}
					}
					
					//// 
					// identify best triangle
					////
					
					// extract leftmost/rightmost angles (non-cutting)
					int min = Math.Max( ptBn, ptAn);
					int	max = Math.Min( ptBn, ptAn);
					
					// don't move along contour if this point is less than PI
					if (ptPrevn > -1 && ptPrevn == (max + 1) && ptPrevn < count && neighbours[ptPrevn].relativeAngle < kMaxAngle)
					{
						int result = TriangleWithPointOnContour(point, ptA, ptPrev, pt21, pt31);
						if (result != 0)
							MarkPointUnsafe( point);
						
						max++;
					}

					if (ptNextn > -1 && ptNextn == (min - 1) && ptNextn < count && Math.Abs(neighbours[ptNextn].relativeAngle - neighbours[ptBn].relativeAngle) > 0.0)
					{
						int result = TriangleWithPointOnContour(point, ptB, ptNext, pt21, pt31);
						if (result != 0)
							MarkPointUnsafe( point);
						
						min--;
					}

					// If the contour ends are not found among the cut neighbours, or cannot be
					// ordered, nothing can be stitched here.
					if (min < 1 || max < 0)
					{
						MarkPointUnsafe( point);
						finished = true;
						continue;
					}
					
					// if we've hit a closing triangle at the edge of the neighbours list
					if( min == max + 1)
					{
						// get differential angle of points, if it's above PI we don't want it
						float totalAngle = neighbours[min].relativeAngle - neighbours[max].relativeAngle;
						// A gap that is wider than π, or negative because it wraps around, is
						// rejected.
						if (totalAngle > kMaxAngle || totalAngle < 0.0)
						{
							MarkPointUnsafe( point);
							finished = true;
							continue;
						}
						
						// grab A and B as the closing triangle points
						ptA = allPoints[neighbours[min].index];
						ptB = allPoints[neighbours[max].index];
						
						
						// check for consistency of search volume
						
						// get new candidate points
						// distance will differ in cases where we are searching towards contour convergence
						double aPointNeighbourRadius = Math.Max(ptB.DistanceToPoint(point), ptA.DistanceToPoint(point));
						
						neighbourCandidates = tree.FindNearestNeighboursToPoint( point, aPointNeighbourRadius);
						
						neighbourCandidates.Remove( point);
						neighbourCandidates.Remove( ptA);
						neighbourCandidates.Remove( ptB);
						
						vec2 pt22nn = new vec2(	glm.dot( v31, pt21),	glm.dot( v31, pt31));
						vec2 pt23nn = new vec2(	glm.dot( v32, pt21),	glm.dot( v32, pt31));
						vec2 pfd = new vec2( 0.0f, 0.0f);
						
						// only create triangle if there are no other options
						finished = true;

						foreach( KDPoint foundPoint in neighbourCandidates)
						{
							vec3 PT4 = new vec3( foundPoint.x - point.x,	foundPoint.y - point.y, foundPoint.z - point.z);
							
							vec2 trip4 = new vec2( glm.dot( PT4, pt21), glm.dot( PT4, pt31));
							
							if( PointInTriangle( trip4, pt22nn, pt23nn, pfd))
							{
								finished = false;
								break;
							}
						}
						
						if (finished)
						{
							TriangleWithPointOnContour( point, ptA, ptB, pt21, pt31);
						}
						else
						{
							MarkPointUnsafe(point);
						}
						
						finished = true;
					}
					else
					{
						// stitch triangles between consecutive neighbours, walking from one contour end to the other
						for( int i = min; i != max; i--)
						{
							Neighbour n2 = neighbours[i];
							Neighbour n3 = neighbours[i-1];

							// make sure the contours don't cross the end of the array, automatically fails the PI angle test
							float differentialAngles = Math.Abs(n2.relativeAngle - n3.relativeAngle);
							if (differentialAngles > kMaxAngle)
								continue;

							KDPoint ptI = allPoints[n2.index];
							KDPoint ptK = allPoints[n3.index];

							// extend the contour to the new end of the triangle
							int result = TriangleWithPointOnContour( point, ptI, ptK, pt21, pt31);
							if (result != 0)
							{
								MarkPointUnsafe( point);
								break;
							}

							ptK.angle = 0.0f;
							ptI.angle = 0.0f;
						}
						
						finished = true;
					}
					
				}
			}

			// The next pick is cached. It is reused on the next call only if the point is still on
			// the contour.
			nextQPoint = PickNextPoint();
		}

		// get a new point from the angle sorted, unsafe point vectors
		KDPoint PickNextPoint()
		{
			// run the unsafe point routine at periodic times only
			if (iterations % 100 == 0)
			{
				CloseUnsafePointsMT();
			}

			return PickSafePoint();
		}

		// get a new 'safe' point from the angle sorted vectors (closable, cantCloseSafely).
		// no criteria is used to determine 'safe', we just want something we can easily close
		KDPoint PickSafePoint()
		{
			if (finalSurface.pointsInOrder.Count == 0)
			{

				return null;
			}
			
			// angles, index arrays for threads
			float[] minAngle;
			int[] minIndex;
			List<KDPoint> points;
			int numThreads;
			int numEdgePoints;
			
			KDPoint	minPoint = null;
			
			// threads
			// edge allPoints is total point vector
			numEdgePoints = finalSurface.pointsInOrder.Count;
			
			numThreads = kNumThreads;
			
			// Below 16 edge points, splitting the search across threads is not worth the overhead,
			// so one thread is used.
			if (numEdgePoints < kNumThreads * 2)
			{
				numThreads = 1;
			}
			
			// perform the search on all the points to determine the 'best' point to find a triangle from
			minAngle = new float[numThreads];
			minIndex = new int[numThreads];
			points = finalSurface.pointsInOrder;
			
			Parallel.For( 0, numThreads, (int threadIdx) => 
			{
				// 10 is a start value above 2π, so a point whose angle is still 10 is never taken.
				minAngle[threadIdx] = 10.0f;
				
				for( int i = threadIdx; i < numEdgePoints; i += numThreads)
				{
					KDPoint	point = points[i];
					
					if (point.angle == 10.0f)
						continue;
					
					// calculate angle again
					float	angle = (float) (Math.PI * 2.0);
					if( point.pointInSurface != null)
					{
						vec3 v		= new vec3( point.x - point.pointInSurface.x, point.y - point.pointInSurface.y, point.z - point.pointInSurface.z);
						
						// if we're zero length just set to 10 to mark it for future purging
						if (glm.length( v) < 0.01)
						{
							point.angle = 10.0f;
							continue;
						}

						v = glm.normalize(v);

						vec3 p	= glm.normalize(new vec3( point.nx, point.ny, point.nz));
						vec3 p2	= glm.cross( v, p);
						
						KDPoint prev = point.prev;
						vec3 v1 = new vec3( prev.x - point.x, prev.y - point.y, prev.z - point.z);
						float d1 = glm.dot(v1, p2);
						int abc1 = Math.Sign(d1);
						float length1 = glm.length(v1);

						KDPoint next = point.next;
						vec3 v2 = new vec3( next.x - point.x, next.y - point.y, next.z - point.z);
						float d2 = glm.dot(v2, p2);
						int abc2 = Math.Sign(d2);
						float length2 = glm.length(v2);
						
						if (length1 > 0.0f && length2 > 0.0f)
						{
							// If both neighbours lie on the same side, the corner angle is the
							// direct angle between the edges. Otherwise it is the sum of each
							// edge's angle to the reference direction, which can exceed π.
							if (abc1 == abc2)
							{
								angle = glm.dot(v1, v2);
								angle /= glm.length(v1) * glm.length(v2);
								angle = (float) Math.Acos(angle);
								
							}
							else
							{
								float ang1 = (float) Math.Acos(glm.dot(v1, v) / length1);
								float ang2 = (float) Math.Acos(glm.dot(v2, v) / glm.length(v2));
								
								angle = ang1 + ang2;
								
							}
						}
						else
							angle = 10.0f;
						
						if( angle < 0.0f || angle >= 10.0f)
							point.angle = 10.0f; // closable angle is out of range, we need to purge our unsafe points
						else
							point.angle = angle;	// we've updated
					}
					
					if (minAngle[threadIdx] > angle)
					{
						minAngle[threadIdx] = angle;
						minIndex[threadIdx] = i;
					}
				}
			});
			
			// get min closable angle
			float finalMinAngle = 10.0f;
			int finalMinIndex = -1;
			for( int i = 0; i < numThreads; i++)
			{
				if (minAngle[i] < finalMinAngle)
				{
					finalMinAngle = minAngle[i];
					finalMinIndex = minIndex[i];
				}
			}
			
			// we'd much rather use the edge points than the unsafe one
			if( finalMinAngle > Math.PI * 2.0)
			{
				CloseUnsafePointsMT();
				
				foreach( KDPoint point in finalSurface.pointsInOrder)
					point.angle = 0.0f;
				
				if (finalSurface.pointsInOrder.Count > 0)
					minPoint = finalSurface.pointsInOrder[0];
				
				maxEdgeLength *= 1.125;
				maxDistance *= 1.125;
				searchRadius *= 1.125;
				
				if (finalSurface.pointsInOrder.Count == 3)
					terminateEarly = true;
			}
			else
			{
				minPoint = points[finalMinIndex];
			}
			
			return minPoint;

		}

		void ClearUnsafePoints()
		{
			foreach( KDPoint	d in unsafePoints)
			{
				d.angle = 0.0f;
			}
		}

		void MarkPointUnsafe( KDPoint point)
		{
			// Marking is idempotent. A point already at 10 is never added to the unsafe list
			// twice.
			if (point.angle == 10.0f)
				return;

			unsafePoints.Add( point);
			point.angle = 10.0f;
		}

		// close off any unsafe points, we're done!
		void CloseUnsafePointsMT()
		{
			if (unsafePoints.Count == 0)
				return;

			var numPoints = unsafePoints.Count;
			List<KDTriangle>[] triangleArrays = new List<KDTriangle>[kNumThreads];

			Parallel.For( 0, kNumThreads, (int threadIdx) => 
			{
				List<KDTriangle>	allTriangles = new List<KDTriangle>();
				
				for( int i = threadIdx; i < numPoints; i += kNumThreads)
				{
					KDPoint point = unsafePoints[i];
					
					// Skips points whose mark was cleared after they were queued, and points
					// already finished.
					if (point.angle < 10.0f || point.ptType == PointType.Finished)
						continue;

					// A contour of two points, each the other's next and prev, has no area, so
					// both are dropped.
					if (point.next == point.prev)
					{
						lock (finalSurface.pointsInOrder)
						{
							finalSurface.pointsInOrder.Remove(point.next);
							finalSurface.pointsInOrder.Remove(point);
						}

						point.angle = 0;
						point.next.angle = 0;
						continue;
					}

					double angle = Math.PI * 2.0;

					// check distance to next points, if they are < smallest distance, close it anyways
					if (point.pointInSurface != null)
					{
						angle = point.PlanarAngle();

						if (angle < kCloseableMin)
						{
							// first time round this is always trivially closable with shortest distance
							KDTriangle tri = CloseTriangleAtPointMT( point);
							if (tri != null)
								allTriangles.Add(tri);

						}
					}
					
				}

				triangleArrays[threadIdx] = allTriangles;
			});

			// add all the new triangles
			for(int threadIdx = 0; threadIdx < kNumThreads; threadIdx++)
			{
				foreach(KDTriangle tri in triangleArrays[threadIdx])
				{
					finalSurface.AddTriangle(tri);
				}
			}
			
			// purge buffered unsafe points
			unsafePoints.Clear();
		}

		KDTriangle TriangleWithPoints( KDPoint A, KDPoint B, KDPoint C)
		{
			KDTriangle	tri = new KDTriangle();
			tri.A = A;
			tri.B = B;
			tri.C = C;
			
			int n2idx = (int) A.idx;
			int n3idx = (int) B.idx;
			int pidx = (int) C.idx;
			
			// Same three-step ascending sort. The allTriangles indexer at the early-termination
			// close shows triangles are keyed by this signature, so one written with the same key
			// replaces the earlier entry.
			if( n2idx > n3idx)
			{
				n2idx ^= n3idx;
				n3idx = n2idx ^ n3idx;
				n2idx ^= n3idx;
			}
			if( n3idx > pidx)
			{
				n3idx ^= pidx;
				pidx = n3idx ^ pidx;
				n3idx ^= pidx;
			}
			if( n2idx > n3idx)
			{
				n2idx ^= n3idx;
				n3idx = n2idx ^ n3idx;
				n2idx ^= n3idx;
			}
			
			tri.Signature = String.Format("{0}-{1}-{2}", n2idx, n3idx, pidx);

			return tri;
		}

		// close an isolated triangle using surface layer distance and circumcircle limiters
		KDTriangle CloseTriangleAtPointMT( KDPoint point)
		{
			
			vec3 v	= new vec3( point.x - point.pointInSurface.x,	point.y - point.pointInSurface.y, point.z - point.pointInSurface.z);
			vec3 p	= new vec3( point.nx, point.ny, point.nz);
			
			vec3 pt21 = glm.normalize(glm.cross( v, p));
			vec3 pt31 = glm.normalize(glm.cross( p, pt21));

			// A reflex corner would produce a triangle outside the contour.
			if( point.PlanarAngle() > Math.PI)
				return null;

			
			// get intersecting points
			
			// construct basis vectors
			KDTriangle	tri = TriangleWithPoints( point, point.next, point.prev);

			KDPoint		centre = tri.Circumcentre();
			double		radius = tri.Circumradius();

			// find other points surrounding the triangle
			List<KDPoint> pointsInTriangle = new List<KDPoint>();
			// Points inside the circumsphere are tested in the plane. If any falls inside the
			// triangle, the close is refused.
			tree.FindNearestNeighboursToPointMT( centre, radius, ref pointsInTriangle);

			
			// construct recursive vectors
			vec3 A = new vec3( point.x - centre.x,	point.y - centre.y, point.z - centre.z);
			vec3 B = new vec3( point.prev.x - centre.x,	point.prev.y - centre.y, point.prev.z - centre.z);
			vec3 C = new vec3( point.next.x - centre.x,	point.next.y - centre.y, point.next.z - centre.z);
			
			vec2 A2 = new vec2( glm.dot( A, pt21), glm.dot( A, pt31));
			vec2 B2 = new vec2( glm.dot( B, pt21), glm.dot( B, pt31));
			vec2 C2 = new vec2( glm.dot( C, pt21), glm.dot( C, pt31));

			foreach( KDPoint foundPoint in pointsInTriangle)
			{
				vec3 P = new vec3( foundPoint.x - centre.x,	foundPoint.y - centre.y, foundPoint.z - centre.z);
				

				// find other surface points and use them to construct 2d planes relative to the centroid of the circumsphere
				vec2	P2 = new vec2(glm.dot( P, pt21), glm.dot( P, pt31));
				
				if (PointInTriangle( P2, A2, B2, C2))
				{
					return null;
				}
			}

			return tri;
		}

		// point A on the contour is closed by closing the triangle[A, prev, next]
		// provided you wouldn't intersect any other triangles in so doing
		// A will be out of contour path
		void CheckContourStartAtPoint( KDPoint contourPoint, vec3 u, vec3 v)
		{
			KDPoint cmin = null;
			float angle = 10.0f;
			
			if (finalSurface.pointsInOrder.Count == 0)
				return;

			KDPoint point = contourPoint;
			int iterations = 0;
			// The walk goes around the contour at most once, limited by the contour size, and
			// remembers the point with the smallest corner angle.
			do
			{
				if (point.ptType == PointType.Finished)
					break;
				if (point.next == point.prev)
				{
					finalSurface.pointsInOrder.Remove(point.next);
					finalSurface.pointsInOrder.Remove(point);
					return;
				}

				float	pointAngle = (float) (Math.PI * 2.0);

				// prevent infinite loops
				if( point.pointInSurface != null)
				{
					vec3 sV = new vec3( point.x - point.pointInSurface.x, point.y - point.pointInSurface.y, point.z - point.pointInSurface.z);
					if (glm.length( sV) == 0.0f)
					{
						point.angle = 10.0f;
						point = point.next;
						continue;
					}
					
					sV = glm.normalize(sV);
					vec3 sP = glm.normalize(new vec3( point.nx, point.ny, point.nz));
					vec3 sP2 = glm.cross( sV, sP);
					
					KDPoint prev = point.prev;
					vec3 v1 = new vec3( prev.x - point.x, prev.y - point.y, prev.z - point.z);
					float length1 = glm.length( v1);
					float r1 = glm.dot(v1, sP2);
					int a1 = Math.Sign(r1);
					
					KDPoint next = point.next;
					vec3 v2 = new vec3( next.x - point.x, next.y - point.y, next.z - point.z);
					float length2 = glm.length( v2);
					float r2 = glm.dot(v2, sP2);
					int a2 = Math.Sign(r2);
					
					if (length1 > 0.0f && length2 > 0.0f)
					{
						if (a1 == a2)
						{
							pointAngle = glm.dot(v1, v2);
							pointAngle /= glm.length(v1) * glm.length(v2);
							pointAngle = (float) Math.Acos(pointAngle);
							
						}
						else
						{
							float ang1 = length1 > 0.0f ? (float) Math.Acos(glm.dot(v1, sV) / length1) : 0.0f;
							float ang2 = length2 > 0.0f ? (float) Math.Acos(glm.dot(v2, sV) / glm.length(v2)) : 0.0f;
							
							pointAngle = ang1 + ang2;
						}
					}
					else
						pointAngle = 10.0f;
					
				}

				
				if (angle > pointAngle)
				{
					angle = pointAngle;
					cmin = point;
				}
				
				point = point.next;
				iterations++;
				
			}	while ((angle > Math.PI || point != contourPoint) && iterations < finalSurface.pointsInOrder.Count);
			
			// No point with a real angle was found, so there is nothing to close.
			if (angle > Math.PI * 2.0) return;

			int result = 0;
			point = cmin;
			
			// Ears are clipped until one fails or a finished point is reached. Each step moves to
			// the neighbour whose planar angle is closer to 60°.
			while( result == 0)
			{
				float a1 = (float) Math.Abs(point.prev.PlanarAngle() - CMUtils.CMMath.DegToRad * 60.0f);
				float a2 = (float) Math.Abs(point.next.PlanarAngle() - CMUtils.CMMath.DegToRad * 60.0f);

				KDPoint nextPoint = a1 < a2 ? point.prev : point.next;

				result = TriangleWithPointOnContour( point, point.prev, point.next, u, v);
				point = nextPoint;

				if (point.ptType == PointType.Finished)
					result = 1;
			}
			
		}

		// generate the desired triangle from point, A and B and check triangle points to see it doesn't disconnect the contour
		// defined by any points in between A and B relative to the given contour start point
		int TriangleWithPointOnContour( KDPoint startPoint, KDPoint A, KDPoint B, vec3 u, vec3 v)
		{
			// The triangle is refused if an endpoint is finished or an edge is longer than the
			// limit. The start point is then marked 10 and -1 is returned.
			if( (A != startPoint.next && A != startPoint.prev && A.DistanceToPoint( startPoint) > maxEdgeLength) ||
			   (B != startPoint.next && B != startPoint.prev && B.DistanceToPoint( startPoint) > maxEdgeLength) ||
			   B.DistanceToPoint( A) > maxEdgeLength ||
			   A.ptType == PointType.Finished ||
			   B.ptType == PointType.Finished)
			{
				startPoint.angle = 10.0f;
				
				return -1;
			}

			KDTriangle	tri = new KDTriangle();
			tri.A = startPoint;
			tri.B = A;
			tri.C = B;
			
			A.pointInSurface = startPoint.MidPointWithReferenceTo(B);
			B.pointInSurface = startPoint.MidPointWithReferenceTo(A);
			
			// add endpoints to prevent joining for this iteration
			A.ptType = PointType.Edge;
			
			B.ptType = PointType.Edge;
			
			// create a new triangle for the stitch
			// sanitize the indices into the search tree
			int n2idx = (int) startPoint.idx; // the point we computed most recently
			int n3idx = (int) A.idx;		// existing point to join A pointer to
			int pidx = (int) B.idx;		// existing point to join B pointer to
			
			// Same ascending sort of the three indices to build the signature key.
			if( n2idx > n3idx)
			{
				n2idx ^= n3idx;
				n3idx = n2idx ^ n3idx;
				n2idx ^= n3idx;
			}
			if( n3idx > pidx)
			{
				n3idx ^= pidx;
				pidx = n3idx ^ pidx;
				n3idx ^= pidx;
			}
			if( n2idx > n3idx)
			{
				n2idx ^= n3idx;
				n3idx = n2idx ^ n3idx;
				n2idx ^= n3idx;
			}
			
			tri.Signature = String.Format("{0}-{1}-{2}", n2idx, n3idx, pidx);
			
			// new points are added by the function
			List<KDPoint> newPoints = finalSurface.AddTriangle( tri);

			// A null result from AddTriangle is treated as a rejected triangle. The start point is
			// then taken out of selection with angle 10.
			if (newPoints == null)
			{
				startPoint.angle = 10.0f;
				return 1;
			}

			// add edge points and tree points, but don't add the triangle that we've already done
			foreach( KDPoint p in newPoints)
			{
				// add edge point and new tree to join next iteration
				p.idx = (ulong) allPoints.Count;
				allPoints.Add(p);
				tree.Insert(p);
			}
			
			return 0;
		}

		// A is the contour point, B and C are points to be joined	    |......A..|.BC.	
		int JoinContourPointsABWithC( KDPoint A, KDPoint B, KDPoint C)
		{
			KDTriangle	tri = TriangleWithPoints( A, B, C);
			
			// add surface triangle with the middle point
			int n2idx = (int) A.idx;
			int n3idx = (int) B.idx;
			int pidx = (int) C.idx;
			
			// Same ascending sort of the three indices to build the signature key.
			if( n2idx > n3idx)
			{
				n2idx ^= n3idx;
				n3idx = n2idx ^ n3idx;
				n2idx ^= n3idx;
			}
			if( n3idx > pidx)
			{
				n3idx ^= pidx;
				pidx = n3idx ^ pidx;
				n3idx ^= pidx;
			}
			if( n2idx > n3idx)
			{
				n2idx ^= n3idx;
				n3idx = n2idx ^ n3idx;
				n2idx ^= n3idx;
			}
			
			tri.Signature = String.Format("{0}-{1}-{2}", n2idx, n3idx, pidx);
			
			// new points are added by the function
			List<KDPoint> newPoints = finalSurface.AddTriangle( tri);

			if (newPoints == null)
			{
				A.angle = 10.0f;
				return 1;				
			}

			// add any surface points that we need
			foreach( KDPoint p in newPoints)
			{
				// add edge point and new tree to join next iteration
				p.idx = (ulong) allPoints.Count;
				allPoints.Add(p);
				tree.Insert(p);
			}
			
			return 0;
		}

		public void LoadSurface(CMGraphicsSurfaceBuffers buffers, CMMatrix inverseOriMat, CMMatrix inverseRotationMat)
		{
			int numPoints = allPoints.Count;
			float[] positions = new float[numPoints * 3];
			float[] normals =new float[numPoints * 3];
			float[] colors = new float[numPoints * 3];
			
			// The vertex array is bound first, because the element-array binding below is stored
			// in it.
			gl.BindVertexArray( buffers.VertexArray);

			int	idx = 0;
			int j = 0;
			for(  ; idx < numPoints; idx++, j += 3)
			{
				KDPoint point = allPoints[idx];
				
				// transform point position and normals
				CMVector tmpPos = new CMVector( point.x, point.y, point.z);
				tmpPos = CMMatrixMath.MultiplyVector( inverseOriMat, tmpPos);
				positions[ j + 0]	= (float)tmpPos.X;
				positions[ j + 1]	= (float)tmpPos.Y;
				positions[ j + 2]	= (float)tmpPos.Z;
				
				tmpPos = new CMVector( point.nx, point.ny, point.nz);
				tmpPos = CMMatrixMath.MultiplyVector( inverseRotationMat, tmpPos);
				normals[ j + 0]	= (float)tmpPos.X;
				normals[ j + 1]	= (float)tmpPos.Y;
				normals[ j + 2]	= (float)tmpPos.Z;
				
				colors[ j + 0]	= point.r;
				colors[ j + 1]	= point.g;
				colors[ j + 2]	= point.b;
			}
			
			//setup up OpenGL vertex and index buffers...
			// VBO holding vertex buffers
			gl.BindBuffer( gl.GL_ARRAY_BUFFER, buffers.VertexBuffer);
			gl.BufferData( gl.GL_ARRAY_BUFFER, sizeof(float) * numPoints * 3, positions, gl.GL_STATIC_DRAW);
			gl.BindBuffer( gl.GL_ARRAY_BUFFER, buffers.NormalBuffer);
			gl.BufferData( gl.GL_ARRAY_BUFFER, sizeof(float) * numPoints * 3, normals, gl.GL_STATIC_DRAW);
			gl.BindBuffer( gl.GL_ARRAY_BUFFER, buffers.ColorBuffer);
			gl.BufferData( gl.GL_ARRAY_BUFFER, sizeof(float) * numPoints * 3, colors, gl.GL_STATIC_DRAW);
			
			
			// unroll the triangles and extract the points
			int numTriangles = finalSurface.allTriangles.Count;
			// There are six line indices per triangle, one pair per edge. Edges shared by two
			// triangles appear twice. For example, 100 triangles give 600 line indices and 300
			// triangle indices.
			uint[] lineIndexBuffer = new uint[ numTriangles * 2 * 3];
			// as of 4.0 these are repeated because we want triangle support for transparency/lighting (easier with current OpenGL implementation)
			// also lines are spaced by 6
			KDTriangle[] tris = finalSurface.allTriangles.Values.ToArray();
			for( idx = 0, j = 0; idx < numTriangles; idx++, j += 6)
			{
				KDTriangle tri = tris[idx];
				
				// Indices are stored as uint, so every idx must fit in 32 bits.
				lineIndexBuffer[ j + 0] =  (uint) tri.A.idx;
				lineIndexBuffer[ j + 1] =  (uint) tri.B.idx;
				
				lineIndexBuffer[ j + 2] =  (uint) tri.B.idx;
				lineIndexBuffer[ j + 3] = (uint) tri.C.idx;
				
				lineIndexBuffer[ j + 4] = (uint) tri.C.idx;
				lineIndexBuffer[ j + 5] = (uint) tri.A.idx;
			}
			
			// VBO holding lines
			gl.BindBuffer( gl.GL_ELEMENT_ARRAY_BUFFER, buffers.LineBuffer);
			gl.BufferData( gl.GL_ELEMENT_ARRAY_BUFFER, sizeof(uint) * numTriangles * 6, lineIndexBuffer, gl.GL_STATIC_DRAW);
            buffers.NumberOfLines = numTriangles * 6;

			uint[] triIdxs = new uint[ numTriangles * 3];
			for( idx = 0, j = 0; idx < numTriangles; idx++, j += 3)
			{
				KDTriangle tri = tris[idx];
				
				triIdxs[ j + 0] =  (uint) tri.A.idx;
				triIdxs[ j + 1] =  (uint) tri.B.idx;
				triIdxs[ j + 2] =  (uint) tri.C.idx;
			}

			// VBO holding polys
			gl.BindBuffer( gl.GL_ELEMENT_ARRAY_BUFFER, buffers.TriangleBuffer);
			gl.BufferData( gl.GL_ELEMENT_ARRAY_BUFFER, sizeof(uint) * numTriangles * 3, triIdxs, gl.GL_STATIC_DRAW);
            buffers.NumberOfTriangles = numTriangles * 3;
            buffers.NumberOfVertices = positions.Length;
		}
	}
}
