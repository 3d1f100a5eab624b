/*
 * Exposes a large set of ICommand objects, several menu header strings and four bool flags as
 * bindable properties of the main window view model, each stored in its own backing field. Every
 * getter returns its field as it is. Every setter first compares the incoming value with the field
 * and returns early when they match; otherwise it stores the value and then passes that property's
 * PropertyNames entry to OnPropertyChanged. Command and header setters are private, so only
 * members of VMMainWindow can install a command or change a caption. The four Show flags have
 * public setters that the view can write. No property here reads or updates another, so they can
 * be assigned in any order.
 */
using System;
using System.ComponentModel;
using System.Windows.Input;
using CMDragDrop.Wpf;
using PropertyNames = WinCM.PropertyNames;

namespace AlreDor.ViewModel
{
	public partial class VMMainWindow : DefaultDropHandler, INotifyPropertyChanged
	{
		#region Properties


		public ICommand ShowAtomsInRangeCommand
		{
			// No command is created on first read. Until a member of VMMainWindow assigns one
			// through the private setter, the field holds null and a control bound here has no
			// command.
			get
			{
				return _ShowAtomsInRangeCommand;
			}

			// This setter is private, so a binding can read the command but never replace it. Only
			// code inside VMMainWindow can install or swap it.
			private set
			{
				// This is the static object.Equals(object, object). Two nulls count as equal, and
				// null against a command counts as unequal. Otherwise the command's own Equals
				// decides, which for a type that does not override it means the same instance.
				if (Equals(_ShowAtomsInRangeCommand, value))
					return;

				// The field is stored before the notice goes out. A handler that reads the
				// property in response therefore gets the new command, not the old one.
				_ShowAtomsInRangeCommand = value;
				// If the wrong PropertyNames entry were passed here, a different property would be
				// reported as changed and controls bound to this one would keep the old command.
				OnPropertyChanged(PropertyNames.ShowAtomsInRangeCommand);
			}
		}

		/// <summary>
		/// To add a property like this one, the field that is read, the field that is compared, the
		/// field that is written and the key passed must all belong to the same property.
		/// </summary>
		public ICommand HideMinimallyBondedAtomsCommand
		{
			get
			{
				return _HideMinimallyBondedAtomsCommand;
			}

			private set
			{
				// Assigning null while the field already holds null returns here with no notice.
				// Assigning null over a live command does notify, and bound controls then see no
				// command.
				if (Equals(_HideMinimallyBondedAtomsCommand, value))
					return;

				_HideMinimallyBondedAtomsCommand = value;
				OnPropertyChanged(PropertyNames.HideMinimallyBondedAtomsCommand);
			}
		}

		public ICommand TrimRangeToSelectionCommand
		{
			get
			{
				return _TrimRangeToSelectionCommand;
			}

			private set
			{
				// Replacing one instance with a different instance notifies even if both behave
				// the same. The only exception is a command type that overrides Equals to report
				// them as equal.
				if (Equals(_TrimRangeToSelectionCommand, value))
					return;

				_TrimRangeToSelectionCommand = value;
				OnPropertyChanged(PropertyNames.TrimRangeToSelectionCommand);
			}
		}

		public ICommand AutoRangeCommand
		{
			get
			{
				return _AutoRangeCommand;
			}

			private set
			{
				if (Equals(_AutoRangeCommand, value))
					return;

				_AutoRangeCommand = value;
				OnPropertyChanged(PropertyNames.AutoRangeCommand);
			}
		}

		public ICommand ShowRepairedCellCommand
		{
			get
			{
				return _ShowRepairedCellCommand;
			}

			private set
			{
				// A notice fires only past this guard. Assigning the same instance again during a
				// refresh costs only the comparison and sends nothing to the view.
				if (Equals(_ShowRepairedCellCommand, value))
					return;

				_ShowRepairedCellCommand = value;
				OnPropertyChanged(PropertyNames.ShowRepairedCellCommand);
			}
		}

		public ICommand RepairEdgesCommand
		{
			get
			{
				return _RepairEdgesCommand;
			}

			private set
			{
				if (Equals(_RepairEdgesCommand, value))
					return;

				_RepairEdgesCommand = value;
				OnPropertyChanged(PropertyNames.RepairEdgesCommand);
			}
		}

