/*
 * Parses shapefile (.shp) geometry into an in-memory layer of Feature objects and can write it
 * back out. Each constructor reads the 100-byte header field by field, then calls ReadFeature once
 * per record. ReadFeature keeps the record's raw bytes, peeks its shape type and hands off to a
 * Read* method that reads through the shared reader br, then moves br to the next record whatever
 * that method consumed. The Feature subclasses expose points, part counts and [minX, minY, maxX,
 * maxY] bounds. Merge appends another layer's features and widens the layer bounds, and ToStream
 * writes the stored header and each feature's raw record bytes.
 */
using GURU.Core;
using GURU.Core.IO;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;

namespace GURU2.GIS
{
    /// <summary>
    /// One layer: the header values, the parsed features, and the drawing settings that the path
    /// constructor stores. br is live only inside a constructor, which closes it after the last
    /// record.
    /// </summary>
    public class Shapefile : IDisposable
    {
        public float Thickness = 1f;
        public static bool RandomColors = false;
        public static Color[] ColorOptions = new Color[] { Color.Red, Color.DodgerBlue, Color.ForestGreen, 
            Color.Orange, Color.Magenta, Color.Purple, Color.Goldenrod, Color.Honeydew, Color.DarkRed, Color.Blue, Color.DarkOrange, Color.DarkMagenta, Color.DarkGreen };

        /// <summary>
        /// Set from LargeScale and SmallScale by the path constructor; the Stream constructor
        /// leaves MaxScale at positive infinity and MinScale at zero.
        /// </summary>
        public double MaxScale = double.PositiveInfinity;
        private double FishnetSize = 1;
        /// <summary>
        /// Defaults to negative infinity; the path constructor copies inValue, whose default is the
        /// same, so a caller that omits it keeps this value.
        /// </summary>
        public double Value = double.NegativeInfinity;
        /// <summary>
        /// All of the features, like squares, lines, diagonals, points, multi-polygons...
        /// </summary>
        public List<Feature> Features = new List<Feature>();

        /// <summary>
        /// Header words kept as read. The format stores the file code, these five words and
        /// FileLength big-endian, and the version, shape type and ranges that follow little-endian.
        /// </summary>
        private int FileCode;
        private UInt32 Unused01;
        private UInt32 Unused02;
        private UInt32 Unused03;
        private UInt32 Unused04;
        private UInt32 Unused05;

        /// <summary>
        /// Total file size in 16-bit words, not bytes: a value of 64 means 128 bytes. The Stream
        /// constructor doubles it to find where the records end.
        /// </summary>
        private int FileLength;
        private int Version;
        public ShapeIdentifier ShapeType;

        /// <summary>
        /// Layer bounding box from the header; Merge widens it with each added feature's bounds.
        /// </summary>
        public double MinX;
        public double MinY;
        public double MaxX;
        public double MaxY;
        /// <summary>
        /// The Z and M ranges are read so that the reader lands on the first record at byte 100
        /// (seven ints, two ints, eight doubles).
        /// </summary>
        private double MinZ;
        private double MaxZ;

        private double MinM;
        private double MaxM;

        public float Border;
        public float DrawingDepth;

        public double MinScale;
        public double VBOMemoryUsage;

        /// <summary>
        /// Wraps IntPtr.Zero without owning it; Dispose(bool) disposes this handle, not br.
        /// </summary>
        private System.Runtime.InteropServices.SafeHandle handle = new Microsoft.Win32.SafeHandles.SafeFileHandle(IntPtr.Zero, false);
        public static void DisposeAll()
        {
        }
        /// <summary>
        /// Shared by ReadFeature and each Read* method; its position is the parse cursor, so every
        /// read must follow the order in which the record's fields appear.
        /// </summary>
        private GURU.Core.IO.DualBinaryReader br;

