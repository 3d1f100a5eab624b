/*
 * Exposes the main window view model's commands, header strings and two mode flags as bindable
 * properties, covering analysis, diffraction, export, structure-list, group, defaults and window
 * actions. Every member has the same shape. The getter returns a backing field. The setter does
 * nothing when the incoming value equals the stored one; otherwise it stores the value and then
 * passes the property's own name to OnPropertyChanged. All setters except the two bool mode flags
 * are private, so only code inside VMMainWindow can replace commands or header text. The
 * drag-and-drop namespace is imported for the DefaultDropHandler base class named in the
 * declaration.
 */
using CMDragDrop.Wpf;
using System.ComponentModel;
using System.Windows.Input;

namespace AlreDor.ViewModel
{
    public partial class VMMainWindow : DefaultDropHandler, INotifyPropertyChanged
    {
        /// <summary>
        /// The static object.Equals used here returns true when both values are null or are the
        /// same reference, and otherwise defers to the instance's own Equals. For ordinary command
        /// objects that means reference identity. Assigning the same instance twice raises no
        /// notification, but assigning a new instance wrapping the same handler still does.
        /// </summary>
        public ICommand PorosityCommand { get => porosityCommand; private set { if (Equals(porosityCommand, value)) return; porosityCommand = value; OnPropertyChanged(nameof(PorosityCommand)); } }
        /// <summary>
        /// Going from a command instance to null does notify, because Equals(instance, null) is
        /// false. Going from null to null does not. Bindings are then told the property now holds
        /// null.
        /// </summary>
        public ICommand PlanarPackingFactorsCommand { get => planarPackingFactorsCommand; private set { if (Equals(planarPackingFactorsCommand, value)) return; planarPackingFactorsCommand = value; OnPropertyChanged(nameof(PlanarPackingFactorsCommand)); } }
        public ICommand PolyhedralDistorsionIndicesCommand { get => polyhedralDistorsionIndicesCommand; private set { if (Equals(polyhedralDistorsionIndicesCommand, value)) return; polyhedralDistorsionIndicesCommand = value; OnPropertyChanged(nameof(PolyhedralDistorsionIndicesCommand)); } }
        /// <summary>
        /// nameof yields the bare property name at compile time, here
        /// "CalculateSpaceFillingVolumeForSelectedMoleculeCommand". Renaming the property therefore
        /// renames the notification too, whereas a hand-typed string could drift and leave bound
        /// items stale.
        /// </summary>
        public ICommand CalculateSpaceFillingVolumeForSelectedMoleculeCommand { get => calculateSpaceFillingVolumeForSelectedMoleculeCommand; private set { if (Equals(calculateSpaceFillingVolumeForSelectedMoleculeCommand, value)) return; calculateSpaceFillingVolumeForSelectedMoleculeCommand = value; OnPropertyChanged(nameof(CalculateSpaceFillingVolumeForSelectedMoleculeCommand)); } }
        public ICommand CalculateVanDerWaalsVolumeForSelectedMoleculeCommand { get => calculateVanDerWaalsVolumeForSelectedMoleculeCommand; private set { if (Equals(calculateVanDerWaalsVolumeForSelectedMoleculeCommand, value)) return; calculateVanDerWaalsVolumeForSelectedMoleculeCommand = value; OnPropertyChanged(nameof(CalculateVanDerWaalsVolumeForSelectedMoleculeCommand)); } }
        public ICommand MolecularSurfaceCommand { get => molecularSurfaceCommand; private set { if (Equals(molecularSurfaceCommand, value)) return; molecularSurfaceCommand = value; OnPropertyChanged(nameof(MolecularSurfaceCommand)); } }
        public ICommand FilledSpaceCommand { get => filledSpaceCommand; private set { if (Equals(filledSpaceCommand, value)) return; filledSpaceCommand = value; OnPropertyChanged(nameof(FilledSpaceCommand)); } }
        public ICommand VoidSpaceCommand { get => voidSpaceCommand; private set { if (Equals(voidSpaceCommand, value)) return; voidSpaceCommand = value; OnPropertyChanged(nameof(VoidSpaceCommand)); } }
        public ICommand AtomDensityMapCommand { get => atomDensityMapCommand; private set { if (Equals(atomDensityMapCommand, value)) return; atomDensityMapCommand = value; OnPropertyChanged(nameof(AtomDensityMapCommand)); } }
        public ICommand DistanceMapCommand { get => distanceMapCommand; private set { if (Equals(distanceMapCommand, value)) return; distanceMapCommand = value; OnPropertyChanged(nameof(DistanceMapCommand)); } }
        public ICommand ElectronDensityMapCommand { get => electronDensityMapCommand; private set { if (Equals(electronDensityMapCommand, value)) return; electronDensityMapCommand = value; OnPropertyChanged(nameof(ElectronDensityMapCommand)); } }
        public ICommand FindCavitiesCommand { get => findCavitiesCommand; private set { if (Equals(findCavitiesCommand, value)) return; findCavitiesCommand = value; OnPropertyChanged(nameof(FindCavitiesCommand)); } }
        /// <summary>
        /// The command and its header are separate properties with separate fields and separate
        /// notifications. Code that changes both must set each one; setting only the command leaves
        /// the previous header text in place.
        /// </summary>
        public ICommand VibrationalFrequenciesCommand { get => vibrationalFrequenciesCommand; private set { if (Equals(vibrationalFrequenciesCommand, value)) return; vibrationalFrequenciesCommand = value; OnPropertyChanged(nameof(VibrationalFrequenciesCommand)); } }
        /// <summary>
        /// Header strings are compared by value, since the static Equals dispatches to
        /// string.Equals. Replacing the text with an equal but separately built string raises
        /// nothing, so only real text changes reach the bound header.
        /// </summary>
        public string VibrationalFrequenciesCommandHeader { get => vibrationalFrequenciesCommandHeader; private set { if (Equals(vibrationalFrequenciesCommandHeader, value)) return; vibrationalFrequenciesCommandHeader = value; OnPropertyChanged(nameof(VibrationalFrequenciesCommandHeader)); } }
        public ICommand EnergyCommand { get => energyCommand; private set { if (Equals(energyCommand, value)) return; energyCommand = value; OnPropertyChanged(nameof(EnergyCommand)); } }
        public ICommand DensityOfStatesCommand { get => densityOfStatesCommand; private set { if (Equals(densityOfStatesCommand, value)) return; densityOfStatesCommand = value; OnPropertyChanged(nameof(DensityOfStatesCommand)); } }
        public ICommand ThermodynamicPropertiesCommand { get => thermodynamicPropertiesCommand; private set { if (Equals(thermodynamicPropertiesCommand, value)) return; thermodynamicPropertiesCommand = value; OnPropertyChanged(nameof(ThermodynamicPropertiesCommand)); } }
        /// <summary>
        /// A getter returns its stored field as-is, null included, until the class assigns a value.
        /// A binding evaluated before that assignment sees null.
        /// </summary>
        public ICommand PhysicalPropertiesCommand { get => physicalPropertiesCommand; private set { if (Equals(physicalPropertiesCommand, value)) return; physicalPropertiesCommand = value; OnPropertyChanged(nameof(PhysicalPropertiesCommand)); } }

