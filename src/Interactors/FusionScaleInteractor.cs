/*
 * Zooms the displayed images while the left mouse button is dragged vertically. A left press on a
 * canvas whose first child is an Image captures the mouse on that canvas and records the point.
 * Each later move with a vertical change scales by one fixed step: 0.99 when dragging down and
 * 1.01 when dragging up. The step is recorded in the scenes' DeltaScale through SetDeltaScale and
 * applied with DoScale to the cells chosen by the view model's mode. Releasing the left button
 * finishes the zoom on the plane cells and refreshes every displayed cell's zoom-ratio info.
 */
using MelveVanRenderer;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ViewerControlLayout.Helpers;
using ViewerControlLayout.ROIModels;
using ViewerControlLayout.ViewModels;
using static ViewerControlLayout.Interactors.FusionInteractorMgr;


namespace ViewerControlLayout.Interactors
{
    /// <summary>
    /// 缩放交互器
    /// </summary>
    public class FusionScaleInteractor : FusionInteractor
    {
        /// <summary>
        /// Last position that produced a scale step; moves with no vertical change leave it
        /// untouched.
        /// </summary>
        private Point hitPoint = new Point();
        /// <summary>
        /// Set by a left press over an image and cleared on release or cancel; MouseMove acts only
        /// while it is true.
        /// </summary>
        private bool hitDown = false;


        /// <summary>
        /// Capture is released and the drag stopped before any view-model work, so no further moves
        /// are processed while the end-of-zoom steps run.
        /// </summary>
        public override void WorkSpace_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (e == null) return;
            (e.Source as IInputElement).ReleaseMouseCapture();
            hitDown = false;
            var viewModel = GetVM(sender);
            // The end-of-zoom steps run only for a LayoutViewControlFusionViewModel; with other
            // view models only the cursor is reset.
            if (viewModel != null && viewModel is LayoutViewControlFusionViewModel)
            {
                // The cell being released over is the displayed cell whose Host is the sender
                // canvas.
                FusionViewerCell cell = viewModel.ViewerLayoutMgr.DisplayedCells.FirstOrDefault(c => c.Host == sender);
                // When the zoomed cell is not the volume cell, every displayed plane cell gets
                // DoScaleEnd. The volume cell is skipped.
                if (cell.PlanTypeIns != DicomPlanes.dpTra)
                {
                    foreach (FusionViewerCell c in viewModel.ViewerLayoutMgr.DisplayedCells)
                    {
                        if (c.PlanTypeIns != DicomPlanes.dpTra)
                        {
                            c.ActiveScene.DoScaleEnd();
                        }
                    }
                }
                // Zoom-ratio info is refreshed on every displayed cell whatever its plane, since
                // one drag can scale several cells.
                foreach (FusionViewerCell c in viewModel.ViewerLayoutMgr.DisplayedCells)
                {
                    c.UpdateZoomRatioInfo();
                }
            }
            (e.Source as FrameworkElement).Cursor = Cursors.Arrow;
        }

