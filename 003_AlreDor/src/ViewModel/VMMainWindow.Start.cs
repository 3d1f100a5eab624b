using AlreDor.CMGraphics;
using AlreDor.Files;
using AlreDor.Model;
using AlreDor.Services;
using AlreDor.Utils;
using CMDragDrop.Wpf;
using CMUtils;
using Microsoft.Win32;
using Prism.Commands;
using Prism.Events;
using Prism.Ioc;
using Prism.Regions;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;

namespace AlreDor.ViewModel
{
    /// <summary>
    /// The main window's start and end (construction, Load, closing), its document (opening files,
    /// adding and replacing structures, the window state it saves) and the handlers that the
    /// commands built in BuildCommands name.
    /// </summary>
    public partial class VMMainWindow : DefaultDropHandler, INotifyPropertyChanged
    {
        private const double MinLogWidth = 200;
        private const double MinLogHeight = 100;
        /// <summary>
        /// The smallest graph area the window keeps when it works out its minimum size.
        /// </summary>
        private const double MinGraphWidth = 300;
        private const double MinGraphHeight = 200;

        // Synchronize settings, kept from the last run so a speedy (Shift) sync can reuse them.
        private bool IsSpeedySync;
        private bool SynchronizeAtoms = true;
        private bool SynchronizeBonding = true;
        private double SyncDistance = 0.5;

        /// <summary>
        /// Set after a replot; the previews thread then renders the structures list thumbnails.
        /// </summary>
        private readonly AutoResetEvent PreviewsEvent = new AutoResetEvent(false);

        /// <summary>
        /// While set, selection changes and replots that come from restoring a state (undo, a
        /// replaced structure list) are not handled one by one.
        /// </summary>
        public bool RestoringState { get; set; }

