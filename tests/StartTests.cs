using System;
using System.IO;
using CMUtils;
using Xunit;

namespace Tests
{
    /// <summary>
    /// App's "/Preferences Import|Export path" job runs through Preferences&lt;T&gt;: Load, Export or
    /// Import, then Save(true, true). The files go to a folder of the test's own.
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
            Preferences<TestPreferences>.Load(false).Dispose();
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", PreviousConfig);
            if (Directory.Exists(ConfigFolder))
                Directory.Delete(ConfigFolder, true);
        }

        [Fact]
        public void ExportedPreferencesImportedAndSavedAreReadByTheNextStart()
        {
            string path = Path.Combine(ConfigFolder, "exported.xml");
            var prefs = Preferences<TestPreferences>.Load();
            prefs.UserPreferences.LabelFontSize = 20;
            prefs.Export(path);
            prefs.Save(true, true);

            prefs.UserPreferences.LabelFontSize = 9;
            prefs.Import(path);
            prefs.Save(true, true);

            Preferences<TestPreferences>.Load(false).Dispose();
            Assert.Equal(20, Preferences<TestPreferences>.Load(false).UserPreferences.LabelFontSize);
        }
    }
}
