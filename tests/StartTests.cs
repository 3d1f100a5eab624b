using System;
using System.IO;
using System.Reflection;
using CMUtils;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The user preferences that App's /Preferences job may set, as CMPreferences holds them
    /// (public fields). CMPreferences itself holds WPF types, which do not load here.
    /// </summary>
    [Serializable]
    public class StartPreferences
    {
        public bool UseLatestOpenGL = true;
        public bool UseFastRotationMode;
        public bool CheckIntelGraphicsCard = true;
        public bool TurnOffDepthFadingOnFastRotation;
    }

    /// <summary>
    /// The command-line jobs that App.OnStartup runs before any window, through the same CMUtils
    /// calls, in the same order. The preferences files go to a folder of the test's own.
    /// </summary>
    public class StartTests : IDisposable
    {
        private readonly string ConfigFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        private readonly string PreviousConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

        public StartTests()
        {
            // The application data folder must exist for the system to name it.
            Directory.CreateDirectory(ConfigFolder);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigFolder);
        }

        public void Dispose()
        {
            Preferences<StartPreferences>.Load(false).Dispose();
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", PreviousConfig);
            if (Directory.Exists(ConfigFolder))
                Directory.Delete(ConfigFolder, true);
        }

        /// <summary>
        /// App's "/Preferences Name true|false" and "/Preferences Import|Export path" branch.
        /// Returns whether App reports the job as valid.
        /// </summary>
        private static bool PreferencesJob(string[] args)
        {
            bool valid = false;
            if (args.Length == 3)
            {
                string pref = args[1];
                var prefs = Preferences<StartPreferences>.Load();
                var userPreferences = prefs.UserPreferences;
                if (Boolean.TryParse(args[2], out bool value))
                {
                    if (pref == StaticReflection.GetMemberName<StartPreferences>(userPreferences, p => p.UseLatestOpenGL) ||
                        pref == StaticReflection.GetMemberName<StartPreferences>(userPreferences, p => p.UseFastRotationMode) ||
                        pref == StaticReflection.GetMemberName<StartPreferences>(userPreferences, p => p.CheckIntelGraphicsCard) ||
                        pref == StaticReflection.GetMemberName<StartPreferences>(userPreferences, p => p.TurnOffDepthFadingOnFastRotation))
                    {
                        var field = typeof(StartPreferences).GetField(pref, BindingFlags.Instance | BindingFlags.Public);
                        if (field != null)
                            field.SetValue(userPreferences, value);
                    }
                    else if (pref == StaticReflection.GetMemberName<Preferences<StartPreferences>>(prefs, p => p.CheckForUpdates))
                    {
                        StaticReflection.SetValue(prefs, pref, value);
                    }
                    valid = true;
                    prefs.Save(true, true);
                }
                else
                {
                    try
                    {
                        string path = args[2];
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
                            prefs.Save(true, true);
                    }
                    catch (Exception)
                    {
                        valid = false;
                    }
                }
            }
            return valid;
        }

        /// <summary>
        /// The preferences as the next start of the program reads them from their files.
        /// </summary>
        private static Preferences<StartPreferences> NextStart()
        {
            Preferences<StartPreferences>.Load(false).Dispose();
            return Preferences<StartPreferences>.Load(false);
        }

        [Fact]
        public void PreferencesJobSetsTheNamedPreferenceAndTheNextStartReadsIt()
        {
            Assert.True(PreferencesJob(new[] { "/Preferences", "UseFastRotationMode", "true" }));
            Assert.True(PreferencesJob(new[] { "/Preferences", "UseLatestOpenGL", "false" }));

            var prefs = NextStart();
            Assert.True(prefs.UserPreferences.UseFastRotationMode);
            Assert.False(prefs.UserPreferences.UseLatestOpenGL);
            Assert.True(prefs.UserPreferences.CheckIntelGraphicsCard);
        }

        [Fact]
        public void PreferencesJobTurnsOffTheUpdateCheckOfTheSettings()
        {
            Assert.True(PreferencesJob(new[] { "/Preferences", "CheckForUpdates", "false" }));
            Assert.False(NextStart().CheckForUpdates);
        }

        [Fact]
        public void PreferencesExportedByOneJobAreImportedByAnother()
        {
            string path = Path.Combine(ConfigFolder, "exported.xml");
            Assert.True(PreferencesJob(new[] { "/Preferences", "TurnOffDepthFadingOnFastRotation", "true" }));
            Assert.True(PreferencesJob(new[] { "/Preferences", "Export", path }));
            Assert.True(PreferencesJob(new[] { "/Preferences", "TurnOffDepthFadingOnFastRotation", "false" }));

            Assert.True(PreferencesJob(new[] { "/Preferences", "Import", path }));
            Assert.True(NextStart().UserPreferences.TurnOffDepthFadingOnFastRotation);
        }

        [Fact]
        public void PreferencesJobRefusesAMissingImportFileAndWrongArguments()
        {
            Assert.False(PreferencesJob(new[] { "/Preferences", "Import", Path.Combine(ConfigFolder, "none.xml") }));
            Assert.False(PreferencesJob(new[] { "/Preferences", "UseFastRotationMode" }));
            Assert.False(NextStart().UserPreferences.UseFastRotationMode);
        }

        [Fact]
        public void ActivationWithADashedCodeIsRefusedAndNoLicenceIsStored()
        {
            // App: the dashes only group the code; a refused code is printed and nothing saved.
            string secret = "ABCD-EFGH-IJKL-MNOP".Replace("-", "");
            var license = new CMLicense(secret);
            var auth = license.Authenticate(ProductCode.ZalsaTor, PlatformType.Windows, 11);
            if (auth.Valid)
                Preferences<StartPreferences>.Load().SaveLicenceData("User", null, license, "11.0", license.IsLicenceBundle);

            Assert.False(auth.Valid);
            Assert.False(string.IsNullOrEmpty(string.Format("{0}: {1}", auth.Error, auth.DetailError).Trim(':', ' ')));
            Assert.Null(NextStart().LicenceEncrypted);
        }

        [Fact]
        public void CheckLicenceEndsWithMinusOneForAStoredLicence()
        {
            // A licence stored by an earlier version is read back and checked as App does.
            Preferences<StartPreferences>.Load().SaveLicenceData("User", null, new CMLicense("QRST") { EncryptLicence = "stored" }, "10.0");
            var pref = NextStart();
            var license = new CMLicense("");
            if (!String.IsNullOrEmpty(pref.LicenceEncrypted))
                license.EncryptLicence = pref.LicenceEncrypted;

            var auth = license.Authenticate(ProductCode.ZalsaTor, PlatformType.Windows, 11);
            Assert.Equal("stored", license.EncryptLicence);
            Assert.Equal(-1, auth.Valid ? 0 : -1);
        }
    }
}