		/// <summary>
		/// This is a caption string, not a command. It has its own field and key, so a menu item's
		/// text can change without its command being replaced.
		/// </summary>
		public string SpinCommandHeader
		{
			get
			{
				return _SpinCommandHeader;
			}

			private set
			{
				// The ordinal comparison works code unit by code unit with no culture or case
				// folding. For example, "Spin" to "spin" counts as a change and notifies. An equal
				// string built elsewhere does not notify, because contents are compared, not
				// instances.
				if (string.Equals(_SpinCommandHeader, value, StringComparison.Ordinal))
					return;

				_SpinCommandHeader = value;
				OnPropertyChanged(PropertyNames.SpinCommandHeader);
			}
		}

		public string AnimateCommandHeader
		{
			get
			{
				return _AnimateCommandHeader;
			}

			private set
			{
				// string.Equals treats null and an empty string as different, so switching between
				// them notifies. Two nulls compare equal and return here.
				if (string.Equals(_AnimateCommandHeader, value, StringComparison.Ordinal))
					return;

				_AnimateCommandHeader = value;
				OnPropertyChanged(PropertyNames.AnimateCommandHeader);
			}
		}

		public string ViewAlongSelectionCommandHeader
		{
			get
			{
				return _ViewAlongSelectionCommandHeader;
			}

			private set
			{
				// This header is set only from inside VMMainWindow. The view displays it but
				// cannot write it back, so the caption is whatever was last assigned.
				if (string.Equals(_ViewAlongSelectionCommandHeader, value, StringComparison.Ordinal))
					return;

				_ViewAlongSelectionCommandHeader = value;
				OnPropertyChanged(PropertyNames.ViewAlongSelectionCommandHeader);
			}
		}

		public string ViewPerpendicularToSelectionCommandHeader
		{
			get
			{
				return _ViewPerpendicularToSelectionCommandHeader;
			}

			private set
			{
				if (string.Equals(_ViewPerpendicularToSelectionCommandHeader, value, StringComparison.Ordinal))
					return;

				_ViewPerpendicularToSelectionCommandHeader = value;
				OnPropertyChanged(PropertyNames.ViewPerpendicularToSelectionCommandHeader);
			}
		}

		/// <summary>
		/// This is one of four flags in this part with a public setter. A two-way binding or
		/// outside code can therefore write it, unlike the command and header properties around it.
		/// </summary>
		public bool ShowViewDirection
		{
			get
			{
				return _ShowViewDirection;
			}

			set
			{
				// When a two-way binding pushes back the same value it just read, this guard
				// returns. No second notice goes back to the view.
				if (_ShowViewDirection == value)
					return;

				// The value is stored before OnPropertyChanged runs, so anything reacting to the
				// notice reads the updated flag.
				_ShowViewDirection = value;
				OnPropertyChanged(PropertyNames.ShowViewDirection);
			}
		}

		public bool ShowRange
		{
			get
			{
				return _ShowRange;
			}

			set
			{
				// Trace: the field holds false and the view writes true. The guard fails, the
				// field becomes true and one notice is sent. A second write of true returns here
				// with no notice.
				if (_ShowRange == value)
					return;

				_ShowRange = value;
				OnPropertyChanged(PropertyNames.ShowRange);
			}
		}

		public bool ShowCluster
		{
			get
			{
				return _ShowCluster;
			}

			set
			{
				// Plain bool comparison with no side effects beyond the notice. Toggling the flag
				// on and off sends exactly two notices.
				if (_ShowCluster == value)
					return;

				_ShowCluster = value;
				OnPropertyChanged(PropertyNames.ShowCluster);
			}
		}

		public bool ShowRotator
		{
			get
			{
				return _ShowRotator;
			}

			set
			{
				// Writing false while the field already holds false returns here, so repeated
				// unchecking from the view produces no traffic.
				if (_ShowRotator == value)
					return;

				_ShowRotator = value;
				OnPropertyChanged(PropertyNames.ShowRotator);
			}
		}

