// Stand-in for ConsWinSubDicomDisplayUC.MyDicomRead, the control that shows one DICOM image: the dataset
// rendered through rescale and window (fo-dicom stand-in's DicomImage) to a WriteableBitmap, zoom, pan,
// rotation, mirror, invert and smooth/sharpen, corner and orientation texts, a side ruler, mouse drags for the
// current tool, the shapes of the drawing tools (line with its length in mm, rectangle, ellipse, angle with its
// degrees, text, polyline, freehand, point) on the ROI canvas, and the CPR line, MPR rectangle and direction
// drawing handed back through callbacks.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Dicom;
using Dicom.Imaging;

namespace ConsWinSubDicomDisplayUC
{
    /// <summary>The dataset a MyDicomRead shows.</summary>
    public class DicomElement
    {
        public DicomDataset DicomDataset { get; internal set; }
    }

    public class MyDicomRead : UserControl
    {
        private readonly IDcmCornerInfoHelper _cornerHelper;
        private readonly bool _is3D;
        private readonly DicomElement _element = new DicomElement();
        private DicomDataset _pixelSource;
        private DataFormats _format = DataFormats.Dicom;

        private readonly Canvas _layer = new Canvas();
        private readonly Grid _stage = new Grid();
        private readonly Image _image = new Image { Stretch = Stretch.Fill };
        private readonly Canvas _roiCanvas = new Canvas();
        private readonly ScaleTransform _fitTransform = new ScaleTransform();
        private readonly ScaleTransform _scale = new ScaleTransform();
        private readonly RotateTransform _rotate = new RotateTransform();
        private readonly TranslateTransform _translate = new TranslateTransform();
        private readonly TextBlock[] _corners = new TextBlock[4];
        private readonly TextBlock[] _positions = new TextBlock[4];
        private readonly TextBlock _wwwlText, _zoomText;
        private readonly Path _ruler = new Path { Stroke = Brushes.Yellow, StrokeThickness = 1, Margin = new Thickness(0, 0, 4, 0) };

        private int _pixelWidth, _pixelHeight;
        private double _fit = 1, _zoom = 1, _angle, _mirrorX = 1, _mirrorY = 1;
        private double _ww, _wl, _defaultWW, _defaultWL;
        private bool _invert, _showCorner = true, _showRuler, _positionVisible, _stopped, _mprEnabled = true;
        private int _filter;
        private Visibility _wwwlVisibility = Visibility.Visible;

        private MouseEventState _mouseState = MouseEventState.Default;
        private Touch _touch;
        private Line _drawingLine;
        private int _editRectangle;
        private bool _resizing;
        private readonly Dictionary<int, Rect> _rectangles = new Dictionary<int, Rect>();
        private Point? _directionEnd;
        private readonly Dictionary<string, Polyline> _shapes = new Dictionary<string, Polyline>();
        private Shape _shape;
        private TextBlock _shapeLabel;
        private Point _shapeStart;

        private CompleteEvent _complete;
        private Action<OperateState, MouseEventArgs> _cursorChanged;
        private Action<IEnumerable<Point>> _cprPoints, _bezierPoints, _directionPoints;
        private Action<RectanglePosition> _rectanglePosition;

        public MyDicomRead(string filePath, IDcmCornerInfoHelper cornerInfoHelper)
            : this(DicomFile.Open(filePath).Dataset, cornerInfoHelper, false) { }

        public MyDicomRead(DicomDataset dataset, IDcmCornerInfoHelper cornerInfoHelper, bool is3D)
        {
            _cornerHelper = cornerInfoHelper;
            _is3D = is3D;
            _element.DicomDataset = _pixelSource = dataset;

            _stage.Children.Add(_image);
            _stage.Children.Add(_roiCanvas);
            _stage.RenderTransform = new TransformGroup { Children = { _fitTransform, _scale, _rotate, _translate } };
            Canvas.SetLeft(_stage, 0);
            Canvas.SetTop(_stage, 0);
            _layer.Children.Add(_stage);
            var root = new Grid { Background = Brushes.Black, ClipToBounds = true };
            root.Children.Add(_layer);
            for (int i = 0; i < 4; i++)
            {
                _corners[i] = Text(i % 2 == 0 ? HorizontalAlignment.Left : HorizontalAlignment.Right, i < 2 ? VerticalAlignment.Top : VerticalAlignment.Bottom);
                _positions[i] = Text(i == 0 ? HorizontalAlignment.Left : i == 1 ? HorizontalAlignment.Right : HorizontalAlignment.Center,
                                     i == 2 ? VerticalAlignment.Top : i == 3 ? VerticalAlignment.Bottom : VerticalAlignment.Center);
                if (i != 3) root.Children.Add(_corners[i]);
                root.Children.Add(_positions[i]);
            }
            _wwwlText = Text(HorizontalAlignment.Right, VerticalAlignment.Bottom);
            _zoomText = Text(HorizontalAlignment.Right, VerticalAlignment.Bottom);
            var bottomRight = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom, Children = { _wwwlText, _zoomText, _corners[3] } };
            root.Children.Add(bottomRight);
            _ruler.HorizontalAlignment = HorizontalAlignment.Right;
            _ruler.VerticalAlignment = VerticalAlignment.Center;
            root.Children.Add(_ruler);
            Content = root;

