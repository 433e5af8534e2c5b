/*
 * Groups the viewports for one display: a single Lambert geographic viewport is shared by GeoPPI
 * and GeoGrid, and PPI, RHI, Grid, GeoRHI and AirborneVertical each get their own Cartesian
 * viewport. Per-layer calls are passed to the viewport for that layer type. Live sets get rising
 * IDs and join AllSets, while save copies and sets read from a stream get ID -1 and stay unlisted.
 * Named sets in SavedSets are stored in Viewports.cfg as a version number followed by name and set
 * records. Attached RenderSurfaces are kept under a lock so re-render requests and size queries
 * reach each one.
 */
using GURU2.Data;
using GURU2.DirectX;
using GURU2.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;


namespace GURU2.Rendering.Viewports
{
    public class ViewportSet
    {
        /// <summary>
        /// Incremented for each live set, so IDs start at 1 and are unique within a run.
        /// </summary>
        private static int CurrentID = 1;
        public int ID { get; protected set; }

        public static List<ViewportSet> AllSets = new List<ViewportSet>();
        public static Dictionary<string, ViewportSet> SavedSets = new Dictionary<string, ViewportSet>();

        public static void LoadSavedViewports()
        {
            // The file name is appended without a separator, so the configuration folder string
            // must end with one.
            string path = ApplicationData.Folders["Configuration"] + "Viewports.cfg";

            try
            {
                // Any failure, such as a missing file, a truncated record or a name already in
                // SavedSets, is swallowed; records read before it stay loaded.
                FileStream fs = new FileStream(path, FileMode.Open);
                BinaryReader br = new BinaryReader(fs);

                int version = br.ReadInt32();
                // Only version 1 is accepted; any other version leaves SavedSets unchanged.
                if (version != 1)
                {
                    fs.Close();
                    return;
                }

                // Each record is a name string followed by the six viewport records that the
                // stream constructor reads.
                while (fs.Position < fs.Length)
                {
                    string Name = br.ReadString();
                    ViewportSet vps = new ViewportSet(br);
                    SavedSets.Add(Name, vps);
                }

                fs.Close();
            }
            catch 
            { 
                // no valid settings
            }
        }

        public static void StoreSavedViewports()
        {
            string path = ApplicationData.Folders["Configuration"] + "Viewports.cfg";

            try
            {
                // FileMode.Create truncates any existing file, so the whole of SavedSets is
                // rewritten on every store.
                FileStream fs = new FileStream(path, FileMode.Create);
                BinaryWriter bw = new BinaryWriter(fs);

                bw.Write((int)1);
                foreach (KeyValuePair<string, ViewportSet> kvp in SavedSets)
                {
                    bw.Write((string)kvp.Key);
                    kvp.Value.ToStream(bw);
                }

                fs.Close();
            }
            catch 
            {
                // unable to store 
            }
        }

        public void Save(string name)
        {
            // Stores a copy with ID -1 that is not added to AllSets; a name that already exists
            // makes Add throw before the file is written.
            SavedSets.Add(name, new ViewportSet(this, true));
            StoreSavedViewports();
        }

        /// <summary>
        /// GeoPPI and GeoGrid map to the same GeoVP object, so moving or zooming either one changes
        /// both.
        /// </summary>
        public Dictionary<DatasetLayerType, Viewport> Viewports = new Dictionary<DatasetLayerType, Viewport>();
        public LambertViewport GeoVP;

        /// <summary>
        /// Every access locks this set itself.
        /// </summary>
        private HashSet<RenderSurface> RenderSurfaces = new HashSet<RenderSurface>();

        public ViewportSet(Point origin, double MetersPerPixel)
        {
            ID = CurrentID++;
            GeoVP = new LambertViewport(this, origin, MetersPerPixel);
            // New Cartesian viewports start at origin 0,0 with 25 meters per pixel.
            Viewports.Add(DatasetLayerType.PPI, new CartesianViewport(this, new Point(0, 0), 25));
            Viewports.Add(DatasetLayerType.RHI, new CartesianViewport(this, new Point(0, 0), 25));
            Viewports.Add(DatasetLayerType.Grid, new CartesianViewport(this, new Point(0, 0), 25));
            Viewports.Add(DatasetLayerType.GeoPPI, GeoVP);
            Viewports.Add(DatasetLayerType.GeoRHI, new CartesianViewport(this, new Point(0, 0), 25));
            Viewports.Add(DatasetLayerType.GeoGrid, GeoVP);
            Viewports.Add(DatasetLayerType.AirborneVertical, new CartesianViewport(this, new Point(0, 0), 25));
            AllSets.Add(this);
        }

