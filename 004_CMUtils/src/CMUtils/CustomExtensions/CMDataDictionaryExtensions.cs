using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows;

namespace CMUtils.CustomExtensions
{
    /// <summary>
    /// Reads the tagged values of a document back out of a CMDataDictionary, in the form the
    /// document exporter writes them: little-endian, doubles as 8 bytes, colours as four singles,
    /// strings as UTF-8. A missing tag, or one too short for its value, gives the default.
    /// </summary>
    public static class CMDataDictionaryExtensions
    {
        /// <summary>
        /// Runs read on the tag's data; returns fallback when the tag is missing or too short.
        /// </summary>
        private static T Read<T>(CMDataDictionary dictionary, string key, Func<BinaryReader, T> read, T fallback)
        {
            byte[] data;
            if (dictionary == null || !dictionary.TryGetValue(key, out data))
                return fallback;
            try
            {
                using (BinaryReader reader = CMDataDictionary.ByteArrayToBinaryReader(data))
                {
                    return read(reader);
                }
            }
            catch (EndOfStreamException)
            {
                return fallback;
            }
        }

        public static bool ReadBoolean(this CMDataDictionary dictionary, string key, bool? defaultValue)
        {
            return Read(dictionary, key, r => r.ReadBoolean(), defaultValue ?? false);
        }

        public static int ReadInt(this CMDataDictionary dictionary, string key, int? defaultValue)
        {
            return Read(dictionary, key, r => r.ReadInt32(), defaultValue ?? 0);
        }

        public static double ReadDouble(this CMDataDictionary dictionary, string key, double? defaultValue)
        {
            return Read(dictionary, key, r => r.ReadDouble(), defaultValue ?? 0);
        }

        public static float ReadFloat(this CMDataDictionary dictionary, string key)
        {
            return Read(dictionary, key, r => r.ReadSingle(), 0f);
        }

        /// <summary>
        /// Reads a character stored as one UTF-8 byte.
        /// </summary>
        public static char ReadChar(this CMDataDictionary dictionary, string key, char? defaultValue)
        {
            return Read(dictionary, key, r => (char)r.ReadByte(), defaultValue ?? '\0');
        }

        /// <summary>
        /// Reads a string; the tag's data is the UTF-8 text.
        /// </summary>
        public static string ReadString(this CMDataDictionary dictionary, string key, string defaultValue = null)
        {
            byte[] data;
            if (dictionary == null || !dictionary.TryGetValue(key, out data))
                return defaultValue;
            return Encoding.UTF8.GetString(data);
        }

        /// <summary>
        /// Reads rich text, stored as a string.
        /// </summary>
        public static string ReadRTF(this CMDataDictionary dictionary, string key, string defaultValue)
        {
            return dictionary.ReadString(key, defaultValue);
        }

        /// <summary>
        /// Reads a list of strings: a count, then each string's UTF-8 byte count and bytes. A
        /// missing tag gives an empty array.
        /// </summary>
        public static string[] ReadStrings(this CMDataDictionary dictionary, string key)
        {
            return Read(dictionary, key, r =>
            {
                string[] strings = new string[r.ReadInt32()];
                for (int i = 0; i < strings.Length; i++)
                {
                    int length = r.ReadInt32();
                    strings[i] = Encoding.UTF8.GetString(r.ReadBytes(length));
                }
                return strings;
            }, new string[0]);
        }

        /// <summary>
        /// Reads a colour of four singles, red, green, blue and alpha.
        /// </summary>
        public static CMColor ReadColor(this CMDataDictionary dictionary, string key, CMColor defaultValue)
        {
            return Read(dictionary, key, r =>
            {
                double red = r.ReadSingle();
                double green = r.ReadSingle();
                double blue = r.ReadSingle();
                return new CMColor(red, green, blue, r.ReadSingle());
            }, defaultValue);
        }

        /// <summary>
        /// Reads a vector of three doubles.
        /// </summary>
        public static CMVector ReadVector(this CMDataDictionary dictionary, string key, CMVector defaultValue)
        {
            return Read(dictionary, key, r =>
            {
                double x = r.ReadDouble();
                double y = r.ReadDouble();
                return new CMVector(x, y, r.ReadDouble());
            }, defaultValue);
        }