            if (dataset.Contains(DicomTag.PixelData))
            {
                var window = GrayscaleRenderOptions.FromDataset(dataset);
                _ww = _defaultWW = window.WindowWidth;
                _wl = _defaultWL = window.WindowCenter;
            }
            Render();
        }

        private static TextBlock Text(HorizontalAlignment h, VerticalAlignment v)
        {
            return new TextBlock { Foreground = Brushes.White, Margin = new Thickness(4), HorizontalAlignment = h, VerticalAlignment = v, IsHitTestVisible = false };
        }

        #region image, window and rendering
        public DicomElement GetDicomElement() { return _element; }
        public DicomDataset GetCurrentDcm() { return _element.DicomDataset; }
        public ImageSource GetDicomImage() { return _image.Source; }

        public double GetWW() { return _ww; }
        public double GetWL() { return _wl; }

        /// <summary>Sets the window and makes it the one EventReset returns to.</summary>
        public void AdjustWWandWL(double ww, double wl)
        {
            _defaultWW = ww;
            _defaultWL = wl;
            ApplyWWandWL(ww, wl);
        }

        public void ApplyWWandWL(double ww, double wl)
        {
            _ww = Math.Max(1, ww);
            _wl = wl;
            Render();
        }

        /// <summary>Shows the image with this window; a width below 1 takes the dataset's own window.</summary>
        public void DisplayTransform_AutoWWWL(double ww, double wl)
        {
            if (ww >= 1) ApplyWWandWL(ww, wl);
            else ApplyWWandWL(_defaultWW, _defaultWL);
        }

        /// <summary>Shows this image (e.g. an MPR/CPR plane) with its window; later windowing renders it again.</summary>
        public void UpdateFoImage(DicomImage image)
        {
            _pixelSource = image.Dataset;
            _format = DataFormats.Dicom;
            _ww = Math.Max(1, image.WindowWidth);
            _wl = image.WindowCenter;
            Show(image.RenderImage(0));
        }

        /// <summary>Shows a ready bitmap (e.g. a 3D rendering); windowing leaves it as it is.</summary>
        public void UpdateImageSource(BitmapSource imageSource)
        {
            _format = DataFormats.Bitmap;
            _image.Source = imageSource;
            SetPixelSize(imageSource.PixelWidth, imageSource.PixelHeight);
        }

        private void Render()
        {
            if (_format == DataFormats.Dicom && _pixelSource.Contains(DicomTag.PixelData))
                Show(new DicomImage(_pixelSource) { WindowWidth = _ww, WindowCenter = _wl }.RenderImage(0));
            else
                UpdateInfo();
        }

        private void Show(IImage rendered)
        {
            int w = rendered.Width, h = rendered.Height;
            int[] pixels = rendered.Pixels.Data;
            for (int pass = 0; pass < Math.Abs(_filter); pass++) pixels = Filter(pixels, w, h, _filter > 0);
            if (_invert) for (int i = 0; i < pixels.Length; i++) pixels[i] ^= 0x00FFFFFF;
            var bitmap = new WriteableBitmap(w, h, 96, 96, PixelFormats.Bgra32, null);
            bitmap.WritePixels(new Int32Rect(0, 0, w, h), pixels, w * 4, 0);
            _image.Source = bitmap;
            SetPixelSize(w, h);
        }

        /// <summary>One 3×3 pass on each colour channel: box mean to smooth, centre minus neighbours to sharpen.</summary>
        private static int[] Filter(int[] src, int w, int h, bool smooth)
        {
            int[] dst = (int[])src.Clone();
            for (int y = 1; y < h - 1; y++)
                for (int x = 1; x < w - 1; x++)
                {
                    int i = y * w + x, argb = unchecked((int)0xFF000000);
                    for (int shift = 0; shift < 24; shift += 8)
                    {
                        int C(int k) => (src[k] >> shift) & 0xFF;
                        int v = smooth
                            ? (C(i - w - 1) + C(i - w) + C(i - w + 1) + C(i - 1) + C(i) + C(i + 1) + C(i + w - 1) + C(i + w) + C(i + w + 1)) / 9
                            : 5 * C(i) - C(i - 1) - C(i + 1) - C(i - w) - C(i + w);
                        argb |= Math.Clamp(v, 0, 255) << shift;
                    }
                    dst[i] = argb;
                }
            return dst;
        }
        #endregion

