/*
 * Builds unit-sized mesh templates for atoms, vacancies, bonds, polyhedra, ellipsoids, unit cells
 * and vectors, and walks a structure to pass each visible item to abstract Export hooks that a
 * format-specific subclass implements. The Generate methods fill a CM3DMeshForExport whose index
 * list usually interleaves, per triangle corner, a vertex index with a normal index (and, for
 * segmented atoms, a colour index). The Export*InStructure methods decide visibility from the
 * model type and styles, build scale, rotate and translate matrices that place the unit meshes
 * relative to the plot centre, and call the hooks. The detail-level properties and kLayerIncrement
 * are read by the generators each time they run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CMUtils;
using AlreDor.Model;

namespace AlreDor.CMGraphics
{
	public abstract partial class CM3DFileExporter
	{
		/// <summary>
		/// Used by GenerateAtomMesh both as the number of latitude steps from pole to pole and as
		/// the vertex count of each ring; GenerateAtomOutlineMesh draws twice this many points
		/// around its circle.
		/// </summary>
		public int SphereDetailLevel { get; set; }	= 64;
		/// <summary>
		/// Number of grid cells along each side of the vacancy square; GenerateVacancyOutlineMesh
		/// derives its step from it too.
		/// </summary>
		public int VacancyDetailLevel { get; set; }	= 8;
		/// <summary>
		/// Vertex count of each ring in the bond cylinder, the sliced bond and their cap fans.
		/// </summary>
		public int BondDetailLevel { get; set; } 	= 32;
		public int EllipsoidDetailLevel {get; set; } = 16;
		private readonly CMVector kForward = new CMVector(0, 0, 1);
		/// <summary>
		/// Each latitude ring of GenerateEllipsoidMesh has this many more (or fewer) vertices than
		/// the ring before, and each band is stitched in this many sectors; the vertex arithmetic
		/// in GenerateEllipsoidCutoutMeshForAtom assumes the same layout.
		/// </summary>
		private static readonly int kLayerIncrement = 8;

		
		protected CM3DFileExporter()
		{
		}

		/// <summary>
		/// Entry point for a concrete format: writes the given structures to fileName; the subclass
		/// chooses which of the walkers below to call and in what order.
		/// </summary>
		public abstract void ExportStructures(IEnumerable<CMStructure> structures, string fileName, string version, CMPlotSpecs plotSpecs);
		/// <summary>
		/// Per-item hooks filled in by the subclass. Bond segments, unit cell segments and vectors
		/// arrive with a finished mat4 already placed relative to the plot centre, so the subclass
		/// only applies it to the matching unit mesh.
		/// </summary>
		protected abstract void ExportAtom(CMAtom atom, CMStructure structure);
		/// <summary>
		/// Called with isElbowJoint true by ExportElbowJoint, whose atom is a temporary one
		/// carrying the elbow colour and radius fraction.
		/// </summary>
		protected abstract void ExportAtom(CMAtom atom, CMStructure structure, bool isElbowJoint);
		protected abstract void ExportAtomLabel(CMAtom atom, CMStructure structure);
		/// <summary>
		/// segment is the 0-based piece index from the segmented loop; multi-cylinder bonds always
		/// pass 0.
		/// </summary>
		protected abstract void ExportBondSegment(CMBond bond, GlmNet.mat4 transformationMatrix, CMStructure structure, int segment);
		protected abstract void ExportEllipsoid(CMAtom atom, CMStructure structure);
		protected abstract void ExportPolyhedron(CMPolyhedron poly, CMStructure structure);
		protected abstract void ExportUnitCellSegment(GlmNet.mat4 transformationMatrix, CMCrystal crystal);
		protected abstract void ExportUnitCellFaces(CMCrystal crystal);
		protected abstract void ExportVector(CMAtomVector vector, CMStructure structure, GlmNet.mat4 coneMatrix, GlmNet.mat4 shaftMatrix);
		/// <summary>
		/// Used for sphere-style bonds; location is already relative to the plot centre.
		/// </summary>
		protected abstract void ExportSphere(GlmNet.vec3 location, float radius, CMColor color);


		//
		// MARK: - Mesh Generation Methods
		//


		// Atoms: a unit sphere built from SphereDetailLevel layers between the poles,
		// each with SphereDetailLevel vertices around the y axis.
		public CM3DMeshForExport GenerateAtomMesh()
		{
			// detailLevel (vertices per ring) and detailLevelSq (latitude steps) both take
			// SphereDetailLevel, so the sphere has detailLevel-1 rings between its two poles.
			int detailLevel, detailLevelSq;
			detailLevel = detailLevelSq = this.SphereDetailLevel;
			// One north pole, detailLevel-1 rings of detailLevel vertices and one south pole; with
			// the default 64 that is 63*64+2 = 4034 vertices.
			int nverts = (detailLevelSq - 1) * detailLevel + 2;
			float[] initialVertices = new float[nverts * 3];
			// Vertex 0 is the north pole (0,1,0) and the last vertex the south pole (0,-1,0);
			// every ring vertex lies between them in the array.
			initialVertices[0] 		= 0.0f;
			initialVertices[1] 		= 1.0f;
			initialVertices[2] 		= 0.0f;
			initialVertices[nverts * 3 - 3]	= 0.0f;
			initialVertices[nverts * 3 - 2]	= -1.0f;
			initialVertices[nverts * 3 - 1]	= 0.0f;
			float yVal, distFromYAxis;
			int layerStart, nLayers;
			nLayers = detailLevelSq;

			for (int layer = 1; layer < nLayers; layer++)
			{
				// Ring at polar angle layer/nLayers*π: cos gives its height and sin its radius, so
				// with 64 layers ring 32 sits on the equator at y≈0 with radius 1.
				yVal = (float)Math.Cos((float)layer / nLayers * (float)Math.PI);
				distFromYAxis = (float)Math.Sin((float)layer / nLayers * (float)Math.PI);
				for (int count = 0; count < detailLevel; count++)
				{
					// Ring layer starts at vertex (layer-1)*detailLevel+1, just after the pole;
					// multiplying by 3 turns the vertex index into a float offset.
					layerStart = (layer - 1) * detailLevel + 1 + count;
					layerStart *= 3;
					// Each ring vertex sweeps count/detailLevel of a full turn about the y axis.
					initialVertices[layerStart] = (float)Math.Sin((float)count / detailLevel * 6.283f) * distFromYAxis;
					initialVertices[layerStart + 1] = yVal;
					initialVertices[layerStart + 2] = (float)Math.Cos((float)count / detailLevel * 6.283f) * distFromYAxis;
				}
			}
			// Triangle count: detailLevel for each cap plus two per vertex for each of the
			// detailLevel-2 bands, i.e. 2*detailLevel*(detailLevel-1).
			int nindices = (detailLevelSq - 1) * detailLevel * 2;
			int[] meshIndices = new int[nindices * 3];
			int arrayPos = 0;
			// Top cap: a fan of triangles (pole, i+1, i+2) round the first ring.
			for (int index = 0; index < detailLevel; index++)
			{
				meshIndices[index * 3] = 0;
				meshIndices[index * 3 + 1] = index + 1;
				meshIndices[index * 3 + 2] = index + 2;
				arrayPos++;
			}
			// The last cap triangle would reach the first vertex of ring 2, so its third corner is
			// wrapped back to vertex 1.
			meshIndices[(arrayPos - 1) * 3 + 2] = 1;
			// First half of each band: triangles (v, v+detailLevel, v+1), with v on one ring and
			// v+detailLevel directly below it on the next ring.
			nLayers = (detailLevelSq - 2) * detailLevel + 1;
			for (int layer = 1; layer < nLayers; layer++, arrayPos++)
			{
				meshIndices[arrayPos * 3] 		= layer;
				meshIndices[arrayPos * 3 + 1] 	= layer + detailLevel;
				meshIndices[arrayPos * 3 + 2] 	= layer + 1;
				// v % detailLevel == 0 marks the last vertex of a ring, since ring L ends at
				// L*detailLevel; its neighbour v+1 is wrapped to that ring's first vertex.
				if (layer % detailLevel == 0)
					meshIndices[arrayPos * 3 + 2] = layer + 1 - detailLevel;
			}
			// Second half of each band: triangles (v, v+1, v-detailLevel+1) from each vertex of
			// the lower ring up to the ring above, with the same end-of-ring wrap applied to both
			// neighbours.
			nLayers = (detailLevelSq - 1) * detailLevel + 1;
			for (int layer = detailLevel + 1; layer < nLayers; layer++, arrayPos++)
			{
				meshIndices[arrayPos * 3] 		= layer;
				meshIndices[arrayPos * 3 + 1] 	= layer + 1;
				meshIndices[arrayPos * 3 + 2] 	= layer - detailLevel + 1;
				if (layer % detailLevel == 0)
				{
					meshIndices[arrayPos * 3 + 1] = layer + 1 - detailLevel;
					meshIndices[arrayPos * 3 + 2] = layer + 1 - 2 * detailLevel;
				}
			}
			// Bottom cap fills the remaining detailLevel triangles; arrayHold counts down from
			// detailLevel to 1, so the corners walk along the last ring towards the south pole
			// index.
			while (arrayPos < nindices)
			{
				int arrayHold = nindices - arrayPos;
				meshIndices[arrayPos * 3] = nverts - 1;
				meshIndices[arrayPos * 3 + 1] = nverts - arrayHold;
				meshIndices[arrayPos * 3 + 2] = nverts - arrayHold - 1;
				arrayPos++;
			}
			// With arrayHold 1 the final triangle would use the south pole twice, so its middle
			// corner is set to the first vertex of the last ring, closing the fan.
			meshIndices[(arrayPos - 1) * 3 + 1] = nverts - detailLevel - 1;
			
			CM3DMeshForExport mesh = new();
			List<float> normals = [];
			// The y and z components are written swapped, so the pole axis lies along z in the
			// exported mesh.
			for (int i = 0; i < nverts; i++)
			{
				normals.Add(initialVertices[i*3    ]);
				normals.Add(initialVertices[i*3 + 2]);
				normals.Add(initialVertices[i*3 + 1]);
			}
			// On a unit sphere each vertex position is also its outward normal, so the same list
			// is copied into both.
			mesh.Vertices	= normals.ToList();
			mesh.Normals	= normals.ToList();
			List<int> indices	= [];
			
			for (int i = 0; i < nindices; i++)
			{
				// These are reversed because winding order in OpenGL expects counter-clockwise, while 3ds expects clockwise.
				indices.Add(meshIndices[i * 3]);
				// Each corner is written as a vertex/normal index pair; both indices are equal
				// because the normal list mirrors the vertex list.
				indices.Add(meshIndices[i * 3]);
				indices.Add(meshIndices[i * 3 + 2]);
				indices.Add(meshIndices[i * 3 + 2]);
				indices.Add(meshIndices[i * 3 + 1]);
				indices.Add(meshIndices[i * 3 + 1]);

			}
			mesh.Indices = indices.ToList();
			return mesh;
		}
		
		/// <summary>
		/// Same sphere as GenerateAtomMesh, but every corner also carries an index into the atom's
		/// colour table, so pie-chart, two-tone and beach-ball atoms export as coloured wedges.
		/// </summary>
		protected CM3DMeshForExport GenerateSegmentedMeshForAtom(CMAtom atom)
		{
			int detailLevel, detailLevelSq;
			// Fixed at 100 rather than SphereDetailLevel: with 100 vertices per ring, a triangle's
			// position round its ring taken modulo 100 reads as a percentage, compared against the
			// 100*Alpha thresholds below.
			detailLevel = detailLevelSq = 100;
			int nverts = (detailLevelSq-1)*detailLevel + 2;
			float[] initialVertices = new float[nverts*3];
			initialVertices[0] = 0.0f;
			initialVertices[1] = 1.0f;
			initialVertices[2] = 0.0f;
			initialVertices[nverts*3-3]	= 0.0f;
			initialVertices[nverts*3-2]	= -1.0f;
			initialVertices[nverts*3-1]	= 0.0f;
			float yVal, distFromYAxis;
			int layerStart, nLayers;
			nLayers = detailLevelSq;
			for (int layer = 1; layer < nLayers; layer++)
			{
				yVal = (float)Math.Cos((float)layer/nLayers*(float)Math.PI);
				distFromYAxis = (float)Math.Sin((float)layer/nLayers*(float)Math.PI);
				for (int count = 0; count < detailLevel; count++)
				{
					layerStart = (layer-1)*detailLevel+1+count;
					layerStart *= 3;
					initialVertices[layerStart] = (float)Math.Sin((float)count/detailLevel*6.283f)*distFromYAxis;
					initialVertices[layerStart+1] = yVal;
					initialVertices[layerStart+2] = (float)Math.Cos((float)count/detailLevel*6.283f)*distFromYAxis;
				}
			}
			// 2*100*99 = 19800 triangles; Colors holds one entry per corner, though all three
			// corners of a triangle get the same index.
			int nindices = (detailLevelSq-1)*detailLevel*2;
			int[] meshIndices = new int[nindices*3];
			int[] Colors = new int[nindices*3];
			CMColor[] colorTable = ColorTableForAtom(atom);
			// Thresholds are each colour's Alpha times 100; ColorTableForAtom sets Alpha to a
			// running total, so the list rises towards 100.
			int[] cumulativeOccList = new int[colorTable.Count()];
			int j = 0;
			foreach (CMColor c in colorTable)
			{
				cumulativeOccList[j++] = (int)(100.0*c.Alpha);
			}
			int arrayPos = 0;
			j = 0;
			for (int index = 0; index < detailLevel; index++)
			{
				meshIndices[index*3] = 0;
				meshIndices[index*3+1] = index+1;
				meshIndices[index*3+2] = index+2;
				// A triangle takes the first colour whose threshold is not below its position.
				// With occupancies 0.6 and 0.4 the thresholds are 60 and 100, so positions 0-60
				// use colour 0 and 61-99 colour 1.
				int occ = index % 100;
				j = 0;
				while (cumulativeOccList[j] < occ && j < colorTable.Count()) j++;
				Colors[arrayPos*3] = Colors[arrayPos*3+1] = Colors[arrayPos*3+2] = j;
				arrayPos++;
			}
			meshIndices[(arrayPos-1)*3+2] = 1;
			j = 0;
			// The same triangle runs as in GenerateAtomMesh, so the bottom-cap loop covers only the
			// last ring.
			nLayers = (detailLevelSq-2)*detailLevel + 1;
			for (int layer = 1; layer < nLayers; layer++, arrayPos++)
			{
				meshIndices[arrayPos*3] 	= layer;
				meshIndices[arrayPos*3+1] 	= layer + detailLevel;
				meshIndices[arrayPos*3+2] 	= layer + 1;
				if (layer % detailLevel == 0)
					meshIndices[arrayPos*3+2] = layer + 1 - detailLevel;
				// arrayPos equals 100 + layer - 1 here, so arrayPos % 100 is the vertex's place
				// round its ring and the colours form wedges about the polar axis.
				int occ = arrayPos % 100;
				j = 0;
				while (cumulativeOccList[j] < occ && j < colorTable.Count()) j++; 
				Colors[arrayPos*3] = Colors[arrayPos*3+1] = Colors[arrayPos*3+2] = j;
			}
			j = 0;
			nLayers = (detailLevelSq-1)*detailLevel + 1;
			for (int layer = detailLevel + 1; layer < nLayers; layer++, arrayPos++)
			{
				meshIndices[arrayPos*3] 	= layer;
				meshIndices[arrayPos*3+1] 	= layer + 1;
				meshIndices[arrayPos*3+2] 	= layer - detailLevel + 1;
				if (layer % detailLevel == 0)
				{
					meshIndices[arrayPos*3+1] = layer + 1 - detailLevel;
					meshIndices[arrayPos*3+2] = layer + 1 - 2 * detailLevel;
				}
				// Here arrayPos starts at 9900 when layer is 101, so arrayPos % 100 again follows
				// the place round the ring.
				int occ = arrayPos % 100;
				j = 0;
				while (cumulativeOccList[j] < occ && j < colorTable.Count()) j++;
				Colors[arrayPos*3] = Colors[arrayPos*3+1] = Colors[arrayPos*3+2] = j;
			}
			j = 0;
			while (arrayPos < nindices)
			{
				int arrayHold = nindices - arrayPos;
				meshIndices[arrayPos*3] = nverts - 1;
				meshIndices[arrayPos*3+1] = nverts - arrayHold;
				meshIndices[arrayPos*3+2] = nverts - arrayHold - 1;
				// The cap triangles start at arrayPos 19700, so they too run through positions
				// 0-99 once.
				int occ = arrayPos % 100;
				j = 0;
				while (cumulativeOccList[j] < occ && j < colorTable.Count()) j++;
				Colors[arrayPos*3] = Colors[arrayPos*3+1] = Colors[arrayPos*3+2] = j;
				arrayPos++;
			}
			
			meshIndices[(arrayPos-1)*3+1] = nverts - detailLevel - 1;
			
			CM3DMeshForExport mesh = new();
			List<float> normals = [];
			for (int i = 0; i < nverts; i++)
			{
				normals.Add(initialVertices[i*3    ]);
				normals.Add(initialVertices[i*3 + 2]);
				normals.Add(initialVertices[i*3 + 1]);
			}
			mesh.Vertices	= normals.ToList();
			mesh.Normals	= normals.ToList();
			List<int> indices = [];
			// Each corner becomes a vertex, normal, colour index triple, in the same reversed
			// corner order as GenerateAtomMesh.
			for (int i = 0; i < nindices; i++)
			{
				indices.Add(meshIndices[i * 3]);
				indices.Add(meshIndices[i * 3]);
				indices.Add(Colors[i*3]);
				indices.Add(meshIndices[i * 3 + 2]);
				indices.Add(meshIndices[i * 3 + 2]);
				indices.Add(Colors[i*3+2]);
				indices.Add(meshIndices[i * 3 + 1]);
				indices.Add(meshIndices[i * 3 + 1]);
				indices.Add(Colors[i*3+1]);
			}
			mesh.Indices = indices.ToList();
			// The table goes out with the mesh so the colour indices in Indices can be resolved
			// against it.
			mesh.Colors = colorTable.ToList();
			return mesh;
		}
		
		/// <summary>
		/// Returns colours whose Alpha doubles as a cumulative cut-off, the fraction of the ring up
		/// to which that colour is used by GenerateSegmentedMeshForAtom.
		/// </summary>
		private CMColor[] ColorTableForAtom(CMAtom atom)
		{
			List<CMColor>	colors	= [];
			CMColor color;
			CMColor[] toReturn;
			switch(atom.SphereStyle)
			{
			case CMSphereStyle.kSphereStyleFilledPieChart:
			case CMSphereStyle.kSphereStyleRenderedPieChart:
				List<CMElement> elements 	= CMElements.CurrentElements;
				List<CMSiteOccupant> occupants = atom.Occupants;
				// Occupants listed on the atom win; when there are none, the site's occupants are
				// used.
				if (occupants == null || occupants.Count == 0) occupants = atom.Site.Occupants;
				float cumulativeOcc 	= 0.0f;
				int i	= 0;
				foreach (CMSiteOccupant occ in occupants)
				{
					if (i < 4)
					{
						color	= elements.FirstOrDefault((CMElement e) => e.Symbol.Equals(occ.Symbol)).Color.Clone();
						// The first three occupants take the running occupancy total and the
						// fourth takes 1.0. Occupancies 0.5, 0.3 and 0.2 give cut-offs 0.5, 0.8
						// and 1.0.
						color.Alpha = i < 3 ? cumulativeOcc + occ.Occupancy : 1.0;
						colors.Add(color);
						cumulativeOcc += (float)occ.Occupancy;
					}
					i++;
				}
				// i counts every occupant, so opaque black padding starts after the last one and
				// fills the table up to kNumAtomColors entries, each with cut-off 100.
				while (i < CMGraphicsMultiColoredAtomBuffers.kNumAtomColors)
				{
					colors.Add(new CMColor(0.0, 0.0, 0.0, 1.0));
					i++;
				}
				break;
			case CMSphereStyle.kSphereStyleFilledTwoTone:
			case CMSphereStyle.kSphereStyleRenderedTwoTone:
				// Two-tone: grey up to 50 and the atom colour after, so each half of the ring gets
				// one colour.
				colors.Add(new CMColor(0.8, 0.8, 0.8, 0.5));
				colors.Add(new CMColor(atom.Color.Red, atom.Color.Green, atom.Color.Blue, 1));
				break;
			case CMSphereStyle.kSphereStyleRenderedBeachBall:
			case CMSphereStyle.kSphereStyleFilledBeachBall:
				// Beach ball: grey and the atom colour alternate in quarters, cut at 25, 50, 75
				// and 100.
				colors.Add(new CMColor(0.8, 0.8, 0.8, 0.25));
				colors.Add(new CMColor(atom.Color.Red, atom.Color.Green, atom.Color.Blue, 0.5));
				colors.Add(new CMColor(0.8, 0.8, 0.8, 0.75));
				colors.Add(new CMColor(atom.Color.Red, atom.Color.Green, atom.Color.Blue, 1));
				break;
			default:
				// Plain styles get one opaque colour, whose cut-off of 100 covers every position.
				colors.Add(new CMColor(atom.Color.Red, atom.Color.Green, atom.Color.Blue, 1));
				break;
			}
			toReturn = colors.ToArray();
			return toReturn;
		}
		
		// AtomOutline: a circle of line segments in the xy plane
		public CM3DMeshForExport GenerateAtomOutlineMesh()
		{
			CM3DMeshForExport mesh = new CM3DMeshForExport();
			List<float> vertices = new List<float>();
			List<int> indices = new List<int>();
			// 2*SphereDetailLevel points stepped by π/SphereDetailLevel make one full unit circle;
			// with 64 that is 128 points and 128 segments, the last joining back to point 0.
			int layerIncrement = 2 * SphereDetailLevel;
			float theta = 0;
			float distToRotate = (float)(Math.PI / SphereDetailLevel);
			for (int i = 0; i < layerIncrement; i++)
			{
				vertices.Add((float)Math.Cos(theta));
				vertices.Add((float)Math.Sin(theta));
				vertices.Add(0.0f);
				theta += distToRotate;
			}
			for (int i = 0; i < layerIncrement; i++)
			{
				indices.Add(i);
				indices.Add((i+1)%layerIncrement);
			}
			mesh.Vertices = vertices;
			mesh.Indices = indices;
			return mesh;
		}

		/// <summary>
		/// A flat square from -1 to 1 in x and y at z=1, split into VacancyDetailLevel² cells of
		/// two triangles each.
		/// </summary>
		public CM3DMeshForExport GenerateVacancyMesh()
		{
			CM3DMeshForExport mesh = new();
			List<float> vertices = [];
			List<float> normals	= [];
			List<int> indices	= [];
			// Grid spacing; with the default 8 the grid has 9×9 = 81 points 0.25 apart.
			float increment = 2.0f / VacancyDetailLevel;
			int xCount, yCount;
			for(yCount = 0; yCount <= VacancyDetailLevel; yCount++)
			{
				for(xCount = 0; xCount <= VacancyDetailLevel; xCount++)
				{
					vertices.Add((float)(xCount*increment - 1.0f));
					vertices.Add((float)(yCount*increment - 1.0f));
					vertices.Add(1.0f);
				}
			}
			// Points per row; the vertex in row i, column j sits at i*xCount + j.
			xCount = VacancyDetailLevel + 1;
			for (int i = 0; i < VacancyDetailLevel; i++)
			{
				for (int j = 0; j < VacancyDetailLevel; j++)
				{
					// Each cell gives triangles (i,j), (i+1,j), (i,j+1) and (i,j+1), (i+1,j),
					// (i+1,j+1), where i+1 is the next row up in y; every corner's second entry is
					// normal 0.
					indices.Add(i*xCount + j);
					indices.Add(0);
					indices.Add((i+1)*xCount + j);
					indices.Add(0);
					indices.Add(i*xCount + j + 1);
					indices.Add(0);
					indices.Add(i*xCount + j + 1);
					indices.Add(0);
					indices.Add((i+1)*xCount + j);
					indices.Add(0);
					indices.Add((i+1)*xCount + j + 1);
					indices.Add(0);
				}
			}
			// The single normal (0,0,1) shared by every corner of the flat square.
			normals.Add(0); normals.Add(0); normals.Add(1);
			mesh.Vertices = vertices;
			mesh.Indices = indices;
			mesh.Normals = normals;
			return mesh;
		}
		
		/// <summary>
		/// A closed loop of line segments around the square's border, at z 0.9.
		/// </summary>
		public CM3DMeshForExport GenerateVacancyOutlineMesh()
		{
			CM3DMeshForExport mesh = new CM3DMeshForExport();
			List<float> vertices = [];
			List<int> indices = [];
			
			GlmNet.vec3 start = new GlmNet.vec3(-1,1,0.9f);
			// Each side is divided into VacancyDetailLevel+1 steps; after adding that many points
			// the walk has moved exactly 2 and stands on the next corner, which becomes the first
			// point of the next side, so each corner appears once.
			float increment = 2.0f / (VacancyDetailLevel + 1);
			int xCount, yCount;
			for (int count = 0; count < 4; count++)
			{
				GlmNet.vec3 delta = new();
				// Sides in order: right along the top edge, down the right edge, left along the
				// bottom, back up the left edge.
				switch(count)
				{
				case 0:
					delta.x = increment;
					break;
				case 1:
					delta.y = -increment;
					break;
				case 2:
					delta.x = -increment;
					break;
				case 3:
					delta.y = increment;
					break;
				}
				for (yCount = 0; yCount <= VacancyDetailLevel; yCount++)
				{
					vertices.Add(start.x);
					vertices.Add(start.y);
					vertices.Add(start.z);
					start += delta;
				}
			}
			// 4*(VacancyDetailLevel+1) points, 36 with the default; the modulo joins the last
			// point back to the starting corner.
			xCount = (VacancyDetailLevel + 1) * 4;
			for (int i = 0; i < xCount; i++)
			{
				indices.Add(i);
				indices.Add((i+1)%xCount);
			}
			mesh.Vertices = vertices;
			mesh.Indices = indices;
			return mesh;
		}
		
		// Bonds: A circle/cylinder with BondDetailLevel vertices in each ring, and two additions to form the
		//	start and end cap.
		public CM3DMeshForExport GenerateBondMesh()
		{
			// nverts counts floats: two rings of BondDetailLevel points, three floats each;
			// meshIndices reuses the size because the side has 2*BondDetailLevel triangles of
			// three corners.
			int nverts = BondDetailLevel * 2 * 3;
			float[] initialVertices = new float[nverts];
			int[] meshIndices = new int[nverts];
			for (int i = 0; i < 2; i++)
			{
				for (int j = 0; j < BondDetailLevel; j++)
				{
					// Ring 0 sits at y=+1 and ring 1 at y=-1, both of radius 1, so the mesh is a
					// cylinder of height 2 that callers scale by half the wanted length.
					initialVertices[(i * BondDetailLevel + j) * 3] = (float)(Math.Sin((float)j / BondDetailLevel * 6.2831f));
					initialVertices[(i * BondDetailLevel + j) * 3 + 1] = i == 0 ? 1.0f : -1.0f;
					initialVertices[(i * BondDetailLevel + j) * 3 + 2] = (float)(Math.Cos((float)j / BondDetailLevel * 6.2831f));
				}
			}
			int nindices = BondDetailLevel * 2;
			// With n = BondDetailLevel, the first n triangles run (i, i+n, i+1) with their base on
			// ring 0; the rest run (i, i+1, i+1-n) with their base on ring 1.
			for (int i = 0; i < nindices; i++)
			{
				if (i < BondDetailLevel)
				{
					meshIndices[i * 3] = i;
					meshIndices[i * 3 + 1] = i + BondDetailLevel;
					meshIndices[i * 3 + 2] = i + 1;
				}
				else
				{
					meshIndices[i * 3] = i;
					meshIndices[i * 3 + 1] = i + 1;
					meshIndices[i * 3 + 2] = i + 1 - BondDetailLevel;
				}
			}
			// The last triangle of each half would reach past its ring; these assignments wrap
			// them, leaving (n-1, 2n-1, 0) and (2n-1, n, 0).
			meshIndices[(BondDetailLevel - 1) * 3 + 2] = 0;
			meshIndices[(BondDetailLevel * 2 - 1) * 3 + 2] = 0;
			meshIndices[(BondDetailLevel * 2 - 1) * 3 + 1] = BondDetailLevel;
			// Normals: each ring point with y zeroed is the sideways normal for that vertex, and
			// two extra entries at index 2n and 2n+1 hold (0,1,0) and (0,-1,0) for the caps.
			float[] planarVertices = new float[(BondDetailLevel + 1) * 2 * 3];
			for (int i = 0; i < 2; i++)
			{
				for (int j = 0; j < BondDetailLevel; j++)
				{
					planarVertices[(i * BondDetailLevel + j) * 3] = initialVertices[(i * BondDetailLevel + j) * 3];
					planarVertices[(i * BondDetailLevel + j) * 3 + 1] = 0;
					planarVertices[(i * BondDetailLevel + j) * 3 + 2] = initialVertices[(i * BondDetailLevel + j) * 3 + 2];
				}
			}
			planarVertices[BondDetailLevel * 2 * 3] = 0;
			planarVertices[BondDetailLevel * 2 * 3 + 1] = 1;
			planarVertices[BondDetailLevel * 2 * 3 + 2] = 0;
			planarVertices[BondDetailLevel * 2 * 3 + 3] = 0;
			planarVertices[BondDetailLevel * 2 * 3 + 4] = -1;
			planarVertices[BondDetailLevel * 2 * 3 + 5] = 0;
			
			CM3DMeshForExport mesh = new CM3DMeshForExport();
			mesh.Vertices = initialVertices.ToList();
			mesh.Normals = planarVertices.ToList();
			List<int> indices = [];
			// Side corners become vertex/normal pairs with equal indices, since normal k belongs
			// to vertex k.
			indices.AddRange(meshIndices.SelectMany(a => new[] { a, a }));
			// topCenter is 2n+2, so topCenter-1 and topCenter-2 name the cap normals at 2n+1 and
			// 2n.
			int topCenter = BondDetailLevel * 2 + 2;
			// Ring 0 is closed by a fan of BondDetailLevel-2 triangles (0, i-1, i), every corner
			// paired with normal 2n+1; with 32 points that is 30 triangles.
			for (int i = 2; i < BondDetailLevel; i++)
			{
				indices.Add(0); indices.Add(topCenter - 1); indices.Add(i-1);
				indices.Add(topCenter - 1); indices.Add(i); indices.Add(topCenter - 1);
			}
			// Ring 1 gets the same fan from vertex n in the opposite corner order, every corner
			// paired with normal 2n.
			for (int i = 2 + BondDetailLevel; i < BondDetailLevel * 2; i++)
			{
				indices.Add(BondDetailLevel); indices.Add(topCenter - 2); indices.Add(i);
				indices.Add(topCenter - 2); indices.Add(i-1); indices.Add(topCenter - 2);
			}
			mesh.Indices = indices;
			return mesh;
		}

		/// <summary>
		/// Two loops of detailLevel points at y=±1 with radius 1.1, a little wider than the unit
		/// bond cylinder; no segments join the two loops.
		/// </summary>
		public CM3DMeshForExport GenerateBondOutlineMeshAtDetail(int detailLevel)
		{
			CM3DMeshForExport mesh = new CM3DMeshForExport();
			int nverts = detailLevel * 2 * 3;
			float[] initialVertices = new float[nverts];
			int nindices = detailLevel * 4;
			int[] meshIndices = new int[nindices];
			for (int i = 0; i < 2; i++)
			{
				for (int j = 0; j < detailLevel; j++)
				{
					initialVertices[(i * detailLevel + j) * 3] = (float)(1.1 * Math.Sin((float)j / detailLevel * 6.2831f));
					initialVertices[(i * detailLevel + j) * 3 + 1] = i == 0 ? 1.0f : -1.0f;
					initialVertices[(i * detailLevel + j) * 3 + 2] = (float)(1.1 * Math.Cos((float)j / detailLevel * 6.2831f));
				}
			}
			// Segment pairs (i, next) around ring 0, wrapping the last point to 0; with
			// detailLevel 4 this gives 0-1, 1-2, 2-3, 3-0.
			for(int i=0; i<detailLevel; i++)
			{
				int next = i + 1;
				if (next >= detailLevel) next = 0;
				meshIndices[2*i] = i;
				meshIndices[2*i+1] = next;
			}
			// The same for ring 1, which starts at detailLevel and wraps back to it.
			for(int i = detailLevel; i<2*detailLevel; i++)
			{
				int next = i+1;
				if (next >= 2*detailLevel) next = detailLevel;
				meshIndices[2*i] = i;
				meshIndices[2*i+1] = next;

			}
			mesh.Indices = meshIndices.ToList();
			mesh.Vertices = initialVertices.ToList();
			return mesh;
		}
		// Sliced Bond: Similar cylinder, but divided along its length into the given number of slices,
		//	each with a ring of BondDetailLevel vertices at either end.
		public CM3DMeshForExport GenerateSlicedBondMesh(int slices)
		{
			// slices+1 rings give slices bands of 2*BondDetailLevel triangles; both counts are in
			// floats or index entries, hence the factor 3.
			int nverts = BondDetailLevel * (slices + 1) * 3;
			int nindices = BondDetailLevel * 2 * slices * 3;
			float[] initialVertices = new float[nverts];
			int[] meshIndices = new int[nindices];
			for (int i = 0; i <= slices; i++)
			{
				for (int j = 0; j < BondDetailLevel; j++)
				{
					initialVertices[(i * BondDetailLevel + j) * 3] = (float)Math.Sin((float)j / BondDetailLevel * 6.2831f);
					// Ring heights run from -1 to +1 in equal steps; with 4 slices they are -1,
					// -0.5, 0, 0.5 and 1. Unlike GenerateBondMesh, ring 0 is the lowest here.
					initialVertices[(i * BondDetailLevel + j) * 3 + 1] = 2.0f * i / slices - 1;
					initialVertices[(i * BondDetailLevel + j) * 3 + 2] = (float)Math.Cos((float)j / BondDetailLevel * 6.2831f);
				}
			}
			for (int i = 0; i < slices; i++)
			{
				int arrayPos = i * BondDetailLevel;
				for (int j = 0; j < BondDetailLevel; j++)
				{
					// Each quad between rings i and i+1 gives triangles (j, j+1, j+n) and (j+1,
					// j+1+n, j+n), with j+1 taken modulo n so the last quad closes onto the first
					// point; entry (arrayPos+j)*6 holds both triangles' six corners.
					meshIndices[(arrayPos + j) * 6] = arrayPos + j; meshIndices[(arrayPos + j) * 6 + 1] = arrayPos + (j + 1) % BondDetailLevel;
					meshIndices[(arrayPos + j) * 6 + 2] = arrayPos + j + BondDetailLevel; meshIndices[(arrayPos + j) * 6 + 3] = arrayPos + (j + 1) % BondDetailLevel;
					meshIndices[(arrayPos + j) * 6 + 4] = arrayPos + (j + 1) % BondDetailLevel + BondDetailLevel; meshIndices[(arrayPos + j) * 6 + 5] = arrayPos + j + BondDetailLevel;
				}
			}
			
			// Radial normals for every ring vertex, then the two cap normals at vertex index
			// n*(slices+1) and the one after it.
			float[] planarVertices = new float[nverts+6];			// Captop + capbottom
			for (int i = 0; i <= slices; i++)
			{
				for (int j = 0; j < BondDetailLevel; j++)
				{
					planarVertices[(i * BondDetailLevel + j) * 3] = initialVertices[(i * BondDetailLevel + j) * 3];
					planarVertices[(i * BondDetailLevel + j) * 3 + 1] = 0;
					planarVertices[(i * BondDetailLevel + j) * 3 + 2] = initialVertices[(i * BondDetailLevel + j) * 3 + 2];
				}
			}
			planarVertices[nverts    ] = 0;		planarVertices[nverts + 1] = 1;		planarVertices[nverts + 2] = 0;
			planarVertices[nverts + 3] = 0;		planarVertices[nverts + 4] = -1;	planarVertices[nverts + 5] = 0;
			
			CM3DMeshForExport mesh = new CM3DMeshForExport();
			mesh.Vertices 	= initialVertices.ToList();
			mesh.Normals	= planarVertices.ToList();
			List<int> indices = [];
			indices.AddRange(meshIndices.SelectMany(a => new[] { a, a }));
			// topCenter-2 and topCenter-1 address the cap normals (0,1,0) and (0,-1,0) that follow
			// the ring normals.
			int topCenter	= BondDetailLevel * (slices + 1) + 2;
			// The bottom ring (ring 0, y=-1) is closed by a fan paired with the (0,-1,0) normal.
			for (int i = 2; i < BondDetailLevel; i++)
			{
				indices.Add(0); indices.Add(topCenter - 1); indices.Add(i-1);
				indices.Add(topCenter - 1); indices.Add(i); indices.Add(topCenter - 1);
			}
			// The top ring starts at n*slices; its fan uses the (0,1,0) normal and the opposite
			// corner order.
			for (int i = 2 + BondDetailLevel * slices; i < BondDetailLevel * (slices + 1); i++)
			{
				indices.Add(BondDetailLevel * slices); indices.Add(topCenter - 2); indices.Add(i);
				indices.Add(topCenter - 2); indices.Add(i-1); indices.Add(topCenter - 2);
			}
			mesh.Indices = indices;
			return mesh;
		}

		// Mesh for Polyhedron: a simple mesh with no sense of texture or lighting contrast.
		public CM3DMeshForExport GenerateMeshForPoly(CMPolyhedron poly, CMStructure structure)
		{
			CM3DMeshForExport mesh = new CM3DMeshForExport();
			List<float> vertices = [];
			List<float> normals = [];
			List<int> indices = [];
			// Vertices are stored relative to the polyhedron's centroid.
			CMVector centroid = poly.Centroid();
			int offset = 0;
			int count = 0;
			// Each face adds its own copy of its atoms' coordinates and one normal, so a corner
			// shared by several faces appears once per face.
			foreach (List<CMAtom> face in poly.Faces)
			{
				int count2 = face.Count;
				// Faces with fewer than three atoms add nothing and are not counted in the
				// offsets; GenerateFrameForPoly keeps the same rule so its indices line up with
				// these vertices.
				if (count2 < 3)
					continue;
				// Face normal from the first three atoms: (p3-p2) × (p1-p2), normalised.
				CMVector normalvec	= face[0].OrthoCoordinates;
				CMVector v2 			= face[1].OrthoCoordinates;
				CMVector v3 			= face[2].OrthoCoordinates;
				normalvec = CMVectorMath.SubtractVector(normalvec, v2);
				v3 = CMVectorMath.SubtractVector(v3, v2);
				v3 = CMVectorMath.Cross(v3, normalvec);
				CMVectorMath.NormalizeInPlace(v3);

				normals.Add((float)v3.X);
				normals.Add((float)v3.Y);
				normals.Add((float)v3.Z);
				CMVector center = new CMVector(0.0, 0.0, 0.0);
				foreach (CMAtom atomincell in face)
				{
					CMVector coord = atomincell.OrthoCoordinates;
					center = CMVectorMath.Add(center, coord);
					coord = CMVectorMath.SubtractVector(coord, centroid);
					vertices.Add((float)coord.X);
					vertices.Add((float)coord.Y);
					vertices.Add((float)coord.Z);
				}
				// Face centre relative to the centroid; a positive dot with the normal means the
				// normal points away from the centroid.
				center = CMVectorMath.CopyWithScale(center, 1.0 / count2);
				center = CMVectorMath.SubtractVector(center, centroid);
				double dot = CMVectorMath.Dot(center, v3);
				int holdOffset = offset;
				// Fan triangulation from the face's first vertex: count2-2 triangles, all paired
				// with this face's normal index count. Corner order is kept when the normal points
				// away from the centroid and swapped otherwise, so every face is wound the same
				// way relative to the centroid.
				for (int i = 0; i < count2 - 2; i++)
				{
					indices.Add(holdOffset);
					indices.Add(count);
					if (dot > 0)
					{
						indices.Add(holdOffset + i + 1);
						indices.Add(count);
						indices.Add(holdOffset + i + 2);
						indices.Add(count);
					}
					else
					{
						indices.Add(holdOffset + i + 2);
						indices.Add(count);
						indices.Add(holdOffset + i + 1);
						indices.Add(count);
					}
					offset++;
				}
				// The loop advanced offset by count2-2; adding 2 brings it to the next face's
				// first vertex, so a face of 4 atoms moves offset by 4.
				offset += 2;
				count++;
			}
			
			mesh.Vertices = vertices;
			mesh.Indices = indices;
			mesh.Normals = normals;
			return mesh;
		}

		// Mesh for Polyhedron Frame: Creates a 2-point line for each border along every visible face
		public CM3DMeshForExport GenerateFrameForPoly(CMPolyhedron poly, CMStructure structure)
		{
			// Returns indices only; they refer to the vertex list GenerateMeshForPoly builds for
			// the same polyhedron, so both must walk the faces in the same order and skip the same
			// faces.
			CM3DMeshForExport mesh = new();
			int offset = 0;
			List<int> indices = [];
			foreach (List<CMAtom> face in poly.Faces)
			{
				int count2 = face.Count;
				if (count2 < 3)
					continue;
				// With frame style none no segments are added, but offset still advances, and the
				// result is an empty index list.
				if (structure.PolyFrameStyle != CMPolyFrameStyle.kPolyFrameStyleNone)
				{
					int holdOffset = offset;
					// One segment per edge round the face, the last joining back to the face's
					// first vertex.
					for (int i = 0; i < count2; i++)
					{
						int nextOffset = i + 1;
						if (nextOffset >= count2) nextOffset = 0;
						indices.Add(holdOffset + i);
						indices.Add(holdOffset + nextOffset);
					}
				}
				offset += face.Count;
			}
			
			mesh.Indices	= indices;
			return mesh;
		}

		// Mesh for Ellipsoids
		public CM3DMeshForExport GenerateEllipsoidMesh(CMAtom atom, CMStructure structure, int detailLevel)
		{
			// Builds the ellipsoid as latitude rings from one pole to the other, with ring sizes
			// growing by kLayerIncrement towards the equator and shrinking after it, stitched
			// sector by sector; cutout styles leave a quarter wedge of the first half open.
			CM3DMeshForExport mesh = new();
			List<float> vertices = [];
			List<float> normals = [];
			List<int> indices = [];

			CMMatrix m = new (atom.OrthoAxes);
			CMVector v1 = new ();
			CMVector v2 = new ();
			CMVector v3 = new ();

			// Each row of OrthoAxes is an axis end point; subtracting the atom position gives the
			// three semi-axis vectors and their lengths a, b and c.
			for (int i = 0; i < 3; ++i)
			{
				v1[i] = m[0][i];
				v2[i] = m[1][i];
				v3[i] = m[2][i];
			}
			CMVector xo = new (atom.OrthoCoordinates);
			v1 = CMVectorMath.SubtractVector(v1, xo);
			double a = v1.Magnitude();
			v2 = CMVectorMath.SubtractVector(v2, xo);
			double b = v2.Magnitude();
			v3 = CMVectorMath.SubtractVector(v3, xo);
			double c = v3.Magnitude();
			bool areNegative = false;
			// Each axis is flipped to point towards +z, which leaves the ellipsoid's shape
			// unchanged.
			if (v1.Z < 0) v1 = CMVectorMath.CopyWithScale(v1, -1);
			if (v2.Z < 0) v2 = CMVectorMath.CopyWithScale(v2, -1);
			if (v3.Z < 0) v3 = CMVectorMath.CopyWithScale(v3, -1);
			CMVector cross = CMVectorMath.Cross(v1, v2);
			areNegative =  (CMVectorMath.Dot(cross, v3) < 0);

			// combinedMatrix first divides a local coordinate by a, b or c and then applies the
			// transposed matrix of the three axis vectors, so points laid out with semi-axes a, b
			// and c are carried onto the atom's axes.
			CMMatrix conversion = new CMMatrix(v1,v2,v3);
			conversion = CMMatrixMath.Transpose(conversion);

			// Cutout styles skip some sectors below and add a centre vertex with three face
			// normals at the end.
			bool hasCutout = CMGraphicsAtomsManager.DoesEllipsoidStyleHaveCutout(atom.EllipsoidStyle);
			GlmNet.vec4 normal = new();
			if (hasCutout)
			{
				CMVector normalized = CMVectorMath.Normalize(v1);
				CMVector other = new(0,1,0);
				CMVector axisOfRotation = CMVectorMath.Cross(normalized, other);
				double thetaOfShift = Math.Acos(normalized.Y);
				GlmNet.mat4 matrix = GlmNet.glm.rotate(
					(float)thetaOfShift, 
					new GlmNet.vec3((float)axisOfRotation.X, (float)axisOfRotation.Y, (float)axisOfRotation.Z));
				normal = new GlmNet.vec4(0,-1,0,1);
				normal = matrix * normal;
			}
			bool isFirst		= true;
			bool xorFinal 		= false;
			int vertexCount		= 0;
			int secondLayerEdges = 0;
			// firstLayerEdges is always the vertex index where the ring just added begins and
			// secondLayerEdges where the previous ring begins; they start at 1 and 0 because the
			// pole is vertex 0.
			int firstLayerEdges	= 1;
			int numIndices		= 0;
			CMMatrix translationMatrix	= CMMatrixMath.Identity();
			translationMatrix[0,0]	= a;
			translationMatrix[1,1]	= b;
			translationMatrix[2,2]	= c;
			CMMatrix shiftMatrix	= CMMatrixMath.Identity();
			shiftMatrix[0,0]		= 1.0f/a;
			shiftMatrix[1,1]		= 1.0f/b;
			shiftMatrix[2,2]		= 1.0f/c;
			CMMatrix combinedMatrix	= CMMatrixMath.MultiplyMatrix(conversion, shiftMatrix);

			// The largest semi-axis times detailLevel sets the resolution. numPoints is forced to
			// a multiple of 4 and at least 4: with max 8 it goes 6.28 → 6 → 8.
			double max	= a > b ? (a > c ? a : (b > c ? b : c)) : (b > c ? b : c);
			max *= detailLevel;
			int numPoints = (int)(2 * Math.PI * max/kLayerIncrement);
			if (numPoints % 2 == 1) numPoints++;
			if (numPoints / 2 % 2 == 1) numPoints+=2;
			if (numPoints < 4)
			{
				numPoints = 4;
			}
			// numPoints/2 steps of thetaIncrement reach from pole to pole, the first numPoints/4
			// ending at the equator. With numPoints 8 the steps are π/4 and the rings have 8, 16,
			// 8 and then 1 vertices.
			double thetaIncrement = 2 * Math.PI / numPoints;

			// The equator ring holds kLayerIncrement*numPoints/4 vertices, 16 in that example, the
			// most any ring has, which sizes both ring buffers.
			int numEntries 		= kLayerIncrement * numPoints / 4;
			CMVector[] firstLayer = new CMVector[numEntries];
			CMVector[] secondLayer = new CMVector[numEntries];
			// The pole (0,0,c) is vertex 0 and serves as the first previous ring, with one vertex.
			CMVector startPoint		= new(0, 0, c);
			CMVector currentPoint	= CMMatrixMath.MultiplyVector(combinedMatrix, startPoint);
			firstLayer[0]	= currentPoint;
			CMVector center = new(0, 0, 0);
			currentPoint	= CMVectorMath.SubtractVector(currentPoint, center);
			vertices.Add((float)currentPoint.X);
			vertices.Add((float)currentPoint.Y);
			vertices.Add((float)currentPoint.Z);
			CMVectorMath.NormalizeInPlace(currentPoint);
			normals.Add((float)currentPoint.X);
			normals.Add((float)currentPoint.Y);
			normals.Add((float)currentPoint.Z);
			vertexCount++;
			// switcher holds the previous ring's vertex count and layerIterate the new ring's.
			int switcher 		= 1;
			int layerIterate	= 0;
			CMVector[] currentLayer, lastLayer;
			int currentLayerEdges, lastLayerEdges;
			/*--Lay out the latitudes from the North Pole: each one has kLayerIncrement
			   more segments than the one before until the equator is reached, and
			   kLayerIncrement fewer after it. */
			CMVector tempHold 	= new (0, 0, c);
			bool firstTime 		= true;
			tempHold.Z = c;
			// Each pass adds one ring at polar angle count*thetaIncrement and stitches it to the
			// previous one.
			for(int count = 1; count <= numPoints/2; count++)
			{
				if (count <= numPoints / 4)
				{
					layerIterate += kLayerIncrement;
				}
				else
				{
					firstTime = false;
					layerIterate -= kLayerIncrement;
					// Past the equator the rings shrink; a size of 0 means the far pole, kept as a
					// single vertex.
					if (layerIterate == 0)
						layerIterate = 1;
				}
				double cosVal 	= count*thetaIncrement;
				// expIntercept is the ring's x half-width: solving x²/a² + z²/c² = 1 with z =
				// x/tan(angle) gives x = 1/sqrt(1/a² + 1/(c² tan²)), and z is then x/tan; expX
				// scales it by b/a for the y half-width.
				double expIntercept 	= Math.Sqrt(1 / (1 / (a*a) + 1/(c*c*Math.Tan(cosVal)*Math.Tan(cosVal))));
				double expX		= (b * expIntercept/a);
				tempHold.Z = expIntercept/Math.Tan(cosVal);
				double sinInc	= 2 * Math.PI / layerIterate;
				double sinVal 	= 0;
				if (layerIterate > 1)
				{
					// Half the points are computed on the y ≤ 0 side from x =
					// expIntercept·cos(angle); the other half are their reflections with x and y
					// negated, stored layerIterate/2 places later, so the ring runs round in
					// order.
					int subCount = layerIterate/2;
					for (int count2 = 0; count2 < subCount; count2++)
					{
						tempHold.X = expIntercept * Math.Cos(sinVal);
						tempHold.Y = (-expX * Math.Sqrt(1-(tempHold.X * tempHold.X) / (expIntercept * expIntercept)));
						CMVector xo2 = new(tempHold);
						CMVector xo3 = CMMatrixMath.MultiplyVector(combinedMatrix, xo2);
						secondLayer[count2] = xo3;
						xo2.X *= -1; xo2.Y *= -1;
						xo3 = CMMatrixMath.MultiplyVector(combinedMatrix, xo2);
						secondLayer[layerIterate/2 + count2] = xo3;
						sinVal += sinInc;
					}
					// The ring's points are appended in order, each normal a normalised copy of
					// the point's position.
					subCount = layerIterate;
					for (int count2 = 0; count2 < subCount; count2++)
					{
						CMVector point = CMVectorMath.SubtractVector(secondLayer[count2], center);
						vertices.Add((float)point.X); vertices.Add((float)point.Y); vertices.Add((float)point.Z);
						CMVectorMath.NormalizeInPlace(point);
						normals.Add((float)point.X); normals.Add((float)point.Y); normals.Add((float)point.Z);
						vertexCount++;
					}
				}
				else
				{
					// A ring of size 1 is the far pole (0,0,-c).
					CMVector xo2 = new(0,0,-c);
					CMVector xo3 = CMMatrixMath.MultiplyVector(combinedMatrix, xo2);
					xo3 = CMVectorMath.SubtractVector(xo3, center);
					vertices.Add((float)xo3.X); vertices.Add((float)xo3.Y); vertices.Add((float)xo3.Z);
					CMVectorMath.NormalizeInPlace(xo3);
					normals.Add((float)xo3.X); normals.Add((float)xo3.Y); normals.Add((float)xo3.Z);
					vertexCount++;
				}
				// currentLayer always names the ring with fewer vertices and lastLayer the larger
				// one: before the equator the previous ring is the smaller, after it the new one
				// is.
				if (count <= numPoints/4) 
				{
					currentLayer = firstLayer;
					lastLayer = secondLayer;
					currentLayerEdges 	= switcher;
					lastLayerEdges	= layerIterate;
				}
				else
				{
					currentLayer = secondLayer;
					lastLayer = firstLayer;
					currentLayerEdges 	= layerIterate;
					lastLayerEdges	= switcher;
				}
				// The band is stitched in kLayerIncrement sectors; for cutout styles only three
				// quarters of them (6 of 8) are built on the first half, which leaves the wedge
				// open.
				int innerIterations = kLayerIncrement;
				if (firstTime && hasCutout)
					innerIterations = 3 * kLayerIncrement / 4;
				for (int iterCount = 0; iterCount < innerIterations; iterCount++)
				{
					// For the first triangle, we check normal position against the
					// vertex calculations
					if (isFirst)
					{
						// The result, xorFinal, picks the corner order for every triangle of the
						// mesh.
						CMVector first 	= currentLayer[0];
						CMVector second = lastLayer[0];
						CMVector third	= lastLayer[1];
						first 	= CMVectorMath.SubtractVector(second, first);
						third 	= CMVectorMath.SubtractVector(third, first);
						CMVector firstCross = CMVectorMath.Cross(first, third);
						if (CMVectorMath.Dot(firstCross, second) < 0)
							xorFinal = true;
						isFirst = false;
					}
					// Triangles with an edge on the larger ring: lastLayerEdges/kLayerIncrement
					// per sector. Between the pole and an 8-vertex ring that is 1 per sector, 8 in
					// all, each meeting at the pole.
					int currentFullEdges 	= lastLayerEdges / kLayerIncrement;
					for(int incCount = 0; incCount < currentFullEdges; incCount++)
					{
						// currentLayerPos is on the smaller ring; currentLayerPos2 and
						// lastLayerPos are adjacent points on the larger ring; each wraps to 0 at
						// the end of its ring.
						int currentLayerPos 	= iterCount*currentLayerEdges/kLayerIncrement + incCount;
						if (currentLayerPos >= currentLayerEdges) currentLayerPos = 0;
						int currentLayerPos2	= iterCount*lastLayerEdges/kLayerIncrement + incCount;
						if (currentLayerPos2 >= lastLayerEdges) currentLayerPos2 = 0;
						int lastLayerPos		= currentLayerPos2 + 1;
						if (lastLayerPos >= lastLayerEdges) lastLayerPos = 0;
						// firstLayerEdges offsets the ring just added and secondLayerEdges the
						// previous ring, so the two halves of the ellipsoid swap which offset goes
						// with which position.
						if (count <= numPoints/4)
						{
							if (xorFinal)
							{
								indices.Add(firstLayerEdges + currentLayerPos2);	indices.Add(firstLayerEdges + currentLayerPos2);
								indices.Add(secondLayerEdges + currentLayerPos);	indices.Add(secondLayerEdges + currentLayerPos);
								indices.Add(firstLayerEdges + lastLayerPos);		indices.Add(firstLayerEdges + lastLayerPos);
							}
							else
							{
								indices.Add(secondLayerEdges + currentLayerPos);	indices.Add(secondLayerEdges + currentLayerPos);
								indices.Add(firstLayerEdges + currentLayerPos2);	indices.Add(firstLayerEdges + currentLayerPos2);
								indices.Add(firstLayerEdges + lastLayerPos);		indices.Add(firstLayerEdges + lastLayerPos);
							}
						}
						else
						{
							if (xorFinal)
							{
								indices.Add(firstLayerEdges + currentLayerPos);			indices.Add(firstLayerEdges + currentLayerPos);
								indices.Add(secondLayerEdges + currentLayerPos2);		indices.Add(secondLayerEdges + currentLayerPos2);
								indices.Add(secondLayerEdges + lastLayerPos);			indices.Add(secondLayerEdges + lastLayerPos);
							}
							else
							{
								indices.Add(secondLayerEdges + currentLayerPos2);		indices.Add(secondLayerEdges + currentLayerPos2);
								indices.Add(firstLayerEdges + currentLayerPos);			indices.Add(firstLayerEdges + currentLayerPos);
								indices.Add(secondLayerEdges + lastLayerPos);			indices.Add(secondLayerEdges + lastLayerPos);
							}
						}
						numIndices++;
					}
					// Triangles with an edge on the smaller ring:
					// currentLayerEdges/kLayerIncrement per sector, none when the smaller ring is
					// a pole. Between rings of 8 and 16, each sector gets two triangles on the big
					// ring and one on the small ring.
					currentFullEdges	= currentLayerEdges / kLayerIncrement;
					for (int incCount = 0; incCount < currentFullEdges; incCount++)
					{
						int currentLayerPos 	= iterCount*currentLayerEdges/kLayerIncrement + incCount;
						if (currentLayerPos >= currentLayerEdges) currentLayerPos = 0;
						int currentLayerPos2 	= currentLayerPos + 1;
						if (currentLayerPos2 >= currentLayerEdges) currentLayerPos2 = 0;
						int lastLayerPos		= iterCount*lastLayerEdges/kLayerIncrement + incCount + 1;
						if (lastLayerPos >= lastLayerEdges) lastLayerPos = 0;

						if (count <= numPoints/4)
						{
							if (xorFinal)
							{
								indices.Add(firstLayerEdges + lastLayerPos);		indices.Add(firstLayerEdges + lastLayerPos);
								indices.Add(secondLayerEdges + currentLayerPos);	indices.Add(secondLayerEdges + currentLayerPos);
								indices.Add(secondLayerEdges + currentLayerPos2);	indices.Add(secondLayerEdges + currentLayerPos2);
							}
							else
							{
								indices.Add(secondLayerEdges + currentLayerPos);	indices.Add(secondLayerEdges + currentLayerPos);
								indices.Add(firstLayerEdges + lastLayerPos);		indices.Add(firstLayerEdges + lastLayerPos);
								indices.Add(secondLayerEdges + currentLayerPos2);	indices.Add(secondLayerEdges + currentLayerPos2);
							}
						}
						else
						{
							if (xorFinal)
							{
								indices.Add(firstLayerEdges + currentLayerPos);			indices.Add(firstLayerEdges + currentLayerPos);
								indices.Add(secondLayerEdges + lastLayerPos);			indices.Add(secondLayerEdges + lastLayerPos);
								indices.Add(firstLayerEdges + currentLayerPos2);		indices.Add(firstLayerEdges + currentLayerPos2);
							}
							else
							{
								indices.Add(secondLayerEdges + lastLayerPos);		indices.Add(secondLayerEdges + lastLayerPos);
								indices.Add(firstLayerEdges + currentLayerPos);				indices.Add(firstLayerEdges + currentLayerPos);
								indices.Add(firstLayerEdges + currentLayerPos2);		indices.Add(firstLayerEdges + currentLayerPos2);
							}
						}
						numIndices++;
					}
				}
				// The ring just built becomes the previous ring for the next pass, and its vertex
				// count and start index are carried forward.
				currentLayer = firstLayer;
				firstLayer = secondLayer;
				secondLayer = currentLayer;
				switcher = layerIterate;
				secondLayerEdges = firstLayerEdges;
				firstLayerEdges = vertexCount;
			}

			// The cutout's centre vertex (0,0,0) comes last, and three normals from the rows of
			// conversion follow the per-vertex normals, one for each flat face of the cut.
			if (hasCutout)
			{
				vertices.Add(0); vertices.Add(0); vertices.Add(0);
				normals.Add((float)conversion[0][0]); normals.Add((float)conversion[0][1]); normals.Add((float)conversion[0][2]);
				normals.Add((float)conversion[1][0]); normals.Add((float)conversion[1][1]); normals.Add((float)conversion[1][2]);
				normals.Add((float)conversion[2][0]); normals.Add((float)conversion[2][1]); normals.Add((float)conversion[2][2]);
			}
			mesh.Vertices	= vertices;
			mesh.Indices	= indices;
			mesh.Normals	= normals;
			
			return mesh;
		}
		
		// Mesh for Ellipsoid Cutout mesh for atoms
		public CM3DMeshForExport GenerateEllipsoidCutoutMeshForAtom(CMAtom atom, CMStructure structure, int detailLevel, CM3DMeshForExport vertexMesh)
		{
			// Adds the flat faces of the cutout to a vertex list that GenerateEllipsoidMesh made
			// for the same atom and detailLevel; a, b, c and numPoints are recomputed the same way
			// so the ring layout matches.
			CM3DMeshForExport mesh = new CM3DMeshForExport();
			mesh.Vertices = vertexMesh.Vertices;
			mesh.Normals = vertexMesh.Normals;
			List<int> indices = [];

			CMMatrix m = new CMMatrix(atom.OrthoAxes);
			CMVector v1 = new CMVector();
			CMVector v2 = new CMVector();
			CMVector v3 = new CMVector();

			for (int i = 0; i < 3; ++i)
			{
				v1[i] = m[0][i];
				v2[i] = m[1][i];
				v3[i] = m[2][i];
			}
			CMVector xo = atom.OrthoCoordinates;
			v1 = CMVectorMath.SubtractVector(v1, xo);
			double a = v1.Magnitude();
			v2 = CMVectorMath.SubtractVector(v2, xo);
			double b = v2.Magnitude();
			v3 = CMVectorMath.SubtractVector(v3, xo);
			double c = v3.Magnitude();
			bool areNegative = false;
			if (v1.Z < 0) v1 = CMVectorMath.CopyWithScale(v1, -1);
			if (v2.Z < 0) v2 = CMVectorMath.CopyWithScale(v2, -1);
			if (v3.Z < 0) v3 = CMVectorMath.CopyWithScale(v3, -1);
			CMVector cross = CMVectorMath.Cross(v1, v2);
			areNegative =  (CMVectorMath.Dot(cross, v3) < 0);

			double max	= a > b ? (a > c ? a : (b > c ? b : c)) : (b > c ? b : c);
			max *= detailLevel;
			int numPoints = (int)(2 * Math.PI * max/kLayerIncrement);
			int numEntries 		= kLayerIncrement;
			if (numPoints % 2 == 1) numPoints++;
			if (numPoints / 2 % 2 == 1) numPoints+=2;
			if (numPoints < 4)
			{
				numPoints = 4;
				numEntries = (int)(2 * Math.PI * max/numPoints);
			}
			// Index of the last vertex, the cutout centre; that vertex has no normal of its own,
			// so normal indices numIndices, +1 and +2 are the three face normals appended after
			// the per-vertex ones.
			int numIndices = vertexMesh.Vertices.Count / 3 - 1;

			// areNegative (axes forming a left-handed set after the z flips) sets the corner
			// order: the centre goes first when false and second when true.
			if (!areNegative)
			{
				indices.Add(numIndices); indices.Add(numIndices);
			}
			indices.Add(0); indices.Add(numIndices);
			if (areNegative)
			{
				indices.Add(numIndices); indices.Add(numIndices);
			}
			// First face, normal numIndices: a fan from the centre through vertex 0 (the pole) and
			// then the first vertex of each ring on the first half.
			indices.Add(1); indices.Add(numIndices);
			int numCount2 = 1;
			for (int i = 1; i < numPoints / 4; i++)
			{
				if (!areNegative)
				{
					indices.Add(numIndices); indices.Add(numIndices);
				}
				indices.Add(numCount2); indices.Add(numIndices);
				if (areNegative)
				{
					indices.Add(numIndices); indices.Add(numIndices);
				}
				// Ring k starts at 1 + kLayerIncrement·(1+...+(k-1)): vertices 1, 9, 25 when
				// kLayerIncrement is 8.
				numCount2 += (i*kLayerIncrement);
				indices.Add(numCount2); indices.Add(numIndices);
			}
			// Second face, normal numIndices+1: a fan through the point three quarters of the way
			// round each ring, where the skipped sectors begin.
			int numCount = 0;
			numCount2 = 0;
			for (int i = 1; i <= numPoints / 4; i++)
			{
				if (!areNegative)
				{
					indices.Add(numCount); indices.Add(numIndices + 1);
				}
				indices.Add(numIndices); indices.Add(numIndices + 1);
				if (areNegative)
				{
					indices.Add(numCount); indices.Add(numIndices + 1);
				}
				numCount2 += i;
				// numCount is kLayerIncrement·(1+...+i) - ((kLayerIncrement/4)·i - 1); with 8 that
				// gives 7 on ring 1 (start 1, 6 places on) and 21 on ring 2 (start 9, 12 places
				// on).
				numCount = numCount2 * kLayerIncrement;
				numCount -= (kLayerIncrement / 4) * i - 1;
				indices.Add(numCount); indices.Add(numIndices+1);
			}
			// Third face, normal numIndices+2, covers the last quarter of the equator ring. With q
			// = numPoints/4, the equator starts at kLayerIncrement·(1+...+(q-1)) + 1 and ends at
			// kLayerIncrement·(1+...+q).
			numCount2 = 0;
			for (int i = 0; i < numPoints / 4; i++)
			{
				numCount2 += i;
			}
			int endNumber	= (numCount2+(numPoints/4))*kLayerIncrement;
			numCount2 *= kLayerIncrement;
			numCount2++;
			// switcher keeps the equator's first vertex for the closing triangle.
			int switcher = numCount2;
			// Skips three quarters of the equator; with q 2 the ring is 9..24 and the fan runs
			// through 21, 22, 23 and 24.
			numCount2 += ((3*kLayerIncrement)/4)*(numPoints/4);
			for (; numCount2 < endNumber; numCount2++)
			{
				if (!areNegative)
				{
					indices.Add(numCount2); indices.Add(numIndices + 2);
				}
				indices.Add(numIndices); indices.Add(numIndices + 2);
				if (areNegative)
				{
					indices.Add(numCount2); indices.Add(numIndices + 2);
				}
				indices.Add(numCount2+1); indices.Add(numIndices+2);
			}
			// Closing triangle from the ring's last vertex back to its first.
			if (!areNegative)
			{
				indices.Add(numCount2); indices.Add(numIndices + 2);
			}
			indices.Add(numIndices); indices.Add(numIndices + 2);
			if (areNegative)
			{
				indices.Add(numCount2); indices.Add(numIndices + 2);
			}
			indices.Add(switcher); indices.Add(numIndices+2);
			
			mesh.Indices	= indices;
			return mesh;
		}
		
		// Mesh for Ellipsoid Equators - used for General Equators and 
		// Principal Plane Equators
		public CM3DMeshForExport GenerateEllipsoidEquators(CMAtom atom, CMStructure structure, int detailLevel)
		{
			// Builds three thin bands, one along each principal ellipse; each ellipse point is
			// doubled into two points a small distance either side of its plane, and the pairs are
			// joined into a strip of triangles.
			CM3DMeshForExport mesh = new CM3DMeshForExport();
			List<float> vertices = [];
			List<float> normals = [];
			List<int> indices = [];
			List<float>[] allVertices = new List<float>[3];
			float[][] allIndices = new float[3][];
			CMMatrix m = new CMMatrix(atom.OrthoAxes);
			CMVector xo = new CMVector(atom.OrthoCoordinates);
			string[] normalText = new string[3];
			int offset = 0;
			for (int i=0; i < 3; i++)
			{
				CMVector v1 = new CMVector(m[i][0], m[i][1], m[i][2]);
				int itemp = (i+1)%3;
				CMVector v2 = new CMVector(m[itemp][0], m[itemp][1], m[itemp][2]);
				// Ellipse in the plane of axes i and i+1 (mod 3), as coordinates relative to the
				// atom position.
				allVertices[i] = GetPrincipalEllipse(structure, v1, v2, xo, detailLevel);
				
				int itemp2 = (i+2) % 3;
				CMVector v3 = new (m[itemp2][0], m[itemp2][1], m[itemp2][2]);
				// The remaining axis gives the band's thickness direction; scaled to 0.005, it is
				// added and subtracted at each point and is also written as that point's normal.
				CMVector normal = CMVectorMath.SubtractVector(v3, xo);
				CMVectorMath.NormalizeInPlace(normal);
				normal = CMVectorMath.CopyWithScale(normal, 0.005);
				int iterCnt = allVertices[i].Count / 3;
				allIndices[i] = new float[allVertices[i].Count * 2];
				normalText[i] = "";
				// Two strip vertices per ellipse point.
				int vertexNumber = iterCnt * 2;
				bool shouldBeShifted = false;
				float x, y, z;
				// Orientation test on ellipse points 0, 1 and 3: when their cross product points
				// against point 1, the strip's corner order is swapped. It reads the fourth point,
				// which any detailLevel of 1 or more provides.
				x = allVertices[i][0]; y = allVertices[i][1]; z = allVertices[i][2];
				CMVector fromOrigin = new CMVector(x, y, z);
				x = allVertices[i][3]; y = allVertices[i][4]; z = allVertices[i][5];
				CMVector planarCenter = new CMVector(x, y, z);
				x = allVertices[i][9]; y = allVertices[i][10]; z = allVertices[i][11];
				CMVector first = new CMVector(x, y, z);
				fromOrigin = CMVectorMath.SubtractVector(planarCenter, fromOrigin);
				first = CMVectorMath.SubtractVector(planarCenter, first);
				fromOrigin = CMVectorMath.Cross(fromOrigin, first);
				if (CMVectorMath.Dot(fromOrigin, planarCenter) < 0)
				{
					shouldBeShifted = true;
					fromOrigin = CMVectorMath.CopyWithScale(fromOrigin, -1.0);
				}
				for (int j=0; j < iterCnt; j++)
				{
					x = allVertices[i][j*3]; y = allVertices[i][j*3+1]; z = allVertices[i][j*3+2];
					allIndices[i][j*6]		= x + (float)normal.X;	allIndices[i][j*6+1] 	= y + (float)normal.Y;	allIndices[i][j*6+2]	= z + (float)normal.Z;
					allIndices[i][j*6+3]	= x - (float)normal.X;	allIndices[i][j*6+4]	= y - (float)normal.Y;	allIndices[i][j*6+5]	= z - (float)normal.Z;
					
					for (int count=0; count < 6; count++)
					{
						vertices.Add(allIndices[i][j*6+count]);
					}
					
					// Strip vertices 2j (plus side) and 2j+1 (minus side) join 2j+2 and 2j+3 of
					// the next point, wrapping modulo vertexNumber so the band closes; the
					// triangles are (2j, 2j+1, 2j+2) and (2j+1, 2j+3, 2j+2).
					int j2, k, k2;
					j2 = j * 2;
					k = j2 + 1;
					k2 = (j2 + 2) % vertexNumber;
					int l2 = (j2 + 3) % vertexNumber;
					// Swapping k and k2 reverses both triangles' winding.
					if (shouldBeShifted)
					{
						int jhold = k2;
						k2 = k;
						k = jhold;
					}
					CMVector normalized = new CMVector(x,y,z);
					CMVectorMath.NormalizeInPlace(normalized);
					normals.Add((float)normal.X);
					normals.Add((float)normal.Y);
					normals.Add((float)normal.Z);
					// One normal per ellipse point, so the earlier ellipses hold offset / 2 normals.
					int thisCount = offset / 2 + j;
					int nextCount = offset / 2 + (j+1) % iterCnt;
					indices.Add(offset + j2);	indices.Add(thisCount);
					indices.Add(offset + k);	indices.Add(thisCount);
					indices.Add(offset + k2);	indices.Add(nextCount);

					indices.Add(offset + k);	indices.Add(thisCount);
					indices.Add(offset + l2);	indices.Add(nextCount);
					indices.Add(offset + k2);	indices.Add(nextCount);
				}
				// offset counts the strip vertices of the earlier bands, so the next band's
				// indices start after them.
				offset += vertexNumber;
			}
			mesh.Vertices	= vertices;
			mesh.Normals	= normals;
			mesh.Indices	= indices;
			return mesh;
		}
		
		// Mesh for Ellipsoid Outlines - simply a circle for each axis
		public CM3DMeshForExport GenerateEllipsoidEquatorLinesForAtom(CMAtom atom, CMStructure structure, int detailLevel)
		{
			// Three closed loops, one per principal plane, drawn as line segments; each loop's
			// indices start where the previous loop's points end. With detailLevel 16 each loop
			// has 64 points.
			CM3DMeshForExport mesh = new CM3DMeshForExport();
			List<float> vertices = [];
			List<int> indices = [];

			CMMatrix m = new CMMatrix(atom.OrthoAxes);
			CMVector xo = atom.OrthoCoordinates;
			int offset = 0;
			for (int i=0; i < 3; i++)
			{
				CMVector v1 = new CMVector(m[i][0], m[i][1], m[i][2]);
				int itemp = (i+1)%3;
				CMVector v2 = new CMVector(m[itemp][0], m[itemp][1], m[itemp][2]);
				List<float> verts = GetPrincipalEllipse(structure, v1, v2, xo, detailLevel);
				vertices.AddRange(verts);
				// itemp2 is one past this loop's last point index; the last point's segment wraps
				// back to offset.
				int itemp2 = verts.Count / 3 + offset;
				for (int jCount = offset; jCount < itemp2; jCount++)
				{
					int next = jCount + 1;
					if (next >= itemp2) next = offset;
					indices.Add(jCount);	indices.Add(next);
				}
				offset = itemp2;
			}
			mesh.Vertices	= vertices;
			mesh.Indices	= indices;
			return mesh;
		}

		public CM3DMeshForExport GenerateEllipsoidOutline2ForAtom(CMAtom atom, CMStructure structure, int detailLevel)
		{
			//Outline of the ellipsoid seen along the z axis: an ellipse is fitted through the boundary
			//radii in three directions of the xy plane and drawn as a loop of line segments.
			CM3DMeshForExport mesh = new CM3DMeshForExport();
			// The rows of m are the three semi-axis vectors, axis end points minus the atom
			// position.
			CMMatrix m = new CMMatrix();
			CMVector xo = new (atom.OrthoCoordinates);
			for (int j = 0; j < 3; ++j)
			{
				m.Matrix[j, 0] = atom.OrthoAxes[j][0] - xo.X;
				m.Matrix[j, 1] = atom.OrthoAxes[j][1] - xo.Y;
				m.Matrix[j, 2] = atom.OrthoAxes[j][2] - xo.Z;
			}
			CMVector v1 = new (m[0][0], m[0][1], m[0][2]);
			CMVector v2 = new (m[1][0], m[1][1], m[1][2]);
			CMVector v3 = new (m[2][0], m[2][1], m[2][2]);
			double a = v1.Magnitude();
			double b = v2.Magnitude();
			double c = v3.Magnitude();
			CMVector v4 = new (1, 0, 0);
			CMVector v5 = new (0, 1, 0);
			CMVector v6 = new (1, 1, 0);
			double max;

			// Boundary radius along x, y and the xy diagonal; each direction is scaled to that
			// length and moved to the atom position, giving three outline points for
			// GetEllipseFromPoints.
			max	= CMGraphicsAtomsManager.GetBoundaryEllipseRadius(new CMMatrix(v1, v2, v3), v4);
			double magnitude = v4.Magnitude();
			v4.X *= max / magnitude;
			v4.Y *= max / magnitude;
			v4.Z *= max / magnitude;

			max	= CMGraphicsAtomsManager.GetBoundaryEllipseRadius(new CMMatrix(v1, v2, v3), v5);
			magnitude = v5.Magnitude();
			v5.X *= max / magnitude;
			v5.Y *= max / magnitude;
			v5.Z *= max / magnitude;

			max	= CMGraphicsAtomsManager.GetBoundaryEllipseRadius(new CMMatrix(v1, v2, v3), v6);
			magnitude = v6.Magnitude();
			v6.X *= max / magnitude;
			v6.Y *= max / magnitude;
			v6.Z *= max / magnitude;
			for (int count = 0; count < 3; count++)
			{
				v4[count] += xo[count];
				v5[count] += xo[count];
				v6[count] += xo[count];
			}
			GetEllipseFromPoints(v4, v5, v6, xo,
									out double uCalc, out double vCalc, out double Theta);
			CMVector vectU		= new ();
			CMVector vectV		= new ();
			double uNew, vNew, wNew;
			// vectU is the fitted semi-axis uCalc at angle Theta in the xy plane, given the z that
			// x²/a² + y²/b² + z²/c² = 1 would assign it, or 0 when that has no solution; vectV
			// does the same for vCalc at right angles.
			uNew 	= uCalc * Math.Cos(Theta);
			vNew	= uCalc * Math.Sin(Theta);
			wNew	= 1 - uNew * uNew / (a*a) - vNew * vNew / (b*b);
			if (wNew > 0)
				wNew	= c * Math.Sqrt(wNew);
			else
				wNew	= 0;
			vectU.X	= uNew;
			vectU.Y	= vNew;
			vectU.Z	= wNew;
			uNew	= -vCalc * Math.Sin(Theta);
			vNew	= vCalc * Math.Cos(Theta);
			wNew	= 1 - uNew * uNew / (a*a) - vNew * vNew / (b*b);
			if (wNew > 0)
				wNew	= c * Math.Sqrt(wNew);
			else
				wNew	= 0;
			vectV.X	= uNew;
			vectV.Y	= vNew;
			vectV.Z	= wNew;
			double travel	= 0;		
			// detailLevel points on u·cos t + v·sin t, scaled 1% larger, joined into a closed
			// loop.
			double increment = 2 * Math.PI / detailLevel;
			
			List<float> vertices	= new();
			List<int> indices 		= new();
			for (int layer = 0; layer < detailLevel; layer++)
			{
				double cosVar	= 1.01 * Math.Cos(travel);
				double sinVar	= 1.01 * Math.Sin(travel);
				CMVector cosHolder	= CMVectorMath.CopyWithScale(vectU, cosVar);
				CMVector sinHolder	= CMVectorMath.CopyWithScale(vectV, sinVar);
				CMVector finalHolder	= CMVectorMath.Add(cosHolder, sinHolder);
				vertices.Add((float)finalHolder.X);
				vertices.Add((float)finalHolder.Y);
				vertices.Add((float)finalHolder.Z);
				
				int layerHold = layer+1;
				if (layerHold >= detailLevel) layerHold = 0;
				indices.Add(layer);
				indices.Add(layerHold);
				travel += increment;
			}
			mesh.Vertices	= vertices;
			mesh.Indices	= indices;
			return mesh;
		}
		
		// Mesh for Ellipsoid Cutout Faces: three sets of six lines that 
		// run out to the edge of the ellipsoid
		public CM3DMeshForExport GenerateEllipsoidCutoutLines(CMAtom atom, CMStructure structure)
		{
			CM3DMeshForExport mesh = new CM3DMeshForExport();
			List<float> vertices = [];
			List<int> indices = [];
			CMMatrix m = new CMMatrix(atom.OrthoAxes);
			
			// Turns each axis end point into a semi-axis vector relative to the atom.
			for (int i = 0; i < 3; ++i)
			{
				m.Matrix[i, 0] -= atom.OrthoCoordinates.X;
				m.Matrix[i, 1] -= atom.OrthoCoordinates.Y;
				m.Matrix[i, 2] -= atom.OrthoCoordinates.Z;
			}
			CMMatrixMath.Invert(m, out CMMatrix inverse);
			CMVector conversion = new CMVector();
			CMVector v4 = new CMVector(m[0][0], m[0][1], m[0][2]);
			CMVector v5 = new CMVector(m[1][0], m[1][1], m[1][2]);
			CMVector v6 = new CMVector(m[2][0], m[2][1], m[2][2]);
			
			// Math.Sign of each axis's z; multiplying by it points every axis towards +z, as
			// GenerateEllipsoidMesh does when it flips axes.
			conversion.X = Math.Sign(v4.Z);
			conversion.Y = Math.Sign(v5.Z);
			conversion.Z = Math.Sign(v6.Z);
			CMVector center = new CMVector(0, 0, 0);
			// Step of 2/12 = 1/6 of an axis between successive lines.
			CMVector hold1 = CMVectorMath.CopyWithScale(v4, 2.0f / 12.0f * conversion.X);
			CMVector hold2 = CMVectorMath.CopyWithScale(v5, 2.0f / 12.0f * conversion.Y);
			CMVector hold3 = CMVectorMath.CopyWithScale(v6, 2.0f / 12.0f * conversion.Z);
			int offsetNumber = 0;
			// All points are raised by 0.125 in z.
			float zVal = 0.125f;
			// First set: six lines along the second axis, their start stepping along the first
			// axis by 1/6 each time. Line i runs cos(asin((i+1)/7)) = sqrt(1-((i+1)/7)²) of the
			// axis: about 0.99 for i 0 and 0.52 for i 5, so the lines shorten towards the rim.
			for (int i = 0; i < 6; i++)
			{
				vertices.Add((float)center.X);
				vertices.Add((float)center.Y);
				vertices.Add((float)center.Z+zVal);
				double angle = Math.Asin((i + 1) / 7f);
				CMVector bounding = CMVectorMath.CopyWithScale(v5, Math.Cos(angle) * conversion.Y);
				bounding = CMVectorMath.Add(center, bounding);
				vertices.Add((float)bounding.X);
				vertices.Add((float)bounding.Y);
				vertices.Add((float)bounding.Z+zVal);
				center = CMVectorMath.Add(center, hold1);
				indices.Add(2 * i);
				indices.Add(2 * i + 1);
			}
			// offsetNumber counts the lines drawn so far; each line owns two vertices, hence
			// 2*(offsetNumber+i).
			offsetNumber += 6;
			center = new CMVector(0, 0, 0);
			// Second set: lines along the third axis, stepping along the second.
			for (int i = 0; i < 6; i++)
			{
				vertices.Add((float)center.X);
				vertices.Add((float)center.Y);
				vertices.Add((float)center.Z+zVal);
				double angle = Math.Asin((i + 1) / 7f);
				CMVector bounding = CMVectorMath.CopyWithScale(v6, Math.Cos(angle) * conversion.Z);
				bounding = CMVectorMath.Add(center, bounding);
				vertices.Add((float)bounding.X);
				vertices.Add((float)bounding.Y);
				vertices.Add((float)bounding.Z+zVal);
				center = CMVectorMath.Add(center, hold2);
				indices.Add(2*(offsetNumber+i));
				indices.Add(2*(offsetNumber+i)+1);
			}
			offsetNumber += 6;
			center = new CMVector(0, 0, 0);
			// Third set: lines along the first axis, stepping along the third.
			for (int i = 0; i < 6; i++)
			{
				vertices.Add((float)center.X);
				vertices.Add((float)center.Y);
				vertices.Add((float)center.Z+zVal);
				double angle = Math.Asin((i + 1) / 7f);
				CMVector bounding = CMVectorMath.CopyWithScale(v4, Math.Cos(angle) * conversion.X);
				bounding = CMVectorMath.Add(center, bounding);
				vertices.Add((float)bounding.X);
				vertices.Add((float)bounding.Y);
				vertices.Add((float)bounding.Z+zVal);
				center = CMVectorMath.Add(center, hold3);
				indices.Add(2*(offsetNumber+i));
				indices.Add(2*(offsetNumber+i)+1);
			}
			mesh.Vertices	= vertices;
			mesh.Indices	= indices;
			return mesh;
		}
		
		/// <summary>
		/// Distance from the centre to the ellipsoid surface in direction uvw, for semi-axis
		/// vectors taken as perpendicular: 1/sqrt(Σ cos²/len²) over the three axes. Axes of 1, 2
		/// and 2 give 1 along the first and about 1.265 halfway between the first two.
		/// </summary>
		private double GetEllipsoidRadius (CMVector xoA, CMVector xoB, CMVector xoC, CMVector uvw)
		{
			double result = 0;
			double magA, magB, magC, magAngleA, magAngleB, magAngleC;
			double magUVW = uvw.Magnitude();
			magA = xoA.Magnitude();
			magB = xoB.Magnitude();
			magC = xoC.Magnitude();
			magAngleA = CMVectorMath.Dot(xoA, uvw) / (magA * magUVW);
			magAngleB = CMVectorMath.Dot(xoB, uvw) / (magB * magUVW);
			magAngleC = CMVectorMath.Dot(xoC, uvw) / (magC * magUVW);
			result = Math.Sqrt(1.0 / 
				(magAngleA * magAngleA / (magA * magA) 
				+ magAngleB * magAngleB / (magB * magB)
				+ magAngleC * magAngleC / (magC * magC)));
			return result;
		}
		
		/// <summary>
		/// Fits a centred ellipse A·x² + B·xy + C·y² = 1 through three points, using only their x
		/// and y relative to xo0, and returns semi-axis lengths a, b and the angle theta of a.
		/// Returns false with all outputs 0 when the system is singular.
		/// </summary>
		private bool GetEllipseFromPoints(CMVector xo1, CMVector xo2, CMVector xo3, CMVector xo0,
									out double a, out double b, out double theta)
		{
			double c,d,e,f,g;
			CMVector vec1	= new (), vec2 	= new (), vec3 	= new ();
			CMMatrix m1		= new (), m2	= new ();
			CMVector vc1	= new ();
			double a1, a2, a3;
			double Amajor, Bminor;
			a = Amajor = 0;
			theta	= Bminor = 0;
			double tbase = 0.0;
			double sinTheta = 0;
			short count = 0;
			for (; count < 2; count++)
			{
				vec1[count] = xo1[count] - xo0[count];
				vec2[count] = xo2[count] - xo0[count];
				vec3[count] = xo3[count] - xo0[count];
			}
			vec1.Z = vec2.Z = vec3.Z = 0;
			a1 = Math.Sqrt(vec1.X * vec1.X + vec1.Y * vec1.Y);
			a2 = Math.Sqrt(vec2.X * vec2.X + vec2.Y * vec2.Y);
			a3 = Math.Sqrt(vec3.X * vec3.X + vec3.Y * vec3.Y);
			// Each row is (x², xy, y²) of one point, so m1·(A,B,C) = (1,1,1).
			m1.Matrix[0, 0] = vec1.X * vec1.X;
			m1.Matrix[0, 1] = vec1.Y * vec1.X;
			m1.Matrix[0, 2] = vec1.Y * vec1.Y;
			m1.Matrix[1, 0] = vec2.X * vec2.X;
			m1.Matrix[1, 1] = vec2.X * vec2.Y;
			m1.Matrix[1, 2] = vec2.Y * vec2.Y;
			m1.Matrix[2, 0] = vec3.X * vec3.X;
			m1.Matrix[2, 1] = vec3.X * vec3.Y;
			m1.Matrix[2, 2] = vec3.Y * vec3.Y;
			if (!CMMatrixMath.Invert(m1, out m2))
			{
				theta = a = b = 0.0;
				return false;
			}
			// Row sums of the inverse are m2·(1,1,1), the coefficients A, B, C, stored in vc1.
			for (count = 0; count < 3; ++count)
				vc1[count] = m2[count][0] + m2[count][1] + m2[count][2];
			// a² and b² are 2/(A+C ± sqrt((A-C)²+B²)), the reciprocals of the quadratic form's
			// eigenvalues. For A 0.25, B 0, C 1: the root is 0.75, a² = 1 and b² = 4.
			Amajor = 2.0 / (vc1.X + vc1.Z + Math.Sqrt((vc1.X - vc1.Z) * (vc1.X - vc1.Z) + (vc1.Y) * vc1.Y));
			Bminor = 2.0 / (vc1.X + vc1.Z - Math.Sqrt((vc1.X - vc1.Z) * (vc1.X - vc1.Z) + (vc1.Y) * vc1.Y));
			a = Math.Sqrt(Amajor);
			b = Math.Sqrt(Bminor);
			// sin 2θ from B, clamped to [-1, 1] so Asin stays defined; Asin then returns θ only
			// within [-π/4, π/4].
			sinTheta = vc1.Y * Amajor * Bminor / (Bminor - Amajor);
			if (sinTheta > 1) sinTheta = 1;
			else if (sinTheta < -1) sinTheta = -1;
			theta = 0.5 * Math.Asin(sinTheta);

			// To decide whether a lies at θ or at π/2-θ, point 1 is put through the ellipse
			// equation under both choices (f and g) and the one nearer 1 wins. For the ellipse
			// above with point 1 at (2,0), f = 4 and g = 1, so θ becomes π/2 and a = 1 lies along
			// y.
			tbase	= Math.Atan(vec1.Y / vec1.X);
			c = tbase - theta;
			d = tbase - Math.PI/2 + theta;
			f = a1 * a1 * Math.Cos(c) * Math.Cos(c) / Amajor + a1 * a1 * Math.Sin(c) * Math.Sin(c) / Bminor;
			g = a1 * a1 * Math.Cos(d) * Math.Cos(d) / Amajor + a1 * a1 * Math.Sin(d) * Math.Sin(d) / Bminor;
			if (Math.Abs(g - 1) < Math.Abs(f - 1))
				theta = Math.PI / 2 - theta;
			return true;
		}
		
		/// <summary>
		/// Points of the ellipse with conjugate semi-axes pointA-centre and pointB-centre,
		/// 4*detailLevel of them in order round the curve starting at pointA, returned as a flat
		/// x,y,z list relative to centre; null when detailLevel is 0.
		/// </summary>
		private List<float> GetPrincipalEllipse(CMStructure structure, CMVector pointA, 
													CMVector pointB, CMVector centre, int detailLevel)
		{
			double beta, ell1sq, ell1, ell2sq, ell2;
			double sinn, coss, rad;
			CMVector ell1Axis, ell2Axis, startVector;
			startVector 	= new (pointA);
			CMVector endVector	= new (pointB);
			ell1Axis 		= CMVectorMath.SubtractVector(startVector, centre);
			ell2Axis		= CMVectorMath.SubtractVector(endVector, centre);
			ell1	= ell1Axis.Magnitude();
			ell1sq	= ell1 * ell1;
			ell2	= ell2Axis.Magnitude();
			ell2sq	= ell2 * ell2;
			uint detail = (uint)(4 * detailLevel);
			if (detail == 0) return null;
			CMVector[] vector = new CMVector[detail];

			rad = (float)(2.0*Math.PI) / detail;
			// The four axis ends sit at the quarter positions; detailLevel 1 gives just these four
			// points.
			vector[0] = startVector;
			vector[detail/4] = endVector;
			vector[detail/2] = CMVectorMath.SubtractVector(centre, ell1Axis);
			vector[3*detail/4] = CMVectorMath.SubtractVector(centre, ell2Axis);
	
			beta = 0;
			CMVector temp, temp2;
			for (uint count = 1; count < detail/4; count++)
			{
				beta += rad;
				sinn = Math.Sin(beta);
				coss = Math.Cos(beta);
				// Polar radius of the ellipse at angle beta, split into fractions of each axis;
				// each angle fills one point in every quadrant by symmetry.
				double ell = 1.0 / Math.Sqrt( coss * coss / ell1sq + sinn * sinn / ell2sq );
				double x = ell * coss / ell1;
				double y = ell * sinn / ell2;
				temp = CMVectorMath.CopyWithScale(ell1Axis, x);
				temp2 = CMVectorMath.CopyWithScale(ell2Axis, y);
				vector[count] = CMVectorMath.Add(centre, temp);
				vector[count] = CMVectorMath.Add(vector[count], temp2);
				vector[count + detail/2] = CMVectorMath.SubtractVector(centre, temp);
				vector[count + detail/2] = CMVectorMath.SubtractVector(vector[count + detail/2], temp2);
				vector[detail-count] = CMVectorMath.Add(centre, temp);
				vector[detail-count] = CMVectorMath.SubtractVector(vector[detail-count], temp2);
				vector[detail/2-count] = CMVectorMath.SubtractVector(centre, temp);
				vector[detail/2-count] = CMVectorMath.Add(vector[detail/2-count], temp2);
			}
			List<float> floats = vector
				.SelectMany(v => (float[])[(float)(v.X - centre.X), (float)(v.Y - centre.Y), (float)(v.Z - centre.Z)])
				.ToList();
			return floats;
		}

		// Exportation methods. For a structure, the visible atoms, labels, bonds, polyhedra, ellipsoids,
		// unit cells and vectors are exported.
		//
	
		public virtual void ExportAtomsInStructure(CMStructure structure)
		{
			// Refreshes MinBallRadius before any atom is exported; only atoms that pass
			// CanShowAtom for the structure's model type reach ExportAtom.
			structure.CalculateMinBallRadius();
			foreach(CMAtom atom in structure.Atoms)
			{
				if (CanShowAtom(atom, structure.ModelType))
				{
					ExportAtom(atom, structure);
				}
			}
		}

		public virtual void ExportAtomLabelsInStructure(CMStructure structure)
		{
			// Labels follow ShowLabel alone, not CanShowAtom.
			foreach (CMAtom atom in structure.Atoms)
			{
				if (atom.ShowLabel)
					ExportAtomLabel(atom, structure);
			}
		}

		/// <summary>
		/// For each showable bond, trims the bond back to where it meets each end's sphere, picks a
		/// piece pattern from its style and hands each piece to ExportBondSegment or ExportSphere
		/// as a transform of the unit cylinder; stick and polyhedral models then get elbow joints
		/// at atoms.
		/// </summary>
		protected virtual void ExportBondsInStructure(CMStructure structure)
		{
			// Space-filling models show no bonds.
			if (structure.ModelType == CMModelType.kModelTypeSpaceFilling || structure.Bonds == null)
				return;
			GlmNet.vec3 plotCentre = new GlmNet.vec3((float)structure.PlotCentre.X, (float)structure.PlotCentre.Y, (float)structure.PlotCentre.Z);
			float bondRadius = 1.0f;
			GlmNet.vec3 up = new GlmNet.vec3(0, 1, 0);
			structure.CalculateMinBallRadius();
			// baseBondRadius sets the cylinder radius of double and triple bonds; thinBondRadius
			// is the size of the spheres in sphere-style bonds.
			float baseBondRadius = (float)(structure.MinBallRadius * structure.BondRadiusFrac);
			float thinBondRadius = (float)(baseBondRadius * structure.ThinBondRadiusFrac);
			float wireRadius = 0.01f;
			CMMatrix oriMat = structure.OriMat;
			foreach (CMBond bond in structure.Bonds)
			{
				if (!CanShowBond(bond, structure.ModelType))
					continue;
				// Wire styles, or the whole wireframe model, use a fixed 0.01 radius; other bonds
				// use their own radius.
				if (CMGraphicsBondsManager.IsBondStyleWire(bond.Style) || structure.ModelType == CMModelType.kModelTypeWireFrame)
					bondRadius = wireRadius;
				else
					bondRadius = (float)bond.Radius;
				GlmNet.mat4 transformation;
				float bondLength = 1.0f;
				GlmNet.vec3 start = new GlmNet.vec3((float)bond.Atom1.OrthoCoordinates.X, (float)bond.Atom1.OrthoCoordinates.Y, (float)bond.Atom1.OrthoCoordinates.Z);
				GlmNet.vec3 end = new GlmNet.vec3((float)bond.Atom2.OrthoCoordinates.X, (float)bond.Atom2.OrthoCoordinates.Y, (float)bond.Atom2.OrthoCoordinates.Z);
				float radius1, radius2;
				// Radius of the shape at each end: the atom radius (at least MinBallRadius), or
				// for thermal ellipsoids the ellipsoid's extent towards the other atom.
				if (structure.ModelType != CMModelType.kModelTypeThermalEllipsoid)
				{
					radius1 = (float)Math.Max(bond.Atom1.Radius, structure.MinBallRadius);
					radius2 = (float)Math.Max(bond.Atom2.Radius, structure.MinBallRadius);
				}
				else
				{
					radius1 = CMGraphicsBondsManager.CalculateEllipsoidRadius(bond.Atom1, bond.Atom2, oriMat, structure);
					radius2 = CMGraphicsBondsManager.CalculateEllipsoidRadius(bond.Atom2, bond.Atom1, oriMat, structure);
				}
				// Scaled to the sphere actually drawn in this model: ball-and-stick shrinks it,
				// stick and wireframe draw none so the bond runs centre to centre, and polyhedral
				// keeps one only where the atom's poly style shows atoms.
				if (structure.ModelType == CMModelType.kModelTypeBallAndStick)
				{
					radius1 *= (float)structure.BSSphereRadiusFrac;
					radius2 *= (float)structure.BSSphereRadiusFrac;
				}
				else if (structure.ModelType == CMModelType.kModelTypeStick || structure.ModelType == CMModelType.kModelTypeWireFrame)
				{
					radius1 = 0;
					radius2 = 0;
				}
				else if (structure.ModelType == CMModelType.kModelTypePolyhedral)
				{
					if (PolyStyleHasAtom(bond.Atom1.PolyStyle)) radius1 *= (float)structure.MinBSSphereRadius;
					else radius1 = 0;
					if (PolyStyleHasAtom(bond.Atom2.PolyStyle)) radius2 *= (float)structure.MinBSSphereRadius;
					else radius2 = 0;
				}
				float bondRadiusSq = bondRadius * bondRadius;
				float offset1, offset2;
				// Offset from an atom centre to where a cylinder of the bond radius meets its
				// sphere: sqrt(R² - r²); with R 0.5 and r 0.3 that is 0.4. When the bond is as
				// wide as the sphere or wider, the offset is R.
				if (bondRadius < radius1 && bondRadius < radius2)
				{
					offset1 = (float)Math.Sqrt(radius1 * radius1 - bondRadiusSq);
					offset2 = (float)Math.Sqrt(radius2 * radius2 - bondRadiusSq);
				}
				else
				{
					if (bondRadius >= radius1) offset1 = radius1;
					else offset1 = (float)Math.Sqrt(radius1 * radius1 - bondRadiusSq);
					if (bondRadius >= radius2) offset2 = radius2;
					else offset2 = (float)Math.Sqrt(radius2 * radius2 - bondRadiusSq);
				}
				// Both ends are trimmed, so the remaining length runs between the two meeting
				// points.
				GlmNet.vec3 direction = end - start;
				bondLength = GlmNet.glm.length(direction) - (offset1 + offset2);
				direction = GlmNet.glm.normalize(direction);
				GlmNet.vec3 startShift = direction * offset1;
				start += startShift;
				GlmNet.vec3 endShift = direction * offset2;
				end -= endShift;
				// Rotation by -acos(direction.y) about direction × up turns the cylinder's +y axis
				// onto the bond direction.
				GlmNet.vec3 axis = GlmNet.glm.cross(direction, up);
				axis = GlmNet.glm.normalize(axis);
				float angle = direction.y;
				angle = -(float)Math.Acos(angle);
				int segments = 1;
				bool drawAllSegments = true;
				bool drawCylinders = true;
				float multiBondOffset = 0.0f;
				// segments is how many equal pieces the trimmed length is cut into; with
				// drawAllSegments false only the even pieces are drawn, leaving gaps.
				switch (bond.Style)
				{
				case CMBondStyle.kBondStyleRenderedCylinder:
				case CMBondStyle.kBondStyleLine:
				case CMBondStyle.kBondStyleCylinder:
				case CMBondStyle.kBondStyleStriatedCylinder:
				case CMBondStyle.kBondStyleThinCylinder:
				case CMBondStyle.kBondStyleRenderedThinCylinder:
					break;
				case CMBondStyle.kBondStyleSegmentedCylinder:
				case CMBondStyle.kBondStyleThinSegmentedCylinder:
				case CMBondStyle.kBondStyleRenderedSegmentedCylinder:
				case CMBondStyle.kBondStyleRenderedThinSegmentedCylinder:
					// 16 pieces per unit length plus one, every other one drawn: a trimmed length
					// of 1.2 gives 20 pieces, 10 drawn.
					segments = (int)(16 * bondLength) + 1;
					drawAllSegments = false;
					break;
				case CMBondStyle.kBondStyleRenderedDualBandCylinder:
				case CMBondStyle.kBondStyleDualBandLine:
				case CMBondStyle.kBondStyleDualBandCylinder:
				case CMBondStyle.kBondStyleThinDualBandCylinder:
				case CMBondStyle.kBondStyleRenderedThinDualBandCylinder:
					segments = 2;
					break;
				case CMBondStyle.kBondStyleRenderedMultiBandCylinder:
				case CMBondStyle.kBondStyleMultiBandLine:
				case CMBondStyle.kBondStyleMultiBandCylinder:
				case CMBondStyle.kBondStyleThinMultiBandCylinder:
				case CMBondStyle.kBondStyleRenderedThinMultiBandCylinder:
					segments = 9;
					break;
				case CMBondStyle.kBondStyleDashedLine:
					segments = (int)(16 * bondLength) + 1;
					drawAllSegments = false;
					break;
				case CMBondStyle.kBondStyleDottedLine:
					// Dots are twice as dense: 32 pieces per unit length.
					segments = (int)(32 * bondLength) + 1;
					drawAllSegments = false;
					break;
				// Multi-cylinder styles: segments is the number of parallel cylinders,
				// multiBondOffset their spacing unit, and each cylinder is thinner.
				case CMBondStyle.kBondStyleDoubleCylinder:
				case CMBondStyle.kBondStyleRenderedDoubleCylinder:
					segments = 2;
					multiBondOffset = (float)(bondRadius * (0.5 * CMBond.DoubleBondGapFrac + CMBond.DoubleBondRadiusFrac));
					bondRadius = (float)(baseBondRadius * CMBond.DoubleBondRadiusFrac);
					break;
				case CMBondStyle.kBondStyleTripleCylinder:
				case CMBondStyle.kBondStyleRenderedTripleCylinder:
					segments = 3;
					multiBondOffset = (float)(bondRadius * (0.5 * CMBond.TripleBondGapFrac + CMBond.TripleBondRadiusFrac));
					bondRadius = (float)(baseBondRadius * CMBond.TripleBondRadiusFrac);
					break;
				// Spheres sit at the centre of every even piece, 16 pieces per unit length, with
				// no cylinders.
				case CMBondStyle.kBondStyleSpheres:
				case CMBondStyle.kBondStyleThinSpheres:
				case CMBondStyle.kBondStyleRenderedSpheres:
				case CMBondStyle.kBondStyleRenderedThinSpheres:
					segments = (int)(16 * bondLength);
					drawAllSegments = false;
					drawCylinders = false;
					break;
				// continue moves on to the next bond, so blank bonds export nothing.
				case CMBondStyle.kBondStyleBlank:
					continue;
				}
				GlmNet.mat4 rotation = GlmNet.glm.rotate(GlmNet.mat4.identity(), angle, axis);
				direction = GlmNet.glm.normalize(direction);
				if (multiBondOffset == 0.0f)
				{
					// Piece length; the unit cylinder spans y -1..1, so a y scale of half the
					// piece length gives the full piece. With a trimmed length of 2 and 2 pieces,
					// the centres are 0.5 and 1.5 from the trimmed start.
					bondLength /= segments;
					for (int segment = 0; segment < segments; segment++)
					{
						if (!drawAllSegments && segment % 2 != 0)
							continue;
						GlmNet.mat4 scale = GlmNet.glm.scale(GlmNet.mat4.identity(), new GlmNet.vec3(bondRadius, bondLength / 2, bondRadius));
						// Centre of this piece, made relative to the plot centre.
						GlmNet.vec3 position = direction * (segment + 0.5f) * bondLength;
						position += start;
						position -= plotCentre;
						GlmNet.mat4 translation = GlmNet.glm.translate(GlmNet.mat4.identity(), position);
						transformation = translation * (rotation * scale);
						if (drawCylinders)
							ExportBondSegment(bond, transformation, structure, segment);
						else
							ExportSphere(position, thinBondRadius, bond.Color1);
					}
				}
				else
				{
					// Each parallel cylinder spans the whole trimmed length.
					GlmNet.mat4 scale = GlmNet.glm.scale(GlmNet.mat4.identity(), new GlmNet.vec3(bondRadius, bondLength / 2, bondRadius));
					CMVector planeNormal = structure.VectorNormalToBondingPlane(bond);
					GlmNet.vec3 normal = new GlmNet.vec3((float)planeNormal.X, (float)planeNormal.Y, (float)planeNormal.Z);
					// Cylinders are spread perpendicular to the bond and to the bonding plane's
					// normal, so they lie side by side in that plane.
					GlmNet.vec3 shiftDirection = GlmNet.glm.cross(direction, normal);
					shiftDirection = GlmNet.glm.normalize(shiftDirection);
					GlmNet.vec3 shift;
					// Double bonds start at -3·offset and step by 6·offset, giving -3 and +3;
					// triple bonds start at -4·offset and step by 4·offset, giving -4, 0 and +4.
					if (segments == 2)
						shift = shiftDirection * multiBondOffset * 3;
					else
						shift = shiftDirection * multiBondOffset * 4;
					GlmNet.vec3 position = direction * 0.5f * bondLength;
					position += start;
					position -= plotCentre;
					position -= shift;
					if (segments == 2)
						shift *= 2;
					for (int segment = 0; segment < segments; segment++)
					{
						GlmNet.mat4 translation = GlmNet.glm.translate(GlmNet.mat4.identity(), position);
						transformation = translation * (rotation * scale);
						ExportBondSegment(bond, transformation, structure, 0);
						position += shift;
					}
				}
			}
			// Elbow joints are added only for stick and polyhedral models.
			if (structure.ModelType == CMModelType.kModelTypeStick || structure.ModelType == CMModelType.kModelTypePolyhedral)
			{
				// Stick models consider bonds with both atoms visible; polyhedral ones consider
				// bonds whose two atoms both pass CanShowAtom.
				IEnumerable<CMBond> elbowBonds = null;
				if (structure.ModelType == CMModelType.kModelTypeStick)
					elbowBonds = structure.Bonds.Where(b => b.Atom1.Visible && b.Atom2.Visible);
				else if (structure.ModelType == CMModelType.kModelTypePolyhedral)
					elbowBonds = structure.Bonds.Where(b => CanShowAtom(b.Atom1, structure.ModelType) && CanShowAtom(b.Atom2, structure.ModelType));
				// One elbow per atom, keyed by atom; when several bonds ask for one, the widest
				// keeps it with its colour, and a tie keeps the first.
				Dictionary<CMAtom, CM3DElbowForExport> elbows = new Dictionary<CMAtom, CM3DElbowForExport>();
				CMBondStyle style = CMBondStyle.kBondStyleBlank;
				CMColor color1, color2;
				foreach (CMBond bond in elbowBonds)
				{
					style = bond.Style;
					// Dual-band cylinders colour each end by its atom; other styles use the bond's
					// first colour at both ends.
					bool usesAtomColors = style == CMBondStyle.kBondStyleDualBandCylinder
						|| style == CMBondStyle.kBondStyleThinDualBandCylinder
						|| style == CMBondStyle.kBondStyleRenderedDualBandCylinder
						|| style == CMBondStyle.kBondStyleRenderedThinDualBandCylinder;
					if (usesAtomColors)
					{
						color1 = bond.Atom1.Color;
						color2 = bond.Atom2.Color;
					}
					else
					{
						color1 = color2 = bond.Color1;
					}
					// The elbow radius is a fraction: ThinBondRadiusFrac for thin styles, else
					// 1.0. A thin and a normal bond at one atom give an elbow of 1.0 in the normal
					// bond's colour.
					double radius = CMGraphicsBondsManager.IsBondStyleThin(bond.Style) ? structure.ThinBondRadiusFrac : 1.0;
					if (structure.ShouldDrawElbow1(bond))
					{
						if (elbows.TryGetValue(bond.Atom1, out CM3DElbowForExport elbow1))
						{
							if (radius > elbow1.Radius)
							{
								elbow1.Color = color1;
								elbow1.Radius = radius;
							}
						}
						else
						{
							elbows[bond.Atom1] = new CM3DElbowForExport(color1, radius);
						}
					}
					if (structure.ShouldDrawElbow2(bond))
					{
						if (elbows.TryGetValue(bond.Atom2, out CM3DElbowForExport elbow2))
						{
							if (radius > elbow2.Radius)
							{
								elbow2.Color = color2;
								elbow2.Radius = radius;
							}
						}
						else
						{
							elbows[bond.Atom2] = new CM3DElbowForExport(color2, radius);
						}
					}
				}
				foreach (KeyValuePair<CMAtom, CM3DElbowForExport> pair in elbows)
				{
					ExportElbowJoint(pair.Key, structure, pair.Value.Color, pair.Value.Radius);
				}
			}
		}

		/// <summary>
		/// Only polyhedral models export polyhedra, and only visible ones whose style draws a
		/// polyhedron.
		/// </summary>
		protected virtual void ExportPolyhedraInStructure(CMStructure structure)
		{
			if (structure.ModelType != CMModelType.kModelTypePolyhedral)
				return;
			foreach (CMPolyhedron poly in structure.Polyhedra)
			{
				if (!poly.Visible || !PolyStyleHasPoly(poly.Style))
					continue;
				ExportPolyhedron(poly, structure);
			}
		}
		
		
		/// <summary>
		/// Ellipsoids are exported for thermal-ellipsoid models, and for polyhedral ones when
		/// UseEllipsoidsInPolyhedra is set. In the thermal model this complements CanShowAtom,
		/// which passes only atoms flagged PlotEllipsoidAsSphere.
		/// </summary>
		protected void ExportEllipsoidsForStructure(CMStructure structure)
		{
			if (structure.ModelType == CMModelType.kModelTypeThermalEllipsoid || (structure.ModelType == CMModelType.kModelTypePolyhedral && structure.UseEllipsoidsInPolyhedra))
			{
				//Ellipsoids
				foreach(CMAtom atom in structure.Atoms)
				{
					if (!atom.PlotEllipsoidAsSphere && atom.Visible)
					{
						ExportEllipsoid(atom, structure);
					}
				}
			}
		}
		
		/// <summary>
		/// Box used for each piece of the unit cell frame: ExportUnitCellForCrystal scales it to
		/// 0.01 across and to the piece length along y, so it extends from its start point along
		/// the edge.
		/// </summary>
		public CM3DMeshForExport GenerateMeshForUnitCellSegment()
		{
			CM3DMeshForExport mesh = new CM3DMeshForExport();
			// Vertices = a box spanning [-1, 1] in x and z, and [0, 1] in y
			float[] vertices = new float[]{1, 1, 1,
						1, 1, -1,
						-1, 1, 1,
						-1, 1, -1,
						1, 0, 1,
						1, 0, -1,
						-1, 0, 1,
						-1, 0, -1};
			// Connections = the 6 sides of the box, with two triangles for each that 
			//		draws their vertices.
			int[] connections = new int[]{0, 2, 6,
									0, 6, 4,
									1, 0, 4,
									1, 4, 5,
									3, 1, 5,
									3, 5, 7,
									2, 3, 7,
									2, 7, 6,
									0, 1, 3,
									0, 3, 2,
									4, 6, 7,
									4, 7, 5};
			List<float> floatVertices = vertices.ToList();
			List<float> normals	= [];
			List<int> indices	= [];
			// One normal per triangle from (v1-v0) × (v1-v2); each corner pairs its vertex index
			// with normal index i.
			for (int i = 0; i < 12; i++)
			{
				GlmNet.vec3 v0	= new (vertices[connections[i*3]*3], vertices[connections[i*3]*3 + 1], vertices[connections[i*3]*3+2]);
				GlmNet.vec3 v1	= new (vertices[connections[i*3+1]*3], vertices[connections[i*3+1]*3 + 1], vertices[connections[i*3+1]*3+2]);
				GlmNet.vec3 v2	= new (vertices[connections[i*3+2]*3], vertices[connections[i*3+2]*3 + 1], vertices[connections[i*3+2]*3+2]);
				GlmNet.vec3 normal = GlmNet.glm.cross(v1-v0, v1-v2);
				normal = GlmNet.glm.normalize(normal);
				normals.Add(normal.x);
				normals.Add(normal.y);
				normals.Add(normal.z);
				indices.Add(connections[i*3]);   indices.Add(i);
				indices.Add(connections[i*3+1]); indices.Add(i);
				indices.Add(connections[i*3+2]); indices.Add(i);
			}
			mesh.Vertices	= floatVertices;
			mesh.Normals	= normals;
			mesh.Indices	= indices;
			return mesh;
		}
		
		/// <summary>
		/// Twelve triangles covering the six faces of the whole block of cells, with corners in
		/// plotted coordinates relative to the plot centre.
		/// </summary>
		public CM3DMeshForExport GenerateUnitCellFaceMesh(CMCrystal crystal)
		{
			CM3DMeshForExport mesh = new CM3DMeshForExport();
			List<float> vertices = [];
			List<float> normals	= [];
			List<int> indices	= [];
			float[] templates = new float[]{0, 0, 0,
									0, 0, 1,
									0, 1, 0,
									0, 1, 1,
									1, 0, 0,
									1, 0, 1,
									1, 1, 0,
									1, 1, 1};
			CMMatrix matrix 	= crystal.OriMat;
			CMVector zero 	= new (0, 0, 0);
			zero = CMMatrixMath.MultiplyVector(matrix, zero);
			// zero ends up as crystal.PlotCentre, which every corner is taken relative to.
			zero = crystal.PlotCentre;

			CMIntVector cells = crystal.CellFrame.NumCells;
			CMIntVector min = crystal.CellFrame.CellMin;
			//Generate vertices - template * cells + min, then multiplied by the
			//	matrix transformation
			CMVector[] finVertices 	= new CMVector[8];
			// Each corner is template·NumCells + CellMin in cell coordinates, then passed through
			// OriMat. With NumCells (2,1,1) and CellMin (0,0,0), template (1,0,0) becomes (2,0,0)
			// before the matrix.
			for (int i = 0; i < 8; i++)
			{
				finVertices[i] = new CMVector(templates[i*3] * cells.X + min.X,
									templates[i*3+1] * cells.Y + min.Y,
									templates[i*3+2] * cells.Z + min.Z);
				finVertices[i] = CMMatrixMath.MultiplyVector(matrix, finVertices[i]);
				finVertices[i] = CMVectorMath.SubtractVector(finVertices[i], zero);
			}
			//Connections - two triangles for each side, to form the outer faces. Each corner is
			// listed as a vertex/normal index pair, as the exporters' mesh writing reads them.
			vertices = finVertices.SelectMany(v => (float[])[(float)v.X, (float)v.Y, (float)v.Z]).ToList();
			int[][] connects 	= [
								[3, 1, 5],
								[3, 5, 7],
								[2, 0, 1],
								[2, 1, 3],
								[6, 4, 0],
								[6, 0, 2],
								[7, 5, 4],
								[7, 4, 6],
								[5, 1, 0],
								[5, 0, 4],
								[2, 3, 7],
								[2, 7, 6]];
			// Normal per triangle from (p2-p1) × (p2-p3), not normalised, so its length grows with
			// the triangle's area.
			for (int i = 0; i < 12; i++)
			{
				CMVector swap1	= finVertices[connects[i][0]];
				CMVector swap2 	= finVertices[connects[i][1]];
				CMVector swap3	= finVertices[connects[i][2]];
				swap1 = CMVectorMath.SubtractVector(swap2, swap1);
				swap3 = CMVectorMath.SubtractVector(swap2, swap3);
				swap2 = CMVectorMath.Cross(swap1, swap3);
				normals.Add((float)swap2.X);
				normals.Add((float)swap2.Y);
				normals.Add((float)swap2.Z);
				indices.Add(connects[i][0]);
				indices.Add(i);
				indices.Add(connects[i][1]);
				indices.Add(i);
				indices.Add(connects[i][2]);
				indices.Add(i);
			}
			mesh.Vertices 	= vertices;
			mesh.Normals	= normals;
			mesh.Indices	= indices;
			return mesh;
		}	

		// Vector: a combination of a cone and a cylinder.
		public CM3DMeshForExport GenerateVectorConeMesh(int detailLevel)
		{
			//The cone is built at unit size, so two matrices scale and shift it to be extended
			// along a certain axis and at a certain location.
			CM3DMeshForExport mesh = new CM3DMeshForExport();
			// Base ring of detailLevel points on the unit circle at y=0, then the apex (0,2,0) as
			// vertex detailLevel; a uniform scale of s makes the cone 2s tall.
			int nverts = (detailLevel+1) * 3;
			float[] initialVertices = new float[nverts];
			for (int count = 0; count < detailLevel; count++)
			{
				double x = (double)count / detailLevel;
				initialVertices[count*3] 	= (float)Math.Sin(x * 6.2831f);
				initialVertices[count*3+1]	= 0.0f;
				initialVertices[count*3+2]	= (float)Math.Cos(x * 6.2831f);
			}
			initialVertices[detailLevel*3] = 0.0f;
			initialVertices[detailLevel*3+1] = 2.0f;
			initialVertices[detailLevel*3+2] = 0.0f;
			List<float> vertices	= initialVertices.ToList();
			List<float> normals		= [];
			List<int> indices		= [];
			GlmNet.vec3 up 			= new GlmNet.vec3(0, 1, 0);
			// One normal per side triangle, from (up - v1) × (v1 - v2), where up is the point
			// (0,1,0) rather than the apex at height 2.
			for (int i = 0; i < detailLevel - 1; i++)
			{
				GlmNet.vec3 v1	= new GlmNet.vec3(initialVertices[i*3], initialVertices[i*3+1], initialVertices[i*3+2]);
				GlmNet.vec3 v2	= new GlmNet.vec3(initialVertices[i*3+3], initialVertices[i*3+4], initialVertices[i*3+5]);
				GlmNet.vec3 diff1 = up - v1;
				GlmNet.vec3 diff2	= v1 - v2;
				GlmNet.vec3 cross = GlmNet.glm.cross(diff1, diff2);
				cross = GlmNet.glm.normalize(cross);
				normals.Add(cross.x);
				normals.Add(cross.y);
				normals.Add(cross.z);
			}
			// The last side triangle closes from point detailLevel-1 back to point 0, so its
			// normal is computed outside the loop.
			int indice = detailLevel - 1;
			GlmNet.vec3 v3	= new GlmNet.vec3(initialVertices[indice*3], initialVertices[indice*3+1], initialVertices[indice*3+2]);
			GlmNet.vec3 v4	= new GlmNet.vec3(initialVertices[0], initialVertices[1], initialVertices[2]);
			GlmNet.vec3 diff3 = up - v3;
			GlmNet.vec3 diff4	= v3 - v4;
			GlmNet.vec3 cross2 = GlmNet.glm.cross(diff3, diff4);
			cross2 = GlmNet.glm.normalize(cross2);
			normals.Add(cross2.x);
			normals.Add(cross2.y);
			normals.Add(cross2.z);
			// Normal detailLevel is (0,-1,0), shared by the base.
			normals.Add(0.0f);
			normals.Add(-1.0f);
			normals.Add(0.0f);
			// Side triangles (i, i+1, apex), each paired with normal i.
			for (int i = 0; i < detailLevel - 1; i++)
			{
				indices.Add(i);	indices.Add(i);
				indices.Add(i + 1); indices.Add(i);
				indices.Add(detailLevel);	indices.Add(i);
			}
			indices.Add(detailLevel-1);		indices.Add(detailLevel - 1);
			indices.Add(0);					indices.Add(detailLevel - 1);
			indices.Add(detailLevel);		indices.Add(detailLevel - 1);
			// Base: a fan of detailLevel-2 triangles (i+1, 0, i+2) with the base normal; with 8
			// points that is 6 base triangles beside the 8 side ones.
			for (int i = 0; i < detailLevel - 2; i++)
			{
				indices.Add(i + 1);	indices.Add(detailLevel);
				indices.Add(0); indices.Add(detailLevel);
				indices.Add(i + 2);	indices.Add(detailLevel);
			}
			
			mesh.Vertices	= vertices;
			mesh.Indices	= indices;
			mesh.Normals	= normals;
			return mesh;
		}
		
		/// <summary>
		/// For each vector on a visible atom, builds one matrix for the shaft (the unit cylinder)
		/// and one for the cone, and passes both to ExportVector.
		/// </summary>
		protected void ExportVectorsForStructure(CMStructure structure)
		{
			foreach (CMAtomVector vector in structure.AtomVectors)
			{
				if (vector.HostAtom.Visible)
				{
					//Get the orientation matrix, used to rotate the vector direction into the plotted frame.
					CMMatrix oriMat = structure.OriMat;
					CMVector vDir = vector.Direction;
					CMVector vOrigin = vector.HostAtom.OrthoCoordinates;
					CMVector vPlotCentre = structure.PlotCentre;
					// Rotation calculations: This is essentially a rotate function, and whatever shift is required
					//	to get to the cone start point - the arrowhead is appended at the very end.
					CMVector axis = new CMVector(0, 1, 0);
					// The direction goes through OriMat and the origin is taken relative to the
					// plot centre.
					vDir = CMMatrixMath.MultiplyVector(oriMat, vDir);
					vOrigin = CMVectorMath.SubtractVector(vOrigin, vPlotCentre);
					// Shaft radius from the atom radius and the structure's bond and ball
					// fractions; the cone is 3 times as wide and, from the cone mesh's height of
					// 2, 6·radius tall.
					float radius = (float)(vector.HostAtom.Radius * structure.BondRadiusFrac * structure.BSSphereRadiusFrac);
					// coneHeight starts as half the vector length L, the y scale that makes the
					// unit cylinder span L.
					float coneHeight = 0.5f * (float)vDir.Magnitude();
					double rho;
					float theta;
					CMVector r;
					CMVectorMath.NormalizeInPlace(vDir);
					r = CMVectorMath.Cross(vDir, axis);
					// A vector along or against +y gives a zero cross product; any axis
					// perpendicular to y serves then, so the x axis is used.
					if (r.X == 0 && r.Y == 0 && r.Z == 0)
						r = new CMVector(1, 0, 0);
					theta = -(float)Math.Acos(vDir.Y);
					GlmNet.mat4 complete;

					// The cone is scaled uniformly by 3·radius.
					GlmNet.mat4 universalConeScale 	= GlmNet.glm.scale(GlmNet.mat4.identity(), new GlmNet.vec3(3*radius,3*radius,3*radius));
					GlmNet.mat4 rotation	= GlmNet.glm.rotate(theta, new GlmNet.vec3(
								(float)r.X,
								(float)r.Y,
								(float)r.Z));
					GlmNet.mat4 coneMatrix;
					GlmNet.mat4 totalShift;
					// Through-atom example, L 4 and radius 0.1: the shaft has half-length 1.4, is
					// shifted 0.15 along the vector and spans -1.25 to 1.55 from the atom; the
					// cone's base is at 1.4 and its tip at 2.0.
					if (vector.Style == CMAtomVectorStyle.kAtomVectorStyleThroughAtom)
					{
						//Throughatom - Everything is centered at the atom - the cone is shifted to the edge of the atom
						rho = coneHeight - 6 * radius;
						GlmNet.mat4 atomPosition = GlmNet.glm.translate(GlmNet.mat4.identity(), new GlmNet.vec3(
									(float)vOrigin.X,
									(float)vOrigin.Y,
									(float)vOrigin.Z));
						coneHeight -= 6 * radius;
						GlmNet.mat4 coneShift	= GlmNet.glm.translate(GlmNet.mat4.identity(), new GlmNet.vec3(0.0f, 1.5f * radius, 0f));
						GlmNet.mat4 shaftMatrix	= GlmNet.glm.scale(GlmNet.mat4.identity(), new GlmNet.vec3(radius,coneHeight,radius));
						complete = atomPosition * (rotation * (coneShift * shaftMatrix));
						vDir = CMVectorMath.CopyWithScale(vDir, rho);
						totalShift	= GlmNet.glm.translate(GlmNet.mat4.identity(), new GlmNet.vec3(
									(float)(vOrigin.X + vDir.X),
									(float)(vOrigin.Y + vDir.Y),
									(float)(vOrigin.Z + vDir.Z)));
					}
					else
					{
						//Not through atom - the base of the vector starts at the atom - applies to circle and arrow
						rho = coneHeight*2 - 6 * radius;
						// Arrow from the atom, L 4 and radius 0.1: rho is 3.4, the shaft is
						// centred at 1.7 with half-length 2 so it spans -0.3 to 3.7, and the cone
						// runs from 3.4 to 4.0.
						vDir = CMVectorMath.CopyWithScale(vDir, rho);
						GlmNet.mat4 shaftPosition	= GlmNet.glm.translate(GlmNet.mat4.identity(), new GlmNet.vec3(
									(float)(vOrigin.X + 0.5 * vDir.X),
									(float)(vOrigin.Y + 0.5 * vDir.Y),
									(float)(vOrigin.Z + 0.5 * vDir.Z)));
						GlmNet.mat4 shaftMatrix	= GlmNet.glm.scale(GlmNet.mat4.identity(), new GlmNet.vec3(radius,coneHeight,radius));
						complete = shaftPosition * (rotation * shaftMatrix);
						totalShift	= GlmNet.glm.translate(GlmNet.mat4.identity(), new GlmNet.vec3(
									(float)(vOrigin.X + vDir.X),
									(float)(vOrigin.Y + vDir.Y),
									(float)(vOrigin.Z + vDir.Z)));
					}
					// The cone is scaled, turned onto the vector, then moved so its base sits at
					// totalShift.
					coneMatrix = totalShift * (rotation*(universalConeScale));
					
					ExportVector(vector, structure, coneMatrix, complete);
				}
			}
		}
		
		/// <summary>
		/// Builds a temporary atom at the joint's position with the elbow's radius fraction and
		/// colour, falling back to the atom's colour when none is given, and exports it with
		/// isElbowJoint true.
		/// </summary>
		protected void ExportElbowJoint(CMAtom atom, CMStructure structure, CMColor color, double radius)
		{
			CMAtom atomForExport	= CMAtom.CreateEmtpy();
			atomForExport.Radius	= radius;
			atomForExport.Color		= color is not null ? color : atom.Color;
			atomForExport.OrthoCoordinates	= atom.OrthoCoordinates;
			atomForExport.FracCoordinates	= atom.FracCoordinates;
			ExportAtom(atomForExport, structure, true);
		}

		/// <summary>
		/// Draws every cell edge of the block from CellMin to CellMin+NumCells as 0.01-wide pieces
		/// of the unit cell segment mesh, one pass per axis direction, then the faces when
		/// FillFaces is set.
		/// </summary>
		protected void ExportUnitCellForCrystal(CMCrystal crystal)
		{
			if (!crystal.UnitCellVisible)
				return;
			CMUnitCellFrame frame 	= crystal.CellFrame;
			CMIntVector cellMin 	= frame.CellMin;
			CMIntVector numCells 	= frame.NumCells;
			CMMatrix matrix	= crystal.OriMat;
			CMVector plotCentre	= crystal.PlotCentre;
			
			CMVector originOrigin, xAxis, yAxis, zAxis;
			int numToShow, styleCount, increment, gap;
			// Solid draws one piece per cell edge; dashed and dotted both draw styleCount dashes
			// per unit of edge length, with one dash-length gap between dashes.
			switch (frame.Style)
			{
			case CMCellFrameStyle.kCellFrameStyleSolid:
			default:
				styleCount = 0;
				increment = 1;
				gap = 0;
				break;
			case CMCellFrameStyle.kCellFrameStyleDashed:
				styleCount = 4;
				increment = 1;
				gap = 1;
				break;
			case CMCellFrameStyle.kCellFrameStyleDotted:
				styleCount = 4;
				increment = 1;
				gap = 1;
				break;
			}
			int iterCount	= 0;
			int step, total;
			//Order - start at origin, move along A until we reach the end of the cells
			//	for i in B & C, then iterate these two loops for j and k (B and C) in the
			//	full length of the cell's size
			//Add i & j & k as necessary.
			//Longest line here is calculated - origin -> axis endpoint. This will be made the width of the axis.
			originOrigin = new CMVector(0, 0, 0);
			// Edge lengths come from OriMat applied to the unit cell vectors, minus the mapped
			// origin; xWidth and the others are in plotted units.
			originOrigin = CMMatrixMath.MultiplyVector(matrix, originOrigin);
			xAxis 	= new CMVector (1,0,0);
			xAxis	= CMMatrixMath.MultiplyVector(matrix, xAxis);
			xAxis = CMVectorMath.SubtractVector(xAxis, originOrigin);
			float xWidth 		= (float)xAxis.Magnitude();
			CMVectorMath.NormalizeInPlace(xAxis);
			yAxis 	= new CMVector (0,1,0);
			yAxis	= CMMatrixMath.MultiplyVector(matrix, yAxis);
			yAxis = CMVectorMath.SubtractVector(yAxis, originOrigin);
			float yWidth 		= (float)yAxis.Magnitude();
			CMVectorMath.NormalizeInPlace(yAxis);
			zAxis 	= new CMVector (0,0,1);
			zAxis	= CMMatrixMath.MultiplyVector(matrix, zAxis);
			zAxis = CMVectorMath.SubtractVector(zAxis, originOrigin);
			float zWidth 		= (float)zAxis.Magnitude();
			CMVectorMath.NormalizeInPlace(zAxis);

			if (gap == 0)
			{
				numToShow	= 1;
				total 		= 1;
			}
			else
			{
				// numToShow dashes need numToShow + (numToShow-1) equal slots, and step1 is one
				// slot as a fraction of a cell edge. An edge 5 long gives 20 dashes, 39 slots and
				// step1 1/39, with dashes starting at 0, 2/39, ..., 38/39 so the last ends at the
				// edge's end.
				numToShow	= (int)(styleCount*xWidth);
				total		= numToShow * increment + (numToShow - 1) * gap;
			}
			float step1	= 1.0f / total;
			
			//First the x axes. Then x,y new origins
			CMVector y2Axis	= new CMVector(0,1,0);
			// Same turn as for bonds: -acos(axis.y) about axis × y maps the segment's +y onto the
			// edge direction.
			CMVector rAxis = CMVectorMath.Cross(xAxis, y2Axis);
			float  rotationAngle 	= (float)(-Math.Acos(xAxis.Y));
			GlmNet.mat4 rotation	= GlmNet.glm.rotate(rotationAngle, new GlmNet.vec3((float)rAxis.X, (float)rAxis.Y, (float)rAxis.Z));
			// The segment box spans y 0..1, so this scale makes it exactly one dash long from its
			// start point.
			GlmNet.mat4 scaler		= GlmNet.glm.scale(GlmNet.mat4.identity(), new GlmNet.vec3(0.01f, (float)(step1*increment*xWidth), 0.01f));
			// x edges: for every y level 0..NumCells.Y and z level 0..NumCells.Z, one edge per
			// cell along x; a single cell gives 4 such edges.
			for (step = 0; step <= numCells.Y; step ++)
			{
				for (int i = 0; i <= numCells.Z; i++)
				{
					for (int j = 0; j < numCells.X; j++)
					{
						for (int jCount = 0; jCount < numToShow; jCount++)
						{
							// Start of dash jCount: the cell's start plus
							// jCount·(increment+gap)·step1 along x, in cell coordinates, then
							// mapped and made relative to the plot centre.
							CMVector holder	= new ((double)(cellMin.X + j + (increment + gap)*jCount*step1),
							                       cellMin.Y + step,
							                       cellMin.Z + i);
							holder = CMMatrixMath.MultiplyVector(matrix, holder);
							holder = CMVectorMath.SubtractVector(holder, plotCentre);
							GlmNet.mat4 translation 	= GlmNet.glm.translate(GlmNet.mat4.identity(), new GlmNet.vec3(
									(float)holder.X,
									(float)holder.Y,
									(float)holder.Z));
							GlmNet.mat4 cylinder	= translation * (rotation * scaler);
							ExportUnitCellSegment(cylinder, crystal);
							iterCount++;
						}
					}
				}
			}

			// y edges use yWidth for the dash count; for solid frames numToShow keeps its value of
			// 1.
			if (gap == 0)
				total		= 1;
			else
			{
				numToShow	= (int)(styleCount*yWidth);
				total		= numToShow * increment + (numToShow - 1) * gap;
			}
			step1		= 1.0f / total;
			rAxis = CMVectorMath.Cross(yAxis, y2Axis);
			rotationAngle = -(float)(Math.Acos(yAxis.Y));
			rotation = GlmNet.glm.rotate(GlmNet.mat4.identity(), rotationAngle, new GlmNet.vec3((float)rAxis.X, (float)rAxis.Y, (float)rAxis.Z));
			scaler	= GlmNet.glm.scale(GlmNet.mat4.identity(), new GlmNet.vec3(0.01f, (float)(step1*increment*yWidth), 0.01f));
			// One y edge per cell along y, at every x and z level.
			for(int i = 0; i <= numCells.X; i++)
			{
				for (int j = 0; j <= numCells.Z; j++)
				{
					for (int step2 = 0; step2 < numCells.Y; step2++)
					{
						for (int count = 0; count < numToShow; count++)
						{
							CMVector holder	= new (cellMin.X + i,
							                       (double)(cellMin.Y + step2 + (increment + gap)*count*step1),
							                       cellMin.Z + j);
							holder = CMMatrixMath.MultiplyVector(matrix, holder);
							holder 	= CMVectorMath.SubtractVector(holder, plotCentre);
							GlmNet.mat4 translation 	= GlmNet.glm.translate(GlmNet.mat4.identity(), new GlmNet.vec3(
									(float)holder.X,
									(float)holder.Y,
									(float)holder.Z));
							GlmNet.mat4 cylinder	= translation * (rotation * scaler);
							ExportUnitCellSegment(cylinder, crystal);
							iterCount++;
						}
					}
				}
			}
			if (gap == 0)
				total		= 1;
			else
			{
				numToShow	= (int)(styleCount*zWidth);
				total		= numToShow * increment + (numToShow - 1) * gap;
			}
			step1	= 1.0f / total;
			rAxis = CMVectorMath.Cross(zAxis, y2Axis);
			rotationAngle = -(float)(Math.Acos(zAxis.Y));
			rotation 	= GlmNet.glm.rotate(GlmNet.mat4.identity(), rotationAngle, new GlmNet.vec3((float)rAxis.X, (float)rAxis.Y, (float)rAxis.Z));
			scaler	= GlmNet.glm.scale(GlmNet.mat4.identity(), new GlmNet.vec3(0.01f, (float)(step1*increment*zWidth), 0.01f));
			// z edges, one per cell along z, at every y and x level.
			for(int i = 0; i <= numCells.Y; i++)
			{
				for (int j = 0; j <= numCells.X; j++)
				{
					for (int step2 = 0; step2 < numCells.Z; step2++)
					{
						for (int count = 0; count < numToShow; count++)
						{
							CMVector holder	= new (cellMin.X + j,
							                       cellMin.Y + i,
							                       (double)(cellMin.Z + step2 + (increment + gap)*count*step1));
							holder = CMMatrixMath.MultiplyVector(matrix, holder);
							holder	= CMVectorMath.SubtractVector(holder, plotCentre);
							GlmNet.mat4 translation 	= GlmNet.glm.translate(GlmNet.mat4.identity(), new GlmNet.vec3(
									(float)holder.X,
									(float)holder.Y,
									(float)holder.Z));
							GlmNet.mat4 cylinder	= translation * (rotation * scaler);
							ExportUnitCellSegment(cylinder, crystal);
							iterCount++;
						}
					}
				}
			}
			// Faces are exported after all edges, only when FillFaces is set.
			if (frame.FillFaces)
			{
				ExportUnitCellFaces(crystal);
			}
		}
		
		// Whether or not a given atom can be drawn in the given viewing mode.
		protected bool CanShowAtom(CMAtom atom, CMModelType modelType)
		{
			// Ball-and-stick and space-filling show every visible atom; thermal-ellipsoid only
			// those plotted as spheres; polyhedral only atom-bearing poly styles, translucent ones
			// included; stick, wireframe and any other model show none.
			CMPolyStyle polyStyle;
			if (!atom.Visible) return false;
			switch(modelType)
			{
			case CMModelType.kModelTypeBallAndStick:
			case CMModelType.kModelTypeSpaceFilling:
				return true;
			case CMModelType.kModelTypeThermalEllipsoid:
				return atom.PlotEllipsoidAsSphere;
			case CMModelType.kModelTypePolyhedral:
				polyStyle = atom.PolyStyle;
				switch(polyStyle)
				{
				case CMPolyStyle.kPolyStyleAtom:
				case CMPolyStyle.kPolyStyleAtomSticks:
				case CMPolyStyle.kPolyStyleTranslucentAtom:
				case CMPolyStyle.kPolyStyleTranslucentAtomSticks:
					return true;
				default:
					return false;
				}
			default:
				return false;
			}
		}
		
		// Whether or not a given bond can be drawn in the given viewing mode.
		protected bool CanShowBond(CMBond bond, CMModelType modelType)
		{
			// Both atoms must be visible. Space-filling shows none; polyhedral shows a bond when
			// either atom's poly style has sticks; any model not listed shows none.
			if (!bond.Atom1.Visible || !bond.Atom2.Visible) return false;
			switch(modelType)
			{
			case CMModelType.kModelTypeBallAndStick:
			case CMModelType.kModelTypeThermalEllipsoid:
				return (bond.Atom1.Visible && bond.Atom2.Visible);
			case CMModelType.kModelTypeSpaceFilling:
				return false;
			case CMModelType.kModelTypeWireFrame:
			case CMModelType.kModelTypeStick:
				return true;
			case CMModelType.kModelTypePolyhedral:
				switch(bond.Atom1.PolyStyle)
				{
				case CMPolyStyle.kPolyStyleAtomSticks:
				case CMPolyStyle.kPolyStyleTranslucentAtomSticks:
				case CMPolyStyle.kPolyStyleSticks:
					return true;
				}
				switch(bond.Atom2.PolyStyle)
				{
				case CMPolyStyle.kPolyStyleAtomSticks:
				case CMPolyStyle.kPolyStyleTranslucentAtomSticks:
				case CMPolyStyle.kPolyStyleSticks:
					return true;
				}
				return false;
			}
			return false;
		}
		
		// Whether or not a given polystyle renders a polyhedron.
		protected bool PolyStyleHasPoly(CMPolyStyle style)
		{
			return CMGraphicsPolyhedraManager.PolyStyleHasPoly(style);
		}

		/// <summary>
		/// True for the dual-band styles, the line variant included.
		/// </summary>
		protected bool BondUsesAtomColors(CMBond bond)
		{
			return bond.Style == CMBondStyle.kBondStyleDualBandLine || bond.Style == CMBondStyle.kBondStyleDualBandCylinder || bond.Style == CMBondStyle.kBondStyleThinDualBandCylinder || bond.Style == CMBondStyle.kBondStyleRenderedDualBandCylinder || bond.Style == CMBondStyle.kBondStyleRenderedThinDualBandCylinder;
		}
		
		/// <summary>
		/// True for the plain single-colour line and cylinder styles, thin and rendered variants
		/// included.
		/// </summary>
		protected bool BondUsesOneColor(CMBond bond)
		{
			return bond.Style == CMBondStyle.kBondStyleLine || bond.Style == CMBondStyle.kBondStyleCylinder || bond.Style == CMBondStyle.kBondStyleThinCylinder || bond.Style == CMBondStyle.kBondStyleRenderedCylinder || bond.Style == CMBondStyle.kBondStyleRenderedThinCylinder;
		}
		
		
		// Whether or not a polystyle uses bonds.
		protected bool PolyStyleHasBonds(CMPolyStyle style)
		{
			// The same style set as the stick check in CanShowBond.
			switch(style)
			{
			case CMPolyStyle.kPolyStyleAtomSticks:
			case CMPolyStyle.kPolyStyleTranslucentAtomSticks:
			case CMPolyStyle.kPolyStyleSticks:
				return true;
			}
			return false;
		}
		
		// Whether or not a polystyle uses atoms.
		protected bool PolyStyleHasAtom(CMPolyStyle style)
		{
			// ExportBondsInStructure uses this set to decide whether a bond is trimmed at an
			// atom's sphere in polyhedral models.
			switch(style)
			{
			case CMPolyStyle.kPolyStyleAtom:
			case CMPolyStyle.kPolyStyleAtomSticks:
			case CMPolyStyle.kPolyStyleTranslucentAtomSticks:
				return true;
			}
			return false;
		}

	}
}
