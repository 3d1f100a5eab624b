/*
 * Command handlers that edit the crystal and molecule structures shown in the main window. Most
 * handlers follow one pattern. They optionally ask for confirmation through DisplayMessage, then
 * open a dialog through NavigationService with two NavigationParameters dictionaries and read the
 * results back by string key. They then call a model operation on CurrentCrystal, CurrentStructure
 * or PrimarySelection and refresh the selection info, plots and legend. In every dialog call the
 * first dictionary carries values into the dialog and the second receives its results, even where
 * the local names suggest the reverse. Handlers that reshape the unit cell end by calling
 * NoteStructureChangedForLivePowderDiffraction. Synchronization instead hands its work to a
 * BackgroundWorker.
 */
using MelteVan;
using AlreDor.Model;
using AlreDor.Services;
using CMDragDrop.Wpf;
using CMUtils;
using VelriRia;
using Microsoft.Win32;
using Prism.Regions;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Input;

namespace AlreDor.ViewModel
{
	public partial class VMMainWindow : DefaultDropHandler
	{
        #region Execute Command methods

        /// <summary>
        /// Regenerates bonds on the primary selection, first showing an options sheet when the
        /// stored preference asks for it. On OK the three returned flags replace the stored
        /// preferences, so unticking the sheet flag suppresses the sheet on later runs. On cancel
        /// nothing is saved and no bonds are generated.
        /// </summary>
        private void OnAutoGenerateBondsCommand()
        {
			bool showAutoGenBonding = UserPreferences.ShowAutoGenerateBondsSheet;
			bool ignoreAnionAnionBonds = UserPreferences.AutoBondingIgnoreAnionAnionBonds;
			bool ignoreCationCationBonds = UserPreferences.AutoBondingIgnoreCationCationBonds;

			if (showAutoGenBonding)
			{
				NavigationParameters navigationParams = new NavigationParameters();
				NavigationParameters returnParams = new NavigationParameters();
				navigationParams.Add("ShowAutoGenerateBondsSheet", showAutoGenBonding);
				navigationParams.Add("AutoBondingIgnoreAnionAnionBonds", ignoreAnionAnionBonds);
				navigationParams.Add("AutoBondingIgnoreCationCationBonds", ignoreCationCationBonds);
				// AutoGenerateBonds reads the flags from the stored preferences, so the returned
				// flags are saved before it runs; on cancel the stored ones stay.
				if (NavigationService.ShowAutoGenerateBonds(navigationParams, returnParams) == true)
				{
					showAutoGenBonding = Convert.ToBoolean(returnParams["ShowAutoGenerateBondsSheet"]);
					ignoreAnionAnionBonds = Convert.ToBoolean(returnParams["AutoBondingIgnoreAnionAnionBonds"]);
					ignoreCationCationBonds = Convert.ToBoolean(returnParams["AutoBondingIgnoreCationCationBonds"]);
					Preferences.UpdateUserPreference(StaticReflection.GetMemberName<CMPreferences>(UserPreferences,
					    p => p.ShowAutoGenerateBondsSheet), showAutoGenBonding);
					Preferences.UpdateUserPreference(StaticReflection.GetMemberName<CMPreferences>(UserPreferences,
					    p => p.AutoBondingIgnoreAnionAnionBonds), ignoreAnionAnionBonds);
					Preferences.UpdateUserPreference(StaticReflection.GetMemberName<CMPreferences>(UserPreferences,
					    p => p.AutoBondingIgnoreCationCationBonds), ignoreCationCationBonds);

					PrimarySelection.Structure.AutoGenerateBonds();
					PrimarySelection.Update();
					PrimarySelection.UpdateInfo(true);
					ReplotAndUpdatePreview(PrimarySelection.Structure);
				}
                else
                {
                    // User canceled
                }
			}
			else
			{
				// With the sheet turned off, bonds are generated at once using the flags already
				// stored in the preferences.
				PrimarySelection.Structure.AutoGenerateBonds();
				PrimarySelection.Update();
				PrimarySelection.UpdateInfo(true);
				ReplotAndUpdatePreview(PrimarySelection.Structure);
			}
		}

