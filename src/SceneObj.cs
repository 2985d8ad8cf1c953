/*
 * Base class for an object drawn on a WPF Canvas as part of a Scene, held in Parent. Each object
 * owns a list of VisualEntity items, each pairing a Visual with a scene-space TranslationPoint and
 * a CanScale flag. AttachTo adds the visuals to a canvas, and UpdatePosition places them through
 * GetAbsPosition: add Parent.Translation, convert to viewport coordinates, multiply by
 * Parent.Scale, convert back to canvas coordinates. Zoom calls are forwarded only to scalable
 * MyDicomRead visuals, and further helpers rotate raw pixel buffers and corner positions by
 * multiples of 90 degrees. Most members dereference Parent, so it must be set first.
 */
using ConsWinSubDicomDisplayUC;
using MelveVanRenderer;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using static ViewerControlLayout.SceneObj;

namespace ViewerControlLayout
{
    public abstract class SceneObj:ICloneable
    {
        /// <summary>
        /// Never read.
        /// </summary>
        private Point _movePercent;
        /// <summary>
        /// Backing fields for the selection appearance properties below; the constructor sets them
        /// to white, yellow and a width of 3.
        /// </summary>
        private SolidColorBrush selectedGraphicColor;
        private SolidColorBrush relateGraphicColor;
        private int selectedGraphicWidth;
        /// <summary>
        /// Returned by LeftTopPoint only when Visuals holds no MyDicomRead; otherwise the getter
        /// ignores the value set here.
        /// </summary>
        private Vector leftTopPoint;
        /// <summary>
        /// Static, so one rate and offset pair is shared by every SceneObj instance; GetOffsetX and
        /// GetOffsetY read them.
        /// </summary>
        public static double Rate { get; set; }
        public static double OffsetWidth { get; set; }
        public static double OffsetHeight { get; set; }
        /// <summary>
        /// Subtracts the shared horizontal offset, then multiplies by Rate: with OffsetWidth 10 and
        /// Rate 0.5, x = 110 gives "50", formatted with the current culture.
        /// </summary>
        public string GetOffsetX(double x)
        {
            return ((x - OffsetWidth) * Rate).ToString();
        }
        public string GetOffsetY(double y)
        {
            return ((y - OffsetHeight) * Rate).ToString();
        }
        public virtual string GetString()
        {
            return null;
        }
        /// <summary>
        /// Owning scene, settable only inside this assembly; position, rotation and removal methods
        /// read its Translation, Scale and angles and throw if it is null.
        /// </summary>
        public Scene Parent { get; internal set; }
        public enum OverLayerNumber { LN_FIRST_LAYER, LN_SECOND_LAYER }
        /// <summary>
        /// One drawn element: TranslationPoint is kept in scene coordinates and mapped to the
        /// canvas only when its position is updated; CanScale selects the elements that zoom
        /// methods touch.
        /// </summary>
        public class VisualEntity
        {
            public Vector TranslationPoint { get; set; }
            public Visual VisualElement { get; set; }
            public bool CanScale { get; set; }
        }

        /// <summary>
        /// The mydicomread instance is marked directly here
        /// </summary>
        /// <param name="startPoint">Starting point</param>
        /// <param name="mydicomread">Visual element</param>
        /// <param name="canScale">Zoom identification</param>
        public static VisualEntity CreateMyDicomRead(Vector startPoint, MyDicomRead mydicomread, bool canScale = false)
        {
            // Wraps the existing instance rather than constructing one as Create<T> does; with the
            // default canScale of false, the zoom methods skip this image.
            return new VisualEntity { TranslationPoint = startPoint, VisualElement = mydicomread, CanScale = canScale };
        }
        /// <summary>
        /// Create an object for display on the canvas according to the passed parameters
        /// </summary>
        /// <typeparam name="T">visual type</typeparam>
        /// <param name="startPoint">Position at the beginning</param>
        /// <param name="canScale">Is it possible to zoom</param>
        /// <returns></returns>
        public static VisualEntity Create<T>(Vector startPoint,  bool canScale = false) where T : Visual
        {
            VisualEntity visualEntity = new VisualEntity();
            visualEntity.TranslationPoint = startPoint;
            // Activator needs a public parameterless constructor on T; without one this throws at
            // run time.
            visualEntity.VisualElement = (Visual)Activator.CreateInstance(typeof(T));
            visualEntity.CanScale = canScale;
            return visualEntity;
        }
        /// <summary>
        /// Returns the live list, not a copy, so adding or clearing entries changes what every loop
        /// in this class iterates.
        /// </summary>
        public IList<VisualEntity> Visuals
        {
            get { return visuals; }
        }
        /// <summary>
        /// Optional hook for derived classes, run with the target canvas before any visual is
        /// added.
        /// </summary>
        protected Action<Canvas> BeforeAttachTo { get; set; }
        /// <summary>
        /// Add graphics object to canvas
        /// </summary>
        /// <param name="parent">canvas</param>
        public virtual void AttachTo(Canvas parent)
        {
            BeforeAttachTo?.Invoke(parent);
            foreach (var visual in Visuals)
            {
                parent.Children.Add(visual.VisualElement as UIElement);
                // Image visuals are sized to the canvas after being added to it, using the canvas
                // Width and Height properties.
                if (visual.VisualElement is MyDicomRead)
                {
                    MyDicomRead read = visual.VisualElement as MyDicomRead;
                    read.SetWidthAndHeight(parent.Width, parent.Height);
                }
            }
        }

