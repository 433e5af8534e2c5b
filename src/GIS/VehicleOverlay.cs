/*
 * Shows a moving object as points labelled with its name, each visible from its own fix time. The
 * points come either from a location set with DateTime times or from positions with Unix-second
 * times. Each fix lasts until the next one, and the last fix lasts for the median gap rounded up.
 * Draw uses polygon icons if UsePolygons has built them. Otherwise it draws the points twice,
 * first a larger border and then the fill, and it draws the labels after either choice.
 * PolygonIcons is swapped and read under one lock shared by UsePolygons and the drawing path.
 */
namespace GURU2.GIS
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
	using System.Windows;
    using System.Windows.Media;
	using SlimDX;
    using SlimDX.Direct3D11;
	using GURU2.Rendering;
	using GURU2.Data;
    using GURU2.Data.Datasets;
    using System.Drawing;
	using System.Drawing.Imaging;
    using GURU.Core.ALPACAS;
    using GURU.Core;

    public class VehicleOverlay : Overlay
    {
        public GISGeometry4D PointGeometry;
		public PolygonGeometry PolygonGeometry;
		public TemporalPlaceLabelGeometry LabelGeometry;
		public TemporalPlaceLabelGeometry ShortLabelGeometry;
        public GISGeometry4D TrailGeometry;
		public List<TrackFix> Fixes;
        /// <summary>
        /// This value is handed to PolygonTrackBuilder.Build. The BasicLocationSet constructor
        /// replaces the default 3600 with the median fix gap rounded up.
        /// </summary>
        public uint TailDuration = 3600;

        public System.Drawing.Color Border = System.Drawing.Color.Black;
        public System.Drawing.Color Fill = System.Drawing.Color.White;
        /// <summary>
        /// The border pass draws at Radius + 2 and the fill at Radius, each divided by the window
        /// size and scaled by DPIScale. With Radius 6, a window width of 1200 and a DPI scale of 1,
        /// the border half-width is 8/1200.
        /// </summary>
        public float Radius = 6;

        /// <summary>
        /// Both subclasses in this document use this constructor implicitly and set the geometry
        /// fields themselves.
        /// </summary>
        protected VehicleOverlay()
        {
        }

		public VehicleOverlay(string Name, BasicLocationSet bls)
		{
			FileName = "";
			this.Name = Name;
            
			var diffs = new List<double>(bls.Locations.Length);
			for (int i = 0; i < bls.Locations.Length - 1; i++)
				diffs.Add((bls.Locations[i + 1].Time - bls.Locations[i].Time).TotalSeconds);
			diffs = diffs.OrderBy(x => x).ToList();
			double med = diffs[diffs.Count / 2];

			// DateTime subtraction ignores Kind, so each location time is counted against this
			// epoch as if both used the same clock.
			DateTime _Epoch = new DateTime(1970, 1, 1);
            UnixTime = (uint)((bls.Locations[0].Time - _Epoch).TotalSeconds);
            // The overlay ends at the last fix time plus the median gap, measured in seconds from
            // the first fix.
            Duration = (uint)((bls.Locations[bls.Locations.Length - 1].Time.AddSeconds(med) - bls.Locations[0].Time).TotalSeconds);

			var lat = new int[bls.Locations.Length];
			var lon = new int[bls.Locations.Length];
			var coord = new double[bls.Locations.Length][];
			var loc = new int[bls.Locations.Length];
			var time = new uint[bls.Locations.Length];
			var dur = new uint[bls.Locations.Length];
			var label = new string[bls.Locations.Length];
			var swidth = new float[bls.Locations.Length];
			for (int i = 0; i < bls.Locations.Length - 1; i++)
			{
				lat[i] = (int)(bls.Locations[i].Latitude * 23860929.422222223);
				lon[i] = (int)(bls.Locations[i].Longitude * 11930464.711111112);
				coord[i] = new double[2] { bls.Locations[i].Longitude, bls.Locations[i].Latitude };
				loc[i] = i;
				time[i] = (uint)((bls.Locations[i].Time - _Epoch).TotalSeconds);
				// Both times are truncated to whole seconds before subtracting. Fix times of 10.9
				// s and 20.2 s therefore give 20 - 10 = 10.
				dur[i] = (uint)((bls.Locations[i + 1].Time - _Epoch).TotalSeconds) - (uint)((bls.Locations[i].Time - _Epoch).TotalSeconds);
				label[i] = this.Name;
				swidth[i] = 14;
			}
			int last = lat.Length - 1;
			lat[last] = (int)(bls.Locations[last].Latitude * 23860929.422222223);
			lon[last] = (int)(bls.Locations[last].Longitude * 11930464.711111112);
			coord[last] = new double[2] { bls.Locations[last].Longitude, bls.Locations[last].Latitude };
			loc[last] = last;
			time[last] = (uint)((bls.Locations[last].Time - _Epoch).TotalSeconds);
			// The median is rounded up with no minimum, so a median of 2.5 s gives 3 and a median
			// of 0 gives 0.
			dur[last] = (uint)Math.Ceiling(med);
			label[last] = this.Name;
			swidth[last] = 14;

			PointGeometry = new GISGeometry4D(GISTopology.Points, IndexBitWidth.int32, lat, lon, loc, time, dur);

			LabelGeometry = Renderer.OpenSans.labelFactory.GenerateTemporalPlaceLabelVBO(coord.ToList(), swidth.ToList(), label.ToList(), time.ToList(), dur.ToList());

			// Unlike the point arrays, Fixes holds every location including the last. Of the
			// constructors shown, only this one fills Fixes, so only these overlays can get
			// polygon icons from UsePolygons.
			Fixes = new List<TrackFix>(bls.Locations.Length);
			for (int i = 0; i < bls.Locations.Length; i++)
				Fixes.Add(new TrackFix(0, (uint)((bls.Locations[i].Time - _Epoch).TotalSeconds), i, bls.Locations[i].Latitude, bls.Locations[i].Longitude));
            TailDuration = (uint)Math.Ceiling(med);
		}

        public VehicleOverlay(string Name, ALPACASPosition[] bls)
		{
			FileName = "";
			this.Name = Name;

            // The times here are already Unix seconds, so the gaps need no epoch conversion. The
            // median is taken the same way as in the other constructor, and a single position
            // makes the index throw.
            var diffs = new List<double>(bls.Length);
			for (int i = 0; i < bls.Length - 1; i++)
				diffs.Add(bls[i + 1].Time - bls[i].Time);
			diffs = diffs.OrderBy(x => x).ToList();
			double med = diffs[diffs.Count / 2];

            UnixTime = bls[0].Time;
            Duration = (uint)((bls[bls.Length - 1].Time + med - bls[0].Time));

			var lat = new int[bls.Length];
			var lon = new int[bls.Length];
			var coord = new double[bls.Length][];
			var loc = new int[bls.Length];
			var time = new uint[bls.Length];
			var dur = new uint[bls.Length];
			var label = new string[bls.Length];
			var swidth = new float[bls.Length];
			for (int i = 0; i < bls.Length - 1; i++)
			{
				lat[i] = (int)(bls[i].Latitude * 23860929.422222223);
				lon[i] = (int)(bls[i].Longitude * 11930464.711111112);
				coord[i] = new double[2] { bls[i].Longitude, bls[i].Latitude };
				loc[i] = i;
				time[i] = bls[i].Time;
				// Every point except the last stays visible until the next fix starts.
				dur[i] = (uint)(bls[i + 1].Time - bls[i].Time);
				label[i] = this.Name;
				swidth[i] = 14;
			}
			int last = lat.Length - 1;
			lat[last] = (int)(bls[last].Latitude * 23860929.422222223);
			lon[last] = (int)(bls[last].Longitude * 11930464.711111112);
			coord[last] = new double[2] { bls[last].Longitude, bls[last].Latitude };
			loc[last] = last;
			time[last] = bls[last].Time;
            // The last fix has no successor, so it stays visible for the median gap rounded up.
            dur[last] = (uint)Math.Ceiling(med);
			label[last] = this.Name;
			swidth[last] = 14;

			PointGeometry = new GISGeometry4D(GISTopology.Points, IndexBitWidth.int32, lat, lon, loc, time, dur);

			LabelGeometry = Renderer.OpenSans.labelFactory.GenerateTemporalPlaceLabelVBO(coord.ToList(), swidth.ToList(), label.ToList(), time.ToList(), dur.ToList());
		}

		/// <summary>
		/// This lock guards PolygonIcons while it is replaced in UsePolygons and drawn in
		/// DrawPolygonIcons.
		/// </summary>
		readonly object PolygonLock = new object();
		public PolygonGeometry4D PolygonIcons;

        /// <summary>
        /// The new icons are built outside the lock, so the lock is held only for the swap. A null
        /// style, empty Fixes or missing Polygon4D support still runs the swap with null, which
        /// disposes and clears any existing icons. Disposing the old icons while holding the lock
        /// keeps a concurrent draw from using a released buffer. RerenderAll then redraws the views
        /// with the change.
        /// </summary>
        public void UsePolygons(PolygonTrackStyle style)
        {
            PolygonGeometry4D gem = null;
            if (style != null && Fixes != null && Fixes.Count > 0 && Renderer.Polygon4DAvailable)
            {
                gem = PolygonTrackBuilder.Build(Fixes, style, TailDuration);
            }
            lock (PolygonLock)
            {
                if (PolygonIcons != null)
                    PolygonIcons.Dispose();
                PolygonIcons = gem;
            }
            Renderer.RerenderAll();
        }

        /// <summary>
        /// Returns true only when icons exist and Polygon4D is available; that result tells Draw to
        /// skip the point passes. The polygon pass takes its scale, time and depth from the TXT_
        /// effect variables, so these are set before the fill pass is applied.
        /// </summary>
        bool DrawPolygonIcons(int UnixTime, RenderSurface rs)
		{
			lock (PolygonLock)
			{
				var pg = PolygonIcons;
				if (pg != null && Renderer.Polygon4DAvailable)
				{
					Renderer.TXT_MetersPerPoint.Set(((float)rs.viewport.GetScale(DatasetLayerType.GeoPPI)));
					Renderer.TXT_CurrentTime.Set(UnixTime);
					Renderer.TXT_FilterVisibility.Set(0.0f);
					Renderer.TXT_DrawDepth.Set(0);

					Renderer.ResetPolygon4DVariables();
					Renderer.device.ImmediateContext.InputAssembler.PrimitiveTopology = PrimitiveTopology.PointList;
					Renderer.device.ImmediateContext.InputAssembler.InputLayout = Renderer.TXT_GeographicalPolygon4DInputLayout;
					Renderer.device.ImmediateContext.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(pg.VertexBuffer, pg.VertexSize, 0));
					Renderer.TXT_RenderGeographicalPolygon4DFill.GetPassByIndex(0).Apply(Renderer.device.ImmediateContext);
					Renderer.device.ImmediateContext.Draw(pg.VertexCount, 0);

					return true;
				}
				return false;
			}
		}

        /// <summary>
        /// When no icons are drawn, the points go through the technique twice with the same vertex
        /// buffer. The first run uses the border colour at Radius + 2, and the second overdraws it
        /// with the fill colour at Radius, which leaves a ring of border around each point. Labels
        /// are drawn afterwards in both cases.
        /// </summary>
        public override void Draw(float WindowWidth, float WindowHeight, int UnixTime, RenderSurface rs)
        {
            if (!DrawPolygonIcons(UnixTime, rs))
            {
                Renderer.SHP_DisableMembership.Set(1.0f);
                Renderer.SHP_FilterVisibility.Set(0.0f);
                Renderer.SHP_DrawDepth.Set(0);
                Renderer.SHP_SelectedIndex.Set(-1);
                Renderer.SHP_CurrentTime.Set(UnixTime);
                Renderer.SHP_A.Set(Border.A / 255.0f);
                Renderer.SHP_R.Set(Border.R / 255.0f);
                Renderer.SHP_G.Set(Border.G / 255.0f);
                Renderer.SHP_B.Set(Border.B / 255.0f);
                Renderer.SHP_XHalfLineWidth.Set((Radius + 2) / WindowWidth * (float)Renderer.DPIScale);
                Renderer.SHP_YHalfLineWidth.Set((Radius + 2) / WindowHeight * (float)Renderer.DPIScale);
                Renderer.device.ImmediateContext.InputAssembler.InputLayout = Renderer.SHP_InputLayoutTemporal;
                Renderer.device.ImmediateContext.InputAssembler.PrimitiveTopology = PrimitiveTopology.PointList;
                Renderer.device.ImmediateContext.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(PointGeometry.VertexBuffer, PointGeometry.VertexSize, 0));
                // Every pass of the technique is applied, and the full point buffer is drawn once
                // for each pass.
                for (int i = 0; i < Renderer.SHP_RenderPoints2DT.Description.PassCount; i++)
                {
                    Renderer.SHP_RenderPoints2DT.GetPassByIndex(i).Apply(Renderer.device.ImmediateContext);
                    Renderer.device.ImmediateContext.Draw(PointGeometry.VertexCount, 0);
                }
                Renderer.SHP_SelectedIndex.Set(-1);
                Renderer.SHP_CurrentTime.Set(UnixTime);
                Renderer.SHP_A.Set(Fill.A / 255.0f);
                Renderer.SHP_R.Set(Fill.R / 255.0f);
                Renderer.SHP_G.Set(Fill.G / 255.0f);
                Renderer.SHP_B.Set(Fill.B / 255.0f);
                Renderer.SHP_XHalfLineWidth.Set((Radius) / WindowWidth * (float)Renderer.DPIScale);
                Renderer.SHP_YHalfLineWidth.Set((Radius) / WindowHeight * (float)Renderer.DPIScale);
                Renderer.device.ImmediateContext.InputAssembler.InputLayout = Renderer.SHP_InputLayoutTemporal;
                Renderer.device.ImmediateContext.InputAssembler.PrimitiveTopology = PrimitiveTopology.PointList;
                Renderer.device.ImmediateContext.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(PointGeometry.VertexBuffer, PointGeometry.VertexSize, 0));
                for (int i = 0; i < Renderer.SHP_RenderPoints2DT.Description.PassCount; i++)
                {
                    Renderer.SHP_RenderPoints2DT.GetPassByIndex(i).Apply(Renderer.device.ImmediateContext);
                    Renderer.device.ImmediateContext.Draw(PointGeometry.VertexCount, 0);
                }
            }
			// draw label if available
			Renderer.device.ImmediateContext.InputAssembler.PrimitiveTopology = PrimitiveTopology.PointList;
			Renderer.device.ImmediateContext.InputAssembler.InputLayout = Renderer.TXT_GeographicalTemporalInputLayout;
			Renderer.TXT_MetersPerPoint.Set(((float)rs.viewport.GetScale(DatasetLayerType.GeoPPI)));
			Renderer.TXT_CurrentTime.Set(UnixTime);
			Renderer.TXT_FilterVisibility.Set(0.0f);
			Renderer.TXT_DrawDepth.Set(0);
            if (LabelGeometry == null)
                return;
			Renderer.device.ImmediateContext.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(LabelGeometry.VertexBuffer, LabelGeometry.VertexSize, 0));
			for (int i = 0; i < Renderer.TXT_RenderGeographicalTextTemporal.Description.PassCount; i++)
			{
				Renderer.TXT_RenderGeographicalTextTemporal.GetPassByIndex(i).Apply(Renderer.device.ImmediateContext);
				Renderer.device.ImmediateContext.Draw(LabelGeometry.VertexCount, 0);
			}
        }

        /// <summary>
        /// Releases every geometry field that is set, including the polygon icons.
        /// </summary>
        public void Dispose()
        {
            if (PointGeometry != null)
                PointGeometry.Dispose();
            if (PolygonGeometry != null)
                PolygonGeometry.Dispose();
            if (LabelGeometry != null)
                LabelGeometry.Dispose();
            if (ShortLabelGeometry != null)
                ShortLabelGeometry.Dispose();
            if (TrailGeometry != null)
                TrailGeometry.Dispose();
            if (PolygonIcons != null)
                PolygonIcons.Dispose();
        }
    }
}