        /// <summary>
        /// Each live diffraction feature below is split into a command and a header string, and two
        /// of them also have a bool mode flag. Every one of these notifies independently of the
        /// others.
        /// </summary>
        public ICommand PowderDiffractionPatternCommand { get => powderDiffractionPatternCommand; private set { if (Equals(powderDiffractionPatternCommand, value)) return; powderDiffractionPatternCommand = value; OnPropertyChanged(nameof(PowderDiffractionPatternCommand)); } }
        public ICommand ReplacePowderDiffractionPatternCommand { get => replacePowderDiffractionPatternCommand; private set { if (Equals(replacePowderDiffractionPatternCommand, value)) return; replacePowderDiffractionPatternCommand = value; OnPropertyChanged(nameof(ReplacePowderDiffractionPatternCommand)); } }
        public ICommand LivePowderDiffractionPatternCommand { get => livePowderDiffractionPatternCommand; private set { if (Equals(livePowderDiffractionPatternCommand, value)) return; livePowderDiffractionPatternCommand = value; OnPropertyChanged(nameof(LivePowderDiffractionPatternCommand)); } }
        /// <summary>
        /// Unlike the command properties, this flag has a public setter and compares with == on
        /// bool, so any caller, including a view binding, can switch it. Writing the current value
        /// again, such as true over true, raises no notification.
        /// </summary>
        public bool LivePowderDiffractionMode { get => livePowderDiffractionMode; set { if (livePowderDiffractionMode == value) return; livePowderDiffractionMode = value; OnPropertyChanged(nameof(LivePowderDiffractionMode)); } }
        /// <summary>
        /// Only code inside VMMainWindow can assign this header. The mode flag's own setter above
        /// never touches it, so switching the flag does not by itself change this text.
        /// </summary>
        public string LivePowderDiffractionHeader { get => livePowderDiffractionHeader; private set { if (Equals(livePowderDiffractionHeader, value)) return; livePowderDiffractionHeader = value; OnPropertyChanged(nameof(LivePowderDiffractionHeader)); } }
        public ICommand SingleCrystalDiffractionPatternCommand { get => singleCrystalDiffractionPatternCommand; private set { if (Equals(singleCrystalDiffractionPatternCommand, value)) return; singleCrystalDiffractionPatternCommand = value; OnPropertyChanged(nameof(SingleCrystalDiffractionPatternCommand)); } }
        public ICommand ReplaceSingleCrystalDiffractionPatternCommand { get => replaceSingleCrystalDiffractionPatternCommand; private set { if (Equals(replaceSingleCrystalDiffractionPatternCommand, value)) return; replaceSingleCrystalDiffractionPatternCommand = value; OnPropertyChanged(nameof(ReplaceSingleCrystalDiffractionPatternCommand)); } }
        /// <summary>
        /// The rotation feature has a command and a header here but no bool mode property. Unlike
        /// the powder and intensities features, it gives a view no flag to bind for an on/off
        /// state.
        /// </summary>
        public ICommand LiveRotationDiffractionPatternCommand { get => liveRotationDiffractionPatternCommand; private set { if (Equals(liveRotationDiffractionPatternCommand, value)) return; liveRotationDiffractionPatternCommand = value; OnPropertyChanged(nameof(LiveRotationDiffractionPatternCommand)); } }
        public string LiveRotationHeader { get => liveRotationHeader; private set { if (Equals(liveRotationHeader, value)) return; liveRotationHeader = value; OnPropertyChanged(nameof(LiveRotationHeader)); } }
        public ICommand LiveSingleCrystalIntensitiesCommand { get => liveSingleCrystalIntensitiesCommand; private set { if (Equals(liveSingleCrystalIntensitiesCommand, value)) return; liveSingleCrystalIntensitiesCommand = value; OnPropertyChanged(nameof(LiveSingleCrystalIntensitiesCommand)); } }
        /// <summary>
        /// This follows the same public-set, == pattern as the powder flag. For example, the
        /// sequence false, true, true produces exactly one notification, on the first change.
        /// </summary>
        public bool LiveSingleCrystalIntensitiesMode { get => liveSingleCrystalIntensitiesMode; set { if (liveSingleCrystalIntensitiesMode == value) return; liveSingleCrystalIntensitiesMode = value; OnPropertyChanged(nameof(LiveSingleCrystalIntensitiesMode)); } }
        public string LiveSingleCrystalIntensitiesHeader { get => liveSingleCrystalIntensitiesHeader; private set { if (Equals(liveSingleCrystalIntensitiesHeader, value)) return; liveSingleCrystalIntensitiesHeader = value; OnPropertyChanged(nameof(LiveSingleCrystalIntensitiesHeader)); } }

