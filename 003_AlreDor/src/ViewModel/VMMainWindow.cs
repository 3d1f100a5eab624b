/*
 * Holds the state behind the main window's view model: the command objects and menu header strings
 * that its menus and toolbars bind to, window and panel layout values, inspector panel view
 * models, shared service and event references, and the threads, timer, pipe servers and dispatcher
 * operation kept for background and deferred work. Most fields start at their type's default,
 * which is null for references and false or zero for values. Where a field has an explicit
 * starting value, its comment says why it matters. Fields marked DebuggerBrowsable Never are
 * hidden from the debugger's variable windows, and the unmarked ones stay visible.
 * OnPropertyChanged raises PropertyChanged with one property name so that WPF bindings re-read
 * that property.
 */
using MelteVan;
using AlreDor.Model;
using CMDragDrop.Wpf;
using CMUtils;
using Prism.Events;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Pipes;
using System.Media;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Size = System.Windows.Size;

namespace AlreDor.ViewModel
{
	public partial class VMMainWindow : DefaultDropHandler, INotifyPropertyChanged
	{
		//------------- Live Rotator
		private AutoResetEvent LiveRotationEvent = null;
		/// <summary>
		/// AutoResetEvent lets one waiting thread through per Set and then resets itself, so a loop
		/// that calls WaitOne runs one pass per signal. A Set on an event that is already signalled
		/// has no extra effect, so two Set calls before the next wait still give only one pass. The
		/// event and this thread both start null and must be created before anything waits on or
		/// signals them.
		/// </summary>
		private Thread LiveRotationThread = null;
		/// <summary>
		/// NamedPipeServerStream owns an operating system pipe handle and implements IDisposable,
		/// so each server has to be disposed by the code that creates it. WaitForConnection blocks
		/// the calling thread until a client connects, so calling it on the UI thread would freeze
		/// the window until then.
		/// </summary>
		private NamedPipeServerStream LiveRotationPipeServer;
		/// <summary>
		/// Each NamedPipeServerStream instance carries one client connection at a time, so with two
		/// server fields two clients can be connected at once.
		/// </summary>
		private NamedPipeServerStream LiveRotationSCPipeServer;

		//---------------------------------------------------------------------------
		//   Products
		//---------------------------------------------------------------------------
		Guid ProductGuid = Guid.Empty;

		//---------------------------------------------------------------------------
		//   Preferences
		//---------------------------------------------------------------------------
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private Preferences<CMPreferences> preferences;

		//---------------------------------------------------------------------------
		//   Structure View Models
		//---------------------------------------------------------------------------
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ObservableCollection<VMStructure> structures;

		//---------------------------------------------------------------------------
		//   Global Setting classes
		//---------------------------------------------------------------------------
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private VMMainGraphView graph;
		/// <summary>
		/// A lone structure view model reference, separate from the structures collection above.
		/// Assigning it does not add to or remove from that collection, and changes to the
		/// collection do not update it.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private VMStructure structure;

		// Toolbar
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private CMToolbar toolbar;

		/// <summary>
		/// These four toolbar item fields carry no DebuggerBrowsable attribute, like the live
		/// rotation fields above and the service and event fields below. They therefore stay
		/// visible in the debugger's locals and watch windows, while the marked fields do not.
		/// </summary>
		private CMToolbarClusterItem ToolbarClusterItem;
		private CMToolbarRangeItem ToolbarRangeItem;
		private CMToolbarRotatorItem ToolbarRotatorItem;
		private CMToolbarViewDirectionItem ToolbarViewDirectionItem;

		/// <summary>
		/// The explicit false is the default that any bool field gets, so the initializer changes
		/// nothing. canShowPreferences, flag01 and flag02 below start false the same way.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool isDownloadPending = false;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool canShowPreferences;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool flag01;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool flag02;

		//------------------------------------------------------------------------
		//    MRU
		//------------------------------------------------------------------------
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private IList<VMRecentFile> recentFilesList;
		/// <summary>
		/// Starts false, and recentFilesList above starts null. Until the list is first assigned,
		/// any code that reads it has to check for null rather than treat it as empty.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool recentFilesInted;

