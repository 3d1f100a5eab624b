/*
 * Builds and draws OpenGL geometry for crystal unit-cell frames: edge lines, translucent faces and
 * A, B, C and O axis labels. Callers request cells through DrawUnitCell. ProcessLists compares
 * those requests with the buffers already built, builds buffers only for requested structures that
 * have none, and publishes the result in AllBuffers. Draw then walks AllBuffers three times, for
 * frame lines, faces and labels. Each pass keeps only frames whose overlap-correction setting
 * matches the pass flag. The label texture and its two small vertex buffers are made once in the
 * constructor and shared by every structure.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using AlreDor.Model;
using CMUtils;
using GlmNet;

namespace AlreDor.CMGraphics
{
    /// <summary>
    /// Keeps one CMGraphicsUnitCellBuffers per displayed crystal, keyed by structure, and rebuilds
    /// it only when that structure's CMGraphicsUnitCellCard no longer matches. The order of use is
    /// ClearDrawLists, DrawUnitCell for each structure, ProcessLists, then Draw. Draw reads only
    /// AllBuffers, and only ProcessLists refreshes that list.
    /// </summary>
    public class CMGraphicsUnitCellManager
    {
        /// <summary>
        /// Cards requested since the last ClearDrawLists; a later DrawUnitCell for the same
        /// structure replaces its entry.
        /// </summary>
        private Dictionary<CMStructure, CMGraphicsUnitCellCard> FramesToDraw = new Dictionary<CMStructure, CMGraphicsUnitCellCard>();
        /// <summary>
        /// Cards the existing buffers were built from. Each rebuild replaces this map with a copy
        /// of FramesToDraw, so later edits to the request map don't leak into it.
        /// </summary>
        private Dictionary<CMStructure, CMGraphicsUnitCellCard> CurrentFrames = new Dictionary<CMStructure, CMGraphicsUnitCellCard>();

        /// <summary>
        /// Built buffers by structure. An entry is dropped when its card changes or its structure
        /// is no longer requested, and that drop is what marks the structure for rebuilding.
        /// </summary>
        private Dictionary<CMStructure, CMGraphicsUnitCellBuffers> BuffersByStructure = new Dictionary<CMStructure, CMGraphicsUnitCellBuffers>();
        /// <summary>
        /// Snapshot list iterated by all three draw passes; ProcessUnitCellLists assigns a fresh
        /// list each time rather than editing this one in place.
        /// </summary>
        private List<CMGraphicsUnitCellBuffers>   AllBuffers = new List<CMGraphicsUnitCellBuffers>();

        /// <summary>
        /// GL names for the label geometry, one set shared by every structure: a VAO, the glyph
        /// texture, a buffer of four 3-float label positions and a buffer of four 4-float texture
        /// rectangles.
        /// </summary>
        private uint LabelVAO;
        private uint LabelTextureABC;
        private uint LabelLocations;
        private uint LabelTexCoordsABC;

        /// <summary>
        /// Engine whose Gen methods allocate the label VAO, texture and buffers in GenerateLabels.
        /// </summary>
        private CMGraphicsEngine Creator;

        /// <summary>
        /// Creator is assigned before GenerateLabels runs because that method allocates its GL
        /// objects through Creator; the argument is used there only to activate the label shader.
        /// </summary>
        public CMGraphicsUnitCellManager(CMGraphicsEngine graphicsEngine)
        {
            Creator = CMGraphicsEngine.BusyGraphicsEngine;
            GenerateLabels(graphicsEngine);
        }
        /// <summary>
        /// Records a frame request for this pass. Molecules are skipped; any other structure is
        /// treated as a CMCrystal when its card is built. Nothing is uploaded until ProcessLists
        /// runs.
        /// </summary>
        public void DrawUnitCell(CMStructure structure)
        {
            if (structure.IsMolecule)
                return;
            FramesToDraw[structure] = new CMGraphicsUnitCellCard(structure as CMCrystal);
        }
        /// <summary>
        /// Clears only the request map. Built buffers and CurrentFrames survive, so a structure
        /// requested again with an equal card reuses its buffers on the next ProcessLists.
        /// </summary>
        public void ClearDrawLists()
        {
            FramesToDraw.Clear();
        }
        public void ProcessLists()
        {
            ProcessUnitCellLists();
        }
        /// <summary>
        /// all_ok stays true only when every requested structure already has an equal current card
        /// and no unrequested structure still holds buffers; AllBuffers is then just
        /// re-snapshotted. Otherwise stale entries are dropped and new buffers are built. Example:
        /// current {S1, S2}, requested {S1 with a changed card, S3}. S1 is removed in the first
        /// loop, S2 loses its buffers in the second, and the last loop builds buffers for S1 and
        /// S3.
        /// </summary>
        private void ProcessUnitCellLists()
        {
            bool all_ok = true;
            List<CMGraphicsUnitCellBuffers> old_list = new List<CMGraphicsUnitCellBuffers>();

            // A structure with no current card only clears all_ok here; its buffers are built in
            // the final loop.
            foreach (CMStructure structure in FramesToDraw.Keys)
            {
                if (CurrentFrames.ContainsKey(structure) == false)
                {
                    all_ok = false;
                    continue;
                }

                CMGraphicsUnitCellCard need = FramesToDraw[structure];
                CMGraphicsUnitCellCard have = CurrentFrames[structure];
                if (have.Equals(need) == false)
                {
                    all_ok = false;
                    // Dropping both entries makes the final loop rebuild this structure's buffers
                    // from the new card.
                    CurrentFrames.Remove(structure);
                    BuffersByStructure.Remove(structure);
                }
            }

            // Unrequested structures lose their buffers here, so they vanish from AllBuffers.
            // CurrentFrames still lists them until the rebuild below replaces it.
            foreach (CMStructure structure in CurrentFrames.Keys)
            {
                if (FramesToDraw.ContainsKey(structure) == false && BuffersByStructure.ContainsKey(structure))
                {
                    BuffersByStructure.Remove(structure);
                    all_ok = false;
                }
            }

            // Collected after the removals above, so only surviving buffers are carried over;
            // newly built ones are appended below.
            old_list.AddRange(BuffersByStructure.Values);

            if (all_ok)
            {
                AllBuffers = new List<CMGraphicsUnitCellBuffers>(old_list);
                return;
            }

            // Every requested structure without buffers, whether new or invalidated above, gets a
            // freshly built set.
            foreach (CMStructure structure in FramesToDraw.Keys)
            {
                if (BuffersByStructure.ContainsKey(structure))
                    continue;
                CMGraphicsUnitCellBuffers buffers = new CMGraphicsUnitCellBuffers(structure);
                // The new buffers' GL objects are filled before the buffers are published in
                // AllBuffers.
                ProcessUnitCellFrame(structure as CMCrystal, buffers);
                old_list.Add(buffers);
                BuffersByStructure[structure] = buffers;
            }

            // The copy keeps CurrentFrames separate from later edits to FramesToDraw.
            CurrentFrames = new Dictionary<CMStructure, CMGraphicsUnitCellCard>(FramesToDraw);
            AllBuffers = new List<CMGraphicsUnitCellBuffers>(old_list);
        }
        /// <summary>
        /// Fills the edge and face buffers for one crystal. Vertices are in cell coordinates
        /// starting at CellMin, one unit per cell along each axis. The structure's orientation
        /// matrix is not applied here; it is sent as a uniform at draw time.
        /// </summary>
        private void ProcessUnitCellFrame(CMCrystal crystal, CMGraphicsUnitCellBuffers buffers)
        {
            CMUnitCellFrame frame = crystal.CellFrame;
            CMIntVector num_cells = frame.NumCells;

            // A zero or negative cell count on any axis leaves Total at 0 and uploads nothing, so
            // the frame pass draws no lines for this crystal.
            if ((num_cells.X < 1) || (num_cells.Y < 1) || (num_cells.Z < 1))
            {
                buffers.Total = 0;
                return;
            }

            // The matrix turns the cell axes a, b and c into Cartesian vectors v1 to v3; here they
            // are needed only for the face normals.
            CMMatrix matrix = CMMatrixMath.OrientationMatrixWithMetricTensor(crystal.DirectMetricTensor);

            // Both calls run with the crystal's current RangeMin and RangeMax before CellMin is
            // read below.
            frame.CalculateOrigin(crystal.RangeMin, crystal.RangeMax);
            frame.CalculateBounds(crystal.RangeMin, crystal.RangeMax);
            CMVector v1 = CMVectorMath.MultiplyMatrix(new CMVector(1, 0, 0), matrix);
            CMVector v2 = CMVectorMath.MultiplyMatrix(new CMVector(0, 1, 0), matrix);
            CMVector v3 = CMVectorMath.MultiplyMatrix(new CMVector(0, 0, 1), matrix);

            // Unit face normals: plane_0 = v1×v2 is normal to the faces of constant z, plane_1 =
            // v2×v3 to constant x, and plane_2 = v3×v1 to constant y.
            CMVector plane_0 = CMVectorMath.Normalize(CMVectorMath.Cross(v1, v2));
            CMVector plane_1 = CMVectorMath.Normalize(CMVectorMath.Cross(v2, v3));
            CMVector plane_2 = CMVectorMath.Normalize(CMVectorMath.Cross(v3, v1));

            // Zero normal for positions that lie inside the block rather than on a boundary face.
            CMVector v0 = new CMVector(0, 0, 0);
            CMIntVector start = frame.CellMin;

            // Each line adds two vertices and two normals, so both lists stay the same length and
            // stay paired by index.
            List<CMVector> v_vertices = new List<CMVector>();
            List<CMVector> v_normals = new List<CMVector>();

            // Lines along x, one for every (y, z) grid point, each spanning all NumCells.X cells.
            // The start vertex gets the y-boundary normal (plane_2, its negation on the far side,
            // or zero) and the end vertex the z-boundary normal.
            for (int z = 0; z <= num_cells.Z; z++)
            {
                for (int y = 0; y <= num_cells.Y; y++)
                {
                    CMVector v = new CMVector();
                    v.X = start.X;
                    v.Y = start.Y + y;
                    v.Z = start.Z + z;

                    CMVector w = new CMVector(v);
                    w.X += num_cells.X;
                    v_vertices.Add(v);
                    v_vertices.Add(w);

                    if (y == 0)
                        v_normals.Add(plane_2);
                    else if (y == num_cells.Y)
                        v_normals.Add(CMVectorMath.CopyWithScale(plane_2, -1));
                    else v_normals.Add(v0);

                    if (z == 0)
                        v_normals.Add(plane_0);
                    else if (z == num_cells.Z)
                        v_normals.Add(CMVectorMath.CopyWithScale(plane_0, -1));
                    else v_normals.Add(v0);
                }
            }

            // Lines along y, one per (x, z) grid point; the start vertex gets the x-boundary
            // normal and the end vertex the z-boundary normal.
            for (int z = 0; z <= num_cells.Z; z++)
            {
                for (int x = 0; x <= num_cells.X; x++)
                {
                    CMVector v = new CMVector();
                    v.X = start.X + x;
                    v.Y = start.Y;
                    v.Z = start.Z + z;

                    CMVector w = new CMVector(v);
                    w.Y += num_cells.Y;
                    v_vertices.Add(v);
                    v_vertices.Add(w);

                    if (x == 0)
                        v_normals.Add(plane_1);
                    else if (x == num_cells.X)
                        v_normals.Add(CMVectorMath.CopyWithScale(plane_1, -1));
                    else v_normals.Add(v0);

                    if (z == 0)
                        v_normals.Add(plane_0);
                    else if (z == num_cells.Z)
                        v_normals.Add(CMVectorMath.CopyWithScale(plane_0, -1));
                    else v_normals.Add(v0);
                }
            }

            // Lines along z, one per (x, y) grid point; the start vertex gets the y-boundary
            // normal and the end vertex the x-boundary normal.
            for (int x = 0; x <= num_cells.X; x++)
            {
                for (int y = 0; y <= num_cells.Y; y++)
                {
                    CMVector v = new CMVector();
                    v.X = start.X + x;
                    v.Y = start.Y + y;
                    v.Z = start.Z;

                    CMVector w = new CMVector(v);
                    w.Z += num_cells.Z;

                    v_vertices.Add(v);
                    v_vertices.Add(w);

                    if (y == 0)
                        v_normals.Add(plane_2);
                    else if (y == num_cells.Y)
                        v_normals.Add(CMVectorMath.CopyWithScale(plane_2, -1));
                    else v_normals.Add(v0);

                    if (x == 0)
                        v_normals.Add(plane_1);
                    else if (x == num_cells.X)
                        v_normals.Add(CMVectorMath.CopyWithScale(plane_1, -1));
                    else v_normals.Add(v0);
                }
            }

            float[] vertices = v_vertices.SelectMany((v) => new float[] { (float)v.X, (float)v.Y, (float)v.Z }).ToArray();
            float[] normals = v_normals.SelectMany((v) => new float[] { (float)v.X, (float)v.Y, (float)v.Z }).ToArray();

            buffers.Total = v_vertices.Count;

            gl.BindVertexArray(buffers.EdgeVertexArray);
            gl.BindBuffer(gl.GL_ARRAY_BUFFER, buffers.EdgeVertexBuffer);
            // Sizes are in bytes, four per float. The VAO is bound here, but its attribute
            // pointers are set in DrawCellFrames.
            gl.BufferData(gl.GL_ARRAY_BUFFER, 4 * vertices.Length, vertices, gl.GL_STATIC_DRAW);

            gl.BindBuffer(gl.GL_ARRAY_BUFFER, buffers.EdgeNormalBuffer);
            gl.BufferData(gl.GL_ARRAY_BUFFER, 4 * normals.Length, normals, gl.GL_STATIC_DRAW);

            // The eight corners of the whole block, relative to CellMin: 0 is the origin corner, 1
            // to 3 lie on the x, y and z axes, 4 to 6 combine two axes (xz, xy, yz) and 7 is the
            // far corner.
            CMVector[] verts =
            {
                new CMVector(0, 0, 0),
                new CMVector(num_cells.X, 0, 0),
                new CMVector(0, num_cells.Y, 0),
                new CMVector(0, 0, num_cells.Z),
                new CMVector(num_cells.X, 0, num_cells.Z),
                new CMVector(num_cells.X, num_cells.Y, 0),
                new CMVector(0, num_cells.Y, num_cells.Z),
                new CMVector(num_cells.X, num_cells.Y, num_cells.Z)
            };

            CMVector s = new CMVector(start.X, start.Y, start.Z);
            for (int i = 0; i < 8; i++)
            {
                verts[i] = CMVectorMath.Add(verts[i], s);
            }

            // Six faces of four corners each, every quad listed around its perimeter so that a
            // 4-vertex triangle fan covers it. The faces come in the order z-min, y-min, x-min,
            // y-max, x-max, z-max.
            v_vertices.Clear();
            v_vertices.Add(verts[0]);
            v_vertices.Add(verts[2]);
            v_vertices.Add(verts[5]);
            v_vertices.Add(verts[1]);
            v_vertices.Add(verts[0]);
            v_vertices.Add(verts[1]);
            v_vertices.Add(verts[4]);
            v_vertices.Add(verts[3]);
            v_vertices.Add(verts[0]);
            v_vertices.Add(verts[3]);
            v_vertices.Add(verts[6]);
            v_vertices.Add(verts[2]);
            v_vertices.Add(verts[7]);
            v_vertices.Add(verts[5]);
            v_vertices.Add(verts[2]);
            v_vertices.Add(verts[6]);
            v_vertices.Add(verts[7]);
            v_vertices.Add(verts[4]);
            v_vertices.Add(verts[1]);
            v_vertices.Add(verts[5]);
            v_vertices.Add(verts[7]);
            v_vertices.Add(verts[6]);
            v_vertices.Add(verts[3]);
            v_vertices.Add(verts[4]);

            vertices = v_vertices.SelectMany((v) => new float[] { (float)v.X, (float)v.Y, (float)v.Z }).ToArray();
            // Face corners use the same cell coordinates as the edges; their attribute pointer is
            // set in DrawUnitCellFaces.
            gl.BindVertexArray(buffers.FaceVertexArray);

            gl.BindBuffer(gl.GL_ARRAY_BUFFER, buffers.FaceVertexBuffer);
            gl.BufferData(gl.GL_ARRAY_BUFFER, 4 * vertices.Length, vertices, gl.GL_STATIC_DRAW);
        }
        /// <summary>
        /// Runs frame lines, faces, then labels. Each pass handles only frames whose
        /// UseOverlapCorrection equals the flag, so a frame is drawn only in the call whose flag
        /// matches its setting.
        /// </summary>
        public void Draw(CMGraphicsEngine graphicsEngine, bool overlapCorrection)
        {
            DrawCellFrames(graphicsEngine, overlapCorrection);
            DrawUnitCellFaces(graphicsEngine, overlapCorrection);
            DrawCellLabels(graphicsEngine, overlapCorrection);
        }
        /// <summary>
        /// Draws edge lines for every shown frame of a visible structure in AllBuffers. Uniform
        /// locations are looked up again on each call.
        /// </summary>
        private void DrawCellFrames(CMGraphicsEngine graphicsEngine, bool overlapCorrection)
        {
            uint uCelShaderProgram = graphicsEngine.SetActiveShaderProgram("unitCellFrameShader");

            int uCel_unitCellColor = gl.GetUniformLocation(uCelShaderProgram, "unitCellColor");
            int uCel_lineStyle = gl.GetUniformLocation(uCelShaderProgram, "lineStyle");
            int uCel_projectionMatrix = gl.GetUniformLocation(uCelShaderProgram, "projectionMatrix");
            int uCel_orientationMatrix = gl.GetUniformLocation(uCelShaderProgram, "orientationMatrix");
            int uCel_rotationMatrix = gl.GetUniformLocation(uCelShaderProgram, "rotationMatrix");
            int uCel_lineWidth = gl.GetUniformLocation(uCelShaderProgram, "lineWidth");
            int uCel_emphasizeFront = gl.GetUniformLocation(uCelShaderProgram, "emphasizeFront");
            int uCel_structureCentre = gl.GetUniformLocation(uCelShaderProgram, "structureCentre");
            int uCel_pixelSize = gl.GetUniformLocation(uCelShaderProgram, "pixelSize");
            int uCel_screenSize = gl.GetUniformLocation(uCelShaderProgram, "screenSize");
            int uCel_isDepthFading = gl.GetUniformLocation(uCelShaderProgram, "isDepthFading");
            int uCel_depthProfile = gl.GetUniformLocation(uCelShaderProgram, "depthProfile");
            int uCel_furthestZ = gl.GetUniformLocation(uCelShaderProgram, "furthestZ");
            int uCel_maxDim = gl.GetUniformLocation(uCelShaderProgram, "maxDim");
            int uCel_depthMinima = gl.GetUniformLocation(uCelShaderProgram, "depthMinima");
            int uCel_isTransparent = gl.GetUniformLocation(uCelShaderProgram, "isTransparent");
            int uCel_backgroundTexture = gl.GetUniformLocation(uCelShaderProgram, "backgroundTexture");

            CMPlotSpecs plot_specs = graphicsEngine.ActivePlotSpecs;

            // With overlap correction, this pass is skipped when exactly one of Transparent and
            // UseDepthFading is set; it runs only when both are on or both are off.
            if (overlapCorrection && plot_specs.Transparent != plot_specs.UseDepthFading)
                return;

            // HiQ doubles the pixel size sent to the shader. For an 800-pixel-wide viewport,
            // pixelSize.x is 1/800 normally and 2/800 with DrawHiQ.
            float multi = graphicsEngine.DrawHiQ ? 2 : 1;
            gl.Uniform2f(uCel_pixelSize, multi/graphicsEngine.ViewportWidth, multi/graphicsEngine.ViewportHeight);
            gl.Uniform2f(uCel_screenSize, graphicsEngine.ViewportWidth, graphicsEngine.ViewportHeight);
            gl.Uniform1i(uCel_isDepthFading, plot_specs.UseDepthFading ? 1 : 0);
            gl.Uniform1i(uCel_depthMinima, 7);
            // Frames without overlap correction are drawn after the composite, outside the peel
            // passes, so they take no depth-peel test.
            gl.Uniform1i(uCel_isTransparent, plot_specs.Transparent && overlapCorrection ? 1 : 0);

            // Uniforms shared by all structures are set once above; colour, width, style, matrices
            // and centre are set per structure inside the loop.
            foreach (CMGraphicsUnitCellBuffers buffers in AllBuffers)
            {
                CMStructure structure = buffers.Structure;
                CMCrystal crystal = (CMCrystal)structure;
                CMUnitCellFrame frame = crystal.CellFrame;
                if ((frame.Show == false) || (structure.Visible == false))
                    continue;
                if (frame.UseOverlapCorrection != overlapCorrection)
                    continue;

                gl.Uniform4f(uCel_unitCellColor, (float)frame.LineColor.Red,
                                                 (float)frame.LineColor.Green,
                                                 (float)frame.LineColor.Blue,
                                                 1);
                gl.Uniform1f(uCel_lineWidth, (float)frame.LineWidth);
                gl.Uniform1i(uCel_lineStyle, (int)frame.Style);

                var ori = CMGraphicsExtensions.ToMat4(structure.OriMat);
                gl.UniformMatrix4fv(uCel_orientationMatrix, 1, gl.GL_TRUE, (ori).to_array());
                gl.UniformMatrix4fv(uCel_projectionMatrix, 1, gl.GL_FALSE, plot_specs.ProjectionMatrix.to_array());
                gl.UniformMatrix4fv(uCel_rotationMatrix, 1, gl.GL_TRUE, (structure.GLRotationMatrix).to_array());
                gl.Uniform1i(uCel_emphasizeFront, frame.EmphasizeFrontEdges ? 1 : 0);

                gl.Uniform4f(uCel_structureCentre, (float)structure.PlotCentre.X,
                                                   (float)structure.PlotCentre.Y,
                                                   (float)structure.PlotCentre.Z,
                                                   0);

                // The depth-fading uniforms are set only when fading is on; otherwise the program
                // keeps whatever values it last received.
                if (plot_specs.UseDepthFading)
                {
                    gl.Uniform2fv(uCel_depthProfile, 6, plot_specs.DepthProfile);
                    gl.Uniform1f(uCel_furthestZ, (float)structure.AtomZMin);
                    gl.Uniform1f(uCel_maxDim, (float)structure.MaxDim);
                    gl.Uniform1i(uCel_backgroundTexture, 6);
                }
                
                // Attribute 0 takes positions and attribute 1 normals. Setting them per structure
                // records the pointers in that structure's own VAO.
                gl.BindVertexArray(buffers.EdgeVertexArray);
                gl.BindBuffer(gl.GL_ARRAY_BUFFER, buffers.EdgeVertexBuffer);
                gl.VertexAttribPointer(0, 3, gl.GL_FLOAT, false, 0, new IntPtr(0));
                gl.EnableVertexAttribArray(0);

                gl.BindBuffer(gl.GL_ARRAY_BUFFER, buffers.EdgeNormalBuffer);
                gl.VertexAttribPointer(1, 3, gl.GL_FLOAT, false, 0, new IntPtr(0));
                gl.EnableVertexAttribArray(1);

                // Total is a vertex count, so GL_LINES draws Total/2 segments.
                gl.DrawArrays(gl.GL_LINES, 0, buffers.Total);
            }
            gl.BindVertexArray(0);
        }
        /// <summary>
        /// Draws the A, B, C and O labels as four points per crystal, using the shared label VAO,
        /// buffers and glyph texture.
        /// </summary>
        private void DrawCellLabels(CMGraphicsEngine graphicsEngine, bool overlapCorrection)
        {
            if (AllBuffers.Count == 0)
                return;

            uint uLabShaderProgram = graphicsEngine.SetActiveShaderProgram("unitCellLabelShader");

            CMPlotSpecs plot_specs = graphicsEngine.ActivePlotSpecs;

            // With overlap correction the labels are drawn only in transparent mode; without it
            // they are drawn regardless of transparency.
            if (overlapCorrection && (plot_specs.Transparent == false))
                return;

            int uLab_labelTexture = gl.GetUniformLocation(uLabShaderProgram, "labelTexture");
            int uLab_orientationMatrix = gl.GetUniformLocation(uLabShaderProgram, "orientationMatrix");
            int uLab_projectionMatrix = gl.GetUniformLocation(uLabShaderProgram, "projectionMatrix");

            int uLab_structureCentre = gl.GetUniformLocation(uLabShaderProgram, "structureCentre");
            int uLab_scale = gl.GetUniformLocation(uLabShaderProgram, "scale");
            int uLab_pixelSize = gl.GetUniformLocation(uLabShaderProgram, "pixelSize");
            int uLab_screenScaleFactor = gl.GetUniformLocation(uLabShaderProgram, "screenScaleFactor");
            int uLab_depthMinima = gl.GetUniformLocation(uLabShaderProgram, "depthMinima");
            int uLab_textOuterColor = gl.GetUniformLocation(uLabShaderProgram, "textOuterColor");
            int uLab_textInnerColor = gl.GetUniformLocation(uLabShaderProgram, "textInnerColor");
            int uLab_cellMin = gl.GetUniformLocation(uLabShaderProgram, "cellMin");

            // A texture unit is borrowed from the engine and returned at the end. The sampler
            // uniform takes the unit's index, texUnit minus GL_TEXTURE0.
            uint texUnit = graphicsEngine.GetTextureUnit();
            gl.BindVertexArray(LabelVAO);

            gl.ActiveTexture(texUnit);
            gl.BindTexture(gl.GL_TEXTURE_2D, LabelTextureABC);
            gl.Uniform1i(uLab_labelTexture, (int)(texUnit - gl.GL_TEXTURE0));

            gl.Uniform1f(uLab_scale, 1.0f);
            gl.Uniform1f(uLab_screenScaleFactor, 1.0f);

            gl.Uniform1i(uLab_depthMinima, 7);

            GlmNet.mat4 projection_matrix = plot_specs.ProjectionMatrix;
            // In stereo mode the projection is rotated about the y axis by StereoRotation,
            // converted from degrees to radians.
            if (plot_specs.UseStereo)
            {
                projection_matrix = glm.rotate(projection_matrix, (float)(CMMath.DegToRad * plot_specs.StereoRotation), new vec3(0, 1, 0));
            }
            gl.UniformMatrix4fv(uLab_projectionMatrix, 1, gl.GL_FALSE, projection_matrix.to_array());

            float multi = graphicsEngine.DrawHiQ ? 2 : 1;
            gl.Uniform2f(uLab_pixelSize, multi/graphicsEngine.ViewportWidth, multi/graphicsEngine.ViewportHeight);

            CMColor back_color = graphicsEngine.ActivePlotSpecs.BackColor;
            // Red, green and blue are weighted by luminance coefficients to pick contrasting label
            // colours. A black background gives luma 0, so the letters get a white outer colour
            // and a black inner one. A white background gives about 1.0 and swaps the two.
            double luma = (0.21236 * back_color.Red) + (0.7152 * back_color.Green) + (0.0722 * back_color.Blue);
            if (luma < 0.5)
            {
                gl.Uniform4f(uLab_textOuterColor, 1, 1, 1, 1);
                gl.Uniform4f(uLab_textInnerColor, 0, 0, 0, 1);
            }
            else
            {
                gl.Uniform4f(uLab_textInnerColor, 1, 1, 1, 1);
                gl.Uniform4f(uLab_textOuterColor, 0, 0, 0, 1);
            }

            //draw abc vectors
            foreach (CMGraphicsUnitCellBuffers labelBuffers in AllBuffers)
            {
                CMStructure structure = labelBuffers.Structure;
                CMCrystal crystal = structure as CMCrystal;

                if (crystal == null)
                    continue;
                if (crystal.CellFrame.UseOverlapCorrection != overlapCorrection)
                    continue;

                CMIntVector num_cells = crystal.CellFrame.NumCells;
                // Crystals with a zero cell count on any axis get no labels.
                if ((num_cells.X == 0) || (num_cells.Y == 0) || (num_cells.Z == 0))
                    continue;

                if (crystal.CellFrame.Show == false)
                    continue;
                if (crystal.CellFrame.ShowLabels == false)
                    continue;
                if (crystal.Visible == false)
                    continue;

                gl.Uniform4f(uLab_structureCentre, (float)structure.PlotCentre.X,
                                                   (float)structure.PlotCentre.Y,
                                                   (float)structure.PlotCentre.Z,
                                                   0);

                var ori = CMGraphicsExtensions.ToMat4(structure.OriMat);
                gl.UniformMatrix4fv(uLab_orientationMatrix, 1, gl.GL_TRUE, (ori).to_array());

                // The label positions in LabelLocations are the same for every structure, so each
                // crystal's cell offset is passed as a uniform.
                gl.Uniform3i(uLab_cellMin, crystal.CellFrame.CellMin.X, crystal.CellFrame.CellMin.Y, crystal.CellFrame.CellMin.Z);

                gl.BindBuffer(gl.GL_ARRAY_BUFFER, LabelLocations);
                gl.VertexAttribPointer(0, 3, gl.GL_FLOAT, false, 0, new IntPtr(0));
                gl.EnableVertexAttribArray(0);

                gl.BindBuffer(gl.GL_ARRAY_BUFFER, LabelTexCoordsABC);
                gl.VertexAttribPointer(1, 4, gl.GL_FLOAT, false, 0, new IntPtr(0));
                gl.EnableVertexAttribArray(1);

                // Four points, matching the four label positions and the four texture rectangles
                // built in GenerateLabels.
                gl.DrawArrays(gl.GL_POINTS, 0, 4);
            }

            graphicsEngine.ReleaseTextureUnit(texUnit);
        }
        /// <summary>
        /// Fills each cell block's faces. It runs only in transparent mode and only for frames with
        /// FillFaces set; alpha comes from FaceOpacity.
        /// </summary>
        private void DrawUnitCellFaces(CMGraphicsEngine graphicsEngine, bool overlapCorrection)
        {
            CMPlotSpecs plot_specs = graphicsEngine.ActivePlotSpecs;

            if (plot_specs.Transparent == false)
                return;
            if (AllBuffers.Count == 0)
                return;

            uint uFaceShader = graphicsEngine.SetActiveShaderProgram("unitCellFaceShader");

            int uFace_projectionMatrix = gl.GetUniformLocation(uFaceShader, "projectionMatrix");
            int uFace_orientationMatrix = gl.GetUniformLocation(uFaceShader, "orientationMatrix");
            int uFace_structureCentre = gl.GetUniformLocation(uFaceShader, "structureCentre");
            int uFace_Color = gl.GetUniformLocation(uFaceShader, "unitCellFaceColor");
            int uFace_isTransparent = gl.GetUniformLocation(uFaceShader, "isTransparent");
            int uFace_depthMinima = gl.GetUniformLocation(uFaceShader, "depthMinima");

            // As for the frames, faces drawn after the composite take no depth-peel test.
            gl.Uniform1i(uFace_isTransparent, overlapCorrection ? 1 : 0);
            gl.Uniform1i(uFace_depthMinima, 7);

            // The projection is shared by all structures, so it is set once before the loop.
            gl.UniformMatrix4fv(uFace_projectionMatrix, 1, gl.GL_FALSE, plot_specs.ProjectionMatrix.to_array());

            foreach (CMGraphicsUnitCellBuffers buffers in AllBuffers)
            {
                CMStructure structure = buffers.Structure;
                CMCrystal crystal = (CMCrystal)structure;
                CMUnitCellFrame frame = crystal.CellFrame;
                if ((frame.FillFaces == false) || (frame.Show == false) || (structure.Visible == false))
                    continue;
                if (frame.UseOverlapCorrection != overlapCorrection)
                    continue;

                gl.BindVertexArray(buffers.FaceVertexArray);
                gl.Uniform4f(uFace_structureCentre, (float)structure.PlotCentre.X,
                                                    (float)structure.PlotCentre.Y,
                                                    (float)structure.PlotCentre.Z,
                                                    0);
                var ori = CMGraphicsExtensions.ToMat4(structure.OriMat);
                gl.UniformMatrix4fv(uFace_orientationMatrix, 1, gl.GL_TRUE, (ori).to_array());

                gl.Uniform4f(uFace_Color, (float)frame.FaceColor.Red,
                                          (float)frame.FaceColor.Green,
                                          (float)frame.FaceColor.Blue,
                                          (float)frame.FaceOpacity);

                gl.BindBuffer(gl.GL_ARRAY_BUFFER, buffers.FaceVertexBuffer);
                gl.VertexAttribPointer(0, 3, gl.GL_FLOAT, false, 0, new IntPtr(0));

                gl.EnableVertexAttribArray(0);
                // Six fans of four vertices each, starting at 0, 4, up to 20, matching the face
                // order built in ProcessUnitCellFrame.
                for (int i = 0; i < 6; i++)
                {
                    gl.DrawArrays(gl.GL_TRIANGLE_FAN, i * 4, 4);
                }
                // Unbinding after each structure leaves no face VAO bound when the pass ends.
                gl.BindVertexArray(0);
            }
        }

        /// <summary>
        /// Builds the shared label resources once. It renders A, B, C and O stacked vertically into
        /// a bitmap, uploads the bitmap as an RGBA texture, and stores each glyph's normalized
        /// rectangle and 3D position in two buffers.
        /// </summary>
        private void GenerateLabels(CMGraphicsEngine graphicsEngine)
        {
            uint uLabShaderProgram = graphicsEngine.SetActiveShaderProgram("unitCellLabelShader");

            uint[] vertexArrays = new uint[1];
            Creator.GenVertexArrays(1, vertexArrays);
            LabelVAO = vertexArrays[0];
            gl.BindVertexArray(LabelVAO);

            uint[] textures = new uint[1];
            Creator.GenTextures(1, textures);
            LabelTextureABC = textures[0];

            uint[] locations = new uint[2];
            Creator.GenBuffers(2, locations);
            LabelLocations = locations[0];
            LabelTexCoordsABC = locations[1];

            // Make background content including desired text.
            Bitmap bitmap = new Bitmap(64, 256);
            // This first 64×256 bitmap only supplies a Graphics for MeasureString; the real bitmap
            // is created after measuring.
            Graphics graphics = Graphics.FromImage(bitmap);

            string O_letter = "O";
            string A_letter = "A";
            string B_letter = "B";
            string C_letter = "C";

            // 64 acts as a minimum width and grows only if a glyph is wider. The height is
            // replaced by the measured height of the stack.
            int CBitmapWidth = 64;
            int CBitmapHeight = 256;

            //given fixed width and height, inelegantly measure where to put the glyphs
            //1st pass - to find bitmap size
            float[] frameCoords = new float[16];

            System.Drawing.Font drawFont = new System.Drawing.Font("Verdana", 24);
            System.Drawing.SolidBrush drawBrush = new System.Drawing.SolidBrush(System.Drawing.Color.White);

            // Each glyph gets a rectangle x0, y0, x1, y1 with a 2-pixel margin, placed 2 pixels
            // below the previous one. Example: if every letter measures 30×37, A gets (2, 2, 32,
            // 39), B starts at y = 41 and the O rectangle ends at 156.
            SizeF textSize = graphics.MeasureString(A_letter, drawFont);
            frameCoords[0] = 2;
            frameCoords[1] = 2;
            frameCoords[2] = textSize.Width + 2;
            frameCoords[3] = frameCoords[1] + textSize.Height;
            if (frameCoords[2] > CBitmapWidth)
                CBitmapWidth = (int)Math.Ceiling(frameCoords[2]);

            textSize = graphics.MeasureString(B_letter, drawFont);
            frameCoords[4] = 2;
            frameCoords[5] = frameCoords[3] + 2;
            frameCoords[6] = textSize.Width + 2;
            frameCoords[7] = frameCoords[5] + textSize.Height;
            if (frameCoords[6] > CBitmapWidth)
                CBitmapWidth = (int)Math.Ceiling(frameCoords[6]);

            textSize = graphics.MeasureString(C_letter, drawFont);
            frameCoords[8] = 2;
            frameCoords[9] = frameCoords[7] + 2;
            frameCoords[10] = textSize.Width + 2;
            frameCoords[11] = frameCoords[9] + textSize.Height;
            if (frameCoords[10] > CBitmapWidth)
                CBitmapWidth = (int)Math.Ceiling(frameCoords[10]);

            // O is placed last, so its texture rectangle and its position come fourth in the
            // buffers.
            textSize = graphics.MeasureString(O_letter, drawFont);
            frameCoords[12] = 2;
            frameCoords[13] = frameCoords[11] + 2;
            frameCoords[14] = textSize.Width + 2;
            frameCoords[15] = frameCoords[13] + textSize.Height;
            if (frameCoords[14] > CBitmapWidth)
                CBitmapWidth = (int)Math.Ceiling(frameCoords[14]);

            // The bottom of the O rectangle, rounded up, so that every glyph fits.
            CBitmapHeight = (int)Math.Ceiling(frameCoords[15]);

            // The real bitmap, sized to the measured stack; the letters are drawn antialiased in
            // white.
            bitmap = new Bitmap(CBitmapWidth, CBitmapHeight);
            graphics = Graphics.FromImage(bitmap);
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;

            graphics.DrawString(A_letter, drawFont, drawBrush, new System.Drawing.PointF(frameCoords[0], frameCoords[1]));
            graphics.DrawString(B_letter, drawFont, drawBrush, new System.Drawing.PointF(frameCoords[4], frameCoords[5]));
            graphics.DrawString(C_letter, drawFont, drawBrush, new System.Drawing.PointF(frameCoords[8], frameCoords[9]));
            graphics.DrawString(O_letter, drawFont, drawBrush, new System.Drawing.PointF(frameCoords[12], frameCoords[13]));

            gl.BindTexture(gl.GL_TEXTURE_2D, LabelTextureABC);

            gl.TexParameteri(gl.GL_TEXTURE_2D, gl.GL_TEXTURE_MAG_FILTER, gl.GL_LINEAR);
            gl.TexParameteri(gl.GL_TEXTURE_2D, gl.GL_TEXTURE_MIN_FILTER, gl.GL_LINEAR);

            gl.TexParameteri(gl.GL_TEXTURE_2D, gl.GL_TEXTURE_WRAP_S, gl.GL_CLAMP_TO_EDGE);
            gl.TexParameteri(gl.GL_TEXTURE_2D, gl.GL_TEXTURE_WRAP_T, gl.GL_CLAMP_TO_EDGE);

            // This code isn't pretty, but you can look up the Bitmap.LockBits Method for details.
            BitmapData bitmapdata = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, CBitmapWidth, CBitmapHeight),
                                                      ImageLockMode.ReadWrite,
                                                      bitmap.PixelFormat);
            // The upload happens while the bits are locked, because Scan0 is valid only until
            // UnlockBits.
            gl.TexImage2D(gl.GL_TEXTURE_2D, 0, gl.GL_RGBA, (uint)CBitmapWidth, (uint)CBitmapHeight, 0, gl.GL_RGBA, gl.GL_UNSIGNED_BYTE, bitmapdata.Scan0);
            bitmap.UnlockBits(bitmapdata);

            // Fill in texture coordinates -- letters location in texture
            float[] texCoords = frameCoords.Select((f, i) => i % 2 == 1 ? (f / CBitmapHeight) : (f / CBitmapWidth)).ToArray();
            // Odd indices are y values divided by the height and even indices are x values divided
            // by the width, giving 0 to 1 coordinates. With width 64 and height 156, (2, 2, 32,
            // 39) becomes about (0.031, 0.013, 0.5, 0.25). The 16 floats form four 4-component
            // vertices, one rectangle per glyph.
            gl.BindBuffer(gl.GL_ARRAY_BUFFER, LabelTexCoordsABC);
            gl.BufferData(gl.GL_ARRAY_BUFFER, 4 * texCoords.Length, texCoords, gl.GL_STATIC_DRAW);
            gl.VertexAttribPointer(1, 4, gl.GL_FLOAT, false, 0, new IntPtr(0));
            gl.EnableVertexAttribArray(1);

            // Finally we send the actual data to the vbo.
            float[] letterPositions = { 1.0f, 0.0f, 0.0f, 0.0f,    0.0f, 1.0f, 0.0f, 0.0f,    0.0f, 0.0f, 1.0f, 0.0f };
            // The 12 floats are the four points (1,0,0), (0,1,0), (0,0,1) and (0,0,0), paired by
            // index with the A, B, C and O rectangles.
            gl.BindBuffer(gl.GL_ARRAY_BUFFER, LabelLocations);
            gl.BufferData(gl.GL_ARRAY_BUFFER, 4 * letterPositions.Length, letterPositions, gl.GL_STATIC_DRAW);
            // The attribute pointers are recorded in LabelVAO here, and DrawCellLabels sets them
            // again before each draw.
            gl.VertexAttribPointer(0, 3, gl.GL_FLOAT, false, 0, new IntPtr(0));
            gl.EnableVertexAttribArray(0);
        }
    }
}
