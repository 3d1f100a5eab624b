/*
 * Collects visible polyhedra per structure each frame, turns them into GPU buffer prefabs grouped
 * by polyhedron style, and draws their faces and frame outlines with OpenGL. Callers clear the
 * queue with ClearDrawLists and queue cards with DrawPolyhedron. They then call ProcessLists,
 * which compares the queued cards with those buffered last time, and then Draw. ProcessLists
 * rebuffers only structures whose card sequence changed or whose cached prefabs dropped out of
 * AllBuffers, and reuses the rest. Draw walks AllBuffers twice, once for faces with a
 * style-specific shader and once for outlines with a single outline shader. Both passes read
 * projection, lighting and fading settings from the engine's active plot specs.
 */
using AlreDor.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using glm = GlmNet.glm;

namespace AlreDor.CMGraphics
{
    public class CMGraphicsPolyhedraManager
    {
        #region ================================= VARS =================================

        /// <summary>
        /// One shader entry per buffered style. BufferPolyhedra creates at most one prefab per
        /// entry, so polyhedra whose Style matches none of these six entries are never buffered or
        /// drawn. The three translucent styles share one shader name but stay separate entries, so
        /// each gets its own prefab.
        /// </summary>
        private List<CMGraphicsPolyShader> PolyShaders = new List<CMGraphicsPolyShader>();

        // polyhedra cards for drawing
        private Dictionary<CMStructure, List<CMGraphicsPolyhedronCard>> PolysToDraw = new Dictionary<CMStructure, List<CMGraphicsPolyhedronCard>>();

        // we keep track of a list which indexes the polyhedra whose buffers are currently drawn
        private Dictionary<CMStructure, List<CMGraphicsPolyhedronCard>> CurrentPolys = new Dictionary<CMStructure, List<CMGraphicsPolyhedronCard>>();
        /// <summary>
        /// Prefabs from the last rebuild, per structure; ProcessLists reuses them for unchanged
        /// structures instead of calling BufferPolyhedra again. Entries are set together with
        /// CurrentPolys and removed when the structure is found changed.
        /// </summary>
        private Dictionary<CMStructure, List<CMGraphicsPolyhedronPrefab>> BuffersByStructure = new Dictionary<CMStructure, List<CMGraphicsPolyhedronPrefab>>();

        /// <summary>
        /// Flat list of every prefab that Draw iterates; it is replaced on each rebuild in
        /// ProcessLists and cleared when a frame queues nothing.
        /// </summary>
        private List<CMGraphicsPolyhedronPrefab> AllBuffers = new List<CMGraphicsPolyhedronPrefab>();

        /// <summary>
        /// Used by SequenceEqual in ProcessLists, so two card lists match only with the same length
        /// and pairwise-equal cards in the same order.
        /// </summary>
        private CMGraphicsPolyhedronCardComparer PolyCardComparer = new CMGraphicsPolyhedronCardComparer();

        #endregion

        #region ================================= CTOR =================================

        /// <summary>
        /// Registers six styles in a fixed order, which is also the order of prefabs within each
        /// structure's buffer list and so the draw order within a structure.
        /// </summary>
        public CMGraphicsPolyhedraManager()
        {
            PolyShaders.Add(new CMGraphicsPolyShader(CMPolyStyle.kPolyStyleSolid, "polySolidShader"));
            PolyShaders.Add(new CMGraphicsPolyShader(CMPolyStyle.kPolyStyleSolidShaded, "polySolidShadedShader"));
            PolyShaders.Add(new CMGraphicsPolyShader(CMPolyStyle.kPolyStyleSolidStriped, "polySolidStripedShader"));

            PolyShaders.Add(new CMGraphicsPolyShader(CMPolyStyle.kPolyStyleTranslucent, "polyTranslucentShader"));
            PolyShaders.Add(new CMGraphicsPolyShader(CMPolyStyle.kPolyStyleTranslucentAtom, "polyTranslucentShader"));
            PolyShaders.Add(new CMGraphicsPolyShader(CMPolyStyle.kPolyStyleTranslucentAtomSticks, "polyTranslucentShader"));
        }

        #endregion

        #region ================================ FOR DRAWING =============================

