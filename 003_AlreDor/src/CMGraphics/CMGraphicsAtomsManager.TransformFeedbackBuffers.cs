/*
 * Runs GPU transform-feedback passes with rasterization discarded, so vertex shaders rewrite
 * per-atom, per-elbow, per-ellipsoid, per-vector and per-label records without drawing anything.
 * Each buffer set holds two GL buffers: DataBufferTwo is the input, and DataBufferOne is first
 * filled with a copy of it and then bound as the feedback target. Per buffer the order is: copy,
 * bind the output, set uniforms, begin feedback, point the vertex attributes at the input, draw
 * points, end feedback. CPU-side sorting or shader-table rebuilding then runs on the buffer
 * object. The remaining helpers map the interleaved record layout onto vertex attribute locations
 * for the feedback shaders and for the instanced draw and compatibility shaders.
 */
using System;
using AlreDor.Model;
using CMUtils;
using CMUtils.Internal;

namespace AlreDor.CMGraphics
{
    public partial class CMGraphicsAtomsManager
    {
        /// <summary>
        /// Runs the feedback pass for single-colour atoms, multi-colour atoms and elbows with
        /// "atomTFShader", and for ellipsoids with the same program under a different VAO. It then
        /// switches the feedback object and program for vectors. GL binding state is shared across
        /// all five loops, so the order of VAO, feedback-object and program switches matters.
        /// </summary>
        private void DrawAtomsWithTransformFeedback(CMGraphicsEngine graphicsEngine)
        {
            // With all five collections empty there is nothing to transform, so no GL state is
            // touched.
            if (AllSingleColorAtomBuffers.Count == 0 && AllMultiColorAtomBuffers.Count == 0 && AllEllipsoidBuffers.Count == 0 && AllElbowBuffers.Count == 0 && AllVectorBuffers.Count == 0)
                return;

            int total;

            // The same plot specs apply to every buffer in this pass, so depth-fading settings are
            // read once here.
            var specs = graphicsEngine.ActivePlotSpecs;

            // RASTERIZER_DISCARD stops primitives after the vertex stage, so DrawArrays below only
            // writes feedback output and produces no fragments until it is disabled at the end.
            gl.Enable(gl.RASTERIZER_DISCARD);

            // Atoms
            
            // Single Colors
            var program = graphicsEngine.SetActiveShaderProgram("atomTFShader");

            // Locations are looked up once for "atomTFShader" and reused by the single-colour,
            // multi-colour, elbow and ellipsoid loops, all of which run under this same program.
            int orientationMatrixLocation = gl.GetUniformLocation(program, "orientationMatrix");
            int structureCentreLocation = gl.GetUniformLocation(program, "structureCentre");
            int isDepthFadingLocation = gl.GetUniformLocation(program, "isDepthFading");
            int depthProfileLocation = gl.GetUniformLocation(program, "depthProfile");
            int furthestZLocation = gl.GetUniformLocation(program, "furthestZ");
            int maxDimLocation = gl.GetUniformLocation(program, "maxDim");
            int oriMatLocation = gl.GetUniformLocation(program, "oriMat");

            // One feedback object is shared by the atom, elbow and ellipsoid loops; vectors and
            // labels use their own.
            gl.BindTransformFeedback(gl.TRANSFORM_FEEDBACK, TransformFeedbackObject);
            // This VAO holds the attribute setup that BufferTF writes for the single- and
            // multi-colour loops, until the elbow loop binds its own VAO.
            gl.BindVertexArray(AtomTransformFeedbackVAO);

            // Single Colors

            foreach (var buffer in AllSingleColorAtomBuffers)
            {
                // Wire-frame structures get no feedback pass here, so their buffers keep whatever
                // DataBufferOne already holds.
                var structure = buffer.Structure;

                if (structure.ModelType == CMModelType.kModelTypeWireFrame)
                    continue;

                // Total is a record count; multiplied by CMGraphicsAtom.Size it gives the byte
                // count copied and drawn.
                total = buffer.Total;

                // A zero count would copy zero bytes and draw nothing, so the buffer is skipped
                // before any binding changes.
                if (total == 0)
                    continue;

                // Copy to the attribute buffer
                gl.BindBuffer(gl.COPY_READ_BUFFER, buffer.DataBufferTwo);
                // DataBufferOne starts as a byte-for-byte copy of DataBufferTwo, so it holds the
                // full records before feedback writes the shader output into it.
                gl.BindBuffer(gl.COPY_WRITE_BUFFER, buffer.DataBufferOne);
                // Example: 100 records copy 100 * CMGraphicsAtom.Size bytes from offset 0 of the
                // source to offset 0 of the destination.
                gl.CopyBufferSubData(gl.COPY_READ_BUFFER, gl.COPY_WRITE_BUFFER, 0, 0, CMGraphicsAtom.Size * buffer.Total);
                gl.BindBuffer(gl.COPY_READ_BUFFER, 0);
                gl.BindBuffer(gl.COPY_WRITE_BUFFER, 0);

                // Bind the attribute buffer
                gl.BindBufferBase(gl.TRANSFORM_FEEDBACK_BUFFER, 0, buffer.DataBufferOne);

                // Set the uniforms
                gl.UniformMatrix4fv(orientationMatrixLocation, 1, 1, structure.OriMat.ToMat4().to_array());
                // The w component is set to 0, so only x, y and z carry the structure's plot
                // centre.
                gl.Uniform4f(structureCentreLocation, (float)structure.PlotCentre.X, (float)structure.PlotCentre.Y, (float)structure.PlotCentre.Z, 0);

                // Each row of the double-precision orientation matrix becomes one float vec3,
                // giving the 3x3 form that is sent to "oriMat" alongside the 4x4
                // "orientationMatrix".
                var m3 = structure.OriMat;
                var oriMatrixMat3 = new GlmNet.mat3(
                    new GlmNet.vec3((float)m3[0, 0], (float)m3[0, 1], (float)m3[0, 2]),
                    new GlmNet.vec3((float)m3[1, 0], (float)m3[1, 1], (float)m3[1, 2]),
                    new GlmNet.vec3((float)m3[2, 0], (float)m3[2, 1], (float)m3[2, 2])
                    );
                // The transpose argument is 1, so GL transposes the array as it uploads it.
                gl.UniformMatrix3fv(oriMatLocation, 1, 1, oriMatrixMat3.to_array());

                // The flag is sent even when depth fading is off, so the shader never reads a
                // stale value left over from a previous buffer.
                gl.Uniform1i(isDepthFadingLocation, specs.UseDepthFading ? 1 : 0);
                if (specs.UseDepthFading)
                {
                    // A count of 6 for a vec2 uniform reads 12 floats from specs.DepthProfile.
                    gl.Uniform2fv(depthProfileLocation, 6, specs.DepthProfile);
                    // The nearest-z bound is nudged by 0.001; for example, AtomZMin = -5.0 gives
                    // furthestZ = -4.999.
                    gl.Uniform1f(furthestZLocation, (float)(structure.AtomZMin + 0.001f));
                    // Only sent while depth fading is on; otherwise the shader keeps the last
                    // maxDim uploaded.
                    gl.Uniform1f(maxDimLocation, (float)structure.MaxDim);
                }

                // Go
                gl.BeginTransformFeedback(gl.POINTS);

                // Input attributes read from DataBufferTwo at record offset 0, while the feedback
                // output goes into DataBufferOne bound above.
                BufferTF(program, 0, buffer); /// 0 offset.

                // One point per record is drawn, so the shader runs once for each of the Total
                // records.
                gl.DrawArrays(gl.POINTS, 0, total);
                
                // Feedback has to end before the buffers are sorted or the next buffer's output is
                // bound at index 0.
                gl.EndTransformFeedback();

                gl.BindBuffer(gl.ARRAY_BUFFER, buffer.DataBufferOne);
                var ptr = gl.MapBuffer(gl.ARRAY_BUFFER, gl.READ_ONLY);
                gl.UnmapBuffer(gl.ARRAY_BUFFER);

                // Sort the atoms
                if (specs.UseDepthFading)
                    buffer.SortAtomsForDepthFading();
                else
                    buffer.SortAtomsStandard();
                
            }

            // Multi Colors

            foreach (var buffer in AllMultiColorAtomBuffers)
            {
                // This loop matches the single-colour loop except for its final step, where it
                // rebuilds the shader tables instead of sorting.
                var structure = buffer.Structure;

                if (structure.ModelType == CMModelType.kModelTypeWireFrame)
                    continue;

                total = buffer.Total;

                if (total == 0)
                    continue;

                // Copy to the attribute buffer
                gl.BindBuffer(gl.COPY_READ_BUFFER, buffer.DataBufferTwo);
                gl.BindBuffer(gl.COPY_WRITE_BUFFER, buffer.DataBufferOne);
                gl.CopyBufferSubData(gl.COPY_READ_BUFFER, gl.COPY_WRITE_BUFFER, 0, 0, CMGraphicsAtom.Size * buffer.Total);
                gl.BindBuffer(gl.COPY_READ_BUFFER, 0);
                gl.BindBuffer(gl.COPY_WRITE_BUFFER, 0);

                // Bind the attribute buffer
                gl.BindBufferBase(gl.TRANSFORM_FEEDBACK_BUFFER, 0, buffer.DataBufferOne);

                // Set the uniforms
                gl.UniformMatrix4fv(orientationMatrixLocation, 1, 1, structure.OriMat.ToMat4().to_array());
                gl.Uniform4f(structureCentreLocation, (float)structure.PlotCentre.X, (float)structure.PlotCentre.Y, (float)structure.PlotCentre.Z, 0);

                var m3 = structure.OriMat;
                var oriMatrixMat3 = new GlmNet.mat3(
                    new GlmNet.vec3((float)m3[0, 0], (float)m3[0, 1], (float)m3[0, 2]),
                    new GlmNet.vec3((float)m3[1, 0], (float)m3[1, 1], (float)m3[1, 2]),
                    new GlmNet.vec3((float)m3[2, 0], (float)m3[2, 1], (float)m3[2, 2])
                    );
                gl.UniformMatrix3fv(oriMatLocation, 1, 1, oriMatrixMat3.to_array());
                                
                gl.Uniform1i(isDepthFadingLocation, specs.UseDepthFading ? 1 : 0);
                if (specs.UseDepthFading)
                {
                    gl.Uniform2fv(depthProfileLocation, 6, specs.DepthProfile);
                    gl.Uniform1f(furthestZLocation, (float)(structure.AtomZMin + 0.001f));
                    gl.Uniform1f(maxDimLocation, (float)structure.MaxDim);
                }

                gl.BeginTransformFeedback(gl.POINTS);

                BufferTF(program, 0, buffer); /// 0 offset.

                gl.DrawArrays(gl.POINTS, 0, total);

                gl.EndTransformFeedback();

                // Multi-colour buffers are not sorted here; only their shader tables are rebuilt
                // after the feedback pass.
                buffer.RebuildShaderTables();
            }


            // Wires
            gl.BindVertexArray(ElbowTransformFeedbackVAO);

            // Elbow sets contain two atom buffers, and both go through the same program under the
            // elbow VAO.
            foreach (var buffers in AllElbowBuffers)
            {
                for (int i = 0; i < 2; i++)
                {
                    // Pass i = 0 handles PlainAtomBuffers and pass i = 1 handles
                    // RenderedAtomBuffers.
                    var buffer = i == 0 ? buffers.PlainAtomBuffers : buffers.RenderedAtomBuffers;

                    var structure = buffer.Structure;

                    // Unlike the other loops, elbows run only for stick or polyhedral structures,
                    // so wire-frame and every other model type is skipped.
                    if (structure.ModelType != CMModelType.kModelTypeStick && structure.ModelType != CMModelType.kModelTypePolyhedral)
                        continue;

                    total = buffer.Total;

                    if (total == 0)
                        continue;

                    // Copy to the attribute buffer
                    gl.BindBuffer(gl.COPY_READ_BUFFER, buffer.DataBufferTwo);
                    gl.BindBuffer(gl.COPY_WRITE_BUFFER, buffer.DataBufferOne);
                    gl.CopyBufferSubData(gl.COPY_READ_BUFFER, gl.COPY_WRITE_BUFFER, 0, 0, CMGraphicsAtom.Size * buffer.Total);
                    gl.BindBuffer(gl.COPY_READ_BUFFER, 0);
                    gl.BindBuffer(gl.COPY_WRITE_BUFFER, 0);

                    // Bind the attribute buffer
                    gl.BindBufferBase(gl.TRANSFORM_FEEDBACK_BUFFER, 0, buffer.DataBufferOne);

                    // Set the uniforms
                    gl.UniformMatrix4fv(orientationMatrixLocation, 1, 1, structure.OriMat.ToMat4().to_array());
                    gl.Uniform4f(structureCentreLocation, (float)structure.PlotCentre.X, (float)structure.PlotCentre.Y, (float)structure.PlotCentre.Z, 0);

                    var m3 = structure.OriMat;
                    var oriMatrixMat3 = new GlmNet.mat3(
                        new GlmNet.vec3((float)m3[0, 0], (float)m3[0, 1], (float)m3[0, 2]),
                        new GlmNet.vec3((float)m3[1, 0], (float)m3[1, 1], (float)m3[1, 2]),
                        new GlmNet.vec3((float)m3[2, 0], (float)m3[2, 1], (float)m3[2, 2])
                        );
                    gl.UniformMatrix3fv(oriMatLocation, 1, 1, oriMatrixMat3.to_array());


                    gl.Uniform1i(isDepthFadingLocation, specs.UseDepthFading ? 1 : 0);
                    if (specs.UseDepthFading)
                    {
                        gl.Uniform2fv(depthProfileLocation, 6, specs.DepthProfile);
                        gl.Uniform1f(furthestZLocation, (float)(structure.AtomZMin + 0.001f));
                        gl.Uniform1f(maxDimLocation, (float)structure.MaxDim);
                    }

                    gl.BeginTransformFeedback(gl.POINTS);

                    BufferTF(program, 0, buffer); /// 0 offset.

                    gl.DrawArrays(gl.POINTS, 0, total);

                    gl.EndTransformFeedback();

                    // Sort the atoms
                    if (specs.UseDepthFading)
                        buffer.SortAtomsForDepthFading();
                    else
                        buffer.SortAtomsStandard();
                }
            }

            // Ellipsoids
            
            gl.BindVertexArray(EllipsoidTransformFeedbackVAO);

            // Ellipsoids reuse "atomTFShader" and the shared feedback object but read their inputs
            // through a separate VAO.
            foreach (var buffers in AllEllipsoidBuffers)
            {
                var structure = buffers.Structure;

                if (structure.ModelType == CMModelType.kModelTypeWireFrame)
                    continue;

                // Ellipsoid records are also CMGraphicsAtom-sized, so the copy below uses the same
                // size as the atom loops.
                total = buffers.Total;

                if (total == 0)
                    continue;

                // Copy to the attribute buffer
                gl.BindBuffer(gl.COPY_READ_BUFFER, buffers.DataBufferTwo);
                gl.BindBuffer(gl.COPY_WRITE_BUFFER, buffers.DataBufferOne);
                gl.CopyBufferSubData(gl.COPY_READ_BUFFER, gl.COPY_WRITE_BUFFER, 0, 0, CMGraphicsAtom.Size * buffers.Total);
                gl.BindBuffer(gl.COPY_READ_BUFFER, 0);
                gl.BindBuffer(gl.COPY_WRITE_BUFFER, 0);
                
                // Bind the attribute buffer
                gl.BindBufferBase(gl.TRANSFORM_FEEDBACK_BUFFER, 0, buffers.DataBufferOne);

                // Set the uniforms
                gl.UniformMatrix4fv(orientationMatrixLocation, 1, 1, structure.OriMat.ToMat4().to_array());
                gl.Uniform4f(structureCentreLocation, (float)structure.PlotCentre.X, (float)structure.PlotCentre.Y, (float)structure.PlotCentre.Z, 0);

                var m3 = structure.OriMat;
                var oriMatrixMat3 = new GlmNet.mat3(
                    new GlmNet.vec3((float)m3[0, 0], (float)m3[0, 1], (float)m3[0, 2]),
                    new GlmNet.vec3((float)m3[1, 0], (float)m3[1, 1], (float)m3[1, 2]),
                    new GlmNet.vec3((float)m3[2, 0], (float)m3[2, 1], (float)m3[2, 2])
                    );
                gl.UniformMatrix3fv(oriMatLocation, 1, 1, oriMatrixMat3.to_array());


                gl.Uniform1i(isDepthFadingLocation, specs.UseDepthFading ? 1 : 0);
                if (specs.UseDepthFading)
                {
                    gl.Uniform2fv(depthProfileLocation, 6, specs.DepthProfile);
                    // The cast comes before the addition here, so 0.001f is added in float; the
                    // other loops add first and then cast.
                    gl.Uniform1f(furthestZLocation, (float)structure.AtomZMin + 0.001f);
                    gl.Uniform1f(maxDimLocation, (float)structure.MaxDim);
                }

                // Go
                gl.BeginTransformFeedback(gl.POINTS);

                // The same BufferTF layout is used, so ellipsoid input positions and the three
                // vec3 fields come from the same byte offsets as atoms.
                BufferTF(program, 0, buffers); /// 0 offset.

                gl.DrawArrays(gl.POINTS, 0, total);

                
                gl.EndTransformFeedback();

                // Unbinding the generic feedback target after EndTransformFeedback leaves only the
                // indexed binding at 0 pointing at DataBufferOne.
                gl.BindBuffer(gl.TRANSFORM_FEEDBACK_BUFFER, 0);

                gl.BindBuffer(gl.ARRAY_BUFFER, buffers.DataBufferOne);
                var ptr = gl.MapBuffer(gl.ARRAY_BUFFER, gl.READ_WRITE);
                gl.UnmapBuffer(gl.ARRAY_BUFFER);

                // Sort the atoms
                if (specs.UseDepthFading)
                    buffers.SortEllipsoidsForDepthFading();
                else
                    buffers.SortEllispoidsStandard();

                // Shader tables are rebuilt after sorting, so they are built from the sorted
                // order.
                buffers.RebuildShaderTablesForEllipsoids();
                
            }

            // Vectors

            gl.BindVertexArray(VectorTransformFeedbackVAO);
            // Vectors use their own feedback object, so the indexed binding below does not replace
            // the one held by the atom feedback object.
            gl.BindTransformFeedback(gl.TRANSFORM_FEEDBACK, VectorTransformFeedbackObject);

            // A different program makes the earlier uniform locations invalid, so all of them are
            // looked up again; "oriMat" is not used for vectors.
            program = graphicsEngine.SetActiveShaderProgram("atomVectorTFShader");

            orientationMatrixLocation = gl.GetUniformLocation(program, "orientationMatrix");
            structureCentreLocation = gl.GetUniformLocation(program, "structureCentre");
            isDepthFadingLocation = gl.GetUniformLocation(program, "isDepthFading");
            depthProfileLocation = gl.GetUniformLocation(program, "depthProfile");
            furthestZLocation = gl.GetUniformLocation(program, "furthestZ");
            maxDimLocation = gl.GetUniformLocation(program, "maxDim");

            foreach (var buffers in AllVectorBuffers)
            {
                var structure = buffers.Structure;

                // Vector records have their own stride, CMGraphicsAtomVector.Size, which is used
                // for both the copy and the attribute pointer.
                total = buffers.Total;

                if (total == 0)
                    continue;

                // Copy to the attribute buffer
                gl.BindBuffer(gl.COPY_READ_BUFFER, buffers.VectorDataBufferTwo);
                gl.BindBuffer(gl.COPY_WRITE_BUFFER, buffers.VectorDataBufferOne);
                gl.CopyBufferSubData(gl.COPY_READ_BUFFER, gl.COPY_WRITE_BUFFER, 0, 0, CMGraphicsAtomVector.Size * buffers.Total);
                gl.BindBuffer(gl.COPY_READ_BUFFER, 0);
                gl.BindBuffer(gl.COPY_WRITE_BUFFER, 0);

                // Bind the attribute buffer
                gl.BindBufferBase(gl.TRANSFORM_FEEDBACK_BUFFER, 0, buffers.VectorDataBufferOne);

                // Set the uniforms
                gl.UniformMatrix4fv(orientationMatrixLocation, 1, 1, structure.OriMat.ToMat4().to_array());
                gl.Uniform4f(structureCentreLocation, (float)structure.PlotCentre.X, (float)structure.PlotCentre.Y, (float)structure.PlotCentre.Z, 0);
                gl.Uniform1i(isDepthFadingLocation, specs.UseDepthFading ? 1 : 0);
                if (specs.UseDepthFading)
                {
                    gl.Uniform2fv(depthProfileLocation, 6, specs.DepthProfile);
                    gl.Uniform1f(furthestZLocation, (float)(structure.AtomZMin + 0.001f));
                    gl.Uniform1f(maxDimLocation, (float)structure.MaxDim);
                }

                // For vectors the input attributes are set before BeginTransformFeedback; the
                // order is allowed because attribute setup is not a feedback command.
                BufferVectorTFForShader(program, 0, buffers);

                // Go
                gl.BeginTransformFeedback(gl.POINTS);

                gl.DrawArrays(gl.POINTS, 0, total);

                gl.EndTransformFeedback();

                gl.BindBuffer(gl.ARRAY_BUFFER, buffers.VectorDataBufferOne);
                var ptr = gl.MapBuffer(gl.ARRAY_BUFFER, gl.READ_WRITE);
                gl.UnmapBuffer(gl.ARRAY_BUFFER);

                // Without depth fading no sort runs, and Opaque is set to Total, so every vector
                // counts as opaque.
                if (specs.UseDepthFading)
                    buffers.SortForDepthFading();
                else
                    buffers.Opaque = buffers.Total;
            }

            // Disable
            
            gl.Disable(gl.RASTERIZER_DISCARD);

            // Binding feedback object 0 restores the default object for code that draws after this
            // pass.
            gl.BindTransformFeedback(gl.TRANSFORM_FEEDBACK, 0);

            // The VAO is unbound first, so the ELEMENT_ARRAY_BUFFER unbind below cannot change the
            // index binding stored in any of the VAOs used above.
            gl.BindVertexArray(0);
            gl.BindBuffer(gl.ARRAY_BUFFER, 0);
            gl.BindBuffer(gl.ELEMENT_ARRAY_BUFFER, 0);
            gl.BindBuffer(gl.TRANSFORM_FEEDBACK_BUFFER, 0);
        }

