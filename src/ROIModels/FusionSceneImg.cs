/*
 * Wraps one DICOM dataset as a WPF Image in a fused scene. The constructor renders a frame into a
 * bitmap, stores the decoded pixel array and window values, and hooks FitCanvas so the image is
 * sized and centred when attached to a canvas. Windowing, inversion and smooth/sharpen requests
 * rebuild the bitmap from the dataset through CreateBitMapSource. Once UpdateImageSource has
 * supplied MPR pixel data, ApplyWindowing re-windows that DicomImage instead. Rotation, reset and
 * fitting keep ImageWidth, ImageHeight and LeftTopPoint in step with the parent's scale and angle,
 * and TryGetHuValue maps a screen point back through both to a raw pixel.
 */
using Dicom;
using Dicom.Imaging;
using Dicom.IO.Buffer;
using MelveVanRenderer;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ViewerControlLayout.Helpers;
using FusionSubstrate.Fuser;

namespace ViewerControlLayout.ROIModels {
    /// <summary>
    /// The constructor adds one Image visual. GetUserControl takes the last visual while FitCanvas,
    /// SmoothOrSharperBy and the position code take the first, so both lookups must reach that same
    /// Image.
    /// </summary>
    public class FusionSceneImg : FusionSceneObj {

        /// <summary>
        /// Shared by reference: ApplyWindowing's dataset path writes window tags into it, Clone
        /// hands the same instance to the copy, and every rebuild and HU lookup reads from it.
        /// </summary>
        public DicomDataset DicomDataSet { get; set; }                     // stored dicomobj                          

        /// <summary>
        /// Stays null until UpdateImageSource receives MprPixelData; ApplyWindowing uses this to
        /// pick between re-windowing this image and rebuilding from the dataset.
        /// </summary>
        private DicomImage _dicomImage = null;
        /// <summary>
        /// Holds the byte length of the frame read by the last bitmap build, not the size of one
        /// pixel; a 512 by 512 frame with 16-bit samples gives 524288.
        /// </summary>
        public int pixelSizeInBytes;
        /// <summary>
        /// Set by the bitmap builders when PixelRepresentation is 1. Smoothing and sharpening work
        /// on copies, so this keeps the unfiltered samples. Neither array is cleared when the other
        /// one is set.
        /// </summary>
        public short[] OriginalImageSigned;
        /// <summary>
        /// Set for unsigned data with one sample per pixel, whatever BitsAllocated is; RGB frames
        /// leave it untouched.
        /// </summary>
        public ushort[] OriginalImageUnSigned;
        /// <summary>
        /// The defaults are read once in the constructor. The current pair is rewritten by every
        /// dataset-based build, in the same rescaled units as the dataset's WindowCenter, and is
        /// not touched by ApplyWindowing's MPR path.
        /// </summary>
        public double wwDefault = 0;
        public double wlDefault = 0;
        public double wwCurrent = 0;
        public double wlCurrent = 0;
        private bool _isInvertFlag = false;
        /// <summary>
        /// A positive value is the number of 3x3 mean passes and a negative value is the number of
        /// sharpen passes; -2 means two sharpen passes and 0 means none. It persists across
        /// rebuilds.
        /// </summary>
        private int _smoothOrSharperFlag = 0;
        /// <summary>
        /// Both are copies of Parent.RotateAngle and Parent.ImageRotationAngle taken in RotateBy.
        /// The second one decides when width and height swap.
        /// </summary>
        private int angleRotation = 0;
        private int imageAngleRotation = 0;

        public FusionSceneImg(DicomDataset dicomObj) {
            // 添加Image控件
            Visuals.Add(FusionSceneObj.Create<Image>(new Vector(0, 0), true));

            // 生成单张图片时候绑定该次函数
            BeforeAttachTo = new Action<Canvas>(FitCanvas);
            DicomDataSet = dicomObj;

            // Besides returning the bitmap, this call sets wwCurrent, wlCurrent, pixelSizeInBytes
            // and one of the original-image arrays. _isInvertFlag is still false at this point.
            var imgSource = CreateFusionFakeBitmapSource(dicomObj, _isInvertFlag);
            var imageObj = GetUserControl();

            imageObj.Source = imgSource;
            // Unlike the TryGet reads inside the builders, these reads take no default, so the
            // dataset must carry both window tags.
            wwDefault = DicomDataSet.GetSingleValue<double>(DicomTag.WindowWidth);
            wlDefault = DicomDataSet.GetSingleValue<double>(DicomTag.WindowCenter);
        }

        /// <summary>
        /// 获取图像Dataset引用 (此类专用方法)
        /// </summary>
        /// <returns></returns>
        public DicomDataset GetDatasetByRef() {
            // Returns the instance itself, so edits made by the caller show up in the next rebuild
            // or HU lookup.
            return DicomDataSet;
        }

        /// <summary>
        /// 获取用来暂存图像数据的实际对象
        /// </summary>
        /// <returns></returns>
        public DicomImageDto GetOriginalImageDto() {
            return DicomImageDto.ReadFrom(DicomDataSet);
        }

