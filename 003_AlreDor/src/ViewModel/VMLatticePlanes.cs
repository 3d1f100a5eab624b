/*
 * Keeps a list of view-models for the current crystal's lattice planes in step with the model
 * planes behind them, and offers commands that add, delete, re-index, move, colour, slice and sort
 * those planes. OnActiveSelectionEventHandler rebuilds the list from the crystal, and Update calls
 * it whenever a LatticePlanesEvent arrives. Each view-model added to the list is hooked, so edits
 * to its display properties or Miller indices are written back to its model plane and trigger a
 * replot. The selection list decides which commands are available: changes to it or to the
 * collection re-evaluate the commands and publish a LatticePlanesSelectionEvent. Most commands act
 * on the selected view-models and change the crystal's plane list and the view-model list
 * together.
 */
using AutoMapper;
using AlreDor.Model;
using AlreDor.Services;
using CMUtils;
using Prism.Commands;
using Prism.Events;
using Prism.Ioc;
using Prism.Mvvm;
using Prism.Regions;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows.Data;
using System.Windows.Input;

using VelriRia;

namespace AlreDor.ViewModel
{
	public class VMLatticePlanes : VMInspectorPanelBase
	{
		#region Public properties

		/// <summary>
		/// Backing list with one view-model per model plane of the current crystal, in the
		/// crystal's order when rebuilt. After construction it is cleared and refilled rather than
		/// replaced.
		/// </summary>
		ObservableCollection<VMLatticePlane> _LatticePlanes;
		public ObservableCollection<VMLatticePlane> LatticePlanes
		{
			get { return _LatticePlanes; }
			protected set
			{
				// Reassigning the same instance raises nothing. Otherwise every property derived
				// from the list is re-raised, so bindings to SelectedInfo, the view and
				// HasLatticePlanes stop showing the old list.
				if (object.Equals(LatticePlanes, value)) return;
				_LatticePlanes = value;
				OnPropertyChanged(nameof(SelectedInfo));
				OnPropertyChanged(nameof(LatticesPlanesView));
				OnPropertyChanged(nameof(HasLatticePlanes));
				OnPropertyChanged(nameof(LatticePlanes));
			}
		}

		VMLatticePlane _SelectedLatticePlane;
		public VMLatticePlane SelectedLatticePlane
		{
			get { return _SelectedLatticePlane; }
			set
			{
				if (object.Equals(_SelectedLatticePlane, value)) return;
				_SelectedLatticePlane = value;
				OnPropertyChanged(nameof(SelectedLatticePlane));
			}
		}

		/// <summary>
		/// Holds the multi-selection as an untyped IList. The handlers cast its items to
		/// VMLatticePlane, so it should contain only those view-models.
		/// </summary>
		IList _SelectedLatticePlanes;
		public IList SelectedLatticePlanes
		{
			get { return _SelectedLatticePlanes; }
			set
			{
				if (object.Equals(_SelectedLatticePlanes, value)) return;
				_SelectedLatticePlanes = value;
				// SelectedInfo is re-raised before the commands re-evaluate.
				// OnSelectedLatticePlanesChanged also publishes the selection event, so listeners
				// already see the new list stored.
				OnPropertyChanged(nameof(SelectedInfo));
				OnSelectedLatticePlanesChanged();
				OnPropertyChanged(nameof(SelectedLatticePlanes));
			}
		}

		/// <summary>
		/// Example: 2 of 5 selected gives "2 of 5 planes selected". A null selection counts as 0,
		/// but LatticePlanes itself must be non-null.
		/// </summary>
		public string SelectedInfo => string.Format(CultureInfo.InvariantCulture, "{0} of {1} planes selected", SelectedLatticePlanes?.Count ?? 0, LatticePlanes.Count);

		/// <summary>
		/// Runs the same action as AddNewLatticePlaneCommand but is enabled only while nothing is
		/// selected.
		/// </summary>
		ICommand _AddNewLatticePlaneCommandByDoubleClickCommand;
		public ICommand AddNewLatticePlaneCommandByDoubleClickCommand
		{
			get { return _AddNewLatticePlaneCommandByDoubleClickCommand; }
			private set
			{
				if (object.Equals(_AddNewLatticePlaneCommandByDoubleClickCommand, value)) return;
				_AddNewLatticePlaneCommandByDoubleClickCommand = value;
				OnPropertyChanged(nameof(AddNewLatticePlaneCommandByDoubleClickCommand));
			}
		}

		ICommand _AddNewLatticePlaneCommand;
		public ICommand AddNewLatticePlaneCommand
		{
			get { return _AddNewLatticePlaneCommand; }
			private set
			{
				if (object.Equals(_AddNewLatticePlaneCommand, value)) return;
				_AddNewLatticePlaneCommand = value;
				OnPropertyChanged(nameof(AddNewLatticePlaneCommand));
			}
		}

		ICommand _DeleteLatticePlaneCommand;
		public ICommand DeleteLatticePlaneCommand
		{
			get { return _DeleteLatticePlaneCommand; }
			private set
			{
				if (object.Equals(_DeleteLatticePlaneCommand, value)) return;
				_DeleteLatticePlaneCommand = value;
				OnPropertyChanged(nameof(DeleteLatticePlaneCommand));
			}
		}