        /// <summary>
        /// Private setters make these properties read-only to WPF bindings. A OneWay binding, such
        /// as a menu item's Command, works; a TwoWay binding on them would be rejected because
        /// there is no public setter to write back through.
        /// </summary>
        public ICommand ExportGraphicsCommand { get => exportGraphicsCommand; private set { if (Equals(exportGraphicsCommand, value)) return; exportGraphicsCommand = value; OnPropertyChanged(nameof(ExportGraphicsCommand)); } }
        public ICommand ExportRotationMovieCommand { get => exportRotationMovieCommand; private set { if (Equals(exportRotationMovieCommand, value)) return; exportRotationMovieCommand = value; OnPropertyChanged(nameof(ExportRotationMovieCommand)); } }
        public ICommand ExportAnimationMovieCommand { get => exportAnimationMovieCommand; private set { if (Equals(exportAnimationMovieCommand, value)) return; exportAnimationMovieCommand = value; OnPropertyChanged(nameof(ExportAnimationMovieCommand)); } }
        public ICommand ExportColladaCommand { get => exportColladaCommand; private set { if (Equals(exportColladaCommand, value)) return; exportColladaCommand = value; OnPropertyChanged(nameof(ExportColladaCommand)); } }
        public ICommand ExportSTLCommand { get => exportSTLCommand; private set { if (Equals(exportSTLCommand, value)) return; exportSTLCommand = value; OnPropertyChanged(nameof(ExportSTLCommand)); } }
        public ICommand ExportCoordinatesCommand { get => exportCoordinatesCommand; private set { if (Equals(exportCoordinatesCommand, value)) return; exportCoordinatesCommand = value; OnPropertyChanged(nameof(ExportCoordinatesCommand)); } }
        public ICommand ExportVisibleCoordinationCommand { get => exportVisibleCoordinationCommand; private set { if (Equals(exportVisibleCoordinationCommand, value)) return; exportVisibleCoordinationCommand = value; OnPropertyChanged(nameof(ExportVisibleCoordinationCommand)); } }
        public ICommand ExportCrystalCoordinationCommand { get => exportCrystalCoordinationCommand; private set { if (Equals(exportCrystalCoordinationCommand, value)) return; exportCrystalCoordinationCommand = value; OnPropertyChanged(nameof(ExportCrystalCoordinationCommand)); } }
        public ICommand ExportDistancesAndAnglesCommand { get => exportDistancesAndAnglesCommand; private set { if (Equals(exportDistancesAndAnglesCommand, value)) return; exportDistancesAndAnglesCommand = value; OnPropertyChanged(nameof(ExportDistancesAndAnglesCommand)); } }
        public ICommand ExportHTMLCommand { get => exportHTMLCommand; private set { if (Equals(exportHTMLCommand, value)) return; exportHTMLCommand = value; OnPropertyChanged(nameof(ExportHTMLCommand)); } }
        public ICommand ExportCASTEPCellCommand { get => exportCASTEPCellCommand; private set { if (Equals(exportCASTEPCellCommand, value)) return; exportCASTEPCellCommand = value; OnPropertyChanged(nameof(ExportCASTEPCellCommand)); } }
        public ICommand ExportChem3DCommand { get => exportChem3DCommand; private set { if (Equals(exportChem3DCommand, value)) return; exportChem3DCommand = value; OnPropertyChanged(nameof(ExportChem3DCommand)); } }
        public ICommand ExportCIFCommand { get => exportCIFCommand; private set { if (Equals(exportCIFCommand, value)) return; exportCIFCommand = value; OnPropertyChanged(nameof(ExportCIFCommand)); } }
        public ICommand ExportCMTXCommand { get => exportCMTXCommand; private set { if (Equals(exportCMTXCommand, value)) return; exportCMTXCommand = value; OnPropertyChanged(nameof(ExportCMTXCommand)); } }
        public ICommand ExportDLPOLYCommand { get => exportDLPOLYCommand; private set { if (Equals(exportDLPOLYCommand, value)) return; exportDLPOLYCommand = value; OnPropertyChanged(nameof(ExportDLPOLYCommand)); } }
        public ICommand ExportDMol3Command { get => exportDMol3Command; private set { if (Equals(exportDMol3Command, value)) return; exportDMol3Command = value; OnPropertyChanged(nameof(ExportDMol3Command)); } }
        /// <summary>
        /// The PDB export exists as two separate properties, one for a molecule and one for the
        /// crystal, each with its own backing field. Replacing one neither changes nor notifies the
        /// other.
        /// </summary>
        public ICommand ExportPDBMoleculeCommand { get => exportPDBMoleculeCommand; private set { if (Equals(exportPDBMoleculeCommand, value)) return; exportPDBMoleculeCommand = value; OnPropertyChanged(nameof(ExportPDBMoleculeCommand)); } }
        public ICommand ExportPDBCrystalCommand { get => exportPDBCrystalCommand; private set { if (Equals(exportPDBCrystalCommand, value)) return; exportPDBCrystalCommand = value; OnPropertyChanged(nameof(ExportPDBCrystalCommand)); } }
        public ICommand ExportRMCCommand { get => exportRMCCommand; private set { if (Equals(exportRMCCommand, value)) return; exportRMCCommand = value; OnPropertyChanged(nameof(ExportRMCCommand)); } }
        public ICommand ExportVASPCommand { get => exportVASPCommand; private set { if (Equals(exportVASPCommand, value)) return; exportVASPCommand = value; OnPropertyChanged(nameof(ExportVASPCommand)); } }
        /// <summary>
        /// Each change raises one notification carrying only its own property's name. A listener
        /// watching one name, such as ExportXYZVisibleCommand, is not told about changes to the
        /// other XYZ variants.
        /// </summary>
        public ICommand ExportXYZCurrentCommand { get => exportXYZCurrentCommand; private set { if (Equals(exportXYZCurrentCommand, value)) return; exportXYZCurrentCommand = value; OnPropertyChanged(nameof(ExportXYZCurrentCommand)); } }
        public ICommand ExportXYZVisibleCommand { get => exportXYZVisibleCommand; private set { if (Equals(exportXYZVisibleCommand, value)) return; exportXYZVisibleCommand = value; OnPropertyChanged(nameof(ExportXYZVisibleCommand)); } }
        public ICommand ExportXYZAllCommand { get => exportXYZAllCommand; private set { if (Equals(exportXYZAllCommand, value)) return; exportXYZAllCommand = value; OnPropertyChanged(nameof(ExportXYZAllCommand)); } }

