/*
 * Draws an elliptical threshold region on a fusion image canvas and reports SD, Max, Min and Mean
 * for the pixels inside it that reach the popup slider's value. The tool is made of several
 * visuals: a zero-sized canvas that holds green pixel markers, a transparent thick rectangle used
 * as a hover band, the ellipse, a statistics text block, and four corner handles. Dragging a
 * corner resizes the ellipse, dragging the ellipse moves every visual, and dragging the label
 * moves only the label. Hovering any part shows the shared popup slider, whose callback recomputes
 * the statistics. CalculateStatisticInformation clips the ellipse box against the image, sets
 * LeftTopPoint, and then hands the overlap to the signed or unsigned pixel scan, which reads
 * LeftTopPoint through FindLeftTopValue and FindRightBottomValue.
 */
using FusionSubstrate.Fuser;
using FusionSubstrate.Views;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Linq;
using Melvevan.WS.Model;
using LocalizationHelper;
using System.Windows.Threading;
using ClipperLib;

namespace ViewerControlLayout.ROIModels
{
    public class FusionSceneThreshold:FusionSceneObj
    {
        #region params
        /// <summary>
        /// How long the popup slider stays up on hover, in milliseconds. It must be a constant
        /// because it is also the default argument of PoppingThresholdSlider.
        /// </summary>
        private const double gPoppingIntervalMs = 5000.0;
        private bool _isAnatomical = false;
        /// <summary>
        /// Slider range, unit and default threshold for the current image kind. They start at the
        /// functional-image values, and the IsAnatomical setter swaps them.
        /// </summary>
        private double gPopupMinimum = 0.0;
        private double gPopupMaximum = 20.0;
        private string gUnit = "SUV";
        /// <summary>
        /// Value that the IsAnatomical setter copies into Threshold, so the slider opens at 4 SUV
        /// or 0 HU.
        /// </summary>
        private double gDefaultThreshold = 4.0;
        #endregion

        #region  properties
        /// <summary>
        /// 一个标志位,判断图像属性
        /// true为解剖影像,false为功能影像
        /// </summary>
        public bool IsAnatomical
        {
            get { return _isAnatomical; }
            set
            {
                _isAnatomical = value;
                // Anatomical images use a range of -1000 to 1000 HU with a default of 0.
                // Functional images use 0 to 20 SUV with a default of 4.
                if (_isAnatomical)
                {
                    gPopupMinimum = -1000.0;
                    gPopupMaximum = 1000.0;
                    gUnit = "HU";
                    gDefaultThreshold = 0;
                }
                else 
                {
                    gPopupMinimum = 0.0;
                    gPopupMaximum = 20.0;
                    gUnit = "SUV";
                    gDefaultThreshold = 4.0;
                }
                // Runs on every assignment, even when the value is unchanged, so setting
                // IsAnatomical always resets Threshold to the default for that kind.
                Threshold = gDefaultThreshold;
            }
        }

        /// <summary>
        /// Starts at the functional default of 4.0. The slider callback updates it after refreshing
        /// the statistics, and ConfigureParams reads it as the slider's start value. The pixel
        /// scans read the slider's own GetValue instead.
        /// </summary>
        public double Threshold
        {
            get; set;
        } = 4.0;

        /// <summary>
        /// Supplies the per-pixel threshold test: SUV conversion for unsigned data, or rescale
        /// slope and intercept for signed data. While it is null, no pixel passes, so no markers
        /// are drawn and Min and Max fall back to 0.
        /// </summary>
        public DicomFuserInfo RelatedDcmInfo { get; set; }
        #endregion

        #region private members
        /// <summary>
        /// Single closed path holding the image rectangle. CreateClip rebuilds it on each
        /// statistics pass before Clipper reads it.
        /// </summary>
        List<List<IntPoint>> clip = new List<List<IntPoint>>(1);
        /// <summary>
        /// Stroke width of the invisible rectangle, and the amount by which that rectangle is wider
        /// and taller than the ellipse. ScaleBy multiplies it by the zoom ratio.
        /// </summary>
        private double rectThickness = 30;
        Ellipse ellipse;
        Rectangle rect;
        /// <summary>
        /// Drag state is kept per handle kind. IsTextBlockMouseDown and hitPoint1 serve the label.
        /// Isdown and hitPoint serve the corners. isMove and RectMoveHitPoint serve the whole
        /// ellipse.
        /// </summary>
        bool IsTextBlockMouseDown = false;
        Vector hitPoint1;
        Point TextBlockHitPoint;
        Point hitPoint;
        Point RectMoveHitPoint;
        bool Isdown = false;
        /// <summary>
        /// True from construction, so the first left-button move over a corner resizes the ellipse
        /// without a prior press on that corner. Elli_MouseMove clears it after that first move.
        /// </summary>
        public bool IsDrawing = true;
        /// <summary>
        /// Top-left of the ellipse in translation units, returned by X and Y. Only the constructor
        /// and Elli_MouseMove write these fields.
        /// </summary>
        double x;
        double y;
        double PerimOfPixelInRectangle = 0;//矩形包围盒的周长
        double AreaOfPixelInRectangle = 0;//矩形包围盒的面积
        double MeanValueOfPixelInEllipse = 0;//椭圆内像素的均值
        double SDOfPixelInEllipse = 0;//椭圆内像素的均方差
        /// <summary>
        /// Sentinels reset before every statistics pass. The pixel scans replace them with the real
        /// extremes, or with 0 when no pixel is counted.
        /// </summary>
        int MaxValueOfPixelInEllipse = -1000000;
        int MinValueOfPixelInEllipse = 1000000;
        bool isMove = false;
        #endregion

        #region events

        /// <summary>
        /// Deletes the tool. It removes every visual from the ellipse's parent canvas, empties
        /// Visuals, removes itself from the scene list and closes the shared slider. The Delete-key
        /// handler also calls it, and any exception is swallowed.
        /// </summary>
        private void Item1_Click(object sender, RoutedEventArgs e)
        {
            try
             { 
                Canvas canvasParent = ellipse.Parent as Canvas;
                // Assumes every visual shares the ellipse's parent canvas. A visual hosted
                // elsewhere would stay on screen.
                foreach (var obj in Visuals)
                {
                    canvasParent.Children.Remove(obj.VisualElement as UIElement);
                }
                Visuals.Clear();
                Parent.SceneObjList.Remove(this);

                //
                // 关闭阈值滑块
                //
                PopupThresholdSlider.GetInstance().Close();
            }
            catch { }
        }