        /// <summary>
        /// Same flow as bond generation, but the sheet only carries its own show flag and there are
        /// no ion filters to store.
        /// </summary>
        private void OnAutoGenerateHydrogenBondsCommand()
        {
            bool showAutoGenBonding = UserPreferences.ShowAutoGenerateBondsSheet;

            if (showAutoGenBonding)
            {
                NavigationParameters navigationParams = new NavigationParameters();
                NavigationParameters returnParams = new NavigationParameters();
                navigationParams.Add("ShowAutoGenerateBondsSheet", showAutoGenBonding);
                if (NavigationService.ShowAutoGenerateHydrogenBonds(navigationParams, returnParams) == true)
                {
                    showAutoGenBonding = Convert.ToBoolean(returnParams["ShowAutoGenerateBondsSheet"]);
                    PrimarySelection.Structure.AutoGenerateHydrogenBonds();
                    PrimarySelection.Update();
                    PrimarySelection.UpdateInfo(true);
                    ReplotAndUpdatePreview(PrimarySelection.Structure);
                }
                else
                {
                    // User canceled
                }
                // The sheet flag is saved after OK and after cancel alike; on cancel
                // showAutoGenBonding still holds the stored true, so the write leaves it
                // unchanged.
                Preferences.UpdateUserPreference(StaticReflection.GetMemberName<CMPreferences>(UserPreferences,
                    p => p.ShowAutoGenerateBondsSheet), showAutoGenBonding);
            }
            else
            {
                PrimarySelection.Structure.AutoGenerateHydrogenBonds();
                PrimarySelection.Update();
                PrimarySelection.UpdateInfo(true);
                ReplotAndUpdatePreview(PrimarySelection.Structure);
            }
        }

        /// <summary>
        /// Suggests the mean fractional position of the selected atoms as the new origin and moves
        /// the origin to whatever point the dialog returns.
        /// </summary>
        private void OnMoveOriginCommand()
        {
			CMVector currentOrigin = new CMVector();
			List<CMAtom> selectedAtoms = CurrentCrystal.SelectedAtoms.ToList();
			if (selectedAtoms.Count > 0)
			{
				// Sums fractional coordinates and then divides by the count; atoms at (0,0,0) and
				// (0.5,0.5,0) give a suggested origin of (0.25,0.25,0).
				foreach (CMAtom sa in selectedAtoms)
				{
					currentOrigin = CMVectorMath.Add(currentOrigin, sa.FracCoordinates);
				}
				currentOrigin = CMVectorMath.CopyWithScale(currentOrigin, 1.0 / selectedAtoms.Count);
			}

			NavigationParameters navigationParams = new NavigationParameters();
			NavigationParameters returnParams = new NavigationParameters();
			// The suggestion goes in the first dictionary, which the dialog reads; the confirmed
			// coordinates come back in the second.
			returnParams.Add("X", currentOrigin.X);
			returnParams.Add("Y", currentOrigin.Y);
			returnParams.Add("Z", currentOrigin.Z);
			if (NavigationService.ShowMoveOrigin(returnParams, navigationParams) == true)
			{
				double x = Convert.ToDouble(navigationParams["X"]);
				double y = Convert.ToDouble(navigationParams["Y"]);
				double z = Convert.ToDouble(navigationParams["Z"]);

				CMVector fractionalOrigin = new CMVector(x, y, z);
				// The crystal is replotted first, and then ReplotAndUpdatePreview(null) refreshes
				// the main view; every cell-changing handler below uses the same order.
				CurrentCrystal.MoveOriginToPoint(fractionalOrigin);
				VMSelection.UpdateSelectionInfo();
				CurrentCrystal.ReplotAndUpdatePreview();
				ReplotAndUpdatePreview(null);

				NoteStructureChangedForLivePowderDiffraction(CurrentCrystal);
			}
		}

