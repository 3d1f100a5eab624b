/*
 * Opens the application's dialogs, tool windows and helper processes for callers, passing values
 * in and out through Prism NavigationParameters. Most menu dialogs go through ShowMenuWindow: it
 * copies named input keys onto a new view model's properties by reflection, shows a modal
 * MenuWindow, and on close copies named properties back into the caller's output parameters. Other
 * methods build their own windows, reuse an instance already open in Application.Current.Windows,
 * or look for another process of the same program to bring forward. The library viewer is started,
 * or downloaded and installed with a progress bar held in static fields. The simulation energy
 * window runs on its own STA thread with its own dispatcher.
 */
using AutoMapper;
using MelteVan.FontChooser;
using AlreDor.Model;
using AlreDor.Services;
using AlreDor.Utils;
using AlreDor.View;
using AlreDor.ViewModel;
using CMUtils;
using VelriRia;
using Prism.Commands;
using Prism.Ioc;
using Prism.Regions;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;

namespace AlreDor.Services
{
    public class NavigationService : INavigationService
    {
        /// <summary>
        /// Created on the first ShowExportGraphics call and then reused, so export settings chosen
        /// in one dialog are still there the next time it opens.
        /// </summary>
        private VMExportGraphics VMExportGraphics = null;
        /// <summary>
        /// Holds the modal symmetry explorer's view model so its Loaded and Closed handlers work on
        /// the same instance; each modal call replaces it.
        /// </summary>
        private VMSymmetryExplorer VMSymmetryExplorer;
        /// <summary>
        /// Thread that runs the simulation energy window. ShowSimulationEnergy starts a new one
        /// only when this is null or the previous thread has finished.
        /// </summary>
        private Thread SimulationEnergyThread = null;
        /// <summary>
        /// Copied from ShowSimulationEnergy's keepOpen argument. While true, HideSimulationEnergy
        /// closes the window only when forceClose is passed.
        /// </summary>
        private bool KeepSimulationEnergyOpen = false;
        /// <summary>
        /// Client for the asynchronous installer download; DownloadCompleted sets it back to null.
        /// </summary>
        private static WebClient WebClient;
        /// <summary>
        /// Resolved when a download starts and shared with the progress and completion handlers,
        /// which run after DownloadCrystalViewer has returned.
        /// </summary>
        private static IProgressBarService MessageSender;

        /// <summary>
        /// Used both as the download target name in the temp folder and, without its extension, as
        /// the name of the extraction folder.
        /// </summary>
        private const string CrystalViewerFileName = "crystalviewer11_win.zip";
        /// <summary>
        /// Installer expected at the top level of the extracted archive; DownloadCompleted starts
        /// nothing when it is absent.
        /// </summary>
        private const string CrystalViewerUnzipFileName = "wincv.msi";

        #region Preferences
        /// <summary>
        /// Loads preferences on first access only; every instance of this class then shares the
        /// same loaded object.
        /// </summary>
        private static Lazy<Preferences<CMPreferences>> LazyPreferences = new Lazy<Preferences<CMPreferences>>(() => Preferences<CMPreferences>.Load(false));
        private static Preferences<CMPreferences> Preferences
        {
            get { return LazyPreferences.Value; }
        }
        private static CMPreferences UserPreferences
        {
            get { return Preferences.UserPreferences; }
        }
        #endregion

        #region Menu Windows

        /// <summary>
        /// The view model is built from the "Crystal" entry instead of being filled by reflection,
        /// so the input key list is null. When the window closes, the cell, symmetry and site
        /// properties listed here are written to outParameters.
        /// </summary>
        public bool? ShowCrystalEditor(NavigationParameters parameters, NavigationParameters outParameters)
        {
            return ShowMenuWindow(new VMEditCrystal(parameters["Crystal"] as CMCrystal), parameters, outParameters, null, new string[] { "A", "B", "C", "Alpha", "Beta", "Gamma", "SpacegroupSymbol", "OriginChoice", "OriginShift", "GEPS", "Sites" });
        }

        /// <summary>
        /// Only "Molecule" goes in and only "Atoms" comes back.
        /// </summary>
        public bool? ShowMoleculeEditor(NavigationParameters parameters, NavigationParameters outParameters)
        {
            return ShowMenuWindow<VMEditMolecule>(parameters, outParameters, new string[] { "Molecule" }, new string[] { "Atoms" });
        }

