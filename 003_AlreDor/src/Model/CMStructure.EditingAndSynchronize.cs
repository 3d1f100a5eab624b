using AlreDor.Model;
using AlreDor.Utils;
using CMUtils;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;

namespace AlreDor.Model
{
    /// <summary>
    ///  Abstract base class for descriptions of atomic arrays referred to
    ///  the -xyz lab frame of reference
    /// </summary>
    public abstract partial class CMStructure : CMIRedBlueStereo, ICloneable
    {
        #region Selection

        /// <summary>
        /// Tests only visible voxels in visible datasets. Each voxel centre is stepped through the
        /// grid in the order x, then y, then z, which matches the flat index into Voxels. The
        /// function returns how many voxels were newly marked as selected; voxels that are already
        /// selected but lie outside the polygon are left unchanged.
        /// </summary>
        public int SelectVoxelsInPoly(Point[] points, double viewDistance)
        {
            int pickCount = 0;
            foreach (CMVolumetricDataset dataset in Datasets)
            {
                if (!dataset.Visible)
                {
                    continue;
                }
                CMVector stepSize = dataset.VoxelSize();
                CMVector origin = dataset.VoxelOrigin();
                CMIntVector nv = dataset.NumVoxels;
                var voxels = dataset.Voxels;

                CMVector point = new CMVector();
                int index = 0;
                point.X = origin.X;
                for (int i = 0; i < nv.X; i++)
                {
                    point.Y = origin.Y;
                    for (int j = 0; j < nv.Y; j++)
                    {
                        point.Z = origin.Z;
                        for (int k = 0; k < nv.Z; k++)
                        {
                            if (voxels[index].Visible)
                            {
                                // The grid point is taken into Cartesian space through OriMat
                                // before it is projected to the screen, so the polygon test
                                // happens in screen coordinates.
                                var orthoPoint = CMMatrixMath.MultiplyVector(OriMat, point);
                            
                                var screenPt = ScreenPointForCoordinates(orthoPoint, viewDistance);

                                if (CMVectorMath.PolygonContainsPoint(points, screenPt))
                                {
                                    voxels[index].Selected = true;
                                    pickCount++;
                                }
                            }

                            // The index advances for every voxel, visible or not, so that it stays
                            // aligned with the grid position.
                            index++;
                            point.Z += stepSize.Z;
                        }
                        point.Y += stepSize.Y;
                    }
                    point.X += stepSize.X;
                }
            }
            return pickCount;
        }

        /// <summary>
        /// Only visible annotations are considered here. The rectangle version below tests every
        /// annotation.
        /// </summary>
        public int SelectAnnotationsInPolygon(Point[] points)
        {
            int numSelected = 0;
            foreach (var annotation in Annotations.Where(a => a.IsVisible()))
            {
                if (annotation.IsInPolygon(points))
                {
                    annotation.Selected = true;
                    numSelected++;
                }
            }
            return numSelected;
        }

        public int SelectAnnotationsInRectangle(Rect selectionRect)
        {
            int numSelected = 0;
            foreach (var annotation in Annotations)
            {
                if (annotation.IsInRectangle(selectionRect))
                {
                    annotation.Selected = true;
                    numSelected++;
                }
            }
            return numSelected;
        }

        #endregion Selection

        #region Custom Editing

        public virtual void DeleteSelection()
        {
            DeleteSelectedBonds();
            DeleteSelectedAtoms();
            DeleteSelectedVectors();
            DeleteSelectedAnnotations();
            UpdateInfo();
        }

        public void DeleteSelectedAtoms()
        {
            DeleteAtomsOrSites(SelectedAtoms.Cast<CMAtomDescriptor>().ToList());
        }

        public void DeleteSelectedVectors()
        {
            // Get all the selected vectors
            List<CMAtomVector> selectedVectors = SelectedAtomVectors.ToList();
            if (selectedVectors == null || selectedVectors.Count == 0) return;

            // When every vector is selected, the whole list is replaced with an empty one instead
            // of being filtered item by item.
            if (selectedVectors.Count == AtomVectors.Count)
            {
                // Delete them all
                AtomVectors = AtomVectors.Empty();
            }
            else
            {
                // Delete the vectors in one go
                AtomVectors.RemoveAll(v => v.HostAtom.Visible && v.Selected);
            }
        }

        public void DeleteSelectedAnnotations()
        {
            // Get all the selected annotations
            List<CMAnnotation> selectedAnnotations = SelectedAnnotations.ToList();
            if (selectedAnnotations == null || selectedAnnotations.Count == 0) return;

            // When every annotation is selected, the list is replaced with an empty one.
            if (selectedAnnotations.Count == Annotations.Count)
            {
                // Delete them all
                Annotations = Annotations.Empty();
            }
            else
            {
                // Delete them in one go
                Annotations.RemoveAll(a => a.Selected);
            }
        }

