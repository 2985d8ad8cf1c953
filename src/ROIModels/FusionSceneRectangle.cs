/*
 * Lets a user draw, resize and move a rectangular region on a WPF canvas over an image scene, and
 * shows statistics for the image pixels inside it. Visuals is kept in a fixed order: the Rectangle
 * first, then an MTextBlock label, then four EllipseCorner handles, and many members rely on
 * Visuals.First() being the Rectangle. Handle drags resize the shape, drags on the body move
 * everything, and drags on the label move only the label. After each resize or move,
 * CalculateStatisticInformation intersects the rectangle with the image bounds using Clipper,
 * samples the original pixel buffer rotated to match the view, and writes area, SD, max, min and
 * mean into the label. GetString turns the corners, the label position and part of the label text
 * into one slash-separated record.
 */
using ClipperLib;
using Dicom;
using FMIControlLib.FMIMessageBox.Views;
using FusionSubstrate;
using FusionSubstrate.Fuser;
using MelveVanRenderer;
using Melvevan.WS.Model;
using LocalizationHelper;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Media.Animation;
namespace ViewerControlLayout.ROIModels
    {
    //   the rectangle tool
    public class FusionSceneRectangle : FusionSceneObj
    {
        /// <summary>
        /// The Rectangle held by the first visual, cached so that handlers can set Width and Height
        /// without searching Visuals; both values are in canvas (screen) units, not translation
        /// units.
        /// </summary>
        private System.Windows.Shapes.Rectangle rect;
        /// <summary>
        /// Last mouse position of a label drag, in the label parent's coordinates; button-down
        /// seeds it and each move advances it.
        /// </summary>
        Vector hitPoint1;
        /// <summary>
        /// Last handle-drag position after Parent.GetHitPoint mapping; the constructors seed it
        /// with the start point, so the first drag made while IsDrawing is set is measured from
        /// where drawing began.
        /// </summary>
        Point hitPoint;
        /// <summary>
        /// Last raw canvas position of a whole-rectangle drag; Rect_MouseMove maps both it and the
        /// new position through GetHitPoint to get each step's delta.
        /// </summary>
        Point RectMoveHitPoint;
        /// <summary>
        /// Top-left corner in translation units, exposed through X and Y; only the constructors and
        /// Elli_MouseMove assign it.
        /// </summary>
        private double x;
        private double y;

        /// <summary>
        /// Removes every visual of this object from the rectangle's canvas, empties Visuals and
        /// drops the object from Parent.SceneObjList, in that order. Both the Delete menu item and
        /// the Delete key handler call it. Any exception is swallowed; if the rectangle has no
        /// Canvas parent, the first Remove throws, and neither Visuals nor the scene list is
        /// changed.
        /// </summary>
        void Item1_Click(object sender, RoutedEventArgs e)
        {
            try
            {

                // remove visuals
                Canvas canvas = rect.Parent as Canvas;
                foreach (VisualEntity visual in Visuals)
                {
                    canvas.Children.Remove(visual.VisualElement as UIElement);
                }
                // remove from the scene object
                Visuals.Clear();
                Parent.SceneObjList.Remove(this);
            }
            catch { }
        }

        //create a clip for calculate the pixel in the rectangle
        List<List<IntPoint>> clip = new List<List<IntPoint>>(1);
        /// <summary>
        /// Set by a single click on the label and cleared on release, on leave and on a double
        /// click; TextBlock_MouseMove moves the label only while it is set.
        /// </summary>
        bool IsTextBlockMouseDown = false;

        /// <summary>
        /// Set while a handle is pressed with a single click; release, leave and double click clear
        /// it, which stops resizing.
        /// </summary>
        bool Isdown = false;
        /// <summary>
        /// Starts true so the first drag after construction resizes the shape even though no handle
        /// saw a button-down; the first applied step in Elli_MouseMove clears it and sets Isdown
        /// instead.
        /// </summary>
        public bool IsDrawing = true;

       
        /// <summary>
        /// Results of the last statistics pass: area in mm² and perimeter after the unit conversion
        /// in CalculateStatisticInformation, and mean and SD in raw pixel units rounded to two
        /// decimals. Max and min are reset to the sentinels -1000000 and 1000000 before each pass
        /// and keep them when no pixel is sampled.
        /// </summary>
        private double PerimOfPixelInRectangle = 0;  //周长
        private double AreaOfPixelInRectangle = 0;  //面积
        private double MeanValueOfPixelInRectangle = 0; //平均值
        private double SDOfPixelInRectangle = 0;//标准差
        private int MaxValueOfPixelInRectangle = -1000000;//最大值
        private int MinValueOfPixelInRectangle = 1000000;//最小值

        /// <summary>
        /// Set by a single-click press on the rectangle body and cleared on release or leave;
        /// Rect_MouseMove moves the whole object only while it is set.
        /// </summary>
        bool isMove = false;
        /// <summary>
        /// Builds a shape for interactive drawing: all four handles start on startPoint, so the
        /// rectangle has zero size until a handle is dragged. Both the rectangle and the label take
        /// the Delete key once they have keyboard focus.
        /// </summary>
        public FusionSceneRectangle(Vector startPoint)
        {
            #region create scene objects

            Visuals.Add(Create<System.Windows.Shapes.Rectangle>(startPoint, true));
            rect = Visuals.Last().VisualElement as System.Windows.Shapes.Rectangle;
            rect.ContextMenu = new ContextMenu();
            MenuItem menuItem1 = new MenuItem();
            menuItem1.Header = TranslationManager.Instance.TranslationProvider.Translate("DeleteKey").ToString();
            menuItem1.FontSize = 14;
            menuItem1.Click += this.Item1_Click;
            rect.ContextMenu.Items.Add(menuItem1);
            //add PropertyMenuItem
            MenuItem menuItem2 = CreateGraphicsPropertyMenuItem();
            rect.ContextMenu.Items.Add(menuItem2);


            // The label starts up and to the left of the start point; for example, a start of
            // (200,150) puts it at (110,70).
            Vector deltaVec = new Vector(90, 80);
            Visuals.Add(Create<MTextBlock>(startPoint - deltaVec, false));
            MTextBlock textBlock = Visuals.Last().VisualElement as MTextBlock;
            textBlock.Foreground = SelectedGraphicColor;
            textBlock.Margin = new Thickness(5, 5, 5, 0);
            textBlock.FontFamily = new FontFamily("Segoe UI");

            textBlock.MouseLeftButtonDown += this.TextBlock_MouseLeftButtonDown;
            textBlock.MouseLeftButtonUp += this.TextBlock_MouseLeftButtonUp;
            textBlock.MouseMove += this.TextBlock_MouseMove;
            textBlock.MouseEnter += TextBlock_MouseEnter;
            textBlock.MouseLeave += TextBlock_MouseLeave;
           

            // The label shares the rectangle's ContextMenu instance, so a right-click on either
            // shows the same Delete and property items.
            textBlock.ContextMenu = rect.ContextMenu;


            hitPoint = new Point(startPoint.X, startPoint.Y);    //拖出rect之前的offset

            // The size stays zero until the first handle drag; if it is still zero when a handle
            // is released or left, ClearZeroRect deletes the object.
            rect.Width=0;
            rect.Height=0;
            rect.StrokeThickness = SelectedGraphicWidth;
            rect.Stroke = SelectedGraphicColor;

            // Shared key handler for the rectangle and the label, so Delete takes the same removal
            // path as the menu item; it only sees keys while one of them holds keyboard focus,
            // which the MouseEnter handlers give.
            System.Windows.Input.KeyEventHandler keyEvent = (object o, KeyEventArgs e) =>
            {
                if (e.Key == Key.Delete)
                {
                    Item1_Click(o, e);
                }
            };

            // The four handles start on one point. On the first drag, Elli_MouseMove assigns roles
            // by list order: of the other three handles, the first becomes the one sharing X, the
            // second the one sharing Y, and the third the fixed diagonal anchor.
            for (int i = 0; i < 4; i++)
            {
                Visuals.Add(Create<EllipseCorner>(startPoint, false));
                EllipseCorner elli = Visuals.Last().VisualElement as EllipseCorner;
                elli.X1 = 0;
                elli.Y1 = 0;
                elli.Stroke = SelectedGraphicColor;
                elli.Fill = Brushes.PaleGreen;
                elli.MouseEnter += new MouseEventHandler(Elli_MouseEnter);
                elli.MouseLeave += new MouseEventHandler(Elli_MouseLeave);
                elli.MouseLeftButtonDown += new MouseButtonEventHandler(Elli_MouseLeftButtonDown);
                elli.MouseMove += new MouseEventHandler(Elli_MouseMove);
                elli.MouseLeftButtonUp += new MouseButtonEventHandler(Elli_MouseLeftButtonUp);
            }


            x = startPoint.X;
            y = startPoint.Y;

            #endregion create scene objects
            // CalculateRectSize receives the host canvas, so each time this callback runs, the
            // rectangle size is rebuilt from the handles and the label font is fitted to the host.
            BeforeAttachTo = CalculateRectSize;

            rect.MouseMove += new MouseEventHandler(Rect_MouseMove);
            rect.MouseEnter += new MouseEventHandler(Rect_MouseEnter);
            rect.MouseLeave += new MouseEventHandler(Rect_MouseLeave);
            rect.MouseLeftButtonDown += new MouseButtonEventHandler(Rect_MouseLeftButtonDown);
            rect.MouseLeftButtonUp += new MouseButtonEventHandler(Rect_MouseLeftButtonUp);
            rect.GotMouseCapture += new MouseEventHandler(Rect_GotMouseCapture);
           
            //为rect和textblock添加keydown事件
            rect.Focusable = true;
            textBlock.Focusable = true;
            rect.KeyDown+= keyEvent;
            textBlock.KeyDown+= keyEvent;
        }

        /// <summary>
        /// Shows a translated warning message box over the main window and marks the event handled,
        /// also when showing it throws.
        /// </summary>
        private void TextBlock_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                CustomMessageBox cus = new CustomMessageBox();
                cus.ShowMessageBox(Application.Current.MainWindow, TranslationManager.Instance.TranslationProvider.Translate("DoubleClickKey").ToString(), TranslationManager.Instance.TranslationProvider.Translate("WarningKey").ToString(), MessageBoxButton.OK, MessageBoxImage.Warning);

                e.Handled = true;
            }
            catch
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Undoes the highlight set by TextBlock_MouseEnter, ends any label drag and clears
        /// keyboard focus, so the Delete key no longer reaches this object.
        /// </summary>
        private void TextBlock_MouseLeave(object sender, MouseEventArgs e)
        {
            
            try
            {
                IsTextBlockMouseDown = false;
                MTextBlock m = e.Source as MTextBlock;
                m.Foreground = SelectedGraphicColor;

                // Visuals is empty once the object is deleted, so the rectangle lookup is skipped
                // then.
                if (Visuals.Count() != 0)
                {
                    (Visuals.Where(ele => ele.VisualElement is System.Windows.Shapes.Rectangle).First().VisualElement as System.Windows.Shapes.Rectangle).Stroke = SelectedGraphicColor;
                    (Visuals.Where(ele => ele.VisualElement is System.Windows.Shapes.Rectangle).First().VisualElement as System.Windows.Shapes.Rectangle).StrokeThickness = SelectedGraphicWidth;
                }

                Keyboard.ClearFocus();
                e.Handled = true;
            }
            catch
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Highlights the label and thickens the rectangle stroke by 2, then gives the label focus
        /// so the Delete key reaches keyEvent.
        /// </summary>
        private void TextBlock_MouseEnter(object sender, MouseEventArgs e)
        {
           
            try
            {
                MTextBlock m = e.Source as MTextBlock;
                m.Foreground = RelateGraphicColor;

                (Visuals.Where(ele => ele.VisualElement is System.Windows.Shapes.Rectangle).First().VisualElement as System.Windows.Shapes.Rectangle).Stroke = RelateGraphicColor;
                (Visuals.Where(ele => ele.VisualElement is System.Windows.Shapes.Rectangle).First().VisualElement as System.Windows.Shapes.Rectangle).StrokeThickness = SelectedGraphicWidth + 2;

                Keyboard.Focus(m);
                e.Handled = true;
            }
            catch
            {
                e.Handled = true;
            }

        }

        /// <summary>
        /// Builds a shape of known size: handles go to startPoint, +(w,0), +(w,h) and +(0,h), and
        /// the label is hidden with no highlight or key handlers. The rectangle's Width and Height
        /// start at 0; CalculateRectSize, set as BeforeAttachTo, derives them from the handle
        /// positions.
        /// </summary>
        public FusionSceneRectangle(Vector startPoint, double w, double h)
        {
            #region create scene objects

            Visuals.Add(Create<System.Windows.Shapes.Rectangle>(startPoint, true));
            rect = Visuals.Last().VisualElement as System.Windows.Shapes.Rectangle;
            rect.ContextMenu = new ContextMenu();
            MenuItem menuItem1 = new MenuItem();
            menuItem1.Header = TranslationManager.Instance.TranslationProvider.Translate("DeleteKey").ToString();
            menuItem1.FontSize = 14;
            menuItem1.Click += this.Item1_Click;
            rect.ContextMenu.Items.Add(menuItem1);
            //add PropertyMenuItem
            MenuItem menuItem2 = CreateGraphicsPropertyMenuItem();
            rect.ContextMenu.Items.Add(menuItem2);

            Visuals.Add(Create<MTextBlock>(startPoint, false));
            MTextBlock textBlock = Visuals.Last().VisualElement as MTextBlock;
            textBlock.Foreground = SelectedGraphicColor;
            textBlock.Margin = new Thickness(5, 5, 5, 0);
            textBlock.FontFamily = new FontFamily("Segoe UI");
            textBlock.MouseLeftButtonDown += this.TextBlock_MouseLeftButtonDown;
            textBlock.MouseLeftButtonUp += this.TextBlock_MouseLeftButtonUp;
            textBlock.MouseMove += this.TextBlock_MouseMove;
            textBlock.ContextMenu = rect.ContextMenu;
            textBlock.Visibility = Visibility.Hidden;

            hitPoint = new Point(startPoint.X, startPoint.Y);    //拖出rect之前的offset

            rect.Width = 0;
            rect.Height = 0;
            rect.StrokeThickness = SelectedGraphicWidth;
            rect.Stroke = SelectedGraphicColor;

            // Corner order for a start of (10,20) with w 30 and h 40: (10,20), (40,20), (40,60),
            // (10,60).
            for (int i = 0; i < 4; i++)
            {
                Vector deltaVec = new Vector(0, 0);
                if (i == 1)
                {
                    deltaVec = new Vector(w, 0);
                }
                if (i == 2)
                {
                    deltaVec = new Vector(w, h);
                }
                if (i == 3)
                {
                    deltaVec = new Vector(0, h);
                }
                Visuals.Add(Create<EllipseCorner>(startPoint + deltaVec, false));
                EllipseCorner elli = Visuals.Last().VisualElement as EllipseCorner;
                elli.X1 = 0;
                elli.Y1 = 0;
                elli.Stroke = SelectedGraphicColor;
                elli.Fill = Brushes.Blue;
                elli.MouseEnter += new MouseEventHandler(Elli_MouseEnter);
                elli.MouseLeave += new MouseEventHandler(Elli_MouseLeave);
                elli.MouseLeftButtonDown += new MouseButtonEventHandler(Elli_MouseLeftButtonDown);
                elli.MouseMove += new MouseEventHandler(Elli_MouseMove);
                elli.MouseLeftButtonUp += new MouseButtonEventHandler(Elli_MouseLeftButtonUp);
            }


            x = startPoint.X;
            y = startPoint.Y;

            #endregion create scene objects
            BeforeAttachTo = CalculateRectSize;

            rect.MouseMove += new MouseEventHandler(Rect_MouseMove);
            rect.MouseEnter += new MouseEventHandler(Rect_MouseEnter);
            rect.MouseLeave += new MouseEventHandler(Rect_MouseLeave);
            rect.MouseLeftButtonDown += new MouseButtonEventHandler(Rect_MouseLeftButtonDown);
            rect.MouseLeftButtonUp += new MouseButtonEventHandler(Rect_MouseLeftButtonUp);
            rect.GotMouseCapture += new MouseEventHandler(Rect_GotMouseCapture);

        }

        
       

        /// <summary>
        /// Creates a copy through the drawing constructor at (X,Y), then copies visual state index
        /// by index, so it depends on both objects having the same Visuals order. The statistics
        /// are copied rather than recomputed, and the copy's handles are hidden.
        /// </summary>
        public override object Clone()
        {
            FusionSceneRectangle clonedObj = new FusionSceneRectangle(new Vector(X, Y));
            // Visuals are paired by position; this only lines up while the source keeps its
            // constructor order. A deleted source has an empty list, so nothing is copied.
            for (int i = 0; i < Visuals.Count; i++)
            {
                clonedObj.Visuals[i].CanScale = this.Visuals[i].CanScale;
                clonedObj.Visuals[i].TranslationPoint = this.Visuals[i].TranslationPoint;

                if (Visuals[i].VisualElement is System.Windows.Shapes.Rectangle)
                {
                    (clonedObj.Visuals[i].VisualElement as System.Windows.Shapes.Rectangle).Height = (Visuals[i].VisualElement as System.Windows.Shapes.Rectangle).Height;
                    (clonedObj.Visuals[i].VisualElement as System.Windows.Shapes.Rectangle).Width = (Visuals[i].VisualElement as System.Windows.Shapes.Rectangle).Width;
                    (clonedObj.Visuals[i].VisualElement as System.Windows.Shapes.Rectangle).Stroke = (Visuals[i].VisualElement as System.Windows.Shapes.Rectangle).Stroke;
                    (clonedObj.Visuals[i].VisualElement as System.Windows.Shapes.Rectangle).Fill = (Visuals[i].VisualElement as System.Windows.Shapes.Rectangle).Fill;
                    (clonedObj.Visuals[i].VisualElement as System.Windows.Shapes.Rectangle).StrokeThickness = (Visuals[i].VisualElement as System.Windows.Shapes.Rectangle).StrokeThickness;
                }
                else if (Visuals[i].VisualElement is EllipseCorner)
                {
                    (clonedObj.Visuals[i].VisualElement as EllipseCorner).X1 = (Visuals[i].VisualElement as EllipseCorner).X1;
                    (clonedObj.Visuals[i].VisualElement as EllipseCorner).Y1 = (Visuals[i].VisualElement as EllipseCorner).Y1;
                    (clonedObj.Visuals[i].VisualElement as EllipseCorner).EllipseRadius = (Visuals[i].VisualElement as EllipseCorner).EllipseRadius;
                    (clonedObj.Visuals[i].VisualElement as EllipseCorner).Fill = (Visuals[i].VisualElement as EllipseCorner).Fill;
                    (clonedObj.Visuals[i].VisualElement as EllipseCorner).Stroke = (Visuals[i].VisualElement as EllipseCorner).Stroke;
                    (clonedObj.Visuals[i].VisualElement as EllipseCorner).StrokeThickness = (Visuals[i].VisualElement as EllipseCorner).StrokeThickness;
                }
                else if (Visuals[i].VisualElement is MTextBlock)
                {
                    (clonedObj.Visuals[i].VisualElement as MTextBlock).Text = (Visuals[i].VisualElement as MTextBlock).Text;
                    (clonedObj.Visuals[i].VisualElement as MTextBlock).Foreground = (Visuals[i].VisualElement as MTextBlock).Foreground;
                    (clonedObj.Visuals[i].VisualElement as MTextBlock).FlowDirection = (Visuals[i].VisualElement as MTextBlock).FlowDirection;
                    (clonedObj.Visuals[i].VisualElement as MTextBlock).VerticalAlignment = (Visuals[i].VisualElement as MTextBlock).VerticalAlignment;
                    (clonedObj.Visuals[i].VisualElement as MTextBlock).TextAlignment = (Visuals[i].VisualElement as MTextBlock).TextAlignment;
                    (clonedObj.Visuals[i].VisualElement as MTextBlock).FontFamily = (Visuals[i].VisualElement as MTextBlock).FontFamily;
                    (clonedObj.Visuals[i].VisualElement as MTextBlock).FontStyle = (Visuals[i].VisualElement as MTextBlock).FontStyle;
                    (clonedObj.Visuals[i].VisualElement as MTextBlock).FontWeight = (Visuals[i].VisualElement as MTextBlock).FontWeight;
                    (clonedObj.Visuals[i].VisualElement as MTextBlock).FontStretch = (Visuals[i].VisualElement as MTextBlock).FontStretch;
                    (clonedObj.Visuals[i].VisualElement as MTextBlock).InfoMode = (Visuals[i].VisualElement as MTextBlock).InfoMode;
                   
                }
            }
            // Copying the fields keeps them in step with the copied label text without sampling
            // the image again.
            clonedObj.AreaOfPixelInRectangle = this.AreaOfPixelInRectangle;
            clonedObj.MaxValueOfPixelInRectangle = this.MaxValueOfPixelInRectangle;
            clonedObj.MeanValueOfPixelInRectangle = this.MeanValueOfPixelInRectangle;
            clonedObj.MinValueOfPixelInRectangle = this.MinValueOfPixelInRectangle;
            clonedObj.PerimOfPixelInRectangle = this.PerimOfPixelInRectangle;
            clonedObj.SDOfPixelInRectangle = this.SDOfPixelInRectangle;
            clonedObj.HideOrShowEllipseCorner(true);
            return clonedObj;
        }



        /// <summary>
        /// Any gain of mouse capture by the rectangle shows the handles and sets a hand cursor.
        /// </summary>
        void Rect_GotMouseCapture(object sender, MouseEventArgs e)
        {
            try
            {
                HideOrShowEllipseCorner(false);

                rect.Cursor = Cursors.Hand;
                e.Handled = true;
            }
            catch
            {
                e.Handled = true;
            }
        }


        /// <summary>
        /// Moves only the label. Its TranslationPoint is in translation units, so the screen delta
        /// is divided by Parent.Scale; for example, a 10-pixel move at scale 2 shifts it by 5.
        /// </summary>
        void TextBlock_MouseMove(object sender, MouseEventArgs e)
        {
            try
            {
                if (IsTextBlockMouseDown && Visuals.Count > 0)
                {
                    // Set on the first drag step and never cleared here, so it records that the
                    // label has been moved by hand at least once.
                    if (!IsMTextBlockMoved) IsMTextBlockMoved = true;
                    Point mousePoint = e.GetPosition(((sender as MTextBlock).Parent as IInputElement));
                    Vector currentPoint = new Vector(mousePoint.X, mousePoint.Y);
                    // hitPoint1 is updated after each step, so delta is the move since the last
                    // event, not since button-down; it is taken to scene units at the current zoom.
                    Vector delta = (currentPoint - hitPoint1) / Parent.Scale;

                    Visuals.Where(en => en.VisualElement is MTextBlock).First().TranslationPoint = Visuals.Where(en => en.VisualElement is MTextBlock).First().TranslationPoint + delta;
                    UpdatePosition(Visuals.Where(en => en.VisualElement is MTextBlock).First());

                    hitPoint1 = currentPoint;
                }

                e.Handled = true;
            }
            catch
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Releasing capture ends the drag that TextBlock_MouseLeftButtonDown began; the flag is
        /// cleared as well, so later moves do nothing.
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
        /// Captures the mouse so moves keep arriving when the pointer runs ahead of the label; a
        /// double click still captures but clears the drag flag, so no move follows.
        /// </summary>
        void TextBlock_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                IsTextBlockMouseDown = true;
                if (e.ClickCount > 1) IsTextBlockMouseDown = false; //==double click
                Mouse.Capture(sender as MTextBlock);
                Point mousePoint = e.GetPosition(((sender as MTextBlock).Parent as IInputElement));
                hitPoint1 = new Vector(mousePoint.X, mousePoint.Y);

                e.Handled = true;

            }
            catch
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Resizes the rectangle from the handle that differs from its origin in both X and Y,
        /// using the absolute distance between their positions. It then fits the label font to the
        /// host canvas size. Any failure is swallowed.
        /// </summary>
        void CalculateRectSize(Canvas host)
        {
            try
            {
                // While all handles sit on one point no handle differs in both coordinates and
                // First would throw, so the resize is skipped and the size stays zero.
                if (!IsEllipsesSuperPosition(Visuals.Where(en => en.VisualElement is EllipseCorner).ToList()))
                {
                    VisualEntity rectVisual = Visuals.Where(en => en.VisualElement is System.Windows.Shapes.Rectangle).First();
                    // The 0.01 margin keeps handles that differ from the origin only by
                    // floating-point noise from counting as the diagonal.
                    VisualEntity diagonalEllipse = Visuals.Where(en => en.VisualElement is EllipseCorner && Math.Abs(en.TranslationPoint.X - rectVisual.TranslationPoint.X) > 0.01 && Math.Abs(en.TranslationPoint.Y - rectVisual.TranslationPoint.Y) > 0.01).First();

                    (rectVisual.VisualElement as System.Windows.Shapes.Rectangle).Width = Math.Abs(GetAbsPosition(diagonalEllipse).X - GetAbsPosition(rectVisual).X);
                    (rectVisual.VisualElement as System.Windows.Shapes.Rectangle).Height = Math.Abs(GetAbsPosition(diagonalEllipse).Y - GetAbsPosition(rectVisual).Y);
                }
                var textBlock = Visuals.Where(en => en.VisualElement is MTextBlock).FirstOrDefault();
                if (textBlock != null)
                {
                    (textBlock.VisualElement as MTextBlock).FontSize = FontSizeSetting.GetFontSizeToFit(host.Width, host.Height);
                }
            }
            catch { }
        }

        #region 2016/9/22 add function.

        /// <summary>
        /// True only when every EllipseCorner in the list shares one X and one Y. An empty list
        /// yields zero distinct values and so returns false.
        /// </summary>
        private bool IsEllipsesSuperPosition(IList<VisualEntity> ellipseList)
        {
            bool b = false;

            List<double> xs = new List<double>();
            List<double> ys = new List<double>();
            foreach (VisualEntity item in ellipseList)
            {
                if (item.VisualElement is EllipseCorner)
                {
                    xs.Add(item.TranslationPoint.X);
                    ys.Add(item.TranslationPoint.Y);
                }
            }
            if (xs.Distinct().Count() == 1 && ys.Distinct().Count() == 1)
                b = true;
            return b;
        }

        /// <summary>
        /// Returns the first handle that differs from source in both coordinates by exact
        /// comparison; it returns source when all handles coincide and null when no handle
        /// qualifies.
        /// </summary>
        private VisualEntity GetDiagonalEllipsePoint(IList<VisualEntity> ellipseList, VisualEntity source)
        {
            double sx = source.TranslationPoint.X;
            double sy = source.TranslationPoint.Y;

            if (IsEllipsesSuperPosition(ellipseList))
            {
                return source;
            }

            double tempX = 0;
            double tempY = 0;
            VisualEntity retVisual = null;
            foreach (VisualEntity item in ellipseList)
            {
                if (item.VisualElement is EllipseCorner)
                {
                    tempX = item.TranslationPoint.X;
                    tempY = item.TranslationPoint.Y;
                    if (tempX != sx && tempY != sy)
                    {
                        retVisual = item;
                        break;
                    }
                }
            }
            return retVisual;
        }

        #endregion


        #region 2016/9/27 重构
        /// <summary>
        /// Each visual is moved to the position GetRotateEllipseCorner gives for it. The rectangle
        /// is then anchored again at the top-left handle, and its size is rebuilt from the handle
        /// diagonal to that corner.
        /// </summary>
        public override void RotateBy(bool isRotation)
        {
            foreach (var visual in Visuals)
            {
                visual.TranslationPoint = GetRotateEllipseCorner(visual);
                UpdatePosition(visual);
            }
            // After rotation the old origin corner may no longer be top-left, so the rectangle's
            // translation and its Canvas Left and Top are reset from GetLeftTopVisual of the
            // handles.
            Visuals.First().TranslationPoint = GetLeftTopVisual(Visuals.Where(ele => ele.VisualElement is EllipseCorner).ToList()).TranslationPoint;
            Vector absPoint = GetAbsPosition(Visuals.First());
            Canvas.SetLeft((Visuals.First().VisualElement as System.Windows.Shapes.Rectangle), absPoint.X);
            Canvas.SetTop((Visuals.First().VisualElement as System.Windows.Shapes.Rectangle), absPoint.Y);

            List<VisualEntity> visualsClone = Visuals.OfType<VisualEntity>().ToList();

            // Only a handle that differs from the new origin in both coordinates can be the
            // diagonal; with zero width or height none exists, and the size is left unchanged.
            VisualEntity diagonalEllipse = visualsClone.FirstOrDefault(ell => Math.Abs(ell.TranslationPoint.Y - Visuals.First().TranslationPoint.Y) > 0.01 && Math.Abs(ell.TranslationPoint.X - Visuals.First().TranslationPoint.X) > 0.01 && ell.VisualElement is EllipseCorner);
            if (diagonalEllipse == null)
                return;
            (Visuals.First().VisualElement as System.Windows.Shapes.Rectangle).Width = Math.Abs(diagonalEllipse.TranslationPoint.X - Visuals.First().TranslationPoint.X) * Parent.Scale;
            (Visuals.First().VisualElement as System.Windows.Shapes.Rectangle).Height = Math.Abs(diagonalEllipse.TranslationPoint.Y - Visuals.First().TranslationPoint.Y) * Parent.Scale;
        }


        /// <summary>
        /// A rectangle with zero width or height is removed from the parent's list and detached
        /// from its canvas, and its visuals are cleared. DetachFrom needs the first visual to find
        /// the canvas, so Visuals is cleared last.
        /// </summary>
        private void ClearZeroRect()
        {
            if (rect.Height == 0 || rect.Width == 0)
            {
                // Release and leave both call this, so a second call after deletion finds Visuals
                // empty, or Parent null, and stops.
                if (Parent == null || Visuals.Count == 0)
                    return;
                Parent.SceneObjList.Remove(this);
                DetachFrom(((Visuals.FirstOrDefault()).VisualElement as System.Windows.Shapes.Rectangle).Parent as Canvas);
                Visuals.Clear();

            }
        }
        #endregion





        #region 2016/9/23 调整ellipse
        /// <summary>
        /// Ends the resize, deletes the shape if it has collapsed, hides the handles and releases
        /// the capture taken on button-down.
        /// </summary>
        void Elli_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                Isdown = false;
                ClearZeroRect();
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
        /// Capturing the small handle keeps moves arriving when the pointer leaves it; the hit
        /// point is stored after Parent.GetHitPoint mapping so deltas use the same units as
        /// TranslationPoint.
        /// </summary>
        void Elli_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                Mouse.Capture(sender as EllipseCorner);

                Point mousePoint = e.GetPosition(((sender as EllipseCorner).Parent as IInputElement));
                hitPoint = Parent.GetHitPoint(mousePoint);
                Isdown = true;
                if (e.ClickCount > 1) Isdown = false; //==double click

                e.Handled = true;

            }
            catch
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Resizes by moving the dragged handle by the full delta, the handle sharing its X by the
        /// delta's X only, and the handle sharing its Y by the delta's Y only. The diagonal handle
        /// stays fixed. The label text is then recomputed on every step.
        /// </summary>
        void Elli_MouseMove(object sender, MouseEventArgs e)
        {
            try
            {
                EllipseCorner elli = e.Source as EllipseCorner;
                elli.Cursor = Cursors.Cross;
                if (e.LeftButton == MouseButtonState.Pressed)
                {
                    // IsDrawing lets the very first drag resize without a press on a handle; after
                    // that, only a press on a handle (Isdown) does.
                    if (Isdown || IsDrawing)
                    {
                        Point mousePoint = e.GetPosition(((sender as EllipseCorner).Parent as IInputElement));
                        Point hitPointOnCanvas = Parent.GetHitPoint(mousePoint);
                        Vector delta = hitPointOnCanvas - hitPoint;

                        VisualEntity selectedElli = Visuals.Where(x => x.VisualElement == elli).First();
                        //找到与selectedElli在横坐标上相同的elli
                        VisualEntity verticalElli = Visuals.OfType<VisualEntity>().FirstOrDefault(ell => (ell.VisualElement is EllipseCorner) && (ell.VisualElement != elli) && Math.Abs(ell.TranslationPoint.X - selectedElli.TranslationPoint.X) < double.Epsilon);
                        if (verticalElli == null)
                            return;
                        //找到与selectedElli在纵坐标上相同的elli
                        VisualEntity horizontalElli = Visuals.OfType<VisualEntity>().FirstOrDefault(ell => (ell.VisualElement is EllipseCorner) && (ell.VisualElement != elli) && Math.Abs(ell.TranslationPoint.Y - selectedElli.TranslationPoint.Y) < double.Epsilon && ell != verticalElli);
                        if (horizontalElli == null)
                            return;


                        // With the dragged, same-X and same-Y handles removed, the one left is the
                        // anchor at the opposite corner.
                        List<VisualEntity> list = Visuals.Where(en => en.VisualElement is EllipseCorner).ToList();
                        list.Remove(selectedElli);
                        list.Remove(verticalElli);
                        list.Remove(horizontalElli);
                        VisualEntity diagonalEllipse = list.First();//返回对角线ellipse

                        Vector otherVector0 = diagonalEllipse.TranslationPoint;
                        double x0 = selectedElli.TranslationPoint.X + delta.X;
                        double y0 = selectedElli.TranslationPoint.Y + delta.Y;
                        // Each axis takes the smaller of the dragged corner and the anchor, so X
                        // and Y stay top-left even when the drag crosses the anchor. Example:
                        // dragged (10,10), anchor (50,40), delta (5,-3) gives x 15 and y 7.
                        if (x0 > otherVector0.X)
                        {
                            x = otherVector0.X;
                        }
                        else
                        {
                            x = x0;
                        }
                        if (y0 > otherVector0.Y)
                        {
                            y = otherVector0.Y;
                        }
                        else
                        {
                            y = y0;
                        }
                        selectedElli.TranslationPoint += delta;
                        verticalElli.TranslationPoint += new Vector(delta.X, 0);
                        horizontalElli.TranslationPoint += new Vector(0, delta.Y);
                        // The rectangle's origin comes from the X and Y properties, that is, the x
                        // and y just chosen.
                        Visuals.First().TranslationPoint = new Vector(X, Y);

                        foreach (VisualEntity item in Visuals)
                        {
                            UpdatePosition(item);
                        }
                        // Width and height come from absolute positions, so they are in canvas
                        // units, unlike the translation points.
                        rect.Width = Math.Abs(GetAbsPosition(selectedElli).X - GetAbsPosition(diagonalEllipse).X);
                        rect.Height = Math.Abs(GetAbsPosition(selectedElli).Y - GetAbsPosition(diagonalEllipse).Y);

                        // Advancing the stored hit point makes the next delta cover only the next
                        // step, not the whole drag.
                        hitPoint = hitPointOnCanvas;

                        CalculateStatisticInformation(Visuals.First(), rect.Width, rect.Height);

                        // On the first drawing step, capture moves to this handle and Isdown takes
                        // over from IsDrawing, so the drag keeps resizing until release.
                        if (IsDrawing)
                        {


                            Mouse.Capture(elli);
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

        /// <summary>
        /// Moves the handle pair on the edge through selectedPoint: a vertical delta moves the two
        /// handles with that Y, and a horizontal delta moves the two with that X; a zero delta runs
        /// both branches. The size is then half the summed offsets from the top-left handle. For
        /// corners at offsets (0,0), (30,0), (30,20) and (0,20), that gives 60/2 = 30 wide and 40/2
        /// = 20 high, set with no Parent.Scale factor.
        /// </summary>
        public void UpdateElli(Vector delta, Vector selectedPoint)
        {
            var ellipses = Visuals.Where(i => (i.VisualElement is EllipseCorner));
            double eps = 1e-10;
            if (delta.X == 0)
            {
                var ells = ellipses.Where(i => Math.Abs(i.TranslationPoint.Y - selectedPoint.Y) < eps).ToList();
                for (int i = 0; i < 2; ++i)
                    if (ells.Count > 1)
                        ells[i].TranslationPoint += delta;
            }
            if (delta.Y == 0)
            {
                var ells = ellipses.Where(i => Math.Abs(i.TranslationPoint.X - selectedPoint.X) < eps).ToList();
                for (int i = 0; i < 2; ++i)
                    if (ells.Count > 1)
                        ells[i].TranslationPoint += delta;
            }
            double minX = ellipses.Min(i => i.TranslationPoint.X);
            double minY = ellipses.Min(i => i.TranslationPoint.Y);
            var lu = ellipses.FirstOrDefault(i => i.TranslationPoint.X == minX && i.TranslationPoint.Y == minY);
            // Only handles that strictly exceed the top-left handle in both coordinates are
            // candidates here.
            var rd = ellipses.FirstOrDefault(i => i.TranslationPoint.X > lu.TranslationPoint.X && i.TranslationPoint.Y > lu.TranslationPoint.Y && lu != i);
            double width = 0, height = 0;
            foreach (var i in ellipses)
            {
                Vector tmp = i.TranslationPoint - lu.TranslationPoint;
                width += tmp.X;
                height += tmp.Y;
            }
            rect.Width = width * 0.5;
            rect.Height = height * 0.5;
            Visuals.First().TranslationPoint = lu.TranslationPoint;

            foreach (var i in Visuals)
            {
                UpdatePosition(i);
            }
        }
        #endregion


        #region 2016/9/27
        /// <summary>
        /// Places the label 60 units left of the rectangle and 40 units plus its own height above
        /// it, then flips it to the right or below when it would start off-view, and pulls it back
        /// by its own size when it would overrun. Example: rectangle at absolute (30,100), width
        /// 100, no translation, label 80 by 50, view 200 wide: left is -30, so it becomes 170; 250
        /// &gt; 200, so it becomes 90; top stays 10.
        /// </summary>
        void UpdateTextBlockPosition(VisualEntity rect, double rectWidth, double rectHeight, double viewWidth, double viewHeight)
        {
            MTextBlock mtextBlock = Visuals.Where(en => en.VisualElement is MTextBlock).First().VisualElement as MTextBlock;

            Vector offsetPoint = new Vector(Parent.Translation.X, Parent.Translation.Y);

            double left = GetAbsPosition(rect).X - 60 - offsetPoint.X;
            double top = GetAbsPosition(rect).Y - 40 - mtextBlock.Height - offsetPoint.Y;

            if (left < 0)
            {
                left = GetAbsPosition(rect).X + 40 + rectWidth;
            }
            if (left + mtextBlock.Width > viewWidth)
            {
                left = left - mtextBlock.Width;
            }

            if (top < 0)
            {
                top = GetAbsPosition(rect).Y + 40 + rectHeight;
            }
            if (top + mtextBlock.Height > viewHeight)
            {
                top = top - mtextBlock.Height;
            }

            Visuals.Where(en => en.VisualElement is MTextBlock).First().TranslationPoint = new Vector(left, top);
            UpdatePosition(Visuals.Where(en => en.VisualElement is MTextBlock).First());

        }


        /// <summary>
        /// Recomputes every statistic and rewrites the label. The steps are: reset the fields,
        /// convert the size to translation units, show *** if the rectangle crosses the image edge,
        /// otherwise intersect it with the rotated image bounds, convert area and perimeter to
        /// millimetres, sample the pixel buffer, and format the results.
        /// </summary>
        void CalculateStatisticInformation(VisualEntity rect, double width, double height)
        {
            AreaOfPixelInRectangle = 0;
            PerimOfPixelInRectangle = 0;
            MeanValueOfPixelInRectangle = 0;
            SDOfPixelInRectangle = 0;
            MaxValueOfPixelInRectangle = -1000000;
            MinValueOfPixelInRectangle = 1000000;
            string con = "";//textblock
            MTextBlock mtextBlock = Visuals.Where(en => en.VisualElement is MTextBlock).First().VisualElement as MTextBlock;

            // The first FusionSceneImg in the parent's list is the image measured; both callers in
            // this class catch the exception First throws when none exists.
            FusionSceneImg imageScene = Parent.SceneObjList.OfType<FusionSceneImg>().First();
            var imageWidth = imageScene.Width / Parent.Scale;
            var imageHeight = imageScene.Height / Parent.Scale;
            //获取矩形的left, top, width, height

            width = width / Parent.Scale;
            height = height / Parent.Scale;

            // Width and height are now in translation units, like rect.TranslationPoint. If any
            // edge crosses the image bounds, every value shows *** and no partial overlap is
            // measured.
            if (IsRectangleOutside(imageScene.Visuals.First(), rect, imageWidth, imageHeight, width, height))
            {
                con = "Area: ***\r\n";
                con += "SD: ***\r\n";
                con += "Max: ***\r\n";
                con += "Min: ***\r\n";
                con += "Mean: ***\r\n";
                mtextBlock.Text = con;

            }
            else
            {
                // LeftTopPoint must be set before the pixel sampling below, because
                // FindLeftTopValue and FindRightBottomValue subtract it to give coordinates
                // relative to the image corner.
                Vector imageVertex = GetRotationImageVertex(imageScene.Visuals.First().TranslationPoint, imageWidth, imageHeight, Parent.ImageRotationAngle);
                LeftTopPoint = GetAbsPosition(imageVertex);
                var rotatedImageLeft = imageVertex.X;
                var rotatedImageTop = imageVertex.Y;

                // At 90 or 270 degrees the displayed image is transposed; for example, 512 by 256
                // becomes 256 by 512 for the clip. A negative angle such as -90 also gives a
                // nonzero remainder.
                if (Parent.ImageRotationAngle % 180 != 0)
                {
                    double temp = imageWidth;
                    imageWidth = imageHeight;
                    imageHeight = temp;
                }
                CreateClip(rotatedImageLeft, rotatedImageTop, imageWidth, imageHeight);
                // IntPoint truncates the double coordinates toward zero, so a corner at 10.7
                // enters the intersection as 10.
                var subject = CreateSubject(rect.TranslationPoint.X, rect.TranslationPoint.Y, width, height);

                List<List<IntPoint>> solution = new List<List<IntPoint>>();
                Clipper clipper = new Clipper();
                clipper.AddPaths(subject, PolyType.ptSubject, true);
                clipper.AddPaths(this.clip, PolyType.ptClip, true);//创建裁剪框
                // Two axis-aligned rectangles meet in at most one rectangle, so the solution holds
                // one polygon or, with no overlap, none.
                clipper.Execute(ClipType.ctIntersection, solution, PolyFillType.pftNonZero, PolyFillType.pftNonZero);//交集的结果

                // Area is summed from Clipper.Area, and perimeter from each polygon's bounding box
                // through CalculatePerim.
                foreach (var item in solution)
                {
                    AreaOfPixelInRectangle += Clipper.Area(item);
                    PerimOfPixelInRectangle += this.CalculatePerim(item);
                }

                var originalImageDto = imageScene.GetOriginalImageDto();//原图的dto,包含原图的图像数据
                var pixelSpacing = imageScene.GetPixelSpacingRow();
                int pixelRepresentation = originalImageDto.PixelRepresentation;//表示像素数据的表示形式 0-->无符号  1 --> 有符号
                var rescaleIntercept = originalImageDto.RescaleIntercept;//    
                var rescaleSlope = originalImageDto.RescaleSlope;           //上面两个参数用来从像素值计算SU值(Standardized Uptake Values)
                int pRows = originalImageDto.Height;
                int pColumns = originalImageDto.Width;
                //创建过程实际上是: 首先从原图的dto中提取数据, 转成显示控件也就是WPF显示控件的数据, 然后根据高度和缩放度计算图像数据的矩阵; 创建solution多边形(矩形和裁剪框之间)

                double pRatio = (imageScene.GetUserControl().Width / originalImageDto.Width);

                // Squared translation units are scaled to canvas pixels, converted to original
                // pixels and then to mm². Example: area 100, scale 2, ratio 0.5, spacing 0.8 gives
                // 100·4/0.25·0.64 = 1024. The perimeter has no Scale factor: 40/0.5·0.8 = 64.
                AreaOfPixelInRectangle = AreaOfPixelInRectangle * Math.Pow(Parent.Scale, 2) / Math.Pow(pRatio, 2) * Math.Pow(pixelSpacing, 2);
                PerimOfPixelInRectangle = PerimOfPixelInRectangle / pRatio * pixelSpacing;//周长

                // With no overlap, mean and SD are set to zero while max and min keep their reset
                // sentinels, and formatting still goes ahead.
                if (solution.Count() == 0)   //面积无效      
                {
                    MeanValueOfPixelInRectangle = 0;
                    SDOfPixelInRectangle = 0;
                }
                else
                {
                    // The first polygon is the whole overlap. The sampler matches
                    // PixelRepresentation: a signed buffer for 1, an unsigned one otherwise.
                    bool isValid = true;
                    if (pixelRepresentation == 1)//有符号
                        isValid = this.CalculateSignedParameter(solution.First(), this.TransferToSignedImageData(imageScene), pRatio, pRows, pColumns, AreaOfPixelInRectangle);
                    else
                        isValid = this.CalculateUnSignedParameter(solution.First(), this.TransferToUnsignedImageData(imageScene), pRatio, pRows, pColumns, AreaOfPixelInRectangle);
                    // False means an in-range row and column still gave an index past the buffer;
                    // the label shows *** and formatting is skipped.
                    if (!isValid)
                    {
                        con = "Area: ***\r\n";
                        con += "SD: ***\r\n";
                        con += "Max: ***\r\n";
                        con += "Min: ***\r\n";
                        con += "Mean: ***\r\n";
                        mtextBlock.Text = con;
                        return;
                    }

                }
                // With PixelRepresentation 1, raw statistics are mapped with slope and intercept.
                // Example: mean 100, slope 1, intercept -1024 shows -924.00. The SD takes the
                // slope only.
                if (pixelRepresentation == 1)//有符号
                {
                    con = "Area: " + AreaOfPixelInRectangle.ToString("0.00") + "mm²\r\n";//显示面积数据
                    con = con + "SD: " + (this.SDOfPixelInRectangle * rescaleSlope).ToString("0.00") + "\r\n";
                    con = con + "Max: " + (MaxValueOfPixelInRectangle * rescaleSlope + rescaleIntercept).ToString("0.00") + "\r\n";
                    con = con + "Min: " + (this.MinValueOfPixelInRectangle * rescaleSlope + rescaleIntercept).ToString("0.00") + "\r\n";
                    con = con + "Mean: " + (this.MeanValueOfPixelInRectangle * rescaleSlope + rescaleIntercept).ToString("0.00") + "\r\n";
                    mtextBlock.Text = con;


                }
                else
                {
                    // In the unsigned case, each raw value, SD included, goes through
                    // FuseStatics.CalculateSUValueFromPixel with the image's dataset; a value
                    // whose conversion fails stays 0 and prints as 0.00.
                    double Max = 0, Min = 0, Mean = 0, SD = 0;
                    double suValue = 0;
                    // suValue is shared across the four calls. A failed call returns false, so its
                    // suValue is never copied.
                    if (FuseStatics.CalculateSUValueFromPixel(new DicomFuserInfo(imageScene.GetDatasetByRef()), MaxValueOfPixelInRectangle, out suValue))
                        Max = suValue;
                    if (FuseStatics.CalculateSUValueFromPixel(new DicomFuserInfo(imageScene.GetDatasetByRef()), MinValueOfPixelInRectangle, out suValue))
                        Min = suValue;
                    if (FuseStatics.CalculateSUValueFromPixel(new DicomFuserInfo(imageScene.GetDatasetByRef()), MeanValueOfPixelInRectangle, out suValue))
                        Mean = suValue;
                    if (FuseStatics.CalculateSUValueFromPixel(new DicomFuserInfo(imageScene.GetDatasetByRef()), SDOfPixelInRectangle, out suValue))
                        SD = suValue;

                    con = "Area: " + AreaOfPixelInRectangle.ToString("0.00") + "mm²\r\n";
                    con = con + "SD: " + SD.ToString("0.00") + "\r\n";
                    con = con + "Max: " + Max.ToString("0.00") + "\r\n";
                    con = con + "Min: " + Min.ToString("0.00") + "\r\n";
                    con = con + "Mean: " + Mean.ToString("0.00") + "\r\n";
                    mtextBlock.Text = con;
                }
            }

        }
        #endregion



        #region 2016/9/26 统计信息


        #region 2016/9/26 判断矩形是否超出图像范围

        /// <summary>
        /// True when the rectangle reaches past any image edge. A non-square image's corner is
        /// moved through GetRotationImageVertex, a square one uses its translation point as is, and
        /// the sides swap at 90 and 270 degrees. Example: corner (0,0), image 256 square, rectangle
        /// at x 250 with width 10 reaches 260 &gt; 256, so it is outside.
        /// </summary>
        private bool IsRectangleOutside(VisualEntity image, VisualEntity rect, double imageWidth, double imageHeight, double rectWidth, double rectHeight)
        {
            Vector imageVertex;
            if (imageWidth != imageHeight)
            {
                imageVertex = GetRotationImageVertex(image.TranslationPoint, imageWidth, imageHeight, Parent.ImageRotationAngle);
            }
            else
                imageVertex = image.TranslationPoint;
            if (Parent.ImageRotationAngle % 180 != 0)
            {
                double temp = imageWidth;
                imageWidth = imageHeight;
                imageHeight = temp;
            }

            return ((rect.TranslationPoint.X < imageVertex.X) || (rect.TranslationPoint.X + rectWidth > imageVertex.X + imageWidth) || (rect.TranslationPoint.Y < imageVertex.Y) || (rect.TranslationPoint.Y + rectHeight > imageVertex.Y + imageHeight));
        }
        #endregion


        #region 2016/9/26 创建clip

        /// <summary>
        /// Replaces the clip with one path ordered top-left, top-right, bottom-right, bottom-left;
        /// IntPoint truncates each coordinate.
        /// </summary>
        private void CreateClip(double leftOfImage, double topOfImage, double imageWidth, double imageHeight)
        {
            this.clip.Clear();
            this.clip.Add(new List<IntPoint>(4));
            //画面大小
            this.clip[0].Add(new IntPoint(leftOfImage, topOfImage));
            this.clip[0].Add(new IntPoint(leftOfImage + imageWidth, topOfImage));
            this.clip[0].Add(new IntPoint(leftOfImage + imageWidth, topOfImage + imageHeight));
            this.clip[0].Add(new IntPoint(leftOfImage, topOfImage + imageHeight));
        }
        #endregion

        #region 2016/9/26 创建subject

        /// <summary>
        /// Builds a fresh subject polygon in the same corner order as CreateClip, so the
        /// intersection sees both with matching orientation.
        /// </summary>
        private List<List<IntPoint>> CreateSubject(double rectX, double rectY, double rectWidth, double rectHeight)
        {

            List<List<IntPoint>> subject = new List<List<IntPoint>>(1);
            subject.Add(new List<IntPoint>(4));
            subject[0].Add(new IntPoint(rectX, rectY));
            subject[0].Add(new IntPoint(rectX + rectWidth, rectY));
            subject[0].Add(new IntPoint(rectX + rectWidth, rectY + rectHeight));
            subject[0].Add(new IntPoint(rectX, rectY + rectHeight));
            return subject;
        }
        #endregion


        #region 2016/9/26 计算周长

        /// <summary>
        /// The perimeter of the path's bounding box, with corners mapped through FindLeftTopValue
        /// and FindRightBottomValue; for example, a 30 by 20 box gives 2·(30+20) = 100.
        /// </summary>
        private double CalculatePerim(List<IntPoint> path)
        {
            double perim = 0;



            IntPoint lT = this.FindLeftTopValue(path);
            IntPoint rB = this.FindRightBottomValue(path);
            double height = Math.Abs(rB.Y - lT.Y);
            double width = Math.Abs(rB.X - lT.X);
            perim = 2 * (width + height);

            return perim;
        }



        #endregion


        #region 2016/9/26 计算无符号统计参数

        /// <summary>
        /// Walks an integer grid over the overlap's bounding box and maps each point to a buffer
        /// row and column using the parent's RoiSrcOffset and RoiSrcScale. Points whose row or
        /// column falls outside the buffer are skipped, but an in-range pair whose index passes the
        /// buffer length returns false. Example: height 512, offset 0.1, scale 0.5, 256 rows, i 100
        /// gives (100-51.2)/256·255 ≈ 48.6, rounded to row 49.
        /// </summary>
        private bool CalculateUnSignedParameter(List<IntPoint> path, IList<ushort> unSignedImageData, double pRatio, int pRows, int pColumns, double pArea)
        {
            FusionSceneImg image = Parent.SceneObjList.OfType<FusionSceneImg>().First();

            // With pRatio set to 1, the grid runs from the top-left corner to the bottom-right
            // corner, end excluded; the corners are integers, so Ceiling leaves them unchanged,
            // and rows 10 to 20 sample 10 through 19.
            pRatio = 1;
            double sumOfValues = 0;
            int count = 0;
            List<ushort> pixelValues = new List<ushort>();
            IntPoint leftTop = this.FindLeftTopValue(path);
            IntPoint rightBottom = this.FindRightBottomValue(path);
            // At 90 or 270 degrees the rotated buffer is indexed with pRows as the stride and has
            // pColumns rows. This must stay in step with the rotation done in
            // TransferToUnsignedImageData.
            if (Parent.ImageRotationAngle % 180 != 0)
            {
                int temp = pColumns;
                pColumns = pRows;
                pRows = temp;
            }

            for (int i = (int)Math.Ceiling(leftTop.Y / pRatio); i < (int)Math.Ceiling(rightBottom.Y / pRatio); i++)
            {
                for (int j = (int)Math.Ceiling(leftTop.X / pRatio); j < (int)Math.Ceiling(rightBottom.X / pRatio); j++)
                {
                    double heightDiff = i - image.Height * image.Parent.RoiSrcOffset.Y;
                    double widthDiff = j - image.Width * image.Parent.RoiSrcOffset.X;

                    int row = (int)Math.Round(heightDiff / (image.Height * image.Parent.RoiSrcScale.Y) * (pRows - 1));
                    int col = (int)Math.Round(widthDiff / (image.Width * image.Parent.RoiSrcScale.X) * (pColumns - 1));
                    if (row < pRows && row >= 0 && col < pColumns && col >= 0)
                    {
                        int subscript = row * pColumns + col;
                        if (subscript >= 0 && subscript < unSignedImageData.Count())
                        {
                            count++;
                            sumOfValues += unSignedImageData[subscript];
                            pixelValues.Add(unSignedImageData[subscript]);
                        }
                        else
                            return false;
                    }
                }
            }

            // If no point was sampled, mean and SD keep their reset zeros, max and min keep their
            // sentinels, and true is still returned.
            if (count != 0)
            {
                this.MeanValueOfPixelInRectangle = sumOfValues / count;
                this.MeanValueOfPixelInRectangle = Math.Round(this.MeanValueOfPixelInRectangle, 2);

                double sumOfSquares = 0;
                for (int i = 0; i < pixelValues.Count(); i++)
                {
                    // A population SD around the mean already rounded to two decimals; for values
                    // 1, 2, 3 and 4, the mean is 2.5, the squares sum to 5, and the result is
                    // √1.25 rounded to 1.12.
                    sumOfSquares += (pixelValues[i] - this.MeanValueOfPixelInRectangle) * (pixelValues[i] - this.MeanValueOfPixelInRectangle);
                }

                this.MinValueOfPixelInRectangle = pixelValues.Min();
                this.MaxValueOfPixelInRectangle = pixelValues.Max();
                this.SDOfPixelInRectangle = Math.Sqrt(sumOfSquares / pixelValues.Count);
                this.SDOfPixelInRectangle = Math.Round(this.SDOfPixelInRectangle, 2);
            }
            return true;
        }

        #endregion


        #region 2016/9/26 计算有符号统计参数

        /// <summary>
        /// The same grid walk, index mapping and statistics as CalculateUnSignedParameter, over
        /// 16-bit signed values; the raw results are mapped with slope and intercept only when the
        /// label is formatted.
        /// </summary>
        private bool CalculateSignedParameter(List<IntPoint> path, IList<short> SignedImageData, double pRatio, int pRows, int pColumns, double pArea)
        {
            FusionSceneImg image = Parent.SceneObjList.OfType<FusionSceneImg>().First();
            pRatio = 1;
            double sumOfValues = 0;
            int count = 0;
            List<short> pixelValues = new List<short>();
            IntPoint leftTop = this.FindLeftTopValue(path);
            IntPoint rightBottom = this.FindRightBottomValue(path);
            // Rows and columns swap at 90 and 270 degrees for the same reason as in the unsigned
            // sampler, to match the buffer that GetRotateImage rotates.
            if (Parent.ImageRotationAngle % 180 != 0)
            {
                int temp = pColumns;
                pColumns = pRows;
                pRows = temp;
            }
            for (int i = (int)Math.Ceiling(leftTop.Y / pRatio); i < (int)Math.Ceiling(rightBottom.Y / pRatio); i++)
            {
                for (int j = (int)Math.Ceiling(leftTop.X / pRatio); j < (int)Math.Ceiling(rightBottom.X / pRatio); j++)
                {
                    double heightDiff = i - image.Height * image.Parent.RoiSrcOffset.Y;
                    double widthDiff = j - image.Width * image.Parent.RoiSrcOffset.X;

                    int row = (int)Math.Round(heightDiff / (image.Height * image.Parent.RoiSrcScale.Y) * (pRows - 1));//有符号 在转置θ时需要用到scale
                    int col = (int)Math.Round(widthDiff / (image.Width * image.Parent.RoiSrcScale.X) * (pColumns - 1));
                    if (row < pRows && row >= 0 && col < pColumns && col >= 0)
                    {
                        int subscript = row * pColumns + col;
                        if (subscript >= 0 && subscript < SignedImageData.Count())
                        {
                            count++;
                            sumOfValues += SignedImageData[subscript];
                            pixelValues.Add(SignedImageData[subscript]);
                        }
                        else
                            return false;
                    }

                }
            }

            if (count != 0)
            {
                this.MeanValueOfPixelInRectangle = sumOfValues / count;
                this.MeanValueOfPixelInRectangle = Math.Round(this.MeanValueOfPixelInRectangle, 2);

                double sumOfSquares = 0;
                for (int i = 0; i < pixelValues.Count(); i++)
                {
                    sumOfSquares += (pixelValues[i] - this.MeanValueOfPixelInRectangle) * (pixelValues[i] - this.MeanValueOfPixelInRectangle);
                }

                this.MinValueOfPixelInRectangle = pixelValues.Min();
                this.MaxValueOfPixelInRectangle = pixelValues.Max();
                this.SDOfPixelInRectangle = Math.Sqrt(sumOfSquares / pixelValues.Count);
                this.SDOfPixelInRectangle = Math.Round(this.SDOfPixelInRectangle, 2);
            }
            return true;
        }
        #endregion



        #region 2016/9/26 获取左上角和右下角的坐标

        /// <summary>
        /// Takes the minimum X and minimum Y of the path, which need not be a vertex, maps them
        /// through GetAbsPosition and makes them relative to LeftTopPoint; IntPoint truncates the
        /// result. An empty path makes Min throw.
        /// </summary>
        private IntPoint FindLeftTopValue(List<IntPoint> path)
        {
            long minX = path.Min(item => item.X);
            long minY = path.Min(item => item.Y);
            Vector mapPoint = GetAbsPosition(new Vector(minX, minY));
            FusionSceneImg imageScene = Parent.SceneObjList.OfType<FusionSceneImg>().First();
            return new IntPoint(mapPoint.X - LeftTopPoint.X, mapPoint.Y - LeftTopPoint.Y);
        }




        /// <summary>
        /// The maximum-corner counterpart of FindLeftTopValue, likewise relative to LeftTopPoint
        /// and truncated by IntPoint.
        /// </summary>
        private IntPoint FindRightBottomValue(List<IntPoint> path)
        {
            long maxX = path.Max(item => item.X);
            long maxY = path.Max(item => item.Y);
            Vector mapPoint = GetAbsPosition(new Vector(maxX, maxY));
            FusionSceneImg imageScene = Parent.SceneObjList.OfType<FusionSceneImg>().First();
            return new IntPoint(mapPoint.X - LeftTopPoint.X, mapPoint.Y - LeftTopPoint.Y);
        }
        #endregion


        #region 2016/9/23 无符号数据转成1D 数组 存到txt

        /// <summary>
        /// Reinterprets the raw PixelData bytes as 16-bit values in the machine's byte order, sized
        /// to width × height (a 512 by 512 image takes 524288 bytes). It then rotates the buffer by
        /// ImageRotationAngle so that sampler indices match the rotated view. BlockCopy throws if
        /// the data is longer than the buffer, and a shorter input leaves trailing zeros.
        /// </summary>
        private IList<ushort> TransferToUnsignedImageData(FusionSceneImg imageScene)
        {
            DicomImageDto originalImageDto = imageScene.GetOriginalImageDto();
            byte[] data = originalImageDto.PixelData;
            var width = originalImageDto.Width;
            var height = originalImageDto.Height;
            ushort[] imageData = new ushort[width * height];
            Buffer.BlockCopy(data, 0, imageData, 0, data.Length);
            return this.GetRotateImage(width, height, Parent.ImageRotationAngle, imageData);
        }

        /// <summary>
        /// Writes each byte as decimal text followed by "\n"; FileMode.Create replaces any existing
        /// file at the path.
        /// </summary>
        public void Write(string path, byte[] data)
        {
            FileStream fs = new FileStream(path, FileMode.Create);
            StreamWriter sw = new StreamWriter(fs);
            for (int i = 0; i < data.Count(); i++)
            {
                sw.Write(data[i] + "\n");
            }
            sw.Flush();
            sw.Close();
            fs.Close();
        }
        /// <summary>
        /// Same text output for 16-bit signed values, one value per line.
        /// </summary>
        public void Write(string path, IList<short> data)
        {
            FileStream fs = new FileStream(path, FileMode.Create);
            StreamWriter sw = new StreamWriter(fs);
            for (int i = 0; i < data.Count(); i++)
            {
                sw.Write(data[i] + "\n");
            }
            sw.Flush();
            sw.Close();
            fs.Close();
        }
        #endregion



        #region 2016/9/23 有符号数据转成1D 数组 存到txt

        /// <summary>
        /// Signed counterpart of TransferToUnsignedImageData: the same bytes read as
        /// two's-complement shorts, sized and rotated the same way.
        /// </summary>
        private IList<short> TransferToSignedImageData(FusionSceneImg imageScene)
        {
            DicomImageDto originalImageDto = imageScene.GetOriginalImageDto();
            byte[] data = originalImageDto.PixelData;
            var width = originalImageDto.Width;
            var height = originalImageDto.Height;

            short[] imageData = new short[width * height];
            Buffer.BlockCopy(data, 0, imageData, 0, data.Length);
            return this.GetRotateImage(width, height, Parent.ImageRotationAngle, imageData);
        }
        #endregion

        #endregion








        #region 2016/9/23 hide or show ellipse


        /// <summary>
        /// Ends a resize, restores the handle's stroke, hides the handles, and deletes the shape if
        /// it collapsed to zero width or height.
        /// </summary>
        void Elli_MouseLeave(object sender, MouseEventArgs e)//选中
        {
            try
            {
                Isdown = false;

                EllipseCorner elli = e.Source as EllipseCorner;
                elli.Stroke = SelectedGraphicColor;
                e.Handled = true;
                HideOrShowEllipseCorner(true);
                ClearZeroRect();
            }
            catch
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Shows all handles while the pointer is over any one of them, and highlights that handle
        /// with a 1-pixel stroke.
        /// </summary>
        void Elli_MouseEnter(object sender, MouseEventArgs e)//移动到上面时显示ellipse
        {
            try
            {
                HideOrShowEllipseCorner(false);
                EllipseCorner elli = e.Source as EllipseCorner;
                elli.Stroke = RelateGraphicColor;
                elli.StrokeThickness = 1;
                e.Handled = true;
            }
            catch
            {
                e.Handled = true;
            }
        }
        #endregion


        #region 2016/9/23 矩形相关操作
        /// <summary>
        /// Ends a body drag, releases the capture taken on button-down and hides the handles.
        /// </summary>
        void Rect_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                isMove = false;
                (e.Source as System.Windows.Shapes.Rectangle).ReleaseMouseCapture();
                e.Handled = true;
                HideOrShowEllipseCorner(true);
            }
            catch
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Starts a body drag on a single click; the start position is kept in raw canvas
        /// coordinates and mapped on each move.
        /// </summary>
        void Rect_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                isMove = true;

                if (e.ClickCount > 1) isMove = false; //==double click

                Mouse.Capture(e.Source as System.Windows.Shapes.Rectangle);
                RectMoveHitPoint = e.GetPosition(((e.Source as System.Windows.Shapes.Rectangle).Parent as Canvas));
                e.Handled = true;
                HideOrShowEllipseCorner(false);
            }
            catch
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Ends any body drag and undoes the highlight from Rect_MouseEnter; clearing focus stops
        /// the Delete key from reaching this object. After deletion Visuals is empty, so it returns
        /// early.
        /// </summary>
        void Rect_MouseLeave(object sender, MouseEventArgs e)
        {
            try
            {
                isMove = false;

                if (Visuals.Count <= 0) return;

                HideOrShowEllipseCorner(true);
                System.Windows.Shapes.Rectangle s = e.Source as System.Windows.Shapes.Rectangle;
                s.Stroke = SelectedGraphicColor;
                (Visuals.Where(ele => ele.VisualElement is MTextBlock).First().VisualElement as MTextBlock).Foreground = SelectedGraphicColor;
                s.StrokeThickness = SelectedGraphicWidth;
                Keyboard.ClearFocus();
                e.Handled = true;
            }
            catch
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Highlights the rectangle and label, thickens the stroke by 2, and focuses the rectangle
        /// so the Delete key reaches keyEvent.
        /// </summary>
        void Rect_MouseEnter(object sender, MouseEventArgs e)
        {
            try
            {
                HideOrShowEllipseCorner(false);
                System.Windows.Shapes.Rectangle s = e.Source as System.Windows.Shapes.Rectangle;
                s.Stroke = RelateGraphicColor;
                (Visuals.Where(ele => ele.VisualElement is MTextBlock).First().VisualElement as MTextBlock).Foreground = RelateGraphicColor;
                s.StrokeThickness = SelectedGraphicWidth + 2;

                Keyboard.Focus(s);

                e.Handled = true;
            }
            catch
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Moving over the body shows the handles; during a drag, every visual, label included,
        /// shifts by the step delta and the statistics are recomputed. The x and y fields are not
        /// changed here.
        /// </summary>
        void Rect_MouseMove(object sender, MouseEventArgs e)
        {
            try
            {
                if (Visuals.Count <= 0) return;
                HideOrShowEllipseCorner(false);

                if (isMove)
                {
                    Point mousePoint = e.GetPosition(((e.Source as System.Windows.Shapes.Rectangle).Parent as Canvas));
                    // Both ends pass through Parent.GetHitPoint, so the delta is in the same units
                    // as TranslationPoint.
                    Vector delta = Parent.GetHitPoint(mousePoint) - Parent.GetHitPoint(RectMoveHitPoint);

                    foreach (VisualEntity item in Visuals)
                    {
                        item.TranslationPoint = item.TranslationPoint + delta;
                        UpdatePosition(item);
                    }
                    RectMoveHitPoint = mousePoint;
                    e.Handled = true;

                    CalculateStatisticInformation(Visuals.First(), rect.Width, rect.Height);
                }
            }
            catch
            {
                e.Handled = true;
            }
        }

        #region 2016/9/27 矩形中有移动操作

        /// <summary>
        /// Shifts the rectangle and handles by delta but leaves the label where it is; the
        /// statistics are not recomputed.
        /// </summary>
        public void UpdateRecPos(Vector delta)
        {
            foreach (var item in Visuals)
            {
                if (item.VisualElement is MTextBlock)
                    continue;
                item.TranslationPoint += delta;
                UpdatePosition(item);
            }
        }

        #endregion

        #endregion






        #region Override Variables and Functions*************************************************

        /// <summary>
        /// X and Y return the stored top-left, which only the constructors and Elli_MouseMove
        /// assign.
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
        /// Width and Height read the first visual's Rectangle in canvas units; First throws once
        /// Visuals is empty after deletion.
        /// </summary>
        public override double Width
        {
            get { return (Visuals.First().VisualElement as System.Windows.Shapes.Rectangle).Width; }
        }
        public override double Height
        {
            get { return (Visuals.First().VisualElement as System.Windows.Shapes.Rectangle).Height; }
        }
        public override int LayerNumber
        {
            get
            {
                return 1;
            }
        }

        /// <summary>
        /// Collects handle positions through GetActualPosition and sorts them with PointComparer;
        /// width and height are the gaps between the first and last sorted entries. It returns null
        /// with fewer than four handles, as after deletion. Output order:
        /// x/y/width·Rate/height·Rate, four corner pairs, the label position three times, then the
        /// text and a trailing backslash.
        /// </summary>
        public override string GetString()
        {

            List<Vector> ells = new List<Vector>();
            double s_width;
            double s_height;
            foreach (VisualEntity item in Visuals)
            {
                if (item.VisualElement is EllipseCorner)
                {
                    ells.Add(GetActualPosition(item.TranslationPoint));
                }
            }
            ells.Sort(new PointComparer());
            if (ells.Count < 4) //没有绘制矩形ROI时不进行统计
                return null;
            s_width = Math.Abs(ells[3].X - ells[0].X);
            s_height = Math.Abs(ells[3].Y - ells[0].Y);
            Vector txt = GetActualPosition(Visuals.Where(ele => ele.VisualElement is MTextBlock).FirstOrDefault().TranslationPoint);
            string text = (Visuals.Where(ele => ele.VisualElement is MTextBlock).FirstOrDefault().VisualElement as MTextBlock).Text;
            // The text is split on literal "\r\n" and rebuilt as the Mean and SD lines joined by a
            // comma, then the Area line; "***" lines match as well, and a missing line adds an
            // empty string.
            string[] lines = Regex.Split(text, "\r\n", RegexOptions.IgnoreCase);
            text = lines.Where(item => item.Contains("Mean")).FirstOrDefault() + "," + lines.Where(item => item.Contains("SD")).FirstOrDefault() + "\r\n" + lines.Where(item => item.Contains("Area")).FirstOrDefault();

            string ret = GetOffsetX(ells[0].X) + "/" + GetOffsetY(ells[0].Y) + "/" + (s_width * Rate).ToString() + "/" + (s_height * Rate).ToString();
            ret += "/" + GetOffsetX(ells[0].X) + "/" + GetOffsetY(ells[0].Y);
            ret += "/" + GetOffsetX(ells[1].X) + "/" + GetOffsetY(ells[1].Y);
            ret += "/" + GetOffsetX(ells[2].X) + "/" + GetOffsetY(ells[2].Y);
            ret += "/" + GetOffsetX(ells[3].X) + "/" + GetOffsetY(ells[3].Y);
            ret += "/" + GetOffsetX(txt.X) + "/" + GetOffsetY(txt.Y);
            ret += "/" + GetOffsetX(txt.X) + "/" + GetOffsetY(txt.Y);
            ret += "/" + GetOffsetX(txt.X) + "/" + GetOffsetY(txt.Y);
            ret += "/" + text + "/";
            ret += "\\";
            return ret;
        }
        #endregion Override Variables and Functions*************************************************
    }
}
