/*
 * Builds small unit meshes in GPU buffers when constructed, stores each one under a detail level,
 * and later binds and draws them. They are drawn either instanced, for many shapes at once, or one
 * at a time for style previews. The constructor's flag and the GL context version decide which
 * meshes exist: tessellation patches in the default context, plain triangle meshes otherwise. Draw
 * and the preview methods pick primitive types and index ranges that match how each mesh was laid
 * out, so a layout and its draw code must change together. The preview paths first set a fixed
 * group of uniforms and constant vertex attributes in SetParamsForPreview and then issue the
 * draws.
 */
using System;
using System.Collections.Generic;
using AlreDor.Model;
using System.Windows.Media.Media3D;
using System.Drawing;
using CMUtils;
using GlmNet;

namespace AlreDor.CMGraphics
{
    /// <summary>
    /// The uniform calls in every draw method write to whichever GL program is current, so the
    /// shader argument must already be in use when these methods are called.
    /// </summary>
    public class CMGraphicsCylinder
    {
        /// <summary>
        /// Taken from CMGraphicsEngine.BusyGraphicsEngine at construction. Every vertex array and
        /// buffer name here comes from its GenVertexArrays and GenBuffers.
        /// </summary>
        private CMGraphicsEngine Creator;

        /// <summary>
        /// Holds only the levels the constructor generated. BindAtDetailLevel and Draw do nothing
        /// for a missing key, but DrawBondOutlines and DrawPolyPreviewBonds read it by indexer and
        /// throw KeyNotFoundException instead.
        /// </summary>
        private Dictionary<CMCylinderDetail, CMGraphicsPrefab> Prefabs = new Dictionary<CMCylinderDetail, CMGraphicsPrefab>();

        /// <summary>
        /// Keys for Prefabs. For bonds the constructor makes Line, both outlines, and either Patch
        /// or Cylinder; otherwise it makes only Capsule.
        /// </summary>
        public enum CMCylinderDetail {
            kDetailLevelOutlineSide,
            kDetailLevelOutlineRing,
            kDetailLevelPatch,
            kDetailLevelLine,
            kDetailLevelCapsule,
            kDetailLevelCylinder
        };

        /// <summary>
        /// Line and outline prefabs are made for bonds in every context. The solid bond is the quad
        /// patch cylinder in the default context and a 16-sided triangle cylinder otherwise. The
        /// capsule is triangles only in the compatibility context and patches in any other. The
        /// draw code repeats these same context tests, so each side must keep agreeing with the
        /// other.
        /// </summary>
        public CMGraphicsCylinder(bool forBonds = true)
        {
            Creator = CMGraphicsEngine.BusyGraphicsEngine;
            if (forBonds)
            {
                GenerateLinePrefab();
                GenerateOutlinePrefabs();
                if (gl.ContextVersion == GLContextVersion.Default)
                {
                    GenerateQuadPatchCylinderPrefab();
                }
                else
                {
                    GenerateCylinderAtDetail(16);
                }
            }
            else
            {
                if (gl.ContextVersion == GLContextVersion.Compatibility) {
                    GenerateCapsule();
                } else {
                    GenerateQuadPatchCapsulePrefab();
                }
            }
        }

        /// <summary>
        /// One vertex at (0, 1, 0) and no element buffer. Draw sends it as a single point per
        /// instance.
        /// </summary>
        void GenerateLinePrefab() {
            float[] lineVertices = {
                0.0f, 1.0f, 0.0f
            };

            uint[] lineVertexArray = new uint[1];
            uint[] lineVertexBuffer = new uint[1];

            Creator.GenVertexArrays(1, lineVertexArray);
            gl.BindVertexArray(lineVertexArray[0]);
            Creator.GenBuffers(1, lineVertexBuffer);
            gl.BindBuffer(gl.ARRAY_BUFFER, lineVertexBuffer[0]);
            // 12 bytes is three 4-byte floats; change it with the array.
            gl.BufferData(gl.ARRAY_BUFFER, 12, lineVertices, gl.STATIC_DRAW);

            var prefab = new CMGraphicsPrefab();
            prefab.VertexArray = lineVertexArray[0];
            prefab.VertexBuffer = lineVertexBuffer[0];
            Prefabs[CMCylinderDetail.kDetailLevelLine] = prefab;
        }

        /// <summary>
        /// A cube with corners at ±1 whose six faces are four-index patches, drawn with
        /// PATCH_VERTICES set to 4.
        /// </summary>
        void GenerateQuadPatchCylinderPrefab() {
            float[] patchVertices = {
                -1.0f, 1.0f, -1.0f,
                1.0f, 1.0f, -1.0f,
                1.0f, 1.0f, 1.0f,
                -1.0f, 1.0f, 1.0f,
                -1.0f, -1.0f, -1.0f,
                1.0f, -1.0f, -1.0f,
                1.0f, -1.0f, 1.0f,
                -1.0f, -1.0f, 1.0f,
            };
            // The first eight indices are the two end faces, top at y = 1 then bottom at y = -1;
            // the last sixteen are the four sides. Draw and DrawPreviewElements skip 32 bytes to
            // draw the sides with endCaps 0, then draw those first eight with endCaps 1, so this
            // order must stay.
            uint[] patchIndexes = {
                3, 2, 1, 0,
                4, 5, 6, 7,
                2, 6, 5, 1,
                3, 7, 6, 2,
                0, 4, 7, 3,
                1, 5, 4, 0
            };

            uint[] patchVertexArray = new uint[1];
            uint[] patchBuffers = new uint[2];

            Creator.GenVertexArrays(1, patchVertexArray);
            gl.BindVertexArray(patchVertexArray[0]);
            Creator.GenBuffers(2, patchBuffers);
            gl.BindBuffer(gl.ARRAY_BUFFER, patchBuffers[0]);
            // 96 bytes: eight corners of three 4-byte floats.
            gl.BufferData(gl.ARRAY_BUFFER, 12 * 8, patchVertices, gl.STATIC_DRAW);
            gl.BindBuffer(gl.ELEMENT_ARRAY_BUFFER, patchBuffers[1]);
            // Also 96 bytes, which is 24 indices of 4 bytes each.
            gl.BufferData(gl.ELEMENT_ARRAY_BUFFER, 12 * 8, patchIndexes, gl.STATIC_DRAW);

            var prefab = new CMGraphicsPrefab();
            prefab.VertexArray = patchVertexArray[0];
            prefab.VertexBuffer = patchBuffers[0];
            prefab.ElementBuffer = patchBuffers[1];
            // Counts indices, not patches: 24 indices make six patches.
            prefab.NumberOfElements = 24;
            Prefabs[CMCylinderDetail.kDetailLevelPatch] = prefab;
        }