        #region size, position and transforms
        /// <summary>Image size in pixels.</summary>
        public Size GetImageSize() { return new Size(_pixelWidth, _pixelHeight); }

        /// <summary>Shown size of the (unrotated) image: fitted to the control, times the zoom.</summary>
        public Size GetImageRealSize() { return new Size(_pixelWidth * _fit * _zoom, _pixelHeight * _fit * _zoom); }

        /// <summary>Top-left corner of the shown image's bounds, in control coordinates.</summary>
        public Point GetImageLeftLength()
        {
            Rect bounds = _stage.RenderTransform.TransformBounds(new Rect(0, 0, _pixelWidth, _pixelHeight));
            return new Point(bounds.X + Canvas.GetLeft(_stage), bounds.Y + Canvas.GetTop(_stage));
        }

        public double GetSTF_ScaleX() { return _scale.ScaleX; }
        public double GetSTF_ScaleY() { return _scale.ScaleY; }
        public ScaleTransform GetScaleTransform() { return _scale; }
        public TranslateTransform GetTranslateTransform() { return _translate; }
        /// <summary>Canvas over the image, in image pixels, that moves with it.</summary>
        public Canvas GetROICanvas() { return _roiCanvas; }

        /// <summary>Sizes the control; the image is fitted inside it and centred. An unset size (NaN) is ignored.</summary>
        public void SetWidthAndHeight(double width, double height)
        {
            if (!(width > 0) || !(height > 0)) return;
            Width = width;
            Height = height;
            Layout();
        }

        private void SetPixelSize(int w, int h)
        {
            _pixelWidth = w;
            _pixelHeight = h;
            _stage.Width = w;
            _stage.Height = h;
            Layout();
        }

        private void Layout()
        {
            if (_pixelWidth > 0 && Width > 0 && Height > 0)
            {
                _fit = Math.Min(Width / _pixelWidth, Height / _pixelHeight);
                Canvas.SetLeft(_stage, (Width - _pixelWidth * _fit) / 2);
                Canvas.SetTop(_stage, (Height - _pixelHeight * _fit) / 2);
            }
            UpdateTransform();
        }

        private void UpdateTransform()
        {
            double cx = _pixelWidth * _fit / 2, cy = _pixelHeight * _fit / 2;
            _fitTransform.ScaleX = _fitTransform.ScaleY = _fit;
            _scale.CenterX = _rotate.CenterX = cx;
            _scale.CenterY = _rotate.CenterY = cy;
            _scale.ScaleX = _zoom * _mirrorX;
            _scale.ScaleY = _zoom * _mirrorY;
            _rotate.Angle = _angle;
            UpdateInfo();
        }

        public void ImageMove(Vector delta)
        {
            _translate.X += delta.X;
            _translate.Y += delta.Y;
            UpdateInfo();
        }

        /// <summary>Pan as a fraction of the fitted image's width and height.</summary>
        public void SetImageMovePercent(double movePercentX, double movePercentY)
        {
            _translate.X = movePercentX * _pixelWidth * _fit;
            _translate.Y = movePercentY * _pixelHeight * _fit;
            UpdateInfo();
        }

        /// <summary>Sets the zoom factor (1 = fitted).</summary>
        public void ImageZoom(double zoom)
        {
            if (zoom <= 0) return;
            _zoom = zoom;
            UpdateTransform();
        }

        /// <summary>Zooms by a drag: up enlarges, down shrinks, 1% a pixel, kept within 0.5 to 15.</summary>
        public void ImageZoom(Vector delta)
        {
            ImageZoom(Math.Clamp(_zoom * Math.Pow(1.01, -delta.Y), 0.5, 15));
        }

        /// <summary>Zoom (absolute, kept when not above 0), pan as fractions, window (kept when below 1), and a turn of angle degrees.</summary>
        public void TransformImage(double zoom, double moveX, double moveY, double ww, double wl, double angle)
        {
            if (zoom > 0) _zoom = zoom;
            _angle += angle;
            SetImageMovePercent(moveX, moveY);
            UpdateTransform();
            if (ww >= 1) ApplyWWandWL(ww, wl);
        }
        #endregion

        #region corner texts, orientation labels and ruler
        public bool PositionInfoVisibility
        {
            get { return _positionVisible; }
            set { _positionVisible = value; UpdateInfo(); }
        }

        public void SetPositionInfo(string left, string right, string top, string bottom)
        {
            _positions[0].Text = left;
            _positions[1].Text = right;
            _positions[2].Text = top;
            _positions[3].Text = bottom;
            UpdateInfo();
        }

