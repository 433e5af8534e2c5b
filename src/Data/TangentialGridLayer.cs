namespace GURU2.Data
{
    /// <summary>
    /// A grid on the plane tangent to the earth at the radar (GridType.Tangential). Its cells,
    /// data and cell lookup are those of a ProjectedSquareGrid whose projection is that plane.
    /// </summary>
    public class TangentialGridLayer : ProjectedSquareGrid
    {
    }
}
