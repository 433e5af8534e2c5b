/*
 * Base type for parsed NEXRAD messages. It holds the header fields that each subclass constructor
 * reads in the same order (size, channel, type, sequence, date, milliseconds, segment count,
 * segment number) and requires every subclass to supply Write. Subclasses that cannot be written
 * throw from Write, while Messages 15 and 18 write fixed-size records and Message31 writes a
 * variable-length one.
 */
using GURU.Core.IO;

namespace GURU2.Data.DataSources
{
    public abstract class NEXRADMessage
    {
        /// <summary>
        /// Counted in 16-bit halfwords: Message31 seeks to its message offset plus MessageSize * 2
        /// after parsing and recomputes this value when writing.
        /// </summary>
        public ushort MessageSize;
        public byte ChannelID;
        public byte MessageType;
        public ushort SequenceNumber;
        public ushort JulianDate;
        public int MillisecondsSinceMidnight;
        /// <summary>
        /// MessageSegments and SegmentNumber identify one piece of a multi-segment message; the
        /// clutter map classes join the payloads of such pieces in the order the list gives them.
        /// </summary>
        public ushort MessageSegments;
        public ushort SegmentNumber;

        // all known message types
        //
        // message 0: spare; not defined
        // message 1: digital base reflectivity
        // message 2: digital base velocity
        // message 3: digital radial spectrum width
        // message 4: RDA status data
        // message 5: RDA volume coverage pattern
        // message 6: RDA control commands
        // message 7: volume scan RDA weather data
        public abstract void Write(BinaryWriterBE bw);
        // message 8: ??? (1991 and before)
        // message 9: ??? (1991 and before)
        // message 10: ??? (1991 and before)
        // message 11: ??? (1991 and before)
        // message 12: ??? (1991 and before)
        // message 13: clutter filter bypass map
        // message 14: digital wind shear - reference
        // message 15: clutter filter map
        // message 16: RDA build number
        // message 17: VCP status
        // message 18: RPG adaptation data
        // message 20: loopback test transmitter channel 1 (H)
        // message 21: loopback test transmitter channel 2 (V)
        // message 22: loopback test transmitter - combined
        // message 23: RDA status data
        // message 24: RDA performance maintenance data
        // message 25: RDA clutter filter map
        // message 26: end of data transmission
        // message 29: clutter filter bypass map
        // message 31: digital radar data
        // message 33: ?? LEVEL IIAa FINAL SCAN OF VCP
        // message 66: ?? RDA communications status
        // message 70: ?? File header
        // message 45-72: reserved
        //
        // all unknown messages are seekable
    }
}
