/*
 * Builds and draws the OpenGL resources for atom labels and atom vectors. GenerateAtomLabels lays
 * every label's text out in columns on one bitmap and uploads it into the structure's label
 * texture. It also records each label's offsets and texture coordinates per atom in
 * AtomLabelDataByStructure. The BufferLabels and BufferVectors pairs describe the per-instance
 * byte layout of the bound data buffer to the vertex attributes, with one variant used when the
 * context is a Compatibility one. DrawAtomVectors sets uniforms for each structure and issues
 * three instanced draws, one each for shaft, base and head. Static helpers map model types,
 * ellipsoid styles and label positions to flags or screen offsets.
 */
#region Using directives

using System;
using System.Collections.Generic;
using System.Linq;

using AlreDor.Model;

using CMUtils;
using System.Windows.Media.Media3D;
using System.Windows;
using VelriRia;
using GlmNet;
using System.Drawing;
using CMUtils.Internal;

#endregion

namespace AlreDor.CMGraphics
{
    public partial class CMGraphicsAtomsManager
    {
        /// <summary>
        /// These mirror the standard OpenGL enum values their names give, for use with the gl
        /// wrapper; kGLTrue and kGLFalse serve as the transpose flag of UniformMatrix4fv.
        /// </summary>
        private const uint kGLFalse = 0;
        private const uint kGLTrue = 1;
        private const uint kGLTriangles = 0x0004;
        private const uint kGLCullFace = 0x0B44;
        private const uint kGLDepthTest = 0x0B71;
        private const uint kGLTexture2D = 0x0DE1;
        private const uint kGLUnsignedByte = 0x1401;
        private const uint kGLInt = 0x1404;
        private const uint kGLUnsignedInt = 0x1405;
        private const uint kGLFloat = 0x1406;
        private const uint kGLRgba = 0x1908;
        private const uint kGLLinear = 0x2601;
        private const uint kGLTextureMagFilter = 0x2800;
        private const uint kGLTextureMinFilter = 0x2801;
        private const uint kGLTextureWrapS = 0x2802;
        private const uint kGLTextureWrapT = 0x2803;
        private const uint kGLClampToEdge = 0x812F;
        private const uint kGLArrayBuffer = 0x8892;

