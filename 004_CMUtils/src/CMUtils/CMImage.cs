using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;

namespace CMUtils
{
    /// <summary>
    /// An image kept as its encoded bytes, such as a structure's preview or a background picture.
    /// Image decodes a new Bitmap on every call, which the caller owns and may dispose. Created
    /// and Destroyed count the instances made and finalised, for the log at exit.
    /// </summary>
    [Serializable()]
    public class CMImage
    {
        private static int created;
        private static int destroyed;

        /// <summary>
        /// The number of images created so far.
        /// </summary>
        public static int Created => created;
        /// <summary>
        /// The number of images the garbage collector has finalised so far.
        /// </summary>
        public static int Destroyed => destroyed;

        private readonly byte[] Data;

        /// <summary>
        /// Creates an image from a stream holding an encoded image (PNG, JPEG, ...), read from its
        /// start. A null stream gives an image with no picture.
        /// </summary>
        /// <param name="stream"></param>
        public CMImage(Stream stream)
        {
            if (stream != null)
            {
                using (MemoryStream copy = new MemoryStream())
                {
                    if (stream.CanSeek)
                        stream.Position = 0;
                    stream.CopyTo(copy);
                    Data = copy.ToArray();
                }
            }
            Interlocked.Increment(ref created);
        }

        /// <summary>
        /// Creates an image from a bitmap, kept as PNG. A null bitmap gives an image with no
        /// picture.
        /// </summary>
        /// <param name="bitmap"></param>
        public CMImage(Image bitmap)
        {
            if (bitmap != null)
            {
                using (MemoryStream stream = new MemoryStream())
                {
                    bitmap.Save(stream, ImageFormat.Png);
                    Data = stream.ToArray();
                }
            }
            Interlocked.Increment(ref created);
        }

        ~CMImage()
        {
            Interlocked.Increment(ref destroyed);
        }

        /// <summary>
        /// Returns a new bitmap of the image, or null when there is no picture or it cannot be
        /// decoded.
        /// </summary>
        public Bitmap Image
        {
            get
            {
                if (Data == null || Data.Length == 0)
                    return null;
                try
                {
                    // GDI+ needs the stream for the bitmap's lifetime, so the bitmap is copied
                    // out of a temporary one.
                    using (MemoryStream stream = new MemoryStream(Data))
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
