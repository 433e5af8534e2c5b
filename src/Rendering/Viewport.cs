/*
 * Maps between window pixels and spatial coordinates for pan-and-zoom views, and drives a
 * background pass that works out which map features fall in view. The abstract Viewport holds the
 * centre Origin and the MetersPerPixel scale, the shared scale-bar labels, and the three-value
 * binary form written by ToStream and read back by the BinaryReader constructors.
 * CartesianViewport keeps Origin in plain meters. LambertViewport keeps Origin as longitude and
 * latitude and rebuilds its Lambert projection around it whenever it moves. Every Move, Zoom,
 * SetLocation or Refresh on a LambertViewport asks a single worker thread to rebuild per-record
 * visibility textures for shapefile packages and placemark sets, then swaps them in and requests a
 * rerender.
 */
using GURU2.Utilities;
using SlimDX;
using SlimDX.Direct3D11;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;

namespace GURU2.Rendering
{
    namespace Viewports
    {
        /// <summary>
        /// Flat view where Origin is the spatial point at the window centre, measured in meters,
        /// and every pixel spans MetersPerPixel meters on both axes.
        /// </summary>
        public class CartesianViewport : Viewport
        {
            public CartesianViewport(ViewportSet Parent, Point Origin, double Scale)
            {
                this.Parent = Parent;
                this.Origin = Origin;
                this.MetersPerPixel = Scale;

                TickLabel = Renderer.OpenSans.labelFactory.GenerateStaticLabelVBO(new float[] { 1, -1 }, new float[] { 0, 0 },
                    "1km ticks", Renderer.BaseScaleLabelFontSize, LabelAnchorPoint.BottomRight);
                TickLabelBackground = new OverlayPrimitiveGeometry(new float[] { 1, -1 }, new float[] { 0, 0 }, new float[] { TickLabel.PointWidth, 15 }, new float[] { 0, 0 }, new float[] { 0, 0, 0, 0.5f });
            }

            /// <summary>
            /// Reads Origin.X, Origin.Y and MetersPerPixel in the order ToStream writes them.
            /// </summary>
            public CartesianViewport(ViewportSet Parent, BinaryReader br)
            {
                this.Parent = Parent;
                this.Origin = new Point(br.ReadDouble(), br.ReadDouble());
                this.MetersPerPixel = br.ReadDouble();
            }

            public override void Refresh(Size ClientSize)
            {
            }

            public override double[] ClientToSpatial(Size ClientSize, Point Coordinates)
            {
                // Finds the spatial left and bottom edges, then adds the pixel offset in meters
                // with Y flipped, because client Y grows downward. For an 800x600 client with
                // Origin (0,0) and 10 m per pixel, pixel (0,0) gives edges -4000 and -3000 and
                // maps to (-4000, 3000).
                double originX = this.Origin.X - (ClientSize.Width / 2) * this.MetersPerPixel;
                double originY = this.Origin.Y - (ClientSize.Height / 2) * this.MetersPerPixel;

                double NewX = originX + Coordinates.X / ClientSize.Width * (this.MetersPerPixel * ClientSize.Width);
                double NewY = originY + (ClientSize.Height - (Coordinates.Y)) / ClientSize.Height * (this.MetersPerPixel * ClientSize.Height);

                return new double[] { NewX, NewY };
            }

            public override double[] SpatialToClient(Size ClientSize, Point Coordinates)
            {
                // Exact inverse of ClientToSpatial: the offset from Origin in pixels is added to
                // the window centre, and Y is subtracted so north points up.
                double dx = (Coordinates.X - this.Origin.X) / this.MetersPerPixel;
                double dy = (Coordinates.Y - this.Origin.Y) / this.MetersPerPixel;

                double x = (ClientSize.Width / 2) + dx;
                double y = (ClientSize.Height / 2) - (dy);

                return new double[] { x, y };
            }

            public override void Move(Size ClientSize, Point Last, Point Current)
            {
                // The drag delta in pixels is turned into meters and applied against the drag, so
                // the content follows the pointer; Y uses the opposite sign because screen Y
                // points down.
                double dx = (Current.X - Last.X) * this.MetersPerPixel;
                double dy = (Current.Y - Last.Y) * this.MetersPerPixel;

                Point moveBy = new Point(this.Origin.X - dx, this.Origin.Y + dy);

                this.Origin = moveBy;
            }
            public override void Zoom(Size ClientSize, Point Coordinates, double ZoomAmount)
            {
                // Keeps the spatial point under the pointer fixed. It saves that point, scales
                // MetersPerPixel by (1 + ZoomAmount), rebuilds the left and bottom edges so the
                // pointer's fractional position lands on the saved point, then converts those
                // edges back to a centre. Values between -1 and 0 zoom in; positive values zoom
                // out.
                double TargetX = Coordinates.X / ClientSize.Width;
                double TargetY = (ClientSize.Height - (Coordinates.Y)) / ClientSize.Height;
                double[] PriorCoords = this.ClientToSpatial(ClientSize, Coordinates);

                this.MetersPerPixel *= (1.0 + ZoomAmount);

                double originX = PriorCoords[0] - TargetX * ClientSize.Width * this.MetersPerPixel;
                double originY = PriorCoords[1] - TargetY * ClientSize.Height * this.MetersPerPixel;

                this.Origin = new Point(originX + (ClientSize.Width / 2) * this.MetersPerPixel, originY + (ClientSize.Height / 2) * this.MetersPerPixel);
            }