        /// <summary>
        /// Works in two passes: it measures every label to plan a column layout, then draws all
        /// labels into one bitmap sized to that layout and uploads it. If the total height comes
        /// out as zero, as with an empty atom list, it returns before touching the texture or
        /// AtomLabelDataByStructure.
        /// </summary>
        private void GenerateAtomLabels(List<CMAtom> atoms, CMStructure structure, CMGraphicsAtomLabelBuffers buffers, float scaleFactor)
        {
            // This small bitmap only provides a Graphics for MeasureString; it is replaced once
            // the real layout size is known.
            Bitmap bmRough = new Bitmap(128, 128);
            Graphics gRough = Graphics.FromImage(bmRough);
            gRough.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;

            // Set up the drawing stuffs
            Font font = VelriRia.FontUtils.GetFont(structure.LabelFontName,
                                                     (float)structure.LabelFontSize * 2f * scaleFactor,
                                                     structure.LabelFontStyle);

            // Text is filled black over a white outline so labels stay readable on any background.
            SolidBrush textBrush = new SolidBrush(Color.Black);
            SolidBrush outlineBrush = new SolidBrush(Color.White);
            // The outline width grows with the log of the rendered font size, e.g. LabelFontSize
            // 10 at scaleFactor 1 renders at 20, giving 1.5 × ln(21) ≈ 4.57 pixels; round joins
            // keep the thick stroke from spiking at sharp glyph corners.
            float outlineSize = 1.5f * (float)Math.Log((float)structure.LabelFontSize * 2f * scaleFactor + 1);
            Pen outlinePen = new Pen(outlineBrush, outlineSize);
            outlinePen.LineJoin = System.Drawing.Drawing2D.LineJoin.Round;

            // Padding in pixels around each label; m_gap2 covers both sides.
            float m_gap = 4;
            float m_gap2 = m_gap * 2;

            // Estimate the combined bounding box
            int nHorzMax = (int)Math.Ceiling(2 * Math.Sqrt(atoms.Count));
            // nHorzMax above is ceil(2 × sqrt(count)), e.g. 10 for 25 atoms; because the reset
            // test is nCol > nHorzMax, each column actually holds nHorzMax + 1 labels (11 here).
            // Columns grow downward from fY = 0, starting one gap in from the left.
            float fX = m_gap, fY = 0;
            int nCol = 0, nTotalWidth = 0, nTotalHeight = 0;

            List<CMGraphicsLabel> labelData = new List<CMGraphicsLabel>();
            Dictionary<CMAtom, CMGraphicsLabel> atomLabelData = new Dictionary<CMAtom, CMGraphicsLabel>();
            foreach (var atom in atoms)
            {
                // Get the label size
                CMGraphicsLabel graphicsLabel = new CMGraphicsLabel();
                // The label text comes from the structure, so one atom can read differently in
                // different structures.
                graphicsLabel.Content = structure.LabelForAtom(atom);
                graphicsLabel.XOffset = fX;
                graphicsLabel.YOffset = fY;
                // The layout width is capped at (length + 1) × point size, e.g. 80 for a
                // three-character label at 20 pt.
                graphicsLabel.LabelSize = gRough.MeasureString(graphicsLabel.Content, font, (graphicsLabel.Content.Length + 1) * (int)font.SizeInPoints, StringFormat.GenericDefault);

                // Update the total bitmap size
                fY += graphicsLabel.LabelSize.Height;
                // Width tracks the right edge of the widest label placed so far plus a gap on each
                // side, truncated to int.
                if (nTotalWidth < fX + graphicsLabel.LabelSize.Width + m_gap2)
                    nTotalWidth = (int)(fX + graphicsLabel.LabelSize.Width + m_gap2);

                // Height ends up as the height of the tallest column.
                if (nTotalHeight < fY)
                    nTotalHeight = (int)fY;

                labelData.Add(graphicsLabel);
                nCol++;

                // Found the limit to size this column
                if (nCol > nHorzMax)
                {
                    // A new column starts one gap to the right of everything laid out so far, with
                    // fY back at the top.
                    nCol = 0;
                    fX = nTotalWidth + m_gap;
                    fY = 0;
                }

                // A duplicate atom overwrites its dictionary entry, yet both labels stay in
                // labelData and are drawn.
                atomLabelData[atom] = graphicsLabel;
            }

            // Adds a further two gaps of right margin to the final bitmap width.
            nTotalWidth = (int)(nTotalWidth + m_gap2);

            if (nTotalHeight == 0)
                return;

            // Now draw all the labels out
            SizeF stringSize = new SizeF(nTotalWidth, nTotalHeight);
            // The bitmap is replaced at the full layout size; its fresh pixels are transparent, so
            // only outlines and glyphs carry colour.
            bmRough = new Bitmap((int)stringSize.Width, (int)stringSize.Height);
            gRough = Graphics.FromImage(bmRough);

            gRough.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            gRough.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            gRough.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;

            foreach (var label in labelData)
            {
                // Each label is drawn at the offset chosen in the layout pass.
                PointF pts = new PointF(label.XOffset, label.YOffset);
                System.Drawing.Drawing2D.GraphicsPath path = new System.Drawing.Drawing2D.GraphicsPath();
                path.AddString(label.Content, font.FontFamily, (int)font.Style, font.Size, pts, StringFormat.GenericTypographic);
                // Ink bounds of the glyph path, which may differ from the measured size; texture
                // coordinates follow these bounds.
                RectangleF bounds = path.GetBounds();
                // The outline is stroked before the fill so the fill covers its inner half and
                // only a white rim shows around the text.
                gRough.DrawPath(outlinePen, path);
                gRough.FillPath(textBrush, path);

                // Coordinates are normalised by bitmap size with one gap of padding, e.g. bounds
                // left 10 and bottom 30 in a 200 × 100 bitmap give (6/200, 34/100) = (0.03, 0.34).
                // The top-left value takes its Y from the bottom edge and the bottom-right from
                // the top edge.
                label.TexCoordTopLeft = new System.Drawing.PointF((bounds.Left - m_gap) / nTotalWidth, (bounds.Bottom + m_gap) / nTotalHeight);
                label.TexCoordBottomRight = new System.Drawing.PointF((bounds.Right + m_gap) / nTotalWidth, (bounds.Top - m_gap) / nTotalHeight);
            }

            // Second up, get the bitmap buffered
            gl.BindTexture(kGLTexture2D, buffers.LabelTexture);
            // Texture
            gl.TexParameteri(kGLTexture2D, kGLTextureMagFilter, kGLLinear);
            // The texture must already be bound, since these parameters apply to the bound
            // texture; linear filtering smooths scaled text and clamp-to-edge stops sampling near
            // a border from wrapping to the opposite side.
            gl.TexParameteri(kGLTexture2D, kGLTextureMinFilter, kGLLinear);
            gl.TexParameteri(kGLTexture2D, kGLTextureWrapS, kGLClampToEdge);
            gl.TexParameteri(kGLTexture2D, kGLTextureWrapT, kGLClampToEdge);

            // Locks the whole bitmap so its pixel memory can be handed to GL.
            System.Drawing.Imaging.BitmapData bitmapData = bmRough.LockBits(
                    new Rectangle(0, 0, nTotalWidth, nTotalHeight),
                    System.Drawing.Imaging.ImageLockMode.ReadOnly,
                    bmRough.PixelFormat);

            // Uploads the whole bitmap as level 0; at 4 bytes per pixel each row is width × 4
            // bytes, so rows carry no padding.
            gl.TexImage2D(kGLTexture2D, 0, kGLRgba,
                          (uint)nTotalWidth, (uint)nTotalHeight, 0, kGLRgba,
                          kGLUnsignedByte, bitmapData.Scan0);

            // Unlocking is only done after TexImage2D, which reads the client memory before it
            // returns.
            bmRough.UnlockBits(bitmapData);

            // Replaces any earlier label map for this structure with the one just built.
            AtomLabelDataByStructure[structure] = atomLabelData;
        }

