/*
 * Builds a polyhedron of atoms around an optional host atom and derives its geometry and display
 * data from them. Input atoms first pass through ExternalVerticesForInputVertices, which drops
 * ligands lying inside a tetrahedron formed with the centre. ExternalFacesForVertexAtoms then
 * keeps planes through point triples that leave every other point on one side, and ConcaveFaces
 * can optionally replace clusters of near-parallel faces with recessed ones. Faces, which are
 * lists of atoms in ring order, are the primary state: Vertices, Edges and AllEdges are derived
 * from them by CalculateVerticesAndEdges, which must run again after Faces changes. The rest reads
 * that state for volume, distortion indices, face summaries, hit testing, visibility, selection
 * and red/blue stereo colour swapping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows;
using System.Windows.Media;
using CMUtils;
using System.Globalization;

namespace AlreDor.Model
{
	/// <summary>
	/// Represents polyhedra coordinated to a host atom in a structure.
	/// </summary>

	public class CMPolyhedron : CMISelection, CMIClone<CMPolyhedron>, CMIRedBlueStereo

	{
		// defaults for legacy file I/O
		
		public static CMPolyStyle kDefaultPolyhedronStyle = CMPolyStyle.kPolyStyleSolidShaded;
		/// <summary>
		/// Static and writable, so a change affects every polyhedron created afterwards.
		/// ApplyDefaults copies these into each new instance, but Color and PlotAtomAsEllipsoid are
		/// not among them.
		/// </summary>
		public static CMPolyFrameStyle kDefaultPolyhedronFrameStyle = CMPolyFrameStyle.kPolyFrameStyleSubtle;
		public static double kDefaultPolyhedronFrameWidth = 1.0;
		public static double kDefaultPolyhedronTranslucency = 0.75;
		public static CMReflectivity kDefaultPolyhedronReflectivity = new CMReflectivity();

		// tolerances

		const double kMinDistancePlaneToCentroid = 0.001;
		/// <summary>
		/// kMinDistancePlaneToCentroid rejects trial planes passing within 0.001 of the point
		/// centroid, and it is also the side tolerance in the triangle search.
		/// kMaxOutOfPlaneTolerance is a fixed prefilter: only points within 0.3 of a trial plane
		/// reach the finer test against the caller's outOfPlaneTolerance.
		/// </summary>
		const double kMaxOutOfPlaneTolerance = 0.3;
		/// <summary>
		/// Input vertices closer together than this are merged in ExternalFacesForVertexAtoms,
		/// keeping the first one seen.
		/// </summary>
		const double kMinDistanceBetweenAtoms = 0.1;

		// source atom

		public CMAtom HostAtom;							//!< Atom at center of voronoi
		
		// properties
		
		public CMPolyStyle Style;						//!< The plot style
		public CMPolyFrameStyle FrameStyle;				//!< The frame draw style
		public double Translucency;						//!< Scene translucency (0.0 to 1.0)
		public CMColor Color;							//!< Scene color
		public CMReflectivity Reflectivity;				//!< Scene reflectivity
		public bool PlotAtomAsEllipsoid;				//!< Whether to plot the host atom as an ellipsoid with ADPs

		//! Create a new polyhedron coordinated to a host atom

		public static CMPolyhedron Create ( CMAtom theHost )
		{
			// Faces and the concave lists start null, so Vertices, Edges and Coordination stay
			// empty until faces are assigned. Only the style fields come from ApplyDefaults; the
			// colour comes from the host.
			var theInst = new CMPolyhedron();
			theInst.HostAtom = theHost;						// associated atom
			theInst.Color = theHost.Color.Clone();
			theInst.Faces = null;							// building using complex voronoi algo
			theInst.ConcaveFaceGroups = null;
			theInst.ConcaveFaceEdges = null;
			theInst.ConcaveFaceEdges = null;
			theInst.AllEdges = null;
			theInst.ApplyDefaults();
			return theInst;
		}

		/// <summary>
		/// Builds a polyhedron with no host atom and an opaque mid-grey colour. With no centre
		/// passed, the tetrahedron tests in ExternalVerticesForInputVertices use the ligand
		/// centroid instead. Returns null when fewer than three external vertices remain or no
		/// valid face set is found. theVertices must not be null. Members that read HostAtom
		/// without a null check, such as the distortion indices, need a host and are not for
		/// polyhedra made here.
		/// </summary>
		public static CMPolyhedron CreateWithVertices ( List<CMAtom> theVertices, bool allowConcave, double outOfPlaneTolerance )
		{
			var theInst = new CMPolyhedron();
			theInst.HostAtom = null;
			theInst.Color = new CMColor(0.5, 0.5, 0.5, 1.0);
			var vertices = theInst.ExternalVerticesForInputVertices(theVertices.ToArray(),null);
			if (!theInst.CalculateFacesWithExternalVertices(vertices, allowConcave,outOfPlaneTolerance)) return null;
			theInst.ApplyDefaults();
			return theInst;
		}

		//! Create a new polyhedron coordinated to a host atom using a supplied list of vertices

		public static CMPolyhedron Create ( CMAtom theHost, List<CMAtom> theVertices, bool allowConcave, double outOfPlaneTolerance )
		{
			// Needs a non-null host, whose coordinates are the centre for the interior-ligand
			// culling. Returns null if face generation from the supplied atoms fails at either
			// call.
			var theInst = new CMPolyhedron();
			theInst.HostAtom = theHost;						// associated atom
			theInst.Color = theHost.Color.Clone();
			if (!theInst.GenerateFacesWithVertices(theVertices,allowConcave,outOfPlaneTolerance)) return null;
			theInst.ApplyDefaults();
			if (!theInst.GenerateFacesWithVertices(theVertices,allowConcave,outOfPlaneTolerance)) return null;
			return theInst;
		}

		//! Create a new polyhedron using a set of faces (called when a new host atom is created when using File>Import>XYZ or File>Import>XSF)

		public static CMPolyhedron Create ( CMAtom theHost, List<List<CMAtom>> theFaces )
		{
			// Takes theFaces as given, keeping the same list object, with no planarity, closure or
			// size checks, then derives vertices and edges from it.
			var theInst = new CMPolyhedron();
			theInst.HostAtom = theHost;						// associated atom
			theInst.Color = theHost.Color;
			theInst.Faces = theFaces;
			theInst.CalculateVerticesAndEdges();
			theInst.ApplyDefaults();
			return theInst;
		}

		//! Update Faces after pasting atoms

		public bool UpdateAtomReferencesWithMapTable ( Dictionary<CMAtom,CMAtom> oldToNewAtoms )
		{
			// The indexer throws KeyNotFoundException for an atom missing from the table, so a
			// false return only comes from an entry mapped to null. HostAtom is replaced before
			// that check, so after a false return it may already be null while Faces still holds
			// the old atoms. Faces gets new lists rather than edited ones, which leaves the lists
			// of a source or clone untouched.
			HostAtom = oldToNewAtoms[HostAtom];
			if (HostAtom == null) return false;
			var faces = new List<List<CMAtom>>();
			foreach (var face in Faces) {
				var newFace = new List<CMAtom>();
				foreach (var atom in face) {
					var newAtom = oldToNewAtoms[atom];
					if (newAtom == null) return false;
					newFace.Add(newAtom);
				}
				faces.Add(newFace);
				}
			Faces = faces;
			// A clone shares its concave lists with the source, so they follow the faces to the new atoms.
			ConvexFaces = ConvexFaces?.Select(face => face.Select(atom => oldToNewAtoms[atom]).ToList()).ToList();
			ConcaveFaceGroups = ConcaveFaceGroups?.Select(group => group.Select(face => face.Select(atom => oldToNewAtoms[atom]).ToList()).ToList()).ToList();
			ConcaveFaceEdges = ConcaveFaceEdges?.Select(group => group.Select(edge => edge.Select(atom => oldToNewAtoms[atom]).ToList()).ToList()).ToList();
				// Runs after every list is remapped, so Vertices, Edges and AllEdges refer to the
				// new atoms.
				CalculateVerticesAndEdges();
			return true;
		}

		/// <summary>
		/// Requires at least three atoms and a non-null HostAtom, whose OrthoCoordinates are the
		/// fixed first corner of each culling tetrahedron. If the input is rejected before face
		/// calculation, Faces keeps its earlier value; otherwise a failure leaves Faces null or
		/// empty.
		/// </summary>
		public bool GenerateFacesWithVertices ( List<CMAtom> theVertices, bool allowConcave, double outOfPlaneTolerance )
		{
			if (theVertices != null && theVertices.Count > 2) {
				var vertices = ExternalVerticesForInputVertices(theVertices.ToArray(),HostAtom.OrthoCoordinates);
				if (vertices != null && vertices.Length > 2) {
					if (CalculateFacesWithExternalVertices(vertices, allowConcave, outOfPlaneTolerance)) {
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Order matters: convex faces first, concave regrouping second, then derived vertices and
		/// edges, then validation. Regrouping replaces Faces only if it returns a non-empty list,
		/// though ConcaveFaces may already have set ConvexFaces and the concave lists. A result
		/// with fewer than three distinct vertices, or any face under three atoms, clears Faces and
		/// returns false, while Vertices and Edges still describe the rejected faces.
		/// </summary>
		public bool CalculateFacesWithExternalVertices ( CMAtom[] vertexAtoms, bool allowConcave, double outOfPlaneTolerance )
		{
			Faces = ExternalFacesForVertexAtoms(vertexAtoms, outOfPlaneTolerance);
			if (Faces == null || Faces.Count == 0) return false;
			if (allowConcave) {
				// ConcaveFaces receives a separate list object, so Faces still holds the convex
				// set if regrouping yields nothing.
				var faces = new List<List<CMAtom>>();
				faces.AddRange(Faces);
				var concaveFaces = ConcaveFaces(vertexAtoms, faces, outOfPlaneTolerance);
				if (concaveFaces != null && concaveFaces.Count > 0) Faces = concaveFaces;
			}
			CalculateVerticesAndEdges();
			if (Vertices.Count < 3) {
				Faces = null;
				return false;
			}
			foreach (var face in Faces) {
				if (face.Count < 3) {
					Faces = null;
					return false;
				}
			}
			AllEdges = Edges;
			return true;
		}

		// *** ExternalFacesForVertexAtoms

		List<List<CMAtom>> ExternalFacesForVertexAtoms ( CMAtom[] externalVertexAtoms, double outOfPlaneTolerance )
		{
			// First merges near-duplicate atoms, then picks a shape by count. Three atoms give one
			// triangle in input order, a coplanar set gives one sorted polygon, four give the four
			// triangles of a tetrahedron, and five or more go through the plane search below. With
			// n atoms that search tries n(n-1)(n-2)/6 triples, for example 220 for 12 atoms, each
			// scanning all n points. Returns null for fewer than three distinct atoms.
			if (externalVertexAtoms == null || externalVertexAtoms.Length < 3) return null;
			var uniqueVertexAtoms = new List<CMAtom>();
			foreach (var atom in externalVertexAtoms) {
				var add = true;
				foreach (var otherAtom in uniqueVertexAtoms) {
					if (CMVectorMath.VectorDistance(atom.OrthoCoordinates, otherAtom.OrthoCoordinates) < kMinDistanceBetweenAtoms) {
						add = false;
						break;
					}
				}
				if (add) {
					uniqueVertexAtoms.Add(atom);
				}
			}
			var vertexCount = uniqueVertexAtoms.Count;
			if (vertexCount < 3) return null;
			var theFaces = new List<List<CMAtom>>();
			if (vertexCount == 3) {
				theFaces.Add(uniqueVertexAtoms);
				return theFaces;
			}
			// A flat set of four or more is returned as one face.
			// CalculateFacesWithExternalVertices accepts it because it has at least three
			// vertices, and Volume then gives 0 because there are fewer than four faces.
			if (VerticesAreCoplanar(uniqueVertexAtoms,outOfPlaneTolerance)) {
				SortVerticesForFace(uniqueVertexAtoms);
				theFaces.Add(uniqueVertexAtoms);
				return theFaces;
			}
			// Any four non-coplanar points form a tetrahedron, so no plane test is needed. These
			// four triangles are neither sorted nor oriented.
			if (vertexCount == 4) {
				var v1 = uniqueVertexAtoms[0];
				var v2 = uniqueVertexAtoms[1];
				var v3 = uniqueVertexAtoms[2];
				var v4 = uniqueVertexAtoms[3];
				theFaces.Add(new List<CMAtom>{v1,v2,v3});
				theFaces.Add(new List<CMAtom>{v1,v2,v4});
				theFaces.Add(new List<CMAtom>{v1,v3,v4});
				theFaces.Add(new List<CMAtom>{v2,v3,v4});
				return theFaces;
			}
			// Points and Centroid in searchRec keep the order of uniqueVertexAtoms, so indices
			// from the search map straight back to atoms.
			var searchRec = new CMPolyhedronSearchRec(uniqueVertexAtoms);
			// look over combination of 3 atoms, one of which is the centroid, to find which vertices
			// define a plane which leaves all other atoms on the same side
			for (var v1 = 0; v1 < vertexCount; v1++) {
				for (var v2 = v1 + 1; v2 < vertexCount; v2++) {
					for (var v3 = v2 + 1; v3 < vertexCount; v3++) {
						// check whether atoms are colinear - if so, can't place plane
						if (CMVectorMath.PointsAreColinear(searchRec.Points[v1],searchRec.Points[v2],searchRec.Points[v3])) continue;
						var faceIndices = GenerateExternalFace(v1,v2,v3,searchRec,outOfPlaneTolerance);
						if (faceIndices == null) continue;
						var newFace = FaceWithIndices(faceIndices, uniqueVertexAtoms);
						if (newFace == null) continue;
						var merged = false;
						// Three shared atoms fix the same plane, so a new face sharing three or
						// more atoms with an existing one is folded into it. Because of the break,
						// at most one existing face absorbs each new face.
						for (var exstFace = 0; exstFace < theFaces.Count; exstFace++) {
							var anExistingFace = theFaces[exstFace];
							if (FoundThreeAtomsSharedBetweenFace(anExistingFace,newFace)) {
								// ensure next new face matches 2 atoms on same edge
								// if so merge two faces
								merged = true;
								theFaces[exstFace] = MergeFace(anExistingFace,newFace);
									break;
							}
						}
						if (!merged) theFaces.Add(newFace);
					}
				}
			}
			// Merging appends atoms out of ring order, so every face is re-sorted before the edge
			// check.
			foreach (var face in theFaces) {
				SortVerticesForFace(face);
			}
			// In a closed surface each edge lies on two faces. An edge found on only one face
			// means the plane search left a gap, and the whole result is then replaced by the
			// triangle enumeration.
			var unsharedEdges = UnsharedEdgesForFaces(theFaces);	
			if (unsharedEdges.Count > 0) {
				// try if triangles will now solve problem
				// some dodgy places can not be filled, typically a result of too-low outOfPlaneTolerance
				return ExternalTrianglesForUniqueVertexAtoms(uniqueVertexAtoms);
			}	
			return theFaces;
		}
		
		// *** ExternalTrianglesForUniqueVertexAtoms

		// if any of the vertices are unconnected, enumerate all possible tringles that leave all points
		// on the same size, return a list of those

		List<List<CMAtom>> ExternalTrianglesForUniqueVertexAtoms ( List<CMAtom> uniqueVertexAtoms )
		{
			// Fallback that tests each non-collinear triple as a bare triangle. A triangle is
			// accepted when its plane is at least 0.001 from the centroid and no other point lies
			// more than 0.001 on the wrong side. Because points within 0.001 of the plane are
			// tolerated, a flat polygon yields several candidate triangles; a candidate is dropped
			// when it is coplanar with an accepted one and overlaps it. All faces stay triangles,
			// so the sort at the end leaves their order as found.
			if (uniqueVertexAtoms == null || uniqueVertexAtoms.Count < 3) return null;
			var searchRec = new CMPolyhedronSearchRec(uniqueVertexAtoms);
			var validFaces = new List<List<CMAtom>>();
			var vertexCount = uniqueVertexAtoms.Count;
			// look over combination of 3 atoms, one of which is the centroid, to find which vertices
			// define a plane which leaves all other atoms on the same side
			for (var v1 = 0; v1 < vertexCount; v1++) {
				for (var v2 = v1 + 1; v2 < vertexCount; v2++) {
					for (var v3 = v2 + 1; v3 < vertexCount; v3++) {
						if (CMVectorMath.PointsAreColinear(searchRec.Points[v1],searchRec.Points[v2],searchRec.Points[v3])) continue;
						// test if a valid plane
						if (GenerateExternalTriangularFace(v1,v2,v3,searchRec)) {
							var atom1 = uniqueVertexAtoms[v1];
							var atom2 = uniqueVertexAtoms[v2];
							var atom3 = uniqueVertexAtoms[v3];
							var newFace = new List<CMAtom>{atom1,atom2,atom3};
							if (newFace == null || newFace.Count == 0) continue;
							var foundOverlap = false;
							foreach (var face in validFaces) {
								var atoms = newFace.ToList();
								foreach (var atom in face) {
									if (!atoms.Contains(atom)) {
										atoms.Add(atom);
									}
								}
								// The tolerance here is 0.001, not the caller's, so only nearly
								// exact coplanarity triggers the overlap test.
								if (VerticesAreCoplanar(atoms,kMinDistancePlaneToCentroid)) {
									// coplanar - find atoms shared between faces
									foundOverlap = FindOverlapBetweenFace(face,newFace);
								}
								if (foundOverlap) break;
							}
							if (!foundOverlap) validFaces.Add(newFace);
						}
					}
				}
			}
			foreach (var face in validFaces) {
				SortVerticesForFace(face);
			}
			return validFaces;
		}

		// *** GenerateExternalFace

		CMFaceIndicesRec GenerateExternalFace ( int v1, int v2, int v3, CMPolyhedronSearchRec searchRec, double outOfPlaneTolerance )
		{
			// A is the dot product of (v1 minus centroid) with the trial normal, the centroid's
			// offset from the plane along that normal. Below 0.001 the plane passes through the
			// middle of the points and cannot be an outer face. Every other point must then either
			// join the face as coplanar or lie on the allowed side, judged by the sign of A times
			// its signed distance. Returns face indices in the order they were added, with v1, v2
			// and v3 first, or null if the triple is rejected.
			if (searchRec == null) return null;
			var points = searchRec.Points;
			var centroid = searchRec.Centroid;
			var numPoints = points.Length;
			var faceNormal = CMVectorMath.PlaneNormal(points[v1],points[v2],points[v3]);
			var A = ((points[v1].X) - (centroid.X)) * (faceNormal.U) + (((points[v1].Y) - (centroid.Y)) * (faceNormal.V)) + (((points[v1].Z) - (centroid.Z)) * (faceNormal.W));
			if (Math.Abs(A) < kMinDistancePlaneToCentroid) return null;
			int i;
			var numFaceVertices = 3;
			// Sized for every point so coplanar additions never overflow. Only the first
			// numFaceVertices entries are meaningful, which is why the skip loop below checks no
			// further.
			var faceIndices = new int[searchRec.Points.Length];
			faceIndices[0] = v1;
			faceIndices[1] = v2;
			faceIndices[2] = v3;
			// Stays aligned with faceIndices. The slot at numFaceVertices holds the current
			// candidate and is kept only when the index count grows past it.
			var coplanarCandidates = new CMVector[searchRec.Points.Length];
			coplanarCandidates[0] = searchRec.Points[v1];
			coplanarCandidates[1] = searchRec.Points[v2];
			coplanarCandidates[2] = searchRec.Points[v3];	// first 3 points are used to define plane, also candidates for coplanar atoms
			var skip = false;
			// search the remaining points
			for (var v = 0; v < numPoints; v++) {
				skip = false;
				// skip points used to define the plane
				for (i = 0; i < numFaceVertices; i++) {
					if (v == faceIndices[i]) {
						skip = true;
						break;
					}
				}
				if (skip) continue;
				// add point to possible co-planar points
				coplanarCandidates[numFaceVertices] = searchRec.Points[v];
				// get dist to plane and whether the point will be on the same side
				var distance = CMVectorMath.SignedDistanceToPlane(points[v],coplanarCandidates[0],faceNormal);
				// see if the point is coplanar
				var isCoplanar = false;
					// calc the coplanarity
				if (Math.Abs(distance) < kMaxOutOfPlaneTolerance) {	// look for likely candidates used to define plane only
					// The candidate joins if the mean absolute deviation of the face points plus
					// the candidate from their mean plane is under outOfPlaneTolerance. For
					// example, deviations of 0.02, 0.05, 0.03 and 0.10 over four points average
					// 0.05, which passes a tolerance of 0.1. The test is cumulative, so points
					// accepted earlier shift the plane used for later ones.
					var tempCandidates = coplanarCandidates.Take(numFaceVertices + 1).ToList();
					var planeNormal = CMVectorMath.MeanPlaneThroughPoints(tempCandidates);
					var planeMean = CMVectorMath.CentroidForPoints(tempCandidates);
					if (CMVectorMath.Dot(faceNormal,planeNormal) < 0.0) CMVectorMath.Invert(planeNormal);
					var totDev = 0.0;
						for (var p = 0; p <= numFaceVertices; p++) {
						var dev = CMVectorMath.SignedDistanceToPlane(coplanarCandidates[p],planeMean,planeNormal);
						totDev += Math.Abs(dev);
					}
						totDev /= numFaceVertices + 1;
						if (totDev < outOfPlaneTolerance) isCoplanar = true;
					}
				// if it's coplanar - include it in the face
				if (isCoplanar) {
					// if it's lies on the same plane, but not used to predefine it, don't use it
					if (v < v3) {
						// A polygon is only reported from triples whose extra coplanar points all
						// have indices above v3, which limits repeated reports of the same face.
						return null;
					}
					faceIndices[numFaceVertices++] = v;
				}
				else if (A * distance < 0.0) {
					// if it's on an opposite side, then this isn't an outer plane - drop it
					return null;
				}
			}
			// right size array
			if (numFaceVertices < searchRec.Points.Count()) {
				var newArray = new int[numFaceVertices];
				Array.Copy(faceIndices, newArray, numFaceVertices);
				faceIndices = newArray;
			}
			var faceIndicesRec = new CMFaceIndicesRec();
			faceIndicesRec.Indices = faceIndices;
			return faceIndicesRec;
		}

		// *** -ExternalVerticesForInputVertices

		CMAtom[] ExternalVerticesForInputVertices ( CMAtom[] ligandAtoms, CMVector orthoCentre )
		{
			// Three or four ligands are returned as a copy with no culling, and fewer than three
			// gives null. Otherwise ligands are ranked by distance from their own centroid,
			// farthest first. The result lists the survivors in that ranked order, not in input
			// order.
			if (ligandAtoms == null || ligandAtoms.Length < 3) return null;
			var numLigandAtoms = ligandAtoms.Length;
			if (numLigandAtoms <= 4) {
				return ligandAtoms.ToArray();
			}
			var centroidCoordinates = CentroidForVertexAtoms(ligandAtoms);
			var ligands = ligandAtoms.Select((atom,i) => new CMLigand(i,true,
									CMVectorMath.VectorDistance(centroidCoordinates,atom.OrthoCoordinates))).ToArray();
			ligands = ligands.OrderByDescending(ligand => ligand.Distance).ToArray();
			// first pass - cull atoms on same distance (i.e. duplicates on same shell)
			var numPotentialVertices = 1;
			for (var n = 1; n < numLigandAtoms; n++) {
				var d = ligands[n - 1].Distance - ligands[n].Distance;
				if (d < 0.03) {
					numPotentialVertices++;
				}
				else {
					break;
				}
			}
			if (numPotentialVertices < numLigandAtoms) {
				// check possible triangles for the vertices with the greatest distance
				var e1 = numPotentialVertices - 2;
				if (e1 < 0) e1 = 0;
				// Triples are drawn from still-external ligands only, so a ligand culled earlier
				// stops forming tetrahedra for later tests.
				for (var e = e1; e < numLigandAtoms; e++) {
					if (!ligands[e].IsExternal) continue;
					var atom_i = ligandAtoms[ligands[e].AtomIndex];
					for (var j = e + 1; j < numLigandAtoms; j++) {
						if (!ligands[j].IsExternal) continue;
						var atom_j = ligandAtoms[ligands[j].AtomIndex];
						for (var k = j + 1; k < numLigandAtoms; k++) {
							if (!ligands[k].IsExternal) continue;
							var atom_k = ligandAtoms[ligands[k].AtomIndex];
							if (CMVectorMath.PointsAreColinear(atom_i.OrthoCoordinates,atom_j.OrthoCoordinates,atom_k.OrthoCoordinates)) continue;
							// test if a valid plane
							var faceNormals = new CMVector[4];
							var point = new CMVector[4];
							// The first point of the tetrahedron is orthoCentre, or the
							// ligand centroid when none is given.
							point[0] = orthoCentre ?? centroidCoordinates;
							point[1] = atom_i.OrthoCoordinates;
							point[2] = atom_j.OrthoCoordinates;
							point[3] = atom_k.OrthoCoordinates;
							// Each normal is flipped so the tetrahedron's own centroid lies on its
							// positive side; a point with positive distance to all four planes
							// therefore lies inside.
							GenerateFaceNormals(faceNormals,point);
							// check whether any planes are very close to any others
							// ignore the triangle if so
							var foundExistingFace = false;
							// Two normals whose components differ by under 0.01 in total mean the
							// tetrahedron is nearly flat, and the triple is skipped rather than
							// used for culling.
							for (var i = 1; i < 4; i++) {
								for (var j2 = 0; j2 < i; j2++) {
									var s = CMVectorMath.SubtractVector(faceNormals[i],faceNormals[j2]);
									var t = Math.Abs(s.X) + Math.Abs(s.Y) + Math.Abs(s.Z);
									if (t < 0.01) {
										foundExistingFace = true;
										break;
									}
								}
							}
							if (foundExistingFace) continue;
							// find the distance from the point to the plane.
							// If it's negative we have to keep going
							for (var l = 0; l < numLigandAtoms; l++) {
								if (l == e || l == j || l == k) continue;
								if (!ligands[l].IsExternal) continue;
								var countSides = 0;
									for (var m = 0; m < 4; m++) {
									var normal = faceNormals[m];
									double distance;
									var atomToTest = ligandAtoms[ligands[l].AtomIndex];
									if (m < 3) {
										// The three faces through the first point are measured
										// from that point, and the opposite face from atom_k.
										distance = CMVectorMath.DistanceFromPointToPlane(atomToTest.OrthoCoordinates,point[0],normal);
									}
									else {
										distance = CMVectorMath.DistanceFromPointToPlane(atomToTest.OrthoCoordinates,atom_k.OrthoCoordinates,normal);
									}
									if (distance > 0.0) countSides++;
								}
								// Positive on all four faces means the ligand lies within the
								// tetrahedron spanned by the centre and the three ligands, so it
								// cannot be a vertex.
								if (countSides == 4) ligands[l].IsExternal = false;
							}
						}
					}
				}
			}
			var ligandArray = new List<CMAtom>();
			for (var n = 0; n < numLigandAtoms; n++) {
				if (ligands[n].IsExternal) {
					var atom = ligandAtoms[ligands[n].AtomIndex];
					ligandArray.Add(atom);
				}
			}
			return ligandArray.ToArray();
		}

		// *** ConcaveFaces

		// devolve a vertex-wide face into a set of faces that are concave
		// e.g. similar to a star - cf versions 11.0.0.132 and earlier

		List<List<CMAtom>> ConcaveFaces ( CMAtom[] vertexAtoms, List<List<CMAtom>> externalFaces, double outOfPlaneTolerance )
		{
			// Needs at least seven faces; with fewer, or with null input, it returns null and
			// leaves ConvexFaces and the concave lists as they were. Seeds are tried largest area
			// first. Each seed grows a cluster of edge-adjacent faces whose outward normals lie
			// within 40 degrees of its own. The convex hull of the cluster atoms, minus the
			// cluster's own faces, becomes a recessed replacement, kept only if the surface stays
			// closed. Once past the early returns, ConcaveFaceGroups is set non-null even if no
			// group is accepted.
			var concaveFaces = new List<List<List<CMAtom>>>();
			var concaveFaceEdges = new List<List<List<CMAtom>>>();
			if (vertexAtoms == null || externalFaces == null) return null;
			var numFaces = externalFaces.Count;
			if (numFaces < 7) return null;
			var surfaceAreas = new CMFaceAreaRec[numFaces];
			var f = 0;
			foreach (var face in externalFaces) {
				surfaceAreas[f] = new CMFaceAreaRec();
				surfaceAreas[f].FaceIndex = f;
				surfaceAreas[f].SurfaceArea = AreaForFace(face);
				f++;
			}
			// OrderBy followed by Reverse gives descending area, with equal areas in reverse input
			// order.
			surfaceAreas = surfaceAreas.OrderBy(face => face.SurfaceArea).Reverse().ToArray();
			var faces = new List<List<CMAtom>>(numFaces);
			for (var i = 0; i < numFaces; i++) {
				f = surfaceAreas[i].FaceIndex;
				var face = externalFaces[f];
				faces.Add(face);
			}
			var polyCentroid = CentroidForVertexAtoms(vertexAtoms);
			var concaveFacesItem = new List<List<CMAtom>>();
			f = 0;
			while (f < faces.Count) {
				var face = faces[f];
				// Triangles with average edge length under 2.0 are not used as seeds.
				// AverageEdgeLengthForFace divides by 3, which gives the mean here because it is
				// only called on triangles.
				if (face.Count == 3) {
					// ignore small faces
					var averageLength = AverageEdgeLengthForFace(face);
					if (averageLength < 2.0) {
						f++;
						continue;
					}
				}
				// calculate the coplanar faces
				CMVector faceNormal;
				// The return value is ignored. faceNormal is used as oriented away from
				// polyCentroid, or as zero when the face is collinear.
				CalculateNormal(out faceNormal,face.ToArray(),polyCentroid);
				var coplanarFaces = new List<List<CMAtom>>{face};
				// calculate planar surface by continually adding faces in the same direction
				var upperFaceAtoms = new List<CMAtom>();
				upperFaceAtoms.AddRange(face);
				var edges = EdgeArrayForFace(face);
				var edgesComplete = false;
				// Each pass scans the current perimeter edges for neighbouring faces. The loop
				// ends once the cluster's perimeter, from UnsharedEdgesForFacesCluster, no longer
				// has more edges than on the previous pass.
				while (!edgesComplete) {
					foreach (var edge in edges) {
						List<CMAtom> foundFace = null;
						// Searches externalFaces, not the shrinking faces list, so faces already
						// absorbed into an earlier accepted group can still be picked up.
						foreach (var otherFace in externalFaces) {
							if (FindEdge(edge,otherFace)) {
								if (!coplanarFaces.Contains(otherFace)) {
									foundFace = otherFace;
									break;
								}
							}
						}
						if (foundFace != null) {
							CMVector newNormal;
							CalculateNormal(out newNormal,foundFace.ToArray(),polyCentroid);
							var angleBetweenNormals = CMVectorMath.IncludedAngle(faceNormal,newNormal);
							// if they're not far apart, merge them and continue extending edges
							if (angleBetweenNormals < 40.0) {
								if (foundFace.Count == 3) {
									// ignore small faces
									var averageLength = AverageEdgeLengthForFace(foundFace);
									if (averageLength < 2.0) {
										// continue moves on to the next edge, so a small triangle
										// across this edge is left out of the cluster.
										continue;
									}
								}
								foreach (var atom in foundFace) {
									if (!upperFaceAtoms.Contains(atom)) upperFaceAtoms.Add(atom);
								}
								coplanarFaces.Add(foundFace);
							}
						}
					}
					var nextEdges = UnsharedEdgesForFacesCluster(coplanarFaces);
					if (nextEdges.Count > edges.Count) {
						edges = new List<List<CMAtom>>();
						edges.AddRange(nextEdges);
					}
					else {
						edgesComplete = true;
					}
				}
				// Takes the hull of all cluster atoms under the same tolerance. Hull faces that
				// match a cluster face are the shared cap; the rest form the recessed surface.
				var completeUpperPlaneFaces = ExternalFacesForVertexAtoms(upperFaceAtoms.ToArray(),outOfPlaneTolerance);
				var lowerFacesStep1 = new List<List<CMAtom>>();
				lowerFacesStep1.AddRange(faces);
				lowerFacesStep1 = lowerFacesStep1.Where(face1 => !coplanarFaces.Contains(face1)).ToList();
				lowerFacesStep1.AddRange(concaveFacesItem);
				var lowerFacesStep2 = new List<List<CMAtom>>(completeUpperPlaneFaces);
				for (var i = 0; i < lowerFacesStep2.Count; i++) {
					var face1 = lowerFacesStep2[i];
					foreach (var face2 in coplanarFaces) {
						if (FaceIdenticalToFace(face1,face2)) {
							lowerFacesStep2.Remove(face1);
							i--;
							break;
						}
					}
				}
				lowerFacesStep1.AddRange(lowerFacesStep2);
				// Closure test on the whole candidate surface: remaining faces outside the
				// cluster, groups accepted so far, and the new recessed faces.
				var unsharedEdges = UnsharedEdgesForFacesCluster(lowerFacesStep1);
				if (unsharedEdges != null && unsharedEdges.Count > 0) {
					f++;
				}
				else {
					// final sanity check - cull atoms in a corrupt upper surface
					var upperAtomsCorrect = true;
					// Every cluster atom must appear in a recessed face, and no recessed face may
					// repeat one from an earlier group.
					foreach (var atom in upperFaceAtoms) {
						var isUsedInFaces = false;
						foreach (var face1 in lowerFacesStep2) {
							if (face1.Contains(atom)) {
								isUsedInFaces = true;
								break;
							}
						}
						if (!isUsedInFaces) {
							upperAtomsCorrect = false;
							break;
						}
					}
					if (upperAtomsCorrect) {
						foreach (var lowerFace in lowerFacesStep2) {
							foreach (var upperFace in concaveFacesItem) {
								if (FaceIdenticalToFace(lowerFace,upperFace)) {
									upperAtomsCorrect = false;
									break;
								}
							}
						}
					}
					if (upperAtomsCorrect) {
						// Finds the next face after f that is outside the cluster, then removes
						// the cluster from faces and moves f to that face's new index, so the scan
						// continues from there.
						int otherFace = f;
						List<CMAtom> possibleNextFace;
						do {
							otherFace++;
							if (otherFace < faces.Count) {
								possibleNextFace = faces[otherFace];
							}
							else {
								possibleNextFace = null;
								edgesComplete = true;
								break;
							}
						}
						while (coplanarFaces.Contains(possibleNextFace));
						faces = faces.Where(atom => !coplanarFaces.Contains(atom)).ToList();
						if (possibleNextFace != null) {
							f = faces.IndexOf(possibleNextFace);
						}
						// Each accepted group and its perimeter edges are stored at matching
						// positions in the two lists.
						concaveFaces.Add(lowerFacesStep2);
						concaveFaceEdges.Add(edges);
						concaveFacesItem.AddRange(lowerFacesStep2);
					}
					else {
						f++;
					}
				}
			}
			// ConvexFaces holds the faces never absorbed into a group. The returned list is those
			// faces followed by every recessed face.
			ConvexFaces = new List<List<CMAtom>>();
			ConvexFaces.AddRange(faces);
			ConcaveFaceGroups = concaveFaces;
			ConcaveFaceEdges = concaveFaceEdges;
			faces.AddRange(concaveFacesItem);
			return faces;
		}
		
		// *** IsSolidStyle

		public static bool IsSolidStyle ( CMPolyStyle style )
		{
			// Styles drawn with filled faces; HasFrame, and so ContainsPoint, depend on this set.
			switch (style) {
				case CMPolyStyle.kPolyStyleSolidStriped:
				case CMPolyStyle.kPolyStyleSolid:
				case CMPolyStyle.kPolyStyleSolidShaded:
				case CMPolyStyle.kPolyStyleTranslucent:
				case CMPolyStyle.kPolyStyleTranslucentAtom:
				case CMPolyStyle.kPolyStyleTranslucentAtomSticks:
					return true;
			}
			return false;
		}
		
		// *** IsTranslucentStyle

		public static bool IsTranslucentStyle ( CMPolyStyle style )
		{
			// A subset of the solid styles.
			switch (style) {
				case CMPolyStyle.kPolyStyleTranslucent:
				case CMPolyStyle.kPolyStyleTranslucentAtom:
				case CMPolyStyle.kPolyStyleTranslucentAtomSticks:
					return true;
			}
			return false;
		}

		// *** IsBallOrStickStyle

		public static bool IsBallOrStickStyle ( CMPolyStyle style )
		{
			switch (style) {
				case CMPolyStyle.kPolyStyleAtom:
				case CMPolyStyle.kPolyStyleAtomSticks:
					return true;
			}
			return false;
		}

		#region ---------- DESCRIPTION

		string DescriptionForFace ( List<CMAtom> face )
		{
			// Labels are joined with a trailing space after each one, so a triangle gives three
			// labels and three spaces.
			var theString = "";
			foreach (var item in face) {
				theString += string.Format("{0} ", item.LabelForAtomOrSite());
			}
			return theString;
		}

		#endregion

		#region ---------- SIMPLE UTILITY

		// *** ApplyDefaults

		void ApplyDefaults ()
		{
			// Sets only the style fields; Color and PlotAtomAsEllipsoid keep whatever the creator
			// set.
			Style = kDefaultPolyhedronStyle;
			FrameStyle = kDefaultPolyhedronFrameStyle;
			FrameWidth = kDefaultPolyhedronFrameWidth;
			Translucency = kDefaultPolyhedronTranslucency;
			Reflectivity = kDefaultPolyhedronReflectivity;
		}

		#endregion

		#region ---------- FACE / VERTEX / EDGE CALCULATION

		// *** CalculateVerticesAndEdges

		void CalculateVerticesAndEdges ()
		{
			// All three become null when Faces is null or empty. AllEdges is the same list object
			// as Edges.
			Vertices = VertexArrayFromFaces();
			Edges = EdgeArrayFromFaces();
			AllEdges = Edges;
		}

		// *** VertexArrayFromFaces

		List<CMAtom> VertexArrayFromFaces ()
		{
			// A HashSet removes atoms shared between faces. HashSet enumeration order is
			// unspecified, so Vertices has no guaranteed order.
			if (Faces != null && Faces.Count > 0) {
				var atoms = new List<CMAtom>();
				foreach (var face in Faces) {
					foreach (var atom in face) {
						atoms.Add(atom);
					}
				}
				var atomSet = new HashSet<CMAtom>(atoms);
				return new List<CMAtom>(atomSet);
			}
			return null;
		}

		// *** ValidateStyle

		public void ValidateStyle ()
		{
			// In-place form of ValidatePolyStyle.
			Style = ValidatePolyStyle(Style);
		}

		// *** ValidatePolyStyle

		public static CMPolyStyle ValidatePolyStyle ( CMPolyStyle oldStyle )
		{
			// Maps older styles to their replacements: wire styles become stick styles and open
			// styles become translucent ones. Any other style passes through unchanged.
			switch (oldStyle) {
				case CMPolyStyle.kPolyStyleWires:
					return CMPolyStyle.kPolyStyleSticks;
				case CMPolyStyle.kPolyStyleAtomWires:
					return CMPolyStyle.kPolyStyleAtomSticks;
				case CMPolyStyle.kPolyStyleOpen:
					return CMPolyStyle.kPolyStyleTranslucent;
				case CMPolyStyle.kPolyStyleOpenAtom:
					return CMPolyStyle.kPolyStyleTranslucentAtom;
				case CMPolyStyle.kPolyStyleOpenAtomSticks:
					return CMPolyStyle.kPolyStyleTranslucentAtomSticks;
				default:
					return oldStyle;
			}
		}

		// public properties
		//! 'faces' component of polyhedron (list of lists of atoms)
		public List<List<List<CMAtom>>> ConcaveFaceGroups {get; set;}
		public List<List<CMAtom>> ConvexFaces {get; set;}
		//! 'edges' component of concave faces (list of lists of lists of atoms)
		public List<List<List<CMAtom>>> ConcaveFaceEdges {get; set;}
		//! list of edges required to plot each face in correct order (list of lists of atoms)
		public List<List<CMAtom>> AllEdges {get; private set;}
		//! 'faces' component of polyhedron (list of lists of atoms)
		public List<List<CMAtom>> Faces {get; private set;}
		//! 'edges' component of polyhedron (list of lists of atoms)
		public List<List<CMAtom>> Edges {get; private set;}
		//! 'vertices' component of polyhedron (list of atoms)
		public List<CMAtom> Vertices {get; private set;}
		//! width of the frame
		public double FrameWidth {get; set;}

		// *** Coordination

		public int Coordination {
			get {
				// Number of distinct vertex atoms, or 0 before faces exist.
				if (Vertices != null) return Vertices.Count;
				else return 0;
			}
		}

		// *** Selected

		public bool Selected {
			get {
				// Reads only the host atom, so a polyhedron without a host never reports itself as
				// selected.
				return HostAtom != null && HostAtom.Selected;
			}
			set {
				if (value) {
					Select();
				}
				else {
					Deselect();
				}
			}
		}

		// *** Select

		void Select ()
		{
			// Selects the host and every vertex, and needs Vertices to be non-null. Deselect
			// clears only the host, so vertex atoms stay selected.
			if (HostAtom != null) HostAtom.Selected = true;
			foreach (var atom in Vertices) {
				atom.Selected = true;
			}
		}

		// *** Deselect

		void Deselect ()
		{
			if (HostAtom != null) HostAtom.Selected = false;
		}

		// *** CalculateNormal

		bool CalculateNormal ( out CMVector faceNorm, CMAtom[] face )
		{
			// Needs at least three atoms. Keeps face[0] and face[1] and takes the first later atom
			// not collinear with them. Returns false with a zero vector when every atom is
			// collinear with the first two.
			var vertex0 = face[0];
			var vertex1 = face[1];
			var vertex2 = face[2];
			var colinear = true;
			var i = 2;
			while (i < face.Length) {
				vertex2 = face[i++];
				if (!CMVectorMath.PointsAreColinear(vertex0.OrthoCoordinates,vertex1.OrthoCoordinates,vertex2.OrthoCoordinates)) {
					colinear = false;
					break;
				}
			}
			if (colinear) {
				faceNorm = new CMVector(0,0,0);
				return false;
			}
			faceNorm = CMVectorMath.PlaneNormal(vertex0.OrthoCoordinates,vertex1.OrthoCoordinates,vertex2.OrthoCoordinates);
			return true;
		}

		// *** CalculateNormal

		bool CalculateNormal ( out CMVector faceNorm, CMAtom[] face, CMVector polyCentroid )
		{
			// Orients the normal to point away from polyCentroid. Returns true only when no flip
			// was needed; a flipped normal is still written to faceNorm, but the result is false,
			// as it is for collinear faces.
			var faceCentroid = CentroidForVertexAtoms(face);
			var testVect = CMVectorMath.SubtractVector(faceCentroid,polyCentroid);
			testVect = CMVectorMath.Normalize(testVect);
			if (CalculateNormal(out faceNorm,face)) {
				if (CMVectorMath.Dot(testVect,faceNorm) > 0.0) {
					return true;
				}
				faceNorm = CMVectorMath.CopyWithScale(faceNorm,-1.0);
			}
			return false;
		}

		// *** EdgeArrayFromFaces

		List<List<CMAtom>> EdgeArrayFromFaces ()
		{
			// Each face yields its ring of edges, including the closing one. Later copies of an
			// edge, in either direction, are then removed, so a cube's 24 face edges become 12 and
			// each kept edge has the direction of its first occurrence. Returns null when there
			// are no faces.
			if (Faces != null && Faces.Count > 0) {
				var edges = new List<List<CMAtom>>();
				foreach (var face in Faces) {
					var count = face.Count;
					for (var n = 0; n < count; n++) {
						var i2 = n + 1;
						if (i2 == count) i2 = 0;
						var edge = new List<CMAtom>();
						edge.Add(face[n]);
						edge.Add(face[i2]);
						edges.Add(edge);
					}
				}
				// remove duplicates
				var j = 0;
				for (; j < edges.Count - 1; j++) {
					var edge = edges[j];
					var k = j + 1;
					for (; k < edges.Count; k++) {
						var otherEdge = edges[k];
						if (otherEdge.Contains(edge[0]) && otherEdge.Contains(edge[1])) {
							edges.Remove(otherEdge);
							k--;
						}
					}
				}
				return new List<List<CMAtom>>(edges);
			}
			else {
				return null;
			}
		}

		// *** FaceWithIndices

		List<CMAtom> FaceWithIndices ( CMFaceIndicesRec faceIndices, List<CMAtom> atoms )
		{
			// Null for a missing record, an empty index list or a null atom; otherwise the atoms
			// in index order.
			if (faceIndices == null || faceIndices.Indices.Length == 0) return null;
			var face = new List<CMAtom>(faceIndices.Indices.Length);
			var numIndices = faceIndices.Indices.Length;
			for (var i = 0; i < numIndices; i++) {
				var atom = atoms[faceIndices.Indices[i]];
				if (atom == null) return null;
				face.Add(atom);
			}
			return face;
		}

		// *** CentroidForVertexAtoms

		public static CMVector CentroidForVertexAtoms ( CMAtom[] vertexAtoms )
		{
			// Plain average of OrthoCoordinates; needs a non-empty array.
			var centroid = new CMVector(0.0,0.0,0.0);
			foreach (var atom in vertexAtoms) {
				centroid = CMVectorMath.Add(centroid,atom.OrthoCoordinates);
			}
			centroid = CMVectorMath.Divide(centroid,vertexAtoms.Length);
			return centroid;
		}

		// *** FracCentroidForVertexAtoms

		static CMVector FracCentroidForVertexAtoms ( CMAtom[] vertexAtoms )
		{
			// The same average over FracCoordinates, using a reciprocal scale.
			var centroid = new CMVector(0.0,0.0,0.0);
			foreach (var atom in vertexAtoms) {
				centroid = CMVectorMath.Add(centroid,atom.FracCoordinates);
			}
			centroid = CMVectorMath.CopyWithScale(centroid,1.0/vertexAtoms.Length);
			return centroid;
		}

		// *** IsEdgeSharedBetweenFaces

		bool IsEdgeSharedBetweenFaces ( List<CMAtom> face1, List<CMAtom> face2 )
		{
			// True when any edge of face1 matches an edge of face2 in either direction.
			var edges1 =EdgeArrayForFace(face1);
			var edges2 = EdgeArrayForFace(face2);
			foreach (var edge1 in edges1) {
				var atom11 = edge1[0];
				var atom12= edge1[1];
				foreach (var edge2 in edges2) {
					var atom21 = edge2[0];
					var atom22 = edge2[1];
					if ((atom11 == atom21 && atom12 == atom22) || (atom11 == atom22 && atom12 == atom21)) {
						return true;
					}
				}
			}
			return false;
		}

		// *** FaceIdenticalToFace

		public bool FaceIdenticalToFace ( List<CMAtom> face, List<CMAtom> otherFace )
		{
			// Same size, and every atom of face is found in otherFace; ring order and direction
			// are ignored.
			if (face.Count != otherFace.Count) return false;
			return face.All(atom => otherFace.Contains(atom));
		}

		// *** FindEdge

		public bool FindEdge ( List<CMAtom> edge, List<CMAtom> face )
		{
			// True when both atoms of edge are consecutive in face, in either order, including
			// across the closing edge.
			var edges = EdgeArrayForFace(face);
			foreach (var atoms in edges) {
				var atom1 = atoms[0];
				var atom2 = atoms[1];
				if (edge.Contains(atom1) && edge.Contains(atom2)) return true;
			}
			return false;
		}

		// *** FindPoint

		public bool FindPoint ( CMVector point, List<CMAtom> face )
		{
			// Fans triangles from the first vertex over consecutive pairs and reports a hit in any
			// of them.
			var points = face.Select(atom => atom.OrthoCoordinates).ToList();
			int numPoints = face.Count;
			for (int i = numPoints - 1, j = 0; j < i; j++) {
				if (CMVectorMath.PointLiesInTriangle(point,points[0],points[j],points[j + 1])) return true;
			}
			return false;
		}

		#endregion

		#region ---------- VERTEX / FACE CALCULATIONS

		// *** MaskAtoms

		List<CMAtom> MaskAtoms ()
		{
			// Keeps vertices whose XY projection lies outside every face that does not contain
			// them, then orders the kept atoms by bearing around their own centroid, giving an
			// outline order. Needs Faces and Vertices non-null and at least one kept atom.
			var thePoints = new Point[Vertices.Count];
			var maskedAtoms = new List<CMAtom>();
			foreach (var atom in Vertices) {
				var include = true;
				var pt = new Point(atom.OrthoCoordinates.X,atom.OrthoCoordinates.Y);
				foreach (var face in Faces) {
					if (face.Contains(atom)) continue;
					var i = 0;
					foreach (var atom2 in face) {
						thePoints[i++] = new Point(atom2.OrthoCoordinates.X,atom2.OrthoCoordinates.Y);
					}
					if (CMVectorMath.PolygonContainsPoint(thePoints,pt)) {
						include = false;
						break;
					}
				}
				if (include) {
					maskedAtoms.Add(atom);
				}
			}
			var centroid = new CMVector(0,0,0);
			foreach (var atom in maskedAtoms) {
				centroid = CMVectorMath.Add(centroid,atom.OrthoCoordinates);
			}
			centroid = CMVectorMath.Divide(centroid,maskedAtoms.Count);
			var distances = maskedAtoms.Select(atom => Tuple.Create(atom,CMVectorMath.Bearing(CMVectorMath.SubtractVector(atom.OrthoCoordinates,centroid)))).ToList();
			distances = distances.OrderBy(item => item.Item2).ToList();
			var orderedAtoms = distances.Select(item => item.Item1).ToList();
			return orderedAtoms;
		}

		// *** AreaForFace

		double AreaForFace ( List<CMAtom> face )
		{
			// Fan triangulation from the first vertex, exact for a planar convex face in ring
			// order. A unit square gives two triangles of 0.5, for an area of 1.0. Faces under
			// three atoms give 0.
			var totalArea = 0.0;
			if (face.Count > 2) {
				var vect1 = face.First().OrthoCoordinates;
				var upperBound = face.Count - 1;
				for (var n = 1; n < upperBound; n++) {
					var vect2 = face[n].OrthoCoordinates;
					var vect3 = face[n + 1].OrthoCoordinates;
					totalArea += CMVectorMath.TriangleArea(vect2,vect3,vect1);
				}
			}
			return totalArea;
		}

		// *** VerticesAreCoplanar

		bool VerticesAreCoplanar ( List<CMAtom> vertices, double tolerance )
		{
			// Up to three atoms always count as coplanar. Otherwise every atom must lie within
			// tolerance of the best-fit plane through the centroid, so one atom 0.2 off fails a
			// tolerance of 0.1 even if the rest are exact.
			if (vertices == null) return false;
			var numVertices = vertices.Count;
			if (numVertices <= 3) return true;
			var points = new List<CMVector>(vertices.Count);
			foreach (var atom in vertices) {
				points.Add(atom.OrthoCoordinates.Clone());
			}
			int i;
			double worstFitDev = 0d;
			var centroid = CMVectorMath.CentroidForPoints(points.ToList());
			var normal = CMVectorMath.BestFitPlaneThroughPoints(points,ref worstFitDev);
			var coplanar = true;
			for (i = 0; i < numVertices; i++) {
				var dist = CMVectorMath.SignedDistanceToPlane(points[i],centroid,normal);
				if (Math.Abs(dist) > tolerance) {
					coplanar = false;
					break;
				}
			}
			return coplanar;
		}

		/// <summary>
		/// Normal-based test with no tolerance argument: the planes through the first two atoms and
		/// each later non-collinear atom must all be parallel.
		/// </summary>
		bool OLD_VerticesAreCoplanar ( List<CMAtom> vertices )
		{
			// check
			if (vertices == null) return false;
			var numVertices = vertices.Count;
			if (numVertices <= 3) return true;
			var atom0 = vertices.First();
			var atom1 = vertices[1];
			var normal = new CMVector();
			int v;
			var normalIdentified = false;
			for (v = 2; v < numVertices; v++) {
				var atom2 = vertices[v];
				if (CMVectorMath.PointsAreColinear(atom0.OrthoCoordinates,atom1.OrthoCoordinates,atom2.OrthoCoordinates)) continue;
				var newNormal = CMVectorMath.PlaneNormal(atom0.OrthoCoordinates,atom1.OrthoCoordinates,atom2.OrthoCoordinates);
				if (normalIdentified) {
					if (!CMVectorMath.VectorsAreParallel(newNormal,normal)) return false;
				}
				else {
					normal = newNormal;
					normalIdentified = true;
				}
			}
			return true;
		}

		// *** EdgeArrayForFace

		List<List<CMAtom>> EdgeArrayForFace ( List<CMAtom> face )
		{
			// One edge per atom, the last closing back to the first. A single atom gives an edge
			// from the atom to itself, and null or empty input gives null.
			if (face == null || face.Count == 0) return null;
			var numAtoms = face.Count;
			var edges = new List<List<CMAtom>>(numAtoms);
			for (var i = 0; i < numAtoms; i++) {
				var atom1 = face[i];
				var i2 = i + 1;
				if (i2 >= numAtoms) i2 = 0;
				var atom2 = face[i2];
				var edge = new List<CMAtom>{atom1,atom2};
				edges.Add(edge);
			}
			return edges;
		}

		// *** AverageEdgeLengthForFace

		double AverageEdgeLengthForFace ( List<CMAtom> theFace )
		{
			// Sum of edge lengths divided by 3, which is the mean only for a triangle.
			var edges = EdgeArrayForFace(theFace);
			var averageEdgeLength = 0.0;
			foreach (var edge in edges) {
				var atom1 = edge[0];
				var atom2 = edge[1];
				averageEdgeLength += CMVectorMath.VectorDistance(atom1.OrthoCoordinates,atom2.OrthoCoordinates);
			}
			averageEdgeLength /= 3;
			return averageEdgeLength;
		}

		// *** FrameContainsPoint

		bool FrameContainsPoint ( Point point )
		{
			// Hit test on the X and Y of OrthoCoordinates, fanning each face from its first
			// vertex; Z is ignored.
			foreach (var face in Faces) {
				var faceCount = face.Count;
				var points = face.Select(atom => new Point(atom.OrthoCoordinates.X,atom.OrthoCoordinates.Y)).ToArray();
				for (var i = 2; i < faceCount; i++) {
					if (CMVectorMath.PointLiesInTriangle(point,points.First(),points[i - 1],points[i])) {
						return true;
					}
				}
			}
			return false;
		}

		// *** HasFrame

		bool HasFrame ()
		{
			return IsSolidStyle(Style);
		}

		// *** IsConcave

		public bool IsConcave ()
		{
			// True whenever ConcaveFaceGroups is non-null, including when it is an empty list.
			return ConcaveFaceGroups != null;
		}

		#endregion

		#region ---------- EDGE/FACE MANIPULATION

		// return all edges unique to only one face
		// when all edges are complete, polyhedron is correct

		// *** ContainsPoint

		public bool ContainsPoint ( Point pt )
		{
			// Styles with filled faces test the faces, and atom and blank styles never report a
			// hit. Every other style defers to the host atom, which must then be non-null.
			if (HasFrame()) {
				return FrameContainsPoint(pt);
			}
			else if (Style == CMPolyStyle.kPolyStyleAtom || Style == CMPolyStyle.kPolyStyleBlank) {
				return false;
			}
			return HostAtom.ContainsPoint(pt);
		}

		// *** UnsharedEdgesForFaces

		List<List<CMAtom>> UnsharedEdgesForFaces ( List<List<CMAtom>> theFaces )
		{
			// Collects each edge that no other face in theFaces contains. An empty result means
			// the faces close up.
			var unsharedEdges = new List<List<CMAtom>>();
			for (var i = 0; i < theFaces.Count; i++) {
				var face = theFaces[i];
				var edges = EdgeArrayForFace(face);
				foreach (var edge in edges) {
					var found = false;
					for (var j = 0; j < theFaces.Count; j++) {
						if (j == i) continue;
						var otherFace = theFaces[j];
						if (FindEdge(edge,otherFace)) {
							found = true;
							break;
						}
					}
					if (!found) unsharedEdges.Add(edge);
				}
			}
			return unsharedEdges;
		}

		// *** UnsharedEdgesForFacesCluster

		List<List<CMAtom>> UnsharedEdgesForFacesCluster ( List<List<CMAtom>> faceCluster )
		{
			// Runs the same unshared-edge scan, comparing faces by reference, then chains the
			// edges into a perimeter; each next edge is flipped if needed to start where the
			// previous one ended. If the chain cannot continue, only the edges not yet chained are
			// returned, not the partial perimeter.
			var unsharedEdges = new List<List<CMAtom>>();
			// sanity check should suppress this redundancy check
			foreach (var face in faceCluster) {
				var edges = EdgeArrayForFace(face);
				foreach (var edge in edges) {
					var found = false;
					foreach (var otherFace in faceCluster) {
						if (otherFace == face) continue;
						if (FindEdge(edge,otherFace)) {
							found = true;
							break;
						}
					}
					if (!found) unsharedEdges.Add(edge);
				}
			}
			if (unsharedEdges.Count == 0) return unsharedEdges;
			// trace a path around the perimeter
			var firstEdge = unsharedEdges.First();
			var sortedEdges = new List<List<CMAtom>>{firstEdge};
			unsharedEdges.Remove(firstEdge);
			while (unsharedEdges.Count > 0) {
				var currentEdge = sortedEdges.Last();
				var currentAtom2 = currentEdge.Last();
				var matchFound = false;
				for (var n = 0; n < unsharedEdges.Count; n++) {
					var otherEdge = unsharedEdges[n];
					var currentIndex = otherEdge.IndexOf(currentAtom2);
					if (currentIndex >= 0) {
						// net atom in edge is first atom
						matchFound = true;
						List<CMAtom> orderedEdge;
						if (otherEdge.IndexOf(currentAtom2) == 0) {
							orderedEdge = otherEdge;
						}
							// must be reversed
						else {
							var firstAtom = otherEdge[0];
							orderedEdge = new List<CMAtom>{currentAtom2,firstAtom};
						}
						sortedEdges.Add(orderedEdge);
						unsharedEdges.Remove(otherEdge);
						break;
					}
				}
				if (!matchFound) {
					return unsharedEdges;
				}
			}
			return sortedEdges;
		}

		#endregion

		#region ---------- VERTEX / FACE SORTING

		// sort vertices into clockwise order by polar coordinates with respect to centroid and
		// a mutually-exclusively centroidal vector

		// *** SortVerticesForFace

		void SortVerticesForFace ( List<CMAtom> mFaceVertices )
		{
			// Orders a face's atoms in place, so any list sharing this object sees the change.
			// Angles are measured around the face centroid from the first atom, which stays first;
			// atoms on the far side of the cross product of the normal and that atom's direction
			// map to 180–360 degrees. For A, C, B, D at 0, 180, 90 and 270 degrees the result is
			// A, B, C, D. Faces of three or fewer atoms, and collinear faces, are left unchanged.
			if (mFaceVertices == null || mFaceVertices.Count == 0) {
				Console.WriteLine("Invalid polyhedral face detected at SortVerticesForFace");
				return;
			}
			var numAtoms = mFaceVertices.Count;
			if (numAtoms <= 3) return;
			var angles = new double[numAtoms];
			var atomOrder = new int[numAtoms];
			var centroid = CentroidForVertexAtoms(mFaceVertices.ToArray());
			var normal = new CMVector();
			if (!CalculateNormal(out normal,mFaceVertices.ToArray())) {
				Console.WriteLine("Error sorting face vertices: all vertices are colinear!");
				return;
			}
			var firstVertextAtom = mFaceVertices.First();
			var firstVertexPos = firstVertextAtom.OrthoCoordinates;
			var firstVert = CMVectorMath.SubtractVector(firstVertexPos,centroid);
			// something odd - zero de-beffing
			for (var i = 0; i < numAtoms; i++) {
				angles[i] = 0.0;
				atomOrder[i] = i;
			}
			var crossProduct = CMVectorMath.Cross(normal,firstVert);
			for (var i = 1; i < numAtoms; i++) {
				var atom = mFaceVertices[i];
				var vertexPos = atom.OrthoCoordinates;
				var vect = CMVectorMath.SubtractVector(vertexPos,centroid);
				var included = CMVectorMath.IncludedAngle(firstVert,vect);
				var ptOnSide = CMVectorMath.Dot(crossProduct,vect);
				if (ptOnSide < 0.0) {
					included = 360.0 - included;
				}
				angles[i] = included;
			}
			// presorting phase: removes duplicate reference error
			var done = 1;
			// Bubble sort over positions 1 to n-1, repeated until a pass makes no swap; angles and
			// atomOrder swap together.
			while (done > 0) {
				done = 0;
				for (var i = 1; i < numAtoms - 1; i++) {
					if (angles[i] > angles[i + 1]) {
						var tmp = angles[i];
						angles[i] = angles[i + 1];
						angles[i + 1] = tmp;
						var tmp2 = atomOrder[i];
						atomOrder[i] = atomOrder[i + 1];
						atomOrder[i+1] = tmp2;
						done++;
					}
				}
			}
			// sorting phase
			var originalFace = new List<CMAtom>(mFaceVertices);
			mFaceVertices.Clear();
			for (var i = 0; i < numAtoms; i++) {
				var j = atomOrder[i];
				var atom = originalFace[j];
				mFaceVertices.Add(atom);
			}
		}

		// *** FoundThreeAtomsSharedBetweenFace

		bool FoundThreeAtomsSharedBetweenFace ( List<CMAtom> face1, List<CMAtom> face2 )
		{
			var sharedCount = 0;
			foreach (var atom in face1) {
				if (face2.Contains(atom)) {
					sharedCount++;
				}
			}
			return sharedCount > 2;
		}

		// *** MergeFace

		List<CMAtom> MergeFace ( List<CMAtom> face1, List<CMAtom> face2 )
		{
			// Keeps face1's order and appends the new atoms of face2, so the result needs
			// re-sorting.
			var atoms = face1.ToList();
			foreach (var atom in face2) {
				if (atoms.Contains(atom)) continue;
				atoms.Add(atom);
			}
			return atoms;
		}

		// *** GenerateFaceNormals

		void GenerateFaceNormals ( CMVector[] faceNormals, CMVector[] tetraVert )
		{
			// Builds normals for faces ABC, ABD, ACD and BCD, each flipped so the tetrahedron
			// centroid has non-negative distance. ExternalVerticesForInputVertices relies on this
			// to treat a point as inside when all four distances are positive.
			var centroid = new CMVector();
			double distance;
			var vertA = tetraVert[0];
			var vertB = tetraVert[1];
			var vertC = tetraVert[2];
			var vertD = tetraVert[3];
			centroid.X = 0.25*(vertA.X + vertB.X + vertC.X + vertD.X);
			centroid.Y = 0.25*(vertA.Y + vertB.Y + vertC.Y + vertD.Y);
			centroid.Z = 0.25*(vertA.Z + vertB.Z + vertC.Z + vertD.Z);
			faceNormals[0] = CMVectorMath.PlaneNormal(vertA,vertB,vertC);
			distance = CMVectorMath.DistanceFromPointToPlane(centroid,vertA,faceNormals[0]);
			if (distance < 0.0) faceNormals[0] = CMVectorMath.CopyWithScale(faceNormals[0],-1.0);
			faceNormals[1] = CMVectorMath.PlaneNormal(vertA,vertB,vertD);
			distance = CMVectorMath.DistanceFromPointToPlane(centroid,vertA,faceNormals[1]);
			if (distance < 0.0) faceNormals[1] = CMVectorMath.CopyWithScale(faceNormals[1],-1.0);
			faceNormals[2] = CMVectorMath.PlaneNormal(vertA,vertC,vertD);
			distance = CMVectorMath.DistanceFromPointToPlane(centroid,vertA,faceNormals[2]);
			if (distance < 0.0) faceNormals[2] = CMVectorMath.CopyWithScale(faceNormals[2],-1.0);
			faceNormals[3] = CMVectorMath.PlaneNormal(vertB,vertC,vertD);
			distance = CMVectorMath.DistanceFromPointToPlane(centroid,vertB,faceNormals[3]);
			if (distance < 0.0) faceNormals[3] = CMVectorMath.CopyWithScale(faceNormals[3],-1.0);
		}

		// *** GenerateExternalTriangularFace

		bool GenerateExternalTriangularFace ( int v1, int v2, int v3, CMPolyhedronSearchRec searchRec )
		{
			// Same side test as GenerateExternalFace, but for a bare triangle: points within 0.001
			// of the plane are ignored rather than added to the face.
			if (searchRec == null) return false;
			var points = searchRec.Points;
			var planeNormal = CMVectorMath.PlaneNormal(points[v1],points[v2],points[v3]);
			var centroidVector = CMVectorMath.SubtractVector(points[v1],searchRec.Centroid);
			var distanceToCentroid = CMVectorMath.Dot(centroidVector,planeNormal);
			if (Math.Abs(distanceToCentroid) < kMinDistancePlaneToCentroid) return false;
			var numPoints = points.Count();
			for (var i = 0; i < numPoints; i++) {
				if (i == v1 || i == v2 || i == v3) continue;
				// get dist to plane and whether the point will be on the same side
				var distance = CMVectorMath.SignedDistanceToPlane(points[i],points[v1],planeNormal);
				if (Math.Abs(distance) > kMinDistancePlaneToCentroid) {
					// if it's on an opposite side, then this isn't an outer plane - drop it
					if (distanceToCentroid * distance < 0.0) {
						return false;
					}
				}
			}
			return true;
		}

		// *** FindOverlapBetweenFace

		// if two faces are coplanar, but do not share the same vertices, find out if they overlap

		bool FindOverlapBetweenFace ( List<CMAtom> face1, List<CMAtom> face2 )
		{
			// find common atoms / vertices between faces
			var sharedAtoms = new List<CMAtom>();
			// Faces with no atom in common are never reported as overlapping, and three or more
			// shared atoms always count as overlap. With exactly two shared atoms, the edge
			// joining them is removed from both faces before the remaining edges are tested for
			// crossing, so that shared edge alone does not count.
			foreach (var atom in face1) {
				if (face2.Contains(atom)) {
					sharedAtoms.Add(atom);
				}
			}
			// more than 2 not relevant
			if (sharedAtoms.Count > 2) return true;
			if (sharedAtoms.Count > 0) {
				var face1Edges = EdgeArrayForFace(face1);
				var face2Edges = EdgeArrayForFace(face2);
				// if a common edge, remove these atoms from consideration
				if (sharedAtoms.Count == 2) {
					var atom1 = sharedAtoms.First();
					var atom2 = sharedAtoms.Last();
					var newFace1Edges = new List<List<CMAtom>>();
					foreach (var edge in face1Edges) {
						if (edge.Contains(atom1) && edge.Contains(atom2)) continue;
						newFace1Edges.Add(edge);
					}
					var newFace2Edges = new List<List<CMAtom>>();
					foreach (var edge in face2Edges) {
						if (edge.Contains(atom1) && edge.Contains(atom2)) continue;
						newFace2Edges.Add(edge);
					}
					face1Edges = newFace1Edges.ToList();
					face2Edges = newFace2Edges.ToList();
				}
				foreach (var edge2 in face2Edges) {
					var atom21 = edge2.First();
					var atom22 = edge2.Last();
					var coords21 = atom21.OrthoCoordinates;
					var coords22 = atom22.OrthoCoordinates;
					foreach (var edge1 in face1Edges) {
						var atom11 = edge1.First();
						var atom12 = edge1.Last();
						var coords11 = atom11.OrthoCoordinates;
						var coords12 = atom12.OrthoCoordinates;
						if (CMVectorMath.LineSegmentsIntersect(coords11,coords12,coords21,coords22)) {
							return true;
						}
					}
				}
			}

			return false;
		}

		#endregion

		public double ZOrthoCoordinate ()
		{
			// Z of the vertex centroid; needs Vertices.
			return Centroid().Z;
		}

		public CMVector Centroid ()
		{
			// Needs Vertices non-null. It averages the vertices only, not the host atom.
			return CentroidForVertexAtoms(Vertices.ToArray());
		}

		public CMVector FracCentroid ()
		{
			return FracCentroidForVertexAtoms(Vertices.ToArray());
		}

		#region ---------- ICriticalResource

		// *** IsVisible

		public bool IsVisible ()
		{
			return Visible;
		}		

		// *** Visible

		public bool Visible {
			get {
				// A hidden host hides the polyhedron. For atom, atom-with-sticks and sticks styles
				// only the host counts; any other style also needs every vertex to be visible.
				if (HostAtom != null && !HostAtom.Visible) return false;
				switch (Style) {
					case CMPolyStyle.kPolyStyleAtom:
					case CMPolyStyle.kPolyStyleAtomSticks:
					case CMPolyStyle.kPolyStyleSticks:
						break;
					default:
						if (Vertices != null) {
							foreach (var atom in Vertices) {
								if (!atom.Visible) return false;
							}
						}
						break;
					}
				return true;
			}
		}

		public bool AllAtomsVisible {
			get {
				// Like Visible, but checks every atom regardless of style.
				if (HostAtom != null) {
					if (!HostAtom.Visible) return false;
				}
				if (Vertices != null) {
					foreach (var atom in Vertices) {
						if (!atom.Visible) return false;
					}
				}
				return true;
			}
		}


		#endregion

		#region ---------- CALCS

		// *** Volume

		public double Volume ()
		{
			// NB: result of bogus shape is positive - OK for calculating proportion of structure filled with polyhedra
			if (Faces == null || Vertices == null) return 0.0;
			// Sums pyramids from the vertex centroid to each face. Each base is the face's fan
			// area from its first atom, and each height is that atom's distance from the centroid
			// along the normal of the first fan triangle. With a unit normal, a unit cube gives
			// six pyramids of 1 × 0.5 / 3, totalling 1.0. Fewer than four faces, or any face under
			// three atoms, gives 0.
			if (Faces.Count < 4) return 0.0;
			var centroid = CentroidForVertexAtoms(Vertices.ToArray());
			var totalVolume = 0.0;
			foreach (var face in Faces) {
				// for each face, calculate area
				var numAtoms = face.Count;
				if (numAtoms < 3) return 0.0;	// not a plane
				var firstAtom = face[0];
				var vertex1 = firstAtom.OrthoCoordinates;
				var secondAtom = face[1];
				var vertex2 = secondAtom.OrthoCoordinates;
				CMVector thirdVertex;
				var faceNormal = new CMVector();
				var faceArea = 0.0;
				for (var i = 2; i < numAtoms; i++) {
					var faceAtom = face[i];
					thirdVertex = faceAtom.OrthoCoordinates;
					faceArea += CMVectorMath.TriangleArea(vertex1,vertex2,thirdVertex);
					if (i == 2) faceNormal = CMVectorMath.PlaneNormal(vertex1,vertex2,thirdVertex);
					vertex2 = thirdVertex;
				}
				var distFromCentroidVector = CMVectorMath.SubtractVector(vertex1,centroid);
				var perpendicularDistance = CMVectorMath.Dot(distFromCentroidVector,faceNormal);
				totalVolume += Math.Abs(perpendicularDistance)*faceArea/3.0;
			}
			return totalVolume;
		}

		// Summarize Faces

		// ***  CountsOfFacesByVertices

		public Dictionary<string,int> CountsOfFacesByVertices ()
		{
			var counts = new Dictionary<string,int>();
			if (Faces != null) {
				foreach (var face in Faces) {
					// The key is the vertex count as invariant text, so an octahedron gives one
					// entry, "3", with count 8.
					var faceKey = string.Format(CultureInfo.InvariantCulture,"{0}",face.Count);
					var faceCount = 0;
					int count;
					if (counts.TryGetValue(faceKey,out count)) {
						faceCount = count;
					}
					faceCount++;
					counts[faceKey] = faceCount;
				}
			}
			return counts;
		}

		// *** FaceSummaryAsTaggedString

		public string FaceSummaryAsTaggedString ()
		{
			var summary = "[";
			var dict = CountsOfFacesByVertices();
			// Keys are sorted as numbers so "10" follows "9". An octahedron gives
			// [3<super>8</super>].
			var sortedKeys = dict.Keys.OrderBy(k => Convert.ToInt32(k));
			foreach (var key in sortedKeys) {
				summary += string.Format(CultureInfo.InvariantCulture,"{0}<super>{1}</super>",key,dict[key]);
			}
			summary += "]";
			return summary;
		}

		// *** FaceSummaryAsString

		public string FaceSummaryAsString ()
		{
			var summary = "";
			var dict = CountsOfFacesByVertices();
			// An octahedron gives "8 x 3-vertex faces", with parts joined by commas. No faces
			// gives an empty string.
			var sortedKeys = dict.Keys.OrderBy(k => Convert.ToInt32(k)).ToList();
			for (var i = 0; i < sortedKeys.Count; i++) {
				var key = sortedKeys[i];
				var count = dict[key];
				var numVertices = Convert.ToInt32(key);
				if (count > 1) summary += string.Format(CultureInfo.InvariantCulture,"{0} x {1}-vertex faces",count,numVertices);
				else summary += string.Format(CultureInfo.InvariantCulture,"1 x {0}-vertex face",numVertices);
				if (i < sortedKeys.Count - 1) summary += ", ";
			}
			return summary;
		}

		// *** DistortionIndexTX
		
		public double DistortionIndexTX ()
		{
			// Mean absolute deviation of host-to-vertex distances, divided by their mean; the
			// count used is the number of vertices. Distances 2.0, 2.0, 2.2 and 1.8 have mean 2.0
			// and deviations totalling 0.4, so the index is 0.4 / (4 × 2.0) = 0.05. Needs HostAtom
			// and Vertices.
			var faceCount = Vertices.Count;
			var distances = new double[faceCount];
			var index = 0;
			var avDistance = 0.0;
			foreach (var neighbour in Vertices) {
				var atomDistance = CMVectorMath.VectorDistance(HostAtom.OrthoCoordinates,neighbour.OrthoCoordinates);
				distances[index++] = atomDistance;
				avDistance += atomDistance;
			}
			avDistance /= 1.0 * faceCount;
			var devIndex = 0.0;
			index = 0;
			for (; index < faceCount; index++) {
				devIndex += Math.Abs(distances[index] - avDistance);
			}
			devIndex /= faceCount * avDistance;
			return devIndex;
		}

		// *** DistortionIndexXTX
		
		public double DistortionIndexXTX()
		{
			// Same measure over the angle each edge subtends at the host atom, in the units
			// IncludedAngle returns.
			var edgeCount = Edges.Count;
			var angles = new double[edgeCount];
			var avAngle = 0.0;
			var index = 0;
			foreach (var edge in Edges) {
				var atom1 = edge[0];
				var atom2 = edge[1];
				var distFromCentre1 = CMVectorMath.SubtractVector(atom1.OrthoCoordinates,HostAtom.OrthoCoordinates);
				var distFromCentre2 = CMVectorMath.SubtractVector(atom2.OrthoCoordinates,HostAtom.OrthoCoordinates);
				var angle = CMVectorMath.IncludedAngle(distFromCentre1,distFromCentre2);
				avAngle += angle;
				angles[index++] = angle;
			}
			avAngle /= edgeCount*1.0;
			var devIndex = 0.0;
			index = 0;
			for (; index < edgeCount; index++) {
				devIndex += Math.Abs(angles[index] - avAngle);
			}
			devIndex /= edgeCount*avAngle;
			return devIndex;
		}

		// *** DistortionIndexXX
		
		public double DistortionIndexXX ()
		{
			// distortion = 1/N * total(abs(atom-mag-av/av)).  The mag of each bond is measured instead of the angle to the central atom
			var edgeCount = Edges.Count;
			// Edges come from Edges, where each edge appears only once.
			var distances = new double[edgeCount];
			var avDistance = 0.0;
			var index = 0;
			foreach (var edge in Edges) {
				var atom1 = edge[0];
				var atom2 = edge[1];
				var distance = CMVectorMath.VectorDistance(atom1.OrthoCoordinates,atom2.OrthoCoordinates);
				avDistance += distance;
				distances[index++] = distance;
			}
			avDistance /= 1.0 * edgeCount;
			var devIndex = 0.0;
			index = 0;
			for (; index < edgeCount; index++) {
				devIndex += Math.Abs(distances[index] - avDistance);
			}
			devIndex /= edgeCount*avDistance;
			return devIndex;
		}

		// *** SymbolsForVertexAtoms

		public List<string> SymbolsForVertexAtoms ()
		{
			// Distinct element symbols, in order of first appearance among Vertices.
			var set = new List<string>();
			foreach (var atom in Vertices) {
				var symbol = atom.PrincipalElementSymbol();
				var found = false;
				foreach (var oldSymbol in set) {
					if (oldSymbol.Equals(symbol)) {
						found =  true;
						break;
					}
				}
				if (!found) {
					set.Add(symbol);
				}
			}
			return set;
		}

		#endregion

		#region ---------- ATOM / POLYHEDRA ORDERING

		//! Compares two polyhedra according to the AtomID of their host atom

		public static int CompareByHostAtom ( CMPolyhedron polyhedra1, CMPolyhedron otherPoly )
		{
			// Ascending AtomID, in the form List.Sort expects; needs both hosts non-null.
			if (otherPoly.HostAtom.AtomID > polyhedra1.HostAtom.AtomID) {
				return -1;
			}
			else if (otherPoly.HostAtom.AtomID < polyhedra1.HostAtom.AtomID) {
				return 1;
			}
			return 0;
		}

		#endregion

		// *** Clone

		public CMPolyhedron Clone ()
		{
			// Faces and the three concave lists are shared with the source, not copied, so editing
			// one of those lists in place affects both. UpdateAtomReferencesWithMapTable avoids
			// this by building new lists. Vertices and Edges are rebuilt from the shared faces.
			var newInst = new CMPolyhedron();
			newInst.HostAtom = HostAtom;
			newInst.Faces = Faces;
			newInst.Style = Style;
			newInst.FrameStyle = FrameStyle;
			newInst.Translucency = Translucency;
			newInst.Color = Color.Clone();
			newInst.Reflectivity = Reflectivity;
			newInst.FrameWidth = FrameWidth;
			newInst.PlotAtomAsEllipsoid = PlotAtomAsEllipsoid;
			newInst.ConcaveFaceGroups = ConcaveFaceGroups;
			newInst.ConcaveFaceEdges = ConcaveFaceEdges;
			newInst.ConvexFaces = ConvexFaces;
			newInst.CalculateVerticesAndEdges();
			return newInst;
		}

	#region ---------- Private

		// sorting - polyhedral vertices
		private class CMPolyhedronSearchRec

		{
			/// <summary>
			/// Point order matches the vertex list, so index i is atom i.
			/// </summary>
			public CMVector[] Points;
			public CMVector Centroid;
			public int numPoints {get;set;}

			public CMPolyhedronSearchRec ( List<CMAtom> vertices )
			{
				Points = vertices.Select(atom => atom.OrthoCoordinates).ToArray();
				Centroid = CMVectorMath.CentroidForVectors(Points.ToList());
			}
		}

		// used to identify individual faces
		private class CMFaceIndicesRec

		{
			public int[] Indices;
		}

		// used to determine nearest ligands with an outer face
		private class CMLigand

		{
			/// <summary>
			/// AtomIndex points into the original ligand array and Distance is measured from the
			/// ligand centroid. IsExternal is cleared once the ligand is found inside a
			/// tetrahedron.
			/// </summary>
			public int AtomIndex;
			public bool IsExternal;
			public double Distance;

			public CMLigand ( int index, bool external, double distance )
			{
				AtomIndex = index;
				IsExternal = external;
				Distance = distance;
			}
		}
		
		// calculate the surface area of a face

		private class  CMFaceAreaRec 

		{
			/// <summary>
			/// The index into externalFaces is kept so faces can be reordered by area.
			/// </summary>
			public int FaceIndex;
			public double SurfaceArea;
		}

	#endregion

#region ---------- Red/Blue Stereo Utilities

	CMColor SaveColor;

	public void OptimizeForRedBlueStereo ( bool useGreyscale )
	{
		// OptimizeForRedBlueStereo must come before RestoreFromRedBlueStereo. Calling it twice
		// saves the already adjusted colour.
		SaveColor = Color.Clone();
		Color = Color.OptimizeColorForRedBlueStereo(useGreyscale);
	}

	public void RestoreFromRedBlueStereo ()
	{
		// Before any call to OptimizeForRedBlueStereo, SaveColor is still null here.
		Color = SaveColor.Clone();
	}

#endregion


	}		// CMPolyhedron class

}			// AlreDor.Model namespace