		ICommand _ChangeIndicesCommand;
		public ICommand ChangeIndicesCommand
		{
			get { return _ChangeIndicesCommand; }
			private set
			{
				if (object.Equals(_ChangeIndicesCommand, value)) return;
				_ChangeIndicesCommand = value;
				OnPropertyChanged(nameof(ChangeIndicesCommand));
			}
		}

		ICommand _InvertIndicesCommand;
		public ICommand InvertIndicesCommand
		{
			get { return _InvertIndicesCommand; }
			private set
			{
				if (object.Equals(_InvertIndicesCommand, value)) return;
				_InvertIndicesCommand = value;
				OnPropertyChanged(nameof(InvertIndicesCommand));
			}
		}

		ICommand _AddCopyCommand;
		public ICommand AddCopyCommand
		{
			get { return _AddCopyCommand; }
			private set
			{
				if (object.Equals(_AddCopyCommand, value)) return;
				_AddCopyCommand = value;
				OnPropertyChanged(nameof(AddCopyCommand));
			}
		}

		ICommand _AddInverseCommand;
		public ICommand AddInverseCommand
		{
			get { return _AddInverseCommand; }
			private set
			{
				if (object.Equals(_AddInverseCommand, value)) return;
				_AddInverseCommand = value;
				OnPropertyChanged(nameof(AddInverseCommand));
			}
		}

		ICommand _AddSymmetryRelatedCommand;
		public ICommand AddSymmetryRelatedCommand
		{
			get { return _AddSymmetryRelatedCommand; }
			private set
			{
				if (object.Equals(_AddSymmetryRelatedCommand, value)) return;
				_AddSymmetryRelatedCommand = value;
				OnPropertyChanged(nameof(AddSymmetryRelatedCommand));
			}
		}

		ICommand _AutoColourCommand;
		public ICommand AutoColourCommand
		{
			get { return _AutoColourCommand; }
			private set
			{
				if (object.Equals(_AutoColourCommand, value)) return;
				_AutoColourCommand = value;
				OnPropertyChanged(nameof(AutoColourCommand));
			}
		}
		
		ICommand _MoveToCentreCommand;
		public ICommand MoveToCentreCommand
		{
			get { return _MoveToCentreCommand; }
			private set
			{
				if (object.Equals(_MoveToCentreCommand, value)) return;
				_MoveToCentreCommand = value;
				OnPropertyChanged(nameof(MoveToCentreCommand));
			}
		}

		ICommand _MoveToInterceptsCommand;
		public ICommand MoveToInterceptsCommand
		{
			get { return _MoveToInterceptsCommand; }
			private set
			{
				if (object.Equals(_MoveToInterceptsCommand, value)) return;
				_MoveToInterceptsCommand = value;
				OnPropertyChanged(nameof(MoveToInterceptsCommand));
			}
		}
		
		ICommand _SliceCommand;
		public ICommand SliceCommand
		{
			get { return _SliceCommand; }
			private set
			{
				if (object.Equals(_SliceCommand, value)) return;
				_SliceCommand = value;
				OnPropertyChanged(nameof(SliceCommand));
			}
		}

		ICommand _InsertSpaceCommand;
		public ICommand InsertSpaceCommand
		{
			get { return _InsertSpaceCommand; }
			private set
			{
				if (object.Equals(_InsertSpaceCommand, value)) return;
				_InsertSpaceCommand = value;
				OnPropertyChanged(nameof(InsertSpaceCommand));
			}
		}

		ICommand _ViewHorizontallyCommand;
		public ICommand ViewHorizontallyCommand
		{
			get { return _ViewHorizontallyCommand; }
			private set
			{
				if (object.Equals(_ViewHorizontallyCommand, value)) return;
				_ViewHorizontallyCommand = value;
				OnPropertyChanged(nameof(ViewHorizontallyCommand));
			}
		}
	
		ICommand _MakeSlabCommand;
		public ICommand MakeSlabCommand
		{
			get { return _MakeSlabCommand; }
			private set
			{
				if (object.Equals(_MakeSlabCommand, value)) return;
				_MakeSlabCommand = value;
				OnPropertyChanged(nameof(MakeSlabCommand));
			}
		}

		ICommand _SortByHCommand;
		public ICommand SortByHCommand
		{
			get { return _SortByHCommand; }
			private set
			{
				if (object.Equals(_SortByHCommand, value)) return;
				_SortByHCommand = value;
				OnPropertyChanged(nameof(SortByHCommand));
			}
		}

		/// <summary>
		/// The getter stores the view in this field each time it runs, so OnSortByHCommand can
		/// change the sort of that same default view.
		/// </summary>
		CollectionView _LatticesPlanesView;
		public CollectionView LatticesPlanesView
		{
			get
			{
				// GetDefaultView returns the default view shared by everything bound to this
				// collection, so sort descriptions set on it apply wherever the list is shown
				// through that view.
				_LatticesPlanesView = (CollectionView)CollectionViewSource.GetDefaultView(LatticePlanes);
				return _LatticesPlanesView;
			}
		}
		
		public bool HasLatticePlanes
		{
			// Reads the crystal's model list, not the view-model list. It is false for a
			// non-crystal structure, a null plane list or an empty one.
			get { return (Structure is CMCrystal && (Structure as CMCrystal).LatticePlanes != null && (Structure as CMCrystal).LatticePlanes.Any()); }
		}