        public VMMainWindow()
        {
            if (DesignerProperties.GetIsInDesignMode(new DependencyObject()))
                return;

            EventAggregator = ContainerLocator.Container.Resolve<IEventAggregator>();
            NavigationService = ContainerLocator.Container.Resolve<INavigationService>();
            DisplayMessage = ContainerLocator.Container.Resolve<IDisplayMessage>();
            MessageSender = ContainerLocator.Container.Resolve<IProgressBarService>();
            LegendEvent = EventAggregator.GetEvent<LegendEvent>();
            ActiveSelectionEvent = EventAggregator.GetEvent<ActiveSelectionEvent>();
            AtomChangeEvent = EventAggregator.GetEvent<AtomChangeEvent>();
            AtomHighlightEvent = EventAggregator.GetEvent<AtomHighlightEvent>();

            Preferences = Preferences<CMPreferences>.Load();
            LoadAssemblyData();
            if (ScatteringFactors == null)
                ScatteringFactors = LoadScatteringFactors();

            GraphView = new VMMainGraphView();
            Structures = new ObservableCollection<VMStructure>();
            Structures.CollectionChanged += Structures_CollectionChanged;

            // Inspector view models
            VMSelection = new VMSelection(GraphView);
            VMBackground = new VMBackground(GraphView);
            VMLighting = new VMLighting();
            VMReflectance = new VMReflectance();
            VMDepthFading = new VMDepthFading();
            VMPerspective = new VMPerspective();
            VMStereo = new VMStereo();
            VMAxes = new VMAxes();
            VMSurface = new VMSurface();
            VMLabels = new VMLabels();
            VMUnitCell = new VMUnitCell();
            VMRadii = new VMRadii();
            VMPolyhedral = new VMPolyhedral();
            VMLatticePlanes = new VMLatticePlanes();
            VMLine = new VMLine();
            VMRange = new VMRange();
            VMRotator = new VMRotator(GraphView);
            VMCluster = new VMCluster(GraphView);
            VMSpin = new VMSpin(GraphView);
            VMAnnotation = new VMAnnotation(GraphView);
            VMViewDirection = new VMCrystalViewDirection(GraphView);

            BuildCommands();
            // The commands that BuildCommands leaves unset: the inspector tabs they name, and the
            // commands that stand under a second name.
            InfoCommand = new DelegateCommand(() => { InspectorVisible = true; InfoInspectorVisible = true; });
            StructureCommand = new DelegateCommand(() => { InspectorVisible = true; AtomsInspectorVisible = true; });
            SelectionCommand = new DelegateCommand(() => { InspectorVisible = true; SelectionInspectorVisible = true; SelectionInspector = VMSelection; });
            AnnotationCommand = VMAnnotation.TextAnnotationCommand;
            TidyCommand = AutoRangeCommand;
            DeleteOthersStructuresCommand = DeleteHiddenStructuresCommand;
            PolyhedralDistorsionIndicesCommand = PrintPolyhedralDistortionIndicesCommand;
            ExportXYZCurrentCommand = new DelegateCommand(() => VMUtils.CheckCommandDemoVersion(OnExportXYZCurrentCommand, false), () => PrimarySelection != null).ObservesProperty(() => PrimarySelection);
            VMVolumetricData = new VMVolumetricData(MolecularSurfaceCommand, FilledSpaceCommand, VoidSpaceCommand, AtomDensityMapCommand, DistanceMapCommand, ElectronDensityMapCommand);

            InspectorViewModels = new List<VMInspectorPanelBase>()
            {
                VMRadii, VMPolyhedral, VMUnitCell, VMLabels, VMAxes, VMSurface, VMLine,
                VMBackground, VMLighting, VMReflectance, VMDepthFading, VMPerspective, VMStereo,
            };
            ViewModelsByInspectorGroup = new Dictionary<string, List<VMInspectorPanelBase>>()
            {
                { CMWindowState.LegacyModelInspectorTitle, new List<VMInspectorPanelBase>() { VMRadii, VMPolyhedral, VMUnitCell, VMLabels, VMAxes, VMSurface, VMLine } },
                { CMWindowState.LegacyRenderingInspectorTitle, new List<VMInspectorPanelBase>() { VMBackground, VMLighting, VMReflectance, VMDepthFading, VMPerspective, VMStereo } },
            };

            BuildToolbar();
            InitUndo();

            EventAggregator.GetEvent<SelectionEvent>().Subscribe(OnUpdateSelection, ThreadOption.UIThread);
            EventAggregator.GetEvent<LatticePlanesSelectionEvent>().Subscribe(OnUpdateLatticePlanesSelection, ThreadOption.UIThread);
            EventAggregator.GetEvent<OpenFileEvent>().Subscribe(files => { foreach (var f in files) OnLoadFileCommand(f); }, ThreadOption.UIThread);
            EventAggregator.GetEvent<NewStructureEvent>().Subscribe(vs => { Structures.Add(vs); vs.Selected = true; PrimarySelection = vs; }, ThreadOption.UIThread);
            EventAggregator.GetEvent<ReplotStructureEvent>().Subscribe(args => ReplotAndUpdatePreview(args.Structure, args.OnlyRedraw), ThreadOption.UIThread);
            EventAggregator.GetEvent<AutoCentreEvent>().Subscribe(_ => AutoCentre(), ThreadOption.UIThread);
            EventAggregator.GetEvent<LiveDiffractionEvent>().Subscribe(NoteStructureChangedForLivePowderDiffraction, ThreadOption.UIThread);
            EventAggregator.GetEvent<WindowLogEvent>().Subscribe(text => WindowLogger.Instance.Info(text), ThreadOption.UIThread);
            // A structure shown or hidden in the list: the primary selection follows the shown ones.
            EventAggregator.GetEvent<StructureSelectedEvent>().Subscribe(vs =>
            {
                if (RestoringState) return;
                if (vs.Selected && PrimarySelection == null)
                    PrimarySelection = vs;
                else if (!vs.Selected && PrimarySelection == vs)
                    PrimarySelection = SelectedStructures().FirstOrDefault();
            }, ThreadOption.UIThread);
            AppData.IsDemoVersionChanged += (s, e) => OnPropertyChanged(nameof(IsDemoVersion));

            DocumentName = "Untitled";
            DocumentPath = null;
            Saved = true;
            SetDocumentTitle();
        }

        /// <summary>
        /// Called by the window once it has this view model: the layout from the preferences, the
        /// recent files, the licence (and the update check it schedules) and the structure
        /// previews.
        /// </summary>
        public void Load()
        {
            Updating = true;
            CMPreferences prefs = UserPreferences;
            SidebarVisible = prefs.ShowStructuresList;
            InspectorVisible = prefs.ShowInspector;
            LogVisible = prefs.ShowLog;
            UseVerticalLayout = prefs.UseVerticalLayout;
            ToolstripVisible = prefs.ShowToolstrip;
            LegendVisible = prefs.ShowLegend;
            ScaleBarVisible = prefs.ShowScaleBar;
            Updating = false;
            SetInspectorTabChoice(string.IsNullOrEmpty(prefs.InspectorTabChoice) ? CMWindowState.InfoInspectorTitle : prefs.InspectorTabChoice);

            RecentFilesManager.Load();
            RecentFiles = RecentFilesManager.Files.Select(r => new VMRecentFile() { Path = r, Name = Path.GetFileName(r) }).ToList();

            // The licence check sets AppData.IsDemoVersion; the agreement is asked for once per
            // version; the demo notice shows in demo mode, a full licence is checked again.
            AppData.ScheduleUpdateCheck();
            if (Preferences.LastProgramVersion != Version)
                ShowLicenceAgreement(true);
            if (IsDemoVersion)
                ShowDemo();
            else
                CheckForStructurePreviews();

            StartPreviewsThread();
            CalculateMinimumWindowSize();
        }

