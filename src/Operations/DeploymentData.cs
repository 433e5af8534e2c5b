/*
 * Parses comma-separated deployment text into lists of radars, mesonets, non-mesonets, pods and
 * dual-Doppler entries, one object per recognised row. UpdateDeployment then merges these lists
 * into the shared Deployment collections, adding only names not already there. Dual-Doppler
 * entries are not copied as they are. They are rebuilt from the Deployment radars whose names
 * match, so radars are merged first.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using GURU2.Data;
using GURU2.Rendering;
using System.IO.Compression;
using System.Security.Cryptography;
using Amazon;
using Amazon.S3;
using Amazon.S3.Model;
using System.Net.Http;
using System.Windows.Threading;

namespace GURU2.Operations
{
    /// <summary>
    /// Holds the entries parsed from one deployment text until UpdateDeployment merges them.
    /// </summary>
    public class DeploymentData
    {
        public List<DeployedRadar> Radars = new List<DeployedRadar>();
        public List<DeployedMesonet> Mesonets = new List<DeployedMesonet>();
        public List<DeployedPod> Pods = new List<DeployedPod>();
        public List<DeployedNonmesonet> Nonmesonets = new List<DeployedNonmesonet>();
        public List<DummyDualDopplerRegion> Duals = new List<DummyDualDopplerRegion>();

        /// <summary>
        /// Each row's first field selects a parser; rows whose parser returns null and rows with
        /// unknown tags add nothing.
        /// </summary>
        public  DeploymentData(string DeploymentText)
        {
            // The text may carry the escape sequence backslash-r backslash-n instead of a line
            // break. It becomes a carriage return; carriage returns and line feeds both separate
            // rows, so CR, LF and CRLF text all read. Empty rows are dropped.
            DeploymentText = DeploymentText.Replace("\\r\\n", "\r");
            string[] rows = DeploymentText.Split("\r\n".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            foreach (string row in rows)
            {
                // Fields are split on every comma with no quoting; empty rows are removed, so
                // split always has at least one element.
                string[] split = row.Split(',');
                switch (split[0])
                {
                    case "RADAR":
                        DeployedRadar ddr = DeployedRadar.FromString(split);
                        if (ddr != null) { Radars.Add(ddr); }
                        break;
                    case "MESONET":
                        DeployedMesonet dmn = DeployedMesonet.FromString(split);
                        if (dmn != null) { Mesonets.Add(dmn); }
                        break;
                    case "NONMESONET":
                        DeployedNonmesonet dnmn = DeployedNonmesonet.FromString(split);
                        if (dnmn != null) { Nonmesonets.Add(dnmn); }
                        break;
                    case "POD":
                        DeployedPod dpod = DeployedPod.FromString(split);
                        if (dpod != null) { Pods.Add(dpod); }
                        break;
                    // Tags ending in 2 go to the FromString2 parsers; the others go to FromString.
                    case "RADAR2":
                        DeployedRadar radar = DeployedRadar.FromString2(split);
                        if (radar != null) { Radars.Add(radar); }
                        break;
                    case "MESONET2":
                        DeployedMesonet mesonet = DeployedMesonet.FromString2(split);
                        if (mesonet != null) { Mesonets.Add(mesonet); }
                        break;
                    case "NONMESONET2":
                        DeployedNonmesonet nonmesonet = DeployedNonmesonet.FromString2(split);
                        if (nonmesonet != null) { Nonmesonets.Add(nonmesonet); }
                        break;
                    case "POD2":
                        DeployedPod pod = DeployedPod.FromString2(split);
                        if (pod != null) { Pods.Add(pod); }
                        break;
                    case "DUAL2":
                        DummyDualDopplerRegion dual = DummyDualDopplerRegion.FromString2(split);
                        if (dual != null) { Duals.Add(dual); }
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Entries already present by name are left unchanged. The name arrays are captured before
        /// each loop, so two incoming entries sharing a new name are both added.
        /// </summary>
        public void UpdateDeployment()
        {
            string[] DeploymentRadarNames = null;
            DeploymentRadarNames = Deployment.Radars.Select(x => x.Name).ToArray();
            for (int r = 0; r < Radars.Count; r++)
            {
                if (Array.IndexOf(DeploymentRadarNames, Radars[r].Name) == -1)
                {
                    Deployment.Radars.Add(Radars[r]);
                }
            }
            // Taken after the radar merge so a dual can refer to a radar added in this same call.
            string[] UpdatedDeploymentRadarNames = Deployment.Radars.Select(x => x.Name).ToArray();

            // The array is reused for dual names, which are compared against Deployment.Duals.
            DeploymentRadarNames = Deployment.Duals.Select(x => x.Name).ToArray();
            for (int d = 0; d < Duals.Count; d++)
            {
                if (Array.IndexOf(DeploymentRadarNames, Duals[d].Name) == -1)
                {
                    int IndexRadarA = Array.IndexOf(UpdatedDeploymentRadarNames, Duals[d].RadarA);
                    int IndexRadarB = Array.IndexOf(UpdatedDeploymentRadarNames, Duals[d].RadarB);
                    // A dual is skipped unless both its radar names are found.
                    if (IndexRadarA > -1 && IndexRadarB > -1)
                    {
                        // The new region is built from the Deployment radar objects, not from the
                        // parsed dual.
                        Deployment.Duals.Add(new DualDopplerRegion(Deployment.Radars[IndexRadarA], Deployment.Radars[IndexRadarB]));
                    }
                }
            }

            // Mesonets, non-mesonets and pods follow the same add-if-name-is-new rule as radars.
            DeploymentRadarNames = Deployment.Mesonets.Select(x => x.Name).ToArray();
            for (int m = 0; m < Mesonets.Count; m++)
            {
                if (Array.IndexOf(DeploymentRadarNames, Mesonets[m].Name) == -1)
                {
                    Deployment.Mesonets.Add(Mesonets[m]);
                }
            }

            DeploymentRadarNames = Deployment.Nonmesonets.Select(x => x.Name).ToArray();
            for (int m = 0; m < Nonmesonets.Count; m++)
            {
                if (Array.IndexOf(DeploymentRadarNames, Nonmesonets[m].Name) == -1)
                {
                    Deployment.Nonmesonets.Add(Nonmesonets[m]);
                }
            }

            DeploymentRadarNames = Deployment.Pods.Select(x => x.Name).ToArray();
            for (int m = 0; m < Pods.Count; m++)
            {
                if (Array.IndexOf(DeploymentRadarNames, Pods[m].Name) == -1)
                {
                    Deployment.Pods.Add(Pods[m]);
                }
            }
        }
    }
}
