/*
 * Checks general helpers of CMUtils one at a time: natural string ordering, a preferences import
 * that rejects a foreign file, flipped-byte binary reads, the round trip from plain text to RTF
 * and back, and axis tick spacing. Each test builds its own input and shares no state with the
 * others. Only the import test touches disk, through a temporary file removed in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CMUtils;
using CMUtils.CustomExtensions;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Used as the type argument of Preferences&lt;T&gt; here and in StartTests; LabelFontSize is
    /// the field the tests change and read back.
    /// </summary>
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
            // Expected order: digit runs compare by value, so C2 sorts before C12, letters compare
            // regardless of case, C02 comes after c2 of equal value, and a trailing letter puts
            // C1a after C1.
            var labels = new[] { "C12", "c2", "C1a", "Fe", "C02", "C1" };
            var sorted = labels.OrderBy(s => s, new NewNaturalComparer()).ToArray();
            Assert.Equal(new[] { "C1", "C1a", "c2", "C02", "C12", "Fe" }, sorted);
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
                // Import must throw InvalidDataException for the foreign file and leave the 20 set
                // in memory, not reset it to the default 12.
                Assert.Throws<InvalidDataException>(() => prefs.Import(path));
                Assert.Equal(20, prefs.UserPreferences.LabelFontSize);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void BigEndianFileValuesAreReadInTheFilesByteOrder()
        {
            byte[] bytes = { 0x00, 0x00, 0x01, 0x02, 0x3F, 0x80, 0x00, 0x00, 0x00, 0x46, 0x00, 0x65 };
            // With FlipBytes set, the ReadEndianness calls must give 258 and 1.0 from the first
            // eight bytes, as a big-endian file stores them.
            using (var reader = new CMBinaryReader(new MemoryStream(bytes)) { FlipBytes = true })
            {
                Assert.Equal(258, reader.ReadEndiannessInt32());
                Assert.Equal(1.0f, reader.ReadEndiannessSingle());
                // The label's bytes are decoded with the encoding the reader reports.
                Assert.Equal("Fe", reader.GetEncoding().GetString(reader.ReadBytes(4)));
            }
        }

        [Fact]
        public void PlainTextSurvivesTheTripThroughRichText()
        {
            // Braces, a backslash, a line break, accented letters and a tab are all characters RTF
            // escapes or encodes, so each must come back unchanged.
            string plain = "a {b} c\\d" + Environment.NewLine + "\u00e9t\u00e9\ttab";
            Assert.Equal(plain, StringUtils.RTFToText(StringUtils.PlainTextToRtf(plain)));
        }

        [Fact]
        public void AxisTicksAreOneTwoOrFiveTimesAPowerOfTen()
        {
            // 7 units over 350 pixels: three divisions of 2.33, rounded up to 5.
            Assert.Equal(5, AxisUtilities.AxisInterval(7, 50));
            // Tenths of 5 would be 35 pixels apart, under 40, so fifths (1) are taken.
            Assert.Equal(1, AxisUtilities.SubDivide(5, 70, 40));
            // A zero range gives an interval of 0 rather than a tick step.
            Assert.Equal(0, AxisUtilities.AxisInterval(0, 50));
        }
    }
}