        /// <summary>
        /// Same feedback flow as the atom loops, applied to label records with "atomLabelTFShader";
        /// there is no model-type filter and no sorting afterwards.
        /// </summary>
        private void DrawAtomLabelsWithTransformFeedback(CMGraphicsEngine graphicsEngine)
        {
            if (AllLabelBuffers.Count == 0)
                return;

            var specs = graphicsEngine.ActivePlotSpecs;

            gl.Enable(gl.RASTERIZER_DISCARD);

            var program = graphicsEngine.SetActiveShaderProgram("atomLabelTFShader");

            int orientationMatrixLocation = gl.GetUniformLocation(program, "orientationMatrix");
            int structureCentreLocation = gl.GetUniformLocation(program, "structureCentre");
            // In the label program the depth-fading flag uniform is named "isDepthProfiling", not
            // "isDepthFading".
            int isDepthFadingLocation = gl.GetUniformLocation(program, "isDepthProfiling");
            int depthProfileLocation = gl.GetUniformLocation(program, "depthProfile");
            int furthestZLocation = gl.GetUniformLocation(program, "furthestZ");
            int maxDimLocation = gl.GetUniformLocation(program, "maxDim");

            // Labels have their own feedback object and VAO, separate from those used in the atom
            // pass.
            gl.BindTransformFeedback(gl.TRANSFORM_FEEDBACK, LabelTransformFeedbackObject);
            gl.BindVertexArray(LabelTransformFeedbackVAO);


            foreach (var buffer in AllLabelBuffers)
            {
                var structure = buffer.Structure;

                var total = buffer.Total;

                if (total == 0)
                    continue;

                // Copy to the attribute buffer
                gl.BindBuffer(gl.COPY_READ_BUFFER, buffer.DataBufferTwo);
                gl.BindBuffer(gl.COPY_WRITE_BUFFER, buffer.DataBufferOne);
                // The copy size uses the label record size, CMGraphicsAtomLabel.Size, not the atom
                // record size.
                gl.CopyBufferSubData(gl.COPY_READ_BUFFER, gl.COPY_WRITE_BUFFER, 0, 0, CMGraphicsAtomLabel.Size * buffer.Total);
                gl.BindBuffer(gl.COPY_READ_BUFFER, 0);
                gl.BindBuffer(gl.COPY_WRITE_BUFFER, 0);

                // Bind the attribute buffer
                gl.BindBufferBase(gl.TRANSFORM_FEEDBACK_BUFFER, 0, buffer.DataBufferOne);

                // Set the uniforms
                gl.UniformMatrix4fv(orientationMatrixLocation, 1, 1, structure.OriMat.ToMat4().to_array());
                gl.Uniform4f(structureCentreLocation, (float)structure.PlotCentre.X, (float)structure.PlotCentre.Y, (float)structure.PlotCentre.Z, 0);

                gl.Uniform1i(isDepthFadingLocation, specs.UseDepthFading ? 1 : 0);
                if (specs.UseDepthFading)
                {
                    gl.Uniform2fv(depthProfileLocation, 6, specs.DepthProfile);
                    gl.Uniform1f(furthestZLocation, (float)(structure.AtomZMin + 0.001f));
                    gl.Uniform1f(maxDimLocation, (float)structure.MaxDim);
                }

                // Go
                gl.BeginTransformFeedback(gl.POINTS);

                // Only the position attribute is supplied to the label shader.
                BufferLabelsTF(program, 0, buffer);

                gl.DrawArrays(gl.POINTS, 0, total);

                gl.EndTransformFeedback();

                // At the end of each label iteration, ARRAY_BUFFER is left bound to DataBufferTwo;
                // the cleanup after the loop unbinds it.
                gl.BindBuffer(gl.ARRAY_BUFFER, buffer.DataBufferTwo);
            }

            // Disable

            gl.Disable(gl.RASTERIZER_DISCARD);

            // Unlike the atom pass, this cleanup does not rebind feedback object 0.
            gl.BindVertexArray(0);
            gl.BindBuffer(gl.ARRAY_BUFFER, 0);
            gl.BindBuffer(gl.ELEMENT_ARRAY_BUFFER, 0);
            gl.BindBuffer(gl.TRANSFORM_FEEDBACK_BUFFER, 0);
        }

