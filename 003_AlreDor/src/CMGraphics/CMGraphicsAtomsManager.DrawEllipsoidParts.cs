/*
 * Draws thermal-ellipsoid atoms with OpenGL: the ellipsoid surfaces, plus their principal axes,
 * outlines and equator lines. Each pass activates a shader program, looks up its uniform locations
 * and disables face culling. It then walks AllEllipsoidBuffers, skipping any structure that is
 * neither a thermal-ellipsoid model nor a polyhedral model with ellipsoids enabled. For each
 * remaining structure it sends orientation, projection, centre, depth-fading and transparency
 * state from the active plot specs, then picks that structure's transparent or opaque render
 * table. For each record with a nonzero Total whose style suits the pass, it binds a sphere-prefab
 * detail level, buffers instance data from the record's Offset and draws Total instances. The
 * surface pass differs from the others: each style names its own program, so it switches program
 * and fetches uniforms per record instead of per pass.
 */
using System;
using System.Collections.Generic;
using System.Runtime;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using MelteVan;
using AlreDor.Model;
using CMUtils;
using GlmNet;

namespace AlreDor.CMGraphics
{
    public partial class CMGraphicsAtomsManager
	{
        /// <summary>
        /// Draws axis lines for ellipsoids whose style has axes, using one "ellipsoidAxesShader"
        /// program for every structure. Structure-level uniforms are re-sent inside the structure
        /// loop, and per record only the instance data changes. The instance buffering routine
        /// depends on the GL context: the compatibility routine on a compatibility context,
        /// BufferEllipsoidsForShader otherwise.
        /// </summary>
        private void DrawEllipsoidAxes(CMGraphicsEngine graphicsEngine)
        {
            // The returned handle is the program now in use, which matters because every glUniform
            // call below writes to the currently active program.
            UInt32 shader = graphicsEngine.SetActiveShaderProgram("ellipsoidAxesShader");

            // Locations are fetched once because the program stays the same for the whole pass. A
            // name the shader does not declare yields -1, and OpenGL ignores uniform writes to
            // location -1.
            Int32 orientationMatrixUniform = gl.GetUniformLocation(shader, "orientationMatrix");
            Int32 projectionMatrixUniform = gl.GetUniformLocation(shader, "projectionMatrix");
            Int32 structureCentreUniform = gl.GetUniformLocation(shader, "structureCentre");
            Int32 renderCutawayLeftUniform = gl.GetUniformLocation(shader, "isDepthFading");
            Int32 cutawayProfileUniform = gl.GetUniformLocation(shader, "depthProfile");
            Int32 limitZUniform = gl.GetUniformLocation(shader, "furthestZ");
            Int32 maxDimUniform = gl.GetUniformLocation(shader, "maxDim");
            Int32 transparentUniform = gl.GetUniformLocation(shader, "isTransparent");
            Int32 pixelSizeUniform = gl.GetUniformLocation(shader, "pixelSize");
            Int32 depthMinimaUniform = gl.GetUniformLocation(shader, "depthMinima");
            Int32 oriMatUniform = gl.GetUniformLocation(shader, "oriMat");
            Int32 rotationMatrixUniform = gl.GetUniformLocation(shader, "rotationMatrix");
            Int32 backgroundTextureUniform = gl.GetUniformLocation(shader, "backgroundTexture");
            Int32 atomBondLineWidthUniform = gl.GetUniformLocation(shader, "lineWidth");

            // Reciprocal viewport size, set once since it does not vary by structure; an 800 by
            // 600 viewport gives (0.00125, 0.0016667).
            gl.Uniform2f(pixelSizeUniform, (float)(1.0f / graphicsEngine.ViewportWidth), (float)(1.0f / graphicsEngine.ViewportHeight));

            // Culling stays disabled after this method returns; nothing here re-enables it.
            gl.Disable(gl.CULL_FACE);

            CMPlotSpecs plotSpecs = graphicsEngine.ActivePlotSpecs;

            foreach (CMGraphicsAtomBuffers buffers in AllEllipsoidBuffers)
            {
                CMStructure structure = buffers.Structure;

                // A structure is drawn only if it is a thermal-ellipsoid model, or a polyhedral
                // model with UseEllipsoidsInPolyhedra set. For example, a polyhedral model with
                // the flag false makes both sides of the && true and is skipped. Every pass in
                // this file uses the same test.
                if ((structure.ModelType != CMModelType.kModelTypeThermalEllipsoid) && ((structure.ModelType != CMModelType.kModelTypePolyhedral) || (structure.UseEllipsoidsInPolyhedra == false)))
                    continue;

                mat4 matrix = structure.OriMat.ToMat4();

                // The orientation and rotation arrays are sent with transpose TRUE, so OpenGL
                // reads them as row-major; the projection array is sent with FALSE and read as
                // column-major.
                gl.UniformMatrix4fv(orientationMatrixUniform, 1, gl.TRUE, matrix.to_array());
                gl.UniformMatrix4fv(projectionMatrixUniform, 1, gl.FALSE, plotSpecs.ProjectionMatrix.to_array());
                gl.UniformMatrix4fv(rotationMatrixUniform, 1, gl.TRUE, structure.GLRotationMatrix.to_array());

                CMMatrix matrix1 = structure.OriMat;
                // GlmNet's mat3 takes column vectors, so using OriMat's rows as columns builds its
                // transpose, and uploading with transpose TRUE hands the shader OriMat itself. The
                // compatibility passes build columns from OriMat's columns and upload with FALSE,
                // which delivers the same matrix.
                mat3 mat3 = new mat3(new vec3((float) matrix1.Matrix[0, 0], (float) matrix1.Matrix[0, 1], (float) matrix1.Matrix[0, 2]), new vec3((float) matrix1.Matrix[1, 0], (float) matrix1.Matrix[1, 1],
                    (float) matrix1.Matrix[1, 2]), new vec3((float) matrix1.Matrix[2, 0], (float) matrix1.Matrix[2, 1], (float) matrix1.Matrix[2, 2]));
                gl.UniformMatrix3fv(oriMatUniform, 1, gl.TRUE, mat3.to_array());

                // The centre goes out as a vec4 with w set to 0.
                gl.Uniform4f(structureCentreUniform, (float)structure.PlotCentre.X, (float)structure.PlotCentre.Y, (float)structure.PlotCentre.Z, 0);
                // isDepthFading is always sent, but the profile, furthest z, max dimension and
                // background texture unit are sent only when fading is on. With fading off they
                // keep whatever values the program last held.
                gl.Uniform1i(renderCutawayLeftUniform, plotSpecs.UseDepthFading ? 1 : 0);

                if (plotSpecs.UseDepthFading)
                {
                    // A count of 6 for a vec2 uniform means six elements, so DepthProfile must
                    // hold at least 12 floats.
                    gl.Uniform2fv(cutawayProfileUniform, 6, plotSpecs.DepthProfile);
                    // Furthest z is sent as AtomZMin unchanged here; the compatibility passes add
                    // 0.001 to it.
                    gl.Uniform1f(limitZUniform, (float)structure.AtomZMin);
                    gl.Uniform1f(maxDimUniform, (float)structure.MaxDim);
                    gl.Uniform1i(backgroundTextureUniform, CMGraphicsEngine.kBackgroundTexture);
                }

                gl.Uniform1i(transparentUniform, plotSpecs.Transparent ? 1 : 0);
                // The sampler gets the depth-minima texture unit only when drawing transparently;
                // otherwise it points at unit 0.
                gl.Uniform1i(depthMinimaUniform, plotSpecs.Transparent ? CMGraphicsEngine.kDepthMinimaTexture : 0);

                // Sent only if the shader declares lineWidth. The value is AtomBondLineWidth × 2 ×
                // (2 for high quality, else 1) × DPI scale; for example, width 1.5, high quality
                // and DPI 1.25 give 1.5 × 2 × 2 × 1.25 = 7.5.
                if (atomBondLineWidthUniform != -1)
                {
                    float factor = graphicsEngine.DrawHiQ ? 2.0f : 1.0f;

                    gl.Uniform1f(atomBondLineWidthUniform, (float)(structure.AtomBondLineWidth * 2.0) * factor * graphicsEngine.DPIScaleFactor());
                }

                // render one ellipsoid for each run of styles

                List<CMGraphicsEllipsoidRenderRec> renderTable = plotSpecs.Transparent ? buffers.TransparentEllipsoidShaderTable : buffers.OpaqueEllipsoidShaderTable;

                // The table follows the plot's Transparent flag. If the structure has no such
                // table, it is skipped after its uniforms have already been sent.
                if (renderTable == null)
                    continue;

                foreach (CMGraphicsEllipsoidRenderRec rec in renderTable)
                {
                    // Each record is a run of ellipsoids sharing one style, beginning at Offset in
                    // the structure's instance data; an empty run draws nothing.
                    if (rec.Total == 0)
                        continue;

                    CMGraphicsEllipsoidShader shaderRec;

                    // TryGetValue leaves shaderRec null for a style with no entry, so the null
                    // test below also covers unknown styles.
                    EllipsoidShaders.TryGetValue(rec.Style, out shaderRec);

                    if (shaderRec == null)
                        continue;

                    // Styles without axes, and the blank style, draw nothing in this pass.
                    if (!DoesEllipsoidStyleHaveAxes(shaderRec.EllipsoidStyle) || (shaderRec.EllipsoidStyle == CMEllipsoidStyle.kEllipsoidStyleBlank))
                        continue;

                    // The Axes detail level is bound for each record, before that record's
                    // instance data is buffered and drawn.
                    SpherePrefab.BindAtDetail(CMGraphicsSphere.DetailLevel.Axes);

                    // Compatibility contexts use their own buffering routine; every other context
                    // passes true to BufferEllipsoidsForShader, as the outline pass does.
                    if (gl.ContextVersion == GLContextVersion.Compatibility)
                        BufferEllipsoidsForCompatibilityShader(shader, rec.Offset, buffers);
                    else
                        BufferEllipsoidsForShader(shader, rec.Offset, buffers, true);

                    // Draws rec.Total instances from the data buffered at rec.Offset; for example,
                    // Offset 40 and Total 12 cover ellipsoids 40 to 51 of the structure.
                    SpherePrefab.DrawEllipsoidAxesInstances(rec.Total, shader);
                }
            }

            // Unbinds whatever vertex array the prefab left bound, so later GL calls cannot change
            // it by accident.
            gl.BindVertexArray(0);
        }

