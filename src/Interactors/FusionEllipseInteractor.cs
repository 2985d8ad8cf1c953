using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ViewerControlLayout.ROIModels;

namespace ViewerControlLayout.Interactors
{
    /// <summary>
    /// Mouse tool that places an ellipse ROI as the circle tool places a circle; only the
    /// left-button press does anything.
    /// </summary>
    public class FusionEllipseInteractor : FusionInteractor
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
                FusionScene scene = GetVM(sender) != null ? GetVM(sender).ViewerLayoutMgr.GetScene(canvas) : (sender as FrameworkElement).Tag as FusionScene;
                if (scene != null)
                {
                    var hitPoint = scene.GetHitPoint(e.GetPosition(canvas));
                    var ellipse = scene.CreateSceneObj<FusionSceneEllipse>(new Vector(hitPoint.X, hitPoint.Y));
                    ellipse.AttachTo(canvas);
                    // The last corner handle takes the capture, so the same drag sizes the ellipse.
                    var handle = ellipse.IsDrawing ? ellipse.Visuals.LastOrDefault(v => v.VisualElement is EllipseCorner) : null;
                    (handle?.VisualElement as EllipseCorner)?.CaptureMouse();
                }
            }
        }

        public override void WorkSpace_MouseMove(object sender, MouseEventArgs e)
        {
        }
    }
}
