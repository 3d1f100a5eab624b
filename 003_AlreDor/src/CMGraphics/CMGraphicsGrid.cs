/*
 * Builds and draws a plot's background grid in one of two forms: flat lines in clip coordinates,
 * or a perspective set of model-unit lines in front of five lit walls. The constructor takes two
 * vertex arrays and seven buffers from the engine that is busy at construction. UpdateGrid must
 * run before DrawGrid. It first picks a label interval and a minor tick count from the preset
 * table and writes both into the active plot specs. It then fills the buffers and vertex-count
 * fields for the mode chosen by UsePerspective. DrawGrid branches on the same flag and draws only
 * what the last update for that mode uploaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using CMUtils;
using AlreDor.Model;

namespace AlreDor.CMGraphics {
    public partial class CMGraphicsGrid {
        //
        //  IMPLEMENTATION Grid
        private uint GridVertexArray;

        /// <summary>
        /// Vertex counts (two floats per vertex) last uploaded to the matching buffer; the draw
        /// calls pass them straight to DrawArrays, so each must match its buffer's contents.
        /// </summary>
        private uint OrthoGridMajorVertices;
        private int NumOrthoGridMajorVertices;
        private uint OrthoGridMinorVertices;
        private int NumOrthoGridMinorVertices;

        /// <summary>
        /// Same pairing for the perspective lines; a zero major count makes DrawPerspectiveGrid
        /// draw nothing at all.
        /// </summary>
        private uint PerspectiveGridMajorVertices;
        private int NumPerspectiveGridMajorVertices;
        private uint PerspectiveGridMinorVertices;
        private int NumPerspectiveGridMinorVertices;

        /// <summary>
        /// The walls use their own vertex array because they enable a colour attribute that the
        /// line drawing does not.
        /// </summary>
        private uint GridWallVertexArray;
        private uint PerspectiveGridWallVertices;
        private uint PerspectiveGridWallColors;
        private uint PerspectiveGridWallElements;

        /// <summary>
        /// Must equal the number of handles the constructor hands out from bufIDs, and likewise for
        /// the vertex-array count.
        /// </summary>
        private const int kGridBuffers = 7;
        private const int kGridVertexArrays = 2;
        /// <summary>
        /// Alpha written into every wall vertex colour by RgbWithOpacity, whatever alpha
        /// ColorAtLocation returns.
        /// </summary>
        private float Opacity;
        private CMGraphicsEngine Creator;

        /// <summary>
        /// Pixel distance that CalculateDivisions aims to span with one label interval before
        /// rounding up to a preset.
        /// </summary>
        private const double CMRulerMinLabelDistance = 75.0;
        private const double CMRulerMinTickDistance = 8.0;

        /// <summary>
        /// A label interval plus candidate minor tick intervals, read up to the first 0.0 entry.
        /// </summary>
        internal struct TickLabelIntervalRec {
            public double labelInterval;
            public double[] tickIntervals;
        }

        public CMGraphicsGrid() {
            // All GL names below come from this engine, so the object is tied to it for its
            // lifetime.
            Creator = CMGraphicsEngine.BusyGraphicsEngine;
            uint[] arrayIDs = new uint[kGridVertexArrays];
            Creator.GenVertexArrays(kGridVertexArrays, arrayIDs);
            GridVertexArray = arrayIDs[0];
            GridWallVertexArray = arrayIDs[1];

            uint[] bufIDs = new uint[kGridBuffers];
            Creator.GenBuffers(kGridBuffers, bufIDs);
            OrthoGridMajorVertices = bufIDs[0];
            OrthoGridMinorVertices = bufIDs[1];
            PerspectiveGridMajorVertices = bufIDs[2];
            PerspectiveGridMinorVertices = bufIDs[3];
            PerspectiveGridWallVertices = bufIDs[4];
            PerspectiveGridWallColors = bufIDs[5];
            PerspectiveGridWallElements = bufIDs[6];
            Opacity = 0.2f;
        }

        /// <summary>
        /// Divisions come first because both grid builders read TickLabelInterval and
        /// NumMinorTicks, which CalculateDivisions rewrites.
        /// </summary>
        public void UpdateGrid(CMGraphicsEngine graphicsEngine, float maxDim) {
            CalculateDivisions(graphicsEngine);

            if (graphicsEngine.ActivePlotSpecs.UsePerspective) {
                UpdatePerspectiveGrid(graphicsEngine, maxDim);
            } else {
                UpdateOrthoGrid(graphicsEngine);
            }
        }

        private void UpdateOrthoGrid(CMGraphicsEngine graphicsEngine) {
            List<CMVector> points = new List<CMVector>();
            CMPlotSpecs plotSpecs = graphicsEngine.ActivePlotSpecs;
            float plotScale = (float)plotSpecs.Scale;
            float viewportWidth = graphicsEngine.ViewportWidth;
            float viewportHeight = graphicsEngine.ViewportHeight;
            int numMinorTicks = plotSpecs.NumMinorTicks;
            // Clip space is two units wide; in stereo-pair mode each eye gets half the width, so
            // the same pixel spacing needs twice the clip distance.
            float worldTwo = (plotSpecs.UseStereo && plotSpecs.StereoMode == CMStereoMode.kStereoModeStereoPair)
                                ? 4.0f
                                : 2.0f;
            // TickLabelInterval * Scale is the label spacing in pixels, converted to clip units;
            // for example 2 * 1.0 * 100 / 800 = 0.25.
            float x = (float)(worldTwo * plotSpecs.TickLabelInterval * plotScale / viewportWidth);
            // Matches the vertical spacing to the horizontal one in pixels; with an 800 x 600
            // view, x = 0.25 gives y ≈ 0.333.
            float y = viewportWidth / viewportHeight * x;

            x = Math.Abs(x);
            y = Math.Abs(y);

            // A zero step would never advance the loops below; returning keeps the buffers and
            // counts from the last successful update.
            if (x == 0 || y == 0) return;

            float pos;

            // Each pass adds two vertical lines mirrored about zero as GL_LINES pairs; with x =
            // 0.25, pos takes 0, 0.25, 0.5 and 0.75, giving 16 vertices. The line at zero is
            // emitted twice.
            for (pos = 0.0f; pos < 1.0; pos += x) {
                points.Add(new CMVector(pos, 1.0, 0.0));
                points.Add(new CMVector(pos, -1.0, 0.0));
                points.Add(new CMVector(-pos, 1.0, 0.0));
                points.Add(new CMVector(-pos, -1.0, 0.0));
            }
            for (pos = 0.0f; pos < 1.0; pos += y) {
                points.Add(new CMVector(1.0, pos, 0.0));
                points.Add(new CMVector(-1.0, pos, 0.0));
                points.Add(new CMVector(1.0, -pos, 0.0));
                points.Add(new CMVector(-1.0, -pos, 0.0));
            }

            // Only X and Y go to the GPU, matching the two-component position attribute used in
            // DrawOrthoGrid.
            float[] test =  points.SelectMany(p => new float[] { (float)p.X, (float)p.Y }).ToArray();

            gl.BindBuffer(gl.GL_ARRAY_BUFFER, OrthoGridMajorVertices);
            // Size is in bytes, four per float.
            gl.BufferData(gl.GL_ARRAY_BUFFER, 4 * test.Length, test, gl.GL_STATIC_DRAW);
            NumOrthoGridMajorVertices = points.Count;

            // With no minor ticks, the minor buffer and its count keep whatever the previous
            // update left.
            if (numMinorTicks > 0) {
                points.Clear();
                // Divides the major step into numMinorTicks parts; for example 0.25 / 5 = 0.05.
                x /= numMinorTicks;
                y /= numMinorTicks;

                for (pos = 0.0f; pos < 1.0; pos += x) {
                    points.Add(new CMVector(pos, 1.0, 0.0));
                    points.Add(new CMVector(pos, -1.0, 0.0));
                    points.Add(new CMVector(-pos, 1.0, 0.0));
                    points.Add(new CMVector(-pos, -1.0, 0.0));
                }
                for (pos = 0.0f; pos < 1.0; pos += y) {
                    points.Add(new CMVector(1.0, pos, 0.0));
                    points.Add(new CMVector(-1.0, pos, 0.0));
                    points.Add(new CMVector(1.0, -pos, 0.0));
                    points.Add(new CMVector(-1.0, -pos, 0.0));
                }
                float[] test1 = points.SelectMany(p => new float[] { (float)p.X, (float)p.Y }).ToArray();

                gl.BindBuffer(gl.GL_ARRAY_BUFFER, OrthoGridMinorVertices);
                gl.BufferData(gl.GL_ARRAY_BUFFER, 4 * test1.Length, test1, gl.GL_STATIC_DRAW);
                NumOrthoGridMinorVertices = points.Count;
            }
        }

        /// <summary>
        /// Vertex attribute locations the grid shaders read.
        /// </summary>
        private enum AttribIndex {
            kGraphicsAttributePosition = 0,
            kGraphicsAttributeColor = 1
        }

        /// <summary>
        /// Perspective grid: lines in model units on the plane through the plot centre, out to
        /// twice maxDim and drawn through the projection, and a room of five lit walls in clip
        /// space (back wall, floor, ceiling, left and right) behind them.
        /// </summary>
        private void UpdatePerspectiveGrid(CMGraphicsEngine graphicsEngine, float maxDim) {
            CMPlotSpecs plotSpecs = graphicsEngine.ActivePlotSpecs;
            double interval = plotSpecs.TickLabelInterval;
            // A zero or negative step or size would give no usable extent, so the last uploaded
            // perspective buffers stay in place.
            if (interval <= 0 || maxDim <= 0) return;
            // Rounds twice maxDim up to a whole number of intervals so the outermost lines land on
            // interval multiples; for maxDim 3 and interval 2, extent = ceil(3) * 2 = 6.
            double extent = Math.Ceiling(2.0 * maxDim / interval) * interval;

            float[] LinesEvery(double step) {
                List<float> lines = new List<float>();
                // The half-step slack keeps the line at +extent when repeated addition drifts just
                // past it; with extent 6 and step 2, seven positions give fourteen lines.
                for (double pos = -extent; pos <= extent + step * 0.5; pos += step) {
                    lines.AddRange(new float[] { (float)pos, (float)-extent, (float)pos, (float)extent });
                    lines.AddRange(new float[] { (float)-extent, (float)pos, (float)extent, (float)pos });
                }
                return lines.ToArray();
            }

            float[] major = LinesEvery(interval);
            gl.BindBuffer(gl.GL_ARRAY_BUFFER, PerspectiveGridMajorVertices);
            gl.BufferData(gl.GL_ARRAY_BUFFER, 4 * major.Length, major, gl.GL_STATIC_DRAW);
            // Each line takes four floats, so half the float count is the vertex count.
            NumPerspectiveGridMajorVertices = major.Length / 2;

            // An empty minor array still gets uploaded, so the minor count becomes zero rather
            // than keeping an earlier value.
            float[] minor = plotSpecs.NumMinorTicks > 0 ? LinesEvery(interval / plotSpecs.NumMinorTicks) : new float[0];
            gl.BindBuffer(gl.GL_ARRAY_BUFFER, PerspectiveGridMinorVertices);
            gl.BufferData(gl.GL_ARRAY_BUFFER, 4 * minor.Length, minor, gl.GL_STATIC_DRAW);
            NumPerspectiveGridMinorVertices = minor.Length / 2;

            // Back wall corners at half size, the other walls join them to the view's corners.
            const float b = 0.5f;
            // Five quads of four 2D corners in clip coordinates, listed in the order
            // DrawPerspectiveGrid fans them: offsets 0, 4, 8, 12 and 16.
            float[] walls = {
                -b, -b,   b, -b,   b,  b,  -b,  b,      // back
                -1, -1,   1, -1,   b, -b,  -b, -b,      // floor
                -b,  b,   b,  b,   1,  1,  -1,  1,      // ceiling
                -1, -1,  -b, -b,  -b,  b,  -1,  1,      // left
                 b, -b,   1, -1,   1,  1,   b,  b };    // right
            // One normal per wall, in the same order as the quads: back, floor, ceiling, left,
            // right.
            CMVector[] normals = { new CMVector(0, 0, 1), new CMVector(0, 1, 0), new CMVector(0, -1, 0), new CMVector(1, 0, 0), new CMVector(-1, 0, 0) };
            List<float> colors = new List<float>();
            for (int wall = 0; wall < 5; wall++) {
                for (int corner = 0; corner < 4; corner++) {
                    int i = 2 * (4 * wall + corner);
                    // The back wall is lit as if at depth -1, and the side walls at depth 0.
                    CMVector location = new CMVector(walls[i], walls[i + 1], wall == 0 ? -1.0 : 0.0);
                    // wall == 1 is the floor, which is darkened; each corner adds four floats, 80
                    // in all.
                    colors.AddRange(RgbWithOpacity(ColorAtLocation(location, plotSpecs.LightDirection1, plotSpecs.LightDirection2, normals[wall], wall == 1, plotSpecs)));
                }
            }
            float[] wallColors = colors.ToArray();
            uint[] wallElements = Enumerable.Range(0, 20).Select(i => (uint)i).ToArray();

            gl.BindBuffer(gl.GL_ARRAY_BUFFER, PerspectiveGridWallVertices);
            gl.BufferData(gl.GL_ARRAY_BUFFER, 4 * walls.Length, walls, gl.GL_STATIC_DRAW);
            gl.BindBuffer(gl.GL_ARRAY_BUFFER, PerspectiveGridWallColors);
            gl.BufferData(gl.GL_ARRAY_BUFFER, 4 * wallColors.Length, wallColors, gl.GL_STATIC_DRAW);
            gl.BindBuffer(gl.GL_ELEMENT_ARRAY_BUFFER, PerspectiveGridWallElements);
            gl.BufferData(gl.GL_ELEMENT_ARRAY_BUFFER, 4 * wallElements.Length, wallElements, gl.GL_STATIC_DRAW);
            // Unbinds the array buffer so later buffer calls cannot write into the wall colours by
            // accident.
            gl.BindBuffer(gl.GL_ARRAY_BUFFER, 0);
        }

        /// <summary>
        /// Sums one or two point-light terms, each the light's intensity times the cosine between
        /// the normal and the direction from light to location. The result is an opaque-looking
        /// grey with Opacity as alpha.
        /// </summary>
        private CMColor ColorAtLocation(CMVector location, CMVector lightDirOne, CMVector lightDirTwo, CMVector normal, bool darken, CMPlotSpecs plotSpecs) {
            CMVector dir1 = CMVectorMath.SubtractVector(location, lightDirOne);
            CMVectorMath.NormalizeInPlace(dir1);
            CMVector dir2 = CMVectorMath.SubtractVector(location, lightDirTwo);
            CMVectorMath.NormalizeInPlace(dir2);

            float intensity = (float)(plotSpecs.PointIntensity1 * CMVectorMath.Dot(dir1, normal));

            if (plotSpecs.UseSpotlight2)
                intensity += (float)(plotSpecs.PointIntensity2 * CMVectorMath.Dot(dir2, normal));

            // A lit face points back toward the light, so its dot product is negative. For
            // example, light at (0,0,1), location (0,0,-1), normal (0,0,1) gives dot -1, and
            // negation makes it +PointIntensity1.
            intensity = -intensity;
            if (darken) intensity *= 0.75f;

            return new CMColor(intensity, intensity, intensity, Opacity);
        }

        /// <summary>
        /// Takes only RGB from the colour and always writes the Opacity field as alpha.
        /// </summary>
        private IEnumerable<float> RgbWithOpacity(CMColor c) => new float[] { (float)c.Red, (float)c.Green, (float)c.Blue, Opacity };



        /// <summary>
        /// Picks the label interval so labels stand at least 75 pixels apart. It then picks the
        /// largest minor subdivision that keeps minor ticks more than 8 pixels apart, storing both
        /// in the active plot specs.
        /// </summary>
        private void CalculateDivisions(CMGraphicsEngine graphicsEngine) {
            double minimumLabelSpacing, minimumTickSpacing, idealSpacing, divisionInterval;
            int numDivisions, tickReductionIndex;

            double plotScale = graphicsEngine.ActivePlotSpecs.Scale;
            double viewportWidth = graphicsEngine.ViewportWidth;

            // The early return leaves TickLabelInterval and NumMinorTicks as they were.
            if (viewportWidth <= 0 || plotScale < 0.01) return;

            idealSpacing = 1.0 * viewportWidth / CMRulerMinLabelDistance;
            // width / idealSpacing is 75 for any positive width, so numDivisions is the 75-pixel
            // target.
            numDivisions = MathExtension.NearestInteger(1.0 * viewportWidth / idealSpacing);

            if (numDivisions <= 0) return;

            // Model units covered by 75 pixels; at scale 100 this is 0.75.
            divisionInterval = 1.0 * numDivisions / plotScale;

            int i = 0;
            // Stops at the first preset at least as large as the target, so 0.75 selects 1.0.
            // Anything above 2000 stays on the last entry.
            while (divisionInterval > CMTickPresets[i].labelInterval) {
                if (i == (CMTickPresets.Length - 1)) {
                    break;
                }
                ++i;
            }

            graphicsEngine.ActivePlotSpecs.TickLabelInterval = (float)CMTickPresets[i].labelInterval;
            // Truncates to whole pixels between labels: 1.0 * 100 = 100.
            numDivisions = (int)(graphicsEngine.ActivePlotSpecs.TickLabelInterval * plotScale);
            minimumLabelSpacing = numDivisions;
            // Dividing by 8 turns the rule "minor gap above 8 pixels" into a cap on tick count,
            // because gap = labelSpacing / d.
            minimumTickSpacing = minimumLabelSpacing / 8.0;
            tickReductionIndex = 0;
            graphicsEngine.ActivePlotSpecs.NumMinorTicks = 1;

            double d;
            // Every preset ends in 0.0, so this loop stops inside the array.
            while (CMTickPresets[i].tickIntervals[tickReductionIndex] > 0) {
                d = CMTickPresets[i].labelInterval / CMTickPresets[i].tickIntervals[tickReductionIndex];
                // Keeps the largest count under the cap. For 1.0 at 100 pixels, the cap is 12.5
                // and d takes 10, 5 and 2, so NumMinorTicks becomes 10.
                if ((d > graphicsEngine.ActivePlotSpecs.NumMinorTicks) && (d < minimumTickSpacing)) {
                    graphicsEngine.ActivePlotSpecs.NumMinorTicks = (int)d;
                }
                ++tickReductionIndex;
            }
        }

        /// <summary>
        /// Must stay sorted by increasing labelInterval for the search in CalculateDivisions, and
        /// each tickIntervals list must end in 0.0.
        /// </summary>
        private static readonly TickLabelIntervalRec[] CMTickPresets = new TickLabelIntervalRec[]
        {
            new TickLabelIntervalRec() { labelInterval=0.1, tickIntervals=new double[] {0.01, 0.02, 0.05, 0.0} },
            new TickLabelIntervalRec() { labelInterval=0.2, tickIntervals=new double[] {0.05, 0.1, 0.0, 0.0} },
            new TickLabelIntervalRec() { labelInterval=0.5, tickIntervals=new double[] {0.1, 0.25, 0.0, 0.0} },
            new TickLabelIntervalRec() { labelInterval=1.0, tickIntervals=new double[] {0.1, 0.2, 0.5, 0.0} },
            new TickLabelIntervalRec() { labelInterval=2.0, tickIntervals=new double[] {0.25, 0.5, 1.0, 0.0} },
            new TickLabelIntervalRec() { labelInterval=5.0, tickIntervals=new double[] {1.0, 0.0, 0.0, 0.0} },
            new TickLabelIntervalRec() { labelInterval=10.0, tickIntervals=new double[] {1.0, 2.0, 5.0, 0.0} },
            new TickLabelIntervalRec() { labelInterval=20.0, tickIntervals=new double[] {2.0, 5.0, 10.0, 0.0} },
            new TickLabelIntervalRec() { labelInterval=25.0, tickIntervals=new double[] {5.0, 0.0, 0.0, 0.0} },
            new TickLabelIntervalRec() { labelInterval=50.0, tickIntervals=new double[] {5.0, 10.0, 25.0, 0.0} },
            new TickLabelIntervalRec() { labelInterval=100.0, tickIntervals=new double[] {10.0, 20.0, 50.0, 0.0} },
            new TickLabelIntervalRec() { labelInterval=200.0, tickIntervals=new double[] {20.0, 50.0, 100.0, 0.0} },
            new TickLabelIntervalRec() { labelInterval=250.0, tickIntervals=new double[] {50.0, 0.0, 0.0, 0.0} },
            new TickLabelIntervalRec() { labelInterval=500.0, tickIntervals=new double[] {50.0, 100.0, 250.0, 0.0} },
            new TickLabelIntervalRec() { labelInterval=1000.0, tickIntervals=new double[] {100.0, 200.0, 500.0, 0.0} },
            new TickLabelIntervalRec() { labelInterval=2000.0, tickIntervals=new double[] {200.0, 500.0, 1000.0, 0.0} },
        };

        /// <summary>
        /// Must branch on the same flag UpdateGrid used, or it draws buffers that were never filled
        /// for this mode.
        /// </summary>
        public void DrawGrid(CMGraphicsEngine graphicsEngine) {
            if (graphicsEngine.ActivePlotSpecs.UsePerspective) {
                DrawPerspectiveGrid(graphicsEngine);
            } else {
                DrawOrthoGrid(graphicsEngine);
            }
        }

        private void DrawOrthoGrid(CMGraphicsEngine graphicsEngine) {
            // Standard alpha blending lets the grid's alpha fade the lines over the background.
            gl.Enable(gl.GL_BLEND);
            gl.BlendFunc(gl.GL_SRC_ALPHA, gl.GL_ONE_MINUS_SRC_ALPHA);

            gl.BindVertexArray(GridVertexArray);

            uint shaderProgram = graphicsEngine.SetActiveShaderProgram("gridLineShader");
            // The flat grid is in clip coordinates: an identity projection replaces whatever a
            // perspective frame left in the programme.
            gl.UniformMatrix4fv(gl.GetUniformLocation(shaderProgram, "projectionMatrix"), 1, 0, GlmNet.mat4.identity().to_array());

            int gridColorUniform = gl.GetUniformLocation(shaderProgram, "gridColor");

            CMColor bkColor = graphicsEngine.ActivePlotSpecs.BackColor;
            // A luminance weighting of the background: bright backgrounds (above 0.5) get a darker
            // grey of 0.6, and dark ones get 0.85.
            double intensity = 0.21236 * bkColor.Red + 0.7152 * bkColor.Green + 0.0722 * bkColor.Blue;
            float[] gridColor = new float[4];
            float grey;
            if (intensity > 0.5) {
                gridColor[0] = gridColor[1] = gridColor[2] = grey = 0.6f;
            } else {
                gridColor[0] = gridColor[1] = gridColor[2] = grey = 0.85f;
            }
            gridColor[3] = 0.4f;
            gl.Uniform4fv(gridColorUniform, 1, gridColor);

            gl.BindBuffer(gl.GL_ARRAY_BUFFER, OrthoGridMajorVertices);
            // The position attribute reads from whichever buffer is bound when this pointer is
            // set, so it is set again for each buffer.
            gl.VertexAttribPointer((uint)AttribIndex.kGraphicsAttributePosition, 2, gl.GL_FLOAT, false, 0, IntPtr.Zero);
            gl.EnableVertexAttribArray((uint)AttribIndex.kGraphicsAttributePosition);

            gl.DrawArrays(gl.GL_LINES, 0, NumOrthoGridMajorVertices);

            gridColor[3] = 0.2f;
            gl.Uniform4fv(gridColorUniform, 1, gridColor);

            gl.BindBuffer(gl.GL_ARRAY_BUFFER, OrthoGridMinorVertices);
            gl.VertexAttribPointer((uint)AttribIndex.kGraphicsAttributePosition, 2, gl.GL_FLOAT, false, 0, IntPtr.Zero);
            gl.EnableVertexAttribArray((uint)AttribIndex.kGraphicsAttributePosition);

            gl.DrawArrays(gl.GL_LINES, 0, NumOrthoGridMinorVertices);

            gl.Disable(gl.GL_BLEND);

            gl.BindVertexArray(0);
        }

        private void DrawPerspectiveGrid(CMGraphicsEngine graphicsEngine) {
            // Zero means UpdatePerspectiveGrid has not filled the buffers, or returned early on
            // its first run.
            if (NumPerspectiveGridMajorVertices == 0) return;

            CMPlotSpecs plotSpecs = graphicsEngine.ActivePlotSpecs;

            gl.Enable(gl.GL_BLEND);
            gl.BlendFunc(gl.GL_SRC_ALPHA, gl.GL_ONE_MINUS_SRC_ALPHA);

            gl.BindVertexArray(GridWallVertexArray);

            uint shaderProgram = graphicsEngine.SetActiveShaderProgram("gridWallShader");

            gl.BindBuffer(gl.GL_ARRAY_BUFFER, PerspectiveGridWallVertices);
            gl.VertexAttribPointer((uint)AttribIndex.kGraphicsAttributePosition, 2, gl.GL_FLOAT, false, 0, IntPtr.Zero);
            gl.EnableVertexAttribArray((uint)AttribIndex.kGraphicsAttributePosition);

            gl.BindBuffer(gl.GL_ARRAY_BUFFER, PerspectiveGridWallColors);
            gl.VertexAttribPointer((uint)AttribIndex.kGraphicsAttributeColor, 4, gl.GL_FLOAT, false, 0, IntPtr.Zero);
            gl.EnableVertexAttribArray((uint)AttribIndex.kGraphicsAttributeColor);

            gl.BindBuffer(gl.GL_ELEMENT_ARRAY_BUFFER, PerspectiveGridWallElements);
            // Walls are drawn before the lines so the lines blend on top; each fan draws one
            // four-corner quad from the walls array.
            gl.DrawArrays(gl.GL_TRIANGLE_FAN, 0, 4);
            gl.DrawArrays(gl.GL_TRIANGLE_FAN, 4, 4);
            gl.DrawArrays(gl.GL_TRIANGLE_FAN, 8, 4);
            gl.DrawArrays(gl.GL_TRIANGLE_FAN, 12, 4);
            gl.DrawArrays(gl.GL_TRIANGLE_FAN, 16, 4);

            gl.BindVertexArray(GridVertexArray);
            shaderProgram = graphicsEngine.SetActiveShaderProgram("gridLineShader");

            int mvpUniform = gl.GetUniformLocation(shaderProgram, "projectionMatrix");
            int gridColorUniform = gl.GetUniformLocation(shaderProgram, "gridColor");
            // Unlike the flat grid, these lines are in model units and need the plot's projection.
            gl.UniformMatrix4fv(mvpUniform, 1, 0, plotSpecs.ProjectionMatrix.to_array());

            CMColor bkColor = graphicsEngine.ActivePlotSpecs.BackColor;
            double intensity = 0.21236 * bkColor.Red + 0.7152 * bkColor.Green + 0.0722 * bkColor.Blue;
            float[] gridColor = new float[4];
            float grey;
            if (intensity > 0.5) {
                gridColor[0] = gridColor[1] = gridColor[2] = grey = 0.6f;
            } else {
                gridColor[0] = gridColor[1] = gridColor[2] = grey = 0.85f;
            }
            gridColor[3] = 0.2f;
            gl.Uniform4fv(gridColorUniform, 1, gridColor);

            // Minor lines go first so the brighter major lines are blended over them.
            gl.BindBuffer(gl.GL_ARRAY_BUFFER, PerspectiveGridMinorVertices);
            gl.VertexAttribPointer((uint)AttribIndex.kGraphicsAttributePosition, 2, gl.GL_FLOAT, false, 0, IntPtr.Zero);
            gl.EnableVertexAttribArray((uint)AttribIndex.kGraphicsAttributePosition);
            gl.DrawArrays(gl.GL_LINES, 0, NumPerspectiveGridMinorVertices);

            gridColor[3] = 0.4f;
            gl.Uniform4fv(gridColorUniform, 1, gridColor);

            gl.BindBuffer(gl.GL_ARRAY_BUFFER, PerspectiveGridMajorVertices);
            gl.VertexAttribPointer((uint)AttribIndex.kGraphicsAttributePosition, 2, gl.GL_FLOAT, false, 0, IntPtr.Zero);
            gl.EnableVertexAttribArray((uint)AttribIndex.kGraphicsAttributePosition);
            gl.DrawArrays(gl.GL_LINES, 0, NumPerspectiveGridMajorVertices);

            gl.BindVertexArray(0);
            gl.Disable(gl.GL_BLEND);
        }
    }
}
