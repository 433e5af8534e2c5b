/*
 * A brush-style tool whose input handlers all return false; it mainly manages buffers and cached
 * selection state. Its shared instance is built when the class is first used, so Renderer.device
 * must exist by then. Dataset changes reset the cached layer and the row and column arrays, and
 * leaving the surface disposes the brush buffer.
 */
using System;
using SlimDX;
using SlimDX.Direct3D11;
using System.Windows;
using System.Windows.Input;
using GURU2.Data;
using GURU2.Rendering;
using Buffer = SlimDX.Direct3D11.Buffer;

namespace GURU2.Tools
{
	public class SelectorBrush : Tool
	{
		static SelectorBrush Instance = new SelectorBrush();
		public static Tool Get() { return Instance; }

		Buffer BrushBuffer = null;
		Buffer StreamBuffer = null;
		DatasetLayer SelectionLayer = null;
		int[] RaysRows = null;
		int[][] GatesCols = null;

		public SelectorBrush()
		{
			// 768 bytes with a stride of eight floats (32 bytes) holds 24 vertices.
			StreamBuffer = new Buffer(Renderer.device, 768, ResourceUsage.Default, BindFlags.VertexBuffer, CpuAccessFlags.None, ResourceOptionFlags.None, sizeof(float) * 8);
		}

		public override void OnSelect()
		{
			BrushBuffer = null;
			ToolCursor = Cursors.Arrow;
		}

		public override void OnChangeTab(int NewTab, string Tab)
		{
		}

		public override void OnChangeDataset(DataBinding db, Dataset ds)
		{
			BrushBuffer = null;
			SelectionLayer = null;
			RaysRows = null;
			GatesCols = null;
		}

		public override void DrawOverlay(RenderSurface RenderSurface)
		{
		}

		public override bool SuppressDrag() { return false; }
		public override bool SuppressMouseWheel() { return false; }

		public override bool MouseDown()
		{
			return false;
		}

		public override bool MouseUp()
		{
			return false;
		}

		public override bool MouseMove(RenderSurface RenderSurface)
		{
			return false;
		}

		public override bool MouseWheel() { return false; }
		/// <summary>
		/// Entering forwards to MouseMove, which returns false.
		/// </summary>
		public override bool MouseEnter(RenderSurface RenderSurface) { return MouseMove(RenderSurface); }
		public override bool MouseLeave(RenderSurface RenderSurface)
		{
			// The field is cleared before the old buffer is disposed, so it never refers to a
			// disposed buffer.
			Buffer buffer = BrushBuffer;
			BrushBuffer = null;
			buffer?.Dispose();
			return false;
		}
		public override bool KeyDown() { return false; }
		public override bool KeyUp() { return false; }
	}
}
