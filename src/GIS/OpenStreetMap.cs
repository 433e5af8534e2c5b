/*
 * Turns a polyline shapefile and its DBF table into a cached road layer: a binary line geometry, a
 * per-level style table and a table of road labels, all saved under a cache folder. It also
 * reloads that cache at startup. It draws the lines into an off-screen float texture and reads
 * that texture back, so that a pixel position can be turned into a road ID and label. Initialize
 * must run first: it sets the cache folder, lists the available shapefiles, loads any cached layer
 * and creates the sampling timer. TriggerSampling restarts the timer, whose tick resizes the
 * textures and calls RenderLookupTable to fill RoadLookup for GetRoadName. BeginLayerGeneration
 * runs GenerateLayer on a worker thread, using LayerToGenerate as a busy flag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using GURU2.Data.Metadata;
using GURU2.GIS.RTree;
using GURU2.Rendering;
using System.Windows;
using GURU.Core.Threading;
using GURU2.Utilities;
using System.Windows.Threading;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using SlimDX.Direct3D11;
using SlimDX;
using SlimDX.D3DCompiler;
using SlimDX.DXGI;
using System.Linq.Expressions;

namespace GURU2.GIS
{
	public static class OpenStreetMap
	{
		/// <summary>
		/// Cache folder for the current layer, set by Initialize to the ".current_layer\" subfolder
		/// of the OpenStreetMap data folder; it ends with a backslash because every cache file name
		/// is appended to it directly.
		/// </summary>
		public static string geometry_path = null;

		/// <summary>
		/// Display name to full .shp path, replaced as a whole by Initialize; a later file whose
		/// name comes out the same overwrites the earlier entry.
		/// </summary>
		public static Dictionary<string, string> Domains = null;

		public static RTree<int> SpatialIndex = null;
		public static int[] SpatialIndexIDMap = null;

		/// <summary>
		/// Line geometry drawn into the lookup texture; while it is null RenderLookupTable draws
		/// nothing. LoadCurrentLayer and GenerateLayer replace it, and Clear disposes it.
		/// </summary>
		public static GURU2.Rendering.GISGeometry geometry = null;
		/// <summary>
		/// Style texture with six values per style level, built from the same numbers that are
		/// saved in the .osf cache file.
		/// </summary>
		public static GURU2.Rendering.TextureObject2D style = null;

		/// <summary>
		/// Clear disposes the MembershipTexture of every entry before dropping the list.
		/// </summary>
		public static List<FeatureLayerMetadata> layers = null;

		public static int Records = 0;

		/// <summary>
		/// Road label by ID, keyed from 1 so that the value 0 can mean no road.
		/// </summary>
		public static Dictionary<uint, string> names = null;

		/// <summary>
		/// Index into Renderer.RenderSurfaces; while it is -1 the timer tick renders nothing.
		/// </summary>
		public static int SamplingPanel = -1; // The panel that is rendering to the lookup table (route planning also renders here, but we don't want it to)
		public static PlaceLabelGeometry OSM_RoadLabel = null;
		public static int OSM_SelectedRoad = -1; // The road the mouse has found in the lookup table

		/// <summary>
		/// One-shot timer: the tick stops it first and TriggerSampling restarts it, so a burst of
		/// triggers less than 100 ms apart leads to only one render.
		/// </summary>
		static DispatcherTimer SamplingTimer;
		/// <summary>
		/// CPU copy of the lookup texture, four floats per pixel in row order. It is null until a
		/// read-back succeeds and is reset at every tick, so IDs from an old view are not returned.
		/// </summary>
		private static float[] RoadLookup = null;

		private static SlimDX.Direct3D11.BlendStateDescription bsd;

		/// <summary>
		/// The render target, depth buffer, staging copy and both views are created together at
		/// CurrentWidth × CurrentHeight and replaced together by UpdateTextures.
		/// </summary>
		private static SlimDX.Direct3D11.Texture2D RenderTexture;
		private static  SlimDX.Direct3D11.Texture2D DepthTexture;
		private static SlimDX.Direct3D11.Texture2D StagingTexture;
		private static SlimDX.Direct3D11.RenderTargetView RenderTextureView;
		private static SlimDX.Direct3D11.DepthStencilView DepthTextureView;

		/// <summary>
		/// Floats per row of the mapped staging texture. It is taken from the mapped row pitch
		/// rather than width × 4, because mapped rows can be padded. It stays -1 until the first
		/// read-back.
		/// </summary>
		private static int RowPitch = -1;
		/// <summary>
		/// Both sizes stay -1 until UpdateTextures succeeds, and RenderLookupTable returns early
		/// while either is -1.
		/// </summary>
		private static int CurrentWidth = -1;
		private static int CurrentHeight = -1;

		/// <summary>
		/// Sets the cache folder, builds Domains from the data folder, prepares a blend
		/// description, loads any cached layer and creates the timer. Other members read
		/// geometry_path and SamplingTimer, so this call must come first.
		/// </summary>
		public static void Initialize()
		{
			string path = GURU2.Utilities.ApplicationData.Folders["OpenStreetMap"];

			geometry_path = path + ".current_layer\\";

			if (!Directory.Exists(geometry_path))
				Directory.CreateDirectory(geometry_path);

			// Each direct subdirectory is a domain, and only the .shp files directly inside it are
			// listed.
			string[] Layers = Directory.GetDirectories(path);

			var d2 = new Dictionary<string, string>();

			foreach (var layer in Layers)
			{
				string domain = layer.Substring(layer.LastIndexOf('\\') + 1);

				foreach (var file in Directory.GetFiles(layer).Where(x => x.EndsWith(".shp")).ToArray())
				{
					string type = file.Substring(file.LastIndexOf('\\') + 1).Replace(".shp", "");

					// For example, domain "roads" with file "gis_osm_roads.shp" gives type
					// "gis_osm_roads", which contains "roads", so the name is just the type.
					string name = domain + " / " + type;
					if (type.Contains(domain))
						name = type;
					// Every underscore is doubled, so "gis_osm_roads" becomes "gis__osm__roads".
					name = name.Replace("_", "__");

					d2[name] = file;
				}

			}

			Domains = d2;

			bsd = new SlimDX.Direct3D11.BlendStateDescription();
			bsd.IndependentBlendEnable = false;
			bsd.RenderTargets[0].BlendEnable = false;
			bsd.RenderTargets[0].RenderTargetWriteMask = ColorWriteMaskFlags.All;
			bsd.RenderTargets[0].SourceBlend = BlendOption.One;
			bsd.RenderTargets[0].DestinationBlend = BlendOption.Zero;
			bsd.RenderTargets[0].BlendOperation = BlendOperation.Add;
			bsd.RenderTargets[0].SourceBlendAlpha = BlendOption.SourceAlpha;
			bsd.RenderTargets[0].DestinationBlendAlpha = BlendOption.Zero;
			bsd.RenderTargets[0].BlendOperationAlpha = BlendOperation.Add;
			bsd.AlphaToCoverageEnable = true;

			// TriggerSampling does nothing until the timer below exists, so no sampling can be
			// requested while the cached layer is loading.
			LoadCurrentLayer();

			// The timer is created stopped; only TriggerSampling starts it.
			SamplingTimer = new System.Windows.Threading.DispatcherTimer();
			SamplingTimer.Interval = new TimeSpan(0, 0, 0, 0, 100);
			SamplingTimer.Tick += SamplingTimer_Tick;
		}

		/// <summary>
		/// Runs once per trigger. It sizes the lookup textures to the sampling panel's render
		/// texture and redraws the lookup table.
		/// </summary>
		private static void SamplingTimer_Tick(object sender, EventArgs e)
		{
			SamplingTimer.Stop();

			if (SamplingPanel > -1)
			{
				int TextureWidth = GURU2.Rendering.Renderer.RenderSurfaces[SamplingPanel].control.RenderEngine.TextureWidth;
				int TextureHeight = GURU2.Rendering.Renderer.RenderSurfaces[SamplingPanel].control.RenderEngine.TextureHeight;

				// After this the old table is gone, so GetRoadName returns "" until a new
				// read-back is stored, even when the render below exits early.
				RoadLookup = null;
				// Textures are rebuilt only when the size changes. If the new size has a zero
				// side, UpdateTextures keeps the old textures, and the next tick compares against
				// them again.
				if (TextureWidth != CurrentWidth || TextureHeight != CurrentHeight)
					UpdateTextures(TextureWidth, TextureHeight);

				RenderLookupTable();
			}
		}

		// Given X and Y, returns name of road
		public static string GetRoadName(double X, double Y)
		{
			// Reads the ID at pixel (X, Y) of the last read-back, records it in OSM_SelectedRoad
			// and looks up its label. It returns "" when no table or names exist, or when the
			// pixel holds 0.
			if (RoadLookup == null || names == null)
				return "";

			uint SID = 0;
			var vs = GURU2.Rendering.Renderer.RenderSurfaces[SamplingPanel].GetClientSize();

			int x = (int)X;
			// The index is in floats: each pixel takes four, and the first of them is read. For
			// example, RowPitch 4096, X 10 and Y 2 give 2 × 4096 + 40 = 8232.
			int Addr = (int)((int)Y * RowPitch + x * 4);

			if (RoadLookup != null && Addr >= 0 && Addr < RoadLookup.Length)
			{
				// The ID is stored in the float texture, so it is rounded back to an integer.
				SID = (uint)Math.Round(RoadLookup[Addr]);
			}
			OSM_SelectedRoad = (int)SID;
			// Zero is the clear value left where no line was drawn, so it becomes -1, meaning no
			// road is selected.
			if (OSM_SelectedRoad == 0)
				OSM_SelectedRoad = -1;

			string val = null;
			if (names.TryGetValue(SID, out val) == true)
				return val;
			else if (SID > 0)
				return "***ID NOT FOUND, PLEASE REPORT***";
			else
				return "";
		}

		/// <summary>
		/// Draws the current geometry into the float render target for SamplingPanel's view, then
		/// copies the result into the staging texture and reads it into RoadLookup with its
		/// RowPitch. It exits without a read-back when no textures, geometry or style exist, or
		/// when OSM_ShowLayer is 0.
		/// </summary>
		private static void RenderLookupTable()
		{
			// The whole draw and read-back holds the device lock. Clear disposes geometry under
			// the same lock, so it cannot do so during a draw.
			lock (GURU2.Rendering.Renderer.device)
			{
				if (CurrentHeight == -1 || CurrentWidth == -1)
					return;

				// queryA is a timestamp-disjoint query around the work, and disjointQ and queryB
				// are timestamps at its start and end. Their results are fetched through
				// FrameQuerySet below, and a failure there postpones the read-back.
				var queryDesc = new SlimDX.Direct3D11.QueryDescription(SlimDX.Direct3D11.QueryType.TimestampDisjoint, SlimDX.Direct3D11.QueryFlags.None);
				var queryA = new SlimDX.Direct3D11.Query(GURU2.Rendering.Renderer.device, queryDesc);
				var queryDesc2 = new SlimDX.Direct3D11.QueryDescription(SlimDX.Direct3D11.QueryType.Timestamp, SlimDX.Direct3D11.QueryFlags.None);
				var disjointQ = new SlimDX.Direct3D11.Query(GURU2.Rendering.Renderer.device, queryDesc2);
				var queryB = new SlimDX.Direct3D11.Query(GURU2.Rendering.Renderer.device, queryDesc2);

				GURU2.Rendering.Renderer.device.ImmediateContext.Begin(queryA);
				GURU2.Rendering.Renderer.device.ImmediateContext.End(disjointQ);

				GURU2.Rendering.Renderer.device.ImmediateContext.OutputMerger.SetTargets(RenderTextureView);
				GURU2.Rendering.Renderer.device.ImmediateContext.Rasterizer.SetViewports(new SlimDX.Direct3D11.Viewport(0f, 0f, (float)CurrentWidth, (float)CurrentHeight, 0.0f, 1.0f));

				// Clear back buffer. (Make sure any elements that need transparency are clear or the UI will obscure our main view)
				GURU2.Rendering.Renderer.device.ImmediateContext.ClearRenderTargetView(RenderTextureView, new SlimDX.Color4(0.0f, 0.0f, 0.0f, 0.0f));

				// Clear depth stencil buffer.
				GURU2.Rendering.Renderer.device.ImmediateContext.ClearDepthStencilView(DepthTextureView, SlimDX.Direct3D11.DepthStencilClearFlags.Depth | SlimDX.Direct3D11.DepthStencilClearFlags.Stencil, 1.0f, (byte)0);


				Size vs = GURU2.Rendering.Renderer.RenderSurfaces[SamplingPanel].GetClientSize();
				// A zero or infinite width would make the inverse half sizes below infinite or
				// zero, so the view is treated as 1 × 1.
				if (vs.Width == 0 || double.IsInfinity(vs.Width))
				{
					vs.Width = 1;
					vs.Height = 1;
				}

				// We ignore which panel instructed the viewport to update itself, and manually push the updates to renderer
				double scale = GURU2.Rendering.Renderer.RenderSurfaces[SamplingPanel].viewport.GetScale(Data.DatasetLayerType.GeoPPI);
				double VPWidth = vs.Width * scale;
				double VPHeight = vs.Height * scale;
				double HalfVPWidth = VPWidth / 2f;
				double HalfVPHeight = VPHeight / 2f;
				// For example, an 800 × 600 view at scale 1.25 gives 1000 × 750, half sizes 500
				// and 375, and inverses 0.002 and about 0.00267.
				double clientwidth = (1d / HalfVPWidth);
				double clientheight = (1d / HalfVPHeight);

				GURU2.Rendering.Renderer.SHP_InverseCanvasHalfWidth.Set((float)clientwidth);
				GURU2.Rendering.Renderer.SHP_InverseCanvasHalfHeight.Set((float)clientheight);
				GURU2.Rendering.Renderer.SetProjectionUniforms((GURU2.Rendering.Renderer.RenderSurfaces[SamplingPanel].viewport.Viewports[Data.DatasetLayerType.GeoPPI] as GURU2.Rendering.Viewports.LambertViewport).projection);


				// The queries are ended and disposed here because the normal path never reaches
				// them, and RoadLookup stays null.
				if (geometry == null || style == null || App.OSM_ShowLayer == 0)
				{
					GURU2.Rendering.Renderer.device.ImmediateContext.End(queryA);
					queryA.Dispose();
					disjointQ.Dispose();
					queryB.Dispose();
					return;
				}

				float dpi = (float)Rendering.Renderer.DPIScale;

				GURU2.Rendering.Renderer.SHP_TextureWidth.Set((float)CurrentWidth);
				GURU2.Rendering.Renderer.SHP_TextureHeight.Set((float)CurrentHeight);
				GURU2.Rendering.Renderer.SHP_DPIScale.Set((float)1);
				GURU2.Rendering.Renderer.SHP_GeographicScale.Set((float)Rendering.Renderer.RenderSurfaces[SamplingPanel].viewport.GeoVP.GetScaleDenominator());
				GURU2.Rendering.Renderer.SHP_StyleData.SetResource(OpenStreetMap.style.TextureSRV);

				GURU2.Rendering.Renderer.device.ImmediateContext.InputAssembler.InputLayout = Rendering.Renderer.SHP_InputLayoutStyled;
				GURU2.Rendering.Renderer.device.ImmediateContext.InputAssembler.PrimitiveTopology = OpenStreetMap.geometry.PrimitiveTopology;
				GURU2.Rendering.Renderer.device.ImmediateContext.InputAssembler.SetVertexBuffers(0, new SlimDX.Direct3D11.VertexBufferBinding(OpenStreetMap.geometry.VertexBuffer, OpenStreetMap.geometry.VertexSize, 0));
				GURU2.Rendering.Renderer.device.ImmediateContext.InputAssembler.SetIndexBuffer(OpenStreetMap.geometry.IndexBuffer, OpenStreetMap.geometry.IndexBufferFormat, 0);
				// The topology is lines, so each primitive uses two indices.
				GURU2.Rendering.Renderer.ExecuteTechniqueIndexed(GURU2.Rendering.Renderer.SHP_RenderLinesStyledID, (OpenStreetMap.geometry.PrimitiveCount) * 2);

				GURU2.Rendering.Renderer.device.ImmediateContext.End(queryB);
				GURU2.Rendering.Renderer.device.ImmediateContext.End(queryA);

				GURU2.Rendering.FrameQuerySet q = new GURU2.Rendering.FrameQuerySet(null, queryA, disjointQ, queryB);

				// The commands are submitted before the query results are fetched.
				GURU2.Rendering.Renderer.device.ImmediateContext.Flush();

				try
				{
					q.TryFetchResult();
					q.Free();
				}
				catch
				{
					// If fetching throws, the timer is restarted, so the render is retried 100 ms
					// later while RoadLookup stays null.
					SamplingTimer.Start();
					return;
				}

				// SlimDX takes the source first: the render target is copied into the staging
				// texture, the only one of the two created with CPU read access.
				GURU2.Rendering.Renderer.device.ImmediateContext.CopyResource(RenderTexture, StagingTexture);
				var ds = GURU2.Rendering.Renderer.device.ImmediateContext.MapSubresource(StagingTexture, 0, MapMode.Read, SlimDX.Direct3D11.MapFlags.None);
				// This local shadows the field. The field is assigned only after the unmap, so
				// readers get either the old array or the complete new one.
				float[] RoadLookup = ds.Data.ReadRange<float>((int)(ds.Data.Length));
				GURU2.Rendering.Renderer.device.ImmediateContext.UnmapSubresource(StagingTexture, 0);

				OpenStreetMap.RoadLookup = RoadLookup;
				// The mapped row pitch is in bytes; dividing by the 4 bytes of a float gives
				// floats per row.
				RowPitch = ds.RowPitch / 4;
			}
		}

		/// <summary>
		/// Writes the last read-back to IDs.png in the Test folder. Each distinct ID gets a random
		/// colour and 0 is black, so separate roads show as separate colours.
		/// </summary>
		public static void SaveLookupTexture() // DEBUG FUNCTION ONLY, WILL CHANGE AND HAS LITTLE BOUNDS CHECKING !!!
		{
			if (OpenStreetMap.RowPitch < 1)
				return;

			if (RoadLookup == null)
				return;

			var bmp = new System.Drawing.Bitmap(CurrentWidth, CurrentHeight);

			int Addr = 0;
			int RowPitch = OpenStreetMap.RowPitch;
			int RowCount = RoadLookup.Length / RowPitch;

			var colormap = new Dictionary<uint, System.Drawing.Color>();
			colormap.Add(0, System.Drawing.Color.Black);

			Random r = new Random();

			for (int y = 0; y < CurrentHeight; y++)
			{
				// Each row starts at y × RowPitch floats, and each pixel advances four floats, so
				// only the first channel is read.
				Addr = (int)((int)y * RowPitch);
				for (int x = 0; x < CurrentWidth; x++)
				{
					try
					{
						uint ID = (uint)RoadLookup[Addr];

						if (colormap.ContainsKey(ID) == false)
							colormap.Add(ID, System.Drawing.Color.FromArgb(r.Next(255), r.Next(255), r.Next(255)));

						bmp.SetPixel(x, y, colormap[ID]);
					}
					catch (Exception e1)
					{
						// A failing pixel is reported on the console and left at the bitmap's
						// default colour, and the loop goes on.
						System.Console.WriteLine(e1.Message);
					}
					Addr += 4;
				}
			}

			bmp.Save(GURU2.Utilities.ApplicationData.Folders["Test"] + "IDs.png");
		}

		/// <summary>
		/// Builds a new render target, depth buffer and staging texture of the given size, along
		/// with their views, and then swaps them in.
		/// </summary>
		private static void UpdateTextures(int Width, int Height)
		{
			// A zero side would make texture creation fail, so the existing textures and sizes are
			// kept.
			if (Width == 0 || Height == 0)
				return;

			Texture2DDescription description = new Texture2DDescription();
			description.BindFlags = BindFlags.RenderTarget;
			// A 32-bit float format, so each pixel can hold the ID value that GetRoadName rounds.
			description.Format = SlimDX.DXGI.Format.R32G32B32A32_Float;
			description.Width = Width;
			description.Height = Height;
			description.MipLevels = 1;
			description.SampleDescription = new SlimDX.DXGI.SampleDescription(1, 0);
			description.Usage = ResourceUsage.Default;
			description.OptionFlags = ResourceOptionFlags.None;
			description.CpuAccessFlags = CpuAccessFlags.None;
			description.ArraySize = 1;

			Texture2DDescription zbd = new Texture2DDescription();
			zbd.BindFlags = BindFlags.DepthStencil;
			zbd.Format = Format.D32_Float_S8X24_UInt;
			zbd.Width = Width;
			zbd.Height = Height;
			zbd.MipLevels = 1;
			zbd.SampleDescription = new SlimDX.DXGI.SampleDescription(1, 0);
			zbd.Usage = ResourceUsage.Default;
			zbd.OptionFlags = ResourceOptionFlags.None;
			zbd.CpuAccessFlags = CpuAccessFlags.None;
			zbd.ArraySize = 1;

			Texture2DDescription StagingDescription = new Texture2DDescription();
			StagingDescription.BindFlags = BindFlags.None;
			StagingDescription.Format = SlimDX.DXGI.Format.R32G32B32A32_Float;
			StagingDescription.Width = Width;
			StagingDescription.Height = Height;
			StagingDescription.MipLevels = 1;
			StagingDescription.SampleDescription = new SlimDX.DXGI.SampleDescription(1, 0);
			// Staging usage with CPU access is what lets RenderLookupTable map this copy for
			// reading.
			StagingDescription.Usage = ResourceUsage.Staging;
			StagingDescription.OptionFlags = ResourceOptionFlags.None;
			StagingDescription.CpuAccessFlags = CpuAccessFlags.Read | CpuAccessFlags.Write;
			StagingDescription.ArraySize = 1;

			// Everything is created before any field changes, so if a creation throws, the fields
			// still hold the old, consistent set.
			var newRenderTexture = new SlimDX.Direct3D11.Texture2D(GURU2.Rendering.Renderer.device, description);
			var newDepthTexture = new SlimDX.Direct3D11.Texture2D(GURU2.Rendering.Renderer.device, zbd);
			var newStagingTexture = new SlimDX.Direct3D11.Texture2D(GURU2.Rendering.Renderer.device, StagingDescription);
			var newRenderTextureView = new SlimDX.Direct3D11.RenderTargetView(GURU2.Rendering.Renderer.device, newRenderTexture);
			var newDepthTextureView = new SlimDX.Direct3D11.DepthStencilView(GURU2.Rendering.Renderer.device, newDepthTexture);

			var oldRenderTexture = RenderTexture;
			var oldDepthTexture = DepthTexture;
			var oldStagingTexture = StagingTexture;
			var oldRenderTextureView = RenderTextureView;
			var oldDepthTextureView = DepthTextureView;

			RenderTexture = newRenderTexture;
			DepthTexture = newDepthTexture;
			StagingTexture = newStagingTexture;
			RenderTextureView = newRenderTextureView;
			DepthTextureView = newDepthTextureView;

			// The old resources are disposed only after the fields point at the new ones.
			if (oldRenderTexture != null) oldRenderTexture.Dispose();
			if (oldDepthTexture != null) oldDepthTexture.Dispose();
			if (oldStagingTexture != null) oldStagingTexture.Dispose();
			if (oldRenderTextureView != null) oldRenderTextureView.Dispose();
			if (oldDepthTextureView != null) oldDepthTextureView.Dispose();

			// The sizes are stored last, so the tick's comparison matches the textures actually in
			// place.
			CurrentWidth = Width;
			CurrentHeight = Height;
		}


		/// <summary>
		/// Restarts the 100 ms countdown; repeated calls push the render back. It does nothing
		/// before Initialize has created the timer.
		/// </summary>
		public static void TriggerSampling()
		{
			if (SamplingTimer == null)
				return;

			SamplingTimer.Stop();
			SamplingTimer.Start();
		}

		/// <summary>
		/// Removes the current layer: it deletes its cache files, drops the spatial index, disposes
		/// the geometry and layer textures, and asks every view to redraw. The style and names stay
		/// loaded.
		/// </summary>
		public static void Clear()
		{
			// The four current_layer files that LoadCurrentLayer needs are among those deleted, so
			// a restart loads nothing until a new layer is generated.
			if (System.IO.File.Exists(geometry_path + "current_layer.ovb")) System.IO.File.Delete(geometry_path + "current_layer.ovb");
			if (System.IO.File.Exists(geometry_path + "current_layer.oib")) System.IO.File.Delete(geometry_path + "current_layer.oib");
			if (System.IO.File.Exists(geometry_path + "current_layer.osf")) System.IO.File.Delete(geometry_path + "current_layer.osf");
			if (System.IO.File.Exists(geometry_path + "current_layer.oss")) System.IO.File.Delete(geometry_path + "current_layer.oss");
			if (System.IO.File.Exists(geometry_path + "current_layer.ldx")) System.IO.File.Delete(geometry_path + "current_layer.ldx");
			if (System.IO.File.Exists(geometry_path + "current_layer.lrx")) System.IO.File.Delete(geometry_path + "current_layer.lrx");
			if (System.IO.File.Exists(geometry_path + "current_layer.lvx")) System.IO.File.Delete(geometry_path + "current_layer.lvx");
			if (System.IO.File.Exists(geometry_path + "current_layer.rtm")) System.IO.File.Delete(geometry_path + "current_layer.rtm");
			if (System.IO.File.Exists(geometry_path + "current_layer.rtx")) System.IO.File.Delete(geometry_path + "current_layer.rtx");

			if (System.IO.File.Exists(geometry_path + "motorway.rtx")) System.IO.File.Delete(geometry_path + "motorway.rtx");
			if (System.IO.File.Exists(geometry_path + "trunk.rtx")) System.IO.File.Delete(geometry_path + "trunk.rtx");
			if (System.IO.File.Exists(geometry_path + "primary.rtx")) System.IO.File.Delete(geometry_path + "primary.rtx");
			if (System.IO.File.Exists(geometry_path + "secondary.rtx")) System.IO.File.Delete(geometry_path + "secondary.rtx");
			if (System.IO.File.Exists(geometry_path + "tertiary.rtx")) System.IO.File.Delete(geometry_path + "tertiary.rtx");
			if (System.IO.File.Exists(geometry_path + "other.rtx")) System.IO.File.Delete(geometry_path + "other.rtx");
			if (System.IO.File.Exists(geometry_path + "water.rtx")) System.IO.File.Delete(geometry_path + "water.rtx");

			SpatialIndex = null;
			SpatialIndexIDMap = null;

			// The field is cleared before disposing, under the device lock, so RenderLookupTable
			// sees either the live geometry or null.
			lock (GURU2.Rendering.Renderer.device)
			{
				GURU2.Rendering.GISGeometry temp_geometry = geometry;
				geometry = null;
				if (temp_geometry != null)
					temp_geometry.Dispose();
			}

			// The list is taken and the field cleared first, then each entry's texture is
			// disposed.
			List<FeatureLayerMetadata> temp_layers = layers;
			layers = null;
			if (temp_layers != null && temp_layers.Count > 0)
			{
				foreach (var layer in temp_layers)
					layer.MembershipTexture.Dispose();
			}

			Renderer.RerenderAll();
		}


		/// <summary>
		/// Guards LayerToGenerate, which holds an empty string while no generation is running and
		/// the queued .shp path while one is.
		/// </summary>
		private static readonly object LayerGenerationLock = new Object();
		private static GURU.Core.Threading.Wrapper<bool> LayerGenerationExit = new GURU.Core.Threading.Wrapper<bool>();
		private static string LayerToGenerate = "";
		/// <summary>
		/// Queues path and starts GenerateLayer on a thread named "OSM" unless a generation is
		/// already running, in which case the request is dropped with a message.
		/// </summary>
		public static void BeginLayerGeneration(string path)
		{
			bool WasBusy = false;

			lock (LayerGenerationLock)
			{
				// If a layer generation is already in progress, don't try to interrupt
				// Make the user wait. It's an annoying task to do repeatedly and it does
				// not deserve optimization since the user isn't going to do it more than
				// a time or two per session.
				WasBusy = (LayerToGenerate != "");
				if (WasBusy == false)
					LayerToGenerate = path;

				// The busy check, the setting of the path and the launch all happen under one
				// lock, so two callers cannot both start a thread.
				if (WasBusy == false)
					GURU.Core.Threading.ThreadManager.LaunchThread(new ThreadStart(GenerateLayer), ref LayerGenerationExit, "OSM", ThreadPriority.Normal);
			}

			// The message box is shown after the lock is released, so the modal dialog does not
			// keep GenerateLayer from clearing the busy flag.
			if (WasBusy == true)
				System.Windows.MessageBox.Show("Layer generation in progress!");
		}

		/// <summary>
		/// Rebuilds geometry, style and names from the four cache files. If any of the files is
		/// missing, it returns and leaves the current state unchanged.
		/// </summary>
		public static void LoadCurrentLayer()
		{
			bool Success = true;

			if (!(Success && System.IO.File.Exists(geometry_path + "current_layer.ovb") &&
				System.IO.File.Exists(geometry_path + "current_layer.oib") &&
				System.IO.File.Exists(geometry_path + "current_layer.osf") &&
				System.IO.File.Exists(geometry_path + "current_layer.oss")))
				return;

			byte[] OSMVertex = System.IO.File.ReadAllBytes(geometry_path + "current_layer.ovb");
			byte[] OSMIndex = System.IO.File.ReadAllBytes(geometry_path + "current_layer.oib");
			byte[] OSMStyle = System.IO.File.ReadAllBytes(geometry_path + "current_layer.osf");
			byte[] OSMNames = System.IO.File.ReadAllBytes(geometry_path + "current_layer.oss");

			// The stride of 13 bytes matches GenerateLayer's vertex record: three ints and one
			// byte.
			var loadedGeo = new GURU2.Rendering.GISGeometry(GURU2.Rendering.GISTopology.Lines, 13, OSMVertex, OSMIndex);
			var br = new System.IO.BinaryReader(new System.IO.MemoryStream(OSMStyle));

			// The file holds six floats per level, so 7 levels take 168 bytes; this local shadows
			// the layers field.
			int layers = (int)(OSMStyle.Length / (sizeof(float) * 6));
			// Row z holds component z for every level, in the order GenerateLayer writes them:
			// red, green, blue, a fourth value, width and height.
			float[,] StyleData = new float[6, layers];
			for (int i = 0; i < layers; i++)
			{
				StyleData[0, i] = br.ReadSingle();
				StyleData[1, i] = br.ReadSingle();
				StyleData[2, i] = br.ReadSingle();
				StyleData[3, i] = br.ReadSingle();
				StyleData[4, i] = br.ReadSingle();
				StyleData[5, i] = br.ReadSingle();
			}

			var loadedStyle = new GURU2.Rendering.TextureObject2D(StyleData);

			var brr = new System.IO.BinaryReader(new System.IO.MemoryStream(OSMNames));
			// The names file holds an int count, then, for each name, an int length followed by
			// that many ASCII bytes.
			int NameCount = brr.ReadInt32();
			var loadedNames = new Dictionary<uint, string>(NameCount);
			for (uint i = 0; i < NameCount; i++)
			{
				int l = brr.ReadInt32();
				// An empty name loads as "[unnamed]", while GenerateLayer's in-memory table keeps
				// "" for the same entry.
				if (l == 0)
				{
					loadedNames.Add(i + 1, "[unnamed]");
					continue;
				}
				var name = brr.ReadBytes(l);
				string s = System.Text.Encoding.ASCII.GetString(name, 0, l);

				loadedNames.Add(i + 1, s);
			}

			// The fields are set only after every read has succeeded, so a read that throws leaves
			// the old layer in place.
			geometry = loadedGeo;
			style = loadedStyle;
			names = loadedNames;
		}




		/// <summary>
		/// Worker-thread body. It reads the queued shapefile and its DBF, sorts features into seven
		/// style levels by fclass, and builds the vertex, index, style and name buffers. It saves
		/// them as cache files, installs them for rendering, and then clears the busy flag.
		/// </summary>
		public static void GenerateLayer()
		{
			// Clear runs before the queued path is checked, so even a call with nothing queued
			// removes the current layer.
			Clear();

			OpenStreetMap.layers = new List<FeatureLayerMetadata>();

			string path = null;
			lock (LayerGenerationLock)
			{
				if (LayerToGenerate != "") path = LayerToGenerate.ToString();
			}

			if (path == null)
				return;

			string SHPpath = path;
			// For example, "D:\maps\roads.shp" gives folder "D:\maps\", base name "roads" and DBF
			// path "D:\maps\roads.dbf".
			string folder = SHPpath.Substring(0, SHPpath.LastIndexOf('\\') + 1);
			string file = path.Substring(path.LastIndexOf('\\') + 1);
			string name = file.Substring(0, file.LastIndexOf('.'));
			string DBFpath = folder + name + ".dbf";

			if (!System.IO.File.Exists(DBFpath) || !System.IO.File.Exists(SHPpath))
			{
				System.Windows.MessageBox.Show("Missing files!");
				// Each early exit resets the busy flag, otherwise BeginLayerGeneration would
				// refuse every later request.
				lock (LayerGenerationLock)
				{
					LayerToGenerate = "";
				}
				return;
			}

			var shp = new GURU2.GIS.Shapefile(new System.IO.MemoryStream(System.IO.File.ReadAllBytes(SHPpath)));
			if (shp.ShapeType != ShapeIdentifier.Polyline &&
				shp.ShapeType != ShapeIdentifier.PolylineZ &&
				shp.ShapeType != ShapeIdentifier.PolylineM)
			{
				System.Windows.MessageBox.Show("Shapefile was not polylines!");
				lock (LayerGenerationLock)
				{
					LayerToGenerate = "";
				}
				return;
			}

			var dbf = new DBFTable(DBFpath);
			// The argument only sets the list's capacity. NAMES gets one entry per DBF record, in
			// record order.
			List<string> NAMES = new List<string>(shp.Features.Where(x => x.GetShapeType() != ShapeIdentifier.NullShape).ToArray().Where(x => x.GetShapeType() == shp.ShapeType).ToArray().Length);

			// IndexOf gives -1 when the column is absent, and every record then contributes "" for
			// that field.
			int name_idx = dbf.Columns.Select(x => x.FieldName).ToList().IndexOf("name");
			int ref_idx = dbf.Columns.Select(x => x.FieldName).ToList().IndexOf("ref");

			int len_sum = 0;
			for (int j = 0; j < (uint)dbf.RecordCount; j++)
			{
				string place = name_idx < 0 ? "" : dbf.Records[j].Values[name_idx].ToString();
				string road = ref_idx < 0 ? "" : dbf.Records[j].Values[ref_idx].ToString();

				string combined = null;

				if (place.Length == 0 && road.Length > 0)
				{
					combined = road;
				}
				else if (place.Length > 0 && road.Length == 0)
				{
					combined = place;
				}
				else if (place.Length > 0 && road.Length > 0)
				{
					// For example, ref "A1" with name "Main Street" gives "A1 (Main Street)".
					combined = road + " (" + place + ")";
				}
				else
				{
					combined = "";
				}

				// The lengths are summed to size the names file exactly, because ASCII encoding
				// writes one byte per character.
				len_sum += combined.Length;
				NAMES.Add(combined);
			}

			var cclass = new string[]{
				"motorway",
				"trunk",
				"primary",
				"secondary",
				"tertiary",
				"other",
				"water"
			};

			// These arrays are indexed by style level 0 to 6, in the same order as layerdef.
			var ColorR = new byte[] { 255, 255, 225, 175, 90, 80, 0 };
			var ColorG = new byte[] { 0, 120, 175, 125, 130, 80, 0 };
			var ColorB = new byte[] { 30, 0, 0, 0, 40, 80, 255 };

			// Width at each layer of display
			var Width = new float[] { 3.00f, 2.75f, 2.75f, 2.50f, 2.50f, 2.00f, 2.50f };

			double[] Height = new double[] {
				1417324.0d,
				1417324.0d,
				850394.0d,
				340158.0d,
				226772.0d,
				113386.0d,
				 850394.0d };

			var PHeight = new int[] {
				2,
				2,
				2,
				2,
				2,
				5,
				3
			};

			// Each level lists the fclass values whose records are drawn with that level's style.
			var layerdef = new string[][]{
				new string[] { "motorway", "motorway_link" },
				new string[] { "trunk", "trunk_link" },
				new string[] { "primary", "primary_link" },
				new string[] { "secondary", "secondary_link" },
				new string[] { "tertiary", "tertiary_link" },
				new string[] { "residential", "unclassified", "unknown", "track", "service" },
				new string[] { "canal", "stream", "river" }
			};

			int fclass_idx = dbf.Columns.Select(x => x.FieldName).ToList().IndexOf("fclass");
			var features = new GURU2.GIS.Feature[layerdef.Count()][];
			for (int i = 0; i < layerdef.Length; i++)
			{
				string[] flm_fclasses = layerdef[i].ToArray();

				var ids = new List<GURU2.Data.Metadata.DBFRow>();

				for (int j = 0; j < flm_fclasses.Length; j++)
				{
					List<DBFRow> set;
					try
					{
						set = dbf.Records.Where(x => (string)x.Values[fclass_idx] == flm_fclasses[j]).ToList();
						// Union drops rows that are already collected for this level.
						ids = ids.Union(set).ToList();
					}
					catch (IndexOutOfRangeException)
					{
						break;
					}
				}
				// A row's ID is used directly as an index into the shapefile's feature list.
				features[i] = ids.Select(x => shp.Features[x.ID]).ToArray();
			}
			// One vertex record holds X, Y, the record number and the style level.
			int RecordSize = sizeof(int) * 3 + sizeof(byte); // 13

			int VertexCount = features.Sum(x => x.Sum(y => y.GetVertexCount()));
			// This counts indices, not lines: a part with n points has n − 1 segments of two
			// indices each. For example, parts of 3 and 4 points give (7 − 2) × 2 = 10 indices.
			int LineCount = features.Sum(x => x.Sum(y => y.GetVertexCount() - y.GetPartCount())) * 2;

			var StyleData = new float[6, layerdef.Count()];
			var vertices = new byte[RecordSize * VertexCount];
			var indices = new byte[4 * LineCount];
			var styles = new byte[6 * layerdef.Count() * 4];
			// The file size is a 4-byte count, plus 4 bytes per length, plus the text bytes.
			var name_bytes = new byte[(len_sum) + (4) * NAMES.Count + 4];

			// The arrays that are later saved and uploaded are filled through these streams.
			SlimDX.DataStream dsv = new SlimDX.DataStream(vertices, true, true);
			SlimDX.DataStream dsi = new SlimDX.DataStream(indices, true, true);
			SlimDX.DataStream dss = new SlimDX.DataStream(styles, true, true);
			// Running count of the vertices written so far, added to every index because all
			// features share one vertex buffer.
			int offset = 0;

			for (int l = 0; l < features.Length; l++) // Style hierarchy level
			{
				StyleData[0, l] = (float)ColorR[l] / 255f;
				StyleData[1, l] = (float)ColorG[l] / 255f;
				StyleData[2, l] = (float)ColorB[l] / 255f;
				// For example, with 7 levels this value runs from 0.2 at level 0 to about 0.286 at
				// level 6.
				StyleData[3, l] = 0.2f + l * (0.1f / (float)features.Length);
				StyleData[4, l] = (float)Width[l];
				StyleData[5, l] = (float)Height[l];

				for (int z = 0; z < 6; z++)
					dss.Write<float>((float)StyleData[z, l]);

				for (int j = 0; j < features[l].Length; j++) // road segment
				{
					GURU2.GIS.Polyline item = features[l][j] as GURU2.GIS.Polyline;

					for (int i = 0; i < item.Points.Count; i++) // polyline point
					{
						// X is scaled so that ±180 spans the full int range, and Y so that ±90
						// does; X = 90 gives 1073741824.
						dsv.Write<Int32>((int)(item.Points[i].X * (2147483648d / 180)));
						dsv.Write<Int32>((int)(item.Points[i].Y * (2147483648d / 90)));
						dsv.Write<Int32>(item.RecordNumber);
						dsv.Write<Byte>((byte)l);
					}

					for (int k = 0; k < item.NumParts; k++) // multipart polyline
					{
						// A part runs from its start index up to the next part's start, or to
						// NumPoints for the last part. Segments never join two parts.
						int StartIndex = item.PartIndices[k];
						int EndIndex;
						if (k == item.NumParts - 1)
							EndIndex = item.NumPoints;
						else
							EndIndex = item.PartIndices[k + 1];

						for (int i = StartIndex; i < EndIndex - 1; i++)
						{
							dsi.Write<int>(offset + i);
							dsi.Write<int>(offset + i + 1);
						}
					}
					// For example, a first feature of 3 points gives the index pairs (0,1) and
					// (1,2), and the next feature starts at 3.
					offset += item.Points.Count;
				}
			}

			Dictionary<uint, string> NAME_LOOKUP = new Dictionary<uint, string>(NAMES.Count);
			var dssnames = new System.IO.BinaryWriter(new System.IO.MemoryStream(name_bytes));
			dssnames.Write(NAMES.Count);
			for (uint i = 0; i < NAMES.Count; i++)
			{
				// Keys start at 1 for the first DBF record, matching the numbering
				// LoadCurrentLayer uses.
				NAME_LOOKUP.Add(i + 1, NAMES[(int)i]);
				dssnames.Write(NAMES[(int)i].Length);
				if (NAMES[(int)i].Length > 0)
					dssnames.Write(System.Text.Encoding.ASCII.GetBytes(NAMES[(int)i]));
			}

			// These are the four files that LoadCurrentLayer reads on the next start.
			System.IO.File.WriteAllBytes(geometry_path + "current_layer.ovb", vertices);
			System.IO.File.WriteAllBytes(geometry_path + "current_layer.oib", indices);
			System.IO.File.WriteAllBytes(geometry_path + "current_layer.osf", styles);
			System.IO.File.WriteAllBytes(geometry_path + "current_layer.oss", name_bytes);

			// With two vertices or fewer, the files are still written, but geometry stays null
			// after Clear, so nothing is drawn.
			if (VertexCount > 2)
			{
				geometry = new GURU2.Rendering.GISGeometry(GURU2.Rendering.GISTopology.Lines, RecordSize, vertices, indices);
				style = new GURU2.Rendering.TextureObject2D(StyleData);
				names = NAME_LOOKUP;
			}

			lock (LayerGenerationLock)
			{
				// The busy flag is cleared at the end, so BeginLayerGeneration accepts a new
				// request from here on.
				LayerToGenerate = "";
			}
			Renderer.RerenderAll();
		}
	}
}
