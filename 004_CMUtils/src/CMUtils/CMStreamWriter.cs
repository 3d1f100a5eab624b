using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace CMUtils
{
    /// <summary>
    /// A StreamWriter for the program's text data files: numbers are formatted in the invariant
    /// culture, so "{0:F6}" writes 1.500000 on every machine, never 1,500000.
    /// </summary>
    public class CMStreamWriter : StreamWriter
    {
        public CMStreamWriter(Stream stream) : base(stream) { }

        public CMStreamWriter(Stream stream, Encoding encoding) : base(stream, encoding) { }

        public override IFormatProvider FormatProvider => CultureInfo.InvariantCulture;
    }
}
