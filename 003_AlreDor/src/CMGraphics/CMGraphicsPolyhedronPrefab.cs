using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AlreDor.Model;
using AlreDor.Utils;
using CMUtils;
using GlmNet;
using AlreDor;

namespace AlreDor.CMGraphics {
	// Structure to hold the polyhedral data for a given style
	// we buffer several styles of polyhedra so that we don't have to rebuffer
	// when switching the polyhedral drawing styles
	class CMGraphicsPolyhedronPrefab {
		// Buffers associated with this set of vertices
		CMGraphicsPolyFaceBuffers FaceBuffers;
		CMGraphicsEdgeBuffers EdgeBuffers;

		uint NumberOfElements;
		uint NumberOfVertices;

		// Buffers to create
		List<vec3> Vertices = new List<vec3>();
		List<CMVector> ConvexNormals = new List<CMVector>();
		List<CMVector> ConcaveNormals = new List<CMVector>();
		List<int> Indices = new List<int>();
		List<int> Offsets = new List<int>();
		// this is a list of point pairs, where the points must be multiplied by the structure's orientation matrix
		List<List<CMAtom>> ConcaveEdges = new List<List<CMAtom>>();
		// same as concave edges except that these are used to find the right curved shading normal
		List<List<CMAtom>> ConvexEdges = new List<List<CMAtom>>();
		List<int> Selections = new List<int>();
		List<CMColor> Colors = new List<CMColor>();
		List<CMVector> AtomOrigins = new List<CMVector>();

		// Style of polys
		public CMStructure Structure { get; set; }
		public CMPolyStyle PolyStyle { get; set; }

		public CMGraphicsPolyhedronPrefab(CMPolyStyle style) {
			PolyStyle = style;
		}

		// Buffers vertices to create polyhedral data to draw with triangles
		public void BufferPolyhedra(List<CMPolyhedron> polyhedra, CMStructure structure) {
			Structure = structure;

			CMMatrix baseOrientationMatrix;

			if (structure.IsMolecule) {
				baseOrientationMatrix = CMMatrixMath.Identity();
			} else {
				var crystal = structure as CMCrystal;
				// Crystals use an orientation built from the direct metric tensor; molecules use
				// the identity. Vertices are buffered in fractional coordinates, and this matrix
				// is used only for the normal and facing tests.
				baseOrientationMatrix = CMMatrixMath.OrientationMatrixWithMetricTensor(new CMMatrix(crystal.DirectMetricTensor));
			}

			// First build faces for polyhedra
			foreach (var polyhedron in polyhedra) {
				if (!polyhedron.Visible)
					continue;
				// Add the normals to the convex and concave normals lists while we are buffering the polyhedra

				if (polyhedron.ConcaveFaceGroups != null) {
					// it's concave, so add concave faces
					BufferConcavePolyhedron(polyhedron, structure, baseOrientationMatrix);
				}

				// then any convex faces
				// if it's completely concave, there won't be any
				BufferConvexFaces(polyhedron, structure, baseOrientationMatrix);
			}

			// Indices, Vertices and the other per-vertex lists are never cleared, so a second call
			// appends to the data of the first; every per-vertex list must stay the same length as
			// Vertices, because the shader reads them in step by vertex index.
			var indexArray = Indices.Select(index => (uint)index).ToArray(); // Convert to uint if necessary
			var vertexArray = Vertices.SelectMany(vertex => vertex.to_array()).ToArray();
			var offsetsArray = Offsets.Select(offset => (uint)offset).ToArray(); // Convert to uint if necessary
			var colorArray = Colors.SelectMany(color => new[] { (float)color.Red, (float)color.Green, (float)color.Blue }).ToArray();
			var selectionArray = Selections.Select(selection => (float)selection).ToArray();
			var originArray = AtomOrigins.SelectMany(vector => new[] { (float)vector.X, (float)vector.Y, (float)vector.Z }).ToArray(); // Convert to float if necessary
			var convexNormalsArray = ConvexNormals.SelectMany(vector => new[] { (float)vector.X, (float)vector.Y, (float)vector.Z }).ToArray(); // Convert to float if necessary
			var concaveNormalsArray = ConcaveNormals.SelectMany(vector => new[] { (float)vector.X, (float)vector.Y, (float)vector.Z }).ToArray(); // Convert to float if necessary

			// build the buffers on the mainline
			if (FaceBuffers == null) {
				FaceBuffers = new CMGraphicsPolyFaceBuffers();
			}

			// The vertex array object must be bound before the element buffer, because the element
			// buffer binding is stored in the bound vertex array.
			gl.BindVertexArray(FaceBuffers.VertexArray);

			// Vertex Buffer
			gl.BindBuffer(gl.GL_ARRAY_BUFFER, FaceBuffers.VertexBuffer);
			gl.BufferData(gl.GL_ARRAY_BUFFER, sizeof(float) * vertexArray.Length, vertexArray, gl.GL_STATIC_DRAW);

			// Element Index Buffer
			gl.BindBuffer(gl.GL_ELEMENT_ARRAY_BUFFER, FaceBuffers.ElementBuffer);
			gl.BufferData(gl.GL_ELEMENT_ARRAY_BUFFER, sizeof(uint) * indexArray.Length, indexArray, gl.GL_STATIC_DRAW);

			// Offsets Buffer
			gl.BindBuffer(gl.GL_ARRAY_BUFFER, FaceBuffers.OffsetsBuffer);
			gl.BufferData(gl.GL_ARRAY_BUFFER, sizeof(uint) * offsetsArray.Length, offsetsArray, gl.GL_STATIC_DRAW);

			// Color Buffer
			gl.BindBuffer(gl.GL_ARRAY_BUFFER, FaceBuffers.ColorBuffer);
			gl.BufferData(gl.GL_ARRAY_BUFFER, sizeof(float) * colorArray.Length, colorArray, gl.GL_STATIC_DRAW);

			// Selection Buffer
			gl.BindBuffer(gl.GL_ARRAY_BUFFER, FaceBuffers.SelectionBuffer);
			gl.BufferData(gl.GL_ARRAY_BUFFER, sizeof(float) * selectionArray.Length, selectionArray, gl.GL_STATIC_DRAW);

			// Origin Buffer
			gl.BindBuffer(gl.GL_ARRAY_BUFFER, FaceBuffers.AtomOriginBuffer);
			gl.BufferData(gl.GL_ARRAY_BUFFER, sizeof(float) * originArray.Length, originArray, gl.GL_STATIC_DRAW);

			// Normal Buffer
			gl.BindBuffer(gl.GL_ARRAY_BUFFER, FaceBuffers.ConvexVertexNormalBuffer);
			gl.BufferData(gl.GL_ARRAY_BUFFER, sizeof(float) * convexNormalsArray.Length, convexNormalsArray, gl.GL_STATIC_DRAW);

			// Concave Normal Buffer
			gl.BindBuffer(gl.GL_ARRAY_BUFFER, FaceBuffers.ConcaveVertexNormalBuffer);
			gl.BufferData(gl.GL_ARRAY_BUFFER, sizeof(float) * concaveNormalsArray.Length, concaveNormalsArray, gl.GL_STATIC_DRAW);

			// Attach buffers to texture surfaces
			// Bind each buffer then and set it as a texture via BufferStore
			gl.BindTexture(gl.GL_TEXTURE_BUFFER, FaceBuffers.VertexBufferTexture);
			// Texture buffer views let the shader fetch face vertices and face offsets by index.
			// RGB32F matches the 3 floats per vertex and R32I matches the offset values.
			gl.TexBuffer(gl.GL_TEXTURE_BUFFER, gl.GL_RGB32F, FaceBuffers.VertexBuffer);
			gl.BindTexture(gl.GL_TEXTURE_BUFFER, FaceBuffers.OffsetBufferTexture);
			gl.TexBuffer(gl.GL_TEXTURE_BUFFER, gl.GL_R32I, FaceBuffers.OffsetsBuffer);

			NumberOfElements = (uint)(Indices.Count);
			NumberOfVertices = (uint)(Vertices.Count);

			// Next build the edges

			if (EdgeBuffers == null)
				EdgeBuffers = new CMGraphicsEdgeBuffers();
			// Edges are built after the faces, so they see any face winding reversed during face
			// buffering.
			ProcessEdges(polyhedra, baseOrientationMatrix);

			gl.BindVertexArray(0);
			gl.BindBuffer(gl.GL_ARRAY_BUFFER, 0);
			gl.BindBuffer(gl.GL_ELEMENT_ARRAY_BUFFER, 0);
		}

