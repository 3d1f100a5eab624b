/*
 * Gathers into one interface the operations that open the application's windows and dialogs, so
 * callers can open any of them without referring to a concrete window class. Most members take a
 * pair of Prism NavigationParameters collections: the first carries inputs, and the second, named
 * outParameters, is supplied by the caller and stays with it after the call. Members that return
 * bool? give a three-state outcome, so callers must handle null as well as true and false. The
 * void members give back nothing, and a few members take only flags or no arguments at all.
 */
using Prism.Regions;
using System;

namespace AlreDor.Services
{
    public interface INavigationService
    {
        bool? ShowCrystalEditor(NavigationParameters parameters, NavigationParameters outParameters);
        bool? ShowMoleculeEditor(NavigationParameters parameters, NavigationParameters outParameters);
        bool? ShowFindAtom(NavigationParameters parameters, NavigationParameters outParameters);
        /// <summary>
        /// This is the only member that takes a flag before the parameter pair, so callers must
        /// pass it first. Like the dialog-style members, it still returns a bool? outcome.
        /// </summary>
        bool? ShowSymmetryExplorer(bool waitForResult, NavigationParameters parameters, NavigationParameters outParameters);
        /// <summary>
        /// Along with the parameter pair, this takes a callback that accepts a CMCrystal. Since
        /// nothing is returned, anything coming back from this window reaches the caller only
        /// through that callback or through outParameters.
        /// </summary>
        void ShowPackingExplorer(NavigationParameters parameters, NavigationParameters outParameters, Action<Model.CMCrystal> copyCrystalToMainWindow);
        /// <summary>
        /// This member and the two after it return void, so a caller has no outcome to test once
        /// the call comes back.
        /// </summary>
        void ShowDistanceExplorer(NavigationParameters parameters, NavigationParameters outParameters);
        void ShowVibrationExplorer(NavigationParameters parameters, NavigationParameters outParameters);
        void ShowPhononsExplorer(NavigationParameters parameters, NavigationParameters outParameters);
        bool? ShowSetScale(NavigationParameters parameters, NavigationParameters outParameters);
        bool? ShowAddCentroid(NavigationParameters parameters, NavigationParameters outParameters);
        bool? ShowDuplicateSelection(NavigationParameters parameters, NavigationParameters outParameters);
        bool? ShowBendSelection(NavigationParameters parameters, NavigationParameters outParameters);
        bool? ShowMoveOrigin(NavigationParameters parameters, NavigationParameters outParameters);
        bool? ShowSurfaceCell(NavigationParameters parameters, NavigationParameters outParameters);
        bool? ShowSupercell(NavigationParameters parameters, NavigationParameters outParameters);
        bool? ShowSubcell(NavigationParameters parameters, NavigationParameters outParameters);
        bool? ShowTransformCell(NavigationParameters parameters, NavigationParameters outParameters);
        bool? ShowMoveStructures(NavigationParameters parameters, NavigationParameters outParameters);
        bool? ShowAddMolecularCentroids(NavigationParameters parameters, NavigationParameters outParameters);
        bool? ShowVisualizeDisorder(NavigationParameters parameters, NavigationParameters outParameters);
        bool? ShowInsertSpace(NavigationParameters parameters, NavigationParameters outParameters);
        /// <summary>
        /// Both calculators return void, unlike most of their neighbours, so callers get no outcome
        /// to branch on.
        /// </summary>
        void ShowAngleCalculator(NavigationParameters parameters, NavigationParameters outParameters);
        void ShowDSpacingCalculator(NavigationParameters parameters, NavigationParameters outParameters);
        bool? ShowVisualizePorosity(NavigationParameters parameters, NavigationParameters outParameters);
        bool? ShowVisualizeAtomDensity(NavigationParameters parameters, NavigationParameters outParameters);
        bool? ShowVisualizeDistance(NavigationParameters parameters, NavigationParameters outParameters);
        bool? ShowVisualizeMolecularSurface(NavigationParameters parameters, NavigationParameters outParameters);
        bool? ShowVisualizeFilledSpace(NavigationParameters parameters, NavigationParameters outParameters);
        bool? ShowVisualizeVoidSpace(NavigationParameters parameters, NavigationParameters outParameters);
        bool? ShowVisualizeCavities(NavigationParameters parameters, NavigationParameters outParameters);
        bool? ShowFonts(NavigationParameters inputParameters, NavigationParameters outParameters);
        bool? ShowSynchronize(NavigationParameters parameters, NavigationParameters outParameters);
        bool? ShowInterpolateStructures(NavigationParameters parameters, NavigationParameters outParameters);
        bool? ShowAutoGenerateBonds(NavigationParameters parameters, NavigationParameters outParameters);
        bool? ShowAutoGenerateHydrogenBonds(NavigationParameters parameters, NavigationParameters outParameters);
        /// <summary>
        /// startup defaults to false, so ordinary calls pass no argument. This member takes no
        /// parameter collections at all.
        /// </summary>
        bool? ShowGallery(bool startup = false);
        bool? ShowLibraryBrowser();
        /// <summary>
        /// Opens a page of the local help, given by its full path.
        /// </summary>
        void ShowHelp(string path);
        /// <summary>
        /// showElements defaults to false, so a plain call passes no flag.
        /// </summary>
        void ShowPreferencesWindow(bool showElements = false);
        bool? ShowLicenceAgreement();
        bool? ShowDemo();
        bool? ShowPersonalize();
        /// <summary>
        /// outParameters defaults to null, so callers may pass only inputs. An implementation must
        /// therefore accept a null second argument.
        /// </summary>
        void ShowAbout(NavigationParameters inputParameters, NavigationParameters outParameters = null);
        bool? ShowExportVectorGraphicsWarning(NavigationParameters parameters, NavigationParameters outParameters);
        bool? ShowExportGraphics(NavigationParameters parameters, NavigationParameters outParameters);
        bool? ShowExportRotationMovie(NavigationParameters parameters, NavigationParameters outParameters);
        bool? ShowExportAnimationMovie(NavigationParameters parameters, NavigationParameters outParameters);
        bool? ShowElectronDensityMap(NavigationParameters parameters, NavigationParameters outParameters);

