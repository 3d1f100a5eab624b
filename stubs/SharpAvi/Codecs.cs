// Stand-in for SharpAvi, which no registry here serves: only the members this program calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SharpAvi.Output;

namespace SharpAvi.Codecs
{
    /// <summary>A codec's code and the name to show for it.</summary>
    public class CodecInfo
    {
        public CodecInfo(FourCC codec, string name)
        {
            Codec = codec;
            Name = name;
        }

        public FourCC Codec { get; }

        public string Name { get; }
    }

    /// <summary>
    /// MPEG-4 encoding through the Video Compression Manager codecs installed in Windows. This
    /// stand-in reaches no such codec, so it offers none.
    /// </summary>
    public static class Mpeg4VideoEncoderVcm
    {
        public static IEnumerable<CodecInfo> GetAvailableCodecs() => Enumerable.Empty<CodecInfo>();
    }

    /// <summary>Turns one frame of 32-bit BGR pixels (top row first) into the bytes of one AVI chunk.</summary>
    internal interface IVideoEncoder
    {
        FourCC Codec { get; }
        int BitsPerPixel { get; }
        int MaxEncodedSize { get; }
        byte[] EncodeFrame(byte[] source, int startIndex);
    }

    /// <summary>Uncompressed 24-bit DIB rows, bottom row first, each padded to four bytes.</summary>
    internal class UncompressedVideoEncoder : IVideoEncoder
    {
        private readonly int width;
        private readonly int height;
        private readonly int stride;

        public UncompressedVideoEncoder(int width, int height)
        {
            this.width = width;
            this.height = height;
            stride = (width * 3 + 3) / 4 * 4;
        }

        public FourCC Codec => KnownFourCCs.Codecs.Uncompressed;

        public int BitsPerPixel => 24;

        public int MaxEncodedSize => stride * height;

        public byte[] EncodeFrame(byte[] source, int startIndex)
        {
            var result = new byte[MaxEncodedSize];
            for (var y = 0; y < height; y++)
            {
                var from = startIndex + y * width * 4;
                var to = (height - 1 - y) * stride;
                for (var x = 0; x < width; x++, from += 4, to += 3)
                {
                    result[to] = source[from];
                    result[to + 1] = source[from + 1];
                    result[to + 2] = source[from + 2];
                }
            }
            return result;
        }
    }

    /// <summary>Each frame a JPEG image, made with WPF's JPEG encoder at the given quality (1 to 100).</summary>
    internal class MotionJpegVideoEncoder : IVideoEncoder
    {
        private readonly int width;
        private readonly int height;
        private readonly int quality;

        public MotionJpegVideoEncoder(int width, int height, int quality)
        {
            this.width = width;
            this.height = height;
            this.quality = quality;
        }

        public FourCC Codec => KnownFourCCs.Codecs.MotionJpeg;

        public int BitsPerPixel => 24;

        public int MaxEncodedSize => width * height * 3;

        public byte[] EncodeFrame(byte[] source, int startIndex)
        {
            var pixels = new byte[width * height * 4];
            Buffer.BlockCopy(source, startIndex, pixels, 0, pixels.Length);
            var frame = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgr32, null, pixels, width * 4);
            var encoder = new JpegBitmapEncoder { QualityLevel = quality };
            encoder.Frames.Add(BitmapFrame.Create(frame));
            using (var stream = new MemoryStream())
            {
                encoder.Save(stream);
                return stream.ToArray();
            }
        }
    }

    public static class EncodingStreamFactory
    {
        public static IAviVideoStream AddUncompressedVideoStream(this AviWriter writer, int width, int height) =>
            writer.AddEncodingVideoStream(new UncompressedVideoEncoder(width, height), width, height);

        public static IAviVideoStream AddMotionJpegVideoStream(this AviWriter writer, int width, int height, int quality = 70) =>
            writer.AddEncodingVideoStream(new MotionJpegVideoEncoder(width, height, quality), width, height);

        /// <summary>
        /// An MPEG-4 stream through a Video Compression Manager codec. Mpeg4VideoEncoderVcm offers no
        /// codec here, so none can be asked for.
        /// </summary>
        public static IAviVideoStream AddMpeg4VideoStream(this AviWriter writer, int width, int height, double fps,
            int frameCount = 0, int quality = 70, FourCC? codec = null, bool forceSingleThreadedAccess = false)
        {
            throw new NotSupportedException($"No MPEG-4 codec {codec} is available on this machine.");
        }
    }
}
