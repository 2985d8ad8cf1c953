/*
 * Starts an angle measurement when the left button is pressed on a view; the wheel, move and
 * button-up handlers are left empty. The press finds the scene from the view model's layout
 * manager or, without a view model, from the sender's Tag. It converts the click to a scene hit
 * point, creates an angle there and attaches it to the canvas. If the new angle is still drawing,
 * mouse capture goes to its last corner handle, so the drag and release that follow reach that
 * handle instead of the workspace.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ViewerControlLayout.ROIModels;
using ViewerControlLayout.ViewModels;

namespace ViewerControlLayout.Interactors
{
    internal class FusionAngleInteractor: FusionInteractor
    {
        public override void WorkSpace_MouseWheel(object sender, MouseWheelEventArgs e)
        {
        }

        public override void WorkSpace_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
        }

        public override void WorkSpace_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.OriginalSource is Canvas || e.OriginalSource is Image)
            {
                var canvas = sender as Canvas;
                FusionScene scene = null;
                //观察者模式需要获取底层正在鼠标左键绘制的scene；点击视图的MouseLeftButton时，其interactor还未挂上Mouse事件，只能拿到scene用于锚点配准功能
                if (GetVM(sender) != null)
                {
                    scene = GetVM(sender).ViewerLayoutMgr.GetScene(canvas);
                }
                else
                {
                    var mapPanel = sender as FrameworkElement;
                    scene = mapPanel.Tag as FusionScene;
                }

                if (scene != null)
                {
                    var hitPoint = scene.GetHitPoint(e.GetPosition(canvas));
                    scene.CreateSceneObj<FusionSceneAngle>(new System.Windows.Vector(hitPoint.X, hitPoint.Y)).AttachTo(canvas);
                    // The angle is read back as the last scene object; if that entry is not an
                    // angle, the cast gives null and no handle is captured.
                    var angle = scene.SceneObjList.Last() as FusionSceneAngle;
                    if(angle != null && angle.IsDrawing)
                    {
                        var handle = angle.Visuals.LastOrDefault(v => v.VisualElement is EllipseCorner);
                        if (handle != null)
                        {
                            (handle.VisualElement as EllipseCorner).CaptureMouse();
                        }
                    }
                }
            }
        }

        public override void WorkSpace_MouseMove(object sender, MouseEventArgs e)
        {
        }
    }
}