		/// <summary>
		/// Expands the current crystal by integer repeat counts along each axis; for example, 2, 2,
		/// 1 doubles the cell along the first two axes.
		/// </summary>
		private void OnSupercellCommand()
		{
            if (CurrentCrystal == null) return;

			NavigationParameters navigationParams = new NavigationParameters();
			NavigationParameters returnParams = new NavigationParameters();
			if (NavigationService.ShowSupercell(returnParams, navigationParams) == true)
			{
				int x = Convert.ToInt32(navigationParams["X"]);
				int y = Convert.ToInt32(navigationParams["Y"]);
				int z = Convert.ToInt32(navigationParams["Z"]);

				CurrentCrystal.MakeSupercell(x, y, z);
				VMSelection.UpdateSelectionInfo();
				CurrentCrystal.ReplotAndUpdatePreview();
				ReplotAndUpdatePreview(null);

				NoteStructureChangedForLivePowderDiffraction(CurrentCrystal);
			}
		}

		/// <summary>
		/// Reverses a supercell by the given divisors, optionally merging sites that end up close
		/// to one another.
		/// </summary>
		private void OnSubcellCommand()
		{
            if (CurrentCrystal == null) return;

			NavigationParameters navigationParams = new NavigationParameters();
			NavigationParameters returnParams = new NavigationParameters();
			if (NavigationService.ShowSubcell(returnParams, navigationParams) == true)
			{
				int x = Convert.ToInt32(navigationParams["X"]);
				int y = Convert.ToInt32(navigationParams["Y"]);
				int z = Convert.ToInt32(navigationParams["Z"]);

				bool mergeSites = Convert.ToBoolean(navigationParams["MergeSites"]);
				double mergeDistance = Convert.ToDouble(navigationParams["MergeDistance"]);

				// Turning merging off is passed on as a merge distance of zero rather than as a
				// separate flag.
				if (!mergeSites) mergeDistance = 0.0;

				// The wait cursor covers only the collapse itself, which can be slow on large
				// cells; setting it to null afterwards restores normal cursor handling.
				Mouse.OverrideCursor = Cursors.Wait;
				CurrentCrystal.CollapseSupercell(x, y, z, mergeDistance);
				Mouse.OverrideCursor = null;
				VMSelection.UpdateSelectionInfo();
				CurrentCrystal.ReplotAndUpdatePreview();
				ReplotAndUpdatePreview(null);

				NoteStructureChangedForLivePowderDiffraction(CurrentCrystal);
			}
		}

		/// <summary>
		/// Rebuilds the cell on the crystal plane given by the integer indices h, k, l returned
		/// from the dialog.
		/// </summary>
		private void OnSurfaceCellCommand()
		{
			NavigationParameters navigationParams = new NavigationParameters();
			NavigationParameters returnParams = new NavigationParameters();
			if (NavigationService.ShowSurfaceCell(returnParams, navigationParams) == true)
			{
				int h = Convert.ToInt32(navigationParams["H"]);
				int k = Convert.ToInt32(navigationParams["K"]);
				int l = Convert.ToInt32(navigationParams["L"]);

				CMIntVector vec = new CMIntVector(h, k, l);

				CurrentCrystal.ProjectCellOntoPlane(vec);
				VMSelection.UpdateSelectionInfo();
				CurrentCrystal.ReplotAndUpdatePreview();
				ReplotAndUpdatePreview(null);

				NoteStructureChangedForLivePowderDiffraction(CurrentCrystal);
			}
		}

		private void OnTransformCellCommand()
		{
			NavigationParameters navigationParams = new NavigationParameters();
			NavigationParameters returnParams = new NavigationParameters();

			// The lattice type goes to the dialog so it can offer transformations that suit the
			// cell; the resulting matrix is read back by key and applied.
			returnParams.Add("LatticeType", CurrentCrystal.LatticeType);

			if (NavigationService.ShowTransformCell(returnParams, navigationParams) == true)
			{
				// The as cast yields null if the returned value is not a CMMatrix, and that null
				// is passed straight to ApplyTransformationMatrix.
				CMMatrix mat = navigationParams["TransformationMatrix"] as CMMatrix;

				CurrentCrystal.ApplyTransformationMatrix(mat);
				VMSelection.UpdateSelectionInfo();
				CurrentCrystal.ReplotAndUpdatePreview();
				ReplotAndUpdatePreview(null);

				NoteStructureChangedForLivePowderDiffraction(CurrentCrystal);
			}
		}