		// Convert faces to triangles in 2D arrays
		private void BufferConvexFaces(CMPolyhedron poly, CMStructure structure, CMMatrix oriMat) {
			// Offsets starts with 0 so that Last() is always the first free vertex index. Both
			// buffering methods continue from it, which lets concave and convex faces of many
			// polyhedra share one vertex list.
			if (Offsets.Count == 0) {
				Offsets.Add(0);
			}

			int offset = Offsets.Last();
			int pcount = 0;
			var centroid = poly.FracCentroid();
			var transformedCenteroid = CMMatrixMath.MultiplyVector(oriMat, centroid);
			var originAtom = poly.HostAtom.FracCoordinates;
			var originColor = poly.HostAtom.Color;
			var selected = poly.Selected ? 1 : 0;
			foreach (var face in poly.Faces) {
				// Centroid position
				vec3 pos = new vec3(0f, 0f, 0f);
				// Count vertices
				pcount = face.Count;

				// A face needs at least three atoms; fewer throws an index error here.
				CMAtom a1 = face[0];
				CMAtom a2 = face[1];
				CMAtom a3 = face[2];

				var p1 = CMVectorMath.MultiplyMatrix(a1.FracCoordinates, oriMat);
				var p2 = CMVectorMath.MultiplyMatrix(a2.FracCoordinates, oriMat);
				var p3 = CMVectorMath.MultiplyMatrix(a3.FracCoordinates, oriMat);

				p1 = CMVectorMath.SubtractVector(p1, p2);         // p1 = A - B
				p3 = CMVectorMath.SubtractVector(p3, p2);         // p3 = C - B
				var normal = CMVectorMath.Cross(p1, p3);				// normal = p1 x p3
				p2 = CMVectorMath.SubtractVector(transformedCenteroid, p2);   // p2 = D - B
				double v = CMVectorMath.Dot(normal, p2);        // v = p2 . normal
				CMVectorMath.NormalizeInPlace(normal);
				// Face winding and normal are chosen from which side of the face the polyhedron
				// centroid lies on. v is the projection of (centroid - B) onto the face normal.
				// When v <= 0 the face is reversed in place, which also changes poly.Faces for
				// later edge building.
				if (v <= 0) // the surface is facing towards us, so reverse the vertex ordering (inEdges are wound counter-clockwise)
				{
					face.Reverse(); // Invert vertex winding order
				} else {
					normal = CMVectorMath.CopyWithScale(normal, -1);
				}

				// Pass Vertices tessellating via triangle fan from vertex to line segments (imitating triangle fan)
				foreach (var point in face) {
					vec3 vertex = new vec3((float)point.FracCoordinates.X, (float)point.FracCoordinates.Y, (float)point.FracCoordinates.Z);
					pos = pos + vertex;
					Vertices.Add(vertex);
					ConvexNormals.Add(normal);
					// ConcaveNormals must match Vertices one to one, so flat faces also store
					// their flat normal there.
					ConcaveNormals.Add(normal); // it's a dummy value in this case, but we need a matched set, so we buffer it anyway
					Selections.Add(selected);
					Colors.Add(originColor);
					AtomOrigins.Add(originAtom);
				}

				// Centroid to calc
				pos = pos / pcount;

				// Save Centroid
				Vertices.Add(pos);
				// add a normal for th centroid vertex - this is needed because we are matching the start of the index list to the vertex list
				ConvexNormals.Add(normal);
				ConcaveNormals.Add(normal); // it's a dummy value in this case, but we need a matched set, so we buffer it anyway
				Selections.Add(poly.Selected ? 1 : 0);
				Colors.Add(originColor);
				AtomOrigins.Add(originAtom);

				// Config Buffer to Draw
				for (var it = 1; it < pcount; it++) {
					Indices.Add(offset + it - 1);
					Indices.Add(offset + it);
					Indices.Add(offset + pcount);
				}

				Indices.Add(offset + pcount - 1);
				Indices.Add(offset);
				Indices.Add(offset + pcount);

				// Each face uses pcount corner vertices plus one centroid, so the next face starts
				// pcount + 1 further on. Offsets therefore holds the start of every face plus a
				// final end marker.
				offset += pcount + 1;
				Offsets.Add(offset);
			}
		}