        /// <summary>
        /// null when the user cancels, true to save first, false to close without saving. A saved
        /// document closes without asking.
        /// </summary>
        public bool? AskUserToClose()
        {
            if (Saved || Structures.Count == 0)
                return false;
            return DisplayMessage.ShowThreeOptionAlert(DocumentName,
                string.Format("Do you want to save the changes you made to \"{0}\"?", DocumentName),
                "Save", "Don't Save", "Cancel");
        }

        /// <summary>
        /// The window is closing: stop the work that runs on other threads and keep the layout.
        /// </summary>
        public void OnClose()
        {
            if (GraphView.IsAnimating)
                GraphView.StopAnimation();
            if (GraphView.IsAutoRotating)
                GraphView.StopAutoRotation();
            if (LiveRotationSessionId != Guid.Empty)
                StopLiveRotationMode();
            PreviewsThread?.Abort();
            PreviewsThread = null;
            NavigationService.HideSimulationEnergy(true);

            CMPreferences prefs = UserPreferences;
            prefs.ShowStructuresList = SidebarVisible;
            prefs.ShowInspector = InspectorVisible;
            prefs.ShowLog = LogVisible;
            prefs.UseVerticalLayout = UseVerticalLayout;
            prefs.ShowToolstrip = ToolstripVisible;
            prefs.ShowLegend = LegendVisible;
            prefs.ShowScaleBar = ScaleBarVisible;
            prefs.InspectorTabChoice = GetInspectorTabChoice();
            Preferences.Save();
        }

        #region Document

        private void SetDocumentTitle()
        {
            DocumentTitle = string.Format("{0} - {1}", DocumentName, AppData.ProductName);
        }

        /// <summary>
        /// A document that cannot be written back where it came from: any file that is not the
        /// program's own document, or one of the documents installed with the program.
        /// </summary>
        private bool IsBundleFile(string path)
        {
            if (string.IsNullOrEmpty(path))
                return false;
            return !string.Equals(Path.GetExtension(path), ".cmdx", StringComparison.OrdinalIgnoreCase)
                || path.StartsWith(VMUtils.GetExecutingPath(), StringComparison.OrdinalIgnoreCase);
        }

        public CMWindowState ToWindowState()
        {
            var state = new CMWindowState()
            {
                ShowLegend = LegendVisible,
                ShowScaleBar = ScaleBarVisible,
                ShowStructuresList = SidebarVisible,
                ShowInspector = InspectorVisible,
                ShowLog = LogVisible,
                UseVerticalLayout = UseVerticalLayout,
                ShowToolstrip = ToolstripVisible,
                ShowRuler = RulerVisible,
                StructuresListWidth = StructuresListWidth.Value,
                LogRelativeHeight = LogRelativeHeight,
                InspectorTabChoice = GetInspectorTabChoice(),
                WindowFrame = new Rect(Left, Top, Width, Height),
                IsMaximized = WindowState == WindowState.Maximized,
                PrimarySelectionIndex = PrimarySelection == null ? -1 : Structures.IndexOf(PrimarySelection),
            };
            return state;
        }

        private void ApplyWindowState(CMWindowState state)
        {
            Updating = true;
            LegendVisible = state.ShowLegend;
            ScaleBarVisible = state.ShowScaleBar;
            SidebarVisible = state.ShowStructuresList;
            InspectorVisible = state.ShowInspector;
            LogVisible = state.ShowLog;
            UseVerticalLayout = state.UseVerticalLayout;
            ToolstripVisible = state.ShowToolstrip;
            RulerVisible = state.ShowRuler;
            StructuresListWidth = new GridLength(state.StructuresListWidth);
            LogRelativeHeight = state.LogRelativeHeight;
            Updating = false;
            SetInspectorTabChoice(state.InspectorTabChoice);
            if (state.IsMaximized)
                WindowState = WindowState.Maximized;
        }

        /// <summary>
        /// Adds the structure to the window, at index or at the end. select marks it selected;
        /// makePrimary makes it the primary selection.
        /// </summary>
        private VMStructure AddStructure(CMStructure structure, bool select = true, bool makePrimary = true, int? index = null)
        {
            var vs = new VMStructure(structure);
            if (index.HasValue && index.Value >= 0 && index.Value <= Structures.Count)
                Structures.Insert(index.Value, vs);
            else
                Structures.Add(vs);

            if (select)
                vs.Selected = true;
            if (makePrimary)
            {
                vs.Selected = true;
                PrimarySelection = vs;
                GraphView.PrimarySelection = structure;
            }
            Saved = false;
            return vs;
        }

