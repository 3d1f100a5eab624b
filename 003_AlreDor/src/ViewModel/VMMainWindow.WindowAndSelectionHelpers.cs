/*
 * Implements the main window's command handlers for editing molecules, deleting selections,
 * opening and arranging application windows, sizing the plot, turning the view along selected
 * atoms or bonds, centring and moving structures, and naming and sorting the structure list. Most
 * handlers read the structures through GetStructures or VMUtils.VisibleStructures, change
 * structure state such as PlotCentre, atoms or selection, and then call ReplotAndUpdatePreview so
 * the display catches up. Dialogs go through NavigationService, which fills a result parameter set
 * that is read only when it returns true. Selection geometry is gathered by
 * OrthoCoordinatesForSelectedAtomsWithCount and shared by the best-fit, centroid and range
 * helpers.
 */
using AlreDor.Files;
using AlreDor.Model;
using AlreDor.Services;
using AlreDor.Utils;
using CMDragDrop.Wpf;
using CMUtils;
using VelriRia;
using Prism.Events;
using Prism.Regions;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;

namespace AlreDor.ViewModel
{
    public partial class VMMainWindow : DefaultDropHandler, INotifyPropertyChanged
    {
        //----------------------------
        // Editing
        //----------------------------

        private void OnEditMoleculeCommand(object s)
        {
            // Get or create a molecule
            VMStructure vs = s as VMStructure;
            // molecule stays null when the argument is not a VMStructure or its structure is not a
            // CMMolecule; the editor then receives null under "Molecule" and the code below
            // creates a new molecule.
            CMMolecule molecule = vs?.Structure as CMMolecule;

            // Parameters
            NavigationParameters parameters = new NavigationParameters();
            // The editor writes its edited atom list into this set under "Atoms"; it is read only
            // when the dialog returns true.
            NavigationParameters result = new NavigationParameters();
            parameters.Add("Molecule", molecule);

            // Navigate
            if (NavigationService.ShowMoleculeEditor(parameters, result) == true)
            {
                // New or changed molecule
                IList<VMAtomForEditing> atoms = result["Atoms"] as IList<VMAtomForEditing>;
                if (molecule == null)
                {
                    // A null molecule here means the new-molecule path, so the vs == null branch
                    // below adds it as a new structure.
                    molecule = FactoryService.NewMolecule();
                }

                // Re-compute fractional coordinates
                if (!CMMatrixMath.Invert(molecule.OriMat, out CMMatrix inv))
                    return; // something bad happened
                // Each atom's fractional coordinates are rebuilt as inverse(OriMat) × ortho
                // coordinates, so the two coordinate sets agree before SetAtoms and Generate. If
                // OriMat cannot be inverted, the method returns above and none of the edits are
                // applied.
                List<CMAtom> aa = new List<CMAtom>(atoms.Count);
                foreach (VMAtomForEditing vma in atoms)
                {
                    CMAtom a = vma.Atom;
                    CMVector orthoCoordinates = a.OrthoCoordinates;

                    a.OrthoCoordinates = orthoCoordinates;
                    a.FracCoordinates = CMMatrixMath.MultiplyVector(inv, orthoCoordinates);
                    aa.Add(a);
                }
                // SetAtoms replaces the atom list first, and only then does Generate run on the
                // new atoms.
                molecule.SetAtoms(aa);
                molecule.Generate();
                // Marks the molecule visible. The crystal branch of that helper does not apply
                // here, because the structure is a molecule.
                PrepareStructureForDisplayInEmptyWindow(molecule);

                // Add or reset
                if (vs == null)
                {
                    // A new structure starts a fresh undo history before it enters the list.
                    InitUndo();
                    AddStructure(molecule);
                }
                else
                {
                    // Apply changes
                    AtomChangeEvent.Publish(PrimarySelection);
                    PrimarySelection.Structure.VerifyBondSpecifications();
                    PrimarySelection.UpdateInfo(true);
                    PrimarySelection.UpdateInfoPositions();
                    PrimarySelection.UpdateBonds();

                    // Update the structure
                    ReplotAndUpdatePreview(vs.Structure, false);
                }
            }
        }


        /// <summary>
        /// Creates an empty molecule and adds it to the list. When GraphView has plot specs, the
        /// molecule's scale is set to 0 so that auto-scaling can choose it later.
        /// </summary>
        private void OnNewEmptyMoleculeCommand()
        {
            CMPlotSpecs plotSpecs = GraphView.PlotSpecs;
            double scale = 0;
            CMMolecule molecule = FactoryService.NewMolecule();
            if (plotSpecs != null)
                molecule.PlotSpecs.Scale = scale; // AutoScale will take charge

            AddStructure(molecule);
        }

