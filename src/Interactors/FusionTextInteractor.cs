/*
 * Creates a text annotation on a left click over an image, and the other handlers do nothing. The
 * click is converted to a scene point with GetHitPoint and is also measured relative to the
 * application's main window. Both positions are passed to the new FusionSceneText.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ViewerControlLayout.ROIModels;
using static ViewerControlLayout.Interactors.FusionInteractorMgr;

namespace ViewerControlLayout.Interactors
{
    internal class FusionTextInteractor : FusionInteractor
    {
        public override void WorkSpace_MouseWheel(object sender, MouseWheelEventArgs e)
        {
        }

        public override void WorkSpace_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {   // do nothing
        }

        public override void WorkSpace_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Clicks on existing shapes are ignored, because only a bare canvas or image as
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
                    var point = scene.GetHitPoint(e.GetPosition(canvas));
                    // Window-relative coordinates, kept separate from the scene point, are passed
                    // as the second vector.
                    var mainPoint = e.GetPosition(Application.Current.MainWindow);

                    var textObject = scene.CreateSceneObj<FusionSceneText>(new Vector(point.X, point.Y), new Vector(mainPoint.X, mainPoint.Y));
                    // A text left empty is not put on the canvas and leaves the scene.
                    if (textObject.IsValid)
                        textObject.AttachTo(canvas);
                    else
                        scene.SceneObjList.Remove(textObject);
                }
            }
        }

        public override void WorkSpace_MouseMove(object sender, MouseEventArgs e)
        {
        }
    }
}
