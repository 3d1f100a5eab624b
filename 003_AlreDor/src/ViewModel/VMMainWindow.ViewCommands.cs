/*
 * Command handlers for the main window's view model: display toggles, model and stereo choices,
 * view directions, alignment to a selection, centring, scaling, range and visibility edits, and
 * structure relaxation. Most toggles read the current state from the selected structure, store the
 * inverse on a sub-view-model's IsEnabled, then apply it through UpdateForAnimation. That helper
 * pushes the change to every structure while GraphView is animating, and otherwise only to
 * PrimarySelection followed by a replot. Several commands read the Shift key to pick an alternate
 * action. Relaxing several molecules runs a BackgroundWorker that polls every two seconds and
 * starts the next queued structure on the UI dispatcher once the primary one has stopped relaxing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using AlreDor.Model;
using MelteVan;
using CMDragDrop.Wpf;
using CMUtils;
using Prism.Commands;

namespace AlreDor.ViewModel
{
    public partial class VMMainWindow : DefaultDropHandler, System.ComponentModel.INotifyPropertyChanged
    {
		#region On Command Methods -- User Preferences

        /// <summary>
        /// Builds a title annotation from the structure's name in an 18-point font of the highlight
        /// colour, then places it in view-relative coordinates where the view spans -1 to 1 on each
        /// axis. A null structure is ignored.
        /// </summary>
        private void AddTitleToStructure(CMStructure structure)
        {
            if (structure == null) return;
            CMDockChoice dock = UserPreferences.TitlePosition;
            CMUtils.CMColor color = GraphView.HiliteColor;
            string fontName = UserPreferences.LabelFontName;
            VelriRia.CMFont font = new VelriRia.CMFont(fontName)
            {
                Size = 18.0,
                Color = color.ToColor()
            };
            TextAlignment alignment = TextAlignment.Justify;
            // Left docks map to Left alignment, centre docks to Justify and right docks to Right;
            // any other choice falls back to Left.
            switch (dock)
            {
                case CMDockChoice.kLegendDockChoiceTopLeft:
                case CMDockChoice.kLegendDockChoiceBottomLeft:
                    alignment = TextAlignment.Left;
                    break;

                case CMDockChoice.kLegendDockChoiceTopCentre:
                case CMDockChoice.kLegendDockChoiceBottomCentre:
                    alignment = TextAlignment.Justify;
                    break;

                case CMDockChoice.kLegendDockChoiceTopRight:
                case CMDockChoice.kLegendDockChoiceBottomRight:
                    alignment = TextAlignment.Right;
                    break;

                default:
                    alignment = TextAlignment.Left;
                    break;
            }
            var title = new CMAnnotationText(structure.Name, font, alignment)
            {
                IsNew = false,
                DrawFrame = false, 
                FillFrame = false
            };
            // The annotation is attached before its position is set, and the position is then
            // computed from its FrameSize.
            structure.AddNewAnnotation(title);
            double pix = 25.0;
            // Converts a 25-pixel margin to view-relative units, where half the view's width or
            // height counts as 1; for a 1000-pixel-wide view, offset.X = 25 / 500 = 0.05.
            Point offset = new Point(pix / (0.5 * GraphView.ActualWidth), pix / (0.5 * GraphView.ActualHeight));
            Point relCen = new Point();
            // Frame size is scaled the same way, so a 200-pixel-wide title in that view gives a
            // width of 0.4.
            Size framesize = new Size(title.FrameSize.Width / (0.5 * GraphView.ActualWidth), title.FrameSize.Height / (0.5 * GraphView.ActualHeight));
            // Every dock choice lands in the top-left branch, so the title is always placed at the
            // upper-left corner whatever alignment was chosen above.
            switch (dock)
            {
                case CMDockChoice.kLegendDockChoiceTopLeft:
                default:
                    // Centre = corner + margin + half the frame; with the numbers above, X = -1.0
                    // + 0.05 + 0.2 = -0.75.
                    relCen = new Point(-1.0 + offset.X + 0.5 * framesize.Width, -1.0 + offset.Y + 0.5 * framesize.Height);
                    break;
            }
            title.RelCen = relCen;
        }

        #endregion


        #region Model
        /// <summary>
        /// Sets the model type on the primary selection, and on every structure while animating; a
        /// full refresh of the previews, legend and selection info runs only when not animating.
        /// </summary>
        private void OnModelCommand(CMModelType? model)
        {
            if (PrimarySelection == null) return;
            // Thermal ellipsoids are refused for molecules and for structures that carry no
            // ellipsoid data, leaving the model type unchanged.
            if (model == CMModelType.kModelTypeThermalEllipsoid)
            {
                if (PrimarySelection.Structure.IsMolecule || !PrimarySelection.Structure.HasEllipsoids) return;
            }
            // model.Value throws if the command parameter is null; the type assigned to the
            // primary selection is reused for the other structures.
            CMModelType type = (PrimarySelection.ModelType = model.Value);
            if (GraphView.IsAnimating)
            {
                foreach (var s in Structures)
                {
                    s.ModelType = type;
                }
            }
            if (!GraphView.IsAnimating)
            {
                PrimarySelection.Structure.ReplotAndUpdatePreview();
                PrimarySelection.UpdateAtomPreviews();
                RebuildLegend();
                VMSelection.UpdateSelectionInfo();
                ReplotAndUpdatePreview(PrimarySelection.Structure);
            }
        }
        #endregion


        #region Display
        /// <summary>
        /// Does nothing for molecules or without a selection; the new visibility is the inverse of
        /// CurrentCrystal's cell frame state.
        /// </summary>
        private void OnUnitCellCommand()
        {
            if (PrimarySelection == null || PrimarySelection.IsMolecule)
            {
                return;
            }
            VMUnitCell.IsEnabled = !CurrentCrystal.CellFrame.Show;
            // The pattern match skips any structure that is not a crystal, so molecules in an
            // animated set are left alone.
            UpdateForAnimation(s => { if (s?.Structure is CMCrystal c) { c.CellFrame.Show = VMUnitCell.IsEnabled; } });
        }

        /// <summary>
        /// The new state is the inverse of the primary structure's axes visibility, and that same
        /// value is then applied to the targets.
        /// </summary>
        private void OnAxesCommand()
        {
            if (PrimarySelection != null)
            {
                VMAxes.IsEnabled = !PrimarySelection.Structure.Axes.Show;
                UpdateForAnimation(s => { s.Structure.Axes.Show = VMAxes.IsEnabled; });
            }
        }

        /// <summary>
        /// Flips depth fading based on CurrentStructure's setting, not on each target's own
        /// setting, so all targets end up with the same value.
        /// </summary>
        private void OnDepthFadingCommand()
        {
            if (PrimarySelection != null)
            {
                VMDepthFading.IsEnabled = !CurrentStructure.PlotSpecs.UseDepthFading;
                UpdateForAnimation(s => { s.Structure.PlotSpecs.UseDepthFading = VMDepthFading.IsEnabled; });
            }
        }

        /// <summary>
        /// Same pattern as depth fading: perspective is set from the inverse of CurrentStructure's
        /// flag.
        /// </summary>
        private void OnPerspectiveCommand()
        {
            if (PrimarySelection != null)
            {
                VMPerspective.IsEnabled = !CurrentStructure.PlotSpecs.UsePerspective;
                UpdateForAnimation(s => { s.Structure.PlotSpecs.UsePerspective = VMPerspective.IsEnabled; });
            }
        }
        /// <summary>
        /// Stereo on/off follows the same pattern; the stereo mode itself is chosen by
        /// OnStereoModeCommand.
        /// </summary>
        private void OnStereoCommand()
        {
            if (PrimarySelection != null)
            {
                VMStereo.IsEnabled = !CurrentStructure.PlotSpecs.UseStereo;
                UpdateForAnimation(s => { s.Structure.PlotSpecs.UseStereo = VMStereo.IsEnabled; });
            }
        }

        /// <summary>
        /// Surface visibility is flipped from CurrentStructure's ShowSurface and applied through
        /// UpdateForAnimation.
        /// </summary>
        private void OnSurfaceCommand()
        {
            if (PrimarySelection != null)
            {
                VMSurface.IsEnabled = !CurrentStructure.ShowSurface;
                UpdateForAnimation(s => { s.Structure.ShowSurface = VMSurface.IsEnabled; });
            }
        }

        /// <summary>
        /// The toggle target is taken from CurrentStructure once, before the loop. Each structure
        /// therefore gets the same visibility, not its own inverse.
        /// </summary>
        private void OnLabelCommand()
        {
            VMLabels.IsEnabled = !(CurrentStructure.AreAtomLabelsVisible());
            // The lambda ignores its argument and acts on the loop's structure, so each pass sets
            // that structure's labels; when not animating, each pass also replots PrimarySelection
            // once.
            foreach (CMStructure structure in GetStructures())
            {
                UpdateForAnimation(s => { structure.ShowAtomLabels(VMLabels.IsEnabled); });
            }
            // Refreshes the menu header after the label state has changed.
            UpdateLabelCommandHeader();
        }

        /// <summary>
        /// Stores the chosen mode on the primary structure and mirrors it on VMStereo so the UI
        /// shows it; other structures receive it only while animating.
        /// </summary>
        private void OnStereoModeCommand(CMStereoMode? stereo)
        {
            if (PrimarySelection == null) return;
            // stereo.Value throws if the parameter is null.
            CMStereoMode sMode = (PrimarySelection.Structure.PlotSpecs.StereoMode = stereo.Value);
            VMStereo.Mode = sMode;
            UpdateForAnimation(s =>
                {
                    s.Structure.PlotSpecs.StereoMode = sMode;
                });
        }

        /// <summary>
        /// Central dispatch for toggle commands. While animating it runs the action on every
        /// structure and does not replot here; otherwise it runs it on PrimarySelection alone and
        /// replots it, so PrimarySelection must be non-null on that path.
        /// </summary>
        private void UpdateForAnimation(Action<VMStructure> updateAction)
        {
            if (GraphView.IsAnimating)
            {
                foreach (VMStructure s in Structures)
                {
                    updateAction(s);
                }
            }
            else
            {
                updateAction(PrimarySelection);
                ReplotAndUpdatePreview(PrimarySelection);
            }
        }
        #endregion


		#region Inspect
		/// <summary>
		/// Shows the inspector if it is hidden, switches to the Rendering tab and expands the
		/// background group so the setting is in view.
		/// </summary>
		private void OnChangeBackgroundCommand()
        {
            if (!InspectorVisible)
            InspectorVisible = true;
            SetInspectorTabChoice("Rendering");
            VMBackground.IsExpanded = true;
        }

        /// <summary>
        /// Makes the log visible, since close-contact results are reported there, then marks
        /// contacts using the preference's extended distance and refreshes the selection info and
        /// plot.
        /// </summary>
        private void OnShowCloseContactsCommand()
        {
            if (PrimarySelection == null)
            {
                return;
            }
            LogVisible = true; 
            PrimarySelection.Structure.ShowCloseContacts(true, UserPreferences.ExtendCloseContactsDistance);
            VMSelection.UpdateSelectionInfo();
            ReplotAndUpdatePreview(CurrentStructure);
        }
        #endregion

        #region View

        /// <summary>
        /// Labels the X, Y and Z view commands with a leading minus while either Shift key is down;
        /// the direction commands test the same keys, so the labels match what a click will do.
        /// </summary>
        public void UpdateSetViewDirectionCommandsHeader()
        {
            bool show = Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);
            if (show)
            {
                SetViewDirectionACommandHeader = "-X";
                SetViewDirectionBCommandHeader = "-Y";
                SetViewDirectionCCommandHeader = "-Z";
            }
            else
            {
                SetViewDirectionACommandHeader = "X";
                SetViewDirectionBCommandHeader = "Y";
                SetViewDirectionCCommandHeader = "Z";
            }
        }

        /// <summary>
        /// With Shift held, this delegates to the negative-X command; otherwise it looks along +X
        /// with +Z as the screen vertical.
        /// </summary>
        private void OnSetViewDirectionACommand()
        {
            bool show = Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);
            if (show)
            {
                OnSetViewDirectionMinusACommand();
            }
            else
            {
                var dir = new CMVector(1.0, 0.0, 0.0);
                var vert = new CMVector(0.0, 0.0, 1.0);
                // The animating flag is passed on, and the replot below is skipped while
                // animating, matching UpdateForAnimation.
                VMUtils.SetViewDirection(CurrentStructure, GetStructures().ToList(), GraphView.IsAnimating, dir, true, vert, true, true);
                if (!GraphView.IsAnimating) ReplotAndUpdatePreview();
            }
        }

        /// <summary>
        /// Same as the X command for the Y axis: +Y view with +Z vertical, or -Y when Shift is
        /// held.
        /// </summary>
        private void OnSetViewDirectionBCommand()
        {
            bool show = Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);
            if (show)
            {
                OnSetViewDirectionMinusBCommand();
            }
            else
            {
                var dir = new CMVector(0.0, 1.0, 0.0);
                var vert = new CMVector(0.0, 0.0, 1.0);
                VMUtils.SetViewDirection(CurrentStructure, GetStructures().ToList(), GraphView.IsAnimating, dir, true, vert, true, true);
                if (!GraphView.IsAnimating) ReplotAndUpdatePreview();
            }
        }

        /// <summary>
        /// For the Z view the vertical cannot also be Z, because an up vector parallel to the view
        /// direction defines no screen orientation, so -Y is used instead.
        /// </summary>
        private void OnSetViewDirectionCCommand()
        {
            bool show = Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);
            if (show)
            {
                OnSetViewDirectionMinusCCommand();
            }
            else
            {
                var dir = new CMVector(0.0, 0.0, 1.0);
                var vert = new CMVector(0.0, -1.0, 0.0);
                VMUtils.SetViewDirection(CurrentStructure, GetStructures().ToList(), GraphView.IsAnimating, dir, true, vert, true, true);
                if (!GraphView.IsAnimating) ReplotAndUpdatePreview();
            }
        }

        /// <summary>
        /// Looks along -X and keeps +Z as the vertical.
        /// </summary>
        private void OnSetViewDirectionMinusACommand()
        {
            var dir = new CMVector(-1.0, 0.0, 0.0);
            var vert = new CMVector(0.0, 0.0, 1.0);
            VMUtils.SetViewDirection(CurrentStructure, GetStructures().ToList(), GraphView.IsAnimating, dir, true, vert, true, true);
            if (!GraphView.IsAnimating) ReplotAndUpdatePreview();
        }

        /// <summary>
        /// Looks along -Y and keeps +Z as the vertical.
        /// </summary>
        private void OnSetViewDirectionMinusBCommand()
        {
            var dir = new CMVector(0.0, -1.0, 0.0);
            var vert = new CMVector(0.0, 0.0, 1.0);
            VMUtils.SetViewDirection(CurrentStructure, GetStructures().ToList(), GraphView.IsAnimating, dir, true, vert, true, true);
            if (!GraphView.IsAnimating) ReplotAndUpdatePreview();
        }

        /// <summary>
        /// Looks along -Z with +Y as the vertical, the mirror of the +Z case that uses -Y.
        /// </summary>
        private void OnSetViewDirectionMinusCCommand()
        {
            var dir = new CMVector(0.0, 0.0, -1.0);
            var vert = new CMVector(0.0, 1.0, 0.0);
            VMUtils.SetViewDirection(CurrentStructure, GetStructures().ToList(), GraphView.IsAnimating, dir, true, vert, true, true);
            if (!GraphView.IsAnimating) ReplotAndUpdatePreview();
        }

        #endregion

        #region Structure
        /// <summary>
        /// Makes the selection's direction the view direction.
        /// </summary>
        private void OnViewAlongSelectionCommand()
        {
            AlignToSelection(false);
        }

        /// <summary>
        /// Makes the selection's direction the screen vertical instead of the view direction.
        /// </summary>
        private void OnViewPerpendicularToSelectionCommand()
        {
            AlignToSelection(true);
        }

        /// <summary>
        /// Derives a direction from the selection, logs it in the structure's frame, then applies
        /// it. Selected atoms take priority over bonds, and bonds over atom vectors.
        /// </summary>
        private void AlignToSelection(bool makeVertical)
        {
            double rms = 0.0;
            int count = 0;
            var orig = new CMVector();
            CMVector orient = null;
            bool doOrientation = false;
            if (VMUtils.HasSelectedAtoms(GetStructures()))
            {
                // Only this branch fills count, orig and rms; for bonds or vectors they stay 0,
                // the zero vector and 0, so the log reports 0 points and omits the error line.
                orient = BestFitLineThroughSelectedAtomsWithCount(out count, out orig, out rms);
                doOrientation = true;
            }
            else if (VMUtils.HasSelectedBonds(GetStructures()))
            {
                doOrientation = HasSelectedBondWithOrientation(ref orient);
            }
            else if (VMUtils.HasSelectedAtomVectors(GetStructures()))
            {
                doOrientation = HasSelectedAtomVectorWithOrientation(ref orient);
            }
            // Stops here when nothing usable is selected or the bond or vector lookup found no
            // orientation.
            if (!doOrientation) return;

            // align 'orient' as view direction
            // first convert to crystal coordinate frame
            CMMatrix forward = PrimarySelection.Structure.OriMat;
            // Inverting the orientation matrix maps the screen-space direction back into the
            // structure's own frame for reporting.
            CMUtils.CMMatrixMath.Invert(forward, out CMMatrix inverse);
            CMVector newDir = CMUtils.CMMatrixMath.MultiplyVector(inverse, orient);
            newDir = CMUtils.CMVectorMath.SimplifyComponents(newDir);
            CMVector cen = PrimarySelection.Structure.PlotCentre;
            // The fitted origin is added to the plot centre before being mapped, so the reported
            // centroid is in the same frame as the direction.
            CMVector newCen = CMUtils.CMVectorMath.Add(orig, cen);
            CMVector relCen = CMUtils.CMMatrixMath.MultiplyVector(inverse, newCen);
            string message = string.Format(System.Globalization.CultureInfo.InvariantCulture, "\nBest-fit line through {0} selected points:-\n", count);
            // Signs are kept apart from magnitudes so the text reads as a sum; newDir (1, -0.5,
            // 0.25) prints as 1.0000 a - 0.5000 b + 0.2500 c.
            char sx = newDir.Y < 0.0 ? '-' : '+';
            char sz = newDir.Z < 0.0 ? '-' : '+';
            if (!PrimarySelection.IsMolecule)
            {
                message += string.Format(System.Globalization.CultureInfo.InvariantCulture, "              Lattice vector: {0:F4} <b>a</b> {1} {2:F4} <b>b</b> {3} {4:F4} <b>c</b>\n", newDir.X, sx, Math.Abs(newDir.Y), sz, Math.Abs(newDir.Z));
                // The doubled braces print literal braces around the coordinate triple.
                message += string.Format(System.Globalization.CultureInfo.InvariantCulture, "    Passing through centroid: {{{0:F4}, {1:F4}, {2:0.0000}}} <grey><i>relative to \" {3}\"</i></grey>\n", relCen.X, relCen.Y, relCen.Z, PrimarySelection.Name);
            }
            else
            {
                // Molecules are reported in Cartesian x, y, z with Ångström units rather than
                // lattice vectors.
                message += string.Format(System.Globalization.CultureInfo.InvariantCulture, "            Structure vector: {0:F4} <i>x</i> {1} {2:F4} <i>y</i> {3} {4:F4} <i>z</i> Å\n", newDir.X, sx, Math.Abs(newDir.Y), sz, Math.Abs(newDir.Z));
                message += string.Format(System.Globalization.CultureInfo.InvariantCulture, "    Passing through centroid: {{{0:F4}, {1:F4}, {2:F4} Å}} <grey><i>relative to \" {3}\"</i></grey>\n", relCen.X, relCen.Y, relCen.Z, PrimarySelection.Name);
            }
            // A zero rms also covers the bond and vector paths, which never set it.
            if (rms > 0.0)
            {
                message += string.Format(System.Globalization.CultureInfo.InvariantCulture, "        Sum-of-squares error: {0:F3} Å²\n", rms);
            }
            AlreDor.Utils.WindowLogger.Instance.Info(message);

            // now set the view direction using 'orient'
            if (makeVertical) SetVerticalDirectionForScreenVector(orient); else SetViewDirectionForScreenVector(orient);
        }

        /// <summary>
        /// Works only when exactly one lattice plane is visible across all structures; it then
        /// orients using the first shown plane found and stops.
        /// </summary>
        private void OnViewLatticePlaneHorizontallyCommand()
        {
            var visible = VMUtils.VisibleLatticePlanes(GetStructures());
            if (visible == null || visible.Count() != 1) return;
            var crystals = VMUtils.VisibleCrystals(GetStructures());
            foreach (var c in crystals)
            {
                foreach (var plane in c.LatticePlanes)
                {
                    if (plane.Show == true)
                    {
                        c.ViewLatticePlaneIndicesHorizontally(plane.Indices);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Moves the plot centre of every visible structure by the mean offset of all selected
        /// atoms from their own structure's plot centre.
        /// </summary>
        private void OnCentreOnSelectionCommand()
        {
            var visible = VMUtils.VisibleStructures(Structures.Select(s => s.Structure));
            // Without visible structures there is nothing to centre.
            if (visible.Count() == 0) return;
            var sum = new CMVector();
            int count = 0;
            foreach (var s in visible)
            {
                var selAtoms = s.SelectedAtoms.ToList();
                if (selAtoms.Count() == 0) continue;
                var cenSum = new CMVector();
                foreach(var a in selAtoms)
                {
                    cenSum = CMUtils.CMVectorMath.Add(cenSum, a.OrthoCoordinates);
                }
                CMVector cen = s.PlotCentre;
                // Subtracting count × centre from the coordinate sum gives the total offset from
                // the centre: atoms at (1,0,0) and (3,0,0) around centre (0,0,0) add (4,0,0).
                CMVector scaled = CMUtils.CMVectorMath.CopyWithScale(cen, 1.0 * selAtoms.Count);
                CMVector adjusted = CMUtils.CMVectorMath.SubtractVector(cenSum, scaled);
                sum = CMUtils.CMVectorMath.Add(sum, adjusted);
                count += selAtoms.Count;
            }
            // Returns when no visible structure has any selected atom, which also avoids dividing
            // by zero below.
            if (count == 0) return;
            // Continuing the example, (4,0,0) / 2 gives an average shift of (2,0,0).
            CMVector average = CMUtils.CMVectorMath.CopyWithScale(sum, 1.0 / count);
            // Every visible structure is shifted, including those without selected atoms, so they
            // stay aligned with each other.
            foreach (var s in visible)
            {
                CMVector currCen = s.PlotCentre;
                s.PlotCentre = CMUtils.CMVectorMath.Add(currCen, average);
                s.PreviewImageNeedsUpdate = true;
                ReplotAndUpdatePreview(s);
            }
        }

        /// <summary>
        /// Opens the scale dialog seeded with the current scale and applies the result only when
        /// the dialog returns true.
        /// </summary>
        private void OnSetScaleCommand()
        {
            Prism.Regions.NavigationParameters paramsIn = new Prism.Regions.NavigationParameters();
            Prism.Regions.NavigationParameters paramsOut = new Prism.Regions.NavigationParameters();
            paramsIn.Add("Scale", GraphView.PlotSpecs.Scale);
            bool? result = NavigationService.ShowSetScale(paramsIn, paramsOut);
            if (result == true)
            {
                double scale = Convert.ToDouble(paramsOut["Scale"]);
                bool scaleAllViews = Convert.ToBoolean(paramsOut["ScaleAllViews"]);
                // The scale is stored as a float, so the double from the dialog loses precision.
                GraphView.PlotSpecs.Scale = (float)scale;
                // The other structures are rescaled and replotted only when the dialog's all-views
                // option was set.
                if (scaleAllViews)
                {
                    var structures = GetStructures();
                    foreach (var s in structures)
                    {
                        s.PlotSpecs.Scale = (float)scale;
                        s.ReplotAndUpdatePreview();
                    }
                }
                ReplotAndUpdatePreview();
            }
        }

        /// <summary>
        /// Needs bonds to judge which atoms are stranded; with none it shows an alert and changes
        /// nothing.
        /// </summary>
        private void OnHideStrandedAtomsCommand()
        {
            if (CurrentCrystal.Bonds.Count == 0) { DisplayMessage.ShowNoBondingAlert(); return; }
            CurrentCrystal.HideStrandedAtoms();
            CurrentCrystal.ReplotAndUpdatePreview();
            // After visibility changes, the atom rows, legend and info are refreshed so the lists
            // match the plot.
            PrimarySelection.UpdateVisibilitiesForAtomRows();
            RebuildLegend();
            ReplotAndUpdatePreview(CurrentCrystal);
            PrimarySelection.UpdateInfo(true);
        }

        /// <summary>
        /// Asks for confirmation before hiding atoms with one or no bonds, and stops if the user
        /// cancels.
        /// </summary>
        private void OnHideMinimallyBondedAtomsCommand()
        {
            if (CurrentStructure.Bonds.Count == 0) { DisplayMessage.ShowNoBondingAlert(); return; }
            if (!DisplayMessage.Show("Hide Minimally-Bonded Atoms?", "This command will hide all atoms that have one or no bonds.", "Continue", "Cancel")) return;
            CurrentStructure.HideMinimallyBondedAtoms();
            ReplotAndUpdatePreview(PrimarySelection);
            PrimarySelection.UpdateVisibilitiesForAtomRows();
            RebuildLegend();
            PrimarySelection.UpdateInfo(true);
        }

        /// <summary>
        /// Only crystals have a range to trim; with no current crystal the command does nothing.
        /// </summary>
        private void OnTrimRangeToSelectionCommand()
        {
            if (CurrentCrystal != null)
            {
                CurrentCrystal.TrimRangeToSelection();
                ReplotAndUpdatePreview(PrimarySelection);
                PrimarySelection.UpdateVisibilitiesForAtomRows();
                RebuildLegend();
                PrimarySelection.UpdateInfo(true);
            }
        }

        /// <summary>
        /// Resets the plot range, then rescales to fit the new contents and rebuilds the legend.
        /// </summary>
        private void OnAutoSetPlotRangeCommand()
        {
            if (CurrentCrystal == null) return;
            CurrentCrystal.AutoSetPlotRange();
            AutoScale();
            RebuildLegend();
        }

        /// <summary>
        /// Same sequence as auto range: change the crystal's contents, rescale, rebuild the legend.
        /// </summary>
        private void OnShowRepairedCellCommand()
        {
            if (CurrentCrystal == null) return;
            CurrentCrystal.ShowRepairedCell();
            AutoScale();
            RebuildLegend();
        }


        /// <summary>
        /// Edge repair also changes which atoms are shown, so the view is rescaled afterwards.
        /// </summary>
        private void OnRepairEdgesCommand()
        {
            if (CurrentCrystal == null) return;
            CurrentCrystal.RepairEdges();
            AutoScale();
            RebuildLegend();
        }

        /// <summary>
        /// Shows only the asymmetric unit, replots it, then rescales and rebuilds the legend.
        /// </summary>
        private void OnShowAsymmetricUnitCommand()
        {
            CurrentCrystal.ShowAsymmetricUnit();
            CurrentCrystal.ReplotAndUpdatePreview();
            AutoScale();
            RebuildLegend();
        }

        /// <summary>
        /// Makes all atoms visible again, then refreshes the plot, atom rows, legend and info.
        /// </summary>
        private void OnShowAtomsInRangeCommand()
        {
            PrimarySelection.Structure.ShowAll();
            ReplotAndUpdatePreview(PrimarySelection.Structure);
            PrimarySelection.UpdateVisibilitiesForAtomRows();
            RebuildLegend();
            PrimarySelection.UpdateInfo(true);
        }

        /// <summary>
        /// Shift relaxes every molecule in turn; otherwise this toggles relaxation of the primary
        /// selection.
        /// </summary>
        private void OnRelaxStructureCommand()
        {
            bool shifted = Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);
            if (shifted)
            {
                RelaxAllStructures();
            }
            else if (PrimarySelection.IsRelaxing)
            {
                PrimarySelection.StopRelaxing();
            }
            else
            {
                PrimarySelection.Relax();
                // The header changes only when relaxation starts; the stop path leaves it as is.
                RelaxStructureCommandHeader = "Stop Relaxing";
            }
        }

        /// <summary>
        /// Collects the molecules and relaxes them; only one is started at once directly, and
        /// several are run one after another by a background worker.
        /// </summary>
        private void RelaxAllStructures()
        {
            // get list of relaxable structures
            var valid = new List<VMStructure>();
            foreach (var structure in Structures)
            {
                if (structure.Structure.IsMolecule)
                {
                    valid.Add(structure);
                }
            }
            // With exactly one candidate, it is relaxed at once, without the worker.
            if (valid.Count == 1)
            {
                valid[0].Relax();
                return;
            }
            else if (valid.Count == 0)
            {
                return;
            }
            else
            {
                var synchronizationThread = new System.ComponentModel.BackgroundWorker
                {
                    WorkerReportsProgress = true,
                    WorkerSupportsCancellation = true
                };
                synchronizationThread.DoWork += new System.ComponentModel.DoWorkEventHandler(RelaxationThread_DoWork);
                synchronizationThread.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(RelaxationThread_RunWorkerCompleted);
                synchronizationThread.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(RelaxationThread_ProgressChanged);

                // The progress message gets a cancel command that calls CancelAsync, which DoWork
                // checks through the progress manager.
                MessageSender.Show("Relaxing structures...", new DelegateCommand(() => synchronizationThread.CancelAsync()), valid.Count);
                NavigationService.ShowSimulationEnergy(true);
                // The list itself is handed to the worker, which removes each structure from it as
                // it starts, together with the starting total used for the progress text.
                synchronizationThread.RunWorkerAsync(new Tuple<List<VMStructure>, int>(valid, valid.Count));
            }

        }

        /// <summary>
        /// Runs on the worker thread and marshals UI-bound changes through the dispatcher. It polls
        /// until cancelled or until the queue is empty and the last relaxation has started.
        /// </summary>
        private void RelaxationThread_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            var manager = new Services.ProgressManager(sender as System.ComponentModel.BackgroundWorker, e, MessageSender);
            Tuple<List<VMStructure>, int> arg = e.Argument as Tuple<List<VMStructure>, int>;
            List<VMStructure> queue = arg.Item1;
            int count = arg.Item2;
            NavigationService.ShowSimulationEnergy(true);
            bool done = false;
            while (!done)
            {
                if (manager.IsCancel())
                {
                    // On cancel only the structure currently relaxing is stopped; queued ones are
                    // never started.
                    Application.Current.Dispatcher.Invoke(() => { PrimarySelection.StopRelaxing(); });
                    done = true;
                }
                else if (!PrimarySelection.IsRelaxing)
                {
                    if (queue.Count > 0)
                    {
                        VMStructure nextStructure = queue.First();
                        // unmark the first selected structure
                        foreach (var s in Structures)
                        {
                            if (s.Selected) { s.Selected = false; break; }
                        }
                        Application.Current.Dispatcher.Invoke(() => {
                            nextStructure.Selected = true;
                            PrimarySelection = nextStructure;
                        });
                        // Number already started: with 3 queued at the start and 3 left, used is 0
                        // and the text reads 1 of 3.
                        int used = count - queue.Count;
                        var message = string.Format(System.Globalization.CultureInfo.InvariantCulture, "Relaxing \"{0}\" ({1} of {2})", PrimarySelection.Name, 1+used, count);
                        MessageSender.Show(message, null, count);
                        MessageSender.IncrementProgress();
                        Application.Current.Dispatcher.Invoke(() => { nextStructure.Relax(); });
                        queue.Remove(nextStructure);
                    }
                    else
                    {
                        done = true; // no structures left
                    }
                }
                // Polls every two seconds, so the next structure starts up to about two seconds
                // after the previous one finishes.
                if (!done) System.Threading.Thread.Sleep(2000);
            }
        }

        /// <summary>
        /// Hides the progress message whether the worker ended normally or by cancel.
        /// </summary>
        private void RelaxationThread_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            MessageSender.Hide();
        }

        private void RelaxationThread_ProgressChanged(object sender, System.ComponentModel.ProgressChangedEventArgs e)
        {
        }


        /// <summary>
        /// Only crystals can be relaxed as slabs; if one is already relaxing, the command stops it
        /// instead.
        /// </summary>
        private void OnRelaxSlabCommand()
        {
            if (PrimarySelection.Structure.IsMolecule)
            {
                return;
            }
            if (PrimarySelection.IsRelaxing)
            {
                PrimarySelection.StopRelaxing();
            }
            else
            {
                // Without a defined slab, an alert explains what is needed and nothing is created.
                if (CurrentCrystal.CanRelaxSlab())
                {
                    // The slab is built from a clone and added as a new structure, and the relax
                    // call then targets whatever PrimarySelection is after AddStructure.
                    CMCrystal slab = (CMCrystal)CurrentCrystal.Clone();
                    slab = slab.InitSlabWithCrystal(CurrentCrystal);
                    AddStructure(slab, true, true, null);
                    slab.IsSlab = true;
                    PrimarySelection.RelaxWithFixedAtomsOrSites(null, true);
                }
                else
                {
                    DisplayMessage.ShowAlert("Please define the top and bottom surfaces of the slab.", "Use the Lattice Planes group in the Model Inspector to display two lattice planes with identical indices, at the top and bottom of the intended slab.");
                }
            }
        }


        /// <summary>
        /// Needs a current crystal with P1 symmetry; otherwise the user is asked to discard
        /// symmetry, with this method passed back so the command can run again.
        /// </summary>
        private void OnSimulateTemperatureAndPressureCommand()
        {
            if (CurrentCrystal != null)
            {
                if (CurrentCrystal.HasP1Symmetry)
                {
                    Prism.Regions.NavigationParameters paramsIn = new Prism.Regions.NavigationParameters();
                    Prism.Regions.NavigationParameters paramsOut = new Prism.Regions.NavigationParameters();
                    bool? result = NavigationService.ShowTemperaturePressure(paramsIn, paramsOut);
                    if (result == true)
                    {
                        double t = Convert.ToDouble(paramsOut["TemperatureKelvin"]);
                        double p = Convert.ToDouble(paramsOut["PressureBars"]);
                        // The ensemble type comes back from the dialog as a value convertible to
                        // char, which is then mapped to the enum.
                        CMEnsembleType type = CMUtils.EnumConverter<CMEnsembleType>.ToEnum(Convert.ToChar(paramsOut["EnsembleType"]));
                        bool microcanonical;
                        // Constant volume runs as microcanonical and forces the pressure to zero,
                        // ignoring the entered value.
                        if (type == CMEnsembleType.kEnsembleTypeConstantVolume)
                        {
                            microcanonical = true;
                            p = 0.0;
                        }
                        else
                        {
                            microcanonical = false;
                        }
                        PrimarySelection.SimulateTemperatureAndPressure(t, p, microcanonical);
                        // The relax header is reused so the same command can stop the simulation.
                        RelaxStructureCommandHeader = "Stop Relaxing";
                    }
                }
                else
                {
                    // We have a structure with symmetry, let the user decide to proceed with simulation or discard symmetry
                    VMUtils.PromptUserToDiscardSymmetry(new Action(OnSimulateTemperatureAndPressureCommand), CurrentCrystal);
                }
            }
        }

        /// <summary>
        /// Ignored while the primary selection is relaxing. Molecules and P1 crystals get hydrogens
        /// at once; other crystals first prompt to discard symmetry, with this method as the retry
        /// action.
        /// </summary>
        private void OnAddHydrogensCommand()
        {
            if (!PrimarySelection.IsRelaxing)
            {
                bool noSymmetry = false;
                if (!PrimarySelection.Structure.IsMolecule)
                {
                    // Only non-molecules reach this line, and the code relies on them being
                    // crystals.
                    CMCrystal c = PrimarySelection.Structure as CMCrystal;
                    noSymmetry = !c.HasP1Symmetry;
                }
                if (noSymmetry)
                {
                    // We have a structure with symmetry, let the user decide whether to discard symmetry
                    VMUtils.PromptUserToDiscardSymmetry(new Action(OnAddHydrogensCommand), CurrentCrystal);
                }
                else
                {
                    PrimarySelection.AddHydrogens();
                }
            }
        }
        #endregion
    }
  
}