        /// <summary>
        /// The same cube plus one point two units above it and one two units below, cut into
        /// triangles for three-vertex patches.
        /// </summary>
        void GenerateQuadPatchCapsulePrefab() {
            float[] patchVertices = {
                -1.0f, 1.0f, -1.0f,
                1.0f, 1.0f, -1.0f,
                1.0f, 1.0f, 1.0f,
                -1.0f, 1.0f, 1.0f,
                -1.0f, -1.0f, -1.0f,
                1.0f, -1.0f, -1.0f,
                1.0f, -1.0f, 1.0f,
                -1.0f, -1.0f, 1.0f,
                0.0f, 2.0f, 0.0f,
                0.0f, -2.0f, 0.0f,
            };
            // The first 24 indices split each side face into two triangles. The next 24 form two
            // four-triangle pyramids: vertex 8 at y = 2 over top corners 0–3, and vertex 9 at y =
            // -2 over bottom corners 4–7. Draw's patch path splits at index 24, giving the sides
            // endCaps 0 and the pyramids endCaps 1.
            uint[] patchIndexes = {
                2, 6, 5, 2, 5, 1,
                3, 7, 6, 3, 6, 2,
                0, 4, 7, 0, 7, 3,
                1, 5, 4, 1, 4, 0,

                0,  8,  1,  1,  8,  2,  2,  8,  3,  3,  8,  0,
                4,  9,  5,  5,  9,  6,  6,  9,  7,  7,  9,  4
            };

            uint[] capsuleVertexArray = new uint[1];
            uint[] capsuleBuffers = new uint[2];

            Creator.GenVertexArrays(1, capsuleVertexArray);
            gl.BindVertexArray(capsuleVertexArray[0]);
            Creator.GenBuffers(2, capsuleBuffers);
            gl.BindBuffer(gl.ARRAY_BUFFER, capsuleBuffers[0]);
            // 10 vertices × 12 bytes = 120 bytes; the index buffer below is 48 × 4 = 192 bytes.
            gl.BufferData(gl.ARRAY_BUFFER, 12 * 10, patchVertices, gl.STATIC_DRAW);
            gl.BindBuffer(gl.ELEMENT_ARRAY_BUFFER, capsuleBuffers[1]);
            gl.BufferData(gl.ELEMENT_ARRAY_BUFFER, 4 * 48, patchIndexes, gl.STATIC_DRAW);

            var prefab = new CMGraphicsPrefab();
            prefab.VertexArray = capsuleVertexArray[0];
            prefab.ElementBuffer = capsuleBuffers[1];
            prefab.VertexBuffer = capsuleBuffers[0];
            prefab.NumberOfElements = 48;
            Prefabs[CMCylinderDetail.kDetailLevelCapsule] = prefab;
        }

        /// <summary>
        /// Makes two line prefabs from unit shapes: a pair of vertical side lines at x = ±1, and a
        /// unit ring in the xz-plane.
        /// </summary>
        void GenerateOutlinePrefabs(){
            // Drawn as LINES, these four points give two segments, (1, 1)–(1, -1) and (-1, 1)–(-1,
            // -1).
            float[] outlineVertexesSide = {
                1, 1, 0,
                1, -1, 0,
                -1, 1, 0,
                -1, -1, 0
            };

            uint[] outlineVertexArray = new uint[1];
            uint[] outlineVertexBuffer = new uint[1];

            Creator.GenVertexArrays(1, outlineVertexArray);
            gl.BindVertexArray(outlineVertexArray[0]);
            Creator.GenBuffers(1, outlineVertexBuffer);
            gl.BindBuffer(gl.ARRAY_BUFFER, outlineVertexBuffer[0]);
            gl.BufferData(gl.ARRAY_BUFFER, 12 * 4, outlineVertexesSide, gl.STATIC_DRAW);

            var sidesPrefab = new CMGraphicsPrefab();
            sidesPrefab.VertexArray = outlineVertexArray[0];
            sidesPrefab.VertexBuffer = outlineVertexBuffer[0];
            sidesPrefab.NumberOfElements = 4;
            Prefabs[CMCylinderDetail.kDetailLevelOutlineSide] = sidesPrefab;

            // 35 points with a step of 2π/32, so points 32, 33 and 34 repeat points 0, 1 and 2.
            // Under LINE_STRIP_ADJACENCY in Draw, points 0 and 34 act only as neighbours. The 32
            // drawn segments run from point 1 round to point 33, which lands on point 1 again and
            // closes the circle.
            float[] ringVertices = new float[35 * 3];
            var smallRadius = 2 * Math.PI / 32;
            CMGraphicsPrefab ringPrefab;
            for (uint loop = 0; loop < 35; loop++) {
                var angle = smallRadius * loop;
                ringVertices[loop * 3 + 0] = (float)Math.Sin(angle);
                ringVertices[loop * 3 + 1] = 0.0f;
                ringVertices[loop * 3 + 2] = (float)Math.Cos(angle);
            }

            // The side prefab already holds its own copies of the first names, so these
            // one-element arrays can take new ones.
            Creator.GenVertexArrays(1, outlineVertexArray);
            gl.BindVertexArray(outlineVertexArray[0]);
            Creator.GenBuffers(1, outlineVertexBuffer);
            gl.BindBuffer(gl.ARRAY_BUFFER, outlineVertexBuffer[0]);
            gl.BufferData(gl.ARRAY_BUFFER, 35 * 3 * 4, ringVertices, gl.STATIC_DRAW);

            ringPrefab = new CMGraphicsPrefab();
            ringPrefab.VertexArray = outlineVertexArray[0];
            ringPrefab.VertexBuffer = outlineVertexBuffer[0];
            ringPrefab.NumberOfElements = 35;
            Prefabs[CMCylinderDetail.kDetailLevelOutlineRing] = ringPrefab;
        }

