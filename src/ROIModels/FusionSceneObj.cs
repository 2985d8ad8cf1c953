/*
 * Draws objects (scene image, ROIs) on a FusionScene cell canvas. Each object keeps a list of
 * visual entities, each a WPF element with a scene-space point, and places each element by passing
 * that point through the parent scene's translation, viewport mapping and scale. Subclasses fill
 * Visuals and may set BeforeAttachTo, and AttachTo has to put elements on a canvas before MoveBy
 * or ScaleBy can move them. Rate and the two offsets are static, so every object reads the last
 * values written. Helpers also rotate points and raw pixel buffers, and build a context-menu entry
 * that restyles strokes and text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using LocalizationHelper;

namespace ViewerControlLayout.ROIModels
{
    /// <summary>
    /// Base of every object of a FusionScene: the scene image and the ROIs. It mirrors SceneObj
    /// for a FusionScene parent and a plain WPF Image; elements sit on the cell canvas at their
    /// absolute position (scene pan and zoom applied to TranslationPoint).
    /// </summary>
    public abstract class FusionSceneObj : ICloneable
    {
        /// <summary>
        /// Pairs an element with its unscaled scene position; CanScale marks the elements that
        /// ScaleBy resizes as well as moves.
        /// </summary>
        public class VisualEntity
        {
            /// <summary>
            /// Scene coordinates before pan and zoom; GetAbsPosition turns this into the
            /// Canvas.Left/Top value.
            /// </summary>
            public Vector TranslationPoint { get; set; }
            public Visual VisualElement { get; set; }
            public bool CanScale { get; set; }
        }

        /// <summary>
        /// Set by the scene image on each fit and shared by every object's GetString.
        /// </summary>
        public static double Rate { get; set; }
        /// <summary>
        /// Subtracted from a coordinate before it is multiplied by Rate in GetOffsetX/GetOffsetY.
        /// </summary>
        public static double OffsetWidth { get; set; }
        public static double OffsetHeight { get; set; }

        /// <summary>
        /// Subclasses add entities here; RemoveBy clears it.
        /// </summary>
        private readonly IList<VisualEntity> visuals = new List<VisualEntity>();
        public bool IsMTextBlockMoved = false;

        /// <summary>
        /// Defaults for every object: white strokes three pixels wide, and yellow as the related
        /// colour.
        /// </summary>
        protected FusionSceneObj()
        {
            SelectedGraphicColor = Brushes.White;
            RelateGraphicColor = Brushes.Yellow;
            SelectedGraphicWidth = 3;
        }

        /// <summary>
        /// The element is built with Activator, so T needs a public parameterless constructor; it
        /// is not on any canvas yet.
        /// </summary>
        public static VisualEntity Create<T>(Vector startPoint, bool canScale = false) where T : Visual
        {
            return new VisualEntity { TranslationPoint = startPoint, VisualElement = (Visual)Activator.CreateInstance(typeof(T)), CanScale = canScale };
        }

        /// <summary>
        /// Almost every position helper dereferences Parent, so it must be set before the object is
        /// attached or moved.
        /// </summary>
        public FusionScene Parent { get; internal set; }
        public IList<VisualEntity> Visuals { get { return visuals; } }
        /// <summary>
        /// Receives the target canvas at the start of AttachTo, before any element is added.
        /// </summary>
        protected Action<Canvas> BeforeAttachTo { get; set; }

        public SolidColorBrush SelectedGraphicColor { get; set; }
        public SolidColorBrush RelateGraphicColor { get; set; }
        public int SelectedGraphicWidth { get; set; }
        public Vector LeftTopPoint { get; set; }
        public double ImageWidth { get; set; }
        public double ImageHeight { get; set; }
        public bool IsValid { get; set; }

        public abstract double X { get; }
        public abstract double Y { get; }
        public abstract double Width { get; }
        public abstract double Height { get; }
        public abstract int LayerNumber { get; }

        public abstract object Clone();

        /// <summary>
        /// The base has nothing to report and returns null; subclasses override it.
        /// </summary>
        public virtual string GetString()
        {
            return null;
        }

        /// <summary>
        /// Example: x = 110, OffsetWidth = 10, Rate = 0.5 gives "50", formatted with the current
        /// culture.
        /// </summary>
        public string GetOffsetX(double x)
        {
            return ((x - OffsetWidth) * Rate).ToString();
        }

        public string GetOffsetY(double y)
        {
            return ((y - OffsetHeight) * Rate).ToString();
        }

        /// <summary>
        /// Runs BeforeAttachTo (image fit, ROI sizing) first, then puts every element on the
        /// canvas at its absolute position.
        /// </summary>
        public virtual void AttachTo(Canvas parent)
        {
            BeforeAttachTo?.Invoke(parent);
            foreach (var visual in Visuals)
            {
                // Added before UpdatePosition because that overload only moves elements that
                // already have a parent.
                parent.Children.Add(visual.VisualElement as UIElement);
                UpdatePosition(visual);
            }
        }

        public virtual void DetachFrom(Canvas parent)
        {
            foreach (var visual in Visuals)
            {
                // Only the canvas children change; Visuals keeps its entities, so the object can
                // be attached again.
                parent.Children.Remove(visual.VisualElement as UIElement);
            }
        }

        #region view operations
        /// <summary>
        /// TranslationPoint stays as it is; each element is placed again from the scene's current
        /// translation and scale.
        /// </summary>
        public virtual void MoveBy()
        {
            foreach (var visual in Visuals)
            {
                UpdatePosition(visual);
            }
        }

        /// <summary>
        /// The scene scale has changed from oldScale: scalable elements are resized by the ratio
        /// and every element is placed again.
        /// </summary>
        public virtual void ScaleBy(double oldScale)
        {
            foreach (var visual in Visuals)
            {
                if (visual.CanScale && visual.VisualElement is FrameworkElement element)
                {
                    // Example: the scene scale goes from 2 to 3, so a 40-pixel-wide element
                    // becomes 60 wide before it is placed again.
                    element.Width *= Parent.Scale / oldScale;
                    element.Height *= Parent.Scale / oldScale;
                }
                UpdatePosition(visual);
            }
        }

        /// <summary>
        /// After a cell resize, each stored point is moved to the new viewport and the element is
        /// placed using that new size.
        /// </summary>
        public virtual void LayoutChanged(double scale, Size OldViewPort, Size NewViewPort)
        {
            foreach (var visual in Visuals)
            {
                // The point becomes relative to the old viewport, is multiplied by scale, and is
                // then mapped back into canvas coordinates of the new viewport.
                visual.TranslationPoint = Parent.ToCanvasPosition(Parent.ToViewPortPosition(visual.TranslationPoint, OldViewPort) * scale, NewViewPort);
                UpdatePosition(visual, NewViewPort);
            }
        }

        /// <summary>
        /// Empty in the base, so objects that do not override it ignore a pan delta on layout
        /// change.
        /// </summary>
        public virtual void LayoutChanged(double scale, Vector delta)
        {
        }

        public abstract void RotateBy(bool isRotation);

        /// <summary>
        /// Takes the object off its canvas and out of its scene; a lone image is kept.
        /// </summary>
        public virtual void RemoveBy()
        {
            // Visuals must not be empty here, because First throws on an empty list; only an
            // object made of a single Image survives.
            if (!(Visuals.First().VisualElement is Image) || Visuals.Count > 1)
            {
                // The canvas is found from the first element's parent; if that is not a Canvas,
                // the elements are not detached, but the list and the scene entry are still
                // cleared.
                var parent = (Visuals.First().VisualElement as FrameworkElement).Parent as Canvas;
                if (parent != null)
                {
                    DetachFrom(parent);
                }
                Visuals.Clear();
                Parent.SceneObjList.Remove(this);
            }
        }

        /// <summary>
        /// In the base, a reset is the same as a removal.
        /// </summary>
        public virtual void ResetBy()
        {
            RemoveBy();
        }

        /// <summary>
        /// Handles are left to HideOrShowEllipseCorner.
        /// </summary>
        public virtual void HideROI(bool IsHideROI)
        {
            // Hidden keeps each element's layout space, unlike Collapsed.
            foreach (var visual in Visuals.Where(ele => !(ele.VisualElement is EllipseCorner)))
            {
                (visual.VisualElement as FrameworkElement).Visibility = IsHideROI ? Visibility.Hidden : Visibility.Visible;
            }
        }
        #endregion view operations

        #region position helpers
        public Vector GetAbsPosition(VisualEntity ve)
        {
            return GetAbsPosition(ve.TranslationPoint);
        }

        public Vector GetAbsPosition(VisualEntity ve, Size newViewPort)
        {
            // Same mapping as the Vector overload but against a given viewport, for use while the
            // layout is changing and the scene's viewport is not yet the new one.
            Vector temp = Parent.ToViewPortPosition(ve.TranslationPoint + Parent.Translation, newViewPort);
            return Parent.ToCanvasPosition(temp * Parent.Scale, newViewPort);
        }

        public Vector GetAbsPosition(Vector ve)
        {
            // Translation is added in scene space before scaling, so pan distances grow with zoom.
            Vector temp = Parent.ToViewPortPosition(ve + Parent.Translation);
            return Parent.ToCanvasPosition(temp * Parent.Scale);
        }

        protected Vector GetRotatePosition(Vector ve)
        {
            // Turns by the scene's RotateAngle about the viewport; GetActualPosition below uses
            // the negated ImageRotationAngle instead.
            Vector rotatePos = Parent.ToRotatePosition(Parent.ToViewPortPosition(ve), Parent.IsRotation, Parent.RotateAngle);
            return Parent.ToCanvasPosition(rotatePos);
        }

        /// <summary>
        /// Undoes the image rotation, mapping a displayed point back to the unrotated frame.
        /// </summary>
        protected Vector GetActualPosition(Vector ve)
        {
            Vector rotatePos = Parent.ToRotatePosition(Parent.ToViewPortPosition(ve), Parent.IsRotation, -Parent.ImageRotationAngle);
            return Parent.ToCanvasPosition(rotatePos);
        }

        protected void UpdatePosition(VisualEntity ve, Size newViewPort)
        {
            Vector newPos = GetAbsPosition(ve, newViewPort);
            Canvas.SetLeft(ve.VisualElement as UIElement, newPos.X);
            Canvas.SetTop(ve.VisualElement as UIElement, newPos.Y);
        }

        /// <summary>
        /// Elements not on a canvas are skipped.
        /// </summary>
        protected void UpdatePosition(VisualEntity ve)
        {
            if ((ve.VisualElement as FrameworkElement)?.Parent != null)
            {
                Vector newPos = GetAbsPosition(ve);
                Canvas.SetLeft(ve.VisualElement as UIElement, newPos.X);
                Canvas.SetTop(ve.VisualElement as UIElement, newPos.Y);
            }
        }

        /// <summary>
        /// true hides the round handles, false shows them.
        /// </summary>
        protected void HideOrShowEllipseCorner(bool value)
        {
            foreach (var visual in Visuals.Where(vis => vis.VisualElement is EllipseCorner))
            {
                (visual.VisualElement as EllipseCorner).Visibility = value ? Visibility.Hidden : Visibility.Visible;
            }
        }

        /// <summary>
        /// The corner that lands top-left after the image is turned: the unrotated one at 0 or
        /// 180 degrees, the bottom-left one for a positive quarter turn, the top-right one for a
        /// negative one. A square image keeps its corner.
        /// </summary>
        public Vector GetRotationImageVertex(Vector ve, double imageWidth, double imageHeight, int angle)
        {
            // Only multiples of 180 keep the corner: -90 % 180 is -90, so negative quarter turns
            // still take the top-right branch. Example: a 512×256 image at 90 gives the rotated
            // position of ve + (0, 256).
            if (imageWidth == imageHeight || angle % 180 == 0) return ve;
            return angle > 0 ? GetRotatePosition(ve + new Vector(0, imageHeight)) : GetRotatePosition(ve + new Vector(imageWidth, 0));
        }

        public Vector GetRotateEllipseCorner(VisualEntity ve)
        {
            var size = (ve.VisualElement as FrameworkElement).ActualWidth;
            // Moves back by the handle's width, and also by its height only when RotateAngle is a
            // multiple of 180.
            ve.TranslationPoint = GetRotatePosition(ve.TranslationPoint) - new Vector(size, Parent.RotateAngle % 180 == 0 ? size : 0);
            return ve.TranslationPoint;
        }

        public VisualEntity GetLeftTopVisual(IList<VisualEntity> visualList)
        {
            if (visualList.Count == 0) return null;
            VisualEntity tempVe = visualList[0];
            // Non-handle entities other than the first are never considered, and a smaller X or a
            // smaller Y is enough to replace the current pick, so the result can depend on list
            // order.
            foreach (var ve in visualList.Where(v => v.VisualElement is EllipseCorner && v != visualList[0]))
            {
                if (ve.TranslationPoint.X < tempVe.TranslationPoint.X || ve.TranslationPoint.Y < tempVe.TranslationPoint.Y)
                    tempVe = ve;
            }
            return tempVe;
        }

        public void ExchangeWidthAndHeight(ref double width, ref double height)
        {
            // Sizes are swapped only for quarter turns, so they match the turned image.
            if (Parent.ImageRotationAngle % 180 == 0) return;
            var temp = width;
            width = height;
            height = temp;
        }

        /// <summary>
        /// Turns a row-major buffer clockwise by 0, 90, 180 or 270 degrees; at 90 and 270 the
        /// result is height wide. 0 gives the same array back.
        /// </summary>
        public short[] GetRotateImage(int width, int height, int angleRotation, short[] original)
        {
            return RotateBuffer(width, height, angleRotation, original);
        }

        public ushort[] GetRotateImage(int width, int height, int angleRotation, ushort[] original)
        {
            return RotateBuffer(width, height, angleRotation, original);
        }

        private static T[] RotateBuffer<T>(int width, int height, int angleRotation, T[] original)
        {
            if (angleRotation == 0) return original;
            // Same length as the input; at 90 and 270 the caller must read it as height wide and
            // width tall. An angle other than the three cases returns an array filled with default
            // values.
            T[] image = new T[width * height];
            for (var i = 0; i < height; i++)
            {
                for (var j = 0; j < width; j++)
                {
                    switch (angleRotation)
                    {
                        case 90:
                            // Example: width 3, height 2; source pixel (row 0, col 0) goes to
                            // index 1, which is row 0, col 1 of the 2-wide result, so top-left
                            // moves to top-right as a clockwise turn requires.
                            image[(height - 1 - i) + j * height] = original[j + i * width];
                            break;
                        case 180:
                            image[(width - 1 - j) + (height - 1 - i) * width] = original[j + i * width];
                            break;
                        case 270:
                            image[i + (width - 1 - j) * height] = original[j + i * width];
                            break;
                    }
                }
            }
            return image;
        }
        #endregion position helpers

        /// <summary>
        /// The "graphics property" entry of an object's context menu: a colour and a line width
        /// for the object's strokes and text.
        /// </summary>
        protected MenuItem CreateGraphicsPropertyMenuItem()
        {
            // The header text comes from the "GraphicsPropertyKey" translation.
            MenuItem item = new MenuItem { Header = TranslationManager.Instance.TranslationProvider.Translate("GraphicsPropertyKey").ToString(), FontSize = 14f };
            foreach (var brush in new[] { Brushes.White, Brushes.Yellow, Brushes.Red, Brushes.Lime, Brushes.Cyan })
            {
                MenuItem colour = new MenuItem { Header = new Rectangle { Width = 30, Height = 12, Fill = brush } };
                // A foreach variable is fresh in each iteration, so each colour item keeps its own
                // brush.
                colour.Click += (s, e) => { SelectedGraphicColor = brush; ApplyGraphicsProperty(); };
                item.Items.Add(colour);
            }
            item.Items.Add(new Separator());
            for (int width = 1; width <= 5; width++)
            {
                // The for variable is shared across iterations; without this copy every handler
                // would see 6 once the loop has ended.
                int w = width;
                MenuItem line = new MenuItem { Header = new Rectangle { Width = 30, Height = w, Fill = Brushes.Gray } };
                line.Click += (s, e) => { SelectedGraphicWidth = w; ApplyGraphicsProperty(); };
                item.Items.Add(line);
            }
            return item;
        }

        private void ApplyGraphicsProperty()
        {
            foreach (var visual in Visuals)
            {
                // Handles keep their own look; text takes only the colour, because a TextBlock has
                // no stroke.
                if (visual.VisualElement is Shape shape && !(shape is EllipseCorner))
                {
                    shape.Stroke = SelectedGraphicColor;
                    shape.StrokeThickness = SelectedGraphicWidth;
                }
                else if (visual.VisualElement is TextBlock text)
                {
                    text.Foreground = SelectedGraphicColor;
                }
            }
        }
    }
}