        /// <summary>
        /// Reads a vector of three Int32s; null when the tag is missing.
        /// </summary>
        public static CMIntVector ReadIntVector(this CMDataDictionary dictionary, string key)
        {
            return Read(dictionary, key, r =>
            {
                int x = r.ReadInt32();
                int y = r.ReadInt32();
                return new CMIntVector(x, y, r.ReadInt32());
            }, null);
        }

        /// <summary>
        /// Reads a 3 x 3 matrix of nine doubles, row by row; null when the tag is missing.
        /// </summary>
        public static CMMatrix ReadMatrix(this CMDataDictionary dictionary, string key)
        {
            return Read(dictionary, key, r =>
            {
                CMMatrix matrix = new CMMatrix();
                for (int row = 0; row < 3; row++)
                    for (int column = 0; column < 3; column++)
                        matrix[row, column] = r.ReadDouble();
                return matrix;
            }, null);
        }

        /// <summary>
        /// Reads a range, its minimum and maximum as doubles; null when the tag is missing.
        /// </summary>
        public static CMRange ReadRange(this CMDataDictionary dictionary, string key)
        {
            return Read(dictionary, key, r =>
            {
                double min = r.ReadDouble();
                return new CMRange(min, r.ReadDouble());
            }, null);
        }

        /// <summary>
        /// Reads a reflectivity: ambient, diffuse and specular as doubles, then the focus as an
        /// Int32.
        /// </summary>
        public static CMReflectivity ReadReflectivity(this CMDataDictionary dictionary, string key, CMReflectivity defaultValue)
        {
            return Read(dictionary, key, r =>
            {
                double ambient = r.ReadDouble();
                double diffuse = r.ReadDouble();
                double specular = r.ReadDouble();
                return new CMReflectivity(ambient, diffuse, specular, r.ReadInt32());
            }, defaultValue);
        }

        public static System.Windows.Point ReadPoint(this CMDataDictionary dictionary, string key)
        {
            return Read(dictionary, key, r =>
            {
                double x = r.ReadDouble();
                return new System.Windows.Point(x, r.ReadDouble());
            }, default(System.Windows.Point));
        }

        public static System.Windows.Size ReadSize(this CMDataDictionary dictionary, string key)
        {
            return Read(dictionary, key, r =>
            {
                double width = r.ReadDouble();
                return new System.Windows.Size(width, r.ReadDouble());
            }, default(System.Windows.Size));
        }

        /// <summary>
        /// Reads a rectangle: x, y, width and height as doubles.
        /// </summary>
        public static Rect ReadRect(this CMDataDictionary dictionary, string key)
        {
            return Read(dictionary, key, r =>
            {
                double x = r.ReadDouble();
                double y = r.ReadDouble();
                double width = r.ReadDouble();
                return new Rect(x, y, width, r.ReadDouble());
            }, default(Rect));
        }

        /// <summary>
        /// Returns the encoded image (JPEG, PNG, ...) stored under the tag as a stream; null when
        /// the tag is missing.
        /// </summary>
        public static MemoryStream ReadImageStream(this CMDataDictionary dictionary, string key)
        {
            byte[] data;
            if (dictionary == null || !dictionary.TryGetValue(key, out data))
                return null;
            return new MemoryStream(data);
        }

        /// <summary>
        /// Returns the image stored under the tag; null when the tag is missing or the data is no
        /// image.
        /// </summary>
        public static Bitmap ReadImage(this CMDataDictionary dictionary, string key)
        {
            using (MemoryStream stream = dictionary.ReadImageStream(key))
            {
                if (stream == null)
                    return null;
                try
                {
                    // GDI+ needs the stream for the bitmap's lifetime, so the bitmap is copied out.
                    using (Bitmap decoded = new Bitmap(stream))
                    {
                        return new Bitmap(decoded);
                    }
                }
                catch (ArgumentException)
                {
                    return null;
                }
            }
        }
    }
}