            public override void RegisterClick(Size ClientSize, Point Coordinates)
            {
                // LastClick holds spatial coordinates, not pixels.
                double[] click = this.ClientToSpatial(ClientSize, Coordinates);
                LastClick = new Point(click[0], click[1]);
            }

            public override string GetCoordinateString(Size ClientSize, Point Coordinates)
            {
                return "";
            }
        }

        /// <summary>
        /// Geographic view where Origin is (longitude, latitude) in degrees and pixel offsets from
        /// the window centre are projected meters. The projection is rebuilt from Origin each time
        /// Origin changes, because ClientToSpatial and SpatialToClient treat projected (0,0) as the
        /// client centre.
        /// </summary>
        public class LambertViewport : Viewport
        {
            public LambertViewport(ViewportSet Parent, Point Origin, double Scale)
            {
                this.Parent = Parent;

                this.Origin = Origin;
                this.MetersPerPixel = Scale;

                this.projection = new GIS.Projections.Lambert(Origin.Y, Origin.X, Origin.Y);

                TickLabel = Renderer.OpenSans.labelFactory.GenerateStaticLabelVBO(new float[] { 1, -1 }, new float[] { -3, 3 },
                    "1km ticks", Renderer.BaseScaleLabelFontSize, LabelAnchorPoint.BottomRight);
                TickLabelBackground = new OverlayPrimitiveGeometry(new float[] { 1, -1 },
                                                                   new float[] { -(TickLabel.PointWidth + 6) * Renderer.BaseScaleLabelFontSize / 12, 0 },
                                                                   new float[] { (TickLabel.PointWidth + 6) * Renderer.BaseScaleLabelFontSize / 12, Renderer.BaseScaleLabelFontSize + 5 },
                                                                   new float[] { 0, 0 },
                                                                   new float[] { 0, 0, 0, 0.5f });
            }

            /// <summary>
            /// With toSave set, only Origin and MetersPerPixel are copied, which is all ToStream
            /// needs, and no projection, labels or textures are created.
            /// </summary>
            public LambertViewport(ViewportSet Parent, LambertViewport src, bool toSave = false)
            {
                this.Parent = Parent;
                this.Origin = src.Origin;
                this.MetersPerPixel = src.MetersPerPixel;
                if (toSave)
                    return;

                this.projection = new GIS.Projections.Lambert(Origin.Y, Origin.X, Origin.Y);
                TickLabel = Renderer.OpenSans.labelFactory.GenerateStaticLabelVBO(new float[] { 1, -1 }, new float[] { -3, 3 },
                    "1km ticks", Renderer.BaseScaleLabelFontSize, LabelAnchorPoint.BottomRight);
                TickLabelBackground = new OverlayPrimitiveGeometry(new float[] { 1, -1 },
                                                                   new float[] { -(TickLabel.PointWidth + 6) * Renderer.BaseScaleLabelFontSize / 12, 0 },
                                                                   new float[] { (TickLabel.PointWidth + 6) * Renderer.BaseScaleLabelFontSize / 12, Renderer.BaseScaleLabelFontSize + 5 },
                                                                   new float[] { 0, 0 },
                                                                   new float[] { 0, 0, 0, 0.5f });

                // Each source texture is cloned rather than shared, because the source's worker
                // disposes its own textures when it swaps in new ones; null shapefile entries stay
                // null.
                this.VisibilityTextures_SHP = new Dictionary<string, TextureObject2D>();
                foreach (var kvp in src.VisibilityTextures_SHP)
                {
                    this.VisibilityTextures_SHP.Add(kvp.Key, kvp.Value == null ? null : kvp.Value.Clone());
                }
                this.VisibilityTextures_PLC = new List<TextureObject2D>();
                foreach (var tex in src.VisibilityTextures_PLC)
                {
                    this.VisibilityTextures_PLC.Add(tex.Clone());
                }
            }

            public LambertViewport(ViewportSet Parent, BinaryReader br)
            {
                this.Parent = Parent;

                this.Origin = new Point(br.ReadDouble(), br.ReadDouble());
                this.MetersPerPixel = br.ReadDouble();
            }

            /// <summary>
            /// The scale is clamped first so the visibility pass uses the final scale. The update
            /// runs on the background visibility worker.
            /// </summary>
            public override void Refresh(Size ClientSize)
            {
                this.ConstrainByArc(ClientSize);
                this.FeaturesInvalid = true;
                UpdateVisibleFeaturesAsync();
            }

