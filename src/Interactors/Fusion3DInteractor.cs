using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Media3D;
using FusionSubstrate.Fuser.RenderActions;
using MelveVanRenderer;
using ViewerControlLayout.Helpers;
using ViewerControlLayout.ROIModels;
using ViewerControlLayout.ViewModels;

namespace ViewerControlLayout.Interactors
{
    /// <summary>
    /// Rotates the volume cell by a left drag: six pixels turn one degree, vertical drag about X,
    /// horizontal about Y. As in the 3D viewer, the renderer gets the X turn with the opposite
    /// sign to the WPF model's; the renderer's step is added to RenderRotateProduct and the cell
    /// renders again.
    /// </summary>
    public class Fusion3DInteractor : FusionInteractor
    {
        /// <summary>
        /// The transform group of the volume cell's models, set by the view model when the volume
        /// type or the layout changes; made and put on the models on the first drag otherwise.
        /// </summary>
        public Transform3DGroup transformGroup;

        private Point hitPoint;
        private bool hitDown = false;

        public override void WorkSpace_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is Canvas)
            {
                Mouse.Capture(sender as IInputElement);
                hitPoint = e.GetPosition(sender as IInputElement);
                hitDown = true;
            }
        }

        public override void WorkSpace_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (e == null) return;
            hitDown = false;
            (sender as UIElement)?.ReleaseMouseCapture();
            (sender as FrameworkElement).Cursor = Cursors.Arrow;
        }

        public override void WorkSpace_MouseMove(object sender, MouseEventArgs e)
        {
            var viewModel = GetVM(sender) as LayoutViewControlFusionViewModel;
            var cell = viewModel?.ViewerLayoutMgr.DisplayedCells.FirstOrDefault(c => c.Host == sender);
            if (!hitDown || cell == null || cell.PlanTypeIns != DicomPlanes.PLANE_VOL || cell.ActiveScene == null) return;

            (sender as FrameworkElement).Cursor = FusionCursorSettings.CreateCursor(FusionInteractorMgr.InteractorType.IT_3D);
            Point p = e.GetPosition(sender as IInputElement);
            Vector delta = p - hitPoint;
            hitPoint = p;

            var step = Turn(delta.Y / 6, delta.X / 6);
            var m = Turn(-delta.Y / 6, delta.X / 6).Value;
            viewModel.Image3D?.Rotate((float)m.M11, (float)m.M12, (float)m.M13, 0, (float)m.M21, (float)m.M22, (float)m.M23, 0, (float)m.M31, (float)m.M32, (float)m.M33, 0, 0, 0, 0, 1);
            viewModel.Image3D?.Render(cell);

            if (transformGroup == null)
            {
                transformGroup = new Transform3DGroup();
                var models = ((cell.GetViewer().GetViewPort3D().Children.First() as ModelVisual3D).Content as Model3DGroup).Children;
                foreach (var model in models)
                {
                    model.Transform = transformGroup;
                }
            }
            transformGroup.Children.Add(step);
            var rotation = new Matrix3F32((float)m.M11, (float)m.M12, (float)m.M13, (float)m.M21, (float)m.M22, (float)m.M23, (float)m.M31, (float)m.M32, (float)m.M33);
            viewModel.RenderRotateProduct = MatrixOperation.Multiply(rotation, viewModel.RenderRotateProduct);
        }

        /// <summary>
        /// A turn of xAngle degrees about X, then yAngle degrees about Y.
        /// </summary>
        private static Transform3DGroup Turn(double xAngle, double yAngle)
        {
            var turn = new Transform3DGroup();
            turn.Children.Add(new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(1, 0, 0), xAngle)));
            turn.Children.Add(new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0, 1, 0), yAngle)));
            return turn;
        }

        public override void WorkSpace_MouseWheel(object sender, MouseWheelEventArgs e)
        {
        }
    }
}