        /// <summary>
        /// To add a command here, add a new backing field plus a property of this exact shape whose
        /// nameof names that same property. Pointing the property at another property's field would
        /// make the two share state, and naming the wrong property would notify the wrong binding.
        /// </summary>
        public ICommand IconViewCommand { get => iconViewCommand; private set { if (Equals(iconViewCommand, value)) return; iconViewCommand = value; OnPropertyChanged(nameof(IconViewCommand)); } }
        public ICommand LockCommand { get => lockCommand; private set { if (Equals(lockCommand, value)) return; lockCommand = value; OnPropertyChanged(nameof(LockCommand)); } }
        public ICommand UnlockCommand { get => unlockCommand; private set { if (Equals(unlockCommand, value)) return; unlockCommand = value; OnPropertyChanged(nameof(UnlockCommand)); } }
        public ICommand ClearSelectionCommand { get => clearSelectionCommand; private set { if (Equals(clearSelectionCommand, value)) return; clearSelectionCommand = value; OnPropertyChanged(nameof(ClearSelectionCommand)); } }
        public ICommand InvertSelectionCommand { get => invertSelectionCommand; private set { if (Equals(invertSelectionCommand, value)) return; invertSelectionCommand = value; OnPropertyChanged(nameof(InvertSelectionCommand)); } }
        /// <summary>
        /// The equality check runs before the assignment, so an unchanged value never rewrites the
        /// field. OnPropertyChanged is called strictly after the store, so a handler that reads
        /// DeleteStructuresCommand during the notification sees the new instance.
        /// </summary>
        public ICommand DeleteStructuresCommand { get => deleteStructuresCommand; private set { if (Equals(deleteStructuresCommand, value)) return; deleteStructuresCommand = value; OnPropertyChanged(nameof(DeleteStructuresCommand)); } }
        public ICommand DeleteOthersStructuresCommand { get => deleteOthersStructuresCommand; private set { if (Equals(deleteOthersStructuresCommand, value)) return; deleteOthersStructuresCommand = value; OnPropertyChanged(nameof(DeleteOthersStructuresCommand)); } }
        public ICommand DeleteHiddenStructuresCommand { get => deleteHiddenStructuresCommand; private set { if (Equals(deleteHiddenStructuresCommand, value)) return; deleteHiddenStructuresCommand = value; OnPropertyChanged(nameof(DeleteHiddenStructuresCommand)); } }
        public ICommand DuplicateStructuresCommand { get => duplicateStructuresCommand; private set { if (Equals(duplicateStructuresCommand, value)) return; duplicateStructuresCommand = value; OnPropertyChanged(nameof(DuplicateStructuresCommand)); } }
        public ICommand MergeSelectionStructuresCommand { get => mergeSelectionStructuresCommand; private set { if (Equals(mergeSelectionStructuresCommand, value)) return; mergeSelectionStructuresCommand = value; OnPropertyChanged(nameof(MergeSelectionStructuresCommand)); } }
        public ICommand SortStructuresByTitleCommand { get => sortStructuresByTitleCommand; private set { if (Equals(sortStructuresByTitleCommand, value)) return; sortStructuresByTitleCommand = value; OnPropertyChanged(nameof(SortStructuresByTitleCommand)); } }
        public ICommand SortStructuresByVisibilityCommand { get => sortStructuresByVisibilityCommand; private set { if (Equals(sortStructuresByVisibilityCommand, value)) return; sortStructuresByVisibilityCommand = value; OnPropertyChanged(nameof(SortStructuresByVisibilityCommand)); } }
        public ICommand SortStructuresByKindCommand { get => sortStructuresByKindCommand; private set { if (Equals(sortStructuresByKindCommand, value)) return; sortStructuresByKindCommand = value; OnPropertyChanged(nameof(SortStructuresByKindCommand)); } }
        /// <summary>
        /// ExportStructuresCommand is a separate property from the format-specific export commands
        /// above, with its own field and notification. Changing one leaves the others as they are.
        /// </summary>
        public ICommand ExportStructuresCommand { get => exportStructuresCommand; private set { if (Equals(exportStructuresCommand, value)) return; exportStructuresCommand = value; OnPropertyChanged(nameof(ExportStructuresCommand)); } }

