using System.Windows;

namespace ViewerControlLayout.ROIModels
{
    /// <summary>
    /// Point mark: one handle and a label with the pixel value under it, SUV for PT and HU
    /// otherwise ("*" off the image). Dragging the handle moves the point and reads it again.
    /// </summary>
    public class FusionScenePoint : FusionScenePolyline
    {
        /// <summary>
        /// The scene is given because CreateSceneObj sets Parent only after construction, and the
        /// value is read at once.
        /// </summary>
        public FusionScenePoint(Vector point, FusionScene scene) : base(point, false)
        {
            Parent = scene;
            UpdateLabel();
        }

        protected override int MinPoints => 1;
        protected override int MaxPoints => 1;

        protected override string Measure(FusionSceneImg image)
        {
            // Read as the ROI statistics read the cell's pixels (through the ROI offset and scale).
            var position = GetAbsPosition(Points[0]);
            var point = new Point(position.X, position.Y);
            if (image.IsPTModality())
                return "SUV: " + (image.TryGetSUValue(point, out double suv) ? suv.ToString("0.00") : "*");
            return "HU: " + (image.TryGetHuValueEx(point, out int hu) ? hu.ToString() : "*");
        }

        protected override FusionScenePolyline CreateClone()
        {
            return new FusionScenePoint(Points[0], Parent);
        }
    }
}