        /// <summary>
        /// With waitForResult the explorer is modal: it is seeded from parameters after it loads
        /// and its state is written back when it closes. Without it, one non-modal explorer is
        /// reused if it is already open.
        /// </summary>
        public bool? ShowSymmetryExplorer(bool waitForResult, NavigationParameters parameters, NavigationParameters outParameters)
        {
            if (waitForResult)
            {

                SymmetryExplorerWindow window = new SymmetryExplorerWindow();
                VMSymmetryExplorer = new VMSymmetryExplorer();
                window.DataContext = VMSymmetryExplorer;
                // When parameters is null no handlers are attached, so the explorer opens with the
                // new view model's defaults and outParameters receives nothing.
                if (parameters != null)
                {
                    // Values are applied once the window has loaded. A null OriginChoice or
                    // CellChoice entry becomes 0 or '\0' through Convert.
                    window.Loaded += (s, e) =>
                    {
                        var spacegroupSymbol = parameters["Spacegroup"] as string;
                        var originChoice = Convert.ToInt32(parameters["OriginChoice"]);
                        var cellChoice = Convert.ToChar(parameters["CellChoice"]);
                        var geps = parameters["Geps"] as IEnumerable<CMSymmetryOperator>;
                        var originShift = parameters["OriginShift"] as CMVector;
                        VMSymmetryExplorer.UpdateWithSpacegroupSymbol(spacegroupSymbol, originChoice, cellChoice, geps, originShift);
                    };
                    // Closed fires however the window is closed, so these outputs are added
                    // whatever ShowDialog returns. The GEPS entries are reduced to their
                    // SymmetryOperator values, and the three shift components are packed into one
                    // CMVector.
                    window.Closed += (s, e) =>
                    {
                        outParameters.Add("Spacegroup", VMSymmetryExplorer.SpacegroupSymbol);
                        outParameters.Add("OriginChoice", VMSymmetryExplorer.OriginChoice);
                        outParameters.Add("CellChoice", VMSymmetryExplorer.CellChoice);
                        outParameters.Add("Geps", VMSymmetryExplorer.GEPS.Select(g => g.SymmetryOperator));
                        outParameters.Add("OriginShift", new CMVector(VMSymmetryExplorer.XOriginShift, VMSymmetryExplorer.YOriginShift, VMSymmetryExplorer.ZOriginShift));
                    };

                }
                return window.ShowDialog();
            }
            else
            {
                // Looks for an explorer already open in this application. If one exists it is only
                // shown and activated, keeping its current state, and parameters is ignored. This
                // path returns true without waiting for a result.
                var window = System.Windows.Application.Current.Windows.Cast<Window>().FirstOrDefault(w => w is SymmetryExplorerWindow) as SymmetryExplorerWindow;
                if (window == null)
                {
                    window = new SymmetryExplorerWindow();
                    var vmSymmetryExplorer = new VMSymmetryExplorer();
                    window.DataContext = vmSymmetryExplorer;
                    // A newly created explorer calls Restart on its view model once it has loaded.
                    window.Loaded += (s, e) => vmSymmetryExplorer.Restart();
                }
                window.Show();
                window.Activate();
                return true;
            }
        }

        /// <summary>
        /// Opens non-modally and writes nothing to outParameters. The callback lets the explorer
        /// send a crystal back to the main window. Init receives the "Molecule" entry after load,
        /// and End runs when the window closes.
        /// </summary>
        public void ShowPackingExplorer(NavigationParameters parameters, NavigationParameters outParameters, Action<CMCrystal> copyCrystalToMainWindow)
        {
            PackingExplorerWindow window = new PackingExplorerWindow();
            VMPackingExplorer moleculeToCrystal = new VMPackingExplorer() { CopyCrystalToMainWindowCallback = copyCrystalToMainWindow };
            window.DataContext = moleculeToCrystal;
            window.Loaded += (s, e) =>
            {
                var molecule = parameters["Molecule"] as CMMolecule;
                moleculeToCrystal.Init(molecule);
            };
            window.Closed += (s, e) => { moleculeToCrystal.End(); };
            window.Show();
        }

        /// <summary>
        /// Non-modal window. After load the view model is initialised with the "Structure" entry
        /// and true, then shows its default search. Close is called on the view model when the
        /// window closes.
        /// </summary>
        public void ShowDistanceExplorer(NavigationParameters parameters, NavigationParameters outParameters)
        {
            DistanceExplorerWindow window = new DistanceExplorerWindow();
            VMDistanceExplorer distanceExplorer = new VMDistanceExplorer();
            window.DataContext = distanceExplorer;

            window.Loaded += (s, e) =>
            {
                var structure = parameters["Structure"] as CMStructure;
                distanceExplorer.Init(structure, true);
                distanceExplorer.ShowDefaultSearch();
            };
            window.Closed += (s, e) => { distanceExplorer.Close(); };
            window.Show();
        }

        /// <summary>
        /// The view model is taken from the window's own DataContext instead of being created here.
        /// The "Molecule" and "Legend" entries are view-model objects, not model types.
        /// </summary>
        public void ShowVibrationExplorer(NavigationParameters parameters, NavigationParameters outParameters)
        {
            var window = new VibrationExplorerWindow();
            var vibrationExplorer = window.DataContext as VMVibrationExplorer;
            window.Loaded += (s, e) =>
            {
                var molecule = parameters["Molecule"] as VMStructure;
                var legend = parameters["Legend"] as VMLegend;
                vibrationExplorer.Init(molecule, legend);
            };
            window.Show();
        }

        /// <summary>
        /// Same pattern as the vibration explorer, with the structure read from the "Crystal"
        /// entry.
        /// </summary>
        public void ShowPhononsExplorer(NavigationParameters parameters, NavigationParameters outParameters)
        {
            var window = new PhononsExplorerWindow();
            var phononsExplorer = window.DataContext as VMPhononsExplorer;
            window.Loaded += (s, e) =>
            {
                var crystal = parameters["Crystal"] as VMStructure;
                var legend = parameters["Legend"] as VMLegend;
                phononsExplorer.Init(crystal, legend);
            };
            window.Show();
        }

        /// <summary>
        /// Builds its own view model from "Scale" converted to double. It is always owned by the
        /// main window, whereas ShowMenuWindow sets an owner only when the main window is active.
        /// Scale and ScaleAllViews are returned on close.
        /// </summary>
        public bool? ShowSetScale(NavigationParameters parameters, NavigationParameters outParameters)
        {
            var viewmodel = new VMScale(Convert.ToDouble(parameters["Scale"]));
            var menuWindow = new MenuWindow()
            {
                DataContext = viewmodel,
                Owner = Application.Current.MainWindow
            };
            menuWindow.Closed += (s, e) =>
            {
                outParameters.Add("Scale", viewmodel.Scale);
                outParameters.Add("ScaleAllViews", viewmodel.ScaleAllViews);
            };
            return menuWindow.ShowDialog();
        }

        public bool? ShowAddCentroid(NavigationParameters parameters, NavigationParameters outParameters)
        {
            // No inputs are copied; the four centroid settings are read back on close.
            return ShowMenuWindow<VMAddCentroid>(parameters, outParameters, null, new string[] { "Label", "ElementSymbol", "Occupancy", "GenerationChoice" });
        }

        public bool? ShowDuplicateSelection(NavigationParameters parameters, NavigationParameters outParameters)
        {
            return ShowMenuWindow<VMDuplicateSelection>(parameters, outParameters, null, new string[] { "DeltaX", "DeltaY", "DeltaZ" });
        }

