/*
 * Placeholder tool with no behaviour of its own. Get returns one shared instance. The selection,
 * tab and dataset hooks and DrawOverlay have empty bodies. Every mouse and key handler,
 * SuppressDrag and SuppressMouseWheel return false.
 */
using GURU2.Rendering;
using GURU.Core;

namespace GURU2.Tools
{
    public class LabelingTool : Tool
    {
        /// <summary>
        /// Created once at type initialization, and Get always hands back this object. The public
        /// constructor can still create separate instances that Get never returns.
        /// </summary>
        private static LabelingTool Instance = new LabelingTool();

        public static Tool Get()
        {
            return Instance;
        }

        public LabelingTool()
        {

        }

        public override void OnSelect()
        {

        }

        public override void OnChangeTab(int NewTab, string Tab)
        {

        }

        public override void OnChangeDataset(GURU2.Data.DataBinding db, GURU2.Data.Dataset ds)
        {

        }

        public override void DrawOverlay(RenderSurface RenderSurface)
        {

        }

        public override bool SuppressDrag()
        {
            return false;
        }

        public override bool SuppressMouseWheel()
        {
            return false;
        }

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

        public override bool MouseWheel()
        {
            return false;
        }

        public override bool MouseEnter(RenderSurface RenderSurface)
        {
            return false;
        }

        public override bool MouseLeave(RenderSurface RenderSurface)
        {
            return false;
        }

        public override bool KeyDown()
        {
            return false;
        }

        public override bool KeyUp()
        {
            return false;
        }
    }
}
