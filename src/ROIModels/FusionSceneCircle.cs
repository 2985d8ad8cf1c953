using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using ClipperLib;
using System.Text.RegularExpressions;
using Melvevan.WS.Service;
using Melvevan.WS.Model;
using LocalizationHelper;
namespace ViewerControlLayout.ROIModels
{
    /// <summary>
    /// The constructor adds the ellipse, the label, the first handle and the second handle to
    /// Visuals in that order. Visuals.First() is read as the ellipse throughout, and Clone copies
    /// by index, so that order must be kept if visuals are added or reordered.
    /// </summary>
    public class FusionSceneCircle : FusionSceneObj
    {
        /// <summary>
        /// Scene point where drawing began; the ellipse and both handles are created there, and the
        /// label is offset from it.
        /// </summary>
        public Vector StartPoint;
        /// <summary>
        /// The ellipse created first in the constructor; its Width and Height are kept in screen
        /// units, that is, diameter times Parent.Scale.
        /// </summary>
        private Ellipse circle;
        /// <summary>
        /// Single-path clip polygon that CreateClip rebuilds on every statistics pass; it holds the
        /// image rectangle in scene units.
        /// </summary>
        private List<List<IntPoint>> clip = new List<List<IntPoint>>(1);
        /// <summary>
        /// Set by a single press on the label and cleared on release, on leaving the label or on a
        /// double-click; TextBlock_MouseMove only drags the label while it is set.
        /// </summary>
        private bool IsTextBlockMouseDown = false;
        /// <summary>
        /// Last label drag position in the label's parent coordinates, in screen units, not yet
        /// divided by the zoom.
        /// </summary>
        private Vector hitPoint1;
        /// <summary>
        /// Last handle drag position as returned by Parent.GetHitPoint; it starts at the
        /// construction point, so the first drawing drag measures its change from there.
        /// </summary>
        private Point hitPoint;
        /// <summary>
        /// Last ellipse drag position in raw canvas coordinates; it goes through Parent.GetHitPoint
        /// only when a move is computed.
        /// </summary>
        private Point CircleMoveHitPoint;
        /// <summary>
        /// Set by a single press on a handle; once IsDrawing has been cleared, the resize branch in
        /// Elli_MouseMove needs it.
        /// </summary>
        private bool Isdown = false;
        /// <summary>
        /// True until the first handle drag; while it is set, a move with the left button pressed
        /// over a handle resizes even without a press on that handle.
        /// </summary>
        public bool IsDrawing = true;
        /// <summary>
        /// Top-left of the circle's bounding square in scene units, set at construction and on
        /// every handle resize; the X and Y properties return these fields.
        /// </summary>
        private double x;
        private double y;
        /// <summary>
        /// CalculateStatisticInformation resets these figures at the start of each pass; Max and
        /// Min go back to -1000000 and 1000000 and are then overwritten by the sampling methods.
        /// </summary>
        private double PerimOfPixelInCircle = 0;
        private double AreaOfPixelInCircle = 0;
        private double MeanValueOfPixelInCircle = 0;
        private double SDOfPixelInCircle = 0;
        private int MaxValueOfPixelInCircle = -1000000;
        private int MinValueOfPixelInCircle = 1000000;
        /// <summary>
        /// Set by a single press on the ellipse and cleared on release, on leave, on a double-click
        /// or by any handle resize; Circle_MouseMove only moves the shape while it is set.
        /// </summary>
        private bool isMove = false;

        /// <summary>
        /// Removes every visual from the ellipse's parent canvas, then empties Visuals and takes
        /// the shape off the scene list; handlers that test Visuals.Count then treat the shape as
        /// gone. Any exception is swallowed, so if the ellipse has no canvas parent, the shape
        /// stays in the list with its visuals intact.
        /// </summary>
        void Item1_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Canvas can = this.circle.Parent as Canvas;
                foreach (VisualEntity item in this.Visuals)
                {
                    can.Children.Remove(item.VisualElement as UIElement);
                }
                this.Visuals.Clear();
                this.Parent.SceneObjList.Remove(this);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds the visuals in their fixed order and wires the pointer and key handlers. The
        /// whole body runs inside one try, so a failure part way through leaves a partly built
        /// shape and raises no error.
        /// </summary>
        public FusionSceneCircle(Vector startPoint)
            : base()
        {
            this.StartPoint = startPoint;
            try
            {
                // The ellipse must be added first: Visuals.Last() picks it up here, and later code
                // reads it through Visuals.First().
                this.Visuals.Add(FusionSceneObj.Create<Ellipse>(startPoint, true));
                this.circle = this.Visuals.Last().VisualElement as Ellipse;
                // One context menu is shared by the ellipse and the label; it holds the translated
                // delete item and the graphics property item.
                this.circle.ContextMenu = new ContextMenu();
                MenuItem item1 = new MenuItem();
                item1.Header = TranslationManager.Instance.TranslationProvider.Translate("DeleteKey").ToString();
                item1.FontSize = 14f;
                item1.Click += Item1_Click;
                this.circle.ContextMenu.Items.Add(item1);
                MenuItem item2 = this.CreateGraphicsPropertyMenuItem();
                this.circle.ContextMenu.Items.Add(item2);
                //文字初始化
                Vector textVector = new Vector(10, 100);
                // The label starts at the start point offset by (-10, -100).
                this.Visuals.Add(FusionSceneObj.Create<MTextBlock>(startPoint - textVector, false));
                MTextBlock tbx = (MTextBlock)this.Visuals.Last().VisualElement;
                tbx.Foreground = this.SelectedGraphicColor;
                tbx.Margin = new Thickness(5, 5, 5, 0);
                tbx.FontFamily = new FontFamily("Segoe UI");
                tbx.MouseLeftButtonDown += new MouseButtonEventHandler(TextBlock_MouseLeftButtonDown);
                tbx.MouseLeftButtonUp += new MouseButtonEventHandler(TextBlock_MouseLeftButtonUp);
                tbx.MouseMove += new MouseEventHandler(TextBlock_MouseMove);
                tbx.MouseEnter += new MouseEventHandler(TextBlock_MouseEnter);
                tbx.MouseLeave += new MouseEventHandler(TextBlock_MouseLeave);
                tbx.ContextMenu = circle.ContextMenu;
                // Seeds the handle drag reference with the start point, so the first drawing move
                // measures from where drawing began.
                hitPoint = new System.Windows.Point(startPoint.X, startPoint.Y);
                // The ellipse has zero size until a handle drag gives it a diameter; if the
                // pointer leaves a handle while the size is still zero, ClearZeroCircle removes
                // the shape.
                this.circle.Width = 0;
                this.circle.Height = 0;
                this.circle.StrokeThickness = SelectedGraphicWidth;
                this.circle.Stroke = this.SelectedGraphicColor;
                // Two handles, both starting at the start point; they become the two ends of the
                // circle's diameter once one of them is dragged.
                for (int i = 0; i < 2; i++)
                {
                    this.Visuals.Add(Create<EllipseCorner>(startPoint, false));
                    EllipseCorner corner = this.Visuals.Last().VisualElement as EllipseCorner;
                    corner.X1 = 0;
                    corner.Y1 = 0;
                    corner.Stroke = this.SelectedGraphicColor;
                    corner.Fill = Brushes.PaleGreen;
                    corner.MouseEnter += new MouseEventHandler(Elli_MouseEnter);
                    corner.MouseLeave += new MouseEventHandler(Elli_MouseLeave);
                    corner.MouseLeftButtonDown += new MouseButtonEventHandler(Elli_MouseLeftButtonDown);
                    corner.MouseMove += new MouseEventHandler(Elli_MouseMove);
                    corner.MouseLeftButtonUp += new MouseButtonEventHandler(Elli_MouseLeftButtonUp);
                }
                this.x = startPoint.X;
                this.y = startPoint.Y;

                // CalculateCircleSize is registered as BeforeAttachTo; it sizes the ellipse from
                // the handles and fits the label font to the host canvas.
                BeforeAttachTo = this.CalculateCircleSize;
                circle.MouseMove += new MouseEventHandler(Circle_MouseMove);
                circle.MouseEnter += new MouseEventHandler(Circle_MouseEnter);
                circle.MouseLeave += new MouseEventHandler(Circle_MouseLeave);
                circle.MouseLeftButtonDown += new MouseButtonEventHandler(Circle_MouseLeftButtonDown);
                circle.MouseLeftButtonUp += new MouseButtonEventHandler(Circle_MouseLeftButtonUp);
                circle.GotMouseCapture += new MouseEventHandler(Circle_GotMouseCapture);
                // The Delete key on the focused ellipse or label runs the same removal as the menu
                // item; the mouse-enter handlers give these elements focus.
                KeyEventHandler KeyDownHandler = (object o, KeyEventArgs e) => 
                {
                    if (e.Key == Key.Delete) Item1_Click(o, e);
                };
                //让圆和文字获得焦点   DCS-769
                this.circle.Focusable = true;
                tbx.Focusable = true;
                this.circle.KeyDown += KeyDownHandler;
                tbx.KeyDown += KeyDownHandler;
            }
            catch
            {
            }
        }


