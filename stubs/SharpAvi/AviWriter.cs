// Stand-in for SharpAvi (not served here): writes a one-stream Motion-JPEG AVI (RIFF, with idx1 index).
// Frames come in as 32-bpp BGR rows, top row first, and are JPEG-encoded with WPF's JpegBitmapEncoder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SharpAvi.Output;

namespace SharpAvi.Output
{
    public interface IAviVideoStream
    {
        void WriteFrame(bool isKeyFrame, byte[] frameData, int startIndex, int count);
    }

    public class AviWriter
    {
        // RIFF header (12) + hdrl list (200) + movi list header (12); frames follow.
        private const int HeaderSize = 224;
        private const int MoviTagPosition = 220;

        private readonly FileStream file;
        private readonly BinaryWriter output;
        private readonly List<(int Offset, int Size, bool Key)> index = new List<(int, int, bool)>();
        private int width;
        private int height;

        public AviWriter(string fileName)
        {
            file = new FileStream(fileName, FileMode.Create, FileAccess.Write);
            output = new BinaryWriter(file);
            output.Write(new byte[HeaderSize]);
        }

        public decimal FramesPerSecond { get; set; } = 1;

        internal void AddStream(int width, int height)
        {
            this.width = width;
            this.height = height;
        }

        internal void WriteChunk(byte[] data, bool isKeyFrame)
        {
            index.Add(((int)(file.Position - MoviTagPosition), data.Length, isKeyFrame));
            output.Write(Encoding.ASCII.GetBytes("00dc"));
            output.Write(data.Length);
            output.Write(data);
            if (data.Length % 2 == 1)
                output.Write((byte)0);
        }

        /// <summary>Writes the index, fills in the headers and closes the file.</summary>
        public void Close()
        {
            // Unlike SharpAvi, which switches to OpenDML (AVI 2.0) with further RIFF chunks and a
            // super index as the file grows, this writes a single RIFF chunk whose sizes and idx1
            // offsets are 32-bit ints.
            int moviEnd = (int)file.Position;
            output.Write(Encoding.ASCII.GetBytes("idx1"));
            output.Write(index.Count * 16);
            int largest = 0;
            foreach (var entry in index)
            {
                output.Write(Encoding.ASCII.GetBytes("00dc"));
                output.Write(entry.Key ? 0x10 : 0);
                output.Write(entry.Offset);
                output.Write(entry.Size);
                largest = Math.Max(largest, entry.Size);
            }
            int fileEnd = (int)file.Position;
            uint rate = (uint)(FramesPerSecond * 1000);

            file.Position = 0;
            Tag("RIFF"); output.Write(fileEnd - 8); Tag("AVI ");
            Tag("LIST"); output.Write(192); Tag("hdrl");
            Tag("avih"); output.Write(56);
            output.Write((int)(1000000 / FramesPerSecond));
            output.Write((int)(largest * FramesPerSecond));
            output.Write(0);
            output.Write(0x10); // AVIF_HASINDEX
            output.Write(index.Count);
            output.Write(0);
            output.Write(1);
            output.Write(largest);
            output.Write(width);
            output.Write(height);
            output.Write(new byte[16]);
            Tag("LIST"); output.Write(116); Tag("strl");
            Tag("strh"); output.Write(56);
            Tag("vids"); Tag("MJPG");
            output.Write(0);
            output.Write(0);
            output.Write(0);
            output.Write(1000);
            output.Write(rate);
            output.Write(0);
            output.Write(index.Count);
            output.Write(largest);
            output.Write(-1);
            output.Write(0);
            output.Write((short)0); output.Write((short)0); output.Write((short)width); output.Write((short)height);
            Tag("strf"); output.Write(40);
            output.Write(40);
            output.Write(width);
            output.Write(height);
            output.Write((short)1);
            output.Write((short)24);
            Tag("MJPG");
            output.Write(width * height * 3);
            output.Write(new byte[16]);
            Tag("LIST"); output.Write(moviEnd - MoviTagPosition); Tag("movi");
            output.Close();
        }

        private void Tag(string fourCC)
        {
            output.Write(Encoding.ASCII.GetBytes(fourCC));
        }
    }
}

namespace SharpAvi.Codecs
{
    public static class EncodingStreamFactory
    {
        /// <summary>
        /// forceSingleThreadedAccess is ignored, so each frame is JPEG-encoded on whichever thread
        /// calls WriteFrame. SharpAvi instead uses this flag to send all encoding calls to one
        /// thread.
        /// </summary>
        public static IAviVideoStream AddMotionJpegVideoStream(AviWriter writer, int width, int height, int quality = 70, bool forceSingleThreadedAccess = false)
        {
            writer.AddStream(width, height);
            return new MotionJpegVideoStream(writer, width, height, quality);
        }

        private class MotionJpegVideoStream : IAviVideoStream
        {
            private readonly AviWriter writer;
            private readonly int width;
            private readonly int height;
            private readonly int quality;

            public MotionJpegVideoStream(AviWriter writer, int width, int height, int quality)
            {
                this.writer = writer;
                this.width = width;
                this.height = height;
                this.quality = quality;
            }

            public void WriteFrame(bool isKeyFrame, byte[] frameData, int startIndex, int count)
            {
                byte[] pixels = new byte[count];
                Buffer.BlockCopy(frameData, startIndex, pixels, 0, count);
                JpegBitmapEncoder encoder = new JpegBitmapEncoder { QualityLevel = quality };
                encoder.Frames.Add(BitmapFrame.Create(BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgr32, null, pixels, width * 4)));
                using (MemoryStream jpeg = new MemoryStream())
                {
                    encoder.Save(jpeg);
                    writer.WriteChunk(jpeg.ToArray(), isKeyFrame);
                }
            }
        }
    }
}