		public ICommand ShowMolecularCellCommand
		{
			get
			{
				return _ShowMolecularCellCommand;
			}

			private set
			{
				// This block of commands uses the same private-setter guard as those above. Each
				// one notifies only under its own key.
				if (Equals(_ShowMolecularCellCommand, value))
					return;

				_ShowMolecularCellCommand = value;
				OnPropertyChanged(PropertyNames.ShowMolecularCellCommand);
			}
		}

		public ICommand ShowMolecularUnitCommand
		{
			get
			{
				return _ShowMolecularUnitCommand;
			}

			private set
			{
				if (Equals(_ShowMolecularUnitCommand, value))
					return;

				_ShowMolecularUnitCommand = value;
				OnPropertyChanged(PropertyNames.ShowMolecularUnitCommand);
			}
		}

		public ICommand HideMolecularFragmentsCommand
		{
			get
			{
				return _HideMolecularFragmentsCommand;
			}

			private set
			{
				if (Equals(_HideMolecularFragmentsCommand, value))
					return;

				_HideMolecularFragmentsCommand = value;
				OnPropertyChanged(PropertyNames.HideMolecularFragmentsCommand);
			}
		}

		public ICommand RepairMolecularFragmentsCommand
		{
			get
			{
				return _RepairMolecularFragmentsCommand;
			}

			private set
			{
				if (Equals(_RepairMolecularFragmentsCommand, value))
					return;

				_RepairMolecularFragmentsCommand = value;
				OnPropertyChanged(PropertyNames.RepairMolecularFragmentsCommand);
			}
		}

		public ICommand ColourByMoleculeCommand
		{
			get
			{
				return _ColourByMoleculeCommand;
			}

			private set
			{
				// Swapping this command does not touch any header or flag. Bound controls learn of
				// the new instance only through this one key.
				if (Equals(_ColourByMoleculeCommand, value))
					return;

				_ColourByMoleculeCommand = value;
				OnPropertyChanged(PropertyNames.ColourByMoleculeCommand);
			}
		}

		public ICommand AddMolecularCentroidsCommand
		{
			get
			{
				return _AddMolecularCentroidsCommand;
			}

			private set
			{
				if (Equals(_AddMolecularCentroidsCommand, value))
					return;

				_AddMolecularCentroidsCommand = value;
				OnPropertyChanged(PropertyNames.AddMolecularCentroidsCommand);
			}
		}

		public ICommand SilicateFrameworkCommand
		{
			get
			{
				return _SilicateFrameworkCommand;
			}

			private set
			{
				if (Equals(_SilicateFrameworkCommand, value))
					return;

				_SilicateFrameworkCommand = value;
				OnPropertyChanged(PropertyNames.SilicateFrameworkCommand);
			}
		}

		public ICommand DetachSelectionCommand
		{
			get
			{
				return _DetachSelectionCommand;
			}

			private set
			{
				// The setter checks neither for null nor for the command's CanExecute state.
				// Whatever instance is passed is stored and announced as it is.
				if (Equals(_DetachSelectionCommand, value))
					return;

				_DetachSelectionCommand = value;
				OnPropertyChanged(PropertyNames.DetachSelectionCommand);
			}
		}

		public ICommand MergeSelectionCommand
		{
			get
			{
				return _MergeSelectionCommand;
			}

			private set
			{
				if (Equals(_MergeSelectionCommand, value))
					return;

				_MergeSelectionCommand = value;
				OnPropertyChanged(PropertyNames.MergeSelectionCommand);
			}
		}

		public ICommand DuplicateSelectionCommand
		{
			get
			{
				return _DuplicateSelectionCommand;
			}

			private set
			{
				if (Equals(_DuplicateSelectionCommand, value))
					return;

				_DuplicateSelectionCommand = value;
				OnPropertyChanged(PropertyNames.DuplicateSelectionCommand);
			}
		}

		public ICommand BendSelectionCommand
		{
			get
			{
				return _BendSelectionCommand;
			}

			private set
			{
				if (Equals(_BendSelectionCommand, value))
					return;

				_BendSelectionCommand = value;
				OnPropertyChanged(PropertyNames.BendSelectionCommand);
			}
		}

		public ICommand AddCentroidAtomCommand
		{
			get
			{
				return _AddCentroidAtomCommand;
			}

			private set
			{
				if (Equals(_AddCentroidAtomCommand, value))
					return;

				_AddCentroidAtomCommand = value;
				OnPropertyChanged(PropertyNames.AddCentroidAtomCommand);
			}
		}

