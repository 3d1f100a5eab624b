// Stand-in for SharpAvi, which no registry here serves: only the members this program calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using SharpAvi.Codecs;

namespace SharpAvi.Output
{
    /// <summary>A video stream of an AVI file; each frame given is encoded and written at once.</summary>
    public interface IAviVideoStream
    {
        /// <summary>Stored in the file as the stream's name.</summary>
        string Name { get; set; }

        /// <summary>Writes one frame of 32-bit BGR pixels, top row first.</summary>
        Task WriteFrameAsync(bool isKeyFrame, byte[] frameData, int startIndex, int count);
    }

    /// <summary>
    /// Writes an AVI 1.0 file: RIFF 'AVI ' holding the header list (main header, then the stream's
    /// header, format and name), the 'movi' list of frame chunks and, with EmitIndex1, the 'idx1'
    /// index. The headers are written with the first frame and written again with the final counts
    /// on Close.
    /// </summary>
    public class AviWriter
    {
        private const uint AVIF_HASINDEX = 0x10;
        private const uint AVIF_ISINTERLEAVED = 0x100;
        private const uint AVIIF_KEYFRAME = 0x10;

        private readonly BinaryWriter file;
        private readonly object sync = new object();
        private EncodingVideoStream stream;
        private readonly List<IndexEntry> index = new List<IndexEntry>();
        private bool headerWritten;
        private bool closed;
        private long moviListStart;
        private int maxChunkSize;
        private string streamName;

        private struct IndexEntry
        {
            public uint Offset;
            public uint Size;
            public bool IsKeyFrame;
        }

        public AviWriter(string fileName)
        {
            file = new BinaryWriter(new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.Read));
        }

        public decimal FramesPerSecond { get; set; } = 1;

        /// <summary>Whether Close writes the 'idx1' index that lets players seek.</summary>
        public bool EmitIndex1 { get; set; }

        internal IAviVideoStream AddEncodingVideoStream(IVideoEncoder encoder, int width, int height)
        {
            lock (sync)
            {
                if (stream != null || headerWritten)
                    throw new InvalidOperationException("This writer holds one video stream, added before the first frame.");
                stream = new EncodingVideoStream(this, encoder, width, height);
                return stream;
            }
        }

        private void WriteChunk(byte[] data, bool isKeyFrame)
        {
            lock (sync)
            {
                if (closed)
                    throw new ObjectDisposedException(nameof(AviWriter));
                if (!headerWritten)
                    WriteFirstHeaders();
                var chunkStart = file.BaseStream.Position;
                file.Write(stream.ChunkId.Value);
                file.Write((uint)data.Length);
                file.Write(data);
                if (data.Length % 2 == 1)
                    file.Write((byte)0);
                // Offsets count from the 'movi' code of the list, as AVI players expect.
                index.Add(new IndexEntry
                {
                    Offset = (uint)(chunkStart - (moviListStart + 8)),
                    Size = (uint)data.Length,
                    IsKeyFrame = isKeyFrame
                });
                maxChunkSize = Math.Max(maxChunkSize, data.Length);
            }
        }

        /// <summary>Finishes the file: index, final headers and sizes.</summary>
        public void Close()
        {
            lock (sync)
            {
                if (closed)
                    return;
                if (!headerWritten)
                    WriteFirstHeaders();
                var moviEnd = file.BaseStream.Position;
                if (EmitIndex1)
                {
                    file.Write(KnownFourCCs.Chunks.Index1.Value);
                    file.Write((uint)(index.Count * 16));
                    foreach (var entry in index)
                    {
                        file.Write(stream.ChunkId.Value);
                        file.Write(entry.IsKeyFrame ? AVIIF_KEYFRAME : 0u);
                        file.Write(entry.Offset);
                        file.Write(entry.Size);
                    }
                }
                var fileEnd = file.BaseStream.Position;

                file.Seek(0, SeekOrigin.Begin);
                WriteHeaders();
                file.Seek((int)(moviListStart + 4), SeekOrigin.Begin);
                file.Write((uint)(moviEnd - moviListStart - 8));
                file.Seek(4, SeekOrigin.Begin);
                file.Write((uint)(fileEnd - 8));
                file.Close();
                closed = true;
            }
        }

        private void WriteFirstHeaders()
        {
            if (stream == null)
                throw new InvalidOperationException("No video stream was added.");
            // The name is fixed here, so the headers written again on Close keep their length.
            streamName = stream.Name;
            WriteHeaders();
            headerWritten = true;
        }

