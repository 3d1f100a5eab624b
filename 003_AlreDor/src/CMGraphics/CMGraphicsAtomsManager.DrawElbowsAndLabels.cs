/*
 * Draws the joints where bonds bend and the text labels on atoms, using OpenGL shader programs and
 * instanced point draws. For each buffer set it picks a shader and looks up its uniforms by name.
 * It then loads projection, scale, lighting, depth-fading and transparency values from the
 * engine's active plot specs and the structure, buffers the instance data, and draws one point per
 * instance for the shader to expand. Compatibility contexts take their own branches, which also
 * upload the orientation matrix, plot centre and depth profile. The label methods borrow one
 * texture unit from the engine and return it, and every draw method that gets past its guards ends
 * by unbinding the vertex array.
 */
using AlreDor.Model;
using CMUtils;
using CMUtils.Internal;
using GlmNet;
using System.Collections.Generic;
using System.Windows;

namespace AlreDor.CMGraphics {
	using static CMGraphicsExtensions;

	public partial class CMGraphicsAtomsManager {

		/// <summary>
		/// Walks every elbow buffer set and draws its plain and rendered atom buffers with their
		/// own shaders, one instanced draw per render record that has a nonzero total.
		/// </summary>
		private void DrawElbowJoints(CMGraphicsEngine graphicsEngine)
		{
			// With no elbow buffers there is nothing to draw, so no GL state is changed.
			if (AllElbowBuffers.Count == 0) return;

			// Depth testing and depth writes are switched on so that joints hide each other and
			// anything drawn behind them.
			gl.Enable(gl.GL_DEPTH_TEST);
			gl.DepthMask(gl.GL_TRUE);

			uint P;
			int idx_proj, idx_scl, idx_depthfade, idx_trans, idx_srnbl, idx_scrsz, idx_brad, idx_matr, idx_pxls, idx_dmin,
			idx_lit, idx_lints, idx_line, idx_ambient, idx_brad2, idx_tex;
			// Size of one pixel in normalized units, the reciprocal of the viewport extent; an
			// 800-pixel-wide viewport gives 0.00125.
			float[] pixelSize = { 1.0f / graphicsEngine.ViewportWidth, 1.0f / graphicsEngine.ViewportHeight };


			CMPlotSpecs plotSpecs = graphicsEngine.ActivePlotSpecs;
			// In a compatibility context, elbows are drawn only when depth fading and transparency
			// are both on or both off; any mismatch skips the whole pass.
			if (gl.ContextVersion == GLContextVersion.Compatibility && plotSpecs.UseDepthFading != plotSpecs.Transparent) {
				return;
			}

			foreach (var elbows in AllElbowBuffers)
			{
				// Pass 0 uses the plain buffers with the filled shader and pass 1 uses the
				// rendered buffers with the rendered shader, so each elbow set can issue draws
				// under two programs.
				for (int bit = 0; bit < 2; bit++)
				{
					CMGraphicsAtomBuffers atomBuffers = (bit == 0 ? elbows.PlainAtomBuffers : elbows.RenderedAtomBuffers);
					CMStructure structure = atomBuffers.Structure;
					// An empty buffer set is skipped before any shader is activated for it.
					if (atomBuffers.Total == 0) continue;
					if (bit == 0) P = graphicsEngine.SetActiveShaderProgram("elbowFilledShader");
					else P = graphicsEngine.SetActiveShaderProgram("elbowRenderedShader");

					List<CMGraphicsAtomRenderRec> AtomShaders;
					// Compatibility contexts always draw from the opaque table, while core
					// contexts choose the transparent or opaque table from the plot specs.
					if (gl.ContextVersion == GLContextVersion.Compatibility) {
						AtomShaders = atomBuffers.OpaqueAtomShaderTable;
					} else {
						AtomShaders = plotSpecs.Transparent ?
											atomBuffers.TransparentAtomShaderTable :
											atomBuffers.OpaqueAtomShaderTable;
					}
					// A missing table means this buffer set has nothing to draw in the current
					// mode.
					if (AtomShaders == null) continue;

					// Uniform locations are looked up again in each pass because P can be a
					// different program for pass 0 and pass 1; names a shader lacks come back as
					// -1, which is why several uploads below are guarded.
					idx_proj = gl.GetUniformLocation(P, "projectionMatrix");
					idx_scl = gl.GetUniformLocation(P, "atomScale");
					idx_depthfade = gl.GetUniformLocation(P, "isDepthFading");
					idx_trans = gl.GetUniformLocation(P, "isTransparent");
					idx_scrsz = gl.GetUniformLocation(P, "screenBounds");
					idx_srnbl = gl.GetUniformLocation(P, "screenSize");
					idx_brad = gl.GetUniformLocation(P, "minimumRadius");
					idx_matr = gl.GetUniformLocation(P, "atomMaterial");
					idx_pxls = gl.GetUniformLocation(P, "pixelSize");
					idx_dmin = gl.GetUniformLocation(P, "depthMinima");
					idx_lit = gl.GetUniformLocation(P, "lightPositions");
					idx_lints = gl.GetUniformLocation(P, "lightEnabled");
					idx_line = gl.GetUniformLocation(P, "lineWidth");
					idx_ambient = gl.GetUniformLocation(P, "ambientIntensity");
					idx_brad2 = gl.GetUniformLocation(P, "thinBondRadius");
					idx_tex = gl.GetUniformLocation(P, "backgroundTexture");

					foreach (CMGraphicsAtomRenderRec rec in AtomShaders)
					{
						int total = rec.Total;
						int offset = rec.Offset;
						if (total == 0) continue;
						// Point-level geometry is bound because each instance is a single point
						// that the shader expands.
						SpherePrefab.BindAtDetail(CMGraphicsSphere.DetailLevel.Point);

						mat4 ori = structure.OriMat.ToMat4();
						gl.UniformMatrix4fv(idx_proj, 1, gl.GL_FALSE, plotSpecs.ProjectionMatrix.to_array());

						// The joint size is the structure's smallest ball radius scaled by the
						// stick fraction, so for example 0.4 × 0.5 gives 0.2.
						double atomScale = structure.MinBallRadius * structure.StickRadiusFrac;
						gl.Uniform1f(idx_scl, (float)atomScale);
						// Only the compatibility shader takes the orientation matrix and plot
						// centre as uniforms; the core path passes them through its buffered data
						// instead.
						if (gl.ContextVersion == GLContextVersion.Compatibility)
						{
							int idx_ori = gl.GetUniformLocation(P, "orientationMatrix");
							int idx_pc = gl.GetUniformLocation(P, "structureCentre");
							// The matrix is uploaded with transpose set to GL_TRUE, so the shader
							// receives the transpose of the array that to_array produces.
							gl.UniformMatrix4fv(idx_ori, 1, gl.GL_TRUE, structure.OriMat.ToMat4().to_array());
							gl.Uniform4f(idx_pc, (float)structure.PlotCentre.X, (float)structure.PlotCentre.Y, (float)structure.PlotCentre.Z, 0f);
						}

						gl.Uniform1i(idx_depthfade, plotSpecs.UseDepthFading ? gl.GL_TRUE : gl.GL_FALSE);
						if (plotSpecs.UseDepthFading)
						{
							if (gl.ContextVersion == GLContextVersion.Compatibility)
							{
								int idx_profile = gl.GetUniformLocation(P, "depthProfile");
								int idx_far = gl.GetUniformLocation(P, "furthestZ");
								int idx_maxdim = gl.GetUniformLocation(P, "maxDim");
								gl.Uniform2fv(idx_profile, 6, plotSpecs.DepthProfile);
								// The furthest depth is nudged by 0.001 beyond the structure's
								// minimum atom Z, which keeps the farthest atoms strictly inside
								// the fade range.
								gl.Uniform1f(idx_far, (float)(structure.AtomZMin + 0.001f));
								gl.Uniform1f(idx_maxdim, (float)structure.MaxDim);
							}
							gl.Uniform1i(idx_tex, CMGraphicsEngine.kBackgroundTexture);
						}
						gl.Uniform1i(idx_trans, plotSpecs.Transparent ? gl.GL_TRUE : gl.GL_FALSE);
						// The depth-minima sampler is pointed at its texture unit only in
						// transparent mode; otherwise it is given unit 0.
						gl.Uniform1i(idx_dmin, plotSpecs.Transparent ? CMGraphicsEngine.kDepthMinimaTexture : 0);
						if (idx_brad != -1) gl.Uniform1f(idx_brad, 0f); //ignored for ellipsoids.
						// Thin-bond radius is only uploaded when the shader declares it.
						if (idx_brad2 != -1) gl.Uniform1f(idx_brad2, (float)structure.ThinBondRadiusFrac);
						// The material packs the bond reflectivity into one vec4 in the order
						// ambient, diffuse, specular, focus.
						gl.Uniform4f(idx_matr, (float)structure.BondReflectivity.Ambient, (float)structure.BondReflectivity.Diffuse, (float)structure.BondReflectivity.Specular, structure.BondReflectivity.Focus);
						if (idx_pxls != -1) gl.Uniform2f(idx_pxls, pixelSize[0], pixelSize[1]);
						gl.Uniform2f(idx_srnbl, graphicsEngine.ViewportWidth, graphicsEngine.ViewportHeight);
						// The four lights are addressed by adding 0 to 3 to the base locations of
						// the light arrays; the whole block is skipped when the shader has no
						// light positions.
						if (idx_lit != -1)
						{
							gl.Uniform1i(idx_lints, plotSpecs.UseSpotlight1 ? gl.GL_TRUE : gl.GL_FALSE);
							// Each light packs its direction into xyz and its point intensity into
							// w.
							gl.Uniform4f(idx_lit, (float)plotSpecs.LightDirection1.X, (float)plotSpecs.LightDirection1.Y, (float)plotSpecs.LightDirection1.Z, (float)(plotSpecs.PointIntensity1));
							gl.Uniform1i(idx_lints + 1, plotSpecs.UseSpotlight2 ? gl.GL_TRUE : gl.GL_FALSE);
							gl.Uniform4f(idx_lit + 1, (float)plotSpecs.LightDirection2.X, (float)plotSpecs.LightDirection2.Y, (float)plotSpecs.LightDirection2.Z, (float)(plotSpecs.PointIntensity2));
							gl.Uniform1i(idx_lints + 2, plotSpecs.UseSpotlight3 ? gl.GL_TRUE : gl.GL_FALSE);
							gl.Uniform4f(idx_lit + 2, (float)plotSpecs.LightDirection3.X, (float)plotSpecs.LightDirection3.Y, (float)plotSpecs.LightDirection3.Z, (float)(plotSpecs.PointIntensity3));
							gl.Uniform1i(idx_lints + 3, plotSpecs.UseSpotlight4 ? gl.GL_TRUE : gl.GL_FALSE);
							gl.Uniform4f(idx_lit + 3, (float)plotSpecs.LightDirection4.X, (float)plotSpecs.LightDirection4.Y, (float)plotSpecs.LightDirection4.Z, (float)(plotSpecs.PointIntensity4));

						}
						if (idx_line != -1)
						{
							// High-quality drawing doubles the line width. At a DPI scale of 1.5
							// with bond line width 1, the uploaded width is 1.5 × 1 × 2 × 2 = 6.
							float f = (graphicsEngine.DrawHiQ ? 2 : 1);
							gl.Uniform1f(idx_line, (float)(graphicsEngine.DPIScaleFactor() * structure.AtomBondLineWidth * 2.0) * f);
						}
						if (idx_ambient != -1)
						{
							// With ambient lighting off, an intensity of 0 is sent rather than the
							// stored value.
							gl.Uniform1f(idx_ambient, (plotSpecs.UseAmbientLighting ? (float)plotSpecs.AmbientIntensity : 0f));
						}

						if (gl.ContextVersion == GLContextVersion.Compatibility) {
							// The instance attributes are buffered from this record's offset, so
							// the draw below reads only this record's slice of atoms.
							BufferAtomsForCompatibilityShader(P, offset, atomBuffers, false);
						} else {
							BufferAtomsForShader(P, offset, atomBuffers, false);
						}
						// Each draw issues one point per instance, rec.Total instances from the
						// record's offset, so the shader expands every point into a joint.
						gl.DrawArraysInstanced(gl.GL_POINTS, 0, 1, total);
					}
				}

			}
			// The vertex array is unbound after all draws so that later GL calls cannot change its
			// bindings.
			gl.BindVertexArray(0);
		}

