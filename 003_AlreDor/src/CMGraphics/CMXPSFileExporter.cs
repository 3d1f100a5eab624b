/*
 * Draws crystal and molecule structures into a single-page XPS document by breaking atoms, bonds,
 * ellipsoids, polyhedra, vectors, labels and unit-cell edges into flat triangles, lines and text.
 * The overrides and helpers below each add primitives to AllPrimitives, and each primitive carries
 * a depth centroid. ExportStructures sorts that list by centroid z and has each primitive paint
 * itself onto one FixedPage, so shapes with larger z cover those with smaller z. The projection
 * matrix, light direction, light intensity and half vector are set at the start of
 * ExportStructures and are read later by the Draw methods and mesh helpers, so they must be set
 * before any primitive is built or drawn. A cancel command sets a flag that the export loops check
 * between structures and between primitives.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Printing;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Xps.Packaging;
using GlmNet;
using AlreDor.Model;
using AlreDor.Services;
using AlreDor.Utils;
using CMUtils;

namespace AlreDor.CMGraphics
{
    public class CMXPSFileExporter : CM3DFileExporter
    {
        #region Lighting Constants

        /// <summary>
        /// View direction used in the specular term and in the half vector; it points down negative
        /// z.
        /// </summary>
        private static readonly vec3 kEye = new vec3(0.0f, 0.0f, -1.0f);
        /// <summary>
        /// World up axis; crossing it with the light gives the rotation axis used to turn the inset
        /// sphere meshes toward the light.
        /// </summary>
        private static readonly vec3 kUp = new vec3(0.0f, 1.0f, 0.0f);
        /// <summary>
        /// A toon triangle whose local face normal has a y component above this value is drawn at
        /// half brightness.
        /// </summary>
        private static readonly float kToonShadowThreshold = 0.0f;
        private static readonly CMColor kWhiteColor = new CMColor(1.0, 1.0, 1.0, 1.0);
        /// <summary>
        /// Selects whether inset spheres are rotated using the half vector or the light direction;
        /// with false, ExportMesh uses the light direction.
        /// </summary>
        private static readonly bool kUseHalfVector = false;

        #endregion

        #region Private Primitive Classes

        /// <summary>
        /// Base for every item placed on the page: Centroid holds the depth key used for
        /// back-to-front sorting, and Draw turns the stored 3D points into page coordinates.
        /// </summary>
        private abstract class CMXPSExportPrimitive
        {
            public vec4 Centroid { get; set; }
            /// <summary>
            /// False means the stored points are already in projected space, so Draw applies only
            /// the page scale and offset.
            /// </summary>
            public bool NeedsProjection { get; set; } = true;
            public abstract void Draw(FixedPage page, Size pageSize, float scale, mat4 projectionMatrix);

            /// <summary>
            /// Limits a to the range [b, c]; for example clamp(1.3, 0, 1) gives 1 and clamp(-0.2,
            /// 0, 1) gives 0.
            /// </summary>
            public static float clamp(float a, float b, float c)
            {
                return a < b ? b : a > c ? c : a;
            }
        }

        private class CMXPSExportLine : CMXPSExportPrimitive
        {
            public vec4 PointA { get; set; }
            public vec4 PointB { get; set; }
            public CMColor LineColor { get; set; }
            public double Width { get; set; }
            public CMReflectivity Reflectivity { get; set; }

            /// <summary>
            /// Maps each endpoint into page space: project when needed, multiply by the page scale,
            /// shift so the origin lands at the page centre, then flip y because page y grows
            /// downward. With an 816 by 1056 page, scale 2 and a projected point at (0.1, 0.2), x
            /// becomes 0.2 + 408 = 408.2 and y becomes 1056 - (0.4 + 528) = 527.6.
            /// </summary>
            public override void Draw(FixedPage page, Size pageSize, float scale, mat4 projectionMatrix)
            {
                var line = new Line();
                var offset = new vec4((float)pageSize.Width / 2.0f, (float)pageSize.Height / 2.0f, 0.0f, 0.0f);
                vec4 pointA, pointB;
                if (NeedsProjection) pointA = projectionMatrix * PointA * scale; else pointA = PointA * scale;
                pointA += offset; pointA.y = (float)(pageSize.Height - pointA.y);
                if (NeedsProjection) pointB = projectionMatrix * PointB * scale; else pointB = PointB * scale;
                pointB += offset; pointB.y = (float)(pageSize.Height - pointB.y);
                line.X1 = pointA.x;
                line.Y1 = pointA.y;
                line.X2 = pointB.x;
                line.Y2 = pointB.y;
                line.StrokeThickness = Width;
                // Line colours go in as floating-point scRGB components, while triangles below are
                // converted to 8-bit sRGB bytes.
                line.Stroke = new SolidColorBrush(Color.FromScRgb((float)LineColor.Alpha, (float)LineColor.Red, (float)LineColor.Green, (float)LineColor.Blue));
                page.Children.Add(line);
            }
        }

        private class CMXPSExportTriangle : CMXPSExportPrimitive
        {
            public vec4 PointA { get; set; }
            public vec4 PointB { get; set; }
            public vec4 PointC { get; set; }
            public vec4 Normal { get; set; }
            public CMColor AtomColor { get; set; }
            public CMReflectivity Reflectivity { get; set; }
            public bool UsePhong { get; set; }

            /// <summary>
            /// Projects the three corners to page space the same way as a line, then colours the
            /// polygon either flat or with a per-face Phong model built from the static Light and
            /// LightIntensity.
            /// </summary>
            public override void Draw(FixedPage page, Size pageSize, float scale, mat4 projectionMatrix)
            {
                var poly = new Polygon();
                var offset = new vec4((float)pageSize.Width / 2.0f, (float)pageSize.Height / 2.0f, 0.0f, 0.0f);
                var pointA = projectionMatrix * PointA * scale; pointA += offset; pointA.y = (float)(pageSize.Height - pointA.y);
                var pointB = projectionMatrix * PointB * scale; pointB += offset; pointB.y = (float)(pageSize.Height - pointB.y);
                var pointC = projectionMatrix * PointC * scale; pointC += offset; pointC.y = (float)(pageSize.Height - pointC.y);
                poly.Points.Add(new Point(pointA.x, pointA.y));
                poly.Points.Add(new Point(pointB.x, pointB.y));
                poly.Points.Add(new Point(pointC.x, pointC.y));

                // Alpha is kept apart here and applied only when the brush is built.
                var color = new vec3((float)AtomColor.Red, (float)AtomColor.Green, (float)AtomColor.Blue);
                if (UsePhong)
                {
                    var ambient = color * (float)Reflectivity.Ambient;
                    var pointAv = new vec3(PointA);
                    var pointBv = new vec3(PointB);
                    var pointCv = new vec3(PointC);
                    // The face normal is rebuilt from the stored, unprojected corners, then its x
                    // and z are negated to match the sign convention used for Light.
                    var triangleNormal = glm.normalize(glm.cross(pointCv - pointBv, pointAv - pointBv));
                    triangleNormal = new vec3(-triangleNormal.x, triangleNormal.y, -triangleNormal.z);
                    var diffuseCoefficient = glm.dot(Light, triangleNormal);
                    // Reflection of the light about the normal, 2(N·L)N - L, which is dotted with
                    // the eye direction to give the specular term.
                    var temp = triangleNormal * diffuseCoefficient * 2.0f;
                    temp -= Light;
                    var frag_specular = glm.dot(temp, (kEye)); frag_specular = clamp(frag_specular, 0.0f, 1.0f);
                    var diffuse = color * clamp((float)Reflectivity.Diffuse * diffuseCoefficient, 0.0f, 1.0f);
                    // Specular strength is raised to the Focus power, so a higher Focus narrows
                    // the highlight; for example 0.9 to the power 10 gives about 0.35.
                    var specular = (float)(Reflectivity.Specular * Math.Pow(clamp(frag_specular, 0.0f, 1.0f), (float)(Reflectivity.Focus)));
                    // Ambient is not scaled by the light intensity; only the diffuse and specular
                    // parts are.
                    color = ambient + ((diffuse + new vec3(specular)) * LightIntensity);
                }
                // Clamping keeps each channel in [0, 1] so that the multiplication by 255 and the
                // byte cast below stay between 0 and 255.
                color.x = clamp(color.x, 0.0f, 1.0f);
                color.y = clamp(color.y, 0.0f, 1.0f);
                color.z = clamp(color.z, 0.0f, 1.0f);
                // The outline stroke uses the fill colour so that thin seams between neighbouring
                // triangles are covered.
                poly.StrokeThickness = 0.25f;
                poly.Stroke = new SolidColorBrush(Color.FromArgb((byte)(255 * AtomColor.Alpha), (byte)(255 * color.x), (byte)(255 * color.y), (byte)(255 * color.z)));
                poly.Fill = new SolidColorBrush(Color.FromArgb((byte)(255 * AtomColor.Alpha), (byte)(255 * color.x), (byte)(255 * color.y), (byte)(255 * color.z)));
                page.Children.Add(poly);
            }
        }

        private class CMXPSExportAtomLabel : CMXPSExportPrimitive
        {
            public string Content { get; set; }
            public vec4 PointA { get; set; }

            /// <summary>
            /// Places a bold 12-point black label at the projected anchor point and adds it to the
            /// page as an outlined text element.
            /// </summary>
            public override void Draw(FixedPage page, Size pageSize, float scale, mat4 projectionMatrix)
            {
                var offset = new vec4((float)pageSize.Width / 2.0f, (float)pageSize.Height / 2.0f, 0.0f, 0.0f);
                var pointA = projectionMatrix * PointA * scale;
                pointA += offset; pointA.y = (float)(pageSize.Height - pointA.y);
                var formattedText = new FormattedText(
                    Content,
                    CultureInfo.CurrentCulture,
                    FlowDirection.LeftToRight,
                    new Typeface("Helvetica"),
                    12,
                    new SolidColorBrush(Colors.Black));
                formattedText.SetFontWeight(FontWeights.Bold);
                page.Children.Add(new CMXPSOutlinedTextBlock(formattedText, pointA));
            }
        }

        /// <summary>
        /// Draws text as geometry, black fill with a thin white pen, so the glyphs show against
        /// dark shapes beneath them.
        /// </summary>
        private class CMXPSOutlinedTextBlock : UIElement
        {
            private static readonly SolidColorBrush FillBrush = new SolidColorBrush(Colors.Black);
            private static readonly Pen StrokePen = new Pen(new SolidColorBrush(Colors.White), 0.75);

            private FormattedText Content;
            private Geometry textGeometry;
            private vec4 PointA;

            public CMXPSOutlinedTextBlock(FormattedText content, vec4 location)
            {
                Content = content;
                PointA = location;
                // The page position is built into the geometry here, so OnRender draws in the
                // element's own coordinates with no extra transform.
                textGeometry = Content.BuildGeometry(new Point(PointA.x, PointA.y));
            }

            protected override void OnRender(DrawingContext drawingContext)
            {
                drawingContext.DrawGeometry(FillBrush, StrokePen, textGeometry);
            }
        }

        #endregion

        #region Private Members

        /// <summary>
        /// Collects every primitive for one export call; it is emptied on cancel and replaced with
        /// a new list after the file is written.
        /// </summary>
        private List<CMXPSExportPrimitive> AllPrimitives = new List<CMXPSExportPrimitive>();
        /// <summary>
        /// Average of the light and eye directions; it is not normalized, so its length can be
        /// below 1.
        /// </summary>
        private static vec3 HalfVec;
        /// <summary>
        /// Tessellation level used for bond outline steps, ellipsoid meshes and cutouts; reset to
        /// 96 at the start of each export.
        /// </summary>
        private int detailLevel = 96;
        /// <summary>
        /// Static so that the nested triangle class can read it in Draw; it holds the value from
        /// the most recent ExportStructures call on any instance.
        /// </summary>
        private static vec3 Light;
        private static float LightIntensity;
        /// <summary>
        /// Template meshes built once in the constructor and reused for every atom, bond, cell edge
        /// and vector, each placed by its own transform.
        /// </summary>
        private CM3DMeshForExport AtomMesh;
        private CM3DMeshForExport AtomOutlineMesh;
        private CM3DMeshForExport VacancyMesh;
        private CM3DMeshForExport VacancyOutlineMesh;
        private CM3DMeshForExport BondMesh;
        private CM3DMeshForExport BondOutlineMesh;
        private CM3DMeshForExport UnitCellSegmentMesh;
        private CM3DMeshForExport VectorConeMesh;
        /// <summary>
        /// Bond radii for the structure currently being exported, recomputed at the top of each
        /// pass of the structure loop.
        /// </summary>
        private double thinBondRadius;
        private double standardBondRadius;
        /// <summary>
        /// Projected length of one model unit, used to turn bond radii into outline offsets in
        /// projected space.
        /// </summary>
        private double radiusScale;
        private mat4 projectionMatrix;
        private readonly CMColor kBlackColor = new CMColor(0, 0, 0, 255);
        /// <summary>
        /// Page size in XPS units, set in ExportStructures before the background is drawn.
        /// </summary>
        private Size PageSize;
        private bool ExportCancelled = false;

        #endregion

        #region Command Manager

        /// <summary>
        /// Bound to the progress display; running it sets ExportCancelled, which the export loops
        /// check.
        /// </summary>
        public ICommand CancelCommand { get; }

        #endregion

        #region Constructors

        /// <summary>
        /// All shared meshes are generated here once, so building an exporter is costly but each
        /// export reuses them.
        /// </summary>
        public CMXPSFileExporter()
        {
            AtomMesh = GenerateAtomMesh();
            AtomOutlineMesh = GenerateAtomOutlineMesh();
            VacancyMesh = GenerateVacancyMesh();
            VacancyOutlineMesh = GenerateVacancyOutlineMesh();
            BondMesh = GenerateBondMesh();
            BondOutlineMesh = GenerateBondOutlineMeshAtDetail(detailLevel);
            UnitCellSegmentMesh = GenerateMeshForUnitCellSegment();
            VectorConeMesh = GenerateVectorConeMesh(32);
            CancelCommand = new Prism.Commands.DelegateCommand(() => ExportCancelled = true);
        }

        #endregion

        #region Super

        /// <summary>
        /// The base signature lacks a page size and a progress service, so this exporter rejects
        /// it; callers must use the overload below.
        /// </summary>
        public override void ExportStructures(IEnumerable<CMStructure> structures, string fileName, string version, CMPlotSpecs plotSpecs)
        {
            throw new NotSupportedException("XPS export requires a page scale and a progress service.");
        }

        #endregion

        #region Export Method

        /// <summary>
        /// Exports all structures into one XPS page at fileName. Runs in order: build the
        /// projection and lighting, gather primitives for each structure, sort them by depth, paint
        /// the background, draw each primitive onto the page, and write the page.
        /// </summary>
        public void ExportStructures(IEnumerable<CMStructure> structures, string fileName, CMPlotSpecs plotSpecs, Size scale, bool transparentBackground, IProgressBarService progress)
        {
            ExportCancelled = false;
            detailLevel = 96;
            // The view box half-width is 2 / Scale, so a Scale of 4 gives a box from -0.5 to 0.5
            // on both axes, with near and far planes at 1 and 1000.
            float width = 2.0f / (float)plotSpecs.Scale;
            float height = 2.0f / (float)plotSpecs.Scale;
            if (plotSpecs.UsePerspective)
            {
                projectionMatrix = glm.frustum(-width, width, -height, height, 1.0f, 1000.0f);
            }
            else
            {
                projectionMatrix = glm.ortho(-width, width, -height, height, 1.0f, 1000.0f);
            }
            // The x and z of the light direction are negated to match the sign flip applied to
            // face normals in the triangle Draw.
            Light = new vec3(-(float)plotSpecs.LightDirection1.X, (float)plotSpecs.LightDirection1.Y, -(float)plotSpecs.LightDirection1.Z);
            Light = glm.normalize(Light);
            LightIntensity = (float)plotSpecs.PointIntensity1;
            // HalfVec is taken from the normalized light, so it must follow the normalize on the
            // line above.
            HalfVec = Light + kEye;
            HalfVec /= 2.0f;

            var w = structures.Count();
            var x = 0;
            progress.Show("Drawing structures", CancelCommand, w);

            foreach (var structure in structures)
            {
                progress.Show(string.Format(CultureInfo.InvariantCulture, "Drawing structure {0} of {1}", x++, w));
                // Stick models size bonds by the stick fraction and other models by the bond
                // fraction, both relative to the smallest ball radius.
                if (structure.ModelType == CMModelType.kModelTypeStick)
                    standardBondRadius = structure.MinBallRadius * structure.StickRadiusFrac;
                else
                    standardBondRadius = structure.MinBallRadius * structure.BondRadiusFrac;
                thinBondRadius = standardBondRadius * structure.ThinBondRadiusFrac;
                // Calculate the screen-space distance between the centre of the model and a unit vector, to stop outlines etc from being too thick
                var testPositionA = new vec4(1, 0, 0, 1);
                var testPositionB = new vec4(0, 0, 0, 1);
                testPositionA = projectionMatrix * testPositionA;
                testPositionB = projectionMatrix * testPositionB;
                // For both ortho and frustum this works out to the projection's x scale, 2 / (2 *
                // width); for example Scale 1 gives width 2 and radiusScale 0.5.
                radiusScale = glm.length(testPositionA - testPositionB);

                // The order of these calls sets the order in which primitives enter the list, and
                // the stable sort below keeps that order for primitives with equal depth.
                ExportAtomsInStructure(structure);
                ExportAtomLabelsInStructure(structure);
                ExportBondsInStructure(structure);
                ExportEllipsoidsForStructure(structure);
                ExportPolyhedraInStructure(structure);
                ExportVectorsForStructure(structure);
                // Only crystals have a unit cell, so molecules skip this step.
                if (!structure.IsMolecule) { ExportUnitCellForCrystal(structure as CMCrystal); }
                // Cancellation is checked only after a whole structure is added; the gathered
                // primitives are dropped before returning.
                if (ExportCancelled) { AllPrimitives.Clear(); return; }
            }

            // OrderBy is a stable ascending sort, so primitives with smaller z are painted first
            // and later ones cover them; items with equal z, such as a bond's paired outline
            // lines, keep their insertion order.
            var sortedPrimitives = AllPrimitives.OrderBy(p => p.Centroid.z);
            var f = new FixedPage();
            f.Arrange(new Rect(-1, -1, 2, 2));
            f.UpdateLayout();
            // 816 by 1056 units is 8.5 by 11 inches at 96 units per inch; every Draw call centres
            // its output on this size.
            PageSize = new Size(816 /*8.5in Xps land*/, 1056 /*11in XPS land*/);
            // The background is painted before any primitive, so its brush or polygons sit under
            // everything else on the page.
            if (!transparentBackground)
            {
                ExportBackground(f, plotSpecs);
            }

            using (var xdoc = new XpsDocument(fileName, System.IO.FileAccess.ReadWrite))
            {
                var writer = XpsDocument.CreateXpsDocumentWriter(xdoc);
                var printTicket = new PrintTicket();
                // The print ticket asks for a borderless A4 page, although the drawing area is
                // sized as 8.5 by 11 inches.
                printTicket.PageBorderless = PageBorderless.Borderless;
                printTicket.PageMediaSize = new PageMediaSize(PageMediaSizeName.ISOA4);
                f.UpdateLayout();
                Logger.Instance.InfoFormat("Outputting {0} primitives to the XPS document", AllPrimitives.Count);
                var count = sortedPrimitives.Count();
                var i = 0;
                progress.Show("Exporting primitives", CancelCommand, count);
                foreach (var p in sortedPrimitives)
                {
                    progress.Show(string.Format(CultureInfo.InvariantCulture, "Exporting primitive {0} of {1}", i++, count), null, count);
                    progress.IncrementProgress(count);
                    // The scale maps the requested output width onto the 816-unit page width; a
                    // requested width of 408 gives a factor of 2.
                    p.Draw(f, PageSize, (float)(816 / scale.Width), projectionMatrix);
                    // Cancelling here returns before the page is written, so nothing drawn is
                    // saved.
                    if (ExportCancelled) { AllPrimitives.Clear(); return; }
                }
                progress.Show("Writing file " + fileName);
                // The whole picture goes out as a single fixed page.
                writer.Write(f, printTicket);
                f.Children.Clear();
                f = null;
                writer = null;
                printTicket = null;
                AllPrimitives = new List<CMXPSExportPrimitive>();
                sortedPrimitives = null;
            }
        }

        /// <summary>
        /// Sets the page background either as a brush on the page itself or, for the square style,
        /// as four gradient-filled polygons added as the first children. Reads PageSize, so it must
        /// run after that is set.
        /// </summary>
        private void ExportBackground(FixedPage page, CMPlotSpecs plotSpecs)
        {
            if (plotSpecs.UseBackGradient)
            {
                var startColor = plotSpecs.BackGradient.StartColor;
                var stopColor = plotSpecs.BackGradient.StopColor;
                var startColorMedia = Color.FromRgb((byte)(startColor.Red * 255), (byte)(startColor.Green * 255), (byte)(startColor.Blue * 255));
                var stopColorMedia = Color.FromRgb((byte)(stopColor.Red * 255), (byte)(stopColor.Green * 255), (byte)(stopColor.Blue * 255));
                var centerLoc = new Point(PageSize.Width / 2, PageSize.Height / 2);
                // The angle of the page diagonal; for 816 by 1056 it is atan(1056 / 816), about
                // 52.3 degrees, and it decides which page edge the linear gradient starts from.
                var maxAngle = Math.Atan(PageSize.Height / PageSize.Width);
                var grad = plotSpecs.BackGradient;
                
                switch (plotSpecs.BackGradient.Style)
                {
                    case CMGradientStyle.kGradientStyleNone:
                        page.Background = new SolidColorBrush(Color.FromRgb((byte)(plotSpecs.BackColor.Red * 255), (byte)(plotSpecs.BackColor.Green * 255), (byte)(plotSpecs.BackColor.Blue * 255)));
                        break;
                    case CMGradientStyle.kGradientStyleRadial:
                        var rg = new RadialGradientBrush(startColorMedia, stopColorMedia);
                        // Since radial gradients can't be scaled based off the angle, we have to scale RadiusX or RadiusY based on the page's aspect ratio
                        if (PageSize.Width > PageSize.Height)
                        {
                            // Radii are relative to the page, so shrinking one axis by the aspect
                            // ratio gives a circle; for 816 by 1056 the else branch sets RadiusY
                            // to 0.5 * 816 / 1056, about 0.386.
                            rg.RadiusX = 0.5 * (PageSize.Height / PageSize.Width);
                        }
                        else
                        {
                            rg.RadiusY = 0.5 * (PageSize.Width / PageSize.Height);
                        }
                        page.Background = rg;
                        break;
                    case CMGradientStyle.kGradientStyleLinear:
                        Point edge;
                        // Angles steeper than the page diagonal start the gradient on the left
                        // edge; smaller angles start it on the bottom edge.
                        if (maxAngle < CMMath.DegToRad * grad.Angle)
                        {
                            edge = new Point(0, PageSize.Height - ((PageSize.Height / 2f) * Math.Sin(CMMath.DegToRad * grad.Angle)));
                        }
                        else
                        {
                            edge = new Point((PageSize.Width / 2) + ((PageSize.Width / 2) * Math.Sin(CMMath.DegToRad * grad.Angle)), PageSize.Height);
                        }
                        // The second endpoint mirrors the first through the page centre.
                        var edge2 = new Point(PageSize.Width - edge.X, PageSize.Height - edge.Y);
                        // Both endpoints are scaled about the centre by grad.Scale, have y
                        // flipped, and are divided by the page size to get relative brush
                        // coordinates. For angle 0 and scale 1, edge (408, 1056) becomes (0.5, 0)
                        // and edge2 (408, 0) becomes (0.5, 1), giving a top-to-bottom gradient.
                        edge2 = new Point((centerLoc.X + (edge2.X - centerLoc.X) * grad.Scale) / PageSize.Width, (centerLoc.Y - (edge2.Y - centerLoc.Y) * grad.Scale) / PageSize.Height);
                        edge = new Point((centerLoc.X + (edge.X - centerLoc.X) * grad.Scale) / PageSize.Width, (centerLoc.Y - (edge.Y - centerLoc.Y) * grad.Scale) / PageSize.Height);
                        page.Background = new LinearGradientBrush(startColorMedia, stopColorMedia, edge, edge2);
                        break;
                    case CMGradientStyle.kGradientStyleBand:
                        var gradStops = new GradientStop[3];
                        Point movePoint;
                        Point centerPoint;
                        Point backMovePoint;
                        double ratio = PageSize.Height / PageSize.Width;
                        // The start point follows the angle on a unit circle, with y stretched by
                        // the height-to-width ratio; the end point mirrors it across the brush
                        // centre.
                        movePoint = new Point(Math.Cos(CMMath.DegToRad * grad.Angle), ratio * Math.Sin(CMMath.DegToRad * grad.Angle));
                        centerPoint = new Point(0.5, 0.5);
                        backMovePoint = new Point(1 - movePoint.X, 1 - movePoint.Y);
                        // The start colour forms a band at 0.5 that fades to the stop colour on
                        // both sides; a Scale of 0.4 puts the stops at 0.3, 0.5 and 0.7.
                        gradStops[0] = new GradientStop(stopColorMedia, 0.5 - 0.5 * grad.Scale);
                        gradStops[1] = new GradientStop(startColorMedia, 0.5);
                        gradStops[2] = new GradientStop(stopColorMedia, 0.5 + 0.5 * grad.Scale);

                        // The 45 passed here only sets the brush's first start and end points; the
                        // two assignments below replace them.
                        var lg = new LinearGradientBrush(new GradientStopCollection(gradStops), 45);
                        lg.StartPoint = movePoint;
                        lg.EndPoint = backMovePoint;
                        page.Background = lg;
                        break;
                    case CMGradientStyle.kGradientStyleSquare:
                        double height = PageSize.Height / 2;
                        double width = PageSize.Width / 2;
                        // Half the page diagonal, about 667.3 for 816 by 1056, so points at this
                        // distance from the centre always lie at or beyond a page corner.
                        var diagonal = Math.Sqrt(width * width + height * height);
                        double ratio2 = PageSize.Height / PageSize.Width;

                        var tr = new Point(PageSize.Width, 0);
                        var tl = new Point(0, 0);
                        var br = new Point(PageSize.Width, PageSize.Height);
                        var bl = new Point(0, PageSize.Height);
                        // Limits set one unit inside the page: row 0 holds the low x and y limits,
                        // row 1 the high ones (815 and 1055 for this page).
                        double[,] clampPoints = {
                            {1, 1},
                            {PageSize.Width - 1, PageSize.Height - 1},
                        };

                        // Each quadrant is a wedge from the centre out to two points 90 degrees
                        // apart on the half-diagonal circle, with page corners added between them
                        // based on where those points fall.
                        var enddpoint1 = new Point(width + diagonal * Math.Cos((CMMath.DegToRad * grad.Angle)), height + diagonal * Math.Sin((CMMath.DegToRad * grad.Angle)));
                        var endpoint2 = new Point(width + diagonal * Math.Cos((CMMath.DegToRad * (grad.Angle + 90))), height + diagonal * Math.Sin((CMMath.DegToRad * (grad.Angle + 90))));

                        var poly = new Polygon();

                        poly.Points.Add(new Point(centerLoc.X, centerLoc.Y));
                        poly.Points.Add(new Point(enddpoint1.X, enddpoint1.Y));
                        // A corner is inserted only when an endpoint lies near a given edge, so
                        // that the wedge follows the page boundary rather than cutting across it.
                        if (enddpoint1.X < PageSize.Width && enddpoint1.Y < 1)
                        {
                            poly.Points.Add(tr);
                        }
                        else if (enddpoint1.Y >= height)
                        {
                            poly.Points.Add(br);
                        }
                        if (endpoint2.X > width)
                        {
                            poly.Points.Add(br);
                        }
                        else if (endpoint2.X < 1 && endpoint2.Y < PageSize.Height)
                        {
                            poly.Points.Add(bl);
                        }
                        poly.Points.Add(new Point(endpoint2.X, endpoint2.Y));

                        // The fill runs from the centre toward the wedge's middle direction, 45
                        // degrees past its first edge, in absolute page units, so the start colour
                        // sits at the centre and the stop colour at the corner.
                        var outerPoint = new Point(width + diagonal * Math.Cos((CMMath.DegToRad * (grad.Angle + 45))), height + diagonal * Math.Sin((CMMath.DegToRad * (grad.Angle + 45))));
                        var lgb = new LinearGradientBrush(startColorMedia, stopColorMedia, centerLoc, outerPoint);
                        lgb.MappingMode = BrushMappingMode.Absolute;
                        poly.Fill = lgb;
                        page.Children.Add(poly);

                        // The second wedge covers angle + 90 to angle + 180, with its gradient
                        // pointed at angle + 135.
                        enddpoint1 = new Point(width + diagonal * Math.Cos((CMMath.DegToRad * (grad.Angle + 90))), height + diagonal * Math.Sin((CMMath.DegToRad * (grad.Angle + 90))));
                        endpoint2 = new Point(width + diagonal * Math.Cos((CMMath.DegToRad * (grad.Angle + 180))), height + diagonal * Math.Sin((CMMath.DegToRad * (grad.Angle + 180))));

                        var poly2 = new Polygon();
                        poly2.Points.Add(new Point(centerLoc.X, centerLoc.Y));
                        poly2.Points.Add(new Point(enddpoint1.X, enddpoint1.Y));

                        if (enddpoint1.X < width && enddpoint1.Y > clampPoints[1, 1])
                        {
                            poly2.Points.Add(bl);
                        }
                        else if (enddpoint1.X > clampPoints[1, 0])
                        {
                            poly2.Points.Add(br);
                        }

                        if (endpoint2.Y > height && endpoint2.X < 1)
                        {
                            poly2.Points.Add(bl);
                        }
                        else if (enddpoint1.Y < 1)
                        {
                            poly2.Points.Add(tl);
                        }

                        poly2.Points.Add(new Point(endpoint2.X, endpoint2.Y));

                        outerPoint = new Point(width + diagonal * Math.Cos((CMMath.DegToRad * (grad.Angle + 135))), height + diagonal * Math.Sin((CMMath.DegToRad * (grad.Angle + 135))));
                        var lgb2 = new LinearGradientBrush(startColorMedia, stopColorMedia, centerLoc, outerPoint);
                        lgb2.MappingMode = BrushMappingMode.Absolute;
                        poly2.Fill = lgb2;
                        page.Children.Add(poly2);

                        // The third wedge covers angle + 180 to angle + 270, with its gradient
                        // pointed at angle + 225.
                        enddpoint1 = new Point(width + diagonal * Math.Cos((CMMath.DegToRad * (grad.Angle + 180))), height + diagonal * Math.Sin((CMMath.DegToRad * (grad.Angle + 180))));
                        endpoint2 = new Point(width + diagonal * Math.Cos((CMMath.DegToRad * (grad.Angle + 270))), height + diagonal * Math.Sin((CMMath.DegToRad * (grad.Angle + 270))));

                        var poly3 = new Polygon();
                        poly3.Points.Add(new Point(centerLoc.X, centerLoc.Y));
                        poly3.Points.Add(new Point(enddpoint1.X, enddpoint1.Y));

                        if (enddpoint1.Y > clampPoints[1, 1])
                        {
                            poly3.Points.Add(bl);
                        }
                        else if (enddpoint1.Y < width)
                        {
                            poly3.Points.Add(tl);
                        }

                        if (endpoint2.X < width)
                        {
                            poly3.Points.Add(tl);
                        }
                        else if (endpoint2.X > clampPoints[1, 0])
                        {
                            poly3.Points.Add(tr);
                        }
                        poly3.Points.Add(new Point(endpoint2.X, endpoint2.Y));


                        outerPoint = new Point(width + diagonal * Math.Cos((CMMath.DegToRad * (grad.Angle + 225))), height + diagonal * Math.Sin((CMMath.DegToRad * (grad.Angle + 225))));
                        var lgb3 = new LinearGradientBrush(startColorMedia, stopColorMedia, centerLoc, outerPoint);
                        lgb3.MappingMode = BrushMappingMode.Absolute;
                        poly3.Fill = lgb3;
                        page.Children.Add(poly3);


                        // The fourth wedge closes the circle from angle + 270 back to the angle,
                        // with its gradient pointed at angle - 45.
                        enddpoint1 = new Point(width + diagonal * Math.Cos((CMMath.DegToRad * (grad.Angle + 270))), height + diagonal * Math.Sin((CMMath.DegToRad * (grad.Angle + 270))));
                        endpoint2 = new Point(width + diagonal * Math.Cos((CMMath.DegToRad * (grad.Angle))), height + diagonal * Math.Sin((CMMath.DegToRad * (grad.Angle))));

                        var poly4 = new Polygon();
                        poly4.Points.Add(new Point(width, height));
                        poly4.Points.Add(new Point(enddpoint1.X, enddpoint1.Y));

                        if (enddpoint1.X < 1)
                        {
                            poly4.Points.Add(tl);
                        }
                        else if (enddpoint1.X > width)
                        {
                            poly4.Points.Add(tr);
                        }

                        if (endpoint2.Y < height)
                        {
                            poly4.Points.Add(tr);
                        }
                        else if (endpoint2.Y > clampPoints[1, 1])
                        {
                            poly4.Points.Add(br);
                        }

                        poly4.Points.Add(new Point(endpoint2.X, endpoint2.Y));


                        outerPoint = new Point(width + diagonal * Math.Cos((CMMath.DegToRad * (grad.Angle - 45))), height + diagonal * Math.Sin((CMMath.DegToRad * (grad.Angle - 45))));
                        var lgb4 = new LinearGradientBrush(startColorMedia, stopColorMedia, centerLoc, outerPoint);
                        lgb4.MappingMode = BrushMappingMode.Absolute;
                        poly4.Fill = lgb4;
                        page.Children.Add(poly4);
                        break;
                }
            }
            else
            {
                page.Background = new SolidColorBrush(Color.FromRgb((byte)(plotSpecs.BackColor.Red * 255), (byte)(plotSpecs.BackColor.Green * 255), (byte)(plotSpecs.BackColor.Blue * 255)));
            }
        }

        /// <summary>
        /// Adds one label primitive for a visible atom that has a label; its position is given
        /// relative to the plot centre, like the atom meshes.
        /// </summary>
        protected override void ExportAtomLabel(CMAtom atom, CMStructure structure)
        {
            var label = atom.LabelForAtomOrSite();
            if (!atom.Visible || label == null) return;
            var primitive = new CMXPSExportAtomLabel();
            primitive.Content = label;
            var multiplier = CMGraphicsAtomsManager.GetPositionForAtomLabel(structure.AtomLabelPosition);
            // The anchor is offset from the atom centre by half the radius times the position
            // multiplier in x and y, and moved forward by a full radius in z so it sorts later
            // than triangles nearer the atom's centre.
            var pointA = new vec4((float)(atom.OrthoCoordinates.X - structure.PlotCentre.X + atom.Radius * multiplier.x * 0.5),
                (float)(atom.OrthoCoordinates.Y - structure.PlotCentre.Y + atom.Radius * multiplier.y * 0.5),
                (float)(atom.OrthoCoordinates.Z - structure.PlotCentre.Z + atom.Radius),
                1.0f);
            primitive.PointA = pointA;
            primitive.Centroid = pointA;
            AllPrimitives.Add(primitive);
        }

        /// <summary>
        /// Even-numbered segments take the first atom's or first bond colour and odd-numbered
        /// segments the second, unless the bond uses one colour throughout.
        /// </summary>
        protected override void ExportBondSegment(CMBond bond, mat4 transformationMatrix, CMStructure structure, int segment)
        {
            CMColor color;
            if (BondUsesOneColor(bond))
                color = bond.Color1;
            else if (BondUsesAtomColors(bond))
                color = (segment % 2 == 0) ? bond.Atom1.Color : bond.Atom2.Color;
            else
                color = (segment % 2 == 0) ? bond.Color1 : bond.Color2;

            // A null reflectivity routes the mesh to flat triangles, so plain bond styles get no
            // lighting.
            ExportMesh(BondMesh, transformationMatrix, color, CMGraphicsBondsManager.IsBondStylePlain(bond.Style) ? null : structure.BondReflectivity);
            if (CMGraphicsBondsManager.DoesBondStyleHaveOutlines(bond.Style))
            {
                ExportOutlinesForBond(bond, structure, transformationMatrix);
            }
        }

        /// <summary>
        /// Draws the outline ring mesh in black, then draws two rows of silhouette lines along both
        /// sides of the bond in projected space, offset from the axis by the projected bond radius.
        /// </summary>
        private void ExportOutlinesForBond(CMBond bond, CMStructure structure, mat4 transformationMatrix)
        {
            ExportLineMesh(BondOutlineMesh, BondOutlineMesh, transformationMatrix, kBlackColor, false, (float)structure.AtomBondLineWidth);

            // Rather than rotate the bond to vertical and back again for the time it takes to export the vertical black outline lines, calculate
            // the top and bottom of the bond, transform them to screen space, calculate the vector between them, so we get the correct
            // outlines each time around
            var bondLocTop = new vec4(0.0f, 1.0f, 0.0f, 1.0f);
            var bondLocBottom = new vec4(0.0f, -1.0f, 0.0f, 1.0f);
            // The bond mesh runs from y = -1 to y = 1, so these two points become the bond's ends
            // in model space under the segment transform.
            bondLocTop = transformationMatrix * bondLocTop;
            bondLocBottom = transformationMatrix * bondLocBottom;
            var bondLocTopPoint = bondLocBottom - bondLocTop;
            // Model-space step along the bond; it gives each outline line a depth centroid
            // matching its position, so it sorts among nearby bond triangles.
            bondLocTopPoint /= detailLevel;
            var interpolatedPoint = bondLocTop;

            // From here the ends are in projected space, which is why the lines below are marked
            // as needing no projection.
            bondLocTop = projectionMatrix * bondLocTop;
            bondLocBottom = projectionMatrix * bondLocBottom;

            var midPoint = bondLocTop + bondLocBottom;
            midPoint /= 2.0f;

            // Calculate the ortho vector from the mid point of the bond to the edge, since the projection matrix will change it upon drawing
            var temp = bondLocBottom - bondLocTop;
            // Turning the projected bond direction (dx, dy) by 90 degrees gives (dy, -dx), the
            // sideways direction toward the bond's edge.
            var bondOrtho = new vec3(temp.y, -temp.x, 0.0f);
            bondOrtho = glm.normalize(bondOrtho);
            var radius = CMGraphicsBondsManager.IsBondStyleThin(bond.Style) ? thinBondRadius : standardBondRadius;
            radius *= radiusScale;
            // Offset the outline so it doesn't collide with the insides, because xps doesn't do polygon offset things, manually bumping up the radius a bit
            radius++;
            // For example a radius of 0.2 with radiusScale 0.5 gives 0.1, plus the one-unit bump
            // gives an offset of 1.1.
            bondOrtho = (float)radius * bondOrtho;

            vec4 leftPoint = new vec4(), rightPoint = new vec4();

            // Screen-space step along the bond for each detail level
            temp /= detailLevel;

            // Iterate along the backbone of the bond, drawing the vertical lines, as this is what provides the outline for a given view, any other
            // combination of lines would be redundant
            for (var i = 0; i < detailLevel; i++)
            {
                // Line i runs from the top end to the i-th step along the bond, so with 96 steps
                // each side gets 96 overlapping lines, the longest reaching 95/96 of the way
                // along.
                leftPoint = new vec4(bondLocTop.x + bondOrtho.x, bondLocTop.y + bondOrtho.y, bondLocTop.z, 1.0f);
                rightPoint = new vec4(bondLocTop.x + bondOrtho.x + (temp.x * i), bondLocTop.y + bondOrtho.y + (temp.y * i), bondLocTop.z + (temp.z * i), 1.0f);
                var line = new CMXPSExportLine();
                line.PointA = leftPoint;
                line.PointB = rightPoint;
                line.Centroid = interpolatedPoint + i * bondLocTopPoint;
                line.LineColor = kBlackColor;
                line.Width = (float)structure.AtomBondLineWidth;
                line.NeedsProjection = false;
                AllPrimitives.Add(line);

                // The second line runs along the opposite side, offset by the negated ortho
                // vector.
                rightPoint = new vec4(bondLocTop.x - bondOrtho.x, bondLocTop.y - bondOrtho.y, bondLocTop.z, 1.0f);
                leftPoint = new vec4(bondLocTop.x - bondOrtho.x + (temp.x * i), bondLocTop.y - bondOrtho.y + (temp.y * i), bondLocTop.z - (temp.z * i), 1.0f);
                var line2 = new CMXPSExportLine();
                line2.PointA = rightPoint;
                line2.PointB = leftPoint;
                line2.Centroid = interpolatedPoint + i * bondLocTopPoint;
                line2.LineColor = kBlackColor;
                line2.Width = (float)structure.AtomBondLineWidth;
                line2.NeedsProjection = false;
                AllPrimitives.Add(line2);
            }
        }

        /// <summary>
        /// Builds the ellipsoid mesh at the current detail level, places it at the atom relative to
        /// the plot centre, then adds cutout, equator and outline lines according to the ellipsoid
        /// style.
        /// </summary>
        protected override void ExportEllipsoid(CMAtom atom, CMStructure structure)
        {
            var ellipsoidMesh = GenerateEllipsoidMesh(atom, structure, detailLevel);
            var ellipsoidCutout = CMGraphicsAtomsManager.DoesEllipsoidStyleHaveCutout(atom.EllipsoidStyle) ? GenerateEllipsoidCutoutMeshForAtom(atom, structure, detailLevel, ellipsoidMesh) : null;
            var location = atom.OrthoCoordinates;
            location = CMVectorMath.SubtractVector(location, structure.PlotCentre);
            var transform = glm.translate(mat4.identity(), new vec3((float)location.X, (float)location.Y, (float)location.Z));
            var outlineColor = new CMColor(0, 0, 0, 1);

            if (CMGraphicsAtomsManager.IsEllipsoidStyleHollow(atom.EllipsoidStyle))
            {
                // Hollow ellipsoids are filled with the background colour through the z-compressed
                // mesh, so the outline lines drawn later on the full-size surface sort in front of
                // the fill.
                ExportCompressedFlatShadedMesh(ellipsoidMesh, transform, structure.PlotSpecs.BackColor);
                outlineColor = atom.Color;
                if (ellipsoidCutout != null)
                {
                    ExportCompressedFlatShadedMesh(ellipsoidCutout, transform, structure.PlotSpecs.BackColor);
                    var ellipsoidCutoutLines = GenerateEllipsoidCutoutLines(atom, structure);
                    ExportLineMesh(ellipsoidCutoutLines, ellipsoidCutoutLines, transform, outlineColor, false, (float)structure.AtomBondLineWidth);
                }
            }
            else
            {
                ExportMesh(ellipsoidMesh, transform, atom.Color, structure.AtomReflectivity);
                if (ellipsoidCutout != null)
                {
                    // The cutout colour is halfway between the atom colour and white; red (1, 0,
                    // 0) becomes (1, 0.5, 0.5).
                    var cutoutDrawColor = new CMColor((atom.Color.Red * 0.5) + 0.5, (atom.Color.Green * 0.5) + 0.5, (atom.Color.Blue * 0.5) + 0.5, 1.0);
                    ExportMesh(ellipsoidCutout, transform, cutoutDrawColor, structure.AtomReflectivity);
                }
                var temp = atom.Color.Red + atom.Color.Green + atom.Color.Blue;
                // Bright colours, with channels summing above 1.5, get a dark outline at a quarter
                // of the colour; others get a light one, so (0.2, 0.3, 0.4) gives (0.8, 0.825,
                // 0.85).
                outlineColor = temp > 1.5 ? new CMColor(0.25 * atom.Color.Red, 0.25 * atom.Color.Green, 0.25 * atom.Color.Blue, 1.0) : new CMColor(0.75 + (0.25 * atom.Color.Red), 0.75 + (0.25 * atom.Color.Green), 0.75 + (0.25 * atom.Color.Blue), 1.0);
            }

            if (CMGraphicsAtomsManager.DoesEllipsoidStyleHaveEquators(atom.EllipsoidStyle))
            {
                var equatorLines = GenerateEllipsoidEquatorLinesForAtom(atom, structure, detailLevel);
                ExportLineMesh(equatorLines, equatorLines, transform, outlineColor, false, (float)structure.AtomBondLineWidth);
            }

            if (CMGraphicsAtomsManager.DoesEllipsoidStyleHaveOutline(atom.EllipsoidStyle))
            {
                var outline = GenerateEllipsoidOutline2ForAtom(atom, structure, detailLevel);
                ExportLineMesh(outline, outline, transform, outlineColor, false, (float)structure.AtomBondLineWidth);
            }
        }

        /// <summary>
        /// Fills the polyhedron with Phong-lit triangles at its host atom, then draws an optional
        /// frame whose colour depends on the frame style.
        /// </summary>
        protected override void ExportPolyhedron(CMPolyhedron poly, CMStructure structure)
        {
            var polyMesh = GenerateMeshForPoly(poly, structure);
            var transform = glm.translate(mat4.identity(), new vec3((float)(poly.HostAtom.OrthoCoordinates.X - structure.PlotCentre.X), (float)(poly.HostAtom.OrthoCoordinates.Y - structure.PlotCentre.Y), (float)(poly.HostAtom.OrthoCoordinates.Z - structure.PlotCentre.Z)));
            ExportMesh(polyMesh, transform, poly.Color, structure.PolyReflectivity);

            if (structure.PolyFrameStyle != CMPolyFrameStyle.kPolyFrameStyleNone)
            {
                var polyFrameMesh = GenerateFrameForPoly(poly, structure);
                var frameColor = new CMColor(poly.Color.Red, poly.Color.Green, poly.Color.Blue, 1.0);
                switch (structure.PolyFrameStyle)
                {
                    case CMPolyFrameStyle.kPolyFrameStyleDark:
                        // Dark frames are black; light frames are halfway to white.
                        frameColor.Blue = frameColor.Green = frameColor.Red = 0.0;
                        break;
                    case CMPolyFrameStyle.kPolyFrameStyleLight:
                        frameColor.Red = 0.5 + (frameColor.Red / 2.0);
                        frameColor.Green = 0.5 + (frameColor.Green / 2.0);
                        frameColor.Blue = 0.5 + (frameColor.Blue / 2.0);
                        break;
                    case CMPolyFrameStyle.kPolyFrameStyleSubtle:
                        // XPS's lighting is different from OpenGL. There's no auto-ambient, so we have to mess
                        // with it if we want the colors to look the same in XPS and OpenGL rendering.
                        var temp = frameColor.Red + frameColor.Green + frameColor.Blue;
                        // For example a dark colour (0.1, 0.1, 0.1) sums to 0.3, so each channel
                        // becomes 0.15 * 0.9 = 0.135, while a colour summing above 0.5 is scaled
                        // to 85%.
                        frameColor.Red = temp > 0.5 ? 0.85 * frameColor.Red : 0.15 * (1.0 - frameColor.Red);
                        frameColor.Green = temp > 0.5 ? 0.85 * frameColor.Green : 0.15 * (1.0 - frameColor.Green);
                        frameColor.Blue = temp > 0.5 ? 0.85 * frameColor.Blue : 0.15 * (1.0 - frameColor.Blue);
                        break;
                }
                // The frame mesh supplies line indices that point into the polyhedron mesh's
                // vertex list, which is why both meshes are passed; subtle frames are always one
                // unit wide.
                ExportLineMesh(polyFrameMesh, polyMesh, transform, frameColor, false, structure.PolyFrameStyle == CMPolyFrameStyle.kPolyFrameStyleSubtle ? 1f : (float)structure.PolyFrameWidth);
            }
        }

        protected override void ExportSphere(vec3 location, float radius, CMColor color)
        {
            // Translation is applied after scaling, so the atom mesh is sized by radius about its
            // own origin and then moved to the location.
            var transformMatrix = glm.translate(mat4.identity(), location) * glm.scale(mat4.identity(), new vec3(radius));
            ExportMesh(AtomMesh, transformMatrix, color, null);
        }

        protected override void ExportUnitCellFaces(CMCrystal crystal)
        {
            // No transform is applied, so the face mesh vertices are used as generated;
            // FaceOpacity becomes the alpha of the fill.
            var faceMesh = GenerateUnitCellFaceMesh(crystal);
            var surfaceColour = crystal.CellFrame.FaceColor;
            var finalColor = new CMColor(surfaceColour.Red, surfaceColour.Green, surfaceColour.Blue, crystal.CellFrame.FaceOpacity);
            ExportMesh(faceMesh, mat4.identity(), finalColor, null);
        }

        /// <summary>
        /// A cell edge is the image of the segment from the origin to (0, 1, 0) under the given
        /// matrix, drawn as one line with its midpoint as the depth key.
        /// </summary>
        protected override void ExportUnitCellSegment(mat4 transformationMatrix, CMCrystal crystal)
        {
            var pointA = new vec4(0.0f, 0.0f, 0.0f, 1.0f);
            pointA = transformationMatrix * pointA;
            var pointB = new vec4(0.0f, 1.0f, 0.0f, 1.0f);
            pointB = transformationMatrix * pointB;
            var prim = new CMXPSExportLine();
            prim.PointA = pointA;
            prim.PointB = pointB;
            pointA += pointB;
            pointA /= 2.0f;
            prim.Centroid = pointA;
            var color = new CMColor(crystal.CellFrame.LineColor.Red, crystal.CellFrame.LineColor.Green, crystal.CellFrame.LineColor.Blue, 1.0);
            prim.LineColor = color;
            // Line width is a quarter of the cell frame's LineWidth value.
            prim.Width = crystal.CellFrame.LineWidth / 4.0;
            AllPrimitives.Add(prim);
        }

        /// <summary>
        /// Draws the arrow head with the cone mesh and the shaft with the bond mesh, both lit with
        /// the atom reflectivity.
        /// </summary>
        protected override void ExportVector(CMAtomVector vector, CMStructure structure, mat4 coneMatrix, mat4 shaftMatrix)
        {
            var color = new CMColor(vector.Color.Red, vector.Color.Green, vector.Color.Blue, vector.Color.Alpha);
            ExportMesh(VectorConeMesh, coneMatrix, color, structure.AtomReflectivity);
            ExportMesh(BondMesh, shaftMatrix, color, structure.AtomReflectivity);
        }

        protected override void ExportAtom(CMAtom atom, CMStructure structure)
        {
            ExportAtom(atom, structure, false);
        }

        /// <summary>
        /// Sizes the sphere, draws either a vacancy or a normal atom mesh, then adds outlines,
        /// stripes, hatching, equators or a toon highlight according to SphereStyle.
        /// </summary>
        protected override void ExportAtom(CMAtom atom, CMStructure structure, bool isElbowJoint)
        {
            var transform = glm.translate(mat4.identity(), new vec3((float)(atom.OrthoCoordinates.X - structure.PlotCentre.X), (float)(atom.OrthoCoordinates.Y - structure.PlotCentre.Y), (float)(atom.OrthoCoordinates.Z - structure.PlotCentre.Z)));
            double objectSize;
            if (isElbowJoint)
            {
                // Elbow joints take the bond radius, so they are not clamped to the minimum ball
                // radius below.
                objectSize = structure.MinBallRadius * structure.BondRadiusFrac;
            }
            else
            {
                // Did the user say how far they want to collapse the atom?
                if (structure.ModelType == CMModelType.kModelTypeSpaceFilling)
                    objectSize = atom.Radius;
                else
                    objectSize = atom.Radius * structure.BSSphereRadiusFrac;
                // A sphere is never drawn smaller than the minimum ball radius, whatever the model
                // fraction.
                if (objectSize < structure.MinBallRadius) objectSize = structure.MinBallRadius;
            }
            var finalTransform = transform * glm.scale(mat4.identity(), new vec3((float)objectSize));
            // Vacancies ignore everything but their line colours, so draw them and move on as soon as possible
            if (atom.SphereStyle == CMSphereStyle.kSphereStyleFilledVacancy ||
                atom.SphereStyle == CMSphereStyle.kSphereStyleHollowVacancy ||
                atom.SphereStyle == CMSphereStyle.kSphereStylePlainBlackVacancy ||
                atom.SphereStyle == CMSphereStyle.kSphereStylePlainWhiteVacancy ||
                atom.SphereStyle == CMSphereStyle.kSphereStyleHollowDashedVacancy
            )
            {
                ExportMesh(VacancyMesh, atom, structure, finalTransform);
                var color = new CMColor(0.0, 0.0, 0.0, 1.0);
                // Vacancy outlines are black unless the style is hollow or hollow dashed, which
                // take the atom colour.
                if (atom.SphereStyle == CMSphereStyle.kSphereStyleHollowVacancy || atom.SphereStyle == CMSphereStyle.kSphereStyleHollowDashedVacancy)
                    color = atom.Color;
                ExportLineMesh(VacancyOutlineMesh, VacancyOutlineMesh, finalTransform, color, atom.SphereStyle == CMSphereStyle.kSphereStyleHollowDashedVacancy, (float)structure.AtomBondLineWidth);
            }
            else
            {
                ExportMesh(AtomMesh, atom, structure, finalTransform);
                var color = new CMColor(0.0, 0.0, 0.0, 1.0);
                switch (atom.SphereStyle)
                {
                    case CMSphereStyle.kSphereStyleRenderedTranslucent:
                    case CMSphereStyle.kSphereStyleRendered:
                    case CMSphereStyle.kSphereStyleRenderedTwoTone:
                    case CMSphereStyle.kSphereStyleRenderedBeachBall:
                        // Rendered styles are fully shaded spheres and return here with no
                        // outline.
                        return;
                    case CMSphereStyle.kSphereStyleHollow:
                    case CMSphereStyle.kSphereStyleHollowEquatorial:
                    case CMSphereStyle.kSphereStyleHollowDashed:
                    case CMSphereStyle.kSphereStyleHollowStriped:
                    case CMSphereStyle.kSphereStyleHollowHatched:
                        color = atom.Color;
                        break;
                }
                // Atom outlines are two units wider than other atom and bond lines.
                ExportLineMesh(AtomOutlineMesh, AtomOutlineMesh, finalTransform, color, atom.SphereStyle == CMSphereStyle.kSphereStyleHollowDashed, (float)structure.AtomBondLineWidth + 2);
                if (atom.SphereStyle == CMSphereStyle.kSphereStyleHollowStriped || atom.SphereStyle == CMSphereStyle.kSphereStyleHollowHatched)
                {
                    // The ring count scales with size: objectSize 0.5 gives 16 rings spaced 0.125
                    // apart in val. Below 1/32 the count is 0, the interval becomes infinite in
                    // float arithmetic, and the loop does not run.
                    var things = (int)(32.0 * objectSize);
                    var interval = 2.0f / things;
                    float val = -1.0f;
                    // Rings are laid flat by 90 degrees about x, then tilted 45 degrees about z so
                    // the stripes run diagonally.
                    mat4 matrix = glm.rotate(mat4.identity(), (float)(Math.PI / 2.0), new vec3(1.0f, 0.0f, 0.0f));
                    matrix = glm.rotate(mat4.identity(), (float)(Math.PI / 4.0), new vec3(0.0f, 0.0f, 1.0f)) * matrix;

                    for (var i = 0; i < things; i++)
                    {
                        var angle = Math.Acos(val);
                        // The ring radius is sin(acos(val)) * size, the sphere's cross-section at
                        // that height; at val = 0 it equals the full size.
                        var f = (float)(Math.Sin(angle) * objectSize);
                        var h = (float)(val * objectSize * 0.707);

                        var tempMatrix = glm.scale(mat4.identity(), new vec3(f, f * 1.1f, f));
                        tempMatrix = matrix * tempMatrix;

                        // Each ring is shifted along the (-1, 1) diagonal by h, about 0.707 * val
                        // * size.
                        tempMatrix = glm.translate(mat4.identity(), new vec3(-h, h, 0.0f)) * tempMatrix;
                        tempMatrix = transform * tempMatrix;

                        ExportLineMesh(AtomOutlineMesh, AtomOutlineMesh, tempMatrix, color, false, (float)structure.AtomBondLineWidth);
                        val += interval; // step val from -1 to 1, is same as acos iterating from 180 to 0 degrees
                    }
                }

                // Hatched spheres have already received the +45 degree stripes above; this adds a
                // second set at -45 degrees shifted along (1, 1), producing the crossed pattern.
                if (atom.SphereStyle == CMSphereStyle.kSphereStyleHollowHatched)
                {

                    var things = (int)(32.0 * objectSize);
                    var interval = 2.0f / things;
                    float val = -1.0f;
                    mat4 matrix = glm.rotate(mat4.identity(), (float)(Math.PI / 2.0), new vec3(1.0f, 0.0f, 0.0f));
                    matrix = glm.rotate(mat4.identity(), (float)(Math.PI / -4.0), new vec3(0.0f, 0.0f, 1.0f)) * matrix;

                    for (var i = 0; i < things; i++)
                    {
                        var angle = (float)Math.Acos(val);
                        var f = (float)(Math.Sin(angle) * objectSize);
                        var h = (float)(val * objectSize * 0.707);

                        var tempMatrix = glm.scale(mat4.identity(), new vec3(f, f * 1.1f, f));
                        tempMatrix = matrix * tempMatrix;

                        tempMatrix = glm.translate(mat4.identity(), new vec3(h, h, 0.0f)) * tempMatrix;
                        tempMatrix = transform * tempMatrix;

                        ExportLineMesh(AtomOutlineMesh, AtomOutlineMesh, tempMatrix, color, false, (float)structure.AtomBondLineWidth);
                        val += interval; // step val from -1 to 1, is same as acos iterating from 180 to 0 degrees
                    }
                }

                if (atom.SphereStyle == CMSphereStyle.kSphereStyleFilledEquatorial || atom.SphereStyle == CMSphereStyle.kSphereStyleHollowEquatorial)
                {
                    // Draws two elongated rings, 1.5 times wider in x, tilted a little past 90
                    // degrees about y; the matrix turns 90 degrees about z between passes.
                    var things = 2;
                    var matrix = glm.rotate(mat4.identity(), (float)(Math.PI / 2.0 + Math.PI / 32.0), new vec3(0.0f, 1.0f, 0.0f));
                    for (var i = 0; i < things; i++)
                    {
                        var tempMatrix = glm.scale(mat4.identity(), new vec3((float)(objectSize * 1.5), (float)objectSize, (float)objectSize));
                        tempMatrix = matrix * tempMatrix;
                        tempMatrix = transform * tempMatrix;
                        ExportLineMesh(AtomOutlineMesh, AtomOutlineMesh, tempMatrix, color, false, (float)structure.AtomBondLineWidth);
                        matrix = glm.rotate(mat4.identity(), (float)(Math.PI / 2.0), new vec3(0.0f, 0.0f, 1.0f)) * matrix;
                        ExportLineMesh(AtomOutlineMesh, AtomOutlineMesh, tempMatrix, color, false, (float)structure.AtomBondLineWidth);
                    }
                }
                // Inset spheres get a white cap drawn over them.
                if (atom.SphereStyle == CMSphereStyle.kSphereStyleFilledInset)
                {
                    ExportToonHighlight(atom, structure, finalTransform);
                }
            }
        }

        /// <summary>
        /// Picks the near-top triangles of the atom mesh, turns and stretches them toward the light
        /// using the half vector, and adds them as white flat triangles slightly in front.
        /// </summary>
        private void ExportToonHighlight(CMAtom atom, CMStructure structure, mat4 transformMatrix)
        {
            if (atom.SphereStyle != CMSphereStyle.kSphereStyleFilledInset) return;
            var triCount = AtomMesh.Indices.Count() / 6;
            var rotationAxis = glm.cross(Light, kUp);
            // HalfVec is not normalized, so its y feeds acos directly; with Light (0, 1, 0),
            // HalfVec.y is 0.5, acos gives pi/3, and the rotation is 2pi/3.
            var angleInRadians = (float)(Math.PI - Math.Acos(HalfVec.y));
            var rotate = glm.rotate(mat4.identity(), -angleInRadians, rotationAxis);
            var transform = transformMatrix * rotate;
            mat4 scale;

            // The cap is stretched along z by one minus the cosine between eye and light; when the
            // light matches the eye the factor is 1 and there is no stretch.
            var temp = 1.0f - glm.dot(kEye, Light);
            scale = glm.scale(mat4.identity(), new vec3(1.0f, 1.0f, 1.0f + temp));
            transform *= scale;

            for (var t = 0; t < triCount; t++)
            {
                var triNormal = new vec3(0.0f, 0.0f, 0.0f);
                var tri = new vec4[3];
                var vertexIndices = new int[3];
                var normalIndices = new int[3];

                vertexIndices[0] = AtomMesh.Indices[t * 6];
                normalIndices[0] = AtomMesh.Indices[t * 6 + 1];
                vertexIndices[1] = AtomMesh.Indices[t * 6 + 2];
                normalIndices[1] = AtomMesh.Indices[t * 6 + 3];
                vertexIndices[2] = AtomMesh.Indices[t * 6 + 4];
                normalIndices[2] = AtomMesh.Indices[t * 6 + 5];
                var avgNormal = new vec4(0.0f, 0.0f, 0.0f, 0.0f);

                for (var j = 0; j < 3; j++)
                {
                    var x = AtomMesh.Vertices[vertexIndices[j] * 3];
                    var y = AtomMesh.Vertices[vertexIndices[j] * 3 + 1];
                    var z = AtomMesh.Vertices[vertexIndices[j] * 3 + 2];
                    tri[j].x = x;
                    tri[j].y = y;
                    tri[j].z = z;
                    tri[j].w = 1.0f;
                }
                var pointA = new vec3(tri[0].x - tri[1].x, tri[0].y - tri[1].y, tri[0].z - tri[1].z);
                var pointB = new vec3(tri[2].x - tri[1].x, tri[2].y - tri[1].y, tri[2].z - tri[1].z);
                triNormal = glm.normalize(glm.cross(pointA, pointB));
                // Only triangles whose untransformed face normal points almost straight along +y,
                // with y at least 0.99, form the cap.
                if (triNormal.y < 0.99)
                {
                    continue;
                }

                for (var j = 0; j < 3; j++)
                {
                    tri[j] = transform * tri[j];
                    // Moving each corner 0.1 forward in z raises the cap's depth key, so it sorts
                    // after the sphere triangles beneath it.
                    tri[j].z += 0.1f;
                }

                DrawXPSTriangle(tri[0], tri[1], tri[2], kWhiteColor);
            }
        }

        /// <summary>
        /// Draws each index pair of lineMesh as a segment between vertices taken from vertexMesh,
        /// transformed and then projected at draw time; the two meshes differ only when a frame
        /// indexes another mesh's vertices.
        /// </summary>
        private void ExportLineMesh(CM3DMeshForExport lineMesh, CM3DMeshForExport vertexMesh, mat4 transformMatrix, CMColor color, bool dashed, float width)
        {
            var lineIndices = lineMesh.Indices;
            var vertices = vertexMesh.Vertices;
            // Vertices are flat x, y, z triples, so vertex k starts at element 3k.
            var count = lineIndices.Count / 2;
            for (var i = 0; i < count; i++)
            {
                var pointAIndex = lineIndices[i * 2];
                var pointBIndex = lineIndices[i * 2 + 1];
                var indices = new int[] { pointAIndex, pointBIndex };
                var pos = new vec4[2];
                for (var j = 0; j < 2; j++)
                {
                    var posX = vertices[indices[j] * 3];
                    var posY = vertices[indices[j] * 3 + 1];
                    var posZ = vertices[indices[j] * 3 + 2];
                    pos[j] = new vec4(posX, posY, posZ, 1.0f);
                    pos[j] = transformMatrix * pos[j];
                }
                DrawXPSLine(pos[0], pos[1], color, width, true);
                // With dashed set, the extra step skips every other pair, so of pairs 0 to 7 only
                // 0, 2, 4 and 6 are drawn.
                if (dashed) i++;
            }
        }

        /// <summary>
        /// Emits each triangle of a mesh after transforming its corners, with Phong shading when a
        /// reflectivity is given and a flat colour when it is null.
        /// </summary>
        private void ExportMesh(CM3DMeshForExport mesh, mat4 transformMatrix, CMColor color, CMReflectivity reflectivity)
        {
            // Indices hold six entries per triangle, alternating vertex index and normal index for
            // each of the three corners.
            int triCount = mesh.Indices.Count() / 6;
            for (int i = 0; i < triCount; i++)
            {
                vec4 avgNormal;
                avgNormal.x = 0.0f; avgNormal.y = 0.0f; avgNormal.z = 0.0f; avgNormal.w = 0.0f;
                var tri = new vec4[3];
                var vertexIndices = new int[3];
                var normalIndices = new int[3];

                vertexIndices[0] = mesh.Indices[i * 6];
                normalIndices[0] = mesh.Indices[i * 6 + 1];
                vertexIndices[1] = mesh.Indices[i * 6 + 2];
                normalIndices[1] = mesh.Indices[i * 6 + 3];
                vertexIndices[2] = mesh.Indices[i * 6 + 4];
                normalIndices[2] = mesh.Indices[i * 6 + 5];

                for (int j = 0; j < 3; j++)
                {
                    var x = mesh.Vertices[vertexIndices[j] * 3];
                    var y = mesh.Vertices[vertexIndices[j] * 3 + 1];
                    var z = mesh.Vertices[vertexIndices[j] * 3 + 2];
                    var u = mesh.Normals[normalIndices[j] * 3];
                    var v = mesh.Normals[normalIndices[j] * 3 + 1];
                    var w = mesh.Normals[normalIndices[j] * 3 + 2];
                    tri[j] = new vec4(x, y, z, 1.0f);
                    avgNormal.x += u;
                    avgNormal.y += v;
                    avgNormal.z += w;
                    tri[j] = transformMatrix * tri[j];
                }
                // The three vertex normals are averaged into one face normal before being
                // transformed and passed on.
                avgNormal *= 0.3333f;
                avgNormal.w = 1.0f;
                avgNormal = transformMatrix * avgNormal;

                if (reflectivity != null)
                {
                    DrawXPSPhongTriangle(avgNormal, tri[0], tri[1], tri[2], color, reflectivity);
                }
                else
                {
                    DrawXPSTriangle(tri[0], tri[1], tri[2], color);
                }
            }
        }

        /// <summary>
        /// Same triangle walk as ExportMesh but ignores the normal indices and always draws flat
        /// triangles.
        /// </summary>
        private void ExportFlatShadedMesh(CM3DMeshForExport mesh, mat4 transformMatrix, CMColor color)
        {
            int triCount = mesh.Indices.Count() / 6;
            for (int i = 0; i < triCount; i++)
            {
                var tri = new vec4[3];
                var vertexIndices = new int[3];

                vertexIndices[0] = mesh.Indices[i * 6];
                vertexIndices[1] = mesh.Indices[i * 6 + 2];
                vertexIndices[2] = mesh.Indices[i * 6 + 4];

                for (int j = 0; j < 3; j++)
                {
                    var x = mesh.Vertices[vertexIndices[j] * 3];
                    var y = mesh.Vertices[vertexIndices[j] * 3 + 1];
                    var z = mesh.Vertices[vertexIndices[j] * 3 + 2];
                    tri[j] = new vec4(x, y, z, 1.0f);
                    tri[j] = transformMatrix * tri[j];
                }

                DrawXPSTriangle(tri[0], tri[1], tri[2], color);
            }
        }

        /// <summary>
        /// Like the flat-shaded walk, but multiplies each z by 0.9 before transforming, flattening
        /// the mesh toward its own z = 0 plane so its depth keys sit behind lines drawn on the
        /// full-size surface.
        /// </summary>
        private void ExportCompressedFlatShadedMesh(CM3DMeshForExport mesh, mat4 transformMatrix, CMColor color)
        {
            int triCount = mesh.Indices.Count() / 6;
            for (int i = 0; i < triCount; i++)
            {
                var tri = new vec4[3];
                var vertexIndices = new int[3];

                vertexIndices[0] = mesh.Indices[i * 6];
                vertexIndices[1] = mesh.Indices[i * 6 + 2];
                vertexIndices[2] = mesh.Indices[i * 6 + 4];

                for (int j = 0; j < 3; j++)
                {
                    var x = mesh.Vertices[vertexIndices[j] * 3];
                    var y = mesh.Vertices[vertexIndices[j] * 3 + 1];
                    var z = 0.9f * mesh.Vertices[vertexIndices[j] * 3 + 2];
                    tri[j] = new vec4(x, y, z, 1.0f);
                    tri[j] = transformMatrix * tri[j];
                }

                DrawXPSTriangle(tri[0], tri[1], tri[2], color);
            }
        }

        /// <summary>
        /// Draws an atom or vacancy sphere, choosing for each triangle a colour from SphereStyle
        /// and a drawing mode: toon for inset, Phong for rendered styles, flat otherwise.
        /// </summary>
        private void ExportMesh(CM3DMeshForExport mesh, CMAtom atom, CMStructure structure, mat4 transform)
        {
            var triCount = mesh.Indices.Count() / 6;
            CMColor color;
            var drawWithPhong =
                atom.SphereStyle == CMSphereStyle.kSphereStyleRendered
                || atom.SphereStyle == CMSphereStyle.kSphereStyleRenderedTranslucent
                || atom.SphereStyle == CMSphereStyle.kSphereStyleRenderedTwoTone
                || atom.SphereStyle == CMSphereStyle.kSphereStyleRenderedBeachBall;
            mat4 tempTransform = transform;
            if (atom.SphereStyle == CMSphereStyle.kSphereStyleFilledInset)
            {
                // Inset spheres are turned by the angle between the light, or the half vector, and
                // +y, about an axis perpendicular to both.
                var rotAxis = kUseHalfVector ? glm.cross(HalfVec, kUp) : glm.cross(Light, kUp);
                var angle = kUseHalfVector ? Math.Acos(HalfVec.y) : Math.Acos(Light.y);
                var rotMatrix = glm.rotate(mat4.identity(), (float)angle, rotAxis);
                tempTransform = transform * rotMatrix;
            }

            for (var i = 0; i < triCount; i++)
            {
                var avgNormal = new vec4(0.0f, 0.0f, 0.0f, 0.0f);
                var tri = new vec4[3];
                var vertexIndices = new int[3];
                var normalIndices = new int[3];

                vertexIndices[0] = mesh.Indices[i * 6];
                normalIndices[0] = mesh.Indices[i * 6 + 1];
                vertexIndices[1] = mesh.Indices[i * 6 + 2];
                normalIndices[1] = mesh.Indices[i * 6 + 3];
                vertexIndices[2] = mesh.Indices[i * 6 + 4];
                normalIndices[2] = mesh.Indices[i * 6 + 5];

                var avgLocation = new vec4(0, 0, 0, 0);

                for (var j = 0; j < 3; j++)
                {
                    var x = mesh.Vertices[vertexIndices[j] * 3];
                    var y = mesh.Vertices[vertexIndices[j] * 3 + 1];
                    var z = mesh.Vertices[vertexIndices[j] * 3 + 2];
                    var u = mesh.Normals[normalIndices[j] * 3];
                    var v = mesh.Normals[normalIndices[j] * 3 + 1];
                    var w = mesh.Normals[normalIndices[j] * 3 + 2];
                    tri[j].x = x;
                    tri[j].y = y;
                    tri[j].z = z;
                    tri[j].w = 1.0f;
                    avgNormal.x += u;
                    avgNormal.y += v;
                    avgNormal.z += w;
                    avgLocation += tri[j];
                }

                avgNormal *= 1.0f / 3.0f;
                avgNormal.w = 1.0f;

                // Calculate face normal
                var pointA = new vec3(tri[0].x - tri[1].x, tri[0].y - tri[1].y, tri[0].z - tri[1].z);
                // The face normal is taken from the untransformed corners, so it is in the mesh's
                // own frame, and it replaces the averaged vertex normals.
                var pointB = new vec3(tri[2].x - tri[1].x, tri[2].y - tri[1].y, tri[2].z - tri[1].z);
                var triNormal = glm.normalize(glm.cross(pointA, pointB));
                avgNormal.x = triNormal.x;
                avgNormal.y = triNormal.y;
                avgNormal.z = triNormal.z;

                for (var j = 0; j < 3; j++)
                {
                    tri[j] = tempTransform * tri[j];
                }
                // The average location is also in the mesh's own frame, so two-tone and beach-ball
                // splits stay fixed to the sphere, not to the screen.
                avgLocation /= 3.0f;

                switch (atom.SphereStyle)
                {
                    case CMSphereStyle.kSphereStylePlainBlack:
                        color = new CMColor(0.0, 0.0, 0.0, 1.0);
                        break;
                    case CMSphereStyle.kSphereStylePlainWhite:
                        color = new CMColor(1.0, 1.0, 1.0, 1.0);
                        break;
                    default:
                        color = atom.Color;
                        break;
                    case CMSphereStyle.kSphereStyleFilledTwoTone:
                    case CMSphereStyle.kSphereStyleRenderedTwoTone:
                        // Triangles centred on positive x are light grey; for example an average x
                        // of 0.3 gives grey (0.9, 0.9, 0.9).
                        if (avgLocation.x > 0.0f) color = new CMColor(0.9, 0.9, 0.9, 1.0); else color = atom.Color;
                        break;
                    case CMSphereStyle.kSphereStyleRenderedBeachBall:
                    case CMSphereStyle.kSphereStyleFilledBeachBall:
                        // Grey where x and y share a sign; Math.Sign returns 0 for zero, so a
                        // centre at (0, 0.3) counts as mixed and takes the atom colour.
                        if (Math.Sign(avgLocation.x) == Math.Sign(avgLocation.y)) color = new CMColor(0.9, 0.9, 0.9, 1.0); else color = atom.Color;
                        break;
                    case CMSphereStyle.kSphereStyleRenderedTranslucent:
                        // The colour is cloned so that setting alpha to 0.5 leaves the atom's own
                        // colour unchanged.
                        color = atom.Color.Clone();
                        color.Alpha = 0.5;
                        break;
                    case CMSphereStyle.kSphereStyleHollow:
                    case CMSphereStyle.kSphereStyleHollowEquatorial:
                    case CMSphereStyle.kSphereStyleHollowDashed:
                    case CMSphereStyle.kSphereStyleHollowStriped:
                    case CMSphereStyle.kSphereStyleHollowHatched:
                    case CMSphereStyle.kSphereStyleHollowVacancy:
                    case CMSphereStyle.kSphereStyleHollowDashedVacancy:
                        // Hollow styles fill with the background colour so that only the outline
                        // drawn afterwards stands out.
                        color = structure.PlotSpecs.BackColor;
                        break;
                }
                // Since triangles are drawn added along the Z axis of the screen, we can't rely on back-to-front sorting for atoms since we'll have atoms smaller than
                // the bond radius. So we need to use triNormal which is screen-relative, and avgNormal which is not screen-relative - the code in the Draw methods 
                // does the screen-relative calculations itself
                if (atom.SphereStyle == CMSphereStyle.kSphereStyleFilledInset)
                {
                    DrawXPSToonTriangle(avgNormal, tri[0], tri[1], tri[2], color);
                }
                else if (drawWithPhong)
                {
                    DrawXPSPhongTriangle(avgNormal, tri[0], tri[1], tri[2], color, structure.AtomReflectivity);
                }
                else
                {
                    DrawXPSTriangle(tri[0], tri[1], tri[2], color);
                }
            }
        }

        #endregion

        #region Private Drawing Methods

        /// <summary>
        /// Queues a flat-coloured triangle whose depth key is the mean of its three corners.
        /// </summary>
        private void DrawXPSTriangle(vec4 pointA, vec4 pointB, vec4 pointC, CMColor color)
        {
            var tri = new CMXPSExportTriangle();
            tri.PointA = pointA;
            tri.PointB = pointB;
            tri.PointC = pointC;
            tri.Centroid = (pointA + pointB + pointC) / 3.0f;
            tri.Normal = new vec4(0, 0, 1, 1);
            tri.AtomColor = color;
            tri.UsePhong = false;
            AllPrimitives.Add(tri);
        }

        /// <summary>
        /// Queues a triangle to be Phong-shaded at draw time with the given reflectivity.
        /// </summary>
        private void DrawXPSPhongTriangle(vec4 normal, vec4 pointA, vec4 pointB, vec4 pointC, CMColor color, CMReflectivity reflectivity)
        {
            var tri = new CMXPSExportTriangle();
            tri.PointA = pointA;
            tri.PointB = pointB;
            tri.PointC = pointC;
            tri.Centroid = (pointA + pointB + pointC) / 3.0f;
            tri.Normal = normal;
            tri.AtomColor = color;
            tri.Reflectivity = reflectivity;
            tri.UsePhong = true;
            AllPrimitives.Add(tri);
        }

        /// <summary>
        /// Queues a flat triangle in toon style: faces whose local normal points upward, with y
        /// above the threshold, are drawn at half brightness, so (0.8, 0.4, 0.2) becomes (0.4, 0.2,
        /// 0.1).
        /// </summary>
        private void DrawXPSToonTriangle(vec4 normal, vec4 pointA, vec4 pointB, vec4 pointC, CMColor color)
        {
            var tri = new CMXPSExportTriangle();
            tri.PointA = pointA;
            tri.PointB = pointB;
            tri.PointC = pointC;
            tri.Centroid = (pointA + pointB + pointC) / 3.0f;
            tri.Normal = new vec4(normal.x, normal.y, -normal.z, 1.0f); // Flip normal before sending to XPS lib
            tri.AtomColor = color;
            tri.UsePhong = false;
            var topNormal = new vec3(normal);
            var temp = topNormal.y;
            if (temp > kToonShadowThreshold)
            {
                tri.AtomColor = new CMColor(color.Red * 0.5, color.Green * 0.5, color.Blue * 0.5, 1.0);
            }
            AllPrimitives.Add(tri);
        }

        /// <summary>
        /// Queues a line whose depth key is its midpoint; needsProjection tells Draw whether the
        /// endpoints still need the projection matrix.
        /// </summary>
        private void DrawXPSLine(vec4 pointA, vec4 pointB, CMColor color, float width, bool needsProjection)
        {
            var line = new CMXPSExportLine();
            line.PointA = pointA;
            line.PointB = pointB;
            line.Centroid = (pointA + pointB) / 2.0f;
            line.LineColor = color;
            line.Width = width;
            line.NeedsProjection = needsProjection;
            AllPrimitives.Add(line);
        }

        #endregion

    }
}