        /// <summary>
        /// Builds a triangle capsule: two domes of eight rings each, 16 points per ring, with a
        /// pole at y = 2 and another at y = -2. With detailLevel 4, quads = 16 and rings = 8,
        /// giving 2 + 16 × 16 = 258 vertices (774 floats) and 512 triangles (1536 indices). The
        /// size formulas count quads × quads ring points because the two domes hold 2 × rings =
        /// quads rings; rings = 2d and quads = 4d, so this holds for any detailLevel.
        /// </summary>
        void GenerateCapsule() {
            int detailLevel = 4;
            int quads = detailLevel * 4;
            int rings = 2 * detailLevel;
            int indicesCount = 2 * quads * quads;
            indicesCount *= 3;
            int vertexCount = 2 + quads * quads;
            vertexCount *= 3;

            var vertices = new float[vertexCount];
            var indices = new uint[indicesCount];
            uint[] capsuleVertexArray = new uint[1];
            uint[] capsuleVertexBuffer = new uint[1];
            uint[] capsuleElementBuffer = new uint[1];
            CMGraphicsPrefab prefab = new CMGraphicsPrefab();

            vertices[0] = 0.0f;
            vertices[1] = 2.0f;
            vertices[2] = 0.0f;
            // Here vertex is an offset in floats into vertices. From the index loops onward it is
            // reused as an offset into indices.
            int vertex = 3;

            // π/8 is the step around a ring, and 16 steps of it make 2π. Halved, it is the step up
            // the dome, so ring 7 sits at 7π/16, just below the pole.
            var angle = (float)Math.PI / rings;
            for (int ring = 0; ring < rings; ring++) {
                float x = 0.0f;
                // Ring 7 starts at float 3, right after the pole, as vertices 1–16; ring 0 starts
                // at float 339, as vertices 113–128.
                int startVertex = vertex + quads * 3 * (rings - 1 - ring);
                // Ring r rises by sin(r·π/16) and shrinks by cos of that angle, so ring 0 is the
                // full-width rim at y = 1. The rings are stored after the pole from the top down,
                // so the rim comes last, next to the bottom rim.
                var y = 1.0f + (float)Math.Sin(ring * angle * 0.5);
                var sizeY = (float)Math.Cos(ring * angle * 0.5);
                for (int quad = 0; quad < quads; quad++) {
                    vertices[startVertex + quad * 3 + 0] = (float)Math.Cos(x) * sizeY;
                    vertices[startVertex + quad * 3 + 1] = y;
                    vertices[startVertex + quad * 3 + 2] = (float)Math.Sin(x) * sizeY;
                    x += (float)angle;
                }
            }
            // Skips the 8 × 16 × 3 = 384 floats just written, so the bottom dome starts at float
            // 387, vertex 129.
            vertex += rings * quads * 3;

            // The bottom dome mirrors the top in y but is written in ring order, rim first.
            // Vertices 129–256 therefore keep stepping downward, and the whole list runs: pole, 16
            // rings from top to bottom, pole.
            for (int ring = 0; ring < rings; ring++) {
                float x = 0.0f;
                int startVertex = vertex + quads * 3 * ring;
                var y = -1.0f - (float)Math.Sin(ring * angle * 0.5);
                var sizeY = (float)Math.Cos(ring * angle * 0.5);
                for (int quad = 0; quad < quads; quad++) {
                    vertices[startVertex + quad * 3 + 0] = (float)Math.Cos(x) * sizeY;
                    vertices[startVertex + quad * 3 + 1] = y;
                    vertices[startVertex + quad * 3 + 2] = (float)Math.Sin(x) * sizeY;
                    x += (float)angle;
                }
            }
            vertex += rings * quads * 3;

            // Float 771 after both skips, so the bottom pole is vertex 257, the last of the 258.
            vertices[vertex] = 0.0f;
            vertices[vertex + 1] = -2.0f;
            vertices[vertex + 2] = 0.0f;

            // The top fan joins pole 0 to ring points 1–16. The last triangle wraps to (0, 16, 1)
            // to close the ring.
            vertex = 0;
            for (uint quad = 0; quad < quads; quad++) {
                indices[vertex + quad * 3] = 0;
                indices[vertex + quad * 3 + 1] = quad + 1;
                if (quad < quads - 1)
                    indices[vertex + quad * 3 + 2] = quad + 2;
                else
                    indices[vertex + quad * 3 + 2] = 1;
            }
            vertex += 3 * quads;

            // The 16 rings form 15 bands. Each point in a band is paired with the point 16 further
            // on, in the next ring down, as two triangles. The last quad of a band wraps back to
            // start and start + 16 instead of running into the next ring. For ring 0 (start = 1),
            // quad 0 gives (1, 17, 2) and (17, 18, 2).
            for (int ring = 0; ring < quads - 1; ring++) {
                var start = ring * quads + 1;
                for (int quad = 0; quad < quads; quad++) {
                    indices[vertex + quad * 6] = (uint)(start + quad);
                    indices[vertex + quad * 6 + 1] = (uint)(start + quads + quad);
                    if (quad <quads - 1)
                        indices[vertex + quad * 6 + 2] = (uint)(start + quad + 1);
                    else
                        indices[vertex + quad * 6 + 2] = (uint)start;

                    indices[vertex + quad * 6 + 3] = (uint)(start + quads + quad);
                    if (quad < quads - 1) {
                        indices[vertex + quad * 6 + 4] = (uint)(start + quads + quad + 1);
                        indices[vertex + quad * 6 + 5] = (uint)(start + quad + 1);
                    } else {
                        indices[vertex + quad * 6 + 4] = (uint)(start + quads);
                        indices[vertex + quad * 6 + 5] = (uint)start;
                    }
                }
                // Each band adds 6 × 16 = 96 indices, so the 15 bands fill indices 48 to 1487.
                vertex += 6 * quads;
            }
            // This is the index of the last vertex, which is the bottom pole. Its fan joins the
            // last ring, the one just before it.
            var panultimate = vertexCount / 3 - 1;
            // The bottom fan walks the last ring backwards from vertex 256 to 241. Quad 0 gives
            // (257, 256, 255), and the last triangle wraps to (257, 241, 256). These final 48
            // indices end exactly at 1536.
            for (uint quad = 0; quad < quads; quad++) {
                indices[vertex + quad * 3] = (uint)panultimate;
                indices[vertex + quad * 3 + 1] = (uint)(panultimate - quad - 1);
                if (quad < quads - 1)
                    indices[vertex + quad * 3 + 2] = (uint)(panultimate - quad - 2);
                else
                    indices[vertex + quad * 3 + 2] = (uint)(panultimate - 1);
            }
            vertex += 3 * quads;

            Creator.GenVertexArrays(1, capsuleVertexArray);
            gl.BindVertexArray(capsuleVertexArray[0]);
            Creator.GenBuffers(1, capsuleVertexBuffer);
            gl.BindBuffer(gl.ARRAY_BUFFER, capsuleVertexBuffer[0]);
            // Byte sizes are 4 × the float and index counts: 3096 and 6144 bytes.
            gl.BufferData(gl.ARRAY_BUFFER, 4 * vertexCount, vertices, gl.STATIC_DRAW);

            Creator.GenBuffers(1, capsuleElementBuffer);
            gl.BindBuffer(gl.ELEMENT_ARRAY_BUFFER, capsuleElementBuffer[0]);
            gl.BufferData(gl.ELEMENT_ARRAY_BUFFER, 4 * indicesCount, indices, gl.STATIC_DRAW);

            prefab.VertexArray = capsuleVertexArray[0];
            prefab.VertexBuffer = capsuleVertexBuffer[0];
            prefab.ElementBuffer = capsuleElementBuffer[0];
            // 1536, the whole triangle list, which Draw renders in one call in the compatibility
            // context.
            prefab.NumberOfElements = indicesCount;
            Prefabs[CMCylinderDetail.kDetailLevelCapsule] = prefab;
        }

        /// <summary>
        /// Builds a triangle cylinder with detailLevel sides and flat ends, for the non-default
        /// context. A detailLevel of 2 or less makes nothing, leaving no Cylinder prefab. For the
        /// constructor's 16 it makes 34 vertices (102 floats) and 192 indices: the first 96 for the
        /// sides, the last 96 for the two ends.
        /// </summary>
        void GenerateCylinderAtDetail(uint detailLevel) {
            if (detailLevel > 2) {
                // elements is the side index count, 2 triangles per side × 3. indicesCount doubles
                // it to add two end fans of detailLevel triangles each.
                uint elements = detailLevel * 2 * 3;
                uint indicesCount = detailLevel * 2 * 6;
                // Two rings of detailLevel points, plus one extra point for each end.
                uint vertexCount = (detailLevel + 1) * 2;
                vertexCount *= 3;

                var vertices = new float[vertexCount];
                var indices = new uint[indicesCount];
                var cylinderPrefab = new CMGraphicsPrefab();

                // Ring 0 (vertices 0 to d − 1) lies at y = 1 and ring 1 (vertices d to 2d − 1) at
                // y = -1. Point j sits j/detailLevel of a turn round the unit circle, with x = sin
                // and z = cos.
                for (int i = 0; i < 2; i++) {
                    for (int j = 0; j < detailLevel; j++) {
                        vertices[(i * detailLevel + j) * 3] = (float)Math.Sin(j / (float)detailLevel * 6.2831f);
                        vertices[(i * detailLevel + j) * 3 + 1] = (i == 0) ? 1.0f : -1.0f;
                        vertices[(i * detailLevel + j) * 3 + 2] = (float)Math.Cos(j / (float)detailLevel * 6.2831f);
                    }
                }
                // The last two vertices are the fan hubs: vertex 2d at (0.1, -1, 0.1) and vertex
                // 2d + 1 at (0.1, 1, 0.1).
                vertices[vertexCount - 3 * 2] = 0.1f;
                vertices[vertexCount - 3 * 2 + 1] = -1.0f;
                vertices[vertexCount - 3 * 2 + 2] = 0.1f;
                vertices[vertexCount - 3] = 0.1f;
                vertices[vertexCount - 3 + 1] = 1.0f;
                vertices[vertexCount - 3 + 2] = 0.1f;

                // For quad < d, the triangle (q, q + d, q + 1) joins a top point to the bottom
                // point below it; for the rest, (q, q + 1, q + 1 − d) joins a bottom point back to
                // the top. The three assignments after the loop replace the out-of-ring indices of
                // the last triangle in each half. With d = 16, triangle 15 becomes (15, 31, 0) and
                // triangle 31 becomes (31, 16, 0).
                var front = detailLevel * 2;
                for (uint quad = 0; quad < front; quad++) {
                    if (quad < detailLevel) {
                        indices[quad * 3] = quad;
                        indices[quad * 3 + 1] = quad + detailLevel;
                        indices[quad * 3 + 2] = quad + 1;
                    } else {
                        indices[quad * 3] = quad;
                        indices[quad * 3 + 1] = quad + 1;
                        indices[quad * 3 + 2] = quad + 1 - detailLevel;
                    }
                }
                indices[(detailLevel - 1) * 3 + 2] = 0;
                indices[(detailLevel * 2 - 1) * 3 + 2] = 0;
                indices[(detailLevel * 2 - 1) * 3 + 1] = detailLevel;

                // beginBottom is the hub at y = -1 and bottomCenter the hub at y = 1. The first
                // fan walks the y = -1 ring backwards from 2d − 1 to d and closes with (hub, d, 2d
                // − 1). The second walks the y = 1 ring forwards and closes on 0. Each fan takes
                // 3d indices after the sides.
                var beginBottom = detailLevel * 2;
                var bottomCenter = beginBottom + 1;
                var startIndex = elements;
                for (uint quad = 0; quad < detailLevel; quad++) {
                    indices[startIndex + quad * 3] = beginBottom;
                    indices[startIndex + quad * 3 + 1] = beginBottom - quad - 1;
                    if (quad < detailLevel - 1)
                        indices[startIndex + quad * 3 + 2] = beginBottom - quad - 2;
                    else
                        indices[startIndex + quad * 3 + 2] = beginBottom - 1;
                }
                startIndex += detailLevel * 3;

                for (uint quad = 0; quad < detailLevel; quad++) {
                    indices[startIndex + quad * 3] = bottomCenter;
                    indices[startIndex + quad * 3 + 1] = quad;
                    if (quad < detailLevel - 1)
                        indices[startIndex + quad * 3 + 2] = quad + 1;
                    else
                        indices[startIndex + quad * 3 + 2] = 0;
                }

                uint[] cylinderVertexArray = new uint[1];
                uint[] cylinderVertexBuffer = new uint[1];
                uint[] cylinderElementBuffer = new uint[1];

                Creator.GenVertexArrays(1, cylinderVertexArray);
                gl.BindVertexArray(cylinderVertexArray[0]);
                Creator.GenBuffers(1, cylinderVertexBuffer);
                gl.BindBuffer(gl.ARRAY_BUFFER, cylinderVertexBuffer[0]);
                gl.BufferData(gl.ARRAY_BUFFER, 4 * (int)vertexCount, vertices, gl.STATIC_DRAW);

                Creator.GenBuffers(1, cylinderElementBuffer);
                gl.BindBuffer(gl.ELEMENT_ARRAY_BUFFER, cylinderElementBuffer[0]);
                gl.BufferData(gl.ELEMENT_ARRAY_BUFFER, 4 * (int)indicesCount, indices, gl.STATIC_DRAW);

                cylinderPrefab.VertexArray = cylinderVertexArray[0];
                cylinderPrefab.VertexBuffer = cylinderVertexBuffer[0];
                cylinderPrefab.ElementBuffer = cylinderElementBuffer[0];
                cylinderPrefab.NumberOfElements = (int)indicesCount;
                Prefabs[CMCylinderDetail.kDetailLevelCylinder] = cylinderPrefab;

                // With the vertex array unbound, a later element-buffer bind no longer changes
                // this prefab's vertex array state.
                gl.BindVertexArray(0);
            }
        }

