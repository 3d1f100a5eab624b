using System;
using System.IO;
using System.Text;

namespace CMUtils
{
    /// <summary>
    /// A BinaryReader for the program's own binary files. Files written by the old C programs are
    /// big-endian whatever platform wrote them, and newer ones little-endian; FlipBytes says the
    /// file's byte order is the reverse of this machine's, and the ReadEndianness methods then turn
    /// each value round. Colours are four singles (red, green, blue, alpha) and vectors three
    /// singles, each in that byte order.
    /// </summary>
    public class CMBinaryReader : BinaryReader
    {
        /// <summary>
        /// True when the file's values are big-endian, so their bytes must be reversed.
        /// </summary>
        public bool FlipBytes { get; set; }

        public CMBinaryReader(Stream input) : base(input) { }

        /// <summary>
        /// Returns the UTF-16 encoding of the file's byte order, for its Unicode text.
        /// </summary>
        /// <returns></returns>
        public Encoding GetEncoding()
        {
            return FlipBytes ? Encoding.BigEndianUnicode : Encoding.Unicode;
        }

        /// <summary>
        /// Reads count bytes in this machine's byte order, reversing them when FlipBytes is set.
        /// </summary>
        private byte[] ReadOrdered(int count)
        {
            byte[] bytes = ReadBytes(count);
            if (bytes.Length < count)
                throw new EndOfStreamException();
            // BitConverter reads in the machine's order, so a file of the other order is reversed.
            if (FlipBytes == BitConverter.IsLittleEndian)
                Array.Reverse(bytes);
            return bytes;
        }

        public short ReadEndiannessInt16()
        {
            return BitConverter.ToInt16(ReadOrdered(2), 0);
        }

        public ushort ReadEndiannessUInt16()
        {
            return BitConverter.ToUInt16(ReadOrdered(2), 0);
        }

        public int ReadEndiannessInt32()
        {
            return BitConverter.ToInt32(ReadOrdered(4), 0);
        }

        public uint ReadEndiannessUInt32()
        {
            return BitConverter.ToUInt32(ReadOrdered(4), 0);
        }

        public float ReadEndiannessSingle()
        {
            return BitConverter.ToSingle(ReadOrdered(4), 0);
        }

        private double ReadEndiannessDouble()
        {
            return BitConverter.ToDouble(ReadOrdered(8), 0);
        }

        /// <summary>
        /// Reads a colour: red, green, blue and alpha as singles from 0 to 1.
        /// </summary>
        /// <returns></returns>
        public CMColor ReadColor()
        {
            double red = ReadEndiannessSingle();
            double green = ReadEndiannessSingle();
            double blue = ReadEndiannessSingle();
            double alpha = ReadEndiannessSingle();
            return new CMColor(red, green, blue, alpha);
        }

        /// <summary>
        /// Reads a vector of three singles.
        /// </summary>
        /// <returns></returns>
        public CMVector ReadVector()
        {
            double x = ReadEndiannessSingle();
            double y = ReadEndiannessSingle();
            double z = ReadEndiannessSingle();
            return new CMVector(x, y, z);
        }

        /// <summary>
        /// Reads a vector of three doubles.
        /// </summary>
        /// <returns></returns>
        public CMVector ReadDoubleVector()
        {
            double x = ReadEndiannessDouble();
            double y = ReadEndiannessDouble();
            double z = ReadEndiannessDouble();
            return new CMVector(x, y, z);
        }

        /// <summary>
        /// Reads a reflectivity: ambient, diffuse and specular as singles, then the focus as an
        /// Int32.
        /// </summary>
        /// <returns></returns>
        public CMReflectivity ReadReflectivity()
        {
            double ambient = ReadEndiannessSingle();
            double diffuse = ReadEndiannessSingle();
            double specular = ReadEndiannessSingle();
            int focus = ReadEndiannessInt32();
            return new CMReflectivity(ambient, diffuse, specular, focus);
        }
    }
}
