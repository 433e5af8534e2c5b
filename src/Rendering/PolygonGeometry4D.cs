/*
 * Packs time-stamped polygon descriptions into immutable GPU vertex buffers that hold one vertex
 * per polygon. PolygonDefinition factories describe a shape by its centre, size, starting angle,
 * step angle, step count and two radius factors. PolygonGeometry writes a list of definitions at
 * 64 bytes each. PolygonGeometry4D writes PolygonInstance4D items at 72 bytes, adding an ID and
 * flags, and records the time span they cover. PolygonTrackBuilder turns track fixes into such
 * instances, each one alive until its track's next fix, with optional border polygons placed
 * before the fills.
 */
using SlimDX.Direct3D11;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace GURU2.Rendering
{
    public class PolygonGeometry4D : IDisposable
    {
        /// <summary>
        /// Must equal the bytes the constructor writes per item: seventeen 4-byte values plus the
        /// ID. Changing the write order or count means changing this and the input layout that
        /// reads the buffer.
        /// </summary>
        public const int Stride = 72;

        /// <summary>Highest step count a time-resolved polygon may have; ellipses stay on PolygonGeometry.</summary>
        public const int MaxSteps = 36;

        public SlimDX.Direct3D11.Buffer VertexBuffer;
        public int VertexSize = Stride;
        public int VertexCount;

        /// <summary>
        /// The earliest UnixTime over all items. It starts at uint.MaxValue so that the first item
        /// always lowers it.
        /// </summary>
        public uint FirstTime;
        /// <summary>
        /// The latest UnixTime + Duration over all items, starting from 0.
        /// </summary>
        public uint LastEnd;

        public PolygonGeometry4D(IList<PolygonInstance4D> items)
        {
            // An empty list is rejected here, so no zero-byte buffer is ever requested.
            if (items == null || items.Count == 0)
                throw new ArgumentException("PolygonGeometry4D needs at least one polygon.");

            VertexCount = items.Count;
            FirstTime = uint.MaxValue;

            // The stream is sized to exactly VertexCount × Stride bytes and is disposed once the
            // buffer holds a copy.
            using (SlimDX.DataStream DS = new SlimDX.DataStream(VertexCount * Stride, true, true))
            {
                foreach (var it in items)
                {
                    var d = it.Shape;
                    // The check runs before the item's bytes are written, so a throw leaves no
                    // buffer created. A 30-step triacontagon passes, while GenerateEllipse's 360
                    // steps fail.
                    if (d.nSteps > MaxSteps)
                        throw new ArgumentException("PolygonGeometry4D supports at most " + MaxSteps + " steps (got " + d.nSteps + "). Use PolygonGeometry for ellipses.");

                    // Longitude and latitude are scaled by different constants and truncated to
                    // int, the same encoding PolygonGeometry writes.
                    DS.Write((int)(d.Longitude * 11930464.711111112));
                    DS.Write((int)(d.Latitude * 23860929.422222223));
                    DS.Write((float)d.Width);
                    DS.Write((float)d.Height);
                    DS.Write((float)d.R0);
                    DS.Write((float)d.R1);
                    DS.Write((float)d.InitialAngle);
                    DS.Write(d.nSteps);
                    DS.Write((float)d.StepSize);
                    DS.Write((float)d.Rotate);
                    DS.Write(d.UnixTime);
                    DS.Write(d.Duration);
                    DS.Write((float)(d.Color.R / 255.0));
                    DS.Write((float)(d.Color.G / 255.0));
                    DS.Write((float)(d.Color.B / 255.0));
                    DS.Write((float)(d.Color.A / 255.0));
                    // The ID and flags follow the color, and the flags are written as their uint
                    // value.
                    DS.Write(it.ID);
                    DS.Write((uint)it.Flags);

                    if (d.UnixTime < FirstTime) FirstTime = d.UnixTime;
                    if (d.UnixTime + d.Duration > LastEnd) LastEnd = d.UnixTime + d.Duration;
                }

                // Rewinds the stream, because the writes left its position at the end and the
                // buffer copies from the current position.
                DS.Position = 0;
                VertexBuffer = new SlimDX.Direct3D11.Buffer(Renderer.device, DS, new BufferDescription()
                {
                    BindFlags = BindFlags.VertexBuffer,
                    Usage = ResourceUsage.Default,
                    CpuAccessFlags = CpuAccessFlags.None,
                    OptionFlags = ResourceOptionFlags.None,
                    SizeInBytes = VertexCount * Stride,
                    StructureByteStride = Stride,
                });
            }
        }

        bool disposed = false;

        /// <summary>
        /// Repeated calls do nothing. VertexBuffer still references the disposed buffer afterwards.
        /// </summary>
        public void Dispose()
        {
            if (!disposed)
            {
                disposed = true;
                if (VertexBuffer != null)
                    VertexBuffer.Dispose();
                GC.SuppressFinalize(this);
            }
        }
    }

    /// <summary>One position fix of a track — the input of <see cref="PolygonTrackBuilder"/>.</summary>
    public struct TrackFix
    {
        /// <summary>Unique per track.</summary>
        public long TrackKey;
        /// <summary>Unix time of the fix in seconds.</summary>
        public uint Time;
        /// <summary>Index of the fix along its track (stable tie-breaker).</summary>
        public long Sequence;
        public double Latitude;
        public double Longitude;

        public TrackFix(long TrackKey, uint Time, long Sequence, double Latitude, double Longitude)
        {
            this.TrackKey = TrackKey;
            this.Time = Time;
            this.Sequence = Sequence;
            this.Latitude = Latitude;
            this.Longitude = Longitude;
        }
    }

    /// <summary>Shape factories for time-resolved track polygons.</summary>
    public static class PolygonShapes
    {
        /// <summary>
        /// Width and height get the same value, so the result is a 30-sided disc. Thirty steps of
        /// 12° close a full turn and stay under MaxSteps.
        /// </summary>
        public static readonly PolygonShapeFactory Triacontagon = (lat, lon, r, col, t, d) => PolygonDefinition.GenerateTriacontagon(lat, lon, -r, -r, col, t, d);
    }

    /// <summary>Appearance of a time-resolved track polygon: one fill disc per fix, optionally behind a border
    /// and blinking; radii are in points.</summary>
    public class PolygonTrackStyle
    {
        /// <summary>
        /// Called once per fix and layer with latitude, longitude, radius, color, start time and
        /// duration, in that order.
        /// </summary>
        public PolygonShapeFactory Shape = PolygonShapes.Triacontagon;

        /// <summary>Radius of the fill disc in points.</summary>
        public double FillRadiusPt = 4.0;

        /// <summary>Radius of the border behind the fill in points; <= FillRadiusPt disables it.</summary>
        public double BorderRadiusPt = 5.0;

        public System.Drawing.Color Fill = System.Drawing.Color.White;
        public System.Drawing.Color Border = System.Drawing.Color.Black;

        /// <summary>Inverted blinking instead of one static color.</summary>
        public bool InvertOnBlink;
    }

    /// <summary>
    /// Builds time-resolved track geometry: one polygon per fix, alive for the gap until the track's next fix
    /// (or the given tail duration for its last one), exactly the lifetime contract of <see cref="PolygonInstance4D"/>.
    /// </summary>
    public static class PolygonTrackBuilder
    {
        /// <summary>Median positive gap between consecutive fixes of each track, or <paramref name="fallback"/> when there is none.</summary>
        public static uint MedianInterval(IEnumerable<TrackFix> fixes, uint fallback)
        {
            var gaps = new List<uint>();
            // Gaps are measured only within a track, so the jump from one track's last fix to
            // another track's first fix never counts.
            foreach (var g in fixes.GroupBy(f => f.TrackKey))
            {
                uint[] t = g.Select(f => f.Time).OrderBy(v => v).ToArray();
                for (int i = 1; i < t.Length; i++)
                    if (t[i] > t[i - 1]) gaps.Add(t[i] - t[i - 1]);
            }
            if (gaps.Count == 0) return fallback;
            gaps.Sort();
            // Takes the upper median of the sorted gaps: 10, 30 picks index 1, which is 30; 10,
            // 20, 30, 40 picks index 2, which is 30.
            return gaps[gaps.Count / 2];
        }

        public static PolygonGeometry4D Build(IEnumerable<TrackFix> fixes, PolygonTrackStyle style, uint tailDuration)
        {
            // A null fixes or style returns null instead of throwing.
            if (fixes == null || style == null) return null;
            // A zero tail would give each track's last fix no lifetime, so it is raised to one
            // second.
            if (tailDuration == 0) tailDuration = 1;

            // Sorting by track, then time, then sequence makes each track contiguous, so the next
            // fix of the same track is always ordered[i + 1]. It also guarantees that this next
            // fix's time is never earlier.
            var ordered = fixes.OrderBy(f => f.TrackKey).ThenBy(f => f.Time).ThenBy(f => f.Sequence).ToList();
            var borders = new List<PolygonInstance4D>(ordered.Count);
            var fills = new List<PolygonInstance4D>(ordered.Count);

            // Equal radii disable the border. With the defaults, 5 > 4, so the border is drawn.
            bool border = style.BorderRadiusPt > style.FillRadiusPt;
            PolygonFlags blink = style.InvertOnBlink ? PolygonFlags.BlinkInvert : PolygonFlags.None;

            uint id = 0;
            for (int i = 0; i < ordered.Count; i++)
            {
                var f = ordered[i];
                // IDs count tracks in sorted order starting at 0: keys 7, 7, 9 give IDs 0, 0, 1.
                // The increment runs before the duplicate-time skip, so a skipped fix still moves
                // the ID to its own track.
                if (i > 0 && ordered[i - 1].TrackKey != f.TrackKey) id++;

                uint duration;
                if (i + 1 < ordered.Count && ordered[i + 1].TrackKey == f.TrackKey)
                {
                    uint next = ordered[i + 1].Time;
                    // Of several fixes that share one time in a track, only the last in sequence
                    // is drawn, because the earlier ones would have zero lifetime.
                    if (next == f.Time) continue;
                    // The sort ensures next ≥ f.Time, so this cannot wrap. Fixes at 100 and 130
                    // give the first a duration of 30.
                    duration = next - f.Time;
                }
                else duration = tailDuration;

                if (border)
                    borders.Add(new PolygonInstance4D(style.Shape(f.Latitude, f.Longitude, style.BorderRadiusPt, style.Border, f.Time, duration), id,
                        PolygonFlags.BorderLayer | blink));
                // Borders add BorderLayer to the blink flag, while fills carry only the blink
                // flag. The two layers of one fix share the same ID, start and duration.
                fills.Add(new PolygonInstance4D(style.Shape(f.Latitude, f.Longitude, style.FillRadiusPt, style.Fill, f.Time, duration), id, blink));
            }
            // Every border precedes every fill in the buffer.
            borders.AddRange(fills);
            // The list is empty only when there were no fixes, because each track's last fix
            // always adds a fill. The guard avoids the constructor's throw on an empty list.
            return borders.Count == 0 ? null : new PolygonGeometry4D(borders);
        }
    }

    /// <summary>
    /// The constructor is protected, so instances come only from the factories below. In each
    /// factory, the step count times the step angle is a full turn: 3×120°, 4×90°, 5×72°, 6×60°,
    /// 10×36°, 30×12° and 360×1°.
    /// </summary>
    public class PolygonDefinition
    {
        protected PolygonDefinition(double Latitude, double Longitude, double Width, double Height,
            double Theta0, double ThetaStep, int Steps, double R0, double R1,
            System.Drawing.Color Color, uint UnixTime = 0, uint Duration = 0)
        {
            this.Latitude = Latitude;
            this.Longitude = Longitude;
            this.Width = Width;
            this.Height = Height;
            this.InitialAngle = Theta0;
            this.StepSize = ThetaStep;
            this.nSteps = Steps;
            // Every factory starts with no rotation. The field is public and can be changed after
            // construction.
            this.Rotate = 0;
            this.R0 = R0;
            this.R1 = R1;
            this.Color = Color;
            this.UnixTime = UnixTime;
            this.Duration = Duration;
        }


        public System.Drawing.Color Color;
        public uint UnixTime;
        public uint Duration;

        /// <summary>
        /// These defaults are overwritten by the only constructor.
        /// </summary>
        public double Latitude = double.NegativeInfinity;
        public double Longitude = double.NegativeInfinity;
        public double Width = double.NegativeInfinity;
        public double Height = double.NegativeInfinity;

        public int nSteps = -1;
        public double StepSize = double.NegativeInfinity;
        public double InitialAngle = double.NegativeInfinity;
        public double Rotate = double.NegativeInfinity;

        public double R0 = double.NegativeInfinity;
        public double R1 = double.NegativeInfinity;


        public static PolygonDefinition GenerateALPACAS(GURU.Core.ALPACAS.ALPACASShapeType type, double Latitude, double Longitude, double Width, double Height, System.Drawing.Color Color, uint UnixTime = 0, uint Duration = 0)
        {
            // Ellipse maps to the 30-step triacontagon rather than GenerateEllipse, which keeps it
            // within PolygonGeometry4D.MaxSteps. The triangle, pentagon, hexagon and star use
            // Width alone as their radius.
            if (type == GURU.Core.ALPACAS.ALPACASShapeType.Ellipse)
                return GenerateTriacontagon(Latitude, Longitude, Width, Height, Color, UnixTime, Duration);
            else if (type == GURU.Core.ALPACAS.ALPACASShapeType.Triangle)
                return GenerateTriangle(Latitude, Longitude, Width, Color, UnixTime, Duration);
            else if (type == GURU.Core.ALPACAS.ALPACASShapeType.VerticalRhombus)
                return GenerateRhombus(Latitude, Longitude, Width, Height, Color, UnixTime, Duration, Math.PI / 2);
            else if (type == GURU.Core.ALPACAS.ALPACASShapeType.Rectangle)
                return GenerateSquare(Latitude, Longitude, Width, Height, Color, UnixTime, Duration);
            else if (type == GURU.Core.ALPACAS.ALPACASShapeType.Pentagon)
                return GeneratePentagon(Latitude, Longitude, Width, Color, UnixTime, Duration);
            else if (type == GURU.Core.ALPACAS.ALPACASShapeType.Hexagon)
                return GenerateHexagon(Latitude, Longitude, Width, Color, UnixTime, Duration);
            else if (type == GURU.Core.ALPACAS.ALPACASShapeType.Star)
                return GenerateStar(Latitude, Longitude, Width, Color, UnixTime, Duration);
            // Any other type falls through to an opaque magenta triangle turned by π, so its
            // starting angle is 3π/2 instead of π/2.
            return GenerateTriangle(Latitude, Longitude, Width, System.Drawing.Color.FromArgb(255, 255, 0, 255), UnixTime, Duration, Math.PI);
        }

        public static PolygonDefinition GenerateEllipse(double Latitude, double Longitude, double Width, double Height, System.Drawing.Color Color, uint UnixTime = 0, uint Duration = 0)
        {
            // 360 steps of 1° exceed MaxSteps, so only PolygonGeometry accepts this shape.
            return new PolygonDefinition(Latitude, Longitude, Width, Height, 0, 1.0 * Math.PI / 180, 360, 1, 1, Color, UnixTime, Duration);
        }
        public static PolygonDefinition GenerateTriacontagon(double Latitude, double Longitude, double Width, double Height, System.Drawing.Color Color, uint UnixTime = 0, uint Duration = 0)
        {
            return new PolygonDefinition(Latitude, Longitude, Width, Height, 0, 12 * Math.PI / 180, 30, 1, 1, Color, UnixTime, Duration);
        }
        public static PolygonDefinition GenerateTriangle(double Latitude, double Longitude, double Radius, System.Drawing.Color Color, uint UnixTime = 0, uint Duration = 0, double RotateRadians = 0.0)
        {
            return new PolygonDefinition(Latitude, Longitude, Radius, Radius, Math.PI / 2.0 + RotateRadians, 120.0 * Math.PI / 180.0, 3, 1.0, 1.0, Color, UnixTime, Duration);
        }

        public static PolygonDefinition GenerateRhombus(double Latitude, double Longitude, double Width, double Height, System.Drawing.Color Color, uint UnixTime = 0, uint Duration = 0, double RotateRadians = 0.0)
        {
            // Four 90° steps begin at RotateRadians and use the unequal factors 0.8 and 1.2.
            return new PolygonDefinition(Latitude, Longitude, Width, Height, RotateRadians, 90.0 * Math.PI / 180.0, 4, 0.8, 1.2, Color, UnixTime, Duration);
        }

        public static PolygonDefinition GenerateSquare(double Latitude, double Longitude, double Width, double Height, System.Drawing.Color Color, uint UnixTime = 0, uint Duration = 0)
        {
            // Starting at 45° puts the four vertices at 45°, 135°, 225° and 315°.
            return new PolygonDefinition(Latitude, Longitude, Width, Height, Math.PI / 4.0, 90.0 * Math.PI / 180.0, 4, 1, 1, Color, UnixTime, Duration);
        }
        public static PolygonDefinition GeneratePentagon(double Latitude, double Longitude, double Radius, System.Drawing.Color Color, uint UnixTime = 0, uint Duration = 0)
        {
            return new PolygonDefinition(Latitude, Longitude, Radius, Radius, Math.PI / 2, 360.0 / 5.0 * Math.PI / 180.0, 5, 1.0, 1.0, Color, UnixTime, Duration);
        }
        public static PolygonDefinition GenerateHexagon(double Latitude, double Longitude, double Radius, System.Drawing.Color Color, uint UnixTime = 0, uint Duration = 0)
        {
            return new PolygonDefinition(Latitude, Longitude, Radius, Radius, 0, 360.0 / 6.0 * Math.PI / 180.0, 6, 1.0, 1.0, Color, UnixTime, Duration);
        }
        public static PolygonDefinition GenerateStar(double Latitude, double Longitude, double Radius, System.Drawing.Color Color, uint UnixTime = 0, uint Duration = 0)
        {
            // Ten 36° steps alternate between the factors 1.0 and 0.4.
            return new PolygonDefinition(Latitude, Longitude, Radius, Radius, Math.PI / 2, 360.0 / 10.0 * Math.PI / 180.0, 10, 1.0, 0.4, Color, UnixTime, Duration);
        }
    }

    /// <summary>
    /// Writes PolygonDefinitions into a point-list vertex buffer with no ID, no flags, no time-span
    /// bookkeeping and no step limit.
    /// </summary>
    public class PolygonGeometry : IDisposable
    {
        public SlimDX.Direct3D11.Buffer VertexBuffer;

        public void Draw()
        {
        }

        public int VertexCount = -1;
        public int VertexSize = -1;
        public SlimDX.Direct3D11.PrimitiveTopology PrimitiveTopology = SlimDX.Direct3D11.PrimitiveTopology.PointList;
        public PolygonGeometry(List<PolygonDefinition> definitions)
        {
            VertexCount = definitions.Count;
            // Five ints and eleven floats make 64 bytes, which matches the sixteen writes per
            // definition below.
            VertexSize = sizeof(int) * 5 + sizeof(float) * 11;

            SlimDX.DataStream DS = new SlimDX.DataStream(VertexCount * VertexSize, true, true);
            BufferDescription BufferDesc = new BufferDescription()
            {
                BindFlags = BindFlags.VertexBuffer,
                Usage = ResourceUsage.Default,
                CpuAccessFlags = CpuAccessFlags.None,
                OptionFlags = ResourceOptionFlags.None,
                SizeInBytes = VertexSize * VertexCount,
                StructureByteStride = VertexSize,
            };
            foreach (var d in definitions)
            {
                DS.Write((int)(d.Longitude * 11930464.711111112));
                DS.Write((int)(d.Latitude * 23860929.422222223));
                DS.Write((float)d.Width);
                DS.Write((float)d.Height);
                DS.Write((float)d.R0);
                DS.Write((float)d.R1);
                DS.Write((float)d.InitialAngle);
                DS.Write(d.nSteps);
                DS.Write((float)d.StepSize);
                DS.Write((float)d.Rotate);
                // The int casts keep the same 32 bits as the uint fields.
                DS.Write((int)d.UnixTime);
                DS.Write((int)d.Duration);
                DS.Write((float)(d.Color.R / 255.0));
                DS.Write((float)(d.Color.G / 255.0));
                DS.Write((float)(d.Color.B / 255.0));
                DS.Write((float)(d.Color.A / 255.0));
            }
            // Rewound so that the buffer copies from the first byte.
            DS.Position = 0;
            VertexBuffer = new SlimDX.Direct3D11.Buffer(Renderer.device, DS, BufferDesc);

            // The stream is disposed only after the buffer has copied its contents.
            DS.Dispose();
        }

        SafeHandle handle = new Microsoft.Win32.SafeHandles.SafeFileHandle(IntPtr.Zero, false);

        bool disposed = false;

        /// <summary>
        /// Only the disposing path releases the handle and the buffer, and a second call returns
        /// early.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposed) return;

            if (disposing)
            {
                handle.Dispose();

                VertexBuffer.Dispose();
            }

            disposed = true;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