		/// <summary>
		/// Reflects the cell after confirmation by applying a fixed transformation through the same
		/// path as a user-supplied matrix.
		/// </summary>
		private void OnMakeMirrorImageCommand()
		{
			if (DisplayMessage.Show("Make Mirror Image?", 
				"This command will reflect the unit cell in the(100) plane, resulting in a mirror image.\n\n" +
				"(Note that ZalsaTor will still apply right - handed axes, so your β(x ^ z) and γ(y ^ z) angles may change from obtuse to acute.)", "Continue", "Cancel"))
			{
				// A diagonal matrix of -1, 1, 1 negates only the first axis, which is the
				// reflection in (100). Because the matrix is diagonal, it is the same whether the
				// nine arguments are read by row or by column.
				CMMatrix mat = new CMMatrix(-1, 0, 0, 0, 1, 0, 0, 0, 1);

				CurrentCrystal.ApplyTransformationMatrix(mat);
				VMSelection.UpdateSelectionInfo();
				CurrentCrystal.ReplotAndUpdatePreview();
				ReplotAndUpdatePreview(null);

				NoteStructureChangedForLivePowderDiffraction(CurrentCrystal);
			}
		}

		/// <summary>
		/// Resets the space group to P 1 after confirmation. Only the primary selection is
		/// replotted, and the change is still reported for powder diffraction.
		/// </summary>
		private void OnDiscardSymmetryCommand()
		{
			if (DisplayMessage.Show("Discard Symmetry?", "This command will reset the spacegroup to 'P 1' without affecting the contents of the unit cell.",
				"Continue", "Cancel"))
			{
				CurrentCrystal.DiscardSymmetry();
				ReplotAndUpdatePreview(PrimarySelection);

				NoteStructureChangedForLivePowderDiffraction(CurrentCrystal);
			}
		}

		/// <summary>
		/// Builds an ordered supercell from a cell with partially occupied sites and adds it as a
		/// new structure rather than replacing the current one.
		/// </summary>
		private void OnVisualizeDisorderedSitesCommand()
		{
			double countOfLeastPopulatedSiteOccupant = CurrentCrystal.CountOfLeastPopulatedSiteOccupant();

			NavigationParameters navigationParams = new NavigationParameters();
			NavigationParameters returnParams = new NavigationParameters();
			// The dialog receives the atom count per cell and the count of the least populated
			// site occupant, which it can use to suggest a multiplicity.
			navigationParams.Add("NumAtomsPerSubCell", CurrentCrystal.NumAtomsInCell);
			navigationParams.Add("CountOfLeastPopulatedSiteOccupant", CurrentCrystal.CountOfLeastPopulatedSiteOccupant());
			if (NavigationService.ShowVisualizeDisorder(navigationParams, returnParams) == true)
			{
				// Create supercell:
				int n = Convert.ToInt32(returnParams["Multiplicity"]);
				bool constrainComposition = Convert.ToBoolean(returnParams["ConstrainComposition"]);
				CMCrystal sCell = CurrentCrystal.MakeDisorderedSupercell(n, constrainComposition);

				// A null result means no supercell was built, and nothing is added.
				if (sCell != null)
				{
					// The new structure asks for an automatic rescale before it is added, so it is
					// framed on its first plot.
					sCell.RequestAutoScale();
					AddStructure(sCell, true, true);
				}
			}
			else
			{
				// User canceled
			}
		}

		/// <summary>
		/// Merges the selected atoms in each selected structure that has a selection, then
		/// refreshes the selection info and the main plot once.
		/// </summary>
		public void OnMergeSelectionCommand()
		{
			foreach (VMStructure s in Structures.Where(s => (s.Selected && s.Structure.HasSelectedAtoms)))
			{
				// The two-atom minimum is checked only for crystals; molecules skip the check.
				if (!s.IsMolecule)
				{
					CMCrystal cell = s.Structure as CMCrystal;
					var selectedAtoms = cell.SelectedAtoms.ToList();
					if (selectedAtoms.Count < 2)
					{
						DisplayMessage.ShowAlert("Insufficient sites selected for merge",
							"Please select at least two atoms to merge!");
					}
				}

				s.MergeSelection();
				s.Structure.ReplotAndUpdatePreview();
			}
			VMSelection.UpdateSelectionInfo();
			ReplotAndUpdatePreview(null);
			PrimarySelection.UpdateInfo(true);
		}
		/// <summary>
		/// Detaches the selected atoms in every visible structure. Each changed structure is
		/// replotted as it goes, and the primary selection is updated last.
		/// </summary>
		public void OnDetachSelectionCommand()
		{
			foreach (CMStructure s in VMUtils.VisibleStructures(Structures.Select(s => s.Structure)))
			{
				if (s.HasSelectedAtoms)
				{
					s.DetachSelection();
					ReplotAndUpdatePreview(s);
				}
			}

			PrimarySelection.Update();
			VMSelection.UpdateSelectionInfo();
			ReplotAndUpdatePreview(PrimarySelection);
		}