		//---------------------------------------------------------------------------
		//   Commands
		//---------------------------------------------------------------------------
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand openEmptyWindowCommand;
		/// <summary>
		/// Every ICommand field in this block starts null until a command object is assigned. A WPF
		/// control bound to a command asks CanExecute whether it is enabled, calls Execute when
		/// used, and asks CanExecute again whenever the command raises CanExecuteChanged.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand newWindowWithStructureCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand openFileCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand loadFileNewWindowCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand loadFileCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand clearRecentFilesCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand takeSnapshotCommand;
		/// <summary>
		/// String fields ending in Header sit beside the command they name and start null. A menu
		/// item whose Header is bound to one shows no text until a value is assigned and the
		/// property change is raised.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private string takeSnapshotCommandHeader;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand saveCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand saveAsCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private string saveCommandHeader;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand editStructureCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand newCrystalCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand newMoleculeCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand newEmptyMoleculeCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand showSymmetryExplorerCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand showRelaxationEnergyGraphCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand sidebarCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand inspectorCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand logCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand layoutCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand utilitiesCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand utilitiesToolbarCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand structuresLibraryCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand galleryCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand infoCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand structureCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand selectionCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand gridCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand rulerCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand legendCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand scaleBarCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand clusterCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand tidyCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand annotationCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand zoomInCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand zoomOutCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand autoScaleCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand autoCentreCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand autoCentreBoundingBoxCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand moveStructuresCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand relaxStructureToolbarCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand memoryCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand deleteSelectionCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand closeCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand copyGraphicsCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand keywordsCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand preferencesCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand selectAllCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand deselectAllCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand selectAllAtomsCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand invertAtomSelectionCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand selectAllBondsCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand selectAllVectorsCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand selectAllAnnotationsCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand findAtomCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand editDefaultColoursCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand editDefaultRadiiCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand applyColoursToAllStructuresCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand applyDefaultColoursToAllStructuresCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand applyRadiiToAllStructuresCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand applyDefaultRadiiToAllStructuresCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand toolstripCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand modelCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand addTitleCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand addAllTitlesCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand changeBackgroundCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand unitCellCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand axesCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand depthFadingCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand stereoCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand stereoModeCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand perspectiveCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand surfaceCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand labelCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private string labelCommandHeader;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand showCloseContactsCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand setViewDirectionCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand viewAlongSelectionCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand viewLatticePlaneHorizontallyCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand viewPerpendicularToSelectionCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand setViewDirectionACommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand setViewDirectionBCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand setViewDirectionCCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand setViewDirectionMinusACommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand setViewDirectionMinusBCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand setViewDirectionMinusCCommand;
		/// <summary>
		/// Header strings exist for the A, B and C directions only; the three minus-direction
		/// commands above have no header field beside them.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private string setViewDirectionACommandHeader;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private string setViewDirectionBCommandHeader;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private string setViewDirectionCCommandHeader;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand setRotationAngleCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand setScaleCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand centreOnSelectionCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand spinCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand adjustSpinCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand animateCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand playbackControlsCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand synchronizeCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand interpolateStructuresCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand setRangeCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand sphericalClusterCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand hideStrandedAtomsCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand showAsymmetricUnitCommand;
		/// <summary>
		/// From here on, the command fields use a leading underscore and a capital letter rather
		/// than camel case. Only the naming changes; the type and the null default stay the same.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand _ShowAtomsInRangeCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand _HideMinimallyBondedAtomsCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand _TrimRangeToSelectionCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand _AutoRangeCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand _ShowRepairedCellCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand _RepairEdgesCommand;
		/// <summary>
		/// Four header strings for the spin, animate, view-along-selection and
		/// view-perpendicular-to-selection commands; like every header field, they start null.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private string _SpinCommandHeader;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private string _AnimateCommandHeader;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private string _ViewAlongSelectionCommandHeader;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private string _ViewPerpendicularToSelectionCommandHeader;
		/// <summary>
		/// These four bools start false. By name, each matches one of the four toolbar item fields
		/// near the top (view direction, range, cluster and rotator), but nothing in these
		/// declarations links them.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool _ShowViewDirection;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool _ShowRange;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool _ShowCluster;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool _ShowRotator;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand _ShowMolecularCellCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand _ShowMolecularUnitCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand _HideMolecularFragmentsCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand _RepairMolecularFragmentsCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand _ColourByMoleculeCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand _AddMolecularCentroidsCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand _SilicateFrameworkCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand _DetachSelectionCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand _MergeSelectionCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand _DuplicateSelectionCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand _BendSelectionCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand _AddCentroidAtomCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand _ToggleAtomLabelsForSelectionCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private string _ToggleAtomLabelsForSelectionCommandHeader;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand _RingCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand _LabelsToTextboxesCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand _MoveOriginCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand _SupercellCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand _SubcellCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand _SurfaceCellCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand _MakeMirrorImageCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand _TransformCellCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand _SliceCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand _MakeSlabCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand _InsertSpaceCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand _AutoGenerateBondsCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand _AutoGenerateHydrogenBondsCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand _DiscardSymmetryCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand _VisualizeDisorderedSitesCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand _CrystalToMoleculeCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand _MoleculeToCrystalCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand _ResetMolecularCoordinatesCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand _RelaxStructureCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private string _RelaxStructureCommandHeader;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand _RelaxAllStructuresCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand _RelaxSlabCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand _SimulateTemperatureAndPressureCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand _AddHydrogensCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private string _AddHydrogensCommandHeader;
		/// <summary>
		/// _SelectIndexStructureCommand sits with the first, last, next and previous commands.
		/// ICommand.Execute and CanExecute each take one object parameter, which is the only way a
		/// value such as an index can travel through a command binding, for example as a
		/// CommandParameter.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand _SelectFirstStructureCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand _SelectLastStructureCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand _SelectNextStructureCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand _SelectPreviousStructureCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand _SelectIndexStructureCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand _AngleCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand _DSpacingCalculatorCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand _PrintVisibleCoordinatesCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand _PrintVisibleBondsCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand _PrintVisibleAnglesCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand _PrintDistancesAndAnglesCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand _PrintVisibleCoordinationCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand _PrintCrystalCoordinationCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand _PrintPolyhedralDistortionIndicesCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand _PrintVisibleMoleculesCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand _DistancesCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand _CentroidCoordinatesCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand _RingsThroughAtomCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand _LineThroughPointsCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand _PlaneThroughPointsCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand _DistanceFromPlaneCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand _DistanceBetweenPlanesCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand _AngleBetweenPlanesCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand _AngleBetweenMoleculesCommand;
		/// <summary>
		/// From porosityCommand onward, the fields go back to camel case; they are still ICommand
		/// fields that start null.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand porosityCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand planarPackingFactorsCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand polyhedralDistorsionIndicesCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand calculateSpaceFillingVolumeForSelectedMoleculeCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand calculateVanDerWaalsVolumeForSelectedMoleculeCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand molecularSurfaceCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand filledSpaceCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand voidSpaceCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand atomDensityMapCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand distanceMapCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand electronDensityMapCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand findCavitiesCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand vibrationalFrequenciesCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private string vibrationalFrequenciesCommandHeader;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand energyCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand densityOfStatesCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand thermodynamicPropertiesCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand physicalPropertiesCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand powderDiffractionPatternCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand replacePowderDiffractionPatternCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand livePowderDiffractionPatternCommand;
		/// <summary>
		/// Each live diffraction feature keeps a bool mode and a header string beside its command.
		/// Both modes start false, and liveRotationHeader has no matching bool.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool livePowderDiffractionMode;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private string livePowderDiffractionHeader;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand singleCrystalDiffractionPatternCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand replaceSingleCrystalDiffractionPatternCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand liveRotationDiffractionPatternCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private string liveRotationHeader;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand liveSingleCrystalIntensitiesCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool liveSingleCrystalIntensitiesMode;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private string liveSingleCrystalIntensitiesHeader;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand exportGraphicsCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand exportRotationMovieCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand exportAnimationMovieCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand exportColladaCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand exportSTLCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand exportCoordinatesCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand exportVisibleCoordinationCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand exportCrystalCoordinationCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand exportDistancesAndAnglesCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand exportHTMLCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand exportCASTEPCellCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand exportChem3DCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand exportCIFCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand exportCMTXCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand exportDLPOLYCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand exportDMol3Command;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand exportPDBMoleculeCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand exportPDBCrystalCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand exportRMCCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand exportVASPCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand exportXYZCurrentCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand exportXYZVisibleCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand exportXYZAllCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand iconViewCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand lockCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand unlockCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand clearSelectionCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand invertSelectionCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand deleteStructuresCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand deleteOthersStructuresCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand deleteHiddenStructuresCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand duplicateStructuresCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand mergeSelectionStructuresCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand sortStructuresByTitleCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand sortStructuresByVisibilityCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand sortStructuresByKindCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand exportStructuresCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand expandGroupsCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand collapseGroupsCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand autoCloseGroupsCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand saveDefaultsCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand syncSettingsCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand loadDefaultsCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand resetDefaultsCommand;
		/// <summary>
		/// Among the window commands, only maximize has a header string; minimize, tile and stack
		/// have none.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand maximizeCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private string maximizeCommandHeader;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand minimizeCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand tileWindowsCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand stackWindowsCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand plotSizeCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand viewAlongBondCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand makeBondVerticalCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand viewAlongAtomsCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand makeAtomsVerticalCommand;
		/// <summary>
		/// saved and saveAs start false, and the three document strings start null. Code that
		/// builds a window title or a file path from them has to handle null until a load or save
		/// assigns them.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool saved;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool saveAs;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private string documentName;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private string documentTitle;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private string documentPath;