        /// <summary>
        /// Empties only the dictionary. The card lists stay referenced by CurrentPolys, which holds
        /// its own dictionary copy, so ProcessLists can still compare against last frame's cards.
        /// Without this call, new cards are appended to the previous frame's lists.
        /// </summary>
        public void ClearDrawLists()
        {
            PolysToDraw.Clear();
        }

        /// <summary>
        /// Forgets everything cached for one structure, so its next queued cards count as new and
        /// are rebuffered in ProcessLists. AllBuffers keeps its old prefabs until the next rebuild
        /// replaces the list.
        /// </summary>
        public void ClearPolyhedraForStructure(CMStructure structure)
        {
            if (CurrentPolys.ContainsKey(structure))
            {
                CurrentPolys.Remove(structure);
            }

            if (PolysToDraw.ContainsKey(structure))
            {
                PolysToDraw.Remove(structure);
            }

            BuffersByStructure.Remove(structure);
        }

        public void DrawPolyhedron(CMPolyhedron poly, CMStructure structure)
        {
            // Hidden polyhedra get no card, so hiding one changes the card sequence and triggers a
            // rebuffer of its structure.
            if (!poly.Visible) return;

            List<CMGraphicsPolyhedronCard> polyList;

            if (PolysToDraw.ContainsKey(structure))
            {
                polyList = PolysToDraw[structure];
            }
            else
            {
                polyList = new List<CMGraphicsPolyhedronCard>();
                PolysToDraw[structure] = polyList;
            }

            // One card per call, so queuing the same polyhedron twice yields two cards and a
            // different sequence from queuing it once.
            var card = new CMGraphicsPolyhedronCard(poly);

            polyList.Add(card);
        }

        /// <summary>
        /// Decides whether anything changed since the last rebuild, and if so rebuilds AllBuffers,
        /// calling BufferPolyhedra only for changed structures. Must run after the frame's
        /// DrawPolyhedron calls and before Draw.
        /// </summary>
        public void ProcessLists()
        {
            bool differentPolysDetected = false;
            if (CurrentPolys != null)
            {
                // With nothing queued, Draw gets no buffers, but CurrentPolys and
                // BuffersByStructure are kept. If structure S returns next frame with the same
                // cards, its cached prefabs are no longer in AllBuffers, so the check further down
                // marks S as changed and rebuffers it.
                if (PolysToDraw.Count == 0)
                {
                    AllBuffers.Clear();
                    return;
                }
                foreach (var structure in PolysToDraw.Keys)
                {
                    var newPolyList = PolysToDraw[structure]; // new list of polyhedra

                    var curPolyList = CurrentPolys.ContainsKey(structure) ? CurrentPolys[structure] : null;

                    // A structure not drawn last time has no cached prefabs and must be buffered.
                    if (curPolyList is null)
                    {
                        differentPolysDetected = true;
                        continue;
                    }

                    if (!newPolyList.SequenceEqual(curPolyList, PolyCardComparer))
                    {
                        differentPolysDetected = true;
                        // Removing the key makes the rebuild loop below treat this structure as
                        // new and buffer it again.
                        CurrentPolys.Remove(structure); // so the test at the end is negated
                        continue;
                    }

                    // Catches cached prefabs that are no longer in AllBuffers, for example after
                    // the empty-frame clear above; such a structure is dropped from both caches so
                    // it is rebuffered. The removals can run once per missing prefab, and repeated
                    // Remove calls on an absent key just return false.
                    if (BuffersByStructure.ContainsKey(structure))
                    {
                        var buffers = BuffersByStructure[structure];
                        foreach (var buffer in buffers)
                        {
                            if (!AllBuffers.Contains(buffer))
                            {
                                differentPolysDetected = true;
                                CurrentPolys.Remove(structure);   // so the test at the end is negated
                                BuffersByStructure.Remove(structure);
                            }
                        }
                    }
                }
                // A structure drawn last time but missing from this list also counts as a change.
                if (CurrentPolys.Keys.Any(s => !PolysToDraw.ContainsKey(s))) differentPolysDetected = true;
                // This is the only path that leaves AllBuffers untouched: same structures, same
                // card sequences, and every cached prefab still present.
                if (!differentPolysDetected) return; // lists are the same - no need to rebuffer polys
            }

            // Built fresh, so the order follows PolysToDraw's key order and, within each
            // structure, the PolyShaders order.
            var allBuffers = new List<CMGraphicsPolyhedronPrefab>();

            foreach (var structure in PolysToDraw.Keys)
            {
                // Structures still in CurrentPolys passed every check above, so their cached
                // prefabs are reused as they are.
                if (CurrentPolys.ContainsKey(structure))
                {
                    allBuffers.AddRange(BuffersByStructure[structure]);
                    continue;
                }

                var drawCards = PolysToDraw[structure];

                // Cards are reduced back to their polyhedra; BufferPolyhedra splits them by style.
                List<CMPolyhedron> polyhedra = drawCards.Select(card => card.Poly).ToList();
                List<CMGraphicsPolyhedronPrefab> buffers = BufferPolyhedra(polyhedra, structure);
                allBuffers.AddRange(buffers);
                BuffersByStructure[structure] = buffers;
            }

            // A copy, not the same dictionary, because ClearDrawLists clears PolysToDraw; sharing
            // it would empty CurrentPolys too, and every next frame would count as changed. The
            // card lists themselves are shared by both dictionaries.
            CurrentPolys = new Dictionary<CMStructure, List<CMGraphicsPolyhedronCard>>(PolysToDraw);
            // Replacing the list drops the prefabs of structures that are no longer queued.
            AllBuffers = new List<CMGraphicsPolyhedronPrefab>(allBuffers);
        }