		private void BufferConcavePolyhedron(CMPolyhedron poly, CMStructure theStructure, CMMatrix oriMat) {
			if (Offsets.Count == 0) {
				Offsets.Add(0);
			}
			
			int offset = Offsets.Last();
			int pcount;

			var centroid = poly.FracCentroid();
			var transformedCentroid = CMMatrixMath.MultiplyVector(oriMat, centroid);
			var originAtom = poly.HostAtom.FracCoordinates;
			var originColor = poly.HostAtom.Color;
			var selected = poly.Selected ? 1 : 0;
			foreach (var group in poly.ConcaveFaceGroups) {
				// first compute the normals as we process the faces, accumulating them in the dictionary
				var normalsForVertices = new Dictionary<CMAtom, CMVector>(); // a quick access place to look the normals up for later use
				foreach (var face in group) {

					var a1 = face[0];
					var a2 = face[1];
					var a3 = face[2];

					var p1 = a1.FracCoordinates;
					p1 = CMVectorMath.MultiplyMatrix(p1, oriMat);

					var p2 = a2.FracCoordinates;
					p2 = CMVectorMath.MultiplyMatrix(p2, oriMat);

					var p3 = a3.FracCoordinates;
					p3 = CMVectorMath.MultiplyMatrix(p3, oriMat);

					p1 = CMVectorMath.SubtractVector(p1, p2);         // p1 = A - B
					p3 = CMVectorMath.SubtractVector(p3, p2);         // p3 = C - B
					// The operands are in the opposite order to the convex case, and v > 0 flips
					// the normal, so the normal always points away from the centroid.
					CMVector normal = CMVectorMath.Cross(p3, p1);     // normal = p3 x p1
					normal = CMVectorMath.Normalize(normal);
					p2 = CMVectorMath.SubtractVector(transformedCentroid, p2);   // p2 = D - B
					double v = CMVectorMath.Dot(normal, p2);        // v = p2 . normal
					if (v > 0) {
						normal = CMVectorMath.CopyWithScale(normal, -1);
					}

					foreach (var v1 in face) {
						CMVector normAccum;
						if (normalsForVertices.ContainsKey(v1)) {
							normAccum = normalsForVertices[v1];
						} else {
							normAccum = new CMVector();
						}
						normAccum = CMVectorMath.Add(normAccum, normal);
						normalsForVertices[v1] = normAccum;
					}
				}

				// Keys and Values enumerate in matching order for an unmodified dictionary, so
				// index i pairs each atom with its own normalised sum.
				var storableNormals = normalsForVertices.Keys.ToArray();
				var smoothNormals = normalsForVertices.Values.Select(vec => CMVectorMath.Normalize(vec)).ToArray();
				normalsForVertices = new Dictionary<CMAtom, CMVector>();
				for (var i = 0; i < storableNormals.Length; i++) {
					normalsForVertices[storableNormals[i]] = smoothNormals[i];
				}

				foreach (var face in group) {
					vec3 pos = new vec3(0f);
					// Count vertices
					pcount = face.Count;

					var a1 = face[0];
					var a2 = face[1];
					var a3 = face[2];

					var p1 = a1.FracCoordinates;
					p1 = CMVectorMath.MultiplyMatrix(p1, oriMat);

					var p2 = a2.FracCoordinates;
					p2 = CMVectorMath.MultiplyMatrix(p2, oriMat);

					var p3 = a3.FracCoordinates;
					p3 = CMVectorMath.MultiplyMatrix(p3, oriMat);

					p1 = CMVectorMath.SubtractVector(p1, p2);         // p1 = A - B
					p3 = CMVectorMath.SubtractVector(p3, p2);         // p3 = C - B
					CMVector normal = CMVectorMath.Cross(p3, p1);     // normal = p3 x p1
					normal = CMVectorMath.Normalize(normal);
					p2 = CMVectorMath.SubtractVector(transformedCentroid, p2);   // p2 = D - B
					double v = CMVectorMath.Dot(normal, p2);        // v = p2 . normal
					if (v > 0) {
						normal = CMVectorMath.CopyWithScale(normal, -1);
					}

					// tessellate (via triangle fan)
					foreach (var point in face) {
						vec3 vertex = new vec3((float)point.FracCoordinates.X, (float)point.FracCoordinates.Y, (float)point.FracCoordinates.Z);
						pos = pos + vertex;
						Vertices.Add(vertex);
						ConvexNormals.Add(normal);
						Selections.Add(selected);
						Colors.Add(originColor);
						AtomOrigins.Add(originAtom);
						// Every face atom was added to the dictionary in the first loop over the
						// same group, so this lookup always finds it.
						var smoothNormal = normalsForVertices[point];
						ConcaveNormals.Add(smoothNormal);
					}

					pos = pos / pcount;

					// Save Centroid
					Vertices.Add(pos);
					// add a normal for th centroid vertex - this is needed because we are matching the start of the index list to the vertex list
					ConcaveNormals.Add(normal);
					ConvexNormals.Add(normal);
					Selections.Add(selected);
					Colors.Add(originColor);
					AtomOrigins.Add(originAtom);

					for (var i = 1; i < pcount; ++i) {
						Indices.Add(offset + i - 1);
						Indices.Add(offset + i);
						Indices.Add(offset + face.Count);
					}

					Indices.Add(offset + face.Count - 1);
					Indices.Add(offset);
					Indices.Add(offset + face.Count);

					offset += pcount + 1;
					Offsets.Add(offset);
				}
			}
		}