		/// <summary>
		/// This command is paired in name with ToggleAtomLabelsForSelectionCommandHeader below but
		/// is not linked to it in code. Setting one neither sets nor notifies the other, so code
		/// that changes the caption must set the header itself.
		/// </summary>
		public ICommand ToggleAtomLabelsForSelectionCommand
		{
			get
			{
				return _ToggleAtomLabelsForSelectionCommand;
			}

			private set
			{
				if (Equals(_ToggleAtomLabelsForSelectionCommand, value))
					return;

				_ToggleAtomLabelsForSelectionCommand = value;
				OnPropertyChanged(PropertyNames.ToggleAtomLabelsForSelectionCommand);
			}
		}

		public string ToggleAtomLabelsForSelectionCommandHeader
		{
			get
			{
				return _ToggleAtomLabelsForSelectionCommandHeader;
			}

			private set
			{
				// Ordinal comparison again, so a caption that differs only in case counts as new
				// text and is announced.
				if (string.Equals(_ToggleAtomLabelsForSelectionCommandHeader, value, StringComparison.Ordinal))
					return;

				_ToggleAtomLabelsForSelectionCommandHeader = value;
				OnPropertyChanged(PropertyNames.ToggleAtomLabelsForSelectionCommandHeader);
			}
		}

		public ICommand RingCommand
		{
			get
			{
				return _RingCommand;
			}

			private set
			{
				if (Equals(_RingCommand, value))
					return;

				_RingCommand = value;
				OnPropertyChanged(PropertyNames.RingCommand);
			}
		}

		public ICommand LabelsToTextboxesCommand
		{
			get
			{
				return _LabelsToTextboxesCommand;
			}

			private set
			{
				if (Equals(_LabelsToTextboxesCommand, value))
					return;

				_LabelsToTextboxesCommand = value;
				OnPropertyChanged(PropertyNames.LabelsToTextboxesCommand);
			}
		}

		public ICommand MoveOriginCommand
		{
			get
			{
				return _MoveOriginCommand;
			}

			private set
			{
				if (Equals(_MoveOriginCommand, value))
					return;

				_MoveOriginCommand = value;
				OnPropertyChanged(PropertyNames.MoveOriginCommand);
			}
		}

		/// <summary>
		/// The cell-transform commands are independent properties. Each raises its own notice under
		/// its own name from PropertyNames.
		/// </summary>
		public ICommand SupercellCommand
		{
			get
			{
				return _SupercellCommand;
			}

			private set
			{
				if (Equals(_SupercellCommand, value))
					return;

				_SupercellCommand = value;
				OnPropertyChanged(PropertyNames.SupercellCommand);
			}
		}

		public ICommand SubcellCommand
		{
			get
			{
				return _SubcellCommand;
			}

			private set
			{
				// This uses the same reference-or-override equality as the other command setters.
				// Reassigning the current Subcell instance changes nothing.
				if (Equals(_SubcellCommand, value))
					return;

				_SubcellCommand = value;
				OnPropertyChanged(PropertyNames.SubcellCommand);
			}
		}

		public ICommand SurfaceCellCommand
		{
			get
			{
				return _SurfaceCellCommand;
			}

			private set
			{
				if (Equals(_SurfaceCellCommand, value))
					return;

				_SurfaceCellCommand = value;
				OnPropertyChanged(PropertyNames.SurfaceCellCommand);
			}
		}

		public ICommand MakeMirrorImageCommand
		{
			get
			{
				return _MakeMirrorImageCommand;
			}

			private set
			{
				if (Equals(_MakeMirrorImageCommand, value))
					return;

				_MakeMirrorImageCommand = value;
				OnPropertyChanged(PropertyNames.MakeMirrorImageCommand);
			}
		}

		public ICommand TransformCellCommand
		{
			get
			{
				return _TransformCellCommand;
			}

			private set
			{
				if (Equals(_TransformCellCommand, value))
					return;

				_TransformCellCommand = value;
				OnPropertyChanged(PropertyNames.TransformCellCommand);
			}
		}

