/*
 * Names the modes of the annotation, bounds and solar tools.
 */
namespace GURU2.Tools
{
    public enum AnnotationCreationType
    {
        None,
        Scribble,
        Polygon,
        Polyline,
        Label,
        Icon,
        Alert,
        Radar,
        Mesonet,
        Nonmesonet,
        Pod
    }

    public enum BoundsToolState
    {
        None,
        Creating,
        Resizing
    }

    /// <summary>
    /// Values index BoundingBox.GetCorners().
    /// </summary>
    public enum BoxCorner
    {
        /// <summary>
        /// Corners start at the south-west, run east along the south edge, then back west along the
        /// north edge. None is -1, so it never matches an index.
        /// </summary>
        None = -1,
        SouthWest = 0,
        SouthEast = 1,
        NorthEast = 2,
        NorthWest = 3
    }

    public enum SolarToolStatus
    {
        UNSET,
        AWAITING__LOW,
        AWAITING__HIGH,
        DETECTION
    }
}