        public virtual void DeleteAtomsOrSites(List<CMAtomDescriptor> doomedAtoms)
        {
            if (doomedAtoms == null || doomedAtoms.Count == 0) return;

            List<CMBond> doomedBonds = new List<CMBond>();
            // Delete any attached bonds
            foreach (var bond in Bonds)
            {
                foreach (CMAtom atom in doomedAtoms)
                {
                    if (bond.ContainsAtom(atom))
                    {
                        doomedBonds.Add(bond);
                        break;
                    }
                }
            }
            DeleteBonds(doomedBonds);

            // Delete any vectors on those atoms

            List<CMAtomVector> doomedVectors = new List<CMAtomVector>();
            foreach (var vector in AtomVectors)
            {
                foreach (CMAtom atom in doomedAtoms)
                {
                    if (vector.HostAtom == atom)
                    {
                        doomedVectors.Add(vector);
                        break;
                    }
                }
            }
            List<CMAtomVector> currentVectors = AtomVectors.ToList();
            // Except removes duplicates as well as doomed vectors, so the result holds each
            // remaining vector only once.
            AtomVectors = currentVectors.Except(doomedVectors).ToList();

            // Finally, delete the atoms...
            List<CMAtom> currentAtoms = Atoms.ToList();
            // Remove any atoms that we saw fit to destroy, look we are destroyers, kill kill :-)
            currentAtoms = currentAtoms.Except(doomedAtoms.Cast<CMAtom>()).ToList();
            SetAtoms(currentAtoms);

            // Specs for elements that no longer exist after the deletion are dropped, and the
            // coordination ranges of the remaining specs are recalculated.
            VerifyBondSpecifications();
            UpdateInfo();
            // Surface regeneration is requested because the atom set has changed.
            RequestNewSurface();
        }

        public void VerifyBondSpecifications()
        {
            string[] elementSymbols = ArrayOfElementSymbols();
            List<CMBondSpecification> updatedBondSpecs = new List<CMBondSpecification>();
            foreach (var bondSpec in BondSpecs)
            {
                bool fromSymbolExists = false, toSymbolExists = false;
                foreach (var symbol in elementSymbols)
                {
                    if (bondSpec.FromSymbol.Equals(symbol))
                        fromSymbolExists = true;
                    if (bondSpec.ToSymbol.Equals(symbol))
                        toSymbolExists = true;
                    if (fromSymbolExists && toSymbolExists)
                    {
                        break;
                    }
                }
                if (fromSymbolExists && toSymbolExists)
                {
                    updatedBondSpecs.Add(bondSpec);
                }
            }

            // Update the coordination range for each bond specification
            foreach (var bondSpec in updatedBondSpecs)
            {
                CalculateCoordinationRangeWithBondSpecification(bondSpec);
            }

            BondSpecs = updatedBondSpecs;
        }

        public virtual void AddAtomsFromStructure(CMStructure otherStructure)
        {
        }

        public virtual void AddBondSpecificationsForStructure(CMStructure otherStructure)
        {
            List<CMBondSpecification> newBondSpecs = otherStructure.BondSpecs.ToList();
            // Do a 'lame' compare - if a incoming bondspec has the same elements,
            // Grab the biggest max and min distances ;-)
            int i = 0;
            // The index only advances when no overlap is found, because Remove shifts later items
            // down into slot i. Advancing after a removal would skip the next incoming spec.
            while (i < newBondSpecs.Count)
            {
                CMBondSpecification bs = newBondSpecs[i];
                bool found = false;
                foreach (var spec in BondSpecs)
                {
                    // An incoming spec that overlaps an existing one is merged into it rather than
                    // added. The merge widens the range: existing 1.8–2.2 plus incoming 1.6–2.1
                    // becomes 1.6–2.2.
                    if (bs.OverlapsBondSpecification(spec))
                    {
                        if (bs.MinDistance < spec.MinDistance)
                        {
                            spec.MinDistance = bs.MinDistance;
                        }
                        if (bs.MaxDistance > spec.MaxDistance)
                        {
                            spec.MaxDistance = bs.MaxDistance;
                        }
                        found = true;
                        // Remove this bond spec from the imported set since it already exists
                        newBondSpecs.Remove(bs);
                        break;
                    }
                }
                if (!found)
                    i++;
            }

            // Add the (unique) bond specs
            newBondSpecs.AddRange(BondSpecs);
            BondSpecs = newBondSpecs;
        }

