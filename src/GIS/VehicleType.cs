/*
 * Names tracked vehicle kinds and a set of extra tracking options.
 */
namespace GURU2.GIS
{
    public enum VehicleType
    {
        Radar,
        Mesonet,
        Roamer,
        Other
    }

    public enum SupplementalTrackingInformation
    {
        None
    }
}