        /// <summary>
        /// Attribute 0 is set while the previously bound array buffer is still bound, before
        /// DataBufferOne is bound, so the quad vertices must already be bound by the caller. The
        /// remaining attributes are per instance and read from DataBufferOne at stride
        /// CMGraphicsAtomLabel.Size. Layout from each entry's start: bytes 0–11 skipped; attribute
        /// 3 float at 12; attribute 4 vec4 at 16; attribute 1 vec3 at 32; attribute 6 float at 44;
        /// attribute 2 vec3 at 48; attribute 5 int at 60. Entries must therefore be at least 64
        /// bytes.
        /// </summary>
        private void BufferLabelsForShader(uint shader, CMGraphicsAtomLabelBuffers buffers)
        {
            // Load Quad vertex data - we can reuse it over and over
            gl.VertexAttribPointer(0, 3, kGLFloat, false, 0, System.IntPtr.Zero);
            gl.EnableVertexAttribArray(0);

            // VertexAttribPointer captures the buffer bound at call time, so attribute 0 keeps its
            // earlier buffer while everything below reads DataBufferOne.
            gl.BindBuffer(kGLArrayBuffer, buffers.DataBufferOne);

            // The first 12 bytes of each entry are not read by this layout.
            System.IntPtr startPlace = new System.IntPtr(12);
            int entrySize = CMGraphicsAtomLabel.Size;

            // Divisor 1 makes the attribute advance once per instance rather than per vertex.
            gl.VertexAttribPointer(3, 1, kGLFloat, false, entrySize, startPlace);
            gl.EnableVertexAttribArray(3);
            gl.VertexAttribDivisor(3, 1);
            startPlace += 4;

            gl.VertexAttribPointer(4, 4, kGLFloat, false, entrySize, startPlace);
            gl.EnableVertexAttribArray(4);
            gl.VertexAttribDivisor(4, 1);
            startPlace += 16;

            gl.VertexAttribPointer(1, 3, kGLFloat, false, entrySize, startPlace);
            gl.EnableVertexAttribArray(1);
            gl.VertexAttribDivisor(1, 1);
            startPlace += 12;

            gl.VertexAttribPointer(6, 1, kGLFloat, false, entrySize, startPlace);
            gl.EnableVertexAttribArray(6);
            gl.VertexAttribDivisor(6, 1);
            startPlace += 4;

            gl.VertexAttribPointer(2, 3, kGLFloat, false, entrySize, startPlace);
            gl.EnableVertexAttribArray(2);
            gl.VertexAttribDivisor(2, 1);
            startPlace += 12;

            // The integer variant keeps the value as an int in the shader instead of converting it
            // to float.
            gl.VertexAttribIPointer(5, 1, kGLInt, entrySize, startPlace);
            gl.EnableVertexAttribArray(5);
            gl.VertexAttribDivisor(5, 1);
        }

        /// <summary>
        /// Same binding order as BufferLabelsForShader, but reading from byte 0: attribute 2 vec3
        /// at 0, attribute 3 float at 12, attribute 4 vec4 at 16, attribute 1 vec3 at 32.
        /// Attributes 5 and 6 are not set here, and attribute 2 comes from the first 12 bytes
        /// instead of byte 48.
        /// </summary>
        private void BufferLabelsForCompatibilityShader(uint shader, CMGraphicsAtomLabelBuffers buffers)
        {
            // Load Quad vertex data - we can reuse it over and over
            gl.VertexAttribPointer(0, 3, kGLFloat, false, 0, System.IntPtr.Zero);
            gl.EnableVertexAttribArray(0);

            gl.BindBuffer(kGLArrayBuffer, buffers.DataBufferOne);

            System.IntPtr startPlace = new System.IntPtr(0);
            int entrySize = CMGraphicsAtomLabel.Size;

            gl.VertexAttribPointer(2, 3, kGLFloat, false, entrySize, startPlace);
            gl.EnableVertexAttribArray(2);
            gl.VertexAttribDivisor(2, 1);
            startPlace += 12;

            gl.VertexAttribPointer(3, 1, kGLFloat, false, entrySize, startPlace);
            gl.EnableVertexAttribArray(3);
            gl.VertexAttribDivisor(3, 1);
            startPlace += 4;

            gl.VertexAttribPointer(4, 4, kGLFloat, false, entrySize, startPlace);
            gl.EnableVertexAttribArray(4);
            gl.VertexAttribDivisor(4, 1);
            startPlace += 16;

            gl.VertexAttribPointer(1, 3, kGLFloat, false, entrySize, startPlace);
            gl.EnableVertexAttribArray(1);
            gl.VertexAttribDivisor(1, 1);
            startPlace += 12;
        }