        public virtual void MoveSelection(CMVector deltaV)
        {
            // Move any selected atoms
            var atomArray = SelectedAtoms?.ToArray();

            // Move any selected atomVectors
            var vectorArray = SelectedAtomVectors?.ToArray();

            if (atomArray == null && vectorArray == null)
                return;

            // Moved Cartesian positions are converted back into fractional coordinates through the
            // inverse of OriMat. This keeps both coordinate sets consistent.
            CMMatrix inverseMatrix = CMMatrixMath.Invert(OriMat);
            // Move the selected atoms
            foreach (var atom in atomArray)
            {
                atom.OrthoCoordinates = atom.OrthoCoordinates.Add(deltaV);
                atom.FracCoordinates = inverseMatrix.MultiplyVector(atom.OrthoCoordinates);
                if (HasEllipsoids)
                {
                    atom.OrthoAxes = atom.OrthoAxes.TransposeByVector(deltaV);
                }
            }

            // Move the selected vectors
            if (vectorArray != null)
            {
                foreach (var vector in vectorArray)
                {
                    // A vector whose host atom is selected is skipped here. Its own position is
                    // left unchanged by this loop.
                    if (vector.HostAtom.Selected) continue;

                    vector.OrthoCoordinates = vector.OrthoCoordinates.Add(deltaV);
                    vector.FracCoordinates = inverseMatrix.MultiplyVector(vector.OrthoCoordinates);
                    // Direction and Length are recalculated relative to the host atom, because the
                    // vector has moved but the atom it belongs to has not.
                    vector.Direction = CMVectorMath.SubtractVector(vector.FracCoordinates, vector.HostAtom.FracCoordinates);
                    CMVector tempP = CMVectorMath.SubtractVector(vector.OrthoCoordinates, vector.HostAtom.OrthoCoordinates);
                    vector.Length = tempP.Magnitude();
                }
            }
            RequestNewSurface();
        }

        public void MoveAnnotations(CMVector deltaV, Rect viewFrame)
        {
            var annotationArray = SelectedAnnotations.ToList();
            bool isResizing = false;
            // If any annotation is being resized, only that first one receives the drag, and no
            // selected annotation is moved.
            foreach (var annot in annotationArray)
            {
                if (annot.IsResizing())
                {
                    annot.Move(deltaV, viewFrame);
                    isResizing = true;
                    break;
                }
            }
            if (!isResizing)
            {
                // Move the selected annotations
                foreach (var annot in annotationArray)
                {
                    annot.Move(deltaV, viewFrame);
                }
            }
        }

        public virtual IEnumerable<CMAtomDescriptor> AddHydrogens()
        {
            return null;
        }

        /// <summary>
        /// Maps element symbols to the coordination numbers used when adding hydrogens. Carbon
        /// takes 4, nitrogen and boron take 3, and oxygen takes 2.
        /// </summary>
        protected Dictionary<string, int> DictionaryForAddingHydrogens()
        {
            Dictionary<string, int> elemToCNMap = new Dictionary<string, int>();
            elemToCNMap.Add("C", 4); // Carbon
            elemToCNMap.Add("N", 3); // Nitrogen
            elemToCNMap.Add("B", 3); // Boron
            elemToCNMap.Add("O", 2); // Oxygen
            return elemToCNMap;
        }

        #endregion Custom Editing


        #region Utilities

        public virtual void PrintVisibleCoordinates()
        {
            throw new Exception("subclass method passed to superclass!");
        }

        public void PrintVisibleBonds()
        {
            var enumVisibleBonds = VisibleBonds;
            if (enumVisibleBonds == null || enumVisibleBonds.Count() == 0)
            {
                WindowLogger.Instance.InfoFormat(CultureInfo.InvariantCulture, "Structure '{0}' has no visible bonds", Name);
                return;
            }
            var sortedBonds = enumVisibleBonds.ToArray();
            // Bonds are sorted by atom labels so the listing order is stable. The numbers in
            // brackets are each atom's index in Atoms.
            Array.Sort(sortedBonds, CMBond.CompareByAtomLabels);

            WindowLogger.Instance.InfoFormat(CultureInfo.InvariantCulture, "\n{0} visible bonds for '{1}':-", sortedBonds.Count(), Name);
            WindowLogger.Instance.Info("-------------------------------------------------------");

            WindowLogger.Instance.Info(" Bond              From    To                Distance ");

            WindowLogger.Instance.Info("-------------------------------------------------------");

            int serial = 1;
            // Now spit out each visible bond in order
            foreach (var bond in sortedBonds)
            {
                // Sanity check
                if (bond.Atom1 == null || bond.Atom2 == null)
                {
                    // OK, get outta here, it's the weekend, doesn't count ;-)
                    continue;
                }

                String bond1 = string.Format(CultureInfo.InvariantCulture, "({0})", Atoms.IndexOf(bond.Atom1));

                String bond2 = string.Format(CultureInfo.InvariantCulture, "({0})", Atoms.IndexOf(bond.Atom2));

                WindowLogger.Instance.InfoFormat(CultureInfo.InvariantCulture, "{0,5}.  {1,8} {2,6} -- {3,-6} {4,-8} {5,8:F4} Å", serial++,
                    bond1, bond.Atom1.LabelForAtomOrSite().ToUTF8(true), bond.Atom2.LabelForAtomOrSite().ToUTF8(true), bond2, bond.Length());
            }
            WindowLogger.Instance.Info("-------------------------------------------------------");
        }

