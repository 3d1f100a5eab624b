/*
 * Queues each structure's surface points, rebuilds GPU buffers only for structures whose queued
 * point count differs from what was last loaded, and draws the loaded buffers. Callers queue
 * points with DrawSurfacePointsForStructure. ProcessSurfaceLists then compares SurfacesToDraw with
 * CurrentSurfaces and has each changed structure's GLSurface load a fresh buffer set, which it
 * files in both BuffersByStructure and AllBuffers. DrawSurfaces walks only AllBuffers, so a
 * surface keeps drawing until ClearSurfacesForStructure drops it from every collection; clearing
 * the draw lists alone leaves loaded surfaces on screen.
 */
using AlreDor.Model;
using CMUtils;
using System.Collections.Generic;

namespace AlreDor.CMGraphics
{
    public class CMGraphicsSurfaceManager
    {
        /// <summary>
        /// Pending requests, one card per structure; a newer request for the same structure
        /// overwrites the older card's contents.
        /// </summary>
        Dictionary<CMStructure, CMGraphicsSurfaceCard> SurfacesToDraw = new Dictionary<CMStructure, CMGraphicsSurfaceCard>();
        /// <summary>
        /// Point counts last loaded into buffers for each structure, used to decide whether a
        /// pending request needs a reload.
        /// </summary>
        Dictionary<CMStructure, CMGraphicsSurfaceCard> CurrentSurfaces = new Dictionary<CMStructure, CMGraphicsSurfaceCard>();
        /// <summary>
        /// BuffersByStructure and AllBuffers hold the same buffer sets: the map finds a structure's
        /// set so it can be replaced, and the list is what DrawSurfaces iterates.
        /// </summary>
        Dictionary<CMStructure, CMGraphicsSurfaceBuffers> BuffersByStructure = new Dictionary<CMStructure, CMGraphicsSurfaceBuffers>();
        List<CMGraphicsSurfaceBuffers> AllBuffers = new List<CMGraphicsSurfaceBuffers>();

        #region Drawing List Management

        public void DrawSurfacePointsForStructure(List<CMColorPoint> points, CMStructure structure)
        {
            CMGraphicsSurfaceCard scard;
            if (!SurfacesToDraw.TryGetValue(structure, out scard))
            {
                scard = new CMGraphicsSurfaceCard();
                SurfacesToDraw[structure] = scard;
            }

            // Reuses the structure's existing card, so only the last points queued before
            // processing count; the list object itself is stored on the card.
            scard.NumberOfPoints = points.Count;
            scard.Points = points;
        }

        public void ClearDrawLists()
        {
            // Only pending requests are dropped; CurrentSurfaces and the buffers stay, so surfaces
            // already loaded keep drawing.
            SurfacesToDraw.Clear();
        }

        public void ClearSurfacesForStructure(CMStructure structure)
        {
            // Dropping the structure from all four collections stops it being drawn, and the next
            // request for it loads afresh because no current card will match.
            SurfacesToDraw.Remove(structure);
            CurrentSurfaces.Remove(structure);
            CMGraphicsSurfaceBuffers buffers;
            if (BuffersByStructure.TryGetValue(structure, out buffers))
            {
                AllBuffers.Remove(buffers);
                BuffersByStructure.Remove(structure);
            }
        }

        #endregion
        #region Surface list processing

        public void ProcessSurfaceLists()
        {
            bool IsCurrent = true;
            List<CMStructure> toRemove = new List<CMStructure>();
            // First pass: a pending structure whose current card has the same point count is taken
            // as up to date and leaves the queue. Only the count is compared, so points that
            // change but keep their count are not reloaded.
            foreach (CMStructure s in SurfacesToDraw.Keys)
            {
                CMGraphicsSurfaceCard draw = SurfacesToDraw[s];
                CMGraphicsSurfaceCard present;
                if (!CurrentSurfaces.TryGetValue(s, out present))
                {
                    IsCurrent = false;
                    continue;
                }

                if (present.NumberOfPoints != draw.NumberOfPoints)
                {
                    IsCurrent = false;
                    continue;
                }

                toRemove.Add(s);
            }

            // Removal waits for a second loop because a dictionary cannot be modified while its
            // keys are being enumerated.
            foreach (CMStructure s in toRemove)
            {
                SurfacesToDraw.Remove(s);
            }

            // Returns when every pending structure matched, including when none is pending.
            // Example: A is queued with 100 points and loaded with 100, and B is queued with 50
            // and loaded with 40. A leaves the queue, IsCurrent becomes false, and only B is
            // reloaded below.
            if (IsCurrent == true)
            {
                return;
            }

            // Everything still queued is new or changed, so each entry gets a fresh buffer set,
            // and its old set is taken out of AllBuffers so it is not drawn twice.
            foreach (CMStructure s in SurfacesToDraw.Keys)
            {
                CMGraphicsSurfaceCard draw = SurfacesToDraw[s];

                CMGraphicsSurfaceBuffers surfacebuffers;
                if (BuffersByStructure.TryGetValue(s, out surfacebuffers))
                {
                    AllBuffers.Remove(surfacebuffers);
                }

                CMGraphicsSurfaceBuffers buffers = new CMGraphicsSurfaceBuffers();
                buffers.Structure = s;
                SurfaceReconstruction.CMGraphicsSurface surface = s.GLSurface;

                // The loader receives the inverses of the structure's orientation matrix and of
                // its standard rotation matrix, along with the new buffers.
                CMMatrix ViC = CMMatrixMath.Invert(s.OriMat);
                CMMatrix v = CMMatrixMath.Invert(s.StandardRotationMatrix());

                surface.LoadSurface(buffers,ViC,v);
                // A separate card records the loaded count and points, so later changes to the
                // pending card do not alter it. Queued entries stay in SurfacesToDraw and are
                // dropped on the next pass once they match.
                CurrentSurfaces[s] = new CMGraphicsSurfaceCard { NumberOfPoints = draw.NumberOfPoints, Points = draw.Points };
                AllBuffers.Add(buffers);
                BuffersByStructure[s] = buffers;
            }
        }