        /// <summary>
        /// Copies each viewport's origin and scale; with toSave the copy gets ID -1 and stays out
        /// of AllSets.
        /// </summary>
        protected ViewportSet(ViewportSet src, bool toSave = false)
        {
            if (toSave == false)
                ID = CurrentID++;
            else
                ID = -1;

            GeoVP = new LambertViewport(this, src.GeoVP, toSave);
            Viewports.Add(DatasetLayerType.PPI, new CartesianViewport(this, src.Viewports[DatasetLayerType.PPI].Origin, src.Viewports[DatasetLayerType.PPI].MetersPerPixel));
            Viewports.Add(DatasetLayerType.RHI, new CartesianViewport(this, src.Viewports[DatasetLayerType.RHI].Origin, src.Viewports[DatasetLayerType.RHI].MetersPerPixel));
            Viewports.Add(DatasetLayerType.Grid, new CartesianViewport(this, src.Viewports[DatasetLayerType.Grid].Origin, src.Viewports[DatasetLayerType.Grid].MetersPerPixel));
            Viewports.Add(DatasetLayerType.GeoPPI, GeoVP);
            Viewports.Add(DatasetLayerType.GeoRHI, new CartesianViewport(this, src.Viewports[DatasetLayerType.GeoRHI].Origin, src.Viewports[DatasetLayerType.GeoRHI].MetersPerPixel));
            Viewports.Add(DatasetLayerType.GeoGrid, GeoVP);
            Viewports.Add(DatasetLayerType.AirborneVertical, new CartesianViewport(this, src.Viewports[DatasetLayerType.AirborneVertical].Origin, src.Viewports[DatasetLayerType.AirborneVertical].MetersPerPixel));

            if (toSave == false)
                AllSets.Add(this);
        }

        /// <summary>
        /// Reads in the order ToStream writes: Lambert, PPI, RHI, Grid, GeoRHI, AirborneVertical.
        /// The two shared entries are not stored separately because both refer to GeoVP.
        /// </summary>
        public ViewportSet(BinaryReader br)
        {
            ID = -1;
            GeoVP = new LambertViewport(this, br);
            Viewports.Add(DatasetLayerType.PPI, new CartesianViewport(this, br));
            Viewports.Add(DatasetLayerType.RHI, new CartesianViewport(this, br));
            Viewports.Add(DatasetLayerType.Grid, new CartesianViewport(this, br));
            Viewports.Add(DatasetLayerType.GeoPPI, GeoVP);
            Viewports.Add(DatasetLayerType.GeoRHI, new CartesianViewport(this, br));
            Viewports.Add(DatasetLayerType.GeoGrid, GeoVP);
            Viewports.Add(DatasetLayerType.AirborneVertical, new CartesianViewport(this, br));
        }

        /// <summary>
        /// Writes six records, and the stream constructor depends on this order.
        /// </summary>
        public void ToStream(BinaryWriter bw)
        {
            GeoVP.ToStream(bw);
            Viewports[DatasetLayerType.PPI].ToStream(bw);
            Viewports[DatasetLayerType.RHI].ToStream(bw);
            Viewports[DatasetLayerType.Grid].ToStream(bw);
            Viewports[DatasetLayerType.GeoRHI].ToStream(bw);
            Viewports[DatasetLayerType.AirborneVertical].ToStream(bw);
        }

        public void RecallFrom(ViewportSet src)
        {
            // Only the geographic position and scale are restored; the Cartesian viewports keep
            // their current state.
            GeoVP.SetLocation(src.GeoVP.Origin.X, src.GeoVP.Origin.Y, src.GeoVP.MetersPerPixel);
        }

