/*
 * Provides a tool with no behaviour: selection, tab and dataset changes and overlay drawing do
 * nothing, and every mouse and key handler returns false without acting. Get returns one shared
 * instance created with the class.
 */
using SlimDX;
using SlimDX.Direct3D11;
using System.Windows;
using GURU2.Data;
using GURU2.Rendering;

namespace GURU2.Tools
{
	public class RGBProductTool : Tool
	{
		public static Tool Get() { return Instance; }

		private static RGBProductTool Instance = new RGBProductTool();

		public override void OnSelect()
		{
		}

		public override void OnChangeTab(int NewTab, string Tab)
		{
		}

		public override void OnChangeDataset(DataBinding db, Dataset ds)
		{
		}

		public override void DrawOverlay(RenderSurface RenderSurface)
		{
		}

		/// <summary>
		/// Neither dragging nor the mouse wheel is suppressed while this tool is active.
		/// </summary>
		public override bool SuppressDrag() { return false; }
		public override bool SuppressMouseWheel() { return false; }
		public override bool MouseDown() { return false; }
		public override bool MouseUp() { return false; }
		public override bool MouseMove(RenderSurface RenderSurface) { return false; }
		public override bool MouseWheel() { return false; }
		public override bool MouseEnter(RenderSurface RenderSurface) { return false; }
		public override bool MouseLeave(RenderSurface RenderSurface) { return false; }
		public override bool KeyDown() { return false; }
		public override bool KeyUp() { return false; }
	}
}