		/// <summary>
		/// Copies the selected atoms by a user-given offset. Structures with symmetry must first be
		/// reduced to P 1, and declining that aborts the whole command.
		/// </summary>
		private void OnDuplicateSelectionCommand()
		{
			var crystals = GetStructures();
			bool plotted = false;

			if (VMUtils.SelectedStructuresHaveSymmetry(crystals))
			{
				if (DisplayMessage.Show("Discard Symmetry?",
						"This command requires that the symmetry be reduced to 'P 1'", "Continue", "Cancel"))
				{
					// A discard that replotted records that fact, so the final redraw still
					// happens if the offset dialog is then cancelled.
					plotted = VMUtils.DiscardSymmetryForSelectedStructures(crystals);
				}
				else
				{
					return;
				}
			}

			NavigationParameters navigationParams = new NavigationParameters();
			NavigationParameters returnParams = new NavigationParameters();
			if (NavigationService.ShowDuplicateSelection(returnParams, navigationParams) == true)
			{
				// The offsets are applied to every structure with selected atoms, not only the
				// primary one.
				double deltaX = Convert.ToDouble(navigationParams["DeltaX"]);
				double deltaY = Convert.ToDouble(navigationParams["DeltaY"]);
				double deltaZ = Convert.ToDouble(navigationParams["DeltaZ"]);

				foreach (CMStructure s in GetStructures())
				{
					if (s.HasSelectedAtoms)
					{
						s.DuplicateSelection(deltaX, deltaY, deltaZ);
						s.ReplotAndUpdatePreview();
						s.UpdateInfo();
					}
				}

				PrimarySelection.UpdateAtomPreviews();
				RebuildLegend();
				VMSelection.UpdateSelectionInfo();

				plotted = true;
			}

			// One main-view redraw covers both the symmetry discard and the duplication, whichever
			// of them happened.
			if (plotted) ReplotAndUpdatePreview(null);
		}

		/// <summary>
		/// Adds an atom at the centre of the current selection and does nothing with fewer than two
		/// selected atoms.
		/// </summary>
		private void OnAddCentroidCommand()
		{
			if (PrimarySelection.Structure.NumSelectedAtoms < 2) return;

			CMVector centroid = PrimarySelection.Structure.CentreOfSelection();
			// The overlap test uses orthogonal coordinates, matching the value CentreOfSelection
			// returns. An existing atom there only triggers a warning, and the user may still
			// continue.
			if (PrimarySelection.Structure.FindAtomAtOrthoCoordinates(centroid))
			{
				if (!DisplayMessage.Show("An atom already exists at the centre of selection",
					"Are you sure you want to create another atom on top of it?", 
					"Continue", "Cancel"))
				{
					return;
				}
			}

			NavigationParameters returnParams = new NavigationParameters();
			NavigationParameters navigationParams = new NavigationParameters();

			if (NavigationService.ShowAddCentroid(navigationParams, returnParams) == true)
			{
				string label = Convert.ToString(returnParams["Label"]);
				string symbol = Convert.ToString(returnParams["ElementSymbol"]);
				double occupancy = Convert.ToDouble(returnParams["Occupancy"]);
				// The generation choice comes back as a character and is converted to
				// CMCentroidGeneration through EnumConverter.
				CMCentroidGeneration generationMode = EnumConverter<CMCentroidGeneration>.ToEnum(Convert.ToChar(returnParams["GenerationChoice"]));

				PrimarySelection.Structure.AddCentroid(label, symbol, occupancy, generationMode);
				PrimarySelection.Structure.ReplotAndUpdatePreview();
				PrimarySelection.Structure.UpdateInfo();
				PrimarySelection.Update();
				VMSelection.UpdateSelectionInfo();
				ReplotAndUpdatePreview(null);
			}
		}