        /// <summary>
        /// The transparent rectangle acts as a band around the ellipse. Leaving it restores the
        /// normal colour and stroke width of the label and the ellipse.
        /// </summary>
        void Rect_MouseLeave(object sender, MouseEventArgs e)
        {
            try
            {
                e.Handled = true;
                // Leave and release handlers pass true, while enter, press and move handlers pass
                // false.
                HideOrShowEllipseCorner(true);
                (Visuals.Where(ele => ele.VisualElement is MTextBlock).First().VisualElement as MTextBlock).Foreground = this.SelectedGraphicColor;
                (Visuals.FirstOrDefault(i => i.VisualElement is Ellipse).VisualElement as Ellipse).Stroke = SelectedGraphicColor;
                (Visuals.FirstOrDefault(i => i.VisualElement is Ellipse).VisualElement as Ellipse).StrokeThickness = SelectedGraphicWidth;
            }
            catch
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Entering the band highlights the label and ellipse with RelateGraphicColor and a stroke
        /// two units thicker, then shows and docks the slider.
        /// </summary>
        void Rect_MouseEnter(object sender, MouseEventArgs e)
        {
            try
            {
               e.Handled = true;
                HideOrShowEllipseCorner(false);
                // This inner try lets the slider still pop up when restyling fails, for example
                // when the label or ellipse visual cannot be found.
                try
                {
                    (Visuals.Where(ele => ele.VisualElement is MTextBlock).First().VisualElement as MTextBlock).Foreground = this.RelateGraphicColor;
                    (Visuals.FirstOrDefault(i => i.VisualElement is Ellipse).VisualElement as Ellipse).Stroke = RelateGraphicColor;
                    (Visuals.FirstOrDefault(i => i.VisualElement is Ellipse).VisualElement as Ellipse).StrokeThickness = SelectedGraphicWidth + 2;
                }catch { }
                PoppingThresholdSlider(gPoppingIntervalMs);
                DockThresholdSlider();
            }
            catch
            {
                e.Handled = true;
            }

        }

        /// <summary>
        /// Ends any label drag and drops keyboard focus, so the Delete key stops reaching this tool
        /// once the pointer leaves the label.
        /// </summary>
        void TextBlock_MouseLeave(object sender, MouseEventArgs e)
        {
            try
            {

                IsTextBlockMouseDown = false;
                MTextBlock text = e.Source as MTextBlock;
                text.Foreground = SelectedGraphicColor;

                // Visuals is empty after the tool is deleted. This check skips restyling the
                // ellipse in that case.
                if (Visuals.Count() != 0)
                {
                    (Visuals.Where(ele => ele.VisualElement is Ellipse).First().VisualElement as Ellipse).Stroke = this.SelectedGraphicColor;
                    (Visuals.Where(ele => ele.VisualElement is Ellipse).First().VisualElement as Ellipse).StrokeThickness = this.SelectedGraphicWidth;
                }
                Keyboard.ClearFocus();
                e.Handled = true;
            }
            catch {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Gives the label keyboard focus, so the Delete handler attached to its KeyDown fires
        /// while the pointer is over it.
        /// </summary>
        void TextBlock_MouseEnter(object sender, MouseEventArgs e)
        {
            try
            {
                MTextBlock text = e.Source as MTextBlock;
                text.Foreground = this.RelateGraphicColor;
                (Visuals.Where(ele => ele.VisualElement is Ellipse).First().VisualElement as Ellipse).Stroke = this.RelateGraphicColor;
                (Visuals.Where(ele => ele.VisualElement is Ellipse).First().VisualElement as Ellipse).StrokeThickness = SelectedGraphicWidth + 2;
                PoppingThresholdSlider(gPoppingIntervalMs);
                DockThresholdSlider();
                Keyboard.Focus(text);
                e.Handled = true;
            }
            catch
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Fires when the ellipse takes mouse capture in Ellipse_MouseLeftButtonDown. It switches
        /// the ellipse cursor to a hand for the move drag.
        /// </summary>
        void Ellipse_GotMouseCapture(object sender, MouseEventArgs e)
        {
            try
            {
                HideOrShowEllipseCorner(false);
                this.ellipse.Cursor = Cursors.Hand;
                e.Handled = true;
            }
            catch
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Moves only the label. The position change in the parent's coordinates is divided by
        /// Parent.Scale to get translation units. For example, a 20-unit move at scale 2 adds 10 to
        /// the label's TranslationPoint.
        /// </summary>
        void TextBlock_MouseMove(object sender, MouseEventArgs e)
        {
            try
            {
                if (IsTextBlockMouseDown && Visuals.Count() > 0)
                {
                    // IsMTextBlockMoved is set on the first real move and never cleared here.
                    if (!IsMTextBlockMoved) IsMTextBlockMoved = true;
                    var hitPoint2=e.GetPosition((sender as MTextBlock).Parent as IInputElement);
                    var AfterMove = new Vector(hitPoint2.X ,hitPoint2.Y) ;
                    Vector delta = (AfterMove - hitPoint1) / Parent.Scale;
                    Visuals.Where(en => en.VisualElement is MTextBlock).First().TranslationPoint += delta;
                    UpdatePosition(Visuals.Where(en => en.VisualElement is MTextBlock).First());
                    // Storing the latest position makes each delta incremental rather than
                    // measured from the press point.
                    hitPoint1 = AfterMove;
                }
                e.Handled = true;
            }
            catch
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Ends the label drag and releases the capture taken in TextBlock_MouseLeftButtonDown.
        /// </summary>
        void TextBlock_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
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
        /// A double click captures the mouse but leaves the drag flag false, so the following moves
        /// do not shift the label.
        /// </summary>
        void TextBlock_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                IsTextBlockMouseDown = true;
                if (e.ClickCount > 1) IsTextBlockMouseDown = false;
                Mouse.Capture(sender as MTextBlock);
                var hitPoint = e.GetPosition((sender as MTextBlock).Parent as IInputElement);
                hitPoint1 = new Vector(hitPoint.X, hitPoint.Y);
                e.Handled = true;
            }
            catch
            {
                e.Handled = true;
            }
        }
        #endregion

        /// <summary>
        /// Builds the visuals in a fixed order: Canvas, Rectangle, Ellipse, MTextBlock, then four
        /// EllipseCorner handles. Clone copies properties by index and depends on this order. Any
        /// exception is swallowed, which can leave a partly built tool.
        /// </summary>
        public FusionSceneThreshold(Vector startPoint)
        {
            try
            {
                #region 椭圆阈值工具由四个部分叠加而成
                //包围盒1
                Visuals.Add(Create<Canvas>(startPoint, true));
                // The marker canvas has zero size and 0.8 opacity. The pixel scans add green dots
                // to it and position them relative to its Canvas.Left and Canvas.Top.
                Canvas canvas = Visuals.Last().VisualElement as Canvas;
                canvas.Width = canvas.Height = 0;
                canvas.Opacity = 0.8;
                //包围盒2
                Visuals.Add(Create<Rectangle>(startPoint,true));
                rect = Visuals.Last().VisualElement as Rectangle;
                rect.StrokeThickness = rectThickness;
                rect.Stroke = Brushes.Transparent;
                rect.MouseEnter += Rect_MouseEnter;
                rect.MouseLeave += Rect_MouseLeave;
                //椭圆
                Visuals.Add(Create<Ellipse>(startPoint, true));
                ellipse = Visuals.Last().VisualElement as Ellipse;

                #region new 加入右键菜单
                // The same menu, with Delete and graphics-property items, is later assigned to the
                // label as well.
                ellipse.ContextMenu = new ContextMenu();
                MenuItem t1= new MenuItem();                           //删除菜单项
                t1.Header = TranslationManager.Instance.TranslationProvider.Translate("DeleteKey").ToString();
                t1.FontSize = 14;
                t1.Click += Item1_Click;
                ellipse.ContextMenu.Items.Add(t1);
                MenuItem t3 = CreateGraphicsPropertyMenuItem();
                ellipse.ContextMenu.Items.Add(t3);
                #endregion
                //文本框
                Vector v = new Vector(-70, 70);
                // Subtracting (-70, 70) places the label 70 units right of and 70 units above the
                // start point. For example, a start of (100, 200) puts it at (170, 130).
                Visuals.Add(Create<MTextBlock>(startPoint - v, false));
                MTextBlock text = Visuals.Last().VisualElement as MTextBlock;
                text.Foreground = this.SelectedGraphicColor;
                text.Margin = new System.Windows.Thickness(5, 5, 5, 0);
                text.FontFamily = new FontFamily("Segoe UI");

                text.MouseLeftButtonDown += TextBlock_MouseLeftButtonDown;
                text.MouseLeftButtonUp += TextBlock_MouseLeftButtonUp;
                text.MouseMove += TextBlock_MouseMove;
                text.MouseEnter += TextBlock_MouseEnter;
                text.MouseLeave += TextBlock_MouseLeave;
                text.ContextMenu = this.ellipse.ContextMenu;
                #endregion

                hitPoint = new Point(startPoint.X, startPoint.Y);
                // The ellipse starts at zero size. ClearZeroEllipse removes the whole tool if it
                // is still zero wide or tall when a corner is released or left.
                ellipse.Width = 0;
                ellipse.Height = 0;
                ellipse.StrokeThickness = this.SelectedGraphicWidth;
                ellipse.Stroke = SelectedGraphicColor;

                // All four corners start at startPoint, so IsEllipsesSuperPosition stays true
                // until the first drag. Elli_MouseMove tells the corners apart by their shared X
                // and Y values.
                for (int i = 0; i < 4; i++)
                {
                    //四个角落圆点
                    Visuals.Add(Create<EllipseCorner>(startPoint,false));
                    EllipseCorner elli = Visuals.Last().VisualElement as EllipseCorner;
                    elli.X1 = 0;
                    elli.Y1 = 0;
                    elli.Stroke = SelectedGraphicColor;
                    elli.Fill = Brushes.PaleGreen;
                    elli.MouseEnter += Elli_MouseEnter;
                    elli.MouseLeave += Elli_MouseLeave;
                    elli.MouseLeftButtonDown += Elli_MouseLeftButtonDown;
                    elli.MouseMove += Elli_MouseMove;
                    elli.MouseLeftButtonUp += Elli_MouseLeftButtonUp;
                }
                x = startPoint.X;
                y = startPoint.Y;
                // Registered as BeforeAttachTo, so sizes and font are fitted to the host canvas.
                BeforeAttachTo = CalculateRectSize;
                ellipse.MouseMove += Ellipse_MouseMove;
                ellipse.MouseEnter += Ellipse_MouseEnter;
                ellipse.MouseLeave += Ellipse_MouseLeave;
                ellipse.MouseLeftButtonDown += Ellipse_MouseLeftButtonDown;
                ellipse.MouseLeftButtonUp += Ellipse_MouseLeftButtonUp;
                //新增,使脱离焦点能有变化
                ellipse.GotMouseCapture += Ellipse_GotMouseCapture;

                //
                //获取键盘按键事件
                //
                KeyEventHandler KeyDownDelHandler = (object o, KeyEventArgs e) =>
                {
                    if (e.Key == Key.Delete)
                    {
                        Item1_Click(o, e);
                    }
                };
                ellipse.Focusable = true;
                text.Focusable = true;
                ellipse.KeyDown += KeyDownDelHandler;
                text.KeyDown += KeyDownDelHandler;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 附加到画布前计算椭圆和矩形包围盒的大小,并调整文本框字号
        /// </summary>
        /// <param name="host"></param>
        private void CalculateRectSize(Canvas host)
        {
            try
            {
                // While all corners coincide, First would find no diagonal corner and throw, so
                // only the font size is fitted.
                if (!IsEllipsesSuperPosition(Visuals.Where(en => en.VisualElement is EllipseCorner).ToList()))
                {
                    VisualEntity elliVisual = Visuals.Where(en => en.VisualElement is Ellipse).First();
                    VisualEntity rectVisual = Visuals.Where(en => en.VisualElement is Rectangle).First();
                    VisualEntity diagonalVisual = Visuals.Where(en => Math.Abs(en.TranslationPoint.X - elliVisual.TranslationPoint.X) > 0.01 && Math.Abs(en.TranslationPoint.Y - elliVisual.TranslationPoint.Y) > 0.01 && en.VisualElement is EllipseCorner).First();
                    (elliVisual.VisualElement as Ellipse).Width = Math.Abs(GetAbsPosition(diagonalVisual).X - GetAbsPosition(elliVisual).X);
                    (elliVisual.VisualElement as Ellipse).Height = Math.Abs(GetAbsPosition(diagonalVisual).Y - GetAbsPosition(elliVisual).Y);
                    (rectVisual.VisualElement as Rectangle).Width = (elliVisual.VisualElement as Ellipse).Width + rectThickness;
                    (rectVisual.VisualElement as Rectangle).Height = (elliVisual.VisualElement as Ellipse).Height + rectThickness;
                }
                // The label's font size is fitted to the host canvas whether or not the ellipse
                // was resized.
                var textVisual = Visuals.Where(en => en.VisualElement is MTextBlock).FirstOrDefault();
                if (textVisual != null)
                {
                    (textVisual.VisualElement as MTextBlock).FontSize = FontSizeSetting.GetFontSizeToFit(host.Width, host.Height);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 判断四个角落圆点是否重合
        /// </summary>
        /// <param name="ellipseList"></param>
        /// <returns></returns>
        private bool IsEllipsesSuperPosition(IList<VisualEntity> ellipseList)
        {
            bool isSuperPosition = false;
            List<double> xList = new List<double>();
            List<double> yList = new List<double>();
            foreach (VisualEntity v in ellipseList)
            {
                if (v.VisualElement is EllipseCorner)
                {
                    xList.Add(v.TranslationPoint.X);
                    yList.Add(v.TranslationPoint.Y);
                }
            }
            if (xList.Distinct().Count() == 1 && yList.Distinct().Count() == 1) isSuperPosition = true;
            return isSuperPosition;
        }

        /// <summary>
        /// 寻找与指定圆点处于对角位置的圆点
        /// </summary>
        /// <param name="ellipseList"></param>
        /// <param name="source"></param>
        /// <returns></returns>
        private VisualEntity GetDiagonalEllipsePoint(IList<VisualEntity> ellipseList, VisualEntity source)
        {
            double sourceX = source.TranslationPoint.X;
            double sourceY = source.TranslationPoint.Y;
            if (IsEllipsesSuperPosition(ellipseList))
            {
                return source;
            }
            VisualEntity diagonal = null;
            foreach (VisualEntity v in ellipseList)
            {
                if (v.VisualElement is EllipseCorner)
                {
                    if (v.TranslationPoint.X != sourceX && v.TranslationPoint.Y != sourceY)
                    {
                        diagonal = v;
                        break;
                    }
                }
            }
            return diagonal;
        }

        /// <summary>
        /// 流行式显示滑动阈值工具
        /// </summary>
        /// <param name="pIntervalMs">流人式显示的时间，时间过后阈值工具自动消失</param>
        public void PoppingThresholdSlider(double pIntervalMs = gPoppingIntervalMs)
        {
            // 清空事件句柄，防止重复触发
            PopupThresholdSlider.GetInstance().ClearValueChangedHandler();
            // 配置参数
            PopupThresholdSlider.GetInstance().ConfigureParams(gPopupMinimum, gPopupMaximum,Threshold, gUnit);
            // 配置回调
            PopupThresholdSlider.GetInstance().SetValueChangedHandler((double v) => {
                // 刷新统计信息
                RefreshStatisticInformation();
                //设置阈值
                Threshold = v;
            });
            // This synchronous, empty invoke at Background priority returns only after the
            // dispatcher has run queued work of higher priority, such as layout and rendering.
            // That work completes before the popup is shown.
            Application.Current.Dispatcher.Invoke(DispatcherPriority.Background,new Action(() => { 
            }));
            // 流行式显示
            PopupThresholdSlider.GetInstance().Show(pIntervalMs, null);
            
        }

        /// <summary>
        /// Places the popup at the bottom-left corner, in screen coordinates, of the canvas that
        /// hosts the marker canvas. Nothing happens until the tool is attached to a canvas.
        /// </summary>
        public void DockThresholdSlider()
        {
            var titleElement = Visuals.FirstOrDefault(v => v.VisualElement is Canvas);
            Canvas canvasContainer = (titleElement?.VisualElement as Canvas)?.Parent as Canvas;
            if (canvasContainer != null)
            {
                PopupThresholdSlider.GetInstance().SetPosition(canvasContainer.PointToScreen(new Point(0.0, canvasContainer.Height)));
            }
        }

        /// <summary>
        /// Ends a corner drag and removes the tool if it is still zero-sized. Capture is released
        /// after the removal check.
        /// </summary>
        void Elli_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                Isdown = false;
                //判断该椭圆阈值工具的大小是否为0
                ClearZeroEllipse();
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
        /// hitPoint is converted with Parent.GetHitPoint into the same space as TranslationPoint,
        /// because Elli_MouseMove adds the difference between two such points to corner positions.
        /// </summary>
        void Elli_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                Mouse.Capture(sender as EllipseCorner);
              
                var p = e.GetPosition((sender as EllipseCorner).Parent as IInputElement);
                hitPoint = Parent.GetHitPoint(p);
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
        /// Resizes the ellipse from one corner while the opposite corner stays fixed. A left-button
        /// move acts only during a corner drag, or during the first draw while IsDrawing is still
        /// set.
        /// </summary>
        void Elli_MouseMove(object sender, MouseEventArgs e)
        {
            try
            {
                var source = e.Source as EllipseCorner;
                source.Cursor = Cursors.Cross;
                if (e.LeftButton == MouseButtonState.Pressed)
                {
                    if (Isdown || IsDrawing)
                    {
                        try
                        {
                            var pos = e.GetPosition((sender as EllipseCorner).Parent as IInputElement);
                            Point hitPoint2 = Parent.GetHitPoint(pos);
                            Vector delta = hitPoint2 - hitPoint;

                            // First throws InvalidOperationException when no corner matches. The
                            // inner catch absorbs that, and the move is ignored.
                            var element = Visuals.First(x => x.VisualElement == source);
                            // This is the corner sharing the dragged corner's X value. Exact
                            // comparison holds because paired corners always receive the same
                            // delta component.
                            var tempElement1 = Visuals.OfType<VisualEntity>()
                                .First(ell => Math.Abs(ell.TranslationPoint.X - element.TranslationPoint.X) < double.Epsilon && ell.VisualElement != source && ell.VisualElement is EllipseCorner);
                            if (tempElement1 == null) return;
                            // This is the corner sharing the dragged corner's Y value. Excluding
                            // tempElement1 keeps it distinct when all four corners coincide at the
                            // start of drawing.
                            var tempElement2 = Visuals.OfType<VisualEntity>()
                                .First(ell => Math.Abs(ell.TranslationPoint.Y - element.TranslationPoint.Y) < double.Epsilon && ell.VisualElement != source && ell.VisualElement is EllipseCorner && ell != tempElement1);
                            if (tempElement2 == null) return;
                            var EllipseList = Visuals.Where(en => en.VisualElement is EllipseCorner).ToList();
                            EllipseList.Remove(element);
                            EllipseList.Remove(tempElement1);
                            EllipseList.Remove(tempElement2);
                            // After the dragged corner and its two neighbours are removed, only
                            // the opposite corner remains in the list.
                            var LastElement = EllipseList.First();
                            var LastTrans = LastElement.TranslationPoint;
                            var NewPosX = element.TranslationPoint.X + delta.X;
                            var NewPosY = element.TranslationPoint.Y + delta.Y;
                            // The new top-left is the per-axis minimum of the moved corner and the
                            // fixed corner. For example, with the fixed corner at (100, 100) and a
                            // move from (150, 150) by (-80, 10), x becomes 70 and y becomes 100.
                            if (NewPosX > LastTrans.X) x = LastTrans.X;
                            else x = NewPosX;
                            if (NewPosY > LastTrans.Y) y = LastTrans.Y;
                            else y = NewPosY;

                            // The neighbours take only the matching delta component, so the four
                            // corners keep forming an axis-aligned box.
                            element.TranslationPoint += delta;
                            tempElement1.TranslationPoint += new Vector(delta.X, 0);
                            tempElement2.TranslationPoint += new Vector(0, delta.Y);

                            // X and Y, just recomputed, anchor the ellipse at the box's top-left
                            // whichever corner is being dragged.
                            Visuals.First(i => i.VisualElement is Ellipse).TranslationPoint = new Vector(this.X, this.Y);


                            foreach (VisualEntity v in Visuals)
                            {
                                //让其余控件跟随TranslationPoint移动
                                UpdatePosition(v);
                            }
                            // The size is measured between the dragged corner and the fixed corner
                            // in canvas units, after UpdatePosition has placed them.
                            ellipse.Width = Math.Abs(GetAbsPosition(element).X - GetAbsPosition(LastElement).X);
                            ellipse.Height = Math.Abs(GetAbsPosition(element).Y - GetAbsPosition(LastElement).Y);
                            hitPoint = hitPoint2;

                            // Statistics and markers are recomputed on every resize step, not only
                            // on release.
                            CalculateStatisticInformation(Visuals.First(i => i.VisualElement is Ellipse), ellipse.Width, ellipse.Height);
                            UpdateRectPosition();
                        }
                        catch (Exception) {
                        }
                        // The first drawing move captures the corner, so later moves arrive even
                        // outside it. It then hands control to the normal Isdown drag.
                        if (IsDrawing)
                        {
                            Mouse.Capture(source);
                            IsDrawing = false;
                            Isdown = true;
                        }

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
        //刷新上次计算的统计数据
        public void RefreshStatisticInformation()
        {
            // The slider callback calls this with the current ellipse size. The pixel scans read
            // the slider's live value rather than Threshold.
            CalculateStatisticInformation(Visuals.First(i => i.VisualElement is Ellipse), ellipse.Width, ellipse.Height);
        }
        /// <summary>
        /// 计算滑动阈值后的统计信息
        /// </summary>
        /// <param name="rect">ellipse对象</param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        private void CalculateStatisticInformation(VisualEntity rect, double width, double height)
        {
            #region 变量重置
            // The reset matters because the outside-image branch returns early, and the scans add
            // to the area and perimeter fields.
            AreaOfPixelInRectangle = 0;
            PerimOfPixelInRectangle = 0;
            MeanValueOfPixelInEllipse = 0;
            SDOfPixelInEllipse = 0;
            MaxValueOfPixelInEllipse = -1000000;
            MinValueOfPixelInEllipse = 1000000;
            #endregion

            string labelText = "";
            MTextBlock text = Visuals.Where(en => en.VisualElement is MTextBlock).First().VisualElement as MTextBlock;
            // The first FusionSceneImg in the scene is the measured image. First throws when the
            // scene holds none.
            var image = Parent.SceneObjList.OfType<FusionSceneImg>().First();
            var imageWidth = image.Width / Parent.Scale;
            var imageHeight = image.Height / Parent.Scale;
            // The ellipse size is in canvas units, while TranslationPoint is not scaled. Dividing
            // by Parent.Scale puts both sides of the containment test in translation units.
            var rectWidth = width / Parent.Scale;
            var rectHeight = height / Parent.Scale;
            // If any part of the ellipse box leaves the image, all four figures show asterisks and
            // the old markers are cleared. The box must lie fully inside the image before pixels
            // are counted.
            if (IsRectangleOutside(image.Visuals.First(), rect, imageWidth, imageHeight, rectWidth, rectHeight))
            {
                labelText += "SD: ***\r\n";
                labelText += "Max: ***\r\n";
                labelText += "Min: ***\r\n";
                labelText += "Mean: ***\r\n";
                text.Text = labelText;
                var titleElement= Visuals.FirstOrDefault(v => v.VisualElement is Canvas);
                (titleElement?.VisualElement as Canvas)?.Children.Clear();
                return;
            }
            Vector vector = GetRotationImageVertex(image.Visuals.First().TranslationPoint, imageWidth, imageHeight, Parent.ImageRotationAngle);

            // LeftTopPoint is the image's top-left in control coordinates. FindLeftTopValue and
            // FindRightBottomValue subtract it to get image-relative positions.
            LeftTopPoint = GetAbsPosition(vector);
            var leftOfImage = vector.X;
            var topOfImage = vector.Y;

            // At 90 or 270 degrees the displayed image is transposed, so its width and height swap
            // before the clip rectangle is built.
            if (Parent.ImageRotationAngle % 180 != 0)
            {
                double temp = imageWidth;
                imageWidth = imageHeight;
                imageHeight = temp;
            }

            CreateClip(leftOfImage, topOfImage, imageWidth, imageHeight);

            var firstSubject = CreateSubject(rect.TranslationPoint.X, rect.TranslationPoint.Y, rectWidth, rectHeight);
            List<List<IntPoint>> solution = new List<List<IntPoint>>();
            Clipper c = new Clipper();
            c.AddPaths(firstSubject, PolyType.ptSubject, true);
            c.AddPaths(this.clip, PolyType.ptClip, true);
            // Two axis-aligned rectangles intersect in at most one rectangle. Since the box
            // already lies inside the image, the solution is that box.
            c.Execute(ClipType.ctIntersection, solution);
            foreach (var path in solution) {
                AreaOfPixelInRectangle += CalculateArea(path);
                PerimOfPixelInRectangle += CalculatePerim(path);
            }

            DicomImageDto originalImageDto = image.GetOriginalImageDto();
            int pColumns = originalImageDto.Width;
            int pRows = originalImageDto.Height;
            double pixelSpacing = originalImageDto.PixelSpacingRow;//像素间的距离
            int pixelRepresentation = originalImageDto.PixelRepresentation;
            double RescaleIntercept = originalImageDto.RescaleIntercept;
            double RescaleSlope = originalImageDto.RescaleSlope;
            // Ratio of the control's width to the original pixel width. For example, a 1024-unit
            // control over 512 pixels gives 2, so the area is divided by 4 and the perimeter by 2.
            double imageScale = image.GetUserControl().Width / originalImageDto.Width;
             AreaOfPixelInRectangle = AreaOfPixelInRectangle / imageScale / imageScale;
            PerimOfPixelInRectangle /= imageScale;

            if (solution.Count() == 0) {
                MeanValueOfPixelInEllipse = 0;
                SDOfPixelInEllipse = 0;
            }
            else
            {
                // DICOM Pixel Representation 1 marks two's-complement signed samples. Any other
                // value takes the unsigned path.
                if (pixelRepresentation == 1)
                {
                    CalculateSignedParameter(solution.First(), TransferToSignedImageData(image), imageScale, pRows, pColumns, AreaOfPixelInRectangle);
                    }
                else {
                   
                    CalculateUnSignedParameter(solution.First(), TransferToUnsignedImageData(image), imageScale, pRows, pColumns, AreaOfPixelInRectangle);
                }
                    
            }
            if (pixelRepresentation == 1)//signed
            { 
                // Slope and intercept are applied to every figure but SD. An SD is a spread, so it
                // takes the slope only. Example: SD 5, slope 1, intercept -1024 shows 5.00.
                labelText += "SD: " + (SDOfPixelInEllipse * RescaleSlope).ToString("0.00") + "\r\n";
                labelText += "Max: " + (MaxValueOfPixelInEllipse * RescaleSlope + RescaleIntercept) .ToString("0.00")+ "\r\n";
                labelText += "Min: " + (MinValueOfPixelInEllipse * RescaleSlope + RescaleIntercept).ToString("0.00") + "\r\n";
                labelText += "Mean: " + (MeanValueOfPixelInEllipse * RescaleSlope + RescaleIntercept).ToString("0.00") + "\r\n";
                text.Text = labelText;
            }
            else
            {
                // Each figure stays 0.00 when FuseStatics cannot convert it to SUV from the
                // image's own dataset.
                var maxSUV = 0.0;
                var minSUV = 0.0;
                var meanSUV = 0.0;
                var sdSUV = 0.0;
                double outSU;
                if (FuseStatics.CalculateSUValueFromPixel(new DicomFuserInfo(image.GetDatasetByRef()), MaxValueOfPixelInEllipse, out outSU))
                    maxSUV = outSU;
                if (FuseStatics.CalculateSUValueFromPixel(new DicomFuserInfo(image.GetDatasetByRef()), MinValueOfPixelInEllipse, out outSU))
                    minSUV = outSU;
                if (FuseStatics.CalculateSUValueFromPixel(new DicomFuserInfo(image.GetDatasetByRef()), MeanValueOfPixelInEllipse, out outSU))
                    meanSUV = outSU;
                if (FuseStatics.CalculateSUValueFromPixel(new DicomFuserInfo(image.GetDatasetByRef()), SDOfPixelInEllipse, out outSU))
                    sdSUV = outSU;

                    labelText += "SD: " + sdSUV.ToString("0.00") + "\r\n";
                    labelText += "Max: " + maxSUV.ToString("0.00") + "\r\n";
                    labelText += "Min: " + minSUV.ToString("0.00") + "\r\n";
                    labelText += "Mean: " + meanSUV.ToString("0.00") + "\r\n";
                    text.Text = labelText;
            }
        }

        /// <summary>
        /// 判断矩形包围盒是否在图片外侧
        /// </summary>
        /// <param name="image"></param>
        /// <param name="rect"></param>
        /// <param name="imageWidth"></param>
        /// <param name="imageHeight"></param>
        /// <param name="rectWidth"></param>
        /// <param name="rectHeight"></param>
        /// <returns></returns>
        private bool IsRectangleOutside(VisualEntity image, VisualEntity rect, double imageWidth, double imageHeight, double rectWidth, double rectHeight) {
            // For a square image, the translation point is used directly as the top-left. Other
            // shapes get their top-left from GetRotationImageVertex.
            Vector vector;
            if (imageWidth == imageHeight)
            {
                vector = image.TranslationPoint;
            }
            else { 
                vector = GetRotationImageVertex(image.TranslationPoint, imageWidth, imageHeight, Parent.ImageRotationAngle);
            }
            if (Parent.ImageRotationAngle % 180 != 0)
            {
                double temp = imageWidth;
                imageWidth = imageHeight;
                imageHeight = temp;
            }
            // Returns true when any edge of the box leaves the image. For example, an image at (0,
            // 0) of 512 by 512 and a box at x = 500 with width 20 reaches 520, so the box counts
            // as outside.
            return rect.TranslationPoint.X < vector.X ||
                         rect.TranslationPoint.X + rectWidth  > vector.X + imageWidth ||
                         rect.TranslationPoint.Y < vector.Y ||
                         rect.TranslationPoint.Y + rectHeight > vector.Y + imageHeight;
        }
      
       
        /// <summary>
        ///  创建图片切片
        /// </summary>
        /// <param name="leftOfImage"></param>
        /// <param name="topOfImage"></param>
        /// <param name="imageWidth"></param>
        /// <param name="imageHeight"></param>
        private void CreateClip(double leftOfImage, double topOfImage, double imageWidth, double imageHeight) {
            // Rebuilds the clip as one closed four-point path: top-left, top-right, bottom-right,
            // bottom-left. Clipper's IntPoint holds only integer coordinates.
            clip.Clear();
            clip.Add(new List<IntPoint>(4));
            clip[0].Add(new IntPoint(leftOfImage, topOfImage));
            clip[0].Add(new IntPoint(leftOfImage + imageWidth, topOfImage));
            clip[0].Add(new IntPoint(leftOfImage + imageWidth, topOfImage + imageHeight));
            clip[0].Add(new IntPoint(leftOfImage, topOfImage + imageHeight));
        }
        /// <summary>
        /// 创建矩形切片
        /// </summary>
        /// <param name="rectX"></param>
        /// <param name="rectY"></param>
        /// <param name="rectWidth"></param>
        /// <param name="rectHeight"></param>
        /// <returns></returns>
        private List<List<IntPoint>> CreateSubject(double rectX,double rectY,double rectWidth,double rectHeight) {
            // Builds the ellipse's bounding box as a one-path subject, with the same corner order
            // as CreateClip.
            List<List<IntPoint>> subject = new List<List<IntPoint>>(1);
            subject.Add(new List<IntPoint>(4));
            subject[0].Add(new IntPoint(rectX, rectY));
            subject[0].Add(new IntPoint(rectX + rectWidth, rectY));
            subject[0].Add(new IntPoint(rectX + rectWidth, rectY + rectHeight));
            subject[0].Add(new IntPoint(rectX, rectY + rectHeight));
            return subject;
        }
        /// <summary>
        /// 计算椭圆的周长
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        private double CalculatePerim(List<IntPoint> path)
        {
            // Uses the path's bounding box: a is its height and b its width, both relative to the
            // image. Both branches give the same result, π times the shorter side plus twice the
            // difference. For example, 10 by 20 gives 31.42 + 20 = 51.42.
            double Perim = 0;
            IntPoint leftTopIntPoint = FindLeftTopValue(path);
            IntPoint rightBottomIntPoint = FindRightBottomValue(path);
            double a = Math.Abs(rightBottomIntPoint.Y - leftTopIntPoint.Y);//椭圆的long轴
            double b = Math.Abs(rightBottomIntPoint.X - leftTopIntPoint.X);//椭圆的short轴
            if (a < b)
            {
                Perim = Math.PI * a + 2 * (b - a);
            }
            else
            {
                Perim = Math.PI * b - 2 * (b - a);
            }
            return Perim;
        }
        /// <summary>
        /// 计算椭圆的面积
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        private double CalculateArea(List<IntPoint> path)
        {
            // The area of the ellipse inscribed in the path's bounding box is π·a·b/4. For
            // example, a 10 by 20 box gives 157.08.
            double Area = 0;
            IntPoint leftTopIntPoint = FindLeftTopValue(path);
            IntPoint rightBottomIntPoint = FindRightBottomValue(path);
            double a = Math.Abs(rightBottomIntPoint.Y - leftTopIntPoint.Y);//椭圆的long轴
            double b = Math.Abs(rightBottomIntPoint.X - leftTopIntPoint.X);//椭圆的short轴
            Area = Math.PI * a * b / 4;
            return Area;
        }
        /// <summary>
        /// 计算椭圆“切片”中灰度值的均方差和均值
        /// </summary>
        /// <param name="path"></param>
        /// <param name="unSignedImageData"></param>
        private void CalculateUnSignedParameter(List<IntPoint> path, IList<ushort> unSignedImageData, double pRatio, int pRows, int pColumns, double pArea) {
            // Scans the ellipse box one unit at a time in image-relative control coordinates. It
            // maps each point inside the ellipse to a pixel index, and counts and marks pixels
            // whose SUV reaches the slider value. Mean, Min, Max and SD come from the raw stored
            // values.
            var image = Parent.SceneObjList.OfType<FusionSceneImg>().First();
            // pRatio is overwritten with 1, so the loops step one control unit per sample and each
            // marker is 0.8 units wide.
            pRatio = 1;
            double sumOfValues = 0;
            int count = 0;
            List<ushort> MyUnsignedArray = new List<ushort>();
            IntPoint leftTopIntPoint = FindLeftTopValue(path);
            IntPoint rightBottomIntPoint = FindRightBottomValue(path);
            // After a 90 or 270 degree rotation the row stride becomes the original row count and
            // the row count the original column count, matching the transposed array from
            // GetRotateImage.
            if (Parent.ImageRotationAngle % 180 != 0)
            {
                int temp = pColumns;
                pColumns = pRows;
                pRows = temp;
            }
            var titleElement = Visuals.FirstOrDefault(v => v.VisualElement is Canvas);
            Canvas canvasParent = (titleElement?.VisualElement as Canvas);
            // Markers from the previous pass are removed before new ones are drawn. This throws if
            // the tool has no Canvas visual.
            canvasParent.Children.Clear();

            int ellipHeight = (int)Math.Ceiling((rightBottomIntPoint.Y - leftTopIntPoint.Y) / pRatio);//椭圆的长轴
            int ellipWidth = (int)Math.Ceiling((rightBottomIntPoint.X - leftTopIntPoint.X) / pRatio);//椭圆的短轴
            int ellipHeightMid = (int)Math.Ceiling((rightBottomIntPoint.Y + leftTopIntPoint.Y) / 2 / pRatio);//椭圆长轴上的中心点
            int ellipWidthMid = (int)Math.Ceiling((rightBottomIntPoint.X + leftTopIntPoint.X) / 2 / pRatio);
            for (int picY = (int)Math.Ceiling(leftTopIntPoint.Y / pRatio); picY < (int)Math.Ceiling(rightBottomIntPoint.Y / pRatio); picY++)
            {
                for (int picX = (int)Math.Ceiling(leftTopIntPoint.X / pRatio); picX < (int)Math.Ceiling(rightBottomIntPoint.X / pRatio); picX++)
                {
                    // Pixel-centre test against the ellipse equation, strict "< 1" so border
                    // pixels are excluded. ellipHeight / 2 and ellipWidth / 2 are integer divisions,
                    // so a 7-pixel axis uses semi-axis 3; a 1-pixel axis gives 0 and a zero
                    // denominator, and then no pixel in that row or column passes.
                    if (Math.Pow((picY - ellipHeightMid), 2) / (Math.Pow(ellipHeight / 2, 2)) + Math.Pow(picX - ellipWidthMid, 2) / Math.Pow((ellipWidth / 2), 2) < 1)
                    {
                        // Removes the source offset and scales into the pixel grid. For example,
                        // with image height 512, offset 0, scale 1 and 256 rows, picY 100 maps to
                        // round(100 / 512 × 255), which is row 50.
                        double translationY = picY - image.Height * image.Parent.RoiSrcOffset.Y;
                        double TranslationX = picX - image.Width * image.Parent.RoiSrcOffset.X;
                        int yp = (int)Math.Round(translationY / (image.Height * image.Parent.RoiSrcScale.Y) * (pRows - 1));//行索引
                        int xp = (int)Math.Round(TranslationX / (image.Width * image.Parent.RoiSrcScale.X) *(pColumns - 1));//列索引
                        // Points that map outside the array are skipped, not clamped.
                        if (yp >= pRows || yp < 0 || xp >= pColumns || xp < 0) continue;
                        double suvValue;
                        // Row-major index into the rotated array, where pColumns is the row stride
                        // after any swap.
                        int p = yp * pColumns + xp;
                        if (RelatedDcmInfo != null && FuseStatics.CalculateSUValueFromPixel(RelatedDcmInfo,unSignedImageData[p], out suvValue) && suvValue >= PopupThresholdSlider.GetInstance().GetValue())
                        {
                            Ellipse ellipse = new Ellipse();
                            ellipse.Width = ellipse.Height =0.8 * pRatio;
                            ellipse.StrokeThickness = 0.4 * pRatio;
                            ellipse.Stroke = Brushes.Green;
                            // Centres each dot on the scanned point: image-relative X plus
                            // LeftTopPoint gives control coordinates, minus the marker canvas's
                            // left, minus half the dot width.
                            Canvas.SetLeft(ellipse, picX * pRatio + LeftTopPoint.X - Canvas.GetLeft(canvasParent) - ellipse.Width / 2);
                            Canvas.SetTop(ellipse, picY * pRatio + LeftTopPoint.Y - Canvas.GetTop(canvasParent) - ellipse.Height / 2);
                            canvasParent.Children.Add(ellipse);
                            // The sum uses raw stored values, not SUVs. The caller converts the
                            // final figures.
                            sumOfValues += unSignedImageData[p];
                            MyUnsignedArray.Add(unSignedImageData[p]);
                            count++;
                        }
                    }
                }
            }
            if (count != 0)
            {
                MeanValueOfPixelInEllipse = sumOfValues / count;
                // The mean is rounded to two decimals before the squared deviations are taken, so
                // the SD is measured from the rounded mean.
                MeanValueOfPixelInEllipse = Math.Round(MeanValueOfPixelInEllipse, 2);
                double sumOfSquares = 0;
                for (int i = 0; i < MyUnsignedArray.Count(); i++)
                {
                    sumOfSquares += (MyUnsignedArray[i] - MeanValueOfPixelInEllipse) * (MyUnsignedArray[i] - MeanValueOfPixelInEllipse);
                }
                MinValueOfPixelInEllipse = MyUnsignedArray.Min();
                MaxValueOfPixelInEllipse = MyUnsignedArray.Max();
                // Population SD, dividing by the count. For example, values 2, 4 and 6 have mean 4
                // and squared deviations summing to 8, giving √(8/3) = 1.63.
                SDOfPixelInEllipse = Math.Sqrt(sumOfSquares / MyUnsignedArray.Count());
                SDOfPixelInEllipse = Math.Round(SDOfPixelInEllipse, 2);
            }
            else
            {
                MinValueOfPixelInEllipse = MaxValueOfPixelInEllipse = 0;
                SDOfPixelInEllipse = 0;
            }
        }
        /// <summary>
        /// 计算椭圆“切片”中灰度值的均方差和均值
        /// </summary>
        /// <param name="path"></param>
        /// <param name="SignedImageData"></param>
        private void CalculateSignedParameter(List<IntPoint> path, IList<short> SignedImageData, double pRatio, int pRows, int pColumns, double pArea)
        {
            // Signed counterpart of CalculateUnSignedParameter. It scans, maps and marks in the
            // same way, but tests each pixel's rescaled value against the slider.
            var image = Parent.SceneObjList.OfType<FusionSceneImg>().First();
            pRatio = 1;
            double sumOfValues = 0;
            int count = 0;
            List<short> MySignedArray = new List<Int16>();
            IntPoint leftTopIntPoint = FindLeftTopValue(path);
            IntPoint rightBottomIntPoint = FindRightBottomValue(path);
            if (Parent.ImageRotationAngle % 180 != 0)
            {
                int temp = pColumns;
                pColumns = pRows;
                pRows = temp;
            }
            var titleElement = Visuals.FirstOrDefault(v => v.VisualElement is Canvas);
            Canvas canvasParent = (titleElement?.VisualElement as Canvas);
            canvasParent.Children.Clear();

            int ellipHeight = (int)Math.Ceiling((rightBottomIntPoint.Y - leftTopIntPoint.Y) / pRatio);//椭圆的长轴
            int ellipWidth = (int)Math.Ceiling((rightBottomIntPoint.X - leftTopIntPoint.X) / pRatio);//椭圆的短轴
            int ellipHeightMid = (int)Math.Ceiling((rightBottomIntPoint.Y + leftTopIntPoint.Y) / 2 / pRatio);//椭圆长轴上的中心点
            int ellipWidthMid = (int)Math.Ceiling((rightBottomIntPoint.X + leftTopIntPoint.X) / 2 / pRatio);

            for (int picY = (int)Math.Ceiling(leftTopIntPoint.Y / pRatio); picY < (int)Math.Ceiling(rightBottomIntPoint.Y / pRatio); picY++)
            {
                for (int picX = (int)Math.Ceiling(leftTopIntPoint.X / pRatio); picX < (int)Math.Ceiling(rightBottomIntPoint.X / pRatio); picX++)
                {
                    if (Math.Pow((picY - ellipHeightMid), 2) / (Math.Pow(ellipHeight / 2, 2)) + Math.Pow(picX - ellipWidthMid, 2) / Math.Pow((ellipWidth / 2), 2) < 1)
                    {
                        double translationY =picY - image.Height * image.Parent.RoiSrcOffset.Y;
                        double TranslationX =picX - image.Width * image.Parent.RoiSrcOffset.X;
                        int yp = (int)Math.Round(translationY / (image.Height * image.Parent.RoiSrcScale.Y) * (pRows - 1));//行索引
                        int xp = (int)Math.Round(TranslationX / (image.Width * image.Parent.RoiSrcScale.X) * (pColumns - 1));//列索引
                        if (yp >= pRows || yp < 0 || xp >= pColumns || xp < 0) continue;
                        int p = yp * pColumns + xp;
                        // Both rescale strings must parse, or no pixel passes. For example, a
                        // stored 40 with slope 1 and intercept -1024 is compared as -984.
                        if (RelatedDcmInfo != null && double.TryParse(RelatedDcmInfo.RescaleSlope, out double RescaleSlope) && double.TryParse(RelatedDcmInfo.RescaleIntercept, out double RescaleIntercept) && SignedImageData[p] * RescaleSlope + RescaleIntercept >= PopupThresholdSlider.GetInstance().GetValue())
                        {
                            Ellipse ellipse = new Ellipse();
                            ellipse.Width = ellipse.Height = 0.8 * pRatio;
                            ellipse.StrokeThickness = 0.4 * pRatio;
                            ellipse.Stroke = Brushes.Green;
                            Canvas.SetLeft(ellipse, picX * pRatio + LeftTopPoint.X - Canvas.GetLeft(canvasParent) - ellipse.Width / 2);
                            Canvas.SetTop(ellipse, picY * pRatio + LeftTopPoint.Y - Canvas.GetTop(canvasParent) - ellipse.Height / 2);
                            canvasParent.Children.Add(ellipse);
                            // The raw stored value is accumulated. CalculateStatisticInformation
                            // applies slope and intercept to the final figures.
                            sumOfValues += SignedImageData[p];
                            MySignedArray.Add(SignedImageData[p]);
                            count++;
                        }
                    }
                }
            }
            // As in the unsigned path, with no counted pixel min and max are forced to 0 so the
            // sentinels of plus and minus one million are not shown; mean and SD stay 0.
            if (count != 0)
            {
                MeanValueOfPixelInEllipse = sumOfValues / count;
                MeanValueOfPixelInEllipse = Math.Round(MeanValueOfPixelInEllipse, 2);
                double sumOfSquares = 0;
                for (int i = 0; i < MySignedArray.Count(); i++)
                {
                    sumOfSquares += (MySignedArray[i] - MeanValueOfPixelInEllipse) * (MySignedArray[i] - MeanValueOfPixelInEllipse);
                }
                MinValueOfPixelInEllipse = MySignedArray.Min();
                MaxValueOfPixelInEllipse = MySignedArray.Max();
                SDOfPixelInEllipse = Math.Sqrt(sumOfSquares / MySignedArray.Count());
                SDOfPixelInEllipse = Math.Round(SDOfPixelInEllipse, 2);
            }
            else
            {
                MinValueOfPixelInEllipse = MaxValueOfPixelInEllipse = 0;
            }
        }
        /// <summary>
        /// 寻找矩形的左上角坐标
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        private IntPoint FindLeftTopValue(List<IntPoint> path)
        {
            // Takes the path's minimum X and Y, converts them to control coordinates with
            // GetAbsPosition, and subtracts LeftTopPoint. LeftTopPoint must already have been set
            // by CalculateStatisticInformation.
            var MinValueofX = path.Min(item => item.X);
            var MinValueofY = path.Min(item => item.Y);
            Vector pointRelativeUserControl = GetAbsPosition(new Vector(MinValueofX, MinValueofY));
            var image = Parent.SceneObjList.OfType<FusionSceneImg>().First();
            return new IntPoint(pointRelativeUserControl.X - LeftTopPoint.X, pointRelativeUserControl.Y - LeftTopPoint.Y);
        }
        /// <summary>
        /// 寻找矩形的右下角坐标
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        private IntPoint FindRightBottomValue(List<IntPoint> path)
        {
            // Mirror of FindLeftTopValue, using the maximum X and Y of the path.
            var MaxValueofX = path.Max(item => item.X);
            var MaxValueofY = path.Max(item => item.Y);
            Vector pointRelativeUserControl = GetAbsPosition(new Vector(MaxValueofX, MaxValueofY));
            var image = Parent.SceneObjList.OfType<FusionSceneImg>().First();
            return new IntPoint(pointRelativeUserControl.X - LeftTopPoint.X, pointRelativeUserControl.Y - LeftTopPoint.Y);
        }
        /// <summary>
        /// 把unsigned图像数据转换成一维数据
        /// </summary>
        /// <param name="imageScene"></param>
        /// <returns></returns>
        private IList<UInt16> TransferToUnsignedImageData(FusionSceneImg imageScene) {
            // Reinterprets the raw bytes as 16-bit unsigned samples. BlockCopy throws when
            // PixelData is longer than 2·Width·Height bytes, and shorter data leaves the tail
            // zero. The array is then rotated to match the display.
            DicomImageDto originalImageDto = imageScene.GetOriginalImageDto();

            byte[] OrgArray = originalImageDto.PixelData;
            int xDimension = originalImageDto.Width;
            int yDimension = originalImageDto.Height;
            ushort[] MypixelArray = new ushort[xDimension * yDimension];
            Buffer.BlockCopy(OrgArray, 0, MypixelArray, 0, OrgArray.Length);

            return GetRotateImage(xDimension, yDimension, Parent.ImageRotationAngle, MypixelArray);
        }

        /// <summary>
        /// Same conversion as TransferToUnsignedImageData, but into 16-bit signed samples for Pixel
        /// Representation 1.
        /// </summary>
        private IList<Int16> TransferToSignedImageData(FusionSceneImg imageScene)
        {

            DicomImageDto originalImageDto = imageScene.GetOriginalImageDto();

            byte[] OrgArray = originalImageDto.PixelData;
            int xDimension = originalImageDto.Width;
            int yDimension = originalImageDto.Height;
            short[] MypixelArray = new short[xDimension * yDimension];
            Buffer.BlockCopy(OrgArray, 0, MypixelArray, 0, OrgArray.Length);

            return GetRotateImage(xDimension, yDimension, Parent.ImageRotationAngle, MypixelArray);
        }
        /// <summary>
        /// Leaving a corner ends its drag. A tool still zero-sized at that point is removed through
        /// ClearZeroEllipse.
        /// </summary>
        void Elli_MouseLeave(object sender, MouseEventArgs e)
        {
            try
            {
                EllipseCorner elli = e.Source as EllipseCorner;
                elli.Stroke = this.SelectedGraphicColor;
                e.Handled = true;
                HideOrShowEllipseCorner(true);
                Isdown = false;
                ClearZeroEllipse();


            }
            catch
            {
                e.Handled = true;
            }
        }
        /// <summary>
        /// Highlights the hovered corner with a 1-unit RelateGraphicColor stroke, then shows and
        /// docks the slider.
        /// </summary>
        void Elli_MouseEnter(object sender, MouseEventArgs e)
        {
            try
            {
                HideOrShowEllipseCorner(false);
                EllipseCorner elli = e.Source as EllipseCorner;
                elli.Stroke = this.RelateGraphicColor;
                elli.StrokeThickness = 1;
                e.Handled = true;
                PoppingThresholdSlider(gPoppingIntervalMs);
                DockThresholdSlider();
            }
            catch
            {
                e.Handled = true;
            }

        }
        /// <summary>
        /// Ends a move drag. Statistics and markers, cleared during the move, are recomputed here
        /// and the hidden label is shown again.
        /// </summary>
        void Ellipse_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                isMove = false;
                (e.Source as Ellipse).ReleaseMouseCapture();
                e.Handled = true;
                HideOrShowEllipseCorner(true);
                CalculateStatisticInformation(Visuals.First(i => i.VisualElement is Ellipse), ellipse.Width, ellipse.Height);
                
                var mTextBlock = Visuals.FirstOrDefault(v => v.VisualElement is MTextBlock);
                MTextBlock text = mTextBlock?.VisualElement as MTextBlock;
                if (text != null) {
                    text.Visibility=Visibility.Visible;
                }
           }
            catch
            {
                e.Handled = true;
            }

        }
        /// <summary>
        /// Starts a move drag unless the click is a double click. The press point is kept in
        /// parent-canvas coordinates and converted on each move.
        /// </summary>
        private void Ellipse_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                isMove = true;
                if (e.ClickCount > 1) isMove = false;
                Mouse.Capture(e.Source as Ellipse);
                RectMoveHitPoint = e.GetPosition((e.Source as Ellipse).Parent as Canvas);
                e.Handled = true;
                HideOrShowEllipseCorner(false);
            }
            catch
            {
                e.Handled = true;
            }

        }
        /// <summary>
        /// Ending the move on leave means a drag stops once the pointer leaves the ellipse. It also
        /// restores normal styling and drops keyboard focus.
        /// </summary>
        private void Ellipse_MouseLeave(object sender, MouseEventArgs e)
        {
            try
            {
                isMove = false;
                // Visuals is empty once the tool is deleted. This check returns before any visual
                // is touched.
                if (Visuals.Count <= 0) return;
                e.Handled = true;
                HideOrShowEllipseCorner(true);
                (Visuals.Where(ele => ele.VisualElement is MTextBlock).First().VisualElement as MTextBlock).Foreground = this.SelectedGraphicColor;
                Ellipse ellipse = e.Source as Ellipse;
                ellipse.Stroke = SelectedGraphicColor;
                ellipse.StrokeThickness = SelectedGraphicWidth;
                Keyboard.ClearFocus();
            }
            catch
            {
                e.Handled = true;
            }
        }
        /// <summary>
        /// Highlights the ellipse and label, shows and docks the slider, and focuses the ellipse so
        /// the Delete key reaches it.
        /// </summary>
        void Ellipse_MouseEnter(object sender, MouseEventArgs e)
        {
            try
            {
                e.Handled = true;
                HideOrShowEllipseCorner(false);
                (Visuals.Where(ele => ele.VisualElement is MTextBlock).First().VisualElement as MTextBlock).Foreground = this.RelateGraphicColor;
                Ellipse ellipse = e.Source as Ellipse;
                ellipse.Stroke = RelateGraphicColor;
                ellipse.StrokeThickness = SelectedGraphicWidth + 2;
                PoppingThresholdSlider(gPoppingIntervalMs);
                DockThresholdSlider();
                Keyboard.Focus(ellipse);
            }
            catch
            {
                e.Handled = true;
            }
        }
        private void Ellipse_MouseMove(object sender, MouseEventArgs e)
        {
            try
            {
                if (Visuals.Count <= 0) return;
                HideOrShowEllipseCorner(false);
                if (this.isMove)
                {
                    var tempPos = e.GetPosition((e.Source as Ellipse).Parent as Canvas);
                    // Both positions go through GetHitPoint, so the delta is in translation units.
                    // Each visual, corners included, shifts by that delta. X and Y are not changed
                    // here.
                    Vector delta = Parent.GetHitPoint(tempPos) - Parent.GetHitPoint(RectMoveHitPoint);
                    foreach (VisualEntity v in Visuals)
                    {
                        v.TranslationPoint += delta;
                        UpdatePosition(v);
                    }
                    RectMoveHitPoint = tempPos;
                    e.Handled = true;

                    // Markers and statistics would be stale while moving. The markers are cleared
                    // and the label hidden until button release recomputes them.
                    var titleElement = Visuals.FirstOrDefault(v => v.VisualElement is Canvas);
                    (titleElement?.VisualElement as Canvas)?.Children.Clear();

                    var mTextBlock = Visuals.FirstOrDefault(v => v.VisualElement is MTextBlock);
                    MTextBlock text = mTextBlock?.VisualElement as MTextBlock;
                    if (text != null)
                    {
                        text.Visibility = Visibility.Hidden;
                    }
                }
            }
            catch
            {
                e.Handled = true;
            }
        }
        /// <summary>
        /// Rect椭圆阈值工具正方形检测框根据大小进行修改
        /// </summary>
        private void UpdateRectPosition()
        {
            // Centres the band on the ellipse. It is shifted up and left by half of rectThickness
            // converted to translation units, and made rectThickness wider and taller. For
            // example, thickness 30 at scale 1.5 shifts by 10 units, which is 15 on screen.
            VisualEntity tempRect = Visuals.Where(i => i.VisualElement is Rectangle).Last();
            VisualEntity tempEllipse = Visuals.Where(i => i.VisualElement is Ellipse).First();
            tempRect.TranslationPoint = tempEllipse.TranslationPoint - new Vector(this.rectThickness / (2 * Parent.Scale), this.rectThickness / (2 * Parent.Scale));
            (tempRect.VisualElement as Rectangle).StrokeThickness = this.rectThickness;
            (tempRect.VisualElement as Rectangle).Width = (tempEllipse.VisualElement as Ellipse).Width + this.rectThickness;
            (tempRect.VisualElement as Rectangle).Height = (tempEllipse.VisualElement as Ellipse).Height + this.rectThickness;
            this.UpdatePosition(tempRect);
        }
        public override double X
        {
            get
            {
                return x;
            }
        }
        public override double Y
        {
            get
            {
                return y;
            }
        }
        public override double Width
        {
            get
            {
                // Width and Height come from the ellipse in canvas units, so they include the
                // current zoom.
                return (Visuals.Where(i => i.VisualElement is Ellipse).First().VisualElement as Ellipse).Width;
            }
        }
        public override double Height
        {
            get
            {
                return (Visuals.Where(i => i.VisualElement is Ellipse).First().VisualElement as Ellipse).Height;
            }
        }
        public override int LayerNumber
        {
            get
            {
                return 1;
            }
        }

        /// <summary>
        /// Each point is mapped into old-viewport coordinates, multiplied by scale, and mapped back
        /// into the new viewport. The band is then re-fitted because its offset depends on
        /// Parent.Scale.
        /// </summary>
        public override void LayoutChanged(double scale, Size OldViewPort, Size NewViewPort)
        {
            foreach (VisualEntity v in Visuals)
            {
                Vector viewPortPosition = Parent.ToViewPortPosition(v.TranslationPoint, OldViewPort);
                Vector scaledPosition = viewPortPosition * scale;
                Vector canvasPosition = Parent.ToCanvasPosition(scaledPosition, NewViewPort);
                v.TranslationPoint = canvasPosition;
                UpdatePosition(v, NewViewPort);
            }
            UpdateRectPosition();
        }
        /// <summary>
        /// Scalable visuals are resized by the new-to-old scale ratio. For example, going from 1 to
        /// 2 doubles their width and height. rectThickness scales by the same ratio, and markers
        /// are cleared because their positions are no longer valid.
        /// </summary>
        public override void ScaleBy(double oldScale)
        {
            foreach (VisualEntity v in Visuals)
            {
                if (v.CanScale)
                {
                    FrameworkElement frame = v.VisualElement as FrameworkElement;
                    frame.Width *= Parent.Scale / oldScale;
                    frame.Height *= Parent.Scale / oldScale;
                }
                UpdatePosition(v);
            }
            rectThickness = rectThickness * Parent.Scale / oldScale;
            UpdateRectPosition();

            var titleElement = Visuals.FirstOrDefault(v => v.VisualElement is Canvas);
            (titleElement?.VisualElement as Canvas)?.Children.Clear();
        }
        /// <summary>
        /// Rotates every visual's point with GetRotateEllipseCorner, then re-anchors the ellipse at
        /// the top-left corner from GetLeftTopVisual.
        /// </summary>
        public override void RotateBy(bool isRotation)
        {
            foreach (VisualEntity v in Visuals)
            {
                v.TranslationPoint = GetRotateEllipseCorner(v);
                //让其余控件跟随TranslationPoint移动
                UpdatePosition(v);
            }
            Visuals.First(i => i.VisualElement is Ellipse).TranslationPoint = GetLeftTopVisual(Visuals.Where(ele => ele.VisualElement is EllipseCorner).ToList()).TranslationPoint;
            var LTPosition = GetAbsPosition(Visuals.First(i => i.VisualElement is Ellipse));


            Canvas.SetLeft(Visuals.First(i => i.VisualElement is Ellipse).VisualElement as Ellipse, LTPosition.X);
            Canvas.SetTop(Visuals.First(i => i.VisualElement is Ellipse).VisualElement as Ellipse, LTPosition.Y);
            // Finds the corner that differs from the new anchor in both X and Y by more than 0.01.
            // If none exists, the ellipse keeps its old size.
            var diagonalCorner = Visuals.OfType<VisualEntity>()
                .FirstOrDefault(ell => Math.Abs(ell.TranslationPoint.Y - Visuals.First(i => i.VisualElement is Ellipse).TranslationPoint.Y) > 0.01 && Math.Abs(ell.TranslationPoint.X - Visuals.First(i => i.VisualElement is Ellipse).TranslationPoint.X) > 0.01 && ell.VisualElement is EllipseCorner);
            if (diagonalCorner == null) return;
            (Visuals.First(i => i.VisualElement is Ellipse).VisualElement as Ellipse).Width = Math.Abs(diagonalCorner.TranslationPoint.X - Visuals.First(i => i.VisualElement is Ellipse).TranslationPoint.X) * Parent.Scale;
            (Visuals.First(i => i.VisualElement is Ellipse).VisualElement as Ellipse).Height = Math.Abs(diagonalCorner.TranslationPoint.Y - Visuals.First(i => i.VisualElement is Ellipse).TranslationPoint.Y) * Parent.Scale;
            // The corner distance is multiplied by Parent.Scale to convert translation units to
            // canvas units, and then the band is re-fitted.
            UpdateRectPosition();
        }
        public override object Clone()
        {
            // The new instance runs the constructor, so it gets its own handlers, menu and visuals
            // in the same order. Copying by index then pairs like with like. Canvas and Rectangle
            // visuals take only CanScale and TranslationPoint, and fields outside this loop keep
            // the new instance's defaults.
            FusionSceneThreshold cloneEllipse = new FusionSceneThreshold(new Vector(this.X, this.Y));
            for (int i = 0; i < Visuals.Count; i++)
            {
                cloneEllipse.Visuals[i].CanScale = Visuals[i].CanScale;
                cloneEllipse.Visuals[i].TranslationPoint = Visuals[i].TranslationPoint;
                if (Visuals[i].VisualElement is Ellipse)
                {
                    (cloneEllipse.Visuals[i].VisualElement as Ellipse).Height = (Visuals[i].VisualElement as Ellipse).Height;
                    (cloneEllipse.Visuals[i].VisualElement as Ellipse).Width = (Visuals[i].VisualElement as Ellipse).Width;
                    (cloneEllipse.Visuals[i].VisualElement as Ellipse).Stroke = (Visuals[i].VisualElement as Ellipse).Stroke;
                    (cloneEllipse.Visuals[i].VisualElement as Ellipse).Fill = (Visuals[i].VisualElement as Ellipse).Fill;
                    (cloneEllipse.Visuals[i].VisualElement as Ellipse).StrokeThickness = (Visuals[i].VisualElement as Ellipse).StrokeThickness;
                }
                else if (Visuals[i].VisualElement is EllipseCorner)
                {
                    (cloneEllipse.Visuals[i].VisualElement as EllipseCorner).X1 = (Visuals[i].VisualElement as EllipseCorner).X1;
                    (cloneEllipse.Visuals[i].VisualElement as EllipseCorner).Y1 = (Visuals[i].VisualElement as EllipseCorner).Y1;
                    (cloneEllipse.Visuals[i].VisualElement as EllipseCorner).EllipseRadius = (Visuals[i].VisualElement as EllipseCorner).EllipseRadius;
                    (cloneEllipse.Visuals[i].VisualElement as EllipseCorner).Fill = (Visuals[i].VisualElement as EllipseCorner).Fill;
                    (cloneEllipse.Visuals[i].VisualElement as EllipseCorner).Stroke = (Visuals[i].VisualElement as EllipseCorner).Stroke;
                    (cloneEllipse.Visuals[i].VisualElement as EllipseCorner).StrokeThickness = (Visuals[i].VisualElement as EllipseCorner).StrokeThickness;
                }
                else if (Visuals[i].VisualElement is MTextBlock)
                {
                    (cloneEllipse.Visuals[i].VisualElement as MTextBlock).Text = (Visuals[i].VisualElement as MTextBlock).Text;
                    (cloneEllipse.Visuals[i].VisualElement as MTextBlock).Foreground = (Visuals[i].VisualElement as MTextBlock).Foreground;
                    (cloneEllipse.Visuals[i].VisualElement as MTextBlock).FlowDirection = (Visuals[i].VisualElement as MTextBlock).FlowDirection;
                    (cloneEllipse.Visuals[i].VisualElement as MTextBlock).VerticalAlignment = (Visuals[i].VisualElement as MTextBlock).VerticalAlignment;
                    (cloneEllipse.Visuals[i].VisualElement as MTextBlock).TextAlignment = (Visuals[i].VisualElement as MTextBlock).TextAlignment;
                    (cloneEllipse.Visuals[i].VisualElement as MTextBlock).FontFamily = (Visuals[i].VisualElement as MTextBlock).FontFamily;
                    (cloneEllipse.Visuals[i].VisualElement as MTextBlock).FontStyle = (Visuals[i].VisualElement as MTextBlock).FontStyle;
                    (cloneEllipse.Visuals[i].VisualElement as MTextBlock).FontWeight = (Visuals[i].VisualElement as MTextBlock).FontWeight;
                    (cloneEllipse.Visuals[i].VisualElement as MTextBlock).FontStretch = (Visuals[i].VisualElement as MTextBlock).FontStretch;
                    (cloneEllipse.Visuals[i].VisualElement as MTextBlock).InfoMode = (Visuals[i].VisualElement as MTextBlock).InfoMode;

                }
            }
            cloneEllipse.HideOrShowEllipseCorner(true);
            return cloneEllipse;
        }
        /// <summary>
        /// Removes the tool from the scene and detaches it when the ellipse has zero width or
        /// height. The guard makes a second call after removal do nothing.
        /// </summary>
        private void ClearZeroEllipse()
        {
            if (ellipse.Height == 0 || ellipse.Width == 0)
            {
                if (Parent == null || Visuals.Count == 0) return;
                Parent.SceneObjList.Remove(this);
                DetachFrom((Visuals.FirstOrDefault().VisualElement as FrameworkElement).Parent as Canvas);
                Visuals.Clear();
            }
        }

        /// <summary>
        /// 获取生成XML所需的字符串
        /// </summary>
        /// <returns></returns>
        public override string GetString()
        {
            // LeftTopPoint is read here but never used afterwards in this method.
            double leftOfImage = LeftTopPoint.X;
            double topOfImage = LeftTopPoint.Y;

            List<Vector> myVector = new List<Vector>();
            foreach (VisualEntity v in Visuals)
            {
                if (v.VisualElement is EllipseCorner)
                {
                    myVector.Add(GetActualPosition(v.TranslationPoint));
                }
            }
            // Width and height come from the first and last sorted corners, so PointComparer must
            // place diagonal corners at the two ends.
            myVector.Sort(new PointComparer());
            // Fewer than four corners, as after ClearZeroEllipse empties Visuals, yields null
            // instead of a record.
            if (myVector.Count < 4) return null;
            double width = Math.Abs(myVector[3].X - myVector[0].X);
            double height = Math.Abs(myVector[3].Y - myVector[0].Y);
            Vector ROILabelPosition = GetActualPosition(Visuals.Where(ele => ele.VisualElement is MTextBlock).FirstOrDefault().TranslationPoint);
            string TextContentOrigin = (Visuals.Where(ele => ele.VisualElement is MTextBlock).FirstOrDefault().VisualElement as MTextBlock).Text;
            string[] words = Regex.Split(TextContentOrigin, "\r\n", RegexOptions.IgnoreCase);


            // Keeps the Mean line, a comma, the SD line, CRLF, then the Area line. A missing line
            // yields null from FirstOrDefault, which string concatenation treats as empty.
            var TextContent = words.Where(item => item.Contains("Mean")).FirstOrDefault() + "," + words.Where(item => item.Contains("SD")).FirstOrDefault() + "\r\n" + words.Where(item => item.Contains("Area")).FirstOrDefault();
            // One record of slash-separated fields, ending with a slash and backslash: top-left
            // offset, scaled width and height, four edge points of the box, the label position
            // repeated three times, then the text.
            string line = GetOffsetX(myVector[0].X) + "/" + GetOffsetY(myVector[0].Y) + "/" +
                (width * Rate) + "/" + (height * Rate) + "/" +
                GetOffsetX(myVector[0].X + width / 2) + "/" + GetOffsetY(myVector[0].Y) + "/" +
                GetOffsetX(myVector[0].X) + "/" + GetOffsetY(myVector[0].Y + height / 2) + "/" +
                GetOffsetX(myVector[1].X) + "/" + GetOffsetY(myVector[1].Y + height / 2) + "/" +
                GetOffsetX(myVector[2].X + width / 2) + "/" + GetOffsetY(myVector[3].Y) + "/" +
                GetOffsetX(ROILabelPosition.X) + "/" + GetOffsetY(ROILabelPosition.Y) + "/" +
                GetOffsetX(ROILabelPosition.X) + "/" + GetOffsetY(ROILabelPosition.Y) + "/" +
                GetOffsetX(ROILabelPosition.X) + "/" + GetOffsetY(ROILabelPosition.Y) + "/" +
                TextContent + "/\\";
            return line;
        }
    }
}