        /// <summary>
        /// Groups polyhedra by style in PolyShaders order, one prefab per style present. Example:
        /// two solid and one translucent polyhedron give two prefabs, solid first and translucent
        /// second. Styles with no polyhedra add nothing, and an empty input gives an empty list.
        /// </summary>
        List<CMGraphicsPolyhedronPrefab> BufferPolyhedra(List<CMPolyhedron> polyhedra, CMStructure structure)
        {
            var res = new List<CMGraphicsPolyhedronPrefab>();

            foreach (var shader in PolyShaders)
            {
                var polysWithStyle = polyhedra.Where(poly => poly.Style == shader.PolyStyle).ToList();
                if (polysWithStyle.Count > 0)
                {
                    CMGraphicsPolyhedronPrefab buffer = new CMGraphicsPolyhedronPrefab(shader.PolyStyle);

                    buffer.BufferPolyhedra(polysWithStyle, structure);
                    res.Add(buffer);
                }
            }
            return res;
        }

        #endregion

        #region ================================= for DRAWING ============================

        /// <summary>
        /// Faces first, then outlines. Outlines are requested without curvature shading, so
        /// DrawFrameLines' depth-fading-plus-curvature check never stops them on this path.
        /// </summary>
        public void Draw(CMGraphicsEngine graphicsEngine)
        {
            DrawPolyhedraFaces(graphicsEngine);
            DrawPolyhedraFrames(graphicsEngine, false);
        }

