/*
 * Builds a per-ray gate limit for a loaded PPI sweep so that a mosaic shows each location from the
 * closest radar. For every ray, in azimuth order, it walks the gates from the farthest inward and
 * measures the ellipsoidal distance from each gate's ground position to this radar and to every
 * other mosaic radar. The limit is set at the first gate where this radar is nearest. The limits
 * are stored as a 1D texture in the binding, keyed by station name and sweep start time.
 */
using System;
using Gavaghan.Geodesy;
using GURU2.CUDA;
using GURU2.Rendering;
using GURU2.Data;
using GURU2.Processing;
using GURU2.Utilities;
using GURU2.Events;
using GURU2.IO;
using System.Linq;
using System.Collections.Generic;
using System.Windows.Controls;
using GURU2.GIS;
using GURU2.Operations;

namespace GURU2.Events.Tasks
{
    public class MosaicRayTask : TriggerableTask
    {
        private DataSeries TargetDataSeries;
        private List<DeployedRadar> MosaicRadars;
        private MosaicBinding Binding;

        public MosaicRayTask(DataSeries ds, MosaicBinding Binding, List<DeployedRadar> OtherRadars)
        {
            Name = "Mosaic Ray Processing";
            this.TargetDataSeries = ds;
            this.Binding = Binding;
            this.MosaicRadars = OtherRadars;
        }

        public override bool ConditionsMet(Event e)
        {
            SweepLoadedEvent evt = e as SweepLoadedEvent;
            // With no target series, every event passes, including events of other types.
            if (TargetDataSeries == null) return true;
            return evt.DataSeries == this.TargetDataSeries;
        }

        public override void Run(object e)
        {
            GeoreferencedPPI s = (e as SweepLoadedEvent).Sweep as GeoreferencedPPI;
            if (s != null)
            {
                GeodeticCalculator geoCalc = new GeodeticCalculator();

                float[] Gates = new float[s.Rays.Count];

                List<GlobalCoordinates> RadarPositions = new List<GlobalCoordinates>();
                RadarPositions.Add(new GlobalCoordinates(s.RadarInfo.Latitude, s.RadarInfo.Longitude));

                MosaicRadars.ForEach(x =>
                {
                    RadarPositions.Add(new GlobalCoordinates(x.Latitude, x.Longitude));
                });

                // Gates are indexed by azimuth order, not by the sweep's stored ray order.
                List<Ray> Rays = s.Rays.OrderBy(x => x.Azimuth).ToList();

                for (int i = 0; i < s.Rays.Count; i++)
                {
                    double Azimuth = Rays[i].Azimuth;
                    double Elevation = Rays[i].Elevation;

                    // Walking outward-in means the first gate where this radar wins marks the far
                    // edge of its coverage; if no gate wins, the entry stays 0.
                    for (int g = Rays[i].GateCount - 1; g >= 0; g--)
                    {
                        double Range = Rays[i].GetGateRange(g);

                        BeamGeometry beam = s.GeometryToTarget(Azimuth, Elevation, Range);
                        List<double> Ranges = new List<double>();

                        RadarPositions.ForEach(x =>
                        {
                            Ranges.Add(geoCalc.CalculateGeodeticCurve(Ellipsoid.WGS84, x, beam.FinalPosition).EllipsoidalDistance);
                        });

                        // Index 0 is this radar, and a tie counts as a win for it.
                        if (Ranges.Min() == Ranges[0])
                        {
                            if (g < Rays[i].GateCount - 1)
                            {
                                // Stores the gate one step beyond the winning gate, unless the
                                // winner is already the last gate; for example, with 500 gates, a
                                // win at gate 120 stores 121 and a win at gate 499 stores 499.
                                Gates[i] = g + 1;
							}
							else
							{
								Gates[i] = Rays[i].GateCount - 1;
							}
                            break;
                        }
                    }
                }

                TextureObject1D texGates = TextureObject1D.FromArray(Gates);

				string Station = s.RadarInfo.Name;
				// Names starting with DOW or COW are cut to four characters, for example "DOW6A"
				// becomes "DOW6", so variants share one restrictor table.
				if (Station.StartsWith("DOW") || Station.StartsWith("COW"))
				{
					Station = Station.Substring(0, 4);
				}

				// A repeated sweep start time replaces the earlier texture instead of adding a
				// duplicate key.
				if (!Binding.GateRestrictors[Station].ContainsKey(s.GetStartTime()))
				{
					Binding.GateRestrictors[Station].Add(s.GetStartTime(), texGates);
				}
				else
				{
					Binding.GateRestrictors[Station][s.GetStartTime()] = texGates;
				}
            }
        }
    }
}