        /// <summary>
        /// Writes everything before the first frame chunk: RIFF header, header list and the opening of
        /// the 'movi' list. Sizes and counts not yet known are written as they stand now.
        /// </summary>
        private void WriteHeaders()
        {
            var (rate, scale) = FrameRate();
            var frames = (uint)index.Count;
            var suggestedBufferSize = (uint)(maxChunkSize > 0 ? maxChunkSize : stream.Encoder.MaxEncodedSize);

            file.Write(KnownFourCCs.Chunks.Riff.Value);
            file.Write(0u);
            file.Write(KnownFourCCs.Chunks.AviFile.Value);

            var streamList = StreamHeaderList(rate, scale, frames, suggestedBufferSize);
            file.Write(KnownFourCCs.Chunks.List.Value);
            file.Write((uint)(4 + 8 + 56 + streamList.Length));
            file.Write(KnownFourCCs.Chunks.HeaderList.Value);

            file.Write(KnownFourCCs.Chunks.MainHeader.Value);
            file.Write(56u);
            file.Write((uint)Math.Round(1000000m / FramesPerSecond));
            file.Write((uint)Math.Ceiling(suggestedBufferSize * FramesPerSecond));
            file.Write(0u);
            file.Write(EmitIndex1 ? AVIF_HASINDEX | AVIF_ISINTERLEAVED : AVIF_ISINTERLEAVED);
            file.Write(frames);
            file.Write(0u);
            file.Write(1u);
            file.Write(suggestedBufferSize);
            file.Write((uint)stream.Width);
            file.Write((uint)stream.Height);
            file.Write(new byte[16]);

            file.Write(streamList);

            moviListStart = file.BaseStream.Position;
            file.Write(KnownFourCCs.Chunks.List.Value);
            file.Write(4u);
            file.Write(KnownFourCCs.Chunks.MoviList.Value);
        }

        /// <summary>The 'strl' list: stream header, BITMAPINFOHEADER format and, if set, the name.</summary>
        private byte[] StreamHeaderList(uint rate, uint scale, uint frames, uint suggestedBufferSize)
        {
            using (var memory = new MemoryStream())
            using (var list = new BinaryWriter(memory))
            {
                list.Write(KnownFourCCs.Chunks.List.Value);
                list.Write(0u);
                list.Write(KnownFourCCs.Chunks.StreamList.Value);

                list.Write(KnownFourCCs.Chunks.StreamHeader.Value);
                list.Write(56u);
                list.Write(KnownFourCCs.Chunks.VideoStream.Value);
                list.Write(stream.Encoder.Codec.Value);
                list.Write(0u);                // flags
                list.Write((ushort)0);         // priority
                list.Write((ushort)0);         // language
                list.Write(0u);                // initial frames
                list.Write(scale);
                list.Write(rate);
                list.Write(0u);                // start
                list.Write(frames);            // length
                list.Write(suggestedBufferSize);
                list.Write(uint.MaxValue);     // quality: codec default
                list.Write(0u);                // sample size: varies
                list.Write((short)0);
                list.Write((short)0);
                list.Write((short)stream.Width);
                list.Write((short)stream.Height);

                list.Write(KnownFourCCs.Chunks.StreamFormat.Value);
                list.Write(40u);
                list.Write(40u);
                list.Write(stream.Width);
                list.Write(stream.Height);     // positive: rows bottom-up
                list.Write((ushort)1);
                list.Write((ushort)stream.Encoder.BitsPerPixel);
                list.Write(stream.Encoder.Codec.Value);
                list.Write((uint)stream.Encoder.MaxEncodedSize);
                list.Write(0);
                list.Write(0);
                list.Write(0u);
                list.Write(0u);

                if (!string.IsNullOrEmpty(streamName))
                {
                    var name = Encoding.ASCII.GetBytes(streamName + "\0");
                    list.Write(KnownFourCCs.Chunks.StreamName.Value);
                    list.Write((uint)name.Length);
                    list.Write(name);
                    if (name.Length % 2 == 1)
                        list.Write((byte)0);
                }

                list.Flush();
                var bytes = memory.ToArray();
                BitConverter.GetBytes((uint)(bytes.Length - 8)).CopyTo(bytes, 4);
                return bytes;
            }
        }

        /// <summary>FramesPerSecond as rate / scale, exact to a thousandth of a frame.</summary>
        private (uint rate, uint scale) FrameRate()
        {
            if (FramesPerSecond == decimal.Truncate(FramesPerSecond))
                return ((uint)FramesPerSecond, 1);
            return ((uint)Math.Round(FramesPerSecond * 1000), 1000);
        }

        private class EncodingVideoStream : IAviVideoStream
        {
            private readonly AviWriter writer;

            public EncodingVideoStream(AviWriter writer, IVideoEncoder encoder, int width, int height)
            {
                this.writer = writer;
                Encoder = encoder;
                Width = width;
                Height = height;
            }

            public IVideoEncoder Encoder { get; }

            public int Width { get; }

            public int Height { get; }

            public string Name { get; set; }

            public FourCC ChunkId => Encoder.Codec == KnownFourCCs.Codecs.Uncompressed
                ? KnownFourCCs.Chunks.UncompressedVideoFrame
                : KnownFourCCs.Chunks.CompressedVideoFrame;

            public Task WriteFrameAsync(bool isKeyFrame, byte[] frameData, int startIndex, int count)
            {
                if (count < Width * Height * 4)
                    throw new ArgumentException("A frame holds 4 bytes for every pixel.", nameof(count));
                writer.WriteChunk(Encoder.EncodeFrame(frameData, startIndex), isKeyFrame);
                return Task.FromResult(0);
            }
        }
    }
}
