/*
 * Wraps one CMStructure, a molecule or a crystal, for a WPF UI: it builds the hierarchical atom
 * rows for a tree grid and the reorderable list of bond specifications, and pushes edits made on
 * those rows down to the model's sites, atoms, bonds and polyhedra. The constructor wires Prism
 * services, events and commands, but the rows, columns and grouping are first built when the
 * structure becomes selected, on a background dispatcher pass. Edits arrive as PropertyChanged on
 * VMAtom and VMBondSpecification rows; the handlers copy the change to the other selected rows,
 * write it into the model through the Set* helpers, then rebuild the legend and publish a replot
 * event. A static Updating flag, shared by all instances, stops these handlers from reacting to
 * writes the code makes itself. Simulation and property calculations are delegated to a
 * VMSimulationEngine held in SimulationEngine, which is disposed when a relaxation ends or when a
 * one-shot calculation returns.
 */
using AlreDor.CMGraphics;
using AlreDor.Model;
using AlreDor.Services;
using AlreDor.Utils;
using AlreDor.View.TreeGrid;
using CMDragDrop.Wpf;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Media;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using AutoMapper;
using CMUtils;
using CMUtils.Internal;
using VelriRia;
using Prism.Commands;
using Prism.Events;
using Prism.Ioc;
using Point = System.Windows.Point;
using Size = System.Drawing.Size;

namespace AlreDor.ViewModel
{
	public class VMStructure : DefaultDropHandler, INotifyPropertyChanged
	{
		#region Fields

		VMSimulationEngine simulationEngine;
		VMNotes vmNotes;
		ICommand keywordCommand;
		bool isPrimarySelection;
		bool isLoading;
		VMModel vmModel;
		VMRendering vmRendering;
		VMAtoms vmAtoms;
		/// <summary>
		/// Top-level atom rows. Each is a container whose Children hold per-site or per-atom rows,
		/// grouped by element or by molecule; leaf rows point at their container through Parent.
		/// </summary>
		List<VMAtom> atoms;
		bool unGroupAtoms;
		bool groupAtomsByElement;
		bool groupAtomsByMolecule;
		bool allowGroupAtoms;
		VMTreeGrid atomList;
		ICommand selectAtomsCommand;
		ICommand deselectAtomsCommand;
		ICommand toggleVisibilityCommand;
		ICommand toggleAtomLabelsCommand;
		ICommand expandRowsCommand;
		ICommand collapseRowsCommand;
		ICommand showAllLabelsCommand;
		ICommand hideAllLabelsCommand;
		ICommand generateUniqueLabelsCommand;
		ICommand colourByElementCommand;
		ICommand colourByCoordinationCommand;
		ICommand colourByMoleculeCommand;
		ICommand colourByAtomCommand;
		ICommand convertToGreyscaleCommand;
		ICommand useDefaultColoursCommand;
		ICommand useCPKColorsCommand;
		ICommand useCMColorsCommand;
		ICommand applyPresetRadiiCommand;
		ICommand useDefaultRadiiCommand;
		ICommand deleteAtomCommand;
		bool sphereStyleVisible;
		bool noStyleVisible;
		ICommand showStandarColumnsCommand;
		ICommand showCoordinatesColumnsCommand;
		VMAtomColumn styleAndLabelColumn;
		VMAtomColumn labelColumn;
		VMAtomColumn visColumn;
		VMAtomColumn styleColumn;
		VMAtomColumn colorColumn;
		VMAtomColumn radiusColumn;
		VMAtomColumn showLabelColumn;
		VMAtomColumn coordinationColumn;
		VMAtomColumn occupancyColumn;
		VMAtomColumn xyzColumn;
		VMAtomColumn multiplicityColumn;
		VMAtomColumn uisoColumn;
		bool xyzColumnVisible;
		VMBonds vmBonds;
		ObservableCollection<VMBondSpecification> bonds;
		/// <summary>
		/// Bound from the bond grid's multi-selection; its items are cast to VMBondSpecification
		/// wherever it is read.
		/// </summary>
		IList selectedBonds;
		List<string> currentElements;
		ICommand addBondSpecificationCommand;
		ICommand removeBondSpecificationCommand;
		ICommand addBondSpecificationByDoubleClickCommand;
		ICommand reapplyBondSpecificationsCommand;
		CMStructure structure;
		/// <summary>
		/// Starts true in the constructor; the first switch to false starts the deferred build of
		/// rows and columns.
		/// </summary>
		bool makeVisible;

		private IEventAggregator EventAggregator;
		private SelectionEvent SelectionEvent;
		private LegendEvent LegendEvent;
		private ReplotStructureEvent UpdateAndReplotStructureEvent;
		private StructureSelectedEvent StructureSelectedEvent;
		private ElementColoursEvent ElementColoursEvent;
		private ShowAtomLabelsEvent ShowAtomLabelsEvent;
		private LiveDiffractionEvent LiveDiffractionEvent;
		/// <summary>
		/// The Atoms list reference for which AtomsForSites was last built; it is compared by
		/// reference, so replacing the rows list forces the site cache to be rebuilt.
		/// </summary>
		private object SaveAtomRows;
		private INavigationService NavigationService;
		/// <summary>
		/// Crystal-only cache from each site to its generated atoms, rebuilt by UpdateAtomsForSites
		/// and read through AtomsForSite.
		/// </summary>
		private Dictionary<CMSite, List<CMAtom>> AtomsForSites;
		private IDisplayMessage DisplayMessage;
		private static Lazy<Preferences<CMPreferences>> LazyPreferences;
		/// <summary>
		/// Maps each host atom to its polyhedron so colour and style edits can reach the polyhedra;
		/// refreshed by NotePolyhedraChanged, null when there is no structure.
		/// </summary>
		private Dictionary<CMAtom, CMPolyhedron> PolyhedraForHostAtoms;
		/// <summary>
		/// The twelve atom-grid columns; ShowColumns hides every one not in the set it is given,
		/// and a change to any of them re-evaluates AllowGroupAtoms.
		/// </summary>
		private List<VMAtomColumn> AllColumns;
		/// <summary>
		/// Default preview images for new structures, loaded once in the static constructor and
		/// left null in the designer.
		/// </summary>
		private static CMImage MoleculeImage;
		private static CMImage CrystalImage;
		/// <summary>
		/// Static re-entrancy guard shared by every VMStructure. While true, VMAtom_PropertyChanged
		/// and BondSpecification_PropertyChanged ignore changes, so bulk writes and cross-row
		/// copies don't cascade.
		/// </summary>
		private static bool Updating;

		#endregion

		#region Drag and Drop

		/// <summary>
		/// Reorders Bonds after a drag. A single dragged spec moves to the index of the spec it was
		/// dropped on, or to the end when dropped on empty space. Several specs are moved one by
		/// one in reverse order to the same index, which keeps their order: with [X,Y,Z,A,B] and
		/// A,B dropped on Y, B moves to 1 giving [X,B,Y,Z,A], then A moves to 1 giving [X,A,B,Y,Z].
		/// Anything else goes to the base handler.
		/// </summary>
		public override void Drop(IDropInfo dropInfo)
		{
			var targetSpec = dropInfo.TargetItem as VMBondSpecification;
			IEnumerable targetCollection = dropInfo.TargetCollection;
			var draggedSpec = dropInfo.Data as VMBondSpecification;

			// Reference comparison: only a drag within this view model's own Bonds collection is
			// handled as a single-row move.
			if (draggedSpec != null && targetCollection == Bonds)
			{
				int oldIndex = Bonds.IndexOf(draggedSpec);

				if (targetSpec == null)
				{
					Bonds.Move(oldIndex, Bonds.Count - 1);
				}
				else
				{
					int newIndex = Bonds.IndexOf(targetSpec);
					Bonds.Move(oldIndex, newIndex);
				}
			}
			else
			{
				var draggedSpecs = dropInfo.Data as IEnumerable<VMBondSpecification>;

				if (draggedSpecs != null)
				{
					int newIndex = 0;

					if (targetSpec == null)
					{
						newIndex = Bonds.Count - 1;
					}
					else
					{
						newIndex = Bonds.IndexOf(targetSpec);
					}

					// newIndex is computed once before the loop, so each move lands on the same
					// slot and pushes the earlier-moved specs down by one.
					foreach (VMBondSpecification spec in draggedSpecs.Reverse())
					{
						Bonds.Move(Bonds.IndexOf(spec), newIndex);
					}
				}
				else
				{
					base.Drop(dropInfo);
				}
			}
		}

		/// <summary>
		/// Dropping an item on itself is refused, and any bond-specification row is accepted as a
		/// target.
		/// </summary>
		protected override bool CanAcceptData(IDropInfo dropInfo)
		{
			var targetSpec = dropInfo.TargetItem as VMBondSpecification;

			if (dropInfo.TargetItem == dropInfo.Data) return false;
			else if (targetSpec != null)
			{
				return true;
			}
			else
			{
				IEnumerable<VMBondSpecification> targetSpecs = dropInfo.TargetCollection.Cast<VMBondSpecification>();
				return targetSpecs != null;
			}
		}

		/// <summary>
		/// Over a bond-specification row that accepts the data, shows a highlight with a Move
		/// effect; every other case, including non-bond data, uses the base handler's behaviour.
		/// </summary>
		public override void DragOver(IDropInfo dropInfo)
		{
			if (dropInfo.Data is VMBondSpecification || dropInfo.Data is IEnumerable<VMBondSpecification>)
			{
				var targetSpec = dropInfo.TargetItem as VMBondSpecification;

				if (CanAcceptData(dropInfo) && targetSpec != null)
				{
					dropInfo.DropTargetAdorner = DropTargetAdorners.Highlight;
					dropInfo.Effects = DragDropEffects.Move;
				}
				else
				{
					base.DragOver(dropInfo);
				}
			}
			else
			{
				base.DragOver(dropInfo);
			}
		}

		#endregion

		#region Simulation

		/// <summary>
		/// Raises IsRelaxing as well, because IsRelaxing is derived from the current engine.
		/// </summary>
		public VMSimulationEngine SimulationEngine
		{
			get { return simulationEngine; }
			set
			{
				if (Equals(simulationEngine, value)) return;
				simulationEngine = value;
				OnPropertyChanged("IsRelaxing");
				OnPropertyChanged("SimulationEngine");
			}
		}

		/// <summary>
		/// Chooses what stays fixed: with a selection, a molecule fixes its unselected atoms and a
		/// crystal its unselected sites, so only the selection moves; with no selection nothing is
		/// fixed. The unit cell is never fixed here.
		/// </summary>
		public virtual void Relax()
		{
			if (IsMolecule)
			{
				if (Structure.HasSelection)
				{
					RelaxWithFixedAtomsOrSites(Structure.UnselectedAtoms, false);
				}
				else
				{
					RelaxWithFixedAtomsOrSites(null, false);
				}
			}
			else
			{
				if (Structure.HasSelection)
				{
					RelaxWithFixedAtomsOrSites((Structure as CMCrystal).UnselectedSites(), false);
				}
				else
				{
					RelaxWithFixedAtomsOrSites(null, false);
				}
			}
		}

		public void RelaxWithFixedAtomsOrSites(IEnumerable<CMAtomDescriptor> fixedAtomsOrSites, bool fixUnitCell)
		{
			RunSesssionWithFixedAtomsOrSites(fixedAtomsOrSites, 0, 0, fixUnitCell);
		}

		public void SimulateTemperatureAndPressure(double temperatureKelvin, double pressureBars, bool fixUnitCell)
		{
			RunSesssionWithFixedAtomsOrSites(null, temperatureKelvin, pressureBars, fixUnitCell);
		}

		/// <summary>
		/// Acts as a toggle: when a session is already running it stops it instead of starting a
		/// new one. A positive temperature runs SimulateTemperature with the given pressure; zero
		/// or below runs a relaxation with the fixed set. IsRelaxing is re-raised on both paths.
		/// </summary>
		public void RunSesssionWithFixedAtomsOrSites(IEnumerable<CMAtomDescriptor> fixedAtomsOrSites, double temperatureKelvin, double pressureBars, bool fixUnitCell)
		{
			if (IsRelaxing)
			{
				StopRelaxing();
			}
			else
			{
				// Energy collection is started under the structure's name before the engine
				// exists, so it is ready for the first values the session reports.
				VMSimulationEnergy.Instance.StartDataCollection(Name);

				SimulationEngine = new VMSimulationEngine(this);

				bool started;

				if (temperatureKelvin > 0)
				{
					started = SimulationEngine.SimulateTemperature(temperatureKelvin, pressureBars, fixUnitCell);
				}
				else
				{
					started = SimulationEngine.RelaxWithFixedAtomsOrSites(fixedAtomsOrSites, fixUnitCell);
				}

				// When the engine reports it didn't start, the end handler is called directly so
				// the engine is disposed and energy collection stopped just as after a normal
				// finish.
				if (!started)
				{
					StopRelaxing();
					SimulationEngine_RelaxationEndEvent(null, null);
				}
				else
				{
					// The end handler is attached only after a successful start; it detaches
					// itself when it runs.
					SimulationEngine.RelaxationEndEvent += SimulationEngine_RelaxationEndEvent;
					if (UserPreferences.AutoShowSimulationEnergyWindow) NavigationService.ShowSimulationEnergy(false);
				}
			}

			OnPropertyChanged(this.GetMemberName(s => s.IsRelaxing));
		}

		/// <summary>
		/// Ends a session: detaches from the engine, disposes it and clears SimulationEngine, which
		/// also raises IsRelaxing, then stops energy collection and hides the energy window. It
		/// reads SimulationEngine first, so it needs the engine still assigned.
		/// </summary>
		void SimulationEngine_RelaxationEndEvent(object sender, EventArgs e)
		{
			SimulationEngine.RelaxationEndEvent -= SimulationEngine_RelaxationEndEvent;
			SimulationEngine.Dispose();
			SimulationEngine = null;
			VMSimulationEnergy.Instance.StopDataCollection();
			NavigationService.HideSimulationEnergy(false);
		}

		/// <summary>
		/// After stopping, atoms have moved, so each atom's polyhedron is recomputed; coordination
		/// strings, which also refresh the polyhedra cache, are rebuilt only when at least one
		/// polyhedron changed.
		/// </summary>
		public void StopRelaxing()
		{
			if (IsRelaxing)
			{
				SimulationEngine.StopRelaxing();

				bool polyhedraChanged = false;

				foreach (CMAtom atom in Structure.Atoms)
				{
					if (Structure.UpdatePolyhedronForAtom(atom))
					{
						polyhedraChanged = true;
					}
				}

				if (polyhedraChanged)
				{
					UpdateAtomCoordinationStrings();
				}
			}

			OnPropertyChanged(this.GetMemberName(s => s.IsRelaxing));
		}

		public bool IsRelaxing
		{
			get { return SimulationEngine != null && SimulationEngine.IsRelaxing; }
		}

		/// <summary>
		/// Each one-shot calculation creates a fresh engine, assigns it to SimulationEngine so
		/// bindings see it, and disposes it when the using block exits.
		/// </summary>
		public void CalculateEnergy()
		{
			using (var engine = (SimulationEngine = new VMSimulationEngine(this)))
			{
				SimulationEngine.CalculateEnergy();
			}
		}

		/// <summary>
		/// Crystals only; a molecule makes this a no-op.
		/// </summary>
		public void CalculateThermodynamicPropertiesForTemperature(double temperature)
		{
			if (!IsMolecule)
			{
				using (var engine = (SimulationEngine = new VMSimulationEngine(this)))
				{
					SimulationEngine.CalculateThermodynamicPropertiesForTemperature(temperature);
				}
			}
		}

		/// <summary>
		/// Returns a histogram with 100 channels; the list is produced before the engine is
		/// disposed.
		/// </summary>
		public List<Point> CalculateDensityOfStates()
		{
			using (var engine = (SimulationEngine = new VMSimulationEngine(this)))
			{
				return SimulationEngine.DensityOfStatesHistogramWithChannelCount(100);
			}
		}

		public void CalculatePhysicalProperties()
		{
			if (!IsMolecule)
			{
				using (var engine = (SimulationEngine = new VMSimulationEngine(this)))
				{
					SimulationEngine.CalculatePhysicalProperties();
				}
			}
		}

		/// <summary>
		/// Molecules only; the result is stored on the CMMolecule.
		/// </summary>
		public void CalculateVibrations()
		{
			if (IsMolecule)
			{
				using (var engine = (SimulationEngine = new VMSimulationEngine(this)))
				{
					(Structure as CMMolecule).Vibrations = SimulationEngine.CalculateVibrations();
				}
			}
		}

		/// <summary>
		/// Crystals only. The curves run from the crystal's start vector to its end vector; the
		/// engine fills atomPositions through the ref argument, and both results are stored on the
		/// crystal. progressManager may be null.
		/// </summary>
		public void CalculateDispersionCurves(CMIProgressManager progressManager = null)
		{
			if (!IsMolecule)
			{
				using (var engine = (SimulationEngine = new VMSimulationEngine(this)))
				{
					var crystal = Structure as CMCrystal;
					List<CMVector> atomPositions = null;
					var curves = SimulationEngine.CalculateDispersionCurves(crystal.DispersionCurvesStartVec, crystal.DispersionCurvesEndVec, ref atomPositions, progressManager);
					crystal.DispersionCurvesAtomPositions = atomPositions;
					crystal.DispersionCurves = curves;
				}
			}
		}

		/// <summary>
		/// Forwards a stop request to whichever engine is current; does nothing when there is none.
		/// </summary>
		public void StopCalculateDispersionCurves()
		{
			if (SimulationEngine != null)
			{
				SimulationEngine.StopCalculateDispersionCurves();
			}
		}

