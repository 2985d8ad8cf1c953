/*
 * Begins a rectangle annotation at a left click over an image, and the other handlers are empty. A
 * FusionSceneRectangle is created at the mapped point and attached to the canvas. The last scene
 * object is then checked, and while that rectangle is still drawing, its last corner handle
 * captures the mouse so further input goes to that handle.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ViewerControlLayout.ROIModels;
using static ViewerControlLayout.Interactors.FusionInteractorMgr;

namespace ViewerControlLayout.Interactors
{
    public class FusionRectangleInteractor : FusionInteractor
    {
        public override void WorkSpace_MouseWheel(object sender, MouseWheelEventArgs e)
        {
        }

        public override void WorkSpace_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {   // 无须处理
        }

        public override void WorkSpace_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Clicks on an existing shape are skipped because only a bare canvas or image as
            // OriginalSource passes this test.
            if (e.OriginalSource is Canvas || e.OriginalSource is Image)
            {
                Canvas canvas = sender as Canvas;

                FusionScene scene = null;
                // Scene lookup prefers the view model's layout manager and falls back to the
                // sender's Tag; a null scene ends the handler.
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
                    // The canvas position is converted with the scene's GetHitPoint before the
                    // rectangle is created there.
                    var pt = scene.GetHitPoint(e.GetPosition(canvas));

                    scene.CreateSceneObj<FusionSceneRectangle>(new Vector(pt.X, pt.Y))
                          .AttachTo(canvas);

                    // The newest list entry is taken as the rectangle just created; any other type
                    // gives null and no handle is captured.
                    var rect = scene.SceneObjList.Last() as FusionSceneRectangle;
                    if (rect != null)
                    {

                        if (rect.IsDrawing)
                        {
                            // Only the last EllipseCorner among the rectangle's visuals takes the
                            // capture; if there is none, input stays with the canvas.
                            var visual = rect.Visuals
                                                    .LastOrDefault
                                                    (v => v.VisualElement is EllipseCorner);

                            if (visual != null)
                            {
                                ((visual.VisualElement as EllipseCorner)).CaptureMouse();
                            }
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
