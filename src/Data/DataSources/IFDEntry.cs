using System;
using System.Linq;
using System.IO;

namespace GURU2.Data.DataSources
{
    public class IFDEntry
    {
        public TIFFTag Tag;
        public TIFFDataType Type;
        public uint Count;
        public uint Payload;
        // Where the value field sits: a table of up to four bytes is held there.
        public long ValuePosition;

        public bool SelfContained;
        public static IFDEntry FromReader(System.IO.BinaryReader br){
            IFDEntry IFD = new IFDEntry();
            IFD.Tag = (TIFFTag)br.ReadUInt16();
            IFD.Type = (TIFFDataType)br.ReadUInt16();
            IFD.Count = br.ReadUInt32();
            IFD.ValuePosition = br.BaseStream.Position;
            // A single SHORT sits in the entry's first two bytes whatever the byte order.
            IFD.Payload = IFD.Type == TIFFDataType.SHORT && IFD.Count == 1 ? br.ReadUInt16() : br.ReadUInt32();
            if (IFD.Type == TIFFDataType.SHORT && IFD.Count == 1) br.ReadUInt16();

            // Widening to long keeps size times count from overflowing; up to four bytes fit in
            // Payload itself, otherwise Payload is an offset.
            if ((TIFFImage.GetTypeSize(IFD.Type) * (long)IFD.Count) <= 4)
            {
                IFD.SelfContained = true;
            }

            return IFD;

        }
    }
}
