/*
 * Takes in one input file. The path constructor reads the whole file into CompressedStream and
 * first checks whether it is a zip package with a guru-pk.txt manifest. Otherwise it finds any
 * gzip, bzip2 or zip wrapping from the magic bytes, unpacks up to 64 KiB of content and lets
 * Recognize try format signatures and the formats' own detectors in a fixed order, taking a sensor
 * name from the header where one is found. The data itself is unpacked later by
 * CompleteDecompress, which fills DecompressedStream and, for NEXRAD Archive II, expands the bzip2
 * records, in parallel when allowed.
 */
using ICSharpCode.SharpZipLib.BZip2;
using PureHDF;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace GURU2.Data.DataSources
{
    /// <summary>
    /// One input file on its way into a data series: where it is, the sensor it belongs to, its
    /// format (told by its first bytes, read through gzip, bzip2 or zip packing), its bytes as read
    /// and as decompressed, and the live corrections the series asks the decoders to apply.
    /// </summary>
    public partial class DataFile
    {
        public string FilePath;
        public string FileName;
        public string SensorName;
        public FileFormat Format = FileFormat.Unknown;
        /// <summary>
        /// Set at the end of each constructor; the path constructor leaves it false when the file
        /// is missing or no format matched.
        /// </summary>
        public bool isIngestible = false;

        public MemoryStream CompressedStream;
        public MemoryStream DecompressedStream;
        /// <summary>
        /// Set only by CompleteDecompress and the in-memory constructor; Probe sets it as a size
        /// hint for the detectors.
        /// </summary>
        public int DecompressedSize;
        /// <summary>
        /// Offset in CompressedStream reached by the last CompleteDecompress. For a Level II file
        /// it stops before a record that is not yet complete, so a growing file can be read on.
        /// </summary>
        public long LastCompressedPosition;
        /// <summary>
        /// Read only by ExpandArchive2, where it chooses Parallel.For over a plain loop.
        /// </summary>
        public bool AllowParallelDecompress = true;

        public string DestinationDataSeries;

        public bool CorrectLiveData;
        public bool OverridePosition;
        public double PlatformLatitude;
        public double PlatformLongitude;
        public double PlatformHeading;
        public bool UseNMEAData;
        public string OverrideRadarName;

        /// <summary>
        /// The outer wrapping around the content. Only the path constructor sets it; a file built
        /// in memory keeps None and is read as is.
        /// </summary>
        enum Packing { None, GZip, BZip2, Zip }
        Packing packing = Packing.None;

        /// <summary>
        /// The most bytes Head returns. A head shorter than this therefore holds the whole unpacked
        /// content, which UnpackedSize relies on.
        /// </summary>
        const int HeadSize = 65536;
        /// <summary>
        /// Every key/value line at the head of a SwathASCII file must start with one of these keys,
        /// compared in lower case.
        /// </summary>
        static readonly string[] SwathASCIIKeys = { "ut", "xg", "yg", "zg", "x0", "y0", "nx", "ny", "dx", "dy", "sn", "pr", "un" };
        static readonly string[] GPMSwathGroups = { "FS", "NS", "MS", "HS", "S1", "Swath" };

        public DataFile(string path)
        {
            FilePath = path;
            FileName = Path.GetFileName(path);
            SensorName = Path.GetFileNameWithoutExtension(path);

            // A missing file keeps Format Unknown and CompressedStream null, so CompleteDecompress
            // does nothing for it.
            if (!File.Exists(path))
                return;

            byte[] bytes = File.ReadAllBytes(path);
            // Made publicly visible so that Bytes can use the array without copying it.
            CompressedStream = new MemoryStream(bytes, 0, bytes.Length, false, true);

            // The package test runs before PackingOf, so a package is not mistaken for a
            // zip-wrapped single file.
            if (IsPackage())
            {
                Format = FileFormat.GURU_PK;
            }
            else
            {
                packing = PackingOf(bytes);
                try
                {
                    // Any exception from reading the head or from a detector makes the file
                    // Unknown instead of failing the constructor.
                    Recognize(Head());
                }
                catch
                {
                    Format = FileFormat.Unknown;
                }
            }
            isIngestible = Format != FileFormat.Unknown;
        }

        /// <summary>
        /// A file already in memory (e.g. taken out of a package) whose format is known.
        /// </summary>
        public DataFile(string path, MemoryStream stream, FileFormat format)
        {
            FilePath = path;
            FileName = Path.GetFileName(path);
            SensorName = Path.GetFileNameWithoutExtension(path);
            CompressedStream = stream;
            // Both fields point at the same stream, which is already non-empty, so
            // CompleteDecompress returns at once for this file unless the stream is empty.
            DecompressedStream = stream;
            stream.Position = 0;
            DecompressedSize = (int)stream.Length;
            LastCompressedPosition = stream.Length;
            try
            {
                // Run only for the SensorName it may set. Its Format is then replaced by the given
                // one, and any exception is ignored.
                Recognize(Head());
            }
            catch { }
            Format = format;
            isIngestible = true;
        }

        /// <summary>
        /// Fills DecompressedStream from CompressedStream (from its position, for an unpacked
        /// file); a Level II file's bzip2 records are expanded behind its volume header. Does
        /// nothing when DecompressedStream already holds data.
        /// </summary>
        public void CompleteDecompress()
        {
            // An empty DecompressedStream is filled; one that already holds data is left as it is.
            if (CompressedStream == null || (DecompressedStream != null && DecompressedStream.Length > 0))
                return;
            if (DecompressedStream == null)
                DecompressedStream = new MemoryStream();

            MemoryStream source = CompressedStream;
            long start = CompressedStream.Position;
            // A wrapped file is unpacked whole into a separate stream and read from its start. An
            // unwrapped file is read from CompressedStream's current position.
            if (packing != Packing.None)
            {
                source = new MemoryStream();
                CompressedStream.Position = 0;
                using (Stream s = Unpack(CompressedStream))
                    s.CopyTo(source);
                start = 0;
            }

            // ExpandArchive2 writes into DecompressedStream itself and returns where it stopped;
            // every other format is copied through unchanged.
            long end = Format == FileFormat.NEXRADMessage ? ExpandArchive2(source, start) : source.Length;
            if (Format != FileFormat.NEXRADMessage)
            {
                source.Position = start;
                source.CopyTo(DecompressedStream);
            }
            // Offsets in the unpacked copy do not map back to the wrapped bytes, so a wrapped file
            // counts as fully consumed.
            LastCompressedPosition = packing == Packing.None ? end : CompressedStream.Length;
            CompressedStream.Position = LastCompressedPosition;

            DecompressedStream.Position = 0;
            DecompressedSize = (int)DecompressedStream.Length;
        }

        public void Free()
        {
            // Both fields can refer to the same stream (in-memory constructor); disposing a
            // MemoryStream a second time has no further effect.
            if (CompressedStream != null) CompressedStream.Dispose();
            if (DecompressedStream != null) DecompressedStream.Dispose();
            CompressedStream = null;
            DecompressedStream = null;
        }

        /// <summary>
        /// Archive II: a 24-byte volume header (at the start of the file only), then records of a
        /// big-endian size and a bzip2 block. Returns the offset after the last complete record.
        /// </summary>
        long ExpandArchive2(MemoryStream src, long start)
        {
            // The array may be longer than the stream, so every bound below uses src.Length, not
            // b.Length.
            byte[] b = Bytes(src);
            long len = src.Length;
            long p = start;
            // The volume header is copied only when reading from the start; a later call continues
            // among the records.
            if (p == 0 && len >= 24)
            {
                DecompressedStream.Write(b, 0, 24);
                p = 24;
            }

            List<long[]> blocks = new List<long[]>();
            while (p + 4 <= len)
            {
                // The record size is read big-endian and its sign is dropped.
                int size = Math.Abs(BE32(b, (int)p));
                bool bzip = p + 7 <= len && b[p + 4] == 'B' && b[p + 5] == 'Z' && b[p + 6] == 'h';
                // Data that does not start with a bzip2 record is copied raw to the end when no
                // record came before it; after compressed records the scan just stops.
                if (!bzip)
                {
                    // Messages stored without compression.
                    if (blocks.Count == 0)
                    {
                        DecompressedStream.Write(b, (int)p, (int)(len - p));
                        p = len;
                    }
                    break;
                }
                // A record cut off by the end of the data stops the scan, and p stays at its size
                // field. For example, with len 1000 and the record at 528 declaring 600 bytes, 528
                // + 4 + 600 > 1000, so 528 is returned.
                if (p + 4 + size > len)
                    break;
                blocks.Add(new long[] { p + 4, size });
                p += 4 + size;
            }

            byte[][] records = new byte[blocks.Count][];
            // Each record is a separate bzip2 stream, so records can be expanded independently.
            // Storing each result at its own index keeps the output in file order even when the
            // work runs in parallel.
            Action<int> expand = i =>
            {
                using (BZip2InputStream bz = new BZip2InputStream(new MemoryStream(b, (int)blocks[i][0], (int)blocks[i][1])))
                using (MemoryStream o = new MemoryStream())
                {
                    bz.CopyTo(o);
                    records[i] = o.ToArray();
                }
            };
            if (AllowParallelDecompress)
                Parallel.For(0, blocks.Count, expand);
            else
                for (int i = 0; i < blocks.Count; i++) expand(i);

            foreach (byte[] r in records)
                DecompressedStream.Write(r, 0, r.Length);
            return p;
        }

        bool IsPackage()
        {
            byte[] b = Bytes(CompressedStream);
            // The zip magic is checked first so that non-zip files never reach ZipArchive.
            if (CompressedStream.Length < 4 || !At(b, 0, "PK\x03\x04"))
                return false;
            try
            {
                using (ZipArchive za = new ZipArchive(CompressedStream, ZipArchiveMode.Read, true))
                {
                    ZipArchiveEntry manifest = za.GetEntry("guru-pk.txt");
                    if (manifest == null)
                        return false;
                    using (StreamReader sr = new StreamReader(manifest.Open()))
                    {
                        // The NAME line's text after its first five characters, trimmed, becomes
                        // the sensor name; lines of five characters or fewer are ignored.
                        string name = sr.ReadToEnd().Replace("\r", "").Split('\n').FirstOrDefault(x => x.StartsWith("NAME") && x.Length > 5);
                        string[] parts = FileName.Split('.');
                        if (name != null)
                            SensorName = name.Substring(5).Trim();
                        else if (parts.Length > 2 && parts[0] == "GPK")
                            // MRMSArchiver's GPK.<collection>.<yyyyMMdd_HHmm>.zip: the collection is the sensor.
                            SensorName = DateTime.TryParseExact(parts[2], "yyyyMMdd_HHmm", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out _) ? parts[1] : parts[2];
                    }
                    return true;
                }
            }
            catch
            {
                // Any failure to read the archive means the file is not a package.
                return false;
            }
            finally
            {
                // Runs on every return, so the later steps always read from offset 0.
                CompressedStream.Position = 0;
            }
        }

        static Packing PackingOf(byte[] b)
        {
            // These are the gzip magic bytes, "BZh" followed by a block-size digit 1-9 for bzip2,
            // and the zip local header. A zip reaching this point has no package manifest.
            if (b.Length >= 2 && b[0] == 0x1F && b[1] == 0x8B) return Packing.GZip;
            if (b.Length >= 4 && At(b, 0, "BZh") && b[3] >= '1' && b[3] <= '9') return Packing.BZip2;
            if (b.Length >= 4 && At(b, 0, "PK\x03\x04")) return Packing.Zip;
            return Packing.None;
        }

        Stream Unpack(Stream s)
        {
            switch (packing)
            {
                case Packing.GZip:
                    // The inner streams leave CompressedStream open, so callers can dispose what
                    // they get back and reread.
                    return new GZipStream(s, CompressionMode.Decompress, true);
                case Packing.BZip2:
                    return new BZip2InputStream(s) { IsStreamOwner = false };
                default:
                    // The first file in the zip.
                    MemoryStream ms = new MemoryStream();
                    // Only an entry with data is used; First throws when there is none, and Head
                    // or the constructor catches that.
                    using (ZipArchive za = new ZipArchive(s, ZipArchiveMode.Read, true))
                    using (Stream e = za.Entries.First(x => x.Length > 0).Open())
                        e.CopyTo(ms);
                    ms.Position = 0;
                    return ms;
            }
        }

        /// <summary>
        /// The first bytes of the content, unpacked.
        /// </summary>
        byte[] Head()
        {
            MemoryStream head = new MemoryStream();
            long keep = CompressedStream.Position;
            CompressedStream.Position = 0;
            try
            {
                using (Stream s = packing == Packing.None ? null : Unpack(CompressedStream))
                {
                    Stream from = s ?? CompressedStream;
                    byte[] buffer = new byte[HeadSize];
                    int n;
                    // Read may return fewer bytes than asked for, so it loops until HeadSize bytes
                    // or the end of the stream.
                    while (head.Length < HeadSize && (n = from.Read(buffer, 0, HeadSize - (int)head.Length)) > 0)
                        head.Write(buffer, 0, n);
                }
            }
            catch (Exception) when (head.Length > 0) { }
            finally
            {
                CompressedStream.Position = keep;
            }
            return head.ToArray();
        }

        DataFile() { }

        /// <summary>
        /// The head as the content of a file, for the formats' own detectors.
        /// </summary>
        DataFile Probe(byte[] h, long size = 0)
        {
            // A stripped DataFile whose only content is the head, handed to the detectors. Size is
            // 0 unless given, and only the Sigmet test gets a real size.
            return new DataFile { DecompressedStream = new MemoryStream(h, false), DecompressedSize = (int)size };
        }

        /// <summary>
        /// The size of the whole content, unpacked.
        /// </summary>
        long UnpackedSize(byte[] h)
        {
            // For a wrapped file whose head came back short of HeadSize, the head is the whole
            // content. For example, a 40000-byte gzip payload gives 40000 with no second pass.
            if (packing == Packing.None || h.Length < HeadSize)
                return packing == Packing.None ? CompressedStream.Length : h.Length;
            long size = 0;
            CompressedStream.Position = 0;
            // Otherwise the whole content is unpacked once, just to count its bytes.
            using (Stream s = Unpack(CompressedStream))
            {
                byte[] buffer = new byte[HeadSize];
                int n;
                while ((n = s.Read(buffer, 0, HeadSize)) > 0)
                    size += n;
            }
            CompressedStream.Position = 0;
            return size;
        }

        /// <summary>
        /// Sets Format and, where the file tells it, SensorName.
        /// </summary>
        void Recognize(byte[] h)
        {
            string name = null;

            // The order of the tests matters: the first match wins, so the cheap signature tests
            // and stricter detectors come before the broad text test at the end.
            if (At(h, 0, "AR2V") || At(h, 0, "ARCHIVE2"))
            {
                Format = FileFormat.NEXRADMessage;
                name = Text(h, 20, 4);
                if (name.Length != 4 || !name.All(char.IsLetterOrDigit))
                    name = FileName.Length >= 4 ? FileName.Substring(0, 4) : null;
            }
            else if (GURUGridFile.isGURUGridFile(Probe(h)))
            {
                Format = FileFormat.GURUGridFile;
                // The name's length is the 32-bit value at 16 and its text starts at 20. A short
                // head makes LE32 return -1, and Text then returns "".
                name = Text(h, 20, LE32(h, 16));
            }
            else if (At(h, 0, "II*\0") || At(h, 0, "MM\0*"))
            {
                Format = FileFormat.GeoTIFF;
            }
            else if (At(h, 0, "\x89HDF\r\n\x1a\n"))
            {
                name = RecognizeHDF5();
            }
            else if (At(h, 0, "CDF") && h.Length > 3 && (h[3] == 1 || h[3] == 2 || h[3] == 5) && CFRadialVolume.isCFRadial(new MemoryStream(h)))
            {
                Format = FileFormat.CFRadial;
                name = CfRadialName();
            }
            else if (h.Length >= 640 && SigmetRAWFile.isSigmetRAWFile(Probe(h, UnpackedSize(h))))
            {
                // IRIS product_hdr of a RAW product; product_end starts at 332.
                Format = FileFormat.SigmetRAW;
                string site = Text(h, 332, 16), hardware = Text(h, 406, 16);
                // The hardware name is used when the site name is empty, or when the hardware name
                // is non-empty and shorter. For example, site "ABC SITE" with hardware "ABC" gives
                // "ABC".
                name = site.Length == 0 || hardware.Length > 0 && hardware.Length < site.Length ? hardware : site;
                int wavelength = LE32(h, 480);
                if (wavelength > 0)
                    name += " (" + Radar.GetBand(2.99792458e8 / (wavelength / 10000.0)) + ")";
            }
            else if (At(h, 0, "UF") || At(h, 4, "UF"))
            {
                // Mandatory header: radar name at words 11-14, site name at words 15-18.
                Format = FileFormat.UFVolume;
                // The header is accepted at byte 0 or after 4 leading bytes, and the name offsets
                // follow it.
                int o = At(h, 0, "UF") ? 0 : 4;
                name = Text(h, o + 20, 8);
                if (name.Length == 0) name = Text(h, o + 28, 8);
            }
            else if (h.Length >= 1024 && MDVFile.isMDVFile(Probe(h)))
            {
                Format = FileFormat.MDVFile;
                name = Text(h, 764, 128);
            }
            else if (DORADESweep.isDORADE(Encoding.ASCII.GetChars(h, 0, Math.Min(4, h.Length))))
            {
                Format = FileFormat.DORADESweep;
                int radd = IndexOf(h, "RADD");
                // The name is the 8 characters after the RADD block's ID and length; if it is
                // absent or empty, the third dot-separated part of the file name is used.
                name = radd >= 0 ? Text(h, radd + 8, 8) : null;
                string[] parts = FileName.Split('.');
                if (string.IsNullOrEmpty(name) && parts.Length > 2)
                    name = parts[2];
            }
            else if (HRDGrid.isHRDGrid(new MemoryStream(h)))
            {
                Format = FileFormat.HRDGrid;
                name = Text(h, 28, 4);
            }
            else if (h.Length > 0 && !h.Contains((byte)0))
            {
                // Lines are split into tokens and blank lines dropped. Only the leading lines with
                // at most two tokens are looked at, and of those only exact pairs count. For
                // example, "nx 100" and "ny 50" followed by a data row of many numbers give two
                // pairs.
                string[][] pairs = Encoding.ASCII.GetString(h).Replace("\r", "").Split('\n')
                    .Select(x => x.Split(' ', StringSplitOptions.RemoveEmptyEntries)).Where(x => x.Length > 0)
                    .TakeWhile(x => x.Length <= 2).Where(x => x.Length == 2).ToArray();
                if (pairs.Length > 0 && pairs.All(x => SwathASCIIKeys.Contains(x[0].ToLower()))
                    && pairs.Any(x => x[0].ToLower() == "nx") && pairs.Any(x => x[0].ToLower() == "ny"))
                {
                    Format = FileFormat.SwathASCII;
                    name = pairs.Where(x => x[0].ToLower() == "sn").Select(x => x[1]).FirstOrDefault();
                }
            }

            // With no name found, SensorName stays as set before: the file name without its
            // extension, or the package's name.
            if (!string.IsNullOrEmpty(name))
                SensorName = name;
        }

        /// <summary>
        /// ODIM (root groups what and dataset1), a GPM swath (a swath group) or else CfRadial in
        /// NetCDF-4. Returns the sensor name the file gives.
        /// </summary>
        string RecognizeHDF5()
        {
            // The HDF5 reader needs the whole content, not just the head, so a wrapped file is
            // unpacked in full here.
            MemoryStream content = CompressedStream;
            if (packing != Packing.None)
            {
                content = new MemoryStream();
                CompressedStream.Position = 0;
                using (Stream s = Unpack(CompressedStream))
                    s.CopyTo(content);
                CompressedStream.Position = 0;
            }
            content.Position = 0;
            try
            {
                using (var file = H5File.Open(content, leaveOpen: true))
                {
                    if (file.LinkExists("what") && file.LinkExists("dataset1"))
                    {
                        Format = FileFormat.ODIM;
                        // source is "NOD:sehuv,WMO:02588,..."; the node name is preferred.
                        string source = ReadText(file.Group("what"), "source");
                        string[] ids = source == null ? new string[0] : source.Split(',');
                        string nod = ids.FirstOrDefault(x => x.StartsWith("NOD:")) ?? ids.FirstOrDefault(x => x.StartsWith("RAD:")) ?? ids.FirstOrDefault();
                        // An entry without a colon is returned whole, because IndexOf gives -1 and
                        // Substring(0) keeps everything.
                        return nod == null ? null : nod.Substring(nod.IndexOf(':') + 1);
                    }
                    if (GPMSwathGroups.Any(x => file.LinkExists(x)))
                    {
                        Format = FileFormat.GPMSwath;
                        string[] parts = FileName.Split('.');
                        // The second and third dot-separated parts of the file name are joined
                        // with a space, or "GPM" when there are too few parts.
                        return parts.Length > 2 ? parts[1] + " " + parts[2] : "GPM";
                    }
                    Format = FileFormat.CFRadial;
                    return ReadText(file, "instrument_name") ?? CfRadialName();
                }
            }
            finally
            {
                content.Position = 0;
            }
        }

        static string ReadText(IH5Object o, string attribute)
        {
            try
            {
                if (!o.AttributeExists(attribute))
                    return null;
                string s = o.Attribute(attribute).Read<string>();
                // NUL padding is removed; a value that is then empty, a missing attribute or any
                // read failure gives null.
                s = s == null ? null : s.Replace("\0", "").Trim();
                return string.IsNullOrEmpty(s) ? null : s;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// cfrad.yyyyMMdd_HHmmss.fff[_to_yyyyMMdd_HHmmss.fff]_INSTRUMENT_SCAN.nc
        /// </summary>
        string CfRadialName()
        {
            string n = Path.GetFileNameWithoutExtension(FileName);
            if (n.StartsWith("cfrad."))
                n = n.Substring(6);
            // Parts that start with a digit and the word "to" are skipped, so the first remaining
            // part, the instrument, is returned, or null when none is left.
            return n.Split('_').FirstOrDefault(x => x.Length > 0 && x != "to" && !char.IsDigit(x[0]));
        }

        static byte[] Bytes(MemoryStream m)
        {
            ArraySegment<byte> seg;
            // The underlying array is used only when it starts at offset 0; it may extend past
            // Length. Otherwise a copy is made.
            return m.TryGetBuffer(out seg) && seg.Offset == 0 ? seg.Array : m.ToArray();
        }

        static bool At(byte[] b, int offset, string s)
        {
            // A pattern running past the end never matches, so callers need not check lengths
            // first.
            if (offset + s.Length > b.Length)
                return false;
            for (int i = 0; i < s.Length; i++)
                if (b[offset + i] != (byte)s[i]) return false;
            return true;
        }

        static int IndexOf(byte[] b, string s)
        {
            for (int i = 0; i + s.Length <= b.Length; i++)
                if (At(b, i, s)) return i;
            return -1;
        }

        static string Text(byte[] b, int offset, int count)
        {
            if (offset < 0 || count <= 0 || offset + count > b.Length)
                return "";
            // NULs become spaces before trimming, so padded fields come out clean. A range outside
            // the array gives "" instead of throwing.
            return Encoding.ASCII.GetString(b, offset, count).Replace("\0", " ").Trim();
        }

        /// <summary>
        /// LE32 uses the machine's byte order, which is little-endian on the usual platforms; BE32
        /// is always big-endian. Both return -1 when fewer than 4 bytes remain.
        /// </summary>
        static int LE32(byte[] b, int o) { return o + 4 <= b.Length ? BitConverter.ToInt32(b, o) : -1; }
        static int BE32(byte[] b, int o) { return o + 4 <= b.Length ? (b[o] << 24) | (b[o + 1] << 16) | (b[o + 2] << 8) | b[o + 3] : -1; }
    }
}