        //----------------------------
        // Selection
        //----------------------------

        private void OnDeleteSelectionCommand()
        {
            // Does nothing unless some structure has a selection.
            if (!VMUtils.HasSelection(GetStructures()))
                return;

            bool proceed = false;
            // When atoms are selected, the prompt warns that symmetry-related atoms go too and
            // uses explicit Continue/Cancel buttons; otherwise the default buttons are shown.
            if (VMUtils.HasSelectedAtoms(GetStructures()))
            {
                proceed = DisplayMessage.Show("Delete selection?",
                    "Are you sure you want to delete the selection? Any symmetry-related atoms will also be deleted.",
                    "Continue", "Cancel");
            }
            else
            {
                proceed = DisplayMessage.Show("Delete selection?",
                    "Are you sure you want to delete the selection?");
            }

            if (proceed)
            {
                // Only visible structures are changed, so selections in hidden structures are left
                // alone.
                foreach (CMStructure structure in VMUtils.VisibleStructures(GetStructures()))
                {
                    if (structure.HasSelection)
                    {
                        // Delete selection
                        structure.DeleteSelection();

                        // Structure changed
                        structure.ReplotAndUpdatePreview();

                        // Structure changed
                        NoteStructureChangedForLivePowderDiffraction(structure);
                    }
                }

                // Update selection drawing
                PrimarySelection.Update();
                // After deleting, the primary selection, selection info and annotations are
                // refreshed.
                PrimarySelection.UpdateInfo(true);
                PrimarySelection.UpdateBonds();
                VMSelection.UpdateSelectionInfo();
                GraphView.DrawAnnotations();
            }
            // Highlights are cleared and the view is replotted even when the user cancels.
            GraphView.ClearHighlights();
            ReplotAndUpdatePreview(PrimarySelection);
        }


        //----------------------------
        // Tiling
        //----------------------------

        private void OnOpenEmptyWindowCommand()
        {
            // Launch
            Process p = new Process
            {
                StartInfo = new ProcessStartInfo(VMUtils.GetExecutingAssembly().Location, AppData.EmptyArgument)
            };

            // Starts another instance of this executable with AppData.EmptyArgument, using the
            // waiting-cursor helper.
            VMUtils.OpenProcessWithWaitingCursor(p);
        }


        /// <summary>
        /// Hands the visible structures to a new process through a temporary .cmdx file. The file
        /// is named from the current tick count, written with DocumentExporter together with the
        /// current window state, and its path is passed to a new instance of the executable after
        /// AppData.NoEmtpyArgument. Saved is set to true once the export finishes. Any exception
        /// from the export or the launch is logged and no window opens.
        /// </summary>
        private void OnNewWindowWithStructureCommand()
        {
            // Record attributes
            try
            {
                // Save file
                string tempPath = Path.Combine(Path.GetTempPath(), string.Format("{0}.cmdx", DateTime.Now.Ticks));
                // The using block closes the stream before Process.Start, so the file is
                // completely written when the child process reads it.
                using (FileStream s = new FileStream(tempPath, FileMode.Create))
                {
                    DocumentExporter exporter = new DocumentExporter(VMUtils.VisibleStructures(GetStructures()).ToList(), ToWindowState(), null) { Version = Version };
                    exporter.Export(s);

                    // Avoid save
                    Saved = true;
                }

                // Launch
                Process.Start(VMUtils.GetExecutingAssembly().Location, string.Format("{0} \"{1}\"", AppData.NoEmtpyArgument, tempPath));
            }
            catch (Exception e)
            {
                // Errors are logged only; the user sees no message.
                Logger.Instance.ErrorFormat("Error opening structure in a new window: {0}", e.ToString());
            }
        }


        /// <summary>
        /// Tiling happens only when TileSetup returns true.
        /// </summary>
        private void OnTileCommand()
        {
            WindowsUtil windowsUtil = new WindowsUtil();
            if (windowsUtil.TileSetup()) // Get parameters
            {
                // Tile
                windowsUtil.TileWindows();
            }
        }


        /// <summary>
        /// Unlike tiling, stacking always runs after setup, whatever the setup does.
        /// </summary>
        private void OnStackCommand()
        {
            // Stack
            WindowsUtil windowsUtil = new WindowsUtil();
            windowsUtil.StackSetup();
            windowsUtil.StackWindows();
        }

