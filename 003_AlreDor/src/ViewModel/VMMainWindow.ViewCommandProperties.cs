/*
 * Exposes the main window's commands, plus a label header and three view-direction header strings,
 * as bindable properties on the view model, each backed by a private field. Every property follows
 * one pattern: a public getter returns the field, and a private setter ignores a value equal to
 * the current one, otherwise stores it and then calls OnPropertyChanged with a name constant from
 * WinCM.PropertyNames. Because the setters are private, only members of VMMainWindow can assign
 * these values, and a bound view learns of a replacement only through that notification.
 */
namespace AlreDor.ViewModel
{
	using System;
	using System.ComponentModel;
	using System.Windows.Input;
	using CMDragDrop.Wpf;

	/// <summary>
	/// View model for main application window.
	/// </summary>
	public partial class VMMainWindow : DefaultDropHandler, INotifyPropertyChanged
	{
		/// <summary>
		/// Gets InfoCommand
		/// </summary>
		public ICommand InfoCommand
		{
			// Reading has no side effect and creates nothing, so a binding may call it any number
			// of times; it returns whatever the field currently holds, which is null if the field
			// has not been given a command yet.
			get => this.infoCommand;
			// The setter is private, so views and other types can only read the command; every
			// assignment has to come from a member of VMMainWindow and passes through the equality
			// check below.
			private set
			{
				// The static object.Equals returns true for the same reference or for two nulls,
				// false when only one side is null, and otherwise defers to the stored command's
				// Equals; a true result ends the setter with no notification.
				if (Equals(this.infoCommand, value))
					return;
				// The field is written before the notification, so a listener that reads
				// InfoCommand while handling it gets the new command, not the previous one.
				this.infoCommand = value;
				// The name passed on is the WinCM.PropertyNames constant, not a literal; whatever
				// text it holds is the name listeners receive, so a binding on this property
				// refreshes when that text matches the path it watches.
				this.OnPropertyChanged(global::WinCM.PropertyNames.InfoCommand);
			}
		}
		/// <summary>
		/// Gets StructureCommand
		/// </summary>
		public ICommand StructureCommand
		{
			get => this.structureCommand;
			private set
			{
				// Worked case: starting from an empty field, assigning command X notifies,
				// assigning X again exits here and raises nothing, and assigning another command Y
				// stores Y and notifies, so the sequence X, X, Y gives two notifications, not
				// three.
				if (Equals(this.structureCommand, value))
					return;
				this.structureCommand = value;
				this.OnPropertyChanged(global::WinCM.PropertyNames.StructureCommand);
			}
		}
		/// <summary>
		/// Gets SelectionCommand
		/// </summary>
		public ICommand SelectionCommand
		{
			get => this.selectionCommand;
			private set
			{
				// With a null field, Equals(null, command) is false, so the first non-null
				// assignment is always stored and announced.
				if (Equals(this.selectionCommand, value))
					return;
				this.selectionCommand = value;
				// Only the SelectionCommand name is passed, so replacing this command leaves
				// bindings on the other commands in this class untouched.
				this.OnPropertyChanged(global::WinCM.PropertyNames.SelectionCommand);
			}
		}
		/// <summary>
		/// Gets GridCommand
		/// </summary>
		public ICommand GridCommand
		{
			get => this.gridCommand;
			private set
			{
				// If the command type overrides Equals, a new instance that compares equal to the
				// stored one counts as no change: the setter returns early and the field keeps the
				// older instance.
				if (Equals(this.gridCommand, value))
					return;
				this.gridCommand = value;
				this.OnPropertyChanged(global::WinCM.PropertyNames.GridCommand);
			}
		}
		/// <summary>
		/// Gets RulerCommand
		/// </summary>
		public ICommand RulerCommand
		{
			get => this.rulerCommand;
			private set
			{
				// Assigning null over a stored command is a change, since only one side is null;
				// the field is cleared and listeners are told, so a binding on RulerCommand then
				// reads null.
				if (Equals(this.rulerCommand, value))
					return;
				this.rulerCommand = value;
				this.OnPropertyChanged(global::WinCM.PropertyNames.RulerCommand);
			}
		}
		/// <summary>
		/// Gets LegendCommand
		/// </summary>
		public ICommand LegendCommand
		{
			get => this.legendCommand;
			private set
			{
				// The check compares against this property's own field only; the same command
				// object may be held by another property here without affecting whether
				// LegendCommand is treated as changed.
				if (Equals(this.legendCommand, value))
					return;
				this.legendCommand = value;
				this.OnPropertyChanged(global::WinCM.PropertyNames.LegendCommand);
			}
		}
		/// <summary>
		/// Gets ScaleBarCommand
		/// </summary>
		public ICommand ScaleBarCommand
		{
			get => this.scaleBarCommand;
			private set
			{
				if (Equals(this.scaleBarCommand, value))
					return;
				this.scaleBarCommand = value;
				// Each accepted assignment makes exactly one OnPropertyChanged call; assigning N
				// different commands in turn gives N calls, one per step, not a single call at the
				// end.
				this.OnPropertyChanged(global::WinCM.PropertyNames.ScaleBarCommand);
			}
		}
		/// <summary>
		/// Gets ClusterCommand
		/// </summary>
		public ICommand ClusterCommand
		{
			get => this.clusterCommand;
			private set
			{
				// For two different instances the result rests entirely on the command type's
				// Equals; with the default reference equality, any new instance counts as a change
				// even if it behaves the same.
				if (Equals(this.clusterCommand, value))
					return;
				this.clusterCommand = value;
				this.OnPropertyChanged(global::WinCM.PropertyNames.ClusterCommand);
			}
		}
		/// <summary>
		/// Gets TidyCommand
		/// </summary>
		public ICommand TidyCommand
		{
			get => this.tidyCommand;
			private set
			{
				// The early return means a repeated assignment of the same TidyCommand object
				// never refreshes its bindings.
				if (Equals(this.tidyCommand, value))
					return;
				this.tidyCommand = value;
				this.OnPropertyChanged(global::WinCM.PropertyNames.TidyCommand);
			}
		}
		/// <summary>
		/// Gets AnnotationCommand
		/// </summary>
		public ICommand AnnotationCommand
		{
			get => this.annotationCommand;
			private set
			{
				if (Equals(this.annotationCommand, value))
					return;
				this.annotationCommand = value;
				this.OnPropertyChanged(global::WinCM.PropertyNames.AnnotationCommand);
			}
		}
		/// <summary>
		/// Gets ZoomInCommand
		/// </summary>
		public ICommand ZoomInCommand
		{
			get => this.zoomInCommand;
			private set
			{
				// ZoomInCommand and ZoomOutCommand live in separate fields and are checked
				// separately; setting one never touches the other, even when both are given the
				// same command object.
				if (Equals(this.zoomInCommand, value))
					return;
				this.zoomInCommand = value;
				this.OnPropertyChanged(global::WinCM.PropertyNames.ZoomInCommand);
			}
		}
		/// <summary>
		/// Gets ZoomOutCommand
		/// </summary>
		public ICommand ZoomOutCommand
		{
			get => this.zoomOutCommand;
			private set
			{
				if (Equals(this.zoomOutCommand, value))
					return;
				this.zoomOutCommand = value;
				this.OnPropertyChanged(global::WinCM.PropertyNames.ZoomOutCommand);
			}
		}
		/// <summary>
		/// Gets AutoScaleCommand
		/// </summary>
		public ICommand AutoScaleCommand
		{
			get => this.autoScaleCommand;
			private set
			{
				// A value that passes this check is stored as given: the setter neither copies nor
				// wraps the reference, so later reads return that very object.
				if (Equals(this.autoScaleCommand, value))
					return;
				this.autoScaleCommand = value;
				this.OnPropertyChanged(global::WinCM.PropertyNames.AutoScaleCommand);
			}
		}
		/// <summary>
		/// Gets AutoCentreCommand
		/// </summary>
		public ICommand AutoCentreCommand
		{
			get => this.autoCentreCommand;
			private set
			{
				if (Equals(this.autoCentreCommand, value))
					return;
				this.autoCentreCommand = value;
				this.OnPropertyChanged(global::WinCM.PropertyNames.AutoCentreCommand);
			}
		}
		/// <summary>
		/// Gets AutoCentreBoundingBoxCommand
		/// </summary>
		public ICommand AutoCentreBoundingBoxCommand
		{
			get => this.autoCentreBoundingBoxCommand;
			private set
			{
				// Two nulls compare equal here, so clearing AutoCentreBoundingBoxCommand when it
				// is already null does nothing visible.
				if (Equals(this.autoCentreBoundingBoxCommand, value))
					return;
				this.autoCentreBoundingBoxCommand = value;
				this.OnPropertyChanged(global::WinCM.PropertyNames.AutoCentreBoundingBoxCommand);
			}
		}
		/// <summary>
		/// Gets MoveStructuresCommand
		/// </summary>
		public ICommand MoveStructuresCommand
		{
			get => this.moveStructuresCommand;
			private set
			{
				// Nothing here validates the value; any ICommand, or null, that differs from the
				// current one is accepted without further checks.
				if (Equals(this.moveStructuresCommand, value))
					return;
				this.moveStructuresCommand = value;
				this.OnPropertyChanged(global::WinCM.PropertyNames.MoveStructuresCommand);
			}
		}
		/// <summary>
		/// Gets RelaxStructureToolbarCommand
		/// </summary>
		public ICommand RelaxStructureToolbarCommand
		{
			get => this.relaxStructureToolbarCommand;
			private set
			{
				if (Equals(this.relaxStructureToolbarCommand, value))
					return;
				this.relaxStructureToolbarCommand = value;
				this.OnPropertyChanged(global::WinCM.PropertyNames.RelaxStructureToolbarCommand);
			}
		}
		/// <summary>
		/// Gets MemoryCommand
		/// </summary>
		public ICommand MemoryCommand
		{
			// Notification happens only in the setter, so changes made inside the stored command
			// object itself, without assigning a new one, are not announced by this property.
			get => this.memoryCommand;
			private set
			{
				if (Equals(this.memoryCommand, value))
					return;
				this.memoryCommand = value;
				this.OnPropertyChanged(global::WinCM.PropertyNames.MemoryCommand);
			}
		}
		/// <summary>
		/// Gets DeleteSelectionCommand
		/// </summary>
		public ICommand DeleteSelectionCommand
		{
			// Only ICommand is exposed, so bound controls see Execute, CanExecute and
			// CanExecuteChanged and nothing of the concrete type stored in deleteSelectionCommand.
			get => this.deleteSelectionCommand;
			private set
			{
				if (Equals(this.deleteSelectionCommand, value))
					return;
				this.deleteSelectionCommand = value;
				this.OnPropertyChanged(global::WinCM.PropertyNames.DeleteSelectionCommand);
			}
		}
		/// <summary>
		/// Gets CloseCommand
		/// </summary>
		public ICommand CloseCommand
		{
			get => this.closeCommand;
			private set
			{
				if (Equals(this.closeCommand, value))
					return;
				this.closeCommand = value;
				this.OnPropertyChanged(global::WinCM.PropertyNames.CloseCommand);
			}
		}
		/// <summary>
		/// Gets CopyGraphicsCommand
		/// </summary>
		public ICommand CopyGraphicsCommand
		{
			get => this.copyGraphicsCommand;
			private set
			{
				if (Equals(this.copyGraphicsCommand, value))
					return;
				this.copyGraphicsCommand = value;
				this.OnPropertyChanged(global::WinCM.PropertyNames.CopyGraphicsCommand);
			}
		}
		/// <summary>
		/// Gets KeywordsCommand
		/// </summary>
		public ICommand KeywordsCommand
		{
			get => this.keywordsCommand;
			private set
			{
				if (Equals(this.keywordsCommand, value))
					return;
				this.keywordsCommand = value;
				this.OnPropertyChanged(global::WinCM.PropertyNames.KeywordsCommand);
			}
		}
		/// <summary>
		/// Gets PreferencesCommand
		/// </summary>
		public ICommand PreferencesCommand
		{
			get => this.preferencesCommand;
			private set
			{
				// The early return comes before any write, so a rejected value leaves both the
				// field and the view untouched.
				if (Equals(this.preferencesCommand, value))
					return;
				this.preferencesCommand = value;
				this.OnPropertyChanged(global::WinCM.PropertyNames.PreferencesCommand);
			}
		}
		/// <summary>
		/// Gets SelectAllCommand
		/// </summary>
		public ICommand SelectAllCommand
		{
			get => this.selectAllCommand;
			private set
			{
				// SelectAllCommand and DeselectAllCommand are independent; each notifies under its
				// own name only, so replacing both gives two separate notifications.
				if (Equals(this.selectAllCommand, value))
					return;
				this.selectAllCommand = value;
				this.OnPropertyChanged(global::WinCM.PropertyNames.SelectAllCommand);
			}
		}
		/// <summary>
		/// Gets DeselectAllCommand
		/// </summary>
		public ICommand DeselectAllCommand
		{
			get => this.deselectAllCommand;
			private set
			{
				if (Equals(this.deselectAllCommand, value))
					return;
				this.deselectAllCommand = value;
				this.OnPropertyChanged(global::WinCM.PropertyNames.DeselectAllCommand);
			}
		}
		/// <summary>
		/// Gets SelectAllAtomsCommand
		/// </summary>
		public ICommand SelectAllAtomsCommand
		{
			get => this.selectAllAtomsCommand;
			private set
			{
				if (Equals(this.selectAllAtomsCommand, value))
					return;
				this.selectAllAtomsCommand = value;
				this.OnPropertyChanged(global::WinCM.PropertyNames.SelectAllAtomsCommand);
			}
		}
		/// <summary>
		/// Gets InvertAtomSelectionCommand
		/// </summary>
		public ICommand InvertAtomSelectionCommand
		{
			get => this.invertAtomSelectionCommand;
			private set
			{
				if (Equals(this.invertAtomSelectionCommand, value))
					return;
				this.invertAtomSelectionCommand = value;
				this.OnPropertyChanged(global::WinCM.PropertyNames.InvertAtomSelectionCommand);
			}
		}
		/// <summary>
		/// Gets SelectAllBondsCommand
		/// </summary>
		public ICommand SelectAllBondsCommand
		{
			get => this.selectAllBondsCommand;
			private set
			{
				if (Equals(this.selectAllBondsCommand, value))
					return;
				this.selectAllBondsCommand = value;
				this.OnPropertyChanged(global::WinCM.PropertyNames.SelectAllBondsCommand);
			}
		}
		/// <summary>
		/// Gets SelectAllVectorsCommand
		/// </summary>
		public ICommand SelectAllVectorsCommand
		{
			get => this.selectAllVectorsCommand;
			private set
			{
				if (Equals(this.selectAllVectorsCommand, value))
					return;
				this.selectAllVectorsCommand = value;
				this.OnPropertyChanged(global::WinCM.PropertyNames.SelectAllVectorsCommand);
			}
		}
		/// <summary>
		/// Gets SelectAllAnnotationsCommand
		/// </summary>
		public ICommand SelectAllAnnotationsCommand
		{
			get => this.selectAllAnnotationsCommand;
			private set
			{
				if (Equals(this.selectAllAnnotationsCommand, value))
					return;
				this.selectAllAnnotationsCommand = value;
				this.OnPropertyChanged(global::WinCM.PropertyNames.SelectAllAnnotationsCommand);
			}
		}
		/// <summary>
		/// Gets FindAtomCommand
		/// </summary>
		public ICommand FindAtomCommand
		{
			// Bindings that read FindAtomCommand while the field holds no command see null; a
			// later first assignment reaches them through the notification in the setter.
			get => this.findAtomCommand;
			private set
			{
				if (Equals(this.findAtomCommand, value))
					return;
				this.findAtomCommand = value;
				this.OnPropertyChanged(global::WinCM.PropertyNames.FindAtomCommand);
			}
		}
		/// <summary>
		/// Gets EditDefaultColoursCommand
		/// </summary>
		public ICommand EditDefaultColoursCommand
		{
			get => this.editDefaultColoursCommand;
			private set
			{
				if (Equals(this.editDefaultColoursCommand, value))
					return;
				this.editDefaultColoursCommand = value;
				this.OnPropertyChanged(global::WinCM.PropertyNames.EditDefaultColoursCommand);
			}
		}
		/// <summary>
		/// Gets EditDefaultRadiiCommand
		/// </summary>
		public ICommand EditDefaultRadiiCommand
		{
			get => this.editDefaultRadiiCommand;
			private set
			{
				if (Equals(this.editDefaultRadiiCommand, value))
					return;
				this.editDefaultRadiiCommand = value;
				this.OnPropertyChanged(global::WinCM.PropertyNames.EditDefaultRadiiCommand);
			}
		}
		/// <summary>
		/// Gets ApplyColoursToAllStructuresCommand
		/// </summary>
		public ICommand ApplyColoursToAllStructuresCommand
		{
			get => this.applyColoursToAllStructuresCommand;
			private set
			{
				// Setting the four apply-to-all commands in turn from empty fields gives four
				// separate notifications, each under its own name, because each setter checks and
				// notifies only for its own field.
				if (Equals(this.applyColoursToAllStructuresCommand, value))
					return;
				this.applyColoursToAllStructuresCommand = value;
				this.OnPropertyChanged(global::WinCM.PropertyNames.ApplyColoursToAllStructuresCommand);
			}
		}
		/// <summary>
		/// Gets ApplyDefaultColoursToAllStructuresCommand
		/// </summary>
		public ICommand ApplyDefaultColoursToAllStructuresCommand
		{
			get => this.applyDefaultColoursToAllStructuresCommand;
			private set
			{
				if (Equals(this.applyDefaultColoursToAllStructuresCommand, value))
					return;
				this.applyDefaultColoursToAllStructuresCommand = value;
				this.OnPropertyChanged(global::WinCM.PropertyNames.ApplyDefaultColoursToAllStructuresCommand);
			}
		}
		/// <summary>
		/// Gets ApplyRadiiToAllStructuresCommand
		/// </summary>
		public ICommand ApplyRadiiToAllStructuresCommand
		{
			get => this.applyRadiiToAllStructuresCommand;
			private set
			{
				if (Equals(this.applyRadiiToAllStructuresCommand, value))
					return;
				this.applyRadiiToAllStructuresCommand = value;
				this.OnPropertyChanged(global::WinCM.PropertyNames.ApplyRadiiToAllStructuresCommand);
			}
		}
		/// <summary>
		/// Gets ApplyDefaultRadiiToAllStructuresCommand
		/// </summary>
		public ICommand ApplyDefaultRadiiToAllStructuresCommand
		{
			get => this.applyDefaultRadiiToAllStructuresCommand;
			private set
			{
				if (Equals(this.applyDefaultRadiiToAllStructuresCommand, value))
					return;
				this.applyDefaultRadiiToAllStructuresCommand = value;
				this.OnPropertyChanged(global::WinCM.PropertyNames.ApplyDefaultRadiiToAllStructuresCommand);
			}
		}
		/// <summary>
		/// Gets ToolstripCommand
		/// </summary>
		public ICommand ToolstripCommand
		{
			get => this.toolstripCommand;
			private set
			{
				if (Equals(this.toolstripCommand, value))
					return;
				this.toolstripCommand = value;
				this.OnPropertyChanged(global::WinCM.PropertyNames.ToolstripCommand);
			}
		}
		/// <summary>
		/// Gets ModelCommand
		/// </summary>
		public ICommand ModelCommand
		{
			get => this.modelCommand;
			private set
			{
				if (Equals(this.modelCommand, value))
					return;
				this.modelCommand = value;
				this.OnPropertyChanged(global::WinCM.PropertyNames.ModelCommand);
			}
		}
		/// <summary>
		/// Gets AddTitleCommand
		/// </summary>
		public ICommand AddTitleCommand
		{
			get => this.addTitleCommand;
			private set
			{
				// If the stored command's Equals throws, the exception leaves this setter before
				// the field is written, so the old command stays in place and nothing is notified.
				if (Equals(this.addTitleCommand, value))
					return;
				this.addTitleCommand = value;
				this.OnPropertyChanged(global::WinCM.PropertyNames.AddTitleCommand);
			}
		}
		/// <summary>
		/// Gets AddAllTitlesCommand
		/// </summary>
		public ICommand AddAllTitlesCommand
		{
			get => this.addAllTitlesCommand;
			private set
			{
				if (Equals(this.addAllTitlesCommand, value))
					return;
				this.addAllTitlesCommand = value;
				this.OnPropertyChanged(global::WinCM.PropertyNames.AddAllTitlesCommand);
			}
		}
		/// <summary>
		/// Gets ChangeBackgroundCommand
		/// </summary>
		public ICommand ChangeBackgroundCommand
		{
			get => this.changeBackgroundCommand;
			private set
			{
				if (Equals(this.changeBackgroundCommand, value))
					return;
				this.changeBackgroundCommand = value;
				this.OnPropertyChanged(global::WinCM.PropertyNames.ChangeBackgroundCommand);
			}
		}
		/// <summary>
		/// Gets UnitCellCommand
		/// </summary>
		public ICommand UnitCellCommand
		{
			get => this.unitCellCommand;
			private set
			{
				if (Equals(this.unitCellCommand, value))
					return;
				this.unitCellCommand = value;
				this.OnPropertyChanged(global::WinCM.PropertyNames.UnitCellCommand);
			}
		}
		/// <summary>
		/// Gets AxesCommand
		/// </summary>
		public ICommand AxesCommand
		{
			get => this.axesCommand;
			private set
			{
				if (Equals(this.axesCommand, value))
					return;
				this.axesCommand = value;
				this.OnPropertyChanged(global::WinCM.PropertyNames.AxesCommand);
			}
		}
		/// <summary>
		/// Gets DepthFadingCommand
		/// </summary>
		public ICommand DepthFadingCommand
		{
			get => this.depthFadingCommand;
			private set
			{
				if (Equals(this.depthFadingCommand, value))
					return;
				this.depthFadingCommand = value;
				this.OnPropertyChanged(global::WinCM.PropertyNames.DepthFadingCommand);
			}
		}
		/// <summary>
		/// Gets StereoCommand
		/// </summary>
		public ICommand StereoCommand
		{
			get => this.stereoCommand;
			private set
			{
				if (Equals(this.stereoCommand, value))
					return;
				this.stereoCommand = value;
				this.OnPropertyChanged(global::WinCM.PropertyNames.StereoCommand);
			}
		}
		/// <summary>
		/// Gets StereoModeCommand
		/// </summary>
		public ICommand StereoModeCommand
		{
			get => this.stereoModeCommand;
			private set
			{
				if (Equals(this.stereoModeCommand, value))
					return;
				this.stereoModeCommand = value;
				this.OnPropertyChanged(global::WinCM.PropertyNames.StereoModeCommand);
			}
		}
		/// <summary>
		/// Gets PerspectiveCommand
		/// </summary>
		public ICommand PerspectiveCommand
		{
			get => this.perspectiveCommand;
			private set
			{
				if (Equals(this.perspectiveCommand, value))
					return;
				this.perspectiveCommand = value;
				this.OnPropertyChanged(global::WinCM.PropertyNames.PerspectiveCommand);
			}
		}
		/// <summary>
		/// Gets SurfaceCommand
		/// </summary>
		public ICommand SurfaceCommand
		{
			get => this.surfaceCommand;
			private set
			{
				if (Equals(this.surfaceCommand, value))
					return;
				this.surfaceCommand = value;
				this.OnPropertyChanged(global::WinCM.PropertyNames.SurfaceCommand);
			}
		}
		/// <summary>
		/// Gets LabelCommand
		/// </summary>
		public ICommand LabelCommand
		{
			get => this.labelCommand;
			private set
			{
				if (Equals(this.labelCommand, value))
					return;
				this.labelCommand = value;
				this.OnPropertyChanged(global::WinCM.PropertyNames.LabelCommand);
			}
		}