        public void SetTextBlockWWWLVisibility(Visibility visibility)
        {
            _wwwlVisibility = visibility;
            UpdateInfo();
        }

        public void HideAllInfos()
        {
            _showCorner = _showRuler = _positionVisible = false;
            UpdateInfo();
        }

        private void UpdateInfo()
        {
            IList<string> texts = _cornerHelper?.GetCornerInfo(_element.DicomDataset);
            for (int i = 0; i < 4; i++)
            {
                _corners[i].Text = texts != null && i < texts.Count ? texts[i] : string.Empty;
                // A 3D viewer cell shows a plane or rendering of the volume, not the instance of the series/instance line.
                _corners[i].Visibility = _showCorner && !(_is3D && i == 2) ? Visibility.Visible : Visibility.Collapsed;
                _positions[i].Visibility = _positionVisible ? Visibility.Visible : Visibility.Collapsed;
            }
            _wwwlText.Text = _cornerHelper?.GetWWWLInfo(_ww, _wl);
            _zoomText.Text = _cornerHelper?.GetZoomInfo(_zoom);
            _wwwlText.Visibility = _showCorner && _format == DataFormats.Dicom ? _wwwlVisibility : Visibility.Collapsed;
            _zoomText.Visibility = _showCorner ? Visibility.Visible : Visibility.Collapsed;

            // One tick a centimetre (a pixel a millimetre without PixelSpacing), up to 10 cm, longer every 5.
            _ruler.Visibility = _showRuler ? Visibility.Visible : Visibility.Collapsed;
            double cm = 10 / Spacing(0) * _fit * _zoom;
            int ticks = (int)Math.Min(10, (Height > 0 ? Height - 20 : 0) / cm);
            var geometry = new GeometryGroup();
            geometry.Children.Add(new LineGeometry(new Point(10, 0), new Point(10, Math.Max(0, ticks) * cm)));
            for (int i = 0; i <= ticks; i++) geometry.Children.Add(new LineGeometry(new Point(i % 5 == 0 ? 0 : 5, i * cm), new Point(10, i * cm)));
            _ruler.Data = geometry;
        }
        #endregion

        #region click events and mouse tools
        public void UpdateClickEventState(ClickEventState state)
        {
            if (state.HasFlag(ClickEventState.ShowDICOMState)) _showCorner = true;
            if (state.HasFlag(ClickEventState.ShowFunctionState)) _showRuler = true;
            if (state.HasFlag(ClickEventState.ShowOrHideTabelScaleInfo)) _showCorner = !_showCorner;
            if (state.HasFlag(ClickEventState.ShowOrHideLineScaleInfo)) _showRuler = !_showRuler;
            if (state.HasFlag(ClickEventState.ELB_Rotate_Left_90)) _angle -= 90;
            if (state.HasFlag(ClickEventState.ELB_Rotate_Right_90)) _angle += 90;
            if (state.HasFlag(ClickEventState.ELB_Rotate_Right_180)) _angle += 180;
            if (state.HasFlag(ClickEventState.ELB_Mirror_Vertical)) _mirrorX = -_mirrorX;
            if (state.HasFlag(ClickEventState.ELB_Mirror_Horizontal)) _mirrorY = -_mirrorY;
            if (state.HasFlag(ClickEventState.ELB_SingleClicked)) _invert = !_invert;
            if (state.HasFlag(ClickEventState.ELB_RemoveAll)) ClearToolDrawings();
            if (state.HasFlag(ClickEventState.EventHideROI))
                _roiCanvas.Visibility = _roiCanvas.Visibility == Visibility.Visible ? Visibility.Hidden : Visibility.Visible;
            if (state.HasFlag(ClickEventState.EventSmoothSharperOneForIt)) _filter = Math.Min(3, _filter + 1);
            if (state.HasFlag(ClickEventState.EventSmoothSharperTwoForIt)) _filter = Math.Max(-3, _filter - 1);
            if (state.HasFlag(ClickEventState.EventReset))
            {
                _zoom = _mirrorX = _mirrorY = 1;
                _angle = _translate.X = _translate.Y = 0;
                _invert = false;
                _filter = 0;
                _ww = _defaultWW;
                _wl = _defaultWL;
            }
            _angle %= 360;
            UpdateTransform();
            Render();
        }

        /// <summary>The tool for drags on the control (Move pans, Zoom zooms, WWWL windows, the drawing tools draw);
        /// also hands the mouse back to it. It ends the shape being drawn, which stays drawn.</summary>
        public void UpdateMouseEventState(MouseEventState mouseState)
        {
            _mouseState = mouseState;
            _stopped = false;
            EndShape();
        }

