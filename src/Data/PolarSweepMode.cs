/*
 * Names the two polar scan geometries, PPI and RHI.
 */
namespace GURU2.Data
{
    public enum PolarSweepMode
    {
        PPI,
        RHI
    }
}