        public virtual String PrintPorosity()
        {
            throw new Exception("subclass method passed to superclass!");
        }

        #endregion Utilities

        #region Synchronization

        /// <summary>
        /// The order of steps matters. Bond specs must be synchronized before bonds and polyhedra
        /// are generated, and the atom-to-atom map is built only after generation, so that the
        /// style copies land on the freshly generated bonds and polyhedra.
        /// </summary>
        public virtual void Synchronize(CMStructure templateStructure, bool syncAtoms, bool syncBonding, double maxSyncDistance)
        {
            // Sync the view-related parameters
            SynchronizeViewDirection(templateStructure);

            // Sync atomic colors and radii
            SynchronizeElementColorsAndRadii(templateStructure);

            if (syncBonding)
            {
                // Sync the bond specifications
                SynchronizeBondSpecifications(templateStructure);

                // Generate the bonding
                GenerateBonds();

                // If we're synchronizing bonding then sync polyhedra too
                GeneratePolyhedra();
            }

            // This direct copy of the plot centre is overwritten at the end by
            // SynchronizePlotCentre.
            PlotCentre = templateStructure.PlotCentre;

            // Set any other display-related options
            SynchronizeModelOptions(templateStructure);

            // Generate a mapping of atoms between the structures
            if (syncAtoms)
            {
                Dictionary<CMAtom, CMAtom> mapTable = MapAtomsToStructure(templateStructure, maxSyncDistance);
                SynchronizeAtomStyles(templateStructure, mapTable);
                SynchronizePolyStyles(templateStructure, mapTable);
                SynchronizeBondStyles(templateStructure, mapTable);
            }

            // Synchronize the plotcentre
            SynchronizePlotCentre(templateStructure);
        }

        /// <summary>
        /// The template's plot centre is converted into that structure's unit-cell coordinates and
        /// then out again through this structure's OriMat. The centre therefore keeps the same
        /// fractional position in a cell that has a different shape.
        /// </summary>
        protected void SynchronizePlotCentre(CMStructure templateStructure)
        {
            var isMatchOrientation = true;
            if (isMatchOrientation)
            {
                // Use the relative position of the plot-centre compared to the current
                // geometric centre of the crystal to set the plotcentre for this structure

                // Get the cur plot-centre
                CMVector curCrystalPlotCentre = templateStructure.PlotCentre;

                // Get the orimat of the original structure
                CMMatrix curCrystalOriMat = templateStructure.OriMat;

                CMMatrix invOriMat;
                CMMatrixMath.Invert(curCrystalOriMat, out invOriMat);

                // Convert the cur plot-centre point into unit-cell coordinates for that structure
                CMVector tPt = CMMatrixMath.MultiplyVector(invOriMat, curCrystalPlotCentre);

                // Use the orimat of the new crystal to calculate the new plot centre
                CMVector curPlotCentre = CMMatrixMath.MultiplyVector(OriMat, tPt);
                PlotCentre = curPlotCentre;
            }
            else
            {
                PlotCentre = CentreOfGravity();
            }
        }

        // Sync the element colors and radii to the same value as the template structure
        private void SynchronizeElementColorsAndRadii(CMStructure templateStructure)
        {
            List<CMElement> templateElements = templateStructure.ArrayOfElements();

            foreach (var atom in Atoms)
            {
                //Find an ER spec that matches the symbol for this atom
                String matchSym = atom.PrincipalElementSymbol();

                foreach (var element in templateElements)
                {
                    if (element.Symbol.Equals(matchSym))
                    {
                        atom.Color = element.Color.Clone();
                        atom.Radius = element.Radius;
                        break;
                    }
                }
            }
        }

        private void SynchronizeViewDirection(CMStructure templateStructure)
        {
            // Calculate the lab frame vector which corresponds to the "view" direction for the current structure
            // First set up a view vector in screen coordinates..
            CMVector viewV = new CMVector(0.0, 0.0, 0.0);
            CMVector viewUp = new CMVector(0.0, 1.0, 0.0);

            // Then transform this to 3D space

            CMMatrix tempInvMat;

            CMMatrix wpmat = templateStructure.OriMat;

            CMMatrixMath.Invert(wpmat, out tempInvMat);
            // The screen origin and the screen up vector are both mapped back through the inverse
            // orientation. Their difference gives the template's vertical direction in 3D.
            CMVector pt1 = CMMatrixMath.MultiplyVector(tempInvMat, viewV);
            CMVector pt2 = CMMatrixMath.MultiplyVector(tempInvMat, viewUp);
            CMVector tPt = CMVectorMath.SubtractVector(pt2, pt1);

            CMVector vertical = tPt;
            CMVector pt3 = templateStructure.ViewDn;

            CMMatrix nmat = CMMatrixMath.Identity();

            // A new orientation is built from the identity matrix using the template's view-down
            // vector and the vertical computed above.
            CMMatrix omat = CMMatrixMath.OrientationMatrixWithVertical(nmat, pt3, vertical);

            ApplyOrientationMatrix(omat, false, true);
        }