            /// <summary>
            /// Same as Refresh(Size) but sized to the parent's largest render surface.
            /// </summary>
            public void Refresh()
            {
                this.ConstrainByArc(this.Parent.GetMaxRenderSurfaceSize());
                this.FeaturesInvalid = true;
                UpdateVisibleFeaturesAsync();
            }

            /// <summary>
            /// Volatile because the UI thread sets these and the worker thread reads them.
            /// FeaturesInvalid means another pass is needed, and ThreadActive means a worker is
            /// already running.
            /// </summary>
            volatile bool FeaturesInvalid = false;
            volatile bool ThreadActive = false;

            void UpdateVisibleFeaturesAsync()
            {
                // Under the lock, a request only marks the work invalid if a worker is running, so
                // a burst of moves launches one thread rather than one per move.
                lock (this)
                {
                    this.FeaturesInvalid = true;
                    if (!this.ThreadActive)
                    {
                        this.ThreadActive = true;
                        GURU.Core.Threading.Wrapper<bool> launched = new GURU.Core.Threading.Wrapper<bool>();
                        GURU.Core.Threading.ThreadManager.LaunchThread(this.UpdateVisibleFeatures, ref launched, "visible features", System.Threading.ThreadPriority.Normal);
                    }
                }
            }

            /// <summary>
            /// Worker body: rebuilds visibility textures for every loaded shapefile package and
            /// placemark set from the current view bounds, publishes them, then frees the previous
            /// set.
            /// </summary>
            void UpdateVisibleFeatures()
            {
                while (this.FeaturesInvalid)
                {
                    // The flag is cleared at the start of each pass, so any request arriving while
                    // the pass runs forces one more pass with the newer view.
                    FeaturesInvalid = false;
                    // Uses the parent's largest surface so the bounds cover every attached render
                    // target.
                    Size ClientSize = this.Parent.GetMaxRenderSurfaceSize();
                    ClientSize = new Size(ClientSize.Width, ClientSize.Height);

                    // Samples the four corners plus the top and bottom middles, because in a conic
                    // view the screen edges are curves in latitude and longitude.
                    double[] BL = this.ClientToSpatial(ClientSize, new Point(0, ClientSize.Height));
                    double[] BR = this.ClientToSpatial(ClientSize, new Point(ClientSize.Width, ClientSize.Height));
                    double[] TL = this.ClientToSpatial(ClientSize, new Point(0, 0));
                    double[] TR = this.ClientToSpatial(ClientSize, new Point(ClientSize.Width, 0));
                    double[] BM = this.ClientToSpatial(ClientSize, new Point(ClientSize.Width / 2, ClientSize.Height));
                    double[] TM = this.ClientToSpatial(ClientSize, new Point(ClientSize.Width / 2, 0));

                    double N, S, E, W;

                    // Meridians converge toward the pole, so the pole-side edge spans the widest
                    // longitude and its middle reaches the furthest latitude. North of the equator
                    // the top edge supplies N, E and W; south of it the bottom edge does.
                    if (this.projection.StandardParallel0 > 0)
                    {
                        N = TM[1];
                        E = TR[0];
                        W = TL[0];
                        S = BL[1];
                    }
                    else
                    {
                        S = BM[1];
                        E = BR[0];
                        W = BL[0];
                        N = TL[1];
                    }

                    Dictionary<string, TextureObject2D> newVisibilityTextures_SHP = new Dictionary<string, TextureObject2D>();

                    for (int p = 0; p < GIS.Geographer.ShapefilePackages.Count; p++)
                    {
                        var pkg = GIS.Geographer.ShapefilePackages[p];
                        if (pkg.LoadGeometry && pkg.SpatialIndex != null)
                        {
                            List<int> results;

                            // For example, W = 170 and E = -170 are queried as [170, 180] and
                            // [-180, -170], and the hits are concatenated.
                            if (W > E) //crosses 180
                            {
                                results = pkg.SpatialIndex.Intersects(new GIS.RTree.Rectangle((float)W, (float)S, 180, (float)N));
                                results = results.Concat(pkg.SpatialIndex.Intersects(new GIS.RTree.Rectangle(-180, (float)S, (float)E, (float)N))).ToList();
                            }
                            else
                            {
                                results = pkg.SpatialIndex.Intersects(new GIS.RTree.Rectangle((float)W, (float)S, (float)E, (float)N));
                            }

                            //check for visibility
                            int xmax = 4096;
                            // Records are laid out 4096 per texture row, so record index i sits at
                            // (i % 4096, i / 4096). Index 5000 lands at x = 904, y = 1, and 10000
                            // records need ceil(10000/4096) = 3 rows.
                            int ymax = (int)Math.Ceiling((double)pkg.Records / (double)xmax);
                            float[,] vis = new float[xmax, ymax];

                            // A package with zero records gets a null entry instead of a texture,
                            // and renderers must allow for that.
                            if (ymax == 0)
                            {
                                newVisibilityTextures_SHP.Add(pkg.Name, null);
                                continue;
                            }

                            int x = 0, y = 0;
                            foreach (int key in results)
                            {
                                int index = (int)pkg.SpatialIndexIDMap[key] - 1;  //spatial indices from R-Tree are one-based because SQLite row indexers, IDMap semi-corrects them but now needs -1;
                                y = (int)((double)index / (double)xmax);
                                x = (int)index - (y * xmax);
                                vis[x, y] = 1.0f;
                            }

                            newVisibilityTextures_SHP.Add(pkg.Name, new TextureObject2D(vis));
                        }
                    }

                    // New textures are published before the old ones are disposed further down, so
                    // the shared field never points at freed textures.
                    Dictionary<string, TextureObject2D> oldVisibilityTextures_SHP = this.VisibilityTextures_SHP;
                    this.VisibilityTextures_SHP = newVisibilityTextures_SHP;

                    //PLC
                    double AzSeparation = AngleMath.GetCounterclockwiseAzimuthalSeparation(E, W);
                    double NSSeparation = N - S;
                    const int nsChunks = 5;
                    const int ewChunks = 5;
                    // Placemarks are searched in a 5x5 grid over the view. The longitude span is
                    // split into five equal columns starting at W, and the latitude span into five
                    // rows starting at S.
                    double chunk_ew = AzSeparation / ewChunks;
                    double chunk_ns = NSSeparation / nsChunks;

                    List<TextureObject2D> newVisibilityTextures_PLC = new List<TextureObject2D>();
                    for (int p = 0; p < GIS.Geographer.PlacemarkSets.Count; p++)
                    {
                        double thisS, thisN, thisW, thisE;

                        //check for visibility
                        const int xmax = 4096;
                        int ymax = (int)Math.Ceiling((double)GIS.Geographer.PlacemarkSets[p].Entries.Count / (double)xmax);
                        float[,] vis = new float[xmax, ymax];
                        int y = 0, x = 0;

                        for (int e = 0; e < ewChunks; e++)
                        {
                            thisW = W + chunk_ew * e;
                            thisE = W + chunk_ew * e + chunk_ew;
                            // Column edges past 180 wrap, so W = 170 with 8-degree columns gives a
                            // third column of -174 to -166.
                            thisW = thisW > 180 ? thisW - 360 : thisW;
                            thisE = thisE > 180 ? thisE - 360 : thisE;
                            for (int n = 0; n < nsChunks; n++)
                            {
                                thisN = S + chunk_ns * n + chunk_ns;
                                thisS = S + chunk_ns * n;
                                List<GIS.PlacemarkEntry> searchResults;

                                if (thisW > thisE) //crosses 180
                                {
                                    searchResults = GIS.Geographer.PlacemarkSets[p].SpatialIndex.Intersects(new GIS.RTree.Rectangle((float)thisW, (float)thisS, 180, (float)thisN));
                                    searchResults = searchResults.Concat(GIS.Geographer.PlacemarkSets[p].SpatialIndex.Intersects(new GIS.RTree.Rectangle(-180, (float)thisS, (float)thisE, (float)thisN))).ToList();
                                }
                                else
                                {
                                    searchResults = GIS.Geographer.PlacemarkSets[p].SpatialIndex.Intersects(new GIS.RTree.Rectangle((float)thisW, (float)thisS, (float)thisE, (float)thisN));
                                }

                                //aggressive culling of too many results; may change if needed.
                                searchResults = searchResults.OrderByDescending(delegate (GIS.PlacemarkEntry entry) { return entry.Population; }).Take(2).ToList();

                                // Each grid cell keeps at most its two most populous entries, so
                                // one set can mark at most 50 placemarks per pass.
                                foreach (var plc in searchResults)
                                {
                                    // Placemark IDs index the texture directly, with the same
                                    // 4096-wide layout used for shapefiles.
                                    int index = plc.ID;
                                    y = (int)((double)index / (double)xmax);
                                    x = index - (y * xmax);
                                    vis[x, y] = 1.0f;
                                }
                            }
                        }

                        //return the new visibility list
                        newVisibilityTextures_PLC.Add(new TextureObject2D(vis));
                    }


                    List<TextureObject2D> oldVisibilityTextures_PLC = this.VisibilityTextures_PLC;
                    this.VisibilityTextures_PLC = newVisibilityTextures_PLC;

                    // Rerender is requested once both new texture sets are in place and before the
                    // old ones are freed.
                    this.Parent.RerenderAttached();

                    //dispose of any old textures
                    if (oldVisibilityTextures_SHP != null)
                        foreach (var thisTex in oldVisibilityTextures_SHP.Values)
                        {
                            if (thisTex != null)
                                thisTex.Dispose();
                        }
                    if (oldVisibilityTextures_PLC != null)
                        foreach (var thisTex in oldVisibilityTextures_PLC)
                        {
                            if (thisTex != null)
                                thisTex.Dispose();
                        }

                    // Short pause between passes so rapid view changes don't keep the worker busy
                    // in back-to-back rebuilds.
                    System.Threading.Thread.Sleep(10);
                }

                // Rechecks under the lock: a request that arrived after the loop ended but saw
                // ThreadActive still true did not launch a thread, so it is relaunched here.
                lock (this)
                {
                    this.ThreadActive = false;
                    if (this.FeaturesInvalid)
                        UpdateVisibleFeaturesAsync();
                }
            }

