/*
 * Rebuilds the fusion interactor manager's table, which maps each tool type to its tool. Each
 * rebuild clears the table and fills it with new instances, one per tool type. The existing 3D
 * tool's transform group is handed to its replacement. The PT and default variants run the same
 * rebuild, so both leave identical tables.
 */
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
            // A fresh tool of each type; IT_NONE and IT_DEFAULT have none. The volume's transform
            // group, which the view model handed to the 3D tool, goes on to the new one.
            var dic = pInteractorMgr.interactorDic;
            // The old 3D tool is read before Clear drops it; if it is absent or not a
            // Fusion3DInteractor, the new 3D tool receives a null transform group.
            var old3D = dic.TryGetValue(FusionInteractorMgr.InteractorType.IT_3D, out FusionInteractor tool) ? tool as Fusion3DInteractor : null;
            // Clear also removes any type that is not re-added below, so those types have no tool
            // afterwards.
            dic.Clear();
            dic[FusionInteractorMgr.InteractorType.IT_PAN] = new FusionPanInteractor();
            dic[FusionInteractorMgr.InteractorType.IT_ZOOM] = new FusionScaleInteractor();
            dic[FusionInteractorMgr.InteractorType.IT_WWWL] = new FusionWWWLInteractor();
            dic[FusionInteractorMgr.InteractorType.IT_ANGLE] = new FusionAngleInteractor();
            dic[FusionInteractorMgr.InteractorType.IT_ARROW] = new FusionArrowInteractor();
            dic[FusionInteractorMgr.InteractorType.IT_CIRCLE] = new FusionCircleInteractor();
            dic[FusionInteractorMgr.InteractorType.IT_ELLIPSE] = new FusionEllipseInteractor();
            dic[FusionInteractorMgr.InteractorType.IT_POINT] = new FusionPointInteractor();
            dic[FusionInteractorMgr.InteractorType.IT_POLYGON] = new FusionPolygonInteractor();
            dic[FusionInteractorMgr.InteractorType.IT_POLYLINE] = new FusionPolylineInteractor();
            dic[FusionInteractorMgr.InteractorType.IT_RECTANGLE] = new FusionRectangleInteractor();
            dic[FusionInteractorMgr.InteractorType.IT_TEXT] = new FusionTextInteractor();
            dic[FusionInteractorMgr.InteractorType.IT_THRESHOLD] = new FusionThresholdInteractor();
            dic[FusionInteractorMgr.InteractorType.IT_3D] = new Fusion3DInteractor { transformGroup = old3D?.transformGroup };
        }

        /// <summary>
        /// 为融合模式设置类型索引表，PT图像类型
        /// </summary>
        public static void ResetInteractorDicToPT(this FusionInteractorMgr pInteractorMgr)
        {
            // PT cells use the fusion table.
            pInteractorMgr.ResetInteractorDicForFusion();
        }

        /// <summary>
        /// 为融合模式设置类型索引表，默认图像类型
        /// </summary>
        public static void ResetInteractorDicToDefault(this FusionInteractorMgr pInteractorMgr)
        {
            // Default cells get the same fusion table as PT cells.
            pInteractorMgr.ResetInteractorDicForFusion();
        }
    }
}