		#endregion
		#region Constructor, and services

		INavigationService NavigationService;
		IDisplayMessage DisplayMessage;
		SelectionEvent SelectionEvent;
		AtomChangeEvent AtomChangeEvent;
		LatticePlanesSelectionEvent LatticePlanesSelectionEvent;
		/// <summary>
		/// Set by the move commands while they map model values back into view-models, so
		/// VMLatticePlanes_PropertyChanged ignores those changes instead of copying them back to
		/// models and across the selection.
		/// </summary>
		bool Updating;

		public VMLatticePlanes() : base("LATTICE PLANES")
		{
			// Services come from the global Prism container, so the container must be set up
			// before this panel is constructed.
			NavigationService = Prism.Ioc.ContainerLocator.Container.Resolve<INavigationService>();
			DisplayMessage = Prism.Ioc.ContainerLocator.Container.Resolve<IDisplayMessage>();

			this.SelectionEvent = EventAggregator.GetEvent<SelectionEvent>();
			this.AtomChangeEvent = EventAggregator.GetEvent<AtomChangeEvent>();
			this.LatticePlanesSelectionEvent = EventAggregator.GetEvent<LatticePlanesSelectionEvent>();

			// Any LatticePlanesEvent rebuilds the view-model list from the crystal; the payload is
			// ignored.
			EventAggregator.GetEvent<LatticePlanesEvent>().Subscribe(o => Update());
		
			// The collection is created before its handler is attached and before
			// SelectedLatticePlanes is set, because SelectedInfo reads LatticePlanes.Count.
			LatticePlanes = new ObservableCollection<VMLatticePlane>();
			LatticePlanes.CollectionChanged += LatticePlanes_CollectionChanged;

			AddNewLatticePlaneCommand = new DelegateCommand(() => OnAddNewLatticePlaneCommand());
			// ObservesProperty re-queries can-execute whenever SelectedLatticePlanes is assigned.
			// This command is not refreshed by UpdateCommands, so that is how it stays current.
			AddNewLatticePlaneCommandByDoubleClickCommand = new DelegateCommand(() => OnAddNewLatticePlaneCommand(), () => (SelectedLatticePlanes == null || SelectedLatticePlanes.Count == 0)).ObservesProperty(() => SelectedLatticePlanes);
			DeleteLatticePlaneCommand = new DelegateCommand(() => OnDeleteLatticePlaneCommand(), () => (SelectedLatticePlanes != null && SelectedLatticePlanes.Count > 0));
			ChangeIndicesCommand = new DelegateCommand<string>((o) => OnChangeIndicesCommand(o), (o) => (SelectedLatticePlanes != null && SelectedLatticePlanes.Count > 0));
			InvertIndicesCommand = new DelegateCommand(() => OnInvertIndicesCommand(), () => (SelectedLatticePlanes != null && SelectedLatticePlanes.Count > 0));
			AddCopyCommand = new DelegateCommand(() => OnAddCopyCommand(), () => (SelectedLatticePlanes != null && SelectedLatticePlanes.Count > 0));
			AddInverseCommand = new DelegateCommand(() => OnAddInverseCommand(), () => (SelectedLatticePlanes != null && SelectedLatticePlanes.Count > 0));
			AddSymmetryRelatedCommand = new DelegateCommand(() => OnAddSymmetryRelatedCommand(), () => (SelectedLatticePlanes != null && SelectedLatticePlanes.Count > 0));
			AutoColourCommand = new DelegateCommand(() => OnAutoColourCommand());
			// Moving needs at least one selected plane and every selected plane visible; see
			// AllSelectedPlanesVisible.
			MoveToCentreCommand = new DelegateCommand(() => OnMoveToCentreCommand(), () => AllSelectedPlanesVisible());
			MoveToInterceptsCommand = new DelegateCommand(() => OnMoveToInterceptsCommand(), () => AllSelectedPlanesVisible());
			// Slice, insert-space and view-horizontally need exactly one visible selected plane
			// that is not drawn as multiple planes.
			SliceCommand = new DelegateCommand(() => OnSliceCommand(), () => OneNotMultipleSelectedPlane());
			InsertSpaceCommand = new DelegateCommand(() => OnInsertSpaceCommand(), () => OneNotMultipleSelectedPlane());
			ViewHorizontallyCommand = new DelegateCommand(() => OnViewHorizontallyCommand(), () => OneNotMultipleSelectedPlane());
			// Making a slab needs at least two planes with Show set. This is re-checked through
			// UpdateCommands after each display-property edit.
			MakeSlabCommand = new DelegateCommand(() => OnMakeSlabCommand(), () => (LatticePlanes != null && LatticePlanes.Count(l => l.Show) > 1));
			SortByHCommand = new DelegateCommand<object>((o) => OnSortByHCommand(o));

			// An empty array is used rather than null because the command handlers read
			// SelectedLatticePlanes.Count without a null check. Setting it also runs
			// UpdateCommands, which casts and raises on every command, so this line must come
			// after all commands are created.
			SelectedLatticePlanes = new object[0];

			Updating = false;
		}