        protected void SynchronizeModelOptions(CMStructure templateStructure)
        {
            // Synchronize the plot parameters
            PlotSpecs = templateStructure.PlotSpecs.Clone();

            // Synchronize the model type
            ModelType = templateStructure.ModelType;

            // Synchronize the frame enclosing dimensions
            Axes = templateStructure.Axes.Clone();

            // Override any atomic reflectivity
            AtomReflectivity = templateStructure.AtomReflectivity.Clone();

            // Override any bonding reflectivity
            BondReflectivity = templateStructure.BondReflectivity.Clone();

            // Override any polyhedral reflectivity
            PolyReflectivity = templateStructure.PolyReflectivity.Clone();

            // Override any surface reflectivity
            SurfaceReflectivity = templateStructure.SurfaceReflectivity.Clone();

            // Override any plane reflectivity
            PlaneReflectivity = templateStructure.PlaneReflectivity.Clone();

            // Surface style
            SurfaceStyle = templateStructure.SurfaceStyle;
            SurfaceProbeRadius = templateStructure.SurfaceProbeRadius;

            // Surface style
            UseSurfaceColor = templateStructure.UseSurfaceColor;
            SurfaceType = templateStructure.SurfaceType;
            SurfaceColor = templateStructure.SurfaceColor.Clone();
            SurfaceOpacity = templateStructure.SurfaceOpacity;

            // Sphere/bonding
            MinBSSphereRadius = templateStructure.MinBSSphereRadius;
            BSSphereRadiusFrac = templateStructure.BSSphereRadiusFrac;
            BondRadiusFrac = templateStructure.BondRadiusFrac;
            StickRadiusFrac = templateStructure.StickRadiusFrac;
            ThinBondRadiusFrac = templateStructure.ThinBondRadiusFrac;

            // Ellipsoid parameters
            EllipsoidProbability = templateStructure.EllipsoidProbability;
            EllipsoidSphereRadius = templateStructure.EllipsoidSphereRadius;

            // Ellipsoids in Polyhedra 
            UseEllipsoidsInPolyhedra = templateStructure.UseEllipsoidsInPolyhedra;

            PolyTranslucency = templateStructure.PolyTranslucency;
            PolyFrameStyle = templateStructure.PolyFrameStyle;
            PolyFrameWidth = templateStructure.PolyFrameWidth;

            AllowConcavePolyhedra = templateStructure.AllowConcavePolyhedra;
            UseCurvatureShadingForPolyhedra = templateStructure.UseCurvatureShadingForPolyhedra;
            MaxPolyhedralOutOfPlaneTolerance = templateStructure.MaxPolyhedralOutOfPlaneTolerance;

            // Atom labels
            AtomLabelType = templateStructure.AtomLabelType;
            AtomLabelPosition = templateStructure.AtomLabelPosition;
            AtomLabelAutoPosition = templateStructure.AtomLabelAutoPosition;

            // Label fonts
            LabelFontName = templateStructure.LabelFontName;
            LabelFontSize = templateStructure.LabelFontSize;
            LabelFontStyle = templateStructure.LabelFontStyle;
        }

        protected void SynchronizeBondSpecifications(CMStructure templateStructure)
        {
            // Set the bonding arrays
            if (templateStructure.BondSpecs != null && templateStructure.BondSpecs.Count > 0)
                BondSpecs = templateStructure.BondSpecs.Clone().ToList();
            else
                BondSpecs = null;

            // Remove any bonding specification
            ClearBonding();

            // Generate the bonding descriptors
            CalculateCoordinationNumbers();
        }