        //**********************************************************************************
        // General
        //**********************************************************************************

        // Transform Feedback
        private void BufferTF(uint shader, uint offset, CMGraphicsAtomBuffers buffers)
        {
            // aAtomPos_objSpace_inTF
            IntPtr ptr = (IntPtr)(offset * CMGraphicsAtom.Size);
            // Attribute pointers capture the buffer bound to ARRAY_BUFFER, so the input is read
            // from DataBufferTwo, not from the feedback output. The offset counts records, so
            // offset 2 starts 2 * CMGraphicsAtom.Size bytes in.
            gl.BindBuffer(gl.ARRAY_BUFFER, buffers.DataBufferTwo);
            gl.VertexAttribPointer(0, 3, gl.FLOAT, false, CMGraphicsAtom.Size, ptr);
            gl.EnableVertexAttribArray(0);
            // Divisor 0 makes every attribute here advance once per point, matching DrawArrays
            // over the records.
            gl.VertexAttribDivisor(0, 0);
            
            // aAtomSizes_objSpace_inTF
            ptr += 12;
            // The three vec3s follow the position at byte offsets 12, 24 and 36 and feed locations
            // 1, 2 and 3; this 36-byte block is the "size" that the draw-time binders skip.
            for (uint i = 0; i < 3; i++)
            {
                gl.VertexAttribPointer(1 + i, 3, gl.FLOAT, false, CMGraphicsAtom.Size, ptr);
                gl.EnableVertexAttribArray(1 + i);
                gl.VertexAttribDivisor(1 + i, 0);

                ptr += 12;
            }
        }

