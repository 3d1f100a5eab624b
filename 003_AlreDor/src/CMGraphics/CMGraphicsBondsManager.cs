/*
 * Turns the bonds that structures hand in each frame into instanced GL draws, with bonds of
 * wireframe models kept in a separate, parallel set of tables. DrawBond and DrawWireBond fill
 * per-structure card lists. ProcessLists compares each list with the cards last buffered for that
 * structure, rebuilds and re-sorts only the buffers that differ, and frees the buffers of
 * structures that were not handed in. Draw then walks every buffer's shader table for the current
 * pass, picks a shader and cylinder detail level per style slice, sets uniforms and points the
 * per-instance attributes at the records. The intended order each frame is to collect bonds, call
 * ProcessLists, then Draw, with ClearDrawLists before the next collection; calling ProcessLists on
 * empty lists frees every buffer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using AlreDor.Model;
using CMUtils;
using GlmNet;
using static AlreDor.CMGraphics.CMGraphicsCylinder;

namespace AlreDor.CMGraphics
{
    /// <summary>
    /// Collects the bonds each structure draws in a frame, keeps them in one GL buffer per
    /// structure (rebuilt only when a bond card changed), and draws them instanced with the bond
    /// shader of each style: cylinders from the engine's cylinder prefab, lines and sphere styles
    /// as points that the wire and dotted-bond shaders expand. Wire bonds of wireframe models are
    /// kept apart from the others, as the atoms manager keeps atoms and ellipsoids.
    /// </summary>
    public class CMGraphicsBondsManager
    {
        /// <summary>
        /// Engine that was busy when this manager was built; it is kept but not read in this class.
        /// </summary>
        private CMGraphicsEngine Creator;
        /// <summary>
        /// Prefab geometry shared by all bond draws; Draw binds it at a detail level chosen per
        /// style before each instanced call.
        /// </summary>
        private CMGraphicsCylinder Cylinders;

        /// <summary>
        /// Cards handed in this frame, per structure; ProcessList compares them with CurrentBonds
        /// and ClearDrawLists empties the dictionary.
        /// </summary>
        private Dictionary<CMStructure, List<CMGraphicsBondCard>> BondsToDraw = new Dictionary<CMStructure, List<CMGraphicsBondCard>>();
        /// <summary>
        /// The card lists that were last uploaded for each structure; when a new list matches one
        /// of these, its buffer is reused as it stands.
        /// </summary>
        private Dictionary<CMStructure, List<CMGraphicsBondCard>> CurrentBonds = new Dictionary<CMStructure, List<CMGraphicsBondCard>>();
        /// <summary>
        /// One buffer object per structure, created on first use and removed with its entry in
        /// CurrentBonds when the structure stops being drawn or is cleared.
        /// </summary>
        private Dictionary<CMStructure, CMGraphicsBondBuffers> BondBuffersByStructure = new Dictionary<CMStructure, CMGraphicsBondBuffers>();
        /// <summary>
        /// The same buffer objects as BondBuffersByStructure, in insertion order; Draw iterates
        /// this list, so it must always be kept in step with the dictionary.
        /// </summary>
        private List<CMGraphicsBondBuffers> AllBondBuffers = new List<CMGraphicsBondBuffers>();

        /// <summary>
        /// Wire bonds of wireframe models, handled like BondsToDraw but buffered separately so Draw
        /// can force their shader to a line one.
        /// </summary>
        private Dictionary<CMStructure, List<CMGraphicsBondCard>> WireBondsToDraw = new Dictionary<CMStructure, List<CMGraphicsBondCard>>();
        private Dictionary<CMStructure, List<CMGraphicsBondCard>> CurrentWireBonds = new Dictionary<CMStructure, List<CMGraphicsBondCard>>();
        private Dictionary<CMStructure, CMGraphicsBondBuffers> WireBondBuffersByStructure = new Dictionary<CMStructure, CMGraphicsBondBuffers>();
        private List<CMGraphicsBondBuffers> AllWireBondBuffers = new List<CMGraphicsBondBuffers>();

        /// <summary>
        /// Card equality used with SequenceEqual to decide whether a structure's buffer can be
        /// kept.
        /// </summary>
        private CMGraphicsBondCardComparer BondCardComparer = new CMGraphicsBondCardComparer();
        /// <summary>
        /// One shader entry per bond style except blank, filled by the constructor.
        /// </summary>
        private Dictionary<CMBondStyle, CMGraphicsBondShader> BondShaders = new Dictionary<CMBondStyle, CMGraphicsBondShader>();

        /// <summary>
        /// Axis of the unit cylinder; RecordForBond rotates it onto the bond direction.
        /// </summary>
        private static readonly vec3 kVectorUp = new vec3(0.0f, 1.0f, 0.0f);

        /// <summary>
        /// Built while the engine that owns it is busy, like the other managers, so its GL names
        /// belong to that engine's context.
        /// </summary>
        public CMGraphicsBondsManager()
        {
            // Taken from the engine that is busy during construction, so construction has to
            // happen while that engine is current.
            Creator = CMGraphicsEngine.BusyGraphicsEngine;
            // The cylinder prefab is created before the shaders; nothing here depends on the order
            // between them.
            Cylinders = new CMGraphicsCylinder(true);
            InitialiseShaderList();
        }

        private void InitialiseShaderList()
        {
            // Walks every value of the enum, so adding a style gives it a shader entry through
            // ShaderName without further changes here.
            foreach (CMBondStyle style in Enum.GetValues(typeof(CMBondStyle)))
            {
                // Blank bonds are never drawn, so they get no entry; Draw skips blank slices as
                // well.
                if (style == CMBondStyle.kBondStyleBlank) continue;
                BondShaders[style] = new CMGraphicsBondShader(style, ShaderName(style));
            }
        }

        #region Style queries

        /// <summary>
        /// The five line styles; these are drawn as points at line detail, not as cylinders.
        /// </summary>
        public static bool IsBondStyleWire(CMBondStyle style)
        {
            switch (style)
            {
                case CMBondStyle.kBondStyleLine:
                case CMBondStyle.kBondStyleDashedLine:
                case CMBondStyle.kBondStyleDottedLine:
                case CMBondStyle.kBondStyleDualBandLine:
                case CMBondStyle.kBondStyleMultiBandLine:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Ten styles, the plain and rendered variants of the thin cylinder and thin sphere styles.
        /// </summary>
        public static bool IsBondStyleThin(CMBondStyle style)
        {
            switch (style)
            {
                case CMBondStyle.kBondStyleThinCylinder:
                case CMBondStyle.kBondStyleThinDualBandCylinder:
                case CMBondStyle.kBondStyleThinMultiBandCylinder:
                case CMBondStyle.kBondStyleThinSegmentedCylinder:
                case CMBondStyle.kBondStyleThinSpheres:
                case CMBondStyle.kBondStyleRenderedThinCylinder:
                case CMBondStyle.kBondStyleRenderedThinDualBandCylinder:
                case CMBondStyle.kBondStyleRenderedThinMultiBandCylinder:
                case CMBondStyle.kBondStyleRenderedThinSegmentedCylinder:
                case CMBondStyle.kBondStyleRenderedThinSpheres:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Twelve rendered styles, including the rendered thin ones, so a style can be both thin
        /// and rendered.
        /// </summary>
        public static bool IsBondStyleRendered(CMBondStyle style)
        {
            switch (style)
            {
                case CMBondStyle.kBondStyleRenderedCylinder:
                case CMBondStyle.kBondStyleRenderedDualBandCylinder:
                case CMBondStyle.kBondStyleRenderedMultiBandCylinder:
                case CMBondStyle.kBondStyleRenderedSegmentedCylinder:
                case CMBondStyle.kBondStyleRenderedSpheres:
                case CMBondStyle.kBondStyleRenderedDoubleCylinder:
                case CMBondStyle.kBondStyleRenderedTripleCylinder:
                case CMBondStyle.kBondStyleRenderedThinCylinder:
                case CMBondStyle.kBondStyleRenderedThinDualBandCylinder:
                case CMBondStyle.kBondStyleRenderedThinMultiBandCylinder:
                case CMBondStyle.kBondStyleRenderedThinSegmentedCylinder:
                case CMBondStyle.kBondStyleRenderedThinSpheres:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Four sphere styles, plain or rendered, thin or not; Draw draws these at line detail like
        /// the wire styles.
        /// </summary>
        public static bool IsBondStyleSpheres(CMBondStyle style)
        {
            return style == CMBondStyle.kBondStyleSpheres || style == CMBondStyle.kBondStyleThinSpheres ||
                   style == CMBondStyle.kBondStyleRenderedSpheres || style == CMBondStyle.kBondStyleRenderedThinSpheres;
        }

        /// <summary>
        /// Plain (flat-shaded, outlined) cylinders: every cylinder style that is not rendered.
        /// </summary>
        public static bool IsBondStylePlain(CMBondStyle style)
        {
            // Whatever is not blank, wire, rendered or spheres counts as plain, so double, triple,
            // banded and thin non-rendered cylinders all return true.
            return style != CMBondStyle.kBondStyleBlank && !IsBondStyleWire(style) && !IsBondStyleRendered(style) && !IsBondStyleSpheres(style);
        }

        /// <summary>
        /// Plain cylinders are drawn with outlines; rendered ones, lines and spheres are not.
        /// </summary>
        public static bool DoesBondStyleHaveOutlines(CMBondStyle style)
        {
            // Same set as IsBondStylePlain, kept as a separate query for callers that ask about
            // outlines.
            return IsBondStylePlain(style);
        }

        public string ShaderForBondStyle(CMBondStyle style)
        {
            // Every non-blank style is in BondShaders, so the fallback is reached only for blank,
            // which gets the default plain cylinder name.
            return BondShaders.TryGetValue(style, out CMGraphicsBondShader shader) ? shader.Name : ShaderName(style);
        }

        /// <summary>
        /// The shader programmes the engine compiles for bonds (CompileDefaultBondShaders).
        /// </summary>
        private static string ShaderName(CMBondStyle style)
        {
            // Several styles share a programme; the thin and normal variants map to the same name,
            // for example DualBandCylinder and ThinDualBandCylinder both give
            // bondCylinderSingleDualShader.
            switch (style)
            {
                case CMBondStyle.kBondStyleLine: return "wireSolidShader";
                case CMBondStyle.kBondStyleDashedLine: return "wireDashedShader";
                case CMBondStyle.kBondStyleDottedLine: return "wireDottedShader";
                case CMBondStyle.kBondStyleDualBandLine: return "wireTwoToneShader";
                case CMBondStyle.kBondStyleMultiBandLine: return "wireBandedShader";
                case CMBondStyle.kBondStyleSpheres:
                case CMBondStyle.kBondStyleThinSpheres: return "bondSphereShader";
                case CMBondStyle.kBondStyleRenderedSpheres:
                case CMBondStyle.kBondStyleRenderedThinSpheres: return "bondRenderedSphereShader";
                case CMBondStyle.kBondStyleDoubleCylinder:
                case CMBondStyle.kBondStyleTripleCylinder: return "bondCylinderMultiPlainShader";
                case CMBondStyle.kBondStyleRenderedDoubleCylinder:
                case CMBondStyle.kBondStyleRenderedTripleCylinder: return "bondRenderedMultiPlainShader";
                case CMBondStyle.kBondStyleDualBandCylinder:
                case CMBondStyle.kBondStyleThinDualBandCylinder: return "bondCylinderSingleDualShader";
                case CMBondStyle.kBondStyleMultiBandCylinder:
                case CMBondStyle.kBondStyleThinMultiBandCylinder:
                // The striated cylinder shares the multi-band programme.
                case CMBondStyle.kBondStyleStriatedCylinder: return "bondCylinderSingleMultiShader";
                case CMBondStyle.kBondStyleRenderedDualBandCylinder:
                case CMBondStyle.kBondStyleRenderedThinDualBandCylinder: return "bondRenderedSingleDualShader";
                case CMBondStyle.kBondStyleRenderedMultiBandCylinder:
                case CMBondStyle.kBondStyleRenderedThinMultiBandCylinder: return "bondRenderedSingleMultiShader";
                default:
                    // Any style not listed, such as the segmented and the plain single cylinders,
                    // falls here; the rendered check picks between the two single plain
                    // programmes, e.g. RenderedSegmentedCylinder gives
                    // bondRenderedSinglePlainShader.
                    return IsBondStyleRendered(style) ? "bondRenderedSinglePlainShader" : "bondCylinderSinglePlainShader";
            }
        }

        /// <summary>
        /// Distance from the atom's centre to its ellipsoid's surface, towards the other atom of
        /// the bond. The atom's ortho axes hold the end points of its three semi-axes.
        /// </summary>
        public static float CalculateEllipsoidRadius(CMAtom atom, CMAtom otherAtom, CMMatrix oriMat, CMStructure structure)
        {
            // The oriMat parameter is not read; the radius is worked out entirely in ortho space.
            CMVector centre = atom.OrthoCoordinates;
            CMMatrix axes = atom.OrthoAxes;
            // Atoms without axes, or marked to plot as spheres, fall back to the structure's
            // common sphere radius, so the result never depends on axes being present.
            if (axes == null || atom.PlotEllipsoidAsSphere)
                return (float)structure.EllipsoidSphereRadius;

            // Each row of OrthoAxes is an absolute end point, so subtracting the centre gives the
            // semi-axis vector; e.g. centre (1,0,0) and row (1.5,0,0) give a semi-axis (0.5,0,0).
            CMVector ex = CMVectorMath.SubtractVector(new CMVector(axes.Matrix[0, 0], axes.Matrix[0, 1], axes.Matrix[0, 2]), centre);
            CMVector ey = CMVectorMath.SubtractVector(new CMVector(axes.Matrix[1, 0], axes.Matrix[1, 1], axes.Matrix[1, 2]), centre);
            CMVector ez = CMVectorMath.SubtractVector(new CMVector(axes.Matrix[2, 0], axes.Matrix[2, 1], axes.Matrix[2, 2]), centre);
            // Direction from this atom to the other one; its length does not matter to the radius
            // lookup, only its direction.
            CMVector direction = CMVectorMath.SubtractVector(otherAtom.OrthoCoordinates, centre);
            // The three semi-axis vectors become the rows of a matrix, which the atoms manager's
            // shared routine uses to find the surface distance along that direction.
            return CMGraphicsAtomsManager.EllipsoidRadiusInDirection(new CMMatrix(ex, ey, ez), direction);
        }

        #endregion

        #region Draw lists

        public void DrawBond(CMBond bond, CMStructure structure)
        {
            // Each call appends a card, so handing in the same bond twice puts it in the buffer
            // twice.
            AddCard(BondsToDraw, bond, structure);
        }

        public void DrawWireBond(CMBond bond, CMStructure structure)
        {
            AddCard(WireBondsToDraw, bond, structure);
        }

        /// <summary>
        /// Creates a structure's list on its first bond of the frame; a structure with no bonds
        /// this frame therefore has no entry and loses its buffer in ProcessList.
        /// </summary>
        private static void AddCard(Dictionary<CMStructure, List<CMGraphicsBondCard>> lists, CMBond bond, CMStructure structure)
        {
            if (!lists.TryGetValue(structure, out List<CMGraphicsBondCard> cards))
            {
                cards = new List<CMGraphicsBondCard>();
                lists.Add(structure, cards);
            }
            // Cards keep the order of the calls, and that order matters because ProcessList
            // compares lists in sequence.
            cards.Add(new CMGraphicsBondCard(bond));
        }

        public void ClearDrawLists()
        {
            // Only the dictionaries are emptied, not the lists, so lists already stored in
            // CurrentBonds stay intact as the reference for the next comparison.
            BondsToDraw.Clear();
            WireBondsToDraw.Clear();
        }

        /// <summary>
        /// Frees a structure's bonds at once, in both the normal and wire sets, without waiting for
        /// the next ProcessLists.
        /// </summary>
        public void ClearBondsForStructure(CMStructure structure)
        {
            BondsToDraw.Remove(structure);
            CurrentBonds.Remove(structure);
            RemoveBuffers(structure, BondBuffersByStructure, AllBondBuffers);

            WireBondsToDraw.Remove(structure);
            CurrentWireBonds.Remove(structure);
            RemoveBuffers(structure, WireBondBuffersByStructure, AllWireBondBuffers);
        }

        private static void RemoveBuffers(CMStructure structure, Dictionary<CMStructure, CMGraphicsBondBuffers> byStructure, List<CMGraphicsBondBuffers> all)
        {
            // Does nothing for a structure that has no buffer, so calling it twice is harmless.
            if (byStructure.TryGetValue(structure, out CMGraphicsBondBuffers buffers))
            {
                // The buffers object is cleared before it leaves both collections; after this,
                // Draw can no longer reach it.
                buffers.Clear();
                all.Remove(buffers);
                byStructure.Remove(structure);
            }
        }

        #endregion

        #region Buffers

        /// <summary>
        /// Buffers the bonds of every structure drawn this frame; a structure whose cards all
        /// match its current ones keeps its buffer. Buffers of structures no longer drawn are
        /// freed.
        /// </summary>
        public void ProcessLists(CMGraphicsEngine graphicsEngine)
        {
            // Read once per call and passed to both lists, so normal and wire buffers rebuilt in
            // one call use the same sort.
            bool useDepthFading = graphicsEngine.ActivePlotSpecs != null && graphicsEngine.ActivePlotSpecs.UseDepthFading;
            ProcessList(BondsToDraw, CurrentBonds, BondBuffersByStructure, AllBondBuffers, useDepthFading);
            ProcessList(WireBondsToDraw, CurrentWireBonds, WireBondBuffersByStructure, AllWireBondBuffers, useDepthFading);
        }

        private void ProcessList(Dictionary<CMStructure, List<CMGraphicsBondCard>> toDraw, Dictionary<CMStructure, List<CMGraphicsBondCard>> current,
            Dictionary<CMStructure, CMGraphicsBondBuffers> byStructure, List<CMGraphicsBondBuffers> all, bool useDepthFading)
        {
            // ToList takes a snapshot first, because RemoveBuffers removes keys from byStructure
            // and the dictionary cannot change while it is being enumerated.
            foreach (CMStructure structure in byStructure.Keys.Where(s => !toDraw.ContainsKey(s)).ToList())
            {
                current.Remove(structure);
                RemoveBuffers(structure, byStructure, all);
            }

            foreach (var pair in toDraw)
            {
                CMStructure structure = pair.Key;
                List<CMGraphicsBondCard> cards = pair.Value;
                // Reuse needs three things: an earlier card list, a live buffer, and the same
                // cards in the same order; any one missing forces a rebuild. A kept buffer also
                // keeps its earlier sort, even if depth fading has since changed.
                if (current.TryGetValue(structure, out List<CMGraphicsBondCard> currentCards) &&
                    byStructure.ContainsKey(structure) && currentCards.SequenceEqual(cards, BondCardComparer))
                    continue;

                if (!byStructure.TryGetValue(structure, out CMGraphicsBondBuffers buffers))
                {
                    // The buffers object remembers its structure so Draw can read visibility and
                    // uniforms from it.
                    buffers = new CMGraphicsBondBuffers() { Structure = structure };
                    byStructure[structure] = buffers;
                    all.Add(buffers);
                }
                // The draw list itself is stored, not a copy; this holds because ClearDrawLists
                // drops the dictionary entries and AddCard starts fresh lists.
                current[structure] = cards;

                // The index in the card list becomes the record's id; e.g. the third card gets id
                // 2.
                CMGraphicsBond[] records = new CMGraphicsBond[cards.Count];
                for (int i = 0; i < cards.Count; i++)
                {
                    records[i] = RecordForBond(cards[i].Bond, structure, i);
                }
                gl.BindBuffer(gl.ARRAY_BUFFER, buffers.DataBufferOne);
                // Replaces the whole buffer contents; an empty list uploads zero bytes and sets
                // Total to 0, which Draw skips.
                gl.BufferData(gl.ARRAY_BUFFER, records.Length * CMGraphicsBond.Size, records, gl.STATIC_DRAW);
                gl.BindBuffer(gl.ARRAY_BUFFER, 0);
                // Total is set before sorting so the sort step sees the new record count.
                buffers.Total = records.Length;

                // Runs only for structures rebuilt in this call.
                if (useDepthFading) buffers.SortForDepthFading();
                else buffers.SortStandard();
            }
        }

        /// <summary>
        /// One bond's record: the ends in fractional coordinates as the atom records hold them,
        /// lengths and radii in Å, and the rotation that turns the unit cylinder (along y) onto
        /// the bond in ortho space. The ends are trimmed by the atoms' sphere radii, or their
        /// ellipsoid radii in a thermal-ellipsoid model.
        /// </summary>
        private static CMGraphicsBond RecordForBond(CMBond bond, CMStructure structure, int id)
        {
            CMAtom atom1 = bond.Atom1;
            CMAtom atom2 = bond.Atom2;
            CMVector ortho1 = atom1.OrthoCoordinates;
            CMVector ortho2 = atom2.OrthoCoordinates;
            // Ortho coordinates are used for length and direction, while the record stores
            // fractional ends; e.g. ends at ortho (0,0,0) and (2,0,0) give length 2.
            vec3 a = new vec3((float)ortho1.X, (float)ortho1.Y, (float)ortho1.Z);
            vec3 b = new vec3((float)ortho2.X, (float)ortho2.Y, (float)ortho2.Z);
            float length = glm.length(b - a);

            mat4 rotation = mat4.identity();
            // A zero-length bond keeps the identity rotation, because normalising a zero vector
            // would not give a usable direction.
            if (length > 0)
            {
                // The direction points from the second atom to the first.
                vec3 direction = glm.normalize(a - b);
                vec3 cross = glm.cross(kVectorUp, direction);
                // The cross product is zero when the bond lies along y, and the identity is then
                // kept. For direction (1,0,0) the axis is (0,0,-1) and the angle is pi plus pi/2,
                // which takes +y to (-1,0,0), from the first atom towards the second.
                if (glm.length(cross) > 0)
                    rotation = glm.rotate(rotation, (float)Math.PI + (float)Math.Acos(direction.y), cross);
            }
            // Sixteen floats in GlmNet's own order; BindInstanceAttributes reads them back as four
            // vec4 attributes of 16 bytes each.
            float[] r = rotation.to_array();

            float sphere1 = (float)atom1.PlotRadius, sphere2 = (float)atom2.PlotRadius;
            float ellipsoid1 = sphere1, ellipsoid2 = sphere2;
            // Only the thermal-ellipsoid model swaps in per-direction radii; any other model sends
            // the sphere radius in both radius pairs.
            if (structure.ModelType == CMModelType.kModelTypeThermalEllipsoid)
            {
                ellipsoid1 = CalculateEllipsoidRadius(atom1, atom2, structure.OriMat, structure);
                ellipsoid2 = CalculateEllipsoidRadius(atom2, atom1, structure.OriMat, structure);
            }

            // Only double and triple bonds carry a bonding-plane normal; every other bond sends a
            // zero vector.
            CMVector plane = bond.IsDoubleBondStyle() || bond.IsTripleBondStyle() ? structure.VectorNormalToBondingPlane(bond) : new CMVector(0, 0, 0);
            CMVector frac1 = atom1.FracCoordinates;
            CMVector frac2 = atom2.FracCoordinates;
            // A bond's own colour overrides its atom's colour for that end, so each end can come
            // from a different source.
            CMColor color1 = bond.Color1 ?? atom1.Color;
            CMColor color2 = bond.Color2 ?? atom2.Color;

            // The order of the fields follows the byte offsets used in BindInstanceAttributes: the
            // ends at 0 and 12, colours at 24 and 36, the four radii at 48, style and selected as
            // ints at 64, offsets at 72, the matrix at 80, and the plane at 144.
            return new CMGraphicsBond
            {
                atomOneLocationX = (float)frac1.X, atomOneLocationY = (float)frac1.Y, atomOneLocationZ = (float)frac1.Z,
                atomTwoLocationX = (float)frac2.X, atomTwoLocationY = (float)frac2.Y, atomTwoLocationZ = (float)frac2.Z,
                colorOneR = (float)color1.Red, colorOneG = (float)color1.Green, colorOneB = (float)color1.Blue,
                colorTwoR = (float)color2.Red, colorTwoG = (float)color2.Green, colorTwoB = (float)color2.Blue,
                radiiS1 = sphere1, radiiS2 = sphere2, radiiE1 = ellipsoid1, radiiE2 = ellipsoid2,
                style = (int)bond.Style,
                selected = bond.Selected ? 1 : 0,
                offsetsX = 0.0f, offsetsY = 0.5f,
                rotationMatrix00 = r[0], rotationMatrix01 = r[1], rotationMatrix02 = r[2], rotationMatrix03 = r[3],
                rotationMatrix10 = r[4], rotationMatrix11 = r[5], rotationMatrix12 = r[6], rotationMatrix13 = r[7],
                rotationMatrix20 = r[8], rotationMatrix21 = r[9], rotationMatrix22 = r[10], rotationMatrix23 = r[11],
                rotationMatrix30 = r[12], rotationMatrix31 = r[13], rotationMatrix32 = r[14], rotationMatrix33 = r[15],
                bondingPlaneX = (float)plane.X, bondingPlaneY = (float)plane.Y, bondingPlaneZ = (float)plane.Z,
                length = length,
                radius = (float)bond.Radius,
                bondLocationX = (float)(frac1.X + frac2.X) / 2, bondLocationY = (float)(frac1.Y + frac2.Y) / 2, bondLocationZ = (float)(frac1.Z + frac2.Z) / 2,
                adjustedLength = Math.Max(0.0f, length - sphere1 - sphere2),
                depthFadingAlpha1 = 1.0f, depthFadingAlpha2 = 1.0f,
                depthFadingStyle1 = 1.0f, depthFadingStyle2 = 1.0f,
                id = id
            };
        }

        #endregion

        #region Drawing

        /// <summary>
        /// Draws the bonds of the current pass (the see-through table in a transparent pass, the
        /// opaque one otherwise), one instanced draw per style slice.
        /// </summary>
        public void Draw(CMGraphicsEngine graphicsEngine)
        {
            // No plot specs means no pass is active, so nothing is drawn and no GL state is
            // changed.
            CMPlotSpecs plotSpecs = graphicsEngine.ActivePlotSpecs;
            if (plotSpecs == null) return;

            // Depth test and writes are switched on once for all bonds, in both the opaque and
            // transparent passes.
            gl.Enable(gl.DEPTH_TEST);
            gl.DepthMask(gl.TRUE);

            // Normal buffers are drawn before wire buffers, each set in the order its structures
            // were first buffered.
            foreach (CMGraphicsBondBuffers buffers in AllBondBuffers.Concat(AllWireBondBuffers))
            {
                // An empty, orphaned or hidden structure is skipped, but its buffer is kept for
                // when it is shown again.
                if (buffers.Total == 0 || buffers.Structure == null || !buffers.Structure.Visible) continue;
                // Which table is read depends only on the pass; a missing table skips the
                // structure for that pass.
                List<CMGraphicsBondRenderRec> table = plotSpecs.Transparent ? buffers.TransparentShaderTable : buffers.OpaqueShaderTable;
                if (table == null) continue;

                // A wireframe model draws every bond as a line, in the line style's shader or
                // else the solid one.
                bool wire = AllWireBondBuffers.Contains(buffers);
                foreach (CMGraphicsBondRenderRec rec in table)
                {
                    if (rec.Total == 0) continue;
                    CMBondStyle style = rec.Style;
                    if (style == CMBondStyle.kBondStyleBlank) continue;
                    // For example, a wire buffer holding a plain cylinder slice uses
                    // wireSolidShader, while its dashed-line slice keeps wireDashedShader.
                    string shaderName = wire && !IsBondStyleWire(style) ? ShaderForBondStyle(CMBondStyle.kBondStyleLine) : ShaderForBondStyle(style);

                    uint shader = graphicsEngine.SetActiveShaderProgram(shaderName);
                    // Zero from the engine means the programme could not be made active, so that
                    // slice is skipped.
                    if (shader == 0) continue;

                    // Uniforms are set again for every slice, because each slice may have switched
                    // to a different programme.
                    SetUniforms(graphicsEngine, shader, buffers.Structure, plotSpecs);

                    // Lines, wire buffers and sphere styles use line detail, with one point per
                    // instance. Cylinders use patch detail on a Default context and full cylinder
                    // geometry otherwise.
                    CMCylinderDetail detail = wire || IsBondStyleWire(style) || IsBondStyleSpheres(style) ? CMCylinderDetail.kDetailLevelLine :
                        (gl.ContextVersion == GLContextVersion.Default ? CMCylinderDetail.kDetailLevelPatch : CMCylinderDetail.kDetailLevelCylinder);
                    if (!Cylinders.BindAtDetailLevel(detail)) continue;
                    // This has to come before BindInstanceAttributes, because VertexAttribPointer
                    // records whichever array buffer is bound when it is called, and that function
                    // rebinds ARRAY_BUFFER to the bond data.
                    gl.VertexAttribPointer(0, 3, gl.FLOAT, false, 0, IntPtr.Zero);
                    gl.EnableVertexAttribArray(0);

                    // rec.Offset counts records, not bytes; the conversion happens inside
                    // BindInstanceAttributes.
                    BindInstanceAttributes(shader, buffers.DataBufferOne, rec.Offset);
                    // One instance per record of the slice, so rec.Total records starting at
                    // rec.Offset are drawn.
                    Cylinders.Draw(detail, shader, (uint)rec.Total);
                    // Unbinding the vertex array after each slice keeps the attribute setup of one
                    // slice from leaking into the next draw.
                    gl.BindVertexArray(0);
                }
            }
        }

        /// <summary>
        /// Bonds need no captured positions: each record holds the two ends that the bond shaders
        /// read, so there is nothing to feed back.
        /// </summary>
        public void DrawBondsForTransformFeedback(CMGraphicsEngine graphicsEngine)
        {
        }

        private static void SetUniforms(CMGraphicsEngine graphicsEngine, uint shader, CMStructure structure, CMPlotSpecs plotSpecs)
        {
            // HiQ doubles the line width; e.g. a DPI scale of 1.5 and a line width of 2 give 3, or
            // 6 with HiQ.
            float hiQScale = graphicsEngine.DrawHiQ ? 2 : 1;
            // Each uniform is looked up by name and skipped on -1, so one routine serves every
            // bond programme whatever subset it declares.
            int param = gl.GetUniformLocation(shader, "projectionMatrix");
            if (param != -1) gl.UniformMatrix4fv(param, 1, 0, plotSpecs.ProjectionMatrix.to_array());
            param = gl.GetUniformLocation(shader, "fullProjectionMatrix");
            if (param != -1) gl.UniformMatrix4fv(param, 1, 0, graphicsEngine.OverallProjectionMatrix.to_array());
            param = gl.GetUniformLocation(shader, "orientationMatrix");
            // The orientation matrix is uploaded with transpose set, unlike the two projection
            // matrices.
            if (param != -1) gl.UniformMatrix4fv(param, 1, 1, structure.OriMat.ToMat4().to_array());
            param = gl.GetUniformLocation(shader, "structureCentre");
            if (param != -1) gl.Uniform4f(param, (float)structure.PlotCentre.X, (float)structure.PlotCentre.Y, (float)structure.PlotCentre.Z, 1);
            param = gl.GetUniformLocation(shader, "isTransparent");
            if (param != -1) gl.Uniform1i(param, plotSpecs.Transparent ? 1 : 0);
            param = gl.GetUniformLocation(shader, "isDepthFading");
            if (param != -1) gl.Uniform1i(param, plotSpecs.UseDepthFading ? 1 : 0);
            param = gl.GetUniformLocation(shader, "depthMinima");
            // Texture unit 0 is sent when the pass is not transparent.
            if (param != -1) gl.Uniform1i(param, plotSpecs.Transparent ? CMGraphicsEngine.kDepthMinimaTexture : 0);
            param = gl.GetUniformLocation(shader, "backgroundTexture");
            if (param != -1) gl.Uniform1i(param, CMGraphicsEngine.kBackgroundTexture);
            param = gl.GetUniformLocation(shader, "bondMaterial");
            if (param != -1) gl.Uniform4f(param, (float)structure.BondReflectivity.Ambient, (float)structure.BondReflectivity.Diffuse, (float)structure.BondReflectivity.Specular, structure.BondReflectivity.Focus);
            param = gl.GetUniformLocation(shader, "modelType");
            if (param != -1) gl.Uniform1i(param, (int)structure.ModelType);
            param = gl.GetUniformLocation(shader, "bondThinRadius");
            if (param != -1) gl.Uniform1f(param, (float)structure.ThinBondRadiusFrac);
            param = gl.GetUniformLocation(shader, "minimumRadius");
            if (param != -1) gl.Uniform1f(param, (float)structure.MinBallRadius);
            param = gl.GetUniformLocation(shader, "atomScale");
            // Atom scale applies only to ball-and-stick models; any other model sends 1.
            if (param != -1) gl.Uniform1f(param, structure.ModelType == CMModelType.kModelTypeBallAndStick ? (float)structure.BSSphereRadiusFrac : 1.0f);
            param = gl.GetUniformLocation(shader, "screenSize");
            if (param != -1) gl.Uniform2f(param, graphicsEngine.ViewportWidth, graphicsEngine.ViewportHeight);
            param = gl.GetUniformLocation(shader, "fullScreenSize");
            if (param != -1) gl.Uniform2f(param, (float)graphicsEngine.ImageWidth, (float)graphicsEngine.ImageHeight);
            param = gl.GetUniformLocation(shader, "lineWidth");
            if (param != -1) gl.Uniform1f(param, (float)(graphicsEngine.DPIScaleFactor() * structure.AtomBondLineWidth * hiQScale));
            param = gl.GetUniformLocation(shader, "ambientIntensity");
            // With ambient lighting off, the intensity is sent as zero rather than left at its
            // previous value.
            if (param != -1) gl.Uniform1f(param, plotSpecs.UseAmbientLighting ? (float)plotSpecs.AmbientIntensity : 0);

            // The light arrays' elements have consecutive locations, as the atom shaders use them.
            int lightPositions = gl.GetUniformLocation(shader, "lightPositions");
            int lightEnabled = gl.GetUniformLocation(shader, "lightEnabled");
            // The four lights are set only when the shader declares both arrays; light n goes to
            // base location plus n-1.
            if (lightPositions != -1 && lightEnabled != -1)
            {
                gl.Uniform1i(lightEnabled, plotSpecs.UseSpotlight1 ? 1 : 0);
                gl.Uniform4f(lightPositions, (float)plotSpecs.LightDirection1.X, (float)plotSpecs.LightDirection1.Y, (float)plotSpecs.LightDirection1.Z, (float)plotSpecs.PointIntensity1);
                gl.Uniform1i(lightEnabled + 1, plotSpecs.UseSpotlight2 ? 1 : 0);
                gl.Uniform4f(lightPositions + 1, (float)plotSpecs.LightDirection2.X, (float)plotSpecs.LightDirection2.Y, (float)plotSpecs.LightDirection2.Z, (float)plotSpecs.PointIntensity2);
                gl.Uniform1i(lightEnabled + 2, plotSpecs.UseSpotlight3 ? 1 : 0);
                gl.Uniform4f(lightPositions + 2, (float)plotSpecs.LightDirection3.X, (float)plotSpecs.LightDirection3.Y, (float)plotSpecs.LightDirection3.Z, (float)plotSpecs.PointIntensity3);
                gl.Uniform1i(lightEnabled + 3, plotSpecs.UseSpotlight4 ? 1 : 0);
                gl.Uniform4f(lightPositions + 3, (float)plotSpecs.LightDirection4.X, (float)plotSpecs.LightDirection4.Y, (float)plotSpecs.LightDirection4.Z, (float)plotSpecs.PointIntensity4);
            }
        }

        /// <summary>
        /// Points each bond attribute the shader declares at its field of the CMGraphicsBond
        /// records, one record per instance from record offset on. The compatibility shaders take
        /// the two ends at locations 1 and 2.
        /// </summary>
        private static void BindInstanceAttributes(uint shader, uint dataBuffer, int offset)
        {
            gl.BindBuffer(gl.ARRAY_BUFFER, dataBuffer);
            int stride = CMGraphicsBond.Size;
            // Byte start of the slice, computed in long so a large offset times the stride cannot
            // overflow int; e.g. offset 10 with a stride of 200 gives 2000.
            long start = (long)offset * stride;

            // Binds one float attribute by name, skipped if the shader lacks it. Divisor 1
            // advances it once per instance, so every vertex of one cylinder reads the same
            // record.
            void Float(string name, int size, int field)
            {
                int location = gl.GetAttribLocation(shader, name);
                if (location == -1) return;
                gl.VertexAttribPointer((uint)location, size, gl.FLOAT, false, stride, new IntPtr(start + field));
                gl.EnableVertexAttribArray((uint)location);
                gl.VertexAttribDivisor((uint)location, 1);
            }

            // Contexts other than Default also get the two ends at fixed locations 1 and 2; if the
            // shader names them as well, the named pointers below set the same data.
            if (gl.ContextVersion != GLContextVersion.Default)
            {
                gl.VertexAttribPointer(1, 3, gl.FLOAT, false, stride, new IntPtr(start + 0));
                gl.EnableVertexAttribArray(1);
                gl.VertexAttribDivisor(1, 1);
                gl.VertexAttribPointer(2, 3, gl.FLOAT, false, stride, new IntPtr(start + 12));
                gl.EnableVertexAttribArray(2);
                gl.VertexAttribDivisor(2, 1);
            }

            Float("vAtomOnePosition", 3, 0);
            Float("vAtomTwoPosition", 3, 12);
            Float("vBondColorOne", 3, 24);
            Float("vBondColorTwo", 3, 36);
            // Four floats: sphere radius 1 and 2, then ellipsoid radius 1 and 2, at 48 to 64.
            Float("vRadii", 4, 48);
            Float("vOffsets", 2, 72);
            // Either attribute name may be declared; both read the same two floats at 72.
            Float("vBondOffset", 2, 72);
            Float("vBondingPlane", 3, 144);
            Float("vBondLength", 1, 156);
            Float("vBondRadius", 1, 160);
            Float("vBondPosition", 3, 164);
            // Alpha at 180 and style at 188 each cover two floats; the float at 176 is not bound
            // as an attribute.
            Float("vDepthFadingAlpha", 2, 180);
            Float("vDepthFadingStyle", 2, 188);

            int styleLocation = gl.GetAttribLocation(shader, "vBondStyle");
            if (styleLocation != -1)
            {
                // The integer pointer call keeps style and selected as ints instead of converting
                // them to floats; both are read as one pair at 64.
                gl.VertexAttribIPointer((uint)styleLocation, 2, gl.INT, stride, new IntPtr(start + 64));
                gl.EnableVertexAttribArray((uint)styleLocation);
                gl.VertexAttribDivisor((uint)styleLocation, 1);
            }

            int rotationLocation = gl.GetAttribLocation(shader, "vBondRotationMatrix");
            if (rotationLocation != -1)
            {
                // A mat4 attribute takes four consecutive locations, each a vec4 of 16 bytes, at
                // byte 80, 96, 112 and 128 of the record.
                for (int row = 0; row < 4; row++)
                {
                    uint location = (uint)(rotationLocation + row);
                    gl.VertexAttribPointer(location, 4, gl.FLOAT, false, stride, new IntPtr(start + 80 + 16 * row));
                    gl.EnableVertexAttribArray(location);
                    gl.VertexAttribDivisor(location, 1);
                }
            }
        }

        #endregion
    }
}