        /// <summary>
        /// Delete
        /// </summary>
        /// <param name="parent"></param>
        public void ClearPolygon(Canvas parent)
        {
            // Only the last Polygon in the canvas's child order is removed, whether or not it is
            // one of this object's visuals.
            Polygon polygon = null;
            foreach (var child in parent.Children)
            {
                if (child is Polygon)
                {
                    polygon = child as Polygon;
                }
            }
            parent.Children.Remove(polygon);
        }
        /// <summary>
        /// Recomputes canvas positions from the unchanged TranslationPoint values and the scene's
        /// current translation and scale; nothing is stored.
        /// </summary>
        public virtual void MoveBy()
        {
            foreach (var visualEntity in Visuals)
            {
                UpdatePosition(visualEntity);
            }
        }
        /// <summary>
        /// Zoom
        /// </summary>
        public virtual void ScaleBy(double oldScale)
        {
            foreach (var visual in Visuals)
            {
                if (visual.CanScale)
                {
                    if (visual.VisualElement is MyDicomRead)
                    {
                        MyDicomRead readVisual = visual.VisualElement as MyDicomRead;
                        readVisual.ImageZoom(oldScale);
                    }
                }
            }
        }

        public ScaleTransform GetScale()
        {
            // Needs a MyDicomRead among the visuals: FirstOrDefault returns null otherwise and
            // reading VisualElement from it throws NullReferenceException.
            MyDicomRead readVisual = Visuals.FirstOrDefault(s => s.VisualElement is MyDicomRead).VisualElement as MyDicomRead;
            return readVisual.GetScaleTransform();
        }
        /// <summary>
        /// Zoom
        /// </summary>
        public void ScaleImageBy(Vector vector)
        {
            foreach (var visual in Visuals)
            {
                if (visual.CanScale)
                {
                    if (visual.VisualElement is MyDicomRead)
                    {
                        MyDicomRead readVisual = visual.VisualElement as MyDicomRead;
                        readVisual.ImageZoom(vector);
                    }
                }
            }
        }

        /// <summary>
        /// Resizes scalable visuals by the factor, e.g. width 40 and height 20 with scale 1.5
        /// become 60 and 30, then repositions every visual, scalable or not.
        /// </summary>
        public void ScaleRectangle(double scale)
        {
            double tScale = Parent.Scale;
            foreach (var visual in Visuals)
            {
                if (visual.CanScale)
                {
                    (visual.VisualElement as FrameworkElement).Width *= scale;
                    (visual.VisualElement as FrameworkElement).Height *= scale;
                }
                UpdatePosition(visual);
            }
        }

