/*
 * Parses an MDV file from a DataFile's decompressed stream, reading every value big-endian. The
 * constructor reads the master header at offset 0 and then uses its offsets and counts to seek to
 * and read the field headers, one vlevel header per field, and the chunk headers. Last it reads
 * each field's data, which MDVFieldData.FromReader decodes using that field's header and the
 * master header. isMDVFile checks a fixed value in the second 32-bit word without parsing any
 * further.
 */
using System.IO;
using GURU.Core.IO;

namespace GURU2.Data.DataSources
{
    public class MDVFile
    {
        public const int MDV_CHUNK_INFO_LEN = 480;
        public const int MDV_INFO_LEN = 512;
        public const int MDV_LONG_FIELD_LEN =  64;
        public const int MDV_MAX_PROJ_PARAMS =  8;
        public const int MDV_MAX_VLEVELS =  122; // mdv V5 - V7 only
        public const int MDV_NAME_LEN =  128;
        public const int MDV_SHORT_FIELD_LEN = 16;
        public const int MDV_TRANSFORM_LEN = 16;
        public const int MDV_UNITS_LEN =  16;
        public const int MDV_N_COORD_LABELS = 3;
        public const int MDV_COORD_UNITS_LEN = 32;

        public MasterHeader MasterHeader;
        public FieldHeader[] FieldHeaders;
        public VLevelHeader[] VLevelHeaders;
        public ChunkHeader[] ChunkHeaders;

        /// <summary>
        /// FieldData[i] belongs with FieldHeaders[i] and VLevelHeaders[i].
        /// </summary>
        public MDVFieldData[] FieldData;
       
        public MDVFile(DataFile df)
        {
            BinaryReaderBE br = new BinaryReaderBE(df.DecompressedStream);

            br.BaseStream.Position = 0;
            // Read master header - always at begin of file
            MasterHeader = MasterHeader.FromReader(br);

            //Seek to the Field headers
            br.BaseStream.Position = MasterHeader.field_hdr_offset;

            // Read all of our field headers
            FieldHeaders = new FieldHeader[MasterHeader.n_fields];
            for (int i = 0; i < FieldHeaders.Length; i++)
            {
                FieldHeaders[i] = FieldHeader.FromReader(br);
            }

            // Seek to our VLevel headers
            br.BaseStream.Position = MasterHeader.vlevel_hdr_offset;

            // Read all our VLevel headers
            VLevelHeaders = new VLevelHeader[MasterHeader.n_fields];
            // Sized by n_fields, so there is one vlevel header per field, read back-to-back from
            // vlevel_hdr_offset.
            for (int i = 0; i < VLevelHeaders.Length; i++)
            {
                VLevelHeaders[i] = VLevelHeader.FromReader(br);
            }

            // Seek to our chunk headers that contain information on any extended info
            br.BaseStream.Position = MasterHeader.chunk_hdr_offset;

            // Read all our chunk headers
            ChunkHeaders = new ChunkHeader[MasterHeader.n_chunks];
            for (int i = 0; i < ChunkHeaders.Length; i++)
            {
                ChunkHeaders[i] = ChunkHeader.FromReader(br);
            }

            FieldData = new MDVFieldData[FieldHeaders.Length];
            for (int i = 0; i < FieldData.Length; i++)
            {
                // Each field seeks to its own offset, so field data does not need to follow the
                // headers or each other in any order.
                br.BaseStream.Position = FieldHeaders[i].field_data_offset;
                FieldData[i] = MDVFieldData.FromReader(br, FieldHeaders[i], MasterHeader);
            }
        }
        public static bool isMDVFile(DataFile df)
        {
            // There is no exception handling here, so a stream shorter than 8 bytes throws instead
            // of returning false. The first word is read only to move past it.
            BinaryReader br = new BinaryReaderBE(df.DecompressedStream);
            br.BaseStream.Position = 0;
            int Magic = br.ReadInt32();

            int MDV_MAGIC = br.ReadInt32();
            if (MDV_MAGIC == 14142) return true;
            return false;
        }
    }
}
