/*
 * Builds an arrow mesh that points along +y and uploads it once to GPU buffers. The mesh is a
 * unit-radius cylinder from y=-1 to y=1, a flat ring of radius 3 at y=1 and an apex at (0,7,0).
 * The constructor takes its engine from CMGraphicsEngine.BusyGraphicsEngine, so that must be set
 * before construction. BufferForShader later rebinds the vertex array and buffers, and points
 * attribute 0 at packed xyz floats.
 */
using System;
using GlmNet;

namespace AlreDor.CMGraphics
{
    class CMGraphicsVector
    {
        public uint VertexArray { get; private set; }
        private uint VertexBuffer;
        private uint ElementBuffer;
        /// <summary>
        /// Index counts of the three parts, stored in buffer order: shaft first, then base fans,
        /// then head cone. For 32 they are 192, 270 and 96 of 558.
        /// </summary>
        public int ShaftElements { get; set; }
        public int HeadElements { get; set; }
        public int BaseElements { get; set; }
        public const int kVectorDetailLevel = 32;
        private CMGraphicsEngine Creator;

        public CMGraphicsVector(int detailLevel)
        {
            Creator = CMGraphicsEngine.BusyGraphicsEngine;
            GenerateAtDetail(detailLevel);
        }

        private void GenerateAtDetail(int detailLevel)
        {
            uint i = 0;
            uint[] vaoArray = new uint[1];
            Creator.GenVertexArrays(1, vaoArray);
            VertexArray = vaoArray[0];
            gl.BindVertexArray(VertexArray);

            // Three rings of detailLevel points plus the apex, so 32 gives 97 vertices.
            int vertexCount = detailLevel * 3 + 1;
            float[] vertices = new float[vertexCount * 3];
            // Shaft 6n, plus three fans of n-2 triangles (9(n-2)), plus cone 3n gives 18n-18
            // indices. A detailLevel below 2 leaves too few slots, and the shaft loop then throws.
            int elementCount = 3 * (6 * detailLevel - 6);
            uint[] elements = new uint[elementCount];

            float theta = (float)0.0;
            float thetaIncrement = 2 * (float)Math.PI / detailLevel;

            int setOffset = detailLevel * 3;
            // Both rings use the same angle, so vertex i and vertex i+detailLevel lie directly
            // above each other, which the shaft quads rely on.
            for (i = 0; i < detailLevel; i++)
            {
                vertices[i * 3] = (float)Math.Cos(theta);
                vertices[i * 3 + 1] = (float)1.0;
                vertices[i * 3 + 2] = (float)Math.Sin(theta);
                vertices[setOffset + i * 3] = vertices[i * 3];
                vertices[setOffset + i * 3 + 1] = (float)-1.0;
                vertices[setOffset + i * 3 + 2] = vertices[i * 3 + 2];
                theta += thetaIncrement;
            }

            setOffset = 2 * detailLevel * 3;
            theta = (float)0.0;
            for (i = 0; i < detailLevel; i++)
            {
                vertices[setOffset + i * 3] = (float)Math.Cos(theta) * 3;
                vertices[setOffset + i * 3 + 1] = (float)1.0;
                vertices[setOffset + i * 3 + 2] = (float)Math.Sin(theta) * 3;
                theta += thetaIncrement;
            }

            setOffset = 3 * detailLevel * 3;
            vertices[setOffset] = 0;
            vertices[setOffset + 1] = 7;
            vertices[setOffset + 2] = 0;

            for (i = 0; i < detailLevel; i++)
            {
                // Two triangles per side join the y=1 ring to the y=-1 ring, and the modulo wraps
                // the last side back to vertex 0. With 32, i=31 uses vertices 31, 0, 63 and 32.
                elements[i * 6] = (uint)(i + detailLevel);
                elements[i * 6 + 1] = i;
                elements[i * 6 + 2] = (i + 1) % (uint)detailLevel;
                elements[i * 6 + 3] = (uint)(i + detailLevel);
                elements[i * 6 + 4] = (i + 1) % (uint)detailLevel;
                elements[i * 6 + 5] = (i + 1) % (uint)detailLevel + (uint)detailLevel;
            }
            ShaftElements = 6 * detailLevel;

            // A ring of n points fills as a fan of n-2 triangles from its first point. The fan for
            // the y=-1 ring is written after the y=1 fan, at roundsOffset.
            int baseRounds = detailLevel - 2;
            int setStart = 3 * 2 * detailLevel;
            uint roundsOffset = (uint)(setStart + baseRounds * 3);
            for (i = 0; i < baseRounds; i++)
            {
                elements[setStart + i * 3] = 0;
                elements[setStart + i * 3 + 1] = i + 1;
                elements[setStart + i * 3 + 2] = i + 2;
                elements[roundsOffset + i * 3] = (uint)detailLevel;
                elements[roundsOffset + i * 3 + 1] = (uint)detailLevel + i + 1;
                elements[roundsOffset + i * 3 + 2] = (uint)detailLevel + i + 2;
            }
            // Counts both cylinder fans plus the wide ring's fan, which is written directly after
            // them.
            BaseElements = 9 * baseRounds;

            setStart = (detailLevel + baseRounds) * 3 * 2;
            var ceiling = detailLevel * 2;
            for (i = 0; i < baseRounds; i++)
            {
                elements[setStart + i * 3] = (uint)ceiling;
                elements[setStart + i * 3 + 1] = (uint)ceiling + i + 1;
                elements[setStart + i * 3 + 2] = (uint)ceiling + i + 2;
            }
            setStart += (baseRounds * 3);
            for (i = 0; i < detailLevel; i++)
            {
                // Each cone triangle joins neighbouring wide-ring points to the apex at index
                // 3*detailLevel. Adding detailLevel before the modulo still yields (i+1) mod
                // detailLevel.
                elements[setStart + i * 3] = (uint)(detailLevel + i + 1) % (uint)detailLevel + (uint)ceiling;
                elements[setStart + i * 3 + 1] = (uint)ceiling + i;
                elements[setStart + i * 3 + 2] = (uint)detailLevel * 3;
            }
            HeadElements = 3 * detailLevel;

            uint[] buffers = new uint[2];
            Creator.GenBuffers(2, buffers);
            VertexBuffer = buffers[0];
            ElementBuffer = buffers[1];

            gl.BindBuffer(gl.GL_ARRAY_BUFFER, VertexBuffer);
            gl.BufferData(gl.GL_ARRAY_BUFFER, sizeof(float) * vertexCount * 3, vertices, gl.GL_STATIC_DRAW);

            // Binding the element buffer while the vertex array is bound stores it in that array's
            // state.
            gl.BindBuffer(gl.GL_ELEMENT_ARRAY_BUFFER, ElementBuffer);
            gl.BufferData(gl.GL_ELEMENT_ARRAY_BUFFER, sizeof(uint) * elementCount, elements, gl.GL_STATIC_DRAW);
        }

        public void BufferForShader(uint shader)
        {
            gl.BindVertexArray(VertexArray);
            gl.BindBuffer(gl.GL_ARRAY_BUFFER, VertexBuffer);
            // Attribute 0 reads three floats per vertex, and stride 0 means they are tightly
            // packed.
            gl.VertexAttribPointer(0, 3, gl.GL_FLOAT, false, 0, IntPtr.Zero);
            gl.EnableVertexAttribArray(0);
            gl.BindBuffer(gl.GL_ELEMENT_ARRAY_BUFFER, ElementBuffer);
        }
    }
}
