using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using LocalizationHelper;

namespace ViewerControlLayout.ROIModels
{
    /// <summary>
    /// Polyline measure: a line through the clicked points with a handle on each and a label with
    /// its length in mm. Visuals: the line, the label, then one handle per point. While IsDrawing
    /// the last handle follows the mouse (the tool gives it the capture); a release away from the
    /// last point fixes it and adds the next, a double or right click ends the drawing.
    /// FusionSceneAngle, FusionScenePolygon and FusionScenePoint are drawn and edited the same way.
    /// </summary>
    public class FusionScenePolyline : FusionSceneObj
    {
        public bool IsDrawing = true;
        private readonly Polyline line;
        private readonly MTextBlock label;
        private readonly ContextMenu menu = new ContextMenu();
        private Point dragPoint;
        private bool isDragging = false;

        public FusionScenePolyline(Vector startPoint) : this(startPoint, true)
        {
        }

        protected FusionScenePolyline(Vector startPoint, bool drawing)
        {
            Visuals.Add(Create<Polyline>(startPoint));
            line = Visuals.Last().VisualElement as Polyline;
            line.Stroke = SelectedGraphicColor;
            line.StrokeThickness = SelectedGraphicWidth;
            Visuals.Add(Create<MTextBlock>(startPoint + new Vector(10, 10)));
            label = Visuals.Last().VisualElement as MTextBlock;
            label.Foreground = SelectedGraphicColor;
            label.Margin = new Thickness(5, 5, 5, 0);
            label.FontFamily = new FontFamily("Segoe UI");

            MenuItem delete = new MenuItem { Header = TranslationManager.Instance.TranslationProvider.Translate("DeleteKey").ToString(), FontSize = 14f };
            delete.Click += (s, e) => RemoveBy();
            menu.Items.Add(delete);
            menu.Items.Add(CreateGraphicsPropertyMenuItem());
            foreach (FrameworkElement element in new FrameworkElement[] { line, label })
            {
                Hook(element);
                element.MouseEnter += (s, e) => { HighLight(true); Keyboard.Focus(element); };
                element.MouseLeave += (s, e) => { HighLight(false); HideCorners(e); Keyboard.ClearFocus(); };
                element.MouseLeftButtonDown += Body_MouseLeftButtonDown;
                element.MouseMove += Body_MouseMove;
                element.MouseLeftButtonUp += Body_MouseLeftButtonUp;
            }
            AddCorner(startPoint);
            if (drawing)
                AddCorner(startPoint);
            IsDrawing = drawing;
            // The label font follows the host, and the line is laid out again from the handles
            // (a clone gets its points here).
            BeforeAttachTo = host => { label.FontSize = FontSizeSetting.GetFontSizeToFit(host.Width, host.Height); UpdateLines(); };
        }

        /// <summary>
        /// The fewest and the most points the figure has; a polygon closes its line.
        /// </summary>
        protected virtual int MinPoints => 2;
        protected virtual int MaxPoints => int.MaxValue;
        protected virtual bool IsClosed => false;

        protected List<VisualEntity> Corners => Visuals.Where(v => v.VisualElement is EllipseCorner).ToList();
        protected List<Vector> Points => Corners.Select(c => c.TranslationPoint).ToList();

        /// <summary>
        /// The label text; the polyline's length in mm.
        /// </summary>
        protected virtual string Measure(FusionSceneImg image)
        {
            var points = Points;
            double length = 0;
            for (int i = 1; i < points.Count; i++)
                length += (points[i] - points[i - 1]).Length;
            return "Length: " + (length * MmPerUnit(image)).ToString("0.00") + "mm";
        }

        /// <summary>
        /// Millimetres per scene unit: times the scale, over the displayed-to-source ratio, gives
        /// source pixels (as the circle's perimeter), times the pixel spacing.
        /// </summary>
        protected double MmPerUnit(FusionSceneImg image)
        {
            return Parent.Scale / (image.GetUserControl().Width / image.GetOriginalImageDto().Width) * image.GetPixelSpacingRow();
        }

