/*
 * Places an editable text annotation on a canvas scene and keeps it in place as the view changes.
 * Each instance owns one MTextBlock visual. Its text comes either from a modal edit dialog or from
 * the caller. Mouse handlers let the user drag the text, edit it by double-click or from the
 * context menu, and delete it from the menu or with the Delete key. Font size is fitted to the
 * host canvas through the BeforeAttachTo callback. Scale, rotation and layout changes move each
 * visual's translation point before UpdatePosition places it. GetString writes the position and
 * text as a slash-separated record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Autofac;
using Melvevan.WS.Model;
using MelveVanRenderer;
using ViewerControlLayout.Interactors;
using LocalizationHelper;

namespace ViewerControlLayout.ROIModels
{
    /// <summary>
    /// 每个类需要提供GetString和RestoreFromString方法用于文件的读写
    /// </summary>
    public class FusionSceneText : FusionSceneObj
    {
        #region 生成text的界面编辑方法
        /// <summary>
        /// Shows the edit dialog at windowPoint and blocks until it closes, then returns whatever
        /// the text box holds. The box is prefilled with original, and the caret sits after the
        /// last character so typing appends. Because windowPoint is refreshed on each right-click,
        /// editing from the context menu opens the dialog near the click.
        /// </summary>
        private string GetText(string original)
        {
            TextEditWindow editWindow = new TextEditWindow();
            Window win = Application.Current.MainWindow;
            Point pnt = windowPoint;
            editWindow.textBox.Text = original;
            editWindow.textBox.Focus();
            editWindow.textBox.Select(editWindow.textBox.Text.Length, 0);
            editWindow.Left = pnt.X;
            editWindow.Top = pnt.Y;

            editWindow.ShowDialog();
            return editWindow.textBox.Text;
        }
        #endregion

        #region 生成text的鼠标右击菜单
        /// <summary>
        /// The single text visual, which is also the first entry of Visuals after construction;
        /// every handler and menu action works on it.
        /// </summary>
        private MTextBlock textBlock;
        /// <summary>
        /// Screen position for the edit dialog, in main-window coordinates once a right-click has
        /// updated it.
        /// </summary>
        private Point windowPoint;
        #endregion

        #region EventsImpl

        /// <summary>
        /// Scene hit point from the previous drag step; each MouseMove applies only the difference
        /// since this point.
        /// </summary>
        private Point lastHitPoint;
        /// <summary>
        /// Set from left-button down until button up or until the pointer leaves the block;
        /// MouseMove drags only while it is true.
        /// </summary>
        private bool IsTextBlockMouseDown = false;

        /// <summary>
        /// Interactive constructor that builds the context menu and the visual, then blocks on the
        /// edit dialog for the initial text.
        /// </summary>
        public FusionSceneText(Vector startPoint, Vector winPoint)
        {
            // 右键菜单 编辑
            MenuItem Item_edit = new MenuItem();
            Item_edit.Header = TranslationManager.Instance.TranslationProvider.Translate("EditKey").ToString();
            Item_edit.FontSize = 14;
            Item_edit.Click += Item_edit_Click;

            // 右键菜单 删除
            MenuItem Item_del = new MenuItem();
            Item_del.Header = TranslationManager.Instance.TranslationProvider.Translate("DeleteKey").ToString();
            Item_del.FontSize = 14;
            Item_del.Click += Item_del_Click;

            // 右键菜单 图形属性
            MenuItem Item_GraphicsProperty = CreateGraphicsPropertyMenuItem();

            windowPoint = new Point(winPoint.X, winPoint.Y);
            // Create places the visual at startPoint plus (10, 10), so a start of (200, 150) puts
            // the text at (210, 160).
            Visuals.Add(FusionSceneObj.Create<MTextBlock>(startPoint + new Vector(10, 10), false));
            textBlock = this.Visuals.Last().VisualElement as MTextBlock;

            textBlock.ContextMenu = new ContextMenu();
            textBlock.ContextMenu.Items.Add(Item_edit);
            textBlock.ContextMenu.Items.Add(Item_del);
            textBlock.ContextMenu.Items.Add(Item_GraphicsProperty);

            textBlock.Foreground = SelectedGraphicColor;

            // An empty result marks the object invalid and leaves it without mouse, key or sizing
            // handlers, although the visual and its menu are already built.
            textBlock.Text = GetText("");
            if (textBlock.Text == "")
            {
                IsValid = false;
            }
            else
            {
                // Set Some properties
                textBlock.Margin = new Thickness(5, 5, 5, 0);
                textBlock.FontFamily = new FontFamily("Segoe UI");

                // Calculate Auto Scale
                textBlock.MouseLeftButtonDown += TextBlock_MouseLeftButtonDown;
                textBlock.MouseLeftButtonUp += TextBlock_MouseLeftButtonUp;
                textBlock.MouseMove += TextBlock_MouseMove;
                textBlock.MouseEnter += TextBlock_MouseEnter;
                textBlock.MouseLeave += TextBlock_MouseLeave;
                textBlock.MouseRightButtonUp += TextBlock_MouseRightButtonUp;
                textBlock.MouseDoubleClick += TextBlock_MouseDoubleClick;

                // Font size is fitted to the host through this callback, which receives the host
                // Canvas.
                BeforeAttachTo = CalculateTextSize;
                IsValid = true;

                // Delete Event 触发方式
                KeyEventHandler deleteKeyHandler = (o, e) =>
                {
                    // Delete reaches this handler only while the block has keyboard focus.
                    // MouseEnter gives that focus and MouseLeave clears it, so the key deletes the
                    // text under the pointer.
                    if (e.Key == Key.Delete)
                    {
                        Item_del_Click(o, e);
                    }
                };
                // Keyboard focus, and with it KeyDown, needs the block to be focusable.
                textBlock.Focusable = true;
                textBlock.KeyDown += deleteKeyHandler;
            }
        }

        /// <summary>
        /// Constructor for a known text, with the same menu, visual, mouse handlers and sizing as
        /// the interactive one but no dialog. It is valid even for an empty string, and it does not
        /// attach the Delete key handler.
        /// </summary>
        public FusionSceneText(Vector startPoint, Vector winPoint, string text)
        {
            // 右键菜单 编辑
            MenuItem Item_edit = new MenuItem();
            Item_edit.Header = TranslationManager.Instance.TranslationProvider.Translate("EditKey").ToString();
            Item_edit.FontSize = 14;
            Item_edit.Click += Item_edit_Click;

            // 右键菜单 删除
            MenuItem Item_del = new MenuItem();
            Item_del.Header = TranslationManager.Instance.TranslationProvider.Translate("DeleteKey").ToString();
            Item_del.FontSize = 14;
            Item_del.Click += Item_del_Click;

            // 右键菜单 图形属性
            MenuItem Item_GraphicsProperty = CreateGraphicsPropertyMenuItem();


            windowPoint = new Point(winPoint.X, winPoint.Y);
            Visuals.Add(FusionSceneObj.Create<MTextBlock>(startPoint + new Vector(10, 10), false));
            textBlock = this.Visuals.Last().VisualElement as MTextBlock;

            textBlock.ContextMenu = new ContextMenu();
            textBlock.ContextMenu.Items.Add(Item_edit);
            textBlock.ContextMenu.Items.Add(Item_del);
            textBlock.ContextMenu.Items.Add(Item_GraphicsProperty);

            textBlock.Foreground = SelectedGraphicColor;

            textBlock.Text = text;
            // Set Some properties
            textBlock.Margin = new Thickness(5, 5, 5, 0);
            textBlock.FontFamily = new FontFamily("Segoe UI");

            // Calculate Auto Scale
            textBlock.MouseLeftButtonDown += TextBlock_MouseLeftButtonDown;
            textBlock.MouseLeftButtonUp += TextBlock_MouseLeftButtonUp;
            textBlock.MouseMove += TextBlock_MouseMove;
            textBlock.MouseEnter += TextBlock_MouseEnter;
            textBlock.MouseLeave += TextBlock_MouseLeave;
            textBlock.MouseRightButtonUp += TextBlock_MouseRightButtonUp;
            textBlock.MouseDoubleClick += TextBlock_MouseDoubleClick;

            BeforeAttachTo = CalculateTextSize;
            IsValid = true;
        }

        /// <summary>
        /// Replaces the text with the dialog result. Unlike menu editing, an empty result keeps the
        /// object with empty text.
        /// </summary>
        private void TextBlock_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                textBlock.Text = GetText(textBlock.Text);
                e.Handled = true;
            }
            catch
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Records the right-click position relative to the main window so that a following Edit
        /// from the context menu opens the dialog there.
        /// </summary>
        private void TextBlock_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                windowPoint = e.GetPosition(Application.Current.MainWindow);
            }
            catch { }
        }

        /// <summary>
        /// Sizes the first MTextBlock visual from the host canvas's Width and Height; with no such
        /// visual it does nothing.
        /// </summary>
        private void CalculateTextSize(Canvas host)
        {
            var element = Visuals.Where(en => en.VisualElement is MTextBlock).FirstOrDefault();
            if (element != null)
                (element.VisualElement as MTextBlock).FontSize = FontSizeSetting.GetFontSizeToFit(host.Width, host.Height);
        }

        /// <summary>
        /// Builds the copy with the text constructor so that no dialog appears, then copies
        /// CanScale, translation point and text styling index by index. The loop runs over this
        /// object's visual count while indexing the copy, which starts with one visual, so both
        /// must hold the same number of visuals.
        /// </summary>
        public override object Clone()
        {
            FusionSceneText textEntity = new FusionSceneText(new Vector(X, Y), new Vector(windowPoint.X, windowPoint.Y), "");
            for (int i = 0; i < this.Visuals.Count; i++)
            {
                textEntity.Visuals[i].CanScale = this.Visuals[i].CanScale;
                textEntity.Visuals[i].TranslationPoint = this.Visuals[i].TranslationPoint;
                if (Visuals[i].VisualElement is MTextBlock)
                {
                    (textEntity.Visuals[i].VisualElement as MTextBlock).Text = (Visuals[i].VisualElement as MTextBlock).Text;
                    (textEntity.Visuals[i].VisualElement as MTextBlock).Foreground = (Visuals[i].VisualElement as MTextBlock).Foreground;
                    (textEntity.Visuals[i].VisualElement as MTextBlock).FlowDirection = (Visuals[i].VisualElement as MTextBlock).FlowDirection;
                    (textEntity.Visuals[i].VisualElement as MTextBlock).VerticalAlignment = (Visuals[i].VisualElement as MTextBlock).VerticalAlignment;
                    (textEntity.Visuals[i].VisualElement as MTextBlock).TextAlignment = (Visuals[i].VisualElement as MTextBlock).TextAlignment;
                    (textEntity.Visuals[i].VisualElement as MTextBlock).FontFamily = (Visuals[i].VisualElement as MTextBlock).FontFamily;
                    (textEntity.Visuals[i].VisualElement as MTextBlock).FontStyle = (Visuals[i].VisualElement as MTextBlock).FontStyle;
                    (textEntity.Visuals[i].VisualElement as MTextBlock).FontWeight = (Visuals[i].VisualElement as MTextBlock).FontWeight;
                    (textEntity.Visuals[i].VisualElement as MTextBlock).FontStretch = (Visuals[i].VisualElement as MTextBlock).FontStretch;

                    (textEntity.Visuals[i].VisualElement as MTextBlock).InfoMode = (Visuals[i].VisualElement as MTextBlock).InfoMode;
                }
            }
            return textEntity;
        }

        /// <summary>
        /// Restores the normal colour, ends any drag and drops keyboard focus so that Delete no
        /// longer targets this block. It works on the event source rather than the field; a source
        /// that is not an MTextBlock throws, and the exception is swallowed.
        /// </summary>
        private void TextBlock_MouseLeave(object sender, MouseEventArgs e)
        {
            try
            {
                MTextBlock textBlock = e.Source as MTextBlock;
                textBlock.Foreground = SelectedGraphicColor;
                e.Handled = true;
                IsTextBlockMouseDown = false;
                Keyboard.ClearFocus();
            }
            catch
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Highlights the text with the related colour and takes keyboard focus so the Delete key
        /// handler can fire.
        /// </summary>
        private void TextBlock_MouseEnter(object sender, MouseEventArgs e)
        {
            try
            {
                MTextBlock textBlock = e.Source as MTextBlock;
                textBlock.Foreground = RelateGraphicColor;
                e.Handled = true;
                Keyboard.Focus(textBlock);
            }
            catch
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Moves the text by the change in scene hit point since the last event. For a last hit of
        /// (100, 50) and a new one of (104, 47), the translation point moves by (4, -3) and
        /// lastHitPoint becomes (104, 47).
        /// </summary>
        private void TextBlock_MouseMove(object sender, MouseEventArgs e)
        {
            try
            {
                if (this.IsTextBlockMouseDown == true && Visuals.Count > 0)
                {
                    // Calculate Move Point
                    Point nowPoint = e.GetPosition((sender as MTextBlock).Parent as IInputElement);
                    // The position is taken in the parent element's coordinates, the same space as
                    // in left-button down, so successive hit points can be compared.
                    Point nowHitPoint = this.Parent.GetHitPoint(nowPoint);
                    Vector translation = nowHitPoint - lastHitPoint;

                    // Translate Whole Rect
                    this.Visuals.Where(en => en.VisualElement is MTextBlock).First().TranslationPoint += translation;
                    this.UpdatePosition(this.Visuals.Where(en => en.VisualElement is MTextBlock).First());

                    lastHitPoint = nowHitPoint;
                }
                e.Handled = true;
            }
            catch
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Ends a drag and releases the capture taken in left-button down.
        /// </summary>
        private void TextBlock_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                MTextBlock txtBlock = e.Source as MTextBlock;
                txtBlock.ReleaseMouseCapture();
                this.IsTextBlockMouseDown = false;
                e.Handled = true;
            }
            catch
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Starts a drag: it sets the flag, captures the mouse so that moves keep arriving at the
        /// block, and records the first hit point.
        /// </summary>
        private void TextBlock_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Calculate Move Action
                this.IsTextBlockMouseDown = true;
                Mouse.Capture(sender as MTextBlock);
                Point nowPoint = e.GetPosition((sender as MTextBlock).Parent as IInputElement);
                lastHitPoint = this.Parent.GetHitPoint(nowPoint);
                e.Handled = true;
            }
            catch
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Removes every visual from the canvas that holds the text block, empties Visuals and
        /// removes this object from its scene's list. If the block is not on a Canvas, nothing is
        /// removed. sender and e are not read, which is why editing can call this with nulls.
        /// </summary>
        private void Item_del_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Canvas hostCanvas = textBlock.Parent as Canvas;
                if (hostCanvas == null) return;
                foreach (var item in Visuals)
                {
                    hostCanvas.Children.Remove(item.VisualElement as UIElement);
                }
                Visuals.Clear();
                this.Parent.SceneObjList.Remove(this);
            }
            catch
            { }
        }

        /// <summary>
        /// Edits through the dialog, and clearing the text deletes the whole object.
        /// </summary>
        private void Item_edit_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                textBlock.Text = GetText(textBlock.Text);
                if (textBlock.Text == "") Item_del_Click(null, null);
            }
            catch { }
        }
        #endregion

        #region IReScaleable,IMoveable相关接口
        /// <summary>
        /// 图像发生缩放
        /// </summary>
        /// <param name="oldScale"></param>
        public override void ScaleBy(double oldScale)
        {
            // Only screen placement is recomputed; the translation points stay as they are.
            foreach (var item in Visuals)
            {
                UpdatePosition(item);
            }
        }
        /// <summary>
        /// 综合图像发生旋转
        /// </summary>
        /// <param name="isRotation"></param>
        public override void RotateBy(bool isRotation)
        {
            // Each point is mapped through the rotation before it is placed; placing first would
            // draw the visual at its old spot.
            foreach (var item in Visuals)
            {
                item.TranslationPoint = this.GetRotatePosition(item.TranslationPoint);
                UpdatePosition(item);
            }
        }
        /// <summary>
        /// 综合图像ViewPort发生变化
        /// </summary>
        /// <param name="scale"></param>
        /// <param name="OldViewPort"></param>
        /// <param name="NewViewPort"></param>
        public override void LayoutChanged(double scale, Size OldViewPort, Size NewViewPort)
        {
            // Converts each point from canvas to viewport position under the old size, scales it,
            // then converts back under the new size. A viewport position of (20, 10) with scale
            // 1.5 becomes (30, 15) before the conversion back.
            foreach (var item in Visuals)
            {
                Vector vector = this.Parent.ToViewPortPosition(item.TranslationPoint, OldViewPort);
                Vector scaleVector = vector * scale;
                Vector canvasPoint = this.Parent.ToCanvasPosition(scaleVector, NewViewPort);
                item.TranslationPoint = canvasPoint;
                UpdatePosition(item, NewViewPort);
            }
        }
        /// <summary>
        /// 综合图像发生移动
        /// </summary>
        /// <param name="scale"></param>
        /// <param name="delta"></param>
        public override void LayoutChanged(double scale, Vector delta)
        {
            // Uses the same scale mapping without a viewport size, then adds the pan delta in
            // canvas units.
            foreach (var item in Visuals)
            {
                item.TranslationPoint = this.Parent.ToCanvasPosition(scale * this.Parent.ToViewPortPosition(item.TranslationPoint)) + delta;
                UpdatePosition(item);
            }
        }

        public override double X
        {
            // Reads the position of the first visual; First throws if Visuals is empty, as it is
            // after deletion.
            get { return Visuals.First().TranslationPoint.X; }
        }

        public override double Y
        {
            get { return Visuals.First().TranslationPoint.Y; }
        }

        public override double Width
        {
            // The text reports no size.
            get { return 0; }
        }

        public override double Height
        {
            get { return 0; }
        }

        public override int LayerNumber
        {
            get { return 1; }
        }

        #endregion IReScaleable,IMoveable相关接口

        /// <summary>
        /// 重写获取数组字符串方法
        /// </summary>
        public override String GetString()
        {
            // The record is offsetX/offsetY/text/ followed by a backslash, with the position
            // passed through GetActualPosition first. If the offsets come out as 12 and 34 for the
            // text abc, the result is 12/34/abc/\. A text visual must exist, or the member access
            // on the null FirstOrDefault result throws.
            string text = (this.Visuals.Where(ele => ele.VisualElement is MTextBlock).FirstOrDefault().VisualElement as MTextBlock).Text;
            Vector vector = GetActualPosition(this.Visuals.Where(ele => ele.VisualElement is MTextBlock).FirstOrDefault().TranslationPoint);
            return GetOffsetX(vector.X) + "/" + GetOffsetY(vector.Y) + "/" + text + "/" + "\\";
        }
    }
}