        /// <summary>
        /// Lets the user enter a plot size in resolution-independent units and resizes the window
        /// so the graph reaches that size. Whatever the window adds around the graph (Width minus
        /// graph width, Height minus graph height) is kept. For example, with Width 1200, graph
        /// width 1000 and a request of 300, the request is clamped to 400 and the window becomes
        /// 200 + 400 = 600.
        /// </summary>
        private void OnPlotSizeCommand()
        {
            // Parameters
            NavigationParameters result = new NavigationParameters();
            NavigationParameters parameters = new NavigationParameters();
            // Dimensions are rounded up, so the dialog starts at the current plot size or just
            // above it.
            parameters.Add("Width", (int)Math.Ceiling(GraphView.ActualWidthResolutionIndependent));
            parameters.Add("Height", (int)Math.Ceiling(GraphView.ActualHeightResolutionIndependent));

            // Navigate
            if (NavigationService.ShowPlotSize(parameters, result) == true)
            {
                int w = Convert.ToInt32(result["Width"]);
                int h = Convert.ToInt32(result["Height"]);
                // Each side has a floor of 400.
                w = w < 400 ? 400 : w;
                h = h < 400 ? 400 : h;

                double widthDif = Width - GraphView.ActualWidthResolutionIndependent;
                double heightDif = Height - GraphView.ActualHeightResolutionIndependent;

                // Hiding the log gives its space to the graph, so LogHeight is taken off the
                // margin: off the width margin in vertical layout, otherwise off the height
                // margin.
                if (LogVisible)
                {
                    LogVisible = false;
                    if (UseVerticalLayout)
                        widthDif -= LogHeight.Value;
                    else
                        heightDif -= LogHeight.Value;
                }

                Width = widthDif + w;
                Height = heightDif + h;
            }
        }

        /// <summary>
        /// Angles the main view to be along the best fit line through the selected
        /// atoms in the structure map
        /// </summary>
        private void OnViewAlongSelectedAtomsCommand()
        {
            // Nothing happens without selected atoms. The count, centroid and residual outputs are
            // unused here.
            if (VMUtils.HasSelectedAtoms(GetStructures()))
            {
                // Get the current best fit line along the selected atoms
                CMVector bestFitDir = BestFitLineThroughSelectedAtomsWithCount(out int numSelectedAtoms,
                    out CMVector centroid, out double sumOfSquares);
                // With only one selected atom, the best-fit direction is the zero vector that the
                // helper starts with.
                SetViewDirectionForScreenVector(bestFitDir);
            }
        }

        /// <summary>
        /// Rotates the main view so that the best fit line through the selected
        /// atoms in the structure map is vertical
        /// </summary>
        private void OnMakeSelectedAtomsVerticalCommand()
        {
            // Same guard and zero-vector case as for viewing along the selected atoms.
            if (VMUtils.HasSelectedAtoms(GetStructures()))
            {
                // Get the current best fit line along the selected atoms
                CMVector bestFitDir = BestFitLineThroughSelectedAtomsWithCount(out int numSelectedAtoms,
                    out CMVector centroid, out double sumOfSquares);
                SetVerticalDirectionForScreenVector(bestFitDir);
            }
        }

        /// <summary>
        /// bondDir keeps its default value and the view is untouched unless a selected bond is
        /// found.
        /// </summary>
        private void OnViewAlongSelectedBondCommand()
        {
            CMVector bondDir = new CMVector();
            if (HasSelectedBondWithOrientation(ref bondDir))
            {
                SetViewDirectionForScreenVector(bondDir);
            }
        }

        /// <summary>
        /// Uses the same Atom1 − Atom2 bond vector as above, but makes it vertical instead of
        /// pointing the view along it.
        /// </summary>
        private void OnMakeSelectedBondVerticalCommand()
        {
            CMVector bondDir = new CMVector();
            if (HasSelectedBondWithOrientation(ref bondDir))
            {
                SetVerticalDirectionForScreenVector(bondDir);
            }
        }

        /// <summary>
        /// Turns the view to look along screenVec in two rotations. It first rotates by −bearing in
        /// the third Rotate argument, then by elevation − 90 or elevation + 90 in the second
        /// argument, depending on the sign of the elevation. For example, bearing 45 and elevation
        /// 30 give rotations of −45 and then −60.
        /// </summary>
        private void SetViewDirectionForScreenVector(CMVector screenVec)
        {
            double bearing = CMVectorMath.Bearing(screenVec);
            double elevation = CMVectorMath.Elevation(screenVec);

            bool elevationPositive;
            // An elevation of exactly 0 counts as negative, so it takes the +90 branch.
            if (elevation > 0)
                elevationPositive = true;
            else
                elevationPositive = false;

            // When the bearing is 0 and the vector points straight up or down (elevation ±90), the
            // sign choice is inverted, so the second rotation comes out as 180 or −180 instead of
            // 0.
            if (Math.Abs(bearing) < 1e-08 &&
                (Math.Abs(elevation-90) < 1e-08 || Math.Abs(elevation+90) < 1e-08))
            {
                elevationPositive = !elevationPositive; // flip what we want to do next
            }

            GraphView.Rotate(0, 0, -bearing, true);
            if (elevationPositive)
                GraphView.Rotate(0, elevation - 90, 0, true);
            else
                GraphView.Rotate(0, elevation + 90, 0, true);
        }