            /// <summary>
            /// Converts the pixel to projected meters from the centre, with Y flipped, and inverts
            /// the projection. The result is [longitude, latitude], and the longitude is wrapped
            /// once into [-180, 180].
            /// </summary>
            public override double[] ClientToSpatial(Size ClientSize, Point Coordinates)
            {
                double dx = (-0.5 * ClientSize.Width * this.MetersPerPixel) + (Coordinates.X * this.MetersPerPixel);
                double dy = (-0.5 * ClientSize.Height * this.MetersPerPixel) + ((ClientSize.Height - Coordinates.Y) * this.MetersPerPixel);

                var spatial = projection.Inverse(dx, dy);

                if (spatial[0] < -180)
                    spatial[0] += 360;
                if (spatial[0] > 180)
                    spatial[0] -= 360;

                return spatial;
            }

            public override double[] SpatialToClient(Size Clientsize, Point Coordinates)
            {
                // Coordinates.X is longitude and Y is latitude; the projected meters are shifted
                // by half the client size and Y is flipped back to screen orientation.
                var xy = projection.Forward(Coordinates.X, Coordinates.Y);

                double x = (xy[0] - (-0.5 * Clientsize.Width * this.MetersPerPixel)) / this.MetersPerPixel;
                double y = Clientsize.Height - ((xy[1] - (-0.5 * Clientsize.Height * this.MetersPerPixel)) / this.MetersPerPixel);

                return new double[] { x, y };
            }

