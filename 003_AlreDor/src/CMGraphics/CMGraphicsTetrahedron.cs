/*
 * Builds a tetrahedron in GL buffers and draws it with a fixed pose, one light and the caller's
 * colour, style and material. The constructor lays out four faces, each as its three corners plus
 * its centroid. It computes one flat normal per face and uploads positions, normals, indices and
 * per-face vertex offsets. Positions and offsets are also exposed as buffer textures.
 * DrawTetrahedron rebinds that state, fills the shader's uniforms and constant attributes, and
 * draws all 36 indices, borrowing two texture units from the engine for the call.
 */
using System;
using CMUtils;
using System.Drawing;
using AlreDor.Model;

namespace AlreDor.CMGraphics
{
    public class CMGraphicsTetrahedron
    {
        /// <summary>
        /// GL object names, all created in the constructor and reused by every DrawTetrahedron
        /// call.
        /// </summary>
        private UInt32 VertexArray;
        private UInt32 VertexBuffer;
        private UInt32 NormalBuffer;
        private UInt32 ElementBuffer;
        private UInt32 OffsetsBuffer;
        private UInt32 VertexBufferTexture;
        private UInt32 OffsetBufferTexture;

        /// <summary>
        /// Engine that was busy when this object was built; the constructor generates its vertex
        /// array, buffers and textures through it.
        /// </summary>
        private CMGraphicsEngine Creator;

        public CMGraphicsTetrahedron()
        {
            Creator = CMGraphicsEngine.BusyGraphicsEngine;

            // Sixteen vertices in four groups of four, one group per face: three corners, then
            // their centroid. For example, (-1,1,-1), (1,1,1) and (-1,-1,1) average to (-1/3, 1/3,
            // 1/3).
            float[] vertices = new float[] {
                -1f,  1f, -1f,     1f,  1f,  1f,    -1f, -1f,  1f,
                -0.333f,  0.333f,  0.333f,  -1f,  1f, -1f,     1f,  1f, 1f,
                1f, -1f, -1f,     0.333f,  0.333f, -0.333f,     -1f,  1f, -1f,
                -1f, -1f,  1f,     1f, -1f, -1f,     -0.333f, -0.333f, -0.333f,
                1f,  1f,  1f,    -1f, -1f,  1f,      1f, -1f, -1f,
                0.333f, -0.333f,  0.333f
            };

            // Each face is a fan of three triangles meeting at its centroid, which is vertex 3, 7,
            // 11 or 15. That gives 4 faces × 3 triangles × 3 indices = 36.
            uint[] indices = new uint[] {
                0, 1, 3, 1, 2, 3, 2, 0, 3, 5, 4, 7, 6, 5,
                7, 4, 6, 7, 8, 9, 11, 9, 10, 11, 10, 8, 11,
                13, 12, 15, 14, 13, 15, 12, 14, 15
            };

            float[] normals = new float[48];

            // One flat normal per face, taken from its first three vertices and copied to all four
            // of that face's vertices. For face 0, (2,0,2) × (2,2,0) = (-4,4,4), which normalizes
            // to about (-0.577, 0.577, 0.577) and points the same way as that face's centroid.
            for (int i = 0; i < 4; i++)
            {
                int index = i * 12;
                GlmNet.vec3 v0 = new GlmNet.vec3(vertices[index], vertices[index + 1], vertices[index + 2]);
                index += 3;
                GlmNet.vec3 v1 = new GlmNet.vec3(vertices[index], vertices[index + 1], vertices[index + 2]);
                index += 3;
                GlmNet.vec3 v2 = new GlmNet.vec3(vertices[index], vertices[index + 1], vertices[index + 2]);

                GlmNet.vec3 normal = GlmNet.glm.cross(v1 - v0, v1 - v2);
                normal = GlmNet.glm.normalize(normal);

                for (int j = 0; j < 4; j++)
                {
                    Array.Copy(normal.to_array(), 0, normals, i * 12 + j * 3, 3);
                }
            }

            // Start of each face's vertices in steps of four, with a final entry marking the end
            // of the last face.
            int[] tetOffset = new int[] { 0, 4, 8, 12, 16 };

            uint[] glArrayName = new UInt32[1];
            Creator.GenVertexArrays(1, glArrayName);
            VertexArray = glArrayName[0];
            // The vertex array is bound before the element buffer, so the element binding below is
            // stored in this vertex array.
            gl.BindVertexArray(VertexArray);

            uint[] names = new UInt32[4];
            Creator.GenBuffers(4, names);
            VertexBuffer = names[0];
            NormalBuffer = names[1];
            ElementBuffer = names[2];
            OffsetsBuffer = names[3];

            gl.BindBuffer(gl.ARRAY_BUFFER, VertexBuffer);
            gl.BufferData(gl.ARRAY_BUFFER, sizeof(float) * vertices.Length, vertices, gl.STATIC_DRAW);
            gl.BindBuffer(gl.ARRAY_BUFFER, NormalBuffer);
            gl.BufferData(gl.ARRAY_BUFFER, sizeof(float) * normals.Length, normals, gl.STATIC_DRAW);
            gl.BindBuffer(gl.ELEMENT_ARRAY_BUFFER, ElementBuffer);
            gl.BufferData(gl.ELEMENT_ARRAY_BUFFER, sizeof(uint) * indices.Length, indices, gl.STATIC_DRAW);

            uint[] glTextureName = new uint[2];
            Creator.GenTextures(2, glTextureName);
            VertexBufferTexture = glTextureName[0];
            OffsetBufferTexture = glTextureName[1];

            gl.BindTexture(gl.TEXTURE_BUFFER, VertexBufferTexture);
            // Lets the shader fetch positions from the same vertex buffer as RGB float texels
            // through the faceVertices sampler.
            gl.TexBuffer(gl.TEXTURE_BUFFER, gl.RGB32F, VertexBuffer);

            gl.BindTexture(gl.TEXTURE_BUFFER, OffsetBufferTexture);
            gl.BindBuffer(gl.ARRAY_BUFFER, OffsetsBuffer);
            gl.BufferData(gl.ARRAY_BUFFER, sizeof(int) * tetOffset.Length, tetOffset, gl.STATIC_DRAW);
            gl.TexBuffer(gl.TEXTURE_BUFFER, gl.R32F, OffsetsBuffer);
        }

