/*
 * Checks the signature, walks the chunk list to take the size and bit depth from IHDR and gather
 * every IDAT payload, then inflates that single zlib stream and undoes each row's filter into
 * ImageData2D. The rows are finally copied into the flat ImageData. Only greyscale,
 * non-interlaced, 8- or 16-bit images matching RequiredBits are accepted; anything else throws.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace GURU.Core.IO.Files
{
    /// <summary>
    /// Decodes a non-interlaced greyscale PNG of 8 or 16 bits per pixel, such as the data section
    /// of a PNG-packed GRIB2 field. Rows run top-down; 16-bit samples stay big-endian.
    /// </summary>
    public class GrayscalePNG
    {
        private static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        /// <summary>All rows back to back; callers may drop it once ImageData2D is taken.</summary>
        public byte[] ImageData;
        public byte[][] ImageData2D;
        public int BytesPerPixel;

        /// <summary>
        /// RequiredBits is the bit depth the PNG must have (the GRIB2 data representation's
        /// bits per value).
        /// </summary>
        public GrayscalePNG(byte[] Png, byte RequiredBits)
        {
            if (Png.Length < 8 || !Png.AsSpan(0, 8).SequenceEqual(Signature)) throw new InvalidDataException("Not a PNG stream");

            int width = 0, height = 0, depth = 0;
            MemoryStream idat = new MemoryStream();
            int pos = 8;
            // Each chunk is a 4-byte big-endian length, a 4-byte type, the data and a 4-byte CRC,
            // hence the step of 12 + length; the loop ends at IEND or when fewer than 8 bytes
            // remain.
            while (pos + 8 <= Png.Length)
            {
                int length = BinaryPrimitives.ReadInt32BigEndian(Png.AsSpan(pos));
                string type = Encoding.ASCII.GetString(Png, pos + 4, 4);
                // The long sum keeps a huge length from wrapping past int.MaxValue and slipping
                // through the bounds test.
                if (length < 0 || (long)pos + 12 + length > Png.Length) throw new InvalidDataException("PNG chunk " + type + " runs past the end of the data");
                if (type == "IHDR")
                {
                    width = BinaryPrimitives.ReadInt32BigEndian(Png.AsSpan(pos + 8));
                    height = BinaryPrimitives.ReadInt32BigEndian(Png.AsSpan(pos + 12));
                    depth = Png[pos + 16];
                    if (Png[pos + 17] != 0) throw new NotSupportedException("PNG colour type " + Png[pos + 17] + " is not greyscale");
                    if (Png[pos + 20] != 0) throw new NotSupportedException("Interlaced PNG");
                }
                else if (type == "IDAT") idat.Write(Png, pos + 8, length);
                else if (type == "IEND") break;
                pos += 12 + length;
            }
            if (width <= 0 || height <= 0) throw new InvalidDataException("PNG without a valid IHDR chunk");
            if (depth != 8 && depth != 16) throw new NotSupportedException("PNG bit depth " + depth);
            if (depth != RequiredBits) throw new InvalidDataException("PNG bit depth " + depth + " differs from the " + RequiredBits + " bits required");

            BytesPerPixel = depth / 8;
            int stride = width * BytesPerPixel;
            ImageData2D = new byte[height][];
            // Every decompressed row starts with one filter-type byte, so a row is stride + 1
            // bytes; a 3-pixel 16-bit row is 1 + 6 = 7.
            byte[] line = new byte[stride + 1];
            idat.Position = 0;
            using (ZLibStream z = new ZLibStream(idat, CompressionMode.Decompress))
            {
                for (int y = 0; y < height; y++)
                {
                    z.ReadExactly(line);
                    byte[] row = new byte[stride];
                    byte[] prev = y > 0 ? ImageData2D[y - 1] : null;
                    for (int i = 0; i < stride; i++)
                    {
                        // a, b and c are the byte one pixel to the left, the byte above and the
                        // byte above-left, each 0 outside the image; at 16 bits a is two bytes
                        // back.
                        int a = i >= BytesPerPixel ? row[i - BytesPerPixel] : 0;
                        int b = prev != null ? prev[i] : 0;
                        int c = prev != null && i >= BytesPerPixel ? prev[i - BytesPerPixel] : 0;
                        int v = line[i + 1];
                        switch (line[0])
                        {
                            case 0: break;
                            case 1: v += a; break;
                            case 2: v += b; break;
                            case 3: v += (a + b) / 2; break;
                            case 4: v += Paeth(a, b, c); break;
                            default: throw new InvalidDataException("PNG filter type " + line[0] + " in row " + y);
                        }
                        // Sums wrap modulo 256, as the PNG filters require.
                        row[i] = (byte)v;
                    }
                    ImageData2D[y] = row;
                }
            }

            ImageData = new byte[stride * height];
            for (int y = 0; y < height; y++) Buffer.BlockCopy(ImageData2D[y], 0, ImageData, y * stride, stride);
        }

        /// <summary>
        /// Predicts with whichever of a, b and c is nearest to a + b - c, preferring a, then b, on
        /// ties: a=10, b=20, c=15 gives p=15 and distances 5, 5, 0, so c.
        /// </summary>
        private static int Paeth(int a, int b, int c)
        {
            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            if (pa <= pb && pa <= pc) return a;
            return pb <= pc ? b : c;
        }
    }
}