        protected void SynchronizeBondStyles(CMStructure templateStructure, Dictionary<CMAtom, CMAtom> mapTable)
        {
            // Attempt to synchronize the bonding specifications by looking for a matching element-pair
            // we don't synchronize the 'real' bonding yet, because we use bondspecs to generate those later
            foreach (var destBondSpec in BondSpecs ?? Enumerable.Empty<CMBondSpecification>())
            {
                foreach (var srcBondSpec in templateStructure.BondSpecs ?? Enumerable.Empty<CMBondSpecification>())
                {
                    if (destBondSpec.OverlapsBondSpecification(srcBondSpec))
                    {
                        // Synchronize bond specification
                        destBondSpec.Style = srcBondSpec.Style;
                        destBondSpec.Color1 = srcBondSpec.Color1.Clone();
                        destBondSpec.Color2 = srcBondSpec.Color2.Clone();
                        destBondSpec.IsPrimaryBond = srcBondSpec.IsPrimaryBond;
                        destBondSpec.ShowLabel = srcBondSpec.ShowLabel;
                        break;
                    }
                }
            }

            // Since our structure may have a different atomset, we use the 'mapTable' to convert from bond
            // atoms in our structure to the atoms in the srcStructure, and then search for those bonds.
            // If we find the one bond corresponding to that element pair in the srcStructure we use its
            // bond style for the current bond...

            // Check for sanity
            if (templateStructure.Bonds == null || templateStructure.Bonds.Count == 0)
                return;
            if (Bonds == null || Bonds.Count == 0)
                return;

            // Obtain a "one-sided" atom array for the source structure so we can do
            // rapid lookups of bonds
            List<CMBond> sortedTemplateBonds = templateStructure.SortedArrayForOneSidedBondSearch();
            // Calculate this just once because the templateStructure could be updated while
            // we're in the following loop
            int numSortedTemplateBonds = sortedTemplateBonds.Count;

            foreach (var destBond in Bonds)
            {
                if (!mapTable.ContainsKey(destBond.Atom1))
                {
                    // No match for this current atom, go to the next atom
                    continue;
                }

                // Obtain the equivalent atom in the source structure
                CMAtom tAtom1 = mapTable[destBond.Atom1];

                CMBond bond = null;

                int tI;
                // Only bonds whose template Atom1 matches are searched. A bond stored with its
                // atoms the other way round in the template is not matched here.
                if (FindBondWithAtom1(tAtom1, sortedTemplateBonds, out tI))
                {
                    // OK, we found a bond firstly matching the first atom, but
                    // we need to do the same for the other atom in the pair, hence...

                    if (!mapTable.ContainsKey(destBond.Atom2))
                    {
                        // No match for current atom, so go to the next atom
                        continue;
                    }

                    // Obtain the second equivalent atom in the source structure
                    CMAtom tAtom2 = mapTable[destBond.Atom2];
                    // Relies on the sorted list grouping every bond with the same Atom1 into one
                    // run starting at tI. The scan stops at the first bond whose Atom1 differs.
                    while (tI < numSortedTemplateBonds)
                    {
                        var templateBond = sortedTemplateBonds[tI++];
                        if (!(templateBond.Atom1 == tAtom1))
                        {
                            break;
                        }
                        if (templateBond.Atom2 == tAtom2)
                        {
                            bond = templateBond;
                            break;
                        }
                    }
                }

                if (bond != null)
                {
                    // Synchronize bond styles
                    destBond.Style = bond.Style;
                    destBond.Color1 = bond.Color1.Clone();
                    destBond.Color2 = bond.Color2.Clone();
                    destBond.Reflectivity = bond.Reflectivity?.Clone();
                    destBond.ShowLabel = bond.ShowLabel;
                    destBond.IsPrimaryBond = bond.IsPrimaryBond;
                    destBond.Selected = bond.Selected;
                }
            }
        }

        protected void SynchronizeAtomStyles(CMStructure templateStructure, Dictionary<CMAtom, CMAtom> mapTable)
        {
            // Sync the atom styles
            foreach (var destAtom in Atoms)
            {
                CMAtom sourceAtom;
                if (mapTable.TryGetValue(destAtom, out sourceAtom))
                {
                    destAtom.Color = sourceAtom.Color.Clone();
                    destAtom.Radius = sourceAtom.Radius;
                    destAtom.Visible = sourceAtom.Visible;
                    destAtom.Selected = sourceAtom.Selected;
                    destAtom.PolyStyle = sourceAtom.PolyStyle;
                    destAtom.EllipsoidStyle = sourceAtom.EllipsoidStyle;
                    destAtom.SphereStyle = sourceAtom.SphereStyle;
                    destAtom.PlotEllipsoidAsSphere = sourceAtom.PlotEllipsoidAsSphere;
                    destAtom.ShowLabel = sourceAtom.ShowLabel;
                }
                else // Hide any atoms that don't exist in our original structure
                {
                    // Atoms that have no counterpart in the template are hidden.
                    destAtom.Visible = false;
                }
            }
        }

        protected void SynchronizePolyStyles(CMStructure templateStructure, Dictionary<CMAtom, CMAtom> mapTable)
        {
            if (templateStructure == null)
                return;

            // Sync the polyhedral styles

            // Check for sanity
            if (templateStructure.Polyhedra == null || templateStructure.Polyhedra.Count == 0)
                return;

            // Get our current template structure polyhedra into an ordered 1D array to reduce bring up time
            CMPolyhedron[] templatePolyhedra = templateStructure.Polyhedra.ToArray();
            // The polyhedra are sorted by host atom so that PolyhedronWithHostAtom can search them
            // in order.
            Array.Sort(templatePolyhedra, CMPolyhedron.CompareByHostAtom);

            foreach (var destPoly in Polyhedra)
            {
                if (destPoly.HostAtom == null)
                {
                    // We either need the equivalent atom (or that doesn't exist, or it's equivalent to null, in which
                    // case we skip over ;-)
                    continue;
                }

                if (!mapTable.ContainsKey(destPoly.HostAtom))
                {
                    // No match, so skip over
                    continue;
                }

                CMAtom hostTemplateAtom = mapTable[destPoly.HostAtom];

                // Get the template polyhedra for the HostAtom only
                CMPolyhedron templatePoly = templateStructure.PolyhedronWithHostAtom(hostTemplateAtom, templatePolyhedra);
                if (templatePoly != null)
                {
                    destPoly.Style = templatePoly.Style;
                    destPoly.FrameStyle = templatePoly.FrameStyle;
                    destPoly.Translucency = templatePoly.Translucency;
                    destPoly.Color = templatePoly.Color.Clone();
                    destPoly.Reflectivity = templatePoly.Reflectivity.Clone();
                }
            }
        }

