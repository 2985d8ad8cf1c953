/*
 * Extension methods turn mouse deltas and toolbar commands into changes on a layout view model's
 * scenes: pan, zoom, 3D rotation, window width and level, and click-state commands such as rotate,
 * mirror, invert and ROI removal. Most commands branch on IsSeriesSelected. When it is set, they
 * act on every displayed cell whose active scene belongs to the selected series. Otherwise they
 * act on the current scene or the shift-selected cells. The 3D paths cast the view model to
 * LayoutViewControl3DViewModel, and after moving scenes they call ResetCenterLines so that each
 * affected cell's center lines are redrawn.
 */
using ConsWinSubDicomDisplayUC;
using FusionSubstrate;
using MelveVanRenderer;
using Melvevan.WS.Model;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Media3D;

namespace ViewerControlLayout
{
    public static class LayoutViewControlViewModelExtensions
    {
        /// <summary>
        /// Loads a study group into the view model in three steps. First it resets each series'
        /// datasets in the scene manager. Then it records each series' image count, overwriting any
        /// earlier value. Last it re-sorts the scene collection using the mouse state, the viewport
        /// size and the selected series.
        /// </summary>
        public static void Initialize(this LayoutViewControlViewModel otherLayoutVM, StudyGroup studyGroup, Size viewPoint, MouseEventState state = MouseEventState.ELBDoubleClicked)
        {
            foreach (var item in studyGroup.DicDataSetGroupBySeriesUID)
            {
                otherLayoutVM.ViewerSceneMgr.ResetSeriesDicoms(item.Key, item.Value);
            }

            foreach (var item in studyGroup.SeriesGroup)
            {
                if (!otherLayoutVM.ImageCounts.ContainsKey(item.SeriesInstanceUID))
                {
                    otherLayoutVM.ImageCounts[item.SeriesInstanceUID] = 0;
                }
                // The cast truncates ImageCount to int, whatever value the ContainsKey branch just
                // stored.
                otherLayoutVM.ImageCounts[item.SeriesInstanceUID] = (int)item.ImageCount;
            }
            otherLayoutVM.ViewerSceneMgr.SortSceneCollection(state, viewPoint, otherLayoutVM.SelectedSeriesInstanceUID);
        }

        /// <summary>
        /// Moves images by delta. In series mode every scene in the series moves. With linkage on,
        /// every scene in the collection moves. Otherwise only the current scene moves. Center
        /// lines are redrawn for each cell whose scene moved.
        /// </summary>
        public static void Pan(this LayoutViewControlViewModel LayoutViewModel, Vector delta)
        {
            LayoutViewControl3DViewModel layoutViewModel3D = LayoutViewModel as LayoutViewControl3DViewModel;

            if (LayoutViewModel.IsSeriesSelected)
            {
                foreach (var item in LayoutViewModel.ViewerLayoutMgr.DisplayedCells)
                {
                    if (LayoutViewModel.IsViewerCellInSeries(item.ActiveScene))
                    {
                        //Do pan for all cells
                        if (item.ActiveScene != null)
                        {
                            item.ActiveScene.DoPan(delta);
                            // After DoPan the accumulated translation is zeroed, so the next pan
                            // starts from zero rather than adding to this one.
                            item.ActiveScene.DeltaTranslation = new Vector(0, 0);
                            layoutViewModel3D.ResetCenterLines(item);
                        }
                    }
                }
            }
            else
            {
                if (LayoutViewModel.CurrentActiveScene != null)
                {
                    if (layoutViewModel3D.IsLinkage)
                    {
                        //linkage pan
                        LayoutViewModel.ViewerSceneMgr.SceneCollection.ForEach(s => s.DoPan(delta));
                        foreach (var item in LayoutViewModel.ViewerLayoutMgr.DisplayedCells)
                        {
                            layoutViewModel3D.ResetCenterLines(item);
                        }
                    }
                    else
                    {
                        LayoutViewModel.CurrentActiveScene.DoPan(delta);
                        layoutViewModel3D.ResetCenterLines(LayoutViewModel.ActiveViewerCell);
                    }
                }
            }
        }