		/// <summary>
		/// Does nothing for an empty structure or while a simulation is running. A null result from
		/// the model means no hydrogens were added and the user is told the structure is saturated.
		/// Otherwise info is refreshed first, so rows and bonds include the new atoms; for a
		/// molecule a relaxation is then started with the added atoms passed as fixedAtomsOrSites
		/// and the unit-cell flag set, before the graphics are replotted.
		/// </summary>
		public void AddHydrogens()
		{
			if (Structure.Atoms == null || Structure.Atoms.Count == 0) return;
			if (IsRelaxing) return;

			var addedAtoms = Structure.AddHydrogens();

			if (addedAtoms == null)
			{
				DisplayMessage.ShowAlert("Cannot add hydrogens!", "This structure is fully saturated");
			}
			else
			{
				UpdateInfo(true);

				if (IsMolecule)
				{
					RelaxWithFixedAtomsOrSites(addedAtoms, true);
				}

				UpdateGraphics();
			}
		}

		#endregion

		#region Properties

		public string Name
		{
			get { return Structure.Name; }
			set
			{
				if (string.Equals(Name, value, StringComparison.Ordinal)) return;
				Structure.Name = value;
				OnPropertyChanged("Name");
			}
		}

		public VMNotes VMNotes
		{
			get { return vmNotes; }
			set
			{
				if (Equals(vmNotes, value)) return;
				vmNotes = value;
				OnPropertyChanged("VMNotes");
			}
		}

		/// <summary>
		/// Stores the RTF text and also a plain-text copy converted from it, so other code can read
		/// the notes without parsing RTF.
		/// </summary>
		public string Notes
		{
			get { return Structure.Notes; }
			set
			{
				if (string.Equals(Notes, value, StringComparison.Ordinal)) return;
				Structure.Notes = value;
				Structure.StringNotes = StringUtils.RTFToText(value);
				OnPropertyChanged("Notes");
			}
		}

		public List<string> Keywords
		{
			get { return Structure.Keywords; }
			set
			{
				// Compares list references, so a list mutated in place raises nothing here;
				// KeywordCommand exists to re-raise Keywords for that case.
				if (Equals(Keywords, value)) return;
				Structure.Keywords = value;
				OnPropertyChanged("Keywords");
			}
		}

		public ICommand KeywordCommand
		{
			get { return keywordCommand; }
			private set
			{
				if (Equals(keywordCommand, value)) return;
				keywordCommand = value;
				OnPropertyChanged("KeywordCommand");
			}
		}

		/// <summary>
		/// The overview blocks are rebuilt lazily, only when the model reports them changed since
		/// the last build; InfoPositions and InfoEllipsoids follow the same pattern.
		/// </summary>
		public IEnumerable<Block> InfoOverview
		{
			get
			{
				if (Structure.InfoOverviewHasChanged)
				{
					Structure.BuildInfo();
				}

				return Structure.InfoOverview;
			}
		}

		public IEnumerable<Block> InfoPositions
		{
			get
			{
				if (Structure.InfoPositionsHasChanged)
				{
					Structure.BuildInfoPositions();
				}

				return Structure.InfoPositions;
			}
		}

		public IEnumerable<Block> InfoEllipsoids
		{
			get
			{
				if (Structure.InfoEllipsoidsHasChanged)
				{
					Structure.BuildInfoEllipsoids();
				}

				return Structure.InfoEllipsoids;
			}
		}

		public bool IsLocked
		{
			get { return Structure.IsLocked; }
			set
			{
				if (IsLocked == value) return;
				Structure.IsLocked = value;
				OnPropertyChanged("IsLocked");
			}
		}

		/// <summary>
		/// Backed by Structure.Visible. There is no equality guard, so every assignment runs
		/// OnSelectedChanged and republishes StructureSelectedEvent.
		/// </summary>
		public bool Selected
		{
			get { return Structure.Visible; }
			set
			{
				Structure.Visible = value;
				OnSelectedChanged();
				OnPropertyChanged("Selected");
			}
		}

		public bool IsPrimarySelection
		{
			get { return isPrimarySelection; }
			set
			{
				if (isPrimarySelection == value) return;
				isPrimarySelection = value;
				OnPropertyChanged("IsPrimarySelection");
			}
		}

		/// <summary>
		/// Reads the model's bonds, not the Bonds rows, so it is false until bonds have been
		/// generated.
		/// </summary>
		public bool HasBonds
		{
			get { return Structure != null && Structure.Bonds != null && Structure.Bonds.Any(); }
		}

		public CMImage Preview
		{
			get { return Structure.PreviewImage; }
			set
			{
				if (Equals(Preview, value)) return;
				Structure.PreviewImage = value;
				OnPropertyChanged("Preview");
			}
		}

		public bool IsLoading
		{
			get { return isLoading; }
			private set
			{
				if (isLoading == value) return;
				isLoading = value;
				OnPropertyChanged("IsLoading");
			}
		}

		public VMModel VMModel
		{
			get { return vmModel; }
			set
			{
				if (Equals(vmModel, value)) return;
				vmModel = value;
				OnPropertyChanged("VMModel");
			}
		}

		public VMRendering VMRendering
		{
			get { return vmRendering; }
			set
			{
				if (Equals(vmRendering, value)) return;
				vmRendering = value;
				OnPropertyChanged("VMRendering");
			}
		}

		public CMModelType ModelType
		{
			get { return Structure.ModelType; }
			set
			{
				if (ModelType == value) return;
				Structure.ModelType = value;
				SetVisibleAtomStyleSelector();
				OnPropertyChanged("ModelType");
			}
		}

		public bool IsMolecule
		{
			get { return Structure.IsMolecule; }
		}

		/// <summary>
		/// A molecule is never reported as a slab, whatever the model flag says.
		/// </summary>
		public bool IsSlab
		{
			get { return !Structure.IsMolecule && Structure.IsSlab; }
		}

		public VMAtoms VMAtoms
		{
			get { return vmAtoms; }
			set
			{
				if (Equals(vmAtoms, value)) return;
				vmAtoms = value;
				OnPropertyChanged("VMAtoms");
			}
		}

		/// <summary>
		/// Also raises AtomListForBonds, which is derived from this list.
		/// </summary>
		public List<VMAtom> Atoms
		{
			get { return atoms; }
			set
			{
				if (Equals(Atoms, value)) return;
				atoms = value;
				OnPropertyChanged("AtomListForBonds");
				OnPropertyChanged("Atoms");
			}
		}

		/// <summary>
		/// UnGroupAtoms, GroupAtomsByElement and GroupAtomsByMolecule are one choice among three:
		/// each change handler clears the other two flags when its own becomes true, and those
		/// setters' guards stop further rebuilds.
		/// </summary>
		public bool UnGroupAtoms
		{
			get { return unGroupAtoms; }
			set
			{
				if (unGroupAtoms == value) return;
				unGroupAtoms = value;
				OnUnGroupAtomsChanged();
				OnPropertyChanged("UnGroupAtoms");
			}
		}

		public bool GroupAtomsByElement
		{
			get { return groupAtomsByElement; }
			set
			{
				if (groupAtomsByElement == value) return;
				groupAtomsByElement = value;
				OnGroupAtomsByElementChanged();
				OnPropertyChanged("GroupAtomsByElement");
			}
		}

		public bool GroupAtomsByMolecule
		{
			get { return groupAtomsByMolecule; }
			set
			{
				if (groupAtomsByMolecule == value) return;
				groupAtomsByMolecule = value;
				OnGroupAtomsByMoleculeChanged();
				OnPropertyChanged("GroupAtomsByMolecule");
			}
		}

		/// <summary>
		/// True while either label column is visible; the column handler in the constructor
		/// computes it and forces ungrouped mode when it turns false.
		/// </summary>
		public bool AllowGroupAtoms
		{
			get { return allowGroupAtoms; }
			private set
			{
				if (allowGroupAtoms == value) return;
				allowGroupAtoms = value;
				OnPropertyChanged("AllowGroupAtoms");
			}
		}

		public VMTreeGrid AtomList
		{
			get { return atomList; }
			private set
			{
				if (Equals(atomList, value)) return;
				atomList = value;
				OnPropertyChanged("AtomList");
			}
		}

		public ICommand SelectAtomsCommand
		{
			get { return selectAtomsCommand; }
			private set
			{
				if (Equals(selectAtomsCommand, value)) return;
				selectAtomsCommand = value;
				OnPropertyChanged("SelectAtomsCommand");
			}
		}

		public ICommand DeselectAtomsCommand
		{
			get { return deselectAtomsCommand; }
			private set
			{
				if (Equals(deselectAtomsCommand, value)) return;
				deselectAtomsCommand = value;
				OnPropertyChanged("DeselectAtomsCommand");
			}
		}

		public ICommand ToggleVisibilityCommand
		{
			get { return toggleVisibilityCommand; }
			private set
			{
				if (Equals(toggleVisibilityCommand, value)) return;
				toggleVisibilityCommand = value;
				OnPropertyChanged("ToggleVisibilityCommand");
			}
		}

		public ICommand ToggleAtomLabelsCommand
		{
			get { return toggleAtomLabelsCommand; }
			private set
			{
				if (Equals(toggleAtomLabelsCommand, value)) return;
				toggleAtomLabelsCommand = value;
				OnPropertyChanged("ToggleAtomLabelsCommand");
			}
		}

		public ICommand ExpandRowsCommand
		{
			get { return expandRowsCommand; }
			private set
			{
				if (Equals(expandRowsCommand, value)) return;
				expandRowsCommand = value;
				OnPropertyChanged("ExpandRowsCommand");
			}
		}

		public ICommand CollapseRowsCommand
		{
			get { return collapseRowsCommand; }
			private set
			{
				if (Equals(collapseRowsCommand, value)) return;
				collapseRowsCommand = value;
				OnPropertyChanged("CollapseRowsCommand");
			}
		}

		public ICommand ShowAllLabelsCommand
		{
			get { return showAllLabelsCommand; }
			private set
			{
				if (Equals(showAllLabelsCommand, value)) return;
				showAllLabelsCommand = value;
				OnPropertyChanged("ShowAllLabelsCommand");
			}
		}

		public ICommand HideAllLabelsCommand
		{
			get { return hideAllLabelsCommand; }
			private set
			{
				if (Equals(hideAllLabelsCommand, value)) return;
				hideAllLabelsCommand = value;
				OnPropertyChanged("HideAllLabelsCommand");
			}
		}

		public ICommand GenerateUniqueLabelsCommand
		{
			get { return generateUniqueLabelsCommand; }
			private set
			{
				if (Equals(generateUniqueLabelsCommand, value)) return;
				generateUniqueLabelsCommand = value;
				OnPropertyChanged("GenerateUniqueLabelsCommand");
			}
		}

		public ICommand ColourByElementCommand
		{
			get { return colourByElementCommand; }
			private set
			{
				if (Equals(colourByElementCommand, value)) return;
				colourByElementCommand = value;
				OnPropertyChanged("ColourByElementCommand");
			}
		}

		public ICommand ColourByCoordinationCommand
		{
			get { return colourByCoordinationCommand; }
			private set
			{
				if (Equals(colourByCoordinationCommand, value)) return;
				colourByCoordinationCommand = value;
				OnPropertyChanged("ColourByCoordinationCommand");
			}
		}

		public ICommand ColourByMoleculeCommand
		{
			get { return colourByMoleculeCommand; }
			private set
			{
				if (Equals(colourByMoleculeCommand, value)) return;
				colourByMoleculeCommand = value;
				OnPropertyChanged("ColourByMoleculeCommand");
			}
		}

		public ICommand ColourByAtomCommand
		{
			get { return colourByAtomCommand; }
			private set
			{
				if (Equals(colourByAtomCommand, value)) return;
				colourByAtomCommand = value;
				OnPropertyChanged("ColourByAtomCommand");
			}
		}

		public ICommand ConvertToGreyscaleCommand
		{
			get { return convertToGreyscaleCommand; }
			private set
			{
				if (Equals(convertToGreyscaleCommand, value)) return;
				convertToGreyscaleCommand = value;
				OnPropertyChanged("ConvertToGreyscaleCommand");
			}
		}

		public ICommand UseDefaultColoursCommand
		{
			get { return useDefaultColoursCommand; }
			private set
			{
				if (Equals(useDefaultColoursCommand, value)) return;
				useDefaultColoursCommand = value;
				OnPropertyChanged("UseDefaultColoursCommand");
			}
		}

		public ICommand UseCPKColorsCommand
		{
			get { return useCPKColorsCommand; }
			private set
			{
				if (Equals(useCPKColorsCommand, value)) return;
				useCPKColorsCommand = value;
				OnPropertyChanged("UseCPKColorsCommand");
			}
		}

		public ICommand UseCMColorsCommand
		{
			get { return useCMColorsCommand; }
			private set
			{
				if (Equals(useCMColorsCommand, value)) return;
				useCMColorsCommand = value;
				OnPropertyChanged("UseCMColorsCommand");
			}
		}

		public ICommand ApplyPresetRadiiCommand
		{
			get { return applyPresetRadiiCommand; }
			private set
			{
				if (Equals(applyPresetRadiiCommand, value)) return;
				applyPresetRadiiCommand = value;
				OnPropertyChanged("ApplyPresetRadiiCommand");
			}
		}

		public ICommand UseDefaultRadiiCommand
		{
			get { return useDefaultRadiiCommand; }
			private set
			{
				if (Equals(useDefaultRadiiCommand, value)) return;
				useDefaultRadiiCommand = value;
				OnPropertyChanged("UseDefaultRadiiCommand");
			}
		}

		public ICommand DeleteAtomCommand
		{
			get { return deleteAtomCommand; }
			private set
			{
				if (Equals(deleteAtomCommand, value)) return;
				deleteAtomCommand = value;
				OnPropertyChanged("DeleteAtomCommand");
			}
		}

		public bool SphereStyleVisible
		{
			get { return sphereStyleVisible; }
			private set
			{
				if (sphereStyleVisible == value) return;
				sphereStyleVisible = value;
				OnPropertyChanged("SphereStyleVisible");
			}
		}

		public bool NoStyleVisible
		{
			get { return noStyleVisible; }
			private set
			{
				if (noStyleVisible == value) return;
				noStyleVisible = value;
				OnPropertyChanged("NoStyleVisible");
			}
		}

		public ICommand ShowStandarColumnsCommand
		{
			get { return showStandarColumnsCommand; }
			private set
			{
				if (Equals(showStandarColumnsCommand, value)) return;
				showStandarColumnsCommand = value;
				OnPropertyChanged("ShowStandarColumnsCommand");
			}
		}

		public ICommand ShowCoordinatesColumnsCommand
		{
			get { return showCoordinatesColumnsCommand; }
			private set
			{
				if (Equals(showCoordinatesColumnsCommand, value)) return;
				showCoordinatesColumnsCommand = value;
				OnPropertyChanged("ShowCoordinatesColumnsCommand");
			}
		}

		public VMAtomColumn StyleAndLabelColumn
		{
			get { return styleAndLabelColumn; }
			private set
			{
				if (Equals(styleAndLabelColumn, value)) return;
				styleAndLabelColumn = value;
				OnPropertyChanged("StyleAndLabelColumn");
			}
		}

		public VMAtomColumn LabelColumn
		{
			get { return labelColumn; }
			private set
			{
				if (Equals(labelColumn, value)) return;
				labelColumn = value;
				OnPropertyChanged("LabelColumn");
			}
		}

		public VMAtomColumn VisColumn
		{
			get { return visColumn; }
			private set
			{
				if (Equals(visColumn, value)) return;
				visColumn = value;
				OnPropertyChanged("VisColumn");
			}
		}

		public VMAtomColumn StyleColumn
		{
			get { return styleColumn; }
			private set
			{
				if (Equals(styleColumn, value)) return;
				styleColumn = value;
				OnPropertyChanged("StyleColumn");
			}
		}

		public VMAtomColumn ColorColumn
		{
			get { return colorColumn; }
			private set
			{
				if (Equals(colorColumn, value)) return;
				colorColumn = value;
				OnPropertyChanged("ColorColumn");
			}
		}

		public VMAtomColumn RadiusColumn
		{
			get { return radiusColumn; }
			private set
			{
				if (Equals(radiusColumn, value)) return;
				radiusColumn = value;
				OnPropertyChanged("RadiusColumn");
			}
		}

		public VMAtomColumn ShowLabelColumn
		{
			get { return showLabelColumn; }
			private set
			{
				if (Equals(showLabelColumn, value)) return;
				showLabelColumn = value;
				OnPropertyChanged("ShowLabelColumn");
			}
		}

		public VMAtomColumn CoordinationColumn
		{
			get { return coordinationColumn; }
			private set
			{
				if (Equals(coordinationColumn, value)) return;
				coordinationColumn = value;
				OnPropertyChanged("CoordinationColumn");
			}
		}

		public VMAtomColumn OccupancyColumn
		{
			get { return occupancyColumn; }
			private set
			{
				if (Equals(occupancyColumn, value)) return;
				occupancyColumn = value;
				OnPropertyChanged("OccupancyColumn");
			}
		}

		public VMAtomColumn XYZColumn
		{
			get { return xyzColumn; }
			private set
			{
				if (Equals(xyzColumn, value)) return;
				xyzColumn = value;
				OnPropertyChanged("XYZColumn");
			}
		}

		public VMAtomColumn MultiplicityColumn
		{
			get { return multiplicityColumn; }
			private set
			{
				if (Equals(multiplicityColumn, value)) return;
				multiplicityColumn = value;
				OnPropertyChanged("MultiplicityColumn");
			}
		}

		public VMAtomColumn UisoColumn
		{
			get { return uisoColumn; }
			private set
			{
				if (Equals(uisoColumn, value)) return;
				uisoColumn = value;
				OnPropertyChanged("UisoColumn");
			}
		}

		public bool XYZColumnVisible
		{
			get { return xyzColumnVisible; }
			private set
			{
				if (xyzColumnVisible == value) return;
				xyzColumnVisible = value;
				OnPropertyChanged("XYZColumnVisible");
			}
		}

		public VMBonds VMBonds
		{
			get { return vmBonds; }
			set
			{
				if (Equals(vmBonds, value)) return;
				vmBonds = value;
				OnPropertyChanged("VMBonds");
			}
		}

		/// <summary>
		/// Replacing the collection also raises HasBonds; the event handlers are attached by
		/// BuildBondSpecifications, not here.
		/// </summary>
		public ObservableCollection<VMBondSpecification> Bonds
		{
			get { return bonds; }
			set
			{
				if (Equals(Bonds, value)) return;
				bonds = value;
				OnPropertyChanged("HasBonds");
				OnPropertyChanged("Bonds");
			}
		}

