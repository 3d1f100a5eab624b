using System;
using System.Collections.Generic;
using System.IO;

namespace CMUtils
{
    /// <summary>
    /// A Dictionary that contains byte arrays identified by a 4 character string.
    /// The dictionary can be serialized into a flat array.
    /// </summary>
    public class CMDataDictionary : Dictionary<string, byte[]>
    {
        /// <summary>
        /// Deserializes a CMDataDictionary array.
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static CMDataDictionary FromData(byte[] data)
        {
            CMDataDictionary output = new CMDataDictionary();
            try
            {
                using (BinaryReader br = ByteArrayToBinaryReader(data))
                {
                    while (br.BaseStream.Position < br.BaseStream.Length)
                    {
                        // Each record is a 4-char tag, an Int32 length, and then that many bytes;
                        // a zero length skips the record.
                        string type = new string(br.ReadChars(4));
                        int length = br.ReadInt32();
                        if (length != 0)
                        {
                            byte[] theData = br.ReadBytes(length);
                            // Add throws on a duplicate tag; the catch below then returns the
                            // records read so far, as it also does for truncated input.
                            output.Add(type, theData);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return output;
        }
        /// <summary>
        /// Converts a byte array to a CMBinaryReader
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static CMBinaryReader ByteArrayToBinaryReader(byte[] data)
        {
            CMBinaryReader br = new CMBinaryReader(new MemoryStream(data));
            br.BaseStream.Position = 0;
            return br;
        }
        /// <summary>
        /// Splits the samples in a set of data.
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static IEnumerable<CMDataDictionary> SplitData(byte[] data)
        {
            List<CMDataDictionary> output = new List<CMDataDictionary>();
            BinaryReader br = ByteArrayToBinaryReader(data);
            while (br.BaseStream.Position < br.BaseStream.Length)
            {
                // Each chunk is prefixed with its Int32 length and parsed on its own; a bad chunk
                // only yields a partial or empty dictionary.
                int length = br.ReadInt32();
                byte[] theData = br.ReadBytes(length);
                output.Add(FromData(theData));
            }
            return output;
        }
    }
}