        /// <summary>
        /// Reads the PixelSpacing string, strips trailing NUL padding, splits it on backslashes and
        /// returns the first value. It returns 0.0 when the tag is missing, holds fewer than two
        /// values or fails to parse. For example, "0.488281\0.488281" gives 0.488281. Parsing uses
        /// the invariant culture, so the decimal point is read the same in every locale.
        /// </summary>
        public double GetPixelSpacingRow() {
            string spacing;
            var res = 0.0;
            if(DicomDataSet.TryGetString(DicomTag.PixelSpacing, out spacing)) {
                var trimmed = spacing.TrimEnd('\0');
                var values = trimmed.Split('\\');
                if(values.Length >= 2 && double.TryParse(values[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out res)) {
                    return res;
                }
            }
            return 0.0;
        }

        /// <summary>
        /// 用于在界面上显示当前像素的海氏单位
        /// </summary>
        /// <param name="coordinate"></param>
        /// <returns></returns>
        public string GetHuValue(Point coordinate) {
            // Canvas coordinates go through GetAbsPosition before the lookup. "*" is shown
            // whenever the point lies outside the image or the frame cannot be decoded.
            var pos = GetAbsPosition(new Vector(coordinate.X, coordinate.Y));
            var huValue = (short)0;
            var tryRes = TryGetHuValue(new Point(pos.X, pos.Y), out huValue);

            return tryRes ? huValue.ToString() : "*";

        }

        #region 窗宽窗位调整相关
        public void ApplyWindowing(double ww, double wl) {
            var imageObj = GetUserControl();

            // _dicomImage exists only after UpdateImageSource with pixel data has run. Otherwise
            // the window is written to the dataset, from which the bitmap is made.
            if (_dicomImage != null) {
                _dicomImage.WindowWidth = ww;
                // Shifted as in UpdateImageSource, which made _dicomImage from the offset data.
                _dicomImage.WindowCenter = wl - 32768;
                // Neither the invert flag nor the smooth/sharpen flag is applied on this path, and
                // wwCurrent and wlCurrent keep their previous values.
                imageObj.Source = _dicomImage.RenderImage().AsWriteableBitmap();
            }
            else {
                // Writing into the shared dataset makes the new window stick for later inversion,
                // smoothing and clones. The rebuild then reads the tags back and refreshes
                // wwCurrent and wlCurrent.
                DicomDataSet.AddOrUpdate(DicomTag.WindowWidth, ww);
                DicomDataSet.AddOrUpdate(DicomTag.WindowCenter, wl);
                var imgSource = this.CreateBitMapSource(DicomDataSet, this._isInvertFlag);
                imageObj.Source = imgSource;
            }

        }
        /// <summary>
        /// 用来更新Dicom图像, 只用于更新此图片, 此方法用于更新第0帧
        /// </summary>
        /// <param name="pixelData"></param>
        /// <param name="ww"></param>
        /// <param name="wl">显示的wc为-32768 + 窗位</param>
        public void UpdateImageSource(MprPixelData pixelData, double ww, double wl) {
            var buffer = new MemoryByteBuffer(pixelData.Data);
            // Only data whose modality equals PT_MODALITY uses the PT factory extension; every
            // other modality uses the standard factory.
            var dicomPixelData = DicomFuserInfo.GetDcmModality(this.DicomDataSet).Equals(DicomFuserInfo.PT_MODALITY) ?
                DicomPixelDataFactoryExtension.CreateDicomPixelDataForPt(pixelData.Width, pixelData.Height, pixelData.BPP) :
                DicomPixelDataFactory.CreateDicomPixelData(pixelData.Width, pixelData.Height, pixelData.BPP);

            dicomPixelData.AddFrame(buffer);
            // Keeping this image lets later ApplyWindowing calls re-window the MPR data without
            // going back to the dataset.
            _dicomImage = new DicomImage(dicomPixelData.Dataset);
            _dicomImage.WindowWidth = ww;
            _dicomImage.WindowCenter = wl - 32768;

            var imageObj = GetUserControl();
            imageObj.Source = _dicomImage.RenderImage().AsWriteableBitmap();
        }

        /// <summary>
        /// 用来更新Dicom图像, 只用于更新此图片
        /// </summary>
        /// <param name="imageSource"></param>
        public void UpdateImageSource(BitmapSource imageSource) {
            // Only the displayed source changes. The dataset, _dicomImage and the pixel arrays
            // stay as they were, so the next ApplyWindowing, InvertBy or SmoothOrSharperBy
            // replaces this bitmap.
            var imageObj = GetUserControl();
            imageObj.Source = imageSource;
        }

        #endregion

        /// <summary>
        /// 用于获取 typeof(System.Windows.Controls.Image) 的 usercontrol
        /// </summary>
        /// <returns></returns>
        public Image GetUserControl() {
            // The "as" cast yields null if the last visual is not an Image, and every caller
            // dereferences the result.
            return Visuals.Last().VisualElement as System.Windows.Controls.Image;
        }

        /// <summary>
        /// 更新cav后, 重新计算image的最优尺寸
        /// </summary>
        /// <param name="newViewPort"></param>
        /// <returns></returns>
        public Size CalculateImageSize(Size newViewPort) {
            var imgObj = this.GetUserControl();
            var imgSource = imgObj.Source;

            var scaleWidth = newViewPort.Width / imgSource.Width;
            var scaleHeight = newViewPort.Height / imgSource.Height;

            var minScale = Math.Min(scaleWidth, scaleHeight);
            var newImgWidth = imgSource.Width * minScale;
            var newImgHeight = imgSource.Height * minScale;

            return new Size(newImgWidth, newImgHeight);
        }

        /// <summary>
        /// Makes the Image a square whose side is the source's shorter side times the smaller
        /// canvas-to-side ratio, centres it, and then scales it by Parent.Scale. For a 512 by 512
        /// source on an 800 by 600 canvas, minScale is 600/512, so the Image is 600 by 600 with
        /// offsets 100 and 0.
        /// </summary>
        private void FitCanvas(Canvas host) {
            var available = new Size(host.Width, host.Height);
            //将image图匹配到canvas中
            var root = Visuals.First(v => v.VisualElement is System.Windows.Controls.Image);
            var imag = root.VisualElement as Image;

            #region 根据实际情况来判断是用源宽度还是用源高度
            var shorterLength = 0.0;
            var imgSrc = imag.Source;
            if(imgSrc.Width < imgSrc.Height) {
                shorterLength = imgSrc.Width;
            }
            else {
                shorterLength = imgSrc.Height;
            }
            #endregion

            //外层宽：图像高 = Viewer宽：图像宽
            //这样绑定的图像，从视觉上最长的比例就是Viewer宽，最窄的比例是Viewer高
            //用相对比例值乘Viewer的Rect值，就可以设置Imag的大小了
            var scaleWidth = available.Width / shorterLength;
            var scaleHeight = available.Height / shorterLength;
            var minScale = Math.Min(scaleWidth, scaleHeight);

            imag.Width = shorterLength * minScale;
            imag.Height = shorterLength * minScale;

            // The offsets are taken before the Parent.Scale multiplication, so the centring
            // applies to scale 1.
            var offsetWidth = (available.Width - imag.Width) * 0.5;
            var offsetHeight = (available.Height - imag.Height) * 0.5;

            root.TranslationPoint = new Vector(offsetWidth, offsetHeight);

            //这里存在问题 在原来的框架里所有可视化元素的尺寸都是由canvas提供
            //实际应用的时候，用户需要根据Viewer缩放光栅图的时候
            //由于这里采用 width,Height的方式设置Source-image的大小，造成线性插值结果
            //当用户在拉伸之后，需要改回原来大小的时候，逻辑上需要对这里进行补偿：放大Parent.Scale倍
            imag.Height *= Parent.Scale;
            imag.Width *= Parent.Scale;

            // These are accessed through the FusionSceneObj type, so they are shared by all scene
            // objects and the image fitted last sets them. In the example above, Rate = 512 / 600
            // ≈ 0.853.
            FusionSceneObj.Rate = shorterLength / host.Height;
            FusionSceneObj.OffsetWidth = offsetWidth;
            FusionSceneObj.OffsetHeight = offsetHeight;

            // UpdateImageInfo divides by Parent.Scale again, so ImageWidth and ImageHeight store
            // the unscaled fitted size.
            UpdateImageInfo(Visuals.First(ele => ele.VisualElement is System.Windows.Controls.Image).TranslationPoint, imag.Width, imag.Height);
        }

        /// <summary>
        /// Replaces any existing RenderTransform with a single rotation about the Image centre. The
        /// rotation uses the parent's image angle, not the isRotation argument.
        /// </summary>
        public override void RotateBy(bool isRotation) {
            AngleRotation = this.Parent.RotateAngle;
            this.ImageAngleRotation = this.Parent.ImageRotationAngle;
            var imgObj = Visuals.Last().VisualElement as System.Windows.Controls.Image;
            imgObj.RenderTransformOrigin = new System.Windows.Point(0.5, 0.5);
            RotateTransform rotateTransform = new RotateTransform(this.Parent.ImageRotationAngle);
            TransformGroup transformGroup = new TransformGroup();
            transformGroup.Children.Add(rotateTransform);
            imgObj.RenderTransform = transformGroup;
            this.UpdateImageInfo(Visuals.First(ele => ele.VisualElement is System.Windows.Controls.Image).TranslationPoint, imgObj.Width, imgObj.Height);
        }

        public void UpdateImageInfo(Vector translationPoint, double width, double height) {
            // LeftTopPoint is computed from the ImageWidth and ImageHeight stored before this
            // call, because both are replaced only afterwards.
            LeftTopPoint = GetRotationImageVertex(translationPoint, ImageWidth, ImageHeight, this.Parent.ImageRotationAngle);
            // For 90 and 270 degree turns the on-screen box swaps sides. A 600 by 400 Image turned
            // 90 degrees at scale 2 stores ImageWidth 200 and ImageHeight 300.
            if(this.Parent.ImageRotationAngle % 180 != 0)
                ExchangeWidthAndHeight(ref width, ref height);
            this.ImageWidth = width / Parent.Scale;
            this.ImageHeight = height / Parent.Scale;
        }

        /// <summary>
        /// Builds the four unscaled corners from the first visual's translation point. For 0 or 180
        /// degrees it returns the top-left corner. Otherwise it rotates the bottom-left corner when
        /// angle is positive and the top-right corner when it is not, then converts the result with
        /// GetAbsPosition.
        /// </summary>
        public Vector GetRotationVertex(Vector ve, int angle) {
            var imgObj = this.GetUserControl();
            var imgWidth = imgObj.Width / Parent.Scale;
            var imgHeight = imgObj.Height / Parent.Scale;
            List<Vector> cornerList = new List<Vector>();
            Vector leftTop = Visuals.First().TranslationPoint;
            cornerList.Add(leftTop);
            cornerList.Add(leftTop + new Vector(imgWidth, 0));
            cornerList.Add(leftTop + new Vector(imgWidth, imgHeight));
            cornerList.Add(leftTop + new Vector(0, imgHeight));
            Vector vertex = new Vector(0, 0);
            if(this.ImageAngleRotation % 180 == 0) {
                vertex = cornerList[0];
            }
            else {
                if(angle > 0) {
                    vertex = GetRotatePosition(cornerList[3]);
                }
                else
                    vertex = GetRotatePosition(cornerList[1]);
            }
            return GetAbsPosition(vertex);
        }

        public override void ResetBy() {
            // The old scale must be captured before Parent.Scale is reset, because the resize
            // below divides by it. A width of 1200 at scale 2 returns to 600.
            var oldScale = Parent.Scale;
            Parent.Scale = 1.0;
            Parent.Translation = new Vector(0, 0);
            var imgObj = GetUserControl();
            imgObj.Width *= Parent.Scale / oldScale;
            imgObj.Height *= Parent.Scale / oldScale;
            // Only the parent's image rotation is restored, so any other transform previously set
            // on the Image is dropped.
            imgObj.RenderTransformOrigin = new System.Windows.Point(0.5, 0.5);
            RotateTransform rotateTransform = new RotateTransform(this.Parent.ImageRotationAngle);
            TransformGroup transformGroup = new TransformGroup();
            transformGroup.Children.Add(rotateTransform);
            imgObj.RenderTransform = transformGroup;

            UpdatePosition(Visuals.First());
        }

        public void InvertBy(bool flag) {
            // The rebuild reads the dataset's current window and the smooth flag too. The 8-bit
            // grey and RGB branches do not take IsInvert, so the flag changes nothing for them.
            this._isInvertFlag = flag;
            var imgSource = this.CreateBitMapSource(DicomDataSet, this._isInvertFlag);
            var imageObj = GetUserControl();
            imageObj.Source = imgSource;
        }

        public void SmoothOrSharperBy(int flag) {
            // Filtering happens inside ImageDataSigned and ImageDataUnSigned, so the flag affects
            // only 16-bit grey data.
            _smoothOrSharperFlag = flag;
            var imgSource = CreateBitMapSource(DicomDataSet, this._isInvertFlag);

            var root = Visuals.First();
            var imageObj = root.VisualElement as Image;
            imageObj.Source = imgSource;
        }

        /// <summary>
        /// 创建位图源
        /// </summary>
        /// <returns></returns>
        public BitmapSource CreateBitMapSource(DicomDataset dicomDataSet, bool IsInvert = false) {
            BitmapSource imgSource = null;
            ushort width = 0; //图像宽度    
            ushort rows = 0; // 图像高度
            double windowWidth = 0; // dicom ww
            double wl = 0;//dicom wl
            double resInt = 0;
            double resSlope = 1;
            ushort pixelRepresentation = 0; //数据是否有符号   
            string photoInterpretation = ""; // MONOCHROME2  
            ushort samplesPerPixel = 1;
            ushort bitsAllocated = 0;

            DicomImage dicomImage = new DicomImage(dicomDataSet, 0);
            // A single-frame dataset uses frame 0. Any dataset with two or more frames uses frame
            // index 1.
            var data = dicomImage.PixelData.NumberOfFrames < 2 ? dicomImage.PixelData.GetFrame(0).Data : dicomImage.PixelData.GetFrame(1).Data; //图像数据     

            //获取图像的宽度
            width = dicomDataSet.GetSingleValue<ushort>(DicomTag.Columns);
            //获取图像的高度
            rows = dicomDataSet.GetSingleValue<ushort>(DicomTag.Rows);

            double v_temp;
            if(dicomDataSet.TryGetSingleValue<double>(DicomTag.RescaleIntercept, out v_temp))
                resInt = v_temp;

            if(dicomDataSet.TryGetSingleValue<double>(DicomTag.RescaleSlope, out v_temp))
                resSlope = v_temp;

            if(dicomDataSet.TryGetSingleValue<double>(DicomTag.WindowCenter, out v_temp))
                wl = v_temp;

            if(dicomDataSet.TryGetSingleValue<double>(DicomTag.WindowWidth, out v_temp))
                windowWidth = v_temp;

            ushort v1_temp;
            if(dicomDataSet.TryGetSingleValue<ushort>(DicomTag.PixelRepresentation, out v1_temp))
                pixelRepresentation = v1_temp;

            string v2_temp;
            if(dicomDataSet.TryGetString(DicomTag.PhotometricInterpretation, out v2_temp))
                photoInterpretation = v2_temp.TrimEnd('\0');

            if(dicomDataSet.TryGetSingleValue<ushort>(DicomTag.SamplesPerPixel, out v1_temp))
                samplesPerPixel = v1_temp;

            if(dicomDataSet.TryGetSingleValue<ushort>(DicomTag.BitsAllocated, out v1_temp))
                bitsAllocated = v1_temp;

            // Count() here is the LINQ count over the frame's byte array, i.e. its length in
            // bytes.
            this.pixelSizeInBytes = data.Count();

            // Rescale intercept divided by slope gives the stored-value offset of the window. With
            // intercept -1024, slope 1 and center 40, storedLevel = 40 - (-1024) = 1064 in stored units.
            double rescaleOffset = resInt / resSlope;
            double storedLevel = wl - rescaleOffset;
            this.wwCurrent = windowWidth;
            this.wlCurrent = wl;

            if(pixelRepresentation == 1) {
                // The array always has width*rows entries. Math.Min copies no more than fits, so a
                // short frame leaves trailing zeros and a long one is cut off.
                short[] temp = new short[width * rows];

                Buffer.BlockCopy(data, 0, temp, 0, Math.Min(data.Length, temp.Length * sizeof(short)));
                imgSource = ImageDataSigned(width, rows, PixelFormats.Gray8, storedLevel, windowWidth, temp, IsInvert);
                this.OriginalImageSigned = temp;
            }
            else {
                if(samplesPerPixel == 1) {
                    ushort[] temp = new ushort[width * rows];

                    // For 8-bit samples the ushort array only carries raw bytes.
                    // BitmapSource.Create reads its first width*rows bytes with a stride of width.
                    Buffer.BlockCopy(data, 0, temp, 0, Math.Min(data.Length, temp.Length * sizeof(ushort)));

                    // 8-bit samples keep their bytes in order in the array and are shown as they
                    // are; 16-bit samples are windowed into 8-bit grey.
                    imgSource = bitsAllocated == 8 ? BitmapSource.Create(width, rows, 96.0, 96.0, PixelFormats.Gray8, null, temp, width * samplesPerPixel)
                        : ImageDataUnSigned(width, rows, PixelFormats.Gray8, storedLevel, windowWidth, temp, IsInvert);
                    this.OriginalImageUnSigned = temp;
                }
                else if(samplesPerPixel == 3) {
                    // Treats the frame as three consecutive colour planes of n = length/3 bytes
                    // each and interleaves them. For a 2 by 1 image, bytes 0,2,4 form the first
                    // pixel and 1,3,5 the second. The buffer is at least width*3*rows so the
                    // bitmap always has full rows.
                    int v_singlePlaneByteCount = data.Count() / samplesPerPixel;
                    byte[] v_dataTemp = new byte[Math.Max(data.Count(), width * samplesPerPixel * rows)];

                    for(int v_singlePlaneByteIndex = 0; v_singlePlaneByteIndex < v_singlePlaneByteCount; v_singlePlaneByteIndex++) {
                        v_dataTemp[3 * v_singlePlaneByteIndex] = data[v_singlePlaneByteIndex];
                        v_dataTemp[3 * v_singlePlaneByteIndex + 1] = data[v_singlePlaneByteIndex + v_singlePlaneByteCount];
                        v_dataTemp[3 * v_singlePlaneByteIndex + 2] = data[v_singlePlaneByteIndex + 2 * v_singlePlaneByteCount];
                    }

                    imgSource = BitmapSource.Create(width, rows, 96.0, 96.0, PixelFormats.Rgb24, null, v_dataTemp, width * samplesPerPixel);
                }
            }

            return imgSource;
        }

        /// <summary>
        /// Performs the same reads, window conversion and branch choice as CreateBitMapSource, with
        /// the same effects on wwCurrent, wlCurrent, pixelSizeInBytes and the original arrays. In
        /// this class only the constructor calls it, so a change to either builder has to be made
        /// in both.
        /// </summary>
        public BitmapSource CreateFusionFakeBitmapSource(DicomDataset dicomDataSet, bool IsInvert = false) {
            BitmapSource imgSource = null;
            ushort width = 0; //图像宽度    
            ushort rows = 0; // 图像高度
            double windowWidth = 0; // dicom ww
            double wl = 0;//dicom wl
            double resInt = 0;
            double resSlope = 1;
            ushort pixelRepresentation = 0; //数据是否有符号   
            string photoInterpretation = ""; // MONOCHROME2  
            ushort samplesPerPixel = 1;
            ushort bitsAllocated = 0;

            DicomImage dicomImage = new DicomImage(dicomDataSet, 0);
            // Same frame rule as the other builder: index 1 whenever the dataset holds two or more
            // frames.
            var data = dicomImage.PixelData.NumberOfFrames < 2 ? dicomImage.PixelData.GetFrame(0).Data : dicomImage.PixelData.GetFrame(1).Data; //图像数据     

            //获取图像的宽度
            width = dicomDataSet.GetSingleValue<ushort>(DicomTag.Columns);
            //获取图像的高度
            rows = dicomDataSet.GetSingleValue<ushort>(DicomTag.Rows);

            double v_temp;
            if(dicomDataSet.TryGetSingleValue(DicomTag.RescaleIntercept, out v_temp))
                resInt = v_temp;

            if(dicomDataSet.TryGetSingleValue(DicomTag.RescaleSlope, out v_temp))
                resSlope = v_temp;

            if(dicomDataSet.TryGetSingleValue(DicomTag.WindowCenter, out v_temp))
                wl = v_temp;

            if(dicomDataSet.TryGetSingleValue(DicomTag.WindowWidth, out v_temp))
                windowWidth = v_temp;

            ushort v1_temp;
            if(dicomDataSet.TryGetSingleValue(DicomTag.PixelRepresentation, out v1_temp))
                pixelRepresentation = v1_temp;

            string v2_temp;
            if(dicomDataSet.TryGetString(DicomTag.PhotometricInterpretation, out v2_temp))
                photoInterpretation = v2_temp.TrimEnd('\0');

            if(dicomDataSet.TryGetSingleValue(DicomTag.SamplesPerPixel, out v1_temp))
                samplesPerPixel = v1_temp;

            if(dicomDataSet.TryGetSingleValue(DicomTag.BitsAllocated, out v1_temp))
                bitsAllocated = v1_temp;

            this.pixelSizeInBytes = data.Count();

            // Same conversion as above: intercept -1024, slope 1 and centre 40 give a stored level
            // of 1064.
            double rescaleOffset = resInt / resSlope;
            double storedLevel = wl - rescaleOffset;
            this.wwCurrent = windowWidth;
            this.wlCurrent = wl;

            if(pixelRepresentation == 1) {
                short[] temp = new short[width * rows];

                Buffer.BlockCopy(data, 0, temp, 0, Math.Min(data.Length, temp.Length * sizeof(short)));
                imgSource = ImageDataSigned(width, rows, PixelFormats.Gray8, storedLevel, windowWidth, temp, IsInvert);
                this.OriginalImageSigned = temp;
            }
            else {
                if(samplesPerPixel == 1) {
                    ushort[] temp = new ushort[width * rows];

                    Buffer.BlockCopy(data, 0, temp, 0, Math.Min(data.Length, temp.Length * sizeof(ushort)));

                    // 8-bit samples keep their bytes in order in the array and are shown as they
                    // are; 16-bit samples are windowed into 8-bit grey.
                    imgSource = bitsAllocated == 8 ? BitmapSource.Create(width, rows, 96.0, 96.0, PixelFormats.Gray8, null, temp, width * samplesPerPixel)
                        : ImageDataUnSigned(width, rows, PixelFormats.Gray8, storedLevel, windowWidth, temp, IsInvert);
                    this.OriginalImageUnSigned = temp;
                }
                else if(samplesPerPixel == 3) {
                    int v_singlePlaneByteCount = data.Count() / samplesPerPixel;
                    byte[] v_dataTemp = new byte[Math.Max(data.Count(), width * samplesPerPixel * rows)];

                    for(int v_singlePlaneByteIndex = 0; v_singlePlaneByteIndex < v_singlePlaneByteCount; v_singlePlaneByteIndex++) {
                        v_dataTemp[3 * v_singlePlaneByteIndex] = data[v_singlePlaneByteIndex];
                        v_dataTemp[3 * v_singlePlaneByteIndex + 1] = data[v_singlePlaneByteIndex + v_singlePlaneByteCount];
                        v_dataTemp[3 * v_singlePlaneByteIndex + 2] = data[v_singlePlaneByteIndex + 2 * v_singlePlaneByteCount];
                    }

                    imgSource = BitmapSource.Create(width, rows, 96.0, 96.0, PixelFormats.Rgb24, null, v_dataTemp, width * samplesPerPixel);
                }
            }

            return imgSource;
        }

        /// <summary>
        /// Applies a 3x3 mean. Each output reads only unfiltered input, border rows and columns are
        /// copied unchanged, and an image narrower or shorter than 3 comes back as a plain copy.
        /// Neighbours 10 with a centre of 19 sum to 99, and integer division gives 11.
        /// </summary>
        public Int16[] SmoothSigned(int width, int height, Int16[] original) {
            Int16[] newImage = new Int16[width * height];
            original.CopyTo(newImage, 0);
            Int16[] template = new Int16[] { 1, 1, 1, 1, 1, 1, 1, 1, 1 };
            Int16 value = 0;
            for(int y = 1; y < height - 1; y++) {
                for(int x = 1; x < width - 1; x++) {
                    int i = 0;
                    int sum = 0;
                    for(int m = -1; m <= 1; m++) {
                        for(int n = -1; n <= 1; n++) {
                            value = original[(y + m) * width + x + n];
                            sum += value * template[i++];
                        }
                    }
                    newImage[y * width + x] = (Int16)(sum / 9);
                }
            }
            return newImage;
        }
        /// <summary>
        /// With a template of ones, each ushort cast leaves the value unchanged, and nine values of
        /// at most 65535 fit in the uint sum.
        /// </summary>
        public ushort[] SmoothUnSigned(int width, int height, ushort[] original) {
            ushort[] newImage = new ushort[width * height];
            original.CopyTo(newImage, 0);
            ushort[] template = new ushort[] { 1, 1, 1, 1, 1, 1, 1, 1, 1 };
            ushort value = 0;
            for(int y = 1; y < height - 1; y++) {
                for(int x = 1; x < width - 1; x++) {
                    uint i = 0;
                    uint sum = 0;
                    for(int m = -1; m <= 1; m++) {
                        for(int n = -1; n <= 1; n++) {
                            value = original[(y + m) * width + x + n];
                            sum += (ushort)(value * template[i++]);
                        }
                    }
                    newImage[y * width + x] = (ushort)(sum / 9);
                }
            }
            return newImage;
        }
        /// <summary>
        /// The kernel gives 9 times the centre minus the eight neighbours, so a flat area of 100
        /// stays 100. The Int16 cast keeps only the low 16 bits: a centre of 4000 among zeros gives
        /// 36000, which becomes -29536.
        /// </summary>
        public Int16[] SharperSigned(int width, int height, Int16[] original) {
            Int16[] newImage = new Int16[width * height];
            original.CopyTo(newImage, 0);
            Int16[] template = new Int16[] { -1, -1, -1, -1, 9, -1, -1, -1, -1 };
            int value = 0;
            for(int y = 1; y < height - 1; y++) {
                for(int x = 1; x < width - 1; x++) {
                    int i = 0;
                    int sum = 0;
                    for(int m = -1; m <= 1; m++) {
                        for(int n = -1; n <= 1; n++) {
                            value = original[(y + m) * width + x + n];
                            sum += value * template[i++];
                        }
                    }
                    newImage[y * width + x] = (Int16)sum;
                }
            }
            return newImage;
        }
        /// <summary>
        /// Each term and the final result are cut to 16 bits, so the output equals 9p minus the
        /// neighbours modulo 65536. A flat area of 100 sums 900 + 8 × 65436 = 524388, and the final
        /// cast turns that into 100.
        /// </summary>
        public ushort[] SharperUnSigned(int width, int height, ushort[] original) {
            ushort[] newImage = new ushort[width * height];
            original.CopyTo(newImage, 0);
            Int16[] template = new Int16[] { -1, -1, -1, -1, 9, -1, -1, -1, -1 };
            int value = 0;
            for(int y = 1; y < height - 1; y++) {
                for(int x = 1; x < width - 1; x++) {
                    int i = 0;
                    int sum = 0;
                    for(int m = -1; m <= 1; m++) {
                        for(int n = -1; n <= 1; n++) {
                            value = original[(y + m) * width + x + n];
                            sum += (ushort)(value * template[i++]);
                        }
                    }
                    newImage[y * width + x] = (ushort)sum;
                }
            }
            return newImage;
        }
        public bool TryGetHuValue(Point coordinate, out Int16 res) {
            // True when the point lies strictly inside the image bounds.
            bool v_isInside = this.IsPixelInside(coordinate);
            res = 0;
            //判断鼠标是否在数据范围内
            if(v_isInside) {
                // Makes the point relative to the rotated image's screen corner. Dividing by
                // display scale then maps it to source pixels: a 512-pixel source shown 1024 wide
                // gives scaleRate 0.5, so offset (300, 200) reads pixel (150, 100).
                var relativeCoordinate = new Vector(coordinate.X, coordinate.Y) - this.GetRotationVertex(Visuals.First().TranslationPoint, this.AngleRotation);

                var imgObj = this.GetUserControl();
                var scaleRate = imgObj.Source.Width / this.Width;

                // 根据客户区图像的大小变化获取点对应的数据，转换到原始数据上
                relativeCoordinate *= scaleRate;

                int v_y = (int)relativeCoordinate.Y;
                int v_x = (int)relativeCoordinate.X;

                ushort width = 0;
                ushort rows = 0;
                double resInt = 0;
                double resSlope = 0;
                resInt = this.DicomDataSet.GetSingleValueOrDefault<double>(DicomTag.RescaleIntercept, 0);
                resSlope = this.DicomDataSet.GetSingleValueOrDefault<double>(DicomTag.RescaleSlope, 1);
                width = this.DicomDataSet.GetSingleValue<ushort>(DicomTag.Columns);
                rows = this.DicomDataSet.GetSingleValue<ushort>(DicomTag.Rows);
                DicomImage dicomImage = new DicomImage(this.DicomDataSet, 0);
                var data = dicomImage.PixelData.NumberOfFrames < 2 ? dicomImage.PixelData.GetFrame(0).Data : dicomImage.PixelData.GetFrame(1).Data; //图像数据     
                // At least two bytes per pixel are required, since the frame is decoded below as
                // 16-bit samples.
                if(data == null || data.Count() < width * rows * 2)
                    return false;

                short[] imgs = new short[width * rows];
                // Decodes little-endian signed 16-bit samples. The high byte times 256 wraps in
                // short arithmetic. Bytes 0x18,0x04 give 1048, while 0x00,0xFC give -1024.
                for(int i = 0; i < rows * width; i++) {
                    imgs[i] = data[2 * i + 1];
                    imgs[i] *= 256;
                    imgs[i] += data[2 * i];
                }
                //判断鼠标所对应imgs的index是否超出范围
                //根据原图的index（v_y，v_x）得到旋转90度以后图的index（v_y_new，v_x_new）
                var angle = this.ImageAngleRotation;
                // The whole frame is rotated to the display angle so the screen-derived index can
                // be applied directly. For 90 and 270 degrees, width and rows then swap.
                var rotatedImage = GetRotateImage(width, rows, angle, imgs);

                //根据旋转的角度转置行列
                if(angle % 180 != 0) {
                    ushort temp = width;
                    width = rows;
                    rows = temp;
                }

                if(v_y * width + v_x < 0 || (v_y) * width + v_x >= width * rows) {
                    return false;
                }
                // Slope and intercept default to 1 and 0. A raw 1048 with intercept -1024 yields
                // 24.
                res = (Int16)(rotatedImage[v_y * width + v_x] * resSlope + resInt);

            }
            return v_isInside;
        }
        /// <summary>
        /// Uses the displayed, scaled Image size. Only a non-square image changes its bounding box
        /// under a 90 degree turn, so a square one takes its corner straight from the translation
        /// point. The comparisons are strict, so points exactly on an edge count as outside.
        /// </summary>
        public bool IsPixelInside(Point coordinate) {
            var imgObj = Visuals.Last().VisualElement as System.Windows.Controls.Image;
            double width = imgObj.Width, height = imgObj.Height;

            //边界顶点
            Vector v_topLeft;
            if(width != height) {
                v_topLeft = GetRotationVertex(Visuals.First().TranslationPoint, this.AngleRotation);
            }
            else
                v_topLeft = GetAbsPosition(Visuals.First().TranslationPoint);
            if(ImageAngleRotation % 180 != 0) {
                var temp = width;
                width = height;
                height = temp;
            }
            var res = v_topLeft.X < coordinate.X && coordinate.X < v_topLeft.X + width && v_topLeft.Y < coordinate.Y && coordinate.Y < v_topLeft.Y + height;
            return res;
        }
        /// <summary>
        /// Maps 16-bit unsigned samples to 8-bit grey with a slope of 256/ww. With wl 1064 and ww
        /// 400, the bounds are 864 and 1264, so a sample of 1000 maps to (1000 - 864) × 0.64 = 87.
        /// With ww 0 both bounds equal wl, so samples up to wl become 0, the rest become 255, and
        /// the ramp is never reached.
        /// </summary>
        public BitmapSource ImageDataUnSigned(int width, int height, PixelFormat pf, double wl, double ww, ushort[] originalImage, bool IsInvert) {

            int bytesPerLine = width;

            double wl_min, wl_max, v_temp;
            byte[] imageData = new byte[width * height];

            wl_min = wl - ww / 2;
            wl_max = wl + ww / 2;

            //限定边界
            if(wl_min < 0)
                wl_min = 0;
            if(wl_max > 65535)
                wl_max = 65535;

            v_temp = 256.0 / ww;

            BitmapSource newbmp;

            // Filtering reassigns only the parameter, so OriginalImageUnSigned keeps the
            // unfiltered samples.
            if(_smoothOrSharperFlag != 0) {
                var val = 0;
                if(_smoothOrSharperFlag > 0) {
                    while(val < _smoothOrSharperFlag) {
                        originalImage = this.SmoothUnSigned(width, height, originalImage);
                        val++;
                    }
                }
                else {
                    int values = -this._smoothOrSharperFlag;
                    while(val < values) {
                        originalImage = this.SharperUnSigned(width, height, originalImage);
                        val++;
                    }
                }
            }

            for(uint y = 0; y < width * height; ++y) {
                if(originalImage[y] <= wl_min) {
                    imageData[y] = 0;
                }
                else if(originalImage[y] >= wl_max) {
                    imageData[y] = 255;
                }
                else {
                    // The ramp starts from the unclamped lower bound, as in the documented mapping.
                    imageData[y] = (byte)((originalImage[y] - (wl - ww / 2)) * v_temp);
                }
                if(IsInvert) {
                    imageData[y] = (byte)(255 - imageData[y]);
                }
            }

            newbmp = BitmapSource.Create(width, height, 96, 96, pf, null, imageData, bytesPerLine);
            return newbmp;
        }

        /// <summary>
        /// Passed as the angle argument to GetRotationVertex from TryGetHuValue and IsPixelInside.
        /// </summary>
        public int AngleRotation {
            get { return angleRotation; }
            set { angleRotation = value; }
        }

        /// <summary>
        /// Decides which corner GetRotationVertex uses and when IsPixelInside swaps width and
        /// height.
        /// </summary>
        public int ImageAngleRotation {
            get { return imageAngleRotation; }
            set { imageAngleRotation = value; }
        }

        /// <summary>
        /// Maps signed samples to 8-bit grey. The bounds are clamped to the Int16 range, and the
        /// black test uses a lower bound of at least -4096 while the ramp still starts at wl_min.
        /// With wl -5000 and ww 2000, wl_min is -6000, so a sample of -5000 already maps to 0.
        /// </summary>
        public BitmapSource ImageDataSigned(int width, int height, PixelFormat pf, double wl, double ww, Int16[] originalImageSigned, bool IsInvert) {

            int bytesPerLine = width;

            double wl_min, wl_max, v_temp;
            byte[] imageData = new byte[width * height];

            wl_min = wl - ww / 2;
            wl_max = wl + ww / 2;

            double wl_minTemp = -4096;

            //限定边界
            if(wl_min < -32768)
                wl_min = -32768;
            if(wl_max > 32767)
                wl_max = 32767;
            double minTemp;
            if(wl_min < wl_minTemp)
                minTemp = wl_minTemp;
            else
                minTemp = wl_min;
            v_temp = 256.0 / ww;

            BitmapSource newbmp;

            if(_smoothOrSharperFlag != 0) {
                int val = 0;
                if(_smoothOrSharperFlag > 0) {
                    while(val < _smoothOrSharperFlag) {
                        originalImageSigned = this.SmoothSigned(width, height, originalImageSigned);
                        val++;
                    }
                }
                else {
                    int values = -this._smoothOrSharperFlag;
                    while(val < values) {
                        originalImageSigned = this.SharperSigned(width, height, originalImageSigned);
                        val++;
                    }
                }
            }
            for(uint y = 0; y < width * height; ++y) {
                if(originalImageSigned[y] <= minTemp) {
                    imageData[y] = 0;
                }
                else if(originalImageSigned[y] >= wl_max) {
                    imageData[y] = 255;
                }
                else {
                    imageData[y] = (byte)((originalImageSigned[y] - wl_min) * v_temp);
                }
            }
            // Inversion runs as a separate pass after mapping, which gives the same bytes as the
            // per-pixel inversion in the unsigned path.
            if(IsInvert) {
                for(int i = 0; i < height * width; i++) {
                    imageData[i] = (byte)(255 - imageData[i]);
                }
            }

            newbmp = BitmapSource.Create(width, height, 96, 96, pf, null, imageData, bytesPerLine);
            return newbmp;
        }

        public override Object Clone() {
            // The constructor re-renders and re-reads the defaults, then the copied fields
            // overwrite them. Freezable.Clone gives the copy its own bitmap. The dataset and pixel
            // arrays are shared by reference.
            var fusionSceneImg = new FusionSceneImg(this.DicomDataSet);
            fusionSceneImg.GetUserControl().Source = this.GetUserControl().Source.Clone();
            fusionSceneImg.AngleRotation = this.AngleRotation;
            fusionSceneImg.ImageAngleRotation = this.ImageAngleRotation;
            fusionSceneImg.IsMTextBlockMoved = this.IsMTextBlockMoved;
            fusionSceneImg.OriginalImageSigned = this.OriginalImageSigned;
            fusionSceneImg.OriginalImageUnSigned = this.OriginalImageUnSigned;
            fusionSceneImg.pixelSizeInBytes = this.pixelSizeInBytes;
            fusionSceneImg.SelectedGraphicColor = this.SelectedGraphicColor;
            fusionSceneImg.SelectedGraphicWidth = this.SelectedGraphicWidth;
            fusionSceneImg.wlCurrent = this.wlCurrent;
            fusionSceneImg.wlDefault = this.wlDefault;
            fusionSceneImg.wwCurrent = this.wwCurrent;
            fusionSceneImg.wwDefault = this.wwDefault;
            fusionSceneImg.DicomDataSet = this.DicomDataSet;
            // _smoothOrSharperFlag and _dicomImage are not carried over, so the clone's next
            // ApplyWindowing goes through the dataset and its rebuilds start without filtering.
            fusionSceneImg._isInvertFlag = this._isInvertFlag;
            // Copying the translation point and Image size places the clone exactly over the
            // source object.
            fusionSceneImg.Visuals.First().TranslationPoint = this.Visuals.First().TranslationPoint;
            fusionSceneImg.GetUserControl().Height = this.GetUserControl().Height;
            fusionSceneImg.GetUserControl().Width = this.GetUserControl().Width;
            return fusionSceneImg;
        }

        public double Ratio {
            get {
                var imag = this.GetUserControl();
                // Displayed width over source pixel width; 1024 over 512 gives 2.
                return imag.Width / imag.Source.Width;
            }
        }

        public override double X {
            get {
                return GetAbsPosition(Visuals.First()).X;
            }
        }

        public override double Y {
            get {
                return GetAbsPosition(Visuals.First()).Y;
            }
        }

        public override double Width {
            get {
                // This is the on-screen size, which includes Parent.Scale after FitCanvas.
                // TryGetHuValue divides the source width by this value to map points back to
                // pixels.
                return this.GetUserControl().Width;
            }
        }

        public override double Height {
            get {
                return this.GetUserControl().Height;
            }
        }

        public override int LayerNumber {
            get {
                // The image always reports layer 0.
                return 0;
            }
        }
    }
}
