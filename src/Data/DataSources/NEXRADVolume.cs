using GURU.Core.IO;
using ICSharpCode.SharpZipLib.BZip2;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace GURU2.Data.DataSources
{
    /// <summary>
    /// A NEXRAD Level II archive: a 24-byte volume header, then LDM records (a big-endian length
    /// and a bzip2 block each) holding 12-byte CTM headers and messages. Records already
    /// decompressed are read as they are. A message cut off at the end of the stream is dropped.
    /// </summary>
    public class NEXRADVolume
    {
        const int CTM_HEADER_SIZE = 12;
        const int RECORD_SIZE = 2432;

        // Offset of the transmitter frequency (MHz) in the RDA adaptation data.
        const int TFREQ_OFFSET = 1092;

        // WSR-88D PRF numbers 1 to 8, in Hz.
        static readonly double[] PRFs = { 321.888, 446.428, 643.777, 857.143, 1013.51, 1094.89, 1181.0, 1282.05 };

        public List<NEXRADMessage> Messages = new List<NEXRADMessage>();
        public List<Message1> DigitalRadarDataMessages = new List<Message1>();
        public List<Message31> RadarDataGenericMessages = new List<Message31>();
        public List<Message18> RDAAdaptationMessages = new List<Message18>();
        public List<Message5> VolumeCoveragePatternMessages = new List<Message5>();

        public int VolumeNumber;
        public string StationID = "";

        /// <summary>
        /// VolumeHeader is true for a whole file, which starts with the volume header, and false
        /// for the records appended to a growing file since the last read.
        /// </summary>
        public NEXRADVolume(DataFile df, bool VolumeHeader)
        {
            Stream s = df.DecompressedStream;
            s.Position = 0;
            BinaryReaderBE din = new BinaryReaderBE(s);

            if (VolumeHeader)
            {
                string tape = new string(din.ReadChars(9));
                if (!tape.StartsWith("AR2V") && !tape.StartsWith("ARCHIVE2"))
                    throw new InvalidDataException("Not a NEXRAD Level II volume.");
                int.TryParse(new string(din.ReadChars(3)), out VolumeNumber);
                din.ReadInt32(); // modified Julian date
                din.ReadInt32(); // milliseconds since midnight
                StationID = new string(din.ReadChars(4)).Replace("\0", "").Trim();
            }

            if (s.Length - s.Position >= 7)
            {
                long start = s.Position;
                din.ReadInt32();
                bool compressed = new string(din.ReadChars(3)) == "BZh";
                s.Position = start;
                if (compressed)
                {
                    s = Decompress(din);
                    din = new BinaryReaderBE(s);
                }
            }

            ReadMessages(din);
        }

        static MemoryStream Decompress(BinaryReaderBE din)
        {
            MemoryStream output = new MemoryStream();
            Stream s = din.BaseStream;
            while (s.Length - s.Position >= 4)
            {
                // The last record of a volume has a negative length.
                int size = Math.Abs(din.ReadInt32());
                if (size == 0 || s.Length - s.Position < size)
                    break;
                byte[] block = din.ReadBytes(size);
                using (BZip2InputStream bz = new BZip2InputStream(new MemoryStream(block)))
                {
                    bz.CopyTo(output);
                }
            }
            output.Position = 0;
            return output;
        }

        void ReadMessages(BinaryReaderBE din)
        {
            Stream s = din.BaseStream;
            while (s.Length - s.Position >= CTM_HEADER_SIZE + 16)
            {
                long msgStart = s.Position + CTM_HEADER_SIZE;
                s.Position = msgStart;
                ushort size = din.ReadUInt16();
                din.ReadByte();
                byte type = din.ReadByte();

                // Message 31 is as long as its size (in halfwords) says; the others fill a
                // fixed 2432-byte record.
                long next = type == 31 ? msgStart + size * 2 : msgStart + RECORD_SIZE - CTM_HEADER_SIZE;
                if (next > s.Length)
                    break;

                s.Position = msgStart;
                NEXRADMessage m = null;
                switch (type)
                {
                    case 1:
                        Message1 m1 = new Message1(din);
                        DigitalRadarDataMessages.Add(m1);
                        m = m1;
                        break;
                    case 2:
                        m = new Message2(din);
                        break;
                    case 3:
                        m = new Message3(din);
                        break;
                    case 5:
                        Message5 m5 = new Message5(din);
                        VolumeCoveragePatternMessages.Add(m5);
                        m = m5;
                        break;
                    case 13:
                        m = new Message13(din);
                        break;
                    case 15:
                        m = new Message15(din);
                        break;
                    case 18:
                        Message18 m18 = new Message18(din);
                        RDAAdaptationMessages.Add(m18);
                        m = m18;
                        break;
                    case 31:
                        Message31 m31 = new Message31(din);
                        RadarDataGenericMessages.Add(m31);
                        m = m31;
                        break;
                }
                if (m != null)
                    Messages.Add(m);

                s.Position = next;
            }
        }

        /// <summary>
        /// Transmitter frequency in Hz from the first segment of the RDA adaptation data.
        /// </summary>
        public double GetFrequency()
        {
            Message18 m18 = RDAAdaptationMessages.FirstOrDefault(x => x.SegmentNumber <= 1) ?? RDAAdaptationMessages[0];
            byte[] a = m18.AdaptationData;
            int mhz = (a[TFREQ_OFFSET] << 24) | (a[TFREQ_OFFSET + 1] << 16) | (a[TFREQ_OFFSET + 2] << 8) | a[TFREQ_OFFSET + 3];
            return mhz * 1e6;
        }

        /// <summary>
        /// The PRF number (1 to 8) whose Nyquist velocity at 2.85 GHz is closest to this one.
        /// </summary>
        public static int GetPRFNumber(float NyquistVelocity)
        {
            double wavelength = 299792458.0 / 2.85e9;
            int best = 0;
            for (int i = 1; i < PRFs.Length; i++)
            {
                if (Math.Abs(wavelength * PRFs[i] / 4 - NyquistVelocity) < Math.Abs(wavelength * PRFs[best] / 4 - NyquistVelocity))
                    best = i;
            }
            return best + 1;
        }
    }
}