        /// <summary>
        /// Draws every visible structure's atom vectors as instanced arrows in the current pass,
        /// opaque or transparent, as chosen by ActivePlotSpecs.Transparent. Uniform locations are
        /// looked up once per call; most uniforms are then reset for each structure.
        /// </summary>
        private void DrawAtomVectors(CMGraphicsEngine graphicsEngine)
        {
            // All uniform lookups below depend on this program becoming active first.
            uint activeShaderProgram = graphicsEngine.SetActiveShaderProgram("atomVectorShader");

            int projectionLocation = gl.GetUniformLocation(activeShaderProgram, "projectionMatrix");
            int rotationLoc = gl.GetUniformLocation(activeShaderProgram, "rotationMatrix");
            int sectionLoc = gl.GetUniformLocation(activeShaderProgram, "vectorSection");
            int depthFadeLoc = gl.GetUniformLocation(activeShaderProgram, "isDepthFading");
            int vectorRadiusLoc = gl.GetUniformLocation(activeShaderProgram, "vectorRadius");
            int isTransparentLoc = gl.GetUniformLocation(activeShaderProgram, "isTransparent");
            int lightsLoc = gl.GetUniformLocation(activeShaderProgram, "lightPositions");
            int lightEnabledLoc = gl.GetUniformLocation(activeShaderProgram, "lightEnabled");
            int ambientLightLoc = gl.GetUniformLocation(activeShaderProgram, "ambientIntensity");
            int bondColorRefLoc = gl.GetUniformLocation(activeShaderProgram, "bondMaterial");
            int depthMinimaLoc = gl.GetUniformLocation(activeShaderProgram, "depthMinima");
            int backgroundTextureLoc = gl.GetUniformLocation(activeShaderProgram, "backgroundTexture");

            gl.Enable(kGLDepthTest);
            gl.BindVertexArray(VectorPrefab.VertexArray);

            int shaftElements = VectorPrefab.ShaftElements;
            int baseElements = VectorPrefab.BaseElements;
            int headElements = VectorPrefab.HeadElements;
            var plotSpecs = graphicsEngine.ActivePlotSpecs;

            // In a Compatibility context the call only draws when depth fading and transparency
            // are both on or both off.
            if (gl.ContextVersion == GLContextVersion.Compatibility && plotSpecs.UseDepthFading != plotSpecs.Transparent)
                return;

            foreach (var atomBuffer in AllVectorBuffers)
            {
                CMStructure structure = atomBuffer.Structure;

                // Transparent passes without depth fading draw nothing; hidden or missing
                // structures are skipped.
                if (structure == null || !structure.Visible || (plotSpecs.Transparent && !plotSpecs.UseDepthFading))
                    continue;

                
                // In the core path each vector buffer holds transparent instances first, then
                // opaque ones. With Transparent = 3 and Opaque = 5, the transparent pass draws
                // instances 0–2 and the opaque pass starts at instance 3 and draws 5. A
                // Compatibility context draws all Total instances from 0.
                int offsetElement;
                int buffersElementCount;

                if (gl.ContextVersion == GLContextVersion.Compatibility)
                {
                    offsetElement = 0;
                    buffersElementCount = atomBuffer.Total;
                }
                else
                {
                    offsetElement = (plotSpecs.Transparent) ? 0 : atomBuffer.Transparent;
                    buffersElementCount = (plotSpecs.Transparent) ? atomBuffer.Transparent : atomBuffer.Opaque;
                }

                // Nothing to draw for this structure in this pass.
                if (buffersElementCount == 0)
                    continue;

                if (gl.ContextVersion == GLContextVersion.Compatibility)
                {
                    // Only a Compatibility context receives orientation and plot centre as
                    // uniforms, looked up per structure; the orientation matrix is sent
                    // transposed.
                    mat4 mvMat = structure.OriMat.ToMat4();

                    int mvMatLoc = gl.GetUniformLocation(activeShaderProgram, "orientationMatrix");
                    gl.UniformMatrix4fv(mvMatLoc, 1, kGLTrue, mvMat.to_array());

                    int structureCentreLoc = gl.GetUniformLocation(activeShaderProgram, "structureCentre");
                    gl.Uniform4f(structureCentreLoc, (float)structure.PlotCentre.X, (float)structure.PlotCentre.Y, (float)structure.PlotCentre.Z, 0);
                }

                // we don't need individual scale, orientation or colour for atoms, so can use
                // uniforms instead of vertex attributes

                gl.UniformMatrix4fv(projectionLocation, 1, kGLFalse, plotSpecs.ProjectionMatrix.to_array());
                // Rotation is sent transposed, projection is not.
                gl.UniformMatrix4fv(rotationLoc, 1, kGLTrue, structure.GLRotationMatrix.to_array());

                // apply radius fraction relevant to model type
                var vectorRadius = (float)(structure.MinBallRadius * ((structure.ModelType == CMModelType.kModelTypeStick) 
                    ? structure.StickRadiusFrac
                    : structure.BondRadiusFrac));

                // Radius is MinBallRadius times the stick fraction for stick models and the bond
                // fraction otherwise, e.g. 0.5 × 0.2 = 0.1.
                gl.Uniform1f(vectorRadiusLoc, vectorRadius);

                // GetUniformLocation gives -1 when the shader has no such uniform, so lighting is
                // only set when it exists. Light i is addressed as base location plus i for both
                // arrays, with direction in xyz and intensity in w.
                if (lightsLoc != -1)
                {
                    gl.Uniform1i(lightEnabledLoc + 0, plotSpecs.UseSpotlight1 ? 1 : 0);
                    gl.Uniform4f(lightsLoc + 0, (float)plotSpecs.LightDirection1.X, (float)plotSpecs.LightDirection1.Y, (float)plotSpecs.LightDirection1.Z, (float)plotSpecs.PointIntensity1);

                    gl.Uniform1i(lightEnabledLoc + 1, plotSpecs.UseSpotlight2 ? 1 : 0);
                    gl.Uniform4f(lightsLoc + 1, (float)plotSpecs.LightDirection2.X, (float)plotSpecs.LightDirection2.Y, (float)plotSpecs.LightDirection2.Z, (float)plotSpecs.PointIntensity2);

                    gl.Uniform1i(lightEnabledLoc + 2, plotSpecs.UseSpotlight3 ? 1 : 0);
                    gl.Uniform4f(lightsLoc + 2, (float)plotSpecs.LightDirection3.X, (float)plotSpecs.LightDirection3.Y, (float)plotSpecs.LightDirection3.Z, (float)plotSpecs.PointIntensity3);

                    gl.Uniform1i(lightEnabledLoc + 3, plotSpecs.UseSpotlight4 ? 1 : 0);
                    gl.Uniform4f(lightsLoc + 3, (float)plotSpecs.LightDirection4.X, (float)plotSpecs.LightDirection4.Y, (float)plotSpecs.LightDirection4.Z, (float)plotSpecs.PointIntensity4);
                }

                // Ambient intensity is sent as 0 when ambient lighting is off, rather than
                // skipped.
                gl.Uniform1f(ambientLightLoc, plotSpecs.UseAmbientLighting ? (float)plotSpecs.AmbientIntensity : 0f);

                CMReflectivity bondReflectivity = structure.BondReflectivity;
                // Bond reflectivity is packed into one vec4 as ambient, diffuse, specular, focus.
                gl.Uniform4f(bondColorRefLoc, (float)bondReflectivity.Ambient, (float)bondReflectivity.Diffuse, (float)bondReflectivity.Specular, bondReflectivity.Focus);

                gl.Uniform1i(depthFadeLoc, plotSpecs.UseDepthFading ? 1 : 0);

                // Depth-fading uniforms are only set when fading is on; the depth profile,
                // furthest Z and size are sent only in a Compatibility context, while the
                // background texture unit is sent in both.
                if (plotSpecs.UseDepthFading)
                {
                    if (gl.ContextVersion == GLContextVersion.Compatibility)
                    {
                        int depthProfileLoc = gl.GetUniformLocation(activeShaderProgram, "depthProfile");
                        int furthestZLoc = gl.GetUniformLocation(activeShaderProgram, "furthestZ");
                        int maxDimLoc = gl.GetUniformLocation(activeShaderProgram, "maxDim");

                        gl.Uniform2fv(depthProfileLoc, 6, plotSpecs.DepthProfile);
                        // Adds 0.001 to the lowest atom Z, e.g. −5 becomes −4.999.
                        gl.Uniform1f(furthestZLoc, (float)(structure.AtomZMin + 1e-3f));
                        gl.Uniform1f(maxDimLoc, (float)structure.MaxDim);
                    }

                    gl.Uniform1i(backgroundTextureLoc, CMGraphicsEngine.kBackgroundTexture);
                }

                gl.Uniform1i(isTransparentLoc, plotSpecs.Transparent ? 1 : 0);
                // The depth-minima texture unit is given only in the transparent pass; otherwise
                // unit 0 is sent.
                gl.Uniform1i(depthMinimaLoc, plotSpecs.Transparent ? CMGraphicsEngine.kDepthMinimaTexture : 0);

                // The prefab sets its per-vertex attributes first; the per-instance attributes
                // below are added on top of them.
                VectorPrefab.BufferForShader(activeShaderProgram);

                // Each context reads a different per-instance layout, and only the core path
                // starts at offsetElement.
                if (gl.ContextVersion == GLContextVersion.Compatibility)
                {
                    BufferVectorsForCompatibilityShader(activeShaderProgram, atomBuffer, offsetElement);
                }
                else
                {
                    BufferVectorsForShader(activeShaderProgram, atomBuffer, offsetElement);
                }

                // Draw the vector
                gl.Uniform1i(sectionLoc, 1);
                // All three draws reuse the same instance data; vectorSection tells the shader
                // which part is drawn (1 shaft, 2 base, 0 head). The index buffer holds shaft,
                // base and head indices in that order as 4-byte uints, so offsets are counts × 4:
                // with 96 shaft and 48 base indices, the base starts at byte 384 and the head at
                // 576.
                gl.DrawElementsInstanced(kGLTriangles, shaftElements, kGLUnsignedInt, IntPtr.Zero, buffersElementCount);

                gl.Uniform1i(sectionLoc, 2);
                gl.DrawElementsInstanced(kGLTriangles, baseElements, kGLUnsignedInt, new System.IntPtr(shaftElements * 4), buffersElementCount);

                gl.Uniform1i(sectionLoc, 0);
                gl.DrawElementsInstanced(kGLTriangles, headElements, kGLUnsignedInt, new System.IntPtr((shaftElements + baseElements) * 4), buffersElementCount);
            }

            // Unbinds the vector array and disables face culling before leaving.
            gl.BindVertexArray(0);
            gl.Disable(kGLCullFace);
        }