        void DrawPolyhedraFaces(CMGraphicsEngine graphicsEngine)
        {
            if (AllBuffers.Count == 0) return;

            float[] viewportSize = new float[] { graphicsEngine.ViewportWidth, graphicsEngine.ViewportHeight };
            // Reciprocals of the viewport size: an 800 by 600 viewport gives 0.00125 and about
            // 0.001667.
            float[] pixelSize = new float[] { 1 / viewportSize[0], 1 / viewportSize[1] };

            // switch off openGL culling
            gl.Disable(gl.GL_CULL_FACE);

            var plotSpecs = graphicsEngine.ActivePlotSpecs;

            // Depth testing with depth writes is switched on before any branch, so this state
            // stays set even when the method returns just below.
            gl.Enable(gl.GL_DEPTH_TEST);
            gl.DepthMask(gl.GL_TRUE);

            // Depth fading on an opaque plot draws no faces at all; the same pairing also makes
            // DrawFrameLines return.
            if (plotSpecs.UseDepthFading && !plotSpecs.Transparent)
            {
                return;
            }

            foreach (var buffer in AllBuffers)
            {
                var str = buffer.Structure;
                if (!str.Visible || str.ModelType != CMModelType.kModelTypePolyhedral) continue; ;

                // Transparent plots without depth fading draw only the three translucent styles
                // and skip solid ones.
                if (!plotSpecs.UseDepthFading &&
                    plotSpecs.Transparent &&
                    buffer.PolyStyle != CMPolyStyle.kPolyStyleTranslucentAtomSticks &&
                    buffer.PolyStyle != CMPolyStyle.kPolyStyleTranslucentAtom &&
                    buffer.PolyStyle != CMPolyStyle.kPolyStyleTranslucent)
                {
                    continue;
                }

                // A style that maps to no shader name is skipped rather than drawn.
                var shaderProgram = ShaderForPolyStyle(buffer.PolyStyle);

                if (shaderProgram is null) continue;
                
                uint program = graphicsEngine.SetActiveShaderProgram(shaderProgram);   // use the program

                // OriMat is uploaded with the transpose flag set, like the rotation matrix, while
                // the projection matrix is uploaded untransposed.
                GlmNet.mat4 mat = str.OriMat.ToMat4();

                // Locations are looked up for each buffer because the program can differ by style.
                // OpenGL ignores uniform calls on location -1, so names a shader lacks are no-ops;
                // some calls below also check for -1 explicitly.
                int projMatrixLocation = gl.GetUniformLocation(program, "projectionMatrix");
                int orientationMatrixLocation = gl.GetUniformLocation(program, "orientationMatrix");
                int rotationMatrixLocation = gl.GetUniformLocation(program, "rotationMatrix");
                int structCentrelocation = gl.GetUniformLocation(program, "structureCentre");
                int IsDepthFadinglocation = gl.GetUniformLocation(program, "isDepthFading");
                int depthProfilelocation = gl.GetUniformLocation(program, "depthProfile");
                int IsTransparentlocation = gl.GetUniformLocation(program, "isTransparent");
                int flatShadedlocation = gl.GetUniformLocation(program, "flatShaded");
                int screenSizeLocation = gl.GetUniformLocation(program, "screenSize");
                int polyAlphaLocation = gl.GetUniformLocation(program, "polyAlpha");
                int depthMinimaLocation = gl.GetUniformLocation(program, "depthMinima");
                int pixelSizeLocation = gl.GetUniformLocation(program, "pixelSize");
                int polyMaterialLocation = gl.GetUniformLocation(program, "polyMaterial");
                int lightPositionsLocation = gl.GetUniformLocation(program, "lightPositions");
                int lightEnabledLocation = gl.GetUniformLocation(program, "lightEnabled");
                int ambientIntensityLocation = gl.GetUniformLocation(program, "ambientIntensity");
                int furthestZLocation = gl.GetUniformLocation(program, "furthestZ");
                int maxDimLocation = gl.GetUniformLocation(program, "maxDim");
                int backgroundTextureLocation = gl.GetUniformLocation(program, "backgroundTexture");
                int polyStyleLocation = gl.GetUniformLocation(program, "polyStyle");

                gl.UniformMatrix4fv(orientationMatrixLocation, 1, gl.GL_TRUE, mat.to_array());
                gl.UniformMatrix4fv(projMatrixLocation, 1, gl.GL_FALSE, plotSpecs.ProjectionMatrix.to_array());
                gl.UniformMatrix4fv(rotationMatrixLocation, 1, gl.GL_TRUE, str.GLRotationMatrix.to_array());
                // The fourth component of the centre is 0.
                gl.Uniform4f(structCentrelocation, (float)str.PlotCentre.X, (float)str.PlotCentre.Y, (float)str.PlotCentre.Z, 0.0f);

                gl.Uniform1i(IsDepthFadinglocation, plotSpecs.UseDepthFading ? 1 : 0);
                if (plotSpecs.UseDepthFading)
                {
                    // Sends 6 vec2 values, 12 floats, from DepthProfile; the furthest Z sits 0.001
                    // past AtomZMin, and the background sampler reads texture unit 6.
                    gl.Uniform2fv(depthProfilelocation, 6, plotSpecs.DepthProfile);
                    gl.Uniform1f(furthestZLocation, (float)(str.AtomZMin + 0.001f));
                    gl.Uniform1f(maxDimLocation, (float)(str.MaxDim));
                    gl.Uniform1i(backgroundTextureLocation, 6);
                }
                gl.Uniform1i(IsTransparentlocation, plotSpecs.Transparent ? 1 : 0);
                // The depth-minima sampler reads unit 7 on transparent plots and unit 0 otherwise.
                gl.Uniform1i(depthMinimaLocation, plotSpecs.Transparent ? 7 : 0);
                gl.Uniform1i(flatShadedlocation, 0);
                if (screenSizeLocation != -1) gl.Uniform2fv(screenSizeLocation, 1, viewportSize);
                // Alpha is the structure's translucency only on transparent plots; opaque plots
                // force 1.
                gl.Uniform1f(polyAlphaLocation, plotSpecs.Transparent ? (float)str.PolyTranslucency : 1.0f);
                if (pixelSizeLocation != -1) gl.Uniform2fv(pixelSizeLocation, 1, pixelSize);
                // Packs ambient, diffuse, specular and focus into one vec4.
                gl.Uniform4f(polyMaterialLocation, (float)str.PolyReflectivity.Ambient, (float)str.PolyReflectivity.Diffuse, (float)str.PolyReflectivity.Specular, str.PolyReflectivity.Focus);

                if (lightPositionsLocation != -1)
                {
                    // Four lights are packed as x, y, z and intensity each, 16 floats in total.
                    // All four are sent.
                    var lightPoitions = new float[]    {
                        (float)plotSpecs.LightDirection1.X ,(float) plotSpecs.LightDirection1.Y,(float) plotSpecs.LightDirection1.Z,(float) plotSpecs.PointIntensity1,
                        (float)plotSpecs.LightDirection2.X, (float)plotSpecs.LightDirection2.Y, (float)plotSpecs.LightDirection2.Z, (float)plotSpecs.PointIntensity2,
                        (float)plotSpecs.LightDirection3.X, (float)plotSpecs.LightDirection3.Y, (float)plotSpecs.LightDirection3.Z, (float)plotSpecs.PointIntensity3,
                        (float) plotSpecs.LightDirection4.X,  (float)plotSpecs.LightDirection4.Y, (float)plotSpecs.LightDirection4.Z, (float)plotSpecs.PointIntensity4,
                    };

                    gl.Uniform4fv(lightPositionsLocation, 4, lightPoitions);
                    // The four enable flags go to consecutive locations starting at lightEnabled,
                    // which relies on the shader's array elements having consecutive locations.
                    // They are set only when lightPositions exists.
                    gl.Uniform1i(lightEnabledLocation, plotSpecs.UseSpotlight1 ? 1 : 0);
                    gl.Uniform1i(lightEnabledLocation + 1, plotSpecs.UseSpotlight2 ? 1 : 0);
                    gl.Uniform1i(lightEnabledLocation + 2, plotSpecs.UseSpotlight3 ? 1 : 0);
                    gl.Uniform1i(lightEnabledLocation + 3, plotSpecs.UseSpotlight4 ? 1 : 0);
                }

                // Ambient intensity is 0 whenever ambient lighting is off.
                if (ambientIntensityLocation != -1) gl.Uniform1f(ambientIntensityLocation, plotSpecs.UseAmbientLighting ? (float)plotSpecs.AmbientIntensity : 0.0f);

                // Both components carry the same style value.
                gl.Uniform2i(polyStyleLocation, (int)buffer.PolyStyle, (int)buffer.PolyStyle);

                // Depth fading with transparency draws each buffer twice: first as transparent,
                // then with isTransparent cleared as an opaque pass. Depth fading without
                // transparency never reaches here because of the early return above.
                if (plotSpecs.UseDepthFading && plotSpecs.Transparent)
                {
                    buffer.DrawFaces(graphicsEngine, program, true, str.UseCurvatureShadingForPolyhedra);
                    gl.Uniform1i(IsTransparentlocation, 0);
                    buffer.DrawFaces(graphicsEngine, program, false, str.UseCurvatureShadingForPolyhedra);
                }
                else if (!plotSpecs.UseDepthFading)
                {
                    buffer.DrawFaces(graphicsEngine, program, plotSpecs.Transparent, str.UseCurvatureShadingForPolyhedra);
                }
            }

            // Culling stays off afterwards; the bindings are reset to 0 so later drawing does not
            // inherit this method's vertex array and buffers.
            gl.Disable(gl.GL_CULL_FACE);

            // clear active vertex arrays and buffers
            gl.BindVertexArray(0);
            gl.BindBuffer(gl.GL_ARRAY_BUFFER, 0);
            gl.BindBuffer(gl.GL_ELEMENT_ARRAY_BUFFER, 0);
        }