		/// <summary>
		/// Gets LabelCommandHeader
		/// </summary>
		public string LabelCommandHeader
		{
			// Unlike the command properties, this is plain text read straight from
			// labelCommandHeader; it can change while LabelCommand stays the same, and the
			// reverse.
			get => this.labelCommandHeader;
			// Private here as well, so the header can only be changed by members of VMMainWindow;
			// a bound view reads it but cannot write it back through this property.
			private set
			{
				// Strings are compared ordinally, character by character with no culture or case
				// folding: "Show Labels" against "Show labels" counts as a change and notifies,
				// two nulls are equal, and a null against an empty string is not.
				if (String.Equals(this.labelCommandHeader, value, StringComparison.Ordinal))
					return;
				// Because any difference in characters overwrites the field, the stored header
				// always has the exact text, casing included, of the last assignment that got past
				// the check.
				this.labelCommandHeader = value;
				// Only the header's own name is raised; bindings on LabelCommand are not refreshed
				// by a header change.
				this.OnPropertyChanged(global::WinCM.PropertyNames.LabelCommandHeader);
			}
		}
		/// <summary>
		/// Gets ShowCloseContactsCommand
		/// </summary>
		public ICommand ShowCloseContactsCommand
		{
			get => this.showCloseContactsCommand;
			private set
			{
				if (Equals(this.showCloseContactsCommand, value))
					return;
				this.showCloseContactsCommand = value;
				this.OnPropertyChanged(global::WinCM.PropertyNames.ShowCloseContactsCommand);
			}
		}
		/// <summary>
		/// Gets SetViewDirectionCommand
		/// </summary>
		public ICommand SetViewDirectionCommand
		{
			get => this.setViewDirectionCommand;
			private set
			{
				if (Equals(this.setViewDirectionCommand, value))
					return;
				this.setViewDirectionCommand = value;
				this.OnPropertyChanged(global::WinCM.PropertyNames.SetViewDirectionCommand);
			}
		}
		/// <summary>
		/// Gets ViewAlongSelectionCommand
		/// </summary>
		public ICommand ViewAlongSelectionCommand
		{
			get => this.viewAlongSelectionCommand;
			private set
			{
				if (Equals(this.viewAlongSelectionCommand, value))
					return;
				this.viewAlongSelectionCommand = value;
				this.OnPropertyChanged(global::WinCM.PropertyNames.ViewAlongSelectionCommand);
			}
		}
		/// <summary>
		/// Gets ViewLatticePlaneHorizontallyCommand
		/// </summary>
		public ICommand ViewLatticePlaneHorizontallyCommand
		{
			get => this.viewLatticePlaneHorizontallyCommand;
			private set
			{
				if (Equals(this.viewLatticePlaneHorizontallyCommand, value))
					return;
				this.viewLatticePlaneHorizontallyCommand = value;
				this.OnPropertyChanged(global::WinCM.PropertyNames.ViewLatticePlaneHorizontallyCommand);
			}
		}
		/// <summary>
		/// Gets ViewPerpendicularToSelectionCommand
		/// </summary>
		public ICommand ViewPerpendicularToSelectionCommand
		{
			get => this.viewPerpendicularToSelectionCommand;
			private set
			{
				if (Equals(this.viewPerpendicularToSelectionCommand, value))
					return;
				this.viewPerpendicularToSelectionCommand = value;
				this.OnPropertyChanged(global::WinCM.PropertyNames.ViewPerpendicularToSelectionCommand);
			}
		}
		/// <summary>
		/// Gets SetViewDirectionACommand
		/// </summary>
		public ICommand SetViewDirectionACommand
		{
			// The A, B and C view-direction commands and their Minus forms are six independent
			// properties, each with its own field, so replacing one raises one notification.
			get => this.setViewDirectionACommand;
			private set
			{
				if (Equals(this.setViewDirectionACommand, value))
					return;
				this.setViewDirectionACommand = value;
				this.OnPropertyChanged(global::WinCM.PropertyNames.SetViewDirectionACommand);
			}
		}
		/// <summary>
		/// Gets SetViewDirectionBCommand
		/// </summary>
		public ICommand SetViewDirectionBCommand
		{
			get => this.setViewDirectionBCommand;
			private set
			{
				if (Equals(this.setViewDirectionBCommand, value))
					return;
				this.setViewDirectionBCommand = value;
				this.OnPropertyChanged(global::WinCM.PropertyNames.SetViewDirectionBCommand);
			}
		}
		/// <summary>
		/// Gets SetViewDirectionCCommand
		/// </summary>
		public ICommand SetViewDirectionCCommand
		{
			get => this.setViewDirectionCCommand;
			private set
			{
				if (Equals(this.setViewDirectionCCommand, value))
					return;
				this.setViewDirectionCCommand = value;
				this.OnPropertyChanged(global::WinCM.PropertyNames.SetViewDirectionCCommand);
			}
		}
		/// <summary>
		/// Gets SetViewDirectionMinusACommand
		/// </summary>
		public ICommand SetViewDirectionMinusACommand
		{
			get => this.setViewDirectionMinusACommand;
			private set
			{
				if (Equals(this.setViewDirectionMinusACommand, value))
					return;
				this.setViewDirectionMinusACommand = value;
				this.OnPropertyChanged(global::WinCM.PropertyNames.SetViewDirectionMinusACommand);
			}
		}
		/// <summary>
		/// Gets SetViewDirectionMinusBCommand
		/// </summary>
		public ICommand SetViewDirectionMinusBCommand
		{
			get => this.setViewDirectionMinusBCommand;
			private set
			{
				if (Equals(this.setViewDirectionMinusBCommand, value))
					return;
				this.setViewDirectionMinusBCommand = value;
				this.OnPropertyChanged(global::WinCM.PropertyNames.SetViewDirectionMinusBCommand);
			}
		}
		/// <summary>
		/// Gets SetViewDirectionMinusCCommand
		/// </summary>
		public ICommand SetViewDirectionMinusCCommand
		{
			get => this.setViewDirectionMinusCCommand;
			private set
			{
				if (Equals(this.setViewDirectionMinusCCommand, value))
					return;
				this.setViewDirectionMinusCCommand = value;
				this.OnPropertyChanged(global::WinCM.PropertyNames.SetViewDirectionMinusCCommand);
			}
		}