        /// <summary>
        /// Reads every record up to the end of the stream rather than up to the header's
        /// FileLength, then stores the drawing settings. RawHeader is not filled in here, unlike in
        /// the Stream constructor.
        /// </summary>
        public Shapefile(string path, MapType type, Color RenderColor, float LineThickness, float BorderThickness, float DrawDepth, double SmallScale, double LargeScale, double inValue = double.NegativeInfinity)
        {
            br = new DualBinaryReader(new FileStream(path, FileMode.Open, FileAccess.Read));
            FileCode = br.ReadInt32BE();
            Unused01 = br.ReadUInt32BE();
            Unused02 = br.ReadUInt32BE();
            Unused03 = br.ReadUInt32BE();
            Unused04 = br.ReadUInt32BE();
            Unused05 = br.ReadUInt32BE();
            FileLength = br.ReadInt32BE();
            Version = br.ReadInt32();
            ShapeType = (ShapeIdentifier)br.ReadInt32();
            MinX = br.ReadDouble();
            MinY = br.ReadDouble();
            MaxX = br.ReadDouble();
            MaxY = br.ReadDouble();
            MinZ = br.ReadDouble();
            MaxZ = br.ReadDouble();
            MinM = br.ReadDouble();
            MaxM = br.ReadDouble();
            // Each pass reads one record; ReadFeature leaves the position at the next record's
            // start, so the loop ends once the last record's content has been passed.
            while (br.BaseStream.Position < br.BaseStream.Length)
            {
                Feature f = ReadFeature();
                Features.Add(f);
            }
            br.Close();
            br.Dispose();
            DrawColor = RenderColor;
            Type = type;
            Thickness = LineThickness;
            Border = BorderThickness;
            DrawingDepth = DrawDepth;
            MinScale = SmallScale;
            MaxScale = LargeScale;
            GC.Collect();
            Value = inValue;
        }
        /// <summary>
        /// Buffers the whole input into memory and closes s, so the reader can seek backwards in
        /// ReadFeature and re-read the header.
        /// </summary>
        public Shapefile(Stream s)
        {
            MemoryStream ms = new MemoryStream();
            s.CopyTo(ms);
            s.Close();
            ms.Position = 0;
            br = new DualBinaryReader(ms);
            // The 100 header bytes are kept verbatim for ToStream, then the position returns to 0
            // so the same bytes can be parsed field by field.
            RawHeader = br.ReadBytes(100);
            br.BaseStream.Position = 0;
            FileCode = br.ReadInt32BE();
            Unused01 = br.ReadUInt32BE();
            Unused02 = br.ReadUInt32BE();
            Unused03 = br.ReadUInt32BE();
            Unused04 = br.ReadUInt32BE();
            Unused05 = br.ReadUInt32BE();
            FileLength = br.ReadInt32BE();
            Version = br.ReadInt32();
            ShapeType = (ShapeIdentifier)br.ReadInt32();
            MinX = br.ReadDouble();
            MinY = br.ReadDouble();
            MaxX = br.ReadDouble();
            MaxY = br.ReadDouble();
            MinZ = br.ReadDouble();
            MaxZ = br.ReadDouble();
            MinM = br.ReadDouble();
            MaxM = br.ReadDouble();
            // Records end at FileLength*2 bytes, capped at the real stream length. For example,
            // FileLength 64 in a 200-byte stream stops at byte 128, and FileLength 200 in the same
            // stream stops at 200.
            int FinalPosition = (int)(Math.Min(br.BaseStream.Length, FileLength*2));
            while (br.BaseStream.Position < FinalPosition)
            {
                Feature f = ReadFeature();
                Features.Add(f);
            }
            br.Close();
            br.Dispose();
            GC.Collect();
        }
        public void Merge(Shapefile other)
        {
            // Record numbering continues from this layer's last feature, so Features must not be
            // empty. The features of other are added by reference, so their renumbering is also
            // seen through other. A NullShape has no bounds, so it leaves the layer's bounds as
            // they are.
            int RecordNumber = Features.Last().GetRecordNumber() + 1;
            foreach (var f in other.Features)
            {
                f.SetRecordNumber(RecordNumber++);
                Features.Add(f);
                var bb = f.GetBounds();
                if (bb == null)
                    continue;
                // Each box is [minX, minY, maxX, maxY], so entries 0 and 1 can lower the minimums
                // and entries 2 and 3 can raise the maximums.
                MinX = bb[0] < MinX ? bb[0] : MinX;
                MinY = bb[1] < MinY ? bb[1] : MinY;
                MaxX = bb[2] > MaxX ? bb[2] : MaxX;
                MaxY = bb[3] > MaxY ? bb[3] : MaxY;
            }
        }

