/*
 * Names the staggered PRF ratios, from 1:1 up to 4:5.
 */
namespace GURU2.RadarUtilities
{
    public enum StaggerPRFRatio
    {
        S1_1,
        S2_3,
        S3_4,
        S4_5
    }
}