        public bool? ShowBendSelection(NavigationParameters parameters, NavigationParameters outParameters)
        {
            // Radius is both an input and an output, so the dialog opens with the caller's value
            // and returns the edited one.
            return ShowMenuWindow<VMBendSelection>(parameters, outParameters, new string[] { "Radius" }, new string[] { "Radius", "Offset", "DeleteOverlaps", "MaxOverlapDistance" });
        }

        public bool? ShowMoveOrigin(NavigationParameters parameters, NavigationParameters outParameters)
        {
            // X, Y and Z round-trip: the dialog starts from the caller's origin values and returns
            // the edited ones.
            return ShowMenuWindow<VMMoveOrigin>(parameters, outParameters, new string[] { "X" , "Y", "Z" }, new string[] { "X", "Y", "Z" } );
        }

        public bool? ShowSurfaceCell(NavigationParameters parameters, NavigationParameters outParameters)
        {
            return ShowMenuWindow<VMSurfaceCell>(parameters, outParameters, null, new string[] { "H", "K", "L" });
        }

        public bool? ShowSupercell(NavigationParameters parameters, NavigationParameters outParameters)
        {
            return ShowMenuWindow<VMSuperCell>(parameters, outParameters, null, new string[] { "X", "Y", "Z" }); ;
        }

        public bool? ShowSubcell(NavigationParameters parameters, NavigationParameters outParameters)
        {
            return ShowMenuWindow<VMSubcell>(parameters, outParameters, null, new string[] { "X", "Y", "Z", "MergeSites", "MergeDistance" });
        }

        public bool? ShowTransformCell(NavigationParameters parameters, NavigationParameters outParameters)
        {
            return ShowMenuWindow<VMTransformCell>(parameters, outParameters, new string[] { "LatticeType" }, new string[] { "TransformationMatrix" });
        }

        public bool? ShowMoveStructures(NavigationParameters parameters, NavigationParameters outParameters)
        {
            // An empty input list has the same effect as null: the copy loop runs zero times.
            return ShowMenuWindow<VMMoveStructures>(parameters, outParameters, new string[] { }, new string[] { "X", "Y", "Z" });
        }

        public bool? ShowElectronDensityMap(NavigationParameters parameters, NavigationParameters outParameters)
        {
            // The crystal is passed in; the voxel options chosen by the user come back.
            return ShowMenuWindow<VMElectronDensityMap>(parameters, outParameters, new string[] { "Crystal" }, new string[] { "VoxelSize", "Resolution", "UseSymmetry" });
        }


        public bool? ShowVisualizePorosity(NavigationParameters parameters, NavigationParameters outParameters)
        {
            return ShowMenuWindow<VMVisualizePorosity>(parameters, outParameters, new string[] { "Crystal" }, new string[] { "VoxelSize", "ShowVoids", "TreatHiddenAtomsAsVoids" });
        }

        public bool? ShowVisualizeAtomDensity(NavigationParameters parameters, NavigationParameters outParameters)
        {
            return ShowMenuWindow<VMVisualizeAtomDensity>(parameters, outParameters, new string[] { "Crystal" }, new string[] { "VoxelSize", "TreatHiddenAtomsAsVoids" });
        }

        public bool? ShowVisualizeDistance(NavigationParameters parameters, NavigationParameters outParameters)
        {
            return ShowMenuWindow<VMVisualizeDistance>(parameters, outParameters, new string[] { "Crystal" }, new string[] { "VoxelSize", "TreatHiddenAtomsAsVoids", "UseVanderWaalsRadii" });
        }

        public bool? ShowVisualizeMolecularSurface(NavigationParameters parameters, NavigationParameters outParameters)
        {
            // The molecular surface, filled space and void space dialogs share the same set of
            // returned surface options.
            return ShowMenuWindow<VMVisualizeMolecularSurface>(parameters, outParameters, new string[] { "Crystal" }, new string[] { "VoxelSize", "TreatHiddenAtomsAsVoids", "SurfaceType", "ProbeRadius", "MakePeriodic", "ShowVoids", "SelectedAtomsOnly" });
        }

        public bool? ShowVisualizeFilledSpace(NavigationParameters parameters, NavigationParameters outParameters)
        {
            return ShowMenuWindow<VMVisualizeFilledSpace>(parameters, outParameters, new string[] { "Crystal" }, new string[] { "VoxelSize", "TreatHiddenAtomsAsVoids", "SurfaceType", "ProbeRadius", "MakePeriodic", "ShowVoids", "SelectedAtomsOnly" });
        }

        public bool? ShowVisualizeVoidSpace(NavigationParameters parameters, NavigationParameters outParameters)
        {
            return ShowMenuWindow<VMVisualizeVoidSpace>(parameters, outParameters, new string[] { "Crystal" }, new string[] { "VoxelSize", "TreatHiddenAtomsAsVoids", "SurfaceType", "ProbeRadius", "MakePeriodic", "ShowVoids", "SelectedAtomsOnly" });
        }

        public bool? ShowVisualizeCavities(NavigationParameters parameters, NavigationParameters outParameters)
        {
            // Returns the cavity search options, including the minimum cavity radius.
            return ShowMenuWindow<VMVisualizeCavities>(parameters, outParameters, new string[] { "Crystal" }, new string[] { "TreatHiddenAtomsAsVoids", "Visualize", "MinCavityRadius" });
        }

        /// <summary>
        /// The view model is created directly and parameters is not read; only Symbol is returned
        /// when the window closes.
        /// </summary>
        public bool? ShowAddMolecularCentroids(NavigationParameters parameters, NavigationParameters outParameters)
        {
            VMAddMolecularCentroids viewmodel = new VMAddMolecularCentroids();
         
            var menuWindow = new MenuWindow()
            {
                DataContext = viewmodel,
                Owner = Application.Current.MainWindow
            };
            menuWindow.Closed += (s, e) =>
            {
                outParameters.Add("Symbol", viewmodel.Symbol);
            };
            return menuWindow.ShowDialog();
        }

