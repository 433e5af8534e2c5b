/*
 * Parses the binary headers and per-level data buffers of an MDV grid file from a BinaryReader.
 * MasterHeader, FieldHeader, VLevelHeader and ChunkHeader each read a fixed sequence of
 * little-endian ints, floats and character blocks in declaration order. MasterHeader, FieldHeader
 * and VLevelHeader then compare the leading and trailing record lengths to catch a misaligned
 * read. MDVFieldData takes one field's FieldHeader, reads its level pointer and length tables, and
 * reads a VLevelBufferHeader plus raw bytes for each level. It then inflates the zlib levels in
 * parallel. The header readers only advance the stream from wherever the caller left it, while
 * MDVFieldData seeks to each level itself.
 */
using GURU2.Utilities;
using HDF.PInvoke;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime;
using System.Runtime.ExceptionServices;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace GURU2.Data.DataSources
{
    /// <summary>
    /// File-level header; with one byte per character the reads below consume 42 ints, 21 floats,
    /// 768 characters and a closing int, 1024 bytes in all.
    /// </summary>
    public class MasterHeader
    {
        public int record_len1;
        public int struct_id;
        public int revision_number;
        public int time_gen;
        public int user_time;
        public int time_begin;
        public int time_end;
        public int time_centroid;
        public int time_expire;
        public int num_data_times;
        public int index_number;
        public int data_dimension;
        public int data_collection_type;
        public int user_data;
        public int native_vlevel_type;
        public int vlevel_type;
        public int vlevel_included;
        public int grid_orientation;
        public int data_ordering;
        public int n_fields;
        public int max_nx;
        public int max_ny;
        public int max_nz;
        public int n_chunks;
        /// <summary>
        /// Read as plain ints; this class never seeks to these offsets itself.
        /// </summary>
        public int field_hdr_offset;
        public int vlevel_hdr_offset;
        public int chunk_hdr_offset;
        public int field_grids_differ;
        public int[] user_data_int;              /* MDV_MAX_USER_DATA */
        public int time_written;   /* time of last write */
        public int[] unused_int;   /* MDV_N_UNUSED_INT */
        public float[] user_data_float;        /* MDV_MAX_USER_DATA */
        public float sensor_lon;               /* sensor does not move - store */
        public float sensor_lat;               /* here for conveniance */
        public float sensor_alt;
        public float[] unused_float;           /* MDV_N_UNUSED_FLOAT */
        public char[] data_set_info;           /* MDV_INFO_LEN */
        public char[] data_set_name;           /* MDV_NAME_LEN */
        public char[] data_set_source;         /* MDV_NAME_LEN */
        public int record_len2;

        /// <summary>
        /// Reads strictly in declaration order, so moving, adding or resizing any read shifts every
        /// later field; the array lengths allocated here, not the constants named in the comments,
        /// fix the layout.
        /// </summary>
        public static MasterHeader FromReader(BinaryReader br)
        {
            var ret = new MasterHeader();
            ret.record_len1 = br.ReadInt32();
            ret.struct_id = br.ReadInt32();
            ret.revision_number = br.ReadInt32();
            ret.time_gen = br.ReadInt32();
            ret.user_time = br.ReadInt32();
            ret.time_begin = br.ReadInt32();
            ret.time_end = br.ReadInt32();
            ret.time_centroid = br.ReadInt32();
            ret.time_expire = br.ReadInt32();
            ret.num_data_times = br.ReadInt32();
            ret.index_number = br.ReadInt32();
            ret.data_dimension = br.ReadInt32();
            ret.data_collection_type = br.ReadInt32();
            ret.user_data = br.ReadInt32();
            ret.native_vlevel_type = br.ReadInt32();
            ret.vlevel_type = br.ReadInt32();
            ret.vlevel_included = br.ReadInt32();
            ret.grid_orientation = br.ReadInt32();
            ret.data_ordering = br.ReadInt32();
            ret.n_fields = br.ReadInt32();
            ret.max_nx = br.ReadInt32();
            ret.max_ny = br.ReadInt32();
            ret.max_nz = br.ReadInt32();
            ret.n_chunks = br.ReadInt32();
            ret.field_hdr_offset = br.ReadInt32();
            ret.vlevel_hdr_offset = br.ReadInt32();
            ret.chunk_hdr_offset = br.ReadInt32();
            ret.field_grids_differ = br.ReadInt32();
            // The arrays exist only once this method allocates them; a MasterHeader made with new
            // and not filled here has null arrays.
            ret.user_data_int = new int[8];
            for (int i = 0; i < ret.user_data_int.Length; i++)
            {
                ret.user_data_int[i] = br.ReadInt32();
            }
            ret.time_written = br.ReadInt32();
            ret.unused_int = new int[5];
            for (int i = 0; i < ret.unused_int.Length; i++)
            {
                ret.unused_int[i] = br.ReadInt32();
            }
            ret.user_data_float = new float[6];
            for (int i = 0; i < ret.user_data_float.Length; i++)
            {
                ret.user_data_float[i] = br.ReadSingle();
            }
            ret.sensor_lon = br.ReadSingle();
            ret.sensor_lat = (float)br.ReadSingle();
            ret.sensor_alt = (float)br.ReadSingle();
            ret.unused_float = new float[12];
            for (int i = 0; i < ret.unused_float.Length; i++)
            {
                ret.unused_float[i] = br.ReadSingle();
            }
            // ReadChars counts characters, not bytes, so with a multi-byte reader encoding a
            // non-ASCII byte sequence could consume more than 512 bytes and shift every later
            // field.
            ret.data_set_info = br.ReadChars(512);
            ret.data_set_name = br.ReadChars(128);
            ret.data_set_source = br.ReadChars(128);
            ret.record_len2 = br.ReadInt32();
            // The record length appears at both ends of the struct; a mismatch means the reader
            // did not start at the header or the layout above differs from the file, and parsing
            // stops with a plain Exception.
            if (ret.record_len1 != ret.record_len2)
                throw new Exception("Record lengths do not match!");
            return ret;
        }
    }


    /// <summary>
    /// Per-field header: 40 ints, 31 floats, 128 characters and a closing int, 416 bytes with one
    /// byte per character.
    /// </summary>
    public class FieldHeader
    {
        // --- Field header struct positions ---
        public int record_len1;  /* first six entries constitute a structure that */
        public int struct_id;    /* can be read together. They are stored in          */
        public int field_code;    /* Identifier code within this file.  The field   */
        public int user_time1;   /* header comprises the rest of the struct.   */
        public int forecast_delta;  /* in seconds; zero if realtime             */
        public int user_time2;
        public int user_time3;
        public int forecast_time;
        public int user_time4;
        public int nx;
        public int ny;
        /// <summary>
        /// This nz, not MasterHeader.max_nz, sizes the level tables that MDVFieldData.FromReader
        /// reads for the field.
        /// </summary>
        public int nz;
        public int proj_type;
        public int encoding_type;
        public int data_element_nbytes;
        public int field_data_offset;  //, relative to handle start 
        public int volume_size;
        public int[] user_data_int;       /* MDV_MAX_USER_DATA */
        /// <summary>
        /// Any value above zero makes MDVFieldData.FromReader read level tables and buffers; zero
        /// or a negative value leaves its result empty.
        /// </summary>
        public int compression_type;
        public int transform_type;
        public int scaling_type;
        public int native_vlevel_type;
        public int vlevel_type;           
        public int dz_constant;
        public int data_dimension;        //, 2-D or 3-D grid 
        public int zoom_clipped;
        public int zoom_no_overlap;
        public int[] unused_int;          /* MDV_N_UNUSED_INT */
        public float proj_origin_lat;
        public float proj_origin_lon;
        public float[] proj_param;          /* MDV_N_PROJ_PARAMS */
        public float vert_reference;
        public float grid_dx;
        public float grid_dy;
        public float grid_dz;
        public float grid_minx;
        public float grid_miny;
        public float grid_minz;
        public float scale;
        public float bias;
        public float bad_data_value;
        public float missing_data_value;
        public float proj_rotation;
        public float[] user_data_float;        /* MDV_MAX_USER_DATA */
        public float min_value;      /* as written into file */
        public float max_value;      /* as written into file */
        public float min_value_orig_vol; /* as written in original volume */
        public float max_value_orig_vol; /* as written in original volume */
        public float unused_float;
        public char[] field_name_long;         /* MDV_LONG_FIELD_LEN */
        public char[] field_name;              /* MDV_SHORT_FIELD_LEN */
        public char[] units;                   /* MDV_UNITS_LEN */
        public char[] transform;               /* MDV_TRANSFORM_LEN */
        public char[] unused_char;             /* MDV_N_UNUSED_CHAR */
        // Second half of struct
        public int record_len2;              /* ends next the same as it starts */


        /// <summary>
        /// Same order-sensitive layout rule as MasterHeader.FromReader; the array lengths 10, 4, 8
        /// and 4 and the character block sizes must match the file exactly.
        /// </summary>
        public static FieldHeader FromReader(BinaryReader br)
        {
            var ret = new FieldHeader();

            // --- Field header struct positions ---
            ret.record_len1 = br.ReadInt32();  /* first six entries constitute a structure that */
            ret.struct_id = br.ReadInt32();    /* can be read together. They are stored in          */
            ret.field_code = br.ReadInt32();    /* Identifier code within this file.  The field   */
            ret.user_time1 = br.ReadInt32();   /* header comprises the rest of the struct.   */
            ret.forecast_delta = br.ReadInt32();  /* in seconds; zero if realtime             */
            ret.user_time2 = br.ReadInt32();
            ret.user_time3 = br.ReadInt32();
            ret.forecast_time = br.ReadInt32();
            ret.user_time4 = br.ReadInt32();
            ret.nx = br.ReadInt32();
            ret.ny = br.ReadInt32();
            ret.nz = br.ReadInt32();
            ret.proj_type = br.ReadInt32();
            ret.encoding_type = br.ReadInt32();
            ret.data_element_nbytes = br.ReadInt32();
            ret.field_data_offset = br.ReadInt32();  //, relative to handle start 
            ret.volume_size = br.ReadInt32();
            ret.user_data_int = new int[10];        /* MDV_MAX_USER_DATA */
            for (int i = 0; i < ret.user_data_int.Length; i++)
            {
                ret.user_data_int[i] = br.ReadInt32();
            }
            ret.compression_type = br.ReadInt32();
            ret.transform_type = br.ReadInt32();
            ret.scaling_type = br.ReadInt32();
            ret.native_vlevel_type = br.ReadInt32();
            ret.vlevel_type = br.ReadInt32();
            ret.dz_constant = br.ReadInt32();
            ret.data_dimension = br.ReadInt32();   //, 2-D or 3-D grid 
            ret.zoom_clipped = br.ReadInt32();
            ret.zoom_no_overlap = br.ReadInt32();
            ret.unused_int = new int[4];           /* MDV_N_UNUSED_INT */
            for (int i = 0; i < ret.unused_int.Length; i++)
            {
                ret.unused_int[i] = br.ReadInt32();
            }
            ret.proj_origin_lat = br.ReadSingle();
            ret.proj_origin_lon = br.ReadSingle();
            ret.proj_param = new float[8];           /* MDV_N_PROJ_PARAMS */
            for (int i = 0; i < ret.proj_param.Length; i++)
            {
                ret.proj_param[i] = br.ReadSingle();
            }
            ret.vert_reference = br.ReadSingle();
            ret.grid_dx = br.ReadSingle();
            ret.grid_dy = br.ReadSingle();
            ret.grid_dz = br.ReadSingle();
            ret.grid_minx = br.ReadSingle();
            ret.grid_miny = br.ReadSingle();
            ret.grid_minz = br.ReadSingle();
            ret.scale = br.ReadSingle();
            ret.bias = br.ReadSingle();
            ret.bad_data_value = br.ReadSingle();
            ret.missing_data_value = br.ReadSingle();
            ret.proj_rotation = br.ReadSingle();
            ret.user_data_float = new float[4];        /* MDV_MAX_USER_DATA */
            for (int i = 0; i < ret.user_data_float.Length; i++)
            {
                ret.user_data_float[i] = br.ReadSingle();
            }
            ret.min_value = br.ReadSingle();      /* as written into file */
            ret.max_value = br.ReadSingle();      /* as written into file */
            ret.min_value_orig_vol = br.ReadSingle(); /* as written in original volume */
            ret.max_value_orig_vol = br.ReadSingle(); /* as written in original volume */
            ret.unused_float = br.ReadSingle();
            // Character blocks are kept as raw char arrays, including any trailing NUL padding,
            // and are not turned into strings here.
            ret.field_name_long = br.ReadChars(64);
            ret.field_name = br.ReadChars(16);
            ret.units = br.ReadChars(16);
            ret.transform = br.ReadChars(16);
            ret.unused_char = br.ReadChars(16);
            // Second half of struct
            ret.record_len2 = br.ReadInt32();              /* ends next the same as it starts */

            if (ret.record_len1 != ret.record_len2)
                throw new Exception("Record lengths do not match!");

            return ret;
        }
    }

    /// <summary>
    /// Vertical level table: 256 four-byte values, 1024 bytes, with type and level each holding 122
    /// slots rather than only nz entries.
    /// </summary>
    public class VLevelHeader
    {
        // Vlevel header struct
        public int record_len1;
        public int struct_id;
        public int[] type;        /* MDV_MAX_VLEVELS */
        public int[] unused_si32; /* MDV_N_UNUSED_INT32 */
        public float[] level;      /* MDV_MAX_VLEVELS */
        public float[] unused_fl32; /* MDV_N_UNUSED_FLOAT32 */
        public int record_len2;

        /// <summary>
        /// Reads all 122 type and level slots whatever the field's nz is, so the reader always ends
        /// 1024 bytes after where it started.
        /// </summary>
        public static VLevelHeader FromReader(BinaryReader br)
        {
            var ret = new VLevelHeader();
            ret.record_len1 = br.ReadInt32();
            ret.struct_id = br.ReadInt32();
            ret.type = new int[122];        /* MDV_MAX_VLEVELS */
            for (int i = 0; i < ret.type.Length; i++)
            {
                ret.type[i] = br.ReadInt32();
            }
            ret.unused_si32 = new int[4]; /* MDV_N_UNUSED_INT32 */
            for (int i = 0; i < ret.unused_si32.Length; i++)
            {
                ret.unused_si32[i] = br.ReadInt32();
            }
            ret.level = new float[122];      /* MDV_MAX_VLEVELS */
            for (int i = 0; i < ret.level.Length; i++)
            {
                ret.level[i] = br.ReadSingle();
            }
            ret.unused_fl32 = new float[5]; /* MDV_N_UNUSED_FLOAT32 */
            for (int i = 0; i < ret.unused_fl32.Length; i++)
            {
                ret.unused_fl32[i] = br.ReadSingle();
            }
            ret.record_len2 = br.ReadInt32();

            if (ret.record_len1 != ret.record_len2)
                throw new Exception("Record lengths do not match!");
            return ret;
        }
    }

    /// <summary>
    /// Chunk descriptor: seven ints, 480 characters and a closing int, 512 bytes with one byte per
    /// character.
    /// </summary>
    public class ChunkHeader
    {
        // Chunk header
        public int record_len1;
        public int struct_id;
        public int chunk_id;
        public int chunk_data_offset;
        public int size;
        public int[] unused_int;           /* MDV_N_UNUSED_INT */
        public char[] info;                /* MDV_INFO_LEN */
        public int record_len2;

        /// <summary>
        /// Field order matches the declarations; unused_int holds two ints here, unlike the unused
        /// arrays of the other headers.
        /// </summary>
        public static ChunkHeader FromReader(BinaryReader br)
        {
            var ret = new ChunkHeader();

            ret.record_len1 = br.ReadInt32();
            ret.struct_id = br.ReadInt32();
            ret.chunk_id = br.ReadInt32();
            ret.chunk_data_offset = br.ReadInt32();
            ret.size = br.ReadInt32();
            ret.unused_int = new int[2];           /* MDV_N_UNUSED_INT */
            for (int i = 0; i < ret.unused_int.Length; i++)
            {
                ret.unused_int[i] = br.ReadInt32();
            }
            ret.info = br.ReadChars(480);                /* MDV_INFO_LEN */
            ret.record_len2 = br.ReadInt32();

            return ret;
        }
    }

    /// <summary>
    /// Holds one field's per-level tables, buffer headers and bytes, each indexed by level 0 to
    /// nz-1; every array stays null when the field's compression_type is zero or less.
    /// </summary>
    public class MDVFieldData
    {
        public int[] VLevelPointers;
        public int[] VLevelLengths;
        public VLevelBufferHeader[] BufferHeaders;
        public byte[][] CompressedData;
        public byte[][] DecompressedData;
        public float[,,] Data;

        /// <summary>
        /// The reader must sit at the start of the field's level tables. These are nz pointers
        /// followed by nz lengths (the field's own nz), then the level buffers.
        /// </summary>
        public static MDVFieldData FromReader(BinaryReader br, FieldHeader hdr,  MasterHeader mh)
        {
            var ret = new MDVFieldData();
            //if the buffer is compressed read the pointers, lengths, and data
            if (hdr.compression_type > 0)
            {
                // Captured once and used to bound the tables and every level read below, so
                // corrupt sizes fail before any large allocation.
                long streamLength = br.BaseStream.Length;
                // Both tables must fit in the rest of the stream. For example, nz = 30 needs
                // 30 × 2 × 4 = 240 bytes. The long cast keeps a huge nz from overflowing int
                // before the comparison.
                if (hdr.nz < 0 || (long)hdr.nz * 2 * sizeof(int) > streamLength - br.BaseStream.Position)
                    throw new InvalidDataException("Invalid number of vertical levels: " + hdr.nz);

                ret.VLevelPointers = new int[hdr.nz];
                ret.VLevelLengths = new int[hdr.nz];

                // The tables are stored back to back: all nz pointers first, then all nz lengths,
                // not interleaved.
                for (int i = 0; i < hdr.nz; i++)
                    ret.VLevelPointers[i] = br.ReadInt32();
                for (int i = 0; i < hdr.nz; i++)
                    ret.VLevelLengths[i] = br.ReadInt32();

                // Pointers are relative to this position, just after both tables; with DataStart
                // 1000 and pointers 0 and 600, level 0 is read at 1000 and level 1 at 1600.
                long DataStart = br.BaseStream.Position;
                ret.BufferHeaders = new VLevelBufferHeader[hdr.nz];
                ret.CompressedData = new byte[hdr.nz][];
                ret.DecompressedData = new byte[hdr.nz][];
                for (int i = 0; i < hdr.nz; i++)
                {
                    long levelStart = DataStart + ret.VLevelPointers[i];
                    // Rejects a negative pointer, a level start past the end of the stream, or a
                    // negative length or one that runs past the end, naming the level index in the
                    // error.
                    if (ret.VLevelPointers[i] < 0 || levelStart > streamLength ||
                        ret.VLevelLengths[i] < 0 || ret.VLevelLengths[i] > streamLength - levelStart)
                        throw new InvalidDataException("Invalid vertical level pointer or length at level " + i);
                    // Seeking for each level means levels may be stored in any order and any bytes
                    // between them are skipped.
                    br.BaseStream.Position = levelStart;
                    ret.BufferHeaders[i] = VLevelBufferHeader.FromReader(br);
                    // The length counts the bytes after the 24-byte buffer header, so each level's
                    // bytes span levelStart + 24 up to levelStart + 24 + length.
                    ret.CompressedData[i] = br.ReadBytes(ret.VLevelLengths[i]);
                }

                try
                {
                    // Levels inflate independently and each iteration writes only its own index of
                    // DecompressedData, so iterations share no writable slot;
                    // IngestOptions.Options() supplies the parallel settings.
                    Parallel.For(0, ret.CompressedData.Length, IngestOptions.Options(), needed => {
                        //dont decompress the buffer if it is uncompressed
                        if (ret.BufferHeaders[needed].compression == CompressionScheme.ZLibCompressed)
                        {
                            byte[] prod;
                            var Data = ret.CompressedData[needed];
                            // Skips the two-byte zlib header because DeflateStream expects raw
                            // deflate data; a buffer shorter than two bytes becomes an empty
                            // stream and yields an empty result.
                            using (var strm = Data.Length >= 2 ? new MemoryStream(Data, 2, Data.Length - 2, false) : new MemoryStream(new byte[0], false))
                            {
                                using (DeflateStream deflate = new DeflateStream(strm, CompressionMode.Decompress))
                                {
                                    // Caps output at the header's declared uncompressed size, so
                                    // an oversized inflation stops with InvalidDataException
                                    // instead of growing memory; output shorter than declared is
                                    // accepted as is.
                                    long limit = ret.BufferHeaders[needed].nbytes_uncompressed;
                                    // Only the starting capacity, four times the compressed size
                                    // with a floor of 256: a 1000-byte buffer starts at 4000 bytes
                                    // and the stream grows past that as needed.
                                    using (MemoryStream output = new MemoryStream(Math.Max(256, Data.Length * 4)))
                                    {
                                        var buffer = new byte[81920];
                                        int read;
                                        while ((read = deflate.Read(buffer, 0, buffer.Length)) > 0)
                                        {
                                            // Checked before each write, so the limit is exact:
                                            // with a limit of 4096, chunks totalling 4096 bytes
                                            // pass and one more byte throws.
                                            if (output.Length + read > limit)
                                                throw new InvalidDataException("Decompressed vertical level exceeds its declared size");
                                            output.Write(buffer, 0, read);
                                        }
                                        prod = output.ToArray();
                                    }
                                }
                            }
                            ret.DecompressedData[needed] = prod;
                        }
                    });
                }
                catch (AggregateException ae)
                {
                    // Parallel.For wraps failures in AggregateException; rethrowing the first
                    // inner exception with its original stack lets callers catch
                    // InvalidDataException directly, and any further inner exceptions are dropped.
                    ExceptionDispatchInfo.Capture(ae.InnerExceptions[0]).Throw();
                    throw;
                }
            }

            return ret;
        }

    }

    /// <summary>
    /// 24-byte header at the start of each level buffer: four unsigned words followed by two spare
    /// ones.
    /// </summary>
    public class VLevelBufferHeader
    {
        public uint magic_cookie;
        public uint nbytes_uncompressed;
        public uint nbytes_compressed;
        public uint nbytes_coded;
        public uint[] spare;
        public CompressionScheme compression;

        public static VLevelBufferHeader FromReader(BinaryReader br)
        {
            var ret = new VLevelBufferHeader
            {
                magic_cookie = br.ReadUInt32(),
                nbytes_uncompressed = br.ReadUInt32(),
                nbytes_compressed = br.ReadUInt32(),
                nbytes_coded = br.ReadUInt32(),
                spare = new uint[2]
            };
            ret.spare[0] = br.ReadUInt32();
            ret.spare[1] = br.ReadUInt32();
            // The cast accepts any 32-bit value, so a cookie matching no CompressionScheme member
            // still yields an enum value and simply fails the ZLibCompressed test during
            // decompression.
            ret.compression = (CompressionScheme)ret.magic_cookie;

            return ret;
        }
    }
}
