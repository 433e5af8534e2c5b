/*
 * Names the kinds of dataset: radar volume, live volume, 3-D grid, or Unknown.
 */
namespace GURU2.Data
{
    public enum DatasetType
    {
        Unknown,
        RadarVolume,
        LiveVolume,
        Grid3D
    }
}
