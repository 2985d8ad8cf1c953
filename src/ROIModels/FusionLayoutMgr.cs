/*
 * Keeps the list of viewer cells created for a fused display and finds cells by the canvas that
 * hosts them or by their plane type. The tab type is fixed at construction, and ChangeInteractor
 * uses it to decide which cells receive a new interactor. In a 3D tab, the volume cell and the
 * plane cells can get different interactors.
 */
namespace ViewerControlLayout.ROIModels
{
    using System.Collections.Generic;
    using System.Linq;

    using MelveVanRenderer;

    using ViewerControlLayout.Interactors;
    using ViewerControlLayout.Views;

    /// <summary>
    /// 多窗口管理类
    /// </summary>
    public class FusionLayoutMgr
    {
        /// <summary>
        /// Set once by the constructor and read only by ChangeInteractor.
        /// </summary>
        private DisplayTabType tabType;
        #region Properties

        public IList<FusionViewerCell> DisplayedCells { get; private set; }

        #endregion

        #region Constructors and Destructors

        public FusionLayoutMgr(DisplayTabType cdm)
        {
            tabType = cdm;
            DisplayedCells = new List<FusionViewerCell>();
        }

        #endregion
        public FusionViewerCell CreateCell(FusionViewerControl viewerControl)
        {
            this.DisplayedCells.Add(new FusionViewerCell(viewerControl));
            // List appends at the end, so Last() returns the cell that was just added.
            return DisplayedCells.Last();
        }
        public FusionScene GetScene(System.Windows.Controls.Canvas cellArea)
        {
            // The canvas is matched by reference to each cell's Host; the first match wins, and
            // null is returned when no cell uses that canvas.
            var cell = this.DisplayedCells.FirstOrDefault(s => s.Host == cellArea);

            return cell == null ? null : cell.ActiveScene;
        }
        /// <summary>
        /// 判断是否为四维界面的3D cell
        /// </summary>
        /// <param name="cellArea"></param>
        /// <returns></returns>
        public bool Is3DPlane(System.Windows.Controls.Canvas cellArea)
        {
            var cell = DisplayedCells.FirstOrDefault(s => s.Host == cellArea);
            if (cell != null)
            {
                return cell.PlanTypeIns == DicomPlanes.Volume;
            } 

            return false;

        }
        public void ChangeInteractor(FusionInteractorMgr.InteractorType it)
        {
            if (tabType == DisplayTabType.DTT_3D)
            {
                if (it == FusionInteractorMgr.InteractorType.IT_3D)
                {
                    // In a 3D tab, IT_3D goes only to the first Volume cell, and nothing changes
                    // if no such cell exists.
                    FusionViewerCell volumeCell = this.DisplayedCells.FirstOrDefault(v => v.PlanTypeIns == DicomPlanes.Volume);
                    if (volumeCell != null)
                    {
                        volumeCell.ViewerInteractors.SetCurrentInteractor(it, volumeCell.Host);
                    }
                    
                }
                else if (it > FusionInteractorMgr.InteractorType.IT_NONE && it < FusionInteractorMgr.InteractorType.IT_3D)
                {
                    // This test relies on the enum order: values strictly between IT_NONE and
                    // IT_3D go to every non-volume cell and leave the volume cell's interactor as
                    // it was.
                    this.DisplayedCells.Where(v => v.PlanTypeIns != DicomPlanes.Volume).ToList().ForEach(v => v.ViewerInteractors.SetCurrentInteractor(it, v.Host));
                }
                else
                {
                    // IT_NONE and any value above IT_3D reach every cell, including the volume
                    // cell.
                    this.DisplayedCells.ToList().ForEach(v => v.ViewerInteractors.SetCurrentInteractor(it, v.Host));
                }
            }
            else  
            {
                this.DisplayedCells.ToList().ForEach(v => v.ViewerInteractors.SetCurrentInteractor(it, v.Host));
            }
        }

        public FusionViewerCell Get3DPlaneViewerCell(DicomPlanes planeType)
        {
            // Returns null when no displayed cell has the requested plane.
            return DisplayedCells.FirstOrDefault(c => c.PlanTypeIns == planeType);
        }

      
    }
}