        /// <summary>
        /// Culling is off for outlines too, so frame lines are drawn whatever the winding of their
        /// faces.
        /// </summary>
        void DrawPolyhedraFrames(CMGraphicsEngine graphicsEngine, bool useCurvatureShading)
        {
            gl.Disable(gl.GL_CULL_FACE);

            DrawFrameLines(graphicsEngine, useCurvatureShading);

            // clear active vertex array
            gl.BindVertexArray(0);
        }

        void DrawFrameLines(CMGraphicsEngine graphicsEngine, bool useCurvatureShading)
        {
            // One outline shader serves all buffers, so its uniform locations are fetched once
            // before the loop, unlike the face pass.
            uint program = graphicsEngine.SetActiveShaderProgram("polyOutlineShader2");

            int usePerspectiveLocation = gl.GetUniformLocation(program, "usePerspective");
            int projectionMatrixLocation = gl.GetUniformLocation(program, "projectionMatrix");
            int orientationMatrixLocation = gl.GetUniformLocation(program, "orientationMatrix");
            int structCentrelocation = gl.GetUniformLocation(program, "structureCentre");
            int IsDepthFadinglocation = gl.GetUniformLocation(program, "isDepthFading");
            int IsTransparentlocation = gl.GetUniformLocation(program, "isTransparent");
            int edgeHiliteStyleLocation = gl.GetUniformLocation(program, "edgeHiliteStyle");
            int backgroundTextureLocation = gl.GetUniformLocation(program, "backgroundTexture");
            int depthProfilelocation = gl.GetUniformLocation(program, "depthProfile");
            int furthestZLocation = gl.GetUniformLocation(program, "furthestZ");
            int maxDimLocation = gl.GetUniformLocation(program, "maxDim");
            int screenSizeLocation = gl.GetUniformLocation(program, "screenSize");
            int pixelSizeLocation = gl.GetUniformLocation(program, "pixelSize");
            int edgeWidthLocation = gl.GetUniformLocation(program, "edgeWidth");
            int rotationMatrixLocation = gl.GetUniformLocation(program, "rotationMatrix");

            float[] viewportSize = new float[] { graphicsEngine.ViewportWidth, graphicsEngine.ViewportHeight };
            float[] pixelSize = new float[] { 1 / viewportSize[0], 1 / viewportSize[1] };

            var plotSpecs = graphicsEngine.ActivePlotSpecs;

            bool useDepthFading = plotSpecs.UseDepthFading;
            bool transparent = plotSpecs.Transparent;

            // Both checks return before any buffer is drawn.
            if (useDepthFading && !transparent) return; // can't have depth fading and opaque
            if (useDepthFading && useCurvatureShading) return;  // can't do both

            foreach (var buffer in AllBuffers)
            {
                var str = buffer.Structure;
                if (!str.Visible) continue;

                if (str.ModelType != CMModelType.kModelTypePolyhedral) continue;

                // Structures with no frame style draw no outlines.
                if (str.PolyFrameStyle == CMPolyFrameStyle.kPolyFrameStyleNone) continue;

                // Atom-only and stick styles have no polyhedron outline.
                if (!PolyStyleHasOutlines(buffer.PolyStyle)) continue;

                gl.Uniform1i(usePerspectiveLocation, plotSpecs.UsePerspective ? 1 : 0);
                gl.UniformMatrix4fv(projectionMatrixLocation, 1, gl.GL_FALSE, plotSpecs.ProjectionMatrix.to_array());
                gl.UniformMatrix4fv(orientationMatrixLocation, 1, gl.GL_TRUE, str.OriMat.ToMat4().to_array());
                gl.UniformMatrix4fv(rotationMatrixLocation, 1, gl.GL_TRUE, str.GLRotationMatrix.to_array());
                gl.Uniform4f(structCentrelocation, (float)str.PlotCentre.X, (float)str.PlotCentre.Y, (float)str.PlotCentre.Z, 0.0f);

                gl.Uniform1i(IsDepthFadinglocation, plotSpecs.UseDepthFading ? 1 : 0);
                if (plotSpecs.UseDepthFading)
                {
                    gl.Uniform2fv(depthProfilelocation, 6, plotSpecs.DepthProfile);
                    gl.Uniform1f(furthestZLocation, (float)str.AtomZMin + 0.001f);
                    gl.Uniform1f(maxDimLocation, (float)str.MaxDim);
                    // The background sampler reads the engine's background texture unit.
                    gl.Uniform1i(backgroundTextureLocation, CMGraphicsEngine.kBackgroundTexture);
                }

                // set edge hilite style for framework
                gl.Uniform1i(edgeHiliteStyleLocation, (int)str.PolyFrameStyle);
                // DrawHiQ halves the screen size and doubles the pixel size: a 1600 by 1200
                // viewport gives screenSize 800 by 600 and pixelSize 1/800 by 1/600; without it,
                // the full size and its reciprocals are sent.
                float div = graphicsEngine.DrawHiQ ? 2 : 1;
                gl.Uniform2f(screenSizeLocation, graphicsEngine.ViewportWidth / div, graphicsEngine.ViewportHeight / div);
                gl.Uniform2f(pixelSizeLocation, div / graphicsEngine.ViewportWidth, div / graphicsEngine.ViewportHeight);

                // edge width
                float edgeWidth = str.PolyFrameStyle == CMPolyFrameStyle.kPolyFrameStyleSubtle ? 1 : (float)str.PolyFrameWidth;
                // Subtle frames always use width 1; every other frame style uses the structure's
                // PolyFrameWidth.
                gl.Uniform1f(edgeWidthLocation, edgeWidth);

                // DrawLines receives the structure's own curvature flag, not the method's
                // useCurvatureShading parameter.
                buffer.DrawLines(program, str.UseCurvatureShadingForPolyhedra);
            }
        }