        /// <summary>
        /// Rotates the view so that screenVec points up the screen. It rotates by 90 − bearing in
        /// the third Rotate argument and then by −elevation in the first. When the bearing is 180
        /// or more, it adds 180 to the first rotation and negates the second. For example, bearing
        /// 120 and elevation 10 give −30 and −10; bearing 200 and elevation 10 give 70 and +10.
        /// </summary>
        private void SetVerticalDirectionForScreenVector(CMVector screenVec)
        {
            // bearing is clockwise from north
            double bearing = CMVectorMath.Bearing(screenVec);

            // elevation is polar angle difference from the horizontal (from above to below)
            double elevation = CMVectorMath.Elevation(screenVec);

            // default is to point bond up and atom side points forward

            // if elevation is positive, the vector/bond points back
            bool bearingLT180 = bearing < 180;
            // For a horizontal vector (elevation 0) at bearing 90 or 270, the half-turn choice is
            // inverted from what the bearing < 180 test gives.
            if (Math.Abs(elevation) < 1e-08 &&
                (Math.Abs(bearing - 90) < 1e-08 || Math.Abs(bearing - 270) < 1e-08))
            {
                bearingLT180 = !bearingLT180; // flip what we want to do next
            }

            double rotateBearingV = 90 - bearing;
            double rotateElevationV = -elevation;

            if (!bearingLT180)
            {
                rotateBearingV += 180;
                rotateElevationV *= -1;
            }

            GraphView.Rotate(0, 0, rotateBearingV, true);
            GraphView.Rotate(rotateElevationV, 0, 0, true);
        }

        //----------------------------
        // Inspector's visibility
        //----------------------------

        private void HideWholeInspector()
        {
            // Turns off all eight inspector panels.
            InfoInspectorVisible = false;
            AtomsInspectorVisible = false;
            BondsInspectorVisible = false;
            ModelInspectorVisible = false;
            VolumeInspectorVisible = false;
            PlanesInspectorVisible = false;
            RenderInspectorVisible = false;
            SelectionInspectorVisible = false;
        }

        //----------------------------
        // Scale and centre
        //----------------------------

        private void AutoScale()
        {
            // Centring runs before the scale is fitted to the content, and a single replot follows
            // both.
            AutoCentre();
            GraphView.ResetScaleToFitContent();
            ReplotAndUpdatePreview();
        }

        /// <summary>
        /// Moves plot centres so that the visible content sits at the view centre. A single visible
        /// structure takes its centre of gravity; several visible structures are shifted together
        /// by the mean offset of their visible atoms.
        /// </summary>
        private void AutoCentre()
        {
            // Attempt to center
            List<CMStructure> structures = VMUtils.VisibleStructures(Structures.Select(s => s.Structure)).ToList();
            // Does nothing when there are no visible structures.
            if (structures == null || structures.Count == 0)
                return;

            if (structures.Count == 1)
            {
                // While GraphView is animating, every structure, hidden ones included, gets its
                // centre of gravity as its plot centre, and none is replotted here.
                if (GraphView.IsAnimating)
                {
                    // Calculate new centre
                    foreach (CMStructure structure in GetStructures())
                    {
                        structure.PlotCentre = structure.CentreOfGravity();
                    }
                }
                else
                {
                    // Calculate new centre
                    CMStructure structure = structures.First();
                    structure.PlotCentre = structure.CentreOfGravity();
                    structure.ReplotAndUpdatePreview();
                }
            }
            else
            {
                // Each structure contributes the sum of (atom position − its PlotCentre) over its
                // visible atoms. The sum is computed as the sum of positions minus PlotCentre ×
                // atom count. For example, two atoms at x = 4 and x = 6 with PlotCentre x = 3 give
                // 10 − 6 = 4.
                CMVector meanVector = new CMVector();
                int atomCount = 0;
                foreach (CMStructure structure in structures)
                {
                    CMVector sumVector = new CMVector();
                    int numberOfAtoms = 0;
                    foreach (CMAtom atom in structure.Atoms)
                    {
                        if (atom.Visible)
                        {
                            sumVector = CMVectorMath.Add(sumVector, atom.OrthoCoordinates);
                            numberOfAtoms++;
                        }
                    }

                    CMVector plotCentre = structure.PlotCentre;
                    CMVector offset = CMVectorMath.CopyWithScale(plotCentre, 1 * numberOfAtoms);
                    CMVector diff = CMVectorMath.SubtractVector(sumVector, offset);
                    meanVector = CMVectorMath.Add(meanVector, diff);

                    atomCount += numberOfAtoms;
                }

                // Returns without moving anything when no visible atom exists in any of the
                // structures.
                if (atomCount == 0)
                    return;

                // The mean offset over all counted atoms is added to every visible structure's
                // PlotCentre. In the example above, 4 / 2 = 2 moves the centre from x = 3 to x =
                // 5, the mean of the two atoms.
                CMVector newCentre = CMVectorMath.CopyWithScale(meanVector, 1d / (1 * atomCount));
                foreach (CMStructure structure in structures)
                {
                    CMVector centre = structure.PlotCentre;
                    structure.PlotCentre = CMVectorMath.Add(centre, newCentre);
                    structure.ReplotAndUpdatePreview();
                }
            }
        }