            /// <summary>
            /// Longitude is wrapped by a single 360-degree step. NaN or infinite positions are
            /// ignored and the old origin kept, but MPP is applied either way without the
            /// MinMPP/MaxMPP clamp that Zoom uses.
            /// </summary>
            public void SetLocation(double newLon, double newLat, double MPP)
            {
                if (newLon > 180)
                    newLon -= 360;
                if (newLon < -180)
                    newLon += 360;

                if (!(double.IsNaN(newLon) || double.IsNaN(newLat) || double.IsInfinity(newLon) || double.IsInfinity(newLat)))
                {
                    this.Origin = new Point(newLon, newLat);
                    projection = new GIS.Projections.Lambert(this.Origin.Y, this.Origin.X, Origin.Y);
                }

                this.MetersPerPixel = MPP;

                UpdateVisibleFeaturesAsync();
                GIS.OpenStreetMap.TriggerSampling();
            }

            /// <summary>
            /// Pans by the change in longitude and latitude between the two pointer positions,
            /// rather than in pixels, so the pan follows the projection's distortion.
            /// </summary>
            public override void Move(Size ClientSize, Point Last, Point Current)
            {
                double ldx = (-0.5 * ClientSize.Width * this.MetersPerPixel) + (Last.X * this.MetersPerPixel);
                double ldy = (-0.5 * ClientSize.Height * this.MetersPerPixel) + ((ClientSize.Height - Last.Y) * this.MetersPerPixel);

                double cdx = (-0.5 * ClientSize.Width * this.MetersPerPixel) + (Current.X * this.MetersPerPixel);
                double cdy = (-0.5 * ClientSize.Height * this.MetersPerPixel) + ((ClientSize.Height - Current.Y) * this.MetersPerPixel);

                var lspatial = projection.Inverse(ldx, ldy);
                var cspatial = projection.Inverse(cdx, cdy);

                double dLon = AngleMath.GetSignedAzimuthalSeparation(cspatial[0], lspatial[0]);
                double dLat = AngleMath.GetSignedAzimuthalSeparation(cspatial[1], lspatial[1]);

                double margin = 10;
                double arc = 40030173.59204114;
                // Latitude is held at least 10 degrees plus half the screen height (in degrees)
                // away from each pole. With a 600-pixel height at 1000 m per pixel, 300,000 m
                // against the circumference constant is about 2.70 degrees, so MaxLat is about
                // 77.3.
                double halfHeightInDegrees = 0.5 * ClientSize.Height * MetersPerPixel / (arc);
                halfHeightInDegrees = halfHeightInDegrees * 360d;
                double MaxLat = 90 - margin - halfHeightInDegrees;

                double lonShifted = this.Origin.X + dLon;
                if (lonShifted > 180)
                    lonShifted -= 360;
                if (lonShifted < -180)
                    lonShifted += 360;

                double latShifted = this.Origin.Y + dLat;
                if (latShifted > MaxLat)
                    latShifted = MaxLat;
                if (latShifted < -1 * MaxLat)
                    latShifted = -1 * MaxLat;

                // A NaN or infinite result leaves the view unchanged and skips the visibility and
                // map-tile refresh.
                if (double.IsNaN(lonShifted) || double.IsNaN(latShifted) || double.IsInfinity(lonShifted) || double.IsInfinity(latShifted))
                    return;

                this.Origin = new Point(lonShifted, latShifted);
                projection = new GIS.Projections.Lambert(this.Origin.Y, this.Origin.X, Origin.Y);

                UpdateVisibleFeaturesAsync();
                GIS.OpenStreetMap.TriggerSampling();
            }