        /// <summary>
        /// Draws ellipsoid outlines with the shared "ellipsoidOutlineShader" program, following the
        /// axes pass step for step. Differences: it sends a scale value, sends no depth profile,
        /// furthest z or background texture, sets pixel size per structure, and always buffers with
        /// BufferEllipsoidsForShader whatever the context.
        /// </summary>
        private void DrawEllipsoidOutlines(CMGraphicsEngine graphicsEngine)
        {
            UInt32 shader = graphicsEngine.SetActiveShaderProgram("ellipsoidOutlineShader");

            Int32 orientationMatrixUniform = gl.GetUniformLocation(shader, "orientationMatrix");
            Int32 projectionMatrixUniform = gl.GetUniformLocation(shader, "projectionMatrix");
            Int32 structureCentreUniform = gl.GetUniformLocation(shader, "structureCentre");
            Int32 renderCutawayLeftUniform = gl.GetUniformLocation(shader, "isDepthFading");
            Int32 cutawayProfileUniform = gl.GetUniformLocation(shader, "depthProfile");
            Int32 transparentUniform = gl.GetUniformLocation(shader, "isTransparent");
            Int32 depthMinimaUniform = gl.GetUniformLocation(shader, "depthMinima");
            Int32 oriMatUniform = gl.GetUniformLocation(shader, "oriMat");
            Int32 rotationMatrixUniform = gl.GetUniformLocation(shader, "rotationMatrix");
            Int32 pixelSizeUniform = gl.GetUniformLocation(shader, "pixelSize");
            Int32 atomBondLineWidthUniform = gl.GetUniformLocation(shader, "lineWidth");
            Int32 scaleUniform = gl.GetUniformLocation(shader, "scale");

            gl.Disable(gl.CULL_FACE);

            CMPlotSpecs plotSpecs = graphicsEngine.ActivePlotSpecs;

            foreach (CMGraphicsAtomBuffers buffers in AllEllipsoidBuffers)
            {
                CMStructure structure = buffers.Structure;

                if ((structure.ModelType != CMModelType.kModelTypeThermalEllipsoid) && ((structure.ModelType != CMModelType.kModelTypePolyhedral) || (structure.UseEllipsoidsInPolyhedra == false)))
                    continue;

                mat4 matrix = structure.OriMat.ToMat4();

                gl.UniformMatrix4fv(orientationMatrixUniform, 1, gl.TRUE, matrix.to_array());
                gl.UniformMatrix4fv(projectionMatrixUniform, 1, gl.FALSE, plotSpecs.ProjectionMatrix.to_array());
                gl.UniformMatrix4fv(rotationMatrixUniform, 1, gl.TRUE, structure.GLRotationMatrix.to_array());

                CMMatrix matrix1 = structure.OriMat;
                mat3 mat3 = new mat3(new vec3((float) matrix1.Matrix[0, 0], (float) matrix1.Matrix[0, 1], (float) matrix1.Matrix[0, 2]), new vec3((float) matrix1.Matrix[1, 0], (float) matrix1.Matrix[1, 1],
                    (float) matrix1.Matrix[1, 2]), new vec3((float) matrix1.Matrix[2, 0], (float) matrix1.Matrix[2, 1], (float) matrix1.Matrix[2, 2]));
                gl.UniformMatrix3fv(oriMatUniform, 1, gl.TRUE, mat3.to_array());

                gl.Uniform4f(structureCentreUniform, (float)structure.PlotCentre.X, (float)structure.PlotCentre.Y, (float)structure.PlotCentre.Z, 0);
                // Only the fading flag is sent in this pass; no profile, furthest z or maximum
                // dimension follows it.
                gl.Uniform1i(renderCutawayLeftUniform, plotSpecs.UseDepthFading ? 1 : 0);
                // Plot scale divided by five; a scale of 10 sends 2.0.
                gl.Uniform1f(scaleUniform, (float)plotSpecs.Scale / 5.0f);

                gl.Uniform1i(transparentUniform, plotSpecs.Transparent ? 1 : 0);
                gl.Uniform1i(depthMinimaUniform, plotSpecs.Transparent ? CMGraphicsEngine.kDepthMinimaTexture : 0);
                // Same reciprocal viewport size as the axes pass, here re-sent for every
                // structure.
                gl.Uniform2f(pixelSizeUniform, (float)(1.0f / graphicsEngine.ViewportWidth), (float)(1.0f / graphicsEngine.ViewportHeight));

                if (atomBondLineWidthUniform != -1)
                {
                    float factor = graphicsEngine.DrawHiQ ? 2.0f : 1.0f;

                    // Same width formula as the axes pass: line width × 2 × quality factor × DPI
                    // scale.
                    gl.Uniform1f(atomBondLineWidthUniform, (float)(structure.AtomBondLineWidth * 2.0) * factor * graphicsEngine.DPIScaleFactor());
                }

                // render one ellipsoid for each run of styles
                List<CMGraphicsEllipsoidRenderRec> renderTable = plotSpecs.Transparent ? buffers.TransparentEllipsoidShaderTable : buffers.OpaqueEllipsoidShaderTable;

                if (renderTable == null)
                    continue;

                foreach (CMGraphicsEllipsoidRenderRec rec in renderTable)
                {
                    if (rec.Total == 0)
                        continue;

                    CMGraphicsEllipsoidShader shaderRec;

                    EllipsoidShaders.TryGetValue(rec.Style, out shaderRec);

                    if (shaderRec == null)
                        continue;

                    // Styles without an outline, and the blank style, are skipped.
                    if (!DoesEllipsoidStyleHaveOutline(shaderRec.EllipsoidStyle) || (shaderRec.EllipsoidStyle == CMEllipsoidStyle.kEllipsoidStyleBlank))
                        continue;

                    // The Outline detail level is bound before each record is buffered and drawn.
                    SpherePrefab.BindAtDetail(CMGraphicsSphere.DetailLevel.Outline);

                    // There is no context-version branch here, unlike the axes pass:
                    // BufferEllipsoidsForShader with true is used on every context.
                    BufferEllipsoidsForShader(shader, rec.Offset, buffers, true);

                    // Draws rec.Total outline instances starting from the record's offset.
                    SpherePrefab.DrawEllipsoidOutlineInstances(rec.Total, shader);
                }
            }

            // Unbinds the vertex array after the last draw, as the axes pass does.
            gl.BindVertexArray(0);
        }