		public IList SelectedBonds
		{
			get { return selectedBonds; }
			set
			{
				if (Equals(selectedBonds, value)) return;
				selectedBonds = value;
				OnPropertyChanged("SelectedBonds");
			}
		}

		/// <summary>
		/// Only level-0 rows, the containers; a new list on every read, or null before rows exist.
		/// MaxDistanceForBondSpecification and the bond editors look up element rows by label here.
		/// </summary>
		public IEnumerable<VMAtom> AtomListForBonds
		{
			get { return Atoms?.Where(a => a.Level == 0).ToList(); }
		}

		public List<string> CurrentElements
		{
			get { return currentElements; }
			private set
			{
				if (Equals(CurrentElements, value)) return;
				currentElements = value;
				OnPropertyChanged("CurrentElements");
			}
		}

		public ICommand AddBondSpecificationCommand
		{
			get { return addBondSpecificationCommand; }
			private set
			{
				if (Equals(addBondSpecificationCommand, value)) return;
				addBondSpecificationCommand = value;
				OnPropertyChanged("AddBondSpecificationCommand");
			}
		}

		public ICommand RemoveBondSpecificationCommand
		{
			get { return removeBondSpecificationCommand; }
			private set
			{
				if (Equals(removeBondSpecificationCommand, value)) return;
				removeBondSpecificationCommand = value;
				OnPropertyChanged("RemoveBondSpecificationCommand");
			}
		}

		public ICommand AddBondSpecificationByDoubleClickCommand
		{
			get { return addBondSpecificationByDoubleClickCommand; }
			private set
			{
				if (Equals(addBondSpecificationByDoubleClickCommand, value)) return;
				addBondSpecificationByDoubleClickCommand = value;
				OnPropertyChanged("AddBondSpecificationByDoubleClickCommand");
			}
		}

		public ICommand ReapplyBondSpecificationsCommand
		{
			get { return reapplyBondSpecificationsCommand; }
			private set
			{
				if (Equals(reapplyBondSpecificationsCommand, value)) return;
				reapplyBondSpecificationsCommand = value;
				OnPropertyChanged("ReapplyBondSpecificationsCommand");
			}
		}

