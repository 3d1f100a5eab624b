/*
 * Draws the atom spheres and thermal ellipsoids of each structure with instanced OpenGL draws, as
 * part of the atoms manager. Atom spheres come from two buffer lists, single-colour and
 * multi-colour, and are drawn as point instances. Ellipsoid bodies and their equator lines are
 * drawn from the ellipsoid buffer list. Each buffer set carries an opaque and a transparent table
 * of render records, and the active plot specs pick which one is used. Every record gives a style,
 * which selects a shader, and an offset and count into the instance data. Every draw follows the
 * same order: make the program active, bind the prefab mesh at a detail level, buffer the instance
 * data, set the uniforms, then draw.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using AlreDor.Model;
using CMUtils;
using GlmNet;
using static AlreDor.CMGraphics.gl;

namespace AlreDor.CMGraphics {
    public partial class CMGraphicsAtomsManager {
        /// <summary>
        /// Draws the atom spheres for every structure whose model type is not stick or wireframe.
        /// The single-colour buffers go first and the multi-colour buffers second. Each render
        /// record gets its own shader setup and one instanced draw. The values that do not depend
        /// on the structure are computed once, up front.
        /// </summary>
        void DrawAtoms(CMGraphicsEngine graphicsEngine) {
            // Depth testing is on and depth writes are enabled, so nearer spheres hide farther
            // ones in both the opaque and the transparent pass.
            gl.Enable(GL_DEPTH_TEST);
            gl.DepthMask(GL_TRUE);

            CMPlotSpecs plotSpecs = graphicsEngine.ActivePlotSpecs;

            float viewportWidth = graphicsEngine.ViewportWidth;
            float viewportHeight = graphicsEngine.ViewportHeight;
            // Pixel-based sizes are doubled for high-quality output. For example, DrawHiQ gives
            // resScale 2, so the stripe width becomes 12 and the stripe separation becomes 16.
            float hiQScale = graphicsEngine.DrawHiQ ? 2 : 1;
            // These are the size of one viewport pixel in normalised units. An 800 x 600 viewport
            // gives 0.00125 x about 0.00167.
            float pixelScaleX = 1.0f / viewportWidth;
            float pixelScaleY = 1.0f / viewportHeight;
            float resScale = hiQScale;

            // Single-colour atoms take their colour from the buffered instance data, so no
            // separate colour buffer is bound in this loop.
            foreach (CMGraphicsAtomBuffers buffers in AllSingleColorAtomBuffers) {
                var structure = buffers.Structure;
                // Stick and wireframe models have no spheres to draw, so their buffers are skipped
                // whole.
                if (structure.ModelType == CMModelType.kModelTypeStick) continue;
                if (structure.ModelType == CMModelType.kModelTypeWireFrame) continue;

                // The orientation matrix is only uploaded on the non-Default context path below;
                // on the Default path it is built but not used.
                var mat4 = structure.OriMat.ToMat4();
                var projectionMatrix = plotSpecs.ProjectionMatrix;
                // This is the line width in device pixels. With a DPI factor of 1.5, an
                // AtomBondLineWidth of 2 and high quality on, it comes to 1.5 * 2 * 2 = 6.
                float atomBondWidth = (float)(graphicsEngine.DPIScaleFactor() * structure.AtomBondLineWidth * resScale);
                float stripeWidth = 6 * resScale;
                float stripeSeparation = 8 * resScale;

                // This runs once per structure, before any of its records are drawn, so every
                // record of the structure reads the same values.
                structure.CalculateMinBallRadius();

                // The plot specs choose the transparent or opaque record list. A buffer set that
                // lacks the chosen list draws nothing in this pass.
                List<CMGraphicsAtomRenderRec> shaderTable = plotSpecs.Transparent ? buffers.TransparentAtomShaderTable : buffers.OpaqueAtomShaderTable;
                if (shaderTable == null) continue;

                foreach (CMGraphicsAtomRenderRec renderRec in shaderTable) {
                    if (renderRec.Style == CMSphereStyle.kSphereStyleBlank) continue;
                    // Negative styles and the Blank style have no shader, so they are skipped
                    // before the lookup.
                    if (renderRec.Style < 0) continue;

                    // A style with no registered shader is skipped, so a record is drawn only when
                    // AtomShaders holds an entry for its style.
                    CMGraphicsAtomShader atomShader = null;
                    AtomShaders.TryGetValue(renderRec.Style, out atomShader);
                    if (atomShader == null) continue;
                    // An empty record would issue a zero-instance draw, so it is skipped before
                    // any GL state is changed.
                    if (renderRec.Total == 0) continue;

                    // Uniforms can only be written after the program is made current, because
                    // glUniform targets the active program. A result of 0 means there is no usable
                    // program, and the record is skipped.
                    uint shaderProgram = graphicsEngine.SetActiveShaderProgram(atomShader.Name);
                    if (shaderProgram == 0) continue;

                    // Not every atom shader declares every uniform. A missing name gives location
                    // -1, and OpenGL ignores uniform writes to -1. That lets one setup serve all
                    // styles; the explicit -1 checks further down are only for the light arrays
                    // and for skipping extra work.
                    var projectionMatrix_loc = gl.GetUniformLocation(shaderProgram, "projectionMatrix");
                    var atomScale_loc = gl.GetUniformLocation(shaderProgram, "atomScale");
                    var isDepthFading_loc = gl.GetUniformLocation(shaderProgram, "isDepthFading");
                    var isTransparent_loc = gl.GetUniformLocation(shaderProgram, "isTransparent");
                    var screenSize_loc = gl.GetUniformLocation(shaderProgram, "screenSize");
                    var minimumRadius_loc = gl.GetUniformLocation(shaderProgram, "minimumRadius");
                    var atomMaterial_loc = gl.GetUniformLocation(shaderProgram, "atomMaterial");
                    var pixelSize_loc = gl.GetUniformLocation(shaderProgram, "pixelSize");
                    var depthMinima_loc = gl.GetUniformLocation(shaderProgram, "depthMinima");
                    var lightPositions_loc = gl.GetUniformLocation(shaderProgram, "lightPositions");
                    var lightEnabled_loc = gl.GetUniformLocation(shaderProgram, "lightEnabled");
                    var lineWidth_loc = gl.GetUniformLocation(shaderProgram, "lineWidth");
                    var stripeWidth_loc = gl.GetUniformLocation(shaderProgram, "stripeWidth");
                    var stripeSeparation_loc = gl.GetUniformLocation(shaderProgram, "stripeSeparation");
                    var ellipsoidSpheres_loc = gl.GetUniformLocation(shaderProgram, "ellipsoidSpheres");
                    var ellipsoidSphereRadius_loc = gl.GetUniformLocation(shaderProgram, "ellipsoidSphereRadius");
                    var ambientIntensity_loc = gl.GetUniformLocation(shaderProgram, "ambientIntensity");
                    var backgroundTexture_loc = gl.GetUniformLocation(shaderProgram, "backgroundTexture");
                    var fullScreenSize_loc = gl.GetUniformLocation(shaderProgram, "fullScreenSize");
                    var fullProjectionMatrix_loc = gl.GetUniformLocation(shaderProgram, "fullProjectionMatrix");

                    // Spheres are drawn as point instances, so the prefab is bound at the Point
                    // detail level before the instance attributes are attached.
                    SpherePrefab.BindAtDetail(CMGraphicsSphere.DetailLevel.Point);

                    // The Default context takes the standard buffering path. Any other context
                    // version uses the compatibility buffering, and then the shader needs the
                    // orientation matrix and the plot centre as uniforms.
                    if (gl.ContextVersion == GLContextVersion.Default) {
                        BufferAtomsForShader(shaderProgram, renderRec.Offset, buffers);
                    } else {
                        BufferAtomsForCompatibilityShader(shaderProgram, renderRec.Offset, buffers);

                        var orientationMatrix_loc = gl.GetUniformLocation(shaderProgram, "orientationMatrix");
                        var structureCentre_loc = gl.GetUniformLocation(shaderProgram, "structureCentre");

                        // The orientation matrix is uploaded with the transpose flag set, unlike
                        // the projection matrices below, which go up as-is.
                        gl.UniformMatrix4fv(orientationMatrix_loc, 1, 1, mat4.to_array());
                        gl.Uniform4f(structureCentre_loc, (float)structure.PlotCentre.X, (float)structure.PlotCentre.Y, (float)structure.PlotCentre.Z, 1);
                    }

                    gl.UniformMatrix4fv(projectionMatrix_loc, 1, 0, projectionMatrix.to_array());
                    gl.UniformMatrix4fv(fullProjectionMatrix_loc, 1, 0, graphicsEngine.OverallProjectionMatrix.to_array());
                    // Thermal-ellipsoid structures flag their spheres so the shader can treat them
                    // as ellipsoid-model spheres.
                    gl.Uniform1i(ellipsoidSpheres_loc, structure.ModelType == CMModelType.kModelTypeThermalEllipsoid ? 1 : 0);

                    // Space-filling and thermal-ellipsoid models draw at full radius scale (1).
                    // The remaining models scale each sphere by BSSphereRadiusFrac and clamp to
                    // the structure's own minimum radius. Thermal ellipsoids also pass their
                    // sphere radius and use a fixed minimum of 0.1.
                    if (structure.ModelType == CMModelType.kModelTypeSpaceFilling) {
                        gl.Uniform1f(atomScale_loc, 1);
                        gl.Uniform1f(minimumRadius_loc, kMinSphereRadius);
                    }
                    else if (structure.ModelType == CMModelType.kModelTypeThermalEllipsoid) {
                        gl.Uniform1f(atomScale_loc, 1);
                        gl.Uniform1f(ellipsoidSphereRadius_loc, (float)structure.EllipsoidSphereRadius);
                        gl.Uniform1f(minimumRadius_loc, 0.1f);
                    }
                    else {
                        gl.Uniform1f(atomScale_loc, (float)structure.BSSphereRadiusFrac);
                        gl.Uniform1f(minimumRadius_loc, (float)structure.MinBSSphereRadius);
                    }

   
                    // The depth-fading flag is always written. The extra fading data below is only
                    // set up on the Compatibility context.
                    gl.Uniform1i(isDepthFading_loc, plotSpecs.UseDepthFading ? 1 : 0);

                    if (plotSpecs.UseDepthFading) {
                        if (gl.ContextVersion == GLContextVersion.Compatibility) {
                            var depthProfile_loc = gl.GetUniformLocation(shaderProgram, "depthProfile");
                            var furthestZ_loc = gl.GetUniformLocation(shaderProgram, "furthestZ");
                            var maxDim_loc = gl.GetUniformLocation(shaderProgram, "maxDim");
                            // DepthProfile is sent as six vec2 values, so ToArray must yield at
                            // least 12 floats.
                            gl.Uniform2fv(depthProfile_loc, 6, plotSpecs.DepthProfile.ToArray());
                            // A small offset of 0.001 is added to the structure's minimum atom Z
                            // before it is passed as the furthest depth.
                            gl.Uniform1f(furthestZ_loc, (float)(structure.AtomZMin + 0.001f));
                            gl.Uniform1f(maxDim_loc, (float)structure.MaxDim);
                        }
                    }

                    gl.Uniform1i(backgroundTexture_loc, CMGraphicsEngine.kBackgroundTexture);
                    gl.Uniform1i(isTransparent_loc, plotSpecs.Transparent ? 1 : 0);
                    // In the transparent pass the depthMinima sampler points at the engine's
                    // depth-minima texture unit. Otherwise it is set to unit 0.
                    gl.Uniform1i(depthMinima_loc, plotSpecs.Transparent ? CMGraphicsEngine.kDepthMinimaTexture : 0);
                    // The material is packed as (ambient, diffuse, specular, focus) in one vec4.
                    gl.Uniform4f(atomMaterial_loc, (float)structure.AtomReflectivity.Ambient, (float)structure.AtomReflectivity.Diffuse, 
                                                  (float)structure.AtomReflectivity.Specular, structure.AtomReflectivity.Focus);
                    // Both the per-pixel size and the viewport size in pixels are supplied, and
                    // fullScreenSize carries the whole image size, which can differ from the
                    // viewport.
                    gl.Uniform2f(pixelSize_loc, pixelScaleX, pixelScaleY);
                    gl.Uniform2f(screenSize_loc, viewportWidth, viewportHeight);
                    gl.Uniform2f(fullScreenSize_loc, (float)graphicsEngine.ImageWidth, (float)graphicsEngine.ImageHeight);

                    // lightPositions and lightEnabled are uniform arrays, so element n has
                    // location base + n. Only the lightPositions location is checked; lightEnabled
                    // is assumed to exist whenever it does. Each light is a vec4 of direction xyz
                    // and point intensity w.
                    if (lightPositions_loc != -1) {
                        gl.Uniform1i(lightEnabled_loc, plotSpecs.UseSpotlight1 ? 1 : 0);
                        gl.Uniform4f(lightPositions_loc, (float)plotSpecs.LightDirection1.X, (float)plotSpecs.LightDirection1.Y, (float)plotSpecs.LightDirection1.Z, (float)plotSpecs.PointIntensity1);

                        // The FilledInset style sets only the first light. The other styles set
                        // all four lights.
                        if (atomShader.SphereStyle != CMSphereStyle.kSphereStyleFilledInset) {
                            gl.Uniform1i(lightEnabled_loc + 1, plotSpecs.UseSpotlight2 ? 1 : 0);
                            gl.Uniform4f(lightPositions_loc + 1, (float)plotSpecs.LightDirection2.X, (float)plotSpecs.LightDirection2.Y, (float)plotSpecs.LightDirection2.Z, (float)plotSpecs.PointIntensity2);
                            gl.Uniform1i(lightEnabled_loc + 2, plotSpecs.UseSpotlight3 ? 1 : 0);
                            gl.Uniform4f(lightPositions_loc + 2, (float)plotSpecs.LightDirection3.X, (float)plotSpecs.LightDirection3.Y, (float)plotSpecs.LightDirection3.Z, (float)plotSpecs.PointIntensity3);
                            gl.Uniform1i(lightEnabled_loc + 3, plotSpecs.UseSpotlight4 ? 1 : 0);
                            gl.Uniform4f(lightPositions_loc + 3, (float)plotSpecs.LightDirection4.X, (float)plotSpecs.LightDirection4.Y, (float)plotSpecs.LightDirection4.Z, (float)plotSpecs.PointIntensity4);
                        }
                    }

                    // When ambient lighting is off, the intensity is sent as 0 rather than left at
                    // its previous value.
                    if (ambientIntensity_loc != -1) {
                        gl.Uniform1f(ambientIntensity_loc, plotSpecs.UseAmbientLighting ? (float)plotSpecs.AmbientIntensity : 0);
                    }

                    // Only the styles that declare lineWidth receive the DPI- and quality-scaled
                    // line width computed for this structure.
                    if (lineWidth_loc != -1) {
                        gl.Uniform1f(lineWidth_loc, atomBondWidth);
                    }
                    
                    if (stripeSeparation_loc != -1) {
                        gl.Uniform1i(stripeSeparation_loc, (int)stripeSeparation); // need to pre-calculate since uniform is i not f
                        gl.Uniform1i(stripeWidth_loc, (int)stripeWidth);
                    }

                    // Each instance is three point vertices from the bound prefab. renderRec.Total
                    // instances are drawn from the instance data that was buffered at
                    // renderRec.Offset.
                    gl.DrawArraysInstanced(GL_POINTS, 0, 3, renderRec.Total );
                }
            }

            // Multi-colour atoms follow the same steps as the single-colour loop, with one
            // addition: their per-instance colours are buffered from the same offset before the
            // uniforms are set.
            foreach (CMGraphicsMultiColoredAtomBuffers buffers in AllMultiColorAtomBuffers) {
                var structure = buffers.Structure;

                if (structure.ModelType == CMModelType.kModelTypeStick) continue;
                if (structure.ModelType == CMModelType.kModelTypeWireFrame) continue;

                var mat4 = structure.OriMat.ToMat4();
                // This width is computed the same way as for single-colour atoms: DPI factor *
                // AtomBondLineWidth * resScale.
                float atomBondWidth = (float)(graphicsEngine.DPIScaleFactor() * structure.AtomBondLineWidth * resScale);

                structure.CalculateMinBallRadius();

                List<CMGraphicsAtomRenderRec> shaderTable = plotSpecs.Transparent ? buffers.TransparentAtomShaderTable : buffers.OpaqueAtomShaderTable;
                if (shaderTable == null) continue;

                foreach (CMGraphicsAtomRenderRec renderRec in shaderTable) {
                    if (renderRec.Style == CMSphereStyle.kSphereStyleBlank) continue;
                    if (renderRec.Style < 0) continue;

                    CMGraphicsAtomShader atomShader = null;
                    AtomShaders.TryGetValue(renderRec.Style, out atomShader);
                    if (atomShader == null) continue;
                    if (renderRec.Total == 0) continue;

                    uint shaderProgram = graphicsEngine.SetActiveShaderProgram(atomShader.Name);
                    if (shaderProgram == 0) continue;

                    var projectionMatrix_loc = gl.GetUniformLocation(shaderProgram, "projectionMatrix");
                    var atomScale_loc = gl.GetUniformLocation(shaderProgram, "atomScale");
                    var isDepthFading_loc = gl.GetUniformLocation(shaderProgram, "isDepthFading");
                    var isTransparent_loc = gl.GetUniformLocation(shaderProgram, "isTransparent");
                    var screenSize_loc = gl.GetUniformLocation(shaderProgram, "screenSize");
                    var minimumRadius_loc = gl.GetUniformLocation(shaderProgram, "minimumRadius");
                    var atomMaterial_loc = gl.GetUniformLocation(shaderProgram, "atomMaterial");
                    var pixelSize_loc = gl.GetUniformLocation(shaderProgram, "pixelSize");
                    var depthMinima_loc = gl.GetUniformLocation(shaderProgram, "depthMinima");
                    var lightPositions_loc = gl.GetUniformLocation(shaderProgram, "lightPositions");
                    var lightEnabled_loc = gl.GetUniformLocation(shaderProgram, "lightEnabled");
                    var lineWidth_loc = gl.GetUniformLocation(shaderProgram, "lineWidth");
                    var stripeWidth_loc = gl.GetUniformLocation(shaderProgram, "stripeWidth");
                    var stripeSeparation_loc = gl.GetUniformLocation(shaderProgram, "stripeSeparation");
                    var ellipsoidSpheres_loc = gl.GetUniformLocation(shaderProgram, "ellipsoidSpheres");
                    var ellipsoidSphereRadius_loc = gl.GetUniformLocation(shaderProgram, "ellipsoidSphereRadius");
                        var ambientIntensity_loc = gl.GetUniformLocation(shaderProgram, "ambientIntensity");
                    var backgroundTexture_loc = gl.GetUniformLocation(shaderProgram, "backgroundTexture");
                    var fullScreenSize_loc = gl.GetUniformLocation(shaderProgram, "fullScreenSize");
                    var fullProjectionMatrix_loc = gl.GetUniformLocation(shaderProgram, "fullProjectionMatrix");

                    SpherePrefab.BindAtDetail(CMGraphicsSphere.DetailLevel.Point);

                    if (gl.ContextVersion == GLContextVersion.Default) {
                        BufferAtomsForShader(shaderProgram, renderRec.Offset, buffers);
                    } else {
                        BufferAtomsForCompatibilityShader(shaderProgram, renderRec.Offset, buffers);

                        var orientationMatrix_loc = gl.GetUniformLocation(shaderProgram, "orientationMatrix");
                        var structureCentre_loc = gl.GetUniformLocation(shaderProgram, "structureCentre");

                        // This path rebuilds the orientation matrix from OriMat for each record
                        // rather than reusing the per-structure mat4, and uploads it with the same
                        // transpose flag.
                        gl.UniformMatrix4fv(orientationMatrix_loc, 1, 1, structure.OriMat.ToMat4().to_array());
                        gl.Uniform4f(structureCentre_loc, (float)structure.PlotCentre.X, (float)structure.PlotCentre.Y, (float)structure.PlotCentre.Z, 1);
                    }

                    // Colours must come from the same renderRec.Offset as the positions, so that
                    // instance i gets the colour of atom i within this record's range.
                    BufferAtomColorsForShader(shaderProgram, renderRec.Offset, buffers);

                    gl.UniformMatrix4fv(projectionMatrix_loc, 1, 0, plotSpecs.ProjectionMatrix.to_array());
                    gl.UniformMatrix4fv(fullProjectionMatrix_loc, 1, 0, graphicsEngine.OverallProjectionMatrix.to_array());
                    gl.Uniform1i(ellipsoidSpheres_loc, structure.ModelType == CMModelType.kModelTypeThermalEllipsoid ? 1 : 0);

                    if (structure.ModelType == CMModelType.kModelTypeSpaceFilling) {
                        gl.Uniform1f(atomScale_loc, 1);
                        gl.Uniform1f(minimumRadius_loc, kMinSphereRadius);
                    }
                    else if (structure.ModelType == CMModelType.kModelTypeThermalEllipsoid) {
                        gl.Uniform1f(atomScale_loc, 1);
                        gl.Uniform1f(ellipsoidSphereRadius_loc, (float)structure.EllipsoidSphereRadius);
                        gl.Uniform1f(minimumRadius_loc, 0.1f);
                    }
                    else {
                        gl.Uniform1f(atomScale_loc, (float)structure.BSSphereRadiusFrac);
                        gl.Uniform1f(minimumRadius_loc, (float)structure.MinBSSphereRadius);
                    }
  
                gl.Uniform1i(isDepthFading_loc, plotSpecs.UseDepthFading ? 1 : 0);

                    if (plotSpecs.UseDepthFading) {
                        if (gl.ContextVersion == GLContextVersion.Compatibility) {
                            var depthProfile_loc = gl.GetUniformLocation(shaderProgram, "depthProfile");
                            var furthestZ_loc = gl.GetUniformLocation(shaderProgram, "furthestZ");
                            var maxDim_loc = gl.GetUniformLocation(shaderProgram, "maxDim");
                            gl.Uniform2fv(depthProfile_loc, 6, plotSpecs.DepthProfile.ToArray());
                            gl.Uniform1f(furthestZ_loc, (float)(structure.AtomZMin + 0.001f));
                            gl.Uniform1f(maxDim_loc, (float)structure.MaxDim);
                        }
                    }

                    gl.Uniform1i(backgroundTexture_loc, CMGraphicsEngine.kBackgroundTexture);
                    gl.Uniform1i(isTransparent_loc, plotSpecs.Transparent ? 1 : 0);
                    gl.Uniform1i(depthMinima_loc, plotSpecs.Transparent ? CMGraphicsEngine.kDepthMinimaTexture : 0);
                    gl.Uniform4f(atomMaterial_loc, (float)structure.AtomReflectivity.Ambient, (float)structure.AtomReflectivity.Diffuse, 
                                                  (float)structure.AtomReflectivity.Specular, structure.AtomReflectivity.Focus);
                    gl.Uniform2f(pixelSize_loc, pixelScaleX, pixelScaleY);
                    gl.Uniform2f(screenSize_loc, viewportWidth, viewportHeight);
                    gl.Uniform2f(fullScreenSize_loc, (float)graphicsEngine.ImageWidth, (float)graphicsEngine.ImageHeight);

                    if (lightPositions_loc != -1) {
                        gl.Uniform1i(lightEnabled_loc, plotSpecs.UseSpotlight1 ? 1 : 0);
                        gl.Uniform4f(lightPositions_loc, (float)plotSpecs.LightDirection1.X, (float)plotSpecs.LightDirection1.Y, (float)plotSpecs.LightDirection1.Z, (float)plotSpecs.PointIntensity1);

                        if (atomShader.SphereStyle != CMSphereStyle.kSphereStyleFilledInset) {
                            gl.Uniform1i(lightEnabled_loc + 1, plotSpecs.UseSpotlight2 ? 1 : 0);
                            gl.Uniform4f(lightPositions_loc + 1, (float)plotSpecs.LightDirection2.X, (float)plotSpecs.LightDirection2.Y, (float)plotSpecs.LightDirection2.Z, (float)plotSpecs.PointIntensity2);
                            gl.Uniform1i(lightEnabled_loc + 2, plotSpecs.UseSpotlight3 ? 1 : 0);
                            gl.Uniform4f(lightPositions_loc + 2, (float)plotSpecs.LightDirection3.X, (float)plotSpecs.LightDirection3.Y, (float)plotSpecs.LightDirection3.Z, (float)plotSpecs.PointIntensity3);
                            gl.Uniform1i(lightEnabled_loc + 3, plotSpecs.UseSpotlight4 ? 1 : 0);
                            gl.Uniform4f(lightPositions_loc + 3, (float)plotSpecs.LightDirection4.X, (float)plotSpecs.LightDirection4.Y, (float)plotSpecs.LightDirection4.Z, (float)plotSpecs.PointIntensity4);
                        }
                    }

                    if (ambientIntensity_loc != -1) {
                        gl.Uniform1f(ambientIntensity_loc, plotSpecs.UseAmbientLighting ? (float)plotSpecs.AmbientIntensity : 0);
                    }

                    if (lineWidth_loc != -1) {
                        gl.Uniform1f(lineWidth_loc, atomBondWidth);
                    }
                    
                    if (stripeSeparation_loc != -1) {
                        // These give the same values as the single-colour loop: with resScale 1,
                        // separation 8 and width 6; with resScale 2, separation 16 and width 12.
                        gl.Uniform1i(stripeSeparation_loc, (int)(8 * resScale)); // need to pre-calculate since uniform is i not f
                        gl.Uniform1i(stripeWidth_loc, (int)(6 * resScale));
                    }

                    // The draw uses the same three point vertices per instance as above, now with
                    // the per-instance colours bound as well.
                    gl.DrawArraysInstanced(GL_POINTS, 0, 3, renderRec.Total );
                }
            }

            // The vertex array is unbound once all atoms are drawn, so later GL calls cannot
            // change the prefab's vertex array state.
            gl.BindVertexArray(0);
        }

        /// <summary>
        /// Draws the ellipsoid meshes for thermal-ellipsoid structures and for polyhedral
        /// structures that enable ellipsoids. Each render record picks an ellipsoid shader by style
        /// and a mesh detail level. The lighting and material uniforms match those used for atoms,
        /// and each record ends with one instanced mesh draw.
        /// </summary>
        void DrawEllipsoids(CMGraphicsEngine graphicsEngine) {
            uint shaderProgram;

            // With face culling disabled, triangles of both windings are drawn for every ellipsoid
            // mesh.
            gl.Disable(GL_CULL_FACE);

            CMPlotSpecs plotSpecs = graphicsEngine.ActivePlotSpecs;

            foreach (CMGraphicsAtomBuffers bufferRec in AllEllipsoidBuffers) {
                var structure = bufferRec.Structure;
                // Taken together, the two tests keep only thermal-ellipsoid structures and
                // polyhedral structures with UseEllipsoidsInPolyhedra set. A space-filling
                // structure, for example, fails the second test.
                if (structure.ModelType == CMModelType.kModelTypePolyhedral && !structure.UseEllipsoidsInPolyhedra) continue;

                if (structure.ModelType != CMModelType.kModelTypeThermalEllipsoid &&
                    !(structure.ModelType == CMModelType.kModelTypePolyhedral && structure.UseEllipsoidsInPolyhedra)) continue;

                // As with atoms, the transparent flag picks the record list. A missing list skips
                // the structure.
                List<CMGraphicsEllipsoidRenderRec> shaderTable = plotSpecs.Transparent ? bufferRec.TransparentEllipsoidShaderTable : bufferRec.OpaqueEllipsoidShaderTable;
                if (shaderTable == null) continue;

                var mat4 = structure.OriMat.ToMat4();

                foreach (CMGraphicsEllipsoidRenderRec renderRec in shaderTable) {
                    // Empty records are skipped before the shader lookup, so they cost no GL
                    // calls.
                    if (renderRec.Total == 0) continue;

                    CMGraphicsEllipsoidShader ellipsoidShader = null;
                    EllipsoidShaders.TryGetValue(renderRec.Style, out ellipsoidShader);
                    if (ellipsoidShader == null) continue;

                    // This program is made current first, because every uniform written below
                    // targets it.
                    shaderProgram = graphicsEngine.SetActiveShaderProgram(ellipsoidShader.Name);

                    var projectionMatrix_loc = gl.GetUniformLocation(shaderProgram, "projectionMatrix");
                    var isDepthFading_loc = gl.GetUniformLocation(shaderProgram, "isDepthFading");
                    var isTransparent_loc = gl.GetUniformLocation(shaderProgram, "isTransparent");
                    var atomMaterial_loc = gl.GetUniformLocation(shaderProgram, "atomMaterial");
                    var depthMinima_loc = gl.GetUniformLocation(shaderProgram, "depthMinima");
                    var ellipsoidCutout_loc = gl.GetUniformLocation(shaderProgram, "ellipsoidCutout");
                    var rotationMatrix_loc = gl.GetUniformLocation(shaderProgram, "rotationMatrix");
                    var lightPositions_loc = gl.GetUniformLocation(shaderProgram, "lightPositions");
                        var stripeScale_loc = gl.GetUniformLocation(shaderProgram, "stripeScale");
                    var lightEnabled_loc = gl.GetUniformLocation(shaderProgram, "lightEnabled");
                        var backgroundTexture_loc = gl.GetUniformLocation(shaderProgram, "backgroundTexture");
                        var ambientIntensity_loc = gl.GetUniformLocation(shaderProgram, "ambientIntensity");

                        var eyeDistance_loc = gl.GetUniformLocation(shaderProgram, "eyeDistance");

                    var minDetail_loc = gl.GetUniformLocation(shaderProgram, "minDetail");
                    var maxDetail_loc = gl.GetUniformLocation(shaderProgram, "maxDetail");

                    var pixelScale_loc = gl.GetUniformLocation(shaderProgram, "pixelScale");

                    // Styles with a cutout need the Cutout detail level. All other styles use the
                    // full ellipsoid mesh, whose triangles are the 3-vertex patches DrawEllipsoids draws.
                    var detailLevel = DoesEllipsoidStyleHaveCutout(ellipsoidShader.EllipsoidStyle) ? CMGraphicsSphere.DetailLevel.Cutout : CMGraphicsSphere.DetailLevel.Ellipsoid;

                    SpherePrefab.BindAtDetail(detailLevel);
                    // The instance data is buffered from this record's offset after the mesh is
                    // bound, so the attributes attach to the detail level just chosen.
                    BufferEllipsoidsForShader(shaderProgram, renderRec.Offset, bufferRec, true);

                    gl.UniformMatrix4fv(projectionMatrix_loc, 1, 0, plotSpecs.ProjectionMatrix.to_array());
                    // Only the ellipsoid shaders that declare rotationMatrix receive the
                    // structure's GL rotation, uploaded transposed.
                    if (rotationMatrix_loc != -1) {
                        gl.UniformMatrix4fv(rotationMatrix_loc, 1, 1, structure.GLRotationMatrix.to_array());
                    }
                    gl.Uniform1i(isDepthFading_loc, plotSpecs.UseDepthFading ? 1 : 0);
                    gl.Uniform1i(backgroundTexture_loc, CMGraphicsEngine.kBackgroundTexture);
                    gl.Uniform1i(isTransparent_loc, plotSpecs.Transparent ? 1 : 0);
                    // Unlike the atom spheres, ellipsoids always bind the depth-minima texture
                    // unit here, and the shader's isTransparent flag decides whether it is used.
                    gl.Uniform1i(depthMinima_loc, CMGraphicsEngine.kDepthMinimaTexture);
                    // The plot scale is passed as the eye distance. It is also the divisor of the
                    // stripe scale below.
                    gl.Uniform1f(eyeDistance_loc, (float)plotSpecs.Scale);

                    // The shader's level-of-detail range is bounded by the manager's fixed minimum
                    // and maximum ellipsoid detail.
                    gl.Uniform1i(minDetail_loc, kMinEllipsoidDetail);
                    gl.Uniform1i(maxDetail_loc, kMaxEllipsoidDetail);

                    gl.Uniform4f(atomMaterial_loc, (float)structure.AtomReflectivity.Ambient, (float)structure.AtomReflectivity.Diffuse, 
                                                  (float)structure.AtomReflectivity.Specular, structure.AtomReflectivity.Focus);

                    // ellipsoidCutout is always written as 0 here, whichever detail level was
                    // chosen.
                    gl.Uniform1i(ellipsoidCutout_loc, 0);

                    // All four lights are set for every ellipsoid style, with the same
                    // array-offset scheme as for atoms.
                    if (lightPositions_loc != -1) {
                        gl.Uniform1i(lightEnabled_loc, plotSpecs.UseSpotlight1 ? 1 : 0);
                        gl.Uniform4f(lightPositions_loc, (float)plotSpecs.LightDirection1.X, (float)plotSpecs.LightDirection1.Y, (float)plotSpecs.LightDirection1.Z, (float)plotSpecs.PointIntensity1);
                        gl.Uniform1i(lightEnabled_loc + 1, plotSpecs.UseSpotlight2 ? 1 : 0);
                        gl.Uniform4f(lightPositions_loc + 1, (float)plotSpecs.LightDirection2.X, (float)plotSpecs.LightDirection2.Y, (float)plotSpecs.LightDirection2.Z, (float)plotSpecs.PointIntensity2);
                        gl.Uniform1i(lightEnabled_loc + 2, plotSpecs.UseSpotlight3 ? 1 : 0);
                        gl.Uniform4f(lightPositions_loc + 2, (float)plotSpecs.LightDirection3.X, (float)plotSpecs.LightDirection3.Y, (float)plotSpecs.LightDirection3.Z, (float)plotSpecs.PointIntensity3);
                        gl.Uniform1i(lightEnabled_loc + 3, plotSpecs.UseSpotlight4 ? 1 : 0);
                        gl.Uniform4f(lightPositions_loc + 3, (float)plotSpecs.LightDirection4.X, (float)plotSpecs.LightDirection4.Y, (float)plotSpecs.LightDirection4.Z, (float)plotSpecs.PointIntensity4);
                    }

                    if (ambientIntensity_loc != -1) {
                        gl.Uniform1f(ambientIntensity_loc, plotSpecs.UseAmbientLighting ? (float)plotSpecs.AmbientIntensity : 0);
                    }

                    if (stripeScale_loc != -1) {
                        // The stripe scale shrinks as the plot scale grows. For example, a Scale
                        // of 10 gives 5 / 10 = 0.5.
                        gl.Uniform1f(stripeScale_loc, 5.0f / (float)plotSpecs.Scale);
                    }

                    // The instanced draw takes the same detail level that was bound, so the mesh
                    // and the draw call agree.
                    SpherePrefab.DrawEllipsoids(renderRec.Total, detailLevel, shaderProgram);
                }
            }

            gl.Disable(GL_CULL_FACE);

            gl.BindVertexArray(0);
        }

        /// <summary>
        /// Draws the equator lines of ellipsoids with a single fixed shader. Uniform locations are
        /// fetched once, the per-structure uniforms are set in the outer loop, and each render
        /// record only rebinds instance data and draws.
        /// </summary>
        void DrawEllipsoidEquators(CMGraphicsEngine graphicsEngine) {
            // Every structure and record here shares the one equator shader, so it is made current
            // once before any uniform is written.
            var shaderProgram = graphicsEngine.SetActiveShaderProgram("ellipsoidEquatorShader");

            // These lookups happen once because the program never changes inside the loops below.
            var orientationMatrix_loc = gl.GetUniformLocation(shaderProgram, "orientationMatrix");
            var projectionMatrix_loc = gl.GetUniformLocation(shaderProgram, "projectionMatrix");
            var structureCentre_loc = gl.GetUniformLocation(shaderProgram, "structureCentre");
            var isDepthFading_loc = gl.GetUniformLocation(shaderProgram, "isDepthFading");
            var depthProfile_loc = gl.GetUniformLocation(shaderProgram, "depthProfile");
            var isTransparent_loc = gl.GetUniformLocation(shaderProgram, "isTransparent");
            var depthMinima_loc = gl.GetUniformLocation(shaderProgram, "depthMinima");

            var oriMat_loc = gl.GetUniformLocation(shaderProgram, "oriMat");
            var rotationMatrix_loc = gl.GetUniformLocation(shaderProgram, "rotationMatrix");
            var screenSize_loc = gl.GetUniformLocation(shaderProgram, "screenSize");
            var eyeDistance_loc = gl.GetUniformLocation(shaderProgram, "eyeDistance");

            var minDetail_loc = gl.GetUniformLocation(shaderProgram, "minDetail");
            var maxDetail_loc = gl.GetUniformLocation(shaderProgram, "maxDetail");
            var backgroundTexture_loc = gl.GetUniformLocation(shaderProgram, "backgroundTexture");

            var lineWidth_loc = gl.GetUniformLocation(shaderProgram, "lineWidth");

            gl.Disable(GL_CULL_FACE);

            CMPlotSpecs plotSpecs = graphicsEngine.ActivePlotSpecs;

            foreach (CMGraphicsAtomBuffers bufferRec in AllEllipsoidBuffers) {
                var structure = bufferRec.Structure;

                // This is the same structure filter as for the ellipsoid bodies: thermal-ellipsoid
                // models, or polyhedral models with ellipsoids enabled.
                if (structure.ModelType != CMModelType.kModelTypeThermalEllipsoid &&
                    !(structure.ModelType == CMModelType.kModelTypePolyhedral && structure.UseEllipsoidsInPolyhedra)) continue;

                List<CMGraphicsEllipsoidRenderRec> shaderTable = plotSpecs.Transparent ? bufferRec.TransparentEllipsoidShaderTable : bufferRec.OpaqueEllipsoidShaderTable;
                if (shaderTable == null) continue;

                var mat4 = structure.OriMat.ToMat4();
                // High quality doubles both the half-viewport size and the line width below.
                float hiQScale = graphicsEngine.DrawHiQ ? 2 : 1; 

                gl.UniformMatrix4fv(orientationMatrix_loc, 1, 1, mat4.to_array());
                gl.UniformMatrix4fv(projectionMatrix_loc, 1, 0, plotSpecs.ProjectionMatrix.to_array());
                gl.UniformMatrix4fv(rotationMatrix_loc, 1, 1, structure.GLRotationMatrix.to_array());

                var structureMatrix = structure.OriMat;
                // A 3x3 matrix is built from the upper-left block of OriMat.Matrix. Row i becomes
                // the i-th vec3 given to mat3, and the result is uploaded with the transpose flag.
                var oriMat = new mat3(new vec3((float)structureMatrix.Matrix[0, 0], (float)structureMatrix.Matrix[0, 1], (float)structureMatrix.Matrix[0, 2]),
                                      new vec3((float)structureMatrix.Matrix[1, 0], (float)structureMatrix.Matrix[1, 1], (float)structureMatrix.Matrix[1, 2]),
                                      new vec3((float)structureMatrix.Matrix[2, 0], (float)structureMatrix.Matrix[2, 1], (float)structureMatrix.Matrix[2, 2]));
                gl.UniformMatrix3fv(oriMat_loc, 1, 1, oriMat.to_array());
                // The plot centre is sent with w = 0 here, whereas the atom path sends w = 1.
                gl.Uniform4f(structureCentre_loc, (float)structure.PlotCentre.X, (float)structure.PlotCentre.Y, (float)structure.PlotCentre.Z , 0);
                // The half-viewport size is scaled for quality. An 800 x 600 viewport in high
                // quality gives 800 x 600; in normal quality it gives 400 x 300.
                gl.Uniform2f(screenSize_loc, hiQScale * 0.5f * graphicsEngine.ViewportWidth, hiQScale * 0.5f * graphicsEngine.ViewportHeight);

                gl.Uniform1i(minDetail_loc, kMinEllipsoidDetail);
                gl.Uniform1i(maxDetail_loc, kMaxEllipsoidDetail);

                gl.Uniform1f(eyeDistance_loc, (float)plotSpecs.Scale);
                gl.Uniform1i(isDepthFading_loc, plotSpecs.UseDepthFading ? 1 : 0);

                // The depth profile and the background texture are only supplied while depth
                // fading is on.
                if (plotSpecs.UseDepthFading) {
                    gl.Uniform2fv(depthProfile_loc, 6, plotSpecs.DepthProfile.ToArray());
                    gl.Uniform1i(backgroundTexture_loc, CMGraphicsEngine.kBackgroundTexture);
                }
             
                gl.Uniform1i(isTransparent_loc, plotSpecs.Transparent ? 1 : 0);
                gl.Uniform1i(depthMinima_loc, plotSpecs.Transparent ? CMGraphicsEngine.kDepthMinimaTexture : 0);

                if (lineWidth_loc != -1) {
                    // Equator lines are twice the bond width. AtomBondLineWidth 1.5, high quality
                    // and DPI factor 1 give 1.5 * 2 * 2 * 1 = 6.
                    gl.Uniform1f(lineWidth_loc, (float)structure.AtomBondLineWidth * hiQScale * 2 * graphicsEngine.DPIScaleFactor());
                }
                 
                foreach (CMGraphicsEllipsoidRenderRec renderRec in shaderTable) {
                    if (renderRec.Total == 0) continue;

                    CMGraphicsEllipsoidShader ellipsoidShader = null;
                    EllipsoidShaders.TryGetValue(renderRec.Style, out ellipsoidShader);
                    if (ellipsoidShader == null) continue;

                    var ellipsoidStyle = ellipsoidShader.EllipsoidStyle;
                    // Records are drawn only when their ellipsoid style has equators and is not
                    // Blank.
                    if (!DoesEllipsoidStyleHaveEquators(ellipsoidStyle) || ellipsoidStyle == CMEllipsoidStyle.kEllipsoidStyleBlank) continue;

                    // The prefab is bound at the Equators detail level, and the ellipsoid
                    // instances are buffered from this record's offset, before the equator
                    // instances are drawn.
                    SpherePrefab.BindAtDetail(CMGraphicsSphere.DetailLevel.Equators);
                    BufferEllipsoidsForShader(shaderProgram, renderRec.Offset, bufferRec, true);
                    SpherePrefab.DrawEllipsoidEquatorInstances(renderRec.Total, shaderProgram);

                    gl.Disable(GL_CULL_FACE);
                }
            }

            // The vertex array is unbound after all equators are drawn, leaving no prefab array
            // bound for later code.
            gl.BindVertexArray(0);
        }
    }
}
