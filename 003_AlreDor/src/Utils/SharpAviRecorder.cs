/*
 * Encodes Bitmap frames into an AVI file with SharpAvi. The constructor opens an AviWriter with
 * the given frame rate and adds one video stream whose encoder is chosen by the FourCC. Each
 * WriteFrame call copies a locked bitmap's raw bytes and writes them as a key frame, waiting for
 * the write to finish. Dispose closes the writer to complete the file.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using SharpAvi;
using SharpAvi.Codecs;
using SharpAvi.Output;

namespace AlreDor.Utils {
    internal class SharpAviRecorder : IDisposable {
        private readonly int Width;
        private readonly int Height;

        private readonly AviWriter writer;
        private readonly IAviVideoStream videoStream;

        public SharpAviRecorder(string fileName, FourCC codec, int quality, int width, int height, decimal framesPerSecond) {
            // Width and Height must be stored before CreateVideoStream runs, because it reads
            // them.
            this.Width = width;
            this.Height = height;

            writer = new AviWriter(fileName) { FramesPerSecond = framesPerSecond, EmitIndex1 = true };
            this.videoStream = CreateVideoStream(codec, quality);
            this.videoStream.Name = Path.GetFileNameWithoutExtension(fileName);
        }

        public void WriteFrame(Bitmap bitmap) {

            BitmapData bitmapData = null;
            // The buffer assumes four bytes per pixel, so a 640 by 480 frame gives 1,228,800
            // bytes.
            var pixels = new byte[bitmap.Width * bitmap.Height * 4];
            try {
                bitmapData = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.ReadOnly, bitmap.PixelFormat);
                var length = bitmapData.Stride * bitmap.Height;

                var bitmapStart = bitmapData.Scan0;
                Marshal.Copy(bitmapStart, pixels, 0, length);

                // Passing true marks every frame as a key frame; Wait makes the write synchronous,
                // so UnlockBits in finally runs only after the write completes.
                var t = this.videoStream.WriteFrameAsync(true, pixels, 0, pixels.Length);
                t.Wait();
            }
            finally {
                if (bitmapData != null) bitmap.UnlockBits(bitmapData);
            }
        }

        /// <summary>
        /// Uncompressed ignores quality and Motion JPEG uses it. Any other FourCC goes to the
        /// MPEG-4 encoder with that codec, the writer's frame rate and single-threaded access.
        /// </summary>
        private IAviVideoStream CreateVideoStream(FourCC codec, int quality) {
            if (codec == KnownFourCCs.Codecs.Uncompressed) {
                return EncodingStreamFactory.AddUncompressedVideoStream(this.writer, Width, Height);
            }

            if (codec == KnownFourCCs.Codecs.MotionJpeg) {
                return EncodingStreamFactory.AddMotionJpegVideoStream(this.writer, Width, Height, quality);
            }
            {
                return EncodingStreamFactory.AddMpeg4VideoStream(this.writer, Width, Height, (double)writer.FramesPerSecond, quality: quality, codec: codec, forceSingleThreadedAccess: true);
            }
        }

        public void Dispose() {
            writer.Close();
        }
    }
}
