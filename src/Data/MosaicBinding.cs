/*
 * Groups several radar data series into one mosaic. Create checks each member against the deployed
 * radars, derives a short name per member and registers one SweepLoaded listener per member. It
 * then replays sweeps already loaded and adds the mosaic to DataManager.Mosaics. Queries reach
 * data through each member's first binding and its selected layer group, and location lookups pick
 * the member whose radar is nearest by WGS84 geodesic distance.
 */
using Gavaghan.Geodesy;
using GURU2.Events;
using GURU2.Events.Tasks;
using GURU2.Operations;
using GURU2.Rendering;
using System.Collections.Generic;
using System.Linq;

namespace GURU2.Data
{
    public class MosaicBinding
    {

        private List<Listener> EventListeners = new List<Listener>();

        public Dictionary<string, Dictionary<System.DateTime, TextureObject1D>> GateRestrictors = new Dictionary<string, Dictionary<System.DateTime, TextureObject1D>>();

        public List<DataSeries> Members;
        public List<string> MemberNames = new List<string>();

        protected MosaicBinding() { }

        public static MosaicBinding Create(List<DataSeries> Members)
        {
            var MB = new MosaicBinding();
            MB.Members = Members;

            // A deployed radar counts when its name prefixes some member's sensor name. If the
            // count differs from the member count, Create returns null before registering
            // listeners or touching DataManager.
            var RadarsAvailable = Deployment.Radars.Where(x => Members.Select(y => y.SensorName).Where(z => z.StartsWith(x.Name)).Count() > 0).ToList();
            if (RadarsAvailable.Count != Members.Count)
            {
                return null;
            }

            for (int i = 0; i < Members.Count; i++)
            {
                // Drops the last four characters, then cuts DOW and COW names to four, so
                // DOW61xyzw becomes DOW61 and then DOW6. A name shorter than four characters makes
                // Substring throw, and a repeated short name makes GateRestrictors.Add throw.
                var MemberName = Members[i].SensorName.Substring(0, Members[i].SensorName.Length - 4);
                if (MemberName.StartsWith("DOW") || MemberName.StartsWith("COW"))
                {
                    MemberName = MemberName.Substring(0, 4);
                }
                MB.MemberNames.Add(MemberName);
                MB.GateRestrictors.Add(MemberName, new Dictionary<System.DateTime, TextureObject1D>());

                // The task gets every other available radar, those whose name is not a prefix of
                // this member's name.
                var RadarList = RadarsAvailable.Where(x => !MemberName.StartsWith(x.Name)).ToList();

                MB.EventListeners.Add(Dispatcher.CreateListener(EventType.SweepLoaded, new MosaicRayTask(Members[i], MB, RadarList)));
            }

            // All listeners are registered before these events go out, so sweeps loaded before the
            // mosaic existed still reach the new tasks; ToList iterates a copy of Datasets.
            foreach (var series in Members)
            {
                foreach (var ds in series.Datasets.ToList())
                {
                    foreach (var group in ds.GetAllLayerGroups())
                    {
                        foreach (var layer in group.GetAllLayers())
                        {
                            if (layer is Sweep sweep)
                            {
                                Events.Dispatcher.SendEvent(new SweepLoadedEvent(series, sweep));
                            }
                        }
                    }
                }
            }

            DataManager.Mosaics.Add(MB);
            return MB;
        }

        public DataBinding GetMemberBinding(int i)
        {
            // An index out of range or a member without bindings yields null; otherwise the first
            // binding stands for the member.
            if (i < 0 || i >= Members.Count) return null;
            var member = Members[i];
            if (member.Bindings == null || member.Bindings.Count == 0) return null;
            return member.Bindings[0];
        }
        public DatasetLayer GetMemberLayer(int i, string Product)
        {
            var binding = GetMemberBinding(i);
            if (binding == null) return null;

            return binding.GetSelectedDatasetLayer(Product);
        }
        public DataBinding GetReferenceBinding(string Product)
        {
            for (int i = 0; i < Members.Count; i++)
            {
                var binding = GetMemberBinding(i);
                if (binding != null && binding.GetSelectedDatasetLayer(Product) != null) return binding;
            }
            return null;
        }

        public List<List<string>> GetAvailableProductGroups()
        {
            var result = new List<List<string>>();
            var seen = new HashSet<string>();

            for (int i = 0; i < Members.Count; i++)
            {
                var binding = GetMemberBinding(i);
                if (binding == null) continue;

                var layerGroup = binding.GetSelectedDatasetLayerGroup();
                if (layerGroup == null) continue;

                foreach (var grp in layerGroup.GetMenuProductGroups())
                {
                    var normalized = new List<string>();
                    foreach (var product in grp)
                    {
                        // Products already taken from an earlier group or member are dropped, and
                        // groups left empty are omitted: [[DBZ, VEL]] followed by [[DBZ], [VEL,
                        // SW]] gives [[DBZ, VEL], [SW]].
                        if (seen.Add(product)) normalized.Add(product);
                    }
                    if (normalized.Count > 0) result.Add(normalized);
                }
            }

            return result;
        }

        public List<string> GetAvailableProducts()
        {
            List<string> retn = new List<string>() { };
            GetAvailableProductGroups().ForEach(x => retn.AddRange(x));
            return retn;
        }
        public List<string> GetMembersWithProduct(string Product)
        {
            var list = new List<string>() { };
            for (int i = 0; i < Members.Count; i++)
            {
                if (GetMemberLayer(i, Product) != null)
                {
                    list.Add(MemberNames[i]);
                }
            }
            return list;
        }  

        public GeoreferencedPPI GetMemberPPI(int i)
        {
            var binding = GetMemberBinding(i);
            var layerGroup = binding == null ? null : binding.GetSelectedDatasetLayerGroup();
            if (layerGroup == null) return null;

            return layerGroup.GetAllLayers().OfType<GeoreferencedPPI>().FirstOrDefault();
        }
        public int GetMemberIndexAt(double Latitude, double Longitude)
        {
            var gc = new GeodeticCalculator();
            var gs = new GlobalCoordinates(Latitude, Longitude);

            int index = -1;
            double ds = double.MaxValue;

            for (int i = 0; i < Members.Count; i++)
            {
                var ppi = GetMemberPPI(i);
                if (ppi != null)
                {
                    var bc = new GlobalCoordinates(ppi.RadarInfo.Latitude, ppi.RadarInfo.Longitude);
                    var d = gc.CalculateGeodeticCurve(Ellipsoid.WGS84, bc, gs).EllipsoidalDistance;
                    // The strict comparison keeps the lower index on equal distances; members
                    // without a PPI are skipped, and -1 remains when none has one.
                    if (d < ds)
                    {
                        ds = d;
                        index = i;
                    }
                }
            }

            return index;
        }
        public DatasetLayer GetLayerAt(string Product, double Latitude, double Longitude)
        {
            // Only the nearest member is consulted, so the result is null when it lacks the
            // product, even if another member has it.
            var index = GetMemberIndexAt(Latitude, Longitude);
            return index == -1 ? null : GetMemberLayer(index, Product);
        }

    }
}