        /// <summary>
        /// Draws the ellipsoid surfaces. Each record's style maps to a shader record whose Name
        /// selects its own program, so program activation, uniform lookup and every uniform write
        /// happen inside the record loop. Culling is disabled both on entry and on exit.
        /// </summary>
        private void DrawCompatibilityEllipsoids(CMGraphicsEngine graphicsEngine)
        {
            gl.Disable(gl.CULL_FACE);

            UInt32 shader;

            CMPlotSpecs plotSpecs = graphicsEngine.ActivePlotSpecs;

            // render for each structure
            foreach (CMGraphicsAtomBuffers buffers in AllEllipsoidBuffers)
            {
                CMStructure structure = buffers.Structure;

                if ((structure.ModelType != CMModelType.kModelTypeThermalEllipsoid) && ((structure.ModelType != CMModelType.kModelTypePolyhedral) || (structure.UseEllipsoidsInPolyhedra == false)))
                    continue;

                // Total and offset are overwritten from each record before use.
                int total = 0;
                int offset = 0;

                List<CMGraphicsEllipsoidRenderRec> renderTable;

                // With depth fading on, a transparent plot draws the combined table, while an
                // opaque plot gets null and draws no surfaces at all. With fading off, the usual
                // transparent/opaque choice applies.
                if (plotSpecs.UseDepthFading)
                    renderTable = plotSpecs.Transparent ? buffers.CombinedEllipsoidShaderTable : null;
                else
                    renderTable = plotSpecs.Transparent ? buffers.TransparentEllipsoidShaderTable : buffers.OpaqueEllipsoidShaderTable;

                // A structure without the chosen table is skipped.
                if (renderTable == null)
                    continue;

                foreach (CMGraphicsEllipsoidRenderRec rec in renderTable)
                {
                    total = rec.Total;
                    offset = rec.Offset;

                    // A run with zero ellipsoids is skipped before any program switch.
                    if (total == 0)
                        continue;

                    // find shader rec
                    CMGraphicsEllipsoidShader shaderRec = null;

                    // An unknown style leaves shaderRec null.
                    EllipsoidShaders.TryGetValue(rec.Style, out shaderRec);

                    // A missing shader record or the blank style skips the record entirely.
                    if (shaderRec == null || shaderRec.EllipsoidStyle == CMEllipsoidStyle.kEllipsoidStyleBlank)
                        continue;

                    // obtain programs
                    shader = graphicsEngine.SetActiveShaderProgram(shaderRec.Name);

                    // get attribs and uniforms from shader
                    Int32 orientationMatrixUniform = gl.GetUniformLocation(shader, "orientationMatrix");
                    // Locations belong to a program and the program may differ per record, so they
                    // are fetched again each time; undeclared names come back as -1.
                    Int32 projectionMatrixUniform = gl.GetUniformLocation(shader, "projectionMatrix");
                    Int32 structureCentreUniform = gl.GetUniformLocation(shader, "structureCentre");
                    Int32 renderCutawayLeftUniform = gl.GetUniformLocation(shader, "isDepthFading");
                    Int32 cutawayProfileUniform = gl.GetUniformLocation(shader, "depthProfile");
                    Int32 transparentUniform = gl.GetUniformLocation(shader, "isTransparent");
                    Int32 atomMaterialUniform = gl.GetUniformLocation(shader, "atomMaterial");
                    Int32 depthMinimaUniform = gl.GetUniformLocation(shader, "depthMinima");
                    Int32 oriMatUniform = gl.GetUniformLocation(shader, "oriMat");
                    Int32 eyeDistanceUniform = gl.GetUniformLocation(shader, "eyeDistance");
                    Int32 minDetailUniform = gl.GetUniformLocation(shader, "minDetail");
                    Int32 maxDetailUniform = gl.GetUniformLocation(shader, "maxDetail");
                    Int32 ellipsoidCutoutUniform = gl.GetUniformLocation(shader, "ellipsoidCutout");
                    Int32 rotationMatrixUniform = gl.GetUniformLocation(shader, "rotationMatrix");
                    Int32 atomScaleUniform = gl.GetUniformLocation(shader, "atomScale");
                    Int32 lightPositionsUniform = gl.GetUniformLocation(shader, "lightPositions");
                    Int32 lightEnabledUniform = gl.GetUniformLocation(shader, "lightEnabled");
                    Int32 stripeScaleUniform = gl.GetUniformLocation(shader, "stripeScale");
                    Int32 translucentUniform = gl.GetUniformLocation(shader, "translucent");
                    Int32 backgroundTextureUniform = gl.GetUniformLocation(shader, "backgroundTexture");
                    Int32 ambientLightUniform = gl.GetUniformLocation(shader, "ambientIntensity");
                    Int32 limitZUniform = gl.GetUniformLocation(shader, "furthestZ");
                    Int32 maxDimUniform = gl.GetUniformLocation(shader, "maxDim");

                    // render spheres within detail buffer range
                    CMGraphicsSphere.DetailLevel detail;

                    // Styles with a cutout use the Cutout geometry, and all others the Ellipsoid
                    // geometry. The same value is passed to DrawEllipsoids, so the bound detail
                    // and the drawn detail agree.
                    if (DoesEllipsoidStyleHaveCutout(shaderRec.EllipsoidStyle))
                        detail = CMGraphicsSphere.DetailLevel.Cutout;
                    else
                    {
                        detail = CMGraphicsSphere.DetailLevel.Ellipsoid;
                    }

                    // The chosen detail level is bound before the record's instance data is
                    // buffered at its offset.
                    SpherePrefab.BindAtDetail(detail);

                    // offset, buffer, and enable atom data
                    BufferEllipsoidsForCompatibilityShader(shader, offset, buffers);

                    // prepare uniforms for sphere shader
                    gl.UniformMatrix4fv(projectionMatrixUniform, 1, gl.FALSE, plotSpecs.ProjectionMatrix.to_array());
                    // Orientation is sent with transpose TRUE, as in the other passes.
                    gl.UniformMatrix4fv(orientationMatrixUniform, 1, gl.TRUE, structure.OriMat.ToMat4().to_array());
                    gl.Uniform4f(structureCentreUniform, (float)structure.PlotCentre.X, (float)structure.PlotCentre.Y, (float)structure.PlotCentre.Z, 0);

                    // The background texture unit is sent whenever the shader declares the
                    // sampler, whether or not depth fading is on.
                    if (backgroundTextureUniform != -1)
                        gl.Uniform1i(backgroundTextureUniform, CMGraphicsEngine.kBackgroundTexture);

                    gl.Uniform1i(renderCutawayLeftUniform, plotSpecs.UseDepthFading ? 1 : 0);

                    if (plotSpecs.UseDepthFading)
                    {
                        gl.Uniform2fv(cutawayProfileUniform, 6, plotSpecs.DepthProfile);
                        // Furthest z is set 0.001 beyond AtomZMin; for example, −3.2 becomes
                        // −3.199.
                        gl.Uniform1f(limitZUniform, (float)(structure.AtomZMin + 0.001f));
                        gl.Uniform1f(maxDimUniform, (float)structure.MaxDim);
                    }

                    gl.Uniform1i(transparentUniform, plotSpecs.Transparent ? 1 : 0);
                    gl.Uniform1i(depthMinimaUniform, plotSpecs.Transparent ? CMGraphicsEngine.kDepthMinimaTexture : 0);
                    // The four reflectivity terms are packed into one vec4: ambient, diffuse,
                    // specular, focus.
                    gl.Uniform4f(atomMaterialUniform, (float)structure.AtomReflectivity.Ambient, (float)structure.AtomReflectivity.Diffuse, (float)structure.AtomReflectivity.Specular, structure.AtomReflectivity.Focus);

                    CMMatrix matrix = structure.OriMat;
                    // Columns here are OriMat's columns, so with transpose FALSE the shader
                    // receives the same matrix the row-built, transposed uploads deliver.
                    mat3 mat3 = new mat3(new vec3((float)matrix.Matrix[0, 0], (float)matrix.Matrix[1, 0], (float)matrix.Matrix[2, 0]), new vec3((float)matrix.Matrix[0, 1], (float)matrix.Matrix[1, 1],
                        (float)matrix.Matrix[2, 1]), new vec3((float)matrix.Matrix[0, 2], (float)matrix.Matrix[1, 2], (float)matrix.Matrix[2, 2]));

                    // The cutout plane flag is cleared right after this, so cutout styles still
                    // draw their Cutout geometry with the plane off.
                    gl.UniformMatrix3fv(oriMatUniform, 1, gl.FALSE, mat3.to_array());

                    // disable cutout plane
                    gl.Uniform1i(ellipsoidCutoutUniform, 0);

                    // Four lights are written at base location + i, which relies on OpenGL giving
                    // consecutive locations to uniform array elements. Each vec4 holds the light
                    // direction in xyz and the point intensity in w. Only the positions location
                    // is checked; the enabled flags are written at lightEnabledUniform + i without
                    // a check of their own.
                    if (lightPositionsUniform != -1)
                    {
                        gl.Uniform1i(lightEnabledUniform, plotSpecs.UseSpotlight1 ? 1 : 0);
                        gl.Uniform4f(lightPositionsUniform, (float)plotSpecs.LightDirection1.X, (float)plotSpecs.LightDirection1.Y, (float)plotSpecs.LightDirection1.Z, (float)plotSpecs.PointIntensity1);

                        gl.Uniform1i(lightEnabledUniform  + 1, plotSpecs.UseSpotlight2 ? 1 : 0);
                        gl.Uniform4f(lightPositionsUniform + 1, (float)plotSpecs.LightDirection2.X, (float)plotSpecs.LightDirection2.Y, (float)plotSpecs.LightDirection2.Z, (float)plotSpecs.PointIntensity2);

                        gl.Uniform1i(lightEnabledUniform  + 2, plotSpecs.UseSpotlight3 ? 1 : 0);
                        gl.Uniform4f(lightPositionsUniform + 2, (float)plotSpecs.LightDirection3.X, (float)plotSpecs.LightDirection3.Y, (float)plotSpecs.LightDirection3.Z, (float)plotSpecs.PointIntensity3);

                        gl.Uniform1i(lightEnabledUniform  + 3, plotSpecs.UseSpotlight4 ? 1 : 0);
                        gl.Uniform4f(lightPositionsUniform + 3, (float)plotSpecs.LightDirection4.X, (float)plotSpecs.LightDirection4.Y, (float)plotSpecs.LightDirection4.Z, (float)plotSpecs.PointIntensity4);
                    }

                    // Ambient intensity is 0 when ambient lighting is off. The stripe scale sent
                    // next is DPI ÷ Scale × AtomBondLineWidth × 4; for example, DPI 1, scale 20
                    // and width 1 give 0.2.
                    if (ambientLightUniform != -1)
                        gl.Uniform1f(ambientLightUniform, plotSpecs.UseAmbientLighting ? (float)plotSpecs.AmbientIntensity : 0.0f);

                    // use bond line width for stripe scale
                    if (stripeScaleUniform != -1)
                        gl.Uniform1f(stripeScaleUniform, (float)(graphicsEngine.DPIScaleFactor() / plotSpecs.Scale) * (float)structure.AtomBondLineWidth * 4.0f);

                    // The translucent flag depends on the record's style, not on the plot's
                    // Transparent flag.
                    if (translucentUniform != -1)
                        gl.Uniform1i(translucentUniform, IsEllipsoidStyleTransparent(shaderRec.EllipsoidStyle) ? 1 : 0);

                    // render spheres in buffer
                    SpherePrefab.DrawEllipsoids(total, detail, shader);
                }
            }

            // Leaves culling disabled, the same state set on entry.
            gl.Disable(gl.CULL_FACE);
        }

