using System;
using System.Windows;

namespace ViewerControlLayout.ROIModels
{
    /// <summary>
    /// Angle measure: three clicked points, the second the vertex; the label gives the angle in
    /// degrees between the two arms. Drawn and edited as a polyline of three points.
    /// </summary>
    public class FusionSceneAngle : FusionScenePolyline
    {
        public FusionSceneAngle(Vector startPoint) : base(startPoint)
        {
        }

        protected override int MinPoints => 3;
        protected override int MaxPoints => 3;

        protected override string Measure(FusionSceneImg image)
        {
            var points = Points;
            if (points.Count < 3)
                return "";
            return "Angle: " + Math.Abs(Vector.AngleBetween(points[0] - points[1], points[2] - points[1])).ToString("0.00") + "°";
        }
    }
}