        /// <summary>
        /// Rebuilds a .shp image from the stored header followed by every feature's RawData in list
        /// order. Records keep the record numbers inside their raw bytes, since SetRecordNumber
        /// only changes the object's field. The header's bounds and shape type also stay as read;
        /// only the length word is rewritten.
        /// </summary>
        public MemoryStream ToStream()
        {
            MemoryStream ms = new MemoryStream();
            DualBinaryWriter bw = new DualBinaryWriter(ms);
            bw.Write(RawHeader);
            Features.ForEach(x => bw.Write(x.RawData));
            // File length in 16-bit words: a 100-byte header plus one 28-byte point record gives
            // 128 bytes, so 64 is written.
            int FullLength = (int)(ms.Position / 2);
            // Offset 24 is the header's big-endian file length field, after the file code and the
            // five unused words.
            ms.Position = 24;
            bw.WriteInt32BE(FullLength);
            // Returned rewound so the caller reads from the first header byte.
            ms.Position = 0;
            return ms;
        }
        /// <summary>
        /// Reads the next record of a shapefile into a feature.
        /// </summary>
        /// <returns>The feature read from the record</returns>
        private Feature ReadFeature()
        {
            int RecordNumber = br.ReadInt32BE();
            // Doubled to bytes: a point record stores 10 here, its 20 bytes being the shape type
            // and two doubles.
            int ContentLength = br.ReadInt32BE() * 2;
            if (ContentLength < 0)
                throw new InvalidDataException("Shape record has an invalid content length.");
            long pos = br.BaseStream.Position;
            // Steps back over the 8-byte record header so that RawData holds header and content
            // together, for example 28 bytes for a point.
            br.BaseStream.Position -= 8;
            // Capped to what the stream still holds, so a truncated last record gives a shorter
            // RawData instead of a read past the end.
            int RawDataLen = (int)Math.Min((long)ContentLength + 8, br.BaseStream.Length - pos + 8);
            byte[] RawData = br.ReadBytes(RawDataLen);
            br.BaseStream.Position = pos;
            // Peeks the shape type, then steps back 4 bytes because each Read* method skips the
            // type with its own ReadInt32.
            ShapeIdentifier Shape = (ShapeIdentifier)br.ReadInt32();
            br.BaseStream.Position -= 4;
            // The next record starts after this one's content, whatever the Read* method took,
            // so a null or unsupported shape and the M data of a PolylineZ record are skipped.
            try
            {
                switch (Shape)
                {
                    case ShapeIdentifier.NullShape:
                        // Null and unrecognised shapes keep only their raw bytes and get no record
                        // number.
                        return new NullShape() { RawData = RawData };
                    case ShapeIdentifier.Point:
                        return ReadPoint(RecordNumber, RawData);
                    case ShapeIdentifier.Polygon:
                        return ReadPolygon(RecordNumber, RawData);
                    case ShapeIdentifier.PolygonZ:
                        return ReadPolygonZ(RecordNumber, RawData);
                    case ShapeIdentifier.Polyline:
                        return ReadPolyline(RecordNumber, RawData);
                    case ShapeIdentifier.PolylineZ:
                        return ReadPolylineZ(RecordNumber, RawData);
                    default:
                        return new NullShape() { RawData = RawData };
                }
            }
            finally
            {
                br.BaseStream.Position = pos + ContentLength;
            }
        }
        /// <summary>
        /// Point content is the shape type followed by X and Y doubles; the first 4-byte read
        /// discards the type.
        /// </summary>
        private SPoint ReadPoint(int RecordNumber, byte[] RawData)
        {
            var ret = new SPoint();
            ret.SetRecordNumber(RecordNumber);
            ret.RawData = RawData;
            br.ReadInt32();
            ret.X = br.ReadDouble();
            ret.Y = br.ReadDouble();
            return ret;
        }
        /// <summary>
        /// The record's stored bounds are kept as read; unlike ReadPolyline, this method does not
        /// widen the box from the vertices.
        /// </summary>
        private Polygon ReadPolygon(int RecordNumber, byte[] RawData)
        {
            var ret = new Polygon();
            ret.RawData = RawData;
            br.ReadInt32();
            ret.SetRecordNumber(RecordNumber);
            ret.MinX = br.ReadDouble();
            ret.MinY = br.ReadDouble();
            ret.MaxX = br.ReadDouble();
            ret.MaxY = br.ReadDouble();
            ret.NumParts = br.ReadInt32();
            ret.NumPoints = br.ReadInt32();
            // Checked before either list is filled, so a corrupt count throws instead of driving
            // the loops past the data.
            CheckCounts(ret.NumParts, ret.NumPoints);
            ret.Points = new List<SPoint>();
            ret.PartIndices = new List<int>();
            for (int i = 0; i < ret.NumParts; i++)
            {
                // Part indices come first, one per part, each being the offset of that part's
                // first vertex in Points.
                ret.PartIndices.Add(ReadPartIndex(ret.NumPoints));
            }
            // Points follow as X,Y double pairs; all parts share one flat list.
            for (int i = 0; i < ret.NumPoints; i++)
            {
                SPoint p = new SPoint();
                p.X = br.ReadDouble();
                p.Y = br.ReadDouble();
                ret.Points.Add(p);
            }
            return ret;
        }
        /// <summary>
        /// Same record layout as a polygon.
        /// </summary>
        private Polyline ReadPolyline(int RecordNumber, byte[] RawData)
        {
            var ret = new Polyline();
            ret.RawData = RawData;
            br.ReadInt32();
            ret.SetRecordNumber(RecordNumber);
            ret.MinX = br.ReadDouble();
            ret.MinY = br.ReadDouble();
            ret.MaxX = br.ReadDouble();
            ret.MaxY = br.ReadDouble();
            ret.NumParts = br.ReadInt32();
            ret.NumPoints = br.ReadInt32();
            CheckCounts(ret.NumParts, ret.NumPoints);
            ret.Points = new List<SPoint>();
            ret.PartIndices = new List<int>();
            for (int i = 0; i < ret.NumParts; i++)
            {
                ret.PartIndices.Add(ReadPartIndex(ret.NumPoints));
            }
            for (int i = 0; i < ret.NumPoints; i++)
            {
                SPoint p = new SPoint();
                p.X = br.ReadDouble();
                p.Y = br.ReadDouble();
                ret.Points.Add(p);
                // Each vertex widens the stored box, so the bounds cover every point even when the
                // record's own box is smaller.
                if (p.X < ret.MinX) ret.MinX = p.X;
                if (p.X > ret.MaxX) ret.MaxX = p.X;
                if (p.Y < ret.MinY) ret.MinY = p.Y;
                if (p.Y > ret.MaxY) ret.MaxY = p.Y;
            }
            return ret;
        }
        /// <summary>
        /// After the X,Y points come the Z range and one Z per point, then the M range and one M
        /// per point, read here in that order.
        /// </summary>
        private PolygonZ ReadPolygonZ(int RecordNumber, byte[] RawData)
        {
            var ret = new PolygonZ();
            ret.RawData = RawData;
            br.ReadInt32();
            ret.SetRecordNumber(RecordNumber);
            ret.MinX = br.ReadDouble();
            ret.MinY = br.ReadDouble();
            ret.MaxX = br.ReadDouble();
            ret.MaxY = br.ReadDouble();
            ret.NumParts = br.ReadInt32();
            ret.NumPoints = br.ReadInt32();
            CheckCounts(ret.NumParts, ret.NumPoints);
            ret.Points = new List<SPoint>();
            ret.PartIndices = new List<int>();
            for (int i = 0; i < ret.NumParts; i++)
            {
                ret.PartIndices.Add(ReadPartIndex(ret.NumPoints));
            }
            for (int i = 0; i < ret.NumPoints; i++)
            {
                // Created as SPointZ so that the Z and M passes can cast each entry back, even
                // though Points is typed as a list of SPoint.
                SPointZ p = new SPointZ();
                p.X = br.ReadDouble();
                p.Y = br.ReadDouble();
                ret.Points.Add(p);
                
            }
            ret.MinZ = br.ReadDouble();
            ret.MaxZ = br.ReadDouble();
            for (int i = 0; i < ret.NumPoints; i++)
            {
                (ret.Points[i] as SPointZ).Z = br.ReadDouble();
                
            }
            ret.MinM = br.ReadDouble();
            ret.MaxM = br.ReadDouble();
            for (int i = 0; i < ret.NumPoints; i++)
            {
                (ret.Points[i] as SPointZ).M = br.ReadDouble();

            }
            return ret;
        }
        private PolylineZ ReadPolylineZ(int RecordNumber, byte[] RawData)
        {
            // Reads the same fields as a polyline into SPointZ vertices, then their Z values.
            var ret = new PolylineZ();
            ret.RawData = RawData;
            br.ReadInt32();
            ret.SetRecordNumber(RecordNumber);
            ret.MinX = br.ReadDouble();
            ret.MinY = br.ReadDouble();
            ret.MaxX = br.ReadDouble();
            ret.MaxY = br.ReadDouble();
            ret.NumParts = br.ReadInt32();
            ret.NumPoints = br.ReadInt32();
            CheckCounts(ret.NumParts, ret.NumPoints);
            ret.Points = new List<SPoint>();
            ret.PartIndices = new List<int>();
            for (int i = 0; i < ret.NumParts; i++)
            {
                ret.PartIndices.Add(ReadPartIndex(ret.NumPoints));
            }
            for (int i = 0; i < ret.NumPoints; i++)
            {
                SPointZ p = new SPointZ();
                p.X = br.ReadDouble();
                p.Y = br.ReadDouble();
                ret.Points.Add(p);

            }
            // Only Z is read here. ReadFeature moves past the M range and values of a PolylineZ
            // record.
            ret.MinZ = br.ReadDouble();
            ret.MaxZ = br.ReadDouble();
            for (int i = 0; i < ret.NumPoints; i++)
            {
                (ret.Points[i] as SPointZ).Z = br.ReadDouble();

            }
            return ret;
        }