        /// <summary>
        /// Returns a mapping between our structure atoms and the supplied structure's atoms
        /// the maxSyncDistance is how far apart atoms must be in cartesian space before we
        /// can no longer sync their styles
        /// </summary>
        protected virtual Dictionary<CMAtom, CMAtom> MapAtomsToStructure(CMStructure templateStructure,
            double maxSyncDistance)
        {
            return null;
        }
        #endregion Synch

        #region Style utilities

        //Binary search of a sorted AtomLabel list
        public int IndexOfFirstAtomOrSiteWithLabel(string label, CMAtomDescriptor[] sortedAtoms)
        {
            int loIndex = 0;
            // An empty array gives hiIndex = -1, and the lookup after the loop then throws, so
            // callers must pass at least one atom.
            int hiIndex = sortedAtoms.Length - 1;
            CMAtomDescriptor atom = null;
            int res = -1;

            // Narrows the window until the low and high indices are adjacent or equal; the two end
            // checks after the loop then test both. Requires sortedAtoms to be ordered by Label
            // with the same comparison as string.CompareTo, otherwise a present label can be
            // missed.
            while ((hiIndex - loIndex) > 1)
            {
                int middle = (loIndex + hiIndex) / 2;
                atom = sortedAtoms[middle];
                res = label.CompareTo(atom.Label);
                if (res < 0)
                {
                    hiIndex = middle;
                }
                else if (res > 0)
                {
                    loIndex = middle;
                }
                else
                {
                    // We found at least one label match!!!, work backward though
                    // the list until we find the first occurrence of that match
                    while (middle > 0)
                    {
                        atom = sortedAtoms[--middle];
                        if (!atom.Label.Equals(label))
                        {
                            return (middle + 1);
                        }
                    }
                    // Reached only when every earlier entry matched, so the run begins at index 0.
                    return middle;
                }
            }
            atom = sortedAtoms[loIndex];
            res = label.CompareTo(atom.Label);
            if (res == 0)
                return (loIndex);
            atom = sortedAtoms[hiIndex];
            res = label.CompareTo(atom.Label);
            if (res == 0)
                return (hiIndex);
            return -1;
        }

        // This function does some "smart" mapping to ensure that related fractional offsets
        // of like atom labels are mapped properly
        // This relies on a dictionary contains a list of atoms for each atom label.
        public Dictionary<string, List<CMAtom>> MapAtomsToLabels()
        {
            // Sort the active atom array by atom label
            var sortedAtoms = Atoms.ToArray();
            Array.Sort(sortedAtoms, CMAtom.CompareByAtomOrSiteLabel);

            // Create a dictionary which map atom labels to a set ov atoms

            Dictionary<string, List<CMAtom>> labelToAtomsDictionary = new Dictionary<string, List<CMAtom>>();
            String curLabel = String.Empty;
            List<CMAtom> curAtoms = null;
            foreach (var atom in sortedAtoms)
            {
                // Assumes the atoms are sorted so that equal labels sit next to each other. Each
                // run of equal labels becomes one dictionary entry. An empty label acts as the "no
                // label yet" marker.
                if (!atom.LabelForAtomOrSite().Equals(curLabel))
                {
                    if (curLabel.Length > 0)
                    {
                        // The list is copied before it is stored in the dictionary.
                        labelToAtomsDictionary[curLabel] = curAtoms.ToList();
                    }
                    curLabel = atom.LabelForAtomOrSite();
                    curAtoms = new List<CMAtom>();
                }
                curAtoms.Add(atom);
            }
            if (curAtoms != null)
                labelToAtomsDictionary[curLabel] = curAtoms.ToList();

            return labelToAtomsDictionary;
        }

        public virtual void SynchronizeAtomColorsWithDefaults()
        {
            // Obtain all the atoms in a dictionary indexed by element symbol
            var dict = AtomsOrSitesForElementSymbols();
            foreach (var element in dict.Keys)
            {
                var color = CMElements.ColorForElement(element);
                // Elements that have no default colour keep their current colour.
                if (color != null)
                {
                    var atomsOrSites = dict[element];
                    foreach (var atom in atomsOrSites)
                    {
                        atom.Color = color.Clone();
                    }
                }
            }
            AtomsHasChanged = true;
        }

