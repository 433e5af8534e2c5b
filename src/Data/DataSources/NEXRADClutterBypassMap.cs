/*
 * Joins the BypassMapSegment arrays of a list of Message13 instances, in list order, into one
 * stream and parses it as a clutter bypass map. The map holds a generation date, minutes since
 * midnight and a segment count, then for each elevation segment a leading word followed by 360
 * radials of 32 16-bit words, stored as segment, radial and word lists.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GURU.Core.IO;

namespace GURU2.Data.DataSources
{
    public class NEXRADClutterBypassMap
    {
        public ushort BypassMapGenerationJulianDate;
        public ushort BypassMapGenerationMinutesSinceMidnight;
        public ushort ElevationSegments;
        public List<List<List<ushort>>> BypassMapData = new List<List<List<ushort>>>();
        public NEXRADClutterBypassMap(List<Message13> Messages)
        {
            // write all messages to a memory stream
            MemoryStream ms = new MemoryStream(Messages.Select(x => x.BypassMapSegment.Length).Sum());
            // The stream is sized to the exact total length of the segments, so the reads below
            // see only the joined payload.
            Messages.ForEach(x => ms.Write(x.BypassMapSegment, 0, x.BypassMapSegment.Length));
            ms.Position = 0;

            // read from the memory stream
            BinaryReader reader = new BinaryReaderBE(ms);
            BypassMapGenerationJulianDate = reader.ReadUInt16();
            BypassMapGenerationMinutesSinceMidnight = reader.ReadUInt16();
            ElevationSegments = reader.ReadUInt16();
            int utils = ElevationSegments;
            // Each elevation segment consumes 2 + 360 * 32 * 2 = 23,042 bytes of the joined
            // stream, so the payload length must cover ElevationSegments of them.
            for (int x = 0; x < utils; x++)
            {
                ushort utilities = reader.ReadUInt16();
                BypassMapData.Add(new List<List<ushort>>(360));
                // The radial count is fixed at 360 and is not read from the data.
                for (int a = 0; a < 360; a++)
                {
                    BypassMapData[x].Add(new List<ushort>(512));
                    for (int b = 0; b < 32; b++)
                    {
                        //it is definitely not 512 bytes per radial, i confirmed it through studying the NWS Document.
                        //However, there are 32 16-bit wordss per radial

                        BypassMapData[x][a].Add(reader.ReadUInt16());

                    }
                }
            }
        }
    }
}
