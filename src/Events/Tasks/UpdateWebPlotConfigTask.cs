/*
 * Refreshes a live series' plot configuration each time its data source is polled, and updates the
 * matching deployed radar. Run downloads the configuration for the sensor and caches it on the
 * series, where ImageStreamTask later reads it. It then takes the heading, position and fix time
 * from the first line, applies an optional position override, and rebuilds the deployment
 * geometry.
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
using System.Security.Cryptography;
using System.Net;
using System.Windows.Controls;
using GURU2.GIS;
using GURU2.Exports;
using GURU2.Events.Tasks;
using GURU2.Operations;
using System.Globalization;

namespace GURU2.Events.Tasks
{
    public class UpdateWebPlotConfigTask : TriggerableTask
    {
        private LiveDataSeries TargetDataSeries;

        private string Host;
        private int Sensor = -1;
        public UpdateWebPlotConfigTask(LiveDataSeries ds, string Host, int Sensor)
        {
            Name = "CfgRecv";
            TargetDataSeries = ds;
            this.Host = Host;
            this.Sensor = Sensor;
        }

        public override bool ConditionsMet(Event e)
        {
            DataSourcePolledEvent evt = e as DataSourcePolledEvent;
            if (evt == null) return false;
            return evt.DataSeries == TargetDataSeries;
        }

        public override void Run(object e)
        {
            string PlotConfig = "";
            using (WebClient wc = new WebClient())
            {
                try
                {
                    // A failed download leaves the text empty, so the run stops below and the
                    // previously cached configuration is kept.
                    PlotConfig = wc.DownloadString(Host + "api/plot-cfg.php?id=" + Sensor.ToString());
                } catch { }
            }
            if (PlotConfig.Length == 0)
            {
                return;
            }

            TargetDataSeries.PlotConfig = PlotConfig;

            string[] CfgIn = TargetDataSeries.PlotConfig.Split("\n".ToCharArray())[0].Split("\t".ToCharArray());

            // At least 10 tab-separated fields are needed, because fields 0 to 9 are read
            // unconditionally.
            if (CfgIn.Length < 10)
            {
                return;
            }

            string RadarName = CfgIn[0];
            double RadarHeading = Convert.ToDouble(CfgIn[4], CultureInfo.InvariantCulture);
            double RadarLatitude = Convert.ToDouble(CfgIn[6], CultureInfo.InvariantCulture);
            double RadarLongitude = Convert.ToDouble(CfgIn[7], CultureInfo.InvariantCulture);
            double RadarAltitude = Convert.ToDouble(CfgIn[8], CultureInfo.InvariantCulture);
			int RadarFixTime = Convert.ToInt32(CfgIn[9]);

            // When field 13 is "1", fields 10 to 12 replace the position and the series is flagged
            // as overridden; any other value, or a line with fewer than 14 fields, clears the
            // flag.
            if (CfgIn.Length >= 14)
            {
                if (CfgIn[13] == "1")
                {
                    RadarLatitude = Convert.ToDouble(CfgIn[10], CultureInfo.InvariantCulture);
                    RadarLongitude = Convert.ToDouble(CfgIn[11], CultureInfo.InvariantCulture);
                    RadarAltitude = Convert.ToDouble(CfgIn[12], CultureInfo.InvariantCulture);

                    TargetDataSeries.OverridePosition = true;
                }
                else
                {
                    TargetDataSeries.OverridePosition = false;
                }
            }
            else
            {
                TargetDataSeries.OverridePosition = false;
            }

            // The radar is found or created by the configured name, and all of its geometry fields
            // are then overwritten.
            DeployedRadar radar = Deployment.GetRadar(RadarName);

            if (radar == null)
            {
                radar = new DeployedRadar();
                radar.Name = RadarName;
                Deployment.Radars.Add(radar);
            }

            radar.Heading = RadarHeading;
            radar.Latitude = RadarLatitude;
            radar.Longitude = RadarLongitude;
            radar.Altitude = RadarAltitude;
			radar.FixTime = RadarFixTime;

            // Runs after every field is set, so the geometry is rebuilt from the complete new
            // position.
            Deployment.UpdateGeometry();
        }
    }
}