        /// <summary>
        /// Starts offset × entrySize bytes into VectorDataBufferOne, so instance 0 of the draw is
        /// entry number offset. Layout from each entry's start: bytes 0–11 skipped; attributes 5–8
        /// as four vec4 at 12–75; attribute 3 float at 76; attribute 2 vec3 at 80; attribute 11 int
        /// at 92; attribute 1 vec3 at 96; attribute 12 float at 108; attribute 10 int at 112.
        /// Entries must be at least 116 bytes.
        /// </summary>
        private void BufferVectorsForShader(uint shader, CMGraphicsAtomVectorBuffers buffers, int offset)
        {
            int entrySize = CMGraphicsAtomVector.Size;
            System.IntPtr startPlace = new System.IntPtr(entrySize * offset);

            // The buffer must be bound before the pointers below, since each pointer captures the
            // buffer bound when it is set.
            gl.BindBuffer(kGLArrayBuffer, buffers.VectorDataBufferOne);
            startPlace += 12;

            // The four vec4 slots occupy consecutive attribute locations 5 through 8, 16 bytes
            // apart.
            for (uint t = 0; t < 4; t++)
            {
                gl.VertexAttribPointer(5 + t, 4, kGLFloat, false, entrySize, startPlace);
                gl.EnableVertexAttribArray(5 + t);
                gl.VertexAttribDivisor(5 + t, 1);
                startPlace += 16;
            }

            gl.VertexAttribPointer(3, 1, kGLFloat, false, entrySize, startPlace);
            gl.EnableVertexAttribArray(3);
            gl.VertexAttribDivisor(3, 1);
            startPlace += 4;

            gl.VertexAttribPointer(2, 3, kGLFloat, false, entrySize, startPlace);
            gl.EnableVertexAttribArray(2);
            gl.VertexAttribDivisor(2, 1);
            startPlace += 12;

            gl.VertexAttribIPointer(11, 1, kGLInt, entrySize, startPlace);
            gl.EnableVertexAttribArray(11);
            gl.VertexAttribDivisor(11, 1);
            startPlace += 4;

            gl.VertexAttribPointer(1, 3, kGLFloat, false, entrySize, startPlace);
            gl.EnableVertexAttribArray(1);
            gl.VertexAttribDivisor(1, 1);
            startPlace += 12;

            gl.VertexAttribPointer(12, 1, kGLFloat, false, entrySize, startPlace);
            gl.EnableVertexAttribArray(12);
            gl.VertexAttribDivisor(12, 1);
            startPlace += 4;

            gl.VertexAttribIPointer(10, 1, kGLInt, entrySize, startPlace);
            gl.EnableVertexAttribArray(10);
            gl.VertexAttribDivisor(10, 1);
        }