        /// <summary>
        /// Works like AutoCentre but centres on bounds rather than on atoms. A single structure
        /// takes CentreOfBounds. Several structures are each shifted by the centroid that GraphView
        /// reports for the visible structures. Both paths end with a full replot.
        /// </summary>
        private void AutoCentreBoundingBox()
        {
            // Attempt to center
            List<CMStructure> structures = VMUtils.VisibleStructures(Structures.Select(s => s.Structure)).ToList();
            if (structures == null || structures.Count == 0)
                return;

            if (structures.Count == 1)
            {
                // As in AutoCentre, an animating view updates the plot centre of every structure,
                // hidden ones included, without replotting each of them.
                if (GraphView.IsAnimating)
                {
                    // Calculate new centre
                    foreach (CMStructure structure in GetStructures())
                    {
                        structure.PlotCentre = structure.CentreOfBounds();
                    }
                }
                else
                {
                    // Calculate new centre
                    CMStructure structure = structures.First();
                    structure.PlotCentre = structure.CentreOfBounds();
                    structure.ReplotAndUpdatePreview();
                }

                ReplotAndUpdatePreview();
            }
            else
            {
                // This centroid is added to each plot centre unchanged, so it is used as an offset
                // from the current centres.
                CMVector newCentre = GraphView.CentroidForVisibleStructures();
                Logger.Instance.DebugFormat("centroid = {0}, {1}, {2}", newCentre.X, newCentre.Y, newCentre.Z);

                foreach (CMStructure structure in structures)
                {
                    CMVector plotCentre = structure.PlotCentre;
                    structure.PlotCentre = CMVectorMath.Add(plotCentre, newCentre);
                    structure.ReplotAndUpdatePreview();
                }

                ReplotAndUpdatePreview();
            }
        }

        /// <summary>
        /// Subtracts a user-entered X, Y, Z vector from the PlotCentre of every visible unlocked
        /// structure. For example, a change of (1, 0, 0) turns a centre of (5, 5, 5) into (4, 5,
        /// 5). Locked structures stay where they are.
        /// </summary>
        private void OnMoveStructuresCommand()
        {
            List<CMStructure> unlockedStructures = new List<CMStructure>();
            List<CMStructure> visibleStructures = VMUtils.VisibleStructures(GetStructures()).ToList();
            // Nothing happens, not even the alert, when no structure is visible.
            if (visibleStructures == null || visibleStructures.Count == 0)
                return;

            foreach (CMStructure structure in visibleStructures)
            {
                if (!structure.IsLocked)
                {
                    unlockedStructures.Add(structure);
                }
            }

            // Proceed depending on locked structures
            if (unlockedStructures.Count == 0)
            {
                // The dialog opens only when at least one visible structure is unlocked.
                DisplayMessage.ShowAlert("Error", "Please unlock a structure first!");
            }
            else
            {
                // Parameters
                NavigationParameters result = new NavigationParameters();
                // The dialog starts with an empty parameter set and returns its values as X, Y and
                // Z.
                NavigationParameters parameters = new NavigationParameters();

                // Navigate
                if (NavigationService.ShowMoveStructures(parameters, result) == true)
                {
                    double x = Convert.ToDouble(result["X"]);
                    double y = Convert.ToDouble(result["Y"]);
                    double z = Convert.ToDouble(result["Z"]);
                    CMVector change = new CMVector(x, y, z);

                    // Move
                    foreach (CMStructure structure in unlockedStructures)
                    {
                        CMVector plotCentre = structure.PlotCentre;
                        structure.PlotCentre = CMVectorMath.SubtractVector(plotCentre, change);
                        structure.ReplotAndUpdatePreview();
                    }

                    ReplotAndUpdatePreview();
                }
            }
        }