		private List<List<List<CMAtom>>> AllEdgesForPoly(CMPolyhedron poly) {
			var result = new List<List<List<CMAtom>>>();
			foreach (var face in poly.Faces) {
				CMAtom lastAtom = null;
				var faceEdges = new List<List<CMAtom>>();
				foreach (var atom in face) {
					if (lastAtom != null) {
						faceEdges.Add(new List<CMAtom>(new CMAtom[] { lastAtom, atom }));
					}
					lastAtom = atom;
				}
				// close the circle
				var firstAtom = face[0];
				faceEdges.Add(new List<CMAtom>(new CMAtom[] { lastAtom, firstAtom }));
				result.Add(faceEdges);
			}
			return result;
		}

		private List<List<List<CMAtom>>> ConvexEdgesForPoly(CMPolyhedron poly) {
			var result = new List<List<List<CMAtom>>>();
			// Falls back to all faces when the polyhedron has no separate convex face list.
			var faces = poly.ConvexFaces ?? poly.Faces;
			foreach (var face in faces) {
				CMAtom lastAtom = null;
				var faceEdges = new List<List<CMAtom>>();
				foreach (var atom in face) {
					if (lastAtom != null) {
						faceEdges.Add(new List<CMAtom>(new CMAtom[] { lastAtom, atom }));
					}
					lastAtom = atom;
				}
				// close the circle
				var firstAtom = face[0];
				faceEdges.Add(new List<CMAtom>(new CMAtom[] { lastAtom, firstAtom }));
				result.Add(faceEdges);
			}
			return result;
		}

		private List<List<CMAtom>> ConcaveEdgesForPoly(CMPolyhedron poly) {
			var result = new List<List<CMAtom>>();
			foreach (var faceGroup in poly.ConcaveFaceGroups) {
				foreach (var face in faceGroup) {
					CMAtom lastAtom = null;
					foreach (var atom in face) {
						if (lastAtom != null) {
							result.Add(new List<CMAtom>(new CMAtom[] { lastAtom, atom }));
						}
						lastAtom = atom;
					}
					// close the circle
					var firstAtom = face[0];
					result.Add(new List<CMAtom>(new CMAtom[] { lastAtom, firstAtom }));
				}
			}
			return result;
		}

		private List<List<CMAtom>> SmoothConcaveEdgesForPoly(CMPolyhedron poly) {
			var result = new List<List<CMAtom>>();
			foreach (var faceEdgeGroup in poly.ConcaveFaceEdges) {
				result.AddRange(faceEdgeGroup);
			}
			return result;
		}

