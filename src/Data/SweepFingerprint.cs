using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace GURU2.Data
{
    /// <summary>
    /// Remembers which file each decoded dataset came from, by its name, times, layer count and
    /// products, and reports a dataset decoded before from another file (a renamed or re-fetched copy).
    /// </summary>
    public static class SweepFingerprint
    {
        static readonly Dictionary<string, string> Seen = new Dictionary<string, string>();

        public static void Record(string fileName, List<Dataset> datasets)
        {
            if (datasets == null)
                return;

            lock (Seen)
            {
                foreach (Dataset ds in datasets)
                {
                    string key = ds.Name + "|" + ds.GetStartTime().Ticks + "|" + ds.GetEndTime().Ticks + "|" + ds.GetLayerCount()
                        + "|" + string.Join(",", ds.GetAllLayerGroups().SelectMany(g => g.GetProducts()).SelectMany(p => p));
                    string first;
                    if (Seen.TryGetValue(key, out first) && first != fileName)
                        Program.Print(Color.Orange, "Ingest", fileName + " holds the same data as " + first + ".");
                    else
                        Seen[key] = fileName;
                }
            }
        }
    }
}