		/// <summary>
		/// Gets SetViewDirectionACommandHeader
		/// </summary>
		public string SetViewDirectionACommandHeader
		{
			// The A, B and C header strings follow the same ordinal rule as the label header, and
			// each can be set without touching its command.
			get => this.setViewDirectionACommandHeader;
			private set
			{
				// Example: changing this header from "a" to "A" is a change under ordinal
				// comparison, so the field is overwritten and one notification goes out; assigning
				// "A" again afterwards returns here.
				if (String.Equals(this.setViewDirectionACommandHeader, value, StringComparison.Ordinal))
					return;
				this.setViewDirectionACommandHeader = value;
				this.OnPropertyChanged(global::WinCM.PropertyNames.SetViewDirectionACommandHeader);
			}
		}
		/// <summary>
		/// Gets SetViewDirectionBCommandHeader
		/// </summary>
		public string SetViewDirectionBCommandHeader
		{
			get => this.setViewDirectionBCommandHeader;
			private set
			{
				if (String.Equals(this.setViewDirectionBCommandHeader, value, StringComparison.Ordinal))
					return;
				this.setViewDirectionBCommandHeader = value;
				this.OnPropertyChanged(global::WinCM.PropertyNames.SetViewDirectionBCommandHeader);
			}
		}
		/// <summary>
		/// Gets SetViewDirectionCCommandHeader
		/// </summary>
		public string SetViewDirectionCCommandHeader
		{
			get => this.setViewDirectionCCommandHeader;
			private set
			{
				// Setting all three headers to new text gives three notifications, one per header,
				// in the order the assignments are made.
				if (String.Equals(this.setViewDirectionCCommandHeader, value, StringComparison.Ordinal))
					return;
				this.setViewDirectionCCommandHeader = value;
				this.OnPropertyChanged(global::WinCM.PropertyNames.SetViewDirectionCCommandHeader);
			}
		}
		/// <summary>
		/// Gets SetRotationAngleCommand
		/// </summary>
		public ICommand SetRotationAngleCommand
		{
			get => this.setRotationAngleCommand;
			private set
			{
				if (Equals(this.setRotationAngleCommand, value))
					return;
				this.setRotationAngleCommand = value;
				this.OnPropertyChanged(global::WinCM.PropertyNames.SetRotationAngleCommand);
			}
		}
		/// <summary>
		/// Gets SetScaleCommand
		/// </summary>
		public ICommand SetScaleCommand
		{
			get => this.setScaleCommand;
			private set
			{
				if (Equals(this.setScaleCommand, value))
					return;
				this.setScaleCommand = value;
				this.OnPropertyChanged(global::WinCM.PropertyNames.SetScaleCommand);
			}
		}
		/// <summary>
		/// Gets CentreOnSelectionCommand
		/// </summary>
		public ICommand CentreOnSelectionCommand
		{
			get => this.centreOnSelectionCommand;
			private set
			{
				if (Equals(this.centreOnSelectionCommand, value))
					return;
				this.centreOnSelectionCommand = value;
				this.OnPropertyChanged(global::WinCM.PropertyNames.CentreOnSelectionCommand);
			}
		}
		/// <summary>
		/// Gets SpinCommand
		/// </summary>
		public ICommand SpinCommand
		{
			get => this.spinCommand;
			private set
			{
				// SpinCommand and AdjustSpinCommand are guarded separately, so replacing one
				// leaves the other's field and bindings as they were.
				if (Equals(this.spinCommand, value))
					return;
				this.spinCommand = value;
				this.OnPropertyChanged(global::WinCM.PropertyNames.SpinCommand);
			}
		}
		/// <summary>
		/// Gets AdjustSpinCommand
		/// </summary>
		public ICommand AdjustSpinCommand
		{
			get => this.adjustSpinCommand;
			private set
			{
				if (Equals(this.adjustSpinCommand, value))
					return;
				this.adjustSpinCommand = value;
				this.OnPropertyChanged(global::WinCM.PropertyNames.AdjustSpinCommand);
			}
		}
		/// <summary>
		/// Gets AnimateCommand
		/// </summary>
		public ICommand AnimateCommand
		{
			get => this.animateCommand;
			private set
			{
				// The stored command's Equals is the one called, with the new value as its
				// argument, and only when neither side is null and they are not the same
				// reference.
				if (Equals(this.animateCommand, value))
					return;
				this.animateCommand = value;
				this.OnPropertyChanged(global::WinCM.PropertyNames.AnimateCommand);
			}
		}
		/// <summary>
		/// Gets PlaybackControlsCommand
		/// </summary>
		public ICommand PlaybackControlsCommand
		{
			get => this.playbackControlsCommand;
			private set
			{
				if (Equals(this.playbackControlsCommand, value))
					return;
				this.playbackControlsCommand = value;
				this.OnPropertyChanged(global::WinCM.PropertyNames.PlaybackControlsCommand);
			}
		}
		/// <summary>
		/// Gets SynchronizeCommand
		/// </summary>
		public ICommand SynchronizeCommand
		{
			get => this.synchronizeCommand;
			private set
			{
				if (Equals(this.synchronizeCommand, value))
					return;
				this.synchronizeCommand = value;
				this.OnPropertyChanged(global::WinCM.PropertyNames.SynchronizeCommand);
			}
		}
		/// <summary>
		/// Gets InterpolateStructuresCommand
		/// </summary>
		public ICommand InterpolateStructuresCommand
		{
			get => this.interpolateStructuresCommand;
			private set
			{
				if (Equals(this.interpolateStructuresCommand, value))
					return;
				this.interpolateStructuresCommand = value;
				this.OnPropertyChanged(global::WinCM.PropertyNames.InterpolateStructuresCommand);
			}
		}
		/// <summary>
		/// Gets SetRangeCommand
		/// </summary>
		public ICommand SetRangeCommand
		{
			get => this.setRangeCommand;
			private set
			{
				if (Equals(this.setRangeCommand, value))
					return;
				this.setRangeCommand = value;
				this.OnPropertyChanged(global::WinCM.PropertyNames.SetRangeCommand);
			}
		}
		/// <summary>
		/// Gets SphericalClusterCommand
		/// </summary>
		public ICommand SphericalClusterCommand
		{
			get => this.sphericalClusterCommand;
			private set
			{
				if (Equals(this.sphericalClusterCommand, value))
					return;
				this.sphericalClusterCommand = value;
				this.OnPropertyChanged(global::WinCM.PropertyNames.SphericalClusterCommand);
			}
		}
		/// <summary>
		/// Gets HideStrandedAtomsCommand
		/// </summary>
		public ICommand HideStrandedAtomsCommand
		{
			get => this.hideStrandedAtomsCommand;
			private set
			{
				if (Equals(this.hideStrandedAtomsCommand, value))
					return;
				this.hideStrandedAtomsCommand = value;
				this.OnPropertyChanged(global::WinCM.PropertyNames.HideStrandedAtomsCommand);
			}
		}
		/// <summary>
		/// Gets ShowAsymmetricUnitCommand
		/// </summary>
		public ICommand ShowAsymmetricUnitCommand
		{
			get => this.showAsymmetricUnitCommand;
			private set
			{
				// An equal value is dropped here, so assigning ShowAsymmetricUnitCommand
				// repeatedly with one object notifies at most once, on the assignment that first
				// stores it.
				if (Equals(this.showAsymmetricUnitCommand, value))
					return;
				this.showAsymmetricUnitCommand = value;
				// Notification comes last, after the field write, so if OnPropertyChanged throws,
				// the new command is already stored.
				this.OnPropertyChanged(global::WinCM.PropertyNames.ShowAsymmetricUnitCommand);
			}
		}
	}
}