		protected virtual void OnPropertyChanged(string prop)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));
		}

		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Private. On change, raises every property that passes through to the model and runs
		/// OnSelectedChanged, since Selected reads Structure.Visible.
		/// </summary>
		public CMStructure Structure
		{
			get { return structure; }
			private set
			{
				if (Equals(structure, value)) return;
				structure = value;
				OnPropertyChanged("Name");
				OnPropertyChanged("Notes");
				OnPropertyChanged("Keywords");
				OnPropertyChanged("InfoOverview");
				OnPropertyChanged("InfoPositions");
				OnPropertyChanged("InfoEllipsoids");
				OnPropertyChanged("IsLocked");
				OnSelectedChanged();
				OnPropertyChanged("Selected");
				OnPropertyChanged("HasBonds");
				OnPropertyChanged("Preview");
				OnPropertyChanged("ModelType");
				OnPropertyChanged("IsMolecule");
				OnPropertyChanged("IsSlab");
				OnPropertyChanged("Structure");
			}
		}

		/// <summary>
		/// Setting it false starts the deferred load in OnMakeVisibleChanged.
		/// </summary>
		bool MakeVisible
		{
			get { return makeVisible; }
			set
			{
				if (makeVisible == value) return;
				makeVisible = value;
				OnMakeVisibleChanged();
				OnPropertyChanged("MakeVisible");
			}
		}

		CMPreviewGraphicsEngine PreviewGraphicsEngine
		{
			get { return LazyGraphicsEngine.Value; }
		}

		static Preferences<CMPreferences> Preferences
		{
			get { return LazyPreferences.Value; }
		}

		static CMPreferences UserPreferences
		{
			get { return Preferences.UserPreferences; }
		}

		#endregion

		#region Constructor

		/// <summary>
		/// Preferences load lazily on first use. Resource images are read only outside the
		/// designer, so the default previews stay null there.
		/// </summary>
		static VMStructure()
		{
			LazyPreferences = new Lazy<Preferences<CMPreferences>>(() => Preferences<CMPreferences>.Load(false));
			Updating = false;

			if (!DesignerProperties.GetIsInDesignMode(new DependencyObject()))
			{
				string resource = "pack://application:,,,/Resources/FileIcons/doc-cmmf.png";
				var stream = ImageUtils.ResourceToMemoryStream(resource);
				MoleculeImage = new CMImage(stream);

				resource = "pack://application:,,,/Resources/FileIcons/doc-cmdf.png";
				stream = ImageUtils.ResourceToMemoryStream(resource);
				CrystalImage = new CMImage(stream);
			}
		}

		/// <summary>
		/// Per instance Lazy, so the preview engine singleton is touched only when an atom or bond
		/// preview is first rendered.
		/// </summary>
		private Lazy<CMPreviewGraphicsEngine> LazyGraphicsEngine = new Lazy<CMPreviewGraphicsEngine>(() => CMPreviewGraphicsEngine.Instance);

		/// <summary>
		/// Sets up a view model for one structure. Services and events are resolved only outside
		/// the designer, so in design mode they stay null and the ?. publishes elsewhere skip them.
		/// Column handlers are attached before any column changes, MakeVisible is set true before
		/// Structure so that the Structure setter's selection check can flip it to false, and bond
		/// rows are built by UpdateInfo near the end.
		/// </summary>
		public VMStructure(CMStructure structure)
		{
			if (!DesignerProperties.GetIsInDesignMode(new DependencyObject()))
			{
				EventAggregator = ContainerLocator.Container.Resolve<IEventAggregator>();
				DisplayMessage = ContainerLocator.Container.Resolve<IDisplayMessage>();
				NavigationService = ContainerLocator.Container.Resolve<INavigationService>();
			}

			VMAtoms = new VMAtoms();
			VMBonds = new VMBonds();
			VMNotes = new VMNotes();
			VMModel = new VMModel();
			VMRendering = new VMRendering();

			SaveAtomRows = null;

            StyleAndLabelColumn = new VMAtomColumn() {Width = 100};
            LabelColumn = new VMAtomColumn() {Width = 75};
            VisColumn = new VMAtomColumn() {Width = 22};
            StyleColumn = new VMAtomColumn();
            ColorColumn = new VMAtomColumn() {Width = 24};
            RadiusColumn = new VMAtomColumn() {Width = 29};
            ShowLabelColumn = new VMAtomColumn() {Width = 22};
            CoordinationColumn = new VMAtomColumn() { Width = 91 };
            OccupancyColumn = new VMAtomColumn() { Width = 72 };
            XYZColumn = new VMAtomColumn();
            MultiplicityColumn = new VMAtomColumn() { Width = 20};
            UisoColumn = new VMAtomColumn() { Width = 20};

            AllColumns = new List<VMAtomColumn>()
            {
                StyleAndLabelColumn,
                LabelColumn,
                VisColumn,
                StyleColumn,
                ColorColumn,
                RadiusColumn,
                ShowLabelColumn,
                CoordinationColumn,
                OccupancyColumn,
                XYZColumn,
                MultiplicityColumn,
                UisoColumn
            };

            // Any property change on any column recomputes AllowGroupAtoms; when neither label
            // column is visible and rows are still grouped, grouping is switched off because the
            // tree would have no label to show for containers.
            foreach (VMAtomColumn theColumn in AllColumns)
            {
                (theColumn as INotifyPropertyChanged).PropertyChanged += (s, e) =>
                {
                    AllowGroupAtoms = (StyleAndLabelColumn.Visible || LabelColumn.Visible);
                    if (!AllowGroupAtoms && !UnGroupAtoms) UnGroupAtoms = true;
                };
            }

			IsLoading = false;
			IsPrimarySelection = false;
            MakeVisible = true;
			// If the structure is already visible, this setter's OnSelectedChanged queues the
			// deferred load now; the load runs later on the dispatcher, after the events below
			// have been resolved.
			Structure = structure;

			if (!DesignerProperties.GetIsInDesignMode(new DependencyObject()))
			{
				LegendEvent = EventAggregator.GetEvent<LegendEvent>();
				SelectionEvent = EventAggregator.GetEvent<SelectionEvent>();
				UpdateAndReplotStructureEvent = EventAggregator.GetEvent<ReplotStructureEvent>();
				StructureSelectedEvent = EventAggregator.GetEvent<StructureSelectedEvent>();
				ElementColoursEvent = EventAggregator.GetEvent<ElementColoursEvent>();
				ShowAtomLabelsEvent = EventAggregator.GetEvent<ShowAtomLabelsEvent>();
				LiveDiffractionEvent = EventAggregator.GetEvent<LiveDiffractionEvent>();
				// keepSubscriberReferenceAlive is false, so Prism holds these handlers weakly and
				// the subscriptions don't keep this view model alive.
				EventAggregator.GetEvent<AtomHighlightEvent>().Subscribe(AtomHighlightEventHandler, ThreadOption.UIThread, false);
				EventAggregator.GetEvent<BondHighlightEvent>().Subscribe(BondHighlightEventHandler, ThreadOption.UIThread, false);
				// AtomChangeEvent carries a view model and StructureInfoEvent a model structure;
				// each is compared by reference, so only the instance it names reacts.
				EventAggregator.GetEvent<AtomChangeEvent>().Subscribe(o => { if (o == this) Update(); }, ThreadOption.UIThread, false);
				EventAggregator.GetEvent<StructureInfoEvent>().Subscribe(o => { if (o == Structure) UpdateInfo(false); }, ThreadOption.UIThread, false);
			}

			KeywordCommand = new DelegateCommand(() =>
			{
				OnPropertyChanged("Keywords");
			});

			// The notes are loaded without going through the Notes setter, so the plain-text copy
			// is filled here.
			Structure.StringNotes = StringUtils.RTFToText(Structure.Notes);


			// Expand and collapse apply only to grouped rows; CanExecute is re-raised by the three
			// grouping handlers.
			ExpandRowsCommand = new DelegateCommand(OnExpandRowsCommand, () =>
			{
				return GroupAtomsByElement || GroupAtomsByMolecule;
			});

			CollapseRowsCommand = new DelegateCommand(OnCollapseRowsCommand, () =>
			{
				return GroupAtomsByElement || GroupAtomsByMolecule;
			});

			// The commands that act on selected grid rows need a non-empty selection;
			// AtomList_PropertyChanged re-raises their CanExecute when the grid selection changes.
			SelectAtomsCommand = new DelegateCommand(OnSelectAtomsCommand, () =>
			{
				return AtomList != null && AtomList.SelectedAtoms != null && AtomList.SelectedAtoms.Count > 0;
			});

			DeselectAtomsCommand = new DelegateCommand(OnDeselectAtomsCommand, () =>
			{
				return AtomList != null && AtomList.SelectedAtoms != null && AtomList.SelectedAtoms.Count > 0;
			});

			ToggleVisibilityCommand = new DelegateCommand(OnToggleVisibilityCommand, () =>
			{
				return AtomList != null && AtomList.SelectedAtoms != null && AtomList.SelectedAtoms.Count > 0;
			});

			ToggleAtomLabelsCommand = new DelegateCommand(OnToggleAtomLabelsCommand, () =>
			{
				return AtomList != null && AtomList.SelectedAtoms != null && AtomList.SelectedAtoms.Count > 0;
			});

			ShowAllLabelsCommand = new DelegateCommand(OnShowAllLabelsCommand);

			HideAllLabelsCommand = new DelegateCommand(OnHideAllLabelsCommand);

			GenerateUniqueLabelsCommand = new DelegateCommand(OnGenerateUniqueLabelsCommand);

			ColourByElementCommand = new DelegateCommand(OnColorByElementCommand);

			ColourByAtomCommand = new DelegateCommand(OnColorByAtomCommand);

			ColourByCoordinationCommand = new DelegateCommand(OnColorByCoordinationCommand);

			ConvertToGreyscaleCommand = new DelegateCommand(OnConvertToGreyscaleCommand);

			UseDefaultColoursCommand = new DelegateCommand(OnUseDefaultColoursCommand);

			UseCPKColorsCommand = new DelegateCommand(OnUseCPKColoursCommand);

			UseCMColorsCommand = new DelegateCommand(OnUseCMColoursCommand);

			ApplyPresetRadiiCommand = new DelegateCommand<string>(OnApplyPresetRadii);

			UseDefaultRadiiCommand = new DelegateCommand(OnUseDefaultRadiiCommand);

			DeleteAtomCommand = new DelegateCommand(OnDeleteAtomCommand, () =>
			{
				return AtomList != null && AtomList.SelectedAtoms != null && AtomList.SelectedAtoms.Count > 0;
			});

			ShowStandarColumnsCommand = new DelegateCommand(OnShowStandarColumnsCommand);

			ShowCoordinatesColumnsCommand = new DelegateCommand(OnShowCoordinatesColumnsCommand);

			// ObservesProperty re-queries these commands whenever SelectedBonds is raised.
			// Double-click adds a spec only when no bond row is selected, so double-clicking a
			// selected row doesn't add a new one.
			RemoveBondSpecificationCommand = new DelegateCommand(OnRemoveBondSpecificationCommand, () =>
			{
				return SelectedBonds != null && SelectedBonds.Count > 0;
			}).ObservesProperty(() => SelectedBonds);

			AddBondSpecificationCommand = new DelegateCommand(OnAddBondSpecificationCommand);

			AddBondSpecificationByDoubleClickCommand = new DelegateCommand(OnAddBondSpecificationCommand, () =>
			{
				return SelectedBonds == null || SelectedBonds.Count == 0;
			}).ObservesProperty(() => SelectedBonds);

			// Bonds_CollectionChanged re-raises this after each change to Bonds.
			ReapplyBondSpecificationsCommand = new DelegateCommand(OnReapplyBondSpecificationsCommand, () =>
			{
				return Structure.BondSpecs != null && Structure.BondSpecs.Count > 0;
			});

			SimulationEngine = null;

			// Forces a model info update and builds the bond rows, so bonds exist before the atom
			// rows are built.
			UpdateInfo();

			// create default preview images if one doesn't exist
			if (structure.PreviewImage == null)
			{
				if (IsMolecule) Preview = MoleculeImage;
				else Preview = CrystalImage;
			}

			// Runs the selection logic again now that StructureSelectedEvent is resolved, so
			// listeners hear about this structure.
			Selected = Structure.Visible;
		}

		/// <summary>
		/// When MakeVisible turns false, queues the full row, column and bond build at Background
		/// priority so the UI stays responsive; IsLoading is true until it finishes. Showing the
		/// standard columns already selects element grouping; the explicit flags and the repeated
		/// molecule handler afterwards make sure the grouping state and coordinate strings match.
		/// </summary>
		void OnMakeVisibleChanged()
		{
			if (!MakeVisible)
			{
                IsLoading = true;

				Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
				{
					var timer = Stopwatch.StartNew();

					SetVisibleAtomStyleSelector();
					OnShowStandarColumnsCommand();
					GroupAtomsByMolecule = false;
					GroupAtomsByElement = true;
					OnGroupAtomsByMoleculeChanged();
					BuildBondSpecifications();

					// Format indices are swapped on purpose in the arguments: {1} is the name and
					// {0} the elapsed seconds.
					Logger.Instance.DebugFormat(CultureInfo.InvariantCulture, "Made visible structure {1} in {0}", timer.Elapsed.TotalSeconds, Name);

					Structure.BuildInfo();

                    LegendEvent?.Publish(this);

					IsLoading = false;
				}));
			}
		}

		#region Selection

		/// <summary>
		/// Deselecting a structure also drops its primary-selection mark. Selecting it sets
		/// MakeVisible false; since nothing sets MakeVisible back to true, only the first selection
		/// triggers the deferred load. The selected-structure event is published whenever the
		/// events have been resolved.
		/// </summary>
		void OnSelectedChanged()
		{
			if (!Selected) IsPrimarySelection = false;

			// load the rest of the structure
			if (Selected)
			{
				MakeVisible = false;
			}

			if (StructureSelectedEvent != null) StructureSelectedEvent.Publish(this);
		}

		#endregion

		#region Update

		/// <summary>
		/// Runs all three grouping handlers; each acts only when its own flag is set, so only the
		/// active grouping rebuilds rows. For element grouping, BuildAtoms and BuildAtomList run in
		/// OnGroupAtomsByElementChanged, while the other two handlers only refresh command state
		/// and coordinates.
		/// </summary>
		public void Update()
		{
			OnGroupAtomsByMoleculeChanged();
			OnGroupAtomsByElementChanged();
			OnUnGroupAtomsChanged();
			OnPropertyChanged(this.GetMemberName(v => v.HasBonds));
		}

		/// <summary>
		/// With forceUpdate false, the model info is not rebuilt and only InfoOverview is
		/// re-raised; the bond rows are rebuilt in both cases.
		/// </summary>
		public void UpdateInfo(bool forceUpdate = true)
		{
			if (forceUpdate)
			{
				Structure.UpdateInfo();
			}

			OnPropertyChanged(this.GetMemberName(s => s.InfoOverview));
			UpdateBonds();
		}

		public void UpdateInfoPositions()
		{
			Structure.UpdateInfoPositions();
			OnPropertyChanged(this.GetMemberName(s => s.InfoPositions));
		}

		public void UpdateInfoEllipsoids()
		{
			Structure.UpdateInfoEllipsoids();
			OnPropertyChanged(this.GetMemberName(s => s.InfoEllipsoids));
		}

		/// <summary>
		/// Pulls visibility back from the model into the rows. Updating is set so these row writes
		/// aren't pushed back to the model by VMAtom_PropertyChanged. A container takes its first
		/// child's visibility.
		/// </summary>
		public void UpdateVisibilitiesForAtomRows()
		{
			if (Structure == null) return;

			Updating = true;

			foreach (VMAtom atomRow in Atoms)
			{
				if (atomRow.Children != null)
				{
					foreach (VMAtom childRow in atomRow.Children)
					{
						CMAtomDescriptor atomOrSite = childRow.Descriptor;
						childRow.Visible = atomOrSite.Visible;
					}
					
					VMAtom firstChildRow = atomRow.Children.First();
					atomRow.Visible = firstChildRow.Visible;
				}
				else
				{
					CMAtomDescriptor atomOrSite = atomRow.Descriptor;
					atomRow.Visible = atomOrSite.Visible;
				}
			}

			Updating = false;
		}

		#endregion

		#region Polyhedra

		/// <summary>
		/// Re-indexes polyhedra by host atom after they are regenerated, so SetColor, SetPolyStyle
		/// and SetElementSymbol reach the current polyhedron objects.
		/// </summary>
		public void NotePolyhedraChanged()
		{
			Logger.Instance.Debug("NotePolyhedraChanged");

			if (Structure != null)
			{
				PolyhedraForHostAtoms = Structure.IndexPolyhedraByHostAtom();
			}
			else
			{
				PolyhedraForHostAtoms = null;
			}
		}

		#endregion

		/// <summary>
		/// The value IList.IndexOf returns when a symbol is absent; UpdateAtomRow uses it to skip
		/// rows with no entry.
		/// </summary>
		const int kColorNadaIndex = -1;

		#endregion

		#region Events

		void UpdateSelection(bool showSelection)
		{
            SelectionEvent?.Publish(showSelection);
		}

		/// <summary>
		/// Previews are refreshed before the legend is published, so the legend reads current
		/// previews.
		/// </summary>
		void RebuildLegend()
		{
			UpdateAtomPreviews();
            LegendEvent?.Publish(this);
		}

		/// <summary>
		/// Replots the model and updates its preview, then tells listeners to redraw this
		/// structure.
		/// </summary>
		void UpdateGraphics()
		{
			Structure.ReplotAndUpdatePreview();
            UpdateAndReplotStructureEvent?.Publish(new ReplotStructureEventArgs(Structure, this, false));
		}

		#endregion

		#region VisibleStyleSelector

		/// <summary>
		/// Sphere-style editors show only for ball-and-stick and space-filling models, and the
		/// no-style state only for stick and wireframe; other model types leave both false.
		/// </summary>
		void SetVisibleAtomStyleSelector()
		{
			SphereStyleVisible = Structure.ModelType == CMModelType.kModelTypeBallAndStick || Structure.ModelType == CMModelType.kModelTypeSpaceFilling;
			NoStyleVisible = Structure.ModelType == CMModelType.kModelTypeStick || Structure.ModelType == CMModelType.kModelTypeWireFrame;
		}

		#endregion

		#region Atom Highlighting

		/// <summary>
		/// Maps highlighted model atoms to grid rows and selects them. A crystal atom is replaced
		/// by its site, because crystal rows describe sites. Each item is looked up among the
		/// children of container rows, or a childless row itself; the first match wins and
		/// unmatched items are skipped. Containers holding a match are expanded, then the grid
		/// selection is replaced with the matched rows.
		/// </summary>
		void AtomHighlightEventHandler(AtomHighlightEventArgs args)
		{
			// if we don't handle this structure, bail
			if (args.Structure != Structure || Atoms == null) return;

			CMAtomDescriptor theAtomOrSite = null;

			// stage1: get the atoms and sites
			
			var selectedAtomRows = new List<VMAtom>();
			var treeRowsToBeExpanded = new List<VMAtom>();
			
			foreach (var item in args.Atoms)
			{
                if (item is CMAtom)
				{
					var theAtom = (CMAtom)item;

					if (theAtom.Site != null) theAtomOrSite = theAtom.Site;
					else theAtomOrSite = theAtom;
				}
				else
				{
					theAtomOrSite = item;
				}

				// Reset for every item, so a hit from the previous item can't be reused; the inner
				// break leaves only the child loop, and the check below ends the outer search.
				VMAtom theAtomRow = null;
				
				foreach(var atom in Atoms)
				{
					if (atom.Children != null)
					{
						foreach(var child in atom.Children)
						{
							if (child.Descriptor == theAtomOrSite)
							{
								theAtomRow = child;
								break;
							}
						}
					}
					else
					{
						if (atom.Descriptor == theAtomOrSite)
						{
							theAtomRow = atom;
							break;
						}
					}
					
					if (theAtomRow != null)
					{
						selectedAtomRows.Add(theAtomRow);
						// mark that we need to expand this row to make it visible in the selection in the tree grid
						if (atom.Children != null) treeRowsToBeExpanded.Add(atom);
						break;
					}
				}
			}
			
			foreach (var atom in treeRowsToBeExpanded)
			{
				atom.IsExpanded = true;
			}
			
			// stage2: select the items on screen

			AtomList.SelectedAtoms = selectedAtomRows;
		}

		/// <summary>
		/// Selects the bond-specification row that produced the highlighted bond; bonds with no
		/// spec or with no matching row change nothing.
		/// </summary>
		void BondHighlightEventHandler(CMBond theBond)
		{
			if (Bonds == null) return;

			var theSpec = theBond.Spec;

			if (theSpec == null) return;

			var theBondSpecRow = Bonds.FirstOrDefault(b => b.BondSpecification == theSpec);

			if (theBondSpecRow != null)
			{
				SelectedBonds = new List<VMBondSpecification> { theBondSpecRow };
			}
		}

		#endregion

		#region Atom Management

		/// <summary>
		/// Detaches from the previous grid before replacing it, so the old grid no longer raises
		/// selection changes into this view model.
		/// </summary>
		void BuildAtomList()
		{
			if (AtomList != null)
			{
				AtomList.PropertyChanged -= AtomList_PropertyChanged;
			}

			AtomList = new VMTreeGrid(Atoms);
			AtomList.PropertyChanged += AtomList_PropertyChanged;
		}

		/// <summary>
		/// Re-queries every command whose CanExecute depends on the grid's selected rows.
		/// </summary>
		void AtomList_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == AtomList.GetMemberName(l => l.SelectedAtoms))
			{
				VMUtils.RaiseCanExecuteChanged(SelectAtomsCommand);
				VMUtils.RaiseCanExecuteChanged(DeselectAtomsCommand);
				VMUtils.RaiseCanExecuteChanged(ToggleVisibilityCommand);
				VMUtils.RaiseCanExecuteChanged(ToggleAtomLabelsCommand);
				VMUtils.RaiseCanExecuteChanged(DeleteAtomCommand);
			}
		}

		/// <summary>
		/// Grouping by molecule is refused for an interconnected crystal, with an alert, and reset.
		/// Otherwise rows are rebuilt per molecule; when the model can't split the structure into
		/// molecules the request beeps and reverts. Command state and coordinate strings are
		/// refreshed in every case.
		/// </summary>
		void OnGroupAtomsByMoleculeChanged()
		{
			if (GroupAtomsByMolecule)
			{
				if (!Structure.IsMolecule)
				{
					var crystal = (CMCrystal)Structure;

					if (crystal.IsInterconnectedStructure())
					{
						DisplayMessage.ShowFrameworkAlert();
						GroupAtomsByMolecule = false;
						return;
					}
				}

				if (RebuildAtomRowsByMolecule())
				{
					BuildAtomList();
					// Assigning false through the setters clears the other two modes; their
					// handlers see false and only refresh command state.
					GroupAtomsByElement = UnGroupAtoms = false;
				}
				else
				{
					Console.Beep();
					GroupAtomsByMolecule = false;
				}
			}

			VMUtils.RaiseCanExecuteChanged(ExpandRowsCommand);
			VMUtils.RaiseCanExecuteChanged(CollapseRowsCommand);
			UpdateCoordinatesStrings();
		}

		/// <summary>
		/// When rows are ungrouped, the tree is switched back to hierarchical mode without a
		/// rebuild; otherwise element rows are rebuilt from the model. AtomList must already exist
		/// for the first path.
		/// </summary>
		void OnGroupAtomsByElementChanged()
		{
			if (GroupAtomsByElement)
			{
				if (UnGroupAtoms)
				{
					AtomList.HierarchicalMode = true;
				}
				else
				{
					BuildAtoms();
					BuildAtomList();
				}

				GroupAtomsByMolecule = UnGroupAtoms = false;
			}

			VMUtils.RaiseCanExecuteChanged(ExpandRowsCommand);
			VMUtils.RaiseCanExecuteChanged(CollapseRowsCommand);
		}

		/// <summary>
		/// Ungrouped mode flattens the same grid: from element grouping only HierarchicalMode
		/// changes, from any other state the element rows are rebuilt first and then flattened.
		/// </summary>
		void OnUnGroupAtomsChanged()
		{
			if (UnGroupAtoms)
			{
				if (GroupAtomsByElement)
				{
					AtomList.HierarchicalMode = false;
				}
				else
				{
					BuildAtoms();
					BuildAtomList();
					AtomList.HierarchicalMode = false;
				}

				GroupAtomsByElement = GroupAtomsByMolecule = false;
			}

			VMUtils.RaiseCanExecuteChanged(ExpandRowsCommand);
			VMUtils.RaiseCanExecuteChanged(CollapseRowsCommand);
		}

		/// <summary>
		/// Expands selected container rows into their children's descriptors and takes a leaf row's
		/// own descriptor; a selected container and one of its children give that child twice.
		/// </summary>
		List<CMAtomDescriptor> AtomDescriptorsForSelectedRows()
		{
			var theAtoms = new List<CMAtomDescriptor>();

			foreach (VMAtom atom in AtomList.SelectedAtoms)
			{
				if (atom.Children != null)
				{
					foreach (var child in atom.Children)
					{
						theAtoms.Add(child.Descriptor);
					}
				}
				else
				{
					theAtoms.Add(atom.Descriptor);
				}
			}

			return theAtoms;
		}

		/// <summary>
		/// Builds element-grouped rows. Descriptors are sorted with the natural comparer on their
		/// occupancy text and visited in that order; a new container starts whenever the first
		/// occupant's symbol differs from the previous one. With symbols Fe, Fe, O the result is
		/// container Fe holding two rows and container O holding one. Each container copies its
		/// first child's mapped values and is labelled with the symbol.
		/// </summary>
		void BuildAtoms()
		{
			Atoms = new List<VMAtom>();

			string currSymbol = "";
			VMAtom container = null;
			var atomOrSiteArray = Structure.AtomsOrSites().ToArray();
			IList<CMAtomDescriptor> allSortedAtomOrSites;

			using (new NewNaturalComparer())
			{
				allSortedAtomOrSites = atomOrSiteArray.OrderBy(a => a.OccupancyChars(), new NewNaturalComparer()).ToList();
			}

			foreach (var atomOrSite in allSortedAtomOrSites)
			{
				// Only the first occupant decides the grouping, so a mixed-occupancy site is filed
				// under its first element.
				var occItem = atomOrSite?.Occupants.First();

				VMAtom atomRow = new VMAtom();
				Mapper.Map(atomOrSite, atomRow);
				atomRow.Descriptor = atomOrSite;

				if (!occItem.Symbol.Equals(currSymbol))
				{
					currSymbol = occItem.Symbol;

					// tell the omnibus if it can/can't draw solid polyhedra
					if (container != null)
					{
						container.CanDrawSolidPolyhedra = CanDrawSolidPolyhedra(container);
					}

					// create a new container for this symbol
					container = new VMAtom();
					Mapper.Map(atomRow, container);
					container.Children = new ObservableCollection<VMAtom>{ atomRow };
					container.Label = occItem.Symbol;
					container.IsExpanded = false;
					container.Update();
					Atoms.Add(container);
					(container as INotifyPropertyChanged).PropertyChanged += VMAtom_PropertyChanged;
				}
				else
				{
					container.Children.Add(atomRow);
				}

				atomRow.Parent = container;
				atomRow.IsVisible = false;

				atomRow.CanDrawSolidPolyhedra = CanDrawSolidPolyhedra(atomRow);

				(atomRow as INotifyPropertyChanged).PropertyChanged += VMAtom_PropertyChanged;
			}

			// tell the omnibus if it can/can't draw solid polyhedra
			if (container != null)
			{
				container.CanDrawSolidPolyhedra = CanDrawSolidPolyhedra(container);
			}

			// Derived row data is filled in after the tree is complete: coordination strings,
			// previews and legend, container multiplicities, and coordinate text.
			UpdateAtomCoordinationStrings();
			RebuildLegend();
			UpdateContainerMultiplicities();
			UpdateCoordinatesStrings();

			// do this last so that the visible selector updates
			CurrentElements = new List<string>(Structure.ArrayOfElementSymbolsFromSortedAtomDescriptors(allSortedAtomOrSites));
		}

		/// <summary>
		/// Builds one container row per molecule. A crystal provides formulae, site lists and a
		/// count per molecule; a molecule structure provides formulae and atom lists, and each
		/// count stays 1. Returns false when the model can't provide the partition, leaving the
		/// rows unchanged.
		/// </summary>
		bool RebuildAtomRowsByMolecule()
		{
			var crystal = Structure as CMCrystal;
			List<List<CMAtomDescriptor>> sitesDataArray;
			List<string> formulaeByMolecule = null;
			List<int> numberByMolecule = null;

			if (crystal != null)
			{
				var formulaAndSitesByMolecule = crystal.SitesAndFormulaeForMolecules();

				if (formulaAndSitesByMolecule == null) return false;

                formulaeByMolecule = formulaAndSitesByMolecule.Item1;
                sitesDataArray = formulaAndSitesByMolecule.Item2;
                numberByMolecule = formulaAndSitesByMolecule.Item3;
                if (sitesDataArray == null) return false;

				UpdateInfo(false); // need this to get the min and max ranges to be up to date
			}
			else
			{
				var moleculesAndFormulae = Structure.MoleculesAndFormulaeForAtoms();
				if (moleculesAndFormulae == null) return false;

                formulaeByMolecule = moleculesAndFormulae.Item1;
                sitesDataArray = moleculesAndFormulae.Item2;

				if (sitesDataArray == null) return false;
			}

			var newAtomRows = new List<VMAtom>();

			int numMolecules = sitesDataArray.Count;

			for (int j = 0; j < numMolecules; j++)
			{
				var thisMolecule = sitesDataArray[j].ToArray();
				var formula = formulaeByMolecule[j];
				int number = 1;

			    if (numberByMolecule != null) number = numberByMolecule[j];
                // Each molecule's descriptors are ordered by occupancy before rows are made, and
                // the first after sorting becomes the container's descriptor.
                thisMolecule = thisMolecule.OrderBy(a => a, new AtomDescriptorComparerByOccupancy()).ToArray();

                string rowLabel = "";
				int n = 1;

				// Numbers repeated formulae: n is one plus the number of earlier containers whose
				// label contains this formula, so the third H2O molecule is labelled "H2O 3" and
				// the first just "H2O".
				foreach (VMAtom row in newAtomRows)
				{
					if (row.Children != null)
					{
						if (row.Label.Contains(formula)) n++;
					}
				}

				if (n > 1)
				{
					rowLabel = string.Format(CultureInfo.InvariantCulture, "{0} {1}", formula, n);
				}
				else
				{
					rowLabel = formula;
				}

                bool isVis = false;

                var container = new VMAtom();
				var atomOrSite = thisMolecule.First();
				Mapper.Map(atomOrSite, container);
				container.Descriptor = atomOrSite;
				container.Children = new ObservableCollection<VMAtom>();
				container.IsExpanded = false;
				container.Label = rowLabel;

			    foreach (var atomOrSite2 in thisMolecule)
				{
					VMAtom child = new VMAtom();
					Mapper.Map(atomOrSite2, child);
					child.Descriptor = atomOrSite2;

                    if (atomOrSite2.Visible)
                        isVis = true;
					child.Parent = container;
					child.IsVisible = false;
					child.CanDrawSolidPolyhedra = CanDrawSolidPolyhedra(child);

					container.Children.Add(child);

					(child as INotifyPropertyChanged).PropertyChanged += VMAtom_PropertyChanged;
				}

				// A container is visible when at least one of its descriptors is visible.
				container.Visible = isVis;

				container.CanDrawSolidPolyhedra = CanDrawSolidPolyhedra(container);

				// Crystal containers carry the molecule count from the model;
				// UpdateContainerMultiplicities leaves this value alone while grouped by molecule.
				container.Multiplicity = number;
				container.Update();

				newAtomRows.Add(container);

				(container as INotifyPropertyChanged).PropertyChanged += VMAtom_PropertyChanged;
			}

			Atoms = newAtomRows;
			UpdateAtomCoordinationStrings();
			RebuildLegend();
			UpdateContainerMultiplicities();
			UpdateCoordinatesStrings();

			// do this last so that the visible selector updates
			CurrentElements = new List<string>(Structure.ArrayOfElementSymbols());

		    return true;
		}

		#endregion

		#region Colors

		/// <summary>
		/// Central handler for edits on atom rows. If the edited row is in the grid selection the
		/// change applies to every selected row, otherwise only to that row. CopyProperty copies
		/// the named property onto each target, then the matching Set/Apply helper writes it to the
		/// model and the legend is rebuilt where needed. Updating blocks the cascade these writes
		/// would cause. The structure is replotted once after all rows.
		/// </summary>
		void VMAtom_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (!Updating)
			{
				Updating = true;

				var atom = sender as VMAtom;

				if (atom != null)
				{
					if (e.PropertyName == atom.GetMemberName(a => a.Color) ||
						e.PropertyName == atom.GetMemberName(a => a.SphereStyle) ||
						e.PropertyName == atom.GetMemberName(a => a.PolyStyle) ||
						e.PropertyName == atom.GetMemberName(a => a.EllipsoidStyle) ||
						e.PropertyName == atom.GetMemberName(a => a.PlotEllipsoidAsSphere) ||
						e.PropertyName == atom.GetMemberName(a => a.Radius) ||
						e.PropertyName == atom.GetMemberName(a => a.Visible) ||
						e.PropertyName == atom.GetMemberName(a => a.ShowLabel) ||
						e.PropertyName == atom.GetMemberName(a => a.Label))
					{
						IList theItems = AtomList.SelectedAtoms;

						if (theItems == null || !theItems.Contains(atom)) theItems = new List<VMAtom> { atom };

						if (theItems != null)
						{
							foreach (VMAtom theAtom in theItems)
							{
								theAtom.CopyProperty(atom, e.PropertyName);

								if (e.PropertyName == atom.GetMemberName(a => a.Radius))
									UpdateAtomRow(e, theAtom, SetRadius);
								else if (e.PropertyName == atom.GetMemberName(a => a.ShowLabel))
								{
									UpdateAtomRow(e, theAtom, SetShowLabel);
									ShowAtomLabelsEvent.Publish(null);
							    }
								else if (e.PropertyName == atom.GetMemberName(a => a.Label))
								{
									// A container's label is treated as an element symbol only
									// while grouped by element; in molecule grouping the label is
									// a formula and the edit is refused with a beep.
									if (atom.Children != null)
									{
										if (GroupAtomsByElement)
										{
											ApplyElementSymbolForAtom(theAtom);
										}
										else
										{
											Console.Beep();
										}
									}
									else
									{
										ApplyLabelForAtom(theAtom);
									}

									RebuildLegend();
								}
								else if (e.PropertyName == atom.GetMemberName(a => a.Visible))
								{
									UpdateAtomRow(e, theAtom, SetVisible);
									RebuildLegend();
									// Visibility affects the surface, so a new one is requested.
									Structure.RequestNewSurface();
								}
								else if (e.PropertyName == atom.GetMemberName(a => a.Color))
								{
									ApplyColorForAtom(theAtom);
									RebuildLegend();
									UpdateBondSpecificationPreviews();
								}
								else if (e.PropertyName == atom.GetMemberName(a => a.SphereStyle))
								{
									ApplySphereStyleForAtom(theAtom);
									RebuildLegend();
								}
								else if (e.PropertyName == atom.GetMemberName(a => a.PolyStyle))
								{
									ApplyPolyStyleForAtom(theAtom);
									RebuildLegend();
								}
								else if (e.PropertyName == atom.GetMemberName(a => a.EllipsoidStyle) || e.PropertyName == atom.GetMemberName(a => a.PlotEllipsoidAsSphere))
								{
									ApplyEllipsoidStyleForAtom(theAtom);
									RebuildLegend();
								}
							}
						}

						UpdateGraphics();
						// For a crystal, a radius edit also discards the atoms in the zeroth cell,
						// as SetRadius does.
						if (e.PropertyName == atom.GetMemberName(a => a.Radius) && !IsMolecule) ((CMCrystal)Structure).DiscardAtomsInZerothCell();
					}
				}

				Updating = false;
			}
		}

		/// <summary>
		/// Container rows push their colour to every child and its model object. A leaf writes its
		/// own model objects, and when it is its container's first child the container takes its
		/// colour too, keeping the rule that a container shows its first child's values.
		/// </summary>
		void ApplyColorForAtom(VMAtom atom)
		{
			if (atom.Descriptor != null) atom.Descriptor.Color = atom.Color;

			if (atom.Children != null)
			{
				foreach (VMAtom row in atom.Children)
				{
					row.Color = atom.Color;
					SetColor(row);
				}
			}
			else
			{
				SetColor(atom);

			    if (atom.Parent != null)
				{
				    if (atom.Parent.Children.First() == atom)
					{
					    atom.Parent.Color = atom.Color;
					}
				}
			}
		}

		/// <summary>
		/// Writes a row's colour into the model: a site and each atom generated from it, or a
		/// single atom, plus any polyhedron hosted by those atoms. A site with no cached atoms
		/// updates only the site.
		/// </summary>
		void SetColor(VMAtom atomRow)
		{
            var byDesc = atomRow.Descriptor;
            if (byDesc == null) return;

            IEnumerable<CMAtom> theAtoms = Enumerable.Empty<CMAtom>();

		    if (byDesc is CMSite)
		    {
		        var site = (CMSite) byDesc;
		        site.Color = atomRow.Color;
                theAtoms = AtomsForSite(site);
		    }
		    else if (byDesc is CMAtom)
		    {
                theAtoms = new List<CMAtom>{ (CMAtom)byDesc };
            }

            if (theAtoms != null)
            {
                foreach (var atom in theAtoms)
                {
                    atom.Color = atomRow.Color;

                    CMPolyhedron poly;
                    if (PolyhedraForHostAtoms != null && PolyhedraForHostAtoms.TryGetValue(atom, out poly))
                    {
                        poly.Color = atomRow.Color;
                    }
                }
            }
		}

		/// <summary>
		/// Same container/leaf propagation as ApplyColorForAtom, for sphere style.
		/// </summary>
		void ApplySphereStyleForAtom(VMAtom atom)
		{
			if (atom.Children != null)
			{
				foreach (VMAtom row in atom.Children)
				{
					row.SphereStyle = atom.SphereStyle;
					SetSphereStyle(row);
				}
			}
			else
			{
				SetSphereStyle(atom);

			    if (atom.Parent != null)
				{
				    if (atom.Parent.Children.First() == atom)
					{
					    atom.Parent.SphereStyle = atom.SphereStyle;
					}
				}
			}
		}

		void SetSphereStyle(VMAtom atomRow)
		{
            var byDesc = atomRow.Descriptor;
            if (byDesc == null) return;

            if (byDesc is CMSite)
            {
                var site = (CMSite)byDesc;
                site.SphereStyle = atomRow.SphereStyle;
                var atoms = AtomsForSite(site);
                if (atoms != null)
                {
                    foreach (var atom in atoms)
                    {
                        atom.SphereStyle = atomRow.SphereStyle;
                    }
                }	
            }
            else
            {
                var atom = (CMAtom)byDesc;
                atom.SphereStyle = atomRow.SphereStyle;
            }
		}

		/// <summary>
		/// A solid polyhedron style is skipped for any row that can't draw solid polyhedra, so such
		/// rows keep their previous style. For a leaf this also returns before the container sync.
		/// </summary>
		void ApplyPolyStyleForAtom(VMAtom atom)
		{
            var styleSolid = CMPolyhedron.IsSolidStyle(atom.PolyStyle);

			if (atom.Children != null)
			{
				foreach (VMAtom row in atom.Children)
				{
                    if (styleSolid && !CanDrawSolidPolyhedra(row))
                        continue;

                    row.PolyStyle = atom.PolyStyle;
					SetPolyStyle(row);
				}
			}
			else
			{
				if (atom.Descriptor != null)
				{
                    if (styleSolid && !CanDrawSolidPolyhedra(atom)) return;

				    SetPolyStyle(atom);
				}

				if (atom.Parent != null)
				{
					if (atom.Parent.Children.First() == atom)
					{
						atom.Parent.PolyStyle = atom.PolyStyle;
					}
				}
			}
		}

		/// <summary>
		/// Writes the polyhedron style to the site and its atoms, or the single atom, and to each
		/// polyhedron those atoms host.
		/// </summary>
		void SetPolyStyle(VMAtom atomRow)
		{
            var byDesc = atomRow.Descriptor;
            if (byDesc == null) return;

		    IEnumerable<CMAtom> theAtoms = Enumerable.Empty<CMAtom>();
		    
            if (byDesc is CMSite)
		    {
		        var site = (CMSite) byDesc;
                site.PolyStyle = atomRow.PolyStyle;
                theAtoms = AtomsForSite(site);
		    }
		    else
		    {
		        theAtoms = new List<CMAtom>{ (CMAtom) byDesc };
		    }

		    if (theAtoms != null)
            {
                foreach (var atom in theAtoms)
                {
                    atom.PolyStyle = atomRow.PolyStyle;

                    CMPolyhedron poly;
                    if (PolyhedraForHostAtoms != null && PolyhedraForHostAtoms.TryGetValue(atom, out poly))
                    {
                        poly.Style = atomRow.PolyStyle;
                    }
                }
		    }
		}

		/// <summary>
		/// Ellipsoid style and the plot-as-sphere flag always travel together, both to children and
		/// to the container.
		/// </summary>
		void ApplyEllipsoidStyleForAtom(VMAtom atom)
		{
			if (atom.Children != null)
			{
				foreach (VMAtom row in atom.Children)
				{
					row.EllipsoidStyle = atom.EllipsoidStyle;
					row.PlotEllipsoidAsSphere = atom.PlotEllipsoidAsSphere;
					SetEllipsoidStyle(row);
				}
			}
			else
			{
				if (atom.Descriptor != null)
				{
					SetEllipsoidStyle(atom);
				}

				if (atom.Parent != null)
				{
					if (atom.Parent.Children.First() == atom)
					{
						atom.Parent.EllipsoidStyle = atom.EllipsoidStyle;
						atom.Parent.PlotEllipsoidAsSphere = atom.PlotEllipsoidAsSphere;
					}
				}
			}
		}

		void SetEllipsoidStyle(VMAtom atomRow)
		{
            var byDesc = atomRow.Descriptor;
            if (byDesc == null) return;

            if (byDesc is CMSite)
            {
                var site = (CMSite)byDesc;
                site.EllipsoidStyle = atomRow.EllipsoidStyle;
                site.PlotEllipsoidAsSphere = atomRow.PlotEllipsoidAsSphere;
                var atoms = AtomsForSite(site);
                if (atoms != null)
                {
                    foreach (var atom in atoms)
                    {
                        atom.EllipsoidStyle = atomRow.EllipsoidStyle;
                        atom.PlotEllipsoidAsSphere = atomRow.PlotEllipsoidAsSphere;
                    }
                }	
            }
            else
            {
                var atom = (CMAtom)byDesc;
                atom.EllipsoidStyle = atomRow.EllipsoidStyle;
                atom.PlotEllipsoidAsSphere = atomRow.PlotEllipsoidAsSphere;
            }
		}

        /// <summary>
        /// A row can draw solid polyhedra when its descriptor, or any child's, has a coordination
        /// number of three or more; children with coordinations 2 and 4 give true, all below 3 give
        /// false.
        /// </summary>
        public bool CanDrawSolidPolyhedra(VMAtom row)
        {
            bool canDraw = false;

            if (row.Children != null)
            {
                foreach (var child in row.Children)
                {
                    int nearNeighborCoord = Structure.CoordNumForAtomDescriptor(child.Descriptor);

                    if (nearNeighborCoord >= 3)
                    {
                        canDraw = true;
                        break;
                    }
                }
            }
            else
            {
                int nearNeighborCoord = Structure.CoordNumForAtomDescriptor(row.Descriptor);

                if (nearNeighborCoord >= 3)
                {
                    canDraw = true;
                }
            }

            return canDraw;
        }

        /// <summary>
        /// Containers are skipped here; their labels are handled as element symbols.
        /// </summary>
        void ApplyLabelForAtom(VMAtom atom)
		{
			if (atom.Children != null) return;

			var showLabel = atom.ShowLabel;
			SetLabel(atom, showLabel);
		}

		void SetLabel(VMAtom atomRow, bool showLabel)
		{
		    var byDesc = atomRow.Descriptor;
            if (byDesc == null) return;

            if (byDesc is CMSite)
            {
                var site = (CMSite)byDesc;
                site.ShowLabel = atomRow.ShowLabel;
                site.Label = atomRow.Label;
                var atoms = AtomsForSite(site);
                if (atoms != null)
                {
                    foreach (var atom in atoms)
                    {
                        atom.ShowLabel = atomRow.ShowLabel;
                        atom.Label = atomRow.Label;
                    }
                }	
            }
            else
            {
                var atom = (CMAtom)byDesc;
                atom.ShowLabel = atomRow.ShowLabel;
                atom.Label = atomRow.Label;
            }
		}

		/// <summary>
		/// Applies an edited container label as a new element. An invalid symbol beeps and reverts
		/// the label to the first child's principal element, or "???" when there are no children. A
		/// valid symbol gives the container the element's default colour and radius, rewrites every
		/// child's descriptor to that element, then rebuilds rows and info. The container writes
		/// happen while Updating is set by the caller, so they don't re-enter the handler.
		/// </summary>
		void ApplyElementSymbolForAtom(VMAtom atom)
		{
			if (atom.Children == null) return;

			string sym = atom.Label;

			// check to see if this is of a valid form for an element symbol
			if (!sym.IsValidElementSymbol())
			{
				Console.Beep();

				// revert to the symbol of the first child row
				var firstChild = atom.Children.FirstOrDefault();

				if (firstChild != null)
				{
					atom.Label = firstChild.Descriptor.PrincipalElementSymbol();
				}
				else
				{
					atom.Label = "???";
				}
			}
			else
			{
				double theNewRadius = CMElements.RadiusForElement(sym);
				CMColor theNewColor = CMElements.ColorForElement(sym);

				// update color and radius of container
				atom.Color = theNewColor;
				atom.Radius = theNewRadius;
				
                foreach (var row in atom.Children)
				{
					SetElementSymbol(sym, theNewColor, theNewRadius, row);
				}

				Update();
				UpdateInfo();
			}
		}

		/// <summary>
		/// Replaces the descriptor's occupants with a single occupant of the new symbol at
		/// occupancy 1 and sets its colour and radius; each atom generated from it and each hosted
		/// polyhedron gets its own Clone() of the colour.
		/// </summary>
		void SetElementSymbol(string symbol, CMColor color, double radius, VMAtom atomRow)
		{
			var occItem = new CMSiteOccupant(symbol, 1);
			List<CMSiteOccupant> occArray = new List<CMSiteOccupant> { occItem };

			var atomOrSite = atomRow.Descriptor;

            if (atomOrSite == null)
                return;

		    IEnumerable<CMAtom> theAtoms = Enumerable.Empty<CMAtom>();

			atomOrSite.Color = color.Clone();
			atomOrSite.Radius = radius;
			atomOrSite.Occupants = occArray;

		    if (atomOrSite is CMSite)
		    {
                var theSite = (CMSite) atomOrSite;
                theAtoms = AtomsForSite(theSite);
            }
            else
            {
                var theAtom = atomOrSite as CMAtom;
                if (theAtom != null)
                {
                    theAtoms = new List<CMAtom>{ theAtom };
                }
            }

            if (theAtoms != null)
            {
                foreach (var atom in theAtoms)
                {
                    atom.Color = color.Clone();
                    atom.Radius = radius;

                    CMPolyhedron poly;
                    if (PolyhedraForHostAtoms != null && PolyhedraForHostAtoms.TryGetValue(atom, out poly))
                    {
                        poly.Color = atom.Color.Clone();
                    }
                }
            }
		}

		void SetShowLabel(VMAtom atomRow)
		{
            var byDesc = atomRow.Descriptor;
            if (byDesc == null) return;

            if (byDesc is CMSite)
            {
                var site = (CMSite)byDesc;
                site.ShowLabel = atomRow.ShowLabel;
                var atoms = AtomsForSite(site);
                if (atoms != null)
                {
                    foreach (var atom in atoms)
                    {
                        atom.ShowLabel = atomRow.ShowLabel;
                    }
                }	
            }
            else
            {
                var atom = (CMAtom)byDesc;
                atom.ShowLabel = atomRow.ShowLabel;
            }
		}

		/// <summary>
		/// For a crystal, atoms in the zeroth cell are discarded after any radius change.
		/// </summary>
		void SetRadius(VMAtom atomRow)
		{
            var byDesc = atomRow.Descriptor;
            if (byDesc == null) return;

            if (byDesc is CMSite)
            {
                var site = (CMSite)byDesc;
                site.Radius = atomRow.Radius;
                var atoms = AtomsForSite(site);
                if (atoms != null)
                {
                    foreach (var atom in atoms)
                    {
                        atom.Radius = atomRow.Radius;
                    }
                }	
            }
            else
            {
                var atom = (CMAtom)byDesc;
                atom.Radius = atomRow.Radius;
            }

            if (!Structure.IsMolecule)
            {
                var crystal = Structure as CMCrystal;
                crystal.DiscardAtomsInZerothCell();
            }
		}

		/// <summary>
		/// A crystal atom's visibility changes only while its fractional coordinates are inside the
		/// display range; atoms outside keep their state. Molecule atoms always change.
		/// </summary>
		void SetVisible(VMAtom atomRow)
		{
            var byDesc = atomRow.Descriptor;
            if (byDesc == null) return;

            if (byDesc is CMSite)
            {
                var site = (CMSite)byDesc;
                site.Visible = atomRow.Visible;
                var atoms = AtomsForSite(site);
                if (atoms != null)
                {
                    foreach (var atom in atoms)
                    {
						if (Structure.RangeIncludesPoint(atom.FracCoordinates))
						{
							atom.Visible = atomRow.Visible;
						}
                    }
                }	
            }
            else
            {
                var atom = (CMAtom)byDesc;

				if (Structure.IsMolecule)
				{
					atom.Visible = atomRow.Visible;
				}
				else if (Structure.RangeIncludesPoint(atom.FracCoordinates))
				{
					atom.Visible = atomRow.Visible;
				}
            }
		}

		static void UpdateAtomRow(PropertyChangedEventArgs e, VMAtom atom, Action<VMAtom> setPropertyAction)
		{
			UpdateAtomRow(e.PropertyName, atom, setPropertyAction);
		}

		/// <summary>
		/// Copies a property from the row to its descriptor, then either to every child row,
		/// running the setter on each, or, for a leaf, runs the setter on the row itself. Only for
		/// Color does a leaf that is its container's first child also update the container.
		/// </summary>
		static void UpdateAtomRow(string propertyName, VMAtom atom, Action<VMAtom> setPropertyAction)
		{
			if (atom.Descriptor != null) atom.Descriptor.CopyProperty(atom, propertyName);

			if (atom.Children != null)
			{
				foreach (var atomOrSite in atom.Children)
				{
					atomOrSite.CopyProperty(atom, propertyName);
					setPropertyAction(atomOrSite);
				}
			}
			else
			{
			    setPropertyAction(atom);

			    if (propertyName == atom.GetMemberName(a => a.Color) && atom.Parent != null)
				{
				    if (atom.Parent.Children.First() == atom)
					{
					    atom.Parent.Color = atom.Color;
					}
				}
			}
		}

		/// <summary>
		/// Crystals only. While grouped by element a container's multiplicity is the sum of its
		/// children's, so children with 4 and 8 give 12; molecule containers keep the count set
		/// when they were built.
		/// </summary>
		void UpdateContainerMultiplicities()
		{
			if (Structure.IsMolecule) return; // molecules don't have multiplicities

			foreach (VMAtom atom in Atoms)
			{
				if (atom.Children != null)
				{
                    if (GroupAtomsByElement)
                    {
                        atom.Multiplicity = 0;

                        foreach (VMAtom child in atom.Children)
                        {
                            atom.Multiplicity += child.Multiplicity;
                        }
                    }
                    else if (GroupAtomsByMolecule)
                    {
                        // omnibus have their own multiplicity - OK
                    }
				}
			}
		}

		void UpdateCoordinatesStrings()
		{
			bool isMolecule = Structure.IsMolecule;

			foreach (VMAtom row in Atoms)
			{
				row.UpdateFracCoordinateStrings(isMolecule);
			}
		}

		#endregion

		#region Previews

		/// <summary>
		/// Grouped rows are flattened into containers followed by their children. A row that looks
		/// the same as the last rendered row reuses its image and description instead of rendering
		/// again: for rows A, B, C where B matches A and C doesn't, A and C are rendered and B
		/// copies A's image. Only the most recent rendered row is compared, so a match further back
		/// is not reused.
		/// </summary>
		public void UpdateAtomPreviews()
		{
			List<VMAtom> atomRows;

			if (GroupAtomsByElement || GroupAtomsByMolecule)
			{
				atomRows = new List<VMAtom>();

				foreach (VMAtom omniRow in Atoms)
				{
					atomRows.Add(omniRow);
					if (omniRow.Children != null) atomRows.AddRange(omniRow.Children);
				}
			}
			else
			{
				atomRows = Atoms;
			}

			VMAtom lastRowWithSameStyle = null;
			object lastPreview = null;

			foreach (VMAtom atomRow in atomRows)
			{
				if (lastRowWithSameStyle != null && HasSamePreviewAsAtomRow(atomRow, lastRowWithSameStyle))
				{
					atomRow.Preview = lastPreview;
					atomRow.PreviewDescription = lastRowWithSameStyle.PreviewDescription;
				}
				else
				{
					UpdatePreviewWithStructure(atomRow);
					lastPreview = atomRow.Preview;
					lastRowWithSameStyle = atomRow;
				}
			}
		}

		/// <summary>
		/// Decides whether two rows would render the same preview for the current model type.
		/// Wireframe and stick compare sphere style only. Thermal ellipsoid compares site rows
		/// only: both with an ellipsoid need the same plot-as-sphere flag, colour and ellipsoid
		/// style; both without need the same colour and sphere style; a mixed pair, or a pair that
		/// isn't two sites, is false. Polyhedral needs equal poly, sphere and ellipsoid styles and
		/// colour. Ball-and-stick, space filling and any other type fall through to the
		/// sphere-style check below.
		/// </summary>
		bool HasSamePreviewAsAtomRow(VMAtom row, VMAtom row2)
		{
			switch (Structure.ModelType)
			{
				case CMModelType.kModelTypeWireFrame:
				case CMModelType.kModelTypeStick:
					return row.SphereStyle == row2.SphereStyle; // doesn't depend on color, since wireframe has fixed colors

				case CMModelType.kModelTypeThermalEllipsoid:

				    CMSite site = row.Descriptor as CMSite;
				    CMSite site2 = row2.Descriptor as CMSite;
				    
					if (site != null && site2 != null)
					{
                        bool hasEllipsoid = false;
                        bool hasEllipsoid2 = false;
					    
						if (site.ThermalEllipsoid != null) hasEllipsoid = true;
						if (site2.ThermalEllipsoid != null) hasEllipsoid2 = true;

					    if (hasEllipsoid && hasEllipsoid2)
					    {
					        if (row.PlotEllipsoidAsSphere == row2.PlotEllipsoidAsSphere)
					        {
					            if (VMUtils.CompareByHSB(row.Color, row2.Color) == 0)
					            {
					                return (row.EllipsoidStyle == row2.EllipsoidStyle);
					            }
					        }
					    }
					    else
					    {
					        if (!hasEllipsoid && !hasEllipsoid2)
					        {
					            if (VMUtils.CompareByHSB(row.Color, row2.Color) == 0)
					            {
					                return row.SphereStyle == row2.SphereStyle;
					            }
					        }
					    }
					}
					
					return false;

				case CMModelType.kModelTypePolyhedral:
					if (row.PolyStyle == row2.PolyStyle && row.SphereStyle == row2.SphereStyle && row.EllipsoidStyle == row2.EllipsoidStyle)
					{
						// Atom-style polyhedra drawn as pie charts depend on each site's
						// occupancies, so they never share a preview.
						if (row.PolyStyle == CMPolyStyle.kPolyStyleAtom && (row.SphereStyle == CMSphereStyle.kSphereStyleFilledPieChart || row.SphereStyle == CMSphereStyle.kSphereStyleRenderedPieChart))
						{
							return false;
						}
						else
						{
							return (VMUtils.CompareByHSB(row.Color, row2.Color) == 0);
						}
                    }
					return false;

				case CMModelType.kModelTypeBallAndStick:
				case CMModelType.kModelTypeSpaceFilling:
					break;
			}

			// only one spherestyle in sequence of full and transparent, easy case
			if (row.SphereStyle == row2.SphereStyle)
			{
                if (row.SphereStyle == CMSphereStyle.kSphereStyleFilledPieChart || row.SphereStyle == CMSphereStyle.kSphereStyleRenderedPieChart) // but a pie chart needs its colors to match, occupancies always vary
                {
                    return false;
                }
                else
                {
                    return (VMUtils.CompareByHSB(row.Color, row2.Color) == 0);
                }
            }

            return false;
		}

		/// <summary>
		/// A container's preview is rendered from its first child's descriptor.
		/// </summary>
		void UpdatePreviewWithStructure(VMAtom atom)
		{
		    object preview = null;
			string desc = "";

			if (atom.Children != null)
			{
				VMAtom row = atom.Children.First();
				preview = VMUtils.PreviewImageForAtom(Structure, PreviewGraphicsEngine, row.Descriptor, CMGraphicsEngine.kAtomPreviewSize);
				desc = VMUtils.PreviewDescriptionForAtom(row.Descriptor, Structure.ModelType);
			}
			else
			{
				preview = VMUtils.PreviewImageForAtom(Structure, PreviewGraphicsEngine, atom.Descriptor, CMGraphicsEngine.kAtomPreviewSize);
				desc = VMUtils.PreviewDescriptionForAtom(atom.Descriptor, Structure.ModelType);
			}

			atom.Preview = preview;
			atom.PreviewDescription = desc;
		}

		#endregion

		#region Commands

		/// <summary>
		/// Replaces the model selection: everything is deselected first, then the visible atoms
		/// behind the chosen rows are selected. In a crystal each row is a site and all its visible
		/// atoms are selected.
		/// </summary>
		void OnSelectAtomsCommand()
		{
			var crystal = Structure as CMCrystal;
			Structure.DeselectAllAtoms();
			var theAtoms = AtomDescriptorsForSelectedRows();

			if (crystal != null)
			{
				foreach (var thisAtomOrSite in theAtoms)
				{
					var aSite = (CMSite)thisAtomOrSite;
					var atoms = crystal.AtomsForSite(aSite);

					foreach (var anAtom in atoms)
					{
						if (anAtom.Visible) anAtom.Selected = true;
					}
				}
			}
			else
			{
				foreach (var thisAtomOrSite in theAtoms)
				{
					var anAtom = (CMAtom)thisAtomOrSite;
					if (anAtom.Visible) anAtom.Selected = true;
				}
			}

			UpdateGraphics();
			UpdateSelection(true);
		}

		/// <summary>
		/// Unlike select, this leaves other selected atoms selected and clears only the visible
		/// atoms behind the chosen rows.
		/// </summary>
		void OnDeselectAtomsCommand()
		{
			var crystal = Structure as CMCrystal;
			var theAtoms = AtomDescriptorsForSelectedRows();

			if (crystal != null)
			{
				foreach (var thisAtomOrSite in theAtoms)
				{
					var aSite = (CMSite)thisAtomOrSite;
					var atoms = crystal.AtomsForSite(aSite);

					foreach (var anAtom in atoms)
					{
						if (anAtom.Visible) anAtom.Selected = false;
					}
				}
			}
			else
			{
				foreach (var thisAtomOrSite in theAtoms)
				{
					var anAtom = (CMAtom)thisAtomOrSite;
					if (anAtom.Visible) anAtom.Selected = false;
				}
			}

			UpdateGraphics();
			UpdateSelection(true);
		}

		/// <summary>
		/// The new state is the opposite of the first selected row's, applied to all selected rows,
		/// so a mixed selection becomes uniform: first visible, second hidden gives both hidden.
		/// </summary>
		void OnToggleVisibilityCommand()
		{
			if (AtomList.SelectedAtoms.Count > 0)
			{
				var atom = AtomList.SelectedAtoms[0] as VMAtom;
				var vis = !atom.Visible;

				foreach (VMAtom item in AtomList.SelectedAtoms)
				{
					item.Visible = vis;
					SetVisible(item);
				}

				RebuildLegend();

				UpdateGraphics();
			}
		}

		void OnToggleAtomLabelsCommand()
		{
			if (AtomList.SelectedAtoms.Count > 0)
			{
				var atom = AtomList.SelectedAtoms[0] as VMAtom;
				var show = !atom.ShowLabel;

				foreach (VMAtom item in AtomList.SelectedAtoms)
				{
					item.ShowLabel = show;
					SetShowLabel(item);
				}

				UpdateGraphics();
			}
		}

		void OnExpandRowsCommand()
		{
			foreach (VMAtom atom in Atoms)
			{
				atom.IsExpanded = true;
			}
		}

		void OnCollapseRowsCommand()
		{
			foreach (VMAtom atom in Atoms)
			{
				atom.IsExpanded = false;
			}
		}

		/// <summary>
		/// Updating is set so the ShowLabel writes don't go through VMAtom_PropertyChanged;
		/// UpdateAtomRow pushes each container's value to its children and the model directly.
		/// </summary>
		void OnShowAllLabelsCommand()
		{
			Updating = true;
			foreach (VMAtom row in Atoms)
			{
				row.ShowLabel = true;
				UpdateAtomRow(row.GetMemberName(r => r.ShowLabel), row, SetShowLabel);
			}

			UpdateGraphics();
			Updating = false;
		}

		void OnHideAllLabelsCommand()
		{
			Updating = true;
			foreach (VMAtom row in Atoms)
			{
				row.ShowLabel = false;
				UpdateAtomRow(row.GetMemberName(r => r.ShowLabel), row, SetShowLabel);
			}

			UpdateGraphics();
			Updating = false;
		}

		/// <summary>
		/// The model generates new site labels; the rows then copy them back under Updating so the
		/// label handler doesn't treat them as element-symbol edits.
		/// </summary>
		void OnGenerateUniqueLabelsCommand()
		{
			Updating = true;

			Structure.GenerateUniqueSiteLabels();
			Structure.ReplotAndUpdatePreview();

			foreach (VMAtom row in Atoms)
			{
				if (row.Children != null)
				{
					foreach (VMAtom child in row.Children)
					{
						if (child.Descriptor != null)
						{
							child.Label = child.Descriptor.Label;
						}
					}
				}
				else
				{
					if (row.Descriptor != null)
					{
						row.Label = row.Descriptor.Label;
					}
				}
			}

			UpdateGraphics();
			Updating = false;
		}

		/// <summary>
		/// Colours are assigned in the model first, then Update rebuilds rows so they pick up the
		/// new colours.
		/// </summary>
		public void ColorByMolecule()
		{
			Structure.ColorByMolecule();
			Structure.UpdateInfo();
			Update();
			UpdateBondSpecificationPreviews();
			UpdateGraphics();
		}

		/// <summary>
		/// Spreads hues evenly over the leaf rows from 0 to 0.6667 of the wheel. With four rows
		/// delta is 0.2222, giving hues 0°, 80°, 160° and 240° at saturation 0.5 and value 1. Fewer
		/// than two rows does nothing. Each container then takes its first child's colour.
		/// </summary>
		void OnColorByAtomCommand()
		{
			Updating = true;

			int theCount = 0;

			// work out how many atom rows we have
			foreach (VMAtom row in Atoms)
			{
				if (row.Children != null)
				{
					theCount += row.Children.Count;
				}
				else
				{
					theCount++;
				}
			}

			if (theCount < 2)
			{
				Updating = false;
				return;
			}

			double minHSV = 0.0, maxHSV = 0.6667;
			double delta = (maxHSV - minHSV) / (theCount - 1);
			double offset = minHSV;

			foreach (VMAtom row in Atoms)
			{
				var omniDesc = row.Children;

				if (omniDesc != null && omniDesc.Count > 0)
				{
					foreach (VMAtom child in omniDesc)
					{
						child.Color = CMColor.FromHSV(offset * 360, 0.5, 1.0, 1.0);
						SetColor(child);
						offset += delta;
					}

					var firstChild = omniDesc.First();
					row.Color = firstChild.Color.Clone();
				}
				else
				{
					row.Color = CMColor.FromHSV(offset * 360, 0.5, 1.0, 1.0);
					SetColor(row);
					offset += delta;
				}
			}

			UpdateBondSpecificationPreviews();
			RebuildLegend();
			UpdateGraphics();
			Updating = false;
		}

		/// <summary>
		/// Container rows push their own colour and radius onto every child. If no row has
		/// children, consecutive rows of the same principal element take the first row's values
		/// instead: in Fe, Fe, O the second Fe copies the first Fe and O keeps its own.
		/// </summary>
		void OnColorByElementCommand()
		{
			Updating = true;

			bool hadOmnibus = false;

			foreach (VMAtom omniRow in Atoms)
			{
				if (omniRow.Children != null)
				{
					hadOmnibus = true;

					double theRadius = omniRow.Radius;
					CMColor theColor = omniRow.Color;

					foreach (VMAtom atomRow in omniRow.Children)
					{
						// propagate any changes
						atomRow.Color = theColor.Clone();
						atomRow.Radius = theRadius;

						SetColor(atomRow);
						SetRadius(atomRow);
					}
				}
			}

			if (!hadOmnibus)
			{
				string currElement = string.Empty;
				CMColor currColor = null;
				double currRadius = 0;

				foreach (VMAtom row in Atoms)
				{
					string element = row.Descriptor.PrincipalElementSymbol();

					if (element.Equals(currElement))
					{
						row.Color = currColor.Clone();
						row.Radius = currRadius;
						SetColor(row);
						SetRadius(row);
					}
					else
					{
						currElement = element;
						currColor = row.Color;
						currRadius = row.Radius;
					}
				}

			}

			UpdateBondSpecificationPreviews();
			RebuildLegend();
			UpdateGraphics();
			Updating = false;
		}

		/// <summary>
		/// Needs bonds. Hue runs from 0.66667 at the lowest coordination found to 0 at the highest.
		/// With min 2 and max 6, coordination 4 gives 0.66667 − 2 × 0.66667 / 4 = 0.3333, which is
		/// 120°. When every descriptor has the same coordination all get 240°.
		/// </summary>
		void OnColorByCoordinationCommand()
		{
			if (Structure.Bonds == null || Structure.Bonds.Count == 0) return;

			Updating = true;

			int minNumBonds = int.MaxValue;
			int maxNumBonds = int.MinValue;
			var atomOrSites = Structure.AtomsOrSites();

			foreach (var atomOrSite in atomOrSites)
			{
				int numBonds = Structure.CoordNumForAtomDescriptor(atomOrSite);

				if (numBonds > maxNumBonds) maxNumBonds = numBonds;
				if (numBonds < minNumBonds) minNumBonds = numBonds;
			}

			foreach (VMAtom row in Atoms)
			{
				if (row.Children != null)
				{
					foreach (VMAtom child in row.Children)
					{
						ColorByCoordinationForAtomRow(child, minNumBonds, maxNumBonds); // the children might have different coordination
					}

					// Children may differ in coordination, so the container takes the model colour
					// of its first child.
					var firstChild = row.Children.First();
					var byDesc = firstChild.Descriptor;
					var byDescColor = byDesc.Color;
					row.Color = byDescColor.Clone();
				}
				else
				{
					ColorByCoordinationForAtomRow(row, minNumBonds, maxNumBonds);
				}
			}

			UpdateBondSpecificationPreviews();
			RebuildLegend();
			UpdateGraphics();
			Updating = false;
		}

		void ColorByCoordinationForAtomRow(VMAtom row, int minNumBonds, int maxNumBonds)
		{
			int numBonds = 0;
		    var byDesc = row.Descriptor;
            if (byDesc == null) return;

			numBonds = Structure.CoordNumForAtomDescriptor(byDesc);
			// Multiplying by 1.0 makes the range a double, so the hue division below is not
			// integer division.
			double bondRange = 1.0 * maxNumBonds - minNumBonds;
			double hue = bondRange > 0 ? 0.66667 + ((numBonds - minNumBonds) * -0.66667) / bondRange : 0.66667;
			row.Color = CMColor.FromHSV(hue * 360, 1, 0.5, 1);
			SetColor(row);
		}

		/// <summary>
		/// Alpha is kept. Children are converted from their own colours and the container from its
		/// own, not copied from a child.
		/// </summary>
		void OnConvertToGreyscaleCommand()
		{
			Updating = true;

			foreach (VMAtom row in Atoms)
			{
				if (row.Children != null)
				{
					foreach (VMAtom child in row.Children)
					{
						double grey = child.Color.ToGrayscale();
						child.Color = new CMColor(grey, grey, grey, child.Color.Alpha);
						SetColor(child);
					}

					double greyParent = row.Color.ToGrayscale();
					row.Color = new CMColor(greyParent, greyParent, greyParent, row.Color.Alpha);
				}
				else
				{
					double grey = row.Color.ToGrayscale();
					row.Color = new CMColor(grey, grey, grey, row.Color.Alpha);
					SetColor(row);
				}
			}

			UpdateBondSpecificationPreviews();
			RebuildLegend();
			UpdateGraphics();
			Updating = false;
		}

		void OnUseDefaultColoursCommand()
		{
			var symbols = Structure.ArrayOfElementSymbols().ToList();
			if (symbols == null) return;

			var dict = new Dictionary<string, CMColor>();

			foreach (string symbol in symbols)
			{
				CMColor color = CMElements.ColorForElement(symbol);
				if (color != null) dict[symbol] = color;
			}

			ResetColors(dict);
		}

		void OnUseCPKColoursCommand()
		{
			var symbols = Structure.ArrayOfElementSymbols().ToList();

			if (symbols != null)
			{
				Dictionary<string, CMColor> dict = CMElements.DictionaryOfCPKColors(symbols);
				ResetColors(dict);
			}
		}

		void OnUseCMColoursCommand()
		{
			var symbols = Structure.ArrayOfElementSymbols().ToList();

			if (symbols != null)
			{
				Dictionary<string, CMColor> dict = CMElements.DictionaryOfCMColors(symbols);
				ResetColors(dict);
			}
		}

		/// <summary>
		/// Rows whose first occupant's symbol has an entry get a clone of that colour; other rows
		/// keep theirs. Each container then takes its first child's model colour. No element
		/// symbols means no change.
		/// </summary>
		void ResetColors(Dictionary<string, CMColor> dict)
		{
			Updating = true;

			var symbols = Structure.ArrayOfElementSymbols().ToList();
			int count = symbols.Count;
			if (count == 0)
			{
				Updating = false;
				return;
			}

			var colors = new List<CMColor>(count);

			foreach (string symbol in symbols)
			{
				CMColor color = CMElements.ColorForElement(symbol);
				colors.Add(color);
			}

			List<CMAtomDescriptor> atoms = null;

			if (IsMolecule)
			{
				atoms = Structure.Atoms.Cast<CMAtomDescriptor>().ToList();
			}
			else
			{
				atoms = ((CMCrystal)Structure).Sites.Cast<CMAtomDescriptor>().ToList();
			}

			foreach (VMAtom row in Atoms)
			{
				if (row.Children != null)
				{
					foreach (VMAtom child in row.Children)
					{
						this.UpdateAtomRow(child, dict);
					}
					
					var firstChild = row.Children.First();
					var byDesc = firstChild.Descriptor;
					var byDescColor = byDesc.Color;
					row.Color = byDescColor.Clone();
				}
				else
				{
					this.UpdateAtomRow(row, dict);
				}
			}

			ElementColoursEvent.Publish(null); // need to ensure that the graphics engine has different colours for atoms, to do so it must recache them
			UpdateBondSpecificationPreviews();
			RebuildLegend();
			UpdateGraphics();
			Updating = false;
		}

		/// <summary>
		/// symbolsArray and radiusArray are parallel by index: with symbols [O, Si] and radii [r0,
		/// r1], a row whose first occupant is Si gets r1. A symbol that isn't found, or a null
		/// radius list, leaves the row unchanged.
		/// </summary>
		void UpdateAtomRow(VMAtom row, IList<string> symbolsArray, IList<double> radiusArray)
		{
			var sourceData = row.Descriptor;
            if (sourceData == null) return;

			var occItem = sourceData.Occupants.First();
			string symbol = occItem.Symbol;
			int index = symbolsArray.IndexOf(symbol);

			if (index != kColorNadaIndex)
			{
				if (radiusArray != null)
				{
					row.Radius = radiusArray[index];
					SetRadius(row);
				}
			}
		}

		void UpdateAtomRow(VMAtom row, Dictionary<string, CMColor> colorDict)
		{
		    var sourceData = row.Descriptor;
            if (sourceData == null) return;

            CMSiteOccupant occItem = sourceData.Occupants.First();
			var symbol = occItem.Symbol;

			CMColor color;

			if (colorDict.TryGetValue(symbol, out color))
			{
				row.Color = color.Clone();
				SetColor(row);
			}
		}

		/// <summary>
		/// The table name comes from the command parameter; when the element table returns no radii
		/// nothing changes.
		/// </summary>
		void OnApplyPresetRadii(string table)
		{
			var symbols = Structure.ArrayOfElementSymbols();
			var radii = CMElements.RadiiForSymbols(symbols, table);
			if (radii != null) UpdateStructureWithRadii(radii, symbols);
		}

        /// <summary>
        /// Builds a radius list parallel to the element symbols from each element's default radius.
        /// </summary>
        void OnUseDefaultRadiiCommand()
        {
            var symbols = Structure.ArrayOfElementSymbols().ToList();
            int count = symbols.Count;
            if (count == 0) return;

            var radii = new List<double>(count);

            foreach (string symbol in symbols)
            {
                double color = CMElements.RadiusForElement(symbol);
                radii.Add(color);
            }

            UpdateStructureWithRadii(radii, symbols);
        }

        /// <summary>
        /// Applies radii to leaf rows through UpdateAtomRow; each container then copies its first
        /// child's radius. Writes happen under Updating.
        /// </summary>
        void UpdateStructureWithRadii(IList<double> radiusArray, IList<string> symbolsArray)
		{
			Updating = true;

			IList<CMAtomDescriptor> atomsOrSites = null;

			if (IsMolecule)
			{
				atomsOrSites = Structure.Atoms.Cast<CMAtomDescriptor>().ToList();
			}
			else
			{
				atomsOrSites = ((CMCrystal)Structure).Sites.Cast<CMAtomDescriptor>().ToList();
			}

			foreach (VMAtom row in Atoms)
			{
				if (row.Children != null)
				{
					foreach (VMAtom child in row.Children)
					{
						this.UpdateAtomRow(child, symbolsArray, radiusArray);
					}
					
					var firstChild = row.Children.First();
					row.Radius = firstChild.Radius;
				}
				else
				{
					this.UpdateAtomRow(row, symbolsArray, radiusArray);
				}
			}

			RebuildLegend();
			UpdateGraphics();
			Updating = false;
		}

		#region Columns

		/// <summary>
		/// Shows the standard editing columns and switches to element grouping. StyleAndLabelColumn
		/// is in the set, so grouping stays allowed when the column handler re-evaluates.
		/// </summary>
		void OnShowStandarColumnsCommand()
		{
            var theColumns = new []
            {
                StyleAndLabelColumn,
                VisColumn,
                ColorColumn,
                RadiusColumn,
                ShowLabelColumn,
                CoordinationColumn
            };
            ShowColumns(theColumns);
			GroupAtomsByMolecule = false;
			GroupAtomsByElement = true;
			OnGroupAtomsByMoleculeChanged();
		}

		/// <summary>
		/// Shows label, occupancy and coordinates, plus multiplicity for crystals, and flattens the
		/// rows.
		/// </summary>
		void OnShowCoordinatesColumnsCommand()
		{
            VMAtomColumn[] theColumns = null;

		    if (IsMolecule)
		    {
                theColumns = new[]
                {
                    LabelColumn,
                    OccupancyColumn,
                    XYZColumn,
                };
            }
            else
            {
                theColumns = new[]
                {
                    LabelColumn,
                    OccupancyColumn,
                    XYZColumn,
                    MultiplicityColumn,
                };
            }

            ShowColumns(theColumns);
			UnGroupAtoms = true;
		}

        void ShowColumns(IList<VMAtomColumn> columns)
        {
            foreach (var column in columns)
            {
                column.Visible = true;
            }

            foreach (var theColumn in AllColumns.Except(columns))
            {
                theColumn.Visible = false;
            }
        }

		#endregion

		/// <summary>
		/// After confirmation, deletes the descriptors behind the selected rows, with containers
		/// expanded to their children, rebuilds rows and info, replots, and publishes the structure
		/// for live diffraction.
		/// </summary>
		void OnDeleteAtomCommand()
		{
			if (AtomList.SelectedAtoms.Count > 0)
			{
				if (DisplayMessage.Show("Delete selection?", "Are you sure you want to delete the selected rows?", "Delete", "Cancel"))
				{
					var theItems = AtomDescriptorsForSelectedRows();

					if (theItems != null)
					{
						Structure.DeleteAtomsOrSites(theItems);
						Update();
						UpdateInfo();
						UpdateGraphics();
						LiveDiffractionEvent.Publish(Structure);
					}
				}
			}
		}

		#endregion

		#region Bonds

		/// <summary>
		/// Detaches the handlers from the old rows and collection before rebuilding, so the old
		/// rows no longer write into the model.
		/// </summary>
		public void UpdateBonds()
		{
			if (Bonds != null)
			{
				foreach (var bond in Bonds)
				{
					(bond as INotifyPropertyChanged).PropertyChanged -= BondSpecification_PropertyChanged;
				}
				
				Bonds.CollectionChanged -= Bonds_CollectionChanged;
			}
			
			BuildBondSpecifications();
		}

		/// <summary>
		/// The collection handler is attached before rows are added, so each Add goes through
		/// Bonds_CollectionChanged, which sets the preview and attaches the row handler. These rows
		/// already carry a model spec, so no new spec is created for them.
		/// </summary>
		void BuildBondSpecifications()
		{
			Bonds = new ObservableCollection<VMBondSpecification>();
			Bonds.CollectionChanged += Bonds_CollectionChanged;

			if (Structure.BondSpecs != null)
			{
				foreach (var bs in Structure.BondSpecs)
				{
					// need this to force the correct set of bonds to be built
					Structure.CalculateCoordinationRangeWithBondSpecification(bs);

					VMBondSpecification theRow = new VMBondSpecification(bs);
					Mapper.Map(bs, theRow);
					Bonds.Add(theRow);
				}
			}
		}

		/// <summary>
		/// An Add handles only the first new item, which matches single-row Add calls. A row
		/// without a model spec, from the add commands, gets one created. Removal detaches each row
		/// and removes its spec from the model. Moves from drag and drop fall through both branches
		/// and only refresh command state and HasBonds.
		/// </summary>
		void Bonds_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
		{
			if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add)
			{
                var row = (VMBondSpecification)e.NewItems[0];

				if (row.BondSpecification == null) AddBondSpec(row);
                
                row.Preview = PreviewImageForBondSpecification(row.BondSpecification);
                row.PreviewDescription = CMBond.DescriptionForStyle(row.Style);
				(row as INotifyPropertyChanged).PropertyChanged += BondSpecification_PropertyChanged;
			}
			else if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Remove)
			{
				foreach (object item in e.OldItems)
				{
					var row = item as VMBondSpecification;
					(row as INotifyPropertyChanged).PropertyChanged -= BondSpecification_PropertyChanged;
					RemoveBondSpecification(row);
				}

				UpdateGraphics();
			}

			VMUtils.RaiseCanExecuteChanged(ReapplyBondSpecificationsCommand);
			OnPropertyChanged(this.GetMemberName(v => v.HasBonds));
		}

		/// <summary>
		/// Creates a model spec for a new empty row: minimum distance 0, maximum from
		/// MaxDistanceForBondSpecification, then registers it and maps the result back to the row.
		/// For a dummy spec both radii stay 1, giving a maximum of 1.15 × 2 = 2.3.
		/// </summary>
		void AddBondSpec(VMBondSpecification newBondSpec)
		{
            CMBondSpecification newSpec = new CMBondSpecification();

			double radius = AtomListForBonds.First().Radius;
			double radius2 = AtomListForBonds.First().Radius;

			newSpec.MinDistance = 0;
			newSpec.MaxDistance = MaxDistanceForBondSpecification(newSpec);

            Structure.AddBondSpecification(newSpec);
			newBondSpec.BondSpecification = newSpec;

			// need this to force the correct set of bonds to be built
			Structure.CalculateCoordinationRangeWithBondSpecification(newSpec);

			Mapper.Map(newBondSpec.BondSpecification, newBondSpec);

			// Coordination strings are refreshed only when ToSymbol differs from the dummy symbol.
			if (!newBondSpec.ToSymbol.Equals(CMBondSpecification.CMBondSpecificationDummySymbol) && !newBondSpec.ToSymbol.Equals(CMBondSpecification.CMBondSpecificationDummySymbol))
				UpdateAtomCoordinationStrings();
		}

		/// <summary>
		/// The maximum is 1.15 times the sum of the two elements' radii, taken from the level-0
		/// rows labelled with each symbol: radii 0.7 and 1.2 give 1.15 × 1.9 = 2.185. First
		/// requires such a row for each symbol of a non-dummy spec.
		/// </summary>
		double MaxDistanceForBondSpecification(CMBondSpecification spec)
		{
			double radius1 = 1;
			double radius2 = 1;

            if (!spec.IsDummy())
			{
				radius1 = AtomListForBonds.First(a => a.Label == spec.FromSymbol).Radius;
				radius2 = AtomListForBonds.First(a => a.Label == spec.ToSymbol).Radius;
            }

		    return 1.15 * (radius1 + radius2);
		}

		/// <summary>
		/// Bonds are removed before the spec itself, then coordination numbers and polyhedra are
		/// recomputed and the structure replotted; the coordination strings at the end also refresh
		/// the polyhedra cache.
		/// </summary>
		void RemoveBondSpecification(VMBondSpecification doomedSpec)
		{
			Structure.RemoveBondsForSpecification(doomedSpec.BondSpecification);
			Structure.BondSpecs.Remove(doomedSpec.BondSpecification);
			Structure.CalculateCoordinationNumbers();
			Structure.GeneratePolyhedra();
			Structure.ReplotAndUpdatePreview();

			UpdateAtomCoordinationStrings();
		}

		/// <summary>
		/// Reacts to edits on a bond-specification row under the Updating guard; distance-explorer
		/// state changes are ignored. Symbol and distance edits regenerate the bonds, the primary
		/// flag recomputes coordination and polyhedra, the label flag is copied across the selected
		/// rows, and colour or style edits are applied to the bonds. The structure is replotted at
		/// the end.
		/// </summary>
		void BondSpecification_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (!Updating)
			{
				Updating = true;

				var bmp = sender as VMBondSpecification;

				if (e.PropertyName == bmp.GetMemberName(b => b.LoadingDistances) || e.PropertyName == bmp.GetMemberName(b => b.DistanceExplorer))
				{
					Updating = false;
					return;
				}

				if (e.PropertyName == bmp.GetMemberName(b => b.ToSymbol) || e.PropertyName == bmp.GetMemberName(b => b.FromSymbol) || e.PropertyName == bmp.GetMemberName(b => b.MinDistance) || e.PropertyName == bmp.GetMemberName(b => b.MaxDistance))
				{
					Mapper.Map(bmp, bmp.BondSpecification);

					// Nothing is applied while either symbol is still "?", so a half-filled row
					// doesn't generate bonds.
					if (bmp.FromSymbol.CompareTo("?") != 0 && bmp.ToSymbol.CompareTo("?") != 0)
					{
						// A symbol change resets the range to 0 and the computed maximum unless
						// the user has set the maximum by hand; HasMaxDistanceChanged records that
						// once MaxDistance is edited.
						if ((e.PropertyName == bmp.GetMemberName(b => b.ToSymbol) || e.PropertyName == bmp.GetMemberName(b => b.FromSymbol)) && !bmp.HasMaxDistanceChanged)
						{
							bmp.MinDistance = 0;
							bmp.MaxDistance = MaxDistanceForBondSpecification(bmp.BondSpecification);
						}

						// Keeps the range non-empty: minimum 3.0 with maximum 2.5 beeps and sets
						// the minimum to 2.499. These writes occur under Updating, so they don't
						// re-enter this handler.
						if (bmp.MinDistance >= bmp.MaxDistance)
						{
							SystemSounds.Beep.Play();
							bmp.MinDistance = bmp.MaxDistance - 0.001;
						}

						Logger.Instance.DebugFormat("MinDistance: {0:F3} MaxDistance: {1:F3}", bmp.MinDistance, bmp.MaxDistance);

						Mapper.Map(bmp, bmp.BondSpecification);
						UpdateBondSpecification(bmp);

						if (e.PropertyName == bmp.GetMemberName(b => b.MaxDistance)) bmp.HasMaxDistanceChanged = true;

						bmp.Preview = PreviewImageForBondSpecification(bmp.BondSpecification);
					}
				}
				else if (e.PropertyName == bmp.GetMemberName(b => b.IsPrimaryBond))
				{
					foreach (CMBond b in Structure.Bonds)
					{
						if (b.Spec == bmp.BondSpecification)
						{
							b.IsPrimaryBond = bmp.IsPrimaryBond;
						}
					}

					Structure.ClearBondSearch();
					Mapper.Map(bmp, bmp.BondSpecification);
					Structure.CalculateCoordinationNumbers();

					// Clearing the polyhedra before regenerating them keeps polyhedra built from
					// this spec's bonds from surviving once it is no longer primary.
					if (!bmp.IsPrimaryBond)
					{
						Structure.SetPolyhedra(new List<CMPolyhedron>());
					}

					Structure.GeneratePolyhedra();
					Update();
					UpdateSelection(false);
				}
				else if (e.PropertyName == bmp.GetMemberName(b => b.ShowLabel))
				{
					// The label flag is copied to every selected specification, and bonds
					// belonging to those specs receive it; the specs are then mapped back into the
					// model.
					var specs = new List<VMBondSpecification>();

					if (SelectedBonds != null)
					{
						foreach (VMBondSpecification spec in SelectedBonds)
						{
							spec.ShowLabel = bmp.ShowLabel;
							specs.Add(spec);
						}
					}

					foreach (CMBond bond in Structure.Bonds)
					{
						if (specs.Any(b => b.BondSpecification == bond.Spec))
						{
							bond.ShowLabel = bmp.ShowLabel;
						}
					}

					foreach (VMBondSpecification spec in specs)
					{
						Mapper.Map(spec, spec.BondSpecification);
					}
				}
				else if (e.PropertyName == bmp.GetMemberName(b => b.Color1) || e.PropertyName == bmp.GetMemberName(b => b.Color2) || e.PropertyName == bmp.GetMemberName(b => b.Style))
				{
					Mapper.Map(bmp, bmp.BondSpecification);
					ApplyBondSpecification(bmp.BondSpecification, true, e.PropertyName == bmp.GetMemberName(b => b.Style));
					bmp.Preview = PreviewImageForBondSpecification(bmp.BondSpecification);
					bmp.PreviewDescription = CMBond.DescriptionForStyle(bmp.Style);
				}

				UpdateGraphics();
				Updating = false;
			}
		}

		/// <summary>
		/// For structures over 10000 atoms with a real spec, the regeneration runs in a
		/// continuation after a 100 ms delay behind a progress message, and ShowSync is called
		/// right after it is scheduled; the continuation calls Hide when done. Smaller structures
		/// regenerate inline.
		/// </summary>
		void UpdateBondSpecification(VMBondSpecification spec)
		{
			if (Structure.Atoms.Count > 10000 && !spec.BondSpecification.IsDummy())
			{
                var progress = ContainerLocator.Container.Resolve<IProgressBarService>();

				Task.Delay(100).ContinueWith(_ =>
				{
					string langstr = string.Format(CultureInfo.InvariantCulture, "Generating {0} - {1} bonds between {2:F1} - {3:F1} Å...", spec.FromSymbol, spec.ToSymbol, spec.MinDistance, spec.MaxDistance);
					progress.Show(langstr);
					
                    Structure.UpdateBondSpecification(spec.BondSpecification);
					Mapper.Map(spec.BondSpecification, spec);
					UpdateAtomCoordinationStrings();
					
                    progress.Hide();
				});

				progress.ShowSync(string.Empty, null);
			}
			else
			{
				Structure.UpdateBondSpecification(spec.BondSpecification);
				Mapper.Map(spec.BondSpecification, spec);
				UpdateAtomCoordinationStrings();
			}
		}

		/// <summary>
		/// With more than one spec selected, the changed spec's colours (cloned) and style are
		/// copied to the other selected specs and their previews refreshed. Every bond in the
		/// structure then re-reads colour, style and primary flag from its own spec. Only in
		/// wireframe and stick models is the legend republished.
		/// </summary>
		void ApplyBondSpecification(CMBondSpecification changedSpec, bool updateColors, bool updateStyle)
		{
            if (changedSpec == null) return;

            var theStructure = Structure;

			if (SelectedBonds?.Count > 1)
			{
				foreach (VMBondSpecification theSpec in SelectedBonds.Cast<VMBondSpecification>())
				{
					CMBondSpecification theBond = theSpec.BondSpecification;

					if (theBond != changedSpec)
					{
						if (updateColors)
						{
							if (changedSpec.Color1 != null) theBond.Color1 = changedSpec.Color1.Clone();
							if (changedSpec.Color2 != null) theBond.Color2 = changedSpec.Color2.Clone();
						}
                        if (updateStyle)
						{
                            theBond.Style = changedSpec.Style;
						}
						Mapper.Map(theBond, theSpec);

						// update the preview in the table
						theSpec.Preview = PreviewImageForBondSpecification(theSpec.BondSpecification);
                        if (updateStyle)
						{
                            theSpec.PreviewDescription = CMBond.DescriptionForStyle(theSpec.Style);
                        }
					}
				}
			}

			foreach (var bond in theStructure.Bonds)
			{
				var theSpec = bond.Spec;
				if (theSpec != null)
				{
					if (updateColors)
					{
						bond.Color1 = theSpec.Color1.Clone();
						bond.Color2 = theSpec.Color2.Clone();
					}
                    if (updateStyle)
					{
                        bond.Style = theSpec.Style;
                    }
					bond.IsPrimaryBond = theSpec.IsPrimaryBond;
				}
			}

			Structure.ReplotAndUpdatePreview();

			if (theStructure.ModelType == CMModelType.kModelTypeWireFrame || theStructure.ModelType == CMModelType.kModelTypeStick)
			{
				LegendEvent.Publish(this);
			}
		}

		/// <summary>
		/// A container's text summarises its children: coordinations 4 and 4 give "[4]", 4 and 6
		/// give "[4 - 6]", all zero gives "No bonds". Each child gets the model's own coordination
		/// string and solid-polyhedra flag. It ends by refreshing the polyhedra cache, since
		/// coordination changes go with polyhedra changes.
		/// </summary>
		void UpdateAtomCoordinationStrings()
		{
			string str = "";

			foreach (VMAtom atomOmni in Atoms)
			{
				if (atomOmni.Children != null)
				{
					int lowCoordNum = int.MaxValue;
					int highCoordNum = 0;

					foreach (VMAtom atomRow in atomOmni.Children)
					{
						int num = Structure.CoordNumForAtomDescriptor(atomRow.Descriptor);

						if (num < lowCoordNum) lowCoordNum = num;
						if (num > highCoordNum) highCoordNum = num;

						str = Structure.CoordinationStringForAtomDescriptor(atomRow.Descriptor);
						atomRow.CoordinationString = str;
						atomRow.CanDrawSolidPolyhedra = CanDrawSolidPolyhedra(atomRow);
					}

					if (lowCoordNum == highCoordNum)
					{
						if (lowCoordNum == 0)
						{
							str = "No bonds";
						}
						else
						{
							str = string.Format(CultureInfo.InvariantCulture, "[{0}]", lowCoordNum);
						}
					}
					else
					{
						str = string.Format(CultureInfo.InvariantCulture, "[{0} - {1}]", lowCoordNum, highCoordNum);
					}
				}

				atomOmni.CoordinationString = str;
				atomOmni.CanDrawSolidPolyhedra = CanDrawSolidPolyhedra(atomOmni);
			}

			NotePolyhedraChanged();
		}

		void OnRemoveBondSpecificationCommand()
		{
			if (SelectedBonds?.Count > 0)
			{
				foreach (VMBondSpecification row in SelectedBonds.Cast<VMBondSpecification>())
				{
					RemoveBondSpecification(row);
					Bonds.Remove(row);
				}
			}

			UpdateGraphics();
		}

		/// <summary>
		/// Adds an empty row; Bonds_CollectionChanged then creates its model spec and preview.
		/// </summary>
		void OnAddBondSpecificationCommand()
		{
			Bonds.Add(new VMBondSpecification());
			UpdateGraphics();
			OnPropertyChanged(this.GetMemberName(s => s.Bonds));
		}

		/// <summary>
		/// Resets bonding in the model and replots; the bond rows are not rebuilt here.
		/// </summary>
		void OnReapplyBondSpecificationsCommand()
		{
			Structure.ResetBonding();
			UpdateGraphics();
		}

        /// <summary>
        /// Returns null for a spec the structure doesn't hold or one with the blank style. Styles
        /// that use atom colours take them from the element container rows; when both symbols
        /// match, the second colour clones the first. A missing colour is replaced by a new
        /// CMColor.
        /// </summary>
        object PreviewImageForBondSpecification(CMBondSpecification spec)
		{
            if (Structure.BondSpecs.Contains(spec))
            {
                CMColor colour1 = spec.Color1.Clone();
                CMColor colour2 = spec.Color2.Clone();
                CMReflectivity reflectivity = Structure.BondReflectivity;
                Size previewSize = new Size(84, 24);

                if (CMBond.UseAtomColorsForStyle(spec.Style))
                {
                    colour1 = AtomColorForElement(spec.FromSymbol);

                    if (spec.FromSymbol.Equals(spec.ToSymbol))
                    {
                        colour2 = colour1?.Clone();
                    }
                    else
                    {
                        colour2 = AtomColorForElement(spec.ToSymbol);
                    }
                }

                if (spec.Style == CMBondStyle.kBondStyleBlank) return null;
                else return PreviewGraphicsEngine.ImageForBond(spec.Style, colour1 == null ? new CMColor() : colour1, colour2 == null ? new CMColor() : colour2, reflectivity, CMGraphicsEngine.kBondPreviewSize);
            }
            else
            {
                return null;
            }
		}

		/// <summary>
		/// Returns a clone of the colour of the container row labelled with the symbol, so callers
		/// can't change the row's colour. Only container labels are searched; in molecule grouping
		/// those are formulae, so a match is found only when a formula label equals the symbol.
		/// Null when nothing matches.
		/// </summary>
		public CMColor AtomColorForElement(string symbol)
		{
			if (Atoms != null)
			{
				foreach (VMAtom omniRow in Atoms)
				{
					if (omniRow.Children != null)
					{
                        if (omniRow.Label.Equals(symbol))
						{
							return omniRow.Color.Clone();
						}
					}
				}
			}

			return null;
		}

		/// <summary>
		/// AtomListForBonds is re-raised so bond editors read current atom rows; only previews
		/// whose style uses atom colours are re-rendered, since others don't depend on atom
		/// colours.
		/// </summary>
		void UpdateBondSpecificationPreviews()
		{
			OnPropertyChanged(this.GetMemberName(v => v.AtomListForBonds));

			foreach (var row in Bonds)
			{
				if (CMBond.UseAtomColorsForStyle(row.Style))
				{
					row.Preview = PreviewImageForBondSpecification(row.BondSpecification);
				}
			}
		}

		#endregion

        /// <summary>
        /// Refreshes the site cache if needed, then returns the atoms generated from the site, or
        /// null when none are cached.
        /// </summary>
        List<CMAtom> AtomsForSite(CMSite theSite)
        {
            UpdateAtomsForSites();

            List<CMAtom> theAtoms;

            if (AtomsForSites.TryGetValue(theSite, out theAtoms)) return theAtoms;
            else return null;
        }

        #region Site Lookup

        /// <summary>
        /// Rebuilds the cache when the rows list has been replaced or the crystal reports changed
        /// atoms. Atoms are sorted by site so each site's atoms are contiguous, and a new group
        /// starts whenever the site reference changes: [a1(S1), a2(S1), a3(S2)] gives S1 → [a1, a2]
        /// and S2 → [a3]. Molecules are ignored.
        /// </summary>
        void UpdateAtomsForSites()
        {
            var crystal = Structure as CMCrystal;
            
            if (crystal == null) return;
            
            if (Atoms != SaveAtomRows || crystal.AtomsHasChanged)
            {
                SaveAtomRows = Atoms;

                AtomsForSites = new Dictionary<CMSite, List<CMAtom>>();

                var sites = new List<CMSite>(crystal.Sites.Count);
                var siteAtoms = new List<List<CMAtom>>(crystal.Sites.Count);
                List<CMAtom> theAtoms = null;
                CMSite theSite = null;

                var atomArray = crystal.Atoms.ToArray();

                Array.Sort(atomArray, CMAtom.CompareBySite);

                foreach (var theAtom in atomArray)
                {
                    if (theAtom.Site != theSite)
                    {
                        theSite = theAtom.Site;
                        sites.Add(theSite);
                        theAtoms = new List<CMAtom>();
                        siteAtoms.Add(theAtoms);
                    }

                    theAtoms.Add(theAtom);
                }

                int theCount = sites.Count;

                for (int i = 0; i < theCount; i++)
                {
                    CMSite theKey = sites[i];
                    List<CMAtom> theValue = siteAtoms[i];

                    // some of these are duplicates (slightly different positions or whatever)
                    if (!AtomsForSites.ContainsKey(theKey)) AtomsForSites.Add(theKey, theValue);
                }
            }
        }

        #endregion

		#region Comparison

		public override string ToString()
		{
			return Name;
		}

		/// <summary>
		/// Crystals (1) order before molecules (2); a null first argument orders first.
		/// </summary>
		public static int CompareByType(VMStructure aStructure, VMStructure otherStructure)
		{
			if (aStructure == null) return -1;

			int type1 = aStructure.IsMolecule ? 2 : 1;
			int type2 = otherStructure.IsMolecule ? 2 : 1;

			if (type1 > type2)
			{
				return 1;
			}
			else if (type1 < type2)
			{
				return -1;
			}
			else
			{
				return 0;
			}
		}

		#endregion

		#region Merge

		/// <summary>
		/// A molecule's selected atoms are replaced by one atom built from them. For a crystal, the
		/// selected sites become one merged site at the selection's fractional centre, and the
		/// view's visible region, centre and scale are restored afterwards.
		/// </summary>
		public void MergeSelection()
		{
			if (IsMolecule)
			{
				var selectedAtoms = Structure.SelectedAtoms.ToList();

				if (selectedAtoms != null && selectedAtoms.Count > 0)
				{
					var mergedAtom = new CMAtom(selectedAtoms);
					Structure.DeleteSelectedAtoms();
					var newAtoms = Structure.Atoms.ToList();
					newAtoms.Add(mergedAtom);
					Structure.SetAtoms(newAtoms);
				}
			}
			else
			{
				var selectedSites = (Structure as CMCrystal).SelectedSites().ToList();
				var totals = new Dictionary<string, double>();

				// Totals each element's amount per cell: site A with NumInCell 4 and Fe at 1.0
				// plus site B with NumInCell 2 and Fe at 0.5 give Fe 5.
				foreach (var site in selectedSites)
				{
					double numInCell = site.NumInCell;

					foreach (var occupant in site.Occupants)
					{
						double amount = numInCell * occupant.Occupancy;
						double existing;

						if (totals.TryGetValue(occupant.Symbol, out existing))
						{
							amount += existing;
						}

						totals[occupant.Symbol] = amount;
					}
				}

				var occupants = new List<CMSiteOccupant>();

				foreach (string symbol in totals.Keys)
				{
					double amount = totals[symbol];
					var occupant = new CMSiteOccupant(symbol, amount);
					occupants.Add(occupant);
				}

				if (occupants.Count > 1) occupants = occupants.OrderByDescending(o => o.Occupancy).ToList();

				// Records the box around the visible atoms in orthogonal coordinates, plus the
				// centroid, plot centre and scale, so the same region can be shown after
				// regeneration.
				var saveVisAtoms = Structure.VisibleAtoms.ToList();
				var effectiveRangeMin = new CMVector(double.MaxValue, double.MaxValue, double.MaxValue);
				var effectiveRangeMax = new CMVector(double.MinValue, double.MinValue, double.MinValue);

				foreach (var atom in saveVisAtoms)
				{
					var pos = atom.OrthoCoordinates;

					if (pos.X < effectiveRangeMin.X) effectiveRangeMin.X = pos.X;
					if (pos.X > effectiveRangeMax.X) effectiveRangeMax.X = pos.X;
					if (pos.Y < effectiveRangeMin.Y) effectiveRangeMin.Y = pos.Y;
					if (pos.Y > effectiveRangeMax.Y) effectiveRangeMax.Y = pos.Y;
					if (pos.Z < effectiveRangeMin.Z) effectiveRangeMin.Z = pos.Z;
					if (pos.Z > effectiveRangeMax.Z) effectiveRangeMax.Z = pos.Z;
				}

				var saveCentroid = Structure.CentreOfSelection();
				var fracCentre = Structure.FracCentreOfSelection();
				var savePlotCentre = Structure.PlotCentre.Clone();
				double saveScale = Structure.PlotSpecs.Scale;

				if (selectedSites != null && selectedSites.Count > 0)
				{
					var mergedSite = CMSite.Create(selectedSites);
					mergedSite.FracCoordinates = fracCentre;
					mergedSite.MoveIntoCell();

					// Per-cell totals are divided by the number of positions the merged site
					// generates in the zeroth cell: Fe 5 over 5 positions gives occupancy 1.0.
					var generatedAtoms = (Structure as CMCrystal).GenerateAtomsInZerothCellForSite(mergedSite);
					double numGenerated = generatedAtoms.Count;

					foreach (var occupant in occupants)
					{
						occupant.Occupancy /= numGenerated;
					}

					mergedSite.Occupants = occupants;

					// Runs the merge: replaces the selected sites with the merged one, regenerates
					// the crystal, and rebuilds visibility. All atoms are hidden first; in-range
					// atoms of the merged site are shown when within 0.01 of the old centroid or
					// inside the saved box, and other atoms are shown when within 0.01 of a
					// previously visible atom.
					Action merge = () =>
					{
						var crystal = Structure as CMCrystal;
						mergedSite.ResetOccupancy();

						var sites = crystal.Sites.ToList();
						sites.Add(mergedSite);

						foreach (var site in selectedSites)
						{
							if (sites.Contains(site))
							{
								sites.Remove(site);

								// Atoms of removed sites are dropped from the saved visible list
								// so their old positions don't show unrelated regenerated atoms;
								// the site cache here still describes the crystal before
								// regeneration.
								var siteAtoms = AtomsForSite(site);

								foreach (var oldAtom in siteAtoms)
								{
									saveVisAtoms.Remove(oldAtom);
								}
							}
						}

						crystal.SetSites(sites);
						crystal.Generate();

						foreach (var atom in crystal.Atoms)
						{
							atom.Visible = false;

							var frac = atom.FracCoordinates;

							if (CMVectorMath.InRange(frac, crystal.RangeMin, crystal.RangeMax))
							{
								var ortho = atom.OrthoCoordinates;

								if (atom.Site == mergedSite)
								{
									if (CMVectorMath.VectorDistance(ortho, saveCentroid) < 0.01)
									{
										atom.Visible = true;
									}
									else
									{
										if (CMVectorMath.InRange(ortho, effectiveRangeMin, effectiveRangeMax))
										{
											atom.Visible = true;
										}
									}
								}
								else
								{
									foreach (var visAtom in saveVisAtoms)
									{
										if (CMVectorMath.VectorDistance(ortho, visAtom.OrthoCoordinates) < 0.01)
										{
											atom.Visible = true;
											break;
										}
									}
								}
							}
						}

						crystal.PlotSpecs.Scale = saveScale;
						crystal.PlotCentre = savePlotCentre;
					};

					// A total occupancy above 1 asks for confirmation before merging; otherwise
					// the merge runs at once.
					if (mergedSite.TotalOccupancy > 1)
					{
						if (DisplayMessage.Show("Are you sure you wish to merge the selection?", "Merging the specified atoms would result in a new site with an illegal occupancy total. In order to proceed, this will need to be reduced to the maximum allowed (1.0), which will change the overall chemical formula. Are you sure you wish to do this?", "Merge", "Cancel")) merge();
					}
					else
					{
						merge();
					}
				}
			}
		}

		#endregion
    }
}