		// build the edges of the polyhedra in two passes:
		// the first pass buffers the straight edges, the second the outline edges of every face
		private void ProcessEdges(List<CMPolyhedron> polys, CMMatrix oriMat) {
			vec3 faceDir = new vec3(0, 1, 0);
			var baseOrientationMatrix = oriMat;
			// Pass 0 edges go first in the combined buffer, so DrawLines can draw just that prefix
			// for curved shading.
			var bufferPasses = 2; // 0 for the straight lines, 1 for the external (translucent) lines

			// create per-poly buffers for the buffering operations
			var bufferCount = polys.Count * bufferPasses;
			var bufferLengths = new int[bufferCount];
			var glEdges = new float[bufferCount][];
			var glColors = new float[bufferCount][];
			var glSelections = new int[bufferCount][];
			var glAtomOrigins = new float[bufferCount][];
			var glEdgeNormals = new float[bufferCount][];

			// create storage for the sums
			var totalEdgesArray = new int[bufferPasses][];
			totalEdgesArray[0] = new int[polys.Count];
			totalEdgesArray[1] = new int[polys.Count];

			var totalVanillaEdges = 0;
			var totalEdges = 0;

			for (var pass = 0; pass < bufferPasses; ++pass) {
				// buffer the polys in parallel for speed
				Parallel.For(0, polys.Count, polyIndex => {
					var poly = polys[polyIndex];
					var facesWrap = false;
					var edgeIndex = 0;
					// Slot in the per-poly arrays: all pass 0 polys come first, then all pass 1
					// polys. With 3 polys, poly 1 in pass 1 writes slot 1*3+1 = 4, so the final
					// copy loop emits every straight edge before any outline edge.
					var edgeGroupCount = pass * polys.Count + polyIndex;
					var color = new float[] { (float)poly.HostAtom.Color.Red, (float)poly.HostAtom.Color.Green, (float)poly.HostAtom.Color.Blue }; // Access host color of poly
					var centroid = poly.FracCentroid();
					var transformedCentroid = CMMatrixMath.MultiplyVector(baseOrientationMatrix, centroid);
					// Edge origins are the poly centroid, whereas face origins use the host atom
					// coordinates.
					var originAtom = new float[] { (float)centroid.X, (float)centroid.Y, (float)centroid.Z }; // centroid of poly

					var edgeGroups = new List<List<List<CMAtom>>>();
					if (pass == 0) { // the straight line pass
						if (Structure.AllowConcavePolyhedra)
							edgeGroups.AddRange(ConvexEdgesForPoly(poly)); // get this from faces
						else
							edgeGroups.AddRange(AllEdgesForPoly(poly));
						// add in the smooth edges
						if (poly.ConcaveFaceEdges != null)
							edgeGroups.AddRange(poly.ConcaveFaceEdges); // get this from the edges list

					} else { // the tri pass (outlines and transparent shell)
						edgeGroups.AddRange(AllEdgesForPoly(poly));
					}

					// we need to add the face edge too if there was just one face, to complete the polyhedron
					if (poly.Faces.Count == 1) {
						facesWrap = true;
						var incompletePairs = edgeGroups[0];
						var completingPairs = incompletePairs.Select(s => s).Reverse().ToList();
						edgeGroups.Add(completingPairs); // add the two vertices to complete the edges
					}

					var totalEdgesInPoly = 0;
					foreach (var polyEdgeGroup in edgeGroups) {
						totalEdgesInPoly += polyEdgeGroup.Count;
					}

					// Each parallel iteration writes only its own polyIndex and slot, so the
					// shared arrays need no locking. The sums are taken only after both passes
					// finish.
					totalEdgesArray[pass][polyIndex] = totalEdgesInPoly; // cache the result for later
					bufferLengths[edgeGroupCount] = totalEdgesInPoly;
					// Each edge has two vertices with 3 floats each, hence 6 floats per edge, and
					// one selection value per vertex.
					glEdges[edgeGroupCount] = new float[2 * 3 * totalEdgesInPoly];
					glColors[edgeGroupCount] = new float[2 * 3 * totalEdgesInPoly];
					glSelections[edgeGroupCount] = new int[2 * totalEdgesInPoly];
					glAtomOrigins[edgeGroupCount] = new float[2 * 3 * totalEdgesInPoly];
					glEdgeNormals[edgeGroupCount] = new float[2 * 3 * totalEdgesInPoly];

					foreach (var edgeGroup in edgeGroups) {
						if (edgeGroup.Count == 0)
							continue;

						var firstEdge = edgeGroup[0];
						var firstAtom1 = firstEdge[0];
						var firstAtom2 = firstEdge[1];
						// Assumes every non-empty edge group has at least two edges; a single-edge
						// group throws here.
						var secondEdge = edgeGroup[1];
						var secondAtom1 = secondEdge[0];
						var secondAtom2 = secondEdge[1];

						var edgeNormal = new CMVector(0, 0, 0);
						if (CMPolyhedron.IsTranslucentStyle(poly.Style)) {
							if (!facesWrap) {
								// sum the surface normals spanned by each pair of consecutive edges
								var edgeCount = edgeGroup.Count;
								// For each pair of consecutive edges, the triangle normal is
								// turned outward. It is compared with the centroid-to-vertex
								// vector and negated when dot < 0, and the normals are summed into
								// one outward edge normal for the whole group.
								for (var edgeNumber = 0; edgeNumber < edgeCount; edgeNumber++) {
									var thisEdge = edgeGroup[edgeNumber];
									var nextEdge = edgeGroup[(edgeNumber + 1) % edgeCount];
									var thisAtom = thisEdge[0];
									var thisAtom1 = thisEdge[1];
									var nextAtom1 = nextEdge[1];

									var thisPoint = thisAtom.FracCoordinates;
									thisPoint = CMMatrixMath.MultiplyVector(baseOrientationMatrix, thisPoint);

									var thisPoint1 = thisAtom1.FracCoordinates;
									thisPoint1 = CMMatrixMath.MultiplyVector(baseOrientationMatrix, thisPoint1);

									var nextPoint1 = nextAtom1.FracCoordinates;
									nextPoint1 = CMMatrixMath.MultiplyVector(baseOrientationMatrix, nextPoint1);

									thisPoint = CMVectorMath.SubtractVector(thisPoint, thisPoint1);
									nextPoint1 = CMVectorMath.SubtractVector(nextPoint1, thisPoint1);
									var surfaceNormal = CMVectorMath.Cross(thisPoint, nextPoint1);
									CMVectorMath.NormalizeInPlace(surfaceNormal);
									thisPoint1 = CMVectorMath.SubtractVector(thisPoint1,
										transformedCentroid);
									var dot = CMVectorMath.Dot(thisPoint1, surfaceNormal);
									if (dot < 0) {
										surfaceNormal = CMVectorMath.CopyWithScale(surfaceNormal, -1);
									}

									edgeNormal = CMVectorMath.Add(edgeNormal, surfaceNormal);
								}
							} else {
								// a single face: use the first two edges to get the face normal
								var firstPoint = firstAtom1.FracCoordinates;
								firstPoint = CMMatrixMath.MultiplyVector(baseOrientationMatrix, firstPoint);
								firstPoint = CMVectorMath.SubtractVector(firstPoint, transformedCentroid);

								var secondPoint = firstAtom2.FracCoordinates;
								secondPoint = CMMatrixMath.MultiplyVector(baseOrientationMatrix, secondPoint);
								secondPoint = CMVectorMath.SubtractVector(secondPoint, transformedCentroid);

								var thirdPoint = secondAtom1.FracCoordinates;
								thirdPoint = CMMatrixMath.MultiplyVector(baseOrientationMatrix, thirdPoint);
								thirdPoint = CMVectorMath.SubtractVector(thirdPoint, transformedCentroid);

								var fourthPoint = secondAtom2.FracCoordinates;
								fourthPoint = CMMatrixMath.MultiplyVector(baseOrientationMatrix, fourthPoint);
								fourthPoint = CMVectorMath.SubtractVector(fourthPoint, transformedCentroid);

								var edge1 = CMVectorMath.SubtractVector(firstPoint, secondPoint);
								var edge2 = CMVectorMath.SubtractVector(fourthPoint, thirdPoint);
								edgeNormal = CMVectorMath.Cross(edge1, edge2);
							}

							// Edge normals are only computed for translucent styles. Every other
							// style keeps (0,0,0), and normalising that zero vector is skipped.
							CMVectorMath.NormalizeInPlace(edgeNormal);
						}

						// Loop over the two pairs of AtomPairs
						foreach (var atomPair in edgeGroup) {
							// Each atomPair is assumed to be a List<CMAtom> of size 2
							var atom1 = atomPair[0];
							var atom2 = atomPair[1];

							var point1 = atom1.FracCoordinates;
							var point2 = atom2.FracCoordinates;

							Array.Copy(color, 0, glColors[edgeGroupCount], edgeIndex * 6, 3);
							Array.Copy(originAtom, 0, glAtomOrigins[edgeGroupCount], edgeIndex * 6, 3);

							// Convert point 1 to GLfloat (pair 1)
							glEdges[edgeGroupCount][edgeIndex * 6] = (float)point1.X;
							glEdges[edgeGroupCount][edgeIndex * 6 + 1] = (float)point1.Y;
							glEdges[edgeGroupCount][edgeIndex * 6 + 2] = (float)point1.Z;

							Array.Copy(color, 0, glColors[edgeGroupCount], edgeIndex * 6 + 3, 3);
							Array.Copy(originAtom, 0, glAtomOrigins[edgeGroupCount], edgeIndex * 6 + 3, 3);

							// Convert point 2 to GLfloat (pair 2)
							glEdges[edgeGroupCount][edgeIndex * 6 + 3] = (float)point2.X;
							glEdges[edgeGroupCount][edgeIndex * 6 + 4] = (float)point2.Y;
							glEdges[edgeGroupCount][edgeIndex * 6 + 5] = (float)point2.Z;

							// Selection state
							glSelections[edgeGroupCount][(edgeIndex * 2)] = poly.Selected ? 1 : 0;
							glSelections[edgeGroupCount][(edgeIndex * 2) + 1] = poly.Selected ? 1 : 0;

							glEdgeNormals[edgeGroupCount][edgeIndex * 6] = (float)edgeNormal.X;
							glEdgeNormals[edgeGroupCount][edgeIndex * 6 + 1] = (float)edgeNormal.Y;
							glEdgeNormals[edgeGroupCount][edgeIndex * 6 + 2] = (float)edgeNormal.Z;

							glEdgeNormals[edgeGroupCount][edgeIndex * 6 + 3] = (float)edgeNormal.X;
							glEdgeNormals[edgeGroupCount][edgeIndex * 6 + 4] = (float)edgeNormal.Y;
							glEdgeNormals[edgeGroupCount][edgeIndex * 6 + 5] = (float)edgeNormal.Z;
							edgeIndex++;
						}
					}
				});
				// all the buffers are done, so get ready for the next pass
			}

			// all the jobs done, so reduce the buffers down to the ones to be buffered on the mainline
			totalVanillaEdges = totalEdgesArray[0].Sum();
			totalEdges = totalEdgesArray[1].Sum();
			var totalBuffered = totalVanillaEdges + totalEdges;

			// All per-poly arrays are joined here in slot order. insertionStart counts edges, so
			// the float offsets scale by 6 and the selection offsets by 2.
			var applicableVertices = new float[totalBuffered * 6];
			var faceColorArray = new float[totalBuffered * 6];
			var faceSelectionArray = new float[totalBuffered * 2];
			var faceAtomOriginsArray = new float[totalBuffered * 6];
			var edgeNormalArray = new float[totalBuffered * 6];

			var insertionStart = 0;
			for (var pass = 0; pass < bufferCount; ++pass) {
				// Copy the buffer contents from the buffer for the specific poly into the buffer for the entire plot
				Array.Copy(glEdges[pass], 0, applicableVertices, insertionStart * 6, bufferLengths[pass] * 6);
				Array.Copy(glColors[pass], 0, faceColorArray, insertionStart * 6, bufferLengths[pass] * 6);
				Array.Copy(glSelections[pass], 0, faceSelectionArray, insertionStart * 2, bufferLengths[pass] * 2);
				Array.Copy(glAtomOrigins[pass], 0, faceAtomOriginsArray, insertionStart * 6, bufferLengths[pass] * 6);
				Array.Copy(glEdgeNormals[pass], 0, edgeNormalArray, insertionStart * 6, bufferLengths[pass] * 6);
				insertionStart += bufferLengths[pass];
			}

			var edgeArray = applicableVertices;

			gl.BindBuffer(gl.GL_ARRAY_BUFFER, EdgeBuffers.VertexBuffer);
			gl.BufferData(gl.GL_ARRAY_BUFFER, sizeof(float)*totalBuffered * 6, edgeArray, gl.GL_STATIC_DRAW);

			gl.BindBuffer(gl.GL_ARRAY_BUFFER, EdgeBuffers.ColorBuffer);
			gl.BufferData(gl.GL_ARRAY_BUFFER, sizeof(float)*totalBuffered * 6, faceColorArray, gl.GL_STATIC_DRAW);

			gl.BindBuffer(gl.GL_ARRAY_BUFFER, EdgeBuffers.SelectionBuffer);
			gl.BufferData(gl.GL_ARRAY_BUFFER, sizeof(float)*totalBuffered * 2, faceSelectionArray, gl.GL_STATIC_DRAW);

			gl.BindBuffer(gl.GL_ARRAY_BUFFER, EdgeBuffers.AtomOriginBuffer);
			gl.BufferData(gl.GL_ARRAY_BUFFER, sizeof(float)*totalBuffered * 6, faceAtomOriginsArray, gl.GL_STATIC_DRAW);

			gl.BindBuffer(gl.GL_ARRAY_BUFFER, EdgeBuffers.EdgeNormalBuffer);
			gl.BufferData(gl.GL_ARRAY_BUFFER, sizeof(float)*totalBuffered * 6, edgeNormalArray, gl.GL_STATIC_DRAW);

			// Only the first totalVanillaEdges edges (the straight pass) are drawn with curved
			// shading, two vertices per edge. With 10 straight and 12 outline edges, curved
			// drawing uses 20 vertices and flat drawing uses 44.
			EdgeBuffers.CurvedShadingEdges = totalVanillaEdges * 2;
			EdgeBuffers.TotalEdges = totalBuffered * 2;

		}

