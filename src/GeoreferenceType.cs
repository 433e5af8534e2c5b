namespace GURU2
{
    /// <summary>
    /// Values are the Tag numbers of the georeference radio buttons.
    /// </summary>
    public enum GeoreferenceType
    {
        Deployment = 0,
        GPSBearing = 1,
        CompassHeading = 2,
        Manual = 3
    }
}
