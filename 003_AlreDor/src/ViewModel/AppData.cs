/*
 * Holds application-wide state and startup wiring as static members of a WPF app built on Prism.
 * It loads a native math library and the user preferences, reads version data from the executing
 * assembly, and seeds the element tables and model defaults. It also builds the commands behind
 * the help, licence, update and file-opening actions. Init must run once at startup before any
 * command is used: it fills the product and company names that the native load path, the updater
 * and the web links depend on, and it resolves the navigation and message services. Licence state
 * flows through VerifyLicense, which sets the demo, education and student flags; the update
 * scheduling, blacklist callback and expiry reminder all reuse it.
 */
using MelteVan;
using AlreDor.Model;
using AlreDor.Services;
using AlreDor.Utils;
using CMUtils;
using Microsoft.Win32;
using Prism.Commands;
using Prism.Ioc;
using Prism.Regions;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace AlreDor.ViewModel
{
    /// <summary>
    /// Every member is static; the Instance singleton carries no instance state of its own.
    /// </summary>
    public sealed class AppData
    {
        /// <summary>
        /// Registry value name holding the day the last expiry reminder was shown, stored as
        /// DateTime.ToBinary and read back as a long.
        /// </summary>
        const string CM_PREFS_LAST_DATE_EXPIRY_CHECK = "LastDateExpiryCheck";

        /// <summary>
        /// Backing field for Instance, which creates it on the first get.
        /// </summary>
        public static AppData _Instance;

        public static string EmptyArgument = "/EMPTY";
        public static string LibraryArgument = "/LIBRARY";
        public static string GalleryArgument = "/GALLERY";
        /// <summary>
        /// Ends with '=' so a format name can be appended directly, giving for example
        /// "/FORMAT=CIF".
        /// </summary>
        public static string FormatArgument = "/FORMAT=";
        public static string NoEmtpyArgument = "/NOEMPTY";

        /// <summary>
        /// Each entry pairs a display label (Header) with a file extension; entries are not unique
        /// by extension, since Molfile and SDFile both use ".mol".
        /// </summary>
        public static List<VMFileWithFormat> FileWithFormats { get; } = new List<VMFileWithFormat>()
        {
            new VMFileWithFormat(){Header = "3ED", Extension = ".3ed"},
            new VMFileWithFormat(){Header = "ATOMS", Extension = ".atoms"},
            new VMFileWithFormat(){Header = "CASTEP", Extension = ".castep"},
            new VMFileWithFormat(){Header = "CCL", Extension = ".ccl"},
            new VMFileWithFormat(){Header = "Chem3D Cartesian", Extension = ".chem3d"},
            new VMFileWithFormat(){Header = "CIF", Extension = ".cif"},
            new VMFileWithFormat(){Header = "CMDF", Extension = ".cmdf"},
            new VMFileWithFormat(){Header = "CMMF", Extension = ".cmmf"},
            new VMFileWithFormat(){Header = "CMTX", Extension = ".cmtx"},
            new VMFileWithFormat(){Header = "CSSR", Extension = ".cssr"},
            new VMFileWithFormat(){Header = "CUBE", Extension = ".cube"},
            new VMFileWithFormat(){Header = "DEN", Extension = ".den"},
            new VMFileWithFormat(){Header = "DL_POLY", Extension = ".dlpoly"},
            new VMFileWithFormat(){Header = "DMol3", Extension = ".dmol3"},
            new VMFileWithFormat(){Header = "FDAT", Extension = ".fdat"},
            new VMFileWithFormat(){Header = "GRD", Extension = ".grd"},
            new VMFileWithFormat(){Header = "GROMACS", Extension = ".gromacs"},
            new VMFileWithFormat(){Header = "GSAS", Extension = ".gsas"},
            new VMFileWithFormat(){Header = "GULP", Extension = ".gulp"},
            new VMFileWithFormat(){Header = "ICSD", Extension = ".icsd"},
            new VMFileWithFormat(){Header = "LAMMPS", Extension = ".lammps"},
            new VMFileWithFormat(){Header = "Molfile", Extension = ".mol"},
            new VMFileWithFormat(){Header = "PDB", Extension = ".pdb"},
            new VMFileWithFormat(){Header = "Prismatic", Extension = ".prismatic"},
            new VMFileWithFormat(){Header = "RMCProfile", Extension = ".rmc6f"},
            new VMFileWithFormat(){Header = "SDFile", Extension = ".mol"},
            new VMFileWithFormat(){Header = "SHELX", Extension = ".shelx"},
            new VMFileWithFormat(){Header = "STRUPLO", Extension = ".struplo"},
            new VMFileWithFormat(){Header = "SYSTRE", Extension = ".cgd"},
            new VMFileWithFormat(){Header = "TOPAS", Extension = ".topas"},
            new VMFileWithFormat(){Header = "VASP", Extension = ".vasp"},
            new VMFileWithFormat(){Header = "VESTA", Extension = ".vesta"},
            new VMFileWithFormat(){Header = "Voxel", Extension = ".voxel"},
            new VMFileWithFormat(){Header = "WIEN2k", Extension = ".wien2k"},
            new VMFileWithFormat(){Header = "XSF", Extension = ".xsf"},
            new VMFileWithFormat(){Header = "XYZ", Extension = ".xyz"},
        };

        public static AppData Instance
        {
            get
            {
                if (_Instance == null)
                    _Instance = new AppData();
                return _Instance;
            }
        }

        public static event EventHandler IsDemoVersionChanged;
        /// <summary>
        /// Raised with a null sender because the state is static.
        /// </summary>
        public static void RaiseIsDemoVersionChanged()
        {
            IsDemoVersionChanged?.Invoke(null, EventArgs.Empty);
        }

        /// <summary>
        /// Backing field for IsDemoVersion; it starts false until VerifyLicense runs.
        /// </summary>
        static bool _IsDemoVersion;
        public static bool IsDemoVersion
        {
            get
            {
                return _IsDemoVersion;
            }
            // The early return means both events fire only on a real change, DemoVersionEvent
            // first and then IsDemoVersionChanged; setting the same value twice raises nothing.
            private set
            {
                if (_IsDemoVersion == value)
                    return;
                _IsDemoVersion = value;
                DemoVersionEvent?.Invoke(null, null);
                RaiseIsDemoVersionChanged();
            }
        }
        /// <summary>
        /// Set together with IsStudentVersion from the licence object on every VerifyLicense call.
        /// </summary>
        public static bool IsEducationVersion { get; private set; }
        public static bool IsStudentVersion { get; private set; }
        public static event EventHandler DemoVersionEvent;
        /// <summary>
        /// These version fields are filled by LoadAssemblyData during Init and stay null or zero
        /// before it.
        /// </summary>
        private static string AssemblyName;
        public static string ProductName;
        public static string Version { get; private set; }
        public static int MajorVersion { get; private set; }
        public static string CompanyName;

        /// <summary>
        /// SetLastError lets Marshal.GetLastWin32Error report why the load failed.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr LoadLibrary(string dllToLoad);

        /// <summary>
        /// Native entry point that takes a folder path; it is reached through Load, which Init
        /// calls with the per-user application data folder.
        /// </summary>
        [DllImport("CMMath.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern void load(string path);


        /// <summary>
        /// Read from the loaded preferences on every get, so a changed preference takes effect
        /// without a restart.
        /// </summary>
        public static bool ShowGalleryAtStartup
        {
            get
            {
                return Preferences.UserPreferences.ShowGalleryAtStartup;
            }
        }

        #region Commands

        public static ICommand UsersGuideCommand { get; private set; }
        public static ICommand VideoTutorialsCommand { get; private set; }
        public static ICommand QuickTourCommand { get; private set; }
        public static ICommand HelpCommand { get; private set; }
        public static ICommand TutorialCommand { get; private set; }
        public static ICommand NewsletterCommand { get; private set; }
        public static ICommand NewsCommand { get; private set; }
        public static ICommand ReleaseNotesCommand { get; private set; }
        public static ICommand UpdatesCommand { get; private set; }
        public static ICommand WebSupportResourcesCommand { get; private set; }
        public static ICommand ResetLicenceCommand { get; private set; }
        public static ICommand RequestTechnicalSupportCommand { get; private set; }
        public static ICommand RegisterCommand { get; private set; }
        public static ICommand CheckUpdateCommand { get; private set; }
        public static ICommand AboutCommand { get; private set; }
        public static ICommand LogFileCommand { get; private set; }
        public static ICommand GraphicsCardCommand { get; private set; }
        public static ICommand WhatsNewPdfCommand { get; private set; }
        public static ICommand OpenFileWithFormatCommand { get; private set; }

        #endregion
        #region private fields

        /// <summary>
        /// Loaded once in the static constructor and shared by every licence check, updater
        /// instance and element or default loader in this class.
        /// </summary>
        private static Preferences<CMPreferences> Preferences;

        /// <summary>
        /// Resolved from the Prism container in Init outside design mode; it stays null until then,
        /// so commands that use it need Init first.
        /// </summary>
        private static INavigationService NavigationService;

        private static IDisplayMessage DisplayMessage;

        #endregion

        /// <summary>
        /// Runs before the first use of any static member, so the native library and preferences
        /// are ready before Init or any licence check.
        /// </summary>
        static AppData()
        {
            // Builds an absolute path next to the executable, so the library is not taken from
            // some other folder on the search path.
            string lpath = Path.Combine(VMUtils.GetExecutingPath(), "CMMath.dll");

            IntPtr dllHandle = LoadLibrary(lpath);
            // A zero handle means the load failed; this only logs a warning with the Win32 error
            // code and startup continues.
            if (dllHandle == IntPtr.Zero)
            {
                var errCode = Marshal.GetLastWin32Error();
                Logger.Instance.WarnFormat("Cannot load mathe library error {0}", errCode);
            }

            // Must be loaded here because almost every other member reads Preferences.
            Preferences = Preferences<CMPreferences>.Load();
        }

        /// <summary>
        /// Fills the identity fields used in paths, licence checks and update requests; Init must
        /// call it before anything that reads ProductName or CompanyName.
        /// </summary>
        private static void LoadAssemblyData()
        {
            Assembly assembly = VMUtils.GetExecutingAssembly();
            FileVersionInfo version_info = FileVersionInfo.GetVersionInfo(assembly.Location);
            AssemblyName = assembly.GetName().Name;
            ProductName =  version_info.ProductName;
            CompanyName = version_info.CompanyName;
            // Version holds the display string, while MajorVersion keeps the numeric major part
            // that licence authentication and release notes use.
            Version = VersionUtils.GetStringCMVersion(assembly.GetName().Version);
            MajorVersion = assembly.GetName().Version.Major;
            // Sets the folder name that the help utilities use to find help pages.
            CMHelpUtils.HelpDirectory = "ZalsaTor Help";
        }

        /// <summary>
        /// Thin wrapper so callers outside this class can reach the native load entry point.
        /// </summary>
        public static void Load(string path)
        {
            load(path);
        }

        public static void Init()
        {
            // Must come first, because the next line builds its path from CompanyName and
            // ProductName.
            LoadAssemblyData();
            // Passes a folder under the user's application data, for example
            // ApplicationData\Company\Product, to the native library.
            AppData.Load(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), CompanyName, ProductName));

            // The factory table has to exist before LoadDefaultElements, which falls back to it
            // when the preferences hold no elements.
            LoadFactoryElements();
            LoadPresetsElements();
            LoadDefaultElements();
            // Copies the preference values into the model types' static defaults.
            LoadDefaultPreferences();

            // The WPF designer has no Prism container, so the services are resolved only at run
            // time.
            if (!DesignerProperties.GetIsInDesignMode(new DependencyObject()))
            {
                NavigationService = ContainerLocator.Container.Resolve<INavigationService>();
                DisplayMessage = ContainerLocator.Container.Resolve<IDisplayMessage>();
            }

            // Commands are created after the services so their handlers can reach
            // NavigationService and DisplayMessage; before Init these properties are null.
            UsersGuideCommand = new DelegateCommand(OnUsersGuideCommand);
            VideoTutorialsCommand = new DelegateCommand(OnVideoTutorialsCommand);
            // The video tour is among the video tutorials.
            QuickTourCommand = new DelegateCommand(OnVideoTutorialsCommand);
            // The help page is looked up each time the command runs, not when Init builds it.
            HelpCommand = new DelegateCommand(() => NavigationService.ShowHelp(CMHelpUtils.OpenHelpPage("index.html")));
            TutorialCommand = new DelegateCommand(OnTutorialCommand);
            ReleaseNotesCommand = new DelegateCommand(OnReleaseNotesCommand);
            UpdatesCommand = new DelegateCommand(OnUpdatesCommand);
            NewsletterCommand = new DelegateCommand(OnNewsletterCommand);
            NewsCommand = new DelegateCommand(OnNewsCommand);
            WebSupportResourcesCommand = new DelegateCommand(OnWebSupportResourcesCommand);
            // The CanExecute delegate returns true, so this command and Register are always
            // enabled.
            RequestTechnicalSupportCommand = new DelegateCommand(OnRequestTechnicalSupportCommand, () => true);
            RegisterCommand = new DelegateCommand(OnRegisterCommand, () => true);
            ResetLicenceCommand = new DelegateCommand(OnResetLicenceCommand);
            // Typed on bool? so a binding can pass the auto-check flag as the command parameter.
            CheckUpdateCommand = new DelegateCommand<bool?>(OnCheckForUpdateCommand);
            AboutCommand = new DelegateCommand(OnAboutCommand);
            LogFileCommand = new DelegateCommand(OnLogFileCommand);
            GraphicsCardCommand = new DelegateCommand(OnGraphicsCardCommand);
            WhatsNewPdfCommand = new DelegateCommand(OnWhatsNewPdfCommand);
            // Takes an object parameter because the bound format label arrives untyped; the
            // handler turns it into a string.
            OpenFileWithFormatCommand = new DelegateCommand<object>(OnOpenFileWithFormatCommand);

        }

        /// <summary>
        /// Reads UserPreferences at the moment of the call, so calling it again later refreshes
        /// every static default from the current preferences.
        /// </summary>
        public static void LoadDefaultPreferences()
        {
            CMPreferences lprefs = Preferences.UserPreferences;

			// Bond colours and style are copied to both the bond specification and the bond type
			// so they start from the same values.
			CMBondSpecification.kDefaultBondColor1 = lprefs.BondColor1;
			CMBondSpecification.kDefaultBondColor2 = lprefs.BondColor2;
			CMBondSpecification.kDefaultBondStyle = lprefs.BondStyle;

            CMBond.kDefaultBondColor1 = lprefs.BondColor1;
            CMBond.kDefaultBondColor2 = lprefs.BondColor2;
            CMBond.kDefaultBondRadius = lprefs.BondRadius;
            CMBond.kDefaultBondReflectivity = lprefs.BondReflectivity;
            CMBond.kDefaultBondShowLabel = lprefs.BondShowLabel;
            CMBond.kDefaultBondStyle = lprefs.BondStyle;

			CMAtomDescriptor.kDefaultEllipsoidStyle = lprefs.EllipsoidStyle;
			CMAtomDescriptor.kDefaultPolyStyle = lprefs.PolyhedronStyle;
			CMAtomDescriptor.kDefaultSphereStyle = lprefs.SphereStyle;
			CMAtomDescriptor.kDefaultAnionPolyStyle = lprefs.AnionPolyhedraStyle;

            CMAtom.kDefaultReflectivity = lprefs.AtomReflectivity;

			// The polyhedron style is shared with CMAtomDescriptor.kDefaultPolyStyle above; both
			// come from PolyhedronStyle.
			CMPolyhedron.kDefaultPolyhedronFrameStyle = lprefs.PolyhedronFrameStyle;
			CMPolyhedron.kDefaultPolyhedronFrameWidth = lprefs.PolyhedronFrameWidth;
			CMPolyhedron.kDefaultPolyhedronReflectivity = lprefs.PolyhedronReflectivity;
			CMPolyhedron.kDefaultPolyhedronStyle = lprefs.PolyhedronStyle;
			CMPolyhedron.kDefaultPolyhedronTranslucency = lprefs.PolyhedronTranslucency;

			CMLatticePlane.DefaultColor = lprefs.LatticePlaneColor;
			CMLatticePlane.DefaultIndices = lprefs.LatticePlaneIndices;
			CMLatticePlane.DefaultOpacity = lprefs.LatticePlaneOpacity;
			CMLatticePlane.DefaultShowMultiple = lprefs.ShowMultipleLatticePlanes;

			// Volumetric display defaults: mode, colour scale, surface and truncation colours,
			// thresholds, point size, opacity and range flags.
			CMVolumetricDataset.DefaultVolumeDisplayMode = lprefs.VolumeDisplayMode;
			CMVolumetricDataset.DefaultVolumeColorScale = lprefs.VolumeColorScale;
			CMVolumetricDataset.DefaultVolumeMaxSurfaceColor = lprefs.VolumeMaxSurfaceColor;
			CMVolumetricDataset.DefaultVolumeMinSurfaceColor = lprefs.VolumeMinSurfaceColor;
			CMVolumetricDataset.DefaultVolumeTruncationColor = lprefs.VolumeTruncationColor;
			CMVolumetricDataset.DefaultVolumeMinThreshold = lprefs.VolumeMinThreshold;
			CMVolumetricDataset.DefaultVolumeMaxThreshold = lprefs.VolumeMaxThreshold;
			CMVolumetricDataset.DefaultVolumePointSize = lprefs.VolumePointSize;
			CMVolumetricDataset.DefaultVolumeOpacity = lprefs.VolumeOpacity;
			CMVolumetricDataset.DefaultLockDataRange = lprefs.LockDataRange;
			CMVolumetricDataset.DefaultRemapColorScale = lprefs.RemapColorScale;
			CMVolumetricDataset.DefaultShowAbsoluteValues = lprefs.ShowAbsoluteValues;
			CMVolumetricDataset.DefaultShowSaturation = lprefs.ShowSaturation;

        }


        /// <summary>
        /// Verify the license, returns the license data
        /// </summary>
        /// <param name="notify">true to report a blacklisted licence and reset the stored licence data when invalid</param>
        public static CMLicense VerifyLicense(bool notify = false)
        {
            // Starts from an empty licence and loads the encrypted code only when the preferences
            // hold one; otherwise authentication runs on the empty licence.
            CMLicense license = new CMLicense("");
            if (!string.IsNullOrEmpty(Preferences.LicenceEncrypted))
                license.EncryptLicence = Preferences.LicenceEncrypted;

            // Authenticates against the product, the 64-bit Windows platform, the running major
            // version and the stored blacklist of serial numbers.
            AuthenticateResult result = license.Authenticate(ProductCode.ZalsaTor,
                                                             PlatformType.WIN64,
                                                             AppData.MajorVersion,
                                                             Preferences.BlackList);

            // Any invalid result puts the app in demo mode; the setter raises the change events
            // only if the flag actually flips.
            IsDemoVersion = !result.Valid;
			IsEducationVersion = license.IsEducationVersion;
			IsStudentVersion = license.IsStudentVersion;

            // A blacklisted licence is reported to the update server only when notify is true.
            if (notify && !result.Valid && result.IsBlacklisted)
            {
                NotifyInvalidLicence(license.SerialNumber);
            }

            // With notify, every invalid result wipes the stored blacklist and licence data, so
            // the next start finds no licence; without notify nothing is saved.
            if (notify && !result.Valid)
            {
                Preferences.BlackList = new List<int>();
                Preferences.SaveLicenceData(null, null, default(CMILicense), AppData.Version, default(bool?));
            }

            // The licence object is returned even when invalid, so callers can still read its
            // serial number.
            return license;
        }

        /// <summary>
        /// Sends a "reset" request for the given serial number through an updater set up with the
        /// shared preferences and product identity.
        /// </summary>
        public static void NotifyInvalidLicence(int serialNumber)
        {
            CMUpdater updater = new CMUpdater()
            {
                OnNotifyUser = OnNotifyUserUpdate,
                Preferences = Preferences,
                SerialNumber = serialNumber.ToString(),
                Product = ProductName,
                Version = Version,
            };
            updater.GetUpdates("reset");
        }

        /// <summary>
        /// Verifies the licence silently, starts the updater's scheduled check and, ten seconds
        /// later, decides whether to show an expiry reminder.
        /// </summary>
        public static void ScheduleUpdateCheck()
        {
            var licence = VerifyLicense();
            if (licence != null)
            {
                var updater = new CMUpdater()
                {
                    OnNotifyUser = OnNotifyUserUpdate,
                    Preferences = Preferences,
                    SerialNumber = licence.SerialNumber.ToString(),
                    Product = ProductName,
                    Version = Version,
                    CheckForUpdateCallback = CheckForUpdateCallback,
                };

                // CheckForUpdateCallback is handed to the updater so it can run the machine
                // blacklist check during the scheduled check.
                updater.ScheduleUpdateCheck();
                // The reminder runs as a continuation after a 10000 ms delay, off the calling
                // thread, and only for licences that have an expiry date.
                Task.Delay(10000).ContinueWith((_) =>
                {
                    if (licence.ExpiryDate != null)
                    {
                        bool showReminder = false;
                        DateTime date = licence.ExpiryDate.Value;
                        DateTime today = DateTime.Today;
                        // With no stored value, or a value that is not a long, lastChecked stays
                        // at DateTime.MinValue, so the first eligible check always shows the
                        // reminder.
                        DateTime lastChecked = DateTime.MinValue;

                        long? lastCheckLong = RegistryHelper.ReadProgramKeyUser(CM_PREFS_LAST_DATE_EXPIRY_CHECK) as long?;
                        if (lastCheckLong != null)
                        {
                            lastChecked = DateTime.FromBinary(lastCheckLong.Value);
                        }

                        // True only when the expiry day is after today; a licence expiring today
                        // or earlier never gets a reminder here.
                        bool nonexpired = (date.Subtract(today) > TimeSpan.FromDays(0));

                        //expires within a week, show every day
                        if (date.Subtract(today) <= TimeSpan.FromDays(7) && nonexpired)
                        {
                            // Within the last 7 days the reminder is daily: expiry in 5 days, last
                            // shown yesterday, gives a 1-day gap, which is at least 1, so it
                            // shows.
                            if (today.Subtract(lastChecked) >= TimeSpan.FromDays(1))
                            {
                                showReminder = true;
                            }
                        }
                        else if (date.Subtract(today) <= TimeSpan.FromDays(4 * 7) && nonexpired)
                        {
                            // From 8 to 28 days ahead the reminder is weekly: expiry in 20 days,
                            // last shown 3 days ago, gives a 3-day gap, below 7, so it is skipped.
                            if (today.Subtract(lastChecked) >= TimeSpan.FromDays(7))
                            {
                                showReminder = true;
                            }
                        }
                        else
                        {
                            // Expired licences and expiries more than 28 days away get no
                            // reminder.
                            showReminder = false;
                        }

                        if (showReminder)
                        {
                            DisplayMessage.ShowAlert("This program expires on " + date.ToString("d MMMMM yyyy") + ".",
                                                    "Please ensure your licence is renewed before then. (You can use the ZalsaTor > Reset Licence command to enter a new licence code.)");
                            // Today's date is saved only after the alert is shown, which restarts
                            // the daily or weekly interval.
                            RegistryHelper.SaveProgramKeyUser(CM_PREFS_LAST_DATE_EXPIRY_CHECK, today.ToBinary());
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Called by the updater with the server's MAC and machine-id blacklists; it returns false
        /// when this machine is listed and true otherwise.
        /// </summary>
        private static bool CheckForUpdateCallback(List<string> MACBlacklist, List<string> machineBlacklist)
        {
            // Verifies with notify on, so an invalid or blacklisted licence is reported and
            // cleared before the machine check.
            CMLicense license = VerifyLicense(true);

            // Both sides are upper-cased so the comparison ignores case, for example "aa-bb" in
            // the list matches a local "AA-BB".
            string MAC = CMUpdater.GetMACAddress().ToUpper();
            string mId = CMUpdater.GetMachineId().ToUpper();
            String found = MACBlacklist.FirstOrDefault(m => m.ToUpper().Equals(MAC));
            String foundmId = machineBlacklist.FirstOrDefault(m => m.ToUpper().Equals(mId));

            // A match on either the MAC address or the machine id is enough to revoke.
            if (found != null || foundmId != null)
            {
                NotifyInvalidLicence(license.SerialNumber);

                // The demo flag, which raises events, and the licence reset run on the UI
                // dispatcher.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    IsDemoVersion = true;
                    Preferences.BlackList = new List<int>();
                    Preferences.SaveLicenceData(null, null, default(CMILicense), AppData.Version, default(bool?));
                });
                // False tells the updater the machine is blacklisted.
                return false;
            }

            return true;
        }

        #region private methods

        /// <summary>
        /// Collects licence details for the About view; user name and address come from the stored
        /// licence data, not from the licence object.
        /// </summary>
        private static void OnAboutCommand()
        {
            NavigationParameters parameters = new NavigationParameters();

            var license = VerifyLicense();
            if (license != null)
            {
                // These keys are the parameter names the About view receives through the
                // navigation service.
                parameters.Add("LicenceType", license.LicenceLimitString());
                parameters.Add("LicenceDescription", license.LicenceWarningString());
                parameters.Add("UserName", Preferences.LicenceName);
                parameters.Add("UserAddress", Preferences.LicenceAddress);
                parameters.Add("SerialNumber", license.SerialNumber.ToString());
            }
            else
            {
                parameters.Add("LicenceType", String.Empty);
                parameters.Add("LicenceDescription", String.Empty);
            }

            NavigationService.ShowAbout(parameters);
        }

        /// <summary>
        /// Like the other web-link handlers below, any exception is logged and shown as an alert so
        /// it never escapes the command.
        /// </summary>
        private static void OnNewsletterCommand()
        {
            try
            {
                CMHelpUtils.OpenWebNewsletter();
            }
            catch (Exception e)
            {
                Logger.Instance.ErrorFormat("Newsletter exception: {0}", e);
                DisplayMessage.ShowAlert("Error", "There was an unexpected error opening Newsletter, check the log for more information.");
            }
        }

        private static void OnNewsCommand()
        {
            try
            {
                CMHelpUtils.OpenWebNews();
            }
            catch(Exception e)
            {
                Logger.Instance.ErrorFormat("News exception: {0}", e);
                DisplayMessage.ShowAlert("Error", "There was an unexpected error opening News, check the log for more information.");
            }
        }

        private static void OnWebSupportResourcesCommand()
        {
            try
            {
                CMHelpUtils.OpenWebSupportResources();
            }
            catch(Exception e)
            {
                Logger.Instance.ErrorFormat("WebSupportResources exception: {0}", e);
                DisplayMessage.ShowAlert("Error", "There was an unexpected error opening WebSupportResources, check the log for more information.");
            }
        }

        private static void OnReleaseNotesCommand()
        {
            try
            {
                // Passes the lower-cased product name and the numeric major version so the
                // matching release notes page is chosen.
                CMHelpUtils.OnReleaseNotesCommand(ProductName.ToLower(), MajorVersion);
            }
            catch(Exception e)
            {
                Logger.Instance.ErrorFormat("ReleasesNotes exception: {0}", e);
                DisplayMessage.ShowAlert("Error", "There was an unexpected error opening ReleasesNotes, check the log for more information.");
            }
        }

        private static void OnUpdatesCommand()
        {
            try
            {
                CMHelpUtils.OpenWebUpdates();
            }
            catch(Exception e)
            {
                Logger.Instance.ErrorFormat("Updates exception: {0}", e);
                DisplayMessage.ShowAlert("Error", "There was an unexpected error opening Updates, check the log for more information.");
            }
        }

        private static void OnRequestTechnicalSupportCommand()
        {
            try
            {
                // Re-verifies the licence so the current serial number goes into the support
                // request.
                var licence = VerifyLicense();
                CMHelpUtils.OpenRequestTechnicalSupport(AssemblyName, Version, licence.SerialNumber);
            }
            catch(Exception e)
            {
                Logger.Instance.ErrorFormat("RequestTechnicalSupport exception: {0}", e);
                DisplayMessage.ShowAlert("Error", "There was an unexpected error opening RequestTechnicalSupport, check the log for more information.");
            }
        }

        private static void OnRegisterCommand()
        {
            try
            {
                // As with the support request, the serial number comes from a fresh licence check.
                var licence = VerifyLicense();
                CMHelpUtils.OpenRegister(AssemblyName, Version, licence.SerialNumber);
            }
            catch(Exception e)
            {
                Logger.Instance.ErrorFormat("Register exception: {0}", e);
                DisplayMessage.ShowAlert("Error", "There was an unexpected error opening Register, check the log for more information.");
            }
        }

        private static void OnVideoTutorialsCommand()
        {
            try
            {
                CMHelpUtils.OpenVideoTutorials(ProductName);
            }
            catch(Exception e)
            {
                Logger.Instance.ErrorFormat("Video Tutorials exception: {0}", e);
                DisplayMessage.ShowAlert("Error", "There was an unexpected error opening Video Tutorials, check the log for more information.");
            }
        }

        private static void OnTutorialCommand()
        {
            try
            {
                CMHelpUtils.OpenTutorial(ProductName);
            }
            catch(Exception e)
            {
                Logger.Instance.ErrorFormat("Tutorial exception: {0}", e);
                DisplayMessage.ShowAlert("Error", "There was an unexpected error opening Tutorial, check the log for more information.");
            }
        }

        private static void OnUsersGuideCommand()
        {
            try
            {
                CMHelpUtils.OpenUsersGuide(ProductName);
            }
            catch(Exception e)
            {
                Logger.Instance.ErrorFormat("UsersGuide exception: {0}", e);
                DisplayMessage.ShowAlert("Error", "There was an unexpected error opening UsersGuide, check the log for more information.");
            }
        }

        /// <summary>
        /// Shows the log file selected in Windows Explorer.
        /// </summary>
        private static void OnLogFileCommand()
        {
            var assembly = Assembly.GetEntryAssembly();
            FileVersionInfo version_info = FileVersionInfo.GetVersionInfo(assembly.Location);

            // The log folder name is the product name followed by its major version number, under
            // the company folder in the user's application data.
            var logPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                                version_info.CompanyName,
                                                version_info.ProductName + version_info.ProductMajorPart,
                                                "zalsator.log");

            // The "/e, /select," switches make Explorer open a window with the quoted log file
            // selected.
            var argument = string.Format("/e, /select, \"{0}\"", logPath);

            ProcessStartInfo Info = new ProcessStartInfo();
            Info.FileName = "explorer";
            Info.Arguments = argument;
            Process.Start(Info);
        }

        private static void OnGraphicsCardCommand()
        {
            // The text from the system info helper is shown as an information message.
            string info = SystemInfo.GraphicsCardInformation(true);
            DisplayMessage.ShowInformation("Graphics Card Information", info);
        }

        private static void OnWhatsNewPdfCommand()
        {
            try
            {
                // A relative file name, so it is resolved against the process's current working
                // directory.
                Process.Start("What's New.pdf");
            }
            catch (Exception e)
            {
                Logger.Instance.ErrorFormat("UsersGuide exception: {0}", e);
                DisplayMessage.ShowAlert("Error", "There was an unexpected error opening UsersGuide, check the log for more information.");
            }
        }

        /// <summary>
        /// Adapter the updater calls to talk to the user: with choice false it shows a message and
        /// returns false, with choice true it returns the user's answer.
        /// </summary>
        private static bool OnNotifyUserUpdate(byte alertType, bool choice, string title, string info)
        {
            bool result = false;

            if (choice == false)
            {
                // Alert type 0 is informational; any other value is shown as a warning.
                if(alertType == 0)
                    DisplayMessage.ShowInformation(title, info);
                else
                    DisplayMessage.ShowWarning(title, info);
            }
            else
            {
                // Only this branch can return true, depending on the user's answer.
                result = DisplayMessage.Show(title, info);
            }

            return result;
        }

        /// <summary>
        /// Manual or automatic update check started from the UI, using the current licence's serial
        /// number.
        /// </summary>
        private static void OnCheckForUpdateCommand(bool? autoCheck)
        {
            CMLicense license = VerifyLicense();
            CMUpdater updater = new CMUpdater()
            {
                OnNotifyUser = OnNotifyUserUpdate,
                Preferences = Preferences,
                SerialNumber = license.SerialNumber.ToString(),
                Product = ProductName,
                Version = Version,
            };

            // The nullable parameter is unwrapped with Value, so the command needs a true or false
            // argument.
            updater.CheckForUpdate(autoCheck.Value);
            // Saves the shared preferences after the check, so whatever the updater changed in
            // them is kept.
            Preferences.Save();
        }

        /// <summary>
        /// Licence reset is handled in the view model utilities.
        /// </summary>
        private static void OnResetLicenceCommand()
        {
            VMUtils.OnResetLicence();
        }

        /// <summary>
        /// Opens the chosen file in a new process of this executable, passing "/FORMAT=&lt;name&gt;"
        /// "&lt;path&gt;", each quoted so that App reads them as two arguments. A null format leaves just "/FORMAT=".
        /// </summary>
        private static void OnOpenFileWithFormatCommand(object format)
        {
            // A parameter that is not a string becomes null, which leaves the format part empty.
            string formatName = format as string;
            var openFileDialog = new OpenFileDialog
            {
                Filter = "All Files (*.*)|*.*",
                FilterIndex = 1,
                RestoreDirectory = true,
            };

            // ShowDialog returns a nullable bool; only an explicit OK starts a new process, and
            // cancelling does nothing.
            if (openFileDialog.ShowDialog() == true)
            {
                // For format "CIF" and file C:\data\x.cif this builds "/FORMAT=CIF"
                // "C:\data\x.cif"; the quotes keep paths with spaces in one argument.
                var argument = string.Format("\"{0}{1}\" \"{2}\"", FormatArgument, formatName, openFileDialog.FileName);
                ProcessStartInfo Info = new ProcessStartInfo();
                // Starts another copy of this executable rather than opening the file in the
                // running instance.
                Info.FileName = VMUtils.GetExecutingAssembly().Location;
                Info.Arguments = argument;
                Process.Start(Info);
            }
        }

        #endregion

        /// <summary>
        /// Resource-name prefix of the embedded element tables; both element loaders rely on it.
        /// </summary>
        const string ElementsPrefix = "AlreDor.Element_Tables.";

        /// <summary>
        /// Loads the built-in element table from an embedded resource and makes it the factory
        /// default with its note.
        /// </summary>
        static void LoadFactoryElements()
        {
            string name = @"S&P Ionic Crystal Radii.txt";
            // GetManifestResourceStream returns null for a missing resource, and the StreamReader
            // constructor then throws, so this resource must be embedded.
            var info = VMUtils.GetExecutingAssembly().GetManifestResourceStream(ElementsPrefix + name);
            StreamReader reader = new StreamReader(info);
            string note;
            CMElements.kDefaultElements = CMElements.LoadFactorsFromFile(reader, name, out note);
            CMElements.kDefaultNote = note;
        }

        /// <summary>
        /// Turns every embedded element table into a named preset, including the factory table
        /// loaded above.
        /// </summary>
        static void LoadPresetsElements()
        {
            var assembly = VMUtils.GetExecutingAssembly();
            // Only resources under the element-table prefix are considered.
            var resources = assembly.GetManifestResourceNames().Where(r => r.StartsWith(ElementsPrefix));

            foreach (var resrc in resources)
            {
                // The extension is the part of the resource name after its last dot, so only
                // ".txt" resources become presets.
                if (Path.GetExtension(resrc) == ".txt")
                {
                    var info = assembly.GetManifestResourceStream(resrc);
                    StreamReader reader = new StreamReader(info);
                    CMElementsCollection preset = new CMElementsCollection();
                    string note;
                    preset.Elements = CMElements.LoadFactorsFromFile(reader, resrc, out note);
                    // The preset name drops the prefix and extension, for example
                    // "AlreDor.Element_Tables.S&P Ionic Crystal Radii.txt" becomes "S&P Ionic
                    // Crystal Radii".
                    preset.Name = resrc.Replace(ElementsPrefix, "").Replace(".txt", "");
                    preset.Note = note;
                    CMElements.AddPreset(preset);
                }
            }
        }

        /// <summary>
        /// Chooses the working element table: the one saved in the preferences, or the factory
        /// table when none is saved.
        /// </summary>
        static void LoadDefaultElements()
        {
            CMPreferences prefs = Preferences.UserPreferences;
            if (prefs.Elements != null)
            {
                // ToList puts a new list in CurrentElements, so adding or removing entries does
                // not alter the list held by the preferences.
                CMElements.CurrentElements = prefs.Elements.ToList();
            }
            else //use default
            {
                // Relies on LoadFactoryElements having run first; Init keeps that order.
                CMElements.CurrentElements = CMElements.kDefaultElements.ToList();
            }

            // Called after CurrentElements is assigned on either branch.
            CMElements.RebuildElementMapTables();
        }
    }
}