        //----------------------------
        // Utils
        //----------------------------

        private void PrepareStructureForDisplayInEmptyWindow(CMStructure structure)
        {
            // Structure should be visible
            structure.Visible = true;

            // Fix the crystal parameters in the structure (don't think is needed anymore, but just in case
            if (!structure.IsMolecule)
            {
                // Any structure that is not a molecule is cast to CMCrystal and has its metric
                // tensor recalculated before display.
                CMCrystal c = (CMCrystal)structure;
                c.CalculateMetricTensor();
            }
        }

        /// <summary>
        /// Return an array of all atom orthocoordinates
        /// for the selected atoms in the shown structures
        /// </summary>
        private List<CMVector> OrthoCoordinatesForSelectedAtomsWithCount()
        {
            // Collects the selected atoms of visible structures as positions relative to each
            // structure's own PlotCentre, so atoms from structures with different plot centres
            // share one frame. Visibility is read from Structure.Visible directly. Structures with
            // no selected atoms are skipped.
            List<CMVector> atomOrthoCoordinates = new List<CMVector>();
            IEnumerable<CMStructure> visibleStructures = Structures.Select(s => s.Structure).Where(s => s.Visible);
            foreach (CMStructure structure in visibleStructures)
            {
                IEnumerable<CMAtom> atoms = structure.SelectedAtoms;
                if (atoms == null || atoms.Count() == 0)
                    continue;

                CMVector plotCentre = structure.PlotCentre;
                foreach (CMAtom atom in atoms)
                {
                    CMVector thisAtomOrthoCoordinates = CMVectorMath.SubtractVector(atom.OrthoCoordinates, plotCentre);
                    atomOrthoCoordinates.Add(thisAtomOrthoCoordinates.Clone());
                }
            }
            return atomOrthoCoordinates;
        }


        /// <summary>
        /// Return the best fitting vector through the selected atoms
        /// </summary>
        private CMVector BestFitLineThroughSelectedAtomsWithCount(out int numSelectedAtoms, out CMVector centroid, out double sumOfSquares)
        {
            // Results depend on the number of selected atoms. With 0 or 1 atom, the method returns
            // the zero vector, centroid stays null and sumOfSquares stays 0. With exactly 2 atoms,
            // it returns second minus first and sumOfSquares stays 0. With 3 or more, it uses the
            // library line fit, which fills sumOfSquares.
            CMVector bestFitLine = new CMVector();
            sumOfSquares = 0;
            centroid = null;
            List<CMVector> atomOrthoCoordinates = OrthoCoordinatesForSelectedAtomsWithCount();
            numSelectedAtoms = atomOrthoCoordinates.Count;
            if (numSelectedAtoms > 1)
            {
                centroid = CMVectorMath.CentroidForPoints(atomOrthoCoordinates);
                if (numSelectedAtoms == 2)
                {
                    bestFitLine = CMVectorMath.SubtractVector(atomOrthoCoordinates[1], atomOrthoCoordinates[0]);
                }
                else
                {
                    bestFitLine = CMVectorMath.BestFitLineThroughPoints(atomOrthoCoordinates, ref sumOfSquares);
                }
            }
            return bestFitLine;
        }

        /// <summary>
        /// Return the best fitting plane through the selected atoms
        /// </summary>
        private CMVector BestFitPlaneThroughSelectedAtomsWithCount(ref int numSelectedAtoms, ref CMVector centroid, ref double sumOfSquares)
        {
            // Unlike the line version, this uses ref parameters. centroid is left as the caller
            // passed it when fewer than two atoms are selected, and in that case the zero vector
            // is returned.
            CMVector bestFitPlane = new CMVector();
            sumOfSquares = 0;
            List<CMVector> atomOrthoCoordinates = OrthoCoordinatesForSelectedAtomsWithCount();
            numSelectedAtoms = atomOrthoCoordinates != null ? atomOrthoCoordinates.Count : 0;
            if (numSelectedAtoms > 1)
            {
                centroid = CMVectorMath.CentroidForPoints(atomOrthoCoordinates);
                bestFitPlane = CMVectorMath.BestFitPlaneThroughPoints(atomOrthoCoordinates, ref sumOfSquares);
            }
            return bestFitPlane;
        }

