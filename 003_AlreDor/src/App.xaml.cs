/*
 * Starts the WPF application. It first configures logging, then handles three console-only
 * command-line modes that exit before any window appears: licence activation, setting or
 * importing/exporting preferences, and a licence check. Otherwise it creates the OpenGL preview
 * engine, refuses to run below OpenGL 3.2, and falls back to compatibility graphics if the
 * transform feedback test fails. It then forces the en-US culture, builds the DryIoc container and
 * service locator, and initialises AppData. Finally it chooses from the arguments whether to show
 * the main window, open a file, show the library browser or show the gallery. Negative exit codes
 * mark startup failures, and -10 marks an unhandled dispatcher exception.
 */
using AlreDor.CMGraphics;
using AlreDor.Model;
using AlreDor.Services;
using AlreDor.Utils;
using AlreDor.ViewModel;
using CMUtils;
using AutoMapper;
using Prism.Events;
using Prism.Ioc;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Threading;
using DryIoc;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Globalization;
using GlmNet;
using Prism.DryIoc;

namespace AlreDor
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// Only loads the App.xaml resources; all real startup work happens in OnStartup.
        /// </summary>
        public App()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Factory handed to ContainerLocator.SetContainerExtension; the container the locator
        /// builds from it is the one every later resolve uses.
        /// </summary>
        private IContainerExtension CreateContainerExtension()
        {
            var c = new DryIocContainerExtension();
            return c;
        }
        /// <summary>
        /// Registers four services as singletons, so every resolve of, for example,
        /// INavigationService returns the same instance. OnStartup calls this right after the
        /// container exists and before MainWindow or AppData can resolve anything.
        /// </summary>
        private void RegisterServices(IContainerProvider containerProvider)
        {
            var container = containerProvider.GetContainer();
            container.Register<IDisplayMessage, DisplayMessage>(Reuse.Singleton);
            container.Register<IEventAggregator, EventAggregator>(Reuse.Singleton);
            container.Register<INavigationService, NavigationService>(Reuse.Singleton);
            container.Register<IProgressBarService, ProgressBarService>(Reuse.Singleton);
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // The entry assembly's file version info supplies the company and product names used
            // to build the log file location.
            var assembly = Assembly.GetEntryAssembly();
            var info = FileVersionInfo.GetVersionInfo(assembly.Location);
            var fileTest = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), info.CompanyName, info.ProductName + info.ProductMajorPart, "zalsator.log");
            // This must be set before Configure so the log4net config can expand the property. The
            // path is AppData\Company\ProductName plus the major version, for example "ZalsaTor"
            // with major 11 gives "ZalsaTor11".
            log4net.GlobalContext.Properties["LogFileDirectory"] = fileTest;
            // Called with no arguments, so log4net reads its settings from the application
            // configuration file.
            log4net.Config.XmlConfigurator.Configure();
            string appVersion = VersionUtils.GetStringCMVersion(VMUtils.GetExecutingAssembly().GetName().Version);
            Logger.Instance.InfoFormat("ZalsaTor 11 version {0}", appVersion);
            Logger.Instance.Info("Running on " + RuntimeInformation.FrameworkDescription);

            // Subscribed only after logging is configured, because the handler writes the
            // exception to the log.
            DispatcherUnhandledException += App_DispatcherUnhandledException;

            // Process command line args
            if (e.Args.Length > 0)
            {
                // Each switch is found anywhere in the argument list by its prefix, and
                // FirstOrDefault gives null when it is absent. Activation needs both /Code= and
                // /User=; /Org= is optional and stays null when missing.
                var secretCode = e.Args.FirstOrDefault<string>(arg => arg.StartsWith("/Code="));
                var nameArg = e.Args.FirstOrDefault<string>(arg => arg.StartsWith("/User="));
                var orgArg = e.Args.FirstOrDefault<string>(arg => arg.StartsWith("/Org="));

                if (secretCode != null && nameArg != null)
                {
                    // A console is attached only for the length of the command, so the messages
                    // written below can be seen. It is released with FreeConsole before shutdown.
                    CMWin32.AttachConsole(-1);

                    var secret = secretCode.Substring("/Code=".Length);
                    var name = nameArg.Substring("/User=".Length);
                    var org = orgArg != null ? orgArg.Substring("/Org=".Length) : null;

                    // Dashes are stripped, so "ABCD-EFGH" and "ABCDEFGH" authenticate as the same
                    // code.
                    secret = secret.Replace("-", "");

                    var license = new CMLicense(secret);
                    var version = VersionUtils.GetStringCMVersion(assembly.GetName().Version);
                    // The running assembly's major version is passed, so the licence is checked
                    // against this release line.
                    var versionMajor = assembly.GetName().Version.Major;

                    var auth = license.Authenticate(ProductCode.ZalsaTor, PlatformType.Windows, versionMajor);

                    // Only a licence that authenticates is saved, together with the user name, the
                    // optional organisation and the version string. On failure the error is
                    // printed and nothing is stored.
                    if (auth.Valid)
                    {
                        var pref = Preferences<CMPreferences>.Load();
                        pref.SaveLicenceData(name, org, license, version, license.IsLicenceBundle);
                        pref.Save(false, true);
                    }
                    else
                    {
                        System.Console.WriteLine("{0}: {1}", auth.Error, auth.DetailError);
                    }
                    CMWin32.FreeConsole();

                    // The exit code is 0 whether or not authentication succeeded. Returning here
                    // skips graphics setup and window creation entirely.
                    Shutdown(0);
                    return;
                }
                else if (e.Args[0] == "/Preferences")
                {
                    // Expected form is "/Preferences name value" with exactly three arguments; any
                    // other count leaves valid false and prints the invalid-args message.
                    CMWin32.AttachConsole(-1);

                    bool valid = false;
                    if (e.Args.Length == 3)
                    {
                        string pref = e.Args[1];

                        bool value;
                        var prefs = Preferences<CMPreferences>.Load();
                        var userPreferences = prefs.UserPreferences;
                        // A value that parses as a boolean sets a preference. The name is compared
                        // with four CMPreferences members, or with CheckForUpdates on the
                        // Preferences wrapper itself.
                        if (Boolean.TryParse(e.Args[2], out value))
                        {
                            if (pref == StaticReflection.GetMemberName<CMPreferences>(userPreferences, p => p.UseLatestOpenGL) ||
                                pref == StaticReflection.GetMemberName<CMPreferences>(userPreferences, p => p.UseFastRotationMode) ||
                                pref == StaticReflection.GetMemberName<CMPreferences>(userPreferences, p => p.CheckIntelGraphicsCard) ||
                                pref == StaticReflection.GetMemberName<CMPreferences>(userPreferences, p => p.TurnOffDepthFadingOnFastRotation))
                            {
                                // GetField finds only public instance fields; when it returns null
                                // the value is left unchanged.
                                var field = typeof(CMPreferences).GetField(pref, BindingFlags.Instance | BindingFlags.Public);
                                if(field != null)
                                {
                                    field.SetValue(userPreferences, value);
                                }
                            }
                            else if (pref == StaticReflection.GetMemberName<Preferences<CMPreferences>>(prefs, p => p.CheckForUpdates))
                            {
                                StaticReflection.SetValue(prefs, pref, value);
                            }

                            // Every name reaches this point once the value parses as a boolean, so
                            // the message and the save happen whether or not a member matched.
                            System.Console.WriteLine("Value set correctly" + Environment.NewLine);
                            valid = true;
                            prefs.Save(true, true);
                        }
                        else
                        {
                            try
                            {
                                // A value that is not a boolean is read as a file path. "Import"
                                // needs an existing file, "Export" takes any path, and any other
                                // name leaves valid false.
                                string path = e.Args[2];

                                if (pref == "Import")
                                {
                                    if (File.Exists(path))
                                    {
                                        prefs.Import(path);
                                        valid = true;
                                    }
                                }
                                else if (pref == "Export")
                                {
                                    prefs.Export(path);
                                    valid = true;
                                }
                                if (valid)
                                {
                                    prefs.Save(true, true);
                                }
                            }
                            catch (Exception ex)
                            {
                                // A failing import or export is reported and counted as invalid,
                                // so the invalid-args message follows as well.
                                System.Console.WriteLine("There was an error importing/exporting the User Preferences");
                                valid = false;
                            }
                         }
                    }

                    if (!valid)
                    {
                        System.Console.WriteLine("Preferences commmand: Invalid args");
                    }
                    CMWin32.FreeConsole();
                    Shutdown(0);
                    return;
                }
                else if (e.Args[0] == "/CheckLicence")
                {
                    // Checks the stored licence without any UI. The encrypted licence from
                    // preferences is applied when present; otherwise an empty licence is
                    // authenticated.
                    CMWin32.AttachConsole(-1);

                    var pref = Preferences<CMPreferences>.Load();
                    var license = new CMLicense("");

                    if(!String.IsNullOrEmpty(pref.LicenceEncrypted)) 
                        license.EncryptLicence = pref.LicenceEncrypted;
                    

                    var version = VersionUtils.GetStringCMVersion(assembly.GetName().Version);
                    // Uses a fixed major version of 11 rather than the assembly's.
                    var versionMajor = 11;

                    var auth = license.Authenticate(ProductCode.ZalsaTor, PlatformType.Windows, versionMajor);
                    CMWin32.FreeConsole();

                    // Exit code 0 for a valid licence and -1 otherwise, so a calling script can
                    // test the result.
                    Shutdown(auth.Valid ? 0 : -1);
                    return;
                }
            }

            try
            {
                // The engine's static flags are set before Instance is first read, because
                // creating the engine uses them. UseLatestOpenGL is then copied back, so the
                // preferences reflect the value the engine ended with.
                var p = Preferences<CMPreferences>.Load();
                CMPreviewGraphicsEngine.UseLatestOpenGL = p.UserPreferences.UseLatestOpenGL;
                CMPreviewGraphicsEngine.CheckIntelGraphicsCard = p.UserPreferences.CheckIntelGraphicsCard;

                var engine = CMPreviewGraphicsEngine.Instance;
                p.UserPreferences.UseLatestOpenGL = CMPreviewGraphicsEngine.UseLatestOpenGL;
            }
            catch(IOException ex)
            {
                Logger.Instance.ErrorFormat("IOException initialising graphics: {0}", ex.Message);
                System.Windows.MessageBox.Show("ZalsaTor encountered an error reading files during graphics setup. Please ensure that your permissions are set up correctly." + Environment.NewLine + Environment.NewLine +
                    "The application will now close.", "Error reading files", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk);
                // Failure exit codes: -4 for a file error, -2 for an OpenGL error and -3 for any
                // other exception.
                Shutdown(-4);
                return;
            }
            catch(OpenGLException ex)
            {
                Logger.Instance.ErrorFormat("OpenGLException: {0}", ex.ToString());
                ShowNotCompatibleGraphicsMessage();
                Shutdown(-2);
                return;
            }
            catch (Exception ex)
            {
                Logger.Instance.ErrorFormat("Init Exception: {0}", ex.ToString());
                ShowNotCompatibleGraphicsMessage();
                Shutdown(-3);
                return;
            }

            // GetIntegerv writes its result into an array, hence the one-element arrays. The query
            // reads from the context the engine has just created.
            int[] major = new int[1];
            int[] minor = new int[1];
            gl.GetIntegerv(gl.GL_MAJOR_VERSION, major);
            gl.GetIntegerv(gl.GL_MINOR_VERSION, minor);

            var glslVersion = gl.GetString(gl.GL_SHADING_LANGUAGE_VERSION);

            Logger.Instance.Info("GLSL supported version is " + glslVersion);

            // The minimum is OpenGL 3.2. For example, 3.1 fails because the major version is 3 and
            // the minor is below 2, 2.1 fails on the major version, and 4.0 passes.
            if (major[0] < 3 || (major[0] == 3 && minor[0] < 2))
            {
                Logger.Instance.ErrorFormat("OpenGL version error: {0}.{1}", major[0], minor[0]);
                ShowNotCompatibleGraphicsMessage();
                Shutdown(-1);
                return;
            }

            // Transform feedback is tested only in the default context. If the test fails, the
            // context switches to compatibility, the shaders are recompiled for it, and the
            // preference is turned off.
            if (gl.ContextVersion == GLContextVersion.Default)
            {
                var engineInstance = CMPreviewGraphicsEngine.Instance;
                if (!engineInstance.RunTransformFeedbackTest())
                {
                    Logger.Instance.Info("OpenGL TransformFeedbackTest failed, switch to compatibility mode");
                    System.Windows.MessageBox.Show("Unfortunately, it looks like your graphics card drivers might not be up to date." + Environment.NewLine + Environment.NewLine +
                    "ZalsaTor has detected that it cannot run in the latest graphics mode, so we are switching to compatibility graphics. Don't worry, it will look the same, it just won't be quite as fast." + Environment.NewLine + Environment.NewLine +
                    "Please update your graphics card drivers, and make sure to go direct to the manufacturers website as Windows Update isn't always reliable.", "Please update your graphics card drivers", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk);

                    var prefs = Preferences<CMPreferences>.Load();
                    prefs.UserPreferences.UseLatestOpenGL = false;
                    gl.ContextVersion = GLContextVersion.Compatibility;
                    engineInstance.RecompileShaderProgrammes();
                }
            }

            // The splash is shown only for a plain launch with no arguments. With autoClose true
            // it closes once the application finishes loading, and with topMost true it stays
            // above other windows.
            SplashScreen splashScreen = null;
            if (e.Args.Length == 0)
            {
                splashScreen = new SplashScreen("Resources/Splash.png");
                splashScreen.Show(true, true);
            }

            // AssertConfigurationIsValid throws if any mapping in the profile is incomplete, so a
            // broken profile stops startup here rather than at first use.
            Mapper.Initialize(m => m.AddProfile<CMAutoMapperProfile>());
            Mapper.AssertConfigurationIsValid();

            // en-US is set for the current thread and as the default for new threads, so numbers
            // and dates ignore the user's locale; for example, one and a half is written 1.5, not
            // 1,5.
            System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
            System.Threading.Thread.CurrentThread.CurrentUICulture = new CultureInfo("en-US");
            CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("en-US");
            CultureInfo.DefaultThreadCurrentUICulture = new CultureInfo("en-US");


            // WPF bindings format values with FrameworkElement.Language, not CurrentCulture.
            // Overriding its default makes bindings use en-US too, so it must happen before any
            // window is created.
            FrameworkElement.LanguageProperty.OverrideMetadata(
                        typeof(FrameworkElement),
                        new FrameworkPropertyMetadata(
                                System.Windows.Markup.XmlLanguage.GetLanguage(
                                        CultureInfo.CurrentCulture.Name)));

            // The container exists only from here on, and RegisterServices must run before
            // anything resolves a service.
            ContainerLocator.SetContainerExtension(CreateContainerExtension);
            var containerProvider = ContainerLocator.Container;
            RegisterServices(containerProvider);
            // View models that ask CommonServiceLocator get the same container.
            var serviceLocator = new ContainerServiceLocator(containerProvider);
            CommonServiceLocator.ServiceLocator.SetLocatorProvider(() => serviceLocator);

            // Runs after the container and locator are ready. It also supplies the argument
            // constants compared below.
            AlreDor.ViewModel.AppData.Init();

            // The window is created but not shown yet; the arguments decide whether it appears.
            var w = new MainWindow();

            string filePath = string.Empty;
            string format = null;
            bool getEmpty = false;
            bool getGallery = false;
            bool getLibrary = false;
            bool openFile = false;
            bool noEmpty = false;

            // With one argument, the upper-cased value is compared with the AppData constants, and
            // anything else is taken as a file path in its original case. With two arguments, a
            // first argument that starts with the format prefix gives a format equal to the
            // remainder after the prefix is removed, lower-cased. The no-empty argument opens the
            // second argument as a path. Any other two-argument form, and three or more arguments,
            // leave every flag false.
            if (e.Args.Length > 0)
            {
                if (e.Args.Length == 1)
                {
                    var arg0 = e.Args[0].ToUpper();
                    if (arg0 == AlreDor.ViewModel.AppData.EmptyArgument)
                        getEmpty = true;
                    else if (arg0 == AlreDor.ViewModel.AppData.GalleryArgument)
                        getGallery = true;
                    else if (arg0 == AlreDor.ViewModel.AppData.LibraryArgument)
                        getLibrary = true;
                    else
                    {
                        openFile = true;
                        filePath = e.Args[0];
                    }
                }
                else if (e.Args.Length == 2)
                {
                    var f = AlreDor.ViewModel.AppData.FormatArgument;
                    var arg0 = e.Args[0].ToUpper();
                    if (arg0.StartsWith(f))
                    {
                        format = arg0.Replace(f, "").ToLower();
                        filePath = e.Args[1];
                        openFile = true;
                    }
                    else if (arg0 == AlreDor.ViewModel.AppData.NoEmtpyArgument)
                    {
                        openFile = true;
                        noEmpty = true;
                        filePath = e.Args[1];
                    }
                }
            }

            if (openFile || getEmpty)
            {
                w.Show();

                // A named, system-wide auto-reset event is opened, or created if no other process
                // has made it, and then signalled. An auto-reset event releases one waiter and
                // resets itself.
                EventWaitHandle eventWaitHandle = null;

                if (!EventWaitHandle.TryOpenExisting("CMInitEvent", out eventWaitHandle))
                    eventWaitHandle = new EventWaitHandle(false, EventResetMode.AutoReset, "CMInitEvent");

                eventWaitHandle.Set();

                // A path that does not exist is ignored, leaving the window as it opened.
                if (openFile && File.Exists(filePath))
                    OpenFile(w, filePath, format, noEmpty);

            }
            else
            {
                // The main window is never shown on this path.
                if (getLibrary)
                {
                    // The library browser stands on its own; the program ends when it is closed.
                    AppData.VerifyLicense(true);
                    new AlreDor.View.LibraryBrowserWindow().ShowDialog();
                    Shutdown();
                    return;
                }
                else if (getGallery || AlreDor.ViewModel.AppData.ShowGalleryAtStartup)
                {
                    var navService = ContainerLocator.Container.Resolve<INavigationService>();
                    AppData.VerifyLicense(true);
                    try
                    {
                        if (navService.ShowGallery(true) == false)
                        {
                            System.Windows.Application.Current.Shutdown();
                            return;
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.ErrorFormat("Error opening Gallery: {0}", ex.ToString());
                        System.Windows.Application.Current.Shutdown();
                        return;
                    }
                }
                else
                {
                    w.Show();
                }
            }
        }

        /// <summary>
        /// Disposes the loaded preferences and logs the image created and destroyed counters, so
        /// the two totals can be compared in the log.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            base.OnExit(e);

            var pref = Preferences<CMPreferences>.Load();
            pref.Dispose();

            Logger.Instance.DebugFormat("Images created {0}", CMImage.Created);
            Logger.Instance.DebugFormat("Images destroyed {0}", CMImage.Destroyed);
        }

        /// <summary>
        /// Handled is set so WPF does not end the process with its default crash. The user is told
        /// first, then the exception is logged and the application exits with code -10.
        /// </summary>
        private void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            e.Handled = true;
            System.Windows.MessageBox.Show("ZalsaTor has detected an unexpected error, check the log for more information. The program now will close.", "Unexpected error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
            Logger.Instance.ErrorFormat("Unexpected error: {0}", e.Exception.ToString());
            Shutdown(-10);
        }

        /// <summary>
        /// A one-shot 50 ms timer (AutoReset false) fires on a worker thread, and Dispatcher.Invoke
        /// moves the work back to the UI thread. Without a format the file is loaded through
        /// LoadFileNewWindowCommand; resetDocument then clears the path and names the document
        /// "Untitled", so it is no longer tied to the opened file. With a format,
        /// OpenFileWithFormat is used. Nothing happens if the DataContext is not a VMMainWindow.
        /// </summary>
        private void OpenFile(MainWindow w, string path, string format, bool resetDocument = false)
        {
            /* We need to delay and do this using dispatcher because the rendering doesn't exist yet */
            System.Timers.Timer t = new System.Timers.Timer(50) { AutoReset = false };
            t.Elapsed += (s, ev) =>
            {
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    var vm = w.DataContext as AlreDor.ViewModel.VMMainWindow;
                    if (vm != null)
                    {
                        if (string.IsNullOrEmpty(format))
                        {
                            vm.LoadFileNewWindowCommand.Execute(path);

                            if (resetDocument)
                            {
                                vm.DocumentPath = null;
                                vm.DocumentName = "Untitled";
                            }
                        }
                        else
                        {
                            vm.OpenFileWithFormat(format, path);
                        }
                    }
                });
            };
            t.Start();
        }

        /// <summary>
        /// Shows the graphics card details from SystemInfo in the message; each caller shuts down
        /// afterwards with its own exit code.
        /// </summary>
        private void ShowNotCompatibleGraphicsMessage()
        {
            var gpu = SystemInfo.GraphicsCardInformation(false);

            System.Windows.MessageBox.Show("ZalsaTor has detected an incompatible graphics setup. Please ensure that:-" + Environment.NewLine + Environment.NewLine +
                    "1. Your graphics card supports OpenGL 3.2." + Environment.NewLine + "2. Your graphics card drivers are fully up to date." + Environment.NewLine + Environment.NewLine + Environment.NewLine +
                    "Graphics card information: " + Environment.NewLine + Environment.NewLine + gpu + Environment.NewLine + Environment.NewLine + Environment.NewLine + "The application will now close.",
                    "Incompatible graphics detected", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk);
        }
    }
}
