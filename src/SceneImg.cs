/*
 * SceneImg places a single DICOM renderer (MyDicomRead) on a scene. Both constructors build the
 * renderer from a file path or a dataset and add it as a visual at offset (0,0). They turn on the
 * DICOM and function click states, take the renderer's window width and level as defaults, and
 * then let the dataset's own window tags replace them. When the object attaches to a host canvas,
 * FitCanvas sizes the renderer to a square that fits the host and centres it. Most other members
 * pass calls straight to the renderer. The rotation and geometry members combine renderer sizes
 * with the parent's Scale and rotation angles.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using MelveVanRenderer;
using ConsWinSubDicomDisplayUC;
using System.Windows.Input;
using System.Windows.Media;
using System.Linq;
using System.Collections.Generic;
using Dicom.Imaging;
using System.Windows.Media.Imaging;
using Dicom;
using Dicom.IO.Buffer;
using ConsWinSubFilm;
using Size = System.Windows.Size;
using Point = System.Windows.Point;
using Line = ConsWinSubDicomDisplayUC.Line;
using Touch = ConsWinSubDicomDisplayUC.Touch;

namespace ViewerControlLayout
{
  public class SceneImg : SceneObj
  {
    /// <summary>
    /// The one renderer behind this scene object; each constructor sets it once, and almost every
    /// member below calls it.
    /// </summary>
    MyDicomRead _myDicomRead;
    /// <summary>
    /// Null when there is no renderer, because the null-conditional stops the whole chain.
    /// </summary>
    public DicomDataset imageDataSet
    {
      get { return _myDicomRead?.GetDicomElement().DicomDataset; }
    }
    public MyDicomRead MyDicomReadImg { get { return _myDicomRead; } }
    /// <summary>
    /// With no renderer this reads as false and drops writes.
    /// </summary>
    public bool PositionInfoVisibility
    {
      get
      {
        if (_myDicomRead != null)
          return _myDicomRead.PositionInfoVisibility;
        return false;
      }
      set
      {
        if (_myDicomRead != null)
        {
          _myDicomRead.PositionInfoVisibility = value;
        }
      }
    }
    /// <summary>
    /// Starts as the renderer's window width; CheckWWAndWL replaces it with the dataset's
    /// WindowWidth tag when the two differ.
    /// </summary>
    public double wwDefault = 0;
    public double wlDefault = 0;
    public SceneImg(string filePath)
    {//the offsetX and offsetY of the MyDicomRead is set (0，0)
      // FitCanvas is registered as the BeforeAttachTo callback, so sizing waits until a host
      // canvas with a known size is available.
      BeforeAttachTo = FitCanvas;
      _myDicomRead = new MyDicomRead(filePath, ConsWinSubFilm.ServiceLocator.GetRepository<IDcmCornerInfoHelper>());
      Visuals.Add(SceneObj.CreateMyDicomRead(new Vector(0, 0), _myDicomRead, true));
      _myDicomRead.UpdateClickEventState(ClickEventState.ShowDICOMState | ClickEventState.ShowFunctionState);
      wwDefault = _myDicomRead.GetWW();
      wlDefault = _myDicomRead.GetWL();
      // Must run after the defaults are read from the renderer, since it changes them only when
      // the dataset's tags disagree.
      CheckWWAndWL();

    }
    /// <summary>
    /// Same setup as the file-path constructor, with is3D passed through to the renderer.
    /// </summary>
    public SceneImg(DicomDataset dataset, bool is3D = false)
    {
      BeforeAttachTo = FitCanvas;
      _myDicomRead = new MyDicomRead(dataset, ServiceLocator.GetRepository<IDcmCornerInfoHelper>(), is3D);
      Visuals.Add(CreateMyDicomRead(new Vector(0, 0), _myDicomRead, true));
      _myDicomRead.UpdateClickEventState(ClickEventState.ShowDICOMState | ClickEventState.ShowFunctionState);
      wwDefault = _myDicomRead.GetWW();
      wlDefault = _myDicomRead.GetWL();
      CheckWWAndWL();
    }
    public DicomImageDto GetOriginalImageDto()
    {
      // Builds the DTO from the current dataset, which is null when there is no renderer.
      return DicomImageDto.ReadFrom(imageDataSet);
    }
    public void TransFormImage(double pZoomIncr, double pMoveIncrX, double pMoveIncrY, double pWW, double pWL, double angle = 0)
    {
      _myDicomRead.TransformImage(pZoomIncr, pMoveIncrX, pMoveIncrY, pWW, pWL, angle);
    }

    public void AddCompleteEvent(CompleteEvent @event)
    {
      _myDicomRead.AddCompleteEvent(@event);
    }
    public void SubtractCompleteEvent(CompleteEvent @event)
    {
      _myDicomRead.SubtractCompleteEvent(@event);
    }

    public void ApplyWindowing(double ww, double wl)
    {
      _myDicomRead.ApplyWWandWL(ww, wl);
    }

    public void DisplayTransform_AutoWWWL(double pWW, double pWL)
    {
      _myDicomRead.DisplayTransform_AutoWWWL(pWW, pWL);
    }

    /// <summary>
    /// Wraps the raw MPR bytes as one frame of new pixel data sized Width×Height at BPP, sets the
    /// window (for example ww=400, wl=40 gives WindowWidth 400 and WindowCenter 40) and then hands
    /// the image to the renderer, which is skipped when there is none.
    /// </summary>
    public void UpdateImageSource(MprPixelData pixelData, double ww, double wl)
    {
      MemoryByteBuffer byteBuffer = new MemoryByteBuffer(pixelData.Data);

      DicomPixelData dicomPixelData = DicomPixelDataFactory.CreateDicomPixelData(pixelData.Width, pixelData.Height, pixelData.BPP);
      dicomPixelData.AddFrame(byteBuffer);
      DicomImage image = new DicomImage(dicomPixelData.Dataset);

      image.WindowWidth = ww;
      image.WindowCenter = wl;
      if (_myDicomRead != null)
      {
        _myDicomRead.UpdateFoImage(image);

      }
    }
    public void UpdateImageSource(BitmapSource imageSource)
    {
      _myDicomRead.UpdateImageSource(imageSource);
    }
    public void ReplacePixelWithBlack()
    {
    }
    public ImageSource GetUserControl()
    {
      return _myDicomRead.GetDicomImage();
    }

    /// <summary>
    /// Scales the renderer's real size uniformly by the smaller axis ratio so it fits the viewport:
    /// a 400×400 image in an 800×600 viewport gives ratios 2 and 1.5, so the result is 600×600.
    /// </summary>
    public Size CalculateImageSize(Size newViewPort)
    {
      double ratioX = (newViewPort.Width / _myDicomRead.GetImageRealSize().Width);
      double ratioY = (newViewPort.Height / _myDicomRead.GetImageRealSize().Height);
      double ratioMin = Math.Min(ratioX, ratioY);
      double adjustedWidth = _myDicomRead.GetImageRealSize().Width * ratioMin;
      double adjustedHeight = _myDicomRead.GetImageRealSize().Height * ratioMin;
      return new Size(adjustedWidth, adjustedHeight);
    }

    /// <summary>
    /// Fits a square whose side is the shorter image dimension into the host and centres it. For an
    /// 800×600 host and a 512×400 image the side is 400 and the ratios are 2 and 1.5, so the
    /// renderer becomes 600×600 at offset (100,0) and Rate is 400/600.
    /// </summary>
    private void FitCanvas(Canvas host)
    {
      //开始加载的时候添加、实时重置数据
      Size hostSize = new Size(host.Width, host.Height);
      VisualEntity ve = Visuals.First(v => v.VisualElement is MyDicomRead);
      double squareSide = _myDicomRead.GetImageSize().Width < _myDicomRead.GetImageSize().Height ?
                          _myDicomRead.GetImageSize().Width : _myDicomRead.GetImageSize().Height ;
      double ratioX = hostSize.Width / squareSide;
      double ratioY = hostSize.Height / squareSide;
      double ratioMin = Math.Min(ratioX, ratioY);
      _myDicomRead.Width = squareSide * ratioMin;
      _myDicomRead.Height = squareSide * ratioMin;
      double offsetWidth = (hostSize.Width - _myDicomRead.Width) * 0.5;
      double offsetHeight = (hostSize.Height - _myDicomRead.Height) * 0.5;
      double rateHeight = _myDicomRead.Height * Parent.Scale;
      double rateWidth = _myDicomRead.Width * Parent.Scale;
      // Rate is taken against the host height only, whichever axis limited the fit.
      Rate = squareSide / host.Height;
      OffsetWidth = offsetWidth;
      OffsetHeight = offsetHeight;
      // The renderer then gets the full host size, not the fitted square.
      ResetWidthAndHeight(hostSize);
      UpdateImageInfo(new Vector(offsetWidth, offsetHeight), offsetWidth, offsetHeight);

    }
    /// <summary>
    /// Copies both parent angles, then rotates the last visual, used as an Image, by
    /// ImageRotationAngle only.
    /// </summary>
    public override void RotateBy(bool isRotation)
    {
      AngleRotation = Parent.RotateAngle;
      ImageAngleRotation = Parent.ImageRotationAngle;
      VisualEntity ve = Visuals.Last();
      Image img = ve.VisualElement as Image;
      //旋转是以图片中心为旋转中心
      img.RenderTransformOrigin = new Point(0.5, 0.5);
      // A new TransformGroup replaces any earlier RenderTransform, so the angle is absolute and
      // does not add to a previous rotation.
      RotateTransform rotateT = new RotateTransform(Parent.ImageRotationAngle);

      TransformGroup transGroup = new TransformGroup();
      transGroup.Children.Add(rotateT);
      img.RenderTransform = transGroup;
      // The translation point comes from the first Image visual, while the size comes from the
      // rotated one.
      UpdateImageInfo(Visuals.First(ele => ele.VisualElement is Image).TranslationPoint, img.Width, img.Height);
    }
    //更新图片位置信息
    public void UpdateImageInfo(Vector translationPoint, double width, double height)
    {
      //第一步 更新左上角的坐标
      LeftTopPoint = GetRotationImageVertex(translationPoint, ImageWidth, ImageHeight, Parent.ImageRotationAngle);
      //第二步 更新图片的宽度和高度信息
      if (Parent.ImageRotationAngle % 180 != 0)
        ExchangeWidthAndHeight(ref width, ref height);

    }
    //获取旋转后的顶点值
    public Vector GetRotationVertex(Vector ve, int angle)
    {
      //原始图片实际大小
      double realWidth = _myDicomRead.GetImageRealSize().Width / Parent.Scale;
      double realHeight = _myDicomRead.GetImageRealSize().Height / Parent.Scale;
      // Corners are built from the real size divided by Parent.Scale, starting at the first
      // visual's translation point.
      List<Vector> expectVertexes = new List<Vector>();
      //默认是顺时针排序的
      Vector firstVertex = Visuals.First().TranslationPoint;
      expectVertexes.Add(firstVertex);
      expectVertexes.Add(firstVertex + new Vector(realWidth, 0));
      expectVertexes.Add(firstVertex + new Vector(realWidth, realHeight));
      expectVertexes.Add(firstVertex + new Vector(0, realHeight));
      //根据原来图片的width和height来获取图片应该被旋转的顶点
      Vector expectVertex = new Vector(0, 0);
      // At 0 or 180 degrees the top-left corner is kept. At 90 or 270 degrees, a positive angle
      // maps the bottom-left corner (index 3) and a negative one maps the top-right corner (index
      // 1) through GetRotatePosition.
      if (ImageAngleRotation % 180 == 0)
      {
        expectVertex = expectVertexes[0];
      }
      else
      {
        //再计算图片旋转对应图片上的点
        if (angle > 0)
        {
          expectVertex = GetRotatePosition(expectVertexes[3]);
        }
        else expectVertex = GetRotatePosition(expectVertexes[1]);
      }
      // The chosen corner is turned into an absolute position before it is returned.
      return GetAbsPosition(expectVertex);
    }
    /// <summary>
    /// 相当于图片的LoadImage方法
    /// </summary>
    public override void ResetBy()
    {//根据数据内容重设
      // The first visual is the renderer entry added by the constructor.
      UpdatePosition(Visuals.First());
    }

    /// <summary>
    /// Reads the first value of both WindowWidth and WindowCenter. If either tag is missing,
    /// nothing changes, and the initial 0 and 100 are never used because the out parameters
    /// overwrite them. For tags 400/40 while the renderer reports 350/50, the defaults become
    /// 400/40 and the renderer is adjusted. The comparison uses exact double equality.
    /// </summary>
    private void CheckWWAndWL()
    {
      if (imageDataSet != null)
      {
        double ww = 0;
        double wl = 100;
        if (imageDataSet.TryGetValue<double>(DicomTag.WindowWidth, 0, out ww)
              && imageDataSet.TryGetValue<double>(DicomTag.WindowCenter, 0, out wl))
        {
          if (!((_myDicomRead.GetWW() == ww) && (_myDicomRead.GetWL() == wl)))
          {
            wwDefault = ww;
            wlDefault = wl;
            _myDicomRead.AdjustWWandWL(ww, wl);
          }
        }
      }

    }


    //information about the rotation angle 
    int angleRotation = 0;
    /// <summary>
    /// Set from Parent.RotateAngle in RotateBy.
    /// </summary>
    public int AngleRotation
    {
      get { return angleRotation; }
      set { angleRotation = value; }
    }
    int imageAngleRotation = 0;
    /// <summary>
    /// Set from Parent.ImageRotationAngle in RotateBy, and read by GetRotationVertex to choose the
    /// corner.
    /// </summary>
    public int ImageAngleRotation
    {
      get { return imageAngleRotation; }
      set { imageAngleRotation = value; }
    }
    public override object Clone()
    {
      return null;
    }

    /// <summary>
    /// Passes a size straight to the renderer; FitCanvas calls it with the whole host size after
    /// the square has been set.
    /// </summary>
    public void ResetWidthAndHeight(Size size)
    {

      _myDicomRead.SetWidthAndHeight(size.Width, size.Height);
    }
    public void UpdateClickEventState(ClickEventState clickState)
    {
      _myDicomRead.UpdateClickEventState(clickState);
    }
    #region 画线

    public void DrawBezierCPRLine(int pCPRLineNumber)
    {
      _myDicomRead.DrawBezierCPRLine(pCPRLineNumber);
    }

    public void DrawCPRLine(int pCPRLineNumber)
    {
      _myDicomRead.DrawCPRLine(pCPRLineNumber);
    }

    public void DisDrawCPRLine(int pCPRLineNumber)
    {
      _myDicomRead.DisDrawCPRLine(pCPRLineNumber);
    }

    public void HideRectangle(int pMPRRectangleNumber)
    {
      _myDicomRead.HideRectangle(pMPRRectangleNumber);
    }

    public void HideCPRLine(int pCPRLineNumber)
    {
      _myDicomRead.HideCPRLine(pCPRLineNumber);
    }

    public void HideBezierCPRLine(int pCPRLineNumber)
    {
      _myDicomRead.HideBezierCPRLine(pCPRLineNumber);
    }

    public void ShowCertainRectangle(int pMPRRectangleNumber)
    {
      _myDicomRead.DisplayCertainRectangle(pMPRRectangleNumber);
    }

    public void ShowCertainCPRLine(int pCPRLineNumber)
    {
      _myDicomRead.DisplayCertainCPRLine(pCPRLineNumber);
      // Shows both the straight and the Bezier CPR line with the same number.
      _myDicomRead.DisplayCertainBezierCPRLine(pCPRLineNumber);
    }

    public void DrawMPRRectangle(int pMPRRectangleNumber)
    {
      _myDicomRead.DrawMPRRectangle(pMPRRectangleNumber);
    }

    public void EnableMprEvent()
    {
      _myDicomRead.EnableMprEvent();
    }
    /// <summary>
    /// 从一排grid上释放imageview之后
    /// </summary>
    public void DisableMprEvent()
    {
      _myDicomRead.DisableMprEvent();
    }

    public void InitMPRImage()
    {
      _myDicomRead.InitMPRImage();
    }
    public void UpdateMouseEventState(MouseEventState mouseState)
    {
      _myDicomRead.UpdateMouseEventState(mouseState);
    }
    public void UpdateLineDirection(Point start, Point end)
    {
      _myDicomRead.UpdataLineDirection(start, end);
    }
    public void RemoveLineDirection()
    {
      _myDicomRead.RemoveLineDirection();
    }
    public void UpdateLineStartPoint(Point start)
    {
      _myDicomRead.UpdataLineStartPoint(start);
    }
    #endregion
    public void EnableMPRMouseevent()
    {
      _myDicomRead.EnableMPRMouseevent();
    }

    /// <summary>
    /// Adds the callback to the straight CPR points event and removes it from the Bezier event, so
    /// one callback listens to only one line kind at a time.
    /// </summary>
    public void AddDrawCPRPointsCallback(Action<IEnumerable<Point>> callback)
    {
      _myDicomRead.AddDrawCPRPointsEvent(callback);
      _myDicomRead.SubstractDrawBezierCPRPointsEvent(callback);
    }

    /// <summary>
    /// Mirror of AddDrawCPRPointsCallback: adds the callback to the Bezier event and removes it
    /// from the straight one.
    /// </summary>
    public void AddDrawBezierCPRPointsCallback(Action<IEnumerable<Point>> callback)
    {
      _myDicomRead.AddDrawBezierCPRPointsEvent(callback);
      _myDicomRead.SubstractDrawCPRPointsEvent(callback);
    }

    public void AddDrawDirectionPointsCallback(Action<IEnumerable<Point>> callback)
    {
      _myDicomRead.AddDrawDirectionEvent(callback);
    }

    public void UpdateRectanglePositionCallback(Action<RectanglePosition> callback)
    {
      _myDicomRead.UpdateRectanglePositionEvent(callback);
    }

    public void SubtractCPRPointsCallback(Action<IEnumerable<Point>> callback)
    {
      _myDicomRead.SubstractDrawCPRPointsEvent(callback);
    }
    public void SubtractBezierCPRPointsCallback(Action<IEnumerable<Point>> callback)
    {
      _myDicomRead.SubstractDrawBezierCPRPointsEvent(callback);
    }

    public void SubtractDirectionPointsCallback(Action<IEnumerable<Point>> callback)
    {
      _myDicomRead.SubstractDirectionPointsEvent(callback);
    }

    /// <summary>
    /// Both kinds of running operation are stopped before mouse transfer begins, and the handler is
    /// called directly with null sender and args.
    /// </summary>
    public void TransferImageWithMouse()
    {
      _myDicomRead.StopExamImageOperate();
      _myDicomRead.StopImageOperation();
      _myDicomRead.TransferImageWithMouse(null, null);
    }

    public void StopImageOperation()
    {
      _myDicomRead.StopExamImageOperate();
      _myDicomRead.StopImageOperation();
    }

    /// <summary>
    /// Uses GetImageSize, not the real size that Width and Height use; a zero height gives infinity
    /// or NaN under double division.
    /// </summary>
    public double Ratio { get { return _myDicomRead.GetImageSize().Width / _myDicomRead.GetImageSize().Height; } }
    /// <summary>
    /// X and Y come from the renderer's image left offset, not from the scene layout.
    /// </summary>
    public override double X { get { return _myDicomRead.GetImageLeftLength().X; } }
    public override double Y { get { return _myDicomRead.GetImageLeftLength().Y; } }
    /// <summary>
    /// Width and Height report the renderer's real image size, which is what CalculateImageSize and
    /// GetRotationVertex use.
    /// </summary>
    public override double Width { get { return _myDicomRead.GetImageRealSize().Width; } }
    public override double Height { get { return _myDicomRead.GetImageRealSize().Height; } }

    public Vector GetImageLeftTopPoint()
    {
      return new Vector(_myDicomRead.GetImageLeftLength().X,
        _myDicomRead.GetImageLeftLength().Y);
    }
    /// <summary>
    /// The image always reports layer 0.
    /// </summary>
    public override int LayerNumber
    {
      get
      {
        return 0;
      }
    }
    public MyDicomRead GetMyDicomRead() { return _myDicomRead; }

    public double GetSTF_ScaleX()
    {
      return _myDicomRead.GetSTF_ScaleX();
    }
    public double GetSTF_ScaleY()
    {
      return _myDicomRead.GetSTF_ScaleY();
    }


    public ScaleTransform GetScaleTransform()
    {
      return _myDicomRead.GetScaleTransform();
    }
    public Canvas GetROICanvas()
    {
      return _myDicomRead.GetROICanvas();
    }
    public void ImageMove(Vector vector)
    {
      _myDicomRead.ImageMove(vector);
    }

    public void SetImageMovePercent(double movePercentX, double movePercentY)
    {
      _myDicomRead.SetImageMovePercent(movePercentX, movePercentY);
    }


    public void AddCursorChangedEvent(Action<OperateState, MouseEventArgs> callback)
    {
      _myDicomRead.AddCursorChangedEvent(callback);
    }

    /// <summary>
    /// Returns a clone instead of the live dataset, or null when there is none.
    /// </summary>
    public DicomDataset GetCopyDataset()
    {
      if (imageDataSet != null)
      {
        return imageDataSet.Clone();
      }
      return null;
    }

    public void SetPositionInfo(string left, string right, string top, string bottom)
    {
      _myDicomRead.SetPositionInfo(left, right, top, bottom);
    }

    public void SetTextBlockWWWLVisibility(Visibility visibility)
    {
      _myDicomRead.SetTextBlockWWWLVisibility(visibility);
    }

    public void HideAllInfos()
    {
      _myDicomRead.HideAllInfos();
    }
  }
}
