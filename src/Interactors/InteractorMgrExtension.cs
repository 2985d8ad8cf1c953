using System.Windows.Controls;
using ViewerControlLayout.ROIModels;
using ViewerControlLayout.ViewModels;

namespace ViewerControlLayout.Interactors
{
    public static class InteractorMgrExtension
    {
        /// <summary>
        /// 为融合模式设置类型索引表
        /// </summary>
        public static void ResetInteractorDicForFusion(this FusionInteractorMgr pInteractorMgr)
        {
        }

        /// <summary>
        /// 为融合模式设置类型索引表，PT图像类型
        /// </summary>
        public static void ResetInteractorDicToPT(this FusionInteractorMgr pInteractorMgr)
        {
            // Runs the fusion reset, which currently does nothing, so PT mode keeps the existing
            // table.
            pInteractorMgr.ResetInteractorDicForFusion();
        }

        /// <summary>
        /// 为融合模式设置类型索引表，默认图像类型
        /// </summary>
        public static void ResetInteractorDicToDefault(this FusionInteractorMgr pInteractorMgr)
        {
        }
    }
}