        /// <summary>
        /// Puts these structures in place of the window's, in the same order.
        /// </summary>
        public void ReplaceStructures(IEnumerable<CMStructure> structures)
        {
            bool restoring = RestoringState;
            RestoringState = true;
            PrimarySelection = null;
            Structures.Clear();
            foreach (CMStructure structure in structures.ToList())
            {
                Structures.Add(new VMStructure(structure));
            }
            RestoringState = restoring;
        }

        /// <summary>
        /// Opens the file in this window when it holds nothing yet, otherwise in a new one.
        /// </summary>
        private void OnLoadFileNewWindowCommand(object parameter)
        {
            string path = parameter as string;
            if (string.IsNullOrEmpty(path))
                return;

            if (Structures.Count == 0)
                OpenFile(path, null, true);
            else
                Process.Start(VMUtils.GetExecutingAssembly().Location, string.Format("\"{0}\"", path));
        }

        /// <summary>
        /// Adds the structures of a file (the one given, or one chosen now) to this window.
        /// </summary>
        private void OnLoadFileCommand(object parameter)
        {
            foreach (string path in PathsFromParameter(parameter))
            {
                OpenFile(path, null, Structures.Count == 0);
            }
        }

        /// <summary>
        /// Opens a file (the one given, or ones chosen now): in this window when it is empty,
        /// each further one in a new window.
        /// </summary>
        private void OnOpenFileCommand(object parameter)
        {
            foreach (string path in PathsFromParameter(parameter))
            {
                OnLoadFileNewWindowCommand(path);
            }
        }

        private IEnumerable<string> PathsFromParameter(object parameter)
        {
            if (parameter is string path)
                return new[] { path };
            if (parameter is VMRecentFile recent)
                return new[] { recent.Path };
            if (parameter is IEnumerable<string> paths)
                return paths;

            var open = new OpenFileDialog()
            {
                Filter = "All Files (*.*)|*.*",
                Multiselect = true,
                RestoreDirectory = true,
            };
            return open.ShowDialog() == true ? open.FileNames : Enumerable.Empty<string>();
        }

        /// <summary>
        /// Opens a file with the importer of a format that the command line names (the header of
        /// one of AppData.FileWithFormats, in lower case), whatever its extension.
        /// </summary>
        public void OpenFileWithFormat(string format, string path)
        {
            var fileWithFormat = AppData.FileWithFormats.FirstOrDefault(f => string.Equals(f.Header, format, StringComparison.OrdinalIgnoreCase));
            if (fileWithFormat == null)
            {
                DisplayMessage.ShowAlert("Unknown format", string.Format("There is no importer for the format \"{0}\".", format));
                return;
            }
            OpenFile(path, fileWithFormat.Extension, true);
        }

        /// <summary>
        /// Reads the file with the importer for its extension (or for the one given) and adds its
        /// structures. A document opened into an empty window becomes this window's document.
        /// </summary>
        private bool OpenFile(string path, string extension, bool asDocument)
        {
            if (!File.Exists(path))
                return false;

            FileImporter importer = FileImporter.GetFileImporter(extension == null ? path : Path.ChangeExtension(path, extension), true, true);
            if (importer == null)
            {
                DisplayMessage.ShowAlert("Cannot open file", string.Format("The file \"{0}\" is not in a format that can be read.", Path.GetFileName(path)));
                return false;
            }

            bool success = false;
            try
            {
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    success = importer.Import(stream, Path.GetFileNameWithoutExtension(path));
                }
            }
            catch (Exception e)
            {
                Logger.Instance.ErrorFormat("Error opening {0}: {1}", path, e.ToString());
            }

            if (!success || importer.Structures == null || importer.Structures.Count == 0)
            {
                DisplayMessage.ShowAlert("Cannot open file", string.Format("The file \"{0}\" could not be read, check the log for more information.", Path.GetFileName(path)));
                return false;
            }

            CMStructure primaryStructure = importer.StructureWithPrimarySelection;
            RestoringState = true;
            VMStructure primary = null;
            foreach (CMStructure structure in importer.Structures)
            {
                bool visible = structure.Visible;
                PrepareStructureForDisplayInEmptyWindow(structure);
                structure.Visible = visible;
                VMStructure added = AddStructure(structure, visible, false);
                if (structure == primaryStructure || primary == null)
                    primary = added;
            }
            RestoringState = false;