		/// <summary>
		/// Flips the labels of the selected atoms as a group: if AreSelectedAtomsLabelled returns
		/// true, every selected atom is set to hidden; otherwise every one is set to shown.
		/// </summary>
		private void OnToggleAtomLabelsForSelectionCommand()
		{
            if (CurrentStructure == null || !CurrentStructure.Visible) return;

			bool show = !CurrentStructure.AreSelectedAtomsLabelled();
			foreach (CMAtom atom in CurrentStructure.SelectedAtoms)
			{
				atom.ShowLabel = show;
			}
			ReplotAndUpdatePreview(CurrentStructure);
		}

		/// <summary>
		/// Keeps the menu text in step with the toggle above. It offers Hide only when the current
		/// structure reports its selection as labelled, and offers Show when there is no current
		/// structure.
		/// </summary>
		private void UpdateToggleAtomLabelsForSelectionCommandHeader()
		{
			if (CurrentStructure != null)
			{
				if (CurrentStructure.AreSelectedAtomsLabelled())
					ToggleAtomLabelsForSelectionCommandHeader = "Hide Atom Labels";
				else 
					ToggleAtomLabelsForSelectionCommandHeader = "Show Atom Labels";
			}
			else
			{
				ToggleAtomLabelsForSelectionCommandHeader = "Show Atom Labels";
			}
		}

		/// <summary>
		/// Turns atom labels into text objects sized for the current view. The current structure's
		/// scale and view distance, and the graph view's size, are used for every visible
		/// structure.
		/// </summary>
		private void OnLabelsToTextboxesCommand()
		{
			double scale = CurrentStructure.PlotSpecs.Scale;
			double vd = CurrentStructure.PlotSpecs.ViewDistance;
			Size plotSize = new Size(GraphView.ActualWidth, GraphView.ActualHeight);
			// The highlight colour is computed on first use, because the conversion below needs a
			// colour to pass on.
			if (GraphView.HiliteColor == null) GraphView.CalculateHiliteColor();

			foreach (CMStructure s in VMUtils.VisibleStructures(GetStructures()))
			{
				s.ConvertLabelsToTextForScreenSize(plotSize, scale, vd, GraphView.HiliteColor.ToColor());
			}

			ReplotAndUpdatePreview(null);
			// The document is marked changed for undo tracking after all structures are converted.
			VMUndo.Instance.NoteDocumentChanged();
			VMSelection.UpdateSelectionInfo();
		}

		/// <summary>
		/// Selects the smallest ring through the first selected atom of each selected structure. It
		/// counts the rings found and the structures that gave at least one.
		/// </summary>
		private void OnRingCommand()
		{
			int rings = 0;
			int slots = 0;

			foreach (VMStructure s in Structures.Where(s => (s.Selected && s.Structure.HasSelectedAtoms)))
			{
				CMAtom a = s.Structure.SelectedAtoms.First<CMAtom>();
				var neighbours = s.Structure.PrimaryBondedNeighbours(a);
				int visibleNeighbours = 0;
				// With a null neighbour list the two-bond check is skipped and ring selection is
				// still attempted.
				if (neighbours != null)
				{
					foreach (CMAtom n in neighbours)
					{
						if (n.Visible) visibleNeighbours++;
					}

					// Fewer than two visible bonded neighbours cannot close a ring, so that
					// structure is skipped after the alert.
					if (visibleNeighbours < 2)
					{
						DisplayMessage.ShowAlert("Cannot select ring!", "Target atom must have at least 2 visible bonds.");
						continue;
					}
				}

				int processed = s.Structure.SelectSmallestRingThroughAtom(a);
				// For example, two structures returning 1 and 0 give rings = 1 and slots = 1, and
				// the subtitle shows "1 of 1".
				if (processed > 0)
				{
					rings += processed;
					slots++;
				}
				s.Structure.ReplotAndUpdatePreview();
			}

			VMSelection.UpdateSelectionInfo();
			if (rings > 0)
			{
				DisplayMessage.ShowSubtitle(string.Format(CultureInfo.InvariantCulture, "{0} of {1} rings selected (see log for details)", slots, rings), true);
			}
			ReplotAndUpdatePreview(null);
		}