        public bool? ShowVisualizeDisorder(NavigationParameters parameters, NavigationParameters outParameters)
        {
            // Two counts describing the disorder go in; the chosen multiplicity and composition
            // constraint come back.
            return ShowMenuWindow<VMShowDisorder>(parameters, outParameters, new string[] { "NumAtomsPerSubCell", "CountOfLeastPopulatedSiteOccupant" }, new string[] { "Multiplicity", "ConstrainComposition" });
        }

        public bool? ShowInsertSpace(NavigationParameters parameters, NavigationParameters outParameters)
        {
            // MinWidth goes in and the chosen Width comes back.
            return ShowMenuWindow<VMInsertSpace>(parameters, outParameters, new string[] { "MinWidth" }, new string[] { "Width" });
        }

        /// <summary>
        /// Non-modal window owned by the main window. The "Structure" entry goes to the
        /// constructor, and nothing is written to outParameters.
        /// </summary>
        public void ShowAngleCalculator(NavigationParameters inputParameters, NavigationParameters outParameters)
        {
            CMStructure molecule = inputParameters["Structure"] as CMStructure;
            VMAngleCalculator viewModel = new VMAngleCalculator(molecule);
            FlatWindow window = new FlatWindow() { DataContext = viewModel, Owner = Application.Current.MainWindow };
            window.Show();
        }

        /// <summary>
        /// Same pattern as the angle calculator, with a d-spacing view model.
        /// </summary>
        public void ShowDSpacingCalculator(NavigationParameters inputParameters, NavigationParameters outParameters)
        {
            CMStructure molecule = inputParameters["Structure"] as CMStructure;
            VMDSpacingCalculator viewModel = new VMDSpacingCalculator(molecule);
            FlatWindow window = new FlatWindow() { DataContext = viewModel, Owner = Application.Current.MainWindow };
            window.Show();
        }

        public bool? ShowSynchronize(NavigationParameters parameters, NavigationParameters outParameters)
        {
            // ShowDistanceField goes in; the three synchronisation choices come back.
            return ShowMenuWindow<VMSynchronize>(parameters, outParameters, new string[] { "ShowDistanceField" }, new string[] { "SynchronizeBonding", "SynchronizeAtoms", "SyncDistance" });
        }

        public bool? ShowInterpolateStructures(NavigationParameters parameters, NavigationParameters outParameters)
        {
            return ShowMenuWindow<VMInterpolateStructures>(parameters, outParameters, new string[] { "NumSourceStructures" }, new string[] { "NumInterpolations", "NumStructuresToAdd" });
        }

        public bool? ShowAutoGenerateBonds(NavigationParameters parameters, NavigationParameters outParameters)
        {
            // The same three keys are used for input and output, so the show-sheet flag and the
            // two ignore options round-trip and the caller can store what the user changed.
            return ShowMenuWindow<VMAutoGenerateBonds>(parameters, outParameters, new string[] { "ShowAutoGenerateBondsSheet", "AutoBondingIgnoreAnionAnionBonds", "AutoBondingIgnoreCationCationBonds" }, new string[] { "ShowAutoGenerateBondsSheet", "AutoBondingIgnoreAnionAnionBonds", "AutoBondingIgnoreCationCationBonds" });
        }
        public bool? ShowExportVectorGraphicsWarning(NavigationParameters parameters, NavigationParameters outParameters)
        {
            // The show-warning flag round-trips, so the caller learns whether the user turned the
            // warning off.
            return ShowMenuWindow<VMShowExportVectorGraphicsWarning>(parameters, outParameters, new string[] { "ShowExportVectorGraphicsWarning" }, new string[] { "ShowExportVectorGraphicsWarning" });
        }

        public bool? ShowAutoGenerateHydrogenBonds(NavigationParameters parameters, NavigationParameters outParameters)
        {
            // Only the show-sheet flag round-trips here.
            return ShowMenuWindow<VMAutoGenerateHydrogenBonds>(parameters, outParameters, new string[] { "ShowAutoGenerateBondsSheet" }, new string[] { "ShowAutoGenerateBondsSheet" });
        }

        public bool? ShowFindAtom(NavigationParameters parameters, NavigationParameters outParameters)
        {
            // Site labels and the atom count go in; the chosen Label comes back.
            return ShowMenuWindow<VMFindAtom>(parameters, outParameters, new string[] { "SiteLabels", "NumAtoms" }, new string[] { "Label" });
        }

        /// <summary>
        /// Seeds the chooser from the "Font" entry before showing it, so that entry must be a
        /// non-null CMFont. On close a new CMFont is built from the selections and added under
        /// "Font", whatever the dialog result.
        /// </summary>
        public bool? ShowFonts(NavigationParameters inputParameters, NavigationParameters outParameters)
        {
            VMFontChooser vmFonts = new VMFontChooser();
            var window = new FontChooserWindow() { DataContext = vmFonts };
            CMFont currentFont = inputParameters["Font"] as CMFont;
            vmFonts.SelectedFamily = currentFont.FontFamily;
            vmFonts.SelectedTypeface = currentFont.FamilyTypeface;
            vmFonts.SelectedSize = currentFont.Size;
            vmFonts.SelectedColor = currentFont.Color;

            window.Closed += (s, e) =>
            {
                // The family is rebuilt from the first entry of FamilyNames, a per-language name
                // dictionary, and then receives the selected typeface, size and colour.
                CMFont font = new CMFont(vmFonts.SelectedFamily.FamilyNames.First().Value);
                font.FamilyTypeface = vmFonts.SelectedTypeface;
                font.Size = vmFonts.SelectedSize;
                font.Color = vmFonts.SelectedColor;
                outParameters.Add("Font", font);
            };
            return window.ShowDialog();
        }