        /// <summary>
        /// Layout for a Compatibility context: attribute 1 vec3 at 0, attributes 5–8 at 12–75,
        /// attribute 3 at 76, attribute 2 at 80, attribute 11 int at 92. Attributes 10 and 12 are
        /// not set here. The caller always passes offset 0.
        /// </summary>
        private void BufferVectorsForCompatibilityShader(uint shader, CMGraphicsAtomVectorBuffers buffers, int offset)
        {
            int entrySize = CMGraphicsAtomVector.Size;
            System.IntPtr startPlace = new System.IntPtr(entrySize * offset);

            gl.BindBuffer(kGLArrayBuffer, buffers.VectorDataBufferOne);

            gl.VertexAttribPointer(1, 3, kGLFloat, false, entrySize, startPlace);
            gl.EnableVertexAttribArray(1);
            gl.VertexAttribDivisor(1, 1);
            startPlace += 12;

            for (uint t = 0; t < 4; t++)
            {
                gl.VertexAttribPointer(5 + t, 4, kGLFloat, false, entrySize, startPlace);
                gl.EnableVertexAttribArray(5 + t);
                gl.VertexAttribDivisor(5 + t, 1);
                startPlace += 16;
            }

            gl.VertexAttribPointer(3, 1, kGLFloat, false, entrySize, startPlace);
            gl.EnableVertexAttribArray(3);
            gl.VertexAttribDivisor(3, 1);
            startPlace += 4;

            gl.VertexAttribPointer(2, 3, kGLFloat, false, entrySize, startPlace);
            gl.EnableVertexAttribArray(2);
            gl.VertexAttribDivisor(2, 1);
            startPlace += 12;

            gl.VertexAttribIPointer(11, 1, kGLInt, entrySize, startPlace);
            gl.EnableVertexAttribArray(11);
            gl.VertexAttribDivisor(11, 1);
            startPlace += 4;
        }

