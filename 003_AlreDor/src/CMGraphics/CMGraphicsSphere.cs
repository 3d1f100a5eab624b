/*
 * Builds the GPU meshes for spheres and ellipsoids once, at construction, and then draws them on
 * request. The constructor gets vertex-array and buffer names from the busy graphics engine,
 * uploads each mesh, and records it as a CMGraphicsPrefab in Prefabs under a DetailLevel key. With
 * the Default context version it builds small control meshes that are drawn as tessellation
 * patches; otherwise it builds finer triangle and triangle-strip meshes at detail 16. Each draw
 * method looks up a prefab, binds it through BindAtDetail, points attribute 0 at the vertex
 * buffer, gives the other attributes constant values, fills uniforms and issues the draw. All
 * ellipsoid draws share the packed rotation matrices in EllipsoidMatrices, and a GL context must
 * be current for every method because each one calls gl directly.
 */
using AlreDor.Model;
using CMUtils;
using CMUtils.Internal;
using GlmNet;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace AlreDor.CMGraphics
{
    /// <summary>
    /// Holds one set of GPU mesh handles per DetailLevel, plus the fixed preview orientation and
    /// axes. Every instance allocates its own buffers in the constructor.
    /// </summary>
    public class CMGraphicsSphere
    {
        /// <summary>
        /// Detail used only by the non-Default (compatibility) generators. At 16, each ring of the
        /// triangle ellipsoid and each equator strip has 4 × 16 = 64 points, spaced PI/32 apart.
        /// </summary>
        private static readonly uint kCompatibilityEllipsoidDetail = 16;
        /// <summary>
        /// Built on first access and then shared by every instance. DottedBondPreview overwrites
        /// its style and colour on every call, so the atom keeps the values from the last call.
        /// </summary>
        static Lazy<CMAtom> LazyDummyAtom = new Lazy<CMAtom>(() => new CMAtom("C"));

        /// <summary>
        /// Forces creation of the lazy carbon atom on first read.
        /// </summary>
        private static CMAtom DummyAtom
        {
            get { return LazyDummyAtom.Value; }
        }

        /// <summary>
        /// Eight 4x4 matrices packed 16 floats apiece (128 floats). GenerateEllipsoidMatrices fills
        /// it, and every ellipsoid draw uploads it with count 8 to the ellipsoidRotationMatrices
        /// uniform.
        /// </summary>
        private float[] EllipsoidMatrices;
        /// <summary>
        /// Tilt applied to preview ellipsoids: a turn about x, then z, then y, set once in the
        /// constructor.
        /// </summary>
        private mat4 EllipsoidPreviewMatrix;
        /// <summary>
        /// Left at identity, so multiplying a preview projection by it leaves that projection
        /// unchanged.
        /// </summary>
        private mat4 EllipsoidPreviewRotationMatrix;
        /// <summary>
        /// Upper-left 3x3 of the preview matrix, used to rotate the plain axis sets into the tilted
        /// preview axes.
        /// </summary>
        private mat3 EllipsoidPreviewMatrix3;
        /// <summary>
        /// Plain ellipsoid axes after the preview tilt. This is the default choice when a preview
        /// is not a sphere and not at the polyhedral radius.
        /// </summary>
        private mat3 EllipsoidOrthoAxes;
        /// <summary>
        /// Smaller polyhedral axes after the same tilt. They are chosen only when the radius is
        /// exactly kPolyhedralPreviewEllipsoidRadius.
        /// </summary>
        private mat3 PolyOrthoAxes;
        /// <summary>
        /// Public preview radii. The draw code here compares a radius against
        /// kPolyhedralPreviewEllipsoidRadius for exact float equality, so the caller has to pass
        /// that constant itself to get the polyhedral axes and offsets.
        /// </summary>
        public const float kSpherePreviewRadius = 1.4f;
        public const float kEllipsoidPreviewRadius = 1.0f;
        public const float kPolyhedralPreviewSphereRadius = 0.45f;
        /// <summary>
        /// Exact-match sentinel: passing 0.7f switches the axes to PolyOrthoAxes and shifts the
        /// preview centre or orientation. A computed value that only rounds near 0.7 gets the
        /// ordinary ellipsoid path.
        /// </summary>
        public const float kPolyhedralPreviewEllipsoidRadius = 0.7f;
        /// <summary>
        /// Diagonal axis sets, one semi-axis vector per axis: equal 1.2 lengths give a sphere,
        /// 1.8/1.3/1.3 give a prolate ellipsoid, and 0.6/0.4/0.4 give the smaller polyhedral one.
        /// </summary>
        readonly mat3 PlainSphereOrthoAxes = new mat3(new vec3(1.2f, 0, 0), new vec3(0, 1.2f, 0), new vec3(0, 0, 1.2f));
        readonly mat3 PlainEllipsoidAxes = new mat3(new vec3(1.8f, 0, 0), new vec3(0, 1.3f, 0), new vec3(0, 0, 1.3f));
        readonly mat3 PlainPolyEllipsoidAxes = new mat3(new vec3(0.6f, 0, 0), new vec3(0, 0.4f, 0), new vec3(0, 0, 0.4f));
        /// <summary>
        /// Translation written into orientationMatrix only on the Compatibility path at the
        /// polyhedral radius. The Default path instead moves the centre attribute to (0.2, -0.4,
        /// 0).
        /// </summary>
        readonly vec3 Offset320 = new vec3(0.1f, -0.2f, 0);

        /// <summary>
        /// Engine whose GenVertexArrays and GenBuffers supply every GL name stored in the prefabs.
        /// </summary>
        private CMGraphicsEngine Creator;
        /// <summary>
        /// Lookup from DetailLevel to the uploaded mesh. Surface never gets an entry here.
        /// BindAtDetail and DrawEllipsoids return quietly for a missing key, while the other draw
        /// methods index the dictionary directly and would throw KeyNotFoundException.
        /// </summary>
        private Dictionary<DetailLevel, CMGraphicsPrefab> Prefabs = new Dictionary<DetailLevel, CMGraphicsPrefab>();
        /// <summary>
        /// Keys for Prefabs. Tetra and Point are always built. Ellipsoid, Cutout, Equators and
        /// Outline are built differently depending on the context version, and Axes is shared by
        /// both versions.
        /// </summary>
        public enum DetailLevel { Point, Tetra, Ellipsoid, Cutout, Outline, Equators, Axes, Surface }

        /// <summary>
        /// All mesh generation happens here, so the busy engine and its GL context must exist
        /// before construction.
        /// </summary>
        public CMGraphicsSphere()
        {
            // Captured once; every later buffer allocation in this instance goes through this
            // engine.
            Creator = CMGraphicsEngine.BusyGraphicsEngine;
            // Tetra and Point do not depend on the context version.
            GenerateZeroDetailSphere();
            GeneratePointSphere();

            // Default builds octahedron and quad control meshes meant for GL_PATCHES. Any other
            // version builds full triangle meshes and restart-separated strips, which the
            // compatibility draw branches expect.
            if (gl.ContextVersion == GLContextVersion.Default)
            {
                GenerateEllipsoidOctahedron();
                GenerateEllipsoidEquators();
                GenerateEllipsoidOutlinePatches();
            }
            else
            {
                GenerateCompatibilityEllipsoidAtDetail(kCompatibilityEllipsoidDetail);
                GenerateCompatibilityEllipsoidEquatorsAtDetail(kCompatibilityEllipsoidDetail);
                GenerateCompatibilityEllipsoidOutlinesAtDetail(kCompatibilityEllipsoidDetail);
            }
            // Axes and the rotation table are shared by both paths. EllipsoidMatrices must be
            // filled before any draw uploads it.
            GenerateEllipsoidAxes();
            GenerateEllipsoidMatrices();

            //set up static matrix and vectors for ellipsoidal graphics
            mat4 M = glm.rotate(mat4.identity(), 3.1415927f / 2 + 0.2f, new vec3(1, 0, 0));
            mat4 Ry = glm.rotate(mat4.identity(), 0.2f, new vec3(0, 1, 0));
            mat4 Rz = glm.rotate(mat4.identity(), 0.15f, new vec3(0, 0, 1));
            // Order matters: reversing the product would tilt the preview differently, because
            // rotations do not commute.
            EllipsoidPreviewMatrix = Ry * Rz * M;                   //final orientation matrix
            // Only the rotation part is needed to turn the axis sets.
            EllipsoidPreviewMatrix3 = EllipsoidPreviewMatrix.to_mat3();
            // Kept as identity so every preview projection multiplied by it stays a plain
            // orthographic box.
            EllipsoidPreviewRotationMatrix = mat4.identity();
            // Left-multiplying rotates each of the three semi-axis vectors of the diagonal set.
            // The shape keeps its lengths but points along the tilted frame.
            EllipsoidOrthoAxes = EllipsoidPreviewMatrix3 * PlainEllipsoidAxes;
            PolyOrthoAxes = EllipsoidPreviewMatrix3 * PlainPolyEllipsoidAxes;

            return;
        }

        //produces a tetrahedron
        private void GenerateZeroDetailSphere()
        {
            // Smallest closed solid, stored as the Tetra level.
            CMGraphicsPrefab prefab = new CMGraphicsPrefab();

            uint[] VertexArrayID = new uint[1];
            uint[] BufferID = new uint[1];
            uint[] ElementID = new uint[1];

            // Four alternate corners of the cube [-1,1]^3, which give a regular tetrahedron
            // centred on the origin.
            float[] Vertices =
            {
                1f, -1f, -1f,  // a
		        -1f, -1f, 1f,  // c
		        -1f, 1f, -1f,  // b
		        1f, 1f, 1f    // d
            };
            // Four triangles, one per face, 12 indices in all.
            uint[] Indices =
                {
                0, 2, 3,  //a c d
	            0, 3, 1,  //a d b
	            0, 1, 2,  //a b c
                1, 3, 2   //b d c
            };

            Creator.GenVertexArrays(1, VertexArrayID);
            // Binding the vertex array first lets it record the element-buffer binding made below.
            gl.BindVertexArray(VertexArrayID[0]);

            Creator.GenBuffers(1, BufferID);
            gl.BindBuffer(gl.GL_ARRAY_BUFFER, BufferID[0]);
            // 48 bytes is 12 floats, i.e. four 3-component vertices.
            gl.BufferData(gl.GL_ARRAY_BUFFER, 48, Vertices, gl.GL_STATIC_DRAW);

            Creator.GenBuffers(1, ElementID);
            gl.BindBuffer(gl.GL_ELEMENT_ARRAY_BUFFER, ElementID[0]);
            // 48 bytes is 12 four-byte uint indices.
            gl.BufferData(gl.GL_ELEMENT_ARRAY_BUFFER, 48, Indices, gl.GL_STATIC_DRAW);

            prefab.VertexArray = VertexArrayID[0];
            prefab.VertexBuffer = BufferID[0];
            prefab.ElementBuffer = ElementID[0];
            // Index count rather than triangle count: 4 faces × 3.
            prefab.NumberOfElements = 12;
            Prefabs[DetailLevel.Tetra] = prefab;

            return;
        }

        private void GeneratePointSphere()
        {
            // Single-vertex mesh stored as Point, drawn by DrawSingleSphere with GL_POINTS.
            CMGraphicsPrefab prefab = new CMGraphicsPrefab();

            uint[] VertexArrayID = new uint[1];
            uint[] BufferID = new uint[1];
            // Three zero floats make one vertex at the origin. The sphere centre reaches the
            // shader separately, through attribute 1.
            float[] Vertices = new float[3];

            Creator.GenVertexArrays(1, VertexArrayID);
            gl.BindVertexArray(VertexArrayID[0]);

            Creator.GenBuffers(1, BufferID);
            gl.BindBuffer(gl.GL_ARRAY_BUFFER, BufferID[0]);
            // 12 bytes is one vec3. No element buffer is made, because this mesh is drawn with
            // DrawArrays.
            gl.BufferData(gl.GL_ARRAY_BUFFER, 12, Vertices, gl.GL_STATIC_DRAW);

            prefab.VertexArray = VertexArrayID[0];
            prefab.VertexBuffer = BufferID[0];
            // A count of 1 matches the one point passed to DrawArrays.
            prefab.NumberOfElements = 1;
            Prefabs[DetailLevel.Point] = prefab;

            return;
        }

        //produce a precursor for ellipsoids
        private void GenerateEllipsoidOctahedron()
        {
            // Two meshes share the same seven points: a closed octahedron for Ellipsoid, and one
            // for Cutout whose face (2,1,6) is replaced by three triangles meeting at the centre
            // point 5.
            CMGraphicsPrefab prefab = new CMGraphicsPrefab();

            //Z-O-bot 0
            //X-O-left 1
            //Y-O-back 2
            //X-O-right 3
            //Y-O-front 4
            //center 5
            //Z-O-top 6
            //normals:absorbed!
            float[] shapeVertices =
                    {
                        0, 0, -1,
                        -1, 0, 0,
                        0, 1, 0,
                        1, 0, 0,
                        0, -1, 0,
                        0, 0, 0,
                        0, 0, 1
                    };
            /*Indices below should describe a sphere mesh, somewhat roughly. This could later be smoothed/subdivided/etc to promote better
             * representations of ellipsoid. FOR NOW, the general purpose here is to have a flatter, organized sphere with the same coordinate points
             * as the ellipsoid for use in the element buffer (namely so ellipsoids don't pop in/out too strongly at low detail levels.)*/
            uint[] shapeIndices =
                    {
                        0,1,2,
                        0,4,1,
                        0,3,4,
                        0,2,3,
                        1,4,6,
                        4,3,6,
                        3,2,6,
                        2,1,6
                    };
            // First seven triangles are the octahedron faces without (2,1,6). The last three use
            // vertex 5, so a draw can treat the final 9 indices as the cutout walls.
            uint[] ellipsoidRoundIndices =
                    {
                        0,1,2,
                        0,4,1,
                        0,3,4,
                        0,2,3,
                        1,4,6,
                        4,3,6,
                        3,2,6,
                        2,5,1,
                        5,6,2,
                        5,1,6
                    };
            // Two vertex arrays and four buffers: a vertex and an element buffer for each mesh.
            uint[] VertexArrayObject = new uint[2];
            uint[] BufferObjects = new uint[4];

            // The two meshes get separate copies of the same vertex data.
            Creator.GenVertexArrays(2, VertexArrayObject);
            gl.BindVertexArray(VertexArrayObject[0]);

            Creator.GenBuffers(4, BufferObjects);

            //Vertex Buffer Objects
            gl.BindBuffer(gl.GL_ARRAY_BUFFER, BufferObjects[0]);
            // 84 bytes is 21 floats, i.e. seven vec3 points.
            gl.BufferData(gl.GL_ARRAY_BUFFER, 84, shapeVertices, gl.GL_STATIC_DRAW);

            gl.BindBuffer(gl.GL_ELEMENT_ARRAY_BUFFER, BufferObjects[1]);
            // 120 bytes is 30 indices, i.e. ten triangles.
            gl.BufferData(gl.GL_ELEMENT_ARRAY_BUFFER, 120, ellipsoidRoundIndices, gl.GL_STATIC_DRAW);

            prefab.VertexArray = VertexArrayObject[0];
            prefab.VertexBuffer = BufferObjects[0];
            prefab.ElementBuffer = BufferObjects[1];
            // Draw code splits this as 30 - 9 = 21 body indices first, then 9 cutout indices at
            // byte offset 84 with ellipsoidCutout set to 1.
            prefab.NumberOfElements = 30;
            Prefabs[DetailLevel.Cutout] = prefab;

            // Fresh prefab; reusing the object would overwrite the Cutout entry just stored.
            prefab = new CMGraphicsPrefab();
            gl.BindVertexArray(VertexArrayObject[1]);

            //Vertex Buffer Objects
            gl.BindBuffer(gl.GL_ARRAY_BUFFER, BufferObjects[2]);
            gl.BufferData(gl.GL_ARRAY_BUFFER, 84, shapeVertices, gl.GL_STATIC_DRAW);

            gl.BindBuffer(gl.GL_ELEMENT_ARRAY_BUFFER, BufferObjects[3]);
            // 96 bytes is 24 indices, the eight octahedron faces.
            gl.BufferData(gl.GL_ELEMENT_ARRAY_BUFFER, 96, shapeIndices, gl.GL_STATIC_DRAW);

            prefab.VertexArray = VertexArrayObject[1];
            prefab.VertexBuffer = BufferObjects[2];
            prefab.ElementBuffer = BufferObjects[3];
            // Eight faces × 3 indices.
            prefab.NumberOfElements = 24;
            Prefabs[DetailLevel.Ellipsoid] = prefab;

            return;
        }

        private void GenerateEllipsoidEquators()
        {
            // Default-path equators: three rings of four 4-vertex patches, one ring per coordinate
            // plane.
            uint[] VertexArray = new uint[1];
            uint[] Buffer = new uint[2];

            // Three groups of eight points. Each group lists four unit-circle points, each paired
            // with a copy nudged ±0.1 across the plane: the xy circle nudged in z, the yz circle
            // in x, and the xz circle in y.
            float[] Vertices =
                {
                    0, 1, 0.1f,
                    0, 1, -0.1f,
                    -1, 0, .1f,
                    -1, 0, -0.1f,
                    0, -1, 0.1f,
                    0, -1, -0.1f,
                    1, 0, 0.1f,
                    1, 0, -0.1f,

                    0.1f, 1, 0,
                    -0.1f, 1, 0,
                    0.1f, 0, 1,
                    -0.1f, 0, 1,
                    0.1f, -1, 0,
                    -0.1f, -1, 0,
                    0.1f, 0, -1,
                    -0.1f, 0, -1,

                    -1, 0.1f, 0,
                    -1, -0.1f, 0,
                    0, 0.1f, 1,
                    0, -0.1f, 1,
                    1, 0.1f, 0,
                    1, -0.1f, 0,
                    0, 0.1f, -1,
                    0, -0.1f, -1
                };
            // Each 4-index patch joins the nudged pair at one circle point to the pair at the next
            // point. The fourth patch in each row wraps back to that group's first pair, closing
            // the ring.
            uint[] equatorIndices =
                {
                    0,1,3,2, 2,3,5,4, 4,5,7,6, 6,7,1,0,
                    8,9,11,10, 10,11,13,12, 12,13,15,14, 14,15,9,8,
                    16,17,19,18, 18,19,21,20, 20,21,23,22, 22,23,17,16
                };

            Creator.GenVertexArrays(1, VertexArray);
            gl.BindVertexArray(VertexArray[0]);
            Creator.GenBuffers(2, Buffer);
            gl.BindBuffer(gl.GL_ARRAY_BUFFER, Buffer[0]);
            // 288 bytes is 72 floats, i.e. 24 vec3 points.
            gl.BufferData(gl.GL_ARRAY_BUFFER, 288, Vertices, gl.GL_STATIC_DRAW);
            gl.BindBuffer(gl.GL_ELEMENT_ARRAY_BUFFER, Buffer[1]);
            // 192 bytes is 48 indices: 12 patches of 4.
            gl.BufferData(gl.GL_ELEMENT_ARRAY_BUFFER, 192, equatorIndices, gl.GL_STATIC_DRAW);

            CMGraphicsPrefab ellipsoidEquators = new CMGraphicsPrefab();
            ellipsoidEquators.VertexArray = VertexArray[0];
            ellipsoidEquators.VertexBuffer = Buffer[0];
            ellipsoidEquators.ElementBuffer = Buffer[1];
            // Drawn with GL_PATCH_VERTICES set to 4, so 48 indices give 12 patches.
            ellipsoidEquators.NumberOfElements = 48;

            Prefabs[DetailLevel.Equators] = ellipsoidEquators;

            return;
        }

        private void GenerateEllipsoidAxes()
        {
            // Shared by both context versions: six unit segments from the origin along ±x, ±y and
            // ±z.
            CMGraphicsPrefab axes = new CMGraphicsPrefab();

            // Point 0 is the origin; points 1 to 6 are the negative and positive ends of each axis
            // in turn.
            float[] Vertices =
                {
                    0, 0, 0,
                    -1, 0, 0,
                    1, 0, 0,
                    0, -1, 0,
                    0, 1, 0,
                    0, 0, -1,
                    0, 0, 1
                };
            // Pairs for GL_LINES. Each pair starts at the origin, so 12 indices give six segments.
            uint[] axesIndices =
                {
                    0,1, 0,2, 0,3, 0,4, 0,5, 0,6
                };

            uint[] Buffer = new uint[2];
            uint[] VertexArray = new uint[1];

            Creator.GenVertexArrays(1, VertexArray);
            gl.BindVertexArray(VertexArray[0]);

            Creator.GenBuffers(2, Buffer);
            gl.BindBuffer(gl.GL_ARRAY_BUFFER, Buffer[0]);
            gl.BufferData(gl.GL_ARRAY_BUFFER, 84, Vertices, gl.GL_STATIC_DRAW);
            gl.BindBuffer(gl.GL_ELEMENT_ARRAY_BUFFER, Buffer[1]);
            gl.BufferData(gl.GL_ELEMENT_ARRAY_BUFFER, 48, axesIndices, gl.GL_STATIC_DRAW);

            axes.VertexArray = VertexArray[0];
            axes.VertexBuffer = Buffer[0];
            axes.ElementBuffer = Buffer[1];
            // Index count, not segment count.
            axes.NumberOfElements = 12;

            Prefabs[DetailLevel.Axes] = axes;

            return;
        }

        private void GenerateEllipsoidOutlinePatches()
        {
            // Default-path outline mesh: a closed ring of four 4-vertex patches.
            uint[] VertexArray = new uint[1];
            uint[] Buffer = new uint[2];

            // 24 floats. The attribute pointer later reads these as eight 3-component vertices.
            float[] Vertices =
                {
                    0,1, 1,0, 2,2, -1,0, 1,-2, 0,2, 0,-1, 1,0, -2,2, 1,0, 1,2, 0,2
                };
            // Patches join vertex pairs 0-1, 2-3, 4-5 and 6-7 in turn, and the last patch wraps
            // back to 0-1.
            uint[] outlineIndices =
                {
                    0,1,3,2, 2,3,5,4, 4,5,7,6, 6,7,1,0
                };

            Creator.GenVertexArrays(1, VertexArray);
            gl.BindVertexArray(VertexArray[0]);
            Creator.GenBuffers(2, Buffer);
            gl.BindBuffer(gl.GL_ARRAY_BUFFER, Buffer[0]);
            // 96 bytes is the 24 floats above.
            gl.BufferData(gl.GL_ARRAY_BUFFER, 96, Vertices, gl.GL_STATIC_DRAW);
            gl.BindBuffer(gl.GL_ELEMENT_ARRAY_BUFFER, Buffer[1]);
            gl.BufferData(gl.GL_ELEMENT_ARRAY_BUFFER, 64, outlineIndices, gl.GL_STATIC_DRAW);

            CMGraphicsPrefab outline = new CMGraphicsPrefab();
            outline.VertexArray = VertexArray[0];
            outline.VertexBuffer = Buffer[0];
            outline.ElementBuffer = Buffer[1];
            // Matches the patch size of 4 used by DrawEllipsoidOutlineInstances.
            outline.NumberOfElements = 16;

            Prefabs[DetailLevel.Outline] = outline;

            return;
        }

        //generates a custom ellipsoid as fake geodesic dome/sphere in a hopefully more visually agreeable way
        //detailLevel of an ellipsoid is defined how many verticies appear from the north pole down to the equator.
        //Aside from the north and south poles, there are 4*N vertices per "step" away from the two poles, where N
        //is the detailLevel number (NOT COUNTING POLES).
        private void GenerateCompatibilityEllipsoidAtDetail(uint detailLevel)
        {
            // Top point at index 0, 2·d rings of 4·d points, then two extra points. For d = 16
            // that is 1 + 2048 + 2 = 2051 vertices.
            uint verticesCount = 1 + (2 * detailLevel * (4 * detailLevel)) + 1 + 1;
            // Three floats per vertex; the extra slots are filled after the ring loop.
            float[] Vertices = new float[verticesCount * 3];

            //r = 1 which boils down to 3 cosines, so self-normalized
            Vertices[0] = 0; Vertices[1] = 1; Vertices[2] = 0;   //x: 0, y: 1, z: 0

            //generating ellipsoid from north pole down:
            uint verticesPerEllipsoidStep = 4 * detailLevel;            //4 vertices per slice, per detailLevel.
            // The integer division happens first: 64 / 2 = 32, so the step is PI/32. One full ring
            // of 64 steps covers 2·PI, and 32 ring steps run from the top to the bottom.
            float radStep = (float)(Math.PI / (verticesPerEllipsoidStep / 2));

            // Rings sit at polar angles (k+1)·PI/32 for k = 0..31. Ring 15 lands on the equator
            // (PI/2), and ring 31 lands at PI, where all its points collapse onto the bottom.
            uint verticesPerHemisphere = 2 * detailLevel;               //how many vertices per hemisphere, aside from poles.

            // Starts after the top point's three floats.
            int vec3Index = 3;

            // Ring k starts at vertex 1 + 64·k, a layout the index loops below depend on.
            for (int cosineLevel = 0; cosineLevel < verticesPerHemisphere; cosineLevel++)
            {
                // Cosine of the polar angle gives a constant height y for the whole ring; the sine
                // is the ring's radius.
                float primaryCos = (float)Math.Cos((cosineLevel + 1) * radStep); //coordinate y stays constant.
                float secondaryCos = (float)Math.Sin((cosineLevel + 1) * radStep);       //both x and z are constant per vertex (following circle path)

                //generating "circles" using vertices. Ideally, there should be 4*detailLevel points each.
                for (int roundIndex = 0; roundIndex < verticesPerEllipsoidStep; roundIndex++)
                {
                    // Unit-sphere coordinates, so each position also serves as its own normal.
                    Vertices[vec3Index] = (float)Math.Cos(roundIndex * radStep) * secondaryCos;
                    Vertices[vec3Index + 1] = primaryCos;
                    Vertices[vec3Index + 2] = (float)Math.Sin(roundIndex * radStep) * secondaryCos;

                    vec3Index += 3;
                }
            }

            //north and southern hemisphere start indices
            uint northernHemisphereStart = 3 * detailLevel;
            // This slot, index 2049 at detail 16, gets the point (0, -1, 0). Fans that close the
            // lower rings use it as their apex.
            uint northPoleIndex = (uint)vec3Index / 3;
            // Ends the bottom-point write and steps to the next slot.
            Vertices[vec3Index] = 0.0f; Vertices[vec3Index + 1] = -1.0f; Vertices[vec3Index + 2] = 0.0f; vec3Index += 3;

            // This slot, index 2050 at detail 16, gets the origin. It is the apex of the flat
            // cutout walls.
            uint southPoleIndex = (uint)vec3Index / 3;
            Vertices[vec3Index] = 0.0f; Vertices[vec3Index + 1] = 0.0f; Vertices[vec3Index + 2] = 0.0f; vec3Index += 3;

            //set indices
            uint indexCount = detailLevel * detailLevel * 16 * 3;
            // Room for d·d·48 triangles. At d = 16 that is 12288 triangles, while the meshes below
            // use at most 3968 of them.
            uint[] equatorCompatibilityIndices = new uint[indexCount * 3];
            // Counts triangles written so far. Each triangle occupies three consecutive slots.
            uint equatorToIndex = 0;
            // Top cap: a fan from vertex 0 to ring 0. At r = 63, the wrap makes the triangle (0,
            // 1, 64) so the fan closes.
            for (uint r = 0; r < verticesPerEllipsoidStep; r++)
            {
                equatorCompatibilityIndices[(3 * (int)equatorToIndex) + 0] = 0;
                if (r < verticesPerEllipsoidStep - 1) equatorCompatibilityIndices[(3 * (int)equatorToIndex) + 1] = r + 2;
                else equatorCompatibilityIndices[(3 * (int)equatorToIndex) + 1] = 1;
                equatorCompatibilityIndices[(3 * (int)equatorToIndex) + 2] = r + 1;
                equatorToIndex++;
            }


            // Upper band: joins ring j to ring j+1 for j = 0..14, ending at the equator ring 15.
            // Each ring quad becomes two triangles, and the last quad of a ring wraps to that
            // ring's first vertex.
            for (int ellipsoidLevel = 0; ellipsoidLevel < detailLevel - 1; ellipsoidLevel++)
            {
                // Ring starts follow 1 + 64·j.
                uint ellipsoidTopLevelIndex = (uint)((ellipsoidLevel * verticesPerEllipsoidStep) + 1);
                uint ellipsoidBottomLevelIndex = (uint)(((ellipsoidLevel + 1) * verticesPerEllipsoidStep) + 1);

                // Each of the 64 quads around the band becomes two triangles.
                for (uint inner_ellipsoidLevel = 0; inner_ellipsoidLevel < verticesPerEllipsoidStep; inner_ellipsoidLevel++)
                {

                    // First triangle: top i, bottom i, bottom i+1.
                    equatorCompatibilityIndices[(3 * (int)equatorToIndex) + 0] = ellipsoidTopLevelIndex + inner_ellipsoidLevel;
                    equatorCompatibilityIndices[(3 * (int)equatorToIndex) + 1] = ellipsoidBottomLevelIndex + inner_ellipsoidLevel;
                    if (inner_ellipsoidLevel < verticesPerEllipsoidStep - 1) equatorCompatibilityIndices[(3 * (int)equatorToIndex) + 2] = ellipsoidBottomLevelIndex + inner_ellipsoidLevel + 1;
                    else equatorCompatibilityIndices[(3 * (int)equatorToIndex) + 2] = ellipsoidBottomLevelIndex;
                    equatorToIndex += 1;

                    // Second triangle: top i, bottom i+1, top i+1, completing the quad.
                    equatorCompatibilityIndices[(3 * (int)equatorToIndex) + 0] = ellipsoidTopLevelIndex + inner_ellipsoidLevel;
                    if (inner_ellipsoidLevel < verticesPerEllipsoidStep - 1)
                    {
                        equatorCompatibilityIndices[(3 * (int)equatorToIndex) + 1] = ellipsoidBottomLevelIndex + inner_ellipsoidLevel + 1;
                        equatorCompatibilityIndices[(3 * (int)equatorToIndex) + 2] = ellipsoidTopLevelIndex + inner_ellipsoidLevel + 1;

                    }
                    else
                    {
                        equatorCompatibilityIndices[(3 * (int)equatorToIndex) + 1] = ellipsoidBottomLevelIndex;
                        equatorCompatibilityIndices[(3 * (int)equatorToIndex) + 2] = ellipsoidTopLevelIndex;

                    }
                    equatorToIndex += 1;
                }
            }


            // Start of ring 15, the equator: vertex 961 at detail 16.
            uint lastBodyIndex = (detailLevel - 1) * verticesPerEllipsoidStep + 1;
            uint lastNorthernHeightIndex = 0;
            // Lower band for the cutout mesh: rings 15 to 30, joined over only the first 48 of 64
            // quads. The quarter from point 48 to 63 stays open for the cutout. No wrap is needed
            // because r+1 never exceeds 48.
            for (int ellipsoidLevel = 0; ellipsoidLevel < detailLevel - 1; ellipsoidLevel++)
            {
                uint upperLevelIndex = (uint)((lastBodyIndex) + (ellipsoidLevel * verticesPerEllipsoidStep));
                uint lowerLevelIndex = (uint)((lastBodyIndex) + ((ellipsoidLevel + 1) * verticesPerEllipsoidStep));

                // Loop bound 3·d = 48 at detail 16, three quarters of a ring.
                for (uint r = 0; r < northernHemisphereStart; r++)
                {
                    equatorCompatibilityIndices[(3 * (int)equatorToIndex) + 0] = upperLevelIndex + r;
                    equatorCompatibilityIndices[(3 * (int)equatorToIndex) + 1] = lowerLevelIndex + r;


                    // Records the last lower vertex written. After the loop it is 1921 + 48 = 1969
                    // on ring 30, which the closing fan counts back from.
                    lastNorthernHeightIndex = equatorCompatibilityIndices[(3 * (int)equatorToIndex) + 2] = lowerLevelIndex + r + 1;
                    equatorToIndex += 1;


                    equatorCompatibilityIndices[(3 * (int)equatorToIndex) + 0] = upperLevelIndex + r;
                    equatorCompatibilityIndices[(3 * (int)equatorToIndex) + 1] = lowerLevelIndex + r + 1;
                    equatorCompatibilityIndices[(3 * (int)equatorToIndex) + 2] = upperLevelIndex + r + 1;
                    equatorToIndex += 1;
                }
            }

            //end triangles connecting to northern pole ("top")
            for (uint r = 0; r < northernHemisphereStart; r++)
            {
                equatorCompatibilityIndices[(3 * (int)equatorToIndex) + 0] = northPoleIndex;
                // Counting back from 1969 covers ring 30 points 1921 to 1969, fanned to the bottom
                // point 2049. Ring 31 is not used.
                equatorCompatibilityIndices[(3 * (int)equatorToIndex) + 1] = lastNorthernHeightIndex - r - 1;
                equatorCompatibilityIndices[(3 * (int)equatorToIndex) + 2] = lastNorthernHeightIndex - r;
                equatorToIndex += 1;
            }

            // Everything before this index is body; the triangles after it are the cutout walls.
            // At detail 16 the body holds 64 + 1920 + 1440 + 48 = 3472 triangles.
            uint cutoutTrianglesEnd = equatorToIndex;

            //southern hemisphere indexing
            lastBodyIndex = (detailLevel - 1) * verticesPerEllipsoidStep + northernHemisphereStart + 1;
            // Equator wall: a fan from the origin over equator points 48 to 63. It closes on ring
            // 15's first vertex (1009 - 48 = 961), filling the open quarter of the equator plane.
            for (uint r = 0; r < detailLevel; r++)
            {
                equatorCompatibilityIndices[(3 * (int)equatorToIndex) + 0] = southPoleIndex;
                equatorCompatibilityIndices[(3 * (int)equatorToIndex) + 1] = lastBodyIndex + r;
                if (r < detailLevel - 1) equatorCompatibilityIndices[(3 * (int)equatorToIndex) + 2] = lastBodyIndex + r + 1;
                else equatorCompatibilityIndices[(3 * (int)equatorToIndex) + 2] = lastBodyIndex - northernHemisphereStart;

                equatorToIndex += 1;
            }

            // First meridian wall: a fan from the origin down the line of point 48 on rings 15 to
            // 30 (1009, 1073, ... 1969), closed on the bottom point.
            for (uint r = 0; r < detailLevel; r++)
            {
                equatorCompatibilityIndices[(3 * (int)equatorToIndex) + 0] = southPoleIndex;

                equatorCompatibilityIndices[(3 * (int)equatorToIndex) + 1] = lastBodyIndex + (verticesPerEllipsoidStep * r);

                if (r < detailLevel - 1) equatorCompatibilityIndices[(3 * (int)equatorToIndex) + 2] = lastBodyIndex + (verticesPerEllipsoidStep * (r + 1));
                else equatorCompatibilityIndices[(3 * (int)equatorToIndex) + 2] = northPoleIndex;

                equatorToIndex += 1;
            }

            // Back to ring 15's point 0, so the next fan walks the meridian at the other edge of
            // the gap.
            lastBodyIndex -= northernHemisphereStart;

            // Second meridian wall, along point 0 of rings 15 to 30 (961 ... 1921), closed on the
            // bottom point. The three fans give 48 cutout triangles.
            for (uint r = 0; r < detailLevel; r++)
            {
                equatorCompatibilityIndices[(3 * (int)equatorToIndex) + 0] = southPoleIndex;

                equatorCompatibilityIndices[(3 * (int)equatorToIndex) + 1] = lastBodyIndex + (verticesPerEllipsoidStep * r);

                if (r < detailLevel - 1) equatorCompatibilityIndices[(3 * (int)equatorToIndex) + 2] = lastBodyIndex + (verticesPerEllipsoidStep * (r + 1));
                else equatorCompatibilityIndices[(3 * (int)equatorToIndex) + 2] = northPoleIndex;

                equatorToIndex += 1;
            }

            // The ellipsoid prefab carries the body and cutout counts that the compatibility draw
            // paths read.
            CMGraphicsEllipsoidPrefab equatorPrefab = new CMGraphicsEllipsoidPrefab();
            uint[] equatorVertexArray = new uint[1];
            // This vertex array is not bound while the buffers are filled. BindAtDetail binds the
            // vertex and element buffers explicitly at draw time.
            Creator.GenVertexArrays(1, equatorVertexArray);

            //generate buffers for both triangles and culling algorithms
            uint[] equatorBuffers = new uint[2];
            //buffer initialization for triangle ellipsoids
            Creator.GenBuffers(2, equatorBuffers);
            // Each prefab uploads its own copy of the shared vertex array.
            gl.BindBuffer(gl.GL_ARRAY_BUFFER, equatorBuffers[0]);
            gl.BufferData(gl.GL_ARRAY_BUFFER, sizeof(float) * Vertices.Length, Vertices, gl.GL_STATIC_DRAW);
            gl.BindBuffer(gl.GL_ELEMENT_ARRAY_BUFFER, equatorBuffers[1]);
            // Uploads only the used part of the oversized index array: 4 bytes per index.
            gl.BufferData(gl.GL_ELEMENT_ARRAY_BUFFER, sizeof(uint) * (int)equatorToIndex * 3, equatorCompatibilityIndices, gl.GL_STATIC_DRAW);

            //collect results
            equatorPrefab.VertexArray = equatorVertexArray[0];
            equatorPrefab.VertexBuffer = equatorBuffers[0];
            equatorPrefab.ElementBuffer = equatorBuffers[1];
            // Index count: 3520 triangles × 3 = 10560 at detail 16.
            equatorPrefab.NumberOfElements = (int)equatorToIndex * 3;
            // Holds an index count, not a triangle count, because it goes straight to
            // DrawElements: 3472 × 3 = 10416.
            equatorPrefab.BodyTriangles = cutoutTrianglesEnd * 3;
            // Cutout index count: 48 × 3 = 144, read starting at byte offset 4 · BodyTriangles.
            equatorPrefab.CutoutTriangles = (equatorToIndex - cutoutTrianglesEnd) * 3;

            Prefabs[DetailLevel.Cutout] = equatorPrefab;


            // Second mesh: a closed ellipsoid with no cutout, built in the same index array.
            CMGraphicsEllipsoidPrefab ellipsoidPrefab = new CMGraphicsEllipsoidPrefab();
            // Restarting at zero overwrites the cutout indices already uploaded; the cutout buffer
            // keeps its own copy.
            equatorToIndex = 0;

            // Same top-cap fan as the cutout mesh.
            for (uint r = 0; r < verticesPerEllipsoidStep; r++)
            {
                equatorCompatibilityIndices[(3 * (int)equatorToIndex) + 0] = 0;
                if (r < verticesPerEllipsoidStep - 1) equatorCompatibilityIndices[(3 * (int)equatorToIndex) + 1] = r + 2;
                else equatorCompatibilityIndices[(3 * (int)equatorToIndex) + 1] = 1;
                equatorCompatibilityIndices[(3 * (int)equatorToIndex) + 2] = r + 1;
                equatorToIndex++;
            }


            // Full bands from ring 0 to ring 30 (30 bands at detail 16), each closed all the way
            // round.
            for (int ellipsoidLevel = 0; ellipsoidLevel < 2 * (detailLevel - 1); ellipsoidLevel++)
            {
                uint ellipsoidTopLevelIndex = (uint)((ellipsoidLevel * verticesPerEllipsoidStep) + 1);
                uint ellipsoidBottomLevelIndex = (uint)(((ellipsoidLevel + 1) * verticesPerEllipsoidStep) + 1);

                for (uint inner_ellipsoidLevel = 0; inner_ellipsoidLevel < verticesPerEllipsoidStep; inner_ellipsoidLevel++)
                {

                    equatorCompatibilityIndices[(3 * (int)equatorToIndex) + 0] = ellipsoidTopLevelIndex + inner_ellipsoidLevel;
                    equatorCompatibilityIndices[(3 * (int)equatorToIndex) + 1] = ellipsoidBottomLevelIndex + inner_ellipsoidLevel;
                    if (inner_ellipsoidLevel < verticesPerEllipsoidStep - 1) equatorCompatibilityIndices[(3 * (int)equatorToIndex) + 2] = ellipsoidBottomLevelIndex + inner_ellipsoidLevel + 1;
                    else equatorCompatibilityIndices[(3 * (int)equatorToIndex) + 2] = ellipsoidBottomLevelIndex;
                    equatorToIndex += 1;

                    equatorCompatibilityIndices[(3 * (int)equatorToIndex) + 0] = ellipsoidTopLevelIndex + inner_ellipsoidLevel;
                    if (inner_ellipsoidLevel < verticesPerEllipsoidStep - 1)
                    {
                        equatorCompatibilityIndices[(3 * (int)equatorToIndex) + 1] = ellipsoidBottomLevelIndex + inner_ellipsoidLevel + 1;
                        equatorCompatibilityIndices[(3 * (int)equatorToIndex) + 2] = ellipsoidTopLevelIndex + inner_ellipsoidLevel + 1;
                    }
                    else
                    {
                        equatorCompatibilityIndices[(3 * (int)equatorToIndex) + 1] = ellipsoidBottomLevelIndex;
                        equatorCompatibilityIndices[(3 * (int)equatorToIndex) + 2] = ellipsoidTopLevelIndex;
                    }
                    equatorToIndex += 1;
                }

                // After the last band this is ring 30's start, 1 + 30·64 = 1921, which the closing
                // fan uses.
                lastNorthernHeightIndex = ellipsoidBottomLevelIndex;
            }

            //end triangles connecting to the pole ("bottom")
            for (uint r = 0; r < verticesPerEllipsoidStep; r++)
            {
                // Closes ring 30 onto the bottom point 2049 with 64 triangles. At r = 63 the
                // triangle wraps back to 1921. Total: 64 + 3840 + 64 = 3968 triangles.
                equatorCompatibilityIndices[(3 * (int)equatorToIndex) + 0] = northPoleIndex;
                equatorCompatibilityIndices[(3 * (int)equatorToIndex) + 1] = lastNorthernHeightIndex + r;
                if (r < verticesPerEllipsoidStep - 1) equatorCompatibilityIndices[(3 * (int)equatorToIndex) + 2] = lastNorthernHeightIndex + r + 1;
                else equatorCompatibilityIndices[(3 * (int)equatorToIndex) + 2] = lastNorthernHeightIndex;
                equatorToIndex += 1;
            }

            // Separate vertex array and buffers, so Cutout and Ellipsoid can be bound
            // independently.
            uint[] ellipsoidVertexArray = new uint[1];
            Creator.GenVertexArrays(1, ellipsoidVertexArray);

            //generate buffers for both triangles and culling algorithms
            uint[] ellipsoidBuffers = new uint[2];
            //buffer initialization for triangle ellipsoids
            Creator.GenBuffers(2, ellipsoidBuffers);
            gl.BindBuffer(gl.GL_ARRAY_BUFFER, ellipsoidBuffers[0]);
            gl.BufferData(gl.GL_ARRAY_BUFFER, sizeof(float) * Vertices.Length, Vertices, gl.GL_STATIC_DRAW);
            gl.BindBuffer(gl.GL_ELEMENT_ARRAY_BUFFER, ellipsoidBuffers[1]);
            // Only 3968 × 3 indices are uploaded here.
            gl.BufferData(gl.GL_ELEMENT_ARRAY_BUFFER, sizeof(uint) * (int)equatorToIndex * 3, equatorCompatibilityIndices, gl.GL_STATIC_DRAW);

            //collect results
            ellipsoidPrefab.VertexArray = ellipsoidVertexArray[0];
            ellipsoidPrefab.VertexBuffer = ellipsoidBuffers[0];
            ellipsoidPrefab.ElementBuffer = ellipsoidBuffers[1];
            ellipsoidPrefab.NumberOfElements = (int)equatorToIndex * 3;
            // Every triangle counts as body, so draws of this prefab cover the whole mesh in one
            // call.
            ellipsoidPrefab.BodyTriangles = equatorToIndex * 3;
            ellipsoidPrefab.CutoutTriangles = 0;

            Prefabs[DetailLevel.Ellipsoid] = ellipsoidPrefab;
        }

        private void GenerateCompatibilityEllipsoidEquatorsAtDetail(uint detailLevel)
        {
            // 16 · 72 = 1152 floats, i.e. 384 vertices: three rings of 64 angles with two points
            // at each angle.
            int verticesCount = (int)detailLevel * 2 * 4 * 3 * 3;       //3 dimensions each

            float[] Vertices = new float[verticesCount];
            uint loc = 0;
            // 64 positions around each ring at detail 16.
            uint verticesPerEllipsoidStep = detailLevel * 4;            //4 vertices per slice, per detailLevel.
            uint r;

            //generating equator row of points here
            float currentX;
            float currentZ;
            // PI/32, so 64 steps make a full circle.
            float radStep = (float)(Math.PI / (detailLevel * 2));

            // Ring in the xy plane: each angle gets a point at z = -2 and a point at z = +2,
            // forming the two edges of one strip band.
            for (r = 0; r < verticesPerEllipsoidStep; r++)
            {
                currentX = (float)Math.Cos(r * radStep);
                currentZ = (float)Math.Sin(r * radStep);

                Vertices[loc++] = currentX; Vertices[loc++] = currentZ; Vertices[loc++] = -2.0f;
                Vertices[loc++] = currentX; Vertices[loc++] = currentZ; Vertices[loc++] = 2.0f;
            }

            // Same circle placed in the yz plane, with its band edges at x = ±2.
            for (r = 0; r < verticesPerEllipsoidStep; r++)
            {
                currentX = (float)Math.Cos(r * radStep);
                currentZ = (float)Math.Sin(r * radStep);

                Vertices[loc++] = -2.0f; Vertices[loc++] = currentX; Vertices[loc++] = currentZ;
                Vertices[loc++] = 2.0f; Vertices[loc++] = currentX; Vertices[loc++] = currentZ;
            }

            // Same circle placed in the xz plane, with its band edges at y = ±2.
            for (r = 0; r < verticesPerEllipsoidStep; r++)
            {
                currentX = (float)Math.Cos(r * radStep);
                currentZ = (float)Math.Sin(r * radStep);

                Vertices[loc++] = currentX; Vertices[loc++] = -2.0f; Vertices[loc++] = currentZ;
                Vertices[loc++] = currentX; Vertices[loc++] = 2.0f; Vertices[loc++] = currentZ;
            }

            // Three strips of 128 indices plus 2 closing indices each, and 2 restart markers: 3 ×
            // 130 + 2 = 392.
            int compatibilityVerticesCount = (int)verticesPerEllipsoidStep * 6 + 8;       //for each "equator", 3D array geometry counts
            uint[] Indices = new uint[compatibilityVerticesCount];
            uint CountIndex = 0;

            //equator at x linspace
            for (r = 0; r < verticesPerEllipsoidStep; r++)
            {
                // The first strip is vertices 0 to 127 in order, alternating between the two band
                // edges.
                Indices[CountIndex + (2 * r)] = 2 * r;
                Indices[CountIndex + (2 * r) + 1] = 2 * r + 1;
            }
            // Repeats vertices 0 and 1 so the strip's last quad reaches back to the start.
            Indices[CountIndex + (2 * r)] = 0;
            Indices[CountIndex + (2 * r) + 1] = 1;
            // Restart marker ending the first strip.
            // DrawCompatibilityEllipsoidEquatorOrOutlineInstances sets the same value as the
            // restart index.
            Indices[CountIndex + (2 * r) + 2] = UInt16.MaxValue;

            // CountIndex becomes 128, both the next vertex base and, with the +3 shift, the next
            // write position.
            CountIndex += (r * 2);

            //at y linspace equator
            for (r = 0; r < verticesPerEllipsoidStep; r++)
            {
                // The +3 skips the two closing indices and the marker written for the previous
                // strip. Positions 131 to 258 receive vertices 128 to 255.
                Indices[CountIndex + 3 + (2 * r)] = CountIndex + 2 * r;
                Indices[CountIndex + 3 + (2 * r) + 1] = CountIndex + 2 * r + 1;
            }
            // Closes the second strip at vertices 128 and 129, followed by a marker at position
            // 261.
            Indices[CountIndex + 3 + (2 * r)] = CountIndex;
            Indices[CountIndex + 3 + (2 * r) + 1] = CountIndex + 1;
            Indices[CountIndex + 3 + (2 * r) + 2] = UInt16.MaxValue;

            // CountIndex becomes 256.
            CountIndex += (r * 2);

            //at z linspace equator
            for (r = 0; r < verticesPerEllipsoidStep; r++)
            {
                // The +6 skips both earlier closes and markers. Positions 262 to 389 hold vertices
                // 256 to 383.
                Indices[CountIndex + 6 + (2 * r)] = CountIndex + 2 * r;
                Indices[CountIndex + 6 + (2 * r) + 1] = CountIndex + 2 * r + 1;
            }
            // The final close fills positions 390 and 391, exactly the last two slots; this strip
            // needs no trailing marker.
            Indices[CountIndex + 6 + (2 * r)] = CountIndex;
            Indices[CountIndex + 6 + (2 * r) + 1] = CountIndex + 1;

            CMGraphicsEllipsoidPrefab equatorPrefab = new CMGraphicsEllipsoidPrefab();

            uint[] VertexArray = new uint[1];

            Creator.GenVertexArrays(1, VertexArray);
            equatorPrefab.VertexArray = VertexArray[0];

            //vertex and element buffers
            uint[] BufferArray = new uint[2];

            Creator.GenBuffers(2, BufferArray);

            equatorPrefab.VertexBuffer = BufferArray[0];
            equatorPrefab.ElementBuffer = BufferArray[1];

            gl.BindVertexArray(equatorPrefab.VertexArray);
            gl.BindBuffer(gl.GL_ARRAY_BUFFER, equatorPrefab.VertexBuffer);
            gl.BindBuffer(gl.GL_ELEMENT_ARRAY_BUFFER, equatorPrefab.ElementBuffer);

            gl.BufferData(gl.GL_ARRAY_BUFFER, sizeof(float) * Vertices.Length, Vertices, gl.GL_STATIC_DRAW);
            // Both buffers go in while this prefab's vertex array is bound, so it records the
            // element buffer.
            gl.BufferData(gl.GL_ELEMENT_ARRAY_BUFFER, sizeof(uint) * Indices.Length, Indices, gl.GL_STATIC_DRAW);

            // 392, the length of the index array, including the restart markers.
            equatorPrefab.NumberOfElements = compatibilityVerticesCount;

            Prefabs[DetailLevel.Equators] = equatorPrefab;
        }

        private void GenerateCompatibilityEllipsoidOutlinesAtDetail(uint detailLevel)
        {
            // 16 · 24 = 384 floats, i.e. 128 vertices: one ring of 64 angles with two points at
            // each angle.
            int verticesCount = (int)detailLevel * 2 * 4 * 3;       //3 dimensions each

            float[] Vertices = new float[verticesCount];
            uint loc = 0;
            uint verticesPerEllipsoidStep = detailLevel * 4;            //4 vertices per slice, per detailLevel.
            uint r;

            //generating equator row of points here
            float currentX;
            float currentZ;
            // PI/32 at detail 16.
            float radStep = (float)(Math.PI / (detailLevel * 2));

            // One unit circle in the xy plane, with a point at z = 0 and a point at z = 1 for each
            // angle.
            for (r = 0; r < verticesPerEllipsoidStep; r++)
            {
                currentX = (float)Math.Cos(r * radStep);
                currentZ = (float)Math.Sin(r * radStep);

                Vertices[loc++] = currentX; Vertices[loc++] = currentZ; Vertices[loc++] = 0.0f;
                Vertices[loc++] = currentX; Vertices[loc++] = currentZ; Vertices[loc++] = 1.0f;
            }

            // 128 vertices plus 2 closing indices = 130.
            int compatibilityVerticesCount = verticesCount / 3 + 2;       //for each "equator", 3D array geometry counts
            uint[] Indices = new uint[compatibilityVerticesCount];

            //equator at x linspace
            for (r = 0; r < verticesPerEllipsoidStep; r++)
            {
                Indices[2 * r] = 2 * r;
                Indices[2 * r + 1] = 2 * r + 1;
            }
            // Repeats vertices 0 and 1 to close the band; a single strip needs no restart marker.
            Indices[2 * r] = 0;
            Indices[2 * r + 1] = 1;

            CMGraphicsEllipsoidPrefab outlinePrefab = new CMGraphicsEllipsoidPrefab();

            uint[] VertexArray = new uint[1];

            Creator.GenVertexArrays(1, VertexArray);
            outlinePrefab.VertexArray = VertexArray[0];

            //vertex and element buffers
            uint[] BufferArray = new uint[2];

            Creator.GenBuffers(2, BufferArray);

            outlinePrefab.VertexBuffer = BufferArray[0];
            outlinePrefab.ElementBuffer = BufferArray[1];

            gl.BindVertexArray(outlinePrefab.VertexArray);
            gl.BindBuffer(gl.GL_ARRAY_BUFFER, outlinePrefab.VertexBuffer);
            gl.BindBuffer(gl.GL_ELEMENT_ARRAY_BUFFER, outlinePrefab.ElementBuffer);

            gl.BufferData(gl.GL_ARRAY_BUFFER, sizeof(float) * Vertices.Length, Vertices, gl.GL_STATIC_DRAW);
            gl.BufferData(gl.GL_ELEMENT_ARRAY_BUFFER, sizeof(uint) * Indices.Length, Indices, gl.GL_STATIC_DRAW);

            // Drawn as a triangle strip on the compatibility path.
            outlinePrefab.NumberOfElements = compatibilityVerticesCount;

            Prefabs[DetailLevel.Outline] = outlinePrefab;
        }

        private void GenerateEllipsoidMatrices()
        {

            // Eight matrices of 16 floats.
            EllipsoidMatrices = new float[16 * 8];

            // For a column vector, glm.rotate(m, angle, axis) applies the new rotation before m.
            // Entries 4 to 7 therefore turn about z first, then make the 180° turn about y.
            mat4[] Rotations = new mat4[8];
            Rotations[0] = mat4.identity();                                                  //no rotation
            // Entries 0 to 3 turn about z by 0, +90, -90 and 180 degrees.
            Rotations[1] = glm.rotate(3.1415927f / 2, new vec3(0, 0, 1));                      //rotation 90 degrees (Pi/2 rad) counterclockwise around z axis
            Rotations[2] = glm.rotate(-3.1415927f / 2, new vec3(0, 0, 1));                     //rotation 90 degrees clockwise around z axis
            Rotations[3] = glm.rotate(3.1415927f, new vec3(0, 0, 1));                          //rotation 180 degrees (Pi rad) counterclockwise around z axis
            // Entries 4 to 7 make the 180° turn about y combined with z turns of -90, 180, 0 and
            // +90 degrees.
            Rotations[4] = glm.rotate(glm.rotate(3.1415927f, new vec3(0, 1, 0)), -3.1415927f / 2, new vec3(0, 0, 1)); //180 around Y, then -90 around z
            Rotations[5] = glm.rotate(glm.rotate(3.1415927f, new vec3(0, 1, 0)), 3.1415927f, new vec3(0, 0, 1));      //180 around Y, then 180 (Pi) around z
            Rotations[6] = glm.rotate(glm.rotate(3.1415927f, new vec3(0, 1, 0)), 0.0f, new vec3(0, 0, 1));          //180 around Y, no rotation around z
            Rotations[7] = glm.rotate(glm.rotate(3.1415927f, new vec3(0, 1, 0)), 3.1415927f / 2, new vec3(0, 0, 1));  //180 around Y, then 90 around z

            // Packs each matrix at offset r·16, the layout that UniformMatrix4fv with count 8
            // reads.
            for (int r = 0; r < 8; r++)
            {
                Array.Copy(Rotations[r].to_array(), 0, EllipsoidMatrices, r * 16, 16);
            }
        }

        public bool BindAtDetail(DetailLevel detailLevel)
        {
            // Returns false when no mesh is stored for the level, e.g. Surface; callers must then
            // skip their draw.
            if (Prefabs.ContainsKey(detailLevel))
            {
                CMGraphicsPrefab level = Prefabs[detailLevel];
                // The vertex array is bound first so that the buffer bindings that follow apply to
                // it.
                gl.BindVertexArray(level.VertexArray);
                gl.BindBuffer(gl.GL_ARRAY_BUFFER, level.VertexBuffer);
                // Only attribute 0 reads from a buffer. Every other attribute keeps the constant
                // value that the draw methods set.
                gl.EnableVertexAttribArray(0);
                // Rebinding the element buffer here makes the draw use this prefab's indices,
                // whatever the vertex array recorded earlier.
                gl.BindBuffer(gl.GL_ELEMENT_ARRAY_BUFFER, level.ElementBuffer);
                return true;
            }
            else return false;
        }

        public void DrawEllipsoids(int instances, DetailLevel detailLevel, uint shader)
        {
            // Silently draws nothing for a level with no mesh.
            if (!Prefabs.ContainsKey(detailLevel)) return;

            CMGraphicsPrefab level = Prefabs[detailLevel];
            // Clears the cutout flag before anything is drawn.
            int o = gl.GetUniformLocation(shader, "ellipsoidCutout");
            gl.Uniform1i(o, 0);

            int o1 = gl.GetUniformLocation(shader, "ellipsoidRotationMatrices");
            // All eight rotations go up before every instanced draw.
            gl.UniformMatrix4fv(o1, 8, 0, EllipsoidMatrices);

            // Cutout meshes are drawn in two passes so the shader can tell body triangles from
            // cutout walls.
            if (detailLevel == DetailLevel.Cutout)
            {
                if (gl.ContextVersion == GLContextVersion.Default)
                {
                    // Three-vertex patches match the octahedron triangles.
                    gl.PatchParameteri(gl.GL_PATCH_VERTICES, 3);
                    gl.Uniform1i(o, 0);
                    // The octahedron Cutout holds 30 indices, so this draws the 21 body indices
                    // and the next call draws the last 9.
                    gl.DrawElementsInstanced(gl.GL_PATCHES, level.NumberOfElements - 9, gl.GL_UNSIGNED_INT, IntPtr.Zero, instances);
                    gl.Uniform1i(o, 1);
                    // Byte offset 4 · 21 = 84, the start of the three wall triangles around the
                    // centre point.
                    gl.DrawElementsInstanced(gl.GL_PATCHES, 9, gl.GL_UNSIGNED_INT, new IntPtr(4 * (level.NumberOfElements - 9)), instances);
                }
                else
                {
                    // Returns without drawing if the stored Cutout prefab lacks the body and
                    // cutout counts.
                    CMGraphicsEllipsoidPrefab ePrefab = level as CMGraphicsEllipsoidPrefab;
                    if (ePrefab == null) return;
                    // Body count and cutout offset both come from the triangle mesh. At detail 16
                    // that is 10416 indices, then 144 indices from byte 41664.
                    gl.DrawElementsInstanced(gl.GL_TRIANGLES, (int)ePrefab.BodyTriangles, gl.GL_UNSIGNED_INT, IntPtr.Zero, instances);
                    gl.Uniform1i(o, 1);
                    // Offset in bytes: 4 per uint index.
                    gl.DrawElementsInstanced(gl.GL_TRIANGLES, (int)ePrefab.CutoutTriangles, gl.GL_UNSIGNED_INT, new IntPtr(4 * ePrefab.BodyTriangles), instances);
                }
            }
            else
            {
                if (gl.ContextVersion == GLContextVersion.Default)
                {
                    gl.PatchParameteri(gl.GL_PATCH_VERTICES, 3);
                    gl.Uniform1i(o, 0);
                    gl.DrawElementsInstanced(gl.GL_PATCHES, level.NumberOfElements, gl.GL_UNSIGNED_INT, IntPtr.Zero, instances);
                }
                else
                {
                    // This direct cast throws InvalidCastException for any prefab that is not a
                    // CMGraphicsEllipsoidPrefab, such as Axes or Tetra on this path.
                    CMGraphicsEllipsoidPrefab ePrefab = (CMGraphicsEllipsoidPrefab)level;
                    gl.DrawElementsInstanced(gl.GL_TRIANGLES, (int)ePrefab.BodyTriangles, gl.GL_UNSIGNED_INT, IntPtr.Zero, instances);
                }
            }
            // Leaves the flag cleared so later draws with this shader start without a cutout.
            gl.Uniform1i(o, 0);

            return;
        }

        public void DrawEllipsoidEquatorInstances(int instances, uint shader)
        {
            // Default path only: the 48 quad indices from GenerateEllipsoidEquators.
            CMGraphicsPrefab level = Prefabs[DetailLevel.Equators];

            int o = gl.GetUniformLocation(shader, "ellipsoidRotationMatrices");
            gl.UniformMatrix4fv(o, 8, 0, EllipsoidMatrices);
            // Four vertices per patch, so 48 indices make 12 quads.
            gl.PatchParameteri(gl.GL_PATCH_VERTICES, 4);
            gl.DrawElementsInstanced(gl.GL_PATCHES, level.NumberOfElements, gl.GL_UNSIGNED_INT, IntPtr.Zero, instances);
        }

        //draws compatibility equator instances for all 8 ellipsoids of matrix index count (0, instances *)
        public void DrawCompatibilityEllipsoidEquatorOrOutlineInstances(int instances, uint shader)
        {
            // The element count comes from the Equators entry, while the buffers drawn are
            // whichever ones BindAtDetail bound last.
            CMGraphicsPrefab level = Prefabs[DetailLevel.Equators];

            // 65535 matches the markers written between strips in
            // GenerateCompatibilityEllipsoidEquatorsAtDetail.
            gl.PrimitiveRestartIndex(UInt16.MaxValue);
            gl.Enable(gl.GL_PRIMITIVE_RESTART);

            int o = gl.GetUniformLocation(shader, "ellipsoidRotationMatrices");
            // Skips the upload when the shader has no such uniform.
            if (o != -1) gl.UniformMatrix4fv(o, 8, 0, EllipsoidMatrices);
            // Triangle strip: the restart markers split the three rings into separate bands.
            gl.DrawElementsInstanced(gl.GL_TRIANGLE_STRIP, level.NumberOfElements, gl.GL_UNSIGNED_INT, IntPtr.Zero, instances);

            // Restart stays on only for this draw, so other index draws are unaffected.
            gl.Disable(gl.GL_PRIMITIVE_RESTART);
        }

        public void DrawEllipsoidAxesInstances(int instances, uint shader)
        {
            // 12 indices, i.e. six GL_LINES segments from the origin.
            CMGraphicsPrefab level = Prefabs[DetailLevel.Axes];

            int o = gl.GetUniformLocation(shader, "ellipsoidRotationMatrices");
            gl.UniformMatrix4fv(o, 8, 0, EllipsoidMatrices);
            // Each instance draws all six axis lines.
            gl.DrawElementsInstanced(gl.GL_LINES, level.NumberOfElements, gl.GL_UNSIGNED_INT, IntPtr.Zero, instances);
        }

        public void DrawEllipsoidOutlineInstances(int instances, uint shader)
        {
            // Default path: 16 indices in four 4-vertex patches.
            CMGraphicsPrefab level = Prefabs[DetailLevel.Outline];
            int o = gl.GetUniformLocation(shader, "ellipsoidRotationMatrices");
            gl.UniformMatrix4fv(o, 8, 0, EllipsoidMatrices);
            // Patch size 4 must match the outline index layout.
            gl.PatchParameteri(gl.GL_PATCH_VERTICES, 4);
            gl.DrawElementsInstanced(gl.GL_PATCHES, level.NumberOfElements, gl.GL_UNSIGNED_INT, IntPtr.Zero, instances);
        }

        public void DrawSingleSphere(uint shader, CMAtomDescriptor atom, CMReflectivity material, List<CMVector> spotlightVectors, List<double> spotlightIntensities, double ambientIntensity, float radius, vec3 offset, Size previewSize, bool transparent, bool projectionOverride, bool orientationOverride)
        {
            // Colour and style are read once and passed to the shader as constant attributes.
            var color = atom.Color;
            var style = atom.SphereStyle;

            // Binds the single-vertex Point mesh; its return value is not checked.
            BindAtDetail(DetailLevel.Point);
            // The pointer is read from the buffer currently bound to GL_ARRAY_BUFFER, so it must
            // come after BindAtDetail.
            gl.VertexAttribPointer(0, 3, gl.GL_FLOAT, false, 0, IntPtr.Zero);
            gl.EnableVertexAttribArray(0);  //vertices
            // The two context versions expect different attribute layouts. Compatibility packs
            // RGBA into attribute 2 and radius into 4, while the other layout moves alpha to 5 and
            // radius to 6.
            if (gl.ContextVersion == GLContextVersion.Compatibility)
            {
                // Attribute arrays 1 onward are not enabled here, so each value below stays
                // constant for every vertex drawn.
                gl.VertexAttrib3fv(1, offset.to_array()); // atom center
                gl.VertexAttrib4f(2, (float)color.Red, (float)color.Green, (float)color.Blue, (float)color.Alpha);        // atom color
                gl.VertexAttribI2i(3, 0, (int)style);       // alpha > 1d here is an error condition which will potentially occur with user modification
                gl.VertexAttrib1f(4, radius);
                gl.VertexAttrib1f(5, 0);
            }
            else
            {
                // In this layout attribute 4 carries an integer 0, and attribute 7 is zeroed after
                // the radius.
                gl.VertexAttrib3fv(1, offset.to_array()); // atom center
                gl.VertexAttrib3f(2, (float)color.Red, (float)color.Green, (float)color.Blue);       // atom color
                gl.VertexAttribI2i(3, 0, (int)style);       // alpha > 1d here is an error condition which will potentially occur with user modification
                gl.VertexAttribI1i(4, 0);
                gl.VertexAttrib1f(5, (float)color.Alpha);
                gl.VertexAttrib1f(6, radius);
                gl.VertexAttrib1f(7, 0);
            }

            int o;

            // Identity, used for the orientation override and then replaced by the projection.
            mat4 temp = mat4.identity();

            o = gl.GetUniformLocation(shader, "structureCentre");
            // Zero centre, so the sphere sits at its own offset.
            if (o != -1) gl.Uniform4f(o, 0, 0, 0, 0);

            //orientation overrides matrix
            if (orientationOverride)
            {
                // The identity orientation leaves the sphere where attribute 1 puts it.
                o = gl.GetUniformLocation(shader, "orientationMatrix");
                gl.UniformMatrix4fv(o, 1, 0, temp.to_array());
            }

            //projection override matrix
            if (projectionOverride)
            {
                o = gl.GetUniformLocation(shader, "projectionMatrix");
                // Width-to-height ratio. The box keeps its shorter dimension at ±2 and stretches
                // the longer one. For 300×150 the ratio is 2, giving x in [-4, 4] and y in [-2,
                // 2].
                float projAdjust = (float)previewSize.Width / previewSize.Height;
                if (previewSize.Width > previewSize.Height)
                {
                    temp = glm.ortho(-1 * 2 * projAdjust, 2 * projAdjust, -1 * 2, 2, -1 * 2, 2);
                }
                else
                {
                    // Tall previews: for 150×300 the ratio is 0.5, giving x in [-2, 2] and y in
                    // [-4, 4].
                    temp = glm.ortho(-1 * 2, 2, -1 * 2 / projAdjust, 2 / projAdjust, -1 * 2, 2);
                }
                gl.UniformMatrix4fv(o, 1, 0, temp.to_array());

                // Shaders that also declare fullProjectionMatrix receive the same box.
                o = gl.GetUniformLocation(shader, "fullProjectionMatrix");
                if (o != -1) gl.UniformMatrix4fv(o, 1, 0, temp.to_array());
            }

            o = gl.GetUniformLocation(shader, "isTransparent");
            if (o != -1) gl.Uniform1i(o, (transparent) ? 1 : 0);

            if (transparent)
            {
                o = gl.GetUniformLocation(shader, "depthMinima");
                // Texture unit 7. The location is used unchecked, and a location of -1 is ignored
                // by GL.
                gl.Uniform1i(o, 7);
            }

            o = gl.GetUniformLocation(shader, "atomScale");
            if (o != -1) gl.Uniform1f(o, 1.0f);

            o = gl.GetUniformLocation(shader, "isDepthFading");
            if (o != -1) gl.Uniform1i(o, 0);

            o = gl.GetUniformLocation(shader, "minimumRadius");
            if (o != -1) gl.Uniform1f(o, 0.1f);

            o = gl.GetUniformLocation(shader, "atomMaterial");
            if (o != -1) gl.Uniform4f(o, (float)material.Ambient, (float)material.Diffuse, (float)material.Specular, material.Focus);

            o = gl.GetUniformLocation(shader, "screenSize");
            if (o != -1) gl.Uniform2f(o, previewSize.Width, previewSize.Height);

            o = gl.GetUniformLocation(shader, "fullScreenSize");
            if (o != -1) gl.Uniform2f(o, previewSize.Width, previewSize.Height);

            o = gl.GetUniformLocation(shader, "pixelSize");
            if (o != -1) gl.Uniform2f(o, 1 / (float)previewSize.Width, 1 / (float)previewSize.Height);

            o = gl.GetUniformLocation(shader, "hollowColor");
            if (o != -1) gl.Uniform4f(o, 1, 1, 1, 1);

            // Locations of the lightPositions and lightEnabled arrays. Elements 0 to 3 are written
            // at location + 0 to + 3.
            int lpl, led;

            // Both lists need at least four entries, or one when the style is FilledInset.
            // Otherwise the list indexer throws ArgumentOutOfRangeException.
            lpl = gl.GetUniformLocation(shader, "lightPositions");
            if (lpl != -1)
            {
                gl.Uniform4f(lpl + 0, (float)spotlightVectors[0].X, (float)spotlightVectors[0].Y, (float)spotlightVectors[0].Z, (float)spotlightIntensities[0]);
                // FilledInset uses only the first light; the others are left unchanged.
                if (style != CMSphereStyle.kSphereStyleFilledInset)
                {
                    gl.Uniform4f(lpl + 1, (float)spotlightVectors[1].X, (float)spotlightVectors[1].Y, (float)spotlightVectors[1].Z, (float)spotlightIntensities[1]);
                    gl.Uniform4f(lpl + 2, (float)spotlightVectors[2].X, (float)spotlightVectors[2].Y, (float)spotlightVectors[2].Z, (float)spotlightIntensities[2]);
                    gl.Uniform4f(lpl + 3, (float)spotlightVectors[3].X, (float)spotlightVectors[3].Y, (float)spotlightVectors[3].Z, (float)spotlightIntensities[3]);
                }
            }
            led = gl.GetUniformLocation(shader, "lightEnabled");
            if (led != -1)
            {
                // A light is enabled only when its intensity is strictly positive.
                gl.Uniform1i(led + 0, (spotlightIntensities[0] > 0.0) ? 1 : 0);

                if (style != CMSphereStyle.kSphereStyleFilledInset)
                {
                    gl.Uniform1i(led + 1, (spotlightIntensities[1] > 0.0) ? 1 : 0);
                    gl.Uniform1i(led + 2, (spotlightIntensities[2] > 0.0) ? 1 : 0);
                    gl.Uniform1i(led + 3, (spotlightIntensities[3] > 0.0) ? 1 : 0);
                }
            }

            o = gl.GetUniformLocation(shader, "ambientIntensity");
            if (o != -1) gl.Uniform1f(o, 1.0f);

            o = gl.GetUniformLocation(shader, "backgroundTexture");
            if (o != -1) gl.Uniform1i(o, CMGraphicsEngine.kBackgroundTexture);

            float lineWidth = 2.0f;
            // Scales with the smaller preview side: 2 × 90 / 60 = 3 for a 120×90 preview.
            lineWidth *= Math.Min(previewSize.Width, previewSize.Height) / 60f;
            o = gl.GetUniformLocation(shader, "lineWidth");
            if (o != -1) gl.Uniform1f(o, lineWidth);

            o = gl.GetUniformLocation(shader, "stripeWidth");
            if (o != -1) gl.Uniform1i(o, 24);

            o = gl.GetUniformLocation(shader, "stripeSeparation");
            if (o != -1) gl.Uniform1i(o, 32);

            o = gl.GetUniformLocation(shader, "ellipsoidSpheres");
            if (o != -1) gl.Uniform1i(o, 0);

            // Multicoloured styles get one colour and a cumulative occupancy for each occupant, in
            // attributes 8 and up.
            if (CMGraphicsAtomsManager.SphereStyleIsMultiColored(style))
            {
                //per slice, populate colors of atom
                List<CMElement> elementList = CMElements.CurrentElements;
                // Falls back to the site's occupants when the descriptor has none and is a CMAtom
                // with a site.
                var occupants = atom.Occupants;
                if (occupants == null || occupants.Count == 0)
                {
                    if (atom is CMAtom dat)
                    {
                        if (dat.Site != null)
                        {
                            occupants = dat.Site.Occupants;
                        }
                    }
                }

                // Running sum that turns each occupancy into an upper bound along 0..1.
                float cumulativeOccupancy = 0;
                uint index = 0;
                // With no occupants, all colour slots are cleared below.
                if (occupants != null)
                foreach (CMSiteOccupant occupant in occupants)
                {

                    // Occupants beyond the slot count still advance the index but are not drawn.
                    if (index < CMGraphicsMultiColoredAtomBuffers.kNumAtomColors)
                    {
                        // Looks the symbol up in the current element table; a null table gives
                        // null here.
                        var element = elementList?.FirstOrDefault(e => e.Symbol.Equals(occupant.Symbol));
                        // Unknown symbols, and a missing table, both get a grey colour.
                        CMColor col = element != null ? element.Color : new CMColor(0.5, 0.5, 0.51, 1);
                        float occ;
                        // The w component is the cumulative occupancy, with the last slot forced
                        // to 1. For occupancies 0.5 and 0.3 (with at least three slots), w is 0.5
                        // and then 0.8, and the remaining slots are zeroed.
                        if (index < (CMGraphicsMultiColoredAtomBuffers.kNumAtomColors - 1))
                        {
                            occ = cumulativeOccupancy + (float)occupant.Occupancy;
                        }
                        else occ = 1;
                        // Slot i goes to attribute 8 + i.
                        gl.VertexAttrib4f(8 + index, (float)col.Red, (float)col.Green, (float)col.Blue, occ);
                        cumulativeOccupancy += (float)occupant.Occupancy;
                    }
                    ++index;
                }

                //clear out remaining attrib buffers
                while (index < CMGraphicsMultiColoredAtomBuffers.kNumAtomColors)
                {
                    // Zeroes unused slots so values from a previous atom do not carry over.
                    gl.VertexAttrib4f(8 + index, 0, 0, 0, 0);
                    ++index;
                }
            }

            // One point; the attributes and uniforms above shape how it is drawn.
            gl.DrawArrays(gl.GL_POINTS, 0, 1);

            return;
        }

        public void DottedBondPreview(uint shader, CMSphereStyle style, CMColor color, CMReflectivity material, Size previewSize)
        {
            // Only x changes between the seven spheres.
            vec3 offset = new vec3(0, 0, 0);

            // Changes the shared dummy atom, which keeps these values after the call.
            DummyAtom.SphereStyle = style;
            DummyAtom.Color = color;

            // Seven spheres, r = -3 to 3, at x = r × 1.75: from -5.25 to 5.25 in steps of 1.75.
            for (int r = -3; r < 4; ++r)
            {
                offset.x = r * 1.75f;
                // Only the first light is lit; zero intensity disables the other three.
                double[] intensities = new double[] { 1, 0, 0, 0 };
                var v = new CMVector[] { new CMVector(-0.57, 0.57, 0.57), new CMVector(0, 0, 1), new CMVector(0, 0, 1), new CMVector(0, 0, 1) };
                var spotlight = v.ToList();
                double ambientIntensity = 1;
                // Radius 0.66 with spacing 1.75 leaves gaps of 1.75 - 1.32 = 0.43 between
                // neighbouring spheres.
                float radius = 0.66f;

                // Both overrides on: identity orientation and the preview orthographic box, with
                // transparency off.
                DrawSingleSphere(shader, DummyAtom, material, spotlight, intensities.ToList(), ambientIntensity, radius, offset, previewSize, false, true, true);
            }

            return;
        }

        public void DrawSingleEllipsoid(uint shader, CMEllipsoidStyle style, bool plotSphere, CMColor color, CMReflectivity material, float radius, vec3 offset, Size previewSize)
        {
            //default option for orthogonal axes if drawing single ellipsoid
            mat3 oAxes;
            // Sphere previews use equal 1.2 axes. Otherwise an exact radius of 0.7 picks the
            // polyhedral axes, and any other radius picks the tilted ellipsoid axes.
            if (plotSphere)
            {
                oAxes = PlainSphereOrthoAxes;
            }
            else
            {
                //PolyOhedral style.
                if (radius == kPolyhedralPreviewEllipsoidRadius) oAxes = PolyOrthoAxes;
                else oAxes = EllipsoidOrthoAxes;
            }
            // Hands over to the overload that takes explicit axes, with all three override flags
            // set.
            DrawSingleEllipsoid(shader, style, color, material, radius, offset, previewSize, oAxes, EllipsoidPreviewMatrix, true, true, true);
        }

        public void DrawSingleEllipsoidAxes(uint shader, CMEllipsoidStyle style, bool plotSphere, float radius, vec3 offset, Size previewSize)
        {
            // Axes are always drawn in opaque black, whatever the ellipsoid colour.
            DrawSingleEllipsoidPart(shader, DetailLevel.Axes, style, plotSphere, new CMColor(0, 0, 0, 1), radius, previewSize);
        }

        public void DrawSingleEllipsoidEquators(uint shader, CMEllipsoidStyle style, bool plotSphere, CMColor color, float radius, vec3 offset, Size previewSize)
        {
            DrawSingleEllipsoidPart(shader, DetailLevel.Equators, style, plotSphere, color, radius, previewSize);
        }

        public void DrawSingleEllipsoidOutline(uint shader, CMColor color, CMEllipsoidStyle style, bool plotSphere, float radius, vec3 offset, Size previewSize)
        {
            DrawSingleEllipsoidPart(shader, DetailLevel.Outline, style, plotSphere, color, radius, previewSize);
        }

        /// <summary>
        /// One preview ellipsoid's axes, equators or outline: the constant attributes and preview
        /// projection that DrawSingleEllipsoid sets, then one instance at that detail level.
        /// </summary>
        private void DrawSingleEllipsoidPart(uint shader, DetailLevel detailLevel, CMEllipsoidStyle style, bool plotSphere, CMColor color, float radius, Size previewSize)
        {
            // Nothing is drawn when the level has no mesh.
            if (!BindAtDetail(detailLevel)) return;
            // Same axis choice as the first DrawSingleEllipsoid overload.
            mat3 axes = plotSphere ? PlainSphereOrthoAxes : (radius == kPolyhedralPreviewEllipsoidRadius ? PolyOrthoAxes : EllipsoidOrthoAxes);

            gl.VertexAttribPointer(0, 3, gl.GL_FLOAT, false, 0, IntPtr.Zero);
            gl.EnableVertexAttribArray(0);
            // Preview centre at the origin, with w = 1.
            gl.VertexAttrib4f(1, 0, 0, 0, 1);
            gl.VertexAttrib3f(2, (float)color.Red, (float)color.Green, (float)color.Blue);
            // The first component is always 2 here. The full ellipsoid draw uses 1 for transparent
            // colours and 2 otherwise; the second component is the style.
            gl.VertexAttribI2i(3, 2, (int)style);
            gl.VertexAttrib1f(4, radius);
            gl.VertexAttribI1i(5, 0);
            // Attributes 6 to 8 carry the first, second and third axis vectors of the chosen set.
            gl.VertexAttrib3f(6, axes[0, 0], axes[0, 1], axes[0, 2]);
            gl.VertexAttrib3f(7, axes[1, 0], axes[1, 1], axes[1, 2]);
            gl.VertexAttrib3f(8, axes[2, 0], axes[2, 1], axes[2, 2]);
            gl.VertexAttrib1f(9, 1.0f);

            // Identity orientation and rotation, and a zero centre, so only the axes and
            // projection place the part.
            int o = gl.GetUniformLocation(shader, "orientationMatrix");
            if (o != -1) gl.UniformMatrix4fv(o, 1, 0, mat4.identity().to_array());
            o = gl.GetUniformLocation(shader, "rotationMatrix");
            if (o != -1) gl.UniformMatrix4fv(o, 1, 0, mat4.identity().to_array());
            o = gl.GetUniformLocation(shader, "structureCentre");
            if (o != -1) gl.Uniform4f(o, 0, 0, 0, 0);
            o = gl.GetUniformLocation(shader, "projectionMatrix");
            if (o != -1)
            {
                // Same orthographic box as DrawSingleEllipsoid: ±2 on the shorter side, stretched
                // by the aspect ratio on the longer side.
                float projAdjust = (float)previewSize.Width / previewSize.Height;
                mat4 projection = previewSize.Width > previewSize.Height
                    ? glm.ortho(-2 * projAdjust, 2 * projAdjust, -2, 2, -2, 2)
                    : glm.ortho(-2, 2, -2 / projAdjust, 2 / projAdjust, -2, 2);
                // Multiplying by the identity preview rotation leaves the box unchanged.
                gl.UniformMatrix4fv(o, 1, 0, (projection * EllipsoidPreviewRotationMatrix).to_array());
            }
            o = gl.GetUniformLocation(shader, "isTransparent");
            if (o != -1) gl.Uniform1i(o, 0);
            o = gl.GetUniformLocation(shader, "isDepthFading");
            if (o != -1) gl.Uniform1i(o, 0);

            // Picks the draw call that matches how the bound mesh was built for the current
            // context version.
            switch (detailLevel)
            {
                case DetailLevel.Axes:
                    DrawEllipsoidAxesInstances(1, shader);
                    break;
                case DetailLevel.Equators:
                    // Default uses quad patches; otherwise it uses the restart-separated strips.
                    if (gl.ContextVersion == GLContextVersion.Default) DrawEllipsoidEquatorInstances(1, shader);
                    else DrawCompatibilityEllipsoidEquatorOrOutlineInstances(1, shader);
                    break;
                // Outline, and any other level, goes down the outline route.
                default:
                    if (gl.ContextVersion == GLContextVersion.Default) DrawEllipsoidOutlineInstances(1, shader);
                    else DrawCompatibilityEllipsoidEquatorOrOutlineInstances(1, shader);
                    break;
            }
            // Unbinding stops later attribute or buffer calls from altering this prefab's vertex
            // array.
            gl.BindVertexArray(0);
        }

        //variant with custom orthographic axes
        public void DrawSingleEllipsoid(uint shader, CMEllipsoidStyle style, CMColor color, CMReflectivity material, float radius, vec3 offset, Size previewSize, mat3 axes, mat4 rotationMatrix, bool projectionOverride, bool rotationOverride, bool orientationOverride)
        {
            // Reused for each uniform lookup in turn.
            int o;
            // Cutout styles draw the mesh in two parts; other styles use the closed ellipsoid.
            bool drawCutout = CMGraphicsAtomsManager.DoesEllipsoidStyleHaveCutout(style);

            CMGraphicsPrefab level;

            // Direct indexing; both Cutout and Ellipsoid are built on every path.
            if (drawCutout)
            {
                level = Prefabs[DetailLevel.Cutout];
                BindAtDetail(DetailLevel.Cutout);
            }
            else
            {
                level = Prefabs[DetailLevel.Ellipsoid];
                BindAtDetail(DetailLevel.Ellipsoid);
            }

            // Must follow the bind, so attribute 0 reads this prefab's vertex buffer.
            gl.VertexAttribPointer(0, 3, gl.GL_FLOAT, false, 0, IntPtr.Zero);
            gl.EnableVertexAttribArray(0);  //vertices

            // Default path at the exact polyhedral radius: the centre moves to (0.2, -0.4). The
            // compatibility path shifts orientationMatrix instead.
            if (radius == kPolyhedralPreviewEllipsoidRadius && gl.ContextVersion == GLContextVersion.Default)
            {
                gl.VertexAttrib4f(1, 0.2f, -0.4f, 0, 1); // atom center
            }
            else
            {
                gl.VertexAttrib4f(1, 0, 0, 0, 1); // atom center
            }

            gl.VertexAttrib3f(2, (float)color.Red, (float)color.Green, (float)color.Blue);        // atom color
            // The first component is 1 for a translucent colour and 2 for an opaque one; the
            // second is the style.
            gl.VertexAttribI2i(3, (color.Alpha < 1.0) ? 1 : 2, (int)style);   // alpha > 1d here is an error condition which will potentially occur with user modification
            gl.VertexAttrib1f(4, radius);
            gl.VertexAttribI1i(5, 0);
            // Attributes 6 to 8 carry the first, second and third vectors of the given axes.
            gl.VertexAttrib3f(6, axes[0, 0], axes[0, 1], axes[0, 2]);
            gl.VertexAttrib3f(7, axes[1, 0], axes[1, 1], axes[1, 2]);
            gl.VertexAttrib3f(8, axes[2, 0], axes[2, 1], axes[2, 2]);
            gl.VertexAttrib1f(9, 1.0f);

            // Only the Default layout carries alpha, in attribute 14, beside an integer 0 in 13.
            if (gl.ContextVersion == GLContextVersion.Default)
            {
                gl.VertexAttribI1i(13, 0);
                gl.VertexAttrib1f(14, (float)color.Alpha);
            }

            o = gl.GetUniformLocation(shader, "orientationMatrix");
            if (o != -1)
            {
                // Compatibility at the exact polyhedral radius: translates by Offset320, (0.1,
                // -0.2, 0), in place of the centre shift used on the Default path.
                if (gl.ContextVersion == GLContextVersion.Compatibility && radius == kPolyhedralPreviewEllipsoidRadius)
                {
                    mat4 temp = glm.translate(mat4.identity(), Offset320);
                    gl.UniformMatrix4fv(o, 1, 0, temp.to_array());
                }
                else gl.UniformMatrix4fv(o, 1, 0, mat4.identity().to_array());
            }

            o = gl.GetUniformLocation(shader, "oriMat");
            if (o != -1) gl.UniformMatrix3fv(o, 1, 0, mat3.identity().to_array());

            o = gl.GetUniformLocation(shader, "structureCentre");
            if (o != -1) gl.Uniform4f(o, 0, 0, 0, 0);

            o = gl.GetUniformLocation(shader, "rotationMatrix");
            if (o != -1) gl.UniformMatrix4fv(o, 1, 0, mat4.identity().to_array());

            //projection override matrix
            if (projectionOverride)
            {
                o = gl.GetUniformLocation(shader, "projectionMatrix");
                // Wide previews keep y in ±2 and stretch x; tall ones keep x in ±2 and stretch y.
                // For 200×100 this gives x in [-4, 4].
                float projAdjust = (float)previewSize.Width / previewSize.Height;
                mat4 temp;
                if (previewSize.Width > previewSize.Height)
                {
                    temp = glm.ortho(-1 * 2 * projAdjust, 2 * projAdjust, -1 * 2, 2, -1 * 2, 2);
                }
                else
                {
                    temp = glm.ortho(-1 * 2, 2, -1 * 2 / projAdjust, 2 / projAdjust, -1 * 2, 2);
                }
                // Right-multiplying by the identity preview rotation leaves the box as is.
                temp = temp * EllipsoidPreviewRotationMatrix;
                gl.UniformMatrix4fv(o, 1, 0, temp.to_array());
            }

            o = gl.GetUniformLocation(shader, "isTransparent");
            if (o != -1) gl.Uniform1i(o, (color.Alpha < 1.0) ? 1 : 0);

            // Only translucent colours bind the depth-minima texture unit. The location is not
            // checked, and -1 is ignored by GL.
            if (color.Alpha < 1.0)
            {
                o = gl.GetUniformLocation(shader, "depthMinima");
                gl.Uniform1i(o, CMGraphicsEngine.kDepthMinimaTexture);
            }

            o = gl.GetUniformLocation(shader, "isDepthFading");
            if (o != -1) gl.Uniform1i(o, 0);

            // Fixed minDetail 4, maxDetail 8 and eyeDistance 50 for every preview.
            o = gl.GetUniformLocation(shader, "minDetail");
            if (o != -1) gl.Uniform1i(o, 4);

            o = gl.GetUniformLocation(shader, "maxDetail");
            if (o != -1) gl.Uniform1i(o, 8);

            o = gl.GetUniformLocation(shader, "eyeDistance");
            if (o != -1) gl.Uniform1f(o, 50);

            o = gl.GetUniformLocation(shader, "ellipsoidRotationMatrices");
            // Uploads the shared rotation table for shaders that declare it.
            if (o != -1) gl.UniformMatrix4fv(o, 8, 0, EllipsoidMatrices);

            o = gl.GetUniformLocation(shader, "sphereOverrideRadius");
            if (o != -1) gl.Uniform1f(o, 1f);

            o = gl.GetUniformLocation(shader, "pixelSize");
            if (o != -1) gl.Uniform2f(o, 1 / (float)previewSize.Width, 1 / (float)previewSize.Height);

            o = gl.GetUniformLocation(shader, "atomMaterial");
            if (o != -1) gl.Uniform4f(o, (float)material.Ambient, (float)material.Diffuse, (float)material.Specular, material.Focus);

            o = gl.GetUniformLocation(shader, "lightPositions");
            // One light, the same direction DottedBondPreview uses, at full intensity.
            if (o != -1) gl.Uniform4f(o, -0.57f, 0.57f, 0.57f, 1.0f);

            o = gl.GetUniformLocation(shader, "lightEnabled");
            if (o != -1)
            {
                // Only the first of the four lights is enabled.
                int[] le = new int[] { 1, 0, 0, 0 };
                gl.Uniform1iv(o, 4, le);
            }

            o = gl.GetUniformLocation(shader, "ambientIntensity");
            if (o != -1) gl.Uniform1f(o, 1.0f);

            //associated with stripe shader only
            o = gl.GetUniformLocation(shader, "stripeScale");
            // Scales with preview width: 5 / 500 = 0.01 for a 500-pixel-wide preview.
            if (o != -1) gl.Uniform1f(o, 5 / (float)previewSize.Width);

            o = gl.GetUniformLocation(shader, "backgroundTexture");
            if (o != -1) gl.Uniform1i(o, CMGraphicsEngine.kBackgroundTexture);

            // The location is kept so the flag can be raised between the body and cutout draws and
            // cleared at the end.
            int o1 = gl.GetUniformLocation(shader, "ellipsoidCutout");
            if (o1 != -1) gl.Uniform1i(o1, 0);

            o = gl.GetUniformLocation(shader, "lineWidth");
            if (o != -1)
            {
                float lineWidth = 2.0f;
                // Unlike DrawSingleSphere this uses the width alone: 2 × 120 / 60 = 4 for a
                // 120-pixel-wide preview.
                lineWidth *= previewSize.Width / 60f;
                gl.Uniform1f(o, lineWidth);
            }

            // The Default path draws octahedron patches; other versions draw the triangle meshes.
            if (gl.ContextVersion == GLContextVersion.Default)
            {
                gl.PatchParameteri(gl.GL_PATCH_VERTICES, 3);
                if (drawCutout)
                {
                    // Of the 30 octahedron Cutout indices, the first 21 are body and the last 9
                    // are the three wall triangles.
                    gl.DrawElements(gl.GL_PATCHES, level.NumberOfElements - 9, gl.GL_UNSIGNED_INT, IntPtr.Zero);
                    if (o1 != -1) gl.Uniform1i(o1, 1);
                    // Byte offset 4 × 21 = 84 skips the body indices.
                    gl.DrawElements(gl.GL_PATCHES, 9, gl.GL_UNSIGNED_INT, new IntPtr(4 * (level.NumberOfElements - 9)));
                }
                else
                {
                    gl.DrawElements(gl.GL_PATCHES, level.NumberOfElements, gl.GL_UNSIGNED_INT, IntPtr.Zero);
                }
            }
            else
            {
                // Returns early if the prefab lacks the triangle counts. The vertex array stays
                // bound and the flag stays unchanged in that case.
                CMGraphicsEllipsoidPrefab ePrefab = level as CMGraphicsEllipsoidPrefab;
                // Early exit without drawing.
                if (ePrefab == null) return;
                if (drawCutout)
                {
                    // Body pass: 10416 indices at detail 16, with the cutout flag still 0.
                    gl.DrawElements(gl.GL_TRIANGLES, (int)ePrefab.BodyTriangles, gl.GL_UNSIGNED_INT, IntPtr.Zero);
                    if (o1 != -1) gl.Uniform1i(o1, 1);
                    // Wall pass: one instance starting at byte 4 × BodyTriangles, drawn with the
                    // flag set to 1.
                    gl.DrawElementsInstanced(gl.GL_TRIANGLES, (int)ePrefab.CutoutTriangles, gl.GL_UNSIGNED_INT, new IntPtr(4 * ePrefab.BodyTriangles), 1);
                }
                else
                {
                    // Draws every index of the closed ellipsoid in one instance.
                    gl.DrawElementsInstanced(gl.GL_TRIANGLES, ePrefab.NumberOfElements, gl.GL_UNSIGNED_INT, IntPtr.Zero, 1);
                }
            }

            // Clears the cutout flag. If the uniform is missing, the location is -1 and GL ignores
            // the call.
            gl.Uniform1i(o1, 0);

            // Unbinding protects this prefab's vertex array from later attribute calls.
            gl.BindVertexArray(0);

            return;
        }
    }
}