        public ICommand ExpandGroupsCommand { get => expandGroupsCommand; private set { if (Equals(expandGroupsCommand, value)) return; expandGroupsCommand = value; OnPropertyChanged(nameof(ExpandGroupsCommand)); } }
        public ICommand CollapseGroupsCommand { get => collapseGroupsCommand; private set { if (Equals(collapseGroupsCommand, value)) return; collapseGroupsCommand = value; OnPropertyChanged(nameof(CollapseGroupsCommand)); } }
        /// <summary>
        /// The group commands follow the same private-set pattern. Which command instance a
        /// group-related menu item holds can only change through assignments made within the class.
        /// </summary>
        public ICommand AutoCloseGroupsCommand { get => autoCloseGroupsCommand; private set { if (Equals(autoCloseGroupsCommand, value)) return; autoCloseGroupsCommand = value; OnPropertyChanged(nameof(AutoCloseGroupsCommand)); } }

        /// <summary>
        /// These properties only hold command references. Nothing here executes them, and reading a
        /// getter has no side effects, so bindings may read them as often as they like.
        /// </summary>
        public ICommand SaveDefaultsCommand { get => saveDefaultsCommand; private set { if (Equals(saveDefaultsCommand, value)) return; saveDefaultsCommand = value; OnPropertyChanged(nameof(SaveDefaultsCommand)); } }
        public ICommand SyncSettingsCommand { get => syncSettingsCommand; private set { if (Equals(syncSettingsCommand, value)) return; syncSettingsCommand = value; OnPropertyChanged(nameof(SyncSettingsCommand)); } }
        public ICommand LoadDefaultsCommand { get => loadDefaultsCommand; private set { if (Equals(loadDefaultsCommand, value)) return; loadDefaultsCommand = value; OnPropertyChanged(nameof(LoadDefaultsCommand)); } }
        /// <summary>
        /// Because each setter compares before storing, re-assigning an already-held command during
        /// a refresh of the defaults commands costs nothing and raises no event.
        /// </summary>
        public ICommand ResetDefaultsCommand { get => resetDefaultsCommand; private set { if (Equals(resetDefaultsCommand, value)) return; resetDefaultsCommand = value; OnPropertyChanged(nameof(ResetDefaultsCommand)); } }

        /// <summary>
        /// The maximize command and its header below are independent properties. A view bound to
        /// both needs both assignments to see a consistent label and command.
        /// </summary>
        public ICommand MaximizeCommand { get => maximizeCommand; private set { if (Equals(maximizeCommand, value)) return; maximizeCommand = value; OnPropertyChanged(nameof(MaximizeCommand)); } }
        /// <summary>
        /// With a null header, Equals(null, null) is true, so clearing an already-null header
        /// raises nothing. Setting any string over null is a change and does notify.
        /// </summary>
        public string MaximizeCommandHeader { get => maximizeCommandHeader; private set { if (Equals(maximizeCommandHeader, value)) return; maximizeCommandHeader = value; OnPropertyChanged(nameof(MaximizeCommandHeader)); } }
    }
}