        /// <summary>
        /// The mouse is captured on the sender canvas itself, unlike the pan tool, which captures
        /// the event source.
        /// </summary>
        public override void WorkSpace_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is Canvas && (sender as Canvas).Children.Count > 0 && (sender as Canvas).Children[0] is Image)
            {
                Mouse.Capture(sender as IInputElement);
                hitPoint = e.GetPosition(sender as Canvas);
                hitDown = true;
            }
        }

        public override void WorkSpace_MouseMove(object sender, MouseEventArgs e)
        {
            if (hitDown == true)
            {
                Point currentPoint = e.GetPosition(sender as Canvas);
                // Only the vertical component matters; a purely horizontal move neither scales nor
                // updates hitPoint.
                if (Math.Abs((currentPoint - hitPoint).Y) > double.Epsilon)
                {
                    Cursor cursor = FusionCursorSettings.CreateCursor(InteractorType.IT_ZOOM);
                    (e.Source as FrameworkElement).Cursor = cursor;
                    // Only the sign of delta.Y is used: a move of 1 pixel or of 20 pixels downward
                    // both give one 0.99 step, so zoom speed follows the number of move events,
                    // not the distance.
                    Vector delta = currentPoint - hitPoint;  // 对象内缩放偏移

                    FusionLayoutViewControlViewModel layoutViewModel = GetVM(sender);
                    if (layoutViewModel != null)
                    {
                        if (layoutViewModel.IsSynchronize)//多序列联动
                        {
                            // The first displayed cell serves as the reference for the scale
                            // limits checked in SetDeltaScale.
                            SetDeltaScale(layoutViewModel, layoutViewModel.ViewerLayoutMgr.DisplayedCells.FirstOrDefault(), delta.Y > 0 ? 0.99 : 1.01);
                            foreach (FusionViewerCell c in layoutViewModel.ViewerLayoutMgr.DisplayedCells)
                            {
                                if (c.ActiveScene != null)
                                {
                                    c.ActiveScene.DoScale(delta.Y > 0 ? 0.99 : 1.01);
                                    // After the step is applied, the displayed scene's DeltaScale
                                    // returns to 1, the neutral factor, so only scenes not on
                                    // screen keep the accumulated factor.
                                    c.ActiveScene.DeltaScale = 1;
                                }
                            }
                        }
                        else if (layoutViewModel.IsSeriesSelected)//单序列联动
                        {
                            // In series mode, the reference cell is the first displayed cell whose
                            // scene belongs to the selected series, and the factor is recorded
                            // only on that series' scenes.
                            SetDeltaScale(layoutViewModel, layoutViewModel.ViewerLayoutMgr.DisplayedCells.FirstOrDefault(cell => layoutViewModel.IsViewerCellInSeries(cell.ActiveScene)), delta.Y > 0 ? 0.99 : 1.01, layoutViewModel.SelectedSeriesInstanceUID);
                            foreach (FusionViewerCell c in layoutViewModel.ViewerLayoutMgr.DisplayedCells)
                            {
                                if (layoutViewModel.IsViewerCellInSeries(c.ActiveScene))
                                {
                                    if (c.ActiveScene != null)
                                    {
                                        c.ActiveScene.DoScale(delta.Y > 0 ? 0.99 : 1.01);
                                        c.ActiveScene.DeltaScale = 1;
                                    }
                                }
                            }
                        }
                        else//多图联动
                        {
                            SetDeltaScale(layoutViewModel, layoutViewModel.ViewerLayoutMgr.DisplayedCells.FirstOrDefault(), delta.Y > 0 ? 0.99 : 1.01);
                            // For 2D and film tabs, only selected images on the current page are
                            // scaled. SelectedIndex holds indices across all pages, so each cell's
                            // global index is (CurrentPageIndex - 1) * cellCount + i; on page 2
                            // with 4 cells, the second cell (i = 1) is index 5.
                            if (layoutViewModel.CDMType == DisplayTabType.DTT_2D || layoutViewModel.CDMType == DisplayTabType.DTT_FILM)
                            {
                                var viewerCells = layoutViewModel.ViewerLayoutMgr.DisplayedCells;
                                int cellCount = viewerCells.Count;
                                for (int i = 0; i < cellCount; i++)
                                {
                                    if (layoutViewModel.SelectedIndex.Contains((layoutViewModel.CurrentPageIndex - 1) * cellCount + i))
                                    {
                                        var canvas = viewerCells[i].Host;
                                        // The scene is fetched from the layout manager by the
                                        // cell's host canvas rather than taken from the cell's
                                        // ActiveScene.
                                        var scene = layoutViewModel.ViewerLayoutMgr.GetScene(canvas);
                                        if (scene != null)
                                        {
                                            scene.DoScale(delta.Y > 0 ? 0.99 : 1.01);
                                        }
                                    }
                                }
                            }
                            else if (layoutViewModel is LayoutViewControlFusionViewModel)
                            {
                                if (layoutViewModel.CurrentActiveScene != null)
                                {
                                    var viewModel = layoutViewModel as LayoutViewControlFusionViewModel;
                                    FusionViewerCell theActiveViewerCell = viewModel.ActiveViewerCell;
                                    // Index of the active scene in SceneCollection, used to look
                                    // up its LayoutInfoList entry for image linkage.
                                    int cellIndex = viewModel.ViewerSceneMgr.SceneCollection.IndexOf(viewModel.CurrentActiveScene);
                                    IEnumerable<FusionViewerCell> synchronizationCells;
                                    switch (viewModel.SyncType)
                                    {
                                        // 【影像序列】横位排列都有伴随选择进行改变,可以轴位查看矢状位横位,可以矢状位查看轴位横位，可以冠状位查看轴位矢状位，可以查看所有
                                        // 图像对比: 影像和序列伴随选择
                                        case FusionSubstrate.Models.SynchronizationType.ST_REFERENCE_SYNCHRONIZATION:
                                            // Reference synchronization zooms every displayed cell
                                            // that has the same plane as the active cell.
                                            synchronizationCells = viewModel.ViewerLayoutMgr.DisplayedCells.Where(
                                                c => c.PlanTypeIns == theActiveViewerCell.PlanTypeIns);
                                            break;
                                        // 【影像定位线】横位排列都在改变，可以轴位查看矢状位横位，可以矢状位查看轴位横位，可以冠状位查看轴位矢状位,可以查看所有
                                        // 图像联动: 影像伴随选择
                                        case FusionSubstrate.Models.SynchronizationType.ST_IMAGE_LINKAGE:
                                            var cells = new List<FusionViewerCell>();
                                            foreach (var cell in viewModel.ViewerLayoutMgr.DisplayedCells)
                                            {
                                                // A cell takes part in image linkage when its
                                                // scene's LayoutInfoList Item2 equals the active
                                                // scene's Item2.
                                                var index = viewModel.ViewerSceneMgr.SceneCollection.IndexOf(cell.ActiveScene);
                                                if (viewModel.LayoutInfoList[index].Item2.Equals(viewModel.LayoutInfoList[cellIndex].Item2))
                                                {
                                                    cells.Add(cell);
                                                }
                                            }
                                            synchronizationCells = cells;
                                            break;
                                        // 【影像切换】只有横位在选择
                                        // 多序列: 序列伴随选择
                                        case FusionSubstrate.Models.SynchronizationType.ST_MULTI_SERIES:
                                            // Multi-series zooms every displayed cell.
                                            synchronizationCells = viewModel.ViewerLayoutMgr.DisplayedCells;
                                            break;
                                        // 【影像布局】选择哪副图就是哪副图在动作 => 除了复位无法联动其他影像
                                        // 多图对比: 动作独立操作
                                        // 影像单选动作也属于这种
                                        case FusionSubstrate.Models.SynchronizationType.ST_MULTI_PICTURE_MANIPULATE:
                                        case FusionSubstrate.Models.SynchronizationType.ST_SINGLE_SELECTION:
                                        default:
                                            // The remaining types, and any unlisted value, zoom
                                            // only the active cell.
                                            synchronizationCells = new List<FusionViewerCell> { theActiveViewerCell };
                                            break;
                                    }
                                    foreach (var cell in synchronizationCells)
                                    {

                                        cell.ActiveScene?.DoScale(delta.Y > 0 ? 0.99 : 1.01);
                                        if (cell.ActiveScene != null)
                                            cell.ActiveScene.DeltaScale = 1;
                                        // Centre lines are rebuilt after zooming in the plane
                                        // cells (not the volume cell), since a fixed offset like
                                        // the one used for panning does not follow a scale change.
                                        if (cell.PlanTypeIns != DicomPlanes.dpTra)
                                        {
                                            viewModel.ResetCenterLines(cell);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // Without a view model, the scene stored in the sender's Tag is scaled
                        // directly and no DeltaScale is recorded.
                        FusionScene scene = (sender as FrameworkElement).Tag as FusionScene;
                        if (scene != null)
                        {
                            scene.DoScale(delta.Y > 0 ? 0.99 : 1.01);
                        }
                    }
                    // Advancing the reference point makes the next step depend only on motion
                    // since this event.
                    hitPoint = currentPoint;
                }
            }

        }

        /// <summary>
        /// Wheel input has no effect while this tool is active.
        /// </summary>
        public override void WorkSpace_MouseWheel(object sender, MouseWheelEventArgs e)
        {
        }

        /// <summary>
        /// A press with the middle button down or with Ctrl held cancels the zoom drag and releases
        /// capture, so moves are ignored until a new left press.
        /// </summary>
        public override void WorkSpace_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.MiddleButton == MouseButtonState.Pressed || (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                hitDown = false;
                ((IInputElement)e.Source).ReleaseMouseCapture();
            }
        }

        /// <summary>
        /// Multiplies every scene's DeltaScale by the step, using the given cell's active scene
        /// Scale as the limit check. With DeltaScale at 1, two 1.01 steps give 1.0201. When the
        /// cell or its scene is null, nothing is recorded.
        /// </summary>
        public static void SetDeltaScale(FusionLayoutViewControlViewModel layoutViewModel, FusionViewerCell cell, double delta)
        {
            foreach (FusionScene scene in layoutViewModel.ViewerSceneMgr.SceneCollection)
            {
                if (cell != null && cell.ActiveScene != null)
                {
                    // The test reads the reference scene, not the loop's scene, so it gives the
                    // same answer on each pass. At exactly 0.5 with a factor below 1, or exactly
                    // 15 with a factor above 1, the loop stops on its first pass and no scene
                    // changes.
                    if ((cell.ActiveScene.Scale == 0.5 && delta < 1) || (cell.ActiveScene.Scale == 15 && delta > 1))
                    {
                        break;
                    }
                    scene.DeltaScale *= delta;
                }
            }
        }

        /// <summary>
        /// Same accumulation, limited to the scenes grouped under the given series UID.
        /// </summary>
        public static void SetDeltaScale(FusionLayoutViewControlViewModel layoutViewModel, FusionViewerCell cell, double delta, string seriesInstanceUID)
        {
            var seriesGroup = layoutViewModel.ViewerSceneMgr.SceneGroupBySeriesUID
                                     .ToList().FirstOrDefault(x => x.Key == seriesInstanceUID);
            // When no group has that UID, nothing is recorded.
            if (seriesGroup == null) return;
            foreach (FusionScene scene in seriesGroup)
            {
                if (cell != null && cell.ActiveScene != null)
                {
                    // As in the overload above, a reference Scale of exactly 0.5 or 15 pushed
                    // further in the same direction stops the loop before any scene in the group
                    // is changed.
                    if ((cell.ActiveScene.Scale == 0.5 && delta < 1) || (cell.ActiveScene.Scale == 15 && delta > 1))
                    {
                        break;
                    }
                    scene.DeltaScale *= delta;
                }
            }
        }
    }
}