		private void OnShowMolecularUnitCommand()
		{
			ShowMolecularCellOrUnit(false);
		}

		private void OnShowMolecularCellCommand()
		{
			ShowMolecularCellOrUnit(true);
		}

		/// <summary>
		/// Shared body of the molecular unit and molecular cell commands. Both need bonding and a
		/// verified molecular crystal, then rescale and rebuild the legend.
		/// </summary>
		private void ShowMolecularCellOrUnit(bool showCell)
		{
			if (!PrimarySelection.Bonds.Any())
			{
				DisplayMessage.ShowNoBondingAlert();
			}
			else if (VerifyMolecularCrystal())
			{
				if (showCell) CurrentCrystal.ShowMolecularCell();
				else CurrentCrystal.ShowMolecularUnit();
				AutoScale();
				RebuildLegend();
			}
		}

		/// <summary>
		/// Hides incomplete molecules. When all visible atoms are already interconnected, it only
		/// explains why nothing can be hidden.
		/// </summary>
		private void OnHideFragmentsCommand()
		{
			if (!PrimarySelection.Bonds.Any())
			{
				DisplayMessage.ShowNoBondingAlert();
			}
			else if (CurrentCrystal.VisibleAtomsAreInterconnected())
			{
				bool fragments = false;
				// Scans for an atom with fewer visible bonded neighbours than its site's
				// coordination number; atoms without a site are ignored.
				foreach (CMAtom a in CurrentCrystal.VisibleAtoms)
				{
					CMSite s = a.Site;
					if (s == null) continue;
					if (CurrentCrystal.NumVisiblePrimaryBondedNeighbours(a) < s.CoordNum)
					{
						fragments = true;
						break;
					}
				}

				if (fragments)
				{
					DisplayMessage.ShowAlert("Cannot hide fragments", "All visible atoms are interconnected.");
				}
				else
				{
					DisplayMessage.ShowAlert("No fragments to hide", "This structure appears to be fully bonded.");
				}
			}
			else if (VerifyMolecularCrystal())
			{
				// A false result leaves the plot untouched and explains that every displayed
				// molecule is a fragment.
				if (CurrentCrystal.HideMolecularFragments())
				{
					CurrentCrystal.ReplotAndUpdatePreview();
					RebuildLegend();
				}
				else
				{
					DisplayMessage.ShowAlert("Cannot hide fragments!",
						"All molecules currently displayed are fragments - and would otherwise be hidden by this command.  Try expanding the plot range so that complete molecules are shown, then try this command again.");
				}
			}
		}

		/// <summary>
		/// Completes broken molecules after the same bonding and molecular-crystal checks, then
		/// rescales, since the completed molecules can extend the plot.
		/// </summary>
		private void OnRepairFragmentsCommand()
		{
			if (!PrimarySelection.Bonds.Any())
			{
				DisplayMessage.ShowNoBondingAlert();
			}
			else if (VerifyMolecularCrystal())
			{
				CurrentCrystal.RepairMolecularFragments();
				CurrentCrystal.ReplotAndUpdatePreview();
				AutoScale();
				RebuildLegend();
			}
		}

		private void OnColorByMoleculeCommand()
		{
			// A molecule passes straight away; VerifyMolecularCrystal is called only for
			// non-molecules, because || short-circuits.
			if (CurrentStructure.IsMolecule || VerifyMolecularCrystal())
			{
				PrimarySelection.ColorByMolecule();
			}
		}

		/// <summary>
		/// Adds a centroid atom per molecule using the element symbol chosen in the dialog.
		/// </summary>
		private void OnAddMolecularCentroidsCommand()
		{
			if (VerifyMolecularCrystal())
			{
				NavigationParameters returnParams = new NavigationParameters();
				NavigationParameters navigationParams = new NavigationParameters();
				if (NavigationService.ShowAddMolecularCentroids(navigationParams, returnParams) == true)
				{
					string symbol = Convert.ToString(returnParams["Symbol"]);

					CurrentCrystal.AddMolecularCentroids(symbol);
					CurrentCrystal.ReplotAndUpdatePreview();
					CurrentCrystal.UpdateInfo();
					PrimarySelection.Update();
					ReplotAndUpdatePreview(null);
				}
			}
		}

