using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CMUtils;
using Xunit;

namespace Tests
{
    [Serializable]
    public class TestPreferences
    {
        public double LabelFontSize = 12;
        public string LabelFontName = "Segoe UI";
        public List<int> Favourites = new List<int>();
    }

    public class CMUtilsInfraTests
    {
        [Fact]
        public void NaturalComparerOrdersNumbersByValue()
        {
            var labels = new[] { "C12", "c2", "C1a", "Fe", "C02", "C1" };
            var sorted = labels.OrderBy(s => s, new NewNaturalComparer()).ToArray();
            Assert.Equal(new[] { "C1", "C1a", "c2", "C02", "C12", "Fe" }, sorted);
        }

        [Fact]
        public void PreferencesExportedAndImportedIntoFreshPreferencesKeepTheirValues()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            try
            {
                string path = Path.Combine(folder, "exported.xml");
                var prefs = new Preferences<TestPreferences>();
                prefs.UserPreferences.LabelFontSize = 18;
                prefs.UserPreferences.LabelFontName = "Consolas";
                prefs.UserPreferences.Favourites.Add(7);
                prefs.Export(path);

                var fresh = new Preferences<TestPreferences>();
                fresh.Import(path);

                Assert.Equal(18, fresh.UserPreferences.LabelFontSize);
                Assert.Equal("Consolas", fresh.UserPreferences.LabelFontName);
                Assert.Equal(new[] { 7 }, fresh.UserPreferences.Favourites);
                Assert.True(StaticReflection.IsEqual(prefs.UserPreferences, fresh.UserPreferences));
            }
            finally
            {
                if (Directory.Exists(folder))
                    Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void ImportOfAFileThatIsNoPreferencesKeepsThePreferences()
        {
            string path = Path.GetTempFileName();
            try
            {
                File.WriteAllText(path, "not preferences");
                var prefs = new Preferences<TestPreferences>();
                prefs.UserPreferences.LabelFontSize = 20;
                Assert.Throws<InvalidDataException>(() => prefs.Import(path));
                Assert.Equal(20, prefs.UserPreferences.LabelFontSize);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Theory]
        [InlineData("")]
        [InlineData("ABCDEFGHIJKLMNOP")]
        public void LicenceIsRefusedWhateverTheCode(string code)
        {
            var licence = new CMLicense(code);
            AuthenticateResult result = licence.Authenticate(ProductCode.ZalsaTor, PlatformType.Windows, 11, new List<int>());
            Assert.False(result.Valid);
            Assert.False(string.IsNullOrEmpty(result.Error));
            Assert.False(string.IsNullOrEmpty(result.DetailError));
        }
    }
}
