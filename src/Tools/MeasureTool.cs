/*
 * Lets the user Ctrl+left-drag on a geographic PPI or grid dataset to draw a line from the press
 * point to the cursor. The line is labelled with the WGS84 ellipsoidal distance and azimuth.
 * MouseDown fixes the start point in CreationLonLat, MouseMove rebuilds the line and label through
 * UpdateMeasureGeometry, and DrawOverlay renders whatever CreationGeometry and CreationLabel hold.
 * The measurement stays on screen after the drag unless its stored distance is not positive, in
 * which case EndDrag clears it.
 */
using GURU2.Data;
using GURU2.Rendering;
using GURU2.Rendering.Viewports;
using Gavaghan.Geodesy;
using SlimDX;
using SlimDX.Direct3D11;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;

namespace GURU2.Tools
{
	public class MeasureTool : Tool
	{
		/// <summary>
		/// Single shared instance handed out by Get; its fields carry the measurement from one
		/// mouse event to the next.
		/// </summary>
		static MeasureTool Instance = new MeasureTool();

		/// <summary>
		/// True from a qualifying MouseDown until EndDrag; it gates MouseMove updates and is what
		/// SuppressDrag reports.
		/// </summary>
		bool isDragging = false;
		/// <summary>
		/// Start point as longitude then latitude in degrees, fixed at press and reused by the
		/// one-argument UpdateMeasureGeometry.
		/// </summary>
		double[] CreationLonLat = null;
		/// <summary>
		/// Last ellipsoidal distance in metres; it starts negative so EndDrag clears a measurement
		/// that never got a positive length.
		/// </summary>
		double CreationRadius = double.NegativeInfinity;
		PlaceLabelGeometry CreationLabel = null;
		GISGeometry CreationGeometry = null;

		public static Tool Get() { return Instance; }

		public MeasureTool()
		{
		}

		/// <summary>
		/// Ends any drag, then removes whatever measurement remains, so a newly selected tool
		/// starts with nothing drawn.
		/// </summary>
		public override void OnSelect()
		{
			ToolCursor = Cursors.Arrow;
			EndDrag();
			if (CreationGeometry != null || CreationLabel != null)
				ClearCreationGeometry();
		}

		public override void OnChangeTab(int NewTab, string Tab)
		{
		}

		public override void OnChangeDataset(DataBinding db, Dataset ds)
		{
		}