        /// <summary>
        /// Each part index takes 4 bytes and each X,Y point 16, so 2 parts and 5 points need 88
        /// bytes. The check is made against the rest of the stream, not the record, and does not
        /// count Z or M data.
        /// </summary>
        private void CheckCounts(int numParts, int numPoints)
        {
            long remaining = br.BaseStream.Length - br.BaseStream.Position;
            if (numParts < 0 || numPoints < 0 || (long)numParts * 4 + (long)numPoints * 16 > remaining)
                throw new InvalidDataException("Shape record part or point count exceeds the available data.");
        }
        /// <summary>
        /// numPoints itself is accepted, so an index may point just past the last vertex.
        /// </summary>
        private int ReadPartIndex(int numPoints)
        {
            int index = br.ReadInt32();
            if (index < 0 || index > numPoints)
                throw new InvalidDataException("Shape record part index is out of range.");
            return index;
        }

        public System.Drawing.Color DrawColor;
        public byte[] RawHeader;
        public MapType Type;
        /// <summary>
        /// Shows the header's file code and the layer's shape type.
        /// </summary>
        public override string ToString()
        {
            return FileCode.ToString() + " " + ShapeType.ToString();
        }
        #region Disposal stuff
        private bool disposed;
        /// <summary>
        /// Disposes only handle; br has already been closed by the constructor that opened it.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// The disposed flag makes repeat calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    handle.Dispose();
                }
            }
            disposed = true;
        }
        ~Shapefile()
        {
        }
        #endregion
    }
    /// <summary>
    /// Base for one record. RawData holds the record's header and content bytes as read, and it is
    /// what ToStream writes. Bounds arrays are ordered minX, minY, maxX, maxY.
    /// </summary>
    public abstract class Feature
    {
        public byte[] RawData;
        public abstract void SetRecordNumber(int RecordNumber);
        public abstract int GetRecordNumber();
        public abstract SPoint[] GetPoints();
        public abstract int GetPartCount();
        public abstract int GetVertexCount();
        public abstract ShapeIdentifier GetShapeType();
        /// <summary>
        /// GetBounds gives one box for the whole feature and GetAllBounds gives one per part;
        /// SplitDateline returns either the feature itself or pieces of it.
        /// </summary>
        public abstract double[] GetBounds();
        public abstract List<double[]> GetAllBounds();
        public abstract Feature[] SplitDateline();

    }
    /// <summary>
    /// Has no geometry: bounds and points are null and counts are zero. Its record number always
    /// reads as 0, so a Merge onto a layer ending in a NullShape numbers the new features from 1.
    /// </summary>
    public class NullShape : Feature
    {
        public override int GetRecordNumber()
        {
            return 0;
        }
        public override void SetRecordNumber(int RecordNumber)
        {
        }
        public override ShapeIdentifier GetShapeType()
        {
            return ShapeIdentifier.NullShape;
        }
        public override double[] GetBounds()
        {
            return null;
        }
        public override List<double[]> GetAllBounds()
        {
            return null;
        }
        public override int GetPartCount()
        {
            return 0;
        }
        public override int GetVertexCount()
        {
            return 0;
        }
        public override Feature[] SplitDateline()
        {
            return new Feature[] { this };
        }
        public override SPoint[] GetPoints()
        {
            return null;
        }
    }
    /// <summary>
    /// A point record, also used as a vertex inside the multi-part shapes, where its RecordNumber
    /// stays 0 because the readers never set it.
    /// </summary>
    public class SPoint : Feature
    {

        public double X;
        public double Y;
        public int RecordNumber;
        public SPoint() { }
        public override int GetRecordNumber()
        {
            return RecordNumber;
        }
        public override void SetRecordNumber(int RecordNumber)
        {
            this.RecordNumber = RecordNumber;
        }
        public override ShapeIdentifier GetShapeType()
        {
            return ShapeIdentifier.Point;
        }
        public override double[] GetBounds()
        {
            // A point's box has zero size, with X,Y as both corners.
            return new double[] { X, Y, X, Y };
        }
        public override List<double[]> GetAllBounds()
        {
            var bb = GetBounds();
            return new List<double[]>() { bb };
        }
        public override int GetPartCount()
        {
            return 1;
        }
        public override int GetVertexCount()
        {
            return 1;
        }
        public override Feature[] SplitDateline()
        {
            return new Feature[] { this };
        }
        public override SPoint[] GetPoints()
        {
            // Returns the point itself, not a copy.
            return new SPoint[] { this };
        }
    }
    /// <summary>
    /// Adds Z and M to a point; it reports itself as a Point, and its bounds ignore Z.
    /// </summary>
    public class SPointZ : SPoint
    {
        public double Z;
        public double M;
        public SPointZ() : base()
        {
        }
        public override int GetRecordNumber()
        {
            return RecordNumber;
        }
        public override void SetRecordNumber(int RecordNumber)
        {
            this.RecordNumber = RecordNumber;
        }
        public override ShapeIdentifier GetShapeType()
        {
            return ShapeIdentifier.Point;
        }
        public override double[] GetBounds()
        {
            return new double[] { X, Y, X, Y };
        }
        public override List<double[]> GetAllBounds()
        {
            var bb = GetBounds();
            return new List<double[]>() { bb };
        }
        public override int GetPartCount()
        {
            return 1;
        }
        public override int GetVertexCount()
        {
            return 1;
        }
        public override Feature[] SplitDateline()
        {
            return base.SplitDateline();
        }
    }
    /// <summary>
    /// Vertices of all parts sit in Points. PartIndices[i] is where part i begins, and part i runs
    /// up to the next index or to the end of the list.
    /// </summary>
    public class Polyline : Feature
    {
        public double MinX;
        public double MinY;
        public double MaxX;
        public double MaxY;
        public int NumParts;
        public int NumPoints;
        public List<SPoint> Points;
        public List<int> PartIndices;
        public int RecordNumber;
        public Polyline()
        {
        }
        /// <summary>
        /// Builds a piece for SplitDateline. The bounds come from the points; with an empty list
        /// Min throws, the catch swallows it, and the bounds stay 0.
        /// </summary>
        protected Polyline(int RecordNumber, List<SPoint> Points, List<int> PartIndices)
        {
            this.RecordNumber = RecordNumber;
            this.Points = Points;
            this.PartIndices = PartIndices;
            try
            {
                MinX = Points.Select(x => x.X).Min();
                MinY = Points.Select(x => x.Y).Min();
                MaxX = Points.Select(x => x.X).Max();
                MaxY = Points.Select(x => x.Y).Max();
            }
            catch { }
            // Counts follow the lists rather than any stored value.
            NumParts = PartIndices.Count;
            NumPoints = Points.Count;
        }
        public override int GetRecordNumber()
        {
            return RecordNumber;
        }
        public override void SetRecordNumber(int RecordNumber)
        {
            this.RecordNumber = RecordNumber;
        }
        public override ShapeIdentifier GetShapeType()
        {
            return ShapeIdentifier.Polyline;
        }
        public override double[] GetBounds()
        {
            return new double[] { MinX, MinY, MaxX, MaxY };
        }
        /// <summary>
        /// With one part the result is the whole-feature box. Otherwise the points are bucketed by
        /// part and a box is computed for each bucket.
        /// </summary>
        public override List<double[]> GetAllBounds()
        {
            var bb = GetBounds();
            var ret = new List<double[]>();
            if (PartIndices.Count == 1)
            {
                ret.Add(GetBounds());
            }
            else
            {
                // Split
                var arrays = new List<List<SPoint>>();
                foreach (var v in this.PartIndices)
                {
                    arrays.Add(new List<SPoint>());
                }
                int at = 0;
                var end = PartIndices[at];
                for (int i = 0; i < Points.Count; i++)
                {
                    // at moves on when i reaches the next part's start: with PartIndices [0,3] and
                    // 5 points, points 0-2 fill part 0 and points 3-4 fill part 1. A part with no
                    // points leaves an empty bucket, and Min then throws.
                    if (PartIndices.Count > at + 1 && PartIndices[at + 1] == i)
                    {
                        at++;
                        end = PartIndices[at];
                    }
                    arrays[at].Add(Points[i]);
                }
                foreach (var a in arrays)
                {
                    ret.Add(new double[] { a.Select(x => x.X).Min(), a.Select(x => x.Y).Min(), a.Select(x => x.X).Max(), a.Select(x => x.Y).Max() });
                }
            }
            return ret;
        }
        public override int GetPartCount()
        {
            return NumParts;
        }
        public override int GetVertexCount()
        {
            return Points.Count;
        }
        /// <summary>
        /// The feature is divided only when its X span exceeds 300. Each part goes whole to one
        /// side by the sign of its first vertex's X, so no part is cut. Both pieces are Polyline
        /// objects with this RecordNumber and no RawData, even when called on a Polygon. If every
        /// part lies on one side, the other piece is empty.
        /// </summary>
        public override Feature[] SplitDateline()
        {
            if (MaxX - MinX > 300)
            {
                var WSide = new List<List<SPoint>>(NumParts);
                var ESide = new List<List<SPoint>>(NumParts);
                // Split each individual part
                for (var partIdx = 0; partIdx < NumParts; partIdx++)
                {
                    var start = PartIndices[partIdx];
                    int end;
                    if (partIdx == NumParts - 1) end = NumPoints;
                    else end = PartIndices[partIdx + 1];
                    var tmp = new List<SPoint>(end - start);
                    // Every vertex of the part is copied. A part with no points leaves tmp empty,
                    // and tmp[0] then throws.
                    for (int j = start; j < end; j++)
                    {
                        tmp.Add(Points[j]);
                    }
                    // X below 0 goes west, and 0 or above goes east. For example, a part starting
                    // at -179.5 joins WSide, while one starting at 179.5 joins ESide.
                    if (tmp[0].X < 0) WSide.Add(tmp);
                    else ESide.Add(tmp);
                }

                // Combine western sides

                // Prepare
                int WIdx = 0;
                int WNumPoints = WSide.Select(x => x.Count).Sum();
                var WPoints = new List<SPoint>(WNumPoints);
                var WIndices = new List<int>(WSide.Count);

                // Merge points
                WSide.ForEach(x => x.ForEach(y => WPoints.Add(y)));

                // Determine Part Indexes
                WSide.ForEach(x => {
                    // Each part's start is the running total of the earlier part sizes: western
                    // parts of 4 and 3 points give WIndices [0,4] over 7 points.
                    WIndices.Add(WIdx);
                    WIdx += x.Count;
                });

                // Combine eastern sides

                // Prepare
                int EIdx = 0;
                int ENumPoints = ESide.Select(x => x.Count).Sum();
                var EPoints = new List<SPoint>(ENumPoints);
                var EIndices = new List<int>(ESide.Count);

                // Merge points
                ESide.ForEach(x => x.ForEach(y => EPoints.Add(y)));

                // Determine Part Indexes
                ESide.ForEach(x => {
                    EIndices.Add(EIdx);
                    EIdx += x.Count;
                });

                // Done
                return new Feature[] { new Polyline(RecordNumber, WPoints, WIndices), new Polyline(RecordNumber, EPoints, EIndices) };
            }
            else
            {
                // Narrower features are returned as they are.
                return new Feature[] { this };
            }
        }
        public override SPoint[] GetPoints()
        {
            return Points.ToArray();
        }
    }
    /// <summary>
    /// Same storage as Polyline; it differs in its shape type and in how the per-part boxes are
    /// computed.
    /// </summary>
    public class Polygon : Polyline
    {
        /// <summary>
        /// Creates a new instance of a polygon.
        /// </summary>
        public Polygon()
        {
        }
        public override int GetRecordNumber()
        {
            return RecordNumber;
        }
        public override void SetRecordNumber(int RecordNumber)
        {
            this.RecordNumber = RecordNumber;
        }
        public override ShapeIdentifier GetShapeType()
        {
            return ShapeIdentifier.Polygon;
        }
        public override double[] GetBounds()
        {
            return new double[] { MinX, MinY, MaxX, MaxY };
        }
        /// <summary>
        /// A single pass keeps a running box per part, pushed when the next part starts and again
        /// after the loop. With PartIndices [0,3] over 5 points, the box of points 0-2 is pushed at
        /// i=3 and the box of 3-4 at the end. An empty part yields an infinite box rather than an
        /// exception. The loop is bounded by NumPoints, not Points.Count.
        /// </summary>
        public override List<double[]> GetAllBounds()
        {
            var bb = GetBounds();
            var ret = new List<double[]>();
            if (PartIndices.Count == 1)
            {
                ret.Add(GetBounds());
            }
            else
            {
                // Split
                double tMinX = double.PositiveInfinity;
                double tMaxX = double.NegativeInfinity;
                double tMinY = double.PositiveInfinity;
                double tMaxY = double.NegativeInfinity;
                int at = 0;
                var end = PartIndices[at];
                for (int i = 0; i < NumPoints; i++)
                {
                    var Point = Points[i];
                    if (PartIndices.Count > at + 1 && PartIndices[at + 1] == i)
                    {
                        at++;
                        end = PartIndices[at];
                        ret.Add(new double[] { tMinX, tMinY, tMaxX, tMaxY });
                        tMinX = double.PositiveInfinity;
                        tMaxX = double.NegativeInfinity;
                        tMinY = double.PositiveInfinity;
                        tMaxY = double.NegativeInfinity;
                    }
                    if (Point.X < tMinX) tMinX = Point.X;
                    if (Point.X > tMaxX) tMaxX = Point.X;
                    if (Point.Y < tMinY) tMinY = Point.Y;
                    if (Point.Y > tMaxY) tMaxY = Point.Y;
                }
                ret.Add(new double[] { tMinX, tMinY, tMaxX, tMaxY });
            }
            return ret;
        }
        public override int GetPartCount()
        {
            return NumParts;
        }
        public override int GetVertexCount()
        {
            return Points.Count;
        }
        public override Feature[] SplitDateline()
        {
            return base.SplitDateline();
        }
        public override SPoint[] GetPoints()
        {
            return Points.ToArray();
        }
    }
    /// <summary>
    /// Adds Z and M ranges. Its points are the SPointZ objects filled in by ReadPolygonZ, and it
    /// reports ShapeIdentifier.Polygon, like its base.
    /// </summary>
    public class PolygonZ : Polygon
    {
        public double MinZ;
        public double MaxZ;
        public double MinM;
        public double MaxM;
        public PolygonZ() : base()
        {
        }
        public override int GetRecordNumber()
        {
            return RecordNumber;
        }
        public override void SetRecordNumber(int RecordNumber)
        {
            this.RecordNumber = RecordNumber;
        }
        public override ShapeIdentifier GetShapeType()
        {
            return ShapeIdentifier.Polygon;
        }
        public override double[] GetBounds()
        {
            return new double[] { MinX, MinY, MaxX, MaxY };
        }
        public override List<double[]> GetAllBounds()
        {
            var bb = GetBounds();
            var ret = new List<double[]>();
            if (PartIndices.Count == 1)
            {
                ret.Add(GetBounds());
            }
            else
            {
                // Split
                double tMinX = double.PositiveInfinity;
                double tMaxX = double.NegativeInfinity;
                double tMinY = double.PositiveInfinity;
                double tMaxY = double.NegativeInfinity;
                int at = 0;
                var end = PartIndices[at];
                for (int i = 0; i < NumPoints; i++)
                {
                    // The cast gives null for a point that is not an SPointZ, and Point.X then
                    // throws, so Points must hold only SPointZ.
                    var Point = (Points[i] as SPointZ);
                    if (PartIndices.Count > at + 1 && PartIndices[at + 1] == i)
                    {
                        at++;
                        end = PartIndices[at];
                        ret.Add(new double[] { tMinX, tMinY, tMaxX, tMaxY });
                        tMinX = double.PositiveInfinity;
                        tMaxX = double.NegativeInfinity;
                        tMinY = double.PositiveInfinity;
                        tMaxY = double.NegativeInfinity;
                    }
                    if (Point.X < tMinX) tMinX = Point.X;
                    if (Point.X > tMaxX) tMaxX = Point.X;
                    if (Point.Y < tMinY) tMinY = Point.Y;
                    if (Point.Y > tMaxY) tMaxY = Point.Y;
                }
                ret.Add(new double[] { tMinX, tMinY, tMaxX, tMaxY });
            }
            return ret;
        }
        public override int GetPartCount()
        {
            return NumParts;
        }
        public override int GetVertexCount()
        {
            return Points.Count;
        }
    }
}