        public virtual void SynchronizeAtomRadiiWithDefaults()
        {
            // Obtain all the atoms in a dictionary indexed by element symbol
            var dict = AtomsOrSitesForElementSymbols();
            foreach (var element in dict.Keys)
            {
                var radius = CMElements.RadiusForElement(element);
                var atomsOrSites = dict[element];
                foreach (var atomOrSite in atomsOrSites)
                {
                    atomOrSite.Radius = radius;
                }
            }
            AtomsHasChanged = true;
        }


        public virtual void SynchronizeAtomColors(CMStructure templateStructure)
        {
            var colorDict = templateStructure.ColorsForElementSymbols();
            var templateAtoms = templateStructure.AtomsOrSitesForElementSymbols();
            var atoms = AtomsOrSitesForElementSymbols();

            foreach (var symbol in templateAtoms.Keys)
            {
                // Symbols found in the template but not in this structure are skipped.
                if (!atoms.TryGetValue(symbol, out var currentAtoms)) continue; // no current atoms for that key  

                CMColor newColor = colorDict[symbol];
                List<CMAtomDescriptor> templateAtomsList = templateAtoms[symbol];
                Dictionary<string, CMColor> templateColorDict =
                    new Dictionary<string, CMColor>();
                foreach (var templateAtom in templateAtomsList)
                {
                    templateColorDict[templateAtom.LabelForAtomOrSite()] = templateAtom.Color;
                }
                foreach (var atom in currentAtoms)
                {
                    CMColor templateColor = null;
                    // The per-label colour from the template takes priority. Atoms with an
                    // unmatched label fall back to the template's element colour.
                    if (templateColorDict.TryGetValue(atom.Label, out templateColor))
                    {
                        atom.Color = templateColor.Clone();
                    }
                    else
                        atom.Color = newColor.Clone();
                }
            }
            AtomsHasChanged = true;
        }

        public virtual void SynchronizeAtomRadii(CMStructure templateStructure)
        {
            var radiiDict = templateStructure.RadiiForElementSymbols();
            var templateAtoms = templateStructure.AtomsOrSitesForElementSymbols();
            var atoms = AtomsOrSitesForElementSymbols();

            foreach (var symbol in templateAtoms.Keys)
            {
                if (!atoms.TryGetValue(symbol, out var currentAtoms)) continue; // no current atoms for that key  

                double newRadius = radiiDict[symbol];
                List<CMAtomDescriptor> templateAtomsList = templateAtoms[symbol];
                Dictionary<string, double> templateRadiusDict =
                    new Dictionary<string, double>();
                foreach (CMAtom templateAtom in templateAtomsList)
                {
                    templateRadiusDict[templateAtom.LabelForAtomOrSite()] = templateAtom.Radius;
                }
                foreach (var atom in currentAtoms)
                {
                    double templateRadius = 0;
                    // The per-label radius from the template takes priority. Atoms with an
                    // unmatched label fall back to the template's element radius.
                    if (templateRadiusDict.TryGetValue(atom.Label, out templateRadius))
                    {
                        atom.Radius = templateRadius;
                    }
                    else
                        atom.Radius = newRadius;
                }
            }
            AtomsHasChanged = true;
        }

        private Dictionary<String, List<CMAtomDescriptor>> AtomsOrSitesForElementSymbols()
        {
            // Obtain all the atoms in a dictionary indexed by element symbol
            var atomsOrSites = AtomsOrSites().ToArray();
            Array.Sort(atomsOrSites, CMAtomDescriptor.CompareByPrincipalElementSymbol);

            Dictionary<String, List<CMAtomDescriptor>> dict = new Dictionary<String, List<CMAtomDescriptor>>();
            string currentElementSymbol = null;
            List<CMAtomDescriptor> atomList = new List<CMAtomDescriptor>();
            foreach (var atom in atomsOrSites)
            {
                // Each run of atoms with the same symbol is copied out with ToList before atomList
                // is cleared. The last run is stored as atomList itself, which is safe because the
                // list is not reused afterwards.
                if (!atom.PrincipalElementSymbol().Equals(currentElementSymbol))
                {
                    if (currentElementSymbol != null)
                        dict[currentElementSymbol] = atomList.ToList();
                    atomList.Clear();
                    currentElementSymbol = atom.PrincipalElementSymbol();
                }
                atomList.Add(atom);
            }
            if (currentElementSymbol != null)
                dict[currentElementSymbol] = atomList;
            return dict;
        }

        private Dictionary<string, CMColor> ColorsForElementSymbols()
        {
            Dictionary<String, CMColor> dict = new Dictionary<String, CMColor>();
            var elements = ArrayOfElements();
            foreach (var element in elements)
            {
                dict[element.Symbol] = element.Color.Clone();
            }
            return dict;
        }
        #endregion
    }
}