		// Function to draw the faces of a prefab buffer
		public void DrawFaces(CMGraphicsEngine graphicsEngine, uint shader, bool transparent, bool curvedFaces) {
			if (PolyStyle == CMPolyStyle.kPolyStyleBlank || PolyStyle == CMPolyStyle.kPolyStyleUndefined)
				return;

			// Each prefab is drawn in exactly one of the opaque or transparent passes. The
			// caller's transparent flag must match whether this style is translucent.
			bool drawingTransparent = (PolyStyle == CMPolyStyle.kPolyStyleTranslucent) || (PolyStyle == CMPolyStyle.kPolyStyleTranslucentAtomSticks) || (PolyStyle == CMPolyStyle.kPolyStyleTranslucentAtom);
			if (drawingTransparent != transparent)
				return;

			gl.BindVertexArray(FaceBuffers.VertexArray);
			gl.BindBuffer(gl.GL_ARRAY_BUFFER, FaceBuffers.VertexBuffer);
			gl.VertexAttribPointer(0, 3, gl.GL_FLOAT, false, 0, IntPtr.Zero);  // Positions
			gl.EnableVertexAttribArray(0);

			// The attribute is set only when the shader declares it. curvedFaces chooses the
			// smoothed per-atom normals or the flat face normals.
			int positionBuffer = gl.GetAttribLocation(shader, "vNormal");
			if (positionBuffer != -1) {
				// Normals (smooth or flat)
				gl.BindBuffer(gl.GL_ARRAY_BUFFER, curvedFaces
					? FaceBuffers.ConcaveVertexNormalBuffer
					: FaceBuffers.ConvexVertexNormalBuffer);
				gl.VertexAttribPointer((uint)positionBuffer, 3, gl.GL_FLOAT, false, 0, IntPtr.Zero);
				gl.EnableVertexAttribArray((uint)positionBuffer);
				gl.VertexAttribDivisor((uint)positionBuffer, 0);
			}

			positionBuffer = gl.GetAttribLocation(shader, "color");
			if (positionBuffer != -1) {
				// Colors
				gl.BindBuffer(gl.GL_ARRAY_BUFFER, FaceBuffers.ColorBuffer);
				gl.VertexAttribPointer((uint)positionBuffer, 3, gl.GL_FLOAT, false, 0, IntPtr.Zero);
				gl.EnableVertexAttribArray((uint)positionBuffer);
			}

			positionBuffer = gl.GetAttribLocation(shader, "selected");
			if (positionBuffer != -1) {
				// Selection States
				gl.BindBuffer(gl.GL_ARRAY_BUFFER, FaceBuffers.SelectionBuffer);
				gl.VertexAttribPointer((uint)positionBuffer, 1, gl.GL_FLOAT, false, 0, IntPtr.Zero);
				gl.EnableVertexAttribArray((uint)positionBuffer);
			}

			positionBuffer = gl.GetAttribLocation(shader, "atomOrigin");
			if (positionBuffer != -1) {
				// Atom Origins
				gl.BindBuffer(gl.GL_ARRAY_BUFFER, FaceBuffers.AtomOriginBuffer);
				gl.VertexAttribPointer((uint)positionBuffer, 3, gl.GL_FLOAT, false, 0, IntPtr.Zero);
				gl.EnableVertexAttribArray((uint)positionBuffer);
			}

			// Both units are released after the draw, even when a uniform was absent and that unit
			// was never requested, in which case the element is 0.
			uint[] textureUnits = new uint[2];

			positionBuffer = gl.GetUniformLocation(shader, "faceVertices");
			if (positionBuffer != -1) {
				// Bind faceVertices
				textureUnits[0] = graphicsEngine.GetTextureUnit();
				gl.ActiveTexture(textureUnits[0]);
				gl.BindTexture(gl.GL_TEXTURE_BUFFER, FaceBuffers.VertexBufferTexture);
				gl.Uniform1i(positionBuffer, (int)textureUnits[0] - (int)gl.GL_TEXTURE0);
			}

			positionBuffer = gl.GetUniformLocation(shader, "faceOffsets");
			if (positionBuffer != -1) {
				// Bind faceOffsets
				textureUnits[1] = graphicsEngine.GetTextureUnit();
				gl.ActiveTexture(textureUnits[1]);
				gl.BindTexture(gl.GL_TEXTURE_BUFFER, FaceBuffers.OffsetBufferTexture);
				gl.Uniform1i(positionBuffer, (int)textureUnits[1] - (int)gl.GL_TEXTURE0);
			}

			// Drawing
			gl.BindBuffer(gl.GL_ELEMENT_ARRAY_BUFFER, FaceBuffers.ElementBuffer);
			gl.DrawElements(gl.GL_TRIANGLES, (int)NumberOfElements, gl.GL_UNSIGNED_INT, IntPtr.Zero);
			graphicsEngine.ReleaseTextureUnit(textureUnits[0]);
			graphicsEngine.ReleaseTextureUnit(textureUnits[1]);

			gl.BindVertexArray(0);
			gl.BindBuffer(gl.GL_ARRAY_BUFFER, 0); // Unbind VBO
			gl.BindBuffer(gl.GL_ELEMENT_ARRAY_BUFFER, 0); // Unbind EBO
		}

