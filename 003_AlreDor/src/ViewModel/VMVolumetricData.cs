/*
 * Drives an inspector panel that lists the volumetric datasets of the current crystal structure
 * and offers commands to import, export, combine, duplicate, delete and measure them. The model
 * datasets live in the crystal's Datasets list, and VolumetricDatasets mirrors them as
 * VMVolumetricDataset wrappers; OnActiveSelectionEventHandler and Update rebuild that mirror.
 * Every import or derive path in this class adds the model to the crystal first and then calls
 * AddDataset to wrap it. Each wrapper's PropertyChanged is subscribed as it enters the collection,
 * so edits made in the view are copied onto the model, in some cases onto every selected dataset,
 * before the panel replots. Commands that depend on the selection are re-queried through
 * UpdateCommands, and info and measurement results go to the log window through WindowLogEvent.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CMUtils;
using Microsoft.Win32;
using Prism.Commands;
using Prism.Ioc;
using System.Globalization;
using System.IO;
using Prism.Events;
using AlreDor.Utils;
using AlreDor.Services;
using AlreDor.Model;
using AlreDor.Files;


namespace AlreDor.ViewModel
{
    public class VMVolumetricData : VMInspectorPanelBase
    {

        // externals
        readonly IDisplayMessage DisplayMessage;

        // aggregated EventAggregator
        SelectionEvent SelectionEvent;
        /// <summary>
        /// Carries plain text to the log window; the info, surface area and volume commands each
        /// publish one message per selected dataset through it.
        /// </summary>
        WindowLogEvent WindowLogEvent;
        /// <summary>
        /// Published with this panel as payload after a default lattice plane is created for
        /// projection display, so listeners can pick up the new plane list.
        /// </summary>
        LatticePlanesEvent LatticePlanesEvent;


        /// <summary>
        /// Panel-wide copy of the fast-replot setting. It starts true, is copied into every
        /// VMVolumetricDataset this class creates, and is overwritten whenever any one wrapper's
        /// own setting changes.
        /// </summary>
        bool UseFastDatasetReplot;



        #region Public properties  ==================================

        /// <summary>
        /// Wrappers for the crystal's model datasets, kept in crystal order when rebuilt. The
        /// setter raises SelectedInfo and HasDatasets as well, because SelectedInfo reads this
        /// list's Count and both are shown alongside the list.
        /// </summary>
        public ObservableCollection<VMVolumetricDataset> VolumetricDatasets
        {
            get => volumetricDatasets;
            protected set
            {
                if (Equals(VolumetricDatasets, value)) return;
                volumetricDatasets = value;
                OnPropertyChanged(nameof(SelectedInfo));
                OnPropertyChanged(nameof(HasDatasets));
                OnPropertyChanged(nameof(VolumetricDatasets));
            }
        }
        ObservableCollection<VMVolumetricDataset> volumetricDatasets;


        /// <summary>
        /// Single-item selection, held apart from SelectedVolumetricDatasets; the commands and
        /// property propagation in this class read only the multi-selection collection.
        /// </summary>
        public VMVolumetricDataset SelectedVolumetricDataset
        {
            get => selectedVolumetricDataset;
            set
            {
                if (Equals(selectedVolumetricDataset, value)) return;
                selectedVolumetricDataset = value;
                OnPropertyChanged(nameof(SelectedVolumetricDataset));
            }
        }
        VMVolumetricDataset selectedVolumetricDataset;


        /// <summary>
        /// Multi-selection that every selection-dependent command acts on. Replacing the whole
        /// collection fires no CollectionChanged, so the setter itself refreshes SelectedInfo and
        /// calls OnSelectedVolumetricDatasetsChanged to re-query the commands.
        /// </summary>
        public ObservableCollection<VMVolumetricDataset> SelectedVolumetricDatasets
        {
            get => selectedVolumetricDatasets;
            set
            {
                if (Equals(SelectedVolumetricDatasets, value)) return;
                selectedVolumetricDatasets = value;
                OnPropertyChanged(nameof(SelectedInfo));
                OnSelectedVolumetricDatasetsChanged();
                OnPropertyChanged(nameof(SelectedVolumetricDatasets));
            }
        }
        ObservableCollection<VMVolumetricDataset> selectedVolumetricDatasets;

        /// <summary>
        /// Status text such as "2 of 5 datasets selected"; a null selection counts as 0, and
        /// InvariantCulture keeps the number format independent of the user's locale.
        /// </summary>
        public string SelectedInfo =>
            String.Format(CultureInfo.InvariantCulture, "{0} of {1} datasets selected",
                SelectedVolumetricDatasets?.Count ?? 0,
                VolumetricDatasets.Count);


        /// <summary>
        /// This and the next five map and surface commands arrive through the constructor; this
        /// panel only stores and exposes them for binding and never builds or runs them itself.
        /// </summary>
        public ICommand MolecularSurfaceCommand
        {
            get => molecularSurfaceCommand;
            private set
            {
                if (Equals(molecularSurfaceCommand, value)) return;
                molecularSurfaceCommand = value;
                OnPropertyChanged(nameof(MolecularSurfaceCommand));
            }
        }
        ICommand molecularSurfaceCommand;

        public ICommand FilledSpaceCommand
        {
            get => filledSpaceCommand;
            private set
            {
                if (Equals(filledSpaceCommand, value)) return;
                filledSpaceCommand = value;
                OnPropertyChanged(nameof(FilledSpaceCommand));
            }
        }
        ICommand filledSpaceCommand;

        public ICommand VoidSpaceCommand
        {
            get => voidSpaceCommand;
            private set
            {
                if (Equals(voidSpaceCommand, value)) return;
                voidSpaceCommand = value;
                OnPropertyChanged(nameof(VoidSpaceCommand));
            }
        }
        ICommand voidSpaceCommand;

        public ICommand AtomDensityMapCommand
        {
            get => atomDensityMapCommand;
            private set
            {
                if (Equals(atomDensityMapCommand, value)) return;
                atomDensityMapCommand = value;
                OnPropertyChanged(nameof(AtomDensityMapCommand));
            }
        }
        ICommand atomDensityMapCommand;

        public ICommand DistanceMapCommand
        {
            get => distanceMapCommand;
            private set
            {
                if (Equals(distanceMapCommand, value)) return;
                distanceMapCommand = value;
                OnPropertyChanged(nameof(DistanceMapCommand));
            }
        }
        ICommand distanceMapCommand;

        public ICommand ElectronDensityMapCommand
        {
            get => electronDensityMapCommand;
            private set
            {
                if (Equals(electronDensityMapCommand, value)) return;
                electronDensityMapCommand = value;
                OnPropertyChanged(nameof(ElectronDensityMapCommand));
            }
        }
        ICommand electronDensityMapCommand;

        /// <summary>
        /// The import commands from here through AddDatasetFromXSFFileCommand are DelegateCommands
        /// built without a CanExecute predicate, so they stay enabled regardless of the selection.
        /// </summary>
        public ICommand AddDatasetFromCUBEFileCommand
        {
            get => addVolumetricDataFromCUBEFileCommand;
            private set
            {
                if (Equals(addVolumetricDataFromCUBEFileCommand, value)) return;
                addVolumetricDataFromCUBEFileCommand = value;
                OnPropertyChanged(nameof(AddDatasetFromCUBEFileCommand));
            }
        }
        ICommand addVolumetricDataFromCUBEFileCommand;

        public ICommand AddDatasetFromVoxelFileCommand
        {
            get => addVolumetricDataFromVoxelFileCommand;
            private set
            {
                if (Equals(addVolumetricDataFromVoxelFileCommand, value)) return;
                addVolumetricDataFromVoxelFileCommand = value;
                OnPropertyChanged(nameof(AddDatasetFromVoxelFileCommand));
            }
        }
        ICommand addVolumetricDataFromVoxelFileCommand;

        public ICommand AddDatasetFromVASPFileCommand
        {
            get => addVolumetricDataFromVASPFileCommand;
            private set
            {
                if (Equals(addVolumetricDataFromVASPFileCommand, value)) return;
                addVolumetricDataFromVASPFileCommand = value;
                OnPropertyChanged(nameof(AddDatasetFromVASPFileCommand));
            }
        }
        ICommand addVolumetricDataFromVASPFileCommand;

        public ICommand AddDatasetFromCASTEPFileCommand
        {
            get => addVolumetricDataFromCASTEPFileCommand;
            private set
            {
                if (Equals(addVolumetricDataFromCASTEPFileCommand, value)) return;
                addVolumetricDataFromCASTEPFileCommand = value;
                OnPropertyChanged(nameof(AddDatasetFromCASTEPFileCommand));
            }
        }
        ICommand addVolumetricDataFromCASTEPFileCommand;

        public ICommand AddDatasetFromGRDFileCommand
        {
            get => addVolumetricDataFromGRDFileCommand;
            private set
            {
                if (Equals(addVolumetricDataFromGRDFileCommand, value)) return;
                addVolumetricDataFromGRDFileCommand = value;
                OnPropertyChanged(nameof(AddDatasetFromGRDFileCommand));
            }
        }
        ICommand addVolumetricDataFromGRDFileCommand;

        public ICommand AddDatasetFrom3edFileCommand
        {
            get => addVolumetricDataFrom3edFileCommand;
            private set
            {
                if (Equals(addVolumetricDataFrom3edFileCommand, value)) return;
                addVolumetricDataFrom3edFileCommand = value;
                OnPropertyChanged(nameof(AddDatasetFrom3edFileCommand));
            }
        }
        ICommand addVolumetricDataFrom3edFileCommand;

        public ICommand AddDatasetFromDENFileCommand
        {
            get => addVolumetricDataDENFileCommand;
            private set
            {
                if (Equals(addVolumetricDataDENFileCommand, value)) return;
                addVolumetricDataDENFileCommand = value;
                OnPropertyChanged(nameof(AddDatasetFromDENFileCommand));
            }
        }
        ICommand addVolumetricDataDENFileCommand;

        public ICommand AddDatasetFromXSFFileCommand
        {
            get => addVolumetricDataDataXSFFileCommand;
            private set
            {
                if (Equals(addVolumetricDataDataXSFFileCommand, value)) return;
                addVolumetricDataDataXSFFileCommand = value;
                OnPropertyChanged(nameof(AddDatasetFromXSFFileCommand));
            }
        }
        ICommand addVolumetricDataDataXSFFileCommand;

        /// <summary>
        /// The commands from here down depend on the selection; their predicates are set in the
        /// constructor and re-queried through UpdateCommands whenever the selection changes.
        /// </summary>
        public ICommand DeleteDatasetCommand
        {
            get => deleteVolumetricDataSetCommand;
            private set
            {
                if (Equals(deleteVolumetricDataSetCommand, value)) return;
                deleteVolumetricDataSetCommand = value;
                OnPropertyChanged(nameof(DeleteDatasetCommand));
            }
        }
        ICommand deleteVolumetricDataSetCommand;

        public ICommand ShowDatasetInfoCommand
        {
            get => showVolumetricDataSetInfoCommand;
            private set
            {
                if (Equals(showVolumetricDataSetInfoCommand, value)) return;
                showVolumetricDataSetInfoCommand = value;
                OnPropertyChanged(nameof(ShowDatasetInfoCommand));
            }
        }
        ICommand showVolumetricDataSetInfoCommand;

        /// <summary>
        /// Enabled only when the selection is non-empty and every selected dataset reports
        /// IsPeriodic; the handler exports just the first selected dataset.
        /// </summary>
        public ICommand ExportDatasetToGRDFileCommand
        {
            get => exportVolumetricDataSetToGRDFileCommand;
            private set
            {
                if (Equals(exportVolumetricDataSetToGRDFileCommand, value)) return;
                exportVolumetricDataSetToGRDFileCommand = value;
                OnPropertyChanged(nameof(ExportDatasetToGRDFileCommand));
            }
        }
        ICommand exportVolumetricDataSetToGRDFileCommand;

        public ICommand ExportDatasetToVoxelFileCommand
        {
            get => exportVolumetricDataSetToVoxelFileCommand;
            private set
            {
                if (Equals(exportVolumetricDataSetToVoxelFileCommand, value)) return;
                exportVolumetricDataSetToVoxelFileCommand = value;
                OnPropertyChanged(nameof(ExportDatasetToVoxelFileCommand));
            }
        }
        ICommand exportVolumetricDataSetToVoxelFileCommand;

        /// <summary>
        /// Enabled only for exactly two periodic datasets; the handler sums them element by element
        /// into a new dataset titled "A + B".
        /// </summary>
        public ICommand AddDatasetsCommand
        {
            get => addVolumetricDataSetsCommand;
            private set
            {
                if (Equals(addVolumetricDataSetsCommand, value)) return;
                addVolumetricDataSetsCommand = value;
                OnPropertyChanged(nameof(AddDatasetsCommand));
            }
        }
        ICommand addVolumetricDataSetsCommand;


        /// <summary>
        /// Same predicate as AddDatasetsCommand; the result is the first selected dataset minus the
        /// second, so the order of selection decides the sign.
        /// </summary>
        public ICommand SubtractDatasetsCommand
        {
            get => subtractVolumetricDataSetsCommand;
            private set
            {
                if (Equals(subtractVolumetricDataSetsCommand, value)) return;
                subtractVolumetricDataSetsCommand = value;
                OnPropertyChanged(nameof(SubtractDatasetsCommand));
            }
        }
        ICommand subtractVolumetricDataSetsCommand;


        public ICommand DuplicateDatasetsCommand
        {
            get => duplicateVolumetricDataSetsCommand;
            private set
            {
                if (Equals(duplicateVolumetricDataSetsCommand, value)) return;
                duplicateVolumetricDataSetsCommand = value;
                OnPropertyChanged(nameof(DuplicateDatasetsCommand));
            }
        }
        ICommand duplicateVolumetricDataSetsCommand;

        /// <summary>
        /// Logs a surface area per selected dataset; this and the enclosed-volume command only need
        /// a non-empty selection.
        /// </summary>
        public ICommand CalculateSurfaceAreaCommand
        {
            get => calculateSurfaceAreaCommand;
            private set
            {
                if (Equals(calculateSurfaceAreaCommand, value)) return;
                calculateSurfaceAreaCommand = value;
                OnPropertyChanged(nameof(CalculateSurfaceAreaCommand));
            }
        }
        ICommand calculateSurfaceAreaCommand;

        public ICommand CalculateVolumeEnclosedBySurfaceCommand
        {
            get => calculateVolumeEnclosedBySurfaceCommand;
            private set
            {
                if (Equals(calculateVolumeEnclosedBySurfaceCommand, value)) return;
                calculateVolumeEnclosedBySurfaceCommand = value;
                OnPropertyChanged(nameof(CalculateVolumeEnclosedBySurfaceCommand));
            }
        }
        ICommand calculateVolumeEnclosedBySurfaceCommand;


        /// <summary>
        /// Whether the document has any volumetric datasets
        /// </summary>
        public bool HasDatasets => Structure is CMCrystal crystal &&
                                      (crystal.Datasets != null) &&
                                      crystal.Datasets.Any();


        #endregion ===================== Public properties ==============



        #region Constructor  ========================================

        /// <summary>
        /// Takes the six map and surface commands from the caller and builds the rest itself. Order
        /// matters here: the delegate commands are created before SelectedVolumetricDatasets is
        /// assigned, because that assignment runs OnSelectedVolumetricDatasetsChanged, which calls
        /// RaiseCanExecuteChanged on each of them.
        /// </summary>
        public VMVolumetricData(ICommand molecularSurfaceCommand, ICommand filledSpaceCommand, ICommand voidSpaceCommand, ICommand atomDensityMapCommand, ICommand distanceMapCommand, ICommand electronDensityMapCommand) : base("VOLUMETRIC DATA")
        {
            DisplayMessage = ContainerLocator.Container.Resolve<IDisplayMessage>();

            // initialize EventAggregator
            SelectionEvent = EventAggregator.GetEvent<SelectionEvent>();
            WindowLogEvent = EventAggregator.GetEvent<WindowLogEvent>();
            LatticePlanesEvent = EventAggregator.GetEvent<LatticePlanesEvent>();

            // Created and hooked before any dataset is added, so every wrapper added later passes
            // through the collection handler and gets its PropertyChanged subscription.
            VolumetricDatasets = new ObservableCollection<VMVolumetricDataset>();
            VolumetricDatasets.CollectionChanged += VolumetricDataSets_CollectionChanged;

            MolecularSurfaceCommand = molecularSurfaceCommand;
            FilledSpaceCommand = filledSpaceCommand;
            VoidSpaceCommand = voidSpaceCommand;
            AtomDensityMapCommand = atomDensityMapCommand;
            DistanceMapCommand = distanceMapCommand;
            ElectronDensityMapCommand = electronDensityMapCommand;

            AddDatasetFromCUBEFileCommand = new DelegateCommand(OnAddDatasetFromCUBEFileCommand);
            AddDatasetFromVoxelFileCommand = new DelegateCommand(OnAddDatasetFromVoxelFileCommand);
            AddDatasetFromVASPFileCommand = new DelegateCommand(OnAddDatasetFromVASPFileCommand);
            AddDatasetFromCASTEPFileCommand = new DelegateCommand(OnAddDatasetFromCASTEPFileCommand);
            AddDatasetFromGRDFileCommand = new DelegateCommand(OnAddDatasetFromGRDFileCommand);
            AddDatasetFromDENFileCommand = new DelegateCommand(OnAddDatasetFromDENFileCommand);
            AddDatasetFrom3edFileCommand = new DelegateCommand(OnAddDatasetFrom3edFileCommand);
            AddDatasetFromXSFFileCommand = new DelegateCommand(OnAddDatasetFromXSFFileCommand);


            // Each predicate tests for null first because it can be queried before the selection
            // collection below is assigned.
            DeleteDatasetCommand = new DelegateCommand(OnDeleteDatasetCommand, () => SelectedVolumetricDatasets != null && SelectedVolumetricDatasets.Count > 0);
            ShowDatasetInfoCommand = new DelegateCommand(OnShowDatasetInfoCommand, () => SelectedVolumetricDatasets != null && SelectedVolumetricDatasets.Count > 0);
            // Both export commands also require every selected dataset to be periodic, checked
            // through AreSelectedVolumetricDatasetsPeriodic after the count test.
            ExportDatasetToGRDFileCommand = new DelegateCommand(OnExportDatasetToGRDFileCommand, () => SelectedVolumetricDatasets != null && SelectedVolumetricDatasets.Count > 0 && AreSelectedVolumetricDatasetsPeriodic());
            ExportDatasetToVoxelFileCommand = new DelegateCommand(OnExportDatasetToVoxelFileCommand, () => SelectedVolumetricDatasets != null && SelectedVolumetricDatasets.Count > 0 && AreSelectedVolumetricDatasetsPeriodic());
            // Add and subtract require exactly two periodic datasets; CombineDatasets still checks
            // the count itself and alerts if it is not two.
            AddDatasetsCommand = new DelegateCommand(OnAddDatasetsCommand, () => SelectedVolumetricDatasets != null && SelectedVolumetricDatasets.Count == 2 && AreSelectedVolumetricDatasetsPeriodic());
            SubtractDatasetsCommand = new DelegateCommand(OnSubtractDatasetsCommand, () => SelectedVolumetricDatasets != null && SelectedVolumetricDatasets.Count == 2 && AreSelectedVolumetricDatasetsPeriodic());
            DuplicateDatasetsCommand = new DelegateCommand(OnDuplicateDatasetsCommand, () => SelectedVolumetricDatasets != null && SelectedVolumetricDatasets.Count > 0);

            CalculateSurfaceAreaCommand = new DelegateCommand(OnCalculateSurfaceAreaCommand, () => SelectedVolumetricDatasets != null && SelectedVolumetricDatasets.Count > 0);
            CalculateVolumeEnclosedBySurfaceCommand = new DelegateCommand(OnCalculateVolumeEnclosedBySurfaceCommand, () => SelectedVolumetricDatasets != null && SelectedVolumetricDatasets.Count > 0);



            // Assigned only after all commands exist. The lambda hooks item-level changes, so
            // selecting or deselecting a single dataset also re-queries every CanExecute, not just
            // replacing the whole collection.
            SelectedVolumetricDatasets = new ObservableCollection<VMVolumetricDataset>();
            SelectedVolumetricDatasets.CollectionChanged += (s, e) => OnSelectedVolumetricDatasetsChanged();

            // Initial value that AddDataset and OnActiveSelectionEventHandler copy into each new
            // wrapper they create.
            UseFastDatasetReplot = true;
        }

        #endregion =================== Constructor ======================



        #region Publics  ============================================

        /// <summary>
        /// Retransmit the active selected event
        /// </summary>
        public void Update()
        {
            // Rebuilds VolumetricDatasets from the current Structure, doing the same work as when
            // a selection event arrives.
            OnActiveSelectionEventHandler();
        }


        /// <summary>
        /// Add a dataset to the ViewModel
        /// </summary>
        /// <param name="newDataset">Dataset to add</param>
        /// <param name="createVoxels">Whether or not to create voxels within the model range</param>
        public void AddDataset(CMVolumetricDataset newDataset, bool createVoxels)
        {
            // Precondition: Structure must be a CMCrystal, and the caller adds newDataset to
            // crystal.Datasets itself; every caller in this class does so immediately before
            // calling.
            CMCrystal crystal= Structure as CMCrystal;
            // With createVoxels, voxels are generated for the crystal's current RangeMin to
            // RangeMax display range; every call in this class passes true.
            if (createVoxels)
                newDataset.CreateVoxelsInRange(crystal.RangeMin, crystal.RangeMax);
            VMVolumetricDataset viewModel = new VMVolumetricDataset(crystal, newDataset) { UseFastDatasetReplot = UseFastDatasetReplot };
            // Adding raises CollectionChanged, which subscribes this panel to the wrapper's
            // PropertyChanged and refreshes SelectedInfo and HasDatasets.
            VolumetricDatasets.Add(viewModel);
        }


        /// <summary>
        /// Create a new, empty dataset
        /// </summary>
        /// <returns></returns>
        public CMVolumetricDataset NewVolumetricDataSet()
        {
            // Returns a dataset with default contents; callers fill InputData, and for combined
            // data also NumInputData and InputDataRange, before registering it with the crystal.
            CMVolumetricDataset volumetricDataset = new CMVolumetricDataset();

            return volumetricDataset;
        }

        #endregion ===================== Publics =======================



        #region Privates  ===========================================

        bool AreSelectedVolumetricDatasetsPeriodic()
        {
            // True for an empty selection, since the loop never runs; every predicate that uses
            // this checks the count before calling it.
            foreach (VMVolumetricDataset dataset in SelectedVolumetricDatasets)
            {
                if (dataset.VolumetricDataset.IsPeriodic() == false)
                    return false;
            }

            return true;
        }


        /// <summary>
        /// Handles the event when the Selection Event is published
        /// </summary>
        protected override void OnActiveSelectionEventHandler()
        {
            // A full rebuild: the list is cleared even when Structure is not a crystal, which
            // leaves the panel empty in that case.
            CMCrystal crystal = Structure as CMCrystal;
            // Clear raises a Reset notification; the collection handler has no subscribe or
            // unsubscribe branch for Reset and only refreshes SelectedInfo and HasDatasets.
            VolumetricDatasets.Clear();
            if (crystal == null)
                return;
            foreach (CMVolumetricDataset dataset in crystal.Datasets)
            {
                // Each wrapper inherits the panel-wide fast-replot flag, and each Add subscribes
                // its PropertyChanged through the collection handler.
                VolumetricDatasets.Add(new VMVolumetricDataset(crystal, dataset) { UseFastDatasetReplot = UseFastDatasetReplot });
            }
        }


        /// <summary>
        /// Gets called whenever the datasets collection is modified. Primarily ued to 
        /// tie notifiers onto the CollectionChanged event.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void VolumetricDataSets_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Only Add and Remove adjust subscriptions; Replace, Move and Reset fall straight
            // through to the notifications at the end.
            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                // Items are cast with as; this class only ever adds VMVolumetricDataset instances
                // to the collection.
                foreach (var item in e.NewItems)
                    (item as VMVolumetricDataset).PropertyChanged += VMVolumetricDatasets_PropertyChanged;
            }
            else if (e.Action == NotifyCollectionChangedAction.Remove)
            {
                foreach (var item in e.OldItems)
                    (item as VMVolumetricDataset).PropertyChanged -= VMVolumetricDatasets_PropertyChanged;
            }
            // Raised for every action kind, because SelectedInfo reads the list's Count and
            // HasDatasets follows the crystal's dataset list, which callers change together with
            // this list.
            OnPropertyChanged(StaticReflection.GetMemberName<VMVolumetricData>(v => v.SelectedInfo));
            OnPropertyChanged(StaticReflection.GetMemberName<VMVolumetricData>(v => v.HasDatasets));
        }


        /// <summary>
        /// Tie notifiers for individual volumetric datasets
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void VMVolumetricDatasets_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Dispatches on the changed property name, resolved through StaticReflection; a name
            // that matches none of the branches below is ignored.
            VMVolumetricDataset volumetricDataset = sender as VMVolumetricDataset;

            // A threshold change only triggers a replot; nothing is copied to the model in this
            // branch.
            if (e.PropertyName == StaticReflection.GetMemberName<VMVolumetricDataset>(volumetricDataset, v => v.Threshold))
            {
                ReplotAndUpdatePreview();
            }
            else if (e.PropertyName == StaticReflection.GetMemberName<VMVolumetricDataset>(volumetricDataset, v => v.DisplayMode) ||
                e.PropertyName == StaticReflection.GetMemberName<VMVolumetricDataset>(volumetricDataset, v => v.MinSurfaceColor) ||
                e.PropertyName == StaticReflection.GetMemberName<VMVolumetricDataset>(volumetricDataset, v => v.MaxSurfaceColor) ||
                e.PropertyName == StaticReflection.GetMemberName<VMVolumetricDataset>(volumetricDataset, v => v.TruncationColor))
            {
                // Display mode and surface colour changes are first copied from the sender view
                // model onto its own model.
                StaticReflection.CopyProperty(volumetricDataset.VolumetricDataset, volumetricDataset, e.PropertyName);

                // The same value from the sender is then copied onto the models of all other
                // selected datasets, so one edit restyles the whole selection; those datasets'
                // view models are not updated here.
                foreach (VMVolumetricDataset otherVolumetricDataset in SelectedVolumetricDatasets)
                {
                    if (otherVolumetricDataset != volumetricDataset)
                        StaticReflection.CopyProperty(otherVolumetricDataset.VolumetricDataset, volumetricDataset, e.PropertyName);
                }

                // A display mode change needs follow-up work that depends on the new mode.
                if (e.PropertyName == StaticReflection.GetMemberName<VMVolumetricDataset>(volumetricDataset, v => v.DisplayMode))
                {
                    // Projection display needs a visible lattice plane; when none is visible, a
                    // default (0 0 1) plane at opacity 0.1 is created.
                    if (volumetricDataset.DisplayMode == CMVolumeDisplayMode.kVolumeDisplayModeProjection)
                    {
                        CMCrystal crystal = Structure as CMCrystal;
                        if (crystal.NumVisibleLatticePlanes() == 0)
                        {

                            // create a default 001 lattice plane
                            CMLatticePlane latticePlane = new CMLatticePlane();
                            latticePlane.Indices = new CMVector(0, 0, 1);
                            latticePlane.Opacity = 0.1;
                            // The new single-plane list replaces crystal.LatticePlanes outright,
                            // so any hidden planes in the old list are dropped.
                            crystal.LatticePlanes = new List<CMLatticePlane>() { latticePlane };
                            // Positions the plane from its indices using the crystal's direct and
                            // reciprocal metric tensors, orientation matrix and display range.
                            latticePlane.ApplyNewIndicesWithMetricTensor(crystal.DirectMetricTensor, crystal.ReciprocalMetricTensor, crystal.OriMat, crystal.RangeMin, crystal.RangeMax);

                            // Tells listeners that the crystal's lattice planes changed.
                            LatticePlanesEvent.Publish(this);
                        }
                    }
                    else if (volumetricDataset.DisplayMode == CMVolumeDisplayMode.kVolumeDisplayModeIsosurfaceColor ||
                             volumetricDataset.DisplayMode == CMVolumeDisplayMode.kVolumeDisplayModeIsosurfaceGradient) {
                        // The isosurface modes re-run the view model's threshold handling before
                        // the shared replot below.
                        volumetricDataset.OnThresholdChanged();
                    }
                }

                ReplotAndUpdatePreview();
            }
            else if (e.PropertyName == StaticReflection.GetMemberName<VMVolumetricDataset>(volumetricDataset, v => v.Title) ||
                     e.PropertyName == StaticReflection.GetMemberName<VMVolumetricDataset>(volumetricDataset, v => v.Visible) ||
                     e.PropertyName == StaticReflection.GetMemberName<VMVolumetricDataset>(volumetricDataset, v => v.ColorScale) ||
                     e.PropertyName == StaticReflection.GetMemberName<VMVolumetricDataset>(volumetricDataset, v => v.RescaleTrackImage) ||
                     e.PropertyName == StaticReflection.GetMemberName<VMVolumetricDataset>(volumetricDataset, v => v.UseAbsoluteValues) ||
                     e.PropertyName == StaticReflection.GetMemberName<VMVolumetricDataset>(volumetricDataset, v => v.ShowSaturation) ||
                     e.PropertyName == StaticReflection.GetMemberName<VMVolumetricDataset>(volumetricDataset, v => v.Opacity) ||
                     e.PropertyName == StaticReflection.GetMemberName<VMVolumetricDataset>(volumetricDataset, v => v.PointSize))
            {
                // These settings go to the sender's own model only, unlike the display group
                // above, and then the panel replots.
                StaticReflection.CopyProperty(volumetricDataset.VolumetricDataset, volumetricDataset, e.PropertyName);
                ReplotAndUpdatePreview();
            }
            else if (e.PropertyName == StaticReflection.GetMemberName<VMVolumetricDataset>(volumetricDataset, v => v.UseFastDatasetReplot))
            {
                // Fast replot is a panel-wide switch: it is stored in the field for wrappers
                // created later and pushed to every existing wrapper, the sender included.
                UseFastDatasetReplot = volumetricDataset.UseFastDatasetReplot;
                foreach (VMVolumetricDataset otherVolumetricDataset in VolumetricDatasets)
                {
                    otherVolumetricDataset.UseFastDatasetReplot = UseFastDatasetReplot;
                }
            }
        }



        /* =========================================================
         *                      COMMANDS 
         * =========================================================*/

        #region Commands

        void OnSelectedVolumetricDatasetsChanged()
        {
            // Reached from the SelectedVolumetricDatasets setter and from the item-level
            // CollectionChanged lambda set up in the constructor.
            UpdateCommands();
        }


        /// <summary>
        /// Update all relevant commands
        /// </summary>
        void UpdateCommands()
        {
            // Asks each selection-dependent command to re-query its predicate; the import commands
            // have no predicate, and the injected commands are not refreshed here.
            VMUtils.RaiseCanExecuteChanged(DeleteDatasetCommand);
            VMUtils.RaiseCanExecuteChanged(ShowDatasetInfoCommand);
            VMUtils.RaiseCanExecuteChanged(ExportDatasetToGRDFileCommand);
            VMUtils.RaiseCanExecuteChanged(ExportDatasetToVoxelFileCommand);
            VMUtils.RaiseCanExecuteChanged(AddDatasetsCommand);
            VMUtils.RaiseCanExecuteChanged(SubtractDatasetsCommand);
            VMUtils.RaiseCanExecuteChanged(DuplicateDatasetsCommand);
            VMUtils.RaiseCanExecuteChanged(CalculateSurfaceAreaCommand);
            VMUtils.RaiseCanExecuteChanged(CalculateVolumeEnclosedBySurfaceCommand);
        }



        /// <summary>
        /// Handle the ShowDatasetInfoCommand
        /// </summary>
        void OnShowDatasetInfoCommand()
        {
            // Writes one log message per selected dataset, each with its grid size and value
            // statistics.
            foreach (VMVolumetricDataset datasetViewModel in SelectedVolumetricDatasets)
            {
                CMVolumetricDataset dataset = datasetViewModel.VolumetricDataset;

                // Voxel count per unit cell is the product of the grid dimensions, e.g. 10 x 20 x
                // 30 gives 6000.
                int size = dataset.NumInputData.X * dataset.NumInputData.Y * dataset.NumInputData.Z;
                string message = String.Format(CultureInfo.InvariantCulture,
                    "Dataset \" {0}\" contains {1} voxels per unit cell ({2} x {3} x {4})\n",
                    dataset.Title, size, dataset.NumInputData.X, dataset.NumInputData.Y, dataset.NumInputData.Z);

                // The mean is summed over the first size entries of InputData; with size 0 the
                // division is 0/0 and the logged mean is NaN.
                double avg = 0;
                for (int k = 0; k < size; k++)
                {
                    avg += dataset.InputData[k];
                }
                avg /= size;

                // Min and max come from the stored InputDataRange, not from this loop. The custom
                // format prints six decimals in exponent form, e.g. 1234.5 as 1.234500e3.
                message += String.Format(CultureInfo.InvariantCulture, "Minimum value: {0:0.000000e0}; Maximum: {1:0.000000e0}; Mean value: {2:0.000000e0}",
                    dataset.InputDataRange.Min, dataset.InputDataRange.Max, avg);

                WindowLogEvent.Publish(message);
            }
        }



        /// <summary>
        /// Handle the AddDatasetsCommand
        /// </summary>
        void OnAddDatasetsCommand()
        {
            // Element-wise sum of the two selected datasets into a new dataset titled "A + B".
            CombineDatasets(true);
        }



        /// <summary>
        /// Handle the SubtractDatasetsCommand
        /// </summary>
        void OnSubtractDatasetsCommand()
        {
            // Element-wise difference, first selected minus second, into a new dataset titled "A -
            // B".
            CombineDatasets(false);
        }



        /// <summary>
        /// Combine datasets into one dataset
        /// </summary>
        /// <param name="add">optional, defaults to false. If this is true, the command will add the two datasets, otherwise the command will subtract the datasets.</param>
        void CombineDatasets(bool add = false)
        {
            // Also guards direct calls, even though the command predicates already require exactly
            // two selected datasets.
            ObservableCollection<VMVolumetricDataset> datasets = SelectedVolumetricDatasets;
            if (datasets.Count != 2)
            {
                DisplayMessage.ShowAlert("Please select two datasets", "Please select two datasets");
                return;
            }


            CMCrystal crystal = Structure as CMCrystal;
            // a and b follow the order of SelectedVolumetricDatasets, so for subtraction the first
            // selected dataset is the one the other is taken from.
            CMVolumetricDataset a = SelectedVolumetricDatasets[0].VolumetricDataset;
            CMVolumetricDataset b = SelectedVolumetricDatasets[1].VolumetricDataset;

            double[] inputA = null, inputB = null;
            CMIntVector size = new CMIntVector();
            // Grids of different shape are both resampled to the per-axis maximum, e.g. 10x20x30
            // and 15x15x15 both become 15x20x30, so the two arrays line up element for element.
            if (a.NumInputData.X != b.NumInputData.X || a.NumInputData.Y != b.NumInputData.Y || a.NumInputData.Z != b.NumInputData.Z)
            {
                //if sizes do not match, resample both to common size
                size.X = a.NumInputData.X > b.NumInputData.X ? a.NumInputData.X : b.NumInputData.X;
                size.Y = a.NumInputData.Y > b.NumInputData.Y ? a.NumInputData.Y : b.NumInputData.Y;
                size.Z = a.NumInputData.Z > b.NumInputData.Z ? a.NumInputData.Z : b.NumInputData.Z;

                inputA = a.ResampleInput(size);
                inputB = b.ResampleInput(size);
            }
            else
            {
                // Equal grids use the input arrays directly; they are only read in the loop below,
                // never written.
                size = a.NumInputData;
                inputA = a.InputData;
                inputB = b.InputData;
            }


            // len is the element count shared by both arrays after the branch above, e.g. 15 * 20
            // * 30 = 9000.
            int len = size.X * size.Y * size.Z;
            double[] newInput = new double[len];
            // The range starts inverted, with Min at double.MaxValue and Max at double.MinValue,
            // the most negative double, so the first element sets both bounds.
            CMRange newInputRange = new CMRange(double.MaxValue, double.MinValue);
            for (int k = 0; k < len; k++)
            {
                if (add)
                    newInput[k] = inputA[k] + inputB[k];
                else
                    newInput[k] = inputA[k] - inputB[k];

                if (newInput[k] < newInputRange.Min)
                    newInputRange.Min = newInput[k];

                if (newInput[k] > newInputRange.Max)
                    newInputRange.Max = newInput[k];
            }

            // The result is built as a fresh model carrying the combined data, grid size and
            // range, then titled and registered like an imported dataset.
            CMVolumetricDataset dataset = NewVolumetricDataSet();
            dataset.InputData = newInput;
            dataset.NumInputData = size.Clone();
            dataset.InputDataRange = newInputRange;
            if (dataset != null)
            {
                if (add)
                    dataset.Title = "A + B";
                else
                    dataset.Title = "A - B";
                // Registered in the crystal before AddDataset wraps it, which keeps the crystal
                // list and VolumetricDatasets in step.
                crystal.Datasets.Add(dataset);
                AddDataset(dataset, true);
                // The sources are hidden on their models so that only the result shows after the
                // replot.
                a.Visible = false;
                b.Visible = false;
                ReplotAndUpdatePreview();
            }
        }



        /// <summary>
        /// Handle the ExportDatasetToGRDFileCommand
        /// </summary>
        void OnExportDatasetToGRDFileCommand()
        {
            // Only the first selected dataset is exported; the predicate guarantees a non-empty
            // selection, so First() always finds one here.
            VMVolumetricDataset selectedDataset = SelectedVolumetricDatasets.Cast<VMVolumetricDataset>().First();
            string filename = DisplayMessage.SaveFile(new FileInformation[] { new FileInformation("GRD File", "grd", "data", "vox") }, selectedDataset.Title);
            // A null or empty name means the save prompt was dismissed, and nothing is written.
            if (string.IsNullOrEmpty(filename))
                return;

            try
            {
                CMCrystal crystal = Structure as CMCrystal;
                // Cell lengths followed by the three cell angles, written along with the voxels;
                // the voxel export below writes without this array.
                double[] unitCell = new double[] { crystal.A, crystal.B, crystal.C, crystal.Alpha, crystal.Beta, crystal.Gamma };
                selectedDataset.VolumetricDataset.WriteVoxelsToURL(filename, unitCell);
            }
            catch (Exception exception)
            {
                // Any write failure is reported to the user with the full exception text rather
                // than rethrown.
                DisplayMessage.ShowAlert("Error exporting data: ", exception.ToString());
            }
        }



        /// <summary>
        /// Handle the ExportDatasetToVoxelFileCommand
        /// </summary>
        void OnExportDatasetToVoxelFileCommand()
        {
            VMVolumetricDataset selectedDataset = SelectedVolumetricDatasets.Cast<VMVolumetricDataset>().First();
            string filename = DisplayMessage.SaveFile(new FileInformation[] { new FileInformation("Voxel File", "voxel", "vox", "txt", "data") }, selectedDataset.Title);
            if (string.IsNullOrEmpty(filename))
                return;

            try
            {
                selectedDataset.VolumetricDataset.WriteVoxelsToURL(filename);
            }
            catch (Exception exception)
            {
                DisplayMessage.ShowAlert("Error exporting data: ", exception.ToString());
            }
        }



        /// <summary>
        /// Handle the AddDatasetFromGRDFileCommand
        /// </summary>
        void OnAddDatasetFromGRDFileCommand()
        {
            // Read before the dialog opens; the import path below needs Structure to be a
            // CMCrystal.
            CMCrystal crystal = Structure as CMCrystal;

            OpenFileDialog dlg = new OpenFileDialog();
            // The filter also admits .data and .txt names, which are passed to the same GRD reader
            // as .grd files.
            dlg.Filter = "GRD File (*.data;*.txt;*.grd)|*.data;*.txt;*.grd";
            dlg.FilterIndex = 1;
            // RestoreDirectory makes the dialog put the working directory back after it closes.
            dlg.RestoreDirectory = true;
            if (dlg.ShowDialog() == true)
            {
                try
                {
                    CMVolumetricDataset dataset = NewVolumetricDataSet();
                    // The reader returns the values or null; null is treated as a failed import,
                    // an alert is shown and nothing is added.
                    double[] input = dataset.ImportDataFromGRDFile(dlg.FileName);
                    if (input == null)
                    {
                        DisplayMessage.ShowAlert("Error", "Error importing data");
                    }
                    else
                    {
                        // On success the values become the dataset's InputData, then the dataset
                        // joins the crystal and the panel with voxels built for the current range,
                        // followed by a replot.
                        dataset.InputData = input;
                        crystal.Datasets.Add(dataset);
                        AddDataset(dataset, true);
                        ReplotAndUpdatePreview();
                    }
                }
                catch (Exception exception)
                {
                    // Exceptions show a generic alert and write the full exception to the log.
                    DisplayMessage.ShowAlert("Error", "Error reading data from file");
                    Logger.Instance.ErrorFormat("Error reading data from file: " + exception.ToString());
                }
            }
        }



        /// <summary>
        /// Handle the AddDatasetFrom3edFileCommand
        /// </summary>
        void OnAddDatasetFrom3edFileCommand()
        {
            CMCrystal crystal = Structure as CMCrystal;

            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Filter = "3ED File (*.data;*.txt;*.3ed)|*.data;*.txt;*.3ed";
            dlg.FilterIndex = 1;
            dlg.RestoreDirectory = true;
            if (dlg.ShowDialog() == true)
            {
                try
                {
                    CMVolumetricDataset dataset = NewVolumetricDataSet();
                    // Same flow as the GRD import, using the 3ED reader.
                    double[] input = dataset.ImportDataFrom3EDFile(dlg.FileName);
                    if (input == null)
                    {
                        DisplayMessage.ShowAlert("Error", "Error importing data");
                    }
                    else
                    {
                        dataset.InputData = input;
                        crystal.Datasets.Add(dataset);
                        AddDataset(dataset, true);
                        ReplotAndUpdatePreview();
                    }
                }
                catch (Exception exception)
                {
                    DisplayMessage.ShowAlert("Error", "Error reading data from file");
                    Logger.Instance.ErrorFormat("Error reading data from file: " + exception.ToString());
                }
            }
        }



        /// <summary>
        /// Handle the AddDatasetFromDENFileCommand
        /// </summary>
        void OnAddDatasetFromDENFileCommand()
        {
            CMCrystal crystal = Structure as CMCrystal;

            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Filter = "DEN File (*.data;*.txt;*.den)|*.data;*.txt;*.den";
            dlg.FilterIndex = 1;
            dlg.RestoreDirectory = true;
            if (dlg.ShowDialog() == true)
            {
                try
                {
                    //DEN file might have multiple datasets
                    //so we try to import each of the datasets in the file

                    bool success = false;

                    // Tries dataset indices 0 through 3 of the file, each into its own new
                    // dataset; a file holding two datasets yields two entries, and indices that
                    // return null are skipped.
                    for (int j = 0; j < 4; j++)
                    {
                        CMVolumetricDataset dataset = NewVolumetricDataSet();
                        double[] input = dataset.ImportDataFromDENFile(dlg.FileName, j);

                        if (input != null)
                        {
                            dataset.InputData = input;
                            crystal.Datasets.Add(dataset);
                            AddDataset(dataset, true);
                            success = true;
                        }
                    }

                    // The alert appears only when no index produced data.
                    if (success == false)
                        DisplayMessage.ShowAlert("Error", "Error importing data");

                    // The replot runs even when nothing was imported.
                    ReplotAndUpdatePreview();
                }
                catch (Exception exception)
                {
                    DisplayMessage.ShowAlert("Error", "Error reading data from file");
                    Logger.Instance.ErrorFormat("Error reading data from file: " + exception.ToString());
                }
            }
        }



        /// <summary>
        /// Handle the AddDatasetFromXSFFileCommand
        /// </summary>
        void OnAddDatasetFromXSFFileCommand()
        {
            CMCrystal crystal = Structure as CMCrystal;

            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Filter = "XSF File (*.xsf;)|*.xsf;";
            dlg.FilterIndex = 1;
            dlg.RestoreDirectory = true;
            if (dlg.ShowDialog() == true)
            {
                try
                {
                    bool success = false;

                    // Reads the whole file as structures rather than as a bare dataset; only the
                    // first structure's datasets are used.
                    CMXSFFileImporter importer = new CMXSFFileImporter(false);
                    // OpenFile opens the chosen file for reading, and the using block closes it
                    // once the import finishes.
                    using (var s = dlg.OpenFile())
                    {
                        if (s != null)
                        {
                            // The file name without its extension is handed to the importer along
                            // with the stream.
                            if (importer.Import(s, Path.GetFileNameWithoutExtension(dlg.FileName)))
                            {
                                // Datasets are taken only when the first imported structure is a
                                // crystal; if Structures is empty, First() throws and the catch
                                // below reports a read error.
                                if (importer.Structures.First() is CMCrystal readCrystal)
                                {
                                    foreach (CMVolumetricDataset dataset in readCrystal.Datasets)
                                    {
                                        // A clone of each read dataset is what joins the open
                                        // crystal and the panel.
                                        CMVolumetricDataset clonedDataset = dataset.Clone();
                                        dataset.CreateVoxelsInRange(crystal.RangeMin, crystal.RangeMax);
                                        crystal.Datasets.Add(clonedDataset);
                                        AddDataset(clonedDataset, true);
                                    }

                                    success = true;
                                }
                            }
                        }
                    }

                    // Every failure path above leaves success false and ends in this alert; the
                    // replot happens only on success.
                    if (success == false)
                    {
                        DisplayMessage.ShowAlert("Error", "Error importing XSF file");
                    }
                    else
                    {
                        ReplotAndUpdatePreview();
                    }
                }
                catch (Exception exception)
                {
                    DisplayMessage.ShowAlert("Error", "Error reading data from file");
                    Logger.Instance.ErrorFormat("Error reading data from file: " + exception.ToString());
                }
            }
        }



        /// <summary>
        /// Handle the AddDatasetFromVoxelFileCommand
        /// </summary>
        void OnAddDatasetFromVoxelFileCommand()
        {
            CMCrystal crystal = Structure as CMCrystal;

            OpenFileDialog dlg = new OpenFileDialog();
            // Accepts .data, .txt, .vox and .voxel names for the voxel reader.
            dlg.Filter = "Voxel File (*.data;*.txt;*.vox;*.voxel)|*.data;*.txt;*.vox;*.voxel";
            dlg.FilterIndex = 1;
            dlg.RestoreDirectory = true;
            if (dlg.ShowDialog() == true)
            {
                try
                {
                    CMVolumetricDataset dataset = NewVolumetricDataSet();
                    // Same flow as the GRD import, using the voxel reader.
                    double[] input = dataset.ImportDataFromVoxelFile(dlg.FileName);
                    if (input == null)
                    {
                        DisplayMessage.ShowAlert("Error", "Error importing data");
                    }
                    else
                    {
                        dataset.InputData = input;
                        crystal.Datasets.Add(dataset);
                        AddDataset(dataset, true);
                        ReplotAndUpdatePreview();
                    }
                }
                catch (Exception exception)
                {
                    DisplayMessage.ShowAlert("Error", "Error reading data from file");
                    Logger.Instance.ErrorFormat("Error reading data from file: " + exception.ToString());
                }
            }
        }



        /// <summary>
        /// Handle the AddDatasetFromCUBEFileCommand
        /// </summary>
        void OnAddDatasetFromCUBEFileCommand()
        {
            CMCrystal crystal = Structure as CMCrystal;

            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Filter = "CUBE File (*.cube;)|*.cube;";
            dlg.FilterIndex = 1;
            dlg.RestoreDirectory = true;
            if (dlg.ShowDialog() == true)
            {
                try
                {
                    CMVolumetricDataset dataset = NewVolumetricDataSet();
                    // Same flow as the GRD import, using the CUBE reader.
                    double[] input = dataset.ImportDataFromCUBEFile(dlg.FileName);
                    if (input == null)
                    {
                        DisplayMessage.ShowAlert("Error", "Error importing data");
                    }
                    else
                    {
                        dataset.InputData = input;
                        crystal.Datasets.Add(dataset);
                        AddDataset(dataset, true);
                        ReplotAndUpdatePreview();
                    }
                }
                catch (Exception exception)
                {
                    DisplayMessage.ShowAlert("Error", "Error reading data from file");
                    Logger.Instance.ErrorFormat("Error reading data from file: " + exception.ToString());
                }
            }
        }



        /// <summary>
        /// Handle the AddDatasetFromVASPFileCommand
        /// </summary>
        void OnAddDatasetFromVASPFileCommand()
        {
            CMCrystal crystal = Structure as CMCrystal;

            OpenFileDialog dlg = new OpenFileDialog();
            // All Files is listed first, but FilterIndex is 1-based, so 2 preselects the VASP
            // filter.
            dlg.Filter = "All Files (*.*)|*.*";
            dlg.Filter += "|VASP File (*.vasp;*.chgcar;*.chg;*.elfcar;*.parchg)|*.vasp;*.chgcar;*.chg;*.elfcar;*.parchg";
            dlg.FilterIndex = 2;
            dlg.RestoreDirectory = true;
            if (dlg.ShowDialog() == true)
            {
                try
                {
                    bool success = false;

                    // Same structure-importer flow as the XSF import: the first structure must be
                    // a crystal, and clones of its datasets are added.
                    CMVASPFileImporter importer = new CMVASPFileImporter(false);
                    using (var s = dlg.OpenFile())
                    {
                        if (s != null)
                        {
                            if (importer.Import(s, Path.GetFileNameWithoutExtension(dlg.FileName)))
                            {
                                if (importer.Structures.First() is CMCrystal readCrystal)
                                {
                                    foreach (CMVolumetricDataset dataset in readCrystal.Datasets)
                                    {
                                        CMVolumetricDataset clonedDataset = dataset.Clone();
                                        crystal.Datasets.Add(clonedDataset);
                                        AddDataset(clonedDataset, true);
                                    }

                                    success = true;
                                }
                            }
                        }
                    }

                    if (success == false)
                    {
                        DisplayMessage.ShowAlert("Error", "Error importing VASP file");
                    }
                    else
                    {
                        ReplotAndUpdatePreview();
                    }
                }
                catch (Exception exception)
                {
                    DisplayMessage.ShowAlert("Error", "Error reading data from file");
                    Logger.Instance.ErrorFormat("Error reading data from file: " + exception.ToString());
                }
            }
        }



        /// <summary>
        /// Handle the AddDatasetFromCASTEPFileCommand
        /// </summary>
        void OnAddDatasetFromCASTEPFileCommand()
        {
            CMCrystal crystal = Structure as CMCrystal;

            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Filter = "All Files (*.*)|*.*";
            // As with VASP, All Files comes first and FilterIndex 2 preselects the CASTEP filter.
            dlg.Filter += "|CASTEP File (*.castep;*.den_fmt;*.chdiff_fmt;*.elf_emt)|*.castep;*.den_fmt;*.chdiff_fmt;*.elf_emt";
            dlg.FilterIndex = 2;
            dlg.RestoreDirectory = true;
            if (dlg.ShowDialog() == true)
            {
                try
                {
                    bool success = false;

                    // Constructed without the flag the VASP and XSF importers take; the flow after
                    // it matches theirs.
                    CMCASTEPDensityFileImporter importer = new CMCASTEPDensityFileImporter();
                    using (var s = dlg.OpenFile())
                    {
                        if (s != null)
                        {
                            if (importer.Import(s, Path.GetFileNameWithoutExtension(dlg.FileName)))
                            {
                                if (importer.Structures.First() is CMCrystal readCrystal)
                                {
                                    foreach (CMVolumetricDataset dataset in readCrystal.Datasets)
                                    {
                                        CMVolumetricDataset clonedDataset = dataset.Clone();
                                        crystal.Datasets.Add(clonedDataset);
                                        AddDataset(clonedDataset, true);
                                    }

                                    success = true;
                                }
                            }
                        }
                    }

                    if (success == false)
                    {
                        DisplayMessage.ShowAlert("Error", "Error importing CASTEP file");
                    }
                    else
                    {
                        ReplotAndUpdatePreview();
                    }
                }
                catch (Exception exception)
                {
                    DisplayMessage.ShowAlert("Error", "Error reading data from file");
                    Logger.Instance.ErrorFormat("Error reading data from file: " + exception.ToString());
                }
            }
        }



        /// <summary>
        /// Handle the DeleteDatasetCommand
        /// </summary>
        void OnDeleteDatasetCommand()
        {
            CMCrystal crystal = Structure as CMCrystal;
            if (SelectedVolumetricDatasets.Count > 0)
            {
                // The selection is copied to an array first, so the loop walks a fixed snapshot
                // even if removing items alters SelectedVolumetricDatasets.
                VMVolumetricDataset[] datasets = new VMVolumetricDataset[SelectedVolumetricDatasets.Count];
                SelectedVolumetricDatasets.CopyTo(datasets, 0);
                foreach (VMVolumetricDataset dataset in datasets)
                {
                    // Each dataset leaves both the crystal and the panel list; the Remove
                    // notification unsubscribes the wrapper's PropertyChanged.
                    crystal.Datasets.Remove(dataset.VolumetricDataset);
                    VolumetricDatasets.Remove(dataset);
                }
            }
            // The replot runs even when the selection was empty.
            ReplotAndUpdatePreview();
        }



        /// <summary>
        /// Clones every selected dataset into a new visible dataset, registered in the crystal and
        /// the panel like an import.
        /// </summary>
        void OnDuplicateDatasetsCommand()
        {
            CMCrystal crystal = Structure as CMCrystal;
            if (SelectedVolumetricDatasets.Count > 0)
            {
                // Shows a wait cursor while cloning and voxel creation run, then clears it
                // afterwards.
                Mouse.OverrideCursor = Cursors.Wait;

                foreach (VMVolumetricDataset datasetViewModel in SelectedVolumetricDatasets)
                {
                    CMVolumetricDataset dataset = datasetViewModel.VolumetricDataset.Clone();
                    // "copy" is appended without a separator, e.g. "Density" becomes
                    // "Densitycopy".
                    dataset.Title += "copy";
                    // Forced visible, so a copy of a hidden dataset, such as a source hidden by
                    // CombineDatasets, still appears.
                    dataset.Visible = true;
                    crystal.Datasets.Add(dataset);
                    AddDataset(dataset, true);
                }
                Mouse.OverrideCursor = null;

                ReplotAndUpdatePreview();
            }
        }

        void OnCalculateSurfaceAreaCommand()
        {
            foreach (VMVolumetricDataset datasetViewModel in SelectedVolumetricDatasets)
            {
                // Uses Structure.Volume from the base structure, so this path never casts to
                // CMCrystal; one log message per selected dataset.
                double surfaceArea = datasetViewModel.VolumetricDataset.SurfaceAreaForCellVolume(Structure.Volume);
                // F2 rounds to two decimals, e.g. 12.3456 prints as 12.35.
                string message = String.Format(CultureInfo.InvariantCulture, "Surface area of dataset \"{0}\": {1:F2} Å²\n", datasetViewModel.Title, surfaceArea);
                WindowLogEvent.Publish(message);
            }
        }

        void OnCalculateVolumeEnclosedBySurfaceCommand()
        {
            foreach (VMVolumetricDataset datasetViewModel in SelectedVolumetricDatasets)
            {
                // Same pattern as the surface area command, using the filled volume for the cell
                // volume, logged with two decimals.
                double volume = datasetViewModel.VolumetricDataset.FilledVolumeForCellVolume(Structure.Volume);
                string message = String.Format(CultureInfo.InvariantCulture, "Volume enclosed by dataset \"{0}\": {1:F2} Å³\n", datasetViewModel.Title, volume);
                WindowLogEvent.Publish(message);
            }
        }
        #endregion =================== Commands =======================
        #endregion =================== Privates ========================
    }
}
