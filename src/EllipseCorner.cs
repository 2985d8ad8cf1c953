/*
 * Draws a circle centred on (X1, Y1) with radius EllipseRadius as a WPF Shape, so Fill, Stroke and
 * the other Shape styling apply to it. The three dependency properties feed DefiningGeometry. Each
 * is registered with AffectsRender and AffectsMeasure, so changing any of them makes WPF measure
 * and render the shape again from a newly built geometry.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;

namespace ViewerControlLayout
{
    /// <summary>
    /// Round handle of a graphics object: a circle of EllipseRadius around (X1, Y1), placed on the canvas
    /// by its VisualEntity's translation.
    /// </summary>
    public class EllipseCorner : Shape
    {
        public static readonly DependencyProperty X1Property = DependencyProperty.Register(nameof(X1), typeof(double), typeof(EllipseCorner),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.AffectsMeasure));
        public static readonly DependencyProperty Y1Property = DependencyProperty.Register(nameof(Y1), typeof(double), typeof(EllipseCorner),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.AffectsMeasure));
        /// <summary>
        /// The default is 4.0, so a corner given only X1 and Y1 draws a circle 8 units across.
        /// </summary>
        public static readonly DependencyProperty EllipseRadiusProperty = DependencyProperty.Register(nameof(EllipseRadius), typeof(double), typeof(EllipseCorner),
            new FrameworkPropertyMetadata(4.0, FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.AffectsMeasure));

        public double X1
        {
            get { return (double)GetValue(X1Property); }
            set { SetValue(X1Property, value); }
        }
        public double Y1
        {
            get { return (double)GetValue(Y1Property); }
            set { SetValue(Y1Property, value); }
        }
        public double EllipseRadius
        {
            get { return (double)GetValue(EllipseRadiusProperty); }
            set { SetValue(EllipseRadiusProperty, value); }
        }

        protected override Geometry DefiningGeometry
        {
            // A new geometry is built on every read. With X1 = 10, Y1 = 20 and the default radius,
            // it spans 6 to 14 across and 16 to 24 down.
            get { return new EllipseGeometry(new Point(X1, Y1), EllipseRadius, EllipseRadius); }
        }
    }
}