		public ICommand SliceCommand
		{
			get
			{
				return _SliceCommand;
			}

			private set
			{
				if (Equals(_SliceCommand, value))
					return;

				_SliceCommand = value;
				OnPropertyChanged(PropertyNames.SliceCommand);
			}
		}

		public ICommand MakeSlabCommand
		{
			get
			{
				return _MakeSlabCommand;
			}

			private set
			{
				if (Equals(_MakeSlabCommand, value))
					return;

				_MakeSlabCommand = value;
				OnPropertyChanged(PropertyNames.MakeSlabCommand);
			}
		}

		public ICommand InsertSpaceCommand
		{
			get
			{
				return _InsertSpaceCommand;
			}

			private set
			{
				if (Equals(_InsertSpaceCommand, value))
					return;

				_InsertSpaceCommand = value;
				OnPropertyChanged(PropertyNames.InsertSpaceCommand);
			}
		}

		/// <summary>
		/// Bond generation and hydrogen-bond generation are separate properties. Replacing one
		/// leaves the other's binding untouched.
		/// </summary>
		public ICommand AutoGenerateBondsCommand
		{
			get
			{
				return _AutoGenerateBondsCommand;
			}

			private set
			{
				if (Equals(_AutoGenerateBondsCommand, value))
					return;

				_AutoGenerateBondsCommand = value;
				OnPropertyChanged(PropertyNames.AutoGenerateBondsCommand);
			}
		}

		public ICommand AutoGenerateHydrogenBondsCommand
		{
			get
			{
				return _AutoGenerateHydrogenBondsCommand;
			}

			private set
			{
				if (Equals(_AutoGenerateHydrogenBondsCommand, value))
					return;

				_AutoGenerateHydrogenBondsCommand = value;
				OnPropertyChanged(PropertyNames.AutoGenerateHydrogenBondsCommand);
			}
		}

		public ICommand DiscardSymmetryCommand
		{
			get
			{
				return _DiscardSymmetryCommand;
			}

			private set
			{
				if (Equals(_DiscardSymmetryCommand, value))
					return;

				_DiscardSymmetryCommand = value;
				OnPropertyChanged(PropertyNames.DiscardSymmetryCommand);
			}
		}

		public ICommand VisualizeDisorderedSitesCommand
		{
			get
			{
				return _VisualizeDisorderedSitesCommand;
			}

			private set
			{
				if (Equals(_VisualizeDisorderedSitesCommand, value))
					return;

				_VisualizeDisorderedSitesCommand = value;
				OnPropertyChanged(PropertyNames.VisualizeDisorderedSitesCommand);
			}
		}

		public ICommand CrystalToMoleculeCommand
		{
			get
			{
				return _CrystalToMoleculeCommand;
			}

			private set
			{
				// CrystalToMoleculeCommand and MoleculeToCrystalCommand below have separate fields
				// and keys with nothing tying them together. Whether either can run depends only
				// on its own command object.
				if (Equals(_CrystalToMoleculeCommand, value))
					return;

				_CrystalToMoleculeCommand = value;
				OnPropertyChanged(PropertyNames.CrystalToMoleculeCommand);
			}
		}

		public ICommand MoleculeToCrystalCommand
		{
			get
			{
				return _MoleculeToCrystalCommand;
			}

			private set
			{
				if (Equals(_MoleculeToCrystalCommand, value))
					return;

				_MoleculeToCrystalCommand = value;
				OnPropertyChanged(PropertyNames.MoleculeToCrystalCommand);
			}
		}

		public ICommand ResetMolecularCoordinatesCommand
		{
			get
			{
				return _ResetMolecularCoordinatesCommand;
			}

			private set
			{
				if (Equals(_ResetMolecularCoordinatesCommand, value))
					return;

				_ResetMolecularCoordinatesCommand = value;
				OnPropertyChanged(PropertyNames.ResetMolecularCoordinatesCommand);
			}
		}

		public ICommand RelaxStructureCommand
		{
			get
			{
				return _RelaxStructureCommand;
			}

			private set
			{
				if (Equals(_RelaxStructureCommand, value))
					return;

				_RelaxStructureCommand = value;
				OnPropertyChanged(PropertyNames.RelaxStructureCommand);
			}
		}

