/*
 * Creates a point annotation on a left click, and the other mouse handlers do nothing. The click
 * is mapped through the scene's GetHitPoint, and the new FusionScenePoint, which is also given the
 * scene, is attached to the clicked canvas.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ViewerControlLayout.ROIModels;
using static ViewerControlLayout.Interactors.FusionInteractorMgr;

namespace ViewerControlLayout.Interactors
{
    /// <summary>
    /// 标点交互器
    /// </summary>
    public class FusionPointInteractor : FusionInteractor
    {
        public override void WorkSpace_MouseWheel(object sender, MouseWheelEventArgs e)
        {
        }

        public override void WorkSpace_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {   // 无须处理
        }

        public override void WorkSpace_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // OriginalSource must be the bare canvas or image, so a click on an existing
            // annotation shape does not add another point.
            if (e.OriginalSource is Canvas || e.OriginalSource is Image)
            {
                Canvas canvas = sender as Canvas;
                FusionScene scene = null;
                // The scene comes from the view model's layout manager when a view model is found,
                // otherwise from the sender's Tag; if neither yields one, nothing is created.
                if (GetVM(sender) != null)
                {
                    scene = GetVM(sender).ViewerLayoutMgr.GetScene(canvas);
                }
                else
                {
                    scene = (sender as FrameworkElement).Tag as FusionScene;
                }

                if (scene != null)
                {
                    var pt = scene.GetHitPoint(e.GetPosition(canvas));

                    scene.CreateSceneObj<FusionScenePoint>(new Vector(pt.X, pt.Y), scene)
                          .AttachTo(canvas);
                }
            }
        }

        public override void WorkSpace_MouseMove(object sender, MouseEventArgs e)
        {
        }
    }
}