		public override void DrawOverlay(RenderSurface RenderSurface)
		{
			DatasetLayerType type = RenderSurface.GetSelectedDatasetType();
			// Draws only for the same geographic layer types that MouseDown accepts.
			if (type == DatasetLayerType.GeoPPI || type == DatasetLayerType.GeoGrid)
			{
				if (CreationGeometry != null)
				{
					// Line pipeline state is set on every draw, because the label block below
					// switches the topology to points and the input layout to text.
					Renderer.device.ImmediateContext.InputAssembler.InputLayout = Renderer.SHP_InputLayout;
					Renderer.device.ImmediateContext.InputAssembler.PrimitiveTopology = SlimDX.Direct3D11.PrimitiveTopology.LineList;
					Size viewportSize = RenderSurface.GetClientSize();
					float LineWidth = 3.0f;
					GISGeometry shape = CreationGeometry;
					if (shape != null)
					{
						Renderer.device.ImmediateContext.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(shape.VertexBuffer, shape.VertexSize, 0));
						Renderer.device.ImmediateContext.InputAssembler.SetIndexBuffer(shape.IndexBuffer, shape.IndexBufferFormat, 0);

						// The first pass draws black at 1.57 times the width and the second draws
						// white at the plain width, so the line appears white with a black
						// outline.
						Renderer.SHP_A.Set(1);
						Renderer.SHP_R.Set(0);
						Renderer.SHP_G.Set(0);
						Renderer.SHP_B.Set(0);
						// Converts pixels to a fraction of the viewport and scales by DPI; width 3
						// times 1.57 on a 1000-pixel-wide client at DPI 1 gives about 0.0047.
						Renderer.SHP_XHalfLineWidth.Set(LineWidth * 1.57f / (float)viewportSize.Width * (float)Renderer.DPIScale);
						Renderer.SHP_YHalfLineWidth.Set(LineWidth * 1.57f / (float)viewportSize.Height * (float)Renderer.DPIScale);
						// Each line primitive uses two indices, hence PrimitiveCount * 2.
						Renderer.ExecuteTechniqueIndexed(Renderer.SHP_RenderLines, shape.PrimitiveCount * 2);

						Renderer.SHP_A.Set(1);
						Renderer.SHP_R.Set(1);
						Renderer.SHP_G.Set(1);
						Renderer.SHP_B.Set(1);
						Renderer.SHP_XHalfLineWidth.Set(LineWidth / (float)viewportSize.Width * (float)Renderer.DPIScale);
						Renderer.SHP_YHalfLineWidth.Set(LineWidth / (float)viewportSize.Height * (float)Renderer.DPIScale);
						Renderer.ExecuteTechniqueIndexed(Renderer.SHP_RenderLines, shape.PrimitiveCount * 2);
					}
				}
				if (CreationLabel != null)
				{
					Renderer.device.ImmediateContext.InputAssembler.PrimitiveTopology = PrimitiveTopology.PointList;
					Renderer.device.ImmediateContext.InputAssembler.InputLayout = Renderer.TXT_GeographicalInputLayout;
					Renderer.device.ImmediateContext.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(CreationLabel.VertexBuffer, CreationLabel.VertexSize, 0));

					Renderer.TXT_FillColor.Set(new Vector4(1, 1, 1, 1));
					Renderer.TXT_BorderColor.Set(new Vector4(0, 0, 0, 1));

					for (int i = 0; i < Renderer.TXT_RenderGeographicalText.Description.PassCount; i++)
					{
						Renderer.TXT_RenderGeographicalText.GetPassByIndex(i).Apply(Renderer.device.ImmediateContext);
						Renderer.device.ImmediateContext.Draw(CreationLabel.VertexCount, 0);
					}

					Renderer.TXT_FillColor.Set(new Vector4(1, 1, 1, 1));
					Renderer.TXT_BorderColor.Set(new Vector4(0, 0, 0, 1));
				}
			}
		}

		void UpdateMeasureGeometry(double[] LonLat, double[] Target)
		{
			// GlobalCoordinates takes latitude first, so index 1 of each array is passed before
			// index 0.
			GeodeticCalculator geoCalc = new GeodeticCalculator();

			GeodeticCurve geoCurve = geoCalc.CalculateGeodeticCurve(
				Ellipsoid.WGS84,
				new GlobalCoordinates((Angle)LonLat[1], (Angle)LonLat[0]),
				new GlobalCoordinates((Angle)Target[1], (Angle)Target[0]));
			CreationLonLat = LonLat;
			CreationRadius = geoCurve.EllipsoidalDistance;
			// If the azimuth is undefined, the line and label are left unchanged, although the
			// start point and distance above are already stored.
			if (!double.IsNaN(geoCurve.Azimuth.Degrees))
			{
				string Label = "";
				if (GURU2.Rendering.Viewports.Viewport.UseImperialUnits)
				{
					// Imperial units show miles to two decimals, so 3218.68 m gives "2.00mi";
					// metric switches to km above 1000 m, so 2500 m gives "2.50km" and 850 m gives
					// "850m".
					Label = (geoCurve.EllipsoidalDistance / 1609.34).ToString("0.00") + "mi " + geoCurve.Azimuth.Degrees.ToString("0.0") + "°";
				}
				else
				{
					if (geoCurve.EllipsoidalDistance > 1000)
						Label = (geoCurve.EllipsoidalDistance / 1000).ToString("0.00") + "km " + geoCurve.Azimuth.Degrees.ToString("0.0") + "°";
					else
						Label = (geoCurve.EllipsoidalDistance).ToString("0") + "m " + geoCurve.Azimuth.Degrees.ToString("0.0") + "°";
				}
				// Longitude and latitude degrees are scaled by fixed factors to integer vertices;
				// z stays zero, and indices 0 and 1 form one segment.
				int[] vertices_x = new int[2] { (int)((LonLat[0]) * 11930464.711111112), (int)((Target[0]) * 11930464.711111112) };
				int[] vertices_y = new int[2] { (int)((LonLat[1]) * 23860929.422222223), (int)((Target[1]) * 23860929.422222223) };
				int[] vertices_z = new int[2];
				int[] index = new int[] { 0, 1 };
				GISGeometry NewGeometry = new GISGeometry(GISTopology.Lines, IndexBitWidth.int32, vertices_y, vertices_x, vertices_z, index);
				// The new geometry is stored before the old one is disposed, so the field never
				// refers to a disposed buffer.
				GISGeometry OldGeometry = CreationGeometry;
				CreationGeometry = NewGeometry;
				OldGeometry?.Dispose();

				// A single label of size 16, centred on the start point rather than the midpoint.
				List<double[]> llList = new List<double[]>();
				llList.Add(LonLat);

				List<float> fsList = new List<float>();
				fsList.Add(16.0f);

				List<String> strList = new List<string>();
				strList.Add(Label);

				List<LabelAnchorPoint> vaList = new List<LabelAnchorPoint>();
				vaList.Add(LabelAnchorPoint.MiddleCenter);

				PlaceLabelGeometry NewLabel = Renderer.OpenSans.labelFactory.GeneratePlaceLabelVBO(llList, fsList, strList, vaList);
				PlaceLabelGeometry OldLabel = CreationLabel;
				CreationLabel = NewLabel;
				OldLabel?.Dispose();

				Renderer.RerenderAll();
			}
		}
		/// <summary>
		/// Moves only the far end; this relies on CreationLonLat having been set by an earlier
		/// two-argument call.
		/// </summary>
		void UpdateMeasureGeometry(double[] Target)
		{
			UpdateMeasureGeometry(CreationLonLat, Target);
		}
		/// <summary>
		/// Drops the start point, line and label, using the same store-then-dispose order, and
		/// requests a redraw.
		/// </summary>
		void ClearCreationGeometry()
		{
			CreationLonLat = null;
			GISGeometry NewGeometry = null;
			GISGeometry OldGeometry = CreationGeometry;
			CreationGeometry = NewGeometry;
			OldGeometry?.Dispose();

			PlaceLabelGeometry NewLabel = null;
			PlaceLabelGeometry OldLabel = CreationLabel;
			CreationLabel = NewLabel;
			OldLabel?.Dispose();

			Renderer.RerenderAll();
		}

		public override bool SuppressDrag() { return isDragging; }
		public override bool SuppressMouseWheel() { return false; }

		public override bool MouseDown()
		{
			DatasetLayerType type = RenderSurface.GetSelectedDatasetType();
			// Only Ctrl with the left button on a geographic layer starts a measurement; start and
			// end are the same point, so the first distance is zero.
			if (ControlKey == true && PressedButton == System.Windows.Input.MouseButton.Left)
			{
				if (type == DatasetLayerType.GeoPPI || type == DatasetLayerType.GeoGrid)
				{
					// The cursor is converted with the GeoPPI type even when a grid layer is
					// selected.
					double[] LonLat = RenderSurface.viewport.ClientToSpatial(DatasetLayerType.GeoPPI, RenderSurface.GetClientSize(), MousePosition);
					isDragging = true;
					UpdateMeasureGeometry(LonLat, LonLat);
				}
			}
			return false;
		}

		public override bool MouseUp()
		{
			EndDrag();
			Renderer.RerenderAll();
			return false;
		}

		public override bool MouseMove(RenderSurface RenderSurface)
		{
			double[] LonLat = RenderSurface.viewport.ClientToSpatial(DatasetLayerType.GeoPPI, RenderSurface.GetClientSize(), MousePosition);
			// Updates only while a drag begun here is active and Ctrl and the left button are
			// still held; returns true only when it redrew.
			if (isDragging && ControlKey == true && LeftButtonDown)
			{
				UpdateMeasureGeometry(LonLat);
				return true;
			}
			return false;
		}

		public override bool MouseWheel() { return false; }
		public override bool MouseEnter(RenderSurface RenderSurface) { return false; }
		public override bool MouseLeave(RenderSurface RenderSurface) { return false; }
		public override bool KeyDown() { return false; }
		public override bool KeyUp() 
		{
			// Releasing Ctrl ends the drag, and a measurement with positive length stays on
			// screen.
			if (ControlKey == false)
				EndDrag();
			return false; 
		}

		void EndDrag()
		{
			isDragging = false;
			// A zero-length click, the initial negative infinity and NaN all fail this test, so
			// the overlay is cleared.
			if (!(CreationRadius > 0))
				ClearCreationGeometry();
		}
	}
}