		/// <summary>
		/// Rebuilds the view-model list from the current structure. It is the subscriber for every
		/// LatticePlanesEvent.
		/// </summary>
		public void Update()
		{
			OnActiveSelectionEventHandler();
		}
		
		/// <summary>
		/// True only when at least one plane is selected and none of the selected planes has Show
		/// false. A null or empty selection gives false.
		/// </summary>
		bool AllSelectedPlanesVisible()
		{
			if (SelectedLatticePlanes == null || SelectedLatticePlanes.Count == 0) return false;
			if (SelectedLatticePlanes.Cast<VMLatticePlane>().Any(l => l.Show == false)) return false;
            return true;
		}

		/// <summary>
		/// AllSelectedPlanesVisible runs first, so the selection is known to be non-null and
		/// non-empty before index 0 is read. Example: one visible plane with ShowMultiple false
		/// gives true, while two selected planes, a hidden one, or ShowMultiple true give false.
		/// </summary>
		bool OneNotMultipleSelectedPlane()
		{
			if (AllSelectedPlanesVisible() && SelectedLatticePlanes.Count == 1)
			{
				VMLatticePlane l = (VMLatticePlane)SelectedLatticePlanes[0];
				return !l.ShowMultiple;
			}
			return false;
		}

		#endregion

		/// <summary>
		/// Clear raises a Reset change, which the collection handler answers only by refreshing
		/// dependent properties and commands. Each Add then hooks the new view-model. For a
		/// non-crystal structure the list is left empty.
		/// </summary>
		protected override void OnActiveSelectionEventHandler()
		{
			CMCrystal crystal = Structure as CMCrystal;
			LatticePlanes.Clear();
			if (crystal == null) return;
			foreach (CMLatticePlane cmLP in crystal.LatticePlanes) {
				VMLatticePlane vmLP = new VMLatticePlane(cmLP);
				LatticePlanes.Add(vmLP);
			}
		}

		private void LatticePlanes_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			// Only Add and Remove attach or detach item handlers. Other actions, such as Reset,
			// fall through to the refresh below.
			if (e.Action == NotifyCollectionChangedAction.Add)
			{
				foreach (var item in e.NewItems)
				{
					// The as cast yields null for any item that isn't a VMLatticePlane, and the +=
					// would then throw, so only VMLatticePlane items may be added.
					INotifyPropertyChanged latticePlane = item as VMLatticePlane;
					latticePlane.PropertyChanged += VMLatticePlanes_PropertyChanged;
				}
			}
			else if (e.Action == NotifyCollectionChangedAction.Remove)
			{
				foreach (var item in e.OldItems)
				{
					INotifyPropertyChanged latticePlane = item as VMLatticePlane;
					latticePlane.PropertyChanged -= VMLatticePlanes_PropertyChanged;
				}
			}
			// Raised on every collection change, whatever the action, together with the command
			// refresh, so counts, the view and can-execute states follow additions and removals.
			OnPropertyChanged(StaticReflection.GetMemberName((VMLatticePlanes v) => v.SelectedInfo));
			OnPropertyChanged(StaticReflection.GetMemberName((VMLatticePlanes v) => v.LatticesPlanesView));
			OnPropertyChanged(StaticReflection.GetMemberName((VMLatticePlanes v) => v.HasLatticePlanes));
			UpdateCommands();
		}

