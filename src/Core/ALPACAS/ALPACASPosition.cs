using System.Collections.Generic;

namespace GURU.Core.ALPACAS
{
    /// <summary>
    /// One time-stamped, labelled position fix: a tracked asset from the server, or a point built
    /// by an importer for an overlay.
    /// </summary>
    public class ALPACASPosition
    {
        public long SequenceNumber;
        public long LabelIndex;
        public int Flags;
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public float Altitude;
        public uint Time;
        public uint Duration;
        public string Label { get; set; }
        public string ShortLabel;
        public float ThetaE { get; set; }
        public float ThetaV { get; set; }

        public ALPACASPosition(long sequenceNumber, long labelIndex, int flags, double latitude, double longitude, float altitude, uint time, uint duration)
        {
            SequenceNumber = sequenceNumber;
            LabelIndex = labelIndex;
            Flags = flags;
            Latitude = latitude;
            Longitude = longitude;
            Altitude = altitude;
            Time = time;
            Duration = duration;
        }
    }

    /// <summary>
    /// What a tracker hands its callback: the positions just received and the groups' styles.
    /// </summary>
    public class ALPACASPositionSet
    {
        public IEnumerable<ALPACASPosition> Positions;
        public IEnumerable<ALPACASGroupStyle> Styles;
    }

    /// <summary>
    /// Server-defined marker colours (fill and border, ARGB) and size of a tracking group.
    /// </summary>
    public class ALPACASGroupStyle
    {
        public long GroupID;
        public byte FG_A, FG_R, FG_G, FG_B;
        public byte BG_A, BG_R, BG_G, BG_B;
        public float MarkerSize;
    }

    public enum ALPACASShapeType
    {
        Ellipse,
        Triangle,
        VerticalRhombus,
        Rectangle,
        Pentagon,
        Hexagon,
        Star
    }
}
