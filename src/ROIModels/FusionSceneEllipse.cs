/*
 * Provides an elliptical region of interest drawn over an image in a fusion scene. It builds one
 * set of visuals: a transparent hit rectangle, the ellipse, a statistics text block and four
 * corner handles. Mouse and keyboard handlers resize the ellipse from its corners, move it by
 * dragging the ellipse or the text, and delete it. Each resize or move calls
 * CalculateStatisticInformation, which checks the ellipse's box against the image bounds with
 * Clipper, estimates area and perimeter, and samples raw pixel values inside the ellipse from the
 * rotated pixel buffer to get mean, SD, min and max. Layout, scale and rotation overrides
 * reposition every visual, and GetString turns geometry and statistics into a slash-separated
 * string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using ClipperLib;
using Dicom.IO.Buffer;
using FusionSubstrate.Fuser;
using Melvevan.WS.Model;
using LocalizationHelper;

namespace ViewerControlLayout.ROIModels
{
    public class FusionSceneEllipse : FusionSceneObj
    {
        /// <summary>
        /// Cached reference to the ellipse shape, the second entry in Visuals; several handlers
        /// look it up again through Visuals instead.
        /// </summary>
        private Ellipse ellipse;
        /// <summary>
        /// Rectangle drawn around the ellipse with a thick transparent stroke; a transparent brush
        /// is still hit-tested in WPF, so the stroke acts as an invisible hover band.
        /// </summary>
        private Rectangle rect;
        /// <summary>
        /// Last text-drag mouse position in the text block's parent coordinates, before dividing by
        /// Parent.Scale; it is set on press and moved forward on each drag step.
        /// </summary>
        private Vector hitPoint1;
        /// <summary>
        /// Last corner-drag anchor, already converted through Parent.GetHitPoint, so deltas taken
        /// from it are in the same units as TranslationPoint.
        /// </summary>
        private Point hitPoint;
        /// <summary>
        /// Last raw canvas position of an ellipse drag; both it and the new position go through
        /// GetHitPoint before they are subtracted.
        /// </summary>
        private Point RectMoveHitPoint;
        /// <summary>
        /// Shared Clipper clip polygon that holds the image bounds; CreateClip clears and rebuilds
        /// it before each intersection.
        /// </summary>
        private List<List<IntPoint>> clip = new List<List<IntPoint>>(1);
        /// <summary>
        /// Reported through X and Y. Corner drags keep the pair at the smaller X and smaller Y of
        /// the box, which is where the ellipse visual is placed.
        /// </summary>
        private double x;
        private double y;
        /// <summary>
        /// Hover band width in screen units; ScaleBy multiplies it by the scale ratio and
        /// UpdateRectPosition divides half of it by Parent.Scale to offset the rectangle.
        /// </summary>
        private double rectThickness = 30;
        /// <summary>
        /// True only between a single-click press on the text and its release or mouse leave;
        /// TextBlock_MouseMove drags only while it is set.
        /// </summary>
        private bool IsTextBlockMouseDown = false;
        /// <summary>
        /// Corner-drag flag, set by a single-click press on a handle and cleared on release, on
        /// leave, or by a double click.
        /// </summary>
        private bool Isdown = false;
        /// <summary>
        /// True for a freshly created ellipse, so the first move with the left button down resizes
        /// it without a press on a handle. That first move clears it.
        /// </summary>
        public bool IsDrawing = true;
        /// <summary>
        /// Statistics fields written by CalculateStatisticInformation and the two pixel-sampling
        /// methods, then formatted into the text block.
        /// </summary>
        private double PerimOfPixelInRectangle = 0;
        private double AreaOfPixelInRectangle = 0;
        private double MeanValueOfPixelInEllipse = 0;
        private double SDOfPixelInEllipse = 0;
        /// <summary>
        /// Starting values for the extremes; they are reset before each calculation and are kept as
        /// they are when no pixel is sampled.
        /// </summary>
        private int MaxValueOfPixelInEllipse = -1000000;
        private int MinValueOfPixelInEllipse = 1000000;


        /// <summary>
        /// Removes every visual from the ellipse's canvas, clears Visuals and drops this object
        /// from the parent's scene list. It serves both the Delete menu item and the Delete key.
        /// Any exception, such as the ellipse not being on a Canvas, ends the removal without
        /// notice.
        /// </summary>
        private void Item1_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Canvas cs = ellipse.Parent as Canvas;
                foreach (VisualEntity vis in Visuals)
                {
                    cs.Children.Remove(vis.VisualElement as UIElement);
                }
                Visuals.Clear();
                this.Parent.SceneObjList.Remove(this);
            }
            catch
            { }
        }
        /// <summary>
        /// True between a single-click press on the ellipse and its release or mouse leave;
        /// Ellipse_MouseMove moves the whole ROI only while it is set.
        /// </summary>
        private bool isMove = false;
        /// <summary>
        /// Visuals are added in a fixed order: rectangle, ellipse, text, then four corners. Clone
        /// copies properties by index and relies on that order. Every visual starts at startPoint.
        /// </summary>
        public FusionSceneEllipse(Vector startPoint)
        {
            try
            {

                #region this.rect
                // The rectangle takes only hover events, which switch the highlight on and off.
                Visuals.Add(Create<Rectangle>(startPoint, true));
                rect = Visuals.Last<VisualEntity>().VisualElement as Rectangle;
                rect.StrokeThickness = rectThickness;
                rect.Stroke = Brushes.Transparent;
                rect.MouseEnter += Rect_MouseEnter;
                rect.MouseLeave += Rect_MouseLeave;
                #endregion


                #region Ellipse
                // The ellipse owns the context menu, with a translated Delete entry and a graphics
                // property entry; the text block shares the same menu.
                Visuals.Add(Create<Ellipse>(startPoint, true));
                ellipse = Visuals.Last<VisualEntity>().VisualElement as Ellipse;
                ellipse.ContextMenu = new ContextMenu();
                MenuItem item1 = new MenuItem();
                item1.Header = TranslationManager.Instance.TranslationProvider.Translate("DeleteKey").ToString();
                item1.FontSize = 14;
                item1.Click += Item1_Click;
                ellipse.ContextMenu.Items.Add(item1);
                MenuItem item2 = this.CreateGraphicsPropertyMenuItem();
                ellipse.ContextMenu.Items.Add(item2);
                #endregion


                #region this.Text

                Vector delta = new Vector(10, 100);//TextBolck (Mean,Area....)文本框的坐标在ellipse的左上角(-Delta)
                // The text starts offset from the start point by delta, so it sits up and to the
                // left of the ellipse.
                Visuals.Add(Create<MTextBlock>(startPoint - delta,false));
                MTextBlock textBlock = Visuals.Last<VisualEntity>().VisualElement as MTextBlock;
                textBlock.Foreground = SelectedGraphicColor;
                textBlock.Margin = new Thickness(5, 5, 5, 0);
                textBlock.FontFamily = new System.Windows.Media.FontFamily("Segoe UI");
                textBlock.MouseLeftButtonDown += TextBlock_MouseLeftButtonDown;
                textBlock.MouseLeftButtonUp += TextBlock_MouseLeftButtonUp;
                textBlock.MouseMove += TextBlock_MouseMove;
                textBlock.MouseEnter += TextBlock_MouseEnter;
                textBlock.MouseLeave += TextBlock_MouseLeave;
                textBlock.ContextMenu = ellipse.ContextMenu;
                #endregion

                #region Ellipse details
                // The corner-drag anchor starts at the creation point, so the first drawing move
                // measures its delta from where the ellipse was started.
                hitPoint = new Point(startPoint.X, startPoint.Y);

                // A new ellipse has no size until the first corner drag. ClearZeroEllipse removes
                // it if either size is still zero when a handle is released or left.
                ellipse.Width = 0;
                ellipse.Height = 0;
                ellipse.StrokeThickness = SelectedGraphicWidth;
                ellipse.Stroke = SelectedGraphicColor;
                #endregion

                #region 四个顶点
                // All four handles start on the same point, which is the state
                // IsEllipsesSuperPosition detects. Elli_MouseMove tells them apart only by shared
                // coordinates, so they spread into a box on the first drag.
                for (int i = 0; i < 4; i++)
                {
                    Visuals.Add(Create<EllipseCorner>(startPoint, false));
                    EllipseCorner elliCornerVisual = Visuals.Last<VisualEntity>().VisualElement as EllipseCorner;
                    elliCornerVisual.X1 = 0;
                    elliCornerVisual.Y1 = 0;
                    elliCornerVisual.Stroke = SelectedGraphicColor;
                    elliCornerVisual.Fill = Brushes.PaleGreen;
                    elliCornerVisual.MouseEnter += Elli_MouseEnter;
                    elliCornerVisual.MouseLeave += Elli_MouseLeave;
                    elliCornerVisual.MouseLeftButtonDown += Elli_MouseLeftButtonDown;
                    elliCornerVisual.MouseMove += Elli_MouseMove;
                    elliCornerVisual.MouseLeftButtonUp += Elli_MouseLeftButtonUp;
                }
                #endregion
                // X and Y start at the creation point and are updated on each corner drag.
                x = startPoint.X;
                y = startPoint.Y;
                // Runs CalculateRectSize when the ROI is attached to a host canvas, so an ellipse
                // whose corners are already apart, such as a clone, gets its size from them.
                BeforeAttachTo = CalculateRectSize;
   
                ellipse.MouseMove += Ellipse_MouseMove;
                ellipse.MouseEnter += Ellipse_MouseEnter;
                ellipse.MouseLeave += Ellipse_MouseLeave;
                ellipse.MouseLeftButtonDown += Ellipse_MouseLeftButtonDown;
                ellipse.MouseLeftButtonUp += Ellipse_MouseLeftButtonUp;
                ellipse.GotMouseCapture += Ellipse_GotMouseCapture;
                // One Delete-key handler serves both the ellipse and the text. They are made
                // focusable because the enter handlers give them keyboard focus and the leave
                // handlers clear it.
                KeyEventHandler keyHandler = (object o, KeyEventArgs e) => 
                {
                    if(e.Key == Key.Delete)
                    {
                        Item1_Click(o,e);
                    }
                };
                ellipse.Focusable = true;
                textBlock.Focusable = true;
                ellipse.KeyDown += keyHandler;
                textBlock.KeyDown += keyHandler;
                
            }
            catch
            { }
        }

        /// <summary>
        /// Leave and release handlers pass true to HideOrShowEllipseCorner, and enter, press and
        /// capture handlers pass false. This one also restores the normal color and stroke width on
        /// the text and ellipse.
        /// </summary>
        private void Rect_MouseLeave(object sender, MouseEventArgs e)
        {
            try
            {
                e.Handled = true;
                this.HideOrShowEllipseCorner(true);
                (Visuals.Where(ele=>ele.VisualElement is MTextBlock).First().VisualElement as MTextBlock).Foreground = SelectedGraphicColor;
                (Visuals.FirstOrDefault(i=>i.VisualElement is Ellipse).VisualElement as Ellipse).Stroke = SelectedGraphicColor;
                (Visuals.FirstOrDefault(i=>i.VisualElement is Ellipse).VisualElement as Ellipse).StrokeThickness = SelectedGraphicWidth;
            }
            catch
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Highlights the ROI while the pointer is over the hover band: it uses the related color
        /// on text and ellipse and a stroke two units wider.
        /// </summary>
        private void Rect_MouseEnter(object sender, MouseEventArgs e)
        {
            try
            {
                e.Handled = true;
                this.HideOrShowEllipseCorner(false);
                (Visuals.Where(ele=>ele.VisualElement is MTextBlock).First().VisualElement as MTextBlock).Foreground = RelateGraphicColor;
                (Visuals.FirstOrDefault(i=>i.VisualElement is Ellipse).VisualElement as Ellipse).Stroke = RelateGraphicColor;
                (Visuals.FirstOrDefault(i=>i.VisualElement is Ellipse).VisualElement as Ellipse).StrokeThickness = SelectedGraphicWidth + 2;
            }
            catch
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Ends any text drag and restores normal colors. The count check matters because deletion
        /// empties Visuals, and First would then throw.
        /// </summary>
        private void TextBlock_MouseLeave(object sender, MouseEventArgs e)
        {
            try
            {
                IsTextBlockMouseDown = false;
                MTextBlock element = e.Source as MTextBlock;
                element.Foreground = SelectedGraphicColor;
                if (Visuals.Count() != 0)
                {
                    (Visuals.First(ele => ele.VisualElement is Ellipse).VisualElement as Ellipse).Stroke = SelectedGraphicColor;
                    (Visuals.First(ele => ele.VisualElement is Ellipse).VisualElement as Ellipse).StrokeThickness = SelectedGraphicWidth;
                }
                Keyboard.ClearFocus();
                e.Handled = true;
            }
            catch { e.Handled = true; }
        }

        /// <summary>
        /// Focusing the text block lets the shared handler receive the Delete key while the pointer
        /// is over the text.
        /// </summary>
        private void TextBlock_MouseEnter(object sender, MouseEventArgs e)
        {
            try
            {
                MTextBlock origin = e.Source as MTextBlock;
                origin.Foreground = RelateGraphicColor;
                (Visuals.First(ele => ele.VisualElement is Ellipse).VisualElement as Ellipse).Stroke = RelateGraphicColor;
                (Visuals.First(ele => ele.VisualElement is Ellipse).VisualElement as Ellipse).StrokeThickness = SelectedGraphicWidth + 2;
                Keyboard.Focus(origin);
                e.Handled = true;
            }
            catch { e.Handled = true; }
        }


        /// <summary>
        /// Corners become visible while the ellipse holds the mouse, and the cursor changes to a
        /// hand.
        /// </summary>
        private void Ellipse_GotMouseCapture(object sender, MouseEventArgs e)
        {
            try
            {
                this.HideOrShowEllipseCorner(false);
                ellipse.Cursor = Cursors.Hand;
                e.Handled = true;
            }
            catch
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Moves only the text block. The canvas-space mouse delta is divided by Parent.Scale to
        /// get translation units, so moving 20 pixels at scale 2 shifts the text by 10.
        /// </summary>
        private void TextBlock_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            try
            {
                if (IsTextBlockMouseDown)
                {
                    if (Visuals.Count > 0)
                    {
                        // Sets IsMTextBlockMoved on the first drag step.
                        if (!IsMTextBlockMoved)
                            IsMTextBlockMoved = true;
                        Point hitPoint2 = e.GetPosition((sender as MTextBlock).Parent as IInputElement);
                        Vector newMousePt = new Vector(hitPoint2.X, hitPoint2.Y);
                        Vector delta = (newMousePt - hitPoint1) / Parent.Scale;

                        Visuals.Where(en => en.VisualElement is MTextBlock).First().TranslationPoint += delta;

                        this.UpdatePosition(Visuals.Where(en => en.VisualElement is MTextBlock).First());

                        hitPoint1 = newMousePt;
                    }
                }
                e.Handled = true;
            }
            catch
            { e.Handled = true; }
        }

        /// <summary>
        /// Releases capture and ends the drag.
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
            { e.Handled = true; }
        }

        /// <summary>
        /// A double click still captures the mouse but does not start a drag.
        /// </summary>
        private void TextBlock_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                IsTextBlockMouseDown = true;
                if (e.ClickCount > 1)
                    IsTextBlockMouseDown = false;
                Mouse.Capture(sender as MTextBlock);
                Point hitPoint = e.GetPosition((sender as MTextBlock).Parent as IInputElement);
                hitPoint1 = new Vector(hitPoint.X, hitPoint.Y);
                e.Handled = true;
            }
            catch
            { e.Handled = true; }
        }

        /// <summary>
        /// 当创建第一个椭圆时，长度为0，无法计算，需要加载父控件时调用
        /// </summary>
        /// <param name="host"></param>
        private void CalculateRectSize(Canvas host)
        {
            // Sizes the ellipse from its corners unless all four coincide. It uses the corner that
            // differs from the ellipse's own position by more than 0.01 on both axes, then makes
            // the hover rectangle rectThickness larger on each axis. Last, the text font is fitted
            // to the host canvas size.
            try
            {
                if (!IsEllipsesSuperPosition(Visuals.Where(en => en.VisualElement is EllipseCorner).ToList()))
                {

                    VisualEntity elliVisual = Visuals.Where(en => en.VisualElement is Ellipse).First();
                    VisualEntity rect = Visuals.Where(en => en.VisualElement is Rectangle).First();//包含这个椭圆的rectangle
                    VisualEntity diagonalEllipse = Visuals.Where(en => Math.Abs(en.TranslationPoint.X - elliVisual.TranslationPoint.X) > 0.01 && Math.Abs(en.TranslationPoint.Y - elliVisual.TranslationPoint.Y) > 0.01 && en.VisualElement is EllipseCorner).First();//这个椭圆的对角点

                    (elliVisual.VisualElement as Ellipse).Width = Math.Abs(GetAbsPosition(diagonalEllipse).X - GetAbsPosition(elliVisual).X);
                    (elliVisual.VisualElement as Ellipse).Height = Math.Abs(GetAbsPosition(diagonalEllipse).Y - GetAbsPosition(elliVisual).Y);
                    //以椭圆作为准，更新外切矩形
                    (rect.VisualElement as Rectangle).Width = (elliVisual.VisualElement as Ellipse).Width + rectThickness;
                    (rect.VisualElement as Rectangle).Height = (elliVisual.VisualElement as Ellipse).Height + rectThickness;

                }
                VisualEntity textVisual = Visuals.Where(en => en.VisualElement is MTextBlock).FirstOrDefault();
                if (textVisual != null)
                {
                    (textVisual.VisualElement as MTextBlock).FontSize = FontSizeSetting.GetFontSizeToFit(host.Width, host.Height);
                }
            }
            catch
            { }
        }

        /// <summary>
        /// Returns true when every corner shares one X and one Y value, which means a zero-size
        /// ellipse. An empty list gives zero distinct values and returns false.
        /// </summary>
        private bool IsEllipsesSuperPosition(IList<VisualEntity> ellipseList)
        {
            bool result = false;
            List<double> ellipse_X_Positions = new List<double>();
            List<double> ellipse_Y_Positions = new List<double>();
            foreach (VisualEntity elliVisual in ellipseList)
            {
                if (elliVisual.VisualElement is EllipseCorner)
                {
                    ellipse_X_Positions.Add(elliVisual.TranslationPoint.X);
                    ellipse_Y_Positions.Add(elliVisual.TranslationPoint.Y);

                }
            }
            if (ellipse_X_Positions.Distinct().Count() == 1 && ellipse_Y_Positions.Distinct().Count() == 1)
                result = true;
            return result;
        }
        /// <summary>
        /// Returns the source itself when all corners coincide. Otherwise it returns the first
        /// corner whose X and Y both differ exactly from the source, or null when there is none.
        /// </summary>
        private VisualEntity GetDiagonalEllipsePoint(IList<VisualEntity> ellipseList, VisualEntity source)
        {
            double sourcePositionX = source.TranslationPoint.X;//传进来那个椭圆的X
            double sourcePositionY = source.TranslationPoint.Y;//传进来那个椭圆的y
            if (IsEllipsesSuperPosition(ellipseList))
            {

                return source;
            }
            else
            {
                double xEllipse = 0, yEllipse = 0;
                VisualEntity diagonalEllipsePoint = null;
                foreach (VisualEntity elliVisual in ellipseList)
                {
                    if (elliVisual.VisualElement is EllipseCorner)
                    {

                        xEllipse = elliVisual.TranslationPoint.X;
                        yEllipse = elliVisual.TranslationPoint.Y;
                        if (xEllipse != sourcePositionX && yEllipse != sourcePositionY)
                        {

                            diagonalEllipsePoint = elliVisual;//对角点
                            break;
                        }

                    }

                }
                return diagonalEllipsePoint;
            }
        }
        #region FusionSceneObj
        /// <summary>
        /// Converts each visual from canvas space to the old viewport, scales it, converts it back
        /// into the new viewport's canvas space, and positions it there. The hover rectangle is
        /// then rebuilt around the ellipse.
        /// </summary>
        public override void LayoutChanged(double scale, Size OldViewPort, Size NewViewPort)
        {
            foreach (VisualEntity visual in Visuals)
            {
                Vector viewPortNewPosition = Parent.ToViewPortPosition(visual.TranslationPoint, OldViewPort);
                Vector newImagePosition = viewPortNewPosition * scale;
                Vector newCanvasPoint = Parent.ToCanvasPosition(newImagePosition, NewViewPort);
                visual.TranslationPoint = newCanvasPoint;
                UpdatePosition(visual, NewViewPort);
            }
            UpdateRectPosition();
        }

        /// <summary>
        /// Resizes only visuals that allow scaling, by the ratio of the new scale to the old one,
        /// and repositions every visual. For example, going from scale 1 to 2 turns a 40-wide
        /// ellipse into 80 and rectThickness from 30 into 60.
        /// </summary>
        public override void ScaleBy(double oldScale)
        {
            #region Slower algorithm that scales AND translates
            foreach (VisualEntity visual in Visuals)
            {
                if (visual.CanScale)
                {
                    FrameworkElement feVisual = visual.VisualElement as FrameworkElement;
                    feVisual.Width *= Parent.Scale / oldScale;
                    feVisual.Height *= Parent.Scale / oldScale;
                }
                UpdatePosition(visual);
            }
            rectThickness = rectThickness * Parent.Scale / oldScale;
            UpdateRectPosition();
            #endregion
        }

        /// <summary>
        /// Moves every visual through GetRotateEllipseCorner, then moves the ellipse onto the
        /// corner that GetLeftTopVisual picks and places it on the canvas at that absolute
        /// position.
        /// </summary>
        public override void RotateBy(bool isRotation)
        {
            foreach (VisualEntity visual in Visuals)
            {
                visual.TranslationPoint = GetRotateEllipseCorner(visual);
                this.UpdatePosition(visual);
            }
            this.Visuals.First(i => i.VisualElement is Ellipse).TranslationPoint
                = GetLeftTopVisual(Visuals.Where(ele => ele.VisualElement is EllipseCorner).ToList()).TranslationPoint;
            Vector vector;
            vector = GetAbsPosition(Visuals.First(i => i.VisualElement is Ellipse));
            Canvas.SetLeft(Visuals.First(i => i.VisualElement is Ellipse).VisualElement as Ellipse, vector.X);
            Canvas.SetTop(Visuals.First(i => i.VisualElement is Ellipse).VisualElement as Ellipse, vector.Y);

            // The diagonal corner is one that differs from the ellipse position by more than 0.01
            // on both axes. If none exists, as with a zero-size ellipse, the size and hover band
            // are left as they are.
            VisualEntity DiagonalEllipse = Visuals.OfType<VisualEntity>().Where(ell => Math.Abs(ell.TranslationPoint.Y - Visuals.First(i => i.VisualElement is Ellipse).TranslationPoint.Y) > 0.01 && Math.Abs(ell.TranslationPoint.X - Visuals.First(i => i.VisualElement is Ellipse).TranslationPoint.X) > 0.01 && ell.VisualElement is EllipseCorner).FirstOrDefault();
            {
                if (DiagonalEllipse == null)
                    return;
                (Visuals.First(i => i.VisualElement is Ellipse).VisualElement as Ellipse).Width = Math.Abs(DiagonalEllipse.TranslationPoint.X - Visuals.First(i => i.VisualElement is Ellipse).TranslationPoint.X) * Parent.Scale;
                (Visuals.First(i => i.VisualElement is Ellipse).VisualElement as Ellipse).Height = Math.Abs(DiagonalEllipse.TranslationPoint.Y - Visuals.First(i => i.VisualElement is Ellipse).TranslationPoint.Y) * Parent.Scale;
                UpdateRectPosition();
            }
        }

        public override object Clone()
        {
            // The copy is built by the constructor at this ellipse's X and Y, so its Visuals list
            // has the same order and each index can be copied one to one.
            FusionSceneEllipse fse = new FusionSceneEllipse(new Vector(X, Y));
            for (int i = 0; i < Visuals.Count; i++)
            {
                fse.Visuals[i].CanScale = Visuals[i].CanScale;
                fse.Visuals[i].TranslationPoint = Visuals[i].TranslationPoint;
                if (Visuals[i].VisualElement is Ellipse)
                {
                    (fse.Visuals[i].VisualElement as Ellipse).Height = (Visuals[i].VisualElement as Ellipse).Height;
                    (fse.Visuals[i].VisualElement as Ellipse).Width = (Visuals[i].VisualElement as Ellipse).Width;
                    (fse.Visuals[i].VisualElement as Ellipse).Stroke = (Visuals[i].VisualElement as Ellipse).Stroke;
                    (fse.Visuals[i].VisualElement as Ellipse).Fill = (Visuals[i].VisualElement as Ellipse).Fill;
                    (fse.Visuals[i].VisualElement as Ellipse).StrokeThickness = (Visuals[i].VisualElement as Ellipse).StrokeThickness;
                }
                else if (Visuals[i].VisualElement is EllipseCorner)
                {
                    (fse.Visuals[i].VisualElement as EllipseCorner).X1 = (Visuals[i].VisualElement as EllipseCorner).X1;
                    (fse.Visuals[i].VisualElement as EllipseCorner).Y1 = (Visuals[i].VisualElement as EllipseCorner).Y1;
                    (fse.Visuals[i].VisualElement as EllipseCorner).EllipseRadius = (Visuals[i].VisualElement as EllipseCorner).EllipseRadius;
                    (fse.Visuals[i].VisualElement as EllipseCorner).Fill = (Visuals[i].VisualElement as EllipseCorner).Fill;
                    (fse.Visuals[i].VisualElement as EllipseCorner).Stroke = (Visuals[i].VisualElement as EllipseCorner).Stroke;
                    (fse.Visuals[i].VisualElement as EllipseCorner).StrokeThickness = (Visuals[i].VisualElement as EllipseCorner).StrokeThickness;
                }
                else if ((Visuals[i].VisualElement is MTextBlock))
                {
                    (fse.Visuals[i].VisualElement as MTextBlock).Text = (Visuals[i].VisualElement as MTextBlock).Text;
                    (fse.Visuals[i].VisualElement as MTextBlock).Foreground = (Visuals[i].VisualElement as MTextBlock).Foreground;
                    (fse.Visuals[i].VisualElement as MTextBlock).FlowDirection = (Visuals[i].VisualElement as MTextBlock).FlowDirection;
                    (fse.Visuals[i].VisualElement as MTextBlock).VerticalAlignment = (Visuals[i].VisualElement as MTextBlock).VerticalAlignment;
                    (fse.Visuals[i].VisualElement as MTextBlock).TextAlignment = (Visuals[i].VisualElement as MTextBlock).TextAlignment;
                    (fse.Visuals[i].VisualElement as MTextBlock).FontFamily = (Visuals[i].VisualElement as MTextBlock).FontFamily;
                    (fse.Visuals[i].VisualElement as MTextBlock).FontStyle = (Visuals[i].VisualElement as MTextBlock).FontStyle;
                    (fse.Visuals[i].VisualElement as MTextBlock).FontWeight = (Visuals[i].VisualElement as MTextBlock).FontWeight;
                    (fse.Visuals[i].VisualElement as MTextBlock).FontStretch = (Visuals[i].VisualElement as MTextBlock).FontStretch;
                    (fse.Visuals[i].VisualElement as MTextBlock).InfoMode = (Visuals[i].VisualElement as MTextBlock).InfoMode;
                }
            }
            // Corners on the copy are handled as they are after a leave or release.
            fse.HideOrShowEllipseCorner(true);
            return fse;
        }
        #endregion

        /// <summary>
        /// Removes the whole ROI when its width or height is zero. The guard stops it when there is
        /// no parent or Visuals is already empty, because both the release and leave handlers of a
        /// corner can call it.
        /// </summary>
        private void ClearZeroEllipse()
        {
            if (ellipse.Height == 0 || ellipse.Width == 0)
            {
                if (Parent == null || Visuals.Count == 0)
                    return;
                this.Parent.SceneObjList.Remove(this);
                // The canvas is taken from the first visual's parent before Visuals is cleared.
                DetachFrom((Visuals.FirstOrDefault().VisualElement as FrameworkElement).Parent as Canvas);
                Visuals.Clear();
            }
        }
        private void Elli_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                Isdown = false;
                // Releasing a handle is the point where a never-resized ellipse gets removed.
                ClearZeroEllipse();
                HideOrShowEllipseCorner(true);
                (e.Source as EllipseCorner).ReleaseMouseCapture();
                e.Handled = true;
            }
            catch
            { e.Handled = true; }
        }

        private void Elli_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                Mouse.Capture(sender as EllipseCorner);
                Point hitPoint = e.GetPosition((sender as EllipseCorner).Parent as IInputElement);
                // The press position is converted through Parent.GetHitPoint, so later deltas use
                // the same units as TranslationPoint.
                this.hitPoint = this.Parent.GetHitPoint(hitPoint);
                Isdown = true;
                // A double click does not start a corner drag.
                if (e.ClickCount > 1)
                    Isdown = false;
                e.Handled = true;
            }
            catch
            { e.Handled = true; }
        }

        /// <summary>
        /// Resizes the box by moving the dragged corner. The two corners that share one of its
        /// coordinates follow on one axis, and the opposite corner stays fixed. Then the ellipse,
        /// statistics and hover band are updated.
        /// </summary>
        private void Elli_MouseMove(object sender, MouseEventArgs e)
        {
            try
            {
                EllipseCorner corner = e.Source as EllipseCorner;
                corner.Cursor = Cursors.Cross;
                if (e.LeftButton == MouseButtonState.Pressed)
                {
                    // A new ellipse is resized on its first move even without a press on a handle.
                    if (Isdown || IsDrawing)
                    {
                        Point hitPoint2 = e.GetPosition((sender as EllipseCorner).Parent as IInputElement);
                        Point newMousePt = this.Parent.GetHitPoint(hitPoint2);
                        Vector delta = newMousePt - this.hitPoint;
                        var element = Visuals.First(x => x.VisualElement == corner);//移动的点
                        // The comparison with double.Epsilon is in effect exact equality; it works
                        // because corners are only ever moved by the same deltas. When all four
                        // coincide during drawing, the first other corner is taken here.
                        var sameXCorner = Visuals.OfType<VisualEntity>().First(ell => Math.Abs(ell.TranslationPoint.X - element.TranslationPoint.X) < double.Epsilon && ell.VisualElement != corner && ell.VisualElement is EllipseCorner);//与移动点x坐标相同的对角点
                        if (sameXCorner == null)
                            return;

                        // The corner that shares the dragged corner's Y must differ from the one
                        // found for X, so coinciding corners still give three distinct partners.
                        var sameYCorner = Visuals.OfType<VisualEntity>().First(ell => Math.Abs(ell.TranslationPoint.Y - element.TranslationPoint.Y) < double.Epsilon && ell.VisualElement != corner && ell.VisualElement is EllipseCorner && ell != sameXCorner);
                        if (sameYCorner == null)
                            return;
                        var remainingCorners = Visuals.Where(en => en.VisualElement is EllipseCorner).ToList();
                        remainingCorners.Remove(element); remainingCorners.Remove(sameYCorner); remainingCorners.Remove(sameXCorner);
                        // After removing the dragged corner and its two partners, the one left is
                        // the diagonal opposite, which stays fixed.
                        VisualEntity oppositeCorner = remainingCorners.First();

                        Vector oppositePosition = oppositeCorner.TranslationPoint;//右下角点
                        double posXEllipCorner = element.TranslationPoint.X + delta.X;
                        double posYEllipCorner = element.TranslationPoint.Y + delta.Y;
                        // X and Y take the smaller of the new corner and the opposite corner on
                        // each axis, which keeps them at the box's top-left. For example, with
                        // corners at (0,0) and (10,8), dragging (10,8) keeps X and Y at (0,0).
                        if (posXEllipCorner > oppositePosition.X)
                        {
                            this.x = oppositePosition.X;
                        }
                        else
                        {
                            this.x = posXEllipCorner;
                        }
                        if (posYEllipCorner > oppositePosition.Y)
                        {
                            this.y = oppositePosition.Y;
                        }
                        else
                        {
                            this.y = posYEllipCorner;
                        }
                        // For example, dragging the corner at (0,0) by (2,3) in a box from (0,0)
                        // to (10,8) moves it to (2,3). The corner at (0,8) moves to (2,8), the one
                        // at (10,0) moves to (10,3), and (10,8) stays.
                        element.TranslationPoint += delta;
                        sameXCorner.TranslationPoint += new Vector(delta.X, 0);
                        sameYCorner.TranslationPoint += new Vector(0, delta.Y);

                        // The ellipse is anchored at the top-left computed above, and every visual
                        // is then repositioned.
                        Visuals.First(i => i.VisualElement is Ellipse).TranslationPoint = new Vector(X, Y);
                        foreach (VisualEntity ving in Visuals)
                        {
                            this.UpdatePosition(ving);
                        }
                        // Width and height come from the screen positions that GetAbsPosition
                        // gives for the dragged and opposite corners.
                        this.ellipse.Width = Math.Abs(GetAbsPosition(element).X - GetAbsPosition(oppositeCorner).X);
                        this.ellipse.Height = Math.Abs(GetAbsPosition(element).Y - GetAbsPosition(oppositeCorner).Y);
                        // Moves the anchor forward so the next step's delta is taken from this
                        // position.
                        this.hitPoint = newMousePt;
                        CalculateStatisticInformation(Visuals.First(i => i.VisualElement is Ellipse), ellipse.Width, ellipse.Height);

                        UpdateRectPosition();
                        // On the first drawing move the mouse is captured by this corner and
                        // drawing mode changes into a normal corner drag.
                        if (IsDrawing == true)
                        {
                            Mouse.Capture(corner);
                            this.IsDrawing = false;
                            Isdown = true;
                        }
                        isMove = false;
                    }
                }
                e.Handled = true;
            }
            catch
            { e.Handled = true; }
        }

        /// <summary>
        /// Resets the statistics, then checks the ellipse box against the image. A box that is
        /// partly outside shows asterisks. Otherwise it computes area and perimeter from the
        /// Clipper intersection and samples pixels for mean, SD, min and max. The width and height
        /// passed in are screen sizes; they are divided by Parent.Scale to match the units of the
        /// image position.
        /// </summary>
        private void CalculateStatisticInformation(VisualEntity rect, double width, double height)
        {
            AreaOfPixelInRectangle = 0;
            PerimOfPixelInRectangle = 0;
            MeanValueOfPixelInEllipse = 0;
            SDOfPixelInEllipse = 0;
            MaxValueOfPixelInEllipse = -1000000;
            MinValueOfPixelInEllipse = 1000000;
            string text = "";
            MTextBlock TextBlock = Visuals.Where(en => en.VisualElement is MTextBlock).First().VisualElement as MTextBlock;
            FusionSceneImg imageScene = Parent.SceneObjList.OfType<FusionSceneImg>().First();
            double imageWidth = imageScene.Width / Parent.Scale;
            double imageHeight = imageScene.Height / Parent.Scale;

            double rectWidth = width / Parent.Scale;
            double rectHeight = height / Parent.Scale;
            // Image and ellipse sizes are both in translation units here, divided by Parent.Scale.
            bool isRectangleOutside = IsRectangleOutside(imageScene.Visuals.First<VisualEntity>(), rect, imageWidth, imageHeight, rectWidth, rectHeight);

            if (isRectangleOutside)
            {
                text = "Area: ***\r\n";
                text += "SD: ***\r\n";
                text += "Max: ***\r\n";
                text += "Min: ***\r\n";
                text += "Mean: ***\r\n";
                TextBlock.Text = text;
            }
            else
            {
                // LeftTopPoint is set here from the rotated image vertex. FindLeftTopValue and
                // FindRightBottomValue subtract it, so they must run after this line.
                Vector actualPosition = GetRotationImageVertex(imageScene.Visuals.First().TranslationPoint, imageWidth, imageHeight, this.Parent.ImageRotationAngle);
                this.LeftTopPoint = GetAbsPosition(actualPosition);
                double left = actualPosition.X;
                double top = actualPosition.Y;
                if (Parent.ImageRotationAngle % 180 != 0)//旋转画布后，这也要重新获取图片的 height 和width
                {
                    double tmp0 = imageWidth;
                    imageWidth = imageHeight;
                    imageHeight = tmp0;
                }
                // ClipperLib's IntPoint holds integer coordinates, so fractional image and box
                // positions are cut to whole units. The outside test has already passed, so the
                // intersection is the box itself in those units.
                CreateClip(left, top, imageWidth, imageHeight);
                List<List<IntPoint>> subject = CreateSubject(rect.TranslationPoint.X, rect.TranslationPoint.Y, rectWidth, rectHeight);
                List<List<IntPoint>> output = new List<List<IntPoint>>();
                Clipper c = new Clipper();
                c.AddPaths(subject, PolyType.ptSubject, true);//Subject寄存椭圆的坐标
                c.AddPaths(clip, PolyType.ptClip, true);//clip 寄存图片的坐标
                c.Execute(ClipType.ctIntersection, output);
                foreach (List<IntPoint> path in output)// output 寄存clip变换后和subject交集的坐标
                {
                    // Area and perimeter are estimated from each result path's extents as an
                    // ellipse, not from the polygon's shape.
                    AreaOfPixelInRectangle += CalculateArea(path);
                    PerimOfPixelInRectangle += CalculatePerim(path);
                }
                #region 图片信息计算
                DicomImageDto imageDto = imageScene.GetOriginalImageDto();
                int pColumns = imageDto.Width;
                int pRows = imageDto.Height;
                double pPixelSpacingRow = imageScene.GetPixelSpacingRow();
                int pPixelRepresentation = imageDto.PixelRepresentation;
                double pRescaleIntercept = imageDto.RescaleIntercept;
                double pRescaleSlope = imageDto.RescaleSlope;
                // pRatio is the image control's width over the image's column count. For example,
                // with pRatio 2 and spacing 0.5, an area of 400 becomes 400 / 4 × 0.25 = 25 and a
                // perimeter of 80 becomes 80 / 2 × 0.5 = 20.
                double pRatio = imageScene.GetUserControl().Width / imageDto.Width;
                AreaOfPixelInRectangle = AreaOfPixelInRectangle / (pRatio * pRatio) * (pPixelSpacingRow * pPixelSpacingRow);
                PerimOfPixelInRectangle = PerimOfPixelInRectangle / pRatio * pPixelSpacingRow;
                // With an empty intersection no pixels are sampled, so mean and SD are zero and
                // min and max keep their reset values.
                if (output.Count() == 0)
                {
                    MeanValueOfPixelInEllipse = 0;
                    SDOfPixelInEllipse = 0;
                }
                else
                {
                    // DICOM Pixel Representation 1 means samples are stored as signed
                    // two's-complement values, so a short buffer is read. Any other value uses
                    // unsigned shorts.
                    if (pPixelRepresentation == 1)
                    {
                        CalculateSignedParameter(output.First(), TransferToSignedImageData(imageScene),
                        pRatio, pRows, pColumns, AreaOfPixelInRectangle);
                    }
                    else
                    {
                        CalculateUnSignedParameter(output.First(), TransferToUnsignedImageData(imageScene),
                        pRatio, pRows, pColumns, AreaOfPixelInRectangle);
                    }
                }
                #endregion
                // Signed data reports modality values through slope and intercept. The SD, a
                // deviation, takes the slope only.
                if (pPixelRepresentation == 1)
                {
                    text = "Area: " + AreaOfPixelInRectangle.ToString("0.00") + "mm²\r\n";
                    text = text + "SD: " + (SDOfPixelInEllipse * pRescaleSlope).ToString("0.00") + "\r\n";
                    text = text + "Max: " + (MaxValueOfPixelInEllipse * pRescaleSlope + pRescaleIntercept).ToString("0.00") + "\r\n";
                    text = text + "Min: " + (MinValueOfPixelInEllipse * pRescaleSlope + pRescaleIntercept).ToString("0.00") + "\r\n";
                    text = text + "Mean: " + (MeanValueOfPixelInEllipse * pRescaleSlope + pRescaleIntercept).ToString("0.00") + "\r\n";
                    TextBlock.Text = text;
                }
                else
                {
                    // Each unsigned statistic, SD included, goes through
                    // FuseStatics.CalculateSUValueFromPixel with the image dataset. A value whose
                    // conversion returns false is shown as 0.
                    double MaxValueOfSUEllipse = 0;
                    double MinValueOfSUEllipse = 0;
                    double SDOfSUEllipse = 0;
                    double MeanValueOfSUEllipse = 0;
                    double tmpVal;
                    if (FuseStatics.CalculateSUValueFromPixel(new DicomFuserInfo(imageScene.GetDatasetByRef()), MaxValueOfPixelInEllipse, out tmpVal))
                        MaxValueOfSUEllipse = tmpVal;
                    if (FuseStatics.CalculateSUValueFromPixel(new DicomFuserInfo(imageScene.GetDatasetByRef()), MinValueOfPixelInEllipse, out tmpVal))
                        MinValueOfSUEllipse = tmpVal;
                    if (FuseStatics.CalculateSUValueFromPixel(new DicomFuserInfo(imageScene.GetDatasetByRef()), MeanValueOfPixelInEllipse, out tmpVal))
                        MeanValueOfSUEllipse = tmpVal;
                    if (FuseStatics.CalculateSUValueFromPixel(new DicomFuserInfo(imageScene.GetDatasetByRef()), SDOfPixelInEllipse, out tmpVal))
                        SDOfSUEllipse = tmpVal;
                    text = "Area: " + AreaOfPixelInRectangle.ToString("0.00") + "mm²\r\n";
                    text = text + "SD: " + SDOfSUEllipse.ToString("0.00") + "\r\n";
                    text = text + "Max: " + MaxValueOfSUEllipse.ToString("0.00") + "\r\n";
                    text = text + "Min: " + MinValueOfSUEllipse.ToString("0.00") + "\r\n";
                    text = text + "Mean: " + MeanValueOfSUEllipse.ToString("0.00") + "\r\n";
                    TextBlock.Text = text;

                }
            }
        }

        /// <summary>
        /// Returns true when any edge of the ellipse box lies beyond the image. For example, with
        /// the image at (0,0) and 512 wide, a box at X 500 with width 20 reaches 520 and counts as
        /// outside. Both X and Y are compared against the image's position after rotation.
        /// </summary>
        private bool IsRectangleOutside(VisualEntity image, VisualEntity rect
            , double imageWidth, double imageHeight, double rectWidth, double rectHeight)
        {
            Vector actualPosition;
            if (imageWidth != imageHeight)//正方形时旋转没有意义
            {
                actualPosition = GetRotationImageVertex(image.TranslationPoint, imageWidth, imageHeight, Parent.ImageRotationAngle);
            }
            else actualPosition = image.TranslationPoint;
            // At 90 or 270 degrees the image's width and height trade places before the bounds are
            // compared.
            if (Parent.ImageRotationAngle % 180 != 0)//旋转后交换长宽
            {
                double tmp = imageWidth;
                imageWidth = imageHeight;
                imageHeight = tmp;
            }
            return rect.TranslationPoint.X < actualPosition.X || rect.TranslationPoint.X + rectWidth > actualPosition.X + imageWidth
                || rect.TranslationPoint.Y < actualPosition.Y || rect.TranslationPoint.Y + rectHeight > actualPosition.Y + imageHeight;
        }

        /// <summary>
        /// Replaces the shared clip with one four-point path, top-left, top-right, bottom-right and
        /// bottom-left, in the same winding as CreateSubject uses.
        /// </summary>
        private void CreateClip(double leftOfImage, double topOfImage, double imageWidth, double imageHeight)
        {
            clip.Clear();
            clip.Add(new System.Collections.Generic.List<IntPoint>(4));
            clip[0].Add(new IntPoint(leftOfImage, topOfImage));
            clip[0].Add(new IntPoint(leftOfImage + imageWidth, topOfImage));
            clip[0].Add(new IntPoint(leftOfImage + imageWidth, topOfImage + imageHeight));
            clip[0].Add(new IntPoint(leftOfImage, topOfImage + imageHeight));
        }

        /// <summary>
        /// Top-left of the ellipse box in translation units, as kept by corner drags or set at
        /// creation.
        /// </summary>
        public override double X
        {
            get { return x; }
        }

        public override double Y
        {
            get { return y; }
        }

        /// <summary>
        /// Width and Height are the ellipse shape's on-screen sizes, not values divided by the
        /// scale.
        /// </summary>
        public override double Width
        {
            get { return (Visuals.First(i => i.VisualElement is Ellipse).VisualElement as Ellipse).Width; }
        }

        public override double Height
        {
            get { return (Visuals.First(i => i.VisualElement is Ellipse).VisualElement as Ellipse).Height; }
        }


        public override int LayerNumber
        {
            get { return 1; }
        }

        /// <summary>
        /// Builds the Clipper subject as a single four-point path for the ellipse's box, in the
        /// same point order as CreateClip.
        /// </summary>
        private List<List<IntPoint>> CreateSubject(double rectX, double rectY, double rectWidth, double rectHeight)
        {
            List<List<IntPoint>> subject = new System.Collections.Generic.List<System.Collections.Generic.List<IntPoint>>(1);
            subject.Add(new System.Collections.Generic.List<IntPoint>(4));
            subject[0].Add(new IntPoint(rectX, rectY));
            subject[0].Add(new IntPoint(rectX + rectWidth, rectY));
            subject[0].Add(new IntPoint(rectX + rectWidth, rectY + rectHeight));
            subject[0].Add(new IntPoint(rectX, rectY + rectHeight));
            return subject;
        }

        /// <summary>
        /// Takes the path's extents after converting them to image-relative positions. Both
        /// branches reduce to π × the shorter side + 2 × the difference of the sides. For example,
        /// 10 by 4 gives π × 4 + 12 ≈ 24.57, and a 10 by 10 circle gives π × 10.
        /// </summary>
        private double CalculatePerim(List<IntPoint> path)
        {
            double result = 0;
            IntPoint leftTopPoint = FindLeftTopValue(path);
            IntPoint rightBottomPoint = FindRightBottomValue(path);
            double ellipseHeight = Math.Abs(rightBottomPoint.Y - leftTopPoint.Y);
            double ellipseWidth = Math.Abs(rightBottomPoint.X - leftTopPoint.X);
            if (ellipseHeight < ellipseWidth)
            {
                result = Math.PI * ellipseHeight + 2 * (ellipseWidth - ellipseHeight);
            }
            else
            {
                result = Math.PI * ellipseWidth - 2 * (ellipseWidth - ellipseHeight);
            }
            return result;
        }

        /// <summary>
        /// Uses π × width × height / 4, the area of an ellipse inscribed in the path's bounding
        /// box. For example, 10 by 4 gives about 31.42.
        /// </summary>
        private double CalculateArea(List<IntPoint> path)
        {
            double result = 0;
            IntPoint leftTopPoint = FindLeftTopValue(path);
            IntPoint rightBottomPoint = FindRightBottomValue(path);
            double ellipseHeight = Math.Abs(rightBottomPoint.Y - leftTopPoint.Y);
            double ellipseWidth = Math.Abs(rightBottomPoint.X - leftTopPoint.X);
            result = Math.PI * ellipseHeight * ellipseWidth / 4;
            return result;
        }

        /// <summary>
        /// Walks every integer position in the ellipse's box relative to the image's top-left and
        /// keeps those strictly inside the ellipse equation. Each kept position is mapped to a row
        /// and column of the rotated unsigned buffer, and the sums are collected.
        /// </summary>
        private void CalculateUnSignedParameter(List<IntPoint> path, IList<ushort> unSignedImageData,
double pRatio, int pRows, int pColumns, double pArea)
        {
            FusionSceneImg imageScene = Parent.SceneObjList.OfType<FusionSceneImg>().First();
            pRatio = 1;
            double valuesAdded = 0;
            int ValidValueNumber = 0;
            List<ushort> listOfPixValue = new List<ushort>();

            IntPoint leftTopPoint = FindLeftTopValue(path);
            IntPoint rightBottomPoint = FindRightBottomValue(path);
            // When rotated by 90 or 270 degrees, the row stride of the rotated buffer equals the
            // original row count, and its row count the original column count.
            if (Parent.ImageRotationAngle % 180 != 0)
            {
                int temp = pColumns;
                pColumns = pRows;
                pRows = temp;
            }
            // ellipseHeight is the vertical extent, which pairs with i (rows) in the test below.
            // ellipseWidth likewise pairs with j (columns).
            int ellipseHeight = (int)Math.Ceiling((rightBottomPoint.Y - leftTopPoint.Y) / pRatio);
            // ellipseHeight / 2 and ellipseWidth / 2 are integer divisions, so a 7-unit side gives
            // a half-axis of 3. A half-axis of 0 makes the test divide by zero and give infinity
            // or NaN, so no position passes.
            int ellipseWidth = (int)Math.Ceiling((rightBottomPoint.X - leftTopPoint.X) / pRatio);
            int ellipseCenterY = (int)Math.Ceiling((rightBottomPoint.Y + leftTopPoint.Y) / 2 / pRatio);
            int ellipseCenterX = (int)Math.Ceiling((rightBottomPoint.X + leftTopPoint.X) / 2 / pRatio);
            // Rows run from the rounded-up top to one below the rounded-up bottom, and columns
            // likewise, so the far edge is never sampled.
            for (int i = (int)Math.Ceiling(leftTopPoint.Y / pRatio); i < (int)Math.Ceiling(rightBottomPoint.Y / pRatio); i++)
            {
                for (int j = (int)Math.Ceiling(leftTopPoint.X / pRatio); j < (int)Math.Ceiling(rightBottomPoint.X / pRatio); j++)
                {
                    if (Math.Pow(i - ellipseCenterY, 2) / Math.Pow(ellipseHeight / 2, 2) + Math.Pow(j - ellipseCenterX, 2) / Math.Pow(ellipseWidth / 2, 2) < 1)
                    {
                        // Removes the source offset, scales by the source size and spans rows − 1
                        // steps, then rounds. For example, with height 512, offset 0, scale 1 and
                        // 512 rows, position 128 gives 128 / 512 × 511 = 127.75, which rounds to
                        // 128.
                        double imageToCanvasY = i - imageScene.Height * imageScene.Parent.RoiSrcOffset.Y;
                        double imageToCanvasX = j - imageScene.Width * imageScene.Parent.RoiSrcOffset.X;
                        int row = (int)Math.Round(imageToCanvasY / (imageScene.Height * imageScene.Parent.RoiSrcScale.Y) * (pRows - 1));
                        int col = (int)Math.Round(imageToCanvasX / (imageScene.Width * imageScene.Parent.RoiSrcScale.X) * (pColumns - 1));
                        // Positions that map outside the buffer are skipped and are not counted.
                        if (row >= pRows || row < 0 || col >= pColumns || col < 0)
                            continue;
                        int pixelIndex = row * pColumns + col;
                        ValidValueNumber = ValidValueNumber + 1;
                        valuesAdded = valuesAdded + unSignedImageData[pixelIndex];//汇总库内坐标所有的值
                        listOfPixValue.Add(unSignedImageData[pixelIndex]);
                    }
                }
            }
            // The mean is rounded to two places before the variance is summed. The SD divides by
            // the full count. For example, 10, 12 and 14 give mean 12, a squared-deviation sum of
            // 8 and an SD of √(8/3) ≈ 1.63.
            if (ValidValueNumber != 0)
            {
                MeanValueOfPixelInEllipse = valuesAdded / ValidValueNumber;//平均数
                MeanValueOfPixelInEllipse = Math.Round(MeanValueOfPixelInEllipse, 2);
                double variance = 0;
                for (int i = 0; i < listOfPixValue.Count(); i++)
                {
                    variance = variance + (listOfPixValue[i] - MeanValueOfPixelInEllipse)
                        * (listOfPixValue[i] - MeanValueOfPixelInEllipse);
                }
                MinValueOfPixelInEllipse = listOfPixValue.Min();
                MaxValueOfPixelInEllipse = listOfPixValue.Max();
                SDOfPixelInEllipse = Math.Sqrt(variance / listOfPixValue.Count());//标准差
                SDOfPixelInEllipse = Math.Round(SDOfPixelInEllipse, 2);
            }
        }

        /// <summary>
        /// Same sampling as the unsigned version, but over the signed buffer, so negative stored
        /// values stay negative in the sum, the minimum and the maximum.
        /// </summary>
        private void CalculateSignedParameter(List<IntPoint> path, IList<short> SignedImageData,
        double pRatio, int pRows, int pColumns, double pArea)
        {
            FusionSceneImg imageScene = Parent.SceneObjList.OfType<FusionSceneImg>().First();
            pRatio = 1;
            double valuesAdded = 0;
            int ValidValueNumber = 0;
            List<short> listOfPixValue = new List<short>();

            IntPoint leftTopPoint = FindLeftTopValue(path);
            IntPoint rightBottomPoint = FindRightBottomValue(path);
            // The same 90 or 270 degree swap of rows and columns as in the unsigned version
            // applies to the rotated signed buffer.
            if (Parent.ImageRotationAngle % 180 != 0)
            {
                int temp = pColumns;
                pColumns = pRows;
                pRows = temp;
            }
            int ellipseHeight = (int)Math.Ceiling((rightBottomPoint.Y - leftTopPoint.Y) / pRatio);
            int ellipseWidth = (int)Math.Ceiling((rightBottomPoint.X - leftTopPoint.X) / pRatio);
            int ellipseCenterY = (int)Math.Ceiling((rightBottomPoint.Y + leftTopPoint.Y) / 2 / pRatio);
            int ellipseCenterX = (int)Math.Ceiling((rightBottomPoint.X + leftTopPoint.X) / 2 / pRatio);
            for (int i = (int)Math.Ceiling(leftTopPoint.Y / pRatio); i < (int)Math.Ceiling(rightBottomPoint.Y / pRatio); i++)
            {
                for (int j = (int)Math.Ceiling(leftTopPoint.X / pRatio); j < (int)Math.Ceiling(rightBottomPoint.X / pRatio); j++)
                {
                    // The same integer half-axis test as in the unsigned version; a half-axis of 0
                    // lets no position pass.
                    if (Math.Pow(i - ellipseCenterY, 2) / Math.Pow(ellipseHeight / 2, 2) + Math.Pow(j - ellipseCenterX, 2) / Math.Pow(ellipseWidth / 2, 2) < 1)
                    {
                        double imageToCanvasY = i - imageScene.Height * imageScene.Parent.RoiSrcOffset.Y;
                        double imageToCanvasX = j - imageScene.Width * imageScene.Parent.RoiSrcOffset.X;
                        int row = (int)Math.Round(imageToCanvasY / (imageScene.Height * imageScene.Parent.RoiSrcScale.Y) * (pRows - 1));
                        int col = (int)Math.Round(imageToCanvasX / (imageScene.Width * imageScene.Parent.RoiSrcScale.X) * (pColumns - 1));
                        if (row >= pRows || row < 0 || col >= pColumns || col < 0)
                            continue;
                        int pixelIndex = row * pColumns + col;
                        ValidValueNumber = ValidValueNumber + 1;
                        valuesAdded = valuesAdded + SignedImageData[pixelIndex];//汇总库内坐标所有的值
                        listOfPixValue.Add(SignedImageData[pixelIndex]);
                    }
                }
            }
            // The same mean rounding and divide-by-count SD as in the unsigned version.
            if (ValidValueNumber != 0)
            {
                MeanValueOfPixelInEllipse = valuesAdded / ValidValueNumber;//平均数
                MeanValueOfPixelInEllipse = Math.Round(MeanValueOfPixelInEllipse, 2);
                double variance = 0;
                for (int i = 0; i < listOfPixValue.Count(); i++)
                {
                    variance = variance + (listOfPixValue[i] - MeanValueOfPixelInEllipse)
                        * (listOfPixValue[i] - MeanValueOfPixelInEllipse);
                }
                MinValueOfPixelInEllipse = listOfPixValue.Min();
                MaxValueOfPixelInEllipse = listOfPixValue.Max();
                SDOfPixelInEllipse = Math.Sqrt(variance / listOfPixValue.Count());//标准差
                SDOfPixelInEllipse = Math.Round(SDOfPixelInEllipse, 2);
            }
        }

        /// <summary>
        /// Takes the smallest X and Y of the path, converts them with GetAbsPosition and subtracts
        /// LeftTopPoint. The result is the box corner relative to the image's top-left in integer
        /// coordinates.
        /// </summary>
        private IntPoint FindLeftTopValue(List<IntPoint> path)
        {
            long left = path.Min(item => item.X);  long top = path.Min(item => item.Y);
            Vector absPosition = GetAbsPosition(new Vector(left, top));
            FusionSceneImg imageScene = Parent.SceneObjList.OfType<FusionSceneImg>().First();
            return new IntPoint(absPosition.X - LeftTopPoint.X,absPosition.Y - LeftTopPoint.Y);
        }

        /// <summary>
        /// Same as FindLeftTopValue, but for the largest X and Y of the path.
        /// </summary>
        private IntPoint FindRightBottomValue(List<IntPoint> path)
        {
            long right = path.Max(item => item.X); long bottom = path.Max(item => item.Y);
            Vector absPosition = GetAbsPosition(new Vector(right, bottom));
            FusionSceneImg imageScene = Parent.SceneObjList.OfType<FusionSceneImg>().First();
            return new IntPoint(absPosition.X - LeftTopPoint.X, absPosition.Y - LeftTopPoint.Y);
        }


        /// <summary>
        /// Copies the raw pixel bytes into a ushort buffer in the platform's byte order, two bytes
        /// per sample, then rotates it to the current image angle. Buffer.BlockCopy throws if the
        /// bytes exceed width × height samples.
        /// </summary>
        private IList<ushort> TransferToUnsignedImageData(FusionSceneImg imageScene)
        {
            DicomImageDto imageDto = imageScene.GetOriginalImageDto();
            byte[] pixelData = imageDto.PixelData;
            int width = imageDto.Width, height = imageDto.Height;

            // initialize buffers
            ushort[] unsignedPixels = new ushort[width * height];
            // process as little-endian
            Buffer.BlockCopy(pixelData, 0, unsignedPixels, 0, pixelData.Length);
            
            return GetRotateImage(width, height, Parent.ImageRotationAngle, unsignedPixels);
        }

        /// <summary>
        /// Signed counterpart of TransferToUnsignedImageData; the same bytes are read as shorts so
        /// two's-complement values come out negative.
        /// </summary>
        private IList<short> TransferToSignedImageData(FusionSceneImg imageScene)
        {
            DicomImageDto imageDto = imageScene.GetOriginalImageDto();
            byte[] pixelData = imageDto.PixelData;
            int width = imageDto.Width, height = imageDto.Height;

            // initialize buffers
            short[] signedPixels = new short[width * height];
            // process as little-endian
            Buffer.BlockCopy(pixelData, 0, signedPixels, 0, pixelData.Length);

            return GetRotateImage(width,height,Parent.ImageRotationAngle,signedPixels);
        }
        #region EllipseCorner
        /// <summary>
        /// Leaving a handle restores its stroke, ends any corner drag, and removes the ROI if it
        /// still has no width or height.
        /// </summary>
        private void Elli_MouseLeave(object sender, MouseEventArgs e)
        {
            try
            {
                EllipseCorner eli_source = e.Source as EllipseCorner;
                eli_source.Stroke = SelectedGraphicColor;
                e.Handled = true;
                this.HideOrShowEllipseCorner(true);
                this.Isdown = false;
                ClearZeroEllipse();
            }
            catch
            { e.Handled = true; }
        }

        /// <summary>
        /// The hovered handle gets the related color and a one-unit stroke while all corners are
        /// shown.
        /// </summary>
        private void Elli_MouseEnter(object sender, MouseEventArgs e)
        {
            try
            {
                this.HideOrShowEllipseCorner(false);
                EllipseCorner eli_source = e.Source as EllipseCorner;
                eli_source.Stroke = RelateGraphicColor;
                eli_source.StrokeThickness = 1;
                e.Handled = true;
            }
            catch
            { e.Handled = true; }
        }
        #endregion
        #region Ellipse
        /// <summary>
        /// Ends the whole-ROI drag and releases the mouse.
        /// </summary>
        private void Ellipse_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                this.isMove = false;
                (e.Source as Ellipse).ReleaseMouseCapture();
                e.Handled = true;
                this.HideOrShowEllipseCorner(true);
            }
            catch
            { e.Handled = true; }
        }

        /// <summary>
        /// A double click does not start a move. The press position is kept raw in canvas
        /// coordinates and converted on each move.
        /// </summary>
        private void Ellipse_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                isMove = true;
                if (e.ClickCount > 1)
                    isMove = false;
                Mouse.Capture(e.Source as Ellipse);
                this.RectMoveHitPoint = e.GetPosition((e.Source as Ellipse).Parent as Canvas);
                e.Handled = true;
                this.HideOrShowEllipseCorner(false);
            }
            catch
            { e.Handled = true; }
        }

        /// <summary>
        /// Clearing isMove here stops a drag when the pointer leaves the ellipse. The count check
        /// skips everything once deletion has emptied Visuals.
        /// </summary>
        private void Ellipse_MouseLeave(object sender, MouseEventArgs e)
        {
            try
            {
                isMove = false;
                if (Visuals.Count > 0)
                {
                    e.Handled = true;
                    this.HideOrShowEllipseCorner(true);
                    (Visuals.Where(ele=>ele.VisualElement is MTextBlock).First().VisualElement as MTextBlock).Foreground = SelectedGraphicColor;
                    Ellipse ellipsesou = e.Source as Ellipse;
                    ellipsesou.Stroke = SelectedGraphicColor;
                    ellipsesou.StrokeThickness = SelectedGraphicWidth;
                    Keyboard.ClearFocus();
                }
            }
            catch
            { e.Handled = true; }
        }

        /// <summary>
        /// Highlights the ellipse and text and gives the ellipse keyboard focus so the Delete key
        /// reaches it.
        /// </summary>
        private void Ellipse_MouseEnter(object sender, MouseEventArgs e)
        {
            try
            {
                e.Handled = true;
                this.HideOrShowEllipseCorner(false);
                (Visuals.Where(ele => ele.VisualElement is MTextBlock).First().VisualElement as MTextBlock).Foreground = RelateGraphicColor;
                Ellipse ellipsesou = e.Source as Ellipse;
                ellipsesou.Stroke = RelateGraphicColor;
                ellipsesou.StrokeThickness = SelectedGraphicWidth + 2;
                Keyboard.Focus(ellipsesou);
            }
            catch
            { e.Handled = true; }
        }

        /// <summary>
        /// While isMove is set, moves every visual, including the text and hover band, by the
        /// GetHitPoint difference between the last and current canvas positions. Statistics are
        /// recomputed on every step.
        /// </summary>
        private void Ellipse_MouseMove(object sender, MouseEventArgs e)
        {
            try
            {
                {
                    if (Visuals.Count > 0)
                    {
                        this.HideOrShowEllipseCorner(false);
                        if (isMove == true)
                        {
                            Point newHitPoint1 = e.GetPosition((e.Source as Ellipse).Parent as Canvas);
                            Vector deltaHit = this.Parent.GetHitPoint(newHitPoint1) - this.Parent.GetHitPoint(this.RectMoveHitPoint);
                            foreach (VisualEntity visual1 in Visuals)
                            {
                                visual1.TranslationPoint += deltaHit;
                                this.UpdatePosition(visual1);
                            }
                            this.RectMoveHitPoint = newHitPoint1;
                            e.Handled = true;
                            CalculateStatisticInformation(Visuals.First(i => i.VisualElement is Ellipse), ellipse.Width, ellipse.Height);
                        }
                    }
                }
            }
            catch
            { e.Handled = true; }
        }
        #endregion
        /// <summary>
        /// Places the last Rectangle in Visuals half a band width up and left of the ellipse,
        /// converted to translation units, and makes it one band width larger on each axis. A WPF
        /// stroke is drawn inside the shape's bounds, so the band straddles the ellipse's box
        /// edges. For example, a thickness of 30 at scale 2 gives an offset of 7.5 units, which is
        /// 15 pixels.
        /// </summary>
        private void UpdateRectPosition()
        {
            VisualEntity rect = Visuals.Last(i => i.VisualElement is Rectangle);
            VisualEntity elli = Visuals.First(i => i.VisualElement is Ellipse);
            rect.TranslationPoint = elli.TranslationPoint - new Vector(rectThickness / 2 / Parent.Scale, rectThickness / 2 / Parent.Scale);
            (rect.VisualElement as Rectangle).StrokeThickness = rectThickness;
            (rect.VisualElement as Rectangle).Width = (elli.VisualElement as Ellipse).Width + rectThickness;
            (rect.VisualElement as Rectangle).Height = (elli.VisualElement as Ellipse).Height + rectThickness;
            UpdatePosition(rect);
        }

        /// <summary>
        /// Collects the corners' actual positions and sorts them with PointComparer. It returns
        /// null unless all four exist. Width and height come from the first and last sorted points.
        /// </summary>
        public override string GetString()
        {
            double X = this.LeftTopPoint.X;
            double Y = this.LeftTopPoint.Y;
            List<Vector> ellVisuals = new List<Vector>();
            foreach (VisualEntity vigi in Visuals)
            {
                if (vigi.VisualElement is EllipseCorner)
                {
                    ellVisuals.Add(this.GetActualPosition(vigi.TranslationPoint));
                }
            }
            ellVisuals.Sort(new PointComparer());

            double width = 0; double height = 0;
            Vector textBoxPosition;
            if (ellVisuals.Count < 4)
                return null;
            System.String itemMeta;
            System.String MeanText, SDText, areaText;
            width = Math.Abs(ellVisuals[3].X - ellVisuals[0].X);
            height = Math.Abs(ellVisuals[3].Y - ellVisuals[0].Y);
            textBoxPosition = GetActualPosition(Visuals.Where(ele => ele.VisualElement is MTextBlock).FirstOrDefault().TranslationPoint);
            // The text block is split into lines and rebuilt as the Mean and SD lines joined by a
            // comma, then the Area line on a new line. A missing label leaves an empty part.
            MeanText = (Visuals.Where(ele => ele.VisualElement is MTextBlock).FirstOrDefault().VisualElement as MTextBlock).Text;
            string[] allText = System.Text.RegularExpressions.Regex.Split(MeanText, "\r\n", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            MeanText = allText.Where<string>(item => item.Contains("Mean")).FirstOrDefault<string>()
                + "," + allText.Where<string>(item => item.Contains("SD")).FirstOrDefault<string>()
                + "\r\n" + allText.Where<string>(item => item.Contains("Area")).FirstOrDefault<string>();
            // Fields, in order: the first point's offsets, width and height times
            // FusionSceneObj.Rate, four half-size points built from the sorted corners, the text
            // position three times, then the statistics text, ending with a slash and a backslash.
            itemMeta = GetOffsetX(ellVisuals[0].X)
                + "/" + GetOffsetY(ellVisuals[0].Y)
                + "/" + ((width)*FusionSceneObj.Rate).ToString()
                + "/" + ((height)*FusionSceneObj.Rate).ToString()
                + "/" + GetOffsetX(ellVisuals[0].X + width / 2)
                + "/" + GetOffsetY(ellVisuals[0].Y)
                + "/" + GetOffsetX(ellVisuals[0].X)
                + "/" + GetOffsetY(ellVisuals[0].Y + height / 2)
                + "/" + GetOffsetX(ellVisuals[1].X)
                + "/" + GetOffsetY(ellVisuals[1].Y + height / 2)
                + "/" + GetOffsetX(ellVisuals[2].X + width / 2)
                + "/" + GetOffsetY(ellVisuals[3].Y)
                + "/" + GetOffsetX(textBoxPosition.X)
                + "/" + GetOffsetY(textBoxPosition.Y)
                + "/" + GetOffsetX(textBoxPosition.X)
                + "/" + GetOffsetY(textBoxPosition.Y)
                + "/" + GetOffsetX(textBoxPosition.X)
                + "/" + GetOffsetY(textBoxPosition.Y)
                + "/" + MeanText + "/\\";
            return itemMeta;
        }
    }
}
