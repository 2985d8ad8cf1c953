/*
 * Keeps the state of one DICOM image view: a list of scene objects, the pan offset, the zoom
 * scale, the window width and level, the smooth and sharpen queue and the orientation labels. An
 * image enters the scene through CreateSceneObj or CreateMyDicomRead, which also fill DicomInfo
 * from the image's dataset and take the window values from the image's defaults. Most public
 * methods pass the same call to every SceneImg in the list, while others act on the first SceneImg
 * found by GetSceneImage, so an image has to be created before those are called. Pan, zoom and
 * viewport changes update the scene's own translation and scale before each object is moved,
 * scaled or laid out again. The MPR, CPR and VR methods rewrite tags of the first image's dataset
 * with new UIDs and pixel data, and Clone builds a new scene holding a clone of each object.
 */
using ConsWinSubDicomDisplayUC;
using ConsWinSubFilm;
using Dicom;
using MelveVanRenderer;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ViewerControlLayout
{
    /// <summary>
    /// Implements ICloneable through Clone, which returns a new Scene whose object list holds
    /// clones parented to that new scene.
    /// </summary>
    public class Scene : ICloneable
    {
        #region public member variables

        
        /// <summary>
        /// Current window width and level. They are seeded from the defaults of the last image
        /// created, changed by ApplyWWWL and RecordImageOperateParam, and passed to
        /// UpdateImageSource when MPR or CPR pixels are shown.
        /// </summary>
        public double WindowWidth = 0;
        public double WindowLevel = 0;
        #endregion

        #region private member variables

        /// <summary>
        /// Pan offset in scene units. DoPan adds the screen delta divided by the scale, so a 10
        /// pixel drag at scale 2 moves it by 5. UpdateViewPort multiplies it by the change in image
        /// size.
        /// </summary>
        private Vector translation = new Vector(0, 0);
        public Vector DeltaTranslation = new Vector(0,0);

        /// <summary>
        /// Zoom factor. DoScale keeps it between 0.5 and 15, but the Scale setter stores any value
        /// it is given.
        /// </summary>
        private double scale = 1;
        public double DeltaScale = 1;

        private int imageRotationAngle = 0;
        private bool isRotation=false;
        private int rotateAngle = 0;
        private bool isInvertFlag = false;
        private bool isHideROI = false;
        private int smoothOrSharperFlag = 0;
        /// <summary>
        /// Holds every object in the scene, images and others together, in the order they were
        /// added. GetSceneImage and the single-image methods rely on this order to pick the first
        /// SceneImg.
        /// </summary>
        private IList<SceneObj> sceneObjList;

        #endregion

        #region public ctors

        ///////////////////////////////////////////////////////////////
        /// Scene::Scene()
        ///
        /// viewport - The viewport from which this scene will project.
        /// 
        public Scene(Size viewPort)
        {
            // DicomInfo starts empty and is filled when an image is created through CreateSceneObj
            // or CreateMyDicomRead.
            sceneObjList = new List<SceneObj>();
            Size = viewPort;
            DicomInfo = new DicomInfo();
        }

        #endregion

        #region public methods

        ///////////////////////////////////////////////////////////////
        //Scene::CreateSceneObj()
        // 
        public T CreateSceneObj<T>(object[] args) where T : SceneObj
        {
            // Activator picks the constructor of T that matches args, so args must fit one of T's
            // constructors, and a mismatch throws at run time.
            T obj = (T)Activator.CreateInstance(typeof(T), args);

            obj.Parent = this;
            this.SceneObjList.Add(obj);

            // Only image objects change the window values and DicomInfo. If several images are
            // added, the last one's defaults win.
            if (obj is SceneImg)
            {
                this.WindowLevel = (obj as SceneImg).wlDefault;
                this.WindowWidth = (obj as SceneImg).wwDefault;

                {
                    // For a SceneImg the first argument is cast to DicomDataset, so it must be the
                    // dataset the image was built from. An empty args array makes First throw, and
                    // another type makes the cast throw.
                    DicomDataset arg = (DicomDataset)args.First();

                    DicomInfo.LoadFrom(arg);
                }

            }

            return obj;
        }

        //读取Dicom影像，创建SceneImg对象
        public SceneImg CreateMyDicomRead(string filePath)
        {
            // A new image starts with an empty smooth and sharpen queue, so steps queued for the
            // previous image are dropped.
            _smoothOrSharperStates = new List<UCPixelState>();

            SceneImg sceneImg = new SceneImg(filePath);

            this.WindowLevel = sceneImg.wlDefault;
            this.WindowWidth = sceneImg.wwDefault;

            // DicomInfo is loaded from the copy returned by GetCopyDataset. Here it is loaded
            // after the SceneImg is built from the file, while the dataset overload loads it
            // before.
            DicomInfo.LoadFrom(sceneImg.GetCopyDataset());

            sceneImg.Parent = this;
            this.SceneObjList.Add(sceneImg);

            // Sizes the image to the current viewport. Parent is set and the image is in the list
            // before this call.
            sceneImg.ResetWidthAndHeight(this.Size);

            return sceneImg;
        }

        //读取Dicom影像，创建SceneImg对象
        public SceneImg CreateMyDicomRead(DicomDataset foDicom, bool is3D = false)
        {
            // Same steps as the file-path overload, but DicomInfo is read straight from the
            // dataset given. is3D is only passed on to the SceneImg constructor.
            _smoothOrSharperStates=new List<UCPixelState>();
            DicomInfo.LoadFrom(foDicom);
            SceneImg sceneImg = new SceneImg(foDicom, is3D);
            this.WindowLevel = sceneImg.wlDefault;
            this.WindowWidth = sceneImg.wwDefault;

            sceneImg.Parent = this;
            this.SceneObjList.Add(sceneImg);
            
            sceneImg.ResetWidthAndHeight(this.Size);

            return sceneImg;
        }

        #region 移位放大缩小

        #region 获取缩放大小
        /// <summary>
        /// Forwards to the first image and needs one to exist. GetScaleTransform below works the
        /// same way.
        /// </summary>
        public double GetSTF_ScaleX()
        {
            SceneImg sceneImg = GetSceneImage();

            return sceneImg.GetSTF_ScaleX();
        }
        #endregion

        public ScaleTransform GetScaleTransform()
        {
            SceneImg sceneImg = GetSceneImage();

            return sceneImg.GetScaleTransform();
        }

        #endregion

        public System.Windows.Controls.Canvas GetROICanvas()
        {
            SceneImg sceneImg = GetSceneImage();

            return sceneImg.GetROICanvas();
        }

        /// <summary>
        /// The first image's width divided by 512, computed in double arithmetic. An image 1024
        /// wide gives 2.0 and one 256 wide gives 0.5.
        /// </summary>
        public double GetScale()
        {
            SceneImg sceneImg = GetSceneImage();

            return sceneImg.Width / 512f;
        }

        public Vector GetImageLeftTopPoint()
        {
            SceneImg sceneImg = GetSceneImage();

            return sceneImg.GetImageLeftTopPoint();
        }

        ///////////////////////////////////////////////////////////////
        //Scene::TransFormImage()
        //
        public void TransFormImage( double pZoomIncr, double pMoveIncrX, double pMoveIncrY, double pWW, double pWL)
        {
            // Applies the given zoom, move and window values to every image. The last argument
            // passed on is always 0.
            var sceneImgs = from s in SceneObjList
                            where s is SceneImg
                            select s;

            foreach (SceneImg sImg in sceneImgs)
            {
                sImg.TransFormImage( pZoomIncr, pMoveIncrX, pMoveIncrY,  pWW,  pWL, 0);
            }
        }

        /// <summary>
        /// Replays the values last stored by RecordImageOperateParam, along with the current
        /// WindowWidth and WindowLevel.
        /// </summary>
        public void TransFormImage()
        {
            var sceneImgs = from s in SceneObjList
                            where s is SceneImg
                            select s;

            foreach (SceneImg sImg in sceneImgs)
            {
                sImg.TransFormImage(ZoomPercent, MoveXPercent, MoveYPercent, WindowWidth, WindowLevel, 0);
            }
        }

        /// <summary>
        /// Stores the values for the parameterless TransFormImage. It also overwrites WindowWidth
        /// and WindowLevel but applies nothing to the images.
        /// </summary>
        public void RecordImageOperateParam( double pZoomIncr, double pMoveIncrX, double pMoveIncrY, double pWW, double pWL)
        {
            ZoomPercent = pZoomIncr;
            MoveXPercent = pMoveIncrX;
            MoveYPercent = pMoveIncrY;
            WindowWidth = pWW;
            WindowLevel = pWL;
        }

        /// <summary>
        /// Attaches the event to each image present now. Images added later do not get it, and
        /// SubtractCompleteEvent removes it the same way.
        /// </summary>
        public void AddCompleteEvent(CompleteEvent @event)
        {
            var sceneImgs = from s in SceneObjList
                            where s is SceneImg
                            select s;

            foreach (SceneImg sImg in sceneImgs)
            {
                sImg.AddCompleteEvent(@event);
            }
        }

        public void SubtractCompleteEvent(CompleteEvent @event)
        {
            var sceneImgs = from s in SceneObjList
                                where s is SceneImg
                                select s;

            foreach (SceneImg sImg in sceneImgs)
            {
                sImg.SubtractCompleteEvent(@event);
            }
        }

        /// <summary>
        /// Resizes every image for the given size. It does not change Size itself, which
        /// UpdateViewPort does before calling this.
        /// </summary>
        public void UpdateWidthAndHeight(Size size)
        {
            var sceneImgs = from s in SceneObjList
                                where s is SceneImg
                                select s;

            foreach (SceneImg sImg in sceneImgs)
            {
                sImg.ResetWidthAndHeight(size);
            }
        }

        #region MyDicom for foundreviewer

        /// <summary>
        /// Shows the new MPR pixels with the scene's current window, then rewrites the first
        /// image's dataset to match them.
        /// </summary>
        public void ResetMprImage(MprPixelData pixelData)
        {
            SceneImg sceneImg = GetSceneImage();
            sceneImg.UpdateImageSource(pixelData,WindowWidth ,WindowLevel);

            // New Series and SOP Instance UIDs make the rewritten dataset a new series and
            // instance, apart from the source.
            sceneImg.imageDataSet.AddOrUpdate(DicomTag.SeriesInstanceUID, new string[] { UIDGenerator.Instance().NewDicomUID() });
            sceneImg.imageDataSet.AddOrUpdate(DicomTag.SOPInstanceUID, new string[] { UIDGenerator.Instance().NewDicomUID() });
            // Pixel data is stored with VR OW, which holds 16-bit words, to match the 16 bits
            // allocated set below.
            sceneImg.imageDataSet.AddOrUpdate(DicomVR.OW, DicomTag.PixelData, pixelData.Data);
            // Width and height are cast to ushort, so sizes above 65535 would wrap.
            sceneImg.imageDataSet.AddOrUpdate(DicomTag.Rows, new ushort[] { (ushort)pixelData.Height });
            sceneImg.imageDataSet.AddOrUpdate(DicomTag.Columns, new ushort[] { (ushort)pixelData.Width });
            // The tags describe one sample of 16 bits per pixel, signed (PixelRepresentation 1),
            // monochrome with higher values shown brighter, holding modality values (slope 1,
            // intercept 0, not the source series' rescale).
            sceneImg.imageDataSet.AddOrUpdate(DicomTag.RescaleSlope, 1.0);
            sceneImg.imageDataSet.AddOrUpdate(DicomTag.RescaleIntercept, 0.0);
            sceneImg.imageDataSet.AddOrUpdate(DicomTag.PixelRepresentation, new ushort[] { 1 });
            sceneImg.imageDataSet.AddOrUpdate(DicomTag.SamplesPerPixel, new ushort[] { 1 });
            sceneImg.imageDataSet.AddOrUpdate(DicomTag.BitsAllocated, new ushort[] { 16 });
            sceneImg.imageDataSet.AddOrUpdate(DicomTag.BitsStored, new ushort[] { 16 });
            sceneImg.imageDataSet.AddOrUpdate(DicomTag.HighBit, new ushort[] { 15 });
            sceneImg.imageDataSet.AddOrUpdate(DicomTag.PhotometricInterpretation, new[] { PhotometricInterpretations.MONOCHROME2.ToString() });
            // The source series description no longer fits the new pixels, so it is removed.
            // ResetCprImage leaves it in place.
            sceneImg.imageDataSet.Remove(DicomTag.SeriesDescription);
        }

        /// <summary>
        /// Same tag rewrite as ResetMprImage. The dataset comes from the first SceneImg in the
        /// list, which is the same object GetSceneImage returns, so the pixel data and the other
        /// tags go into one dataset.
        /// </summary>
        public void ResetCprImage(MprPixelData pixelData)
        {
            SceneImg sceneImg = GetSceneImage();
            sceneImg.UpdateImageSource(pixelData,WindowWidth,WindowLevel);

       
            // First throws if the list holds no SceneImg. UpdateImageSource above has already been
            // called on the same image by then.
            SceneImg first = sceneObjList.OfType<SceneImg>().First();
            DicomDataset dataset = first.imageDataSet;
            
            dataset.AddOrUpdate(DicomTag.SeriesInstanceUID, new string[] { UIDGenerator.Instance().NewDicomUID() });

            dataset.AddOrUpdate(DicomTag.SOPInstanceUID, new string[] { UIDGenerator.Instance().NewDicomUID() });

            sceneImg.imageDataSet.AddOrUpdate(DicomVR.OW, DicomTag.PixelData, pixelData.Data);

            dataset.AddOrUpdate(DicomTag.Rows, new ushort[] { (ushort)pixelData.Height });

            dataset.AddOrUpdate(DicomTag.Columns, new ushort[] { (ushort)pixelData.Width });

            dataset.AddOrUpdate(DicomTag.PixelRepresentation, new ushort[] { 1 });

            dataset.AddOrUpdate(DicomTag.SamplesPerPixel, new ushort[] { 1 });

            dataset.AddOrUpdate(DicomTag.BitsAllocated, new ushort[] { 16 });

            dataset.AddOrUpdate(DicomTag.BitsStored, new ushort[] { 16 });

            dataset.AddOrUpdate(DicomTag.HighBit, new ushort[] { 15 });

            dataset.AddOrUpdate(DicomTag.PhotometricInterpretation, new[] { PhotometricInterpretations.MONOCHROME2.ToString() });

            // Modality values, as in ResetMprImage.
            dataset.AddOrUpdate(DicomTag.RescaleSlope, 1.0);
            dataset.AddOrUpdate(DicomTag.RescaleIntercept, 0.0);
        }

        /// <summary>
        /// Returns the dataset from the first image's reader, as GetCurrentDcm builds it.
        /// </summary>
        public DicomDataset GetMprImage()
        {
            SceneImg sceneImg = GetSceneImage();
            return sceneImg.MyDicomReadImg.GetCurrentDcm();
        }

        /// <summary>
        /// Shows a ready bitmap on the first image. No dataset tags are changed, unlike the MPR and
        /// CPR paths.
        /// </summary>
        public void DisplayImageSource(BitmapSource src)
        {
            SceneImg sceneImg = GetSceneImage();
            sceneImg.UpdateImageSource(src);
        }

        //读取截图的原始文件(BGRA)，转换为上下翻转的RGB的dicom数据体(byte[])
        private byte[] SaveImageToColorDicomData(string pRawPath, string pCaptureName, int pCaptureImageWidth, int pCaptureImageHeight)
        {
            // GetFiles treats pCaptureName as a search pattern. The conversion runs only when
            // exactly one file matches; no match or several matches return null.
            var dir = new System.IO.DirectoryInfo(pRawPath);
            var foundFiles = dir.GetFiles(pCaptureName);

            if (foundFiles.Length == 1)
            {
                byte[] bgraData = new byte[foundFiles[0].Length];
                // Output is three bytes per pixel, width times height times 3. For 100 by 50 that
                // is 15000 bytes, while the source needs 4 bytes per pixel, or 20000.
                byte[] rgbData = new byte[pCaptureImageHeight * pCaptureImageWidth * 3];

                var f = new System.IO.FileStream(foundFiles[0].FullName, System.IO.FileMode.Open);
                f.Read(bgraData, 0, (int)foundFiles[0].Length);
                f.Close();

                //计算

                for (int i = 0; i < pCaptureImageHeight; i++)
                {
                    // j walks source row i four bytes at a time, and k starts at output row height
                    // - i - 1, so the rows come out flipped top to bottom. With width 2 and height
                    // 2, source row 0 starts at byte 0 and is written at output byte 6.
                    for (int j = pCaptureImageWidth * 4 * i, k = pCaptureImageWidth * 3 * (pCaptureImageHeight - i - 1), n = 0; n < pCaptureImageWidth; n++, j += 4, k += 3)
                    {
                        // Each BGRA pixel becomes RGB: source byte j+2 goes first, j+1 stays in
                        // the middle, j goes last, and the alpha byte at j+3 is dropped.
                        rgbData[k] = bgraData[j + 2];
                        rgbData[k + 1] = bgraData[j + 1];
                        rgbData[k + 2] = bgraData[j];
                    }
                }

                return rgbData;
            }

            return null;
        }

        /// <summary>
        /// Marks the first image's dataset as 8-bit RGB with three samples per pixel, new UIDs and
        /// the series description "VR Image". The caller must pass pixels already laid out that
        /// way, width times height times 3 bytes.
        /// </summary>
        public void UpdateDataSet(ushort pixelRepresentation, byte[] imageData, int width, int height)
        {
            // First throws if no SceneImg exists, before any tag is written.
            SceneImg first = sceneObjList.OfType<SceneImg>().First();
            DicomDataset dataset = first.imageDataSet;
            dataset.AddOrUpdate(DicomTag.Columns, new ushort[] { (ushort)width });
            dataset.AddOrUpdate(DicomTag.Rows, new ushort[] { (ushort)height });
            dataset.AddOrUpdate(DicomTag.PixelRepresentation, new ushort[] { pixelRepresentation });
            // Unlike the MPR and CPR paths, pixel data here uses VR OB, the byte form that suits 8
            // bits allocated.
            dataset.AddOrUpdate(DicomVR.OB, DicomTag.PixelData, imageData);
            dataset.AddOrUpdate(DicomTag.SeriesInstanceUID, new string[] { UIDGenerator.Instance().NewDicomUID() });
            dataset.AddOrUpdate(DicomTag.SOPInstanceUID, new string[] { UIDGenerator.Instance().NewDicomUID() });

            dataset.AddOrUpdate(DicomTag.SamplesPerPixel, new ushort[] { 3 });
            dataset.AddOrUpdate(DicomTag.BitsAllocated, new ushort[] { 8 });
            dataset.AddOrUpdate(DicomTag.BitsStored, new ushort[] { 8 });
            dataset.AddOrUpdate(DicomTag.HighBit, new ushort[] { 7 });
            dataset.AddOrUpdate(DicomTag.PhotometricInterpretation, new[] { PhotometricInterpretations.RGB.ToString() });
            dataset.AddOrUpdate(DicomTag.SeriesDescription, new[] { "VR Image" });
        }

        #endregion

        #region 缩放与窗宽窗位
        //中键缩放
        public void ScaleImageBy(Vector vector)
        {
            // Uses the first SceneImg. The as cast gives null when none exists, so the call needs
            // an image present.
            SceneImg sceneImg = this.sceneObjList.FirstOrDefault(s => s is SceneImg) as SceneImg;

            sceneImg.ScaleImageBy(vector);
        }

        //中键缩放
        public void ScaleImageBy(double scale)
        {
            // The double overload calls ScaleImageBy on the SceneObj base type, found by the same
            // first-image search.
            SceneObj sceneImg = this.sceneObjList.FirstOrDefault(s => s is SceneImg);

            sceneImg.ScaleImageBy(scale);
        }

        /// <summary>
        /// Applies ww and wl to the first image but, unlike ApplyWWWL, leaves WindowWidth and
        /// WindowLevel as they were.
        /// </summary>
        public void DisplayTransform_AutoWWWL(double ww, double wl)
        {
            SceneImg sceneImg = GetSceneImage();

            sceneImg.DisplayTransform_AutoWWWL(ww,wl);
        }

        #endregion

        ///////////////////////////////////////////////////////////////
        /// Scene::UpdateViewPort()
        ///
        /// size - The new viewport size
        /// 
        /// Called when the view is resized.
        /// 
        public void UpdateViewPort(Size newViewPort)
        {
            // Returns early when the size has not changed, so the translation is not rescaled by a
            // ratio of 1.
            if (newViewPort == Size)
                return;

            var sceneImg = GetSceneImage();

            // The image size is computed for both the old and the new viewport before Size
            // changes. Their width ratio is the layout scale.
            var oldImageSize = sceneImg.CalculateImageSize(Size);
            var newImageSize = sceneImg.CalculateImageSize(newViewPort);

            // For example, if the image fits 400 wide before and 600 wide after, the ratio is 1.5
            // and a translation of (10, 20) becomes (15, 30).
            var ratio = newImageSize.Width/oldImageSize.Width;

            Translation = Translation * ratio;

            foreach (var sceneObj in SceneObjList)
            {
                if (!(sceneObj is SceneImg))
                {
                    // Non-image objects are laid out again while Size still holds the old
                    // viewport, so they get both the old and the new size. Images are resized
                    // afterwards through UpdateWidthAndHeight.
                    sceneObj.LayoutChanged(ratio, Size, newViewPort);
                }
            }

            this.Size = newViewPort;
            this.UpdateWidthAndHeight(Size);
        }

        #endregion

        #region public properties

        /// <summary>
        /// Viewport size. It is set in the constructor, in UpdateViewPort and in Clone.
        /// </summary>
        public Size Size { get; private set; }

        /// <summary>
        /// MoveXPercent, MoveYPercent and ZoomPercent are stored by RecordImageOperateParam and
        /// replayed by the parameterless TransFormImage.
        /// </summary>
        public double MoveXPercent { get; set; }

        public double MoveYPercent { get; set; }

        public double ZoomPercent { get; set; }

        public Vector Translation
        {
            get { return translation; }
            set { translation = value; }
        }

        public double Scale
        {
            get { return scale; }
            set { scale = value; }
        }

        public bool IsRotation
        {
            get { return isRotation; }
            set { isRotation = value; }
        }

        public int ImageRotationAngle
        {
            get { return imageRotationAngle; }
            set { imageRotationAngle = value; }
        }

        public int RotateAngle
        {
            get { return rotateAngle; }
            set { rotateAngle = value; }
        }

        public bool IsInvertFlag
        {
            get { return isInvertFlag; }
            set { isInvertFlag = value; }
        }

        public bool IsHideROI
        {
            get { return isHideROI; }
            set { isHideROI = value; }
        }
        #endregion

        #region public methods
        /// <summary>
        /// Maps a point in view pixels to scene coordinates. It centres the point on the viewport
        /// with Y flipped, removes the zoom, maps back to canvas coordinates and subtracts the pan.
        /// </summary>
        public Point GetHitPoint(Point pointFromView)
        {
            // With a 400 by 300 viewport, the view point (300, 100) becomes (100, 50).
            Vector pointFromViewPort = ToViewPortPosition(new Vector(pointFromView.X, pointFromView.Y));

            // At scale 2 this gives (50, 25), which ToCanvasPosition turns into (250, 125).
            Vector pointFromImageBefore = pointFromViewPort / Scale;
           
            Vector pointFromCanvas = this.ToCanvasPosition(pointFromImageBefore);

            // With Translation (10, 5) the scene point is (240, 120).
            Vector pointFromScene = pointFromCanvas - Translation;
            
            return new Point(pointFromScene.X, pointFromScene.Y);
        }

        /// <summary>
        /// Moves the origin to the viewport centre and flips Y: x - width/2 and -y + height/2. The
        /// overload without a size uses the scene's own Size.
        /// </summary>
        public Vector ToViewPortPosition(Vector src, Size viewPort)
        {
            src.Y = -src.Y;
            return new Vector(src.X - viewPort.Width * 0.5, src.Y + viewPort.Height * 0.5);
        }

        public Vector ToViewPortPosition(Vector src)
        {
            src.Y = -src.Y;
            return new Vector(src.X - this.Size.Width * 0.5, src.Y + this.Size.Height * 0.5);
        }

        /// <summary>
        /// Flips Y and adds half the viewport size to both axes. Used after ToViewPortPosition, as
        /// in GetHitPoint, this gets back to top-left-origin coordinates.
        /// </summary>
        public Vector ToCanvasPosition(Vector src, Size viewPort)
        {
            src.Y = -src.Y;
            return new Vector(src.X + viewPort.Width * 0.5, src.Y + viewPort.Height * 0.5);
        }

        public Vector ToCanvasPosition(Vector src)
        {
            src.Y = -src.Y;
            return new Vector(src.X + this.Size.Width * 0.5, src.Y + this.Size.Height * 0.5);
        }

        /// <summary>
        /// Rotates src by rotateAngle degrees when isRotation is true. When it is false the angle
        /// becomes 0 and src comes back unchanged.
        /// </summary>
        public Vector ToRotatePosition(Vector src, bool isRotation, int rotateAngle)
        {
            int rotationFactor = 0;

            if (isRotation == true)
            {
                rotationFactor = 1;
            }
            double newValueX = 0;
            double newValueY = 0;

            // For 90 degrees, x' = y and y' = -x, so (1, 0) becomes (0, -1).
            newValueX = src.X * Math.Cos(rotationFactor * rotateAngle * Math.PI / 180) + src.Y * Math.Sin(rotationFactor * rotateAngle * Math.PI / 180);
            newValueY = -src.X * Math.Sin(rotationFactor * rotateAngle * Math.PI / 180) + src.Y * Math.Cos(rotationFactor * rotateAngle * Math.PI / 180);

            return new Vector(newValueX, newValueY);

        }
        //必须要处理scale
        public void DoPan(Vector delta)
        {
            //保存最近一次平移量
            this.translation = translation + delta/scale;

            // Images receive the raw screen delta through ImageMove. Other objects get MoveBy with
            // no delta, after translation has already been updated above.
            foreach (var sceneObj in this.sceneObjList)
            {
                if (sceneObj is SceneImg)
                {
                    ((SceneImg)sceneObj).ImageMove(delta);
                }
                else
                {
                    sceneObj.MoveBy();
                }
            }
        }

        /// <summary>
        /// Passes the move percentages to every image. Non-image objects and the scene's
        /// translation stay the same.
        /// </summary>
        public void SetImageMovePercent(double movePercentX, double movePercentY)
        {
            foreach (var sceneObj in this.sceneObjList)
            {
                if (sceneObj is SceneImg)
                {
                    ((SceneImg)sceneObj).SetImageMovePercent(movePercentX, movePercentY);
                }
            }
        }

        /// <summary>
        /// Multiplies the scale by delta and clamps it to 0.5 to 15. Each object then receives the
        /// scale from before the change, and the new value stays readable from Scale.
        /// </summary>
        public void DoScale(double delta)
        {
            double oldScale = this.scale;
            this.scale = this.scale * delta;

            // For example, 10 times 2 gives 20, which is clamped to 15. 0.6 times 0.5 gives 0.3,
            // which is raised to 0.5.
            if (this.scale < 0.5)
            {
                this.scale = 0.5;
            }

            if (this.scale > 15)
            {
                this.scale = 15;
            }

            // Every object is called, images and others alike, even when the clamp left the scale
            // unchanged.
            foreach (var sceneObj in this.sceneObjList)
            {
                sceneObj.ScaleBy(oldScale);
            }
        }

        /// <summary>
        /// Stores the window first, then applies it to the first image, so the stored values match
        /// what is shown.
        /// </summary>
        public void ApplyWWWL(double ww, double wl)
        {
            var sceneImg = this.GetSceneImage();

            this.WindowWidth = ww;
            this.WindowLevel = wl;

            sceneImg.ApplyWindowing(ww, wl);
        }

        //增加窗口旋转
        public void DoRotate(bool rotateFlag, int rotateAngle)
        {
            // Only -90, 90 and 180 send a rotate event to the images. RotateAngle, IsRotation and
            // ImageRotationAngle are not changed here.
            switch (rotateAngle)
            {
                case -90:
                    {
                        // 旋转左90度
                        UpdateClickEventState(ClickEventState.EventRotateLeft90);
                        break;
                    }
                case 90:
                    {
                        // 旋转右90度
                        UpdateClickEventState(ClickEventState.EventRotateRight90);
                        break;
                    }
                case 180:
                    {
                        // 旋转180度
                        UpdateClickEventState(ClickEventState.EventRotate180);
                        break;
                    }
                // Any other angle, such as 270 or 45, does nothing.
                default:
                    break;
            }
        }

        //图像反相
        public void DoInvert()
        {


            // Sends the invert event to every image. IsInvertFlag is not toggled here.
            UpdateClickEventState(ClickEventState.EventInvertImage);

        }

        public void DoRemove()
        {
            // 移除所有操作
            UpdateClickEventState(ClickEventState.EventRemoveAll);
        }

        public void DoReset()
        {
            // 重置
            UpdateClickEventState(ClickEventState.EventReset);
        }

        /// <summary>
        /// Sends the hide-ROI event to every image. IsHideROI is not changed here.
        /// </summary>
        public void DoHideROI()
        {
            UpdateClickEventState(ClickEventState.EventHideROI);
        }

        /// <summary>
        /// Only accepts values from -3 to 3. A value outside that range, such as 4, is ignored
        /// without an error, and the old value stays.
        /// </summary>
        public int SmoothOrSharperFlag
        {
            get { return smoothOrSharperFlag; }
            set
            {
                if (value >= -3 && value <= 3)
                {
                    smoothOrSharperFlag = value;
                }
            }
        }

        #region 处理平滑与锐化像素效果

        /// <summary>
        ///  图像平滑与锐化
        /// </summary>
        public void DoSmoothOrSharper()
        {
            // Replays the queued steps in the order AddSmoothOrSharper added them, each as a click
            // event sent to every image. The queue is then cleared, so a second call with nothing
            // new added does nothing.
            _smoothOrSharperStates.ForEach(
                new Action<UCPixelState>(
                    delegate (UCPixelState s)
                    {
                        this.SetSmoothOrSharper(s);
                    }
                    )
                );

            _smoothOrSharperStates.Clear();
        }

        #endregion

        /// <summary>
        /// Returns the live list, so objects a caller adds here skip the Parent assignment that the
        /// create methods do.
        /// </summary>
        public IList<SceneObj> SceneObjList
        {
            get { return sceneObjList; }
        }


        #endregion


        #region 中心与Dicom信息
        public double CenterX { get; set; }
        public double CenterY { get; set; }

        /// <summary>
        /// Filled by the create methods. Clone gives the new scene its own DicomInfo through
        /// DicomInfo.Clone.
        /// </summary>
        public DicomInfo DicomInfo { get; private set; }

        #endregion

        #region 克隆与图像操作
        public object Clone()
        {
            // Copies the view state and clones every object, re-parenting each clone to the new
            // scene. MoveXPercent, MoveYPercent, ZoomPercent, SmoothOrSharperFlag,
            // OrientationInfoList and the smooth and sharpen queue are not copied; the clone
            // starts with an empty queue.
            Scene scene = new Scene(this.Size);

            scene.DicomInfo = (DicomInfo)DicomInfo.Clone();
            scene.CenterX = this.CenterX;
            scene.CenterY = this.CenterY;
            scene.IsRotation = this.IsRotation;
            scene.Scale = this.Scale;
            // Writes the field directly. It also copies scene-level values such as DeltaScale and
            // DeltaTranslation, which only Clone touches in this class.
            scene.translation = this.Translation;
            scene.Size = this.Size;
            scene.DeltaScale = this.DeltaScale;
            scene.DeltaTranslation = this.DeltaTranslation;
            scene.ImageRotationAngle = this.ImageRotationAngle;
            scene.IsHideROI = this.IsHideROI;
            scene.IsInvertFlag = this.IsInvertFlag;
            scene.IsRotation = this.IsRotation;
            scene.RotateAngle = this.RotateAngle;
            scene.WindowLevel = this.WindowLevel;
            scene.WindowWidth = this.WindowWidth;

            // Clones are added in the original order, so GetSceneImage on the clone finds the
            // clone of the same first image. Each Clone result must be a SceneObj, because as
            // gives null otherwise.
            foreach (var obj in this.SceneObjList)
            {
                var newObj = obj.Clone() as SceneObj;

                newObj.Parent = scene;
                scene.SceneObjList.Add(newObj);
            }

            return scene;
        }

        /// <summary>
        /// Returns the first SceneImg in list order, or null when there is none. Callers that use
        /// the result straight away need an image to be present.
        /// </summary>
        public SceneImg GetSceneImage()
        {
            var sceneImgs = from s in this.SceneObjList.OfType<SceneImg>()
                           select s;

            return sceneImgs.FirstOrDefault();
        }

        /// <summary>
        /// Sends the first smooth and sharpen event at once, without going through the queue.
        /// </summary>
        public void DoSmooth()
        {
            UpdateClickEventState(ClickEventState.EventSmoothSharperOneForIt);
        }

        /// <summary>
        /// true queues PixelSmoothOrSharper_One and false queues PixelSmoothOrSharper_Two. Nothing
        /// is applied until DoSmoothOrSharper runs.
        /// </summary>
        public void AddSmoothOrSharper(bool isSmooth)
        {
            if (isSmooth)
            {
                _smoothOrSharperStates.Add(UCPixelState.PixelSmoothOrSharper_One);
            }
            else
            {
                _smoothOrSharperStates.Add(UCPixelState.PixelSmoothOrSharper_Two);
            }
        }

        /// <summary>
        /// Pending smooth and sharpen steps. It is replaced with an empty list whenever an image is
        /// created through CreateMyDicomRead.
        /// </summary>
        private List<UCPixelState> _smoothOrSharperStates { get; set; } = new List<UCPixelState>();

        //处理平滑与锐化像素
        private void SetSmoothOrSharper(UCPixelState pixelState)
        {
            // Maps the One state to EventSmoothSharperOneForIt and the Two state to
            // EventSmoothSharperTwoForIt. Any other state is ignored.
            switch (pixelState)
            {
                case UCPixelState.PixelSmoothOrSharper_Two:
                    {
                        UpdateClickEventState(ClickEventState.EventSmoothSharperTwoForIt);

                        break;
                    }
                case UCPixelState.PixelSmoothOrSharper_One:
                    {
                        UpdateClickEventState(ClickEventState.EventSmoothSharperOneForIt);
                        break;
                    }
                default:
                    break;
            }
        }

        /// <summary>
        /// Sends the click state to every image in list order. The Do methods above all go through
        /// here.
        /// </summary>
        public void UpdateClickEventState(ClickEventState state)
        {
            var sceneImgs = from s in SceneObjList
                            where s is SceneImg
                            select s;

            foreach (SceneImg sImg in sceneImgs)
            {
                sImg.UpdateClickEventState(state);
            }
        }

        /// <summary>
        /// Sends the mouse state to every image, in the same way as UpdateClickEventState.
        /// </summary>
        public void UpdateMouseEventState(MouseEventState state)
        {
            var sceneImgs = from s in SceneObjList
                            where s is SceneImg
                            select s;

            foreach (SceneImg sImg in sceneImgs)
            {
                sImg.UpdateMouseEventState(state);
            }
        }

        /// <summary>
        /// The callback is attached to every image in the scene. It is removed with the matching
        /// Subtract method.
        /// </summary>
        public void AddDrawBezierCPRPointsCallback(Action<IEnumerable<System.Windows.Point>> callback)
        {
            var sceneImgs = from s in SceneObjList
                            where s is SceneImg
                            select s;

            foreach (SceneImg sImg in sceneImgs)
            {
                sImg.AddDrawBezierCPRPointsCallback(callback);
            }
        }

        /// <summary>
        /// Attaches the callback to each image present now. SubtractCPRPointsCallback removes it
        /// the same way.
        /// </summary>
        public void AddDrawCPRPointsCallback(Action<IEnumerable<System.Windows.Point>> callback)
        {
            var sceneImgs = from s in SceneObjList
                            where s is SceneImg
                            select s;

            foreach (SceneImg sImg in sceneImgs)
            {
                sImg.AddDrawCPRPointsCallback(callback);
            }
        }

        public void AddDrawDirectionPointsCallback(Action<IEnumerable<System.Windows.Point>> callback)
        {
            var sceneImgs = from s in SceneObjList
                            where s is SceneImg
                            select s;

            foreach (SceneImg sImg in sceneImgs)
            {
                sImg.AddDrawDirectionPointsCallback(callback);
            }
        }

        /// <summary>
        /// Passes the rectangle position callback to every image.
        /// </summary>
        public void UpdateRectanglePositionCallback(Action<RectanglePosition> callback)
        {
            var sceneImgs = from s in SceneObjList
                            where s is SceneImg
                            select s;

            foreach (SceneImg sImg in sceneImgs)
            {
                sImg.UpdateRectanglePositionCallback(callback);
            }
        }

        public void SubtractCPRPointsCallback(Action<IEnumerable<Point>> callback)
        {
            var sceneImgs = from s in SceneObjList
                            where s is SceneImg
                            select s;

            foreach (SceneImg sImg in sceneImgs)
            {
                sImg.SubtractCPRPointsCallback(callback);
            }
        }

        public void SubtractBezierCPRPointsCallback(Action<IEnumerable<Point>> callback)
        {
            var sceneImgs = from s in SceneObjList
                            where s is SceneImg
                            select s;

            foreach (SceneImg sImg in sceneImgs)
            {
                sImg.SubtractBezierCPRPointsCallback(callback);
            }
        }

        public void SubtractDirectionPointsCallback(Action<IEnumerable<Point>> callback)
        {
            var sceneImgs = from s in SceneObjList
                            where s is SceneImg
                            select s;

            foreach (SceneImg sImg in sceneImgs)
            {
                sImg.SubtractDirectionPointsCallback(callback);
            }
        }

        /// <summary>
        /// TransferImageWithMouse and StopImageOperation are both sent to every image.
        /// </summary>
        public void TransferImageWithMouse()
        {
            var sceneImgs = from s in SceneObjList
                            where s is SceneImg
                            select s;

            foreach (SceneImg sImg in sceneImgs)
            {
                sImg.TransferImageWithMouse();
            }
        }

        public void StopImageOperation()
        {
            var sceneImgs = from s in SceneObjList
                            where s is SceneImg
                            select s;

            foreach (SceneImg sImg in sceneImgs)
            {
                sImg.StopImageOperation();
            }

        }
        /// <summary>
        /// 设置位置信息的是否显示，在影像数据导入时进行设置
        /// </summary>
        /// <param name="visible"></param>
        public void SetPositionVisible(bool visible)
        {
            var sceneImgs = from s in SceneObjList
                            where s is SceneImg
                            select s;

            foreach (SceneImg sImg in sceneImgs)
            {
                sImg.PositionInfoVisibility = visible;
            }
        }

        /// <summary>
        /// Each pass of the loop calls SetPositionVisible(true), which itself shows labels on all
        /// images, before setting this image's label texts. With no images, nothing changes.
        /// </summary>
        public void SetPositionInfo(string left, string right, string top, string bottom)
        {
            var sceneImgs = from s in SceneObjList
                            where s is SceneImg
                            select s;

            foreach (SceneImg sImg in sceneImgs)
            {
                SetPositionVisible(true);
                sImg.SetPositionInfo(left, right, top, bottom);
            }
        }

        public void SetPositionInfoByOrientation(double[] positionValue)
        {
            // Rebuilds OrientationInfoList from the values before any image is updated. The images
            // then read the list built by this call.
            SetImagePosition(positionValue);

            var sceneImgs = from s in SceneObjList
                            where s is SceneImg
                            select s;

            foreach (SceneImg sImg in sceneImgs)
            {
                if (OrientationInfoList.Count > 0)
                {
                    SetPositionVisible(true);
                    sImg.SetPositionInfo(OrientationInfoList[0], OrientationInfoList[1], OrientationInfoList[2], OrientationInfoList[3]);
                }
            }
        }

        //将字符串中的double参数解析
        private double[] GetDoubleValue(string originalStr)
        {
            // Splits a backslash-separated multi-value string, as DICOM stores several values in
            // one element, into doubles.
            double[] doubleValue;
            string[] strValue = originalStr.Split(new char[] { '\\' });
            doubleValue = new double[strValue.Length];
            for (int i = 0; i < strValue.Length; i++)
            {
                double parsed = 0;
                // TryParse uses the current culture and leaves 0 when parsing fails, so
                // "1\\x\\0.5" gives [1, 0, 0.5], and an empty string gives [0].
                double.TryParse(strValue[i], out parsed);
                doubleValue[i] = parsed;
            }

            return doubleValue;
        }

        //找出角度系数最大的索引值
        private int FindMaxIndex(double[] value)
        {
            // Returns the index of the value with the largest absolute value. An empty array makes
            // First throw.
            int maxIndex = 0;

            double maxMagnitude = Math.Abs(value.First());

            for (int i = 0; i < value.Length; i++)
            {
                // The strict comparison keeps the earlier index on a tie, so [0.2, -0.9, 0.9]
                // gives 1.
                if (maxMagnitude < Math.Abs(value[i]))
                {
                    maxMagnitude = Math.Abs(value[i]);
                    maxIndex = i;
                }
            }

            return maxIndex;
        }

        /// <summary>
        /// Four labels in the order left, top, bottom, right, or four "*" when too few values were
        /// given. Each call to SetImagePosition replaces the list.
        /// </summary>
        public List<string> OrientationInfoList { get; set; }

        //设置图像的位置信息，用于前期的暂时需求
        private void SetImagePosition(double[] positionValue)
        {
            string left = "";
            string right = "";
            string top = "";
            string bottom = "";

            OrientationInfoList = new List<string>();

            // More than three values are needed. The first three form the row vector, and every
            // value after them forms the column vector, so its length can vary.
            if (positionValue.Count() > 3)
            {
                List<double> rowValue = positionValue.Take(3).ToList();
                List<double> columnValue = positionValue.Skip(3).ToList();
                // Each vector's dominant axis, with the sign of that component, chooses the
                // labels.
                int rowIndex = FindMaxIndex(rowValue.ToArray());

                int columnIndex = FindMaxIndex(columnValue.ToArray());


                // If columnIndex equals rowIndex, for example both 0, no inner branch matches and
                // all four labels stay empty strings.
                switch (rowIndex)
                {
                    case 0:
                        {
                            if (rowValue[rowIndex] > 0)
                            {
                                // The if and the later if are separate chains, but columnIndex has
                                // one value, so at most one block runs. A dominant component of
                                // exactly 0 matches neither sign test.
                                if (columnIndex == 1 && columnValue[columnIndex] > 0)
                                {
                                    left = "R";
                                    right = "P";
                                    top = "L";
                                    bottom = "A";
                                }
                                else if (columnIndex == 1 && columnValue[columnIndex] < 0)
                                {
                                    left = "R";
                                    right = "A";
                                    top = "L";
                                    bottom = "P";

                                }
                                if (columnIndex == 2 && columnValue[columnIndex] > 0)
                                {
                                    left = "R";
                                    right = "H";
                                    top = "L";
                                    bottom = "F";
                                }
                                else if (columnIndex == 2 && columnValue[columnIndex] < 0)
                                {
                                    left = "R";
                                    right = "F";
                                    top = "L";
                                    bottom = "H";

                                }
                            }
                            else
                            {
                                if (columnIndex == 1 && columnValue[columnIndex] > 0)
                                {
                                    left = "L";
                                    right = "P";
                                    top = "R";
                                    bottom = "A";
                                }
                                else if (columnIndex == 1 && columnValue[columnIndex] < 0)
                                {
                                    left = "L";
                                    right = "A";
                                    top = "R";
                                    bottom = "P";

                                }
                                if (columnIndex == 2 && columnValue[columnIndex] > 0)
                                {
                                    left = "L";
                                    right = "H";
                                    top = "R";
                                    bottom = "F";
                                }
                                else if (columnIndex == 2 && columnValue[columnIndex] < 0)
                                {
                                    left = "L";
                                    right = "F";
                                    top = "R";
                                    bottom = "H";

                                }
                            }
                            break;
                        }
                    case 1:
                        {
                            if (rowValue[rowIndex] > 0)
                            {
                                if (columnIndex == 0 && columnValue[columnIndex] > 0)
                                {
                                    left = "A";
                                    right = "L";
                                    top = "P";
                                    bottom = "R";
                                }
                                else if (columnIndex == 0 && columnValue[columnIndex] < 0)
                                {
                                    left = "A";
                                    right = "R";
                                    top = "P";
                                    bottom = "L";

                                }
                                if (columnIndex == 2 && columnValue[columnIndex] > 0)
                                {
                                    left = "A";
                                    right = "H";
                                    top = "P";
                                    bottom = "F";
                                }
                                else if (columnIndex == 2 && columnValue[columnIndex] < 0)
                                {
                                    left = "A";
                                    right = "F";
                                    top = "P";
                                    bottom = "H";

                                }
                            }
                            else
                            {
                                if (columnIndex == 0 && columnValue[columnIndex] > 0)
                                {
                                    left = "P";
                                    right = "L";
                                    top = "A";
                                    bottom = "R";
                                }
                                else if (columnIndex == 0 && columnValue[columnIndex] < 0)
                                {
                                    left = "P";
                                    right = "R";
                                    top = "A";
                                    bottom = "L";

                                }
                                if (columnIndex == 2 && columnValue[columnIndex] > 0)
                                {
                                    left = "P";
                                    right = "H";
                                    top = "A";
                                    bottom = "F";
                                }
                                else if (columnIndex == 2 && columnValue[columnIndex] < 0)
                                {
                                    left = "P";
                                    right = "F";
                                    top = "A";
                                    bottom = "H";

                                }
                            }
                            break;
                        }
                    case 2:
                        {
                            if (rowValue[rowIndex] > 0)
                            {
                                if (columnIndex == 0 && columnValue[columnIndex] > 0)
                                {
                                    left = "F";
                                    right = "L";
                                    top = "H";
                                    bottom = "R";
                                }
                                else if (columnIndex == 0 && columnValue[columnIndex] < 0)
                                {
                                    left = "F";
                                    right = "R";
                                    top = "H";
                                    bottom = "L";

                                }
                                if (columnIndex == 1 && columnValue[columnIndex] > 0)
                                {
                                    left = "F";
                                    right = "P";
                                    top = "H";
                                    bottom = "A";
                                }
                                else if (columnIndex == 1 && columnValue[columnIndex] < 0)
                                {
                                    left = "F";
                                    right = "A";
                                    top = "H";
                                    bottom = "P";

                                }
                            }
                            else
                            {
                                if (columnIndex == 0 && columnValue[columnIndex] > 0)
                                {
                                    left = "H";
                                    right = "L";
                                    top = "F";
                                    bottom = "R";
                                }
                                else if (columnIndex == 0 && columnValue[columnIndex] < 0)
                                {
                                    left = "H";
                                    right = "R";
                                    top = "F";
                                    bottom = "L";

                                }
                                if (columnIndex == 1 && columnValue[columnIndex] > 0)
                                {
                                    left = "H";
                                    right = "P";
                                    top = "F";
                                    bottom = "A";
                                }
                                else if (columnIndex == 1 && columnValue[columnIndex] < 0)
                                {
                                    left = "H";
                                    right = "A";
                                    top = "F";
                                    bottom = "P";
                                }
                            }
                            break;
                        }
                }
                // Row [1, 0, 0] with column [0, 1, 0] gives rowIndex 0 positive and columnIndex 1
                // positive, so left R, right P, top L, bottom A, stored as [R, L, A, P].
                OrientationInfoList.Add(left); OrientationInfoList.Add(top); OrientationInfoList.Add(bottom); OrientationInfoList.Add(right);
            }
            else
            {
                // Three values or fewer give four "*" labels.
                OrientationInfoList.Add("*"); OrientationInfoList.Add("*"); OrientationInfoList.Add("*"); OrientationInfoList.Add("*");
            }
        }

        //中键鼠标按下时
        public void AddCursorChangedEvent(Action<OperateState, MouseEventArgs> callback)
        {
            // Passes the cursor callback to every image present now.
            var sceneImgs = from s in SceneObjList
                            where s is SceneImg
                            select s;

            foreach (SceneImg sImg in sceneImgs)
            {
                sImg.AddCursorChangedEvent(callback);
            }
        }
        #endregion
        /// <summary>
        /// Only the member names are used: ToString writes MONOCHROME2 or RGB into the
        /// PhotometricInterpretation tag.
        /// </summary>
        public enum PhotometricInterpretations
        {
            MONOCHROME1,
            MONOCHROME2,
            Palette,
            RGB,
            HSV,
            ARGB,
            CMYK
        }
    }
}
