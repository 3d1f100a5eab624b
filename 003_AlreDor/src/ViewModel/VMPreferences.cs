/*
 * Backs the preferences window with a Prism BindableBase view model. It loads the application
 * settings once, exposes each user preference as a bindable property, and decides on close whether
 * anything needs saving. The constructor loads Settings and keeps PreferencesBackup as the
 * UserPreferences object seen before ReloadUserPreferences runs. It then builds the commands, the
 * child VMElements and the depth presets, and clears the Updating flag last. Almost every property
 * reads and writes Settings.UserPreferences through Preferences, returns early when the value is
 * unchanged and raises its PropertyNames notification. CheckForUpdates is written with
 * Settings.Save as soon as it changes, while other edits reach storage only through the closing
 * command's comparison with the backup.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using MelteVan;
using AlreDor.Model;
using AlreDor.Services;
using CMUtils;
using VelriRia;
using Prism.Commands;
using Prism.Ioc;
using Prism.Mvvm;
using Prism.Regions;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using PropertyNames = WinCM.PropertyNames;

namespace AlreDor.ViewModel
{
    /// <summary>
    /// This class models the data entry part of the Preferences window, VwPreferences.
    /// </summary>
    public class VMPreferences : BindableBase
    {
        #region Service variables

        /// <summary>
        /// Resolved from the Prism container in the constructor, but only outside a designer, so at
        /// design time it stays null. Only the two font commands use it, to open the font dialog
        /// through ShowFonts and to read back the chosen font from the output parameters.
        /// </summary>
        private INavigationService NavigationService;
        /// <summary>
        /// Also resolved only outside a designer. The reset command is its sole user: the bool
        /// returned by Show serves as the user's confirmation, and no other member here calls it.
        /// </summary>
        private IDisplayMessage DisplayMessage;

        #endregion

        #region Private variables

        /// <summary>
        /// DebuggerBrowsable(Never) hides each marked backing field from the debugger's variable
        /// windows, so the value appears once, under its public property, rather than twice.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private Preferences<CMPreferences> _settings;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private ICommand _resetPreferencesCommand;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private ICommand _closingCommand;
        /// <summary>
        /// Holds the child view model for the elements part of the window. It is created once in
        /// the constructor and exposed through a private-set property.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private VMElements _VMElements;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private ICommand _labelFontCommand;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private ICommand _axesFontCommand;
        /// <summary>
        /// Holds the built-in depth presets followed by one extra entry that records the depth
        /// values loaded at startup and also serves as the resting selection.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private ObservableCollection<DepthParameters> _depthPresets;
        /// <summary>
        /// Backing field for SelectedDepthParameters. It is null until the constructor selects the
        /// appended entry, so that first assignment always passes the setter's equality check and
        /// runs the change handler.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private DepthParameters _selectedDepthPresets;

        /// <summary>
        /// Reference to the UserPreferences object taken right after loading and before
        /// ReloadUserPreferences. OnClosingCommand compares the live Preferences against it, and
        /// this class never assigns it again, so it is the only baseline for deciding whether to
        /// save on close.
        /// </summary>
        private CMPreferences PreferencesBackup;

        #endregion

        #region Object model

        /// <summary>
        /// The application preferences.
        /// </summary>
        public Preferences<CMPreferences> Settings
        {
            get { return _settings; }
            // The setter is private and is assigned only in the constructor, so later changes such
            // as the reset command act on the existing Settings object rather than swapping in a
            // new one.
            private set
            {
                // Equals here is object.Equals: two nulls count as equal, one null against an
                // object does not, and otherwise the settings type's own Equals decides. On a
                // match the setter exits before any notification.
                if (Equals(Settings, value))
                    return;

                // Stored before any notification, so a handler that reads a pass-through property
                // during the notifications already sees the new Settings object.
                _settings = value;
                // Each pass-through property below reads through Preferences, which is
                // Settings.UserPreferences, so replacing Settings invalidates all of them and each
                // is announced by its PropertyNames entry. A new preference property needs an
                // entry here as well as its own setter notification. Otherwise bound controls keep
                // the old value after Settings is assigned.
                OnPropertyChanged(PropertyNames.Preferences);
                OnPropertyChanged(PropertyNames.ShowGalleryAtStartup);
                OnPropertyChanged(PropertyNames.AutoDetectHexagonalFractions);
                OnPropertyChanged(PropertyNames.AutoBondingIgnoreAnionAnionBonds);
                OnPropertyChanged(PropertyNames.AutoBondingIgnoreCationCationBonds);
                OnPropertyChanged(PropertyNames.AutoGenerateBondsOnFileImport);
                OnPropertyChanged(PropertyNames.ExtendCloseContactsDistance);
                OnPropertyChanged(PropertyNames.MaxUndoBufferSizePerWindow);
                OnPropertyChanged(PropertyNames.UseUndoCommand);
                OnPropertyChanged(PropertyNames.AutoCentreWindow);
                OnPropertyChanged(PropertyNames.HideSidebarsInFullScreenMode);
                OnPropertyChanged(PropertyNames.ShowToolstrip);
                OnPropertyChanged(PropertyNames.ShowStructuresList);
                OnPropertyChanged(PropertyNames.StructuresListMode);
                OnPropertyChanged(PropertyNames.ShowInspector);
                OnPropertyChanged(PropertyNames.InspectorTabChoice);
                OnPropertyChanged(PropertyNames.ShowLog);
                OnPropertyChanged(PropertyNames.UseVerticalLayout);
                OnPropertyChanged(PropertyNames.ShowGrid);
                OnPropertyChanged(PropertyNames.ShowLegend);
                OnPropertyChanged(PropertyNames.LegendDockChoice);
                OnPropertyChanged(PropertyNames.LegendShowBackground);
                OnPropertyChanged(PropertyNames.LegendShowFrame);
                OnPropertyChanged(PropertyNames.ShowScaleBar);
                OnPropertyChanged(PropertyNames.ScaleBarDockChoice);
                OnPropertyChanged(PropertyNames.TitlePosition);
                OnPropertyChanged(PropertyNames.UseLatestOpenGL);
                OnPropertyChanged(PropertyNames.UseGraphicsSafetyMode);
                OnPropertyChanged(PropertyNames.UseFastRotationMode);
                OnPropertyChanged(PropertyNames.TurnOffDepthFadingOnFastRotation);
                OnPropertyChanged(PropertyNames.ExportGraphicsResolution);
                OnPropertyChanged(PropertyNames.SphereStyle);
                OnPropertyChanged(PropertyNames.BallAndStickSphereRadiusFrac);
                OnPropertyChanged(PropertyNames.MinBallAndStickSphereRadius);
                OnPropertyChanged(PropertyNames.SphereTranslucency);
                OnPropertyChanged(PropertyNames.EllipsoidStyle);
                OnPropertyChanged(PropertyNames.EllipsoidProbability);
                OnPropertyChanged(PropertyNames.EllipsoidSphereRadius);
                OnPropertyChanged(PropertyNames.BondStyle);
                OnPropertyChanged(PropertyNames.BondShowLabel);
                OnPropertyChanged(PropertyNames.BondColor1);
                OnPropertyChanged(PropertyNames.BondColor2);
                OnPropertyChanged(PropertyNames.BondRadiusFrac);
                OnPropertyChanged(PropertyNames.StickRadiusFrac);
                OnPropertyChanged(PropertyNames.ThinBondRadiusFrac);
                OnPropertyChanged(PropertyNames.PolyhedronStyle);
                OnPropertyChanged(PropertyNames.AnionPolyhedraStyle);
                OnPropertyChanged(PropertyNames.AllowConcavePolyhedra);
                OnPropertyChanged(PropertyNames.UseCurvatureShadingForPolyhedra);
                OnPropertyChanged(PropertyNames.MaxPolyhedralOutOfPlaneTolerance);
                OnPropertyChanged(PropertyNames.PolyhedronFrameStyle);
                OnPropertyChanged(PropertyNames.PolyhedronFrameWidth);
                OnPropertyChanged(PropertyNames.PolyhedronTranslucency);
                OnPropertyChanged(PropertyNames.UseEllipsoidsInPolyhedra);
                OnPropertyChanged(PropertyNames.ShowUnitCellFrame);
                OnPropertyChanged(PropertyNames.UnitCellFrameStyle);
                OnPropertyChanged(PropertyNames.UnitCellFrameColor);
                OnPropertyChanged(PropertyNames.UnitCellFrameWidth);
                OnPropertyChanged(PropertyNames.UnitCellFrameEmphasizeFrontEdges);
                OnPropertyChanged(PropertyNames.UnitCellFillFaces);
                OnPropertyChanged(PropertyNames.UnitCellFaceColor);
                OnPropertyChanged(PropertyNames.UnitCellFaceOpacity);
                OnPropertyChanged(PropertyNames.SingleUnitCellFrame);
                OnPropertyChanged(PropertyNames.UnitCellFrameShowLabels);
                OnPropertyChanged(PropertyNames.UnitCellFrameOverlapCorrection);
                OnPropertyChanged(PropertyNames.ShowAxesLabels);
                OnPropertyChanged(PropertyNames.AxialVectorXColor);
                OnPropertyChanged(PropertyNames.AxialVectorYColor);
                OnPropertyChanged(PropertyNames.AxialVectorZColor);
                OnPropertyChanged(PropertyNames.AxialVectorPosition);
                OnPropertyChanged(PropertyNames.ShowAxesCones);
                OnPropertyChanged(PropertyNames.ShowAxes);
                OnPropertyChanged(PropertyNames.FitAxesSnugly);
                OnPropertyChanged(PropertyNames.AxesInsetAmount);
                OnPropertyChanged(PropertyNames.AxialVectorType);
                OnPropertyChanged(PropertyNames.AxesShaftLengthFactor);
                OnPropertyChanged(PropertyNames.AxesWidthFactor);
                OnPropertyChanged(PropertyNames.AxesFontSize);
                // The derived font description appears in this list too, because it is computed
                // from name and size on every read rather than stored, and must be re-read once
                // Settings changes.
                OnPropertyChanged(PropertyNames.AxesFontDescription);
                OnPropertyChanged(PropertyNames.AxesFontName);
                OnPropertyChanged(PropertyNames.AxesFontStyle);
                OnPropertyChanged(PropertyNames.LabelFontDescription);
                OnPropertyChanged(PropertyNames.AtomLabelType);
                OnPropertyChanged(PropertyNames.AtomLabelPosition);
                OnPropertyChanged(PropertyNames.AtomLabelAutoPosition);
                OnPropertyChanged(PropertyNames.ShowSurface);
                OnPropertyChanged(PropertyNames.SurfaceType);
                OnPropertyChanged(PropertyNames.SurfaceProbeRadius);
                OnPropertyChanged(PropertyNames.SurfaceColor);
                OnPropertyChanged(PropertyNames.SurfaceOpacity);
                // The read-only properties, such as the lattice plane indices here and the
                // reflectivities further down, get their only notification from this list, since
                // they have no setters of their own.
                OnPropertyChanged(PropertyNames.LatticePlaneIndices);
                OnPropertyChanged(PropertyNames.LatticePlaneColor);
                OnPropertyChanged(PropertyNames.LatticePlaneOpacity);
                OnPropertyChanged(PropertyNames.ShowMultipleLatticePlanes);
                OnPropertyChanged(PropertyNames.LatticePlaneEdgeWidth);
                OnPropertyChanged(PropertyNames.VolumeDisplayMode);
                OnPropertyChanged(PropertyNames.VolumeColorScale);
                OnPropertyChanged(PropertyNames.VolumeMinSurfaceColor);
                OnPropertyChanged(PropertyNames.VolumeMaxSurfaceColor);
                OnPropertyChanged(PropertyNames.VolumeTruncationColor);
                OnPropertyChanged(PropertyNames.VolumeMinThreshold);
                OnPropertyChanged(PropertyNames.VolumeMaxThreshold);
                OnPropertyChanged(PropertyNames.VolumePointSize);
                OnPropertyChanged(PropertyNames.VolumeOpacity);
                OnPropertyChanged(PropertyNames.VolumeShowAbsoluteValues);
                OnPropertyChanged(PropertyNames.VolumeShowSaturation);
                OnPropertyChanged(PropertyNames.AtomBondLineWidth);
                OnPropertyChanged(PropertyNames.BackColor);
                OnPropertyChanged(PropertyNames.UseBackGradient);
                OnPropertyChanged(PropertyNames.BackGradientStartColor);
                OnPropertyChanged(PropertyNames.BackGradientStopColor);
                OnPropertyChanged(PropertyNames.BackGradientStyle);
                OnPropertyChanged(PropertyNames.BackGradientAngle);
                OnPropertyChanged(PropertyNames.BackGradientScale);
                OnPropertyChanged(PropertyNames.AtomReflectivity);
                OnPropertyChanged(PropertyNames.BondReflectivity);
                OnPropertyChanged(PropertyNames.PolyhedronReflectivity);
                OnPropertyChanged(PropertyNames.LatticePlaneReflectivity);
                OnPropertyChanged(PropertyNames.SurfaceReflectivity);
                OnPropertyChanged(PropertyNames.AxesReflectivity);
                OnPropertyChanged(PropertyNames.UseSpotlight1);
                OnPropertyChanged(PropertyNames.PointIntensity1);
                OnPropertyChanged(PropertyNames.LightDirection1);
                OnPropertyChanged(PropertyNames.UseSpotlight2);
                OnPropertyChanged(PropertyNames.PointIntensity2);
                OnPropertyChanged(PropertyNames.LightDirection2);
                OnPropertyChanged(PropertyNames.UseSpotlight3);
                OnPropertyChanged(PropertyNames.PointIntensity3);
                OnPropertyChanged(PropertyNames.LightDirection3);
                OnPropertyChanged(PropertyNames.UseSpotlight4);
                OnPropertyChanged(PropertyNames.LightDirection4);
                OnPropertyChanged(PropertyNames.PointIntensity4);
                OnPropertyChanged(PropertyNames.AmbientIntensity);
                OnPropertyChanged(PropertyNames.UseAmbientLighting);
                OnPropertyChanged(PropertyNames.UseDepthFading);
                OnPropertyChanged(PropertyNames.DepthOpacityLower);
                OnPropertyChanged(PropertyNames.DepthOpacityUpper);
                OnPropertyChanged(PropertyNames.DepthBaseLower);
                OnPropertyChanged(PropertyNames.DepthBaseUpper);
                OnPropertyChanged(PropertyNames.DepthPlateauLower);
                OnPropertyChanged(PropertyNames.DepthPlateauUpper);
                OnPropertyChanged(PropertyNames.UsePerspective);
                OnPropertyChanged(PropertyNames.ViewDistance);
                OnPropertyChanged(PropertyNames.AutoCalculateViewDistance);
                OnPropertyChanged(PropertyNames.UserViewDistance);
                OnPropertyChanged(PropertyNames.UseStereo);
                OnPropertyChanged(PropertyNames.StereoMode);
                OnPropertyChanged(PropertyNames.UseRedBlueGreyscale);
                OnPropertyChanged(PropertyNames.StereoSeparation);
                OnPropertyChanged(PropertyNames.StereoStandout);
                OnPropertyChanged(PropertyNames.AutoShowSimulationEnergyWindow);
                OnPropertyChanged(PropertyNames.VibrationalSpectraInvertXAxis);
                OnPropertyChanged(PropertyNames.VibrationalSpectraInvertYAxis);
                OnPropertyChanged(PropertyNames.VibrationalSpectraPeakType);
                OnPropertyChanged(PropertyNames.VibrationalSpectraPeakWidth);

                // During construction Updating is still true, so this call returns without saving.
                // Only the constructor assigns Settings, so in this class the call never reaches
                // Settings.Save.
                OnCheckForUpdatesChanged();
                OnPropertyChanged(PropertyNames.CheckForUpdates);
                // Settings itself is announced last, after all the names that depend on it.
                OnPropertyChanged(PropertyNames.Settings);
            }
        }

        /// <summary>
        /// The subset of the application preferences that the user 
        /// can set via the preferences window.
        /// </summary>
        public CMPreferences Preferences => Settings.UserPreferences;

        /// <summary>
        /// True while the constructor runs. OnCheckForUpdatesChanged checks it, so that loading the
        /// settings and raising the Settings notifications does not immediately write them back.
        /// </summary>
        private bool Updating;                           //internal flag

        #endregion

        #region Constructor

        /// <summary>
        /// The order of steps matters. Updating is raised before Settings is assigned, Settings
        /// must exist before anything reads Preferences, the backup reference is taken before
        /// ReloadUserPreferences, and Updating is cleared only at the end.
        /// </summary>
        public VMPreferences()
        {
            // Set before Settings is assigned, because the Settings setter calls
            // OnCheckForUpdatesChanged, and that call must not save during loading.
            Updating = true;
            // GetIsInDesignMode is true when a XAML designer hosts the view. The container is not
            // consulted there, so the view model can be constructed in the designer without the
            // services being registered.
            if (!DesignerProperties.GetIsInDesignMode(new DependencyObject()))
            {
                NavigationService = (INavigationService)ContainerLocator.Container.Resolve(typeof(INavigationService));
                DisplayMessage = (IDisplayMessage)ContainerLocator.Container.Resolve(typeof(IDisplayMessage));
            }

            // Assigning through the setter raises every property notification. No one can be
            // subscribed yet, because the object has not left its constructor, so those
            // notifications reach no listener.
            Settings = Preferences<CMPreferences>.Load(false);
            // Keeps the UserPreferences object that exists before the reload. On close this
            // reference is compared with whatever Preferences returns then. Edits are only
            // detectable if the two references point to distinct objects, because an object
            // compared with itself never shows a difference.
            PreferencesBackup = Settings.UserPreferences;
            // Called after the backup is taken. From here on Preferences reads
            // Settings.UserPreferences as it stands after the reload, and every view-model setter
            // writes into that object.
            Settings.ReloadUserPreferences();
            // Creates the child view model with no arguments. It is exposed through the VMElements
            // property for the elements part of the window.
            VMElements = new VMElements();
            // Each command wraps a private handler. A Prism DelegateCommand built without a
            // CanExecute delegate can always execute, so no button is ever disabled by these
            // commands.
            ResetPreferencesCommand = new DelegateCommand(OnResetPreferencesCommand);
            ClosingCommand = new DelegateCommand(() => OnClosingCommand());
            LabelFontCommand = new DelegateCommand(OnLabelFontCommand);
            AxesFontCommand = new DelegateCommand(OnAxesFontCommand);
            // The ObservableCollection constructor copies the items of the shared list into a new
            // collection. The Add below therefore extends only this window's list and leaves
            // VMDepthFading.DepthPresetsList as it was.
            DepthPresets = new ObservableCollection<DepthParameters>(VMDepthFading.DepthPresetsList);
            // The appended entry captures the six depth values loaded from preferences under the
            // fixed name Depth Presets. OnSelectedDepthParametersChanged recognises it by that
            // exact name and applies nothing when it is selected.
            DepthPresets.Add(new DepthParameters
            {
                DepthOpacityUpper = Preferences.DepthOpacityUpper,
                DepthBaseUpper = Preferences.DepthBaseUpper,
                DepthPlateauUpper = Preferences.DepthPlateauUpper,
                DepthPlateauLower = Preferences.DepthPlateauLower,
                DepthBaseLower = Preferences.DepthBaseLower,
                DepthOpacityLower = Preferences.DepthOpacityLower,
                Name = "Depth Presets"
            });
            // Selecting the appended entry runs OnSelectedDepthParametersChanged, which skips it
            // by name, so the loaded depth values stay as they are and the list opens showing the
            // appended entry.
            SelectedDepthParameters = DepthPresets.Last();
            // Cleared last. From here on any change to CheckForUpdates, whether through its
            // property or through a later Settings assignment, is saved at once.
            Updating = false; 
        }
        #endregion

        #region Commands

        /// <summary>
        /// The command to reset preferences to their factory settin.
        /// </summary>
        public ICommand ResetPreferencesCommand
        {
            get { return _resetPreferencesCommand; }
            // Like the other command setters, it is private and assigned once in the constructor.
            // The equality check only avoids a redundant notification if the same command were
            // assigned again.
            private set
            {
                if (Equals(_resetPreferencesCommand, value))
                    return;

                _resetPreferencesCommand = value;
                OnPropertyChanged(PropertyNames.ResetPreferencesCommand);
            }
        }

        /// <summary>
        /// The command to execute when the window is closed.
        /// </summary>
        public ICommand ClosingCommand
        {
            get { return _closingCommand; }
            private set
            {
                // Same pattern as the reset command: it is assigned once, and the check suppresses
                // a notification for an identical command.
                if (Equals(_closingCommand, value))
                    return;

                _closingCommand = value;
                OnPropertyChanged(PropertyNames.ClosingCommand);
            }
        }

        #endregion //Commands

        #region Event handlers

        /// <summary>
        /// Event handler to execute when the the window is closed.
        /// </summary>
        private void OnClosingCommand()
        {
            // Compares the live preferences with the backup through StaticReflection.IsEqual,
            // passing the member names of Elements and Toolbar along with the two objects. IsEqual
            // returning true means no difference was found, so save starts as false in that case.
            bool save = !StaticReflection.IsEqual(Preferences, PreferencesBackup, //check to see if anything has changed
                StaticReflection.GetMemberName<CMPreferences>(Preferences, p => p.Elements),
                StaticReflection.GetMemberName<CMPreferences>(Preferences, p => p.Toolbar));
            // Runs only when the reflective comparison found no difference. Elements is then
            // checked on its own, item by item.
            if (!save)
            {
                // If the live Elements is null, this check is skipped and save stays false
                // whatever the backup holds. For example, a null live list against a backup with
                // three entries gives no save from here.
                if (Preferences.Elements != null)
                {
                    // A live list against a null backup always counts as a change. Otherwise
                    // SequenceEqual compares the two lists in order, using the element type's
                    // default equality. Equal lengths with the same items in a different order
                    // therefore also count as a change.
                    if (PreferencesBackup.Elements == null)
                        save = true;
                    else
                        save = !PreferencesBackup.Elements.SequenceEqual(Preferences.Elements);
                }
            }
            // Save(true, false) is used here, while the CheckForUpdates path calls Save(false,
            // true). When no difference is found, Save is not called, so closing without edits
            // writes nothing.
            if (save)
                Settings.Save(true, false);
        }

        /// <summary>
        /// Event handler to execute when the reset preferences command is activated.
        /// </summary>
        private void OnResetPreferencesCommand()
        {
            // Show returns a bool, and only true continues. Declining the prompt therefore leaves
            // every preference untouched and raises no notification.
            if (DisplayMessage.Show("Reset your preferences", "Are you sure you want to reset your preferences " +
                                                              "with the factory settings?"))
            {
                // Reset(false) acts on the existing Settings object, so the Settings setter and
                // its notification list do not run here. The closing handler later compares
                // against PreferencesBackup, so reset values that differ from the backup are saved
                // when the window closes.
                Settings.Reset(false);
                RaisePropertyChanged("");
            }
        }
        #endregion //Event handlers

        #region Fonts

        /// <summary>
        /// The command to activate to set the label font via the menu.
        /// </summary>
        public ICommand LabelFontCommand
        {
            get { return _labelFontCommand; }
            private set
            {
                // Assigned once in the constructor; the check avoids re-announcing the same
                // command.
                if (Equals(_labelFontCommand, value))
                    return;

                _labelFontCommand = value;
                OnPropertyChanged(PropertyNames.LabelFontCommand);
            }
        }

        /// <summary>
        /// The label font as a text string with size - e.g.Times New Roman - 10
        /// </summary>
        public string LabelFontDescription
        {
            get
            {
                // Uses the invariant culture, so the decimal separator is always a period. For
                // example, Arial at a fractional size of 10.5 gives Arial - 10.5 in every locale.
                // The text is computed from Preferences on each read, so any code that changes the
                // label font name or size must raise this property by hand.
                return string.Format(CultureInfo.InvariantCulture,
                    "{0} - {1}", Preferences.LabelFontName, Preferences.LabelFontSize);
            }
        }

        /// <summary>
        /// Event handler for the LabelFontCommand - activates a menu window allowing the
        /// user to set attributes for a typeface
        /// </summary>
        private void OnLabelFontCommand()
        {
            // navInput carries the current font to the dialog. navOutput starts empty and is read
            // back under the same Font key once the dialog reports success.
            NavigationParameters navOutput = new NavigationParameters();
            NavigationParameters navInput = new NavigationParameters();
            // Seeds the dialog with the stored name and size. The typeface comes from
            // FontUtils.GetTypeface, given the stored weight, the style converted to its string
            // name, and the stretch.
            CMFont cmfont = new CMFont(Preferences.LabelFontName)
            {
                Size = Preferences.LabelFontSize,
                FamilyTypeface = FontUtils.GetTypeface(Preferences.LabelFontName, Preferences.LabelFontStyle.Weight,
                                    Preferences.LabelFontStyle.Style.ToString(), Preferences.LabelFontStyle.Stretch)
            };
            navInput.Add("Font", cmfont);
            // ShowFonts returns a nullable bool. Only true applies the choice, so both false and
            // null leave the stored font unchanged.
            bool? result = NavigationService.ShowFonts(navInput, navOutput);
            if (result == true)
            {
                // The as cast gives null when the entry is not a CMFont. The lines that follow
                // read FamilyName, Size and Typeface from it directly.
                cmfont = navOutput["Font"] as CMFont;
                // Writes straight into Preferences, because there are no view-model properties for
                // the label font. No per-property notifications fire here, which is why the
                // description is raised by hand at the end.
                Preferences.LabelFontName = cmfont.FamilyName;
                Preferences.LabelFontSize = cmfont.Size;
                // CMFontStyle.FromTypeface converts the chosen typeface back into the stored style
                // form. That form is what supplies the weight, style and stretch when the dialog
                // is seeded next time.
                Preferences.LabelFontStyle = CMFontStyle.FromTypeface(cmfont.Typeface);
                // GetMemberName takes the property name from the lambda, so the raised name keeps
                // matching LabelFontDescription if that property is renamed.
                RaisePropertyChanged(StaticReflection.GetMemberName<VMPreferences>(this, v => v.LabelFontDescription));
            }
        }

        /// <summary>
        /// The command to activate to set the axes font via the menu.
        /// </summary>
        public ICommand AxesFontCommand
        {
            get { return _axesFontCommand; }
            private set
            {
                // Assigned once in the constructor; the check avoids re-announcing the same
                // command.
                if (Equals(_axesFontCommand, value))
                    return;

                _axesFontCommand = value;
                OnPropertyChanged(PropertyNames.AxesFontCommand);
            }
        }

        /// <summary>
        /// The axes label font as a text string with size - e.g.Times New Roman - 10
        /// </summary>
        public string AxesFontDescription
        {
            get
            {
                // Same format as the label description, but read through the AxesFontName and
                // AxesFontSize properties. For example, Consolas at 12 gives Consolas - 12. Their
                // setters raise this property, so the shown text follows edits made through them.
                return string.Format(CultureInfo.InvariantCulture,
                    "{0} - {1}", AxesFontName, AxesFontSize);
            }
        }

        /// <summary>
        /// Event handler for the AxesFontCommand - activates a menu window allowing the
        /// user to set attributes for a typeface
        /// </summary>
        private void OnAxesFontCommand()
        {
            NavigationParameters navOutput = new NavigationParameters();
            NavigationParameters navInput = new NavigationParameters();
            // Unlike the label font, it is seeded from the view-model properties AxesFontName,
            // AxesFontSize and AxesFontStyle. Those properties read the same stored preferences.
            CMFont cmfont = new CMFont(AxesFontName)
            {
                Size = AxesFontSize,
                FamilyTypeface = FontUtils.GetTypeface(AxesFontName, AxesFontStyle.Weight,
                                    AxesFontStyle.Style.ToString(), AxesFontStyle.Stretch)
            };
            navInput.Add("Font", cmfont);
            bool? result = NavigationService.ShowFonts(navInput, navOutput);
            if (result == true)
            {
                cmfont = navOutput["Font"] as CMFont;
                // Assigned through the view-model setters, so each one writes and notifies only
                // when its value actually differs. The name and size setters also raise
                // AxesFontDescription themselves.
                AxesFontName = cmfont.FamilyName;
                AxesFontSize = cmfont.Size;
                AxesFontStyle = CMFontStyle.FromTypeface(cmfont.Typeface);
                // Raised unconditionally after the three assignments, so the description may be
                // announced here in addition to the notifications already sent by the name and
                // size setters.
                RaisePropertyChanged(StaticReflection.GetMemberName<VMPreferences>(this, v => v.AxesFontDescription));
            }
        }
        #endregion

        #region Depth fading presets (FogModes)

        /// <summary>
        /// The depth fading presets
        /// </summary>
        public ObservableCollection<DepthParameters> DepthPresets
        {
            get { return _depthPresets; }
            private set
            {
                // Assigned only in the constructor. The collection itself raises change events for
                // adds, so the view sees the appended entry without a new assignment.
                if (Equals(_depthPresets, value))
                    return;

                _depthPresets = value;
                OnPropertyChanged(PropertyNames.DepthPresets);
            }
        }

        /// <summary>
        /// the depth fading preset currently selected.
        /// </summary>
        public DepthParameters SelectedDepthParameters
        {
            get { return _selectedDepthPresets; }
            set
            {
                // Picking the entry that is already selected exits here, so no depth values are
                // copied.
                if (Equals(_selectedDepthPresets, value))
                    return;

                _selectedDepthPresets = value;
                // The handler runs before the notification and may reassign
                // SelectedDepthParameters. Take choosing a built-in preset: the field becomes that
                // preset and the handler copies its six values. It then selects the appended
                // entry, whose nested pass notifies with the appended entry selected. This outer
                // notification fires afterwards and also reports the appended entry, so the list
                // shows the appended entry again.
                OnSelectedDepthParametersChanged();
                OnPropertyChanged(PropertyNames.SelectedDepthParameters);
            }
        }

        /// <summary>
        /// Event handler for when a depth fading preset has been selected.
        /// </summary>
        private void OnSelectedDepthParametersChanged()
        {
            // Name is compared as an exact, case-sensitive string. Any preset carrying this name
            // is skipped, as is the appended entry from the constructor, and nothing is applied
            // for it.
            if ( SelectedDepthParameters.Name != "Depth Presets")
            {
                // Each value goes through its view-model setter, so only values that differ from
                // the current ones are written and announced.
                DepthBaseLower = SelectedDepthParameters.DepthBaseLower;
                DepthBaseUpper = SelectedDepthParameters.DepthBaseUpper;
                DepthOpacityLower = SelectedDepthParameters.DepthOpacityLower;
                DepthOpacityUpper = SelectedDepthParameters.DepthOpacityUpper;
                DepthPlateauLower = SelectedDepthParameters.DepthPlateauLower;
                DepthPlateauUpper = SelectedDepthParameters.DepthPlateauUpper;
                // Returns the selection to the appended entry, so picking the same preset again
                // still counts as a change and applies it. The nested call sees the fixed name and
                // stops, which ends the recursion. The appended entry keeps the values captured at
                // construction, not the ones just applied.
                SelectedDepthParameters = DepthPresets.Last();
            }
        }

        #endregion

        #region Child view models.

        /// <summary>
        /// The view model associated with the VwElements part of the VwPreferences window, providing 
        /// the models that the user can use to display and set element attributes.  
        /// </summary>
        public VMElements VMElements
        {
            get { return _VMElements; }
            private set
            {
                // Assigned once in the constructor; the check suppresses a repeat notification for
                // the same child.
                if (Equals(_VMElements, value))
                    return;

                _VMElements = value;
                OnPropertyChanged(PropertyNames.VMElements);
            }
        }
        #endregion

        #region Model metadata

        /// <summary>
        /// Saves at once with Save(false, true) whenever CheckForUpdates changes after
        /// construction, independently of the closing handler. While Updating is true it returns,
        /// which covers the call from the Settings setter during loading.
        /// </summary>
        private void OnCheckForUpdatesChanged()
        {
            if (Updating)
                return;

            Settings.Save(false, true);
        }


        /// <summary>
        /// Template for the pass-through properties below. The getter reads Preferences, and the
        /// setter returns when the new value equals the current one, then writes the preference and
        /// raises one PropertyNames notification. The early return stops a two-way binding from
        /// re-announcing the value it just pushed. None of these setters save; their changes are
        /// stored only by the closing handler.
        /// </summary>
        public bool ShowGalleryAtStartup 
            { get => Preferences.ShowGalleryAtStartup; 
                set
                {
                    if (ShowGalleryAtStartup == value)
                        return;
                    Preferences.ShowGalleryAtStartup = value;
                    OnPropertyChanged(PropertyNames.ShowGalleryAtStartup);
                }
        }

        /// <summary>
        /// Reads and writes Settings directly rather than Preferences. Unlike the other
        /// preferences, it saves as soon as it changes, through OnCheckForUpdatesChanged.
        /// </summary>
        public bool CheckForUpdates
        {
            get => Settings.CheckForUpdates;
            set
            {
                if (CheckForUpdates == value)
                    return;
                Settings.CheckForUpdates = value;
                // Called before the notification, so the save has already been requested by the
                // time listeners hear about the change.
                OnCheckForUpdatesChanged();
                OnPropertyChanged(PropertyNames.CheckForUpdates);
            }
        }
        /// <summary>
        /// The auto-bonding and import flags below are plain bool pass-throughs. Toggling one only
        /// changes the stored value, and the change waits for the closing comparison to be saved.
        /// </summary>
        public bool AutoDetectHexagonalFractions 
            { get => Preferences.AutoDetectHexagonalFractions; 
                set
                {
                    if (AutoDetectHexagonalFractions == value)
                        return;
                    Preferences.AutoDetectHexagonalFractions = value;
                    OnPropertyChanged(PropertyNames.AutoDetectHexagonalFractions);
                }
        }
        public bool AutoBondingIgnoreAnionAnionBonds 
            { get => Preferences.AutoBondingIgnoreAnionAnionBonds; 
                set
                {
                    if (AutoBondingIgnoreAnionAnionBonds == value)
                        return;
                    Preferences.AutoBondingIgnoreAnionAnionBonds = value;
                    OnPropertyChanged(PropertyNames.AutoBondingIgnoreAnionAnionBonds);
                }
        }
        public bool AutoBondingIgnoreCationCationBonds 
            { get => Preferences.AutoBondingIgnoreCationCationBonds; 
                set
                {
                    if (AutoBondingIgnoreCationCationBonds == value)
                        return;
                    Preferences.AutoBondingIgnoreCationCationBonds = value;
                    OnPropertyChanged(PropertyNames.AutoBondingIgnoreCationCationBonds);
                }
        }
        public bool AutoGenerateBondsOnFileImport 
            { get => Preferences.AutoGenerateBondsOnFileImport; 
                set
                {
                    if (AutoGenerateBondsOnFileImport == value)
                        return;
                    Preferences.AutoGenerateBondsOnFileImport = value;
                    OnPropertyChanged(PropertyNames.AutoGenerateBondsOnFileImport);
                }
        }
        /// <summary>
        /// Double setters compare with ==, which is exact. For example, 1.0 and 1.0000000001 count
        /// as different and are written. NaN never equals itself, so assigning NaN always writes
        /// and notifies.
        /// </summary>
        public double ExtendCloseContactsDistance 
            { get => Preferences.ExtendCloseContactsDistance; 
                set
                {
                    if (ExtendCloseContactsDistance == value)
                        return;
                    Preferences.ExtendCloseContactsDistance = value;
                    OnPropertyChanged(PropertyNames.ExtendCloseContactsDistance);
                }
        }
        /// <summary>
        /// Stored as a double like the other numeric preferences, so a fractional value from the
        /// view is kept as given. The same exact == check applies.
        /// </summary>
        public double MaxUndoBufferSizePerWindow 
            { get => Preferences.MaxUndoBufferSizePerWindow; 
                set
                {
                    if (MaxUndoBufferSizePerWindow == value)
                        return;
                    Preferences.MaxUndoBufferSizePerWindow = value;
                    OnPropertyChanged(PropertyNames.MaxUndoBufferSizePerWindow);
                }
        }
        public bool UseUndoCommand 
            { get => Preferences.UseUndoCommand; 
                set
                {
                    if (UseUndoCommand == value)
                        return;
                    Preferences.UseUndoCommand = value;
                    OnPropertyChanged(PropertyNames.UseUndoCommand);
                }
        }
        public bool AutoCentreWindow 
            { get => Preferences.AutoCentreWindow; 
                set
                {
                    if (AutoCentreWindow == value)
                        return;
                    Preferences.AutoCentreWindow = value;
                    OnPropertyChanged(PropertyNames.AutoCentreWindow);
                }
        }
        public bool HideSidebarsInFullScreenMode 
            { get => Preferences.HideSidebarsInFullScreenMode; 
                set
                {
                    if (HideSidebarsInFullScreenMode == value)
                        return;
                    Preferences.HideSidebarsInFullScreenMode = value;
                    OnPropertyChanged(PropertyNames.HideSidebarsInFullScreenMode);
                }
        }
        public bool ShowToolstrip 
            { get => Preferences.ShowToolstrip; 
                set
                {
                    if (ShowToolstrip == value)
                        return;
                    Preferences.ShowToolstrip = value;
                    OnPropertyChanged(PropertyNames.ShowToolstrip);
                }
        }
        public bool ShowStructuresList 
            { get => Preferences.ShowStructuresList; 
                set
                {
                    if (ShowStructuresList == value)
                        return;
                    Preferences.ShowStructuresList = value;
                    OnPropertyChanged(PropertyNames.ShowStructuresList);
                }
        }
        /// <summary>
        /// Enum setters compare the underlying values with ==. A number cast to the enum outside
        /// its named members is accepted and stored like any other value.
        /// </summary>
        public CMStructuresListMode StructuresListMode 
            { get => Preferences.StructuresListMode; 
                set
                {
                    if (StructuresListMode == value)
                        return;
                    Preferences.StructuresListMode = value;
                    OnPropertyChanged(PropertyNames.StructuresListMode);
                }
        }
        public bool ShowInspector 
            { get => Preferences.ShowInspector; 
                set
                {
                    if (ShowInspector == value)
                        return;
                    Preferences.ShowInspector = value;
                    OnPropertyChanged(PropertyNames.ShowInspector);
                }
        }
        /// <summary>
        /// The ordinal comparison is exact and case-sensitive, so Bonds and bonds are different
        /// values and the second one is written. Two nulls compare equal, so assigning null over
        /// null is ignored.
        /// </summary>
        public string InspectorTabChoice 
            { get => Preferences.InspectorTabChoice; 
                set
                {
                    if (string.Equals(InspectorTabChoice, value, StringComparison.Ordinal))
                        return;
                    Preferences.InspectorTabChoice = value;
                    OnPropertyChanged(PropertyNames.InspectorTabChoice);
                }
        }
        public bool ShowLog 
            { get => Preferences.ShowLog; 
                set
                {
                    if (ShowLog == value)
                        return;
                    Preferences.ShowLog = value;
                    OnPropertyChanged(PropertyNames.ShowLog);
                }
        }
        public bool UseVerticalLayout 
            { get => Preferences.UseVerticalLayout; 
                set
                {
                    if (UseVerticalLayout == value)
                        return;
                    Preferences.UseVerticalLayout = value;
                    OnPropertyChanged(PropertyNames.UseVerticalLayout);
                }
        }
        public bool ShowGrid 
            { get => Preferences.ShowGrid; 
                set
                {
                    if (ShowGrid == value)
                        return;
                    Preferences.ShowGrid = value;
                    OnPropertyChanged(PropertyNames.ShowGrid);
                }
        }
        public bool ShowLegend 
            { get => Preferences.ShowLegend; 
                set
                {
                    if (ShowLegend == value)
                        return;
                    Preferences.ShowLegend = value;
                    OnPropertyChanged(PropertyNames.ShowLegend);
                }
        }
        /// <summary>
        /// LegendDockChoice, ScaleBarDockChoice and TitlePosition share the CMDockChoice enum. The
        /// title position is meant to be picked from the shorter list that
        /// StructureTitleDockChoices returns.
        /// </summary>
        public CMDockChoice LegendDockChoice 
            { get => Preferences.LegendDockChoice; 
                set
                {
                    if (LegendDockChoice == value)
                        return;
                    Preferences.LegendDockChoice = value;
                    OnPropertyChanged(PropertyNames.LegendDockChoice);
                }
        }
        public bool LegendShowBackground 
            { get => Preferences.LegendShowBackground; 
                set
                {
                    if (LegendShowBackground == value)
                        return;
                    Preferences.LegendShowBackground = value;
                    OnPropertyChanged(PropertyNames.LegendShowBackground);
                }
        }
        public bool LegendShowFrame 
            { get => Preferences.LegendShowFrame; 
                set
                {
                    if (LegendShowFrame == value)
                        return;
                    Preferences.LegendShowFrame = value;
                    OnPropertyChanged(PropertyNames.LegendShowFrame);
                }
        }
        public bool ShowScaleBar 
            { get => Preferences.ShowScaleBar; 
                set
                {
                    if (ShowScaleBar == value)
                        return;
                    Preferences.ShowScaleBar = value;
                    OnPropertyChanged(PropertyNames.ShowScaleBar);
                }
        }
        public CMDockChoice ScaleBarDockChoice 
            { get => Preferences.ScaleBarDockChoice; 
                set
                {
                    if (ScaleBarDockChoice == value)
                        return;
                    Preferences.ScaleBarDockChoice = value;
                    OnPropertyChanged(PropertyNames.ScaleBarDockChoice);
                }
        }
        public CMDockChoice TitlePosition 
            { get => Preferences.TitlePosition; 
                set
                {
                    if (TitlePosition == value)
                        return;
                    Preferences.TitlePosition = value;
                    OnPropertyChanged(PropertyNames.TitlePosition);
                }
        }
        /// <summary>
        /// Builds a new sequence on every read. Enum.GetValues returns the members ordered by their
        /// underlying value, and Except removes the two middle positions while keeping that order.
        /// Except also drops repeated values, so members that share a value appear once.
        /// </summary>
        public IEnumerable<CMDockChoice> StructureTitleDockChoices
        {
            get
            {
                return
                    Enum.GetValues(typeof(CMDockChoice))
                        .Cast<CMDockChoice>()
                        .Except(new List<CMDockChoice>
                                    {
                                        CMDockChoice.kLegendDockChoiceMiddleLeft,
                                        CMDockChoice.kLegendDockChoiceMiddleRight
                                    });
            }
        }
        /// <summary>
        /// Always true, so UseLatestOpenGL currently returns the stored flag unchanged.
        /// </summary>
        public bool CanUseLatestGraphics { get { return true; } }

        /// <summary>
        /// The getter ANDs the stored flag with CanUseLatestGraphics, while the setter writes the
        /// raw value. The equality check compares against the ANDed result, not against the stored
        /// flag alone.
        /// </summary>
        public bool UseLatestOpenGL 
            { get => CanUseLatestGraphics && Preferences.UseLatestOpenGL; 
                set
                {
                    if (UseLatestOpenGL == value)
                        return;
                    Preferences.UseLatestOpenGL = value;
                    OnPropertyChanged(PropertyNames.UseLatestOpenGL);
                }
        }
        public bool UseGraphicsSafetyMode 
            { get => Preferences.UseGraphicsSafetyMode; 
                set
                {
                    if (UseGraphicsSafetyMode == value)
                        return;
                    Preferences.UseGraphicsSafetyMode = value;
                    OnPropertyChanged(PropertyNames.UseGraphicsSafetyMode);
                }
        }
        public bool UseFastRotationMode 
            { get => Preferences.UseFastRotationMode; 
                set
                {
                    if (UseFastRotationMode == value)
                        return;
                    Preferences.UseFastRotationMode = value;
                    OnPropertyChanged(PropertyNames.UseFastRotationMode);
                }
        }
        /// <summary>
        /// Kept separate from UseFastRotationMode and UseDepthFading. Setting one of these does not
        /// change the others here.
        /// </summary>
        public bool TurnOffDepthFadingOnFastRotation 
            { get => Preferences.TurnOffDepthFadingOnFastRotation; 
                set
                {
                    if (TurnOffDepthFadingOnFastRotation == value)
                        return;
                    Preferences.TurnOffDepthFadingOnFastRotation = value;
                    OnPropertyChanged(PropertyNames.TurnOffDepthFadingOnFastRotation);
                }
        }
        public double ExportGraphicsResolution 
            { get => Preferences.ExportGraphicsResolution; 
                set
                {
                    if (ExportGraphicsResolution == value)
                        return;
                    Preferences.ExportGraphicsResolution = value;
                    OnPropertyChanged(PropertyNames.ExportGraphicsResolution);
                }
        }
        /// <summary>
        /// The sphere and ellipsoid settings are independent pass-throughs. Choosing a style does
        /// not reset the radius, probability or translucency values in this class.
        /// </summary>
        public CMSphereStyle SphereStyle 
            { get => Preferences.SphereStyle; 
                set
                {
                    if (SphereStyle == value)
                        return;
                    Preferences.SphereStyle = value;
                    OnPropertyChanged(PropertyNames.SphereStyle);
                }
        }
        public double BallAndStickSphereRadiusFrac 
            { get => Preferences.BallAndStickSphereRadiusFrac; 
                set
                {
                    if (BallAndStickSphereRadiusFrac == value)
                        return;
                    Preferences.BallAndStickSphereRadiusFrac = value;
                    OnPropertyChanged(PropertyNames.BallAndStickSphereRadiusFrac);
                }
        }
        public double MinBallAndStickSphereRadius 
            { get => Preferences.MinBallAndStickSphereRadius; 
                set
                {
                    if (MinBallAndStickSphereRadius == value)
                        return;
                    Preferences.MinBallAndStickSphereRadius = value;
                    OnPropertyChanged(PropertyNames.MinBallAndStickSphereRadius);
                }
        }
        public double SphereTranslucency 
            { get => Preferences.SphereTranslucency; 
                set
                {
                    if (SphereTranslucency == value)
                        return;
                    Preferences.SphereTranslucency = value;
                    OnPropertyChanged(PropertyNames.SphereTranslucency);
                }
        }
        public CMEllipsoidStyle EllipsoidStyle 
            { get => Preferences.EllipsoidStyle; 
                set
                {
                    if (EllipsoidStyle == value)
                        return;
                    Preferences.EllipsoidStyle = value;
                    OnPropertyChanged(PropertyNames.EllipsoidStyle);
                }
        }
        public double EllipsoidProbability 
            { get => Preferences.EllipsoidProbability; 
                set
                {
                    if (EllipsoidProbability == value)
                        return;
                    Preferences.EllipsoidProbability = value;
                    OnPropertyChanged(PropertyNames.EllipsoidProbability);
                }
        }
        public double EllipsoidSphereRadius 
            { get => Preferences.EllipsoidSphereRadius; 
                set
                {
                    if (EllipsoidSphereRadius == value)
                        return;
                    Preferences.EllipsoidSphereRadius = value;
                    OnPropertyChanged(PropertyNames.EllipsoidSphereRadius);
                }
        }
        public CMBondStyle BondStyle 
            { get => Preferences.BondStyle; 
                set
                {
                    if (BondStyle == value)
                        return;
                    Preferences.BondStyle = value;
                    OnPropertyChanged(PropertyNames.BondStyle);
                }
        }
        public bool BondShowLabel 
            { get => Preferences.BondShowLabel; 
                set
                {
                    if (BondShowLabel == value)
                        return;
                    Preferences.BondShowLabel = value;
                    OnPropertyChanged(PropertyNames.BondShowLabel);
                }
        }
        /// <summary>
        /// Colours are compared with object.Equals(a, b). It returns true when both are null and
        /// false when only one is; otherwise CMColor's own Equals decides whether the setter exits
        /// early.
        /// </summary>
        public CMColor BondColor1 
            { get => Preferences.BondColor1; 
                set
                {
                    if (Equals(BondColor1, value))
                        return;
                    Preferences.BondColor1 = value;
                    OnPropertyChanged(PropertyNames.BondColor1);
                }
        }
        public CMColor BondColor2 
            { get => Preferences.BondColor2; 
                set
                {
                    if (Equals(BondColor2, value))
                        return;
                    Preferences.BondColor2 = value;
                    OnPropertyChanged(PropertyNames.BondColor2);
                }
        }
        /// <summary>
        /// The three bond radius fractions are separate stored values. None of these setters clamps
        /// or relates them, so any range is taken as given.
        /// </summary>
        public double BondRadiusFrac 
            { get => Preferences.BondRadiusFrac; 
                set
                {
                    if (BondRadiusFrac == value)
                        return;
                    Preferences.BondRadiusFrac = value;
                    OnPropertyChanged(PropertyNames.BondRadiusFrac);
                }
        }
        public double StickRadiusFrac 
            { get => Preferences.StickRadiusFrac; 
                set
                {
                    if (StickRadiusFrac == value)
                        return;
                    Preferences.StickRadiusFrac = value;
                    OnPropertyChanged(PropertyNames.StickRadiusFrac);
                }
        }
        public double ThinBondRadiusFrac 
            { get => Preferences.ThinBondRadiusFrac; 
                set
                {
                    if (ThinBondRadiusFrac == value)
                        return;
                    Preferences.ThinBondRadiusFrac = value;
                    OnPropertyChanged(PropertyNames.ThinBondRadiusFrac);
                }
        }
        /// <summary>
        /// PolyhedronStyle and AnionPolyhedraStyle share the CMPolyStyle enum but are stored and
        /// announced separately.
        /// </summary>
        public CMPolyStyle PolyhedronStyle 
            { get => Preferences.PolyhedronStyle; 
                set
                {
                    if (PolyhedronStyle == value)
                        return;
                    Preferences.PolyhedronStyle = value;
                    OnPropertyChanged(PropertyNames.PolyhedronStyle);
                }
        }
        public CMPolyStyle AnionPolyhedraStyle 
            { get => Preferences.AnionPolyhedraStyle; 
                set
                {
                    if (AnionPolyhedraStyle == value)
                        return;
                    Preferences.AnionPolyhedraStyle = value;
                    OnPropertyChanged(PropertyNames.AnionPolyhedraStyle);
                }
        }
        public bool AllowConcavePolyhedra 
            { get => Preferences.AllowConcavePolyhedra; 
                set
                {
                    if (AllowConcavePolyhedra == value)
                        return;
                    Preferences.AllowConcavePolyhedra = value;
                    OnPropertyChanged(PropertyNames.AllowConcavePolyhedra);
                }
        }
        public bool UseCurvatureShadingForPolyhedra 
            { get => Preferences.UseCurvatureShadingForPolyhedra; 
                set
                {
                    if (UseCurvatureShadingForPolyhedra == value)
                        return;
                    Preferences.UseCurvatureShadingForPolyhedra = value;
                    OnPropertyChanged(PropertyNames.UseCurvatureShadingForPolyhedra);
                }
        }
        public double MaxPolyhedralOutOfPlaneTolerance 
            { get => Preferences.MaxPolyhedralOutOfPlaneTolerance; 
                set
                {
                    if (MaxPolyhedralOutOfPlaneTolerance == value)
                        return;
                    Preferences.MaxPolyhedralOutOfPlaneTolerance = value;
                    OnPropertyChanged(PropertyNames.MaxPolyhedralOutOfPlaneTolerance);
                }
        }
        public CMPolyFrameStyle PolyhedronFrameStyle 
            { get => Preferences.PolyhedronFrameStyle; 
                set
                {
                    if (PolyhedronFrameStyle == value)
                        return;
                    Preferences.PolyhedronFrameStyle = value;
                    OnPropertyChanged(PropertyNames.PolyhedronFrameStyle);
                }
        }
        public double PolyhedronFrameWidth 
            { get => Preferences.PolyhedronFrameWidth; 
                set
                {
                    if (PolyhedronFrameWidth == value)
                        return;
                    Preferences.PolyhedronFrameWidth = value;
                    OnPropertyChanged(PropertyNames.PolyhedronFrameWidth);
                }
        }
        public double PolyhedronTranslucency 
            { get => Preferences.PolyhedronTranslucency; 
                set
                {
                    if (PolyhedronTranslucency == value)
                        return;
                    Preferences.PolyhedronTranslucency = value;
                    OnPropertyChanged(PropertyNames.PolyhedronTranslucency);
                }
        }
        public bool UseEllipsoidsInPolyhedra 
            { get => Preferences.UseEllipsoidsInPolyhedra; 
                set
                {
                    if (UseEllipsoidsInPolyhedra == value)
                        return;
                    Preferences.UseEllipsoidsInPolyhedra = value;
                    OnPropertyChanged(PropertyNames.UseEllipsoidsInPolyhedra);
                }
        }
        /// <summary>
        /// The unit-cell frame settings are independent flags, colours and widths. Showing or
        /// hiding the frame leaves its style, colour and width values as they are.
        /// </summary>
        public bool ShowUnitCellFrame 
            { get => Preferences.ShowUnitCellFrame; 
                set
                {
                    if (ShowUnitCellFrame == value)
                        return;
                    Preferences.ShowUnitCellFrame = value;
                    OnPropertyChanged(PropertyNames.ShowUnitCellFrame);
                }
        }
        public CMCellFrameStyle UnitCellFrameStyle 
            { get => Preferences.UnitCellFrameStyle; 
                set
                {
                    if (UnitCellFrameStyle == value)
                        return;
                    Preferences.UnitCellFrameStyle = value;
                    OnPropertyChanged(PropertyNames.UnitCellFrameStyle);
                }
        }
        public CMColor UnitCellFrameColor 
            { get => Preferences.UnitCellFrameColor; 
                set
                {
                    if (Equals(UnitCellFrameColor, value))
                        return;
                    Preferences.UnitCellFrameColor = value;
                    OnPropertyChanged(PropertyNames.UnitCellFrameColor);
                }
        }
        public double UnitCellFrameWidth 
            { get => Preferences.UnitCellFrameWidth; 
                set
                {
                    if (UnitCellFrameWidth == value)
                        return;
                    Preferences.UnitCellFrameWidth = value;
                    OnPropertyChanged(PropertyNames.UnitCellFrameWidth);
                }
        }
        public bool UnitCellFrameEmphasizeFrontEdges 
            { get => Preferences.UnitCellFrameEmphasizeFrontEdges; 
                set
                {
                    if (UnitCellFrameEmphasizeFrontEdges == value)
                        return;
                    Preferences.UnitCellFrameEmphasizeFrontEdges = value;
                    OnPropertyChanged(PropertyNames.UnitCellFrameEmphasizeFrontEdges);
                }
        }
        public bool UnitCellFillFaces 
            { get => Preferences.UnitCellFillFaces; 
                set
                {
                    if (UnitCellFillFaces == value)
                        return;
                    Preferences.UnitCellFillFaces = value;
                    OnPropertyChanged(PropertyNames.UnitCellFillFaces);
                }
        }
        public CMColor UnitCellFaceColor 
            { get => Preferences.UnitCellFaceColor; 
                set
                {
                    if (Equals(UnitCellFaceColor, value))
                        return;
                    Preferences.UnitCellFaceColor = value;
                    OnPropertyChanged(PropertyNames.UnitCellFaceColor);
                }
        }
        /// <summary>
        /// Opacity values are stored as given, with no clamping to any range in this setter.
        /// </summary>
        public double UnitCellFaceOpacity 
            { get => Preferences.UnitCellFaceOpacity; 
                set
                {
                    if (UnitCellFaceOpacity == value)
                        return;
                    Preferences.UnitCellFaceOpacity = value;
                    OnPropertyChanged(PropertyNames.UnitCellFaceOpacity);
                }
        }
        public bool SingleUnitCellFrame 
            { get => Preferences.SingleUnitCellFrame; 
                set
                {
                    if (SingleUnitCellFrame == value)
                        return;
                    Preferences.SingleUnitCellFrame = value;
                    OnPropertyChanged(PropertyNames.SingleUnitCellFrame);
                }
        }
        public bool UnitCellFrameShowLabels 
            { get => Preferences.UnitCellFrameShowLabels; 
                set
                {
                    if (UnitCellFrameShowLabels == value)
                        return;
                    Preferences.UnitCellFrameShowLabels = value;
                    OnPropertyChanged(PropertyNames.UnitCellFrameShowLabels);
                }
        }
        public bool UnitCellFrameOverlapCorrection 
            { get => Preferences.UnitCellFrameOverlapCorrection; 
                set
                {
                    if (UnitCellFrameOverlapCorrection == value)
                        return;
                    Preferences.UnitCellFrameOverlapCorrection = value;
                    OnPropertyChanged(PropertyNames.UnitCellFrameOverlapCorrection);
                }
        }
        /// <summary>
        /// The axes settings below follow the same pass-through pattern. The axes font members
        /// further on differ, because they also refresh AxesFontDescription.
        /// </summary>
        public bool ShowAxesLabels 
            { get => Preferences.ShowAxesLabels; 
                set
                {
                    if (ShowAxesLabels == value)
                        return;
                    Preferences.ShowAxesLabels = value;
                    OnPropertyChanged(PropertyNames.ShowAxesLabels);
                }
        }
        public CMColor AxialVectorXColor 
            { get => Preferences.AxialVectorXColor; 
                set
                {
                    if (Equals(AxialVectorXColor, value))
                        return;
                    Preferences.AxialVectorXColor = value;
                    OnPropertyChanged(PropertyNames.AxialVectorXColor);
                }
        }
        public CMColor AxialVectorYColor 
            { get => Preferences.AxialVectorYColor; 
                set
                {
                    if (Equals(AxialVectorYColor, value))
                        return;
                    Preferences.AxialVectorYColor = value;
                    OnPropertyChanged(PropertyNames.AxialVectorYColor);
                }
        }
        public CMColor AxialVectorZColor 
            { get => Preferences.AxialVectorZColor; 
                set
                {
                    if (Equals(AxialVectorZColor, value))
                        return;
                    Preferences.AxialVectorZColor = value;
                    OnPropertyChanged(PropertyNames.AxialVectorZColor);
                }
        }
        public CMAxialVectorPosition AxialVectorPosition 
            { get => Preferences.AxialVectorPosition; 
                set
                {
                    if (AxialVectorPosition == value)
                        return;
                    Preferences.AxialVectorPosition = value;
                    OnPropertyChanged(PropertyNames.AxialVectorPosition);
                }
        }
        public bool ShowAxesCones 
            { get => Preferences.ShowAxesCones; 
                set
                {
                    if (ShowAxesCones == value)
                        return;
                    Preferences.ShowAxesCones = value;
                    OnPropertyChanged(PropertyNames.ShowAxesCones);
                }
        }
        public bool ShowAxes 
            { get => Preferences.ShowAxes; 
                set
                {
                    if (ShowAxes == value)
                        return;
                    Preferences.ShowAxes = value;
                    OnPropertyChanged(PropertyNames.ShowAxes);
                }
        }
        public bool FitAxesSnugly 
            { get => Preferences.FitAxesSnugly; 
                set
                {
                    if (FitAxesSnugly == value)
                        return;
                    Preferences.FitAxesSnugly = value;
                    OnPropertyChanged(PropertyNames.FitAxesSnugly);
                }
        }
        public double AxesInsetAmount 
            { get => Preferences.AxesInsetAmount; 
                set
                {
                    if (AxesInsetAmount == value)
                        return;
                    Preferences.AxesInsetAmount = value;
                    OnPropertyChanged(PropertyNames.AxesInsetAmount);
                }
        }
        public CMAxialVectorType AxialVectorType 
            { get => Preferences.AxialVectorType; 
                set
                {
                    if (AxialVectorType == value)
                        return;
                    Preferences.AxialVectorType = value;
                    OnPropertyChanged(PropertyNames.AxialVectorType);
                }
        }
        public double AxesShaftLengthFactor 
            { get => Preferences.AxesShaftLengthFactor; 
                set
                {
                    if (AxesShaftLengthFactor == value)
                        return;
                    Preferences.AxesShaftLengthFactor = value;
                    OnPropertyChanged(PropertyNames.AxesShaftLengthFactor);
                }
        }
        public double AxesWidthFactor 
            { get => Preferences.AxesWidthFactor; 
                set
                {
                    if (AxesWidthFactor == value)
                        return;
                    Preferences.AxesWidthFactor = value;
                    OnPropertyChanged(PropertyNames.AxesWidthFactor);
                }
        }
        /// <summary>
        /// Also raises AxesFontDescription, which is formatted from the name and size. The
        /// description is announced before the size itself.
        /// </summary>
        public double AxesFontSize 
            { get => Preferences.AxesFontSize; 
                set
                {
                    if (AxesFontSize == value)
                        return;
                    Preferences.AxesFontSize = value;
                    OnPropertyChanged(PropertyNames.AxesFontDescription);
                    OnPropertyChanged(PropertyNames.AxesFontSize);
                }
        }
        /// <summary>
        /// Name changes also raise the description. The ordinal comparison means a change of case
        /// alone, such as arial to Arial, counts as a new name and is written.
        /// </summary>
        public string AxesFontName 
            { get => Preferences.AxesFontName; 
                set
                {
                    if (string.Equals(AxesFontName, value, StringComparison.Ordinal))
                        return;
                    Preferences.AxesFontName = value;
                    OnPropertyChanged(PropertyNames.AxesFontDescription);
                    OnPropertyChanged(PropertyNames.AxesFontName);
                }
        }
        /// <summary>
        /// Compared with EqualityComparer&lt;CMFontStyle&gt;.Default, which uses the type's
        /// IEquatable implementation when there is one and its Equals otherwise. The description is
        /// not raised here, because it shows only the name and size.
        /// </summary>
        public CMFontStyle AxesFontStyle 
            { get => Preferences.AxesFontStyle; 
                set
                {
                    if (EqualityComparer<CMFontStyle>.Default.Equals(AxesFontStyle, value))
                        return;
                    Preferences.AxesFontStyle = value;
                    OnPropertyChanged(PropertyNames.AxesFontStyle);
                }
        }

        /// <summary>
        /// The atom label settings are plain enum and bool pass-throughs. The label font itself is
        /// edited only through LabelFontCommand.
        /// </summary>
        public CMAtomLabelType AtomLabelType 
            { get => Preferences.AtomLabelType; 
                set
                {
                    if (AtomLabelType == value)
                        return;
                    Preferences.AtomLabelType = value;
                    OnPropertyChanged(PropertyNames.AtomLabelType);
                }
        }
        public CMAtomLabelPosition AtomLabelPosition 
            { get => Preferences.AtomLabelPosition; 
                set
                {
                    if (AtomLabelPosition == value)
                        return;
                    Preferences.AtomLabelPosition = value;
                    OnPropertyChanged(PropertyNames.AtomLabelPosition);
                }
        }
        public bool AtomLabelAutoPosition 
            { get => Preferences.AtomLabelAutoPosition; 
                set
                {
                    if (AtomLabelAutoPosition == value)
                        return;
                    Preferences.AtomLabelAutoPosition = value;
                    OnPropertyChanged(PropertyNames.AtomLabelAutoPosition);
                }
        }
        /// <summary>
        /// ShowSurface, the surface type, probe radius, colour and opacity are stored
        /// independently. None of these setters checks one against another.
        /// </summary>
        public bool ShowSurface 
            { get => Preferences.ShowSurface; 
                set
                {
                    if (ShowSurface == value)
                        return;
                    Preferences.ShowSurface = value;
                    OnPropertyChanged(PropertyNames.ShowSurface);
                }
        }
        public CMSurfaceType SurfaceType 
            { get => Preferences.SurfaceType; 
                set
                {
                    if (SurfaceType == value)
                        return;
                    Preferences.SurfaceType = value;
                    OnPropertyChanged(PropertyNames.SurfaceType);
                }
        }
        public double SurfaceProbeRadius 
            { get => Preferences.SurfaceProbeRadius; 
                set
                {
                    if (SurfaceProbeRadius == value)
                        return;
                    Preferences.SurfaceProbeRadius = value;
                    OnPropertyChanged(PropertyNames.SurfaceProbeRadius);
                }
        }
        public CMColor SurfaceColor 
            { get => Preferences.SurfaceColor; 
                set
                {
                    if (Equals(SurfaceColor, value))
                        return;
                    Preferences.SurfaceColor = value;
                    OnPropertyChanged(PropertyNames.SurfaceColor);
                }
        }
        public double SurfaceOpacity 
            { get => Preferences.SurfaceOpacity; 
                set
                {
                    if (SurfaceOpacity == value)
                        return;
                    Preferences.SurfaceOpacity = value;
                    OnPropertyChanged(PropertyNames.SurfaceOpacity);
                }
        }
        /// <summary>
        /// Read-only here. With no setter, this view model raises a change for it only from the
        /// Settings setter.
        /// </summary>
        public CMVector LatticePlaneIndices { get => Preferences.LatticePlaneIndices; }
        public CMColor LatticePlaneColor 
            { get => Preferences.LatticePlaneColor; 
                set
                {
                    if (Equals(LatticePlaneColor, value))
                        return;
                    Preferences.LatticePlaneColor = value;
                    OnPropertyChanged(PropertyNames.LatticePlaneColor);
                }
        }
        public double LatticePlaneOpacity 
            { get => Preferences.LatticePlaneOpacity; 
                set
                {
                    if (LatticePlaneOpacity == value)
                        return;
                    Preferences.LatticePlaneOpacity = value;
                    OnPropertyChanged(PropertyNames.LatticePlaneOpacity);
                }
        }
        public bool ShowMultipleLatticePlanes 
            { get => Preferences.ShowMultipleLatticePlanes; 
                set
                {
                    if (ShowMultipleLatticePlanes == value)
                        return;
                    Preferences.ShowMultipleLatticePlanes = value;
                    OnPropertyChanged(PropertyNames.ShowMultipleLatticePlanes);
                }
        }
        public double LatticePlaneEdgeWidth 
            { get => Preferences.LatticePlaneEdgeWidth; 
                set
                {
                    if (LatticePlaneEdgeWidth == value)
                        return;
                    Preferences.LatticePlaneEdgeWidth = value;
                    OnPropertyChanged(PropertyNames.LatticePlaneEdgeWidth);
                }
        }
        /// <summary>
        /// The volume settings below are independent pass-throughs. Nothing here checks that
        /// VolumeMinThreshold stays below VolumeMaxThreshold.
        /// </summary>
        public CMVolumeDisplayMode VolumeDisplayMode 
            { get => Preferences.VolumeDisplayMode; 
                set
                {
                    if (VolumeDisplayMode == value)
                        return;
                    Preferences.VolumeDisplayMode = value;
                    OnPropertyChanged(PropertyNames.VolumeDisplayMode);
                }
        }
        public CMVolumeColorScale VolumeColorScale 
            { get => Preferences.VolumeColorScale; 
                set
                {
                    if (VolumeColorScale == value)
                        return;
                    Preferences.VolumeColorScale = value;
                    OnPropertyChanged(PropertyNames.VolumeColorScale);
                }
        }
        public CMColor VolumeMinSurfaceColor 
            { get => Preferences.VolumeMinSurfaceColor; 
                set
                {
                    if (Equals(VolumeMinSurfaceColor, value))
                        return;
                    Preferences.VolumeMinSurfaceColor = value;
                    OnPropertyChanged(PropertyNames.VolumeMinSurfaceColor);
                }
        }
        public CMColor VolumeMaxSurfaceColor 
            { get => Preferences.VolumeMaxSurfaceColor; 
                set
                {
                    if (Equals(VolumeMaxSurfaceColor, value))
                        return;
                    Preferences.VolumeMaxSurfaceColor = value;
                    OnPropertyChanged(PropertyNames.VolumeMaxSurfaceColor);
                }
        }
        public CMColor VolumeTruncationColor 
            { get => Preferences.VolumeTruncationColor; 
                set
                {
                    if (Equals(VolumeTruncationColor, value))
                        return;
                    Preferences.VolumeTruncationColor = value;
                    OnPropertyChanged(PropertyNames.VolumeTruncationColor);
                }
        }
        public double VolumeMinThreshold 
            { get => Preferences.VolumeMinThreshold; 
                set
                {
                    if (VolumeMinThreshold == value)
                        return;
                    Preferences.VolumeMinThreshold = value;
                    OnPropertyChanged(PropertyNames.VolumeMinThreshold);
                }
        }
        public double VolumeMaxThreshold 
            { get => Preferences.VolumeMaxThreshold; 
                set
                {
                    if (VolumeMaxThreshold == value)
                        return;
                    Preferences.VolumeMaxThreshold = value;
                    OnPropertyChanged(PropertyNames.VolumeMaxThreshold);
                }
        }
        public double VolumePointSize 
            { get => Preferences.VolumePointSize; 
                set
                {
                    if (VolumePointSize == value)
                        return;
                    Preferences.VolumePointSize = value;
                    OnPropertyChanged(PropertyNames.VolumePointSize);
                }
        }
        public double VolumeOpacity 
            { get => Preferences.VolumeOpacity; 
                set
                {
                    if (VolumeOpacity == value)
                        return;
                    Preferences.VolumeOpacity = value;
                    OnPropertyChanged(PropertyNames.VolumeOpacity);
                }
        }
        /// <summary>
        /// The view-model name has a Volume prefix, while the stored member is ShowAbsoluteValues.
        /// PropertyNames.VolumeShowAbsoluteValues is the name the view is notified with.
        /// </summary>
        public bool VolumeShowAbsoluteValues 
            { get => Preferences.ShowAbsoluteValues; 
                set
                {
                    if (VolumeShowAbsoluteValues == value)
                        return;
                    Preferences.ShowAbsoluteValues = value;
                    OnPropertyChanged(PropertyNames.VolumeShowAbsoluteValues);
                }
        }
        /// <summary>
        /// Same pattern: it is bound as VolumeShowSaturation but stored in
        /// Preferences.ShowSaturation.
        /// </summary>
        public bool VolumeShowSaturation 
            { get => Preferences.ShowSaturation; 
                set
                {
                    if (VolumeShowSaturation == value)
                        return;
                    Preferences.ShowSaturation = value;
                    OnPropertyChanged(PropertyNames.VolumeShowSaturation);
                }
        }
        public double AtomBondLineWidth 
            { get => Preferences.AtomBondLineWidth; 
                set
                {
                    if (AtomBondLineWidth == value)
                        return;
                    Preferences.AtomBondLineWidth = value;
                    OnPropertyChanged(PropertyNames.AtomBondLineWidth);
                }
        }
        /// <summary>
        /// The plain background colour and the gradient are separate stored values. UseBackGradient
        /// chooses between them elsewhere, and this setter leaves the gradient untouched.
        /// </summary>
        public CMColor BackColor 
            { get => Preferences.BackColor; 
                set
                {
                    if (Equals(BackColor, value))
                        return;
                    Preferences.BackColor = value;
                    OnPropertyChanged(PropertyNames.BackColor);
                }
        }
        public bool UseBackGradient 
            { get => Preferences.UseBackGradient; 
                set
                {
                    if (UseBackGradient == value)
                        return;
                    Preferences.UseBackGradient = value;
                    OnPropertyChanged(PropertyNames.UseBackGradient);
                }
        }
        /// <summary>
        /// The gradient settings live on the nested Preferences.BackGradient object. These setters
        /// write into that object rather than replacing it, and each one raises its own flattened
        /// name.
        /// </summary>
        public CMColor BackGradientStartColor 
            { get => Preferences.BackGradient.StartColor; 
                set
                {
                    if (Equals(BackGradientStartColor, value))
                        return;
                    Preferences.BackGradient.StartColor = value;
                    OnPropertyChanged(PropertyNames.BackGradientStartColor);
                }
        }
        public CMColor BackGradientStopColor 
            { get => Preferences.BackGradient.StopColor; 
                set
                {
                    if (Equals(BackGradientStopColor, value))
                        return;
                    Preferences.BackGradient.StopColor = value;
                    OnPropertyChanged(PropertyNames.BackGradientStopColor);
                }
        }
        public CMGradientStyle BackGradientStyle 
            { get => Preferences.BackGradient.Style; 
                set
                {
                    if (BackGradientStyle == value)
                        return;
                    Preferences.BackGradient.Style = value;
                    OnPropertyChanged(PropertyNames.BackGradientStyle);
                }
        }
        public double BackGradientAngle 
            { get => Preferences.BackGradient.Angle; 
                set
                {
                    if (BackGradientAngle == value)
                        return;
                    Preferences.BackGradient.Angle = value;
                    OnPropertyChanged(PropertyNames.BackGradientAngle);
                }
        }
        public double BackGradientScale 
            { get => Preferences.BackGradient.Scale; 
                set
                {
                    if (BackGradientScale == value)
                        return;
                    Preferences.BackGradient.Scale = value;
                    OnPropertyChanged(PropertyNames.BackGradientScale);
                }
        }
        /// <summary>
        /// The reflectivity members have no setters. Apart from the Settings setter, nothing in
        /// this class raises a change for them.
        /// </summary>
        public CMReflectivity AtomReflectivity
        { get => Preferences.AtomReflectivity; }
        public CMReflectivity BondReflectivity
        { get => Preferences.BondReflectivity; }
        public CMReflectivity PolyhedronReflectivity
        { get => Preferences.PolyhedronReflectivity; }
        public CMReflectivity LatticePlaneReflectivity
        { get => Preferences.LatticePlaneReflectivity; }
        public CMReflectivity SurfaceReflectivity
        { get => Preferences.SurfaceReflectivity; }
        public CMReflectivity AxesReflectivity
        { get => Preferences.AxesReflectivity; }
        /// <summary>
        /// The four lights share the same three settings each: an enable flag, an intensity and a
        /// direction. Directions are CMVector values compared with object.Equals.
        /// </summary>
        public bool UseSpotlight1 { get => Preferences.UseSpotlight1; 
            set
                {
                    if (UseSpotlight1 == value)
                        return;
                    Preferences.UseSpotlight1 = value;
                    OnPropertyChanged(PropertyNames.UseSpotlight1);
                }
        }
        public double PointIntensity1 
            { get => Preferences.PointIntensity1; 
                set
                {
                    if (PointIntensity1 == value)
                        return;
                    Preferences.PointIntensity1 = value;
                    OnPropertyChanged(PropertyNames.PointIntensity1);
                }
        }
        /// <summary>
        /// object.Equals treats two null vectors as equal and otherwise defers to CMVector's
        /// Equals. A vector that compares equal exits without writing.
        /// </summary>
        public CMVector LightDirection1 
            { get => Preferences.LightDirection1; 
                set
                {
                    if (Equals(LightDirection1, value))
                        return;
                    Preferences.LightDirection1 = value;
                    OnPropertyChanged(PropertyNames.LightDirection1);
                }
        }
        public bool UseSpotlight2 
            { get => Preferences.UseSpotlight2; 
                set
                {
                    if (UseSpotlight2 == value)
                        return;
                    Preferences.UseSpotlight2 = value;
                    OnPropertyChanged(PropertyNames.UseSpotlight2);
                }
        }
        public double PointIntensity2 
            { get => Preferences.PointIntensity2; 
                set
                {
                    if (PointIntensity2 == value)
                        return;
                    Preferences.PointIntensity2 = value;
                    OnPropertyChanged(PropertyNames.PointIntensity2);
                }
        }
        public CMVector LightDirection2 
            { get => Preferences.LightDirection2; 
                set
                {
                    if (Equals(LightDirection2, value))
                        return;
                    Preferences.LightDirection2 = value;
                    OnPropertyChanged(PropertyNames.LightDirection2);
                }
        }
        public bool UseSpotlight3 
            { get => Preferences.UseSpotlight3; 
                set
                {
                    if (UseSpotlight3 == value)
                        return;
                    Preferences.UseSpotlight3 = value;
                    OnPropertyChanged(PropertyNames.UseSpotlight3);
                }
        }
        public double PointIntensity3 
            { get => Preferences.PointIntensity3; 
                set
                {
                    if (PointIntensity3 == value)
                        return;
                    Preferences.PointIntensity3 = value;
                    OnPropertyChanged(PropertyNames.PointIntensity3);
                }
        }
        public CMVector LightDirection3 
            { get => Preferences.LightDirection3; 
                set
                {
                    if (Equals(LightDirection3, value))
                        return;
                    Preferences.LightDirection3 = value;
                    OnPropertyChanged(PropertyNames.LightDirection3);
                }
        }
        public bool UseSpotlight4 
            { get => Preferences.UseSpotlight4; 
                set
                {
                    if (UseSpotlight4 == value)
                        return;
                    Preferences.UseSpotlight4 = value;
                    OnPropertyChanged(PropertyNames.UseSpotlight4);
                }
        }
        public CMVector LightDirection4 
            { get => Preferences.LightDirection4; 
                set
                {
                    if (Equals(LightDirection4, value))
                        return;
                    Preferences.LightDirection4 = value;
                    OnPropertyChanged(PropertyNames.LightDirection4);
                }
        }
        /// <summary>
        /// Declared after LightDirection4, unlike lights one to three. The order of declaration has
        /// no effect on binding.
        /// </summary>
        public double PointIntensity4 
            { get => Preferences.PointIntensity4; 
                set
                {
                    if (PointIntensity4 == value)
                        return;
                    Preferences.PointIntensity4 = value;
                    OnPropertyChanged(PropertyNames.PointIntensity4);
                }
        }
        /// <summary>
        /// The ambient intensity and the UseAmbientLighting flag are stored separately. Turning
        /// ambient lighting off keeps the intensity value.
        /// </summary>
        public double AmbientIntensity 
            { get => Preferences.AmbientIntensity; 
                set
                {
                    if (AmbientIntensity == value)
                        return;
                    Preferences.AmbientIntensity = value;
                    OnPropertyChanged(PropertyNames.AmbientIntensity);
                }
        }
        public bool UseAmbientLighting 
            { get => Preferences.UseAmbientLighting; 
                set
                {
                    if (UseAmbientLighting == value)
                        return;
                    Preferences.UseAmbientLighting = value;
                    OnPropertyChanged(PropertyNames.UseAmbientLighting);
                }
        }
        /// <summary>
        /// The six depth values below are also written by OnSelectedDepthParametersChanged when a
        /// preset is chosen, through these same setters.
        /// </summary>
        public bool UseDepthFading 
            { get => Preferences.UseDepthFading; 
                set
                {
                    if (UseDepthFading == value)
                        return;
                    Preferences.UseDepthFading = value;
                    OnPropertyChanged(PropertyNames.UseDepthFading);
                }
        }
        /// <summary>
        /// When a preset is applied, its value arrives here first for this bound. It is written and
        /// announced only if it differs from the current value.
        /// </summary>
        public double DepthOpacityLower 
            { get => Preferences.DepthOpacityLower; 
                set
                {
                    if (DepthOpacityLower == value)
                        return;
                    Preferences.DepthOpacityLower = value;
                    OnPropertyChanged(PropertyNames.DepthOpacityLower);
                }
        }
        public double DepthOpacityUpper 
            { get => Preferences.DepthOpacityUpper; 
                set
                {
                    if (DepthOpacityUpper == value)
                        return;
                    Preferences.DepthOpacityUpper = value;
                    OnPropertyChanged(PropertyNames.DepthOpacityUpper);
                }
        }
        public double DepthBaseLower 
            { get => Preferences.DepthBaseLower; 
                set
                {
                    if (DepthBaseLower == value)
                        return;
                    Preferences.DepthBaseLower = value;
                    OnPropertyChanged(PropertyNames.DepthBaseLower);
                }
        }
        public double DepthBaseUpper 
            { get => Preferences.DepthBaseUpper; 
                set
                {
                    if (DepthBaseUpper == value)
                        return;
                    Preferences.DepthBaseUpper = value;
                    OnPropertyChanged(PropertyNames.DepthBaseUpper);
                }
        }
        public double DepthPlateauLower 
            { get => Preferences.DepthPlateauLower; 
                set
                {
                    if (DepthPlateauLower == value)
                        return;
                    Preferences.DepthPlateauLower = value;
                    OnPropertyChanged(PropertyNames.DepthPlateauLower);
                }
        }
        public double DepthPlateauUpper 
            { get => Preferences.DepthPlateauUpper; 
                set
                {
                    if (DepthPlateauUpper == value)
                        return;
                    Preferences.DepthPlateauUpper = value;
                    OnPropertyChanged(PropertyNames.DepthPlateauUpper);
                }
        }
        /// <summary>
        /// UsePerspective, ViewDistance, AutoCalculateViewDistance and UserViewDistance are
        /// separate pass-throughs. No setter here updates one of them when another changes.
        /// </summary>
        public bool UsePerspective 
            { get => Preferences.UsePerspective; 
                set
                {
                    if (UsePerspective == value)
                        return;
                    Preferences.UsePerspective = value;
                    OnPropertyChanged(PropertyNames.UsePerspective);
                }
        }
        public double ViewDistance 
            { get => Preferences.ViewDistance; 
                set
                {
                    if (ViewDistance == value)
                        return;
                    Preferences.ViewDistance = value;
                    OnPropertyChanged(PropertyNames.ViewDistance);
                }
        }
        public bool AutoCalculateViewDistance 
            { get => Preferences.AutoCalculateViewDistance; 
                set
                {
                    if (AutoCalculateViewDistance == value)
                        return;
                    Preferences.AutoCalculateViewDistance = value;
                    OnPropertyChanged(PropertyNames.AutoCalculateViewDistance);
                }
        }
        public double UserViewDistance 
            { get => Preferences.UserViewDistance; 
                set
                {
                    if (UserViewDistance == value)
                        return;
                    Preferences.UserViewDistance = value;
                    OnPropertyChanged(PropertyNames.UserViewDistance);
                }
        }
        /// <summary>
        /// The stereo flag, mode, greyscale option, separation and standout are stored
        /// independently of one another.
        /// </summary>
        public bool UseStereo 
            { get => Preferences.UseStereo; 
                set
                {
                    if (UseStereo == value)
                        return;
                    Preferences.UseStereo = value;
                    OnPropertyChanged(PropertyNames.UseStereo);
                }
        }
        public CMStereoMode StereoMode 
            { get => Preferences.StereoMode; 
                set
                {
                    if (StereoMode == value)
                        return;
                    Preferences.StereoMode = value;
                    OnPropertyChanged(PropertyNames.StereoMode);
                }
        }
        public bool UseRedBlueGreyscale 
            { get => Preferences.UseRedBlueGreyscale; 
                set
                {
                    if (UseRedBlueGreyscale == value)
                        return;
                    Preferences.UseRedBlueGreyscale = value;
                    OnPropertyChanged(PropertyNames.UseRedBlueGreyscale);
                }
        }
        public double StereoSeparation 
            { get => Preferences.StereoSeparation; 
                set
                {
                    if (StereoSeparation == value)
                        return;
                    Preferences.StereoSeparation = value;
                    OnPropertyChanged(PropertyNames.StereoSeparation);
                }
        }
        public double StereoStandout 
            { get => Preferences.StereoStandout; 
                set
                {
                    if (StereoStandout == value)
                        return;
                    Preferences.StereoStandout = value;
                    OnPropertyChanged(PropertyNames.StereoStandout);
                }
        }
        /// <summary>
        /// Stored with the other preferences and saved through the closing comparison like them.
        /// </summary>
        public bool AutoShowSimulationEnergyWindow 
            { get => Preferences.AutoShowSimulationEnergyWindow; 
                set
                {
                    if (AutoShowSimulationEnergyWindow == value)
                        return;
                    Preferences.AutoShowSimulationEnergyWindow = value;
                    OnPropertyChanged(PropertyNames.AutoShowSimulationEnergyWindow);
                }
        }
        /// <summary>
        /// The vibrational spectra flags invert each axis independently.
        /// </summary>
        public bool VibrationalSpectraInvertXAxis 
            { get => Preferences.VibrationalSpectraInvertXAxis; 
                set
                {
                    if (VibrationalSpectraInvertXAxis == value)
                        return;
                    Preferences.VibrationalSpectraInvertXAxis = value;
                    OnPropertyChanged(PropertyNames.VibrationalSpectraInvertXAxis);
                }
        }
        public bool VibrationalSpectraInvertYAxis 
            { get => Preferences.VibrationalSpectraInvertYAxis; 
                set
                {
                    if (VibrationalSpectraInvertYAxis == value)
                        return;
                    Preferences.VibrationalSpectraInvertYAxis = value;
                    OnPropertyChanged(PropertyNames.VibrationalSpectraInvertYAxis);
                }
        }
        public CMPeakType VibrationalSpectraPeakType 
            { get => Preferences.VibrationalSpectraPeakType; 
                set
                {
                    if (VibrationalSpectraPeakType == value)
                        return;
                    Preferences.VibrationalSpectraPeakType = value;
                    OnPropertyChanged(PropertyNames.VibrationalSpectraPeakType);
                }
        }
        /// <summary>
        /// Last of the pass-throughs. Like the others, its change is kept in memory until the
        /// closing handler finds a difference from PreferencesBackup and saves.
        /// </summary>
        public double VibrationalSpectraPeakWidth 
            { get => Preferences.VibrationalSpectraPeakWidth; 
                set
                {
                    if (VibrationalSpectraPeakWidth == value)
                        return;
                    Preferences.VibrationalSpectraPeakWidth = value;
                    OnPropertyChanged(PropertyNames.VibrationalSpectraPeakWidth);
                }
        }
        #endregion Model metadata
    }
}