        #endregion

        #region Drawing

        /// <summary>
        /// Draws the loaded surface of each visible structure that shows one, with the surface
        /// shader: points, lines or triangles as the structure's surface style asks.
        /// </summary>
        public void DrawSurfaces(CMGraphicsEngine graphicsEngine)
        {
            CMPlotSpecs plotSpecs = graphicsEngine.ActivePlotSpecs;
            if (plotSpecs == null) return;

            foreach (CMGraphicsSurfaceBuffers buffers in AllBuffers)
            {
                CMStructure structure = buffers.Structure;
                // Structures that are hidden, that have surfaces switched off, or that have
                // nothing loaded are skipped before any GL state is touched.
                if (structure == null || !structure.Visible || !structure.ShowSurface || buffers.NumberOfVertices == 0) continue;

                uint shader = graphicsEngine.SetActiveShaderProgram("surfaceShader");
                // A zero program id means the surface shader could not be made active, so this
                // surface is skipped.
                if (shader == 0) continue;

                // Attribute slots 0, 1 and 2 take position, normal and color, each as three
                // tightly packed floats read from its own buffer.
                gl.BindVertexArray(buffers.VertexArray);
                gl.BindBuffer(gl.ARRAY_BUFFER, buffers.VertexBuffer);
                gl.VertexAttribPointer(0, 3, gl.FLOAT, false, 0, System.IntPtr.Zero);
                gl.EnableVertexAttribArray(0);
                gl.BindBuffer(gl.ARRAY_BUFFER, buffers.NormalBuffer);
                gl.VertexAttribPointer(1, 3, gl.FLOAT, false, 0, System.IntPtr.Zero);
                gl.EnableVertexAttribArray(1);
                gl.BindBuffer(gl.ARRAY_BUFFER, buffers.ColorBuffer);
                gl.VertexAttribPointer(2, 3, gl.FLOAT, false, 0, System.IntPtr.Zero);
                gl.EnableVertexAttribArray(2);

                int location = gl.GetUniformLocation(shader, "projectionMatrix");
                // Uniforms the shader lacks return -1 and are left unset. The projection matrix is
                // sent untransposed, while the orientation and rotation matrices below are sent
                // with the transpose flag set.
                if (location != -1) gl.UniformMatrix4fv(location, 1, 0, plotSpecs.ProjectionMatrix.to_array());
                location = gl.GetUniformLocation(shader, "orientationMatrix");
                if (location != -1) gl.UniformMatrix4fv(location, 1, 1, structure.OriMat.ToMat4().to_array());
                location = gl.GetUniformLocation(shader, "rotationMatrix");
                if (location != -1) gl.UniformMatrix4fv(location, 1, 1, structure.GLRotationMatrix.to_array());
                location = gl.GetUniformLocation(shader, "structureCentre");
                // The centre is sent with a w component of 0.
                if (location != -1) gl.Uniform4f(location, (float)structure.PlotCentre.X, (float)structure.PlotCentre.Y, (float)structure.PlotCentre.Z, 0);
                location = gl.GetUniformLocation(shader, "useSurfaceColor");
                if (location != -1) gl.Uniform1i(location, structure.UseSurfaceColor ? 1 : 0);
                location = gl.GetUniformLocation(shader, "surfaceColor");
                // surfaceColor is only set when a color exists; otherwise the uniform keeps
                // whatever value it already held.
                if (location != -1 && structure.SurfaceColor != null)
                    gl.Uniform4f(location, (float)structure.SurfaceColor.Red, (float)structure.SurfaceColor.Green, (float)structure.SurfaceColor.Blue, (float)structure.SurfaceOpacity);
                location = gl.GetUniformLocation(shader, "isTransparent");
                if (location != -1) gl.Uniform1i(location, plotSpecs.Transparent ? 1 : 0);

                switch (structure.SurfaceStyle)
                {
                    case CMSurfaceStyle.kSurfaceStyleDots:
                        // Dots draw straight from the vertex buffer, dividing NumberOfVertices by
                        // three, so 300 stored values give 100 points. Lines and triangles draw
                        // through their index buffers using the stored index counts.
                        gl.DrawArrays(gl.POINTS, 0, buffers.NumberOfVertices / 3);
                        break;
                    case CMSurfaceStyle.kSurfaceStyleLines:
                        gl.BindBuffer(gl.ELEMENT_ARRAY_BUFFER, buffers.LineBuffer);
                        gl.DrawElements(gl.LINES, buffers.NumberOfLines, gl.UNSIGNED_INT, System.IntPtr.Zero);
                        break;
                    default:
                        gl.BindBuffer(gl.ELEMENT_ARRAY_BUFFER, buffers.TriangleBuffer);
                        gl.DrawElements(gl.TRIANGLES, buffers.NumberOfTriangles, gl.UNSIGNED_INT, System.IntPtr.Zero);
                        break;
                }
                // Unbinding the vertex array keeps later GL calls from changing this surface's
                // bindings.
                gl.BindVertexArray(0);
            }
        }

        #endregion
    }
}
