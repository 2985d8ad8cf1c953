/*
 * Adds a polyline annotation where the user left-clicks an image, leaving the wheel, move and
 * release handlers empty. The click, mapped through the scene's GetHitPoint, seeds a
 * FusionScenePolyline that is attached to the canvas. If the last object in the scene's list is a
 * polyline still being drawn, the mouse is captured on its last corner handle so the following
 * input goes to that handle.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ViewerControlLayout.ROIModels;
using static ViewerControlLayout.Interactors.FusionInteractorMgr;

namespace ViewerControlLayout.Interactors
{
    /// <summary>
    /// Polyline交互器
    /// </summary>
    public class FusionPolylineInteractor : FusionInteractor
    {
        public override void WorkSpace_MouseWheel(object sender, MouseWheelEventArgs e)
        {
        }

        public override void WorkSpace_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
        }

        public override void WorkSpace_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Handled only when the click hits the canvas or image directly, not an annotation
            // shape lying on top of it.
            if (e.OriginalSource is Canvas || e.OriginalSource is Image)
            {
                Canvas canvas = sender as Canvas;
                FusionScene scene = null;
                // With a view model, the scene comes from its layout manager by canvas; otherwise
                // it comes from the sender's Tag, and if both give null nothing happens.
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
                    // GetHitPoint converts the canvas position into the point the polyline is
                    // created at.
                    var pt = scene.GetHitPoint(e.GetPosition(canvas));

                    scene.CreateSceneObj<FusionScenePolyline>(new Vector(pt.X, pt.Y))
                          .AttachTo(canvas);

                    // Reading the last list entry relies on the new polyline having been appended;
                    // a different type there gives null and skips the capture.
                    FusionScenePolyline polyline = scene.SceneObjList.Last()
                                                      as FusionScenePolyline;

                    if (polyline != null)
                    {
                        if (polyline.IsDrawing)
                        {
                            // Capturing the latest EllipseCorner routes later mouse input to that
                            // handle; without one the method simply ends.
                            var corner = polyline.Visuals
                                              .LastOrDefault(v => v.VisualElement is EllipseCorner);

                            if (corner != null)
                            {
                                (corner.VisualElement as EllipseCorner).CaptureMouse();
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