            PrimarySelection = primary;
            GraphView.PrimarySelection = PrimarySelection.Structure;

            if (asDocument)
            {
                if (importer.WindowState != null)
                    ApplyWindowState(importer.WindowState);
                DocumentPath = path;
                DocumentName = Path.GetFileNameWithoutExtension(path);
                SetDocumentTitle();
                Saved = true;
                InitUndo();
            }
            AutoScale();
            ReplotAndUpdatePreview();
            return true;
        }

        #endregion

        #region Structure previews

        /// <summary>
        /// Waits off the UI thread for PreviewsEvent, then has the UI thread render the structures
        /// list thumbnails.
        /// </summary>
        private void StartPreviewsThread()
        {
            if (PreviewsThread != null)
                return;
            PreviewsThread = new Thread(() =>
            {
                while (true)
                {
                    PreviewsEvent.WaitOne();
                    Application.Current?.Dispatcher.Invoke(UpdatePreviews);
                }
            })
            {
                IsBackground = true,
                Name = "PreviewsThread",
            };
            PreviewsThread.Start();
        }

        /// <summary>
        /// Renders each structure's thumbnail for the structures list with the preview engine.
        /// </summary>
        private void UpdatePreviews()
        {
            foreach (VMStructure structure in Structures)
            {
                structure.Preview = new CMImage(CMPreviewGraphicsEngine.Instance.PreviewImageForStructure(
                    structure.Structure, structure.Structure.PlotSpecs, CMGraphicsEngine.kPreviewImageSize));
            }
        }

        #endregion

        #region Layout

        /// <summary>
        /// The title of the inspector tab that is showing.
        /// </summary>
        private string GetInspectorTabChoice()
        {
            if (AtomsInspectorVisible) return CMWindowState.AtomsInspectorTitle;
            if (BondsInspectorVisible) return CMWindowState.BondsInspectorTitle;
            if (PlanesInspectorVisible) return CMWindowState.PlanesInspectorTitle;
            if (VolumeInspectorVisible) return CMWindowState.VolumeInspectorTitle;
            if (ModelInspectorVisible) return CMWindowState.LegacyModelInspectorTitle;
            if (RenderInspectorVisible) return CMWindowState.LegacyRenderingInspectorTitle;
            if (SelectionInspectorVisible) return CMWindowState.SelectionInspectorTitle;
            return CMWindowState.InfoInspectorTitle;
        }

        /// <summary>
        /// Shows the inspector tab with this title; an unknown or empty one shows Info.
        /// </summary>
        private void SetInspectorTabChoice(string tab)
        {
            switch (tab)
            {
                case CMWindowState.AtomsInspectorTitle: AtomsInspectorVisible = true; break;
                case CMWindowState.BondsInspectorTitle: BondsInspectorVisible = true; break;
                case CMWindowState.PlanesInspectorTitle: PlanesInspectorVisible = true; break;
                case CMWindowState.VolumeInspectorTitle: VolumeInspectorVisible = true; break;
                case CMWindowState.ExtrasInspectorTitle:
                case CMWindowState.LegacyModelInspectorTitle: ModelInspectorVisible = true; break;
                case CMWindowState.LegacyRenderingInspectorTitle: RenderInspectorVisible = true; break;
                case CMWindowState.SelectionInspectorTitle: SelectionInspectorVisible = true; break;
                default: InfoInspectorVisible = true; break;
            }
        }

        /// <summary>
        /// Hides every inspector tab but the one named.
        /// </summary>
        private void ShowOnlyInspectorTab(string tab)
        {
            if (Updating)
                return;
            Updating = true;
            InfoInspectorVisible = tab == CMWindowState.InfoInspectorTitle;
            AtomsInspectorVisible = tab == CMWindowState.AtomsInspectorTitle;
            BondsInspectorVisible = tab == CMWindowState.BondsInspectorTitle;
            PlanesInspectorVisible = tab == CMWindowState.PlanesInspectorTitle;
            VolumeInspectorVisible = tab == CMWindowState.VolumeInspectorTitle;
            ModelInspectorVisible = tab == CMWindowState.LegacyModelInspectorTitle;
            RenderInspectorVisible = tab == CMWindowState.LegacyRenderingInspectorTitle;
            SelectionInspectorVisible = tab == CMWindowState.SelectionInspectorTitle;
            StructureInspectorVisible = AtomsInspectorVisible || BondsInspectorVisible;
            ExtrasInspectorVisible = ModelInspectorVisible;
            Updating = false;
            SelectedInspectorTab = tab;
        }