        protected void UpdateLabel()
        {
            var image = Parent?.GetSceneImage();
            if (image != null && Corners.Count > 0)
                label.Text = Measure(image);
        }

        private void Hook(FrameworkElement element)
        {
            element.ContextMenu = menu;
            element.Focusable = true;
            element.KeyDown += (s, e) => { if (e.Key == Key.Delete) RemoveBy(); };
        }

        private void AddCorner(Vector point)
        {
            Visuals.Add(Create<EllipseCorner>(point));
            var corner = Visuals.Last().VisualElement as EllipseCorner;
            corner.Fill = Brushes.PaleGreen;
            corner.Stroke = SelectedGraphicColor;
            corner.StrokeThickness = 1;
            corner.Cursor = Cursors.Cross;
            Hook(corner);
            corner.MouseLeftButtonDown += Corner_MouseLeftButtonDown;
            corner.MouseMove += Corner_MouseMove;
            corner.MouseLeftButtonUp += Corner_MouseLeftButtonUp;
            corner.MouseRightButtonUp += (s, e) => { if (IsDrawing) { EndDrawing(); e.Handled = true; } };
            corner.MouseLeave += (s, e) => HideCorners(e);
            if (line.Parent is Canvas canvas)
            {
                canvas.Children.Add(corner);
                UpdatePosition(Visuals.Last());
            }
        }

        /// <summary>
        /// The line's points are the handles' canvas positions relative to the line's own.
        /// </summary>
        protected void UpdateLines()
        {
            var origin = GetAbsPosition(Visuals[0]);
            var points = new PointCollection(Corners.Select(c => (Point)(GetAbsPosition(c) - origin)));
            if (IsClosed && points.Count > 2)
                points.Add(points[0]);
            line.Points = points;
        }

        private void HighLight(bool on)
        {
            line.Stroke = label.Foreground = on ? RelateGraphicColor : SelectedGraphicColor;
            line.StrokeThickness = SelectedGraphicWidth + (on ? 2 : 0);
            if (on)
                HideOrShowEllipseCorner(false);
        }

        /// <summary>
        /// Handles show while the pointer is on the figure or on a handle (within its radius and
        /// half stroke of its centre); a point's handle is its mark and stays.
        /// </summary>
        private void HideCorners(MouseEventArgs e)
        {
            var pointer = (Vector)e.GetPosition(line.Parent as IInputElement);
            if (!isDragging && !IsDrawing && Corners.Count > 1
                && Corners.All(c => (GetAbsPosition(c) - pointer).Length > (c.VisualElement as EllipseCorner).EllipseRadius + (c.VisualElement as EllipseCorner).StrokeThickness / 2))
                HideOrShowEllipseCorner(true);
        }

        /// <summary>
        /// Drops the handle that follows the mouse; with too few points left the figure goes.
        /// </summary>
        private void EndDrawing()
        {
            var follower = Visuals.Last();
            (follower.VisualElement as UIElement).ReleaseMouseCapture();
            ((follower.VisualElement as FrameworkElement).Parent as Canvas)?.Children.Remove(follower.VisualElement as UIElement);
            Visuals.Remove(follower);
            IsDrawing = false;
            if (Corners.Count < MinPoints)
            {
                RemoveBy();
                return;
            }
            UpdateLines();
            UpdateLabel();
            HideOrShowEllipseCorner(true);
        }

        private void Corner_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            if (IsDrawing)
            {
                if (e.ClickCount > 1)
                    EndDrawing();
                return;
            }
            isDragging = (sender as UIElement).CaptureMouse();
        }

        private void Corner_MouseMove(object sender, MouseEventArgs e)
        {
            // While drawing only the last handle follows the mouse.
            if (IsDrawing ? sender != Visuals.Last().VisualElement : !isDragging)
                return;
            var corner = Visuals.First(v => v.VisualElement == sender);
            corner.TranslationPoint = (Vector)Parent.GetHitPoint(e.GetPosition(line.Parent as IInputElement));
            UpdatePosition(corner);
            UpdateLines();
            UpdateLabel();
            e.Handled = true;
        }