        /// <summary>
        /// Binds the prefab's vertex array and buffers, or returns false and binds nothing when the
        /// level was never generated. The element buffer is bound only when one was set, and the
        /// line and outline prefabs never set one. DrawSingleCylinder and DrawBondOutlines follow
        /// this call with their own pointer for attribute 0.
        /// </summary>
        public bool BindAtDetailLevel(CMCylinderDetail detailLevel) {
            if (Prefabs.ContainsKey(detailLevel)) {
                var prefab = Prefabs[detailLevel];
                gl.BindVertexArray(prefab.VertexArray);
                gl.BindBuffer(gl.ARRAY_BUFFER, prefab.VertexBuffer);
                if (prefab.ElementBuffer != 0) {
                    gl.BindBuffer(gl.ELEMENT_ARRAY_BUFFER, prefab.ElementBuffer);
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Draws instances copies of a generated prefab, using the primitive and index ranges its
        /// layout needs; a missing level draws nothing. shader is used only to find endCaps, which
        /// is set to 0 for the body and 1 for the ends between two draws, so the two parts reach
        /// the shader with different values.
        /// </summary>
        public void Draw(CMCylinderDetail detailLevel, uint shader, uint instances) {
            if (Prefabs.ContainsKey(detailLevel)) {
                var prefab = Prefabs[detailLevel];
                switch (detailLevel) {
                    case CMCylinderDetail.kDetailLevelPatch: {
                        gl.PatchParameteri(gl.PATCH_VERTICES, 4);
                        var tessellateCapLocation = gl.GetUniformLocation(shader, "endCaps");
                        gl.Uniform1i(tessellateCapLocation, 0);
                        // 32 bytes skips the first eight 4-byte indices, the two end patches. The
                        // draw then covers 24 − 8 = 16 indices, the four side patches.
                        int offset = 4 * 2 * 4;
                        IntPtr indices = new IntPtr(offset);
                        gl.DrawElementsInstanced(gl.PATCHES, prefab.NumberOfElements - 8, gl.UNSIGNED_INT, indices, (int)instances);
                        gl.Uniform1i(tessellateCapLocation, 1);
                        indices = new IntPtr(0);
                        gl.DrawElementsInstanced(gl.PATCHES, 8, gl.UNSIGNED_INT, indices, (int)instances);
                        break;
                    }
                    case CMCylinderDetail.kDetailLevelLine:
                        // One point per instance from the single line vertex.
                        gl.DrawArraysInstanced(gl.POINTS, 0, 1, (int)instances);
                        break;
                    case CMCylinderDetail.kDetailLevelOutlineSide:
                        // Four vertices as LINES give the two side segments.
                        gl.DrawArraysInstanced(gl.LINES, 0, prefab.NumberOfElements, (int)instances);
                        break;
                    case CMCylinderDetail.kDetailLevelOutlineRing:
                        // All 35 ring points; the first and last act only as neighbours, as set up
                        // in GenerateOutlinePrefabs.
                        gl.DrawArraysInstanced(gl.LINE_STRIP_ADJACENCY, 0, prefab.NumberOfElements, (int)instances);
                        break;
                    case CMCylinderDetail.kDetailLevelCylinder: {
                        // Half the index count. With 192 indices, the first draw covers the 96
                        // side indices and the second the 96 end indices from byte 384. The halves
                        // are equal for any detailLevel, since sides and ends each take 6 ×
                        // detailLevel indices.
                        int primitives = prefab.NumberOfElements / 2;
                        var tessellateCapLocation = gl.GetUniformLocation(shader, "endCaps");
                        if (tessellateCapLocation != -1)
                            gl.Uniform1i(tessellateCapLocation, 0);

                        gl.DrawElementsInstanced(gl.TRIANGLES, primitives, gl.UNSIGNED_INT, IntPtr.Zero, (int)instances);

                        {
                            // Culling is turned off before the ends and not turned back on here,
                            // so it stays off for whatever is drawn next.
                            gl.Disable(gl.CULL_FACE);
                            if (tessellateCapLocation != -1)
                                gl.Uniform1i(tessellateCapLocation, 1);

                            var indices = new IntPtr(0 + 4 * primitives);
                            gl.DrawElementsInstanced(gl.TRIANGLES, primitives, gl.UNSIGNED_INT, indices, (int)instances);
                        }
                        break;
                    }
                    case CMCylinderDetail.kDetailLevelCapsule:
                        if (gl.ContextVersion == GLContextVersion.Compatibility) {
                            // In the compatibility context the capsule is the triangle mesh from
                            // GenerateCapsule, drawn whole.
                            gl.DrawElementsInstanced(gl.TRIANGLES, prefab.NumberOfElements, gl.UNSIGNED_INT, IntPtr.Zero, (int)instances);
                        } else {
                            // Any other context has the patch capsule: 24 side indices with
                            // endCaps 0, then the 24 pyramid indices from byte 96 with endCaps 1.
                            gl.PatchParameteri(gl.PATCH_VERTICES, 3);
                            var tessellateCapLocation = gl.GetUniformLocation(shader, "endCaps");
                            gl.Uniform1i(tessellateCapLocation, 0);
                            IntPtr indices = new IntPtr(0);
                            gl.DrawElementsInstanced(gl.PATCHES, 24, gl.UNSIGNED_INT, indices, (int)instances);
                            gl.Uniform1i(tessellateCapLocation, 1);

                            indices = new IntPtr(24 * 4);
                            gl.DrawElementsInstanced(gl.PATCHES, 24, gl.UNSIGNED_INT, indices, (int)instances);
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// True for the five line styles. The preview paths give these the single-point line prefab
        /// instead of a solid mesh.
        /// </summary>
        public bool IsLineStyle(CMBondStyle style) {
            return style == CMBondStyle.kBondStyleDashedLine ||
                    style == CMBondStyle.kBondStyleDottedLine ||
                    style == CMBondStyle.kBondStyleMultiBandLine ||
                    style == CMBondStyle.kBondStyleLine ||
                    style == CMBondStyle.kBondStyleDualBandLine;
        }

        /// <summary>
        /// The up axis used to build bond rotations. The two preview atoms sit 3.5 apart along x,
        /// centred on the origin.
        /// </summary>
        private static vec3 kVectorUp = new vec3(0.0f, 1.0f, 0.0f);
        private static vec3 kBondPreviewAtomOne = new vec3(-1.75f, 0.0f, 0.0f);
        private static vec3 kBondPreviewAtomTwo = new vec3(1.75f, 0.0f, 0.0f);
        /// <summary>
        /// Draws one preview bond with the prefab already bound. It never checks the prefab's
        /// level, so the caller must pass the prefab chosen by the rule in DrawSingleCylinder and
        /// DrawPolyPreviewBonds: the line prefab for line styles, else the patch prefab in the
        /// default context and the cylinder otherwise. The index splits repeat those in Draw
        /// without instancing, and the triangle path leaves culling as it finds it.
        /// </summary>
        private void DrawPreviewElements(uint shader, CMGraphicsPrefab prefab, CMBondStyle style) {
            if (IsLineStyle(style)) {
                gl.Disable(gl.CULL_FACE);
                gl.DrawArrays(gl.POINTS, 0, 1);
            } else {
                if (gl.ContextVersion == GLContextVersion.Default) {
                    var tessellateCapLocation = gl.GetUniformLocation(shader, "endCaps");
                    gl.PatchParameteri(gl.PATCH_VERTICES, 4);
                    gl.Uniform1i(tessellateCapLocation, 0);
                    IntPtr indices = new IntPtr(4 * 2 * 4);
                    gl.DrawElements(gl.PATCHES, prefab.NumberOfElements - 8, gl.UNSIGNED_INT, indices);
                    gl.Uniform1i(tessellateCapLocation, 1);
                    indices = new IntPtr(0);
                    gl.DrawElements(gl.PATCHES, 8, gl.UNSIGNED_INT, indices);
                } else {
                    int primitives = prefab.NumberOfElements / 2;
                    var tessellateCapLocation = gl.GetUniformLocation(shader, "endCaps");
                    if (tessellateCapLocation != -1)
                        gl.Uniform1i(tessellateCapLocation, 0);

                    gl.DrawElements(gl.TRIANGLES, primitives, gl.UNSIGNED_INT, IntPtr.Zero);

                    if (tessellateCapLocation != -1)
                        gl.Uniform1i(tessellateCapLocation, 1);

                    IntPtr indices = new IntPtr(primitives * 4);
                    gl.DrawElements(gl.TRIANGLES, primitives, gl.UNSIGNED_INT, indices);
                }
            }
        }

        /// <summary>
        /// Draws one solid or line bond for the style preview, from pointA to pointB, shifted by
        /// offset in the view plane. It returns early when this instance has no prefab for the
        /// chosen detail, as happens when it was built without bond prefabs.
        /// </summary>
        private void DrawSingleCylinder(uint shader, CMBondStyle style, CMUtils.CMColor colorOne, CMUtils.CMColor colorTwo,
                                                CMUtils.CMReflectivity material, SizeF scale, PointF offset, Size previewSize, vec3 pointA, vec3 pointB) {

            int param;
            var identity = mat4.identity();
            // This choice must match the context test in DrawPreviewElements, which picks the
            // index splits.
            CMCylinderDetail detail = IsLineStyle(style) ? CMCylinderDetail.kDetailLevelLine : (gl.ContextVersion == GLContextVersion.Default ? CMCylinderDetail.kDetailLevelPatch : CMCylinderDetail.kDetailLevelCylinder);
            CMGraphicsPrefab prefab = null;
            Prefabs.TryGetValue(detail, out prefab);
            if (prefab == null) return;

            BindAtDetailLevel(detail);

            // Attribute 0 reads tightly packed x, y, z floats from the bound vertex buffer.
            gl.VertexAttribPointer(0, 3, gl.FLOAT, false, 0, IntPtr.Zero);
            gl.EnableVertexAttribArray(0);
            param = gl.GetUniformLocation(shader, "projectionMatrix");

            // The view spans 4 units across, 2 high and 4 deep, so the preview atoms at x = ±1.75
            // fit inside the ±2 width.
            identity = glm.ortho(-2.0f, 2.0f, -1.0f, 1.0f, -2.0f, 2.0f);
            if (param != -1)
                gl.UniformMatrix4fv(param, 1, 0, identity.to_array());

            // This matrix becomes rotationMatrix. The offset translation applies first; for
            // non-wire styles a 0.35-radian turn about y then applies after it, tilting the bond
            // out of the view plane.
            identity = glm.translate(mat4.identity(), new vec3((float)offset.X, (float)offset.Y, 0.0f));

            if (!CMGraphicsBondsManager.IsBondStyleWire(style)) {
                identity = glm.rotate(mat4.identity(), 0.35f, new vec3(0.0f, 1.0f, 0.0f)) * identity;
            }

            // 0.75 by default. Double and triple styles, drawn two or three times at offsets of
            // 0.4 and 0.5 in DrawBondPreview, get 0.175 and 0.15; thin styles get 0.25.
            // DrawBondOutlines uses the same rule.
            float radius = 0.75f;
            if (style == CMBondStyle.kBondStyleDoubleCylinder || style == CMBondStyle.kBondStyleRenderedDoubleCylinder)
                radius = 0.175f;
            else if (style == CMBondStyle.kBondStyleTripleCylinder || style == CMBondStyle.kBondStyleRenderedTripleCylinder)
                radius = 0.15f;
            else if (CMGraphicsBondsManager.IsBondStyleThin(style))
                radius = 0.25f;

            // adjustForLines is true here, so screenSize gets a fifth of the viewport width.
            SetParamsForPreview(shader, radius, identity, colorOne, colorTwo, style, material, pointA, pointB, true);

            DrawPreviewElements(shader, prefab, style);

            gl.BindVertexArray(0);
        }

        /// <summary>
        /// Draws the preview for a style as one or more bonds between the two preview atoms. Sphere
        /// styles draw nothing.
        /// </summary>
        public void DrawBondPreview(uint shader, CMBondStyle style, CMUtils.CMColor colorOne, CMUtils.CMColor colorTwo, CMUtils.CMReflectivity material, Size previewSize) {
            SizeF scaling = new SizeF(1.0f, 1.0f);
            PointF offset = new PointF(0.0f, 0.0f);
            var pointA = kBondPreviewAtomOne;
            var pointB = kBondPreviewAtomTwo;

            switch (style) {
                case CMBondStyle.kBondStyleSegmentedCylinder:
                case CMBondStyle.kBondStyleThinSegmentedCylinder:
                case CMBondStyle.kBondStyleRenderedSegmentedCylinder:
                case CMBondStyle.kBondStyleRenderedThinSegmentedCylinder:
                    // Five segments 0.5 long at a pitch of 0.75. Loop 0 spans x = -1.75 to -1.25
                    // and loop 4 spans 1.25 to 1.75, the same ends as a whole bond, with 0.25 gaps
                    // between segments.
                    for (int loop = 0; loop < 5; loop++) {
                        scaling.Width = 1.0f;
                        scaling.Height = 1.0f;
                        pointA.x = loop * 0.75f - 1.75f;
                        pointB.x = loop * 0.75f - 1.25f;
                        DrawSingleCylinder(shader, style, colorOne, colorTwo, material, scaling, offset, previewSize, pointA, pointB);
                    }
                    break;

                case CMBondStyle.kBondStyleSpheres:
                case CMBondStyle.kBondStyleThinSpheres:
                case CMBondStyle.kBondStyleRenderedSpheres:
                case CMBondStyle.kBondStyleRenderedThinSpheres:
                    break;
            
                case CMBondStyle.kBondStyleDoubleCylinder:
                case CMBondStyle.kBondStyleRenderedDoubleCylinder:
                    // i takes -1 and 1, giving two bonds at y = -0.4 and y = 0.4.
                    for (int i = -1; i < 2; i += 2) {
                        offset.Y = 0.4f * i;
                        DrawSingleCylinder(shader, style, colorOne, colorTwo, material, scaling, offset, previewSize, pointA, pointB);
                    }
                    break;

                case CMBondStyle.kBondStyleTripleCylinder:
                case CMBondStyle.kBondStyleRenderedTripleCylinder:
                    // Three bonds at y = -0.5, 0 and 0.5.
                    for (int i = -1; i < 2; i++) {
                        offset.Y = i * 0.5f;
                        DrawSingleCylinder(shader, style, colorOne, colorTwo, material, scaling, offset, previewSize, pointA, pointB);
                    }
                    break;

                // These three line styles draw one bond. The dual- and multi-band line styles fall
                // to the default case.
                case CMBondStyle.kBondStyleLine:
                case CMBondStyle.kBondStyleDashedLine:
                case CMBondStyle.kBondStyleDottedLine:
                    scaling.Height = 0.5f;
                    scaling.Width = 0.5f;
                    DrawSingleCylinder(shader, style, colorOne, colorTwo, material, scaling, offset, previewSize, pointA, pointB);
                    break;

                // Every other style draws a single bond.
                default:
                    scaling.Height = 1.5f;
                    DrawSingleCylinder(shader, style, colorOne, colorTwo, material, scaling, offset, previewSize, pointA, pointB);
                    break;
            }
        }

        /// <summary>
        /// Draws a wire outline of a bond: the two side lines, extra side pairs for the striated
        /// style, then bandCount rings along the bond. The ring prefab is read by indexer, so the
        /// outline prefabs must exist. Uniform locations are not checked, and GL ignores writes to
        /// location -1.
        /// </summary>
        public void DrawBondOutlines(uint shader, CMBondStyle style, float verticalOffset, float horizontalOffset) {
            var screenLocation = gl.GetUniformLocation(shader, "projectionMatrix");
            var transformLocation = gl.GetUniformLocation(shader, "transformMatrix");
            var radiusLocation = gl.GetUniformLocation(shader, "bondRadius");
            var lengthLocation = gl.GetUniformLocation(shader, "bondLength");
            var screenSizeLocation = gl.GetUniformLocation(shader, "screenSize");
            var widthLocation = gl.GetUniformLocation(shader, "lineWidth");
            // This binds the four side points, drawn below as two lines.
            BindAtDetailLevel(CMCylinderDetail.kDetailLevelOutlineSide);
            gl.VertexAttribPointer(0, 3, gl.FLOAT, false, 0, IntPtr.Zero);
            gl.EnableVertexAttribArray(0);
            var ortho = glm.ortho(-2.0f, 2.0f, -1.0f, 1.0f, -2.0f, 2.0f);
            gl.UniformMatrix4fv(screenLocation, 1, 0, ortho.to_array());
            float radius = 0.75f;
            if (style == CMBondStyle.kBondStyleDoubleCylinder || style == CMBondStyle.kBondStyleRenderedDoubleCylinder)
                radius = 0.175f;
            else if (style == CMBondStyle.kBondStyleTripleCylinder || style == CMBondStyle.kBondStyleRenderedTripleCylinder)
                radius = 0.15f;
            else if (CMGraphicsBondsManager.IsBondStyleThin(style))
                radius = 0.25f;
            // The outline geometry runs along y. A quarter turn about z lays it along x like the
            // preview bond; the 0.35-radian tilt about y and the offset translation follow.
            var rotationMatrix = glm.rotate(mat4.identity(), 1.5707964f, new vec3(0.0f, 0.0f, 1.0f));
            rotationMatrix = glm.rotate(mat4.identity(), 0.35f, new vec3(0.0f, 1.0f, 0.0f)) * rotationMatrix;
            rotationMatrix = glm.translate(mat4.identity(), new vec3(horizontalOffset, verticalOffset, 0.0f)) * rotationMatrix;
            gl.UniformMatrix4fv(transformLocation, 1, 0, rotationMatrix.to_array());
            // Half-length: 0.25 for the two segmented styles, 1.75 otherwise, matching the preview
            // atoms at ±1.75.
            var length = style == CMBondStyle.kBondStyleThinSegmentedCylinder || style == CMBondStyle.kBondStyleSegmentedCylinder ? 0.25f : 1.75f;
            gl.Uniform1f(radiusLocation, radius);
            gl.Uniform1f(lengthLocation, length);
            gl.Uniform2f(screenSizeLocation, CMGraphicsEngine.kBondPreviewSize.Width, CMGraphicsEngine.kBondPreviewSize.Height);
            gl.Uniform1f(widthLocation, 5.0f);
            // The two side lines, with lineWidth 5.
            gl.DrawArrays(gl.LINES, 0, 4);
            // The striated style adds three more side pairs, turned about the bond's own axis by
            // π/3, π/2 and 2π/3. The extra turn multiplies on the right, so it acts before the
            // quarter turn, while the outline still runs along y.
            if (style == CMBondStyle.kBondStyleStriatedCylinder) {
                var nrotate = rotationMatrix * glm.rotate(mat4.identity(), 1.0471976f, new vec3(0.0f, 1.0f, 0.0f));
                gl.UniformMatrix4fv(transformLocation, 1, 0, nrotate.to_array());
                gl.DrawArrays(gl.LINES, 0, 4);
                nrotate = rotationMatrix * glm.rotate(mat4.identity(), 1.5707964f, new vec3(0.0f, 1.0f, 0.0f));
                gl.UniformMatrix4fv(transformLocation, 1, 0, nrotate.to_array());
                gl.DrawArrays(gl.LINES, 0, 4);
                nrotate = rotationMatrix * glm.rotate(mat4.identity(), 2.0943952f, new vec3(0.0f, 1.0f, 0.0f));
                gl.UniformMatrix4fv(transformLocation, 1, 0, nrotate.to_array());
                gl.DrawArrays(gl.LINES, 0, 4);
            }
            // Rings are spaced evenly from +length down to −length. With 2 bands they sit at the
            // two ends, with 3 one more sits in the middle, and with 10 at the full length the gap
            // is 3.5 / 9 ≈ 0.39.
            int bandCount;
            switch (style) {
                case CMBondStyle.kBondStyleDualBandCylinder:
                case CMBondStyle.kBondStyleThinDualBandCylinder:
                    bandCount = 3;
                    break;
                case CMBondStyle.kBondStyleMultiBandCylinder:
                case CMBondStyle.kBondStyleThinMultiBandCylinder:
                    bandCount = 10;
                    break;
                default:
                    bandCount = 2;
                    break;
            }
            var z = length;
            var gap = 2 * length / (bandCount - 1);
            var prefab = Prefabs[CMCylinderDetail.kDetailLevelOutlineRing];
            BindAtDetailLevel(CMCylinderDetail.kDetailLevelOutlineRing);
            gl.VertexAttribPointer(0, 3, gl.FLOAT, false, 0, IntPtr.Zero);
            gl.EnableVertexAttribArray(0);
            // Here the ring's 35 points are drawn as a LINE_LOOP with lineWidth 3, not with
            // adjacency as in Draw.
            gl.Uniform1f(widthLocation, 3.0f);
            for (int j = 0; j < bandCount; j++) {
                // z moves each ring along y, the outline's axis before rotation.
                var nrotate = rotationMatrix * glm.translate(mat4.identity(), new vec3(0.0f, z, 0.0f));
                gl.UniformMatrix4fv(transformLocation, 1, 0, nrotate.to_array());
                gl.DrawArrays(gl.LINE_LOOP, 0, prefab.NumberOfElements);
                z -= gap;
            }
        }

        /// <summary>
        /// Sets every uniform and constant vertex attribute a preview bond reads, checking each
        /// location so that names a shader lacks are skipped. The attributes are set with
        /// glVertexAttrib calls. These give one value to all vertices while that attribute's array
        /// is disabled, and they persist until rewritten, so DrawPolyPreviewBonds can change only
        /// the far end between draws.
        /// </summary>
        private void SetParamsForPreview(uint shader, float radius, mat4 rotationMatrix, CMUtils.CMColor colorOne, CMUtils.CMColor colorTwo, CMBondStyle style, 
                                                CMUtils.CMReflectivity material, vec3 pointA, vec3 pointB, bool adjustForLines) {
            int param = gl.GetUniformLocation(shader, "structureCentre");
            if (param != -1)
                gl.Uniform4f(param, 0, 0, 0, 0);
            param = gl.GetUniformLocation(shader, "orientationMatrix");
            if (param != -1)
                gl.UniformMatrix4fv(param, 1, 0, mat4.identity().to_array());
            param = gl.GetUniformLocation(shader, "rotationMatrix");
            if (param != -1)
                gl.UniformMatrix4fv(param, 1, 0, rotationMatrix.to_array());
            param = gl.GetUniformLocation(shader, "isTransparent");
            if (param != -1)
                gl.Uniform1i(param, 0);
            param = gl.GetUniformLocation(shader, "bondRadius");
            if (param != -1)
                gl.Uniform1f(param, radius);
            param = gl.GetUniformLocation(shader, "bondRadiusSquared");
            if (param != -1)
                gl.Uniform1f(param, radius * radius);
            param = gl.GetUniformLocation(shader, "atomScale");
            if (param != -1)
                gl.Uniform1f(param, 0);
            // Starts at 0; the draws in DrawPreviewElements switch it to 1 for the end parts.
            param = gl.GetUniformLocation(shader, "endCaps");
            if (param != -1)
                gl.Uniform1i(param, 0);
            param = gl.GetUniformLocation(shader, "bondMaterial");
            // Ambient, diffuse and specular go to x, y and z, and the focus to w.
            if (param != -1)
                gl.Uniform4f(param, (float)material.Ambient, (float)material.Diffuse, (float)material.Specular, material.Focus);
            param = gl.GetUniformLocation(shader, "lightPositions");
            if (param != -1)
                gl.Uniform4f(param, -0.0125f, 0.0f, 1.0f, 1.0f);
            param = gl.GetUniformLocation(shader, "lightEnabled");
            // Only the first of four lights is on.
            if (param != -1) {
                int[] lightEnabled = { 1, 0, 0, 0 };
                gl.Uniform1iv(param, 4, lightEnabled);
            }
            param = gl.GetUniformLocation(shader, "ambientIntensity");
            if (param != -1)
                gl.Uniform1f(param, 1.0f);
            param = gl.GetUniformLocation(shader, "modelType");
            if (param != -1)
                gl.Uniform1i(param, 5);
            param = gl.GetUniformLocation(shader, "isDepthFading");
            if (param != -1)
                gl.Uniform1i(param, 0);
            param = gl.GetUniformLocation(shader, "bondThinRadius");
            if (param != -1)
                gl.Uniform1f(param, 0.3f);
            param = gl.GetUniformLocation(shader, "minimumRadius");
            if (param != -1)
                gl.Uniform1f(param, 0);
            int[] viewportSize = new int[4];
            param = gl.GetUniformLocation(shader, "bondRotation");
            if (param != -1)
                gl.Uniform2f(param, 0, 0);
            param = gl.GetUniformLocation(shader, "hollowColor");
            if (param != -1)
                gl.Uniform4f(param, 1.0f, 1.0f, 1.0f, 1.0f);
            // The viewport comes back as x, y, width and height, so width and height are indices 2
            // and 3.
            gl.GetIntegerv(gl.VIEWPORT, viewportSize);
            param = gl.GetUniformLocation(shader, "screenSize");
            if (param != -1) {
                // With adjustForLines the width is cut to a fifth by integer division, so a 500 ×
                // 100 viewport reports 100 × 100.
                if (adjustForLines)
                    viewportSize[2] /= 5;

                gl.Uniform2f(param, viewportSize[2], viewportSize[3]);
            }

            // In the default context the bond is given by its midpoint, with z always 0, and its
            // length. The preview atoms at x = ±1.75 give a midpoint of (0, 0, 0) and a length of
            // 3.5.
            if (gl.ContextVersion == GLContextVersion.Default) {
                param = gl.GetAttribLocation(shader, "vBondPosition");
                if (param != -1)
                    gl.VertexAttrib3f((uint)param, (float)(pointA.x + pointB.x) / 2.0f, (float)(pointA.y + pointB.y) / 2.0f, 0.0f);

                param = gl.GetAttribLocation(shader, "vBondLength");
                if (param != -1) {
                    var length = glm.length(pointA - pointB);
                    gl.VertexAttrib1f((uint)param, length);
                }

                param = gl.GetAttribLocation(shader, "vDepthFadingStyle");
                if (param != -1)
                    gl.VertexAttrib2f((uint)param, 0, 0);
            } else {
                param = 1;
                gl.VertexAttrib3fv((uint)param, pointA.to_array());
                param = 2;
                gl.VertexAttrib3fv((uint)param, pointB.to_array());
                param = 10;
                gl.VertexAttrib1f((uint)param, 1.0f);
                param = 9;
                gl.VertexAttrib2f((uint)param, 0, 0);
                param = 4;
                gl.VertexAttrib3f((uint)param, 0.0f, 0.0f, 0.0f);
            }
            // The bond shaders of both contexts read the two ends and the fading alpha by name;
            // these follow the fixed slots above so they win over them.
            param = gl.GetAttribLocation(shader, "vAtomOnePosition");
            if (param != -1)
                gl.VertexAttrib3fv((uint)param, pointA.to_array());
            param = gl.GetAttribLocation(shader, "vAtomTwoPosition");
            if (param != -1)
                gl.VertexAttrib3fv((uint)param, pointB.to_array());
            param = gl.GetAttribLocation(shader, "vDepthFadingAlpha");
            if (param != -1)
                gl.VertexAttrib2f((uint)param, 1, 1);
            param = gl.GetAttribLocation(shader, "vBondRadius");
            if (param != -1)
                gl.VertexAttrib1f((uint)param, radius);
            param = gl.GetAttribLocation(shader, "vBondColorOne");
            if (param != -1)
                gl.VertexAttrib4f((uint)param, (float)colorOne.Red, (float)colorOne.Green, (float)colorOne.Blue, 1.0f);
            param = gl.GetAttribLocation(shader, "vBondColorTwo");
            if (param != -1)
                gl.VertexAttrib4f((uint)param, (float)colorTwo.Red, (float)colorTwo.Green, (float)colorTwo.Blue, 1.0f);
            param = gl.GetAttribLocation(shader, "vBondStyle");
            // VertexAttribI2i keeps the style an integer rather than converting it to float.
            if (param != -1)
                gl.VertexAttribI2i((uint)param, (int)style, 0);
            param = gl.GetAttribLocation(shader, "vBondOffset");
            if (param != -1)
                gl.VertexAttrib2f((uint)param, 0.0f, 0.5f);
            param = gl.GetAttribLocation(shader, "vOffsets");
            if (param != -1)
                gl.VertexAttrib2f((uint)param, 0.0f, 0.5f);
            param = gl.GetAttribLocation(shader, "vBondingPlane");
            if (param != -1)
                gl.VertexAttrib3f((uint)param, 0, 0.0f, 0.0f);
            // The rotation maps the up axis onto the direction from pointA to pointB. For the
            // preview atoms, A − B normalises to (-1, 0, 0), its cross product with up is (0, 0,
            // 1) and acos(0) is π/2, so the matrix turns 3π/2 about z and sends (0, 1, 0) to (1,
            // 0, 0). When the bond runs along y the cross product is zero and identity is kept.
            // The 16 floats fill four consecutive slots from param, four each.
            param = gl.GetAttribLocation(shader, "vBondRotationMatrix");
            if (param != -1) {
                var difference = pointA - pointB;
                difference = glm.normalize(difference);
                var cross = glm.cross(kVectorUp, difference);
                var angle = difference.y;
                angle = (float)Math.Acos(angle);
                var rotation = mat4.identity();
                if (glm.length(cross) > 0) {
                    rotation = glm.rotate(rotation, 3.1415927f + angle, cross);
                }
                var strip = rotation.to_array();
                for (int offset = 0; offset < 4; offset++)
                    gl.VertexAttrib4f((uint)(param + offset), strip[offset * 4], strip[offset * 4 + 1], strip[offset * 4 + 2], strip[offset * 4 + 3]);
            }

            // lineWidth is 20 for every preview that goes through here.
            param = gl.GetUniformLocation(shader, "lineWidth");
            if (param != -1)
                gl.Uniform1f(param, 20.0f);
        }

        /// <summary>
        /// kVectorPolyOrigin is the fixed near end of the four preview bonds, equal to pointA in
        /// DrawPolyPreviewBonds. kCentralAtomPosition is the point from which the default context
        /// measures length and centre.
        /// </summary>
        static vec3 kVectorPolyOrigin = new vec3(0.4f, 0.0f, 0.0f);
        static vec3 kCentralAtomPosition = new vec3(0.1f, -0.4f, 0.0f);

        /// <summary>
        /// Draws four thin bonds from (0.4, 0, 0). Shared parameters are set once, with radius
        /// 0.125 and no line adjustment. Before each DrawPreviewElements call,
        /// UpdateBondAtomTwoPosition moves only the far end.
        /// </summary>
        public void DrawPolyPreviewBonds(uint shader, CMBondStyle style, CMUtils.CMColor colorOne, CMUtils.CMColor colorTwo, CMUtils.CMReflectivity material, Size previewSize) {
            // The vertex attribute here is found by the name prefab rather than fixed at slot 0,
            // and its pointer is set only when the shader declares it.
            int param = gl.GetAttribLocation(shader, "prefab");
            CMCylinderDetail detail = IsLineStyle(style) ? CMCylinderDetail.kDetailLevelLine : (gl.ContextVersion == GLContextVersion.Default ? CMCylinderDetail.kDetailLevelPatch : CMCylinderDetail.kDetailLevelCylinder);
            var prefab = Prefabs[detail];

            BindAtDetailLevel(detail);

            if (param != -1) {
                gl.VertexAttribPointer((uint)param, 3, gl.FLOAT, false, 0, IntPtr.Zero);
                gl.EnableVertexAttribArray((uint)param);
            }

            gl.BindBuffer(gl.ELEMENT_ARRAY_BUFFER, prefab.ElementBuffer);

            mat4 identity = mat4.identity();
            gl.PatchParameteri(gl.PATCH_VERTICES, 4);

            param = gl.GetUniformLocation(shader, "projectionMatrix");
            // Units stay square for any preview shape: the shorter side spans -2 to 2 and the
            // longer grows by the aspect ratio. A 200 × 100 preview gives x from -4 to 4 and y
            // from -2 to 2; 100 × 200 gives x ±2 and y ±4.
            var ratio = previewSize.Width / (float)previewSize.Height;
            if (previewSize.Width > previewSize.Height) {
                identity = glm.ortho(-2.0f * ratio, 2.0f * ratio, -2.0f, 2.0f, -2.0f, 2.0f);
            } else {
                identity = glm.ortho(-2.0f, 2.0f, -2.0f / ratio, 2.0f / ratio, -2.0f, 2.0f);
            }
            gl.UniformMatrix4fv(param, 1, 0, identity.to_array());
            identity = mat4.identity();

            // pointB is only a starting value; each draw below replaces the far end.
            vec3 pointA = new vec3(0.4f, 0.0f, 0.0f);
            vec3 pointB = new vec3(1.0f, 0.0f, 0.0f);

            SetParamsForPreview(shader, 0.125f, identity, colorOne, colorTwo, style, material, pointA, pointB, false);

            // Each call rewrites the far-end attributes, and constant attributes keep their values
            // through the draw that follows.
            UpdateBondAtomTwoPosition( new vec3(0.4f, 1.6f, 0.0f), shader);

            DrawPreviewElements(shader, prefab, style);

            UpdateBondAtomTwoPosition(new vec3(-1.6f, -1.0f, -0.7f), shader);

            DrawPreviewElements(shader, prefab, style);

            UpdateBondAtomTwoPosition(new vec3(1.7f, -0.7f, -1.5f), shader);

            DrawPreviewElements(shader, prefab, style);

            UpdateBondAtomTwoPosition(new vec3(1.2f, -1.6f, 0.9f), shader);

            DrawPreviewElements(shader, prefab, style);
        }

        /// <summary>
        /// Points the current preview bond at position. The rotation (one row a slot), length and
        /// centre go to the attributes of those names when the shader has them, as in
        /// SetParamsForPreview; the far end goes to vAtomTwoPosition, which the bond shaders read.
        /// </summary>
        private void UpdateBondAtomTwoPosition(vec3 position, uint shader) {
            // difference runs from the new end back to the shared origin, as pointA − pointB does
            // in SetParamsForPreview, so the same rotation rule applies. For (0.4, 1.6, 0) it
            // normalises to (0, -1, 0), the cross product with up is zero, and the identity is
            // kept.
            var difference = kVectorPolyOrigin - position;
            difference = glm.normalize(difference);
            var cross = glm.cross(kVectorUp, difference);
            var angle = difference.y;
            angle = (float)Math.Acos(angle);
            var rotation = mat4.identity();
            if (glm.length(cross) > 0) {
                rotation = glm.rotate(rotation, 3.1415927f + angle, cross);
            }
            int param = gl.GetAttribLocation(shader, "vBondRotationMatrix");
            // The loop stops at once if the attribute is missing. Otherwise slots param to param +
            // 3 each take rotation[offset, 0] to rotation[offset, 3].
            for (int offset = 0; param != -1 && offset < 4; offset++) {
                gl.VertexAttrib4f((uint)(param + offset), rotation[offset, 0], rotation[offset, 1], rotation[offset, 2], rotation[offset, 3]);
            }

            if (gl.ContextVersion == GLContextVersion.Default) {
                // The default context also takes a length and a centre, both measured from the
                // central atom position.
                vec3 lengthVector = position - kCentralAtomPosition;
                param = gl.GetAttribLocation(shader, "vBondLength");
                if (param != -1)
                    gl.VertexAttrib1f((uint)param, glm.length(lengthVector));

                // For (0.4, 1.6, 0), lengthVector is (0.3, 2.0, 0), so the length is about 2.02,
                // and central is (0.1, -0.4, 0) + (0.2, 0.8, 0) = (0.3, 0.4, 0).
                var central = kCentralAtomPosition + position * 0.5f;
                param = gl.GetAttribLocation(shader, "vBondPosition");
                if (param != -1)
                    gl.VertexAttrib4f((uint)param, central.x, central.y, central.z, 1.0f);

                param = gl.GetAttribLocation(shader, "vAtomTwoPosition");
                if (param != -1)
                    gl.VertexAttrib3f((uint)param, position.x, position.y, position.z);
            } else {
                // Slot 2 is the fixed far-end slot SetParamsForPreview writes in this context.
                // Slot 1 and vAtomOnePosition keep the origin set there.
                gl.VertexAttrib3f(2, position.x, position.y, position.z);
            }
        }
    }
}
