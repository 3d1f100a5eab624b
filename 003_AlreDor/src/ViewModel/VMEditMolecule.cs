/*
 * Backs a molecule editor dialog that lists atoms as editable rows. Assigning Molecule rebuilds
 * the rows from its atoms. The add command creates a carbon atom with the first free "AtomN" label
 * and selects it. The remove command asks for confirmation before deleting the selected rows.
 * PropertyChanged weaving calls the On...Changed methods when their properties are set, and those
 * methods refresh the command states.
 */
using AlreDor.Model;
using AlreDor.Services;
using AlreDor.View;

using Prism.Commands;
using Prism.Ioc;

using PropertyChanged;

using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Input;

namespace AlreDor.ViewModel {
	[AddINotifyPropertyChangedInterface]
	public class VMEditMolecule : VMMenuBase {
		public ObservableCollection<VMAtomForEditing> Atoms { get; private set; }
		public IList SelectedAtoms { get; set; }
		public string SelectedStatus { get; private set; }
		public bool EditMode { get; private set; }
		public bool IsValid { get; set; }
		public ICommand AddAtomByDoubleClickCommand { get; private set; }
		public ICommand AddAtomCommand { get; private set; }
		public ICommand RemoveAtomCommand { get; private set; }
		public CMMolecule Molecule { get; set; }

		IDisplayMessage DisplayMessage;

		public VMEditMolecule() : base("Molecule Editor") {
			DisplayMessage = Prism.Ioc.ContainerLocator.Container.Resolve<IDisplayMessage>();

			// Double-click adding is enabled only while nothing is selected, and ObservesProperty
			// re-checks this whenever SelectedAtoms changes.
			AddAtomByDoubleClickCommand = new DelegateCommand(OnAddAtomCommand, () => SelectedAtoms == null || SelectedAtoms.Count == 0).ObservesProperty(() => SelectedAtoms);
			AddAtomCommand = new DelegateCommand(OnAddAtomCommand);
			// This command observes nothing, so RefreshCommands has to raise its
			// CanExecuteChanged.
			RemoveAtomCommand = new DelegateCommand(OnRemoveAtomsCommand, () => SelectedAtoms != null && SelectedAtoms.Count > 0);

			ShowHelp = true;
			IsValid = true;
			Atoms = new ObservableCollection<VMAtomForEditing>();
			// An empty array instead of null keeps Count usable before any selection arrives.
			SelectedAtoms = new object[0];

			// The editor therefore opens with one atom, labeled "Atom1", already selected.
			OnAddAtomCommand();
		}

		/// <summary>
		/// OK needs valid input and at least one atom.
		/// </summary>
		protected override bool CanExecuteOkCommand() => IsValid && Atoms.Count > 0;

		protected override void RefreshCommands() {
			base.RefreshCommands();
			(RemoveAtomCommand as DelegateCommand).RaiseCanExecuteChanged();
		}

		void OnMoleculeChanged() {
			Atoms.Clear();
			foreach (CMAtom atom in Molecule.Atoms) {
				VMAtomForEditing aftrEditing = new VMAtomForEditing(atom);
				Atoms.Add(aftrEditing);
			}
		}

		void OnIsValidChanged() => RefreshCommands();

		void OnSelectedAtomsChanged() {
			// For example, with one of three rows selected, this gives "1 of 3 atoms selected".
			SelectedStatus = string.Format("{0} of {1} atoms selected", SelectedAtoms != null ? SelectedAtoms.Count : 0, Atoms.Count);
			RefreshCommands();
		}

		void OnAddAtomCommand() {
			var atomView = AddNewAtom();

			// Setting EditMode false and then true raises two notifications, so bindings see a
			// fresh switch into edit mode even if it was already true.
			EditMode = false;
			SelectedAtoms = new object[] { atomView };
			EditMode = true;
		}

		void OnRemoveAtomsCommand() {
			if (DisplayMessage.Show("Delete", $"Do you really want to delete the {SelectedAtoms.Count} selected atoms(s)?")) {

				// The selection is copied first because removing rows can shrink a bound selection
				// list while it is being enumerated.
				var atomsToRemove = new List<VMAtomForEditing>();

				// Every selected item must be a VMAtomForEditing, or the cast throws.
				foreach (VMAtomForEditing o in SelectedAtoms) {
					atomsToRemove.Add(o);
				}

				foreach (var atom in atomsToRemove) {
					Atoms.Remove(atom);
				}
			}
			// This runs even when the user declines the deletion.
			RefreshCommands();
		}

		VMAtomForEditing AddNewAtom() {
			string lbl = NewAtomLabel();
			VMAtomForEditing atomEditing = new VMAtomForEditing(lbl);
			Atoms.Add(atomEditing);
			return atomEditing;
		}

		// return the first available label following the increment
		string NewAtomLabel() {
			// For example, with labels Atom1 and Atom3, the count of 2 gives a first try of Atom3.
			// That is taken, so the scan restarts with Atom4, which is returned.
			int nn = Atoms.Count;
			string lbl = string.Format(CultureInfo.InvariantCulture, "Atom{0}", ++nn);

			bool found;
			do {
				found = true;
				foreach (VMAtomForEditing atomEditing in Atoms) {
					CMAtom a = atomEditing.Atom;
					if (lbl.Equals(a.Label)) {
						found = false;
						lbl = string.Format(CultureInfo.InvariantCulture, "Atom{0}", ++nn);
						break;
					}
				}
			} while (!found);

			return lbl;
		}
	}

	[AddINotifyPropertyChangedInterface]
	public class VMAtomForEditing : Prism.Mvvm.BindableBase {
		public CMAtom Atom { get; set; }

		/// <summary>
		/// X, Y and Z write straight through to the model atom's coordinates, so edits change the
		/// atom itself.
		/// </summary>
		public double X {
			get => Atom.OrthoCoordinates.X;
			set {
				// Skipping equal values avoids redundant change notifications.
				if (X == value)
					return;

				Atom.OrthoCoordinates.X = value;
				OnPropertyChanged(nameof(X));
			}
		}

		public double Y {
			get => Atom.OrthoCoordinates.Y;
			set {
				if (Y == value)
					return;

				Atom.OrthoCoordinates.Y = value;
				OnPropertyChanged(nameof(Y));
			}
		}

		public double Z {
			get => Atom.OrthoCoordinates.Z;
			set {
				if (Z == value)
					return;

				Atom.OrthoCoordinates.Z = value;
				OnPropertyChanged(nameof(Z));
			}
		}

		public VMAtomForEditing(string label) {
			// New atoms are carbon by default.
			Atom = new CMAtom("C");
			Atom.Label = label;
		}

		public VMAtomForEditing(CMAtom atom) {
			Atom = atom;
		}
	}
}
