/*
 * Joins the MapSegment arrays of a list of Message15 instances, in list order, into one stream and
 * parses it as a clutter map. The map holds a generation date, minutes since midnight and a
 * segment count, then for each elevation segment 360 radials. Each radial is a count word followed
 * by that many pairs of 16-bit values, stored as segment, radial and pair lists.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GURU.Core.IO;

namespace GURU2.Data.DataSources
{
    public class NEXRADClutterMap
    {
        public ushort MapGenerationJulianDate;
        public ushort MapGenerationMinutesSinceMidnight;
        public ushort ElevationSegments;
        public List<List<List<ushort[]>>> MapData = new List<List<List<ushort[]>>>();

        public NEXRADClutterMap(List<Message15> Messages)
        {
            // write all messages to a memory stream
            MemoryStream ms = new MemoryStream(Messages.Select(x => x.MapSegment.Length).Sum());
            // The buffer's capacity is the exact total length of the segments, and the position is
            // reset to 0 so that reading starts at the first segment's first byte.
            Messages.ForEach(x => ms.Write(x.MapSegment, 0, x.MapSegment.Length));
            ms.Position = 0;

            // read from the memory stream
            BinaryReader reader = new BinaryReaderBE(ms);
            MapGenerationJulianDate = reader.ReadUInt16();
            MapGenerationMinutesSinceMidnight = reader.ReadUInt16();
            ElevationSegments = reader.ReadUInt16();
            for (int x = 0; x < ElevationSegments; x++)
            {
                MapData.Add(new List<List<ushort[]>>());
                for (int a = 0; a < 360; a++)
                {
                    MapData[x].Add(new List<ushort[]>());
                    // Radials vary in length: a count of 0 leaves the radial's list empty, while a
                    // count of 3 consumes 2 + 3 * 4 = 14 bytes.
                    ushort count = reader.ReadUInt16();
                    for (int b = 0; b < count; b++)
                    {
                        // Each pair is kept as a two-element array in the order read.
                        ushort[] temp = new ushort[2];
                        temp[0] = reader.ReadUInt16();
                        temp[1] = reader.ReadUInt16();
                        MapData[x][a].Add(temp);
                    }
                }
            }
        }
    }
}