        /// <summary>
        /// Creates a molecule from the primary crystal and adds it as a new structure. All existing
        /// structures are deselected first, so the new one is not combined with them in later
        /// selections.
        /// </summary>
        private void OnCrystalToMoleculeCommand()
        {
			CMMolecule m = new CMMolecule(PrimarySelection.Structure as CMCrystal);

			foreach (VMStructure s in Structures)
			{
				s.Selected = false;
			}

			AddStructure(m, false, true);
			PrepareStructureForDisplayInEmptyWindow(m);
		}

		/// <summary>
		/// Opens the packing explorer with the primary structure. The callback receives each
		/// crystal the explorer produces and adds it to the main window.
		/// </summary>
		private void OnMoleculeToCrystalCommand()
		{
			NavigationParameters returnParams = new NavigationParameters();
			NavigationParameters navigationParams = new NavigationParameters();
			returnParams.Add("Molecule", PrimarySelection.Structure);
			NavigationService.ShowPackingExplorer(returnParams, navigationParams, (crystal) =>
			{
				CopyCrystalToMainWindow(crystal);
			});
		}

		private void CopyCrystalToMainWindow(CMCrystal crystal)
		{
			// Dispatcher.Invoke runs AddStructure on the UI thread and blocks the caller until it
			// is done, so the callback may come from any thread.
			Application.Current.Dispatcher.Invoke( () =>
			{
				VMStructure s = AddStructure(crystal, true, true);
			}, System.Windows.Threading.DispatcherPriority.Normal);
		}

		/// <summary>
		/// Applies only to molecules; any other structure, or no structure, is left as it is.
		/// </summary>
		private void OnResetMolecularCoordinatesCommand()
		{
			if (CurrentStructure != null && CurrentStructure.IsMolecule)
			{
				CurrentStructure.ResetMolecularCoordinates();
				ReplotAndUpdatePreview(PrimarySelection);
			}
		}

		#endregion

		#region Synchronization

		/// <summary>
		/// Starts synchronizing the loaded structures, which needs at least two of them.
		/// </summary>
		private void OnSynchronizeCommand()
		{
			if (Structures.Count < 2) return;

			bool reset = false;

			// Holding Shift skips the dialog and reuses the bonding, atom and distance settings
			// from the last synchronization in speedy mode.
			if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
			{
				IsSpeedySync = true;
				reset = true;
			}
			else
			{
                NavigationParameters returnParams = new NavigationParameters();
                NavigationParameters navigationParams = new NavigationParameters();
                // The distance field is offered only when the primary selection is not a molecule.
                returnParams.Add("ShowDistanceField", !PrimarySelection.IsMolecule);
                if (NavigationService.ShowSynchronize(returnParams, navigationParams) == true)
				{
					SynchronizeBonding = Convert.ToBoolean(navigationParams["SynchronizeBonding"]);
					SynchronizeAtoms = Convert.ToBoolean(navigationParams["SynchronizeAtoms"]);
					SyncDistance = Convert.ToDouble(navigationParams["SyncDistance"]);

                    reset = true;
				}
				// Speedy mode is cleared whenever the dialog path is taken, even if the dialog is
				// cancelled.
				IsSpeedySync = false;
			}

			if (reset)
			{
				// IsSynchronizing is set before the worker starts, so it already reads true while
				// the background work runs; the shown handlers do the work, report progress and
				// finish.
				IsSynchronizing = true;
				System.ComponentModel.BackgroundWorker worker = new System.ComponentModel.BackgroundWorker();
                worker.WorkerReportsProgress = true;
				worker.WorkerSupportsCancellation = true;
				worker.DoWork += new System.ComponentModel.DoWorkEventHandler(SynchronizationThread_DoWork);
				worker.RunWorkerCompleted +=
					new System.ComponentModel.RunWorkerCompletedEventHandler(SynchronizationThread_RunWorkerCompleted);
                worker.ProgressChanged +=
                    new System.ComponentModel.ProgressChangedEventHandler(SynchronizationThread_ProgressChanged);
                worker.RunWorkerAsync();
			}
		}
		#endregion
	}
}
