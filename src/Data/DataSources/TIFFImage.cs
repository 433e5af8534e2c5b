/*
 * Decodes a TIFF image from its parsed IFD entries. The constructor walks every entry, storing the
 * size, sample layout and compression, and moves the shared BinaryReader to read the palette and
 * the strip or tile offset and byte-count tables. It then builds a type key from BitsPerSample,
 * SampleFormat and the layout kind. Only the keys "8US" and "8UT" load pixel data, each into one
 * byte band in Bands_8U. The loaders read each segment with ReadSegment, inflate it with
 * DecompressLzw when LZW is set, and scatter the bytes into a Width-by-Height array indexed [x,
 * y].
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;


namespace GURU2.Data.DataSources
{
    /// <summary>
    /// Fields stay at -1 or Unknown when their tag is absent. The reader's position is moved freely
    /// during construction, so callers cannot rely on it afterwards.
    /// </summary>
    public class TIFFImage
    {
        /// <summary>
        /// Bands are allocated as [Width, Height], so the first index of every band is x.
        /// </summary>
        public int Width = -1;
        public int Height = -1;

        /// <summary>
        /// BitsPerSample also sizes the palette. The ColorMap case reads 2^BitsPerSample entries,
        /// so it depends on BitsPerSample coming first, as TIFF's ascending tag order gives.
        /// </summary>
        public int SamplesPerPixel = -1;
        public int BitsPerSample = -1;
        public TIFFCompression Compression = TIFFCompression.Unknown;
        public TIFFPhotometricInterpretation PhotometricInterpretation = TIFFPhotometricInterpretation.Unknown;
        public TIFFPlanarConfiguration PlanarConfiguration = TIFFPlanarConfiguration.Unknown;
        /// <summary>
        /// Defaults to UnsignedInteger, so a file without a SampleFormat tag takes the "U" branch
        /// of the type key.
        /// </summary>
        public TIFFSampleFormat SampleFormat = TIFFSampleFormat.UnsignedInteger;

        /// <summary>
        /// TileOffsets and TileLengths are parallel lists indexed by tile number, row-major across
        /// the image.
        /// </summary>
        private int TileWidth = -1;
        private int TileHeight = -1;
        private List<UInt32> TileOffsets = new List<UInt32>();
        private List<UInt32> TileLengths = new List<UInt32>();

        /// <summary>
        /// RowsPerStrip stays -1 when absent, and LoadStrips8U then treats the whole image as one
        /// strip.
        /// </summary>
        private int RowsPerStrip = -1;
        private List<UInt32> StripOffsets = new List<UInt32>();
        private List<UInt32> StripLengths = new List<UInt32>();

        /// <summary>
        /// Only the value 2 changes decoding: DecompressLzw then undoes horizontal differencing.
        /// </summary>
        private int Predictor = -1;

        /// <summary>
        /// The constructor fills only Bands_8U here, adding one band per load.
        /// </summary>
        public List<byte[,]> Bands_8U = new List<byte[,]>();
        public List<short[,]> Bands_16S = new List<short[,]>();
        public List<ushort[,]> Bands_16U = new List<ushort[,]>();
        public List<int[,]> Bands_32S = new List<int[,]>();
        public List<uint[,]> Bands_32U = new List<uint[,]>();
        public List<float[,]> Bands_F32 = new List<float[,]>();
        public List<double[,]> Bands_F64 = new List<double[,]>();

        /// <summary>
        /// Palette entries are indexed by pixel value, and each is a three-element array of red,
        /// green and blue; only the 16-bit list is filled, from SHORT ColorMap data.
        /// </summary>
        public List<byte[]> ColorMap_8 = new List<byte[]>();
        public List<UInt16[]> ColorMap_16 = new List<UInt16[]>();

        /// <summary>
        /// Reads the recognised entries in list order and ignores the rest. It throws
        /// NotImplementedException for compression other than none or LZW, a photometric
        /// interpretation other than palette, a non-SHORT palette, or more than 16 bits per sample.
        /// </summary>
        public TIFFImage(BinaryReader br, List<IFDEntry> IFDEntries)
        {
            foreach (var e in IFDEntries)
            {
                var tag = e.Tag;

                switch (tag)
                {
                    case TIFFTag.ImageWidth:
                        Width = (int)e.Payload;
                        break;
                    case TIFFTag.ImageLength:
                        Height = (int)e.Payload;
                        break;
                    case TIFFTag.BitsPerSample:
                        BitsPerSample = (int)e.Payload;
                        break;
                    case TIFFTag.Compression:
                        Compression = (TIFFCompression)e.Payload;
                        // Rejecting other schemes here means the loaders' compression switch
                        // always assigns UncompressedData.
                        if (Compression != TIFFCompression.Uncompressed && Compression != TIFFCompression.LZW)
                            throw new NotImplementedException();
                        break;
                    case TIFFTag.PhotometricInterpretation:
                        PhotometricInterpretation = (TIFFPhotometricInterpretation)e.Payload;
                        if (PhotometricInterpretation != TIFFPhotometricInterpretation.RGBPalette)
                            throw new NotImplementedException();
                        break;
                    case TIFFTag.SamplesPerPixel:
                        SamplesPerPixel = (int)e.Payload;
                        break;
                    case TIFFTag.PlanarConfiguration:
                        PlanarConfiguration = (TIFFPlanarConfiguration)e.Payload;
                        break;
                    case TIFFTag.ColorMap:
                        {
                            var vo = e.Payload;
                            var count = (int)Math.Pow(2, BitsPerSample);

                            // The palette is read from the offset in Payload, never from
                            // ValuePosition.
                            br.BaseStream.Position = vo;
                            if (e.Type == TIFFDataType.SHORT)
                            {
                                // Example: BitsPerSample 8 gives 256 entries, so 3 × 256 × 2 =
                                // 1536 bytes must remain in the stream.
                                EnsureAvailable(br, 3L * count * 2);
                                for (int i = 0; i < count; i++)
                                {
                                    var entry = new UInt16[3];
                                    ColorMap_16.Add(entry);
                                }
                                // TIFF stores all red values, then all green, then all blue, so
                                // the outer loop is the channel and each value lands in slot i of
                                // entry j.
                                for (int i = 0; i < 3; i++)
                                    for (int j = 0; j < count; j++)
                                    {
                                        var p = br.ReadUInt16();
                                        ColorMap_16[j][i] = p;
                                    }
                            }
                            else
                                throw new NotImplementedException();
                        }
                        break;
                    case TIFFTag.TileWidth:
                        TileWidth = (int)e.Payload;
                        break;
                    case TIFFTag.TileLength:
                        TileHeight = (int)e.Payload;
                        break;
                    case TIFFTag.TileOffsets:
                        {
                            var vo = e.Payload;
                            var count = e.Count;

                            // A table small enough to sit inside the IFD entry is read from
                            // ValuePosition; otherwise Payload holds its file offset. SHORT values
                            // are widened to UInt32.
                            br.BaseStream.Position = e.SelfContained ? e.ValuePosition : vo;
                            // Checks count times element size before reading; for example, 100
                            // LONG offsets need 400 bytes.
                            EnsureAvailable(br, (long)count * GetTypeSize(e.Type));
                            for (int i = 0; i < count; i++)
                                TileOffsets.Add(e.Type == TIFFDataType.SHORT ? br.ReadUInt16() : br.ReadUInt32());
                        }
                        break;
                    case TIFFTag.TileByteCounts:
                        {
                            var vo = e.Payload;
                            var count = e.Count;

                            br.BaseStream.Position = e.SelfContained ? e.ValuePosition : vo;
                            EnsureAvailable(br, (long)count * GetTypeSize(e.Type));
                            for (int i = 0; i < count; i++)
                                TileLengths.Add(e.Type == TIFFDataType.SHORT ? br.ReadUInt16() : br.ReadUInt32());
                        }
                        break;
                    case TIFFTag.SampleFormat:
                        {
                            SampleFormat = (TIFFSampleFormat)e.Payload;
                        }
                        break;
                    case TIFFTag.StripOffsets:
                        {
                            var vo = e.Payload;
                            var count = e.Count;

                            br.BaseStream.Position = e.SelfContained ? e.ValuePosition : vo;
                            EnsureAvailable(br, (long)count * GetTypeSize(e.Type));
                            for (int i = 0; i < count; i++)
                                StripOffsets.Add(e.Type == TIFFDataType.SHORT ? br.ReadUInt16() : br.ReadUInt32());
                        }
                        break;
                    case TIFFTag.StripByteCounts:
                        {
                            var vo = e.Payload;
                            var count = e.Count;

                            br.BaseStream.Position = e.SelfContained ? e.ValuePosition : vo;
                            EnsureAvailable(br, (long)count * GetTypeSize(e.Type));
                            for (int i = 0; i < count; i++)
                                StripLengths.Add(e.Type == TIFFDataType.SHORT ? br.ReadUInt16() : br.ReadUInt32());
                        }
                        break;
                    case TIFFTag.RowsPerStrip:
                        RowsPerStrip = (int)e.Payload;
                        break;
                    case TIFFTag.Predictor:
                        Predictor = (int)e.Payload;
                        break;

                }
            }

            // An absent BitsPerSample (-1) also counts as 8. A 16-bit signed strip image would
            // give "16SS", which no case loads.
            var dataType = "";
            if (BitsPerSample <= 8)
                dataType = "8";
            else if (BitsPerSample <= 16)
                dataType = "16";
            else
                throw new NotImplementedException();
            switch (SampleFormat)
            {
                case TIFFSampleFormat.SignedInteger:
                    dataType += "S";
                    break;
                case TIFFSampleFormat.UnsignedInteger:
                    dataType += "U";
                    break;
                case TIFFSampleFormat.FloatingPoint:
                    dataType += "F";
                    break;
                case TIFFSampleFormat.Undefined:
                    dataType += "X";
                    break;
                case TIFFSampleFormat.Unknown:
                    dataType += "K";
                    break;
                default:
                    break;
            }

            // Tiles win when both tables exist. With neither table, no layout letter is added and
            // nothing loads.
            if (TileOffsets.Count > 0)
                dataType += "T";
            else if (StripOffsets.Count > 0)
                dataType += "S";

            // Any other key leaves every band list empty without error.
            switch (dataType)
            {
                case "8US":
                    {
                        LoadStrips8U(br);
                    }
                    break;
                case "8UT":
                    {
                        LoadTiles8U(br);
                    }
                    break;
                default:
                    break;
            }
        }
        /// <summary>
        /// Strip cc covers rows from cc × RowsPerStrip onward, and its bytes fill those rows in
        /// row-major order.
        /// </summary>
        void LoadStrips8U(BinaryReader br)
        {
            var band = new byte[Width, Height];

            // An absent RowsPerStrip (-1), or its default 2^32-1 (read as -1), means the whole
            // image is one strip.
            if (RowsPerStrip <= 0 || RowsPerStrip > Height)
                RowsPerStrip = Height;
            // Ceiling division: Height 1000 with 64 rows per strip gives 16 strips, the last
            // holding 40 rows.
            var StripCount = (Height + RowsPerStrip - 1) / RowsPerStrip;
            var tileIdx = 0;
            for (int cc = 0; cc < StripCount; cc++)
            {
                // Throws when the file lists fewer strips than the geometry requires.
                if (tileIdx >= StripOffsets.Count || tileIdx >= StripLengths.Count)
                    throw new InvalidDataException("Strip index out of range.");
                var CompressedData = ReadSegment(br, StripOffsets[tileIdx], StripLengths[tileIdx]);
                byte[] UncompressedData = null;

                switch (Compression)
                {
                    case TIFFCompression.Uncompressed:
                        {
                            UncompressedData = CompressedData;
                        }
                        break;
                    case TIFFCompression.LZW:
                        {
                            // Output is limited to a full strip of Width × RowsPerStrip bytes, and
                            // differencing restarts every Width bytes.
                            UncompressedData = DecompressLzw(CompressedData, Width * RowsPerStrip, Width);
                        }
                        break;
                }

                for (var i = 0; i < UncompressedData.Length; i++)
                {
                    // Example: with Width 500 and 64 rows per strip, i = 1203 in strip 2 maps to x
                    // = 203 and y = 128 + 2 = 130.
                    int x = i % Width;
                    int y = cc * RowsPerStrip + i / Width;

                    var dd = UncompressedData[i];

                    // Drops bytes that fall below the image's last row.
                    if (x < Width && y < Height)
                        band[x, y] = dd;

                }
                tileIdx++;

            }

            Bands_8U.Add(band);
        }
        /// <summary>
        /// Tiles run left to right, then top to bottom, matching the order of TileOffsets. Each
        /// tile is a TileWidth × TileHeight block, and edge tiles may extend past the image.
        /// </summary>
        void LoadTiles8U(BinaryReader br)
        {
            var band = new byte[Width, Height];

            // Example: Width 1000 with TileWidth 256 gives 4 tile columns. The last column covers
            // x 768–1023, of which only 768–999 are kept.
            var Cols = (Width + TileWidth - 1) / TileWidth;
            var Rows = (Height + TileHeight - 1) / TileHeight;

            var tileIdx = 0;
            for (int cc = 0; cc < Rows; cc++)
            {
                for (int r = 0; r < Cols; r++)
                {
                    if (tileIdx >= TileOffsets.Count || tileIdx >= TileLengths.Count)
                        throw new InvalidDataException("Tile index out of range.");
                    var CompressedData = ReadSegment(br, TileOffsets[tileIdx], TileLengths[tileIdx]);
                    byte[] UncompressedData = null;

                    switch (Compression)
                    {
                        case TIFFCompression.Uncompressed:
                            {
                                UncompressedData = CompressedData;
                            }
                            break;
                        case TIFFCompression.LZW:
                            {
                                // Each tile decodes to its full padded size, with differencing
                                // rows of TileWidth bytes.
                                UncompressedData = DecompressLzw(CompressedData, TileWidth * TileHeight, TileWidth);
                            }
                            break;
                    }

                    var idx = 0;
                    for (var i = 0; i < TileHeight; i++)
                    {
                        for (var j = 0; j < TileWidth; j++)
                        {
                            var x = r * TileWidth + j;
                            var y = cc * TileHeight + i;

                            // The tile buffer is walked sequentially, so it must hold TileWidth ×
                            // TileHeight bytes even for edge tiles.
                            var dd = UncompressedData[idx++];

                            // Padding in the right and bottom edge tiles is read and then
                            // discarded.
                            if (x < Width && y < Height)
                                band[x, y] = dd;
                        }
                    }
                    tileIdx++;
                }
            }

            Bands_8U.Add(band);
        }

        /// <summary>
        /// Subtracting from the remaining length rather than adding to Position avoids overflow. A
        /// negative size, such as one produced by GetTypeSize's -1, is rejected too.
        /// </summary>
        private static void EnsureAvailable(BinaryReader br, long bytes)
        {
            if (bytes < 0 || bytes > br.BaseStream.Length - br.BaseStream.Position)
                throw new InvalidDataException("Table extends beyond the end of the file.");
        }

        /// <summary>
        /// Checks that offset plus length lies within the stream without computing the sum, then
        /// seeks and reads exactly that range.
        /// </summary>
        private static byte[] ReadSegment(BinaryReader br, uint offset, uint length)
        {
            if (offset > br.BaseStream.Length || length > br.BaseStream.Length - offset)
                throw new InvalidDataException("Segment lies outside the file.");
            br.BaseStream.Position = offset;
            return br.ReadBytes((int)length);
        }

        /// <summary>
        /// The data is read as a compress stream behind its 3-byte header. With Predictor 2 the
        /// horizontal differencing is undone along rows of rowWidth bytes.
        /// </summary>
        private byte[] DecompressLzw(byte[] compressedData, int expectedLength, int rowWidth)
        {
            var compressed = new MemoryStream(compressedData.Length + 3);
            compressed.Write(new byte[] { 0x1F, 0x9D, 0x90 }, 0, 3);
            compressed.Write(compressedData, 0, compressedData.Length);
            compressed.Position = 0;
            // The prefixed stream is handed to SharpZipLib's LZW reader.
            var s = new ICSharpCode.SharpZipLib.Lzw.LzwInputStream(compressed);
            var ms = new MemoryStream(expectedLength);
            var buffer = new byte[81920];
            int n;
            // Each read asks for no more than the remaining shortfall, so ms never grows past
            // expectedLength; reading stops early if the stream ends.
            while (ms.Length < expectedLength &&
                   (n = s.Read(buffer, 0, (int)Math.Min(buffer.Length, expectedLength - ms.Length))) > 0)
                ms.Write(buffer, 0, n);
            // GetBuffer returns the MemoryStream's backing array without copying, so its length is
            // the stream's capacity.
            var data = ms.GetBuffer();
            // Predictor example with rowWidth 4: stored bytes 10, 3, 255, 2 become 10, 13, 12, 14,
            // because byte addition wraps modulo 256. Index 4 starts a new row and keeps its
            // stored value.
            if (Predictor == 2)
                for (var i = 1; i < data.Length; i++)
                    if (i % rowWidth != 0)
                        data[i] += data[i - 1];
            return data;
        }

        /// <summary>
        /// Renders band 0 through the 16-bit palette into a bitmap, showing column progress on one
        /// console line, then saves it as PNG. It needs Bands_8U[0] and ColorMap_16 to be filled.
        /// </summary>
        private void TestSave()
        {
            var fn = "D:\\test.png";

            var bmp = new System.Drawing.Bitmap(Width, Height);
            Console.CursorVisible = false;
            for (var i = 0; i < Width; i++)
            {
                Console.SetCursorPosition(0, Console.CursorTop);
                Console.Write(i.ToString() + " / " + Width.ToString());
                for (var j = 0; j < Height; j++)
                {
                    var idx = (int)Bands_8U[0][i, j];
                    var c = ColorMap_16[idx];

                    // Scales 16-bit palette components to 0–255: 65535 maps to 255, and 32768 maps
                    // to 127 after truncation.
                    var r = (int)((double)c[0] / 65535 * 255);
                    var g = (int)((double)c[1] / 65535 * 255);
                    var b = (int)((double)c[2] / 65535 * 255);

                    bmp.SetPixel(i, j, System.Drawing.Color.FromArgb(r, g, b));
                }
            }
            Console.WriteLine();
            Console.CursorVisible = true;
            bmp.Save(fn);

            Console.WriteLine("Saved.");
        }

        /// <summary>
        /// Returns the byte size of one value of a TIFF field type, or -1 for any type not listed,
        /// which makes EnsureAvailable reject a non-empty table of that type.
        /// </summary>
        public static int GetTypeSize(TIFFDataType t)
        {
            switch (t)
            {
                case TIFFDataType.BYTE:
                case TIFFDataType.ASCII:
                case TIFFDataType.SBYTE:
                case TIFFDataType.UNDEFINED:
                    return 1;
                case TIFFDataType.SHORT:
                case TIFFDataType.SSHORT:
                    return 2;
                case TIFFDataType.LONG:
                case TIFFDataType.SLONG:
                case TIFFDataType.FLOAT:
                    return 4;
                case TIFFDataType.RATIONAL:
                case TIFFDataType.SRATIONAL:
                case TIFFDataType.DOUBLE:
                    return 8;
            }
            return -1;
        }
    }
}