        private void OnStructureInspectorVisibleChanged()
        {
            if (StructureInspectorVisible && !AtomsInspectorVisible && !BondsInspectorVisible)
                ShowOnlyInspectorTab(CMWindowState.AtomsInspectorTitle);
        }

        private void OnExtrasInspectorVisibleChanged()
        {
            if (ExtrasInspectorVisible && !ModelInspectorVisible)
                ShowOnlyInspectorTab(CMWindowState.LegacyModelInspectorTitle);
        }

        private void OnVolumeInspectorVisibleChanged()
        {
            if (VolumeInspectorVisible)
                ShowOnlyInspectorTab(CMWindowState.VolumeInspectorTitle);
        }

        private void OnPlanesInspectorVisibleChanged()
        {
            if (PlanesInspectorVisible)
                ShowOnlyInspectorTab(CMWindowState.PlanesInspectorTitle);
        }

        private void OnRenderInspectorVisibleChanged()
        {
            if (RenderInspectorVisible)
                ShowOnlyInspectorTab(CMWindowState.LegacyRenderingInspectorTitle);
        }

        private void OnSelectionInspectorVisibleChanged()
        {
            if (SelectionInspectorVisible)
                ShowOnlyInspectorTab(CMWindowState.SelectionInspectorTitle);
        }

        private void OnStructuresListWidthChanged()
        {
            CalculateMinimumWindowSize();
        }

        private void OnWindowStateChanged()
        {
            GraphView.Resize();
        }

        /// <summary>
        /// Whether the window is wide enough for the structures list, the inspector and the
        /// smallest graph area side by side.
        /// </summary>
        private bool CheckWindowSize()
        {
            double needed = MinGraphWidth + BorderWidth;
            if (SidebarVisible) needed += StructuresListWidth.Value;
            if (InspectorVisible) needed += CMWindowState.kInspectorWidth;
            return Width >= needed;
        }

        /// <summary>
        /// The window's minimum size: the panels that show, around the smallest graph area, inside
        /// the frame, menu and toolbar (BorderWidth and BorderHeight, which the window reports).
        /// </summary>
        private void CalculateMinimumWindowSize()
        {
            double width = MinGraphWidth + BorderWidth;
            if (SidebarVisible) width += StructuresListWidth.Value;
            if (InspectorVisible) width += CMWindowState.kInspectorWidth;
            double height = MinGraphHeight + BorderHeight;
            if (RulerVisible) height += CMWindowState.kRulerHeight;
            MinWidth = width;
            MinHeight = height;
        }

        #endregion

        #region Command handlers

        private void ForStructuresAndRedraw(Action<CMStructure> action)
        {
            foreach (CMStructure structure in VMUtils.VisibleStructures(GetStructures()))
            {
                action(structure);
            }
            EventAggregator.GetEvent<SelectionEvent>().Publish(true);
            GraphView.Draw();
        }

        private void OnSelectAllCommand() => ForStructuresAndRedraw(s => s.SelectAll());
        private void OnSelectAllAtomsCommand() => ForStructuresAndRedraw(s => s.SelectAllAtoms());
        private void OnSelectAllBondsCommand() => ForStructuresAndRedraw(s => s.SelectAllBonds());
        private void OnSelectAllVectorsCommand() => ForStructuresAndRedraw(s => s.SelectAllVectors());
        private void OnSelectAllAnnotationsCommand() => ForStructuresAndRedraw(s => s.SelectAllAnnotations());
        private void OnInvertAtomSelectionCommand() => ForStructuresAndRedraw(s => s.InvertAtomSelection());

        private void OnDeselectAllCommand()
        {
            foreach (CMStructure structure in GetStructures())
            {
                structure.DeselectAll();
            }
            EventAggregator.GetEvent<SelectionEvent>().Publish(false);
            GraphView.Draw();
        }

        private void OnPreferencesCommand()
        {
            NavigationService.ShowPreferencesWindow(false);
        }

        /// <summary>
        /// The default colours and radii are the element table, which the preferences window's
        /// elements page edits.
        /// </summary>
        private void OnEditDefaultColoursCommand()
        {
            NavigationService.ShowPreferencesWindow(true);
        }

