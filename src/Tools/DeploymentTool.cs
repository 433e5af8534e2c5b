/*
 * Defines a tool whose input and drawing hooks do nothing: each mouse and key handler returns
 * false, and the selection, tab, dataset and overlay hooks have empty bodies. It is reached
 * through the single instance returned by Get.
 */
using System.Windows.Controls;
using System.Windows;
using GURU2.Rendering;
using GURU2.Data;
using SlimDX;
using SlimDX.D3DCompiler;
using SlimDX.Direct3D11;
using SlimDX.DXGI;
using GURU2.Utilities;
using GURU2.Operations;
using System.Collections.Generic;


namespace GURU2.Tools
{
    public class DeploymentTool : Tool
    {
        static DeploymentTool Instance = new DeploymentTool();
        public static Tool Get()
        {
            return Instance;
        }

        /// <summary>
        /// Public static state, shared by all callers rather than held per instance: a list of pods
        /// and the one pod chosen for retrieval, null when none is chosen.
        /// </summary>
        public static List<DeployedPod> RetrievablePods = new List<DeployedPod>();
        public static DeployedPod ToRetrieve = null;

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
        /// Both suppression queries return false unconditionally.
        /// </summary>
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