            public override void Zoom(Size ClientSize, Point Coordinates, double ZoomAmount)
            {
                // Saves the longitude and latitude under the pointer before rescaling, so the view
                // can be shifted back under the pointer afterwards.
                double[] NW = this.ClientToSpatial(ClientSize, Coordinates);

                this.MetersPerPixel *= (1.0 + ZoomAmount);

                // Clamped to MinMPP and MaxMPP before ConstrainByArc, which may reduce the scale
                // further for tall windows.
                if (this.MetersPerPixel < this.MinMPP)
                    this.MetersPerPixel = this.MinMPP;

                if (this.MetersPerPixel > this.MaxMPP)
                    this.MetersPerPixel = this.MaxMPP;

                //less than minimal latitude
                ConstrainByArc(ClientSize);

                double margin = 10;
                double arc = 40030173.59204114;
                double halfHeightInDegrees = 0.5 * ClientSize.Height * MetersPerPixel / (arc);
                halfHeightInDegrees = halfHeightInDegrees * 360d;
                double MaxLat = 90 - margin - halfHeightInDegrees;

                // Only the origin's own hemisphere limit is checked, using the MaxLat recomputed
                // for the new scale, and the projection is rebuilt if the origin moves.
                if (this.Origin.Y > 0)
                {
                    if (this.Origin.Y > MaxLat)
                    {
                        this.Origin = new Point(this.Origin.X, MaxLat);
                        this.projection = new GIS.Projections.Lambert(this.Origin.Y, this.Origin.X, Origin.Y);
                    }
                }
                else
                {
                    if (this.Origin.Y < MaxLat * -1)
                    {
                        this.Origin = new Point(this.Origin.X, MaxLat * -1);
                        this.projection = new GIS.Projections.Lambert(this.Origin.Y, this.Origin.X, Origin.Y);
                    }
                }

                // Moves Origin by the degree difference between the pointer's old and new
                // positions, pulling the saved point back under the pointer.
                double[] NWafter = this.ClientToSpatial(ClientSize, Coordinates);
                double originX = this.Origin.X - (NWafter[0] - NW[0]);
                double originY = this.Origin.Y - (NWafter[1] - NW[1]);

                if (!(double.IsNaN(originX) || double.IsNaN(originY) || double.IsInfinity(originX) || double.IsInfinity(originY)))
                {
                    this.Origin = new Point(originX, originY);
                    projection = new GIS.Projections.Lambert(this.Origin.Y, this.Origin.X, Origin.Y);
                }

                UpdateVisibleFeaturesAsync();
                GIS.OpenStreetMap.TriggerSampling();
            }

            public override void RegisterClick(Size ClientSize, Point Coordinates)
            {
                double[] click = this.ClientToSpatial(ClientSize, Coordinates);
                LastClick = new Point(click[0], click[1]);

            }

            public override string GetCoordinateString(Size ClientSize, Point Coordinates)
            {
                double[] click = this.ClientToSpatial(ClientSize, Coordinates);
                // Eight decimals below one meter per pixel, six otherwise; latitude is printed
                // before longitude.
                string fmt = this.MetersPerPixel < 1.0 ? "0.00000000" : "0.000000";
                return click[1].ToString(fmt) + " " + click[0].ToString(fmt);
            }

            public double GetScaleDenominator()
            {
                // The denominator is MetersPerPixel divided by 0.0138889 inch expressed in meters.
                // At 1 m per pixel that is 1 / (0.0138889 / 39.3701) ≈ 2835.
                double inchesPerMeter = 39.3701d;
                double dpi = 0.013888888888888888 / inchesPerMeter;
                double ScaleDenominator = this.MetersPerPixel / dpi;

                return ScaleDenominator;
            }

            public GIS.Projections.Lambert projection;

            /// <summary>
            /// Only Zoom enforces these limits; SetLocation and the constructors accept any scale.
            /// </summary>
            public readonly double MinMPP = 0.01;
            public readonly double MaxMPP = 15000.00;

