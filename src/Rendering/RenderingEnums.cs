namespace GURU2.Rendering
{
    /// <summary>Primitive topology of a GISGeometry.</summary>
    public enum GISTopology
    {
        Points,
        Lines,
        Triangles
    }

    /// <summary>Width of the per-vertex GIS id in a GISGeometry.</summary>
    public enum IndexBitWidth
    {
        int8,
        int16,
        int32
    }

    /// <summary>
    /// Which point of a label sits on its anchor. Annotation files store the value in one byte;
    /// the values number a 3 x 3 grid row by row, from the top left.
    /// </summary>
    public enum LabelAnchorPoint : byte
    {
        TopCenter = 1,
        TopRight = 2,
        MiddleLeft = 3,
        MiddleCenter = 4,
        BottomLeft = 6,
        BottomRight = 8
    }

    /// <summary>Icon shape of an annotation or deployment marker; annotation files store it in one byte.</summary>
    public enum PolygonDefinitionType : byte
    {
        Triacontagon = 0,
        Triangle = 1,
        Square = 2,
        Star = 3,
        Rhombus = 4
    }

    /// <summary>Per-instance shader flags of a time-resolved polygon.</summary>
    [System.Flags]
    public enum PolygonFlags : uint
    {
        None = 0,
        BlinkInvert = 1,
        BorderLayer = 2
    }

    /// <summary>How a RenderSurface draws its data.</summary>
    public enum RenderMode
    {
        Normal,
        SingleLayer,
        RadarMosaic
    }

    /// <summary>Vertex data kind of a PrecalculatedGeometry.</summary>
    public enum VBOType
    {
        Unknown,
        FloatingPoint
    }

    /// <summary>Glyph style of the wind overlay; None is the same as Off.</summary>
    public enum WindGlyph
    {
        Off,
        None = Off,
        Arrows,
        BarbsKnots,
        BarbsMetresPerSecond
    }
}