        /// <summary>
        /// Takes the first selected bond of the first visible structure that has one, and sets
        /// screenVec to Atom1 − Atom2. Returns false and leaves screenVec unchanged when no visible
        /// structure has a selected bond.
        /// </summary>
        private bool HasSelectedBondWithOrientation(ref CMVector screenVec)
        {
            bool foundBonds = false;
            foreach (CMStructure structure in VMUtils.VisibleStructures(GetStructures()))
            {
                List<CMBond> selectedBonds = structure.SelectedBonds.ToList();
                if (selectedBonds != null && selectedBonds.Count > 0)
                {
                    var selectedBond = selectedBonds.First();
                    CMVector x11 = selectedBond.Atom1.OrthoCoordinates;
                    CMVector x22 = selectedBond.Atom2.OrthoCoordinates;
                    screenVec = CMVectorMath.SubtractVector(x11, x22); // this new convention ensures bonds pointing away from the origin ie: 12 H2 enantiomer revealed an inconsistency
                    foundBonds = true;
                    break;
                }
            }
            if (foundBonds) return true; else return false;
        }

        /// <summary>
        /// Works like the bond lookup, but the vector runs from the host atom to the atom vector's
        /// own coordinates (tip − host).
        /// </summary>
        private bool HasSelectedAtomVectorWithOrientation(ref CMVector screenVec)
        {
            bool foundAtomVector = false;
            foreach (CMStructure structure in VMUtils.VisibleStructures(GetStructures()))
            {
                List<CMAtomVector> selectedAtomVectors = structure.SelectedAtomVectors.ToList();
                if (selectedAtomVectors != null && selectedAtomVectors.Count > 0)
                {
                    var selectedAtomVector = selectedAtomVectors.First();
                    CMVector x1 = selectedAtomVector.OrthoCoordinates;
                    CMVector x2 = selectedAtomVector.HostAtom.OrthoCoordinates;
                    screenVec = CMVectorMath.SubtractVector(x1, x2);
                    foundAtomVector = true;
                    break;
                }
            }
            if (foundAtomVector) return true; else return false;
        }

        /// <summary>
        /// Returns the centroid of the selected atoms in the shared plot-centre-relative frame.
        /// meanDistanceFromCentroid is only averaged when more than one atom is selected. For
        /// example, two atoms 2 units apart give the midpoint and a mean distance of 1.
        /// </summary>
        private CMVector CentreOfSelectionWithCount(out int numSelectedAtoms, out double meanDistanceFromCentroid)
        {
            CMVector newCentre = new CMVector();
            meanDistanceFromCentroid = 0;
            numSelectedAtoms = 0;
            List<CMVector> atomOrthoCoordinates = OrthoCoordinatesForSelectedAtomsWithCount();
            if (atomOrthoCoordinates != null)
            {
                newCentre = CMVectorMath.CentroidForPoints(atomOrthoCoordinates);
                numSelectedAtoms = atomOrthoCoordinates.Count;
                if (numSelectedAtoms > 1)
                {
                    for (int iAtom = 0; iAtom < numSelectedAtoms; iAtom++)
                    {
                        double thisDist = CMVectorMath.VectorDistance(atomOrthoCoordinates[iAtom], newCentre);
                        meanDistanceFromCentroid += thisDist;
                    }
                    meanDistanceFromCentroid /= 1 * numSelectedAtoms;
                }
            }
            return newCentre;
        }



        /// <summary>
        /// Finds the per-axis minimum and maximum of all selected atoms, expressed in
        /// curStructure's frame. Each relative position gets curStructure's PlotCentre added back
        /// and is multiplied by the inverse of its OriMat. The selection is taken from all visible
        /// structures, not only curStructure. Returns false and leaves both ranges untouched when
        /// nothing is selected.
        /// </summary>
        private bool SelectedAtomsRangeMin(ref CMVector rangeMin, ref CMVector rangeMax, CMStructure curStructure)
        {
            List<CMVector> atomOrthoCoordinates = OrthoCoordinatesForSelectedAtomsWithCount();
            int numSelectedAtoms = atomOrthoCoordinates.Count;

            if (atomOrthoCoordinates != null && numSelectedAtoms > 0)
            {
                CMMatrixMath.Invert(curStructure.OriMat, out CMMatrix oriInv);

                rangeMin = new CMVector(double.MaxValue, double.MaxValue, double.MaxValue);
                // rangeMax starts at −MaxValue on each axis, so the first atom sets both bounds.
                rangeMax = CMVectorMath.CopyWithScale(rangeMin, -1);
                for (int iAtom = 0; iAtom < numSelectedAtoms; iAtom++)
                {
                    CMVector globalAtomLocation = CMVectorMath.Add(atomOrthoCoordinates[iAtom], curStructure.PlotCentre);
                    CMVector curLocation = CMMatrixMath.MultiplyVector(oriInv, globalAtomLocation);
                    if (curLocation.X < rangeMin.X) rangeMin.X = curLocation.X;
                    if (curLocation.Y < rangeMin.Y) rangeMin.Y = curLocation.Y;
                    if (curLocation.Z < rangeMin.Z) rangeMin.Z = curLocation.Z;
                    if (curLocation.X > rangeMax.X) rangeMax.X = curLocation.X;
                    if (curLocation.Y > rangeMax.Y) rangeMax.Y = curLocation.Y;
                    if (curLocation.Z > rangeMax.Z) rangeMax.Z = curLocation.Z;
                }
                return true;
            }
            else
            {
                return false;
            }
        }