        /// <summary>
        /// Attaches a RenderSurface to the list of RenderSurfaces registered to this ViewportSet.
        /// </summary>
        public void AttachRenderSurface(RenderSurface sfc)
        {
            lock (RenderSurfaces)
            {
                // Attaching the same surface twice keeps a single entry.
                if (!RenderSurfaces.Contains(sfc))
                {
                    RenderSurfaces.Add(sfc);
                }
            }
        }

        /// <summary>
        /// Detaches a RenderSurface from the list of RenderSurfaces registered to this ViewportSet.
        /// </summary>
        public void DetachRenderSurface(RenderSurface sfc)
        {
            lock (RenderSurfaces)
            {
                if (RenderSurfaces.Contains(sfc))
                {
                    RenderSurfaces.Remove(sfc);
                }
            }
        }

        /// <summary>
        /// Triggers a re-render of all attached RenderSurfaces.
        /// </summary>
        public void RerenderAttached()
        {
            lock (RenderSurfaces)
            {
                // Rerender only sets fields on each control, so nothing else is locked while this
                // lock is held.
                foreach (RenderSurface sfc in RenderSurfaces)
                {
                    sfc.control.Rerender();
                }
            }
        }

        /// <summary>
        /// Fetches the maximum RenderSurface height of all attached RenderSurfaces.
        /// </summary>
        /// <returns></returns>
        public double GetMaxRenderSurfaceHeight() {
            lock (RenderSurfaces)
            {
                // Negative infinity means no surfaces are attached; otherwise this is the tallest
                // laid-out height in device-independent units.
                if (RenderSurfaces.Count > 0)
                {
                    return RenderSurfaces.Select(x => x.control.DesiredSize.Height).Max();
                }
                else
                {
                    return double.NegativeInfinity;
                }
            }
        }

        public Size GetMaxRenderSurfaceSize()
        {
            lock (RenderSurfaces)
            {
                if (RenderSurfaces.Count > 0)
                {
                    // Width and height are maximised separately, so surfaces of 800 by 300 and 400
                    // by 600 give 800 by 600. With no surfaces it returns 1 by 1, never zero.
                    return new Size(RenderSurfaces.Select(x => x.GetClientSize().Width).Max(), RenderSurfaces.Select(x => x.GetClientSize().Height).Max());
                }
                else
                {
                    return new Size(1, 1);
                }
            }
        }

        /// <summary>
        /// These calls go to the viewport for the layer type; a type missing from Viewports throws
        /// KeyNotFoundException.
        /// </summary>
        public double[] ClientToSpatial(DatasetLayerType LayerType, Size ClientSize, Point Coordinates) { return Viewports[LayerType].ClientToSpatial(ClientSize, Coordinates); }
        public double[] SpatialToClient(DatasetLayerType LayerType, Size ClientSize, Point Coordinates) { return Viewports[LayerType].SpatialToClient(ClientSize, Coordinates); }
        public void Move(DatasetLayerType LayerType, Size ClientSize, Point Last, Point Current) { Viewports[LayerType].Move(ClientSize, Last, Current); }
        public string GetCoordinateString(DatasetLayerType LayerType, Size ClientSize, Point Coordinates) { return Viewports[LayerType].GetCoordinateString(ClientSize, Coordinates); }
        public void Zoom(DatasetLayerType LayerType, Size ClientSize, Point Coordinates, double ZoomAmount) { Viewports[LayerType].Zoom(ClientSize, Coordinates, ZoomAmount); }

        public void RegisterClick(DatasetLayerType LayerType, Size ClientSize, Point Coordinates) { Viewports[LayerType].RegisterClick(ClientSize, Coordinates); }
        public double[] GetLastClick(DatasetLayerType LayerType) 
        { 
            // Returns the X and Y of the click most recently recorded by that layer's viewport.
            Point pt = Viewports[LayerType].LastClick;
            return new double[] { pt.X, pt.Y };
        }

        public double GetScale(DatasetLayerType LayerType) { return Viewports[LayerType].MetersPerPixel; }

        public ViewportSet Clone(bool toSave = false)
        {
            // By default the clone is a live set with a new ID and an entry in AllSets.
            return new ViewportSet(this, toSave);
        }
    }
}