        /// <summary>
        /// Binds only location 0 to the first three floats of each label record in DataBufferTwo,
        /// with a stride of CMGraphicsAtomLabel.Size.
        /// </summary>
        private void BufferLabelsTF(uint shader, uint offset, CMGraphicsAtomLabelBuffers buffers)
        {
            // aAtomPos_objSpace_inTF
            IntPtr ptr = (IntPtr)(offset * CMGraphicsAtomLabel.Size);
            // The label offset is also counted in records and scaled by the label record size.
            gl.BindBuffer(gl.ARRAY_BUFFER, buffers.DataBufferTwo);
            gl.VertexAttribPointer(0, 3, gl.FLOAT, false, CMGraphicsAtomLabel.Size, ptr);
            gl.EnableVertexAttribArray(0);
            gl.VertexAttribDivisor(0, 0);
        }

        /// <summary>
        /// Binds location 0 to the first three floats of each vector record in VectorDataBufferTwo,
        /// using the vector record stride.
        /// </summary>
        private void BufferVectorTFForShader(uint shader, uint offset, CMGraphicsAtomVectorBuffers buffers)
        {
            var ptr = (IntPtr)(offset * CMGraphicsAtomVector.Size);

            var stride = CMGraphicsAtomVector.Size;

            gl.BindBuffer(gl.ARRAY_BUFFER, buffers.VectorDataBufferTwo);

            // aAtomPos_objSpace_inTF
            gl.VertexAttribPointer(0, 3, gl.FLOAT, false, stride, ptr);
            // No divisor is set here, so location 0 keeps whatever divisor the bound VAO already
            // holds for it.
            gl.EnableVertexAttribArray(0);
        }