        /// <summary>
        /// Same precondition as GetScale: a MyDicomRead visual must exist or this throws.
        /// </summary>
        public TranslateTransform GetImageTransForm()
        {
            MyDicomRead readVisual =
                   Visuals.FirstOrDefault(s => s.VisualElement is MyDicomRead).VisualElement as MyDicomRead;
            return readVisual.GetTranslateTransform();
        }
        public void ScaleImageBy(double scale)
        {
            foreach (var visual in Visuals)
            {
                if (visual.CanScale)
                {
                    if (visual.VisualElement is MyDicomRead)
                    {
                        MyDicomRead readVisual = visual.VisualElement as MyDicomRead;
                        readVisual.ImageZoom(scale);
                    }
                }
            }
        }
        /// <summary>
        /// LayoutChanged
        /// </summary>
        /// <param name="OldViewPort">Before change</param>
        /// <param name="NewViewPort">After change</param>
        public virtual void LayoutChanged(double scale, Size OldViewPort, Size NewViewPort)
        {
            foreach (var visual in Visuals)
            {
                Vector oldViewPortPos = Parent.ToViewPortPosition(visual.TranslationPoint, OldViewPort);
                Vector scaledPos = oldViewPortPos * scale;
                Vector newCanvasPos = Parent.ToCanvasPosition(scaledPos, NewViewPort);
                visual.TranslationPoint = newCanvasPos;
                // This overload sets Canvas.Left and Top without the attachment, (0,0) and Polygon
                // checks of the single-argument UpdatePosition.
                UpdatePosition(visual, NewViewPort);
            }

        }

        /// <summary>
        /// Same rescaling against the current viewport, then a shift by delta in canvas units; e.g.
        /// scale 1 and delta (5,0) moves every stored point 5 to the right.
        /// </summary>
        public virtual void LayoutChanged(double scale, Vector delta)
        {
            foreach (var visual in Visuals)
            {
                visual.TranslationPoint = Parent.ToCanvasPosition(scale*Parent.ToViewPortPosition(visual.TranslationPoint)) + delta;
                UpdatePosition(visual);
            }
        }
        /// <summary>
        /// Rotate
        /// </summary>
        public virtual void RotateBy(bool isRotation)
        {
        }
        /// <summary>
        /// Delete 
        /// </summary>
        public virtual void RemoveBy()
        {
            // Removal is skipped when the only visual is an Image; an empty Visuals list makes
            // First throw InvalidOperationException.
            if (!(Visuals.First().VisualElement is System.Windows.Controls.Image) || Visuals.Count>1)
            {
                // The canvas is taken from the first visual and used for all of them; if that
                // visual has no canvas, no element is removed from one, yet the list is still
                // cleared.
                Canvas parent = (Visuals.First().VisualElement as FrameworkElement).Parent as Canvas;

                if (parent != null)
                {
                    foreach (var visual in Visuals)
                    {
                        parent.Children.Remove(visual.VisualElement as UIElement);
                    }
                }
                Visuals.Clear();
                Parent.SceneObjList.Remove(this);                    
            }
        }
        /// <summary>
        /// It behaves like deleting everything
        /// </summary>
        public virtual void ResetBy()
        {
            RemoveBy();
        }
        public virtual void HideROI(bool IsHideROI)
        {
            // EllipseCorner visuals are excluded, since HideOrShowEllipseCorner manages them;
            // Hidden keeps each element's layout slot, unlike Collapsed.
            foreach (var visual in Visuals.Where(ele => !(ele.VisualElement is EllipseCorner)))
            {
                if (IsHideROI)
                {
                    (visual.VisualElement as FrameworkElement).Visibility = Visibility.Hidden;

                }
                else
                    (visual.VisualElement as FrameworkElement).Visibility = Visibility.Visible;
            }
        }


        /// <summary>
        /// Scaling is done in viewport coordinates, so a point whose viewport position is zero
        /// stays fixed while the scene zooms around it.
        /// </summary>
        public Vector GetAbsPosition(VisualEntity ve)
        {
            Vector scenePos = ve.TranslationPoint + Parent.Translation;
            Vector viewPortPos = Parent.ToViewPortPosition(scenePos);
            Vector scaledPos = viewPortPos * Parent.Scale;
            return  Parent.ToCanvasPosition(scaledPos);
        }

        /// <summary>
        /// Same chain, but both viewport conversions use the given size instead of the current one.
        /// </summary>
        public Vector GetAbsPosition(VisualEntity ve, Size newViewPort)
        {
            Vector scenePos = ve.TranslationPoint + Parent.Translation;
            Vector viewPortPos = Parent.ToViewPortPosition(scenePos, newViewPort);
            Vector scaledPos = viewPortPos * Parent.Scale;
            return Parent.ToCanvasPosition(scaledPos, newViewPort);
        }

        public Vector GetAbsPosition(Vector ve)
        {
            Vector scenePos = ve + Parent.Translation;
            Vector viewPortPos = Parent.ToViewPortPosition(scenePos);
            Vector scaledPos = viewPortPos * Parent.Scale;
            return Parent.ToCanvasPosition(scaledPos);
        }