        /// <summary>
        /// With startup true, the gallery is shown modally in this process, sized and placed from
        /// saved preferences. Otherwise an existing gallery in any process of this program is
        /// brought forward, or a new process is started.
        /// </summary>
        public bool? ShowGallery(bool startup = false)
        {
            if (startup)
            {
                // An existing gallery is found by its title "Gallery", not by its type.
                var window = Application.Current.Windows.Cast<Window>().FirstOrDefault(w => w.Title.Equals("Gallery"));
                if (window == null)
                {
                    window = new GalleryWindow() { Width = Application.Current.MainWindow.Width, Height = Application.Current.MainWindow.Height };
                    // Clears any cursor override once the gallery has loaded, so a cursor set
                    // during startup does not stay after the window appears.
                    window.Loaded += (s, e) => Mouse.OverrideCursor = null; 
                }
                CMPreferences prefs = Preferences.UserPreferences;
                double desiredWidth = prefs.GalleryWindowWidth;
                double desiredHeight = prefs.GalleryWindowHeight;

                // The saved size is clamped to the maximum size WindowsUtil reports. For example,
                // a saved 1600x1000 with a maximum of 1400x1200 gives 1400x1000.
                Size maxSize = WindowsUtil.GetMaximumResolutionIndependentSize(System.Windows.Application.Current.MainWindow);
                var windowSize = new Size(
                    maxSize.Width < desiredWidth ? maxSize.Width : desiredWidth,
                    maxSize.Height < desiredHeight ? maxSize.Height : desiredHeight);
                Point windowPosition = WindowsUtil.WindowPosResolutionIndependent(windowSize, System.Windows.Application.Current.MainWindow);
                // When either saved dimension had to be clamped, the saved position is not reused
                // and the window is centred; a NaN left or top also centres it.
                var mainWindowIsTooSmall = maxSize.Width < desiredWidth || maxSize.Height < desiredHeight;

                if (!double.IsNaN(prefs.GalleryWindowLeft) && !double.IsNaN(prefs.GalleryWindowTop) && !mainWindowIsTooSmall)
                {
                    window.Left = prefs.GalleryWindowLeft;
                    window.Top = prefs.GalleryWindowTop;
                }
                else
                {
                    window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                }
                window.Width = windowSize.Width;
                window.Height = windowSize.Height;

                // Blocks until the gallery closes, so the final size and position are written back
                // only afterwards.
                bool? result = window.ShowDialog();

                // GetMemberName turns each lambda into its property name, so the four names line
                // up in order with the four window values below.
                Preferences.UpdateUserPreference(new string[] {
                    StaticReflection.GetMemberName<CMPreferences>(UserPreferences, p => p.GalleryWindowWidth),
                    StaticReflection.GetMemberName<CMPreferences>(UserPreferences, p => p.GalleryWindowHeight),
                    StaticReflection.GetMemberName<CMPreferences>(UserPreferences, p => p.GalleryWindowLeft),
                    StaticReflection.GetMemberName<CMPreferences>(UserPreferences, p => p.GalleryWindowTop) },
                    new object[] { window.Width, window.Height, window.Left, window.Top });
                return result;
            }
            else
            {
                bool isGalleryVisible = false;

                // The name match also finds this process itself. The first process whose main
                // window is titled "Gallery" is activated and the loop stops.
                var processes = Process.GetProcesses().Where(p => p.ProcessName.Contains(Process.GetCurrentProcess().ProcessName));
                if (processes != null)
                {
                    foreach (var p in processes)
                    {
                        if (p.MainWindowTitle == "Gallery")
                        {
                            //gallery is visible
                            isGalleryVisible = true;
                            IntPtr windowHandle = p.MainWindowHandle;
                            WindowsUtil.ActivateProcess(windowHandle);
                        }
                        if (isGalleryVisible) break;
                    }
                }
                
                // With no gallery found, a new instance of this executable is started with the
                // gallery argument. False is returned because no dialog result exists on this
                // path.
                if (!isGalleryVisible) Process.Start(VMUtils.GetExecutingAssembly().Location, AppData.GalleryArgument);
                return false;
            }
        }

        #endregion

        /// <summary>
        /// If the viewer process is already running, it is brought forward. Otherwise its path
        /// comes from the registry: a usable path starts it, and a missing one offers a download.
        /// Returns false only when the user declines the download.
        /// </summary>
        public bool? ShowLibraryBrowser()
        {
            var CrystalViewerProcess = Process.GetProcessesByName("WinCV");
            if (CrystalViewerProcess.Length == 0)
            {
                string crystalViewerPath = RegistryHelper.GetCrystalViewerPath();
                // An empty path and a path to a file that no longer exists are treated the same
                // way: both lead to the download offer.
                if (string.IsNullOrEmpty(crystalViewerPath) || !File.Exists(crystalViewerPath))
                {
                    IDisplayMessage _displayMessageService = ContainerLocator.Container.Resolve<IDisplayMessage>();
                    if (_displayMessageService.Show("Library is not installed", "The structures library is part of CrystalViewer. Would you like to download it now?"))
                    {
                        DownloadCrystalViewer();
                        return true;
                    }
                }
                else
                {
                    Process.Start(crystalViewerPath);
                    return true;
                }
                return false;
            }
            else
            {
                // The break means only the first matching process is activated.
                foreach (var p in CrystalViewerProcess)
                {
                    IntPtr windowHandle = p.MainWindowHandle;
                    WindowsUtil.ActivateProcess(windowHandle);
                    break;
                }
                return true;
            }
        }