        // Regular
        private void BufferAtomsForShader(uint shader, long offset, CMGraphicsAtomBuffers buffers, bool ellipsoids = false)
        {
            // aAtomPos_objSpace
            gl.VertexAttribPointer(0, 3, gl.FLOAT, false, 0, IntPtr.Zero);
            // Location 0 is specified before DataBufferOne is bound, so it reads tightly packed
            // vec3s from whatever buffer the caller has bound to ARRAY_BUFFER, per vertex. The
            // remaining locations are per instance and read from DataBufferOne.
            gl.EnableVertexAttribArray(0);
            gl.VertexAttribDivisor(0, 0);

            // From here on, every attribute reads DataBufferOne, which holds the output of the
            // feedback pass.
            gl.BindBuffer(gl.ARRAY_BUFFER, buffers.DataBufferOne);

            // The offset selects the first instance record, so the binding can start partway
            // through the buffer, for example at a sorted sub-range.
            IntPtr ptr = (IntPtr)(offset * CMGraphicsAtom.Size);
            var stride = CMGraphicsAtom.Size;

            // Skip the position
            ptr += 12;

            // Skip the size
            ptr += 36;

            // aAtomColor
            gl.VertexAttribPointer(2, 4, gl.FLOAT, false, stride, ptr);
            // The colour vec4 sits at byte 48, after the 12-byte position and the 36-byte block of
            // three vec3s.
            gl.EnableVertexAttribArray(2);
            gl.VertexAttribDivisor(2, 1);

            ptr += 16;

            // aVisible
            gl.VertexAttribPointer(6, 1, gl.FLOAT, false, stride, ptr);
            // The visibility float is at byte 64; bytes 68 to 71 are then skipped.
            gl.EnableVertexAttribArray(6);
            gl.VertexAttribDivisor(6, 1);

            ptr += 4;

            // Skip index
            ptr += 4;

            // Index
            gl.VertexAttribIPointer(3, 2, gl.INT, stride, ptr);
            // VertexAttribIPointer keeps the two ints at byte 72 as integers in the shader instead
            // of converting them to floats.
            gl.EnableVertexAttribArray(3);
            gl.VertexAttribDivisor(3, 1);

            ptr += 8;

            // Skip wireColor
            ptr += 8;

            // Skip wireColor2
            ptr += 8;

            // Wire Colors
            gl.VertexAttribPointer(7, 1, gl.INT, false, stride, ptr);
            // The field at byte 96 is declared as INT through the non-integer pointer call, so the
            // shader receives it converted to a float value.
            gl.EnableVertexAttribArray(7);
            gl.VertexAttribDivisor(7, 1);

            ptr += 4;

            // Skip bfactor
            ptr += 16;

            // aAtomRadius
            gl.VertexAttribPointer(5, 1, gl.FLOAT, false, stride, ptr);
            // The radius float is at byte 116, after a 16-byte skip from byte 100.
            gl.EnableVertexAttribArray(5);
            gl.VertexAttribDivisor(5, 1);

         
            ptr += 4;

            // aAtomSizes_objSpace
            gl.VertexAttribPointer(1, 3, gl.FLOAT, false, stride, ptr);
            // The vec3 at byte 120 goes to location 1, a different position from the block at byte
            // 12 that BufferTF feeds to locations 1 to 3.
            gl.EnableVertexAttribArray(1);
            gl.VertexAttribDivisor(1, 1);

            ptr += 12;

            // aAtomOpacity
            gl.VertexAttribPointer(4, 1, gl.FLOAT, false, stride, ptr);
            // Opacity is the float at byte 132.
            gl.EnableVertexAttribArray(4);
            gl.VertexAttribDivisor(4, 1);
        }
        
