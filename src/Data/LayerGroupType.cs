/*
 * Names how layers are grouped; Sweep is the only known kind.
 */
namespace GURU2.Data
{
    public enum LayerGroupType
    {
        Unknown,
        Sweep
    }
}