		//---------------------------------------------------------------------------
		//   Window layout
		//---------------------------------------------------------------------------
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private double left;
		/// <summary>
		/// Window position and size start at 0.0 until assigned. If bound unchanged, a MinWidth or
		/// MinHeight of 0 sets no lower limit in WPF.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private double top;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private double width;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private double height;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private double minWidth;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private double minHeight;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private double borderWidth;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private double borderHeight;
		/// <summary>
		/// GridLength is a struct, so logHeight and structuresListWidth are never null. They start
		/// as default(GridLength), whose unit type is Auto rather than a pixel or star size.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private GridLength logHeight;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private GridLength structuresListWidth;
		/// <summary>
		/// Size resolves to System.Windows.Size through the alias in the using list. As a struct it
		/// starts at 0 by 0, which is not Size.Empty; Size.Empty reports IsEmpty as true and has
		/// negative infinity for its width and height.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private Size middleViewSize;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private double logRelativeHeight;
		/// <summary>
		/// WindowState's first member, Normal, has the value 0, so this field starts as Normal
		/// rather than Minimized or Maximized.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private WindowState windowState;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool iconView;
		/// <summary>
		/// Apart from toolstripVisible, each bool in this layout block starts false, so anything
		/// bound to them starts out hidden or off until a value is set.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool sidebarVisible;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool inspectorVisible;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool logVisible;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool gridVisible;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool rulerVisible;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool legendVisible;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool scaleBarVisible;
		// Starts true, as the tool strip starts shown, so a false loaded from the preferences reaches it.
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool toolstripVisible = true;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool utilitiesVisible;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool useVerticalLayout;
		/// <summary>
		/// Starts null, so calling an instance method such as Contains or ToLower on it throws
		/// NullReferenceException until a string is assigned. string.IsNullOrEmpty covers both the
		/// unset case and a cleared value.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private string logSearchText;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool infoInspectorVisible;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool structureInspectorVisible;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool atomsInspectorVisible;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool bondsInspectorVisible;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool volumeInspectorVisible;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool planesInspectorVisible;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool extrasInspectorVisible;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool modelInspectorVisible;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool renderInspectorVisible;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool selectionInspectorVisible;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool cacheSidebarVisible;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool cacheInspectorVisible;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool keywordsVisible;
		/// <summary>
		/// Typed as object, so any value can be assigned and what it holds is known only at run
		/// time. Code that needs a specific member must type-test or cast it first.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private object selectionInspector;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private ICommand closeSelectionInspectorCommand;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool autoRotate;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool showSpinPopup;