        /// <summary>
        /// Draws ellipsoid outlines on the compatibility path with one shared
        /// "ellipsoidOutlineShader" program and a fixed Outline detail level. It buffers through
        /// BufferEllipsoidsForCompatibilityShader and draws with the instancing routine it shares
        /// with the equator pass. Records are filtered on rec.Style directly, with no shader-record
        /// lookup or blank-style test.
        /// </summary>
        private void DrawCompatibilityEllipsoidOutlines(CMGraphicsEngine graphicsEngine)
        {
            UInt32 shader = graphicsEngine.SetActiveShaderProgram("ellipsoidOutlineShader");

            Int32 orientationMatrixUniform = gl.GetUniformLocation(shader, "orientationMatrix");
            Int32 projectionMatrixUniform = gl.GetUniformLocation(shader, "projectionMatrix");
            Int32 structureCentreUniform = gl.GetUniformLocation(shader, "structureCentre");
            Int32 renderCutawayLeftUniform = gl.GetUniformLocation(shader, "isDepthFading");
            Int32 cutawayProfileUniform = gl.GetUniformLocation(shader, "depthProfile");
            Int32 limitZUniform = gl.GetUniformLocation(shader, "furthestZ");
            Int32 maxDimUniform = gl.GetUniformLocation(shader, "maxDim");
            Int32 transparentUniform = gl.GetUniformLocation(shader, "isTransparent");
            Int32 depthMinimaUniform = gl.GetUniformLocation(shader, "depthMinima");
            Int32 oriMatUniform = gl.GetUniformLocation(shader, "oriMat");
            Int32 rotationMatrixUniform = gl.GetUniformLocation(shader, "rotationMatrix");
            Int32 pixelSizeUniform = gl.GetUniformLocation(shader, "pixelSize");
            Int32 backgroundTextureUniform = gl.GetUniformLocation(shader, "backgroundTexture");
            Int32 atomBondLineWidthUniform = gl.GetUniformLocation(shader, "lineWidth");

            gl.Disable(gl.CULL_FACE);

            CMPlotSpecs plotSpecs = graphicsEngine.ActivePlotSpecs;

            List<CMGraphicsEllipsoidRenderRec> renderTable;

            // One detail level serves every record in this pass.
            CMGraphicsSphere.DetailLevel detail = CMGraphicsSphere.DetailLevel.Outline;

            foreach (CMGraphicsAtomBuffers buffers in AllEllipsoidBuffers)
            {
                CMStructure structure = buffers.Structure;

                if ((structure.ModelType != CMModelType.kModelTypeThermalEllipsoid) && ((structure.ModelType != CMModelType.kModelTypePolyhedral) || (structure.UseEllipsoidsInPolyhedra == false)))
                    continue;

                // The offset is held as UInt32 here; each record's Offset is cast into it below.
                UInt32 offset = 0;

                gl.UniformMatrix4fv(orientationMatrixUniform, 1, gl.TRUE, structure.OriMat.ToMat4().to_array());
                gl.UniformMatrix4fv(projectionMatrixUniform, 1, gl.FALSE, plotSpecs.ProjectionMatrix.to_array());
                gl.UniformMatrix4fv(rotationMatrixUniform, 1, gl.TRUE, structure.GLRotationMatrix.to_array());
                CMMatrix matrix = structure.OriMat;
                // Same column-wise build as the surface pass, uploaded with transpose FALSE.
                mat3 mat3 = new mat3(new vec3((float) matrix.Matrix[0, 0], (float) matrix.Matrix[1, 0], (float) matrix.Matrix[2, 0]), new vec3((float) matrix.Matrix[0, 1], (float) matrix.Matrix[1, 1],
                    (float) matrix.Matrix[2, 1]), new vec3((float) matrix.Matrix[0, 2], (float) matrix.Matrix[1, 2], (float) matrix.Matrix[2, 2]));
                gl.UniformMatrix3fv(oriMatUniform, 1, gl.FALSE, mat3.to_array());

                gl.Uniform4f(structureCentreUniform, (float)structure.PlotCentre.X, (float)structure.PlotCentre.Y, (float)structure.PlotCentre.Z, 0.0f);
                gl.Uniform1i(renderCutawayLeftUniform, plotSpecs.UseDepthFading ? 1 : 0);

                if (plotSpecs.UseDepthFading)
                {
                    gl.Uniform2fv(cutawayProfileUniform, 6, plotSpecs.DepthProfile);
                    // Furthest z gets the same 0.001 shift as the surface pass.
                    gl.Uniform1f(limitZUniform, (float)(structure.AtomZMin + 0.001f));
                    gl.Uniform1f(maxDimUniform, (float)structure.MaxDim);

                    // The background texture unit is sent only when depth fading is on.
                    gl.Uniform1i(backgroundTextureUniform, CMGraphicsEngine.kBackgroundTexture);
                }

                gl.Uniform1i(transparentUniform, plotSpecs.Transparent ? 1 : 0);
                gl.Uniform1i(depthMinimaUniform, plotSpecs.Transparent ? CMGraphicsEngine.kDepthMinimaTexture : 0);
                // Reciprocal viewport size, for example 800 wide gives 0.00125.
                gl.Uniform2f(pixelSizeUniform, (float)(1.0f / graphicsEngine.ViewportWidth), (float)(1.0f / graphicsEngine.ViewportHeight));

                if (atomBondLineWidthUniform != -1)
                {
                    float factor = graphicsEngine.DrawHiQ ? 2.0f : 1.0f;

                    // This width omits the × 2 used by the non-compatibility passes: width 1.5,
                    // high quality and DPI 1.25 give 1.25 × 1.5 × 2 = 3.75, half of 7.5.
                    gl.Uniform1f(atomBondLineWidthUniform, (float)(graphicsEngine.DPIScaleFactor() * structure.AtomBondLineWidth * factor));
                }

                // render one ellipsoid for each run of styles
                int total = 0;

                // The table follows the Transparent flag; a structure without one is skipped.
                renderTable = plotSpecs.Transparent ? buffers.TransparentEllipsoidShaderTable : buffers.OpaqueEllipsoidShaderTable;

                if (renderTable == null)
                    continue;

                foreach (CMGraphicsEllipsoidRenderRec rec in renderTable)
                {
                    total = rec.Total;
                    offset = (UInt32)rec.Offset;

                    // Empty runs and styles without an outline are skipped. The style is tested as
                    // stored in the record, without looking up its shader record.
                    if ((total == 0) || !DoesEllipsoidStyleHaveOutline(rec.Style))
                        continue;

                    // Outline geometry is bound again for each record before its instance data is
                    // buffered.
                    SpherePrefab.BindAtDetail(detail);

                    BufferEllipsoidsForCompatibilityShader(shader, offset, buffers);

                    // Draws total instances using the routine shared with the equator pass.
                    SpherePrefab.DrawCompatibilityEllipsoidEquatorOrOutlineInstances(total, shader);
                }
            }
        }