        /// <summary>
        /// Passes Parent.IsRotation and Parent.RotateAngle to the rotation, with no translation or
        /// scaling applied.
        /// </summary>
        protected Vector GetRotatePosition(Vector ve)
        {
            Vector posVector = Parent.ToViewPortPosition(ve);
            Vector rotatePos = Parent.ToRotatePosition(posVector, Parent.IsRotation, Parent.RotateAngle);
            return Parent.ToCanvasPosition(rotatePos);
        }

        /// <summary>
        /// Uses the negated ImageRotationAngle instead of RotateAngle, e.g. an image angle of 90
        /// rotates the point by -90.
        /// </summary>
        protected Vector GetActualPosition(Vector ve)
        {
            int inverseAngle = -Parent.ImageRotationAngle;

            Vector posVector = Parent.ToViewPortPosition(ve);
            Vector rotatePos = Parent.ToRotatePosition(posVector, Parent.IsRotation, inverseAngle);
            return Parent.ToCanvasPosition(rotatePos);
        }

        /// <summary>
        /// Applies no checks: detached elements, a (0,0) result and polygons are all positioned.
        /// </summary>
        protected void UpdatePosition(VisualEntity ve, Size newViewPort)
        {
            Vector newPos = GetAbsPosition(ve, newViewPort);
            Canvas.SetLeft(ve.VisualElement as UIElement, newPos.X);
            Canvas.SetTop(ve.VisualElement as UIElement, newPos.Y);
        }
        /// <summary>
        /// Every visual must be a FrameworkElement; the as-cast result is dereferenced without a
        /// null check.
        /// </summary>
        protected void UpdatePosition(VisualEntity ve)
        {
            // Detached elements are skipped. A computed position of exactly (0,0) is also skipped.
            // Polygons are never moved here.
            if ((ve.VisualElement as FrameworkElement).Parent!=null)
            {
                var newPos = GetAbsPosition(ve);
                if (newPos.X == 0 && newPos.Y == 0)
                {
                    return;
                }
                if (!(ve.VisualElement is System.Windows.Shapes.Polygon))
                {
                    Canvas.SetLeft(ve.VisualElement as UIElement, newPos.X);
                    Canvas.SetTop(ve.VisualElement as UIElement, newPos.Y);
                }
            }
        }