		/// <summary>
		/// Draws the atom labels for core contexts: one label texture per structure and one
		/// instanced point draw per label buffer.
		/// </summary>
		private void DrawAtomLabels(CMGraphicsEngine graphicsEngine)
		{
			if (AllLabelBuffers.Count == 0) return;

			// Uniforms shared by every structure, namely text colours, pixel size and projection,
			// are set once before the loop, after this program is made active.
			uint P = graphicsEngine.SetActiveShaderProgram("atomLabelShader");



			int idx_proj = gl.GetUniformLocation(P, "projectionMatrix");
			int idx_pos = gl.GetUniformLocation(P, "labelPosition");
			int idx_manpos = gl.GetUniformLocation(P, "manualPosition");
			int idx_pxls = gl.GetUniformLocation(P, "pixelSize");
			int idx_scale = gl.GetUniformLocation(P, "screenScaleFactor");
			int idx_tex = gl.GetUniformLocation(P, "labelTexture");
			int idx_dmin = gl.GetUniformLocation(P, "depthMinima");
			int idx_tcolor = gl.GetUniformLocation(P, "textColor");
			int idx_ocolor = gl.GetUniformLocation(P, "textOutlineColor");
			int idx_scl = gl.GetUniformLocation(P, "atomScale");
			int idx_depthFade = gl.GetUniformLocation(P, "isDepthFading");
			int idx_tex_bg = gl.GetUniformLocation(P, "backgroundTexture");
			int idx_brad = gl.GetUniformLocation(P, "minimumRadius");

			// One texture unit is borrowed for the whole loop and handed back after it, so every
			// label texture is bound to the same unit in turn.
			uint texUnit = graphicsEngine.GetTextureUnit();

			CMPlotSpecs plotSpecs = graphicsEngine.ActivePlotSpecs;

			//switch text color if background is black or white.
			CMColor backColor = plotSpecs.BackColor;
			// Weighted sum of the background's channels. A white background with every channel at
			// 1.0 sums to 0.99976, which is above 0.5, so black text with a white outline is
			// chosen.
			float bgLuminance = (float)(0.21236 * backColor.Red + 0.7152 * backColor.Green + 0.0722 * backColor.Blue);
			if (bgLuminance > 0.5f) {
				//render black text on white.
				gl.Uniform4f(idx_ocolor, 1f, 1f, 1f, 1f);
				gl.Uniform4f(idx_tcolor, 0f, 0f, 0f, 1f);
			} else {
				gl.Uniform4f(idx_tcolor, 1f, 1f, 1f, 1f);
				gl.Uniform4f(idx_ocolor, 0f, 0f, 0f, 1f); 
			}
			

			float f = (graphicsEngine.DrawHiQ ? 2 : 1);
			// Pixel size here is multiplied by the high-quality factor, so labels at 1600 pixels
			// wide with high quality on get 2 / 1600 = 0.00125.
			gl.Uniform2f(idx_pxls, f / graphicsEngine.ViewportWidth, f / graphicsEngine.ViewportHeight);
			gl.UniformMatrix4fv(idx_proj, 1, gl.GL_FALSE, plotSpecs.ProjectionMatrix.to_array());

			//Polyhedral atom labels require some updating of pointer.


			foreach (CMGraphicsAtomLabelBuffers buf in AllLabelBuffers) {
				CMStructure structure = buf.Structure;
				// Hidden structures are skipped. No label is drawn at all unless the plot is
				// transparent, but the texture unit is still taken and released.
				if (!structure.Visible) continue;
				if (!plotSpecs.Transparent) continue;

				if (structure.ModelType == CMModelType.kModelTypePolyhedral) {
					//update atom labels for polyhderdal structures.
					List<CMGraphicsAtomLabelCard> cards = CurrentLabels[structure];
					// Polyhedral structures refresh the depth and radius data of their label cards
					// before buffering.
					UpdateDepthRadiiForPolyhedralLabels(cards, structure, buf);
				}


				vec2 labelPos = new vec2(0f, 0f);
				// A manual position is looked up only when auto-positioning is off; otherwise the
				// zero vector stays.
				if (!structure.AtomLabelAutoPosition) {
					labelPos = GetPositionForAtomLabel(structure.AtomLabelPosition);
				}
				mat4 ori = structure.OriMat.ToMat4();

				// The zero vector is left alone, because normalizing a zero-length vector would
				// divide by zero.
				if (glm.length(labelPos) > 0f) labelPos = glm.normalize(labelPos); //should always be normalized.
				gl.Uniform2f(idx_pos, labelPos.x, labelPos.y);
				gl.Uniform1i(idx_manpos, structure.AtomLabelAutoPosition ? gl.GL_FALSE : gl.GL_TRUE);
				// The core path uses a screen scale of 1, whereas the compatibility path passes
				// the DPI scale factor.
				gl.Uniform1f(idx_scale, 1f);
				// The scale and minimum radius let the shader offset each label past the atom it
				// belongs to. Space filling uses full scale with the fixed minimum sphere radius,
				// ellipsoids and wire frames use zero, sticks multiply the sphere values by the
				// stick fraction, and any other type uses the sphere values directly.
				switch (structure.ModelType) {
					case CMModelType.kModelTypeSpaceFilling:
						gl.Uniform1f(idx_scl, 1f);
						gl.Uniform1f(idx_brad, kMinSphereRadius);
						break;
					case CMModelType.kModelTypeThermalEllipsoid:
						gl.Uniform1f(idx_scl, 0f);
						gl.Uniform1f(idx_brad, 0f);
						break;
					case CMModelType.kModelTypeWireFrame:
						gl.Uniform1f(idx_scl, 0f);
						gl.Uniform1f(idx_brad, 0f);
						break;
					case CMModelType.kModelTypeStick:
						gl.Uniform1f(idx_scl, (float)(structure.BSSphereRadiusFrac * structure.StickRadiusFrac));
						gl.Uniform1f(idx_brad, (float)(structure.MinBSSphereRadius * structure.StickRadiusFrac));
						break;
					default:
						gl.Uniform1f(idx_scl, (float)structure.BSSphereRadiusFrac);
						gl.Uniform1f(idx_brad, (float)structure.MinBSSphereRadius);
						break;
				}

				gl.Uniform1i(idx_depthFade, plotSpecs.UseDepthFading ? gl.GL_TRUE : gl.GL_FALSE);
				if (plotSpecs.UseDepthFading) {
					gl.Uniform1i(idx_tex_bg, CMGraphicsEngine.kBackgroundTexture);
				}

				gl.Uniform1i(idx_dmin, plotSpecs.Transparent ? CMGraphicsEngine.kDepthMinimaTexture : 0);
				gl.ActiveTexture(texUnit);
				gl.BindTexture(gl.GL_TEXTURE_2D, buf.LabelTexture);
				// Samplers take a zero-based unit index, so the GL_TEXTURE0 enum base is
				// subtracted from the borrowed unit.
				gl.Uniform1i(idx_tex, (int)texUnit - gl.GL_TEXTURE0);
				SpherePrefab.BindAtDetail(CMGraphicsSphere.DetailLevel.Point);
				BufferLabelsForShader(P, buf);
				// One point per label instance, buf.Total in all, expanded by the label shader.
				gl.DrawArraysInstanced(gl.GL_POINTS, 0, 1, buf.Total);
			}
			// The unit is returned only after the loop finishes, since every iteration reuses it.
			graphicsEngine.ReleaseTextureUnit(texUnit);
			gl.BindVertexArray(0);
		}


