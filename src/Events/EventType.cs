/*
 * Names the events for a loaded radar volume, cut or sweep, and for a polled data source.
 */
namespace GURU2.Events
{
    public enum EventType
    {
        RadarVolumeLoaded,
        CutLoaded,
        SweepLoaded,
        DataSourcePolled
    }
}