        // For Compatibility Shaders
        private void BufferAtomsForCompatibilityShader(uint shader, long offset, CMGraphicsAtomBuffers buffers, bool ellipsoids = false)
        {
            // aAtomPos_objSpace
            gl.VertexAttribPointer(0, 3, gl.FLOAT, false, 0, IntPtr.Zero);
            // Location 0 again comes from the caller's currently bound ARRAY_BUFFER with tight
            // packing, before DataBufferOne is bound.
            gl.EnableVertexAttribArray(0);
            gl.VertexAttribDivisor(0, 0);

            gl.BindBuffer(gl.ARRAY_BUFFER, buffers.DataBufferOne);

            IntPtr ptr = (IntPtr)(offset * CMGraphicsAtom.Size);
            var stride = CMGraphicsAtom.Size;

            // aAtomRadius
            gl.VertexAttribPointer(1, 3, gl.FLOAT, false, stride, ptr);
            // Location 1 reads the first three floats of the record, the same bytes that BufferTF
            // uses as the position input.
            gl.EnableVertexAttribArray(1);
            gl.VertexAttribDivisor(1, 1);

            // Skip the position
            ptr += 12;

            // Skip the size
            ptr += 36;

            // aAtomColor
            gl.VertexAttribPointer(2, 4, gl.FLOAT, false, stride, ptr);
            // Colour, visibility, index and wire-colour offsets (48, 64, 72 and 96) match
            // BufferAtomsForShader, but visibility and wire colour use locations 4 and 5 instead
            // of 6 and 7.
            gl.EnableVertexAttribArray(2);
            gl.VertexAttribDivisor(2, 1);

            ptr += 16;

            // aVisible
            gl.VertexAttribPointer(4, 1, gl.FLOAT, false, stride, ptr);
            gl.EnableVertexAttribArray(4);
            gl.VertexAttribDivisor(4, 1);

            ptr += 4;

            // Skip index
            ptr += 4;

            // Index
            gl.VertexAttribIPointer(3, 2, gl.INT, stride, ptr);
            // As in the regular binder, the two ints at byte 72 reach the shader as integers.
            gl.EnableVertexAttribArray(3);
            gl.VertexAttribDivisor(3, 1);

            ptr += 8;

            // Skip wireColor
            ptr += 8;

            // Skip wireColor2
            ptr += 8;

            // Wire Colors
            gl.VertexAttribPointer(5, 1, gl.INT, false, stride, ptr);
            // The int at byte 96 reaches the shader converted to a float through the non-integer
            // pointer call.
            gl.EnableVertexAttribArray(5);
            gl.VertexAttribDivisor(5, 1);

            ptr += 4;
        }
        