		//---------------------------------------------------------------------------
		//   Inspector panel view models
		//---------------------------------------------------------------------------
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private VMDepthFading depthFadingVM;
		/// <summary>
		/// Each inspector panel view model field starts null, and all except viewDirectionVM are
		/// declared with their own concrete type.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private VMBackground backgroundVM;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private VMSelection selectionVM;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private VMLighting lightingVM;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private VMReflectance reflectanceVM;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private VMPerspective perspectiveVM;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private VMStereo stereoVM;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private VMAxes axesVM;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private VMSurface surfaceVM;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private VMLabels labelsVM;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private VMUnitCell unitCellVM;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private VMRadii radiiVM;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private VMPolyhedral polyhedralVM;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private VMLatticePlanes latticePlanesVM;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private VMVolumetricData volumetricDataVM;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private VMLine lineVM;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private VMRange rangeVM;
		/// <summary>
		/// Declared as the base VMInspectorPanelBase rather than a concrete class, so only the base
		/// members are reachable through it without a cast.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private VMInspectorPanelBase viewDirectionVM;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private VMRotator rotatorVM;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private VMCluster clusterVM;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private VMSpin spinVM;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private VMAnnotation annotationVM;

		/// <summary>
		/// Static, so one list is shared by every VMMainWindow instance and outlives them all.
		/// List&lt;T&gt; does not synchronise access, so concurrent writers, or a writer alongside
		/// readers, need their own locking.
		/// </summary>
		private static List<CMAtomicScatteringFactor> ScatteringFactors;

		//---------------------------------------------------------------------------
		//   MRU
		//---------------------------------------------------------------------------
		private SmartRecentFilesManager RecentFilesManager = new SmartRecentFilesManager();