        /// <summary>
        /// Starts an asynchronous download into the temp folder. The progress and completion
        /// handlers take over from there, and both use the static MessageSender set here.
        /// </summary>
        private void DownloadCrystalViewer()
        {
            string url = Path.Combine("https://downloads.example/", CrystalViewerFileName);
            string fileName = Path.Combine(Path.GetTempPath(), CrystalViewerFileName);
            MessageSender = ContainerLocator.Container.Resolve<IProgressBarService>();
            WebClient = new WebClient();
            WebClient webClient = WebClient;
            webClient.DownloadFileCompleted += new AsyncCompletedEventHandler(DownloadCompleted);
            webClient.DownloadProgressChanged += WebClient_DownloadProgressChanged;
            try
            {
                // Only an exception thrown while starting the download is caught here. Failures
                // during the transfer arrive later in DownloadCompleted as e.Error.
                webClient.DownloadFileAsync(new Uri(url), fileName);
            }
            catch (Exception ex)
            {
                Logger.Instance.ErrorFormat("There was an error downloading CrystalViewer: {0}", ex.ToString());
            }
            // Shown after the download has started. The command cancels the same client, which
            // then raises DownloadFileCompleted with Cancelled set.
            MessageSender.ShowSync("Downloading CrystalViewer...", new DelegateCommand(() => webClient.CancelAsync()));
        }


        /// <summary>
        /// Each progress event resets the status text and sets the percentage, from 0 to 100.
        /// Nothing is updated while MessageSender is null.
        /// </summary>
        private void WebClient_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            if (MessageSender != null)
            {
                MessageSender.ChangeStatus("Downloading CrystalViewer...");
                MessageSender.SetProgress(e.ProgressPercentage);
            }
        }

        /// <summary>
        /// Hides the progress bar and drops the client first, so every outcome, including cancel
        /// and error, removes the bar. Only a successful download goes on to extract and install.
        /// </summary>
        private void DownloadCompleted(object sender, AsyncCompletedEventArgs e)
        {
            MessageSender.Hide();
            WebClient = null;

            if (e.Cancelled)
            {
                Logger.Instance.Warn("CrystalViewer download cancelled.");
                return;
            }
            else if (e.Error != null)
            {
                Logger.Instance.ErrorFormat("There was an error downloading CrystalViewer: {0}", e.Error.ToString());
                return;
            }

            string zipFile = Path.Combine(Path.GetTempPath(), CrystalViewerFileName);
            // Extraction folder in the temp directory, named after the archive without its
            // extension.
            string unZipFolder = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(CrystalViewerFileName));

            // Removes an earlier extraction first, because ZipFile.ExtractToDirectory throws when
            // a file it would write already exists.
            if (Directory.Exists(unZipFolder))
                Directory.Delete(unZipFolder, true);
            ZipFile.ExtractToDirectory(zipFile, unZipFolder);