        // Atom Colors
        private void BufferAtomColorsForShader(uint shader, long offset, CMGraphicsMultiColoredAtomBuffers buffers)
        {
            // Colored Atoms
            for (uint i = 0; i<CMGraphicsMultiColoredAtomBuffers.kNumAtomColors; i++)
            {
                // Each of the kNumAtomColors colours has its own buffer holding one vec4 per atom,
                // unlike the interleaved atom records.
                gl.BindBuffer(gl.ARRAY_BUFFER, buffers.ColorBuffers[(int)i]);

                // Pointer arithmetic for the ByteOffset (2nd) parameter below
                const uint atomColorSize = 4 * sizeof(float); // Four floats
                // With 16-byte entries, offset 10 starts 160 bytes into each colour buffer.
                long ptr = offset * atomColorSize;

                // A stride of 0 tells GL that the vec4 entries are tightly packed.
                var stride = 0; // no interleaving
                gl.VertexAttribPointer(8 + i, 4, gl.FLOAT, false, stride, (IntPtr)ptr);
                gl.EnableVertexAttribArray(8 + i);
                // Colour i goes to location 8 + i and advances once per instance, so the locations
                // from 8 upward are taken by these colours.
                gl.VertexAttribDivisor(8 + i, 1);
            }
        }

        // Ellipsoids
        private void BufferEllipsoidsForShader(uint shader, long offset, CMGraphicsAtomBuffers buffers, bool ellipsoids)
        {
            // aAtomPos_objSpace
            gl.VertexAttribPointer(0, 3, gl.FLOAT, false, 0, IntPtr.Zero);
            // Location 0 is per vertex and comes from the caller's bound buffer; every other
            // location below reads ellipsoid records from DataBufferOne, once per instance.
            gl.EnableVertexAttribArray(0);
            gl.VertexAttribDivisor(0, 0);

            gl.BindBuffer(gl.ARRAY_BUFFER, buffers.DataBufferOne);

            IntPtr ptr = (IntPtr)(offset * CMGraphicsAtom.Size);
            var stride = CMGraphicsAtom.Size;

            // Skip the position
            ptr += 12;

            // Skip the size
            ptr += 36;

            // aAtomColor
            gl.VertexAttribPointer(2, 4, gl.FLOAT, false, stride, ptr);
            // Colour at byte 48, as in the atom binder.
            gl.EnableVertexAttribArray(2);
            gl.VertexAttribDivisor(2, 1);

            ptr += 16;

            // aVisible
            gl.VertexAttribPointer(4, 1, gl.FLOAT, false, stride, ptr);
            // Visibility at byte 64 goes to location 4.
            gl.EnableVertexAttribArray(4);
            gl.VertexAttribDivisor(4, 1);

            ptr += 4;

            // aEllispoidOpacity
            gl.VertexAttribPointer(9, 1, gl.FLOAT, false, stride, ptr);
            // The float at byte 68 is bound as ellipsoid opacity, where the atom binder skips
            // those four bytes.
            gl.EnableVertexAttribArray(9);
            gl.VertexAttribDivisor(9, 1);

            ptr += 4;

            // Skip index
            ptr += 8;

            // Index
            gl.VertexAttribIPointer(3, 2, gl.INT, stride, ptr);
            // After an 8-byte skip from byte 72, the index pair here is read from byte 80, not
            // from byte 72 as in BufferAtomsForShader.
            gl.EnableVertexAttribArray(3);
            gl.VertexAttribDivisor(3, 1);

            ptr += 8;

            // Skip wireColor
            ptr += 8;

            // Wire Colors
            gl.VertexAttribPointer(5, 1, gl.INT, false, stride, ptr);
            // The int at byte 96 reaches location 5 converted to a float.
            gl.EnableVertexAttribArray(5);
            gl.VertexAttribDivisor(5, 1);

            ptr += 4;

            // Skip bfactor
            ptr += 16;

            // aAtomRadius
            gl.VertexAttribPointer(14, 1, gl.FLOAT, false, stride, ptr);
            // The radius float at byte 116 goes to location 14.
            gl.EnableVertexAttribArray(14);
            gl.VertexAttribDivisor(14, 1);

            ptr += 4;

            // aAtomPos_objSpace
            gl.VertexAttribPointer(1, 3, gl.FLOAT, false, stride, ptr);
            // The vec3 at byte 120 goes to location 1.
            gl.EnableVertexAttribArray(1);
            gl.VertexAttribDivisor(1, 1);

            ptr += 12;

            // aRadiusVector (unused for now)
            gl.VertexAttribPointer(13, 1, gl.FLOAT, false, stride, ptr);
            // The float at byte 132 goes to location 13.
            gl.EnableVertexAttribArray(13);
            gl.VertexAttribDivisor(13, 1);

            ptr += 4;

            // Basis Data
            for (uint i = 0; i < 3; i++)
            {
                // The three basis vec3s start at byte 136, at 136, 148 and 160, and go to
                // locations 6, 7 and 8.
                gl.VertexAttribPointer(6 + i, 3, gl.FLOAT, false, stride, ptr);
                gl.EnableVertexAttribArray(6 + i);
                gl.VertexAttribDivisor(6 + i, 1);

                ptr += 12;
            }
        }