        private void Corner_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            if (!IsDrawing)
            {
                isDragging = false;
                (sender as UIElement).ReleaseMouseCapture();
                return;
            }
            var corners = Corners;
            // A release on the last fixed point (the press that began the figure) fixes nothing.
            if ((GetAbsPosition(corners[corners.Count - 1]) - GetAbsPosition(corners[corners.Count - 2])).Length <= 5)
                return;
            if (corners.Count >= MaxPoints)
            {
                (sender as UIElement).ReleaseMouseCapture();
                IsDrawing = false;
                HideOrShowEllipseCorner(true);
            }
            else
            {
                AddCorner(corners.Last().TranslationPoint);
                (Visuals.Last().VisualElement as UIElement).CaptureMouse();
            }
        }

        /// <summary>
        /// Dragging the line moves the whole figure, dragging the label moves the label.
        /// </summary>
        private void Body_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            if (IsDrawing || e.ClickCount > 1)
                return;
            dragPoint = e.GetPosition(line.Parent as IInputElement);
            isDragging = (sender as UIElement).CaptureMouse();
        }

        private void Body_MouseMove(object sender, MouseEventArgs e)
        {
            if (!isDragging)
                return;
            var point = e.GetPosition(line.Parent as IInputElement);
            var delta = Parent.GetHitPoint(point) - Parent.GetHitPoint(dragPoint);
            dragPoint = point;
            IsMTextBlockMoved |= sender == label;
            foreach (var visual in Visuals.Where(v => sender != label || v.VisualElement == label))
            {
                visual.TranslationPoint += delta;
                UpdatePosition(visual);
            }
            if (sender != label)
                UpdateLabel();
            e.Handled = true;
        }

        private void Body_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            isDragging = false;
            (sender as UIElement).ReleaseMouseCapture();
            e.Handled = true;
        }

        #region view operations
        public override void ScaleBy(double oldScale)
        {
            base.ScaleBy(oldScale);
            UpdateLines();
        }

        public override void RotateBy(bool isRotation)
        {
            foreach (var visual in Visuals)
            {
                GetRotateEllipseCorner(visual);
                UpdatePosition(visual);
            }
            UpdateLines();
            UpdateLabel();
        }

        public override void LayoutChanged(double scale, Size OldViewPort, Size NewViewPort)
        {
            base.LayoutChanged(scale, OldViewPort, NewViewPort);
            UpdateLines();
        }
        #endregion view operations

        protected virtual FusionScenePolyline CreateClone()
        {
            return (FusionScenePolyline)System.Activator.CreateInstance(GetType(), Corners[0].TranslationPoint);
        }

        /// <summary>
        /// A finished copy with the same points, label and graphics property.
        /// </summary>
        public override object Clone()
        {
            var clone = CreateClone();
            foreach (var corner in clone.Corners.Skip(1))
                clone.Visuals.Remove(corner);
            foreach (var corner in Corners.Skip(1))
                clone.AddCorner(corner.TranslationPoint);
            clone.Visuals[0].TranslationPoint = Visuals[0].TranslationPoint;
            clone.Visuals[1].TranslationPoint = Visuals[1].TranslationPoint;
            clone.label.Text = label.Text;
            clone.IsDrawing = false;
            clone.IsMTextBlockMoved = IsMTextBlockMoved;
            clone.SelectedGraphicColor = SelectedGraphicColor;
            clone.SelectedGraphicWidth = SelectedGraphicWidth;
            clone.HighLight(false);
            clone.HideOrShowEllipseCorner(clone.Corners.Count > 1);
            return clone;
        }

        public override double X => Points.Min(p => p.X);
        public override double Y => Points.Min(p => p.Y);
        public override double Width => Points.Max(p => p.X) - X;
        public override double Height => Points.Max(p => p.Y) - Y;
        public override int LayerNumber => 1;
    }
}