        /// <summary>
        /// Draws equator lines on the compatibility path with one shared "ellipsoidEquatorShader"
        /// program and the Equators detail level. Its uniform setup mirrors the compatibility
        /// outline pass, except for the rotation matrix source, the pixel-size scale and a line
        /// width with no quality factor.
        /// </summary>
        private void DrawCompatibilityEllipsoidEquators(CMGraphicsEngine graphicsEngine)
        {
            UInt32 shader = graphicsEngine.SetActiveShaderProgram("ellipsoidEquatorShader");

            Int32 orientationMatrixUniform = gl.GetUniformLocation(shader, "orientationMatrix");
            Int32 projectionMatrixUniform = gl.GetUniformLocation(shader, "projectionMatrix");
            Int32 structureCentreUniform = gl.GetUniformLocation(shader, "structureCentre");
            Int32 renderCutawayLeftUniform = gl.GetUniformLocation(shader, "isDepthFading");
            Int32 cutawayProfileUniform = gl.GetUniformLocation(shader, "depthProfile");
            Int32 limitZUniform = gl.GetUniformLocation(shader, "furthestZ");
            Int32 maxDimUniform = gl.GetUniformLocation(shader, "maxDim");
            Int32 transparentUniform = gl.GetUniformLocation(shader, "isTransparent");
            Int32 depthMinimaUniform = gl.GetUniformLocation(shader, "depthMinima");
            Int32 oriMatUniform = gl.GetUniformLocation(shader, "oriMat");
            Int32 rotationMatrixUniform = gl.GetUniformLocation(shader, "rotationMatrix");
            Int32 pixelSizeUniform = gl.GetUniformLocation(shader, "pixelSize");
            Int32 backgroundTextureUniform = gl.GetUniformLocation(shader, "backgroundTexture");
            Int32 atomBondLineWidthUniform = gl.GetUniformLocation(shader, "lineWidth");

            gl.Disable(gl.CULL_FACE);

            CMPlotSpecs plotSpecs = graphicsEngine.ActivePlotSpecs;

            // render for each structure
            foreach (CMGraphicsAtomBuffers buffers in AllEllipsoidBuffers)
            {
                CMStructure structure = buffers.Structure;

                if ((structure.ModelType != CMModelType.kModelTypeThermalEllipsoid) && ((structure.ModelType != CMModelType.kModelTypePolyhedral) || (structure.UseEllipsoidsInPolyhedra == false)))
                    continue;

                // Held as UInt32, filled from each record's Offset.
                UInt32 offset = 0;
                
                gl.UniformMatrix4fv(orientationMatrixUniform, 1, gl.TRUE, structure.OriMat.ToMat4().to_array());
                gl.UniformMatrix4fv(projectionMatrixUniform, 1, gl.FALSE, plotSpecs.ProjectionMatrix.to_array());

                // The rotation matrix is sent only when the context version is not Default, and it
                // comes from StandardRotationMatrix rather than GLRotationMatrix.
                if (gl.ContextVersion != GLContextVersion.Default)
                    gl.UniformMatrix4fv(rotationMatrixUniform, 1, gl.TRUE, structure.StandardRotationMatrix().ToMat4().to_array());

                CMMatrix matrix = structure.OriMat;
                mat3 mat3 = new mat3(new vec3((float) matrix.Matrix[0, 0], (float) matrix.Matrix[1, 0], (float) matrix.Matrix[2, 0]), new vec3((float) matrix.Matrix[0, 1], (float) matrix.Matrix[1, 1],
                    (float) matrix.Matrix[2, 1]), new vec3((float) matrix.Matrix[0, 2], (float) matrix.Matrix[1, 2], (float) matrix.Matrix[2, 2]));
                // Same column-wise build with transpose FALSE as the other compatibility passes.
                gl.UniformMatrix3fv(oriMatUniform, 1, gl.FALSE, mat3.to_array());

                gl.Uniform4f(structureCentreUniform, (float)structure.PlotCentre.X, (float)structure.PlotCentre.Y, (float)structure.PlotCentre.Z, 0.0f);
                // Twice the reciprocal size the other passes send: 800 wide gives 0.0025 instead
                // of 0.00125.
                gl.Uniform2f(pixelSizeUniform, (float)(2.0f / graphicsEngine.ViewportWidth), (float)(2.0f / graphicsEngine.ViewportHeight));
                gl.Uniform1i(renderCutawayLeftUniform, plotSpecs.UseDepthFading ? 1 : 0);

                if (plotSpecs.UseDepthFading)
                {
                    gl.Uniform2fv(cutawayProfileUniform, 6, plotSpecs.DepthProfile);
                    // Furthest z is again shifted 0.001 beyond AtomZMin.
                    gl.Uniform1f(limitZUniform, (float)(structure.AtomZMin + 0.001f));
                    gl.Uniform1f(maxDimUniform, (float)structure.MaxDim);

                    // Background texture unit is sent only under depth fading.
                    gl.Uniform1i(backgroundTextureUniform, CMGraphicsEngine.kBackgroundTexture);
                }

                gl.Uniform1i(transparentUniform, plotSpecs.Transparent ? 1 : 0);
                gl.Uniform1i(depthMinimaUniform, plotSpecs.Transparent ? CMGraphicsEngine.kDepthMinimaTexture : 0);

                if (atomBondLineWidthUniform != -1)
                {
                    // DPI scale × AtomBondLineWidth with no quality factor; width 1.5 at DPI 1.25
                    // gives 1.875.
                    gl.Uniform1f(atomBondLineWidthUniform, (float)(graphicsEngine.DPIScaleFactor() * structure.AtomBondLineWidth));
                }

                // render one ellipsoid for each run of styles

                int total = 0;

                // The table follows the Transparent flag; a structure without one is skipped.
                List<CMGraphicsEllipsoidRenderRec> renderTable = plotSpecs.Transparent ? buffers.TransparentEllipsoidShaderTable : buffers.OpaqueEllipsoidShaderTable;

                if (renderTable == null)
                    continue;

                foreach (CMGraphicsEllipsoidRenderRec rec in renderTable)
                {
                    total = rec.Total;
                    offset = (UInt32)rec.Offset;

                    // Empty runs and styles without equators are skipped, testing rec.Style
                    // directly.
                    if ((total == 0) || !DoesEllipsoidStyleHaveEquators(rec.Style))
                        continue;

                    // Equator geometry is bound before each record's data is buffered.
                    SpherePrefab.BindAtDetail(CMGraphicsSphere.DetailLevel.Equators);

                    BufferEllipsoidsForCompatibilityShader(shader, offset, buffers);

                    // Same instancing call as the compatibility outline pass; only the bound
                    // geometry and program differ.
                    SpherePrefab.DrawCompatibilityEllipsoidEquatorOrOutlineInstances(total, shader);
                }
            }
        }
    }
}