        /// <summary>
        /// This pairs with HideSimulationEnergy. Each takes a flag that defaults to false, so plain
        /// calls set neither keepOpen nor forceClose.
        /// </summary>
        void ShowSimulationEnergy(bool keepOpen = false);
        void HideSimulationEnergy(bool forceClose = false);
        bool? ShowPlotSize(NavigationParameters parameters, NavigationParameters outParameters);

        /// <summary>
        /// The argument is typed only as object, so the signature puts no limit on what may be
        /// passed as the data context.
        /// </summary>
        void ShowBackgroundColorWindow(System.Object dataContext);

        /// <summary>
        /// This takes input parameters only and returns void, so nothing is handed back to the
        /// caller.
        /// </summary>
        void ShowRegistration(NavigationParameters parameters);
        bool? ShowVideoExport(NavigationParameters parameters, NavigationParameters outParameters);
        /// <summary>
        /// reposition defaults to false, so a plain call does not ask for repositioning.
        /// </summary>
        void ShowPlaybackControlsWindow(bool reposition = false);

        /// <summary>
        /// The fully qualified Prism.Regions.NavigationParameters is the same type the other
        /// members name through the using directive at the top.
        /// </summary>
        void ShowDensityOfStates(Prism.Regions.NavigationParameters parameters, Prism.Regions.NavigationParameters outParameters);

        bool? ShowTemperature(NavigationParameters inputParameters, NavigationParameters outParameters);
        bool? ShowTemperaturePressure(NavigationParameters inputParameters, NavigationParameters outParameters);
    }
}
