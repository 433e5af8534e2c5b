/*
 * Chooses between horizontal (2-D) distance and 3-D distance.
 */
namespace GURU2.GIS
{
    public enum DistanceType
    {
        Dist2D,
        Dist3D
    }
}
