/*
 * Keeps, for each structure, a queue of lattice planes to draw, turns them into OpenGL vertex,
 * normal, colour and index buffers, and renders them each frame. Callers queue planes with
 * DrawLatticePlane (after ClearDrawLists) and then call ProcessLists, which compares the queue
 * with the last processed snapshot in CurrentPlanes. When the two match, the existing buffers are
 * reused. When they differ, every queued structure's planes are sliced against the crystal range
 * by ProcessPlanes and uploaded. Draw then walks AllBuffers with primitive restart enabled and
 * draws each structure twice: a filled pass, through the slice shader when projected volume
 * datasets exist, and a line-loop outline pass. All of these steps share the dictionaries below,
 * so ProcessLists must run before Draw can see any change.
 */
using CMUtils;
using GlmNet;
using log4net.Repository.Hierarchy;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlreDor.CMGraphics
{
    /// <summary>
    /// Holds per-structure plane state across frames; all GL calls assume a current context on the
    /// calling thread.
    /// </summary>
    public class CMGraphicsLatticePlaneManager
    {
        /// <summary>
        /// Planes queued since the last ClearDrawLists, kept in queue order; the order matters
        /// because the change check compares the lists element by element.
        /// </summary>
        Dictionary<Model.CMStructure, List<CMGraphicsLatticePlaneCard>> PlanesToDraw = new Dictionary<Model.CMStructure, List<CMGraphicsLatticePlaneCard>>();
        /// <summary>
        /// Snapshot of PlanesToDraw taken when buffers were last built. It is a new dictionary but
        /// holds the same list objects, so the queue must be cleared before requeueing for new
        /// lists to be created and a change to be detected.
        /// </summary>
        Dictionary<Model.CMStructure, List<CMGraphicsLatticePlaneCard>> CurrentPlanes = new Dictionary<Model.CMStructure, List<CMGraphicsLatticePlaneCard>>();
        /// <summary>
        /// GPU buffers last built for each structure; an entry is dropped when that structure's
        /// plane list changes, and the whole map is refilled on the next rebuild.
        /// </summary>
        Dictionary<Model.CMStructure, CMGraphicsLatticePlaneBuffers> BuffersByStructure = new Dictionary<Model.CMStructure, CMGraphicsLatticePlaneBuffers>();
        /// <summary>
        /// The buffers Draw iterates; rebuilt by ProcessPlaneLists and holding only visible
        /// structures.
        /// </summary>
        List<CMGraphicsLatticePlaneBuffers> AllBuffers = new List<CMGraphicsLatticePlaneBuffers>();
        /// <summary>
        /// Decides whether two plane cards count as equal when a queued list is compared with the
        /// current one.
        /// </summary>
        CMGraphicsLatticePlaneCardComparer PlaneCardComparer = new CMGraphicsLatticePlaneCardComparer();

        //
        // Queuing
        //

        public CMGraphicsLatticePlaneManager()
        {
        }

        /// <summary>
        /// Appends one card per call without checking for duplicates, so queuing the same plane
        /// twice draws it twice and also counts as a change against a snapshot without the
        /// duplicate.
        /// </summary>
        public void DrawLatticePlane(Model.CMLatticePlane plane, Model.CMStructure structure)
        {
            //Get the list of these plane cards for this structure
            List<CMGraphicsLatticePlaneCard> cards;
            // The first plane queued for a structure creates that structure's list, and later
            // calls append to it.
            if (PlanesToDraw.ContainsKey(structure)) cards = PlanesToDraw[structure];
            else
            {
                cards = new List<CMGraphicsLatticePlaneCard>();
                PlanesToDraw[structure] = cards;
            }

            //Queue plane card
            var card = new CMGraphicsLatticePlaneCard(plane);
            cards.Add(card);
        }

        /// <summary>
        /// Only the dictionary is cleared, so the next DrawLatticePlane for a structure starts a
        /// fresh list instead of appending to the one CurrentPlanes still references.
        /// </summary>
        public void ClearDrawLists()
        {
            PlanesToDraw.Clear();
        }

        /// <summary>
        /// Forgets the structure in all three dictionaries. AllBuffers is left alone, so its
        /// buffers keep being drawn until the next ProcessLists rebuilds that list.
        /// </summary>
        public void ClearPlanesForStructure(Model.CMStructure structure)
        {
            //Remove planes, current planes and buffers for this structure
            PlanesToDraw.Remove(structure);
            CurrentPlanes.Remove(structure);
            BuffersByStructure.Remove(structure);
        }

        //
        // Processing
        //

        public void ProcessLists()
        {
            ProcessPlaneLists();
            
        }

        /// <summary>
        /// First decides whether any queued list differs from the snapshot, then publishes the
        /// reusable buffers, and only when something changed rebuilds buffers for every queued
        /// structure. For example, a snapshot of planes {A, B} and a queue of {A, B} reuses the
        /// buffers, while a queue of {A, C} rebuilds all structures.
        /// </summary>
        private void ProcessPlaneLists()
        {
            //First of all, update the graphics buffers according to the lattice plane lists
            List<CMGraphicsLatticePlaneCard> planeCards, currentPlaneCards;
            var buffers = new List<CMGraphicsLatticePlaneBuffers>();

            // Stays true only if every queued structure has a snapshot that matches its queue.
            // With an empty queue it also stays true, and AllBuffers ends up empty.
            bool alreadyProcessed = true;
                
            foreach (var structure in PlanesToDraw.Keys)
            {
                //Retrieve the lists to draw and currently drawn
                planeCards = PlanesToDraw[structure];

                //If there are none currently drawn, they need processing
                if (!CurrentPlanes.ContainsKey(structure))
                {
                    // A structure never processed before forces a rebuild.
                    alreadyProcessed = false;
                }
                else
                {
                    currentPlaneCards = CurrentPlanes[structure];

                    //If these match, and the buffers exist (we know they do, careful  now), just use the buffers
                    if (!currentPlaneCards.SequenceEqual(planeCards, PlaneCardComparer))
                    {
                        //If they don't match, remove the buffers binding and they'll get updated later
                        BuffersByStructure.Remove(structure);
                        // Removing the stale binding keeps the reuse pass below from publishing
                        // old geometry for this structure.
                        alreadyProcessed = false;
                    }
                }
            }

            //Remove visible structures from the current set that are no longer in the plane list to draw
            var toRemove = new List<Model.CMStructure>();
            // Invisible structures are left in the snapshot even when they are no longer queued.
            foreach (var structure in CurrentPlanes.Keys)
            {
                if (structure.Visible)
                {
                    if (!PlanesToDraw.ContainsKey(structure)) toRemove.Add(structure);
                }
            }

            // Removal happens in a second loop because CurrentPlanes cannot be modified while its
            // keys are being enumerated.
            foreach (var structure in toRemove)
            {
                CurrentPlanes.Remove(structure);
            }

            //Add the currently displayed structures buffers into the list that are visible right now
            foreach (var structure in PlanesToDraw.Keys)
            {
                // Hidden structures are not drawn, although their buffers are kept.
                if (!structure.Visible) continue;
                // A structure whose binding was just removed, or that was never processed, is
                // skipped here and is filled in by the rebuild below.
                if (CurrentPlanes.Keys.Contains(structure) && BuffersByStructure.Keys.Contains(structure))
                {
                    CMGraphicsLatticePlaneBuffers buffer = BuffersByStructure[structure];
                    if (buffer is not null) buffers.Add(buffer);
                }
            }

            // Published even when a rebuild follows, so that with no change this is the final list
            // and Draw reuses the buffers without any upload.
            AllBuffers = new List<CMGraphicsLatticePlaneBuffers>(buffers);

            //First processing - fill in buffers from plane lists
            if (alreadyProcessed) return;
            // The rebuild replaces the partial list with fresh buffers for every queued structure,
            // not only the ones that changed.
            buffers.Clear();
            foreach (var structure in PlanesToDraw.Keys)
            {
                //Create buffers for this structure
                var currentBuffers = new CMGraphicsLatticePlaneBuffers();
                currentBuffers.Structure = structure;
                // Only the planes are taken from the cards; ProcessPlanes never sees the cards
                // themselves.
                var planes =  PlanesToDraw[structure].Select(p => p.Plane).ToList<Model.CMLatticePlane>();

                ProcessPlanes(planes, structure, currentBuffers);
                // Hidden structures still get buffers built and stored, so they can be shown later
                // without a rebuild, but they are not added to the draw list.
                if (structure.Visible) buffers.Add(currentBuffers);
                BuffersByStructure[structure] = currentBuffers;
            }

            //Update the lists
            CurrentPlanes = new Dictionary<Model.CMStructure, List<CMGraphicsLatticePlaneCard>>(PlanesToDraw);

            AllBuffers = new List<CMGraphicsLatticePlaneBuffers>(buffers);
        }

        /// <summary>
        /// Slices each plane against the crystal's plotting range into polygons and packs them into
        /// flat arrays. Every polygon's vertex indices are followed by 0xFFFF, which Draw sets as
        /// the primitive restart index. For example, polygons of 4 and 3 points give the indices
        /// 0,1,2,3,0xFFFF,4,5,6,0xFFFF and Total = 9.
        /// </summary>
        private void ProcessPlanes(List<Model.CMLatticePlane> planes, Model.CMStructure structure, CMGraphicsLatticePlaneBuffers buffers)
        {
            // Only crystals have the orientation matrix and range needed for slicing; for any
            // other structure nothing is uploaded and the buffers' Total is not set here.
            if (structure is not Model.CMCrystal crystal) return;

            List<List<CMVector>> allIntercepts = new List<List<CMVector>>();
            List<CMColor> allColors = new List<CMColor>();
            List<CMVector> allNormals = new List<CMVector>();

            CMMatrix om = CMMatrixMath.OrientationMatrixWithMetricTensor(crystal.DirectMetricTensor);

            uint offset = 0;
            List<uint> indices = new List<uint>();

            foreach (var plane in planes)
            {
                // Each plane can yield several polygons, each a list of points in drawing order.
                List<List<CMVector>> intercepts = plane.Intercepts(crystal.OriMat, crystal.RangeMin, crystal.RangeMax);

                foreach (List<CMVector>  currentIntercepts in intercepts)
                {
                    int numIntercepts = currentIntercepts.Count - 1;

                    // A polygon with fewer than three points is skipped, which also guarantees
                    // that indices 0 to 2 below exist.
                    if (numIntercepts < 2) continue;

                    CMVector v0 = currentIntercepts[0];
                    CMVector v1 = currentIntercepts[1];
                    CMVector v2 = currentIntercepts[2];
                    // The two edges run from the second point to the first and to the third. The
                    // normal is Cross(e1, e0), normalized, so the winding of the points decides
                    // which side it faces.
                    CMVector e0 = CMVectorMath.SubtractVector(v0, v1);
                    CMVector e1 = CMVectorMath.SubtractVector(v2, v1);
                    CMVector no = CMVectorMath.Cross(e1, e0);
                    CMVectorMath.NormalizeInPlace(no);

                    // Indices continue from offset, so every polygon addresses its own slice of
                    // the shared vertex array.
                    indices.AddRange(currentIntercepts.Select((s, i) => (uint)(offset + i)));
                    indices.Add(0xFFFF);

                    // Each vertex in a polygon gets the same flat normal, so the normal, colour
                    // and vertex arrays stay aligned one entry per point.
                    allNormals.AddRange(Enumerable.Repeat(no, currentIntercepts.Count));
                    // The plane's RGB is kept, and its alpha is replaced by the plane's opacity.
                    allColors.AddRange(Enumerable.Repeat(plane.Color, currentIntercepts.Count).Select(c => new CMColor(c.Red, c.Green, c.Blue, plane.Opacity)));

                    allIntercepts.Add(currentIntercepts);

                    // For example, after polygons of 4 and 3 points offset is 7, so the next
                    // polygon's first index is 7.
                    offset += (uint)currentIntercepts.Count;
                }
            }

            // Points are flattened to x,y,z floats in the same order the indices were issued.
            float[] vertices = allIntercepts.SelectMany(list => list).SelectMany(v => new float[] { (float)v.X, (float)v.Y, (float)v.Z }).ToArray();
            uint[] faces = indices.ToArray();
            float[] colors = allColors.SelectMany(color => new float[] { (float)color.Red, (float)color.Green, (float)color.Blue, (float)color.Alpha }).ToArray();
            float[] normals = allNormals.SelectMany(normal => new float[] { (float)normal.X, (float)normal.Y, (float)normal.Z }).ToArray();

            //Send to buffers
            gl.BindVertexArray(buffers.VertexArray);

            gl.BindBuffer(gl.GL_ARRAY_BUFFER, buffers.VertexBuffer);
            // The size argument is in bytes: 4 per float, and also 4 per uint for the index
            // buffer.
            gl.BufferData(gl.GL_ARRAY_BUFFER, 4 * vertices.Length, vertices, gl.GL_STATIC_DRAW);

            gl.BindBuffer(gl.GL_ARRAY_BUFFER, buffers.NormalBuffer);
            gl.BufferData(gl.GL_ARRAY_BUFFER, 4 * normals.Length, normals, gl.GL_STATIC_DRAW);

            gl.BindBuffer(gl.GL_ARRAY_BUFFER, buffers.ColorBuffer);
            gl.BufferData(gl.GL_ARRAY_BUFFER, 4 * colors.Length, colors, gl.GL_STATIC_DRAW);

            gl.BindBuffer(gl.GL_ELEMENT_ARRAY_BUFFER, buffers.ElementBuffer);
            gl.BufferData(gl.GL_ELEMENT_ARRAY_BUFFER, 4 * faces.Length, faces, gl.GL_STATIC_DRAW);

            // Total counts the trailing 0xFFFF of the last polygon; the draw calls pass Total - 1
            // to leave it out.
            buffers.Total = indices.Count;

            return;
        }


        //
        // Drawing
        //

        public void Draw(CMGraphicsEngine graphicsEngine, CMGraphicsVolumeManager volumeManager, bool drawingPreview)
        {
            // The restart index must match the 0xFFFF markers written by ProcessPlanes, so that
            // each polygon starts a new fan or loop.
            gl.Enable(gl.GL_PRIMITIVE_RESTART);
            gl.PrimitiveRestartIndex(0xFFFF);

            foreach (var buffers in AllBuffers)
            {
                //Get volume datasets projected in the plane
                
                var volumeDatasets = volumeManager.DatasetsForStructure(buffers.Structure);
                // Only datasets in projection display mode with a non-empty threshold range (Min <
                // Max) are painted onto the planes; a null result from the volume manager means
                // none.
                var volumes = volumeDatasets?.Where(v => v.DisplayMode == Model.CMVolumeDisplayMode.kVolumeDisplayModeProjection && v.Threshold.Min < v.Threshold.Max).ToArray();

                if (volumes is not null && volumes.Length > 0)
                {
                    // Keeping at most four datasets also keeps the per-volume uniform arrays of
                    // length four in the slice DrawPlanes within bounds.
                    if (volumes.Length > 4)
                    {
                        //Work around that there can only be four active volumes in the shader
                        var temp = new Model.CMVolumetricDataset[4];
                        Array.Copy(volumes, temp, 4);
                        volumes = temp;
                    }
                
                    DrawPlanes(graphicsEngine, gl.GL_TRIANGLE_FAN, volumes, buffers, drawingPreview);
                }
                else
                    DrawPlanes(graphicsEngine, gl.GL_TRIANGLE_FAN, buffers);

                // The outline is drawn over every structure's planes whichever fill path ran,
                // using the same indices as a line loop.
                DrawPlanes(graphicsEngine, gl.GL_LINE_LOOP, buffers);
            }

            gl.Disable(gl.GL_PRIMITIVE_RESTART);
        }

        /// <summary>
        /// Draws with the plain fill shader or the outline shader, depending on mode. Nothing is
        /// drawn unless the plot specs are transparent.
        /// </summary>
        private void DrawPlanes(CMGraphicsEngine graphicsEngine, uint mode, CMGraphicsLatticePlaneBuffers buffers)
        {
            uint shaderProgram = mode == gl.GL_TRIANGLE_FAN ? graphicsEngine.SetActiveShaderProgram("latticePlaneShader") : graphicsEngine.SetActiveShaderProgram("latticePlaneOutlineShader");

            //Get uniforms
            int om_uniform = gl.GetUniformLocation(shaderProgram, "orientationMatrix");
            int pm_uniform = gl.GetUniformLocation(shaderProgram, "projectionMatrix");
            int depth_uniform = gl.GetUniformLocation(shaderProgram, "isDepthProfiling");
            int depth_minima_uniform = gl.GetUniformLocation(shaderProgram, "depthMinima");
            int transparent_uniform = gl.GetUniformLocation(shaderProgram, "isTransparent");
            int center_uniform = gl.GetUniformLocation(shaderProgram, "structureCentre");
            int plane_reflect_uniform = gl.GetUniformLocation(shaderProgram, "latticePlaneReflectivity");
            int enabled_uniform = gl.GetUniformLocation(shaderProgram, "lightEnabled");
            int position_uniform = gl.GetUniformLocation(shaderProgram, "lightPositions");
            int ambient_uniform = gl.GetUniformLocation(shaderProgram, "ambientIntensity");
            int rotation_uniform = gl.GetUniformLocation(shaderProgram, "rotationMatrix");
            int screen_size_uniform = gl.GetUniformLocation(shaderProgram, "screenSize");
            int line_width_uniform = gl.GetUniformLocation(shaderProgram, "lineWidth");

            //Set shared uniforms
            Model.CMPlotSpecs ps = graphicsEngine.ActivePlotSpecs;

            if (!ps.Transparent) return;

            gl.Disable(gl.GL_CULL_FACE);

            // A location of -1 means the active program has no such uniform, so the light block is
            // skipped for a program without it.
            if (position_uniform != -1)
            {
                // Four vec4s are packed, each a light direction in xyz with its point intensity in
                // w.
                var lightPositions = new float[] { (float)ps.LightDirection1.X, (float)ps.LightDirection1.Y, (float)ps.LightDirection1.Z, (float)ps.PointIntensity1,
                (float)ps.LightDirection2.X, (float)ps.LightDirection2.Y, (float)ps.LightDirection2.Z, (float)ps.PointIntensity2,
                (float)ps.LightDirection3.X, (float)ps.LightDirection3.Y, (float)ps.LightDirection3.Z, (float)ps.PointIntensity3,
                (float)ps.LightDirection4.X, (float)ps.LightDirection4.Y, (float)ps.LightDirection4.Z, (float)ps.PointIntensity4 };

                gl.Uniform4fv(position_uniform, 4, lightPositions);
                // Elements after the first are addressed as enabled_uniform + 1 to + 3, which
                // relies on the lightEnabled array elements having consecutive locations.
                gl.Uniform1i(enabled_uniform, ps.UseSpotlight1 ? 1 : 0);
                gl.Uniform1i(enabled_uniform + 1, ps.UseSpotlight2 ? 1 : 0);
                gl.Uniform1i(enabled_uniform + 2, ps.UseSpotlight3 ? 1 : 0);
                gl.Uniform1i(enabled_uniform + 3, ps.UseSpotlight4 ? 1 : 0);
            }

            // With ambient lighting off the shader receives zero rather than the stored intensity.
            gl.Uniform1f(ambient_uniform, ps.UseAmbientLighting ? (float)ps.AmbientIntensity : 0.0f);
            gl.UniformMatrix4fv(pm_uniform, 1, 0, ps.ProjectionMatrix.to_array());

            Model.CMStructure structure = buffers.Structure;

            //Bind the crystal's rotations
            mat4 om = structure.OriMat.ToMat4();
            // The orientation matrix is uploaded with transpose set to true, while the projection
            // matrix above is not transposed.
            gl.UniformMatrix4fv(om_uniform, 1, gl.GL_TRUE, om.to_array());
            if (rotation_uniform != -1) gl.UniformMatrix4fv(rotation_uniform, 1, gl.GL_TRUE, structure.GLRotationMatrix.to_array());

            // The line width is sent only together with the screen size, since both are guarded by
            // the screen-size location.
            if (screen_size_uniform != -1)
            {
                gl.Uniform2f(screen_size_uniform, graphicsEngine.ViewportWidth, graphicsEngine.ViewportHeight);
                gl.Uniform1f(line_width_uniform, (float)structure.LatticePlaneEdgeWidth);
            }

            gl.Uniform4f(center_uniform, (float)structure.PlotCentre.X, (float)structure.PlotCentre.Y, (float)structure.PlotCentre.Z, 0.0f);
            gl.Uniform1i(depth_uniform, ps.UseDepthFading ? 1 : 0);
            gl.Uniform1i(transparent_uniform, 1);
            gl.Uniform1i(depth_minima_uniform, 7);
            if (plane_reflect_uniform != -1) gl.Uniform4f(plane_reflect_uniform, (float)structure.PlaneReflectivity.Ambient, (float)structure.PlaneReflectivity.Diffuse, (float)structure.PlaneReflectivity.Specular, structure.PlaneReflectivity.Focus);

            {
                //plane
                gl.BindVertexArray(buffers.VertexArray);

                gl.BindBuffer(gl.GL_ARRAY_BUFFER, buffers.VertexBuffer);
                gl.VertexAttribPointer(0, 3, gl.GL_FLOAT, false, 0, IntPtr.Zero);
                gl.EnableVertexAttribArray(0);

                gl.BindBuffer(gl.GL_ARRAY_BUFFER, buffers.ColorBuffer);
                gl.VertexAttribPointer(1, 4, gl.GL_FLOAT, false, 0, IntPtr.Zero);
                gl.EnableVertexAttribArray(1);

                // Normals are bound only for the fill pass; the outline pass uses positions and
                // colours.
                if (mode == gl.GL_TRIANGLE_FAN)
                {
                    gl.BindBuffer(gl.GL_ARRAY_BUFFER, buffers.NormalBuffer);
                    gl.VertexAttribPointer(2, 3, gl.GL_FLOAT, false, 0, IntPtr.Zero);
                    gl.EnableVertexAttribArray(2);
                }

                gl.BindBuffer(gl.GL_ELEMENT_ARRAY_BUFFER, buffers.ElementBuffer);
                // The count leaves out the final restart marker, for example 8 of 9 indices for
                // polygons of 4 and 3 points.
                gl.DrawElements(mode, buffers.Total - 1, gl.GL_UNSIGNED_INT, IntPtr.Zero);
            }

            return;
        }

        /// <summary>
        /// Like the volume DrawPlanes below, but it takes the voxel offsets from each dataset's
        /// plot range, and it sets neither the volume count nor the per-volume saturation, remap
        /// and opacity uniforms.
        /// </summary>
        private void DrawPlanesOld(CMGraphicsEngine graphicsEngine, uint mode, Model.CMVolumetricDataset[] volumes, CMGraphicsLatticePlaneBuffers buffers, bool preview)
        {

            Model.CMPlotSpecs ps = graphicsEngine.ActivePlotSpecs;

            // Returning before any texture unit is taken means there is nothing to release on this
            // path.
            if (!ps.Transparent) return;

            //Shader

            uint shaderProgram = mode == gl.GL_TRIANGLE_FAN ? graphicsEngine.SetActiveShaderProgram("latticePlaneSliceShader") : graphicsEngine.SetActiveShaderProgram("latticePlaneOutlineShader");
            //Get uniforms
            int om_uniform = gl.GetUniformLocation(shaderProgram, "orientationMatrix");
            int pm_uniform = gl.GetUniformLocation(shaderProgram, "projectionMatrix");
            int depth_minima_uniform = gl.GetUniformLocation(shaderProgram, "depthMinima");
            int transparent_uniform = gl.GetUniformLocation(shaderProgram, "isTransparent");

            int center_uniform = gl.GetUniformLocation(shaderProgram, "structureCentre");
            int texture_coordMin_uniform = gl.GetUniformLocation(shaderProgram, "texCoordMin");
            int texture_coordScale_uniform = gl.GetUniformLocation(shaderProgram, "texCoordScale");
            int[] volumeTexture_uniforms = new int[4];
            volumeTexture_uniforms[0] = gl.GetUniformLocation(shaderProgram, "volumeTexture0");
            volumeTexture_uniforms[1] = gl.GetUniformLocation(shaderProgram, "volumeTexture1");
            volumeTexture_uniforms[2] = gl.GetUniformLocation(shaderProgram, "volumeTexture2");
            volumeTexture_uniforms[3] = gl.GetUniformLocation(shaderProgram, "volumeTexture3");
            int[] offset_uniforms = new int[4];
            offset_uniforms[0] = gl.GetUniformLocation(shaderProgram, "offset0");
            offset_uniforms[1] = gl.GetUniformLocation(shaderProgram, "offset1");
            offset_uniforms[2] = gl.GetUniformLocation(shaderProgram, "offset2");
            offset_uniforms[3] = gl.GetUniformLocation(shaderProgram, "offset3");
            int[] range_uniforms = new int[4];
            range_uniforms[0] = gl.GetUniformLocation(shaderProgram, "range0");
            range_uniforms[1] = gl.GetUniformLocation(shaderProgram, "range1");
            range_uniforms[2] = gl.GetUniformLocation(shaderProgram, "range2");
            range_uniforms[3] = gl.GetUniformLocation(shaderProgram, "range3");

            int[] transferFunction_uniforms = new int[4];
            transferFunction_uniforms[0] = gl.GetUniformLocation(shaderProgram, "transferFunction0");
            transferFunction_uniforms[1] = gl.GetUniformLocation(shaderProgram, "transferFunction1");
            transferFunction_uniforms[2] = gl.GetUniformLocation(shaderProgram, "transferFunction2");
            transferFunction_uniforms[3] = gl.GetUniformLocation(shaderProgram, "transferFunction3");
            int transferFunctions_uniform = gl.GetUniformLocation(shaderProgram, "transferFunctions");
            int numberOfVolumes_uniform = gl.GetUniformLocation(shaderProgram, "numberOfVolumes");
            int[] threshold_uniforms = new int[4];
            threshold_uniforms[0] = gl.GetUniformLocation(shaderProgram, "threshold0");
            threshold_uniforms[1] = gl.GetUniformLocation(shaderProgram, "threshold1");
            threshold_uniforms[2] = gl.GetUniformLocation(shaderProgram, "threshold2");
            threshold_uniforms[3] = gl.GetUniformLocation(shaderProgram, "threshold3");

            //Activate the specified volume units
            //Gather nshader data for these volumes, add uniforms
            uint[] volumeUnits = new uint[4];

            //Set up transfer function uniform
            uint transferFunctionUnit = graphicsEngine.GetTextureUnit();
            gl.ActiveTexture(transferFunctionUnit);
            gl.BindTexture(gl.GL_TEXTURE_2D_ARRAY, graphicsEngine.TransferFunctionTexture);
            // A sampler uniform takes the unit number counted from GL_TEXTURE0, not the
            // GL_TEXTUREn enum itself.
            gl.Uniform1i(transferFunctions_uniform, (int)transferFunctionUnit - gl.GL_TEXTURE0);

            for (int i = 0; i < volumes.Length; i++)
            {
                volumeUnits[i] = graphicsEngine.GetTextureUnit();
                var volume = volumes[i];
                CMGraphicsVolume gmVolume = volume.GraphicsVolume;
                gl.ActiveTexture(volumeUnits[i]);
                // A preview render samples the dataset's preview texture instead of the full one.
                gl.BindTexture(gl.GL_TEXTURE_3D, preview ? gmVolume.GLPreviewTexture : gmVolume.GLTexture);
                var gl_id = (int)volumeUnits[i] - gl.GL_TEXTURE0;
                gl.Uniform1i(volumeTexture_uniforms[i], gl_id);
                gl.Uniform2f(threshold_uniforms[i], (float)volume.Threshold.Min, (float)volume.Threshold.Max);

                CMVector thresholdMin = volume.PlotRangeMin;
                CMVector thresholdMax = volume.PlotRangeMax;
                CMVector voxelSize = volume.VoxelSize();

                float[] voxelTextureUnits = new float[] { 1.0f / volume.NumVoxels[0], 1.0f / volume.NumVoxels[1], 1.0f / volume.NumVoxels[2] };
                float[] scale = new float[3];
                float[] minVoxelOffset = new float[3];
                float[] maxVoxelOffset = new float[3];
                for (int iOffset = 0; iOffset < 3; iOffset++)
                {
                    minVoxelOffset[iOffset] = (int)(thresholdMin[iOffset] / voxelSize[iOffset] - Math.Floor(thresholdMin[iOffset] / voxelSize[iOffset]));
                    minVoxelOffset[iOffset] *= voxelTextureUnits[iOffset];

                    maxVoxelOffset[iOffset] = (int)(Math.Ceiling(thresholdMax[iOffset] / voxelSize[iOffset]) - thresholdMax[iOffset] / voxelSize[iOffset]);
                    maxVoxelOffset[iOffset] *= voxelTextureUnits[iOffset];

                    scale[iOffset] = 1.0f - (maxVoxelOffset[iOffset] + minVoxelOffset[iOffset]);

                    minVoxelOffset[iOffset] += voxelTextureUnits[iOffset] * 0.5f;

                }
                gl.Uniform3fv(offset_uniforms[i], 1, minVoxelOffset);
                gl.Uniform3fv(range_uniforms[i], 1, scale);
                gl.Uniform1f(transferFunction_uniforms[i], (int)volume.ColorScale - 1);
            }

            //Disable cull face since PlotSpecs says so
            gl.Disable(gl.GL_CULL_FACE);

            //Set shared uniforms
            Model.CMStructure structure = buffers.Structure;

            //Bind the crystal's rotations
            mat4 om = structure.OriMat.ToMat4();
            gl.UniformMatrix4fv(om_uniform, 1, gl.GL_TRUE, om.to_array());

            gl.UniformMatrix4fv(pm_uniform, 1, 0, ps.ProjectionMatrix.to_array());
            gl.Uniform4f(center_uniform, (float)structure.PlotCentre.X, (float)structure.PlotCentre.Y, (float)structure.PlotCentre.Z, 0.0f);
            gl.Uniform1i(depth_minima_uniform, 7);
            gl.Uniform1i(transparent_uniform, 1);

            //Set up the texture coordinate uniforms
            Model.CMCrystal crystal = (Model.CMCrystal)structure;
            CMVector vecMin = crystal.RangeMin;
            CMVector vecMax = crystal.RangeMax;
            CMVector vecScale = CMVectorMath.SubtractVector(vecMax, vecMin);
            vecScale = new CMVector(1 / vecScale.X, 1 / vecScale.Y, 1 / vecScale.Z);
            gl.Uniform3f(texture_coordMin_uniform, (float)vecMin.X, (float)vecMin.Y, (float)vecMin.Z);
            gl.Uniform3f(texture_coordScale_uniform, (float)vecScale.X, (float)vecScale.Y, (float)vecScale.Z);

            //Plane
            gl.BindVertexArray(buffers.VertexArray);

            gl.BindBuffer(gl.GL_ARRAY_BUFFER, buffers.VertexBuffer);
            gl.VertexAttribPointer(0, 3, gl.GL_FLOAT, false, 0, IntPtr.Zero);
            gl.EnableVertexAttribArray(0);

            gl.BindBuffer(gl.GL_ARRAY_BUFFER, buffers.ColorBuffer);
            gl.VertexAttribPointer(1, 4, gl.GL_FLOAT, false, 0, IntPtr.Zero);
            gl.EnableVertexAttribArray(1);


            gl.BindBuffer(gl.GL_ARRAY_BUFFER, buffers.NormalBuffer);
            gl.VertexAttribPointer(2, 3, gl.GL_FLOAT, false, 0, IntPtr.Zero);
            gl.EnableVertexAttribArray(2);

            gl.BindBuffer(gl.GL_ELEMENT_ARRAY_BUFFER, buffers.ElementBuffer);
            // Drawn with the slice shader's full attribute set, including normals, whatever the
            // mode.
            gl.DrawElements(mode, buffers.Total - 1, gl.GL_UNSIGNED_INT, IntPtr.Zero);

            // Units are returned so the engine can reuse them on later draws.
            for (int i = 0; i < volumes.Length; i++)
            {
                graphicsEngine.ReleaseTextureUnit(volumeUnits[i]);
            }

            graphicsEngine.ReleaseTextureUnit(transferFunctionUnit);
        }

        /// <summary>
        /// Fills the planes with the slice shader, which samples up to four 3D volume textures plus
        /// the shared transfer-function array texture. For each volume it computes the texture
        /// offset and scale that map the structure's range onto that volume's voxel grid. Every
        /// texture unit taken from the engine is released after the draw.
        /// </summary>
        private void DrawPlanes(CMGraphicsEngine graphicsEngine, uint mode, Model.CMVolumetricDataset[] volumes, CMGraphicsLatticePlaneBuffers buffers, bool preview)
        {

            Model.CMPlotSpecs ps = graphicsEngine.ActivePlotSpecs;

            // Returning before any texture unit is taken means there is nothing to release when
            // the plot is not transparent.
            if (!ps.Transparent) return;

            //Shader

            uint shaderProgram = mode == gl.GL_TRIANGLE_FAN ? graphicsEngine.SetActiveShaderProgram("latticePlaneSliceShader") : graphicsEngine.SetActiveShaderProgram("latticePlaneOutlineShader");
            //Get uniforms
            int om_uniform = gl.GetUniformLocation(shaderProgram, "orientationMatrix");
            int pm_uniform = gl.GetUniformLocation(shaderProgram, "projectionMatrix");
            int depth_minima_uniform = gl.GetUniformLocation(shaderProgram, "depthMinima");
            int transparent_uniform = gl.GetUniformLocation(shaderProgram, "isTransparent");

            int center_uniform = gl.GetUniformLocation(shaderProgram, "structureCentre");
            int texture_coordMin_uniform = gl.GetUniformLocation(shaderProgram, "texCoordMin");
            int texture_coordScale_uniform = gl.GetUniformLocation(shaderProgram, "texCoordScale");
            int[] volumeTexture_uniforms = new int[4];
            volumeTexture_uniforms[0] = gl.GetUniformLocation(shaderProgram, "volumeTexture0");
            volumeTexture_uniforms[1] = gl.GetUniformLocation(shaderProgram, "volumeTexture1");
            volumeTexture_uniforms[2] = gl.GetUniformLocation(shaderProgram, "volumeTexture2");
            volumeTexture_uniforms[3] = gl.GetUniformLocation(shaderProgram, "volumeTexture3");
            int[] offset_uniforms = new int[4];
            offset_uniforms[0] = gl.GetUniformLocation(shaderProgram, "offset0");
            offset_uniforms[1] = gl.GetUniformLocation(shaderProgram, "offset1");
            offset_uniforms[2] = gl.GetUniformLocation(shaderProgram, "offset2");
            offset_uniforms[3] = gl.GetUniformLocation(shaderProgram, "offset3");
            int[] range_uniforms = new int[4];
            range_uniforms[0] = gl.GetUniformLocation(shaderProgram, "range0");
            range_uniforms[1] = gl.GetUniformLocation(shaderProgram, "range1");
            range_uniforms[2] = gl.GetUniformLocation(shaderProgram, "range2");
            range_uniforms[3] = gl.GetUniformLocation(shaderProgram, "range3");

            int[] saturation_uniforms = new int[4];
            saturation_uniforms[0] = gl.GetUniformLocation(shaderProgram, "showSaturation0");
            saturation_uniforms[1] = gl.GetUniformLocation(shaderProgram, "showSaturation1");
            saturation_uniforms[2] = gl.GetUniformLocation(shaderProgram, "showSaturation2");
            saturation_uniforms[3] = gl.GetUniformLocation(shaderProgram, "showSaturation3");

            int[] transferFunction_uniforms = new int[4];
            transferFunction_uniforms[0] = gl.GetUniformLocation(shaderProgram, "transferFunction0");
            transferFunction_uniforms[1] = gl.GetUniformLocation(shaderProgram, "transferFunction1");
            transferFunction_uniforms[2] = gl.GetUniformLocation(shaderProgram, "transferFunction2");
            transferFunction_uniforms[3] = gl.GetUniformLocation(shaderProgram, "transferFunction3");
            int transferFunctions_uniform = gl.GetUniformLocation(shaderProgram, "transferFunctions");
            int numberOfVolumes_uniform = gl.GetUniformLocation(shaderProgram, "numberOfVolumes");
            int[] threshold_uniforms = new int[4];
            threshold_uniforms[0] = gl.GetUniformLocation(shaderProgram, "threshold0");
            threshold_uniforms[1] = gl.GetUniformLocation(shaderProgram, "threshold1");
            threshold_uniforms[2] = gl.GetUniformLocation(shaderProgram, "threshold2");
            threshold_uniforms[3] = gl.GetUniformLocation(shaderProgram, "threshold3");
            // Like the light uniforms, the remap and opacity arrays are addressed as base location
            // + i, which relies on consecutive element locations.
            int remap_uniform = gl.GetUniformLocation(shaderProgram, "remapColorScales");
            int opacities_uniform = gl.GetUniformLocation(shaderProgram, "volumeOpacities");

            //Activate the specified volume units
            //Gather nshader data for these volumes, add uniforms
            uint[] volumeUnits = new uint[4];

            //Set up transfer function uniforms
            uint transferFunctionUnit = graphicsEngine.GetTextureUnit();
            gl.ActiveTexture(transferFunctionUnit);
            gl.BindTexture(gl.GL_TEXTURE_2D_ARRAY, graphicsEngine.TransferFunctionTexture);
            // The sampler is given the unit number counted from GL_TEXTURE0.
            gl.Uniform1i(transferFunctions_uniform, (int)transferFunctionUnit - gl.GL_TEXTURE0);

            //Structure range used for the voxel offsets and texture coordinates
            Model.CMStructure structure = buffers.Structure;
            CMVector vecMin = structure.RangeMin;
            CMVector vecMax = structure.RangeMax;

            // volumes.Length is at most four here because Draw caps it, so the four-element
            // uniform and unit arrays stay in bounds.
            for (int i = 0; i < volumes.Length; i++)
            {
                volumeUnits[i] = graphicsEngine.GetTextureUnit();
                var volume = volumes[i];
                CMGraphicsVolume gmVolume = volume.GraphicsVolume;
                gl.ActiveTexture(volumeUnits[i]);
                // A preview render samples the dataset's preview texture instead of the full one.
                gl.BindTexture(gl.GL_TEXTURE_3D, preview ? gmVolume.GLPreviewTexture : gmVolume.GLTexture);
                var gl_id = (int)volumeUnits[i] - gl.GL_TEXTURE0;
                gl.Uniform1i(volumeTexture_uniforms[i], gl_id);
                gl.Uniform2f(threshold_uniforms[i], (float)volume.Threshold.Min, (float)volume.Threshold.Max);
                gl.Uniform1i(remap_uniform + i, volume.RemapColourScale ? 1 : 0);
                gl.Uniform1f(opacities_uniform + i, (float)volume.Opacity);

                CMVector voxelSize = volume.VoxelSize();

                // One voxel expressed as a fraction of the texture, e.g. 10 voxels give 0.1.
                float[] voxelTextureUnits = new float[] { 1.0f / volume.NumVoxels.X, 1.0f / volume.NumVoxels.Y, 1.0f / volume.NumVoxels.Z };
                float[] scale = new float[3];
                float[] minVoxelOffset = new float[3];
                float[] maxVoxelOffset = new float[3];

                // Per axis, minOffset is the fractional voxel position of the range start and
                // maxOffset the distance from the range end up to the next voxel boundary, both in
                // texture units. For example, min 2.5 and max 7.2 with voxel size 1 and 10 voxels
                // give 0.05 and 0.08, so the scale is 0.87.
                minVoxelOffset[0] = (float)(vecMin.X / voxelSize.X - Math.Floor(vecMin.X / voxelSize.X));
                minVoxelOffset[0] *= voxelTextureUnits[0];

                maxVoxelOffset[0] = (float)(Math.Ceiling(vecMax.X / voxelSize.X) - vecMax.X / voxelSize.X);
                maxVoxelOffset[0] *= voxelTextureUnits[0];

                scale[0] = 1.0f - (maxVoxelOffset[0] + minVoxelOffset[0]);

                // Adding half a voxel moves the offset onto texel centres; in the example 0.05
                // becomes 0.1.
                minVoxelOffset[0] += voxelTextureUnits[0] * 0.5f;

                minVoxelOffset[1] = (float)(vecMin.Y / voxelSize.Y - Math.Floor(vecMin.Y / voxelSize.Y));
                minVoxelOffset[1] *= voxelTextureUnits[1];

                maxVoxelOffset[1] = (float)(Math.Ceiling(vecMax.Y / voxelSize.Y) - vecMax.Y / voxelSize.Y);
                maxVoxelOffset[1] *= voxelTextureUnits[1];

                scale[1] = 1.0f - (maxVoxelOffset[1] + minVoxelOffset[1]);

                minVoxelOffset[1] += voxelTextureUnits[1] * 0.5f;

                minVoxelOffset[2] = (float)(vecMin.Z / voxelSize.Z - Math.Floor(vecMin.Z / voxelSize.Z));
                minVoxelOffset[2] *= voxelTextureUnits[2];

                maxVoxelOffset[2] = (float)(Math.Ceiling(vecMax.Z / voxelSize.Z) - vecMax.Z / voxelSize.Z);
                maxVoxelOffset[2] *= voxelTextureUnits[2];

                scale[2] = 1.0f - (maxVoxelOffset[2] + minVoxelOffset[2]);

                minVoxelOffset[2] += voxelTextureUnits[2] * 0.5f;

                gl.Uniform3f(offset_uniforms[i], minVoxelOffset[0], minVoxelOffset[1], minVoxelOffset[2]);
                gl.Uniform3f(range_uniforms[i], scale[0], scale[1], scale[2]);
                gl.Uniform1i(saturation_uniforms[i], volume.ShowSaturation ? 1 : 0);
                //pass the color scale index to the shader
                gl.Uniform1f(transferFunction_uniforms[i], (int)volume.ColorScale - 1);
            }

            // Tells the shader how many of the four texture slots hold data.
            gl.Uniform1i(numberOfVolumes_uniform, volumes.Length);

            //Disable cull face since PlotSpecs says so
            gl.Disable(gl.GL_CULL_FACE);

            //Bind the crystal's rotations
            mat4 om = structure.OriMat.ToMat4();
            gl.UniformMatrix4fv(om_uniform, 1, gl.GL_TRUE, om.to_array());

            gl.UniformMatrix4fv(pm_uniform, 1, 0, ps.ProjectionMatrix.to_array());
            gl.Uniform4f(center_uniform, (float)structure.PlotCentre.X, (float)structure.PlotCentre.Y, (float)structure.PlotCentre.Z, 0.0f);
            gl.Uniform1i(depth_minima_uniform, 7);
            gl.Uniform1i(transparent_uniform, 1);

            //Set up the texture coordinate uniforms
            CMVector vecScale = CMVectorMath.SubtractVector(vecMax, vecMin);
            vecScale = new CMVector(1 / vecScale.X, 1 / vecScale.Y, 1 / vecScale.Z);
            gl.Uniform3f(texture_coordMin_uniform, (float)vecMin.X, (float)vecMin.Y, (float)vecMin.Z);
            gl.Uniform3f(texture_coordScale_uniform, (float)vecScale.X, (float)vecScale.Y, (float)vecScale.Z);

            //Plane
            gl.BindVertexArray(buffers.VertexArray);

            gl.BindBuffer(gl.GL_ARRAY_BUFFER, buffers.VertexBuffer);
            gl.VertexAttribPointer(0, 3, gl.GL_FLOAT, false, 0, IntPtr.Zero);
            gl.EnableVertexAttribArray(0);

            gl.BindBuffer(gl.GL_ARRAY_BUFFER, buffers.ColorBuffer);
            gl.VertexAttribPointer(1, 4, gl.GL_FLOAT, false, 0, IntPtr.Zero);
            gl.EnableVertexAttribArray(1);


            gl.BindBuffer(gl.GL_ARRAY_BUFFER, buffers.NormalBuffer);
            gl.VertexAttribPointer(2, 3, gl.GL_FLOAT, false, 0, IntPtr.Zero);
            gl.EnableVertexAttribArray(2);

            gl.BindBuffer(gl.GL_ELEMENT_ARRAY_BUFFER, buffers.ElementBuffer);
            // The count leaves out the final restart marker written by ProcessPlanes.
            gl.DrawElements(mode, buffers.Total - 1, gl.GL_UNSIGNED_INT, IntPtr.Zero);

            // Units are returned in the order they were taken, after the draw has used them.
            for (int i = 0; i < volumes.Length; i++)
            {
                graphicsEngine.ReleaseTextureUnit(volumeUnits[i]);
            }

            graphicsEngine.ReleaseTextureUnit(transferFunctionUnit);
        }
    }
}