            void ConstrainByArc(Size ClientSize)
            {
                // Caps the window's half height at 30 degrees of arc by scaling MetersPerPixel
                // down in proportion. A 1000-pixel window at 10000 m per pixel spans 5,000,000 m,
                // or about 44.97 degrees, so the scale becomes 10000 × 30 / 44.97 ≈ 6672.
                double arc = 40030173.59204114;
                double halfHeightInDegrees = 0.5 * ClientSize.Height * MetersPerPixel / (arc);
                halfHeightInDegrees = halfHeightInDegrees * 360d;
                double maxIn = 30d;

                if (halfHeightInDegrees > maxIn)
                {
                    this.MetersPerPixel *= (maxIn / halfHeightInDegrees);
                    this.Parent.RerenderAttached();
                }
            }

            /// <summary>
            /// Converts a distance in meters to degrees of arc using the same circumference
            /// constant as ConstrainByArc.
            /// </summary>
            private double GetArcLength(double Meters)
            {
                double circumference = 40030173.59204114;
                double height = Meters / circumference * 360d;
                return height;
            }

            /// <summary>
            /// Replaced wholesale by the visibility worker, never edited in place, so a reader
            /// holding a reference sees one complete set.
            /// </summary>
            public Dictionary<string, TextureObject2D> VisibilityTextures_SHP;
            public List<TextureObject2D> VisibilityTextures_PLC;
        }

        /// <summary>
        /// Shared base for view types. Origin and MetersPerPixel define the view, and the static
        /// label lists are filled once by Initialize.
        /// </summary>
        public abstract class Viewport
        {
            public StaticLabelGeometry TickLabel;
            public OverlayPrimitiveGeometry TickLabelBackground;

            /// <summary>
            /// Parallel to TickSpacings: entry i of TickLabels and of TickLabelBackgrounds
            /// describes TickSpacings[i], and the imperial lists follow ImperialTickSpacings the
            /// same way.
            /// </summary>
            public static List<StaticLabelGeometry> TickLabels;
            public static List<OverlayPrimitiveGeometry> TickLabelBackgrounds;

            public static List<StaticLabelGeometry> ImperialTickLabels;
            public static List<OverlayPrimitiveGeometry> ImperialTickLabelBackgrounds;

            protected ViewportSet Parent;

            public abstract void Refresh(Size ClientSize);
            public abstract double[] ClientToSpatial(Size ClientSize, Point Coordinates);
            public abstract double[] SpatialToClient(Size ClientSize, Point Coordinates);
            public abstract void Move(Size ClientSize, System.Windows.Point Last, System.Windows.Point Current);
            public abstract string GetCoordinateString(Size ClientSize, Point Coordinates);
            public abstract void Zoom(Size ClientSize, Point Coordinates, double ZoomAmount);
            public abstract void RegisterClick(Size ClientSize, Point Coordinates);

            /// <summary>
            /// Starts at 1000, matching the "1km ticks" label the viewport constructors build.
            /// </summary>
            public double TickSpacing = 1000;
            public Point Origin { get; set; }
            public double MetersPerPixel { get; set; }
            public Point LastClick { get; protected set; }

            public static double PreferredTicksPerInch = 0.8;
            public static bool UseImperialUnits = false;
            /// <summary>
            /// Candidate spacings in meters, sorted from largest to smallest.
            /// </summary>
            public static double[] TickSpacings = new double[] {
            1000*1000,
            800*1000,
            500*1000,
            400*1000,
            300*1000,
            250*1000,
            200*1000,
            150*1000,
            100*1000,
            80*1000,
            50*1000,
            40*1000,
            30*1000,
            25*1000,
            20*1000,
            15*1000,
            10*1000,
            8*1000,
            5*1000,
            4*1000,
            3*1000,
            2.5*1000,
            2*1000,
            1.5*1000,

            1000,
            800,
            500,
            400,
            300,
            250,
            200,
            150,
            100,
            80,
            50,
            40,
            30,
            25,
            20,
            15,
            10,
            8,
            5,
            4,
            3,
            2.5,
            2,
            1.5,
            1,
            0.8, 0.5, 0.4, 0.3, 0.25, 0.2, 0.15 };

            public static double[] ImperialTickSpacings = new double[] {
            1000*1000,
            800*1000,
            500*1000,
            400*1000,
            300*1000,
            250*1000,
            200*1000,
            150*1000,
            100*1000,
            80*1000,
            50*1000,
            40*1000,
            30*1000,
            25*1000,
            20*1000,
            15*1000,
            10*1000,
            8*1000,
            5*1000,
            4*1000,
            3*1000,
            2.5*1000,
            2*1000,
            1.5*1000,

            1000,
            800,
            500,
            400,
            300,
            250,
            200,
            150,
            100,
            80,
            50,
            40,
            30,
            25,
            20,
            15,
            10,
            8,
            5,
            4,
            3,
            2.5,
            2,
            1.5,
            1};