		private void VMLatticePlanes_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// While a move command is mapping model values into view-models, these notifications
			// are ignored.
			if (Updating) return;
			VMLatticePlane vmLatticePlane = sender as VMLatticePlane;
			// For display properties, the changed value is written from the view-model into its
			// own model plane. It is then either spread to the rest of a multi-selection or, for a
			// lone plane, reported on.
			if (e.PropertyName == StaticReflection.GetMemberName(vmLatticePlane, (v) => v.Opacity) ||
				e.PropertyName == StaticReflection.GetMemberName(vmLatticePlane, (v) => v.ShowMultiple) ||
				e.PropertyName == StaticReflection.GetMemberName(vmLatticePlane, (v) => v.Show) ||
				e.PropertyName == StaticReflection.GetMemberName(vmLatticePlane, (v) => v.Color) ||
				e.PropertyName == StaticReflection.GetMemberName(vmLatticePlane, (v) => v.RelativePosition))
			{
				StaticReflection.CopyProperty(vmLatticePlane.LatticePlane, vmLatticePlane, e.PropertyName);
				// When the edited plane is one of several selected planes, the same property value
				// is written to every other selected plane's model and view-model, so one edit
				// applies to the whole selection.
				if (SelectedLatticePlanes.Count > 1 && SelectedLatticePlanes.Contains(vmLatticePlane))
				{
					foreach (VMLatticePlane sel in SelectedLatticePlanes)
					{
						if (vmLatticePlane != sel)
						{
							StaticReflection.CopyProperty(sel.LatticePlane, vmLatticePlane, e.PropertyName);
							StaticReflection.CopyProperty(sel, vmLatticePlane, e.PropertyName);
						}
					}
				}
				else
				{
					CMCrystal crystal = Structure as CMCrystal;
					if (crystal == null) return;
					// Only a RelativePosition edit outside a multi-selection shows a subtitle. The
					// other display properties here just replot.
					if (e.PropertyName == StaticReflection.GetMemberName(vmLatticePlane, (v) => v.RelativePosition))
					{
						VMLatticePlane vmP1 = vmLatticePlane;
						// Distance from the moved plane to the crystal's plot centre, shown to
						// three decimals; for example, 1.23456 is shown as 1.235 Å.
						double dist = vmP1.LatticePlane.DistanceToPoint(crystal.PlotCentre);
						string message = string.Format("Selected plane is {0:F3} Å from centroid", dist);
						CMVector planeIndices = vmP1.Indices;
						VMLatticePlane vmP2 = null;
						bool reachedP1 = false;
						// Finds the first visible plane in list order, other than the edited one,
						// whose indices are parallel to the edited plane's. reachedP1 records
						// whether the scan had already passed the edited plane when it found the
						// match.
						foreach (VMLatticePlane vmP in LatticePlanes)
						{
							if (!vmP.Show) continue;
							if (vmP == vmP1)
							{
								reachedP1 = true;
								continue;
							}
							CMVector planeIndicesP = vmP.Indices;
							if (CMVectorMath.VectorsAreParallel(planeIndicesP, planeIndices))
							{
								vmP2 = vmP;
								break;
							}
						}
						if (vmP2 != null)
						{
							// Distance from the edited plane to the point that OrthoCentroid
							// returns for the parallel plane.
							double distP2 = vmP1.LatticePlane.DistanceToPoint(vmP2.LatticePlane.OrthoCentroid());
							string po = string.Empty;
							// The word is "second" when the parallel plane comes after the edited
							// one in the list, and "first" when it comes before.
							if (reachedP1)
								po = "second";
							else
								po = "first"; // note we break when vmP is P2
							message += string.Format(CultureInfo.InvariantCulture, " • {0:F3} Å from {1} ({2:F0} {3:F0} {4:F0}) plane", distP2, po, vmP1.H, vmP1.K, vmP1.L);
						}
						DisplayMessage.ShowSubtitle(message, true);
					}
				}
				// Every display-property edit ends with a replot and a command refresh, because
				// Show changes can enable or disable the move, slice and slab commands.
				ReplotAndUpdatePreview();
				UpdateCommands();
			}
			else if (e.PropertyName == StaticReflection.GetMemberName(vmLatticePlane, (v) => v.H) ||
				e.PropertyName == StaticReflection.GetMemberName(vmLatticePlane, (v) => v.K) ||
				e.PropertyName == StaticReflection.GetMemberName(vmLatticePlane, (v) => v.L))
			{
				// For index edits, the model takes the view-model's indices through Clone rather
				// than sharing the same object. It then recomputes its geometry from the crystal's
				// metric tensors, orientation matrix and plot range.
				CMCrystal crystal = Structure as CMCrystal;
				if (crystal == null) return;
				vmLatticePlane.LatticePlane.Indices = vmLatticePlane.Indices.Clone();
				vmLatticePlane.LatticePlane.ApplyNewIndicesWithMetricTensor(crystal.DirectMetricTensor, crystal.ReciprocalMetricTensor, crystal.OriMat, crystal.RangeMin, crystal.RangeMax);
				ReplotAndUpdatePreview();
			}
		}

		/// <summary>
		/// A selection change only needs the commands re-evaluated and the selection event
		/// published.
		/// </summary>
		void OnSelectedLatticePlanesChanged()
		{
			UpdateCommands();
		}

		/// <summary>
		/// Re-evaluates each command whose can-execute depends on the selection or on Show, then
		/// publishes LatticePlanesSelectionEvent with a null payload. AddNewLatticePlaneCommand and
		/// SortByHCommand are not refreshed here.
		/// </summary>
		void UpdateCommands()
		{
			((DelegateCommandBase)DeleteLatticePlaneCommand).RaiseCanExecuteChanged();
			((DelegateCommandBase)ChangeIndicesCommand).RaiseCanExecuteChanged();
			((DelegateCommandBase)InvertIndicesCommand).RaiseCanExecuteChanged();
			((DelegateCommandBase)AddCopyCommand).RaiseCanExecuteChanged();
			((DelegateCommandBase)AddInverseCommand).RaiseCanExecuteChanged();
			((DelegateCommandBase)AddSymmetryRelatedCommand).RaiseCanExecuteChanged();
			((DelegateCommandBase)AutoColourCommand).RaiseCanExecuteChanged();
			((DelegateCommandBase)MoveToCentreCommand).RaiseCanExecuteChanged();
			((DelegateCommandBase)MoveToInterceptsCommand).RaiseCanExecuteChanged();
			((DelegateCommandBase)SliceCommand).RaiseCanExecuteChanged();
			((DelegateCommandBase)InsertSpaceCommand).RaiseCanExecuteChanged();
			((DelegateCommandBase)ViewHorizontallyCommand).RaiseCanExecuteChanged();
			((DelegateCommandBase)MakeSlabCommand).RaiseCanExecuteChanged();
			LatticePlanesSelectionEvent.Publish(null);
		}

		/// <summary>
		/// Adds a default model plane to both the view-model list and the crystal's list, computes
		/// its geometry and replots. It then selects only the new plane, and assigning a fresh
		/// array is what makes the selection setter fire.
		/// </summary>
		void OnAddNewLatticePlaneCommand()
		{
			CMCrystal crystal = Structure as CMCrystal;
			if (crystal == null) return;
			VMLatticePlane vmLatticePlane = new VMLatticePlane(new CMLatticePlane());
			LatticePlanes.Add(vmLatticePlane);
			(Structure as CMCrystal).LatticePlanes.Add(vmLatticePlane.LatticePlane);
			vmLatticePlane.LatticePlane.ApplyNewIndicesWithMetricTensor(crystal.DirectMetricTensor, crystal.ReciprocalMetricTensor, crystal.OriMat, crystal.RangeMin, crystal.RangeMax);
			ReplotAndUpdatePreview();
			SelectedLatticePlanes = new object[] { vmLatticePlane };
		}

		void OnDeleteLatticePlaneCommand()
		{
			CMCrystal crystal = Structure as CMCrystal;
			if (crystal == null) return;
			if (SelectedLatticePlanes.Count > 0)
			{
				// The selection is copied into an array first, so the loop does not enumerate
				// SelectedLatticePlanes while removals from LatticePlanes may change the bound
				// selection.
				VMLatticePlane[] items = new VMLatticePlane[SelectedLatticePlanes.Count];
				SelectedLatticePlanes.CopyTo(items, 0);

				foreach (VMLatticePlane l in items)
				{
					LatticePlanes.Remove(l);
					// Each plane is removed from both the view-model list and the model list, so
					// the two stay matched.
					crystal.LatticePlanes.Remove(l.LatticePlane);
				}
				ReplotAndUpdatePreview();
			}
		}

		/// <summary>
		/// Example: "(110)" loses its brackets to become "110", giving h=1, k=1, l=0. Each index is
		/// one character, so only unsigned single digits work. Any other length returns with no
		/// change, and a non-digit character makes int.Parse throw.
		/// </summary>
		void OnChangeIndicesCommand(string indices)
		{
			CMCrystal crystal = Structure as CMCrystal;
			if (crystal == null) return;
			indices = indices.Replace("(", "");
			indices = indices.Replace(")", "");
			if (indices.Length != 3) return;
			int h = int.Parse(indices[0].ToString());
			int k = int.Parse(indices[1].ToString());
			int l = int.Parse(indices[2].ToString());
			// Every selected plane gets the same indices.
			foreach (VMLatticePlane vm in SelectedLatticePlanes)
			{
				vm.Indices = new CMVector(h, k, l);
			}
			ReplotAndUpdatePreview();
		}

		/// <summary>
		/// Negates the indices of every selected plane; for example, (1 -1 2) becomes (-1 1 -2).
		/// Unlike the change-indices command, it makes no replot call itself.
		/// </summary>
		void OnInvertIndicesCommand()
		{
			foreach (VMLatticePlane vm in SelectedLatticePlanes)
			{
				vm.Indices = CMVectorMath.CopyWithScale(vm.Indices, -1);
			}
		}

		/// <summary>
		/// Appends a Clone of each selected model plane to the crystal's list, with a new
		/// view-model for each. The new planes are not selected.
		/// </summary>
		void OnAddCopyCommand()
		{
			CMCrystal crystal = Structure as CMCrystal;
			if (crystal == null) return;

			List<CMLatticePlane> latticePlanes = crystal.LatticePlanes;
			foreach (VMLatticePlane vm in SelectedLatticePlanes)
			{
				CMLatticePlane latticePlane = vm.LatticePlane.Clone();
				latticePlanes.Add(latticePlane);
				LatticePlanes.Add(new VMLatticePlane(latticePlane));
			}
			crystal.LatticePlanes = latticePlanes;
			ReplotAndUpdatePreview();
		}

		/// <summary>
		/// Works like OnAddCopyCommand, but each clone's indices are negated before it is added;
		/// for example, a (1 1 1) plane adds a (-1 -1 -1) one.
		/// </summary>
		void OnAddInverseCommand()
		{
			CMCrystal crystal = Structure as CMCrystal;
			if (crystal == null) return;

			List<CMLatticePlane> latticePlanes = crystal.LatticePlanes;
			foreach (VMLatticePlane vm in SelectedLatticePlanes)
			{
				CMLatticePlane latticePlane = vm.LatticePlane.Clone();
				latticePlane.Indices = CMVectorMath.CopyWithScale(latticePlane.Indices, -1);
				latticePlanes.Add(latticePlane);
				LatticePlanes.Add(new VMLatticePlane(latticePlane));
			}
			crystal.LatticePlanes = latticePlanes;
			ReplotAndUpdatePreview();
		}

		/// <summary>
		/// Twenty-one RGB triplets on a 0 to 255 scale, which OnAutoColourCommand assigns in order
		/// and wraps round.
		/// </summary>
		static readonly CMIntVector[] kPresetColors = new CMIntVector[]
		{
			new CMIntVector(255, 0, 0), new CMIntVector(255, 128, 0), new CMIntVector(255, 255, 0),
			new CMIntVector(0, 255, 0), new CMIntVector(0, 255, 255), new CMIntVector(0, 0, 255), new CMIntVector(255, 0, 255),
			new CMIntVector(243, 151, 124), new CMIntVector(251, 197, 142), new CMIntVector(255, 245, 159),
			new CMIntVector(135, 200, 158), new CMIntVector(116, 208, 244), new CMIntVector(131, 149, 200), new CMIntVector(241, 156, 193),
			new CMIntVector(128, 0, 0), new CMIntVector(128, 64, 0), new CMIntVector(192, 128, 64),
			new CMIntVector(0, 98, 0), new CMIntVector(0, 128, 128), new CMIntVector(0, 0, 128), new CMIntVector(128, 0, 128)
		};

		/// <summary>
		/// Acts on the first selected plane only, even when several are selected.
		/// </summary>
		void OnAddSymmetryRelatedCommand()
		{
			VMLatticePlane sel = null;
			if (SelectedLatticePlanes.Count > 0) sel = (VMLatticePlane)SelectedLatticePlanes[0];
			if (sel == null) return;
			CMCrystal crystal = Structure as CMCrystal;
			if (crystal == null) return;
			// Each Miller index must be a whole number. For example, 1.5 fails because (int)1.5 is
			// 1, and the user is alerted instead.
			for (int n = 0; n < 3; n++)
			{
				if ((int)sel.Indices[n] != sel.Indices[n])
				{
					Console.Beep();
					DisplayMessage.ShowAlert("Cannot show symmetry-related planes!", "Please ensure that your Miller Indices are integers");
					return;
				}
			}
			CMIntVector planeIndices = new CMIntVector((int)sel.Indices.H, (int)sel.Indices.K, (int)sel.Indices.L);
			// The crystal supplies the integer index triplets related to this one by its symmetry.
			List<CMIntVector> symmetryRelated = crystal.PlanesRelatedBySymmetryTo(planeIndices).ToList();
			int count = symmetryRelated.Count;
			// Fewer than two related triplets means there are no other planes to add.
			if (count < 2) return; // just one plane
			CMVector[] vectors = new CMVector[count];
			int numToAdd = 0;
			for (int n = 0; n < count; n++)
			{
				vectors[n] = new CMVector(symmetryRelated[n].H, symmetryRelated[n].K, symmetryRelated[n].L);
			}
			numToAdd = count;
			List<CMLatticePlane> latticePlanes = crystal.LatticePlanes;
			for (int n = 0; n < numToAdd; n++)
			{
				bool doAdd = true;
				// A triplet is skipped when a plane in crystal.LatticePlanes already has exactly
				// equal indices, so repeating the command does not add the same planes again.
				foreach (CMLatticePlane l in crystal.LatticePlanes)
				{
					CMVector l1Indices = l.Indices;
					if (CMVectorMath.AreEqual(l1Indices, vectors[n]))
					{
						doAdd = false;
						break;
					}
				}
				if (doAdd)
				{
					CMLatticePlane latticePlane = new CMLatticePlane();
					latticePlane.Indices = vectors[n];
					// New planes start from default settings with these indices and take their
					// geometry from the crystal's metric tensors, orientation and range.
					latticePlane.ApplyNewIndicesWithMetricTensor(crystal.DirectMetricTensor, crystal.ReciprocalMetricTensor, crystal.OriMat, crystal.RangeMin, crystal.RangeMax);
					latticePlanes.Add(latticePlane);
					LatticePlanes.Add(new VMLatticePlane(latticePlane));
                }
			}
			crystal.LatticePlanes = latticePlanes;
			ReplotAndUpdatePreview();
		}

		void OnMoveToInterceptsCommand()
		{
			CMCrystal crystal = Structure as CMCrystal;
			if (crystal == null) return;
			// Updating is raised around the mapping, so the view-model changes made by Mapper.Map
			// are not copied back or spread across the selection by the property handler. It is
			// cleared after the replot.
			Updating = true;
			WindowsUtil.CloseLastOpenPopup(false);
			foreach (VMLatticePlane v in SelectedLatticePlanes)
			{
				crystal.MoveLatticePlaneToIntercepts(v.LatticePlane);
				// The crystal moves the model plane, then the plane's new values are mapped into
				// the existing view-model so the list shows them.
				Mapper.Map<CMLatticePlane, VMLatticePlane>(v.LatticePlane, v);
			}
			ReplotAndUpdatePreview();
			Updating = false;
		}

		/// <summary>
		/// Follows the same pattern as moving to intercepts, but the crystal moves each plane to
		/// the centre and no popup is closed first.
		/// </summary>
		void OnMoveToCentreCommand()
		{
			CMCrystal crystal = Structure as CMCrystal;
			if (crystal == null) return;
			Updating = true;
			foreach (VMLatticePlane v in SelectedLatticePlanes)
			{
				crystal.MoveLatticePlaneToCentre(v.LatticePlane);
				Mapper.Map<CMLatticePlane, VMLatticePlane>(v.LatticePlane, v);
			}
			ReplotAndUpdatePreview();
			Updating = false;
		}

		/// <summary>
		/// Uses the first selected plane or, with nothing selected, the first visible plane. With
		/// neither, it does nothing.
		/// </summary>
		void OnSliceCommand()
		{
			CMCrystal crystal = Structure as CMCrystal;
			if (crystal == null) return;
			VMLatticePlane v = null;
			if (SelectedLatticePlanes.Count > 0) v = (VMLatticePlane)SelectedLatticePlanes[0];
			if (v == null)
			{
				v = LatticePlanes.FirstOrDefault(l => l.Show == true);
				if (v == null) return;
			}
			// Atoms and voxels above the plane are selected and shown before the user chooses what
			// to hide.
			crystal.SelectAtomsAbovePlane(v.LatticePlane);
			crystal.SelectVoxelsAbovePlane(v.LatticePlane);
			ReplotAndUpdatePreview();
			bool? result = DisplayMessage.ShowThreeOptionAlert("", "Hide atoms on one side of the lattice plane?", "Hide Selection", "Hide Others", "Cancel");
			// A true result hides the selection and false hides everything else. A null result
			// hides nothing but keeps the new selection. The selection event and the replot follow
			// in all three cases.
			if (result == true)
			{
				crystal.HideSelectedAtoms();
				crystal.HideSelectedVoxels();
			}
			else if (result == false)
			{
				crystal.HideUnselectedAtoms();
				crystal.HideUnselectedVoxels();
			}
			SelectionEvent.Publish(null);
			ReplotAndUpdatePreview();
		}

		void OnInsertSpaceCommand()
		{
			CMCrystal crystal = Structure as CMCrystal;
			if (crystal == null) return;
			VMLatticePlane v = null;
			if (SelectedLatticePlanes.Count > 0) v = (VMLatticePlane)SelectedLatticePlanes[0];
			if (v == null)
			{
				v = LatticePlanes.FirstOrDefault(l => l.Show == true);
				if (v == null) return;
			}
			// Space can be inserted only when the crystal has P1 symmetry. Otherwise the user is
			// prompted to discard symmetry, with this method passed along to the prompt.
			if (crystal.HasP1Symmetry)
			{
				NavigationParameters inParameters = new NavigationParameters();
				NavigationParameters outParameters = new NavigationParameters();
				// The dialog receives the negated minimum space as MinWidth; for example, a
				// minimum of 2.5 is passed as -2.5.
				inParameters.Add("MinWidth", -1d * crystal.MinSpaceToInsertAtLatticePlane(v.LatticePlane));
				bool? result = NavigationService.ShowInsertSpace(inParameters, outParameters);
				if (result == true)
				{
					// Width is read from the dialog's output parameters only when the dialog
					// returns true.
					double width = Convert.ToDouble(outParameters["Width"]);
					crystal.InsertSpaceAtLatticePlane(v.LatticePlane, width);
					crystal.ReplotAndUpdatePreview();
					ReplotAndUpdatePreview();
				}
			}
			else
			{
				VMUtils.PromptUserToDiscardSymmetry(OnInsertSpaceCommand, crystal);
			}
		}

		void OnViewHorizontallyCommand()
		{
			CMCrystal crystal = Structure as CMCrystal;
			if (crystal == null) return;
			VMLatticePlane v = null;
			if (SelectedLatticePlanes.Count > 0) v = (VMLatticePlane)SelectedLatticePlanes[0];
			if (v == null) return;
			// Orients the view using only the selected plane's indices, not its position.
			crystal.ViewLatticePlaneIndicesHorizontally(v.Indices);
			ReplotAndUpdatePreview();
		}

		void OnMakeSlabCommand()
		{
			CMCrystal crystal = Structure as CMCrystal;
			if (crystal == null) return;
			// After MakeSlab, every view-model is refreshed from its model plane so the list shows
			// the crystal's current values.
			crystal.MakeSlab();
			foreach (VMLatticePlane v in LatticePlanes)
			{
				Mapper.Map<CMLatticePlane, VMLatticePlane>(v.LatticePlane, v);
			}
			ReplotAndUpdatePreview();
		}

		void OnAutoColourCommand()
		{
			// Colours are assigned in list order and wrap round; with 21 presets, the 22nd plane
			// gets the first colour again. Each component is divided by 255, and alpha is 1.
			int numPresets = kPresetColors.Length;
			CMCrystal crystal = Structure as CMCrystal;
			if (crystal == null) return;
			// With fewer than two model planes, nothing is recoloured.
			if (crystal.LatticePlanes == null || crystal.LatticePlanes.Count < 2) return;
			int colorIdx = 0;
			foreach (VMLatticePlane l in LatticePlanes)
			{
				l.Color = new CMColor(kPresetColors[colorIdx].X / 255.0, kPresetColors[colorIdx].Y / 255.0, kPresetColors[colorIdx].Z / 255.0, 1.0);
				// The model's colour is set directly as well as the view-model's.
				l.LatticePlane.Color = l.Color;
				colorIdx++;
				if (colorIdx >= numPresets) colorIdx = 0;
			}
			crystal.ReplotAndUpdatePreview();
			ReplotAndUpdatePreview();
		}

		/// <summary>
		/// Clears any earlier sort and sorts the cached default view by H ascending.
		/// _LatticesPlanesView is set only once the LatticesPlanesView getter has run, so a binding
		/// must have read it first.
		/// </summary>
		void OnSortByHCommand(object view)
		{
			_LatticesPlanesView.SortDescriptions.Clear();
			_LatticesPlanesView.SortDescriptions.Add(new SortDescription(nameof(VMLatticePlane.H), ListSortDirection.Ascending));
		}
	}
}