		public void DrawLines(uint shader, bool curvedFaces) {
			if (PolyStyle == CMPolyStyle.kPolyStyleBlank || PolyStyle == CMPolyStyle.kPolyStyleUndefined)
				return;
			if (EdgeBuffers == null)
				return;

			gl.BindVertexArray(EdgeBuffers.VertexArray);

			// Set Vertex Buffer
			gl.BindBuffer(gl.GL_ARRAY_BUFFER, EdgeBuffers.VertexBuffer);
			gl.VertexAttribPointer(0, 3, gl.GL_FLOAT, false, 0, IntPtr.Zero);  // Positions
			gl.EnableVertexAttribArray(0);
			gl.VertexAttribDivisor(0, 0);

			// Edge attributes use fixed locations 1 to 4, so the line shader must declare color,
			// selected, origin and normal at those locations.
			int position_buffer = 1;

			// Color Buffer
			gl.BindBuffer(gl.GL_ARRAY_BUFFER, EdgeBuffers.ColorBuffer);
			gl.VertexAttribPointer((uint)position_buffer, 3, gl.GL_FLOAT, false, 0, IntPtr.Zero);
			gl.EnableVertexAttribArray((uint)position_buffer);

			position_buffer = 2;

			// Selection State Buffer
			gl.BindBuffer(gl.GL_ARRAY_BUFFER, EdgeBuffers.SelectionBuffer);
			gl.VertexAttribPointer((uint)position_buffer, 1, gl.GL_FLOAT, false, 0, IntPtr.Zero);
			gl.EnableVertexAttribArray((uint)position_buffer);

			position_buffer = 3;

			// Origins Buffer
			gl.BindBuffer(gl.GL_ARRAY_BUFFER, EdgeBuffers.AtomOriginBuffer);
			gl.VertexAttribPointer((uint)position_buffer, 3, gl.GL_FLOAT, false, 0, IntPtr.Zero);
			gl.EnableVertexAttribArray((uint)position_buffer);

			position_buffer = 4;
			// Surface Normal Buffer (for extruded edges)
			gl.BindBuffer(gl.GL_ARRAY_BUFFER, EdgeBuffers.EdgeNormalBuffer);
			gl.VertexAttribPointer((uint)position_buffer, 3, gl.GL_FLOAT, false, 0, IntPtr.Zero);
			gl.EnableVertexAttribArray((uint)position_buffer);

			// The count is in vertices, two per edge: either only the straight pass or both
			// passes.
			gl.DrawArrays(gl.GL_LINES, 0, (curvedFaces ? EdgeBuffers.CurvedShadingEdges : EdgeBuffers.TotalEdges));

			gl.BindVertexArray(0);
			gl.BindBuffer(gl.GL_ARRAY_BUFFER, 0); // Unbind VBO
			gl.BindBuffer(gl.GL_ELEMENT_ARRAY_BUFFER, 0); // Unbind EBO
		}
	}
}
