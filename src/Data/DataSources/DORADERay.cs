/*
 * Holds one ray's parsed blocks: ray information, platform georeference, an extra block, and field
 * data keyed by string name.
 */
using System.Collections.Generic;

namespace GURU2.Data.DataSources
{
    public class DORADERay
    {
        public RayInformation RYIB;
        public int SourceIdx = -1;
        public Dictionary<string, FieldData> Products = new Dictionary<string, FieldData>();
        public PlatformGeoreference ASIB;
        public ExtraStuff XSTF;
    }
}