        private void OnFindAtomCommand()
        {
            NavigationParameters parameters = new NavigationParameters();
            NavigationParameters result = new NavigationParameters();
            parameters.Add("SiteLabels", CurrentStructure.AtomsOrSites().Select(a => a.Label).Distinct().ToList());
            parameters.Add("NumAtoms", CurrentStructure.AtomsOrSites().Count());
            if (NavigationService.ShowFindAtom(parameters, result) == true)
            {
                // The label is a site label, or else a 1-based atom number.
                string label = result["Label"] as string;
                List<CMAtomDescriptor> atoms = CurrentStructure.AtomsOrSites().ToList();
                List<CMAtomDescriptor> found = atoms.Where(a => a.Label == label).ToList();
                if (found.Count == 0 && int.TryParse(label, out int number) && number > 0 && number <= atoms.Count)
                    found.Add(atoms[number - 1]);
                CurrentStructure.DeselectAll();
                foreach (CMAtomDescriptor atom in found)
                {
                    // A crystal's descriptors are sites: the selection is the site's visible atoms.
                    if (CurrentStructure is CMCrystal crystal)
                    {
                        foreach (CMAtom siteAtom in crystal.AtomsForSite((CMSite)atom))
                        {
                            if (siteAtom.Visible) siteAtom.Selected = true;
                        }
                    }
                    else
                    {
                        atom.Selected = true;
                    }
                }
                EventAggregator.GetEvent<SelectionEvent>().Publish(true);
                GraphView.Draw();
            }
        }

        private void OnApplyAtomColorsToAllStructuresCommand()
        {
            foreach (CMStructure structure in GetStructures().Where(s => s != CurrentStructure))
                structure.SynchronizeAtomColors(CurrentStructure);
            ReplotAndUpdatePreview(null, false);
        }

        private void OnApplyDefaultAtomColorsToAllStructuresCommand()
        {
            foreach (CMStructure structure in GetStructures())
                structure.SynchronizeAtomColorsWithDefaults();
            ReplotAndUpdatePreview(null, false);
        }

        private void OnApplyAtomRadiiToAllStructuresCommand()
        {
            foreach (CMStructure structure in GetStructures().Where(s => s != CurrentStructure))
                structure.SynchronizeAtomRadii(CurrentStructure);
            ReplotAndUpdatePreview(null, false);
        }

        private void OnApplyDefaultAtomRadiiToAllStructuresCommand()
        {
            foreach (CMStructure structure in GetStructures())
                structure.SynchronizeAtomRadiiWithDefaults();
            ReplotAndUpdatePreview(null, false);
        }

        /// <summary>
        /// A text annotation holding the structure's name.
        /// </summary>
        private void AddTitle(CMStructure structure)
        {
            CMAnnotationText title = structure.AddTextAnnotation(new CMColor(0, 0, 0));
            title.Text = structure.Name;
        }

        private void OnAddTitleCommand()
        {
            AddTitle(PrimarySelection.Structure);
            GraphView.DrawAnnotations();
        }

        private void OnAddAllTitlesCommand()
        {
            foreach (CMStructure structure in GetStructures())
                AddTitle(structure);
            GraphView.DrawAnnotations();
        }

        private void OnBendSelectionCommand()
        {
            NavigationParameters parameters = new NavigationParameters();
            NavigationParameters result = new NavigationParameters();
            parameters.Add("Radius", PrimarySelection.Structure.BendRadiusForSelection());
            if (NavigationService.ShowBendSelection(parameters, result) == true)
            {
                BendSelection(PrimarySelection.Structure, Convert.ToDouble(result["Radius"]), Convert.ToDouble(result["Offset"]),
                    Convert.ToBoolean(result["DeleteOverlaps"]), Convert.ToDouble(result["MaxOverlapDistance"]));
                ReplotAndUpdatePreview(PrimarySelection);
            }
        }

        /// <summary>
        /// Wraps the selected atoms round an arc of the given radius: each atom's x distance from
        /// the selection's centre becomes an angle on the arc, in the x-z plane, shifted by offset.
        /// With deleteOverlaps, a bent atom that comes within maxOverlapDistance of another atom
        /// is deleted.
        /// </summary>
        private void BendSelection(CMStructure structure, double radius, double offset, bool deleteOverlaps, double maxOverlapDistance)
        {
            List<CMAtom> atoms = structure.SelectedAtoms.ToList();
            if (atoms.Count < 2 || radius == 0)
                return;
            double centreX = atoms.Average(a => a.OrthoCoordinates.X);
            foreach (CMAtom atom in atoms)
            {
                CMVector p = atom.OrthoCoordinates;
                double theta = (p.X - centreX) / radius;
                double r = radius + offset - p.Z;
                atom.OrthoCoordinates = new CMVector(centreX + r * Math.Sin(theta), p.Y, radius - r * Math.Cos(theta));
            }
            structure.UpdateFractionalFromOrthogonalCoordinates();

            if (deleteOverlaps)
            {
                List<CMAtom> others = structure.Atoms.Except(atoms).ToList();
                List<CMAtomDescriptor> overlapping = atoms
                    .Where(a => others.Any(o => a.OrthoCoordinates.VectorDistance(o.OrthoCoordinates) < maxOverlapDistance))
                    .Cast<CMAtomDescriptor>().ToList();
                if (overlapping.Count > 0)
                    structure.DeleteAtomsOrSites(overlapping);
            }
        }

