/*
 * Draws an editable arrow annotation on a WPF canvas, made of a shaft, two barb lines, two
 * draggable handles and a text label. The constructor adds these as six visuals in a fixed order:
 * three Lines, two EllipseCorners, then one MTextBlock. Clone, UpdateLines and GetString find the
 * parts by that order. While the arrow is being created, dragging a handle moves it and
 * UpdateLines rebuilds the shaft and barbs from the two handle positions. On the first release the
 * arrow is kept only if it is long enough, and a modal dialog then asks for the label text.
 * Afterwards, dragging the shaft moves every visual, dragging the label moves only the label, and
 * dragging a handle reshapes the arrow. The IsWorking flag gates drags, the hit-point fields hold
 * the last pointer position for computing deltas, and windowPoint sets where the edit dialog
 * opens.
 */
using Melvevan.WS.Model;
using LocalizationHelper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace ViewerControlLayout.ROIModels
{
    public class FusionSceneArrow : FusionSceneObj
    {
        /// <summary>
        /// Pointer position in the parent canvas's coordinates, taken when a shaft or handle is
        /// pressed. A shaft drag measures its delta from it, then advances it to the current point.
        /// </summary>
        private Point hitPoint;
        /// <summary>
        /// Last handle position after conversion through Parent.GetHitPoint. Elli_MouseMove
        /// subtracts it from each new converted point to get the drag delta, then replaces it.
        /// </summary>
        private Point ellipseHitPoint;
        /// <summary>
        /// The shaft: the first Line in Visuals. Its X1,Y1 end sits at the tip handle, and the
        /// barbs start from that end.
        /// </summary>
        private Line line;
        private Line subLine1;
        private Line subLine2;
        private EllipseCorner tipCorner;
        private EllipseCorner tailCorner;
        private MTextBlock textBlock;
        /// <summary>
        /// Gates handle and shaft drags. It is set on a press (and at the end of the constructor),
        /// and cleared on release, on a middle click and when the pointer leaves a handle.
        /// </summary>
        private bool IsWorking = false;
        /// <summary>
        /// Stays true until the first handle drag. That drag captures the mouse, so the pointer
        /// keeps driving the handle even when it leaves the small ellipse.
        /// </summary>
        public bool IsDrawing = true;
        /// <summary>
        /// Set once the first release keeps the arrow. Until then, a handle release decides whether
        /// the arrow is long enough and asks for its label; after that a release only shows the
        /// handles.
        /// </summary>
        public bool IsDrawingFinished = false;
        /// <summary>
        /// 箭头角度（单位弧度）
        /// </summary>
        private double arrowAngle = 0.35;
        /// <summary>
        /// 箭头长度
        /// </summary>
        private float arrowLength = 20;
        /// <summary>
        /// Last pointer point of a label drag. A press sets it in the label's parent coordinates,
        /// and each move replaces it so the next delta is measured from there.
        /// </summary>
        private Point labelHitPoint;
        private bool IsTextBlockMouseDown = false;
        /// <summary>
        /// Pointer position relative to the main window, recorded on right-click or on the first
        /// release. GetText uses it as the Left and Top of the edit dialog.
        /// </summary>
        private Point windowPoint;
        public FusionSceneArrow(Vector startPoint)
        {

            // One Delete-key handler is shared by all three lines and the label, so Delete works
            // on whichever of them has keyboard focus. The enter handlers give focus, and the
            // leave handlers clear it.
            KeyEventHandler deleteShortCut = (o, e) =>
            {
                if (e.Key == Key.Delete)
                {
                    Item_del_Click(o, e);
                }
            };
            // The delete, edit and property items are built once and added only to the shaft's
            // menu. The label reuses that same menu further down, and each barb keeps an empty
            // menu of its own.
            MenuItem item_del = new MenuItem();
            item_del.Header = TranslationManager.Instance.TranslationProvider.Translate("DeleteKey").ToString();
            item_del.FontSize = 14;
            item_del.Click += Item_del_Click;

            MenuItem item_edit = new MenuItem();
            item_edit.Header = TranslationManager.Instance.TranslationProvider.Translate("EditKey").ToString();
            item_edit.FontSize = 14;
            item_edit.Click += Item_edit_Click;

            MenuItem item_property = CreateGraphicsPropertyMenuItem();

            // Creates the shaft and both barbs at the same start point with the same handlers, so
            // a press on any of the three starts a whole-arrow drag.
            for (int i = 0; i < 3; i++)
            {
                // Visuals.Last() on the next line picks the entry just added, because each pass
                // appends exactly one visual.
                Visuals.Add(Create<Line>(startPoint, true));
                var newLine = Visuals.Last().VisualElement as Line;
                newLine.Stroke = SelectedGraphicColor;
                newLine.StrokeThickness = SelectedGraphicWidth;
                newLine.ContextMenu = new ContextMenu();
                newLine.MouseLeftButtonUp += Line_MouseLeftButtonUp;
                newLine.MouseMove += Line_MouseMove;
                newLine.MouseLeftButtonDown += Line_MouseLeftButtonDown;
                newLine.MouseLeave += Line_MouseLeave;
                newLine.MouseEnter += Line_MouseEnter;
                newLine.GotMouseCapture += Line_GotMouseCapture;
                newLine.MouseRightButtonUp += Line_MouseRightButtonUp;
                newLine.MouseDown += Line_MouseDown;
                newLine.Focusable = true;
                newLine.KeyDown += deleteShortCut;
            }
            // The first Line added is the shaft, the second is one barb and the last is the other.
            // The same order is used again when the barbs are fetched below.
            line = Visuals.First(ele => ele.VisualElement is Line).VisualElement as Line;

            line.ContextMenu.Items.Add(item_edit);
            line.ContextMenu.Items.Add(item_del);
            line.ContextMenu.Items.Add(item_property);

            subLine1 = Visuals.Where(ele => ele.VisualElement is Line).ToList()[1].VisualElement as Line;

            subLine2 = Visuals.Last(ele => ele.VisualElement is Line).VisualElement as Line;

            subLine1.Stroke = subLine2.Stroke = SelectedGraphicColor;
            subLine2.StrokeThickness = subLine1.StrokeThickness = SelectedGraphicWidth;
            // Adds the two handles after the lines. UpdateLines treats the first handle as the
            // shaft's X1,Y1 end, where the barbs are drawn, and the second as the X2,Y2 end.
            for (int i = 0; i < 2; i++)
            {
                Visuals.Add(Create<EllipseCorner>(startPoint, false));
                var elli = Visuals.Last().VisualElement as EllipseCorner;
                elli.Fill = Brushes.PaleGreen;
                elli.Stroke = SelectedGraphicColor;
                elli.StrokeThickness = 1;
                elli.MouseEnter += Elli_MouseEnter;
                elli.MouseLeave += Elli_MouseLeave;
                elli.MouseLeftButtonDown += Elli_MouseLeftButtonDown;
                elli.MouseLeftButtonUp += Elli_MouseLeftButtonUp;
                elli.MouseMove += Elli_MouseMove;

            }
            // The tail is the last visual added so far and the tip is the one before it, which
            // matches the first-and-last lookups used elsewhere.
            tailCorner = Visuals[Visuals.Count - 1].VisualElement as EllipseCorner;
            tipCorner = Visuals[Visuals.Count - 2].VisualElement as EllipseCorner;
            // Seeds the handle drag origin with the start point, so a creation drag that moves a
            // handle before any handle press already has a reference point for its first delta.
            ellipseHitPoint = new Point(startPoint.X, startPoint.Y);
            // Assigned to BeforeAttachTo, so the label's font size is computed from the host
            // canvas it receives.
            BeforeAttachTo = CalculateLineSize;

            // The label is added last and starts 10 units right of and below the start point. For
            // a start of (100,100) it begins at (110,110).
            Visuals.Add(Create<MTextBlock>(startPoint + new Vector(10, 10), false));
            textBlock = (Visuals.Last().VisualElement as MTextBlock);
            textBlock.Foreground = SelectedGraphicColor;
            textBlock.Text = "";
            textBlock.Margin = new Thickness(5, 5, 5, 0);
            textBlock.FontFamily = new FontFamily("Segoe UI");
            // Shares the shaft's menu, so right-clicking the label offers the same edit, delete
            // and property items.
            textBlock.ContextMenu = line.ContextMenu;
            textBlock.MouseLeftButtonDown += TextBlock_MouseLeftButtonDown;
            textBlock.MouseLeftButtonUp += TextBlock_MouseLeftButtonUp;
            textBlock.MouseMove += TextBlock_MouseMove;
            textBlock.MouseEnter += TextBlock_MouseEnter;
            textBlock.MouseLeave += TextBlock_MouseLeave;
            textBlock.MouseRightButtonUp += TextBlock_MouseRightButtonUp;
            textBlock.MouseDoubleClick += TextBlock_MouseDoubleClick;
            // Setting IsWorking here lets the new arrow's handle follow the pointer at once during
            // creation.
            IsWorking = true;
            textBlock.Focusable = true;
            textBlock.KeyDown += deleteShortCut;
        }

        /// <summary>
        /// Opens the edit dialog with the current label text and writes back whatever text the
        /// dialog holds when it closes.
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
        /// A middle click ends an interaction with the shaft: it stops drags, releases the capture
        /// and shows the handles again.
        /// </summary>
        private void Line_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (e.MiddleButton == MouseButtonState.Pressed)
                {
                    // 释放鼠标
                    IsWorking = false;
                    (e.Source as Line).ReleaseMouseCapture();

                    // 恢复控制柄的可见性
                    HideOrShowEllipseCorner(true);
                    // 操作箭头结束
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Only records where the context menu was opened, so that choosing Edit places the dialog
        /// near the pointer.
        /// </summary>
        private void TextBlock_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                //获取弹出次级菜单时候鼠标位置，显示编辑Textbox的地方
                windowPoint = e.GetPosition(Application.Current.MainWindow);
            }
            catch { }
        }

        private void Line_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                //获取弹出次级菜单时候鼠标位置，显示编辑Textbox的地方
                windowPoint = e.GetPosition(Application.Current.MainWindow);
            }
            catch { }
        }

        /// <summary>
        /// Looks up the label through Visuals rather than the textBlock field, and does nothing
        /// when no label entry is present.
        /// </summary>
        private void CalculateLineSize(Canvas host)
        {
            var text = Visuals.Where(en => en.VisualElement is MTextBlock).FirstOrDefault();
            if (text != null)
            {
                (text.VisualElement as MTextBlock).FontSize = FontSizeSetting.GetFontSizeToFit(host.Width, host.Height);
            }
        }

        /// <summary>
        /// Makes a new arrow and copies each visual's state onto it by index. This works because
        /// every arrow builds the same six visuals in the same order (Line, Line, Line,
        /// EllipseCorner, EllipseCorner, MTextBlock).
        /// </summary>
        public override object Clone()
        {
            // The constructor rebuilds all the parts, handlers and the shared menu. The loop below
            // then overwrites position, geometry and style entry by entry.
            FusionSceneArrow sceneArrow = new FusionSceneArrow(new Vector(X, Y));
            for (int i = 0; i < Visuals.Count; i++)
            {
                sceneArrow.Visuals[i].CanScale = Visuals[i].CanScale;
                sceneArrow.Visuals[i].TranslationPoint = Visuals[i].TranslationPoint;
                if (Visuals[i].VisualElement is Line)
                {
                    (sceneArrow.Visuals[i].VisualElement as Line).Height = (Visuals[i].VisualElement as Line).Height;
                    (sceneArrow.Visuals[i].VisualElement as Line).Width = (Visuals[i].VisualElement as Line).Width;
                    (sceneArrow.Visuals[i].VisualElement as Line).X1 = (Visuals[i].VisualElement as Line).X1;
                    (sceneArrow.Visuals[i].VisualElement as Line).Y1 = (Visuals[i].VisualElement as Line).Y1;
                    (sceneArrow.Visuals[i].VisualElement as Line).X2 = (Visuals[i].VisualElement as Line).X2;
                    (sceneArrow.Visuals[i].VisualElement as Line).Y2 = (Visuals[i].VisualElement as Line).Y2;
                    (sceneArrow.Visuals[i].VisualElement as Line).Stroke = (Visuals[i].VisualElement as Line).Stroke;
                    (sceneArrow.Visuals[i].VisualElement as Line).Fill = (Visuals[i].VisualElement as Line).Fill;
                    (sceneArrow.Visuals[i].VisualElement as Line).StrokeThickness = (Visuals[i].VisualElement as Line).StrokeThickness;
                }
                else if (Visuals[i].VisualElement is EllipseCorner)
                {
                    (sceneArrow.Visuals[i].VisualElement as EllipseCorner).X1 = (Visuals[i].VisualElement as EllipseCorner).X1;
                    (sceneArrow.Visuals[i].VisualElement as EllipseCorner).Y1 = (Visuals[i].VisualElement as EllipseCorner).Y1;
                    (sceneArrow.Visuals[i].VisualElement as EllipseCorner).EllipseRadius = (Visuals[i].VisualElement as EllipseCorner).EllipseRadius;
                    (sceneArrow.Visuals[i].VisualElement as EllipseCorner).Fill = (Visuals[i].VisualElement as EllipseCorner).Fill;
                    (sceneArrow.Visuals[i].VisualElement as EllipseCorner).Stroke = (Visuals[i].VisualElement as EllipseCorner).Stroke;
                    (sceneArrow.Visuals[i].VisualElement as EllipseCorner).StrokeThickness = (Visuals[i].VisualElement as EllipseCorner).StrokeThickness;
                }
                else if (Visuals[i].VisualElement is MTextBlock)
                {
                    (sceneArrow.Visuals[i].VisualElement as MTextBlock).Text = (Visuals[i].VisualElement as MTextBlock).Text;
                    (sceneArrow.Visuals[i].VisualElement as MTextBlock).Foreground = (Visuals[i].VisualElement as MTextBlock).Foreground;
                    (sceneArrow.Visuals[i].VisualElement as MTextBlock).FlowDirection = (Visuals[i].VisualElement as MTextBlock).FlowDirection;
                    (sceneArrow.Visuals[i].VisualElement as MTextBlock).VerticalAlignment = (Visuals[i].VisualElement as MTextBlock).VerticalAlignment;
                    (sceneArrow.Visuals[i].VisualElement as MTextBlock).TextAlignment = (Visuals[i].VisualElement as MTextBlock).TextAlignment;
                    (sceneArrow.Visuals[i].VisualElement as MTextBlock).FontFamily = (Visuals[i].VisualElement as MTextBlock).FontFamily;
                    (sceneArrow.Visuals[i].VisualElement as MTextBlock).FontStyle = (Visuals[i].VisualElement as MTextBlock).FontStyle;
                    (sceneArrow.Visuals[i].VisualElement as MTextBlock).FontWeight = (Visuals[i].VisualElement as MTextBlock).FontWeight;
                    (sceneArrow.Visuals[i].VisualElement as MTextBlock).FontStretch = (Visuals[i].VisualElement as MTextBlock).FontStretch;
                    (sceneArrow.Visuals[i].VisualElement as MTextBlock).InfoMode = (Visuals[i].VisualElement as MTextBlock).InfoMode;

                }
            }
            // The copy is treated as already drawn: its handles are shown and IsDrawingFinished is
            // true, so releasing one of its handles never asks for text or removes it.
            sceneArrow.HideOrShowEllipseCorner(true);
            sceneArrow.IsDrawingFinished = true;
            sceneArrow.arrowAngle = arrowAngle;
            sceneArrow.arrowLength = arrowLength;
            sceneArrow.ellipseHitPoint = ellipseHitPoint;
            sceneArrow.hitPoint = hitPoint;
            sceneArrow.labelHitPoint = labelHitPoint;
            sceneArrow.IsDrawing = IsDrawing;
            sceneArrow.IsMTextBlockMoved = IsMTextBlockMoved;
            sceneArrow.IsTextBlockMouseDown = IsTextBlockMouseDown;
            sceneArrow.IsWorking = IsWorking;

            return sceneArrow;
        }

        /// <summary>
        /// Returns early once Visuals has been cleared by a delete, so a leave event that arrives
        /// after removal does not touch the detached parts.
        /// </summary>
        private void TextBlock_MouseLeave(object sender, MouseEventArgs e)
        {
            try
            {
                if (Visuals.Count <= 0)
                    return;
                Highlight(false);
                e.Handled = true;
                IsTextBlockMouseDown = false;
                // Clearing focus stops Delete from reaching this arrow once the pointer is gone.
                Keyboard.ClearFocus();
            }
            catch
            {
                e.Handled = true;
            }
        }

        private void TextBlock_MouseEnter(object sender, MouseEventArgs e)
        {
            try
            {
                Highlight(true);
                // Taking keyboard focus lets the shared Delete handler fire while the pointer is
                // over the label.
                Keyboard.Focus((e.Source as MTextBlock));
                e.Handled = true;
            }
            catch
            {
                e.Handled = true;
            }
        }

        private void TextBlock_MouseMove(object sender, MouseEventArgs e)
        {
            try
            {
                // Moves only while a press on the label started the drag, and not after the arrow
                // has been deleted.
                if (IsTextBlockMouseDown && Visuals.Count > 0)
                {
                    if (!IsMTextBlockMoved)
                        IsMTextBlockMoved = true;
                    var currentPoint = e.GetPosition((sender as MTextBlock).Parent as IInputElement);

                    // As in the shaft drag, both points are converted through Parent.GetHitPoint,
                    // so the label keeps up with the pointer at any zoom.
                    var vector = Parent.GetHitPoint(currentPoint) - Parent.GetHitPoint(labelHitPoint);

                    Visuals.Where(en => en.VisualElement is MTextBlock).First().TranslationPoint += vector;

                    UpdatePosition(Visuals.Where(en => en.VisualElement is MTextBlock).First());
                    // Stores the raw canvas point, not the converted one, because the next move
                    // converts both points again.
                    labelHitPoint = currentPoint;
                }
                e.Handled = true;
            }
            catch
            {
                e.Handled = true;
            }
        }
        /// <summary>
        /// Ends the label drag and releases the capture taken on press.
        /// </summary>
        private void TextBlock_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                (e.Source as MTextBlock).ReleaseMouseCapture();
                IsTextBlockMouseDown = false;
                e.Handled = true;
            }
            catch { e.Handled = true; }
        }
        /// <summary>
        /// Shows a modal TextEditWindow filled with the original text, with the caret at the end,
        /// and placed at windowPoint. It returns the text box contents however the dialog was
        /// closed.
        /// </summary>
        private string GetText(string original)
        {

            TextEditWindow textEditWindow = new TextEditWindow();
            // 获取主体Window
            var main = Application.Current.MainWindow;
            textEditWindow.textBox.Text = original;
            textEditWindow.textBox.Focus();
            textEditWindow.textBox.Select(textEditWindow.textBox.Text.Length, 0);
            textEditWindow.Left = windowPoint.X;
            textEditWindow.Top = windowPoint.Y;
            // ShowDialog blocks until the dialog closes, so the return below reads the final text.
            textEditWindow.ShowDialog();

            return textEditWindow.textBox.Text;
        }
        /// <summary>
        /// Starts a label drag: it captures the mouse so moves keep arriving when the pointer
        /// outruns the label, and records the start point in the label parent's coordinates.
        /// </summary>
        private void TextBlock_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                IsTextBlockMouseDown = true;
                Mouse.Capture(sender as MTextBlock);
                labelHitPoint = e.GetPosition((sender as MTextBlock).Parent as IInputElement);
                e.Handled = true;
            }
            catch { e.Handled = true; }
        }

        /// <summary>
        /// Removes every visual from the canvas holding the shaft, clears Visuals and drops the
        /// arrow from the parent's scene list. Any failure is swallowed.
        /// </summary>
        private void Item_del_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var canvas = line.Parent as Canvas;
                foreach (var item in Visuals)
                {
                    canvas.Children.Remove(item.VisualElement as UIElement);
                }
                // An empty Visuals list is what the leave and move handlers check, so they ignore
                // events that arrive after the delete.
                Visuals.Clear();
                Parent.SceneObjList.Remove(this);
            }
            catch
            {
            }
        }
        private void Item_edit_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                textBlock.Text = GetText(textBlock.Text);
            }
            catch
            {
            }
        }
        /// <summary>
        /// Shows a hand cursor whenever a line takes the mouse capture, as it does when the shaft
        /// is pressed.
        /// </summary>
        private void Line_GotMouseCapture(object sender, MouseEventArgs e)
        {
            try
            {
                (sender as Line).Cursor = Cursors.Hand;
                e.Handled = true;
            }
            catch { e.Handled = true; }
        }

        /// <summary>
        /// Drags whichever handle is under the pointer, then redraws the shaft and barbs. The label
        /// is refreshed in place but not moved.
        /// </summary>
        private void Elli_MouseMove(object sender, MouseEventArgs e)
        {
            try
            {
                var selectedElli = sender as EllipseCorner;
                selectedElli.Cursor = Cursors.Cross;
                if (e.LeftButton == MouseButtonState.Pressed && IsWorking)
                {
                    var canvasPoint = e.GetPosition(selectedElli.Parent as IInputElement);
                    var imagePoint = Parent.GetHitPoint(canvasPoint);

                    // Both points are in the space returned by Parent.GetHitPoint. For example,
                    // moving from (50,50) to (58,44) gives a delta of (8,-6), which is added to
                    // the handle's TranslationPoint.
                    var vector = imagePoint - ellipseHitPoint;

                    var item1 = Visuals.First(item => item.VisualElement is EllipseCorner);
                    var item2 = Visuals.Last(item => item.VisualElement is EllipseCorner);
                    // The sender is matched against the first handle; any other sender is taken to
                    // be the last handle.
                    var draggedItem = selectedElli.Equals(item1.VisualElement as EllipseCorner) ? item1 : item2;
                    draggedItem.TranslationPoint += vector;
                    UpdatePosition(draggedItem);
                    UpdatePosition(Visuals.Where(en => en.VisualElement is MTextBlock).First());
                    UpdateLines();
                    //update for hitpoint
                    ellipseHitPoint = imagePoint;
                    // On the first creation drag, the mouse is captured only once, and IsDrawing
                    // stays false from then on.
                    if (IsDrawing)
                    {
                        IsDrawing = false;
                        Mouse.Capture(e.Source as EllipseCorner);
                    }
                }
            }
            catch
            { }
        }
        /// <summary>
        /// Puts the shaft between the two handles and rebuilds both barbs at the tip. The
        /// coordinates are local to the shaft's own position. The three lines start at the same
        /// point and every whole-arrow move shifts them alike, so the same local coordinates also
        /// fit the barbs.
        /// </summary>
        private void UpdateLines()
        {
            var item1 = Visuals.First(item => item.VisualElement is EllipseCorner);
            var item2 = Visuals.Last(item => item.VisualElement is EllipseCorner);

            // Each end is the handle's absolute position minus the shaft's absolute position. A
            // handle at (130,140) with the shaft at (100,100) gives a local end of (30,40).
            line.X1 = GetAbsPosition(item1).X - GetAbsPosition(Visuals.First(ele => ele.VisualElement is Line)).X;
            line.Y1 = GetAbsPosition(item1).Y - GetAbsPosition(Visuals.First(ele => ele.VisualElement is Line)).Y;

            line.X2 = GetAbsPosition(item2).X - GetAbsPosition(Visuals.First(ele => ele.VisualElement is Line)).X;
            line.Y2 = GetAbsPosition(item2).Y - GetAbsPosition(Visuals.First(ele => ele.VisualElement is Line)).Y;

            // When the handles coincide, L is 0. The early return avoids dividing by it and leaves
            // the barbs where they were.
            double L = Math.Sqrt((line.X1 - line.X2) * (line.X1 - line.X2) + (line.Y1 - line.Y2) * (line.Y1 - line.Y2));//已知线段长求线段终点坐标
            if (L == 0)
                return;
            // Asin only covers -pi/2 to pi/2. For a tip at (0,0) and a tail at (30,40), L is 50,
            // the ratio is 0.8 and H is about 0.927, which points from the tip toward the tail.
            double H = Math.Asin((line.Y2 - line.Y1) / L);//已知H,pi根据x=scos(H),y=ssin(H)求终点坐标
            // When the tail lies left of the tip, H is mirrored. For a tail at (-30,40), H becomes
            // about 3.1415-0.927=2.214, where the cosine is -0.6 and the sine is 0.8, so the
            // direction again points at the tail.
            if (line.X2 < line.X1) H = 3.1415 - H;

            // The barbs sit arrowAngle either side of the shaft direction and point from the tip
            // toward the far end. With H≈0.927: barbAngle1≈0.577 and barbAngle2≈1.277, so with arrowLength 20
            // the barb ends are about (16.8,10.9) and (5.8,19.1).
            double barbAngle1 = H - arrowAngle;
            double barbAngle2 = H + arrowAngle;

            // Both barbs start at the tip end, X1,Y1, and run arrowLength units away from it.
            subLine1.X1 = line.X1;
            subLine1.Y1 = line.Y1;
            subLine1.X2 = line.X1 + arrowLength * Math.Cos(barbAngle1);
            subLine1.Y2 = line.Y1 + arrowLength * Math.Sin(barbAngle1);

            subLine2.X1 = line.X1;
            subLine2.Y1 = line.Y1;
            subLine2.X2 = line.X1 + arrowLength * Math.Cos(barbAngle2);
            subLine2.Y2 = line.Y1 + arrowLength * Math.Sin(barbAngle2);
        }
        /// <summary>
        /// Moves the label onto the tail handle's translation point, then refreshes the label's
        /// on-screen position.
        /// </summary>
        private void UpdateTextPosition()
        {
            var item2 = Visuals.Last(item => item.VisualElement is EllipseCorner);
            Visuals.Where(en => en.VisualElement is MTextBlock).First().TranslationPoint = item2.TranslationPoint;
            UpdatePosition(Visuals.Where(en => en.VisualElement is MTextBlock).First());
        }
        /// <summary>
        /// The first release after creation either keeps the arrow and asks for its label, or
        /// removes it as too short. Later releases only show the handles again.
        /// </summary>
        private void Elli_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (!IsDrawingFinished)
                {
                    // Keeps the arrow if it spans more than 10 units on either axis. A span of
                    // (6,12) is kept, while (6,8) or (10,10) is removed.
                    if (Math.Abs(line.X1 - line.X2) > 10 || Math.Abs(line.Y1 - line.Y2) > 10)
                    {
                        IsDrawingFinished = true;
                        windowPoint = e.GetPosition(Application.Current.MainWindow);
                        // Asks for the label text straight after the arrow is drawn, opening the
                        // dialog at the release point recorded just above.
                        textBlock.Text = GetText("");
                        var canvasPoint = e.GetPosition((sender as EllipseCorner).Parent as IInputElement);
                        var imagePoint = Parent.GetHitPoint(canvasPoint);
                        // This value has gone through Parent.GetHitPoint, unlike the raw canvas
                        // points stored by the label's own press and move handlers.
                        labelHitPoint = imagePoint;
                    }
                    else
                    {
                        //remove
                        if (Parent != null)
                        {
                            Parent.SceneObjList.Remove(this);
                        }
                        // The canvas is found through the first visual, which is the shaft, before
                        // Visuals is cleared.
                        DetachFrom((Visuals.FirstOrDefault().VisualElement as Line).Parent as Canvas);
                        Visuals.Clear();
                    }
                }
                else
                {
                    HideOrShowEllipseCorner(true);
                }
                (sender as EllipseCorner).ReleaseMouseCapture();
                // Releasing ends the drag on every path, so a later move with no press does
                // nothing.
                IsWorking = false;
                e.Handled = true;
            }
            catch { e.Handled = true; }
        }

        //当鼠标移动到编辑点中,并按下左键
        private void Elli_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Records the press point in canvas coordinates, and just below in the hit-point
                // space that Elli_MouseMove measures its deltas in.
                hitPoint = e.GetPosition((e.Source as EllipseCorner).Parent as IInputElement);
                //update for hitpoint
                ellipseHitPoint = Parent.GetHitPoint(hitPoint);
                (sender as EllipseCorner).CaptureMouse();
                IsWorking = true;
                e.Handled = true;
                //隐藏控制柄
                HideOrShowEllipseCorner(false);
            }
            catch
            {
                e.Handled = true;
            }
        }

        //当鼠标离开编辑点（椭圆）范围
        private void Elli_MouseLeave(object sender, MouseEventArgs e)
        {
            try
            {
                Highlight(false);
                e.Handled = true;
                IsWorking = false;
                ClearZeroArrow();
            }
            catch
            {
                e.Handled = true;
            }
        }

        private void Elli_MouseEnter(object sender, MouseEventArgs e)
        {
            try
            {
                Highlight(true);
                e.Handled = true;
            }
            catch
            {
                e.Handled = true;
            }
        }
        /// <summary>
        /// Removes an arrow that spans less than 10 units on both axes. Unlike the check on first
        /// release, an exact 10 by 10 span is kept here.
        /// </summary>
        private void ClearZeroArrow()
        {
            // It returns early when there is no parent or the arrow is already cleared, so a
            // second leave after removal does nothing.
            if (Math.Abs(line.X1 - line.X2) < 10 && Math.Abs(line.Y1 - line.Y2) < 10)
            {
                if (Parent == null || Visuals.Count == 0)
                    return;
                Parent.SceneObjList.Remove(this);
                DetachFrom((Visuals.FirstOrDefault().VisualElement as FrameworkElement).Parent as Canvas);
                Visuals.Clear();
            }
        }
        /// <summary>
        /// With true, the label, shaft and barbs switch to the related colour and get 2 more units
        /// of stroke. With false, they return to the selected colour and width. Each branch passes
        /// the opposite of flag to HideOrShowEllipseCorner.
        /// </summary>
        private void Highlight(bool flag)
        {
            if (flag)
            {
                textBlock.Foreground = RelateGraphicColor;
                line.Stroke = RelateGraphicColor;
                line.StrokeThickness = SelectedGraphicWidth + 2;
                subLine2.StrokeThickness = subLine1.StrokeThickness = SelectedGraphicWidth + 2;
                subLine1.Stroke = RelateGraphicColor;
                subLine2.Stroke = RelateGraphicColor;
                HideOrShowEllipseCorner(!flag);
            }
            else
            {
                textBlock.Foreground = SelectedGraphicColor;
                line.Stroke = SelectedGraphicColor;
                line.StrokeThickness = SelectedGraphicWidth;
                subLine2.StrokeThickness = subLine1.StrokeThickness = SelectedGraphicWidth;
                subLine1.Stroke = SelectedGraphicColor;
                subLine2.Stroke = SelectedGraphicColor;
                HideOrShowEllipseCorner(!flag);
            }
        }
        /// <summary>
        /// Highlights the arrow and takes keyboard focus, so Delete reaches the shared shortcut
        /// while the pointer is over any line.
        /// </summary>
        private void Line_MouseEnter(object sender, MouseEventArgs e)
        {
            try
            {
                Highlight(true);
                Keyboard.Focus((e.Source as Line));
                e.Handled = true;
            }
            catch
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Once the arrow is deleted, Visuals is empty and this returns before touching the parts.
        /// </summary>
        private void Line_MouseLeave(object sender, MouseEventArgs e)
        {
            try
            {
                if (Visuals.Count <= 0)
                    return;
                Highlight(false);
                HideOrShowEllipseCorner(true);
                Keyboard.ClearFocus();
            }
            catch { }
        }

        /// <summary>
        /// Starts a whole-arrow drag: it captures the mouse and stores the press point in the line
        /// parent's coordinates.
        /// </summary>
        private void Line_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                Mouse.Capture(sender as Line);
                IsWorking = true;
                hitPoint = e.GetPosition((sender as Line).Parent as IInputElement);
                e.Handled = true;
            }
            catch
            {
                e.Handled = true;
            }
        }

        private void Line_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                (sender as Line).ReleaseMouseCapture();
                IsWorking = false;
                e.Handled = true;
            }
            catch
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Moves every visual (lines, handles and label) by the same delta. The arrow's shape is
        /// unchanged and only its place moves.
        /// </summary>
        private void Line_MouseMove(object sender, MouseEventArgs e)
        {
            try
            {
                if (e.LeftButton == MouseButtonState.Pressed && IsWorking && Visuals.Count > 0)
                {
                    var currentPoint = e.GetPosition((sender as Line).Parent as IInputElement);
                    // Both points pass through Parent.GetHitPoint, so the delta is in the same
                    // space as the TranslationPoint values it is added to.
                    var vector = Parent.GetHitPoint(currentPoint) - Parent.GetHitPoint(hitPoint);
                    foreach (var item in Visuals)
                    {
                        item.TranslationPoint += vector;
                        UpdatePosition(item);
                    }
                    // Advancing the stored point each move makes the deltas add up to the full
                    // pointer travel without counting any part twice.
                    hitPoint = currentPoint;
                    e.Handled = true;
                }
            }
            catch
            {
                e.Handled = true;
            }
        }
        /// <summary>
        /// Backing values for X and Y, which Clone passes to the new arrow's constructor as its
        /// start point.
        /// </summary>
        double x;
        double y;
        public override double X
        {
            get { return x; }
        }

        public override double Y
        {
            get { return y; }
        }

        /// <summary>
        /// The arrow reports a zero size and layer 1 whatever its actual extent.
        /// </summary>
        public override double Width
        {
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

        /// <summary>
        /// Refreshes each visual at the current scale, then rebuilds the lines, because their ends
        /// are read from the refreshed handle positions.
        /// </summary>
        public override void ScaleBy(double oldScale)
        {
            foreach (var item in Visuals)
            {
                UpdatePosition(item);

            }
            UpdateLines();
        }

        /// <summary>
        /// Replaces each visual's point with the result of GetRotateEllipseCorner, then rebuilds
        /// the shaft and barbs. UpdateLines must run after the loop because it reads the handles'
        /// new positions.
        /// </summary>
        public override void RotateBy(bool isRotation)
        {
            foreach (var item in Visuals)
            {
                item.TranslationPoint = GetRotateEllipseCorner(item);
                UpdatePosition(item);
            }
            UpdateLines();
        }

        /// <summary>
        /// Carries each point from the old viewport to the new one: canvas point to old viewport
        /// position, multiplied by scale, then back to a canvas point for the new viewport. With
        /// scale 2, a viewport position of (100,50) becomes (200,100).
        /// </summary>
        public override void LayoutChanged(double scale, Size OldViewPort, Size NewViewPort)
        {
            foreach (var item in Visuals)
            {
                var oldViewportPos = Parent.ToViewPortPosition(item.TranslationPoint, OldViewPort);
                //点坐标转换
                var pointInViewPort = oldViewportPos * scale;
                var newCanvasPos = Parent.ToCanvasPosition(pointInViewPort, NewViewPort);
                item.TranslationPoint = newCanvasPos;
                UpdatePosition(item, NewViewPort);
            }
            UpdateLines();
        }

        /// <summary>
        /// Same scaling round trip without explicit viewports, followed by a shift of every point
        /// by delta. The lines are then rebuilt from the moved handles.
        /// </summary>
        public override void LayoutChanged(double scale, Vector delta)
        {
            foreach (var item in Visuals)
            {
                item.TranslationPoint = Parent.ToCanvasPosition(scale * Parent.ToViewPortPosition(item.TranslationPoint)) + delta;

                UpdatePosition(item);
            }
            UpdateLines();
        }

        /// <summary>
        /// Tests whether a handle lies outside the box from the image's translation point to that
        /// point plus its width and height. Points on the border count as inside.
        /// </summary>
        private bool IsElliOutSide(VisualEntity image, VisualEntity elli, double imageWidth, double imageHeight)
        {
            var flag = false;
            // For an image at (0,0) that is 100 by 100, a handle at (100,50) is inside and one at
            // (101,50) is outside.
            if (elli.TranslationPoint.X < image.TranslationPoint.X || elli.TranslationPoint.Y < image.TranslationPoint.Y || elli.TranslationPoint.X > image.TranslationPoint.X + imageWidth || elli.TranslationPoint.Y > image.TranslationPoint.Y + imageHeight)
            {
                flag = true;
            }
            return flag;
        }
        /// <summary>
        /// Writes the arrow as tail X/Y, tip X/Y, label X/Y and the label text, separated by
        /// slashes and ending with "/\". The tail is the last handle and the tip is the first,
        /// which matches the constructor's assignments.
        /// </summary>
        public override string GetString()
        {
            var tail = GetActualPosition(Visuals.Where(ele => ele.VisualElement is EllipseCorner).ToList().Last().TranslationPoint);
            var tip = GetActualPosition(Visuals.Where(ele => ele.VisualElement is EllipseCorner).ToList().First().TranslationPoint);
            var label = GetActualPosition(Visuals.Where(ele => ele.VisualElement is MTextBlock).FirstOrDefault().TranslationPoint);
            var text = (Visuals.Where(ele => ele.VisualElement is MTextBlock).FirstOrDefault().VisualElement as MTextBlock).Text;
            // Each coordinate is converted with GetActualPosition and then offset with GetOffsetX
            // or GetOffsetY. The text is inserted as it stands.
            return GetOffsetX(tail.X) + "/" + GetOffsetY(tail.Y) + "/" + GetOffsetX(tip.X) + "/" + GetOffsetY(tip.Y)
                 + "/" + GetOffsetX(label.X) + "/" + GetOffsetY(label.Y) + "/" + text + "/\\";
        }
    }
}