        /// <summary>
        /// True hides and false shows every EllipseCorner visual.
        /// </summary>
        protected void HideOrShowEllipseCorner(bool value)
        {
            foreach (var visual in Visuals.Where(vis => vis.VisualElement is EllipseCorner).ToList())
            {
                if (value)
                {
                    (visual.VisualElement as EllipseCorner).Visibility = Visibility.Hidden;
                }
                else
                {
                    (visual.VisualElement as EllipseCorner).Visibility = Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// Corners are hidden only when value is true and length is at least 5; e.g. value true
        /// with length 3 shows them.
        /// </summary>
        protected void HideOrShowEllipseCorner(bool value,double length)
        {
            foreach (var visual in Visuals.Where(vis => vis.VisualElement is EllipseCorner).ToList())
            {
                if (value && length>=5)
                {
                    (visual.VisualElement as EllipseCorner).Visibility = Visibility.Hidden;
                }
                else
                {
                    (visual.VisualElement as EllipseCorner).Visibility = Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// Removes the elements from the given canvas but keeps Visuals and scene membership,
        /// unlike RemoveBy, so AttachTo can add them again.
        /// </summary>
        public virtual void DetachFrom(Canvas parent)
        {
            foreach (var visual in Visuals)
            {
                parent.Children.Remove(visual.VisualElement as UIElement);
            }
        }

        #region graphic property
        public SolidColorBrush SelectedGraphicColor { 
            get
            {
                return this.selectedGraphicColor;
            }
            set
            {
                this.selectedGraphicColor = value;
            }
        }

        public SolidColorBrush RelateGraphicColor
        {
            get
            {
                return this.relateGraphicColor;
            }
            set
            {
                this.relateGraphicColor = value;
            }
        }

        public int SelectedGraphicWidth
        {
            get
            {
                return this.selectedGraphicWidth;
            }
            set
            {
                this.selectedGraphicWidth = value; 
            }
        }
        protected SceneObj()
        {
            this.InitialGraphicProperty();
        }
        /// <summary>
        /// Public, so it can also restore the defaults after they were changed.
        /// </summary>
        public void InitialGraphicProperty()
        {
            this.SelectedGraphicColor = Brushes.White;
            this.RelateGraphicColor = Brushes.Yellow;
            this.SelectedGraphicWidth = 3;
        }
        /// <summary>
        /// With a MyDicomRead present the getter reads the image's left offsets and ignores any
        /// value set; the stored field is returned only otherwise.
        /// </summary>
        public Vector LeftTopPoint
        {
            get
            {
                var imageEntity = Visuals.FirstOrDefault(s => s.VisualElement is MyDicomRead);
                if (imageEntity != null)
                {
                    var p = (imageEntity.VisualElement as MyDicomRead).GetImageLeftLength();
                    return new Vector(p.X, p.Y);
                }
                return leftTopPoint;
            }
            set
            {
                leftTopPoint = value; 
            }
        }

        /// <summary>
        /// Needs a MyDicomRead visual, like GetScale, or the lookup throws.
        /// </summary>
        public double ImageWidth
        {
            get
            {
                return (Visuals.FirstOrDefault(s => s.VisualElement is MyDicomRead).VisualElement as MyDicomRead).GetImageRealSize().Width;
            }
        }

        public double ImageHeight
        {
            get
            {
                return (Visuals.FirstOrDefault(s => s.VisualElement is MyDicomRead).VisualElement as MyDicomRead).GetImageRealSize().Height;
            }
        }
        #endregion

        /// <summary>
        /// Returns the corner at ve when the image is square or angle is a multiple of 180;
        /// otherwise positive angles pick ve + (0, imageHeight) and negative ones ve + (imageWidth,
        /// 0), each passed through GetRotatePosition.
        /// </summary>
        public Vector GetRotationImageVertex(Vector ve, double imageWidth, double imageHeight, int angle)
        {
            if (imageWidth == imageHeight) return ve;

            List<Vector> vertices = new List<Vector>();
            vertices.Add(ve);//左上
            vertices.Add(ve + new Vector(imageWidth, 0));//右上
            vertices.Add(ve + new Vector(imageWidth, imageHeight));//右下
            vertices.Add(ve + new Vector(0, imageHeight));//左下
            Vector result = new Vector(0, 0);
            if (angle % 180 == 0)
            {
                result = vertices[0];
            }
            else
            {
                // The angle argument only chooses the vertex, while GetRotatePosition rotates by
                // Parent.RotateAngle; e.g. angle 270 is positive, so it takes the same vertex as
                // 90.
                if (angle > 0)
                {
                    result = GetRotatePosition(vertices[3]);
                }
                else
                    result = GetRotatePosition(vertices[1]);
            }
            return result;
        }

        /// <summary>
        /// Rotates a row-major width by height buffer; the result has the same length, and for 90
        /// and 270 it is stored as width rows of height values.
        /// </summary>
        public short[] GetRotateImage(int width, int height, int angleRotation, short[] original)
        {
            short[] image = new short[width * height];//旋转后的 
            int index = 0;//坐标偏移量
            switch (angleRotation)
            {
                // Angle 0 returns the input array itself, not a copy; angles other than 0, 90, 180
                // and 270 return the new buffer with every element zero.
                case 0:
                    return original;
                case 90:
                    // Clockwise: a source with rows [a b c] and [d e f] (width 3, height 2)
                    // becomes rows [d a], [e b], [f c].
                    for (var i = 0; i < width; i++)
                    {
                        for (var j = 0; j < height; j++)
                        {
                            index = i + (height - 1 - j) * width;
                            image[j + i * height] = original[index];//新图。旋转的核心所在  
                        }
                    }
                    break;
                case 180:
                    // Both axes are reversed, so output pixel at row i, column j comes from source
                    // row height-1-i, column width-1-j.
                    for (var i = 0; i < height; i++)
                    {
                        for (var j = 0; j < width; j++)
                        {
                            index = (width - 1 - j) + (height - 1 - i) * width;
                            image[j + i * width] = original[index];//新图。旋转的核心所在  
                        }
                    }
                    break;
                case 270:
                    // Counter-clockwise: the same 3 by 2 source gives rows [c f], [b e], [a d].
                    for (var i = 0; i < width; i++)
                    {
                        for (var j = 0; j < height; j++)
                        {
                            index = (width - 1 - i) + j * width;
                            image[j + i * height] = original[index];//新图。旋转的核心所在 
                        }
                    }
                    break;
            }
            return image;
        }

        /// <summary>
        /// Same index mapping as the short overload, for unsigned pixel data; for rotated cases
        /// original must hold at least width times height values or indexing throws.
        /// </summary>
        public ushort[] GetRotateImage(int width, int height, int angleRotation, ushort[] original)
        {
            ushort[] image = new ushort[width * height];//旋转后的 
            int index = 0;//坐标偏移量
            switch (angleRotation)
            {
                case 0:
                    return original;
                case 90:
                    for (var i = 0; i < width; i++)
                    {
                        for (var j = 0; j < height; j++)
                        {
                            index = i + (height - 1 - j) * width;
                            image[j + i * height] = original[index];//新图。旋转的核心所在  
                        }
                    }
                    break;
                case 180:
                    for (var i = 0; i < height; i++)
                    {
                        for (var j = 0; j < width; j++)
                        {
                            index = (width - 1 - j) + (height - 1 - i) * width;
                            image[j + i * width] = original[index];//新图。旋转的核心所在  
                        }
                    }
                    break;
                case 270:
                    for (var i = 0; i < width; i++)
                    {
                        for (var j = 0; j < height; j++)
                        {
                            index = (width - 1 - i) + j * width;
                            image[j + i * height] = original[index];//新图。旋转的核心所在 
                        }
                    }
                    break;
            }
            return image;
        }

        /// <summary>
        /// Swaps the pair when ImageRotationAngle is not a multiple of 180: at 90 or -90, 512 by
        /// 256 becomes 256 by 512; at 180 nothing changes.
        /// </summary>
        public void ExchangeWidthAndHeight(ref ushort width, ref ushort height)
        {
            if (Parent.ImageRotationAngle % 180 == 0) return;
            var temp = width;
            width = height;
            height = temp;
        }

        public void ExchangeWidthAndHeight(ref double width, ref double height)
        {
            if (Parent.ImageRotationAngle % 180 == 0)
                return;
            var temp = width;
            width = height;
            height = temp;
        }

        /// <summary>
        /// Overwrites ve.TranslationPoint with the rotated position minus the element's ActualWidth
        /// on both axes (RotateAngle a multiple of 180) or on X only, then returns it; each call
        /// rotates the stored point again, and ActualWidth is 0 until WPF has laid the element out.
        /// </summary>
        public Vector GetRotateEllipseCorner(VisualEntity ve)
        {
            var size = (ve.VisualElement as FrameworkElement).ActualWidth;

            if (Parent.RotateAngle % 180 == 0)
            {
                ve.TranslationPoint = GetRotatePosition(ve.TranslationPoint) - new Vector(size, size);
            }
            else
                ve.TranslationPoint = GetRotatePosition(ve.TranslationPoint) - new Vector(size, 0);
            return ve.TranslationPoint;
        }

        /// <summary>
        /// Starts from the first entry of any type, then lets an EllipseCorner replace it when
        /// either coordinate is smaller; e.g. (10,2) replaces (5,5) because its Y is smaller, so
        /// the result depends on order. Empty input gives null.
        /// </summary>
        public VisualEntity GetLeftTopVisual(IList<VisualEntity> visualList)
        {
            if (visualList.Count == 0) return null;
            VisualEntity leftTop = visualList[0];
            foreach (var ve in visualList)
            {
                if (ve.VisualElement is EllipseCorner)
                {
                    if (ve != leftTop)
                        if (ve.TranslationPoint.X < leftTop.TranslationPoint.X || ve.TranslationPoint.Y < leftTop.TranslationPoint.Y)
                            leftTop = ve;
                }
            }

            return leftTop;
        }

        public bool IsValid { get; set; }
        public abstract double X { get; }
        public abstract double Y { get; }
        public abstract double Width { get; }
        public abstract double Height { get; }
        public abstract int LayerNumber { get; }

        /// <summary>
        /// Base version returns null; a copy exists only where a derived class overrides it.
        /// </summary>
        public virtual object Clone()
        {
            return null;
        }
        /// <summary>
        /// visualList
        /// </summary>
        private IList<VisualEntity> visuals = new List<VisualEntity>();
        public bool CanChangeCell = true;
        public bool IsMTextBlockMoved = false;
    }
}
