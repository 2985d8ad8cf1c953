/*
 * Pans the displayed images while the left mouse button is dragged. A left press on a canvas whose
 * first child is an Image captures the mouse and records the press point. Each later move measures
 * the offset from the last recorded point and adds it to the scenes' DeltaTranslation through
 * SetDeltaTranslation. The offset is then applied with DoPan to the chosen cells' active scenes,
 * and the recorded point moves forward. Which cells move depends on the view model's mode: all
 * displayed cells when synchronized, the selected series' cells when a series is selected,
 * otherwise the cells picked by the fusion view model's SyncType.
 */
using MelveVanRenderer;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using ViewerControlLayout.Helpers;
using ViewerControlLayout.ROIModels;
using ViewerControlLayout.ViewModels;
using static ViewerControlLayout.Interactors.FusionInteractorMgr;

namespace ViewerControlLayout.Interactors
{
    /// <summary>
    /// 平移交互类
    /// </summary>
    public class FusionPanInteractor : FusionInteractor
    {
        /// <summary>
        /// Last mouse position in canvas coordinates; it is replaced after every handled move, so
        /// each move pans only by the distance since the previous event.
        /// </summary>
        private Point hitPoint = new Point();
        /// <summary>
        /// True from a press that started a drag until release or cancel; MouseMove ignores events
        /// while it is false.
        /// </summary>
        private bool hitDown = false;