        /// <summary>
        /// Stick and wireframe models never show atoms; polyhedral models show them only for the
        /// four atom-bearing poly styles. Any other model type falls back to the atom's own Visible
        /// flag.
        /// </summary>
        public static bool CanShowAtomForModelType(CMAtom atom, CMModelType modelType)
        {
            switch (modelType)
            {
                case CMModelType.kModelTypeStick:
                case CMModelType.kModelTypeWireFrame:
                    return false;

                case CMModelType.kModelTypeBallAndStick:
                case CMModelType.kModelTypeSpaceFilling:
                case CMModelType.kModelTypeThermalEllipsoid:
                    return atom.Visible;

                case CMModelType.kModelTypePolyhedral:
                    var polyStyle = atom.PolyStyle;
                    return atom.Visible && (
                        polyStyle == CMPolyStyle.kPolyStyleAtom ||
                        polyStyle == CMPolyStyle.kPolyStyleAtomSticks ||
                        polyStyle == CMPolyStyle.kPolyStyleTranslucentAtom ||
                        polyStyle == CMPolyStyle.kPolyStyleTranslucentAtomSticks);
            }
            return atom.Visible;
        }

        /// <summary>
        /// True for the eight translucent ellipsoid styles, rendered or framed; every other style
        /// gives false.
        /// </summary>
        public static bool IsEllipsoidStyleTransparent(CMEllipsoidStyle style)
        {
            switch (style)
            {
                case CMEllipsoidStyle.kEllipsoidStyleRenderedTranslucent:
                case CMEllipsoidStyle.kEllipsoidStyleRenderedTranslucentAxes:
                case CMEllipsoidStyle.kEllipsoidStyleRenderedTranslucentEquatorial:
                case CMEllipsoidStyle.kEllipsoidStyleRenderedTranslucentEquatorialAxes:
                case CMEllipsoidStyle.kEllipsoidStyleTranslucentFrame:
                case CMEllipsoidStyle.kEllipsoidStyleTranslucentFrameAxes:
                case CMEllipsoidStyle.kEllipsoidStyleTranslucentFrameEquatorial:
                case CMEllipsoidStyle.kEllipsoidStyleTranslucentFrameEquatorialAxes:
                    return true;
            }

            return false;
        }

        /// <summary>
        /// True only for the four hollow styles.
        /// </summary>
        public static bool IsEllipsoidStyleHollow(CMEllipsoidStyle style)
        {
            switch (style)
            {
                case CMEllipsoidStyle.kEllipsoidStyleHollow:
                case CMEllipsoidStyle.kEllipsoidStyleHollowOctant:
                case CMEllipsoidStyle.kEllipsoidStyleHollowEquatorial:
                case CMEllipsoidStyle.kEllipsoidStyleHollowEquatorialOctant:
                    return true;
            }

            return false;
        }

        /// <summary>
        /// True for the octant variants of the filled, filled-frame, hollow and rendered styles.
        /// </summary>
        public static bool DoesEllipsoidStyleHaveCutout(CMEllipsoidStyle style)
        {
            switch (style)
            {
                case CMEllipsoidStyle.kEllipsoidStyleFilledOctant:
                case CMEllipsoidStyle.kEllipsoidStyleFilledEquatorialOctant:
                case CMEllipsoidStyle.kEllipsoidStyleFilledFrameOctant:
                case CMEllipsoidStyle.kEllipsoidStyleFilledFrameEquatorialOctant:
                case CMEllipsoidStyle.kEllipsoidStyleHollowOctant:
                case CMEllipsoidStyle.kEllipsoidStyleHollowEquatorialOctant:
                case CMEllipsoidStyle.kEllipsoidStyleRenderedOctant:
                case CMEllipsoidStyle.kEllipsoidStyleRenderedEquatorialOctant:
                    return true;
            }

            return false;
        }