        /// <summary>
        /// Opens the crystal editor on the given structure's crystal, or on a new one (null), and
        /// builds the crystal from what the editor returns: cell, space group and sites.
        /// </summary>
        private void OnEditCrystalCommand(object s)
        {
            VMStructure vs = s as VMStructure;
            CMCrystal crystal = vs?.Structure as CMCrystal;

            NavigationParameters parameters = new NavigationParameters();
            NavigationParameters result = new NavigationParameters();
            parameters.Add("Crystal", crystal);
            if (NavigationService.ShowCrystalEditor(parameters, result) != true)
                return;

            bool isNew = crystal == null;
            if (isNew)
                crystal = FactoryService.NewCrystal();

            crystal.A = Convert.ToDouble(result["A"]);
            crystal.B = Convert.ToDouble(result["B"]);
            crystal.C = Convert.ToDouble(result["C"]);
            crystal.Alpha = Convert.ToDouble(result["Alpha"]);
            crystal.Beta = Convert.ToDouble(result["Beta"]);
            crystal.Gamma = Convert.ToDouble(result["Gamma"]);
            crystal.SpaceGroupSymbol = result["SpacegroupSymbol"] as string;
            crystal.OriginChoice = Convert.ToInt32(result["OriginChoice"]);
            crystal.OriginShift = result["OriginShift"] as CMVector;
            if (result["GEPS"] is IEnumerable<CMSymmetryOperator> geps)
                crystal.Geps = geps.ToList();
            crystal.SetSites((result["Sites"] as IEnumerable<VMSite>).Select(site => site.Site).ToList());
            crystal.CalculateReciprocalCell();
            crystal.CalculateMetricTensor();
            crystal.Generate();

            if (isNew)
            {
                PrepareStructureForDisplayInEmptyWindow(crystal);
                InitUndo();
                AddStructure(crystal);
            }
            else
            {
                AtomChangeEvent.Publish(PrimarySelection);
                PrimarySelection.Structure.VerifyBondSpecifications();
                PrimarySelection.UpdateInfo(true);
                PrimarySelection.UpdateBonds();
                ReplotAndUpdatePreview(crystal, false);
            }
        }

        private void OnExportXYZCurrentCommand()
        {
            ExportData("xyz", "XYZ", path =>
            {
                using (var writer = new StreamWriter(new FileStream(path, FileMode.Create)))
                {
                    CurrentStructure.WriteXYZ(writer);
                }
            }, PrimarySelection.Name);
        }

        /// <summary>
        /// A crystal's molecular commands need its visible atoms to form separate molecules.
        /// </summary>
        private bool VerifyMolecularCrystal()
        {
            if (CurrentCrystal == null)
                return true;
            if (CurrentCrystal.VisibleAtomsAreInterconnected())
            {
                DisplayMessage.ShowFrameworkAlert();
                return false;
            }
            return true;
        }

        /// <summary>
        /// The scattering factors of an element, or null when none are known for it.
        /// </summary>
        public static CMAtomicScatteringFactor AtomicScatteringFactorForElement(string symbol)
        {
            return ScatteringFactors?.FirstOrDefault(f => string.Equals(f.Symbol, symbol, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The scattering factor table shipped in the program: lines starting with '!' are
        /// comments, every other line holds an element's symbol, atomic number, atomic weight,
        /// F1..F9 and B.
        /// </summary>
        private static List<CMAtomicScatteringFactor> LoadScatteringFactors()
        {
            var factors = new List<CMAtomicScatteringFactor>();
            using (var reader = new StreamReader(VMUtils.GetExecutingAssembly().GetManifestResourceStream("AlreDor.Resources.AtomicScatteringFactors.txt")))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    string[] words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    if (words.Length < 13 || words[0].StartsWith("!"))
                        continue;
                    double[] v = words.Skip(2).Take(11).Select(w => double.Parse(w, CultureInfo.InvariantCulture)).ToArray();
                    factors.Add(new CMAtomicScatteringFactor
                    {
                        Symbol = words[0], AtomicNumber = int.Parse(words[1], CultureInfo.InvariantCulture), AtomicWeight = v[0],
                        F1 = v[1], F2 = v[2], F3 = v[3], F4 = v[4], F5 = v[5], F6 = v[6], F7 = v[7], F8 = v[8], F9 = v[9], B = v[10],
                    });
                }
            }
            return factors;
        }

        #endregion
    }
}