		/// <summary>
		/// This caption of RelaxStructureCommand is held on its own. The command and its caption
		/// notify under different keys, so a caption change leaves the command binding as it was.
		/// </summary>
		public string RelaxStructureCommandHeader
		{
			get
			{
				return _RelaxStructureCommandHeader;
			}

			private set
			{
				if (string.Equals(_RelaxStructureCommandHeader, value, StringComparison.Ordinal))
					return;

				_RelaxStructureCommandHeader = value;
				OnPropertyChanged(PropertyNames.RelaxStructureCommandHeader);
			}
		}

		public ICommand RelaxAllStructuresCommand
		{
			get
			{
				return _RelaxAllStructuresCommand;
			}

			private set
			{
				if (Equals(_RelaxAllStructuresCommand, value))
					return;

				// Only the field is replaced here. An instance assigned earlier is simply dropped
				// from this property, with nothing done to it first.
				_RelaxAllStructuresCommand = value;
				OnPropertyChanged(PropertyNames.RelaxAllStructuresCommand);
			}
		}

		public ICommand RelaxSlabCommand
		{
			get
			{
				return _RelaxSlabCommand;
			}

			private set
			{
				if (Equals(_RelaxSlabCommand, value))
					return;

				_RelaxSlabCommand = value;
				OnPropertyChanged(PropertyNames.RelaxSlabCommand);
			}
		}

		public ICommand SimulateTemperatureAndPressureCommand
		{
			get
			{
				return _SimulateTemperatureAndPressureCommand;
			}

			private set
			{
				if (Equals(_SimulateTemperatureAndPressureCommand, value))
					return;

				_SimulateTemperatureAndPressureCommand = value;
				OnPropertyChanged(PropertyNames.SimulateTemperatureAndPressureCommand);
			}
		}

		public ICommand AddHydrogensCommand
		{
			get
			{
				return _AddHydrogensCommand;
			}

			private set
			{
				if (Equals(_AddHydrogensCommand, value))
					return;

				_AddHydrogensCommand = value;
				OnPropertyChanged(PropertyNames.AddHydrogensCommand);
			}
		}

		public string AddHydrogensCommandHeader
		{
			get
			{
				return _AddHydrogensCommandHeader;
			}

			private set
			{
				// Ordinal check: assigning the caption currently shown sends no notice, while any
				// change in case or spelling does.
				if (string.Equals(_AddHydrogensCommandHeader, value, StringComparison.Ordinal))
					return;

				_AddHydrogensCommandHeader = value;
				OnPropertyChanged(PropertyNames.AddHydrogensCommandHeader);
			}
		}

		/// <summary>
		/// The structure-navigation commands (first, last, next, previous, index) are separate
		/// properties. Each notifies only under its own PropertyNames name.
		/// </summary>
		public ICommand SelectFirstStructureCommand
		{
			get
			{
				return _SelectFirstStructureCommand;
			}

			private set
			{
				if (Equals(_SelectFirstStructureCommand, value))
					return;

				_SelectFirstStructureCommand = value;
				OnPropertyChanged(PropertyNames.SelectFirstStructureCommand);
			}
		}

		public ICommand SelectLastStructureCommand
		{
			get
			{
				return _SelectLastStructureCommand;
			}

			private set
			{
				if (Equals(_SelectLastStructureCommand, value))
					return;

				_SelectLastStructureCommand = value;
				OnPropertyChanged(PropertyNames.SelectLastStructureCommand);
			}
		}

		/// <summary>
		/// Each navigation command is a single instance. Swapping it notifies every control bound
		/// to SelectNextStructureCommand through one notice.
		/// </summary>
		public ICommand SelectNextStructureCommand
		{
			get
			{
				return _SelectNextStructureCommand;
			}

			private set
			{
				if (Equals(_SelectNextStructureCommand, value))
					return;

				_SelectNextStructureCommand = value;
				OnPropertyChanged(PropertyNames.SelectNextStructureCommand);
			}
		}

		public ICommand SelectPreviousStructureCommand
		{
			get
			{
				return _SelectPreviousStructureCommand;
			}

			private set
			{
				if (Equals(_SelectPreviousStructureCommand, value))
					return;

				_SelectPreviousStructureCommand = value;
				OnPropertyChanged(PropertyNames.SelectPreviousStructureCommand);
			}
		}