            string msiFile = Path.Combine(unZipFolder, CrystalViewerUnzipFileName);
            // Starts the extracted installer as a process; if the archive did not contain it, the
            // method ends without any message.
            if (File.Exists(msiFile))
            {
                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.FileName = msiFile;
                Process.Start(startInfo);
            }
        }

        public void ShowHelp(string path)
        {
            // The path is passed to Process.Start unchanged, so the caller decides whether it
            // names a file, a document or something else Process.Start can open.
            Process.Start(path);
        }

        /// <summary>
        /// Keeps a single background colour window. Its DataContext is replaced with the given
        /// object on every call, so a reused window switches to the new source.
        /// </summary>
        public void ShowBackgroundColorWindow(object dataContext)
        {
            var window = System.Windows.Application.Current.Windows.Cast<Window>().FirstOrDefault(w => w is BackgroundColorWindow);
            if (window == null)
            {
                window = new BackgroundColorWindow() { WindowStartupLocation = WindowStartupLocation.CenterScreen};
            }
            window.DataContext = dataContext;
            window.Show();
        }

        /// <summary>
        /// First asks WindowsUtil, process by process, to find and activate a "Preferences" window
        /// belonging to any instance of this program; if one is found the method returns. Otherwise
        /// a window in this process is reused or created and shown modally.
        /// </summary>
        public void ShowPreferencesWindow(bool showElements = false)
        {
            var processes = Process.GetProcesses().Where(p => p.ProcessName.Contains(Process.GetCurrentProcess().ProcessName));
            if (processes != null)
            {
                foreach (var p in processes)
                {
                    IntPtr windowHandle = p.MainWindowHandle;
                    if (WindowsUtil.FindWindowAndActivate(windowHandle, (uint)p.Id, "Preferences"))
                        return;
                }
            }            

            var window = Application.Current.Windows.Cast<Window>().FirstOrDefault(w => w is PreferencesWindow) as PreferencesWindow;
            if (window == null)
            {
                window = new PreferencesWindow();
                // showElements affects only a newly created window; a reused one keeps its current
                // page.
                if (showElements)
                {
                    window.ShowElements();
                }
            }                      
            window.ShowDialog();
        }

        public bool? ShowLicenceAgreement()
        {
            // Owned by whichever window WindowsUtil reports as active, not necessarily the main
            // window. The dialog result is returned.
            var window = new LicenceAgreementWindow() { DataContext = new VMLicenseAgreement(), Owner = WindowsUtil.GetActiveWindow() };
            return window.ShowDialog();
        }

        public bool? ShowDemo()
        {
            // Same modal pattern as the licence window, using the demo view model.
            var window = new Demo() { DataContext = new VMDemo(), Owner = WindowsUtil.GetActiveWindow() };
            return window.ShowDialog();
        }

        public bool? ShowPersonalize()
        {
            // Same modal pattern, using the personalisation view model.
            var window = new Personalize() { DataContext = new VMPersonalize(), Owner = WindowsUtil.GetActiveWindow() };
            return window.ShowDialog();
        }

        public void ShowAbout(NavigationParameters inputParameters, NavigationParameters outParameters)
        {
            // Every entry of inputParameters is set on VMAbout by reflection, so the keys must
            // match its property names.
            VMAbout viewModel = new VMAbout();
            SetInputParameters(viewModel, inputParameters);
            var window = new About() { DataContext = viewModel, Owner = WindowsUtil.GetActiveWindow() };
            window.ShowDialog();
        }

        public bool? ShowExportGraphics(NavigationParameters inParameters, NavigationParameters outParameters)
        {
            if (VMExportGraphics == null) VMExportGraphics = new VMExportGraphics();
            // Width and Height are copied onto the reused view model each time; the format,
            // transparency and magnification it returns are kept from the previous use.
            return ShowMenuWindow(VMExportGraphics, inParameters, outParameters, new string[] { "Width", "Height" }, new string[] { "ExportFormat", "TransparentBackground", "Magnification" });
        }

        public bool? ShowExportRotationMovie(NavigationParameters inParameters, NavigationParameters outParameters)
        {
            // Spin angles and frame size go in; frame count, duration, angular increments and
            // scale come back.
            return ShowMenuWindow<VMExportRotationMovie>(inParameters, outParameters, new string[] { "SpinAngles", "FrameSize" }, new string[] { "NumberOfFrames", "Duration", "AngularIncrements", "Scale" });
        }
        public bool? ShowExportAnimationMovie(NavigationParameters inParameters, NavigationParameters outParameters)
        {
            // FramesPerSecond and Duration are both input and output, so the dialog starts from
            // the caller's timing.
            return ShowMenuWindow<VMExportAnimationMovie>(inParameters, outParameters, new string[] { "NumberOfFrames", "FramesPerSecond", "Duration", "FrameSize" }, new string[] { "FramesPerSecond", "Duration", "LoopBackAndForth", "Scale" });
        }


        /// <summary>
        /// Does nothing while a previous energy thread is alive. Otherwise it starts an STA thread
        /// that receives the main window's rectangle, creates the window in that window's
        /// bottom-right corner, and runs its own dispatcher loop until the window closes.
        /// </summary>
        public void ShowSimulationEnergy(bool keepOpen = false)
        {
            if (SimulationEnergyThread == null || !SimulationEnergyThread.IsAlive)
            {
                KeepSimulationEnergyOpen = keepOpen;
                SimulationEnergyThread = new Thread((parameter) =>
                {
                    // The thread's single object parameter arrives as the Rect passed to Start and
                    // is unboxed here.
                    Rect? window = parameter as Rect?;
                    Window energyWindow = null;
                    if (energyWindow == null)
                    {
                        // Stored in the field so HideSimulationEnergy can reach it from other
                        // threads. The view model is given this dispatcher so it can send its
                        // updates to this thread.
                        energyWindow = SimulationEnergyWindow = new SimulationEnergyWindow() { DataContext = VMSimulationEnergy.Instance};
                        VMSimulationEnergy.Instance.WindowDispatcher = energyWindow.Dispatcher;
                        // The rectangle is converted to WPF units before the window's size,
                        // already in WPF units, is subtracted. For example, a corner at (1200,
                        // 800) and a 300x200 window give Left 900 and Top 600.
                        Point p = WindowsUtil.ConvertPointToWPFUnits(window.Value.BottomRight);
                        energyWindow.Left = p.X - energyWindow.Width;
                        energyWindow.Top = p.Y - energyWindow.Height;
                    }
                    energyWindow.Show();
                    energyWindow.Activate();
                    // Closing shuts down this thread's dispatcher, which ends Dispatcher.Run and
                    // lets the thread finish. IsAlive then turns false, so a later call can start
                    // a new window.
                    energyWindow.Closed += (sender2, e2) => energyWindow.Dispatcher.InvokeShutdown();
                    VMSimulationEnergy.Instance.PlotView.InvalidateVisual();
                    System.Windows.Threading.Dispatcher.Run();
                });
                // WPF windows require an STA thread, and the apartment state must be set before
                // Start.
                SimulationEnergyThread.SetApartmentState(ApartmentState.STA);
                MainWindow mainWindow = System.Windows.Application.Current.MainWindow as MainWindow;
                SimulationEnergyThread.Start(WindowsUtil.GetWindowRect(new WindowInteropHelper(mainWindow).Handle));
            }
        }

        /// <summary>
        /// Set on the energy thread and read from the caller's thread; the window can only be
        /// touched through its own Dispatcher.
        /// </summary>
        private Window SimulationEnergyWindow;

        /// <summary>
        /// Closes the energy window through its own dispatcher because the window belongs to the
        /// energy thread; Invoke waits until the close has run. Without forceClose, a window opened
        /// with keepOpen stays open.
        /// </summary>
        public void HideSimulationEnergy(bool forceClose = false)
        {
            if (forceClose)
            {
                if (SimulationEnergyWindow != null && SimulationEnergyWindow.IsVisible  )
                    SimulationEnergyWindow.Dispatcher.Invoke(new Action(() => SimulationEnergyWindow.Close()));
            }
            else
            {
                if (SimulationEnergyWindow != null && SimulationEnergyWindow.IsVisible && !KeepSimulationEnergyOpen)
                    SimulationEnergyWindow.Dispatcher.Invoke(new Action(() => SimulationEnergyWindow.Close()));
            }
        }

        public bool? ShowPlotSize(NavigationParameters inParameters, NavigationParameters outParameters)
        {
            // Width and Height round-trip, so the dialog opens with the current plot size.
            return ShowMenuWindow<VMPlotSize>(inParameters, outParameters, new string[] { "Width", "Height" }, new string[] { "Width", "Height" });
        }

        public void ShowRegistration(NavigationParameters parameters)
        {
            VMRegistration viewModel = new VMRegistration();
            // Every entry in parameters is set on VMRegistration by reflection; a null parameters
            // object sets nothing.
            SetInputParameters(viewModel, parameters);
            var window = new RegistrationWindow() { DataContext = viewModel, Owner = WindowsUtil.GetActiveWindow() };
            window.ShowDialog();
        }

        public bool? ShowVideoExport(NavigationParameters inParameters, NavigationParameters outParameters)
        {
            // No inputs; the chosen quality and encoder come back.
            return ShowMenuWindow<VMVideoExport>(inParameters, outParameters, null, new string[] { "Quality", "Encoder" });
        }

        /// <summary>
        /// With reposition true, only an already open controls window is moved and nothing is
        /// created. The window is shared with the main window's DataContext, owned by it, and
        /// placed over the middle of the graph view.
        /// </summary>
        public void ShowPlaybackControlsWindow(bool reposition = false)
        {
            MainWindow mainWindow = System.Windows.Application.Current.MainWindow as MainWindow;
            var window = Application.Current.Windows.Cast<Window>().FirstOrDefault(w => w is CMPlaybackControlsWindow) as CMPlaybackControlsWindow;
            if (window == null && !reposition)
            {
                window = new CMPlaybackControlsWindow() { DataContext = mainWindow.DataContext };
            }
            if (window == null) return;

            IntPtr windowHandle = new WindowInteropHelper(mainWindow).Handle;
            // The client rectangle's top-left is turned into screen coordinates, giving the left
            // edge of the main window's client area.
            Rect r = WindowsUtil.GetClientRect(windowHandle);
            Point point = WindowsUtil.ClientToScreen(windowHandle, r.TopLeft);
            int pixelLeft, pixelWidth;
            // Only the first out value of each conversion is used: the widths of the structures
            // list and the graph view in pixels.
            WindowsUtil.TransformToPixels(mainWindow.StructuresList.ActualWidth, 0, out pixelLeft, out pixelWidth);
            int graphLeft, graphWidth;
            WindowsUtil.TransformToPixels(mainWindow.GraphView.ActualWidth, 0, out graphLeft, out graphWidth);
            // Aims at the graph view's horizontal centre on the client area's bottom edge. For
            // example, client at (100, 50) with height 700, list 200 and graph 800 gives (100 +
            // 200 + 400, 750) before conversion to WPF units.
            Point p = WindowsUtil.ConvertPointToWPFUnits(new Point(point.X + pixelLeft + graphLeft * 0.5, point.Y + r.Height));
            window.Left = p.X - window.Width * 0.5;
            // The window is centred on that point and placed 10 units above it.
            window.Top = p.Y - window.Height - 10;
            window.Owner = mainWindow;
            window.Show();
        }

        /// <summary>
        /// Non-modal window titled with the "CrystalName" entry and built from the "Points" list.
        /// The plot is invalidated once the window has loaded so it is drawn again at its final
        /// size.
        /// </summary>
        public void ShowDensityOfStates(NavigationParameters inputParameters, NavigationParameters outParameters)
        {
            List<Point> points = inputParameters["Points"] as List<Point>;
            string crystalName = inputParameters["CrystalName"] as string;

            string title = "Density of States for " + crystalName;
            VMDensityOfStates vm = new VMDensityOfStates(points);
            var window = new DensityOfStatesWindow() { DataContext = vm, Title = title, Owner = WindowsUtil.GetActiveWindow() };
            window.Loaded += (s, e) =>
            {
                vm.PlotView.InvalidateVisual();
            };
            window.Show();
        }

        public bool? ShowTemperature(NavigationParameters inputParameters, NavigationParameters outParameters)
        {
            // The temperature and its units go in; the value comes back in kelvin.
            return ShowMenuWindow<VMTemperature>(inputParameters, outParameters, new string[] { "Temperature", "TemperatureUnits" }, new string[] { "TemperatureKelvin" });
        }
    
        public bool? ShowTemperaturePressure(NavigationParameters inputParameters, NavigationParameters outParameters)
        {
            // Nothing is copied in; temperature, pressure and ensemble type come back.
            return ShowMenuWindow<VMTemperaturePressure>(inputParameters, outParameters, new string[] {}, new string[] { "TemperatureKelvin", "PressureBars", "EnsembleType" });
        }

        /// <summary>
        /// Creates T through its public parameterless constructor; Activator throws if T has none.
        /// </summary>
        private bool? ShowMenuWindow<T>(NavigationParameters inParameters, NavigationParameters outParameters, string[] inParameter, string[] outParameter )
        {
            T viewmodel = (T)Activator.CreateInstance(typeof(T));
            return ShowMenuWindow(viewmodel, inParameters, outParameters, inParameter, outParameter);
        }

        /// <summary>
        /// Each listed input key is copied onto the view model with StaticReflection.SetValue, so
        /// key names must match property names. A null list skips copying or reading back.
        /// </summary>
        private bool? ShowMenuWindow(object viewModel, NavigationParameters inParameters, NavigationParameters outParameters, string[] inParameter, string[] outParameter)
        {
            if (inParameter != null)
            {
                foreach (var p in inParameter)
                {
                    StaticReflection.SetValue(viewModel, p, inParameters[p]);
                }
            }
            var menuWindow = new MenuWindow()
            {
                DataContext = viewModel,
            };
            // The dialog is owned by the main window only when it exists and is active. In any
            // other case, for example when another window is active, the dialog is centred on the
            // screen.
            if (Application.Current.MainWindow != null && Application.Current.MainWindow.IsActive)
                menuWindow.Owner = Application.Current.MainWindow;
            else
                menuWindow.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // Outputs are added when the window closes, before ShowDialog returns, whether the
            // user confirmed or cancelled. Callers must check the returned result before using
            // them.
            menuWindow.Closed += (s, e) =>
            {
                if (outParameter != null)
                {
                    foreach (var p in outParameter)
                    {
                        outParameters.Add(p, StaticReflection.GetValue(viewModel, p));
                    }
                }
            };
            return menuWindow.ShowDialog();
        }

        /// <summary>
        /// Copies every entry of inParameters onto the view model by name; a null inParameters
        /// leaves the view model unchanged.
        /// </summary>
        private void SetInputParameters<T>(T viewmodel, NavigationParameters inParameters)
        {
            if (inParameters != null)
            {
                foreach (var p in inParameters)
                {
                    StaticReflection.SetValue(viewmodel, p.Key, p.Value);
                }
            }
        }

    }
}
