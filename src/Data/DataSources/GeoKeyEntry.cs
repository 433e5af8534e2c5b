/*
 * Holds one GeoKey directory entry, read as four 16-bit values, and reads entries whose value
 * lives in another TIFF tag by seeking into that tag's payload.
 */
using System;
using System.IO;

namespace GURU2.Data.DataSources
{
    public class GeoKeyEntry
    {
        public GeoKeyType KeyID;
        public TIFFTag TIFFTagLocation; // 0 - value resides in field
        public UInt16 Count;
        public UInt16 Value_Offset;

        public static GeoKeyEntry FromReader(BinaryReader br)
        {
            GeoKeyEntry TIFFGeoKey = new GeoKeyEntry();

            TIFFGeoKey.KeyID = (GeoKeyType)br.ReadUInt16();
            TIFFGeoKey.TIFFTagLocation = (TIFFTag)br.ReadUInt16();
            TIFFGeoKey.Count = br.ReadUInt16();
            TIFFGeoKey.Value_Offset = br.ReadUInt16();

            return TIFFGeoKey;
        }
        
        public string ReadString(BinaryReader br, IFDEntry TIFFKey)
        {
            // The value starts Value_Offset elements of the tag's type into its payload; for
            // example, offset 3 in a tag whose values are 8 bytes each starts 24 bytes in. The
            // reader is left positioned after the value.
            br.BaseStream.Position = TIFFKey.Payload + (Value_Offset * TIFFImage.GetTypeSize(TIFFKey.Type));
            return new string(br.ReadChars((int)Count));
        }

        public double ReadDouble(BinaryReader br, IFDEntry TIFFKey)
        {
            br.BaseStream.Position = TIFFKey.Payload + (Value_Offset * TIFFImage.GetTypeSize(TIFFKey.Type));
            return br.ReadDouble();
        }
    }
}