            /// <summary>
            /// Builds one label and one translucent background per spacing, in table order.
            /// Renderer.OpenSans must already be loaded before this runs.
            /// </summary>
            public static void Initialize()
            {
                TickLabels = new List<StaticLabelGeometry>();
                TickLabelBackgrounds = new List<OverlayPrimitiveGeometry>();
                foreach (var tickspacing in TickSpacings)
                {
                    double adjSpacing = tickspacing;
                    string unit = "m";

                    int hasFraction = 0;
                    // Spacings of 1000 m or more are shown in kilometres, so 2500 becomes "2.5km
                    // ticks".
                    if (tickspacing >= 1000)
                    {
                        if (adjSpacing % 1000 > 0.000001)
                            hasFraction = 1;

                        adjSpacing /= 1000.0;
                        unit = "km";
                    }
                    // Spacings under one meter are shown in centimetres, so 0.25 becomes "25cm
                    // ticks".
                    if (tickspacing < 1)
                    {
                        adjSpacing /= 0.01;
                        unit = "cm";
                    }
                    // Any non-whole value gets one decimal ("n1"), whole values none ("n0"). Both
                    // formats insert the culture's group separator, so 1000 km reads "1,000km
                    // ticks".
                    if (Math.Abs(adjSpacing - Math.Round(adjSpacing)) > 0.000001)
                        hasFraction = 1;

                    string spacingLabel = "";
                    if (hasFraction == 1)
                    {
                        spacingLabel = String.Format("{0:n1}", adjSpacing);
                    }
                    else
                    {
                        spacingLabel = String.Format("{0:n0}", adjSpacing);
                    }

                    spacingLabel = spacingLabel + unit + " ticks";

                    var ticklabel = Renderer.OpenSans.labelFactory.GenerateStaticLabelVBO(new float[] { 1, -1 }, new float[] { -3, 3 },
                                                                                          spacingLabel, Renderer.BaseScaleLabelFontSize, LabelAnchorPoint.BottomRight);
                    // The background is the label width plus 6 points of padding, scaled by font
                    // size over 12, and the font size plus 5 tall. A 60-point label at size 12
                    // gives a 66 by 17 box.
                    var ticklabelbg = new OverlayPrimitiveGeometry(new float[] { 1, -1 },
                                                                       new float[] { -(ticklabel.PointWidth + 6) * Renderer.BaseScaleLabelFontSize / 12, 0 },
                                                                       new float[] { (ticklabel.PointWidth + 6) * Renderer.BaseScaleLabelFontSize / 12, Renderer.BaseScaleLabelFontSize + 5 },
                                                                       new float[] { 0, 0 },
                                                                       new float[] { 0, 0, 0, 0.5f });
                    Viewport.TickLabels.Add(ticklabel);
                    Viewport.TickLabelBackgrounds.Add(ticklabelbg);
                }

                ImperialTickLabels = new List<StaticLabelGeometry>();
                ImperialTickLabelBackgrounds = new List<OverlayPrimitiveGeometry>();
                // Imperial values are printed as they stand with "mi", so 2.5 reads "2.5mi ticks".
                foreach (var tickspacing in ImperialTickSpacings)
                {
                    string unit = "mi";

                    int hasFraction = 0;
                    if (Math.Abs(tickspacing - Math.Round(tickspacing)) > 0.000001)
                        hasFraction = 1;
                    string spacingLabel = "";
                    if (hasFraction == 1)
                    {
                        spacingLabel = String.Format("{0:n1}", tickspacing);
                    }
                    else
                    {
                        spacingLabel = String.Format("{0:n0}", tickspacing);
                    }

                    spacingLabel = spacingLabel + unit + " ticks";

                    var ticklabel = Renderer.OpenSans.labelFactory.GenerateStaticLabelVBO(new float[] { 1, -1 }, new float[] { -3, 3 },
                                                                                          spacingLabel, Renderer.BaseScaleLabelFontSize, LabelAnchorPoint.BottomRight);
                    var ticklabelbg = new OverlayPrimitiveGeometry(new float[] { 1, -1 },
                                                                       new float[] { -(ticklabel.PointWidth + 6) * Renderer.BaseScaleLabelFontSize / 12, 0 },
                                                                       new float[] { (ticklabel.PointWidth + 6) * Renderer.BaseScaleLabelFontSize / 12, Renderer.BaseScaleLabelFontSize + 5 },
                                                                       new float[] { 0, 0 },
                                                                       new float[] { 0, 0, 0, 0.5f });
                    Viewport.ImperialTickLabels.Add(ticklabel);
                    Viewport.ImperialTickLabelBackgrounds.Add(ticklabelbg);
                }
            }

            /// <summary>
            /// Writes the three values that the BinaryReader constructors read back, in the same
            /// order.
            /// </summary>
            public void ToStream(BinaryWriter bw)
            {
                bw.Write(this.Origin.X);
                bw.Write(this.Origin.Y);
                bw.Write(this.MetersPerPixel);
            }

            protected Viewport()
            {

            }
        }
    }
}