        public void DrawTetrahedron(CMGraphicsEngine graphicsEngine,
            CMPolyStyle style,
            CMColor color,
            CMReflectivity material,
            UInt32 shader,
            Size previewSize)
        {
            gl.BindVertexArray(VertexArray);

            gl.BindBuffer(gl.ARRAY_BUFFER, VertexBuffer);
            // Attribute 0 takes positions and attribute 1 takes normals, both three floats per
            // vertex, tightly packed.
            gl.VertexAttribPointer(0, 3, gl.FLOAT, false, 0, IntPtr.Zero);
            gl.EnableVertexAttribArray(0);

            gl.BindBuffer(gl.ARRAY_BUFFER, NormalBuffer);
            gl.VertexAttribPointer(1, 3, gl.FLOAT, false, 0, IntPtr.Zero);
            gl.EnableVertexAttribArray(1);

            gl.BindBuffer(gl.ELEMENT_ARRAY_BUFFER, ElementBuffer);

            int location = gl.GetAttribLocation(shader, "color");
            // With the array disabled, the constant value set next applies to every vertex.
            gl.DisableVertexAttribArray((uint)location);
            gl.VertexAttrib4f((uint)location, (float)color.Red, (float)color.Green, (float)color.Blue, (float)color.Alpha);

            GlmNet.mat4 modelViewMatrix = GlmNet.mat4.identity();

            location = gl.GetAttribLocation(shader, "selected");
            // The cast to uint only happens when the shader has this attribute.
            if (location != -1)
                gl.VertexAttrib1f((uint)location, 0);

            location = gl.GetUniformLocation(shader, "polyStyle");
            gl.Uniform2i(location, 0, (int)style);

            // About 54.7°. Rotating by minus this about (1,0,-1) turns the corner at (1,1,1) onto
            // the +Y axis before the fixed turns, shift and scale. Each later step is multiplied
            // on the left, so it applies after the earlier ones.
            float angle = (float)Math.Acos(1 / Math.Sqrt(3));
            modelViewMatrix = GlmNet.glm.rotate(GlmNet.mat4.identity(), -angle, new GlmNet.vec3(1, 0, -1));
            modelViewMatrix =  GlmNet.glm.rotate(GlmNet.mat4.identity(), (float)(35.0 * Math.PI / 180.0), new GlmNet.vec3(0, 1.0f, 0)) * modelViewMatrix;
            modelViewMatrix =  GlmNet.glm.rotate(GlmNet.mat4.identity(), (float)(15.0 * Math.PI / 180.0), new GlmNet.vec3(1.0f, 0, 0)) * modelViewMatrix;
            modelViewMatrix =  GlmNet.glm.translate(GlmNet.mat4.identity(), new GlmNet.vec3(0.3f, -0.4f, 0)) * modelViewMatrix;
            modelViewMatrix =  GlmNet.glm.scale(GlmNet.mat4.identity(), new GlmNet.vec3(1.3f, -1.3f, 1.3f)) * modelViewMatrix;

            location = gl.GetUniformLocation(shader, "rotationMatrix");
            gl.UniformMatrix4fv(location, 1, gl.FALSE, modelViewMatrix.to_array());

            location = gl.GetUniformLocation(shader, "orientationMatrix");
            // The same matrix serves as both rotation and orientation, about a structure centre at
            // the origin.
            gl.UniformMatrix4fv(location, 1, gl.FALSE, modelViewMatrix.to_array());

            location = gl.GetUniformLocation(shader, "structureCentre");
            gl.Uniform4f(location, 0, 0, 0, 0);

            location = gl.GetUniformLocation(shader, "projectionMatrix");
            // Bottom is 2 and top is -2, so this projection flips Y, as the -1.3 scale above also
            // does.
            modelViewMatrix = GlmNet.glm.ortho(-2f, 2f, 2f, -2f, -2f, 2f);
            gl.UniformMatrix4fv(location, 1, gl.FALSE, modelViewMatrix.to_array());

            location = gl.GetUniformLocation(shader, "isTransparent");
            // Any alpha not exactly 1.0 marks the polygon as transparent.
            gl.Uniform1i(location, color.Alpha != 1.0 ? 1 : 0);
            location = gl.GetUniformLocation(shader, "polyAlpha");
            gl.Uniform1f(location, (float)color.Alpha);

            location = gl.GetUniformLocation(shader, "isDepthFading");
            gl.Uniform1i(location, 0);

            location = gl.GetUniformLocation(shader, "screenSize");
            gl.Uniform2f(location, previewSize.Width, previewSize.Height);

            location = gl.GetUniformLocation(shader, "pixelSize");
            // A zero width or height gives an infinite float here, not an exception.
            gl.Uniform2f(location, 1f / previewSize.Width, 1f / previewSize.Height);

            location = gl.GetUniformLocation(shader, "polyMaterial");
            gl.Uniform4f(location, (float)material.Ambient, (float)material.Diffuse, (float)material.Specular, material.Focus);

            // The returned values are TEXTUREn enums; subtracting TEXTURE0 gives the unit index
            // the samplers expect.
            uint vertexBufferTexture = graphicsEngine.GetTextureUnit();
            uint offsetBufferTexture = graphicsEngine.GetTextureUnit();

            location = gl.GetUniformLocation(shader, "faceVertices");
            gl.ActiveTexture(vertexBufferTexture);
            gl.BindTexture(gl.TEXTURE_BUFFER, VertexBufferTexture);
            gl.Uniform1i(location, (int)(vertexBufferTexture - gl.TEXTURE0));

            location = gl.GetUniformLocation(shader, "faceOffsets");
            gl.ActiveTexture(offsetBufferTexture);
            gl.BindTexture(gl.TEXTURE_BUFFER, OffsetBufferTexture);
            gl.Uniform1i(location, (int)(offsetBufferTexture - gl.TEXTURE0));

            location = gl.GetUniformLocation(shader, "perspective");
            if (location != -1) gl.Uniform1i(location, 0);

            location = gl.GetUniformLocation(shader, "lightPositions");
            // A single light near the (1,1,1) diagonal, and only the first of the four enable
            // flags is on.
            gl.Uniform4f(location, 0.57f, 0.57f, 0.57f, 1);

            location = gl.GetUniformLocation(shader, "lightEnabled");
            if (location != -1)
            {
                int[] enabled = new int[] { 1, 0, 0, 0 };
                gl.Uniform1iv(location, 4, enabled);
            }

            location = gl.GetUniformLocation(shader, "ambientIntensity");
            gl.Uniform1f(location, 1);

            // Culling is off so that faces of either winding are drawn.
            gl.Disable(gl.CULL_FACE);
            gl.DrawElements(gl.TRIANGLES, 36, gl.UNSIGNED_INT, IntPtr.Zero);

            // Both units go back to the engine once the draw has been issued.
            graphicsEngine.ReleaseTextureUnit(vertexBufferTexture);
            graphicsEngine.ReleaseTextureUnit(offsetBufferTexture);
        }
    }
}