        /// <summary>Ends a drag and leaves drags to the caller until a tool or the mouse is handed back.</summary>
        public void StopImageOperation()
        {
            _touch = null;
            ReleaseMouseCapture();
            _stopped = true;
        }

        /// <summary>Ends CPR line drawing, and the polyline, freehand or angle being drawn.</summary>
        public void StopExamImageOperate()
        {
            _drawingLine = null;
            EndShape();
        }

        /// <summary>Hands drags back to the control (the arguments are not read).</summary>
        public void TransferImageWithMouse(object sender, MouseEventArgs e)
        {
            _stopped = false;
        }

        public void AddCompleteEvent(CompleteEvent @event) { _complete += @event; }
        public void SubtractCompleteEvent(CompleteEvent @event) { _complete -= @event; }
        public void AddCursorChangedEvent(Action<OperateState, MouseEventArgs> e) { _cursorChanged += e; }

        /// <summary>A left press adds a point to the line being drawn; else a drawing tool draws (DrawPress), or a drag
        /// does the tool's operation, or, with none, moves an MPR rectangle (resizes it from its bottom-right corner)
        /// or draws the direction (DefaultPVR).</summary>
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            Point inImage = e.GetPosition(_roiCanvas), inControl = e.GetPosition(this);
            if (_mprEnabled && _drawingLine != null)
            {
                _drawingLine.Points.Add(inImage);
                ShowLine(_drawingLine);
                if (_drawingLine.IsBezier) _bezierPoints?.Invoke(Curve(_drawingLine.Points));
                else _cprPoints?.Invoke(_drawingLine.Points.ToList());
                return;
            }
            if (!_stopped && DrawPress(inImage)) return;
            OperateState operation = _stopped ? OperateState.None
                : _mouseState == MouseEventState.Move ? OperateState.Pan
                : _mouseState == MouseEventState.Zoom ? OperateState.Zoom
                : _mouseState == MouseEventState.WWWL ? OperateState.WindowLevel : OperateState.None;
            _editRectangle = operation == OperateState.None && _mprEnabled ? HitRectangle(inImage) : 0;
            bool direction = _mprEnabled && _mouseState == MouseEventState.DefaultPVR && _directionPoints != null;
            if (operation == OperateState.None && _editRectangle == 0 && !direction) return;
            _touch = new Touch { Start = operation == OperateState.None ? inImage : inControl, Last = inControl, Operation = operation };
            CaptureMouse();
            if (operation != OperateState.None) _cursorChanged?.Invoke(operation, e);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (_shape != null && IsMouseCaptured && e.LeftButton == MouseButtonState.Pressed)
            {
                DrawTo(e.GetPosition(_roiCanvas));
                return;
            }
            if (_touch == null || e.LeftButton != MouseButtonState.Pressed) return;
            Point inControl = e.GetPosition(this);
            Vector delta = inControl - _touch.Last;
            _touch.Last = inControl;
            switch (_touch.Operation)
            {
                case OperateState.Pan: ImageMove(delta); break;
                case OperateState.Zoom: ImageZoom(delta); break;
                case OperateState.WindowLevel: ApplyWWandWL(_ww + delta.X / 0.5, _wl - delta.Y / 0.5); break;
                default:
                    Point p = e.GetPosition(_roiCanvas);
                    if (_editRectangle > 0)
                    {
                        // Start follows the mouse while a rectangle is edited.
                        Rect r = _rectangles[_editRectangle];
                        Vector d = p - _touch.Start;
                        _touch.Start = p;
                        _rectangles[_editRectangle] = _resizing
                            ? new Rect(r.TopLeft, new Point(Math.Max(r.Left + 1, r.Right + d.X), Math.Max(r.Top + 1, r.Bottom + d.Y)))
                            : Rect.Offset(r, d);
                        ShowRectangle(_editRectangle);
                    }
                    else
                        UpdataLineDirection(_touch.Start, p);
                    break;
            }
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            if (_shape != null && IsMouseCaptured)
            {
                ReleaseMouseCapture();
                DrawRelease(e.GetPosition(_roiCanvas));
                return;
            }
            Touch touch = _touch;
            if (touch == null) return;
            _touch = null;
            ReleaseMouseCapture();
            Point end = e.GetPosition(_roiCanvas);
            if (touch.Operation != OperateState.None)
                _complete?.Invoke(this, touch.Operation);
            else if (_editRectangle > 0)
                SetRectangle(_editRectangle, _rectangles[_editRectangle]);
            else if (end != touch.Start)
            {
                UpdataLineDirection(touch.Start, end);
                _directionPoints?.Invoke(new[] { touch.Start, end });
            }
            _editRectangle = 0;
        }

        /// <summary>A right click ends line drawing (CPR line, polyline, freehand, angle).</summary>
        protected override void OnMouseRightButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseRightButtonUp(e);
            StopExamImageOperate();
        }
        #endregion

        #region drawing tools (shapes on the ROI canvas, in image pixels)
        /// <summary>A left press with a drawing tool: text opens a box at p to type in; a line, rectangle, ellipse or
        /// point starts at p; an angle, polyline or freehand starts at p or, open, adds p (an angle is press at one
        /// end, drag to the vertex, release, then press and drag to the other end). False for the other tools.</summary>
        private bool DrawPress(Point p)
        {
            switch (_mouseState)
            {
                case MouseEventState.DrawText:
                    AddTextBox(p);
                    return true;
                case MouseEventState.DrawRect:
                    StartShape(new Rectangle(), p);
                    break;
                case MouseEventState.DrawCircle:
                case MouseEventState.DrawPoint:
                    StartShape(new Ellipse(), p);
                    break;
                case MouseEventState.AngleMeasure:
                case MouseEventState.DrawAngle:
                case MouseEventState.DrawPolygon:
                case MouseEventState.AreaMeasure:
                    if (_shape == null) StartShape(new Polyline { Points = { p } }, p);
                    ((Polyline)_shape).Points.Add(p);
                    break;
                default:
                    return false;
            }
            CaptureMouse();
            DrawTo(p);
            return true;
        }

        private void StartShape(Shape shape, Point p)
        {
            shape.Stroke = Brushes.Cyan;
            shape.StrokeThickness = Math.Max(1, _pixelWidth / 256.0);
            shape.IsHitTestVisible = false;
            if (_mouseState == MouseEventState.DrawPoint) shape.Fill = Brushes.Cyan;
            _shape = shape;
            _shapeStart = p;
            _shapeLabel = null;
            _roiCanvas.Children.Add(shape);
        }

        /// <summary>The drag at p: the last point of a line, angle or polyline moves to p, freehand adds p, a rectangle
        /// or ellipse spans the press to p, a point mark is centred on p. A line shows its length, an angle with its
        /// three points its degrees at the vertex.</summary>
        private void DrawTo(Point p)
        {
            if (_shape is Polyline line)
            {
                if (_mouseState == MouseEventState.AreaMeasure) line.Points.Add(p);
                else line.Points[line.Points.Count - 1] = p;
                if (_mouseState == MouseEventState.AngleMeasure)
                    ShowMeasure(p, string.Format("{0:0.0} mm", Mm(p - line.Points[0]).Length));
                if (_mouseState == MouseEventState.DrawAngle && line.Points.Count == 3)
                    ShowMeasure(line.Points[1], string.Format("{0:0.0}°", Math.Abs(Vector.AngleBetween(Mm(line.Points[0] - line.Points[1]), Mm(p - line.Points[1])))));
                return;
            }
            Vector mark = new Vector(2 * _shape.StrokeThickness, 2 * _shape.StrokeThickness);
            Rect bounds = _mouseState == MouseEventState.DrawPoint ? new Rect(p - mark, p + mark) : new Rect(_shapeStart, p);
            Canvas.SetLeft(_shape, bounds.X);
            Canvas.SetTop(_shape, bounds.Y);
            _shape.Width = bounds.Width;
            _shape.Height = bounds.Height;
        }

        /// <summary>The release at p ends the shape, except a polyline or freehand (ended by a right click) and an
        /// angle with two points so far.</summary>
        private void DrawRelease(Point p)
        {
            DrawTo(p);
            bool open = _mouseState == MouseEventState.DrawPolygon || _mouseState == MouseEventState.AreaMeasure
                || _mouseState == MouseEventState.DrawAngle && ((Polyline)_shape).Points.Count < 3;
            if (!open) EndShape();
        }

        private void EndShape()
        {
            _shape = null;
            _shapeLabel = null;
        }

        /// <summary>Removes what the drawing tools drew; the CPR lines, MPR rectangles and direction line stay.</summary>
        private void ClearToolDrawings()
        {
            foreach (UIElement drawn in _roiCanvas.Children.Cast<UIElement>().Except(_shapes.Values).ToList())
                _roiCanvas.Children.Remove(drawn);
            EndShape();
        }

        /// <summary>An image-pixel vector in mm: x times the column spacing, y times the row spacing (PixelSpacing is
        /// row\column).</summary>
        private Vector Mm(Vector pixels)
        {
            return new Vector(pixels.X * Spacing(1), pixels.Y * Spacing(0));
        }

        /// <summary>The row (0) or column (1) spacing in mm; a pixel a millimetre without PixelSpacing.</summary>
        private double Spacing(int index)
        {
            return _element.DicomDataset.TryGetValue(DicomTag.PixelSpacing, index, out double s) && s > 0 ? s : 1;
        }

        private void ShowMeasure(Point at, string text)
        {
            if (_shapeLabel == null)
            {
                _shapeLabel = Label();
                _roiCanvas.Children.Add(_shapeLabel);
            }
            _shapeLabel.Text = text;
            Canvas.SetLeft(_shapeLabel, at.X);
            Canvas.SetTop(_shapeLabel, at.Y);
        }

        private TextBlock Label()
        {
            return new TextBlock { Foreground = Brushes.Cyan, FontSize = Math.Max(10, _pixelWidth / 32.0), IsHitTestVisible = false };
        }

        /// <summary>A box at p takes the keyboard; Enter, or focus going elsewhere, leaves its text there as a label.</summary>
        private void AddTextBox(Point p)
        {
            var box = new TextBox { FontSize = Math.Max(10, _pixelWidth / 32.0), Foreground = Brushes.Cyan, CaretBrush = Brushes.Cyan, Background = Brushes.Transparent, BorderThickness = new Thickness(0) };
            Canvas.SetLeft(box, p.X);
            Canvas.SetTop(box, p.Y);
            box.Loaded += TextBox_Loaded;
            box.KeyDown += TextBox_KeyDown;
            box.LostKeyboardFocus += TextBox_LostKeyboardFocus;
            _roiCanvas.Children.Add(box);
        }

        private void TextBox_Loaded(object sender, RoutedEventArgs e)
        {
            ((TextBox)sender).Focus();
        }

        private void TextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter) Keyboard.ClearFocus();
        }

        /// <summary>The typed text replaces its box (an empty box goes); a box already cleared away stays gone.</summary>
        private void TextBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            var box = (TextBox)sender;
            if (box.Parent != _roiCanvas) return;
            _roiCanvas.Children.Remove(box);
            if (box.Text.Length == 0) return;
            TextBlock text = Label();
            text.Text = box.Text;
            Canvas.SetLeft(text, Canvas.GetLeft(box));
            Canvas.SetTop(text, Canvas.GetTop(box));
            _roiCanvas.Children.Add(text);
        }
        #endregion

        #region CPR lines, MPR rectangles and the direction line (points in image pixels)
        public void EnableMprEvent() { _mprEnabled = true; }
        public void EnableMPRMouseevent() { _mprEnabled = true; }

        public void DisableMprEvent()
        {
            _mprEnabled = false;
            StopExamImageOperate();
        }

        /// <summary>Clears every line, rectangle and direction drawn on the image.</summary>
        public void InitMPRImage() { ClearDrawings(); }

        private void ClearDrawings()
        {
            _roiCanvas.Children.Clear();
            _shapes.Clear();
            _rectangles.Clear();
            _directionEnd = null;
            StopExamImageOperate();
        }

        /// <summary>Each left click then adds a point to line n and hands its points to the CPR callbacks.</summary>
        public void DrawCPRLine(int pCPRLineNumber) { StartLine(pCPRLineNumber, false); }
        /// <summary>As DrawCPRLine, for a curve through the clicked points; the callbacks get the curve's points.</summary>
        public void DrawBezierCPRLine(int pCPRLineNumber) { StartLine(pCPRLineNumber, true); }

        public void DisDrawCPRLine(int pCPRLineNumber)
        {
            if (_drawingLine?.Number == pCPRLineNumber) _drawingLine = null;
        }

        /// <summary>Draws rectangle n over the middle half of the image and hands its position to the rectangle
        /// callback, as after each move or resize of it.</summary>
        public void DrawMPRRectangle(int pMPRRectangleNumber)
        {
            _drawingLine = null;
            SetRectangle(pMPRRectangleNumber, new Rect(_pixelWidth / 4.0, _pixelHeight / 4.0, _pixelWidth / 2.0, _pixelHeight / 2.0));
        }

        public void HideCPRLine(int pCPRLineNumber) { ShowOnly("C", pCPRLineNumber, false); }
        public void HideBezierCPRLine(int pCPRLineNumber) { ShowOnly("B", pCPRLineNumber, false); }
        public void HideRectangle(int pMPRRectangleNumber) { ShowOnly("R", pMPRRectangleNumber, false); }
        public void DisplayCertainCPRLine(int pCPRLineNumber) { ShowOnly("C", pCPRLineNumber, true); }
        public void DisplayCertainBezierCPRLine(int pCPRLineNumber) { ShowOnly("B", pCPRLineNumber, true); }
        public void DisplayCertainRectangle(int pMPRRectangleNumber) { ShowOnly("R", pMPRRectangleNumber, true); }

        public void UpdataLineDirection(Point start, Point end)
        {
            _directionEnd = end;
            ShowShape("D", new[] { start, end }, Brushes.Lime);
        }

        public void UpdataLineStartPoint(Point start)
        {
            if (_directionEnd.HasValue) UpdataLineDirection(start, _directionEnd.Value);
        }

        public void RemoveLineDirection()
        {
            if (_shapes.Remove("D", out Polyline shape)) _roiCanvas.Children.Remove(shape);
            _directionEnd = null;
        }

        public void AddDrawCPRPointsEvent(Action<IEnumerable<Point>> callback) { _cprPoints += callback; }
        public void SubstractDrawCPRPointsEvent(Action<IEnumerable<Point>> callback) { _cprPoints -= callback; }
        public void AddDrawBezierCPRPointsEvent(Action<IEnumerable<Point>> callback) { _bezierPoints += callback; }
        public void SubstractDrawBezierCPRPointsEvent(Action<IEnumerable<Point>> callback) { _bezierPoints -= callback; }
        public void AddDrawDirectionEvent(Action<IEnumerable<Point>> callback) { _directionPoints += callback; }
        public void SubstractDirectionPointsEvent(Action<IEnumerable<Point>> callback) { _directionPoints -= callback; }
        /// <summary>Replaces the rectangle callback.</summary>
        public void UpdateRectanglePositionEvent(Action<RectanglePosition> callback) { _rectanglePosition = callback; }

        private void SetRectangle(int number, Rect bounds)
        {
            _rectangles[number] = bounds;
            ShowRectangle(number);
            _rectanglePosition?.Invoke(new RectanglePosition { RectangleNumber = number, Bounds = bounds });
        }

        private void ShowRectangle(int number)
        {
            Rect r = _rectangles[number];
            ShowShape("R" + number, new[] { r.TopLeft, r.TopRight, r.BottomRight, r.BottomLeft, r.TopLeft }, Brushes.Orange);
        }

        /// <summary>The shown rectangle under p (resize: p is at its bottom-right corner), else 0.</summary>
        private int HitRectangle(Point p)
        {
            double grip = Math.Max(3, _pixelWidth / 50.0);
            foreach (var pair in _rectangles.Where(r => _shapes["R" + r.Key].Visibility == Visibility.Visible))
            {
                _resizing = (p - pair.Value.BottomRight).Length <= grip;
                if (_resizing || pair.Value.Contains(p)) return pair.Key;
            }
            return 0;
        }

        private void StartLine(int number, bool bezier)
        {
            _drawingLine = new Line { Number = number, IsBezier = bezier };
        }

        private void ShowLine(Line line)
        {
            ShowShape((line.IsBezier ? "B" : "C") + line.Number, line.IsBezier ? Curve(line.Points) : line.Points, Brushes.Yellow);
        }

        private void ShowShape(string key, IEnumerable<Point> points, Brush stroke)
        {
            if (!_shapes.TryGetValue(key, out Polyline shape))
            {
                shape = new Polyline { Stroke = stroke, StrokeThickness = Math.Max(1, _pixelWidth / 256.0), IsHitTestVisible = false };
                _shapes[key] = shape;
                _roiCanvas.Children.Add(shape);
            }
            shape.Points = new PointCollection(points);
            shape.Visibility = Visibility.Visible;
        }

        /// <summary>Shows (only) or hides the shape of number n of one kind: C line, B curve, R rectangle.</summary>
        private void ShowOnly(string kind, int number, bool show)
        {
            foreach (var pair in _shapes.Where(p => p.Key.StartsWith(kind)))
            {
                bool isIt = pair.Key == kind + number;
                if (show || isIt) pair.Value.Visibility = show && isIt ? Visibility.Visible : Visibility.Hidden;
            }
        }

        /// <summary>A smooth curve through the points (Catmull-Rom, i.e. cubic Bézier segments), 10 points a segment.</summary>
        private static List<Point> Curve(IList<Point> p)
        {
            if (p.Count < 3) return p.ToList();
            var curve = new List<Point>();
            for (int i = 0; i < p.Count - 1; i++)
            {
                Point p0 = p[Math.Max(0, i - 1)], p1 = p[i], p2 = p[i + 1], p3 = p[Math.Min(p.Count - 1, i + 2)];
                for (int k = 0; k < 10; k++)
                {
                    double t = k / 10.0;
                    double At(double a, double b, double c, double d) =>
                        0.5 * (2 * b + (c - a) * t + (2 * a - 5 * b + 4 * c - d) * t * t + (3 * b - a - 3 * c + d) * t * t * t);
                    curve.Add(new Point(At(p0.X, p1.X, p2.X, p3.X), At(p0.Y, p1.Y, p2.Y, p3.Y)));
                }
            }
            curve.Add(p[p.Count - 1]);
            return curve;
        }
        #endregion
    }
}