		/// <summary>
		/// Compatibility-context variant of the label pass. It follows the same steps but also
		/// uploads each structure's orientation, plot centre and depth-fading profile as uniforms.
		/// </summary>
		private void DrawCompatibilityAtomLabels(CMGraphicsEngine graphicsEngine)
		{
			if (AllLabelBuffers.Count == 0) return;

			uint P = graphicsEngine.SetActiveShaderProgram("atomLabelShader");



			int idx_proj = gl.GetUniformLocation(P, "projectionMatrix");
			int idx_ori = gl.GetUniformLocation(P, "orientationMatrix");
			int idx_pc = gl.GetUniformLocation(P, "structureCentre");
			int idx_pos = gl.GetUniformLocation(P, "labelPosition");
			int idx_manpos = gl.GetUniformLocation(P, "manualPosition");
			int idx_pxls = gl.GetUniformLocation(P, "pixelSize");
			int idx_scale = gl.GetUniformLocation(P, "screenScaleFactor");
			int idx_tex = gl.GetUniformLocation(P, "labelTexture");
			int idx_dmin = gl.GetUniformLocation(P, "depthMinima");
			int idx_tcolor = gl.GetUniformLocation(P, "textColor");
			int idx_ocolor = gl.GetUniformLocation(P, "textOutlineColor");
			int idx_scl = gl.GetUniformLocation(P, "atomScale");
			int idx_depthFade = gl.GetUniformLocation(P, "isDepthFading");
			int idx_profile = gl.GetUniformLocation(P, "depthProfile");
			int idx_maxdim = gl.GetUniformLocation(P, "maxDim");
			int idx_far = gl.GetUniformLocation(P, "furthestZ");
			int idx_tex_bg = gl.GetUniformLocation(P, "backgroundTexture");
			int idx_brad = gl.GetUniformLocation(P, "minimumRadius");

			uint texUnit = graphicsEngine.GetTextureUnit();

			CMPlotSpecs plotSpecs = graphicsEngine.ActivePlotSpecs;
			CMColor backColor = plotSpecs.BackColor;
			// Same background luminance test as the core path, computed in double precision.
			double bgLuminance = 0.21236 * backColor.Red + 0.7152 * backColor.Green + 0.0722 * backColor.Blue;
			if (bgLuminance > 0.5f) {
				gl.Uniform4f(idx_ocolor, 1f, 1f, 1f, 1f);
				gl.Uniform4f(idx_tcolor, 0f, 0f, 0f, 1.0f);
			} else {
				gl.Uniform4f(idx_ocolor, 0f, 0f, 0f, 1.0f);
				gl.Uniform4f(idx_tcolor, 1f, 1f, 1f, 1f); //render white text by default
			}



			float f = (graphicsEngine.DrawHiQ ? 2 : 1);
			gl.Uniform2f(idx_pxls, f / graphicsEngine.ViewportWidth, f / graphicsEngine.ViewportHeight);
			gl.UniformMatrix4fv(idx_proj, 1, gl.GL_FALSE, plotSpecs.ProjectionMatrix.to_array());

			foreach (CMGraphicsAtomLabelBuffers buf in AllLabelBuffers) {
				CMStructure structure = buf.Structure;
				if (!structure.Visible) continue;
				if (!plotSpecs.Transparent) continue;

				// Orientation and plot centre change per structure, so they are uploaded inside
				// the loop, transposed as in the elbow pass.
				gl.UniformMatrix4fv(idx_ori, 1, gl.GL_TRUE, structure.OriMat.ToMat4().to_array());
				gl.Uniform4f(idx_pc, (float)structure.PlotCentre.X, (float)structure.PlotCentre.Y, (float)structure.PlotCentre.Z, 0f);
				vec2 labelPos = new vec2(0f, 0f);
				if (!structure.AtomLabelAutoPosition) {
					labelPos = GetPositionForAtomLabel(structure.AtomLabelPosition);
				}
				if (glm.length(labelPos) > 0f) labelPos = glm.normalize(labelPos); //should always be normalized.
				gl.Uniform2f(idx_pos, labelPos.x, labelPos.y);
				gl.Uniform1i(idx_manpos, structure.AtomLabelAutoPosition ? gl.GL_FALSE : gl.GL_TRUE);
				// Labels are scaled on screen by the DPI factor in this path.
				gl.Uniform1f(idx_scale, graphicsEngine.DPIScaleFactor());
				switch (structure.ModelType) {
					case CMModelType.kModelTypeSpaceFilling:
						gl.Uniform1f(idx_scl, 1f);
						gl.Uniform1f(idx_brad, kMinSphereRadius);
						break;
					case CMModelType.kModelTypeThermalEllipsoid:
						gl.Uniform1f(idx_scl, 0f);
						gl.Uniform1f(idx_brad, 0f);
						break;
					case CMModelType.kModelTypeWireFrame:
						gl.Uniform1f(idx_scl, 0f);
						gl.Uniform1f(idx_brad, 0f);
						break;
					case CMModelType.kModelTypeStick:
						gl.Uniform1f(idx_scl, (float)(structure.BSSphereRadiusFrac * structure.StickRadiusFrac));
						gl.Uniform1f(idx_brad, (float)(structure.MinBSSphereRadius * structure.StickRadiusFrac));
						break;
					default:
						gl.Uniform1f(idx_scl, (float)structure.BSSphereRadiusFrac);
						gl.Uniform1f(idx_brad, (float)structure.MinBSSphereRadius);
						break;
				}

				gl.Uniform1i(idx_depthFade, plotSpecs.UseDepthFading ? gl.GL_TRUE : gl.GL_FALSE);
				if (plotSpecs.UseDepthFading) {
					// Six vec2 entries of the depth profile are uploaded, together with the
					// furthest Z and the largest dimension the shader fades against; unlike the
					// elbow pass, the furthest Z carries no 0.001 offset.
					gl.Uniform2fv(idx_profile, 6, plotSpecs.DepthProfile);
					gl.Uniform1f(idx_far, (float)structure.AtomZMin);
					gl.Uniform1f(idx_maxdim, (float)structure.MaxDim);
					gl.Uniform1i(idx_tex_bg, CMGraphicsEngine.kBackgroundTexture);
				}

				gl.Uniform1i(idx_dmin, plotSpecs.Transparent ? CMGraphicsEngine.kDepthMinimaTexture : 0);
				gl.ActiveTexture(texUnit);
				gl.BindTexture(gl.GL_TEXTURE_2D, buf.LabelTexture);
				gl.Uniform1i(idx_tex, (int)texUnit - gl.GL_TEXTURE0);
				SpherePrefab.BindAtDetail(CMGraphicsSphere.DetailLevel.Point);
				// Buffers label instance data in the layout the compatibility shader expects.
				BufferLabelsForCompatibilityShader(P, buf);
				gl.DrawArraysInstanced(gl.GL_POINTS, 0, 1, buf.Total);
			}
			graphicsEngine.ReleaseTextureUnit(texUnit);
			gl.BindVertexArray(0);
		}

		/// <summary>
		/// Runs the transform-feedback passes, atoms first and then labels, so the labels are drawn
		/// after the atoms they belong to.
		/// </summary>
		public void DrawTransformFeedback(CMGraphicsEngine graphicsEngine)
		{
			DrawAtomsWithTransformFeedback(graphicsEngine);
			DrawAtomLabelsWithTransformFeedback(graphicsEngine);
		}
	}
}
