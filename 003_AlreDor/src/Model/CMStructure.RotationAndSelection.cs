/*
 * Turns the structure's atoms, bonds and orientation into what the viewer shows: atom labels,
 * per-molecule colours, whole-view and selection rotations, lattice-space view directions,
 * selection edits and ring reports in the log window. Rotate, ApplyRotationMatrix, FastRotate and
 * the SetViewDirection methods all update OriMat while keeping PlotCentre at the same point of the
 * structure. All but FastRotate end in ApplyOrientationMatrix, which recomputes orthogonal
 * coordinates for visible atoms only. Those atoms come from the VisibleAtomsForFastRotation
 * snapshot, which is rebuilt only when at least a second has passed since DateLastRotated.
 * CompleteRotation brings the hidden atoms up to date afterwards. The ring methods map their
 * best-fit plane and centroid back through the inverse of OriMat, so they report them in lattice
 * terms rather than screen terms.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CMUtils;
using log4net;
using System.Globalization;
using System.Threading.Tasks;
using AlreDor.Utils;

namespace AlreDor.Model
{
    public abstract partial class CMStructure : CMIRedBlueStereo, ICloneable
    {
        /// <summary>
        /// Per-atom snapshot of fractional coordinates and transposed XPA as plain arrays, so the
        /// parallel loop in UpdateOrthoCoordinates reads no atom properties; changes made to an
        /// atom after its snapshot is built are not seen until the snapshot is rebuilt.
        /// </summary>
        struct VisibleAtom {
            public double[] coordinates;            // fractional coordinates as a double
            public double[,] xpaTranspose;          // XPA array as a double, transposed
            public CMAtom atom;
        }

        /// <summary>
        /// Builds the label text for one atom according to AtomLabelType; unrecognised types and
        /// the height-fraction type give an empty string, never null.
        /// </summary>
        public virtual string LabelForAtom(CMAtom atom)
        {
            string lbl = null;
            switch (AtomLabelType)
            {
                case CMAtomLabelType.kAtomLabelTypeElement:
                    lbl = atom.PrincipalElementSymbol();
                    break;
                case CMAtomLabelType.kAtomLabelTypeFracCoordinates:
                    lbl = string.Format(CultureInfo.InvariantCulture, "{0:G2} {1:G2} {2:G2} Å", atom.FracCoordinates.X, atom.FracCoordinates.Y, atom.FracCoordinates.Z);
                    break;
                case CMAtomLabelType.kAtomLabelTypeNumber:
                    // Numbers are 1-based positions in Atoms, so the first atom is "1"; an atom
                    // not found in Atoms gets "0" because IndexOf returns -1.
                    lbl = string.Format(CultureInfo.InvariantCulture, "{0}", 1 + Atoms.IndexOf(atom));
                    break;
                case CMAtomLabelType.kAtomLabelTypeSite:
                    lbl = atom.LabelForAtomOrSite();
                    break;
                case CMAtomLabelType.kAtomLabelTypeHeight:
                    lbl = string.Format(CultureInfo.InvariantCulture, "{0:G3} Å", atom.OrthoCoordinates.Z);
                    break;
                case CMAtomLabelType.kAtomLabelTypeAxialHeight:
                    // What axis is most nearly along the view direction
                    var vx = new CMVector(1, 0, 0);
                    var vy = new CMVector(0, 1, 0);
                    var vz = new CMVector(0, 0, 1);
                    var vviewDn = ViewDn;
                    double dx = CMVectorMath.IncludedAngle(vx, vviewDn);
                    double dy = CMVectorMath.IncludedAngle(vy, vviewDn);
                    double dz = CMVectorMath.IncludedAngle(vz, vviewDn);
                    // Each angle is folded into 0..90 so that an axis pointing away from the
                    // viewer counts as well as one pointing toward it; for a ViewDn of (0,0,-1),
                    // dz is 180, folds to 0, and z is picked.
                    if (dx > 90) dx = 180 - dx; if (dy > 90) dy = 180 - dy; if (dz > 90) dz = 180 - dz;
                    double ch = 0;
                    char axis = '?';
                    // Strict comparisons mean that any tie for the smallest angle falls through to
                    // z; for a view along (1,1,0), dx and dy are both 45 and dz is 90, yet the
                    // label uses z.
                    if (dx < dy && dx < dz)
                    {
                        axis = 'x'; ch = atom.FracCoordinates.X;
                    }
                    else if (dy < dx && dy < dz)
                    {
                        axis = 'y'; ch = atom.FracCoordinates.Y;
                    }
                    else
                    {
                        axis = 'z'; ch = atom.FracCoordinates.Z;
                    }
                    lbl = string.Format(CultureInfo.InvariantCulture, "{0}={1:G3} Å", axis, ch);
                    break;
                case CMAtomLabelType.kAtomLabelTypeHeightFraction:
                    lbl = ""; // not implemented
                    break;
                case CMAtomLabelType.kAtomLabelTypeFracXCoordinate:
                    lbl = string.Format(CultureInfo.InvariantCulture, "{0:G3} Å", atom.FracCoordinates.X);
                    break;
                case CMAtomLabelType.kAtomLabelTypeFracYCoordinate:
                    lbl = string.Format(CultureInfo.InvariantCulture, "{0:G3} Å", atom.FracCoordinates.Y);
                    break;
                case CMAtomLabelType.kAtomLabelTypeFracZCoordinate:
                    lbl = string.Format(CultureInfo.InvariantCulture, "{0:G3} Å", atom.FracCoordinates.Z);
                    break;
                default:
                    lbl = "";
                    break;
            }
            return lbl;
        }

        /// <summary>
        /// Recentres the plot on the centre of gravity, redimensions the plot, then sets Scale to
        /// zero; Scale is cleared only after the redimensioning step.
        /// </summary>
        public void RequestAutoScale()
        {
            PlotCentre = CentreOfGravity();
            RedimensionPlot();
            PlotSpecs.Scale = 0;
        }

        /// <summary>
        /// Bonding is reset before the view is rescaled, so the rescale works on the freshly bonded
        /// structure.
        /// </summary>
        public virtual void Generate()
        {
            ResetBonding();
            RequestAutoScale();
        }


        /// <summary>
        /// Gives every atom of a molecule one colour, with the hues of successive molecules spread
        /// evenly from 0 to 240 at full saturation, 50 lightness and full alpha; it does nothing
        /// when no molecules are found.
        /// </summary>
        public virtual void ColorByMolecule()
        {
            List<List<CMAtom>> molecules = ArrayOfMolecules();
            if (molecules == null || molecules.Count == 0) return;

            WindowLogger.Instance.InfoFormat(CultureInfo.InvariantCulture, "Found {0} visible molecules in \" {1}\"", molecules.Count, Name);

            double scale = 0;
            // The step divides 240 by the gaps between molecules; four molecules give a step of 80
            // and hues 0, 80, 160 and 240, while a single molecule keeps a step of 0 and gets hue
            // 0.
            if (molecules.Count > 1)
                scale = 240.0 / (molecules.Count - 1);
            double hue = 0.0f;
            foreach (var mol in molecules)
            {
                var color = CMColor.FromHSL(hue, 100, 50, 100);
                foreach (var atom in mol)
                {
                    atom.Color = color.Clone();
                }
                hue += scale;
            }
        }

        /// <summary>
        /// Breadth-first walk over primary bonds from targetAtom, following each bond from Atom1 to
        /// Atom2 only; the result starts with targetAtom, adds each atom once, and is null when
        /// there are no primary bonds; passing null for the array makes the method build its own
        /// sorted array.
        /// </summary>
        public List<CMAtom> MoleculeContainingAtom(CMAtom targetAtom, CMBond[] primaryBondsArray)
        {
            if (primaryBondsArray == null)
            {
                primaryBondsArray = SortedArrayForOneSidedPrimaryBondSearch().ToArray();
            }
            int nPrimaryBonds = primaryBondsArray.Length;
            if (nPrimaryBonds == 0)
                return null;

            var atomArray = new List<CMAtom>();
            atomArray.Add(targetAtom);
            int atomIndex = 0;

            CMAtom anAtom = targetAtom;
            while (anAtom != null)
            {
                // Relies on all bonds that share an Atom1 sitting together from the returned
                // index; the inner loop stops at the first bond whose Atom1 differs.
                if (FindBondWithAtom1(anAtom, primaryBondsArray.ToList(), out int index))
                {
                    while (index < nPrimaryBonds)
                    {
                        CMBond aBond = primaryBondsArray[index++];
                        if (aBond.Atom1 != anAtom)
                        {
                            break;
                        }
                        CMAtom anotherAtom = aBond.Atom2;
                        if (!atomArray.Contains(anotherAtom))
                        {
                            atomArray.Add(anotherAtom);
                        }
                    }
                }
                // atomArray is both the result and the queue, and atomIndex is the read cursor;
                // the walk ends when the cursor reaches the last atom added.
                if (atomIndex < atomArray.Count - 1)
                {
                    anAtom = atomArray[++atomIndex];
                }
                else
                {
                    anAtom = null;
                }
            }
            return atomArray;
        }

        /// <summary>
        /// The base class accepts every point; subclasses may override this to limit which points
        /// count as in range.
        /// </summary>
        public virtual bool RangeIncludesPoint(CMVector pt)
        {
            return true;
        }

        /// <summary>
        /// Maps each polyhedron's host atom to that polyhedron; if two polyhedra share a host, the
        /// later one in Polyhedra wins; a null Polyhedra gives an empty dictionary.
        /// </summary>
        public Dictionary<CMAtom, CMPolyhedron> IndexPolyhedraByHostAtom()
        {
            Dictionary<CMAtom, CMPolyhedron> dict = new Dictionary<CMAtom, CMPolyhedron>();
            if (Polyhedra != null)
            {
                foreach (CMPolyhedron p in Polyhedra)
                {
                    dict[p.HostAtom] = p;
                }
            }
            return dict;
        }

 


        /**********************************************************
         *
         * Rotation of visible stuff
         *
         *
         **********************************************************/


        public void Rotate(float xAmount, float yAmount, float zAmount)
        {
            // matrix for rotation
            CMMatrix rotMat = CMMatrixMath.MatrixForRotation(xAmount, yAmount, zAmount);
            // The angles go to CMMatrixMath.MatrixForRotation, and the result is combined with the
            // current orientation, not used in its place.
            ApplyRotationMatrix(rotMat);
        }

        /// <summary>
        /// The rotation is multiplied on the left of OriMat, so it acts in the already-oriented
        /// frame, and the view direction is updated along with it.
        /// </summary>
        public void ApplyRotationMatrix(CMMatrix rotMat)
        {
            CMMatrix orientationMatrix = CMMatrixMath.MultiplyMatrix(rotMat, OriMat);
            ApplyOrientationMatrix(orientationMatrix);
        }

        /// <summary>
        /// Rotates the selected atoms about their own centre without changing the view; nothing
        /// moves when fewer than two atoms are selected or when OriMat cannot be inverted.
        /// </summary>
        public virtual void RotateSelection(float xDegrees, float yDegrees, float zDegrees)
        {
            if (NumSelectedAtoms < 1)
                return;

            var rotMat = CMMatrixMath.MatrixForRotation(xDegrees, yDegrees, zDegrees);

            List<CMAtom> selection = SelectedAtoms.ToList();
            if (selection.Count < 2) return;

            bool invertible = CMMatrixMath.Invert(OriMat, out CMMatrix orientationMatInverse);
            if (!invertible)
            {
                Logger.Instance.Warn("error inverting orientation matrix");
                return;
            }
            CMVector selectionCentre = CentreOfSelection();

            foreach (CMAtom atom in selection)
            {
                // Each position is shifted so the selection centre is the origin, rotated, then
                // shifted back, so the centre itself stays fixed.
                CMVector minusOrigin = CMVectorMath.SubtractVector(atom.OrthoCoordinates, selectionCentre);
                CMVector rotatedOrthoCoord = CMMatrixMath.MultiplyVector(rotMat, minusOrigin);
                atom.OrthoCoordinates = CMVectorMath.Add(rotatedOrthoCoord, selectionCentre);
                // Fractional coordinates are recomputed from the new orthogonal ones with the
                // inverse orientation, so a later recompute from fractional coordinates reproduces
                // the rotated position.
                atom.FracCoordinates = CMMatrixMath.MultiplyVector(orientationMatInverse, atom.OrthoCoordinates);

                // do axes too (orgeom.c)
                for (int i = 0; i < 3; ++i)
                {
                    // The three entries of OrthoAxes are moved like points, about the same
                    // selection centre and with the same matrix as the atom.
                    var ax = atom.OrthoAxes[i];
                    minusOrigin = CMVectorMath.SubtractVector(ax, selectionCentre);
                    rotatedOrthoCoord = CMMatrixMath.MultiplyVector(rotMat, minusOrigin);
                    atom.OrthoAxes[i] = CMVectorMath.Add(rotatedOrthoCoord, selectionCentre);
                }
            }
        }

        /// <summary>
        /// Shorthand that also recomputes ViewDn and allows the visible-atom cache.
        /// </summary>
        public void ApplyOrientationMatrix(CMMatrix newOriMat)
        {
            ApplyOrientationMatrix(newOriMat, true);
        }

        // matrix times a vector
        public static CMVector MultiplyVector(double[,] matrix, double[] vector)
        {

            // Row-by-vector product over the first three entries of each, returning a new vector;
            // the inputs are unchanged.
            var vecOut = new CMVector();

            vecOut.X1 = matrix[0, 0] * vector[0] + matrix[0, 1] * vector[1] + matrix[0, 2] * vector[2];
            vecOut.X2 = matrix[1, 0] * vector[0] + matrix[1, 1] * vector[1] + matrix[1, 2] * vector[2];
            vecOut.X3 = matrix[2, 0] * vector[0] + matrix[2, 1] * vector[1] + matrix[2, 2] * vector[2];
            return vecOut;
        }


        // matrix times a matrix
        public static CMMatrix MultiplyMatrix(double[,] mat1, double[,] mat2)
        {
            // Standard 3×3 product mat1·mat2: entry [i,j] is row i of mat1 dotted with column j of
            // mat2.
            var matrix = new CMMatrix();
            matrix[0, 0] = mat1[0, 0] * mat2[0, 0] + mat1[0, 1] * mat2[1, 0] + mat1[0, 2] * mat2[2, 0];
            matrix[0, 1] = mat1[0, 0] * mat2[0, 1] + mat1[0, 1] * mat2[1, 1] + mat1[0, 2] * mat2[2, 1];
            matrix[0, 2] = mat1[0, 0] * mat2[0, 2] + mat1[0, 1] * mat2[1, 2] + mat1[0, 2] * mat2[2, 2];

            matrix[1, 0] = mat1[1, 0] * mat2[0, 0] + mat1[1, 1] * mat2[1, 0] + mat1[1, 2] * mat2[2, 0];
            matrix[1, 1] = mat1[1, 0] * mat2[0, 1] + mat1[1, 1] * mat2[1, 1] + mat1[1, 2] * mat2[2, 1];
            matrix[1, 2] = mat1[1, 0] * mat2[0, 2] + mat1[1, 1] * mat2[1, 2] + mat1[1, 2] * mat2[2, 2];

            matrix[2, 0] = mat1[2, 0] * mat2[0, 0] + mat1[2, 1] * mat2[1, 0] + mat1[2, 2] * mat2[2, 0];
            matrix[2, 1] = mat1[2, 0] * mat2[0, 1] + mat1[2, 1] * mat2[1, 1] + mat1[2, 2] * mat2[2, 1];
            matrix[2, 2] = mat1[2, 0] * mat2[0, 2] + mat1[2, 1] * mat2[1, 2] + mat1[2, 2] * mat2[2, 2];

            return matrix;
        }

        /// <summary>
        /// Computes the transpose of mat1·mat2 in one pass: entry [j,i] holds row i of mat1 dotted
        /// with column j of mat2; given OriMat and a transposed XPA, it matches the
        /// transpose–multiply–transpose sequence in CompleteRotation.
        /// </summary>
        public static CMMatrix MultiplyMatrixAndTranspose(double[,] mat1, double[,] mat2)
        {
            var matrix = new CMMatrix();
            matrix[0, 0] = mat1[0, 0] * mat2[0, 0] + mat1[0, 1] * mat2[1, 0] + mat1[0, 2] * mat2[2, 0];
            matrix[1, 0] = mat1[0, 0] * mat2[0, 1] + mat1[0, 1] * mat2[1, 1] + mat1[0, 2] * mat2[2, 1];
            matrix[2, 0] = mat1[0, 0] * mat2[0, 2] + mat1[0, 1] * mat2[1, 2] + mat1[0, 2] * mat2[2, 2];

            matrix[0, 1] = mat1[1, 0] * mat2[0, 0] + mat1[1, 1] * mat2[1, 0] + mat1[1, 2] * mat2[2, 0];
            matrix[1, 1] = mat1[1, 0] * mat2[0, 1] + mat1[1, 1] * mat2[1, 1] + mat1[1, 2] * mat2[2, 1];
            matrix[2, 1] = mat1[1, 0] * mat2[0, 2] + mat1[1, 1] * mat2[1, 2] + mat1[1, 2] * mat2[2, 2];

            matrix[0, 2] = mat1[2, 0] * mat2[0, 0] + mat1[2, 1] * mat2[1, 0] + mat1[2, 2] * mat2[2, 0];
            matrix[1, 2] = mat1[2, 0] * mat2[0, 1] + mat1[2, 1] * mat2[1, 1] + mat1[2, 2] * mat2[2, 1];
            matrix[2, 2] = mat1[2, 0] * mat2[0, 2] + mat1[2, 1] * mat2[1, 2] + mat1[2, 2] * mat2[2, 2];

            return matrix;
        }

        // transpose of matrix (arranging rows and columns)
        public static double[,] Transpose(double[,] m)
        {
            // Returns a new 3×3 array; only the top-left 3×3 of m is read.
            var trans = new double[3, 3];

            trans[0, 0] = m[0, 0];
            trans[1, 0] = m[0, 1];
            trans[2, 0] = m[0, 2];

            trans[0, 1] = m[1, 0];
            trans[1, 1] = m[1, 1];
            trans[2, 1] = m[1, 2];

            trans[0, 2] = m[2, 0];
            trans[1, 2] = m[2, 1];
            trans[2, 2] = m[2, 2];

            return trans;
        }

        /// <summary>
        /// Recomputes orthogonal coordinates, and axes when ellipsoids are shown, for the given
        /// snapshots as OriMat times the fractional coordinates.
        /// </summary>
        private void UpdateOrthoCoordinates(VisibleAtom[] atoms)
        {
            if (atoms.Length == 0)
                return;

            // OriMat is copied to an array once, so every parallel iteration uses the same matrix.
            var om = OriMat.ToArray();

            // Each iteration writes only to its own atom, which is why the loop can run in
            // parallel.
            Parallel.For(0, atoms.Length, iatom => {

                var atom = atoms[iatom].atom;

                var coordinates = atoms[iatom].coordinates;
                atom.OrthoCoordinates = MultiplyVector(om, coordinates);
                if (HasEllipsoids)
                {
                    atom.OrthoAxes = MultiplyMatrixAndTranspose(om, atoms[iatom].xpaTranspose);
                }
            });
        }

        // make sure everything is updated when we finish a rotation (resets non-visible atoms)
        public void CompleteRotation()
        {
            // Runs the same transform as UpdateOrthoCoordinates, but through CMMatrixMath on the
            // atom properties, for atoms that are not visible; the rotation paths that go through
            // ApplyOrientationMatrix skip those atoms.
            Parallel.ForEach(Atoms.Where(a => !a.Visible).ToArray(), atom =>
            {
                CMVector frac = atom.FracCoordinates;
                CMVector ortho = CMMatrixMath.MultiplyVector(OriMat, frac);
                atom.OrthoCoordinates = ortho;

                if (HasEllipsoids)
                {
                    CMMatrix xp = atom.XPA;
                    // Transposing XPA, multiplying by OriMat and transposing back gives the same
                    // result as MultiplyMatrixAndTranspose in the parallel path.
                    CMMatrix xpo = CMMatrixMath.Transpose(xp);
                    CMMatrix ox = CMMatrixMath.MultiplyMatrix(OriMat, xpo);
                    atom.OrthoAxes = CMMatrixMath.Transpose(ox);
                }
            } );
        }

        /// <summary>
        /// Recomputes every atom, visible or not, from a fresh snapshot; the rotation cache is
        /// neither read nor replaced.
        /// </summary>
        protected void RefreshOrthoCoordinatesForAllAtoms()
        {
            var visAtoms = _Atoms.Select(a => new VisibleAtom()
            {
                coordinates = a.FracCoordinates.ToArray(),
                xpaTranspose = a.XPA.ToTransposeArray(),
                atom = a
            }).ToArray();

            UpdateOrthoCoordinates(visAtoms);
        }


        /// <summary>
        /// Updates only OriMat and PlotCentre and raises OrientationHasChanged; atom coordinates,
        /// ViewDn and the plot are left for other code to refresh.
        /// </summary>
        public void FastRotate(float xAmount, float yAmount, float zAmount)
        {
            var rotMat = CMMatrixMath.MatrixForRotation(xAmount, yAmount, zAmount);
            CMMatrix orientationMatrix = CMMatrixMath.MultiplyMatrix(rotMat, OriMat);

            bool invertible = CMMatrixMath.Invert(OriMat, out CMMatrix inv);
            if (!invertible)
                return;

            // PlotCentre is taken back into lattice space with the old inverse, then forward with
            // the new matrix, so the same point of the structure stays in the centre.
            CMVector relOri = CMMatrixMath.MultiplyVector(inv, PlotCentre);
            PlotCentre = CMMatrixMath.MultiplyVector(orientationMatrix, relOri);
            OriMat = orientationMatrix;

            invertible = CMMatrixMath.Invert(OriMat, out inv);
            if (!invertible)
                return;

            OrientationHasChanged = true;
        }

        /// <summary>
        /// Central orientation update: keeps PlotCentre on the same structure point, stores the new
        /// matrix, recomputes visible atoms, the depth-fading range and optionally ViewDn, then
        /// replots; it stops early if either the old or the new matrix cannot be inverted.
        /// </summary>
        public virtual void ApplyOrientationMatrix(CMMatrix newOrientationMatrix, bool updateViewDn, bool allowCache = true)
        {
            bool invertible = CMMatrixMath.Invert(OriMat, out CMMatrix inv);
            if (!invertible)
                return; 
            // This uses the inverse of the old OriMat, so it must run before OriMat is replaced.
            CMVector relOri = CMMatrixMath.MultiplyVector(inv, PlotCentre);

            PlotCentre = CMMatrixMath.MultiplyVector(newOrientationMatrix, relOri);
            OriMat = newOrientationMatrix;
            invertible = CMMatrixMath.Invert(OriMat, out inv);
            if (!invertible)
                return;

            var tbr = true;
            // During rapid successive rotations the snapshot is reused; atoms shown, hidden or
            // moved within a second of the last rotation are not picked up until a later call
            // rebuilds it.
            if (allowCache)
            {
                if (VisibleAtomsForFastRotation != null)
                {
                    if (DateTime.Now.Subtract(DateLastRotated).TotalSeconds < 1)
                    {
                        tbr = false; // only recalculate VisibleAtomsForFastRotation if it's more than 1 second since last updated
                    }
                }        
            }

            if (tbr)
            {
                // Only visible atoms are captured here; hidden atoms keep stale orthogonal
                // coordinates until CompleteRotation runs.
                VisibleAtomsForFastRotation = _Atoms.Where(a => a.Visible).Select(a => new VisibleAtom()
                {
                    coordinates = a.FracCoordinates.ToArray(),
                    xpaTranspose = a.XPA.ToTransposeArray(),
                    atom = a
                }).ToArray();
            }

            UpdateOrthoCoordinates(VisibleAtomsForFastRotation);
            UpdateDepthFadingRange();

            if (updateViewDn)
            {
                // Screen-space direction (0,0,-1) is mapped with the new inverse, giving ViewDn in
                // lattice coordinates.
                var xDnVec = new CMVector(0.0f, 0.0f, -1.0f);
                ViewDn = CMMatrixMath.MultiplyVector(inv, xDnVec);
            }


            OrientationHasChanged = true;

            FastReplotAndUpdatePreview();
            // The timestamp is set after the replot and is what the one-second cache check
            // compares against on the next call.
            DateLastRotated = DateTime.Now;
        }


        // Used for view-like options where we want to view the structure along an arbitrary line
        // eg. look down a vector, look along a vector with other vector vertical
        public virtual void SetViewDirectionWithLatticeVector(CMVector viewVec)
        {
            // The orientation is built from the identity rather than the current OriMat, so the
            // result depends only on viewVec; ViewDn is set directly, and the apply call is told
            // not to overwrite it.
            ViewDn = viewVec;
            CMMatrix oriMat = CMMatrixMath.Identity();
            CMMatrix orientationMatrix = CMMatrixMath.OrientationMatrixWithViewDirection(oriMat, viewVec);
            ApplyOrientationMatrix(orientationMatrix, false);
            FastReplotAndUpdatePreview();
        }

        /// <summary>
        /// Same as the single-vector form, but the orientation also uses vertVec for the vertical
        /// direction.
        /// </summary>
        public virtual void SetViewDirectionWithLatticeVector(CMVector viewVec, CMVector vertVec)
        {
            ViewDn = viewVec;
            CMMatrix oriMat = CMMatrixMath.Identity();
            CMMatrix orientationMatrix = CMMatrixMath.OrientationMatrixWithVertical(oriMat, viewVec, vertVec);

            ApplyOrientationMatrix(orientationMatrix, false);
            FastReplotAndUpdatePreview();
        }

        /// <summary>
        /// Maps screen "up" (0,1,0) back to lattice coordinates through the inverse orientation; if
        /// OriMat is empty or cannot be inverted, the screen vector is returned as it is.
        /// </summary>
        public CMVector VerticalDirectionAsLatticeVector()
        {
            var zVec = new CMVector(0, 1, 0);

            CMMatrix oriMat = OriMat;
            if (CMMatrixMath.IsEmpty(oriMat))
            {
                return zVec;
            }
            bool bespoke = CMMatrixMath.Invert(oriMat, out CMMatrix invOriMat);
            if (!bespoke)
            {
                return zVec;
            }

            CMVector theVector = CMMatrixMath.MultiplyVector(invOriMat, zVec);
            return theVector;
        }

        /// <summary>
        /// Same mapping for screen "right" (1,0,0), with the same fallback.
        /// </summary>
        public CMVector HorizontalDirectionAsLatticeVector()
        {
            var xVec = new CMVector(1, 0, 0);

            CMMatrix oriMat = OriMat;
            if (CMMatrixMath.IsEmpty(oriMat))
            {
                return xVec;
            }
            bool bespoke = CMMatrixMath.Invert(oriMat, out CMMatrix invOriMat);
            if (!bespoke)
            {
                return xVec;
            }

            CMVector theVector = CMMatrixMath.MultiplyVector(invOriMat, xVec);
            return theVector;
        }

        /// <summary>
        /// Same mapping for the into-screen direction (0,0,-1), with the same fallback.
        /// </summary>
        public CMVector ViewDirectionAsLatticeVector()
        {
            var zvec = new CMVector(0, 0, -1);

            CMMatrix oriMat = OriMat;
            if (CMMatrixMath.IsEmpty(oriMat))
            {
                return zvec;
            }
            bool bespoke = CMMatrixMath.Invert(oriMat, out CMMatrix invOriMat);
            if (!bespoke)
            {
                return zvec;
            }

            CMVector theVector = CMMatrixMath.MultiplyVector(invOriMat, zvec);
            return theVector;
        }

        /// <summary>
        /// Takes each lattice unit axis into screen space and returns the one closest to
        /// screen-vertical as a unit vector; an axis pointing straight down scores as well as one
        /// pointing up.
        /// </summary>
        public virtual CMVector MostVerticalAxis()
        {
            var vertAxis = new CMVector(0, 1, 0);
            var returnedAxis = new CMVector(0, 0, 1);

            double lastAngle = double.MaxValue;
            CMMatrix oriMat = OriMat;
            for (var i = 0; i < 3; i++)
            {
                var axis = new CMVector(0, 0, 0);
                axis[i] = 1;
                CMVector transformedAxis = CMMatrixMath.MultiplyVector(oriMat, axis);
                double angle = CMVectorMath.VectorsIncludedAngle(vertAxis, transformedAxis);
                // Folding angles above 90 means 120° counts as 60°; the strict < keeps the
                // earliest axis on ties, so a comes before b, and b before c.
                if (angle > 90) angle = 180 - angle;
                if (angle < lastAngle)
                {
                    lastAngle = angle;
                    returnedAxis = axis;
                }
            }
            return returnedAxis;
        }


        /// <summary>
        /// Selects only items that are visible; for bonds, that means HasVisibleAtoms is true.
        /// </summary>
        public void SelectAll()
        {
            SelectAllAtoms();
            SelectAllBonds();
            SelectAllVectors();
            SelectAllAnnotations();
        }

        public void SelectAllAtoms()
        {
            foreach (CMAtom aMarker in Atoms)
            {
                if (aMarker.Visible)
                    aMarker.Selected = true;
            }
        }
        public void SelectAllBonds()
        {
            foreach (CMBond aMarker in Bonds)
            {
                if (aMarker.HasVisibleAtoms)
                    aMarker.Selected = true;
            }
        }
        public void SelectAllVectors()
        {
            foreach (CMAtomVector aMarker in AtomVectors)
            {
                if (aMarker.IsVisible())
                    aMarker.Selected = true;
            }

        }
        public void SelectAllAnnotations()
        {
            foreach (CMAnnotation aMarker in Annotations)
            {
                if (aMarker.IsVisible())
                    aMarker.Selected = true;
            }

        }

        /// <summary>
        /// Flips the selected state of visible atoms, bonds, vectors and annotations, and has each
        /// visible dataset invert its own voxel selection; hidden items keep their state.
        /// </summary>
        public void InvertSelection()
        {
            InvertAtomSelection();
            InvertBondSelection();
            InvertVectorSelection();
            InvertAnnotationSelection();
            InvertVoxelSelection();
        }

        public void InvertAtomSelection()
        {
            foreach (CMAtom aMarker in Atoms)
            {
                if (aMarker.Visible)
                    aMarker.Selected = !aMarker.Selected;
            }
        }
        public void InvertBondSelection()
        {
            foreach (CMBond aMarker in Bonds)
            {
                if (aMarker.HasVisibleAtoms)
                    aMarker.Selected = !aMarker.Selected;
            }
        }

        public void InvertVectorSelection()
        {
            foreach (CMAtomVector aMarker in AtomVectors)
            {
                if (aMarker.IsVisible())
                    aMarker.Selected = !aMarker.Selected;
            }
        }

        public void InvertAnnotationSelection()
        {
            foreach (CMAnnotation aMarker in Annotations)
            {
                if (aMarker.IsVisible())
                    aMarker.Selected = !aMarker.Selected;
            }
        }
        public void InvertVoxelSelection()
        {
            foreach (CMVolumetricDataset aMarker in Datasets)
            {
                if (aMarker.Visible)
                    aMarker.InvertSelection();
            }
        }


        /// <summary>
        /// Unlike selecting, deselecting ignores visibility and clears hidden atoms too.
        /// </summary>
        public void DeselectAllAtoms()
        {
            foreach (CMAtom aMarker in Atoms)
            {
                aMarker.Selected = false;
            }
        }

        public void DeselectAllBonds()
        {
            foreach (CMBond aMarker in Bonds)
            {
                aMarker.Selected = false;
            }
        }
        public void DeselectAllVectors()
        {
            foreach (CMAtomVector aMarker in AtomVectors)
            {
                aMarker.Selected = false;
            }
        }
        public void DeselectAllAnnotations()
        {
            foreach (CMAnnotation aMarker in Annotations)
            {
                aMarker.Selected = false;
            }
        }

        /// <summary>
        /// Grows the atom selection by one bond step along primary bonds, adding only visible,
        /// unselected atoms that are bonded to a visible, selected atom, then replots.
        /// </summary>
        public void SelectNearestNeighbours()
        {
            var atomlist = new List<CMAtom>();
            foreach (CMBond aBond in Bonds)
            {
                if (!aBond.IsPrimaryBond)
                {
                    continue;
                }
                CMAtom atom1 = aBond.Atom1;
                CMAtom atom2 = aBond.Atom2;
                if (atom1.Visible && atom1.Selected)
                {
                    if (atom2.Visible && !atom2.Selected)
                        atomlist.Add(atom2);
                }
                else if (atom2.Visible && atom2.Selected)
                {
                    if (atom1.Visible && !atom1.Selected)
                        atomlist.Add(atom1);
                }
            }
            // New atoms are collected first and selected afterwards, so atoms added in this call
            // don't seed further growth and the result doesn't depend on bond order.
            foreach (CMAtom aAtom in atomlist)
            {
                aAtom.Selected = true;
            }
            ReplotAndUpdatePreview();
        }

        /// <summary>
        /// Selects each primary bond whose two atoms are both selected; visibility is not checked,
        /// and bonds already selected stay selected.
        /// </summary>
        public void SelectNeighbouringBonds()
        {
            foreach (CMBond aBond in Bonds)
            {
                if (!aBond.IsPrimaryBond)
                {
                    continue;
                }
                CMAtom atom1 = aBond.Atom1;
                CMAtom atom2 = aBond.Atom2;
                if (atom1.Selected && atom2.Selected)

                {
                    aBond.Selected = true;
                }
            }
            ReplotAndUpdatePreview();
        }

        /// <summary>
        /// Logs each ring through targetAtom with its plane and centroid, but selects nothing; it
        /// returns false only when the atom has fewer than two visible primary-bonded neighbours.
        /// </summary>
        public bool CalculateRingsThroughAtom(CMAtom targetAtom)
        {
            List<CMAtom> bonds = PrimaryBondedNeighbours(targetAtom);


            var visibleNeighbours = 0;
            if (bonds != null)
            {
                foreach (CMAtom anAtom in bonds)
                {
                    if (anAtom.Visible)
                        ++visibleNeighbours;
                }
            }

            if (visibleNeighbours < 2)
            {
                return false;
            }

            // Passing false as the third argument is what separates this search from the one in
            // SelectSmallestRingThroughAtom.
            List<List<CMAtom>> rings = RingsThroughAtom(targetAtom, 0, false);

            if (rings == null)

                return true;


            int centraAtomRef = 1 + Atoms.IndexOf(targetAtom);
            WindowLogger.Instance.InfoFormat(CultureInfo.InvariantCulture, "Found {0} rings including atom {1} (no. {2}):-", rings.Count, targetAtom.LabelForAtomOrSite(), centraAtomRef);

            int nRing = 0;
            foreach (List<CMAtom> aPath in rings)
            {
                WindowLogger.Instance.InfoFormat(CultureInfo.InvariantCulture, "{0,2}. {1}", ++nRing, InfoTextForRing(aPath));
            }

            return true;
        }

        /// <summary>
        /// Logs the rings found with the third argument set to true and adds all their atoms to the
        /// selection without clearing it; it returns the ring count, or 0 when there are too few
        /// visible neighbours or no ring list.
        /// </summary>
        public int SelectSmallestRingThroughAtom(CMAtom targetAtom)
        {
            List<CMAtom> bonds = PrimaryBondedNeighbours(targetAtom);

            var visibleNeighbours = 0;
            if (bonds != null)
            {
                foreach (CMAtom anAtom in bonds)
                {
                    if (anAtom.Visible)
                        ++visibleNeighbours;
                }
            }

            if (visibleNeighbours < 2)
            {
                return 0;
            }

            List<List<CMAtom>> rings = RingsThroughAtom(targetAtom, 0, true);

            if (rings == null)
                return 0;

            int centraAtomRef = 1 + Atoms.IndexOf(targetAtom);
            WindowLogger.Instance.InfoFormat(CultureInfo.InvariantCulture, "Found {0} rings including atom {1} (no. {2}):-", rings.Count, targetAtom.LabelForAtomOrSite(), centraAtomRef);

            int nRing = 0;
            foreach (List<CMAtom> aPath in rings)
            {
                WindowLogger.Instance.InfoFormat(CultureInfo.InvariantCulture, "{0,2}. {1}", ++nRing, InfoTextForRing(aPath));
            }

            foreach (List<CMAtom> aPath in rings)
            {
                foreach (CMAtom anAtom in aPath)
                {
                    anAtom.Selected = true;
                }
            }
            return rings.Count;
        }

        /// <summary>
        /// Builds one log entry per ring: a header padded to 10 characters, the atom path, the
        /// best-fit plane and the centroid; the path must contain at least one atom.
        /// </summary>
        private string InfoTextForRing(List<CMAtom> path)
        {
            string infoText = string.Format(CultureInfo.InvariantCulture, "{0}-Ring:", path.Count);
            infoText = infoText.PadRight(10);

            // Runs one step past the end and repeats the first atom to close the loop; a 3-ring
            // A,B,C prints "A (1) → B (2) → C (3) → A (1)", with 1-based indices from Atoms.
            for (int index = 0; index <= path.Count; ++index)
            {
                CMAtom atom = null;
                if (index < path.Count)
                    atom = path[index];
                else
                    atom = path.First();

                if (index > 0)
                    infoText += string.Format(" → ");

                infoText += string.Format(CultureInfo.InvariantCulture, "{0} ({1})", atom.LabelForAtomOrSite(), 1 + Atoms.IndexOf(atom));
            }
            int count = path.Count;
            CMVector[] orthos = new CMVector[count];
            for (int item = 0; item < count; item++)
            {
                CMAtom atom = path[item];
                orthos[item] = atom.OrthoCoordinates.Clone();
            }

            // Centroid and plane are fitted in orthogonal (screen) coordinates and only then
            // mapped back to lattice space with the inverse orientation.
            CMVector centroid = CMVectorMath.CentroidForPoints(orthos.ToList());


            double maxError = 0;
            CMVector bestFitPlane = CMVectorMath.BestFitPlaneThroughPoints(orthos.ToList(), ref maxError);

            CMMatrix orientationMat = OriMat;
            CMMatrix invOrientationMat;
            CMMatrixMath.Invert(orientationMat, out invOrientationMat);

            CMVector planeVector = CMMatrixMath.MultiplyVector(invOrientationMat, bestFitPlane);
            CMVector centroidVector = CMMatrixMath.MultiplyVector(invOrientationMat, centroid);

            // Molecules print the plane vector's components as they are, in Å; crystals turn it
            // into lattice indices through the reciprocal metric tensor and simplify them.
            if (IsMolecule)
            {
                infoText += string.Format(CultureInfo.InvariantCulture, "\n    Plane:    ({0:G4} {1:G4} {2:G4} Å)", planeVector.H, planeVector.K, planeVector.L);
            }
            else
            {
                // convert to use miller indices in a crystal
                var theCrystal = this as CMCrystal;
                var rmt = theCrystal.ReciprocalMetricTensor;
                var theVec = CMVectorMath.LatticeVectorFromPlane(planeVector, rmt);
                theVec = CMVectorMath.SimplifyComponents(theVec);
                infoText += string.Format(CultureInfo.InvariantCulture, "\n    Plane:    ({0:G4} {1:G4} {2:G4})", theVec.H, theVec.K, theVec.L);
            }
            infoText += string.Format(CultureInfo.InvariantCulture, "\n    Centroid: {{{0:F4}, {1:F4}, {2:F4} Å}}\n", centroidVector.X, centroidVector.Y, centroidVector.Z);

            return infoText;
        }


        /// <summary>
        /// Clears the whole selection first, so afterwards exactly the saved atoms are selected
        /// among atoms.
        /// </summary>
        private void RestoreSelection(List<CMAtom> saveSelection)
        {
            DeselectAll();
            foreach (CMAtom tempAtom in saveSelection)
            {
                tempAtom.Selected |= true;
            }
        }

    }
}