		/// <summary>
		/// Two toolbar items of different toolbar item classes, one contextual and one two-state.
		/// Members specific to either class are reachable only through the field of that type.
		/// </summary>
		private CMToolbarContextualItem ViewToolbarItem;
		private CMToolbarTwoStatesItem UtilitiesToolbarItem;

		//---------------------------------------------------------------------------
		//   Events
		//---------------------------------------------------------------------------
		private IEventAggregator EventAggregator;
		/// <summary>
		/// The service fields are typed by interfaces in AlreDor.Services, written with the full
		/// namespace because the using list does not import it. Each starts null until an
		/// implementation is assigned.
		/// </summary>
		private AlreDor.Services.INavigationService NavigationService;
		private AlreDor.Services.IDisplayMessage DisplayMessage;
		/// <summary>
		/// Despite its name, this field's declared type is the progress bar service interface, so
		/// only that interface's members can be called through it.
		/// </summary>
		private AlreDor.Services.IProgressBarService MessageSender;
		/// <summary>
		/// These four hold Prism event objects. An IEventAggregator's GetEvent returns the same
		/// instance for the same event type, so a field filled from EventAggregator refers to the
		/// very event that other publishers and subscribers of that type use.
		/// </summary>
		private LegendEvent LegendEvent;
		private ActiveSelectionEvent ActiveSelectionEvent;
		private AtomChangeEvent AtomChangeEvent;
		private AtomHighlightEvent AtomHighlightEvent;

		//--------------------- General tab
		private List<VMInspectorPanelBase> InspectorViewModels;
		/// <summary>
		/// Both tab names start null. Comparing one with == against a name returns false without
		/// throwing while it is null, but calling an instance method on either throws.
		/// </summary>
		private string SelectedInspectorTab;
		private string LastTabBeforeSelection;

		//---------------------------------------------------------------------------
		//   Rendering
		//---------------------------------------------------------------------------

		/// <summary>
		/// Timer for structure preview.
		/// </summary>
		private System.Timers.Timer StructurePreviewsTimer = null;

		/// <summary>
		/// Retains a task to be executed on the UI thread at a later time, if need be.
		/// </summary>
		private DispatcherOperation PreviewTask = null;

		/// <summary>
		/// A Thread object can be started only once; starting it again throws ThreadStateException.
		/// Running the work again therefore needs a new Thread object in this field.
		/// </summary>
		private Thread PreviewsThread = null;

		private bool IsSynchronizing;
		/// <summary>
		/// SoundPlayer loads its sound on the first Play unless Load or LoadAsync has already run.
		/// It implements IDisposable through Component, so the player in this field has to be
		/// disposed by whoever creates it.
		/// </summary>
		private SoundPlayer SnapshotSoundPlayer;

		/// <summary>
		/// Keys are strings compared ordinally and case-sensitively by default, so group names must
		/// match exactly. The indexer throws KeyNotFoundException for a missing group, while
		/// TryGetValue returns false instead.
		/// </summary>
		private Dictionary<string, List<VMInspectorPanelBase>> ViewModelsByInspectorGroup;

		private bool IsPlotting;
		/// <summary>
		/// The f suffix makes the literal a float, which is then widened to double. The stored
		/// value is therefore the float closest to 0.01, about 0.0099999998, not the double 0.01,
		/// and as a const that value is copied into every expression that uses it.
		/// </summary>
		private const double ZoomInFactor = 0.01f;
		private bool Updating;
		/// <summary>
		/// -1 lies outside every zero-based index, so until it is first set it matches no
		/// structure's position. A List&lt;T&gt; indexer throws ArgumentOutOfRangeException for -1,
		/// so code that indexes with this value has to test for -1 first.
		/// </summary>
		int LastSynchronizingStructure = -1;
		/// <summary>
		/// Stored as int while width and height above are double, so a double copied here needs an
		/// explicit cast. That cast truncates toward zero: 799.7 becomes 799 and -0.5 becomes 0.
		/// </summary>
		private int ViewportWidthBackup;
		private int ViewportHeightBackup;

		/// <summary>
		/// PropertyChanged event 
		/// </summary>
		[field: NonSerialized]
		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Raises PropertyChanged for one property. Each setter has to pass the exact property
		/// name, because WPF bindings listen for that name; nameof keeps the name correct through
		/// renames. Passing null tells listeners that all properties changed.
		/// </summary>
		protected void OnPropertyChanged(string propertyName)
		{
			// The null-conditional call reads the delegate once, so with no subscribers nothing
			// happens. A handler removed on another thread between the check and the call cannot
			// cause a NullReferenceException. Handlers run synchronously on the calling thread, in
			// subscription order.
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}
	}
}
