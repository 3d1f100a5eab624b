/*
 * Creates the main window view model's commands, each a Prism DelegateCommand that pairs an action
 * with an optional can-execute predicate. Most actions flip a boolean view property, call an
 * On...Command handler (often through VMUtils.CheckCommandDemoVersion), or forward to
 * NavigationService or VMLatticePlanes. Most predicates test PrimarySelection, its IsMolecule
 * flag, and counts taken from Structures, SelectedStructures() or GetStructures().
 * ObservesProperty re-raises CanExecuteChanged when a named property raises PropertyChanged, so
 * enabled state mostly follows PrimarySelection. Several Update...Header calls run right after
 * their command is assigned to set the initial menu text.
 */
using System;
using System.Linq;
using System.Windows.Threading;
using AlreDor.Model;
using Prism;
using Prism.Commands;
using Prism.Regions;
using Prism.Events;
using CMUtils;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Windows;
using AutoMapper;
using AutoMapper.Configuration;
using AlreDor.Services;
using CMDragDrop.Wpf;
using Microsoft.Win32;

namespace AlreDor.ViewModel
{
	public partial class VMMainWindow : DefaultDropHandler, INotifyPropertyChanged
	{
		#region Properties etc

		/// <summary>
		/// Assigns every command property in one pass. Calling it again replaces each command
		/// object, so bindings still holding an earlier instance keep the old one. The predicates
		/// are lambdas over the view model, so they read PrimarySelection, Structures and the rest
		/// each time they are queried, not when they are built.
		/// </summary>
		private void BuildCommands()
		{
			// Forces an immediate full garbage collection through GC.Collect. It has no predicate,
			// so it is always enabled.
			MemoryCommand = new DelegateCommand(() => { GC.Collect(); });

			// The plain toggles here (sidebar, inspector, log and layout) have no predicate and
			// just negate their own boolean property. What the UI shows depends on each property's
			// setter.
			SidebarCommand = new DelegateCommand(() => SidebarVisible = !SidebarVisible);

			InspectorCommand = new DelegateCommand(() => InspectorVisible = !InspectorVisible);

			LogCommand = new DelegateCommand(() => LogVisible = !LogVisible);

			LayoutCommand = new DelegateCommand(() => UseVerticalLayout = !UseVerticalLayout);

			// Drives all four utility panels together from UtilitiesVisible: when it is false all
			// four are shown, otherwise all four are hidden. The lambda never writes
			// UtilitiesVisible itself. Example: with UtilitiesVisible false and only the log open,
			// one run sets inspector, log, sidebar and ruler all to true.
			UtilitiesCommand = new DelegateCommand(() =>
			{
				if (!UtilitiesVisible)
				{
					InspectorVisible = true;
					LogVisible = true;
					SidebarVisible = true;
					RulerVisible = true;
				}
				else
				{
					InspectorVisible = false;
					LogVisible = false;
					SidebarVisible = false;
					RulerVisible = false;
				}
			});

			// Works as the same all-or-nothing switch as UtilitiesCommand, but it is keyed on
			// UtilitiesToolbarItem.IsChecked. When the item is unchecked the four panels are
			// shown; when it is checked they are hidden.
			UtilitiesToolbarCommand = new DelegateCommand(() =>
			{
				if (!UtilitiesToolbarItem.IsChecked)
				{
					InspectorVisible = true;
					LogVisible = true;
					SidebarVisible = true;
					RulerVisible = true;
				}
				else
				{
					InspectorVisible = false;
					LogVisible = false;
					SidebarVisible = false;
					RulerVisible = false;
				}
			});

			// The library and gallery commands only delegate to NavigationService; ShowGallery is
			// passed false.
			StructuresLibraryCommand = new DelegateCommand(() => { NavigationService.ShowLibraryBrowser(); });

			GalleryCommand = new DelegateCommand(() => { NavigationService.ShowGallery(false); });

			// Takes the new grid state from the graph view's current ShowGrid and inverts it, then
			// writes that one value to GridVisible and, through UpdateForAnimation, to each
			// structure the delegate receives. Example: ShowGrid true gives show_grid false
			// everywhere. The predicate only guards GraphView against null and observes no
			// property.
			GridCommand = new DelegateCommand(() =>
			{
				bool show_grid = !GraphView.PlotSpecs.ShowGrid;
				GridVisible = show_grid;
				UpdateForAnimation(delegate(VMStructure structure) { structure.Structure.PlotSpecs.ShowGrid = show_grid; });
			}, () => GraphView != null);

			RulerCommand = new DelegateCommand(() => RulerVisible = !RulerVisible);

			// The legend and scale bar toggles need a primary selection. The separate
			// ObservesProperty call on the cast command re-raises CanExecuteChanged on each
			// PrimarySelection change, just like the chained form used elsewhere.
			LegendCommand = new DelegateCommand(() => LegendVisible = !LegendVisible, () => PrimarySelection != null);
			(LegendCommand as DelegateCommand).ObservesProperty(() => PrimarySelection);

			ScaleBarCommand = new DelegateCommand(() => ScaleBarVisible = !ScaleBarVisible, () => PrimarySelection != null);
			(ScaleBarCommand as DelegateCommand).ObservesProperty(() => PrimarySelection);
			
			ToolstripCommand = new DelegateCommand(() => ToolstripVisible = !ToolstripVisible);

			// The zoom commands have no predicate and are always enabled.
			ZoomInCommand = new DelegateCommand(OnZoomInCommand);

			ZoomOutCommand = new DelegateCommand(OnZoomOutCommand);

			// ObservesProperty returns the same DelegateCommand, so the assigned command both
			// requires a primary selection and re-checks that whenever PrimarySelection raises
			// PropertyChanged.
			ClusterCommand = new DelegateCommand(OnClusterCommand, () => PrimarySelection != null).ObservesProperty(() => PrimarySelection);

			OpenEmptyWindowCommand = new DelegateCommand(OnOpenEmptyWindowCommand);

			NewWindowWithStructureCommand = new DelegateCommand(OnNewWindowWithStructureCommand, () => PrimarySelection != null).ObservesProperty(() => PrimarySelection);

			// The new-crystal and new-molecule commands reuse the edit handlers, passing null
			// instead of an existing structure.
			NewCrystalCommand = new DelegateCommand(() => OnEditCrystalCommand(null));

			NewMoleculeCommand = new DelegateCommand(() => OnEditMoleculeCommand(null));

			NewEmptyMoleculeCommand = new DelegateCommand(OnNewEmptyMoleculeCommand);

			// The file commands are typed DelegateCommand<Object>, so whatever CommandParameter
			// the binding supplies reaches the handler as an object, null included.
			LoadFileCommand = new DelegateCommand<Object>(OnLoadFileCommand);

			LoadFileNewWindowCommand = new DelegateCommand<Object>(OnLoadFileNewWindowCommand);

			OpenFileCommand = new DelegateCommand<Object>(OnOpenFileCommand);

			ClearRecentFilesCommand = new DelegateCommand(OnClearRecentFilesCommand);

			// Snapshot is enabled when SelectedStructures() yields at least one item, and it is
			// re-checked on PrimarySelection changes.
			TakeSnapshotCommand = new DelegateCommand(OnTakeSnapshotCommand, () => SelectedStructures().Any()).ObservesProperty(() => PrimarySelection);
			// Sets the snapshot command's initial header right after the command is created.
			UpdateTakeSnapshotCommandHeader();

			// Save runs through VMUtils.CheckCommandDemoVersion with false as its second argument.
			// It is enabled only while Saved is false; because it observes Saved, it greys out as
			// soon as Saved turns true and returns when Saved turns false.
			SaveCommand = new DelegateCommand(() => VMUtils.CheckCommandDemoVersion(OnSaveCommand, false), () => !Saved).ObservesProperty(() => Saved);
			// Save As has no predicate, so it stays available even when Saved is true.
			SaveAsCommand = new DelegateCommand(() => VMUtils.CheckCommandDemoVersion(OnSaveAsCommand, false));
			// Sets the initial Save menu text. The underscore marks the letter after it as the WPF
			// access key.
			SaveCommandHeader = "_Save...";

			// The export commands below share one pattern: most go through CheckCommandDemoVersion
			// and need a primary selection. The cell-based formats add
			// !PrimarySelection.IsMolecule.
			ExportGraphicsCommand = new DelegateCommand(OnExportGraphicsCommand, () => PrimarySelection != null).ObservesProperty(() => PrimarySelection);

			ExportRotationMovieCommand = new DelegateCommand(() => VMUtils.CheckCommandDemoVersion(OnExportRotationMovieCommand, false), () => PrimarySelection != null).ObservesProperty(() => PrimarySelection);

			// Animation movie export needs more than one entry in Structures and observes no
			// property.
			ExportAnimationMovieCommand = new DelegateCommand(() => VMUtils.CheckCommandDemoVersion(OnExportAnimationMovieCommand, false), () => Structures.Count > 1);

			ExportColladaCommand = new DelegateCommand(() => VMUtils.CheckCommandDemoVersion(OnExportColladaCommand, false));

			ExportSTLCommand = new DelegateCommand(() => VMUtils.CheckCommandDemoVersion(OnExportSTLCommand, false));

			ExportHTMLCommand = new DelegateCommand(() => VMUtils.CheckCommandDemoVersion(OnExportHTMLCommand, false), () => PrimarySelection != null).ObservesProperty(() => PrimarySelection);

			ExportCoordinatesCommand = new DelegateCommand(() => VMUtils.CheckCommandDemoVersion(OnExportCoordinatesCommand, false), () => PrimarySelection != null).ObservesProperty(() => PrimarySelection);

			ExportVisibleCoordinationCommand = new DelegateCommand(() => VMUtils.CheckCommandDemoVersion(OnExportVisibleCoordinationCommand, false), () => PrimarySelection != null).ObservesProperty(() => PrimarySelection);

			// This export and the cell-based exports after it (CASTEP cell, DLPOLY, VASP, RMC,
			// CIF, PDB crystal) are offered only for non-molecule selections. The molecule-capable
			// formats check only that a selection exists.
			ExportCrystalCoordinationCommand = new DelegateCommand(() => VMUtils.CheckCommandDemoVersion(OnExportCrystalCoordinationCommand, false), () => PrimarySelection != null && !PrimarySelection.IsMolecule).ObservesProperty(() => PrimarySelection);

			ExportDistancesAndAnglesCommand = new DelegateCommand(() => VMUtils.CheckCommandDemoVersion(OnExportDistancesAndAnglesCommand, false), () => PrimarySelection != null).ObservesProperty(() => PrimarySelection);

			ExportCASTEPCellCommand = new DelegateCommand(() => VMUtils.CheckCommandDemoVersion(OnExportCASTEPCellCommand, false), () => PrimarySelection != null && !PrimarySelection.IsMolecule).ObservesProperty(() => PrimarySelection);

			ExportDLPOLYCommand = new DelegateCommand(() => VMUtils.CheckCommandDemoVersion(OnExportDLPOLYCommand, false), () => PrimarySelection != null && !PrimarySelection.IsMolecule).ObservesProperty(() => PrimarySelection);

			ExportVASPCommand = new DelegateCommand(() => VMUtils.CheckCommandDemoVersion(OnExportVASPCommand, false), () => PrimarySelection != null && !PrimarySelection.IsMolecule).ObservesProperty(() => PrimarySelection);

			ExportRMCCommand = new DelegateCommand(() => VMUtils.CheckCommandDemoVersion(OnExportRMCCommand, false), () => PrimarySelection != null && !PrimarySelection.IsMolecule).ObservesProperty(() => PrimarySelection);

			ExportCIFCommand = new DelegateCommand(() => VMUtils.CheckCommandDemoVersion(OnExportCIFCommand, false), () => PrimarySelection != null && !PrimarySelection.IsMolecule).ObservesProperty(() => PrimarySelection);

			ExportChem3DCommand = new DelegateCommand(() => VMUtils.CheckCommandDemoVersion(OnExportChem3DCommand, false), () => PrimarySelection != null).ObservesProperty(() => PrimarySelection);

			ExportDMol3Command = new DelegateCommand(() => VMUtils.CheckCommandDemoVersion(OnExportDMol3Command, false), () => PrimarySelection != null).ObservesProperty(() => PrimarySelection);

			ExportPDBMoleculeCommand = new DelegateCommand(() => VMUtils.CheckCommandDemoVersion(OnExportPDBMoleculeCommand, false), () => PrimarySelection != null).ObservesProperty(() => PrimarySelection);

			ExportPDBCrystalCommand = new DelegateCommand(() => VMUtils.CheckCommandDemoVersion(OnExportPDBCrystalCommand, false), () => PrimarySelection != null && !PrimarySelection.IsMolecule).ObservesProperty(() => PrimarySelection);

			// XYZ export of visible structures needs SelectedStructures() to yield at least one
			// item; Count() enumerates the whole sequence to find out.
			ExportXYZVisibleCommand = new DelegateCommand(() => VMUtils.CheckCommandDemoVersion(OnExportXYZVisibleCommand, false), () => SelectedStructures().Count() > 0).ObservesProperty(() => PrimarySelection);

			ExportXYZAllCommand = new DelegateCommand(() => VMUtils.CheckCommandDemoVersion(OnExportXYZAllCommand, false),
				() =>
				{
					// Enabled only when the selected count differs from Structures.Count. Example:
					// 4 structures with 4 selected gives false, 4 with 1 selected gives true, and
					// 0 structures with 0 selected gives false.
					return Structures.Count == SelectedStructures().Count() ? false : true;

				}).ObservesProperty(() => PrimarySelection);

			ExportCMTXCommand = new DelegateCommand(() => VMUtils.CheckCommandDemoVersion(OnExportCMTXCommand, false), () => PrimarySelection != null).ObservesProperty(() => PrimarySelection);

			// Shuts down the whole WPF application with exit code 0, not just this window. It has
			// no predicate.
			CloseCommand = new DelegateCommand(() => Application.Current.Shutdown(0));

			CopyGraphicsCommand = new DelegateCommand(OnCopyGraphicsCommand);

			// The atom, bond, vector and annotation selection commands all share the single
			// requirement of a primary selection.
			InvertAtomSelectionCommand = new DelegateCommand(OnInvertAtomSelectionCommand, () => PrimarySelection != null).ObservesProperty(() => PrimarySelection);

			SelectAllAtomsCommand = new DelegateCommand(OnSelectAllAtomsCommand, () => PrimarySelection != null).ObservesProperty(() => PrimarySelection);

			SelectAllBondsCommand = new DelegateCommand(OnSelectAllBondsCommand, () => PrimarySelection != null).ObservesProperty(() => PrimarySelection);

			SelectAllVectorsCommand = new DelegateCommand(OnSelectAllVectorsCommand, () => PrimarySelection != null).ObservesProperty(() => PrimarySelection);

			SelectAllAnnotationsCommand = new DelegateCommand(OnSelectAllAnnotationsCommand, () => PrimarySelection != null).ObservesProperty(() => PrimarySelection);

			SelectAllCommand = new DelegateCommand(OnSelectAllCommand, () => PrimarySelection != null).ObservesProperty(() => PrimarySelection);

			DeselectAllCommand = new DelegateCommand(OnDeselectAllCommand, () => PrimarySelection != null).ObservesProperty(() => PrimarySelection);

			// Preferences go through the same demo-version check as the exports.
			PreferencesCommand = new DelegateCommand(() => VMUtils.CheckCommandDemoVersion(OnPreferencesCommand, false));

			// Edit Structure needs a primary selection and observes no property.
			EditStructureCommand = new DelegateCommand(OnEditStructureCommand, () => PrimarySelection != null);

			FindAtomCommand = new DelegateCommand(OnFindAtomCommand, () => PrimarySelection != null).ObservesProperty(() => PrimarySelection);

			// Main window and other windows might share atom colours and radii. It's easier to
			// handle things at main window level, via a command; windows if they wish can still
			// bind subsets of this command.
			EditDefaultColoursCommand = new DelegateCommand(() => VMUtils.CheckCommandDemoVersion(OnEditDefaultColoursCommand, false));

			EditDefaultRadiiCommand = new DelegateCommand(() => VMUtils.CheckCommandDemoVersion(OnEditDefaultColoursCommand, false));

			// The four apply-to-all commands need a primary selection and more than one structure.
			// Example: with only one structure loaded, Count is 1 and all four are disabled.
			ApplyColoursToAllStructuresCommand = new DelegateCommand(OnApplyAtomColorsToAllStructuresCommand, () => PrimarySelection != null && Structures.Count > 1).ObservesProperty(() => PrimarySelection);

			ApplyDefaultColoursToAllStructuresCommand = new DelegateCommand(OnApplyDefaultAtomColorsToAllStructuresCommand, () => PrimarySelection != null && Structures.Count > 1).ObservesProperty(() => PrimarySelection);

			ApplyRadiiToAllStructuresCommand = new DelegateCommand(OnApplyAtomRadiiToAllStructuresCommand, () => PrimarySelection != null && Structures.Count > 1).ObservesProperty(() => PrimarySelection);

			ApplyDefaultRadiiToAllStructuresCommand = new DelegateCommand(OnApplyDefaultAtomRadiiToAllStructuresCommand, () => PrimarySelection != null && Structures.Count > 1).ObservesProperty(() => PrimarySelection);

			// Opens the symmetry explorer with false and two null arguments; the relaxation energy
			// graph below is opened with true.
			ShowSymmetryExplorerCommand = new DelegateCommand(() => NavigationService.ShowSymmetryExplorer(false, null, null));

			ShowRelaxationEnergyGraphCommand = new DelegateCommand(() => NavigationService.ShowSimulationEnergy(true));

			// The model command takes a nullable enum parameter, so a binding with no
			// CommandParameter delivers null to OnModelCommand.
			ModelCommand = new DelegateCommand<CMModelType?>(OnModelCommand);

			// Adding one title needs a primary selection. Adding titles to all structures needs
			// more than one structure and observes no property.
			AddTitleCommand = new DelegateCommand(OnAddTitleCommand, () => PrimarySelection != null).ObservesProperty(() => PrimarySelection);

			AddAllTitlesCommand = new DelegateCommand(OnAddAllTitlesCommand, () => Structures.Count > 1);

			ChangeBackgroundCommand = new DelegateCommand(OnChangeBackgroundCommand);

			// Unit cell display is offered only when the primary selection is not a molecule.
			UnitCellCommand = new DelegateCommand(OnUnitCellCommand, () => PrimarySelection != null && !PrimarySelection.IsMolecule).ObservesProperty(() => PrimarySelection);

			AxesCommand = new DelegateCommand(OnAxesCommand, () => PrimarySelection != null).ObservesProperty(() => PrimarySelection);

			DepthFadingCommand = new DelegateCommand(OnDepthFadingCommand, () => PrimarySelection != null).ObservesProperty(() => PrimarySelection);

			PerspectiveCommand = new DelegateCommand(OnPerspectiveCommand, () => PrimarySelection != null).ObservesProperty(() => PrimarySelection);

			// The stereo mode can run only with stereo enabled and a selection; both are observed,
			// so the enabled state follows the selection and stereo being switched on or off.
			StereoModeCommand = new DelegateCommand<CMStereoMode?>(OnStereoModeCommand, _ => PrimarySelection != null && VMStereo.IsEnabled).ObservesProperty(() => PrimarySelection).ObservesProperty(() => VMStereo.IsEnabled);

			StereoCommand = new DelegateCommand(OnStereoCommand, () => PrimarySelection != null).ObservesProperty(() => PrimarySelection);

			SurfaceCommand = new DelegateCommand(OnSurfaceCommand, () => PrimarySelection != null).ObservesProperty(() => PrimarySelection);

			LabelCommand = new DelegateCommand(OnLabelCommand, () => PrimarySelection != null).ObservesProperty(() => PrimarySelection);
			// Sets the label command's initial header right after the command is created.
			UpdateLabelCommandHeader();

			ShowCloseContactsCommand = new DelegateCommand(OnShowCloseContactsCommand, () => PrimarySelection != null).ObservesProperty(() => PrimarySelection);

			// Does no work itself beyond setting ShowViewDirection; whatever reacts to that
			// property does the rest.
			SetViewDirectionCommand = new DelegateCommand(() => ShowViewDirection = true, () => PrimarySelection != null).ObservesProperty(() => PrimarySelection);

			// Each of the six axis commands (a, b, c and their negatives) calls its own handler
			// and has the same primary-selection requirement.
			SetViewDirectionACommand = new DelegateCommand(OnSetViewDirectionACommand, () => PrimarySelection != null).ObservesProperty(() => PrimarySelection);

			SetViewDirectionBCommand = new DelegateCommand(OnSetViewDirectionBCommand, () => PrimarySelection != null).ObservesProperty(() => PrimarySelection);

			SetViewDirectionCCommand = new DelegateCommand(OnSetViewDirectionCCommand, () => PrimarySelection != null).ObservesProperty(() => PrimarySelection);

			SetViewDirectionMinusACommand = new DelegateCommand(OnSetViewDirectionMinusACommand, () => PrimarySelection != null).ObservesProperty(() => PrimarySelection);

			SetViewDirectionMinusBCommand = new DelegateCommand(OnSetViewDirectionMinusBCommand, () => PrimarySelection != null).ObservesProperty(() => PrimarySelection);

			SetViewDirectionMinusCCommand = new DelegateCommand(OnSetViewDirectionMinusCCommand, () => PrimarySelection != null).ObservesProperty(() => PrimarySelection);

			// Always enabled; it only sets ShowRotator.
			SetRotationAngleCommand = new DelegateCommand(() => ShowRotator = true);

			// Enabled with a primary selection plus any one of these: selected atoms with more
			// than one of them, exactly one selected bond, or exactly one selected atom vector.
			// The nested negations reduce to that. Example: a single selected atom with no bonds
			// or vectors gives false, while exactly one selected bond gives true even with no
			// atoms selected.
			ViewAlongSelectionCommand = new DelegateCommand(OnViewAlongSelectionCommand, () => PrimarySelection != null && (!((!GetStructures().HasSelectedAtoms() || GetStructures().NumSelectedAtoms() <= 1) && GetStructures().NumSelectedBonds() != 1) || GetStructures().NumSelectedAtomVectors() == 1)).ObservesProperty(() => PrimarySelection);
			// Uses a predicate identical to ViewAlongSelectionCommand's, so both commands are
			// enabled and disabled together.
			ViewPerpendicularToSelectionCommand = new DelegateCommand(OnViewPerpendicularToSelectionCommand, () => PrimarySelection != null && (!((!GetStructures().HasSelectedAtoms() || GetStructures().NumSelectedAtoms() <= 1) && GetStructures().NumSelectedBonds() != 1) || GetStructures().NumSelectedAtomVectors() == 1)).ObservesProperty(() => PrimarySelection);
			// Sets the initial header for the view-along command once both view commands exist.
			UpdateViewAlongSelectionCommandHeader();

			// Forwards to VMLatticePlanes.ViewHorizontallyCommand with a null parameter. It is
			// enabled only when exactly one lattice plane is visible, so two visible planes
			// disable it. It observes no property.
			ViewLatticePlaneHorizontallyCommand = new DelegateCommand(() => VMLatticePlanes.ViewHorizontallyCommand.Execute(null),
				() => GetStructures().NumVisibleLatticePlanes() == 1);

			// Spin takes a bool? parameter that the predicate ignores through the discard; only
			// PrimarySelection decides whether it is enabled.
			SpinCommand = new DelegateCommand<bool?>(OnSpinCommand, _ => PrimarySelection != null).ObservesProperty(() => PrimarySelection);
			UpdateSpinCommandHeader();

			// Always enabled; it only sets ShowSpinPopup.
			AdjustSpinCommand = new DelegateCommand(() => ShowSpinPopup = true);

			// Animation and playback controls need a primary selection and more than one
			// structure.
			AnimateCommand = new DelegateCommand(OnAnimateCommand, () => PrimarySelection != null && Structures.Count > 1).ObservesProperty(() => PrimarySelection);
			UpdateAnimateCommandHeader();

			PlaybackControlsCommand = new DelegateCommand(OnPlaybackControlsCommand, () => PrimarySelection != null && Structures.Count > 1).ObservesProperty(() => PrimarySelection);

			// Synchronize goes through the demo check and, besides a selection, needs at least two
			// structures.
			SynchronizeCommand = new DelegateCommand(() => VMUtils.CheckCommandDemoVersion(OnSynchronizeCommand, false), () => PrimarySelection != null && Structures.Count > 1).ObservesProperty(() => PrimarySelection);

			// Interpolation needs exactly two structures to work with. They come from the
			// selection when more than one structure is selected, and otherwise from the whole
			// list.
			InterpolateStructuresCommand = new DelegateCommand(() => VMUtils.CheckCommandDemoVersion(OnInterpolateStructuresCommand, false),
				() =>
				{
					// With more than one selected structure, only exactly two enables it. Example:
					// 3 selected gives false.
					if (SelectedStructures().Count() > 1)
					{
						if (SelectedStructures().Count() == 2)
							return true;
					}
					else
					{
						// With zero or one selected structure, the whole list needs at least two
						// entries. Example: 1 selected out of 4 gives true, and 0 selected out of
						// 1 gives false.
						if (Structures.Count >= 2) return true;
					}

					return false;

				}).ObservesProperty(() => PrimarySelection);

			// Forwards to VMLatticePlanes and needs a non-molecule primary whose structure, cast
			// to CMCrystal, has at least one visible lattice plane. The IsMolecule check
			// short-circuits before the cast for molecules. The command observes both
			// PrimarySelection and VMLatticePlanes, so replacing the lattice-plane view model also
			// re-checks it.
			SliceCommand = new DelegateCommand(() => VMLatticePlanes.SliceCommand.Execute(null),
				() => PrimarySelection != null && !PrimarySelection.IsMolecule && (PrimarySelection.Structure as CMCrystal).NumVisibleLatticePlanes() > 0).ObservesProperty(() => PrimarySelection).ObservesProperty(() => VMLatticePlanes);
			// Insert Space uses the same test as Slice but observes only PrimarySelection.
			InsertSpaceCommand = new DelegateCommand(() => VMLatticePlanes.InsertSpaceCommand.Execute(null),
				() => PrimarySelection != null && !PrimarySelection.IsMolecule && (PrimarySelection.Structure as CMCrystal).NumVisibleLatticePlanes() > 0).ObservesProperty(() => PrimarySelection);
			// Making a slab needs more than one visible plane, counted the same way. Example: one
			// visible plane gives false, two give true.
			MakeSlabCommand = new DelegateCommand(() => VMLatticePlanes.MakeSlabCommand.Execute(null),
				() => PrimarySelection != null && !PrimarySelection.IsMolecule && (PrimarySelection.Structure as CMCrystal).NumVisibleLatticePlanes() > 1).ObservesProperty(() => PrimarySelection);

			// Set Scale needs a selection and re-checks on PrimarySelection changes through the
			// separate ObservesProperty call.
			SetScaleCommand = new DelegateCommand(OnSetScaleCommand, () => PrimarySelection != null);
			(SetScaleCommand as DelegateCommand).ObservesProperty(() => PrimarySelection);

			// Needs a primary selection plus either selected atoms or selected voxels among
			// GetStructures(). Because || short-circuits, HasSelectedVoxels is asked only when no
			// atoms are selected.
			CentreOnSelectionCommand = new DelegateCommand(OnCentreOnSelectionCommand, () => PrimarySelection != null && (GetStructures().HasSelectedAtoms() || VMUtils.HasSelectedVoxels(GetStructures()))); 
			(CentreOnSelectionCommand as DelegateCommand).ObservesProperty(() => PrimarySelection);

			// Auto scale and bounding-box centring call their helpers directly.
			AutoScaleCommand = new DelegateCommand(() => AutoScale(), () => PrimarySelection != null).ObservesProperty(() => PrimarySelection);
			// Calls AutoCentre before ReplotAndUpdatePreview, so the replot draws the view that
			// has already been centred.
			AutoCentreCommand = new DelegateCommand(() =>
			{
				AutoCentre();
				ReplotAndUpdatePreview();
			}, () => PrimarySelection != null).ObservesProperty(() => PrimarySelection);
			AutoCentreBoundingBoxCommand = new DelegateCommand(() => AutoCentreBoundingBox(), () => PrimarySelection != null).ObservesProperty(() => PrimarySelection);

			MoveStructuresCommand = new DelegateCommand(() => OnMoveStructuresCommand(), () => PrimarySelection != null).ObservesProperty(() => PrimarySelection);

			// Offered only for non-molecule primaries. VMRange is updated from the primary
			// structure before ShowRange is set. The body dereferences PrimarySelection, which the
			// predicate has already checked for null.
			SetRangeCommand = new DelegateCommand(() =>
			{
				VMRange.Update(PrimarySelection.Structure);
				ShowRange = true;

			}, () => PrimarySelection != null && !PrimarySelection.IsMolecule).ObservesProperty(() => PrimarySelection);

			// Runs the same OnClusterCommand handler as ClusterCommand and then sets ShowCluster,
			// so the handler finishes before the cluster view is flagged to show.
			SphericalClusterCommand = new DelegateCommand(() =>
			{
				OnClusterCommand();
				ShowCluster = true;

			}, () => PrimarySelection != null);
			(SphericalClusterCommand as DelegateCommand).ObservesProperty(() => PrimarySelection);

			// Hiding stranded atoms and showing the asymmetric unit are offered only for
			// non-molecules; showing atoms in range needs only a selection.
			HideStrandedAtomsCommand = new DelegateCommand(OnHideStrandedAtomsCommand, () => PrimarySelection != null && !PrimarySelection.IsMolecule);
			(HideStrandedAtomsCommand as DelegateCommand).ObservesProperty(() => PrimarySelection);

			ShowAsymmetricUnitCommand = new DelegateCommand(OnShowAsymmetricUnitCommand, () => PrimarySelection != null && !PrimarySelection.IsMolecule);
			(ShowAsymmetricUnitCommand as DelegateCommand).ObservesProperty(() => PrimarySelection);

			ShowAtomsInRangeCommand = new DelegateCommand(OnShowAtomsInRangeCommand, () => PrimarySelection != null);
			(ShowAtomsInRangeCommand as DelegateCommand).ObservesProperty(() => PrimarySelection);

			// Trimming the range to the selection also needs the primary structure's own
			// HasSelection to be true.
			TrimRangeToSelectionCommand = new DelegateCommand(OnTrimRangeToSelectionCommand, () => PrimarySelection != null && !PrimarySelection.IsMolecule && PrimarySelection.Structure.HasSelection).ObservesProperty(() => PrimarySelection);

			// Needs only a primary selection.
			HideMinimallyBondedAtomsCommand = new DelegateCommand(OnHideMinimallyBondedAtomsCommand, () => PrimarySelection != null).ObservesProperty(() => PrimarySelection);

			#region Edit "Advanced" commands

			// Each Advanced command from here through RepairMolecularFragmentsCommand uses the
			// same two-part predicate: a primary selection that is not a molecule.
			AutoRangeCommand = new DelegateCommand(OnAutoSetPlotRangeCommand, () => PrimarySelection != null && !PrimarySelection.IsMolecule).ObservesProperty(() => PrimarySelection);

			ShowRepairedCellCommand = new DelegateCommand(OnShowRepairedCellCommand, () => PrimarySelection != null && !PrimarySelection.IsMolecule).ObservesProperty(() => PrimarySelection);

			RepairEdgesCommand = new DelegateCommand(OnRepairEdgesCommand, () => PrimarySelection != null && !PrimarySelection.IsMolecule).ObservesProperty(() => PrimarySelection);

			ShowMolecularUnitCommand = new DelegateCommand(OnShowMolecularUnitCommand, () => PrimarySelection != null && !PrimarySelection.IsMolecule).ObservesProperty(() => PrimarySelection);

			ShowMolecularCellCommand = new DelegateCommand(OnShowMolecularCellCommand, () => PrimarySelection != null && !PrimarySelection.IsMolecule).ObservesProperty(() => PrimarySelection);

			HideMolecularFragmentsCommand = new DelegateCommand(OnHideFragmentsCommand, () => PrimarySelection != null && !PrimarySelection.IsMolecule);
			(HideMolecularFragmentsCommand as DelegateCommand).ObservesProperty(() => PrimarySelection);

			RepairMolecularFragmentsCommand = new DelegateCommand(OnRepairFragmentsCommand, () => PrimarySelection != null && !PrimarySelection.IsMolecule);
			(RepairMolecularFragmentsCommand as DelegateCommand).ObservesProperty(() => PrimarySelection);

			// Colouring by molecule needs the primary structure to have at least one bond, so
			// atoms with no bonds leave it disabled.
			ColourByMoleculeCommand = new DelegateCommand(OnColorByMoleculeCommand, () => PrimarySelection != null && PrimarySelection.Structure.Bonds.Any()).ObservesProperty(() => PrimarySelection);

			// Molecular centroids are offered only for non-molecules and go through the demo
			// check.
			AddMolecularCentroidsCommand = new DelegateCommand(() => VMUtils.CheckCommandDemoVersion(OnAddMolecularCentroidsCommand, false), () => PrimarySelection != null && !PrimarySelection.IsMolecule);
			(AddMolecularCentroidsCommand as DelegateCommand).ObservesProperty(() => PrimarySelection);

			// Depends on CurrentCrystal being set and reporting IsSilicate(). It observes
			// CurrentCrystal, not PrimarySelection.
			SilicateFrameworkCommand = new DelegateCommand(OnSilicateFrameworkCommand, () => PrimarySelection != null && CurrentCrystal != null && CurrentCrystal.IsSilicate()).ObservesProperty(() => CurrentCrystal);

			// Detaching needs at least one bond on the PrimarySelection view model itself and
			// selected atoms among GetStructures().
			DetachSelectionCommand = new DelegateCommand(OnDetachSelectionCommand, () => PrimarySelection != null && PrimarySelection.Bonds.Any() && GetStructures().HasSelectedAtoms());
			(DetachSelectionCommand as DelegateCommand).ObservesProperty(() => PrimarySelection);

			// Merging or duplicating a selection needs only a primary and selected atoms among
			// GetStructures().
			MergeSelectionCommand = new DelegateCommand(OnMergeSelectionCommand, () => PrimarySelection != null && GetStructures().HasSelectedAtoms()).ObservesProperty(() => PrimarySelection);

			DuplicateSelectionCommand = new DelegateCommand(OnDuplicateSelectionCommand, () => PrimarySelection != null && GetStructures().HasSelectedAtoms());
			(DuplicateSelectionCommand as DelegateCommand).ObservesProperty(() => PrimarySelection);

			// Bending is offered only for molecules and needs more than one selected atom in the
			// primary structure. Example: 2 selected atoms enable it, 1 does not.
			BendSelectionCommand = new DelegateCommand(OnBendSelectionCommand, () => PrimarySelection != null && PrimarySelection.IsMolecule && PrimarySelection.Structure.NumSelectedAtoms > 1);
			(BendSelectionCommand as DelegateCommand).ObservesProperty(() => PrimarySelection);

			// A centroid atom needs more than one selected atom; unlike bending, it is not limited
			// to molecules.
			AddCentroidAtomCommand = new DelegateCommand(OnAddCentroidCommand, () => PrimarySelection != null && PrimarySelection.Structure.NumSelectedAtoms > 1);
			(AddCentroidAtomCommand as DelegateCommand).ObservesProperty(() => PrimarySelection);

			// Toggling labels needs the primary structure's HasSelection; the next line sets the
			// command's initial header.
			ToggleAtomLabelsForSelectionCommand = new DelegateCommand(OnToggleAtomLabelsForSelectionCommand, () => PrimarySelection != null && PrimarySelection.Structure.HasSelection).ObservesProperty(() => PrimarySelection);
			UpdateToggleAtomLabelsForSelectionCommandHeader();

			// Ring needs selected atoms among GetStructures().
			RingCommand = new DelegateCommand(OnRingCommand, () => PrimarySelection != null && GetStructures().HasSelectedAtoms()).ObservesProperty(() => PrimarySelection);

			// Enabled when the primary structure has at least one atom that is both visible and
			// labelled. It observes no property.
			LabelsToTextboxesCommand = new DelegateCommand(OnLabelsToTextboxesCommand,
				() =>
				{
					bool showLabels = false;
					if (PrimarySelection != null)
					{
						// The loop stops at the first match; hidden labelled atoms and visible
						// unlabelled atoms do not count. With no primary selection or no atoms,
						// the result stays false.
						foreach (var atom in PrimarySelection.Structure.Atoms)
						{
							if (atom.ShowLabel && atom.Visible)
							{
								showLabels = true;
								break;
							}
						}
					}

					return showLabels;
				});

			// Bond generation needs only a selection.
			AutoGenerateBondsCommand = new DelegateCommand(OnAutoGenerateBondsCommand, () => PrimarySelection != null).ObservesProperty(() => PrimarySelection);
			// Hydrogen-bond generation also needs CanHaveHydrogenBonds() to return true for the
			// primary structure.
			AutoGenerateHydrogenBondsCommand = new DelegateCommand(OnAutoGenerateHydrogenBondsCommand, () => PrimarySelection != null && PrimarySelection.Structure.CanHaveHydrogenBonds()).ObservesProperty(() => PrimarySelection);

			// The origin, supercell, subcell, surface cell, transform and mirror-image commands
			// are offered only for non-molecules.
			MoveOriginCommand = new DelegateCommand(OnMoveOriginCommand, () => PrimarySelection != null && !PrimarySelection.IsMolecule).ObservesProperty(() => PrimarySelection);

			SupercellCommand = new DelegateCommand(OnSupercellCommand, () => PrimarySelection != null && !PrimarySelection.IsMolecule).ObservesProperty(() => PrimarySelection);

			SubcellCommand = new DelegateCommand(OnSubcellCommand, () => PrimarySelection != null && !PrimarySelection.IsMolecule).ObservesProperty(() => PrimarySelection);

			SurfaceCellCommand = new DelegateCommand(OnSurfaceCellCommand, () => PrimarySelection != null && !PrimarySelection.IsMolecule).ObservesProperty(() => PrimarySelection);

			TransformCellCommand = new DelegateCommand(OnTransformCellCommand, () => PrimarySelection != null && !PrimarySelection.IsMolecule).ObservesProperty(() => PrimarySelection);

			MakeMirrorImageCommand = new DelegateCommand(OnMakeMirrorImageCommand, () => PrimarySelection != null && !PrimarySelection.IsMolecule).ObservesProperty(() => PrimarySelection);

			// Offered only for non-molecules that do not already report HasP1Symmetry. The cast to
			// CMCrystal happens only after IsMolecule has been ruled out.
			DiscardSymmetryCommand = new DelegateCommand(OnDiscardSymmetryCommand, () => PrimarySelection != null && !PrimarySelection.IsMolecule && !(PrimarySelection.Structure as CMCrystal).HasP1Symmetry).ObservesProperty(() => PrimarySelection);

			// The disordered-site view needs a non-molecule primary and
			// CurrentCrystal.HasDisorder() to be true.
			VisualizeDisorderedSitesCommand = new DelegateCommand(OnVisualizeDisorderedSitesCommand, () => PrimarySelection != null && !PrimarySelection.IsMolecule && CurrentCrystal.HasDisorder()).ObservesProperty(() => PrimarySelection);

			// Each conversion depends on the kind of selection: crystal to molecule needs a
			// non-molecule, while molecule to crystal and resetting molecular coordinates need a
			// molecule.
			CrystalToMoleculeCommand = new DelegateCommand(OnCrystalToMoleculeCommand, () => PrimarySelection != null && !PrimarySelection.IsMolecule).ObservesProperty(() => PrimarySelection);

			MoleculeToCrystalCommand = new DelegateCommand(OnMoleculeToCrystalCommand, () => PrimarySelection != null && PrimarySelection.IsMolecule).ObservesProperty(() => PrimarySelection);

			ResetMolecularCoordinatesCommand = new DelegateCommand(OnResetMolecularCoordinatesCommand, () => PrimarySelection != null && PrimarySelection.IsMolecule).ObservesProperty(() => PrimarySelection);

			// Runs OnRelaxStructureCommand through the demo check; if that call returns false,
			// relaxation on the primary is stopped instead. The predicate calls
			// UpdateRelaxStructureCommandHeader() on every query and uses its result. Observing
			// PrimarySelection.IsRelaxing re-checks the command when relaxation starts or stops.
			RelaxStructureCommand = new DelegateCommand(() =>
			{
				if (!VMUtils.CheckCommandDemoVersion(OnRelaxStructureCommand, false))
					PrimarySelection.StopRelaxing();

			}, () => PrimarySelection != null && UpdateRelaxStructureCommandHeader()).ObservesProperty(() => PrimarySelection).ObservesProperty(() => PrimarySelection.IsRelaxing);
			// Called once here, outside any CanExecute query, so the relax header is set right
			// away.
			UpdateRelaxStructureCommandHeader();

			// Works like the single relax command: a false result from the demo check stops
			// relaxation on the primary. It is offered only when the primary is a molecule.
			RelaxAllStructuresCommand = new DelegateCommand(() =>
			{
				if (!VMUtils.CheckCommandDemoVersion(RelaxAllStructures, false))
					PrimarySelection.StopRelaxing();

			}, () => PrimarySelection != null && PrimarySelection.IsMolecule).ObservesProperty(() => PrimarySelection);

			// Slab relaxation is offered only for non-molecules.
			RelaxSlabCommand = new DelegateCommand(() => VMUtils.CheckCommandDemoVersion(OnRelaxSlabCommand, false), () => PrimarySelection != null && !PrimarySelection.IsMolecule).ObservesProperty(() => PrimarySelection);

			// Temperature and pressure simulation is offered only for non-molecules and is also
			// blocked while the primary is relaxing.
			SimulateTemperatureAndPressureCommand = new DelegateCommand(() => VMUtils.CheckCommandDemoVersion(OnSimulateTemperatureAndPressureCommand, false), () => PrimarySelection != null && !PrimarySelection.IsMolecule && !PrimarySelection.IsRelaxing).ObservesProperty(() => PrimarySelection);

			// Adding hydrogens is blocked during relaxation but works for both molecules and
			// non-molecules.
			AddHydrogensCommand = new DelegateCommand(() => VMUtils.CheckCommandDemoVersion(OnAddHydrogensCommand, false), () => PrimarySelection != null && !PrimarySelection.IsRelaxing).ObservesProperty(() => PrimarySelection);
			UpdateAddHydrogensCommandHeader();

			// Calls the same handler through the demo check as RelaxStructureCommand but ignores
			// the check's result, and it needs only a selection.
			RelaxStructureToolbarCommand = new DelegateCommand(() => VMUtils.CheckCommandDemoVersion(OnRelaxStructureCommand, false), () => PrimarySelection != null).ObservesProperty(() => PrimarySelection);

			#endregion

			// Makes the first structure primary; an empty list does nothing. The old primary is
			// deselected before the new one is selected, so if the first structure was already
			// primary it ends up selected again.
			SelectFirstStructureCommand = new DelegateCommand(() =>
			{
				if (!Structures.Any())
					return;

				if (PrimarySelection != null)
					PrimarySelection.Selected = false;

				var s = Structures.First();
				s.Selected = true;
				PrimarySelection = s;
			});

			// Does the same as the first-structure command, using Structures.Last().
			SelectLastStructureCommand = new DelegateCommand(() =>
			{
				if (!Structures.Any())
					return;

				if (PrimarySelection != null)
					PrimarySelection.Selected = false;

				var s = Structures.Last();
				s.Selected = true;
				PrimarySelection = s;
			});

			// Advances one place. IndexOf returns -1 when PrimarySelection is null or not in the
			// list, so with 3 structures and no primary the first one is chosen, while at index 2
			// nothing changes. On an empty list -1 equals Count - 1, so it returns early.
			SelectNextStructureCommand = new DelegateCommand(() =>
			{
				var index = Structures.IndexOf(PrimarySelection);
				if (index == Structures.Count - 1)
					return;

				if (PrimarySelection != null)
					PrimarySelection.Selected = false;

				// The pre-increment moves to the next index before reading it. Example: a primary
				// at index 1 selects Structures[2].
				var s = Structures[++index];
				s.Selected = true;
				PrimarySelection = s;
			});

			// Steps back one place. Index 0 (already first) and -1 (no primary, or not found) both
			// return early, so unlike Next it never picks a structure when there is no primary.
			SelectPreviousStructureCommand = new DelegateCommand(() =>
			{
				var index = Structures.IndexOf(PrimarySelection);
				if (index <= 0)
					return;

				if (PrimarySelection != null)
					PrimarySelection.Selected = false;

				var s = Structures[--index];
				s.Selected = true;
				PrimarySelection = s;
			});

			// Takes a nullable index from the command parameter; null and out-of-range values are
			// ignored. Example: with 3 structures, index 3 or -1 does nothing, while index 2
			// selects the last.
			SelectIndexStructureCommand = new DelegateCommand<int?>(index =>
			{
				if (index.HasValue)
				{
					var idx = index.Value;
					if (idx < 0 || idx >= Structures.Count) return;
					if (PrimarySelection != null)
						PrimarySelection.Selected = false;

					var s = Structures[idx];
					s.Selected = true;
					PrimarySelection = s;
				}
			});

			#region Evaluate+Edit Menu

			// The angle and print commands need a primary selection.
			AngleCommand = new DelegateCommand(OnAngleCommand, () => PrimarySelection != null).ObservesProperty(() => PrimarySelection);

			// The d-spacing calculator is offered only for non-molecules, as are the crystal
			// coordination, polyhedral distortion and visible molecules reports below.
			DSpacingCalculatorCommand = new DelegateCommand(OnDSpacingCalculatorCommand, () => PrimarySelection != null && !PrimarySelection.IsMolecule).ObservesProperty(() => PrimarySelection);

			PrintVisibleCoordinatesCommand = new DelegateCommand(OnPrintVisibleCoordinatesCommand, () => PrimarySelection != null).ObservesProperty(() => PrimarySelection);

			PrintVisibleBondsCommand = new DelegateCommand(OnPrintVisibleBondsCommand, () => PrimarySelection != null).ObservesProperty(() => PrimarySelection);

			PrintVisibleAnglesCommand = new DelegateCommand(OnPrintVisibleAnglesCommand, () => PrimarySelection != null).ObservesProperty(() => PrimarySelection);

			PrintDistancesAndAnglesCommand = new DelegateCommand(OnPrintDistancesAndAnglesCommand, () => PrimarySelection != null).ObservesProperty(() => PrimarySelection);

			PrintVisibleCoordinationCommand = new DelegateCommand(OnPrintVisibleCoordinationCommand, () => PrimarySelection != null).ObservesProperty(() => PrimarySelection);

			PrintCrystalCoordinationCommand = new DelegateCommand(OnPrintCrystalCoordinationCommand, () => PrimarySelection != null && !PrimarySelection.IsMolecule).ObservesProperty(() => PrimarySelection);

			PrintPolyhedralDistortionIndicesCommand = new DelegateCommand(OnPrintPolyhedralDistortionIndicesCommand, () => PrimarySelection != null && !PrimarySelection.IsMolecule).ObservesProperty(() => PrimarySelection);

			PrintVisibleMoleculesCommand = new DelegateCommand(OnPrintVisibleMoleculesCommand, () => PrimarySelection != null && !PrimarySelection.IsMolecule).ObservesProperty(() => PrimarySelection);

			// Distances need only a selection; the centroid, line, ring and plane commands below
			// also need selected atoms.
			DistancesCommand = new DelegateCommand(OnDistancesCommand, () => PrimarySelection != null);
			(DistancesCommand as DelegateCommand).ObservesProperty(() => PrimarySelection);

			CentroidCoordinatesCommand = new DelegateCommand(OnCalculateCentroidCommand, () => PrimarySelection != null && GetStructures().HasSelectedAtoms());
			(CentroidCoordinatesCommand as DelegateCommand).ObservesProperty(() => PrimarySelection);

			LineThroughPointsCommand = new DelegateCommand(OnFitLineThroughPointsCommand, () => PrimarySelection != null && GetStructures().HasSelectedAtoms());
			(LineThroughPointsCommand as DelegateCommand).ObservesProperty(() => PrimarySelection);

			RingsThroughAtomCommand = new DelegateCommand(OnRingsThroughAtomCommand, () => PrimarySelection != null && GetStructures().HasSelectedAtoms()).ObservesProperty(() => PrimarySelection);

			PlaneThroughPointsCommand = new DelegateCommand(OnFitPlaneThroughPointsCommand, () => PrimarySelection != null && GetStructures().HasSelectedAtoms());
			(PlaneThroughPointsCommand as DelegateCommand).ObservesProperty(() => PrimarySelection);

			// Distance from a plane needs both selected atoms and at least one visible lattice
			// plane.
			DistanceFromPlaneCommand = new DelegateCommand(OnCalculateDistanceFromPlaneCommand, () => PrimarySelection != null && GetStructures().HasSelectedAtoms() && GetStructures().NumVisibleLatticePlanes() > 0);
			(DistanceFromPlaneCommand as DelegateCommand).ObservesProperty(() => PrimarySelection);

			// The two plane-pair measurements need exactly two visible planes, so three or more
			// disable them.
			DistanceBetweenPlanesCommand = new DelegateCommand(OnCalculateDistanceBetweenPlanesCommand, () => PrimarySelection != null && GetStructures().NumVisibleLatticePlanes() == 2);
			(DistanceBetweenPlanesCommand as DelegateCommand).ObservesProperty(() => PrimarySelection);

			AngleBetweenPlanesCommand = new DelegateCommand(OnCalculateAngleBetweenPlanesCommand, () => PrimarySelection != null && GetStructures().NumVisibleLatticePlanes() == 2);
			(AngleBetweenPlanesCommand as DelegateCommand).ObservesProperty(() => PrimarySelection);

			// Angle between molecules is offered only for non-molecules and needs more than one
			// selected atom in the primary structure.
			AngleBetweenMoleculesCommand = new DelegateCommand(OnCalculateAngleBetweenMoleculesCommand, () => PrimarySelection != null && !PrimarySelection.IsMolecule && PrimarySelection.Structure.NumSelectedAtoms > 1);
			(AngleBetweenMoleculesCommand as DelegateCommand).ObservesProperty(() => PrimarySelection);

			// Vibrational frequencies go through the demo check and are blocked while the primary
			// is relaxing; the next line sets the command's initial header.
			VibrationalFrequenciesCommand = new DelegateCommand(() => VMUtils.CheckCommandDemoVersion(OnVibrationFrequenciesCommand, false), () => PrimarySelection != null && !PrimarySelection.IsRelaxing).ObservesProperty(() => PrimarySelection);
			UpdateVibrationalFrequenciesCommandHeader();

			// Energy works for either kind of structure. Density of states, thermodynamic and
			// physical properties are offered only for non-molecules.
			EnergyCommand = new DelegateCommand(() => VMUtils.CheckCommandDemoVersion(OnEnergyCommand, false), () => PrimarySelection != null).ObservesProperty(() => PrimarySelection);

			DensityOfStatesCommand = new DelegateCommand(() => VMUtils.CheckCommandDemoVersion(OnDensityStateCommand, false), () => PrimarySelection != null && !PrimarySelection.IsMolecule).ObservesProperty(() => PrimarySelection);

			ThermodynamicPropertiesCommand = new DelegateCommand(() => VMUtils.CheckCommandDemoVersion(OnThermodynamicPropertiesCommand, false), () => PrimarySelection != null && !PrimarySelection.IsMolecule).ObservesProperty(() => PrimarySelection);

			PhysicalPropertiesCommand = new DelegateCommand(() => VMUtils.CheckCommandDemoVersion(OnCalculatePhysicalPropertiesCommand, false), () => PrimarySelection != null && !PrimarySelection.IsMolecule).ObservesProperty(() => PrimarySelection);

			// Each diffraction command here goes through the demo check and is offered only for
			// non-molecules.
			PowderDiffractionPatternCommand = new DelegateCommand(() => VMUtils.CheckCommandDemoVersion(OnAddPowderDiffractionPatternCommand, false), () => PrimarySelection != null && !PrimarySelection.IsMolecule).ObservesProperty(() => PrimarySelection);

			ReplacePowderDiffractionPatternCommand = new DelegateCommand(() => VMUtils.CheckCommandDemoVersion(OnReplacePowderDiffractionPatternCommand, false), () => PrimarySelection != null && !PrimarySelection.IsMolecule).ObservesProperty(() => PrimarySelection);

			LivePowderDiffractionPatternCommand = new DelegateCommand(() => VMUtils.CheckCommandDemoVersion(OnLivePowderDiffractionPatternCommand, false), () => PrimarySelection != null && !PrimarySelection.IsMolecule).ObservesProperty(() => PrimarySelection);
			// Live powder mode starts off, and its header text offers to turn it on.
			LivePowderDiffractionMode = false;
			LivePowderDiffractionHeader = "Enable Live Diffraction";

			SingleCrystalDiffractionPatternCommand = new DelegateCommand(() => VMUtils.CheckCommandDemoVersion(OnAddSingleCrystalDiffractionPatternCommand, false), () => PrimarySelection != null && !PrimarySelection.IsMolecule).ObservesProperty(() => PrimarySelection);

			ReplaceSingleCrystalDiffractionPatternCommand = new DelegateCommand(() => VMUtils.CheckCommandDemoVersion(OnReplaceSingleCrystalDiffractionPatternCommand, false), () => PrimarySelection != null && !PrimarySelection.IsMolecule).ObservesProperty(() => PrimarySelection);

			LiveRotationDiffractionPatternCommand = new DelegateCommand(() => VMUtils.CheckCommandDemoVersion(OnLiveRotationDiffractionPatternCommand, false), () => PrimarySelection != null && !PrimarySelection.IsMolecule).ObservesProperty(() => PrimarySelection);
			// The live rotation header comes from a method rather than a literal.
			UpdateLiveRotationHeader();

			LiveSingleCrystalIntensitiesCommand = new DelegateCommand(() => VMUtils.CheckCommandDemoVersion(OnLiveSingleCrystalIntensitiesCommand, false), () => PrimarySelection != null && !PrimarySelection.IsMolecule).ObservesProperty(() => PrimarySelection);
			// Live intensities mode also starts off, with a header text that offers to turn it on.
			LiveSingleCrystalIntensitiesMode = false;
			LiveSingleCrystalIntensitiesHeader = "Enable Live Intensities";

			// Porosity, planar packing factors and cavity finding are offered only for
			// non-molecules and skip the demo check.
			PorosityCommand = new DelegateCommand(OnPorosityCommand, () => PrimarySelection != null && !PrimarySelection.IsMolecule).ObservesProperty(() => PrimarySelection);

			PlanarPackingFactorsCommand = new DelegateCommand(OnPlanarPackingFactorsCommand, () => PrimarySelection != null && !PrimarySelection.IsMolecule).ObservesProperty(() => PrimarySelection);

			FindCavitiesCommand = new DelegateCommand(OnFindCavitiesCommand, () => PrimarySelection != null && !PrimarySelection.IsMolecule).ObservesProperty(() => PrimarySelection);

			// The two volume calculations need a selection among the visible structures filtered
			// from GetStructures(); they are not limited to non-molecules.
			CalculateSpaceFillingVolumeForSelectedMoleculeCommand = new DelegateCommand(OnCalculateSpaceFillingVolumeForSelectedMoleculeCommand, () => PrimarySelection != null && VMUtils.HasSelection(VMUtils.VisibleStructures(GetStructures()))).ObservesProperty(() => PrimarySelection);

			CalculateVanDerWaalsVolumeForSelectedMoleculeCommand = new DelegateCommand(OnCalculateVanDerWaalsVolumeForSelectedMoleculeCommand, () => PrimarySelection != null && VMUtils.HasSelection(VMUtils.VisibleStructures(GetStructures()))).ObservesProperty(() => PrimarySelection);

			// Molecular surface needs the same selection as the volume commands and is also
			// limited to non-molecules.
			MolecularSurfaceCommand = new DelegateCommand(() => VMUtils.CheckCommandDemoVersion(OnMolecularSurfaceCommand, false), () => PrimarySelection != null && !PrimarySelection.IsMolecule && VMUtils.HasSelection(VMUtils.VisibleStructures(GetStructures()))).ObservesProperty(() => PrimarySelection);

			// The filled-space, void-space, density, distance and electron density maps go through
			// the demo check and are offered only for non-molecules.
			FilledSpaceCommand = new DelegateCommand(() => VMUtils.CheckCommandDemoVersion(OnFilledSpaceCommand, false), () => PrimarySelection != null && !PrimarySelection.IsMolecule).ObservesProperty(() => PrimarySelection);

			VoidSpaceCommand = new DelegateCommand(() => VMUtils.CheckCommandDemoVersion(OnVoidSpaceCommand, false), () => PrimarySelection != null && !PrimarySelection.IsMolecule).ObservesProperty(() => PrimarySelection);

			AtomDensityMapCommand = new DelegateCommand(() => VMUtils.CheckCommandDemoVersion(OnAtomDensityMapCommand, false), () => PrimarySelection != null && !PrimarySelection.IsMolecule).ObservesProperty(() => PrimarySelection);

			DistanceMapCommand = new DelegateCommand(() => VMUtils.CheckCommandDemoVersion(OnDistanceMapCommand, false), () => PrimarySelection != null && !PrimarySelection.IsMolecule).ObservesProperty(() => PrimarySelection);

			ElectronDensityMapCommand = new DelegateCommand(() => VMUtils.CheckCommandDemoVersion(OnElectronDensityMapCommand, false), () => PrimarySelection != null && !PrimarySelection.IsMolecule).ObservesProperty(() => PrimarySelection);

			// Icon view is a plain toggle with no predicate.
			IconViewCommand = new DelegateCommand(() => IconView = !IconView);

			#endregion

			#region Organize Structures

			// Lock is enabled when any selected structure is unlocked, and Unlock when any
			// selected structure is locked. With a mixed selection both are enabled. Both commands
			// share OnLockCommand and pass it true or false.
			LockCommand = new DelegateCommand(() => OnLockCommand(true),
				() => SelectedStructures().Any(s => s.IsLocked == false))
				.ObservesProperty(() => PrimarySelection);

			UnlockCommand = new DelegateCommand(() => OnLockCommand(false),
				() => SelectedStructures().Any(s => s.IsLocked))
				.ObservesProperty(() => PrimarySelection);

			// Clearing, deleting and duplicating need at least one selected structure; inverting
			// the selection is always enabled.
			ClearSelectionCommand = new DelegateCommand(OnClearSelectionCommand, () => SelectedStructures().Any()).ObservesProperty(() => PrimarySelection);

			InvertSelectionCommand = new DelegateCommand(OnInvertSelectionCommand);

			DeleteStructuresCommand = new DelegateCommand(OnDeleteStructuresCommand, () => SelectedStructures().Any()).ObservesProperty(() => PrimarySelection);

			// Deleting hidden structures needs at least one item from NotSelectedStructures().
			DeleteHiddenStructuresCommand = new DelegateCommand(OnDeleteHiddenStructuresCommand, () => NotSelectedStructures().Any()).ObservesProperty(() => PrimarySelection);

			DuplicateStructuresCommand = new DelegateCommand(OnDuplicateStructuresCommand, () => SelectedStructures().Any()).ObservesProperty(() => PrimarySelection);

			// Merging structures needs at least two selected.
			MergeSelectionStructuresCommand = new DelegateCommand(OnMergeStructuresCommand, () => SelectedStructures().Count() > 1).ObservesProperty(() => PrimarySelection);

			// Each sort command passes its bool? parameter to the sort method. The predicate
			// ignores the parameter and needs only a non-empty Structures.
			SortStructuresByTitleCommand = new DelegateCommand<bool?>(SortByTitle, _ => Structures.Any()).ObservesProperty(() => PrimarySelection);

			SortStructuresByVisibilityCommand = new DelegateCommand<bool?>(SortByVisibility, _ => Structures.Any()).ObservesProperty(() => PrimarySelection);

			SortStructuresByKindCommand = new DelegateCommand<bool?>(SortByKind, _ => Structures.Any()).ObservesProperty(() => PrimarySelection);

			// Exporting structures is always enabled.
			ExportStructuresCommand = new DelegateCommand(OnExportStructuresCommand);

			#endregion

			#region Window Menu

			// Toggles between Maximized and Normal; a minimized window goes to Maximized because
			// only Maximized maps to Normal. The predicate always returns true, but each
			// CanExecute query also refreshes MaximizeCommandHeader to "Restore" or "Maximize".
			MaximizeCommand = new DelegateCommand(() => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized,
				() => { MaximizeCommandHeader = WindowState == WindowState.Maximized ? "Restore" : "Maximize"; return true; });

			// Minimize, tile, stack and plot size are always enabled.
			MinimizeCommand = new DelegateCommand(() => WindowState = WindowState.Minimized);

			TileWindowsCommand = new DelegateCommand(OnTileCommand);

			StackWindowsCommand = new DelegateCommand(OnStackCommand);

			PlotSizeCommand = new DelegateCommand(OnPlotSizeCommand);

			#endregion

			// Deleting the selection needs a primary and a selection among GetStructures().
			DeleteSelectionCommand = new DelegateCommand(OnDeleteSelectionCommand, () => PrimarySelection != null && GetStructures().HasSelection()).ObservesProperty(() => PrimarySelection);

			// Used by alternate gesture for collapse/expand of disclosure groups
			ExpandGroupsCommand = new DelegateCommand(OnExpandGroupsCommand);
			CollapseGroupsCommand = new DelegateCommand(OnCollapseGroupsCommand);

			// Flips AutoCloseDisclosureGroups, then loads the preferences. It writes the new value
			// both to the loaded UserPreferences object and through UpdateUserPreference under the
			// key "AutoCloseInspectorGroups".
			AutoCloseGroupsCommand = new DelegateCommand(() =>
			{
				AutoCloseDisclosureGroups = !AutoCloseDisclosureGroups;
				var pref = CMUtils.Preferences<AlreDor.Model.CMPreferences>.Load();
				pref.UserPreferences.AutoCloseInspectorGroups = AutoCloseDisclosureGroups;
				pref.UpdateUserPreference("AutoCloseInspectorGroups", AutoCloseDisclosureGroups);
			});

			// These only apply to User preferences (Load) - just save/restore individual properties, not the 
			// DefaultInspectors collection.
			SaveDefaultsCommand = new DelegateCommand(OnSaveDefaultsCommand);
			// The preference commands have no predicate and are always enabled.
			SyncSettingsCommand = new DelegateCommand(OnSyncSettingsCommand);
			LoadDefaultsCommand = new DelegateCommand(OnLoadDefaultsCommand);
			ResetDefaultsCommand = new DelegateCommand(OnResetDefaultsCommand);

			#region -- Context menu

			// These apply to atoms belonging to the primary selection
			MakeAtomsVerticalCommand = new DelegateCommand(OnMakeSelectedAtomsVerticalCommand, () => PrimarySelection != null && GetStructures().HasSelectedAtoms() && GetStructures().NumSelectedAtoms() > 1).ObservesProperty(() => PrimarySelection);

			// The bond commands here need exactly one selected bond; the atom versions need more
			// than one selected atom.
			MakeBondVerticalCommand = new DelegateCommand(OnMakeSelectedBondVerticalCommand, () => PrimarySelection != null && GetStructures().NumSelectedBonds() == 1).ObservesProperty(() => PrimarySelection);

			ViewAlongAtomsCommand = new DelegateCommand(OnViewAlongSelectedAtomsCommand, () => PrimarySelection != null && GetStructures().HasSelectedAtoms() && GetStructures().NumSelectedAtoms() > 1).ObservesProperty(() => PrimarySelection);

			ViewAlongBondCommand = new DelegateCommand(OnViewAlongSelectedBondCommand, () => PrimarySelection != null && GetStructures().NumSelectedBonds() == 1).ObservesProperty(() => PrimarySelection);

			#endregion

			// The Command executed by the double-sided arrow buttons in the Inspector window title bar
			CloseSelectionInspectorCommand = new DelegateCommand(() => { SelectionInspector = null; GraphView.ScaleBar.IsSelected = false; GraphView.Legend.IsSelected = false; });

			// The keywords panel is a plain toggle with no predicate.
			KeywordsCommand = new DelegateCommand(() => KeywordsVisible = !KeywordsVisible);
		}
		#endregion
	}
}