        /// <summary>
        /// True for every style whose name includes Equatorial.
        /// </summary>
        public static bool DoesEllipsoidStyleHaveEquators(CMEllipsoidStyle style)
        {
            switch (style)
            {
                case CMEllipsoidStyle.kEllipsoidStyleRenderedEquatorial:
                case CMEllipsoidStyle.kEllipsoidStyleRenderedEquatorialOctant:
                case CMEllipsoidStyle.kEllipsoidStyleRenderedTranslucentEquatorial:
                case CMEllipsoidStyle.kEllipsoidStyleRenderedTranslucentEquatorialAxes:
                case CMEllipsoidStyle.kEllipsoidStyleHollowEquatorial:
                case CMEllipsoidStyle.kEllipsoidStyleHollowEquatorialOctant:
                case CMEllipsoidStyle.kEllipsoidStyleFilledEquatorial:
                case CMEllipsoidStyle.kEllipsoidStyleFilledEquatorialOctant:
                case CMEllipsoidStyle.kEllipsoidStyleFilledFrameEquatorial:
                case CMEllipsoidStyle.kEllipsoidStyleFilledFrameEquatorialOctant:
                case CMEllipsoidStyle.kEllipsoidStyleTranslucentFrameEquatorial:
                case CMEllipsoidStyle.kEllipsoidStyleTranslucentFrameEquatorialAxes:
                    return true;
            }

            return false;
        }

        /// <summary>
        /// True only for the four translucent styles that include Axes.
        /// </summary>
        public static bool DoesEllipsoidStyleHaveAxes(CMEllipsoidStyle style)
        {
            switch (style)
            {
                case CMEllipsoidStyle.kEllipsoidStyleRenderedTranslucentEquatorialAxes:
                case CMEllipsoidStyle.kEllipsoidStyleRenderedTranslucentAxes:
                case CMEllipsoidStyle.kEllipsoidStyleTranslucentFrameAxes:
                case CMEllipsoidStyle.kEllipsoidStyleTranslucentFrameEquatorialAxes:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// True for plain white and for each hollow, filled-frame and translucent-frame style.
        /// </summary>
        public static bool DoesEllipsoidStyleHaveOutline(CMEllipsoidStyle style)
        {
            switch (style)
            {
                case CMEllipsoidStyle.kEllipsoidStylePlainWhite:
                case CMEllipsoidStyle.kEllipsoidStyleHollow:
                case CMEllipsoidStyle.kEllipsoidStyleHollowOctant:
                case CMEllipsoidStyle.kEllipsoidStyleHollowEquatorial:
                case CMEllipsoidStyle.kEllipsoidStyleHollowEquatorialOctant:
                case CMEllipsoidStyle.kEllipsoidStyleFilledFrame:
                case CMEllipsoidStyle.kEllipsoidStyleFilledFrameOctant:
                case CMEllipsoidStyle.kEllipsoidStyleFilledFrameEquatorial:
                case CMEllipsoidStyle.kEllipsoidStyleFilledFrameEquatorialOctant:
                case CMEllipsoidStyle.kEllipsoidStyleTranslucentFrame:
                case CMEllipsoidStyle.kEllipsoidStyleTranslucentFrameAxes:
                case CMEllipsoidStyle.kEllipsoidStyleTranslucentFrameEquatorial:
                case CMEllipsoidStyle.kEllipsoidStyleTranslucentFrameEquatorialAxes:
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Maps a label position to a unit direction in x and y, e.g. top-left gives (−1, 1).
        /// Centre or any unlisted position falls through to new vec2(), the default value.
        /// </summary>
        public static vec2 GetPositionForAtomLabel(CMAtomLabelPosition pos)
        {
            switch (pos)
            {
                case CMAtomLabelPosition.kAtomLabelPositionBottomLeft:
                    return new vec2(-1, -1);

                case CMAtomLabelPosition.kAtomLabelPositionCentreLeft:
                    return new vec2(-1, 0);

                case CMAtomLabelPosition.kAtomLabelPositionTopLeft:
                    return new vec2(-1, 1);

                case CMAtomLabelPosition.kAtomLabelPositionBottom:
                    return new vec2(0, -1);

                case CMAtomLabelPosition.kAtomLabelPositionBottomRight:
                    return new vec2(1, -1);

                case CMAtomLabelPosition.kAtomLabelPositionCentreRight:
                    return new vec2(1, 0);

                case CMAtomLabelPosition.kAtomLabelPositionTopRight:
                    return new vec2(1, 1);

                case CMAtomLabelPosition.kAtomLabelPositionTop:
                    return new vec2(0, 1);
            }

            return new vec2();
        }
    }
}
