/*
 * Commands behind the main window's geometry and simulation actions. Each handler reads the
 * current selection, structure or crystal, then does one of two things: it computes a result with
 * the CM math helpers or the object's own calculation methods and writes formatted text to the
 * log, or it opens an explorer view through the navigation service with values packed into
 * NavigationParameters. Reported positions come from applying the inverse of the structure's
 * orientation matrix to a screen position offset by PlotCentre. Several handlers feed each other:
 * fitting a plane in a crystal appends a lattice plane that the plane-distance and angle commands
 * later read, and the molecule-angle command chains selection, plane fitting and the angle
 * calculation. Powder patterns are either passed to PowderDiffractionPattern on the UI thread or
 * sent as serialized crystal data to another running process through WM_COPYDATA from a background
 * task.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using AlreDor.Model;
using AlreDor.Services;
using AlreDor.Utils;
using CMDragDrop.Wpf;
using CMUtils;
using Microsoft.Win32;
using Prism.Commands;
using Prism.Events;
using Prism.Regions;
using Xceed.Wpf.Toolkit;

namespace AlreDor.ViewModel
{
    public partial class VMMainWindow : DefaultDropHandler, INotifyPropertyChanged
    {
        #region commands and actions

        private void OnDistancesCommand()
        {
            // Without a primary selection there is no structure to explore, so the command does
            // nothing.
            if (PrimarySelection == null) return;
            // The forward collection stays empty; the explorer receives its input only through the
            // back collection.
            var parameters = new NavigationParameters();
            var back = new NavigationParameters();
            //The structure from which the atoms are selected
            back.Add("Structure", PrimarySelection.Structure);
            NavigationService.ShowDistanceExplorer(back, parameters);
        }

        private void OnCalculateCentroidCommand()
        {
            int selectionCount;
            double meanDistance;
            // The helper returns the centroid in screen coordinates and reports the atom count and
            // mean distance through out parameters.
            CMVector centroid = CentreOfSelectionWithCount(out selectionCount, out meanDistance);
            CMMatrix mat = PrimarySelection.Structure.OriMat;
            CMMatrix invMat;
            // The inverse orientation matrix maps positions back from screen space. PlotCentre is
            // added first so the centroid is measured from the structure's origin rather than the
            // plot centre.
            CMMatrixMath.Invert(mat, out invMat);
            CMVector plotCentre = CurrentStructure.PlotCentre;
            CMVector addedTerms = CMVectorMath.Add(centroid, plotCentre);
            CMVector unitCell = CMMatrixMath.MultiplyVector(invMat, addedTerms);
            string str = string.Format("\nCentroid of {0} selected atoms:-\n", selectionCount);
            // Crystals label the converted values as fractional coordinates; molecules label the
            // same values as structure coordinates in ångströms.
            if (!CurrentStructure.IsMolecule)
            {
                str += string.Format(CultureInfo.InvariantCulture, "         Fractional coordinates: " +
                                         "{{{0:F4}, {1:F4}, {2:0.0000}}} " +
                                         "<grey><i>relative to \"{3}\"</i></grey>\n",
                    unitCell.X, unitCell.Y, unitCell.Z, CurrentStructure.Name);
            }
            else
            {
                str += string.Format(CultureInfo.InvariantCulture, "          Structure coordinates: " +
                                        "{{{0:F4} Å, {1:F4} Å, {2:F4} Å}} " +
                                        "<grey><i>relative to \"{3}\"</i></grey>\n",
                    unitCell.X, unitCell.Y, unitCell.Z, CurrentStructure.Name);
            }
            str += string.Format(CultureInfo.InvariantCulture, "             Screen coordinates: " +
                                 "{{{0:F4} Å, {1:F4} Å, {2:F4} Å}}\n",
                    centroid.X, centroid.Y, centroid.Z);
            // A single atom is its own centroid, so its mean distance would be zero and is not
            // printed.
            if (selectionCount > 1)
            {
                str += string.Format(CultureInfo.InvariantCulture, "    Mean distance from centroid: {0:F4} Å\n", meanDistance);
            }
            // The full multi-line report goes to the log, and a one-line summary of the converted
            // coordinates is shown as a subtitle.
            WindowLogger.Instance.Info(str);
            if (!CurrentStructure.IsMolecule)
            {
                str = string.Format(CultureInfo.InvariantCulture, "Centroid at {{{0:F4}, {1:F4}, {2:F4}}} (see Log for more details)",
                    unitCell.X, unitCell.Y, unitCell.Z);
            }
            else 
            {
                str = string.Format(CultureInfo.InvariantCulture, "Centroid at {{{0:F4} Å, {1:F4} Å,  {2:F4} Å}} (see Log for more details)", 
                    unitCell.X, unitCell.Y, unitCell.Z);
            }
            
            DisplayMessage.ShowSubtitle(str, true);
        }

        private void OnFitLineThroughPointsCommand()
        {
            double sumErrorSquared = 0;
            int selectionCount = 0;
            CMVector centroid = new CMVector();
            // The helper returns the line direction and fills in the atom count, the centroid the
            // line passes through and the summed squared error.
            CMVector lineOrient = BestFitLineThroughSelectedAtomsWithCount(out selectionCount, out centroid, out sumErrorSquared);
            CMMatrix mat = CurrentStructure.OriMat;
            CMMatrix invMat;
            CMMatrixMath.Invert(mat, out invMat);
            // The direction is converted with the same inverse matrix as positions, but without
            // adding PlotCentre, because a direction has no origin.
            CMVector latticeVector = CMMatrixMath.MultiplyVector(invMat, lineOrient);
            // The components are simplified before display, so the logged lattice vector is not a
            // unit vector.
            latticeVector = CMVectorMath.SimplifyComponents(latticeVector);
            CMVector plotCentre = CurrentStructure.PlotCentre;
            CMVector addedTerms = CMVectorMath.Add(centroid, plotCentre);
            CMVector unitCell = CMMatrixMath.MultiplyVector(invMat, addedTerms);
            string str = string.Format(CultureInfo.InvariantCulture, "\nBest-fit line through {0} selected atoms:-\n", selectionCount);
            // The signs are taken out so the Y and Z terms print as an operator plus an absolute
            // value. For example, (1, -2, 0.5) prints as "1.0000 a - 2.0000 b + 0.5000 c".
            char sgnY = (latticeVector.Y < 0) ? '-' : '+';
            char sgnZ = (latticeVector.Z < 0) ? '-' : '+';
            if (!CurrentStructure.IsMolecule)
            {
                str += string.Format(CultureInfo.InvariantCulture, "              Lattice vector: " +
                                                  "{0:F4} <b>a</b> {1} {2:F4} <b>b</b> {3} {4:F4} <b>c</b>\n",
                    latticeVector.X, sgnY, Math.Abs(latticeVector.Y), sgnZ, Math.Abs(latticeVector.Z));

                str += string.Format(CultureInfo.InvariantCulture, "    Passing through centroid: " +
                                        "{{{0:F4}, {1:F4}, {2:0.0000}}} " +
                                        "<grey><i>relative to \"{3}\"</i></grey>\n",
                    unitCell.X, unitCell.Y, unitCell.Z, CurrentStructure.Name);
            }
            else
            {
                str += string.Format(CultureInfo.InvariantCulture, "            Structure vector: " +
                                        "{0:F4} <i>x</i> {1} {2:F4} <i>y</i> {3} {4:F4} <i>z</i> Å\n",
                    latticeVector.X, sgnY, Math.Abs(latticeVector.Y), sgnZ, Math.Abs(latticeVector.Z));
                str += string.Format(CultureInfo.InvariantCulture, "    Passing through centroid: " +
                                        "{{{0:F4}, {1:F4}, {2:F4} Å}} <grey><i>relative to \"{3}\"</i></grey>\n",
                    unitCell.X, unitCell.Y, unitCell.Z, CurrentStructure.Name);
            }
            // A zero error, as with exactly two atoms, which a line always fits exactly, is left
            // out of the report.
            if (sumErrorSquared > 0)
            {
                str += string.Format(CultureInfo.InvariantCulture, "        Sum-of-squares error: {0:F5} Å²\n", sumErrorSquared);
            }
            WindowLogger.Instance.Info(str);
        }

        private void OnRingsThroughAtomCommand()
        {
            // Every visible structure with a selection is processed, so one command can calculate
            // rings in several structures and raise one alert per failing structure.
            foreach (VMStructure structure in Structures)
            {
                CMStructure structure1 = structure.Structure;
                if (structure1.Visible && structure1.HasSelectedAtoms)
                {
                    // Only the first selected atom is used as the ring target; any other selected
                    // atoms are ignored.
                    CMAtom atom = structure1.SelectedAtoms.First();
                    if (!structure1.CalculateRingsThroughAtom(atom))
                    {
                        DisplayMessage.ShowAlert("No rings!", "Target atom must have at least 2 visible bonds.");
                    }
                }
            }
            // The log is shown afterwards even when no structure qualified.
            LogVisible = true;
        }

        /// <summary>
        /// The normal of the best-fit plane through the selected atoms is used as the plane's
        /// vector, with no SimplifyComponents step before conversion.
        /// </summary>
        private void OnFitPlaneThroughPointsCommand()
        {
            double sumErrorSquared = 0;
            int selectionCount = 0;
            CMVector centroid = new CMVector();
            // The plane normal comes back as the result; the count, centroid and error are
            // returned through ref arguments that start at their zero values.
            CMVector planeNormal = BestFitPlaneThroughSelectedAtomsWithCount(ref selectionCount, ref centroid, ref sumErrorSquared);
            CMMatrix mat = CurrentStructure.OriMat;
            CMMatrix invMat;
            CMMatrixMath.Invert(mat, out invMat);
            // The normal is mapped with the inverse orientation matrix. PlotCentre is added only
            // to the centroid, which is a position.
            CMVector latticeVector = CMMatrixMath.MultiplyVector(invMat, planeNormal);
            CMVector plotCentre = CurrentStructure.PlotCentre;
            CMVector addedTerms = CMVectorMath.Add(centroid, plotCentre);
            CMVector unitCell = CMMatrixMath.MultiplyVector(invMat, addedTerms);
            string str = string.Format(CultureInfo.InvariantCulture, "\nBest-fit plane through {0} selected atoms:-\n", selectionCount);
            // These signs are used only by the molecule branch's plane-normal text.
            char sgnY = (latticeVector.Y < 0) ? '-' : '+';
            char sgnZ = (latticeVector.Z < 0) ? '-' : '+';
            if (!CurrentStructure.IsMolecule)
            {
                CMMatrix reciprocalMetricTensor = CurrentCrystal.ReciprocalMetricTensor;
                // For crystals the converted normal is turned into plane indices with the
                // reciprocal metric tensor, simplified, and truncated to integers to give the
                // Miller indices shown in the log.
                CMVector latticeNormal = CMVectorMath.LatticeVectorFromPlane(latticeVector, reciprocalMetricTensor);
                latticeNormal = CMVectorMath.SimplifyComponents(latticeNormal);
                string strHKL = VMUtils.FormatHKL((int)latticeNormal.H, (int)latticeNormal.K, (int)latticeNormal.L);
                str += string.Format(CultureInfo.InvariantCulture, "          Miller Indices: ({0})\n", strHKL);

                str += string.Format(CultureInfo.InvariantCulture, "                Centroid: " +
                                         "{{{0:F4}, {1:F4}, {2:0.0000}}} " +
                                         "<grey><i>relative to \"{3}\"</i></grey>\n",
                    unitCell.X, unitCell.Y, unitCell.Z, CurrentStructure.Name);
                if (sumErrorSquared > 0)
                {
                    str += string.Format(CultureInfo.InvariantCulture, "    Sum-of-squares error: {0:F5} Å²\n", sumErrorSquared);
                }
                // A new lattice plane is built from the fitted indices. It is positioned through
                // the centroid plus PlotCentre, which is the fitted position in the structure's
                // frame.
                CMLatticePlane plane = new CMLatticePlane();
                plane.Indices = latticeNormal;
                plane.ApplyNewIndicesWithMetricTensor(CurrentCrystal.DirectMetricTensor,
                    CurrentCrystal.ReciprocalMetricTensor,
                    CurrentCrystal.OriMat,
                    CurrentCrystal.RangeMin,
                    CurrentCrystal.RangeMax);
                plane.CalculateInterceptsForPosition(addedTerms,
                    CurrentCrystal.OriMat,
                    CurrentCrystal.RangeMin,
                    CurrentCrystal.RangeMax);
                // A new list is built from the existing planes and the new one, then assigned back
                // to LatticePlanes, so repeated fits accumulate planes instead of replacing them.
                List<CMLatticePlane> list;
                if (CurrentCrystal.LatticePlanes != null)
                {
                    list = CurrentCrystal.LatticePlanes.ToList();
                    list.Add(plane);
                }
                else
                {
                    list = new List<CMLatticePlane>
                    {
                        plane
                    };
                }
                CurrentCrystal.LatticePlanes = list;
                // The crystal is replotted, then the main view, then the lattice-plane view model,
                // so the new plane appears in the plot and in the plane list.
                CurrentCrystal.ReplotAndUpdatePreview();
                ReplotAndUpdatePreview();
                VMLatticePlanes.Update();
            }
            else
            {
                str += string.Format(CultureInfo.InvariantCulture, "            Plane normal: " +
                                      "{0:F4} <i>x</i> {1} {2:F4} <i>y</i> {3} {4:F4} <i>z</i> Å\n",
                    latticeVector.X, sgnY, Math.Abs(latticeVector.Y), sgnZ, Math.Abs(latticeVector.Z));
                str += string.Format(CultureInfo.InvariantCulture, "                Centroid: " +
                                        "{{{0:F4}, {1:F4}, {2:F4} Å}} <grey><i>relative to \"{3}\"</i></grey>\n",
                    unitCell.X, unitCell.Y, unitCell.Z, CurrentStructure.Name);
                if (sumErrorSquared > 0)
                {
                    str += string.Format(CultureInfo.InvariantCulture, "    Sum-of-squares error: {0:F5} Å²\n", sumErrorSquared);
                }
            }
            WindowLogger.Instance.Info(str);
            LogVisible = true;
        }

        private void OnCalculateDistanceFromPlaneCommand()
        {
            // The visible-plane list only gates the command; the distances below walk each visible
            // crystal's own plane list.
            var planes = VMUtils.VisibleLatticePlanes(GetStructures()).ToList();
            if (planes.Count == 0) return;
            var activeStructures = VMUtils.VisibleStructures(Structures.Select(s => s.Structure));
            var crystals = VMUtils.VisibleCrystals(Structures.Select(s => s.Structure));
            string str;
            foreach (var crystal in crystals)
            {
                // Each atom position is taken relative to its own structure's PlotCentre and then
                // shifted by this crystal's PlotCentre, so it is measured in the crystal's frame.
                var structureInCellPosition = crystal.PlotCentre;
                foreach (var plane in crystal.LatticePlanes)
                {
                    // Hidden planes are skipped, so every shown plane gets its own block of
                    // distances.
                    if (!plane.Show) continue;
                    string hkl = VMUtils.FormatHKL((int)plane.Indices.H, (int)plane.Indices.K, (int)plane.Indices.L);
                    
                    str = string.Format(CultureInfo.InvariantCulture, "\nDistances from plane ({0}) in {1}:-", hkl, crystal.Name);
                    EventAggregator.GetEvent<WindowLogEvent>().Publish(str);
                    // Numbering restarts for each plane but runs on across structures, so atoms
                    // keep unique numbers within one plane's block.
                    var count = 0;
                    foreach (var structure in activeStructures)
                    {
                        var sum = 0.0;
                        var selectedAtoms = structure.SelectedAtoms.ToList();
                        // Structures without selected atoms add nothing to the report.
                        if (selectedAtoms == null || selectedAtoms.Count == 0) //An array is always returned (albeit empty)
                        {
                            continue;
                        }
                        var centroid = structure.PlotCentre;
                        // Per-structure headings appear only when more than one visible structure
                        // could contribute atoms.
                        if (activeStructures.Count() > 1)
                        {
                            str = string.Format(CultureInfo.InvariantCulture, "<grey><i>Atoms in \" {0}\":-</i></grey>", structure.Name);
                            EventAggregator.GetEvent<WindowLogEvent>().Publish(str);
                        }
                        var distances = new List<double>(selectedAtoms.Count);
                        int i = 0;
                        foreach (var atom in selectedAtoms)
                        {
                            var coords = CMVectorMath.SubtractVector(atom.OrthoCoordinates, centroid);
                            coords = CMVectorMath.Add(coords, structureInCellPosition);
                            var distance = plane.DistanceToPoint(coords);
                            sum += distance;
                            distances.Add(distance);
                            var label = atom.LabelForAtomOrSite().PadRight(8);
                            str = string.Format(CultureInfo.InvariantCulture, "{0,4}.  {1}{2,9:F4} Å\n", ++count, label, distance);
                            EventAggregator.GetEvent<WindowLogEvent>().Publish(str);
                        }
                        // The mean and spread are printed only for two or more atoms. The spread
                        // divides by n, not n − 1: distances 1, 2 and 3 give a mean of 2, a
                        // squared sum of 2 and a deviation of √(2/3) ≈ 0.8165.
                        if (selectedAtoms.Count > 1)
                        {
                            double n = selectedAtoms.Count * 1.0;
                            var average = sum / n;
                            var ss = 0.0;
                            for (i = 0; i < selectedAtoms.Count; i++)
                            {
                            var dev = distances[i] - average;
                                ss += dev * dev;
                            }
                            var deviation = Math.Sqrt(ss / n);
                            str = String.Format(CultureInfo.InvariantCulture, "\nMean distance {0,9:F4} ± {1:F4} Å\n", average, deviation);
                            EventAggregator.GetEvent<WindowLogEvent>().Publish(str);
                        }
                    }
                }
            }
        }

        private void OnCalculateDistanceBetweenPlanesCommand()
        {
            // This list only checks that some visible plane exists; the two planes actually used
            // are gathered from the visible crystals below.
            var planes = VMUtils.VisibleLatticePlanes(GetStructures()).ToList();
            if (planes.Count == 0) return;
            var crystals = VMUtils.VisibleCrystals(Structures.Select(s => s.Structure));
            var visiblePlanes = new List<CMLatticePlane>();
            var visibleCrystals = new List<CMCrystal>();
            // The first two shown planes, in crystal order, are collected together with the
            // crystal that owns each. Both loops stop once two are found, and both planes may come
            // from the same crystal.
            foreach (var crystal in crystals)
            {
                foreach (var plane in crystal.LatticePlanes)
                {
                    if (!plane.Show) continue;
                    visiblePlanes.Add(plane);
                    visibleCrystals.Add(crystal);
                    if (visiblePlanes.Count == 2) break;
                }
                if (visiblePlanes.Count == 2) break;
            }
            // With fewer than two shown planes the command ends silently.
            if (visiblePlanes.Count == 2)
            {
                var plane1 = visiblePlanes[0];
                var plane2 = visiblePlanes[1];
                CMVector normal1 = plane1.OrthoNormal;
                CMVector normal2 = plane2.OrthoNormal;
                // A distance between planes is only defined when they are parallel; non-parallel
                // normals produce a beep and no log entry.
                if (CMVectorMath.VectorsAreParallel(normal1, normal2))
                {
                    CMVector centroid = plane1.OrthoCentroid();
                    string str;
                    var crystal1 = visibleCrystals[0];
                    var crystal2 = visibleCrystals[1];
                    var position1 = crystal1.PlotCentre;
                    var position2 = crystal2.PlotCentre;
                    // The difference between the two crystals' PlotCentres moves plane 1's
                    // centroid into plane 2's frame before the point-to-plane distance is taken.
                    var diff = CMVectorMath.SubtractVector(position2, position1);
                    centroid = CMVectorMath.Add(centroid, diff);
                    var distance = plane2.DistanceToPoint(centroid);
                    string hkl1 = VMUtils.FormatHKL((int)plane1.Indices.H, (int)plane1.Indices.K, (int)plane1.Indices.L);
                    // When both planes are in one crystal, only the first plane's indices are
                    // printed, since the second is parallel to it.
                    if (crystal1 == crystal2)
                    {
                        str = string.Format(CultureInfo.InvariantCulture, "\nDistance between two planes parallel to ({0}) in \" {1}\": {2:F4} Å\n", hkl1, crystal1.Name, distance);
                    }
                    else
                    {
                        string hkl2 = VMUtils.FormatHKL((int)plane2.Indices.H, (int)plane2.Indices.K, (int)plane2.Indices.L);
                        str = string.Format(CultureInfo.InvariantCulture, "\nDistance between ({0}) in \" {1}\" and ({2}) in \"{3}\": {4:F4} Å\n", hkl1, crystal1.Name, hkl2, crystal2.Name, distance);
                    }
                    EventAggregator.GetEvent<WindowLogEvent>().Publish(str);
                }
                else
                {
                    Console.Beep();
                }
            }
        }

        private void OnCalculateAngleBetweenPlanesCommand()
        {
            var planes = VMUtils.VisibleLatticePlanes(GetStructures()).ToList();
            // At least two visible planes are needed. Only the first two are compared, and any
            // further planes are ignored.
            if (planes.Count < 2) return;
            var plane1 = planes[0];
            var plane2 = planes[1];
            var normal1 = plane1.OrthoNormal;
            var normal2 = plane2.OrthoNormal;
            // The angle between the planes is taken as the included angle between their normals
            // and logged to three decimals.
            var angle = CMVectorMath.IncludedAngle(normal1, normal2);
            string hkl1 = VMUtils.FormatHKL((int)plane1.Indices.H, (int)plane1.Indices.K, (int)plane1.Indices.L);
            string hkl2 = VMUtils.FormatHKL((int)plane2.Indices.H, (int)plane2.Indices.K, (int)plane2.Indices.L);
            string str = string.Format(CultureInfo.InvariantCulture, "\nAngle between planes ({0}) and ({1}): {2:F3}°\n", hkl1, hkl2, angle);
            EventAggregator.GetEvent<WindowLogEvent>().Publish(str);
        }

        private void OnCalculateAngleBetweenMoleculesCommand()
        {
            //This command is only available if one or more molecules in a crystal is selected
            if (CurrentCrystal == null) return;
            var molecules = CurrentCrystal.SelectedAtoms;
            // Plane fitting needs at least two selected atoms, used as seeds for at least two
            // molecules, so the command stops early otherwise.
            if (molecules == null || molecules.Count() < 2) return;
            if (!VerifyMolecularCrystal()) return;
            List<CMAtom> remainingMolecules = molecules.ToList();
            // Existing planes are hidden and the view replotted, so the planes added by the fits
            // below are the visible ones the final angle step reads.
            if ((CurrentCrystal.LatticePlanes != null) && (CurrentCrystal.LatticePlanes.Count > 0))
            {
                //Hide all lattice planes
                foreach (var plane in CurrentCrystal.LatticePlanes)
                {
                    plane.Show = false;
                }
                ReplotAndUpdatePreview(PrimarySelection);
            }
            // Each pass deselects everything and selects the first remaining seed atom. It grows
            // that selection to the whole molecule, removes the molecule's atoms from the
            // remaining list and fits a plane through them, which appends one lattice plane to the
            // crystal.
            while (remainingMolecules.Count > 0)
            {
                OnDeselectAllCommand();
                var selectedAtom = remainingMolecules.First();
                selectedAtom.Selected = true;
                VMSelection.SelectMolecule(false);
                var selectedAtoms = CurrentStructure.SelectedAtoms;
                // A molecule with fewer than three atoms cannot define a plane, so the whole
                // command ends here without computing an angle.
                if (selectedAtoms.Count() < 3) return;
                remainingMolecules = remainingMolecules.Except(selectedAtoms).ToList();
                OnFitPlaneThroughPointsCommand();
            }
            OnDeselectAllCommand();
            // Only the first two visible planes are compared, so with more than two molecules only
            // the first two fitted are reported.
            OnCalculateAngleBetweenPlanesCommand();
        }

        private void OnVibrationFrequenciesCommand()
        {
            if (PrimarySelection.IsMolecule)
            {
                // For molecules, vibrations are calculated first. The explorer opens only if the
                // molecule's Vibrations collection is non-null afterwards.
                var molecule = CurrentStructure as CMMolecule;
                PrimarySelection.CalculateVibrations();
                if (molecule.Vibrations == null) return;
                var parameters = new NavigationParameters();
                var back = new NavigationParameters();
                back.Add("Molecule", PrimarySelection);
                back.Add("Legend", GraphView.Legend);
                NavigationService.ShowVibrationExplorer(back, parameters);
            }
            else
            {
                // Crystals open the phonon explorer directly, with no calculation step here.
                var parameters = new NavigationParameters();
                var back = new NavigationParameters();
                back.Add("Crystal", PrimarySelection);
                back.Add("Legend", GraphView.Legend);
                NavigationService.ShowPhononsExplorer(back, parameters);
            }
        }

        private void OnEnergyCommand()
        {
            // The log is shown before the calculation, so output written during it is visible.
            LogVisible = true;
            PrimarySelection.CalculateEnergy();
        }

        private void OnDensityStateCommand()
        {
            if (CurrentCrystal != null)
            {
                // The navigation opens only when the calculation returns a non-null set of points;
                // otherwise the command ends silently.
                var points = PrimarySelection.CalculateDensityOfStates();
                if (points != null)
                {
                    var parameters = new NavigationParameters();
                    var back = new NavigationParameters();
                    back.Add("Points", points);
                    back.Add("CrystalName", PrimarySelection.Name);
                    NavigationService.ShowDensityOfStates(back, parameters);
                }
            }
        }

        private void OnThermodynamicPropertiesCommand()
        {
            if (CurrentCrystal != null)
            {
                // 298 K is the starting value offered by the temperature dialog.
                double temperature = 298;
                var parameters = new NavigationParameters();
                var back = new NavigationParameters();
                back.Add("Temperature", temperature);
                back.Add("TemperatureUnits", CMTemperatureUnits.kTemperatureUnitsKelvin);
                // The dialog result is a nullable bool; only a true result, meaning confirmed,
                // continues. The chosen temperature is then read back from the forward parameters
                // under TemperatureKelvin.
                var result = NavigationService.ShowTemperature(back, parameters);
                var nullable = result; 
                if (nullable.GetValueOrDefault() == true && nullable.HasValue) 
                {
                    temperature = Convert.ToDouble(parameters["TemperatureKelvin"]);
                    LogVisible = true;
                    PrimarySelection.CalculateThermodynamicPropertiesForTemperature(temperature);
                }
            }
        }

        private void OnCalculatePhysicalPropertiesCommand()
        {
            if (CurrentCrystal != null)
            {
                LogVisible = true;
                PrimarySelection.CalculatePhysicalProperties();
            }
        }

        /// <summary>
        /// Adds a new pattern; the replace variant below passes true so that the target replaces
        /// its current pattern.
        /// </summary>
        private void OnAddPowderDiffractionPatternCommand()
        {
            AddPowderDiffractionPatternWithMessage();
        }

        private void OnReplacePowderDiffractionPatternCommand()
        {
            AddPowderDiffractionPatternWithMessage(true);
        }

        private void AddPowderDiffractionPatternWithMessage(bool replace = false, CMCrystal currentCrystal = null)
        {
            // The window handle is read here, on the calling thread, because the continuation
            // below runs as a separate task and the handle is passed to it as the sender of the
            // message.
            var mainWindowHandle = new WindowInteropHelper(Application.Current.MainWindow).Handle;
            // The short delay lets the optional progress message below be shown before the
            // transfer starts. Any exception is logged, and the message is hidden whether or not
            // the transfer succeeds.
            var task = Task.Delay(100).ContinueWith(_ => 
            {    
                try
                {
                    AddPowderDiffractionPattern(replace, mainWindowHandle, currentCrystal);
                }
                catch (Exception ex)
                {
                    Logger.Instance.ErrorFormat("Error communicating with CrystalDiffract: {0}", ex.ToString());
                }
                DisplayMessage.Hide();
            });
            // The message is shown only for crystals with more than 500 sites; smaller transfers
            // run without it.
            var crystal = (currentCrystal != null) ? currentCrystal : CurrentCrystal;
            //arbitrary cut-off
            if (crystal.Sites.Count() > 500)
            {
                DisplayMessage.ShowSync("Communicating with CrystalDiffract...", "ZalsaTor is sending your structural data to CrystalDiffract which will then simulate a powder diffraction pattern. This may take a little while.");
            }
        }

        private void AddPowderDiffractionPattern(bool replace, IntPtr mainWindowHandle, CMCrystal currentCrystal = null)
        {
            var crystal = (currentCrystal != null) ? currentCrystal : CurrentCrystal;
            //ZalsaTor communicates with CrystalDiffract via Windows Messages
            var found = Process.GetProcessesByName("WinCD");
            if (found.Length == 0)
            {
                Application.Current.Dispatcher.Invoke(() => PowderDiffractionPattern(crystal));
            }
            else
            {

                //Construct CrystalDiffractSyncRec and send it to CrystalDiffract
                CrystalDiffractSyncRec syncRec = default(CrystalDiffractSyncRec);
                // The record carries a version, the replace flag, the crystal's name as the title
                // and the crystal's CMTX text, and it is serialized with BinaryFormatter into one
                // byte array.
                syncRec.version = 10;
                syncRec.replace = replace;
                syncRec.title = crystal.Name;
                syncRec.data = crystal.CMTXRepresentation(AppData.Version);
                MemoryStream stream = new MemoryStream();
                IFormatter formatter = new BinaryFormatter();
                formatter.Serialize(stream, syncRec);
                var bytes = stream.ToArray();
                // The bytes and the COPYDATA descriptor are copied into unmanaged memory, because
                // WM_COPYDATA passes a pointer to a descriptor whose lpData points at cbData
                // bytes.
                IntPtr dataPtr = Marshal.AllocHGlobal(bytes.Length);
                Marshal.Copy(bytes, 0, dataPtr, bytes.Length);
                CopyDataStruct copyData;
                copyData.cbData = bytes.Length;
                copyData.dwData = IntPtr.Zero;
                copyData.lpData = dataPtr;
                IntPtr copyDataPtr = Marshal.AllocHGlobal(Marshal.SizeOf(copyData));
                Marshal.StructureToPtr(copyData, copyDataPtr, false);
                // Processes are tried in order of their main windows' z-order. Processes without a
                // main window handle are skipped, and the first non-zero reply ends the loop.
                foreach (var process in found.OrderBy(p => CMWin32.GetZOrder(p)))
                {
                    IntPtr targetWindowHandle = process.MainWindowHandle;
                    if (targetWindowHandle != IntPtr.Zero)
                    {
                        //WM_COPYDATA = 0x004a
                        var response = CMWin32.SendMessage(targetWindowHandle, CMWin32.WM_COPYDATA, mainWindowHandle, copyDataPtr);
                        if (response != IntPtr.Zero)
                        { 
                            //Got a response - stop - no need to try to send to other versions
                            break;
                        }
                    }
                }
                // SendMessage is synchronous, so the receiver has finished with the data by now
                // and both unmanaged blocks can be freed.
                Marshal.FreeHGlobal(dataPtr);
                Marshal.FreeHGlobal(copyDataPtr);
            }
        }
        #endregion
    }
}
