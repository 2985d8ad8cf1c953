/*
 * Starts a polygon annotation on a left click over an image, and the other handlers do nothing.
 * After a FusionScenePolygon is created at the mapped point and attached to the canvas, the
 * handler takes the last object in the scene's list. While that polygon is still drawing, the
 * mouse is captured on its last corner handle so further mouse input goes to that handle.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ViewerControlLayout.ROIModels;
using static ViewerControlLayout.Interactors.FusionInteractorMgr;

namespace ViewerControlLayout.Interactors
{
    internal class FusionPolygonInteractor : FusionInteractor
    {
        public override void WorkSpace_MouseWheel(object sender, MouseWheelEventArgs e)
        {
        }

        public override void WorkSpace_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {   // do nothing
        }

        public override void WorkSpace_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Only clicks that land directly on the canvas or image are handled; clicks on shapes
            // already drawn are left to those shapes.
            if (e.OriginalSource is Canvas || e.OriginalSource is Image)
            {
                Canvas canvas = sender as Canvas;
                FusionScene scene = null;
                // The scene is looked up through the view model's layout manager, falling back to
                // the sender's Tag when no view model is found.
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

                    scene.CreateSceneObj<FusionScenePolygon>(new Vector(pt.X, pt.Y))
                          .AttachTo(canvas);

                    // The last entry of SceneObjList is treated as the object just created; the
                    // cast yields null when it is another kind of object, and then nothing is
                    // captured.
                    FusionScenePolygon poly = scene.SceneObjList.Last() as FusionScenePolygon;

                    if (poly != null)
                    {
                        if (poly.IsDrawing)
                        {
                            // The most recent EllipseCorner visual is taken as the active handle;
                            // if the polygon has none, no capture is taken.
                            var corner = poly.Visuals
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
