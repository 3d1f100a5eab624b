// Stand-in for SharpAvi, which no registry here serves: only the members this program calls.
using System;
using System.Text;

namespace SharpAvi
{
    /// <summary>A four-character code as AVI files use them (stream types, chunk ids, codecs).</summary>
    public struct FourCC : IEquatable<FourCC>
    {
        private readonly uint value;

        public FourCC(uint value)
        {
            this.value = value;
        }

        /// <summary>Up to four ASCII characters, padded with spaces.</summary>
        public FourCC(string value)
        {
            if (value == null || value.Length > 4)
                throw new ArgumentException("A four-character code has at most four characters.", nameof(value));
            var bytes = Encoding.ASCII.GetBytes(value.PadRight(4, ' '));
            this.value = BitConverter.ToUInt32(bytes, 0);
        }

        /// <summary>The code as it is stored in the file (first character in the lowest byte).</summary>
        internal uint Value => value;

        public static bool operator ==(FourCC left, FourCC right) => left.value == right.value;

        public static bool operator !=(FourCC left, FourCC right) => left.value != right.value;

        public bool Equals(FourCC other) => value == other.value;

        public override bool Equals(object obj) => obj is FourCC other && Equals(other);

        public override int GetHashCode() => value.GetHashCode();

        public override string ToString() => Encoding.ASCII.GetString(BitConverter.GetBytes(value)).TrimEnd('\0');
    }

    public static class KnownFourCCs
    {
        public static class Codecs
        {
            /// <summary>Plain DIB frames (BI_RGB, code 0).</summary>
            public static readonly FourCC Uncompressed = new FourCC(0);

            /// <summary>Every frame a JPEG image.</summary>
            public static readonly FourCC MotionJpeg = new FourCC("MJPG");
        }

        internal static class Chunks
        {
            public static readonly FourCC Riff = new FourCC("RIFF");
            public static readonly FourCC List = new FourCC("LIST");
            public static readonly FourCC AviFile = new FourCC("AVI ");
            public static readonly FourCC HeaderList = new FourCC("hdrl");
            public static readonly FourCC MainHeader = new FourCC("avih");
            public static readonly FourCC StreamList = new FourCC("strl");
            public static readonly FourCC StreamHeader = new FourCC("strh");
            public static readonly FourCC StreamFormat = new FourCC("strf");
            public static readonly FourCC StreamName = new FourCC("strn");
            public static readonly FourCC MoviList = new FourCC("movi");
            public static readonly FourCC Index1 = new FourCC("idx1");
            public static readonly FourCC VideoStream = new FourCC("vids");
            public static readonly FourCC UncompressedVideoFrame = new FourCC("00db");
            public static readonly FourCC CompressedVideoFrame = new FourCC("00dc");
        }
    }
}