        // For Compatibility Shaders
        private void BufferEllipsoidsForCompatibilityShader(uint shader, long offset, CMGraphicsAtomBuffers buffers)
        {
            // aAtomPos_objSpace
            gl.VertexAttribPointer(0, 3, gl.FLOAT, false, 0, IntPtr.Zero);
            // As in the other compatibility binder, location 0 comes from the caller's buffer with
            // a divisor of 0.
            gl.EnableVertexAttribArray(0);
            gl.VertexAttribDivisor(0, 0);

            gl.BindBuffer(gl.ARRAY_BUFFER, buffers.DataBufferOne);

            IntPtr ptr = (IntPtr)(offset * CMGraphicsAtom.Size);
            var stride = CMGraphicsAtom.Size;

            // aAtomRadius
            gl.VertexAttribPointer(1, 3, gl.FLOAT, false, stride, ptr);
            // Location 1 reads the first three floats of the record, starting at byte 0.
            gl.EnableVertexAttribArray(1);
            gl.VertexAttribDivisor(1, 1);

            // Skip the position
            ptr += 12;

            // Basis Data
            for (uint i = 0; i < 3; i++)
            {
                // In this binder the basis comes from the 36-byte block at bytes 12, 24 and 36,
                // the same floats that BufferTF feeds to feedback locations 1 to 3.
                gl.VertexAttribPointer(6 + i, 3, gl.FLOAT, false, stride, ptr);
                gl.EnableVertexAttribArray(6 + i);
                gl.VertexAttribDivisor(6 + i, 1);

                ptr += 12;            
            }

            // aAtomColor
            gl.VertexAttribPointer(2, 4, gl.FLOAT, false, stride, ptr);
            // The loop leaves ptr at 48, so colour lines up with the regular binders.
            gl.EnableVertexAttribArray(2);
            gl.VertexAttribDivisor(2, 1);

            ptr += 16;

            // aVisible
            gl.VertexAttribPointer(4, 1, gl.FLOAT, false, stride, ptr);
            gl.EnableVertexAttribArray(4);
            gl.VertexAttribDivisor(4, 1);

            ptr += 4;

            // aEllispoidOpacity
            gl.VertexAttribPointer(9, 1, gl.FLOAT, false, stride, ptr);
            gl.EnableVertexAttribArray(9);
            gl.VertexAttribDivisor(9, 1);

            ptr += 4;

            // Skip index
            ptr += 8;

            // Index
            gl.VertexAttribIPointer(3, 2, gl.INT, stride, ptr);
            // The index pair is read from byte 80, the same as in BufferEllipsoidsForShader.
            gl.EnableVertexAttribArray(3);
            gl.VertexAttribDivisor(3, 1);

            ptr += 8;

            // Skip wireColor
            ptr += 8;

            // Wire Colors
            gl.VertexAttribPointer(5, 1, gl.INT, false, stride, ptr);
            gl.EnableVertexAttribArray(5);
            gl.VertexAttribDivisor(5, 1);

            ptr += 4;
        }

        // OLD!!!
        private void BufferEllipsoidsForShaderOld(uint shader, long offset, CMGraphicsAtomBuffers buffers, bool ellipsoids)
        {
            // aAtomPos_objSpace
            gl.VertexAttribPointer(0, 3, gl.FLOAT, false, 0, IntPtr.Zero);
            // An ellipsoid layout that uses different locations from BufferEllipsoidsForShader:
            // colour at 1, position vec3 at 2, radius at 11 and an integer field at 10.
            gl.EnableVertexAttribArray(0);
            gl.VertexAttribDivisor(0, 0);

            gl.BindBuffer(gl.ARRAY_BUFFER, buffers.DataBufferOne);

            IntPtr ptr = (IntPtr)(offset * CMGraphicsAtom.Size);
            var stride = CMGraphicsAtom.Size;

            // Skip the position
            ptr += 12;

            // Skip the size
            ptr += 36;

            // aAtomColor
            gl.VertexAttribPointer(1, 4, gl.FLOAT, false, stride, ptr);
            // Colour from byte 48 goes to location 1 here instead of 2.
            gl.EnableVertexAttribArray(1);
            gl.VertexAttribDivisor(1, 1);

            ptr += 16;

            // Skip Opacity
            ptr += 4;

            // aEllispoidOpacity
            gl.VertexAttribPointer(9, 1, gl.FLOAT, false, stride, ptr);
            // The visibility float at byte 64 is skipped, and the float at byte 68 feeds location
            // 9.
            gl.EnableVertexAttribArray(9);
            gl.VertexAttribDivisor(9, 1);

            ptr += 4;

            // Skip index
            ptr += 8;

            // Index
            gl.VertexAttribIPointer(3, 2, gl.INT, stride, ptr);
            // The two ints at byte 80 stay integers in the shader.
            gl.EnableVertexAttribArray(3);
            gl.VertexAttribDivisor(3, 1);

            ptr += 8;

            // Skip wireColor
            ptr += 8;

            // Wire Colors
            gl.VertexAttribIPointer(5, 1, gl.INT, stride, ptr);
            // Here the byte-96 field uses the integer pointer call, so the shader sees an int
            // rather than a converted float.
            gl.EnableVertexAttribArray(5);
            gl.VertexAttribDivisor(5, 1);

            ptr += 4;

            // Skip bfactor
            ptr += 16;

            // aAtomRadius
            gl.VertexAttribPointer(11, 1, gl.FLOAT, false, stride, ptr);
            // The radius float at byte 116 goes to location 11.
            gl.EnableVertexAttribArray(11);
            gl.VertexAttribDivisor(11, 1);

            ptr += 4;

            // aAtomPos_objSpace
            gl.VertexAttribPointer(2, 3, gl.FLOAT, false, stride, ptr);
            // The vec3 at byte 120 goes to location 2.
            gl.EnableVertexAttribArray(2);
            gl.VertexAttribDivisor(2, 1);

            ptr += 12;

            // Radius Vector
            gl.VertexAttribIPointer(10, 1, gl.INT, stride, ptr);
            // The four bytes at 132 are read as one int at location 10, where the newer binder
            // reads a float.
            gl.EnableVertexAttribArray(10);
            gl.VertexAttribDivisor(10, 1);

            ptr += 4;

            // Basis Data
            for (uint i = 0; i < 3; i++)
            {
                // The basis vectors are read from bytes 136, 148 and 160 into locations 6 to 8,
                // the same as in BufferEllipsoidsForShader.
                gl.VertexAttribPointer(6 + i, 3, gl.FLOAT, false, stride, ptr);
                gl.EnableVertexAttribArray(6 + i);
                gl.VertexAttribDivisor(6 + i, 1);

                ptr += 12;
            }
        }

    }
}
