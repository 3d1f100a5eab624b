/*
 * Converts model atoms, atom labels, atom vectors and bond elbow joints into packed per-instance
 * structs, uploads them into OpenGL array buffers, and draws the result through Draw. Each Process
 * method fills a managed array of structs, copies it struct by struct into one unmanaged block,
 * passes that block to BufferData on one or two data buffers of the given buffer object, and then
 * frees it. Draw handles elbow joints first and atom vectors last. In between it picks the default
 * GL 3.2 path or the compatibility path by context version, and the compatibility path first
 * re-sorts buffers and rebuilds shader tables through SortFor320Profile. Label processing reads
 * texture coordinates that AtomLabelDataByStructure must already hold for each label atom.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using AlreDor.Model;
using CMUtils;
using CMUtils.Internal;
using GlmNet;

namespace AlreDor.CMGraphics
{
    public partial class CMGraphicsAtomsManager
    {
        /// <summary>
        /// Builds one CMGraphicsAtom per atom plus kNumAtomColors parallel RGBA color layers, so
        /// each sphere can be split among partial occupants. Within a layer, RGB is the occupant's
        /// element color and alpha is the running occupancy total up to and including that
        /// occupant. For example, occupancies of 0.6 and 0.3 give alphas 0.6 and 0.9, unless the
        /// second one sits in the last layer, which always gets 1.0. Layers beyond an atom's
        /// occupant count stay all zero from array initialisation.
        /// </summary>
        private void ProcessMultiColoredAtoms(List<CMAtom> atoms, CMStructure structure, CMGraphicsMultiColoredAtomBuffers buffers)
        {
            int num = atoms.Count;
            var data = new CMGraphicsAtom[num];
            // Rows are color layers and columns hold four floats per atom, so row-major storage
            // keeps each layer contiguous, which the BlockCopy further down depends on.
            var colorData = new float[CMGraphicsMultiColoredAtomBuffers.kNumAtomColors, num * 4];

            var elements = CMElements.CurrentElements;

            for (int i = 0; i < num; i++)
            {
                CMAtom atom = atoms[i];

                data[i].id = i;
                data[i].locationX = (float)atom.FracCoordinates.X;
                data[i].locationY = (float)atom.FracCoordinates.Y;
                data[i].locationZ = (float)atom.FracCoordinates.Z;

                var occupants = atom.Occupants;
                // An atom whose own occupant list is null or empty falls back to the occupants of
                // its site.
                if (occupants == null || occupants.Count == 0)
                {
                    occupants = atom.Site.Occupants;
                }

                float occupancySum = 0.0f;
                int occupantNum = 0;
                foreach (CMSiteOccupant occupant in occupants)
                {
                    if (occupantNum < CMGraphicsMultiColoredAtomBuffers.kNumAtomColors)
                    {
                        // The element color is looked up by symbol, and when no element table is
                        // loaded or no symbol matches, a fixed grey is used instead.
                        CMElement element = elements == null ? null : elements.FirstOrDefault(e => e.Symbol.Equals(occupant.Symbol));
                        CMColor color = element != null ? element.Color : new CMColor(0.5, 0.5, 0.51, 1.0);

                        colorData[occupantNum, i * 4] = (float)color.Red;
                        colorData[occupantNum, i * 4 + 1] = (float)color.Green;
                        colorData[occupantNum, i * 4 + 2] = (float)color.Blue;
                        // The last layer's alpha is forced to 1.0 so that layer covers whatever
                        // occupancy remains, even when the occupancies do not sum to one.
                        if (occupantNum < CMGraphicsMultiColoredAtomBuffers.kNumAtomColors - 1)
                        {
                            colorData[occupantNum, i * 4 + 3] = occupancySum + (float)occupant.Occupancy;
                        }
                        else
                        {
                            colorData[occupantNum, i * 4 + 3] = 1.0f;
                        }
                        occupancySum += (float)occupant.Occupancy;
                    }
                    // The counter keeps advancing past the layer limit, but those extra occupants
                    // get no layer of their own.
                    occupantNum++;
                }

                // With more occupants than layers, the last layer cannot stand for a single
                // element, so its color is overwritten with plain grey while its alpha stays 1.0.
                if (occupants.Count > CMGraphicsMultiColoredAtomBuffers.kNumAtomColors)
                {
                    colorData[CMGraphicsMultiColoredAtomBuffers.kNumAtomColors - 1, i * 4] = 0.5f;
                    colorData[CMGraphicsMultiColoredAtomBuffers.kNumAtomColors - 1, i * 4 + 1] = 0.5f;
                    colorData[CMGraphicsMultiColoredAtomBuffers.kNumAtomColors - 1, i * 4 + 2] = 0.5f;
                }

                // sphereStyle0 is fixed at zero here, while sphereStyle1 carries the atom's own
                // sphere style.
                data[i].sphereStyle0 = 0;
                data[i].sphereStyle1 = (int)atom.SphereStyle;
                data[i].selected = atom.Selected ? 1 : 0;
                data[i].radius = (float)atom.Radius;
                data[i].depthFadingAlpha = 1.0f;
                data[i].depthFadingStyle = 0;
            }

            // mYPtr is a cursor that steps through the block by CMGraphicsAtom.Size, while
            // unmanagedPointer keeps the start address for BufferData and FreeHGlobal.
            // StructureToPtr is passed false for deleting old contents because the block is
            // freshly allocated.
            IntPtr unmanagedPointer = Marshal.AllocHGlobal(CMGraphicsAtom.Size * num);
            IntPtr mYPtr = new IntPtr(unmanagedPointer.ToInt64());
            for (int i = 0; i < num; i++)
            {
                Marshal.StructureToPtr(data[i], mYPtr, false);
                mYPtr += CMGraphicsAtom.Size;
            }

            gl.BindBuffer(gl.GL_ARRAY_BUFFER, buffers.DataBufferOne);
            gl.BufferData(gl.GL_ARRAY_BUFFER, num * CMGraphicsAtom.Size, unmanagedPointer, gl.GL_DYNAMIC_COPY);

            // The second data buffer is filled only on the default context, and on the
            // compatibility context only DataBufferOne receives this data.
            if (gl.ContextVersion == GLContextVersion.Default)
            {
                gl.BindBuffer(gl.GL_ARRAY_BUFFER, buffers.DataBufferTwo);
                gl.BufferData(gl.GL_ARRAY_BUFFER, num * CMGraphicsAtom.Size, unmanagedPointer, gl.GL_DYNAMIC_COPY);
            }

            // one buffer per color
            float[] bufferData = new float[4 * num];
            // This is the byte count per color layer: four floats of four bytes each per atom.
            // Layer i is copied starting at byte i * bufferSize, so with num = 3 each layer is 48
            // bytes and layer 2 starts at byte 96 of colorData.
            int bufferSize = 16 * num;

            for (int i = 0; i < CMGraphicsMultiColoredAtomBuffers.kNumAtomColors; i++)
            {
                gl.BindBuffer(gl.GL_ARRAY_BUFFER, buffers.ColorBuffers[i]);
                Buffer.BlockCopy(colorData, i * bufferSize, bufferData, 0, bufferSize);
                gl.BufferData(gl.GL_ARRAY_BUFFER, bufferSize, bufferData, gl.GL_STATIC_DRAW);
            }

            // The unmanaged block is released only after BufferData has copied it into the GL
            // buffers.
            gl.BindBuffer(gl.GL_ARRAY_BUFFER, 0);
            Marshal.FreeHGlobal(unmanagedPointer);
        }

        /// <summary>
        /// Fills one CMGraphicsAtomLabel per label atom with the atom's position and radius, a unit
        /// direction for offsetting the label, the radius of the drawn atom outline along that
        /// direction, and the label's texture coordinates from AtomLabelDataByStructure. When the
        /// structure has no entry there, nothing is uploaded and buffers keep their old contents.
        /// </summary>
        private void ProcessLabels(List<CMAtom> labelAtoms, CMStructure structure, CMGraphicsAtomLabelBuffers buffers)
        {
            if (!AtomLabelDataByStructure.ContainsKey(structure))
                return;

            int numLabelAtoms = labelAtoms.Count;
            var data = new CMGraphicsAtomLabel[numLabelAtoms];

            int numLabelsDrawn = 0;
            vec2 labelDirection = GetPositionForAtomLabel(structure.AtomLabelPosition);

            // Auto-positioning runs before the loop so that each atom's LabelBearing is current
            // when it is read below.
            if (structure.AtomLabelAutoPosition)
            {
                AutoPositionLabelsForStructure(structure);
            }

            Dictionary<CMAtom, CMGraphicsLabel> labelData = AtomLabelDataByStructure[structure];

            foreach (CMAtom at in labelAtoms)
            {
                data[numLabelsDrawn].locationX = (float)at.FracCoordinates.X;
                data[numLabelsDrawn].locationY = (float)at.FracCoordinates.Y;
                data[numLabelsDrawn].locationZ = (float)at.FracCoordinates.Z;
                data[numLabelsDrawn].radius = (float)at.Radius;

                if (structure.AtomLabelAutoPosition)
                {
                    // LabelBearing is in degrees and the offset direction is (sin b, -cos b), so a
                    // bearing of 0 gives (0, -1) and a bearing of 90 gives (1, 0).
                    double bearing = (double)at.LabelBearing * CMMath.DegToRad;
                    float ellipseRadius = 0.0f;
                    // In this branch, any model type not listed leaves the outline radius at zero.
                    switch (structure.ModelType)
                    {
                        case CMModelType.kModelTypeBallAndStick:
                        case CMModelType.kModelTypePolyhedral:
                            ellipseRadius = (float)Math.Max(at.Radius * structure.BSSphereRadiusFrac, structure.MinBSSphereRadius);
                            break;
                        case CMModelType.kModelTypeSpaceFilling:
                            ellipseRadius = (float)Math.Max(at.Radius, structure.MinBallRadius);
                            break;
                        case CMModelType.kModelTypeStick:
                            // The stick minimum is the ball-and-stick minimum rescaled by
                            // StickRadiusFrac / BSSphereRadiusFrac, the same factor that scales
                            // the radius itself.
                            ellipseRadius = (float)Math.Max(at.Radius * structure.StickRadiusFrac, structure.MinBSSphereRadius * structure.StickRadiusFrac / structure.BSSphereRadiusFrac);
                            break;
                        case CMModelType.kModelTypeThermalEllipsoid:
                            if (at.PlotEllipsoidAsSphere)
                            {
                                ellipseRadius = (float)structure.EllipsoidSphereRadius;
                            }
                            else
                            {
                                var labelDirection2 = new CMVector(Math.Sin(bearing), -Math.Cos(bearing), 0.0);

                                // The rows of OrthoAxes are read as axis end points in orthogonal
                                // coordinates. Subtracting the atom position turns them into axis
                                // vectors relative to the atom, and the outline radius is then
                                // measured along the label direction.
                                var origAxes = at.OrthoAxes;
                                CMVector atomPos = at.OrthoCoordinates;

                                var ex = new CMVector(origAxes.Matrix[0, 0], origAxes.Matrix[0, 1], origAxes.Matrix[0, 2]);
                                ex = CMVectorMath.SubtractVector(ex, atomPos);
                                var ey = new CMVector(origAxes.Matrix[1, 0], origAxes.Matrix[1, 1], origAxes.Matrix[1, 2]);
                                ey = CMVectorMath.SubtractVector(ey, atomPos);
                                var ez = new CMVector(origAxes.Matrix[2, 0], origAxes.Matrix[2, 1], origAxes.Matrix[2, 2]);
                                ez = CMVectorMath.SubtractVector(ez, atomPos);

                                origAxes = new CMMatrix(ex, ey, ez);

                                ellipseRadius = GetBoundaryEllipseRadius(origAxes, labelDirection2);
                            }
                            break;
                    }

                    data[numLabelsDrawn].labelPositionX = (float)Math.Sin(bearing);
                    data[numLabelsDrawn].labelPositionY = -(float)Math.Cos(bearing);
                    data[numLabelsDrawn].labelRadius = ellipseRadius;
                }
                else
                {
                    // With fixed positioning every label uses the shared labelDirection derived
                    // from AtomLabelPosition, and any model type not named falls back to the
                    // ball-and-stick radius.
                    float ellipseRadius = 0.0f;
                    switch (structure.ModelType)
                    {
                        case CMModelType.kModelTypeSpaceFilling:
                            ellipseRadius = (float)Math.Max(at.Radius, structure.MinBallRadius);
                            break;
                        case CMModelType.kModelTypeThermalEllipsoid:
                            if (at.PlotEllipsoidAsSphere)
                            {
                                ellipseRadius = (float)structure.EllipsoidSphereRadius;
                            }
                            else
                            {
                                var labelDirection2 = new CMVector(labelDirection.x, labelDirection.y, 0.0);

                                var origAxes = at.OrthoAxes;
                                CMVector atomPos = at.OrthoCoordinates;

                                var ex = new CMVector(origAxes.Matrix[0, 0], origAxes.Matrix[0, 1], origAxes.Matrix[0, 2]);
                                ex = CMVectorMath.SubtractVector(ex, atomPos);
                                var ey = new CMVector(origAxes.Matrix[1, 0], origAxes.Matrix[1, 1], origAxes.Matrix[1, 2]);
                                ey = CMVectorMath.SubtractVector(ey, atomPos);
                                var ez = new CMVector(origAxes.Matrix[2, 0], origAxes.Matrix[2, 1], origAxes.Matrix[2, 2]);
                                ez = CMVectorMath.SubtractVector(ez, atomPos);

                                origAxes = new CMMatrix(ex, ey, ez);

                                ellipseRadius = GetBoundaryEllipseRadius(origAxes, labelDirection2);
                            }
                            break;
                        case CMModelType.kModelTypeBallAndStick:
                        case CMModelType.kModelTypePolyhedral:
                        case CMModelType.kModelTypeStick:
                        default:
                            ellipseRadius = (float)Math.Max(at.Radius * structure.BSSphereRadiusFrac, structure.MinBSSphereRadius);
                            break;
                    }

                    data[numLabelsDrawn].labelPositionX = labelDirection.x;
                    data[numLabelsDrawn].labelPositionY = labelDirection.y;
                    data[numLabelsDrawn].labelRadius = ellipseRadius;
                }

                // This indexer throws if an atom in labelAtoms has no entry in the structure's
                // label data.
                CMGraphicsLabel label = labelData[at];
                data[numLabelsDrawn].labelTexCoordsL = label.TexCoordTopLeft.X;
                data[numLabelsDrawn].labelTexCoordsT = label.TexCoordTopLeft.Y;
                data[numLabelsDrawn].labelTexCoordsR = label.TexCoordBottomRight.X;
                data[numLabelsDrawn].labelTexCoordsB = label.TexCoordBottomRight.Y;

                data[numLabelsDrawn].depthFadingAlpha = 1.0f;
                data[numLabelsDrawn].depthFadingStyle = 0;

                numLabelsDrawn++;
            }

            // numLabelsDrawn equals the number of label atoms here, since each atom in the loop
            // produces exactly one entry.
            buffers.Total = numLabelsDrawn;

            IntPtr unmanagedPointer = Marshal.AllocHGlobal(CMGraphicsAtomLabel.Size * numLabelAtoms);
            IntPtr mYPtr = new IntPtr(unmanagedPointer.ToInt64());
            for (int i = 0; i < numLabelsDrawn; i++)
            {
                Marshal.StructureToPtr(data[i], mYPtr, false);
                mYPtr += CMGraphicsAtomLabel.Size;
            }

            gl.BindBuffer(gl.GL_ARRAY_BUFFER, buffers.DataBufferOne);
            gl.BufferData(gl.GL_ARRAY_BUFFER, numLabelsDrawn * CMGraphicsAtomLabel.Size, unmanagedPointer, gl.GL_DYNAMIC_COPY);

            // Unlike the multi-colored atoms, both label data buffers are filled whatever the
            // context version.
            gl.BindBuffer(gl.GL_ARRAY_BUFFER, buffers.DataBufferTwo);
            gl.BufferData(gl.GL_ARRAY_BUFFER, numLabelsDrawn * CMGraphicsAtomLabel.Size, unmanagedPointer, gl.GL_DYNAMIC_COPY);

            gl.BindBuffer(gl.GL_ARRAY_BUFFER, 0);
            Marshal.FreeHGlobal(unmanagedPointer);
        }

        //This is used in GL3+ to buffer all the atom vector stick data once.
        private void ProcessAtomVectors(List<CMAtomVector> vectors, CMStructure structure, CMGraphicsAtomVectorBuffers buffers)
        {
            // Builds one instance record per atom vector, holding its center, length, color and
            // selection flag plus a rotation that turns the stick's up axis (0, 1, 0) onto the
            // vector's direction, and uploads the records to both vector data buffers.
            buffers.Structure = structure;
            buffers.Total = vectors.Count;

            CMMatrix orientationMatrix;

            // Molecules use an identity orientation. For crystals, the matrix derived from the
            // direct metric tensor turns fractional deltas into Cartesian ones, so the stick
            // direction is measured in real space.
            if (structure.IsMolecule)
            {
                orientationMatrix = CMMatrixMath.Identity();
            }
            else
            {
                CMCrystal crystal = structure as CMCrystal;
                CMMatrix metricTensor = crystal.DirectMetricTensor;
                orientationMatrix = CMMatrixMath.OrientationMatrixWithMetricTensor(metricTensor);
            }

            int total = vectors.Count;
            var data = new CMGraphicsAtomVector[total];
            int atomVectorNum = 0;

            // calculate the rotation matrix to align the vector (symmetric stick)
            CMVector upVector = new CMVector(0.0, 1.0, 0.0);

            foreach (CMAtomVector vector in vectors)
            {
                CMAtom atom = vector.HostAtom;
                CMVector delta = CMVectorMath.SubtractVector(vector.FracCoordinates, atom.FracCoordinates);

                data[atomVectorNum].length = (float)vector.Length;
                // For the from-atom style the stick is half the vector length and is centered
                // halfway to the vector's tip, so it runs outward from the atom. Other styles keep
                // the full length centered on the atom.
                if (vector.Style == CMAtomVectorStyle.kAtomVectorStyleFromAtom)
                {
                    data[atomVectorNum].length /= 2.0f;
                }

                data[atomVectorNum].locationX = (float)atom.FracCoordinates.X;
                data[atomVectorNum].locationY = (float)atom.FracCoordinates.Y;
                data[atomVectorNum].locationZ = (float)atom.FracCoordinates.Z;

                if (vector.Style == CMAtomVectorStyle.kAtomVectorStyleFromAtom)
                {
                    data[atomVectorNum].locationX += (float)(delta.X / 2.0);
                    data[atomVectorNum].locationY += (float)(delta.Y / 2.0);
                    data[atomVectorNum].locationZ += (float)(delta.Z / 2.0);
                }

                CMVector normedDelta = CMVectorMath.MultiplyMatrix(delta, orientationMatrix);
                CMVectorMath.NormalizeInPlace(normedDelta);
                // For example, a direction of (1, 0, 0) crossed with up gives the axis (0, 0, 1),
                // and the angle is -acos(0) = -π/2.
                CMVector rotationAxis = CMVectorMath.Cross(normedDelta, upVector);

                // angle between origVect and newVector
                float angle = -(float)Math.Acos(normedDelta.Y);

                // A zero cross product means the direction is parallel or antiparallel to up,
                // where the angle comes out as 0 or -π.
                var axis = new vec3((float)rotationAxis.X, (float)rotationAxis.Y, (float)rotationAxis.Z);
                // Any axis perpendicular to up serves then, so the x axis is used.
                if (axis.x * axis.x + axis.y * axis.y + axis.z * axis.z == 0.0f)
                {
                    axis = new vec3(1.0f, 0.0f, 0.0f);
                }

                mat4 rotationMatrix = glm.rotate(angle, axis);

                // All sixteen entries of the 4x4 rotation are copied in index order into the flat
                // fields of the record.
                data[atomVectorNum].rotationMatrix00 = rotationMatrix[0, 0];
                data[atomVectorNum].rotationMatrix01 = rotationMatrix[0, 1];
                data[atomVectorNum].rotationMatrix02 = rotationMatrix[0, 2];
                data[atomVectorNum].rotationMatrix03 = rotationMatrix[0, 3];

                data[atomVectorNum].rotationMatrix10 = rotationMatrix[1, 0];
                data[atomVectorNum].rotationMatrix11 = rotationMatrix[1, 1];
                data[atomVectorNum].rotationMatrix12 = rotationMatrix[1, 2];
                data[atomVectorNum].rotationMatrix13 = rotationMatrix[1, 3];

                data[atomVectorNum].rotationMatrix20 = rotationMatrix[2, 0];
                data[atomVectorNum].rotationMatrix21 = rotationMatrix[2, 1];
                data[atomVectorNum].rotationMatrix22 = rotationMatrix[2, 2];
                data[atomVectorNum].rotationMatrix23 = rotationMatrix[2, 3];

                data[atomVectorNum].rotationMatrix30 = rotationMatrix[3, 0];
                data[atomVectorNum].rotationMatrix31 = rotationMatrix[3, 1];
                data[atomVectorNum].rotationMatrix32 = rotationMatrix[3, 2];
                data[atomVectorNum].rotationMatrix33 = rotationMatrix[3, 3];

                data[atomVectorNum].colorR = (float)vector.Color.Red;
                data[atomVectorNum].colorG = (float)vector.Color.Green;
                data[atomVectorNum].colorB = (float)vector.Color.Blue;

                data[atomVectorNum].selected = vector.Selected ? 1 : 0;

                atomVectorNum++;
            }

            IntPtr unmanagedPointer = Marshal.AllocHGlobal(CMGraphicsAtomVector.Size * total);
            IntPtr mYPtr = new IntPtr(unmanagedPointer.ToInt64());
            for (int i = 0; i < total; i++)
            {
                Marshal.StructureToPtr(data[i], mYPtr, false);
                mYPtr += CMGraphicsAtomVector.Size;
            }

            gl.BindBuffer(gl.GL_ARRAY_BUFFER, buffers.VectorDataBufferOne);
            gl.BufferData(gl.GL_ARRAY_BUFFER, CMGraphicsAtomVector.Size * total, unmanagedPointer, gl.GL_STATIC_DRAW);

            gl.BindBuffer(gl.GL_ARRAY_BUFFER, buffers.VectorDataBufferTwo);
            gl.BufferData(gl.GL_ARRAY_BUFFER, CMGraphicsAtomVector.Size * total, unmanagedPointer, gl.GL_STATIC_DRAW);

            Marshal.FreeHGlobal(unmanagedPointer);
            // Total is set again from the loop counter, which matches vectors.Count.
            buffers.Total = atomVectorNum;
        }

        /// <summary>
        /// Packs one CMGraphicsAtom per elbow joint card into either the plain or the rendered
        /// buffer set, chosen by isPlain, and uploads the same data into both data buffers of that
        /// set.
        /// </summary>
        private void ProcessElbowJoints(List<CMGraphicsElbowJointCard> elbows, CMStructure structure, bool isPlain, CMGraphicsElbowBuffers buffers)
        {
            var graphicsBuffers = isPlain ? buffers.PlainAtomBuffers : buffers.RenderedAtomBuffers;

            int numElbows = elbows.Count;
            var data = new CMGraphicsAtom[numElbows];

            int numElbowsDrawn = 0;
            foreach (CMGraphicsElbowJointCard elbowJointCard in elbows)
            {
                CMAtom atom = elbowJointCard.Atom;
                CMBond bond = elbowJointCard.Bond;

                CMColor color;
                CMBondStyle style = bond.Style;
                // Dual-band bond styles take the joint color from the atom, and every other style
                // uses the bond's first color.
                if (style == CMBondStyle.kBondStyleDualBandCylinder ||
                    style == CMBondStyle.kBondStyleThinDualBandCylinder ||
                    style == CMBondStyle.kBondStyleRenderedDualBandCylinder ||
                    style == CMBondStyle.kBondStyleRenderedThinDualBandCylinder)
                {
                    color = atom.Color;
                }
                else
                {
                    color = bond.Color1;
                }

                data[numElbowsDrawn].id = numElbowsDrawn;
                data[numElbowsDrawn].colorR = (float)color.Red;
                data[numElbowsDrawn].colorG = (float)color.Green;
                data[numElbowsDrawn].colorB = (float)color.Blue;
                data[numElbowsDrawn].colorA = 1.0f;

                CMVector fracCoordinates = atom.FracCoordinates;

                data[numElbowsDrawn].locationX = (float)fracCoordinates.X;
                data[numElbowsDrawn].locationY = (float)fracCoordinates.Y;
                data[numElbowsDrawn].locationZ = (float)fracCoordinates.Z;
                // sphereStyle0 is 0 for thin bond styles and 1 otherwise.
                data[numElbowsDrawn].sphereStyle0 = CMGraphicsBondsManager.IsBondStyleThin(bond.Style) ? 0 : 1;
                // The radius comes from the card, not from the atom.
                data[numElbowsDrawn].radius = elbowJointCard.Radius;
                data[numElbowsDrawn].depthFadingAlpha = 1.0f;
                data[numElbowsDrawn].depthFadingStyle = 0;
                numElbowsDrawn++;
            }

            graphicsBuffers.Structure = structure;
            graphicsBuffers.Total = numElbows;

            IntPtr unmanagedPointer = Marshal.AllocHGlobal(CMGraphicsAtom.Size * numElbows);
            IntPtr mYPtr = new IntPtr(unmanagedPointer.ToInt64());
            for (int i = 0; i < numElbows; i++)
            {
                Marshal.StructureToPtr(data[i], mYPtr, false);
                mYPtr += CMGraphicsAtom.Size;
            }

            gl.BindBuffer(gl.GL_ARRAY_BUFFER, graphicsBuffers.DataBufferOne);
            gl.BufferData(gl.GL_ARRAY_BUFFER, CMGraphicsAtom.Size * numElbows, unmanagedPointer, gl.GL_STATIC_DRAW);

            gl.BindBuffer(gl.GL_ARRAY_BUFFER, graphicsBuffers.DataBufferTwo);
            gl.BufferData(gl.GL_ARRAY_BUFFER, CMGraphicsAtom.Size * numElbows, unmanagedPointer, gl.GL_STATIC_DRAW);

            Marshal.FreeHGlobal(unmanagedPointer);
        }

        // MARK: OpenGL 3.2+ Drawing

        public void Draw(CMGraphicsEngine graphicsEngine)
        {
            // In both profiles elbow joints are drawn first and atom vectors last. The
            // compatibility profile re-sorts and rebuilds tables before drawing and draws outlines
            // before equators, while the default profile draws equators first.
            DrawElbowJoints(graphicsEngine);
            if (gl.ContextVersion == GLContextVersion.Default)
            {
                // GL3.2
                DrawAtoms(graphicsEngine);
                DrawEllipsoids(graphicsEngine);
                DrawEllipsoidAxes(graphicsEngine);
                DrawEllipsoidEquators(graphicsEngine);
                DrawEllipsoidOutlines(graphicsEngine);
                DrawAtomLabels(graphicsEngine);
            }
            else
            {
                // GL3.2-ES
                SortFor320Profile();

                DrawAtoms(graphicsEngine);
                DrawCompatibilityEllipsoids(graphicsEngine);
                DrawEllipsoidAxes(graphicsEngine);
                DrawCompatibilityEllipsoidOutlines(graphicsEngine);
                DrawCompatibilityEllipsoidEquators(graphicsEngine);
                DrawCompatibilityAtomLabels(graphicsEngine);
            }

            DrawAtomVectors(graphicsEngine);
        }

        /// <summary>
        /// Prepares buffers for the compatibility profile. It sorts single-color and ellipsoid
        /// buffers, rebuilds shader tables for multi-colored atoms and ellipsoids, and sorts elbow
        /// buffers only when their structure is in stick mode.
        /// </summary>
        private void SortFor320Profile()
        {
            foreach (CMGraphicsAtomBuffers buffers in AllSingleColorAtomBuffers)
            {
                buffers.SortAtomsStandard();
            }
            foreach (CMGraphicsMultiColoredAtomBuffers buffers in AllMultiColorAtomBuffers)
            {
                buffers.RebuildShaderTables();
            }

            foreach (CMGraphicsAtomBuffers buffers in AllEllipsoidBuffers)
            {
                buffers.SortEllispoidsStandard();
                buffers.RebuildShaderTablesForEllipsoids();
            }

            foreach (CMGraphicsElbowBuffers buffers in AllElbowBuffers)
            {
                // The check reads the plain buffer set's structure, and when that is stick mode it
                // sorts both sets.
                if (buffers.PlainAtomBuffers.Structure.ModelType == CMModelType.kModelTypeStick)
                {
                    buffers.PlainAtomBuffers.SortAtomsStandard();
                    buffers.RenderedAtomBuffers.SortAtomsStandard();
                }
            }

            foreach (CMGraphicsAtomLabelBuffers buffers in AllLabelBuffers)
            {
                List<CMGraphicsAtomLabelCard> labels;
                // Label buffers whose structure has no entry in LabelsToDraw are skipped. The
                // others have auto-positioning rerun here regardless of the structure's
                // AtomLabelAutoPosition setting.
                LabelsToDraw.TryGetValue(buffers.Structure, out labels);
                if (labels == null)
                {
                    continue;
                }

                AutoPositionLabelsForStructure(buffers.Structure);
            }
        }
    }
}