		public ICommand SelectIndexStructureCommand
		{
			get
			{
				return _SelectIndexStructureCommand;
			}

			private set
			{
				// Null and same-instance assignments stop at this guard just as for the other
				// navigation commands.
				if (Equals(_SelectIndexStructureCommand, value))
					return;

				_SelectIndexStructureCommand = value;
				OnPropertyChanged(PropertyNames.SelectIndexStructureCommand);
			}
		}

		/// <summary>
		/// The measurement and print commands below are held the same way. The view binds to them
		/// by property name, so renaming a property also means updating its PropertyNames entry.
		/// </summary>
		public ICommand AngleCommand
		{
			get
			{
				return _AngleCommand;
			}

			private set
			{
				if (Equals(_AngleCommand, value))
					return;

				_AngleCommand = value;
				OnPropertyChanged(PropertyNames.AngleCommand);
			}
		}

		public ICommand DSpacingCalculatorCommand
		{
			get
			{
				return _DSpacingCalculatorCommand;
			}

			private set
			{
				if (Equals(_DSpacingCalculatorCommand, value))
					return;

				_DSpacingCalculatorCommand = value;
				OnPropertyChanged(PropertyNames.DSpacingCalculatorCommand);
			}
		}

		/// <summary>
		/// Printing commands follow the same store-then-notify order. A control bound here
		/// refreshes only when a different instance is assigned.
		/// </summary>
		public ICommand PrintVisibleCoordinatesCommand
		{
			get
			{
				return _PrintVisibleCoordinatesCommand;
			}

			private set
			{
				if (Equals(_PrintVisibleCoordinatesCommand, value))
					return;

				_PrintVisibleCoordinatesCommand = value;
				OnPropertyChanged(PropertyNames.PrintVisibleCoordinatesCommand);
			}
		}

		public ICommand PrintVisibleBondsCommand
		{
			get
			{
				return _PrintVisibleBondsCommand;
			}

			private set
			{
				if (Equals(_PrintVisibleBondsCommand, value))
					return;

				_PrintVisibleBondsCommand = value;
				OnPropertyChanged(PropertyNames.PrintVisibleBondsCommand);
			}
		}

		public ICommand PrintVisibleAnglesCommand
		{
			get
			{
				return _PrintVisibleAnglesCommand;
			}

			private set
			{
				if (Equals(_PrintVisibleAnglesCommand, value))
					return;

				_PrintVisibleAnglesCommand = value;
				OnPropertyChanged(PropertyNames.PrintVisibleAnglesCommand);
			}
		}

		public ICommand PrintDistancesAndAnglesCommand
		{
			get
			{
				return _PrintDistancesAndAnglesCommand;
			}

			private set
			{
				if (Equals(_PrintDistancesAndAnglesCommand, value))
					return;

				_PrintDistancesAndAnglesCommand = value;
				OnPropertyChanged(PropertyNames.PrintDistancesAndAnglesCommand);
			}
		}

		public ICommand PrintVisibleCoordinationCommand
		{
			get
			{
				return _PrintVisibleCoordinationCommand;
			}

			private set
			{
				if (Equals(_PrintVisibleCoordinationCommand, value))
					return;

				_PrintVisibleCoordinationCommand = value;
				OnPropertyChanged(PropertyNames.PrintVisibleCoordinationCommand);
			}
		}

		public ICommand PrintCrystalCoordinationCommand
		{
			get
			{
				return _PrintCrystalCoordinationCommand;
			}

			private set
			{
				// Equality is checked before the store, so the notice reflects a real change of
				// instance and never a repeat.
				if (Equals(_PrintCrystalCoordinationCommand, value))
					return;

				_PrintCrystalCoordinationCommand = value;
				OnPropertyChanged(PropertyNames.PrintCrystalCoordinationCommand);
			}
		}

		public ICommand PrintPolyhedralDistortionIndicesCommand
		{
			get
			{
				return _PrintPolyhedralDistortionIndicesCommand;
			}

			private set
			{
				if (Equals(_PrintPolyhedralDistortionIndicesCommand, value))
					return;

				_PrintPolyhedralDistortionIndicesCommand = value;
				OnPropertyChanged(PropertyNames.PrintPolyhedralDistortionIndicesCommand);
			}
		}

