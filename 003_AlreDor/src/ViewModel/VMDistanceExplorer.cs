/*
 * A view model that measures distances from chosen atoms or sites to chosen element symbols and
 * plots them, either as distance histograms or as pair distribution functions (PDFs). Init works
 * on a copy of the structure and derives its number density and element fractions. It then builds
 * the from, to and pairs lists in that order, because the later two read the element colors that
 * BuildFromList collects. Work happens at three depths: FindDistances recomputes the results from
 * the current selections, RebuildGraph re-bins those results into plots and sets titles and axis
 * labels, and RedrawGraph only restyles the existing plots. Property changes and row events each
 * pick one of these depths, and the shared Updating flag silences the handlers while the code
 * itself changes rows, plot properties or settings. Display settings come from user preferences in
 * the constructor and are written back by Close.
 */
using MelteVan;
using AlreDor.Model;
using CMUtils;
using VelriRia;
using Prism.Commands;
using Prism.Ioc;
using Prism.Mvvm;
using Prism.Regions;
using PropertyChanged;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace AlreDor.ViewModel
{
    public partial class VMDistanceExplorer : INotifyPropertyChanged
    {
        /// <summary>
        /// The value is 4/3·π, so kFourThirdsPi·r³ is the volume of a sphere. FindDistances and
        /// BinVolumeForIndex take the difference of two such terms to get the volume of a spherical
        /// shell.
        /// </summary>
        const double kFourThirdsPi = 4.1887902047863905;
        /// <summary>
        /// AutoScaleY puts the top of the Y axis 5% above the largest bin value, so a peak of 40
        /// gives a YMax of 42.
        /// </summary>
        const double kAutoScaleYMaxFactor = 1.05;

        /// <summary>
        /// The IsPDF setter raises this event by hand. The attributes on the other properties come
        /// from the PropertyChanged package, whose weaver raises it for them.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        #region Properties

        public ICommand ToListSelectAllCommand { get; private set; }
        public ICommand ToListSelectNoneCommand { get; private set; }

        public ICommand FromListGroupByElementCommand { get; private set; }
        public ICommand FromListUngroupedCommand { get; private set; }
        public ICommand FromListSelectAllCommand { get; private set; }
        public ICommand FromListSelectNoneCommand { get; private set; }
        public ICommand FromListExpandCommand { get; private set; }
        public ICommand FromListCollapseCommand { get; private set; }

        public ICommand PairsListSelectAllCommand { get; private set; }
        public ICommand PairsListSelectNoneCommand { get; private set; }

        public CMStructure Structure { get; set; }


        /// <summary>
        /// These are the search limits in the X axis units. Init copies both into the plot limits,
        /// and every bin position is measured from MinDistance.
        /// </summary>
        public double MinDistance { get; set; }
        public double MaxDistance { get; set; }

        /// <summary>
        /// This is null after a search in which the from or the to selection was empty, because
        /// FindDistanceResults then stores its null results. Readers such as the export command's
        /// CanExecute test for null first.
        /// </summary>
        public List<CMStructure.CMDistanceExplorer> DistanceResults { get; private set; }

        /// <summary>
        /// This is the width of each bin. The bin count is NumBins = ceil((MaxDistance −
        /// MinDistance) / BinSize), so a 0 to 10 range with a size of 0.1 gives 100 bins. A change
        /// only re-bins the existing results and does not start a new search.
        /// </summary>
        [OnChangedMethod(nameof(OnBinSizeChanged))]
        public double BinSize { get; set; }

        [OnChangedMethod(nameof(OnLineWidthChanged))]
        public double LineWidth { get; set; }

        /// <summary>
        /// RebuildGraph forces this to false in PDF mode and to true in distance mode. A value set
        /// from outside therefore only lasts until the next rebuild. FindDistanceResults passes the
        /// negated value to the distance search.
        /// </summary>
        [OnChangedMethod(nameof(OnRemoveDuplicatesChanged))]
        public bool RemoveDuplicates { get; set; }

        /// <summary>
        /// When this is set, each bin count is divided by the volume of its shell, which turns
        /// counts into densities. The Y axis label and the plot title change to match.
        /// </summary>
        [OnChangedMethod(nameof(OnScaleByShellVolumeChanged))]
        [AlsoNotifyFor(nameof(ScaleByShellVolumeString))]
        public bool ScaleByShellVolume { get; set; }

        /// <summary>
        /// The list holds either one parent row per element symbol, with its atom or site rows in
        /// Children, or a flat list of atom or site rows. Which form is built depends on
        /// GroupFromListByElement at the moment BuildFromList runs.
        /// </summary>
        public List<VMSearchListRow> FromListRows { get; private set; }
        /// <summary>
        /// The list holds one row per element symbol of the structure, and every row starts
        /// selected.
        /// </summary>
        public List<VMSearchListRow> ToListRows { get; private set; }

        /// <summary>
        /// Only BuildFromList and the from-list color handler read this flag. Setting it has no
        /// effect on the rows until the group or ungroup command rebuilds the list.
        /// </summary>
        public bool GroupFromListByElement { get; set; }


        [OnChangedMethod(nameof(OnOpacityChanged))]
        public double Opacity { get; set; }

        [OnChangedMethod(nameof(OnUseSolidFillChanged))]
        public bool UseSolidFill { get; set; }

        /// <summary>
        /// This plot type is used only in distance mode, because RedrawGraph always draws PDFs as
        /// areas.
        /// </summary>
        [OnChangedMethod(nameof(OnPlotTypeForDistancesChanged))]
        public CMPlotType PlotTypeForDistances { get; set; }

        [OnChangedMethod(nameof(OnColorModeChanged))]
        public CMDistanceExplorerColorMode ColorMode { get; set; }

        public string ScaleByShellVolumeString => ScaleByShellVolume ? "Density" : "Number";

        /// <summary>
        /// This chooses the scattering weights in PreFactorForPairDistributionFunction: neutron B
        /// values for neutrons, or atomic numbers for X-rays.
        /// </summary>
        [OnChangedMethod(nameof(OnRadiationTypeChanged))]
        [AlsoNotifyFor(nameof(RadiationTypeString))]
        public CMRadiationType RadiationType // for PDFs
        {
            get; set;
        }

        /// <summary>
        /// When true, one g(r) plot is drawn per element pair. When false, the pairs are summed
        /// into one weighted total curve.
        /// </summary>
        [OnChangedMethod(nameof(OnShowPartialPDFsChanged))]
        public bool ShowPartialPDFs { get; set; } // for PDFs

        /// <summary>
        /// The list holds one row per unordered element pair, self pairs included, built from
        /// ElementColorDictionary. In PDF mode it decides which partial curves exist.
        /// </summary>
        public List<VMSearchListRow> PairsListRows { get; private set; }

        /// <summary>
        /// This is the color of the total PDF curve. OnPdfColorChanged recolors that curve in place
        /// without a rebuild.
        /// </summary>
        [OnChangedMethod(nameof(OnPdfColorChanged))]
        public CMColor PdfColor { get; set; }

        public string RadiationTypeString => RadiationType == CMRadiationType.Neutrons ? "Neutrons" : "X-Rays";

        public ICommand SelectDistanceResultCommand { get; private set; }

        /// <summary>
        /// OnSelectDistanceResultCommand reads this to move the plot cursor to the chosen result's
        /// distance.
        /// </summary>
        public CMStructure.CMDistanceExplorer SelectedDistanceResult { get; set; }

        /// <summary>
        /// This is true only for crystals that report errors. In that case each distance result
        /// also gets a sigma from error propagation.
        /// </summary>
        public bool HasErrors { get; private set; }


        public CMDistancePlotView PlotView { get; set; }

        public ICommand TableCommand { get; private set; }
        public ICommand ScrollLeftCommand { get; private set; }
        public ICommand ScrollRightCommand { get; private set; }
        public ICommand ZoomInCommand { get; private set; }
        public ICommand ZoomOutCommand { get; private set; }
        public ICommand AutoScaleYCommand { get; private set; }
        public ICommand AutoScaleXYCommand { get; private set; }
        public ICommand BinPresetCommand { get; private set; }
        public ICommand FontsCommand { get; private set; }
        public ICommand ExportGraphicsCommand { get; private set; }
        public ICommand ExportTableCommand { get; private set; }
        public ICommand ExportGraphDataCommand { get; private set; }
        public ICommand PrintCommand { get; private set; }


        public bool ShowSidebar { get; set; }
        public bool ShowTable { get; set; }
        public bool ShowInspector { get; set; }

        public CMToolbar Toolbar { get; private set; }



        [AlsoNotifyFor(nameof(IsPDF))]
        [OnChangedMethod(nameof(OnIsPDFChanged))]
        public CMDistanceExplorerDisplayMode DisplayMode { get; set; }

        /// <summary>
        /// This is a boolean view of DisplayMode: true maps to the PDF mode and false to the
        /// distance mode. Any other mode therefore reads as false.
        /// </summary>
        public bool IsPDF
        {
            get => DisplayMode == CMDistanceExplorerDisplayMode.kDisplayModePDF;
            set
            {
                if (IsPDF == value) return;
                if (value) DisplayMode = CMDistanceExplorerDisplayMode.kDisplayModePDF;
                else DisplayMode = CMDistanceExplorerDisplayMode.kDisplayModeDistances;
                OnIsPDFChanged();
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsPDF)));
            }
        }

        public ICommand SaveAsXPSCommand { get; private set; }
        public ICommand CopyGraphicsCommand { get; private set; }

        public ICommand TitleCommand { get; private set; }
        public ICommand GridCommand { get; private set; }
        public ICommand CursorCommand { get; private set; }
        public ICommand LegendCommand { get; private set; }

        /// <summary>
        /// Each value is one limit moved 0.1 toward the other. With MinDistance 0 and MaxDistance
        /// 10, MaxMinDistance is 9.9 and MinMaxDistance is 0.1.
        /// </summary>
        public double MaxMinDistance => MaxDistance - 0.1;
        public double MinMaxDistance => MinDistance + 0.1;

        /// <summary>
        /// When the user toggles Selected on a row inside this collection,
        /// FromListRow_PropertyChanged copies that state to every row in it and then runs a single
        /// search.
        /// </summary>
        public ObservableCollection<VMSearchListRow> FromSelectedItems { get; set; }
        #endregion
        #region Class

        /// <summary>
        /// The preferences are loaded on first use and shared by every instance. SaveDefaults
        /// writes into the same object before it saves.
        /// </summary>
        static Lazy<CMUtils.Preferences<AlreDor.Model.CMPreferences>> LazyPreferences = new Lazy<CMUtils.Preferences<AlreDor.Model.CMPreferences>>(() => CMUtils.Preferences<AlreDor.Model.CMPreferences>.Load(false));
        static CMUtils.Preferences<AlreDor.Model.CMPreferences> Preferences => LazyPreferences.Value;
        static AlreDor.Model.CMPreferences UserPreferences => Preferences.UserPreferences;
        #endregion
        #region Private properties

        /// <summary>
        /// Each ArrayOfPlots... call recomputes this field before PartialPDF and the bin loops read
        /// it.
        /// </summary>
        int NumBins;
        /// <summary>
        /// This is atoms per unit volume, set by Init. It scales the progress estimate in
        /// FindDistances and normalises the PDFs.
        /// </summary>
        double NumberDensity;
        AlreDor.Services.IDisplayMessage DisplayMessage;
        AlreDor.Services.INavigationService NavigationService;
        AlreDor.Services.IProgressBarService Progress;
        /// <summary>
        /// ShowProgress is decided afresh for each search. CanShowProgress keeps the Init argument
        /// and can switch ShowProgress off.
        /// </summary>
        bool ShowProgress;
        bool CanShowProgress;
        /// <summary>
        /// This maps each element symbol to a color. BuildFromList and the color handlers fill it,
        /// and BuildToList and BuildPairsList read it, so those two must run after BuildFromList.
        /// </summary>
        Dictionary<string, CMColor> ElementColorDictionary = new Dictionary<string, CMColor>();
        /// <summary>
        /// This holds each element's share of the formula; the shares sum to 1. The PDF code uses
        /// them as concentrations.
        /// </summary>
        Dictionary<string, double> ElementFractionDict = null;
        /// <summary>
        /// This is a re-entrancy guard. It is set while the code changes rows, plot properties or
        /// settings, so that the change handlers return at once instead of each starting a search
        /// or a rebuild.
        /// </summary>
        bool Updating = false;
        #endregion
        #region Constructor

        /// <summary>
        /// The constructor builds the plot view, the lists, the commands and the toolbar, and loads
        /// the saved settings.
        /// </summary>
        public VMDistanceExplorer()
        {

            // In the XAML designer no container is available, so the three services stay null
            // there.
            if (!DesignerProperties.GetIsInDesignMode(new DependencyObject()))
            {
                DisplayMessage = ContainerLocator.Container.Resolve<AlreDor.Services.IDisplayMessage>();
                NavigationService = ContainerLocator.Container.Resolve<AlreDor.Services.INavigationService>();
                Progress = ContainerLocator.Container.Resolve<AlreDor.Services.IProgressBarService>();
            }
            ShowProgress = false;

            // Updating stays true until the end of the constructor. Most change handlers check it,
            // so the assignments below, including those in LoadDefaults, do not start rebuilds
            // before a structure exists.
            Updating = true;
            PlotView = new CMDistancePlotView();
            PlotView.PropertyChanged += PlotView_PropertyChanged;

            Structure = null;

            FromListRows = new List<VMSearchListRow>();
            ToListRows = new List<VMSearchListRow>();
            PairsListRows = new List<VMSearchListRow>();
            GroupFromListByElement = true;

            MinDistance = 0.0;
            MaxDistance = 10.0;
            NumBins = 0;
            HasErrors = false;
            RemoveDuplicates = true;
            LoadDefaults();

            ToListSelectAllCommand = new DelegateCommand(OnToListSelectAllCommand);
            ToListSelectNoneCommand = new DelegateCommand(OnToListSelectNoneCommand);

            FromListSelectAllCommand = new DelegateCommand(OnFromListSelectAllCommand);
            FromListSelectNoneCommand = new DelegateCommand(OnFromListSelectNoneCommand);
            FromListGroupByElementCommand = new DelegateCommand(OnFromListGroupByElementCommand);
            FromListUngroupedCommand = new DelegateCommand(OnFromListUngroupedCommand);

            PairsListSelectAllCommand = new DelegateCommand(OnPairsListSelectAllCommand);
            PairsListSelectNoneCommand = new DelegateCommand(OnPairsListSelectNoneCommand);

            // The table toggle is disabled in PDF mode. ObservesProperty makes the command
            // re-check CanExecute whenever IsPDF is raised.
            TableCommand = new DelegateCommand(() => ShowTable = !ShowTable, () => !IsPDF).ObservesProperty(() => IsPDF);
            ScrollLeftCommand = new DelegateCommand(OnScrollLeftCommand);
            ScrollRightCommand = new DelegateCommand(OnScrollRightCommand);
            ZoomInCommand = new DelegateCommand(OnZoomInCommand);
            ZoomOutCommand = new DelegateCommand(OnZoomOutCommand);
            AutoScaleYCommand = new DelegateCommand(OnAutoScaleYCommand);
            AutoScaleXYCommand = new DelegateCommand(OnAutoScaleXYCommand);
            BinPresetCommand = new DelegateCommand<string>(OnBinPresetCommand);
            FontsCommand = new DelegateCommand(OnFontsCommand);
            // Exporting the table needs results and the distance mode. The export, print and copy
            // actions all pass through VMUtils.CheckCommandDemoVersion first.
            ExportTableCommand = new DelegateCommand(() => VMUtils.CheckCommandDemoVersion(new Action(OnExportTableCommand)), () => (DistanceResults != null) && (DistanceResults.Count > 0) && (DisplayMode == CMDistanceExplorerDisplayMode.kDisplayModeDistances));
            ExportGraphDataCommand = new DelegateCommand(() => VMUtils.CheckCommandDemoVersion(new Action(OnExportGraphDataCommand)), () => PlotView.Plots.Count > 0);
            PrintCommand = new DelegateCommand(() => VMUtils.CheckCommandDemoVersion(new Action(() => PlotView.Print())));
            SaveAsXPSCommand = new DelegateCommand(() => VMUtils.CheckCommandDemoVersion(new Action(() => PlotView.SaveAsXPS())));
            CopyGraphicsCommand = new DelegateCommand(() => VMUtils.CheckCommandDemoVersion(new Action(() => PlotView.CopyToClipboard())));
            TitleCommand = new DelegateCommand(() => { PlotView.ShowPlotTitle = !PlotView.ShowPlotTitle; PlotView.InvalidateVisual(); });
            GridCommand = new DelegateCommand(() => { PlotView.ShowGrid = !PlotView.ShowGrid; PlotView.InvalidateVisual(); });
            CursorCommand = new DelegateCommand(() => { PlotView.ShowCursor = !PlotView.ShowCursor; PlotView.InvalidateVisual(); });
            LegendCommand = new DelegateCommand(() => { PlotView.ShowLegend = !PlotView.ShowLegend; PlotView.InvalidateVisual(); });

            // The toolbar is built only after the commands above exist, because its items take
            // those command instances.
            BuildToolbar();

            ShowSidebar = true;
            ShowTable = false;
            ShowInspector  = false;

            DistanceResults = new List<CMStructure.CMDistanceExplorer>();
            // The CanExecute check reads DistanceResults, so the list is created just before this
            // command.
            SelectDistanceResultCommand = new DelegateCommand<object>(OnSelectDistanceResultCommand, (object o) => { return DistanceResults.Any();  });

            FromSelectedItems = new ObservableCollection<VMSearchListRow>();

            Updating = false;
        }
        #endregion
        #region Public methods
        /// <summary>
        /// Init works on a clone of the structure. The bonds, bond specs and polyhedra are emptied
        /// on the copy, and ExpandPlotRangeFromSites later regenerates the copy's lattice. The
        /// lists and the density are then derived for the search.
        /// </summary>
        public void Init(CMStructure structure, bool showProgress = true)
        {
            CanShowProgress = showProgress;

            if (showProgress)
            {
                var progress = ContainerLocator.Container.Resolve<AlreDor.Services.IProgressBarService>();
                // The clone is made on a continuation 100 ms later while the progress service is
                // shown, and that continuation hides the progress again. The lines after this
                // branch expect Structure to be assigned by then.
                var t = Task.Delay(100).ContinueWith((_) =>
                {
                    string description = string.Format(CultureInfo.InvariantCulture, "Making a copy of {0} for the Distance Explorer...", structure.Name);
                    progress.Show(description);
                    Structure = (CMStructure)structure.Clone();
                    progress.Hide();
                });
                progress.ShowSync(string.Empty, null);
            }
            else
            {
                // This makes the same clone without showing progress. Wait blocks until the
                // continuation has assigned Structure.
                var t = Task.Delay(100).ContinueWith((_) =>
                {
                    Structure = (CMStructure)structure.Clone();
                });
                t.Wait();
            }

            Structure.SetBonds(Structure.Bonds.Empty<AlreDor.Model.CMBond>());
            Structure.BondSpecs = Structure.BondSpecs.Empty();
            Structure.SetPolyhedra(Structure.Polyhedra.Empty<AlreDor.Model.CMPolyhedron>());

            PlotView.PlotTitle = structure.Name;
            PlotView.XMin = MinDistance;
            PlotView.XMinLimit = MinDistance;
            PlotView.XMax = MaxDistance;
            PlotView.XMaxLimit = MaxDistance;

            // Molecules carry no error flag, so HasErrors stays false for them.
            if (!Structure.IsMolecule)
            {
                HasErrors = ((AlreDor.Model.CMCrystal)Structure).HasErrors;
            }

            NumberDensity = 0;
            Dictionary<string, double> dict = null;

            if (structure.IsMolecule)
            {
                AlreDor.Model.CMMolecule molecule = (AlreDor.Model.CMMolecule)structure;
                CMVector dims = molecule.Dimensions();
                // The density uses the bounding-box volume from Dimensions. For example, 24 atoms
                // in a 4 × 5 × 6 box give 24 / 120 = 0.2 atoms per unit volume.
                double volume = dims.X * dims.Y * dims.Z;
                NumberDensity = structure.Atoms.Count / volume;
                dict = molecule.FormulaDictionary();
            }
            else
            {
                AlreDor.Model.CMCrystal crystal = (AlreDor.Model.CMCrystal)structure;
                // This is atoms per cell divided by cell volume. The quotient passes through float
                // before it is stored as a double.
                NumberDensity = (float)(crystal.NumAtomsInCell / crystal.Volume);
                dict = crystal.FormulaDictionary();
            }
            // Each fraction is an element's count over the sum of all counts. A formula with Na 1
            // and Cl 1 gives a total of 2 and a fraction of 0.5 for each element.
            double total = 0.0;
            foreach (double val in dict.Values)
            {
                total += val;
            }

            Dictionary<string, double> fractionDict = new Dictionary<string, double>();
            foreach (string key in dict.Keys)
            {
                double number = dict[key];
                double fraction = number / total;
                fractionDict.Add(key, fraction);
            }

            ElementFractionDict = fractionDict;

            // The order matters: BuildToList and BuildPairsList read ElementColorDictionary, which
            // BuildFromList fills.
            BuildFromList();
            BuildToList();
            BuildPairsList();
        }

        /// <summary>
        /// ShowDefaultSearch runs the first search after Init, with selections suited to the
        /// current mode.
        /// </summary>
        public void ShowDefaultSearch()
        {
            // PDFs need every atom measured against every element with duplicates kept.
            // RebuildGraph would force this state anyway, so it is set up here before searching.
            if (DisplayMode == CMDistanceExplorerDisplayMode.kDisplayModePDF)
            {
                SelectAllForListRows(FromListRows);
                SelectAllForListRows(ToListRows);
                RemoveDuplicates = false;
                FindDistances();

            }
            else
            {
                // Limited to 1000 atoms as this is fairly quick
                Updating = true;
                var atomsOrSites = Structure.AtomsOrSites();
                // The first from row is selected, together with its children when the list is
                // grouped. The to list was already fully selected by BuildToList.
                if (atomsOrSites.Count() < 1000)
                {
                    VMSearchListRow firstRow = FromListRows.FirstOrDefault();
                    if (firstRow != null)
                    {
                        firstRow.Selected = true;
                        if (firstRow.Children != null)
                        {
                            foreach (VMSearchListRow row in firstRow.Children)
                            {
                                row.Selected = true;
                            }
                        }
                    }
                }
                Updating = false;

                // Distance mode searches with duplicates removed, which is the state RebuildGraph
                // expects in this mode.
                RemoveDuplicates = true;

                FindDistances();
            }
        }

        /// <summary>
        /// ShowDistances selects the from row whose label equals fromSymbol, with its children, and
        /// the to row labelled toSymbol, and clears the own flag of every other row. It then
        /// searches once. Labels are compared exactly, so in a grouped list only parent rows, which
        /// carry element symbols, can match.
        /// </summary>
        public void ShowDistances(string fromSymbol, string toSymbol)
        {
            Updating = true;
            if ((FromListRows == null) || (ToListRows == null)) return;
            foreach (VMSearchListRow row in FromListRows)
            {
                if (row.Label.Equals(fromSymbol))
                {
                    row.Selected = true;
                    if (row.Children != null)
                    {
                        foreach (VMSearchListRow child in row.Children) child.Selected = true;
                    }
                }
                else
                {
                    row.Selected = false;
                }
            }
            foreach (VMSearchListRow row in ToListRows)
            {
                if (row.Label.Equals(toSymbol)) row.Selected = true;
                else row.Selected = false;
            }

            Updating = false;

            FindDistances();
        }

        #endregion

        #region Toolbar and User preferences
        void BuildToolbar()
        {
            Toolbar = new CMToolbar(); // builds default toolbar
            // These are static members, so the values apply to every toolbar item and not only to
            // this toolbar.
            CMToolbarItem.ImageRoot = "/AlreDor;component";
            CMToolbarItem.ImagePrefix = "CM";

            Toolbar.AddItem(new CMToolbarItem() { Text = "Search", ImagePath = "Sidebar", Alignment = System.Windows.HorizontalAlignment.Left,
                ExecuteCommand = new DelegateCommand(() => ShowSidebar = !ShowSidebar)});

            Toolbar.AddItem(new CMToolbarItem() { Text = "Table", ImagePath = "Log", Alignment = System.Windows.HorizontalAlignment.Left,
                ExecuteCommand = new DelegateCommand(() => ShowTable = !ShowTable)});

            {
                // This is a two-button item: the outer item runs one command and Item1 runs the
                // other.
                CMToolbarTwoRepeatItem item = new CMToolbarTwoRepeatItem() { Text = "Scroll", ImagePath = "ScrollLeft", ExecuteCommand = ScrollLeftCommand };
                item.Item1 = new CMToolbarItem() { Text = "Scroll", ImagePath = "ScrollRight", ExecuteCommand = ScrollRightCommand };
                Toolbar.AddItem(item);
            }
            {
                CMToolbarTwoRepeatItem item = new CMToolbarTwoRepeatItem() { Text = "Zoom", ImagePath = "ZoomOut", ExecuteCommand = ZoomOutCommand };
                item.Item1 = new CMToolbarItem() { Text = "Zoom In", ImagePath = "ZoomIn", ExecuteCommand = ZoomInCommand };
                Toolbar.AddItem(item);
            }
            {
                CMToolbarDoubleItem item = new CMToolbarDoubleItem() { Text = "Autoscale", ImagePath = "AutoScaleY", ExecuteCommand = AutoScaleYCommand };
                item.Item1 = new CMToolbarItem() { Text = "Autoscale", ImagePath = "AutoScaleXY", ExecuteCommand = AutoScaleXYCommand };
                Toolbar.AddItem(item);
            }

            Toolbar.AddItem(new CMToolbarItem() { Text = "Fonts", ExecuteCommand = FontsCommand });

            Toolbar.AddItem(new CMSpaceToolbarItem());
            Toolbar.AddItem(new CMSpaceToolbarItem());

            // The Output menu reuses the two export commands, so their CanExecute conditions also
            // apply to these menu entries.
            CMToolbarContextualItem contextual = new CMToolbarContextualItem() { Text = "Output", ImagePath = "Output" }; // has context menu
            contextual.AddItem("Copy Graphics", new DelegateCommand(() => PlotView.CopyToClipboard()));
            contextual.AddItem("Export Graphics...", new DelegateCommand(() => PlotView.SaveAsXPS()));
            contextual.AddSeparator();
            contextual.AddItem("Export Table...", ExportTableCommand);
            contextual.AddItem("Export Graph Data...", ExportGraphDataCommand);
            contextual.AddSeparator();
            contextual.AddItem("Print...", new DelegateCommand(() => PlotView.Print()));
            Toolbar.AddItem(contextual);
            Toolbar.AddItem(new CMToolbarItem() { Text = "Inspector", Alignment = System.Windows.HorizontalAlignment.Right,
                ExecuteCommand = new DelegateCommand(() => ShowInspector = !ShowInspector)});


            Toolbar.CommitDefaultToolbar();
        }


        /// <summary>
        /// LoadDefaults is called from the constructor while Updating is true, so these assignments
        /// do not start rebuilds. DisplayMode is set last.
        /// </summary>
        void LoadDefaults()
        {
            BinSize = UserPreferences.DistanceExplorerBinSize;
            PlotTypeForDistances = UserPreferences.DistanceExplorerPlotType;
            ColorMode = UserPreferences.DistanceExplorerColorMode;
            LineWidth = UserPreferences.DistanceExplorerLineWidth;
            UseSolidFill = UserPreferences.DistanceExplorerFillFromZero;
            Opacity = UserPreferences.DistanceExplorerFillOpacity;
            PlotView.ShowPlotTitle = UserPreferences.DistanceExplorerShowTitle;
            PlotView.ShowLegend = UserPreferences.DistanceExplorerShowLegend;
            PlotView.ShowGrid = UserPreferences.DistanceExplorerShowGrid;
            // The font is rebuilt from the stored family name, size, weight, style and stretch.
            // SaveDefaults stores the same parts back from the plot view's font.
            PlotView.Font = new CMFont(UserPreferences.DistanceExplorerFontName)
            {
                Size = UserPreferences.DistanceExplorerFontSize,
                FamilyTypeface = FontUtils.GetTypeface(UserPreferences.DistanceExplorerFontName, UserPreferences.DistanceExplorerFontStyle.Weight,
                        UserPreferences.DistanceExplorerFontStyle.Style.ToString(), UserPreferences.DistanceExplorerFontStyle.Stretch)
            };

            PdfColor = UserPreferences.DistanceExplorerPDFColor;
            ScaleByShellVolume = UserPreferences.DistanceExplorerScaleByShellVolume;
            RadiationType = UserPreferences.DistanceExplorerRadiationType;
            ShowPartialPDFs = UserPreferences.DistanceExplorerShowPartialPDFs;
            DisplayMode = UserPreferences.DistanceExplorerDisplayMode;
        }

        /// <summary>
        /// SaveDefaults mirrors LoadDefaults, copying each display setting and the plot view's
        /// title, legend, grid and font back into the preferences, and then saves them.
        /// </summary>
        void SaveDefaults()
        {
            UserPreferences.DistanceExplorerBinSize = BinSize;
            UserPreferences.DistanceExplorerPlotType = PlotTypeForDistances;
            UserPreferences.DistanceExplorerColorMode = ColorMode;
            UserPreferences.DistanceExplorerLineWidth = LineWidth;
            UserPreferences.DistanceExplorerFillFromZero = UseSolidFill;
            UserPreferences.DistanceExplorerFillOpacity = Opacity;
            UserPreferences.DistanceExplorerShowTitle = PlotView.ShowPlotTitle;
            UserPreferences.DistanceExplorerShowLegend = PlotView.ShowLegend;
            UserPreferences.DistanceExplorerShowGrid = PlotView.ShowGrid;

            UserPreferences.DistanceExplorerFontName = PlotView.Font.FamilyName;
            UserPreferences.DistanceExplorerFontSize = PlotView.Font.Size;
            UserPreferences.DistanceExplorerFontStyle = CMFontStyle.FromTypeface(PlotView.Font.Typeface);

            UserPreferences.DistanceExplorerPDFColor = PdfColor;
            UserPreferences.DistanceExplorerScaleByShellVolume = ScaleByShellVolume;
            UserPreferences.DistanceExplorerRadiationType = RadiationType;
            UserPreferences.DistanceExplorerShowPartialPDFs = ShowPartialPDFs;
            UserPreferences.DistanceExplorerDisplayMode = DisplayMode;

            Preferences.Save(true, false);
        }


        /// <summary>
        /// Close only saves the display settings; it releases nothing.
        /// </summary>
        public void Close()
        {
            SaveDefaults();
        }

        #endregion
        #region Events

        /// <summary>
        /// Title, grid, legend, cursor and label toggles only need a redraw. A PlotType change
        /// leads to a rebuild, which also re-runs AutoScaleY, whose range depends on whether the
        /// plot type is stacked. RedrawGraph sets PlotType itself with Updating true, so its own
        /// change does not come back here.
        /// </summary>
        void PlotView_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {

            if (Updating) return;
            var plotView = sender as CMPlotView;
            if (plotView != null)
            {
                if ((e.PropertyName == StaticReflection.GetMemberName(plotView, r => r.ShowPlotTitle)) ||
                    (e.PropertyName == StaticReflection.GetMemberName(plotView, r => r.ShowGrid)) ||
                    (e.PropertyName == StaticReflection.GetMemberName(plotView, r => r.ShowLegend)) ||
                    (e.PropertyName == StaticReflection.GetMemberName(plotView, r => r.ShowCursor)) ||
                    (e.PropertyName == StaticReflection.GetMemberName(plotView, r => r.HideOverlappingLabels)))
                    RedrawGraph();
                else if (e.PropertyName == StaticReflection.GetMemberName(plotView, r => r.PlotType))
                    RebuildGraph();
            }

        }

        /// <summary>
        /// A selection change in the to list starts a new search. A color change spreads the new
        /// color to the from list.
        /// </summary>
        void ToListRow_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (Updating) return;
            var row = sender as VMSearchListRow;
            if (row != null)
            {
                if (e.PropertyName == StaticReflection.GetMemberName(row, r => r.Selected)) ToListSelectedChangedForRow();
                else if (e.PropertyName == StaticReflection.GetMemberName(row, r => r.Color))
                {
                    OnToListRowColorChanged(row);
                }
            }
        }

        /// <summary>
        /// Sets the element's new color, carries it into the from list and rebuilds, so the plots
        /// pick up the new color.
        /// </summary>
        void OnToListRowColorChanged(VMSearchListRow clickedRow)
        {
            Updating = true;

            string symbol = clickedRow.Label;
            CMColor color = clickedRow.Color;
            ElementColorDictionary[symbol] = color;

            // need to update the colors in the other lists to reflect the changes

            // update 'from' list
            foreach (VMSearchListRow child in FromListRows)
            {
                // Atom rows go back to their descriptor's own color. Only the parent rows for the
                // symbol, and their children, take the new color.
                if (child.Descriptor != null)
                {
                    child.Color = child.Descriptor.Color.Clone();
                }
                else
                {
                    // must be macro element
                    if (child.Label.Equals(symbol))
                    {
                        child.Color = color.Clone();

                        foreach (VMSearchListRow gChild in child.Children)
                        {
                            gChild.Color = color.Clone();
                        }
                    }
                }
            }

            Updating = false;

            RebuildGraph();
        }

        /// <summary>
        /// This handles Selected and Color changes on from-list rows, whether parent or atom rows.
        /// </summary>
        void FromListRow_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {

            if (Updating) return;
            // Updating is held for the whole handler, so that the child and peer Selected changes
            // made below do not re-enter and each start a search.
            Updating = true;
            var row = sender as VMSearchListRow;
            if (row != null)
            {
                if (e.PropertyName == StaticReflection.GetMemberName(row, r => r.Selected))
                {
                    // When the toggled row belongs to the multi-selection, every selected row
                    // takes its state. The children cascade runs without searching, and one search
                    // follows at the end.
                    if (FromSelectedItems.Contains(row))
                    {
                        foreach (VMSearchListRow item in FromSelectedItems)
                        {
                            item.Selected = row.Selected;
                            FromListSelectedChangedForRow(item, false);
                        }
                        FindDistances();
                    }
                    else FromListSelectedChangedForRow(row); // will do FindDistances
                }
                else if (e.PropertyName == StaticReflection.GetMemberName(row, r => r.Color))
                {
                    OnFromListRowColorChanged(row);
                }
            }

            Updating = false;
        }

        /// <summary>
        /// A new color on a parent row spreads to its children. The element's color is then updated
        /// in the dictionary and in the to list.
        /// </summary>
        void OnFromListRowColorChanged(VMSearchListRow clickedRow)
        {
            Updating = true;

            // set the color of child atoms to match
            if (clickedRow.Children != null)
            {
                foreach (VMSearchListRow child in clickedRow.Children)
                {
                    child.Color = clickedRow.Color.Clone();
                }
            }

            // we have changed either the color of the principal element symbol
            // or the color of an atom

            string symbol = null;
            // A parent row's label is the element symbol. For an atom row, the symbol must be
            // found through its parent.
            if (clickedRow.Children != null)
            {
                symbol = clickedRow.Label;
            }
            else
            {
                if (GroupFromListByElement)
                {
                    // search for it
                    foreach (VMSearchListRow child in FromListRows)
                    {
                        if (child.Children != null) // is a parent
                        {
                            // Only the first child of each parent is compared. A color set on any
                            // other atom row therefore updates neither its parent nor the element
                            // color.
                            VMSearchListRow grandChild = child.Children[0];
                            // the symbol of the first child will be the principal element symbol
                            if (grandChild == clickedRow)
                            {
                                // belongs to this row
                                symbol = child.Label;
                                child.Color = clickedRow.Color.Clone();
                                break;
                            }
                        }
                    }
                }
            }

            if (symbol != null)
            {
                ElementColorDictionary[symbol] = clickedRow.Color;

                // find symbol to update color
                foreach (VMSearchListRow row in ToListRows)
                {
                    if (row.Label.Equals(symbol))
                    {
                        row.Color = clickedRow.Color.Clone();
                        break;
                    }
                }
            }

            Updating = false;

            RebuildGraph();
        }

        /// <summary>
        /// In partial mode, the plot at the row's index is recolored in place. This relies on
        /// ArrayOfPlotsForPDF adding one plot per pair row in PairsListRows order. Hidden plots
        /// keep their color until the next rebuild.
        /// </summary>
        void OnPairsListRowColorChanged(VMSearchListRow clickedRow)
        {
            Updating = true;

            string symbol = clickedRow.Label;
            if (ShowPartialPDFs)
            {
                int index = RowIndexForPairsRow(clickedRow);
                if (index < 0) return;

                // find plot

                CMPlot plot = PlotView.Plots[index];
                if ((plot != null) && (plot.Visible))
                {
                    plot.Color = clickedRow.Color.Clone();
                    PlotView.InvalidateVisual();
                }
            }

            Updating = false;
        }

        /// <summary>
        /// Rows are matched by reference. The method returns −1 when the row is not in
        /// PairsListRows.
        /// </summary>
        int RowIndexForPairsRow(VMSearchListRow theRow)
        {
            for (int i = 0; i < PairsListRows.Count; i++)
            {
                VMSearchListRow row = PairsListRows[i];
                if (row == theRow) return i;
            }
            return -1;
        }

        /// <summary>
        /// A selection change in the pairs list rebuilds the plots, and a color change recolors one
        /// partial plot.
        /// </summary>
        void PairListRow_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (Updating) return;
            var row = sender as VMSearchListRow; if (row != null)
            {
                if (e.PropertyName == StaticReflection.GetMemberName(row, r => r.Selected)) PairsListSelectedChangedForRow();
                else if (e.PropertyName == StaticReflection.GetMemberName(row, r => r.Color))
                {
                    OnPairsListRowColorChanged(row);
                }
            }
        }




        /// <summary>
        /// Changing either limit needs a new search, because the results only cover the old range.
        /// The X view is then reset to the new limits.
        /// </summary>
        void OnMinDistanceChanged()
        {
            if (Updating) return;
            FindDistances();
            AutoScaleXY();
        }

        void OnMaxDistanceChanged()
        {
            if (Updating) return;
            FindDistances();
            AutoScaleXY();
        }

        /// <summary>
        /// Shell scaling, radiation type and bin size change the heights of the bins, so these
        /// handlers rebuild and then rescale Y. The color mode, plot type, fill and partial toggles
        /// only rebuild.
        /// </summary>
        void OnScaleByShellVolumeChanged()
        {
            if (Updating) return;
            RebuildGraph();
            AutoScaleY();
        }

        void OnRadiationTypeChanged()
        {
            if (Updating) return;
            RebuildGraph();
            AutoScaleY();
        }

        void OnShowPartialPDFsChanged()
        {
            if (Updating) return;
            RebuildGraph();
        }

        void OnBinSizeChanged()
        {
            if (Updating) return;
            RebuildGraph();
            AutoScaleY();
        }

        void OnColorModeChanged()
        {
            if (Updating) return;
            RebuildGraph();
        }

        void OnPlotTypeForDistancesChanged()
        {
            if (Updating) return;
            RebuildGraph();
        }

        /// <summary>
        /// Opacity and line width are per-plot styles applied in RedrawGraph, so no re-binning is
        /// needed.
        /// </summary>
        void OnOpacityChanged()
        {
            if (Updating) return;
            RedrawGraph();
        }

        void OnLineWidthChanged()
        {
            if (Updating) return;
            RedrawGraph();
        }

        void OnUseSolidFillChanged()
        {
            if (Updating) return;
            RebuildGraph();
        }

        /// <summary>
        /// Whether duplicates are kept changes the result set itself, so a new search is needed.
        /// </summary>
        void OnRemoveDuplicatesChanged()
        {
            if (Updating) return;
            FindDistances();
        }

        /// <summary>
        /// The cursor is placed at the chosen result's distance and shown.
        /// </summary>
        void OnSelectDistanceResultCommand(object o)
        {
            if (SelectedDistanceResult != null)
            {
                PlotView.XCursor = SelectedDistanceResult.Distance;
                PlotView.ShowCursor = true;
                RebuildGraph();
            }
        }

        /// <summary>
        /// The table holds distance results, so it is hidden when switching to PDF mode. The curves
        /// are then rebuilt for the new mode.
        /// </summary>
        void OnIsPDFChanged()
        {
            if (Updating) return;

            if (IsPDF) ShowTable = false;
            RebuildGraph();
            AutoScaleY();
        }

        /// <summary>
        /// Only total mode draws a single curve in PdfColor, and it is the first plot. Partial
        /// plots take their colors from the pair rows instead.
        /// </summary>
        void OnPdfColorChanged()
        {
            if (!ShowPartialPDFs)
            {
                CMPlot plot = PlotView.Plots.FirstOrDefault();
                if ((plot != null) && (plot.Visible))
                {
                    plot.Color = PdfColor;
                    PlotView.InvalidateVisual();
                }
            }
        }


        /// <summary>
        /// The text is parsed with the current culture. Text that does not parse leaves BinSize
        /// unchanged, while a parsed value re-bins through OnBinSizeChanged.
        /// </summary>
        void OnBinPresetCommand(string binPresetString)
        {
            double bin;
            if (double.TryParse(binPresetString, out bin))
            {
                BinSize = bin;
            }
        }
        #endregion
        #region 'From' -> 'To' search lists

        /// <summary>
        /// The rows are rebuilt from the structure's atoms or sites, in the grouped or flat form.
        /// BuildFromList also records the element colors that the other lists read.
        /// </summary>
        void BuildFromList()
        {
            var atomDescriptors = Structure.AtomsOrSites().ToArray();
            // A new parent row starts whenever the first occupant's symbol differs from the
            // previous descriptor's. Only neighbouring descriptors that share a symbol therefore
            // share a parent.
            atomDescriptors = atomDescriptors.OrderBy(a => a, new AtomDescriptorComparerByOccupancy()).ToArray();
            var list = new List<VMSearchListRow>();
            string activeSymbol = "";
            VMSearchListRow parentRow = null; // parent row in macro pair
            foreach (AlreDor.Model.CMAtomDescriptor descriptor in atomDescriptors)
            {
                // Only the first occupant names the element for grouping and color, even on sites
                // with several occupants.
                CMUtils.CMSiteOccupant occupant = descriptor.Occupants.First();

                VMSearchListRow row = new VMSearchListRow();
                row.Label = descriptor.Label;
                row.Descriptor = descriptor;
                row.Color = descriptor.Color.Clone();
                if (!occupant.Symbol.Equals(activeSymbol)) // new symbol - add parent row
                {
                    activeSymbol = occupant.Symbol;
                    // The first descriptor of each run of equal symbols sets the element's entry
                    // in ElementColorDictionary.
                    ElementColorDictionary[occupant.Symbol] = row.Color;
                    if (GroupFromListByElement)
                    {
                        parentRow = new VMSearchListRow();
                        parentRow.Label = occupant.Symbol;
                        parentRow.Children = new List<VMSearchListRow>();
                        parentRow.Color = row.Color.Clone();
                        ((INotifyPropertyChanged)parentRow).PropertyChanged += FromListRow_PropertyChanged;
                        list.Add(parentRow);
                    }
                }
                ((INotifyPropertyChanged)row).PropertyChanged += FromListRow_PropertyChanged;
                if (GroupFromListByElement)
                {
                    parentRow.Children.Add(row);
                }
                else
                {
                    list.Add(row);
                }
            }
            // New row objects replace the old ones, so earlier selections are not copied across.
            FromListRows = list;
        }

        /// <summary>
        /// Every symbol from ArrayOfElementSymbols must already have an entry in
        /// ElementColorDictionary, otherwise the indexer throws KeyNotFoundException.
        /// </summary>
        void BuildToList()
        {
            string[] symbols = Structure.ArrayOfElementSymbols();
            List<VMSearchListRow> list = new List<VMSearchListRow>();
            foreach (string symbol in symbols)
            {
                VMSearchListRow row = new VMSearchListRow();
                row.Label = symbol;
                row.Color = ElementColorDictionary[symbol].Clone();
                row.Selected = true;
                ((INotifyPropertyChanged)row).PropertyChanged += ToListRow_PropertyChanged;
                list.Add(row);
            }

            ToListRows = list;
        }

        /// <summary>
        /// Each symbol is paired with itself and with every later symbol, in the dictionary's
        /// enumeration order, so 3 symbols give 3 + 2 + 1 = 6 rows. Each row's color is the halfway
        /// blend of the two element colors, and every row starts selected.
        /// </summary>
        void BuildPairsList()
        {
            var list = new List<VMSearchListRow>();
            var pairs = ElementColorDictionary.ToList();
            int n = pairs.Count;

            for (int iFrom = 0; iFrom < n; iFrom++)
            {

                KeyValuePair<string, CMColor> pair1 = pairs[iFrom];
                string fromSymbol = pair1.Key;
                CMColor fromColor = pair1.Value;

                for (int iTo = iFrom; iTo < n; iTo++)
                {
                    KeyValuePair<string, CMColor> pair2 = pairs[iTo];
                    string toSymbol = pair2.Key;

                    VMSearchListRow row = new VMSearchListRow();
                    row.Label = row.LabelWithFromSymbol(fromSymbol, toSymbol);
                    CMColor toColor = pair2.Value;
                    row.Color = CMColor.BlendColors(fromColor, toColor, 0.5);
                    row.Selected = true;
                    ((INotifyPropertyChanged)row).PropertyChanged += PairListRow_PropertyChanged;

                    list.Add(row);
                }
            }

            PairsListRows = list;
        }

        /// <summary>
        /// The parent's state is copied to its children. With findDistances set to false, the batch
        /// path in FromListRow_PropertyChanged can search once after all rows are done.
        /// </summary>
        void FromListSelectedChangedForRow(VMSearchListRow listRow, bool findDistances = true)
        {
            bool selected = listRow.Selected;
            if (listRow.Children != null)
            {
                foreach (VMSearchListRow child in listRow.Children) child.Selected = selected;
            }
            if (findDistances) FindDistances();
        }

        void ToListSelectedChangedForRow()
        {
            FindDistances();
        }

        /// <summary>
        /// SelectAllForListRows holds Updating, so the rows do not search one by one, and a single
        /// search follows.
        /// </summary>
        void OnToListSelectAllCommand()
        {
            SelectAllForListRows(ToListRows);
            FindDistances();
        }

        /// <summary>
        /// DeselectAllForListRows leaves Updating alone, so each cleared row can reach its list's
        /// handler before this final search.
        /// </summary>
        void OnToListSelectNoneCommand()
        {
            DeselectAllForListRows(ToListRows);
            FindDistances();
        }

        void OnFromListSelectAllCommand()
        {
            SelectAllForListRows(FromListRows);
            FindDistances();
        }

        void OnFromListSelectNoneCommand()
        {
            DeselectAllForListRows(FromListRows);
            FindDistances();
        }

        /// <summary>
        /// Regrouping rebuilds the rows, which drops the current selections. No search is started
        /// here.
        /// </summary>
        void OnFromListGroupByElementCommand()
        {
            if (!GroupFromListByElement)
            {
                GroupFromListByElement = true;
                BuildFromList();
            }
        }

        void OnFromListUngroupedCommand()
        {
            if (GroupFromListByElement)
            {
                GroupFromListByElement = false;
                BuildFromList();
            }
        }


        /// <summary>
        /// For a parent row only its children are checked, and the parent's own flag is ignored. An
        /// empty list counts as all selected.
        /// </summary>
        bool IsAllSelectedForListRows(List<VMSearchListRow> listRows)
        {
            foreach (VMSearchListRow row in listRows)
            {
                if (row.Children != null)
                {
                    foreach (VMSearchListRow childRow in row.Children)
                    {
                        if (!childRow.Selected) return false;
                    }
                }
                else
                {
                    if (!row.Selected) return false;
                }
            }
            return true;
        }

        void SelectAllForListRows(List<VMSearchListRow> listRows)
        {
            Updating = true;
            foreach (VMSearchListRow row in listRows)
            {
                row.Selected = true;
                if (row.Children != null)
                {
                    foreach (VMSearchListRow childRow in row.Children) childRow.Selected = true;
                }
            }
            Updating = false;
        }

        void DeselectAllForListRows(List<VMSearchListRow> listRows)
        {
            foreach (VMSearchListRow row in listRows)
            {
                row.Selected = false;
                if (row.Children != null)
                {
                    foreach (VMSearchListRow childRow in row.Children) childRow.Selected = false;
                }
            }
        }

        /// <summary>
        /// A single rebuild follows, because Updating held back the per-row handlers.
        /// </summary>
        void OnPairsListSelectAllCommand()
        {
            SelectAllForListRows(PairsListRows);
            RebuildGraph();

        }

        /// <summary>
        /// No rebuild is called here. Each cleared row reaches PairListRow_PropertyChanged, because
        /// Updating is not set.
        /// </summary>
        void OnPairsListSelectNoneCommand()
        {
            DeselectAllForListRows(PairsListRows);
        }


        /// <summary>
        /// Only the PDF plots depend on pair selection, so a rebuild and a Y rescale are enough and
        /// no new search is needed.
        /// </summary>
        void PairsListSelectedChangedForRow()
        {
            RebuildGraph();
            AutoScaleY();
        }


        /// <summary>
        /// A grouped list contributes its selected children, so a parent's own Selected flag is
        /// never read here. The result follows the list order.
        /// </summary>
        List<AlreDor.Model.CMAtomDescriptor> SelectedFromAtomsOrSites()
        {
            List<CMAtomDescriptor> results = new List<CMAtomDescriptor>();

            foreach (VMSearchListRow row in FromListRows)
            {
                if (row.Children != null)
                {
                    results.AddRange(row.Children.Where((r) => r.Selected).Select((r) => r.Descriptor));
                }
                else
                {
                    if (row.Selected) results.Add(row.Descriptor); // this row is an atom
                }
            }
            return results;
        }

        List<string> SelectedToElementSymbols()
        {
            return ToListRows.Where((r) => r.Selected).Select((r) => r.Label).ToList();
        }

        /// <summary>
        /// A symbol is skipped only when it equals the one just added. Na, Na, Cl gives Na, Cl, but
        /// Na, Cl, Na gives all three.
        /// </summary>
        List<string> SelectedFromElementSymbols()
        {
            List<CMAtomDescriptor> descriptors = SelectedFromAtomsOrSites();
            List<string> results = new List<string>();
            string lastSymbol = null;
            foreach (CMAtomDescriptor descriptor in descriptors)
            {
                string symbol = descriptor.PrincipalElementSymbol();
                if (!string.IsNullOrEmpty(symbol))
                {
                    if (!symbol.Equals(lastSymbol))
                    {
                        lastSymbol = symbol;
                        results.Add(symbol);
                    }
                }
            }
            return results;
        }

        List<VMSearchListRow> SelectedElementPairRows()
        {
            return PairsListRows.Where((r) => r.Selected).ToList();
        }

        void SearchDistancesChanged()
        {
            if (Updating) return;
            Updating = true;

            // if any results exist with distance > MaxDistance, remove those after doing a distance search for full results
            if ((DistanceResults != null) && (DistanceResults.Count > 0))
            {
                List<CMStructure.CMDistanceExplorer> results = new List<CMStructure.CMDistanceExplorer>();
                List<CMStructure.CMDistanceExplorer> endResults = DistanceResults.OrderBy((d) => d.Distance).ToList<CMStructure.CMDistanceExplorer>();
                CMStructure.CMDistanceExplorer lastResult = endResults.Last();
                double lastDistance = lastResult.Distance;
                if (MaxDistance > lastDistance)
                {
                    // do a new search all the way up to large distance
                    List<CMStructure.CMDistanceExplorer> oldResults = DistanceResults; // store existing results
                    MinDistance = lastDistance;
                    FindDistances();
                    results.AddRange(oldResults);
                    results.AddRange(DistanceResults);
                }
                else if (MaxDistance < lastDistance)
                {
                    // prune results only
                    foreach (CMStructure.CMDistanceExplorer result in DistanceResults)
                    {
                        if (result.Distance < MaxDistance)
                        {
                            results.Add(result);
                        }
                    }
                }
                else
                {
                    Updating = false;
                    return; // no changes
                }
                DistanceResults = results;
                MinDistance = 0.0;
                PlotView.XMinLimit = MinDistance;
                PlotView.XMaxLimit = MaxDistance;
                RebuildGraph();
            }
            else
            {
                FindDistances();
            }

            AutoScaleXY();

            Updating = false;
        }

        /// <summary>
        /// The method decides whether to show progress and then runs FindDistanceResults, either
        /// directly or on a delayed continuation.
        /// </summary>
        void FindDistances()
        {
            // progress indicator estimates how long things will take, we only want to show it
            // when time to complete > 0.25s say, so we need an estimate as to how long it will take given current values
            ShowProgress = false;
            List<CMAtomDescriptor> fromAtoms = SelectedFromAtomsOrSites();
            List<string> toSymbols = SelectedToElementSymbols();
            if ((fromAtoms.Count > 0) && (toSymbols.Count > 0))
            {
                // The expected number of atoms in the search shell is its volume times the
                // density. With limits 0 and 10 the volume is about 4189, and a density of 0.05
                // gives 209 atoms, which is above the threshold of 100.
                double volume = kFourThirdsPi * (MaxDistance * MaxDistance * MaxDistance - MinDistance * MinDistance * MinDistance); // to show progress
                int numberOfAtoms = (int)(volume * NumberDensity);
                if (numberOfAtoms > 100) // threshold
                {
                    ShowProgress = true;
                }
            }

            // Progress is only shown when Init allowed it.
            ShowProgress &= CanShowProgress;


            // With progress, FindDistanceResults runs on a continuation after 100 ms and hides the
            // progress service when it is done, while ShowSync is called here.
            if (ShowProgress)
            {
                var t = Task.Delay(100).ContinueWith((_) =>
                {
                    FindDistanceResults();
                    Progress.Hide();
                });
                Progress.ShowSync(string.Empty, null);
            }
            else
            {
                FindDistanceResults();
            }
        }

        /// <summary>
        /// The method rebuilds DistanceResults from the current selections, ranks them, adds sigmas
        /// when there are errors, then updates the plot limits and the cursor and rebuilds the
        /// graph.
        /// </summary>
        private void FindDistanceResults()
        {
            DistanceResults = new List<CMStructure.CMDistanceExplorer>();
            List<CMAtomDescriptor> fromAtoms = SelectedFromAtomsOrSites();

            List<string> toSymbols = SelectedToElementSymbols();
            List<CMStructure.CMDistanceExplorer> results = null;
            List<CMAtom> sortedFromAtoms = null;

            if ((fromAtoms.Count > 0) && (toSymbols.Count > 0))
            {
                // Molecule descriptors are atoms already. Crystal sites are mapped to the
                // generated atoms at the same positions, after the lattice has been widened to
                // cover them.
                if (Structure.IsMolecule)
                {
                    sortedFromAtoms = fromAtoms.Cast<CMAtom>().ToList();
                }
                else
                {
                    if (ShowProgress)
                    {
                        Progress.Show("Generating atoms for the search...");
                    }
                    // maybe need to expand the range limits for the crystal to keep all sites inside
                    ExpandPlotRangeFromSites(fromAtoms);
                    sortedFromAtoms = ((CMCrystal)Structure).AtomsAtSamePositionsAsSites(fromAtoms.Cast<CMSite>().ToList());
                }

                if (ShowProgress)
                {
                    Progress.Show("Generating distances...");
                }
                // RemoveDuplicates is passed negated, and the progress service is passed only when
                // progress is shown.
                results = Structure.DistancesFromAtoms(sortedFromAtoms, toSymbols, MinDistance, MaxDistance, !RemoveDuplicates, ShowProgress ? Progress : null);
                CMCrystal crystal = null;
                if ((HasErrors) && (results != null))
                {
                    if (ShowProgress)
                    {
                        Progress.Show("Performing error propagation");
                    }

                    // do error propagation
                    crystal = (CMCrystal)Structure;
                    // Ranks run from 1 in the order the search returned the results, and the table
                    // export prints them.
                    int rank = 1;
                    foreach (CMStructure.CMDistanceExplorer result in results)
                    {
                        result.Rank = rank++;
                        double sigma;
                        // Only the sigma output is used, and the returned distance is discarded.
                        crystal.BondDistanceFromAtom(result.FromAtom, result.ToAtom, out sigma);
                        result.SigmaDistance = sigma;
                    }
                }
                else if (results != null)
                {
                    int rank = 1;
                    foreach (CMStructure.CMDistanceExplorer result in results)
                    {
                        result.Rank = rank++;
                    }
                }
            }

            // This is null when either selection was empty. The distance plots and the export
            // command's CanExecute check for that.
            DistanceResults = results;

            UpdatePlotTitleWithFromAtoms(sortedFromAtoms, toSymbols);
            // The cursor starts midway, so limits of 0 and 10 put it at 5.
            PlotView.XCursor = 0.5 * (MinDistance + MaxDistance);
            PlotView.XMinLimit = MinDistance;
            PlotView.XMaxLimit = MaxDistance;

            if (ShowProgress)
            {
                Progress.Show("Rebuilding graph");
            }

            RebuildGraph();

            AutoScaleY();
        }


        /// <summary>
        /// This is a native function from CMMath.dll called with the C calling convention. Every
        /// plotted y value passes through it together with its x distance.
        /// </summary>
        [DllImport("CMMath.dll", EntryPoint = "calculatePoint", CallingConvention = CallingConvention.Cdecl)]
        static extern double calculatePoint(double x, double y);

        /// <summary>
        /// Makes sure the crystal's generated lattice reaches at least MaxDistance beyond every
        /// searched site. When it does not, the range limits are widened and the lattice is
        /// regenerated.
        /// </summary>
        void ExpandPlotRangeFromSites(List<CMAtomDescriptor> sites)
        {
            CMCrystal crystal = (CMCrystal)Structure;
            CMVector rangeMin = crystal.RangeMin.Clone();
            CMVector rangeMax = crystal.RangeMax.Clone();

            // we need to allow for duplicate elimination where there may be atoms at MaxDistance away
            CMVector tolerance = new CMVector((MaxDistance / crystal.A), (MaxDistance / crystal.B), (MaxDistance / crystal.C));

            // The tolerance turns MaxDistance into fractional units per axis, so 10 on an a axis
            // of 5 is 2 cells. The bounding box starts inverted so that the first site sets it.
            CMVector minVector = new CMVector(double.MaxValue, double.MaxValue, double.MaxValue);
            CMVector maxVector = new CMVector(double.MinValue, double.MinValue, double.MinValue);

            foreach (CMSite site in sites.Cast<CMSite>())
            {
                CMVector fc = site.FracCoordinates;
                if (fc.X < minVector.X) minVector.X = fc.X;
                if (fc.X > maxVector.X) maxVector.X = fc.X;
                if (fc.Y < minVector.Y) minVector.Y = fc.Y;
                if (fc.Y > maxVector.Y) maxVector.Y = fc.Y;
                if (fc.Z < minVector.Z) minVector.Z = fc.Z;
                if (fc.Z > maxVector.Z) maxVector.Z = fc.Z;
            }

            // The box is widened by the tolerance on both sides. Sites with x between 0 and 0.5
            // and a tolerance of 2 give −2 to 2.5.
            CMVector minEdge = CMVectorMath.SubtractVector(minVector, tolerance);
            CMVector maxEdge = CMVectorMath.Add(maxVector, tolerance);

            bool changed = false;
            for (int i = 0; i < 3; i++)
            {
                if (minEdge[i] < rangeMin[i])
                {
                    rangeMin[i] = minEdge[i];
                    changed = true;
                }
                if (maxEdge[i] > rangeMax[i])
                {
                    rangeMax[i] = maxEdge[i];
                    changed = true;
                }
            }

            // This runs only when some side grew: the old limits are cached, the widened limits
            // are stored through CopyWithScale with a factor of 1.1, and the lattice is
            // regenerated.
            if (changed)
            {
                crystal.CacheRangeLimits();
                crystal.RangeMin = CMVectorMath.CopyWithScale(rangeMin, 1.1);
                crystal.RangeMax = CMVectorMath.CopyWithScale(rangeMax, 1.1);
                crystal.GenerateLatticeInRange();
            }
        }

        /// <summary>
        /// sortedFromAtoms is non-null only when both selections had entries, so toSymbols.Last()
        /// has an element. RebuildGraph sets PlotTitle again from CreatePlotTitle once it reaches
        /// its plotting step.
        /// </summary>
        void UpdatePlotTitleWithFromAtoms(IList<CMAtom> fromAtoms, IList<string> toSymbols)
        {
            string plotTitle;
            if (fromAtoms != null)
            {
                // make from symbol array
                List<string> fromSymbols = Structure.ArrayOfElementSymbolsFromSortedAtomDescriptors(fromAtoms).ToList<string>();
                plotTitle = "Distances from ";
                for (int i = 0; i < fromSymbols.Count - 1; i++)
                {
                    string symbol = fromSymbols[i];
                    plotTitle += string.Format("{0}, ", symbol);
                }
                plotTitle += string.Format("{0} to ", fromSymbols.Last());

                for (int i = 0; i < toSymbols.Count - 1; i++)
                {
                    string symbol = toSymbols[i];
                    plotTitle += string.Format("{0}, ", symbol);
                }
                plotTitle += toSymbols.Last();
            }
            else
            {
                plotTitle = " ";
            }
            PlotView.PlotTitle = plotTitle;
        }

        /// <summary>
        /// The method makes sure the search state matches the mode, then turns the results into
        /// plots, sets the title and axes, redraws, and rescales Y.
        /// </summary>
        void RebuildGraph()
        {
            // remove duplicates will cause a FindDistances if it has to change
            if (DisplayMode == CMDistanceExplorerDisplayMode.kDisplayModePDF)
            {
                // PDF mode needs every from atom against every element with duplicates kept. If
                // the selections or the flag differ, they are forced and a new search runs, which
                // calls back into RebuildGraph, so this pass stops.
                if (!(IsAllSelectedForListRows(FromListRows) && IsAllSelectedForListRows(ToListRows)) || (RemoveDuplicates))
                {
                    SelectAllForListRows(FromListRows);
                    SelectAllForListRows(ToListRows);
                    RemoveDuplicates = false;
                    FindDistances();
                    return;
                }
            }
            else
            {
                // Distance mode needs duplicates removed. A change to that flag triggers a new
                // search, which rebuilds on its own.
                if (!RemoveDuplicates)
                {
                    RemoveDuplicates = true;
                    FindDistances();
                    return;
                }
            }
            List<CMPlot> plots = ArrayOfPlots();
            PlotView.Plots = plots;
            PlotView.PlotTitle = CreatePlotTitle();
            PlotView.HistogramInterval = BinSize;
            PlotView.XAxisLabel = "Distance";
            PlotView.XAxisUnits = "Å";

            // The Y label follows the mode: counts or densities for distances, g(r) for partial
            // PDFs, and D(r) for the total curve, with units added for X-rays.
            switch (DisplayMode)
            {
                case CMDistanceExplorerDisplayMode.kDisplayModeDistances:
                    if (ScaleByShellVolume) PlotView.YAxisLabel = "Atoms per Unit Volume";
                    else PlotView.YAxisLabel = "Number of Atoms";
                    break;
                case CMDistanceExplorerDisplayMode.kDisplayModePDF:
                    if (ShowPartialPDFs) PlotView.YAxisLabel = "g(r)";
                    else
                    {
                        if (RadiationType == CMRadiationType.Neutrons) PlotView.YAxisLabel = "D(r)";
                        else PlotView.YAxisLabel = "D(r) [Å⁻²]";
                    }
                    break;
                default:
                    PlotView.YAxisLabel = "?";
                    break;
            }

            RedrawGraph();

            AutoScaleY();
        }

        /// <summary>
        /// The method only restyles the plots already on the plot view. PDF curves always use full
        /// opacity with no fill from zero.
        /// </summary>
        void RedrawGraph()
        {
            if (PlotView.Plots != null)
            {
                foreach (CMPlot plot in PlotView.Plots)
                {
                    plot.LineWidth = LineWidth;
                    if (DisplayMode == CMDistanceExplorerDisplayMode.kDisplayModePDF)
                    {
                        plot.FillFromZero = false;
                        plot.Opacity = 1.0;
                    }
                    else
                    {
                        plot.FillFromZero = UseSolidFill;
                        plot.Opacity = Opacity;
                    }
                }
            }

            // The previous Updating value is restored rather than cleared, so a caller that
            // already holds the flag keeps it.
            bool isUpdating = Updating;
            Updating = true;
            if (DisplayMode == CMDistanceExplorerDisplayMode.kDisplayModePDF)
            {
                PlotView.PlotType = CMPlotType.kPlotTypeArea;
            }
            else
            {
                PlotView.PlotType = PlotTypeForDistances;
            }
            Updating = isUpdating;

            PlotView.InvalidateVisual();
        }

        /// <summary>
        /// A DisplayMode outside the two known modes yields null, and RedrawGraph checks for that.
        /// </summary>
        List<CMPlot> ArrayOfPlots()
        {
            switch (DisplayMode)
            {
                case CMDistanceExplorerDisplayMode.kDisplayModeDistances:
                    return ArrayOfPlotsForDistances();
                case CMDistanceExplorerDisplayMode.kDisplayModePDF:
                    return ArrayOfPlotsForPDF();
            }
            return null;
        }

        /// <summary>
        /// The method bins the distance results in one of three ways: one plot per from atom (at
        /// most ten), one plot per from or to element, or a single total curve. Each curve is a
        /// mean per selected from atom.
        /// </summary>
        List<CMPlot> ArrayOfPlotsForDistances()
        {
            List<CMPlot> plots = new List<CMPlot>();
            if (DistanceResults == null) return plots;
            // NumBins is zero only when the two limits are equal, and in that case no plot is
            // made.
            NumBins = (int)Math.Ceiling((MaxDistance - MinDistance) / BinSize);
            if (NumBins == 0) return plots;

            List<AlreDor.Model.CMAtomDescriptor> fromAtomsOrSites = SelectedFromAtomsOrSites();
            if ((fromAtomsOrSites == null) || (fromAtomsOrSites.Count == 0)) return plots;
            List<string> toSymbols = SelectedToElementSymbols();
            if ((toSymbols == null) || (toSymbols.Count == 0)) return plots;

            if (ColorMode == CMDistanceExplorerColorMode.kDistanceExplorerColorByFromAtom) // one plot for each from atom selected
            {
                // limit to 10 items
                int numFromAtoms = fromAtomsOrSites.Count;
                // Only the first ten from atoms, in list order, get plots. Results from the other
                // atoms fall out at the IndexOf check below.
                if (numFromAtoms > 10)
                {
                    numFromAtoms = 10;
                    List<CMAtomDescriptor> temp = new List<CMAtomDescriptor>();
                    for (int i = 0; i < 10; i++)
                    {
                        temp.Add(fromAtomsOrSites[i]);
                    }
                    fromAtomsOrSites = temp;
                }
                double[,] histBins = new double[numFromAtoms, NumBins];
                for (int i = 0; i < numFromAtoms; i++)
                {
                    for (int j = 0; j < NumBins; j++)
                    {
                        histBins[i, j] = 0.0;
                    }
                }

                // Results are counted in parallel, so each increment of the shared array is made
                // under a lock.
                Parallel.ForEach(DistanceResults, (distanceResult) =>
                {
                    CMAtomDescriptor fromDescriptor;
                    if (Structure.IsMolecule)
                    {
                        fromDescriptor = distanceResult.FromAtom;
                    }
                    else
                    {
                        // Crystal results point to generated atoms. The from list holds their
                        // Site, so that is what is looked up.
                        fromDescriptor = distanceResult.FromAtom.Site;
                    }
                    int indexFrom = fromAtomsOrSites.IndexOf(fromDescriptor);
                    if (indexFrom == -1) return;
                    int indexBin = BinForDistance(distanceResult.Distance);
                    // A distance at the top limit can map to bin NumBins, and it is then dropped.
                    if (indexBin < NumBins)
                    {
                        lock (histBins)
                        {
                            histBins[indexFrom, indexBin]++;
                        }
                    }
                });

                if (ScaleByShellVolume)
                {
                    for (int i = 0; i < numFromAtoms; i++)
                    {
                        for (int iBin = 0; iBin < NumBins; iBin++)
                        {
                            histBins[i, iBin] /= BinVolumeForIndex(iBin);
                        }
                    }
                }

                // scale bins for proportion of selected atoms
                for (int iAtom = 0; iAtom < numFromAtoms; iAtom++)
                {
                    // The bins are divided by the number of plotted from atoms, which is at most
                    // 10, so each curve is a mean per from atom.
                    for (int iBin = 0; iBin < NumBins; iBin++)
                    {
                        histBins[iAtom, iBin] /= numFromAtoms;
                    }
                }

                List<CMPlot> plots1 = new List<CMPlot>();

                for (int iAtom = 0; iAtom < numFromAtoms; iAtom++)
                {
                    List<Point> points = new List<Point>();
                    double distance = MinDistance;
                    for (int iBin = 0; iBin < NumBins; iBin++)
                    {
                        double y = histBins[iAtom, iBin];
                        // Each point's x is the lower edge of its bin, MinDistance + iBin·BinSize.
                        Point p = new Point(distance, (calculatePoint(distance, y)));
                        points.Add(p);
                        distance += BinSize;
                    }
                    AlreDor.Model.CMAtomDescriptor descriptor = fromAtomsOrSites[iAtom];
                    CMPlot plot = new CMPlot();
                    plot.Color = descriptor.Color.Clone();
                    plot.Title = descriptor.Label;
                    plot.Visible = true;
                    plot.Points = points;
                    plots1.Add(plot);
                }
                plots = plots1;
            }
            else if (ColorMode == CMDistanceExplorerColorMode.kDistanceExplorerColorByToElement || ColorMode == CMDistanceExplorerColorMode.kDistanceExplorerColorByFromElement)// one plot for each from or to element symbol
            {
                List<string> symbols;
                if (ColorMode == CMDistanceExplorerColorMode.kDistanceExplorerColorByToElement) symbols = SelectedToElementSymbols();
                else symbols = SelectedFromElementSymbols();

                if (!symbols.Any())
                {
                    return plots;
                }
                double[,] histBins = new double[symbols.Count, NumBins];
                for (int iSymbol = 0; iSymbol < symbols.Count; iSymbol++)
                {
                    for (int iBin = 0; iBin < NumBins; iBin++)
                    {
                        histBins[iSymbol, iBin] = 0.0;
                    }
                }

                foreach (CMStructure.CMDistanceExplorer result in DistanceResults)
                {
                    string symbol;
                    if (ColorMode == CMDistanceExplorerColorMode.kDistanceExplorerColorByToElement) symbol = result.ToSymbol;
                    else symbol = result.FromSymbol;
                    // Results whose symbol is not selected in the chosen list are skipped.
                    int index = symbols.IndexOf(symbol);
                    if (index < 0) continue;
                    int bin = BinForDistance(result.Distance);
                    if (bin < NumBins) histBins[index, bin] += 1.0;
                }

                if (ScaleByShellVolume)
                {
                    for (int i = 0; i < symbols.Count; i++)
                    {
                        for (int iBin = 0; iBin < NumBins; iBin++)
                        {
                            histBins[i, iBin] /= BinVolumeForIndex(iBin);
                        }
                    }
                }

                // scale bins for proportion of selected atoms
                for (int iSymbol = 0; iSymbol < symbols.Count; iSymbol++)
                {
                    for (int iBin = 0; iBin < NumBins; iBin++)
                    {
                        // The bins are divided by the count of all selected from atoms, not by the
                        // number of symbols. The curves for the different symbols therefore stack
                        // up to the total per from atom.
                        histBins[iSymbol, iBin] /= fromAtomsOrSites.Count;
                    }
                }

                List<CMPlot> plots2 = new List<CMPlot>();

                for (int iSymbol = 0; iSymbol < symbols.Count; iSymbol++)
                {
                    List<Point> points = new List<Point>();
                    double distance = MinDistance;
                    for (int iBin = 0; iBin < NumBins; iBin++)
                    {
                        double y = histBins[iSymbol, iBin];
                        Point p = new Point(distance, (calculatePoint(distance, y)));
                        points.Add(p);
                        distance += BinSize;
                    }
                    string symbol = symbols[iSymbol];
                    CMPlot plot = new CMPlot();

                    CMColor color;
                    // A symbol missing from the dictionary falls back to the structure's own color
                    // for that element.
                    if (!ElementColorDictionary.TryGetValue(symbol, out color))
                    {
                        color = Structure.ColorForElementSymbol(symbol);
                    }
                    plot.Color = color.Clone();
                    plot.Title = symbol;
                    plot.Visible = true;
                    plot.Points = points;
                    plots2.Add(plot);
                }
                plots = plots2;
            }
            else
            {
                // Without a color mode that splits the results, every result goes into one set of
                // bins.
                double[] bins = new double[NumBins];
                for (int i = 0; i < NumBins; i++)
                {
                    bins[i] = 0;
                }
                foreach (CMStructure.CMDistanceExplorer result in DistanceResults)
                {
                    int NumBin = BinForDistance(result.Distance);
                    if (NumBin < NumBins) bins[NumBin]++;
                }

                List<Point> points1 = new List<Point>(NumBins);
                double distance = MinDistance;
                for (int iBin = 0; iBin < NumBins; iBin++)
                {
                    double y = bins[iBin];
                    if (ScaleByShellVolume) y /= BinVolumeForIndex(iBin);
                    y /= fromAtomsOrSites.Count;
                    Point p = new Point(distance, (calculatePoint(distance, y)));
                    points1.Add(p);
                    distance += BinSize;
                }


                CMPlot plot1 = new CMPlot();
                // The single curve is drawn in near-black, and its title lists the selected to
                // symbols, each followed by a space.
                plot1.Color = new CMColor(0.1, 0.1, 0.1, 1.0);
                String title1 = "";
                List<string> toSymbols1 = SelectedToElementSymbols();
                foreach (string s in toSymbols1)
                {
                    title1 += string.Format("{0} ", s);
                }
                plot1.Title = title1;
                plot1.Visible = true;
                plot1.Points = points1;
                plots.Add(plot1);
            }
            return plots;
        }

        /// <summary>
        /// The method builds either one partial g(r) plot per pair row, hidden when the row is not
        /// selected, or one total curve that sums weighted terms over all pair rows, whatever their
        /// selection.
        /// </summary>
        List<CMPlot> ArrayOfPlotsForPDF()
        {
            List<CMPlot> plots = new List<CMPlot>();

            NumBins = (int)Math.Ceiling((MaxDistance - MinDistance) / BinSize);
            if (NumBins == 0) return plots;
            double[] totalBins = null;
            if (!ShowPartialPDFs)
            {
                totalBins = new double[NumBins];
                for (int i = 0; i < NumBins; i++)
                {
                    totalBins[i] = 0;
                }
            }
            foreach (VMSearchListRow pairListRow in PairsListRows)
            {
                var symbols = pairListRow.ElementSymbols();
                // Rows that do not yield two element symbols are skipped.
                if ((symbols == null) || (symbols.Count < 2)) continue;
                string fromSymbol = symbols[0];
                string toSymbol = symbols[1];

                double[] partialBins = PartialPDF(fromSymbol, toSymbol); // returns bins for partial PDF
                if (partialBins == null) return null;
                if (ShowPartialPDFs)
                {
                    CMPlot plot = PlotWithBins(partialBins, NumBins, pairListRow.Selected, pairListRow.Label, pairListRow.Color);
                    plots.Add(plot);
                }
                else
                {
                    // In the total curve, each pair adds prefactor·r·(g(r) − 1) to each bin, with
                    // r = i·BinSize. A pair of two different elements is counted twice, because
                    // one unordered row stands for both directions.
                    double preFactor = PreFactorForPairDistributionFunction(fromSymbol, toSymbol);
                    if (!toSymbol.Equals(fromSymbol)) preFactor *= 2; // as we aren't keeping track of direction yet
                    for (int i = 0; i < NumBins; i++)
                    {
                        double r = i * BinSize;
                        totalBins[i] += preFactor * r * (partialBins[i] - 1);
                    }
                }
            }

            if ((totalBins != null) && (!ShowPartialPDFs))
            {
                CMPlot plot1 = PlotWithBins(totalBins, NumBins, true, "Full", PdfColor);
                plots.Add(plot1);
            }
            return plots;
        }

        /// <summary>
        /// x starts at MinDistance and steps by BinSize, so the points line up with the distance
        /// plots. Each y value passes through calculatePoint.
        /// </summary>
        CMPlot PlotWithBins(double[] bins, int numBins, bool visible, string title, CMColor color)
        {
            var points = new List<Point>(numBins);

            double distance = MinDistance;

            for (int iBin = 0; iBin < numBins; iBin++)
            {
                double y = bins[iBin];
                y = calculatePoint(distance, y);
                points.Add(new Point(distance, y));
                distance += BinSize;
            }

            CMPlot plot = new CMPlot();
            plot.Color = color.Clone();
            plot.Title = title;
            plot.Visible = visible;
            plot.Points = points;
            return plot;
        }

        /// <summary>
        /// The partial g(r) for a pair is computed as count / (N_from · c_to · ρ · shell volume).
        /// For example, 4 matching distances with c_to = 0.5 and ρ = 0.1 give 4 · 20 = 80. A shell
        /// volume of 2 gives 40, and N_from = 2 gives 20.
        /// </summary>
        double[] PartialPDF(string fromElement, string toElement)
        {
            double[] bins = new double[NumBins];

            for (int i = 0; i < NumBins; i++)
            {
                bins[i] = 0.0;
            }

            int numberOfFromElement = 0;

            // The from count is read from the grouped parent row's children, or, in the ungrouped
            // list, from the atom rows whose first occupant has the symbol.
            foreach (VMSearchListRow row in FromListRows)
            {
                if (row.Children != null)
                {
                    if (row.Label.Equals(fromElement))
                    {
                        numberOfFromElement = row.Children.Count;
                        break;
                    }
                }
                else if ((row.Descriptor != null) && row.Descriptor.Occupants.First().Symbol.Equals(fromElement))
                {
                    numberOfFromElement++;
                }
            }

            // The lookup throws KeyNotFoundException if toElement is missing from the formula.
            double toElementFraction = ElementFractionDict[toElement];

            double multiplier = 1 / (toElementFraction * NumberDensity);

            foreach (CMStructure.CMDistanceExplorer result in DistanceResults)
            {
                if (result.FromSymbol.Equals(fromElement) && result.ToSymbol.Equals(toElement))
                {
                    int bin = BinForDistance(result.Distance);
                    if (bin < NumBins)
                    {
                        bins[bin] += multiplier;
                    }
                }
            }

            for (int i = 0; i < NumBins; i++)
            {
                bins[i] = bins[i] / BinVolumeForIndex(i);
                bins[i] = bins[i] / numberOfFromElement;
            }
            return bins;
        }

        /// <summary>
        /// The prefactor is 4π·ρ·c_from·c_to·0.01, times either the product of the neutron B values
        /// or the product of the atomic numbers. For X-rays with Na and Cl at 0.5 each and ρ =
        /// 0.05, this is about 0.00157 · 11 · 17 ≈ 0.294.
        /// </summary>
        double PreFactorForPairDistributionFunction(string fromElement, string toElement)
        {
            double fromElementFraction = ElementFractionDict[fromElement];
            double toElementFraction = ElementFractionDict[toElement];
            double preFactor = 4.0 * Math.PI * NumberDensity * fromElementFraction * toElementFraction * 0.01;
            double fromFactor = 0;  // neutrons
            double toFactor = 0;    // neutrons
            double Z1 = 0;          // x-rays
            double Z2 = 0;          // x-rays

            if (RadiationType == CMRadiationType.Neutrons)
            {
                CMAtomicScatteringFactor cFactor = VMMainWindow.AtomicScatteringFactorForElement("C");  // for unknown atoms scattering factor defaults to Carbon.
                double defaultB = cFactor.B;

                CMAtomicScatteringFactor fromScatteringFactor = VMMainWindow.AtomicScatteringFactorForElement(fromElement);
                if (fromScatteringFactor != null) fromFactor = fromScatteringFactor.B; else fromFactor = defaultB;

                CMAtomicScatteringFactor toScatteringFactor = VMMainWindow.AtomicScatteringFactorForElement(toElement);
                if (toScatteringFactor != null) toFactor = toScatteringFactor.B; else toFactor = defaultB;

                preFactor *= fromFactor * toFactor;
            }
            else
            {
                Z1 = CMElements.AtomicNumber(fromElement);
                Z2 = CMElements.AtomicNumber(toElement);
                preFactor *= Z1 * Z2;
            }
            return preFactor;
        }

        /// <summary>
        /// This is the volume of the spherical shell for a bin. With MinDistance 0 and a size of
        /// 0.1, bin 0 gives 4.18879 · (0.001 − 0) ≈ 0.00419, and bin 1 gives about 0.0293.
        /// </summary>
        double BinVolumeForIndex(int iBin)
        {
            double min = MinDistance + BinSize * iBin;
            double max = min + BinSize;
            return kFourThirdsPi * (Math.Pow(max, 3.0) - Math.Pow(min, 3.0));

        }

        /// <summary>
        /// The value is truncated toward zero, so with MinDistance 0 and a size of 0.1, a distance
        /// of 2.37 falls in bin 23.
        /// </summary>
        int BinForDistance(double d)
        {
            return (int)((d - MinDistance) / BinSize);
        }

        /// <summary>
        /// In distance mode the title names the selected from labels and to symbols. In PDF mode it
        /// names the kind of function and the structure.
        /// </summary>
        string CreatePlotTitle()
        {
            string plotTitle = null;
            if (DisplayMode == CMDistanceExplorerDisplayMode.kDisplayModeDistances)
            {
                if (ScaleByShellVolume) plotTitle = "Mean Atom Density from ";
                else plotTitle = "Distances from ";
                List<string> fromTitle = new List<string>();
                foreach (VMSearchListRow row in FromListRows)
                {
                    // A selected parent row contributes its element label. Otherwise its selected
                    // children are listed by their own labels.
                    if (row.Selected)
                    {
                        fromTitle.Add(row.Label);
                    }
                    else
                    {
                        if (row.Children != null)
                        {
                            List<VMSearchListRow> temp = new List<VMSearchListRow>();
                            foreach (VMSearchListRow child in row.Children)
                            {
                                if (child.Selected) temp.Add(child);
                            }
                            foreach (VMSearchListRow item in temp)
                            {
                                fromTitle.Add(item.Label);
                            }
                        }
                    }
                }
                if (fromTitle.Count > 0)
                {
                    string temp = string.Empty;
                    for (int index = 0; index < fromTitle.Count; index++)
                    {
                        string item = fromTitle[index];
                        temp = temp + item;
                        if (fromTitle.Count > 1 && index < fromTitle.Count - 1)
                        {
                            // The list stops after the fifth label, so seven labels A to G read
                            // "A, B, C, D, E...".
                            if (index == 4)
                            {
                                temp = temp + "...";
                                break;
                            }
                            temp = temp + ", ";
                        }
                    }
                    plotTitle = plotTitle + temp;
                    plotTitle += " to ";
                    List<string> toTitle = SelectedToElementSymbols();
                    if ((toTitle != null) && (toTitle.Count > 0))
                    {
                        for (int i = 0; i < toTitle.Count - 1; i++)
                        {
                            string symbol = toTitle[i];
                            plotTitle = plotTitle + symbol + ", ";
                        }
                        plotTitle += toTitle.Last();
                    }
                }
            }
            else if (DisplayMode == CMDistanceExplorerDisplayMode.kDisplayModePDF)
            {
                if (ShowPartialPDFs)
                {
                    plotTitle = "Partial Pair Distribution Function";
                    int count = 0;
                    foreach (VMSearchListRow row in PairsListRows)
                    {
                        if (row.Selected) count++;
                    }
                    // The title becomes plural when more than one pair row is selected.
                    if (count > 1) plotTitle += "s";
                }
                else
                {
                    if (RadiationType == CMRadiationType.Neutrons)
                        plotTitle = "Neutron Pair Distribution Function";
                    else if (RadiationType == CMRadiationType.XRays)
                        plotTitle = "X-Ray Pair Distribution Function";
                }
                plotTitle = plotTitle + " for " + Structure.Name;
            }

            return plotTitle;
        }

        /// <summary>
        /// The X view is reset to the full searched range before Y is rescaled.
        /// </summary>
        void AutoScaleXY()
        {
            PlotView.XMin = PlotView.XMinLimit;
            PlotView.XMax = PlotView.XMaxLimit;

            AutoScaleY();
        }

        private void AutoScaleY()
        {
            CMRange binRange = CalculateBinRangeForFullXRange(false);
            PlotView.YMax = kAutoScaleYMaxFactor * binRange.Max;
            // The total PDF can go below zero where g < 1, so only that case keeps the computed
            // minimum. Every other case starts the axis at zero.
            if ((DisplayMode != CMDistanceExplorerDisplayMode.kDisplayModePDF) || (ShowPartialPDFs))
            {
                PlotView.YMin = 0.0;
            }
            else
            {
                PlotView.YMin = binRange.Min;
            }
            PlotView.InvalidateVisual();
        }


        /// <summary>
        /// The Y range of the bins over the whole distance range, whatever part is shown, and never
        /// above 0 at its foot; stacked plot types add the plots up bin by bin. visibleOnly leaves
        /// hidden plots out.
        /// </summary>
        CMRange CalculateBinRangeForFullXRange(bool visibleOnly)
        {
            // The range starts at (0, 0), so its Min is never above 0 and its Max never below 0.
            // For stacked types, the values are summed bin by bin: two plots with 2 and 5 in one
            // bin count as 7.
            bool stacked = PlotView.PlotType == CMPlotType.kPlotTypeStackedArea || PlotView.PlotType == CMPlotType.kPlotTypeStackedHistogram;
            CMRange range = new CMRange(0, 0);
            List<double> sums = new List<double>();
            foreach (CMPlot plot in PlotView.Plots)
            {
                if (visibleOnly && !plot.Visible) continue;
                for (int i = 0; i < plot.Points.Count; i++)
                {
                    double y = plot.Points[i].Y;
                    if (stacked)
                    {
                        while (sums.Count <= i) sums.Add(0);
                        y = sums[i] += y;
                    }
                    range.Min = Math.Min(range.Min, y);
                    range.Max = Math.Max(range.Max, y);
                }
            }
            return range;
        }

        void OnZoomInCommand()
        {
            PlotView.ZoomIn();
        }

        void OnZoomOutCommand()
        {
            PlotView.ZoomOut();
        }

        void OnAutoScaleYCommand()
        {
            AutoScaleY();
        }

        void OnAutoScaleXYCommand()
        {
            AutoScaleXY();
        }

        void OnScrollLeftCommand()
        {
            PlotView.ScrollLeft();
        }

        void OnScrollRightCommand()
        {
            PlotView.ScrollRight();
        }

        /// <summary>
        /// Writes DistanceResults as a fixed-width text table. A cancelled dialog, which gives a
        /// null or empty name, writes nothing, and any exception is shown as an alert.
        /// </summary>
        void OnExportTableCommand()
        {
            string filename = DisplayMessage.SaveFile(new AlreDor.Services.FileInformation[] { new AlreDor.Services.FileInformation("Export File", new string[] { "txt" }) }, string.Format("{0} distances", Structure.Name));
            if (string.IsNullOrEmpty(filename)) return;
            try
            {
                var fileStream = new FileStream(filename, FileMode.Create);
                using (var stream = new CMStreamWriter(fileStream))
                {
                    stream.WriteLine("Distance data for {0}", StringUtils.ToUTF8(Structure.Name, true));
                    stream.WriteLine("Data generated by ZalsaTor {0} for Windows on {1}, {2}", "10", DateTime.Now.ToLongDateString(), DateTime.Now.ToLongTimeString());
                    stream.WriteLine("");
                    stream.WriteLine("---------------------------------------------------------------");
                    stream.WriteLine("   Rank    Bond     From       To            d [Å]    d-Ratio  ");
                    stream.WriteLine("---------------------------------------------------------------");

                    foreach (CMStructure.CMDistanceExplorer distanceResult in DistanceResults)
                    {
                        // The columns are: rank right-aligned in 7, bond in 7, the two labels
                        // left-aligned in 10, then distance and ratio with 5 decimals.
                        stream.WriteLine("{0,7}  {1,7}    {2,-10} {3,-10} {4,10:F5} {5,9:F5}",
                            distanceResult.Rank,
                            StringUtils.ToUTF8(distanceResult.Bond, true),
                            StringUtils.ToUTF8(distanceResult.FromLabel, true),
                            StringUtils.ToUTF8(distanceResult.ToLabel,true),
                            distanceResult.Distance,
                            distanceResult.DistanceRatio);
                    }
                    stream.WriteLine("---------------------------------------------------------------");
                }
            }
            catch (Exception e)
            {
                DisplayMessage.ShowAlert("Error exporting data: ", e.ToString());
            }
        }

        /// <summary>
        /// Only visible plots are written, as tab-separated columns, with x taken from the first
        /// plot. Every plot built in this class has NumBins points, so index i lines up across the
        /// plots.
        /// </summary>
        void OnExportGraphDataCommand()
        {
            string filename = DisplayMessage.SaveFile(new AlreDor.Services.FileInformation[] { new AlreDor.Services.FileInformation("Export File", new string[] { "txt" }) }, string.Format("{0} graph data", Structure.Name));
            if (string.IsNullOrEmpty(filename)) return;
            try
            {
                List<CMPlot> plots = PlotView.Plots.Where((p) => p.Visible).ToList();
                int numPlots = plots.Count;
                // With no visible plot, the method returns before the file is created.
                if (numPlots == 0) return;
                var fileStream = new FileStream(filename, FileMode.Create);
                using (var stream = new CMStreamWriter(fileStream, Encoding.UTF8))
                {
                    stream.WriteLine("Data for \"{0}\" (Generated by ZalsaTor {1} for Windows on {2}, {3})",
                        Structure.Name, "10", DateTime.Now.ToLongDateString(), DateTime.Now.ToLongTimeString());
                    stream.WriteLine("");

                    // The header row starts with the X units and then adds each plot's title after
                    // a tab.
                    string line1 = string.Format(CultureInfo.InvariantCulture, "   x [{0}]", StringUtils.ToUTF8(PlotView.XAxisUnits,true));

                    foreach (CMPlot plot in plots)
                    {
                        line1 += string.Format(CultureInfo.InvariantCulture, "\t{0}", plot.Title);
                    }

                    stream.WriteLine("{0}", line1);
                    var plot0 = plots.First();
                    int i = 0;
                    foreach (Point p in plot0.Points)
                    {
                        stream.Write("{0,10:F5}", p.X);
                        for (int j = 0; j < numPlots; j++)
                        {
                            CMPlot plot = plots[j];
                            stream.Write("\t{0,12:F5}", plot.Points[i].Y);
                        }
                        stream.WriteLine("");
                        i++;
                    }
                }
            }
            catch (Exception e)
            {
                DisplayMessage.ShowAlert("Error exporting data: ", e.ToString());
            }
        }

        /// <summary>
        /// The current font goes in through parameters, and the chosen font comes back in
        /// settings["Font"]. It is applied only when ShowFonts returns true.
        /// </summary>
        void OnFontsCommand()
        {

            var settings = new NavigationParameters();
            var parameters = new NavigationParameters();
            parameters.Add("Font", PlotView.Font);
            bool? result = NavigationService.ShowFonts(parameters, settings);
            if (result == true)
            {
                var font = settings["Font"] as CMFont;
                PlotView.Font = font;
                PlotView.InvalidateVisual();
            }


        }
        #endregion
    }
}