        /// <summary>
        /// Restores the normal colour and stroke on the label and the ellipse, ends any label drag
        /// and clears keyboard focus so Delete no longer reaches this shape. After deletion the
        /// Visuals.Count check skips the ellipse.
        /// </summary>
        private void TextBlock_MouseLeave(object sender, MouseEventArgs e)
        {
            try
            {
                IsTextBlockMouseDown = false;
                var source = e.Source as MTextBlock;
                source.Foreground = this.SelectedGraphicColor;
                if (this.Visuals.Count != 0)
                {
                    (this.Visuals.Where(ele => ele.VisualElement is Ellipse).First().VisualElement as Ellipse).Stroke = this.SelectedGraphicColor;
                    (this.Visuals.Where(ele => ele.VisualElement is Ellipse).First().VisualElement as Ellipse).StrokeThickness = SelectedGraphicWidth;
                }
                //失去焦点  DCS-928
                Keyboard.ClearFocus();
                e.Handled = true;
            }
            catch
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Highlights the label and the ellipse, widening the ellipse stroke by 2, and gives the
        /// label keyboard focus so Delete removes the shape. With Visuals empty, First() throws,
        /// and the catch still marks the event handled.
        /// </summary>
        private void TextBlock_MouseEnter(object sender, MouseEventArgs e)
        {
            try
            {
                var source = e.Source as MTextBlock;
                source.Foreground = this.RelateGraphicColor;
                (this.Visuals.Where(ele => ele.VisualElement is Ellipse).First().VisualElement as Ellipse).Stroke = RelateGraphicColor;
                (this.Visuals.Where(ele => ele.VisualElement is Ellipse).First().VisualElement as Ellipse).StrokeThickness = 2 + this.SelectedGraphicWidth;
                //获得焦点  DCS-928
                Keyboard.Focus(source);
                e.Handled = true;
            }
            catch
            {
                e.Handled = true;
            }
        }
        /// <summary>
        /// When the ellipse takes mouse capture, the handles are switched with
        /// HideOrShowEllipseCorner(false), the same call made on enter and press, and the cursor
        /// becomes a hand.
        /// </summary>
        private void Circle_GotMouseCapture(object sender, MouseEventArgs e)
        {
            try
            {
                this.HideOrShowEllipseCorner(false);
                circle.Cursor = Cursors.Hand;
                e.Handled = true;
            }
            catch
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Drags the label alone; the other visuals and the statistics stay as they are.
        /// </summary>
        private void TextBlock_MouseMove(object sender, MouseEventArgs e)
        {
            try
            {
                if (IsTextBlockMouseDown && Visuals.Count > 0)
                {
                    // Records on the shared IsMTextBlockMoved flag that the label has been dragged
                    // by hand.
                    if (!this.IsMTextBlockMoved) this.IsMTextBlockMoved = true;
                    Vector hitPoint = new Vector(e.GetPosition((sender as MTextBlock).Parent as IInputElement).X,
                    e.GetPosition((sender as MTextBlock).Parent as IInputElement).Y);
                    // Moves the label by the change since the last event, in scene units at the
                    // current zoom. The reference point then advances so moves do not accumulate.
                    Vector vec = (hitPoint - hitPoint1) / this.Parent.Scale;
                    // Example: a 20-unit pointer move at Scale 2 adds 10 to the label's
                    // translation.
                    this.Visuals.Where(en => en.VisualElement is MTextBlock).First().TranslationPoint += vec;
                    UpdatePosition(this.Visuals.Where(en => en.VisualElement is MTextBlock).First());
                    hitPoint1 = hitPoint;
                }
                e.Handled = true;
            }
            catch
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Ends the label drag; releasing capture returns later pointer events to normal hit
        /// testing.
        /// </summary>
        private void TextBlock_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                (e.Source as MTextBlock).ReleaseMouseCapture();
                IsTextBlockMouseDown = false;
                e.Handled = true;
            }
            catch
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Starts a label drag. A double-click clears the flag again, but the label is still
        /// captured and the reference point is still recorded.
        /// </summary>
        private void TextBlock_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                IsTextBlockMouseDown = true;
                if (e.ClickCount > 1) IsTextBlockMouseDown = false;
                Mouse.Capture(sender as MTextBlock);
                Point hitPointS = e.GetPosition((sender as MTextBlock).Parent as IInputElement);
                hitPoint1 = new Vector(hitPointS.X, hitPointS.Y);
                e.Handled = true;
            }
            catch
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Runs with the host canvas before attachment. The diameter is the distance between the
        /// two handles' absolute positions: handles at (10,10) and (40,50) give offsets 30 and 40
        /// and a diameter of 50. Coincident handles leave the ellipse size unchanged. The label
        /// font is then fitted to the host's Width and Height whether or not the ellipse was
        /// resized, and any exception is swallowed.
        /// </summary>
        private void CalculateCircleSize(Canvas host)
        {
            try
            {
                if (!IsEllipsesSuperPosition(this.Visuals.Where(en => en.VisualElement is EllipseCorner).ToList()))
                {
                    VisualEntity ellipse = this.Visuals.Where(en => en.VisualElement is Ellipse).First();
                    VisualEntity SourceE = this.Visuals.Where(en => en.VisualElement is EllipseCorner).First();
                    VisualEntity diagonalEllipse = this.Visuals.Where(en => en.VisualElement is EllipseCorner).Last();
                    // Max minus Min is already non-negative, so this is the absolute X difference
                    // between the two handles.
                    double offsetX = Math.Abs(Math.Max(this.GetAbsPosition(SourceE).X, this.GetAbsPosition(diagonalEllipse).X) - Math.Min(this.GetAbsPosition(SourceE).X, this.GetAbsPosition(diagonalEllipse).X));
                    double offsetY = Math.Abs(Math.Max(this.GetAbsPosition(SourceE).Y, this.GetAbsPosition(diagonalEllipse).Y) - Math.Min(this.GetAbsPosition(SourceE).Y, this.GetAbsPosition(diagonalEllipse).Y));
                    double diameter = Math.Sqrt(Math.Pow(offsetX, 2) + Math.Pow(offsetY, 2));
                    (ellipse.VisualElement as Ellipse).Width = (ellipse.VisualElement as Ellipse).Height = diameter;
                }
                // FirstOrDefault lets a shape without a label skip the font fitting.
                var mtb = this.Visuals.Where(en => en.VisualElement is MTextBlock).FirstOrDefault(); //判断文字显示处理加了处理 DCS-931
                if (mtb != null) //当存在文字显示的情况
                {
                    (mtb.VisualElement as MTextBlock).FontSize = FontSizeSetting.GetFontSizeToFit(host.Width, host.Height);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// True when every corner handle in the list has the same X and the same Y, that is, when
        /// all handles sit on one point. Entries that are not EllipseCorner are ignored, and a list
        /// with no handles gives a Distinct count of 0 and so false.
        /// </summary>
        private bool IsEllipsesSuperPosition(IList<VisualEntity> ellipseList)
        {
            bool issuper = false;
            List<double> XData = new List<double>();
            List<double> YData = new List<double>();
            foreach (var item in ellipseList)
            {
                if (item.VisualElement is EllipseCorner)
                {
                    XData.Add(item.TranslationPoint.X);
                    YData.Add(item.TranslationPoint.Y);
                }
            }
            if (XData.Distinct().Count() == 1 && YData.Distinct().Count() == 1) issuper = true;
            return issuper;
        }
        /// <summary>
        /// Returns the first handle whose X and Y both differ from the source's, or the source
        /// itself when all handles coincide. It returns null when every other handle shares the
        /// source's X or its Y, for example handles at (5,5) and (5,20).
        /// </summary>
        private VisualEntity GetDiagonalEllipsePoint(IList<VisualEntity> ellipseList, VisualEntity source)
        {
            double SourceX = source.TranslationPoint.X;
            double SourceY = source.TranslationPoint.Y;
            if (IsEllipsesSuperPosition(ellipseList)) return source;
            double x = 0;
            double y = 0;
            VisualEntity ellipse = null;
            foreach (var item in ellipseList)
            {
                if (item.VisualElement is EllipseCorner)
                {
                    x = item.TranslationPoint.X;
                    y = item.TranslationPoint.Y;
                    if (x != SourceX && y != SourceY)
                    {
                        ellipse = item;
                        break;
                    }
                }
            }
            return ellipse;
        }
        /// <summary>
        /// Starts from the first entry of the list, whatever its type, and moves to any handle
        /// whose X and Y are both no greater than the current pick. A handle that lies further left
        /// but lower does not replace the pick, so the result can remain the first entry.
        /// </summary>
        private VisualEntity GetLeftTopVisual(IList<VisualEntity> visualList)
        {
            VisualEntity left = visualList[0];
            foreach (var item in visualList)
            {
                if (item.VisualElement is EllipseCorner)
                {
                    if (item != left)
                    {
                        if (item.TranslationPoint.X <= left.TranslationPoint.X && item.TranslationPoint.Y <= left.TranslationPoint.Y) left = item;
                    }
                }
            }
            return left;
        }
        /// <summary>
        /// Moves every visual to the translation GetRotateEllipseCorner returns for it, then
        /// rebuilds the ellipse from the two handles. The centre is their midpoint, the diameter is
        /// their distance, the top-left is the centre minus half the diameter, and the on-screen
        /// size is the diameter times Parent.Scale.
        /// </summary>
        public override void RotateBy(bool isRotation)
        {
            foreach (var item in this.Visuals)
            {
                item.TranslationPoint = GetRotateEllipseCorner(item);
                UpdatePosition(item);
            }
            VisualEntity firstCorner = this.Visuals.Where(ele => ele.VisualElement is EllipseCorner).ToList().First();
            VisualEntity lastCorner = this.Visuals.Where(ele => ele.VisualElement is EllipseCorner).ToList().Last();
            // Example: handles at (0,0) and (60,80) give centre (30,40), diameter 100 and top-left
            // (-20,-10).
            Vector centerPoint = firstCorner.TranslationPoint + lastCorner.TranslationPoint;
            centerPoint = centerPoint / 2; //圆心
            double offsetX = Math.Abs(firstCorner.TranslationPoint.X - lastCorner.TranslationPoint.X);
            double offsetY = Math.Abs(firstCorner.TranslationPoint.Y - lastCorner.TranslationPoint.Y);
            double diameter = Math.Sqrt(Math.Pow(offsetX, 2) + Math.Pow(offsetY, 2));
            Vector PrimaryVector = new Vector(centerPoint.X - diameter / 2, centerPoint.Y - diameter / 2);
            this.Visuals.Where(ele => ele.VisualElement is Ellipse).ToList().First().TranslationPoint = PrimaryVector;
            UpdatePosition(this.Visuals.Where(ele => ele.VisualElement is Ellipse).ToList().First());
            (this.Visuals.First().VisualElement as Ellipse).Width = diameter * this.Parent.Scale;
            (this.Visuals.First().VisualElement as Ellipse).Height = diameter * this.Parent.Scale;
        }

        /// <summary>
        /// Builds a fresh circle at this one's X and Y; its constructor creates visuals in the same
        /// order. The loop then copies the translation, the scaling flag and the drawing properties
        /// index by index, which lines up only while both lists keep the constructor's order and
        /// this list has no more entries than the clone's. The label text is copied as it stands,
        /// without recomputing the statistics.
        /// </summary>
        public override object Clone()
        {
            var clone = new FusionSceneCircle(new Vector(this.X, this.Y));
            for (int i = 0; i < this.Visuals.Count; i++)
            {
                clone.Visuals[i].CanScale = this.Visuals[i].CanScale;
                clone.Visuals[i].TranslationPoint = this.Visuals[i].TranslationPoint;
                if (this.Visuals[i].VisualElement is Ellipse)
                {
                    (clone.Visuals[i].VisualElement as Ellipse).Height = (this.Visuals[i].VisualElement as Ellipse).Height;
                    (clone.Visuals[i].VisualElement as Ellipse).Width = (this.Visuals[i].VisualElement as Ellipse).Width;
                    (clone.Visuals[i].VisualElement as Ellipse).Stroke = (this.Visuals[i].VisualElement as Ellipse).Stroke;
                    (clone.Visuals[i].VisualElement as Ellipse).Fill = (this.Visuals[i].VisualElement as Ellipse).Fill;
                    (clone.Visuals[i].VisualElement as Ellipse).StrokeThickness = (this.Visuals[i].VisualElement as Ellipse).StrokeThickness;
                }
                else if (this.Visuals[i].VisualElement is EllipseCorner)
                {
                    (clone.Visuals[i].VisualElement as EllipseCorner).X1 = (this.Visuals[i].VisualElement as EllipseCorner).X1;
                    (clone.Visuals[i].VisualElement as EllipseCorner).Y1 = (this.Visuals[i].VisualElement as EllipseCorner).Y1;
                    (clone.Visuals[i].VisualElement as EllipseCorner).EllipseRadius = (this.Visuals[i].VisualElement as EllipseCorner).EllipseRadius;
                    (clone.Visuals[i].VisualElement as EllipseCorner).Fill = (this.Visuals[i].VisualElement as EllipseCorner).Fill;
                    (clone.Visuals[i].VisualElement as EllipseCorner).Stroke = (this.Visuals[i].VisualElement as EllipseCorner).Stroke;
                    (clone.Visuals[i].VisualElement as EllipseCorner).StrokeThickness = (this.Visuals[i].VisualElement as EllipseCorner).StrokeThickness;
                }
                else if (this.Visuals[i].VisualElement is MTextBlock)
                {
                    (clone.Visuals[i].VisualElement as MTextBlock).Text = (this.Visuals[i].VisualElement as MTextBlock).Text;
                    (clone.Visuals[i].VisualElement as MTextBlock).Foreground = (this.Visuals[i].VisualElement as MTextBlock).Foreground;
                    (clone.Visuals[i].VisualElement as MTextBlock).FlowDirection = (this.Visuals[i].VisualElement as MTextBlock).FlowDirection;
                    (clone.Visuals[i].VisualElement as MTextBlock).VerticalAlignment = (this.Visuals[i].VisualElement as MTextBlock).VerticalAlignment;
                    (clone.Visuals[i].VisualElement as MTextBlock).TextAlignment = (this.Visuals[i].VisualElement as MTextBlock).TextAlignment;
                    (clone.Visuals[i].VisualElement as MTextBlock).FontFamily = (this.Visuals[i].VisualElement as MTextBlock).FontFamily;
                    (clone.Visuals[i].VisualElement as MTextBlock).FontStyle = (this.Visuals[i].VisualElement as MTextBlock).FontStyle;
                    (clone.Visuals[i].VisualElement as MTextBlock).FontWeight = (this.Visuals[i].VisualElement as MTextBlock).FontWeight;
                    (clone.Visuals[i].VisualElement as MTextBlock).FontStretch = (this.Visuals[i].VisualElement as MTextBlock).FontStretch;
                    (clone.Visuals[i].VisualElement as MTextBlock).InfoMode = (this.Visuals[i].VisualElement as MTextBlock).InfoMode;
                }
            }
            // Finishes with HideOrShowEllipseCorner(true), the same call made on release and on
            // leave.
            clone.HideOrShowEllipseCorner(true);
            return clone;
        }
        /// <summary>
        /// Drops a shape whose ellipse has zero width or height, which is its state from
        /// construction until a handle drag sets a diameter. It needs a parent scene and at least
        /// one visual, and it detaches from the canvas holding the first visual before clearing the
        /// list.
        /// </summary>
        private void ClearZeroCircle()
        {
            if (this.circle.Height == 0 || this.circle.Width == 0)
            {
                if (this.Parent == null || this.Visuals.Count == 0) return;
                this.Parent.SceneObjList.Remove(this);
                DetachFrom((this.Visuals.FirstOrDefault().VisualElement as FrameworkElement).Parent as Canvas);
                this.Visuals.Clear();
            }
        }
        /// <summary>
        /// Ends a handle drag and releases capture; Isdown is cleared first, so a move that arrives
        /// afterwards does not resize.
        /// </summary>
        void Elli_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                Isdown = false;
                HideOrShowEllipseCorner(true);
                (e.Source as EllipseCorner).ReleaseMouseCapture();
                e.Handled = true;
            }
            catch
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Starts a handle resize: it captures the pointer and stores the press point through
        /// Parent.GetHitPoint, so Elli_MouseMove can take differences in the same units. A
        /// double-click leaves the handle captured but with Isdown cleared.
        /// </summary>
        void Elli_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                Mouse.Capture(sender as EllipseCorner);
                Point pointM = e.GetPosition((sender as EllipseCorner).Parent as IInputElement);
                hitPoint = Parent.GetHitPoint(pointM);
                Isdown = true;
                if (e.ClickCount > 1) Isdown = false;
                e.Handled = true;
            }
            catch
            {
                e.Handled = true;
            }
        }
        /// <summary>
        /// Resizes the circle from the handle under the pointer, keeping the other handle fixed.
        /// </summary>
        void Elli_MouseMove(object sender, MouseEventArgs e)
        {
            try
            {
                EllipseCorner now = e.Source as EllipseCorner;
                now.Cursor = Cursors.Cross;
                if (e.LeftButton == MouseButtonState.Pressed)
                {
                    // While IsDrawing is still true, the first drag resizes even without a press
                    // on this handle. That first move captures the mouse and switches to normal
                    // resize mode, so later moves need Isdown.
                    if (Isdown || IsDrawing)
                    {
                        Point hitPointS = e.GetPosition((sender as EllipseCorner).Parent as IInputElement);
                        Point hitPoints = Parent.GetHitPoint(hitPointS);
                        // Change since the last event, in the units GetHitPoint returns, so it can
                        // be added straight to a handle translation.
                        Vector vectorhit = hitPoints - hitPoint;
                        VisualEntity sourceE = this.Visuals.Where(ele => ele.VisualElement == now).First();
                        List<VisualEntity> list = this.Visuals.Where(en => en.VisualElement is EllipseCorner).ToList();
                        list.Remove(sourceE);
                        // The opposite handle is whichever corner is not the one under the
                        // pointer; it does not move.
                        VisualEntity diagonalEllipse = list.First();
                        Vector tempV = diagonalEllipse.TranslationPoint;

                        sourceE.TranslationPoint += vectorhit;
                        var  middleVector = (tempV + sourceE.TranslationPoint) / 2;
                        Vector PrimaryVector;
                        double offsetX = Math.Abs(sourceE.TranslationPoint.X - diagonalEllipse.TranslationPoint.X);
                        double offsetY = Math.Abs(sourceE.TranslationPoint.Y - diagonalEllipse.TranslationPoint.Y);
                        // Example: dragged handle at (30,40) and fixed handle at (0,0) give
                        // offsets 30 and 40, diameter 50 and midpoint (15,20), so the top-left
                        // stored in x and y becomes (-10,-5).
                        double diameter = Math.Sqrt(Math.Pow(offsetX, 2) + Math.Pow(offsetY, 2));
                        this.x = middleVector.X - diameter / 2;
                        this.y = middleVector.Y - diameter / 2;
                        // X and Y here are the properties, which return the fields just set.
                        PrimaryVector = new Vector(X, Y);
                        // Visuals.First() is the ellipse, placed at the top-left of its bounding
                        // square.
                        this.Visuals.First().TranslationPoint = PrimaryVector;
                        // Every visual is repositioned, including the label, although only the
                        // dragged handle and the ellipse have new translations.
                        foreach (var item in this.Visuals)
                        {
                            UpdatePosition(item);
                        }

                        hitPoint = hitPoints;
                        // The ellipse size is in screen units, so the diameter is multiplied by
                        // the zoom; at Scale 2, the 50-unit example gives 100 by 100.
                        this.circle.Width = this.circle.Height = diameter * this.Parent.Scale;
                        this.CalculateStatisticInformation(this.Visuals.First(), this.circle.Width, this.circle.Height);
                        // The first drawing drag captures the handle and switches to
                        // pressed-handle mode, so the captured handle keeps receiving moves while
                        // the button stays down.
                        if (this.IsDrawing)
                        {
                            Mouse.Capture(now);
                            this.IsDrawing = false;
                            this.Isdown = true;
                        }
                        // A resize also ends any ellipse move.
                        isMove = false;
                    }

                }
                e.Handled = true;
            }
            catch
            {
                e.Handled = true;
            }
        }
        /// <summary>
        /// Recomputes the statistics and rewrites the label text. width and height are the
        /// ellipse's on-screen size; they and the first scene image's size are divided by
        /// Parent.Scale to get scene units. The image comes from
        /// OfType&lt;FusionSceneImg&gt;().First(), so a scene without an image throws here, and the
        /// calling handlers catch the exception.
        /// </summary>
        private void CalculateStatisticInformation(VisualEntity circle, double width, double height)
        {
            AreaOfPixelInCircle = 0;
            PerimOfPixelInCircle = 0;
            MeanValueOfPixelInCircle = 0;
            SDOfPixelInCircle = 0;
            MaxValueOfPixelInCircle = -1000000;
            MinValueOfPixelInCircle = 1000000;
            string statistic = "";
            MTextBlock Text = this.Visuals.Where(en => en.VisualElement is MTextBlock).First().VisualElement as MTextBlock;
            FusionSceneImg image = this.Parent.SceneObjList.OfType<FusionSceneImg>().First();
            double imageWidth = image.Width / this.Parent.Scale;
            double imageHeight = image.Height / this.Parent.Scale;
            double circleWidth = width / this.Parent.Scale;
            double circleHeight = height / this.Parent.Scale;
            // If any part of the circle's bounding square lies beyond the image, the circle counts
            // as outside; the label then shows placeholders and no sampling is done.
            bool isOutside = this.IsCircleOutside(image.Visuals.First(), circle, imageWidth, imageHeight, circleWidth, circleHeight);
            if (isOutside)
            {
                statistic = "Area: ***\r\n";
                statistic += "SD: ***\r\n";
                statistic += "Max: ***\r\n";
                statistic += "Min: ***\r\n";
                statistic += "Mean: ***\r\n";
                Text.Text = statistic;
            }
            else
            {
                Vector V = image.LeftTopPoint;
                // LeftTopPoint becomes the image's top-left in absolute coordinates;
                // FindLeftTopValue and FindRightBottomValue subtract it, so it must be set before
                // sampling.
                this.LeftTopPoint = GetAbsPosition(V);
                double leftOfImage = V.X;
                double topOfImage = V.Y;
                // IsCircleOutside swapped only its own parameter copies, so a quarter-turn
                // rotation swaps the width and height again here.
                if (this.Parent.ImageRotationAngle % 180 != 0)
                {
                    double temp = imageWidth;
                    imageWidth = imageHeight;
                    imageHeight = temp;
                }
                this.CreateClip(leftOfImage, topOfImage, imageWidth, imageHeight);
                // The subject is the circle's bounding square, not a circular polygon, so the
                // intersection of these two axis-aligned rectangles is itself a rectangle.
                // IntPoint truncates the double coordinates to whole numbers.
                List<List<IntPoint>> subject = this.CreateSubject(circle.TranslationPoint.X, circle.TranslationPoint.Y, circleWidth, circleHeight);
                List<List<IntPoint>> solution = new List<List<IntPoint>>();
                var c = new Clipper();
                c.AddPaths(subject, PolyType.ptSubject, true);
                c.AddPaths(clip, PolyType.ptClip, true);
                // Each path in the intersection adds to the area and perimeter sums below.
                c.Execute(ClipType.ctIntersection, solution, PolyFillType.pftNonZero);
                foreach (var item in solution)
                {
                    AreaOfPixelInCircle += CalculateArea(item);
                    PerimOfPixelInCircle += CalculatePerim(item);
                }

                DicomImageDto imgDto = image.GetOriginalImageDto();
                double pScale = image.GetPixelSpacingRow(); //没有换算缩放比率
                int pRepresentation = imgDto.PixelRepresentation;
                double rescaleIntercept = imgDto.RescaleIntercept;
                double rescaleSlope = imgDto.RescaleSlope;
                int pcolumns = imgDto.Width;
                int prows = imgDto.Height;
                // ratio is the on-screen image control width per source pixel column; for example,
                // a 512-wide control over a 256-column image gives 2.
                var ratio = image.GetUserControl().Width / imgDto.Width; //DCS-464
                // Area scales with the square of each factor: Scale for scene units to screen,
                // ratio for screen to source pixels, and the row pixel spacing for pixels to
                // length. Example: 100 square units with Scale 2, ratio 0.5 and spacing 0.8 give
                // 100 × 4 / 0.25 × 0.64 = 1024.
                AreaOfPixelInCircle = AreaOfPixelInCircle * Math.Pow(this.Parent.Scale, 2) / Math.Pow(ratio, 2) * Math.Pow(pScale, 2);
                // Perimeter applies the same factors once each: 10 units gives 10 × 2 / 0.5 × 0.8
                // = 32.
                PerimOfPixelInCircle = PerimOfPixelInCircle * this.Parent.Scale / ratio * pScale;
                // With no intersection path there is nothing to sample, so mean and SD stay 0.
                if (solution.Count() == 0)
                {
                    this.MeanValueOfPixelInCircle = 0;
                    this.SDOfPixelInCircle = 0;
                }
                else
                {
                    // PixelRepresentation 1 selects the signed 16-bit buffer, and any other value
                    // selects the unsigned one. Only the first intersection path is sampled, and
                    // both samplers replace the ratio passed in with 1.
                    if (pRepresentation == 1)
                    {
                        this.CalculateSignedParameter(solution.First(), this.TransferToSignedImageData(image), ratio, prows, pcolumns, this.AreaOfPixelInCircle);
                    }
                    else
                    {
                        this.CalculateUnSignedParameter(solution.First(), this.TransferToUnsignedImageData(image), ratio, prows, pcolumns, this.AreaOfPixelInCircle);
                    }
                }
                if (pRepresentation == 1)
                {
                    // In the signed branch, every figure is run through slope and intercept; the SD,
                    // a spread, through the slope only.
                    statistic = "Area: " + (AreaOfPixelInCircle).ToString("0.00") + "mm²\r\n";
                    statistic += "SD: " + (SDOfPixelInCircle* rescaleSlope).ToString("0.00") + "\r\n";
                    // Example: slope 1 and intercept -1024 turn a mean of 1064 into 40.00, while
                    // an SD of 12.5 stays 12.50.
                    statistic += "Max: " + ((MaxValueOfPixelInCircle * rescaleSlope) + rescaleIntercept).ToString("0.00") + "\r\n";
                    statistic += "Min: " + ((MinValueOfPixelInCircle * rescaleSlope) + rescaleIntercept).ToString("0.00") + "\r\n";
                    statistic += "Mean: " + ((MeanValueOfPixelInCircle * rescaleSlope) + rescaleIntercept).ToString("0.00") + "\r\n";
                    Text.Text = statistic;
                }
                else
                {
                    // In the unsigned branch, values go through the uptake conversion, as in the
                    // other ROIs. A failed conversion leaves 0.
                    double MaxSUV=0, MinSUV=0, MeanSUV=0, SDSUV=0;
                    // Each of the four figures, SD included, goes through the same conversion with
                    // a fresh DicomFuserInfo built from the image's dataset.
                    FusionSubstrate.Fuser.FuseStatics.CalculateSUValueFromPixel(new FusionSubstrate.Fuser.DicomFuserInfo(image.GetDatasetByRef()),MaxValueOfPixelInCircle,out MaxSUV);
                    FusionSubstrate.Fuser.FuseStatics.CalculateSUValueFromPixel(new FusionSubstrate.Fuser.DicomFuserInfo(image.GetDatasetByRef()), MinValueOfPixelInCircle, out MinSUV);
                    FusionSubstrate.Fuser.FuseStatics.CalculateSUValueFromPixel(new FusionSubstrate.Fuser.DicomFuserInfo(image.GetDatasetByRef()), MeanValueOfPixelInCircle, out MeanSUV);
                    FusionSubstrate.Fuser.FuseStatics.CalculateSUValueFromPixel(new FusionSubstrate.Fuser.DicomFuserInfo(image.GetDatasetByRef()), SDOfPixelInCircle, out SDSUV);

                    statistic = "Area: " + (AreaOfPixelInCircle).ToString("0.00") + "mm²\r\n";
                    statistic += "SD: " + SDSUV.ToString("0.00") + "\r\n";
                    statistic += "Max: " + MaxSUV.ToString("0.00") + "\r\n";
                    statistic += "Min: " + MinSUV.ToString("0.00") + "\r\n";
                    statistic += "Mean: " + MeanSUV.ToString("0.00") + "\r\n";
                    Text.Text = statistic;
                }
            }
        }
        /// <summary>
        /// Tests the circle's bounding square against the image rectangle in scene units. For a
        /// non-square image the reference corner comes from GetRotationImageVertex with the current
        /// rotation angle; for a square image the translation point is used as it is. Width and
        /// height are swapped for a quarter turn. Example: with the image corner at (0,0) and width
        /// 100, a circle at x 90 with width 20 reaches 110 and counts as outside.
        /// </summary>
        private bool IsCircleOutside(VisualEntity image, VisualEntity circle, double imageWidth, double imageHeight, double circleWidth, double circleHeight)
        {
            Vector vec;
            if (imageWidth != imageHeight)
            {
                vec = GetRotationImageVertex(image.TranslationPoint, imageWidth, imageHeight, Parent.ImageRotationAngle);
            }
            else vec = image.TranslationPoint;
            if (this.Parent.ImageRotationAngle % 180 != 0)
            {
                double temp = imageWidth;
                imageWidth = imageHeight;
                imageHeight = temp;
            }
            return circle.TranslationPoint.X < vec.X || (circle.TranslationPoint.X + circleWidth > vec.X + imageWidth) ||
                circle.TranslationPoint.Y < vec.Y || (circle.TranslationPoint.Y + circleHeight > vec.Y + imageHeight);
        }
        /// <summary>
        /// Replaces the clip with one closed rectangle ordered top-left, top-right, bottom-right,
        /// bottom-left; clearing first stops earlier passes from piling up extra paths.
        /// </summary>
        private void CreateClip(double leftOfImage, double topOfImage, double imageWidth, double imageHeight)
        {
            this.clip.Clear();
            this.clip.Add(new List<IntPoint>(4));
            this.clip[0].Add(new IntPoint(leftOfImage, topOfImage));
            this.clip[0].Add(new IntPoint(leftOfImage + imageWidth, topOfImage));
            this.clip[0].Add(new IntPoint(leftOfImage + imageWidth, topOfImage + imageHeight));
            this.clip[0].Add(new IntPoint(leftOfImage, topOfImage + imageHeight));
        }
        /// <summary>
        /// Rectangle with the same vertex order as the clip, built from the ellipse's top-left and
        /// its scene-unit size.
        /// </summary>
        private List<List<IntPoint>> CreateSubject(double circleX, double circleY, double circleWidth, double circleHeight)
        {
            List<List<IntPoint>> subject = new List<List<IntPoint>>(1);
            subject.Add(new List<IntPoint>(4));
            subject[0].Add(new IntPoint(circleX, circleY));
            subject[0].Add(new IntPoint(circleX + circleWidth, circleY));
            subject[0].Add(new IntPoint(circleX + circleWidth, circleY + circleHeight));
            subject[0].Add(new IntPoint(circleX, circleY + circleHeight));
            return subject;
        }
        /// <summary>
        /// Treats the distance between the path's first and last vertex as a diameter and returns
        /// the circumference; the other vertices are not read. Example: first (0,0) and last (0,40)
        /// give diameter 40 and π × 40 ≈ 125.66.
        /// </summary>
        private double CalculatePerim(List<IntPoint> path)
        {
            double Perim = 0.0;
            double diameter = Math.Sqrt(Math.Pow(path.Last().Y - path.First().Y, 2) + Math.Pow(path.Last().X - path.First().X, 2));
            Perim = Math.PI * diameter;
            return Perim;
        }
        /// <summary>
        /// Uses the same diameter as CalculatePerim, turned into a disc area: diameter 40 gives π ×
        /// 1600 / 4 ≈ 1256.64.
        /// </summary>
        private double CalculateArea(List<IntPoint> path)
        {
            double Area = 0.0;
            double diameter = Math.Sqrt(Math.Pow(path.Last().Y - path.First().Y, 2) + Math.Pow(path.Last().X - path.First().X, 2));
            Area = Math.PI * diameter * diameter / 4;
            return Area;
        }

        /// <summary>
        /// Samples the unsigned buffer at each whole position strictly inside the circle inscribed
        /// in the path's bounding box, then sets mean, SD, min and max from the samples. Positions
        /// are image-relative canvas coordinates from FindLeftTopValue and FindRightBottomValue, so
        /// LeftTopPoint must already be set.
        /// </summary>
        private void CalculateUnSignedParameter(List<IntPoint> path, IList<UInt16> unSignedImageData, double pRatio, int pRows, int pColumns, double pArea)
        {
            FusionSceneImg image = this.Parent.SceneObjList.OfType<FusionSceneImg>().First();
            // With pRatio fixed at 1, the divisions by it below leave the values unchanged.
            pRatio = 1;
            double mean = 0;
            int tempCount = 0;
            List<UInt16> tempArr = new List<UInt16>();
            IntPoint leftTopPoint = this.FindLeftTopValue(path);
            IntPoint rightBottomPoint = this.FindRightBottomValue(path);
            // For a quarter-turn rotation, the rotated buffer has the row count as its row stride
            // and the column count as its number of rows.
            if (this.Parent.ImageRotationAngle % 180 != 0)
            {
                int temp = pColumns;
                pColumns = pRows;
                pRows = temp;
            }
            // IntPoint coordinates are 64-bit integers, so the sum is divided by 4 with truncation
            // before Ceiling. A 41 by 40 box gives 81 / 4 = 20 as the radius, the mean of the
            // half-width and half-height rounded down.
            int radius = (int)Math.Ceiling(((rightBottomPoint.X - leftTopPoint.X) + (rightBottomPoint.Y - leftTopPoint.Y)) / 4 / pRatio);
            // The centre also uses integer halving: corners at y 3 and y 44 give 47 / 2 = 23.
            int centerY = (int)Math.Ceiling(((rightBottomPoint.Y + leftTopPoint.Y) / 2) / pRatio);
            int centerX = (int)Math.Ceiling(((rightBottomPoint.X + leftTopPoint.X) / 2) / pRatio);
            // The bounds are half-open, so the bottom row and right column of the box are not
            // visited.
            for (int picY = (int)Math.Ceiling((double)leftTopPoint.Y / pRatio); picY < (int)Math.Ceiling((double)rightBottomPoint.Y / pRatio); picY++)
            {
                for (int picX = (int)Math.Ceiling((double)leftTopPoint.X / pRatio); picX < (int)Math.Ceiling(((double)rightBottomPoint.X / pRatio)); picX++)
                {
                    // The test is strict: with radius 20, an offset of (12,16) gives 144 + 256 =
                    // 400, which is not below 400, so that position is skipped.
                    if (Math.Pow((picY - centerY), 2) + Math.Pow((picX - centerX), 2) < Math.Pow(radius, 2))
                    {
                        // Subtracts the image size times RoiSrcOffset, divides by the image size
                        // times RoiSrcScale to get a fraction, stretches it over pRows - 1 or
                        // pColumns - 1 and rounds. Example: Height 500, offset 0, scale 1 and 256
                        // rows give y 250 → 0.5 × 255 = 127.5, which Math.Round takes to 128
                        // because it rounds half to even.
                        double imageToCanvasY = (picY - (image.Height * image.Parent.RoiSrcOffset.Y));
                        double imageToCanvasX = (picX - (image.Width * image.Parent.RoiSrcOffset.X));
                        int row = (int)Math.Round((imageToCanvasY / (image.Height * image.Parent.RoiSrcScale.Y)) * (pRows - 1));
                        int col = (int)Math.Round((imageToCanvasX / (image.Width * image.Parent.RoiSrcScale.X)) * (pColumns - 1));
                        // Positions that map outside the buffer are dropped, so the sample count
                        // can be lower than the number of positions inside the circle.
                        if (row < pRows && row >= 0 && col < pColumns && col >= 0)
                        {
                            // Row-major index; after the swap above, pColumns is the row stride of
                            // the rotated buffer.
                            int target = row * pColumns + col;
                            tempCount++;
                            mean += unSignedImageData[target];
                            tempArr.Add(unSignedImageData[target]);
                        }

                    }
                }
            }
            // The mean is rounded to two decimals before the SD is taken. The SD divides by the
            // sample count and is rounded too. Example: samples 10, 20 and 30 give mean 20 and SD
            // √(200/3) ≈ 8.16.
            if (tempCount != 0)
            {
                this.MeanValueOfPixelInCircle = mean / tempCount;
                this.MeanValueOfPixelInCircle = Math.Round(this.MeanValueOfPixelInCircle, 2);
                double temp = 0;
                for (int pg = 0; pg < tempArr.Count(); pg++)
                {
                    temp += (tempArr[pg] - this.MeanValueOfPixelInCircle) * (tempArr[pg] - this.MeanValueOfPixelInCircle);
                }
                this.MinValueOfPixelInCircle = tempArr.Min();
                this.MaxValueOfPixelInCircle = tempArr.Max();
                this.SDOfPixelInCircle = Math.Sqrt(temp / tempArr.Count);
                this.SDOfPixelInCircle = Math.Round(this.SDOfPixelInCircle, 2);
            }
            else
            {
                // With no samples, max and min become 0, and mean and SD keep the 0 set at the
                // start of the pass.
                this.MaxValueOfPixelInCircle = MinValueOfPixelInCircle = 0;
            }
        }

        /// <summary>
        /// Same sampling as CalculateUnSignedParameter over the signed 16-bit buffer; the samples
        /// are raw stored values, and the caller applies slope and intercept.
        /// </summary>
        private void CalculateSignedParameter(List<IntPoint> path, IList<Int16> SignedImageData, double pRatio, int pRows, int pColumns, double pArea)
        {
            FusionSceneImg image = this.Parent.SceneObjList.OfType<FusionSceneImg>().First();
            pRatio = 1;
            double mean = 0;
            int tempCount = 0;
            List<Int16> tempArr = new List<Int16>();
            IntPoint leftTopPoint = this.FindLeftTopValue(path);
            IntPoint rightBottomPoint = this.FindRightBottomValue(path);
            if (this.Parent.ImageRotationAngle % 180 != 0)
            {
                int temp = pColumns;
                pColumns = pRows;
                pRows = temp;
            }
            int radius = (int)Math.Ceiling(((rightBottomPoint.X - leftTopPoint.X) + (rightBottomPoint.Y - leftTopPoint.Y)) / 4 / pRatio);
            int centerY = (int)Math.Ceiling(((rightBottomPoint.Y + leftTopPoint.Y) / 2) / pRatio);
            int centerX = (int)Math.Ceiling(((rightBottomPoint.X + leftTopPoint.X) / 2) / pRatio);
            for (int picY = (int)Math.Ceiling((double)leftTopPoint.Y / pRatio); picY < (int)Math.Ceiling((double)rightBottomPoint.Y / pRatio); picY++)
            {
                for (int picX = (int)Math.Ceiling((double)leftTopPoint.X / pRatio); picX < (int)Math.Ceiling(((double)rightBottomPoint.X / pRatio)); picX++)
                {
                    if (Math.Pow((picY - centerY), 2) + Math.Pow((picX - centerX), 2) < Math.Pow(radius, 2))
                    {
                        double imageToCanvasY = (picY - (image.Height * image.Parent.RoiSrcOffset.Y));
                        double imageToCanvasX = (picX - (image.Width * image.Parent.RoiSrcOffset.X));
                        int row = (int)Math.Round((imageToCanvasY / (image.Height * image.Parent.RoiSrcScale.Y)) * (pRows - 1));
                        int col = (int)Math.Round((imageToCanvasX / (image.Width * image.Parent.RoiSrcScale.X)) * (pColumns - 1));
                        if (row < pRows && row >= 0 && col < pColumns && col >= 0)
                        {
                            int target = row * pColumns + col;
                            tempCount++;
                            mean += SignedImageData[target];
                            tempArr.Add(SignedImageData[target]);
                        }

                    }
                }
            }
            if (tempCount != 0)
            {
                this.MeanValueOfPixelInCircle = mean / tempCount;
                this.MeanValueOfPixelInCircle = Math.Round(this.MeanValueOfPixelInCircle, 2);
                double temp = 0;
                for (int pg = 0; pg < tempArr.Count(); pg++)
                {
                    temp += (tempArr[pg] - this.MeanValueOfPixelInCircle) * (tempArr[pg] - this.MeanValueOfPixelInCircle);
                }
                this.MinValueOfPixelInCircle = tempArr.Min();
                this.MaxValueOfPixelInCircle = tempArr.Max();
                this.SDOfPixelInCircle = Math.Sqrt(temp / tempArr.Count);
                this.SDOfPixelInCircle = Math.Round(this.SDOfPixelInCircle, 2);
            }
            else
            {
                this.MaxValueOfPixelInCircle = MinValueOfPixelInCircle = 0;
            }
        }

        /// <summary>
        /// Takes the smallest X and the smallest Y of the path, which may come from different
        /// vertices, maps them through GetAbsPosition and makes them relative to LeftTopPoint. The
        /// result is a corner in image-relative canvas coordinates.
        /// </summary>
        private IntPoint FindLeftTopValue(List<IntPoint> path)
        {
            var leftTopX = path.Min(item => item.X);
            var leftTopY = path.Min(item => item.Y);
            var abs = GetAbsPosition(new Vector(leftTopX, leftTopY));
            FusionSceneImg image = this.Parent.SceneObjList.OfType<FusionSceneImg>().First();
            return new ClipperLib.IntPoint(abs.X - LeftTopPoint.X, abs.Y - LeftTopPoint.Y);
        }
        /// <summary>
        /// Same as FindLeftTopValue, using the largest X and Y.
        /// </summary>
        private IntPoint FindRightBottomValue(List<IntPoint> path)
        {
            var rightBottomX = path.Max(item => item.X);
            var rightBottomY = path.Max(item => item.Y);
            var abs = GetAbsPosition(new Vector(rightBottomX, rightBottomY));
            FusionSceneImg image = this.Parent.SceneObjList.OfType<FusionSceneImg>().First();
            return new ClipperLib.IntPoint(abs.X - LeftTopPoint.X, abs.Y - LeftTopPoint.Y);
        }
        /// <summary>
        /// Reinterprets the PixelData bytes as width × height unsigned 16-bit values in the
        /// platform's byte order and passes them to GetRotateImage with the current rotation angle.
        /// Buffer.BlockCopy copies pixelData.Length bytes, so the byte array must not exceed 2 ×
        /// width × height bytes.
        /// </summary>
        private IList<UInt16> TransferToUnsignedImageData(FusionSceneImg imageScene)
        {
            DicomImageDto imgDto = imageScene.GetOriginalImageDto();
            Byte[] pixelData = imgDto.PixelData as Byte[];
            int width = imgDto.Width;
            int height = imgDto.Height;
            UInt16[] imageData = new UInt16[width * height];
            Buffer.BlockCopy(pixelData, 0, imageData, 0, pixelData.Length);
            return GetRotateImage(width, height, this.Parent.ImageRotationAngle, imageData);
        }
        /// <summary>
        /// Signed counterpart of TransferToUnsignedImageData, with the same byte copy into Int16
        /// values.
        /// </summary>
        private IList<Int16> TransferToSignedImageData(FusionSceneImg imageScene)
        {
            DicomImageDto imgDto = imageScene.GetOriginalImageDto();
            Byte[] pixelData = imgDto.PixelData as Byte[];
            int width = imgDto.Width;
            int height = imgDto.Height;
            Int16[] imageData = new Int16[width * height];
            Buffer.BlockCopy(pixelData, 0, imageData, 0, pixelData.Length);
            return GetRotateImage(width, height, this.Parent.ImageRotationAngle, imageData);
        }
        /// <summary>
        /// Leaving a handle ends any handle press and removes the shape if its ellipse still has
        /// zero size. The stroke is restored after that check, and the handles are switched with
        /// the true argument.
        /// </summary>
        void Elli_MouseLeave(object sender, MouseEventArgs e)
        {
            try
            {
                this.Isdown = false;
                this.ClearZeroCircle();
                EllipseCorner now = e.Source as EllipseCorner;
                now.Stroke = this.SelectedGraphicColor;
                e.Handled = true;
                this.HideOrShowEllipseCorner(true);
            }
            catch
            {
                e.Handled = true;
            }
        }
        /// <summary>
        /// Entering a handle switches the handles with the false argument and highlights this
        /// handle's stroke at thickness 1.
        /// </summary>
        void Elli_MouseEnter(object sender, MouseEventArgs e)
        {
            try
            {
                HideOrShowEllipseCorner(false);
                EllipseCorner now = e.Source as EllipseCorner;
                now.Stroke = RelateGraphicColor;
                now.StrokeThickness = 1;
                e.Handled = true;
            }
            catch
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Ends an ellipse move and releases capture, then switches the handles with the true
        /// argument.
        /// </summary>
        private void Circle_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                isMove = false;
                (e.Source as Ellipse).ReleaseMouseCapture();
                e.Handled = true;
                HideOrShowEllipseCorner(true);
            }
            catch
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Starts an ellipse move from a single press and stores the press point in raw canvas
        /// coordinates. A double-click still captures but leaves isMove false, so no move follows.
        /// </summary>
        private void Circle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                isMove = true;
                if (e.ClickCount > 1)
                {
                    isMove = false;
                }
                Mouse.Capture(e.Source as Ellipse);
                this.CircleMoveHitPoint = e.GetPosition(((e.Source as Ellipse).Parent as Canvas) as IInputElement);
                e.Handled = true;
                this.HideOrShowEllipseCorner(false);
            }
            catch
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Restores colour and thickness on the ellipse and the label, ends any move, and clears
        /// keyboard focus so Delete no longer reaches this shape. After deletion the Visuals.Count
        /// check skips the restore.
        /// </summary>
        private void Circle_MouseLeave(object sender, MouseEventArgs e)
        {
            try
            {
                if (this.Visuals.Count > 0)
                {
                    isMove = false;
                    HideOrShowEllipseCorner(true);
                    var source = e.Source as Ellipse;
                    source.Stroke = this.SelectedGraphicColor;
                    (this.Visuals.Where(ele => ele.VisualElement is MTextBlock).First().VisualElement as MTextBlock).Foreground = this.SelectedGraphicColor;
                    source.StrokeThickness = SelectedGraphicWidth;
                }
                //失去焦点  DCS-928
                Keyboard.ClearFocus();
                e.Handled = true;
            }
            catch
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Highlights the ellipse and the label, widens the stroke by 2, and focuses the ellipse so
        /// the Delete key handler receives key presses.
        /// </summary>
        private void Circle_MouseEnter(object sender, MouseEventArgs e)
        {
            try
            {
                HideOrShowEllipseCorner(false);
                var source = e.Source as Ellipse;
                source.Stroke = this.RelateGraphicColor;
                (this.Visuals.Where(ele => ele.VisualElement is MTextBlock).First().VisualElement as MTextBlock).Foreground = this.RelateGraphicColor;
                source.StrokeThickness = SelectedGraphicWidth + 2;
                //获得焦点  DCS-928
                Keyboard.Focus(source);
                e.Handled = true;
            }
            catch
            {
                e.Handled = true;
            }
        }
        /// <summary>
        /// Moves the whole shape by the pointer change since the last event and recomputes the
        /// statistics at the new place. Both the stored point and the current point go through
        /// GetHitPoint, so the change is in the same units as the translations. On every move,
        /// pressed or not, the handles are switched with the false argument.
        /// </summary>
        void Circle_MouseMove(object sender, MouseEventArgs e)
        {
            try
            {
                if (Visuals.Count <= 0) return;
                HideOrShowEllipseCorner(false);
                if (isMove)
                {
                    Point hitPointS = e.GetPosition(((e.Source as Ellipse).Parent as Canvas) as IInputElement);
                    Point hitPoints = Parent.GetHitPoint(hitPointS);
                    Vector vectorhit = hitPoints - Parent.GetHitPoint(this.CircleMoveHitPoint);
                    foreach (var item in this.Visuals)
                    {
                        item.TranslationPoint += vectorhit;
                        UpdatePosition(item);
                    }
                    // The raw position is stored, and the next event converts it again.
                    CircleMoveHitPoint = hitPointS;
                    e.Handled = true;
                    this.CalculateStatisticInformation(this.Visuals.First(), this.circle.Width, this.circle.Height);
                }
            }
            catch
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Top-left of the circle's bounding square as last set by the constructor or by a handle
        /// resize.
        /// </summary>
        public override double X
        {
            get
            {
                return x;
            }
        }

        public override double Y
        {
            get { return y; }
        }

        /// <summary>
        /// On-screen ellipse width, that is, the diameter times Parent.Scale, read from the first
        /// visual; once Visuals has been cleared, First() throws.
        /// </summary>
        public override double Width
        {
            get
            {
                return (this.Visuals.First().VisualElement as Ellipse).Width;
            }
        }

        public override double Height
        {
            get
            {
                return (this.Visuals.First().VisualElement as Ellipse).Height;
            }
        }

        /// <summary>
        /// Fixed at 1 for every circle.
        /// </summary>
        public override int LayerNumber
        {
            get { return 1; }
        }


        /// <summary>
        /// Serializes the circle as slash-separated fields ending in a slash and a backslash. The
        /// handles are mapped through GetActualPosition, and the bounding square is rebuilt from
        /// them as in RotateBy. The fields in order are: top-left X and Y, width and height times
        /// Rate, the top, left, right and bottom edge midpoints, the label position three times,
        /// and then the shortened statistics text.
        /// </summary>
        public override string GetString()
        {
            var p1 = this.GetActualPosition(this.Visuals.Where(ele => ele.VisualElement is EllipseCorner).ToList().First().TranslationPoint);
            var p2 = this.GetActualPosition(this.Visuals.Where(ele => ele.VisualElement is EllipseCorner).ToList().Last().TranslationPoint);
            Vector centerPoint = (p1 + p2) / 2;
            double offsetX = Math.Abs(p1.X - p2.X);
            double offsetY = Math.Abs(p1.Y - p2.Y);
            double diameter = Math.Sqrt(Math.Pow(offsetX, 2) + Math.Pow(offsetY, 2));
            Vector PrimaryVector = new Vector(centerPoint.X - diameter / 2, centerPoint.Y - diameter / 2);
            double x = PrimaryVector.X;
            double y = PrimaryVector.Y;
            double width = diameter;
            double height = diameter;
            var tempV = this.GetActualPosition(this.Visuals.Where(ele => ele.VisualElement is MTextBlock).FirstOrDefault().TranslationPoint); //文字坐标
            string Text = (this.Visuals.Where(ele => ele.VisualElement is MTextBlock).FirstOrDefault().VisualElement as MTextBlock).Text;
            //face_save处理 DCS-1011
            string[] tempStr = Regex.Split(Text, "\r\n", RegexOptions.IgnoreCase);
            // Keeps only the first lines containing Mean, SD and Area, giving for example "Mean:
            // 40.00,SD: 3.10", a line break, then "Area: 12.00mm²"; a missing line concatenates as
            // empty.
            Text = tempStr.Where(item => item.Contains("Mean")).FirstOrDefault() + "," + tempStr.Where(item => item.Contains("SD")).FirstOrDefault() + "\r\n" + tempStr.Where(item => item.Contains("Area")).FirstOrDefault();
            // Positions go through GetOffsetX and GetOffsetY; only the width and height are
            // multiplied by Rate.
            return GetOffsetX(x) + "/" + GetOffsetY(y) + "/" + (width * Rate).ToString() + "/" + (height * Rate).ToString() + "/" +
                GetOffsetX(x + width / 2) + "/" + GetOffsetY(y) + "/" + GetOffsetX(x) + "/" + GetOffsetY(y + height / 2) + "/" + GetOffsetX(x + width) + "/" + GetOffsetY(y + height / 2) + "/" + GetOffsetX(x + width / 2) + "/" + GetOffsetY(y + height)
                + "/" + GetOffsetX(tempV.X) + "/" + GetOffsetY(tempV.Y) + "/" + GetOffsetX(tempV.X) + "/" + GetOffsetY(tempV.Y) + "/" + GetOffsetX(tempV.X) + "/" + GetOffsetY(tempV.Y) + "/" + Text + "/\\";
        }
    }
}