        /// <summary>
        /// Ends the drag and restores the arrow cursor; the capture taken on press is released
        /// through the event source.
        /// </summary>
        public override void WorkSpace_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e == null) return;
            hitDown = false;
            (e.Source as UIElement).ReleaseMouseCapture();
            (e.Source as FrameworkElement).Cursor = Cursors.Arrow;
        }

        /// <summary>
        /// A drag starts only over a Canvas whose first child is an Image, so presses elsewhere
        /// leave hitDown false and later moves do nothing.
        /// </summary>
        public override void WorkSpace_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (sender is Canvas && (sender as Canvas).Children.Count > 0 && (sender as Canvas).Children[0] is Image)
            {
                Mouse.Capture(e.Source as UIElement);
                hitPoint = e.GetPosition(sender as Canvas);
                hitDown = true;
            }
        }

        public override void WorkSpace_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (hitDown == true)
            {
                // The pan cursor is built and assigned on every move while dragging, not once at
                // press time.
                Cursor cursor = FusionCursorSettings.CreateCursor(InteractorType.IT_PAN);
                (e.Source as FrameworkElement).Cursor = cursor;
                FusionLayoutViewControlViewModel layoutViewModel = GetVM(sender);
                // 计算偏移量
                Point currentPoint = e.GetPosition(sender as Canvas);
                // Incremental offset: pressing at (100,100) and moving to (105,98) gives (5,-2);
                // after hitPoint is updated, a move to (107,98) gives (2,0).
                Vector delta = currentPoint - hitPoint;
                if (layoutViewModel != null)
                {
                    // Synchronized mode: the offset is accumulated on every scene in the scene
                    // manager, then applied to each displayed cell's active scene.
                    if (layoutViewModel.IsSynchronize)//多序列
                    {
                        SetDeltaTranslation(layoutViewModel, delta);
                        foreach (FusionViewerCell c in layoutViewModel.ViewerLayoutMgr.DisplayedCells)
                        {
                            if (c.ActiveScene != null)
                            {
                                c.ActiveScene.DoPan(delta);
                                // Once DoPan has run, the displayed scene's pending offset is
                                // cleared, so only scenes not on screen keep the accumulated
                                // DeltaTranslation.
                                c.ActiveScene.DeltaTranslation = new Vector(0, 0);
                            }
                        }
                    }
                    else if (layoutViewModel.IsSeriesSelected)//单序列
                    {
                        // Series mode: the offset is accumulated only on scenes grouped under the
                        // selected series UID, and DoPan only reaches displayed cells whose active
                        // scene belongs to that series.
                        SetDeltaTranslation(layoutViewModel, delta, layoutViewModel.SelectedSeriesInstanceUID);
                        foreach (FusionViewerCell c in layoutViewModel.ViewerLayoutMgr.DisplayedCells)
                        {
                            if (layoutViewModel.IsViewerCellInSeries(c.ActiveScene))
                            {
                                if (c.ActiveScene != null)
                                {
                                    c.ActiveScene.DoPan(delta);
                                    c.ActiveScene.DeltaTranslation = new Vector(0, 0);
                                }
                            }
                        }
                    }
                    else//多图
                    {
                        // In the remaining mode the offset is still accumulated on all scenes, but
                        // panning is applied only when the view model is a
                        // LayoutViewControlFusionViewModel with a current active scene.
                        SetDeltaTranslation(layoutViewModel, delta);
                        if (layoutViewModel is LayoutViewControlFusionViewModel)
                        {
                            if (layoutViewModel.CurrentActiveScene != null)
                            {
                                var viewModel = (layoutViewModel as LayoutViewControlFusionViewModel);
                                FusionViewerCell theActiveViewerCell = viewModel.ActiveViewerCell;
                                // Position of the active scene in SceneCollection; it indexes
                                // LayoutInfoList for the image-linkage comparison below.
                                int cellIndex = viewModel.ViewerSceneMgr.SceneCollection.IndexOf(viewModel.CurrentActiveScene);
                                IEnumerable<FusionViewerCell> synchronizationCells;
                                switch (viewModel.SyncType)
                                {
                                    // 【影像序列】横位排列都有伴随选择进行改变,可以轴位查看矢状位横位,可以矢状位查看轴位横位，可以冠状位查看轴位矢状位，可以查看所有
                                    // 图像对比: 影像和序列伴随选择
                                    case FusionSubstrate.Models.SynchronizationType.ST_REFERENCE_SYNCHRONIZATION:
                                        // Reference synchronization pans every displayed cell
                                        // showing the same plane as the active cell.
                                        synchronizationCells = viewModel.ViewerLayoutMgr.DisplayedCells.Where(
                                            c => c.PlanTypeIns == theActiveViewerCell.PlanTypeIns);
                                        break;
                                    // 【影像定位线】横位排列都在改变，可以轴位查看矢状位横位，可以矢状位查看轴位横位，可以冠状位查看轴位矢状位,可以查看所有
                                    // 图像联动: 影像伴随选择
                                    case FusionSubstrate.Models.SynchronizationType.ST_IMAGE_LINKAGE:
                                        var cells = new List<FusionViewerCell>();
                                        foreach (var cell in viewModel.ViewerLayoutMgr.DisplayedCells)
                                        {
                                            // Each displayed cell's scene index selects its
                                            // LayoutInfoList entry, and the cell joins the pan
                                            // when that entry's Item2 equals the active scene's
                                            // Item2.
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
                                        // Multi-series pans every displayed cell.
                                        synchronizationCells = viewModel.ViewerLayoutMgr.DisplayedCells;
                                        break;
                                    // 【影像布局】选择哪副图就是哪副图在动作 => 除了复位无法联动其他影像
                                    // 多图对比: 动作独立操作
                                    // 影像单选动作也属于这种
                                    case FusionSubstrate.Models.SynchronizationType.ST_MULTI_PICTURE_MANIPULATE:
                                    case FusionSubstrate.Models.SynchronizationType.ST_SINGLE_SELECTION:
                                    default:
                                        // The remaining types, and any unlisted value, pan only
                                        // the active cell.
                                        synchronizationCells = new List<FusionViewerCell> { theActiveViewerCell };
                                        break;
                                }
                                foreach (var cell in synchronizationCells)
                                {
                                    cell.ActiveScene?.DoPan(delta);
                                    if (cell.ActiveScene != null)
                                        cell.ActiveScene.DeltaTranslation = new Vector(0, 0);
                                    // 过滤影像定位线
                                    var centerLines = cell.ViewerControl.FindVisualChildren<Line>();
                                    foreach (var line in centerLines)
                                    {
                                        if (line.Tag != null && line.Tag.ToString() == "centerLine")
                                        {
                                            line.X1 += delta.X;
                                            line.X2 += delta.X;
                                            line.Y1 += delta.Y;
                                            line.Y2 += delta.Y;
                                        }
                                    }
                                }

                            }
                        }
                    }
                }
                // Moving the reference point forward makes the next delta relative to this event
                // rather than to the original press.
                hitPoint = currentPoint;
            }
        }

        /// <summary>
        /// Wheel input has no effect while this tool is active.
        /// </summary>
        public override void WorkSpace_MouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
        }

        // Helper to set DeltaTranslation for all scenes
        public static void SetDeltaTranslation(FusionLayoutViewControlViewModel layoutViewModel, Vector delta)
        {
            // The offset is added to every scene in SceneCollection, displayed or not; callers
            // clear it again on the displayed scenes after DoPan.
            foreach (FusionScene scene in layoutViewModel.ViewerSceneMgr.SceneCollection)
            {
                scene.DeltaTranslation += delta;
            }
        }

        // Helper to set DeltaTranslation for scenes with specified seriesInstanceUID
        public static void SetDeltaTranslation(FusionLayoutViewControlViewModel layoutViewModel, Vector delta, string seriesInstanceUID)
        {
            // Finds the scene group whose Key equals the series UID and adds the offset to each
            // scene in it; scenes of other series are left unchanged.
            var seriesScenes = layoutViewModel.ViewerSceneMgr.SceneGroupBySeriesUID
                                     .ToList().FirstOrDefault(x => x.Key == seriesInstanceUID).ToList();
            foreach (FusionScene scene in seriesScenes)
            {
                scene.DeltaTranslation += delta;
            }
        }

        /// <summary>
        /// A press with the middle button down or with Ctrl held cancels any pan drag and releases
        /// capture, so moves are ignored until the next left press.
        /// </summary>
        public override void WorkSpace_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.MiddleButton==MouseButtonState.Pressed || (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                hitDown = false;
                (e.Source as UIElement).ReleaseMouseCapture();
            }
        }
    }
}
