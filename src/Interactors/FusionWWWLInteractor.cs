/*
 * Sets the fusion window width and level by dragging with the left mouse button over a canvas or
 * image. A left press captures the mouse and records the start point. Each move turns the offset
 * since the previous move into a change of the values shown in the corner info view, then pushes
 * them to the fuser cells. A left release or a middle press ends the drag. Static helpers write
 * one width and level to all scenes, to the scenes of one series, or to a single scene.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ViewerControlLayout.Helpers;
using ViewerControlLayout.ROIModels;
using ViewerControlLayout.ViewModels;
using ViewerControlLayout.Views;

namespace ViewerControlLayout.Interactors
{
    public class FusionWWWLInteractor : FusionInteractor
    {
        /// <summary>
        /// Set by a qualifying left press and cleared by a left release or a middle press; mouse
        /// moves are ignored while it is false.
        /// </summary>
        bool hitDown = false;
        /// <summary>
        /// Last position handled, in the sender canvas's coordinates; each move measures its offset
        /// from here.
        /// </summary>
        Point hitPoint;
        public override void WorkSpace_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // With no event data, the drag state and capture are left untouched.
            if (e == null) return;

            hitDown = false;
            (e.Source as UIElement).ReleaseMouseCapture();

            (e.Source as FrameworkElement).Cursor = Cursors.Arrow;
        }
        public override void WorkSpace_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Only a press whose original source is the canvas or an image starts a drag; presses
            // on other elements leave hitDown false.
            if (e.OriginalSource is System.Windows.Controls.Canvas || e.OriginalSource is Image)
            {
                // Capturing the sender keeps move and release events arriving even when the
                // pointer leaves it during the drag.
                Mouse.Capture(sender as IInputElement);
                hitPoint = e.GetPosition(sender as System.Windows.Controls.Canvas);
                hitDown = true;
            }
        }
        public override void WorkSpace_MouseMove(object sender, MouseEventArgs e)
        {
            if (hitDown)
            {
                Cursor curCursor = FusionCursorSettings.CreateCursor(FusionInteractorMgr.InteractorType.IT_WWWL);
                (sender as FrameworkElement).Cursor = curCursor;


                Point ptMove = e.GetPosition(sender as System.Windows.Controls.Canvas);
                // Offset since the previous move, not since the press, because hitPoint advances
                // on every move.
                Vector delta = ptMove - hitPoint;

                double newWindowWidth = 0;
                double newWindowLevel = 0;
                // Dividing by 0.5 doubles every pixel of movement.
                double intensity = 0.5;

                FusionViewerControl viewerControl = VisualUtilities.FindLogicParent<FusionViewerControl>(sender as System.Windows.Controls.Canvas);

                if (viewerControl != null && viewerControl.ContainsCornerInfoView())
                {
                    FusionDicomInformationView cornerInfoView = viewerControl.GetDicomInfoView();
                    FusionDicomInformationViewModel cornerInfoViewModel = cornerInfoView.DataContext as FusionDicomInformationViewModel;

                    newWindowLevel = cornerInfoViewModel.TextWLValue;
                    newWindowWidth = cornerInfoViewModel.TextWWValue;

                    double deltaRate = 1;
                    if (GetVM(sender) is LayoutViewControlFusionViewModel)
                    {
                        deltaRate = (GetVM(sender) as LayoutViewControlFusionViewModel).GetDeltaRate();
                    }
                    // With deltaRate 1, dragging 10 pixels right adds 10 / 0.5 * 1 = 20 to the
                    // width.
                    newWindowWidth += delta.X / intensity * deltaRate;
                    // Keeps the width at least 1: a width of 15 dragged 10 pixels left gives 15 -
                    // 20 = -5, which becomes 1.
                    if(newWindowWidth <= 1)
                        newWindowWidth = 1;
                    // WPF Y grows downward, so dragging 5 pixels down lowers the level by 10 at
                    // deltaRate 1.
                    newWindowLevel -= delta.Y / intensity * deltaRate;

                    FusionLayoutViewControlViewModel fusionViewModel = GetVM(sender);
                    // New values reach the cells only when the view is not synchronized, no series
                    // is selected, the tab is neither 2D nor film, and the view model is a
                    // LayoutViewControlFusionViewModel.
                    if (fusionViewModel != null && !fusionViewModel.IsSynchronize && !fusionViewModel.IsSeriesSelected)
                    {
                        if (fusionViewModel.CDMType != DisplayTabType.DTT_2D && fusionViewModel.CDMType != DisplayTabType.DTT_FILM
                            && fusionViewModel is LayoutViewControlFusionViewModel)
                        {
                            LayoutViewControlFusionViewModel oFusionVM = fusionViewModel as LayoutViewControlFusionViewModel;
                            oFusionVM.UpdateFuserCellsByWWWL(newWindowLevel, newWindowWidth, false);
                        }
                    }
                }

                // Advances even when nothing was applied, so the next offset starts from here.
                hitPoint = ptMove;
            }
        }

        /// <summary>
        /// The mouse wheel has no effect with this tool.
        /// </summary>
        public override void WorkSpace_MouseWheel(object sender, MouseWheelEventArgs e)
        {
        }

        public override void WorkSpace_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // A middle press cancels the drag and releases capture; unlike a left release, it
            // leaves the cursor as it is.
            if (e.MiddleButton == MouseButtonState.Pressed)
            {
                hitDown = false;
                (e.Source as UIElement).ReleaseMouseCapture();
            }
        }

        /// <summary>
        /// 设置影集的窗宽窗位
        /// </summary>
        public static void SetDeltaWWWL(FusionLayoutViewControlViewModel layoutViewModel, double newWW, double newWL)
        {
            foreach (var itemScene in layoutViewModel.ViewerSceneMgr.SceneCollection)
            {
                itemScene.WindowWidth = newWW;
                itemScene.WindowLevel = newWL;
            }
        }

        /// <summary>
        /// 设置序列的窗宽窗位
        /// </summary>
        public static void SetDeltaWWWL(FusionLayoutViewControlViewModel layoutViewModel, double newWW, double newWL, string seriesInstanceUID)
        {
            // When no group's key matches the series UID, FirstOrDefault yields null and no scene
            // changes.
            var seriesGroup = layoutViewModel.ViewerSceneMgr.SceneGroupBySeriesUID.ToList().FirstOrDefault(x => x.Key == seriesInstanceUID);
            if (seriesGroup == null)
                return;
            var seriesScenes = seriesGroup.ToList();

            foreach (var seriesScene in seriesScenes)
            {
                seriesScene.WindowWidth = newWW;
                seriesScene.WindowLevel = newWL;
            }
        }

        /// <summary>
        /// 设置单个Scene的窗宽窗位
        /// </summary>
        public static void SetDeltaWWWL(double newWW, double newWL, FusionScene se)
        {
            se.WindowWidth = newWW;
            se.WindowLevel = newWL;
        }
    }
}
