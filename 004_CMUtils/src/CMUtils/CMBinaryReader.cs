using System.IO;

namespace CMUtils
{
    /// <summary>
    /// A BinaryReader for the program's own binary files.
    /// </summary>
    public class CMBinaryReader : BinaryReader
    {
        public CMBinaryReader(Stream input) : base(input) { }
    }
}
