/*
 * Writes structures to a binary STL file as flat triangles. ExportStructures opens the file,
 * writes an 80-byte header and a zero triangle count, then passes each structure to the inherited
 * per-structure export methods, while the protected overrides here handle single atoms, bond
 * segments, ellipsoids, polyhedra, vectors and unit-cell parts. Each override places a mesh in
 * space, either a shared one built in the constructor or one generated per item. ExportAtom or
 * ExportMesh then emits its triangles through one 50-byte unmanaged scratch buffer and adds to
 * TriangleCount. Finally the real count is written over the placeholder and the stream is closed.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.IO;

using GlmNet;

using AlreDor.Model;
using AlreDor.CMGraphics;
using AlreDor.Utils;
using CMUtils;

// Class that exports to .STL format, intended for use with 3D printers
namespace AlreDor.CMGraphics
{ 
    internal class CMSTLFileExporter : CM3DFileExporter
    {
        /// <summary>
        /// Running total of triangles written, which WriteTriangleCount patches into the header.
        /// </summary>
        uint TriangleCount;

        /// <summary>
        /// Unmanaged 50-byte scratch buffer holding one STL triangle record; allocated once in the
        /// constructor and reused for every triangle.
        /// </summary>
        IntPtr TriangleData;
        /// <summary>
        /// Managed copy of TriangleData, written to the file as one block per triangle.
        /// </summary>
        byte[] TriangleBytes;
        int TriangleDataSize;

        /// <summary>
        /// Shared meshes built once and reused for every atom, bond segment or vector shaft,
        /// unit-cell segment and vector cone.
        /// </summary>
        CM3DMeshForExport AtomMesh;
        CM3DMeshForExport BondMesh;
        CM3DMeshForExport UnitCellSegmentMesh;
        CM3DMeshForExport VectorConeMesh;

        Stream FileStream;
        BinaryWriter Writer;

        public CMSTLFileExporter()
        {
            TriangleDataSize = 50;
            TriangleData = Marshal.AllocHGlobal(TriangleDataSize);
            TriangleBytes = new byte[TriangleDataSize];

            AtomMesh = GenerateAtomMesh();

            BondMesh = GenerateBondMesh();

            UnitCellSegmentMesh = GenerateMeshForUnitCellSegment();

            VectorConeMesh = GenerateVectorConeMesh(32);
        }

        public override void ExportStructures(System.Collections.Generic.IEnumerable<CMStructure> structures, string fileName, string version, CMPlotSpecs plotSpecs)
        {
            if (structures == null || fileName == null || plotSpecs == null)
                return;

            // FileMode.Create truncates any existing file with the same name.
            FileStream = new FileStream(fileName, FileMode.Create);
            if (FileStream == null)
                return;

            Writer = new BinaryWriter(FileStream);

            // The header must come first because WriteTriangleCount later seeks to byte 80, just
            // after it.
            WriteSTLHeader(version);

            foreach (CMStructure structure in structures)
            {
                ExportAtomsInStructure(structure);

                ExportBondsInStructure(structure);

                ExportEllipsoidsForStructure(structure);

                ExportPolyhedraInStructure(structure);

                ExportVectorsForStructure(structure);

                // Unit cells are exported only for structures that are not molecules, cast to
                // CMCrystal.
                if (!structure.IsMolecule)
                {
                    ExportUnitCellForCrystal(structure as CMCrystal);
                }
            }

            // The count is known only once every triangle has been written, so it is patched in at
            // the end.
            WriteTriangleCount();

            // Close stream
            FileStream.Close();
        }

        /// <summary>
        /// Writes the 80-byte header followed by a 4-byte placeholder count.
        /// </summary>
        void WriteSTLHeader(string version)
        {
            byte[] header = new byte[80];
            // Make sure we don't overflow!
            string title = string.Format(CultureInfo.InvariantCulture, "Created with ZalsaTor for Windows {0}", version);

            int strLen = title.Length;
            // Titles longer than 80 characters are cut to 80, and shorter ones leave the rest of
            // the header as zero bytes.
            strLen = strLen <= 80 ? strLen : 80;
            Array.Copy(System.Text.Encoding.ASCII.GetBytes(title.ToCharArray(), 0, strLen), header, strLen);

            Writer.Write(header);

            // Write four bytes of zero to set the triangle count to zero
            byte[] tris = new byte[4];
            Writer.Write(tris);
        }

        /// <summary>
        /// Seeks back to offset 80 and overwrites the placeholder with TriangleCount, which
        /// BinaryWriter writes as a 4-byte little-endian unsigned integer; the stream is left at
        /// offset 84, so this must be the last write.
        /// </summary>
        void WriteTriangleCount()
        {
            FileStream.Seek(80, SeekOrigin.Begin);
            Writer.Write(TriangleCount);
        }

        protected override void ExportAtom(CMAtom atom, CMStructure structure)
        {
            ExportAtom(atom, structure, false);
        }

        /// <summary>
        /// Emits the shared unit atom mesh, scaled by the chosen radius and moved to the atom's
        /// position relative to the plot centre, with a per-triangle normal taken from the mesh
        /// normals.
        /// </summary>
        protected override void ExportAtom(CMAtom atom, CMStructure structure, bool isElbowJoint)
        {
            double radius;

            // Elbow joints use stick-sized spheres, MinBallRadius * StickRadiusFrac * atom.Radius,
            // with no minimum applied.
            if (isElbowJoint)
            {
                radius = structure.MinBallRadius * structure.StickRadiusFrac * atom.Radius;
            }
            else
            {
                // Space-filling models use the full atom radius and other models scale it by
                // BSSphereRadiusFrac, then the result is raised to MinBallRadius if smaller. For
                // example, radius 1.2 with fraction 0.4 gives 0.48, which becomes 0.5 if
                // MinBallRadius is 0.5.
                radius = atom.Radius * (structure.ModelType == CMModelType.kModelTypeSpaceFilling ? 1.0f : structure.BSSphereRadiusFrac);
                if (radius < structure.MinBallRadius)
                    radius = structure.MinBallRadius;
            }

            // Indices hold six entries per triangle, alternating vertex index and normal index for
            // each corner, so 36 indices give 6 triangles; a trailing partial group is ignored.
            int numTriangles = AtomMesh.Indices.Count / 6;

            for (int triangleLoop = 0; triangleLoop < numTriangles; triangleLoop++)
            {
                // First, compute normal for all three vertices
                vec4 vertexNormal = new vec4(0, 0, 0, 0);
                vec4[] transformedVertices = new vec4[3];

                int[] vertexIndex = new int[3];
                vertexIndex[0] = AtomMesh.Indices[(triangleLoop * 6) + 0];
                int[] normalIndex = new int[3];
                normalIndex[0] = AtomMesh.Indices[(triangleLoop * 6) + 1];

                vertexIndex[1] = AtomMesh.Indices[(triangleLoop * 6) + 2];
                normalIndex[1] = AtomMesh.Indices[(triangleLoop * 6) + 3];

                vertexIndex[2] = AtomMesh.Indices[(triangleLoop * 6) + 4];
                normalIndex[2] = AtomMesh.Indices[(triangleLoop * 6) + 5];

                // Vertices and Normals are flat float lists with three components per entry, so
                // entry i starts at i * 3.
                for (int vertex = 0; vertex < 3; vertex++)
                {
                    // Compute normal first, meshing is fun here
                    float x = AtomMesh.Vertices[vertexIndex[vertex] * 3 + 0];
                    float y = AtomMesh.Vertices[vertexIndex[vertex] * 3 + 1];
                    float z = AtomMesh.Vertices[vertexIndex[vertex] * 3 + 2];
                    float normalX = AtomMesh.Normals[normalIndex[vertex] * 3 + 0];
                    float normalY = AtomMesh.Normals[normalIndex[vertex] * 3 + 1];
                    float normalZ = AtomMesh.Normals[normalIndex[vertex] * 3 + 2];

                    // Atoms are placed by multiplying by the radius and then adding the offset
                    // directly, with w left at 0 and no matrix involved.
                    transformedVertices[vertex] = new vec4(x, y, z, 0);
                    // First scale by radius
                    transformedVertices[vertex] = transformedVertices[vertex] * (float)radius;
                    // Then translate by location 
                    transformedVertices[vertex] = transformedVertices[vertex] + new vec4((float)atom.OrthoCoordinates.X - (float)structure.PlotCentre.X,
                                                                                         (float)atom.OrthoCoordinates.Y - (float)structure.PlotCentre.Y,
                                                                                         (float)atom.OrthoCoordinates.Z - (float)structure.PlotCentre.Z, 0);
                    // Corner normals are summed as they are, since scaling and translation apply
                    // only to positions, and the sum is then averaged to give the facet normal.
                    vertexNormal.x += normalX;
                    vertexNormal.y += normalY;
                    vertexNormal.z += normalZ;
                }
                // Compute the average
                vertexNormal *= 0.33333333f;

                // We now have an array of 3 vertices and an array of 3 normals
                WriteSTLTriangleWithNormal(vertexNormal, transformedVertices[0], transformedVertices[1], transformedVertices[2]);
            }

            // Counted once per atom, after all its triangles have been written.
            TriangleCount += (uint)numTriangles;
        }

        /// <summary>
        /// This exporter offers no label export and always throws NotSupportedException.
        /// </summary>
        protected override void ExportAtomLabel(CMAtom atom, CMStructure structure)
        {
            throw new NotSupportedException();
        }

        protected override void ExportBondSegment(CMBond bond, mat4 transformationMatrix, CMStructure structure, int segment)
        {
            // All bonds are unit length in the Z direction at the origin, so we trust our caller to do this for us, it also explains why
            // we don't need the bond to work out where to put each segment.
            ExportMesh(BondMesh, transformationMatrix);
        }

        protected override void ExportEllipsoid(CMAtom atom, CMStructure structure)
        {
            // A new ellipsoid mesh is generated for each atom at SphereDetailLevel and translated
            // to the atom's position relative to the plot centre.
            CM3DMeshForExport ellipsoidMesh = GenerateEllipsoidMesh(atom, structure, SphereDetailLevel);

            mat4 translationMatrix = glm.translate(mat4.identity(), new vec3((float)atom.OrthoCoordinates.X - (float)structure.PlotCentre.X,
                                                                             (float)atom.OrthoCoordinates.Y - (float)structure.PlotCentre.Y,
                                                                             (float)atom.OrthoCoordinates.Z - (float)structure.PlotCentre.Z));

            ExportMesh(ellipsoidMesh, translationMatrix);

            // Equators etc.

            if (CMGraphicsAtomsManager.DoesEllipsoidStyleHaveEquators(atom.EllipsoidStyle))
            {
                // Equator geometry is added only for ellipsoid styles that have equators, using
                // the same translation.
                CM3DMeshForExport equatorMesh = GenerateEllipsoidEquators(atom, structure, SphereDetailLevel);

                ExportMesh(equatorMesh, translationMatrix);
            }
        }

        protected override void ExportPolyhedron(CMPolyhedron poly, CMStructure structure)
        {
            // A mesh is generated for each polyhedron and translated by its centroid minus the
            // plot centre.
            CM3DMeshForExport polyMesh = GenerateMeshForPoly(poly, structure);

            CMVector centroid = poly.Centroid();
            
            centroid = CMVectorMath.SubtractVector(centroid, structure.PlotCentre);

            mat4 translationMatrix = glm.translate(mat4.identity(), new vec3((float)centroid.X, (float)centroid.Y, (float)centroid.Z));

            ExportMesh(polyMesh, translationMatrix);
        }

        protected override void ExportSphere(vec3 location, float radius, CMColor color)
        {
            mat4 scaleMatrix = glm.scale(mat4.identity(), new vec3(radius, radius, radius));
            mat4 translationMatrix = glm.translate(mat4.identity(), new vec3(location.x, location.y, location.z));
            // Scale is applied before translation because the product applies the right-hand
            // matrix first. For example, radius 2 at (1, 0, 0) maps unit vertex (1, 0, 0) to (3,
            // 0, 0).
            mat4 world = translationMatrix * scaleMatrix;
            ExportMesh(AtomMesh, world);
        }

        protected override void ExportUnitCellFaces(CMCrystal crystal)
        {
            // The face mesh is already placed around the plot centre.
            ExportMesh(GenerateUnitCellFaceMesh(crystal), mat4.identity());
        }

        protected override void ExportUnitCellSegment(mat4 transformationMatrix, CMCrystal crystal)
        {
            ExportMesh(UnitCellSegmentMesh, transformationMatrix);
        }

        protected override void ExportVector(CMAtomVector vector, CMStructure structure, mat4 coneMatrix, mat4 shaftMatrix)
        {
            // Export the cone
            ExportMesh(VectorConeMesh, coneMatrix);

            // Export the shaft
            ExportMesh(BondMesh, shaftMatrix);
        }

        // STL triangle format
        //
        // uint8[80] – Header – 80 bytes
        // uint32 – Number of triangles – 4 bytes
        // For each triangle – 50 bytes:
        //      uint8[12] – Normal vector – 3 floats(4 bytes each)
        //      uint8[12] – Vertex 1 – 3 floats(4 bytes each)
        //      uint8[12] – Vertex 2 – 3 floats(4 bytes each)
        //      uint8[12] – Vertex 3 – 3 floats(4 bytes each)
        //      uint8[2] – Attribute byte count – 2 bytes

        void WriteSTLTriangleWithNormal(vec4 normal, vec4 vertexA, vec4 vertexB, vec4 vertexC)
        {
            // Write normal to buffer
            Marshal.Copy(normal.to_array(), 0, TriangleData, 3);

            // Write the three vertices to the buffer
            Marshal.Copy(vertexA.to_array(), 0, TriangleData + (1 * 12), 3);
            // Each copy takes the first three floats of the vec4, dropping w, so the vertices land
            // at byte offsets 12, 24 and 36 after the normal at 0.
            Marshal.Copy(vertexB.to_array(), 0, TriangleData + (2 * 12), 3);
            Marshal.Copy(vertexC.to_array(), 0, TriangleData + (3 * 12), 3);

            // Copy buffer to managed byte array
            Marshal.Copy(TriangleData, TriangleBytes, 0, TriangleDataSize);

            // Write byte array to file
            Writer.Write(TriangleBytes);
        }

        /// <summary>
        /// Emits every triangle of a mesh after applying transformationMatrix to its positions with
        /// w = 1, so translation takes effect; it uses the same six-index layout as ExportAtom.
        /// </summary>
        void ExportMesh(CM3DMeshForExport mesh, mat4 transformationMatrix)
        {
            int numTriangles = mesh.Indices.Count / 6;

            for (int triangleLoop = 0; triangleLoop < numTriangles; triangleLoop++)
            {
                // First, compute normal for all three vertices
                vec4 vertexNormal = new vec4(0, 0, 0, 0);
                vec4[] transformedVertices = new vec4[3];

                int[] vertexIndex = new int[3];
                vertexIndex[0] = mesh.Indices[(triangleLoop * 6) + 0];
                int[] normalIndex = new int[3];
                normalIndex[0] = mesh.Indices[(triangleLoop * 6) + 1];

                vertexIndex[1] = mesh.Indices[(triangleLoop * 6) + 2];
                normalIndex[1] = mesh.Indices[(triangleLoop * 6) + 3];

                vertexIndex[2] = mesh.Indices[(triangleLoop * 6) + 4];
                normalIndex[2] = mesh.Indices[(triangleLoop * 6) + 5];

                for (int vertex = 0; vertex < 3; vertex++)
                {
                    // Compute normal first, meshing is fun here
                    float x = mesh.Vertices[vertexIndex[vertex] * 3 + 0];
                    float y = mesh.Vertices[vertexIndex[vertex] * 3 + 1];
                    float z = mesh.Vertices[vertexIndex[vertex] * 3 + 2];
                    float normalX = mesh.Normals[normalIndex[vertex] * 3 + 0];
                    float normalY = mesh.Normals[normalIndex[vertex] * 3 + 1];
                    float normalZ = mesh.Normals[normalIndex[vertex] * 3 + 2];

                    transformedVertices[vertex] = new vec4(x, y, z, 1);

                    vertexNormal.x += normalX;
                    vertexNormal.y += normalY;
                    vertexNormal.z += normalZ;

                    transformedVertices[vertex] = transformationMatrix * transformedVertices[vertex];
                }

                // The averaged normal is given w = 1 and multiplied by the same matrix as the
                // positions.
                vertexNormal *= 0.33333333f;
                vertexNormal.w = 1;
                vertexNormal = transformationMatrix * vertexNormal;

                // We now have an array of 3 vertices and an array of 3 normals
                WriteSTLTriangleWithNormal(vertexNormal, transformedVertices[0], transformedVertices[1], transformedVertices[2]);
            }

            // Counted once per mesh, after all its triangles have been written.
            TriangleCount += (uint)numTriangles;
        }
    }
}