        /// <summary>
        /// Zooms by delta, and the scope depends on the mode. In series mode it covers the series'
        /// cells. In 2D it covers the current scene only. In 3D the volume cell (plane UNKNOWN) and
        /// the plane cells differ only in which center lines get reset.
        /// </summary>
        public static void Scale(this LayoutViewControlViewModel LayoutViewModel, Vector delta)
        {
            double scaleFactor = delta.Y > 0 ? 0.99 : 1.01;

            if (LayoutViewModel.IsSeriesSelected)
            {
                foreach (var item in LayoutViewModel.ViewerLayoutMgr.DisplayedCells)
                {
                    if (LayoutViewModel.IsViewerCellInSeries(item.ActiveScene))
                    {
                        if (item.ActiveScene != null)
                        {
                            item.ActiveScene.ScaleImageBy(delta);
                            // DeltaScale is reset to 1, the multiplicative identity, after each
                            // series-wide zoom step.
                            item.ActiveScene.DeltaScale = 1;
                        }
                    }
                }
            }
            else
            {
                if (LayoutViewModel.CDMType == DisplayTabType.DTT_2D)
                {

                    if (LayoutViewModel.CurrentActiveScene != null)
                    {
                        LayoutViewModel.CurrentActiveScene.ScaleImageBy(delta);
                        var item = LayoutViewModel.ActiveViewerCell;
                    }
                }
                else
                {
                    LayoutViewControl3DViewModel layoutViewModel3D = LayoutViewModel as LayoutViewControl3DViewModel;
                    ViewerCell layoutViewCell = layoutViewModel3D.ActiveViewerCell;

                    // A cell with plane type UNKNOWN is treated as the volume cell, not as an MPR
                    // plane.
                    if (layoutViewCell.PlanTypeIns == DicomPlanes.UNKNOWN)
                    {
                        if (layoutViewModel3D.IsLinkage)
                        {
                            LayoutViewModel.ViewerSceneMgr.SceneCollection.ForEach(s => s.ScaleImageBy(delta));
                            foreach (var item in LayoutViewModel.ViewerLayoutMgr.DisplayedCells)
                            {
                                layoutViewModel3D.ResetCenterLines(item);
                            }
                        }
                        else
                            layoutViewCell.ActiveScene.ScaleImageBy(delta);
                    }
                    else
                    {
                        if (!layoutViewModel3D.IsLinkage)
                        {
                            if (LayoutViewModel.CurrentActiveScene != null)
                            {
                                LayoutViewModel.CurrentActiveScene.ScaleImageBy(delta);
                                layoutViewModel3D.ResetCenterLines(LayoutViewModel.ActiveViewerCell);
                            }
                        }
                        else
                        {
                            // Linked zoom scales every scene. Center lines are then reset only on
                            // plane cells, because the volume cell is skipped by the UNKNOWN
                            // check.
                            LayoutViewModel.ViewerSceneMgr.SceneCollection.ForEach(s => s.ScaleImageBy(delta));
                            foreach (var item in layoutViewModel3D.ViewerLayoutMgr.DisplayedCells)
                            {
                                if (item.PlanTypeIns != DicomPlanes.UNKNOWN)
                                {
                                    layoutViewModel3D.ResetCenterLines(item);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Rotates the 3D volume by a mouse drag. Each pixel of delta is one sixth of a degree. For
        /// example, delta (12, -6) gives 1° about X and 2° about Y. CPR, MPR and PVR volumes return
        /// at once, so the only path that reaches the renderer rotation below is the non-PVR one,
        /// and the PVR check further down is never true.
        /// </summary>
        public static void Rotate3D(this LayoutViewControlViewModel LayoutViewModel, Vector delta)
        {
            LayoutViewControl3DViewModel viewModel3D = LayoutViewModel as LayoutViewControl3DViewModel;
            if (viewModel3D.VolumeType == Volume3DType.CPR || viewModel3D.VolumeType == Volume3DType.MPR || viewModel3D.VolumeType == Volume3DType.PVR)
                return;

            Canvas viewerHost = LayoutViewModel.ActiveViewerCell.Host;

            // Drags shorter than 0.001 are ignored, so zero-length moves do not add identity
            // rotations to the transform group.
            if (delta.Length > 0.001)
            {
                viewerHost.CaptureMouse();
                Scene hostScene = LayoutViewModel.ViewerLayoutMgr.GetScene(viewerHost);
                ViewerCell volumeCell = LayoutViewModel.ViewerLayoutMgr.DisplayedCells.Where(i => i.PlanTypeIns == DicomPlanes.UNKNOWN).FirstOrDefault();
                if (hostScene != null && volumeCell != null)
                {
                    // Rotation applies only when the drag happens on the cell that shows the
                    // volume scene.
                    if (volumeCell.ActiveScene == hostScene)
                    {
                        if (viewModel3D.VolumeType != Volume3DType.PVR)
                        {
                            // The renderer gets -delta.Y about X, while the viewport model below
                            // gets +delta.Y, so the two rotate in opposite X directions.
                            RotateTransform3D rotateTransformX = new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(1, 0, 0), (-delta.Y / 6)));
                            RotateTransform3D rotateTransformY = new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0, 1, 0), (delta.X / 6)));
                            Transform3DGroup transformGroup = new Transform3DGroup();

                            transformGroup.Children.Add(rotateTransformX);
                            transformGroup.Children.Add(rotateTransformY);
                            var m = transformGroup.Value;
                            // Only the 3x3 rotation part of the combined matrix is passed, laid
                            // out as a 4x4 with zero translation and 1 in the last element.
                            viewModel3D.Image3D?.Rotate((float)m.M11, (float)m.M12, (float)m.M13, 0,
                                (float)m.M21, (float)m.M22, (float)m.M23, 0,
                             (float)m.M31, (float)m.M32, (float)m.M33, 0,
                             0, 0, 0, 1);
                        }

                        viewModel3D.RefreshVolume();

                        Viewport3D viewport3d = volumeCell.GetViewer().GetViewPort3D();
                        RotateTransform3D modelRotateTransformX = new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(1, 0, 0), (delta.Y / 6)));
                        RotateTransform3D modelRotateTransformY = new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0, 1, 0), (delta.X / 6)));
                        // TransformGroup accumulates across calls, so each drag appends two more
                        // rotations and the model keeps its total orientation.
                        viewModel3D.TransformGroup.Children.Add(modelRotateTransformX);
                        viewModel3D.TransformGroup.Children.Add(modelRotateTransformY);
                        // The first visual in the viewport is expected to be a ModelVisual3D
                        // holding a Model3DGroup. Every child of that group gets the same shared
                        // accumulated transform.
                        var modelCollection = (viewport3d.Children.First() as ModelVisual3D).Content as Model3DGroup;
                        var children = modelCollection.Children;

                        GeometryModel3D interestModel = children[1] as GeometryModel3D;
                        foreach (var child in children)
                        {
                            child.Transform = viewModel3D.TransformGroup;
                        }
                    }

                }

            }
        }

        /// <summary>
        /// Forwards the ROI mouse state to the 3D view model.
        /// </summary>
        public static void UpdateRoiOperation(this LayoutViewControlViewModel LayoutViewModel, MouseEventState state)
        {
            LayoutViewControl3DViewModel viewModel3D = LayoutViewModel as LayoutViewControl3DViewModel;
            viewModel3D.UpdateRoiOperation(state);
        }

        /// <summary>
        /// Maps an angle in degrees to a rotate click state. Any value other than 90, 180 or -90
        /// keeps the default right-90 state. The state then goes to the whole series or to the
        /// shift-selected cells.
        /// </summary>
        public static void RotateLayoutViewModel(this LayoutViewControlViewModel LayoutViewModel, int angle)
        {
            ClickEventState state = ClickEventState.ELB_Rotate_Right_90;

            switch (angle)
            {
                case 90:
                    state = ClickEventState.ELB_Rotate_Right_90;
                    break;
                case 180:
                    state = ClickEventState.ELB_Rotate_Right_180;
                    break;
                case -90:
                    state = ClickEventState.ELB_Rotate_Left_90;
                    break;
            }

            if (LayoutViewModel.IsSeriesSelected)
            {
                LayoutViewModel.UpdateClickEventForAllSeries(state);
            }
            else
            {
                LayoutViewModel.UpdateClickEventForShiftSelect(state);
            }
        }

        /// <summary>
        /// Maps "H" to ELB_Mirror_Vertical and "V" to ELB_Mirror_Horizontal. Any other string keeps
        /// the vertical default.
        /// </summary>
        public static void MirrorLayoutViewModel(this LayoutViewControlViewModel LayoutViewModel, string state)
        {
            ClickEventState clickState = ClickEventState.ELB_Mirror_Vertical;
            switch (state)
            {
                case "H":
                    clickState = ClickEventState.ELB_Mirror_Vertical;
                    break;
                case "V":
                    clickState = ClickEventState.ELB_Mirror_Horizontal;
                    break;

            }
            if (LayoutViewModel.IsSeriesSelected)
            {
                LayoutViewModel.UpdateClickEventForAllSeries(clickState);
            }
            else
            {
                LayoutViewModel.UpdateClickEventForShiftSelect(clickState);
            }
        }

        /// <summary>
        /// Sends ELB_SingleClicked either to the whole series or to the shift-selected cells.
        /// </summary>
        public static void InvertLayoutViewModel(this LayoutViewControlViewModel LayoutViewModel)
        {


            if (LayoutViewModel.IsSeriesSelected)
            {
                LayoutViewModel.UpdateClickEventForAllSeries(ClickEventState.ELB_SingleClicked);
            }
            else
            {
                LayoutViewModel.UpdateClickEventForShiftSelect(ClickEventState.ELB_SingleClicked);
            }
        }

        /// <summary>
        /// Toggles the invert flag on each scene, so calling it twice restores the original state.
        /// </summary>
        private static void SetAllImagesInvert(LayoutViewControlViewModel LayoutViewModel)
        {
            foreach (var item in LayoutViewModel.ViewerSceneMgr.SceneCollection)
            {
                item.IsInvertFlag = !item.IsInvertFlag;
            }
        }

        private static void SetSeriesImagesInvert(LayoutViewControlViewModel LayoutViewModel, string seriesInstanceUID)
        {

            // Picks the scene group whose key equals the series UID and flattens it to a list of
            // scenes.
            var list =
                LayoutViewModel.ViewerSceneMgr.SceneGroupBySeriesUID.ToList().FirstOrDefault(x => x.Key == seriesInstanceUID)
                    .ToList();

            foreach (var item in list)
            {
                item.IsInvertFlag = !item.IsInvertFlag;
            }
        }

        private static void SetSingleImageInvert(Scene scene)
        {
            scene.IsInvertFlag = !scene.IsInvertFlag;
        }

        /// <summary>
        /// Static, so one flag is shared by every view model in the process.
        /// </summary>
        public static bool IsFirstTimeChangeWWWL_3D = true;

        /// <summary>
        /// Adjusts window width and level from a drag, using the active cell or else the first
        /// displayed cell. Only the 3D tab changes anything. VRT volume cells adjust the renderer
        /// instead, and SSD volume cells ignore the drag.
        /// </summary>
        public static void ChangeWWWL(this LayoutViewControlViewModel layoutViewModel, Vector delta)
        {
            if (layoutViewModel == null) return;

            double newWW = 0;
            double newWL = 0;
            double Scale = 0.5;//图像调节窗位时的倍率（越大调节越快）

            ViewerControl viewerControl = null;

            ViewerCell viewerCell = null;


            if (layoutViewModel.ActiveViewer != null)
            {
                viewerCell = layoutViewModel.ActiveViewerCell;
                viewerControl = layoutViewModel.ActiveViewer;
            }
            else
            {
                viewerCell = layoutViewModel.ViewerLayoutMgr.DisplayedCells.FirstOrDefault();
                viewerControl = viewerCell.GetViewer();
            }

            if (viewerControl != null)
            {
                Scene scene = null;

                scene = viewerCell.ActiveScene;
                if (scene == null) return;

                if (layoutViewModel.CDMType == DisplayTabType.DTT_3D)
                {
                    LayoutViewControl3DViewModel viewModel3D = layoutViewModel as LayoutViewControl3DViewModel;

                    if (viewerCell.PlanTypeIns == DicomPlanes.UNKNOWN)
                    {
                        if (viewModel3D.VolumeType == Volume3DType.VRT)
                        {
                            // The sign comes from Y, or from X when Y is zero, and the magnitude
                            // from the full drag length. For example, delta (3, -4) has length 5
                            // and gives Apply(-10).
                            if (delta.Y > 0)
                                (viewModel3D.Image3D as MelveVanRenderer.VrtVolume).Apply(delta.Length / Scale);
                            else if (delta.Y < 0)
                                (viewModel3D.Image3D as MelveVanRenderer.VrtVolume).Apply(-delta.Length / Scale);
                            else
                            {
                                if (delta.X > 0)
                                    (viewModel3D.Image3D as MelveVanRenderer.VrtVolume).Apply(delta.Length / Scale);
                                else
                                    (viewModel3D.Image3D as MelveVanRenderer.VrtVolume).Apply(-delta.Length / Scale);
                            }
                            viewModel3D.Image3D.Render(viewerCell);
                            return;
                        }
                        else if (viewModel3D.VolumeType == Volume3DType.SSD)
                        {
                            return;
                        }

                    }

                    newWW = scene.WindowWidth;
                    newWL = scene.WindowLevel;

                    // Width grows with rightward drags and is clamped to at least 1. Level drops
                    // as Y grows. For example, WW 400 and WL 40 with delta (-4, 2) give WW 392 and
                    // WL 36.
                    newWW += delta.X / Scale;
                    if (newWW <= 1)
                        newWW = 1;

                    newWL -= delta.Y / Scale;

                    //如果将Sceen.mgr中的对应项的窗宽窗位修改
                    scene.WindowWidth = (int)newWW;
                    scene.WindowLevel = (int)newWL;
                    Scene CurrentScene = layoutViewModel.CurrentActiveScene;

                    // The windowing call and the display transform receive the unrounded values,
                    // while the scene stores the int-truncated ones.
                    viewModel3D.ChangeWindowing(newWW, newWL);
                    CurrentScene.DisplayTransform_AutoWWWL(newWW, newWL);

                }
            }


        }

        /// <summary>
        /// In series mode the values are also stored on the view model and IsChangeWWWL is set
        /// before they are applied to all series. Otherwise only the shift-selected cells change.
        /// </summary>
        public static void SetDicomWindow(this LayoutViewControlViewModel layoutViewModel, double ww, double wl)
        {
            if (layoutViewModel != null)
            {
                if (layoutViewModel.IsSeriesSelected)
                {
                    layoutViewModel.WindowLevel = wl;
                    layoutViewModel.WindowWidth = ww;
                    layoutViewModel.IsChangeWWWL = true;
                    layoutViewModel.ApplyWWAndWLForAllSeries(ww, wl);
                }
                else
                {
                    layoutViewModel.ApplyWWAndWLForShiftSelect(ww, wl);
                }
            }
        }

        private static void SetAllWWWL(LayoutViewControlViewModel layoutViewModel, double newWW, double newWL)
        {
            foreach (var item in layoutViewModel.ViewerSceneMgr.SceneCollection)
            {
                layoutViewModel.ApplyWWAndWLForAllSeries(newWW, newWL);
            }
        }

        /// <summary>
        /// Sets width and level on the scene. NaN or Double.MaxValue for the width means use the
        /// defaults of the first SceneImg. Without a SceneImg, the given values stay as set.
        /// </summary>
        private static void SetWWWL(Scene scene, double ww, double wl)
        {

            scene.WindowWidth = ww;
            scene.WindowLevel = wl;
            SceneImg sceneImg = scene.SceneObjList.OfType<SceneImg>().FirstOrDefault();
            if (sceneImg != null && Double.IsNaN(ww))
            {
                scene.WindowWidth = sceneImg.wwDefault;
                scene.WindowLevel = sceneImg.wlDefault;
            }
            if (sceneImg != null && ww == Double.MaxValue)
            {
                scene.WindowWidth = sceneImg.wwDefault;
                scene.WindowLevel = sceneImg.wlDefault;
            }
        }

        /// <summary>
        /// Sends ELB_RemoveAll either to the whole series or to the shift-selected cells.
        /// </summary>
        public static void RemoveAllROIs(this LayoutViewControlViewModel LayoutViewModel)
        {
            if (LayoutViewModel.IsSeriesSelected)
            {
                LayoutViewModel.UpdateClickEventForAllSeries(ClickEventState.ELB_RemoveAll);
            }
            else
            {
                LayoutViewModel.UpdateClickEventForShiftSelect(ClickEventState.ELB_RemoveAll);
            }
        }
    }
}