		public ICommand PrintVisibleMoleculesCommand
		{
			get
			{
				return _PrintVisibleMoleculesCommand;
			}

			private set
			{
				if (Equals(_PrintVisibleMoleculesCommand, value))
					return;

				_PrintVisibleMoleculesCommand = value;
				OnPropertyChanged(PropertyNames.PrintVisibleMoleculesCommand);
			}
		}

		public ICommand DistancesCommand
		{
			get
			{
				return _DistancesCommand;
			}

			private set
			{
				// Each measurement command owns its field. Two properties must not share a field,
				// or one setter would silently change what the other getter returns.
				if (Equals(_DistancesCommand, value))
					return;

				_DistancesCommand = value;
				OnPropertyChanged(PropertyNames.DistancesCommand);
			}
		}

		public ICommand CentroidCoordinatesCommand
		{
			get
			{
				return _CentroidCoordinatesCommand;
			}

			private set
			{
				if (Equals(_CentroidCoordinatesCommand, value))
					return;

				_CentroidCoordinatesCommand = value;
				OnPropertyChanged(PropertyNames.CentroidCoordinatesCommand);
			}
		}

		public ICommand RingsThroughAtomCommand
		{
			get
			{
				return _RingsThroughAtomCommand;
			}

			private set
			{
				if (Equals(_RingsThroughAtomCommand, value))
					return;

				_RingsThroughAtomCommand = value;
				OnPropertyChanged(PropertyNames.RingsThroughAtomCommand);
			}
		}

		public ICommand LineThroughPointsCommand
		{
			get
			{
				return _LineThroughPointsCommand;
			}

			private set
			{
				if (Equals(_LineThroughPointsCommand, value))
					return;

				_LineThroughPointsCommand = value;
				OnPropertyChanged(PropertyNames.LineThroughPointsCommand);
			}
		}

		public ICommand PlaneThroughPointsCommand
		{
			get
			{
				return _PlaneThroughPointsCommand;
			}

			private set
			{
				if (Equals(_PlaneThroughPointsCommand, value))
					return;

				_PlaneThroughPointsCommand = value;
				OnPropertyChanged(PropertyNames.PlaneThroughPointsCommand);
			}
		}

		public ICommand DistanceFromPlaneCommand
		{
			get
			{
				return _DistanceFromPlaneCommand;
			}

			private set
			{
				// A null assignment over an existing command is announced, leaving bound controls
				// with no command to run.
				if (Equals(_DistanceFromPlaneCommand, value))
					return;

				_DistanceFromPlaneCommand = value;
				OnPropertyChanged(PropertyNames.DistanceFromPlaneCommand);
			}
		}

		public ICommand DistanceBetweenPlanesCommand
		{
			get
			{
				return _DistanceBetweenPlanesCommand;
			}

			private set
			{
				if (Equals(_DistanceBetweenPlanesCommand, value))
					return;

				_DistanceBetweenPlanesCommand = value;
				OnPropertyChanged(PropertyNames.DistanceBetweenPlanesCommand);
			}
		}

		public ICommand AngleBetweenPlanesCommand
		{
			get
			{
				return _AngleBetweenPlanesCommand;
			}

			private set
			{
				if (Equals(_AngleBetweenPlanesCommand, value))
					return;

				_AngleBetweenPlanesCommand = value;
				OnPropertyChanged(PropertyNames.AngleBetweenPlanesCommand);
			}
		}

		/// <summary>
		/// This is the last property of the region. A new property added after it needs its own
		/// backing field and PropertyNames entry, because its setter compares, stores and notifies
		/// under those two names.
		/// </summary>
		public ICommand AngleBetweenMoleculesCommand
		{
			get
			{
				return _AngleBetweenMoleculesCommand;
			}

			private set
			{
				if (Equals(_AngleBetweenMoleculesCommand, value))
					return;

				_AngleBetweenMoleculesCommand = value;
				OnPropertyChanged(PropertyNames.AngleBetweenMoleculesCommand);
			}
		}

		#endregion
	}
}
