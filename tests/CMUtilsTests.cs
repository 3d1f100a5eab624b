/*
 * Checks that CMDataDictionary parses a byte stream of tagged records and drops a final record
 * that is cut off.
 */
using System;
using System.IO;
using CMUtils;
using Xunit;

namespace Tests
{
    public class CMUtilsTests
    {
        /// <summary>
        /// Builds one record in the layout the dictionary reads: four tag characters, one byte each
        /// under BinaryWriter's default UTF-8, then an Int32 length and the data.
        /// </summary>
        static byte[] Record(string tag, byte[] data)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write(tag.ToCharArray());
            w.Write(data.Length);
            w.Write(data);
            return ms.ToArray();
        }

        [Fact]
        public void DataDictionaryReadsTaggedRecordsAndStopsAtATruncatedOne()
        {
            // The third record is cut to 6 bytes, its tag and half of its length, so only the
            // first two records are kept.
            byte[] bytes = [.. Record("ABCD", [1, 2]), .. Record("EFGH", [3]), .. Record("IJKL", [4, 5, 6])[..6]];
            var dict = CMDataDictionary.FromData(bytes);
            Assert.Equal(2, dict.Count);
            Assert.Equal(new byte[] { 1, 2 }, dict["ABCD"]);
            Assert.Equal(new byte[] { 3 }, dict["EFGH"]);
        }
    }
}