        #endregion


        #region ================================ HELPERS =================================

        /// <summary>
        /// Returns false only for atom, atom-with-sticks and sticks styles, and true for every
        /// other value, including undefined and blank.
        /// </summary>
        static public bool PolyStyleHasOutlines(CMPolyStyle style)
        {
            switch (style)
            {
                case CMPolyStyle.kPolyStyleAtom:
                case CMPolyStyle.kPolyStyleAtomSticks:
                case CMPolyStyle.kPolyStyleSticks:
                    return false;
                default:
                    return true;
            }
        }

        /// <summary>
        /// True exactly for the six styles registered in the constructor, which are the only styles
        /// that get prefabs.
        /// </summary>
        static public bool PolyStyleHasPoly(CMPolyStyle style)
        {
            switch (style)
            {
                case CMPolyStyle.kPolyStyleTranslucent:
                case CMPolyStyle.kPolyStyleTranslucentAtom:
                case CMPolyStyle.kPolyStyleTranslucentAtomSticks:
                case CMPolyStyle.kPolyStyleSolid:
                case CMPolyStyle.kPolyStyleSolidStriped:
                case CMPolyStyle.kPolyStyleSolidShaded:
                    return true;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Returns null for styles that draw no faces, and DrawPolyhedraFaces skips those. Open and
        /// wire styles, and any value not listed, fall back to the shaded shader. The three
        /// translucent styles share one program.
        /// </summary>
        static public string ShaderForPolyStyle(CMPolyStyle style)
        {
            switch (style)
            {
                case CMPolyStyle.kPolyStyleUndefined:
                case CMPolyStyle.kPolyStyleBlank:
                case CMPolyStyle.kPolyStyleAtom:
                case CMPolyStyle.kPolyStyleAtomSticks:
                case CMPolyStyle.kPolyStyleSticks:
                    return null;

                case CMPolyStyle.kPolyStyleTranslucent:
                case CMPolyStyle.kPolyStyleTranslucentAtom:
                case CMPolyStyle.kPolyStyleTranslucentAtomSticks:
                    return "polyTranslucentShader";

                case CMPolyStyle.kPolyStyleSolid:
                    return "polySolidShader";

                case CMPolyStyle.kPolyStyleSolidStriped:
                    return "polySolidStripedShader";

                case CMPolyStyle.kPolyStyleOpen:
                case CMPolyStyle.kPolyStyleOpenAtom:
                case CMPolyStyle.kPolyStyleOpenAtomSticks:
                case CMPolyStyle.kPolyStyleAtomWires:
                case CMPolyStyle.kPolyStyleWires:
                case CMPolyStyle.kPolyStyleSolidShaded:
                    return "polySolidShadedShader";
            }

            return "polySolidShadedShader";
        }

        #endregion
    }
}