        //----------------------------
        // Structures
        //----------------------------

        private IEnumerable<CMStructure> GetStructures() => Structures.Select(s => s.Structure);
        /// <summary>
        /// Selection here is the list-item Selected flag of VMStructure, not atom or bond
        /// selection.
        /// </summary>
        private IEnumerable<VMStructure> SelectedStructures() => Structures.Where(s => s.Selected);
        private IEnumerable<VMStructure> NotSelectedStructures() => Structures.Where(s => !s.Selected);

        /// <summary>
        /// Picks the base name for a duplicate before the numbering step. A name ending in " copy"
        /// is kept. A name without " copy " gets " copy" appended. For a name containing " copy "
        /// followed only by digits, such as "Foo copy 3", the number is dropped to give "Foo copy".
        /// For any other suffix, such as "Foo copy x", " copy" is appended, giving "Foo copy x
        /// copy".
        /// </summary>
        private string UniqueNameForDuplicateOfStructure(CMStructure structureToCopy)
        {
            string titleCopy = structureToCopy.Name;
            string unique;
            if (titleCopy.EndsWith(" copy"))
            {
                unique = titleCopy;
            }
            else
            {
                // Get the root name and make sure that its a unique one
                int locationOfCopy = titleCopy.IndexOf(" copy ");
                if (locationOfCopy == -1)
                    unique = string.Format(CultureInfo.InvariantCulture, "{0} copy", titleCopy);
                else
                {
                    // string of suffix
                    string suffix = titleCopy.Substring(locationOfCopy + 6);
                    // The suffix is converted by StringUtils.ToUTF8, and every character of the
                    // result must lie between '0' and '9'.
                    string bytes = CMUtils.StringUtils.ToUTF8(suffix, true);
                    int i = 0;
                    bool isNumber = true;
                    while (i < bytes.Length)
                    {
                        char c = bytes[i++];
                        if (c < '0' || c > '9')
                        {
                            isNumber = false;
                            break;
                        }
                    }

                    if (isNumber)
                        unique = titleCopy.Substring(0, locationOfCopy + 5);
                    else
                        unique = string.Format(CultureInfo.InvariantCulture, "{0} copy", titleCopy);
                }
            }
            // The base name is then made unique against the existing structure names.
            return UniqueStructureName(unique);
        }

        /// <summary>
        /// Returns proposedTitle if no structure has that name. Otherwise it tries "proposedTitle
        /// 2", "proposedTitle 3" and so on, rescanning every structure after each clash. For
        /// example, with "A" and "A 2" taken, the result is "A 3". The comparison is exact and
        /// case-sensitive.
        /// </summary>
        private string UniqueStructureName(string proposedTitle)
        {
            string unique = proposedTitle;

            bool unlocked;
            int counter = 2;
            do
            {
                unlocked = true;
                foreach (CMStructure structure in GetStructures())
                {
                    if (structure.Name.Equals(unique))
                    {
                        unlocked = false;
                        unique = string.Format(CultureInfo.InvariantCulture, "{0} {1}", proposedTitle, counter++);
                        break;
                    }
                }
            }
            while (!unlocked);

            return unique;
        }

        /// <summary>
        /// Sorts by the VMStructure Name, while the other two sorts read properties of the
        /// underlying Structure.
        /// </summary>
        private void SortByTitle(bool? ascending)
        {
            Sort(s => s.Name, ascending);
        }

        private void SortByVisibility(bool? ascending)
        {
            Sort(s => s.Structure.Visible, ascending);
        }

        private void SortByKind(bool? ascending)
        {
            Sort(s => s.Structure.Ranking, ascending);
        }

        /// <summary>
        /// Only true sorts ascending; false and null both sort descending. The sorted copy is built
        /// before Structures is cleared and refilled, so the order of the list itself changes.
        /// </summary>
        private void Sort(Func<VMStructure, object> keySelector, bool? ascending)
        {
            if (ascending == true)
            {
                List<VMStructure> sorted = Structures.OrderBy(keySelector).ToList();
                Structures.Clear();
                Structures.AddRange(sorted);
            }
            else
            {
                List<VMStructure> sorted = Structures.OrderByDescending(keySelector).ToList();
                Structures.Clear();
                Structures.AddRange(sorted);
            }
        }
    }
}
